// Stand-in for the world's own prefabs in Valheim (the zone, the terrain compiler, the location proxy); not the game's code.
using UnityEngine;

/// <summary>
/// The prefabs the world systems instantiate, kept under an inactive container so they never wake
/// themselves: "Zone" (Heightmap with its mesh parts, layer terrain), "_TerrainCompiler"
/// (ZNetView + TerrainComp) and "LocationProxy" (ZNetView + LocationProxy).
/// </summary>
public static class WorldPrefabs
{
    static GameObject s_container;
    static GameObject s_zone;
    static GameObject s_terrainCompiler;
    static GameObject s_locationProxy;

    static GameObject Create(string name)
    {
        if (s_container == null)
        {
            s_container = new GameObject("_WorldPrefabs");
            s_container.SetActive(false);
        }
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_container.transform, false);
        return go;
    }

    public static GameObject TerrainCompiler
    {
        get
        {
            if (s_terrainCompiler != null) return s_terrainCompiler;
            s_terrainCompiler = Create("_TerrainCompiler");
            ZNetView view = s_terrainCompiler.AddComponent<ZNetView>();
            view.m_persistent = true;
            view.m_type = ZDO.ObjectType.Terrain;
            s_terrainCompiler.AddComponent<TerrainComp>();
            return s_terrainCompiler;
        }
    }

    public static GameObject LocationProxy
    {
        get
        {
            if (s_locationProxy != null) return s_locationProxy;
            s_locationProxy = Create("LocationProxy");
            ZNetView view = s_locationProxy.AddComponent<ZNetView>();
            view.m_persistent = true;
            view.m_distant = true;
            s_locationProxy.AddComponent<LocationProxy>();
            return s_locationProxy;
        }
    }

    public static GameObject Zone
    {
        get
        {
            if (s_zone != null) return s_zone;
            s_zone = Create("Zone");
            s_zone.layer = LayerMask.NameToLayer("terrain");
            s_zone.AddComponent<MeshFilter>();
            s_zone.AddComponent<MeshRenderer>();
            s_zone.AddComponent<MeshCollider>();
            Heightmap hmap = s_zone.AddComponent<Heightmap>();
            hmap.m_width = 64;
            hmap.m_scale = 1f;
            Shader shader = Shader.Find("Custom/Heightmap") ?? new Shader("Custom/Heightmap");
            hmap.m_material = new Material(shader) { name = "Heightmap" };
            hmap.m_terrainCompilerPrefab = TerrainCompiler;
            return s_zone;
        }
    }
}
