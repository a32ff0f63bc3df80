// Stands in for the game's creatures: Character (registry, liquids, status effects), Humanoid with its equipped items,
// Player (local player, teleport, hotbar keys, equipment modifiers, skills), items, hit data, status effects and their
// manager, monster AI, taming, and the enemy HUD.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IWaterInteractable
{
    public static List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public bool m_tamed;
    public ZNetView m_nview;
    public SEMan m_seman;
    public float m_waterLevel = -10000f, m_tarLevel = -10000f, m_liquidLevel = -10000f, m_cashedInLiquidDepth, m_swimTimer = 999f;
    public float m_swimDepth = 1.5f;
    public int[] m_liquids = new int[2];
    public bool m_groundContact;
    public Vector3 m_groundNormal;
    public string m_lastMessage;
    public int m_lastMessageAmount;

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
        s_characters.Add(this);
    }

    public virtual void Update()
    {
        if (m_seman != null) m_seman.Update(m_nview ? m_nview.GetZDO() : null, Time.deltaTime);
        UpdateWater(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDestroy()
    {
        m_seman.OnDestroy();
        s_characters.Remove(this);
        if (EnemyHud.instance && EnemyHud.instance.m_huds.Remove(this, out EnemyHud.HudData hud) && hud.m_gui) Object.Destroy(hud.m_gui);
    }

    public SEMan GetSEMan() => m_seman;
    public virtual bool IsTeleporting() => false;
    public bool IsTamed() => m_tamed;
    public long GetOwner() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public Transform GetTransform() => transform;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool force = false)
    {
        // Only the text and amount are kept and nothing is shown, whereas the game's
        // Character.Message passes the message to the message HUD when this character is the local
        // player.
        m_lastMessage = msg;
        m_lastMessageAmount = amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        if (type != LiquidType.Tar) m_waterLevel = level;
        if (type != LiquidType.Water) m_tarLevel = level;
        m_liquidLevel = Mathf.Max(m_waterLevel, m_tarLevel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int Increment(LiquidType type) => ++m_liquids[(int)type];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int Decrement(LiquidType type) => --m_liquids[(int)type];

    // Swimming while the liquid surface is more than m_swimDepth above the feet.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWater(float dt)
    {
        m_cashedInLiquidDepth = Mathf.Max(0f, m_liquidLevel - transform.position.y);
        m_swimTimer = m_cashedInLiquidDepth > m_swimDepth ? 0f : m_swimTimer + dt;
    }

    // Standing on ground while a contact faces up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionStay(Collision collision)
    {
        foreach (ContactPoint contact in collision.contacts)
        {
            if (contact.normal.y > 0.5f)
            {
                m_groundContact = true;
                m_groundNormal = contact.normal;
            }
        }
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();
    // The SharedData modifiers summed over the equipped items into m_equipmentModifierValues, in this order.
    public static FieldInfo[] s_equipmentModifierSourceFields =
    {
        typeof(ItemDrop.ItemData.SharedData).GetField(nameof(ItemDrop.ItemData.SharedData.m_movementModifier)),
        typeof(ItemDrop.ItemData.SharedData).GetField(nameof(ItemDrop.ItemData.SharedData.m_staminaModifier)),
    };
    public float[] m_equipmentModifierValues = new float[s_equipmentModifierSourceFields.Length];
    public Skills m_skills = new Skills();
    public bool m_teleporting;
    public readonly List<string> m_hotbarKeys = new List<string>();

    public static List<Player> GetAllPlayers() => s_players;

    // The first player to wake is the local one.
    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        if (!m_localPlayer) m_localPlayer = this;
    }

    // Ends a teleport once its area is ready, and reads the hotbar keys 1 to 8.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (m_teleporting && (!ZNetScene.instance || ZNetScene.instance.IsAreaReady(transform.position))) m_teleporting = false;
        m_hotbarKeys.Clear();
        for (int i = 1; i < 9; i++)
        {
            m_hotbarKeys.Add(string.Format("Hotbar{0}", i));
            m_hotbarKeys.Add(string.Format("Hotbar{0}Alt", i));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsTeleporting() => m_teleporting;

    // A distant teleport lasts until the destination area is ready; a new one is refused meanwhile.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        transform.position = pos;
        transform.rotation = rot;
        m_teleporting = distantTeleport;
        return true;
    }

    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateModifiers()
    {
        for (int i = 0; i < s_equipmentModifierSourceFields.Length; i++)
        {
            float sum = 0f;
            if (m_rightItem != null) sum += (float)s_equipmentModifierSourceFields[i].GetValue(m_rightItem.m_shared);
            if (m_leftItem != null) sum += (float)s_equipmentModifierSourceFields[i].GetValue(m_leftItem.m_shared);
            if (m_chestItem != null) sum += (float)s_equipmentModifierSourceFields[i].GetValue(m_chestItem.m_shared);
            if (m_legItem != null) sum += (float)s_equipmentModifierSourceFields[i].GetValue(m_legItem.m_shared);
            if (m_helmetItem != null) sum += (float)s_equipmentModifierSourceFields[i].GetValue(m_helmetItem.m_shared);
            if (m_shoulderItem != null) sum += (float)s_equipmentModifierSourceFields[i].GetValue(m_shoulderItem.m_shared);
            if (m_utilityItem != null) sum += (float)s_equipmentModifierSourceFields[i].GetValue(m_utilityItem.m_shared);
            if (m_trinketItem != null) sum += (float)s_equipmentModifierSourceFields[i].GetValue(m_trinketItem.m_shared);
            m_equipmentModifierValues[i] = sum;
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [System.Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        [System.Serializable]
        public class SharedData
        {
            public string m_name = "", m_ammoType = "";
            public Skills.SkillType m_skillType;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public float m_movementModifier, m_staminaModifier;
        }
    }
}

public class Skills
{
    public enum SkillType { None, ElementalMagic }
    public Dictionary<SkillType, float> m_skillLevels = new Dictionary<SkillType, float>();
    public float GetSkillFactor(SkillType skillType) => (m_skillLevels.TryGetValue(skillType, out float level) ? level : 0f) / 100f;
}

public class HitData
{
    public DamageTypes m_damage;

    [System.Serializable]
    public struct DamageTypes { public float m_blunt, m_chop, m_fire, m_frost, m_pickaxe, m_pierce; }
}

// A character's active status effects.
public class SEMan
{
    public Character m_character;
    public ZNetView m_nview;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    // Every status effect that can be added by name hash.
    public static List<StatusEffect> s_knownEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);

    // Adds a running copy of the effect, or restarts the one already running.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short stack = 0)
    {
        // The itemLevel, skillLevel and stack arguments are ignored in this stub, while the game
        // hands the item and skill levels to the newly added effect.
        StatusEffect running = GetStatusEffect(statusEffect.NameHash());
        if (running != null) { if (resetTime) running.m_time = 0f; return running; }
        StatusEffect copy = statusEffect.Clone();
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short stack = 0)
    {
        StatusEffect known = s_knownEffects.Find(se => se.NameHash() == nameHash);
        return known == null ? null : AddStatusEffect(known, resetTime, itemLevel, skillLevel, stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect running = GetStatusEffect(nameHash);
        if (running == null) return false;
        running.Stop();
        return m_statusEffects.Remove(running);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in m_statusEffects) se.Stop();
        m_statusEffects.Clear();
    }

    // Runs the effects' clocks and removes those that ran out.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(ZDO zdo, float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
            if (se.m_ttl > 0f && (se.m_time += dt) > se.m_ttl) RemoveStatusEffect(se.NameHash(), true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() => RemoveAllStatusEffects(true);
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public int m_nameHash;
    public float m_ttl, m_time;
    public Character m_character;
    public EffectList m_startEffects = new EffectList();
    public GameObject[] m_startEffectInstances;

    public int NameHash() => m_nameHash != 0 ? m_nameHash : m_nameHash = name.GetStableHashCode();
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
        Transform t = character.transform;
        m_startEffectInstances = m_startEffects.Create(t.position, t.rotation, t);
    }

    public virtual void Stop() => RemoveStartEffects();

    // Every instance is removed through the scene.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveStartEffects()
    {
        if (m_startEffectInstances == null) return;
        foreach (GameObject instance in m_startEffectInstances)
            if (instance && ZNetScene.instance) ZNetScene.instance.Destroy(instance);
        m_startEffectInstances = null;
    }
}

public class SE_Stats : StatusEffect
{
    public bool m_pheromoneFlee;
    public GameObject m_pheromoneTarget;
}

public class BaseAI : MonoBehaviour
{
    public Character m_character;

    public virtual void Awake() => m_character = GetComponent<Character>();
}

public class MonsterAI : BaseAI
{
    public GameObject m_follow;

    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject GetFollowTarget() => m_follow;

    // True when the target carries a flee effect aimed at creatures of this one's name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PheromoneFleeCheck(Character target)
    {
        if (!target || target.GetSEMan() == null) return false;
        foreach (StatusEffect se in target.GetSEMan().GetStatusEffects())
        {
            if (!(se is SE_Stats stats) || !stats.m_pheromoneFlee || !stats.m_pheromoneTarget) continue;
            Character prefab = stats.m_pheromoneTarget.GetComponent<Character>();
            if (prefab && prefab.m_name == m_character.m_name) return true;
        }
        return false;
    }
}

public class Tameable : MonoBehaviour
{
    public MonsterAI m_monsterAI;

    public void Awake() => m_monsterAI = GetComponent<MonsterAI>();
}

// Health bars of the characters near the player.
public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
    }

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    public void ShowHud(Character c)
    {
        if (!m_huds.ContainsKey(c)) m_huds[c] = new HudData { m_character = c, m_gui = new GameObject("hud " + c.m_name) };
    }
}
