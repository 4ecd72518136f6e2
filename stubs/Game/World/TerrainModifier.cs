// Stand-in for Valheim's TerrainModifier (a piece or location part that levels/smooths the terrain under it); not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved,
        Reset,
    }

    public static List<TerrainModifier> s_instances = new List<TerrainModifier>();

    public int m_sortOrder;
    public bool m_playerModifiction;
    public float m_levelOffset;
    public bool m_level;
    public float m_levelRadius = 2f;
    public bool m_square = true;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public float m_smoothPower = 3f;
    public bool m_paintCleared = true;
    public bool m_paintHeightCheck;
    public PaintType m_paintType;
    public float m_paintRadius = 2f;
    /// <summary>Set once the modifier has been enabled; it stays set when the modifier is disabled later.</summary>
    public bool m_wasEnabled;

    public void Awake()
    {
        m_wasEnabled = false;
    }

    public void OnEnable()
    {
        if (!s_instances.Contains(this)) s_instances.Add(this);
        m_wasEnabled = true;
        PokeHeightmaps();
    }

    public void OnDisable()
    {
        s_instances.Remove(this);
        PokeHeightmaps();
    }

    /// <summary>A networked player modification of the old kind is folded into the zone's TerrainComp.</summary>
    public void Start()
    {
        if (!m_playerModifiction) return;
        ZNetView view = GetComponentInParent<ZNetView>(true);
        if (view == null || !view.IsValid()) return;
        List<Heightmap> heightmaps = new List<Heightmap>();
        Heightmap.FindHeightmaps(transform.position, GetRadius(), heightmaps);
        foreach (Heightmap hmap in heightmaps) TerrainComp.UpgradeTerrain(hmap);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        s_instances.Remove(this);
        if (m_wasEnabled) PokeHeightmaps();
    }

    /// <summary>The largest radius of the enabled parts (level, smooth, paint).</summary>
    public float GetRadius()
    {
        float radius = 0f;
        if (m_level && m_levelRadius > radius) radius = m_levelRadius;
        if (m_smooth && m_smoothRadius > radius) radius = m_smoothRadius;
        if (m_paintCleared && m_paintRadius > radius) radius = m_paintRadius;
        return radius;
    }

    /// <summary>The owning object's creation time; 0 for parts of a location.</summary>
    public long GetCreationTime()
    {
        ZNetView view = GetComponentInParent<ZNetView>(true);
        if (view == null || !view.IsValid() || view.GetComponent<LocationProxy>() != null) return 0L;
        ZDO zdo = view.GetZDO();
        long ticks = zdo.GetLong(ZDOVars.s_terrainModifierTimeCreated, 0L);
        return ticks != 0L ? ticks : ZDOExtraData.GetTimeCreated(zdo.m_uid);
    }

    /// <summary>Heightmaps apply modifiers by player flag, sort order, age, then distance from the world origin.</summary>
    public static int CompareOrder(TerrainModifier a, TerrainModifier b)
    {
        if (a.m_playerModifiction != b.m_playerModifiction) return a.m_playerModifiction.CompareTo(b.m_playerModifiction);
        if (a.m_sortOrder != b.m_sortOrder) return a.m_sortOrder.CompareTo(b.m_sortOrder);
        long ta = a.GetCreationTime(), tb = b.GetCreationTime();
        if (ta != tb) return ta.CompareTo(tb);
        return a.transform.position.sqrMagnitude.CompareTo(b.transform.position.sqrMagnitude);
    }

    void PokeHeightmaps()
    {
        foreach (Heightmap hmap in Heightmap.s_heightmaps)
            if (hmap != null && hmap.TerrainVSModifier(this)) hmap.Poke(0, true);
    }
}
