/*
 * Lets ZNetScene.CreateDestroyObjects be skipped while the loaded scene is settled, and runs it
 * again when anything it depends on may have changed. Install first checks that the scene-update
 * methods carry no other patches. It then hooks sector and ZDO mutators with Invalidate, scene
 * teardown with Forget, and the driver with Before and Finish. Before compares the reference zone,
 * simulation distance, zone size and instance-dictionary version with the last settled snapshot,
 * and skips the original on a match within the audit interval. Finish marks the scene settled only
 * after a pass that saw no exception, no mutation and no removal, and in which every current
 * object was created.
 */
using HarmonyLib;
using HarmonyLib.Public.Patching;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace BlastedSwimmingTarredBugFix
{
    internal static class SceneIdleUpdates
    {
        /// <summary>
        /// Longest time, in seconds, that a settled scene is skipped before a full pass audits it
        /// again; e.g. settling at t=100.0 skips calls until t=100.25.
        /// </summary>
        private const float AuditInterval = 0.25f;
        private static bool _enabled;
        /// <summary>
        /// True only between a successful Finish and the next Invalidate; Before skips the original
        /// only while this holds.
        /// </summary>
        private static bool _settled;
        /// <summary>
        /// Set while a pass started by Before is running, so a nested CreateDestroyObjects call
        /// runs unskipped and its Invalidate spoils settling for the outer pass.
        /// </summary>
        private static bool _checking;
        /// <summary>
        /// Bumped by every Invalidate; Finish compares it with the value captured in Before, so a
        /// mutator hook firing during the pass blocks settling. Only equality is tested, so uint
        /// wraparound does not matter.
        /// </summary>
        private static uint _revision;
        private static float _auditAt;
        /// <summary>
        /// Snapshot of what the last pass saw; Before skips only when every one of these still
        /// matches, by value or by reference.
        /// </summary>
        private static float _zoneSize;
        private static ZNetScene _scene;
        private static ZDOMan _manager;
        private static ZoneSystem _zones;
        private static Vector2s _center;
        private static SimulationDistance _distance;
        private static int _registryVersion;

        internal static void Install(Harmony harmony)
        {
            // With a Null graphics device nothing is patched, so scene updates keep their normal
            // per-call behaviour.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            var scene = typeof(ZNetScene);
            var manager = typeof(ZDOMan);
            var zdoList = typeof(List<ZDO>);
            var driverMethod = RequireMethod(scene, nameof(ZNetScene.CreateDestroyObjects));
            // The PatchInfo objects are kept so that CanOwnStep can recheck their patch lists on
            // each call.
            _driver = driverMethod.ToPatchInfo();
            _remove = RequireMethod(scene, nameof(ZNetScene.RemoveObjects), zdoList, zdoList).ToPatchInfo();
            // These methods are called by the pass that gets skipped. They must carry no patch at
            // install time and on every skip, so no hook expecting to run per call is silently
            // bypassed.
            _plain = new[] { RequireMethod(manager, nameof(ZDOMan.FindSectorObjects), typeof(Vector2s),
                        typeof(SimulationDistance), zdoList, zdoList),
                    RequireMethod(manager, nameof(ZDOMan.FindObjects), typeof(Vector2s), zdoList,
                        typeof(HashSet<ZoneSystem.SectorIndex>)),
                    RequireMethod(manager, nameof(ZDOMan.FindDistantObjects), typeof(Vector2s), zdoList,
                        typeof(HashSet<ZoneSystem.SectorIndex>)),
                    RequireMethod(scene, nameof(ZNetScene.CreateObjects), zdoList, zdoList),
                    RequireMethod(scene, nameof(ZNetScene.CreateObjectsSorted), zdoList, typeof(int), typeof(int).MakeByRefType()),
                    RequireMethod(scene, nameof(ZNetScene.CreateDistantObjects), zdoList, typeof(int), typeof(int).MakeByRefType()),
                    RequireMethod(scene, nameof(ZNetScene.CreateObject), typeof(ZDO)),
                    RequireMethod(scene, nameof(ZNetScene.InLoadingScreen)),
                    RequireMethod(typeof(ZoneSystem), nameof(ZoneSystem.IsActiveAreaLoaded)),
                    RequireMethod(typeof(ZoneSystem), nameof(ZoneSystem.ZonesWithinRadius), typeof(Vector2s), typeof(Vector2s),
                        typeof(int), typeof(bool)),
                    RequireMethod(typeof(ZoneSystem), nameof(ZoneSystem.GetZone), typeof(Vector3)),
                    RequireMethod(typeof(ZNet), nameof(ZNet.GetReferencePosition)),
                    RequireMethod(typeof(ZNet), nameof(ZNet.GetSyncedSimulationDistance)),
                    RequireMethod(typeof(Player), nameof(Player.IsTeleporting))
                }.Select(m => m.ToPatchInfo()).ToArray();

            var removePrefix = AccessTools.DeclaredMethod(typeof(ZNetSceneRemoveObjectsPatch), nameof(ZNetSceneRemoveObjectsPatch.Prefix));
            // Installation requires an unpatched driver, exactly one RemoveObjects prefix that is
            // ZNetSceneRemoveObjectsPatch.Prefix, and no patch on any plain method; anything else
            // leaves behaviour untouched.
            if (Count(_driver) != 0 || Count(_remove) != 1 || _remove.prefixes.Length != 1 ||
                _remove.prefixes[0].PatchMethod != removePrefix || _plain.Any(p => Count(p) != 0))
            {
                LiquidStuckFixPlugin.Log.LogInfo("Settled scene updates deferred to existing scene hooks.");
                return;
            }
            _cleanup = _remove.prefixes[0];
            var instanceType = typeof(Dictionary<ZDO, ZNetView>);
            // Dictionary's internal modification counter changes on adds and removals, which lets
            // registry changes be detected without copying. Its field name differs between
            // runtimes, so both spellings are tried.
            var versionField = AccessTools.DeclaredField(instanceType, "_version")
                ?? AccessTools.DeclaredField(instanceType, "version");
            if (versionField?.FieldType != typeof(int)) throw new MissingFieldException(instanceType.FullName, "version");
            _version = AccessTools.FieldRefAccess<Dictionary<ZDO, ZNetView>, int>(versionField);
            var sector = typeof(ZoneSystem.SectorIndex);
            // Methods that change sector membership, a ZDO's Created or Distant state, ZDO data,
            // or a view's binding all get Invalidate as a prefix, so such changes end the settled
            // state.
            var mutators = new[] { RequireMethod(manager, "AddToSector", typeof(ZDO), sector),
                RequireMethod(manager, "InitialAddToSector", typeof(ZDO), sector),
                RequireMethod(manager, "RemoveFromSector", typeof(ZDO), sector), RequireMethod(manager, "ResetSectorArray"),
                RequireMethod(typeof(ZDO), "set_Created", typeof(bool)), RequireMethod(typeof(ZDO), "set_Distant", typeof(bool)),
                RequireMethod(typeof(ZDO), nameof(ZDO.SetDistant), typeof(bool)),
                RequireMethod(typeof(ZDO), nameof(ZDO.Deserialize), typeof(ZPackage)),
                RequireMethod(typeof(ZNetView), "ResetZDO"), RequireMethod(typeof(ZNetView), "OnDestroy") };
            try
            {
                var wake = new HarmonyMethod(typeof(SceneIdleUpdates), nameof(Invalidate));
                foreach (var method in mutators) harmony.Patch(method, prefix: wake);
                // Each wake prefix is remembered as its Patch object, so CanOwnStep can tell when
                // one has been removed.
                _wakeHooks = mutators.Select(m =>
                {
                    var patch = m.ToPatchInfo();
                    return (patch, patch.prefixes.Single(p => p.owner == harmony.Id));
                }).ToArray();

                var forget = new HarmonyMethod(typeof(SceneIdleUpdates), nameof(Forget));
                harmony.Patch(RequireMethod(scene, nameof(ZNetScene.Shutdown)), prefix: forget);
                harmony.Patch(RequireMethod(scene, nameof(ZNetScene.OnDestroy)), prefix: forget);

                // Priority.Last puts Before after other prefixes, so __runOriginal already
                // reflects their decision.
                harmony.Patch(driverMethod,
                    prefix: new HarmonyMethod(typeof(SceneIdleUpdates), nameof(Before)) { priority = Priority.Last },
                    finalizer: new HarmonyMethod(typeof(SceneIdleUpdates), nameof(Finish)) { priority = Priority.Last });
                _before = _driver.prefixes.Single(p => p.owner == harmony.Id);
                _after = _driver.finalizers.Single(p => p.owner == harmony.Id);
                _enabled = true;
                LiquidStuckFixPlugin.Log.LogInfo("Installed settled scene creation and cleanup skip.");
            }
            catch
            {
                // A failure after patching began rolls back every patch made under this Harmony
                // ID, then the exception is rethrown.
                Stop();
                harmony.UnpatchSelf();
                throw;
            }
        }

        /// <summary>
        /// Total number of patches of every kind on one method.
        /// </summary>
        private static int Count(PatchInfo p) =>
            p.prefixes.Length + p.postfixes.Length + p.transpilers.Length +
            p.finalizers.Length + p.ilmanipulators.Length;

        // another owner between our two slots could otherwise be skipped permanently
        private static bool CanOwnStep()
        {
            // Ownership requires exactly Before and Finish on the driver, exactly the captured
            // cleanup prefix on RemoveObjects, no patch on any plain method, and every wake hook
            // still installed; patches are compared by reference.
            if (Count(_driver) != 2 || _driver.prefixes.Length != 1 || _driver.finalizers.Length != 1 ||
                !ReferenceEquals(_driver.prefixes[0], _before) ||
                !ReferenceEquals(_driver.finalizers[0], _after) ||
                Count(_remove) != 1 || _remove.prefixes.Length != 1 ||
                !ReferenceEquals(_remove.prefixes[0], _cleanup) || _plain.Any(p => Count(p) != 0))
            {
                return false;
            }
            foreach (var hook in _wakeHooks)
            {
                if (Array.IndexOf(hook.Item1.prefixes, hook.Item2) < 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Also the prefix on every mutator, so any such change stops both the skipping and the
        /// settling of a pass already under way.
        /// </summary>
        private static void Invalidate()
        {
            _settled = false;
            _revision++;
        }

        /// <summary>
        /// Prefix on scene Shutdown and OnDestroy; dropping the cached references makes the next
        /// Before miss the snapshot and run a full pass.
        /// </summary>
        private static void Forget()
        {
            Invalidate();
            _scene = null;
            _manager = null;
            _zones = null;
        }

        /// <summary>
        /// Disables skipping; the emptied arrays drop the stale patch references.
        /// </summary>
        internal static void Stop()
        {
            _enabled = _checking = false;
            Forget();
            _plain = Array.Empty<PatchInfo>();
            _wakeHooks = Array.Empty<(PatchInfo, Patch)>();
        }

        /// <summary>
        /// Prefix on CreateDestroyObjects; returning false skips the original. A default __state
        /// has Run false, which tells Finish to ignore the call.
        /// </summary>
        private static bool Before(ZNetScene __instance, Dictionary<ZDO, ZNetView> ___m_instances,
            bool __runOriginal, out (bool Run, uint Revision, uint CleanPasses) __state)
        {
            __state = default;
            var net = ZNet.instance; var zones = ZoneSystem.instance;
            var player = Player.m_localPlayer; var manager = ZDOMan.instance;
            // Any unusual condition invalidates and runs the original: disabled, nested call,
            // another prefix already skipping, a scene other than the singleton, missing net,
            // zones, manager or player, teleporting, or a foreign patch.
            if (!_enabled || _checking || !__runOriginal || !ReferenceEquals(__instance, ZNetScene.instance) ||
                !net || !zones || manager == null || !player || player.IsTeleporting() || !CanOwnStep())
            {
                Invalidate();
                return true;
            }

            var center = ZoneSystem.GetZone(net.GetReferencePosition());
            var distance = net.GetSyncedSimulationDistance();
            var zoneSize = zones.m_zoneSize;
            var registryVersion = _version.Invoke(___m_instances);
            // Skip only if every input matches and the audit deadline has not passed; e.g. with
            // _auditAt 100.25, a call at 100.10 with the same zone and registry version returns
            // false.
            if (_settled && ReferenceEquals(_scene, __instance) && ReferenceEquals(_manager, manager) &&
                ReferenceEquals(_zones, zones) && _center == center && _distance.Equals(distance) &&
                _zoneSize == zoneSize && _registryVersion == registryVersion && Time.realtimeSinceStartup < _auditAt)
            {
                return false; // settled
            }

            // Invalidating before recording makes the revision captured in __state fresh, and the
            // new snapshot is not trusted until Finish settles it.
            Invalidate();
            _scene = __instance; _manager = manager; _zones = zones;
            _center = center; _distance = distance; _zoneSize = zoneSize;
            _registryVersion = registryVersion;
            _checking = true;
            // CleanPasses is captured so Finish can check that RemoveObjects counted exactly one
            // clean pass inside this call.
            __state = (true, _revision, ZNetSceneRemoveObjectsPatch.CleanPasses);
            return true;
        }

        /// <summary>
        /// Finalizer: returning the exception rethrows it, and returning null ends the call
        /// normally.
        /// </summary>
        private static Exception Finish(Exception __exception,
            (bool Run, uint Revision, uint CleanPasses) __state,
            Dictionary<ZDO, ZNetView> ___m_instances,
            List<ZDO> ___m_tempCurrentObjects, List<ZDO> ___m_tempCurrentDistantObjects)
        {
            if (!__state.Run) return __exception;
            _checking = false;
            // Settling is refused after an exception, any Invalidate, a registry change, or a
            // CleanPasses change other than plus one. For example, 7 before and 8 after passes,
            // while 7 after means RemoveObjects removed something or did not run; uint addition
            // also accepts 4294967295 then 0.
            if (__exception != null || _revision != __state.Revision ||
                ZNetSceneRemoveObjectsPatch.CleanPasses != __state.CleanPasses + 1u ||
                _registryVersion != _version.Invoke(___m_instances))
            {
                return __exception;
            }
            // A current near or distant ZDO that is null or not yet created means creation is
            // still pending, so the next call must run.
            foreach (var zdo in ___m_tempCurrentObjects)
            {
                if (zdo == null || !zdo.Created) return null;
            }
            foreach (var zdo in ___m_tempCurrentDistantObjects)
            {
                if (zdo == null || !zdo.Created) return null;
            }
            // An unloaded active area keeps the scene unsettled, so full passes continue while
            // zones load.
            if (!_zones || !_zones.IsActiveAreaLoaded()) return null;
            _auditAt = Time.realtimeSinceStartup + AuditInterval;
            _settled = true;
            return null;
        }
        private static AccessTools.FieldRef<Dictionary<ZDO, ZNetView>, int> _version;
        /// <summary>
        /// Methods that must carry no patch while skipping is enabled; Stop empties this array.
        /// </summary>
        private static PatchInfo[] _plain = Array.Empty<PatchInfo>();
        /// <summary>
        /// Each mutator's PatchInfo paired with the Invalidate patch installed on it.
        /// </summary>
        private static (PatchInfo, Patch)[] _wakeHooks = Array.Empty<(PatchInfo, Patch)>();
        private static PatchInfo _driver, _remove;
        /// <summary>
        /// Patches compared by reference in CanOwnStep: this class's prefix and finalizer, and the
        /// single RemoveObjects prefix.
        /// </summary>
        private static Patch _before, _after, _cleanup;

        /// <summary>
        /// Resolves a method declared on the type with exactly these parameter types, or throws so
        /// Install fails instead of patching a missing member.
        /// </summary>
        internal static MethodInfo RequireMethod(Type type, string name, params Type[] args) =>
            AccessTools.DeclaredMethod(type, name, args) ??
            throw new MissingMethodException(type.FullName, name);
   }
}
