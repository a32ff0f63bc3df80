/*
 * Exercises the liquid-tracking patches against stub game objects. Each test builds a liquid
 * volume with a trigger box and a swimmer or floater. It then drives the game's own entry points
 * (SetLiquidLevel, UpdateFloaters, UpdateWater, TeleportTo, EngineLoop.RunFrame) and checks the
 * level fields and per-medium counters afterward. Every test opens a PluginHost in a using
 * statement, so the plugin is loaded for that test and disposed after it. A cleared state is
 * asserted as None in each level field and a zero counter. Water is index 0 and tar index 1 of
 * m_liquids, matching the (int)LiquidType casts.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BlastedSwimmingTarredBugFix.Tests;

public class LiquidTests
{
    /// <summary>
    /// Value every level field must hold once its liquid is cleared; Assert.Equal compares floats
    /// exactly, so it must equal what the plugin writes bit for bit.
    /// </summary>
    private const float None = -10000f;

    /// <summary>A liquid whose surface is at <paramref name="position"/>, its trigger a 10 x 4 x 10 m box below it.</summary>
    private static T Liquid<T>(Vector3 position) where T : Component
    {
        // The object goes on the WaterVolume layer, the same layer FullProbeBufferKeepsState later
        // puts its non-liquid clutter on.
        var gameObject = new GameObject(typeof(T).Name) { layer = LayerMask.NameToLayer("WaterVolume") };
        gameObject.transform.position = position;
        var trigger = gameObject.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        // A centre of -2 with height 4 spans y from -4 to 0, so the top face sits at the object's
        // position and a swimmer at y = -1 is inside.
        trigger.center = new Vector3(0f, -2f, 0f);
        trigger.size = new Vector3(10f, 4f, 10f);
        // Added last, so the trigger already exists when Unity runs the component's Awake inside
        // AddComponent.
        return gameObject.AddComponent<T>();
    }

    /// <summary>
    /// The player gets a default capsule collider and no liquid registration; tests set levels by
    /// hand or call AddFloater.
    /// </summary>
    private static Player Swimmer(Vector3 position)
    {
        var gameObject = new GameObject("player");
        gameObject.transform.position = position;
        gameObject.AddComponent<CapsuleCollider>();
        return gameObject.AddComponent<Player>();
    }

    // The guard cannot bound a source with no enabled collider and then keeps its level (by design), so a
    // stale level is one from a volume the player has left (false), or from a volume whose trigger is disabled
    // while its solid basin, well below the player, remains and bounds it (true).
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void StaleLevelIsRejectedAndClearedOnlyWhileTheFixIsOn(bool tornDown)
    {
        using var host = new PluginHost();
        WaterVolume water = Liquid<WaterVolume>(Vector3.zero);
        // A solid 1 m box centred 5 m down spans y from -5.5 to -4.5; it stays enabled when the
        // trigger is disabled, so the volume still has bounds, all below the player at y = -1.
        var basin = water.gameObject.AddComponent<BoxCollider>();
        basin.center = new Vector3(0f, -5f, 0f);
        basin.size = new Vector3(10f, 1f, 10f);
        Player player = Swimmer(new Vector3(0f, -1f, 0f));
        water.AddFloater(player);
        // After one update the player is inside: the water level and combined level equal the
        // surface height 0, and the water counter is 1.
        water.UpdateFloaters();
        Assert.Equal((0f, 0f, 1), (player.m_waterLevel, player.m_liquidLevel, player.m_liquids[0]));

        // GetComponent returns the trigger added in Liquid, so only the trigger is disabled and
        // the basin remains.
        if (tornDown) water.GetComponent<BoxCollider>().enabled = false;
        else player.transform.position = new Vector3(20f, -1f, 0f);
        // The level 0.5 comes from a volume that no longer bounds the player, so it is rejected
        // and the existing state is cleared as well, not merely left in place.
        player.SetLiquidLevel(0.5f, LiquidType.Water, water);
        Assert.Equal((None, None, 0), (player.m_waterLevel, player.m_liquidLevel, player.m_liquids[0]));

        // With the setting off, the same stale call is not rejected; the finally restores the
        // static setting so later tests run with it on.
        LiquidStuckFixPlugin.LiquidEnabled.Value = false;
        try { player.SetLiquidLevel(0.5f, LiquidType.Water, water); }
        finally { LiquidStuckFixPlugin.LiquidEnabled.Value = true; }
        Assert.Equal(0.5f, player.m_liquidLevel);
    }

    [Theory]
    [InlineData(LiquidType.Water)]
    [InlineData(LiquidType.Tar)]
    public void LiquidDropsAFloaterThatLeftItBeforeUpdatingItsFloaters(LiquidType type)
    {
        using var host = new PluginHost();
        // Tar uses LiquidSurface and water uses WaterVolume; both expose m_inWater, which the test
        // fills directly instead of through AddFloater, setting the counter by hand.
        List<IWaterInteractable> inside = type == LiquidType.Tar ? Liquid<LiquidSurface>(Vector3.zero).m_inWater : Liquid<WaterVolume>(Vector3.zero).m_inWater;
        var crate = new GameObject("crate");
        crate.transform.position = new Vector3(0f, -1f, 0f);
        crate.AddComponent<BoxCollider>();
        var floating = crate.AddComponent<Floating>();
        inside.Add(floating);
        floating.m_liquids[(int)type] = 1;
        // One frame runs the volumes' updates; the crate at y = -1 is inside, so its medium's
        // level becomes 0, and Math.Max reads that level provided the other stays below 0.
        EngineLoop.RunFrame();
        Assert.Equal(0f, Math.Max(floating.m_waterLevel, floating.m_tarLevel));

        // Moved past the 5 m half-width before the next frame, the crate must be dropped from
        // m_inWater, with both levels None and its medium's counter zeroed.
        crate.transform.position = new Vector3(20f, -1f, 0f);
        EngineLoop.RunFrame();
        Assert.Empty(inside);
        Assert.Equal((None, None, 0), (floating.m_waterLevel, floating.m_tarLevel, floating.m_liquids[(int)type]));
    }

    // The only test that lets the recovery probe run (it runs at most every 0.5 s of real time).
    [Fact]
    public void LocalPlayerInNoLiquidLosesItsStaleLevelAfterUpdateWater()
    {
        using var host = new PluginHost();
        Player player = Swimmer(new Vector3(20f, -1f, 0f));
        // A stale state with no collider anywhere near x = 20: water level 0, combined level 0 and
        // counter 1.
        player.m_waterLevel = player.m_liquidLevel = 0f;
        player.m_liquids[0] = 1;
        // This call must be the probe's first run in the test, since the probe is throttled by
        // real time.
        player.UpdateWater(0.02f);
        Assert.Equal((None, None, 0), (player.m_waterLevel, player.m_liquidLevel, player.m_liquids[0]));
    }

    [Fact]
    public void AcceptedTeleportClearsEveryLiquid()
    {
        using var host = new PluginHost();
        Player player = Swimmer(Vector3.zero);
        player.m_waterLevel = player.m_tarLevel = player.m_liquidLevel = 0f;
        player.m_liquids[0] = player.m_liquids[1] = 1;
        // While m_teleporting is set, TeleportTo refuses the request, and a refused teleport
        // leaves the liquid state untouched.
        player.m_teleporting = true;
        Assert.False(player.TeleportTo(new Vector3(100f, 0f, 0f), Quaternion.identity, false));
        Assert.Equal(0f, player.m_liquidLevel);

        player.m_teleporting = false;
        // An accepted teleport sets water, tar and the combined level to None and zeroes both
        // counters, so no liquid is carried to the destination.
        Assert.True(player.TeleportTo(new Vector3(100f, 0f, 0f), Quaternion.identity, false));
        Assert.Equal((None, None, None), (player.m_waterLevel, player.m_tarLevel, player.m_liquidLevel));
        Assert.Equal(new[] { 0, 0 }, player.m_liquids);
    }

    [Fact]
    public void LiquidVolumeDisposesOnlyBuffersThatExist()
    {
        using var host = new PluginHost();
        // live keeps its buffers and released disposes them by hand after the frame; never is
        // created after the only frame and is destroyed without running one.
        var live = new GameObject("live").AddComponent<LiquidVolume>();
        var released = new GameObject("released").AddComponent<LiquidVolume>();
        EngineLoop.RunFrame();
        // These are copies of the NativeArray structs that share the same memory, so they can show
        // afterward that the memory itself was disposed, not just the fields.
        NativeArray<RaycastHit> hits = live.m_raycastHits;
        NativeArray<RaycastCommand> commands = live.m_raycastCommands;
        released.m_raycastHits.Dispose();
        released.m_raycastCommands.Dispose();
        var never = new GameObject("never").AddComponent<LiquidVolume>();
        // Destroying all three must log no exception, including for buffers already disposed or
        // never created.
        foreach (LiquidVolume volume in new[] { never, released, live }) Object.Destroy(volume.gameObject);
        Assert.DoesNotContain("Exception", host.Log);
        Assert.False(live.m_raycastHits.IsCreated || live.m_raycastCommands.IsCreated);
        // Reading Length through the earlier copies throws ObjectDisposedException, proving live's
        // buffers were released.
        Assert.Throws<ObjectDisposedException>(() => hits.Length);
        Assert.Throws<ObjectDisposedException>(() => commands.Length);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LiquidCountersStopAtZeroAndIntMaxValue(bool floating)
    {
        using var host = new PluginHost();
        var gameObject = new GameObject("floater");
        // Floating and Character are both driven through IWaterInteractable, whose Increment and
        // Decrement return the new counter value.
        IWaterInteractable target = floating ? gameObject.AddComponent<Floating>() : gameObject.AddComponent<Character>();
        int[] counters = floating ? ((Floating)target).m_liquids : ((Character)target).m_liquids;
        // Decrementing a zero counter stays at 0 instead of going to -1.
        Assert.Equal(0, target.Decrement(LiquidType.Water));
        // A counter already at -3 is treated as zero, so one increment yields 1 rather than -2.
        counters[1] = -3;
        Assert.Equal(1, target.Increment(LiquidType.Tar));
        // At int.MaxValue an increment saturates instead of wrapping to int.MinValue.
        counters[1] = int.MaxValue;
        Assert.Equal(int.MaxValue, target.Increment(LiquidType.Tar));
        // Water stays 0 after the earlier decrement and tar holds int.MaxValue.
        Assert.Equal(new[] { 0, int.MaxValue }, counters);
    }

    // A water level from the tar pit the player stands in is of the wrong medium: rejected, and the probe,
    // which finds only tar, clears the water alone.
    [Fact]
    public void TarAndWaterAreTypedApart()
    {
        using var host = new PluginHost();
        LiquidSurface tar = Liquid<LiquidSurface>(Vector3.zero);
        Player player = Swimmer(new Vector3(0f, -1f, 0f));
        // Stale water state: level 0.5 and counter 1, with only a tar pit present.
        player.m_waterLevel = player.m_liquidLevel = 0.5f;
        player.m_liquids[0] = 1;
        tar.AddFloater(player);
        tar.UpdateFloaters();
        // Entering the tar sets the tar level to the surface height 0 but leaves the combined
        // level at the stale water value 0.5.
        Assert.Equal((0f, 0.5f), (player.m_tarLevel, player.m_liquidLevel));

        player.SetLiquidLevel(0.7f, LiquidType.Water, tar);
        // After the rejection, the combined level falls to the tar level 0, and the counters
        // become water 0 and tar 1.
        Assert.Equal((None, 0f, 0f), (player.m_waterLevel, player.m_tarLevel, player.m_liquidLevel));
        Assert.Equal(new[] { 0, 1 }, player.m_liquids);
    }

    // Colliders on the water layer that are no liquid: while they fill the whole probe buffer, there may be
    // liquid past them, and the stale level is rejected but the state kept.
    [Theory]
    [InlineData(255, None)]
    [InlineData(256, 0.5f)]
    public void FullProbeBufferKeepsState(int colliders, float waterLevel)
    {
        using var host = new PluginHost();
        WaterVolume water = Liquid<WaterVolume>(Vector3.zero);
        // At x = 20 the player is outside the water volume, so the 0.9 level is stale.
        Player player = Swimmer(new Vector3(20f, -1f, 0f));
        player.m_waterLevel = player.m_liquidLevel = 0.5f;
        var clutter = new GameObject("clutter") { layer = water.gameObject.layer };
        clutter.transform.position = player.transform.position;
        // Every collider sits on one object at the player's position on the water layer, so each
        // is a probe hit that is no liquid.
        for (int i = 0; i < colliders; i++) clutter.AddComponent<BoxCollider>();
        player.SetLiquidLevel(0.9f, LiquidType.Water, water);
        // With 255 the probe sees them all and finds no liquid, so the level clears to None. With
        // 256 the buffer is full and the level stays at 0.5, even though 0.9 is still rejected.
        Assert.Equal(waterLevel, player.m_waterLevel);
    }
}
