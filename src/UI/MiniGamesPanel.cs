/*
 * Drives a minigame window and a separate Axe Toss scoreboard, both built from the client-side
 * match state held by MiniGameClient. Open records the NPC and forces a rebuild. Tick handles
 * attention flags, Escape and walk-away closing, polls the realm every three seconds and, four
 * times a second, compares a signature string of the visible state with the one last built,
 * rebuilding only on a difference. Rebuild picks one view: lobby with no match, then waiting,
 * playing or over by phase. Buttons call MiniGameClient and clear _built so the next check
 * redraws; the chosen stake survives rebuilds through _stake.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Currency;
using ValheimMMO.MiniGames;
using ValheimMMO.Npcs;
using ValheimMMO.World;

namespace ValheimMMO.UI
{
    /// The minigame window: challenge someone nearby (or open a table), sit
    /// down, play, watch the result. Three games in one place because they
    /// are one feature: one NPC, one panel, one flow.
    public static class MiniGamesPanel
    {
        /// <summary>
        /// Window size in pixels, passed to UiWindow.Create when the window is made.
        /// </summary>
        private const float Width = 760f;
        private const float Height = 760f;
        /// <summary>
        /// Height of challenge rows, open-table rows and the one-line status texts in the waiting
        /// and finished views.
        /// </summary>
        private const float RowH = 52f;

        // How close another player must be to be challenged. The NPC already
        // decided where camp is; this just picks a person in it.
        private const float NearRange = 25f;

        /// <summary>
        /// Created once and reused: Open makes a new one only when it is missing or no longer
        /// Alive.
        /// </summary>
        private static UiWindow _win;

        /// <summary>
        /// The NPC the window was last opened from. Tick reopens the window with it when a
        /// challenge arrives. If that happens before any NPC opened the window it is null, and the
        /// walk-away check is then skipped.
        /// </summary>
        private static QuestNpc _npc;
        public static bool IsOpen => _win != null && _win.IsOpen;

        // what the lobby has selected, kept across rebuilds.
        private static string _game = "raven";
        /// <summary>
        /// Seats for a new table. The stepper keeps it between 2 and the chosen game's MaxPlayers,
        /// and picking a game caps it again. _best is 1 or 3 and is only offered for tic-tac-toe.
        /// </summary>
        private static int _seats = 2;
        /// <summary>
        /// The stake remembered between rebuilds. Rebuild and Close copy it from the money field,
        /// because that field is destroyed with the old content.
        /// </summary>
        private static long _stake;
        private static int _best = 1;

        /// <summary>
        /// Only set while the lobby view is built; null in every other view, so CurrentStake falls
        /// back to _stake.
        /// </summary>
        private static MoneyField _money;

        /// <summary>
        /// Signature of the content now on screen; null forces a Rebuild on the next check.
        /// _nextCheck and _nextRefresh are Time.time deadlines for the signature check and the
        /// realm poll.
        /// </summary>
        private static string _built;
        private static float _nextCheck, _nextRefresh;

        /// <summary>
        /// _timer is the countdown text of the dice or grid view. Tick rewrites it every 0.25 s
        /// without a rebuild; Rebuild nulls it, so views without a countdown leave it null.
        /// </summary>
        private static float _nextTimer;
        private static Text _timer;

        /// <summary>
        /// Clearing _built and _nextCheck makes the first Tick rebuild at once. The next poll is
        /// pushed three seconds out because Refresh is called here directly.
        /// </summary>
        public static void Open(QuestNpc npc)
        {
            _npc = npc;
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("MiniGamesPanel", Width, Height, Close, true);
            _win.Open();
            _built = null;
            _nextCheck = 0f;
            _nextRefresh = Time.time + 3f;
            MiniGameClient.Refresh();
        }

        public static void Close()
        {
            if (!IsOpen) return;
            // The field's value is kept so reopening the lobby shows the same wager.
            _stake = _money != null ? _money.Value : _stake;
            _win.Close(true);
        }

        // ------------------------------------------------------------------
        // Per frame
        // ------------------------------------------------------------------

        public static void Tick()
        {
            var me = Player.m_localPlayer;
            // Without a player (logout, disconnect) nothing of this feature may
            // stay on screen: close the window and the hud.
            if (me == null)
            {
                if (IsOpen) Close();
                if (HudShown) _hud.Close(true);
                return;
            }
            // The local player's match, or null when not in one. Null keeps the walk-away rule
            // active and makes Rebuild show the lobby.
            var match = MiniGameClient.Mine;

            // The realm can flag a match for attention: a challenge has arrived,
            // or a game needs the window, or no longer does.
            var attention = MiniGameClient.Attention;
            if (attention != null)
            {
                // Cleared first so each flag is acted on once. An invite or a raven flag opens the
                // window only when it is closed. An axe flag closes it, since that game is played
                // in the world under the scoreboard. Any other value is dropped.
                MiniGameClient.Attention = null;
                if (attention == "invite" && !IsOpen)
                {
                    // Name the feature, not the realm: a player should
                    // recognise the NPC it just spoke to.
                    Toast.Show("You have been challenged to a game. See the Games Warden's window.");
                    // The toast and the open happen together, so the invite row is on screen when
                    // the player reads the message.
                    Open(_npc);
                }
                else if (attention == "raven" && !IsOpen) Open(_npc);
                else if (attention == "axe" && IsOpen) Close();
            }

            if (IsOpen)
            {
                // Escape closes the window unless a field is being typed in.
                if (!UiKit.Typing && UiKit.EscPressed())
                    Close();
                // walking away from the camp should not leave a window open.
                // (Once the match is underway the window stays.)
                else if (match == null && _npc != null && Vector3.Distance(me.transform.position, _npc.transform.position) > 10f)
                    Close();
            }

            // Tested again because the block above may just have closed the window.
            if (IsOpen)
            {
                // Polls the realm every three seconds, and only while the window is open.
                if (Time.time >= _nextRefresh)
                {
                    _nextRefresh = Time.time + 3f;
                    MiniGameClient.Refresh();
                }
                // Four signature checks a second. A quiet match costs one string build per check
                // and no UI work.
                if (Time.time >= _nextCheck)
                {
                    _nextCheck = Time.time + 0.25f;
                    var sig = Signature();
                    if (sig != _built) Rebuild(sig);
                }
                // The countdown has its own quarter-second timer so the seconds move without
                // rebuilding the window.
                if (_timer != null && Time.time >= _nextTimer)
                {
                    _nextTimer = Time.time + 0.25f;
                    _timer.text = TimerText(match);
                }
            }

            // The axe match plays out in the world, with no window open: the
            // scores stay on screen.
            TickHud(match);
        }

        /// <summary>
        /// Joins everything the built view depends on with '#': client version, game, seats,
        /// best-of, phase ('-' with no match), nearby names in distance order, and whose turn it
        /// is. For example, with no match, raven, 2 seats, a single game and nobody near, the
        /// string ends "#raven#2#1#-##False". The stake is not part of it, so the stake buttons
        /// clear _built themselves.
        /// </summary>
        private static string Signature()
        {
            var m = MiniGameClient.Mine;
            var near = NearPlayers();
            // The names are part of the signature, not just the count: one player
            // walking out of the camp while another walks in keeps the count the
            // same and the challenge list would then offer a name that is gone.
            // Cheap, this runs each quarter second anyway.
            return MiniGameClient.Version + "#" + _game + "#" + _seats + "#" + _best + "#"
                + (m?.Phase ?? "-") + "#" + string.Join(",", near.Select(n => n.GetPlayerName()).ToArray())
                // Whose turn it is changes what the window offers.
                + "#" + MiniGameClient.MyTurn;
        }

        /// <summary>
        /// Seconds left this turn: the realm's TurnLeft minus the time since the state was
        /// received, floored at 0 and rounded up. For example, TurnLeft 30 received 12.4 s ago
        /// leaves 17.6, shown as "18 s". Returns empty with no match or in any phase but playing.
        /// </summary>
        private static string TimerText(Match m)
        {
            if (m == null || m.Phase != "playing") return "";
            float left = Mathf.Max(0f, m.TurnLeft - (Time.time - MiniGameClient.ReceivedAt));
            return $"{Mathf.CeilToInt(left)} s";
        }

        // ------------------------------------------------------------------
        // Building
        // ------------------------------------------------------------------

        private static void Rebuild(string sig)
        {
            // The money field goes away with the old content, so its value is saved first. _money
            // and _timer are then nulled, and only the view that builds them sets them again.
            if (_money != null) _stake = _money.Value;
            _money = null;
            _timer = null;
            _built = sig;

            var m = MiniGameClient.Mine;
            _win.SetTitle("Games Warden", "Raven's Luck and Axe Toss, for fun or for a wager");

            // Each rebuild starts from a fresh content root; nothing is patched in place.
            var root = _win.NewContent();
            _win.NoFooter();
            var flow = new Flow(root);

            // The lobby also takes the root, because it hangs a scroll view below the fixed
            // sections.
            if (m == null)
            {
                Lobby(root, flow);
                return;
            }
            if (m.Phase == "open") Waiting(flow, m);
            else if (m.Phase == "playing") Playing(flow, m);
            else Over(flow, m);
        }

        /// The game the lobby is currently set for; "raven" until a choice is made.
        private static GameInfo Info => Games.Get(_game);

        /// <summary>
        /// Returns rule text for 'ttt' and 'raven'. Any other id, 'axe' included, gets the Axe Toss
        /// rules.
        /// </summary>
        private static string Rules(string game)
        {
            if (game == "ttt")
                return "Three in a row wins: across, down or corner to corner. X and O take turns, the realm decides who marks first. Choose "
                    + "a single game or best of three (a drawn game there is played again). A single drawn game returns the stakes. 1 against 1.";
            if (game == "raven")
                return "Two dice, rolled by the realm. Roll to add to your pot, bank the pot into your score, first to 50 wins. A pair counts double (the raven calls). "
                    + "A single 1 loses the pot (the storm); two 1s lose the pot and half your score (the wolf bites). Two shields each break a storm or a bite. Up to 4 players.";
            return "Five axes each, thrown in turn at the target stand's board in the camp. Bull 10, inner ring 7, middle 5, outer 3, rim 1. Aim with your camera and press the use key at the board; the wind moves every axe a little. A tie goes to sudden death. 1 against 1.";
        }

        private static string StakeLine(Match m)
        {
            // A zero or negative stake reads as no wager.
            if (m.Stake <= 0) return "no wager";
            return "each stakes " + Economy.Format(m.Stake, true);
        }

        /// Nearby players (or nobody), nearest first, at most six.
        private static List<Player> NearPlayers()
        {
            // Skips the local player and anyone beyond NearRange. The survivors are sorted by
            // distance, and Take(6) keeps the six nearest. Returns an empty list when there is no
            // local player.
            var me = Player.m_localPlayer;
            var list = new List<Player>();
            if (me == null) return list;
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p == me) continue;
                if (Vector3.Distance(p.transform.position, me.transform.position) > NearRange) continue;
                list.Add(p);
            }
            return list.OrderBy(o => Vector3.Distance(o.transform.position, me.transform.position)).Take(6).ToList();
        }

        /// <summary>
        /// The top sections are laid out on flow: invites, game choice, wager and table setup. A
        /// scroll view from flow.Y to the bottom then holds nearby players and open tables. Every
        /// option button changes a static field and clears _built instead of editing controls.
        /// </summary>
        private static void Lobby(RectTransform root, Flow flow)
        {
            var me = Player.m_localPlayer;

            // Challenges made to you; these come first.
            var invites = MiniGameClient.View?.Invites ?? new Match[0];
            // View can be null before the first answer arrives; that is treated as no invites.
            if (invites.Length > 0)
            {
                flow.Header("Challenges to you", invites.Length.ToString());
                foreach (var inv in invites)
                {
                    // Each row's buttons capture this row's match.
                    var m = inv;
                    var line = flow.Row(RowH, false, null, 6f, Theme.GoldBright);
                    // x moves past each button plus an 8 px gap. The text then gets the content
                    // width left after the buttons and the 8 px margins.
                    float x = 8f;
                    // Decline is always enabled; only Accept depends on the local gold.
                    x += UiKit.WidthOf(UiKit.RowButton(line, "Decline", x, 92f, () => MiniGameClient.Decline(m), true, ButtonKind.Secondary));
                    x += 8f;
                    // The realm is the one that judges the stake: the client's
                    // balance can lag the ledger, so the button is only greyed
                    // here, where greying saves a trip.
                    bool canAfford = m.Stake <= 0 || (Gold.Get(me) >= m.Stake);
                    x += UiKit.WidthOf(UiKit.RowButton(line, "Accept", x, 92f, () => Answer(MiniGameClient.Join(m)), canAfford));
                    x += 8f;
                    float w = _win.ContentWidth - 16f - x - 8f;
                    UiKit.RowText(line, Theme.Tint(Clean(m.Host), Theme.HexGold) + " challenges you to " + Games.Get(m.Game).Name, TextStyle.BodyBold, 16f, w, null, false, 24f, 10f);
                    UiKit.RowText(line, Theme.Tint(StakeLine(m), Theme.HexDim), TextStyle.Caption, 16f, w, Theme.TextDim, false, 20f, -11f);
                }
                flow.Space(4f);
            }

            flow.Header("Choose a game", null);
            var pick = flow.Strip(40f, 8f);
            float px = 0f;
            foreach (var g in Games.All)
            {
                var gi = g;
                // The chosen game is drawn as Primary, and the buttons are 230 wide on a 238 step.
                // Picking a game caps _seats at that game's MaxPlayers; for example, 4 seats set
                // for raven become 2 for a game whose MaxPlayers is 2.
                UiKit.PlaceInRow((RectTransform)UiKit.Button(pick, gi.Name + " (" + gi.Short + ")", gi.Id == _game ? ButtonKind.Primary : ButtonKind.Secondary,
                    () => { _game = gi.Id; _seats = Mathf.Min(_seats, gi.MaxPlayers); _built = null; }, true, false, 230f).transform, px, 230f, 40f, false);
                px += 238f;
            }
            // The rules of the chosen game, wrapped to the window.
            var rules = flow.Text(Rules(_game), TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft, 74f, 6f);
            // Wrapping lets the long rule text fill the reserved 74 px height instead of running
            // off to the side.
            rules.horizontalOverflow = HorizontalWrapMode.Wrap;

            flow.Header("Wager (each player)", null);
            var money = flow.Strip(40f, 4f);
            // Rebuilt with the remembered stake each time. CurrentStake reads it when a table is
            // opened or a challenge is sent.
            _money = MoneyField.Create(money, _stake, new Vector2(0f, 0.5f), Vector2.zero, 270f);
            UiKit.PlaceInRow(_money.Root, 0f, 270f, 36f, false);
            // Quick amounts (None, not 0).
            float qx = 282f;
            foreach (var a in new long[] { 0L, 100L, 1000L, 10000L })
            {
                long amt = a;
                // A quick amount sets _stake and drops the field reference. Otherwise Rebuild
                // would copy the old field value back over the amount just chosen. Zero is
                // labelled "None".
                UiKit.PlaceInRow((RectTransform)UiKit.Button(money, amt == 0L ? "None" : Economy.Format(amt, false), ButtonKind.Secondary,
                    () => { _stake = amt; _money = null; _built = null; }, true, true, 76f).transform, qx, 76f, 30f, false);
                qx += 82f;
            }
            // The bounds the realm accepts, and what happens to the stakes.
            var h = $"Wagers run from {Economy.Format(MiniGameConfig.MinStake, false)} to {Economy.Format(MiniGameConfig.MaxStake, false)}. "
                + $"The winner takes the pot, the house keeps {MiniGameConfig.CutPercent}%. "
                + "Both stakes are held by the realm before the game starts and come back if it is called off.";
            var hint = flow.Text(h, TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft, 46f, 6f);
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            var setup = flow.Strip(40f, 8f);
            // The seat stepper appears only for games with more than two seats. sx moves the
            // following controls to the right of whichever stepper was placed.
            int maxSeats = Info.MaxPlayers;
            float sx = 0f;
            if (maxSeats > 2)
            {
                UiKit.PlaceInRow((RectTransform)UiKit.Stepper(setup, $"{_seats} players",
                    () => { _seats = Mathf.Max(2, _seats - 1); _built = null; },
                    () => { _seats = Mathf.Min(maxSeats, _seats + 1); _built = null; },
                    new Vector2(0f, 0.5f), Vector2.zero, 170f).transform.parent, 0f, 170f, 34f, false);
                sx = 182f;
            }
            if (_game == "ttt")
            {
                // Both arrows toggle between a single game (1) and best of three (3).
                UiKit.PlaceInRow((RectTransform)UiKit.Stepper(setup, _best == 3 ? "Best of 3" : "Single game",
                    () => { _best = _best == 3 ? 1 : 3; _built = null; },
                    () => { _best = _best == 3 ? 1 : 3; _built = null; },
                    new Vector2(0f, 0.5f), Vector2.zero, 190f).transform.parent, 0f, 190f, 34f, false);
                sx = 202f;
            }
            // Sends the current field value, no invitee, the chosen seats and best-of. A refusal
            // reason comes back through Answer as a toast.
            UiKit.PlaceInRow((RectTransform)UiKit.Button(setup, "Open a table", ButtonKind.Primary, () => Answer(MiniGameClient.Create(_game, CurrentStake(), null, _seats, _best)), true, false, 190f).transform, sx, 190f, 40f, false);
            var tabHint = UiKit.RowText(setup, Theme.Tint("Anyone in the camp can sit down.", Theme.HexDim), TextStyle.Caption, sx + 200f, _win.ContentWidth - sx - 200f,
                null, false, 0f, 0f);
            tabHint.horizontalOverflow = HorizontalWrapMode.Wrap;

            // That leaves the rest of the window for the companions and the
            // open tables, scrolled as one so neither is cut off.
            ScrollRect scroll;
            // The scroll area starts at flow.Y, just below the fixed sections, and runs to the
            // bottom of the content.
            var lobby = UiKit.ScrollView(UiKit.Stretch("Lobby", root.transform, 0f, flow.Y, 0f, 0f), out scroll);
            var svf = new Flow(lobby);
            // Companions to challenge: anyone standing near, so no one needs to
            // know the other's name in advance.
            var near = NearPlayers();
            // The header's count is the number of nearby players listed, at most six.
            svf.Header("Challenge someone nearby", near.Count.ToString());
            if (near.Count == 0)
                svf.Note("Nobody is within reach. Stand near another player.");
            foreach (var o in near)
            {
                // The name is taken now, for the button's callback.
                var who = o.GetPlayerName();
                var line = svf.Row(44f);
                // A direct challenge always asks for two seats and names the player captured
                // above.
                UiKit.RowButton(line, "Challenge", 8f, 120f, () => Answer(MiniGameClient.Create(_game, CurrentStake(), who, 2, _best)));
                UiKit.RowText(line, Clean(who), TextStyle.BodyBold, 16f, _win.ContentWidth - 160f);
            }

            svf.Space(6f);
            // Open tables: yours and other players' (they sit the same way).
            // Only the ones in the camp you are in.
            var camp = me != null ? Camps.NearestCamp(me.transform.position, 60f) : null;
            var open = (MiniGameClient.View?.Open ?? new Match[0]).Where(t => camp == null || t.Camp == camp.Id).ToArray();
            svf.Header("Open tables", open.Length.ToString());
            if (open.Length == 0)
                svf.Note("No open tables. Open one above.");
            foreach (var o in open)
            {
                var m = o;
                var line = svf.Row(RowH);
                // Sit down is greyed when the local gold is below the stake, the same check as for
                // Accept above.
                bool canAfford = m.Stake <= 0 || (Gold.Get(me) >= m.Stake);
                float x = 8f + UiKit.WidthOf(UiKit.RowButton(line, "Sit down", 8f, 110f, () => Answer(MiniGameClient.Join(m)), canAfford));
                x += 8f;
                float w = _win.ContentWidth - 16f - x - 8f;
                UiKit.RowText(line, Theme.Tint(Clean(m.Host), Theme.HexGold) + "  " + Games.Get(m.Game).Name, TextStyle.BodyBold, 16f, w, null, false, 24f, 10f);
                // The second line shows the wager and how full the table is, for example "3 of 4
                // seated".
                UiKit.RowText(line, Theme.Tint($"{StakeLine(m)}  ·  {m.Seats.Count} of {m.Max} seated", Theme.HexDim), TextStyle.Caption, 16f, w, Theme.TextDim, false, 20f, -11f);
            }

            // Sets the scroll content to the height the flow reached, so the last row can be
            // scrolled into view.
            UiKit.SetScrollHeight(lobby, svf.Y);
        }

        /// <summary>
        /// Reads the live field while the lobby is built; otherwise uses the remembered stake.
        /// </summary>
        private static long CurrentStake()
        {
            return _money != null ? _money.Value : _stake;
        }

        /// A challenge's outcome: nothing if it went, the realm's reason if not.
        private static void Answer(string problem)
        {
            // Null or empty means the request went through; any other string is shown as a
            // warning.
            if (!string.IsNullOrEmpty(problem)) Toast.Show(problem, Theme.Warn);
            _built = null; // and the window shows the new state when it comes back
        }

        /// <summary>
        /// Removes angle brackets from names before they go inside Theme.Tint markup, so a name
        /// cannot open or close rich-text tags. Null or empty names show as "?".
        /// </summary>
        private static string Clean(string s)
        {
            return string.IsNullOrEmpty(s) ? "?" : s.Replace("<", "").Replace(">", "");
        }

        /// <summary>
        /// The host is recognised by comparing the local player's name with m.Host. A pending
        /// invite shows whom it waits on; otherwise the seated names are listed.
        /// </summary>
        private static void Waiting(Flow flow, Match m)
        {
            var me = Player.m_localPlayer;
            bool host = me != null && m.Host == me.GetPlayerName();

            flow.Header(Games.Get(m.Game).Name + ": waiting", StakeLine(m));

            string seatsText = m.Invited != null
                ? "Waiting for " + Clean(m.Invited) + " to answer your challenge."
                : $"Your table is open: {m.Seats.Count} of {m.Max} seated. {string.Join(", ", m.Seats.Select(s => Clean(s.Name)).ToArray())}.";
            var line = flow.Text(seatsText, TextStyle.Body, Theme.Text, TextAnchor.UpperLeft, RowH, 6f);
            line.horizontalOverflow = HorizontalWrapMode.Wrap;
            var hint = flow.Text("The stakes (" + Economy.Format(m.Stake, true) + " each) are held by the realm. Closing the table gives them back.", TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft, 40f, 6f);
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            var row = flow.Strip(40f, 8f);
            // The host closes the table with Cancel; anyone else leaves it, which is sent as a
            // Forfeit.
            UiKit.PlaceInRow((RectTransform)UiKit.Button(row, host ? "Close the table" : "Leave the table", ButtonKind.Danger,
                () => { if (host) MiniGameClient.Cancel(); else MiniGameClient.Forfeit(); }, true, false, 200f).transform, 0f, 200f, 40f, false);
            // Three and four players can start whenever two are seated.
            if (host && m.Max > 2 && m.Invited == null)
                UiKit.PlaceInRow((RectTransform)UiKit.Button(row, "Start now", ButtonKind.Primary, MiniGameClient.StartTable, m.Seats.Count >= 2, false, 160f).transform, 212f, 160f, 40f, false);
        }

        /// <summary>
        /// Axe and tic-tac-toe hand off to their own views. Anything else is drawn as Raven's Luck
        /// from m.Dice.
        /// </summary>
        private static void Playing(Flow flow, Match m)
        {
            if (m.Game == "axe") { AxeInfo(flow, m); return; }
            if (m.Game == "ttt") { Board(flow, m); return; }
            var s = m.Dice;
            // A seat below 0 is treated as not seated: no row is marked as yours, and the
            // banked-score preview shows 0.
            int seat = MiniGameClient.MySeat;
            bool mine = MiniGameClient.MyTurn;

            // The pot shown is the sum of what every seat has held.
            flow.Header($"Raven's Luck: round {s.Round}",
                m.Stake > 0 ? "Pot " + Economy.Format(m.Seats.Sum(z => z.Held), true) : "no wager");

            // The players, each with their score to fifty and their shields.
            for (int i = 0; i < m.Seats.Count; i++)
            {
                // The turn row is highlighted unless that seat has forfeited. The local seat gets
                // the good colour and green name text.
                var z = m.Seats[i];
                bool turn = s.Turn == i && !z.Out;
                var row = flow.Row(46f, turn, null, 6f, i == seat ? Theme.Good : (Color?)null);
                // One "* " per shield with the trailing space trimmed; a negative count is floored
                // to zero and shows "none".
                var shields = string.Concat(System.Linq.Enumerable.Repeat("* ", Mathf.Max(0, s.Shields[i]))).TrimEnd();
                UiKit.RowText(row, (turn ? "> " : "") + Theme.Tint(Clean(z.Name), i == seat ? Theme.HexGood : Theme.HexText)
                    + (z.Out ? Theme.Tint("  forfeited", Theme.HexBad) : ""), TextStyle.BodyBold, 16f, 380f, null, false, 26f, 0f);
                UiKit.RowText(row, Theme.Tint("shields", Theme.HexDim) + " " + Theme.Tint(shields.Length > 0 ? shields : "none", Theme.HexInfo)
                    + "   " + Theme.Tint(s.Score[i] + " / " + 50, Theme.HexGold), TextStyle.Body, 0f, 300f, null, true, 26f, 0f);
            }
            flow.Space(6f);

            // The last roll and what it did.
            string faces = s.Last.Length == 2 ? $"[ {s.Last[0]} ]   [ {s.Last[1]} ]" : "[ - ]   [ - ]";
            // With no roll yet, Last is not two faces long and both dice show as dashes.
            flow.Text(Theme.Tint(faces, Theme.HexGold), TextStyle.Title, null, TextAnchor.MiddleCenter, 56f, 6f);
            var evl = flow.Text(s.LastText, TextStyle.Body, Theme.Text, TextAnchor.MiddleCenter, 30f, 6f);
            evl.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The two buttons, centred in the column.
            float L = (_win.ContentWidth - 380f - 16f) * 0.5f;

            // Pot this turn, and what banking it would make.
            flow.Text("Pot this turn: " + Theme.Tint(s.Pot.ToString(), Theme.HexGold) + "   ·   Score if banked: "
                + Theme.Tint((seat >= 0 ? s.Score[Mathf.Clamp(s.Turn, 0, s.Score.Length - 1)] + s.Pot : 0).ToString(), Theme.HexGold),
                TextStyle.Small, Theme.TextDim, TextAnchor.MiddleCenter, 26f, 6f);
            // The buttons get their own strip below the pot line. That line's banked score is the
            // current turn's score, with Turn clamped into the score array, plus the pot.
            var turnRow = flow.Strip(46f, 8f);
            // L centres the pair: two 190 px buttons with a 16 px gap, at L and L + 206. For
            // example, ContentWidth 700 gives L = (700 - 396) / 2 = 152.
            UiKit.PlaceInRow((RectTransform)UiKit.Button(turnRow, "Roll", ButtonKind.Primary, MiniGameClient.Roll, mine, false, 190f).transform, L, 190f, 40f, false);
            // Banking needs a non-empty pot as well as the turn.
            UiKit.PlaceInRow((RectTransform)UiKit.Button(turnRow, "Bank the pot", ButtonKind.Primary, MiniGameClient.Bank, mine && s.Pot > 0, false, 190f).transform, L + 206f, 190f, 40f, false);
            // Kept in _timer so Tick can refresh the seconds between rebuilds.
            _timer = flow.Text(TimerText(m), TextStyle.BodyBold, Theme.Warn, TextAnchor.MiddleCenter, 28f, 6f);

            // Turn is clamped so even an out-of-range index names a seated player.
            string whose = Clean(m.Seats[Mathf.Clamp(s.Turn, 0, m.Seats.Count - 1)].Name);
            flow.Text(mine ? "Your turn." : whose + " is rolling.", TextStyle.Small, Theme.TextDim, TextAnchor.MiddleCenter, 24f, 6f);

            flow.Space(8f);
            // Forfeit goes through a confirmation dialog, which warns about the wager when there
            // is one.
            UiKit.PlaceInRow((RectTransform)UiKit.Button(flow.Strip(30f, 4f), "Forfeit", ButtonKind.Danger, () => ConfirmDialog.Show("Forfeit",
                m.Stake > 0 ? "Forfeit and lose your wager?" : "Forfeit this game?", "Forfeit", MiniGameClient.Forfeit), true, true, 120f).transform, 0f, 120f, 30f, false);
        }

        /// <summary>
        /// Tic-tac-toe for two seats. Board values 0 and 1 are X and O, and any negative value is
        /// an empty cell.
        /// </summary>
        private static void Board(Flow flow, Match m)
        {
            var s = m.Ttt;
            int seat = MiniGameClient.MySeat;
            bool mine = MiniGameClient.MyTurn;

            // In a best of three the game number is Played + 1, capped at 5.
            flow.Header(s.Best >= 3 ? $"Tic-Tac-Toe: best of 3, game {Mathf.Min(s.Played + 1, 5)}" : "Tic-Tac-Toe",
                m.Stake > 0 ? "Pot " + Economy.Format(m.Seats.Sum(z => z.Held), true) : "no wager");

            string[] marks = { "X", "O" };
            string[] cols = { "#ffd47a", "#7fccff" };
            for (int i = 0; i < 2; i++)
            {
                var row = flow.Row(40f, s.Turn == i && !m.Seats[i].Out, null, 6f, i == seat ? Theme.Good : (Color?)null);
                UiKit.RowText(row, (s.Turn == i ? "> " : "") + Theme.Tint(marks[i], cols[i]) + "  " + Theme.Tint(Clean(m.Seats[i].Name), i == seat ? Theme.HexGood : Theme.HexText),
                    TextStyle.BodyBold, 16f, 420f, null, false, 26f, 0f);
                // Win counts appear only in a best of three.
                if (s.Best >= 3)
                {
                    UiKit.RowText(row, Theme.Tint($"{s.Wins[i]} won", Theme.HexGold), TextStyle.Body, 0f, 150f, null, true, 26f, 0f);
                }
            }
            flow.Space(6f);

            // The grid: three rows of three cells.
            const float cell = 96f, gap = 8f, size = cell * 3f + gap * 2f;
            // The grid is three 96 px cells with two 8 px gaps, 304 px in all, centred in the
            // content width.
            float left = (_win.ContentWidth - size) * 0.5f;
            var grid = flow.Strip(size, 8f);
            // Cell i sits in column i % 3 and row i / 3. For example, cell 5 is column 2, row 1,
            // at x = left + 208, y = 104. Cells in the winning Line are highlighted. A cell gets a
            // click handler only when it is empty and it is your turn.
            for (int i = 0; i < 9; i++)
            {
                int index = i;
                int mark = s.Board[i];
                bool line = s.Line != null && System.Array.IndexOf(s.Line, i) >= 0;
                float x = left + (i % 3) * (cell + gap), y = (i / 3) * (cell + gap);
                var b = UiKit.Row(grid, y, cell, line, mark < 0 && mine ? () => MiniGameClient.Move(index) : (System.Action)null, x, _win.ContentWidth - x - cell, null);
                // Filled cells show their mark in that mark's colour.
                if (mark >= 0) UiKit.Fill(b, Theme.Tint(marks[mark], cols[mark]), TextStyle.Title, null, TextAnchor.MiddleCenter);
            }

            _timer = flow.Text(TimerText(m), TextStyle.BodyBold, Theme.Warn, TextAnchor.MiddleCenter, 28f, 6f);
            // The realm's last message is shown when there is one; otherwise the text says whose
            // turn it is, with Turn clamped to 0 or 1.
            string hint = !string.IsNullOrEmpty(s.LastText) ? s.LastText
                : mine ? "Your turn: pick a cell." : Clean(m.Seats[Mathf.Clamp(s.Turn, 0, 1)].Name) + " is choosing.";
            var evl = flow.Text(hint, TextStyle.Small, Theme.TextDim, TextAnchor.MiddleCenter, 26f, 6f);
            evl.horizontalOverflow = HorizontalWrapMode.Wrap;

            flow.Space(6f);
            UiKit.PlaceInRow((RectTransform)UiKit.Button(flow.Strip(30f, 4f), "Forfeit", ButtonKind.Danger, () => ConfirmDialog.Show("Forfeit",
                m.Stake > 0 ? "Forfeit and lose your wager?" : "Forfeit this game?", "Forfeit", MiniGameClient.Forfeit), true, true, 120f).transform, 0f, 120f, 30f, false);
        }

        /// <summary>
        /// The axe game is not played in the window. This view points to the target stand and
        /// offers to close the window or forfeit.
        /// </summary>
        private static void AxeInfo(Flow flow, Match m)
        {
            flow.Header("Axe Toss", m.Stake > 0 ? "Pot " + Economy.Format(m.Seats.Sum(z => z.Held), true) : "no wager");
            var note = flow.Text("Go to the target stand in the camp and press the use key at the board to throw. Your score shows at the top of the screen.",
                TextStyle.Body, Theme.Text, TextAnchor.UpperLeft, 60f, 6f);
            note.horizontalOverflow = HorizontalWrapMode.Wrap;
            var row = flow.Strip(40f, 8f);
            UiKit.PlaceInRow((RectTransform)UiKit.Button(row, "Close window", ButtonKind.Primary, Close, true, false, 180f).transform, 0f, 180f, 40f, false);
            UiKit.PlaceInRow((RectTransform)UiKit.Button(row, "Forfeit", ButtonKind.Danger, () => ConfirmDialog.Show("Forfeit",
                m.Stake > 0 ? "Forfeit and lose your wager?" : "Forfeit this game?", "Forfeit", MiniGameClient.Forfeit), true, false, 140f).transform, 192f, 140f, 40f, false);
        }

        /// <summary>
        /// A Winner below 0 means no winner. The payout note only appears when there was a pot: the
        /// returned stakes when there is no winner, payout, pot and house cut for the winner, and
        /// the lost stake for everyone else.
        /// </summary>
        private static void Over(Flow flow, Match m)
        {
            int seat = MiniGameClient.MySeat;
            bool won = m.Winner >= 0 && m.Winner == seat;
            flow.Header(Games.Get(m.Game).Name + ": finished", m.Winner < 0 ? "no winner" : (won ? "you won" : "you lost"));
            var lineL = flow.Text(m.Result, TextStyle.Body, won ? Theme.Good : Theme.Text, TextAnchor.UpperLeft, RowH, 6f);
            lineL.horizontalOverflow = HorizontalWrapMode.Wrap;

            if (m.Pot > 0)
            {
                string note = m.Winner < 0
                    ? "Stakes returned: " + Economy.Format(m.Stake, true) + " each."
                    : won ? "You take " + Economy.Format(m.Payout, true) + " (pot " + Economy.Format(m.Pot, true) + ", house " + Economy.Format(m.Cut, true) + ")."
                        : "You lose your stake of " + Economy.Format(m.Stake, true) + ".";
                var paid = flow.Text(note, TextStyle.BodyBold, Theme.Text, TextAnchor.UpperLeft, 30f, 6f);
                paid.horizontalOverflow = HorizontalWrapMode.Wrap;
            }

            // Per-seat totals come from the axe state or the dice state, checked in that order.
            // With neither present, only the Result text is shown.
            if (m.Axe != null)
            {
                for (int i = 0; i < m.Seats.Count; i++)
                    flow.Text($"{Clean(m.Seats[i].Name)}: {Theme.Tint(m.Axe.Total[i].ToString(), Theme.HexGold)} points, {m.Axe.Bulls[i]} bulls", TextStyle.Small, Theme.TextDim,
                        TextAnchor.MiddleLeft, 24f, 6f);
            }
            else if (m.Dice != null)
            {
                for (int i = 0; i < m.Seats.Count; i++)
                    flow.Text(Clean(m.Seats[i].Name) + ": " + Theme.Tint(m.Dice.Score[i].ToString(), Theme.HexGold) + " points", TextStyle.Small, Theme.TextDim,
                        TextAnchor.MiddleLeft, 24f, 6f);
            }

            flow.Space(8f);
            // Leaving the finished match brings the window back to the lobby.
            UiKit.PlaceInRow((RectTransform)UiKit.Button(flow.Strip(40f, 8f), "Play again", ButtonKind.Primary, () =>
            {
                // Leave drops the finished match, and clearing _built redraws on the next check.
                // Once Mine is null, that redraw is the lobby.
                MiniGameClient.Leave();
                _built = null;
            }, true, false, 180f).transform, 0f, 180f, 40f, false);
        }

        // ------------------------------------------------------------------
        // Axe Toss scoreboard
        // ------------------------------------------------------------------

        private static string _hudShown;
        /// <summary>
        /// A second window, separate from _win, created lazily by TickHud. _hudShown holds the
        /// signature last drawn in it and is reset whenever it reopens.
        /// </summary>
        private static UiWindow _hud;
        private static Text _hudText;

        public static bool HudShown => _hud != null && _hud.IsOpen;
        /// <summary>
        /// The scoreboard's current text, or null before it has been built.
        /// </summary>
        public static string HudText => _hudText != null ? _hudText.text : null;

        /// The axe match is played in the world, away from the window: one small
        /// window, anchored top-centre, shows the scores and whose throw it is,
        /// off while no axe match is in progress.
        private static void TickHud(Match m)
        {
            // Shown while an axe match is playing or over and its state is present. Keeping it up
            // through the over phase leaves the final scores and the result on screen until the
            // match goes away.
            bool wanted = m != null && m.Game == "axe" && m.Axe != null && (m.Phase == "playing" || m.Phase == "over");
            if (!wanted)
            {
                if (HudShown) _hud.Close(true);
                return;
            }
            // Created once at 520 x 270, anchored to the top centre and 20 px down, with no close
            // callback. BlocksInput is off so the scoreboard does not take input from the game.
            if (_hud == null || !_hud.Alive)
            {
                // Hung from the top centre of the screen, a little below the edge.
                _hud = UiWindow.Create("AxeTossHud", 520f, 270f, null, false, false, null,
                    new Vector2(0.5f, 1f), new Vector2(0f, -20f), new Vector2(0.5f, 1f));
                _hud.BlocksInput = false;
            }
            // Reopening clears the signature so the content is drawn again at once.
            if (!_hud.IsOpen) { _hudShown = null; _hud.Open(); }

            // Rebuilt when the match changes, the turn passes or the countdown ticks a second.
            string sig = MiniGameClient.Version + "#" + MiniGameClient.MyTurn + "#" + Mathf.CeilToInt(m.TurnLeft - (Time.time - MiniGameClient.ReceivedAt));
            // The signature holds the whole seconds left. The text is therefore redrawn about once
            // a second while the clock runs, and at once on a new version or a turn change.
            if (sig == _hudShown) return;
            _hudShown = sig;
            // The pot is the sum of every seat's held stake, formatted with the flag set to false,
            // unlike the window's headers.
            _hud.SetTitle("Axe Toss", m.Stake > 0 ? "Pot " + Economy.Format(m.Seats.Sum(z => z.Held), false) : "no wager");

            var root = _hud.NewContent();
            _hud.NoFooter();
            var axe = m.Axe;
            int seat = MiniGameClient.MySeat;
            var sb = new StringBuilder();
            // One line per seat: a "> " marker on the thrower while playing, the name, the running
            // total, and the points of each throw that seat has made.
            for (int i = 0; i < m.Seats.Count; i++)
            {
                string col = i == seat ? Theme.HexGood : Theme.HexText;
                string thrown = string.Join(" ", System.Linq.Enumerable.Where(axe.Throws, t => t.Seat == i).Select(t => t.Points.ToString()).ToArray());
                sb.Append(axe.Turn == i && m.Phase == "playing" ? "> " : "   ").Append(Theme.Tint(Clean(m.Seats[i].Name), col))
                  .Append("   ").Append(Theme.Tint(axe.Total[i].ToString(), Theme.HexGold)).Append("   ").Append(Theme.Tint(thrown, Theme.HexDim)).Append('\n');
            }
            // On your turn the axes left are PerPlayer minus the count thrown for your seat, with
            // the seat floored at 0. For example, PerPlayer 5 with 2 thrown shows "3 left".
            // Otherwise the status names the thrower, or gives the result once the match is over.
            string status = m.Phase == "over" ? m.Result
                : MiniGameClient.MyTurn
                    ? $"Your throw: aim at the board and press the use key. {axe.PerPlayer - axe.Thrown[Mathf.Max(0, seat)]} left. {Mathf.CeilToInt(Mathf.Max(0f, m.TurnLeft - (Time.time - MiniGameClient.ReceivedAt)))} s"
                    : Clean(m.Seats[Mathf.Clamp(axe.Turn, 0, m.Seats.Count - 1)].Name) + " throws.";
            sb.Append('\n').Append(status);

            _hudText = UiKit.Fill(root, sb.ToString(), TextStyle.Small, Theme.Text, TextAnchor.UpperLeft, 4f, 0f, 4f, 0f);
            _hudText.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Text beyond the fixed window height is cut off rather than spilling below it.
            _hudText.verticalOverflow = VerticalWrapMode.Truncate;

            // The over phase still redraws each second as the countdown keeps falling, so the
            // result toast is limited to once per match id.
            if (m.Phase == "over" && _lastOverShown != m.Id)
            {
                _lastOverShown = m.Id;
                Toast.Show(m.Result, m.Winner >= 0 && m.Winner == seat ? Theme.Good : Theme.Text, 5f);
            }
        }
        /// <summary>
        /// Id of the last match whose result was toasted; it starts at 0.
        /// </summary>
        private static long _lastOverShown;
    }
}
