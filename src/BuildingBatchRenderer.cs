/*
 * Merges compatible static building meshes into batched groups, organised by 32-unit world cells,
 * and keeps those groups valid as the world changes. Each LateUpdate decides from the config
 * setting, or from a running benchmark, whether merging is wanted. A change of that wish or of the
 * scene tears the session down and starts a new one, which installs Harmony hooks on WearNTear and
 * material code, queues every existing piece and tracks new ones. Each Frame spends about 2 ms
 * tracking queued pieces and advancing resumable cell rebuilds, then audits a rotating slice of
 * merged sources and LOD layouts. Groups that fail the audit are released and their cells
 * rescheduled. Hook callbacks reach the live instance through the static _listener, and any
 * exception escaping LateUpdate ends the benchmark and stops the session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using HarmonyLib.Public.Patching;
using UnityEngine;
using UnityEngine.Rendering;
using UnityCamera = UnityEngine.Camera;

namespace BlastedSwimmingTarredBugFix
{
    /// <summary>
    /// The high order value places this LateUpdate after scripts with lower order values in the
    /// same frame.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    internal sealed class BuildingBatchRenderer : MonoBehaviour
    {
        /// <summary>
        /// Cohorts whose units hold fewer stage-0 renderers than this in total are left native, and
        /// a chunk of a single unit below this count is never built.
        /// </summary>
        internal const int MinimumSlots = 8;
        /// <summary>
        /// Caps both a single unit's summed vertexCount × subMeshCount and the running total packed
        /// into one chunk in Build.
        /// </summary>
        private const int MaxVertices = 65535;
        private const int MergeChecksPerFrame = 256;
        /// <summary>
        /// Per-frame audit slot count with up to 1024 merged sources; above that it is the upper
        /// clamp. It is also the camera wake budget per frame.
        /// </summary>
        internal const int WakeSlotsPerFrame = 256;
        /// <summary>
        /// With more than 1024 merged sources, audit slots per frame are ceil(sources × min(dt, 1)
        /// / 0.25), clamped to 32..256. Example: 2000 sources at dt 1/60 give 133.3, rounded up to
        /// 134; 4000 sources give 267, clamped to 256.
        /// </summary>
        private const float LargeSceneSweepSeconds = 0.25f;
        /// <summary>
        /// In cells that have proxy-drawing groups, groups not drawing their proxy validate only
        /// every 4th global source index, or every 32nd when the group is RestingClose.
        /// </summary>
        private const int NativeSourceAuditStride = 4;
        /// <summary>
        /// Also the lower clamp for audit slots, and the modulus that cycles _nativeAuditPhase
        /// after each full sweep.
        /// </summary>
        private const int CloseSourceAuditStride = 32;
        /// <summary>
        /// LOD layout indices checked per frame in cells that have proxy-drawing groups;
        /// _lodAuditOffset advances by this amount each frame.
        /// </summary>
        private const int LodChecksPerFrame = 8;
        private ConfigEntry<bool> _setting;
        private ConfigEntry<bool> _benchmarkSetting;
        /// <summary>
        /// True only when the last Frame did no tracking or build work and left nothing scheduled.
        /// Benchmark frames are recorded only after such a frame.
        /// </summary>
        private bool _settledLastFrame;
        private BuildingBatchBenchmark _benchmark;
        private BuildingBatchSurvey _survey;
        private ZNetScene _scene;
        /// <summary>
        /// The merge wish that the current session was set up for. LateUpdate compares it with
        /// WantsMerge to detect a toggle.
        /// </summary>
        private bool _requested;
        /// <summary>
        /// True between a successful StartSession and StopSession, while the hooks are installed.
        /// </summary>
        private bool _active;
        private HarmonyLib.Harmony _hooks;
        /// <summary>
        /// Route from the static Harmony callbacks to the live instance. StartSession sets it, and
        /// StopSession clears it only if it still points here.
        /// </summary>
        private static BuildingBatchRenderer _listener;
        /// <summary>
        /// Number of registered groups with RequiresDryIntact. WeatherUpdated exits early while it
        /// is zero.
        /// </summary>
        private int _dryOnlyGroups;
        /// <summary>
        /// Cached primary-camera view from the last ApplyCameraRange. It is reset to null whenever
        /// a group is registered or released, so the next cull re-applies ranges.
        /// </summary>
        private UnityCamera _restingCamera;
        private Vector3 _restingCameraPosition;
        private float _restingCameraFactor;
        private Matrix4x4 _restingCullingMatrix;
        private bool _allCameraGroupsResting;
        /// <summary>
        /// Bitwise OR of the layers of every source in camera-range groups. Cameras whose culling
        /// mask misses all of them are ignored. It resets to 0 only when the last camera group
        /// leaves.
        /// </summary>
        private int _cameraLayers;
        /// <summary>
        /// Frame number the camera stack belongs to. The first cull of a new frame empties the
        /// stack, dropping cameras whose post-render never arrived.
        /// </summary>
        private int _cameraFrame;
        /// <summary>
        /// Shared by reference across all camera groups in one frame: -1 with up to 1024 merged
        /// sources, otherwise WakeSlotsPerFrame.
        /// </summary>
        private int _wakeBudget;
        private MaterialPropertyBlock _overrideScratch;
        /// <summary>
        /// Per-frame counters from Frame: sources in proxy-drawing groups, proxy renderers, and
        /// source slots validated.
        /// </summary>
        private int _drawn;
        private int _nativeBatches;
        private int _checkedSlots;
        /// <summary>
        /// Start of the rolling audit window in one global source numbering that runs through every
        /// cell's groups in enumeration order.
        /// </summary>
        private int _auditOffset;
        private int _lodAuditOffset;
        /// <summary>
        /// Shifts which residue of the stride is validated. It advances after each full sweep, so
        /// every source is eventually checked in strided groups.
        /// </summary>
        private int _nativeAuditPhase;
        private double _lastWorkMs;
        private double _lastValidationMs;
        private long _meshEventTicks;
        private double _lastMeshEventMs;
        /// <summary>
        /// Set only while benchmarking with merging wanted. Otherwise StartEventTimer returns 0 and
        /// hook callbacks skip timing.
        /// </summary>
        private bool _timeMeshEvents;
        /// <summary>
        /// Whether the rebuild summary has been logged since the last rebuild was scheduled.
        /// </summary>
        private bool _reported;
        private double _maxCellMs;
        private double _maxSliceMs;
        private int _builtCells;
        /// <summary>
        /// Plugin ids checked by OtherRendererOwner. When any of them is loaded, the session and
        /// the benchmark stay off.
        /// </summary>
        private static readonly string[] OtherOwners =
        {
            "kg.BatchRenderer", "com.Fire.FiresEasyBakeMeshes", "MidnightsFX.ValheimCommunityPatch",
            "com.chase.valheimenhancededition", "com.chase.perfmod", "com.pup.instancecombiner.safe",
            "valheim.buildpieceprofiler", "ru.ivest.farlands"
        };

        /// <summary>
        /// Must run before LateUpdate does anything, because LateUpdate returns while either
        /// setting is still null.
        /// </summary>
        internal void Configure(ConfigFile config)
        {
            _setting = config.Bind("Client rendering", "Building render mode", true,
                "Merge compatible static building meshes on this client. Wood grain and stone color may vary on merged pieces.");
            _benchmarkSetting = config.Bind("Client rendering", "Building render benchmark", false,
                "Run one Off/On/Off comparison in a loaded world. Close settings and keep the same view. Results go to LogOutput.log. Uncheck to cancel. Clears automatically when finished.");
            _survey = new BuildingBatchSurvey(this);
        }

        /// <summary>
        /// Refuses when another building renderer is loaded, clearing the setting so the next
        /// LateUpdate does not try again. The run captures the scene and player, and LateUpdate
        /// cancels it if either changes.
        /// </summary>
        private void StartBenchmark(ZNetScene scene, Player player)
        {
            var owner = OtherRendererOwner();
            if (owner != null)
            {
                BuildingBatchBenchmark.Report("unavailable: " + owner + " handles building rendering.");
                _benchmarkSetting.Value = false;
                return;
            }

            _benchmark = new BuildingBatchBenchmark(scene, player);
            BuildingBatchBenchmark.Report("started. Surveying structures before the Off/On/Off comparison. Close settings and keep the same view.");
        }
        /// <summary>
        /// A null reason means the comparison completed. Any other reason is logged as a
        /// cancellation. _benchmark is cleared first, so a repeat call returns at once and
        /// WantsMerge falls back to the setting.
        /// </summary>
        private void EndBenchmark(string reason)
        {
            BuildingBatchBenchmark run = _benchmark;
            if (run == null) return;
            _benchmark = null;
            _survey?.CancelBenchmark();
            run.Dispose();
            _benchmarkSetting.Value = false;
            if (reason != null)
                BuildingBatchBenchmark.Report("cancelled: " + reason + ". Returning to configured rendering settings.");
            run.NotifyFinished(reason == null);
        }

        /// <summary>
        /// SurveyStarted stops LateUpdate from starting the survey twice. The callback ignores
        /// results once _benchmark is no longer this run, so a cancelled run cannot start timing.
        /// </summary>
        private void StartBenchmarkSurvey(BuildingBatchBenchmark run)
        {
            run.SurveyStarted = true;
            if (_survey.TryStartBenchmark(success =>
            {
                if (_benchmark != run) return;
                if (!success) EndBenchmark("survey interrupted");
                else run.BeginTiming();
            })) return;
            EndBenchmark("could not start the building survey");
        }

        /// <summary>
        /// True only while a session is active with hooks installed.
        /// </summary>
        internal static bool IsMerging => _listener?._active ?? false;

        internal bool IsBenchmarking => _benchmark != null;

        /// <summary>
        /// A running benchmark's own wish overrides the setting. With neither present the answer is
        /// false.
        /// </summary>
        private bool WantsMerge => _benchmark?.WantsMerge ?? _setting?.Value ?? false;

        /// <summary>
        /// Steps run in this order: benchmark lifecycle, recording of the previous frame's numbers,
        /// session restart on any change, then this frame's Frame and survey start.
        /// </summary>
        private void LateUpdate()
        {
            // Nothing runs until Configure has bound both settings.
            if (_setting == null || _benchmarkSetting == null) return;
            // Fast exit when merging is off, nothing is left to tear down, and no benchmark is set
            // or running.
            if (!_setting.Value && !_requested && !_benchmarkSetting.Value && !IsBenchmarking) return;
            Player player = Player.m_localPlayer;
            // A scene counts only when a local player exists, so leaving the world reads as a
            // scene change.
            ZNetScene scene = player ? ZNetScene.instance : null;
            try
            {
                if (_benchmark != null)
                {
                    if (!_benchmarkSetting.Value) EndBenchmark("disabled in settings");
                    else if (!scene || !player || scene != _benchmark.Scene || player != _benchmark.Player)
                        EndBenchmark("local world or player changed");
                }
                else if (_benchmarkSetting.Value && scene && player) StartBenchmark(scene, player);
                bool wantsMerge = WantsMerge;
                ZNetScene activeScene = wantsMerge ? scene : null;
                BuildingBatchBenchmark run = _benchmark;
                // The numbers from the last Frame are recorded only while the merge state that
                // produced them is still in force, that is, when no restart is about to happen.
                if (run != null && run.Stage != BuildingBatchBenchmark.Phase.Survey && wantsMerge == _requested && activeScene == _scene)
                    ObservePreviousFrame(run);
                // Recomputed because ObservePreviousFrame may have just ended the benchmark, which
                // changes WantsMerge.
                wantsMerge = WantsMerge;
                activeScene = wantsMerge ? scene : null;
                _timeMeshEvents = IsBenchmarking && wantsMerge;
                // Any change of wish or scene discards all groups and hooks before a fresh session
                // starts.
                if (_requested != wantsMerge || activeScene != _scene)
                {
                    StopSession();
                    _requested = wantsMerge;
                    _scene = activeScene;
                    _reason = "";
                    if (wantsMerge && activeScene) StartSession();
                }
                if (_active) Frame();
                run = _benchmark;
                // The survey starts once, and only while no session is active.
                if (run != null && run.Stage == BuildingBatchBenchmark.Phase.Survey && !run.SurveyStarted && !_active) StartBenchmarkSurvey(run);
                else if (_benchmark != null && wantsMerge && !_active) EndBenchmark(_reason);
            }
            catch (Exception ex)
            {
                DisableAfterRenderFailure(ex);
            }
        }

        /// <summary>
        /// _requested and _scene are left unchanged, so LateUpdate sees no change and does not
        /// restart the session until the wish or the world changes.
        /// </summary>
        private void DisableAfterRenderFailure(Exception ex)
        {
            EndBenchmark(ex.Message);
            StopSession();
            _reason = "Disabled for this mode/world following a render failure: " + ex.Message;
            LiquidStuckFixPlugin.Log.LogWarning(_reason);
        }

        /// <summary>
        /// Lets material code outside this class trigger the same teardown.
        /// </summary>
        internal static void FailMaterialTransition(Exception ex) => _listener?.DisableAfterRenderFailure(ex);

        /// <summary>
        /// The measurement window resets while the game is unfocused, paused, or showing the
        /// console, menu or text input. It also resets when the actual merge state differs from the
        /// run's wish, or while merging with unsettled work or queued pieces.
        /// </summary>
        private void ObservePreviousFrame(BuildingBatchBenchmark run)
        {
            if (!Application.isFocused || Time.timeScale <= 0f || Console.IsVisible() || Menu.IsVisible() ||
                TextInput.IsVisible() || run.WantsMerge != _active || _active && (!_settledLastFrame || _pending.Count != 0))
            {
                run.ResetWindow();
                return;
            }

            // RecordFrame returns true once its snapshot is complete, which ends the run as a
            // success.
            bool snapshotReady = run.RecordFrame(Time.unscaledDeltaTime, _lastWorkMs, _drawn, _lastValidationMs, _checkedSlots, _nativeBatches, _lastMeshEventMs);
            if (snapshotReady) EndBenchmark(null);
        }

        /// <summary>
        /// Exact case-insensitive match against the list, or a prefix match for one id family.
        /// Returns the first loaded id found, otherwise null.
        /// </summary>
        private static string OtherRendererOwner()
        {
            foreach (string id in Chainloader.PluginInfos.Keys)
                if (OtherOwners.Contains(id, StringComparer.OrdinalIgnoreCase) ||
                    id.StartsWith("com.Skarif.ValheimPerformanceOverhaul", StringComparison.OrdinalIgnoreCase))
                    return id;
            return null;
        }

        private void StartSession()
        {
            // On a conflict the reason is stored and _active stays false. LateUpdate then ends any
            // benchmark with that reason.
            if (OtherRendererOwner() is { } owner)
            {
                _reason = "Building renderer ownership reserved for installed plugin " + owner + ".";
                LiquidStuckFixPlugin.Log.LogInfo(_reason);
                return;
            }
            // _hooks is assigned before any patch, so if a later patch throws, StopSession still
            // unpatches what was already installed.
            _hooks = new HarmonyLib.Harmony("zenritor.blastedswimmingtarredbugfix.ClientBuildingRendering");
            _hooks.Patch(
                AccessTools.DeclaredMethod(typeof(WearNTear), "Start"),
                postfix: new HarmonyLib.HarmonyMethod(typeof(BuildingBatchRenderer), nameof(Started)));
            _hooks.Patch(
                AccessTools.DeclaredMethod(typeof(WearNTear), "OnDestroy"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(BuildingBatchRenderer), nameof(Destroying)));
            InstallMeshHooks(_hooks);
            _listener = this;
            // Existing pieces are queued rather than tracked here; Frame tracks them under its
            // time budget.
            foreach (WearNTear wear in WearNTear.GetAllInstances()) _pending.Enqueue(wear);
            _active = true;
        }

        /// <summary>
        /// Postfix on WearNTear.Start: new pieces wait in the queue, and Track later filters out
        /// duplicates and pieces it cannot use.
        /// </summary>
        private static void Started(WearNTear __instance) => _listener?._pending.Enqueue(__instance);

        private static void Destroying(WearNTear __instance) => _listener?.Forget(__instance);

        /// <summary>
        /// One WeatherUpdated postfix serves both UpdateSnowVisual and UpdateWear. The snow-visual
        /// patch record is found by owner id and method and handed to
        /// PieceSnowMaterialOptimization; Single throws unless exactly one record matches.
        /// </summary>
        private static void InstallMeshHooks(HarmonyLib.Harmony hooks)
        {
            Type owner = typeof(BuildingBatchRenderer);
            var weather = new HarmonyLib.HarmonyMethod(owner, nameof(WeatherUpdated));
            MethodInfo snowVisual = AccessTools.DeclaredMethod(typeof(WearNTear), "UpdateSnowVisual");
            hooks.Patch(snowVisual, postfix: weather);
            PieceSnowMaterialOptimization.MeshWeatherObserver = PatchManager.ToPatchInfo(snowVisual).postfixes
                .Single(p => p.owner == hooks.Id && p.PatchMethod == weather.method);
            hooks.Patch(AccessTools.DeclaredMethod(typeof(WearNTear), "UpdateWear", new[] { typeof(float) }), postfix: weather);
            hooks.Patch(
                AccessTools.DeclaredMethod(typeof(WearNTear), "SetHealthVisual", new[] { typeof(float), typeof(bool) }),
                postfix: new HarmonyLib.HarmonyMethod(owner, nameof(HealthFinished)));
            hooks.Patch(
                AccessTools.DeclaredMethod(typeof(WearNTear), "RPC_CreateFragments", new[] { typeof(long) }),
                prefix: new HarmonyLib.HarmonyMethod(owner, nameof(BeforeFragments)));
            BuildingFragmentVisibility.Install(hooks);
            Type container = AccessTools.Inner(typeof(MaterialMan), "PropertyContainer");
            // MaterialApplied receives this field through Harmony's ___ injection, so a missing
            // field or a different field type stops the session here.
            if (AccessTools.DeclaredField(container, "m_assignedRenderers")?.FieldType != typeof(List<Renderer>))
                throw new MissingFieldException("MaterialMan.PropertyContainer", "m_assignedRenderers");
            MethodInfo update = AccessTools.DeclaredMethod(container, "UpdateBlock");
            // The override patches go onto UpdateBlock before the MaterialApplied postfix is added
            // to the same method.
            BuildingMaterialOverrides.Install(hooks, update);
            hooks.Patch(update, postfix: new HarmonyLib.HarmonyMethod(owner, nameof(MaterialApplied)));
        }
        /// <summary>
        /// After SetHealthVisual the piece's active body may switch. When it is no longer the
        /// object recorded in _membership, the record is updated and the piece's groups are
        /// dropped.
        /// </summary>
        private static void HealthFinished(WearNTear __instance)
        {
            BuildingBatchRenderer listener = _listener;
            if (listener == null) return;
            long start = listener.StartEventTimer();
            if (listener._membership.TryGetValue(__instance, out var membership))
            {
                GameObject body = BuildingRenderSelection.ActiveBody(__instance);
                if (!ReferenceEquals(body, membership.Owner))
                {
                    listener._membership[__instance] = (membership.Cell, body);
                    listener.InvalidatePiece(membership.Cell, __instance);
                }
            }
            listener.FinishEventTimer(start);
        }
        /// <summary>
        /// Prefix: the piece's merged groups are dropped before RPC_CreateFragments runs.
        /// </summary>
        private static void BeforeFragments(WearNTear __instance) => _listener?.InvalidatePiece(__instance);

        /// <summary>
        /// Invalidates the nearest WearNTear above owner and every WearNTear in owner's subtree,
        /// inactive ones included. The GameObject check skips the parent result when it is owner's
        /// own piece, since the subtree search already covers it. The scratch list is emptied for
        /// the next call.
        /// </summary>
        internal static void MaterialsChanging(Component owner)
        {
            BuildingBatchRenderer listener = _listener;
            if (listener == null) return;
            WearNTear rootPiece = owner.GetComponentInParent<WearNTear>(true);
            if (rootPiece && rootPiece.gameObject != owner.gameObject) listener.InvalidatePiece(rootPiece);
            owner.GetComponentsInChildren(true, listener._materialSubtree);
            foreach (WearNTear wear in listener._materialSubtree) listener.InvalidatePiece(wear);
            listener._materialSubtree.Clear();
        }

        /// <summary>
        /// A piece is affected if it or the scene prefab of its ZDO has a component of the given
        /// type. Tracked pieces lose their groups; untracked ones are queued so Track can consider
        /// them again.
        /// </summary>
        internal static void MaterialModifierRegistrationChanged(System.Type type)
        {
            BuildingBatchRenderer listener = _listener;
            if (listener == null || !listener._scene) return;
            foreach (WearNTear wear in WearNTear.GetAllInstances())
            {
                if (!wear || !wear.TryGetComponent(out ZNetView view) ||
                    !BuildingRenderSelection.IsWorldView(view, listener._scene)) continue;
                if (!wear.TryGetComponent(type, out _) &&
                    (!listener._scene.GetPrefab(view.GetZDO().GetPrefab()) ||
                     !listener._scene.GetPrefab(view.GetZDO().GetPrefab()).TryGetComponent(type, out _))) continue;
                if (listener._membership.TryGetValue(wear, out var membership))
                    listener.InvalidatePiece(membership.Cell, wear);
                else listener._pending.Enqueue(wear);
            }
        }
        /// <summary>
        /// Only groups that require the dry, intact state are touched. IsDryIntact is read once, at
        /// the first such group; if the piece still qualifies nothing changes, otherwise every such
        /// group of the piece is removed. The loop runs backwards so RemoveAt on the piece's list
        /// keeps the indices valid.
        /// </summary>
        private static void WeatherUpdated(WearNTear __instance)
        {
            BuildingBatchRenderer listener = _listener;
            if (listener == null || listener._dryOnlyGroups == 0 ||
                !listener._membership.TryGetValue(__instance, out var membership) ||
                !membership.Cell.ByPiece.TryGetValue(__instance, out List<BuildingRenderGroup> groups)) return;
            Cell cell = membership.Cell;
            long start = listener.StartEventTimer();
            bool changed = false;
            for (int i = groups.Count - 1; i >= 0; i--)
                if (groups[i].RequiresDryIntact)
                {
                    if (!changed && BuildingRenderSelection.IsDryIntact(__instance)) break;
                    listener.RemoveGroup(cell, groups[i]);
                    groups.RemoveAt(i);
                    changed = true;
                }
            if (changed) listener.ScheduleRebuild(cell);
            listener.FinishEventTimer(start);
        }

        /// <summary>
        /// Pieces that are not tracked are ignored, but the timer still runs.
        /// </summary>
        private void InvalidatePiece(WearNTear wear)
        {
            long start = StartEventTimer();
            if (_membership.TryGetValue(wear, out var membership)) InvalidatePiece(membership.Cell, wear);
            FinishEventTimer(start);
        }

        /// <summary>
        /// For each renderer that is a merged source, a destroyed renderer or one whose properties
        /// no longer match what its group expects removes the group and reschedules the cell.
        /// Further sources of an already removed group fall through RemoveGroup unchanged.
        /// </summary>
        private static void MaterialApplied(List<Renderer> ___m_assignedRenderers)
        {
            BuildingBatchRenderer listener = _listener;
            if (listener == null || listener._mergedOwners.Count == 0) return;
            long start = listener.StartEventTimer();
            foreach (Renderer renderer in ___m_assignedRenderers)
            {
                // ReferenceEquals skips true nulls before the dictionary lookup; Unity's bool test
                // then catches destroyed renderers.
                if (ReferenceEquals(renderer, null) || !listener._mergedOwners.TryGetValue(renderer, out var owner)) continue;
                if (!renderer || !owner.Group.PropertiesMatch(owner.Source))
                {
                    listener.RemoveGroup(owner.Cell, owner.Group);
                    listener.ScheduleRebuild(owner.Cell);
                }
            }
            listener.FinishEventTimer(start);
        }

        /// <summary>
        /// A zero return marks "not timed", which FinishEventTimer skips.
        /// </summary>
        private long StartEventTimer()
        {
            return _timeMeshEvents ? Stopwatch.GetTimestamp() : 0;
        }
        private void FinishEventTimer(long start)
        {
            if (start != 0) _meshEventTicks += Stopwatch.GetTimestamp() - start;
        }

        /// <summary>
        /// Undoes RegisterGroup's counters and maps but leaves cell.Groups to the caller. Camera
        /// callbacks are unhooked when the last camera group leaves. A _mergedOwners entry is
        /// removed only while it still points at this group, so a newer group's mapping for the
        /// same renderer survives.
        /// </summary>
        private void ReleaseGroup(Cell cell, BuildingRenderGroup group)
        {
            _restingCamera = null;
            if (group.RequiresDryIntact) _dryOnlyGroups--;
            if (group.DrawingProxy) cell.DrawingGroups--;
            cell.SourceCount -= group.SourceCount;
            cell.LodCount -= group.OriginalLodCount;
            if (group.NeedsCameraRange && _cameraGroups.Remove((cell, group)) && _cameraGroups.Count == 0)
            {
                UnityCamera.onPreCull -= BeforeCameraCull;
                UnityCamera.onPostRender -= AfterCameraRender;
                _renderingCameras.Clear();
                _cameraLayers = 0;
            }
            for (int i = 0; i < group.SourceCount; i++)
            {
                MeshRenderer source = group.Source(i);
                if (_mergedOwners.TryGetValue(source, out var owner) && ReferenceEquals(owner.Group, group))
                    _mergedOwners.Remove(source);
            }
            group.Dispose();
        }

        /// <summary>
        /// A stack handles cameras that render while another camera is mid-render.
        /// </summary>
        private void BeforeCameraCull(UnityCamera camera)
        {
            if ((camera.cullingMask & _cameraLayers) == 0) return;
            if (_cameraFrame != Time.frameCount) { _cameraFrame = Time.frameCount; _renderingCameras.Clear(); }
            _renderingCameras.Push(camera);
            ApplyCameraRange(camera);
        }

        /// <summary>
        /// Pops only when the top of the stack matches. The outer camera's range is then
        /// re-applied, so groups are set for the camera still rendering.
        /// </summary>
        private void AfterCameraRender(UnityCamera camera)
        {
            if (_renderingCameras.Count == 0 || _renderingCameras.Peek() != camera) return;
            _renderingCameras.Pop();
            if (_renderingCameras.Count != 0) ApplyCameraRange(_renderingCameras.Peek());
        }

        /// <summary>
        /// Only game cameras that are mono and perspective, with maximumLODLevel 0 and valid
        /// culling parameters, get a position. Others pass a zero position and factor 0. The factor
        /// is lodBias / (2·tan(fov/2)): a 60° fov with lodBias 1 gives 1 / (2 × 0.5774) ≈ 0.866.
        /// </summary>
        private void ApplyCameraRange(UnityCamera camera)
        {
            Vector3 position = Vector3.zero;
            float factor = 0f;
            Matrix4x4 clipToWorld = default;
            bool hasProjection = false;
            if (camera.cameraType == CameraType.Game && !camera.stereoEnabled && !camera.orthographic &&
                QualitySettings.maximumLODLevel == 0 && camera.TryGetCullingParameters(out var parameters))
            {
                LODParameters lod = parameters.lodParameters;
                position = lod.cameraPosition;
                if (!lod.isOrthographic && lod.fieldOfView > 0f && lod.fieldOfView < 180f)
                {
                    factor = QualitySettings.lodBias / (2f * Mathf.Tan(lod.fieldOfView * Mathf.Deg2Rad * .5f));
                    clipToWorld = parameters.cullingMatrix;
                }
            }
            // Only the outermost camera's view is cached. Nested cameras always re-apply ranges
            // and never count as resting.
            bool primary = _renderingCameras.Count == 1;
            bool sameView = primary && camera == _restingCamera && factor == _restingCameraFactor &&
                position.Equals(_restingCameraPosition) &&
                clipToWorld.Equals(_restingCullingMatrix);
            if (sameView && _allCameraGroupsResting) return;
            _restingCamera = null;
            bool allGroupsResting = primary;
            // The wake budget is reset once per frame, shared by every camera culled in that
            // frame.
            if (_wakeFrame != Time.frameCount)
            {
                _wakeFrame = Time.frameCount;
                _wakeBudget = _mergedOwners.Count > 1024 ? WakeSlotsPerFrame : -1;
            }
            foreach ((Cell cell, BuildingRenderGroup group) in _cameraGroups)
            {
                bool wasProxy = group.DrawingProxy;
                try
                {
                    group.ApplyCameraRange(camera, position, factor, primary, sameView,
                        ref _wakeBudget, clipToWorld, _cameraPlanes, ref hasProjection);
                }
                finally { if (wasProxy != group.DrawingProxy) cell.DrawingGroups += wasProxy ? -1 : 1; }
                allGroupsResting &= group.StableForView;
            }
            if (primary)
            {
                _restingCamera = camera; _restingCameraFactor = factor; _restingCameraPosition = position;
                _restingCullingMatrix = clipToWorld; _allCameraGroupsResting = allGroupsResting;
            }
        }

        /// <summary>
        /// Any running build is cancelled first, so its enumerator cannot keep working on released
        /// groups.
        /// </summary>
        private void Restore(Cell cell)
        {
            CancelBuild(cell);
            foreach (BuildingRenderGroup group in cell.Groups) ReleaseGroup(cell, group);
            cell.Groups.Clear();
            cell.ByPiece.Clear();
        }

        /// <summary>
        /// Returns without effect for a group that has already left the cell, so repeat removals
        /// are harmless.
        /// </summary>
        private void RemoveGroup(Cell cell, BuildingRenderGroup group)
        {
            if (!cell.Groups.Remove(group)) return;
            ReleaseGroup(cell, group);
        }

        /// <summary>
        /// A rebuild is scheduled even when the piece owned no groups, so a newly qualifying piece
        /// is considered.
        /// </summary>
        private void InvalidatePiece(Cell cell, WearNTear piece)
        {
            if (cell.ByPiece.TryGetValue(piece, out var groups))
            {
                foreach (BuildingRenderGroup group in groups) RemoveGroup(cell, group);
                cell.ByPiece.Remove(piece);
            }
            ScheduleRebuild(cell);
        }

        private void ScheduleRebuild(Cell cell) => ScheduleRebuild(cell, Time.unscaledTime);
        /// <summary>
        /// Disposing the enumerator runs the finally blocks in Build and BuildChunk, which dispose
        /// any group still being prepared.
        /// </summary>
        private static void CancelBuild(Cell cell) { cell.Rebuild?.Dispose(); cell.Rebuild = null; cell.BuildTicks = 0; }

        /// <summary>
        /// An in-flight build restarts 0.2 s from now. Otherwise the earliest due time wins, so
        /// repeated invalidations cannot postpone a pending build: Due 10.1 at now 10.0 stays 10.1,
        /// while an idle Due of infinity becomes 10.2.
        /// </summary>
        private void ScheduleRebuild(Cell cell, float now)
        {
            if (cell.Rebuild != null)
            {
                CancelBuild(cell);
                cell.Due = now + .2f;
            }
            else cell.Due = Mathf.Min(cell.Due, now + .2f);
            cell.StaleCandidate = cell.Retried = false;
            _settledLastFrame = false;
            _reported = false;
        }

        /// <summary>
        /// The piece leaves the cell's set before its groups are dropped. A cell left empty is
        /// removed in the next Frame.
        /// </summary>
        private void Forget(WearNTear wear)
        {
            if (!_membership.TryGetValue(wear, out var membership)) return;
            Cell cell = membership.Cell;
            _membership.Remove(wear);
            cell.Pieces.Remove(wear);
            InvalidatePiece(cell, wear);
        }

        private void Track(WearNTear wear, float now)
        {
            // Skips destroyed pieces, pieces already tracked, and pieces the selection rejects for
            // this scene.
            if (!wear || _membership.ContainsKey(wear) || !_selection.CanTrack(wear, _scene)) return;
            Vector3Int at = CellAt(wear.transform.position);
            if (!_cells.TryGetValue(at, out Cell cell)) _cells.Add(at, cell = new Cell());
            cell.Pieces.Add(wear);
            _membership.Add(wear, (cell, BuildingRenderSelection.ActiveBody(wear)));
            ScheduleRebuild(cell, now);
        }

        private void Frame()
        {
            float now = Time.unscaledTime;
            long startTicks = Stopwatch.GetTimestamp();
            // One five-hundredth of a second's worth of Stopwatch ticks, 2 ms, shared by tracking and
            // rebuilding.
            long deadline = startTicks + Stopwatch.Frequency / 500;
            // The time left after tracking is spent on rebuilds.
            bool worked = _pending.Count > 0;
            while (_pending.Count > 0 && Stopwatch.GetTimestamp() < deadline) Track(_pending.Dequeue(), now);
            _drawn = 0; _checkedSlots = 0;
            _nativeBatches = 0;
            bool hasWork = _pending.Count > 0;
            foreach (KeyValuePair<Vector3Int, Cell> item in _cells)
            {
                Cell cell = item.Value;
                // Empty cells are collected and removed after the loop, because the dictionary
                // cannot change while it is enumerated.
                if (cell.Pieces.Count == 0)
                {
                    _empty.Add(item.Key);
                    continue;
                }
                // An idle cell polls at most once a second for pieces or panels it was waiting on,
                // and becomes due at once when one is ready.
                if (float.IsPositiveInfinity(cell.Due) && cell.HasRecovered(now, ref _overrideScratch, _sharedMaterials))
                { cell.Due = now; cell.Retried = false; _reported = false; }
                // Once the deadline passes, remaining due cells wait for a later frame.
                if (cell.Due <= now && Stopwatch.GetTimestamp() < deadline)
                {
                    worked = true;
                    AdvanceBuild(cell, deadline);
                }
                if (!float.IsPositiveInfinity(cell.Due)) hasWork = true;
            }
            foreach (Vector3Int at in _empty) _cells.Remove(at);
            _empty.Clear();
            // Running indices over all sources and LOD layouts in cell enumeration order. The
            // rolling audit windows are expressed in this global numbering.
            int position = 0, lodPosition = 0;
            int wakeSlots = _mergedOwners.Count <= 1024 ? WakeSlotsPerFrame :
                Mathf.Clamp(Mathf.CeilToInt(_mergedOwners.Count * Mathf.Min(Time.unscaledDeltaTime, 1f) / LargeSceneSweepSeconds),
                    CloseSourceAuditStride, WakeSlotsPerFrame);
            _frameColorChecks.Clear();
            long validationTicks = 0;
            bool timeValidation = IsBenchmarking;
            foreach (Cell cell in _cells.Values)
            {
                // Cells with no proxy-drawing groups are audited on their own timer, every 0.05 s:
                // 8 sources and 1 LOD layout from per-cell offsets that rotate. With 20 sources
                // the source offset cycles 0, 8, 16, 0.
                bool wakeGroup = cell.DrawingGroups == 0;
                int cellSourceIndex = _auditOffset, cellLodIndex = _lodAuditOffset;
                if (wakeGroup)
                {
                    if (now < cell.NextNativeAudit)
                    {
                        // Skipped cells still advance the indices, so later cells keep their
                        // global positions.
                        position += cell.SourceCount;
                        lodPosition += cell.LodCount;
                        continue;
                    }
                    cell.NextNativeAudit = now + .05f;
                    cellSourceIndex = position + cell.NativeSourceOffset;
                    cellLodIndex = lodPosition + cell.NativeLodOffset;
                    cell.NativeSourceOffset = cell.NativeSourceOffset + 8 < cell.SourceCount ? cell.NativeSourceOffset + 8 : 0;
                    cell.NativeLodOffset = cell.NativeLodOffset + 1 < cell.LodCount ? cell.NativeLodOffset + 1 : 0;
                }
                for (int i = cell.Groups.Count - 1; i >= 0; i--)
                {
                    BuildingRenderGroup group = cell.Groups[i];
                    long validationStart = timeValidation ? Stopwatch.GetTimestamp() : 0;
                    // The window is translated to group-local indices. Example: position 100, a
                    // group of 50 sources, window start 130 and budget 256 give sourceStart 30 and
                    // sourceEnd min(50, 286) = 50.
                    int sourceStart = Math.Max(0, cellSourceIndex - position), validationBudget = wakeGroup ? 8 : wakeSlots;
                    int sourceEnd = Math.Min(group.SourceCount, cellSourceIndex + validationBudget - position);
                    bool owned = group.DrawingProxy;
                    int validationStride = group.RestingClose ? CloseSourceAuditStride : NativeSourceAuditStride;
                    // Frame-level checks run for every group each frame. _frameColorChecks caches
                    // per-material results across groups in this frame.
                    bool valid = group.ValidateFrameState(_frameColorChecks);
                    BuildingRenderGroup.AuditSlice slice = default;
                    for (int k = sourceStart; valid && k < sourceEnd; k++)
                    {
                        // Example: stride 4 and phase 1 validate global indices 1, 5, 9 and so on
                        // within the window.
                        if (!wakeGroup && !owned && (position + k - _nativeAuditPhase) % validationStride != 0) continue;
                        _checkedSlots++;
                        valid = group.ValidateSource(k, ref slice);
                    }
                    // The running position advances by the whole group, even when validation
                    // stopped early.
                    position += group.SourceCount;
                    int lodEnd = Math.Min(group.OriginalLodCount, cellLodIndex + (wakeGroup ? 1 : LodChecksPerFrame) - lodPosition);
                    for (int j = Math.Max(0, cellLodIndex - lodPosition); valid && j < lodEnd; j++)
                        valid = group.ValidateLodLayout(j);
                    lodPosition += group.OriginalLodCount;
                    if (timeValidation) validationTicks += Stopwatch.GetTimestamp() - validationStart;
                    if (!valid)
                    {
                        // Backward iteration keeps RemoveAt valid while invalid groups are
                        // dropped.
                        ReleaseGroup(cell, group);
                        cell.Groups.RemoveAt(i);
                        ScheduleRebuild(cell, now);
                        hasWork = true;
                    }
                    else if (owned)
                    {
                        _drawn += group.SourceCount;
                        _nativeBatches += group.ProxyRendererCount;
                    }
                }
            }
            // After passing the total source count the window wraps to 0 and the phase rotates
            // through 32 values. Each strided residue is therefore reached in later sweeps.
            _auditOffset += wakeSlots;
            if (_auditOffset >= position)
            {
                _auditOffset = 0;
                _nativeAuditPhase = (_nativeAuditPhase + 1) % CloseSourceAuditStride;
            }
            _lodAuditOffset = _lodAuditOffset + LodChecksPerFrame < lodPosition ? _lodAuditOffset + LodChecksPerFrame : 0;
            _lastValidationMs = validationTicks * 1000.0 / Stopwatch.Frequency;
            _lastMeshEventMs = _meshEventTicks * 1000.0 / Stopwatch.Frequency;
            _meshEventTicks = 0;
            _lastWorkMs = (Stopwatch.GetTimestamp() - startTicks) * 1000.0 / Stopwatch.Frequency;
            // Used next frame by the benchmark to accept only frames that followed no rebuild
            // work.
            _settledLastFrame = !worked && !hasWork;
            // While benchmarking, the rebuild summary is logged once each time the world settles,
            // then the counters reset.
            if (timeValidation && !hasWork && !_reported)
            {
                _reported = true;
                if (_builtCells != 0)
                    LiquidStuckFixPlugin.Log.LogInfo(FormattableString.Invariant(
                        $"blasted_batchbuild rebuiltCells={_builtCells} slowestCellMs={_maxCellMs:F2} slowestSliceMs={_maxSliceMs:F2}"));
                _builtCells = 0; _maxCellMs = _maxSliceMs = 0;
            }
        }

        /// <summary>
        /// Flooring keeps negative coordinates in the lower cell: x = -0.5 maps to -1, 31.9 to 0,
        /// and 32 to 1.
        /// </summary>
        internal static Vector3Int CellAt(Vector3 position) => new Vector3Int(
            Mathf.FloorToInt(position.x / 32f), Mathf.FloorToInt(position.y / 32f), Mathf.FloorToInt(position.z / 32f));

        /// <summary>
        /// The build enumerator is created lazily and always advances at least one step, even past
        /// the deadline. A finished build that produced a stale candidate retries once after 0.2 s;
        /// otherwise the cell goes idle, and recovery polling starts a second later.
        /// </summary>
        private void AdvanceBuild(Cell cell, long deadline)
        {
            long start = IsBenchmarking ? Stopwatch.GetTimestamp() : 0;
            cell.Rebuild ??= Build(cell).GetEnumerator();
            bool more;
            do
                more = cell.Rebuild.MoveNext();
            while (more && Stopwatch.GetTimestamp() < deadline);
            if (start != 0)
            {
                long ticks = Stopwatch.GetTimestamp() - start;
                cell.BuildTicks += ticks;
                _maxSliceMs = Math.Max(_maxSliceMs, ticks * 1000.0 / Stopwatch.Frequency);
                if (!more)
                {
                    _builtCells++;
                    _maxCellMs = Math.Max(_maxCellMs, cell.BuildTicks * 1000.0 / Stopwatch.Frequency);
                }
            }
            if (more) return;
            CancelBuild(cell);
            bool retry = cell.StaleCandidate && !cell.Retried;
            cell.StaleCandidate = false;
            cell.Retried |= retry;
            cell.Due = retry ? Time.unscaledTime + .2f : float.PositiveInfinity;
            cell.NextRecoveryCheck = Time.unscaledTime + 1f;
        }

        /// <summary>
        /// Resumable build: each yield lets AdvanceBuild stop at the deadline. Old groups are
        /// released one per step, then the recovery lists are cleared so Collect can refill them.
        /// </summary>
        private IEnumerable<bool> Build(Cell cell)
        {
            while (cell.Groups.Count > 0)
            {
                int i = cell.Groups.Count - 1;
                BuildingRenderGroup old = cell.Groups[i];
                cell.Groups.RemoveAt(i);
                ReleaseGroup(cell, old);
                yield return true;
            }
            cell.ByPiece.Clear();
            cell.InactiveRoots.Clear();
            cell.UnavailablePanels.Clear();
            cell.WaitingDry.Clear();
            var units = new List<BuildingRenderSelection.Unit>();
            var cohorts = new Dictionary<BuildingRenderGroup.Cohort, List<(BuildingRenderSelection.Unit Unit, int Vertices)>>();
            foreach (WearNTear wear in cell.Pieces)
            {
                units.Clear();
                if (wear)
                {
                    // The recorded body is refreshed so HealthFinished compares against the state
                    // this build used.
                    _membership[wear] = (cell, BuildingRenderSelection.ActiveBody(wear));
                    _selection.Collect(wear, units, cell.InactiveRoots, cell.UnavailablePanels, cell.WaitingDry, _scene);
                }
                foreach (BuildingRenderSelection.Unit unit in units)
                {
                    long vertices = 0;
                    foreach (MeshRenderer[] stage in unit.Stages)
                        foreach (MeshRenderer one in stage)
                        {
                            Mesh mesh = one.GetComponent<MeshFilter>().sharedMesh;
                            // The count is vertexCount × subMeshCount summed over every stage.
                            // Units above MaxVertices stay native, so the int cast below cannot
                            // overflow.
                            vertices += (long)mesh.vertexCount * mesh.subMeshCount;
                        }
                    if (vertices > MaxVertices) continue;
                    var cohort = new BuildingRenderGroup.Cohort(unit);
                    if (!cohorts.TryGetValue(cohort, out var members))
                        cohorts.Add(cohort, members = new List<(BuildingRenderSelection.Unit, int)>());
                    members.Add((unit, (int)vertices));
                }
                yield return true;
            }
            var chunk = new List<BuildingRenderSelection.Unit>();
            foreach (List<(BuildingRenderSelection.Unit Unit, int Vertices)> cohort in cohorts.Values)
            {
                if (cohort.Sum(entry => entry.Unit.Stages[0].Length) < MinimumSlots) continue;
                if (BuildingRenderSelection.KeepNativeCohort(cohort)) continue;
                chunk.Clear();
                int size = 0;
                foreach ((BuildingRenderSelection.Unit Unit, int Vertices) entry in cohort)
                {
                    // Greedy packing: sizes 40000, 30000 and 20000 give chunks [40000] and [30000,
                    // 20000], since 40000 + 30000 exceeds the cap. No entry alone exceeds the cap,
                    // so a flush never happens on an empty chunk.
                    if (size + entry.Vertices > MaxVertices)
                    {
                        foreach (bool work in BuildChunk(cell, chunk)) yield return work;
                        chunk.Clear(); size = 0;
                    }
                    chunk.Add(entry.Unit);
                    size += entry.Vertices;
                }
                foreach (bool work in BuildChunk(cell, chunk)) yield return work;
            }
        }

        /// <summary>
        /// Stage arrays concatenate every unit's renderers level by level. For LOD units the center
        /// is the mean of their ReferencePoints; otherwise it stays at zero.
        /// </summary>
        private IEnumerable<bool> BuildChunk(Cell cell, List<BuildingRenderSelection.Unit> units)
        {
            if (units.Count == 0) yield break;
            if (units.Count == 1 && units[0].Stages[0].Length < MinimumSlots) yield break;
            BuildingRenderSelection.Unit first = units[0];
            var stages = new MeshRenderer[first.Stages.Length][];
            for (int level = 0; level < stages.Length; level++)
                stages[level] = units.SelectMany(unit => unit.Stages[level]).ToArray();
            Vector3 center = Vector3.zero;
            if (first.Lod)
            {
                foreach (BuildingRenderSelection.Unit unit in units) center += unit.ReferencePoint;
                center /= units.Count;
            }
            var group = new BuildingRenderGroup(stages, center, units);
            bool registered = false;
            try
            {
                // Preparation advances one step per yield, so a large chunk spreads over frames.
                using (IEnumerator<bool> preparation = group.Prepare(stages, first.WorldSize, first.Heights, center, units).GetEnumerator())
                {
                    while (true)
                    {
                        bool more;
                        try
                        {
                            more = preparation.MoveNext();
                            // Activation is attempted only after preparation finishes and only
                            // when the merged result has fewer near renderers than the originals.
                            // Otherwise the group is simply disposed.
                            if (!more && group.NearRendererCount < group.OriginalNearDrawCount)
                            {
                                // A source already mapped to another group aborts the chunk
                                // through the catch below, before _mergedOwners.Add could throw on
                                // a duplicate key.
                                for (int i = 0; i < group.SourceCount; i++)
                                    if (_mergedOwners.ContainsKey(group.Source(i)))
                                        throw new InvalidOperationException("Building source already has a replacement.");
                                if (group.TryActivate(units, _selection, _scene))
                                {
                                    RegisterGroup(cell, group, units);
                                    registered = true;
                                }
                                else cell.StaleCandidate = true;
                            }
                        }
                        catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is UnityException)
                        {
                            // Undoes a registration that had already added the group to the cell.
                            if (cell.Groups.Remove(group))
                            {
                                ReleaseGroup(cell, group);
                                foreach (List<BuildingRenderGroup> owned in cell.ByPiece.Values) owned.Remove(group);
                            }
                            cell.StaleCandidate = true;
                            if (_warned.Add(ex.Message))
                                LiquidStuckFixPlugin.Log.LogWarning("Keeping original building geometry: " + ex.Message);
                            break;
                        }
                        if (!more) break;
                        yield return true;
                    }
                }
            }
            finally { if (!registered) group.Dispose(); }
            // Guarantees at least one step, so an empty preparation still yields control once.
            yield return true;
        }

        /// <summary>
        /// Mirror of ReleaseGroup. The first camera-range group subscribes the camera callbacks.
        /// NextNativeAudit = 0 makes the cell's own audit run next frame.
        /// </summary>
        private void RegisterGroup(Cell cell, BuildingRenderGroup group, List<BuildingRenderSelection.Unit> units)
        {
            _restingCamera = null;
            cell.Groups.Add(group);
            if (group.RequiresDryIntact) _dryOnlyGroups++;
            cell.SourceCount += group.SourceCount;
            cell.LodCount += group.OriginalLodCount;
            if (group.DrawingProxy) cell.DrawingGroups++;
            cell.NextNativeAudit = 0;
            if (group.NeedsCameraRange)
            {
                if (_cameraGroups.Count == 0)
                {
                    UnityCamera.onPreCull += BeforeCameraCull;
                    UnityCamera.onPostRender += AfterCameraRender;
                }
                _cameraGroups.Add((cell, group));
                for (int i = 0; i < group.SourceCount; i++)
                    _cameraLayers |= 1 << group.Source(i).gameObject.layer;
            }
            for (int i = 0; i < group.SourceCount; i++) _mergedOwners.Add(group.Source(i), (cell, group, i));
            // Each distinct piece records the group in its ByPiece list, so invalidating any one
            // contributing piece drops the whole group.
            foreach (WearNTear wear in units.Select(unit => unit.Piece).Distinct())
            {
                if (!cell.ByPiece.TryGetValue(wear, out List<BuildingRenderGroup> owned))
                    cell.ByPiece.Add(wear, owned = new List<BuildingRenderGroup>());
                owned.Add(group);
            }
        }

        /// <summary>
        /// Also works when no session is running: the collections are already empty and _hooks is
        /// null. Restoring each cell releases its groups, which unhooks the camera callbacks before
        /// the maps are cleared.
        /// </summary>
        private void StopSession()
        {
            _benchmark?.ResetWindow();
            _settledLastFrame = false;
            if (_listener == this) _listener = null;
            foreach (Cell cell in _cells.Values) Restore(cell);
            _mergedOwners.Clear();
            BuildingFragmentVisibility.Clear();
            BuildingMaterialOverrides.Clear();
            _overrideScratch = null;
            _sharedMaterials.Clear();
            _frameColorChecks.Clear();
            _cells.Clear();
            _membership.Clear();
            _pending.Clear();
            _empty.Clear();
            _materialSubtree.Clear();
            _selection.Clear();
            _warned.Clear();
            _maxCellMs = _maxSliceMs = 0;
            _builtCells = 0;
            _active = false;
            _wakeFrame = -1;
            _drawn = _nativeBatches = _checkedSlots = _auditOffset = _lodAuditOffset = _nativeAuditPhase = 0;
            _lastWorkMs = _lastValidationMs = _lastMeshEventMs = 0;
            _meshEventTicks = 0;
            _reported = false;
            if (_hooks != null)
            {
                // The weather observer points at a patch from this Harmony id, so it is cleared
                // before UnpatchSelf removes that patch.
                PieceSnowMaterialOptimization.MeshWeatherObserver = null;
                _hooks.UnpatchSelf();
                _hooks = null;
            }
        }

        /// <summary>
        /// Clearing _requested and _scene makes the first LateUpdate after re-enabling see a change
        /// and start a fresh session.
        /// </summary>
        private void OnDisable()
        {
            EndBenchmark("building renderer disabled");
            StopSession();
            _requested = false;
            _scene = null;
        }

        /// <summary>
        /// Last reason the session did not start or was disabled. LateUpdate hands it to
        /// EndBenchmark.
        /// </summary>
        private string _reason = "";
        /// <summary>
        /// May hold duplicates or destroyed pieces; Track filters them.
        /// </summary>
        private readonly Queue<WearNTear> _pending = new Queue<WearNTear>();
        private readonly List<WearNTear> _materialSubtree = new List<WearNTear>();
        private readonly Dictionary<Vector3Int, Cell> _cells = new Dictionary<Vector3Int, Cell>();
        /// <summary>
        /// Owner is the piece's active body as of its last build or health update.
        /// </summary>
        private readonly Dictionary<WearNTear, (Cell Cell, GameObject Owner)> _membership = new Dictionary<WearNTear, (Cell, GameObject)>();
        /// <summary>
        /// Maps each merged source renderer to its cell, group and index inside the group.
        /// </summary>
        private readonly Dictionary<Renderer, (Cell Cell, BuildingRenderGroup Group, int Source)> _mergedOwners = new Dictionary<Renderer, (Cell, BuildingRenderGroup, int)>();
        private readonly List<(Cell Cell, BuildingRenderGroup Group)> _cameraGroups = new List<(Cell, BuildingRenderGroup)>();
        private readonly Stack<UnityCamera> _renderingCameras = new Stack<UnityCamera>();
        /// <summary>
        /// Scratch plane array handed to every group's ApplyCameraRange.
        /// </summary>
        private readonly Plane[] _cameraPlanes = new Plane[6];
        private int _wakeFrame = -1;
        private readonly List<Vector3Int> _empty = new List<Vector3Int>();
        private readonly BuildingRenderSelection _selection = new BuildingRenderSelection();
        private readonly List<Material> _sharedMaterials = new List<Material>(1);
        private readonly Dictionary<Material, bool> _frameColorChecks = new Dictionary<Material, bool>();
        private readonly HashSet<string> _warned = new HashSet<string>();

        /// <summary>
        /// One 32-unit world cell: tracked pieces, their merged groups, the state of its resumable
        /// build, and the items its last build was waiting on.
        /// </summary>
        private sealed class Cell
        {
            internal readonly HashSet<WearNTear> Pieces = new HashSet<WearNTear>();
            internal readonly List<BuildingRenderGroup> Groups = new List<BuildingRenderGroup>();
            internal readonly Dictionary<WearNTear, List<BuildingRenderGroup>> ByPiece = new Dictionary<WearNTear, List<BuildingRenderGroup>>();
            internal readonly List<GameObject> InactiveRoots = new List<GameObject>();
            internal readonly List<MeshRenderer> UnavailablePanels = new List<MeshRenderer>();
            internal readonly List<WearNTear> WaitingDry = new List<WearNTear>();
            /// <summary>
            /// Due is infinity while the cell is idle. A finite value is the unscaled time at which
            /// its build may start.
            /// </summary>
            internal float Due = float.PositiveInfinity, NextRecoveryCheck;
            internal IEnumerator<bool> Rebuild;
            /// <summary>
            /// StaleCandidate marks a chunk that could not be activated. Retried limits the cell to
            /// one automatic retry per scheduled rebuild.
            /// </summary>
            internal long BuildTicks; internal bool StaleCandidate, Retried;
            internal float NextNativeAudit;
            /// <summary>
            /// DrawingGroups counts groups currently drawing their proxy. SourceCount and LodCount
            /// sum the cell's group totals for the global audit numbering.
            /// </summary>
            internal int DrawingGroups, SourceCount, LodCount;
            internal int NativeSourceOffset, NativeLodOffset;
            private int _recoveryOffset;

            /// <summary>
            /// Once a second it checks up to 16 waiting items round-robin over one index space:
            /// inactive roots, then unavailable panels, then pieces waiting to be dry. With 3
            /// roots, 2 panels and 20 waiting pieces there are 25 items, covered as 16, then 9 plus
            /// a wrap. It returns true at the first recovered item.
            /// </summary>
            internal bool HasRecovered(float now, ref MaterialPropertyBlock scratch, List<Material> materials)
            {
                int panels = InactiveRoots.Count + UnavailablePanels.Count;
                int checks = panels + WaitingDry.Count;
                if (now < NextRecoveryCheck || checks == 0) return false;
                NextRecoveryCheck = now + 1f;
                for (int checked_ = 0; checked_ < Math.Min(16, checks); checked_++)
                {
                    if (_recoveryOffset >= checks) _recoveryOffset = 0;
                    int i = _recoveryOffset++;
                    if (i < InactiveRoots.Count)
                    {
                        GameObject root = InactiveRoots[i];
                        if (root && root.activeInHierarchy && root.TryGetComponent(out WearNTear wear) &&
                            wear.isActiveAndEnabled && BuildingRenderSelection.ActiveBody(wear)) return true;
                    }
                    else if (i < panels)
                    {
                        MeshRenderer panel = UnavailablePanels[i - InactiveRoots.Count];
                        if (panel && panel.enabled && panel.gameObject.activeInHierarchy && !panel.forceRenderingOff &&
                            BuildingMaterialOverrides.TryRead(panel, ref scratch, materials, out _)) return true;
                    }
                    else if (BuildingRenderSelection.IsDryIntact(WaitingDry[i - panels])) return true;
                }
                return false;
            }
        }
    }
}
