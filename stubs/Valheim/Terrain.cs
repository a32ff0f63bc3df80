// Stands in for the game's terrain: Heightmap (a square height and paint grid with a queued rebuild), TerrainComp
// (the per-zone store of terrain edits), TerrainModifier and TerrainOp (an edit's settings).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [System.Flags] public enum Biome { None = 0, Meadows = 1, BlackForest = 2, Swamp = 4, Mountain = 8, Plains = 16, Ocean = 32, Mistlands = 64, AshLands = 128, DeepNorth = 256 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    private static readonly List<Heightmap> s_tempHmaps = new List<Heightmap>();
    public int m_width = 32;
    public float m_scale = 1f;
    public Biome m_biome = Biome.Meadows;
    public List<float> m_heights = new List<float>();
    public Color[] m_paintMask;
    // 0: nothing pending; 1: rebuild at the next LateUpdate; 2: a queued rebuild.
    public int m_doLateUpdate;
    public bool m_paintOnlyRequest;

    private void Awake() { s_heightmaps.Add(this); Initialize(); }
    private void OnDestroy() => s_heightmaps.Remove(this);
    /// <summary>
    /// Only clears the request here; the game's Heightmap rebuilds its mesh and collision when a
    /// rebuild is due, so no Poke in this stub changes any shape.
    /// </summary>
    private void LateUpdate() { if (m_doLateUpdate != 0) { m_doLateUpdate = 0; m_paintOnlyRequest = false; } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        int count = (m_width + 1) * (m_width + 1);
        m_heights.Clear();
        while (m_heights.Count < count) m_heights.Add(0f);
        m_paintMask = new Color[count];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool HaveQueuedRebuild(Vector3 point, float radius)
    {
        s_tempHmaps.Clear();
        FindHeightmap(point, radius, s_tempHmaps);
        foreach (Heightmap heightmap in s_tempHmaps)
            if (heightmap.HaveQueuedRebuild()) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap heightmap in s_heightmaps)
            if (heightmap.IsPointInside(point, radius)) heightmaps.Add(heightmap);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveQueuedRebuild() => m_doLateUpdate == 2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 center = transform.position;
        return point.x + radius >= center.x - half && point.x - radius <= center.x + half &&
            point.z + radius >= center.z - half && point.z - radius <= center.z + half;
    }

    public bool HaveBiome(Biome biome) => (m_biome & biome) != 0;
    public Color GetPaintMask(int x, int y) => m_paintMask[y * (m_width + 1) + x];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Poke(int delayed, bool paintOnly)
    {
        TrySetPaintOnlyRequest(paintOnly);
        if (delayed > m_doLateUpdate) m_doLateUpdate = delayed;
        if (delayed == 0) LateUpdate();
    }

    // A pending full rebuild is never narrowed to a paint-only one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TrySetPaintOnlyRequest(bool paintOnly)
    {
        if (paintOnly && m_doLateUpdate != 0 && !m_paintOnlyRequest) return false;
        m_paintOnlyRequest = paintOnly;
        return true;
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }
}

public class TerrainOp : MonoBehaviour
{
    public class Settings
    {
        public bool m_level, m_raise, m_smooth, m_paintCleared;
        public float m_paintRadius = 2f;
        public TerrainModifier.PaintType m_paintType;
    }
}

