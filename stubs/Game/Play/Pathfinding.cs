// Stand-in for Valheim's Pathfinding (navmesh tiles built around agents, edge links between tiles, path queries); not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

public class Pathfinding : MonoBehaviour
{
    /// <summary>
    /// Only four agent types are set up in this stub, while the game's Pathfinding.AgentType has
    /// more, such as HorseSize, so agents of other sizes find no settings here.
    /// </summary>
    public enum AgentType
    {
        Humanoid = 1,
        TrollSize = 2,
        HugeSize = 3,
        Fish = 4,
    }

    public class AgentSettings
    {
        public AgentType m_agentType;
        public NavMeshBuildSettings m_build;
        public bool m_canSwim = true;
        public float m_swimDepth;
        public int m_areaMask = -1;

        public AgentSettings(AgentType type)
        {
            m_agentType = type;
            m_build = new NavMeshBuildSettings { agentTypeID = (int)type, agentRadius = 0.4f, agentHeight = 1.8f, agentClimb = 0.6f, agentSlope = 50f };
        }
    }

    // A square of navmesh for one agent type: key (tile x, tile z, agent type).
    public class NavMeshTile
    {
        public Vector3Int m_tile;
        public Vector3 m_center;
        public float m_pokeTime = -1000f;
        public float m_buildTime = -1000f;
        public NavMeshData m_data;
        public NavMeshDataInstance m_instance;
        public List<KeyValuePair<Vector3, NavMeshLinkInstance>> m_links1 = new List<KeyValuePair<Vector3, NavMeshLinkInstance>>();
        public List<KeyValuePair<Vector3, NavMeshLinkInstance>> m_links2 = new List<KeyValuePair<Vector3, NavMeshLinkInstance>>();
    }

    public static Pathfinding instance;

    public LayerMask m_layers = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    public LayerMask m_waterLayers = LayerMask.GetMask("Water");
    public float m_tileSize = 64f;
    public float m_linkWidth = 1f;
    public float m_linkCost = 10f;
    public float m_updateInterval = 5f;
    public Dictionary<Vector3Int, NavMeshTile> m_tiles = new Dictionary<Vector3Int, NavMeshTile>();
    public Dictionary<AgentType, AgentSettings> m_agentSettings = new Dictionary<AgentType, AgentSettings>();
    public NavMeshTile m_buildTile;
    public AsyncOperation m_buildOperation;
    public List<NavMeshBuildSource> m_buildSources = new List<NavMeshBuildSource>();
    public RaycastHit[] tempHitArray = new RaycastHit[255];
    public List<Vector3> tempStitchPoints = new List<Vector3>();
    public NavMeshPath m_path = new NavMeshPath();

    public void Awake()
    {
        instance = this;
        m_agentSettings[AgentType.Humanoid] = new AgentSettings(AgentType.Humanoid);
        m_agentSettings[AgentType.TrollSize] = new AgentSettings(AgentType.TrollSize);
        m_agentSettings[AgentType.TrollSize].m_build.agentRadius = 1f;
        m_agentSettings[AgentType.TrollSize].m_build.agentHeight = 7f;
        m_agentSettings[AgentType.HugeSize] = new AgentSettings(AgentType.HugeSize);
        m_agentSettings[AgentType.HugeSize].m_build.agentRadius = 2f;
        m_agentSettings[AgentType.HugeSize].m_build.agentHeight = 10f;
        m_agentSettings[AgentType.Fish] = new AgentSettings(AgentType.Fish) { m_swimDepth = 1.5f };
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
        foreach (NavMeshTile tile in m_tiles.Values)
        {
            ClearLinks(tile.m_links1);
            ClearLinks(tile.m_links2);
            if (tile.m_instance.valid) tile.m_instance.Remove();
        }
    }

    public AgentSettings GetSettings(AgentType agentType) => m_agentSettings.TryGetValue(agentType, out AgentSettings settings) ? settings : null;

