// Stand-in for the game's ZDOMan (the registry of networked objects: create, find by id/sector/prefab, destroy, save).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDOMan
{
    /// <summary>One remote peer's view of the objects (what it was sent).</summary>
    public class ZDOPeer
    {
        public struct PeerZDOInfo
        {
            public uint m_dataRevision;
            public ushort m_ownerRevision;
            public float m_syncTime;

            public PeerZDOInfo(uint dataRevision, ushort ownerRevision, float syncTime)
            {
                m_dataRevision = dataRevision;
                m_ownerRevision = ownerRevision;
                m_syncTime = syncTime;
            }
        }

        public ZNetPeer m_peer;
        public Dictionary<ZDOID, PeerZDOInfo> m_zdos = new Dictionary<ZDOID, PeerZDOInfo>();
        public HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();
        public HashSet<ZDOID> m_invalidSector = new HashSet<ZDOID>();
        public int m_sendIndex;

        public void ZDOSectorInvalidated(ZDO zdo)
        {
            if (zdo.GetOwner() == m_peer.m_uid) return;
            if (m_zdos.ContainsKey(zdo.m_uid) && !ZNetScene.InActiveArea(zdo.GetSector(), m_peer.GetRefPos()))
            {
                m_invalidSector.Add(zdo.m_uid);
                m_zdos.Remove(zdo.m_uid);
            }
        }

        public void ForceSendZDO(ZDOID id) => m_forceSend.Add(id);

        public bool ShouldSend(ZDO zdo)
        {
            if (!m_zdos.TryGetValue(zdo.m_uid, out var info)) return true;
            return zdo.OwnerRevision > info.m_ownerRevision || zdo.DataRevision > info.m_dataRevision;
        }
    }

    /// <summary>What one world save writes (taken on the main thread, written by the save thread).</summary>
    public class SaveData
    {
        public long m_sessionID;
        public uint m_nextUid = 1u;
        public List<ZDO> m_zdos = new List<ZDO>();
        public List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> m_objectsByChunk = new List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>>();
        public List<ZDOID> m_deadZDOs = new List<ZDOID>();
        public int m_numFiles;
        public int m_dirtyFiles;
    }

    public enum SaveState
    {
        NotSaving,
        Saving
    }

    public const int c_width = 512;
    public const int c_halfWidth = 256;
    public const float c_zoneSize = 64f;

    public static ZDOMan instance;
    private static long s_sessionID;

    public Action<ZDO> m_onZDODestroyed;

    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public List<ZDO>[] m_objectsBySector;
    public Dictionary<Vector2s, List<ZDO>> m_objectsByOutsideSector = new Dictionary<Vector2s, List<ZDO>>();
    public Dictionary<ZDOID, long> m_deadZDOs = new Dictionary<ZDOID, long>();
    public List<ZDOID> m_destroySendList = new List<ZDOID>();
    public HashSet<ZDOID> m_clientChangeQueue = new HashSet<ZDOID>();
    public List<ZDOPeer> m_peers = new List<ZDOPeer>();
    public Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_portalObjects = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();
    public HashSet<ZoneSystem.ChunkIndex>[] m_dirtyChunks = new HashSet<ZoneSystem.ChunkIndex>[2];
    public bool[] m_dirtyPortalObjects = new bool[2];
    public ChunkSaveMapping m_chunkSaveMapping = new ChunkSaveMapping();
    public SaveData m_saveData;
    public SaveData m_endSave;
    public SaveState m_currentSaveState;
    public List<ZDO> m_tempSectorObjects = new List<ZDO>();
    public List<ZDO> m_tempNearObjects = new List<ZDO>();
    public List<ZDOID> m_tempRemoveList = new List<ZDOID>();
    public uint m_nextUid = 1u;
    public int m_width;
    public int m_halfWidth;
    public float m_sendTimer;
    public float m_releaseZDOTimer;
    public int m_zdosSent;
    public int m_zdosRecv;
    public int m_zdosSentLastSec;
    public int m_zdosRecvLastSec;
    public float m_statTimer;

    public ZDOMan(int width)
    {
        instance = this;
        m_width = width;
        m_halfWidth = width / 2;
        m_objectsBySector = new List<ZDO>[width * width + 1];
        for (int i = 0; i < m_dirtyChunks.Length; i++) m_dirtyChunks[i] = new HashSet<ZoneSystem.ChunkIndex>();
        ZDOExtraData.Init();
        s_sessionID = ZNet.GetUID();
        ZRoutedRpc.instance?.Register<ZPackage>("DestroyZDO", RPC_DestroyZDO);
    }

    public void ShutDown()
    {
        if (!ZNet.instance || !ZNet.instance.IsServer()) FlushClientObjects();
        m_objectsByID.Clear();
        m_objectsByOutsideSector.Clear();
        for (int i = 0; i < m_objectsBySector.Length; i++) m_objectsBySector[i] = null;
        m_peers.Clear();
        ZDOExtraData.Reset();
        if (instance == this) instance = null;
    }

    public void FlushClientObjects() => SendAllZDOs(null);

    public static long GetSessionID() => s_sessionID;

    // ---- zone maths (64 m zones; a 512 x 512 array of sectors centred on zone 0,0, after an unused slot 0)

    internal static Vector2s GetZone(Vector3 point)
        => new Vector2s(Mathf.FloorToInt((point.x + c_zoneSize / 2f) / c_zoneSize), Mathf.FloorToInt((point.z + c_zoneSize / 2f) / c_zoneSize));

    internal static ZoneSystem.SectorIndex SectorIndexOf(Vector2s sector) => ZoneSystem.SectorToIndex(sector);

    // The plug-in reads m_objectsBySector at ZoneSystem's index (0 outside the world, each sector one past that).
    public int SectorToIndex(Vector2s s)
    {
        uint index = ZoneSystem.SectorToIndex(s).Sector;
        return index == 0 ? -1 : (int)index;
    }

    // ---- create, find, destroy

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        long sessionID = GetSessionID();
        ZDOID id = new ZDOID(sessionID, m_nextUid++);
        while (GetZDO(id) != null) id = new ZDOID(sessionID, m_nextUid++);
        return CreateNewZDO(id, position, prefabHash);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0)
    {
        ZDO zdo = new ZDO(uid, position);
        zdo.SetOwnerInternal(GetSessionID());
        zdo.m_prefab = prefabHash;
        m_objectsByID[uid] = zdo;
        AddToSector(zdo, zdo.GetSector());
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id == ZDOID.None) return null;
        return m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    }

    public int NrOfObjects() => m_objectsByID.Count;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToSector(ZDO zdo, Vector2s sector)
    {
        int num = SectorToIndex(sector);
        List<ZDO> list;
        if (num >= 0)
        {
            list = m_objectsBySector[num];
            if (list == null) m_objectsBySector[num] = list = new List<ZDO>();
        }
        else if (!m_objectsByOutsideSector.TryGetValue(sector, out list))
        {
            m_objectsByOutsideSector[sector] = list = new List<ZDO>();
        }
        if (!list.Contains(zdo)) list.Add(zdo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitialAddToSector(ZDO zdo) => AddToSector(zdo, zdo.GetSector());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveFromSector(ZDO zdo, Vector2s sector)
    {
        int num = SectorToIndex(sector);
        if (num >= 0)
        {
            m_objectsBySector[num]?.Remove(zdo);
        }
        else if (m_objectsByOutsideSector.TryGetValue(sector, out var list))
        {
            list.Remove(zdo);
            if (list.Count == 0) m_objectsByOutsideSector.Remove(sector);
        }
    }

    public void ZDOSectorInvalidated(ZDO zdo)
    {
        foreach (ZDOPeer peer in m_peers) peer.ZDOSectorInvalidated(zdo);
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        m_destroySendList.Add(zdo.m_uid);
        HandleDestroyedZDO(zdo.m_uid);
    }

    public void SendDestroyed()
    {
        if (m_destroySendList.Count == 0) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(m_destroySendList.Count);
        foreach (ZDOID id in m_destroySendList) pkg.Write(id);
        m_destroySendList.Clear();
        ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "DestroyZDO", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_DestroyZDO(long sender, ZPackage pkg)
    {
        int num = pkg.ReadInt();
        for (int i = 0; i < num; i++) HandleDestroyedZDO(pkg.ReadZDOID());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid)
    {
        if (uid.UserID == GetSessionID() && uid.ID >= m_nextUid) m_nextUid = uid.ID + 1u;
        ZDO zdo = GetZDO(uid);
        if (zdo == null) return;
        m_onZDODestroyed?.Invoke(zdo);
        RemoveFromSector(zdo, zdo.GetSector());
        m_objectsByID.Remove(zdo.m_uid);
        foreach (ZDOPeer peer in m_peers) peer.m_zdos.Remove(uid);
        ZDOExtraData.Release(uid);
        m_deadZDOs[uid] = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.UtcNow.Ticks;
        zdo.m_valid = false;
    }

    // ---- listing

    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int near = distance.NearSimulationDistance;
        AddSectorObjects(sector, sectorObjects);
        for (int r = 1; r <= near; r++)
        {
            for (int x = sector.x - r; x <= sector.x + r; x++)
            {
                AddSectorObjects(new Vector2s(x, sector.y - r), sectorObjects);
                AddSectorObjects(new Vector2s(x, sector.y + r), sectorObjects);
            }
            for (int y = sector.y - r + 1; y <= sector.y + r - 1; y++)
            {
                AddSectorObjects(new Vector2s(sector.x - r, y), sectorObjects);
                AddSectorObjects(new Vector2s(sector.x + r, y), sectorObjects);
            }
        }
        List<ZDO> objects = distantSectorObjects ?? sectorObjects;
        int total = distance.TotalSimulationDistance;
        for (int r = near + 1; r <= total; r++)
        {
            for (int x = sector.x - r; x <= sector.x + r; x++)
            {
                AddDistantSectorObjects(new Vector2s(x, sector.y - r), objects);
                AddDistantSectorObjects(new Vector2s(x, sector.y + r), objects);
            }
            for (int y = sector.y - r + 1; y <= sector.y + r - 1; y++)
            {
                AddDistantSectorObjects(new Vector2s(sector.x - r, y), objects);
                AddDistantSectorObjects(new Vector2s(sector.x + r, y), objects);
            }
        }
    }

    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
        => FindSectorObjects(new Vector2s(sector), distance, sectorObjects, distantSectorObjects);

    private List<ZDO> SectorList(Vector2s sector)
    {
        int num = SectorToIndex(sector);
        if (num >= 0) return m_objectsBySector[num];
        return m_objectsByOutsideSector.TryGetValue(sector, out var list) ? list : null;
    }

    private void AddSectorObjects(Vector2s sector, List<ZDO> objects)
    {
        List<ZDO> list = SectorList(sector);
        if (list != null) objects.AddRange(list);
    }

    private void AddDistantSectorObjects(Vector2s sector, List<ZDO> objects)
    {
        List<ZDO> list = SectorList(sector);
        if (list == null) return;
        foreach (ZDO zdo in list) if (zdo.Distant) objects.Add(zdo);
    }

    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
        => AddSectorObjects(sector, objects);

    public void FindDistantObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
        => AddDistantSectorObjects(sector, objects);

    /// <summary>Adds the objects of one prefab, a slice of sectors per call; true once every sector was seen.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        const int slice = 4096;
        int end = Math.Min(index + slice, m_objectsBySector.Length);
        for (; index < end; index++)
        {
            List<ZDO> list = m_objectsBySector[index];
            if (list == null) continue;
            foreach (ZDO zdo in list) if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        }
        if (index < m_objectsBySector.Length) return false;
        if (index == m_objectsBySector.Length)
        {
            foreach (List<ZDO> list in m_objectsByOutsideSector.Values)
                foreach (ZDO zdo in list) if (zdo.GetPrefab() == hash) zdos.Add(zdo);
            index++;
        }
        return true;
    }

    public List<ZDO> GetPortalList()
    {
        var result = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.GetConnectionType() == ZDOExtraData.ConnectionType.Portal
                || Game.instance != null && Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab())) result.Add(zdo);
        foreach (List<ZDO> list in m_portalObjects.Values)
            foreach (ZDO zdo in list) if (!result.Contains(zdo)) result.Add(zdo);
        return result;
    }

    // ---- peers and sending

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPeer(ZNetPeer netPeer)
    {
        m_peers.Add(new ZDOPeer { m_peer = netPeer });
        netPeer.m_rpc?.Register<ZPackage>("ZDOData", RPC_ZDOData);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePeer(ZNetPeer netPeer)
    {
        ZDOPeer peer = FindPeer(netPeer);
        if (peer != null) m_peers.Remove(peer);
    }

    private ZDOPeer FindPeer(ZNetPeer netPeer)
    {
        foreach (ZDOPeer peer in m_peers) if (peer.m_peer == netPeer) return peer;
        return null;
    }

    private ZDOPeer FindPeer(long uid)
    {
        foreach (ZDOPeer peer in m_peers) if (peer.m_peer.m_uid == uid) return peer;
        return null;
    }

    public void ForceSendZDO(ZDOID id)
    {
        foreach (ZDOPeer peer in m_peers) peer.ForceSendZDO(id);
    }

    public void ForceSendZDO(long peerID, ZDOID id)
    {
        FindPeer(peerID)?.ForceSendZDO(id);
    }

    public void ClientChanged(ZDOID id) => m_clientChangeQueue.Add(id);

    public int GetClientChangeQueue() => m_clientChangeQueue.Count;

    public int GetSentZDOs() => m_zdosSentLastSec;

    public int GetRecvZDOs() => m_zdosRecvLastSec;

    public void GetAverageStats(out float sentZdos, out float recvZdos)
    {
        sentZdos = m_zdosSentLastSec;
        recvZdos = m_zdosRecvLastSec;
    }

    public void SetDirtySector(ZDO zdo) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt)
    {
        if (ZNet.instance != null && ZNet.instance.IsServer()) ReleaseZDOS(dt);
        SendZDOToPeers2(dt);
        SendDestroyed();
        m_statTimer += dt;
        if (m_statTimer >= 1f)
        {
            m_statTimer = 0f;
            m_zdosSentLastSec = m_zdosSent;
            m_zdosRecvLastSec = m_zdosRecv;
            m_zdosSent = 0;
            m_zdosRecv = 0;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendZDOToPeers2(float dt)
    {
        m_sendTimer += dt;
        if (m_sendTimer < 0.05f) return;
        m_sendTimer = 0f;
        foreach (ZDOPeer peer in m_peers) SendZDOs(peer, false);
        m_clientChangeQueue.Clear();
    }

    public void SendAllZDOs(ZDOPeer peer)
    {
        if (peer == null) { foreach (ZDOPeer p in m_peers) SendZDOs(p, true); }
        else SendZDOs(peer, true);
    }

    /// <summary>Builds the peer's list of objects to send and sends them over its ZRpc.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SendZDOs(ZDOPeer peer, bool flush)
    {
        if (peer?.m_peer?.m_rpc == null) return false;
        // A peer whose send queue holds more than 10240 bytes gets nothing this time.
        int queued = peer.m_peer.m_socket != null ? peer.m_peer.m_socket.GetSendQueueSize() : 0;
        if (!flush && queued > 10240) return false;
        var toSync = new List<ZDO>();
        CreateSyncList(peer, toSync);
        if (toSync.Count == 0) return false;
        // The package takes objects until it fills the room the queue has left.
        int room = 10240 - queued;
        var datas = new List<ZPackage>();
        int size = 0;
        foreach (ZDO zdo in toSync)
        {
            ZPackage data = new ZPackage();
            zdo.Serialize(data);
            size += data.Size() + 40;
            if (!flush && datas.Count > 0 && size > room) break;
            datas.Add(data);
        }
        // The invalid-sector count and ids, then one record per object, ended by ZDOID.None.
        ZPackage pkg = new ZPackage();
        pkg.Write(peer.m_invalidSector.Count);
        foreach (ZDOID id in peer.m_invalidSector) pkg.Write(id);
        peer.m_invalidSector.Clear();
        float time = Time.time;
        for (int i = 0; i < datas.Count; i++)
        {
            ZDO zdo = toSync[i];
            peer.m_forceSend.Remove(zdo.m_uid);
            peer.m_zdos[zdo.m_uid] = new ZDOPeer.PeerZDOInfo(zdo.DataRevision, zdo.OwnerRevision, time);
            pkg.Write(zdo.m_uid);
            pkg.Write(zdo.OwnerRevision);
            pkg.Write(zdo.DataRevision);
            pkg.Write(zdo.GetOwner());
            pkg.Write(zdo.GetPosition());
            pkg.Write(datas[i]);
            m_zdosSent++;
        }
        pkg.Write(ZDOID.None);
        peer.m_peer.m_rpc.Invoke("ZDOData", pkg);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateSyncList(ZDOPeer peer, List<ZDO> toSync)
    {
        Vector3 refPos = peer.m_peer.GetRefPos();
        Vector2s zone = GetZone(refPos);
        m_tempSectorObjects.Clear();
        FindSectorObjects(zone, ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance() : new SimulationDistance(1), m_tempSectorObjects, null);
        foreach (ZDO zdo in m_tempSectorObjects)
            if (peer.ShouldSend(zdo) || peer.m_forceSend.Contains(zdo.m_uid)) toSync.Add(zdo);
        ServerSortSendZDOS(toSync, refPos, peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerSortSendZDOS(List<ZDO> objects, Vector3 refPos, ZDOPeer peer)
    {
        objects.Sort((a, b) => Vector3.Distance(a.GetPosition(), refPos).CompareTo(Vector3.Distance(b.GetPosition(), refPos)));
    }

    /// <summary>Applies objects another peer sent (the layout SendZDOs writes). A client drops its copy
    /// of the objects that left its area on the sender's side.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        int invalid = pkg.ReadInt();
        for (int i = 0; i < invalid; i++)
        {
            ZDO gone = GetZDO(pkg.ReadZDOID());
            if (gone == null || gone.IsOwner() || ZNet.instance == null || ZNet.instance.IsServer()) continue;
            RemoveFromSector(gone, gone.GetSector());
            m_objectsByID.Remove(gone.m_uid);
            gone.m_valid = false;
        }
        ZDOPeer from = null;
        foreach (ZDOPeer p in m_peers) if (p.m_peer.m_rpc == rpc) from = p;
        while (true)
        {
            ZDOID id = pkg.ReadZDOID();
            if (id.IsNone()) break;
            ushort ownerRevision = pkg.ReadUShort();
            uint dataRevision = pkg.ReadUInt();
            long owner = pkg.ReadLong();
            Vector3 position = pkg.ReadVector3();
            ZPackage data = pkg.ReadPackage();
            m_zdosRecv++;
            if (m_deadZDOs.ContainsKey(id)) continue;
            ZDO zdo = GetZDO(id) ?? CreateNewZDO(id, position);
            // An older copy (the plug-in's compressed packages can arrive after a later plain one) is not applied.
            if (ownerRevision < zdo.OwnerRevision || ownerRevision == zdo.OwnerRevision && dataRevision < zdo.DataRevision) continue;
            zdo.SetOwnerInternal(owner);
            zdo.OwnerRevision = ownerRevision;
            zdo.DataRevision = dataRevision;
            zdo.Deserialize(data);
            // The sender has this revision: it is not sent back.
            if (from != null) from.m_zdos[id] = new ZDOPeer.PeerZDOInfo(dataRevision, ownerRevision, Time.time);
        }
    }

    // ---- ownership hand-over (server)

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseZDOS(float dt)
    {
        m_releaseZDOTimer += dt;
        if (m_releaseZDOTimer < 2f) return;
        m_releaseZDOTimer = 0f;
        if (ZNet.instance == null) return;
        if (!ZNet.instance.IsDedicated()) ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), GetSessionID());
        foreach (ZNetPeer peer in ZNet.instance.GetPeers()) ReleaseNearbyZDOS(peer.GetRefPos(), peer.m_uid);
    }

    /// <summary>Objects near a peer with no live owner go to that peer; objects it owns outside its area are let go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        Vector2s zone = GetZone(refPosition);
        m_tempNearObjects.Clear();
        SimulationDistance distance = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance() : new SimulationDistance(1);
        FindSectorObjects(zone, distance, m_tempNearObjects, null);
        foreach (ZDO zdo in m_tempNearObjects)
        {
            if (!zdo.Persistent) continue;
            if (zdo.GetOwner() == uid)
            {
                if (!ZNetScene.InActiveArea(zdo.GetSector(), zone)) zdo.SetOwner(0L);
            }
            else if ((!zdo.HasOwner() || !IsInPeerActiveArea(zdo.GetSector(), zdo.GetOwner())) && ZNetScene.InActiveArea(zdo.GetSector(), zone))
            {
                zdo.SetOwner(uid);
            }
        }
    }

    private bool IsInPeerActiveArea(Vector2s sector, long uid)
    {
        if (uid == GetSessionID()) return ZNet.instance != null && !ZNet.instance.IsDedicated() && ZNetScene.InActiveArea(sector, GetZone(ZNet.instance.GetReferencePosition()));
        ZNetPeer peer = ZNet.instance?.GetPeer(uid);
        return peer != null && ZNetScene.InActiveArea(sector, GetZone(peer.GetRefPos()));
    }

    // ---- save and load

    /// <summary>Copies the objects (and, through ZDOExtraData, their values) for the save thread.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareSave()
    {
        var save = new SaveData { m_sessionID = GetSessionID(), m_nextUid = m_nextUid };
        foreach (ZDO zdo in m_objectsByID.Values) if (zdo.Persistent) save.m_zdos.Add(zdo.Clone());
        save.m_objectsByChunk = OneChunk(save.m_zdos);
        save.m_deadZDOs.AddRange(m_deadZDOs.Keys);
        save.m_numFiles = save.m_dirtyFiles = 1;
        ZDOExtraData.PrepareSave();
        m_saveData = save;
    }

    public List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> GetSaveClonePerChunk()
    {
        var zdos = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values) if (zdo.Persistent) zdos.Add(zdo.Clone());
        return OneChunk(zdos);
    }

    private static List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> OneChunk(List<ZDO> zdos)
        => new List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> { new Tuple<ZoneSystem.ChunkIndex, List<ZDO>>(default, zdos) };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginSave()
    {
        m_currentSaveState = SaveState.Saving;
    }

    /// <summary>Decides which chunks of one size (zones x zones cells, object counts in count) are
    /// written as they are and which go into the next coarser size (smallerCount). This stand-in
    /// writes one file (SaveAsync), so it keeps every chunk at its size and moves none.</summary>
    public void DecideChunkSize(uint zones, byte level, ref int[] count, ref int[] smallerCount) { }

    /// <summary>Writes the copies taken by PrepareSave (called on the save thread).</summary>
    public void SaveAsync(BinaryWriter writer)
    {
        SaveData save = m_saveData;
        if (save == null) { writer.Write(0L); writer.Write(1u); writer.Write(0); writer.Write(0); return; }
        writer.Write(save.m_sessionID);
        writer.Write(save.m_nextUid);
        var zdos = new List<ZDO>();
        foreach (var chunk in save.m_objectsByChunk) zdos.AddRange(chunk.Item2);
        ZPackage pkg = new ZPackage();
        writer.Write(zdos.Count);
        foreach (ZDO zdo in zdos)
        {
            pkg.Clear();
            zdo.Save(pkg);
            byte[] array = pkg.GetArray();
            writer.Write(array.Length);
            writer.Write(array);
        }
        writer.Write(save.m_deadZDOs.Count);
        foreach (ZDOID id in save.m_deadZDOs) { writer.Write(id.UserID); writer.Write(id.ID); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SaveChunks() => m_saveData != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeleteOldChunks() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeleteCurrentChunksAndRevert() { }

    public void EndSave(bool success)
    {
        m_endSave = null;
        m_saveData = null;
        m_currentSaveState = SaveState.NotSaving;
        ZDOExtraData.ClearSave();
    }

    /// <summary>Reads a world file written by SaveAsync.</summary>
    public void Load(BinaryReader reader, int version)
    {
        reader.ReadInt64();
        uint nextUid = reader.ReadUInt32();
        int num = reader.ReadInt32();
        for (int i = 0; i < num; i++)
        {
            int len = reader.ReadInt32();
            ZPackage pkg = new ZPackage(reader.ReadBytes(len));
            ZDO zdo = new ZDO();
            zdo.Load(pkg, version);
            m_objectsByID[zdo.m_uid] = zdo;
            AddToSector(zdo, zdo.GetSector());
            if (zdo.m_uid.UserID == GetSessionID() && zdo.m_uid.ID >= m_nextUid) m_nextUid = zdo.m_uid.ID + 1u;
        }
        int dead = reader.ReadInt32();
        for (int i = 0; i < dead; i++) m_deadZDOs[new ZDOID(reader.ReadInt64(), reader.ReadUInt32())] = 0L;
        if (nextUid > m_nextUid) m_nextUid = nextUid;
    }
}
