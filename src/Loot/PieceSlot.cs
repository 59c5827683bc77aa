namespace ValheimMMO.Loot
{
    /// <summary>
    /// Armour pieces worn beside Valheim's own armour. Only names are used.
    /// </summary>
    public enum PieceSlot
    {
        Shoulders, Feet, Hands, Wrists
    }
}