    public Vector3Int GetTile(Vector3 point, AgentType agentType) =>
        new Vector3Int(Mathf.RoundToInt(point.x / m_tileSize), Mathf.RoundToInt(point.z / m_tileSize), (int)agentType);

    public Vector3 GetTilePos(Vector3Int id) => new Vector3(id.x * m_tileSize, 0f, id.y * m_tileSize);

    public NavMeshTile GetNavTile(Vector3 point, AgentType agentType)
    {
        Vector3Int id = GetTile(point, agentType);
        if (m_tiles.TryGetValue(id, out NavMeshTile tile)) return tile;
        tile = new NavMeshTile { m_tile = id, m_center = GetTilePos(id) };
        m_tiles.Add(id, tile);
        return tile;
    }

    public void Update()
    {
        UpdateAsyncBuild();
        if (m_buildOperation != null) return;
        float now = Time.time;
        // Tiles are never dropped here, however long ago they were last asked for, unlike the
        // game's Pathfinding, which times out tiles that go unused for a while.
        foreach (NavMeshTile tile in m_tiles.Values)
        {
            bool never = tile.m_data == null;
            // A poked tile waits until the poke is m_updateInterval old, so the terrain has settled.
            bool poked = tile.m_pokeTime > tile.m_buildTime && now - tile.m_pokeTime > m_updateInterval;
            if (!never && !poked) continue;
            BuildTile(tile);
            return;
        }
    }

    // Starts building a tile's navmesh from the colliders found under it by a grid of down rays.
    public void BuildTile(NavMeshTile tile)
    {
        AgentSettings settings = GetSettings((AgentType)tile.m_tile.z);
        tile.m_buildTime = Time.time;
        int mask = settings.m_canSwim ? m_layers.value | m_waterLayers.value : m_layers.value;
        var colliders = new HashSet<MeshCollider>();
        float half = m_tileSize * 0.5f;
        for (float x = -half; x <= half; x += 4f)
        {
            for (float z = -half; z <= half; z += 4f)
            {
                Vector3 top = tile.m_center + new Vector3(x, 6000f, z);
                int hits = Physics.RaycastNonAlloc(top, Vector3.down, tempHitArray, 10000f, mask);
                for (int i = 0; i < hits; i++)
                    if (tempHitArray[i].collider is MeshCollider meshCollider && meshCollider.sharedMesh != null)
                        colliders.Add(meshCollider);
            }
        }
        m_buildSources.Clear();
        foreach (MeshCollider collider in colliders)
        {
            m_buildSources.Add(new NavMeshBuildSource
            {
                shape = NavMeshBuildSourceShape.Mesh,
                sourceObject = collider.sharedMesh,
                transform = collider.transform.localToWorldMatrix,
                area = 0,
            });
        }
        if (tile.m_data == null) tile.m_data = new NavMeshData(settings.m_build.agentTypeID);
        var localBounds = new Bounds(tile.m_center, new Vector3(m_tileSize, 12000f, m_tileSize));
        m_buildTile = tile;
        m_buildOperation = NavMeshBuilder.UpdateNavMeshDataAsync(tile.m_data, settings.m_build, m_buildSources, localBounds);
    }

    // Once the running build is done: (re)adds the tile's navmesh and stitches its own edges.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAsyncBuild()
    {
        if (m_buildOperation == null || !m_buildOperation.isDone) return;
        NavMeshTile tile = m_buildTile;
        m_buildOperation = null;
        m_buildTile = null;
        if (tile.m_instance.valid) tile.m_instance.Remove();
        tile.m_instance = NavMesh.AddNavMeshData(tile.m_data, Vector3.zero, Quaternion.identity);
        ConnectTileEdges(tile);
    }

