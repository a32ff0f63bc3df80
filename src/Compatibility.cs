/*
 * Patches two game methods with Harmony, each at most once, and adds the scene cleanup prefix that
 * replaces ZNetScene.RemoveObjects. Each installer skips when a plugin with a given GUID is
 * loaded, checks that every reflected member exists, then patches; if patching throws, it asks
 * TryUnpatch to roll back and records whether the patch may still be in place. The prefix stamps
 * every ZDO in the current near and distant lists with a byte derived from the frame, then removes
 * each instance whose view is gone or whose ZDO was not stamped. ResetInstallationState clears the
 * install flags, and for scene cleanup the shared removal buffer, so TryInstall runs its checks
 * again.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace BlastedSwimmingTarredBugFix;

/// <summary>
/// Installs liquid cleanup only when the known destroy-only patch is absent.
/// </summary>
internal static class LiquidVolumeLifetimeInstaller
{
    /// <summary>
    /// True once patched, or after a failure whose rollback was incomplete, so a second patch is
    /// not stacked on the same method.
    /// </summary>
    private static bool _installed;

    internal static void TryInstall(Harmony harmony)
    {
        if (_installed)
        {
            return;
        }

        // Only plugins already listed in the chainloader at this moment are seen.
        if (Chainloader.PluginInfos.ContainsKey("Azumatt.MyPitsDontLeak"))
        {
            LiquidStuckFixPlugin.Log.LogInfo("MyPitsDontLeak detected; skipping the integrated LiquidVolume lifetime patches.");
            return;
        }

        // DeclaredMethod with Type.EmptyTypes selects the parameterless overload declared on
        // LiquidVolume itself.
        MethodInfo original = AccessTools.DeclaredMethod(typeof(LiquidVolume), nameof(LiquidVolume.OnDestroy), Type.EmptyTypes);
        MethodInfo replacement = AccessTools.DeclaredMethod(typeof(LiquidVolumeLifetime), nameof(LiquidVolumeLifetime.ReplaceDisposals));
        if (original is null || replacement is null)
        {
            LiquidStuckFixPlugin.Log.LogWarning("LiquidVolume lifetime compatibility skipped: one or more required methods were not found.");
            return;
        }

        try
        {
            // ReplaceDisposals throws when the IL does not match what it expects, which lands in
            // the catch below.
            harmony.Patch(original, transpiler: new HarmonyMethod(replacement));
            _installed = true;
            LiquidStuckFixPlugin.Log.LogInfo("Installed LiquidVolume lifetime compatibility.");
        }
        catch (Exception exception)
        {
            bool rolledBack = LiquidStuckFixPlugin.TryUnpatch(harmony, "LiquidVolume lifetime compatibility");
            if (rolledBack)
            {
                LiquidStuckFixPlugin.Log.LogWarning($"LiquidVolume lifetime compatibility was rolled back after an installation failure: {exception.Message}");
            }
            else
            {
                LiquidStuckFixPlugin.Log.LogError($"LiquidVolume lifetime compatibility installation failed and rollback was incomplete: {exception}");
            }

            // Rollback succeeded gives false, so a later TryInstall may retry; an incomplete
            // rollback gives true, which blocks further attempts.
            _installed = !rolledBack;
        }
    }

    /// <summary>
    /// Only clears the flag; existing patches stay applied.
    /// </summary>
    internal static void ResetInstallationState()
    {
        _installed = false;
    }
}

/// <summary>
/// Replaces ZNetScene's removal scan only when Scenic is absent.
/// </summary>
internal static class SceneCleanupInstaller
{
    private static bool _installed;

    internal static void TryInstall(Harmony harmony)
    {
        if (_installed)
        {
            return;
        }

        if (Chainloader.PluginInfos.ContainsKey("redseiko.valheim.scenic"))
        {
            LiquidStuckFixPlugin.Log.LogWarning("Scenic detected; skipping the integrated scene cleanup patch. Remove Scenic to use the hardened built-in implementation.");
            return;
        }

        // m_instances is checked here because the prefix receives it through Harmony's
        // three-underscore field injection.
        MethodInfo original = AccessTools.DeclaredMethod(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects), new[] { typeof(List<ZDO>), typeof(List<ZDO>) });
        FieldInfo instances = AccessTools.Field(typeof(ZNetScene), "m_instances");
        MethodInfo replacement = AccessTools.DeclaredMethod(typeof(ZNetSceneRemoveObjectsPatch), nameof(ZNetSceneRemoveObjectsPatch.Prefix));
        if (original is null || instances is null || replacement is null)
        {
            LiquidStuckFixPlugin.Log.LogWarning("Integrated scene cleanup skipped: one or more required ZNetScene members were not found.");
            return;
        }

        try
        {
            harmony.Patch(original, prefix: new HarmonyMethod(replacement));
            _installed = true;
            LiquidStuckFixPlugin.Log.LogInfo("Installed integrated scene cleanup compatibility.");
        }
        catch (Exception exception)
        {
            bool rolledBack = LiquidStuckFixPlugin.TryUnpatch(harmony, "Integrated scene cleanup");
            if (rolledBack)
            {
                LiquidStuckFixPlugin.Log.LogWarning($"Integrated scene cleanup was rolled back after an installation failure: {exception.Message}");
            }
            else
            {
                LiquidStuckFixPlugin.Log.LogError($"Integrated scene cleanup installation failed and rollback was incomplete: {exception}");
            }

            _installed = !rolledBack;
        }
    }

    internal static void ResetInstallationState()
    {
        _installed = false;
        ZNetSceneRemoveObjectsPatch.ResetState();
    }
}

/// <summary>
/// Hardened equivalent of Scenic's ZNet.RemoveObjectsPostfix without requiring Scenic at runtime.
/// </summary>
internal static class ZNetSceneRemoveObjectsPatch
{
    /// <summary>
    /// One static list reused by every pass; it is emptied before each scan and in finally, so it
    /// holds entries only during a Prefix call.
    /// </summary>
    private static readonly List<ZDO> RemovalBuffer = new List<ZDO>();

    /// <summary>
    /// Stops the pass on a failure and falls back to vanilla when nothing was removed yet, preserving Scenic's earmark and ownership destruction behavior.
    /// </summary>
    internal static bool Prefix(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects, Dictionary<ZDO, ZNetView> ___m_instances)
    {
        // Set before the first removal so the catch can tell whether running the original method
        // is still consistent.
        bool removedAny = false;
        try
        {
            // Keeps the low 8 bits of the frame count, e.g. frame 1000 gives 1000 & 255 = 232;
            // instances not in either list keep an older stamp and fail the comparison below.
            byte frameEarmark = unchecked((byte)(Time.frameCount & 0xFF));
            MarkCurrentObjects(currentNearObjects, frameEarmark);
            MarkCurrentObjects(currentDistantObjects, frameEarmark);

            RemovalBuffer.Clear();
            // Candidates are collected first because removing keys while enumerating the
            // dictionary would throw.
            foreach (KeyValuePair<ZDO, ZNetView> pair in ___m_instances)
            {
                ZDO zdo = pair.Key;
                if (zdo is null)
                {
                    continue;
                }

                ZNetView view = pair.Value;
                // Unity's overloaded == and bool conversion treat destroyed objects as null, so
                // destroyed views are removed too.
                if (view == null || !(bool)view || zdo.TempRemoveEarmark != frameEarmark)
                {
                    RemovalBuffer.Add(zdo);
                }
            }

            ZDOMan manager = ZDOMan.instance;
            foreach (ZDO zdo in RemovalBuffer)
            {
                // A key already gone from the map leaves view null and skips the destroy step.
                ___m_instances.TryGetValue(zdo, out ZNetView view);
                removedAny = true;
                if (view != null && (bool)view)
                {
                    ZDO viewZdo = view.GetZDO();
                    if (viewZdo is null)
                    {
                        UnityEngine.Object.Destroy(view.gameObject);
                    }
                    else if (ReferenceEquals(viewZdo, zdo))
                    {
                        view.ResetZDO();
                        UnityEngine.Object.Destroy(view.gameObject);
                    }
                }

                // Only non-persistent ZDOs owned by this peer are destroyed; with no manager the
                // entry is still dropped from the map.
                if (manager is not null && !zdo.Persistent && zdo.IsOwner())
                {
                    manager.DestroyZDO(zdo);
                }

                zdo.Created = false;
                ___m_instances.Remove(zdo);
            }

            // False makes Harmony skip the original RemoveObjects.
            return false;
        }
        catch (Exception exception)
        {
            string behavior = removedAny ? "stopping this cleanup pass; remaining entries will be retried" : "falling back to vanilla";
            LiquidStuckFixPlugin.Log.LogWarning($"Integrated ZNetScene.RemoveObjects cleanup failed; {behavior}: {exception.Message}");
            // Nothing removed yet returns true and the original runs on untouched state; otherwise
            // the original is skipped and leftover entries stay in the map for the next pass.
            return !removedAny;
        }
        finally
        {
            RemovalBuffer.Clear();
        }
    }

    internal static void ResetState()
    {
        RemovalBuffer.Clear();
    }

    /// <summary>
    /// Null entries are skipped.
    /// </summary>
    private static void MarkCurrentObjects(List<ZDO> objects, byte earmark)
    {
        for (int index = 0; index < objects.Count; index++)
        {
            ZDO zdo = objects[index];
            if (zdo is not null)
            {
                zdo.TempRemoveEarmark = earmark;
            }
        }
    }
}
