// Stands in for the game's network scene: ZDOs (networked object data with id, owner and values), the ZDO manager with
// its zone sectors, the session (ZNet), zones (ZoneSystem), the scene of networked instances (ZNetScene, ZNetView)
// and transform sync. One process plays every peer: a ZDO whose owner is another id stands for a peer's object.
using System;
using Object = UnityEngine.Object;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
}

public class ZPackage
{
    public readonly List<KeyValuePair<(Type, int), object>> m_values = new List<KeyValuePair<(Type, int), object>>();
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    // One store per value type, as the game keeps: a string and a float may share a key.
    private readonly Dictionary<(Type, int), object> m_data = new Dictionary<(Type, int), object>();

    public ZDO(ZDOID uid, Vector3 position, int prefab) { m_uid = uid; m_position = position; m_prefab = prefab; }

    public bool Persistent { get; set; }
    public bool Created { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
    public bool Distant { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
    public uint DataRevision { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDistant(bool distant) => Distant = distant;

    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;
    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => ZDOMan.instance != null && m_owner == ZDOMan.instance.GetSessionID();
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    // Moving into another zone moves the ZDO between the manager's sectors.
    public void SetPosition(Vector3 pos)
    {
        Vector2s from = GetSector(), to = ZoneSystem.GetZone(pos);
        m_position = pos;
        if (from == to || !IsValid()) return;
        ZDOMan.instance.RemoveFromSector(this, new ZoneSystem.SectorIndex(from));
        ZDOMan.instance.AddToSector(this, new ZoneSystem.SectorIndex(to));
    }

    private void SetValue<T>(int hash, T value) { m_data[(typeof(T), hash)] = value; DataRevision++; }
    private T GetValue<T>(int hash, T defaultValue) => m_data.TryGetValue((typeof(T), hash), out object value) && value is T typed ? typed : defaultValue;
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => SetValue(hash, value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => SetValue(hash, value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value, false);
    public void Set(int hash, int value, bool okForNotOwner = false) => SetValue(hash, value);
    public void Set(int hash, byte[] value) => SetValue(hash, value);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => GetValue(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => GetValue(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => GetValue(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => GetValue(hash, defaultValue);

    /// <summary>
    /// ZPackage here holds the typed entries themselves, while the game's ZPackage is a byte stream
    /// that the ZDO writes to and reads from in binary form.
    /// </summary>
    public void Serialize(ZPackage pkg) => pkg.m_values.AddRange(m_data);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg) { foreach (KeyValuePair<(Type, int), object> pair in pkg.m_values) m_data[pair.Key] = pair.Value; DataRevision++; }
}

public static class ZDOVars
{
    public static readonly int s_TCData = "TCData".GetStableHashCode();
}

// Every ZDO of the session by id, and by the zone it lies in.
public class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    public long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    private readonly HashSet<ZoneSystem.SectorIndex> m_tempSectors = new HashSet<ZoneSystem.SectorIndex>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }
    public void ShutDown() { if (instance == this) instance = null; }
    public long GetSessionID() => m_sessionID;
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        // Ids come from a plain counter and nothing is sent to other peers, whereas the game's
        // ZDOMan replicates ZDOs over the network.
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefabHash);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        InitialAddToSector(zdo, new ZoneSystem.SectorIndex(zdo.GetSector()));
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (GetZDO(zdo.m_uid) != zdo) return;
        if (ZNetScene.instance) ZNetScene.instance.OnZDODestroyed(zdo);
        m_objectsByID.Remove(zdo.m_uid);
        RemoveFromSector(zdo, new ZoneSystem.SectorIndex(zdo.GetSector()));
    }

    private List<ZDO> Sector(Vector2s sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) m_objectsBySector[sector] = list = new List<ZDO>();
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitialAddToSector(ZDO zdo, ZoneSystem.SectorIndex sector) => Sector(sector.m_sector).Add(zdo);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToSector(ZDO zdo, ZoneSystem.SectorIndex sector) { List<ZDO> list = Sector(sector.m_sector); if (!list.Contains(zdo)) list.Add(zdo); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveFromSector(ZDO zdo, ZoneSystem.SectorIndex sector) { if (m_objectsBySector.TryGetValue(sector.m_sector, out List<ZDO> list)) list.Remove(zdo); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSectorArray()
    {
        m_objectsBySector.Clear();
        foreach (ZDO zdo in m_objectsByID.Values) InitialAddToSector(zdo, new ZoneSystem.SectorIndex(zdo.GetSector()));
    }

    // Zones within the active area give all their objects, the zones beyond it up to the distant area their distant ones.
    public void FindSectorObjects(Vector2s sector, SimulationDistance simDistance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        m_tempSectors.Clear();
        int area = simDistance.m_distantArea;
        for (int y = -area; y <= area; y++)
            for (int x = -area; x <= area; x++)
            {
                Vector2s zone = new Vector2s(sector.x + x, sector.y + y);
                if (ZoneSystem.ZonesWithinRadius(sector, zone, simDistance.m_activeArea, true)) FindObjects(zone, sectorObjects, m_tempSectors);
                else FindDistantObjects(zone, distantSectorObjects, m_tempSectors);
            }
    }

    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
    {
        if (visited.Add(new ZoneSystem.SectorIndex(sector)) && m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) objects.AddRange(list);
    }

    public void FindDistantObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
    {
        if (!visited.Add(new ZoneSystem.SectorIndex(sector)) || !m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) return;
        foreach (ZDO zdo in list) if (zdo.Distant) objects.Add(zdo);
    }
}

public struct SimulationDistance
{
    public int m_activeArea, m_distantArea;
    public SimulationDistance(int activeArea, int distantArea) { m_activeArea = activeArea; m_distantArea = distantArea; }
    public bool Equals(SimulationDistance other) => m_activeArea == other.m_activeArea && m_distantArea == other.m_distantArea;
}

// The local session. Awake opens a ZDO manager whose session id (1) is the local peer.
public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    public bool m_isDedicated;
    public Vector3 m_referencePosition;
    public SimulationDistance m_simulationDistance = new SimulationDistance(2, 4);

    public void Awake() { instance = this; new ZDOMan(1); }
    public void OnDestroy() { if (instance != this) return; instance = null; ZDOMan.instance?.ShutDown(); }
    public bool IsDedicated() => m_isDedicated;
    public Vector3 GetReferencePosition() => Player.m_localPlayer ? Player.m_localPlayer.transform.position : m_referencePosition;
    public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;
}

// Zones of m_zoneSize metres; those around the reference position are loaded, others unload after m_zoneTTL seconds
// without an instance in them.
public class ZoneSystem : MonoBehaviour
{
    public readonly struct SectorIndex
    {
        public readonly Vector2s m_sector;
        public SectorIndex(Vector2s sector) => m_sector = sector;
    }

    public static ZoneSystem instance { get; private set; }
    public int m_zoneSize = 64;
    public float m_zoneTTL = 4f;
    private readonly Dictionary<Vector2s, float> m_zones = new Dictionary<Vector2s, float>();
    private readonly List<Vector2s> m_tempZones = new List<Vector2s>();

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
    public void Update() { ActiveArea(true); UpdateTTL(Time.deltaTime); }

    public static Vector2s GetZone(Vector3 point) => new Vector2s(Utils.FloorToInt((point.x + 32f) / 64f), Utils.FloorToInt((point.z + 32f) / 64f));
    public static bool ZonesWithinRadius(Vector2s center, Vector2s zone, int radius, bool inclusive)
    {
        int distance = System.Math.Max(System.Math.Abs(zone.x - center.x), System.Math.Abs(zone.y - center.y));
        return inclusive ? distance <= radius : distance < radius;
    }

    public bool IsZoneLoaded(Vector2s zoneID) => m_zones.ContainsKey(zoneID);
    public bool IsActiveAreaLoaded() => ActiveArea(false);

    // Loads the active area around the reference position, or tells whether all of it is loaded.
    private bool ActiveArea(bool load)
    {
        if (!ZNet.instance) return false;
        Vector2s center = GetZone(ZNet.instance.GetReferencePosition());
        int area = ZNet.instance.GetSyncedSimulationDistance().m_activeArea;
        for (int y = -area; y <= area; y++)
            for (int x = -area; x <= area; x++)
            {
                Vector2s zone = new Vector2s(center.x + x, center.y + y);
                // A zone counts as loaded as soon as its key is added, within one frame; the
                // game's ZoneSystem builds the terrain and spawns the zone's contents before the
                // zone is loaded.
                if (load) m_zones.TryAdd(zone, 0f);
                else if (!m_zones.ContainsKey(zone)) return false;
            }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTTL(float dt)
    {
        m_tempZones.Clear();
        m_tempZones.AddRange(m_zones.Keys);
        Vector2s center = ZNet.instance ? GetZone(ZNet.instance.GetReferencePosition()) : default;
        int area = ZNet.instance ? ZNet.instance.GetSyncedSimulationDistance().m_activeArea : -1;
        foreach (Vector2s zone in m_tempZones)
        {
            if (ZonesWithinRadius(center, zone, area, true) || ZNetScene.instance && ZNetScene.instance.HaveInstanceInSector(zone)) m_zones[zone] = 0f;
            else if ((m_zones[zone] += dt) > m_zoneTTL) m_zones.Remove(zone);
        }
    }
}

// The networked instances of the scene, one view per ZDO, created from registered prefabs around the reference position.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    public int m_maxCreatedPerFrame = 10;
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    public List<ZDO> m_tempCurrentObjects = new List<ZDO>(), m_tempCurrentDistantObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempRemoved = new List<ZDO>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { instance = this; foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { if (instance == this) instance = null; }

    public void Update() => CreateDestroyObjects();

    public void AddPrefab(GameObject prefab) { m_prefabs.Add(prefab); m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab; }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView nview) ? nview : null;
    public bool InLoadingScreen() => !Player.m_localPlayer || Player.m_localPlayer.IsTeleporting();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateDestroyObjects()
    {
        if (!ZNet.instance || ZDOMan.instance == null) return;
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()), ZNet.instance.GetSyncedSimulationDistance(), m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        int created = 0;
        CreateObjectsSorted(currentNearObjects, m_maxCreatedPerFrame, ref created);
        CreateDistantObjects(currentDistantObjects, m_maxCreatedPerFrame, ref created);
    }

    // Nearest first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
    {
        Vector3 center = ZNet.instance.GetReferencePosition();
        currentNearObjects.Sort((a, b) => (a.GetPosition() - center).sqrMagnitude.CompareTo((b.GetPosition() - center).sqrMagnitude));
        CreateMissing(currentNearObjects, maxCreatedPerFrame, ref created);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateDistantObjects(List<ZDO> objects, int maxCreatedPerFrame, ref int created) => CreateMissing(objects, maxCreatedPerFrame, ref created);

    private void CreateMissing(List<ZDO> objects, int maxCreatedPerFrame, ref int created)
    {
        foreach (ZDO zdo in objects)
            if (created < maxCreatedPerFrame && !zdo.Created && CreateObject(zdo)) created++;
    }

    // The new instance's view binds to the given ZDO instead of creating one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return null;
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_useInitZDO = false;
        ZNetView.m_initZDO = null;
        return go;
    }

    // Instances whose ZDO is in neither list are destroyed, and their non-persistent owned ZDOs with them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        m_tempRemoved.Clear();
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
            if (!currentNearObjects.Contains(pair.Key) && !currentDistantObjects.Contains(pair.Key)) m_tempRemoved.Add(pair.Key);
        foreach (ZDO zdo in m_tempRemoved)
        {
            ZNetView nview = m_instances[zdo];
            m_instances.Remove(zdo);
            zdo.Created = false;
            nview.ResetZDO();
            Object.Destroy(nview.gameObject);
            if (!zdo.Persistent && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        ZNetView nview = go.GetComponent<ZNetView>();
        ZDO zdo = nview ? nview.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            nview.ResetZDO();
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    // Another peer destroyed the ZDO: its local instance goes too.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.Remove(zdo, out ZNetView nview) || !nview) return;
        nview.ResetZDO();
        Object.Destroy(nview.gameObject);
    }

    // Ready once the point's zone is loaded and every current object in that zone has a live instance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAreaReady(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        if (!ZoneSystem.instance || !ZoneSystem.instance.IsZoneLoaded(zone)) return false;
        foreach (ZDO zdo in m_tempCurrentObjects)
            if (ZoneSystem.GetZone(zdo.GetPosition()) == zone && !(m_instances.TryGetValue(zdo, out ZNetView nview) && nview)) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveInstanceInSector(Vector2s sector)
    {
        foreach (ZNetView nview in m_instances.Values)
            if (nview && ZoneSystem.GetZone(nview.transform.position) == sector) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (ZNetView nview in new List<ZNetView>(m_instances.Values))
            if (nview) { nview.ResetZDO(); Object.Destroy(nview.gameObject); }
        m_instances.Clear();
    }
}

// Binds a GameObject to its ZDO: a new one owned by the local peer, the scene's init ZDO while the scene creates an
// instance, or none while m_forceDisableInit is set. RPCs go to the handlers registered on this view.
public class ZNetView : MonoBehaviour
{
    public static readonly long Everybody = 0L;
    public static bool m_forceDisableInit, m_useInitZDO;
    public static ZDO m_initZDO;
    public bool m_persistent, m_distant, m_ghost;
    public ZDO m_zdo;
    private readonly Dictionary<string, System.Action<long, object[]>> m_functions = new Dictionary<string, System.Action<long, object[]>>();

    public void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_useInitZDO) m_zdo = m_initZDO;
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject.name).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.Persistent = m_persistent;
            if (m_distant) m_zdo.Distant = true;
        }
        if (!m_zdo.Created) m_zdo.Created = true;
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    // Drops its RPC handlers; the scene's registration is the scene's to remove.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() => m_functions.Clear();

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.instance.GetSessionID()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetZDO() => m_zdo = null;

    public void Register(string name, System.Action<long> f) => m_functions[name] = (sender, args) => f(sender);
    public void Register<T>(string name, System.Action<long, T> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0]);

    // Every peer runs in this process, so the call reaches this view's handler whatever the target.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        // The handler always sees the local session id as the sender, where the game passes the id
        // of the peer that sent the call.
        if (m_functions.TryGetValue(method, out System.Action<long, object[]> handler)) handler(ZDOMan.instance.GetSessionID(), parameters);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(IsValid() ? m_zdo.GetOwner() : Everybody, method, parameters);
}

// The owner writes the transform into the ZDO, other peers follow it.
public class ZSyncTransform : MonoBehaviour
{
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public void Update()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.IsOwner()) { zdo.SetPosition(transform.position); zdo.SetRotation(transform.rotation); }
        else { transform.position = zdo.GetPosition(); transform.rotation = zdo.GetRotation(); }
    }
}
