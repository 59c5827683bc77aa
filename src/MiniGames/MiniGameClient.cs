using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Currency;
using ValheimMMO.Progression;
using ValheimMMO.Server;
using ValheimMMO.Social;

namespace ValheimMMO.MiniGames
{
    /// <summary>
    /// Client half of the mini-games. Holds the server's table list and your match, routes the
    /// RPCs, and fires the achievement and log hooks.
    /// </summary>
    public static class MiniGameClient
    {
        /// <summary>
        /// The last state pushed by the server, or null after an empty push or with no world.
        /// </summary>
        public static MgView View { get; private set; }
        public static int Version { get; private set; }
        public static float ReceivedAt { get; private set; }

        public static Match Mine => View?.Mine;

        /// <summary>Game messages shown in chat, kept for the log.</summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>Finished games since you arrived, for the log pane.</summary>
        public static readonly List<string> Results = new List<string>();

        /// <summary>
        /// Index into Mine.Seats. It is -1 with no match, no local player, or no seat under your
        /// name.
        /// </summary>
        public static int MySeat
        {
            get
            {
                var me = Player.m_localPlayer;
                return Mine != null && me != null ? Mine.SeatOf(me.GetPlayerName()) : -1;
            }
        }

        /// <summary>Your own seat is free to act right now. What the action does depends on the game.</summary>
        public static bool MyTurn
        {
            get
            {
                Match m = Mine;
                int seat = MySeat;
                // A seat marked Out never gets a turn, even while the game state still points at
                // it.
                if (m == null || m.Phase != "playing" || seat < 0 || m.Seats[seat].Out) return false;
                switch (m.Game)
                {
                    case Games.Raven: return m.Dice != null && m.Dice.Turn == seat;
                    case Games.Ttt: return m.Ttt != null && m.Ttt.Turn == seat;
                    // Any game other than dice and tic-tac-toe reads the axe state here.
                    default: return m.Axe != null && m.Axe.Turn == seat;
                }
            }
        }

        public const string Color = "#e8c872";

        // Which game wants the player's eyes, so a menu can follow it (for example "invite", or
        // the id of a game that is now playing).
        public static string Attention;
        private static long _lastMine;
        private static string _lastPhase = "";
        private static string _lastInvites = "";
        /// <summary>
        /// The routed-RPC instance the handlers were registered on. A different instance means a
        /// new world and a fresh registration.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        public static void Tick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // No RPC instance means no world. The binding, the view and every target stand are
            // dropped so the next world starts clean.
            if (rpc == null)
            {
                _registeredOn = null;
                View = null;
                AxeTarget.DropAll();
                return;
            }
            if (!ReferenceEquals(_registeredOn, rpc))             // world re-created, re-bind once
            {
                _registeredOn = rpc;
                rpc.Register<string>("ValheimMMO_MgState", RPC_State);
                rpc.Register<string>("ValheimMMO_MgMsg", (long sender, string text) => Show(text));
                rpc.Register<string>("ValheimMMO_MgResult", RPC_Result);
            }
            AxeTarget.Tick();            // keep the target stands in step with the tables
            ThrowTick();
        }

        // The use key pressed at your own target, see AxeTarget. Only on your turn in a running
        // axe game.
        private static void ThrowTick()
        {
            Match m = Mine;
            if (m == null || m.Game != Games.Axe || m.Phase != "playing" || !MyTurn) return;
            Player me = Player.m_localPlayer;
            AxeTarget t = AxeTarget.At(m.Camp);
            if (me == null || t == null || me.IsDead() || AbilityRunner.UiOpen()) return;
            if (!ZInput.GetButtonDown("Use") && !ZInput.GetButtonDown("JoyUse")) return;
            // Looking at any other usable object leaves the use key to that object. Only no hover,
            // or the target itself, counts as a throw.
            if (me.GetHoverObject() != null && me.GetHoverObject().GetComponentInParent<AxeTarget>() == null) return;

            // You throw from wherever you stand, as long as it is in front of the board and
            // between the lines.
            Vector3 off = me.transform.position - t.Center;
            off.y = 0f;
            float d = off.magnitude;
            if (d > 25f) return;                 // at another camp, not a game situation at all
            // The distance check keeps the division off zero. A dot above 0.5 means within 60
            // degrees of the board's facing, so standing at its side or behind it is refused.
            bool front = d > 0.01f && Vector3.Dot(off / d, t.Normal) > 0.5f;
            // With the 4.5-6.5 m range, standing 4 m away asks you to step back, and 7 m asks you
            // to step up.
            string why = !front ? "Stand in front of the board, at the throwing line."
                : d < AxeRules.ThrowMin ? $"Too close: step back to the throwing line ({AxeRules.ThrowMin:0.#}-{AxeRules.ThrowMax:0.#} m)."
                : d > AxeRules.ThrowMax ? $"Too far: step up to the throwing line ({AxeRules.ThrowMin:0.#}-{AxeRules.ThrowMax:0.#} m)."
                : null;
            if (why != null)
            {
                if (Time.time >= _nextLineHint)      // a held key fires every frame, do not spam it
                {
                    _nextLineHint = Time.time + 1.5f;
                    me.Message(MessageHud.MessageType.Center, why);
                }
                return;
            }
            Throw(t);
        }

