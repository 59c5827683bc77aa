using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    /// <summary>The narrow column of category chips running down a tab's left edge; picking a category
    /// never reloads the window.</summary>
    public static class CategoryRail
    {
        public struct Entry
        {
            public string Key;
            public string Label;
            public string Count;

            public Entry(string key, string label, string count)
            {
                Key = key;
                Label = label;
                Count = count;
            }
        }

        public const float Width = 200f;
        public const float Gap = 18f;
        public const float RowH = 40f;
        public const float RowGap = 4f;
        public const float Pad = 6f;
        /// <summary>
        /// 200 + 18 = 218 is the horizontal span the rail takes up, including its gap.
        /// </summary>
        public const float Offset = Width + Gap;
        /// <summary>Pinned first item: the one-page stat summary, not a category.</summary>
        public const string AllKey = "*";

        /// <summary>What the page's category should resolve to for <paramref name="page"/> — the match rules in one
        /// place. Unknown keys fall back to "" rather than blanking, so an old tab value or a category whose
        /// entries all vanished still lands somewhere sensible. "*" is kept when <paramref name="summary"/> is set.</summary>
        public static string Picked(HeroWindow.Page page, IEnumerable<Entry> entries, bool summary = false)
        {
            string category = HeroWindow.Category(page);
            // An empty category means "All" and needs no lookup.
            if (category.Length == 0) return "";
            // "*" survives only in summary mode. Otherwise it must match an entry key like any
            // other category.
            if (summary && category == AllKey) return category;
            foreach (Entry e in entries) if (e.Key == category) return category;
            return "";
        }

        /// <summary>For a window page: the pick is stored on the page, then <paramref name="onPick"/> runs.</summary>
        public static void Build(RectTransform root, float height, HeroWindow.Page page, IList<Entry> entries,
            string total, Action onPick, string summaryCount = null)
        {
            // A non-null summaryCount switches on summary mode, both for resolving the pick and
            // for building the rows.
            Build(root, height, Picked(page, entries, summaryCount != null), entries, total,
                key => { HeroWindow.SetCategory(page, key); onPick?.Invoke(); }, summaryCount);
        }

        /// <summary>Builds the rail with an explicit selection; <paramref name="pick"/> receives the chosen key.</summary>
        public static void Build(RectTransform root, float height, string picked, IList<Entry> entries,
            string total, Action<string> pick, string summaryCount = null, string summaryLabel = "Summary")
        {
            bool summarized = summaryCount != null;
            RectTransform rail = UiKit.Box("CategoryRail", root, 0f, 0f, Width, height);
            UiKit.Inset(rail);
            RectTransform body = UiKit.Stretch("Area", rail, Pad);
            RectTransform content = UiKit.ScrollView(body, out _);
            // 200 - 6 - 20 = 174 units per row.
            const float rowW = Width - Pad - 20f; // leaves the scrollbar's lane

            float y = 2f;
            if (summarized)
            {
                // In summary mode the "" key becomes the Summary row, and "All" moves to the "*"
                // key. Without a summary, "" is "All".
                Item(content, ref y, rowW, "", summaryLabel, summaryCount, picked.Length == 0, pick);
                Item(content, ref y, rowW, AllKey, "All", total, picked == AllKey, pick);
            }
            else Item(content, ref y, rowW, "", "All", total, picked.Length == 0, pick);
            foreach (Entry e in entries)
                Item(content, ref y, rowW, e.Key, e.Label, e.Count, e.Key == picked, pick);

            // Each row advances y by 44. For example, 3 rows give y = 2 + 132 = 134, so the scroll
            // height is 136.
            UiKit.SetScrollHeight(content, y + 2f);
        }

        private static void Item(RectTransform content, ref float y, float w, string key, string label, string count,
            bool selected, Action<string> pick)
        {
            // Each call captures its own key, so every row reports the key it was built with.
            RectTransform row = UiKit.Row(content, y, RowH, selected, () => pick(key));
            HoverFx fx = row.GetComponent<HoverFx>();
            if (!selected && fx != null && fx.Highlight != null)
            {
                // RowBg's cream wash on a faint idle would read as already-selected — chips keep no idle wash.
                fx.Highlight.color = new Color(Theme.Text.r, Theme.Text.g, Theme.Text.b, 0f);
                fx.HoverAlpha = 0.05f;
            }

            // Count hugs its own glyph run instead of taking a fixed column.
            float countW = 0f;
            if (!string.IsNullOrEmpty(count))
            {
                Text c = UiKit.RowText(row, count, TextStyle.Caption, 12f, 120f,
                    selected ? Theme.Gold : Theme.TextMuted, true);
                c.horizontalOverflow = HorizontalWrapMode.Overflow;
                // 2 units of slack so rounding never clips the last glyph.
                countW = Mathf.Ceil(c.preferredWidth) + 2f;
                c.rectTransform.sizeDelta = new Vector2(countW, c.rectTransform.sizeDelta.y);
            }

            // For example, a count 30 wide reserves 14 + 12 + 30 + 10 = 66, which leaves 174 - 66
            // = 108 for the label.
            float textRight = 14f + 12f + countW + (countW > 0f ? 10f : 0f);
            float textW = w - textRight;
            Text t = UiKit.RowText(row, label, TextStyle.Small, 14f, textW,
                selected ? Theme.GoldBright : Theme.Text);
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            // The label is measured unwrapped first, so its full length is known before wrapping
            // and OneLine shorten it.
            float full = t.preferredWidth;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The second argument is 15% of the font size, rounded and never below 1. A 14pt font
            // gives 2.
            UiKit.OneLine(t, Mathf.Max(1, Mathf.RoundToInt(t.fontSize * 0.15f)));
            // The full label appears as a tip only when it did not fit.
            if (full > textW) HoverTip.Add(row, label);
            y += RowH + RowGap;
        }
    }

    /// <summary>Gold, silver and copper coin readout. Denominations that are zero are dropped, except copper,
    /// which is shown when it is the only one left.</summary>
    public sealed class CoinStrip
    {
        public RectTransform Root { get; }
        private readonly TextStyle _style;
        private readonly float _icon;
        /// <summary>
        /// -1 so the first Set always builds, including a balance of 0.
        /// </summary>
        private long _shown = -1;

        private CoinStrip(RectTransform root, TextStyle style, float icon)
        {
            Root = root;
            _style = style;
            _icon = icon;
        }

        public static CoinStrip Create(Transform parent, float x, float y, float width, float height,
            long copper, TextStyle style = TextStyle.BodyBold)
        {
            // Icon size is 62% of the height, rounded. A height of 30 gives 19.
            var strip = new CoinStrip(UiKit.Box("Coins", parent, x, y, width, height), style, Mathf.Round(height * 0.62f));
            strip.Set(copper);
            return strip;
        }

        public void Set(long copper)
        {
            // An unchanged amount skips the destroy and rebuild.
            if (copper == _shown) return;
            _shown = copper;
            for (int i = Root.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(Root.GetChild(i).gameObject);

            // Example: 1234567 copper splits into 123 gold, 45 silver and 67 copper.
            long gold = copper / 10000, silver = (copper / 100) % 100, bronze = copper % 100;
            float x = 0f;
            float h = Root.rect.height;
            // Only gold gets "N0" digit grouping, because silver and copper are always below 100.
            if (gold > 0) Part(gold, Hex("#F2C84B"), "N0");
            if (silver > 0) Part(silver, Hex("#C9D1D9"), "0");
            // A total of 0 still shows a single "0" copper, so the strip is never empty.
            if (bronze > 0 || (gold == 0 && silver == 0)) Part(bronze, Hex("#D08A4E"), "0");

            void Part(long value, Color coin, string format)
            {
                RectTransform slot = UiKit.Box("N", Root, x, 0f, 80f, h);
                Text number = UiKit.Fill(slot, value.ToString(format), _style, Theme.Text, TextAnchor.MiddleLeft);
                number.supportRichText = false;
                number.horizontalOverflow = HorizontalWrapMode.Overflow;
                float w = Mathf.Ceil(number.preferredWidth) + 2f;
                number.rectTransform.sizeDelta = new Vector2(w, h);
                x += w;
                RectTransform icon = UiKit.Box("Coin", Root, x, (h - _icon) / 2f, _icon, _icon);
                UiKit.Img(icon, KitSprites.Circle, coin).raycastTarget = false;
                UiKit.Img(UiKit.Box("Rim", icon, 0f, 0f, _icon, _icon), KitSprites.Ring,
                    new Color(coin.r * 0.55f, coin.g * 0.55f, coin.b * 0.55f, 1f)).raycastTarget = false;
                x += _icon + 6f;
            }
        }

        private static Color Hex(string hex) => ColorUtility.TryParseHtmlString(hex, out Color c) ? c : Color.white;
    }
}
