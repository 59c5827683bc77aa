namespace ValheimMMO.Map
{
    /// <summary>
    /// Kinds of service NPCs shown on the map. Only names are used.
    /// </summary>
    public enum ServiceKind
    {
        Vendor, ClassTrainer, ProfessionTrainer, Banker, Auction, Mailbox, Flight
    }
}
