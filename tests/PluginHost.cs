using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BlastedSwimmingTarredBugFix;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Harmony patches and the mod's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlastedSwimmingTarredBugFix.Tests;

/// <summary>
/// Loads the plugin the way the example does (its GameObject, AddComponent, a frame) and captures the
/// console; Dispose destroys the plugin, then everything else in the scene, and forgets other plugins.
/// </summary>
internal sealed class PluginHost : IDisposable
{
    private readonly TextWriter _out = System.Console.Out, _error = System.Console.Error;
    private readonly StringWriter _log = new StringWriter();
    internal readonly GameObject Manager;
    internal readonly LiquidStuckFixPlugin Plugin;

    /// <param name="otherPlugins">GUIDs of plugins the loader has loaded before this one.</param>
    internal PluginHost(params string[] otherPlugins)
    {
        System.Console.SetOut(_log);
        System.Console.SetError(_log);
        foreach (string guid in otherPlugins) Chainloader.PluginInfos[guid] = new PluginInfo(new BepInPlugin(guid, guid, "1.0.0"), null);
        Manager = new GameObject("BepInEx_Manager");
        Plugin = Manager.AddComponent<LiquidStuckFixPlugin>();
        EngineLoop.RunFrame();
    }

    internal string Log => _log.ToString();

    /// <summary>The game's session, zones, networked scene and enemy HUD, as the game has them in a world.</summary>
    internal static GameObject AddWorld()
    {
        var world = new GameObject("World");
        world.AddComponent<ZNet>();
        world.AddComponent<ZoneSystem>();
        world.AddComponent<ZNetScene>();
        world.AddComponent<EnemyHud>();
        return world;
    }

    /// <summary>Methods patched under any of the plugin's Harmony ids.</summary>
    internal static string[] OwnedPatches() => Harmony.GetAllPatchedMethods()
        .Where(method => Harmony.GetPatchInfo(method).Owners.Any(owner => owner.StartsWith(LiquidStuckFixPlugin.ModGuid, StringComparison.Ordinal)))
        .Select(method => method.DeclaringType?.Name + "." + method.Name).ToArray();

    public void Dispose()
    {
        Object.Destroy(Manager);
        foreach (GameObject gameObject in Resources.FindObjectsOfTypeAll<GameObject>())
            if (gameObject && gameObject.transform.parent == null) Object.Destroy(gameObject);
        Chainloader.PluginInfos.Clear();
        System.Console.SetOut(_out);
        System.Console.SetError(_error);
    }
}
