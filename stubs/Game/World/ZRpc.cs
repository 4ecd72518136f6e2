// Stand-in for Valheim's ZRpc (named remote calls over one peer connection); not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZRpc
{
    readonly ISocket m_socket;
    readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    public ZRpc(ISocket socket) { m_socket = socket; }

    public void Register<T>(string name, Action<ZRpc, T> f) =>
        m_functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, (T)ReadParameter(typeof(T), pkg));

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>Sends [method hash][parameters] to the other end.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        WriteParameters(pkg, parameters);
        SendPackage(pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendPackage(ZPackage pkg)
    {
        m_socket.Send(pkg);
    }

    /// <summary>Hands every received package to its registered handler; unknown methods are dropped.</summary>
    public void Update()
    {
        ZPackage pkg;
        // Every received package is treated as a method call here; the game's ZRpc also treats
        // hash 0 as a ping and tracks connection timeouts, which this Update does not do.
        while ((pkg = m_socket.Recv()) != null)
        {
            int hash = pkg.ReadInt();
            if (m_functions.TryGetValue(hash, out Action<ZRpc, ZPackage> handler)) handler(this, pkg);
        }
    }

    public static void WriteParameters(ZPackage pkg, object[] parameters)
    {
        if (parameters == null) return;
        foreach (object parameter in parameters) WriteParameter(pkg, parameter);
    }

    public static void WriteParameter(ZPackage pkg, object parameter)
    {
        switch (parameter)
        {
            case int v: pkg.Write(v); break;
            case uint v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case ulong v: pkg.Write(v); break;
            case short v: pkg.Write(v); break;
            case ushort v: pkg.Write(v); break;
            case byte v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case double v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case byte[] v: pkg.Write(v); break;
            case ZPackage v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            case Quaternion v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            case Vector2i v: pkg.Write(v); break;
            default: throw new ArgumentException("unsupported RPC parameter type " + (parameter?.GetType().Name ?? "null"));
        }
    }

    public static object ReadParameter(Type type, ZPackage pkg)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(ulong)) return pkg.ReadULong();
        if (type == typeof(short)) return pkg.ReadShort();
        if (type == typeof(ushort)) return pkg.ReadUShort();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(Vector2i)) return pkg.ReadVector2i();
        throw new ArgumentException("unsupported RPC parameter type " + type.Name);
    }
}
