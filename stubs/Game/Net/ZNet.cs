// Stand-in for the game's ZNet (the network session: role, peers, world, time, saving and shutdown).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected,
        ErrorConnectFailed,
        ErrorPassword,
        ErrorAlreadyConnected,
        ErrorBanned,
        ErrorFull,
        ErrorPlatformExcluded,
        ErrorCrossplayPrivilege,
        ErrorKicked
    }

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public const int c_worldVersion = 1;

    public static ZNet instance;

    // Set before the component is added (SetServer / HostSetup).
    public static bool m_isServer = true;
    public static bool m_isDedicated;
    public static bool m_openServer;
    public static bool m_publicServer;
    public static string m_ServerName = "";
    public static string m_serverPassword = "";
    public static World m_world;
    public static string m_serverHost = "";
    public static int m_serverHostPort;
    public static OnlineBackendType m_onlineBackend = OnlineBackendType.CustomSocket;
    public static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    /// <summary>The port a server listens on for players who join (0: it does not listen).</summary>
    public static int m_hostPort;
    private static long s_uid;

    public ISocket m_hostSocket;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    public SyncedList m_adminList;
    public SyncedList m_bannedList;
    public SyncedList m_permittedList;
    public ZRoutedRpc m_routedRpc;
    public ZDOMan m_zdoMan;
    public Thread m_saveThread;
    public double m_netTime = 2040.0;
    public Vector3 m_referencePosition = Vector3.zero;
    public bool m_publicReferencePosition;
    public bool m_haveStoped;
    public float m_saveStartTime;
    public float SaveDoneTime;
    public float m_playerListTimer;
    public SimulationDistance m_simulationDistance = SimulationDistance.OriginalDistance;
    public SimulationDistance m_syncedSimulationDistance = SimulationDistance.OriginalDistance;
    /// <summary>A client's connection to its server while it is being made.</summary>
    public ZTcpSocket m_connectingSocket;
    public ZDOID m_sentCharacterID = ZDOID.None;
    public float m_refPosTimer;

    /// <summary>Glue for the host program (not a game API): the role and world of this process, called before the component is added.</summary>
    public static void HostSetup(bool isServer, bool isDedicated, string worldName)
    {
        m_isServer = isServer;
        m_isDedicated = isServer && isDedicated;
        m_world = isServer ? World.GetCreateWorld(string.IsNullOrEmpty(worldName) ? "Dedicated" : worldName, FileHelpers.FileSource.Local) : null;
        m_connectionStatus = isServer ? ConnectionStatus.Connected : ConnectionStatus.None;
    }

    public static World World => m_world;

    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        m_isServer = server;
        m_openServer = openServer;
        m_publicServer = publicServer;
        m_ServerName = serverName;
        m_serverPassword = password;
        m_world = world;
    }

    public static void SetServerHost(string host, int port, OnlineBackendType backend)
    {
        m_serverHost = host;
        m_serverHostPort = port;
        m_onlineBackend = backend;
    }

    public static void ResetServerHost()
    {
        m_serverHost = "";
        m_serverHostPort = 0;
    }

    public static bool IsPasswordDialogShowing() => false;

    public static ConnectionStatus GetConnectionStatus()
    {
        if (instance != null && instance.IsServer()) return ConnectionStatus.Connected;
        return m_connectionStatus;
    }

    public static long GetUID()
    {
        if (s_uid == 0L) s_uid = Utils.GenerateUID();
        return s_uid;
    }

    public void Awake()
    {
        instance = this;
        string root = Application.persistentDataPath;
        m_adminList = new SyncedList(new FileHelpers.FileLocation { m_fileSource = FileHelpers.FileSource.Local, m_path = Path.Combine(root, "adminlist.txt") }, "List admin players ID  ONE per line");
        m_bannedList = new SyncedList(new FileHelpers.FileLocation { m_fileSource = FileHelpers.FileSource.Local, m_path = Path.Combine(root, "bannedlist.txt") }, "List banned players ID  ONE per line");
        m_permittedList = new SyncedList(new FileHelpers.FileLocation { m_fileSource = FileHelpers.FileSource.Local, m_path = Path.Combine(root, "permittedlist.txt") }, "List permitted players ID ONE per line");
        // A client's every connection is a new session with a new uid: its objects are numbered from 1 again
        // and must not take the ids of those an earlier connection left on the server.
        if (!m_isServer) s_uid = Utils.GenerateUID();
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(GetUID());
        m_zdoMan = new ZDOMan(ZDOMan.c_width);
        if (m_isServer) LoadWorld();
        if (m_isServer && m_hostPort > 0)
        {
            m_hostSocket = ZTcpSocket.Listen(m_hostPort);
            ZLog.Log("Listening for players on port " + m_hostSocket.GetHostPort());
        }
        if (!m_isServer) Connect();
    }

    /// <summary>A client: connects to the server set by SetServerHost (Connecting until the server answers).</summary>
    public void Connect()
    {
        m_connectionStatus = ConnectionStatus.Connecting;
        ZLog.Log("Connecting to " + m_serverHost + ":" + m_serverHostPort);
        m_connectingSocket = ZTcpSocket.Connect(m_serverHost, m_serverHostPort);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    /// <summary>The game ends: the session shuts down (a server saves its world).</summary>
    public void OnApplicationQuit()
    {
        Shutdown();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance != this) return;
        foreach (ZNetPeer peer in m_peers) peer.Dispose();
        m_peers.Clear();
        m_hostSocket?.Close();
        m_connectingSocket?.Close();
        m_zdoMan?.ShutDown();
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        float dt = Time.deltaTime;
        m_netTime += dt;
        if (!m_isDedicated && Player.m_localPlayer != null) m_referencePosition = Player.m_localPlayer.transform.position;
        UpdateConnections();
        foreach (ZNetPeer peer in m_peers.ToArray()) peer.m_rpc?.Update(dt);
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (peer.m_socket != null && peer.m_socket.IsConnected()) continue;
            ZLog.Log("Connection lost: " + (peer.m_server ? "the server" : peer.m_playerName + " (" + peer.m_socket?.GetHostName() + ")"));
            if (peer.m_server && m_connectionStatus == ConnectionStatus.Connected) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
            Disconnect(peer);
        }
        if (!IsServer()) UpdateClient(dt);
        // A save thread that has ended is let go, so the next save may start.
        if (m_saveThread != null && !m_saveThread.IsAlive) m_saveThread = null;
        m_zdoMan?.Update(dt);
        m_playerListTimer += dt;
        if (m_playerListTimer >= 1f)
        {
            m_playerListTimer = 0f;
            if (IsServer())
            {
                UpdatePlayerList();
                SendPlayerList();
            }
        }
    }

    /// <summary>New connections: those the listening socket accepted (a server), the server's once it answers (a client).</summary>
    private void UpdateConnections()
    {
        if (m_hostSocket != null)
        {
            for (ISocket socket = m_hostSocket.Accept(); socket != null; socket = m_hostSocket.Accept())
            {
                ZLog.Log("New connection from " + socket.GetEndPointString());
                OnNewConnection(new ZNetPeer(socket, false));
            }
        }
        if (m_connectingSocket == null) return;
        if (m_connectingSocket.IsConnected())
        {
            ZNetPeer server = new ZNetPeer(m_connectingSocket, true);
            m_connectingSocket = null;
            OnNewConnection(server);
            SendPeerInfo(server.m_rpc, m_serverPassword);
        }
        else if (m_connectingSocket.ConnectFailed)
        {
            m_connectingSocket = null;
            m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
            ZLog.Log("Connection failed: " + m_connectionStatus);
        }
    }

    /// <summary>A client tells its server where it is (each second) and which character it plays (when that changes).</summary>
    private void UpdateClient(float dt)
    {
        ZNetPeer server = GetServerPeer();
        if (server == null || !server.IsReady()) return;
        // A client sends the objects around itself.
        server.m_refPos = m_referencePosition;
        m_refPosTimer += dt;
        if (m_refPosTimer >= 1f)
        {
            m_refPosTimer = 0f;
            server.m_rpc.Invoke("RefPos", m_referencePosition, m_publicReferencePosition);
        }
        ZDOID character = Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
        if (character != m_sentCharacterID)
        {
            m_sentCharacterID = character;
            server.m_rpc.Invoke("CharacterID", character);
        }
    }

    // ---- role and identity

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => m_isDedicated;

    public string GetWorldName() => m_world != null ? m_world.m_name : "";

    public long GetWorldUID() => m_world != null ? m_world.m_uid : 0L;

    public bool LocalPlayerIsAdminOrHost()
    {
        if (IsServer()) return true;
        ZNetPeer server = GetServerPeer();
        return server != null && ListContainsId(m_adminList, server.m_socket?.GetHostName());
    }

    public bool ListContainsId(SyncedList list, string id) => list != null && id != null && list.Contains(id);

    public List<string> Banned => m_bannedList.GetList();

    public void Ban(string user)
    {
        if (string.IsNullOrEmpty(user)) return;
        m_bannedList.Add(user);
        ZNetPeer peer = GetPeerByHostName(user) ?? GetPeerByPlayerName(user);
        if (peer != null) InternalKick(peer);
    }

    public void Unban(string user) => m_bannedList.Remove(user);

    // ---- time

    public DateTime GetTime() => new DateTime((long)(m_netTime * 1000.0) * 10000L);

    public double GetTimeSeconds() => m_netTime;

    public void SetNetTime(double time) => m_netTime = time;

    // ---- reference position and simulation distance

    public Vector3 GetReferencePosition() => m_referencePosition;

    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;

    public bool IsReferencePositionPublic() => m_publicReferencePosition;

    public void SetPublicReferencePosition(bool pub) => m_publicReferencePosition = pub;

    public SimulationDistance GetSyncedSimulationDistance() => m_syncedSimulationDistance;

    /// <summary>Takes a simulation distance as this process's own; the server's is the one everybody syncs to.</summary>
    public void ApplySimulationDistance(SimulationDistance simulationDistance)
    {
        m_simulationDistance = simulationDistance;
        if (IsServer()) m_syncedSimulationDistance = simulationDistance;
    }

    /// <summary>A client tells its server the distance it simulates.</summary>
    public void SimulationDistanceServerHandshake()
    {
        GetServerPeer()?.m_rpc?.Invoke("SimulationDistance", m_simulationDistance.NearSimulationDistance, m_simulationDistance.FarSimulationDistance, m_simulationDistance.IsClassic);
    }

    // ---- peers

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers) if (peer.m_uid == uid) return peer;
        return null;
    }

    public ZNetPeer GetPeer(ZRpc rpc)
    {
        foreach (ZNetPeer peer in m_peers) if (peer.m_rpc == rpc) return peer;
        return null;
    }

    public ZNetPeer GetPeerByPlayerName(string name)
    {
        foreach (ZNetPeer peer in m_peers) if (peer.IsReady() && peer.m_playerName == name) return peer;
        return null;
    }

    public ZNetPeer GetPeerByHostName(string endpoint)
    {
        foreach (ZNetPeer peer in m_peers) if (peer.IsReady() && peer.m_socket != null && peer.m_socket.GetHostName() == endpoint) return peer;
        return null;
    }

    public ZNetPeer GetServerPeer()
    {
        if (IsServer()) return null;
        foreach (ZNetPeer peer in m_peers) if (peer.m_server) return peer;
        return null;
    }

    public int GetPeerConnections()
    {
        int n = 0;
        foreach (ZNetPeer peer in m_peers) if (peer.m_socket != null && peer.m_socket.IsConnected()) n++;
        return n;
    }

    public int GetNrOfPlayers() => GetPlayerList().Count;

    public List<PlayerInfo> GetPlayerList()
    {
        if (IsServer()) UpdatePlayerList();
        return m_players;
    }

    private void UpdatePlayerList()
    {
        m_players.Clear();
        if (!m_isDedicated && Player.m_localPlayer != null)
        {
            m_players.Add(new PlayerInfo
            {
                m_name = Player.m_localPlayer.GetPlayerName(),
                m_host = "",
                m_characterID = Player.m_localPlayer.GetZDOID(),
                m_publicPosition = m_publicReferencePosition,
                m_position = m_referencePosition
            });
        }
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.IsReady()) continue;
            m_players.Add(new PlayerInfo
            {
                m_name = peer.m_playerName,
                m_host = peer.m_socket?.GetHostName() ?? "",
                m_characterID = peer.m_characterID,
                m_publicPosition = peer.m_publicRefPos,
                m_position = peer.m_refPos
            });
        }
    }

    public List<ZDO> GetAllCharacterZDOS()
    {
        var result = new List<ZDO>();
        ZDO own = Player.m_localPlayer != null ? ZDOMan.instance?.GetZDO(Player.m_localPlayer.GetZDOID()) : null;
        if (own != null) result.Add(own);
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.IsReady() || peer.m_characterID.IsNone()) continue;
            ZDO zdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
            if (zdo != null) result.Add(zdo);
        }
        return result;
    }

    public void GetNetStats(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = 0f;
        remoteQuality = 0f;
        ping = 0;
        outByteSec = 0f;
        inByteSec = 0f;
        ZNetPeer server = GetServerPeer();
        server?.m_socket?.GetConnectionQuality(out localQuality, out remoteQuality, out ping, out outByteSec, out inByteSec);
    }

    public bool HasBadConnection()
    {
        ZNetPeer server = GetServerPeer();
        return server != null && (server.m_socket == null || !server.m_socket.IsConnected());
    }

    /// <summary>A new connection: its RPCs are registered; it is a peer once its PeerInfo arrives.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<ZPackage>("AdminList", RPC_AdminList);
        peer.m_rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
        peer.m_rpc.Register<ZPackage>("HistoricalPlayerList", RPC_HistoricalPlayerList);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
        peer.m_rpc.Register<ZDOID>("CharacterID", RPC_CharacterID);
        peer.m_rpc.Register<Vector3, bool>("RefPos", RPC_RefPos);
    }

    /// <summary>The introduction: a client's uid, player name, position and password; the server's also its world (name, seed, uid) and time.</summary>
    public void SendPeerInfo(ZRpc rpc, string password = "")
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(GetUID());
        pkg.Write(IsServer() ? m_ServerName : (Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetName() : ""));
        pkg.Write(m_referencePosition);
        if (IsServer())
        {
            pkg.Write(m_world != null ? m_world.m_name : "");
            pkg.Write(m_world != null ? m_world.m_seedName : "");
            pkg.Write(m_world != null ? m_world.m_seed : 0);
            pkg.Write(m_world != null ? m_world.m_uid : 0L);
            pkg.Write(m_netTime);
        }
        else
        {
            pkg.Write(password ?? "");
        }
        rpc.Invoke("PeerInfo", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Error(ZRpc rpc, int error)
    {
        ZNetPeer peer = GetPeer(rpc);
        m_connectionStatus = (ConnectionStatus)error;
        ZLog.Log("Connection failed: " + m_connectionStatus);
        if (peer != null) Disconnect(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Disconnect(ZRpc rpc)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        ZLog.Log("Disconnected: " + (peer.m_server ? "the server" : peer.m_playerName));
        if (peer.m_server && m_connectionStatus == ConnectionStatus.Connected) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        Disconnect(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_characterID = characterID;
    }

    public void RPC_RefPos(ZRpc rpc, Vector3 refPos, bool publicRefPos)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_refPos = refPos;
        peer.m_publicRefPos = publicRefPos;
    }

    /// <summary>The server sends each client the players (names, accounts, characters, positions) and the admin list.</summary>
    private void SendPlayerList()
    {
        if (m_peers.Count == 0) return;
        ZPackage players = new ZPackage();
        players.Write(m_players.Count);
        foreach (PlayerInfo info in m_players)
        {
            players.Write(info.m_name);
            players.Write(info.m_host);
            players.Write(info.m_characterID);
            players.Write(info.m_publicPosition);
            players.Write(info.m_publicPosition ? info.m_position : Vector3.zero);
        }
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.IsReady()) continue;
            peer.m_rpc.Invoke("PlayerList", players);
        }
    }

    private void SendAdminList(ZNetPeer peer)
    {
        ZPackage pkg = new ZPackage();
        List<string> admins = m_adminList.GetList();
        pkg.Write(admins.Count);
        foreach (string id in admins) pkg.Write(id);
        peer.m_rpc.Invoke("AdminList", pkg);
    }

    /// <summary>The peer's introduction: uid, player name, reference position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        long uid = pkg.ReadLong();
        string playerName = pkg.ReadString();
        Vector3 refPos = pkg.ReadVector3();
        string worldName = "";
        if (IsServer())
        {
            string password = pkg.ReadString();
            string host = peer.m_socket?.GetHostName() ?? "";
            if (ListContainsId(m_bannedList, host)) { rpc.Invoke("Error", (int)ConnectionStatus.ErrorBanned); InternalKick(peer); return; }
            if (!string.IsNullOrEmpty(m_serverPassword) && password != m_serverPassword) { rpc.Invoke("Error", (int)ConnectionStatus.ErrorPassword); InternalKick(peer); return; }
            if (GetNrOfPlayers() >= 10) { rpc.Invoke("Error", (int)ConnectionStatus.ErrorFull); InternalKick(peer); return; }
        }
        else
        {
            worldName = pkg.ReadString();
            string seedName = pkg.ReadString();
            int seed = pkg.ReadInt();
            long worldUid = pkg.ReadLong();
            m_netTime = pkg.ReadDouble();
            m_world = new World(worldName, seedName) { m_seed = seed, m_uid = worldUid };
            WorldGenerator.Initialize(m_world);
        }
        peer.m_uid = uid;
        peer.m_playerName = playerName;
        peer.m_refPos = refPos;
        m_routedRpc.AddPeer(peer);
        m_zdoMan.AddPeer(peer);
        if (IsServer())
        {
            ZLog.Log("Player joined: " + playerName + " (" + peer.m_socket?.GetHostName() + ")");
            SendPeerInfo(rpc);
            SendAdminList(peer);
            UpdatePlayerList();
            SendPlayerList();
        }
        else
        {
            m_connectionStatus = ConnectionStatus.Connected;
            ZLog.Log("Connected to " + m_serverHost + ":" + m_serverHostPort + ", world " + worldName);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_AdminList(ZRpc rpc, ZPackage pkg)
    {
        if (IsServer()) return;
        m_adminList.m_list.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_adminList.m_list.Add(pkg.ReadString());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PlayerList(ZRpc rpc, ZPackage pkg)
    {
        if (IsServer()) return;
        m_players.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            m_players.Add(new PlayerInfo
            {
                m_name = pkg.ReadString(),
                m_host = pkg.ReadString(),
                m_characterID = pkg.ReadZDOID(),
                m_publicPosition = pkg.ReadBool(),
                m_position = pkg.ReadVector3()
            });
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_HistoricalPlayerList(ZRpc rpc, ZPackage pkg)
    {
    }

    public void InternalKick(ZNetPeer peer)
    {
        if (peer == null || !IsServer()) return;
        peer.m_rpc?.Invoke("Disconnect");
        Disconnect(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        m_routedRpc.RemovePeer(peer);
        m_zdoMan.RemovePeer(peer);
        peer.Dispose();
    }

    // ---- saving

    public bool IsSaving() => m_saveThread != null && m_saveThread.IsAlive;

    public void Save(bool sync, bool saveOtherPlayerProfiles, bool waitForNextFrame)
    {
        if (!IsServer() || m_world == null) return;
        SaveWorld(sync);
    }

    /// <summary>Takes the save copies now and writes them on a thread (or here when sync).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        if (m_world == null) return;
        if (m_saveThread != null && m_saveThread.IsAlive) m_saveThread.Join();
        m_saveStartTime = Time.realtimeSinceStartup;
        m_zdoMan.PrepareSave();
        if (sync)
        {
            SaveWorldThread();
            return;
        }
        m_saveThread = new Thread(SaveWorldThread) { IsBackground = false, Name = "SaveWorld" };
        m_saveThread.Start();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorldThread()
    {
        // The ZDOs' save hooks: the save begins, and ends by deleting the old chunks (done) or
        // reverting to them (failed).
        m_zdoMan.BeginSave();
        try
        {
            string path = m_world.GetDBPath();
            string temp = path + ".new";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = File.Create(temp))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(c_worldVersion);
                writer.Write(m_netTime);
                m_zdoMan.SaveAsync(writer);
            }
            if (File.Exists(path)) File.Copy(path, path + ".old", true);
            File.Copy(temp, path, true);
            File.Delete(temp);
            m_world.SaveWorldMetaData(DateTime.Now);
            m_zdoMan.DeleteOldChunks();
            m_zdoMan.EndSave(true);
        }
        catch (Exception e)
        {
            ZLog.LogError("World save failed: " + e);
            m_zdoMan.DeleteCurrentChunksAndRevert();
            m_zdoMan.EndSave(false);
        }
        SaveDoneTime = Time.realtimeSinceStartup;
    }

    public void LoadWorld()
    {
        if (m_world == null) return;
        string path = m_world.GetDBPath();
        if (!File.Exists(path)) return;
        try
        {
            using (var stream = File.OpenRead(path))
            using (var reader = new BinaryReader(stream))
            {
                int version = reader.ReadInt32();
                m_netTime = reader.ReadDouble();
                m_zdoMan.Load(reader, version);
            }
            ZLog.Log("Loaded world " + m_world.m_name + ": " + m_zdoMan.NrOfObjects() + " objects");
        }
        catch (Exception e)
        {
            ZLog.LogError("Failed to load world " + path + ": " + e.Message);
        }
    }

    /// <summary>Stops the session; a server saves its world first (and waits for it).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        if (m_haveStoped) return;
        m_haveStoped = true;
        if (save && IsServer() && m_world != null)
        {
            SaveWorld(true);
        }
        if (m_saveThread != null && m_saveThread.IsAlive) m_saveThread.Join();
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (IsServer()) InternalKick(peer);
            else { peer.m_rpc?.Invoke("Disconnect"); Disconnect(peer); }
        }
        m_peers.Clear();
        m_hostSocket?.Close();
        m_connectingSocket?.Close();
    }
}
