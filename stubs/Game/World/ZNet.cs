// Stand-in for Valheim's ZNet (the session: a listen server with a local player, in-process peers, world load and save); not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    const int c_worldFileMagic = 0x444C5257;

    public static ZNet instance;
    public static bool m_loadError;
    /// <summary>The world this process serves; set by SetServerWorld before ZNet wakes.</summary>
    public static World m_world;

    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public Vector3 m_referencePosition;
    /// <summary>Network time in seconds; it advances with the frames and is kept in the save.</summary>
    public double m_netTime = 2040.0;
    public bool m_worldLoaded;
    ZRoutedRpc m_routedRpc;
    Thread m_saveThread;
    double m_saveNetTime;

    /// <summary>
    /// Chooses the world to serve: its files are saveFolder/worlds/NAME.fwl (name and seed) and
    /// NAME.db (objects and zones). An existing world keeps its seed; a new one takes the stable
    /// hash of its name.
    /// </summary>
    public static void SetServerWorld(string worldName, string saveFolder)
    {
        m_world = World.LoadOrCreate(worldName, Path.Combine(saveFolder, "worlds"));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_loadError = false;
        if (m_world == null) SetServerWorld("World", Environment.CurrentDirectory);
        m_routedRpc = new ZRoutedRpc(IsServer());
        new ZDOMan();
        m_routedRpc.SetUID(ZDOMan.GetSessionID());
        WorldGenerator.Initialize(m_world);
    }

    public void Start()
    {
        if (!m_worldLoaded) ServerLoadWorld();
    }

    public void Update()
    {
        m_netTime += Time.deltaTime;
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            peer.m_remoteRpc?.Update();
        }
        ZDOMan.instance?.Update(Time.deltaTime);
    }

    public static long GetUID() => ZDOMan.GetSessionID();

    public bool IsServer() => true;

    public bool IsDedicated() => false;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    public Vector3 GetReferencePosition() =>
        Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_referencePosition;

    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_uid == uid) return peer;
        return null;
    }

    public List<ZNetPeer> GetPeers() => m_peers;

    /// <summary>
    /// Connects a peer inside this process: returns the server's side of the connection and gives
    /// the client's end of it, whose handlers receive what the server sends to the peer.
    /// </summary>
    public ZNetPeer ConnectInProcessPeer(long uid, string playerName, out ZRpc remoteRpc)
    {
        InProcessSocket.CreatePair(playerName, "server", out InProcessSocket serverSide, out InProcessSocket clientSide);
        ZNetPeer peer = new ZNetPeer(serverSide, false)
        {
            m_uid = uid,
            m_playerName = playerName,
            m_refPos = GetReferencePosition(),
        };
        remoteRpc = new ZRpc(clientSide);
        peer.m_remoteRpc = remoteRpc;
        m_peers.Add(peer);
        m_routedRpc.AddPeer(peer);
        ZDOMan.instance.AddPeer(peer);
        return peer;
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        m_routedRpc.RemovePeer(peer);
        ZDOMan.instance?.RemovePeer(peer);
        peer.m_socket.Close();
    }

    /// <summary>Loads the world's save file when there is one; otherwise the world starts fresh.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerLoadWorld()
    {
        if (m_worldLoaded) return;
        m_worldLoaded = true;
        string path = m_world.GetDBPath();
        if (!File.Exists(path))
        {
            Debug.Log("ZNet: new world '" + m_world.m_name + "' (seed " + m_world.m_seed + ")");
            return;
        }
        try
        {
            using (FileStream stream = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                if (reader.ReadInt32() != c_worldFileMagic) throw new InvalidDataException("not a world file: " + path);
                Version.World version = new Version.World(reader.ReadInt32());
                m_netTime = reader.ReadDouble();
                ZDOMan.instance.Load(reader, version);
                ZoneSystem.instance?.Load(reader, version);
            }
            Debug.Log("ZNet: loaded world '" + m_world.m_name + "' with " + ZDOMan.instance.m_objectsByID.Count + " objects");
        }
        catch (Exception e)
        {
            m_loadError = true;
            Debug.LogError("ZNet: failed to load world " + path + ": " + e);
        }
    }

    /// <summary>Snapshots the world and writes it on the save thread; sync waits for the write.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        if (m_saveThread != null && m_saveThread.IsAlive) m_saveThread.Join();
        ZDOMan.instance.PrepareSave();
        ZoneSystem.instance?.PrepareSave();
        m_saveNetTime = m_netTime;
        m_saveThread = new Thread(SaveWorldThread) { Name = "SaveWorld", IsBackground = false };
        m_saveThread.Start();
        if (sync)
        {
            m_saveThread.Join();
            ZDOMan.instance.UpdateSaveState();
        }
    }

    /// <summary>Writes the prepared snapshot to the world's save file, then ends the save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorldThread()
    {
        ZDOMan manager = ZDOMan.instance;
        try
        {
            string path = m_world.GetDBPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".new";
            using (FileStream stream = File.Create(temp))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(c_worldFileMagic);
                writer.Write(Version.CurrentWorldVersion.m_number);
                writer.Write(m_saveNetTime);
                manager.SaveAsync(writer);
                ZoneSystem.SaveAsync(writer, ZoneSystem.instance != null ? ZoneSystem.instance.m_saveSnapshot : null);
            }
            File.Move(temp, path, true);
            m_world.SaveWorldMetaData();
            manager.EndSave(true);
        }
        catch (Exception e)
        {
            Debug.LogError("ZNet: world save failed: " + e);
            manager?.EndSave(false);
        }
    }

    /// <summary>Saves (unless told not to) and closes the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        if (save && IsServer() && ZDOMan.instance != null) SaveWorld(true);
        CloseWorld();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShutdownWithoutSave(bool suspending = false)
    {
        CloseWorld();
    }

    void CloseWorld()
    {
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        ZNetScene.instance?.Shutdown();
        ZoneSystem.instance?.UnloadAllZones();
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance != this) return;
        if (m_saveThread != null && m_saveThread.IsAlive) m_saveThread.Join();
        ZDOMan.instance?.ShutDown();
        WorldGenerator.Deinitialize();
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        instance = null;
    }
}
