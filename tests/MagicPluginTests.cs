/*
 * Checks the plugin's compatibility behaviour when MagicPlugin.Plugin is present. Each test first
 * creates that component through LoadAfterMagicPlugin and only then starts the host. The tests
 * drive staff attacks, teleports with following summons, pruning of destroyed characters, and
 * networked cosmetic effects through the game's own calls. They then inspect projectile values,
 * Harmony patch ownership, positions, HUD registrations, log text and ZDOs. PluginHost.AddWorld is
 * called before any test uses the ZNetScene, ZDOMan or EnemyHud instances.
 */
using System.Linq;
using HarmonyLib;
using MagicPlugin.Functions;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BlastedSwimmingTarredBugFix.Tests;

public class MagicPluginTests
{
    // The loader creates MagicPlugin before this plugin, which depends on it softly.
    private static PluginHost LoadAfterMagicPlugin()
    {
        // Only the component has to exist before the host is built; without it, the host logs that
        // the compatibility paths are inactive, as the lifecycle test expects.
        new GameObject("MagicPlugin").AddComponent<MagicPlugin.Plugin>();
        return new PluginHost();
    }

    private static Player CreatePlayer()
    {
        var gameObject = new GameObject("Player");
        gameObject.AddComponent<ZNetView>();
        return gameObject.AddComponent<Player>();
    }

