// Stand-in for Valheim's Location, LocationProxy, DungeonGenerator, RandomSpawn and RandomObject (points of interest); not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Location : MonoBehaviour
{
    public Heightmap.Biome m_biome;
    public DungeonGenerator m_generator;
    public Transform m_interiorTransform;
    public bool m_useCustomInteriorTransform;
    public float m_exteriorRadius = 10f;
}

/// <summary>The root of a location's interior (no generation in the stand-in).</summary>
public class DungeonGenerator : MonoBehaviour
{
}

/// <summary>A networked stand-in for a location: it instantiates the location when it is loaded near the player.</summary>
public class LocationProxy : MonoBehaviour
{
    public ZNetView m_nview;
    public GameObject m_instance;
    ZoneSystem.ZoneLocation m_loaded;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_instance = null;
        m_loaded = null;
    }

    public void Start()
    {
        SpawnLocation();
    }

    /// <summary>
    /// Instantiates the location under the proxy (its networked parts exist as objects of their
    /// own) and randomizes its RandomSpawns, then its RandomObjects, from the proxy's seed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnLocation()
    {
        if (m_instance != null || m_nview == null || !m_nview.IsValid() || ZoneSystem.instance == null) return false;
        ZDO zdo = m_nview.GetZDO();
        ZoneSystem.ZoneLocation location = ZoneSystem.instance.GetLocation(zdo.GetInt(ZDOVars.s_location, 0));
        if (location == null || !location.m_prefab.IsValid) return false;
        if (location.m_prefab.Load() != SoftReferenceableAssets.LoadResult.Success) return false;
        m_loaded = location;
        GameObject asset = location.m_prefab.Asset;
        bool disabled = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        GameObject go;
        try
        {
            go = Instantiate(asset, transform.position, transform.rotation);
        }
        finally
        {
            ZNetView.m_forceDisableInit = disabled;
        }
        foreach (ZNetView part in go.GetComponentsInChildren<ZNetView>(true))
        {
            if (part == null) continue;
            if (part.gameObject == go) DestroyImmediate(part);
            else DestroyImmediate(part.gameObject);
        }
        go.transform.SetParent(transform, true);
        Location component = go.GetComponent<Location>();
        UnityEngine.Random.State state = UnityEngine.Random.state;
        UnityEngine.Random.InitState(zdo.GetInt(ZDOVars.s_seed, 0));
        foreach (RandomSpawn spawn in Utils.GetEnabledComponentsInChildren<RandomSpawn>(go))
        {
            spawn.Prepare();
            spawn.Randomize(spawn.transform.position, component, null);
        }
        foreach (RandomObject random in Utils.GetEnabledComponentsInChildren<RandomObject>(go))
            random.Randomize(random.transform.position, component, null);
        UnityEngine.Random.state = state;
        m_instance = go;
        return true;
    }

    public void OnDestroy()
    {
        if (m_loaded != null) m_loaded.m_prefab.Release();
        m_loaded = null;
    }
}

/// <summary>A part of a location that is there only by chance; m_OffObject shows when it is not.</summary>
public class RandomSpawn : MonoBehaviour
{
    public GameObject m_OffObject;
    public float m_chanceToSpawn = 0.5f;
    public ZNetView m_nview;
    public List<ZNetView> m_childNetViews;

    /// <summary>Finds the networked object this part belongs to and the networked objects under it.</summary>
    public void Prepare()
    {
        m_nview = GetComponentInParent<ZNetView>(true);
        m_childNetViews = new List<ZNetView>(GetComponentsInChildren<ZNetView>(true));
    }

    public void Randomize(Vector3 spawnPos, Location loc = null, DungeonGenerator dg = null)
    {
        bool spawned = UnityEngine.Random.value <= m_chanceToSpawn;
        gameObject.SetActive(spawned);
        if (m_OffObject != null) m_OffObject.SetActive(!spawned);
    }

    /// <summary>Back to the default: shown, the off object hidden, nothing prepared.</summary>
    public void Reset()
    {
        gameObject.SetActive(true);
        if (m_OffObject != null) m_OffObject.SetActive(false);
        m_nview = null;
        m_childNetViews = null;
    }
}

/// <summary>Shows one of its objects, chosen by weight, and hides the others.</summary>
public class RandomObject : MonoBehaviour
{
    [Serializable]
    public class ObjectEntry
    {
        public GameObject m_object;
        public float m_weight = 1f;
    }

    public List<ObjectEntry> m_objects = new List<ObjectEntry>();

    public void Randomize(Vector3 pos, Location loc = null, DungeonGenerator dg = null)
    {
        float total = 0f;
        foreach (ObjectEntry entry in m_objects) total += entry.m_weight;
        float pick = UnityEngine.Random.value * total;
        ObjectEntry chosen = null;
        foreach (ObjectEntry entry in m_objects)
        {
            pick -= entry.m_weight;
            if (pick <= 0f)
            {
                chosen = entry;
                break;
            }
        }
        if (chosen == null && m_objects.Count > 0) chosen = m_objects[m_objects.Count - 1];
        foreach (ObjectEntry entry in m_objects)
            if (entry.m_object != null) entry.m_object.SetActive(entry == chosen);
    }
}
