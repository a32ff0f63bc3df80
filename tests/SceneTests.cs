/*
 * Checks the plugin's handling of ZNetScene. The first test runs with and without the scenic
 * plugin guid and compares which stale registrations RemoveObjects cleans. The second counts clean
 * passes to see when CreateDestroyObjects actually runs its body. Each test opens a PluginHost and
 * adds a world before using ZNetScene.instance, and disposing the host ends the test.
 */
using System.Collections.Generic;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BlastedSwimmingTarredBugFix.Tests;

public class SceneTests
{
    /// <summary>
    /// Each call makes a fresh GameObject, so the four views below are distinct and each has its
    /// own ZDO.
    /// </summary>
    private static ZNetView View() => new GameObject("rock").AddComponent<ZNetView>();

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RegistrationsOutOfTheCurrentListsAreCleanedInOnePass(bool scenic)
    {
        using var host = scenic ? new PluginHost(LiquidStuckFixPlugin.ScenicGuid) : new PluginHost();
        PluginHost.AddWorld();
        ZNetScene scene = ZNetScene.instance;
        // gone is left out of the current list passed to RemoveObjects, so it must be destroyed,
        // unregistered and its ZDO freed; kept is in the list and must stay registered.
        ZNetView gone = View(), kept = View(), early = View(), unbound = View();
        ZDO goneZdo = gone.GetZDO(), earlyZdo = early.GetZDO(), unboundZdo = unbound.GetZDO();
        // The game's view leaves its registration to the scene; the mod's hook drops it at once.
        Object.Destroy(early.gameObject);
        Assert.Equal(scenic, scene.FindInstance(earlyZdo) is not null);
        // After the reset, unboundZdo is still in the current list while its view no longer holds
        // that ZDO.
        unbound.ResetZDO();
        scene.RemoveObjects(new List<ZDO> { kept.GetZDO(), earlyZdo, unboundZdo }, new List<ZDO>());
        Assert.False(gone);
        Assert.Null(scene.FindInstance(goneZdo));
        Assert.Null(ZDOMan.instance.GetZDO(goneZdo.m_uid));
        Assert.Same(kept, scene.FindInstance(kept.GetZDO()));
        // Only the mod's pass also cleans a current registration whose view no longer serves its ZDO.
        Assert.Equal(scenic, (bool)unbound);
        Assert.Equal(scenic, scene.FindInstance(unboundZdo) is not null);
        Assert.DoesNotContain("Exception", host.Log);
    }

    /// <summary>
    /// An empty postfix: its presence alone as another Harmony patch on CreateObject makes every
    /// call run.
    /// </summary>
    private static void Foreign() { }

    // Whether the call ran CreateDestroyObjects' body: its clean RemoveObjects pass is counted.
    private static bool Ran()
    {
        uint passes = ZNetSceneRemoveObjectsPatch.CleanPasses;
        ZNetScene.instance.CreateDestroyObjects();
        return ZNetSceneRemoveObjectsPatch.CleanPasses != passes;
    }

    [Fact]
    public void SettledSceneSkipsCreateDestroyObjectsUntilSomethingChanges()
    {
        using var host = new PluginHost();
        PluginHost.AddWorld();
        // The flag is reset right after the component is added, so only the prefab's view is built
        // with it set.
        ZNetView.m_forceDisableInit = true;
        var prefab = new GameObject("rock");
        prefab.AddComponent<ZNetView>();
        ZNetView.m_forceDisableInit = false;
        ZNetScene.instance.AddPrefab(prefab);
        new GameObject("player").AddComponent<Player>();
        EngineLoop.RunFrame();
        Assert.False(Ran());

        ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(5f, 0f, 5f), "rock".GetStableHashCode());
        // A new ZDO makes the next two calls run, after which the scene is settled and calls skip.
        Assert.Equal(new[] { true, true, false, false }, new[] { Ran(), Ran(), Ran(), Ran() });
        Assert.True(ZNetScene.instance.FindInstance(zdo));
        Thread.Sleep(300);
        // After the pause, exactly one more call runs before skipping resumes.
        Assert.Equal(new[] { true, false }, new[] { Ran(), Ran() });

        var other = new Harmony("tests.other");
        other.Patch(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.CreateObject)), postfix: new HarmonyMethod(typeof(SceneTests), nameof(Foreign)));
        try { Assert.Equal(new[] { true, true, true }, new[] { Ran(), Ran(), Ran() }); }
        finally { other.UnpatchSelf(); }
    }
}
