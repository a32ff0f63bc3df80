/*
 * Installs and removes a fixed set of Harmony patch classes as one unit, tracking whether they are
 * in place so repeated calls do nothing.
 */
using System;
using HarmonyLib;

namespace BlastedSwimmingTarredBugFix;

internal static class LiquidStateModule
{
    private static readonly Type[] PatchTypes =
    {
        typeof(CharacterSetLiquidLevelPatch),
        typeof(FloatingSetLiquidLevelPatch),
        typeof(WaterVolumeUpdateFloatersPatch),
        typeof(LiquidSurfaceUpdateFloatersPatch),
        typeof(CharacterIncrementPatch),
        typeof(CharacterDecrementPatch),
        typeof(FloatingIncrementPatch),
        typeof(FloatingDecrementPatch),
        typeof(CharacterUpdateWaterPatch),
        typeof(PlayerTeleportToPatch)
    };

    private static bool _installed;

    /// <summary>
    /// Patches each class in order; if any one fails, TryUnpatch undoes this Harmony instance's
    /// patches and the method returns false.
    /// </summary>
    internal static bool TryInstall(Harmony harmony)
    {
        if (_installed)
        {
            return true;
        }

        try
        {
            foreach (Type patchType in PatchTypes)
            {
                harmony.CreateClassProcessor(patchType).Patch();
            }

            _installed = true;
            return true;
        }
        catch (Exception ex)
        {
            bool rolledBack = LiquidStuckFixPlugin.TryUnpatch(harmony, "Liquid state compatibility rollback");
            if (rolledBack)
            {
                LiquidStuckFixPlugin.Log.LogWarning($"Liquid state compatibility could not be installed and was rolled back: {ex.Message}");
            }
            else
            {
                LiquidStuckFixPlugin.Log.LogError($"Liquid state compatibility installation failed and rollback was incomplete: {ex}");
            }

            // If rollback was incomplete, the module stays marked installed so a later Uninstall
            // still tries to remove what is left.
            _installed = !rolledBack;
            return false;
        }
    }

    /// <summary>
    /// Returns true when nothing is installed; clears the flag only after a successful removal, so
    /// a failed Uninstall can be retried.
    /// </summary>
    internal static bool Uninstall(Harmony harmony)
    {
        if (!_installed)
        {
            return true;
        }

        bool removed = LiquidStuckFixPlugin.TryUnpatch(harmony, "Liquid state");
        if (removed)
        {
            _installed = false;
        }

        return removed;
    }
}
