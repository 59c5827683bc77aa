namespace ValheimMMO.Server
{
    /// <summary>
    /// Who may send one of the mod's network messages (RpcRule, RpcGuard).
    /// </summary>
    public enum RpcSender
    {
        Server, Client, Owner, Peer, Direct
    }
}
