// Stand-in for Valheim's WearNTear, Smelter, Cover, Fireplace and SmokeSpawner (building support, production, roofs and fires); not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// A built piece's health: a piece that stands on nothing wears down and breaks.
public class WearNTear : MonoBehaviour
{
    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    [Serializable]
    public struct BoundData
    {
        public Vector3 m_pos;
        public Quaternion m_rot;
        public Vector3 m_size;
    }

    public ZNetView m_nview;
    public float m_health = 100f;
    public float m_updateInterval = 1f;
    public float m_lastWearUpdate = float.NegativeInfinity;
    public List<BoundData> m_bounds;
    public Collider[] m_colliders;
    public Heightmap m_connectedHeightMap;
    public bool m_haveSupport;
    public bool m_supportCached;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        s_allInstances.Add(this);
    }

    public void OnDestroy() => s_allInstances.Remove(this);

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    public bool ShouldUpdate(float time) => time - m_lastWearUpdate >= m_updateInterval;

    public void SetupColliders()
    {
        m_colliders = GetComponentsInChildren<Collider>(true);
        m_bounds = new List<BoundData>();
        foreach (Collider collider in m_colliders)
        {
            Transform t = collider.transform;
            var data = new BoundData { m_pos = t.position, m_rot = t.rotation, m_size = t.localScale * 0.5f };
            if (collider is MeshCollider meshCollider && meshCollider.sharedMesh != null)
            {
                Bounds bounds = meshCollider.sharedMesh.bounds;
                data.m_pos = t.TransformPoint(bounds.center);
                data.m_size = Vector3.Scale(bounds.extents, t.localScale);
            }
            m_bounds.Add(data);
        }
    }

    public void ClearCachedSupport()
    {
        m_supportCached = false;
        m_connectedHeightMap = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !ShouldUpdate(time)) return;
        m_lastWearUpdate = time;
        if (m_colliders == null) SetupColliders();
        if (!m_supportCached) UpdateSupport();
        if (m_haveSupport) return;
        // Support here is a single 2.5 m downward ray, and an unsupported piece loses a fixed 25
        // health per interval. The game's WearNTear instead passes support values between
        // connected pieces according to their material, so a piece weakens the farther it is from
        // the ground.
        m_health -= 25f;
        if (m_health <= 0f) m_nview.Destroy();
    }

    // Support is ground or anything solid just below the piece.
    public void UpdateSupport()
    {
        m_supportCached = true;
        int mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
        m_haveSupport = Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 2.5f, mask);
        m_connectedHeightMap = m_haveSupport && hit.collider != null ? hit.collider.GetComponentInParent<Heightmap>() : null;
    }
}

// Turns ore into products over time; the products wait in the smelter until emptied.
public class Smelter : MonoBehaviour
{
    public static readonly List<Smelter> s_instances = new List<Smelter>();
    private static readonly int s_queuedHash = "queued".GetStableHashCode();
    private static readonly int s_processedHash = "processed".GetStableHashCode();
    private static readonly int s_bakeTimerHash = "bakeTimer".GetStableHashCode();

    public ZNetView m_nview;
    public Transform m_outputPoint;
    public ItemDrop m_fromItem;
    public ItemDrop m_toItem;
    public float m_secPerProduct = 30f;
    public float m_lastUpdateTime = -1f;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        s_instances.Add(this);
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
    }

    public void OnDestroy() => s_instances.Remove(this);

    public int GetQueueSize() => m_nview.GetZDO().GetInt(s_queuedHash);

    public int GetProcessedQueueSize() => m_nview.GetZDO().GetInt(s_processedHash);

    public void AddOre(int count)
    {
        // The count is added with no upper limit, unlike the game's smelter, which stops accepting
        // ore once its queue is full.
        if (m_nview.IsValid()) m_nview.GetZDO().Set(s_queuedHash, GetQueueSize() + count);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float now = Time.time;
        float elapsed = m_lastUpdateTime < 0f ? 0f : now - m_lastUpdateTime;
        m_lastUpdateTime = now;
        ZDO zdo = m_nview.GetZDO();
        int queued = zdo.GetInt(s_queuedHash);
        if (queued <= 0) return;
        // Only the queued ore and the elapsed time decide progress here, because this smelter has
        // no fuel. The game's smelters can also require fuel before they process anything.
        float timer = zdo.GetFloat(s_bakeTimerHash) + elapsed;
        int processed = zdo.GetInt(s_processedHash);
        while (timer >= m_secPerProduct && queued > 0)
        {
            timer -= m_secPerProduct;
            queued--;
            processed++;
        }
        zdo.Set(s_bakeTimerHash, timer);
        zdo.Set(s_queuedHash, queued);
        zdo.Set(s_processedHash, processed);
    }

    // Drops the waiting products at the output point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_EmptyProcessed(long sender)
    {
        if (m_nview == null || !m_nview.IsOwner() || m_toItem == null) return;
        int processed = GetProcessedQueueSize();
        if (processed <= 0) return;
        m_nview.GetZDO().Set(s_processedHash, 0);
        Transform output = m_outputPoint != null ? m_outputPoint : transform;
        GameObject drop = Instantiate(m_toItem.gameObject, output.position, output.rotation);
        ItemDrop item = drop.GetComponent<ItemDrop>();
        item.m_itemData.m_stack = processed;
        ItemDrop.OnCreateNew(item);
    }
}

public static class Cover
{
    public static int s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

    // A roof is anything solid straight above the point within 30 m.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsUnderRoof(Vector3 startPos)
    {
        return Physics.Raycast(startPos, Vector3.up, out RaycastHit _, 30f, s_rayMask);
    }
}

public class Fireplace : MonoBehaviour
{
    public static readonly List<Fireplace> s_instances = new List<Fireplace>();
    public static int m_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

    public ZNetView m_nview;
    public SmokeSpawner m_smokeSpawner;
    public float m_checkTerrainOffset = 0.2f;
    public float m_coverCheckOffset = 0.5f;
    public bool m_disableCoverCheck;
    public bool m_blocked;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_smokeSpawner == null) m_smokeSpawner = GetComponentInChildren<SmokeSpawner>();
        if (m_nview == null || !m_nview.IsValid()) return;
        s_instances.Add(this);
    }

    public void OnDestroy() => s_instances.Remove(this);

    // Blocked when the flame is below the terrain height, under something solid, or its smoke is.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckUnderTerrain()
    {
        m_blocked = false;
        if (m_disableCoverCheck) return;
        Vector3 sample = transform.position + Vector3.up * m_checkTerrainOffset;
        Heightmap heightmap = Heightmap.FindHeightmap(sample);
        if (heightmap != null && heightmap.GetWorldHeight(sample, out float height) && height > sample.y)
            m_blocked = true;
        else if (Physics.Raycast(transform.position + Vector3.up * m_coverCheckOffset, Vector3.up, out RaycastHit _, 0.5f, m_solidRayMask))
            m_blocked = true;
        else if (m_smokeSpawner != null && m_smokeSpawner.IsBlocked())
            m_blocked = true;
    }
}

public class SmokeSpawner : MonoBehaviour
{
    public float m_testRadius = 0.5f;

    // Smoke cannot rise when something solid is just above the spawner.
    public bool IsBlocked()
    {
        return Physics.Raycast(transform.position, Vector3.up, out RaycastHit _, m_testRadius + 0.5f, Fireplace.m_solidRayMask);
    }
}
