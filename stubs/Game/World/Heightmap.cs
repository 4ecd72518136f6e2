// Stand-in for Valheim's Heightmap (a zone's terrain grid, its collision and render meshes, and biome lookups); not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }

    [Flags]
    public enum BiomeArea
    {
        Edge = 1,
        Median = 2,
        Everything = 3,
    }

    /// <summary>How far terrain may be dug below (or raised above) its generated height.</summary>
    public const float c_levelMaxDelta = 8f;

    public static List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    public bool m_isDistantLod;
    public Material m_material;
    public GameObject m_terrainCompilerPrefab;

    /// <summary>(width + 1)² heights (world y), index z * (width + 1) + x from the zone's min corner.</summary>
    public List<float> m_heights = new List<float>();
    public HeightmapBuilder.HMBuildData m_buildData;
    public Biome[] m_cornerBiomes = new Biome[4];
    public float[] m_oceanDepth = new float[4];
    public MeshCollider m_collider;
    public MeshFilter m_meshFilter;
    public MeshRenderer m_meshRenderer;
    public Material m_materialInstance;
    public Mesh m_collisionMesh;
    public Mesh m_renderMesh;
    /// <summary>Frames until LateUpdate regenerates the heightmap; 0 when nothing is pending.</summary>
    public int m_doLateUpdate;

    public bool IsDistantLod
    {
        get => m_isDistantLod;
        set => m_isDistantLod = value;
    }

    public void Awake()
    {
        m_heights = new List<float>();
        m_buildData = null;
        m_cornerBiomes = new Biome[4];
        m_oceanDepth = new float[4];
        m_doLateUpdate = 0;
        m_collisionMesh = null;
        m_renderMesh = null;
        m_collider = GetComponent<MeshCollider>();
        m_meshFilter = GetComponent<MeshFilter>();
        m_meshRenderer = GetComponent<MeshRenderer>();
        if (m_material != null)
        {
            m_materialInstance = new Material(m_material);
            if (m_meshRenderer != null) m_meshRenderer.sharedMaterial = m_materialInstance;
        }
        ApplySettings();
    }

    public void OnEnable()
    {
        if (!s_heightmaps.Contains(this)) s_heightmaps.Add(this);
        if (m_heights.Count == 0) Regenerate();
    }

    public void OnDisable()
    {
        s_heightmaps.Remove(this);
    }

    public void LateUpdate()
    {
        if (m_doLateUpdate > 0 && --m_doLateUpdate == 0) Regenerate();
    }

    /// <summary>Applies the render settings (shadows) to the terrain renderer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplySettings()
    {
        if (m_meshRenderer == null) return;
        m_meshRenderer.shadowCastingMode = ShadowCastingMode.On;
        m_meshRenderer.receiveShadows = true;
    }

    /// <summary>
    /// Asks for a rebuild: at once when neither delayed nor given frames, otherwise in a later
    /// LateUpdate (m_doLateUpdate counts the frames down).
    /// </summary>
    public void Poke(int delayFrames, bool delayed)
    {
        if (!delayed && delayFrames <= 0)
        {
            Regenerate();
            return;
        }
        m_doLateUpdate = Math.Max(m_doLateUpdate, Math.Max(1, delayFrames));
    }

    /// <summary>
    /// Rebuilds the heights: the generator's base grid, then the terrain modifiers that reach this
    /// zone (level, then smooth, in their sort order), then the zone's TerrainComp edits; then
    /// the corner depths and both meshes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Regenerate()
    {
        m_doLateUpdate = 0;
        if (HeightmapBuilder.instance == null || WorldGenerator.instance == null) return;
        m_buildData = new HeightmapBuilder.HMBuildData(transform.position, m_width, m_scale, m_isDistantLod, WorldGenerator.instance);
        HeightmapBuilder.instance.Build(m_buildData);
        m_heights.Clear();
        m_heights.AddRange(m_buildData.m_baseHeights);
        for (int i = 0; i < 4; i++) m_cornerBiomes[i] = m_buildData.m_cornerBiomes[i].Biome;
        ApplyModifiers();
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(transform.position);
        if (compiler != null) compiler.ApplyToHeights(m_heights);
        UpdateCornerDepths();
        RebuildCollisionMesh();
        RebuildRenderMesh();
    }

    void ApplyModifiers()
    {
        List<TerrainModifier> modifiers = new List<TerrainModifier>();
        foreach (TerrainModifier modifier in TerrainModifier.s_instances)
            if (modifier != null && modifier.enabled && TerrainVSModifier(modifier)) modifiers.Add(modifier);
        modifiers.Sort(TerrainModifier.CompareOrder);
        int stride = m_width + 1;
        float half = m_width * m_scale * 0.5f;
        Vector3 center = transform.position;
        foreach (TerrainModifier modifier in modifiers)
        {
            Vector3 position = modifier.transform.position;
            float levelY = position.y + modifier.m_levelOffset;
            for (int gz = 0; gz < stride; gz++)
            {
                for (int gx = 0; gx < stride; gx++)
                {
                    float dx = Mathf.Abs(center.x - half + gx * m_scale - position.x);
                    float dz = Mathf.Abs(center.z - half + gz * m_scale - position.z);
                    float distance = modifier.m_square ? Mathf.Max(dx, dz) : Mathf.Sqrt(dx * dx + dz * dz);
                    int index = gz * stride + gx;
                    float height = m_heights[index];
                    if (modifier.m_level && distance <= modifier.m_levelRadius) height = levelY;
                    if (modifier.m_smooth && modifier.m_smoothRadius > 0f && distance <= modifier.m_smoothRadius)
                    {
                        float keep = Mathf.Pow(distance / modifier.m_smoothRadius, modifier.m_smoothPower);
                        height = levelY + (height - levelY) * keep;
                    }
                    m_heights[index] = height;
                }
            }
        }
    }

    /// <summary>Whether the modifier's square reach (its radius plus 4) overlaps this zone.</summary>
    public bool TerrainVSModifier(TerrainModifier modifier)
    {
        Vector3 position = modifier.transform.position;
        float radius = modifier.GetRadius() + 4f;
        float half = m_width * m_scale * 0.5f;
        Vector3 center = transform.position;
        return position.x + radius >= center.x - half && position.x - radius <= center.x + half
            && position.z + radius >= center.z - half && position.z - radius <= center.z + half;
    }

    /// <summary>Water depth below the water level at the four corners, handed to the terrain material as "_depth".</summary>
    public void UpdateCornerDepths()
    {
        if (m_heights.Count == 0) return;
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : WorldGenerator.c_waterLevel;
        int stride = m_width + 1;
        int[] corners = { 0, m_width, m_width * stride, stride * stride - 1 };
        for (int i = 0; i < 4; i++) m_oceanDepth[i] = Mathf.Max(0f, water - m_heights[corners[i]]);
        if (m_materialInstance != null) m_materialInstance.SetFloatArray("_depth", m_oceanDepth);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildCollisionMesh()
    {
        if (m_heights.Count == 0 || m_collider == null) return;
        if (m_collisionMesh == null) m_collisionMesh = new Mesh { name = "heightmap collision" };
        FillGridMesh(m_collisionMesh, false);
        m_collider.sharedMesh = null;
        m_collider.sharedMesh = m_collisionMesh;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildRenderMesh()
    {
        if (m_heights.Count == 0 || m_meshFilter == null) return;
        if (m_renderMesh == null) m_renderMesh = new Mesh { name = "heightmap render" };
        FillGridMesh(m_renderMesh, true);
        m_meshFilter.sharedMesh = m_renderMesh;
    }

    void FillGridMesh(Mesh mesh, bool render)
    {
        int stride = m_width + 1;
        float half = m_width * m_scale * 0.5f;
        float baseY = transform.position.y;
        Vector3[] vertices = new Vector3[stride * stride];
        float minY = float.MaxValue, maxY = float.MinValue;
        for (int z = 0; z < stride; z++)
        {
            for (int x = 0; x < stride; x++)
            {
                float y = m_heights[z * stride + x] - baseY;
                vertices[z * stride + x] = new Vector3(x * m_scale - half, y, z * m_scale - half);
                minY = Mathf.Min(minY, y);
                maxY = Mathf.Max(maxY, y);
            }
        }
        int[] triangles = new int[m_width * m_width * 6];
        int t = 0;
        for (int z = 0; z < m_width; z++)
        {
            for (int x = 0; x < m_width; x++)
            {
                int a = z * stride + x;
                triangles[t++] = a;
                triangles[t++] = a + stride;
                triangles[t++] = a + 1;
                triangles[t++] = a + stride;
                triangles[t++] = a + stride + 1;
                triangles[t++] = a + 1;
            }
        }
        mesh.Clear();
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        mesh.bounds = new Bounds(new Vector3(0f, (minY + maxY) * 0.5f, 0f), new Vector3(2f * half, maxY - minY, 2f * half));
        if (!render) return;
        Vector3[] normals = new Vector3[vertices.Length];
        Vector2[] uvs = new Vector2[vertices.Length];
        Color32[] colors = new Color32[vertices.Length];
        for (int z = 0; z < stride; z++)
        {
            for (int x = 0; x < stride; x++)
            {
                int i = z * stride + x;
                float left = m_heights[z * stride + Math.Max(x - 1, 0)];
                float right = m_heights[z * stride + Math.Min(x + 1, m_width)];
                float down = m_heights[Math.Max(z - 1, 0) * stride + x];
                float up = m_heights[Math.Min(z + 1, m_width) * stride + x];
                normals[i] = new Vector3(left - right, 2f * m_scale, down - up).normalized;
                uvs[i] = new Vector2((float)x / m_width, (float)z / m_width);
                colors[i] = GetBiomeColor((float)x / m_width, (float)z / m_width);
            }
        }
        mesh.normals = normals;
        mesh.uv = uvs;
        mesh.colors32 = colors;
    }

    // ---- height lookups ----

    bool ToGrid(Vector3 worldPos, out float fx, out float fz)
    {
        fx = (worldPos.x - transform.position.x) / m_scale + m_width * 0.5f;
        fz = (worldPos.z - transform.position.z) / m_scale + m_width * 0.5f;
        return fx >= 0f && fz >= 0f && fx <= m_width && fz <= m_width;
    }

    float Sample(List<float> heights, float fx, float fz)
    {
        int stride = m_width + 1;
        int x0 = Math.Min((int)fx, m_width - 1);
        int z0 = Math.Min((int)fz, m_width - 1);
        float tx = fx - x0;
        float tz = fz - z0;
        float h00 = heights[z0 * stride + x0];
        float h10 = heights[z0 * stride + x0 + 1];
        float h01 = heights[(z0 + 1) * stride + x0];
        float h11 = heights[(z0 + 1) * stride + x0 + 1];
        return Mathf.Lerp(Mathf.Lerp(h00, h10, tx), Mathf.Lerp(h01, h11, tx), tz);
    }

    /// <summary>The terrain height at the point (bilinear between the grid's samples); false outside the zone.</summary>
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (m_heights.Count != (m_width + 1) * (m_width + 1) || !ToGrid(worldPos, out float fx, out float fz)) return false;
        height = Sample(m_heights, fx, fz);
        return true;
    }

    /// <summary>The generated height at the point, before modifiers and edits.</summary>
    public bool GetWorldBaseHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (m_buildData == null || m_buildData.m_baseHeights == null || !ToGrid(worldPos, out float fx, out float fz)) return false;
        height = Sample(m_buildData.m_baseHeights, fx, fz);
        return true;
    }

    /// <summary>Whether the terrain at the point has been dug down as far as it may go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AtMaxWorldLevelDepth(Vector3 worldPos)
    {
        if (!GetWorldHeight(worldPos, out float height) || !GetWorldBaseHeight(worldPos, out float baseHeight)) return false;
        return baseHeight - height >= c_levelMaxDelta - 0.05f;
    }

    public static bool AtMaxLevelDepth(Vector3 worldPos)
    {
        Heightmap hmap = FindHeightmap(worldPos);
        return hmap != null && hmap.AtMaxWorldLevelDepth(worldPos);
    }

    // ---- biomes ----

    /// <summary>
    /// The corner biome with the most weight at the point (bilinear weights); with
    /// waterAlwaysOcean, ground below the water level is Ocean.
    /// </summary>
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        if (waterAlwaysOcean && GetWorldHeight(point, out float height)
            && height <= (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : WorldGenerator.c_waterLevel))
            return Biome.Ocean;
        if (m_cornerBiomes[0] == m_cornerBiomes[1] && m_cornerBiomes[0] == m_cornerBiomes[2] && m_cornerBiomes[0] == m_cornerBiomes[3])
            return m_cornerBiomes[0];
        float half = m_width * m_scale * 0.5f;
        float u = Mathf.Clamp01((point.x - (transform.position.x - half)) / (2f * half));
        float v = Mathf.Clamp01((point.z - (transform.position.z - half)) / (2f * half));
        float[] weights = { (1f - u) * (1f - v), u * (1f - v), (1f - u) * v, u * v };
        Biome best = Biome.None;
        float bestWeight = -1f;
        for (int i = 0; i < 4; i++)
        {
            float sum = 0f;
            for (int j = 0; j < 4; j++) if (m_cornerBiomes[j] == m_cornerBiomes[i]) sum += weights[j];
            if (sum > bestWeight)
            {
                bestWeight = sum;
                best = m_cornerBiomes[i];
            }
        }
        return best;
    }

    /// <summary>Median when the whole zone is one biome, Edge where biomes meet.</summary>
    public BiomeArea GetBiomeArea()
    {
        bool same = m_cornerBiomes[0] == m_cornerBiomes[1] && m_cornerBiomes[0] == m_cornerBiomes[2] && m_cornerBiomes[0] == m_cornerBiomes[3];
        return same ? BiomeArea.Median : BiomeArea.Edge;
    }

    /// <summary>The vertex colour a biome paints into the terrain mesh.</summary>
    public static Color32 GetBiomeColor(Biome biome)
    {
        switch (biome)
        {
            case Biome.Swamp: return new Color32(255, 0, 0, 0);
            case Biome.Mountain: return new Color32(0, 255, 0, 0);
            case Biome.BlackForest: return new Color32(0, 0, 255, 0);
            case Biome.Plains: return new Color32(0, 0, 0, 255);
            case Biome.AshLands: return new Color32(255, 0, 0, 255);
            case Biome.DeepNorth: return new Color32(0, 255, 0, 255);
            case Biome.Mistlands: return new Color32(0, 0, 255, 255);
            case Biome.Ocean: return new Color32(255, 255, 255, 0);
            default: return new Color32(0, 0, 0, 0);
        }
    }

    /// <summary>The corner biome colours blended at (ix, iy), each 0..1 across the zone.</summary>
    public Color GetBiomeColor(float ix, float iy)
    {
        Color c0 = ToColor(GetBiomeColor(m_cornerBiomes[0]));
        Color c1 = ToColor(GetBiomeColor(m_cornerBiomes[1]));
        Color c2 = ToColor(GetBiomeColor(m_cornerBiomes[2]));
        Color c3 = ToColor(GetBiomeColor(m_cornerBiomes[3]));
        return Color.Lerp(Color.Lerp(c0, c1, ix), Color.Lerp(c2, c3, ix), iy);
    }

    static Color ToColor(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap hmap = FindHeightmap(point);
        if (hmap != null) return hmap.GetBiome(point);
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
    }

    // ---- finding heightmaps ----

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap hmap in s_heightmaps)
        {
            if (hmap == null || hmap.m_isDistantLod) continue;
            if (hmap.ToGrid(point, out _, out _)) return hmap;
        }
        return null;
    }

    /// <summary>The loaded heightmaps whose zone the square of the given radius around point touches.</summary>
    public static void FindHeightmaps(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap hmap in s_heightmaps)
        {
            if (hmap == null || hmap.m_isDistantLod) continue;
            float half = hmap.m_width * hmap.m_scale * 0.5f;
            Vector3 center = hmap.transform.position;
            if (point.x + radius >= center.x - half && point.x - radius <= center.x + half
                && point.z + radius >= center.z - half && point.z - radius <= center.z + half)
                heightmaps.Add(hmap);
        }
    }

    /// <summary>This zone's TerrainComp: the live one, the one its saved ZDO makes, or a new one.</summary>
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(transform.position);
        if (compiler != null || m_terrainCompilerPrefab == null) return compiler;
        if (ZDOMan.instance != null && ZNetScene.instance != null)
        {
            int hash = m_terrainCompilerPrefab.name.GetStableHashCode();
            List<ZDO> objects = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(transform.position), new SimulationDistance(0, 0, false), objects);
            foreach (ZDO zdo in objects)
            {
                if (zdo.GetPrefab() != hash) continue;
                ZNetView view = ZNetScene.instance.FindInstance(zdo);
                GameObject go = view != null ? view.gameObject : ZNetScene.instance.CreateObject(zdo);
                if (go != null) return go.GetComponent<TerrainComp>();
            }
        }
        GameObject created = Instantiate(m_terrainCompilerPrefab, transform.position, Quaternion.identity);
        return created.GetComponent<TerrainComp>();
    }
}
