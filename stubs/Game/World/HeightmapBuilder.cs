// Stand-in for Valheim's HeightmapBuilder (builds a zone's base height grid and corner biomes); not the game's code.
using System.Collections.Generic;
using UnityEngine;

public class HeightmapBuilder
{
    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public bool m_distantLod;
        public WorldGenerator m_worldGen;
        /// <summary>(width + 1)² world heights, row by row from the zone's min corner (index z * (width + 1) + x).</summary>
        public List<float> m_baseHeights;
        /// <summary>The biomes at the corners (-x,-z), (+x,-z), (-x,+z), (+x,+z).</summary>
        public BiomeSector[] m_cornerBiomes;
        public bool m_done;

        public HMBuildData(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
        {
            m_center = center;
            m_width = width;
            m_scale = scale;
            m_distantLod = distantLod;
            m_worldGen = worldGen;
        }
    }

    public static HeightmapBuilder instance;

    public void Build(HMBuildData data)
    {
        int samples = data.m_width + 1;
        float half = data.m_width * data.m_scale * 0.5f;
        float x0 = data.m_center.x - half;
        float z0 = data.m_center.z - half;
        List<float> heights = new List<float>(samples * samples);
        for (int z = 0; z < samples; z++)
            for (int x = 0; x < samples; x++)
                heights.Add(data.m_worldGen.GetHeight(x0 + x * data.m_scale, z0 + z * data.m_scale));
        data.m_baseHeights = heights;
        data.m_cornerBiomes = new BiomeSector[]
        {
            new BiomeSector(data.m_worldGen.GetBiome(x0, z0)),
            new BiomeSector(data.m_worldGen.GetBiome(x0 + 2f * half, z0)),
            new BiomeSector(data.m_worldGen.GetBiome(x0, z0 + 2f * half)),
            new BiomeSector(data.m_worldGen.GetBiome(x0 + 2f * half, z0 + 2f * half)),
        };
        data.m_done = true;
    }
}
