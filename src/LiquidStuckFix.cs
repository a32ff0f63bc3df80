/*
 * Installs three independent Harmony fixes. A transpiler on LiquidVolume.OnDestroy sends its two
 * NativeArray disposals through IsCreated checks. A group of ZNetScene and ZNetView patches
 * handles scene object cleanup. A rewrite of WearNTear.UpdateSnowVisual skips snow material writes
 * whose value is already stored. Each installer checks every reflected member before patching,
 * uses an _installed flag so repeated calls do nothing, and rolls back through Harmony if patching
 * throws. The snow rewrite also compares its dependencies' IL with stored fingerprints at install,
 * and on each call it falls back to the original MaterialMan.SetValue while foreign patches sit on
 * those methods.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using HarmonyLib.Public.Patching;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TMPro;

namespace BlastedSwimmingTarredBugFix;

/// <summary>
/// Guards LiquidVolume's disposal of its native raycast buffers so that arrays which are
/// no longer created are not disposed again.
/// </summary>
internal static class LiquidVolumeLifetime
{
    /// <summary>
    /// Takes the array by ref, so the IsCreated check and Dispose act on the caller's stored struct
    /// rather than on a copy.
    /// </summary>
    internal static void DisposeRaycastHits(ref NativeArray<RaycastHit> array)
    {
        if (array.IsCreated) array.Dispose();
    }

    internal static void DisposeRaycastCommands(ref NativeArray<RaycastCommand> array)
    {
        if (array.IsCreated) array.Dispose();
    }

    /// <summary>
    /// Transpiler for LiquidVolume.OnDestroy. A struct instance call already has the array's
    /// address on the evaluation stack, which is exactly what a ref parameter takes. So only each
    /// call's opcode and operand change, and the surrounding load instructions stay as they are.
    /// </summary>
    internal static IEnumerable<CodeInstruction> ReplaceDisposals(IEnumerable<CodeInstruction> instructions)
    {
        var codes = new List<CodeInstruction>(instructions);
        // The parameterless overloads are requested explicitly so that Dispose(JobHandle) is not
        // matched.
        var hitDispose = AccessTools.Method(typeof(NativeArray<RaycastHit>), nameof(NativeArray<RaycastHit>.Dispose), Type.EmptyTypes);
        var commandDispose = AccessTools.Method(typeof(NativeArray<RaycastCommand>), nameof(NativeArray<RaycastCommand>.Dispose), Type.EmptyTypes);
        var hitCleanup = AccessTools.Method(typeof(LiquidVolumeLifetime), nameof(LiquidVolumeLifetime.DisposeRaycastHits));
        var commandCleanup = AccessTools.Method(typeof(LiquidVolumeLifetime), nameof(LiquidVolumeLifetime.DisposeRaycastCommands));
        if (hitDispose == null || commandDispose == null || hitCleanup == null || commandCleanup == null)
            throw new MissingMethodException("LiquidVolume disposal patch could not find its required NativeArray members.");

        // Both searches run before any rewrite. The patch only proceeds when the method body has
        // exactly the expected shape.
        var hitCalls = FindCallIndices(codes, hitDispose);
        var commandCalls = FindCallIndices(codes, commandDispose);
        // Zero or several matches throw. Harmony then rejects the patch, and TryInstall's catch
        // performs the rollback.
        if (hitCalls.Count != 1 || commandCalls.Count != 1)
            throw new InvalidOperationException(
                $"LiquidVolume disposal patch expected one disposal call for each NativeArray type but found {hitCalls.Count} RaycastHit and {commandCalls.Count} RaycastCommand calls.");

        // The replacement receives the NativeArray by reference to preserve value semantics.
        codes[hitCalls[0]].opcode = OpCodes.Call;
        codes[hitCalls[0]].operand = hitCleanup;
        codes[commandCalls[0]].opcode = OpCodes.Call;
        codes[commandCalls[0]].operand = commandCleanup;
        return codes;
    }

    /// <summary>
    /// Returns the index of every instruction that calls method, in body order. The list is empty
    /// when there is none.
    /// </summary>
    private static List<int> FindCallIndices(List<CodeInstruction> codes, MethodInfo method)
    {
        var result = new List<int>();
        for (var i = 0; i < codes.Count; i++)
            if (codes[i].Calls(method)) result.Add(i);
        return result;
    }
}

/// <summary>
/// Installs the LiquidVolume disposal guard unless MyPitsDontLeak is present.
/// </summary>
internal static class LiquidVolumeLifetimeInstaller
{
    /// <summary>
    /// Stops a second TryInstall from stacking another transpiler on the same method.
    /// </summary>
    private static bool _installed;

    internal static void TryInstall(Harmony harmony)
    {
        if (_installed) return;
        // When the plugin registered under MyPitsDontLeakGuid is loaded, this patch is left out
        // entirely and _installed stays false.
        if (Chainloader.PluginInfos.ContainsKey(LiquidStuckFixPlugin.MyPitsDontLeakGuid))
        {
            LiquidStuckFixPlugin.Log.LogInfo("MyPitsDontLeak detected; skipping the integrated LiquidVolume lifetime patches.");
            return;
        }

        // DeclaredMethod only looks at members declared on LiquidVolume itself. A missing method
        // gives null and a logged skip, not an exception.
        var onDestroy = AccessTools.DeclaredMethod(typeof(LiquidVolume), nameof(LiquidVolume.OnDestroy), Type.EmptyTypes);
        var replacement = AccessTools.DeclaredMethod(typeof(LiquidVolumeLifetime), nameof(LiquidVolumeLifetime.ReplaceDisposals));
        if (onDestroy == null || replacement == null)
        {
            LiquidStuckFixPlugin.Log.LogWarning("LiquidVolume lifetime compatibility skipped: one or more required methods were not found.");
            return;
        }

        try
        {
            // ReplaceDisposals runs during this call, so its exceptions surface here and reach the
            // catch below.
            harmony.Patch(onDestroy, transpiler: new HarmonyMethod(replacement));
            _installed = true;
            LiquidStuckFixPlugin.Log.LogInfo("Installed LiquidVolume lifetime compatibility.");
        }
        catch (Exception ex)
        {
            var rolledBack = LiquidStuckFixPlugin.TryUnpatch(harmony, "LiquidVolume lifetime compatibility");
            if (rolledBack)
                LiquidStuckFixPlugin.Log.LogWarning($"LiquidVolume lifetime compatibility was rolled back after an installation failure: {ex.Message}");
            else
                LiquidStuckFixPlugin.Log.LogError($"LiquidVolume lifetime compatibility installation failed and rollback was incomplete: {ex}");
            // If rollback was incomplete, the flag stays true so a later call does not add a
            // second copy on top of what remains.
            _installed = !rolledBack;
        }
    }

    /// <summary>
    /// Clears only the flag and does not unpatch. It is meant for use after the caller has removed
    /// this Harmony instance's patches.
    /// </summary>
    internal static void ResetInstallationState() => _installed = false;
}

/// <summary>
/// Integrated scene cleanup used when Scenic is absent. It validates its required members
/// before patching and rolls back on an installation failure.
/// </summary>
internal static class SceneCleanupInstaller
{
    /// <summary>
    /// Same once-only guard as the LiquidVolume installer.
    /// </summary>
    private static bool _installed;

    internal static void TryInstall(Harmony harmony)
    {
        if (_installed) return;
        // This integration is skipped when the plugin under ScenicGuid is loaded, and a warning is
        // logged instead of an info message.
        if (Chainloader.PluginInfos.ContainsKey(LiquidStuckFixPlugin.ScenicGuid))
        {
            LiquidStuckFixPlugin.Log.LogWarning("Scenic detected; skipping the integrated scene cleanup patch. Remove Scenic to use the hardened built-in implementation.");
            return;
        }

        // The exact two-list overload is required, so any other RemoveObjects signature gives null
        // and skips the install.
        var removeObjects = AccessTools.DeclaredMethod(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects), new[] { typeof(List<ZDO>), typeof(List<ZDO>) });
        var instances = AccessTools.Field(typeof(ZNetScene), "m_instances");
        var removalPrefix = AccessTools.DeclaredMethod(typeof(ZNetSceneRemoveObjectsPatch), nameof(ZNetSceneRemoveObjectsPatch.Prefix));
        var viewDestroyed = AccessTools.DeclaredMethod(typeof(ZNetView), nameof(ZNetView.OnDestroy), Type.EmptyTypes);
        var sceneDestroyed = AccessTools.DeclaredMethod(typeof(ZNetScene), nameof(ZNetScene.OnDestroy), Type.EmptyTypes);
        var areaReady = AccessTools.DeclaredMethod(typeof(ZNetScene), nameof(ZNetScene.IsAreaReady), new[] { typeof(Vector3) });
        // The check covers both member existence and the exact field types the lifecycle code
        // depends on. A field with a changed type is treated the same as a missing one.
        if (removeObjects == null || instances?.FieldType != typeof(Dictionary<ZDO, ZNetView>) || removalPrefix == null ||
            viewDestroyed == null || sceneDestroyed == null || areaReady == null ||
            AccessTools.Field(typeof(ZNetView), "m_zdo")?.FieldType != typeof(ZDO) ||
            AccessTools.Field(typeof(ZNetView), "m_ghost")?.FieldType != typeof(bool) ||
            AccessTools.Field(typeof(ZNetScene), "m_tempCurrentObjects")?.FieldType != typeof(List<ZDO>))
        {
            LiquidStuckFixPlugin.Log.LogWarning("Integrated scene cleanup skipped: one or more required ZNetScene members were not found.");
            return;
        }

        try
        {
            // Accessors are initialized before any patch is applied, so no patched method can run
            // before they exist.
            SceneObjectLifecycle.InitializeAccessors();
            harmony.Patch(removeObjects, prefix: new HarmonyMethod(removalPrefix));
            harmony.Patch(viewDestroyed,
                prefix: new HarmonyMethod(typeof(SceneObjectLifecycle), nameof(SceneObjectLifecycle.BeforeViewDestroyed)),
                postfix: new HarmonyMethod(typeof(SceneObjectLifecycle), nameof(SceneObjectLifecycle.AfterViewDestroyed)));
            harmony.Patch(areaReady, postfix: new HarmonyMethod(typeof(SceneObjectLifecycle), nameof(SceneObjectLifecycle.AfterAreaReady)));
            harmony.Patch(sceneDestroyed, postfix: new HarmonyMethod(typeof(SceneObjectLifecycle), nameof(SceneObjectLifecycle.AfterSceneDestroyed)));
            // Set only after all four methods are patched. A throw partway through leaves the
            // earlier patches for the catch to remove.
            _installed = true;
            LiquidStuckFixPlugin.Log.LogInfo("Installed guarded scene cleanup, early view cleanup, and loading recovery.");
        }
        catch (Exception ex)
        {
            var rolledBack = LiquidStuckFixPlugin.TryUnpatch(harmony, "Integrated scene cleanup");
            if (rolledBack)
                LiquidStuckFixPlugin.Log.LogWarning($"Integrated scene cleanup was rolled back after an installation failure: {ex.Message}");
            else
                LiquidStuckFixPlugin.Log.LogError($"Integrated scene cleanup installation failed and rollback was incomplete: {ex}");
            // Same rule as the LiquidVolume installer: an incomplete rollback counts as installed
            // to prevent double patching.
            _installed = !rolledBack;
        }
    }

    /// <summary>
    /// Also resets the state held by both patch classes, so a fresh install starts without leftover
    /// tracking.
    /// </summary>
    internal static void ResetInstallationState()
    {
        _installed = false;
        ZNetSceneRemoveObjectsPatch.ResetState();
        SceneObjectLifecycle.ResetState();
    }
}

/// <summary>
/// Routes the one float SetValue call in WearNTear.UpdateSnowVisual through SetSnowValue.
/// SetSnowValue reads MaterialMan's private property store and skips the write when the same snow
/// value is already recorded with the manager's own dirty callback. Private fields and nested types
/// are reached by reflection and checked in ValidateContract before any patch is applied.
/// </summary>
internal static class PieceSnowMaterialOptimization
{
    private static readonly MethodInfo Target = AccessTools.DeclaredMethod(typeof(WearNTear), nameof(WearNTear.UpdateSnowVisual));
    /// <summary>
    /// Single throws unless MaterialMan declares exactly one public generic SetValue definition.
    /// </summary>
    private static readonly MethodInfo SetDefinition = typeof(MaterialMan).GetMethods().Single(m => m.Name == nameof(MaterialMan.SetValue) && m.IsGenericMethodDefinition);
    private static readonly MethodInfo SetFloat = SetDefinition.MakeGenericMethod(typeof(float));
    private static readonly MethodInfo Rewrite = AccessTools.DeclaredMethod(typeof(PieceSnowMaterialOptimization), nameof(Transpile));
    private static readonly MethodInfo Wrapper = AccessTools.DeclaredMethod(typeof(PieceSnowMaterialOptimization), nameof(SetSnowValue));
    /// <summary>
    /// Patch state of UpdateSnowVisual, captured when the class initializes. HasForeignBodyWriter
    /// reads it.
    /// </summary>
    private static readonly PatchInfo TargetState = Target.ToPatchInfo();
    private static readonly Type Container = typeof(MaterialMan).GetNestedType("PropertyContainer", System.Reflection.BindingFlags.NonPublic)!;
    private static readonly Type PropertyBase = typeof(MaterialMan).GetNestedType("ShaderPropertyBase", System.Reflection.BindingFlags.NonPublic)!;
    private static readonly Type FloatProperty = typeof(MaterialMan).GetNestedType("ShaderProperty`1", System.Reflection.BindingFlags.NonPublic)!.MakeGenericType(typeof(float));
    private static readonly FieldInfo Blocks = AccessTools.DeclaredField(typeof(MaterialMan), "m_blocks");
    private static readonly FieldInfo Properties = AccessTools.DeclaredField(Container, "m_shaderProperties");
    private static readonly FieldInfo Dirty = AccessTools.DeclaredField(Container, "MarkDirty");
    private static readonly FieldInfo Value = AccessTools.DeclaredField(FloatProperty, "_value");
    private static readonly FieldInfo Snow = AccessTools.DeclaredField(typeof(WearNTear), "s_snowLevel");
    private static readonly MethodInfo Queue = AccessTools.DeclaredMethod(typeof(MaterialMan), "QueuePropertyUpdate");
    private static readonly MethodInfo ContainerSet = AccessTools.DeclaredMethod(Container, "SetValue");
    /// <summary>
    /// Every method whose body or patches the skip depends on. Its order matches Expected index for
    /// index, and entry 0 is the patched target.
    /// </summary>
    private static readonly MethodBase[] Dependencies =
    {
        Target, SetFloat, SetDefinition,
        AccessTools.DeclaredMethod(typeof(MaterialMan), "RegisterRenderers"),
        ContainerSet.MakeGenericMethod(typeof(float)), ContainerSet,
        AccessTools.DeclaredMethod(FloatProperty, "Set"), Queue
    };
    private static readonly string[] Expected = {
        "330D13A504EB4C50DBCD9AC475DE7C56A3BE97F4C321CE0A09988D0A57D383C2",
        "6AE22B5AB907D48715D48EE6F9B264031EBF5C7E33C71AA6D3FD23AD82950995",
        "",
        "F7A972E0B5BE91CEC2E702E350A8334F1D01CB7EFD26DE423A659940DE3CB83B",
        "88A95353624BCEEC6943E6A66F578BCD8E433CCB91C1897007A71E6C405FD7B5",
        "",
        "A262B63D39A1403E3511DFE80878BB0866D5FCE0E85CADEE4488E96C7F86B9F4",
        "E645CFE3930CDB9E4B9E9C67A804044C89E19CB9788DC48BD0419EFD920EA107"
    };
    /// <summary>
    /// Patch state of each Dependencies entry, captured at install and compared on every call by
    /// ContractUnpatched.
    /// </summary>
    private static PatchInfo[] _states = Array.Empty<PatchInfo>();
    private static Patch _ownPatch;
    /// <summary>
    /// The compiled reader from CreateReader. It is null whenever the optimization is stopped.
    /// </summary>
    private static Func<MaterialMan, int, int, float, Delegate, bool> _sameValue;
    private static bool _enabled, _installed, _warned, _rewriteApplied;
    private static int _snowId;
    /// <summary>
    /// Caches one QueuePropertyUpdate delegate per manager. The weak table does not keep destroyed
    /// managers alive.
    /// </summary>
    private static ConditionalWeakTable<MaterialMan, Delegate> _queueDelegates = new();
    private static readonly ConditionalWeakTable<MaterialMan, Delegate>.CreateValueCallback CreateQueueDelegate =
        manager => Delegate.CreateDelegate(Dirty.FieldType, manager, Queue);
    /// <summary>
    /// A patch, assigned from outside this class, that ContractUnpatched tolerates alongside this
    /// class's own transpiler.
    /// </summary>
    internal static Patch MeshWeatherObserver { get; set; }

    /// <summary>
    /// Overlays a float and an int at offset 0, so SameBits can read a float's raw IEEE bit pattern
    /// without any conversion.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct FloatBits
    {
        [FieldOffset(0)] public float Float;
        [FieldOffset(0)] public int Bits;
    }

    /// <summary>
    /// Once-only install. Every failure path ends with Stop and removal of the transpiler, so a
    /// later call can retry from a clean state.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        // When there is no graphics device, there are no material writes worth skipping, so
        // nothing is patched.
        if (_installed || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        try
        {
            ValidateContract();
            _sameValue = CreateReader();
            // s_snowLevel is a static readonly int, checked in ValidateContract, so reading it
            // once here stays valid.
            _snowId = (int)Snow.GetValue(null);
            // Stop leaves the transpiler in place; a copy left by an earlier install would make two
            // own transpilers, which the Single below rejects, so it is removed first.
            harmony.Unpatch(Target, Rewrite);
            // Captured before patching, so any foreign patch already present on a dependency also
            // disables the fast path.
            _states = Dependencies.Select(PatchManager.ToPatchInfo).ToArray();
            // Reset here because Transpile sets it as a side effect of the Patch call on the next
            // line.
            _rewriteApplied = false;
            // Priority.Last makes this transpiler run after the others, so HasForeignBodyWriter
            // can see whether another body writer is registered.
            harmony.Patch(Target, transpiler: new HarmonyMethod(Rewrite) { priority = Priority.Last });
            Require(_rewriteApplied, "Building snow call was not replaced.");
            // Single throws if this Harmony instance's transpiler is missing or present twice, and
            // the catch then rolls back.
            _ownPatch = _states[0].transpilers.Single(p => p.owner == harmony.Id && p.PatchMethod == Rewrite);
            _enabled = _installed = true;
            _warned = false;
            LiquidStuckFixPlugin.Log.LogInfo("Installed unchanged building snow material write optimization.");
        }
        catch (Exception ex)
        {
            // Stop runs first so that SetSnowValue falls back to the original writes before the
            // transpiler is removed.
            Stop();
            try { harmony.Unpatch(Target, Rewrite); }
            catch (Exception rollbackEx) { LiquidStuckFixPlugin.Log.LogError($"Could not roll back building snow optimization: {rollbackEx.Message}"); }
            LiquidStuckFixPlugin.Log.LogWarning($"Skipped building snow material optimization: {ex.Message}");
        }
    }

    internal static void Stop()
    {
        _rewriteApplied = _warned = _installed = _enabled = false;
        _sameValue = null;
        _states = Array.Empty<PatchInfo>();
        _ownPatch = null;
        // A new table drops all cached delegates, so a reinstall creates fresh ones.
        _queueDelegates = new();
    }

    /// <summary>
    /// Replaces the instance call manager.SetValue&lt;float&gt;(go, nameId, value,
    /// updateRenderers). The manager is already first on the stack, so the static signature matches
    /// without any extra IL.
    /// </summary>
    internal static void SetSnowValue(MaterialMan manager, GameObject go, int nameId, float value, bool updateRenderers)
    {
        // The skip is only tried for the snow property without a renderer refresh. Values that are
        // NaN, and managers or objects Unity reports as destroyed, always go to the original
        // write.
        if (_enabled && !updateRenderers && nameId == _snowId && !float.IsNaN(value) && manager && go)
        {
            try
            {
                // Returns early only when no foreign patch is present and the stored float has the
                // same bits as the new value and is wired to this manager's queue callback.
                if (ContractUnpatched() && _sameValue(manager, go.GetInstanceID(), nameId, value, _queueDelegates.GetValue(manager, CreateQueueDelegate))) return;
            }
            catch (Exception ex)
            {
                // Any reflection or lookup failure turns the skip off until the next install. This
                // call and all later ones then go through the original write.
                _enabled = false;
                LiquidStuckFixPlugin.Log.LogWarning($"Building snow lookup disabled; using original writes: {ex.Message}");
            }
        }
        // Reached whenever the skip did not apply, so behavior matches the unpatched method.
        manager.SetValue(go, nameId, value, updateRenderers);
    }

    /// <summary>
    /// Asks HarmonyPatchCompatibility whether the captured patch states contain only this
    /// transpiler and MeshWeatherObserver. The fallback message is logged once per install.
    /// </summary>
    private static bool ContractUnpatched()
    {
        if (HarmonyPatchCompatibility.AllowsOnlyTargetTranspiler(_states, _ownPatch, MeshWeatherObserver)) return true;
        if (!_warned)
        {
            _warned = true;
            LiquidStuckFixPlugin.Log.LogInfo("Building snow material writes use the original path while related Harmony hooks are present.");
        }
        return false;
    }

    /// <summary>
    /// Rewrites only when four conditions hold: no foreign body writer is present, the body
    /// fingerprint equals Expected[0], and exactly one SetValue&lt;float&gt; call exists. Otherwise
    /// it yields the instructions unchanged, and Install's Require fails.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
    {
        var codes = instructions.ToList();
        if (HasForeignBodyWriter() || Expected.Length == 0 || Fingerprint(Target, codes) != Expected[0] || codes.Count(c => c.Calls(SetFloat)) != 1)
        {
            foreach (var c in codes) yield return c;
            yield break;
        }
        // Set before the yields, so this flag is already true when Harmony finishes enumerating
        // during the patch.
        _rewriteApplied = true;
        foreach (var c in codes)
        {
            // Each instruction is copied through the CodeInstruction copy constructor rather than
            // edited in place.
            var copy = new CodeInstruction(c);
            // Call replaces the original call instruction, because the wrapper is static.
            if (copy.Calls(SetFloat)) { copy.opcode = OpCodes.Call; copy.operand = Wrapper; }
            yield return copy;
        }
    }

    /// <summary>
    /// Any ILManipulator, or any transpiler other than Rewrite, counts as foreign, whoever owns it.
    /// </summary>
    private static bool HasForeignBodyWriter()
    {
        if (TargetState.ilmanipulators.Length != 0) return true;
        foreach (var patch in TargetState.transpilers)
            if (patch.PatchMethod != Rewrite) return true;
        return false;
    }

    /// <summary>
    /// Throws InvalidOperationException on the first mismatch. Install's catch turns that into a
    /// logged skip.
    /// </summary>
    internal static void ValidateContract()
    {
        // Checks the visibility, staticness and exact generic field types of the private members
        // that CreateReader's IL reads directly. A mismatch there would mean IL emitted against
        // the wrong layout.
        Require(Container.IsNestedPrivate && PropertyBase.IsNestedPrivate && FloatProperty.IsNestedPrivate &&
            Blocks.IsPrivate && !Blocks.IsStatic && Blocks.FieldType == typeof(Dictionary<,>).MakeGenericType(typeof(int), Container) &&
            Properties.IsPrivate && !Properties.IsStatic && Properties.FieldType == typeof(Dictionary<,>).MakeGenericType(typeof(int), PropertyBase) &&
            Value.IsPrivate && !Value.IsStatic && Value.FieldType == typeof(float) &&
            Dirty.FieldType == typeof(Action<>).MakeGenericType(Container) && !Dirty.IsStatic &&
            Snow.IsStatic && Snow.IsInitOnly && Snow.FieldType == typeof(int) &&
            Queue.IsPrivate && Queue.GetParameters().Single().ParameterType == Container, "MaterialMan private state contract changed.");
        // Guards the index-by-index pairing between Dependencies and Expected.
        Require(Expected.Length == Dependencies.Length, "Incomplete building snow method contract.");
        // Open generic definitions have no concrete body to read, so they are left out of the
        // fingerprint comparison.
        for (var i = 0; i < Dependencies.Length; i++)
            if (!Dependencies[i].ContainsGenericParameters)
                Require(Fingerprint(Dependencies[i], PatchProcessor.GetOriginalInstructions(Dependencies[i])) == Expected[i], "Building snow dependency changed: " + Dependencies[i]);
    }

    private static string Fingerprint(MethodBase method, IEnumerable<CodeInstruction> codes) => TtlInstanceLookupContract.Fingerprint(method, codes);

    /// <summary>
    /// Builds a DynamicMethod that skips visibility checks, so it can read MaterialMan's private
    /// fields. Arguments are the manager, object instance id, property id, new value and the queue
    /// delegate. Every failed lookup branches to label and returns false.
    /// </summary>
    private static Func<MaterialMan, int, int, float, Delegate, bool> CreateReader()
    {
        var method = new DynamicMethod("Blasted_CurrentSnowValue", typeof(bool),
            new[] { typeof(MaterialMan), typeof(int), typeof(int), typeof(float), typeof(Delegate) }, typeof(PieceSnowMaterialOptimization), true);
        var g = method.GetILGenerator();
        var container = g.DeclareLocal(Container);
        var property = g.DeclareLocal(PropertyBase);
        var value = g.DeclareLocal(FloatProperty);
        var label = g.DefineLabel();
        // Looks up m_blocks[instanceId] into container and returns false when the key is absent or
        // the entry is null.
        g.Emit(OpCodes.Ldarg_0);
        g.Emit(OpCodes.Ldfld, Blocks);
        g.Emit(OpCodes.Ldarg_1);
        g.Emit(OpCodes.Ldloca, container);
        g.Emit(OpCodes.Callvirt, Blocks.FieldType.GetMethod("TryGetValue"));
        g.Emit(OpCodes.Brfalse, label);
        g.Emit(OpCodes.Ldloc, container);
        g.Emit(OpCodes.Brfalse, label);
        // Looks up the property by nameId in the container's m_shaderProperties.
        g.Emit(OpCodes.Ldloc, container);
        g.Emit(OpCodes.Ldfld, Properties);
        g.Emit(OpCodes.Ldarg_2);
        g.Emit(OpCodes.Ldloca, property);
        g.Emit(OpCodes.Callvirt, Properties.FieldType.GetMethod("TryGetValue"));
        g.Emit(OpCodes.Brfalse, label);
        // isinst gives null for a property that is not ShaderProperty<float>, and that branches to
        // false.
        g.Emit(OpCodes.Ldloc, property);
        g.Emit(OpCodes.Isinst, FloatProperty);
        g.Emit(OpCodes.Stloc, value);
        g.Emit(OpCodes.Ldloc, value);
        g.Emit(OpCodes.Brfalse, label);
        // Compares the stored _value with the new value using raw bits, not float equality.
        g.Emit(OpCodes.Ldloc, value);
        g.Emit(OpCodes.Ldfld, Value);
        g.Emit(OpCodes.Ldarg_3);
        g.Emit(OpCodes.Call, AccessTools.DeclaredMethod(typeof(PieceSnowMaterialOptimization), nameof(SameBits)));
        g.Emit(OpCodes.Brfalse, label);
        // Final result: whether the supplied per-manager delegate equals the container's
        // MarkDirty. Delegate equality compares target and method, so a fresh delegate that binds
        // the same manager to QueuePropertyUpdate matches.
        g.Emit(OpCodes.Ldarg_S, (byte)4);
        g.Emit(OpCodes.Ldloc, container);
        g.Emit(OpCodes.Ldfld, Dirty);
        g.Emit(OpCodes.Callvirt, typeof(Delegate).GetMethod("Equals", new[] { typeof(object) }));
        g.Emit(OpCodes.Ret);
        g.MarkLabel(label);
        g.Emit(OpCodes.Ldc_I4_0);
        g.Emit(OpCodes.Ret);
        return (Func<MaterialMan, int, int, float, Delegate, bool>)method.CreateDelegate(typeof(Func<MaterialMan, int, int, float, Delegate, bool>));
    }

    /// <summary>
    /// Bit comparison separates 0.0f from -0.0f, whose bits differ only in the sign bit, although
    /// == treats them as equal. So a sign change still triggers a write.
    /// </summary>
    private static bool SameBits(float left, float right)
    {
        // NaN never matches, so a NaN stored value never causes a write to be skipped.
        if (float.IsNaN(left) || float.IsNaN(right)) return false;
        var leftValue = new FloatBits { Float = left };
        var rightValue = new FloatBits { Float = right };
        return leftValue.Bits == rightValue.Bits;
    }

    /// <summary>
    /// Turns a failed contract check into an exception carrying the given message.
    /// </summary>
    private static void Require(bool valid, string message) { if (!valid) throw new InvalidOperationException(message); }
}
