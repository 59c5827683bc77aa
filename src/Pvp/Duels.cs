/*
 * Runs one-on-one duels on the server and mirrors their state to clients. Tick registers the
 * request RPC on each new ZRoutedRpc instance; on the server it then drives every Session through
 * Watch four times a second. Requests arrive as an op string plus JSON; Handle checks them with
 * Why and then creates, starts or ends Sessions. Begin, CloseAsk and End change a session's Phase,
 * and the tick drops "over" sessions from Sessions, while finished duels stay in Ended for
 * RecentEnd seconds so DuelPair can still match the pair. Running duels go to every ready peer as
 * a list, at once when marked dirty and otherwise every five seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.World;

namespace ValheimMMO.Pvp
{
    /// <summary>
    /// Duels: two players fight until one of them wins, gives up, runs off, enters a
    /// dungeon, teleports away or leaves.
    ///
    /// A duel is asked for and answered: both must be online, alive, standing near
    /// each other, out of dungeons and away from a boss.
    ///
    /// It starts after a short countdown around a flag set between the two. The server
    /// watches every duel on its tick. A duel lasts up to two minutes and is a draw
    /// when nobody wins in time. Staying outside the flag's radius past the grace time,
    /// teleporting away or logging out is a forfeit. Once it is over, either may fight
    /// again by asking again.
    /// </summary>
    public static class Duels
    {
        /// <summary>
        /// Distances are in metres and times are in seconds of Time.time. Asking works up to
        /// StartRange plus RangeSlack (17 m) apart, and answering allows 5 m more (22 m).
        /// </summary>
        public const float StartRange = 15f;
        public const float RangeSlack = 2f;
        /// <summary>
        /// Measured on the XZ plane from the session's Center. Watch also uses it as a speed of 40
        /// m per second in the teleport test.
        /// </summary>
        public const float Radius = 40f;
        public const float Grace = 5f;
        /// <summary>
        /// Seconds an unanswered request lives. Watch also reads this value as 30 metres in its
        /// teleport test.
        /// </summary>
        public const float AskTimeout = 30f;
        public const float Countdown = 3f;
        /// <summary>
        /// Counted from FightAt, so the countdown is extra: EndsAt falls 3 + 120 = 123 s after
        /// acceptance.
        /// </summary>
        public const float TimeLimit = 120f;
        public const float AnnounceRange = 40f;
        public const float BossRange = 60f;
        /// <summary>
        /// Seconds a finished duel stays in Ended. Begin also reads it as the largest gap, 10 m,
        /// across which the flag snaps to the ground.
        /// </summary>
        public const float RecentEnd = 10f;

        /// <summary>
        /// Only RequestRpc is registered here, and it carries client requests to the server. The
        /// other three names are sent to clients.
        /// </summary>
        public const string RequestRpc = "ValheimMMO_DuelReq";
        public const string ListRpc = "ValheimMMO_DuelList";
        public const string AskRpc = "ValheimMMO_DuelAsk";
        public const string MsgRpc = "ValheimMMO_DuelMsg";

        public static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        // ---------- shared ---------------------------------------------------

        /// <summary>Server: is this character one of the duellers? Local player otherwise.</summary>
        public static bool InDuel(string characterName)
        {
            if (string.IsNullOrEmpty(characterName)) return false;
            // Clients answer from DuelClient's copy of the duel list, since they have no Sessions.
            if (!IsServer) return DuelClient.InDuel(characterName);
            // Only countdown and fighting count here; a pending request does not make a player
            // duelling.
            for (int i = 0; i < Sessions.Count; i++)
                if (Sessions[i].Running && Sessions[i].Of(characterName) != null) return true;
            return false;
        }

        /// <summary>Did these two duel each other, now or recently enough to matter?</summary>
        public static bool DuelPair(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            float now = Time.time;
            // A duel ended by End is in both lists until the next tick removes it from Sessions,
            // which is harmless because the first match returns.
            foreach (Session s in Sessions.Concat(Ended))
            {
                if (s.Phase == "asking") continue;
                // Example: a duel that ended at t=100 still matches at t=109 but not at t=111.
                if (s.Phase == "over" && now - s.EndedAt > Duels.RecentEnd) continue;
                // The Same check stops a and b from both matching the same side when they name one
                // player.
                if (s.Of(a) != null && s.Of(b) != null && !ServerPlayers.Same(a, b)) return true;
            }
            return false;
        }

        /// <summary>Is this character in a duel or waiting on a duel request?</summary>
        public static bool Busy(string name) => SessionOf(name) != null;

        // ---------- server ---------------------------------------------------

        static readonly List<Session> Sessions = new List<Session>();
        /// <summary>
        /// Holds only duels ended through End. Closed requests never enter it.
        /// </summary>
        static readonly List<Session> Ended = new List<Session>();
        /// <summary>
        /// The ZRoutedRpc instance the handler was registered on. A new instance triggers
        /// registration again and reinstalls DuelGuards.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        static float _nextTick, _nextList;
        static bool _listDirty;
        /// <summary>
        /// Ids start at the current Unix time in seconds times 1000 and rise by one per request.
        /// </summary>
        static long _nextId = DateTimeOffset.UtcNow.ToUnixTimeSeconds() * 1000L;
        /// <summary>
        /// Time of each peer's last accepted request, for the 1.5 s throttle in Handle.
        /// </summary>
        static readonly Dictionary<long, float> LastRequest = new Dictionary<long, float>();
        /// <summary>
        /// Newest-last log of at most 80 lines. Each new line past 80 drops the oldest.
        /// </summary>
        public static readonly List<string> Notes = new List<string>();
        static ConfigEntry<bool> _enabledCfg;  // "Enabled" in [Duels] of the server config

        public static void Bind(ConfigFile config)
        {
            _enabledCfg = ServerConfig.Bind(config, "Duels", "Enabled", true,
                "Players can challenge each other to duels; off: duel requests are refused and the Duel menu entries are hidden");
        }

        /// <summary>True if duels are switched on (or the setting is not bound).</summary>
        public static bool Enabled => _enabledCfg == null || _enabledCfg.Value;

        static void Safe(Action a)
        {
            // Exceptions are logged instead of thrown, so a failing request does not escape the
            // RPC handler.
            try { a(); } catch (Exception e) { Plugin.Log.LogError("Duels: " + e); }
        }

        static void Note(string line)
        {
            Notes.Add(string.Format("{0:HH:mm:ss} {1}", DateTime.UtcNow, line));
            if (Notes.Count > 80) Notes.RemoveAt(0);
            Plugin.Log.LogInfo("Duels: " + line);
        }

        public static void Tick()
        {
            // Without a network, all duels and the registration are forgotten, so a later
            // connection registers afresh.
            if (ZNet.instance == null || ZRoutedRpc.instance == null) { _registeredOn = null; Sessions.Clear(); Ended.Clear(); return; }
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                // Every instance registers the RPC, clients included, but the handler only acts on
                // the server.
                _registeredOn.Register<string, string>(RequestRpc, (sender, op, arg) =>
                {
                    if (IsServer) Safe(() => RPC_Request(sender, op, arg));
                });
                DuelGuards.Install();
            }
            if (!IsServer) return;

            float now = Time.time;
            if (now >= _nextTick)
            {
                // Sessions are watched every 0.25 s, not every frame.
                _nextTick = now + 0.25f;
                foreach (Session s in Sessions.ToList()) Watch(s, now);
                // Sessions marked over in this pass, closed requests included, leave here.
                // Finished duels stay reachable through Ended.
                Sessions.RemoveAll(s => s.Phase == "over");
                Ended.RemoveAll(s => now - s.EndedAt > Duels.RecentEnd);
            }
            // Sends as soon as something changed, and otherwise every 5 s while any duel runs, so
            // countdowns stay fresh.
            if (_listDirty || (now >= _nextList && Sessions.Any(s => s.Running))) SendList();
        }

        static void Watch(Session s, float now)
        {
            // A side counts as gone when its name no longer maps to the peer recorded at request
            // time, so logging back in on a new peer also counts.
            bool offA = ServerPlayers.PeerOf(s.A.Name) != s.A.Peer;
            bool offB = ServerPlayers.PeerOf(s.B.Name) != s.B.Peer;

            if (s.Phase == "asking")
            {
                // If both are gone, A is named.
                if (offA || offB) { CloseAsk(s, (offA ? s.A.Name : s.B.Name) + " left the game."); return; }
                if (now - s.Created > Duels.AskTimeout)
                    CloseAsk(s, s.B.Name + " didn't answer the duel.");
                return;
            }
            if (!s.Running) return;

            // Leaving during the countdown calls the duel off, and during the fight it is a
            // forfeit (see Forfeit).
            if (offA || offB) { Forfeit(s, offA ? s.A : s.B, "left the game"); return; }
            if (s.Phase == "countdown" && now >= s.FightAt)
            {
                s.Phase = "fighting"; _listDirty = true;
                Note(string.Format("#{0} {1} vs {2}: fight", s.Id, s.A.Name, s.B.Name));
            }

            // Both sides are checked each pass. The first forfeit returns, so the other side is
            // not judged in that pass.
            foreach (Side side in new[] { s.A, s.B })
            {
                Vector3 pos;
                // With no position, the side is skipped and LastPos and LastAt keep their old
                // values.
                if (!PositionOf(side.Name, out pos)) continue;
                float moved = Vector3.Distance(pos, side.LastPos);
                // Example: 0.25 s after the last sample, a 35 m jump exceeds both 30 m and 40 ×
                // 0.25 = 10 m, so it forfeits. A sample older than 2 s, or LastAt = -1 after
                // Begin, only records the position.
                if (side.LastAt >= 0 && now - side.LastAt < 2f
                    && moved > Duels.AskTimeout                       // more than a walking pace in two seconds
                    && moved > Duels.Radius * (now - side.LastAt))
                { side.LastPos = pos; Forfeit(s, side, "teleported away"); return; }
                side.LastPos = pos;
                side.LastAt = now;

                // This applies during the countdown too.
                if (Indoors(pos)) { Forfeit(s, side, "entered a dungeon"); return; }

                if (Utils.DistanceXZ(pos, s.Center) > Duels.Radius)
                {
                    // The warning is sent once, when the player first steps out. Forfeit follows
                    // once Grace seconds have passed, and going back inside resets the timer.
                    if (side.OutSince < 0)
                    {
                        side.OutSince = now;
                        Tell(side.Name, string.Format("Return to the duel or forfeit! ({0:0} s)", Duels.Grace), true);
                    }
                    else if (now - side.OutSince >= Duels.Grace)
                    { Forfeit(s, side, "fled the duel"); return; }
                }
                else if (side.OutSince >= 0)
                {
                    side.OutSince = -1;
                    Tell(side.Name, "Back in the duel.", false);
                }
            }

            // Checked after the side checks, so a forfeit in the same pass takes precedence over a
            // draw.
            if (now >= s.EndsAt) Draw(s);
        }

        // ---------- asking and answering -------------------------------------

        static Session SessionOf(string name) => Sessions.FirstOrDefault(s => s.Phase != "over" && s.Of(name) != null);

        /// <summary>Why this pair can't duel just now, or null.</summary>
        internal static string Why(string me, string other, bool asking)
        {
            // Checks run in order, and the first failing one returns its message.
            if (CharacterServer.IsGmName(me)) return "GM characters can't duel.";
            if (string.IsNullOrEmpty(other)) return "Who do you want to duel?";
            // Resolves the typed name to the online spelling through Same, and later checks use
            // that spelling.
            string them = ServerPlayers.OnlineNames().FirstOrDefault(n => ServerPlayers.Same(n, other));
            if (them == null) return other + " is not online.";
            if (ServerPlayers.Same(them, me)) return "You can't duel yourself.";
            if (CharacterServer.IsGmName(them)) return them + " can't duel.";
            // Busy checks only apply when asking. When answering, both players already belong to
            // the pending session.
            if (asking)
            {
                if (SessionOf(me) != null) return "You are already in a duel or waiting for an answer.";
                if (SessionOf(them) != null) return them + " is busy.";
            }
            if (TradeServer.InTrade(me)) return "Finish your trade first.";
            if (TradeServer.InTrade(them)) return them + " is trading.";
            if (StreamerMode.Blocks(them, me)) return them + " isn't accepting duels from strangers right now.";

            Vector3 a, b;
            if (!PositionOf(me, out a) || !PositionOf(them, out b)) return them + " is not nearby.";
            if (Dead(me) || Dead(them)) return "Both duelists must be alive.";
            if (Indoors(a) || Indoors(b)) return "Duels can't be fought in dungeons, raids or battlegrounds.";
            // Asking allows 17 m and answering 22 m, but the message quotes the 15 m StartRange.
            if (Vector3.Distance(a, b) > Duels.StartRange + Duels.RangeSlack + (asking ? 0f : 5f))
                return string.Format("{0} is too far away (duel within {1:0} m).", them, Duels.StartRange);
            // The boss check uses the midpoint of the two players with the 60 m BossRange.
            Vector3 mid = (a + b) * 0.5f;
            string boss = NearBoss(mid);
            if (boss != null) return "Not with " + boss + " so close.";
            return null;
        }

        static void RPC_Request(long sender, string op, string arg)
        {
            // Requests from a peer with no known character name are dropped.
            string me = ServerPlayers.NameOf(sender);
            if (string.IsNullOrEmpty(me)) return;
            JObject a;
            // An empty arg becomes an empty object, and malformed JSON is dropped without a reply.
            try { a = string.IsNullOrEmpty(arg) ? new JObject() : JObject.Parse(arg); }
            catch (Exception) { return; }
            string err = Handle(sender, me, op, a);
            // Errors go back to the sender as a normal, not centred, message.
            if (!string.IsNullOrEmpty(err)) Tell(me, err, false);
        }

        static string Clip(string s, int max)
        {
            // Null becomes empty, and the trimmed text is then cut to max characters.
            s = (s ?? "").Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        static string Handle(long sender, string me, string op, JObject a)
        {
            // "hello" returns the current list to that peer and works even when duels are switched
            // off.
            if (op == "hello") { SendListTo(sender); return null; }

            if (op == "request")
            {
                if (!Enabled) return "Duels are switched off on this server.";
                float asked;
                // A repeat within 1.5 s is ignored without a reply. The stamp is set before
                // validation, so a refused request also starts the throttle.
                if (LastRequest.TryGetValue(sender, out asked) && Time.time - asked < 1.5f) return null;
                LastRequest[sender] = Time.time;
                string to = Clip((string)a["To"], 40);
                string err = Why(me, to, true);
                if (err != null) return err;
                // First cannot fail here, because Why has just found this name online.
                string them = ServerPlayers.OnlineNames().First(n => ServerPlayers.Same(n, to));
                // A is always the challenger and B the one asked.
                Session s = new Session { Id = _nextId++, Created = Time.time,
                    A = new Side { Name = me, Peer = ServerPlayers.PeerOf(me) },
                    B = new Side { Name = them, Peer = ServerPlayers.PeerOf(them) } };
                Sessions.Add(s);
                SendAsk(s.A.Name, new DuelAsk { Id = s.Id, Phase = "asking", Partner = s.B.Name });
                SendAsk(s.B.Name, new DuelAsk { Id = s.Id, Phase = "asked", Partner = s.A.Name });
                Note(string.Format("#{0} {1} asks {2}", s.Id, me, them));
                return null;
            }

            // Every other op acts on the sender's own open session and is ignored if there is
            // none.
            Session ses = SessionOf(me);
            if (ses == null) return null;
            // Only the asked player can answer, and only while the request is pending.
            if (op == "answer" && ses.Phase == "asking" && ses.Of(me) == ses.B)
            {
                // A missing Accept counts as a decline.
                if (!((bool?)a["Accept"] ?? false))
                {
                    string why = Clip((string)a["Reason"], 60);
                    CloseAsk(ses, me + " declined the duel" + (why.Length > 0 ? " (" + why + ")" : "") + ".");
                    return null;
                }
                // Checked again from B's side with answering slack and without busy checks, since
                // things may have changed while the request waited.
                string late = Why(ses.B.Name, ses.A.Name, false);
                if (late != null) { CloseAsk(ses, late); return null; }
                Begin(ses);
                return null;
            }
            if (op == "cancel" && ses.Phase == "asking") { CloseAsk(ses, me + " withdrew the duel request."); return null; }
            // Known client reasons map to fixed phrases, and anything else becomes "gave up", so
            // clients can't inject text.
            if (op == "forfeit" && ses.Running)
            {
                string why = Clip((string)a["Reason"], 40);
                string w = why == "teleported" ? "teleported away" : why == "died" ? "died" :
                           why == "dungeon" ? "entered a dungeon" : why == "logout" ? "left the game" : "gave up";
                Forfeit(ses, ses.Of(me), w);
                return null;
            }
            // A loss reported by the sender only counts during the fight, not during the
            // countdown.
            if (op == "lost" && ses.Phase == "fighting") { Defeat(ses, ses.Other(me), ses.Of(me)); return null; }
            return null;
        }

        static void Begin(Session s)
        {
            Vector3 a, b;
            PositionOf(s.A.Name, out a);
            PositionOf(s.B.Name, out b);
            s.Center = (a + b) * 0.5f;
            float ground;
            // Snaps the flag to ground height only when the ground is within 10 m of the players'
            // midpoint.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(s.Center, out ground)
                && Mathf.Abs(ground - s.Center.y) < Duels.RecentEnd) s.Center.y = ground;   // don't drop the flag in a crevasse
            s.Phase = "countdown";
            s.FightAt = Time.time + Duels.Countdown;
            s.EndsAt = s.FightAt + Duels.TimeLimit;
            // A camp only triggers a warning to both players; the duel still runs.
            s.Camp = Camps.IsInCamp(s.Center);
            // Resets both sides so the first Watch sample only records a position and nobody
            // starts out of bounds.
            foreach (Side side in new[] { s.A, s.B }) { side.LastAt = -1; side.OutSince = -1; }

            // A "closed" ask with an empty reason tells both clients the request is settled.
            SendAsk(s.A.Name, new DuelAsk { Id = s.Id, Phase = "closed", Partner = s.B.Name, Reason = "" });
            SendAsk(s.B.Name, new DuelAsk { Id = s.Id, Phase = "closed", Partner = s.A.Name, Reason = "" });
            _listDirty = true; SendList();
            Tell(s.A.Name, string.Format("{0} accepted the duel. Stay within {1:0} m of the flag.", s.B.Name, Duels.Radius), false);
            Tell(s.B.Name, string.Format("Duel with {0}. Stay within {1:0} m of the flag.", s.A.Name, Duels.Radius), false);
            if (s.Camp) foreach (Side side in new[] { s.A, s.B }) Tell(side.Name, "The camp guards don't allow duels here!", true);
            Note(string.Format("#{0} {1} vs {2} begins at {3:0},{4:0}{5}", s.Id, s.A.Name, s.B.Name, s.Center.x, s.Center.z, s.Camp ? " (in a camp)" : ""));
        }

        static void CloseAsk(Session s, string reason)
        {
            // The session leaves Sessions on the next tick and never enters Ended, so DuelPair
            // ignores it.
            s.Phase = "over"; s.EndedAt = Time.time; s.Result = "closed: " + reason;
            SendAsk(s.A.Name, new DuelAsk { Id = s.Id, Phase = "closed", Partner = s.B.Name, Reason = reason });
            SendAsk(s.B.Name, new DuelAsk { Id = s.Id, Phase = "closed", Partner = s.A.Name, Reason = reason });
            Note(string.Format("#{0} {1}", s.Id, reason));
        }

        static void Defeat(Session s, Side winner, Side loser) =>
            End(s, winner.Name + " has defeated " + loser.Name + " in a duel", "won: " + winner.Name);

        static void Forfeit(Session s, Side loser, string what)
        {
            Side winner = s.Other(loser.Name);
            // A forfeit during the fight is a win for the other side. During the countdown the
            // duel is only called off, with a "cancelled" result.
            bool rank = s.Phase == "fighting";
            End(s, rank ? loser.Name + " " + what + ": " + winner.Name + " wins the duel by forfeit"
                        : loser.Name + " " + what + ": the duel with " + winner.Name + " is off",
                rank ? "forfeit: " + loser.Name + " " + what : "cancelled: " + loser.Name + " " + what);
        }

        static void Draw(Session s) =>
            End(s, "Time is up: the duel between " + s.A.Name + " and " + s.B.Name + " ends in a draw", "draw");

        static void End(Session s, string text, string result)
        {
            // Makes End idempotent: a second ending of the same session does nothing.
            if (!s.Running) return;
            s.Phase = "over"; s.EndedAt = Time.time; s.Result = result;
            Ended.Add(s);
            _listDirty = true; SendList();
            // Names are compared ignoring case. The two duellers always hear the result, along
            // with anyone online within 40 m (XZ) of the flag, and only the duellers see it
            // centred.
            HashSet<string> told = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { s.A.Name, s.B.Name };
            foreach (string n in ServerPlayers.OnlineNames())
            {
                Vector3 p;
                if (PositionOf(n, out p) && Utils.DistanceXZ(p, s.Center) <= Duels.AnnounceRange) told.Add(n);
            }
            foreach (string n in told) Tell(n, text + ".", ServerPlayers.Same(n, s.A.Name) || ServerPlayers.Same(n, s.B.Name));
            Note(string.Format("#{0} {1} ({2})", s.Id, result, text));
        }

        static ZDO ZdoOf(string name)
        {
            // Peer 0 means the name is not online.
            long peer = ServerPlayers.PeerOf(name);
            if (peer == 0) return null;
            // On a listen server, the host's own character is read from the local player instead
            // of a peer entry.
            if (peer == ZNet.GetUID())
            {
                ZNetView v = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<ZNetView>() : null;
                return v != null && v.IsValid() ? v.GetZDO() : null;
            }
            ZNetPeer p = ZNet.instance.GetPeer(peer);
            // Remote players are found through their peer's character ZDO, which is null before a
            // character exists.
            return p != null && !p.m_characterID.IsNone() ? ZDOMan.instance.GetZDO(p.m_characterID) : null;
        }

        static bool PositionOf(string name, out Vector3 pos)
        {
            pos = Vector3.zero;
            long peer = ServerPlayers.PeerOf(name);
            // The host's own position comes straight from its transform.
            if (peer != 0 && peer == ZNet.GetUID() && Player.m_localPlayer != null)
            { pos = Player.m_localPlayer.transform.position; return true; }
            ZDO z = ZdoOf(name);
            if (z == null) return false;
            pos = z.GetPosition();
            return true;
        }

        static bool Dead(string name)
        {
            ZDO z = ZdoOf(name);
            // Dead means health at or below zero (1 is assumed when unset) or a ghost state from
            // DeathSystem.
            return z != null && (z.GetFloat(ZDOVars.s_health, 1f) <= 0f || DeathSystem.GhostOn(z));
        }

        /// <summary>
        /// Any position more than 1000 units up counts as indoors.
        /// </summary>
        static bool Indoors(Vector3 p) => p.y > 1000f;

        static string NearBoss(Vector3 p)
        {
            // Scans the loaded characters and returns the localised name of the first living boss
            // within 60 m.
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && !c.IsDead() && c.IsBoss() && Vector3.Distance(c.transform.position, p) < Duels.BossRange)
                    return Localization.instance != null ? Localization.instance.Localize(c.m_name) : c.m_name;
            return null;
        }

        // ---------- talking to players ---------------------------------------

        static void Tell(string name, string text, bool center) =>
            ServerPlayers.Send(name, MsgRpc, text, center);

        static void SendAsk(string name, DuelAsk v) =>
            ServerPlayers.Send(name, AskRpc, JsonConvert.SerializeObject(v));

        static List<DuelView> Views()
        {
            float now = Time.time;
            // Only countdown and fighting sessions are listed, and remaining times are clamped at
            // zero.
            return Sessions.Where(s => s.Running).Select(s => new DuelView
            {
                Id = s.Id, A = s.A.Name, B = s.B.Name, Phase = s.Phase,
                X = s.Center.x, Y = s.Center.y, Z = s.Center.z,
                FightIn = Mathf.Max(0f, s.FightAt - now), EndsIn = Mathf.Max(0f, s.EndsAt - now),
                Camp = s.Camp
            }).ToList();
        }

        static void SendList()
        {
            // Clears the dirty flag and schedules the next periodic send 5 s out.
            _listDirty = false;
            _nextList = Time.time + 5f;
            List<DuelView> now = Views();
            // The server's own DuelClient gets the list directly, because it is not among the
            // peers.
            DuelClient.SetList(now);
            if (ZRoutedRpc.instance == null) return;
            string json = JsonConvert.SerializeObject(now);
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
                if (p.IsReady()) ZRoutedRpc.instance.InvokeRoutedRPC(p.m_uid, ListRpc, json);
        }

        internal static void SendListTo(long peer)
        {
            // The host itself is skipped, because SendList already feeds its local DuelClient.
            if (!IsServer || ZRoutedRpc.instance == null || peer == ZNet.GetUID()) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ListRpc, JsonConvert.SerializeObject(Views()));
        }

        // ---------- tests -----------------------------------------------------

        public static object TestState(JObject args)
        {
            string op = (string)args?["op"];
            // "end_all" closes pending requests and ends running duels with the result "test".
            if (op == "end_all") foreach (Session s in Sessions.ToList()) { if (s.Phase == "asking") CloseAsk(s, "ended by a test"); else End(s, "The duel was ended by a test", "test"); }
            // "time_limit" moves the end of every running duel to the given seconds from now (3 by
            // default).
            if (op == "time_limit") { float sec = (float?)args["seconds"] ?? 3f; foreach (Session s in Sessions.Where(x => x.Running)) s.EndsAt = Time.time + sec; }
            float now = Time.time;
            return new
            {
                Server = IsServer,
                Hook = DuelGuards.HookInfo,
                Sessions = Sessions.Select(s => new { s.Id, A = s.A.Name, B = s.B.Name, s.Phase,
                    Center = new[] { s.Center.x, s.Center.y, s.Center.z }, s.Camp,
                    FightIn = s.FightAt - now, EndsIn = s.EndsAt - now,
                    AOutFor = s.A.OutSince < 0 ? -1 : now - s.A.OutSince, BOutFor = s.B.OutSince < 0 ? -1 : now - s.B.OutSince }).ToArray(),
                Ended = Ended.Select(s => new { s.Id, A = s.A.Name, B = s.B.Name, s.Result, Ago = now - s.EndedAt }).ToArray(),
                Notes = Notes.Skip(Math.Max(0, Notes.Count - 30)).ToArray()
            };
        }

        // ---------- state -----------------------------------------------------

        class Side
        {
            public string Name;
            /// <summary>
            /// The peer id captured at request time, which Watch compares with the current one to
            /// detect leaving.
            /// </summary>
            public long Peer;
            /// <summary>
            /// Position and time of the last sample for the teleport test. LastAt is -1 until the
            /// first sample.
            /// </summary>
            public Vector3 LastPos;
            /// <summary>
            /// The time the side left the radius, or -1 while inside.
            /// </summary>
            public float OutSince = -1f;
            public float LastAt = -1f;
        }

        class Session
        {
            public long Id;
            public Side A;
            public Side B;
            public float Created;
            public float FightAt;
            public float EndsAt;
            /// <summary>
            /// Set by CloseAsk and End, and used by DuelPair and the cleanup of Ended.
            /// </summary>
            public float EndedAt;
            public Vector3 Center;
            public bool Camp;
            public string Result;
            /// <summary>
            /// The phase goes from asking to countdown to fighting to over, and CloseAsk jumps
            /// straight from asking to over.
            /// </summary>
            public string Phase = "asking";

            public bool Running => Phase == "countdown" || Phase == "fighting";

            public Side Of(string name)
            {
                // Matching goes through Same, and a name that matches neither side gives null.
                if (ServerPlayers.Same(A.Name, name)) return A;
                if (ServerPlayers.Same(B.Name, name)) return B;
                return null;
            }

            /// <summary>
            /// Any name that is not A returns A, including names outside the duel.
            /// </summary>
            public Side Other(string name) => ServerPlayers.Same(A.Name, name) ? B : A;
        }
    }
}
