using System;
using System.Collections.Generic;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix;

/// <summary>
/// Lets another mod declare component types that change the materials of buildings. Register each
/// concrete <see cref="MonoBehaviour"/> type with <see cref="RegisterMaterialModifier"/> and call
/// <see cref="BeforeMaterialsChange"/> immediately before such a component replaces materials.
/// Disposing the returned registration removes it again.
/// </summary>
public static class BuildingRenderCompatibility
{
    /// <summary>Increments whenever the set of registered types changes.</summary>
    internal static int Revision { get; private set; }
    /// <summary>
    /// Registrations are counted per exact type. A type registered twice stays registered until
    /// both handles are disposed.
    /// </summary>
    private static readonly Dictionary<Type, int> Modifiers = new();

    public static IDisposable RegisterMaterialModifier(Type componentType)
    {
        if (componentType == null) throw new ArgumentNullException(nameof(componentType));
        if (!componentType.IsSubclassOf(typeof(MonoBehaviour)) || componentType.IsAbstract || componentType.ContainsGenericParameters)
            throw new ArgumentException("Expected a concrete MonoBehaviour type.", nameof(componentType));
        Modifiers.TryGetValue(componentType, out var count);
        Modifiers[componentType] = count + 1;
        // Only the first registration notifies. If that throws, the type is removed and Revision
        // moves again, so the failed change does not count as current.
        if (count == 0) try { Changed(componentType); } catch { Modifiers.Remove(componentType); Revision++; throw; }
        return new Registration(componentType);
    }

    /// <summary>Must be called immediately before a component of a registered type replaces materials.
    /// Calling it with a null or destroyed component, or one of an unregistered type, does nothing.</summary>
    public static void BeforeMaterialsChange(Component owner)
    {
        // Unity's overloaded bool check also rejects destroyed components.
        if (!(owner) || !IsRegistered(owner.GetType())) return;
        // The failure is reported to the batch renderer and then rethrown to the caller.
        try { BuildingBatchRenderer.MaterialsChanging(owner); }
        catch (Exception exception) { BuildingBatchRenderer.FailMaterialTransition(exception); throw; }
    }

    /// <summary>
    /// This is an exact type lookup, so a subclass is not covered unless it is registered itself.
    /// </summary>
    internal static bool IsRegistered(Type type) => Modifiers.ContainsKey(type);

    private static void Changed(Type type)
    {
        Revision++;
        BuildingBatchRenderer.MaterialModifierRegistrationChanged(type);
    }

    private sealed class Registration : IDisposable
    {
        private readonly Type _type;
        private bool _disposed;

        public Registration(Type type) { _type = type; }
        public void Dispose()
        {
            // A second Dispose must not remove a count that belongs to another registration.
            if (_disposed) return;
            _disposed = true;
            int count = Modifiers[_type];
            if (count > 1) Modifiers[_type] = count - 1;
            else
            {
                // The type is already removed when a failing notification is reported and
                // rethrown.
                Modifiers.Remove(_type);
                try { Changed(_type); }
                catch (Exception exception) { BuildingBatchRenderer.FailMaterialTransition(exception); throw; }
            }
        }
    }
}
