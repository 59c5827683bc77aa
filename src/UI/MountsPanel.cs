using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Mounts;
using ValheimMMO.WowHud;

namespace ValheimMMO.UI
{
    /// <summary>
    /// "Mounts" — the Collection tab's mount page. Every mount the
    /// player holds, gathered under their riding tier ("Fast Horse", "Raging
    /// Steed", ...) with any rare reward under "Saga rewards".
    /// Each card summons or dismisses that mount with its own button and can
    /// be carried to the action bar.
    /// </summary>
    public static class MountsPanel
    {
        private const float Gap = 10f;

        /// <summary>The fixed category key for rewards, tiered kinds keying
        /// on <see cref="MountDef.MinTier"/> as "rN".</summary>
        private const string CatReward = "reward";

        private const float Pad = 14f;
        private const float IconS = 44f;
        private const float TextX = 72f;
        private const float TitleY = 13f;
        private const float TitleH = 24f;
        private const float DescY = 39f;
        private const float CardMinH = 68f;
        private const float BtnW = 110f;
        private const float ColReserve = 18f;

        public static int ShownOwned { get; private set; }
        public static int ShownTotal { get; private set; }

        /// <summary>
        /// Any change to these five values changes the string. Owned ids are not part of it, so
        /// swapping one mount for another at the same count, tier and version gives the same
        /// string.
        /// </summary>
        public static string Signature() =>
            MountClient.Version + "|" + MountClient.Ready + "|"
            + MountClient.Tier + "|" + MountClient.Owned.Count + "|"
            + (MountClient.Riding ? 1 : 0);

        /// <summary>The catalogue key a mount files under: its own riding
        /// tier as "rN" when riding-learned, else the reward category.</summary>
        private static string KeyOf(MountDef m)
        {
            // The key must stay "r" followed by an integer, because TitleOf and both sort and tier
            // lookups in Build parse Substring(1). MinTier 3 gives "r3".
            return m.Reward ? CatReward : "r" + m.MinTier.ToString();
        }

        /// <summary>Display title for a category key — the riding tier's own
        /// name when there is one ("Fast Horse", ...), falls back to a
        /// generic "Mounts", and the reward entry keeps its fixed name.</summary>
        private static string TitleOf(string key)
        {
            // This must run before the parse: "reward".Substring(1) is "eward", and int.Parse
            // would throw on it.
            if (key == CatReward) return "Saga rewards";
            RidingTier rt = MountCatalog.Tier(int.Parse(key.Substring(1)));
            return (rt != null && rt.Name != null) ? rt.Name : "Mounts";
        }

        public static void Build(RectTransform root, Flow flow, float width)
        {
            // Owned mounts only — no locked rows.
            List<MountDef> ownedM = MountCatalog.Available()
                .Where(m => MountClient.Owns(m.Id)).ToList();
            int total = ownedM.Count;
            ShownOwned = total;
            ShownTotal = total;

            flow.Header("Mounts", string.Format("{0} owned", total));

            if (!MountClient.Ready)
                flow.Intro(Theme.Tint("Loading your mounts...", Theme.HexDim));
            else if (total == 0)
                flow.Intro("No mounts yet. Learn to ride from a riding trainer.",
                    "No mounts yet. Learn to ride from a riding trainer, then "
                    + "buy a mount from a stable keeper.");
            else
                flow.Intro("Summon a mount with its button, the Mount key or "
                    + "the action bar.",
                    "Summon one with its button, the Mount key or the action "
                    + "bar (drag its icon there); the same button gets you off again.");

            // Rewards sort as 99, so they come after every tier group only while tier numbers stay
            // below 99.
            var grouped = ownedM.GroupBy(KeyOf)
                .OrderBy(g => g.Key == CatReward ? 99 : int.Parse(g.Key.Substring(1)))
                .ToList();

            var entries = grouped.Select(g => new CategoryRail.Entry(
                g.Key, TitleOf(g.Key), g.Count().ToString())).ToList();

            // The rail starts below the header and intro just written to the flow, and is at least
            // 120 tall even when the content area is shorter.
            float railTopY = flow.Y;
            var rail = UiKit.Box("RailHost", root, 0f, railTopY, 200f,
                Mathf.Max(120f, HeroWindow.ContentHeight - railTopY));
            CategoryRail.Build(rail, rail.sizeDelta.y,
                HeroWindow.Page.Collection, entries,
                string.Format("{0}", total),
                () => DiscoveryPanel.Refresh(), null);
            // An empty pick means no filter, and every group is shown.
            string picked = CategoryRail.Picked(HeroWindow.Page.Collection,
                entries, false);

            // The grid starts past the 200-wide rail plus an 18 gap.
            float gridWidth = width - 218f;
            RectTransform parent = UiKit.ScrollView(
                UiKit.Box("Grid", root, 218f, flow.Y, gridWidth,
                    Mathf.Max(120f, HeroWindow.ContentHeight - flow.Y)),
                out UnityEngine.UI.ScrollRect _);
            float cardW = gridWidth - 22f - 8f;
            Flow g = new Flow(parent, 0f, 0f, 8f);

            foreach (var grp in grouped)
            {
                if (picked.Length > 0 && grp.Key != picked) continue;
                // Cheapest first within each tier.
                var mounts = grp.OrderBy(m => m.Price).ToList();
                RidingTier band = (grp.Key == CatReward)
                    ? null : MountCatalog.Tier(int.Parse(grp.Key.Substring(1)));
                string sub = (band != null)
                    ? string.Format("level {0}  ·  +{1:0}% speed", band.Level,
                        band.SpeedBonus * 100f)
                    : "a gift of the realm";
                g.Header(TitleOf(grp.Key),
                    string.Format("{0} owned  ·  {1}", mounts.Count, sub));
                foreach (var m in mounts)
                    g.Space(Card(parent, m, g.Y, cardW) + Gap);
                g.Space(4f);
            }

            if (ownedM.Count == 0)
                UiKit.Note(parent, 8f, "Nothing to show yet.", 24f, TextAnchor.MiddleCenter,
                    Theme.TextMuted);
            // Scroll height is the laid-out content plus an 8 bottom margin.
            UiKit.SetScrollHeight(parent, g.Y + 8f);
        }

