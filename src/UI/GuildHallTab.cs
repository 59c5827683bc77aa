/*
 * Draws the guild hall tab of the guild panel from the client's last known hall state, switching
 * among three sub-views by a static index that survives rebuilds. Build runs again on every panel
 * refresh. It first saves the gold amount typed in the treasury field, then draws a tab bar whose
 * clicks set the index, redraw the panel and ask the server for the hall data again. It then hands
 * one Flow to the chosen sub-view and fills the footer with a recall button and the treasury
 * total. Until hall state has arrived, only a waiting note is drawn and the footer gets no
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Guilds;
using static ValheimMMO.UI.UiKit;

namespace ValheimMMO.UI
{
    /// <summary>The first tab: where the guild keeps its own house, its upgrades and its pot of gold.</summary>
    public static class GuildHallTab
    {
        /// <summary>
        /// Height of each upgrade row, also used for the waiting note.
        /// </summary>
        const float UpgradeRowH = 60f;

        /// <summary>
        /// Being static, the chosen sub-view persists across rebuilds; any value other than 1 or 2
        /// shows the Overview.
        /// </summary>
        static int _view;                // 0 Overview, 1 Upgrades, 2 Treasury
        /// <summary>
        /// Set only while the Treasury view is built and cleared at the start of every Build, so a
        /// field from an earlier build is never read later.
        /// </summary>
        static MoneyField _goldInput;
        /// <summary>
        /// Carries the typed gold amount from one build to the next, seeding the new field in
        /// Treasury.
        /// </summary>
        static long _goldValue;

        public static void Build(UiWindow win, RectTransform root, GuildView g)
        {
            // Save the typed amount before the old field is dropped; without this a refresh would
            // wipe what the player was entering.
            if (_goldInput != null) _goldValue = _goldInput.Value;
            _goldInput = null;

            GuildHallView h = GuildHallClient.State;

            TabBar(root, 0f, new[] { "Overview", "Upgrades", "Treasury" }, _view, delegate(int i)
            {
                _view = i;
                GuildPanelRefresh();
            });

            // Content starts 56 px down, below the tab bar drawn at 0.
            Flow flow = new Flow(root, 56f);
            win.NewFooter();

            // The state stays null until the server has answered, so the sub-views never see a
            // null view.
            if (h == null)
            {
                flow.Note("Asking the server about your guild hall...", UpgradeRowH, TextAnchor.MiddleCenter);
                return;
            }
            else if (_view == 1)
            {
                Upgrades(flow, h, win);
            }
            else if (_view == 2)
            {
                Treasury(flow, h, win);
            }
            else
            {
                Overview(flow, h, g);
            }

            // RecallLeft is read as seconds: above one second the label shows whole minutes
            // rounded up, so 61 gives "Recall (2 min)"; otherwise the plain label shows. The
            // button is enabled only when the guild has a hall that is active.
            float recall = GuildHallClient.RecallLeft;
            string recallLabel = recall > 1f ? "Recall (" + Mathf.CeilToInt(recall / 60f) + " min)" : "Recall to the hall";
            win.FooterButton(recallLabel, ButtonKind.Primary, delegate
            {
                GuildHallClient.StartRecall(false);
                GuildPanel.Close();
            }, h.Has && h.Active);

            win.FooterText(Theme.Tint("Treasury ", Theme.HexDim) + Theme.GoldText(h.Gold), Theme.Text);
        }

        /// <summary>
        /// Redraws from the cached state first, then asks for fresh hall data.
        /// </summary>
        static void GuildPanelRefresh()
        {
            GuildPanel.Refresh();
            GuildHallClient.Request("hall", "");
        }

        /// <summary>
        /// Coarse age from two second counts: 30 s gives "1 min ago" (never 0), 7200 gives "2 h
        /// ago", 90000 gives "1 d ago"; a time in the future clamps to 0 and reads "1 min ago".
        /// </summary>
        static string Ago(long now, long then)
        {
            long s = Math.Max(0L, now - then);
            if (s < 3600L) return Math.Max(1L, s / 60L) + " min ago";
            if (s < 86400L) return (s / 3600L) + " h ago";
            return (s / 86400L) + " d ago";
        }

        // ---- Overview ----------------------------------------------------

        static void Overview(Flow flow, GuildHallView v, GuildView g)
        {
            if (v.Has)
            {
                flow.Header("Guild hall", v.Active ? Theme.Tint("active", Theme.HexGood) : Theme.Tint("ward off: perks paused", Theme.HexWarn));

                flow.KeyValue("Where", v.X.ToString("0") + ", " + v.Z.ToString("0") + "  ·  " + v.Radius.ToString("0") + " m around the hearthstone");
                flow.KeyValue("Registered", "by " + v.RegisteredBy + ", " + Ago(v.Now, v.Registered));
                // Lists only upgrades with at least one level, as "Name level".
                string[] built = v.Upgrades.Where(u => u.Level > 0).Select(u => u.Name + " " + u.Level).ToArray();
                flow.KeyValue("Upgrades", built.Length > 0 ? string.Join(", ", built) : "none yet");

                flow.Space(8f);
                flow.Text("Members may use the hall's stations and coffers. Materials put in a Guild Coffer "
                    + "go to the treasury; officers buy upgrades with them. Logging out inside the hall counts "
                    + "as resting at home.", TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft, 44f, 6f);
            }
            else
            {
                flow.Header("Guild hall", Theme.Tint("none", Theme.HexMuted));
                // A lapsed hall's reason is shown only when the server sent one.
                if (!string.IsNullOrEmpty(v.Lapsed))
                {
                    flow.Text(Theme.Tint("The last hall lapsed: " + v.Lapsed + ". Upgrades and the treasury are kept.", Theme.HexWarn), TextStyle.Caption,
                        null, TextAnchor.UpperLeft, 22f, 6f);
                }
                flow.Text("Build a hall with normal pieces, place a Guild Hearthstone inside it (Hammer, Misc) "
                    + "within a ward owned by an officer, and register it: E on the hearthstone.", TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft, 44f, 6f);
                // Requirements may be null; an empty line is drawn then.
                flow.Text(v.Requirements ?? "", TextStyle.Caption, Theme.Text, TextAnchor.UpperLeft, 44f, 6f);
            }

            // Shows at most the first 8 rows of the last requirement check.
            if (v.Report != null && v.Report.Count > 0)
            {
                flow.Header("Last requirement check");
                foreach (string row in v.Report.Take(8))
                {
                    // Any row without the server's green "OK" tag is shown as failing.
                    bool ok = row.StartsWith("<color=#5fd35f>OK</color> ", StringComparison.Ordinal);
                    // The text after the server's OK or MISSING tag; a row without one is shown whole.
                    string text = row.Split(new[] { "</color> " }, 2, StringSplitOptions.None).Last();
                    flow.Text((ok ? Theme.Tint("+ ", Theme.HexGood) : Theme.Tint("- ", Theme.HexBad)) + text,
                        TextStyle.Caption, ok ? Theme.Text : Theme.TextDim, TextAnchor.MiddleLeft, 20f, 2f);
                }
            }

            // Buttons sit in one strip: "Check here" at x 0, 150 px wide, and the next button at x
            // 162, leaving a 12 px gap.
            RectTransform row2 = flow.Strip(40f);
            float x = 0f;
            PlaceInRow(Button(row2, "Check here", ButtonKind.Secondary, delegate { GuildHallClient.Request("hall_check", ""); }).transform as RectTransform, x, 150f, 40f);
            x += 162f;
            if (v.CanManage)
            {
                string reg = v.Has ? "Move hall here" : "Register here";
                // Passing Has lets the same call either register a first hall or move the existing
                // one.
                PlaceInRow(Button(row2, reg, ButtonKind.Primary, delegate { GuildHallClient.Register(v.Has); }, true, false, 180f).transform as RectTransform, x, 180f, 40f);
                if (v.Has)
                {
                    // Closing only sends its request after the player confirms the dialog.
                    PlaceInRow(Button(row2, "Close hall", ButtonKind.Danger, delegate
                    {
                        ConfirmDialog.Show("Close the guild hall", "Stop using this hall? Upgrades and the treasury are kept for the next one.", "Close",
                            delegate { GuildHallClient.Request("hall_abandon", ""); });
                    }).transform as RectTransform, 0f, 150f, 40f, true);
                }
            }
            flow.Note("Stand next to the hearthstone (8 m) to check or register.");
        }

        // ---- Upgrades ----------------------------------------------------

        static void Upgrades(Flow flow, GuildHallView v, UiWindow win)
        {
            flow.Header("Upgrades", v.CanManage ? "officers buy with the treasury" : "officers buy them");

            // Text columns stop 160 px short of the content width to leave room for the Buy
            // button.
            float width = win.ContentWidth;
            foreach (GuildHallView.UpgradeView u in v.Upgrades)
            {
                // Built upgrades get a gold accent.
                RectTransform row = flow.Row(UpgradeRowH, accent: u.Level > 0 ? (Color?)Theme.Gold : null);

                string name = u.Name + "  " + Theme.Tint(u.Level + "/" + u.Max, Theme.HexGold);
                RowText(row, name, TextStyle.BodyBold, 16f, width - 160f, height: 22f, y: 18f);
                string status = u.Level > 0 ? Theme.Tint("Now: " + u.Current, Theme.HexGood) : Theme.Tint(u.Description, Theme.HexDim);
                RowText(row, status, TextStyle.Caption, 16f, width - 160f, height: 18f);

                string cost;
                // A null Next marks the highest level: no cost line and no Buy button.
                if (u.Next == null)
                {
                    cost = Theme.Tint("Highest level", Theme.HexMuted);
                }
                else
                {
                    // Materials are listed by localized name with their counts, then gold; the
                    // list turns green when Missing is null.
                    List<string> parts = u.Cost.Select(kv => kv.Value + " " + ItemName(kv.Key)).ToList();
                    if (u.Gold > 0) parts.Add(Currency.Economy.Format(u.Gold));
                    cost = Theme.Tint("Next: " + u.Next, Theme.HexText) + Theme.Tint("  ·  " + string.Join(", ", parts.ToArray()),
                        u.Missing == null ? Theme.HexGood : Theme.HexDim);
                }
                RowText(row, cost, TextStyle.Caption, 16f, width - 160f, height: 18f, y: -20f);

                if (u.Next != null && v.CanManage)
                {
                    // The id is copied per row so each Buy button sends its own upgrade.
                    string upgradeId = u.Id;
                    // Only managers see Buy, and only when a next level exists; CanBuy decides
                    // whether it is enabled.
                    RowButton(row, "Buy", 10f, 110f,
                        delegate { GuildHallClient.Request("hall_upgrade", upgradeId); }, u.CanBuy, ButtonKind.Primary);
                }
            }

            // Only the first upgrade lacking something gets a note explaining what, and only for
            // managers.
            GuildHallView.UpgradeView stuck = v.Upgrades.FirstOrDefault(u => u.Next != null && u.Missing != null && v.CanManage);
            if (stuck != null)
            {
                flow.Note(stuck.Name + ": " + stuck.Missing);
            }
            flow.Note("Crafted gear stops at Rare: the workshop improves the odds, never past it.");
        }

        /// <summary>The localized name of an item prefab, or the prefab name when it is unknown.</summary>
        static string ItemName(string prefab)
        {
            // Falls back to the prefab name when ObjectDB is not loaded, the prefab is unknown or
            // it has no ItemDrop.
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            string n = go != null ? go.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name : null;
            return n != null ? Localization.instance.Localize(n) : prefab;
        }

        // ---- Treasury ----------------------------------------------------

        static void Treasury(Flow flow, GuildHallView v, UiWindow win)
        {
            float width = win.ContentWidth;
            flow.Header("Treasury", Theme.GoldText(v.Gold));

            // Coffer materials are listed by count, largest first.
            string coffer = v.Coffer.Count == 0 ? "No materials yet. Put materials in a Guild Coffer inside the hall."
                : string.Join("  ·  ", v.Coffer.OrderByDescending(kv => kv.Value).Select(kv => ItemName(kv.Key) + " " + kv.Value).ToArray());
            // The box is 62 px tall and truncates, so a long list is cut off.
            flow.Text(coffer, TextStyle.Caption, Theme.Text, TextAnchor.UpperLeft, 62f, 6f).verticalOverflow = VerticalWrapMode.Truncate;

            RectTransform row = flow.Strip(40f);
            // Assigned to the static field so the next Build can save what was typed.
            _goldInput = MoneyField.Create(row, _goldValue, new Vector2(0f, 0.5f), Vector2.zero, 210f);
            PlaceInRow(_goldInput.Root, 0f, 210f, 36f);

            PlaceInRow(Button(row, "Give money", ButtonKind.Primary, delegate
            {
                long amount = _goldInput.Value;
                // Zero or negative amounts are ignored, and the field is cleared only when the
                // contribution call reports success.
                if (amount > 0 && GuildHallClient.ContributeGold(amount)) { _goldValue = 0; _goldInput.Value = 0; }
            }).transform as RectTransform, 222f, 150f, 40f);

            RowText(row, Theme.Tint("Your purse: ", Theme.HexDim) + Theme.GoldText(Currency.Gold.Get(Player.m_localPlayer)),
                TextStyle.Caption, 0f, 200f, fromRight: true);

            if (v.Top.Count > 0)
            {
                // The first five givers are shown as "name (amount)".
                flow.Text(Theme.Tint("Top givers: ", Theme.HexDim) + string.Join(", ", v.Top.Take(5)
                    .Select(kv => kv.Key + " (" + kv.Value + ")").ToArray()),
                    TextStyle.Caption, Theme.Text, TextAnchor.MiddleLeft, 22f, 6f);
            }

            flow.Header("Contribution log");
            // With an empty log this returns early, so nothing may be added after the log.
            if (v.Log.Count == 0)
            {
                flow.Note("Nothing yet.", 22f, TextAnchor.MiddleCenter);
                return;
            }
            // At most 8 entries; an entry without a name shows its text alone.
            foreach (HallLogEntry e in v.Log.Take(8))
            {
                string who = string.IsNullOrEmpty(e.Name) ? "" : Theme.Tint(e.Name, Theme.HexGold) + " ";
                Text t = flow.Text(who + e.Text + "  " + Theme.Tint(Ago(v.Now, e.T), Theme.HexMuted),
                    TextStyle.Caption, Theme.Text, TextAnchor.MiddleLeft, 20f, 2f);
                t.supportRichText = true;
            }
        }
    }
}
