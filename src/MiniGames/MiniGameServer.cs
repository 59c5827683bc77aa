/*
 * Runs copper-staked matches of dice, tic-tac-toe and axe toss on the server and settles their
 * stakes. Clients send one request RPC; RPC_Request parses it and passes it through
 * EscrowRequests.Run into Handle, which dispatches by operation to handlers that change a Match in
 * the shared Matches list and push fresh views to the players involved. Tick drives everything
 * else: it registers the RPC, resets state when the world changes (mailing back stakes recorded
 * from a previous run), and every half second lets Watch enforce departures and deadlines. Each
 * seat's Held copper is written to a per-world holds file whenever stakes are taken, refunded or
 * settled. End pays out or returns the pot once, marks the match "over", and the match lingers for
 * KeepOver seconds before Tick drops it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Currency;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.MiniGames
{
    /// <summary>
    /// Mini-games for copper. Matches live here, and each roll, mark and throw is one call to the
    /// rule modules; this class finds the pitch in the camp and owns the stakes.
    /// </summary>
    public static class MiniGameServer
    {
        /// <summary>
        /// Req is the only inbound RPC. The other three go to clients: StateRpc carries a
        /// serialized MgView, MsgRpc plain text, and ResultRpc one outcome record per seat from
        /// End.
        /// </summary>
        public const string Req       = "ValheimMMO_MgReq";
        public const string StateRpc  = "ValheimMMO_MgState";
        public const string MsgRpc    = "ValheimMMO_MgMsg";
        public const string ResultRpc = "ValheimMMO_MgResult";

        /// <summary>How far from a camp a player may stand and still play there.</summary>
        public const float CampRange = 60f;

        /// <summary>A finished match stays readable this long, then is forgotten.</summary>
        public const float KeepOver = 20f;

        /// <summary>
        /// Roll refuses once m.Dice.Rolls has reached this count, so the player has to bank. Rolls
        /// itself is kept by DiceRules.
        /// </summary>
        private const int MaxRollsPerTurn = 15;

        /// <summary>
        /// The routed-RPC instance RPC_Request was registered on. Tick compares it by reference, so
        /// a replaced instance gets registered again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// The world the current matches and holds file belong to. While it is null the server is
        /// inactive and SaveHolds writes nothing.
        /// </summary>
        private static string _world;
        /// <summary>
        /// Time.time before which Tick skips its watch pass, giving a half-second cadence.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// Live and recently finished matches in creation order. Of and ViewOf use LastOrDefault,
        /// so the newest match for a name wins.
        /// </summary>
        private static readonly List<Match> Matches = new List<Match>();
        private static readonly Dictionary<long, Vector3> BoardCache = new Dictionary<long, Vector3>();
        /// <summary>
        /// Only incremented and not reset by a world change or TestReset, so ids stay distinct for
        /// the life of the process.
        /// </summary>
        private static long _nextId = 1;
        /// <summary>
        /// In-memory audit trail for the test bridge. Audit trims it to the newest 80 lines.
        /// </summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// RPC_Request ignores all requests until Tick has seen a world name on a server.
        /// </summary>
        public static bool Active => ZNet.instance != null && ZNet.instance.IsServer() && _world != null;
        /// <summary>
        /// Every timestamp on a match (Created, Deadline, Ended, LastThrow) uses this clock.
        /// Matches are therefore not persisted; only the held stakes are.
        /// </summary>
        private static float Now { get { return Time.time; } }

        public static void Tick()
        {
            // On a client, or before networking exists, nothing runs. Once ZNet is gone, in-memory
            // state is dropped without refunds, but the holds file is not rewritten, so
            // RecoverHolds mails those stakes back when a world loads again.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                if (ZNet.instance == null) { _world = null; _registeredOn = null; Matches.Clear(); }
                return;
            }
            // Register again whenever the RPC instance has changed, so requests still arrive after
            // a reconnect.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string>(Req, RPC_Request);
            }
            var world = ZNet.instance.GetWorldName();
            // Payouts and refunds both go through MailServer, so nothing proceeds until it is
            // active.
            if (string.IsNullOrEmpty(world) || !MailServer.Active) return;
            // A new or changed world starts with no matches. It mails back whatever stakes the
            // holds file recorded from the last run.
            if (_world != world)
            {
                _world = world;
                Matches.Clear();
                RecoverHolds();
            }
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 0.5f;

            // Each live match is checked on a snapshot of the list.
            foreach (var m in Matches.ToList()) Watch(m);
            // Finished matches drop out KeepOver seconds after Ended. Leave and End backdate
            // Ended, which removes a match on the next pass.
            Matches.RemoveAll(m => m.Phase == "over" && Now - m.Ended > KeepOver);
        }

        /// <summary>Looks after a match while nobody is asking about one: the deadlines that have
        /// to be enforced, and a seat whose game has gone away with its owner.</summary>
        private static void Watch(Match m)
        {
            float now = Now;
            if (m.Phase == "over") return;
            // Iterates a copy because an open table can lose seats inside the loop.
            foreach (var s in m.Seats.ToList())
            {
                // Only seats still in play whose player has no connected peer are handled.
                if (s.Out || ServerPlayers.PeerOf(s.Name) != 0) continue;
                if (m.Phase == "open")
                {
                    // Example: host A and guest B sit at an open table and B disconnects; B is
                    // refunded and unseated, and the table stays open. If A disconnects, or the
                    // only seat does, the whole table ends with refunds.
                    if (m.Seats.Count > 1 && !ServerPlayers.Same(s.Name, m.Host))
                    { Refund(m, s, s.Name + " left the table"); m.Seats.Remove(s); PushAll(m); continue; }
                    End(m, -1, s.Name + " left the game. The stakes are returned.", true);
                    return;
                }
                // Mid-game. In a pair the other player is owed the win; in a larger table the game
                // goes on without them and sits out the rest.
                ForfeitSeat(m, m.Seats.IndexOf(s), s.Name + " left the game and forfeits");
                // ForfeitSeat ends the match once only one seat remains in play; the loop must
                // stop there.
                if (m.Phase == "over") return;
            }

            // Open tables time out from Created. A direct challenge uses ChallengeSeconds, a
            // public table OpenSeconds.
            if (m.Phase == "open")
            {
                // An open table nobody sits down at gives its stake back after a while.
                float wait = m.Invited != null ? MiniGameConfig.ChallengeSeconds : MiniGameConfig.OpenSeconds;
                if (now - m.Created > wait)
                    End(m, -1, m.Invited != null
                        ? m.Invited + " did not answer. The stake is returned." : "Nobody sat down. The stake is returned.", true);
                return;
            }
            // Begin resets Created to the start time, so MaxSeconds measures play time, not
            // waiting time.
            if (now - m.Created > MiniGameConfig.MaxSeconds)
                { End(m, -1, "The game took too long. The stakes are returned.", true); return; }

            // TurnLeft is refreshed here so pushed views show a current countdown.
            m.TurnLeft = Mathf.Max(0f, m.Deadline - now);
            if (now < m.Deadline) return;

            // A turn runs out.
            if (m.Game == "raven") IdleDice(m); else if (m.Game == "ttt") IdleTtt(m); else IdleAxe(m);
        }

        /// <summary>
        /// The sender's peer id is mapped to a player name; requests from unknown peers are dropped
        /// silently. An empty argument becomes an empty JSON object, and unparsable JSON is
        /// reported to the player. Handle is passed to EscrowRequests.Run as the callback that
        /// receives the paid escrow, and Tell as the message sink.
        /// </summary>
        private static void RPC_Request(long sender, string op, string arg)
        {
            if (!Active) return;
            long peer = sender;
            var who = ServerPlayers.NameOf(peer);
            if (string.IsNullOrEmpty(who)) return;
            Newtonsoft.Json.Linq.JObject o;
            try { o = string.IsNullOrEmpty(arg) ? new Newtonsoft.Json.Linq.JObject() : Newtonsoft.Json.Linq.JObject.Parse(arg); }
            catch (Exception ex) { Tell(who, "Mini-games error: " + ex.Message); return; }
            EscrowRequests.Run(peer, who, "Mini-game", op, o, (w, v, a, escrow) => Handle(w, v, a, escrow), Tell);
        }

        /// <summary>
        /// Returns null on success or a message for the player. Create and Join set escrow.Kept
        /// only after every check has passed, so each refusal path leaves it unset.
        /// </summary>
        internal static string Handle(string me, string op, JObject a, Escrow escrow)
        {
            // GM characters are refused before any operation, including "list".
            if (CharacterServer.IsGmName(me)) { GmServer.Refused("minigames", me, op); return "GM characters can't play for copper."; }
            switch (op)
            {
                case "list":    Push(me); return null;
                case "create":  return Create(me, a, escrow);
                case "join":    return Join(me, a, escrow);
                case "decline": return Decline(me, a);
                case "cancel":  return Cancel(me);
                case "start":   return StartTable(me);
                case "roll":    return Roll(me);
                case "bank":    return Bank(me);
                case "forfeit": return Forfeit(me);
                case "throw":   return Throw(me, a);
                case "move":    return Move(me, a);
                case "leave":   Leave(me); return null;
            }
            return "Unknown mini-game command '" + op + "'.";
        }

        /// <summary>
        /// The newest unfinished match where the name holds a seat. Finished matches are excluded,
        /// so a player can open a new game while an old result is still visible.
        /// </summary>
        private static Match Of(string name)
        {
            return Matches.LastOrDefault(m => m.Phase != "over" && m.SeatOf(name) >= 0);
        }

        private static string Create(string me, JObject a, Escrow escrow)
        {
            if (!MiniGameConfig.Enabled) return "The mini-games are closed.";
            var g = Games.Get((string)a["Game"]);
            if (g == null) return "Unknown game.";
            // A missing or negative stake counts as 0, which means a game for fun.
            long stake = Math.Max(0, (long?)a["Stake"] ?? 0);
            var keep = CheckStake(stake, escrow);
            if (keep != null) return keep;
            if (Of(me) != null) return "You are already in a game. Finish or leave it first.";

            Camps.Camp camp; string problem; Camp(me, out camp, out problem);
            if (problem != null) return problem;
            // An invite is resolved to the connected player's own name via PeerOf and NameOf
            // before it is stored, so later Same checks compare against that name.
            var invite = ((string)a["Invite"] ?? "").Trim();
            int max = g.MaxPlayers;
            if (invite.Length > 0)
            {
                if (ServerPlayers.Same(invite, me)) return "You can't challenge yourself.";
                long peer = ServerPlayers.PeerOf(invite);
                if (peer == 0) return invite + " isn't here.";
                invite = ServerPlayers.NameOf(peer) ?? invite;
                if (Of(invite) != null) return invite + " is already in a game.";
                if (CharacterServer.IsGmName(invite)) return invite + " can't play for copper.";
                Camps.Camp c; string e; Camp(invite, out c, out e);
                // The camp check applies only when RequireCamp is on; otherwise both players'
                // camps may be null.
                if (MiniGameConfig.RequireCamp && (c == null || camp == null || c.Id != camp.Id))
                    return invite + " isn't in this camp.";
                // A challenge is a table for exactly two.
                max = 2;
            }
            else max = Mathf.Clamp((int?)a["Max"] ?? 2, 2, g.MaxPlayers);

            // Camp is "" when no camp was found. Best is 3 only for tic-tac-toe asked for best of
            // 3, otherwise a single game.
            var m = new Match { Id = _nextId++, Game = g.Id, Camp = camp?.Id ?? "", Host = me,
                Stake = stake, Max = max, Invited = invite.Length > 0 ? invite : null, Created = Now,
                Best = g.Id == "ttt" && (int?)a["Best"] == 3 ? 3 : 1 };
            m.Seats.Add(new Seat { Name = me, Held = stake });
            // Marked only once the payment has become this seat's Held stake.
            escrow.Kept = true;
            Matches.Add(m);
            // Written at once so that a restart before the match settles mails the stake back.
            SaveHolds();
            Audit(m, $"{g.Name} opened by {me}: stake {stake}c, {(m.Invited != null ? "challenging " + m.Invited : $"table of {max}")}, camp {m.Camp}");
            Push(me);
            // The invited player is pushed a view too, so the challenge shows in their window.
            if (m.Invited != null) { Tell(m.Invited, me + " challenges you to " + g.Name + (stake > 0 ? " for " + Economy.Format(stake) + " each." : ", just for fun.") + " Open the Games Warden's window to answer."); Push(m.Invited); }
            return null;
        }

        private static string Join(string me, JObject a, Escrow escrow)
        {
            if (!MiniGameConfig.Enabled) return "The mini-games are closed.";
            // A missing Id becomes 0, which matches no table, since ids start at 1.
            var m = Matches.FirstOrDefault(x => x.Id == ((long?)a["Id"] ?? 0));
            if (m == null || m.Phase != "open") return "That table is gone.";
            if (m.SeatOf(me) >= 0) return "You are already sitting here.";
            if (m.Invited != null && !ServerPlayers.Same(m.Invited, me)) return "This challenge is for someone else.";
            if (m.Seats.Count >= m.Max) return "The table is full.";
            if (Of(me) != null) return "You are already in a game. Finish or leave it first.";
            // A joiner must pay exactly the table's stake in copper and no items; a mismatch is
            // refused before any seat changes.
            if (escrow.Gold != m.Stake || escrow.Items.Count > 0) return "The stake here is " + Economy.Format(m.Stake) + ".";
            Camps.Camp camp; string problem; Camp(me, out camp, out problem);
            if (problem != null) return problem;
            if (MiniGameConfig.RequireCamp && (camp == null || camp.Id != m.Camp)) return "This table is in another camp.";

            m.Seats.Add(new Seat { Name = me, Held = m.Stake });
            escrow.Kept = true;
            SaveHolds();
            Audit(m, $"{me} sits down: stake {m.Stake}c ({m.Seats.Count}/{m.Max})");
            // Filling the last seat starts the match with no separate start request.
            if (m.Seats.Count >= m.Max) Begin(m); else PushAll(m);
            return null;
        }

        /// <summary>A wager is whole coppers and within the set limits, or it is none at all.</summary>
        private static string CheckStake(long stake, Escrow escrow)
        {
            if (escrow.Gold != stake || escrow.Items.Count > 0) return "The stake didn't match what you paid.";
            // Example with MinStake 10 and MaxStake 500: a stake of 0 passes as a free game, 5 and
            // 600 are refused, and 10 passes.
            if (stake > 0 && (stake < MiniGameConfig.MinStake || stake > MiniGameConfig.MaxStake))
                return "A wager runs from " + Economy.Format(MiniGameConfig.MinStake) + " to " + Economy.Format(MiniGameConfig.MaxStake) + " (or none at all).";
            return null;
        }

        /// <summary>The invited player says no before sitting down: a declined challenge can't be
        /// left holding coppers forever.</summary>
        private static string Decline(string me, JObject a)
        {
            var m = Matches.FirstOrDefault(x => x.Id == ((long?)a["Id"] ?? 0));
            // Anything that is not a pending challenge to this player is ignored without a
            // message.
            if (m == null || m.Phase != "open" || m.Invited == null || !ServerPlayers.Same(m.Invited, me)) return null;
            End(m, -1, me + " declined. The stake is returned.", true);
            return null;
        }

        private static string Cancel(string me)
        {
            var m = Of(me);
            // Only the host can close a table, and only before it starts.
            if (m == null || m.Phase != "open" || !ServerPlayers.Same(m.Host, me)) return "There is no table of yours to close.";
            End(m, -1, "The table was closed. The stakes are returned.", true);
            return null;
        }

        private static string StartTable(string me)
        {
            var m = Of(me);
            if (m == null || m.Phase != "open" || !ServerPlayers.Same(m.Host, me)) return "There is no table of yours to start.";
            // A host can start a table with fewer than Max seats; Begin then fixes Max at the
            // seated count.
            if (m.Seats.Count < 2) return "Wait for somebody to sit down.";
            Begin(m);
            return null;
        }

        /// <summary>Lets the player put away a finished game: it drops out of their view at once.</summary>
        private static void Leave(string me)
        {
            // Backdating Ended by more than KeepOver puts the match outside both ViewOf's window
            // and Tick's cleanup window. Math.Min keeps an older Ended from moving forward.
            foreach (var m in Matches.Where(x => x.Phase == "over" && x.SeatOf(me) >= 0))
                m.Ended = Math.Min(m.Ended, Now - KeepOver - 1);
            Push(me);
        }

        // --- starting and settling -----------------------------------------------

        private static void Begin(Match m)
        {
            // Created restarts here so the MaxSeconds limit counts from the start of play.
            m.Phase = "playing"; m.Created = Now; m.Max = m.Seats.Count;
            // The first player is drawn at random from the seats.
            int first = MgRandom.Pick(m.Seats.Count);
            // Each game gets its own state object, and only one of Dice, Ttt and Axe is set on a
            // match. Axe toss also reads the board pose from the camp and uses the longer
            // ThrowSeconds clock.
            if (m.Game == "raven") { m.Dice = DiceRules.Start(m.Seats.Count); m.Dice.Turn = first; m.Deadline = Now + MiniGameConfig.TurnSeconds; }
            else if (m.Game == "ttt") { m.Ttt = new TttState { Best = m.Best, LastText = "Place your mark." }; TttRules.NewGame(m.Ttt, first); m.Deadline = Now + MiniGameConfig.TurnSeconds; }
            else { m.Axe = AxeRules.Start(m.Seats.Count); m.Axe.Turn = first; m.Board = BoardOf(m); m.Deadline = Now + MiniGameConfig.ThrowSeconds; }
            Audit(m, $"{Games.Get(m.Game).Name} starts: {string.Join(", ", m.Seats.Select(s => s.Name).ToArray())}, pot {m.Seats.Sum(s => s.Held)}c, {m.Seats[first].Name} first");
            foreach (var s in m.Seats)
                Tell(s.Name, m.Game == "ttt" ? "Tic-Tac-Toe begins" + (m.Best == 3 ? " (best of 3)" : "") + ". " + m.Seats[first].Name + " marks first."
                    : m.Game == "axe" ? "Axe Toss begins. Go to the target stand in the camp and press the use key at the board to throw. " + m.Seats[first].Name + " throws first."
                    : "Raven's Luck begins. " + m.Seats[first].Name + " rolls first.");
            PushAll(m);
        }

        private static string Roll(string me)
        {
            var m = Of(me);
            if (m == null || m.Game != "raven" || m.Phase != "playing") return "You are not in a dice game.";
            int seat = m.SeatOf(me);
            if (m.Dice.Turn != seat) return "It is not your turn.";
            if (m.Dice.Rolls >= MaxRollsPerTurn) return "That is enough rolling: bank your pot.";
            // Any action on your own turn clears the consecutive-timeout count.
            m.Seats[seat].Idle = 0;
            // When DiceRules.Roll reports that the turn is over, the turn passes; otherwise the
            // roller's clock restarts.
            if (DiceRules.Roll(m.Dice, MgRandom.D6(), MgRandom.D6())) EndTurn(m);
            else m.Deadline = Now + MiniGameConfig.TurnSeconds;
            PushAll(m);
            return null;
        }

        private static string Bank(string me)
        {
            var m = Of(me);
            if (m == null || m.Game != "raven" || m.Phase != "playing") return "You are not in a dice game.";
            int seat = m.SeatOf(me);
            if (m.Dice.Turn != seat) return "It is not your turn.";
            // Banking needs a positive turn pot.
            if (m.Dice.Pot <= 0) return "Roll first: there is nothing to bank.";
            m.Seats[seat].Idle = 0;
            DoBank(m);
            return null;
        }

        private static void DoBank(Match m)
        {
            int idx = m.Dice.Turn;
            // DiceRules.Bank returns true when this bank wins the game; the score shown is read
            // after banking.
            if (DiceRules.Bank(m.Dice)) End(m, idx, $"{m.Seats[idx].Name} banks {m.Dice.Score[idx]} and wins.", false);
            else { EndTurn(m); PushAll(m); }
        }

        private static void EndTurn(Match m)
        {
            // DiceRules.Next receives one flag per seat index showing which seats are still in
            // play.
            DiceRules.Next(m.Dice, m.Seats.Select(s => !s.Out).ToArray());
            m.Deadline = Now + MiniGameConfig.TurnSeconds;
            // A cap, so a long table still ends.
            if (m.Dice.Round > 24)
            {
                var playing = m.Seats.Select(s => !s.Out).ToArray();
                int lead = DiceRules.Leader(m.Dice, playing);
                if (lead >= 0) End(m, lead, $"After 24 rounds {m.Seats[lead].Name} leads with {m.Dice.Score[lead]} and wins.", false);
                else End(m, -1, "After 24 rounds nobody leads. The stakes are returned.", false);
            }
        }

        /// <summary>Out of time. After two lost turns in a row the player is forfeit, or every table
        /// could be held open by somebody who has gone to make tea; otherwise the turn is played
        /// out as it stood, rolled or banked.</summary>
        private static void IdleDice(Match m)
        {
            var s = m.Seats[m.Dice.Turn];
            s.Idle++;
            // Example: the first timeout sets Idle to 1 and the server banks or passes the turn; a
            // second timeout before the player acts again sets Idle to 2 and forfeits the seat.
            if (s.Idle >= 2) { ForfeitSeat(m, m.Dice.Turn, s.Name + " ran out of time twice and forfeits"); return; }
            Tell(s.Name, "You took too long: the server banked for you.");
            if (m.Dice.Pot > 0) DoBank(m); else { EndTurn(m); PushAll(m); }
        }

        private static string Forfeit(string me)
        {
            var m = Of(me);
            if (m == null) return "You are not in a game.";
            if (m.Phase == "open")
            {
                // Before play, the host forfeiting closes the whole table, while a guest is
                // refunded and unseated.
                if (ServerPlayers.Same(m.Host, me)) return Cancel(me);
                var s = m.Seats[m.SeatOf(me)]; Refund(m, s, me + " left the table"); m.Seats.Remove(s); PushAll(m); Push(me);
                return null;
            }
            ForfeitSeat(m, m.SeatOf(me), me + " forfeits");
            return null;
        }

        private static void ForfeitSeat(Match m, int idx, string why)
        {
            // The seat stays in the list, marked Out, because the dice, tic-tac-toe and axe state
            // all refer to seats by their index.
            m.Seats[idx].Out = true;
            var playing = Enumerable.Range(0, m.Seats.Count).Where(i => !m.Seats[i].Out).ToList();
            // One seat left to be somebody: the match is won, whatever the number of seats.
            if (playing.Count == 1) { End(m, playing[0], why + ". " + m.Seats[playing[0]].Name + " wins.", false); return; }
            // If it was the forfeiting seat's turn, play moves on at once.
            if (m.Game == "raven" && m.Dice.Turn == idx) EndTurn(m);
            // The seat's turn counts as a missed axe, which moves the turn on and restarts the clock.
            if (m.Game == "axe" && m.Axe.Turn == idx) RecordThrow(m, idx, 0, 0, true);
            // Only the dice state carries LastText here; Dice is null in the other games.
            if (m.Dice != null) m.Dice.LastText = why + ".";
            PushAll(m);
        }

        // --- tic-tac-toe ------------------------------------------------------------

        private static string Move(string me, JObject a)
        {
            var m = Of(me);
            if (m == null || m.Game != "ttt" || m.Phase != "playing") return "You are not in a tic-tac-toe game.";
            int seat = m.SeatOf(me);
            if (m.Ttt.Turn != seat) return "It is not your turn.";
            int cell = (int?)a["Cell"] ?? -1;
            // Cells are 0 to 8. A board value of 0 or more is the seat index that marked it, and a
            // negative value is free.
            if (cell < 0 || cell > 8) return "That is not a cell.";
            if (m.Ttt.Board[cell] >= 0) return "That cell is taken.";
            m.Seats[seat].Idle = 0;
            Place(m, seat, cell);
            return null;
        }

        /// <summary>
        /// The board stores seat indexes, and turns alternate between seats 0 and 1 through 1 -
        /// idx.
        /// </summary>
        private static void Place(Match m, int idx, int cell)
        {
            var t = m.Ttt;
            t.Board[cell] = idx;
            var line = TttRules.Winning(t.Board);
            if (line != null)
            {
                // A won game counts toward the series. TttRules.Need decides how many wins end it,
                // otherwise a new game starts with the other starter.
                t.Line = line; t.Wins[idx]++; t.Played++;
                if (t.Wins[idx] >= TttRules.Need(t))
                    End(m, idx, m.Seats[idx].Name + " wins" + (t.Best >= 3 ? $", {t.Wins[idx]} games to {t.Wins[1 - idx]}." : "."), false);
                else { t.LastText = $"{m.Seats[idx].Name} takes game {t.Played}."; TttRules.NewGame(t, 1 - t.Starter); }
            }
            else if (TttRules.Full(t.Board))
            {
                t.Played++; t.Line = new int[0];
                // In a single game a full board is a draw and the stakes return.
                if (t.Best < 3) End(m, -1, "A draw. The stakes are returned.", false);
                else if (t.Played >= 5)
                {
                    // Best of 3 stops after five games played. Example: one win and four draws
                    // leaves 1 to 0, so that seat wins; 1 to 1 returns the stakes.
                    if (t.Wins[0] != t.Wins[1])
                        { int leader = t.Wins[0] >= t.Wins[1] ? 0 : 1; End(m, leader, $"{m.Seats[leader].Name} leads {t.Wins[leader]} to {t.Wins[1 - leader]} after {t.Played} games and wins.", false); }
                    else End(m, -1, "Level after five games. The stakes are returned.", false);
                }
                else { t.LastText = "A drawn game: played again."; TttRules.NewGame(t, 1 - t.Starter); }
            }
            else { t.Turn = 1 - idx; t.LastText = ""; }
            // Every mark restarts the turn clock, including a mark that starts a new game.
            m.Deadline = Now + MiniGameConfig.TurnSeconds;
            PushAll(m);
        }

        /// <summary>The game clock ran out: same two-strikes rule as the dice game, otherwise the
        /// server marks a random free cell for the player.</summary>
        private static void IdleTtt(Match m)
        {
            int idx = m.Ttt.Turn;
            var s = m.Seats[idx];
            s.Idle++;
            if (s.Idle >= 2) { ForfeitSeat(m, idx, s.Name + " ran out of time twice and forfeits"); return; }
            Tell(s.Name, "You took too long: the server marked a cell for you.");
            // At least one cell is free, because Place has already ended the match or started a
            // new game whenever the board filled.
            var free = Enumerable.Range(0, 9).Where(c => m.Ttt.Board[c] < 0).ToList();
            Place(m, idx, free[MgRandom.Pick(free.Count)]);
        }

        // --- axe toss ---------------------------------------------------------------

        private static string Throw(string me, JObject a)
        {
            var m = Of(me);
            if (m == null || m.Game != "axe" || m.Phase != "playing") return "You are not in an axe toss.";
            int seat = m.SeatOf(me);
            if (m.Axe.Turn != seat) return "It is not your turn.";
            // A missing or non-finite coordinate is dropped without a message.
            float x = (float?)a["X"] ?? float.NaN, y = (float?)a["Y"] ?? float.NaN;
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsInfinity(x) || float.IsInfinity(y)) return null;
            // The server only stops the obviously too fast, so a slow machine's throw still counts.
            if (Now - m.LastThrow < 1f) return "Not so fast: wait for the axe to land.";
            // The distance check runs only when a board was found at start and camps are required;
            // otherwise any position counts.
            if (m.Board != null && MiniGameConfig.RequireCamp)
            {
                var pos = PositionOf(me);
                // Board holds the centre's x, y, z, then the facing normal's x and z.
                var eye = new Vector3(m.Board[0], m.Board[1], m.Board[2]);
                // Far off the stand, or above it in the air: either way the line you see is not the
                // line you'd cross. A small allowance for the wobble of a hand and the stand itself.
                float d = Utils.DistanceXZ(pos, eye);
                // Example: standing 5 m from the centre horizontally and 1 m above it passes; 8 m
                // away or 7 m above is told to step up, and 3 m away to step back.
                if (d > 7.25f || Mathf.Abs(pos.y - eye.y) > 6f) return "Step up to the throwing line.";
                if (d < 3.75f) return "Step back to the throwing line.";
            }
            // Board coordinates run within 1.5 either way on both axes.
            if (Mathf.Abs(x) > 1.5f || Mathf.Abs(y) > 1.5f) return "That throw never reached the board.";
            m.Seats[seat].Idle = 0;
            RecordThrow(m, seat, x, y, false);
            return null;
        }

        private static void RecordThrow(Match m, int idx, float x, float y, bool idle)
        {
            // Wobble is applied before scoring, also to an idle throw, whose points are then
            // forced to 0.
            AxeRules.Wobble(ref x, ref y);
            int pts = idle ? 0 : AxeRules.Score(x, y);
            var s = m.Axe;
            s.Throws.Add(new AxeState.Throw { Seat = idx, X = x, Y = y, Points = pts, Idle = idle });
            s.Thrown[idx]++; s.Total[idx] += pts;
            // A bull is a throw worth AxeRules.Points[0]; the count goes into each seat's result
            // record.
            if (pts == AxeRules.Points[0]) s.Bulls[idx]++;
            m.LastThrow = Now;

            var playing = Enumerable.Range(0, m.Seats.Count).Where(i => !m.Seats[i].Out).ToList();
            // Everybody still at it has thrown the round.
            if (playing.All(i => s.Thrown[i] >= s.PerPlayer))
            {
                int lead = BestOf(m, playing);
                if (lead >= 0) { End(m, lead, $"{m.Seats[lead].Name} wins the axe toss, {s.Total[lead]} to {s.Total[playing.First(i => i != lead)]}.", false); return; }
                // A tie adds one throw per player as sudden death; once Sudden has reached 3, a
                // further tie returns the stakes.
                if (s.Sudden >= 3) { End(m, -1, "A dead heat after sudden death. The stakes are returned.", false); return; }
                s.Sudden++; s.PerPlayer++;
            }
            // The next seat still owes a throw (in the round, or in a sudden death).
            int nxt = idx;
            for (int step = 1; step <= m.Seats.Count; step++)
            {
                int i = (idx + step) % m.Seats.Count;
                if (!m.Seats[i].Out && s.Thrown[i] < s.PerPlayer) { nxt = i; break; }
            }
            s.Turn = nxt;
            m.Deadline = Now + MiniGameConfig.ThrowSeconds;
            PushAll(m);
        }

        /// <summary>The leader of the round, or -1 while two of them are level.</summary>
        private static int BestOf(Match m, List<int> playing)
        {
            // Example: totals 12, 15, 15 give -1 because the top two are level; totals 15, 15, 18
            // clear the tie at 18 and return seat 2.
            int best = -1, top = -1; bool tied = false;
            foreach (int i in playing)
            {
                if (m.Axe.Total[i] > top) { best = i; top = m.Axe.Total[i]; tied = false; }
                else if (m.Axe.Total[i] == top) tied = true;
            }
            return tied ? -1 : best;
        }

        private static void IdleAxe(Match m)
        {
            int idx = m.Axe.Turn;
            var s = m.Seats[idx];
            s.Idle++;
            if (s.Idle >= 2) { ForfeitSeat(m, idx, s.Name + " ran out of time twice and forfeits"); return; }
            Tell(s.Name, "You took too long: that axe is a miss.");
            // A timed-out turn records a zero-point miss at the centre, which also moves the turn
            // on.
            RecordThrow(m, idx, 0, 0, true);
        }

        /// <summary>Where the rings are, read off the camp's target stand.</summary>
        private static float[] BoardOf(Match m)
        {
            try
            {
                var c = Camps.Get(m.Camp);
                // The target is the first build spot with the role "gametarget" in the match's
                // camp build.
                var spot = c == null ? null : CampBuilder.Get(c)?.Build?.Spots.FirstOrDefault(x => x.Role == "gametarget");
                // A null board turns off Throw's position check for the whole match.
                if (spot == null) return null;
                var center = AxeBoard.Center(spot.Pos);
                var normal = AxeBoard.Normal(spot.Facing);
                return new[] { center.x, center.y, center.z, normal.x, normal.z };
            }
            catch (Exception ex) { Plugin.Log.LogWarning("MiniGames: no board for " + m.Camp + ": " + ex.Message); return null; }
        }

        private static void End(Match m, int winner, string why, bool abandoned = false)
        {
            // A match settles only once; repeated calls do nothing.
            if (m.Phase == "over") return;
            bool open = m.Phase == "open";
            m.Phase = "over"; m.Ended = Now; m.Result = why;
            long pot = m.Seats.Sum(s => s.Held); m.Pot = pot;
            if (winner >= 0 && pot > 0)
            {
                // The house cut uses integer division. Example: a pot of 250 with a 5% cut gives
                // 1250 / 100 = 12, so 238 is mailed to the winner.
                m.Winner = winner; m.Cut = pot * MiniGameConfig.CutPercent / 100; m.Payout = pot - m.Cut;
                MailServer.Give(m.Seats[winner].Name, m.Payout, new List<string>(), Games.Get(m.Game).Name + " winnings", null, "mail");
                Audit(m, $"RESULT winner {m.Seats[winner].Name}: pot {pot}c, house cut {m.Cut}c ({MiniGameConfig.CutPercent}%), paid {m.Payout}c. {why}");
            }
            else if (winner >= 0) { m.Winner = winner; Audit(m, "RESULT winner " + m.Seats[winner].Name + ": no wager. " + why); }
            else
            {
                // With no winner, each seat's own Held is mailed back.
                foreach (var s in m.Seats) if (s.Held > 0) MailServer.Give(s.Name, s.Held, new List<string>(), "Mini-game stake returned", null, "mail");
                Audit(m, $"RESULT none: {(abandoned ? "abandoned" : "draw")}, {pot}c returned. {why}");
            }
            // Held is cleared only on a refund; on a win it stays as a record. SaveHolds skips
            // finished matches, so neither case stays in the holds file.
            for (int i = 0; i < m.Seats.Count; i++) m.Seats[i].Held = winner >= 0 ? m.Seats[i].Held : 0;
            SaveHolds();

            foreach (var s in m.Seats)
            {
                int seat = m.Seats.IndexOf(s);
                // With no winner, an abandoned or never-started table reports "refund", and a
                // finished game with no winner reports "draw".
                string outcome = winner < 0 ? (abandoned || open ? "refund" : "draw") : (seat == winner ? "win" : "loss");
                ServerPlayers.Send(s.Name, ResultRpc, JsonConvert.SerializeObject(new { m.Id, Game = m.Game, Outcome = outcome,
                    Stake = m.Stake, Pot = pot, Paid = seat == winner ? m.Payout : 0L, Bulls = m.Axe != null && seat < m.Axe.Bulls.Length ? m.Axe.Bulls[seat] : 0 }));
                Tell(s.Name, why);
            }
            PushAll(m);
            // An open table that ended with one seat or none drops from view at once.
            if (open && m.Seats.Count <= 1) m.Ended = Now - KeepOver - 1;
        }

        private static void Refund(Match m, Seat s, string why)
        {
            // Used for a guest leaving an open table; the caller removes the seat afterwards.
            if (s.Held > 0) MailServer.Give(s.Name, s.Held, new List<string>(), "Mini-game stake returned", null, "mail");
            Audit(m, $"{why}: {s.Held}c returned to {s.Name}");
            s.Held = 0; SaveHolds();
        }

        // --- pushing views ----------------------------------------------------------

        private static void Tell(string name, string text) { ServerPlayers.Send(name, MsgRpc, text); }

        /// <summary>Every seated name *and* the invited one: the dice room shows its open challenges
        /// from inside the game, so the person being invited has to get a view as well.</summary>
        private static void PushAll(Match m)
        {
            foreach (var s in m.Seats) Push(s.Name);
            if (m.Invited != null) Push(m.Invited);
        }

        /// <summary>
        /// Players who are not connected get no view.
        /// </summary>
        public static void Push(string name)
        {
            if (ServerPlayers.PeerOf(name) == 0) return;
            ServerPlayers.Send(name, StateRpc, JsonConvert.SerializeObject(ViewOf(name)));
        }

        public static MgView ViewOf(string name)
        {
            // An unfinished match is preferred; otherwise the newest finished one still inside the
            // KeepOver window is shown.
            var mine = Matches.LastOrDefault(m => m.Phase != "over" && m.SeatOf(name) >= 0)
                    ?? Matches.LastOrDefault(m => m.Phase == "over" && m.SeatOf(name) >= 0 && Now - m.Ended <= KeepOver);
            if (mine != null && mine.Phase == "playing") mine.TurnLeft = Mathf.Max(0f, mine.Deadline - Now);
            return new MgView
            {
                Now = ServerPlayers.Now, Mine = mine,
                Open = Matches.Where(m => m.Phase == "open" && m.Invited == null && m.Seats.Count < m.Max && m.SeatOf(name) < 0).Take(40).ToArray(),
                Invites = Matches.Where(m => m.Phase == "open" && m.Invited != null && ServerPlayers.Same(m.Invited, name)).Take(5).ToArray(),
            };
        }

        private static Vector3 PositionOf(string name)
        {
            long peer = ServerPlayers.PeerOf(name);
            if (peer == 0) return Vector3.zero;
            // When the server itself is this player's peer, the local player's position is used;
            // otherwise the peer's reference position. An unknown player gives the origin.
            if (peer == ZNet.GetUID()) return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            var p = ZNet.instance.GetPeer(peer);
            return p == null ? Vector3.zero : p.m_refPos;
        }

        private static void Camp(string name, out Camps.Camp camp, out string problem)
        {
            // Camp is the nearest within CampRange; a missing camp is reported as a problem only
            // when camps are required.
            camp = Camps.NearestCamp(PositionOf(name), CampRange);
            problem = camp == null && MiniGameConfig.RequireCamp ? "Mini-games are played in a camp, near the Games Warden." : null;
        }

        public static void Audit(Match m, string line)
        {
            // Each line goes to the in-memory log with a time, to the plugin log, and to
            // minigames.log under the config folder. A failed file write is logged and play
            // continues.
            string text = $"[{m.Id}] {m.Game} {line}";
            Log.Add($"{DateTime.UtcNow:HH:mm:ss} {text}");
            if (Log.Count > 80) Log.RemoveAt(0);
            Plugin.Log.LogInfo("MiniGames: " + text);
            try { File.AppendAllText(Path.Combine(Paths.ConfigPath, "ValheimMMO", "minigames.log"), $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC {text}{Environment.NewLine}"); }
            catch (Exception ex) { Plugin.Log.LogWarning("MiniGames: could not write minigames.log: " + ex.Message); }
        }

        // --- holds and recovery -------------------------------------------------------

        private class Hold { public long Match; public string Name; public long Gold; }
        /// <summary>
        /// One row per seat that holds copper in an unfinished match, saved per world under
        /// JsonStore's "minigame_holds" name.
        /// </summary>
        private class HoldStore { public List<Hold> Holds = new List<Hold>(); }
        private static string HoldPath { get { return JsonStore.PathFor("minigame_holds", _world); } }

        /// <summary>
        /// Rewrites the whole file as a snapshot, so refunded or settled seats drop out simply by
        /// being absent.
        /// </summary>
        private static void SaveHolds()
        {
            if (_world == null) return;
            var store = new HoldStore();
            foreach (var m in Matches.Where(x => x.Phase != "over"))
                foreach (var s in m.Seats.Where(x => x.Held > 0)) store.Holds.Add(new Hold { Match = m.Id, Name = s.Name, Gold = s.Held });
            try { JsonStore.Save(HoldPath, store); }
            catch (Exception ex) { Plugin.Log.LogError("MiniGames: could not save held stakes: " + ex.Message); }
        }

        private static void RecoverHolds()
        {
            var store = JsonStore.Load<HoldStore>(HoldPath, "MiniGames");
            // Each recorded stake is mailed back from the Postmaster, since none of the matches
            // survived the restart.
            foreach (var h in store.Holds)
            {
                // Mail, since whoever's stake it is may not be the one online today.
                MailServer.Deliver(h.Name, "Postmaster", "Mini-game stake returned", "The realm restarted during your game, so your wager comes back.", h.Gold, null, 0, true, null);
                string line = $"{DateTime.UtcNow:HH:mm:ss} [{h.Match}] recovered {h.Gold}c for {h.Name} (mailed)";
                Log.Add(line);
                Plugin.Log.LogInfo($"MiniGames: [{h.Match}] {h.Gold}c held for {h.Name} when the server stopped: mailed back");
                try { File.AppendAllText(Path.Combine(Paths.ConfigPath, "ValheimMMO", "minigames.log"), $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC [{h.Match}] recovered {h.Gold}c for {h.Name} (mailed)" + Environment.NewLine); } catch { }
            }
            // The file is cleared after mailing so the same stakes are not returned twice on the
            // next load.
            if (store.Holds.Count > 0) { store.Holds.Clear(); JsonStore.Save(HoldPath, store); }
        }

        // --- test hooks ---------------------------------------------------------------

        public static object TestState()
        {
            return new
            {
                Active,
                MiniGameConfig.Enabled, MiniGameConfig.CutPercent, MiniGameConfig.MinStake, MiniGameConfig.MaxStake,
                MiniGameConfig.TurnSeconds, MiniGameConfig.ThrowSeconds, MiniGameConfig.RequireCamp,
                Matches = Matches.Select(m => { m.TurnLeft = Mathf.Max(0f, m.Deadline - Now); return m; }).ToArray(),
                Held = Matches.Where(m => m.Phase != "over").Sum(m => m.Seats.Sum(s => s.Held)),
                Log = Log.ToArray(),
            };
        }

        public static int TestExpire()
        {
            int n = 0;
            // Backdating both clocks makes the next Tick time out open tables and push playing
            // ones past MaxSeconds, provided that limit is under 100000 seconds. Both paths
            // refund.
            foreach (var m in Matches.Where(x => x.Phase != "over")) { m.Deadline = Now - 1; m.Created = Now - 100000; n++; }
            _nextTick = 0;
            return n;
        }

        public static string TestExpireTurn()
        {
            // Only turn deadlines move, so the next Tick runs each playing match's timeout handler
            // once.
            foreach (var m in Matches.Where(x => x.Phase == "playing")) m.Deadline = Now - 1;
            _nextTick = 0;
            return null;
        }

        public static void TestReset()
        {
            // Unfinished matches are refunded before the list is cleared, and the config override
            // is reset.
            foreach (var m in Matches.Where(x => x.Phase != "over").ToList()) End(m, -1, "Reset by the test bridge.", true);
            Matches.Clear(); MiniGameConfig.Override.Reset();
        }
    }
}
