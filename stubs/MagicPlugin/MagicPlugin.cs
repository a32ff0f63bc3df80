// Stands in for MagicPlugin, another mod that the plugin adapts to: its plugin class with its settings, its staffs
// with their projectiles and effects (registered with the networked scene when it wakes), and its three patches, on
// Attack.FireProjectileBurst, Player.TeleportTo and ZNetScene.Awake, applied under its own Harmony id when it loads.
// Only what MagicPluginCompatibility and MagicPluginCosmeticZdoPrevention look up.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MagicPlugin.Functions;
using UnityEngine;

namespace MagicPlugin
{
    [BepInPlugin(ModGUID, "MagicPlugin", "2.1.9")]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGUID = "blacks7ar.MagicPlugin";
        public static ConfigEntry<float> _magicVelocity, _magciAccuracy;
        // The content prefabs, kept under an inactive holder so they never run themselves.
        public static readonly List<GameObject> Prefabs = new List<GameObject>();
        // The local player's tamed summons following it, gathered each frame.
        public static readonly List<Character> Summons = new List<Character>();
        private static Transform s_holder;
        private Harmony _harmony;

        private void Awake()
        {
            _magicVelocity = Config.Bind("Magic", "Projectile Velocity", 1f, "Multiplier of elemental magic projectile velocity.");
            _magciAccuracy = Config.Bind("Magic", "Projectile Accuracy", 1f, "Multiplier of elemental magic projectile spread.");
            ConfigSetup.Init(Config);
            CreatePrefabs();
            _harmony = new Harmony(ModGUID);
            _harmony.PatchAll(typeof(Plugin).Assembly);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            Summons.Clear();
            Player player = Player.m_localPlayer;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (!character.gameObject.name.StartsWith("BMP_", StringComparison.Ordinal) || !character.IsTamed()) continue;
                MonsterAI ai = character.GetComponent<MonsterAI>();
                if (player && ai && ai.GetFollowTarget() == player.gameObject) Summons.Add(character);
            }
        }

        private void OnDestroy() => _harmony?.UnpatchAll(ModGUID);

        private static void CreatePrefabs()
        {
            Prefabs.Clear();
            var holder = new GameObject("MagicPlugin Prefabs");
            holder.SetActive(false);
            DontDestroyOnLoad(holder);
            s_holder = holder.transform;

            GameObject coldHit = Cosmetic("BMP_Sfx_Dragon_Coldball_Explode", 3f, typeof(AudioSource));
            Staff("BMP_FlameStaff", "$bmp_flamestaff", Carrier("bmp_flamewand_projectile", typeof(Projectile)),
                Cosmetic("BMP_Fx_FlameStaff_Launch", 8f, typeof(ParticleSystem)));
            GameObject thunder = Carrier("bmp_lightningwand_projectile", typeof(Projectile));
            thunder.GetComponent<Projectile>().m_hitEffects.m_effectPrefabs = new[] { Fx(Prefab("bmp_lightningwand_explosion", typeof(ParticleSystem))), Fx(coldHit) };
            Staff("BMP_ThunderStaff", "$bmp_thunderstaff", thunder, Cosmetic("BMP_Fx_ThunderStaff_Launch", 8f, typeof(ParticleSystem)));
            GameObject ice = Carrier("BMP_ArcticStaff_Ice_Projectile", typeof(Projectile));
            ice.GetComponent<Projectile>().m_hitEffects.m_effectPrefabs = new[] { Fx(Cosmetic("BMP_Vfx_ArcticStaff_Ice_Hit", 8f, typeof(ParticleSystem))), Fx(coldHit) };
            Staff("BMP_ArcticStaff", "$bmp_arcticstaff", ice, Cosmetic("BMP_Fx_ArcticStaff_Iceshard_Launch", 8f, typeof(ParticleSystem)));

            GameObject iceblocker = Prefab("BMP_ArcticStaff_Iceblocker", typeof(ZNetView), typeof(Destructible));
            iceblocker.GetComponent<ZNetView>().m_persistent = true;
            iceblocker.GetComponent<Destructible>().m_destroyedEffect.m_effectPrefabs = new[]
            {
                Fx(Cosmetic("BMP_Vfx_ArcticStaff_Iceblocker_Destroyed", 5f, typeof(ParticleSystem))),
                Fx(Cosmetic("BMP_Sfx_ArcticStaff_Ice_Destroyed", 4f, typeof(AudioSource))),
            };

            // The ice scepter's secondary attack casts a nova around the caster, its ring turning with the caster.
            Attack nova = Staff("BMP_IceScepter", "$bmp_icescepter", null, null).m_secondaryAttack;
            nova.m_attackType = Attack.AttackType.Projectile;
            nova.m_attackProjectile = Carrier("BMP_DvergerStaffNova_aoe", typeof(Aoe));
            EffectList.EffectData ring = Fx(Prefab("bmp_fx_DvergerMage_Nova_ring", typeof(ZNetView), typeof(ZSyncTransform), typeof(ParticleSystem)), 0);
            ring.m_inheritParentRotation = true;
            nova.m_startEffect.m_effectPrefabs = new[] { ring };
        }

        private static GameObject Prefab(string name, params Type[] components)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(s_holder, false);
            foreach (Type type in components) prefab.AddComponent(type);
            Prefabs.Add(prefab);
            return prefab;
        }

        // A networked projectile or area that follows its owner's transform.
        private static GameObject Carrier(string name, Type kind) => Prefab(name, typeof(ZNetView), typeof(ZSyncTransform), kind);

        // A networked effect that removes itself after its lifetime.
        private static GameObject Cosmetic(string name, float lifetime, Type kind)
        {
            GameObject prefab = Prefab(name, typeof(ZNetView), typeof(TimedDestruction), kind);
            var timed = prefab.GetComponent<TimedDestruction>();
            timed.m_timeout = lifetime;
            timed.m_triggerOnAwake = true;
            return prefab;
        }

        private static EffectList.EffectData Fx(GameObject prefab, int variant = -1) => new EffectList.EffectData { m_prefab = prefab, m_variant = variant };

        // An elemental magic staff whose primary attack fires one projectile a burst with its launch effect.
        private static ItemDrop.ItemData.SharedData Staff(string name, string itemName, GameObject projectile, GameObject launch)
        {
            ItemDrop.ItemData.SharedData shared = Prefab(name, typeof(ItemDrop)).GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = itemName;
            shared.m_skillType = Skills.SkillType.ElementalMagic;
            if (!projectile) return shared;
            shared.m_attack.m_attackType = Attack.AttackType.Projectile;
            shared.m_attack.m_attackProjectile = projectile;
            shared.m_attack.m_burstEffect.m_effectPrefabs = new[] { Fx(launch, 0) };
            return shared;
        }
    }
}

