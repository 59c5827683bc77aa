/*
 * Shows the local player's battleground queue and match scoreboard in one static window that
 * redraws only when the data it displays changes. Tick runs each frame: it opens or closes the
 * window on the hotkey, asks the server for "info" and "status" every four seconds, and every half
 * second compares a signature string of the displayed values with the one last drawn. When they
 * differ, Rebuild redraws the title and tabs and then the Queue or Scoreboard content. Any handler
 * that sets _built to null forces a full redraw at the next check. This covers Open, changing tab
 * and selecting a row.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Battlegrounds;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Party;

namespace ValheimMMO.UI
{
    /// Battlegrounds: queue for a match (any battleground or a specific one), and
    /// watch the scoreboard once you are in one. The server holds all of it; this
    /// panel asks and shows. One panel, two tabs: Queue, and Scoreboard (which
    /// opens first while you are in a battle).
    public static class BattlegroundPanel
    {
        const float Width = 840f, Height = 680f;

        /// <summary>
        /// Created on first Open and created again if the old window is no longer Alive; IsOpen
        /// treats null as closed.
        /// </summary>
        private static UiWindow _win;
        /// <summary>
        /// 0 is Queue and 1 is Scoreboard, the same order as the tab labels passed to SetTabs.
        /// </summary>
        private static int _tab;
        /// <summary>
        /// "any" is also the id of the first row BuildQueue draws, so by default that row is
        /// highlighted and "any" is what the queue buttons send.
        /// </summary>
        private static string _selected = "any";   // map id, or "any"
        /// <summary>
        /// Signature of the content now on screen; null never equals a real signature, so it forces
        /// a redraw.
        /// </summary>
        private static string _built;
        /// <summary>
        /// Both hold Time.time deadlines. Zero means due at once.
        /// </summary>
        private static float _nextInfo, _nextCheck;

        public static bool IsOpen => _win != null && _win.IsOpen;

        /// Open the queue window. A live match opens on the scoreboard instead.
        public static void Open(bool scoreboard = false)
        {
            // Nothing opens without a local player.
            if (Player.m_localPlayer == null) return;
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("BattlegroundPanel", Width, Height, Close, anchor: new Vector2(1f, 1f), pos: new Vector2(-24f, -24f), pivot: new Vector2(1f, 1f));
            // Being inside a battle opens the scoreboard even when no tab is asked for.
            _tab = scoreboard || BgClient.Entered != null ? 1 : 0;
            _win.Open();
            // Clearing both makes the next check redraw and request fresh data. _nextCheck is not
            // reset, so the redraw can still wait up to half a second.
            _built = null;
            _nextInfo = 0;
        }

        public static void Close() { if (IsOpen) _win.Close(); }

        /// Hotkey toggle & live refresh.
        public static void Tick()
        {
            // Losing the local player closes the window instead of drawing stale data.
            if (Player.m_localPlayer == null) { if (IsOpen) Close(); return; }
            var key = BgClient.Key;
            if (IsOpen)
            {
                // The hotkey closes the window only when the player is not typing, so a letter
                // typed into a field does not close it. KeyCode.None disables the hotkey in both
                // directions.
                if (UiKit.EscPressed() || (key != KeyCode.None && ZInput.GetKeyDown(key) && !UiKit.Typing)) { Close(); return; }
                // Example: opened at t=10 with _nextInfo 0, requests go out at 10, then 14, then
                // 18.
                if (Time.time >= _nextInfo) { _nextInfo = Time.time + 4f; BgClient.Request("info"); BgClient.Request("status"); }
                if (Time.time < _nextCheck) return;
                _nextCheck = Time.time + 0.5f;
                string sig = Signature();
                // Redraws happen at most twice a second, and only when something shown has
                // changed.
                if (sig != _built) Rebuild(sig);
            }
            else if (key != KeyCode.None && ZInput.GetKeyDown(key) && AbilityRunner.CanTakeInput())
                Open();
        }

        private static string Signature()
        {
            var s = BgClient.Status;
            // Before the server answers, the map part is empty. After that it holds each map's
            // queued/running counts plus the bracket.
            string maps = BgClient.Info == null ? "" : string.Join(",", BgClient.Info.maps.Select(m => $"{m.id}{m.queued}/{m.running}").ToArray()) + BgClient.Info.bracket;
            // LastMatch keeps a finished match on the scoreboard once Match is gone.
            var live = BgClient.Match ?? BgClient.LastMatch;
            string match = live == null ? "" : live.id + live.phase
                         + string.Join(",", live.score.Select(x => x.ToString()).ToArray())
                         + string.Join(",", live.players.Select(p => $"{p.name}{p.team}{p.kills}{p.deaths}{p.obj1}{p.obj2}{p.honor}").ToArray())
                         + Mathf.FloorToInt(live.timeLeft / 10f)   // the clock ticks, but a rebuild every ten seconds is enough
                         + "/" + (live.phase == "prep" ? Mathf.RoundToInt(live.phaseLeft) : 0);
            // Timers enter in buckets, so the queue clock redraws every 10 s. Example: since 47
            // gives 4 and 53 gives 5. The deserter time uses 30 s buckets, while the invite
            // countdown is rounded to whole seconds and redraws every second.
            return $"{_tab}|{_selected}|{s.queued}{s.map}{Mathf.FloorToInt(s.since / 10f)}{s.deserter > 0f}{Mathf.FloorToInt(s.deserter / 30f)}{s.inMatch}{s.invite?.match}/{(s.invite != null ? Mathf.RoundToInt(BgClient.InviteLeft) : 0)}|{maps}|{match}|{PartyManager.InParty}{PartyManager.IsLeader}|{BgClient.Entered?.match}";
        }

        private static void Rebuild(string sig)
        {
            // The signature is stored before building, so a build that itself clears _built is
            // redone at the next check.
            _built = sig;
            _win.SetTitle("Battlegrounds", "Two sides, chosen by the battle. Honor for the brave.");
            // Switching tab stores the new index and forces a redraw.
            _win.SetTabs(new[] { "Queue", "Scoreboard" }, _tab, i => { _tab = i; _built = null; });
            if (_tab == 1) BuildScoreboard(); else BuildQueue();
        }

        // ------------------------------------------------------------------- queue

        private static void BuildQueue()
        {
            var p = Player.m_localPlayer;
            var s = BgClient.Status;
            var info = BgClient.Info;
            int level = ProgressionData.Get(p).Level;
            // A level outside every bracket gives null, which is shown as "-".
            var bracket = BgDefs.BracketFor(level);

            var c = _win.NewContent();
            var f = new Flow(c);

            f.Header("Your bracket", $"level {level}");
            // The first true condition wins: too low a level, deserter, in a match, invite
            // pending, queued, then idle.
            string note = level < BgDefs.Db.minLevel
                ? Theme.Tint($"Battlegrounds open at level {BgDefs.Db.minLevel}.", Theme.HexDim)
                : s.deserter > 0f ? Theme.Tint("Deserter: you may queue again in " + Clock(s.deserter) + ".", Theme.HexBad)
                : !string.IsNullOrEmpty(s.inMatch) ? Theme.Tint("You are in a battle. The scoreboard tab shows how it goes.", Theme.HexGood)
                : s.invite != null ? Theme.Tint($"{s.invite.mapName} is ready for you: enter within {BgClient.InviteLeft:0} s.", Theme.HexGold)
                : s.queued ? "In the queue for " + Theme.Tint(s.mapName, Theme.HexGold) + " (" + Clock(s.since) + ")."
                : Theme.Tint("Not queued. Pick a battleground, or any.", Theme.HexDim);
            f.Text("Bracket " + Theme.Tint(bracket?.Label ?? "-", Theme.HexGold) +
                   ": inside, everyone fights at the bracket's top level. " + note,
                   TextStyle.Body, Theme.Text, height: 48f);

            f.Header("Battlegrounds", info == null ? "asking the server..." : null);
            // The scroll list stretches from where the header text ended down to the bottom of the
            // content.
            var area = UiKit.ScrollView(UiKit.Stretch("List", c, 0f, f.Y, 0f, 0f), out var scroll);
            var g = new Flow(area);

            // The "any" row totals the queued counts of all maps. It shows 0 until the server info
            // arrives.
            int queued = info != null ? info.maps.Sum(x => x.queued) : 0;
            Row(g, "any", "Any battleground", "The first match found, on any map", $"{queued} queued");
            // Without server info, the rows come from local definitions, so they show no live
            // queue counts.
            var maps = info == null
                ? BgDefs.Maps.Select(x => new BgMapInfo { id = x.id, name = x.name, kind = x.KindName, description = x.description, teamSize = x.teamSize, minPerSide = x.minPerSide, timeLimit = x.timeLimit, scoreToWin = x.scoreToWin })
                : info.maps;
            foreach (var m in maps)
            {
                // An id with no local definition is treated as a resource map.
                bool ctf = BgDefs.Get(m.id)?.Ctf ?? false;
                string goal = ctf ? $"{m.scoreToWin} captures" : $"{m.scoreToWin} resources";
                // The time limit is turned into whole minutes. Example: 900 gives 15 min.
                Row(g, m.id, m.name,
                    $"{m.kind} · {m.teamSize} v {m.teamSize} (starts from {m.minPerSide} v {m.minPerSide}) · {goal} or {Mathf.RoundToInt(m.timeLimit / 60f)} min",
                    $"{m.queued} queued" + (m.running > 0 ? $" · {m.running} running" : ""),
                    m.description);
            }
            // The scroll content is sized to the final flow position so the whole list can scroll.
            UiKit.SetScrollHeight(area, g.Y);

            _win.NewFooter();
            // Queueing is blocked below the minimum level, while a deserter penalty runs, or when
            // the player is inside a match. "Join as party" also needs the player to lead a party.
            bool canQueue = level >= BgDefs.Db.minLevel && s.deserter <= 0f
                            && string.IsNullOrEmpty(s.inMatch) && BgClient.Entered == null;
            _win.FooterButton("Join queue", ButtonKind.Primary,
                () => BgClient.Queue(_selected, false), canQueue);
            _win.FooterButton("Join as party", ButtonKind.Secondary,
                () => BgClient.Queue(_selected, true), canQueue && PartyManager.InParty && PartyManager.IsLeader);
            // Inside a battle the button leaves the battle. With an invite pending it sends
            // "decline"; while merely queued it sends "leave_queue".
            if (BgClient.Entered != null)
                _win.FooterButton("Leave battle", ButtonKind.Danger, () => BgClient.Request("leave"));
            else if (s.queued || s.invite != null)
                _win.FooterButton("Leave queue", ButtonKind.Danger, () => BgClient.Request(s.invite != null ? "decline" : "leave_queue"));
            _win.FooterText(Theme.Tint("Deserters (leaving a battle early) wait 15 minutes.", Theme.HexMuted));
        }

        /// <summary>
        /// A row is 56 high without a description and 78 with one. Clicking it selects the id and
        /// forces a redraw, and a selected row gets a gold accent.
        /// </summary>
        private static void Row(Flow flow, string id, string name, string line, string right, string description = null)
        {
            bool sel = _selected == id;
            var row = flow.Row(string.IsNullOrEmpty(description) ? 56f : 78f, sel, () => { _selected = id; _built = null; }, 6f, sel ? (Color?)Theme.Gold : null);
            float first = string.IsNullOrEmpty(description) ? 9f : 20f;   // leave the description room below the first lines
            UiKit.RowText(row, name, TextStyle.BodyBold, 18f, 520f, sel ? Theme.GoldBright : Theme.Text, height: 24f, y: first);
            // Lines stack downward from the first: with a description, the name sits at 20, this
            // line at -1 and the description at -21.
            UiKit.RowText(row, line, TextStyle.Caption, 18f, 620f, Theme.TextDim, height: 20f, y: first - 21f);
            if (!string.IsNullOrEmpty(description))
                UiKit.RowText(row, description, TextStyle.Caption, 18f, 700f, Theme.TextMuted, height: 20f, y: first - 41f);
            UiKit.RowText(row, right, TextStyle.Small, 16f, 160f, Theme.TextDim, true, 24f, first);
        }

        // -------------------------------------------------------------- scoreboard

        private static void BuildScoreboard()
        {
            // With neither a live nor a last match, a note replaces the table and the footer is
            // cleared.
            var m = BgClient.Match ?? BgClient.LastMatch;
            if (m == null)
            {
                new Flow(_win.NewContent()).Note("No battle yet. Queue for one on the Queue tab.", 60f);
                _win.NoFooter();
                return;
            }

            var map = BgDefs.Get(m.map);
            bool ctf = map?.Ctf ?? false;
            // Any phase other than active, prep or forming shows the result; a negative winner
            // index reads as a draw.
            string phase = m.phase switch
            {
                "active" => Clock(m.timeLeft) + " left",
                "prep" => "begins in " + Clock(m.phaseLeft),
                "forming" => "gathering",
                _ => m.winner >= 0 ? "won by the " + BgDefs.TeamName(m.winner) : "a draw",
            };
            var content = _win.NewContent();
            var flow = new Flow(content);
            flow.Header(map?.name ?? m.map, phase);
            string goal = ctf ? "captures" : "resources";
            // Score slots 0 and 1 are read directly, matching the two-team loop below.
            flow.Text($"{BgDefs.Tinted(0, BgDefs.TeamName(0))} {m.score[0]}   -   {m.score[1]} {BgDefs.Tinted(1, BgDefs.TeamName(1))}   {Theme.Tint(goal, Theme.HexDim)}",
                      TextStyle.BodyBold, Theme.Text, align: TextAnchor.MiddleCenter, height: 28f);

            // One table per team, honor decides the order inside it.
            var board = UiKit.ScrollView(UiKit.Stretch("Board", content, 0f, flow.Y, 0f, 0f), out var scroll);
            var g = new Flow(board);
            string third = ctf ? "Caps" : "Taken";
            // Resource maps leave the fourth header blank, and the rows then leave obj2 blank as
            // well.
            string fourth = ctf ? "Returns" : "";
            string me = Player.m_localPlayer?.GetPlayerName();
            for (int team = 0; team < 2; team++)
            {
                // Rows are sorted by honor, highest first; ties go to the player with more kills.
                var rows = m.players.Where(p => p.team == team).OrderByDescending(p => p.honor).ThenByDescending(p => p.kills).ToList();
                g.Header(BgDefs.TeamName(team), $"{rows.Count} players");
                Columns(g.Strip(22f), "Name", "Kills", "Deaths", third, fourth, "Honor", Theme.TextMuted, TextStyle.Caption);
                foreach (var p in rows)
                {
                    // The player's own row is highlighted by comparing names, and each row carries
                    // its team colour.
                    var row = g.Row(32f, p.name == me, null, 3f, BgDefs.Team(team).Color);
                    string name = p.name + (p.fallen ? Theme.Tint("  fallen", Theme.HexDim) : "") + (p.away ? Theme.Tint("  away", Theme.HexMuted) : "");
                    Columns(row, name, p.kills.ToString(), p.deaths.ToString(), p.obj1.ToString(), fourth.Length > 0 ? p.obj2.ToString() : "", p.honor.ToString(), Theme.Text, TextStyle.Small);
                }
                g.Space();
            }
            UiKit.SetScrollHeight(board, g.Y);

            _win.NewFooter();
            // Leaving goes through a confirmation, and the button is hidden once the match has
            // ended.
            if (BgClient.Entered != null && m.phase != "ended")
                _win.FooterButton("Leave battle", ButtonKind.Danger, () => ConfirmDialog.Show(
                    "Leave the battle?", "Leaving early makes you a deserter: no battlegrounds for 15 minutes.", "Leave",
                    () => BgClient.Request("leave"), danger: true));
            _win.FooterText(Theme.Tint("Honorable kills are shared with teammates near the fallen.", Theme.HexMuted));
        }

        /// <summary>
        /// Columns sit at fixed x offsets (18, 360, 430, 510, 590), and honor is drawn in bright
        /// gold whatever colour is passed. The name uses Caption only for the header strip,
        /// otherwise Body.
        /// </summary>
        private static void Columns(RectTransform row, string name, string k, string d, string o1, string o2, string honor, Color? color = null, TextStyle style = TextStyle.Body)
        {
            var col = color ?? Theme.Text;
            UiKit.RowText(row, name, style == TextStyle.Caption ? TextStyle.Caption : TextStyle.Body, 18f, 330f, col);
            UiKit.RowText(row, k, style, 360f, 70f, col);
            UiKit.RowText(row, d, style, 430f, 70f, col);
            UiKit.RowText(row, o1, style, 510f, 80f, col);
            UiKit.RowText(row, o2, style, 590f, 80f, col);
            UiKit.RowText(row, honor, style, 16f, 90f, Theme.GoldBright, true);
        }

        /// <summary>
        /// The time is rounded and negatives are clamped to zero. Example: 125.4 gives 125, shown
        /// as "2:05"; -3 gives "0:00".
        /// </summary>
        private static string Clock(float seconds) { int s = Mathf.Max(0, Mathf.RoundToInt(seconds)); return $"{s / 60}:{s % 60:00}"; }
    }
}
