// Stand-in for the game's ZRpc (named remote calls over one peer connection; also the argument (de)serialiser of RPCs).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZRpc : IDisposable
{
    public interface RpcMethodBase
    {
        void Invoke(ZRpc rpc, ZPackage pkg);
    }

    public class RpcMethod : RpcMethodBase
    {
        public delegate void Method(ZRpc RPC);
        private readonly Method m_action;
        public RpcMethod(Method action) { m_action = action; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Invoke(ZRpc rpc, ZPackage pkg) => m_action(rpc);
    }

    private class RpcMethod<T> : RpcMethodBase
    {
        private readonly Action<ZRpc, T> m_action;
        public RpcMethod(Action<ZRpc, T> action) { m_action = action; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Invoke(ZRpc rpc, ZPackage pkg) => m_action(rpc, (T)ReadParameter(typeof(T), pkg));
    }

    private class RpcMethod<T, U> : RpcMethodBase
    {
        private readonly Action<ZRpc, T, U> m_action;
        public RpcMethod(Action<ZRpc, T, U> action) { m_action = action; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Invoke(ZRpc rpc, ZPackage pkg)
        {
            T a = (T)ReadParameter(typeof(T), pkg);
            U b = (U)ReadParameter(typeof(U), pkg);
            m_action(rpc, a, b);
        }
    }

    public ISocket m_socket;
    public Dictionary<int, RpcMethodBase> m_functions = new Dictionary<int, RpcMethodBase>();
    public ZPackage m_pkg = new ZPackage();
    public float m_timeSinceLastPing;
    public int m_sentPackages;
    public int m_sentData;
    public int m_recvPackages;
    public int m_recvData;

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public void Dispose()
    {
        m_socket?.Dispose();
    }

    public ISocket GetSocket() => m_socket;

    public bool IsConnected() => m_socket != null && m_socket.IsConnected();

    public void Register(string name, RpcMethod.Method f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = new RpcMethod<T>(f);

    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name.GetStableHashCode()] = new RpcMethod<T, U>(f);

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>Sends a call: the method hash, then the arguments, as one package on the socket.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Serialize(parameters, ref pkg);
        m_sentPackages++;
        m_sentData += pkg.Size();
        m_socket.Send(pkg);
    }

    /// <summary>Reads what arrived on the socket and runs the registered handlers.</summary>
    public bool Update(float dt)
    {
        if (m_socket == null || !m_socket.IsConnected()) return false;
        for (ZPackage pkg = m_socket.Recv(); pkg != null; pkg = m_socket.Recv())
        {
            m_recvPackages++;
            m_recvData += pkg.Size();
            HandlePackage(pkg);
        }
        return true;
    }

    public void HandlePackage(ZPackage package)
    {
        int hash = package.ReadInt();
        if (m_functions.TryGetValue(hash, out RpcMethodBase m)) m.Invoke(this, package);
    }

    // ---- arguments

    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        if (parameters == null) return;
        foreach (object p in parameters) WriteParameter(pkg, p);
    }

    internal static void WriteParameter(ZPackage pkg, object p)
    {
        switch (p)
        {
            case int v: pkg.Write(v); break;
            case uint v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case ulong v: pkg.Write(v); break;
            case short v: pkg.Write(v); break;
            case ushort v: pkg.Write(v); break;
            case byte v: pkg.Write(v); break;
            case sbyte v: pkg.Write(v); break;
            case char v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case double v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case ZPackage v: pkg.Write(v); break;
            case byte[] v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            case Vector2i v: pkg.Write(v); break;
            case Quaternion v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            case List<string> v:
                pkg.Write(v.Count);
                foreach (string s in v) pkg.Write(s);
                break;
            case null: throw new ArgumentNullException(nameof(p), "an RPC argument is null");
            default:
                MethodInfo serialize = p.GetType().GetMethod("Serialize", new[] { typeof(ZPackage) });
                if (serialize == null) throw new ArgumentException("an RPC argument of type " + p.GetType() + " cannot be sent");
                serialize.Invoke(p, new object[] { pkg });
                break;
        }
    }

    internal static object ReadParameter(Type t, ZPackage pkg)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(ulong)) return pkg.ReadULong();
        if (t == typeof(short)) return pkg.ReadShort();
        if (t == typeof(ushort)) return pkg.ReadUShort();
        if (t == typeof(byte)) return pkg.ReadByte();
        if (t == typeof(sbyte)) return pkg.ReadSByte();
        if (t == typeof(char)) return pkg.ReadChar();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Vector2i)) return pkg.ReadVector2i();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t == typeof(List<string>))
        {
            int n = pkg.ReadInt();
            var list = new List<string>(n);
            for (int i = 0; i < n; i++) list.Add(pkg.ReadString());
            return list;
        }
        object o = Activator.CreateInstance(t);
        MethodInfo deserialize = t.GetMethod("Deserialize", new[] { typeof(ZPackage) });
        if (deserialize == null) throw new ArgumentException("an RPC argument of type " + t + " cannot be read");
        deserialize.Invoke(o, new object[] { pkg });
        return o;
    }

    /// <summary>Reads the arguments of a handler whose first parameter (the sender or the rpc) is filled by the caller.</summary>
    public static void Deserialize(ParameterInfo[] paramInfo, ZPackage pkg, ref List<object> parameters)
    {
        for (int i = 1; i < paramInfo.Length; i++) parameters.Add(ReadParameter(paramInfo[i].ParameterType, pkg));
    }
}
