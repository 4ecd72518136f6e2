// Stand-in for Valheim's ZoneSystem (64 m zones loaded around the player, ground queries, locations); not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_name = "";
        public string m_prefabName = "";
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        /// <summary>The biomes it may be placed in; None means any.</summary>
        public Heightmap.Biome m_biome;
        public int m_quantity = 1;
        /// <summary>Distance of its zone from the world centre, in metres; a max of 0 means 300.</summary>
        public float m_minDistance;
        public float m_maxDistance;
        public float m_exteriorRadius = 10f;
        public float m_interiorRadius;

        public int Hash => m_prefabName.GetStableHashCode();
    }

    /// <summary>A save chunk: 4 × 4 zones.</summary>
    public struct ChunkIndex : IEquatable<ChunkIndex>
    {
        public int x;
        public int y;

        public ChunkIndex(int x, int y) { this.x = x; this.y = y; }

        public static ChunkIndex FromSector(Vector2s sector) =>
            new ChunkIndex((int)Math.Floor(sector.x / 4.0), (int)Math.Floor(sector.y / 4.0));

        public bool Equals(ChunkIndex other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is ChunkIndex other && Equals(other);
        public override int GetHashCode() => unchecked(x * 73856093 ^ y * 19349663);
        public override string ToString() => "(" + x + ", " + y + ")";
    }

    /// <summary>Where a location goes, and whether its proxy has been placed.</summary>
    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public Quaternion m_rotation;
        public int m_seed;
        public bool m_placed;
    }

    /// <summary>What a save writes of the zone system, taken on the main thread by PrepareSave.</summary>
    public class SaveSnapshot
    {
        public List<Vector2i> m_generatedZones = new List<Vector2i>();
        public bool m_locationsPlaced;
        public List<KeyValuePair<int, LocationInstance>> m_locationInstances = new List<KeyValuePair<int, LocationInstance>>();
    }

    public class ZoneData
    {
        public GameObject m_root;
        public Heightmap m_heightmap;
    }

    public const float c_ZoneSize = 64f;
    public const float c_ZoneHalfSize = 32f;
    const float c_rayTop = 10000f;
    const float c_rayLength = 20000f;

    public static ZoneSystem instance;

    public float m_waterLevel = 30f;
    /// <summary>Zones within this many zones of the player are loaded (2 gives 5 × 5).</summary>
    public int m_activeArea = 2;
    public GameObject m_zonePrefab;
    public GameObject m_locationProxyPrefab;
    public int m_terrainRayMask;
    public int m_solidRayMask;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    public HashSet<Vector2i> m_generatedZones = new HashSet<Vector2i>();
    public Dictionary<Vector2i, ZoneData> m_zones = new Dictionary<Vector2i, ZoneData>();
    public SaveSnapshot m_saveSnapshot;
    public bool m_locationsPlaced;
    bool m_locationsGenerated;

    public event Action GenerateLocationsCompleted;

    public bool LocationsGenerated => m_locationsGenerated;

    public void Awake()
    {
        instance = this;
        if (HeightmapBuilder.instance == null) HeightmapBuilder.instance = new HeightmapBuilder();
        m_terrainRayMask = LayerMask.GetMask("terrain");
        m_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        if (m_zonePrefab == null) m_zonePrefab = WorldPrefabs.Zone;
        if (m_locationProxyPrefab == null) m_locationProxyPrefab = WorldPrefabs.LocationProxy;
        m_locations = new List<ZoneLocation>(m_locations);
        m_locations.AddRange(VanillaContent.Locations);
        m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
        m_generatedZones = new HashSet<Vector2i>();
        m_zones = new Dictionary<Vector2i, ZoneData>();
    }

    public void OnDestroy()
    {
        UnloadAllZones();
        if (instance != this) return;
        instance = null;
        HeightmapBuilder.instance = null;
    }

    public void Update()
    {
        if (ZNet.instance == null || !ZNet.instance.m_worldLoaded) return;
        if (!m_locationsGenerated) GenerateLocations();
        LoadZonesAround(ZNet.instance.GetReferencePosition());
    }

    // ---- zones ----

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + c_ZoneHalfSize) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneHalfSize) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point).ToVector2i());

    public bool IsZoneLoaded(Vector2i zone) =>
        m_zones.TryGetValue(zone, out ZoneData data) && data.m_heightmap != null && data.m_heightmap.m_heights.Count > 0;

    /// <summary>
    /// Loads the zones within the active area around point (not on a dedicated server) and, on a
    /// server, around each peer, and unloads those more than one zone beyond all of them.
    /// </summary>
    public void LoadZonesAround(Vector3 point)
    {
        List<Vector2s> centers = new List<Vector2s>();
        if (ZNet.instance == null || !ZNet.instance.IsDedicated()) centers.Add(GetZone(point));
        if (ZNet.instance != null && ZNet.instance.IsServer())
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) centers.Add(GetZone(peer.m_refPos));
        foreach (Vector2s center in centers)
            for (int dy = -m_activeArea; dy <= m_activeArea; dy++)
                for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
                {
                    Vector2i zone = new Vector2i(center.x + dx, center.y + dy);
                    if (!m_zones.ContainsKey(zone)) SpawnZone(zone);
                }
        List<Vector2i> far = new List<Vector2i>();
        foreach (Vector2i zone in m_zones.Keys)
            if (centers.TrueForAll(center => Math.Max(Math.Abs(zone.x - center.x), Math.Abs(zone.y - center.y)) > m_activeArea + 1)) far.Add(zone);
        foreach (Vector2i zone in far) UnloadZone(zone);
    }

    // A zone's content (its location) is made once, by the server; a client gets it as ZDOs.
    void SpawnZone(Vector2i zone)
    {
        // A new zone gets only the zone prefab and, on the server, its chosen location; the game's
        // ZoneSystem also spawns vegetation and other generated objects when a zone is first
        // created.
        GameObject root = Instantiate(m_zonePrefab, GetZonePos(new Vector2s(zone.x, zone.y)), Quaternion.identity);
        root.name = "Zone " + zone;
        m_zones[zone] = new ZoneData { m_root = root, m_heightmap = root.GetComponentInChildren<Heightmap>() };
        if (ZNet.instance != null && !ZNet.instance.IsServer()) return;
        if (m_generatedZones.Add(zone) && m_locationInstances.TryGetValue(zone, out LocationInstance location) && !location.m_placed)
            PlaceLocation(location);
    }

    void UnloadZone(Vector2i zone)
    {
        if (m_zones.TryGetValue(zone, out ZoneData data) && data.m_root != null) Destroy(data.m_root);
        m_zones.Remove(zone);
    }

    public void UnloadAllZones()
    {
        foreach (ZoneData data in m_zones.Values)
            if (data.m_root != null) Destroy(data.m_root);
        m_zones.Clear();
    }

    // ---- locations ----

    public ZoneLocation GetLocation(int hash)
    {
        foreach (ZoneLocation location in m_locations)
            if (location.Hash == hash) return location;
        return null;
    }

    /// <summary>
    /// Chooses the zones of every location (once per world, from the seed, on the server), then
    /// reports that the locations are ready.
    /// </summary>
    public void GenerateLocations()
    {
        if (!m_locationsPlaced && WorldGenerator.instance != null && (ZNet.instance == null || ZNet.instance.IsServer()))
        {
            foreach (ZoneLocation location in m_locations) ChooseLocationZones(location);
            m_locationsPlaced = true;
        }
        m_locationsGenerated = true;
        GenerateLocationsCompleted?.Invoke();
    }

    void ChooseLocationZones(ZoneLocation location)
    {
        if (!location.m_enable || location.m_quantity <= 0 || !location.m_prefab.IsValid) return;
        WorldGenerator generator = WorldGenerator.instance;
        float maxDistance = location.m_maxDistance > 0f ? location.m_maxDistance : 300f;
        int reach = Mathf.CeilToInt(maxDistance / c_ZoneSize);
        List<Vector2i> candidates = new List<Vector2i>();
        for (int y = -reach; y <= reach; y++)
            for (int x = -reach; x <= reach; x++)
            {
                Vector2i zone = new Vector2i(x, y);
                Vector3 center = GetZonePos(new Vector2s(x, y));
                float distance = new Vector2(center.x, center.z).magnitude;
                if (distance < location.m_minDistance || distance > maxDistance || m_locationInstances.ContainsKey(zone)) continue;
                if (location.m_biome != Heightmap.Biome.None && (location.m_biome & generator.GetBiome(center)) == 0) continue;
                if (generator.GetHeight(center.x, center.z) <= m_waterLevel) continue;
                candidates.Add(zone);
            }
        System.Random random = new System.Random(generator.m_world.m_seed ^ location.Hash);
        for (int i = candidates.Count - 1; i > 0; i--)
        {
            int j = random.Next(i + 1);
            (candidates[i], candidates[j]) = (candidates[j], candidates[i]);
        }
        float spread = Mathf.Max(0f, c_ZoneHalfSize - location.m_exteriorRadius);
        for (int i = 0; i < candidates.Count && i < location.m_quantity; i++)
        {
            Vector3 center = GetZonePos(new Vector2s(candidates[i].x, candidates[i].y));
            Vector3 position = center + new Vector3(((float)random.NextDouble() * 2f - 1f) * spread, 0f, ((float)random.NextDouble() * 2f - 1f) * spread);
            position.y = generator.GetHeight(position.x, position.z);
            float yaw = (float)(random.NextDouble() * Math.PI * 2.0);
            m_locationInstances[candidates[i]] = new LocationInstance
            {
                m_location = location,
                m_position = position,
                m_rotation = new Quaternion(0f, Mathf.Sin(yaw * 0.5f), 0f, Mathf.Cos(yaw * 0.5f)),
                m_seed = random.Next(),
            };
        }
    }

    /// <summary>
    /// Creates the location's proxy ZDO (location hash and seed) and instantiates the location's
    /// networked parts as objects of their own, at their place in the world.
    /// </summary>
    void PlaceLocation(LocationInstance instance)
    {
        ZoneLocation location = instance.m_location;
        ZNetView proxyView = m_locationProxyPrefab.GetComponent<ZNetView>();
        ZDO zdo = ZDOMan.instance.CreateNewZDO(instance.m_position, m_locationProxyPrefab.name.GetStableHashCode());
        zdo.Persistent = true;
        zdo.Distant = proxyView != null && proxyView.m_distant;
        zdo.SetRotation(instance.m_rotation);
        zdo.Set(ZDOVars.s_location, location.Hash);
        zdo.Set(ZDOVars.s_seed, instance.m_seed);
        if (location.m_prefab.Load() == SoftReferenceableAssets.LoadResult.Success)
        {
            GameObject asset = location.m_prefab.Asset;
            Quaternion toLocal = Quaternion.Inverse(asset.transform.rotation);
            foreach (ZNetView part in asset.GetComponentsInChildren<ZNetView>(true))
            {
                if (part.gameObject == asset) continue;
                Vector3 local = toLocal * (part.transform.position - asset.transform.position);
                Instantiate(part.gameObject, instance.m_position + instance.m_rotation * local,
                    instance.m_rotation * (toLocal * part.transform.rotation));
            }
            location.m_prefab.Release();
        }
        instance.m_placed = true;
    }

    // ---- ground queries ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetGroundHeight(Vector3 p)
    {
        if (Physics.Raycast(new Vector3(p.x, c_rayTop, p.z), Vector3.down, out RaycastHit hit, c_rayLength, m_terrainRayMask))
            return hit.point.y;
        return p.y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        if (Physics.Raycast(new Vector3(p.x, c_rayTop, p.z), Vector3.down, out RaycastHit hit, c_rayLength, m_terrainRayMask))
        {
            height = hit.point.y;
            return true;
        }
        height = 0f;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSolidHeight(Vector3 p)
    {
        if (Physics.Raycast(new Vector3(p.x, c_rayTop, p.z), Vector3.down, out RaycastHit hit, c_rayLength, m_solidRayMask))
            return hit.point.y;
        return p.y;
    }

    /// <summary>The highest solid surface below p + heightMargin, not counting rigidbodies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        if (Physics.Raycast(p + Vector3.up * heightMargin, Vector3.down, out RaycastHit hit, heightMargin + c_rayLength, m_solidRayMask)
            && !hit.collider.attachedRigidbody)
        {
            height = hit.point.y;
            return true;
        }
        height = 0f;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetSolidHeight(Vector3 p, out float height, out Vector3 normal, out GameObject go)
    {
        if (Physics.Raycast(p + Vector3.up * 1000f, Vector3.down, out RaycastHit hit, 1000f + c_rayLength, m_solidRayMask)
            && !hit.collider.attachedRigidbody)
        {
            height = hit.point.y;
            normal = hit.normal;
            go = hit.collider.gameObject;
            return true;
        }
        height = 0f;
        normal = Vector3.zero;
        go = null;
        return false;
    }

    /// <summary>Moves p down onto the terrain and reports its normal, biome and heightmap (the generator answers where no zone is loaded).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        if (Physics.Raycast(new Vector3(p.x, c_rayTop, p.z), Vector3.down, out RaycastHit hit, c_rayLength, m_terrainRayMask))
        {
            p.y = hit.point.y;
            normal = hit.normal;
            hmap = hit.collider.GetComponent<Heightmap>();
            if (hmap != null)
            {
                biome = hmap.GetBiome(p);
                biomeArea = hmap.GetBiomeArea();
            }
            else
            {
                biome = Heightmap.FindBiome(p);
                biomeArea = Heightmap.BiomeArea.Everything;
            }
            return;
        }
        normal = Vector3.up;
        hmap = null;
        biomeArea = Heightmap.BiomeArea.Everything;
        if (WorldGenerator.instance != null)
        {
            p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
            biome = WorldGenerator.instance.GetBiome(p);
        }
        else
        {
            biome = Heightmap.Biome.None;
        }
    }

    // ---- save ----

    public void PrepareSave()
    {
        SaveSnapshot snapshot = new SaveSnapshot { m_locationsPlaced = m_locationsPlaced };
        snapshot.m_generatedZones.AddRange(m_generatedZones);
        foreach (LocationInstance location in m_locationInstances.Values)
            snapshot.m_locationInstances.Add(new KeyValuePair<int, LocationInstance>(location.m_location.Hash, new LocationInstance
            {
                m_position = location.m_position,
                m_rotation = location.m_rotation,
                m_seed = location.m_seed,
                m_placed = location.m_placed,
            }));
        m_saveSnapshot = snapshot;
    }

    public static void SaveAsync(BinaryWriter writer, SaveSnapshot snapshot)
    {
        snapshot = snapshot ?? new SaveSnapshot();
        writer.Write(snapshot.m_generatedZones.Count);
        foreach (Vector2i zone in snapshot.m_generatedZones)
        {
            writer.Write(zone.x);
            writer.Write(zone.y);
        }
        writer.Write(snapshot.m_locationsPlaced);
        writer.Write(snapshot.m_locationInstances.Count);
        foreach (KeyValuePair<int, LocationInstance> entry in snapshot.m_locationInstances)
        {
            writer.Write(entry.Key);
            LocationInstance location = entry.Value;
            writer.Write(location.m_position.x);
            writer.Write(location.m_position.y);
            writer.Write(location.m_position.z);
            writer.Write(location.m_rotation.x);
            writer.Write(location.m_rotation.y);
            writer.Write(location.m_rotation.z);
            writer.Write(location.m_rotation.w);
            writer.Write(location.m_seed);
            writer.Write(location.m_placed);
        }
    }

    public void Load(BinaryReader reader, Version.World version)
    {
        // The version argument is never read, so every file is parsed with this one layout, unlike
        // the game's ZoneSystem, whose Load branches on the world version.
        int zones = reader.ReadInt32();
        for (int i = 0; i < zones; i++) m_generatedZones.Add(new Vector2i(reader.ReadInt32(), reader.ReadInt32()));
        m_locationsPlaced = reader.ReadBoolean();
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            int hash = reader.ReadInt32();
            LocationInstance location = new LocationInstance
            {
                m_location = GetLocation(hash),
                m_position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                m_rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                m_seed = reader.ReadInt32(),
                m_placed = reader.ReadBoolean(),
            };
            if (location.m_location != null) m_locationInstances[GetZone(location.m_position).ToVector2i()] = location;
        }
    }
}
