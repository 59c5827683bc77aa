namespace ValheimMMO.Classes
{
    /// <summary>
    /// How fully a Thul verse was spoken.
    /// </summary>
    public enum VerseTier
    {
        Plain, Half, Full
    }
}
