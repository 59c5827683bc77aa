using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Reflect an item's rarity - and equipped jewellery - on its inventory slot,
    /// every time that grid refreshes.
    /// One postfix covers the player's grid, container grids and the merchant panel's
    /// borrowed grid.
    /// </summary>
    [HarmonyPatch]
    internal static class InventoryRarityPatch
    {
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
        [HarmonyPostfix]
        static void InventoryGrid_UpdateGui(List<InventoryElement> ___m_elements, Inventory ___m_inventory)
        {
            // Either field can be null when the grid refreshes before it is set up, so the pass
            // stops there.
            if (___m_elements == null || ___m_inventory == null) return;

            // Locks only on our own grid - whatever else is open (a chest, the
            // merchant panel's borrowed grid) belongs to somebody else.
            var pl = Player.m_localPlayer;
            // Reference comparison: only the local player's own inventory object counts as own.
            bool own = pl != null && pl.GetInventory() == ___m_inventory;

            foreach (var element in ___m_elements)
            {
                // Item is null for an empty cell; the cell still goes through the steps below.
                var item = ___m_inventory.GetItemAt(element.Position.x, element.Position.y);
                // An item without a rolled rarity counts as Common and gets no frame.
                int rarity = item != null && Loot.LootRoller.HasRarity(item)
                    ? (int)Loot.LootRoller.GetRarity(item)
                    : (int)Loot.Rarity.Common;

                var existing = element.transform.Find("ValheimMMO_SlotFrame");
                if (rarity > (int)Loot.Rarity.Common)
                {
                    // An existing frame object is active only when needed, so it is turned on just
                    // when it is inactive.
                    var frame = SlotFrame.Apply(element.gameObject, CharacterMenu.RarityTint(item, 1f), rarity, false);
                    // Cached - a slot's frame stays wherever it was the last time, even
                    // after its item left. Hide it again when there is no reason to show it.
                    if (!frame.activeSelf) frame.SetActive(true);
                }
                else if (existing != null && existing.gameObject.activeSelf)
                {
                    // Checked first so an already hidden frame is not set again on every refresh.
                    existing.gameObject.SetActive(false);
                }
                // Runs for every cell, empty ones included, so locks are marked only on the
                // player's own grid.
                QuickWins.SlotLocks.Mark(element, item, own);

                // Worn jewellery and bags don't show as equipped on their own, so
                // turn the vanilla marker on for them.
                if (item != null && (Loot.LootRoller.IsJewelryEquipped(item) || InventoryExt.Bags.IsEquipped(item)))
                    element.m_equiped.enabled = true;

                // With the vanilla HUD hidden, the hotkey hints on the first row go
                // too. Checked on every refresh.
                if (element.Position.y == 0 && WowHud.VanillaHudHider.Enabled)
                {
                    var binding = element.transform.Find("binding")?.GetComponent<TMPro.TMP_Text>();
                    if (binding != null && binding.enabled) binding.enabled = false;
                }
            }
        }
    }
}
