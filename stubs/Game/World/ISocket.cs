// Stand-in for Valheim's ISocket (a peer connection) and its socket over TCP; not the game's code.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

public interface ISocket
{
    void Send(ZPackage pkg);
    ZPackage Recv();
    int GetSendQueueSize();
    bool IsConnected();
    string GetEndPointString();
    void Close();
}

/// <summary>
/// A connection over a TCP socket: each package goes as one frame, its length (int32) then its
/// bytes. A reader thread collects the frames that arrive and a writer thread sends the queued
/// ones, so the send queue is the bytes not yet written to the socket.
/// </summary>
public class ZSocketTcp : ISocket
{
    readonly TcpClient m_client;
    readonly NetworkStream m_stream;
    readonly string m_endPoint;
    readonly ConcurrentQueue<byte[]> m_received = new ConcurrentQueue<byte[]>();
    readonly BlockingCollection<byte[]> m_outbox = new BlockingCollection<byte[]>();
    int m_queuedBytes;
    volatile bool m_connected = true;

    public ZSocketTcp(TcpClient client)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        m_endPoint = client.Client.RemoteEndPoint?.ToString() ?? "";
        new Thread(ReadLoop) { IsBackground = true, Name = "ZSocketTcp read " + m_endPoint }.Start();
        new Thread(WriteLoop) { IsBackground = true, Name = "ZSocketTcp write " + m_endPoint }.Start();
    }

    public void Send(ZPackage pkg)
    {
        if (!m_connected) return;
        byte[] bytes = pkg.GetArray();
        Interlocked.Add(ref m_queuedBytes, bytes.Length);
        try { m_outbox.Add(bytes); }
        catch (InvalidOperationException) { }
    }

    public ZPackage Recv() => m_received.TryDequeue(out byte[] bytes) ? new ZPackage(bytes) : null;

    public int GetSendQueueSize() => Volatile.Read(ref m_queuedBytes);

    /// <summary>True until either end closes the connection; frames that arrived before stay readable.</summary>
    public bool IsConnected() => m_connected;

    public string GetEndPointString() => m_endPoint;

    public void Close()
    {
        m_connected = false;
        m_outbox.CompleteAdding();
    }

    void ReadLoop()
    {
        try
        {
            var reader = new BinaryReader(m_stream);
            while (m_connected)
            {
                int length = reader.ReadInt32();
                m_received.Enqueue(reader.ReadBytes(length));
            }
        }
        catch (Exception) { }
        m_connected = false;
        m_outbox.CompleteAdding();
    }

    // Writes the queued frames in order; once closed, the rest of the queue goes out before the
    // socket is shut.
    void WriteLoop()
    {
        try
        {
            foreach (byte[] bytes in m_outbox.GetConsumingEnumerable())
            {
                m_stream.Write(BitConverter.GetBytes(bytes.Length));
                m_stream.Write(bytes);
                Interlocked.Add(ref m_queuedBytes, -bytes.Length);
            }
        }
        catch (Exception) { }
        m_connected = false;
        m_client.Close();
    }
}
