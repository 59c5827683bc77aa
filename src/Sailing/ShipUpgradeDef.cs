/*
 * Plain data record for a ship upgrade: identity, text, variants and a cosmetic flag.
 */
namespace ValheimMMO.Sailing
{
    // Pure data.
    public class ShipUpgradeDef
    {
        public string Id;
        public string Name;
        public string Description;
        public string[] Variants = new string[0];
        public bool Cosmetic;
    }
}
