using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;

namespace ValheimMMO.InventoryExt
{
    /// <summary>
    /// Oversized stacks added to the player's inventory are split into parts
    /// of at most the item's max stack size. If a part finds no room, the
    /// rest stays with the caller and AddItem reports failure.
    /// </summary>
    [HarmonyPatch]
    public static class StackGuard
    {
        public static int LastSplit;

        /// <summary>
        /// A null item or null shared data gives 0, so Oversized is false and nothing is split.
        /// </summary>
        static int Max(ItemDrop.ItemData item) =>
            item?.m_shared == null ? 0 : item.m_shared.m_maxStackSize;

        /// <summary>
        /// Items with a max stack of 1 never count as oversized.
        /// </summary>
        public static bool Oversized(ItemDrop.ItemData item) =>
            item != null && Max(item) > 1 && item.m_stack > Max(item);

        static ItemDrop.ItemData Part(ItemDrop.ItemData item)
        {
            var part = item.Clone();
            // A part starts unequipped, so splitting never equips a second copy.
            part.m_equipped = false;
            // Escrow custom-data slot markers belong to the original item.
            var slotKeys = part.m_customData.Keys
                .Where(Server.EscrowItems.IsSlotKey)
                .ToList();
            foreach (var key in slotKeys) part.m_customData.Remove(key);
            return part;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
            new[] { typeof(ItemDrop.ItemData) })]
        [HarmonyPrefix, HarmonyPriority(Priority.Low)]
        static bool Inventory_AddItem(Inventory __instance,
            ItemDrop.ItemData item, ref bool __result, bool __runOriginal)
        {
            // If a higher-priority prefix already skipped the original, keep that decision and
            // leave __result alone.
            if (!__runOriginal) return false;
            if (!Oversized(item) || !InventoryLayout.IsPlayerInventory(__instance)) return true;
            int max = Max(item);
            // Stack 250 with max 100 sends two parts of 100, and the original then adds the last
            // 50. Each part holds exactly max, so the nested AddItem passes through this prefix
            // unsplit.
            while (item.m_stack > max)
            {
                var part = Part(item);
                part.m_stack = max;
                item.m_stack -= max;
                if (!__instance.AddItem(part))
                {
                    // The failed part goes back on the caller's stack so no count is lost. Parts
                    // already added stay added.
                    item.m_stack += part.m_stack;
                    __result = false;
                    return false;
                }
            }
            return true;
        }

        /// <summary>Re-cap one inventory in place; returns how many items
        /// were split. Overflow that cannot re-home due to capacity stays
        /// stacked over size, so a full backpack cannot also destroy items.</summary>
        public static int Split(Inventory inv)
        {
            LastSplit = 0;
            if (inv == null) return 0;
            foreach (var item in inv.GetAllItems().Where(Oversized).ToList())
            {
                int max = Max(item);
                bool split = false;
                while (item.m_stack > max)
                {
                    var part = Part(item);
                    // The original keeps max and only the excess moves. Stack 250 with max 100
                    // sends parts of 100 and then 50, leaving 100 in place.
                    part.m_stack = Math.Min(max, item.m_stack - max);
                    item.m_stack -= part.m_stack;
                    bool added = inv.AddItem(part);
                    split = true;
                    if (!added) { item.m_stack += part.m_stack; break; }
                }
                // This counts items that were split, not parts created.
                if (split) LastSplit++;
            }
            return LastSplit;
        }
    }
}
