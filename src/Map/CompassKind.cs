namespace ValheimMMO.Map
{
    /// <summary>
    /// Kinds of compass marks. Only names are used.
    /// </summary>
    public enum CompassKind
    {
        Waypoint, Pin, Quest, Party, Camp
    }
}
