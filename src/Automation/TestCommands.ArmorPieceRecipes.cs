using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Loot;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        // The prefab's ItemDrop, or a plain null when the prefab is missing or destroyed (Unity's
        // fake null never reaches a pattern match).
        private static ItemDrop ItemDropOf(GameObject prefab)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? drop : null;
        }

        // The crafting station an armor piece's recipe is made at.
        private static string Bench(ArmorPieces.Def d) => d.Station;

        // What an armor piece's recipe costs: item prefab to amount.
        private static Dictionary<string, int> Ingredients(ArmorPieces.Def d) =>
            (d.Requirements ?? new Jotunn.Configs.RequirementConfig[0]).ToDictionary(r => r.Item, r => r.Amount);
    }
}
