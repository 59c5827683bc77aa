// Stand-in for the game's ZNetPeer (one connected player: socket, RPC channel, ids, name and position).
using System;
using UnityEngine;

public class ZNetPeer : IDisposable
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos = Vector3.zero;
    public bool m_publicRefPos;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public long m_playerID;
    public SimulationDistance m_simulationDistance = SimulationDistance.OriginalDistance;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(m_socket);
        m_server = server;
    }

    public void Dispose()
    {
        m_socket?.Dispose();
        m_rpc?.Dispose();
    }

    public bool IsReady() => m_uid != 0L;

    public Vector3 GetRefPos() => m_refPos;
}
