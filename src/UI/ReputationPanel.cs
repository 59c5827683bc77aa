/*
 * Builds the Reputation page of the hero window from ReputationClient data. Open clears the
 * signature, shows the page and sends a "state" request. While the page is showing, Tick rebuilds
 * only when the client's version, the Seen version or the ShowAll flag changes. Once the page is
 * hidden, Tick clears the signature so the next showing rebuilds. Build draws a rail of camps and
 * a scrolling list of rows, each with standing, discount, rivals, next reward and a bar through
 * the current band. A camp's name stays hidden until it is discovered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Humans;
using ValheimMMO.Progression;
using ValheimMMO.World;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The Reputation page of the hero window: one band per camp, a bar toward the next
    /// change in standing, and what that standing brings in price and wares.
    /// </summary>
    public static class ReputationPanel
    {
        private const float RowH = 94f;

        /// <summary>
        /// Signature of the last build, as "clientVersion|seenVersion|showAll", for example
        /// "12|3|False".
        /// </summary>
        private static string _built;

        public static bool IsOpen { get { return HeroWindow.Showing(HeroWindow.Page.Reputation); } }

        public static void Open()
        {
            _built = null;
            HeroWindow.Show(HeroWindow.Page.Reputation);
            ReputationClient.Request("state", "");
        }

        public static void Tick()
        {
            if (!IsOpen)
            {
                // Cleared while hidden so the next showing always builds afresh.
                _built = null;
                return;
            }
            if (global::Player.m_localPlayer == null)
            {
                return;
            }
            // Placement runs every Tick, even when nothing is rebuilt.
            HeroWindow.Place();
            string sig = string.Format("{0}|{1}|{2}", ReputationClient.Version,
                Seen.Version, Seen.ShowAll);
            if (_built == sig)
            {
                return;
            }
            _built = sig;
            Build();
        }

        private static void Build()
        {
            RectTransform content = HeroWindow.NewContent();
            // Every camp is listed, including those at exactly zero points.
            var rows = Reputation.Factions.ToList();
            // An undiscovered camp keeps its name hidden on the rail, as in its row.
            var groups = rows.Select(f => new CategoryRail.Entry(f.Id, !Seen.ShowAll && ReputationClient.Points(f.Id) == 0
                && !Seen.Camp(Player.m_localPlayer, f.Id) ? "Undiscovered camp" : f.Name, "")).ToList();
            // Picking on the rail clears _built, so the next Tick rebuilds with the new filter.
            CategoryRail.Build(content, HeroWindow.ContentHeight, HeroWindow.Page.Reputation,
                groups, "", () => { _built = null; }, null);
            // Empty when nothing is picked, and then every camp row is shown.
            string only = CategoryRail.Picked(HeroWindow.Page.Reputation, groups);
            float bodyW = HeroWindow.ContentWidth - 218f;
            RectTransform body = UiKit.Box("Body", content, 218f, 0f, bodyW, HeroWindow.ContentHeight);
            Flow head = new Flow(body, 0f, 0f, 0f);
            // Any non-zero total counts, negative ones included.
            int known = rows.Count(x => ReputationClient.Points(x.Id) != 0);
            // One camp gives "1 camp knows you" and two give "2 camps know you"; before any state
            // arrives, it waits.
            head.Header("Reputation", ReputationClient.State == null
                ? "waiting for the realm"
                : string.Format("{0} camp{1} know{2} you", known, known == 1 ? "" : "s", known == 1 ? "s" : ""));

            ScrollRect sr;
            // The list gets at least 120 of height, however tall the header is.
            RectTransform scrollParent = UiKit.Box("List", body, 0f, head.Y,
                bodyW, Mathf.Max(120f, HeroWindow.ContentHeight - head.Y));
            RectTransform scroll = UiKit.ScrollView(scrollParent, out sr);
            float width = bodyW - 22f;
            Flow f = new Flow(scroll, 0f, 0f, 8f);
            f.Intro(Theme.Tint("Help a camp's people and its outlaws' foes to raise your standing there.",
                Theme.HexDim),
                "Quests for a camp's people and the deaths of the outlaws around it raise your standing "
                + "there. Its quartermaster gives you a better price, Honored, Revered and Exalted bring "
                + "a reward by mail, and Revered and Exalted open wares kept for those it trusts. Camps "
                + "with a rival lose a share of what you earn from its rival. Hostile or worse and its "
                + "people turn you away.", 4f);
            // Shown only once state has arrived, so an empty list is not mistaken for no standing.
            if (known == 0 && ReputationClient.State != null)
            {
                f.Text("No reputation yet. Help the people of the camps to earn their trust.",
                    TextStyle.Small, Theme.TextMuted, TextAnchor.UpperLeft, height: 32f);
            }
            foreach (Reputation.Faction fc in rows)
            {
                if (only.Length > 0 && fc.Id != only)
                {
                    continue;
                }
                // Row places itself at f.Y, so the flow is advanced by hand by the row height plus
                // a 6 gap.
                Row(scroll, fc, f.Y, width);
                f.Space(RowH + 6f);
            }
            UiKit.SetScrollHeight(scroll, f.Y + 8f);
        }

        /// <summary>
        /// Tooltip lines: the camp's points and range, then one line per standing from Friendly to
        /// Exalted with its floor and reward, and one line per rival.
        /// </summary>
        private static string Tip(Reputation.Faction f, int points, Reputation.Standing now)
        {
            var lines = new List<string>
            {
                string.Format("{0}: {1:N0} points ({2:N0} to {3:N0})",
                    f.Name, points, Reputation.Min, Reputation.Max)
            };
            // Relies on the enum order from Friendly to Exalted; standings already reached take
            // their own colour and the rest are dimmed.
            for (Reputation.Standing s = Reputation.Standing.Friendly; s <= Reputation.Standing.Exalted; s++)
            {
                lines.Add(Theme.Tint(string.Format("{0} ({1:N0}): ",
                    Reputation.Name(s), Reputation.Floor(s)) + Reputation.RewardText(f, s),
                    (int)s <= (int)now ? Reputation.ColorOf(s) : Theme.HexDim));
            }
            foreach (KeyValuePair<Reputation.Faction, int> r in Reputation.RivalsOf(f.Id))
            {
                lines.Add(string.Format("Rival: {0}. {1}% of what you earn here is taken from "
                    + "your standing there (never below Neutral).", r.Key.Name, r.Value));
            }
            return string.Join("\n", lines.ToArray());
        }

        private static void Row(RectTransform parent, Reputation.Faction f, float y, float width)
        {
            int points = ReputationClient.Points(f.Id);
            Reputation.Standing now = Reputation.StandingOf(points);
            Color accent;
            ColorUtility.TryParseHtmlString(f.Color, out accent);
            RectTransform row = UiKit.Row(parent, y, RowH, (int)now >= (int)Reputation.Standing.Exalted, null, 0f, 0f, accent);
            UiKit.Img(UiKit.Box("Mark", row, 10f, 10f, 26f, 26f),
                KitSprites.Diamond, accent);
            Player p = Player.m_localPlayer;
            // Hidden only when ShowAll is off, points are zero and the camp itself is unseen.
            bool unseen = !Seen.ShowAll && points == 0 && !Seen.Camp(p, f.Id);
            // Tier is clamped into Zones.All, so tier 9 with six zones checks the last zone.
            bool found = Seen.ShowAll || Seen.Zone(p, Zones.All[Mathf.Clamp(f.Tier, 0, Zones.All.Length - 1)]);
            UiKit.Fill(UiKit.Box("Name", row, 46f, 6f, 300f, 24f),
                unseen ? "Undiscovered camp" : f.Name,
                TextStyle.BodyBold, unseen ? Theme.TextMuted : Theme.Text,
                TextAnchor.MiddleLeft);
            RectTransform standing = UiKit.Box("Standing", row, 46f, 30f, width - 400f, 20f);
            int disc = Reputation.DiscountPct(now);
            string against = string.Join(", ", Reputation.RivalsOf(f.Id)
                .Select(r => r.Key.Name + " " + r.Value + "%").ToArray());
            string note = Reputation.Refuses(now)
                ? Theme.Tint("   its people turn you away", Theme.HexBad)
                : (disc > 0 ? Theme.Tint(string.Format("   {0}% off at the quartermaster", disc), Theme.HexDim) : "");
            // Rivals would name other camps, so they are left out while this camp is undiscovered.
            if (against.Length > 0 && !unseen)
            {
                note += Theme.Tint("   ·   rival: " + against, Theme.HexDim);
            }
            UiKit.Fill(standing,
                Theme.Tint(Reputation.Name(now), Reputation.ColorOf(now)) + note,
                TextStyle.Caption, Theme.Text, TextAnchor.MiddleLeft);
            // The outlaw band is named once either the camp or its zone is known.
            Humans.HumanRoster.Band band = unseen && !found ? null : HumanRoster.ForCamp(f.Id);
            // Below Exalted, this shows the reward of the next standing up.
            string nextReward = now < Reputation.Standing.Exalted
                ? Reputation.RewardText(f, now + 1) : "";
            if (unseen)
            {
                // Cloak name and camp name are swapped for generic words so the hidden camp stays
                // anonymous.
                nextReward = nextReward.Replace(Reputation.CloakName(f), "the camp's cloak")
                    .Replace(f.Name, "the camp");
            }
            // With a band "X", this reads "Foes: X   ·   <next standing>: <reward>"; either part
            // is dropped when empty.
            string nextLine = (band != null ? "Foes: " + band.Name : "")
                + (nextReward.Length > 0
                    ? (band != null ? "   ·   " : "") + Reputation.Name(now + 1) + ": " + nextReward : "");
            UiKit.Fill(UiKit.Box("Next", row, 46f, 52f, width - 56f, 36f),
                Theme.Tint(nextLine, Theme.HexMuted),
                TextStyle.Caption, Theme.Text, TextAnchor.UpperLeft);
            int intoBand, bandSize;
            Reputation.Progress(points, out intoBand, out bandSize);
            ProgressBar bar = new ProgressBar(row, new Vector2(1f, 1f), new Vector2(-12f, -12f),
                new Vector2(Mathf.Min(320f, width - 380f), 22f), accent,
                16, new Vector2(1f, 1f));
            // Fraction through the current band, for example 1,500 of 3,000 gives 0.5; a zero-size
            // band counts as full.
            bar.Snap(bandSize > 0 ? (float)intoBand / bandSize : 1f);
            bar.Set(bandSize > 0 ? (float)intoBand / bandSize : 1f,
                (int)now >= (int)Reputation.Standing.Exalted && intoBand >= bandSize - 1
                    ? "Exalted" : string.Format("{0:N0} / {1:N0}", intoBand, bandSize));
            // No tooltip for undiscovered camps; the text is built when hovered, from the values
            // of this build.
            if (!unseen) ItemTooltip.AttachText(row.gameObject, () => Tip(f, points, now));
        }
    }
}
