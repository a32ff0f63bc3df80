/*
 * Runs a time-sliced survey of every placed building piece in the loaded scene and logs per-prefab
 * counts of what the batch renderer's selection rules would accept. TryStartBenchmark starts the
 * Scan coroutine on the owner behaviour and stores a callback. Scan walks a snapshot of WearNTear
 * instances through Sample.Visit and yields whenever a 2 ms slice is spent. Between slices it
 * aborts if the scene, the local player or the merge state has changed. _scan and
 * _benchmarkFinished are the state shared by the start, cancel and finish paths; each path takes
 * and clears the callback before invoking it, so it fires at most once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix
{
    internal sealed class BuildingBatchSurvey
    {
        internal BuildingBatchSurvey(MonoBehaviour owner) => _owner = owner;

        /// <summary>
        /// The callback is taken and cleared before the coroutine is stopped, so the finally block
        /// in Scan, which reads the same field, finds null and cannot report a second time; here it
        /// always reports false. When no scan is running, both fields are already null and nothing
        /// is invoked.
        /// </summary>
        internal void CancelBenchmark()
        {
            Action<bool> completed = _benchmarkFinished;
            _benchmarkFinished = null;
            if (_scan != null)
            {
                _owner.StopCoroutine(_scan);
            }
            _scan = null;
            completed?.Invoke(false);
        }

        /// <summary>
        /// Returns false without side effects when a scan is already running, the renderer is
        /// merging, the owner is inactive, or there is no scene or local player; the callback is
        /// then never called.
        /// </summary>
        internal bool TryStartBenchmark(Action<bool> completed)
        {
            ZNetScene scene = ZNetScene.instance;
            Player player = Player.m_localPlayer;
            if (_scan != null || BuildingBatchRenderer.IsMerging ||
                !_owner.isActiveAndEnabled || !scene || !player)
            {
                return false;
            }
            _scan = _owner.StartCoroutine(Scan(scene, player));
            // A null handle means no scan was started, so the callback is left unstored and never
            // called.
            if (_scan == null)
            {
                return false;
            }
            // Assigning after StartCoroutine is enough because Scan yields once before entering
            // its try block, so its finally cannot run and read this field before it is set.
            _benchmarkFinished = completed;
            return true;
        }

        /// <summary>
        /// Frame budget for visiting pieces; the check runs after each piece, so a slice can
        /// overrun by the cost of one piece.
        /// </summary>
        private const double SliceMs = 2d;
        private readonly MonoBehaviour _owner;
        private Coroutine _scan;
        private Action<bool> _benchmarkFinished;

        private IEnumerator Scan(ZNetScene scene, Player player)
        {
            // Waiting one frame moves all work out of the caller's frame; scene and player are
            // then rechecked by identity, since either may have been replaced in the meantime.
            yield return null;
            bool completed = false;
            try
            {
            if (!scene || scene != ZNetScene.instance || !player ||
                player != Player.m_localPlayer || BuildingBatchRenderer.IsMerging)
            {
                // This exit logs nothing; completed stays false, so the finally block passes false
                // to the callback.
                yield break;
            }

            // Copy first so an independent world mutation cannot perturb traversal.
            WearNTear[] roots = WearNTear.GetAllInstances().ToArray();
            Sample survey = new Sample
            {
                Selection =
                {
                    PreviewVisibleFragments = BuildingFragmentVisibility.CanPreview()
                }
            };
            Stopwatch slice = Stopwatch.StartNew();
            int failures = 0;

            foreach (WearNTear wear in roots)
            {
                try
                { if (wear && wear.isActiveAndEnabled) { survey.Visit(wear, scene); } }
                catch (Exception e)
                {
                    // Every failing piece is counted, but only the first exception is logged, so a
                    // repeated failure cannot flood the log; the total is reported after the loop.
                    if (++failures == 1)
                    {
                        LiquidStuckFixPlugin.Log.LogWarning(
                            $"Building survey could not read a piece: {e.Message}");
                    }
                }
                // Under budget, visiting continues in the same frame; otherwise the scan yields
                // and re-validates before starting a fresh slice.
                if (slice.Elapsed.TotalMilliseconds < SliceMs)
                { continue; }

                yield return null;
                if (!scene || scene != ZNetScene.instance || !player ||
                    player != Player.m_localPlayer || BuildingBatchRenderer.IsMerging)
                {
                    Report("Cancelled: the local world, player or render mode changed.");
                    yield break;
                }
                slice.Restart();
            }

            foreach (string line in survey.Results())
            { Report(line); }
            if (failures > 0)
            { Report($"Partial counts: {failures} pieces could not be fully inspected."); }
            // Only the presence of these plugin ids is checked; each one found adds a caveat line
            // and none of them changes the counts.
            foreach (string id in new[]
            {
                "kg.BatchRenderer",
                "com.Fire.FiresEasyBakeMeshes",
                "MidnightsFX.ValheimCommunityPatch"
            })
            {
                if (Chainloader.PluginInfos.ContainsKey(id))
                { Report($"Detected {id}. Counts reflect the current modded scene and may omit hidden or unspawned pieces."); }
            }
            completed = true;
            }
            finally
            {
                // Runs on completion and on every yield break; _scan is cleared before the
                // callback runs, so a callback that starts another scan is not refused as already
                // running.
                _scan = null;
                Action<bool> completedAction = _benchmarkFinished;
                _benchmarkFinished = null;
                completedAction?.Invoke(completed);
            }
        }

        private static void Report(string message) =>
            LiquidStuckFixPlugin.Log.LogInfo($"blasted_batchbench survey: {message}");

        /// <summary>
        /// Accumulates survey totals; the three scratch lists are reused across every Visit and
        /// cleared before each Collect call.
        /// </summary>
        private sealed class Sample
        {
            internal BuildingRenderSelection Selection { get; } = new BuildingRenderSelection();
            private int _placed;
            private readonly List<BuildingRenderSelection.Unit> _units =
                new List<BuildingRenderSelection.Unit>();
            private readonly List<GameObject> _inactive = new List<GameObject>();
            private readonly List<MeshRenderer> _unavailable = new List<MeshRenderer>();
            private readonly Dictionary<string, Counts> _byPrefab =
                new Dictionary<string, Counts>(StringComparer.Ordinal);

            /// <summary>
            /// Pieces without a ZNetView, or whose view IsWorldView rejects, are not counted as
            /// placed. Pieces with the same prefab name share one Counts row; when the scene has no
            /// prefab for the ZDO hash, the hash's decimal text becomes the key.
            /// </summary>
            internal void Visit(WearNTear wear, ZNetScene scene)
            {
                if (!wear.TryGetComponent(out ZNetView view) ||
                    !BuildingRenderSelection.IsWorldView(view, scene)) { return; }
                ++_placed;
                int hash = view.GetZDO().GetPrefab();
                GameObject prefab = scene.GetPrefab(hash);
                string name = prefab ? prefab.name : hash.ToString();
                if (!_byPrefab.TryGetValue(name, out Counts count))
                { _byPrefab.Add(name, count = new Counts()); }
                ++count.Pieces;
                _units.Clear(); _inactive.Clear(); _unavailable.Clear();
                string blocker = Selection.Collect(
                    wear, _units, _inactive, _unavailable, null, scene);
                // A non-null blocker means the piece was rejected; it is tallied under that reason
                // and its units are ignored.
                if (blocker != null)
                {
                    count.Blockers.TryGetValue(blocker, out int n); count.Blockers[blocker] = n + 1;
                    return;
                }
                ++count.Eligible;
                foreach (BuildingRenderSelection.Unit unit in _units)
                {
                    // Slots come from stage 0, the near stage. A unit with three near slots and
                    // two heights adds 3 to TwoLod; if it is also MixedLod it adds 3 to MixedBody
                    // as well, so MixedBody overlaps the other three totals.
                    int slots = unit.Stages[0].Length;
                    if (unit.Heights.Length == 0) { count.Always += slots; }
                    else if (unit.Heights.Length == 1) { count.SingleLod += slots; }
                    else { count.TwoLod += slots; }
                    if (unit.MixedLod) { count.MixedBody += slots; }
                }
            }

            internal IEnumerable<string> Results()
            {
                // A header line comes first, then one line per prefab, most eligible first with
                // ties in ordinal name order; within a row, blockers are listed by descending
                // count.
                yield return $"Building survey: {_placed} world structures, {_byPrefab.Values.Sum(row => row.Eligible)} with eligible geometry. " +
                    "Per-prefab source counts use the near stage, before cell density and vertex limits.";
                foreach (KeyValuePair<string, Counts> pair in _byPrefab
                    .OrderByDescending(p => p.Value.Eligible)
                    .ThenBy(p => p.Key, StringComparer.Ordinal))
                {
                    Counts count = pair.Value;
                    string blockers = string.Join(", ", count.Blockers
                        .OrderByDescending(p => p.Value).Select(p => $"{p.Key}={p.Value}"));
                    // Example: 4 pieces, 3 eligible and one rejected for reason x give
                    // "eligible=3/4 ... excluded: x=1"; the excluded part is left off when no
                    // piece was blocked.
                    yield return $"{pair.Key}: eligible={count.Eligible}/{count.Pieces} near slots(nonLOD/singleLOD/twoLOD)=" +
                        $"{count.Always}/{count.SingleLod}/{count.TwoLod} mixedBodyNearSlots={count.MixedBody}" +
                        (blockers.Length == 0 ? "" : " excluded: " + blockers);
                }
            }

            private sealed class Counts
            {
                internal int Pieces, Eligible, Always, SingleLod, TwoLod, MixedBody;
                internal readonly Dictionary<string, int> Blockers = new Dictionary<string, int>();
            }
        }
    }
}
