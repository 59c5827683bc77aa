using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.Server
{
    /// <summary>
    /// The game master's tools, put in the bags once per GM entry (GmClient): the building
    /// hammer, the hoe and the cultivator, so a GM can mend and shape the world wherever they
    /// are sent. Only what the bags lack is given.
    /// </summary>
    public static class GmKit
    {
        /// <summary>The kit's items, by prefab.</summary>
        public static readonly string[] Items = { "Hammer", "Hoe", "Cultivator" };

        /// <summary>The player is in the world with bags and the item database to fill them from.</summary>
        public static bool Ready(Player p)
        {
            return p != null && ObjectDB.instance != null && p.GetInventory() != null && !p.IsTeleporting()
                   && ObjectDB.instance.GetItemPrefab(Items[0]) != null;
        }

        /// <summary>Gives what the bags lack; says what was given, or why not.</summary>
        public static string Apply(Player p)
        {
            if (!Ready(p)) return "GM kit: not ready";
            Inventory inv = p.GetInventory();
            var given = new List<string>();
            var missing = new List<string>();
            foreach (string prefab in Items)
            {
                GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null) { missing.Add(prefab); continue; }
                string name = drop.m_itemData.m_shared.m_name;
                if (inv.GetAllItems().Any(i => i.m_shared.m_name == name)) continue;
                ItemDrop.ItemData item = Loot.ItemCodec.NewItem(prefab, 1, 1);
                if (item == null || !inv.AddItem(item)) { missing.Add(prefab); continue; }
                given.Add(Localization.instance != null ? Localization.instance.Localize(name) : prefab);
            }
            if (given.Count == 0 && missing.Count == 0) return "GM kit: you carry it already";
            string text = given.Count > 0 ? "GM kit: " + string.Join(", ", given.ToArray()) + " put in your bags" : "GM kit: nothing given";
            if (missing.Count > 0) text += " (no room or no item for " + string.Join(", ", missing.ToArray()) + ")";
            return text;
        }
    }
}
