/*
 * Helpers for the trade screens that read whole numbers from input fields, turn stored item rows
 * back into game items through a shared cache, format item names with stack counts, and draw item
 * icons with tooltips, rarity and counts. The Unpacked cache is keyed by each row's serialized
 * data string.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Loot;
using ValheimMMO.Social;

namespace ValheimMMO.UI
{
    internal static class TradeUi
    {
        private static readonly Dictionary<string, ItemDrop.ItemData> Unpacked = new Dictionary<string, ItemDrop.ItemData>();

        public static bool Typing => UiKit.Typing;

        /// <summary>
        /// A null field, blank text or text that does not parse as a long all read as 0.
        /// </summary>
        public static long Number(InputField f) =>
            f != null && long.TryParse(f.text.Trim(), out long v) ? v : 0;

        /// <summary>The item in a stored row, built once and cached.</summary>
        public static ItemDrop.ItemData ItemOf(StoredItem s)
        {
            if (s == null || string.IsNullOrEmpty(s.Data)) return null;
            if (Unpacked.TryGetValue(s.Data, out ItemDrop.ItemData cached)) return cached;
            // When a miss arrives while more than 300 items are cached, the whole cache is dropped
            // rather than trimmed.
            if (Unpacked.Count > 300) Unpacked.Clear();
            cached = StoredItem.Unpack(s.Data);
            // If Unpack returns null, that null is cached too, so a bad string is not unpacked
            // again.
            Unpacked[s.Data] = cached;
            return cached;
        }

        public static string NameOf(StoredItem s)
        {
            ItemDrop.ItemData i = ItemOf(s);
            // When the row cannot be unpacked, its stored name is tinted by its stored rarity,
            // clamped to 0–4, so a stored 7 is coloured as 4.
            string n = i != null ? ItemCodec.DisplayName(i)
                : "<color=" + LootRoller.RarityColor((Rarity)Mathf.Clamp(s.Rarity, 0, 4)) + ">" + s.Name + "</color>";
            return s.Stack > 1 ? $"{n} x{s.Stack}" : n;
        }

        public static string NameOf(ItemDrop.ItemData item) =>
            item.m_stack > 1 ? $"{ItemCodec.DisplayName(item)} x{item.m_stack}" : ItemCodec.DisplayName(item);

        public static void Tooltip(RectTransform row, ItemDrop.ItemData item)
        {
            if (item != null) ItemTooltip.Attach(row.gameObject, () => item);
        }

        public static string Gold(long amount) => Theme.GoldText(amount);

        public static void Icon(RectTransform row, ItemDrop.ItemData item, float size)
        {
            UiKit.SlotView s = UiKit.Slot(row, size, item != null ? item.GetIcon() : null);
            UiKit.PlaceInRow(s.Root, 6f, size, size);
            if (item == null) return;
            if (LootRoller.HasRarity(item))
                UiKit.SetRarity(s, Theme.Rarity(LootRoller.GetRarity(item)), (int)LootRoller.GetRarity(item));
            // The count label is only filled for stacks above 1.
            if (item.m_stack > 1) s.Count.text = item.m_stack.ToString();
        }
    }
}
