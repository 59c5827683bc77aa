// Stand-in for the game's ZRoutedRpc (named calls routed by peer id: to one peer, to the server, or to everybody).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

public class ZRoutedRpc
{
    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    /// <summary>A registered handler: reads its typed arguments from the package and calls the delegate with the sender first.</summary>
    public class RoutedMethod : RoutedMethodBase
    {
        private readonly Delegate m_action;
        private readonly ParameterInfo[] m_parameters;

        public RoutedMethod(Delegate action)
        {
            m_action = action;
            m_parameters = action.Method.GetParameters();
        }

        public void Invoke(long rpc, ZPackage pkg)
        {
            var args = new List<object> { rpc };
            ZRpc.Deserialize(m_parameters, pkg, ref args);
            try
            {
                m_action.DynamicInvoke(args.ToArray());
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    public interface RoutedMethodBase
    {
        void Invoke(long rpc, ZPackage pkg);
    }

    public static ZRoutedRpc instance;
    public static long Everybody = 0L;

    public Action<long> m_onNewPeer;
    public int m_rpcMsgID = 1;
    public bool m_server;
    public long m_id;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    public ZRoutedRpc(bool server)
    {
        instance = this;
        m_server = server;
    }

    public void SetUID(long uid) => m_id = uid;

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc?.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
        m_onNewPeer?.Invoke(peer.m_uid);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers) if (peer.m_uid == uid) return peer;
        return null;
    }

    /// <summary>The server's id: our own when this process is the server.</summary>
    public long GetServerPeerID()
    {
        if (m_server) return m_id;
        ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        return server != null ? server.m_uid : 0L;
    }

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => Add(name, f);
    public void Register<T, U, V, B, K, M>(string name, Action<long, T, U, V, B, K, M> f) => Add(name, f);

    private readonly Dictionary<int, string> m_names = new Dictionary<int, string>();

    private void Add(string name, Delegate f)
    {
        m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
        m_names[name.GetStableHashCode()] = name;
    }

    private string NameOf(int hash) => m_names.TryGetValue(hash, out string name) ? name : hash.ToString();

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>To the server (a client) or to everybody (the server).</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
        => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        RoutedRPCData data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode()
        };
        ZPackage parameters1 = data.m_parameters;
        ZRpc.Serialize(parameters, ref parameters1);
        data.m_parameters.SetPos(0);
        if (targetPeerID == Everybody || targetPeerID != m_id)
        {
            if (m_server) RouteRPC(data);
            else
            {
                ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                if (server != null && server.m_rpc != null)
                {
                    ZPackage pkg = new ZPackage();
                    data.Serialize(pkg);
                    server.m_rpc.Invoke("RoutedRPC", pkg);
                }
            }
        }
        if (targetPeerID == Everybody || targetPeerID == m_id)
        {
            HandleRoutedRPC(data);
        }
    }

    /// <summary>Passes a call on to the connected peers it is for (the server relays).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RouteRPC(RoutedRPCData rpcData)
    {
        ZPackage pkg = null;
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_uid == rpcData.m_senderPeerID || !peer.IsReady()) continue;
            if (rpcData.m_targetPeerID != Everybody && rpcData.m_targetPeerID != peer.m_uid) continue;
            if (pkg == null) { pkg = new ZPackage(); rpcData.Serialize(pkg); }
            peer.m_rpc?.Invoke("RoutedRPC", pkg);
        }
    }

    /// <summary>A routed call that arrived from a peer connection.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
        if (m_server && data.m_targetPeerID != m_id) RouteRPC(data);
    }

    public void HandleRoutedRPC(RoutedRPCData data)
    {
        data.m_parameters.SetPos(0);
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out RoutedMethodBase m))
            {
                // A handler's failure stays with the receiver, as over a real connection.
                try { m.Invoke(data.m_senderPeerID, data.m_parameters); }
                catch (Exception e) { ZLog.LogError("Routed RPC " + NameOf(data.m_methodHash) + " failed: " + e); }
            }
            return;
        }
        ZDO zdo = ZDOMan.instance?.GetZDO(data.m_targetZDO);
        if (zdo == null) return;
        ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view == null) return;
        try { view.HandleRoutedRPC(data); }
        catch (Exception e) { ZLog.LogError("Routed RPC " + data.m_methodHash + " on " + data.m_targetZDO + " failed: " + e); }
    }
}
