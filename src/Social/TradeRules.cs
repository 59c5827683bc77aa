using System.Collections.Generic;
using ValheimMMO.InventoryExt;
using ValheimMMO.Loot;

namespace ValheimMMO.Social
{
    public static class TradeRules
    {
        public const string BoundKey = "ValheimMMO.BoundTo";

        // True while the item can't be handed to someone else.
        public static bool IsBound(ItemDrop.ItemData item) => !Binding.CanTrade(item);

        /// <summary>
        /// This overload works on raw custom data, so a packed header can be checked without a live
        /// item.
        /// </summary>
        internal static bool IsBound(Dictionary<string, string> customData) => Binding.IsBoundData(customData);

        // Why a player can't hand this item over right now (null = allowed): the item
        // has to be real, not worn and not bound.
        public static string WhyNot(ItemDrop.ItemData item)
        {
            // An item without a drop prefab is refused the same way as a missing one.
            if (item == null || item.m_dropPrefab == null)
                return "That item can't be traded.";
            // Any kind of wearing blocks: equipped, in a jewelry slot, an equipped bag, or part of
            // a weapon set. It is checked before binding, so a worn bound item says "Unequip it
            // first."
            if (item.m_equipped || LootRoller.IsJewelryEquipped(item) || Bags.IsEquipped(item) || WeaponSets.InSet(item))
                return "Unequip it first.";
            if (IsBound(item))
                return "Soulbound items can't be traded.";
            return null;
        }

        // True when WhyNot finds nothing against it.
        public static bool CanTrade(ItemDrop.ItemData item) => WhyNot(item) == null;
    }
}
