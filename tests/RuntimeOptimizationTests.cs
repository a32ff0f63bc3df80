/*
 * Checks each runtime optimization patch two ways. Behaviour is checked by calling the patched
 * game method and comparing results, allocated bytes or instruction counts. Resilience is checked
 * by altering a target's IL with a foreign transpiler before the host loads, then checking that
 * only that module declines. Allocated measures a second call after a warm-up, while Calls and the
 * Newarr check read the patched body through PatchProcessor.GetCurrentInstructions. Every test
 * that installs its own Harmony patch removes it in a finally, so later tests see unaltered
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BlastedSwimmingTarredBugFix.Tests;

public class RuntimeOptimizationTests
{
    private static long Allocated(Action action)
    {
        action(); // warm-up: JIT and static initializers
        // Only managed allocations on this thread between the two reads count, so 0 means the
        // second call allocated nothing on the heap here.
        long before = GC.GetAllocatedBytesForCurrentThread();
        action();
        return GC.GetAllocatedBytesForCurrentThread() - before;
    }

    /// <summary>
    /// Creates a named object at the given position, the origin by default, and adds one component.
    /// </summary>
    private static T Add<T>(string name, Vector3 position = default) where T : Component
    {
        var gameObject = new GameObject(name);
        gameObject.transform.position = position;
        return gameObject.AddComponent<T>();
    }

    [Fact]
    public void ChebyshevDistanceKeepsItsValueWithoutAnArray()
    {
        using var host = new PluginHost();
        // Per-axis differences are 3, 4 and 2, so the largest, 4, is the result; the second case
        // differs by 3, 1 and 2, giving 3.
        Assert.Equal(4f, Utils.ChebyshevDistance(new Vector3(1f, 5f, -2f), new Vector3(4f, 1f, 0f)));
        Assert.Equal(3f, Utils.ChebyshevDistance(Vector3.zero, new Vector3(-3f, 1f, 2f)));
        // The JIT may keep a non-escaping array off the heap, so the body itself is checked.
        Assert.DoesNotContain(PatchProcessor.GetCurrentInstructions(AccessTools.Method(typeof(Utils), nameof(Utils.ChebyshevDistance))), code => code.opcode == OpCodes.Newarr);
    }

    [Fact]
    public void HotbarKeyNamesAreTheSameStringsOnEveryUpdate()
    {
        using var host = new PluginHost();
        Player player = Add<Player>("player");
        player.Update();
        string[] first = player.m_hotbarKeys.ToArray();
        player.Update();
        // The expected order is Hotbar1, Hotbar1Alt, Hotbar2, and so on through Hotbar8Alt,
        // sixteen names.
        Assert.Equal(Enumerable.Range(1, 8).SelectMany(i => new[] { "Hotbar" + i, "Hotbar" + i + "Alt" }), first);
        // Assert.Same per pair proves the second update reuses the same string instances instead
        // of building new ones.
        Assert.All(first.Zip(player.m_hotbarKeys), pair => Assert.Same(pair.First, pair.Second));
    }

    private static int _contactReads;
    /// <summary>
    /// Counts every read of Collision.contacts while the counter patch is applied; it is reset just
    /// before the calls.
    /// </summary>
    private static void CountContactRead() => _contactReads++;

    [Fact]
    public void CollisionContactsAreReadWithoutTheArrayGetter()
    {
        using var host = new PluginHost();
        Character character = Add<Character>("character");
        ImpactEffect impact = Add<ImpactEffect>("arrow");
        FloatingTerrain floating = Add<FloatingTerrain>("raft");
        // The side contact has normal +x and the ground contact +y; the raft gets them in the
        // other order, so the ground is not always first.
        var side = new ContactPoint(Vector3.zero, Vector3.right);
        var ground = new ContactPoint(Vector3.zero, Vector3.up);
        var counter = new Harmony("tests.contacts");
        // A prefix on the contacts getter counts any call that still goes through the
        // array-returning property.
        counter.Patch(AccessTools.PropertyGetter(typeof(Collision), nameof(Collision.contacts)), prefix: new HarmonyMethod(typeof(RuntimeOptimizationTests), nameof(CountContactRead)));
        _contactReads = 0;
        try
        {
            character.OnCollisionStay(new Collision(new[] { side, ground }));
            impact.OnCollisionEnter(new Collision(new[] { side, ground }));
            floating.OnCollisionStay(new Collision(new[] { ground, side }));
            // An empty collision must be handled without reading contacts and without replacing
            // the arrow's last hit normal.
            impact.OnCollisionEnter(new Collision());
        }
        finally { counter.UnpatchSelf(); }
        // Each method picked the right contact: the character is grounded with normal up, the
        // arrow kept the first contact's +x, and the raft found the ground normal though it came
        // second.
        Assert.Equal((true, Vector3.up, Vector3.right, Vector3.up), (character.m_groundContact, character.m_groundNormal, impact.m_lastHitNormal, floating.m_lastGroundNormal));
        Assert.Equal(0, _contactReads);
    }

    private static bool Written(Renderer renderer)
    {
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block);
        // True when the renderer holds a non-empty property block, meaning the fader wrote to it
        // since it was last cleared with null.
        return !block.isEmpty;
    }

    [Fact]
    public void FinishedFadesStopRewritingUntilRenderersChangeOrTheSceneShutsDown()
    {
        using var host = new PluginHost();
        PluginHost.AddWorld();
        MaterialFader fader = Add<MaterialFader>("fader");
        MeshRenderer first = fader.gameObject.AddComponent<MeshRenderer>(), second = Add<MeshRenderer>("second");
        fader.m_renderers.Add(first);
        fader.m_fadeProperties.Add(new MaterialFader.FadeProperty { m_propertyName = "_Opacity", m_endValue = 1f });
        EngineLoop.RunFrame();
        first.SetPropertyBlock(null);
        // After the frame the fade is finished, so once the block is cleared another update writes
        // nothing.
        fader.Update();
        Assert.False(Written(first));
        fader.m_renderers[0] = second;
        // Swapping in a different renderer makes the fader write again.
        fader.Update();
        Assert.True(Written(second));
        second.SetPropertyBlock(null);
        ZNetScene.instance.Shutdown();
        fader.Update();
        // After the scene shutdown, an update writes once more to the same renderer, so shutdown
        // also resets the finished state.
        Assert.True(Written(second));
    }

    [Fact]
    public void CookingSlotRoundTripsUnderPrecomputedKeys()
    {
        using var host = new PluginHost();
        PluginHost.AddWorld();
        var gameObject = new GameObject("cooking");
        gameObject.AddComponent<ZNetView>();
        CookingStation station = gameObject.AddComponent<CookingStation>();
        station.SetSlot(2, "$item_meat", 12.5f, CookingStation.Status.Done, false, 0L);
        (string, float, CookingStation.Status, bool) slot = default;
        // The read must allocate nothing, since the slot keys are precomputed.
        Assert.Equal(0, Allocated(() => { station.GetSlot(2, out string item, out float time, out CookingStation.Status status, out bool has); slot = (item, time, status, has); }));
        Assert.Equal(("$item_meat", 12.5f, CookingStation.Status.Done, true), slot);
        ZDO zdo = station.m_nview.GetZDO();
        // The ZDO holds the values under the stable hashes of slot2 and slotstatus2, so the key
        // names are unchanged; Done is stored as 1.
        Assert.Equal(("$item_meat", 12.5f, 1), (zdo.GetString("slot2".GetStableHashCode()), zdo.GetFloat("slot2".GetStableHashCode()), zdo.GetInt("slotstatus2".GetStableHashCode())));
    }

    [Fact]
    public void LoopingSoundIsRegisteredOnce()
    {
        using var host = new PluginHost();
        AudioMan audio = Add<AudioMan>("audio");
        ZSFX sfx = Add<ZSFX>("loop");
        audio.RegisterLoopingSound(sfx);
        audio.RegisterLoopingSound(sfx);
        // Registering twice leaves one list entry.
        Assert.Equal(new[] { sfx }, audio.m_loopingSfx);
        // The event's compiler-generated backing field has the event's name; it is read by
        // reflection to count subscribed handlers, which must be one.
        var handlers = (Delegate)typeof(ZSFX).GetField(nameof(ZSFX.OnDestroyingSfx), BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(sfx);
        Assert.Single(handlers!.GetInvocationList());
    }

    [Fact]
    public void EquipmentModifiersAreSummedWithoutBoxing()
    {
        using var host = new PluginHost();
        Player player = Add<Player>("player");
        ItemDrop.ItemData Item(float movement, float stamina) =>
            new ItemDrop.ItemData { m_shared = { m_movementModifier = movement, m_staminaModifier = stamina } };
        player.m_rightItem = Item(-0.125f, 0f);
        player.m_chestItem = Item(-0.25f, 0.5f);
        player.m_trinketItem = Item(0f, 0.25f);
        // Movement sums to -0.125 - 0.25 + 0 = -0.375 and stamina to 0 + 0.5 + 0.25 = 0.75; all
        // are exact in binary, so exact equality holds, and the sum must not allocate.
        Assert.Equal(0, Allocated(player.UpdateModifiers));
        Assert.Equal(new[] { -0.375f, 0.75f }, player.m_equipmentModifierValues);
    }

    [Fact]
    public void HeightmapReservesItsHeightsUpFront()
    {
        using var host = new PluginHost();
        Heightmap heightmap = Add<Heightmap>("heightmap");
        heightmap.m_width = 64;
        heightmap.m_heights = new List<float>();
        heightmap.Initialize();
        // 4225 is (64 + 1) squared; Count equal to Capacity shows the list was sized once for all
        // heights, with no growth slack.
        Assert.Equal((4225, 4225), (heightmap.m_heights.Count, heightmap.m_heights.Capacity));
    }

    /// <summary>
    /// Counts call instructions in the current patched body whose target method has the given name.
    /// </summary>
    private static int Calls(MethodBase method, string name) =>
        PatchProcessor.GetCurrentInstructions(method).Count(code => code.operand is MethodInfo called && called.Name == name);

    [Fact]
    public void SupportAndCentreOfMassKeepTheirResultsThroughTheRewrittenCalls()
    {
        using var host = new PluginHost();
        // The ground box is 10 × 1 × 10 with its top at y = 0; the unit floor box spans y 0 to 1
        // and the wall above it spans 1 to 2.
        Add<BoxCollider>("ground", new Vector3(0f, -0.5f, 0f)).size = new Vector3(10f, 1f, 10f);
        WearNTear lower = Add<WearNTear>("floor", new Vector3(0f, 0.5f, 0f)), upper = Add<WearNTear>("wall", new Vector3(0f, 1.5f, 0f));
        foreach (WearNTear piece in new[] { lower, upper }) piece.gameObject.AddComponent<BoxCollider>();
        EngineLoop.RunFrame();
        lower.UpdateSupport();
        upper.UpdateSupport();
        Assert.Equal((100f, 90f), (lower.m_support, upper.m_support));
        upper.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        upper.m_comOffset = new Vector3(1f, 0f, 0f);
        // Rotating 90° about y turns the local offset (1, 0, 0) into world (0, 0, -1), so the
        // centre is (0, 1.5, 0) plus that, or (0, 1.5, -1), checked within 1e-5.
        Vector3 com = upper.GetCOM();
        Assert.True(Vector3.Distance(new Vector3(0f, 1.5f, -1f), com) < 1e-5f, com.ToString());
        // The rewritten UpdateSupport calls IsOwnCollider at two sites, and GetCOM reads transform
        // once.
        Assert.Equal(2, Calls(AccessTools.Method(typeof(WearNTear), nameof(WearNTear.UpdateSupport)), nameof(SupportLookupOptimizations.IsOwnCollider)));
        Assert.Equal(1, Calls(AccessTools.Method(typeof(WearNTear), nameof(WearNTear.GetCOM)), "get_transform"));
    }

    /// <summary>
    /// A static scratch list that FindHeightmap fills; it is read by reflection to tell which
    /// lookup path ran.
    /// </summary>
    private static readonly List<Heightmap> Scratch = (List<Heightmap>)AccessTools.Field(typeof(Heightmap), "s_tempHmaps").GetValue(null);

    [Fact]
    public void QueuedRebuildLookupAnswersFromTheFastPath()
    {
        using var host = new PluginHost();
        Heightmap idle = Add<Heightmap>("idle"), queued = Add<Heightmap>("queued", new Vector3(100f, 0f, 0f));
        queued.m_doLateUpdate = 2;
        Assert.True(Heightmap.HaveQueuedRebuild(new Vector3(90f, 0f, 0f), 1f));
        // The original path leaves the found heightmap in the shared list; the fast path fills none.
        Assert.Empty(Scratch);
        // A query at the origin finds only idle, which has no queued rebuild, and a query at x =
        // 50 finds neither heightmap.
        Assert.Equal((false, false), (Heightmap.HaveQueuedRebuild(Vector3.zero, 1f), Heightmap.HaveQueuedRebuild(new Vector3(50f, 0f, 0f), 1f)));
    }

    /// <summary>
    /// An empty postfix: its presence on FindHeightmap is enough to switch the lookup path.
    /// </summary>
    private static void Observe() { }

    [Fact]
    public void ForeignHookSendsTheRebuildLookupBackToTheOriginalPath()
    {
        using var host = new PluginHost();
        Heightmap queued = Add<Heightmap>("queued");
        queued.m_doLateUpdate = 2;
        var foreign = new Harmony("tests.foreign");
        foreign.Patch(AccessTools.Method(typeof(Heightmap), nameof(Heightmap.FindHeightmap)),
            postfix: new HarmonyMethod(typeof(RuntimeOptimizationTests), nameof(Observe)));
        try
        {
            // With the foreign hook present, the lookup goes through FindHeightmap, which leaves
            // the found heightmap in the scratch list, and the switch is logged.
            Assert.True(Heightmap.HaveQueuedRebuild(Vector3.zero, 1f));
            Assert.Equal(new[] { queued }, Scratch);
            Assert.Contains("Terrain queued-rebuild lookup uses the original path while related Harmony hooks are present.", host.Log);
        }
        finally { foreign.UnpatchSelf(); }
        // Once the hook is removed, the lookup still answers true and the scratch list is empty
        // again.
        Assert.True(Heightmap.HaveQueuedRebuild(Vector3.zero, 1f));
        Assert.Empty(Scratch);
    }

    /// <summary>
    /// Text of the instruction before which Reshape inserts; an empty string matches the very first
    /// instruction, because Contains("") is always true.
    /// </summary>
    private static string _breakBefore;

    /// <summary>Another shape: a harmless <c>ldc.i4.0; pop</c> before the first instruction whose text holds _breakBefore.</summary>
    private static IEnumerable<CodeInstruction> Reshape(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        // The inserted pair pushes and pops 0, so behaviour is unchanged but the instruction
        // sequence no longer matches what the rewrite expects.
        code.InsertRange(code.FindIndex(c => c.ToString().Contains(_breakBefore)), new[] { new CodeInstruction(OpCodes.Ldc_I4_0), new CodeInstruction(OpCodes.Pop) });
        return code;
    }

    [Theory]
    [InlineData(typeof(Utils), "ChebyshevDistance", "", "Runtime optimization skipped (Chebyshev distance allocation)", "Utils.ChebyshevDistance")]
    [InlineData(typeof(Player), "Update", "Format", "Runtime optimization skipped (Hotbar key allocation)", "Player.Update")]
    [InlineData(typeof(FloatingTerrain), "OnCollisionStay", "ldelema", "Runtime optimization skipped (Collision contact allocation)", "Character.OnCollisionStay,ImpactEffect.OnCollisionEnter,FloatingTerrain.OnCollisionStay")]
    [InlineData(typeof(CookingStation), "SetSlot", "ToString", "Runtime optimization skipped (Cooking station slot keys)", "CookingStation.GetSlot,CookingStation.SetSlot")]
    [InlineData(typeof(Player), "UpdateModifiers", "GetValue", "Equipment modifier reads skipped", "Player.UpdateModifiers")]
    [InlineData(typeof(WearNTear), "UpdateSupport", "Contains", "Skipped own-collider lookup optimization", "WearNTear.UpdateSupport")]
    [InlineData(typeof(WearNTear), "GetCOM", "op_Multiply", "Skipped support center Transform lookup optimization", "WearNTear.GetCOM")]
    [InlineData(typeof(Heightmap), "HaveQueuedRebuild", "", "Skipped terrain lookup optimization", "Heightmap.HaveQueuedRebuild")]
    public void RewriteDeclinesAnotherShapeAndRollsBackAlone(Type type, string name, string before, string skipped, string unpatched)
    {
        _breakBefore = before;
        var reshaper = new Harmony("tests.reshape");
        // Among the overloads with this name, the one with the most parameters is reshaped;
        // Priority.First runs this transpiler ahead of the plugin's own.
        reshaper.Patch(AccessTools.GetDeclaredMethods(type).Where(m => m.Name == name).MaxBy(m => m.GetParameters().Length),
            transpiler: new HarmonyMethod(typeof(RuntimeOptimizationTests), nameof(Reshape)) { priority = Priority.First });
        try
        {
            // The host loads inside the try after reshaping, so the plugin installs against the
            // altered IL and is disposed before the reshape is removed.
            using var host = new PluginHost();
            string[] lines = host.Log.Split('\n');
            Assert.Single(lines, line => line.Contains(skipped));
            // The four modules pinned to the game's IL decline by design; nothing else declines or fails.
            Assert.Equal(5, lines.Count(line => line.StartsWith("[Warning")));
            Assert.DoesNotContain(lines, line => line.StartsWith("[Error"));
            // No method the declining module patches may remain patched, including methods it
            // patches as a group, such as all three collision handlers.
            Assert.Empty(unpatched.Split(',').Intersect(PluginHost.OwnedPatches()));
        }
        finally { reshaper.UnpatchSelf(); }
    }
}
