using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.UI
{
    /// <summary>
    /// What the player is holding in the inventory right now, if anything. Lets the
    /// destroy button work on the item in the drag slot instead of needing a second
    /// right-click.
    /// </summary>
    public static class InventoryDrag
    {
        /// <summary>
        /// Private fields are reached by name through Harmony; the accessor is built once and kept
        /// in a static field.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem
            = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");

        /// <summary>
        /// Invoke arguments must follow that private method's parameters: item, source inventory,
        /// amount.
        /// </summary>
        private static readonly MethodInfo SetupDragItem
            = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");

        /// <summary>
        /// Null while the inventory is hidden, even if the field still holds an item.
        /// </summary>
        public static ItemDrop.ItemData Current =>
            InventoryGui.instance != null && InventoryGui.IsVisible() ? DragItem(InventoryGui.instance) : null;

        /// <summary>Test seam: put an item on the cursor without a mouse.</summary>
        public static void TestPickUp(ItemDrop.ItemData item, Inventory from, int amount)
            => SetupDragItem.Invoke(InventoryGui.instance, new object[] { item, from, amount });

        /// <summary>Drop whatever is on the cursor back where it came from.</summary>
        public static void Cancel()
        {
            if (InventoryGui.instance != null)
                SetupDragItem.Invoke(InventoryGui.instance, new object[] { null, null, 1 });
        }
    }
}
