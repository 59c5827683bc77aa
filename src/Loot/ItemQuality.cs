using UnityEngine;
using ValheimMMO.Currency;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// An item's name colour by quality: trash (beast trash, sold for copper only) grey, rolled
    /// gear its rarity colour, everything else the plain gold of ordinary goods.
    /// </summary>
    public static class ItemQuality
    {
        public const string TrashColor = "#9d9d9d";
        public const string PlainColor = "#e8c872";

        public static bool IsTrash(ItemDrop.ItemData item) => item != null && BeastTrash.IsTrash(item);

        /// <summary>The name colour as rich-text hex.</summary>
        public static string NameColor(ItemDrop.ItemData item)
        {
            if (item == null) return PlainColor;
            if (IsTrash(item)) return TrashColor;
            return LootRoller.HasRarity(item) ? LootRoller.RarityColor(LootRoller.GetRarity(item)) : PlainColor;
        }

        public static Color NameUnityColor(ItemDrop.ItemData item)
        {
            return ColorUtility.TryParseHtmlString(NameColor(item), out Color c) ? c : Color.white;
        }
    }
}
