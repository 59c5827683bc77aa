namespace ValheimMMO.InventoryExt
{
    /// <summary>
    /// Bag kinds; None is a plain size bag (BagDef), and Regular is another name for it.
    /// </summary>
    public enum BagKind
    {
        None, Regular = None, Herbs, Ore, Hides, Wood, Provisions
    }
}
