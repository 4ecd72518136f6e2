// Stand-in for Valheim's ZNetScene (prefab registry and the instances of the ZDOs near the player); not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    // The zone around which the last pass placed the objects with the whole active area loaded.
    public Vector2s? m_readyArea;

    public void Awake()
    {
        instance = this;
        m_prefabs = new List<GameObject>(m_prefabs);
        m_namedPrefabs = new Dictionary<int, GameObject>();
        m_instances = new Dictionary<ZDO, ZNetView>();
        foreach (GameObject prefab in VanillaContent.Prefabs) m_prefabs.Add(prefab);
        m_prefabs.Add(WorldPrefabs.TerrainCompiler);
        m_prefabs.Add(WorldPrefabs.LocationProxy);
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    public void Update()
    {
        if (ZNet.instance == null || ZDOMan.instance == null) return;
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()),
            new SimulationDistance(area, 0, true), m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        Vector2s center = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        m_readyArea = null;
        for (int y = -area; y <= area; y++)
            for (int x = -area; x <= area; x++)
                if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(new Vector2i(center.x + x, center.y + y))) return;
        m_readyArea = center;
    }

    /// <summary>True once a pass placed the objects around point with its active area loaded: the game places the player only then.</summary>
    public bool IsAreaReady(Vector3 point) => m_readyArea == ZoneSystem.GetZone(point);

    void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (ZDO zdo in currentNearObjects) if (NeedsInstance(zdo)) CreateObject(zdo);
        foreach (ZDO zdo in currentDistantObjects) if (NeedsInstance(zdo)) CreateObject(zdo);
    }

    // A ZDO without an instance gets one, unless it is queued for destruction.
    bool NeedsInstance(ZDO zdo) => !m_instances.ContainsKey(zdo) && !ZDOMan.instance.m_destroySendList.Contains(zdo.m_uid);

    /// <summary>Instantiates the ZDO's prefab; its ZNetView adopts the ZDO instead of making a new one.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        if (ZNetView.m_initZDO != null)
        {
            Debug.LogWarning("ZNetScene: " + prefab.name + " did not take its ZDO " + zdo.m_uid);
            ZNetView.m_initZDO = null;
        }
        ZNetView.m_useInitZDO = false;
        return go;
    }

    /// <summary>
    /// Removes the instances whose ZDO is no longer near: their GameObjects go, the ZDOs stay,
    /// except a non-persistent ZDO of ours, which is destroyed with its instance.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        HashSet<ZDO> keep = new HashSet<ZDO>(currentNearObjects);
        keep.UnionWith(currentDistantObjects);
        List<ZDO> remove = new List<ZDO>();
        foreach (KeyValuePair<ZDO, ZNetView> entry in m_instances)
            if (entry.Value == null || !keep.Contains(entry.Key)) remove.Add(entry.Key);
        foreach (ZDO zdo in remove)
        {
            ZNetView view = m_instances[zdo];
            m_instances.Remove(zdo);
            if (view == null) continue;
            view.ResetZDO();
            Object.Destroy(view.gameObject);
            if (!zdo.Persistent && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
    }

    /// <summary>Destroys a networked object: its ZDO too when we own it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    /// <summary>Called when a ZDO is destroyed: its instance goes with it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (view == null) return;
        view.ResetZDO();
        Object.Destroy(view.gameObject);
    }

    /// <summary>Destroys every instance (the ZDOs stay).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (ZNetView view in m_instances.Values)
        {
            if (view == null) continue;
            view.ResetZDO();
            Object.Destroy(view.gameObject);
        }
        m_instances.Clear();
        enabled = false;
    }
}
