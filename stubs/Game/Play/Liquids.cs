// Stand-in for Valheim's WaterVolume, Floating and Fish (sea level, floating bodies and the liquid levels they are told); not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// The sea's water in a zone; its surface is ZoneSystem.m_waterLevel.
public class WaterVolume : MonoBehaviour
{
    public static float GetSeaLevel() => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
}

public class Floating : MonoBehaviour
{
    public static readonly List<Floating> s_instances = new List<Floating>();

    public Rigidbody m_body;
    public ZNetView m_nview;
    public float m_waterLevel = -10000f;
    public float m_tarLevel = -10000f;
    public float m_liquidLevel = -10000f;
    public float m_force = 0.5f;

    public void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
    }

    public void OnDestroy() => s_instances.Remove(this);

    // The highest liquid surface at p: the sea (unless only tar is asked) and the tar volumes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        // This stub ignores waveFactor and treats the sea as flat, whereas in Valheim the factor
        // scales the height of the waves at p.
        float level = -10000f;
        if (type != LiquidType.Tar) level = WaterVolume.GetSeaLevel();
        if (type == LiquidType.Water) return level;
        foreach (LiquidVolume liquid in LiquidVolume.s_instances)
            if (liquid != null && (type == LiquidType.All || liquid.m_liquidType == type))
                level = Mathf.Max(level, liquid.GetSurface(p));
        return level;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        // This stub gives every point the same flat sea level and never sets previousAndOut,
        // unlike Valheim, which looks up the water volume at p and returns its surface, waves
        // included.
        return WaterVolume.GetSeaLevel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsUnderWater(Vector3 p, ref WaterVolume previousAndOut)
    {
        return p.y < GetWaterLevel(p, ref previousAndOut);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        if (type == LiquidType.Tar) m_tarLevel = level;
        else m_waterLevel = level;
        m_liquidLevel = Mathf.Max(m_waterLevel, m_tarLevel);
    }

    // Lifts a floating body that sank below the ground back onto it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TerrainCheck()
    {
        Vector3 position = transform.position;
        float ground = MonoUpdaters.GroundHeight(position);
        if (position.y - ground >= -1f) return;
        position.y = ground + 0.5f;
        transform.position = position;
        if (m_body != null)
        {
            m_body.position = position;
            m_body.linearVelocity = Vector3.zero;
        }
    }

    public void CustomFixedUpdate(float dt)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        TerrainCheck();
        MonoUpdaters.ApplyLiquids(this, transform.position, SetLiquidLevel);
        if (m_body == null || m_liquidLevel <= transform.position.y) return;
        // Buoyancy: pushed up in proportion to the depth under the surface.
        float depth = m_liquidLevel - transform.position.y;
        m_body.linearVelocity = m_body.linearVelocity + Vector3.up * (Mathf.Min(depth, 1f) * 20f * m_force * dt);
    }
}

public class Fish : MonoBehaviour
{
    public static readonly List<Fish> s_instances = new List<Fish>();

    public float m_waterLevel = -10000f;
    public float m_tarLevel = -10000f;
    public bool m_inWater;

    public void Awake() => s_instances.Add(this);

    public void OnDestroy() => s_instances.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        if (type == LiquidType.Tar) m_tarLevel = level;
        else m_waterLevel = level;
        m_inWater = Mathf.Max(m_waterLevel, m_tarLevel) > transform.position.y;
    }

    public void CustomFixedUpdate(float dt) => MonoUpdaters.ApplyLiquids(this, transform.position, SetLiquidLevel);
}
