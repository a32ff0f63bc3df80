/*
 * Grows the capacity of Heightmap's m_heights list before Initialize runs. Install first has
 * Validate confirm that the method and both fields have the expected shape, and that the original
 * IL reads both fields and calls Count, Clear and Add. It then adds Prefix and rolls it back if
 * any step throws. Stop only clears the flag, so the prefix stays installed but does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace BlastedSwimmingTarredBugFix;

// Reserves correctly-sized capacity before the original Initialize work.
// Existing larger backing arrays are deliberately left untouched.
internal static class HeightmapInitializeCapacity
{
    private static bool _enabled;

    internal static void Install(Harmony harmony)
    {
        if (_enabled) return;
        MethodInfo original = null;
        var prefix = AccessTools.DeclaredMethod(typeof(HeightmapInitializeCapacity), nameof(Prefix));
        try
        {
            original = AccessTools.DeclaredMethod(typeof(Heightmap), "Initialize", Type.EmptyTypes) ?? throw new MissingMethodException("Heightmap.Initialize");
            Validate(original);
            // Last priority makes this prefix run after other prefixes, so __runOriginal shows
            // whether one of them has already skipped Initialize.
            harmony.Patch(original, prefix: new HarmonyMethod(prefix) { priority = Priority.Last });
            _enabled = true;
            LiquidStuckFixPlugin.Log.LogInfo("Installed Heightmap initialization capacity reservation.");
        }
        catch (Exception ex)
        {
            _enabled = false;
            if (original != null)
                try { harmony.Unpatch(original, prefix); }
                catch (Exception rollback) { LiquidStuckFixPlugin.Log.LogError($"Could not roll back Heightmap capacity reservation: {rollback.Message}"); }
            LiquidStuckFixPlugin.Log.LogWarning($"Skipped Heightmap capacity reservation: {ex.Message}");
        }
    }

    internal static void Stop() => _enabled = false;

    internal static void Validate(MethodInfo target)
    {
        var width = AccessTools.DeclaredField(typeof(Heightmap), "m_width");
        var heights = AccessTools.DeclaredField(typeof(Heightmap), "m_heights");
        if (target.IsStatic || target.ReturnType != typeof(void) || target.GetParameters().Length != 0 || width == null || width.IsStatic || width.FieldType != typeof(int) ||
            heights == null || heights.IsStatic || heights.FieldType != typeof(List<float>))
            throw new InvalidOperationException("Heightmap initialization fields changed.");
        var code = PatchProcessor.GetOriginalInstructions(target);
        if (!code.Any(c => c.LoadsField(width)) || !code.Any(c => c.LoadsField(heights)) ||
            !code.Any(c => c.Calls(AccessTools.PropertyGetter(typeof(List<float>), nameof(List<float>.Count)))) ||
            !code.Any(c => c.Calls(AccessTools.Method(typeof(List<float>), nameof(List<float>.Clear)))) ||
            !code.Any(c => c.Calls(AccessTools.Method(typeof(List<float>), nameof(List<float>.Add)))))
            throw new InvalidOperationException("Heightmap.Initialize no longer fills the expected height list.");
    }

    /// <summary>
    /// Harmony fills the two triple-underscore parameters from the instance's m_width and m_heights
    /// fields.
    /// </summary>
    private static void Prefix(bool __runOriginal, int ___m_width, List<float> ___m_heights)
    {
        if (_enabled && __runOriginal) Reserve(___m_width, ___m_heights);
    }

    internal static void Reserve(int width, List<float> heights)
    {
        // A null list or a negative width leaves the list as it is.
        if (heights == null || width < 0) return;
        // The list holds (width + 1) squared values, so width 64 gives 65 * 65 = 4225. Long
        // arithmetic keeps large widths from overflowing, and any count above int.MaxValue is
        // skipped.
        long side = (long)width + 1;
        long count = side * side;
        if (count > int.MaxValue || heights.Count == count || heights.Capacity >= count) return;
        heights.Capacity = (int)count;
    }
}
