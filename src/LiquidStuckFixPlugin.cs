/*
 * Bootstraps the mod under BepInEx: it binds a server-synced configuration, then installs six
 * feature modules, each through its own Harmony instance, so any one module can be unpatched
 * without touching the others. Installation goes through TryInitializeModule, which logs and
 * swallows a module's exception so the remaining modules still load. While the mod runs, Update
 * drives the creature removal tracker only once the character lifecycle module reports itself
 * installed. OnDestroy stops the modules, and each stop routine forgets its Harmony instance only
 * after its removal has been confirmed.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;

namespace BlastedSwimmingTarredBugFix;

/// <summary>
/// Composition root for the independent liquid state, LiquidVolume lifetime, integrated cleanup,
/// character-lifecycle compatibility, MagicPlugin compatibility, and F2 player-list compatibility
/// modules.
/// </summary>
[BepInPlugin(ModGuid, ModName, ModVersion)]
[BepInDependency(MyPitsDontLeakGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(ScenicGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(MagicPluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class LiquidStuckFixPlugin : BaseUnityPlugin
{
    public const string ModGuid = "zenritor.blastedswimmingtarredbugfix";
    public const string ModName = "BlastedSwimmingTarredBugFix";
    public const string ModVersion = "1.2.6";

    internal const string MyPitsDontLeakGuid = "ModAuthorA.MyPitsDontLeak";
    internal const string ScenicGuid = "modauthorb.valheim.scenic";
    internal const string MagicPluginGuid = "ModAuthorC.MagicPlugin";

    private const string LiquidHarmonyId = ModGuid + ".LiquidState";
    private const string LiquidVolumeHarmonyId = ModGuid + ".LiquidVolumeLifetime";
    private const string SceneCleanupHarmonyId = ModGuid + ".SceneCleanup";
    private const string CharacterLifecycleHarmonyId = ModGuid + ".CharacterLifecycle";
    private const string MagicPluginHarmonyId = ModGuid + ".MagicPlugin";
    private const string SessionPlayerListFontHarmonyId = ModGuid + ".SessionPlayerListFont";

    /// <summary>
    /// Registers the mod with ServerSync as required, with the minimum version equal to the current
    /// one, so peers are expected to have it at this version or later.
    /// </summary>
    private static readonly ConfigSync SyncedConfig = new(ModGuid)
    {
        DisplayName = ModName,
        CurrentVersion = ModVersion,
        MinimumRequiredVersion = ModVersion,
        ModRequired = true
    };

    /// <summary>
    /// One Harmony instance per module, kept after installation so that module's patches can be
    /// removed by owner id. A field still non-null after shutdown marks a module whose removal was
    /// not confirmed.
    /// </summary>
    private Harmony _liquidHarmony;
    private Harmony _liquidVolumeHarmony;
    private Harmony _sceneCleanupHarmony;
    private Harmony _characterLifecycleHarmony;
    private Harmony _magicPluginHarmony;
    private Harmony _sessionPlayerListFontHarmony;

    internal static ManualLogSource Log { get; private set; }
    /// <summary>
    /// Alias of Log for callers that use this name.
    /// </summary>
    internal static ManualLogSource ModLogger => Log;

    internal static ConfigEntry<bool> LockConfiguration { get; private set; }
    internal static ConfigEntry<bool> LiquidEnabled { get; private set; }
    internal static ConfigEntry<float> BoundsPadding { get; private set; }

    private void Awake()
    {
        // Log is assigned first because binding and every module installation log through it,
        // including the error path in TryInitializeModule.
        Log = Logger;
        BindConfiguration();
        InstallLiquidAndSceneModules();
        InstallCompatibilityModules();
        Log.LogInfo($"{ModName} {ModVersion} loaded");
    }

    private void Update()
    {
        if (CharacterLifecycleCompatibility.IsInstalled)
            CreatureRemovalTracker.Update();
    }

    private void OnDestroy()
    {
        // Stop order: MagicPlugin, character lifecycle and scene cleanup first, then liquid volume
        // and liquid state, with the player-list font module last.
        StopMagicPluginModule();
        StopCharacterLifecycleModule();
        StopSceneCleanupModule();
        StopLiquidVolumeModule();
        StopLiquidStateModule();
        StopSessionPlayerListFontModule();
    }

    private void BindConfiguration()
    {
        LockConfiguration = Config.Bind(
            "Synchronization",
            "LockConfiguration",
            true,
            "Lock the synchronized liquid settings to the server's values.");
        // Registered as the locking entry, so it decides whether the synced entries below follow
        // the server's values.
        SyncedConfig.AddLockingConfigEntry(LockConfiguration);

        LiquidEnabled = BindSynced(
            "Liquid",
            "Enabled",
            true,
            "Enable stale water and tar state protection.");
        BoundsPadding = BindSynced(
            "Liquid",
            "BoundsPadding",
            0.75f,
            "Meters added to liquid source and target bounds while validating stale water or tar state.");
    }

    /// <summary>
    /// Every synced entry gets the server suffix in its description and is marked for
    /// synchronization, which lets the server overwrite its local value.
    /// </summary>
    private ConfigEntry<T> BindSynced<T>(string section, string key, T defaultValue, string description)
    {
        var entry = Config.Bind(section, key, defaultValue, description + " [Synced with Server]");
        SyncedConfig.AddConfigEntry(entry).SynchronizedConfig = true;
        return entry;
    }

    private void InstallLiquidAndSceneModules()
    {
        // The local is captured by the lambda and also stored in the field beforehand. This way
        // the field still holds the instance if TryInstall throws, and any patches made before the
        // throw can be removed on shutdown.
        Harmony liquidHarmony = new(LiquidHarmonyId);
        _liquidHarmony = liquidHarmony;
        TryInitializeModule("Liquid state", () => LiquidStateModule.TryInstall(liquidHarmony));

        Harmony liquidVolumeHarmony = new(LiquidVolumeHarmonyId);
        _liquidVolumeHarmony = liquidVolumeHarmony;
        TryInitializeModule(
            "LiquidVolume lifetime compatibility",
            () => LiquidVolumeLifetimeInstaller.TryInstall(liquidVolumeHarmony));

        Harmony sceneCleanupHarmony = new(SceneCleanupHarmonyId);
        _sceneCleanupHarmony = sceneCleanupHarmony;
        TryInitializeModule("Integrated scene cleanup", () => SceneCleanupInstaller.TryInstall(sceneCleanupHarmony));
    }

    /// <summary>
    /// Runs after the liquid and scene modules in Awake, so those are installed first even if a
    /// compatibility module fails.
    /// </summary>
    private void InstallCompatibilityModules()
    {
        Harmony characterLifecycleHarmony = new(CharacterLifecycleHarmonyId);
        _characterLifecycleHarmony = characterLifecycleHarmony;
        TryInitializeModule(
            "Character lifecycle compatibility",
            () => CharacterLifecycleCompatibility.TryInstall(characterLifecycleHarmony));

        Harmony magicPluginHarmony = new(MagicPluginHarmonyId);
        _magicPluginHarmony = magicPluginHarmony;
        TryInitializeModule(
            "MagicPlugin compatibility",
            () => MagicPluginCompatibility.TryInstall(magicPluginHarmony));

        Harmony sessionPlayerListFontHarmony = new(SessionPlayerListFontHarmonyId);
        _sessionPlayerListFontHarmony = sessionPlayerListFontHarmony;
        TryInitializeModule(
            "F2 player-list font compatibility",
            () => SessionPlayerListFontFix.TryInstall(sessionPlayerListFontHarmony));
    }

    /// <summary>
    /// Any exception from install is logged as an error and not rethrown, so one failing module is
    /// skipped while later modules still install.
    /// </summary>
    private static void TryInitializeModule(string capability, Action install)
    {
        try
        {
            install();
        }
        catch (Exception exception)
        {
            Log.LogError($"{capability} initialization failed safely: {exception}");
        }
    }

    /// <summary>
    /// The mod's own replacement patches must be gone before the external patches are restored. If
    /// removal cannot be confirmed, restoration is skipped and the field stays set.
    /// </summary>
    private void StopMagicPluginModule()
    {
        if (_magicPluginHarmony is null)
            return;

        if (!TryUnpatch(_magicPluginHarmony, "MagicPlugin"))
        {
            Log.LogError("Skipped restoring the original MagicPlugin patches because BlastedSwimmingTarredBugFix replacement removal failed.");
            return;
        }

        try
        {
            // The field is cleared only when RestoreExternalPatchesAndReset returns true; false or
            // an exception leaves it set.
            if (MagicPluginCompatibility.RestoreExternalPatchesAndReset())
                _magicPluginHarmony = null;
        }
        catch (Exception exception)
        {
            Log.LogError($"MagicPlugin compatibility state could not be restored: {exception}");
        }
    }

    private void StopSessionPlayerListFontModule()
    {
        // With no Harmony instance there are no patches to remove, but Dispose still runs. With an
        // instance, Dispose waits for a confirmed unpatch.
        if (_sessionPlayerListFontHarmony is null)
        {
            SessionPlayerListFontFix.Dispose();
            return;
        }

        if (TryUnpatch(_sessionPlayerListFontHarmony, "F2 player-list font compatibility"))
        {
            SessionPlayerListFontFix.Dispose();
            _sessionPlayerListFontHarmony = null;
        }
    }

    private void StopCharacterLifecycleModule()
    {
        // The tracker is cleared first, whether or not patches were ever installed or can be
        // removed.
        CreatureRemovalTracker.Clear();
        if (_characterLifecycleHarmony is null)
            return;

        // Installation state is reset and the instance forgotten only after TryUnpatch confirms
        // that nothing owned remains.
        if (TryUnpatch(_characterLifecycleHarmony, "Character lifecycle"))
        {
            CharacterLifecycleCompatibility.ResetInstallationState();
            _characterLifecycleHarmony = null;
        }
    }

    private void StopSceneCleanupModule()
    {
        if (_sceneCleanupHarmony is null)
            return;

        if (TryUnpatch(_sceneCleanupHarmony, "scene cleanup"))
        {
            SceneCleanupInstaller.ResetInstallationState();
            _sceneCleanupHarmony = null;
        }
    }

    private void StopLiquidVolumeModule()
    {
        if (_liquidVolumeHarmony is null)
            return;

        if (TryUnpatch(_liquidVolumeHarmony, "LiquidVolume lifetime"))
        {
            LiquidVolumeLifetimeInstaller.ResetInstallationState();
            _liquidVolumeHarmony = null;
        }
    }

    private void StopLiquidStateModule()
    {
        if (_liquidHarmony is null)
            return;

        try
        {
            // This module is removed through LiquidStateModule.Uninstall rather than TryUnpatch;
            // only a true result lets the instance be dropped.
            if (LiquidStateModule.Uninstall(_liquidHarmony))
                _liquidHarmony = null;
        }
        catch (Exception exception)
        {
            Log.LogError($"Liquid state patches could not be fully removed: {exception}");
        }
    }

    /// <summary>
    /// Removes every patch owned by the instance, then checks GetPatchedMethods for survivors
    /// instead of trusting UnpatchSelf alone. It returns false on the first remaining patch or when
    /// the check itself throws. It returns true when nothing owned remains, even if UnpatchSelf
    /// threw.
    /// </summary>
    internal static bool TryUnpatch(Harmony harmony, string capability)
    {
        // Kept rather than rethrown, so verification still runs and the error can be added to
        // whichever message gets logged.
        Exception removeFailure = null;

        try
        {
            harmony.UnpatchSelf();
        }
        catch (Exception exception)
        {
            removeFailure = exception;
        }

        try
        {
            // The loop never goes past its first item: any method still patched by this instance
            // is reported and ends the check with false.
            foreach (MethodBase patchedMethod in harmony.GetPatchedMethods())
            {
                string failureDetail = removeFailure is null
                    ? string.Empty
                    : $" UnpatchSelf also reported: {removeFailure}";
                string methodName = patchedMethod.DeclaringType?.FullName ?? "<unknown type>";
                Log.LogError(
                    $"{capability} patches could not be fully removed; {ModName} still owns a patch on {methodName}.{patchedMethod.Name}.{failureDetail}");
                return false;
            }
        }
        catch (Exception verificationFailure)
        {
            string removeFailureDetail = removeFailure is null
                ? string.Empty
                : $" UnpatchSelf also reported: {removeFailure}";
            Log.LogError(
                $"Could not verify that {capability} patches were fully removed: {verificationFailure}{removeFailureDetail}");
            return false;
        }

        // Removal threw but nothing owned is left, so this is only a warning and the result is
        // still success.
        if (removeFailure is not null)
        {
            Log.LogWarning(
                $"{capability} patch removal reported an error, but verification found no remaining owned patches: {removeFailure.Message}");
        }

        return true;
    }
}