    [Fact]
    public void StaffAttackIsScaledAndSetByTheReplacementPrefixGivenBackOnStop()
    {
        using PluginHost host = LoadAfterMagicPlugin();
        // These configured multipliers are what the replacement prefix applies: velocity 1.5 and
        // accuracy 0.5.
        MagicPlugin.Plugin._magicVelocity.Value = 1.5f;
        MagicPlugin.Plugin._magciAccuracy.Value = 0.5f;
        Player player = CreatePlayer();
        player.m_skills.m_skillLevels[Skills.SkillType.ElementalMagic] = 50f;
        // A heritage staff: its projectile spawns on hit an ability whose projectile gets the configured area and damage.
        var spawned = new GameObject("spawned").AddComponent<Projectile>();
        var ability = new GameObject("ability").AddComponent<SpawnAbility>();
        ability.m_spawnPrefab = new[] { spawned.gameObject };
        // The projectile prefab name and the staff's shared name are what mark this as the
        // heritage staff whose spawned projectile is configured.
        var projectile = new GameObject("bmp_modersheritage_projectile").AddComponent<Projectile>();
        projectile.m_spawnOnHit = ability.gameObject;
        var staff = new ItemDrop.ItemData();
        staff.m_shared.m_name = "$bmp_modersheritage";
        staff.m_shared.m_skillType = Skills.SkillType.ElementalMagic;
        Attack attack = staff.m_shared.m_attack;
        attack.m_attackType = Attack.AttackType.Projectile;
        attack.m_attackProjectile = projectile.gameObject;
        attack.Start(player, staff);
        // Scaled once: MagicPlugin's own prefix no longer runs beside the replacement.
        Assert.Equal((10f * 1.5f, 10f * 0.5f), (attack.m_projectileVel, attack.m_projectileAccuracy));
        // The spawned projectile gets the configured area plus 2 × 0.5 = 1, frost damage
        // multiplied by 1.5, and pierce damage unchanged.
        Assert.Equal(ConfigSetup._modersAoeRange.Value + 2f * 0.5f, spawned.m_aoe);
        Assert.Equal(ConfigSetup._modersFrostDamage.Value * 1.5f, spawned.m_damage.m_frost);
        Assert.Equal(ConfigSetup._modersPierceDamage.Value, spawned.m_damage.m_pierce);

        // Destroying the manager stops this plugin; afterward FireProjectileBurst has exactly one
        // prefix again, MagicPlugin's own.
        Object.Destroy(host.Manager);
        Patch prefix = Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Attack), nameof(Attack.FireProjectileBurst))).Prefixes);
        Assert.Equal((MagicPlugin.Plugin.ModGUID, "FireProjectileBurst_Prefix"), (prefix.owner, prefix.PatchMethod.Name));
    }

    [Fact]
    public void AcceptedTeleportBringsFollowingSummonsAheadOfTheDestination()
    {
        using PluginHost host = LoadAfterMagicPlugin();
        PluginHost.AddWorld();
        Player player = CreatePlayer();
        var summon = new GameObject("BMP_Summon");
        summon.AddComponent<ZNetView>();
        summon.AddComponent<Character>().m_tamed = true;
        summon.AddComponent<MonsterAI>().SetFollowTarget(player.gameObject);
        summon.AddComponent<Tameable>();
        // One frame lets the summon's components initialise before the teleport is requested.
        EngineLoop.RunFrame();
        var destination = new Vector3(100f, 0f, 100f);
        Assert.True(player.TeleportTo(destination, Quaternion.identity, true));
        // Once the teleport is accepted, the following summon is placed one metre past the
        // destination along world forward (+z).
        Assert.Equal(destination + Vector3.forward, summon.transform.position);
        // Refused while the first one lasts: the summons stay.
        Assert.False(player.TeleportTo(Vector3.zero, Quaternion.identity, true));
        Assert.Equal(destination + Vector3.forward, summon.transform.position);
    }

    [Fact]
    public void DestroyedCharactersArePrunedWithTheirHudBeforeMagicPluginUpdates()
    {
        using PluginHost host = LoadAfterMagicPlugin();
        PluginHost.AddWorld();
        // A character whose object never became active gets no OnDestroy: destroyed, it stays registered.
        var gameObject = new GameObject("BMP_Summon");
        gameObject.SetActive(false);
        Character character = gameObject.AddComponent<Character>();
        // The character is added to the shared list by hand, so the destroyed character is still
        // registered when the frame runs.
        Character.GetAllCharacters().Add(character);
        // A HUD entry exists too, so pruning must remove it along with the list entry.
        EnemyHud.instance.ShowHud(character);
        Object.Destroy(gameObject);
        // During the frame, the destroyed character leaves both the character list and EnemyHud's
        // m_huds before MagicPlugin.Plugin updates, and no MissingReferenceException is logged.
        EngineLoop.RunFrame();
        Assert.DoesNotContain(character, Character.GetAllCharacters());
        Assert.False(EnemyHud.instance.m_huds.ContainsKey(character));
        Assert.DoesNotContain("MissingReferenceException", host.Log);
    }

    [Fact]
    public void CosmeticEffectsAreLocalOnTheOwnerAndRecreatedByThePeerFromTheMark()
    {
        using PluginHost host = LoadAfterMagicPlugin();
        PluginHost.AddWorld();
        Player player = CreatePlayer();
        ItemDrop.ItemData staff = ZNetScene.instance.GetPrefab("BMP_FlameStaff").GetComponent<ItemDrop>().m_itemData;
        staff.m_shared.m_attack.Start(player, staff);
        // Each call queries again, so later asserts also see launch effects that frames create.
        ZNetView[] Launches() => Object.FindObjectsOfType<ZNetView>().Where(view => view.name.StartsWith("BMP_Fx_FlameStaff_Launch")).ToArray();
        // On the firing owner, exactly one launch effect exists, and it has no ZDO, so it is never
        // sent over the network.
        Assert.Null(Assert.Single(Launches()).GetZDO());

        // The projectile's ZDO as the peer gets it: the same data, owned by the firing peer.
        ZDO fired = Assert.Single(Object.FindObjectsOfType<Projectile>()).m_nview.GetZDO();
        // The peer's copy is a new ZDO at the same position and prefab, owned by peer 2, filled by
        // serialising the fired projectile's ZDO into a package and deserialising it.
        ZDO received = ZDOMan.instance.CreateNewZDO(fired.GetPosition(), fired.GetPrefab());
        received.SetOwner(2L);
        var package = new ZPackage();
        fired.Serialize(package);
        received.Deserialize(package);
        EngineLoop.RunFrame();
        // After one frame, the peer has created its own launch effect from the copied data, making
        // two, and neither one has a ZDO.
        Assert.Equal(2, Launches().Length);
        Assert.All(Launches(), view => Assert.Null(view.GetZDO()));

        // An iceblock its owner marked, as the peer gets it: when its ZDO is destroyed, the peer replays both
        // destroyed effects locally.
        ZDO marked = Object.Instantiate(ZNetScene.instance.GetPrefab("BMP_ArcticStaff_Iceblocker")).GetComponent<ZNetView>().GetZDO();
        ZDO copy = ZDOMan.instance.CreateNewZDO(marked.GetPosition(), marked.GetPrefab());
        copy.SetOwner(2L);
        package = new ZPackage();
        marked.Serialize(package);
        copy.Deserialize(package);
        EngineLoop.RunFrame();
        // Destroying the copied ZDO makes the peer spawn the destroyed visual and sound locally:
        // exactly two objects, neither with a ZDO.
        ZDOMan.instance.DestroyZDO(copy);
        ZNetView[] destroyedEffects = Object.FindObjectsOfType<ZNetView>()
            .Where(view => view.name.StartsWith("BMP_Vfx_ArcticStaff_Iceblocker_Destroyed") || view.name.StartsWith("BMP_Sfx_ArcticStaff_Ice_Destroyed")).ToArray();
        Assert.Equal(2, destroyedEffects.Length);
        Assert.All(destroyedEffects, view => Assert.Null(view.GetZDO()));
    }
}
