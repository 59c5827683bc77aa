namespace ValheimMMO.Server
{
    /// <summary>
    /// What an anti-cheat report earns (AcLadder.Decide).
    /// </summary>
    public enum AcAction
    {
        None, Log, Flag, Alert, Kick, TempBan
    }
}
