/*
 * Replaces the game's global cleanup of duplicate terrain compilers with a per-zone one that
 * removes a spare only when every copy in its zone carries the same state. Install checks the
 * game's fields and method bodies, then patches TerrainComp.Load to record a receipt for each
 * clean load, ZNetScene.Shutdown to reset per-scene state, and TryCleanInvalidTCs to run this
 * cleanup in place of the original. The cleanup snapshots the duplicate set and groups the
 * compilers by zone. It picks one keeper per group and blocks any group whose copies differ in
 * identity, revision, ownership or snow data. It then destroys spares and releases keepers from
 * the duplicate set, while blocked groups stay in the set for a later call and a scene change or
 * outside change to the shared collections stops the remaining work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix
{
    internal static class TerrainCompilerCleanup
    {
        /// <summary>
        /// Proof of a completed load: the ZDO and id the compiler had when Load last finished
        /// cleanly; Current demands that both still match.
        /// </summary>
        private sealed class LoadReceipt
        {
            internal ZDO Zdo;
            internal ZDOID Uid;
            /// <summary>
            /// Cleared by LoadPrefix before every reload and set again only by a LoadPostfix that
            /// passes its checks, so a reload that fails leaves it false.
            /// </summary>
            internal bool Valid;
        }

        /// <summary>
        /// Copies the snow-related fields of one compiler at once so two compilers, or a compiler
        /// and its saved data, can be compared cell by cell.
        /// </summary>
        private readonly struct SnowState
        {
            internal readonly double Time; internal readonly int Pitch;
            internal readonly bool[] Modified; internal readonly bool[] Settled; internal readonly Color[] Paint;

            internal SnowState(TerrainComp comp)
            {
                Time = _snowTime(comp); Pitch = _pitch(comp);
                Modified = _modifiedPaint(comp); Settled = _snowSettled(comp); Paint = _paintMask(comp);
            }

            /// <summary>
            /// Rejects a non-finite timer, a non-positive pitch and arrays not sized pitch squared;
            /// the long cast keeps a large pitch from overflowing, e.g. pitch 65 needs 4225 cells
            /// in each array.
            /// </summary>
            internal bool Valid =>
                !double.IsNaN(Time) && !double.IsInfinity(Time) && Pitch > 0 && Modified != null &&
                (long)Pitch * Pitch == Modified.Length && Settled?.Length == Modified.Length &&
                Paint?.Length == Modified.Length;

            /// <summary>
            /// An unmodified cell matches on the flag alone; a modified one also needs an equal,
            /// finite green channel, and a NaN green never compares equal so it fails too.
            /// </summary>
            internal bool MatchesCell(int index, bool modified, float green) => Modified[index] == modified &&
                (!modified || !float.IsInfinity(green) && Paint[index].g == green);
        }

        /// <summary>
        /// Snapshot of one duplicate compiler taken by Capture; its revision, owner, operation
        /// count and position are what Current later checks against live state.
        /// </summary>
        private struct Entry
        {
            internal TerrainComp Comp;
            internal ZNetView View;
            internal ZDO Zdo;
            internal Heightmap Heightmap;
            internal ZDOID Uid;
            internal uint Revision;
            internal long Owner;
            internal Vector3 Position;
            internal Vector2s Zone;
            internal int Operations;
            /// <summary>
            /// Index into Groups for the zone this compiler sits in.
            /// </summary>
            internal int Group;
            /// <summary>
            /// False when Capture found no initialized compiler with a live view, heightmap and
            /// ZDO, or when Current failed at capture time.
            /// </summary>
            internal bool Valid;
        }

        /// <summary>
        /// Per-zone tally. Winner is an index into Entries, -1 until a valid entry arrives; a
        /// Blocked group is left untouched, so its members stay in the duplicate set for a later
        /// pass.
        /// </summary>
        private struct Group
        {
            internal int Winner;
            internal int Count;
            internal bool Blocked;
            /// <summary>
            /// Set when the keeper's area may carry snow, which makes the snow comparisons check
            /// paint masks even when the snow timer is zero.
            /// </summary>
            internal bool SnowTerrain;
        }

        /// <summary>
        /// Value of the game's terrain data version constant, 0 when unreadable; only 1 and 2 let
        /// multi-entry groups be cleaned, and 2 also enables the snow checks.
        /// </summary>
        private static int _terrainVersion;
        private static bool _enabled;
        /// <summary>
        /// Guards the cleanup against re-entry and keeps a shutdown during cleanup from clearing
        /// the lists still being iterated.
        /// </summary>
        private static bool _busy;
        private static bool _warned;
        /// <summary>
        /// Bumped on every scene shutdown; the cleanup compares it with its starting value to stop
        /// once the scene has changed under it.
        /// </summary>
        private static int _generation;
        /// <summary>
        /// Every patch attempted by Install, recorded before patching so a failing install can
        /// unpatch in reverse order.
        /// </summary>
        private static readonly List<(MethodBase Target, MethodInfo Replacement)> Installed = new List<(MethodBase, MethodInfo)>();
        private static readonly List<TerrainComp> Snapshot = new List<TerrainComp>();
        private static readonly List<Entry> Entries = new List<Entry>();
        private static readonly List<Group> Groups = new List<Group>();
        private static readonly Dictionary<Vector2s, int> GroupByZone = new Dictionary<Vector2s, int>();
        private static readonly HashSet<ZDOID> SeenIds = new HashSet<ZDOID>();
        private static readonly HashSet<TerrainComp> Registered = new HashSet<TerrainComp>();
        private static readonly HashSet<Heightmap> Rebuilds = new HashSet<Heightmap>();
        /// <summary>
        /// Load receipts keyed weakly by compiler so destroyed compilers are not kept alive;
        /// replaced wholesale on shutdown so no receipt outlives its scene.
        /// </summary>
        private static ConditionalWeakTable<TerrainComp, LoadReceipt> _loads = new ConditionalWeakTable<TerrainComp, LoadReceipt>();
        /// <summary>
        /// The game's own static duplicate set and instance list, read once by PrepareAccessors and
        /// edited directly by the cleanup.
        /// </summary>
        private static HashSet<TerrainComp> _duplicates;
        private static List<TerrainComp> _registry;
        private static AccessTools.FieldRef<TerrainComp, bool> _initialized;
        private static AccessTools.FieldRef<TerrainComp, int> _operations;
        private static AccessTools.FieldRef<TerrainComp, uint> _lastRevision;
        private static AccessTools.FieldRef<TerrainComp, ZNetView> _view;
        private static AccessTools.FieldRef<TerrainComp, Heightmap> _heightmap;
        private static AccessTools.FieldRef<TerrainComp, double> _snowTime;
        private static AccessTools.FieldRef<TerrainComp, bool[]> _snowSettled;
        private static AccessTools.FieldRef<TerrainComp, bool[]> _modifiedPaint;
        private static AccessTools.FieldRef<TerrainComp, Color[]> _paintMask;
        private static AccessTools.FieldRef<TerrainComp, int> _pitch;
        private static AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> _sceneInstances;

        internal static void Install(Harmony harmony)
        {
            // Returns at once while already enabled or while patches are recorded.
            if (_enabled || Installed.Count != 0) return;
            try
            {
                // Both checks throw when a field, method or method body differs from what the
                // cleanup relies on, so nothing is patched against an unexpected game.
                PrepareAccessors(); ValidateContract();
                Patch(harmony, Required(typeof(TerrainComp), "Load"), "LoadPrefix", true);
                Patch(harmony, Required(typeof(TerrainComp), "Load"), "LoadPostfix", false);
                Patch(harmony, Required(typeof(ZNetScene), "Shutdown"), "SceneShutdownPrefix", true);
                Patch(harmony, Required(typeof(TerrainComp), "TryCleanInvalidTCs"), "Prefix", true);
                _enabled = true; _warned = false;
                LiquidStuckFixPlugin.Log.LogInfo("Installed per-zone terrain compiler duplicate cleanup.");
            }
            catch (Exception error)
            {
                // Rollback: clears per-scene state, then unpatches whatever was recorded, newest
                // first, logging rather than rethrowing failures, so a half-installed set of
                // patches does not stay active.
                _enabled = false; SceneShutdownPrefix();
                for (int index = Installed.Count - 1; index >= 0; index--)
                    try { harmony.Unpatch(Installed[index].Target, Installed[index].Replacement); }
                    catch (Exception rollback) { LiquidStuckFixPlugin.Log.LogWarning("Terrain cleanup rollback: " + rollback.Message); }
                Installed.Clear();
                LiquidStuckFixPlugin.Log.LogWarning("Terrain compiler cleanup skipped: " + error.Message);
            }
        }

        /// <summary>
        /// Leaves the patches in place; with _enabled false the Load patches do nothing and the
        /// cleanup prefix lets the original method run.
        /// </summary>
        internal static void Stop() { _enabled = false; SceneShutdownPrefix(); Installed.Clear(); }

        internal static void SceneShutdownPrefix()
        {
            // Invalidates any cleanup run in progress and every receipt from the scene being torn
            // down.
            _generation++;
            _loads = new ConditionalWeakTable<TerrainComp, LoadReceipt>();
            _warned = false;
            // While a cleanup is running, its finally block clears the scratch lists instead.
            if (!_busy) ClearScratch();
        }

        internal static void PrepareAccessors()
        {
            // Field checks the declared type and static-ness before the value is read, so a
            // changed field throws rather than casting wrongly.
            _duplicates = (HashSet<TerrainComp>)Field(typeof(TerrainComp), "s_duplicateInstances", typeof(HashSet<TerrainComp>), true).GetValue(null);
            _registry = (List<TerrainComp>)Field(typeof(TerrainComp), "s_instances", typeof(List<TerrainComp>), true).GetValue(null);
            _initialized = AccessTools.FieldRefAccess<TerrainComp, bool>("m_initialized");
            _operations = AccessTools.FieldRefAccess<TerrainComp, int>("m_operations");
            _lastRevision = AccessTools.FieldRefAccess<TerrainComp, uint>("m_lastDataRevision");
            _view = AccessTools.FieldRefAccess<TerrainComp, ZNetView>("m_nview");
            _heightmap = AccessTools.FieldRefAccess<TerrainComp, Heightmap>("m_hmap");
            _sceneInstances = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
            FieldInfo version = AccessTools.DeclaredField(typeof(TerrainComp), "terrainCompVersion");
            // Only a literal int constant counts; anything else yields 0, which makes every
            // multi-entry group be kept.
            _terrainVersion = version?.IsLiteral == true && version.GetRawConstantValue() is int value ? value : 0;
            if (_terrainVersion == 2)
            {
                try
                {
                    _snowTime = AccessTools.FieldRefAccess<TerrainComp, double>("m_lastSnowTimerIncrement");
                    _snowSettled = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_snowSettled");
                    _modifiedPaint = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedPaint");
                    _paintMask = AccessTools.FieldRefAccess<TerrainComp, Color[]>("m_paintMask");
                    _pitch = AccessTools.FieldRefAccess<TerrainComp, int>("m_pitch");
                }
                catch (ArgumentException) { _terrainVersion = 0; }
            }
            if (_terrainVersion != 1 && _terrainVersion != 2)
                LiquidStuckFixPlugin.Log.LogWarning("Unknown terrain snow contract; duplicate terrain groups will be retained.");
        }

        internal static void LoadPrefix(TerrainComp __instance)
        {
            // Only a compiler that already has a receipt is touched: the receipt is invalidated
            // before Load runs, so an exception or failed load inside it leaves the compiler
            // unproven.
            if (!_enabled || !_loads.TryGetValue(__instance, out LoadReceipt receipt)) return;
            receipt.Valid = false;
        }

        internal static void LoadPostfix(TerrainComp __instance, bool __result, bool __runOriginal)
        {
            // Skips when another prefix suppressed Load or the compiler never initialized.
            if (!_enabled || !__runOriginal || !_initialized(__instance)) return;
            ZNetView view = _view(__instance); ZDO zdo = view ? view.GetZDO() : null;
            // The compiler must have read the ZDO's current data revision; an older one means its
            // state may not reflect the saved data.
            if (zdo == null || zdo.m_uid.IsNone() || _lastRevision(__instance) != zdo.DataRevision) return;
            // A false result still counts as a clean load when there was nothing to load: no
            // operations and no saved terrain bytes.
            if (!__result && (_operations(__instance) != 0 || zdo.GetByteArray(ZDOVars.s_TCData) != null)) return;
            LoadReceipt receipt = _loads.GetOrCreateValue(__instance);
            receipt.Zdo = zdo; receipt.Uid = zdo.m_uid; receipt.Valid = true;
        }

        internal static bool Prefix(TerrainComp __instance, bool __runOriginal)
        {
            // Another prefix already suppressed the original, so nothing runs here either.
            if (!__runOriginal) return false;
            if (!_enabled) return true;
            // While enabled the original never runs; the work happens from a call on a compiler
            // still in the duplicate set, and re-entrant calls are ignored.
            if (_busy || _duplicates.Count == 0 || !_duplicates.Contains(__instance)) return false;
            ZNetScene scene = ZNetScene.instance; ZDOMan manager = ZDOMan.instance;
            if (!scene || manager == null) return false;
            // The generation is captured so SameSession can detect a shutdown or a new scene
            // during the run.
            int session = _generation; _busy = true;
            try
            {
                // Works on a copy of the duplicate set, first dropping destroyed compilers from
                // the real set.
                ClearScratch(); Snapshot.AddRange(_duplicates);
                foreach (TerrainComp captured in Snapshot) if (!captured) _duplicates.Remove(captured);
                // Registered is the instance list as a set; Current requires membership, and it is
                // kept in step as spares are removed.
                Registered.UnionWith(_registry);
                // Struct enumerators taken now act as version stamps: Stable advances them and
                // fails once either collection has been changed since.
                HashSet<TerrainComp>.Enumerator duplicateVersion = _duplicates.GetEnumerator();
                List<TerrainComp>.Enumerator registryVersion = _registry.GetEnumerator();
                Dictionary<ZDO, ZNetView> liveInstances = _sceneInstances(scene);
                foreach (TerrainComp comp in Snapshot)
                {
                    if (!comp) continue;
                    Vector3 position = comp.transform.position; if (!Finite(position)) throw new InvalidOperationException("Non-finite terrain compiler position.");
                    Vector2s zone = ZoneSystem.GetZone(position);
                    // Groups are formed per zone in first-seen order; a new group starts with no
                    // winner.
                    if (!GroupByZone.TryGetValue(zone, out int group)) { group = Groups.Count; GroupByZone.Add(zone, group); Groups.Add(new Group { Winner = -1 }); }
                    Entry entry = Capture(comp, position, zone, group, manager, liveInstances);
                    int index = Entries.Count; Entries.Add(entry); Group state = Groups[group]; state.Count++;
                    // An invalid entry or a ZDO id already seen anywhere in this pass blocks the
                    // whole group; otherwise the entry becomes winner if Prefer ranks it above the
                    // current one.
                    if (!entry.Valid || !SeenIds.Add(entry.Uid)) state.Blocked = true;
                    else if (state.Winner < 0 || Prefer(entry, Entries[state.Winner])) state.Winner = index;
                    Groups[group] = state;
                }
                for (int index = 0; index < Groups.Count; index++)
                {
                    Group state = Groups[index];
                    // Version 1 groups skip snow checks, and any version other than 1 or 2 blocks
                    // every multi-entry group.
                    if (state.Blocked || state.Count < 2 || _terrainVersion == 1) continue;
                    state.Blocked = _terrainVersion != 2;
                    if (!state.Blocked) state.SnowTerrain = MayHaveSnow(Entries[state.Winner]);
                    Groups[index] = state;
                }
                // Verification pass over every entry, keeper included.
                for (int index = 0; index < Entries.Count; index++)
                {
                    Entry entry = Entries[index]; Group state = Groups[entry.Group]; if (state.Blocked || state.Winner < 0) continue;
                    Entry keeper = Entries[state.Winner];
                    // A group is blocked if any member uses another heightmap than the keeper or
                    // has changed since capture, or, in a version 2 group of two or more, a
                    // spare's live snow differs from the keeper's or any member's live snow
                    // differs from its own saved data.
                    if (!ReferenceEquals(entry.Heightmap, keeper.Heightmap) || !Current(entry, manager, liveInstances, true) ||
                        state.Count > 1 && _terrainVersion == 2 && (index != state.Winner &&
                        !SameLiveSnow(keeper.Comp, entry.Comp, state.SnowTerrain) || !MatchesSavedSnow(entry, state.SnowTerrain)))
                    { state.Blocked = true; Groups[entry.Group] = state; }
                }
                // Throws into the catch if either collection changed during verification.
                RequireStable(ref duplicateVersion, ref registryVersion); bool unstable = false;
                for (int index = 0; index < Entries.Count; index++)
                {
                    // Removal pass: stops at once when the scene or manager changed or the cleanup
                    // was disabled.
                    if (!SameSession(scene, manager, session)) break;
                    Entry spare = Entries[index]; Group state = Groups[spare.Group];
                    if (state.Blocked || state.Count < 2 || state.Winner == index) continue;
                    Entry keeper = Entries[state.Winner];
                    // Everything is checked again right before acting, since earlier claims or
                    // destroys may have changed state.
                    if (spare.Uid == keeper.Uid || !Current(keeper, manager, liveInstances, true) || !Current(spare, manager, liveInstances, true) ||
                        !SameLiveSnow(keeper.Comp, spare.Comp, state.SnowTerrain)) { state.Blocked = true; Groups[spare.Group] = state; continue; }
                    // An unowned spare is claimed first; after the claim its owner is expected to
                    // differ from the captured one, so that check is skipped and IsOwner is
                    // required instead.
                    if (!spare.View.HasOwner())
                    {
                        spare.View.ClaimOwnership();
                        if (!Current(keeper, manager, liveInstances, true) || !Current(spare, manager, liveInstances, false) ||
                            !spare.View.IsOwner() || !SameLiveSnow(keeper.Comp, spare.Comp, state.SnowTerrain)) { state.Blocked = true; Groups[spare.Group] = state; continue; }
                    }
                    RequireStable(ref duplicateVersion, ref registryVersion);
                    if (!SameSession(scene, manager, session)) break;
                    // The keeper's heightmap is queued before the spare is destroyed, so the
                    // finally block rebuilds it even if a later step throws, as long as the
                    // session is unchanged.
                    Rebuilds.Add(keeper.Heightmap); scene.Destroy(spare.Comp.gameObject);
                    if (!SameSession(scene, manager, session)) break;
                    // The destroy counts as done only if the spare's view is unchanged, has lost
                    // its ZDO, and the scene no longer maps that ZDO to it.
                    bool removed = ReferenceEquals(_view(spare.Comp), spare.View) && spare.View.GetZDO() == null &&
                        (!liveInstances.TryGetValue(spare.Zdo, out ZNetView live) || !ReferenceEquals(live, spare.View));
                    // Checked before the removals below, so only changes made during the destroy
                    // count as instability.
                    unstable = !Stable(ref duplicateVersion, ref registryVersion);
                    // A confirmed spare is taken out of the instance list, the duplicate set and
                    // Registered.
                    if (removed) { _registry.Remove(spare.Comp); _duplicates.Remove(spare.Comp); Registered.Remove(spare.Comp); }
                    if (unstable) break;
                    // A spare that was not removed blocks its group so its keeper stays in the
                    // duplicate set; after the removals above the version stamps are taken afresh.
                    if (!removed) { state.Blocked = true; Groups[spare.Group] = state; }
                    else { duplicateVersion = _duplicates.GetEnumerator(); registryVersion = _registry.GetEnumerator(); }
                }
                // Release pass, skipped after instability: each keeper of an unblocked group,
                // single-entry groups included, leaves the duplicate set if it is still current.
                for (int index = 0; !unstable && index < Entries.Count; index++)
                {
                    Entry keeper = Entries[index]; Group state = Groups[keeper.Group];
                    if (state.Blocked || state.Winner != index || !SameSession(scene, manager, session)) continue;
                    bool current = Current(keeper, manager, liveInstances, true);
                    RequireStable(ref duplicateVersion, ref registryVersion);
                    if (current) { _duplicates.Remove(keeper.Comp); duplicateVersion = _duplicates.GetEnumerator(); }
                }
            }
            catch (Exception error) { Warn("Terrain compiler cleanup deferred: " + error.Message); }
            finally
            {
                // Rebuilds run only if the session is unchanged, at most one failure is logged,
                // and the scratch state is always cleared.
                if (SameSession(scene, manager, session))
                    foreach (Heightmap heightmap in Rebuilds)
                        try { if (heightmap) RequestRebuild(heightmap); }
                        catch (Exception error) { Warn("Terrain cleanup rebuild deferred: " + error.Message); }
                ClearScratch(); _busy = false;
            }
            return false;
        }

        private static Entry Capture(TerrainComp comp, Vector3 position, Vector2s zone, int group, ZDOMan manager, Dictionary<ZDO, ZNetView> instances)
        {
            Entry entry = new Entry { Comp = comp, Position = position, Zone = zone, Group = group };
            // Anything missing leaves Valid false, which later blocks the group.
            if (!_initialized(comp)) return entry;
            ZNetView view = _view(comp); Heightmap heightmap = _heightmap(comp);
            if (!view || !heightmap) return entry;
            ZDO zdo = view.GetZDO(); if (zdo == null || zdo.m_uid.IsNone()) return entry;
            entry.View = view; entry.Zdo = zdo; entry.Heightmap = heightmap; entry.Uid = zdo.m_uid; entry.Revision = zdo.DataRevision;
            // Valid also requires Current, including a matching load receipt.
            entry.Owner = zdo.GetOwner(); entry.Operations = _operations(comp); entry.Valid = Current(entry, manager, instances, true);
            return entry;
        }

        private static bool Current(Entry entry, ZDOMan manager, Dictionary<ZDO, ZNetView> instances, bool checkOwner)
        {
            // Fails on any drift from the captured entry: a destroyed or unregistered object, a
            // swapped view, heightmap or ZDO, a ZDO no longer held by the manager or scene, a
            // changed revision, operation count or owner when checkOwner is set, an unknown
            // rebuild mode, or a missing or invalid load receipt for that ZDO.
            if (!entry.Comp || !entry.View || !entry.Heightmap || entry.Zdo == null || !Registered.Contains(entry.Comp) || !_initialized(entry.Comp) ||
                !ReferenceEquals(_view(entry.Comp), entry.View) || !ReferenceEquals(_heightmap(entry.Comp), entry.Heightmap) ||
                entry.Heightmap.m_doLateUpdate < 0 || entry.Heightmap.m_doLateUpdate > 2 || !ReferenceEquals(entry.View.GetZDO(), entry.Zdo) || entry.Zdo.m_uid != entry.Uid ||
                !ReferenceEquals(manager.GetZDO(entry.Uid), entry.Zdo) || !instances.TryGetValue(entry.Zdo, out ZNetView live) || !ReferenceEquals(live, entry.View) ||
                entry.Revision != entry.Zdo.DataRevision || _lastRevision(entry.Comp) != entry.Revision || _operations(entry.Comp) != entry.Operations ||
                entry.Operations < 0 || checkOwner && entry.Zdo.GetOwner() != entry.Owner ||
                !_loads.TryGetValue(entry.Comp, out LoadReceipt receipt) || !receipt.Valid || !ReferenceEquals(receipt.Zdo, entry.Zdo) || receipt.Uid != entry.Uid) return false;
            // The compiler must not have moved, must sit at its ZDO's position, share x and z with
            // its heightmap, stay in the captured zone and still be in the duplicate set.
            Vector3 position = entry.Comp.transform.position; Vector3 hmPos = entry.Heightmap.transform.position;
            return position.Equals(entry.Position) && entry.Zdo.GetPosition().Equals(position) && position.x == hmPos.x && position.z == hmPos.z &&
                ZoneSystem.GetZone(position).Equals(entry.Zone) && _duplicates.Contains(entry.Comp);
        }

        private static bool MayHaveSnow(Entry keeper)
        {
            // Errs toward snow: no world generator or any exception counts as possibly snowy,
            // which only makes the comparisons stricter.
            try { return WorldGenerator.instance == null || WorldGenerator.IsDeepnorth(keeper.Position.x, keeper.Position.z) || keeper.Heightmap.HaveBiome(Heightmap.Biome.DeepNorth); }
            catch (Exception) { return true; }
        }

        private static bool SameLiveSnow(TerrainComp keeper, TerrainComp spare, bool snowTerrain)
        {
            // Version 1 data has no snow state to compare.
            if (_terrainVersion == 1) return true;
            SnowState a = new SnowState(keeper), b = new SnowState(spare);
            if (!a.Valid || !b.Valid || a.Time != b.Time || a.Pitch != b.Pitch) return false;
            // With a zero timer and no snow area, only the timer and pitch need to agree.
            if (!snowTerrain && a.Time == 0d) return true;
            // Otherwise every cell must agree on flag and green, and modified cells also on the
            // settled flag.
            for (int index = 0; index < a.Modified.Length; index++)
                if (!b.MatchesCell(index, a.Modified[index], a.Paint[index].g) ||
                    a.Modified[index] && a.Settled[index] != b.Settled[index]) return false;
            return true;
        }

        private static bool MatchesSavedSnow(Entry entry, bool snowTerrain)
        {
            SnowState live = new SnowState(entry.Comp);
            if (!live.Valid) return false;
            bool checkMask = snowTerrain || live.Time != 0d;
            byte[] bytes = entry.Zdo.GetByteArray(ZDOVars.s_TCData);
            // Without saved data, only a compiler with a zero timer and, when masks are checked,
            // no modified cell matches.
            if (bytes == null) return live.Time == 0d && (!checkMask || Array.IndexOf(live.Modified, true) < 0);
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes, false))
                using (GZipStream zip = new GZipStream(stream, CompressionMode.Decompress))
                using (BinaryReader reader = new BinaryReader(new BufferedStream(zip)))
                {
                    int version = reader.ReadInt32();
                    // The header's operation count must equal the captured one, tying the bytes to
                    // the state Current verified.
                    if (version != 1 && version != 2 || reader.ReadInt32() != entry.Operations) return false;
                    // Two 8-byte header values, and below an 8-byte value for each set flag of the
                    // first section, are skipped; only counts and layout matter there.
                    reader.ReadInt64(); reader.ReadInt64();
                    int modifiedCount = reader.ReadInt32();
                    // The first section's count must equal the live cell count.
                    if (modifiedCount != live.Modified.Length) return false;
                    for (int index = 0; index < modifiedCount; index++) if (reader.ReadBoolean()) reader.ReadInt64();
                    int receivedCount = reader.ReadInt32();
                    // The second section is either full size or a grid of pitch minus one squared;
                    // e.g. pitch 5 gives factor 4, so 16 saved cells against 25 live ones.
                    int factor = live.Pitch - 1; bool scaled = receivedCount != live.Modified.Length;
                    if (scaled && (factor < 2 || receivedCount != (long)factor * factor)) return false;
                    for (int index = 0; index < receivedCount; index++)
                    {
                        bool modified = reader.ReadBoolean();
                        float green = 0f;
                        // A modified saved cell holds a float, the green value and an 8-byte
                        // value; only green is compared.
                        if (modified) { reader.ReadSingle(); green = reader.ReadSingle(); reader.ReadInt64(); }
                        if (!checkMask) continue;
                        if (!scaled) { if (!live.MatchesCell(index, modified, green)) return false; continue; }
                        // Each saved cell maps to one live cell, and the last column, last row and
                        // final cell also cover the extra live column, row and corner; with pitch
                        // 5, saved index 15 has x 3, y 3, cell 18, and must also match cells 19,
                        // 23 and 24.
                        int x = index % factor, y = index / factor, cell = y * live.Pitch + x;
                        if (!live.MatchesCell(cell, modified, green) ||
                            x == factor - 1 && !live.MatchesCell(cell + 1, modified, green) ||
                            y == factor - 1 && !live.MatchesCell(cell + live.Pitch, modified, green) ||
                            index == receivedCount - 1 && !live.MatchesCell(cell + live.Pitch + 1, modified, green)) return false;
                    }
                    // Only version 2 data stores a timer; it must equal the live one and the
                    // stream must end exactly there, so trailing bytes fail.
                    double time = version == 2 ? reader.ReadDouble() : 0d;
                    return time == live.Time && reader.BaseStream.ReadByte() == -1;
                }
            }
            catch (IOException) { return false; }
            catch (InvalidDataException) { return false; }
        }

        private static bool Prefer(Entry candidate, Entry current) => Prefer(candidate.Operations, candidate.Uid.UserID, candidate.Uid.ID,
            current.Operations, current.Uid.UserID, current.Uid.ID);

        /// <summary>
        /// More operations win; on a tie the lower user id, then the lower id wins, e.g. 3
        /// operations beat 2, and at equal operations user 5 beats user 7; fully equal entries
        /// return false so the first seen stays winner.
        /// </summary>
        internal static bool Prefer(int operations, long userId, uint id, int currentOperations, long currentUserId, uint currentId) =>
            operations != currentOperations ? operations > currentOperations : userId < currentUserId || userId == currentUserId && id < currentId;

        internal static void RequestRebuild(Heightmap heightmap)
        {
            // Mode 0 is raised to 1 and modes 1 and 2 pass unchanged; any other value means the
            // scheduling contract is unknown.
            int lateUpdate = heightmap.m_doLateUpdate;
            if (lateUpdate < 0 || lateUpdate > 2) throw new InvalidOperationException("Unknown Heightmap rebuild scheduling mode.");
            heightmap.Poke(lateUpdate == 0 ? 1 : lateUpdate, false);
        }

        /// <summary>
        /// True only while enabled, in the same generation, and with the same live scene and ZDO
        /// manager the run started with.
        /// </summary>
        private static bool SameSession(ZNetScene scene, ZDOMan manager, int generation) =>
            _enabled && generation == _generation && scene && ReferenceEquals(scene, ZNetScene.instance) && ReferenceEquals(manager, ZDOMan.instance);

        private static bool Finite(Vector3 point) => !float.IsNaN(point.x) && !float.IsInfinity(point.x) &&
            !float.IsNaN(point.y) && !float.IsInfinity(point.y) && !float.IsNaN(point.z) && !float.IsInfinity(point.z);

        /// <summary>
        /// List and HashSet enumerators throw InvalidOperationException from MoveNext once their
        /// collection changed after they were taken, so a successful advance shows neither was
        /// modified; ref keeps advancing the caller's enumerators.
        /// </summary>
        private static bool Stable(ref HashSet<TerrainComp>.Enumerator pending, ref List<TerrainComp>.Enumerator registry)
        {
            try { pending.MoveNext(); registry.MoveNext(); return true; }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>
        /// Turns instability into an exception, which the cleanup's catch logs while unfinished
        /// groups stay in the duplicate set.
        /// </summary>
        private static void RequireStable(ref HashSet<TerrainComp>.Enumerator pending, ref List<TerrainComp>.Enumerator registry)
        {
            if (!Stable(ref pending, ref registry)) throw new InvalidOperationException("Terrain candidates changed during cleanup; remaining work is preserved.");
        }

        private static void ClearScratch() { Snapshot.Clear(); Entries.Clear(); Groups.Clear(); GroupByZone.Clear(); SeenIds.Clear(); Registered.Clear(); Rebuilds.Clear(); }
        /// <summary>
        /// Logs at most one warning per scene; shutdown and install reset the flag.
        /// </summary>
        private static void Warn(string message) { if (_warned) return; _warned = true; LiquidStuckFixPlugin.Log.LogWarning(message); }

        internal static void ValidateContract()
        {
            // Checks that the original cleanup still has the shape this replacement assumes.
            MethodInfo clean = Required(typeof(TerrainComp), "TryCleanInvalidTCs"), load = Required(typeof(TerrainComp), "Load");
            MethodInfo poke = Required(typeof(Heightmap), "Poke", typeof(int), typeof(bool));
            if (clean.ReturnType != typeof(void) || load.ReturnType != typeof(bool)) throw new InvalidOperationException("Terrain cleanup/load signature changed.");
            List<CodeInstruction> body = PatchProcessor.GetOriginalInstructions(clean);
            FieldInfo duplicates = Field(typeof(TerrainComp), "s_duplicateInstances", typeof(HashSet<TerrainComp>), true);
            MethodInfo destroy = Required(typeof(ZNetScene), "Destroy", typeof(GameObject)), clear = Required(typeof(HashSet<TerrainComp>), "Clear");
            int fields = 0, destroys = 0, clears = 0, orders = 0;
            // Counts loads of the duplicate set field, destroy calls, set clears and LINQ OrderBy
            // calls in the original body; a GroupBy call aborts the install.
            foreach (CodeInstruction instruction in body)
            {
                if (instruction.LoadsField(duplicates)) fields++;
                if (instruction.Calls(destroy)) destroys++;
                if (instruction.Calls(clear)) clears++;
                if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(Enumerable))
                {
                    if (method.Name == "GroupBy") throw new InvalidOperationException("Terrain cleanup already groups its candidates.");
                    if (method.Name == "OrderBy") orders++;
                }
            }
            // Any other count means the original changed, and the replacement is not installed.
            if (fields != 4 || destroys != 1 || clears != 1 || orders != 1) throw new InvalidOperationException("Original global terrain duplicate cleanup shape changed.");
            // The rebuild methods must still match the fingerprints kept by
            // SnowRebuildOptimization, since RequestRebuild relies on Poke's modes.
            if (SnowRebuildOptimization.Fingerprint(PatchProcessor.GetOriginalInstructions(poke)) != SnowRebuildOptimization.PokeContract ||
                SnowRebuildOptimization.Fingerprint(PatchProcessor.GetOriginalInstructions(Required(typeof(Heightmap), "TrySetPaintOnlyRequest", typeof(bool)))) != SnowRebuildOptimization.RequestContract)
                throw new InvalidOperationException("Heightmap rebuild request contract changed.");
        }

        /// <summary>
        /// Returns the declared method or throws MissingMethodException, which Install turns into a
        /// skipped install.
        /// </summary>
        private static MethodInfo Required(Type type, string name, params Type[] arguments) =>
            AccessTools.DeclaredMethod(type, name, arguments) ?? throw new MissingMethodException(type.FullName, name);

        private static FieldInfo Field(Type type, string name, Type expected, bool isStatic)
        {
            // The field must be declared on the type itself with the expected type and
            // static-ness.
            FieldInfo field = AccessTools.DeclaredField(type, name) ?? throw new MissingFieldException(type.FullName, name);
            if (field.FieldType != expected || field.IsStatic != isStatic) throw new InvalidOperationException("Field contract changed: " + name);
            return field;
        }

        private static void Patch(Harmony harmony, MethodInfo target, string name, bool prefix)
        {
            MethodInfo method = AccessTools.DeclaredMethod(typeof(TerrainCompilerCleanup), name) ?? throw new MissingMethodException(typeof(TerrainCompilerCleanup).FullName, name);
            Installed.Add((target, method));
            // LoadPrefix runs first so the receipt is invalidated before other prefixes; the rest
            // run last, so the cleanup prefix sees through __runOriginal whether an earlier prefix
            // already skipped the original.
            HarmonyMethod patch = new HarmonyMethod(method) { priority = prefix && name == "LoadPrefix" ? Priority.First : Priority.Last };
            if (prefix) harmony.Patch(target, prefix: patch);
            else harmony.Patch(target, postfix: patch);
        }
    }
}
