namespace ValheimMMO.Guilds
{
    /// <summary>
    /// What a guild vault move did. Only names are used.
    /// </summary>
    public enum VaultMoveKind
    {
        None, Give, Take, Mixed, Rearrange, Moved, Stored, Taken
    }
}
