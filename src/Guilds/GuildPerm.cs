namespace ValheimMMO.Guilds
{
    /// <summary>
    /// Guild rank rights, a bit mask per rank; the founder holds 2047, all eleven bits (GuildRanks). Bits follow
    /// the order of the ranks tab.
    /// </summary>
    [System.Flags]
    public enum GuildPerm
    {
        None = 0, Invite = 1, Kick = 2, Promote = 4, EditMotd = 8, OfficerChatRead = 16,
        OfficerChatWrite = 32, EditPublicNote = 64, EditOfficerNote = 128, ManageGuild = 256,
        BookEvents = 512, ManageBank = 1024, All = 2047
    }
}
