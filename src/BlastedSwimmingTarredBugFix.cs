/*
 * Binds two server-synced settings, then installs many independent Harmony patch modules, each
 * under its own Harmony id so it can be removed and checked on its own. Most modules install in
 * Awake; the settled-scene, crafting-tab-sound and building-renderer modules wait for Start. A
 * failing install is logged and skipped so the other modules and plugin startup still run.
 * OnDestroy stops the modules and clears each handle only after removal is verified, so a later
 * stop can retry. LoopingSoundRegistration is a prefix that skips adding a looping sound already
 * in AudioMan's list, once Prepare has checked the target's shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix
{
    /// <summary>
    /// The three soft dependencies make BepInEx load those plugins before this one when they are
    /// present, without requiring them.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(MyPitsDontLeakGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ScenicGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(MagicPluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class LiquidStuckFixPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "zenritor.blastedswimmingtarredbugfix";
        public const string ModName = "BlastedSwimmingTarredBugFix";
        public const string ModVersion = "1.3.3";
        internal const string MyPitsDontLeakGuid = "Azumatt.MyPitsDontLeak";
        internal const string ScenicGuid = "redseiko.valheim.scenic";
        internal const string MagicPluginGuid = "blacks7ar.MagicPlugin";
        /// <summary>
        /// Each module gets its own id because UnpatchSelf and GetPatchedMethods act only on
        /// patches owned by that id, so removing one module leaves the others in place.
        /// </summary>
        private const string LiquidHarmonyId = ModGuid + ".LiquidState";
        private const string LiquidVolumeHarmonyId = ModGuid + ".LiquidVolumeLifetime";
        private const string SceneCleanupHarmonyId = ModGuid + ".SceneCleanup";
        private const string RuntimeHarmonyId = ModGuid + ".RuntimeOptimizations";
        private const string EquipmentModifierHarmonyId = ModGuid + ".EquipmentModifiers";
        private const string RuntimeObjectGuardsHarmonyId = ModGuid + ".RuntimeObjectGuards";
        private const string HeightmapCapacityHarmonyId = ModGuid + ".HeightmapCapacity";
        private const string PieceSnowMaterialHarmonyId = ModGuid + ".PieceSnowMaterial";
        private const string SupportLookupHarmonyId = ModGuid + ".SupportLookup";
        private const string HeightmapRebuildHarmonyId = ModGuid + ".HeightmapRebuild";
        private const string TtlInstanceLookupHarmonyId = ModGuid + ".TtlInstanceLookup";
        private const string SnowRebuildHarmonyId = ModGuid + ".SnowRebuild";
        private const string TerrainCompilerCleanupHarmonyId = ModGuid + ".TerrainCompilerCleanup";
        private const string CharacterLifecycleHarmonyId = ModGuid + ".CharacterLifecycle";
        private const string MagicPluginHarmonyId = ModGuid + ".MagicPlugin";
        private const string SessionPlayerListFontHarmonyId = ModGuid + ".SessionPlayerListFont";
        private const string CraftingTabSoundHarmonyId = ModGuid + ".CraftingTabSound";
        private const string BugRepellentHarmonyId = ModGuid + ".BugRepellent";
        /// <summary>
        /// Minimum required version equals the current version, so only peers running this exact
        /// version count as compatible; IsLocked keeps the synced values under the server's
        /// control.
        /// </summary>
        private static readonly ConfigSync SyncedConfig = new ConfigSync(ModGuid) { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion, ModRequired = true, IsLocked = true };

        /// <summary>
        /// Set at the start of Awake; before that it is null despite the non-null annotation, so
        /// install and stop paths that log must run after Awake begins.
        /// </summary>
        internal static ManualLogSource Log { get; private set; } = null!;
        internal static ConfigEntry<bool> LiquidEnabled { get; private set; } = null!;
        internal static ConfigEntry<float> BoundsPadding { get; private set; } = null!;
        /// <summary>
        /// A handle stays non-null while its module may still own patches; the stop methods set it
        /// to null only after removal succeeds.
        /// </summary>
        private Harmony? _liquidHarmony;
        private Harmony? _liquidVolumeHarmony;
        private Harmony? _sceneCleanupHarmony;
        private Harmony? _sceneIdleHarmony;
        private Harmony? _runtimeHarmony;
        private Harmony? _equipmentModifierHarmony;
        private Harmony? _runtimeObjectGuardsHarmony;
        private Harmony? _heightmapCapacityHarmony;
        private Harmony? _pieceSnowMaterialHarmony;
        private Harmony? _supportLookupHarmony;
        private Harmony? _heightmapRebuildHarmony;
        private Harmony? _ttlInstanceLookupHarmony;
        private Harmony? _snowRebuildHarmony;
        private Harmony? _terrainCompilerCleanupHarmony;
        private Harmony? _characterLifecycleHarmony;
        private Harmony? _magicPluginHarmony;
        private Harmony? _sessionPlayerListFontHarmony;
        private Harmony? _craftingTabSoundHarmony;
        private Harmony? _bugRepellentHarmony;
        /// <summary>
        /// Stays null in batch mode or without a graphics device, which the enable, disable and
        /// destroy handlers allow for.
        /// </summary>
        private BuildingBatchRenderer? _buildingRenderer;
        internal static ManualLogSource ModLogger => Log;

        /// <summary>
        /// Log is assigned first because every install failure path logs through it, and
        /// configuration is bound before any module installs.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            BindConfiguration();
            // The lambdas adapt calls whose signatures do not fit Action<Harmony> as a method
            // group.
            InstallModule(ref _liquidHarmony, LiquidHarmonyId, "Liquid state", harmony => LiquidStateModule.TryInstall(harmony));
            InstallModule(ref _liquidVolumeHarmony, LiquidVolumeHarmonyId, "LiquidVolume lifetime compatibility", LiquidVolumeLifetimeInstaller.TryInstall);
            InstallModule(ref _sceneCleanupHarmony, SceneCleanupHarmonyId, "Integrated scene cleanup", SceneCleanupInstaller.TryInstall);
            InstallModule(ref _runtimeHarmony, RuntimeHarmonyId, "Runtime optimizations", RuntimeOptimizations.Install);
            InstallModule(ref _equipmentModifierHarmony, EquipmentModifierHarmonyId, "Equipment modifier reads", EquipmentModifierOptimization.Install);
            InstallModule(ref _runtimeObjectGuardsHarmony, RuntimeObjectGuardsHarmonyId, "Runtime object guards", RuntimeObjectGuards.Install);
            InstallModule(ref _heightmapCapacityHarmony, HeightmapCapacityHarmonyId, "Heightmap initialization capacity", HeightmapInitializeCapacity.Install);
            InstallModule(ref _pieceSnowMaterialHarmony, PieceSnowMaterialHarmonyId, "Unchanged building snow material", PieceSnowMaterialOptimization.Install);
            InstallModule(ref _supportLookupHarmony, SupportLookupHarmonyId, "Support lookup", SupportLookupOptimizations.Install);
            InstallModule(ref _heightmapRebuildHarmony, HeightmapRebuildHarmonyId, "Heightmap rebuild lookup", HeightmapRebuildLookup.Install);
            InstallModule(ref _ttlInstanceLookupHarmony, TtlInstanceLookupHarmonyId, "Scoped zone instance lookup", TtlInstanceLookup.Install);
            InstallModule(ref _snowRebuildHarmony, SnowRebuildHarmonyId, "Unchanged snow rebuild", SnowRebuildOptimization.Install);
            InstallModule(ref _terrainCompilerCleanupHarmony, TerrainCompilerCleanupHarmonyId, "Terrain compiler duplicate cleanup", TerrainCompilerCleanup.Install);
            InstallModule(ref _characterLifecycleHarmony, CharacterLifecycleHarmonyId, "Character lifecycle compatibility", CharacterLifecycleCompatibility.TryInstall);
            InstallModule(ref _magicPluginHarmony, MagicPluginHarmonyId, "MagicPlugin compatibility", MagicPluginCompatibility.TryInstall);
            InstallModule(ref _sessionPlayerListFontHarmony, SessionPlayerListFontHarmonyId, "F2 player-list font compatibility", harmony => SessionPlayerListFontFix.TryInstall(harmony));
            InstallModule(ref _bugRepellentHarmony, BugRepellentHarmonyId, "Bug repellent synchronization", harmony => BugRepellentSync.TryInstall(harmony));
            Log.LogInfo($"{ModName} {ModVersion} loaded");
        }

        /// <summary>
        /// Start runs after this component's Awake and before its first Update, so these three
        /// installs come after all the Awake installs.
        /// </summary>
        private void Start()
        {
            InstallModule(ref _sceneIdleHarmony, ModGuid + ".SceneIdle", "Settled scene updates", SceneIdleUpdates.Install);
            InstallModule(ref _craftingTabSoundHarmony, CraftingTabSoundHarmonyId, "Crafting tab sound", harmony => CraftingTabSound.TryInstall(harmony));
            TryInitializeModule("Building render modes", () =>
            {
                // Headless runs get no renderer component, so _buildingRenderer stays null and the
                // Unity null checks below skip it.
                if (Application.isBatchMode || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
                _buildingRenderer = gameObject.AddComponent<BuildingBatchRenderer>();
                _buildingRenderer.Configure(Config);
            });
        }

        private void Update()
        {
            // The removal tracker is only driven while the character lifecycle module reports
            // itself installed.
            if (!CharacterLifecycleCompatibility.IsInstalled) return;
            CreatureRemovalTracker.Update();
        }

        private void OnEnable()
        {
            // Mirrors the plugin's enabled state onto the renderer; the Unity bool check is false
            // both for null and for a destroyed component.
            if (_buildingRenderer) _buildingRenderer.enabled = true;
        }

        private void OnDisable()
        {
            if (_buildingRenderer) _buildingRenderer.enabled = false;
        }

        /// <summary>
        /// MagicPlugin compatibility is stopped first and the liquid state and player-list font
        /// modules last; each step logs its own failures and keeps its handle so the remaining
        /// steps still run.
        /// </summary>
        private void OnDestroy()
        {
            StopMagicPluginModule();
            if (_buildingRenderer) Destroy(_buildingRenderer);
            // The optional stop action runs even when the handle is null, so module state is reset
            // even if no Harmony instance was kept.
            StopOptionalRuntimeModule(ref _pieceSnowMaterialHarmony, "unchanged building snow material", PieceSnowMaterialOptimization.Stop);
            StopOptionalRuntimeModule(ref _heightmapCapacityHarmony, "Heightmap initialization capacity", HeightmapInitializeCapacity.Stop);
            StopOptionalRuntimeModule(ref _runtimeObjectGuardsHarmony, "runtime object guards", RuntimeObjectGuards.Stop);
            StopOptionalRuntimeModule(ref _equipmentModifierHarmony, "equipment modifier reads", EquipmentModifierOptimization.Stop);
            StopOptionalRuntimeModule(ref _craftingTabSoundHarmony, "crafting tab sound", CraftingTabSound.Stop);
            StopOptionalRuntimeModule(ref _bugRepellentHarmony, "bug repellent synchronization", BugRepellentSync.Stop);
            StopOptionalRuntimeModule(ref _ttlInstanceLookupHarmony, "scoped zone instance lookup", TtlInstanceLookup.Stop);
            StopOptionalRuntimeModule(ref _snowRebuildHarmony, "unchanged snow rebuild", SnowRebuildOptimization.Stop);
            StopOptionalRuntimeModule(ref _terrainCompilerCleanupHarmony, "terrain compiler duplicate cleanup", TerrainCompilerCleanup.Stop);
            StopOptionalRuntimeModule(ref _heightmapRebuildHarmony, "heightmap rebuild lookup", HeightmapRebuildLookup.Stop);
            StopSupportLookupModule();
            StopRuntimeModule();
            StopCharacterLifecycleModule();
            StopOptionalRuntimeModule(ref _sceneIdleHarmony, "settled scene updates", SceneIdleUpdates.Stop);
            StopSceneCleanupModule();
            StopLiquidVolumeModule();
            StopLiquidStateModule();
            StopSessionPlayerListFontModule();
        }

        // Every option is intentionally synced with the server; clients use
        // the server's value while they are connected.
        private void BindConfiguration()
        {
            // Padding is in meters; the 0.75 default widens both source and target bounds during
            // validation.
            LiquidEnabled = BindSynced("Liquid", "Enabled", true, "Enable stale water and tar state protection.");
            BoundsPadding = BindSynced("Liquid", "BoundsPadding", 0.75f, "Meters added to liquid source and target bounds while validating stale water or tar state.");
        }

        /// <summary>
        /// Tags the description, registers the entry with ConfigSync as synchronized and returns
        /// the local ConfigEntry, whose Value carries the server's value while connected.
        /// </summary>
        private ConfigEntry<T> BindSynced<T>(string section, string key, T defaultValue, string description)
        {
            var configEntry = Config.Bind(section, key, defaultValue, $"{description} [Synced with Server]");
            var syncedEntry = SyncedConfig.AddConfigEntry(configEntry);
            syncedEntry.SynchronizedConfig = true;
            return configEntry;
        }

        /// <summary>
        /// The handle is stored before install runs, so if install throws after applying some
        /// patches, OnDestroy still has the instance to unpatch what was applied.
        /// </summary>
        private static void InstallModule(ref Harmony? owner, string harmonyId, string capability, Action<Harmony> install)
        {
            var harmony = new Harmony(harmonyId);
            owner = harmony;
            // Keep an isolated module failure from taking down the remaining
            // patches or plugin startup (for example after a game update).
            TryInitializeModule(capability, () => install(harmony));
        }

        /// <summary>
        /// Catches every exception and logs it with its stack trace; nothing is rethrown, so the
        /// caller continues with the next module.
        /// </summary>
        private static void TryInitializeModule(string capability, Action install)
        {
            try { install(); }
            catch (Exception exception)
            {
                Log.LogError($"{capability} initialization failed safely: {exception}");
            }
        }

        private static void StopOptionalRuntimeModule(ref Harmony? harmony, string capability, Action stop)
        {
            // A failing stop action is only a warning; patch removal is still attempted
            // afterwards.
            try { stop(); }
            catch (Exception exception) { Log.LogWarning($"{capability} cleanup failed: {exception}"); }
            // A null handle leaves nothing to unpatch; a failed TryUnpatch keeps the handle so a
            // later stop can retry.
            if (harmony == null || !TryUnpatch(harmony, capability)) return;
            harmony = null;
        }

        /// <summary>
        /// Order matters: this plugin's replacement patches must be gone before the external
        /// MagicPlugin patches are restored, otherwise both would be active together.
        /// </summary>
        private void StopMagicPluginModule()
        {
            if (_magicPluginHarmony == null) return;
            if (!TryUnpatch(_magicPluginHarmony, "MagicPlugin"))
            {
                Log.LogError("Skipped restoring the original MagicPlugin patches because BlastedSwimmingTarredBugFix replacement removal failed.");
                return;
            }
            // The handle is cleared only when the restore reports success, so a later stop can retry.
            try { if (MagicPluginCompatibility.RestoreExternalPatchesAndReset()) _magicPluginHarmony = null; }
            catch (Exception exception) { Log.LogError($"MagicPlugin compatibility state could not be restored: {exception}"); }
        }

        private void StopSessionPlayerListFontModule()
        {
            // With no handle there are no patches to wait for, so the font state is disposed right
            // away.
            if (_sessionPlayerListFontHarmony == null) { SessionPlayerListFontFix.Dispose(); return; }
            // If unpatching fails, the font state is kept alive because the remaining patches may
            // still use it.
            if (TryUnpatch(_sessionPlayerListFontHarmony, "F2 player-list font compatibility"))
            {
                SessionPlayerListFontFix.Dispose();
                _sessionPlayerListFontHarmony = null;
            }
        }

        private void StopCharacterLifecycleModule()
        {
            // The tracker is cleared on every call, before any early return, so stale creature
            // entries never outlive the plugin.
            CreatureRemovalTracker.Clear();
            if (_characterLifecycleHarmony == null) return;
            if (!TryUnpatch(_characterLifecycleHarmony, "Character lifecycle")) return;
            // Installation state is reset only after verified removal, so a later install does not
            // run on top of leftover patches.
            CharacterLifecycleCompatibility.ResetInstallationState();
            _characterLifecycleHarmony = null;
        }

        private void StopSceneCleanupModule()
        {
            if (_sceneCleanupHarmony == null) return;
            if (!TryUnpatch(_sceneCleanupHarmony, "scene cleanup")) return;
            SceneCleanupInstaller.ResetInstallationState();
            _sceneCleanupHarmony = null;
        }

        private void StopRuntimeModule()
        {
            if (_runtimeHarmony == null) return;
            // Stop runs before unpatching; while RuntimeOptimizations.Running is false,
            // LoopingSoundRegistration.Prefix lets the original method run unchanged.
            RuntimeOptimizations.Stop();
            if (!TryUnpatch(_runtimeHarmony, "runtime optimizations")) return;
            _runtimeHarmony = null;
        }

        private void StopSupportLookupModule()
        {
            // Stop runs even without a handle, but installation state is reset only once the
            // patches are verified gone.
            SupportLookupOptimizations.Stop();
            if (_supportLookupHarmony == null || !TryUnpatch(_supportLookupHarmony, "support lookup")) return;
            SupportLookupOptimizations.ResetInstallationState();
            _supportLookupHarmony = null;
        }

        private void StopLiquidVolumeModule()
        {
            if (_liquidVolumeHarmony == null) return;
            if (!TryUnpatch(_liquidVolumeHarmony, "LiquidVolume lifetime")) return;
            LiquidVolumeLifetimeInstaller.ResetInstallationState();
            _liquidVolumeHarmony = null;
        }

        private void StopLiquidStateModule()
        {
            if (_liquidHarmony == null) return;
            // LiquidStateModule.Uninstall decides success itself; an exception or a false result
            // keeps the handle for a later attempt.
            try { if (LiquidStateModule.Uninstall(_liquidHarmony)) _liquidHarmony = null; }
            catch (Exception exception) { Log.LogError($"Liquid state patches could not be fully removed: {exception}"); }
        }

        // UnpatchSelf may report an error while the patches are actually gone.
        // Verify ownership before dropping the handle; otherwise the installer
        // would later treat a partially removed feature as fully removed.
        internal static bool TryUnpatch(Harmony harmony, string capability)
        {
            // An UnpatchSelf error is stored rather than returned at once, because the check below
            // decides the outcome.
            Exception? unpatchError = null;
            try { harmony.UnpatchSelf(); }
            catch (Exception exception) { unpatchError = exception; }
            try
            {
                // Any method still patched under this id means removal failed; only the first such
                // method is reported before returning false.
                foreach (var method in harmony.GetPatchedMethods())
                {
                    // The stored UnpatchSelf error, if any, is appended so both problems appear in
                    // one log line.
                    string detail = unpatchError == null ? string.Empty : $" UnpatchSelf also reported: {unpatchError}";
                    string declaringType = method.DeclaringType?.FullName ?? "<unknown type>";
                    Log.LogError($"{capability} patches could not be fully removed; {ModName} still owns a patch on {declaringType}.{method.Name}." + detail);
                    return false;
                }
            }
            catch (Exception verificationException)
            {
                // If remaining patches cannot even be listed, removal is treated as failed and the
                // handle is kept.
                Log.LogError($"Could not verify that {capability} patches were fully removed: {verificationException}" +
                    (unpatchError == null ? string.Empty : $" UnpatchSelf also reported: {unpatchError}"));
                return false;
            }
            // Example: UnpatchSelf throws, yet GetPatchedMethods lists nothing, so this logs a
            // warning and returns true.
            if (unpatchError != null)
                Log.LogWarning($"{capability} patch removal reported an error, but verification found no remaining owned patches: {unpatchError.Message}");
            return true;
        }
    }

    /// <summary>
    /// Skips registering a looping sound that is already present so several
    /// callers cannot add the same sound to the list more than once.
    /// </summary>
    internal static class LoopingSoundRegistration
    {
        /// <summary>
        /// Checks the target before patching: m_loopingSfx must be a List&lt;ZSFX&gt;, the target
        /// must return void and take one ZSFX, and its IL must load that field and call both
        /// List.Add and the add accessor of OnDestroyingSfx exactly once; otherwise it throws, so
        /// the module install fails and is logged.
        /// </summary>
        internal static void Prepare(MethodInfo target)
        {
            var list = AccessTools.DeclaredField(typeof(AudioMan), "m_loopingSfx");
            var add = AccessTools.DeclaredMethod(typeof(List<ZSFX>), nameof(List<ZSFX>.Add), new[] { typeof(ZSFX) });
            var subscribe = AccessTools.DeclaredMethod(typeof(ZSFX), "add_OnDestroyingSfx", new[] { typeof(Action<ZSFX>) });
            if (list?.FieldType != typeof(List<ZSFX>) || add == null || subscribe == null ||
                target.ReturnType != typeof(void) || target.GetParameters().Length != 1 ||
                target.GetParameters()[0].ParameterType != typeof(ZSFX))
                throw new MissingMemberException("Looping sound registration contract is unavailable.");
            var instructions = PatchProcessor.GetOriginalInstructions(target);
            // Requiring exactly one Add and one subscribe ensures that skipping the original skips
            // a single list add and a single event subscription together.
            if (!instructions.Any(c => c.LoadsField(list)) || instructions.Count(c => c.Calls(add)) != 1 ||
                instructions.Count(c => c.Calls(subscribe)) != 1)
                throw new InvalidOperationException("Looping sound registration no longer has the expected list/event registration.");
        }
        /// <summary>
        /// __runOriginal false means an earlier prefix already skipped the original, and returning
        /// false keeps it skipped. Harmony fills ___m_loopingSfx from the instance's m_loopingSfx
        /// field. While the optimization is off, or either argument is null, the original runs
        /// unchanged. Otherwise a sound already in the list is skipped entirely, so it is neither
        /// added nor subscribed to OnDestroyingSfx a second time.
        /// </summary>
        internal static bool Prefix(ZSFX sfx, List<ZSFX> ___m_loopingSfx, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            if (!RuntimeOptimizations.Running || sfx == null || ___m_loopingSfx == null) return true;
            return !AlreadyRegistered(___m_loopingSfx, sfx);
        }
        /// <summary>
        /// Linear scan by reference identity, ignoring any Equals or Unity equality override.
        /// Example: for a list [a, b] and sfx b, the loop matches at index 1 and returns true.
        /// </summary>
        internal static bool AlreadyRegistered(List<ZSFX> sounds, ZSFX sfx)
        {
            for (int i = 0; i < sounds.Count; i++) if (ReferenceEquals(sounds[i], sfx)) return true;
            return false;
        }
    }
}