        private static float _nextLineHint;

        /// <summary>
        /// A request with no arguments sends an empty string, not JSON.
        /// </summary>
        public static void Request(string op, object args = null) =>
            ZRoutedRpc.instance?.InvokeRoutedRPC("ValheimMMO_MgReq", op, args == null ? "" : JsonConvert.SerializeObject(args));

        public static void Show(string line) => ClientChat.Show(Log, Color, "[Games] " + line);

        // ---- server pushes ---------------------------------------------------------------------------

        private static void RPC_State(long sender, string json)
        {
            // An empty push clears the view. Version rises on every push, empty or not, so a menu
            // can tell that something changed.
            View = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<MgView>(json);
            Version++;
            ReceivedAt = Time.time;

            // Decide what wants the player's attention, so a menu can open itself to it.
            Match m = Mine, mine = m;
            // Invites are compared as a joined id list. Only a changed, non-empty list asks for
            // attention, so losing an invite never does.
            string invites = string.Join(",", (View?.Invites ?? new Match[0]).Select(i => i.Id.ToString()).ToArray());
            if (invites != _lastInvites && invites.Length > 0) Attention = "invite";
            _lastInvites = invites;
            if (mine != null)
            {
                // A new match, or a phase change in the same one, asks for attention only when it
                // lands on playing.
                if (mine.Id != _lastMine || mine.Phase != _lastPhase)
                    if (mine.Phase == "playing") Attention = mine.Game;
            }
            // The end asks for attention only for the match already seen, and only on the push
            // that moves it to over.
            if (m != null && m.Phase == "over" && _lastPhase != "over" && m.Id == _lastMine)
                Attention = "over";
            // These are stored after the checks above, which compare against the previous push. A
            // push without a match resets both.
            _lastMine = (mine?.Id) ?? 0;
            _lastPhase = (mine?.Phase) ?? "";

            AxeTarget.At(m?.Camp)?.Sync(m);                       // a live board at the camp's target
            // Every other camp's target is cleared, and all of them are cleared when you have no
            // match.
            foreach (AxeTarget t in AxeTarget.Targets.Where(t => m == null || t.CampId != m.Camp))
                t.Sync(null);
        }

        private static void RPC_Result(long sender, string json)
        {
            // Results are logged even without a local player. The achievement counts below need
            // one.
            JObject j = JObject.Parse(json);
            Player me = Player.m_localPlayer;
            string outcome = (string)j["Outcome"];
            string game = (string)j["Game"];
            // A missing number reads as 0.
            long stake = (long?)j["Stake"] ?? 0, pot = (long?)j["Pot"] ?? 0, payout = (long?)j["Payout"] ?? 0;
            Results.Add($"{game} {outcome} stake {stake} pot {pot} payout {payout}");
            // Only the latest 40 results are kept, and the oldest is dropped first.
            if (Results.Count > 40) Results.RemoveAt(0);

            if (me == null) return;
            int bulls = (int?)j["Bulls"] ?? 0;
            // Bulls count for any outcome. Plays and wins count only for win, loss or draw.
            if (bulls > 0) Achievements.Count(me, "mg_bull", bulls);
            if (outcome != "win" && outcome != "loss" && outcome != "draw") return;
            Achievements.Count(me, "mg_play", 1L);
            if (outcome != "win") return;
            Achievements.Count(me, "mg_win", 1L);
            Achievements.Count(me, "mg_win_" + game, 1L);
            if (stake > 0) Achievements.Count(me, "mg_wager_win", 1L);
            // The pot reached is recorded only on a win.
            Achievements.Reach(me, "mg_pot", pot);
        }

