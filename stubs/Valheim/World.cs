// Stands in for game components placed in the world: CookingStation (its slots kept in the ZDO), Sign, EffectArea,
// ImpactEffect, FloatingTerrain, CamShaker and LightFlicker.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CookingStation : MonoBehaviour
{
    public enum Status { NotDone, Done, Burnt }
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSlot(int slot, string itemName, float cookedTime, Status status, bool updateVisual, long sender)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot, cookedTime);
        zdo.Set("slotstatus" + slot, (int)status);
        if (updateVisual) UpdateVisual();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool hasItem)
    {
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot, "");
        cookedTime = zdo.GetFloat("slot" + slot, 0f);
        status = (Status)zdo.GetInt("slotstatus" + slot, 0);
        hasItem = itemName != "";
    }

    /// <summary>
    /// Empty in this stub; the game's CookingStation redraws the items on its slots here, so
    /// SetSlot with updateVisual shows nothing.
    /// </summary>
    public void UpdateVisual() { }
}

public class Sign : MonoBehaviour
{
    public ZNetView m_nview;
    public string m_defaultText = "", m_currentText = "";

    private void Awake() => m_nview = GetComponent<ZNetView>();
    private void Start() => UpdateText();

    public void SetText(string text) { m_nview.GetZDO().Set("text", text); UpdateText(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateText() => m_currentText = m_nview.GetZDO().GetString("text", m_defaultText);
}

// Characters touching the area during a physics step get its status effect.
public class EffectArea : MonoBehaviour
{
    public string m_statusEffect = "";
    public List<Character> m_collidedWithCharacter = new List<Character>();
    public int m_collisions;

    private void OnTriggerStay(Collider other)
    {
        Character character = other.GetComponentInParent<Character>();
        if (character && !m_collidedWithCharacter.Contains(character)) m_collidedWithCharacter.Add(character);
        m_collisions++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_collisions > 0)
        {
            foreach (Character character in m_collidedWithCharacter)
                if (m_statusEffect != "") character.GetSEMan().AddStatusEffect(m_statusEffect.GetStableHashCode(), true, 0, 0f);
        }
        m_collidedWithCharacter.Clear();
        m_collisions = 0;
    }
}

public class ImpactEffect : MonoBehaviour
{
    public EffectList m_hitEffect = new EffectList();
    public Vector3 m_lastHitNormal;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter(Collision collision)
    {
        if (collision.contacts.Length == 0) return;
        ContactPoint contact = collision.contacts[0];
        m_lastHitNormal = contact.normal;
        m_hitEffect.Create(contact.point, Quaternion.identity, null, 1f, -1, ZDOID.None);
    }
}

public class FloatingTerrain : MonoBehaviour
{
    public Vector3 m_lastGroundNormal;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionStay(Collision collision)
    {
        if (collision.contactCount > 0) m_lastGroundNormal = collision.contacts[0].normal;
    }
}

public class CamShaker : MonoBehaviour { public float m_strength = 1f; }

public class LightFlicker : MonoBehaviour { public float m_flickerIntensity = 1f; }
