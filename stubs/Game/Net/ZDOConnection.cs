// Stand-in for the game's ZDOConnection and ZDOConnectionHashData (links between ZDOs: portals, spawned objects).
public class ZDOConnection
{
    public ZDOExtraData.ConnectionType m_type;
    public ZDOID m_target = ZDOID.None;

    public ZDOConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        m_type = type;
        m_target = target;
    }
}

public class ZDOConnectionHashData
{
    public ZDOExtraData.ConnectionType m_type;
    public int m_hash;

    public ZDOConnectionHashData(ZDOExtraData.ConnectionType type, int hash)
    {
        m_type = type;
        m_hash = hash;
    }
}
