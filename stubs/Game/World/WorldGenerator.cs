// Stand-in for Valheim's WorldGenerator (deterministic terrain height and biomes from the seed); not the game's code.
using System;
using UnityEngine;

public class WorldGenerator
{
    public const float c_waterLevel = 30f;

    public static WorldGenerator instance;
    public World m_world;

    readonly float m_offsetX;
    readonly float m_offsetZ;
    readonly float m_biomePhase;

    WorldGenerator(World world)
    {
        m_world = world;
        System.Random random = new System.Random(world.m_seed);
        m_offsetX = random.Next(-10000, 10000);
        m_offsetZ = random.Next(-10000, 10000);
        m_biomePhase = (float)(random.NextDouble() * Math.PI * 2.0);
        world.m_biomeData.IsReady = true;
    }

    public static void Initialize(World world) => instance = new WorldGenerator(world);

    public static void Deinitialize() => instance = null;

    /// <summary>
    /// Rolling hills around 36 m that reach ±20 m further out (so valleys fall below the 30 m
    /// water level) and stay gentle and dry within a few hundred metres of the start.
    /// </summary>
    public float GetHeight(float wx, float wy)
    {
        double x = wx + m_offsetX;
        double z = wy + m_offsetZ;
        double hills = 12.0 * Math.Sin(x * 0.0105) * Math.Cos(z * 0.0123)
            + 6.0 * Math.Sin(x * 0.031 + 1.3) * Math.Sin(z * 0.027 + 0.7)
            + 2.0 * Math.Sin(x * 0.083 + z * 0.061);
        double distance = Math.Sqrt((double)wx * wx + (double)wy * wy);
        double amplitude = 0.25 + 0.75 * Math.Min(1.0, distance / 400.0);
        return (float)(36.0 + amplitude * hills);
    }

    /// <summary>
    /// Deep water is Ocean; otherwise rings around the start (Meadows in the middle) split into
    /// sectors by angle.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        if (GetHeight(wx, wy) < c_waterLevel - 6f) return Heightmap.Biome.Ocean;
        float distance = Mathf.Sqrt(wx * wx + wy * wy);
        if (distance < 500f) return Heightmap.Biome.Meadows;
        float sector = Mathf.Sin(Mathf.Atan2(wy, wx) * 3f + m_biomePhase + distance * 0.002f);
        if (distance < 1200f)
            return sector > 0f ? Heightmap.Biome.BlackForest : sector > -0.5f ? Heightmap.Biome.Meadows : Heightmap.Biome.Swamp;
        if (distance < 2200f)
            return sector > 0.3f ? Heightmap.Biome.Mountain : sector > -0.3f ? Heightmap.Biome.Plains : Heightmap.Biome.Swamp;
        if (distance < 3200f) return sector > 0f ? Heightmap.Biome.Mistlands : Heightmap.Biome.Plains;
        return wy < 0f ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
}
