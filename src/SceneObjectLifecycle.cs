/*
 * Unregisters scene entries whose ZNetView is destroyed or no longer bound, through one checked
 * routine it shares with ZNetSceneRemoveObjectsPatch. BeforeViewDestroyed captures a view that is
 * about to be destroyed, and AfterViewDestroyed unregisters it if it is still bound.
 * AfterAreaReady rescans current objects at most once a second while an area reports not ready.
 * InitializeAccessors must run before any cleanup, and all warnings share a ten-second throttle.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BlastedSwimmingTarredBugFix
{
    internal static class SceneObjectLifecycle
    {
        /// <summary>
        /// Snapshot of one registry entry; Uid is copied so TryCleanup can notice a ZDO whose ID
        /// later changed.
        /// </summary>
        internal readonly struct Entry
        {
            internal readonly ZDO Zdo;
            internal readonly ZDOID Uid;
            internal readonly ZNetView View;
            internal Entry(ZDO zdo, ZNetView view)
            {
                Zdo = zdo;
                Uid = zdo.m_uid;
                View = view;
            }
        }

        /// <summary>
        /// Carried from the destroy prefix to its postfix; a default value has a null Scene, which
        /// the postfix treats as nothing to do.
        /// </summary>
        internal readonly struct DestroyState
        {
            internal readonly ZNetScene Scene;
            internal readonly ZDOMan Manager;
            internal readonly Entry Entry;
            internal DestroyState(ZNetScene scene, ZDOMan manager, ZDO zdo, ZNetView view)
            {
                Scene = scene;
                Manager = manager;
                Entry = new Entry(zdo, view);
            }
        }

        private static AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> _instances;
        private static AccessTools.FieldRef<ZNetView, ZDO> _viewZdo;
        private static ZNetScene _recoveryScene;
        private static float _nextRecovery;
        private static float _nextWarning;

        internal static void InitializeAccessors()
        {
            _instances = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
            _viewZdo = AccessTools.FieldRefAccess<ZNetView, ZDO>("m_zdo");
        }

        internal static void BeforeViewDestroyed(ZNetView __instance, ZDO ___m_zdo, bool ___m_ghost,
            bool __runOriginal, out DestroyState __state)
        {
            __state = default;
            // A skipped original, a ghost view or an unbound view has nothing to unregister.
            if (!__runOriginal || ___m_ghost || ___m_zdo == null) return;
            var scene = ZNetScene.instance;
            var manager = ZDOMan.instance;
            if (scene && manager != null) __state = new DestroyState(scene, manager, ___m_zdo, __instance);
        }

        internal static void AfterViewDestroyed(bool __runOriginal, DestroyState __state)
        {
            // A scene or manager replaced between prefix and postfix means the captured entry
            // belongs to an old world.
            if (!__runOriginal || !__state.Scene || !ReferenceEquals(__state.Scene, ZNetScene.instance) ||
                !ReferenceEquals(__state.Manager, ZDOMan.instance)) return;
            try
            {
                // The view is tested with C# is null because a destroyed view compares equal to
                // null in Unity. Cleanup happens only if the view still points at the same ZDO,
                // and its GameObject is left alone.
                if (__state.Entry.View is null || !ReferenceEquals(__state.Entry.View.GetZDO(), __state.Entry.Zdo)) return;
                TryCleanup(_instances.Invoke(__state.Scene), __state.Entry, false);
            }
            catch (Exception e) { Warn("Early scene cleanup deferred to the regular sweep: " + e.Message); }
        }

        internal static void AfterAreaReady(ZNetScene __instance, Vector3 point, bool __result, bool __runOriginal,
            List<ZDO> ___m_tempCurrentObjects, Dictionary<ZDO, ZNetView> ___m_instances)
        {
            // Acts only when the original ran and reported not ready although the zone containing
            // point is loaded.
            if (__result || !__runOriginal || !ZoneSystem.instance ||
                !ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(point))) return;
            // A new scene instance resets the throttle so its first scan runs at once.
            if (!ReferenceEquals(_recoveryScene, __instance))
            {
                _recoveryScene = __instance;
                _nextRecovery = 0f;
            }
            var now = Time.realtimeSinceStartup;
            if (now < _nextRecovery) return;
            // One scan per second at most; e.g. a scan at 12.3 blocks further scans until 13.3.
            _nextRecovery = now + 1f;
            // entry API recovers destroyed managed views even if Unity's null compares to true
            for (var i = 0; i < ___m_tempCurrentObjects.Count; i++)
            {
                var zdo = ___m_tempCurrentObjects[i];
                // Only created, registered ZDOs whose view fails Unity's liveness test are
                // cleaned.
                if (zdo == null || !zdo.Created || !___m_instances.TryGetValue(zdo, out var view) ||
                    view) continue;
                try { TryCleanup(___m_instances, new Entry(zdo, view), false); }
                catch (Exception e) { Warn("Loading cleanup deferred for one scene entry: " + e.Message); }
            }
        }

        internal static bool TryCleanup(Dictionary<ZDO, ZNetView> instances, Entry entry, bool destroyView)
        {
            var zdo = entry.Zdo;
            var manager = ZDOMan.instance;
            // Refuses if the ZDO's ID changed, the manager is gone, or the manager now maps that
            // ID to a different ZDO object.
            if (zdo.m_uid != entry.Uid || manager == null || !ReferenceEquals(manager.GetZDO(entry.Uid), zdo)) return false;
            // never remove another value that later reuses the same destroyed ZDOID
            if (!instances.TryGetValue(zdo, out var registered) || !ReferenceEquals(registered, entry.View)) return false;

            var view = entry.View;
            var viewZdo = view is null ? null : view.GetZDO();
            var stillBound = ReferenceEquals(viewZdo, zdo);
            // The GameObject is destroyed only on request and while the view is alive and either
            // unbound or still bound to this ZDO, never when it now serves another ZDO.
            var viewObject = destroyView && view && (viewZdo == null | stillBound) ? view.gameObject : null;
            // Only a non-persistent ZDO owned locally is destroyed in the manager.
            var destroyZdo = !zdo.Persistent && zdo.IsOwner();
            if (destroyZdo) manager.DestroyZDO(zdo);
            if (viewObject) Object.Destroy(viewObject);
            // After unbinding, a later BeforeViewDestroyed for this view finds m_zdo null and
            // captures nothing.
            if (stillBound) _viewZdo.Invoke(view) = null;
            // Created stays true only for a ZDO destroyed above; a kept ZDO is marked uncreated.
            zdo.Created = destroyZdo;
            instances.Remove(zdo);
            return true;
        }

        /// <summary>
        /// Drops any warning within ten seconds of the last logged one; e.g. logged at 5.0, a call
        /// at 12.0 is dropped and one at 15.0 logs.
        /// </summary>
        internal static void Warn(string message)
        {
            var now = Time.realtimeSinceStartup;
            if (now < _nextWarning) return;
            _nextWarning = now + 10f;
            LiquidStuckFixPlugin.Log.LogWarning(message);
        }

        internal static void ResetState()
        {
            _recoveryScene = null;
            _nextRecovery = _nextWarning = 0f;
        }

        /// <summary>
        /// Clears throttle and remove-patch state only when it belongs to the scene being
        /// destroyed.
        /// </summary>
        internal static void AfterSceneDestroyed(ZNetScene __instance)
        {
            if (ReferenceEquals(_recoveryScene, __instance)) ResetState();
            ZNetSceneRemoveObjectsPatch.ForgetScene(__instance);
        }
    }
}
