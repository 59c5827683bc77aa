using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Permanently delete the item on the cursor (the "Destroy" button). The
    /// confirmation is ConfirmDialog: it names the item and amount, and
    /// asks a second time for a locked item.
    /// </summary>
    public static class ItemDestroy
    {
        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory
            = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
        private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount
            = AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");

        public static void Pressed()
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData dragged = InventoryDrag.Current;
            // Nothing happens without a local player, and no message is shown.
            if (p == null) return;
            // Pick up a stack and press Destroy - the amount held says how many.
            if (dragged == null)
            {
                p.Message(MessageHud.MessageType.Center, "Pick up an item in your bags, then press Destroy.");
                return;
            }
            // Only the player's own inventory; anything taken from a chest or another grid is
            // refused.
            if (DragInventory(InventoryGui.instance) != p.GetInventory())
            {
                p.Message(MessageHud.MessageType.Center, "You can only destroy items from your own bags.");
                return;
            }

            // Held amount clamped to 1..stack: 0 held from a stack of 20 gives 1, 30 gives 20.
            int amount = Mathf.Clamp(DragAmount(InventoryGui.instance), 1, dragged.m_stack);
            string itemName = Localization.instance.Localize(dragged.m_shared.m_name) + (amount > 1 ? $" x{amount}" : "");
            // Rare or better by enum order: such items get an extra red warning line.
            bool rare = Loot.LootRoller.GetRarity(dragged) >= Loot.Rarity.Rare;
            bool locked = QuickWins.SlotLocks.IsLocked(dragged);
            // The player, item and amount are captured now, when Destroy is pressed, not when the
            // dialog is confirmed.
            Action destroy = () => Destroy(p, dragged, amount);
            // A locked item needs a second confirmation; otherwise confirming the first dialog
            // destroys at once.
            Action offer = locked ? (Action)(() => ConfirmDialog.Show(
                "Locked item",
                $"{Theme.Tint(itemName, Theme.HexGold)} is locked.\nDestroy it anyway?",
                "Destroy anyway", destroy, true,
                "Cancel", null, null, null)) : destroy;
            ConfirmDialog.Show(
                "Destroy item",
                $"Destroy {Theme.Tint(itemName, Theme.HexGold)}?\n" + (rare ? Theme.Tint("This is a Rare or better item. ", Theme.HexBad) : "") + "It is gone for good.",
                "Destroy", offer, true,
                "Cancel", null, null, null);
        }

        /// <summary>The actual removal. Public so other flows can act directly.</summary>
        public static bool Destroy(Player p, ItemDrop.ItemData item, int amount)
        {
            Inventory inv = p != null ? p.GetInventory() : null;
            // Returns false if the item left the inventory in the meantime, for example while a
            // dialog was open.
            if (inv == null || item == null || !inv.ContainsItem(item)) return false;

            // The cursor is cleared before the item it holds is removed.
            InventoryDrag.Cancel();

            // Unequipped before removal so nothing stays equipped after the item has been removed.
            if (p.IsItemEquiped(item)) p.UnequipItem(item, false);
            // The name is read before the item is removed.
            string name = Localization.instance.Localize(item.m_shared.m_name);
            amount = Mathf.Clamp(amount, 1, item.m_stack);
            // BeforeLeave runs while the item is still in the inventory; Left runs only after
            // removal and only when BeforeLeave returned true.
            bool restyled = Cosmetics.Transmog.BeforeLeave(p, item);

            // Whole stack: the item goes. Otherwise only part of the stack: 5 from a stack of 20
            // leaves 15.
            if (amount >= item.m_stack) inv.RemoveItem(item);
            else inv.RemoveItem(item, amount);
            if (restyled) Cosmetics.Transmog.Left(p, item, amount, "destroyed");

            Plugin.Log.LogInfo($"Destroyed {amount} x {item.m_shared.m_name}");
            p.Message(MessageHud.MessageType.TopLeft,
                "Destroyed " + name + (amount > 1 ? $" x{amount}" : ""));
            return true;
        }
    }
}
