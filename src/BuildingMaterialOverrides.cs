/*
 * Harmony patches on a building material updater and on Renderer's native property-block setter
 * record, for each renderer, the snow level and UV offset the updater last wrote. TryRead hands
 * those values back while the renderer's blocks still match them. BeginWrite notes which block the
 * updater is filling. BlockWritten captures that block's values when it reaches a renderer, and
 * EndWrite restores the earlier note. Install must run first, and Clear drops every observation
 * along with the patch info.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using HarmonyLib.Public.Patching;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix;

// Records the snow level and UV offset that the game's material updater writes into building renderers'
// property blocks, so a renderer's current block can later be read back as known values.
internal static class BuildingMaterialOverrides
{
    // The block the patched updater is currently writing on this thread, and which properties it holds.
    [ThreadStatic] private static (MaterialPropertyBlock Current, bool HasSnow, bool HasUv) _write;
    private static readonly int SnowId = Shader.PropertyToID("_SnowLevel");
    private static readonly int UvId = Shader.PropertyToID("_UVOffset");
    /// <summary>
    /// Boxed once, so the IDictionary Contains checks in BeginWrite take these object keys without
    /// boxing on every call.
    /// </summary>
    private static readonly object SnowKey = SnowId, UvKey = UvId;
    /// <summary>
    /// Weak-keyed, so an entry does not keep its renderer alive; Clear swaps in a fresh table.
    /// </summary>
    private static ConditionalWeakTable<Renderer, Entry> _observed = new();
    /// <summary>
    /// Patch info of the updater, the native setter and the public SetPropertyBlock, compared by
    /// KnownWritePath; null until Install succeeds.
    /// </summary>
    private static PatchInfo? _container, _setter, _publicSetter;
    private static string? _owner;

    internal static void Install(Harmony hooks, MethodInfo update)
    {
        var callbackType = typeof(BuildingMaterialOverrides);
        var field = AccessTools.DeclaredField(update.DeclaringType!, "m_shaderProperties");
        var scratch = AccessTools.DeclaredField(update.DeclaringType!, "m_propertyBlock");
        var native = AccessTools.DeclaredMethod(typeof(Renderer), "Internal_SetPropertyBlock", new[] { typeof(MaterialPropertyBlock) });
        var setter = AccessTools.DeclaredMethod(typeof(Renderer), nameof(Renderer.SetPropertyBlock), new[] { typeof(MaterialPropertyBlock) });
        // If any expected member is missing or has another type, nothing is patched, and TryRead
        // then rejects every non-empty block.
        if (field == null || !typeof(IDictionary).IsAssignableFrom(field.FieldType) || scratch?.FieldType != typeof(MaterialPropertyBlock) || native == null || setter == null) return;
        try
        {
            hooks.Patch(native, postfix: new(callbackType, nameof(BlockWritten)));
            hooks.Patch(update, prefix: new(callbackType, nameof(BeginWrite)), finalizer: new(callbackType, nameof(EndWrite)));
            _container = update.ToPatchInfo();
            _setter = native.ToPatchInfo();
            _publicSetter = setter.ToPatchInfo();
            _owner = hooks.Id;
        }
        // A failed patch leaves the feature unused rather than partially installed.
        catch (Exception exception)
        {
            Clear();
            LiquidStuckFixPlugin.Log.LogWarning($"Keeping material overrides on original building renderers: {exception.Message}");
        }
    }

    // True only while the patched methods carry exactly this mod's patches and nothing else; the updater's one postfix is
    // the renderer's MaterialApplied, added under the same id, which sets no property block.
    private static bool KnownWritePath()
    {
        // A null field fails these patterns, so after Clear or a skipped Install this returns
        // false.
        if (_container is not { prefixes: [var containerPrefix], postfixes: [var containerPostfix], finalizers: [var containerFinalizer], transpilers: [], ilmanipulators: [] } ||
            _setter is not { prefixes: [], postfixes: [var setterPostfix], finalizers: [], transpilers: [], ilmanipulators: [] } ||
            _publicSetter is not { prefixes: [], postfixes: [], finalizers: [], transpilers: [], ilmanipulators: [] }) return false;
        return containerPrefix.owner == _owner && containerPostfix.owner == _owner &&
            containerFinalizer.owner == _owner &&
            setterPostfix.owner == _owner;
    }

    /// <summary>
    /// Runs before the updater; the outer thread state goes into __state so a nested update gets it
    /// back from EndWrite.
    /// </summary>
    private static void BeginWrite(IDictionary ___m_shaderProperties, MaterialPropertyBlock ___m_propertyBlock, out (MaterialPropertyBlock Current, bool HasSnow, bool HasUv) __state)
    {
        __state = _write;
        _write = default;
        if (___m_shaderProperties.Count is < 1 or > 2 || !KnownWritePath()) return;
        // Example: keys {snow, uv} give 1 + 1 == 2 and are recorded; {snow, other} give 1 != 2 and
        // leave _write empty.
        var snow = ___m_shaderProperties.Contains(SnowKey);
        var uv = ___m_shaderProperties.Contains(UvKey);
        // Accept only exactly the known one/two-property generation.
        if (Convert.ToInt32(snow) + Convert.ToInt32(uv) == ___m_shaderProperties.Count) _write = (___m_propertyBlock, snow, uv);
    }

    /// <summary>
    /// As a finalizer it also runs when the updater throws, so a failed update never leaves its
    /// block marked as current.
    /// </summary>
    private static void EndWrite((MaterialPropertyBlock Current, bool HasSnow, bool HasUv) __state) => _write = __state;

    private static void BlockWritten(Renderer __instance, MaterialPropertyBlock __0)
    {
        // Any other block, or one missing an expected property, makes the renderer's earlier
        // record unusable, so it is dropped.
        if (__0 == null || __0 != _write.Current || (_write.HasSnow && !__0.HasFloat(SnowId)) || (_write.HasUv && !__0.HasVector(UvId)))
        {
            _observed.Remove(__instance);
            return;
        }
        var values = new Values(_write.HasSnow ? __0.GetFloat(SnowId) : null, _write.HasUv ? __0.GetVector(UvId) : null);
        // NaN fails the range test, so only snow within 0..1 and fully finite UV offsets are kept.
        if (values.Snow is { } snow && !(snow >= 0 && snow <= 1) || values.UV is { } uv && !(float.IsFinite(uv.x) && float.IsFinite(uv.y) && float.IsFinite(uv.z) && float.IsFinite(uv.w))) { _observed.Remove(__instance); return; }
        var entry = _observed.GetOrCreateValue(__instance);
        // Writing the same values again leaves the stability time untouched.
        if (entry.Values == values) return;
        // A changed value is not trusted until it has stayed unchanged for a second.
        if (entry.Values != default) entry.StableAfter = Time.unscaledTime + 1;
        // A first record keeps StableAfter at 0 and is readable at once; a change from 0.2 to 0.5
        // at time 10 blocks reads until 11.
        entry.Values = values;
    }

    /// <summary>
    /// Returns true when values fully describe the renderer's overrides: default for no block or an
    /// empty one, or the recorded values when the block still holds exactly them. The caller owns
    /// scratch, which is created here on first use, and the materials list, which is filled unless
    /// materialsAlreadyRead is set.
    /// </summary>
    internal static bool TryRead(Renderer renderer, ref MaterialPropertyBlock? scratch, List<Material> materials, out Values values, bool materialsAlreadyRead = false)
    {
        values = default;
        if (!renderer.HasPropertyBlock()) { return true; }
        scratch ??= new();
        renderer.GetPropertyBlock(scratch);
        if (!scratch.isEmpty)
        {
            if (!_observed.TryGetValue(renderer, out var entry) || !KnownWritePath() || Time.unscaledTime < entry.StableAfter) return false;
            values = entry.Values;
            if (values.Snow is { } snow && !(scratch.HasFloat(SnowId) && scratch.GetFloat(SnowId) == snow) || values.UV is { } uv && !(scratch.HasVector(UvId) && scratch.GetVector(UvId).Equals(uv))) return false;
        }
        if (!materialsAlreadyRead) renderer.GetSharedMaterials(materials);
        // A renderer with no shared materials is rejected.
        if (materials.Count == 0) { return false; }
        // Per-material property blocks must all be empty.
        for (int m = 0; m < materials.Count; m++)
        {
            renderer.GetPropertyBlock(scratch, m);
            if (!scratch.isEmpty) { return false; }
        }
        return true;
    }

    internal static void Clear()
    {
        // Afterwards KnownWritePath fails, so nothing is recorded and TryRead rejects non-empty
        // blocks; the Harmony patches stay in place.
        _observed = new();
        _write = default;
        _publicSetter = _setter = _container = null;
        _owner = null;
    }

    /// <summary>
    /// A field is null when the updater did not write that property; record equality compares both
    /// fields, which is how BlockWritten detects changes.
    /// </summary>
    internal readonly record struct Values
    {
        internal readonly float? Snow;
        internal readonly Vector4? UV;

        internal Values(float? snow, Vector4? uv)
        {
            Snow = snow;
            UV = uv;
        }

        // Replaces the block's contents with the recorded values.
        internal void Apply(MaterialPropertyBlock block)
        {
            block.Clear();
            if (Snow is { } value) block.SetFloat(SnowId, value);
            if (UV is { } vector) block.SetVector(UvId, vector);
        }
    }

    /// <summary>
    /// StableAfter is the unscaled time before which TryRead ignores the entry.
    /// </summary>
    private sealed class Entry { internal Values Values; internal float StableAfter; }
}
