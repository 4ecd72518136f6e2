// Stand-in for Valheim's ZNetPeer (a connected peer: its socket, RPC channel and identity); not the game's code.
using UnityEngine;

public class ZNetPeer
{
    public ISocket m_socket;
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public bool m_server;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }
}
