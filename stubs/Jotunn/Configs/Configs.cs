// Stand-in for Jotunn's config classes: RequirementConfig, RecipeConfig, PieceConfig (what a custom
// recipe or piece needs, by prefab name; resolved to the game's objects when they exist).
using System.Linq;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>One resource of a recipe or piece.</summary>
    public class RequirementConfig
    {
        /// <summary>Prefab name of the item.</summary>
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        /// <summary>The game's requirement, or null while the item is not in ObjectDB.</summary>
        public Piece.Requirement GetRequirement()
        {
            if (string.IsNullOrEmpty(Item) || ObjectDB.instance == null) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Item);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            return new Piece.Requirement { m_resItem = drop, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }

        internal static Piece.Requirement[] Resolve(RequirementConfig[] configs) =>
            (configs ?? new RequirementConfig[0]).Select(r => r?.GetRequirement()).Where(r => r != null).ToArray();
    }

    public class RecipeConfig
    {
        /// <summary>Name of the recipe (its ScriptableObject name).</summary>
        public string Name { get; set; }
        /// <summary>Prefab name of the item crafted.</summary>
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        /// <summary>Prefab name of the station; empty: crafted by hand.</summary>
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>Name of the piece table (or of the tool that carries it).</summary>
        public string PieceTable { get; set; }
        /// <summary>Build category name.</summary>
        public string Category { get; set; }
        /// <summary>Prefab name of the station needed nearby; empty: none.</summary>
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}
