// Stand-in for Valheim's ZDOMan (the store of networked object records, their sync to peers and their save); not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDOMan
{
    /// <summary>What one peer has been sent: the revisions it holds per ZDO and what must go again.</summary>
    public class ZDOPeer
    {
        public ZNetPeer m_peer;
        public Dictionary<ZDOID, uint> m_sentDataRevisions = new Dictionary<ZDOID, uint>();
        public Dictionary<ZDOID, ushort> m_sentOwnerRevisions = new Dictionary<ZDOID, ushort>();
        public HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();
    }

    /// <summary>The snapshot a save writes: save clones grouped by chunk, built by PrepareSave.</summary>
    public class SaveData
    {
        public List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> m_objectsByChunk = new List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>>();
        public Dictionary<ZDOID, long> m_timeCreated = new Dictionary<ZDOID, long>();
        public bool m_ended;
        public bool m_success;
    }

    public static ZDOMan instance;
    static long s_sessionID;

    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    public List<ZDOPeer> m_peers = new List<ZDOPeer>();
    public List<ZDOID> m_destroySendList = new List<ZDOID>();
    public Dictionary<ZDOID, long> m_deadZDOs = new Dictionary<ZDOID, long>();
    public HashSet<Vector2s> m_dirtySectors = new HashSet<Vector2s>();
    public SaveData m_saveData;
    public uint m_nextUid = 1u;
    public int m_sendAreaSize = 2;

    public ZDOMan()
    {
        instance = this;
        ZDOExtraData.Reset();
        s_sessionID = NewSessionID();
        ZRoutedRpc.instance?.Register<ZPackage>("DestroyZDO", RPC_DestroyZDO);
    }

    static long NewSessionID()
    {
        byte[] bytes = Guid.NewGuid().ToByteArray();
        long id = BitConverter.ToInt64(bytes, 0) & long.MaxValue;
        return id == 0L ? 1L : id;
    }

    public static long GetSessionID() => s_sessionID;

    public void ShutDown()
    {
        foreach (ZDO zdo in m_objectsByID.Values) zdo.Reset();
        m_objectsByID.Clear();
        m_objectsBySector.Clear();
        m_peers.Clear();
        m_saveData = null;
        ZDOExtraData.Reset();
        if (instance == this) instance = null;
    }

    // ---- records ----

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID uid = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(uid)) uid = new ZDOID(s_sessionID, m_nextUid++);
        ZDO zdo = new ZDO(uid, position);
        zdo.SetOwnerInternal(s_sessionID);
        zdo.SetPrefab(prefabHash);
        ZDOExtraData.SetTimeCreated(uid, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.UtcNow.Ticks);
        AddToStore(zdo);
        return zdo;
    }

    void AddToStore(ZDO zdo)
    {
        m_objectsByID[zdo.m_uid] = zdo;
        AddToSector(zdo, zdo.GetSector());
    }

    void AddToSector(ZDO zdo, Vector2s sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list))
        {
            list = new List<ZDO>();
            m_objectsBySector.Add(sector, list);
        }
        list.Add(zdo);
    }

    void RemoveFromSector(ZDO zdo, Vector2s sector)
    {
        if (m_objectsBySector.TryGetValue(sector, out List<ZDO> list))
        {
            list.Remove(zdo);
            if (list.Count == 0) m_objectsBySector.Remove(sector);
        }
    }

    public void ZDOSectorChanged(ZDO zdo, Vector2s oldSector, Vector2s newSector)
    {
        if (!m_objectsByID.TryGetValue(zdo.m_uid, out ZDO stored) || !ReferenceEquals(stored, zdo)) return;
        RemoveFromSector(zdo, oldSector);
        AddToSector(zdo, newSector);
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    /// <summary>
    /// Collects the ZDOs of every sector within the active area around sector; with includeDistant,
    /// the distant ZDOs of the ring beyond it (distantArea wide) go to distantSectorObjects, or to
    /// sectorObjects when no distant list is given.
    /// </summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance simulationDistance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int active = simulationDistance.m_activeArea;
        int outer = simulationDistance.m_includeDistant ? active + simulationDistance.m_distantArea : active;
        for (int dy = -outer; dy <= outer; dy++)
        {
            for (int dx = -outer; dx <= outer; dx++)
            {
                if (!m_objectsBySector.TryGetValue(new Vector2s(sector.x + dx, sector.y + dy), out List<ZDO> list)) continue;
                bool near = Math.Max(Math.Abs(dx), Math.Abs(dy)) <= active;
                foreach (ZDO zdo in list)
                {
                    if (near) sectorObjects.Add(zdo);
                    else if (zdo.Distant) (distantSectorObjects ?? sectorObjects).Add(zdo);
                }
            }
        }
    }

    // ---- destruction ----

    /// <summary>Queues the owner's destruction of a ZDO; it is carried out for everybody by the routed "DestroyZDO".</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        if (!m_destroySendList.Contains(zdo.m_uid)) m_destroySendList.Add(zdo.m_uid);
    }

    void SendDestroyed()
    {
        if (m_destroySendList.Count == 0 || ZRoutedRpc.instance == null) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(m_destroySendList.Count);
        foreach (ZDOID id in m_destroySendList) pkg.Write(id);
        m_destroySendList.Clear();
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "DestroyZDO", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_DestroyZDO(long sender, ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) HandleDestroyedZDO(pkg.ReadZDOID());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid)
    {
        ZDO zdo = GetZDO(uid);
        if (zdo == null) return;
        ZNetScene.instance?.OnZDODestroyed(zdo);
        RemoveFromSector(zdo, zdo.GetSector());
        m_objectsByID.Remove(uid);
        ZDOExtraData.Release(uid);
        zdo.Reset();
        m_deadZDOs[uid] = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;
        foreach (ZDOPeer peer in m_peers)
        {
            peer.m_sentDataRevisions.Remove(uid);
            peer.m_sentOwnerRevisions.Remove(uid);
            peer.m_forceSend.Remove(uid);
        }
    }

    // ---- peers ----

    public void AddPeer(ZNetPeer netPeer)
    {
        ZDOPeer peer = new ZDOPeer { m_peer = netPeer };
        m_peers.Add(peer);
        netPeer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
    }

    /// <summary>On the server, the non-persistent ZDOs the peer owned (its player) go with it.</summary>
    public void RemovePeer(ZNetPeer netPeer)
    {
        m_peers.RemoveAll(peer => peer.m_peer == netPeer);
        netPeer.m_rpc.Unregister("ZDOData");
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.GetOwner() == netPeer.m_uid && !zdo.Persistent && !m_destroySendList.Contains(zdo.m_uid)) m_destroySendList.Add(zdo.m_uid);
    }

    public void ForceSendZDO(ZDOID id)
    {
        foreach (ZDOPeer peer in m_peers) peer.m_forceSend.Add(id);
    }

    /// <summary>Marks the ZDO's sector so every ZDO in it is sent to every peer again.</summary>
    public void SetDirtySector(ZDO zdo)
    {
        if (zdo != null) m_dirtySectors.Add(zdo.GetSector());
    }

    /// <summary>
    /// Sends the peer every ZDO around its reference position whose revisions it lacks, plus the
    /// forced ones and those of dirty sectors, as one "ZDOData" package; a client sends the server
    /// those around itself that it owns. True when anything was sent.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SendZDOs(ZDOPeer peer, bool flush)
    {
        // flush is ignored in this stub, which sends whenever anything is due; in the game, a call
        // without flush gives up early while the peer's socket still has a large amount queued to
        // send.
        bool server = ZNet.instance == null || ZNet.instance.IsServer();
        List<ZDO> candidates = new List<ZDO>();
        FindSectorObjects(ZoneSystem.GetZone(server ? peer.m_peer.m_refPos : ZNet.instance.GetReferencePosition()),
            new SimulationDistance(m_sendAreaSize, 0, false), candidates);
        if (!server) candidates.RemoveAll(zdo => !zdo.IsOwner());
        foreach (ZDOID id in peer.m_forceSend)
        {
            ZDO forced = GetZDO(id);
            if (forced != null && !candidates.Contains(forced)) candidates.Add(forced);
        }

        List<ZDO> toSend = new List<ZDO>();
        foreach (ZDO zdo in candidates)
        {
            bool known = peer.m_sentDataRevisions.TryGetValue(zdo.m_uid, out uint dataRevision);
            peer.m_sentOwnerRevisions.TryGetValue(zdo.m_uid, out ushort ownerRevision);
            if (!known || dataRevision != zdo.DataRevision || ownerRevision != zdo.OwnerRevision
                || peer.m_forceSend.Contains(zdo.m_uid) || m_dirtySectors.Contains(zdo.GetSector()))
                toSend.Add(zdo);
        }
        peer.m_forceSend.Clear();
        if (toSend.Count == 0) return false;

        ZPackage pkg = new ZPackage();
        pkg.Write(toSend.Count);
        foreach (ZDO zdo in toSend)
        {
            pkg.Write(zdo.m_uid);
            pkg.Write(zdo.OwnerRevision);
            pkg.Write(zdo.DataRevision);
            pkg.Write(zdo.GetOwner());
            pkg.Write(zdo.GetPosition());
            ZPackage data = new ZPackage();
            zdo.Serialize(data);
            pkg.Write(data);
            peer.m_sentDataRevisions[zdo.m_uid] = zdo.DataRevision;
            peer.m_sentOwnerRevisions[zdo.m_uid] = zdo.OwnerRevision;
        }
        peer.m_peer.m_rpc.Invoke("ZDOData", pkg);
        return true;
    }

    /// <summary>Takes in ZDOs a peer sent: newer revisions replace what is held here.</summary>
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        ZDOPeer peer = m_peers.Find(p => p.m_peer.m_rpc == rpc);
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDOID id = pkg.ReadZDOID();
            ushort ownerRevision = pkg.ReadUShort();
            uint dataRevision = pkg.ReadUInt();
            long owner = pkg.ReadLong();
            Vector3 position = pkg.ReadVector3();
            ZPackage data = pkg.ReadPackage();
            if (m_deadZDOs.ContainsKey(id)) continue;
            ZDO zdo = GetZDO(id);
            bool created = zdo == null;
            if (created)
            {
                zdo = new ZDO(id, position);
                AddToStore(zdo);
            }
            else if (dataRevision <= zdo.DataRevision && ownerRevision <= zdo.OwnerRevision)
            {
                continue;
            }
            if (ownerRevision > zdo.OwnerRevision || created)
            {
                zdo.SetOwnerInternal(owner);
                zdo.OwnerRevision = ownerRevision;
            }
            if (dataRevision > zdo.DataRevision || created)
            {
                Vector2s oldSector = zdo.GetSector();
                zdo.InternalSetPosition(position);
                if (!created && oldSector != zdo.GetSector()) ZDOSectorChanged(zdo, oldSector, zdo.GetSector());
                zdo.DataRevision = dataRevision;
                zdo.Deserialize(data);
            }
            if (peer != null)
            {
                peer.m_sentDataRevisions[id] = zdo.DataRevision;
                peer.m_sentOwnerRevisions[id] = zdo.OwnerRevision;
            }
        }
    }

    // ---- per frame ----

    public void Update(float dt)
    {
        // dt is not used in this stub, which sends to every peer and reassigns ownership on every
        // call; the game instead paces its sends and ownership releases with timers advanced by
        // dt.
        SendDestroyed();
        foreach (ZDOPeer peer in m_peers.ToArray()) SendZDOs(peer, false);
        m_dirtySectors.Clear();
        ReleaseNearbyZDOs(ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero);
        UpdateSaveState();
    }

    /// <summary>
    /// On the server: a ZDO around the local player (unless dedicated) or a peer, whose owner is
    /// nobody or not within reach of it, goes to the nearest of them.
    /// </summary>
    void ReleaseNearbyZDOs(Vector3 refPos)
    {
        if (ZNet.instance != null && !ZNet.instance.IsServer()) return;
        Dictionary<long, Vector2s> areas = new Dictionary<long, Vector2s>();
        if (ZNet.instance == null || !ZNet.instance.IsDedicated()) areas[s_sessionID] = ZoneSystem.GetZone(refPos);
        foreach (ZDOPeer peer in m_peers) areas[peer.m_peer.m_uid] = ZoneSystem.GetZone(peer.m_peer.m_refPos);
        List<ZDO> near = new List<ZDO>();
        foreach (Vector2s area in areas.Values)
        {
            near.Clear();
            FindSectorObjects(area, new SimulationDistance(m_sendAreaSize, 0, false), near);
            foreach (ZDO zdo in near)
            {
                Vector2s sector = zdo.GetSector();
                long owner = zdo.GetOwner();
                if (areas.TryGetValue(owner, out Vector2s ownerArea) && SectorDistance(ownerArea, sector) <= m_sendAreaSize) continue;
                long nearest = 0L;
                int best = int.MaxValue;
                foreach (KeyValuePair<long, Vector2s> candidate in areas)
                {
                    int distance = SectorDistance(candidate.Value, sector);
                    if (distance < best) (nearest, best) = (candidate.Key, distance);
                }
                zdo.SetOwner(nearest);
            }
        }
    }

    static int SectorDistance(Vector2s a, Vector2s b) => Math.Max(Math.Abs(a.x - b.x), Math.Abs(a.y - b.y));

    // ---- saving ----

    /// <summary>Snapshots every persistent ZDO as a save clone, grouped by chunk, and its values.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareSave()
    {
        SaveData data = new SaveData();
        Dictionary<ZoneSystem.ChunkIndex, List<ZDO>> chunks = new Dictionary<ZoneSystem.ChunkIndex, List<ZDO>>();
        List<ZDOID> ids = new List<ZDOID>();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (!zdo.Persistent || !zdo.IsValid()) continue;
            ZoneSystem.ChunkIndex chunk = ZoneSystem.ChunkIndex.FromSector(zdo.GetSector());
            if (!chunks.TryGetValue(chunk, out List<ZDO> list))
            {
                list = new List<ZDO>();
                chunks.Add(chunk, list);
                data.m_objectsByChunk.Add(Tuple.Create(chunk, list));
            }
            list.Add(zdo.Clone());
            data.m_timeCreated[zdo.m_uid] = ZDOExtraData.GetTimeCreated(zdo.m_uid);
            ids.Add(zdo.m_uid);
        }
        ZDOExtraData.PrepareSave(ids);
        m_saveData = data;
    }

    /// <summary>Writes the prepared snapshot (called from the save thread).</summary>
    public void SaveAsync(BinaryWriter writer)
    {
        SaveData data = m_saveData;
        int count = 0;
        foreach (Tuple<ZoneSystem.ChunkIndex, List<ZDO>> chunk in data.m_objectsByChunk) count += chunk.Item2.Count;
        writer.Write(count);
        foreach (Tuple<ZoneSystem.ChunkIndex, List<ZDO>> chunk in data.m_objectsByChunk)
        {
            foreach (ZDO zdo in chunk.Item2)
            {
                writer.Write(zdo.m_uid.UserID);
                writer.Write(zdo.m_uid.ID);
                writer.Write(zdo.GetPrefab());
                WriteVector3(writer, zdo.GetPosition());
                Quaternion rotation = zdo.GetRotation();
                writer.Write(rotation.x); writer.Write(rotation.y); writer.Write(rotation.z); writer.Write(rotation.w);
                writer.Write(zdo.Persistent);
                writer.Write(zdo.Distant);
                writer.Write((int)zdo.Type);
                writer.Write(zdo.DataRevision);
                data.m_timeCreated.TryGetValue(zdo.m_uid, out long created);
                writer.Write(created);
                ZDOExtraData.GetSaveData(zdo.m_uid, out List<KeyValuePair<int, float>> floats, out List<KeyValuePair<int, Vector3>> vecs,
                    out List<KeyValuePair<int, Quaternion>> quats, out List<KeyValuePair<int, int>> ints,
                    out List<KeyValuePair<int, long>> longs, out List<KeyValuePair<int, string>> strings,
                    out List<KeyValuePair<int, byte[]>> byteArrays, out List<KeyValuePair<int, ZDOID>> connections);
                WriteList(writer, floats, (w, v) => w.Write(v));
                WriteList(writer, vecs, WriteVector3);
                WriteList(writer, quats, (w, v) => { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); });
                WriteList(writer, ints, (w, v) => w.Write(v));
                WriteList(writer, longs, (w, v) => w.Write(v));
                WriteList(writer, strings, (w, v) => w.Write(v ?? ""));
                WriteList(writer, byteArrays, (w, v) => { w.Write(v.Length); w.Write(v); });
                WriteList(writer, connections, (w, v) => { w.Write(v.UserID); w.Write(v.ID); });
            }
        }
    }

    static void WriteVector3(BinaryWriter writer, Vector3 v)
    {
        writer.Write(v.x);
        writer.Write(v.y);
        writer.Write(v.z);
    }

    static void WriteList<T>(BinaryWriter writer, List<KeyValuePair<int, T>> values, Action<BinaryWriter, T> write)
    {
        if (values == null)
        {
            writer.Write(0);
            return;
        }
        writer.Write(values.Count);
        foreach (KeyValuePair<int, T> entry in values)
        {
            writer.Write(entry.Key);
            write(writer, entry.Value);
        }
    }

    /// <summary>Marks the prepared save as finished, written or not.</summary>
    public void EndSave(bool success)
    {
        if (m_saveData == null) return;
        m_saveData.m_success = success;
        m_saveData.m_ended = true;
    }

    /// <summary>Releases the snapshot of a save that has ended.</summary>
    public void UpdateSaveState()
    {
        if (m_saveData != null && m_saveData.m_ended) SaveCleanup();
    }

    public void SaveCleanup()
    {
        m_saveData = null;
        ZDOExtraData.ClearSave();
    }

    // ---- loading ----

    /// <summary>Reads the ZDO section of a world file written by SaveAsync; the records come back unowned.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(BinaryReader reader, Version.World version)
    {
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            ZDOID uid = new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
            int prefab = reader.ReadInt32();
            Vector3 position = ReadVector3(reader);
            Quaternion rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            ZDO zdo = new ZDO(uid, position);
            zdo.InternalSetPrefab(prefab);
            zdo.InternalSetRotation(rotation);
            zdo.Persistent = reader.ReadBoolean();
            zdo.Distant = reader.ReadBoolean();
            zdo.Type = (ZDO.ObjectType)reader.ReadInt32();
            uint dataRevision = reader.ReadUInt32();
            ZDOExtraData.SetTimeCreated(uid, reader.ReadInt64());
            ReadList(reader, ZDOExtraData.s_floats, uid, r => r.ReadSingle());
            ReadList(reader, ZDOExtraData.s_vec3, uid, ReadVector3);
            ReadList(reader, ZDOExtraData.s_quats, uid, r => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
            ReadList(reader, ZDOExtraData.s_ints, uid, r => r.ReadInt32());
            ReadList(reader, ZDOExtraData.s_longs, uid, r => r.ReadInt64());
            ReadList(reader, ZDOExtraData.s_strings, uid, r => r.ReadString());
            ReadList(reader, ZDOExtraData.s_byteArrays, uid, r => r.ReadBytes(r.ReadInt32()));
            ReadList(reader, ZDOExtraData.s_connections, uid, r => new ZDOID(r.ReadInt64(), r.ReadUInt32()));
            zdo.DataRevision = dataRevision;
            if (uid.UserID == s_sessionID && uid.ID >= m_nextUid) m_nextUid = uid.ID + 1u;
            AddToStore(zdo);
        }
    }

    /// <summary>Reads a file that holds only a ZDO section.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadChunks(string path, FileHelpers.FileSource source, Version.World version)
    {
        using (FileStream stream = File.OpenRead(path))
        using (BinaryReader reader = new BinaryReader(stream))
        {
            Load(reader, version);
        }
    }

    static Vector3 ReadVector3(BinaryReader reader) => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    static void ReadList<T>(BinaryReader reader, Dictionary<ZDOID, BinarySearchDictionary<int, T>> store, ZDOID id, Func<BinaryReader, T> read)
    {
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            int key = reader.ReadInt32();
            ZDOExtraData.Set(store, id, key, read(reader));
        }
    }
}
