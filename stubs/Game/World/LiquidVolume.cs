// Stand-in for Valheim's LiquidVolume, LiquidSurface and LiquidType (water and tar pools with a depth grid); not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum LiquidType
{
    Water,
    Tar,
    All = 10,
}

public class LiquidVolume : MonoBehaviour
{
    public static List<LiquidVolume> s_instances = new List<LiquidVolume>();

    public LiquidType m_liquidType;
    /// <summary>Cells per side of the square volume, centred on the transform.</summary>
    public int m_width = 32;
    public float m_scale = 1f;
    /// <summary>How deep the liquid can be; the volume's floor lies this far below its transform.</summary>
    public float m_maxDepth = 10f;
    public float m_initialDepth = 10f;
    /// <summary>Liquid depth at each of the (width + 1)² grid points.</summary>
    public float[] m_depths;
    public LiquidSurface m_surface;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        int samples = (m_width + 1) * (m_width + 1);
        m_depths = new float[samples];
        float depth = Mathf.Clamp(m_initialDepth, 0f, m_maxDepth);
        for (int i = 0; i < samples; i++) m_depths[i] = depth;
        m_surface = GetComponentInChildren<LiquidSurface>(true);
        if (m_surface == null)
        {
            GameObject surface = new GameObject("LiquidSurface");
            surface.transform.SetParent(transform, false);
            m_surface = surface.AddComponent<LiquidSurface>();
        }
        m_surface.m_liquid = this;
        if (!s_instances.Contains(this)) s_instances.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        s_instances.Remove(this);
    }

    /// <summary>The point in grid coordinates: 0..m_width on each axis inside the volume.</summary>
    public Vector2 WorldToLocal(Vector3 worldPos)
    {
        Vector3 local = transform.worldToLocalMatrix.MultiplyPoint3x4(worldPos);
        return new Vector2(local.x / m_scale + m_width * 0.5f, local.z / m_scale + m_width * 0.5f);
    }

    /// <summary>The depth at grid coordinates (bilinear); 0 outside the volume.</summary>
    public float GetDepth(float x, float y)
    {
        if (m_depths == null || x < 0f || y < 0f || x > m_width || y > m_width) return 0f;
        int stride = m_width + 1;
        int x0 = Mathf.Min((int)x, m_width - 1);
        int y0 = Mathf.Min((int)y, m_width - 1);
        float tx = x - x0, ty = y - y0;
        float d0 = Mathf.Lerp(m_depths[y0 * stride + x0], m_depths[y0 * stride + x0 + 1], tx);
        float d1 = Mathf.Lerp(m_depths[(y0 + 1) * stride + x0], m_depths[(y0 + 1) * stride + x0 + 1], tx);
        return Mathf.Lerp(d0, d1, ty);
    }

    /// <summary>The world height of the liquid's top at the point, or -10000 where there is no liquid.</summary>
    public float GetSurface(Vector3 worldPos)
    {
        Vector2 local = WorldToLocal(worldPos);
        float depth = GetDepth(local.x, local.y);
        if (depth <= 0f) return -10000f;
        return transform.position.y - m_maxDepth + depth;
    }
}

public class LiquidSurface : MonoBehaviour
{
    public LiquidVolume m_liquid;

    public void Awake()
    {
        if (m_liquid == null) m_liquid = GetComponentInParent<LiquidVolume>();
    }
}
