/*
 * Plain data shapes for one merchant and his revival progress, with no logic of their own.
 */
namespace ValheimMMO.Npcs.Traders
{
    /// <summary>One offering a merchant's revival asks for: what, how many
    /// given, how many needed.</summary>
    public class TraderOfferingView
    {
        public string Prefab;
        public string Label;
        public int Given;
        public int Need;
    }

    /// <summary>
    /// A merchant's identity and lore, whether he is alive, his discount, and his revival's
    /// offering, kill and rite counts, each beside the count it needs.
    /// </summary>
    public class TraderView
    {
        public string Id;
        public string Name;
        public string Title;
        public string Speciality;
        public string Lore;
        public string Errand;
        public string KillerLabel;
        public string Killer;
        public bool Alive;
        public int Discount;
        /// <summary>
        /// Starts empty, not null, so a view with no offerings still has a list to read.
        /// </summary>
        public System.Collections.Generic.List<TraderOfferingView> Offerings = new System.Collections.Generic.List<TraderOfferingView>();
        public int Kills;
        public int KillsNeed;
        public int Rite;
        public int RiteNeed;
        public bool RiteDone;
        public bool CanRite;
    }
}
