// Stand-in for the game's ZNetScene (the networked prefabs by name and hash; instances of the ZDOs around the player).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    public List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    public List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    public List<ZNetView> m_tempRemoved = new List<ZNetView>();
    public HashSet<ZDO> m_tempKeep = new HashSet<ZDO>();
    public float m_createDestroyTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        VanillaPrefabs.Fill(this);
        foreach (GameObject prefab in m_prefabs) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        m_createDestroyTimer += Time.deltaTime;
        if (m_createDestroyTimer < 0.033f) return;
        m_createDestroyTimer = 0f;
        CreateDestroyObjects();
    }

    // ---- prefabs

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null) return prefab;
        foreach (GameObject p in m_prefabs)
            if (p != null && p.name.GetStableHashCode() == hash) { m_namedPrefabs[hash] = p; return p; }
        foreach (GameObject p in m_nonNetViewPrefabs)
            if (p != null && p.name.GetStableHashCode() == hash) { m_namedPrefabs[hash] = p; return p; }
        return null;
    }

    public bool HasPrefab(int hash) => GetPrefab(hash) != null;

    public int GetPrefabHash(GameObject go) => go.name.GetStableHashCode();

    // ---- instances

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView v) && v == view) m_instances.Remove(zdo);
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo == null) return null;
        return m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    public int NrOfInstances() => m_instances.Count;

    public bool IsPrefabZDOValid(ZDO zdo) => zdo != null && zdo.IsValid() && GetPrefab(zdo.GetPrefab()) != null;

    /// <summary>Instantiates the object of a ZDO (its ZNetView takes that ZDO).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        GameObject go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        return go;
    }

    /// <summary>Destroys an object; its ZDO goes too when we own it.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    // ---- the active area

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateDestroyObjects()
    {
        if (ZNet.instance == null || ZDOMan.instance == null) return;
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        if (!ZNet.instance.IsDedicated())
        {
            Vector2s zone = ZDOMan.GetZone(ZNet.instance.GetReferencePosition());
            ZDOMan.instance.FindSectorObjects(zone, ZNet.instance.GetSyncedSimulationDistance(), m_tempCurrentObjects, m_tempCurrentDistantObjects);
        }
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    public void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (ZDO zdo in currentNearObjects) if (!m_instances.ContainsKey(zdo) && IsPrefabZDOValid(zdo)) CreateObject(zdo);
        foreach (ZDO zdo in currentDistantObjects) if (!m_instances.ContainsKey(zdo) && IsPrefabZDOValid(zdo)) CreateObject(zdo);
    }

    /// <summary>Takes away the objects whose ZDO is gone or left the area (the ZDO stays).</summary>
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        m_tempKeep.Clear();
        foreach (ZDO zdo in currentNearObjects) m_tempKeep.Add(zdo);
        foreach (ZDO zdo in currentDistantObjects) m_tempKeep.Add(zdo);
        m_tempRemoved.Clear();
        bool dedicated = ZNet.instance != null && ZNet.instance.IsDedicated();
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
        {
            if (kv.Value == null) { m_tempRemoved.Add(kv.Value); continue; }
            if (!kv.Key.IsValid() || (!dedicated && !m_tempKeep.Contains(kv.Key))) m_tempRemoved.Add(kv.Value);
        }
        var dead = new List<ZDO>();
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances) if (kv.Value == null) dead.Add(kv.Key);
        foreach (ZDO zdo in dead) m_instances.Remove(zdo);
        foreach (ZNetView view in m_tempRemoved)
        {
            if (view == null) continue;
            ZDO zdo = view.GetZDO();
            if (zdo != null) m_instances.Remove(zdo);
            view.ResetZDO();
            Object.Destroy(view.gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAreaReady(Vector3 point)
    {
        if (ZDOMan.instance == null || ZNet.instance == null) return true;
        var near = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZDOMan.GetZone(point), new SimulationDistance(1), near, null);
        foreach (ZDO zdo in near) if (IsPrefabZDOValid(zdo) && !m_instances.ContainsKey(zdo)) return false;
        return true;
    }

    public bool OutsideActiveArea(Vector3 point)
        => ZNet.instance == null || !InActiveArea(ZDOMan.GetZone(point), ZNet.instance.GetReferencePosition());

    private static int ActiveArea => ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance : SimulationDistance.OriginalDistance.NearSimulationDistance;

    public static bool InActiveArea(Vector2s zone, Vector2s refCenterZone)
    {
        int area = ActiveArea;
        return Mathf.Abs(zone.x - refCenterZone.x) <= area && Mathf.Abs(zone.y - refCenterZone.y) <= area;
    }

    public static bool InActiveArea(Vector2s zone, Vector3 refPoint) => InActiveArea(zone, ZDOMan.GetZone(refPoint));

    public static bool InActiveArea(Vector3 point, Vector2s refCenterZone) => InActiveArea(ZDOMan.GetZone(point), refCenterZone);

    public static bool InActiveArea(Vector3 point, Vector3 refPoint) => InActiveArea(ZDOMan.GetZone(point), ZDOMan.GetZone(refPoint));
}