    // A tile owns its east edge (links1) and its north edge (links2).
    public void ConnectTileEdges(NavMeshTile tile)
    {
        AgentSettings settings = GetSettings((AgentType)tile.m_tile.z);
        float half = m_tileSize * 0.5f;
        ConnectAlongEdge(tile.m_links1, tile.m_center + new Vector3(half, 0f, half), tile.m_center + new Vector3(half, 0f, -half), m_linkWidth, settings);
        ConnectAlongEdge(tile.m_links2, tile.m_center + new Vector3(-half, 0f, half), tile.m_center + new Vector3(half, 0f, half), m_linkWidth, settings);
    }

    public void ClearLinks(List<KeyValuePair<Vector3, NavMeshLinkInstance>> links)
    {
        foreach (KeyValuePair<Vector3, NavMeshLinkInstance> link in links) NavMesh.RemoveLink(link.Value);
        links.Clear();
    }

    // Links the navmesh across a tile edge at the ground under each step along it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectAlongEdge(List<KeyValuePair<Vector3, NavMeshLinkInstance>> links, Vector3 p0, Vector3 p1, float step, AgentSettings settings)
    {
        ClearLinks(links);
        Vector3 direction = (p1 - p0).normalized;
        Vector3 lateral = Vector3.Cross(Vector3.up, direction);
        float length = Vector3.Distance(p0, p1);
        var filter = new NavMeshQueryFilter { agentTypeID = settings.m_build.agentTypeID, areaMask = settings.m_areaMask };
        float side = settings.m_build.agentRadius + 0.2f;
        for (float distance = step * 0.5f; distance <= length; distance += step)
        {
            Vector3 top = p0 + direction * distance;
            top.y = 6000f;
            if (!Physics.Raycast(top, Vector3.down, out RaycastHit ground, 10000f, m_layers.value)) continue;
            if (!NavMesh.SamplePosition(ground.point - lateral * side, out NavMeshHit a, 0.5f, filter)
                || !NavMesh.SamplePosition(ground.point + lateral * side, out NavMeshHit b, 0.5f, filter))
                continue;
            NavMeshLinkInstance link = NavMesh.AddLink(new NavMeshLinkData
            {
                startPosition = a.position,
                endPosition = b.position,
                width = step,
                costModifier = m_linkCost,
                bidirectional = true,
                agentTypeID = settings.m_build.agentTypeID,
                area = 2,
            });
            if (NavMesh.IsLinkValid(link)) links.Add(new KeyValuePair<Vector3, NavMeshLinkInstance>(ground.point, link));
        }
    }

    // Moves the point onto the navmesh near it, lifted above the ground first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SnapToNavMesh(ref Vector3 point, bool extendedSearchArea, AgentSettings settings)
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float ground) && point.y < ground)
            point.y = ground;
        var filter = new NavMeshQueryFilter { agentTypeID = settings.m_build.agentTypeID, areaMask = settings.m_areaMask };
        float[] ranges = extendedSearchArea ? new[] { 1.5f, 3f, 6f, 12f } : new[] { 1f };
        foreach (float range in ranges)
        {
            if (!NavMesh.SamplePosition(point, out NavMeshHit hit, range, filter)) continue;
            point = hit.position;
            return true;
        }
        return false;
    }

    // A path from one point to another; the tiles on the way are requested (and built later).
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false)
    {
        path.Clear();
        AgentSettings settings = GetSettings(agentType);
        GetNavTile(from, agentType);
        GetNavTile(to, agentType);
        if (settings == null || !SnapToNavMesh(ref from, true, settings) || !SnapToNavMesh(ref to, true, settings)) return false;
        var filter = new NavMeshQueryFilter { agentTypeID = settings.m_build.agentTypeID, areaMask = settings.m_areaMask };
        if (!NavMesh.CalculatePath(from, to, filter, m_path)) return false;
        if (m_path.status == NavMeshPathStatus.PathInvalid) return false;
        if (requireFullPath && m_path.status != NavMeshPathStatus.PathComplete) return false;
        path.AddRange(m_path.corners);
        return path.Count > 0;
    }
}
