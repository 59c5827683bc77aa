using System;
using System.Collections.Generic;
using ValheimMMO.Loot;

namespace ValheimMMO.Social
{
    // An item's picture for every UI that shows one (the trade panel, the auction house).
    // Data is the packed item; the rest is for display and filters.
    public class StoredItem
    {
        /// <summary>
        /// Type starts at "Other", the same as Category's fallback. Tier -1 means no tier, which
        /// non-gear items keep.
        /// </summary>
        public string Data, Prefab, Name, Type = "Other";
        public int Stack, Quality, Rarity, ItemLevel, Tier = -1;
        public long Vendor;   // what a vendor would pay for the stack

        /// <summary>
        /// Base64 lets the packed bytes travel as a string in JSON and RPC arguments.
        /// </summary>
        public static string Pack(ItemDrop.ItemData item) =>
            Convert.ToBase64String(ItemCodec.Pack(item).GetArray());

        // Full instance back out of a packed blob. Null on failure.
        public static ItemDrop.ItemData Unpack(string data)
        {
            // Bad base64 or an unreadable package logs a warning and returns null instead of
            // throwing.
            try { return ItemCodec.Unpack(new ZPackage(Convert.FromBase64String(data))); }
            catch (Exception e) { Plugin.Log.LogWarning("Bad packed item: " + e.Message); return null; }
        }

        public ItemDrop.ItemData ToItem() => Unpack(Data);

        // Checks a packed item an endpoint was offered: prefab defined, sane stack and
        // quality, not bound, and, when the object database is loaded, the server knows
        // the prefab and the stack fits it. On failure the error is the one to tell the
        // player. Without an object database only the packed header is described.
        public static StoredItem Describe(string data, out string error, bool allowBound = false)
        {
            // Set first, so every early null return carries the generic message.
            error = "That item can't be traded.";
            byte[] bytes;
            string prefab;
            int stack, quality;
            Dictionary<string, string> custom = new Dictionary<string, string>();
            try
            {
                // Null data is read as empty input instead of throwing here.
                bytes = Convert.FromBase64String(data ?? "");
                ZPackage package = new ZPackage(bytes);
                // Only the header is read: prefab, stack, quality, the custom-data count, then
                // key/value pairs.
                prefab = package.ReadString();
                stack = package.ReadInt();
                quality = package.ReadInt();
                int count = package.ReadInt();
                // The count must be 0 to 500, so a corrupt count can't drive a long loop.
                if (count < 0 || count > 500) return null;
                for (int i = 0; i < count; i++)
                {
                    string key = package.ReadString();
                    // When a key repeats, the last value wins.
                    custom[key] = package.ReadString();
                }
            }
            catch { return null; }
            // Stack must be at least 1, and quality 1 to 10.
            if (string.IsNullOrEmpty(prefab) || stack < 1 || quality < 1 || quality > 10) return null;
            // Binding is judged from custom data alone, so it works even without the object
            // database.
            if (!allowBound && TradeRules.IsBound(custom))
            {
                error = "Soulbound items can't be traded.";
                return null;
            }
            StoredItem stored = new StoredItem { Data = data, Prefab = prefab, Stack = stack, Quality = quality, Name = prefab };
            // Header values stand as they are: Name is the prefab and Type stays "Other".
            if (ObjectDB.instance == null) { error = null; return stored; }

            ItemDrop.ItemData prefabItem;
            try { prefabItem = ItemCodec.Unpack(new ZPackage(bytes)); }
            catch { return null; }
            if (prefabItem == null) { error = "Unknown item '" + prefab + "'."; return null; }
            // A max stack of 0 or less counts as 1. For example, a max of 50 rejects a stack of
            // 51.
            if (stack > Math.Max(1, prefabItem.m_shared.m_maxStackSize)) return null;
            // Prefab is replaced by the drop prefab's name.
            if (prefabItem.m_dropPrefab != null) stored.Prefab = prefabItem.m_dropPrefab.name;
            try { stored.Name = Localization.instance.Localize(prefabItem.m_shared.m_name); }
            catch { stored.Name = prefab; }
            // A blueprint name found in custom data overrides the localized name.
            stored.Name = Building.BlueprintServer.NameFor(custom) ?? stored.Name;
            stored.Type = Category(prefabItem);
            stored.Rarity = (int)LootRoller.GetRarity(prefabItem);
            stored.Vendor = VendorValue(prefabItem);
            // Only gear gets an item level and tier. Other items keep 0 and -1.
            if (stored.Type == "Weapon" || stored.Type == "Armor" || stored.Type == "Jewelry")
            {
                stored.ItemLevel = LootRoller.ItemLevel(prefabItem);
                // A stored tier wins when it parses as a number; otherwise it is estimated.
                stored.Tier = prefabItem.m_customData.TryGetValue("ValheimMMO.Tier", out string t)
                    && int.TryParse(t, out int tier) ? tier : LootRoller.EstimateTier(prefabItem);
            }
            error = null;
            return stored;
        }

        // Vending price of a whole stack, exception safe so a bad config value
        // can't take an RPC down.
        public static long VendorValue(ItemDrop.ItemData item)
        {
            // A negative price becomes 0 and a stack below 1 counts as 1. For example, price 12
            // with a stack of 50 gives 600.
            try { return item == null ? 0 : Math.Max(0, (long)LootRoller.SellPrice(item)) * Math.Max(1, item.m_stack); }
            catch (Exception) { return 0; }
        }

        // Vendor value straight out of a packed item.
        public static long VendorValueOf(string packed)
        {
            ItemDrop.ItemData item = Unpack(packed);
            return item == null ? 0 : VendorValue(item);
        }

        /// <summary>
        /// Jewelry is checked first, so it wins over whatever item type it has.
        /// </summary>
        public static string Category(ItemDrop.ItemData item)
        {
            if (Jewelry.IsJewelry(item)) return "Jewelry";
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return "Weapon";
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                    return "Armor";
                case ItemDrop.ItemData.ItemType.Consumable:
                    return "Consumable";
                case ItemDrop.ItemData.ItemType.Material:
                    return "Material";
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return "Ammo";
                default:
                    return "Other";
            }
        }

        /// <summary>
        /// Every value Category can return, in the order a filter lists them.
        /// </summary>
        public static readonly string[] Types =
            { "Weapon", "Armor", "Jewelry", "Consumable", "Material", "Ammo", "Other" };
    }
}
