using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix;

/// <summary>
/// Installs four hooks that work together: Destroy calls are tracked, StatusEffect teardown drops
/// local-only effect objects, Character.OnDestroy is repaired, and the tracker is cleared when the
/// scene itself is destroyed.
/// </summary>
internal static class CharacterLifecycleCompatibility
{
    private static bool _installed;

    internal static bool IsInstalled => _installed;

    internal static void TryInstall(Harmony harmony)
    {
        // Repeated calls are no-ops, so hooks are never stacked twice on the same methods.
        if (_installed)
        {
            return;
        }

        MethodInfo? sceneDestroy = AccessTools.DeclaredMethod(
            typeof(ZNetScene),
            "Destroy",
            new[] { typeof(GameObject) });
        MethodInfo? removeStartEffects = AccessTools.DeclaredMethod(
            typeof(StatusEffect),
            nameof(StatusEffect.RemoveStartEffects));
        MethodInfo? characterOnDestroy = AccessTools.DeclaredMethod(
            typeof(Character),
            "OnDestroy");
        MethodInfo? sceneOnDestroy = AccessTools.DeclaredMethod(
            typeof(ZNetScene),
            "OnDestroy");
        FieldInfo? startEffectListField = AccessTools.Field(
            typeof(StatusEffect),
            "m_startEffectInstances");
        FieldInfo? sessionManagerField = AccessTools.Field(
            typeof(Character),
            "m_seman");

        MethodInfo? sceneDestroyPrefix = AccessTools.DeclaredMethod(
            typeof(CharacterLifecycleCompatibility),
            nameof(TrackDestroyPrefix));
        MethodInfo? removeStartEffectsPrefix = AccessTools.DeclaredMethod(
            typeof(CharacterLifecycleCompatibility),
            nameof(RemoveStartEffectsPrefix));
        MethodInfo? characterDestroyPrefix = AccessTools.DeclaredMethod(
            typeof(CharacterLifecycleCompatibility),
            nameof(CharacterOnDestroyPrefix));
        MethodInfo? characterDestroyFinalizer = AccessTools.DeclaredMethod(
            typeof(CharacterLifecycleCompatibility),
            nameof(CharacterOnDestroyFinalizer));
        MethodInfo? sceneDestroyPostfix = AccessTools.DeclaredMethod(
            typeof(CharacterLifecycleCompatibility),
            nameof(SceneOnDestroyPostfix));

        // Every lookup must succeed before anything is patched, so a missing member leaves the
        // game fully unpatched rather than half-hooked.
        if (sceneDestroy == null || removeStartEffects == null ||
            characterOnDestroy == null || sceneOnDestroy == null ||
            startEffectListField == null || sessionManagerField == null ||
            sceneDestroyPrefix == null || removeStartEffectsPrefix == null ||
            characterDestroyPrefix == null || characterDestroyFinalizer == null ||
            sceneDestroyPostfix == null)
        {
            LiquidStuckFixPlugin.ModLogger.LogWarning(
                "Character lifecycle compatibility skipped: one or more required Valheim methods or fields were not found.");
            return;
        }

        try
        {
            // Priority.Last makes these prefixes run after other prefixes on the same method.
            harmony.Patch(
                sceneDestroy,
                prefix: new HarmonyMethod(sceneDestroyPrefix) { priority = Priority.Last });
            harmony.Patch(
                removeStartEffects,
                prefix: new HarmonyMethod(removeStartEffectsPrefix) { priority = Priority.Last });
            harmony.Patch(
                characterOnDestroy,
                prefix: new HarmonyMethod(characterDestroyPrefix) { priority = Priority.Normal },
                finalizer: new HarmonyMethod(characterDestroyFinalizer) { priority = Priority.Normal });
            harmony.Patch(sceneOnDestroy, postfix: new HarmonyMethod(sceneDestroyPostfix));
            _installed = true;
            LiquidStuckFixPlugin.ModLogger.LogInfo(
                "Installed Character removal tracking, StatusEffect teardown guard, and Character.OnDestroy repair.");
        }
        catch (Exception ex)
        {
            // The tracker is cleared first so no entries survive from hooks that are about to be
            // removed.
            CreatureRemovalTracker.Clear();
            bool rolledBack = LiquidStuckFixPlugin.TryUnpatch(
                harmony,
                "Character lifecycle compatibility");
            if (rolledBack)
            {
                LiquidStuckFixPlugin.ModLogger.LogWarning(
                    $"Character lifecycle compatibility was rolled back after an installation failure: {ex.Message}");
            }
            else
            {
                LiquidStuckFixPlugin.ModLogger.LogError(
                    $"Character lifecycle compatibility installation failed and rollback was incomplete: {ex}");
            }

            // If rollback was incomplete, the flag stays true so a later call does not patch again
            // over leftover hooks.
            _installed = !rolledBack;
        }
    }

