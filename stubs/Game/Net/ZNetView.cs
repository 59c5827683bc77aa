// Stand-in for the game's ZNetView (ties a GameObject to its ZDO; per-object RPCs).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public static long Everybody = 0L;
    public static bool m_forceDisableInit;
    public static ZDO m_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    public ZDO m_zdo;
    public Dictionary<int, ZRoutedRpc.RoutedMethodBase> m_functions = new Dictionary<int, ZRoutedRpc.RoutedMethodBase>();
    public bool m_ghost;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            if (m_zdo.Type != m_type && m_zdo.IsOwner()) m_zdo.SetType(m_type);
            if (m_zdo.Distant != m_distant && m_zdo.IsOwner()) m_zdo.Distant = m_distant;
            if (m_syncInitialScale)
            {
                Vector3 scale = m_zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
                if (scale != Vector3.zero) transform.localScale = scale;
            }
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        }
        m_zdo.Created = true;
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public ZDO GetZDO() => m_zdo;

    // An object placed or spawned through cheats carries cheated = 2 in its ZDO.
    public static bool IsCheated(ZDO zdo) => zdo.GetInt(ZDOVars.s_cheated, 0) == 2;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public void ResetZDO() => m_zdo = null;

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public bool HasOwner() => IsValid() && m_zdo.HasOwner();

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void SetPersistent(bool persistent) => m_zdo.Persistent = persistent;

    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        if (IsValid() && m_syncInitialScale && IsOwner()) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
    }

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => Add(name, f);

    private void Add(string name, Delegate f) => m_functions[name.GetStableHashCode()] = new ZRoutedRpc.RoutedMethod(f);

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>To the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData rpcData)
    {
        if (m_functions.TryGetValue(rpcData.m_methodHash, out ZRoutedRpc.RoutedMethodBase m))
            m.Invoke(rpcData.m_senderPeerID, rpcData.m_parameters);
    }
}
