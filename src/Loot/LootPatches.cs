using System.Globalization;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Item bonuses older gear still carries: flat health and stamina written on the item
    /// (LootRoller.KeyHealth / KeyStamina) before stats replaced them. They count while the
    /// item is worn.
    /// </summary>
    public static class LootPatches
    {
        /// <summary>Adds the legacy health and stamina of every worn item to the food totals.</summary>
        public static void AddLegacyBonuses(Player player, ref float hp, ref float stamina)
        {
            Inventory inv = player != null ? player.GetInventory() : null;
            if (inv == null) return;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (!item.m_equipped && !item.m_customData.ContainsKey(LootRoller.KeyJewelrySlot)) continue;
                hp += Read(item, LootRoller.KeyHealth);
                stamina += Read(item, LootRoller.KeyStamina);
            }
        }

        private static float Read(ItemDrop.ItemData item, string key)
        {
            // Unreadable or negative values add nothing.
            return item.m_customData.TryGetValue(key, out string s)
                && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && v > 0f ? v : 0f;
        }
    }
}
