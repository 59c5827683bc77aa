using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ValheimMMO.Professions
{
    // Recipe names in the crafting list are tinted with their profession's colour, and the
    // description panel of the selected recipe gets the skill-up line plus the skill it asks for.
    //
    // Recipes whose item needs a specialization the local player doesn't have are never added
    // to the list.
    [HarmonyPatch]
    public static class CraftingColors
    {
        // Each list build starts with fresh rows: forget which rows were tinted.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList)), HarmonyPrefix]
        private static void UpdateRecipeList_Prefix() => Tinted.Clear();

        // --- availability gate ---

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.AddRecipeToList)), HarmonyPrefix, HarmonyPriority(Priority.High)]
        private static bool AddRecipeToList_Prefix(Recipe recipe)
        {
            // Let the game add recipes whose item can't be looked up. Returning true runs the
            // game's own AddRecipeToList.
            if (recipe == null || recipe.m_item == null) return true;
            var spec = Crafting.SpecOf(recipe.m_item.gameObject.name);
            // Returning false skips the game's AddRecipeToList, so the recipe gets no row at all.
            return spec == null || Specializations.Has(Player.m_localPlayer, spec);
        }

        // --- the tint (a postfix, reading the row the game just added to the list) ---

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.AddRecipeToList)), HarmonyPostfix]
        private static void AddRecipeToList_Postfix(InventoryGui __instance, Recipe recipe)
        {
            // Postfixes run even when a prefix skipped the original. In that case the last row
            // belongs to an earlier recipe. The Tinted check and the name check below keep that
            // row from being tinted twice or in this recipe's colour.
            if (recipe == null || recipe.m_item == null || RowElement == null) return;
            var rows = RecipeList?.GetValue(__instance) as IList;
            if (rows == null || rows.Count == 0) return;

            var color = Crafting.ColorOfRecipe(Player.m_localPlayer, recipe);
            if (color == null) return;   // no skill to speak of

            // The last entry is taken to be the row the game just appended for this recipe.
            var go = RowElement.GetValue(rows[rows.Count - 1]) as GameObject;
            if (go == null || !Tinted.Add(go.GetInstanceID())) return;    // already tinted during this build

            // the row's own "name" label
            var label = go.transform.Find("name")?.GetComponent<TMP_Text>();
            if (label == null) return;

            // only tint a label that still starts with the item's localised name
            var name = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
            // An already tinted label starts with "<color=", so this check also stops double
            // tinting. Dropping the id lets a later call for the right recipe tint the row.
            if (!label.text.StartsWith(name, System.StringComparison.Ordinal)) { Tinted.Remove(go.GetInstanceID()); return; }
            label.text = Tint(label.text, color);
        }

        // Wraps `name` in a colour tag. A null `color` leaves the text alone.
        public static string Tint(string name, SkillColor? color) =>
            color == null ? name : "<color=" + ProfessionData.HexOf(color.Value) + ">" + name + "</color>";

        // --- the skill-up line ---

        // `Description` is `m_recipeDecription` and `Selected` is `m_selectedRecipe`, whose
        // `Recipe` property is the selected recipe.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe)), HarmonyPostfix]
        private static void UpdateRecipe_Postfix(InventoryGui __instance)
        {
            // AccessTools returns null when a member isn't found, so each lookup is checked before
            // use.
            if (Selected == null || Description == null) return;
            var pair = Selected.GetValue(__instance);
            var r = pair == null ? null : Traverse.Create(pair).Property("Recipe").GetValue<Recipe>();
            if (r == null || r.m_item == null) return;
            if (!(Description.GetValue(__instance) is TMP_Text text)) return;

            var profession = Crafting.RecipeProfession(r, out var skill);
            var line = profession == null ? null : ProfessionData.SkillUpLine(Player.m_localPlayer, profession, skill);
            // UpdateRecipe can run again on a description that already holds the line, and
            // appending again would stack copies. `{skill:0}` rounds the asked skill to a whole
            // number, e.g. 12.6 shows as 13.
            if (line != null && !text.text.Contains("skill-up:"))
                text.text += "\n\n" + line + $" <color=#9d9d9d>(asks {skill:0})</color>";
        }

        private static readonly FieldInfo RecipeList = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly PropertyInfo RowElement = AccessTools.Property(AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair"), "InterfaceElement");
        private static readonly FieldInfo Selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        /// <summary>
        /// These are the game's own field names, spelling included.
        /// </summary>
        private static readonly FieldInfo Description = AccessTools.Field(typeof(InventoryGui), "m_recipeDecription");
        /// <summary>
        /// Instance ids of rows tinted during the current list build.
        /// </summary>
        private static readonly HashSet<int> Tinted = new HashSet<int>();
    }
}
