namespace ValheimMMO.Bank
{
    /// <summary>
    /// Bank account layout, stored as an int: 0 for an account not yet migrated to bags.
    /// </summary>
    public enum BankLayout
    {
        Flat, Bags
    }
}
