namespace ValheimMMO.Map
{
    /// <summary>
    /// Map pin kinds in the order of PinKinds.All; MapBig counts them in an array of ten. Other is another
    /// name for Generic.
    /// </summary>
    public enum PinKind
    {
        Generic, Home, Portal, Mine, Boss, Danger, Loot, Dungeon, Ship, Quest, Other = Generic
    }
}
