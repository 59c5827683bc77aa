namespace ValheimMMO.Cosmetics
{
    public static class CosmeticVisuals
    {
        /// Whether cosmetic models are available to apply; none are shipped, so items wear vanilla.
        public static bool HasArt
        {
            // Constant false; nothing shown here switches it on.
            get { return false; }
        }
    }
}
