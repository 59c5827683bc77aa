// Stand-in for Jotunn's CustomRecipe (a plug-in's recipe, added to ObjectDB once its item exists).
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomRecipe
    {
        /// <summary>The game's recipe; its item, station and resources are filled in when it is registered.</summary>
        public Recipe Recipe { get; }
        public RecipeConfig Config { get; }
        public bool FixReference { get; set; }

        public CustomRecipe(RecipeConfig config)
        {
            Config = config;
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = string.IsNullOrEmpty(config.Name) ? "Recipe_" + config.Item : config.Name;
            Recipe.m_amount = config.Amount;
            Recipe.m_enabled = config.Enabled;
            Recipe.m_minStationLevel = config.MinStationLevel;
        }

        public CustomRecipe(Recipe recipe, bool fixReference)
        {
            Recipe = recipe;
            FixReference = fixReference;
        }

        /// <summary>Points the recipe at the game's objects named by its config (those that exist).</summary>
        internal void Resolve()
        {
            if (Config == null || ObjectDB.instance == null) return;
            GameObject item = string.IsNullOrEmpty(Config.Item) ? null : ObjectDB.instance.GetItemPrefab(Config.Item);
            if (item != null) Recipe.m_item = item.GetComponent<ItemDrop>();
            Recipe.m_craftingStation = Managers.PieceManager.FindCraftingStation(Config.CraftingStation);
            Recipe.m_resources = RequirementConfig.Resolve(Config.Requirements);
        }

        public bool IsValid() => Recipe != null;

        public override string ToString() => Recipe != null ? Recipe.name : base.ToString();
    }
}
