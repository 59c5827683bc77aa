using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Professions;
using ValheimMMO.Server;

namespace ValheimMMO.InventoryExt
{
    /// <summary>One bag: a size bag, or a profession bag that only accepts
    /// its own kind of item. An old bag names the bag it is exchanged for
    /// and the refund that comes with it.</summary>
    public sealed class BagDef
    {
        public string Prefab;
        public string Name;
        public string Description;
        /// <summary>
        /// Shown in the exchange note as the new bag's slot count.
        /// </summary>
        public int Slots;
        public int Tier;
        public BagKind Kind; // None = a size bag
        public int Price;
        public int MinLevel;
        public string Profession;
        public int MinSkill;
        /// <summary>null = not crafted.</summary>
        public RequirementConfig[] Cost;
        /// <summary>
        /// Used only when the bag is crafted.
        /// </summary>
        public string Base = "LeatherScraps";
        public int StationLevel = 1;
        public string Station = CraftingStations.Workbench;

        public Color Main = new Color(0.55f, 0.36f, 0.2f);
        public Color Trim = new Color(0.35f, 0.22f, 0.12f);

        /// <summary>An old bag, exchangeable for the one named in Exchange.</summary>
        public bool IsLegacy => Exchange != null;

        /// <summary>The bag this one is exchanged for; null = none.</summary>
        public string Exchange;

        /// <summary>Copper paid back when this bag is exchanged.</summary>
        public long Refund;

        /// <summary>
        /// Any kind other than None, and such a bag takes only items of its own kind.
        /// </summary>
        public bool IsProfession => Kind != BagKind.None;
        /// <summary>
        /// A null Cost means the bag is not crafted.
        /// </summary>
        public bool Crafted => Cost != null;

        /// <summary>The model's shape.</summary>
        public int Shape;
    }
}
