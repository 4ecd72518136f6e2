// Stand-in for Valheim's ClutterSystem (grass patches placed on the terrain around the player); not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    public int m_placeRayMask;
    public float m_grassPatchSize = 8f;
    public float m_distance = 24f;
    public int m_grassPerPatch = 4;
    public int m_patchesPerFrame = 2;
    /// <summary>The grass tufts placed in each patch (by patch grid cell).</summary>
    public Dictionary<Vector2i, List<Vector3>> m_patches = new Dictionary<Vector2i, List<Vector3>>();

    public void Awake()
    {
        instance = this;
        m_placeRayMask = LayerMask.GetMask("terrain");
        m_patches = new Dictionary<Vector2i, List<Vector3>>();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Places the missing patches near the player, a few per frame, and forgets far ones.</summary>
    public void Update()
    {
        if (ZNet.instance == null) return;
        Vector3 center = ZNet.instance.GetReferencePosition();
        int reach = Mathf.CeilToInt(m_distance / m_grassPatchSize);
        int cx = Mathf.FloorToInt(center.x / m_grassPatchSize), cz = Mathf.FloorToInt(center.z / m_grassPatchSize);
        int built = 0;
        for (int z = cz - reach; z <= cz + reach && built < m_patchesPerFrame; z++)
            for (int x = cx - reach; x <= cx + reach && built < m_patchesPerFrame; x++)
            {
                Vector2i cell = new Vector2i(x, z);
                if (m_patches.ContainsKey(cell) || !ZoneSystem.instance || !ZoneSystem.instance.IsZoneLoaded(PatchCenter(cell))) continue;
                m_patches[cell] = BuildPatch(cell);
                built++;
            }
        List<Vector2i> far = new List<Vector2i>();
        foreach (Vector2i cell in m_patches.Keys)
            if (Mathf.Abs(cell.x - cx) > reach + 1 || Mathf.Abs(cell.y - cz) > reach + 1) far.Add(cell);
        foreach (Vector2i cell in far) m_patches.Remove(cell);
    }

    Vector3 PatchCenter(Vector2i cell) => new Vector3((cell.x + 0.5f) * m_grassPatchSize, 0f, (cell.y + 0.5f) * m_grassPatchSize);

    List<Vector3> BuildPatch(Vector2i cell)
    {
        List<Vector3> grass = new List<Vector3>();
        System.Random random = new System.Random(cell.GetHashCode());
        float water = ZoneSystem.instance.m_waterLevel;
        for (int i = 0; i < m_grassPerPatch; i++)
        {
            Vector3 p = new Vector3((cell.x + (float)random.NextDouble()) * m_grassPatchSize, 0f,
                (cell.y + (float)random.NextDouble()) * m_grassPatchSize);
            if (GetGroundInfo(p, out Vector3 point, out Vector3 normal, out Heightmap hmap, out Heightmap.Biome biome)
                && biome != Heightmap.Biome.Ocean && point.y > water && normal.y > 0.7f)
                grass.Add(point);
        }
        return grass;
    }

    /// <summary>Casts down onto the terrain layer; reports the hit, its Heightmap and biome.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetGroundInfo(Vector3 p, out Vector3 point, out Vector3 normal, out Heightmap hmap, out Heightmap.Biome biome)
    {
        if (Physics.Raycast(p + Vector3.up * 500f, Vector3.down, out RaycastHit hit, 1000f, m_placeRayMask))
        {
            point = hit.point;
            normal = hit.normal;
            hmap = hit.collider.GetComponent<Heightmap>();
            biome = hmap.GetBiome(point);
            return true;
        }
        point = p;
        normal = Vector3.up;
        hmap = null;
        biome = Heightmap.Biome.None;
        return false;
    }

    /// <summary>Removes the patches within radius of center, so they are placed again on the current ground.</summary>
    public void ResetGrass(Vector3 center, float radius)
    {
        float reach = radius + m_grassPatchSize * 0.75f;
        List<Vector2i> cells = new List<Vector2i>();
        foreach (Vector2i cell in m_patches.Keys)
        {
            Vector3 patch = PatchCenter(cell);
            float dx = patch.x - center.x, dz = patch.z - center.z;
            if (dx * dx + dz * dz <= reach * reach) cells.Add(cell);
        }
        foreach (Vector2i cell in cells) m_patches.Remove(cell);
    }
}
