/*
 * Replaces ZNetScene.RemoveObjects with a pass that unregisters, through
 * SceneObjectLifecycle.TryCleanup, every registry entry that is not in the current near or distant
 * lists or whose view is destroyed or rebound. Candidates are collected first and cleaned
 * afterwards. The pass counts itself in CleanPasses only when nothing needed removing, which
 * SceneIdleUpdates checks before settling.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BlastedSwimmingTarredBugFix
{
    internal static class ZNetSceneRemoveObjectsPatch
    {
        /// <summary>
        /// Identity comparison, so whatever equality ZDO defines cannot merge distinct objects.
        /// </summary>
        private sealed class ZdoReferenceComparer : IEqualityComparer<ZDO>
        {
            public bool Equals(ZDO x, ZDO y) => ReferenceEquals(x, y);

            public int GetHashCode(ZDO obj) => RuntimeHelpers.GetHashCode(obj);
        }

        private static readonly HashSet<ZDO> Keep =
            new HashSet<ZDO>(new ZdoReferenceComparer());
        private static readonly List<SceneObjectLifecycle.Entry> Candidates =
            new List<SceneObjectLifecycle.Entry>();
        private static ZNetScene _scene;
        private static bool _running;
        internal static uint CleanPasses { get; private set; }

        // Must store every current reference before the first removal; later RPCs can allocate ZDOs.
        internal static bool Prefix(ZNetScene __instance, List<ZDO> currentNearObjects,
            List<ZDO> currentDistantObjects, Dictionary<ZDO, ZNetView> ___m_instances, bool __runOriginal)
        {
            if (!__runOriginal) return true;
            // A nested call during a pass is skipped instead of running against the half-built
            // sets.
            if (_running) return false;
            _running = true;
            var mutated = false;
            try
            {
                _scene = __instance;
                AddCurrent(currentNearObjects);
                AddCurrent(currentDistantObjects);
                foreach (var pair in ___m_instances)
                {
                    // A destroyed view, a view bound to another ZDO, or a non-current key makes a
                    // candidate. They are gathered first because TryCleanup removes from the
                    // dictionary being enumerated.
                    if (!pair.Value || !ReferenceEquals(pair.Value.GetZDO(), pair.Key) || !Keep.Contains(pair.Key))
                    {
                        Candidates.Add(new SceneObjectLifecycle.Entry(pair.Key, pair.Value));
                    }
                }
                foreach (var entry in Candidates)
                {
                    // Set before the first attempt, so a later outer failure never lets the
                    // original run over a partly cleaned registry.
                    mutated = true;
                    try
                    {
                        if (!SceneObjectLifecycle.TryCleanup(___m_instances, entry, true))
                        {
                            SceneObjectLifecycle.Warn("Scene cleanup skipped a changed or unregistered ZDO; no ZDO flags were changed.");
                        }
                    }
                    catch (Exception e)
                    {
                        SceneObjectLifecycle.Warn("Scene cleanup deferred one failed entry: " + e.Message);
                    }
                }
                // With no candidates every key is in Keep, so equal counts mean Keep and the
                // registry match exactly; e.g. 5 current ZDOs against 4 entries is not a clean
                // pass.
                if (Candidates.Count == 0 && Keep.Count == ___m_instances.Count) CleanPasses++;
                return false;
            }
            catch (Exception e)
            {
                SceneObjectLifecycle.Warn("Scene cleanup failed " +
                    (mutated ? "after starting; remaining entries are retained" : "before mutation; using vanilla") + ": " + e.Message);
                // The original runs only if nothing had been touched yet.
                return !mutated;
            }
            finally
            {
                // Clearing here keeps ZDO and view references from outliving the pass and readies
                // the shared sets for the next call.
                Keep.Clear();
                Candidates.Clear();
                _running = false;
            }
        }

        private static void AddCurrent(List<ZDO> objects)
        {
            for (var i = 0; i < objects.Count; i++)
            {
                if (objects[i] != null) Keep.Add(objects[i]);
            }
        }

        internal static void ResetState()
        {
            Keep.Clear();
            Candidates.Clear();
            _scene = null;
            _running = false;
        }

        internal static void ForgetScene(ZNetScene scene)
        {
            if (ReferenceEquals(_scene, scene)) ResetState();
        }
    }
}