        // ---- client API ------------------------------------------------------------------------------

        /// <summary>
        /// Stakes are in copper. A paid request spends the stake here, records it with the escrow
        /// client and sends the amount and escrow id along with the request.
        /// </summary>
        private static string Paid(string op, Dictionary<string, object> args, long stake)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return "Not in the world.";
            // A free game sends the request with no escrow fields.
            if (stake <= 0)
            {
                Request(op, args);
                return null;
            }
            // The purse is checked before the escrow client is touched, so a short purse returns
            // with nothing started.
            if (Gold.Get(me) < stake) return "You need " + Economy.Format(stake) + " for that stake.";
            EscrowClient.Before();
            // This is checked again because the spend itself can still fail.
            if (!Gold.TrySpend(me, stake)) return "You need " + Economy.Format(stake) + " for that stake.";
            // The escrow fields are added to the caller's dictionary before the request goes out.
            args["EscrowGold"] = stake;
            args["EscrowId"] = EscrowClient.Record(stake, null);
            Request(op, args);
            EscrowClient.After();
            return null;
        }

        /// <summary>Open a table. `invite` names one player for a private challenge, empty for an open table.</summary>
        public static string Create(string game, long stake, string invite, int seats = 2, int best = 1)
        {
            if (Games.Get(game) == null) return "Unknown game.";
            if (stake < 0) return "A wager can't be negative.";
            // A finished match does not block opening a new one.
            if (Mine != null && Mine.Phase != "over") return "You are already in a game.";
            var args = new Dictionary<string, object> { ["Game"] = game, ["Stake"] = stake, ["Max"] = seats, ["Best"] = best };
            if (!string.IsNullOrEmpty(invite)) args["Invite"] = invite;
            return Paid("create", args, stake);
        }

        /// <summary>Sit down: answer a challenge, or take a seat at someone's open table.</summary>
        public static string Join(Match m)
        {
            if (m == null) return "That table is gone.";
            if (Mine != null && Mine.Phase != "over") return "You are already in a game.";
            // The joiner pays the table's own stake, the same amount for every seat.
            return Paid("join", new Dictionary<string, object> { ["Id"] = m.Id }, m.Stake);
        }

        public static void Decline(Match m) => Request("decline", new { Id = m.Id });
        public static void Cancel() => Request("cancel");
        public static void StartTable() => Request("start");
        public static void Roll() => Request("roll");
        public static void Move(int cell) => Request("move", new { Cell = cell });
        public static void Bank() => Request("bank");
        public static void Forfeit() => Request("forfeit");
        public static void Leave() => Request("leave");
        public static void Refresh() => Request("list");

        /// <summary>
        /// The one throwing gesture: the use key at your own target, aimed where the target says
        /// you are looking.
        /// </summary>
        public static string Throw(AxeTarget target)
        {
            // Every refusal is shown in chat and returned as a short reason. Null means the throw
            // was sent.
            Match m = Mine;
            if (m == null || m.Game != Games.Axe || m.Phase != "playing")
            {
                Show("You have no Axe Toss to throw in. Ask the Games Warden.");
                return "no game";
            }
            if (m.Camp != target.CampId) { Show("Your game is at another camp's target."); return "other camp"; }
            if (!MyTurn) { Show("Wait for your turn."); return "not your turn"; }

            // Without an aim point on the board, nothing is sent.
            if (!target.Aim(out float x, out float y))
            {
                Show("Face the board to throw.");
                return "no aim";
            }
            Request("throw", new { Id = m.Id, X = x, Y = y });
            return null;
        }

        /// <summary>The raw throw, for a console or test.</summary>
        public static void RawThrow(float x, float y) => Request("throw", new { Id = Mine?.Id ?? 0L, X = x, Y = y });
    }
}
