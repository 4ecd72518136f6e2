// Stand-in for Valheim's ISocket (a peer connection), with an in-process socket pair; not the game's code.
using System.Collections.Generic;

public interface ISocket
{
    void Send(ZPackage pkg);
    ZPackage Recv();
    int GetSendQueueSize();
    string GetEndPointString();
    void Close();
}

/// <summary>
/// One end of a connection inside this process: what it sends waits in the other end's queue until
/// that end receives it, so the send queue is the bytes the other end has not read yet.
/// </summary>
public class InProcessSocket : ISocket
{
    readonly Queue<byte[]> m_inbox = new Queue<byte[]>();
    readonly object m_lock = new object();
    InProcessSocket m_remote;
    readonly string m_name;
    bool m_connected = true;

    InProcessSocket(string name) { m_name = name; }

    public static void CreatePair(string firstName, string secondName, out InProcessSocket first, out InProcessSocket second)
    {
        first = new InProcessSocket(firstName);
        second = new InProcessSocket(secondName);
        first.m_remote = second;
        second.m_remote = first;
    }

    public void Send(ZPackage pkg)
    {
        if (!m_connected) return;
        byte[] bytes = pkg.GetArray();
        lock (m_remote.m_lock) m_remote.m_inbox.Enqueue(bytes);
    }

    public ZPackage Recv()
    {
        lock (m_lock)
        {
            return m_inbox.Count == 0 ? null : new ZPackage(m_inbox.Dequeue());
        }
    }

    public int GetSendQueueSize()
    {
        int size = 0;
        lock (m_remote.m_lock)
        {
            foreach (byte[] bytes in m_remote.m_inbox) size += bytes.Length;
        }
        return size;
    }

    public string GetEndPointString() => "inproc:" + m_remote.m_name;

    public void Close()
    {
        m_connected = false;
        m_remote.m_connected = false;
    }
}
