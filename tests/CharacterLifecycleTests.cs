/*
 * Checks that destroying characters and status effects leaves the game's lists consistent: the
 * character registry, the enemy HUD, status effects and the pending removals kept by
 * CreatureRemovalTracker. Every test opens a PluginHost and adds a world first. One test also
 * patches ZNetScene.Destroy with its own Harmony instance to record which objects pass through it,
 * and unpatches that instance in a finally block.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BlastedSwimmingTarredBugFix.Tests;

public class CharacterLifecycleTests
{
    private static Character Creature(string name, bool active = true)
    {
        // A character made inactive here gets its components without Awake, and Unity calls
        // OnDestroy only for objects that were once active; the pending-removal test relies on
        // both.
        var gameObject = new GameObject(name);
        gameObject.SetActive(active);
        gameObject.AddComponent<ZNetView>();
        var character = gameObject.AddComponent<Character>();
        character.m_name = name;
        return character;
    }

    [Fact]
    public void CharacterWithoutStatusManagerLeavesNoRegistryOrHudEntry()
    {
        using var host = new PluginHost();
        PluginHost.AddWorld();
        Character character = Creature("wolf");
        EnemyHud.instance.ShowHud(character);
        GameObject gui = EnemyHud.instance.m_huds[character].m_gui;
        // The status manager is taken away after the HUD entry exists, and the destroy must still
        // clear the registry, the HUD entry and its GUI, leave nothing pending and log no
        // exception.
        character.m_seman = null;
        ZNetScene.instance.Destroy(character.gameObject);
        Assert.DoesNotContain(character, Character.GetAllCharacters());
        Assert.False(EnemyHud.instance.m_huds.ContainsKey(character));
        Assert.False(gui);
        Assert.False(CreatureRemovalTracker.IsPending(character));
        Assert.DoesNotContain("Exception", host.Log);
    }

    [Fact]
    public void CharacterWithStatusManagerRunsTheGamesOnDestroy()
    {
        using var host = new PluginHost();
        PluginHost.AddWorld();
        Character character = Creature("boar");
        // Kept before the destroy so the test can check that the game's OnDestroy emptied its
        // effects.
        SEMan seman = character.m_seman;
        seman.AddStatusEffect(ScriptableObject.CreateInstance<StatusEffect>());
        ZNetScene.instance.Destroy(character.gameObject);
        Assert.Empty(seman.GetStatusEffects());
        Assert.DoesNotContain(character, Character.GetAllCharacters());
    }

    private static readonly List<GameObject> ThroughScene = new List<GameObject>();
    /// <summary>
    /// Harmony passes the first argument of the patched method to a parameter named __0.
    /// </summary>
    private static void Record(GameObject __0) => ThroughScene.Add(__0);

    [Fact]
    public void StartEffectsWithoutValidViewAreDestroyedBeforeTheScene()
    {
        using var host = new PluginHost();
        PluginHost.AddWorld();
        var local = new GameObject("vfx");
        var networked = new GameObject("sfx");
        networked.AddComponent<ZNetView>();
        var effect = ScriptableObject.CreateInstance<StatusEffect>();
        effect.m_startEffectInstances = new[] { local, networked };
        ThroughScene.Clear();
        var recorder = new Harmony("tests.recorder");
        recorder.Patch(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.Destroy)),
            prefix: new HarmonyMethod(typeof(CharacterLifecycleTests), nameof(Record)) { priority = Priority.Last });
        try { effect.RemoveStartEffects(); }
        finally { recorder.UnpatchSelf(); }
        Assert.False(local);
        Assert.False(networked);
        // Both effects are destroyed, but only the one with a ZNetView went through
        // ZNetScene.Destroy.
        Assert.Equal(new[] { networked }, ThroughScene);
    }

    [Fact]
    public void PendingRemovalIsRepairedEachFrameAndDroppedWithTheScene()
    {
        using var host = new PluginHost();
        GameObject world = PluginHost.AddWorld();
        // A character whose object never became active gets no OnDestroy, so its removal stays pending.
        Character repaired = Creature("neck", active: false), dropped = Creature("troll", active: false);
        // Added by hand, because an inactive character never ran Awake to register itself.
        Character.GetAllCharacters().Add(repaired);
        ZNetScene.instance.Destroy(repaired.gameObject);
        Assert.True(CreatureRemovalTracker.IsPending(repaired));
        EngineLoop.RunFrame();
        // A single frame is enough for the pending removal to be handled and the character to
        // leave the registry.
        Assert.False(CreatureRemovalTracker.IsPending(repaired));
        Assert.DoesNotContain(repaired, Character.GetAllCharacters());

        ZNetScene.instance.Destroy(dropped.gameObject);
        Object.Destroy(world);
        // Destroying the world drops the pending entry with no frame in between.
        Assert.False(CreatureRemovalTracker.IsPending(dropped));
    }
}
