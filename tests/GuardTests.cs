/*
 * Checks several client guards: an effect area whose list still holds a destroyed character, a
 * settings window destroyed without OnBack, a sign whose view or ZDO is gone, unlock messages
 * queued before the local player exists, the Korean fallback font on F2 player names, bug
 * repellent state shared through the player's ZDO, and the crafting tab's sound. Every test opens
 * a PluginHost in a using declaration. Objects shared outside a test, such as the registered
 * effect and the Korean font, are removed in finally blocks.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Xunit;
using Object = UnityEngine.Object;

namespace BlastedSwimmingTarredBugFix.Tests;

public class GuardTests
{
    [Fact]
    public void EffectAreaDropsDestroyedCharactersBeforeApplyingItsEffect()
    {
        using var host = new PluginHost();
        var burning = ScriptableObject.CreateInstance<StatusEffect>();
        burning.name = "GuardTests.Burning";
        // Registered only for this test and removed in the finally block, so it cannot outlive the
        // test.
        SEMan.s_knownEffects.Add(burning);
        try
        {
            Character gone = new GameObject("gone").AddComponent<Character>(), staying = new GameObject("staying").AddComponent<Character>();
            var area = new GameObject("area").AddComponent<EffectArea>();
            area.m_statusEffect = burning.name;
            area.m_collidedWithCharacter.AddRange(new[] { gone, staying });
            // The collisions are set directly, not through physics, and gone is destroyed while it
            // is still listed.
            area.m_collisions = 2;
            Object.Destroy(gone.gameObject);
            area.CustomFixedUpdate(0.02f);
            Assert.NotNull(staying.GetSEMan().GetStatusEffect(burning.NameHash()));
        }
        finally { SEMan.s_knownEffects.Remove(burning); }
    }

    [Fact]
    public void DestroyedSettingsLeaveNoGraphicsHandlerOnTheEvent()
    {
        using var host = new PluginHost();
        var window = new GameObject("settings");
        var graphics = window.AddComponent<GraphicsSettings>();
        window.AddComponent<Settings>().SettingsTabs.Add(graphics);
        EngineLoop.RunFrame();
        GraphicsSettingsManager.ApplySettings();
        // The count reached after the first apply, 2, must not grow once the window is destroyed.
        Assert.Equal(2, graphics.m_uiUpdates);
        // Destroyed without OnBack, so the tab never unsubscribed itself.
        Object.Destroy(window);
        GraphicsSettingsManager.ApplySettings();
        Assert.Equal(2, graphics.m_uiUpdates);
    }

    [Fact]
    public void SignWithoutValidViewSkipsItsTextUpdate()
    {
        using var host = new PluginHost();
        PluginHost.AddWorld();
        var sign = new GameObject("sign", typeof(ZNetView), typeof(Sign)).GetComponent<Sign>();
        sign.SetText("hello");
        Assert.Equal("hello", sign.m_currentText);
        // First the view loses its ZDO, then the view itself is set to null; neither UpdateText
        // call may change the text read while the view was valid.
        sign.m_nview.ResetZDO();
        sign.UpdateText();
        sign.m_nview = null;
        sign.UpdateText();
        Assert.Equal("hello", sign.m_currentText);
    }

    [Fact]
    public void UnlockSummaryWaitsForTheLocalPlayer()
    {
        using var host = new PluginHost();
        var hud = new GameObject("hud").AddComponent<MessageHud>();
        hud.QueueUnlockMsg();
        hud.QueueUnlockMsg();
        hud.UpdateUnlockMsg(1f);
        // With no local player, both queued messages stay counted.
        Assert.Equal(2, hud.m_unlockMsgCount);
        Player player = new GameObject("player").AddComponent<Player>();
        hud.UpdateUnlockMsg(1f);
        // Once a Player exists, one update sends a single summary with an amount of 2 and clears
        // the count.
        Assert.Equal(("$inventory_logs_new", 2, 0), (player.m_lastMessage, player.m_lastMessageAmount, hud.m_unlockMsgCount));
    }

    // The row template of an F2 panel whose "name" text uses a font of its own.
    private static TMP_FontAsset PanelFont()
    {
        var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        var row = new GameObject("row");
        var label = new GameObject("name", typeof(TextMeshProUGUI));
        label.transform.SetParent(row.transform, false);
        label.GetComponent<TMP_Text>().font = font;
        // The panel keeps the row as the template for its player entries.
        new GameObject("panel").AddComponent<ConnectPanel>().m_playerElement = row;
        return font;
    }

    [Fact]
    public void F2PlayerNamesGetTheKoreanFallbackUntilThePluginStops()
    {
        // The game's Korean font, loaded with its assets.
        var korean = ScriptableObject.CreateInstance<TMP_FontAsset>();
        korean.name = "NotoSansKR-Regular SDF";
        try
        {
            TMP_FontAsset early = PanelFont();
            // Each table is taken before the first frame, so the test can show that the same list
            // object is restored later.
            var earlyTable = early.fallbackFontAssetTable;
            EngineLoop.RunFrame();
            // One panel is made before the plugin starts and one after; after a frame both fonts
            // fall back to the Korean font.
            using var host = new PluginHost();
            TMP_FontAsset late = PanelFont();
            var lateTable = late.fallbackFontAssetTable;
            EngineLoop.RunFrame();
            Assert.Equal(new[] { korean }, early.fallbackFontAssetTable);
            Assert.Equal(new[] { korean }, late.fallbackFontAssetTable);
            Object.Destroy(host.Manager);
            Assert.Same(earlyTable, early.fallbackFontAssetTable);
            Assert.Same(lateTable, late.fallbackFontAssetTable);
            // The late font's original table was empty, and it is empty again once the plugin
            // stops.
            Assert.Empty(lateTable);
        }
        finally { Object.Destroy(korean); }
    }

    [Fact]
    public void BugRepellentIsPublishedForRemoteMonstersAndCleared()
    {
        using var host = new PluginHost();
        PluginHost.AddWorld();
        Player local = new GameObject("local", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
        Player remote = new GameObject("remote", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
        var prefab = new GameObject("Seeker");
        prefab.SetActive(false);
        prefab.AddComponent<Character>().m_name = "$enemy_seeker";
        var monster = new GameObject("seeker", typeof(Character), typeof(MonsterAI));
        monster.GetComponent<Character>().m_name = "$enemy_seeker";
        var repellent = ScriptableObject.CreateInstance<SE_Stats>();
        repellent.name = "SE_Repellent";
        (repellent.m_pheromoneFlee, repellent.m_pheromoneTarget) = (true, prefab);

        local.GetSEMan().AddStatusEffect(repellent);
        ZDO published = local.m_nview.GetZDO();
        // 13 is the length of "$enemy_seeker".
        Assert.Equal("1;13:$enemy_seeker", published.GetString(BugRepellentSync.StateKey));
        // The remote player's ZDO does not hold the state yet, so the monster does not flee from
        // it.
        Assert.False(monster.GetComponent<MonsterAI>().PheromoneFleeCheck(remote));
        // The player's ZDO as another client receives it.
        var package = new ZPackage();
        published.Serialize(package);
        remote.m_nview.GetZDO().Deserialize(package);
        Assert.True(monster.GetComponent<MonsterAI>().PheromoneFleeCheck(remote));
        local.GetSEMan().RemoveStatusEffect(repellent.NameHash());
        // Removing the effect clears the published key to "".
        Assert.Equal("", published.GetString(BugRepellentSync.StateKey));
    }

    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 2)]
    public void CraftingTabPressCreatesItsSoundOnce(bool standalone, int sounds)
    {
        // With standalone set, a plugin with the standalone id is present as well.
        using var host = standalone ? new PluginHost("zenritor.CraftingTabSoundFix") : new PluginHost();
        var sfx = new GameObject("sfx_tab");
        sfx.SetActive(false);
        var tab = new GameObject("tab", typeof(Button), typeof(ButtonSfx));
        tab.GetComponent<ButtonSfx>().m_sfxPrefab = sfx;
        var guiObject = new GameObject("gui");
        // The GUI is set up while inactive, so its fields are in place before Unity runs its
        // Awake.
        guiObject.SetActive(false);
        var gui = guiObject.AddComponent<InventoryGui>();
        gui.m_tabCraft = tab.GetComponent<Button>();
        gui.m_setActiveGroupEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = sfx } };
        guiObject.SetActive(true);
        EngineLoop.RunFrame();
        gui.m_tabCraft.Press();
        // Both the button's sound and the group effect use sfx_tab, so only clones are counted:
        // one without the standalone id, two with it.
        Assert.Equal(sounds, Resources.FindObjectsOfTypeAll<GameObject>().Count(o => o.name == "sfx_tab(Clone)"));
        // The log names the standalone plugin only when its id is present.
        Assert.Equal(standalone, host.Log.Contains("provided by the standalone plugin"));
    }
}
