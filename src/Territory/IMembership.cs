namespace ValheimMMO.Territory
{
    /// <summary>
    /// Who belongs with whom, as the ward and portal rules ask it: the server answers from its
    /// registries (TerritoryServer.ServerMembership), a client from what it knows
    /// (TerritoryClient.ClientMembership).
    /// </summary>
    public interface IMembership
    {
        bool SameParty(string a, string b);
        bool SameGuild(string a, string b);
        bool SameAccount(string a, string b);

        /// <summary>
        /// Whether the actor plays on the account that owns the structure; null when that can't
        /// be told here (the other answers decide then).
        /// </summary>
        bool? OwnersAccount(ZDO structure, string actorName);
    }
}
