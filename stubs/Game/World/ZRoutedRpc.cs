// Stand-in for Valheim's ZRoutedRpc (named calls routed through the server to one peer or everybody); not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();
    readonly bool m_server;
    long m_id;
    int m_rpcMsgID = 1;

    public ZRoutedRpc(bool server)
    {
        instance = this;
        m_server = server;
    }

    public void SetUID(long uid) => m_id = uid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePeer(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        peer.m_rpc.Unregister("RoutedRPC");
    }

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, (T)ZRpc.ReadParameter(typeof(T), pkg));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (sender, pkg) =>
        {
            T t = (T)ZRpc.ReadParameter(typeof(T), pkg);
            f(sender, t, (U)ZRpc.ReadParameter(typeof(U), pkg));
        };

    /// <summary>
    /// Calls methodName on targetPeerID, or on everybody (this process included) for Everybody;
    /// the server passes calls on to its peers, a client sends them to the server.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZPackage args = new ZPackage();
        ZRpc.WriteParameters(args, parameters);
        ZPackage message = new ZPackage();
        // The message here is message id, sender, target peer, method hash and then the argument
        // package; the game's routed messages also carry a target ZDOID after the target peer, so
        // this byte layout does not match the game's.
        message.Write(m_rpcMsgID++);
        message.Write(m_id);
        message.Write(targetPeerID);
        message.Write(methodName.GetStableHashCode());
        message.Write(args);
        byte[] bytes = message.GetArray();

        if (m_server)
        {
            foreach (ZNetPeer peer in m_peers.ToArray())
                if (targetPeerID == Everybody || peer.m_uid == targetPeerID) peer.m_rpc.Invoke("RoutedRPC", new ZPackage(bytes));
        }
        else if (m_peers.Count > 0 && targetPeerID != m_id)
        {
            m_peers[0].m_rpc.Invoke("RoutedRPC", new ZPackage(bytes));
        }

        if (targetPeerID == Everybody || targetPeerID == m_id) Handle(m_id, methodName.GetStableHashCode(), args.GetArray());
    }

    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        byte[] bytes = pkg.GetArray();
        pkg.ReadInt();
        long sender = pkg.ReadLong();
        long target = pkg.ReadLong();
        int method = pkg.ReadInt();
        byte[] args = pkg.ReadByteArray();
        if (m_server && target != m_id)
        {
            foreach (ZNetPeer peer in m_peers.ToArray())
            {
                if (peer.m_rpc == rpc) continue;
                if (target == Everybody || peer.m_uid == target) peer.m_rpc.Invoke("RoutedRPC", new ZPackage(bytes));
            }
        }
        if (target == Everybody || target == m_id) Handle(sender, method, args);
    }

    void Handle(long sender, int method, byte[] args)
    {
        if (m_functions.TryGetValue(method, out Action<long, ZPackage> handler)) handler(sender, new ZPackage(args));
    }
}