namespace MagicPlugin.Functions
{
    public static class ConfigSetup
    {
        public static ConfigEntry<float> _surtlingStaffAOE, _eikthyrStaffAOE, _lightningStaffAOE, _poisonStaffAOE, _arcticStaffAOE;
        public static ConfigEntry<float> _modersAoeRange, _modersChopDamage, _modersFrostDamage, _modersPickaxeDamage, _modersPierceDamage;
        public static ConfigEntry<float> _yagluthAoeRange, _yagluthBluntDamage, _yagluthChopDamage, _yagluthFireDamage, _yagluthPickaxeDamage;

        public static void Init(ConfigFile config)
        {
            _surtlingStaffAOE = config.Bind("Staffs", "Surtling Staff AOE", 1f, "Area of the surtling staff's projectile.");
            _eikthyrStaffAOE = config.Bind("Staffs", "Eikthyr Staff AOE", 1f, "Area of the Eikthyr staff's projectile.");
            _lightningStaffAOE = config.Bind("Staffs", "Lightning Staff AOE", 1f, "Area of the lightning staff's projectile.");
            _poisonStaffAOE = config.Bind("Staffs", "Poison Staff AOE", 1f, "Area of the poison staff's projectile.");
            _arcticStaffAOE = config.Bind("Staffs", "Arctic Staff AOE", 1f, "Area of the arctic staff's projectile.");
            _modersAoeRange = config.Bind("Moder's Heritage", "AOE Range", 4f, "Area of the spawned projectile.");
            _modersChopDamage = config.Bind("Moder's Heritage", "Chop Damage", 10f, "Chop damage of the spawned projectile.");
            _modersFrostDamage = config.Bind("Moder's Heritage", "Frost Damage", 40f, "Frost damage of the spawned projectile.");
            _modersPickaxeDamage = config.Bind("Moder's Heritage", "Pickaxe Damage", 10f, "Pickaxe damage of the spawned projectile.");
            _modersPierceDamage = config.Bind("Moder's Heritage", "Pierce Damage", 20f, "Pierce damage of the spawned projectile.");
            _yagluthAoeRange = config.Bind("Yagluth's Heritage", "AOE Range", 4f, "Area of the spawned projectile.");
            _yagluthBluntDamage = config.Bind("Yagluth's Heritage", "Blunt Damage", 20f, "Blunt damage of the spawned projectile.");
            _yagluthChopDamage = config.Bind("Yagluth's Heritage", "Chop Damage", 10f, "Chop damage of the spawned projectile.");
            _yagluthFireDamage = config.Bind("Yagluth's Heritage", "Fire Damage", 40f, "Fire damage of the spawned projectile.");
            _yagluthPickaxeDamage = config.Bind("Yagluth's Heritage", "Pickaxe Damage", 10f, "Pickaxe damage of the spawned projectile.");
        }
    }
}

namespace MagicPlugin.Patches
{
    [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
    public static class AttackPatch
    {
        // Elemental magic projectiles fly by the velocity and accuracy settings.
        [HarmonyPrefix]
        public static bool FireProjectileBurst_Prefix(Attack __instance)
        {
            if (__instance.m_weapon?.m_shared.m_skillType != Skills.SkillType.ElementalMagic) return true;
            __instance.m_projectileVel *= Plugin._magicVelocity.Value;
            __instance.m_projectileVelMin *= Plugin._magicVelocity.Value;
            __instance.m_projectileAccuracy *= Plugin._magciAccuracy.Value;
            __instance.m_projectileAccuracyMin *= Plugin._magciAccuracy.Value;
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo), typeof(Vector3), typeof(Quaternion), typeof(bool))]
    public static class PlayerPatch
    {
        // The local player's summons come along to the destination.
        [HarmonyPostfix]
        public static void TeleportTo_Postfix(Player __instance, ref Vector3 pos, ref Quaternion rot)
        {
            if (__instance != Player.m_localPlayer) return;
            foreach (Character summon in Plugin.Summons)
            {
                if (!summon) continue;
                summon.transform.position = pos;
                summon.transform.rotation = rot;
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    public static class ZNetScenePatch
    {
        // The content prefabs join the scene's prefabs, so the scene can create them from ZDOs.
        [HarmonyPostfix]
        public static void Awake_Postfix(ZNetScene __instance)
        {
            foreach (GameObject prefab in Plugin.Prefabs)
                if (!__instance.GetPrefab(prefab.name)) __instance.AddPrefab(prefab);
        }
    }
}
