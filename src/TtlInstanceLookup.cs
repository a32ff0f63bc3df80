/*
 * Shares one pass over the scene's instance registry among the sector-occupancy queries made
 * during a single ZoneSystem.UpdateTTL run. Install checks the dependency contract, patches
 * UpdateTTL with Begin, Transpile and Finish, and snapshots the patches then present. Transpile
 * swaps the single HaveInstanceInSector call for SharedQuery. Begin and Finish bracket each run
 * and reset the static cache, while TryQuery walks the registry lazily, records one witness view
 * per sector in Seen, and answers from it. Any sign of change, such as a dictionary version bump,
 * a patch change, a nested run or a moved witness, clears _valid and sends the rest of that run's
 * queries to the original method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using HarmonyLib;
using HarmonyLib.Public.Patching;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix;

internal static class TtlInstanceLookup
{
    /// <summary>
    /// A view found in a sector, kept with its ZDO and that ZDO's uid as seen; TryQuery compares
    /// the uid and re-reads the view's sector before trusting the entry again.
    /// </summary>
    private readonly struct Witness
    {
        internal readonly ZDO Key;
        internal readonly ZDOID Uid;
        internal readonly ZNetView View;

        internal Witness(ZDO key, ZNetView view)
        {
            Key = key;
            Uid = key.m_uid;
            View = view;
        }
    }

    private delegate bool SectorReader(ZNetView view, out Vector2s sector);

    /// <summary>
    /// Seen holds at most this many sectors; meeting one more new sector stops sharing for the run
    /// instead of growing the cache.
    /// </summary>
    private const int MaxSectors = 2048;
    private static readonly MethodInfo Ttl = AccessTools.DeclaredMethod(typeof(ZoneSystem), "UpdateTTL", new[] { typeof(float) });
    private static readonly MethodInfo Query = AccessTools.DeclaredMethod(typeof(ZNetScene), nameof(ZNetScene.HaveInstanceInSector), new[] { typeof(Vector2s) });
    private static readonly MethodInfo Rewrite = AccessTools.DeclaredMethod(typeof(TtlInstanceLookup), nameof(Transpile));
    /// <summary>
    /// _states and _expected are parallel arrays: one PatchInfo per resolved dependency, and the
    /// patches it carried right after Install, compared later by ContractUnchanged.
    /// </summary>
    private static PatchInfo[] _states = Array.Empty<PatchInfo>();
    private static Patch[][] _expected = Array.Empty<Patch[]>();
    private static readonly Dictionary<Vector2s, Witness> Seen = new();
    private static AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> _instances;
    /// <summary>
    /// Ref to the dictionary's private mutation counter; comparing it with _initialVersion detects
    /// adds or removals made while the enumerator is live.
    /// </summary>
    private static AccessTools.FieldRef<Dictionary<ZDO, ZNetView>, int> _version;
    private static Dictionary<ZDO, ZNetView> _registry;
    private static Dictionary<ZDO, ZNetView>.Enumerator _cursor;
    private static SectorReader _readSector = ReadSector;
    private static ZNetScene _scene;
    /// <summary>
    /// Number of active UpdateTTL calls on the install thread; only a depth of exactly 1 may share
    /// results.
    /// </summary>
    private static int _depth;
    private static int _queries;
    private static int _initialVersion;
    private static int _thread;
    private static bool _enabled;
    private static bool _valid;
    private static bool _enumerating;
    private static bool _complete;
    private static bool _inQuery;

    internal static void Install(Harmony harmony)
    {
        if (_enabled) { return; }
        try
        {
            // Validate throws if the m_instances field or any fingerprinted dependency differs,
            // which lands in the catch below.
            var dependencies = TtlInstanceLookupContract.Validate(); _instances = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
            // Two field names are tried for the counter; it must be an int instance field for the
            // field ref to work.
            var version = AccessTools.DeclaredField(typeof(Dictionary<ZDO, ZNetView>), "_version")
                ?? AccessTools.DeclaredField(typeof(Dictionary<ZDO, ZNetView>), "version");
            
            if (version?.FieldType != typeof(int) || version.IsStatic) { throw new InvalidOperationException("Dictionary mutation version is unavailable."); }
            _version = AccessTools.FieldRefAccess<Dictionary<ZDO, ZNetView>, int>(version);
            _states = dependencies.Select(PatchManager.ToPatchInfo).ToArray();
            // Sharing requires every dependency to start with no patches of any kind.
            if (_states.Any(state => All(state).Any())) { throw new InvalidOperationException("Related TTL/occupancy query hooks are already present."); }
            harmony.Patch(Ttl,
                prefix: new(typeof(TtlInstanceLookup), nameof(Begin)),
                transpiler: new(Rewrite) { priority = Priority.Last },
                finalizer: new(typeof(TtlInstanceLookup), nameof(Finish)));
            // Read after Patch, so the snapshot includes this class's own prefix, transpiler and
            // finalizer on UpdateTTL; ContractUnchanged later demands exactly this set.
            _expected = _states.Select(state => All(state).ToArray()).ToArray();
            _thread = Thread.CurrentThread.ManagedThreadId;
            _enabled = true;
            LiquidStuckFixPlugin.Log.LogInfo("Installed scoped TTL occupancy query sharing.");
        }
        catch (Exception error)
        {
            // Rollback clears all state, then removes every patch made under this Harmony
            // instance's id, so a failure after Patch does not leave UpdateTTL rewritten.
            Stop();
            try { harmony.UnpatchSelf(); }
            catch (Exception rollback) { LiquidStuckFixPlugin.Log.LogWarning($"TTL lookup rollback failed: {rollback.Message}"); }
            LiquidStuckFixPlugin.Log.LogWarning($"Skipped TTL lookup sharing: {error.Message}");
        }
    }

    internal static void Stop() { _enabled = false; Clear(); _depth = 0; _states = Array.Empty<PatchInfo>(); _expected = Array.Empty<Patch[]>(); }

    private static void Begin(out bool __state)
    {
        // __state records whether this call was counted, so Finish only unwinds calls that Begin
        // counted.
        __state = _enabled && Thread.CurrentThread.ManagedThreadId == _thread;
        if (!__state) { return; }
        _depth++;
        // A nested UpdateTTL call disables sharing for the rest of the outer run; only the
        // outermost call starts from a fresh cache.
        if (_depth != 1) { _valid = false; return; }
        Clear();
        _valid = true;
    }

    private static Exception Finish(Exception __exception, bool __state)
    {
        // Runs even when UpdateTTL threw; the cache is dropped when the outermost run ends, and
        // returning __exception lets any exception propagate unchanged.
        if (__state)
        {
            if (_depth > 0) { _depth--; }
            if (_depth == 0) { Clear(); }
        }
        return __exception;
    }

    private static void Clear()
    {
        // The enumerator is disposed only when one was actually started.
        if (_enumerating) { _cursor.Dispose(); }
        _cursor = default; _registry = null; _scene = null; Seen.Clear(); _queries = 0; _enumerating = false; _complete = false; _valid = false;
    }

    internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
    {
        var original = instructions.ToList();
        // The IL is checked as received, then each instruction is copied so the input list is left
        // unaltered.
        TtlInstanceLookupContract.ValidateTtl(original);
        var code = original.Select(code => new CodeInstruction(code)).ToList();
        var call = code.FindIndex(code => code.Calls(Query));
        // ValidateTtl guarantees exactly one matching call, so the index is valid; the static
        // SharedQuery takes the same scene and sector values from the stack that the instance call
        // consumed.
        code[call].opcode = OpCodes.Call;
        code[call].operand = AccessTools.DeclaredMethod(typeof(TtlInstanceLookup), nameof(SharedQuery));
        return code;
    }

    /// <summary>
    /// Falls back to the real query whenever TryQuery declines, so the caller always gets an
    /// answer.
    /// </summary>
    internal static bool SharedQuery(ZNetScene scene, Vector2s sector)
        => TryQuery(scene, sector, out var result) ? result : scene.HaveInstanceInSector(sector);

    internal static bool TryQuery(ZNetScene scene, Vector2s sector, out bool result)
    {
        result = false;
        // Only the outermost run on the install thread shares, and only while nothing has
        // invalidated it.
        if (!_enabled || !_valid || _depth != 1 || Thread.CurrentThread.ManagedThreadId != _thread) { return false; }
        // Reentry while a shared query is in progress disables sharing for the run.
        if (_inQuery) { _valid = false; return false; }
        _queries++;
        // The first three queries of each run go to the original, so a run that asks three or
        // fewer times never starts enumerating.
        if (_queries <= 3) { return false; }
        // A patch added, removed or replaced on any dependency since Install stops sharing.
        if (!ContractUnchanged()) { _valid = false; return false; }
        _inQuery = true;
        try
        {
            var registry = _instances(scene);
            if (!_enumerating)
            {
                // The first shared query binds the run to this scene and registry and starts one
                // enumerator that later queries resume.
                _registry = registry; _scene = scene; _initialVersion = _version(registry); _cursor = registry.GetEnumerator(); _enumerating = true;
            }
            if (_scene != scene || _registry != registry || _version(registry) != _initialVersion) { _valid = false; return false; }
            if (Seen.TryGetValue(sector, out var witness))
            {
                // A cached witness counts only if its ZDO keeps the same uid and its view still
                // reads as the same sector.
                if (witness.Key.m_uid != witness.Uid || !_readSector(witness.View, out var current) || current != sector) { _valid = false; return false; }
                if (!_valid || _version(registry) != _initialVersion) { return false; }
                result = true; return true;
            }
            // After a full pass, a sector absent from Seen has no live view: the method returns
            // true with result false.
            if (_complete) { return true; }
            // Resumes where the last query stopped. Example: views in sectors A, B, A, C; a query
            // for B walks two entries and stores A and B, a later query for A is answered from
            // Seen, and one for D walks the rest and ends with false.
            while (true)
            {
                try { if (!_cursor.MoveNext()) { break; } }
                catch (InvalidOperationException) { _valid = false; return false; }
                var current = _cursor.Current;
                var hasSector = _readSector(current.Value, out var sectorValue);
                // The version is rechecked after each sector read, so a registry change during
                // that read also stops sharing.
                if (!_valid || _version(registry) != _initialVersion) { _valid = false; return false; }
                if (hasSector)
                {
                    if (!Seen.ContainsKey(sectorValue))
                    {
                        if (Seen.Count == MaxSectors) { _valid = false; return false; }
                        Seen.Add(sectorValue, new Witness(current.Key, current.Value));
                    }
                    if (sectorValue == sector) { result = true; return true; }
                }
            }
            // Marks the walk finished, so later misses return at once without touching the
            // enumerator.
            _complete = true;
            return _valid;
        }
        finally { _inQuery = false; }
    }

    /// <summary>
    /// Unity's bool conversion rejects null or destroyed views, and views flagged m_distant are
    /// skipped, so neither kind is ever recorded as a witness.
    /// </summary>
    private static bool ReadSector(ZNetView view, out Vector2s sector)
    {
        sector = default;
        if (
            !view
        ) { return false; }
        if (view.m_distant) { return false; }
        sector = ZoneSystem.GetZone(view.transform.position);
        return true;
    }
    

    /// <summary>
    /// Every kind of patch on one method as a single sequence.
    /// </summary>
    private static IEnumerable<Patch> All(PatchInfo state)
        => state.prefixes.Concat(state.postfixes).Concat(state.transpilers).Concat(state.finalizers).Concat(state.ilmanipulators);

    /// <summary>
    /// Each dependency must carry as many patches as at Install, each the same Patch object.
    /// Example: three expected, a new postfix makes four and the count test fails.
    /// </summary>
    private static bool ContractUnchanged()
    {
        for (var index = 0; index < _states.Length; index++)
        {
            var state = _states[index]; var expected = _expected[index];
            if (
                state.prefixes.Length + state.postfixes.Length + state.transpilers.Length + state.finalizers.Length + state.ilmanipulators.Length != expected.Length
                || !Matches(state.prefixes, expected) || !Matches(state.postfixes, expected) || !Matches(state.transpilers, expected) || !Matches(state.finalizers, expected) || !Matches(state.ilmanipulators, expected)
            ) { return false; }
        }
        return true;
    }

    /// <summary>
    /// Checks membership by reference only; counts are left to the length test in
    /// ContractUnchanged.
    /// </summary>
    private static bool Matches(Patch[] actual, Patch[] expected)
    {
        foreach (var patch in actual)
        {
            var found = false;
            foreach (var candidate in expected) { if (ReferenceEquals(patch, candidate)) { found = true; break; } }
            if (!found) { return false; }
        }
        return true;
    }
}
