// Stands in for the game's combat and effects: attacks firing projectiles, projectiles and area effects, spawn
// abilities, timed destruction, effect lists that instantiate their prefabs, and destructible objects with their
// fragments.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

[System.Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Projectile }
    public AttackType m_attackType;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f, m_projectileVelMin = 2f, m_projectileAccuracy = 10f, m_projectileAccuracyMin = 20f;
    public int m_projectiles = 1, m_projectileBursts = 1;
    public EffectList m_burstEffect = new EffectList(), m_startEffect = new EffectList();

    // Plays the start effect on the character and fires the projectile bursts.
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        Transform t = character.transform;
        m_startEffect.Create(t.position, t.rotation, t);
        if (m_attackType == AttackType.Projectile)
            for (int i = 0; i < m_projectileBursts; i++) FireProjectileBurst();
        // Always returns true in this stub, unlike the game, where Start returns false when the
        // attack cannot begin, for example for lack of stamina.
        return true;
    }

    // One burst: its effect, then m_projectiles projectiles set up with the owner, velocity and weapon.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireProjectileBurst()
    {
        Transform t = m_character.transform;
        Vector3 origin = t.position + Vector3.up;
        m_burstEffect.Create(origin, t.rotation);
        for (int i = 0; i < m_projectiles; i++)
        {
            // Every projectile leaves straight along the character's forward at m_projectileVel,
            // with a fixed hit noise and an empty HitData. The accuracy and minimum-velocity
            // fields are never read, whereas the game spreads and varies each shot with them.
            GameObject go = Object.Instantiate(m_attackProjectile, origin, t.rotation);
            foreach (MonoBehaviour behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour is IProjectile projectile) { projectile.Setup(m_character, t.forward * m_projectileVel, 10f, new HitData(), m_weapon, null); break; }
        }
    }
}

public class Projectile : MonoBehaviour, IProjectile
{
    public ZNetView m_nview;
    public EffectList m_hitEffects = new EffectList();
    public float m_ttl = 4f, m_aoe;
    public HitData.DamageTypes m_damage;
    public bool m_onlyStopOnTerrain, m_didHit;
    public GameObject m_spawnOnHit;
    public Character m_owner;
    public ItemDrop.ItemData m_weapon;
    public Vector3 m_vel;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview) m_nview.Register("RPC_OnHit", RPC_OnHit);
    }

    public void Update()
    {
        // Moves in a straight line with no gravity and no collision test, so OnHit runs only when
        // something calls it; the game's Projectile applies gravity and finds its hits itself.
        transform.position += m_vel * Time.deltaTime;
        if ((m_ttl -= Time.deltaTime) <= 0f && m_nview && m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_weapon = item;
        if (hitData != null) m_damage = hitData.m_damage;
    }

    // Plays the hit effects, spawns m_spawnOnHit, and tells every peer through RPC_OnHit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        // Only effects and the spawn happen here, with no damage dealt, unlike the game's
        // Projectile, which damages what it hits.
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        if (m_spawnOnHit) Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        m_nview.InvokeRPC("RPC_OnHit");
    }

    // The projectile stops; its owner removes it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OnHit(long sender)
    {
        m_didHit = true;
        m_vel = Vector3.zero;
        if (m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }
}

public class Aoe : MonoBehaviour, IProjectile
{
    public ZNetView m_nview;
    public bool m_attachToCaster;
    public EffectList m_hitEffects = new EffectList(), m_initiateEffect = new EffectList();
    public float m_ttl = 4f, m_ttlMax;
    public Character m_owner;
    public ItemDrop.ItemData m_weapon;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public void Update()
    {
        // Only counts down its lifetime: this stub never damages anything in range, unlike the
        // game's Aoe.
        if ((m_ttl -= Time.deltaTime) <= 0f && m_nview && m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_weapon = item;
        m_initiateEffect.Create(transform.position, transform.rotation);
    }
}

public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
}

// Removes its object m_timeout seconds after Trigger (on Awake when m_triggerOnAwake): through the scene when networked.
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;
    public ZNetView m_nview;
    private float m_destroyTime = float.PositiveInfinity;

    public void Awake() { m_nview = GetComponent<ZNetView>(); if (m_triggerOnAwake) Trigger(); }
    public void Update() { if (Time.time >= m_destroyTime) DestroyNow(); }
    public void Trigger() => m_destroyTime = Time.time + m_timeout;

    public void DestroyNow()
    {
        if (!m_nview || !m_nview.IsValid()) Object.Destroy(gameObject);
        else if (m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }
}

[System.Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [System.Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach, m_follow, m_inheritParentRotation, m_inheritParentScale, m_multiplyParentVisualScale, m_randomRotation, m_scale;
        public string m_childTransform = "";
    }

    // One instance per enabled entry of the requested variant (-1 any); attached entries become children of baseParent.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID gamepadEffectsExclusiveToPlayer = default)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || !effect.m_prefab || variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant) continue;
            // The scale argument, m_randomRotation, m_scale, m_follow, m_childTransform and the
            // gamepad argument are ignored here, whereas the game's EffectList applies random
            // rotation and scaling.
            Quaternion rot = effect.m_inheritParentRotation && baseParent ? baseParent.rotation : baseRot;
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, rot);
            if (effect.m_attach && baseParent) go.transform.SetParent(baseParent, true);
            created.Add(go);
        }
        return created.ToArray();
    }
}

public class Destructible : MonoBehaviour
{
    public ZNetView m_nview;
    public EffectList m_destroyedEffect = new EffectList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => m_nview = GetComponent<ZNetView>();

    // Plays the destroyed effect at the object, then removes it (through the scene when networked).
    public void Destroy()
    {
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        if (m_nview && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }

    // A loose copy of every active mesh renderer under baseObject (only the visible ones when visibleOnly).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<GameObject> CreateFragments(GameObject baseObject, bool visibleOnly)
    {
        List<GameObject> fragments = new List<GameObject>();
        foreach (MeshRenderer renderer in baseObject.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (renderer.gameObject.activeInHierarchy && (!visibleOnly || renderer.isVisible))
            {
                MeshFilter filter = renderer.gameObject.GetComponent<MeshFilter>();
                if (!filter) continue;
                GameObject fragment = new GameObject(renderer.gameObject.name);
                fragment.transform.position = renderer.transform.position;
                fragment.transform.rotation = renderer.transform.rotation;
                fragment.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                fragment.AddComponent<MeshRenderer>().sharedMaterial = renderer.sharedMaterial;
                fragments.Add(fragment);
            }
        }
        return fragments;
    }
}

public class DropOnDestroyed : MonoBehaviour { }
