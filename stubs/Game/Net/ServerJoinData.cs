// Stand-in for the game's ServerJoinData family (the server a client is about to join) and OnlineBackendType.
using System;

public enum OnlineBackendType
{
    None,
    Steamworks,
    PlayFab,
    CustomSocket
}

public enum ServerJoinDataType
{
    None,
    Dedicated
}

public class ServerJoinDataDedicated
{
    public string m_host = "";
    public ushort m_port;

    public ServerJoinDataDedicated(string address)
    {
        address = address ?? "";
        int colon = address.LastIndexOf(':');
        if (colon > 0 && ushort.TryParse(address.Substring(colon + 1), out ushort port))
        {
            m_host = address.Substring(0, colon);
            m_port = port;
        }
        else
        {
            m_host = address;
            m_port = 2456;
        }
    }

    public ServerJoinDataDedicated(string host, ushort port)
    {
        m_host = host;
        m_port = port;
    }

    public override string ToString() => m_host + ":" + m_port;
}

public struct ServerJoinData : IEquatable<ServerJoinData>
{
    public static readonly ServerJoinData None = default;

    public ServerJoinDataType m_type;
    public ServerJoinDataDedicated m_dedicated;

    public ServerJoinData(ServerJoinDataDedicated dedicated)
    {
        m_type = dedicated != null ? ServerJoinDataType.Dedicated : ServerJoinDataType.None;
        m_dedicated = dedicated;
    }

    public ServerJoinDataDedicated Dedicated => m_dedicated;

    public bool IsValid() => m_type != ServerJoinDataType.None;

    public bool Equals(ServerJoinData other) => m_type == other.m_type && Equals(m_dedicated?.ToString(), other.m_dedicated?.ToString());
    public override bool Equals(object obj) => obj is ServerJoinData d && Equals(d);
    public override int GetHashCode() => (int)m_type ^ (m_dedicated?.ToString().GetHashCode() ?? 0);
    public static bool operator ==(ServerJoinData a, ServerJoinData b) => a.Equals(b);
    public static bool operator !=(ServerJoinData a, ServerJoinData b) => !a.Equals(b);
}
