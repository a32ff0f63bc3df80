/*
 * Harmony hooks that put a guard in front of the game's liquid bookkeeping for characters and
 * floating objects. The SetLiquidLevel prefixes ask LiquidGuard whether an update should be
 * dropped, and skip the original when it should. The Increment and Decrement prefixes let
 * LiquidGuard either supply the result or defer to the game. Before a water volume or liquid
 * surface refreshes its floaters, stale entries are purged. After a character's water update the
 * liquid state is recovered, and after a successful player teleport it is cleared. The level,
 * purge, recovery and teleport hooks catch their own exceptions and log a warning, so a failure
 * falls back to the game's normal behaviour.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix;

[HarmonyPatch(typeof(Character), "SetLiquidLevel")]
internal static class CharacterSetLiquidLevelPatch
{
    /// <summary>
    /// Returning false skips Character.SetLiquidLevel entirely, so a rejected level never reaches
    /// the character. When clearTarget is set, LiquidGuard also clears the target liquid of this
    /// type before the skip.
    /// </summary>
    private static bool Prefix(Character __instance, float level, LiquidType type, Component liquidObj)
    {
        try
        {
            if (LiquidGuard.ShouldRejectLiquidLevel(__instance, level, type, liquidObj, out bool clearTarget))
            {
                if (clearTarget)
                    LiquidGuard.ClearTargetLiquid(__instance, type);
                return false;
            }
        }
        catch (Exception exception)
        {
            // A guard failure falls through to return true, so the game applies the level as if
            // unpatched.
            LiquidStuckFixPlugin.Log.LogWarning($"Character.SetLiquidLevel guard failed: {exception.Message}");
        }

        return true;
    }
}

[HarmonyPatch(typeof(Floating), "SetLiquidLevel")]
internal static class FloatingSetLiquidLevelPatch
{
    private static bool Prefix(Floating __instance, float level, LiquidType type, Component liquidObj)
    {
        try
        {
            // Same decision as the Character prefix, applied to floating objects.
            if (LiquidGuard.ShouldRejectLiquidLevel(__instance, level, type, liquidObj, out bool clearTarget))
            {
                if (clearTarget)
                    LiquidGuard.ClearTargetLiquid(__instance, type);
                return false;
            }
        }
        catch (Exception exception)
        {
            LiquidStuckFixPlugin.Log.LogWarning($"Floating.SetLiquidLevel guard failed: {exception.Message}");
        }

        return true;
    }
}

[HarmonyPatch(typeof(WaterVolume), "UpdateFloaters")]
internal static class WaterVolumeUpdateFloatersPatch
{
    /// <summary>
    /// Runs as a prefix, so the purge finishes before the volume walks its floaters; a water volume
    /// is always treated as water.
    /// </summary>
    private static void Prefix(WaterVolume __instance)
    {
        try
        {
            LiquidGuard.PurgeStaleEntries(__instance, LiquidType.Water);
        }
        catch (Exception exception)
        {
            LiquidStuckFixPlugin.Log.LogWarning($"WaterVolume.UpdateFloaters purge failed: {exception.Message}");
        }
    }
}

[HarmonyPatch(typeof(LiquidSurface), "UpdateFloaters")]
internal static class LiquidSurfaceUpdateFloatersPatch
{
    private static void Prefix(LiquidSurface __instance)
    {
        try
        {
            // The surface's liquid type is looked up rather than assumed; when none is found the
            // purge is skipped and the original still runs.
            LiquidType? liquidType = LiquidGuard.TryGetSourceLiquidType(__instance);
            if (liquidType.HasValue)
                LiquidGuard.PurgeStaleEntries(__instance, liquidType.Value);
        }
        catch (Exception exception)
        {
            LiquidStuckFixPlugin.Log.LogWarning($"LiquidSurface.UpdateFloaters purge failed: {exception.Message}");
        }
    }
}

[HarmonyPatch(typeof(Character), "Increment")]
internal static class CharacterIncrementPatch
{
    /// <summary>
    /// SafeIncrement's return value is the prefix result: false skips the original and keeps
    /// whatever it wrote to __result, true lets the game compute it.
    /// </summary>
    private static bool Prefix(Character __instance, LiquidType type, ref int __result)
    {
        return LiquidGuard.SafeIncrement(__instance, type, ref __result);
    }
}

[HarmonyPatch(typeof(Character), "Decrement")]
internal static class CharacterDecrementPatch
{
    /// <summary>
    /// Mirrors the increment hook; the same contract applies to the decrement result.
    /// </summary>
    private static bool Prefix(Character __instance, LiquidType type, ref int __result)
    {
        return LiquidGuard.SafeDecrement(__instance, type, ref __result);
    }
}

[HarmonyPatch(typeof(Floating), "Increment")]
internal static class FloatingIncrementPatch
{
    private static bool Prefix(Floating __instance, LiquidType type, ref int __result)
    {
        return LiquidGuard.SafeIncrement(__instance, type, ref __result);
    }
}

[HarmonyPatch(typeof(Floating), "Decrement")]
internal static class FloatingDecrementPatch
{
    private static bool Prefix(Floating __instance, LiquidType type, ref int __result)
    {
        return LiquidGuard.SafeDecrement(__instance, type, ref __result);
    }
}

[HarmonyPatch(typeof(Character), "UpdateWater")]
internal static class CharacterUpdateWaterPatch
{
    /// <summary>
    /// A postfix, so recovery sees the state the game's water update has just produced.
    /// </summary>
    private static void Postfix(Character __instance)
    {
        try
        {
            LiquidGuard.RecoverLocalPlayerLiquidState(__instance);
        }
        catch (Exception exception)
        {
            LiquidStuckFixPlugin.Log.LogWarning($"Character.UpdateWater recovery failed: {exception.Message}");
        }
    }
}

[HarmonyPatch(typeof(Player), "TeleportTo")]
internal static class PlayerTeleportToPatch
{
    private static void Postfix(Player __instance, bool __result)
    {
        // A failed teleport (false result) leaves the liquid state alone, and so does a disabled
        // Liquid setting.
        if (!LiquidStuckFixPlugin.LiquidEnabled.Value || !__result)
            return;

        try
        {
            // LiquidType.All clears every liquid target at once after the player has moved.
            LiquidGuard.ClearTargetLiquid(__instance, LiquidType.All);
        }
        catch (Exception exception)
        {
            LiquidStuckFixPlugin.Log.LogWarning($"Player.TeleportTo liquid reset failed: {exception.Message}");
        }
    }
}
