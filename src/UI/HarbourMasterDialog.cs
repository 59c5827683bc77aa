/*
 * Runs the harbour master's window for one NPC: Open creates or reuses the window and builds it,
 * and Rebuild throws away the content and draws the chosen tab from scratch. Tick closes the
 * window when the player walks off or presses Escape, and rebuilds it when either client's version
 * counter moves, so server updates appear without reopening. The Sailing tab lists training tiers,
 * the Races tab shows either the player's own race or the wager stepper, open lobbies and courses,
 * and the Skill tab lists what the current skill grants. Actions go through SailingClient or
 * SailRaceClient, which return a problem string or null, and a problem is shown as a toast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gold = ValheimMMO.Currency.Gold;
using Economy = ValheimMMO.Currency.Economy;
using SailingCatalog = ValheimMMO.Sailing.SailingCatalog;
using SailingClient = ValheimMMO.Sailing.SailingClient;
using SailRaceCatalog = ValheimMMO.Sailing.SailRaceCatalog;
using SailRaceClient = ValheimMMO.Sailing.SailRaceClient;
using SailingTier = ValheimMMO.Sailing.SailingTier;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The harbour master's window: sailing training, boat races and what the
    /// sailing skill gives.
    /// </summary>
    public static class HarbourMasterDialog
    {
        private const float Width = 720f;
        private const float Height = 640f;
        /// <summary>
        /// Height of each training tier row.
        /// </summary>
        private const float RowH = 84f;
        private enum Tab { Sailing, Races, Skill }

        private static UiWindow _win;
        private static Npcs.QuestNpc _npc;
        private static Tab _tab = Tab.Sailing;
        /// <summary>
        /// Client version counters the current content was built from; -1 until the first Rebuild
        /// records them.
        /// </summary>
        private static int _shownVersion = -1;
        private static int _shownRaceVersion = -1;

        // The wagers a new race may be opened with; zero is a race without a wager.
        private static readonly long[] Stakes = { 0L, 100L, 1000L, 10000L, 50000L };
        /// <summary>
        /// Index into Stakes picked with the stepper; being static, the choice survives closing and
        /// reopening the window.
        /// </summary>
        private static int _stakeIndex;

        public static bool IsOpen { get { return _win != null && _win.IsOpen; } }

        /// <summary>
        /// The NPC is stored first because Rebuild reads its name and title; the window is remade
        /// only if it was never made or is no longer alive.
        /// </summary>
        public static void Open(Npcs.QuestNpc npc)
        {
            _npc = npc;
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("HarbourMasterDialog", Width, Height, Close);
            _win.Open();
            Rebuild();
        }

        public static void Close()
        {
            // Closing a window that is already shut does nothing.
            if (!IsOpen) return;
            _win.Close(true);
        }

        public static void Tick()
        {
            if (!IsOpen) return;
            Player p = Player.m_localPlayer;
            // The window closes when the player or NPC is gone, on Escape, or once the player is
            // more than 6 units from the NPC.
            if (p == null || _npc == null || UiKit.EscPressed()
                || Vector3.Distance(p.transform.position, _npc.transform.position) > 6f)
            {
                Close();
                return;
            }
            // Sailing and race state come from the server; rebuild when either changes.
            if (SailingClient.Version != _shownVersion || SailRaceClient.Version != _shownRaceVersion)
            {
                Rebuild();
                // Returning skips the lobby request this tick; on the Races tab RaceRows asks for
                // a refresh itself, so nothing is lost.
                return;
            }
            // The lobby lists other players' races; ask again while they are on it.
            if (_tab == Tab.Races) SailRaceClient.Refresh();
        }

        private static void Rebuild()
        {
            Player p = Player.m_localPlayer;
            // Returning before the versions are recorded leaves them stale, so the next Tick tries
            // the rebuild again.
            if (p == null) return;

            _shownVersion = SailingClient.Version;
            _shownRaceVersion = SailRaceClient.Version;

            _win.SetTitle(_npc.Def.name, string.IsNullOrEmpty(_npc.Def.title) ? "Harbour Master" : _npc.Def.title);
            // Tab buttons follow the enum order and use its names as labels; the clicked index
            // maps back through the same array.
            Tab[] tabs = (Tab[])Enum.GetValues(typeof(Tab));
            _win.SetTabs(Array.ConvertAll(tabs, delegate (Tab t) { return t.ToString(); }),
                (int)_tab, delegate (int i) { _tab = tabs[i]; Rebuild(); });

            RectTransform root = _win.NewContent();
            // A null tier picks the rafts-only text; the skill is floored, so 42.7 shows as 42.
            SailingTier current = SailingCatalog.Tier(SailingClient.Tier);
            float skill = SailingClient.Skill(p);
            string standing = !SailingClient.Ready
                ? "Checking your records..."
                : (current == null ? "You have no sailing training: rafts only"
                    : string.Format("{0}: Sailing {1} / {2}, captain up to a {3}", current.Name, Mathf.FloorToInt(skill), current.SkillCap, current.Ship));
            UiKit.SectionHeader(root, 0f, standing);

            RectTransform list = UiKit.ScrollView(UiKit.Stretch("List", root, 0f, 40f, 0f, 36f), out _);
            Flow flow = new Flow(list, 0f, 0f, 0f);

            // Each tab sets the hint drawn in the note strip along the bottom of the window.
            string hint;
            if (_tab == Tab.Sailing)
            {
                hint = "Learned once per character, in order. Anyone may build, repair and ride along; the helm needs the training.";
                foreach (SailingTier t in SailingCatalog.Tiers)
                    TierRow(flow, p, t);
            }
            else if (_tab == Tab.Races)
            {
                hint = RacesNote();
                RaceRows(flow, p);
            }
            else
            {
                hint = "Sailing grows with distance sailed: fully at the helm, a quarter as crew.";
                // The push-off and burst key names are passed in so the bonus lines can name the
                // keys.
                foreach (string line in SailingCatalog.Bonuses(skill,
                    SailingClient.KeyName(SailingClient.PushOffKey),
                    SailingClient.KeyName(SailingClient.BurstKey)))
                {
                    RectTransform row = flow.Row(40f, false);
                    UiKit.Fill(UiKit.Stretch("Text", row, 16f, 8f, 16f, 8f), line, TextStyle.Body, Theme.Text, TextAnchor.MiddleLeft);
                }
            }

            UiKit.SetScrollHeight(list, flow.Y);

            // Anchors are stretched to the full width after creation, so the 28-high note spans
            // the bottom edge.
            RectTransform note = UiKit.Rect("Note", root, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(0f, 28f), new Vector2(0.5f, 0f));
            note.anchorMin = new Vector2(0f, 0f);
            note.anchorMax = new Vector2(1f, 0f);
            UiKit.Fill(note, hint, TextStyle.Caption, Theme.TextMuted, TextAnchor.MiddleCenter);

            _win.NewFooter();
            _win.FooterButton("Goodbye", ButtonKind.Secondary, Close);
            _win.FooterText(Theme.GoldText(Gold.Get(p)));
        }

        // ---- races ---------------------------------------------------------------------------

        private static string RacesNote()
        {
            // Shows only the closed notice when races are off.
            if (!SailRaceCatalog.On) return "Races are closed.";
            // Without a configured house cut the note shows 5%; the cut is rounded to a whole
            // percent, so 0.05 reads as 5.
            float cut = SailRaceCatalog.HouseCut != null ? SailRaceCatalog.HouseCut.Value : 0.05f;
            return string.Format("Calling the racers takes you all to the start in identical boats, and back after. " +
                "Wagers go into a pot; the winner takes it, the harbour keeps {0}%.", Mathf.RoundToInt(cut * 100f));
        }

        private static long Stake()
        {
            // Clamped so an index outside the array can't be read.
            return Stakes[Mathf.Clamp(_stakeIndex, 0, Stakes.Length - 1)];
        }

        private static string StakeText(long copper)
        {
            // Zero means no wager; any positive amount is formatted as money.
            return copper > 0L ? Economy.Format(copper) : "No wager";
        }

        private static void RaceRows(Flow flow, Player p)
        {
            SailRaceClient.Refresh();
            SailRaceClient.RaceView mine = SailRaceClient.Race;
            // While the player is in a race only that race is shown; the return below skips the
            // wager stepper, lobbies and courses.
            if (mine != null)
            {
                // Indexed by the race state, clamped to 0 to 3 so an unknown state shows the
                // nearest label.
                string[] states = { "waiting to be called to the line", "gathering at the start line", "counting down", "racing" };
                RectTransform row = flow.Row(96f, false, null, 8f, Theme.Good);
                RectTransform text = UiKit.Stretch("Text", row, 16f, 8f, 200f, 8f);
                UiKit.Fill(text, Theme.Tint(mine.CourseName, Theme.HexGold) + Theme.Tint("  " + states[Mathf.Clamp(mine.State, 0, 3)], Theme.HexInfo),
                    TextStyle.BodyBold, Theme.Text, TextAnchor.UpperLeft);
                string crew = string.Join(", ", mine.Racers.Select(delegate (SailRaceClient.RacerView r) { return r.Name; }).ToArray());
                UiKit.Fill(text, StakeText(mine.Stake) + ", pot " + Economy.Format(mine.Pot) + ". Racers: " + crew,
                    TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft, 0f, 26f, 0f, 0f).verticalOverflow = VerticalWrapMode.Truncate;

                // Only the racer who opened the race can call it, and only while it is still
                // waiting.
                bool canCall = mine.State == 0 && SailRaceClient.IsOpener;
                float rx = 16f;
                // Leaving is offered through the countdown but not once racing (state 3); when
                // shown, it pushes the call button 128 to the right.
                if (mine.State <= 2)
                {
                    UiKit.RowButton(row, "Leave race", rx, 120f, delegate { SailRaceClient.Leave(); }, true, ButtonKind.Danger);
                    rx += 128f;
                }
                if (canCall)
                    UiKit.RowButton(row, "Call to the line", rx, 150f, delegate { SailRaceClient.Call(); }, true, ButtonKind.Primary);
                return;
            }

            // The travel problem is only shown as a warning; the buttons below are enabled by
            // CanJoin and CanOpen.
            string travelBlocked = SailRaceClient.TravelProblem(p);
            if (travelBlocked != null)
                flow.Text(Theme.Tint(travelBlocked, Theme.HexBad), TextStyle.Caption, null, TextAnchor.UpperLeft, 40f, 6f);

            RectTransform stakeRow = flow.Row(52f, false, null, 8f);
            UiKit.Label(stakeRow, "Wager", TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleLeft, new Vector2(0f, 0.5f), new Vector2(60f, 0f), new Vector2(90f, 20f));
            // The left arrow wraps from no wager to the top stake and the right arrow from the top
            // stake back to zero: from index 0, (0 + 5 - 1) % 5 = 4.
            UiKit.Stepper(stakeRow, StakeText(Stake()),
                delegate { _stakeIndex = (_stakeIndex + Stakes.Length - 1) % Stakes.Length; Rebuild(); },
                delegate { _stakeIndex = (_stakeIndex + 1) % Stakes.Length; Rebuild(); },
                new Vector2(0f, 0.5f), new Vector2(190f, 0f), 160f);

            if (SailRaceClient.Lobbies.Count > 0)
            {
                flow.Header("Races waiting for racers", null);
                foreach (SailRaceClient.LobbyView lobby in SailRaceClient.Lobbies)
                {
                    // Looks up the lobby's course by id; an unknown or unnamed course is shown by
                    // its raw id.
                    SailRaceClient.CourseView c = SailRaceClient.Courses.FirstOrDefault(delegate (SailRaceClient.CourseView x) { return x.Id == lobby.Course; });
                    RectTransform row = flow.Row(64f, false, null, 6f);
                    RectTransform text = UiKit.Stretch("Text", row, 16f, 8f, 140f, 8f);
                    UiKit.Fill(text, Theme.Tint((c != null ? c.Name : null) ?? lobby.Course, Theme.HexGold)
                        + Theme.Tint("  " + StakeText(lobby.Stake), lobby.Stake > 0L ? Theme.HexWarn : Theme.HexInfo),
                        TextStyle.BodyBold, Theme.Text, TextAnchor.UpperLeft);
                    UiKit.Fill(text, string.Format("Opened by {0}: {1} racer{2}", lobby.Opener, lobby.Racers, lobby.Racers == 1 ? "" : "s"),
                        TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft, 0f, 28f, 0f, 0f);

                    // CanJoin only enables the button; Join checks again on click with the lobby's
                    // own stake, and any refusal appears as a toast.
                    string joinBlocked = SailRaceClient.CanJoin(p, lobby);
                    UiKit.RowButton(row, "Join", 16f, 96f, delegate
                    {
                        string problem = SailRaceClient.Join(Player.m_localPlayer, lobby.Id, lobby.Stake, true);
                        if (problem != null) Toast.Show(problem, Theme.Bad);
                    }, joinBlocked == null, ButtonKind.Primary);
                }
            }

            flow.Header("The course", null);
            // With no courses the note tells whether the list is still being fetched or the
            // harbour has none.
            if (SailRaceClient.Courses.Count == 0)
                flow.Note(SailRaceClient.Ready ? "No courses are set." : "Asking the harbour...", 24f, TextAnchor.MiddleCenter);

            foreach (SailRaceClient.CourseView c in SailRaceClient.Courses)
            {
                RectTransform row = flow.Row(120f, false, null, 6f);
                RectTransform text = UiKit.Stretch("Text", row, 16f, 8f, 200f, 8f);
                // Length is divided by 1000 for kilometres, so 2500 shows as 2.5 km.
                UiKit.Fill(text, Theme.Tint(c.Name, Theme.HexGold)
                    + Theme.Tint(string.Format("  {0}, {1} buoys, {2:0.0} km", c.Zone, c.Buoys, c.Length / 1000f), Theme.HexInfo),
                    TextStyle.BodyBold, Theme.Text, TextAnchor.UpperLeft);
                // An unsailable course shows its problem; otherwise the three best times are
                // listed, numbered from 1 using the Select index.
                string record = !c.Ready
                    ? Theme.Tint("Not sailable in this world: " + c.Problem, Theme.HexBad)
                    : c.Best.Count == 0
                        ? "No times yet. Be the first."
                        : string.Join("\n", c.Best.Take(3).Select(delegate (SailRaceClient.BestView b, int i)
                        {
                            return string.Format("{0}. {1}  {2}", i + 1, b.Name, SailRaceClient.Clock(b.Ms));
                        }).ToArray());
                UiKit.Fill(text, record, TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft, 0f, 26f, 0f, 0f).verticalOverflow = VerticalWrapMode.Truncate;

                // Course id and stake are copied at build time; changing the stake rebuilds the
                // rows, so the button always sends the stake shown.
                string course = c.Id;
                long stake = Stake();
                // An unsailable course blocks with its own problem before CanOpen is asked.
                string racingBlocked = !c.Ready ? c.Problem : SailRaceClient.CanOpen(p, stake);
                (UiKit.RowButton(row, stake > 0L ? "Open wager race" : "Open race", 16f, 170f, delegate
                {
                    string problem = SailRaceClient.Open(Player.m_localPlayer, course, stake, true);
                    if (problem != null) Toast.Show(problem, Theme.Bad);
                }, racingBlocked == null, ButtonKind.Primary).transform as RectTransform).anchoredPosition += new Vector2(0f, 24f);

                // The time trial is checked and opened with no wager, so a stake the player can't
                // pay blocks only the race button; the two buttons share one spot and are pushed
                // 24 up and 24 down.
                string tryBlocked = !c.Ready ? c.Problem : SailRaceClient.CanOpen(p, 0L);
                (UiKit.RowButton(row, "Time trial (solo)", 16f, 170f, delegate
                {
                    string problem = SailRaceClient.Open(Player.m_localPlayer, course, 0L, true);
                    if (problem != null) Toast.Show(problem, Theme.Bad);
                }, tryBlocked == null, ButtonKind.Secondary).transform as RectTransform).anchoredPosition -= new Vector2(0f, 24f);
            }
        }

        private static void TierRow(Flow flow, Player p, SailingTier t)
        {
            // Tier numbers are compared, so a player at tier 3 knows every tier numbered 3 or
            // lower.
            bool known = SailingClient.Tier >= t.Tier;
            RectTransform row = flow.Row(RowH, false, null, 8f, known ? Theme.Good : (Color?)null);
            RectTransform text = UiKit.Stretch("Text", row, 16f, 8f, 200f, 8f);

            string rest = Theme.Tint(string.Format("  Level {0}, captain a {1}", t.Level, t.Ship), Theme.HexInfo);
            UiKit.Fill(text, Theme.Tint(t.Name, known ? Theme.HexGold : Theme.HexText) + rest,
                TextStyle.BodyBold, Theme.Text, TextAnchor.UpperLeft);
            Text caption = UiKit.Fill(text, string.Format("Sailing can grow to {0}. The {1} is the ship for the {2} and beyond.",
                    t.SkillCap, t.Ship, t.ForZone),
                TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft, 0f, 26f, 0f, 0f);
            caption.verticalOverflow = VerticalWrapMode.Truncate;

            // Known tiers show a label instead of a price button.
            if (known)
            {
                UiKit.RowText(row, Theme.Tint("Known", Theme.HexGood), TextStyle.BodyBold, 24f, 120f, null, true);
                return;
            }
            // A null result means the tier can be learned; any reason disables the button and is
            // added in red to the caption.
            string blocked = SailingClient.CanLearn(p, t);
            UiKit.RowButton(row, "Learn (" + Economy.Format(t.Price) + ")", 16f, 170f, delegate
            {
                ConfirmDialog.Show("Learn " + t.Name, "Learn " + t.Name + " for " + Economy.Format(t.Price) + "?", "Learn", delegate
                {
                    string problem = SailingClient.Learn(Player.m_localPlayer, t);
                    if (problem != null) Toast.Show(problem, Theme.Bad);
                    // Rebuilds only if the window is still open, since it may have closed while
                    // the confirmation was up.
                    if (IsOpen) Rebuild();
                }, false);
            }, blocked == null, ButtonKind.Primary);
            if (blocked != null)
                caption.text = caption.text + "  " + Theme.Tint(blocked, Theme.HexBad);
        }
    }
}