public class TerrainComp : MonoBehaviour
{
    public const int terrainCompVersion = 2;
    public static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    public static readonly HashSet<TerrainComp> s_duplicateInstances = new HashSet<TerrainComp>();
    public ZNetView m_nview;
    public Heightmap m_hmap;
    public bool m_initialized;
    public int m_operations, m_width, m_pitch;
    public uint m_lastDataRevision;
    public double m_lastSnowTimerIncrement;
    public bool[] m_modifiedPaint;
    public Color[] m_paintMask;
    private bool[] m_snowSettled;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Vector2s zone = ZoneSystem.GetZone(transform.position);
        foreach (TerrainComp other in s_instances)
            if (other && ZoneSystem.GetZone(other.transform.position) == zone) { s_duplicateInstances.Add(other); s_duplicateInstances.Add(this); }
        s_instances.Add(this);
        List<Heightmap> found = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, 0f, found);
        if (found.Count > 0) Initialize(found[0]);
    }

    private void OnDestroy() { s_instances.Remove(this); s_duplicateInstances.Remove(this); }

    public void Initialize(Heightmap hmap)
    {
        m_hmap = hmap;
        m_width = hmap.m_width;
        m_pitch = m_width + 1;
        m_modifiedPaint = new bool[m_pitch * m_pitch];
        m_paintMask = new Color[m_pitch * m_pitch];
        m_snowSettled = new bool[m_pitch * m_pitch];
        m_initialized = true;
        if (m_nview && m_nview.IsValid() && Load()) m_hmap.Poke(1, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoOperation(Vector3 pos, Vector3 levelPos, TerrainOp.Settings modifier)
    {
        if (!m_initialized) return;
        InternalDoOperation(pos, levelPos, modifier);
        Save(true);
        m_hmap.Poke(1, modifier.m_paintCleared && !modifier.m_level && !modifier.m_raise && !modifier.m_smooth);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalDoOperation(Vector3 pos, Vector3 levelPos, TerrainOp.Settings modifier)
    {
        m_operations++;
        if (modifier.m_paintCleared) PaintCleared(pos, levelPos, modifier);
    }

    // Marks the grid cells within the paint radius as painted with the operation's paint type.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PaintCleared(Vector3 pos, Vector3 levelPos, TerrainOp.Settings modifier)
    {
        Vector3 local = pos - transform.position;
        float scale = m_hmap.m_scale;
        int cx = Mathf.RoundToInt(local.x / scale) + m_width / 2, cy = Mathf.RoundToInt(local.z / scale) + m_width / 2;
        int radius = Mathf.CeilToInt(modifier.m_paintRadius / scale);
        for (int y = Mathf.Max(0, cy - radius); y <= Mathf.Min(m_width, cy + radius); y++)
            for (int x = Mathf.Max(0, cx - radius); x <= Mathf.Min(m_width, cx + radius); x++)
            {
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) > radius * radius) continue;
                int index = y * m_pitch + x;
                Color mask = getMask(m_hmap, this, x, y, index);
                mask.r = modifier.m_paintType == TerrainModifier.PaintType.Dirt ? 1f : 0f;
                mask.g = modifier.m_paintType == TerrainModifier.PaintType.Cultivate ? 1f : 0f;
                mask.b = modifier.m_paintType == TerrainModifier.PaintType.Paved ? 1f : 0f;
                m_modifiedPaint[index] = modifier.m_paintType != TerrainModifier.PaintType.Reset;
                m_snowSettled[index] = false;
                m_paintMask[index] = mask;
            }

        static Color getMask(Heightmap hmap, TerrainComp comp, int x, int y, int index) =>
            comp.m_modifiedPaint[index] ? comp.m_paintMask[index] : hmap.GetPaintMask(x, y);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(bool force)
    {
        // Writes only paint data in this stub; the game's save also stores the height and level
        // changes of the zone.
        if (!m_initialized || !force && !m_nview.IsOwner()) return;
        MemoryStream stream = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(stream);
        writer.Write(terrainCompVersion);
        writer.Write(m_operations);
        writer.Write(m_lastSnowTimerIncrement);
        writer.Write(m_paintMask.Length);
        for (int i = 0; i < m_paintMask.Length; i++)
        {
            writer.Write(m_modifiedPaint[i]);
            if (!m_modifiedPaint[i]) continue;
            Color mask = m_paintMask[i];
            writer.Write(mask.r); writer.Write(mask.g); writer.Write(mask.b); writer.Write(mask.a); writer.Write(m_snowSettled[i]);
        }
        m_nview.GetZDO().Set(ZDOVars.s_TCData, stream.ToArray());
        m_lastDataRevision = m_nview.GetZDO().DataRevision;
    }

    // False when the ZDO holds no saved edits.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        m_lastDataRevision = zdo.DataRevision;
        byte[] data = zdo.GetByteArray(ZDOVars.s_TCData, null);
        if (data == null) return false;
        BinaryReader reader = new BinaryReader(new MemoryStream(data));
        reader.ReadInt32();
        m_operations = reader.ReadInt32();
        m_lastSnowTimerIncrement = reader.ReadDouble();
        int count = reader.ReadInt32();
        for (int i = 0; i < count && i < m_paintMask.Length; i++)
        {
            m_modifiedPaint[i] = reader.ReadBoolean();
            if (!m_modifiedPaint[i]) continue;
            m_paintMask[i] = new Color { r = reader.ReadSingle(), g = reader.ReadSingle(), b = reader.ReadSingle(), a = reader.ReadSingle() };
            m_snowSettled[i] = reader.ReadBoolean();
        }
        return true;
    }

    // Several compilers in one zone: the one with the most operations stays, the others are destroyed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryCleanInvalidTCs()
    {
        if (s_duplicateInstances.Count == 0 || !s_duplicateInstances.Contains(this)) return;
        HashSet<Vector2s> kept = new HashSet<Vector2s>();
        foreach (TerrainComp comp in s_duplicateInstances.OrderBy(c => -c.m_operations).ToList())
        {
            if (!comp || kept.Add(ZoneSystem.GetZone(comp.transform.position))) continue;
            ZNetScene.instance.Destroy(comp.gameObject);
        }
        s_duplicateInstances.Clear();
    }
}