    internal static void ResetInstallationState()
    {
        _installed = false;
    }

    /// <summary>
    /// __0 is the first argument of ZNetScene.Destroy, the object about to be removed.
    /// </summary>
    private static void TrackDestroyPrefix(GameObject __0)
    {
        CreatureRemovalTracker.Track(__0);
    }

    /// <summary>
    /// Local effect objects without a valid ZNetView are destroyed here, and their slots are nulled
    /// first so the original method skips them. Networked ones are left to the original. Nothing is
    /// done while no ZNetScene exists.
    /// </summary>
    private static void RemoveStartEffectsPrefix(ref GameObject[]? ___m_startEffectInstances)
    {
        GameObject[]? instances = ___m_startEffectInstances;
        if (instances == null || ZNetScene.instance == null)
        {
            return;
        }

        for (int i = 0; i < instances.Length; i++)
        {
            GameObject instance = instances[i];
            if (instance == null)
            {
                continue;
            }

            ZNetView? netView = instance.GetComponent<ZNetView>();
            if (netView != null && netView.IsValid())
            {
                continue;
            }

            instances[i] = null;
            UnityEngine.Object.Destroy(instance);
        }
    }

    /// <summary>
    /// Runs the original only when m_seman is set. Otherwise the original is skipped, references
    /// are repaired instead, and tracking is always completed.
    /// </summary>
    private static bool CharacterOnDestroyPrefix(
        Character __instance,
        SEMan? ___m_seman)
    {
        if (___m_seman != null)
        {
            return true;
        }

        try
        {
            CreatureRemovalTracker.RepairCharacterReferences(__instance);
        }
        catch (Exception ex)
        {
            LiquidStuckFixPlugin.ModLogger.LogWarning(
                $"Failed to repair an uninitialized Character.OnDestroy: {ex}");
        }
        finally
        {
            CreatureRemovalTracker.Complete(__instance);
        }

        return false;
    }

    /// <summary>
    /// Repairs only characters this tracker owns or whose OnDestroy threw. Returning __exception
    /// rethrows it unchanged, so the repair never hides the original failure.
    /// </summary>
    private static Exception? CharacterOnDestroyFinalizer(
        Character __instance,
        Exception? __exception)
    {
        bool ownedByLifecycle = CreatureRemovalTracker.IsPending(__instance);
        try
        {
            if (ownedByLifecycle || __exception != null)
            {
                CreatureRemovalTracker.RepairCharacterReferences(__instance);
            }
        }
        catch (Exception ex)
        {
            LiquidStuckFixPlugin.ModLogger.LogWarning(
                $"Failed to repair Character.OnDestroy bookkeeping: {ex}");
        }
        finally
        {
            CreatureRemovalTracker.Complete(__instance);
        }

        return __exception;
    }

    private static void SceneOnDestroyPostfix()
    {
        // Pending removals cannot outlive the scene that issued them.
        CreatureRemovalTracker.Clear();
    }
}