        /// <summary>Height of `desc` wrapped to `w` — measured silently
        /// (off on a temporary label) so the card sizes to fit the EXACT
        /// wrapped text, never a guessed-at line count.</summary>
        private static float DescHeight(Transform parent, string desc, float w)
        {
            // An empty description measures 0, so Card skips the description label. Any text
            // measures at least 20.
            if (desc.Length == 0) return 0f;
            Text t = UiKit.MakeText(parent, desc, TextStyle.Small, Theme.TextDim);
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.rectTransform.pivot = t.rectTransform.anchorMin
                = t.rectTransform.anchorMax = new Vector2(0f, 1f);
            // The width is fixed so that preferredHeight reflects wrapping at exactly `w`. The 20
            // height is only a placeholder, because vertical overflow is on.
            t.rectTransform.sizeDelta = new Vector2(w, 20f);
            float h = Mathf.Ceil(t.preferredHeight);
            // The label is destroyed immediately, so the measuring label never stays in the card.
            UnityEngine.Object.DestroyImmediate(t.gameObject);
            return Mathf.Max(h, 20f);
        }

        private static float Card(RectTransform parent, MountDef m, float y, float w)
        {
            bool own = MountClient.Owns(m.Id);

            // Text column NEVER touches the button: the button takes a fixed
            // reserve, and the name+description column wraps to what's left,
            // with the whole card growing to fit.
            float textW = w - TextX - Pad - BtnW - ColReserve;
            string desc = (m.Description ?? "");
            float descH = DescHeight(parent, desc, textW);
            // TitleY doubles as the bottom margin. Worked examples: descH 20 gives max(68, 72) =
            // 72, and descH 0 gives 68.
            float h = Mathf.Max(CardMinH,
                Mathf.Ceil(DescY + descH + TitleY));
            RectTransform card = UiKit.Card(parent, y, h, own);

            // The mount's artwork in an icon-box; locked ones behind a dim.
            UiKit.SlotView slot = UiKit.Slot(card, IconS, MountCatalog.Icon(m));
            // This centres the icon vertically. For h 68, the top offset is (68 - 44) / 2 = 12.
            UiKit.PlaceBox(slot.Root, Pad,
                Mathf.Round((h - IconS) / 2f), IconS, IconS);
            UiKit.SetRarity(slot, Theme.Gold, own ? 1 : 0);
            if (!own && slot.Icon != null) slot.Icon.color = new Color(0.55f, 0.55f, 0.55f, 0.5f);

            // Carry it to the action bar. Owned mounts only.
            if (own)
            {
                // The id is copied to a local so each card's listeners capture their own mount.
                string mountId = m.Id;
                var tape = slot.Root.gameObject.AddComponent<UnityEngine.EventSystems.EventTrigger>();
                var click = new UnityEngine.EventSystems.EventTrigger.Entry
                    { eventID = UnityEngine.EventSystems.EventTriggerType.PointerClick };
                click.callback.AddListener(_ =>
                {
                    if (WowHud.ActionBar.JustDropped) return; // this press was the drop
                    WowHud.ActionBar.CarryMount(mountId);
                });
                tape.triggers.Add(click);
                var down = new UnityEngine.EventSystems.EventTrigger.Entry
                    { eventID = UnityEngine.EventSystems.EventTriggerType.PointerDown };
                // A press starts the carry. The click handler then carries it only if that press
                // did not end in a drop.
                down.callback.AddListener(_ =>
                    WowHud.ActionBar.PressMount(mountId));
                tape.triggers.Add(down);
                HoverTip.Add(slot.Root,
                    "Click or drag to the action bar.");
            }

            // Name column: one line, abbreviated short — hover for the full
            // name if it is.
            var nameBox = UiKit.Box("Name", card, TextX, TitleY, textW, TitleH);
            Text name = UiKit.OneLine(UiKit.Fill(nameBox, m.Name,
                TextStyle.BodyBold, own ? Theme.GoldBright : Theme.TextDim,
                TextAnchor.MiddleLeft), 4);
            name.raycastTarget = true;
            // The tooltip is added only when the full name is wider than the column it is cut to.
            if (name.preferredWidth > textW)
                HoverTip.Add(nameBox, m.Name);

            if (descH > 0f)
            {
                Text descText = UiKit.Fill(UiKit.Box("Desc", card, TextX, DescY,
                    textW, descH), desc, TextStyle.Small,
                    own ? Theme.Text : Theme.TextDim);
                descText.horizontalOverflow = HorizontalWrapMode.Wrap;
                descText.verticalOverflow = VerticalWrapMode.Overflow;
            }

            // Owned mounts get a Summon/Dismiss button: click to ride,
            // click again to get off.
            if (own)
            {
                MountDef mount = m;
                var btn = (RectTransform)UiKit.RowButton(card,
                    MountClient.Riding ? "Get off" : "Summon", Pad, BtnW,
                    () => MountClient.Toggle(mount),
                    true, ButtonKind.Secondary).transform;
                // The button is anchored to the card's right-middle edge, 14 in, matching Pad on
                // the left.
                btn.pivot = new Vector2(1f, 0.5f);
                btn.anchorMin = btn.anchorMax = new Vector2(1f, 0.5f);
                btn.anchoredPosition = new Vector2(-14f, 0f);
            }
            return h;
        }
    }
}
