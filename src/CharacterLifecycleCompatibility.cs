/*
 * Installs Harmony patches that track destroyed objects and repair or guard character and
 * status-effect teardown. TryInstall resolves every target and patch method before patching
 * anything, so a missing member leaves the game unpatched. If patching throws, it clears the
 * tracker and tries to unpatch all of this class's hooks. The ZNetScene.Destroy prefix hands each
 * destroyed object to CreatureRemovalTracker. The Character.OnDestroy prefix and finalizer call
 * RepairCharacterReferences when needed and then Complete for that character. The scene's
 * OnDestroy postfix clears the tracker, so tracked entries never outlive the scene.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix;

internal static class CharacterLifecycleCompatibility
{
    /// <summary>
    /// True after a full install, and also left true when rollback is incomplete, so a later
    /// TryInstall will not patch again over hooks that are still present. ResetInstallationState is
    /// the only way to clear it.
    /// </summary>
    private static bool _installed;

    internal static bool IsInstalled => _installed;

    internal static void TryInstall(Harmony harmony)
    {
        if (_installed) return;

        MethodInfo destroy = AccessTools.DeclaredMethod(
            typeof(ZNetScene), nameof(ZNetScene.Destroy), new[] { typeof(GameObject) });
        MethodInfo removeStartEffects = AccessTools.DeclaredMethod(
            typeof(StatusEffect), "RemoveStartEffects");
        MethodInfo characterOnDestroy = AccessTools.DeclaredMethod(
            typeof(Character), "OnDestroy");
        MethodInfo sceneOnDestroy = AccessTools.DeclaredMethod(
            typeof(ZNetScene), "OnDestroy");

        // These two fields are resolved only to confirm they exist, because the prefixes below
        // take them as Harmony's ___m_startEffectInstances and ___m_seman injected parameters.
        FieldInfo startEffectInstances = AccessTools.Field(
            typeof(StatusEffect), "m_startEffectInstances");
        FieldInfo seman = AccessTools.Field(typeof(Character), "m_seman");

        MethodInfo trackPrefix = AccessTools.DeclaredMethod(
            typeof(CharacterLifecycleCompatibility), nameof(TrackDestroyPrefix));
        MethodInfo removeStartEffectsPrefix = AccessTools.DeclaredMethod(
            typeof(CharacterLifecycleCompatibility), nameof(RemoveStartEffectsPrefix));
        MethodInfo onDestroyPrefix = AccessTools.DeclaredMethod(
            typeof(CharacterLifecycleCompatibility), nameof(CharacterOnDestroyPrefix));
        MethodInfo onDestroyFinalizer = AccessTools.DeclaredMethod(
            typeof(CharacterLifecycleCompatibility), nameof(CharacterOnDestroyFinalizer));
        MethodInfo sceneOnDestroyPostfix = AccessTools.DeclaredMethod(
            typeof(CharacterLifecycleCompatibility), nameof(SceneOnDestroyPostfix));

        if (destroy == null || removeStartEffects == null || characterOnDestroy == null ||
            sceneOnDestroy == null || startEffectInstances == null || seman == null ||
            trackPrefix == null || removeStartEffectsPrefix == null ||
            onDestroyPrefix == null || onDestroyFinalizer == null ||
            sceneOnDestroyPostfix == null)
        {
            LiquidStuckFixPlugin.ModLogger.LogWarning(
                "Character lifecycle compatibility skipped: one or more required Valheim methods or fields were not found.");
            return;
        }

        try
        {
            // VeryHigh priority puts tracking ahead of lower-priority prefixes on Destroy.
            harmony.Patch(destroy,
                prefix: new HarmonyMethod(trackPrefix) { priority = Priority.VeryHigh });
            harmony.Patch(removeStartEffects,
                prefix: new HarmonyMethod(removeStartEffectsPrefix) { priority = Priority.VeryHigh });
            // The prefix and finalizer are registered together, so every OnDestroy exit path
            // reaches the finalizer's Complete call.
            harmony.Patch(characterOnDestroy,
                prefix: new HarmonyMethod(onDestroyPrefix) { priority = Priority.Low },
                finalizer: new HarmonyMethod(onDestroyFinalizer) { priority = Priority.Low });
            harmony.Patch(sceneOnDestroy,
                postfix: new HarmonyMethod(sceneOnDestroyPostfix));

            _installed = true;
            LiquidStuckFixPlugin.ModLogger.LogInfo(
                "Installed Character removal tracking, StatusEffect teardown guard, and Character.OnDestroy repair.");
        }
        catch (Exception ex)
        {
            // Tracked entries are discarded because the hooks that would complete them may have
            // been removed.
            CreatureRemovalTracker.Clear();
            bool rolledBack = LiquidStuckFixPlugin.TryUnpatch(harmony, nameof(CharacterLifecycleCompatibility));
            if (rolledBack)
            {
                LiquidStuckFixPlugin.ModLogger.LogWarning(
                    "Character lifecycle compatibility was rolled back after an installation failure: " + ex.Message);
            }
            else
            {
                LiquidStuckFixPlugin.ModLogger.LogError(
                    $"Character lifecycle compatibility installation failed and rollback was incomplete: {ex}");
            }

            // Example: if the rollback fails, rolledBack is false and _installed becomes true,
            // which blocks reinstalling on top of the leftover patches.
            _installed = !rolledBack;
        }
    }

    internal static void ResetInstallationState()
    {
        _installed = false;
    }

    /// <summary>
    /// __0 is Harmony's by-position injection of Destroy's first argument.
    /// </summary>
    private static void TrackDestroyPrefix(GameObject __0)
    {
        CreatureRemovalTracker.Track(__0);
    }

    [SuppressMessage("Style", "IDE1006", Justification = "Harmony recognizes the original instance field name.")]
    private static void RemoveStartEffectsPrefix(ref GameObject[] ___m_startEffectInstances)
    {
        GameObject[] instances = ___m_startEffectInstances;
        // Unity's bool conversion treats a destroyed scene as false, so nothing is destroyed
        // during or after scene teardown.
        if (instances == null || !ZNetScene.instance) return;

        for (int index = 0; index < instances.Length; index++)
        {
            GameObject instance = instances[index];
            if (!instance) continue;

            ZNetView zNetView = instance.GetComponent<ZNetView>();
            // Instances with a valid ZNetView stay in the array for the original method. All
            // others are nulled first, so the original sees null in that slot, and are then
            // destroyed locally.
            if (zNetView != null && zNetView.IsValid()) continue;

            instances[index] = null;
            UnityEngine.Object.Destroy(instance);
        }
    }

    [SuppressMessage("Style", "IDE1006", Justification = "Harmony recognizes the original instance fields by name.")]
    private static bool CharacterOnDestroyPrefix(Character __instance, SEMan ___m_seman)
    {
        // A non-null m_seman means the character initialized normally, so the original OnDestroy
        // runs unchanged.
        if (___m_seman != null) return true;

        try
        {
            CreatureRemovalTracker.RepairCharacterReferences(__instance);
        }
        catch (Exception exception)
        {
            LiquidStuckFixPlugin.ModLogger.LogWarning(
                $"Failed to repair an uninitialized Character.OnDestroy: {exception}");
        }
        finally
        {
            CreatureRemovalTracker.Complete(__instance);
        }

        // Returning false skips the original, which runs only when m_seman is set. Complete has
        // already run in the finally block whether or not the repair threw.
        return false;
    }

    private static Exception CharacterOnDestroyFinalizer(Character __instance, Exception __exception)
    {
        // Repair runs when the tracker still lists this character as pending or when the original
        // threw. Complete then runs in every case.
        bool pending = CreatureRemovalTracker.IsPending(__instance);
        try
        {
            if (pending || __exception != null)
                CreatureRemovalTracker.RepairCharacterReferences(__instance);
        }
        catch (Exception exception)
        {
            LiquidStuckFixPlugin.ModLogger.LogWarning(
                $"Failed to repair Character.OnDestroy bookkeeping: {exception}");
        }
        finally
        {
            CreatureRemovalTracker.Complete(__instance);
        }

        // Returning the incoming exception leaves the original's failure in place. The finalizer
        // adds the repair step but never swallows an error.
        return __exception;
    }

    private static void SceneOnDestroyPostfix()
    {
        CreatureRemovalTracker.Clear();
    }
}
