/*
 * Builds and drives the cosmetics page that sits in the discovery panel's hero window. Build lays
 * out a slot rail, a character preview with front/back buttons, a toggle for showing other
 * players' cosmetics, and a scrolling list of every catalog definition grouped by slot. OnEnter
 * and OnLeave switch the shared CharacterPreview on and off and reset its yaw. Tick and Signature
 * tell the host when the page must be rebuilt. _builtBack holds which side the preview faced at
 * the last build, so Tick asks for a rebuild only when the yaw crosses the front/back boundary.
 * Each row reads owned, worn and try-on state from CosmeticsClient and sends its button to Wear or
 * TryOn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Cosmetics;
using ValheimMMO.Server;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The Cosmetics tab: wear your unlocks or try them on. Left: a rail of
    /// slots. Middle: a live character preview with front/back buttons.
    /// Right: the items in each slot.
    /// </summary>
    public static class CosmeticsPanel
    {
        /// <summary>
        /// Width of the preview frame. The list column starts after the 200-wide rail, an 18 gap,
        /// this width and a further 16.
        /// </summary>
        const float PreviewW = 290f;
        /// <summary>
        /// Smallest row height. Row makes a row taller than this when the wrapped description needs
        /// more room.
        /// </summary>
        const float RowMin = 78f;
        /// <summary>
        /// Row layout offsets. Name and description start TextX in from the left, clear of the
        /// 48-pixel icon placed at 8. RightCol is the width kept free on the right for the button
        /// and the state label.
        /// </summary>
        const float NameY = 6f, NameH = 24f, DescY = 34f, TextX = 68f, RightCol = 132f;

        /// <summary>
        /// Which side the preview faced at the last build or entry. Tick compares the current side
        /// against it to spot a flip.
        /// </summary>
        static bool _builtBack;

        /// <summary>
        /// True only while the discovery panel is showing and its current view is the cosmetics
        /// one.
        /// </summary>
        public static bool IsOpen => DiscoveryPanel.IsOpen
                                     && DiscoveryPanel.Current == DiscoveryPanel.View.Cosmetics;

        public static void Toggle()
        {
            if (IsOpen) Close();
            else Open();
        }

        /// <summary>
        /// True when the yaw is within 90 degrees of 180, with DeltaAngle handling wrap-around. A
        /// yaw of 200 is 20 away and counts as behind. A yaw of 80 is 100 away and counts as front.
        /// Exactly 90 away counts as front.
        /// </summary>
        static bool FromBehind => Mathf.Abs(Mathf.DeltaAngle(CharacterPreview.Yaw, 180f)) < 90f;

        public static void Open()
        {
            // With no local player there is nothing to preview, so the page does not open.
            if (Player.m_localPlayer == null) return;
            DiscoveryPanel.OpenCosmetics();
        }

        public static void Close()
        {
            // Stops a close from another view from hiding the whole hero window.
            if (!IsOpen) return;
            HeroWindow.Hide();
        }

        internal static void OnEnter()
        {
            // Enters facing the back at normal zoom. _builtBack is set to match, so the first Tick
            // does not report a flip.
            CharacterPreview.Yaw = 180f;
            CharacterPreview.Zoom = 1f;
            CharacterPreview.SetActive(true);
            _builtBack = true;
        }

        internal static void OnLeave()
        {
            // Leaving the book leaves preview mode: the effigy was a trial,
            // the look goes back to what it was.
            CosmeticsClient.ClearPreview();
            // The yaw goes back to front before the preview is switched off.
            CharacterPreview.Yaw = 0f;
            CharacterPreview.SetActive(false);
        }

        /// The pivot rotates the effigy on its own; only the front/back
        /// shortcuts need a rebuild, and only when they change.
        internal static bool Tick()
        {
            // The preview advances first, so FromBehind reads this frame's yaw.
            CharacterPreview.Tick();
            bool b = FromBehind;
            // Returns true only on the tick where the side changes, and records the new side so
            // the next tick is quiet.
            if (b == _builtBack) return false;
            _builtBack = b;
            return true;
        }

        /// Rebuild when the wardrobe changes, the view flips, or the others toggle changes.
        internal static string Signature() =>
            $"{CosmeticsClient.Version}|{(FromBehind ? 1 : 0)}|{CosmeticsClient.HideOthers.Value}";

        /// <summary>
        /// Lays the page out under root. flow gives the header and the y where the body starts,
        /// width is the full page width, and scrolled is handed to RestoreScroll for the list.
        /// </summary>
        public static void Build(RectTransform root, Flow flow, float width, float scrolled)
        {
            float host = HeroWindow.ContentHeight;
            // Records the side being drawn, so Tick asks for another rebuild only after a real
            // flip.
            _builtBack = FromBehind;

            // Every definition is kept, locked ones included, so they can be tried on.
            var all = CosmeticCatalog.All.ToList();
            // Slots follow enum order. A slot with no item gets no rail entry and no header.
            var slots = ((CosmeticSlot[])Enum.GetValues(typeof(CosmeticSlot)))
                .Where(s => all.Any(d => d.Slot == s)).ToList();

            // Each rail entry is keyed by the enum name, labelled with SlotName, and shows the
            // count of every definition in that slot, owned or not.
            var entries = slots.Select(s => new CategoryRail.Entry(s.ToString(),
                CosmeticCatalog.SlotName(s), $"{all.Count(d => d.Slot == s)}")).ToList();
            // Counts the definitions the account is entitled to, not the ones worn. It feeds the
            // header, the rail badge and the empty-state choice below.
            int wornSet = all.Count(d => CosmeticsClient.Entitled.Contains(d.Id));
            flow.Header("Cosmetics", $"{wornSet} unlocked");
            float top = flow.Y;
            // Example: a host of 600 and a top of 80 give a body of 520. A short host still gets
            // at least 160.
            float bodyH = Mathf.Max(160f, host - top);
            CategoryRail.Build(UiKit.Box("RailHost", root, 0f, top, 200f, bodyH),
                bodyH, HeroWindow.Page.Collection, entries, $"{wornSet}",
                () => DiscoveryPanel.Refresh());
            // Only a non-empty filter narrows the list. The slot loop below compares it with
            // slot.ToString().
            string filter = CategoryRail.Picked(HeroWindow.Page.Collection, entries);

            // The effigy: a chip showing the selected set in place, rotatable
            // and zoomable by hand; the Front/Back pills are the quick steps.
            float previewX = 200f + 18f;
            // The 52 taken off leaves room for the 8 gap and the 44-high turn strip below the
            // frame.
            float previewH = bodyH - 52f;
            var frame = UiKit.Box("PreviewFrame", root, previewX, top, PreviewW, previewH);
            UiKit.Inset(frame);
            var view = UiKit.Stretch("Preview", frame, 3f).gameObject.AddComponent<RawImage>();
            // The texture is 6 smaller than the frame each way (290 to 284), matching the 3-pixel
            // inset on every side.
            view.texture = CharacterPreview.TextureFor(284f, previewH - 6f);
            CharacterPreview.Interactive(view);
            UiKit.Img(UiKit.Stretch("Frame", frame, 0f), KitSprites.FrameThin, new Color(1f, 1f, 1f, 0.9f),
                raycast: true);

            var turn = UiKit.Box("Turn", root, previewX, top + previewH + 8f, PreviewW, 44f);
            // The highlighted pill marks the current side. A click only sets the yaw. The next
            // Tick sees the flip and returns true, and the rebuild swaps the highlight.
            bool back = FromBehind;
            UiKit.Button(turn, "Front", back ? ButtonKind.Secondary : ButtonKind.Primary,
                new Vector2(0.5f, 0.5f), new Vector2(-72f, 0f), 134f, () => CharacterPreview.Yaw = 0f, true, false);
            UiKit.Button(turn, "Back", back ? ButtonKind.Primary : ButtonKind.Secondary,
                new Vector2(0.5f, 0.5f), new Vector2(72f, 0f), 134f, () => CharacterPreview.Yaw = 180f, true, false);

            // Example: a width of 1000 gives listX = 200 + 18 + 290 + 16 = 524 and listW = 476.
            float listX = previewX + PreviewW + 16f;
            float listW = width - listX;
            var strip = UiKit.Box("Strip", root, listX, top, listW, 40f);
            UiKit.Button(strip, CosmeticsClient.HideOthers.Value ? "Others': hidden" : "Others': shown",
                ButtonKind.Secondary, new Vector2(1f, 0.5f), new Vector2(-84f, 0f), 168f,
                () =>
                {
                    // Flipping the setting changes Signature's third part, and Refresh redraws the
                    // label.
                    CosmeticsClient.HideOthers.Value = !CosmeticsClient.HideOthers.Value;
                    DiscoveryPanel.Refresh();
                });
            // The hint is anchored left and centred in the listW - 180 span, which keeps it clear
            // of the 168-wide button set 84 in from the right edge.
            var hint = UiKit.Label(strip,
                "Looks only: no stats. Show or hide other players' cosmetics:",
                TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleLeft,
                new Vector2(0f, 0.5f), new Vector2((listW - 180f) / 2f, 0f), new Vector2(listW - 180f, 30f));
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;

            // The list starts 48 below the top, under the 40-high strip.
            var list = UiKit.ScrollView(UiKit.Box("List", root, listX, top + 48f, listW, bodyH - 48f),
                out var vScroll);
            float w = listW - 22f;
            var Flowc = new Flow(list, 0f, 0f, 0f);
            // With nothing owned the list opens with this intro; the locked items follow.
            if (wornSet == 0)
                Flowc.Intro("No cosmetics yet. They are earned by playing.",
                    "No cosmetics yet. They are earned by playing on the realm.", 4f);
            else
                Flowc.Intro("Try any of them on here: only you see it.", Status(), 4f);
            // Slots outside a non-empty filter are skipped. Each header counts only the unlocked
            // items in its slot.
            foreach (var slot in slots)
            {
                if (filter.Length > 0 && slot.ToString() != filter) continue;
                var group = all.Where(d => d.Slot == slot).ToList();
                Flowc.Header(CosmeticCatalog.SlotName(slot),
                    $"{group.Count(d => CosmeticsClient.Entitled.Contains(d.Id))} unlocked");
                foreach (var def in group) Row(list, Flowc, def, w);
            }
            // The content height is set to the final flow y, so the scroll range covers every row,
            // before the old scroll position is restored.
            UiKit.SetScrollHeight(list, Flowc.Y);
            UiKit.RestoreScroll(list, scrolled);
        }

        static string Status()
        {
            // Offline, the text depends on whether LocalUnlockAll is on. Online, a single realm
            // message is used.
            if (!CosmeticsClient.Online)
                return CosmeticsClient.LocalUnlockAll.Value
                    ? "Single player: every cosmetic is unlocked for testing."
                    : "Cosmetics are worn on the realm. Try them on here: only you see them.";
            return "Cosmetics are earned by playing on the realm. Try any of them on here: only you see it.";
        }

        static string LockedWhy(CosmeticDef def)
        {
            // Earned items read as not unlocked yet. IapVipClan items read as not unlocked on this
            // account. Any other source is realm-only.
            if (def.Source == CosmeticSource.Earned) return "not unlocked yet";
            return def.Source == CosmeticSource.IapVipClan
                ? "not unlocked on this account"
                : "worn on the realm only";
        }

        /// <summary>
        /// Measures the wrapped description at descW. It builds a throwaway caption, reads
        /// preferredHeight, then destroys it immediately so it never draws. The result is rounded
        /// up and is never below 18.
        /// </summary>
        static float DescHeight(Transform parent, string desc, float descW)
        {
            var measure = UiKit.MakeText(parent, desc, TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft);
            measure.horizontalOverflow = HorizontalWrapMode.Wrap;
            measure.verticalOverflow = VerticalWrapMode.Overflow;
            measure.rectTransform.anchorMin = measure.rectTransform.anchorMax =
                measure.rectTransform.pivot = new Vector2(0f, 1f);
            measure.rectTransform.sizeDelta = new Vector2(descW, 20f);
            float notes = Mathf.Ceil(measure.preferredHeight);
            UnityEngine.Object.DestroyImmediate(measure.gameObject);
            return Mathf.Max(notes, 18f);
        }

        static void Row(RectTransform parent, Flow flow, CosmeticDef def, float width)
        {
            bool has = CosmeticsClient.Entitled.Contains(def.Id);
            bool worn = CosmeticsClient.IsWorn(def.Id);
            // Trying on means the preview map holds this slot with this exact id. Another item
            // previewed in the same slot does not count.
            bool trying = CosmeticsClient.Preview.TryGetValue(def.Slot, out var peek) && peek == def.Id;
            // Text column width: the row width minus the left offset, the right column and an 8
            // margin.
            float textW = width - TextX - RightCol - 8f;
            float descH = DescHeight(parent, def.Description, textW);
            // Example: a 40-high description needs 34 + 40 + 8 = 82, so the row grows past RowMin.
            // An 18-high one needs 60 and stays at 78.
            float rowNeed = Mathf.Max(RowMin, DescY + descH + 8f);

            // Worn takes precedence over trying on for the accent: green for worn, info colour for
            // a try-on, none otherwise.
            var row = flow.Row(rowNeed, selected: worn || trying, gap: 6f,
                accent: worn ? Theme.Good : (trying ? Theme.Info : (Color?)null));
            // Falls back to the Feathers icon when the definition's icon cannot be found.
            var slot = UiKit.Slot(row, 48f, UiKit.ItemIcon(def.Icon) ?? UiKit.ItemIcon("Feathers"));
            UiKit.PlaceBox(slot.Root, 8f, 8f, 48f, 48f);
            // IapVipClan items get a gold rarity border on the icon.
            if (def.Source == CosmeticSource.IapVipClan) UiKit.SetRarity(slot, Theme.GoldBright, 2);

            string tag = def.Source == CosmeticSource.IapVipClan
                ? Theme.Tint("VIP", Theme.HexGold)
                : def.Source == CosmeticSource.Earned ? Theme.Tint("Reward", Theme.HexInfo)
                : Theme.Tint("Free", Theme.HexGood);
            UiKit.Fill(UiKit.Box("Name", row, TextX, NameY, textW, NameH),
                $"{def.Name}   {tag}", TextStyle.BodyBold);
            var notes = UiKit.Fill(UiKit.Box("Desc", row, TextX, DescY, textW, descH),
                def.Description, TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft);
            notes.horizontalOverflow = HorizontalWrapMode.Wrap;
            notes.verticalOverflow = VerticalWrapMode.Overflow;

            // The id is copied into a local for the button closures.
            string id = def.Id;
            // Owned items toggle with Wear(id, !worn). Unowned items always bind TryOn(id),
            // whether the label reads Stop or Try on.
            if (has)
                UiKit.Button(row, worn ? "Take off" : "Wear", worn ? ButtonKind.Secondary : ButtonKind.Primary,
                    new Vector2(1f, 1f), new Vector2(-70f, -26f), 120f,
                    () => CosmeticsClient.Wear(id, !worn));
            else
                UiKit.Button(row, trying ? "Stop" : "Try on", ButtonKind.Secondary,
                    new Vector2(1f, 1f), new Vector2(-70f, -26f), 120f, () => CosmeticsClient.TryOn(id));

            // Only one state shows, in order: worn, then trying on, then the locked reason. An
            // owned, unworn, untried item shows none.
            string state = worn ? Theme.Tint("worn", Theme.HexGood)
                : (trying ? Theme.Tint("trying on", Theme.HexInfo)
                : (!has ? Theme.Tint(LockedWhy(def), Theme.HexMuted) : ""));
            if (state.Length > 0)
                UiKit.Fill(UiKit.Box("State", row, width - RightCol - 4f, 46f, RightCol, 22f), state,
                    TextStyle.Caption, align: TextAnchor.MiddleCenter).horizontalOverflow = HorizontalWrapMode.Wrap;
            // The tooltip text depends on ownership and, for unowned items, on whether the item is
            // an Earned reward.
            HoverTip.Add(row, has
                ? "Yours. Wear it, take it off, or try another."
                : (def.Source == CosmeticSource.Earned ? "A reward for playing on the realm. Try it on to see it on you; only you see the try-on." : "Try it on to see it on you; only you see the try-on."));
        }
    }
}
