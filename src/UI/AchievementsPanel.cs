using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Progression;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The achievements page of the hero window: a point-count header over a
    /// left category rail, with the achievement list to the right of the rail.
    /// One row height, one scroll, one layout for every list.
    /// </summary>
    public static class AchievementsPanel
    {
        public static bool IsOpen => HeroWindow.Showing(HeroWindow.Page.Achievements);

        public static void Open()
        {
            // Clearing the cache makes the next Tick rebuild, even if every part of the key is
            // unchanged since the page was last shown.
            _built = null;
            HeroWindow.Show(HeroWindow.Page.Achievements);
        }

        /// <summary>Header search, the one visible search in the window.</summary>
        public static void SetSearch(string text)
        {
            _query = text ?? "";
            // The key in Tick leaves out the query, so clearing the cache here is what makes a new
            // search take effect.
            _built = null;
        }

        public static void Tick()
        {
            if (!IsOpen)
            {
                // Closing drops the cached key and the query, so the page reopens with an empty
                // search and a full rebuild.
                _built = null;
                _query = "";
                return;
            }
            var p = Player.m_localPlayer;
            // With no local player nothing is built and the cache is left as it is, so the build
            // happens once a player exists.
            if (p == null) return;
            HeroWindow.Place();
            // The key covers every moving part so the page neither flickers each
            // frame nor goes stale when the rolled set or the seen rules change.
            var key = string.Format("{0}|{1}|{2}|{3}|{4}", Achievements.Version, Seen.Version, Seen.ShowAll, ProgressionKeys.Synced, ProgressionKeys.Keys.Count());
            if (_built == key) return;
            _built = key;
            Build(p);
        }

        // The header, the content row above the footer strip, and the body that
        // the scroll view grows out of.
        private const float HeaderLineH = 40f, HeaderGap = 16f;
        private const float HeaderH = 56f;
        private const float PlaqueW = 280f; // points plaque
        private const float SearchW = 260f; // achievement search
        private const float FramePadL = 12f, FramePadT = 12f, FramePadR = 8f, FramePadB = 12f;
        private const float ScrollW = 14f;  // track(8)+gap(4)+pad(2)
        private const float ListPad = 4f;   // bottom breathing room, cards only
        private const float Pad = 14f;

        // One card per row: every achievement gets its own row and the
        // category shows as one solid run.
        private const float IconS = 44f;
        private const float TextX = 14f + IconS + 14f; // 72
        private const float TitleY = 13f, TitleH = 24f;
        private const float DescY = TitleY + TitleH + 2f; // 39
        private const float CardMinH = 68f;
        private const float CardGap = 10f;
        private const float ColW = 170f;   // for the progress bar
        private const float ColWide = 260f; // for the earned date
        private const float ColGap = 12f;
        private const float ColReserve = 18f;
        private const float BarH = 22f;

        // Text and chrome come from KitSprites, the kit.
        private const TextStyle TitleStyle = TextStyle.BodyBold;
        private const TextStyle DescStyle = TextStyle.Small; // one step under the title, roomier for long descriptions
        private const TextStyle SmallStyle = TextStyle.Caption; // points and dates

        /// <summary>
        /// One category's slice for this build. Defs holds only the visible achievements, and
        /// Hidden counts the rest of the category.
        /// </summary>
        private class Group
        {
            public string Category;
            public List<Achievements.Def> Defs;
            public int Hidden;
            public int Earned;
            // Shown count: every visible achievement of the section, plus the
            // number of hidden ones when there are any.
            public string Count => string.Format("{0} / {1}", Earned, Defs.Count) + (Hidden > 0 ? string.Format("  ·  +{0} hidden", Hidden) : "");
        }

        private static string _built;

        private static void Build(Player p)
        {
            var content = HeroWindow.NewContent();
            var groups = Achievements.Categories.Select(cat =>
            {
                // Achievements that BetaAchievements hides for this player are dropped outright,
                // so they are neither shown nor counted as hidden.
                var inCat = Achievements.All.Where(a => a.category == cat && !BetaAchievements.HiddenFor(p, a)).ToList();
                var show = inCat.Where(a => Achievements.Visible(p, a)).ToList();
                return new Group { Category = cat, Defs = show, Hidden = inCat.Count - show.Count, Earned = show.Count(a => Achievements.IsEarned(p, a.id)) };
            }).Where(x => x.Defs.Count > 0 || x.Hidden > 0).ToList();

            // The category rail. Shown count: every visible achievement, so each
            // entry carries one number.
            var entries = groups.Select(x => new CategoryRail.Entry(x.Category, x.Category, string.Format("{0}/{1}", x.Earned, x.Defs.Count))).ToList();
            var all = string.Format("{0}/{1}", groups.Sum(g => g.Earned), groups.Sum(g => g.Defs.Count));
            // Picking on the rail clears the cache, which rebuilds the whole page with the new
            // pick.
            CategoryRail.Build(content, HeroWindow.ContentHeight, HeroWindow.Page.Achievements, entries, all, () => _built = null, all);
            var picked = CategoryRail.Picked(HeroWindow.Page.Achievements, entries, true);

            // The body starts 218 to the right of the content's left edge and takes the rest of
            // the width.
            var width = HeroWindow.ContentWidth - 218f;
            var body = UiKit.Box("Body", content, 218f, 0, width, HeroWindow.ContentHeight);

            // Points plaque: gold star graphic, points in the header font,
            // caption beside it; hovering shows the character/account split.
            // The achievement search sits to its right on the same row.
            var plaqueW = Mathf.Min(PlaqueW, Mathf.Max(160f, width - 260f - HeaderGap));
            var plaque = UiKit.Box("PointsPlaque", body, 0, 0, plaqueW, HeaderLineH);
            UiKit.Inset(plaque).raycastTarget = true;
            UiKit.Img(UiKit.Box("Star", plaque, 14f, (HeaderLineH - ColReserve) / 2f, ColReserve, ColReserve), KitSprites.Star, Theme.GoldBright, false);
            float nameX = 14f + ColReserve + 10f;
            var valueBox = UiKit.Box("Points", plaque, nameX, 0, 120f, HeaderLineH);
            var value = UiKit.Fill(valueBox, string.Format("{0:N0}", Achievements.Points(p)), TextStyle.Header, Theme.GoldBright, TextAnchor.MiddleLeft);
            value.fontSize = 24;
            value.horizontalOverflow = HorizontalWrapMode.Overflow;
            value.raycastTarget = false;
            // The size and the overflow mode are set first so that the measured width matches what
            // is drawn. The caption then starts CardGap after the number.
            var numW = Mathf.Ceil(value.preferredWidth) + 2f;
            valueBox.sizeDelta = new Vector2(numW, HeaderLineH);
            var captionX = nameX + numW + CardGap;
            // The caption box is never narrower than HeaderLineH (40), even when a long number
            // leaves little room.
            var captionBox = UiKit.Box("Caption", plaque, captionX, 0, Mathf.Max(HeaderLineH, plaqueW - captionX - 14f), HeaderLineH);
            var caption = UiKit.Fill(captionBox, "Achievement points", TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleLeft);
            UiKit.OneLine(caption, 4);
            caption.raycastTarget = false;
            HoverTip.Add(plaque, string.Format("Character points: {0:N0}, this character's own (levels, kills, quests...).\n", Achievements.CharacterPoints(p))
                + string.Format("Account points: {0:N0}, seasonal events, beta, pets and collecting:\nearned once, shown on every character, counted once for the account.", Achievements.AccountPoints(p)));

            var host = UiKit.Box("Host", body, 0, HeaderH, width, Mathf.Max(120f, HeroWindow.ContentHeight - HeaderH));
            // The closure keeps the groups and the pick from this build. Typing only rebuilds what
            // is inside the host.
            Action rebuild = () => BuildBody(host, p, groups, picked, width);

            // Search box at the right edge of the header row.
            var search = UiKit.Input(body, "Search achievements", _query, new Vector2(0, 1), Vector2.zero, SearchW, InputField.ContentType.Standard, 40, HeaderLineH);
            UiKit.PlaceBox((RectTransform)search.transform, width - SearchW, 0, SearchW, HeaderLineH);
            // The cache is not cleared here, so Tick does not rebuild the header, and the search
            // field stays in place while the list under it is redrawn.
            search.onValueChanged.AddListener(v => { _query = v ?? ""; rebuild(); });
            rebuild();
        }

        private static string _query = "";

        private static void BuildBody(RectTransform host, Player p, List<Group> groups, string picked, float width)
        {
            // Destroy only acts at the end of the frame. Hiding the old rows first keeps them from
            // drawing beside the new ones until then.
            for (int i = host.childCount - 1; i >= 0; i--) { var c = host.GetChild(i).gameObject; c.SetActive(false); UnityEngine.Object.Destroy(c); }

            var frame = UiKit.Stretch("Frame", host, 0f);
            UiKit.Inset(frame);
            var area = UiKit.Stretch("Area", frame, FramePadL, FramePadT, FramePadR, FramePadB);
            var content = UiKit.ScrollView(area, out var sr);
            // The list width is the body width less the frame padding, the scrollbar and both list
            // pads. A width of 600 gives 600 - 12 - 8 - 14 - 8 = 558.
            var inner = width - FramePadL - FramePadR - ScrollW - ListPad * 2f;
            var list = new Flow(content, 0f, 4f, 4f);

            // A query of only spaces counts as empty and falls through to the summary or the
            // category view.
            var query = _query.Trim();
            if (query.Length > 0)
            {
                // Global search: names and descriptions, across categories.
                Results(content, list, p, groups, query, inner);
            }
            else if (picked.Length == 0)
            {
                Summary(content, list, p, groups, inner);
            }
            else
            {
                foreach (var g in groups)
                {
                    if (picked != "*" && g.Category != picked) continue;
                    // One-category view needs no section band: the rail names it.
                    if (picked == "*") Section(list, g.Category, g.Count);
                    foreach (var a in g.Defs) Card(content, list, p, a, inner);
                    // Name the hidden achievements on their own line instead of
                    // leaving the spare count unexplained.
                    if (picked != "*" && g.Hidden > 0)
                    {
                        list.Space(4f);
                        list.Note("+" + g.Hidden + " hidden " + (g.Hidden == 1 ? "achievement" : "achievements") + ": " + (g.Hidden == 1 ? "it shows" : "they show") + " as your journey reaches " + (g.Hidden == 1 ? "it" : "them") + ".", 28f, TextAnchor.MiddleCenter);
                    }
                }
            }
            // The scroll height is set last, once the list knows how far down it reached.
            UiKit.SetScrollHeight(content, list.Y + ListPad);
        }

        // Section line: text left, number right, rule under it. One definition for both sections, so
        // Summary and the per-category headers cannot drift apart again.
        private static void Section(Flow list, string text, string right = null)
        {
            // The gap is left out when nothing has been placed yet, so the first section sits at
            // the top.
            if (list.Y > 1f) list.Space(Pad);
            list.Header(text, right);
            list.Space(4f);
        }

        /// <summary>Header search across every category, names and descriptions.</summary>
        private static void Results(RectTransform content, Flow list, Player p, List<Group> groups, string q, float inner)
        {
            int total = 0;
            foreach (var g in groups)
            {
                // Only visible achievements are searched, so a hidden one never matches. The match
                // is a case-insensitive substring of the name or the description.
                var hits = g.Defs.Where(a =>
                    Achievements.ShownName(p, a).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    Achievements.ShownDescription(p, a).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                if (hits.Count == 0) continue;
                Section(list, g.Category, hits.Count + " found");
                foreach (var a in hits) Card(content, list, p, a, inner);
                total += hits.Count;
            }
            // The search is over every category, so the "no match" note appears only when no
            // category found anything.
            if (total == 0)
            {
                list.Space(12f);
                list.Note("No achievement matches \"" + q + "\".", HeaderLineH, TextAnchor.MiddleCenter);
            }
        }

        private static void Summary(RectTransform content, Flow list, Player p, List<Group> groups, float inner)
        {
            // Recent first: the last few earned, across every category.
            Section(list, "Recent achievements");
            // Only earned achievements are ordered, newest earned time first, and at most four are
            // kept.
            var recent = groups.SelectMany(g => g.Defs).Where(a => Achievements.IsEarned(p, a.id))
                .OrderByDescending(a => Achievements.Of(p).Earned[a.id]).Take(4).ToList();
            if (recent.Count == 0)
            {
                list.Note("Nothing earned yet. Go and do something worth remembering.", HeaderLineH, TextAnchor.MiddleCenter);
            }
            foreach (var a in recent) Card(content, list, p, a, inner);

            // One number for every section (the card graphics carry the detail).
            Section(list, "Progress overview");
            var earned = groups.Sum(g => g.Earned);
            var total = groups.Sum(g => g.Defs.Count);
            var hidden = groups.Sum(g => g.Hidden);
            var ov = list.Strip(BarH, 6f);
            UiKit.Fill(UiKit.Box("Label", ov, 2f, 0f, inner * 0.6f, BarH), "All achievements", TextStyle.Small, Theme.Text, TextAnchor.MiddleLeft);
            // The label takes 60% of the row and the hidden count the other 40%, less 2,
            // right-aligned.
            UiKit.Fill(UiKit.Box("Hidden", ov, inner * 0.6f, 0f, inner * 0.4f - 2f, BarH), hidden > 0 ? "+" + hidden + " hidden" : "", TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleRight);
            Bar(list.Strip(28f, ColReserve), 0f, 0f, inner, 28f, earned, total, string.Format("{0} / {1} earned", earned, total), 16);

            // Section cards in two columns scaled to the content width:
            // name top-left, hidden count top-right, bar under it.
            const float GAP = HeaderGap;
            // Two columns with HeaderGap between them. An inner width of 558 gives floor((558 -
            // 16) / 2) = 271.
            var cw = Mathf.Floor((inner - GAP) / 2f);
            // Groups go two to a row. With an odd count, the last row has only a left cell.
            for (int i = 0; i < groups.Count; i += 2)
            {
                var row = list.Strip(64f, CardGap);
                for (int k = 0; k < 2 && i + k < groups.Count; k++)
                {
                    var g = groups[i + k];
                    var earnedCat = g.Earned;
                    // g is declared inside the loop, so each cell's click opens its own category,
                    // then clears the cache to rebuild.
                    var cell = UiKit.Card(UiKit.Box("Cell", row, k * (cw + GAP), 0f, cw, 64f), 0f, 64f, false, () => { HeroWindow.SetCategory(HeroWindow.Page.Achievements, g.Category); _built = null; });
                    // The name leaves a 12 margin each side, and another 104 when the hidden tag
                    // shares the line.
                    UiKit.OneLine(UiKit.Fill(UiKit.Box("Name", cell, 12f, 9f, cw - TitleH - (g.Hidden > 0 ? 104f : 0f), 20f), g.Category, TextStyle.Small, Theme.Text, TextAnchor.MiddleLeft), 4);
                    if (g.Hidden > 0)
                    {
                        UiKit.Fill(UiKit.Box("Hidden", cell, cw - 12f - 96f, 9f, 96f, 20f), "+" + g.Hidden + " hidden", TextStyle.Caption, Theme.TextMuted, TextAnchor.MiddleRight);
                    }
                    Bar(cell, 12f, 35f, cw - TitleH, 20f, earnedCat, g.Defs.Count, string.Format("{0} / {1}", earnedCat, g.Defs.Count), 15);
                }
            }
        }

        // A count with a bar, one rule for every progress bar in the window.
        private static void Bar(RectTransform parent, float x, float y, float w, float h, int have, int total, string text, int font)
        {
            // Bar placed from the parent's top-left corner.
            var pbar = new ProgressBar(parent, new Vector2(0f, 1f), new Vector2(x, -y), new Vector2(w, h), Theme.Gold, text != null ? font : 1, new Vector2(0f, 1f));
            // A category with only hidden achievements has a total of 0. It shows an empty bar
            // instead of dividing by zero.
            float target = total > 0 ? (float)have / total : 0f;
            pbar.Snap(target);
            pbar.Set(target, text);
        }

        // Height a text of this style needs at a given width, measured on a scratch
        // label: rects never grow, the number would draw over the next card's text.
        private static float DescHeight(Transform parent, string desc, float descW)
        {
            var m = UiKit.MakeText(parent, desc, DescStyle, Theme.TextDim, TextAnchor.UpperLeft);
            m.horizontalOverflow = HorizontalWrapMode.Wrap;
            m.verticalOverflow = VerticalWrapMode.Overflow;
            m.rectTransform.pivot = new Vector2(0, 1); m.rectTransform.anchorMin = m.rectTransform.anchorMax = new Vector2(0, 1);
            m.rectTransform.sizeDelta = new Vector2(descW, 20f);
            // The height is rounded up and never less than 20, the height one line is given.
            var h = Mathf.Ceil(m.preferredHeight);
            // The scratch label is made under the real parent. It is removed at once so it never
            // draws or lingers until the frame ends.
            UnityEngine.Object.DestroyImmediate(m.gameObject);
            return Mathf.Max(h, 20f);
        }

        private static void Icon(RectTransform row, bool done, float h)
        {
            // The icon slot in two states: unearned and earned.
            var iconBox = UiKit.Box("Icon", row, 14f, Mathf.Round((h - IconS) / 2f), IconS, IconS);
            UiKit.Img(iconBox, KitSprites.Slot, done ? Color.white : new Color(0.8f, 0.8f, 0.8f, 0.85f));
            if (done) UiKit.Img(UiKit.Stretch("Glow", iconBox, 1f), KitSprites.InnerGlow, new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0.30f));
            UiKit.Img(UiKit.Stretch("Rim", iconBox, 0f), KitSprites.Outline, done ? new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0.95f) : new Color(Theme.GoldDim.r, Theme.GoldDim.g, Theme.GoldDim.b, 0.45f));
            UiKit.Img(UiKit.Stretch("Star", iconBox, 11f), KitSprites.Star, done ? Theme.GoldBright : new Color(1f, 1f, 1f, 0.16f), false).preserveAspect = true;
        }

        // Every achievement, full description: row height is its own text's
        // height, with the earned date or the progress bar to the right and the
        // points tag at the right edge.
        private static void Card(RectTransform parent, Flow list, Player p, Achievements.Def a, float width)
        {
            bool done = Achievements.IsEarned(p, a.id);
            bool veil = Achievements.Veiled(p, a);
            // Only an earned account achievement asks who earned it. A non-null "by" also switches
            // to the wider date column.
            var by = done && a.account ? Achievements.EarnedBy(p, a.id) : null;
            var col = by != null ? ColWide : ColW;
            var innerRight = width - Pad - IconS;
            var colRight = innerRight - ColGap;
            // Two columns: description to its reserve, the date/progress column
            // (col + the graphic's reserve) to the card's edge.
            float descRight = width - TextX - (70f + col + ColReserve);

            // Wrapped description measured before the card exists: its height
            // sets the card's.
            var desc = Achievements.ShownDescription(p, a);
            float descH = DescHeight(parent, desc, descRight);
            // The card grows with its description but is never under CardMinH. A 20-high
            // description gives 39 + 20 + 13 = 72.
            float h = Mathf.Max(CardMinH, Mathf.Ceil(DescY + descH + TitleY));

            var row = UiKit.Card(parent, list.Y, h, done, null, list.Left, list.Right);
            Icon(row, done, h);

            var nameBox = UiKit.Box("Name", row, TextX, TitleY, descRight, TitleH);
            var name = UiKit.Fill(nameBox, Achievements.ShownName(p, a), TitleStyle, done ? Theme.GoldBright : (veil ? Theme.TextMuted : Theme.Text), TextAnchor.MiddleLeft);
            UiKit.OneLine(name, 4);
            if (a.account)
            {
                // The account tag sits right after the title, measured when built.
                var nameW = Mathf.Min(Mathf.Ceil(name.preferredWidth) + 2f, descRight - TextX - CardGap);
                nameBox.sizeDelta = new Vector2(nameW, TitleH);
                UiKit.Fill(UiKit.Box("Account", row, TextX + nameW + CardGap, TitleY, TextX, TitleH), "Account", TextStyle.Caption, done ? Theme.Gold : Theme.TextMuted, TextAnchor.MiddleLeft);
            }
            var descLabel = UiKit.Fill(UiKit.Box("Desc", row, TextX, DescY, descRight, descH), desc, DescStyle, Theme.TextDim, TextAnchor.UpperLeft);
            descLabel.horizontalOverflow = HorizontalWrapMode.Wrap; descLabel.verticalOverflow = VerticalWrapMode.Overflow;

            if (done)
            {
                // Read only when IsEarned is true, so the earned time is looked up only for earned
                // achievements.
                long ts = Achievements.Of(p).Earned[a.id];
                // Right-aligned like every other numeric in the window.
                var when = UiKit.Box("When", row, colRight - col, Mathf.Round((h - BarH) / 2f), col, BarH);
                // The stored time is Unix seconds, shown as a local calendar date.
                var date = DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime().ToString("yyyy-MM-dd") + (by != null ? " by " + by : "");
                UiKit.Fill(when, "Earned " + date, TextStyle.Caption, new Color(Theme.Good.r, Theme.Good.g, Theme.Good.b, 0.85f), TextAnchor.MiddleRight);
            }
            else if (a.key != "meta" && a.count > 1)
            {
                // One ProgressBar everywhere, vertically centred on the card,
                // ending at the column's right edge.
                var pvalue = Math.Min(Achievements.Counter(p, a.key), (long)a.count);
                var pbar = new ProgressBar(row, new Vector2(0f, 1f), new Vector2(colRight - ColW, -Mathf.Round((h - BarH) / 2f)), new Vector2(ColW, BarH), Theme.Gold, 15, new Vector2(0f, 1f));
                pbar.Snap((float)pvalue / a.count);
                pbar.Set((float)pvalue / a.count, string.Format("{0:N0} / {1:N0}", pvalue, a.count));
            }
            // The points tag, centred on the card's vertical, at innerRight.
            UiKit.PlaceBox(UiKit.PointsTag(row, a.points, done), innerRight, Mathf.Round((h - TitleH) / 2f), IconS, TitleH);

            // The flow moves past the card and its gap, so the next card starts below this card's
            // measured height.
            list.Space(h + CardGap);
        }
    }
}
