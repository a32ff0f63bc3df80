/*
 * Detects and clears water or tar state that a character or floating object keeps after its liquid
 * source is torn down or moves out of reach. LiquidStateModule applies a fixed group of Harmony
 * patch classes as one unit, tracks whether they are in place and rolls them back when an install
 * fails. LiquidGuard holds the helpers those patches can call. They decide whether an incoming
 * liquid level is rejected, purge stale entries from a source's in-water list, clamp the per-type
 * liquid counters and reset a target's levels and counters. Before clearing, the main paths
 * confirm with Unity overlap queries on the WaterVolume layer, and private game fields go through
 * reflection that falls back quietly when a field is missing.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix;

/// <summary>
/// Kept as a managed module so its Harmony patches are removed independently of the
/// main plugin.
/// </summary>
internal static class LiquidStateModule
{
    /// <summary>
    /// True once every patch class has been applied. It also stays true after a failed install
    /// whose rollback was incomplete, so a later Uninstall still attempts removal.
    /// </summary>
    private static bool _installed;

    internal static bool TryInstall(Harmony harmony)
    {
        // Repeat calls report success without patching again, so this method does not apply the
        // same patches twice.
        if (_installed)
        {
            return true;
        }

        try
        {
            foreach (Type type in PatchTypes)
            {
                harmony.CreateClassProcessor(type).Patch();
            }

            _installed = true;
            return true;
        }
        catch (Exception ex)
        {
            // An exception from any patch class, even partway through the list, sends the whole
            // group to TryUnpatch; its result picks the log level below.
            bool rolledBack = LiquidStuckFixPlugin.TryUnpatch(
                harmony,
                "Liquid state compatibility rollback");
            if (rolledBack)
            {
                LiquidStuckFixPlugin.Log.LogWarning(
                    "Liquid state compatibility could not be installed and was rolled back: " +
                    ex.Message);
            }
            else
            {
                LiquidStuckFixPlugin.Log.LogError(
                    $"Liquid state compatibility installation failed and rollback was incomplete: {ex}");
            }

            // After a complete rollback the module reads as uninstalled. Otherwise it stays marked
            // installed so Uninstall can retry, while the caller still gets false.
            _installed = !rolledBack;
            return false;
        }
    }

    internal static bool Uninstall(Harmony harmony)
    {
        // Nothing to remove when not installed, which counts as success.
        if (!_installed)
        {
            return true;
        }

        bool allPatchesRemoved = LiquidStuckFixPlugin.TryUnpatch(
            harmony,
            "Liquid state");
        // The flag only drops when removal fully succeeded, so a partial failure can be retried by
        // calling Uninstall again.
        if (allPatchesRemoved)
        {
            _installed = false;
        }

        return allPatchesRemoved;
    }

    /// <summary>
    /// Applied in listed order; an exception from one entry skips the rest and triggers the
    /// rollback in TryInstall.
    /// </summary>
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
}

/// <summary>
/// Adds a verified teardown path for stale water liquid counters without changing
/// Valheim's normal liquid state or gameplay speed/damage.
/// </summary>
internal static class LiquidGuard
{
    /// <summary>
    /// Sentinel written into level fields to mean no liquid; the threshold one unit above it lets
    /// every check treat the sentinel as absent with a simple &lt;= comparison.
    /// </summary>
    private const float NoLiquidLevel = -10000f;
    private const float NoLiquidThreshold = -9999f;
    /// <summary>
    /// Margin added on every side of source and target bounds during physics confirmation; Expand
    /// takes the total growth, so callers pass twice this value (0.7 per axis, 0.35 per side).
    /// </summary>
    private const float ActualOverlapPadding = 0.35f;
    /// <summary>
    /// Minimum real-time seconds between physics probes for the local player.
    /// </summary>
    private const float PlayerRecoveryProbeInterval = 0.5f;

    private const string WaterVolumeLayerName = "WaterVolume";

    /// <summary>
    /// Cached layer mask; 0 means unresolved, so a missing layer is looked up again on each call.
    /// </summary>
    private static int _waterVolumeMask;
    private static float _nextPlayerRecoveryProbeTime;

    /// <summary>
    /// Shared hit buffer for both overlap queries; a query that fills all 256 slots is treated as
    /// an overlap by AnyHitMatchesCurrentLiquid.
    /// </summary>
    private static readonly Collider[] ProbeBuffer = new Collider[256];
    /// <summary>
    /// Separate lists for source and target colliders, so gathering one side does not overwrite the
    /// other; each gather clears its list, so contents do not survive the next call.
    /// </summary>
    private static readonly System.Collections.Generic.List<Collider> SourceColliderBuffer =
        new System.Collections.Generic.List<Collider>(64);
    private static readonly System.Collections.Generic.List<Collider> TargetColliderBuffer =
        new System.Collections.Generic.List<Collider>(64);

    /// <summary>
    /// Private game fields are resolved by name once; any missing field stays null, and GetFloat,
    /// SetFloat and GetLiquidCounters then fall back instead of throwing.
    /// </summary>
    private static readonly FieldInfo? CharacterWaterLevel =
        AccessTools.Field(typeof(Character), "m_waterLevel");
    private static readonly FieldInfo? CharacterTarLevel =
        AccessTools.Field(typeof(Character), "m_tarLevel");
    private static readonly FieldInfo? CharacterLiquidLevel =
        AccessTools.Field(typeof(Character), "m_liquidLevel");
    private static readonly FieldInfo? CharacterCachedLiquidDepth =
        AccessTools.Field(typeof(Character), "m_cashedInLiquidDepth");
    private static readonly FieldInfo? CharacterSwimTimer =
        AccessTools.Field(typeof(Character), "m_swimTimer");
    private static readonly FieldInfo? CharacterLiquids =
        AccessTools.Field(typeof(Character), "m_liquids");

    private static readonly FieldInfo? FloatingWaterLevel =
        AccessTools.Field(typeof(Floating), "m_waterLevel");
    private static readonly FieldInfo? FloatingTarLevel =
        AccessTools.Field(typeof(Floating), "m_tarLevel");
    private static readonly FieldInfo? FloatingLiquids =
        AccessTools.Field(typeof(Floating), "m_liquids");

    private static readonly FieldInfo? WaterVolumeInWater =
        AccessTools.Field(typeof(WaterVolume), "m_inWater");
    private static readonly FieldInfo? LiquidSurfaceInWater =
        AccessTools.Field(typeof(LiquidSurface), "m_inWater");
    private static readonly MethodInfo? LiquidSurfaceGetLiquidType =
        AccessTools.Method(typeof(LiquidSurface), "GetLiquidType");

    /// <summary>
    /// Returns true when an incoming level is dropped. A no-liquid level, a disabled feature, a
    /// missing object or one with no WaterVolume or LiquidSurface is accepted. A teleporting
    /// character rejects any real level. Otherwise the level is rejected when the source's padded
    /// bounds no longer reach the target, and shouldClearTarget is set only if no other matching
    /// liquid still overlaps it.
    /// </summary>
    internal static bool ShouldRejectLiquidLevel(Component? target, float level, LiquidType type, Component? liquidObj, out bool shouldClearTarget)
    {
        shouldClearTarget = false;
        if (!LiquidStuckFixPlugin.LiquidEnabled.Value) return false;
        if (level <= NoLiquidThreshold) return false;
        if (IsUnityNull(target) || IsUnityNull(liquidObj)) return false;

        Component? liquidSource = TryGetLiquidSourceComponent(liquidObj!);
        if (IsUnityNull(liquidSource)) return false;

        if (target is Character characterTarget)
        {
            // An exception from IsTeleporting is ignored, so the bounds check still decides.
            try
            {
                if (characterTarget.IsTeleporting()) return true;
            }
            catch
            {
            }
        }

        if (!SourceStillTouchesTarget(liquidSource!, target!, type))
        {
            // Rejecting the outdated source is not enough when a teardown happens while the
            // target is still touching another source of the same medium. Only clear when
            // Unity physics confirms there is no actual liquid overlap left.
            shouldClearTarget = !HasActualLiquidOverlap(target!, type);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Clears a lingering liquid level on the local player only, and only when a physics probe
    /// finds no liquid of any type around it.
    /// </summary>
    internal static void RecoverLocalPlayerLiquidState(Character character)
    {
        if (!LiquidStuckFixPlugin.LiquidEnabled.Value || IsUnityNull(character)) return;
        if (character is not Player player) return;
        if (IsUnityNull(Player.m_localPlayer) || player != Player.m_localPlayer || player.IsTeleporting()) return;

        // realtimeSinceStartup ignores Time.timeScale, so the throttle keeps counting when game
        // time is slowed or paused.
        float now = Time.realtimeSinceStartup;
        if (now < _nextPlayerRecoveryProbeTime) return;

        float liquidLevel = GetFloat(CharacterLiquidLevel, player, NoLiquidLevel);
        if (liquidLevel <= NoLiquidThreshold) return;

        // The next-probe time only advances when a real level is present, so the first wet call
        // probes at once; a level seen at t=10.0 allows the next probe at 10.5.
        _nextPlayerRecoveryProbeTime = now + PlayerRecoveryProbeInterval;

        // A spurious liquid level can appear after respawn/teleport while Unity's
        // trigger state is stale. Confirm with a physics query before clearing so
        // the fix does not interfere with normal shallow swimming.
        if (HasActualLiquidOverlap(player, LiquidType.All)) return;

        // Clears both water and tar, which also zeros both counters and raises the swim timer to
        // at least 1.
        ClearCharacter(player, LiquidType.All);
    }

    /// <summary>
    /// Removes entries from the source's private in-water list when they are destroyed, of an
    /// unknown kind or no longer within the source's padded bounds. Each removed entry is
    /// decremented for this liquid type. It is fully cleared if it is not a component or no
    /// matching liquid overlaps it.
    /// </summary>
    internal static void PurgeStaleEntries(Component? source, LiquidType sourceType)
    {
        if (!LiquidStuckFixPlugin.LiquidEnabled.Value || IsUnityNull(source)) return;

        IList? inWater = GetInWaterList(source!);
        if (inWater == null || inWater.Count == 0) return;

        // Iterating backwards keeps the unvisited indices valid after RemoveAt.
        for (int i = inWater.Count - 1; i >= 0; i--)
        {
            object? item = inWater[i];
            bool staleObject = IsUnityNull(item);

            if (!staleObject)
            {
                Component? target = item as Component;
                if (!IsUnityNull(target))
                {
                    staleObject = !SourceStillTouchesTarget(source!, target!, sourceType);
                }
                else if (item is IWaterInteractable interactable)
                {
                    // Non-component interactables are judged by their transform position alone; an
                    // unreachable transform marks them stale.
                    Transform? interactableTransform = TryGetInteractableTransform(interactable);
                    staleObject = IsUnityNull(interactableTransform) ||
                        !SourceBoundsContainPoint(source!, interactableTransform!.position);
                }
                else
                {
                    staleObject = true;
                }
            }

            if (staleObject)
            {
                try
                {
                    // Removal comes before the decrement and clear, so the entry leaves the list
                    // even if those steps throw; a failure is logged and the loop moves on to the
                    // next index.
                    inWater.RemoveAt(i);
                    if (!IsUnityNull(item))
                    {
                        DecrementInteractable(item!, sourceType);
                        Component? unityTarget = item as Component;
                        // A removed entry that still overlaps another matching source keeps its
                        // level, and only the counter drop from Decrement applies.
                        if (unityTarget == null || IsUnityNull(unityTarget) || !HasActualLiquidOverlap(unityTarget, sourceType))
                        {
                            ClearTargetLiquid(item!, sourceType);
                        }
                    }
                }
                catch (Exception ex)
                {
                    string sourceName = IsUnityNull(source) ? "<null>" : source!.name;
                    LiquidStuckFixPlugin.Log.LogWarning(
                        $"Failed to purge stale liquid entry from {sourceName}: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Adds one to this type's counter, first lifting a negative value to 0 and stopping at
    /// int.MaxValue, so -2 becomes 1. It returns true without changes when disabled or when the
    /// counters or index are unavailable. It returns false once the new count is in result, which
    /// under Harmony's prefix convention skips the original.
    /// </summary>
    internal static bool SafeIncrement(object target, LiquidType type, ref int result)
    {
        if (!LiquidStuckFixPlugin.LiquidEnabled.Value) return true;

        int[]? liquids = GetLiquidCounters(target);
        int index = (int)type;
        if (liquids == null || index < 0 || index >= liquids.Length) return true;

        int current = Math.Max(0, liquids[index]);
        liquids[index] = current == int.MaxValue ? int.MaxValue : current + 1;
        result = liquids[index];
        return false;
    }

    /// <summary>
    /// Subtracts one but stops at 0: 3 becomes 2, and 0 and -5 both become 0. The return value and
    /// result follow SafeIncrement.
    /// </summary>
    internal static bool SafeDecrement(object target, LiquidType type, ref int result)
    {
        if (!LiquidStuckFixPlugin.LiquidEnabled.Value) return true;

        int[]? liquids = GetLiquidCounters(target);
        int index = (int)type;
        if (liquids == null || index < 0 || index >= liquids.Length) return true;

        int current = liquids[index];
        liquids[index] = current <= 0 ? 0 : current - 1;
        result = liquids[index];
        return false;
    }

    /// <summary>
    /// Resets a target's liquid state for the given type, checking Character, then Floating, then
    /// any other IWaterInteractable. That last case gets the sentinel through SetLiquidLevel with
    /// no source.
    /// </summary>
    internal static void ClearTargetLiquid(object target, LiquidType type)
    {
        if (target is Character character && !IsUnityNull(character))
        {
            ClearCharacter(character, type);
            return;
        }

        if (target is Floating floating && !IsUnityNull(floating))
        {
            ClearFloating(floating, type);
            return;
        }

        if (target is IWaterInteractable interactable)
        {
            try
            {
                interactable.SetLiquidLevel(NoLiquidLevel, type, null);
            }
            catch
            {
                // No unavailable counter internals should turn helper cleanup into a new crash.
            }
        }
    }

    /// <summary>
    /// Writes the sentinel into the selected level fields, then sets the combined level to the
    /// larger of water and tar. Clearing only water on a target in tar at 1.5 leaves a combined
    /// level of 1.5. Cached depth goes to 0. When both levels are gone the swim timer rises to at
    /// least 1 (0.2 becomes 1, 3 stays 3), and an unreadable timer falls back to 999.
    /// </summary>
    private static void ClearCharacter(Character character, LiquidType type)
    {
        if (type is LiquidType.Water or LiquidType.All)
        {
            SetFloat(CharacterWaterLevel, character, NoLiquidLevel);
        }

        if (type is LiquidType.Tar or LiquidType.All)
        {
            SetFloat(CharacterTarLevel, character, NoLiquidLevel);
        }

        float waterLevel = GetFloat(CharacterWaterLevel, character, NoLiquidLevel);
        float tarLevel = GetFloat(CharacterTarLevel, character, NoLiquidLevel);
        float maxLevel = Mathf.Max(waterLevel, tarLevel);
        SetFloat(CharacterLiquidLevel, character, maxLevel);
        SetFloat(CharacterCachedLiquidDepth, character, 0f);
        if (maxLevel <= NoLiquidThreshold)
        {
            float swimTimer = GetFloat(CharacterSwimTimer, character, 999f);
            SetFloat(CharacterSwimTimer, character, Mathf.Max(swimTimer, 1f));
        }

        ZeroLiquidCounters(character, type);
    }

    /// <summary>
    /// Same level and counter reset as ClearCharacter, for Floating, without a combined level or
    /// swim timer.
    /// </summary>
    private static void ClearFloating(Floating floating, LiquidType type)
    {
        if (type is LiquidType.Water or LiquidType.All)
        {
            SetFloat(FloatingWaterLevel, floating, NoLiquidLevel);
        }

        if (type is LiquidType.Tar or LiquidType.All)
        {
            SetFloat(FloatingTarLevel, floating, NoLiquidLevel);
        }

        ZeroLiquidCounters(floating, type);
    }

    /// <summary>
    /// A source of a known, non-matching liquid type never counts as touching, and a source without
    /// usable bounds always does. Otherwise the target touches when its position, or any enabled
    /// collider's bounds, falls inside or intersects the source's bounds, both grown by the
    /// configured padding. With padding 0.5, each box grows 0.5 per side, so colliders up to 1.0
    /// apart still touch.
    /// </summary>
    private static bool SourceStillTouchesTarget(Component source, Component target, LiquidType requestedType)
    {
        LiquidType? sourceType = TryGetSourceLiquidType(source);
        if (sourceType.HasValue && !LiquidTypeMatches(requestedType, sourceType.Value))
        {
            return false;
        }

        if (!TryGetSourceBounds(source, out Bounds sourceBounds))
        {
            // If Unity cannot report bounds reliably, keep the condition on teardown level
            // rejection only. This avoids clearing a real swim level from an unknown source.
            return true;
        }

        Bounds expanded = sourceBounds;
        float padding = GetBoundsPadding();
        expanded.Expand(padding * 2f);

        if (expanded.Contains(target.transform.position))
        {
            return true;
        }

        GetColliders(target, TargetColliderBuffer);
        foreach (Collider collider in TargetColliderBuffer)
        {
            if (IsUnityNull(collider) || !collider.enabled) continue;
            Bounds colliderBounds = collider.bounds;
            colliderBounds.Expand(padding * 2f);
            if (expanded.Intersects(colliderBounds)) return true;
        }

        return false;
    }

    /// <summary>
    /// Checks the WaterVolume layer, triggers included, for any liquid of the requested type still
    /// around the target. A missing layer counts as overlapping, so state is kept.
    /// </summary>
    private static bool HasActualLiquidOverlap(Component target, LiquidType requestedType)
    {
        if (IsUnityNull(target)) return false;

        int waterVolumeMask = GetWaterVolumeMask();
        if (waterVolumeMask == 0)
        {
            // If a server/client has removed the expected layer, fail closed: do not
            // clear actual liquid state from an unreliable overlap query.
            return true;
        }

        // A target with no enabled colliders is probed with a sphere of radius 1.35 at its
        // position, and any matching hit counts without a bounds check.
        if (!TryGetTargetBounds(target, out Bounds bounds))
        {
            return AnyHitMatchesCurrentLiquid(
                Physics.OverlapSphereNonAlloc(
                    target.transform.position,
                    1.35f,
                    ProbeBuffer,
                    waterVolumeMask,
                    QueryTriggerInteraction.Collide),
                requestedType,
                targetBounds: null);
        }

        // OverlapBoxNonAlloc takes half extents and an unrotated box here, matching the
        // axis-aligned bounds grown by 0.35 on every side.
        bounds.Expand(ActualOverlapPadding * 2f);
        return AnyHitMatchesCurrentLiquid(
            Physics.OverlapBoxNonAlloc(
                bounds.center,
                bounds.extents,
                ProbeBuffer,
                Quaternion.identity,
                waterVolumeMask,
                QueryTriggerInteraction.Collide),
            requestedType,
            bounds);
    }

    /// <summary>
    /// Resolves each hit to its WaterVolume or LiquidSurface and skips a known non-matching type; a
    /// hit whose type cannot be read still counts. With target bounds, the source's bounds grown
    /// 0.35 per side must also intersect them, and a source without bounds counts as overlapping.
    /// </summary>
    private static bool AnyHitMatchesCurrentLiquid(int count, LiquidType requestedType, Bounds? targetBounds)
    {
        // If the buffer is full, there could be more overlaps than we can inspect.
        // Keep current liquid state in that pathological case rather than clearing.
        if (count >= ProbeBuffer.Length) return true;

        int inspected = Math.Min(count, ProbeBuffer.Length);
        for (int i = 0; i < inspected; i++)
        {
            Collider hit = ProbeBuffer[i];
            if (IsUnityNull(hit)) continue;

            Component? sourceComponent = TryGetLiquidSourceComponent(hit);
            if (IsUnityNull(sourceComponent)) continue;

            LiquidType? sourceType = TryGetSourceLiquidType(sourceComponent!);
            if (sourceType.HasValue && !LiquidTypeMatches(requestedType, sourceType.Value))
            {
                continue;
            }

            if (targetBounds == null) return true;

            if (!TryGetSourceBounds(sourceComponent!, out Bounds sourceBounds))
            {
                return true;
            }

            sourceBounds.Expand(ActualOverlapPadding * 2f);
            if (sourceBounds.Intersects(targetBounds.Value)) return true;
        }

        return false;
    }

    /// <summary>
    /// LayerMask.GetMask returns 0 for an unknown layer, which leaves the cache empty so the lookup
    /// is retried.
    /// </summary>
    private static int GetWaterVolumeMask()
    {
        if (_waterVolumeMask == 0)
        {
            _waterVolumeMask = LayerMask.GetMask(WaterVolumeLayerName);
        }

        return _waterVolumeMask;
    }

    /// <summary>
    /// A negative configured padding is treated as 0.
    /// </summary>
    private static float GetBoundsPadding()
    {
        return Math.Max(0f, LiquidStuckFixPlugin.BoundsPadding.Value);
    }

    /// <summary>
    /// Only WaterVolume and LiquidSurface have an in-water list. Other components, a missing field
    /// or a value that is not an IList give null, which makes PurgeStaleEntries return early.
    /// </summary>
    private static IList? GetInWaterList(Component source)
    {
        return source switch
        {
            WaterVolume => WaterVolumeInWater?.GetValue(source) as IList,
            LiquidSurface => LiquidSurfaceInWater?.GetValue(source) as IList,
            _ => null
        };
    }

    /// <summary>
    /// An unknown source extent counts as containing the point, so missing data does not mark an
    /// interactable stale.
    /// </summary>
    private static bool SourceBoundsContainPoint(Component source, Vector3 point)
    {
        if (!TryGetSourceBounds(source, out Bounds bounds))
        {
            return true;
        }

        bounds.Expand(GetBoundsPadding() * 2f);
        return bounds.Contains(point);
    }

    /// <summary>
    /// Sources prefer their trigger colliders and fall back to all enabled colliders when none are
    /// triggers; targets always use all enabled colliders.
    /// </summary>
    private static bool TryGetSourceBounds(Component source, out Bounds bounds)
    {
        return TryGetColliderBounds(source, preferTriggerColliders: true, SourceColliderBuffer, out bounds);
    }

    private static bool TryGetTargetBounds(Component target, out Bounds bounds)
    {
        return TryGetColliderBounds(target, preferTriggerColliders: false, TargetColliderBuffer, out bounds);
    }

    private static bool TryGetColliderBounds(
        Component? component,
        bool preferTriggerColliders,
        System.Collections.Generic.List<Collider> buffer,
        out Bounds bounds)
    {
        bounds = default;
        if (component == null || IsUnityNull(component)) return false;

        GetColliders(component, buffer);
        if (preferTriggerColliders && TryBuildBounds(buffer, triggerOnly: true, out bounds))
        {
            return true;
        }

        return TryBuildBounds(buffer, triggerOnly: false, out bounds);
    }

    private static void GetColliders(Component component, System.Collections.Generic.List<Collider> buffer)
    {
        buffer.Clear();
        // A collider on an inactive object reports empty bounds at the world origin, so only active
        // ones are gathered.
        component.GetComponentsInChildren(includeInactive: false, buffer);
    }

    /// <summary>
    /// Merges the qualifying colliders into one axis-aligned box. Starting from the first collider
    /// instead of default bounds keeps the world origin out of the result, and found stays false
    /// when none qualify.
    /// </summary>
    private static bool TryBuildBounds(System.Collections.Generic.List<Collider> colliders, bool triggerOnly, out Bounds bounds)
    {
        bounds = default;
        bool found = false;

        foreach (Collider collider in colliders)
        {
            if (IsUnityNull(collider) || !collider.enabled) continue;
            if (triggerOnly && !collider.isTrigger) continue;

            if (!found)
            {
                bounds = collider.bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(collider.bounds);
            }
        }

        return found;
    }

    /// <summary>
    /// Resolves a collider or component to its liquid source, looking on the object, then its
    /// parents, then its children, and preferring a WaterVolume over a LiquidSurface.
    /// </summary>
    private static Component? TryGetLiquidSourceComponent(Component source)
    {
        if (IsUnityNull(source)) return null;

        if (source is WaterVolume || source is LiquidSurface)
        {
            return source;
        }

        WaterVolume? waterVolume = source.GetComponent<WaterVolume>()
            ?? source.GetComponentInParent<WaterVolume>()
            ?? source.GetComponentInChildren<WaterVolume>();
        if (!IsUnityNull(waterVolume)) return waterVolume;

        LiquidSurface? liquidSurface = source.GetComponent<LiquidSurface>()
            ?? source.GetComponentInParent<LiquidSurface>()
            ?? source.GetComponentInChildren<LiquidSurface>();
        if (!IsUnityNull(liquidSurface)) return liquidSurface;

        return null;
    }

    /// <summary>
    /// A WaterVolume is water. A LiquidSurface reports its own type through reflection. Any
    /// failure, including a missing method, gives null, which callers treat as matching any
    /// request.
    /// </summary>
    internal static LiquidType? TryGetSourceLiquidType(Component source)
    {
        Component? liquidSource = TryGetLiquidSourceComponent(source);
        if (IsUnityNull(liquidSource)) return null;

        if (liquidSource is WaterVolume)
        {
            return LiquidType.Water;
        }

        if (liquidSource is LiquidSurface)
        {
            try
            {
                return LiquidSurfaceGetLiquidType != null
                    ? (LiquidType)LiquidSurfaceGetLiquidType.Invoke(liquidSource, Array.Empty<object>())
                    : null;
            }
            catch
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// All on either side matches: a Tar request against an All source matches, Tar against Water
    /// does not.
    /// </summary>
    private static bool LiquidTypeMatches(LiquidType requested, LiquidType source)
    {
        return requested == LiquidType.All ||
            source == LiquidType.All ||
            requested == source;
    }

    private static Transform? TryGetInteractableTransform(IWaterInteractable interactable)
    {
        try
        {
            return interactable.GetTransform();
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Lets the interactable lower its own counter; exceptions are swallowed so the purge loop
    /// continues.
    /// </summary>
    private static void DecrementInteractable(object item, LiquidType type)
    {
        if (item is not IWaterInteractable interactable) return;

        try
        {
            interactable.Decrement(type);
        }
        catch
        {
            // Decrement internals may be inaccessible after externally stuck state.
        }
    }

    /// <summary>
    /// Returns the object's own counter array, so writes by SafeIncrement, SafeDecrement and
    /// ZeroLiquidCounters change its state directly; an unsupported target or failed read gives
    /// null.
    /// </summary>
    private static int[]? GetLiquidCounters(object target)
    {
        try
        {
            if (target is Character character && !IsUnityNull(character))
            {
                return CharacterLiquids?.GetValue(character) as int[];
            }

            if (target is Floating floating && !IsUnityNull(floating))
            {
                return FloatingLiquids?.GetValue(floating) as int[];
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Zeros water at index 0 and tar at index 1, skipping any index past the array's end; All
    /// zeros both.
    /// </summary>
    private static void ZeroLiquidCounters(object target, LiquidType type)
    {
        int[]? liquids = GetLiquidCounters(target);
        if (liquids == null) return;

        const int waterIndex = 0;
        const int tarIndex = 1;

        if (type is LiquidType.Water or LiquidType.All)
        {
            if (waterIndex >= 0 && waterIndex < liquids.Length)
            {
                liquids[waterIndex] = 0;
            }
        }

        if (type is LiquidType.Tar or LiquidType.All)
        {
            if (tarIndex >= 0 && tarIndex < liquids.Length)
            {
                liquids[tarIndex] = 0;
            }
        }
    }

    /// <summary>
    /// Returns fallback when the field is missing, unreadable or not a float.
    /// </summary>
    private static float GetFloat(FieldInfo? field, object instance, float fallback)
    {
        try
        {
            object? raw = field?.GetValue(instance);
            return raw is float value ? value : fallback;
        }
        catch
        {
            return fallback;
        }
    }

    private static void SetFloat(FieldInfo? field, object instance, float value)
    {
        try
        {
            field?.SetValue(instance, value);
        }
        catch
        {
            // Native/Unity transition paths may make internal state inaccessible.
        }
    }

    /// <summary>
    /// Treats both a real null and a destroyed Unity object as null, since Unity's overloaded ==
    /// reports a destroyed object equal to null while the C# reference is still set.
    /// </summary>
    private static bool IsUnityNull(object? obj)
    {
        if (obj == null)
        {
            return true;
        }

        return obj is UnityEngine.Object unityObject && unityObject == null;
    }
}
