// Stands in for the game's liquids: the liquid types, objects that float (IWaterInteractable, Floating), water volumes
// and tar surfaces that keep the objects inside them (m_inWater) and send them their surface level, and the liquid
// volume with its native raycast buffers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine;

// Values index the m_liquids counters; All is no counter.
public enum LiquidType { Water, Tar, All }

public interface IWaterInteractable
{
    void SetLiquidLevel(float level, LiquidType type, Component liquidObj);
    Transform GetTransform();
    int Increment(LiquidType type);
    int Decrement(LiquidType type);
}

public class Floating : MonoBehaviour, IWaterInteractable
{
    public float m_waterLevel = -10000f, m_tarLevel = -10000f;
    public int[] m_liquids = new int[2];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        if (type != LiquidType.Tar) m_waterLevel = level;
        if (type != LiquidType.Water) m_tarLevel = level;
    }

    public Transform GetTransform() => transform;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int Increment(LiquidType type) => ++m_liquids[(int)type];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int Decrement(LiquidType type) => --m_liquids[(int)type];
}

// Water whose surface is at the volume's height. Objects entering are counted in and get the level every frame.
public class WaterVolume : MonoBehaviour
{
    public List<IWaterInteractable> m_inWater = new List<IWaterInteractable>();

    public void Update() => UpdateFloaters();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFloaters()
    {
        for (int i = 0; i < m_inWater.Count; i++) m_inWater[i].SetLiquidLevel(transform.position.y, LiquidType.Water, this);
    }

    public void AddFloater(IWaterInteractable floater)
    {
        if (m_inWater.Contains(floater)) return;
        m_inWater.Add(floater);
        floater.Increment(LiquidType.Water);
    }

    public void RemoveFloater(IWaterInteractable floater)
    {
        if (m_inWater.Remove(floater) && floater.Decrement(LiquidType.Water) <= 0) floater.SetLiquidLevel(-10000f, LiquidType.Water, this);
    }
}

// A liquid surface of m_liquidType (tar) at the object's height, keeping its floaters like WaterVolume.
public class LiquidSurface : MonoBehaviour
{
    public LiquidType m_liquidType = LiquidType.Tar;
    public List<IWaterInteractable> m_inWater = new List<IWaterInteractable>();

    public LiquidType GetLiquidType() => m_liquidType;
    public void Update() => UpdateFloaters();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFloaters()
    {
        for (int i = 0; i < m_inWater.Count; i++) m_inWater[i].SetLiquidLevel(transform.position.y, m_liquidType, this);
    }

    public void AddFloater(IWaterInteractable floater)
    {
        if (m_inWater.Contains(floater)) return;
        m_inWater.Add(floater);
        floater.Increment(m_liquidType);
    }

    public void RemoveFloater(IWaterInteractable floater)
    {
        if (m_inWater.Remove(floater) && floater.Decrement(m_liquidType) <= 0) floater.SetLiquidLevel(-10000f, m_liquidType, this);
    }
}

// Casts rays down through the volume; its buffers live from Start to OnDestroy.
public class LiquidVolume : MonoBehaviour
{
    public int m_rayCount = 16;
    public NativeArray<RaycastHit> m_raycastHits;
    public NativeArray<RaycastCommand> m_raycastCommands;

    public void Start()
    {
        m_raycastHits = new NativeArray<RaycastHit>(m_rayCount, Allocator.Persistent);
        m_raycastCommands = new NativeArray<RaycastCommand>(m_rayCount, Allocator.Persistent);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        m_raycastHits.Dispose();
        m_raycastCommands.Dispose();
    }
}
