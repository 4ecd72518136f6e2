// Stand-in for Valheim's ZNet (the session: a server, listening for clients over TCP, or a client of one; world load and save); not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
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
    /// <summary>Set by SetNetwork before ZNet wakes: the port a server listens on (-1 for none, 0 for any free one), whether it is dedicated (no local player), and the server a client connects to.</summary>
    public static int m_listenPort = -1;
    public static bool m_dedicated;
    public static string m_connectAddress;

    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public Vector3 m_referencePosition;
    /// <summary>Network time in seconds; it advances with the frames and is kept in the save.</summary>
    public double m_netTime = 2040.0;
    public bool m_worldLoaded;
    /// <summary>A client whose server could not be reached, or whose server went away.</summary>
    public string m_connectionError;
    public bool m_lostServer;
    ZRoutedRpc m_routedRpc;
    TcpListener m_listener;
    readonly List<ZNetPeer> m_connecting = new List<ZNetPeer>();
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

    public static void SetNetwork(int listenPort, bool dedicated, string connectAddress)
    {
        m_listenPort = listenPort;
        m_dedicated = dedicated;
        m_connectAddress = connectAddress;
    }

    /// <summary>
    /// A server takes its world and listens for clients; a client connects to its server and
    /// sends who it is, and takes the world from the server's answer.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_loadError = false;
        if (IsServer() && m_world == null) SetServerWorld("World", Environment.CurrentDirectory);
        m_routedRpc = new ZRoutedRpc(IsServer());
        new ZDOMan();
        m_routedRpc.SetUID(ZDOMan.GetSessionID());
        if (!IsServer())
        {
            m_world = null;
            Connect();
            return;
        }
        WorldGenerator.Initialize(m_world);
        if (m_listenPort < 0) return;
        m_listener = new TcpListener(IPAddress.Loopback, m_listenPort);
        m_listener.Start();
        Debug.Log("ZNet: listening on " + m_listener.LocalEndpoint);
    }

    public void Start()
    {
        if (!m_worldLoaded && IsServer()) ServerLoadWorld();
    }

    public void Update()
    {
        m_netTime += Time.deltaTime;
        while (m_listener != null && m_listener.Pending())
        {
            ZNetPeer peer = new ZNetPeer(new ZSocketTcp(m_listener.AcceptTcpClient()), false);
            peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
            m_connecting.Add(peer);
        }
        foreach (ZNetPeer peer in m_connecting.ToArray())
        {
            peer.m_rpc.Update();
            if (!peer.m_socket.IsConnected() && m_connecting.Remove(peer) && !IsServer()) LoseServer();
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (peer.m_socket.IsConnected()) continue;
            Disconnect(peer);
            if (!IsServer()) LoseServer();
        }
        if (!IsServer() && m_peers.Count > 0) m_peers[0].m_rpc.Invoke("RefPos", GetReferencePosition());
        ZDOMan.instance?.Update(Time.deltaTime);
    }

    // Connects to the server (a refusal is kept in m_connectionError) and says who this client is.
    void Connect()
    {
        int colon = m_connectAddress.LastIndexOf(':');
        TcpClient client = new TcpClient();
        try
        {
            if (colon < 0 || !int.TryParse(m_connectAddress.Substring(colon + 1), out int port))
                throw new ArgumentException("the address needs HOST:PORT");
            if (!client.ConnectAsync(m_connectAddress.Substring(0, colon), port).Wait(10000))
                throw new TimeoutException("no answer within 10 s");
        }
        catch (Exception e)
        {
            client.Dispose();
            m_connectionError = "cannot connect to " + m_connectAddress + ": " + (e.GetBaseException().Message);
            Debug.LogError("ZNet: " + m_connectionError);
            return;
        }
        ZNetPeer server = new ZNetPeer(new ZSocketTcp(client), true);
        server.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        m_connecting.Add(server);
        ZPackage info = new ZPackage();
        info.Write(ZDOMan.GetSessionID());
        info.Write(Environment.UserName);
        info.Write(GetReferencePosition());
        server.m_rpc.Invoke("PeerInfo", info);
    }

    /// <summary>
    /// The handshake: the server takes the client's id, name and position and answers with its
    /// own id, the world and the time; then both ends add the other as a peer.
    /// </summary>
    void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_connecting.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        m_connecting.Remove(peer);
        peer.m_uid = pkg.ReadLong();
        if (IsServer())
        {
            peer.m_playerName = pkg.ReadString();
            peer.m_refPos = pkg.ReadVector3();
            ZPackage answer = new ZPackage();
            answer.Write(ZDOMan.GetSessionID());
            answer.Write(m_world.m_name);
            answer.Write(m_world.m_seedName);
            answer.Write(m_world.m_seed);
            answer.Write(m_netTime);
            rpc.Invoke("PeerInfo", answer);
            rpc.Register<Vector3>("RefPos", (_, pos) => peer.m_refPos = pos);
        }
        else
        {
            peer.m_playerName = "server";
            m_world = new World(pkg.ReadString(), pkg.ReadString(), "");
            m_world.m_seed = pkg.ReadInt();
            m_netTime = pkg.ReadDouble();
            WorldGenerator.Initialize(m_world);
            m_worldLoaded = true;
        }
        m_peers.Add(peer);
        m_routedRpc.AddPeer(peer);
        ZDOMan.instance.AddPeer(peer);
        Debug.Log("ZNet: connected to " + (IsServer() ? "client " + peer.m_playerName : "the server") + " at " + peer.m_socket.GetEndPointString());
    }

    void LoseServer()
    {
        m_lostServer = true;
        Debug.LogWarning("ZNet: the connection to the server is lost");
    }

    public static long GetUID() => ZDOMan.GetSessionID();

    public bool IsServer() => m_connectAddress == null;

    public bool IsDedicated() => IsServer() && m_dedicated;

    /// <summary>The port a listening server accepts clients on, else -1.</summary>
    public int GetListenPort() => m_listener != null ? ((IPEndPoint)m_listener.LocalEndpoint).Port : -1;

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

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        m_routedRpc.RemovePeer(peer);
        ZDOMan.instance?.RemovePeer(peer);
        peer.m_socket.Close();
        Debug.Log("ZNet: " + (IsServer() ? "client " + peer.m_playerName : "the server") + " disconnected");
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
        m_listener?.Stop();
        m_listener = null;
        foreach (ZNetPeer peer in m_connecting) peer.m_socket.Close();
        m_connecting.Clear();
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        ZNetScene.instance?.Shutdown();
        ZoneSystem.instance?.UnloadAllZones();
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance != this) return;
        m_listener?.Stop();
        if (m_saveThread != null && m_saveThread.IsAlive) m_saveThread.Join();
        ZDOMan.instance?.ShutDown();
        WorldGenerator.Deinitialize();
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        instance = null;
    }
}
