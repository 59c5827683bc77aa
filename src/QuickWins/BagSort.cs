/*
 * Reorders the local player's bags in place by rewriting grid positions. Run sets aside every item
 * that Fixed pins and merges partial stacks of identical stackables. It sorts what is left with
 * Group and further keys, then places the items in free cells row by row from the second row,
 * stepping with Advance. Pinned items keep their cells, and placement skips them. Apart from
 * stacks emptied by merging, no item is added or removed. On reads the Enabled setting, and Last
 * keeps the counts from the latest run.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.QuickWins
{
    /// <summary>
    /// Sort bags.
    ///
    /// A Sort tab beside the bags that puts the player's
    /// loose items in order: stacks are merged, then the rest are packed by
    /// category, rarity, item level and name. The top row and worn items stay
    /// where they are.
    /// </summary>
    public static class BagSort
    {
        public static ConfigEntry<bool>? ShowButtonCfg;
        public static ConfigEntry<bool>? Enabled;

        /// <summary>
        /// True while Enabled is still unbound, so sorting works before Bind has run. After Bind,
        /// the bound value decides.
        /// </summary>
        public static bool On => Enabled == null || Enabled.Value;

        public static void Bind(ConfigFile config)
        {
            // Enabled is bound through ServerConfig. ShowButtonCfg below is bound directly on the
            // local config file.
            Enabled = ValheimMMO.Core.ServerConfig.Bind(config, "QuickWins", "SortBagsEnabled", true,
                "Players may sort their bags (the Sort tab beside the bags)");
            ShowButtonCfg = config.Bind("QuickWins", "SortButton", true,
                "Show a Sort bags button beside the bags (a tab on their left edge) (merges " +
                "stacks, then orders by type, rarity, item level, name; the top row and worn items stay)");
        }

        /// <summary>
        /// Looked up once by name, because Run reaches it only through reflection after moving
        /// items.
        /// </summary>
        static readonly MethodInfo InventoryChanged =
            AccessTools.Method(typeof(Inventory), "Changed");

        /// <summary>
        /// An anonymous object holding the placed and merged counts of the latest completed run. It
        /// is null until the first run.
        /// </summary>
        public static object? Last { get; private set; }

        /// <summary>
        /// The Sort button, kept by BagTabs.
        /// </summary>
        public static RectTransform? Button => ValheimMMO.UI.BagTabs.SortRt;

        /// <summary>Order used by the sort: weapons, armour, consumables, materials, tools and fish, the rest.</summary>
        static int Group(ItemDrop.ItemData i)
        {
            // The weapon check runs before the type switch, so anything IsWeapon accepts falls in
            // group 0 whatever its item type.
            if (i.IsWeapon()) return 0;
            switch (i.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                    return 1;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return 2;
                case ItemDrop.ItemData.ItemType.Material:
                    return 3;
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Fish:
                    return 4;
                default:
                    return 5;
            }
        }

        /// <summary>The top row and worn items stay where they are; sort the rest.</summary>
        static bool Fixed(Player p, ItemDrop.ItemData i, int cells, ItemDrop.ItemData? dragged)
        {
            // Items in row 0, and items whose computed cell index reaches cells, stay where they
            // are.
            if (i.m_gridPos.y < 1 || i.m_gridPos.y * 8 + i.m_gridPos.x >= cells) return true;
            if (ReferenceEquals(i, dragged)) return true;
            if (SlotLocks.IsLocked(i)) return true;
            // A traded item is matched by reference, so another stack of the same kind that is not
            // offered still moves.
            if (Social.TradeClient.Offered.Any(e => ReferenceEquals(e.Item, i))) return true;
            return i.m_equipped || p.IsItemEquiped(i) || Loot.LootRoller.IsJewelryEquipped(i)
                || InventoryExt.Bags.IsEquipped(i) || InventoryExt.WeaponSets.InSet(i) || InventoryExt.Bags.IsBag(i);
        }

        /// <summary>
        /// Tidy the player's bags. Returns "ok", or a reason it did not run.
        /// </summary>
        public static string Run(Player p)
        {
            // The checks run in order: no inventory, switched off, then an item in hand. Each one
            // returns its reason and leaves the bags untouched.
            var inv = p != null ? p.GetInventory() : null;
            if (inv == null) return "not in the world";
            if (!On) return "switched off by the server";
            var dragged = UI.InventoryDrag.Current;
            if (dragged != null)
            {
                UI.Toast.Show("Put down the item you are holding first.", null, 3f);
                return "dragging";
            }

            int width = inv.GetWidth();
            // The cell count is four rows of width plus the bag slots. With width 8 and no bag
            // slots this gives 32, so cells 8 to 31 (rows 1 to 3) take sorted items.
            int cells = 4 * width + InventoryExt.InventoryLayout.BagSlots(inv);
            var items = inv.GetAllItems();
            var work = new System.Collections.Generic.List<ItemDrop.ItemData>();
            // Holds y * width + x for each pinned item, so the placement loop can step over those
            // cells.
            var kept = new System.Collections.Generic.HashSet<int>();   // cells that stay

            foreach (var i in items)
            {
                if (Fixed(p, i, cells, dragged)) { kept.Add(i.m_gridPos.y * width + i.m_gridPos.x); continue; }
                work.Add(i);
            }

            // Merge stacks of the same item: the same name, tier, world
            // level and crafter.
            int merged = 0;
            // Only stackables without custom data merge. The key joins name, quality, world level
            // and crafter, so stacks that differ in any of these stay apart.
            var merge = work.Where(i => i.m_shared.m_maxStackSize > 1 && i.m_customData.Count == 0)
                            .GroupBy(i => i.m_shared.m_name + "|" + i.m_quality + "|" + i.m_worldLevel + "|" + i.m_crafterID)
                            .ToList();
            foreach (var group in merge)
            {
                // Biggest stacks come first: a walks from the fullest destination and b from the
                // smallest source. Example with a max of 50 and stacks 50, 30, 20: the 50 is full,
                // so a moves on; the 20 pours into the 30; the emptied stack is dropped and b
                // passes a.
                var stacks = group.OrderByDescending(i => i.m_stack).ToList();
                int a = 0;
                int b = stacks.Count - 1;
                while (a < b)
                {
                    var dst = stacks[a];
                    var src = stacks[b];
                    int room = dst.m_shared.m_maxStackSize - dst.m_stack;
                    if (room <= 0) { a++; continue; }
                    int move = Mathf.Min(room, src.m_stack);
                    dst.m_stack += move;
                    src.m_stack -= move;
                    merged++;
                    if (src.m_stack <= 0)
                    {
                        work.Remove(src);
                        // Emptied stacks are removed from the inventory's own item list as well as
                        // from work, so they leave the bag.
                        items.Remove(src);
                        b--;
                    }
                }
            }

            // Sort keys in turn: group, item type, rarity high to low, item level high to low,
            // localized name, then bigger stacks first.
            work = work.OrderBy(Group)
                       .ThenBy(i => i.m_shared.m_itemType)
                       .ThenByDescending(i => (int)Loot.LootRoller.GetRarity(i))
                       .ThenByDescending(Loot.LootRoller.ItemLevel)
                       .ThenBy(i => Localization.instance.Localize(i.m_shared.m_name))
                       .ThenByDescending(i => i.m_stack)
                       .ToList();

            int x = 0;
            // Placement starts on row 1 because Fixed pins every row-0 item.
            int y = 1;
            int placed = 0;
            foreach (var i in work)
            {
                while (y * width + x < cells && kept.Contains(y * width + x)) Advance(ref x, ref y, width);
                // When the cells run out, the items not yet reached keep their previous grid
                // position.
                if (y * width + x >= cells) break;
                // Existing items only move; nothing is added or taken away
                i.m_gridPos = new Vector2i(x, y);
                placed++;
                Advance(ref x, ref y, width);
            }

            // Called through reflection. The null-conditional skips the call if the lookup found
            // no method.
            InventoryChanged?.Invoke(inv, new object[] { false, false });
            Last = new { placed, merged };
            UI.Toast.Show(placed == 0 ? "Nothing to sort." : "Bags sorted.", null, 3f);
            return "ok";
        }

        static void Advance(ref int x, ref int y, int width)
        {
            // Row-major step: going past the last column wraps to x 0 of the next row.
            if (++x >= width) { x = 0; y++; }
        }
    }
}
