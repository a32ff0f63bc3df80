/*
 * Checks the plugin's whole lifecycle through PluginHost. The startup log must name every module
 * as installed or skipped, with nothing failed. Patches exist while the host lives and are all
 * gone after disposal. The building renderer's separate Harmony session follows the plugin
 * component's enabled state. The tests also check that the plugin defers to another plugin
 * identified by GUID and that its liquid settings are registered with ServerSync and locked by the
 * server.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;
using Xunit;

namespace BlastedSwimmingTarredBugFix.Tests;

public class PluginLifecycleTests
{
    [Fact]
    public void LoadsEveryModuleAndLeavesNoPatchAfterDestroy()
    {
        string log;
        using (var host = new PluginHost())
        {
            log = host.Log;
            Assert.Contains("BlastedSwimmingTarredBugFix 1.3.3 loaded", log);
            // Contains matches substrings, so lines listed without trailing punctuation still
            // pass.
            foreach (string line in new[]
            {
                "Installed LiquidVolume lifetime compatibility.",
                "Installed guarded scene cleanup, early view cleanup, and loading recovery.",
                "Installed runtime optimization: Chebyshev distance allocation.",
                "Installed runtime optimization: Hotbar key allocation.",
                "Installed runtime optimization: Collision contact allocation.",
                "Installed runtime optimization: Completed material fades.",
                "Installed runtime optimization: Cooking station slot keys.",
                "Installed runtime optimization: Looping sound registration.",
                "Installed equipment modifier float reads.",
                "Installed runtime lifetime guard: EffectArea removed characters.",
                "Installed runtime lifetime guard: Settings graphics event cleanup.",
                "Installed runtime lifetime guard: Sign teardown guard.",
                "Installed runtime lifetime guard: Unlock summary player lifetime.",
                "Installed Heightmap initialization capacity reservation.",
                "Installed own-collider lookup optimization.",
                "Installed support center Transform lookup optimization.",
                "Installed live Heightmap queued-rebuild lookup optimization.",
                "Installed Character removal tracking, StatusEffect teardown guard, and Character.OnDestroy repair.",
                "MagicPlugin is not loaded; MagicPlugin-specific compatibility fixes are inactive.",
                "Installed remote bug-repellent state correction",
                "Installed settled scene creation and cleanup skip.",
                "Installed crafting tab sound fix (client only).",
                // The four modules pinned to the game's IL decline on any other build.
                "Skipped building snow material optimization: Building snow dependency changed",
                "Skipped TTL lookup sharing: Unknown TTL dependency",
                "Unchanged snow rebuild optimization skipped",
                "Terrain compiler cleanup skipped",
            })
                Assert.Contains(line, log);
            // No module may report a failure; expected skips are already listed above.
            Assert.DoesNotContain("failed", log);
            // The modules that log nothing when they install: their patches are in place.
            string[] patched = PluginHost.OwnedPatches();
            Assert.Contains("Character.SetLiquidLevel", patched);
            Assert.Contains("ConnectPanel.Start", patched);
            var renderer = host.Manager.GetComponent<BuildingBatchRenderer>();
            // Assert.True on a Unity object tests that it exists, through UnityEngine.Object's
            // implicit bool conversion.
            Assert.True(renderer);

            // In a world the renderer starts its session; it is disabled and enabled with the plugin.
            const string session = "zenritor.blastedswimmingtarredbugfix.ClientBuildingRendering";
            PluginHost.AddWorld();
            new GameObject("Player", typeof(ZNetView), typeof(Player));
            // The session starts within the frame after a world and a player with a network view
            // exist.
            EngineLoop.RunFrame();
            Assert.True(HarmonyLib.Harmony.HasAnyPatches(session));
            // Disabling the plugin component disables the renderer and removes every session patch
            // immediately, before any frame runs.
            host.Plugin.enabled = false;
            Assert.False(renderer.enabled);
            Assert.False(HarmonyLib.Harmony.HasAnyPatches(session));
            host.Plugin.enabled = true;
            // After re-enabling and one frame, both the renderer and its session patches are back.
            EngineLoop.RunFrame();
            Assert.True(renderer.enabled);
            Assert.True(HarmonyLib.Harmony.HasAnyPatches(session));
        }
        // Disposing the host removes every patch the plugin owns, session included.
        Assert.Empty(PluginHost.OwnedPatches());
    }

    [Theory]
    [InlineData(LiquidStuckFixPlugin.MyPitsDontLeakGuid, "MyPitsDontLeak detected; skipping the integrated LiquidVolume lifetime patches.", "LiquidVolume.OnDestroy")]
    [InlineData(LiquidStuckFixPlugin.ScenicGuid, "Scenic detected; skipping the integrated scene cleanup patch.", "ZNetScene.RemoveObjects")]
    public void StandsAsideForThePluginThatDoesTheSameJob(string guid, string line, string method)
    {
        // The host is started with the other plugin's GUID; the plugin must log the matching line
        // and leave that one method unpatched.
        using var host = new PluginHost(guid);
        Assert.Contains(line, host.Log);
        Assert.DoesNotContain(method, PluginHost.OwnedPatches());
    }

    [Fact]
    public void LiquidSettingsAreSyncedAndLockedByTheServer()
    {
        using var host = new PluginHost();
        // The ConfigSync instance sits in a private static field, so it is read by reflection; the
        // null-forgiving operators assume both the field and its value exist.
        var sync = (ConfigSync)typeof(LiquidStuckFixPlugin).GetField("SyncedConfig", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // Current and minimum versions are equal, the mod is required, and the settings are locked
        // to the server.
        Assert.Equal(("BlastedSwimmingTarredBugFix", "1.3.3", "1.3.3", true, true),
            (sync.DisplayName, sync.CurrentVersion, sync.MinimumRequiredVersion, sync.ModRequired, sync.IsLocked));
        // BepInEx returns the existing entry when a section and key are bound again, so
        // Assert.Same proves these are the plugin's entries and the defaults false and 0 given
        // here are ignored.
        ConfigEntryBase enabled = host.Plugin.Config.Bind("Liquid", "Enabled", false, "");
        ConfigEntryBase padding = host.Plugin.Config.Bind("Liquid", "BoundsPadding", 0f, "");
        Assert.Same(LiquidStuckFixPlugin.LiquidEnabled, enabled);
        Assert.Same(LiquidStuckFixPlugin.BoundsPadding, padding);
        // BoundsPadding keeps the plugin's own default of 0.75, not the 0 passed above.
        Assert.Equal(0.75f, LiquidStuckFixPlugin.BoundsPadding.Value);
        foreach (ConfigEntryBase entry in new[] { enabled, padding })
        {
            // Each entry's description carries the ServerSync suffix, and the entry is registered
            // in allConfigs with synchronisation on.
            Assert.EndsWith("[Synced with Server]", entry.Description);
            Assert.Contains(sync.allConfigs, synced => synced.BaseConfig == entry && synced.SynchronizedConfig);
        }
    }
}
