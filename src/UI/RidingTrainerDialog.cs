/*
 * Shows a riding trainer window with two tabs, riding tiers and account mounts, for one NPC at a
 * time. Open records the NPC, creates the window if needed and draws it. Tick closes the window on
 * Esc, when the player or NPC is gone, or beyond 6 m, and redraws whenever MountClient.Version
 * moves. Rebuild redraws everything from the static tab, NPC and window state. Learning and buying
 * pass through a confirm dialog and then MountClient, and redraw only if the window is still open.
 */
using System;
using System.Linq;
using UnityEngine;
using ValheimMMO.Currency;
using ValheimMMO.Mounts;
using ValheimMMO.Npcs;
using ValheimMMO.WowHud;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Riding trainer: the riding tiers (the trainer's trade, learned in order)
    /// and the mounts themselves, which belong to the account once bought and
    /// can be put on the action bar.
    ///
    /// Only Arnbjorn teaches riding: any other riding trainer keeps the stables
    /// but does not teach.
    /// </summary>
    public static class RidingTrainerDialog
    {
        private const float Width = 720, Height = 640;
        private const float RowH = 84f;
        private enum Tab { Riding, Mounts }
        /// <summary>
        /// Static, so the chosen tab survives closing and reopening the window.
        /// </summary>
        private static Tab _tab = Tab.Riding;
        /// <summary>
        /// Version last drawn. Tick redraws on any difference, so changes made outside this dialog
        /// still show up.
        /// </summary>
        private static int _shownVersion = -1;
        private static UiWindow _win;
        private static QuestNpc _npc;

        public static bool IsOpen { get { return _win != null && _win.IsOpen; } }
        /// <summary>
        /// False when no NPC is set. Only the def id decides, not the trainer role.
        /// </summary>
        public static bool Teaches { get { return _npc != null && _npc.Def.id == "arnbjorn"; } }

        public static void Open(QuestNpc npc)
        {
            // Opening a different NPC that does not teach jumps to Mounts, because its Riding tab
            // only offers "Taught at" rows. Reopening the same NPC, or switching to Arnbjorn,
            // keeps the last tab.
            if (_npc != npc && npc != null && npc.Def.id != "arnbjorn")
                _tab = Tab.Mounts;
            _npc = npc;

            // The window is rebuilt if it was never made or has been destroyed. Close is passed in
            // as its close callback.
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("RidingTrainerDialog", Width, Height, Close);
            _win.Open();
            Rebuild();
        }

        public static void Close()
        {
            // Makes Close a no-op on a closed or missing window.
            if (!IsOpen) return;
            _win.Close();
        }

        public static void Tick()
        {
            if (!IsOpen) return;
            var p = Player.m_localPlayer;
            if (p == null || _npc == null || UiKit.EscPressed() ||
                Vector3.Distance(p.transform.position, _npc.transform.position) > 6f)
            {
                Close();
                return;
            }
            // Redraws only on a version change, not on every Tick.
            if (MountClient.Version != _shownVersion) Rebuild();
        }

        private static void Rebuild()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            // Recorded before drawing, so the next Tick does not redraw again unless the version
            // changes.
            _shownVersion = MountClient.Version;

            _win.SetTitle(_npc.Def.name,
                string.IsNullOrEmpty(_npc.Def.title) ? "Riding Trainer" : _npc.Def.title);

            // The tab labels follow enum order, and the click index maps back through the same
            // array. Picking a tab redraws with it.
            var tabs = (Tab[])Enum.GetValues(typeof(Tab));
            _win.SetTabs(Array.ConvertAll(tabs, t => t.ToString()), (int)_tab, i =>
            {
                _tab = tabs[i];
                Rebuild();
            });

            var c = _win.NewContent();
            var tier = MountCatalog.Tier(MountClient.Tier);
            // The header has three states: records not loaded, no tier, or the tier's speed. A
            // SpeedBonus of 0.25 shows as "+25%".
            string riding = !MountClient.Ready ? "Checking your records..." :
                tier == null ? "You don't know how to ride yet" :
                    $"{tier.Name}: mounts run at {MountCatalog.Speed(tier.Tier):0.#} m/s " +
                    $"(+{Mathf.RoundToInt(tier.SpeedBonus * 100f)}%)";
            UiKit.SectionHeader(c, 0f, riding);

            var list = UiKit.ScrollView(UiKit.Stretch("List", c, 0f, 40f, 0f, 36f),
                out var scroll);
            var flow = new Flow(list);

            string note;
            if (_tab == Tab.Riding)
            {
                note = Teaches
                    ? "Riding is learned once per character, in order. Every mount you own runs at your riding speed."
                    : "I keep the stables, I don't teach. Arnbjorn at Fuling Front, on the Plains, teaches riding.";
                // Every tier gets a row, known or not, in catalog order.
                foreach (var t in MountCatalog.Tiers)
                    TierRow(flow, p, t);
            }
            else
            {
                note = "Mounts belong to your account: every character with the riding skill can ride them. Not indoors, in water or in combat.";
                // Reward mounts are left out of the shop list.
                foreach (var d in MountCatalog.Available().Where(m => !m.Reward))
                    MountRow(flow, p, d);
            }
            // flow.Y is the total height of the rows added, so the scroll area fits them.
            UiKit.SetScrollHeight(list, flow.Y);

            var info = UiKit.Rect("Note", c, new Vector2(.5f, 0f), Vector2.zero, new Vector2(0f, 28f),
                new Vector2(.5f, 0f));
            // Stretches the note across the full bottom edge, 28 high.
            info.anchorMin = new Vector2(0f, 0f); info.anchorMax = new Vector2(1f, 0f);
            UiKit.Fill(info, note, TextStyle.Caption, color: Theme.TextMuted,
                    align: TextAnchor.MiddleCenter);

            _win.NewFooter();
            _win.FooterButton("Goodbye", ButtonKind.Secondary, Close);
            _win.FooterText(Theme.GoldText(Currency.Gold.Get(p)));
        }

        private static void TierRow(Flow flow, Player p, RidingTier t)
        {
            // Any tier at or below the learned tier number counts as known.
            bool known = MountClient.Tier >= t.Tier;
            var row = flow.Row(RowH,
                accent: known ? (Color?)Theme.Good : null, gap: 8f);
            var text = UiKit.Stretch("Text", row, 16f, 8f, 200f, 8f);
            string meta = Theme.Tint(
                $"  Level {t.Level}, mounts +{Mathf.RoundToInt(t.SpeedBonus * 100f)}% speed",
                Theme.HexInfo);
            string name = Theme.Tint(t.Name, known ? Theme.HexGold : Theme.HexText) + meta;
            UiKit.Fill(text, name, TextStyle.BodyBold, color: Theme.Text, align: TextAnchor.UpperLeft,
                bottom: 46f);
            // The on-foot speed is a fixed 7, formatted as "7".
            var desc = UiKit.Fill(text,
                $"{MountCatalog.Speed(t.Tier):0.#} m/s, running on foot is {7f:0} m/s.",
                TextStyle.Caption, color: Theme.TextDim,
                align: TextAnchor.UpperLeft, top: 26f);
            desc.verticalOverflow = VerticalWrapMode.Truncate;

            // The checks run in order: known, then a trainer who doesn't teach, then the Learn
            // button.
            if (known)
            {
                UiKit.RowText(row, Theme.Tint("Known", Theme.HexGood), TextStyle.BodyBold, 24f, 120f);
                return;
            }
            if (!Teaches)
            {
                UiKit.RowText(row, Theme.Tint("Taught at Fuling Front", Theme.HexInfo), TextStyle.Caption, 24f, 200f);
                return;
            }
            // Null means learning is allowed. Otherwise it holds the reason, which disables the
            // button and is appended in red to the description.
            string why = MountClient.CanLearn(p, t);
            UiKit.RowButton(row, "Learn (" + Economy.Format(t.Price) + ")", 16f, 170f,
                () =>
                {
                    ConfirmDialog.Show("Learn " + t.Name,
                        "Learn " + t.Name + " for " + Economy.Format(t.Price) + "?",
                        "Learn", () =>
                        {
                            // Reads the local player at click time, not the captured one. Failures
                            // show a toast. The redraw is skipped if the window closed while the
                            // confirm was up.
                            string e = MountClient.Learn(Player.m_localPlayer, t);
                            if (e != null) Toast.Show(e, Theme.Bad);
                            if (IsOpen) Rebuild();
                        });
                }, why == null, ButtonKind.Primary);
            if (why != null) desc.text = desc.text + "  " + Theme.Tint(why, Theme.HexBad);
        }

        private static void MountRow(Flow flow, Player p, MountDef d)
        {
            // Ownership is account-wide, so an owned mount needs no tier check to be placed.
            bool owned = MountClient.Owns(d.Id);
            var row = flow.Row(RowH,
                accent: owned ? (Color?)Theme.Good : null, gap: 8f);
            var icon = UiKit.Slot(row, 56f, MountCatalog.Icon(d));
            // Centres the 56×56 icon vertically, 42 in from the left edge.
            UiKit.Place(icon.Root, new Vector2(0f, .5f),
                new Vector2(42f, 0f), new Vector2(56f, 56f));
            var text = UiKit.Stretch("Text", row, RowH, 8f, 200f, 8f);
            // The mount's minimum tier is shown in red when the player's riding tier is below it.
            string tier = Theme.Tint("  " + MountCatalog.Tier(d.MinTier).Name,
                MountClient.Tier >= d.MinTier ? Theme.HexInfo : Theme.HexBad);
            string name = Theme.Tint(d.Name, owned ? Theme.HexGold : Theme.HexText) + tier;
            UiKit.Fill(text, name, TextStyle.BodyBold, color: Theme.Text, align: TextAnchor.UpperLeft,
                bottom: 46f);
            UiKit.Fill(text, d.Description, TextStyle.Caption, color: Theme.TextDim,
                align: TextAnchor.UpperLeft, top: 26f)
                .verticalOverflow = VerticalWrapMode.Truncate;

            if (owned)
            {
                UiKit.RowButton(row, "Put on action bar", 16f, 170f, () =>
                {
                    // A false result is treated as a full action bar.
                    bool placed = ActionBar.PlaceMount(Player.m_localPlayer, d.Id);
                    Toast.Show(placed
                        ? "The " + d.Name + " is on your action bar."
                        : "Your action bar is full: make room and try again.",
                        placed ? Theme.Good : Theme.Bad);
                }, true, ButtonKind.Secondary);
                return;
            }
            // Null enables Buy. Unlike tier rows, the reason is not shown, and the button is only
            // disabled.
            string why = MountClient.CanBuy(p, d);
            UiKit.RowButton(row, "Buy (" + Economy.Format(d.Price) + ")", 16f, 170f,
                () =>
                {
                    ConfirmDialog.Show("Buy " + d.Name,
                        "Buy the " + d.Name + " for " + Economy.Format(d.Price)
                        + "? It belongs to your account.", "Buy", () =>
                        {
                            // Follows the same path as Learn: the current local player, a toast on
                            // error, and a redraw only if still open.
                            string e = MountClient.Buy(Player.m_localPlayer, d);
                            if (e != null) Toast.Show(e, Theme.Bad);
                            if (IsOpen) Rebuild();
                        });
                }, why == null, ButtonKind.Primary);
        }
    }
}
