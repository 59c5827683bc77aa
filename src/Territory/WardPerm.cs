namespace ValheimMMO.Territory
{
    /// <summary>
    /// Ward permissions, a bit mask kept to its low eight bits (WardRules.Decode), in the order of the ward
    /// panel's columns.
    /// </summary>
    [System.Flags]
    public enum WardPerm
    {
        None = 0, Build = 1, Destroy = 2, Containers = 4, Doors = 8, Stations = 16, Harvest = 32,
        Portals = 64, Interact = 128, All = 255
    }
}
