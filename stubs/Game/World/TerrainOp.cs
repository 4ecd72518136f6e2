// Stand-in for Valheim's TerrainOp (a one-shot terrain edit such as a hoe or pickaxe stroke); not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Applies a one-shot terrain edit when woken, unless the static m_forceDisableTerrainOps is set:
/// it finds every heightmap within the largest enabled radius in m_settings and passes the position
/// and settings to each one's terrain compiler. It then calls OnPlaced, which may spawn copies of
/// m_spawnOnPlaced near the spot, and destroys its own GameObject, so each instance acts only once.
/// </summary>
public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 10f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 10f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 10f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 5f;
        public float m_paintStrength = 1f;
        public float m_paintExp = 1f;
        public AnimationCurve m_paintCurve;
        public float m_rotation;
        public int m_sides;
        public float m_addMedianMax;
        public float m_centerMultiplicationFactor = 1f;
        public float m_pointMultiplicationFactor = 1f;
        public float m_halfOffset;

        public float GetRadius()
        {
            float radius = 0f;
            if (m_level && m_levelRadius > radius) radius = m_levelRadius;
            if (m_raise && m_raiseRadius > radius) radius = m_raiseRadius;
            if (m_smooth && m_smoothRadius > radius) radius = m_smoothRadius;
            if (m_paintCleared && m_paintRadius > radius) radius = m_paintRadius;
            return radius;
        }
    }

    public static bool m_forceDisableTerrainOps;

    public Settings m_settings = new Settings();
    public GameObject m_spawnOnPlaced;
    public float m_chanceToSpawn = 1f;
    public int m_maxSpawned = 1;
    public bool m_spawnAtMaxLevelDepth = true;

    /// <summary>Applies the settings to every zone they reach, through each zone's TerrainComp, then places and removes itself.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (m_forceDisableTerrainOps) return;
        Vector3 position = transform.position;
        List<Heightmap> heightmaps = new List<Heightmap>();
        Heightmap.FindHeightmaps(position, m_settings.GetRadius(), heightmaps);
        foreach (Heightmap hmap in heightmaps)
        {
            TerrainComp compiler = hmap.GetAndCreateTerrainCompiler();
            if (compiler != null) compiler.DoOperation(position, m_settings);
        }
        OnPlaced();
        Destroy(gameObject);
    }

    /// <summary>Spawns m_spawnOnPlaced: with m_chanceToSpawn, between 1 and m_maxSpawned of them.</summary>
    public void OnPlaced()
    {
        if (m_spawnOnPlaced == null) return;
        if (!m_spawnAtMaxLevelDepth && Heightmap.AtMaxLevelDepth(transform.position)) return;
        if (UnityEngine.Random.value > m_chanceToSpawn) return;
        int count = UnityEngine.Random.Range(1, m_maxSpawned == int.MaxValue ? m_maxSpawned : m_maxSpawned + 1);
        for (int i = 0; i < count; i++)
        {
            Vector3 position = transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.5f;
            GameObject spawned = Instantiate(m_spawnOnPlaced, position, Quaternion.identity);
            ItemDrop drop = spawned.GetComponent<ItemDrop>();
            if (drop != null) ItemDrop.OnCreateNew(drop);
        }
    }
}
