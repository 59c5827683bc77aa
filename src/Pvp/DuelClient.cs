/*
 * Mirrors the server's list of running duels on the client and acts on it. A routed RPC handler
 * replaces the whole list through SetList, which indexes each duel under both fighters' names and
 * turns the server's relative timers into local Time.time deadlines. Tick, called repeatedly,
 * registers the handlers on each new RPC instance, greets the server once per character, runs the
 * countdown and the out-of-ground warning, and forfeits a player above 1000 units. Queries such as
 * Decide, AreFighting and FromOpponent read that index to judge damage and support. Commands send
 * requests, and the server answers with new lists, asks or messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Battlegrounds;
using ValheimMMO.Social;
using ValheimMMO.World;
using Object = UnityEngine.Object;

namespace ValheimMMO.Pvp
{
    /// <summary>
    /// Player duels, client side: keeps the server's list of running duels, sends and answers
    /// challenges, counts down the start of a fight and forfeits a player who leaves the duel ground.
    /// The server decides and sends everyone its decision.
    /// </summary>
    public static class DuelClient
    {
        /// <summary>
        /// Hex colour wrapped round duel text, both in chat and in centre-screen messages.
        /// </summary>
        public const string Color = "#f0b860";

        /// <summary>
        /// Each running duel indexed under both fighter names, case-insensitively; both names point
        /// at the same Running object, so a lookup by either fighter finds the same duel.
        /// </summary>
        private static readonly Dictionary<string, Running> ByName = new Dictionary<string, Running>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The same Running objects in the server's order; its Count is the cheap first test most
        /// queries make before any dictionary lookup.
        /// </summary>
        private static readonly List<Running> List = new List<Running>();
        /// <summary>
        /// Chat history handed to ClientChat.Show; Describe reports at most its last 20 entries.
        /// </summary>
        public static readonly List<string> Log = new List<string>();
        /// <summary>
        /// The open challenge the local player sent or received, set and cleared by OnAsk, and also
        /// cleared at once on a local decline or when the session goes away.
        /// </summary>
        public static DuelAsk Ask { get; private set; }
        public static string LastReason { get; private set; }
        /// <summary>
        /// Raised whenever the duel list or the open challenge changes, so a caller holding an
        /// older value can tell that something changed.
        /// </summary>
        public static int Version { get; private set; }
        public static bool Any => List.Count > 0;

        /// <summary>Is this name in a duel at all - before it starts, in the countdown or mid-fight?</summary>
        public static bool InDuel(string name)
        {
            return name != null && List.Count > 0 && ByName.ContainsKey(name);
        }

        public static bool InDuel(Player p)
        {
            return p != null && List.Count > 0 && ByName.ContainsKey(p.GetPlayerName());
        }

        /// <summary>In a duel whose fight has begun.</summary>
        public static bool Fighting(Player p)
        {
            if (p == null || List.Count == 0 || !ByName.TryGetValue(p.GetPlayerName(), out var r))
            {
                return false;
            }

            return IsFighting(r);
        }

        /// <summary>
        /// The fight is on: either the server says so, or the local countdown has already run out.
        /// </summary>
        private static bool IsFighting(Running r)
        {
            // Either test is enough: the local FightAt deadline lets the fight count as started at
            // the end of the countdown, before the server's next list reports the fighting phase.
            // Example: FightIn 3 received at time 100 gives FightAt 103, so from 103 on this
            // returns true.
            return r != null && (r.View.Phase == "fighting" || Time.time >= r.FightAt);
        }

        /// <summary>Who a fighter is fighting.</summary>
        public static string OpponentOf(string name)
        {
            if (name == null || !ByName.TryGetValue(name, out var r))
            {
                return null;
            }

            // The index holds only A and B, so a name that is not A must be B, and the opponent is
            // then A.
            return string.Equals(r.View.A, name, StringComparison.OrdinalIgnoreCase) ? r.View.B : r.View.A;
        }

        public static bool AreFighting(Player a, Player b)
        {
            // A player can never fight themselves, so the same object is rejected before any
            // lookup.
            if (a == null || b == null || a == b || List.Count == 0)
            {
                return false;
            }

            if (!ByName.TryGetValue(a.GetPlayerName(), out var r) || !IsFighting(r))
            {
                return false;
            }

            // Both checks are needed: IsFighting confirms a's duel is live, and the name
            // comparison confirms b is that duel's other fighter rather than someone in a
            // different duel.
            return string.Equals(OpponentOf(a.GetPlayerName()), b.GetPlayerName(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether a duel decides how two players treat each other (either of them is in one), and if so
        /// whether they may hurt each other - only while they are fighting each other.
        /// </summary>
        public static bool Decide(Player a, Player b, out bool hostile)
        {
            hostile = false;
            if (List.Count == 0 || a == null || b == null)
            {
                return false;
            }

            if (!InDuel(a) && !InDuel(b))
            {
                return false;
            }

            // True with hostile false makes the duel the deciding rule even for an outsider: if a
            // is duelling c and b is in no duel, the pair is reported as not hostile.
            hostile = AreFighting(a, b);
            return true;
        }

        /// <summary>Support from or to someone who is in a duel is blocked.</summary>
        public static bool SupportBlocked(Player from, Player to)
        {
            // Blocking is symmetric, a duel on either side is enough; support to oneself is not
            // blocked here.
            return from != null && to != null && from != to && (InDuel(to) || InDuel(from));
        }

        /// <summary>
        /// A creature is out of reach of a player in a duel, unless it is one of the server's guards.
        /// </summary>
        public static bool CreatureImmune(Character creature, Player p)
        {
            // Players are excluded, so this only shields a duellist from creatures; a creature
            // DuelGuards recognises as a guard is not shielded against.
            return p != null && creature != null && !(creature is Player) && InDuel(p) && !DuelGuards.IsGuard(creature);
        }

        /// <summary>The local player's duel, or null - for the GUI.</summary>
        public static DuelView Mine
        {
            get
            {
                return Player.m_localPlayer != null && ByName.TryGetValue(Player.m_localPlayer.GetPlayerName(), out var r) ? r.View : null;
            }
        }

        /// <summary>
        /// True only while the duel the local player lost is still the current one; once the list
        /// stops showing it, _myDuelId becomes 0 and this turns false.
        /// </summary>
        public static bool Defeated => _defeatedIn != 0 && _defeatedIn == _myDuelId;

        // ------------------------------------------------------------------ server view

        internal static void SetList(List<DuelView> views)
        {
            // The server always sends the complete list, so the old one is discarded rather than
            // merged; a null list, as Tick passes when the session is gone, empties everything.
            List.Clear();
            ByName.Clear();
            float now = Time.time;
            foreach (var v in views ?? new List<DuelView>())
            {
                // FightIn and EndsIn are taken as seconds from now and turned into local Time.time
                // deadlines, so the countdown keeps running between server updates.
                var r = new Running { View = v, FightAt = now + v.FightIn, EndsAt = now + v.EndsIn };
                List.Add(r);
                if (v.A != null)
                {
                    ByName[v.A] = r;
                }

                if (v.B != null)
                {
                    ByName[v.B] = r;
                }
            }

            Version++;

            // Note when the local player's duel starts or ends.
            var me = Player.m_localPlayer;
            DuelView mine = me != null && ByName.TryGetValue(me.GetPlayerName(), out var own) ? own.View : null;
            // A new duel id means a fresh duel: its opponent is remembered for Describe and any
            // out-of-ground timer from before is dropped.
            if (mine != null && mine.Id != _myDuelId)
            {
                _myDuelId = mine.Id;
                _lastOpponent = OpponentOf(me.GetPlayerName());
                _outSince = -1f;
            }
            else if (mine == null && _myDuelId != 0)
            {
                // Leaving a duel records when it ended; OpponentJustHitMe keeps counting an
                // opponent's hit for 10 seconds after that.
                _myDuelId = 0;
                _myDuelEndedAt = now;
                _outSince = -1f;
            }
        }

        // ------------------------------------------------------------------ client

        private class Running
        {
            public DuelView View;
            /// <summary>
            /// Local time at which the countdown ends.
            /// </summary>
            public float FightAt;
            /// <summary>
            /// Local time at which the duel runs out; only Describe reads it.
            /// </summary>
            public float EndsAt;
        }

        /// <summary>
        /// The RPC instance the handlers were registered on; a different instance means a new
        /// session that needs its own registration.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// The Player object the hello was sent for; a new character object triggers another hello.
        /// </summary>
        private static Player _helloFor;
        /// <summary>
        /// _defeatedIn, _forfeitedIn and _countFor hold duel ids, so that the loss report, the
        /// forfeit and the countdown reset each happen once per duel.
        /// </summary>
        private static long _defeatedIn;
        /// <summary>
        /// -1 while the player is inside the duel ground, otherwise the time they left it.
        /// </summary>
        private static float _outSince = -1f;
        /// <summary>
        /// -100 places these clocks far in the past, so the 10-second and 3 to 5-second windows
        /// start closed.
        /// </summary>
        private static float _myDuelEndedAt = -100f;
        private static float _lastHitAt = -100f;
        private static long _forfeitedIn;
        private static long _countFor;
        private static int _countShown;
        private static float _nextOutMsg;
        /// <summary>
        /// End of the window during which attackerless burning or poison counts as the opponent's.
        /// </summary>
        private static float _oppDotUntil;
        private static string _lastOpponent;
        private static long _myDuelId;
        private static bool _lastHitByOpponent;

        /// <summary>
        /// Registers the handlers on each new connection, greets the server once per character, shows the
        /// countdown and watches whether the local player stays on the duel ground.
        /// </summary>
        public static void Tick()
        {
            // Without a network session all duel state is dropped, so the next connection starts
            // clean and registers its handlers again.
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                _registeredOn = null;
                _helloFor = null;
                Ask = null;
                // SetList(null) is skipped when already empty, so Version is not raised on every
                // tick while offline.
                if (List.Count > 0)
                {
                    SetList(null);
                }

                DuelVisuals.Clear();
                return;
            }

            // Handlers are bound to one ZRoutedRpc object; comparing by reference catches a new
            // session even if the end of the old one was never seen.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>("ValheimMMO_DuelList", (_, json) =>
                {
                    // Every handler drops calls not sent by the server, and the JSON ones run
                    // inside Safe, so a bad payload only logs a warning.
                    if (FromServer(_))
                    {
                        Safe(() => SetList(JsonConvert.DeserializeObject<List<DuelView>>(json)));
                    }
                });
                _registeredOn.Register<string>("ValheimMMO_DuelAsk", (_, json) =>
                {
                    if (FromServer(_))
                    {
                        Safe(() => OnAsk(JsonConvert.DeserializeObject<DuelAsk>(json)));
                    }
                });
                _registeredOn.Register<string, bool>("ValheimMMO_DuelMsg", (_, text, center) =>
                {
                    if (FromServer(_))
                    {
                        OnMsg(text, center);
                    }
                });
            }

            var me = Player.m_localPlayer;
            if (me == null)
            {
                DuelVisuals.Clear();
                return;
            }

            // The hello goes once per Player object, so a new character greets again; the hosting
            // server skips it.
            if (!ReferenceEquals(_helloFor, me))
            {
                _helloFor = me;
                if (!ZNet.instance.IsServer())
                {
                    Request("hello");
                }
            }

            // Visuals get every running duel, not just the local one, and throttle themselves.
            DuelVisuals.Tick(me, List.Select(r => r.View));

            // A pending challenge is declined automatically while the player is dead or a spirit.
            if (Ask != null && Ask.Phase == "asked" && (me.IsDead() || DeathSystem.IsSpirit(me)))
            {
                Answer(false, "dead");
            }

            // Everything below only concerns a local player who is in a duel.
            if (!ByName.TryGetValue(me.GetPlayerName(), out var mine))
            {
                return;
            }

            float now = Time.time;

            // One countdown per fight, each second shown once.
            if (_countFor != mine.View.Id)
            {
                _countFor = mine.View.Id;
                _countShown = 99;
            }

            float to = mine.FightAt - now;
            if (to > 0)
            {
                // With 2.3 s left, CeilToInt gives 3; the number is shown once when n first drops
                // to 3, then once each for 2 and 1.
                int n = Mathf.CeilToInt(to);
                if (n < _countShown)
                {
                    _countShown = n;
                    me.Message(MessageHud.MessageType.Center, $"<color={Color}>{n}</color>");
                }
            }
            else if (_countShown > 0)
            {
                // Runs once per duel after the countdown, including a duel first seen already past
                // its start, because _countShown is still 99 then.
                _countShown = 0;
                me.Message(MessageHud.MessageType.Center, $"<color={Color}>Fight!</color>");
            }

            // After a forfeit has been sent for this duel, no more position checks or forfeits
            // happen for it.
            if (_forfeitedIn == mine.View.Id)
            {
                return;
            }

            // A height above 1000 units forfeits at once with reason dungeon; Challenge refuses
            // duels at the same height.
            if (me.transform.position.y > 1000f)
            {
                Forfeit("dungeon");
                return;
            }

            var area = new Vector3(mine.View.X, mine.View.Y, mine.View.Z);
            // The 40 m limit is measured flat, ignoring height, and equals the radius of the torch
            // ring DuelVisuals builds.
            if (Utils.DistanceXZ(me.transform.position, area) > 40f)
            {
                // The first tick outside starts the timer and forces an immediate warning.
                if (_outSince < 0)
                {
                    _outSince = now;
                    _nextOutMsg = 0;
                }

                if (now >= _nextOutMsg)
                {
                    _nextOutMsg = now + 1f;
                    // Seconds left of a 5-second allowance: 1.2 s after leaving, 5 - 1.2 = 3.8
                    // rounds up to 4; Max keeps the number from going below 0.
                    int left = Mathf.Max(0, Mathf.CeilToInt(5f - (now - _outSince)));
                    me.Message(MessageHud.MessageType.Center, $"<color=#ff7060>Return to the duel or forfeit! ({left})</color>");
                }
            }
            else
            {
                // Coming back inside restores the whole allowance.
                _outSince = -1f;
            }
        }

        /// <summary>
        /// Any exception from the action is logged as a warning with its message only and
        /// swallowed, so a faulty payload cannot break the RPC handler.
        /// </summary>
        private static void Safe(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Duels: " + e.Message);
            }
        }

        /// <summary>
        /// When running as server only the host's own id is accepted, otherwise only the server
        /// peer's id; with no ZNet nothing is accepted.
        /// </summary>
        private static bool FromServer(long sender)
        {
            if (ZNet.instance == null)
            {
                return false;
            }

            if (ZNet.instance.IsServer())
            {
                return sender == ZNet.GetUID();
            }

            var peer = ZNet.instance.GetServerPeer();
            return peer != null && sender == peer.m_uid;
        }

        /// <summary>
        /// Every request goes out on one routed RPC carrying the operation name and its arguments
        /// as JSON, or an empty string when there are none.
        /// </summary>
        private static void Request(string op, object args = null)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_DuelReq", op, args == null ? "" : JsonConvert.SerializeObject(args));
        }

        /// <summary>One line into the chat log, prefixed and coloured like every other system's.</summary>
        public static void Show(string line)
        {
            ClientChat.Show(Log, Color, "[Duel] " + line);
        }

        private static void OnMsg(string text, bool center)
        {
            // Every server message goes into the chat log; the center flag also flashes it on
            // screen.
            Show(text);
            if (center)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"<color={Color}>" + text + "</color>");
            }
        }

        private static void OnAsk(DuelAsk v)
        {
            if (v == null)
            {
                return;
            }

            // Every ask update raises Version, even a closed notice that turns out to be for
            // another request.
            Version++;
            if (v.Phase == "closed")
            {
                // A closed notice for a different request is ignored, so it cannot wipe a newer
                // open one.
                if (Ask != null && Ask.Id == v.Id)
                {
                    Ask = null;
                    if (!string.IsNullOrEmpty(v.Reason))
                    {
                        LastReason = v.Reason;
                        Show(v.Reason);
                    }
                }

                return;
            }

            // Any other phase replaces the open challenge: asked means someone challenged the
            // local player, anything else is shown as the local player's own outgoing challenge.
            Ask = v;
            if (v.Phase == "asked")
            {
                Show(v.Partner + " challenges you to a duel.");
            }
            else
            {
                Show("Challenging " + v.Partner + " to a duel...");
            }
        }

        // ------------------------------------------------------------------ commands

        public static Player Body(string name)
        {
            // Case-insensitive first match among Player.GetAllPlayers, leaving out the local
            // player.
            return Player.GetAllPlayers().FirstOrDefault(pl => pl != Player.m_localPlayer && string.Equals(pl.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Null, or why not.</summary>
        public static string Challenge(string name)
        {
            // Checks run in order and the first failure is returned as the message; the server
            // only gets a request when all of them pass.
            var me = Player.m_localPlayer;
            name = (name ?? "").Trim();
            if (me == null)
            {
                return "Not in the world.";
            }

            if (!Duels.Enabled)
            {
                return "Duels are switched off on this server.";
            }

            if (name.Length == 0)
            {
                return "Usage: /duel <name>";
            }

            if (InDuel(me))
            {
                return "You are already in a duel.";
            }

            if (Ask != null)
            {
                return "You already have a duel request open.";
            }

            if (TradeClient.Busy)
            {
                return "Finish your trade first.";
            }

            if (me.IsDead() || DeathSystem.IsSpirit(me))
            {
                return "You can't duel while dead.";
            }

            if (BgClient.Entered != null || me.transform.position.y > 1000f)
            {
                return "Duels can't be fought in dungeons, raids or battlegrounds.";
            }

            var who = Body(name);
            if (who == null)
            {
                return name + " is not nearby.";
            }

            if (who.IsDead() || DeathSystem.IsSpirit(who))
            {
                return who.GetPlayerName() + " is dead.";
            }

            if (InDuel(who))
            {
                return who.GetPlayerName() + " is already in a duel.";
            }

            if (Vector3.Distance(me.transform.position, who.transform.position) > 15f)
            {
                return $"{who.GetPlayerName()} is too far away (duel within 15 m).";
            }

            // No duel close to a living boss.
            var mid = (me.transform.position + who.transform.position) * 0.5f;
            // The boss search is centred on the midpoint of the two players: standing at x = 0 and
            // x = 10 gives x = 5, and any living boss within 60 m of that point refuses the duel.
            var boss = Character.GetAllCharacters().FirstOrDefault(c => c != null && !c.IsDead() && c.IsBoss() && Vector3.Distance(c.transform.position, mid) < 60f);
            if (boss != null)
            {
                return "Not with " + Localization.instance.Localize(boss.m_name) + " so close.";
            }

            // Null means the request was sent, not that a duel exists; the server's ask then
            // arrives through OnAsk.
            Request("request", new { To = who.GetPlayerName() });
            return null;
        }

        public static void Answer(bool accept, string reason = null)
        {
            if (Ask == null || Ask.Phase != "asked")
            {
                return;
            }

            // A decline clears the challenge locally at once; an accept keeps it until the
            // server's reply changes it.
            Request("answer", new { Accept = accept, Reason = reason ?? "" });
            if (!accept)
            {
                Show("Duel declined.");
                Ask = null;
                Version++;
            }
        }

        public static void Withdraw()
        {
            // Only the sender's own request, in phase asking, can be withdrawn; Ask stays until
            // the server's closed notice arrives.
            if (Ask == null || Ask.Phase != "asking")
            {
                return;
            }

            Request("cancel");
        }

        public static void Forfeit(string reason = null)
        {
            var mine = Mine;
            // Each duel id is forfeited at most once, so repeated out-of-ground ticks or commands
            // send a single request.
            if (mine == null || _forfeitedIn == mine.Id)
            {
                return;
            }

            _forfeitedIn = mine.Id;
            Request("forfeit", new { Reason = reason ?? "" });
        }

        public static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("duel", "<name> - challenge a player within 15 m to a duel (duel accept | decline | forfeit | cancel)", args =>
            {
                // ArgsAll is everything after the command; with no argument raw is empty and falls
                // through to Challenge, which returns the usage line.
                string raw = args.Length >= 2 ? args.ArgsAll.Trim() : "";
                string err = null;
                // The subcommand words match case-insensitively; any other text is taken as the
                // name to challenge.
                switch (raw.ToLowerInvariant())
                {
                    case "accept":
                        if (Ask != null && Ask.Phase == "asked")
                        {
                            Answer(true);
                        }
                        else
                        {
                            err = "Nobody has challenged you.";
                        }

                        break;
                    case "decline":
                        if (Ask != null && Ask.Phase == "asked")
                        {
                            Answer(false, "declined");
                        }
                        else
                        {
                            err = "Nobody has challenged you.";
                        }

                        break;
                    case "forfeit":
                        if (Mine != null)
                        {
                            Forfeit();
                        }
                        else
                        {
                            err = "You are not in a duel.";
                        }

                        break;
                    case "cancel":
                        if (Ask != null && Ask.Phase == "asking")
                        {
                            Withdraw();
                        }
                        else
                        {
                            err = "You have no duel request open.";
                        }

                        break;
                    default:
                        err = Challenge(raw);
                        break;
                }

                if (err != null)
                {
                    Show(err);
                }
            });
        }

        // ------------------------------------------------------------------ the opponent's PvP

        /// <summary>A hit from the opponent carrying fire, spirit or poison may keep hurting for a while.</summary>
        internal static void NoteOpponentHit(HitData hit)
        {
            // Any fire, spirit or poison on the opponent's hit opens a 30-second window for later
            // attackerless damage.
            if (hit.m_damage.m_fire > 0 || hit.m_damage.m_spirit > 0 || hit.m_damage.m_poison > 0)
            {
                _oppDotUntil = Time.time + 30f;
            }
        }

        internal static bool FromOpponent(HitData hit)
        {
            var me = Player.m_localPlayer;
            // Nothing counts as the opponent's while the local player has no current duel.
            if (me == null || hit == null || _myDuelId == 0)
            {
                return false;
            }

            var atk = hit.GetAttacker();
            if (atk is Player pl)
            {
                return AreFighting(me, pl);
            }

            // Damage over time keeps no attacker once it ticks, so burning and poison count while the
            // opponent's last such hit is recent and the fight is on.
            if (atk == null && hit.m_attacker.IsNone() && (hit.m_hitType == HitData.HitType.Burning || hit.m_hitType == HitData.HitType.Poisoned))
            {
                return Time.time < _oppDotUntil && Fighting(me);
            }

            return false;
        }

        internal static void NoteHitTaken(bool byOpponent)
        {
            // Records the latest hit taken; OpponentJustHitMe reads both values.
            _lastHitAt = Time.time;
            _lastHitByOpponent = byOpponent;
        }

        /// <summary>Tells the server the local player lost, once per duel.</summary>
        internal static void LocalDefeated()
        {
            // Skipped with no current duel, and once the loss has been reported for this duel.
            if (_myDuelId == 0 || _defeatedIn == _myDuelId)
            {
                return;
            }

            _defeatedIn = _myDuelId;
            Request("lost");
        }

        /// <summary>Did my opponent just reduce me to nothing? For the death-penalty protection.</summary>
        public static bool OpponentJustHitMe(float within = 3f)
        {
            // With within 3, an opponent's hit 2 s ago counts while in a duel or up to 10 s after
            // it ended; one 4 s ago does not.
            return _lastHitByOpponent && Time.time - _lastHitAt < within && (_myDuelId != 0 || Time.time - _myDuelEndedAt < 10f);
        }

        public static bool PenaltyFree(Player p)
        {
            // Only the local player is judged, with a 5-second window instead of the default 3.
            return p != null && p == Player.m_localPlayer && OpponentJustHitMe(5f);
        }

        // ------------------------------------------------------------------ diagnostics for duel.txt

        public static object Describe()
        {
            // Builds an anonymous snapshot: timers are given relative to now, OutFor is -1 while
            // inside the ground, and only the last 20 log lines are kept.
            var me = Player.m_localPlayer;
            var mine = Mine;
            var run = mine == null ? null : List.FirstOrDefault(x => x.View.Id == mine.Id);
            return new
            {
                Ask,
                Mine = mine,
                Fighting = Fighting(me),
                Defeated,
                Opponent = me == null ? null : OpponentOf(me.GetPlayerName()),
                FightsIn = run == null ? 0 : run.FightAt - Time.time,
                EndsIn = run == null ? 0 : run.EndsAt - Time.time,
                OutFor = _outSince < 0 ? -1 : Time.time - _outSince,
                LocalPvp = me != null && me.IsPVPEnabled(),
                LastHitByOpponent = _lastHitByOpponent,
                LastHitAgo = Time.time - _lastHitAt,
                LastOpponent = _lastOpponent,
                List = List.Select(x => x.View).ToArray(),
                Shown = DuelVisuals.Count,
                LastReason = LastReason,
                Health = me == null ? 0 : me.GetHealth(),
                Dead = me != null && me.IsDead(),
                Log = Log.Skip(Math.Max(0, Log.Count - 20)).ToArray()
            };
        }
    }
}
