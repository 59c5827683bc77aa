/*
 * Runs quest objectives that the server has to follow live: escorts, defends, captive rescues,
 * timed deliveries, spot use, captures, trail tracking and scouting watches. ServerTick is called
 * repeatedly and registers the start and confirm RPCs on each new ZRoutedRpc. Every half second it
 * rebuilds the player list and moves each Run through its Phase; captive posts are handled every
 * two seconds, watches every second, and state packets go to run members every second. Clients
 * start runs with RPC_Start and report other actions with RPC_Confirm, and the server checks
 * positions itself before it sends credit, notes, companion lines and state back by routed RPC.
 * All state sits in static collections, which are cleared whenever no ZNet exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using ValheimMMO.Humans;
using ValheimMMO.Server;
using ValheimMMO.World;

namespace ValheimMMO.Quests
{
    public static class QuestRuns
    {
        /// <summary>
        /// Routed RPC names. The server registers only Start and Confirm; it sends the other four
        /// to clients.
        /// </summary>
        public const string StartRpc = "ValheimMMO_QuestRunStart";
        public const string ConfirmRpc = "ValheimMMO_QuestConfirm";
        public const string CreditRpc = "ValheimMMO_QuestCredit";
        public const string StateRpc = "ValheimMMO_QuestRunState";
        public const string NoteRpc = "ValheimMMO_QuestNote";
        public const string SayRpc = "ValheimMMO_QuestSay";

        /// <summary>
        /// Distances are in metres on the XZ plane (Utils.DistanceXZ) and times are in seconds of
        /// Time.time. FollowRange is how far the nearest member may lag before an escort stops and
        /// waits.
        /// </summary>
        public const float FollowRange = 25f;
        /// <summary>
        /// The leave timer starts once the nearest member is farther than LeaveRange, and the run
        /// fails after LeaveSeconds of that.
        /// </summary>
        public const float LeaveRange = 80f;
        public const float LeaveSeconds = 30f;
        /// <summary>
        /// A player this close to the run's centre joins it after the start; StartRange is the
        /// radius around the giver for party members named at the start.
        /// </summary>
        public const float JoinRange = 30f;
        public const float StartRange = 40f;
        /// <summary>
        /// At a win, only members within CreditRange of the end spot get credit. ArriveRange is how
        /// close to the giver a starter must be, and how close to a defend spot a member must come
        /// to begin the hold.
        /// </summary>
        public const float CreditRange = 60f;
        public const float ArriveRange = 15f;
        /// <summary>
        /// AppearRange and ArmSeconds apply to a defend that is still arming: the companion appears
        /// only when a member is within AppearRange of the spot, and the run fails if nobody
        /// arrives within ArmSeconds.
        /// </summary>
        public const float AppearRange = 60f;
        public const float ArmSeconds = 240f;
        public const float StuckSeconds = 6f;
        /// <summary>
        /// An ambush lets the walk resume after AmbushSeconds even if creatures remain.
        /// </summary>
        public const float AmbushSeconds = 120f;
        /// <summary>
        /// Captive posts spawn when any player is within CaptiveRange, despawn after CaptiveIdle
        /// seconds with nobody near, and come back CaptiveBack seconds after a rescue run is
        /// removed.
        /// </summary>
        public const float CaptiveRange = 90f;
        public const float CaptiveIdle = 300f;
        public const float CaptiveBack = 45f;

        /// <summary>
        /// The ZRoutedRpc instance the handlers were last registered on. A new instance, such as
        /// after a reconnect, gets registered again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Next due times for the half-second main tick and the slower state, captive and watch
        /// passes, all on Time.time.
        /// </summary>
        private static float _next;
        private static float _nextState;
        private static float _nextCaptives;
        private static float _nextWatch;
        /// <summary>
        /// The Time.time of the last Gather, so several callers in one frame share one scan.
        /// Starting at -1 forces the first scan.
        /// </summary>
        private static float _gathered = -1f;

        /// <summary>
        /// Active and ending runs, keyed by "questId#objectiveIndex". A run stays here through the
        /// Ended phase until Tick removes it.
        /// </summary>
        private static readonly Dictionary<string, Run> Runs = new Dictionary<string, Run>();
        /// <summary>
        /// Captive posts, one per rescue objective, under the same key as a run; Watches are keyed
        /// by "playerId|questId#index".
        /// </summary>
        private static readonly Dictionary<string, Captive> Captives = new Dictionary<string, Captive>();
        private static readonly Dictionary<string, Watch> Watches = new Dictionary<string, Watch>();
        /// <summary>
        /// Pickup times for timed deliveries, keyed by "playerId|questId", in Now() seconds.
        /// </summary>
        private static readonly Dictionary<string, double> Taken = new Dictionary<string, double>();
        /// <summary>
        /// A snapshot of connected players that Gather refills. Every range check in this class
        /// reads positions from here, not from live objects.
        /// </summary>
        private static readonly List<Who> Players = new List<Who>();
        /// <summary>
        /// Reads and writes MonsterAI's non-public m_targetCreature field by reference. Aim,
        /// AimAdds and SeenBy rely on it.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> AiTarget =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        /// <summary>
        /// A delegate bound to BaseAI's non-public SetAlerted method, so spawned creatures can be
        /// made alert as soon as they get a target.
        /// </summary>
        private static readonly System.Action<BaseAI, bool> SetAlerted =
            AccessTools.MethodDelegate<System.Action<BaseAI, bool>>(AccessTools.Method(typeof(BaseAI), "SetAlerted"));

        /// <summary>
        /// Lifetime counters and a rolling log, exposed through Report.
        /// </summary>
        public static int StartedRuns;
        public static int Won;
        public static int Lost;
        public static int Credits;
        public static int Spawned;
        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// Adds a line stamped with Time.time to the log. Once the log passes 60 lines the oldest
        /// is dropped, so it holds at most 60.
        /// </summary>
        private static void Note(string line)
        {
            Log.Add(string.Format("{0:0.0} {1}", Time.time, line));
            if (Log.Count > 60)
            {
                Log.RemoveAt(0);
            }
        }

        /// <summary>
        /// The live state of one escort, defend or rescue run.
        /// </summary>
        private sealed class Run
        {
            /// <summary>
            /// Key is "questId#index". Lock is the exclusivity key checked in RPC_Start: the quest
            /// id for freight quests, the giver npc otherwise, and the run key for rescues.
            /// </summary>
            public string Key;
            public string Lock;
            /// <summary>
            /// Kind is the objective type: "escort", "defend" or "rescue".
            /// </summary>
            public string Kind;
            public QuestDef Quest;
            public int Index;
            public ObjectiveDef Def;
            public Phase Phase;
            /// <summary>
            /// Route points are walked in order; Next is the index of the point the companion is
            /// heading for. Spot is the route end, which is also where a defend is held.
            /// </summary>
            public QuestRoutes.Route Route;
            public int Next;
            public Vector3 Spot;
            /// <summary>
            /// The companion's last known position, refreshed from its ZDO every tick it exists.
            /// </summary>
            public Vector3 At;
            /// <summary>
            /// Maps a player id to that player's current peer uid. UpdateMembers refreshes the peer
            /// each tick, so a member who reconnects under a new peer is still reached.
            /// </summary>
            public readonly Dictionary<long, long> Members = new Dictionary<long, long>();
            /// <summary>
            /// ZDO ids of the ambush and wave creatures spawned for this run.
            /// </summary>
            public readonly List<ZDOID> Adds = new List<ZDOID>();
            public ZDOID Npc = ZDOID.None;
            /// <summary>
            /// Time.time at which every member went out of LeaveRange, or -1 while someone is in
            /// range.
            /// </summary>
            public float AwaySince = -1f;
            public float Started;
            public float AmbushSince;
            /// <summary>
            /// Starts at -100 so the first "wait for me" line is never held back by the 20-second
            /// gap.
            /// </summary>
            public float LagSaid = -100f;
            /// <summary>
            /// The closest the companion has come to the current goal since it last made progress;
            /// stuck detection measures against this.
            /// </summary>
            public float BestDist = float.MaxValue;
            public float Progressed;
            /// <summary>
            /// The companion's health fraction, 0 to 1, for state packets and reports.
            /// </summary>
            public float Health = 1f;
            public float HoldStart;
            public float EndAt;
            /// <summary>
            /// The highest member count seen. It scales companion health and ambush size and never
            /// goes down.
            /// </summary>
            public int Party = 1;
            /// <summary>
            /// The index of the next defend wave to spawn.
            /// </summary>
            public int Wave;
            public int StuckCount;
            public bool Won;
            public string Result;
        }

        /// <summary>
        /// A rescue objective's camp post: where the bound captive stands, and when it may be
        /// spawned again.
        /// </summary>
        private sealed class Captive
        {
            public string Key;
            public QuestDef Quest;
            public int Index;
            public Vector3 Spot;
            public float BackAt;
            public ZDOID Zdo = ZDOID.None;
            /// <summary>
            /// Starts far in the past, so a post never seen near a player has already idled out.
            /// </summary>
            public float LastNear = -10000f;
        }

        /// <summary>
        /// One scout's timed stay at a vantage point, checked for bandit sightings until it ends or
        /// lapses.
        /// </summary>
        private sealed class Watch
        {
            public QuestDef Quest;
            public int Index;
            public int Step;
            public long Peer;
            public ZDOID Character;
            public string Camp;
            public float Since;
        }

        /// <summary>
        /// One connected player as Gather saw them: peer uid, persistent player id, name, position
        /// and character ZDO.
        /// </summary>
        private sealed class Who
        {
            public long Peer;
            public long Id;
            public string Name;
            public Vector3 Pos;
            public ZDOID Character;
        }

        /// <summary>
        /// Arming and Holding are used only by defends, Ambush and Waiting only by walking runs,
        /// and Ended by every kind until removal.
        /// </summary>
        public enum Phase
        {
            Walking,
            Waiting,
            Ambush,
            Arming,
            Holding,
            Ended,
        }

        /// <summary>
        /// Companion health grows by half its base for each member beyond the first, with a floor
        /// of 20 on the base. For example, npcHealth 100 with a party of 3 gives 100 × 2 = 200;
        /// npcHealth 10 with a party of 1 gives 20.
        /// </summary>
        public static float HealthFor(ObjectiveDef obj, int party)
        {
            return Mathf.Max(20f, obj.npcHealth) * (1f + 0.5f * Mathf.Max(0, party - 1));
        }

        /// <summary>
        /// Network time when ZNet exists, otherwise local Time.time. Delivery timing uses it.
        /// </summary>
        private static double Now()
        {
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        }

        /// <summary>
        /// The server's per-frame entry point. It does nothing until ZNet, ZNetScene, ZDOMan and
        /// ZRoutedRpc all exist and this is the server.
        /// </summary>
        public static void ServerTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() ||
                ZNetScene.instance == null || ZDOMan.instance == null || ZRoutedRpc.instance == null)
            {
                // State is dropped only once ZNet itself is gone, not during the brief frames when
                // the other singletons are missing.
                if (ZNet.instance == null)
                {
                    Runs.Clear();
                    Captives.Clear();
                    Watches.Clear();
                    Taken.Clear();
                }

                return;
            }

            // Compares by reference, so a fresh ZRoutedRpc after a reconnect gets its handlers
            // while the same one is never registered twice.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(StartRpc, RPC_Start);
                _registeredOn.Register<ZPackage>(ConfirmRpc, RPC_Confirm);
            }

            if (Time.time < _next)
            {
                return;
            }

            _next = Time.time + 0.5f;
            Gather();
            // The loop runs over a copy, because Tick can reach Remove and delete the run from
            // Runs.
            foreach (Run r in Runs.Values.ToList())
            {
                Tick(r);
            }

            if (Time.time >= _nextCaptives)
            {
                _nextCaptives = Time.time + 2f;
                TickCaptives();
            }

            if (Watches.Count > 0 && Time.time >= _nextWatch)
            {
                _nextWatch = Time.time + 1f;
                TickWatches();
            }

            // State goes out to members every second whatever happens in between; End sends one
            // more packet right away.
            if (Time.time >= _nextState)
            {
                _nextState = Time.time + 1f;
                foreach (Run r in Runs.Values)
                {
                    SendState(r);
                }
            }
        }

        /// <summary>
        /// Rebuilds Players at most once per frame, because RPC handlers and test helpers also call
        /// it before reading positions.
        /// </summary>
        private static void Gather()
        {
            if (_gathered == Time.time)
            {
                return;
            }

            _gathered = Time.time;
            Players.Clear();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers that are not ready yet are left out, so they cannot start, join or be
                // credited.
                if (!peer.IsReady())
                {
                    continue;
                }

                // The player id comes from the character ZDO. If there is none, it falls back to
                // the peer's m_playerID and then to a stable hash of the player name, so id is
                // never 0.
                ZDO zdo = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                long id = zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
                if (id == 0L)
                {
                    id = peer.m_playerID != 0L ? peer.m_playerID : peer.m_playerName.GetStableHashCode();
                }

                // Position comes from the character ZDO when one exists, otherwise from the peer's
                // reference position.
                Players.Add(new Who { Peer = peer.m_uid, Id = id, Name = peer.m_playerName,
                    Pos = zdo != null ? zdo.GetPosition() : peer.GetRefPos(), Character = peer.m_characterID });
            }

            // On a host that also plays, the local player is not in the peer list, so it is added
            // under this session's id.
            Player local = Player.m_localPlayer;
            if (local != null)
            {
                Players.Add(new Who { Peer = ZDOMan.GetSessionID(), Id = local.GetPlayerID(),
                    Name = local.GetPlayerName(), Pos = local.transform.position, Character = local.GetZDOID() });
            }
        }

        /// <summary>
        /// Returns the snapshot entry for a peer uid, or null if that peer was not ready at the
        /// last Gather.
        /// </summary>
        private static Who WhoIs(long peer)
        {
            return Players.FirstOrDefault(w => w.Peer == peer);
        }

        /// <summary>
        /// Advances one run. An ended run is removed once its EndAt passes. A defend that is arming
        /// waits for a member, then spawns its companion. A missing companion ends the run.
        /// Otherwise the companion's position and health are read, members are updated, the leave
        /// timer runs, and the run is handed to TickDefend or TickWalk.
        /// </summary>
        private static void Tick(Run r)
        {
            float now = Time.time;
            if (r.Phase == Phase.Ended)
            {
                if (now >= r.EndAt)
                {
                    Remove(r);
                }

                return;
            }

            // A defend companion appears only when a member is within AppearRange of the spot,
            // that zone is loaded, and ServerSimulation allows building there. Each failed check
            // returns and tries again next tick.
            if (r.Phase == Phase.Arming && r.Npc.IsNone())
            {
                if (now - r.Started > ArmSeconds)
                {
                    End(r, "Nobody came to " + NameOf(r) + ".", false);
                    return;
                }

                if (Nearest(r, r.Spot) > AppearRange)
                {
                    return;
                }

                if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(r.Spot))
                {
                    return;
                }

                if (!ServerSimulation.BuildsAt(r.Spot))
                {
                    return;
                }

                // Route.Bearing + 180 turns the defend companion back the way the route came.
                Character c = SpawnCompanion(
                    r.Key, r.Quest, r.Index, r.Spot, r.Route.Bearing + 180f, false, HealthFor(r.Def, r.Party));
                if (c == null)
                {
                    return;
                }

                r.Npc = c.GetComponent<ZNetView>().GetZDO().m_uid;
                r.At = r.Spot;
                return;
            }

            ZDO z = Zdo(r.Npc);
            if (z == null && r.Phase == Phase.Arming)
            {
                // The companion was unloaded with its area: re-arm once the area is back; the run
                // keeps its party.
                Note(r.Key + ": the companion went with the area before the hold; it comes again");
                r.Npc = ZDOID.None;
                return;
            }

            // The companion is gone while the run is active. It counts as left behind when the
            // nearest member is beyond LeaveRange of the defend spot or of the companion's last
            // position, and as fallen otherwise.
            if (z == null)
            {
                bool protectee = r.Kind == "defend";
                bool away = Nearest(r, protectee ? r.Spot : r.At) > LeaveRange;
                End(r, away ? "You left " + NameOf(r) + " behind." : NameOf(r) + " has fallen.", false);
                return;
            }

            r.At = z.GetPosition();
            Character character = Instance(r.Npc);
            if (character != null)
            {
                r.Health = character.GetHealthPercentage();
            }

            // A defend is centred on its fixed spot; walking runs are centred on the moving
            // companion.
            Vector3 centre = r.Kind == "defend" ? r.Spot : r.At;
            UpdateMembers(r, centre);
            float nearest = Nearest(r, centre);

            // The leave timer is skipped while arming, because members are still travelling to the
            // defend spot.
            if (r.Phase != Phase.Arming)
            {
                // Nearest returns float.MaxValue when no member is online, so an all-offline party
                // also starts the timer.
                if (nearest > LeaveRange)
                {
                    if (r.AwaySince < 0f)
                    {
                        r.AwaySince = now;
                        Say(r, "Where did everyone go?");
                    }
                    else if (now - r.AwaySince > LeaveSeconds)
                    {
                        End(r, "You left " + NameOf(r) + " behind.", false);
                        return;
                    }
                }
                else
                {
                    r.AwaySince = -1f;
                }
            }

            if (r.Kind == "defend")
            {
                TickDefend(r, character, nearest, now);
            }
            else
            {
                TickWalk(r, z, character, nearest, now);
            }
        }

        /// <summary>
        /// Refreshes peer uids for existing members and adds players within JoinRange of the
        /// centre. No one joins while a defend is arming.
        /// </summary>
        private static void UpdateMembers(Run r, Vector3 centre)
        {
            foreach (Who w in Players)
            {
                if (r.Members.ContainsKey(w.Id))
                {
                    r.Members[w.Id] = w.Peer;
                    continue;
                }

                if (r.Phase == Phase.Arming || Utils.DistanceXZ(w.Pos, centre) > JoinRange)
                {
                    continue;
                }

                // Someone who walks up mid-way travels with the escort too.
                r.Members[w.Id] = w.Peer;
                // The party only grows. When it reaches a new high, the companion's ZDO gets the
                // health that HealthFor gives for the new size.
                if (r.Members.Count > r.Party)
                {
                    r.Party = r.Members.Count;
                    ZDO z = Zdo(r.Npc);
                    if (z != null)
                    {
                        z.Set("ValheimMMO.QuestHealth", HealthFor(r.Def, r.Party));
                    }
                }

                Tell(w.Peer, "You join " + NameOf(r) + ": " + r.Quest.title, false);
            }
        }

        /// <summary>
        /// Returns the XZ distance from the centre to the closest member found in Players, or
        /// float.MaxValue if no member is present.
        /// </summary>
        private static float Nearest(Run r, Vector3 centre)
        {
            float best = float.MaxValue;
            foreach (Who w in Players)
            {
                if (r.Members.ContainsKey(w.Id))
                {
                    best = Mathf.Min(best, Utils.DistanceXZ(w.Pos, centre));
                }
            }

            return best;
        }

        /// <summary>
        /// Runs the walking state machine (Ambush, Waiting, Walking) and then moves the goal along
        /// the route. Stuck detection nudges the companion, or places it on the goal, when it stops
        /// getting closer.
        /// </summary>
        private static void TickWalk(Run r, ZDO z, Character c, float nearest, float now)
        {
            // An ambush counts as cleared when no add remains within 70 m of the companion.
            // AddsLeft also despawns adds that have strayed past 110 m.
            if (r.Phase == Phase.Ambush)
            {
                // The walk resumes once the ambush is cleared or has gone on too long.
                bool clear = AddsLeft(r, r.At, 70f) == 0 || now - r.AmbushSince > AmbushSeconds;
                if (clear)
                {
                    r.Phase = Phase.Walking;
                    Say(r, "That's the last of them. Let's keep moving.");
                }
            }
            else if (nearest > FollowRange)
            {
                if (r.Phase == Phase.Walking)
                {
                    r.Phase = Phase.Waiting;
                    // The lag line is said at most once every 20 seconds, however often the party
                    // falls behind.
                    if (now - r.LagSaid > 20f)
                    {
                        r.LagSaid = now;
                        Say(r, "Wait for me! I won't go on alone.");
                    }
                }
            }
            else if (r.Phase == Phase.Waiting)
            {
                r.Phase = Phase.Walking;
            }

            AimAdds(r, c);
            bool walking = r.Phase == Phase.Walking;
            // Next is clamped to the last point, so the goal stays valid even when Next has run
            // past the end.
            Vector3 goal = r.Route.Points[Mathf.Min(r.Next, r.Route.Points.Count - 1)];
            // A point counts as reached within 2.5 m. Reaching it runs that waypoint's line and
            // ambush, moves Next on and resets progress tracking. Passing the last point wins the
            // run.
            if (walking && Utils.DistanceXZ(r.At, goal) < 2.5f)
            {
                Reached(r, r.Next, c, now);
                r.Next++;
                r.BestDist = float.MaxValue;
                r.Progressed = now;
                if (r.Next >= r.Route.Points.Count)
                {
                    Win(r);
                    return;
                }

                // Reached may have switched to Ambush, so walking is read again before the
                // companion is told to move on.
                walking = r.Phase == Phase.Walking;
                goal = r.Route.Points[r.Next];
            }

            if (walking)
            {
                // Progress is closing on the goal, not moving: a companion jammed against a
                // rock face still "moved" every tick it spent there.
                float d = Utils.DistanceXZ(r.At, goal);
                // Progress needs a gain of more than 0.5 m over the best distance so far. For
                // example, best 20 m and now 19.6 m is not progress; 19.4 m is.
                if (d < r.BestDist - 0.5f)
                {
                    r.BestDist = d;
                    r.Progressed = now;
                    r.StuckCount = 0;
                }
                else if (now - r.Progressed > StuckSeconds)
                {
                    r.StuckCount++;
                    if (r.StuckCount >= 2)
                    {
                        StepOnto(c, z, goal);
                    }
                    else
                    {
                        Nudge(c, z, r.At, goal);
                    }

                    Note(string.Format("{0}: stuck at point {1} (x{2}), {3}",
                        r.Key, r.Next, r.StuckCount, r.StuckCount >= 2 ? "stepped onto it" : "moved on"));
                    // Resetting Progressed and BestDist gives the companion a fresh 6 seconds to
                    // show progress from its new place.
                    r.Progressed = now;
                    r.BestDist = float.MaxValue;
                }
            }
            else
            {
                // While not walking, the progress clock is kept current, so time spent waiting or
                // in an ambush never counts as being stuck.
                r.Progressed = now;
                r.BestDist = float.MaxValue;
            }

            SetGoal(z, goal, walking);
        }

        /// <summary>
        /// Writes the walk flag and goal to the companion's ZDO only when they differ from what is
        /// stored; for the goal, that means a move of more than 0.1 m (a squared distance above
        /// 0.01). An unchanged goal is not written again every half second.
        /// </summary>
        private static void SetGoal(ZDO z, Vector3 goal, bool walk)
        {
            if (z.GetBool("ValheimMMO.QuestWalk", false) != walk)
            {
                z.Set("ValheimMMO.QuestWalk", walk);
            }

            if ((z.GetVec3("ValheimMMO.QuestGoal", Vector3.zero) - goal).sqrMagnitude > 0.01f)
            {
                z.Set("ValheimMMO.QuestGoal", goal);
            }
        }

        /// <summary>
        /// Runs the waypoint tied to a route point, if any. Route.Stop maps a point index to a
        /// waypoint index, and -1 or an out-of-range value means a plain point. The waypoint may
        /// have a line and an ambush.
        /// </summary>
        private static void Reached(Run r, int point, Character c, float now)
        {
            int stop = point >= 0 && point < r.Route.Stop.Count ? r.Route.Stop[point] : -1;
            if (stop < 0 || r.Def.waypoints == null || stop >= r.Def.waypoints.Count)
            {
                return;
            }

            WaypointDef wp = r.Def.waypoints[stop];
            if (!string.IsNullOrEmpty(wp.say))
            {
                Say(r, wp.say);
            }

            if (wp.ambush == null || wp.ambush.Count == 0)
            {
                return;
            }

            // Ambushers spawn 16 to 24 m around the midpoint between the companion and the next
            // point, so they come from ahead. At the last point the midpoint is the companion
            // itself.
            Vector3 ahead = point + 1 < r.Route.Points.Count ? r.Route.Points[point + 1] : r.At;
            Vector3 beyond = Vector3.Lerp(r.At, ahead, 0.5f);
            // If no creature could be spawned, the walk carries on with no ambush phase.
            if (SpawnGroup(r, wp.ambush, beyond, 16f, 24f, c) == 0)
            {
                return;
            }

            r.Phase = Phase.Ambush;
            r.AmbushSince = now;
            Note(string.Format("{0}: ambush at waypoint {1} ({2} creatures)", r.Key, stop, r.Adds.Count));
        }

        private static void StepOnto(Character c, ZDO z, Vector3 goal)
        {
            // Where a nudge did not free the companion: it goes to the goal itself, on the ground.
            Vector3 at = goal;
            // The target is placed 0.3 m above the ground so the body does not start inside the
            // terrain.
            at.y = Ground(at) + 0.3f;
            if (c != null)
            {
                // Both the transform and the rigidbody are moved so physics does not pull the body
                // back. Velocity is cleared only on a non-kinematic body. When the companion is
                // not loaded, only its ZDO position is moved.
                c.transform.position = at;
                Rigidbody body = c.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.position = at;
                    if (!body.isKinematic)
                    {
                        body.linearVelocity = Vector3.zero;
                    }
                }
            }
            else
            {
                z.SetPosition(at);
            }
        }

        private static void Nudge(Character c, ZDO z, Vector3 at, Vector3 goal)
        {
            // Where the companion could not free itself: 4 metres toward the next point,
            // onto the ground, with its speed cleared so physics settles the rest.
            Vector3 to = Vector3.MoveTowards(at, goal, 4f);
            to.y = Ground(to) + 0.3f;
            if (c != null)
            {
                c.transform.position = to;
                Rigidbody body = c.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.position = to;
                    if (!body.isKinematic)
                    {
                        body.linearVelocity = Vector3.zero;
                    }
                }
            }
            else
            {
                z.SetPosition(to);
            }
        }

        /// <summary>
        /// A defend arms until a member comes within ArriveRange of the spot. After that, waves
        /// spawn on the hold clock, and the run is won once the hold time has passed.
        /// </summary>
        private static void TickDefend(Run r, Character c, float nearest, float now)
        {
            if (r.Phase == Phase.Arming)
            {
                if (nearest <= ArriveRange)
                {
                    r.Phase = Phase.Holding;
                    r.HoldStart = now;
                    // Every member gets the hold notice, including those still on the way.
                    foreach (long peer in r.Members.Values)
                    {
                        Tell(peer, string.Format("Hold for {0} seconds: keep {1} standing!",
                            Mathf.RoundToInt(r.Def.duration), NameOf(r)), true);
                    }
                }
                else if (now - r.Started > ArmSeconds)
                {
                    End(r, "Nobody came to " + NameOf(r) + ".", false);
                }

                return;
            }

            float elapsed = now - r.HoldStart;
            // The while loop spawns every wave already due in one tick. It stops at the first wave
            // not yet due, so waves fire in list order and each relies on its `at` time coming no
            // earlier than the one before it.
            while (r.Def.waves != null && r.Wave < r.Def.waves.Count && elapsed >= r.Def.waves[r.Wave].at)
            {
                WaveDef wave = r.Def.waves[r.Wave++];
                if (!string.IsNullOrEmpty(wave.say))
                {
                    Say(r, wave.say);
                }

                // Wave creatures spawn 20 to 28 m around the defend spot and are aimed at the
                // companion.
                SpawnGroup(r, wave.spawn, r.Spot, 20f, 28f, c);
            }

            // The count is ignored here. The call prunes vanished adds and despawns any farther
            // than 130 m (90 + 40) from the spot.
            AddsLeft(r, r.Spot, CaptiveRange);
            AimAdds(r, c);
            // The hold lasts at least 10 seconds, even when the duration is shorter or zero.
            if (elapsed >= Mathf.Max(10f, r.Def.duration))
            {
                Win(r);
            }
        }

        /// <summary>
        /// Credits each member who is within CreditRange of the end spot at this moment, records
        /// freight runs by player name, and then ends the run as won.
        /// </summary>
        private static void Win(Run r)
        {
            Vector3 spot = r.Kind == "defend" ? r.Spot : r.At;
            Say(r, string.IsNullOrEmpty(r.Def.say) ? "We made it. Thank you, friends." : r.Def.say);
            int credited = 0;
            foreach (Who w in Players)
            {
                if (!r.Members.ContainsKey(w.Id) || Utils.DistanceXZ(w.Pos, spot) > CreditRange)
                {
                    continue;
                }

                Credit(w.Peer, r.Quest, r.Index, 0, 1);
                credited++;
                if (Freight.IsFreight(r.Quest.id))
                {
                    Freight.Record(w.Name, r.Quest.id);
                }
            }

            Won++;
            Note(string.Format("{0}: done, {1} credited", r.Key, credited));
            End(r, null, true);
        }

        /// <summary>
        /// Marks the run ended; a second call does nothing. The companion is stopped in place and
        /// the adds are despawned, but the run and companion stay until EndAt (5 s after a win, 2 s
        /// after a loss), when Tick calls Remove.
        /// </summary>
        private static void End(Run r, string reason, bool won)
        {
            if (r.Phase == Phase.Ended)
            {
                return;
            }

            r.Phase = Phase.Ended;
            r.Won = won;
            r.Result = reason;
            r.EndAt = Time.time + (won ? 5 : 2);
            if (!won)
            {
                Lost++;
                // A failed rescue points players back to the captive post. Other kinds send them
                // to the quest giver.
                string retry = r.Kind == "rescue"
                    ? NameOf(r) + " is back in the bandits' hands: free them again."
                    : "Talk to " + QuestManager.NpcName(r.Quest.npc) + " to try again.";
                foreach (long peer in r.Members.Values)
                {
                    Tell(peer, r.Quest.title + ": " + reason + " " + retry, true);
                }

                Note(r.Key + ": failed (" + reason + ")");
            }

            ZDO z = Zdo(r.Npc);
            if (z != null)
            {
                SetGoal(z, z.GetPosition(), false);
            }

            DestroyAdds(r);
            SendState(r);
        }

        /// <summary>
        /// Despawns the companion and adds and drops the run. For a rescue, the captive post may
        /// respawn CaptiveBack (45 s) later.
        /// </summary>
        private static void Remove(Run r)
        {
            ZDO z = Zdo(r.Npc);
            if (z != null)
            {
                DestroyZdo(z);
            }

            DestroyAdds(r);
            Runs.Remove(r.Key);
            if (r.Kind == "rescue" && Captives.TryGetValue(r.Key, out Captive post))
            {
                post.BackAt = Time.time + CaptiveBack;
            }
        }

        /// <summary>
        /// Returns the position itself if its ground stands at least 0.4 m above sea level.
        /// Otherwise it searches rings at radii 4, 8 and so on up to 60 m, 16 directions each (240
        /// spots in all), and returns the first loaded dry spot. If none is found it returns the
        /// original.
        /// </summary>
        private static Vector3 DryNear(Vector3 at)
        {
            float sea = (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f) + 0.4f;
            if (Ground(at) >= sea)
            {
                return at;
            }

            // Several posts sit close to a shoreline: the camp comes down on the nearest
            // ground that is out of the water.
            for (float radius = 4f; radius <= 60f; radius += 4f)
            {
                for (int i = 0; i < 16; i++)
                {
                    // Each ring's 16 directions are turned half a step (π/16) further than the
                    // ring inside it, so neighbouring rings do not test along the same lines.
                    float angle = (i + (int)(radius / 4f) * 0.5f) * Mathf.PI / 8f;
                    Vector3 to = new Vector3(
                        at.x + Mathf.Cos(angle) * radius, at.y, at.z + Mathf.Sin(angle) * radius);
                    if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(to))
                    {
                        continue;
                    }

                    if (Ground(to) >= sea)
                    {
                        Note(string.Format("captive spot {0:0},{1:0} is water: moved to {2:0},{3:0}",
                            at.x, at.z, to.x, to.z));
                        return to;
                    }
                }
            }

            return at;
        }

        private static float Ground(Vector3 p)
        {
            // The loaded ground is preferred; unloaded, the generator's height is all there is.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float ground)
                ? ground
                : WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : p.y;
        }

        /// <summary>
        /// Instantiates the companion prefab on the ground and tags its ZDO with the run key, quest
        /// and objective, bound flag, health, walk flag and goal. Returns null if the prefab or its
        /// networked components are missing, destroying anything half-made.
        /// </summary>
        private static Character SpawnCompanion(
            string key, QuestDef q, int index, Vector3 at, float yaw, bool bound, float health)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("MMO_QuestCompanion");
            if (prefab == null)
            {
                Note(key + ": no companion prefab (" + QuestCompanionPrefab.Problem + ")");
                return null;
            }

            at.y = Ground(at) + 0.2f;
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f));
            Character c = go.GetComponent<Character>();
            ZNetView view = go.GetComponent<ZNetView>();
            if (c == null || view == null || !view.IsValid())
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }

            ZDO z = view.GetZDO();
            z.Set("ValheimMMO.QuestRun", key);
            z.Set("ValheimMMO.QuestNpc", q.id + "#" + index);
            z.Set("ValheimMMO.QuestBound", bound);
            z.Set("ValheimMMO.QuestHealth", health);
            z.Set("ValheimMMO.QuestWalk", false);
            // The goal starts at the spawn point with walking off, so the companion stays put
            // until TickWalk or SetGoal says otherwise.
            z.Set("ValheimMMO.QuestGoal", at);
            MobLevels.SetRank(c, MobRank.Normal);
            c.SetHealth(c.GetMaxHealth());
            Spawned++;
            return c;
        }

        /// <summary>
        /// Spawns every entry of a group around a point and returns how many creatures came into
        /// being. The first entry gets party/2 extra (3 members add 1), and each entry's count is
        /// clamped to 0–12.
        /// </summary>
        private static int SpawnGroup(
            Run r, List<GuardDef> list, Vector3 around, float minR, float maxR, Character target)
        {
            if (list == null)
            {
                return 0;
            }

            // A larger party meets more creatures.
            int extra = Mathf.Max(0, r.Party) / 2;
            int made = 0;
            for (int i = 0; i < list.Count; i++)
            {
                int count = Mathf.Clamp(list[i].count + (i == 0 ? extra : 0), 0, 12);
                for (int n = 0; n < count; n++)
                {
                    if (SpawnAdd(r, list[i].prefab, around, minR, maxR, target))
                    {
                        made++;
                    }
                }
            }

            return made;
        }

        /// <summary>
        /// Spawns one loose creature for a run. It tries up to 10 random spots in the minR–maxR
        /// ring for ground at least 0.5 m above sea level; if none qualifies, it falls back to the
        /// centre point unchanged. The creature is tagged with the run key, aimed at the target and
        /// listed in the run's adds.
        /// </summary>
        private static bool SpawnAdd(Run r, string prefabName, Vector3 around, float minR, float maxR, Character target)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null || prefab.GetComponent<Character>() == null)
            {
                Plugin.Log.LogWarning("Quest run " + r.Key + ": no creature '" + prefabName + "'");
                return false;
            }

            float sea = ZoneSystem.instance.m_waterLevel;
            Vector3 at = around;
            for (int i = 0; i < 10; i++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float dist = UnityEngine.Random.Range(minR, maxR);
                Vector3 to = new Vector3(
                    around.x + Mathf.Cos(angle) * dist, 0f, around.z + Mathf.Sin(angle) * dist);
                float ground = Ground(to);
                if (ground < sea + 0.5f)
                {
                    continue;
                }

                at = new Vector3(to.x, ground + 0.3f, to.z);
                break;
            }

            // GuardGround.Free adjusts the chosen position before the spawn.
            at = GuardGround.Free(at, 8f);
            // Loose: not persistent, so it is not saved with the world. Unloaded when the run ends.
            GameObject go = SpawnLoose(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            Character c = go != null ? go.GetComponent<Character>() : null;
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            if (c == null || view == null || !view.IsValid())
            {
                if (go != null)
                {
                    UnityEngine.Object.Destroy(go);
                }

                return false;
            }

            ZDO z = view.GetZDO();
            z.Set("ValheimMMO.QuestRun", r.Key);
            if (HumanRoster.IsHuman(prefabName))
            {
                // One seed per human body.
                z.Set("ValheimMMO.HumanSeed", UnityEngine.Random.Range(1, int.MaxValue));
            }

            BaseAI ai = c.GetBaseAI();
            // The creature's patrol point is set to where it spawned.
            ai?.SetPatrolPoint();
            Aim(c, target);
            r.Adds.Add(z.m_uid);
            Spawned++;
            return true;
        }

        /// <summary>
        /// Instantiates from a prefab that has been deactivated for the moment, so the clone is
        /// created inactive. Its ZNetView can then be marked non-persistent before any component
        /// wakes up. The finally block restores the prefab's active state even if Instantiate
        /// throws.
        /// </summary>
        private static GameObject SpawnLoose(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            bool wasActive = prefab.activeSelf;
            prefab.SetActive(false);
            GameObject go;
            try
            {
                go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            }
            finally
            {
                prefab.SetActive(wasActive);
            }

            ZNetView view = go.GetComponent<ZNetView>();
            if (view != null)
            {
                view.m_persistent = false;
            }

            go.SetActive(true);
            return go;
        }

        /// <summary>
        /// Points a monster at a living target by writing its private target field and alerting it.
        /// Creatures without MonsterAI, and null or dead targets, are skipped.
        /// </summary>
        private static void Aim(Character add, Character target)
        {
            MonsterAI ai = add != null ? add.GetComponent<MonsterAI>() : null;
            if (ai == null || target == null || target.IsDead())
            {
                return;
            }

            AiTarget(ai) = target;
            SetAlerted(ai, true);
        }

        /// <summary>
        /// Only adds whose target is gone or dead are sent back at the companion, so an add already
        /// fighting a player keeps that fight.
        /// </summary>
        private static void AimAdds(Run r, Character target)
        {
            if (target == null || r.Adds.Count == 0)
            {
                return;
            }

            foreach (ZDOID id in r.Adds)
            {
                Character add = Instance(id);
                MonsterAI ai = add != null ? add.GetComponent<MonsterAI>() : null;
                if (ai == null || add.IsDead())
                {
                    continue;
                }

                Character current = AiTarget(ai);
                if (current == null || current.IsDead())
                {
                    Aim(add, target);
                }
            }
        }

        /// <summary>
        /// Walks the adds from the end so entries can be removed in place. ZDOs that have vanished
        /// are dropped, adds beyond range + StartRange are despawned, and those within range are
        /// counted. With range 70, an add at 90 m is kept but not counted, and one at 115 m is
        /// despawned.
        /// </summary>
        private static int AddsLeft(Run r, Vector3 at, float range)
        {
            int left = 0;
            for (int i = r.Adds.Count - 1; i >= 0; i--)
            {
                ZDO z = Zdo(r.Adds[i]);
                if (z == null)
                {
                    r.Adds.RemoveAt(i);
                    continue;
                }

                float d = Utils.DistanceXZ(z.GetPosition(), at);
                if (d > range + StartRange)
                {
                    DestroyZdo(z);
                    r.Adds.RemoveAt(i);
                }
                else if (d <= range)
                {
                    left++;
                }
            }

            return left;
        }

        private static void DestroyAdds(Run r)
        {
            foreach (ZDOID id in r.Adds)
            {
                ZDO z = Zdo(id);
                if (z != null)
                {
                    DestroyZdo(z);
                }
            }

            r.Adds.Clear();
        }

        /// <summary>
        /// Returns null for ZDOID.None without asking ZDOMan.
        /// </summary>
        private static ZDO Zdo(ZDOID id)
        {
            return id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
        }

        /// <summary>
        /// Returns the loaded Character for a ZDO id, or null when it is none or not loaded here.
        /// </summary>
        private static Character Instance(ZDOID id)
        {
            GameObject go = id.IsNone() ? null : ZNetScene.instance.FindInstance(id);
            return go != null ? go.GetComponent<Character>() : null;
        }

        /// <summary>
        /// Destroys a networked object. A loaded instance is claimed and destroyed through
        /// ZNetScene; an unloaded one has its ZDO taken over by this session and destroyed through
        /// ZDOMan.
        /// </summary>
        private static void DestroyZdo(ZDO z)
        {
            ZNetView view = ZNetScene.instance.FindInstance(z);
            if (view != null && view.IsValid())
            {
                // Unload through the view that owns the instance.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                return;
            }

            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }

        private static string NameOf(Run r)
        {
            return r.Def.npcName ?? "Your companion";
        }

        /// <summary>
        /// Keeps one bound captive at each rescue objective's post. The post is created lazily from
        /// the objective area's first spot and skipped while a run with its key exists. A captive
        /// is spawned when a player is near and the cooldown, zone and build checks pass, and
        /// despawned after CaptiveIdle seconds with nobody within CaptiveRange.
        /// </summary>
        private static void TickCaptives()
        {
            float now = Time.time;
            foreach (QuestDef q in QuestManager.Db.quests)
            {
                for (int i = 0; i < q.objectives.Count; i++)
                {
                    if (q.objectives[i].type != "rescue")
                    {
                        continue;
                    }

                    string key = q.id + "#" + i;
                    if (!Captives.TryGetValue(key, out Captive post))
                    {
                        QuestAreas.Area a = QuestAreas.Get(q, i);
                        if (a == null || a.Spots.Count == 0)
                        {
                            continue;
                        }

                        Captives[key] = post = new Captive { Key = key, Quest = q, Index = i, Spot = a.Spots[0] };
                    }

                    if (Runs.ContainsKey(key))
                    {
                        continue;
                    }

                    // A post whose ZDO has disappeared is cleared, so it can spawn again.
                    ZDO old = Zdo(post.Zdo);
                    if (old == null)
                    {
                        post.Zdo = ZDOID.None;
                    }

                    bool someoneNear = Players.Any(w => Utils.DistanceXZ(w.Pos, post.Spot) < CaptiveRange);
                    if (someoneNear)
                    {
                        post.LastNear = now;
                        if (old == null && now >= post.BackAt &&
                            (ZoneSystem.instance == null || ZoneSystem.instance.IsZoneLoaded(post.Spot)) &&
                            ServerSimulation.BuildsAt(post.Spot))
                        {
                            // The dry spot is stored back on the post, so later spawns skip the
                            // search.
                            post.Spot = DryNear(post.Spot);
                            // The captive is spawned bound, facing a direction derived from a hash
                            // of its key, with the objective's base health rather than HealthFor.
                            Character c = SpawnCompanion(key, q, i, post.Spot,
                                QuestAreas.Hash(key) % 360, true, q.objectives[i].npcHealth);
                            if (c != null)
                            {
                                post.Zdo = c.GetComponent<ZNetView>().GetZDO().m_uid;
                            }
                        }
                    }
                    else if (old != null && now - post.LastNear > CaptiveIdle)
                    {
                        DestroyZdo(old);
                        post.Zdo = ZDOID.None;
                    }
                }
            }
        }

        /// <summary>
        /// Goes over a copy of the watches, since entries are removed during the loop. A watch
        /// whose scout a camp human is targeting is removed, the scout's step gets -1 credit, and
        /// the scout is told to start over.
        /// </summary>
        private static void TickWatches()
        {
            foreach (KeyValuePair<string, Watch> entry in Watches.ToList())
            {
                Watch w = entry.Value;
                if (Time.time - w.Since > CaptiveRange)
                {
                    // A watch left standing too long lapses.
                    Watches.Remove(entry.Key);
                    continue;
                }

                if (SeenBy(w.Camp, w.Character))
                {
                    Watches.Remove(entry.Key);
                    Credit(w.Peer, w.Quest, w.Index, w.Step, -1);
                    Tell(w.Peer, "You were seen! Slip away and start over from the first watch point.", true);
                    Note(string.Format("{0}#{1}: scout seen at point {2}", w.Quest.id, w.Index, w.Step));
                }
            }
        }

        /// <summary>
        /// True when any human of the camp currently has the given character as its monster target.
        /// An empty camp or a none id is never seen.
        /// </summary>
        private static bool SeenBy(string camp, ZDOID character)
        {
            if (string.IsNullOrEmpty(camp) || character.IsNone())
            {
                return false;
            }

            foreach (ZDOID id in BanditCamps.HumansOf(camp))
            {
                Character human = Instance(id);
                MonsterAI ai = human != null ? human.GetComponent<MonsterAI>() : null;
                Character target = ai != null ? AiTarget(ai) : null;
                if (target != null && target.GetZDOID() == character)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads a count followed by that many peer uids. The count is clamped to 0–40, so a
        /// negative count reads nothing.
        /// </summary>
        private static List<long> ReadPeers(ZPackage pkg)
        {
            var list = new List<long>();
            int n = Mathf.Clamp(pkg.ReadInt(), 0, 40);
            for (int i = 0; i < n; i++)
            {
                list.Add(pkg.ReadLong());
            }

            return list;
        }

        /// <summary>
        /// Looks up a quest and one of its objectives by index. It returns false, with obj null,
        /// when the quest is unknown or the index is out of range.
        /// </summary>
        private static bool Objective(string id, int index, out QuestDef q, out ObjectiveDef obj)
        {
            q = QuestManager.Get(id);
            obj = q != null && index >= 0 && index < q.objectives.Count ? q.objectives[index] : null;
            return obj != null;
        }

        /// <summary>
        /// Starts an escort or defend. The package holds a quest id string, an objective index int,
        /// and a peer list. The sender must be within ArriveRange of the giver, the route must be
        /// known, and for freight the sender must be under the daily cap. Party members must be
        /// within StartRange of the giver.
        /// </summary>
        private static void RPC_Start(long sender, ZPackage pkg)
        {
            string id = pkg.ReadString();
            int index = pkg.ReadInt();
            List<long> others = ReadPeers(pkg);
            Gather();
            Who me = WhoIs(sender);
            if (me == null || !Objective(id, index, out QuestDef q, out ObjectiveDef obj) ||
                (obj.type != "escort" && obj.type != "defend"))
            {
                return;
            }

            bool fee = Freight.IsFreight(q.id);
            if (fee && !Freight.CanRun(me.Name))
            {
                Tell(sender, string.Format("You have done your {0} freight runs for today. Come back after the reset.", Freight.DailyCap), true);
                return;
            }

            Vector3? giver = QuestRoutes.GiverAt(q);
            QuestRoutes.Route route = QuestRoutes.Path(q, index);
            if (giver == null || route == null || route.Points.Count == 0)
            {
                Tell(sender, "The way isn't known yet. Try again in a moment.", true);
                return;
            }

            if (Utils.DistanceXZ(me.Pos, giver.Value) > ArriveRange)
            {
                Tell(sender, "Talk to " + QuestManager.NpcName(q.npc) + " to set out.", true);
                return;
            }

            // Freight quests lock per quest id, so different freight runs from one giver can go at
            // once. Other quests lock per giver npc.
            string lockKey = fee ? q.id : q.npc;
            Run busy = Runs.Values.FirstOrDefault(x => x.Lock == lockKey && x.Phase != Phase.Ended);
            if (busy != null)
            {
                // One party per giver at a time.
                Tell(sender, busy.Members.ContainsKey(me.Id)
                    ? "You are already on your way."
                    : NameOf(busy) + " is already " + (busy.Kind == "defend" ? "being guarded by" : "on the road with")
                        + " others. Walk up to " + NameOf(busy) + " to join them, or wait until they are back.",
                    true);
                return;
            }

            string key = q.id + "#" + index;
            // A run under this key reaching here is ended and only waiting for removal, since a
            // live one would hold the lock. It is removed first so its companion and adds go too.
            if (Runs.TryGetValue(key, out Run old))
            {
                Remove(old);
            }

            var r = new Run
            {
                Key = key, Lock = lockKey, Kind = obj.type, Quest = q, Index = index,
                Def = obj, Route = route, Spot = route.End, Started = Time.time, Progressed = Time.time,
            };
            r.Members[me.Id] = me.Peer;
            foreach (long peer in others)
            {
                Who w = WhoIs(peer);
                if (w == null || Utils.DistanceXZ(w.Pos, giver.Value) >= StartRange)
                {
                    continue;
                }

                // Freight members over the daily cap are told and left out of the party, so they
                // earn nothing.
                if (fee && !Freight.CanRun(w.Name))
                {
                    Tell(w.Peer, "You have done your freight runs for today, so this one pays you nothing.", true);
                    continue;
                }

                r.Members[w.Id] = w.Peer;
            }

            r.Party = r.Members.Count;
            if (obj.type == "escort")
            {
                // The escort starts 2.5 m from the giver along the route's bearing. Sin feeds x
                // and cos feeds z, so the bearing is measured from +z towards +x; a bearing of 90°
                // puts the companion 2.5 m along +x.
                float a = route.Bearing * Mathf.Deg2Rad;
                Vector3 at = giver.Value + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 2.5f;
                Character c = SpawnCompanion(key, q, index, at, route.Bearing, false, HealthFor(obj, r.Party));
                if (c == null)
                {
                    Tell(sender, "Something went wrong; try again in a moment.", true);
                    return;
                }

                r.Npc = c.GetComponent<ZNetView>().GetZDO().m_uid;
                r.At = at;
            }
            else
            {
                // A defend has no companion yet: Tick spawns it at the spot while the run is
                // arming.
                r.At = route.End;
            }

            r.Phase = obj.type == "defend" ? Phase.Arming : Phase.Walking;
            Runs[key] = r;
            StartedRuns++;
            Note(string.Format("{0}: started by {1}, party {2}, {3} points, {4:0} m", key, me.Name, r.Party, route.Points.Count, route.Length));
            foreach (long peer in r.Members.Values)
            {
                Tell(peer, obj.type == "defend"
                    ? "Go to " + NameOf(r) + ": the hold begins when you get there."
                    : NameOf(r) + " sets out. Stay close: " + NameOf(r) + " waits when you fall behind.", true);
            }

            if (obj.type == "escort")
            {
                Say(r, "Ready when you are. Let's go.");
            }

            SendState(r);
        }

        /// <summary>
        /// Handles a client's report of a one-off action. The package holds the action, quest id,
        /// objective index, spot or step index, target ZDOID and peer list. Each handler checks the
        /// objective type and the sender's position itself.
        /// </summary>
        private static void RPC_Confirm(long sender, ZPackage pkg)
        {
            string act = pkg.ReadString();
            string id = pkg.ReadString();
            int index = pkg.ReadInt();
            int spot = pkg.ReadInt();
            ZDOID target = pkg.ReadZDOID();
            List<long> others = ReadPeers(pkg);
            Gather();
            Who me = WhoIs(sender);
            if (me == null || !Objective(id, index, out QuestDef q, out ObjectiveDef obj))
            {
                return;
            }

            switch (act)
            {
                case "pickup":
                    // The clock for a timed delivery starts at pickup.
                    if (obj.type == "deliver")
                    {
                        // Only the pickup time is recorded; Deliver decides later whether it was
                        // too late.
                        Taken[me.Id + "|" + q.id] = Now();
                    }

                    break;
                case "deliver":
                {
                    Deliver(me, others, q, index, obj);
                    break;
                }
                case "use":
                {
                    UseSpot(me, others, q, index, obj, spot);
                    break;
                }
                case "capture":
                {
                    Capture(me, others, q, index, obj, target);
                    break;
                }
                case "track":
                {
                    Track(me, others, q, index, obj, spot);
                    break;
                }
                case "watch":
                {
                    BeginWatch(me, q, index, obj, spot);
                    break;
                }
                case "watched":
                {
                    EndWatch(me, others, q, index, obj, spot);
                    break;
                }
                case "free":
                {
                    Free(me, others, q, index, obj);
                    break;
                }
            }
        }

        /// <summary>
        /// Credits a delivery when the sender stands within 10 m of the target NPC, or within 8 m
        /// of the route spot when there is no target. A timed delivery more than 5 s past its limit
        /// since pickup is credited -1 instead.
        /// </summary>
        private static void Deliver(Who me, List<long> party, QuestDef q, int index, ObjectiveDef obj)
        {
            if (obj.type != "deliver")
            {
                return;
            }

            bool npc = !string.IsNullOrEmpty(obj.target);
            Vector3? spot = npc ? QuestManager.NpcPosition(QuestManager.Npc(obj.target)) : QuestRoutes.Spot(q, index);
            if (spot == null || Utils.DistanceXZ(me.Pos, spot.Value) > (npc ? 10f : 8f))
            {
                Tell(me.Peer, "You are not there yet.", true);
                return;
            }

            string parcel = me.Id + "|" + q.id;
            // With time 300 and a pickup at t=0, delivery at 306 is late and at 304 is not. A
            // delivery with no recorded pickup is never late.
            if (obj.time > 0f && Taken.TryGetValue(parcel, out double took) && Now() - took > obj.time + 5f)
            {
                Taken.Remove(parcel);
                Credit(me.Peer, q, index, 0, -1);
                Tell(me.Peer, "Too late. " + QuestManager.NpcName(q.npc) + " can give you another.", true);
                return;
            }

            // The pickup record is cleared on both paths, so each pickup times one delivery.
            Taken.Remove(parcel);
            Credit(me.Peer, q, index, 0, 1);
            // The rest of the party close by is credited too.
            CreditParty(me, party, spot.Value, 20f, q, index, 0);
        }

        /// <summary>
        /// Handles a use objective without capture. The sender must be within 8 m of the named
        /// spot; party members within 30 m of it get credit too.
        /// </summary>
        private static void UseSpot(Who me, List<long> party, QuestDef q, int index, ObjectiveDef obj, int spot)
        {
            if (obj.type != "use" || obj.capture > 0f)
            {
                return;
            }

            QuestAreas.Area area = QuestAreas.Get(q, index);
            if (area == null || spot < 0 || spot >= area.Spots.Count ||
                Utils.DistanceXZ(me.Pos, area.Spots[spot]) > 8f)
            {
                return;
            }

            Credit(me.Peer, q, index, spot, 1);
            CreditParty(me, party, area.Spots[spot], 30f, q, index, spot);
        }

        /// <summary>
        /// Binds a weakened creature for a use objective with a capture threshold. When the
        /// creature is loaded its own Character is used; otherwise the ZDO supplies health and the
        /// prefab's Character supplies defaults and identity.
        /// </summary>
        private static void Capture(Who me, List<long> party, QuestDef q, int index, ObjectiveDef obj, ZDOID target)
        {
            if (obj.type != "use" || obj.capture <= 0f)
            {
                return;
            }

            // The server looks the creature up itself, loaded or not.
            Character live = Instance(target);
            ZDO z = live == null ? Zdo(target) : null;
            Character meta = live != null ? live : z != null
                ? ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<Character>() : null;
            // For an unloaded creature, max health falls back to the prefab's m_health and current
            // health to max, so a ZDO with neither stored reads as full health.
            float maxHp = z != null && meta != null ? z.GetFloat(ZDOVars.s_maxHealth, meta.m_health) : 0f;
            float hp = z != null && meta != null ? z.GetFloat(ZDOVars.s_health, maxHp) : 0f;
            if (meta == null || meta is Player || (live != null ? live.IsDead() : hp <= 0f))
            {
                Tell(me.Peer, "It got away.", false);
                return;
            }

            // Bosses, tamed creatures and quest companions are refused without a message, as are
            // creatures that do not match the objective target.
            if (meta.IsBoss() || (live != null ? live.IsTamed() : z.GetBool(ZDOVars.s_tamed, false)) ||
                (live != null ? QuestCompanion.Of(live) != null : !string.IsNullOrEmpty(z.GetString("ValheimMMO.QuestRun", ""))) ||
                !QuestManager.KillMatches(obj.target ?? "", Utils.GetPrefabName(meta.gameObject), meta.m_name))
            {
                return;
            }

            Vector3 at = live != null ? live.transform.position : z.GetPosition();
            if (Utils.DistanceXZ(me.Pos, at) > 8f)
            {
                Tell(me.Peer, "Get closer to bind it.", false);
                return;
            }

            float health = live != null ? live.GetHealthPercentage() : maxHp > 0f ? hp / maxHp : 1f;
            // A 0.03 margin is allowed. With capture 0.25 a creature at 27% is accepted and one at
            // 29% is not.
            if (health > obj.capture + 0.03f)
            {
                Tell(me.Peer, "It still has too much fight in it: below "
                    + Mathf.RoundToInt(obj.capture * 100f) + "% health.", true);
                return;
            }

            // The creature is destroyed through its view when loaded, otherwise through its ZDO,
            // then the sender and party members within 60 m are credited.
            ZNetView view = live != null ? live.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid())
            {
                DestroyZdo(view.GetZDO());
            }
            else if (z != null)
            {
                DestroyZdo(z);
            }

            Credit(me.Peer, q, index, 0, 1);
            CreditParty(me, party, at, 60f, q, index, 0);
            Note(string.Format("{0}#{1}: {2} bound by {3}", q.id, index,
                Utils.GetPrefabName(meta.gameObject), me.Name));
        }

        private static void Track(Who me, List<long> party, QuestDef q, int index, ObjectiveDef obj, int step)
        {
            if (obj.type != "track")
            {
                return;
            }

            // The server holds the real trail too: a client-declared step is worth nothing
            // without standing at the point it names.
            List<Vector3> trail = QuestRoutes.Trail(q, index);
            // The last trail point accepts 16 m and the others 10 m.
            if (trail == null || step < 0 || step >= trail.Count ||
                Utils.DistanceXZ(me.Pos, trail[step]) > (step == trail.Count - 1 ? 16f : 10f))
            {
                return;
            }

            Credit(me.Peer, q, index, step, 1);
            CreditParty(me, party, trail[step], 30f, q, index, step);
        }

        /// <summary>
        /// Opens a watch for a scout standing within 6 m of a vantage point. Calling again for the
        /// same step keeps the original start time; a different step replaces the watch.
        /// </summary>
        private static void BeginWatch(Who me, QuestDef q, int index, ObjectiveDef obj, int step)
        {
            if (obj.type != "scout")
            {
                return;
            }

            List<Vector3> spots = QuestRoutes.Vantage(q, index);
            if (spots == null || step < 0 || step >= spots.Count ||
                Utils.DistanceXZ(me.Pos, spots[step]) > 6f)
            {
                return;
            }

            string key = me.Id + "|" + q.id + "#" + index;
            if (Watches.TryGetValue(key, out Watch running) && running.Step == step)
            {
                return;
            }

            // Camp resolves through BanditCamps to a camp id, falling back to the raw objective
            // value.
            Watches[key] = new Watch
            {
                Quest = q, Index = index, Step = step, Peer = me.Peer, Character = me.Character,
                Camp = BanditCamps.Resolve(obj.bandits)?.Id ?? obj.bandits, Since = Time.time,
            };
        }

        /// <summary>
        /// Closes a watch once the dwell time has passed, within 0.5 s, with dwell at least 1 s,
        /// and the scout is still within 7 m. A scout seen at that moment gets -1 on the step;
        /// otherwise the step is credited along with party members within ArriveRange.
        /// </summary>
        private static void EndWatch(Who me, List<long> party, QuestDef q, int index, ObjectiveDef obj, int step)
        {
            string key = me.Id + "|" + q.id + "#" + index;
            if (obj.type != "scout" || !Watches.TryGetValue(key, out Watch w) || w.Step != step)
            {
                return;
            }

            List<Vector3> spots = QuestRoutes.Vantage(q, index);
            if (spots == null || Time.time - w.Since < Mathf.Max(1f, obj.dwell) - 0.5f ||
                Utils.DistanceXZ(me.Pos, spots[step]) > 7f)
            {
                return;
            }

            // The watch is removed before the sighting check, so a seen scout must begin a new
            // watch.
            Watches.Remove(key);
            if (SeenBy(w.Camp, w.Character))
            {
                Credit(me.Peer, q, index, step, -1);
                Tell(me.Peer, "You were seen! Slip away and start over from the first watch point.", true);
                return;
            }

            Credit(me.Peer, q, index, step, 1);
            CreditParty(me, party, spots[step], ArriveRange, q, index, step);
        }

        /// <summary>
        /// Starts a rescue when the sender is within 6 m of the post's bound captive and no live
        /// run has its key. The captive becomes the run's companion and walks the QuestRoutes.Home
        /// route with the members who are within StartRange of it.
        /// </summary>
        private static void Free(Who me, List<long> party, QuestDef q, int index, ObjectiveDef obj)
        {
            string key = q.id + "#" + index;
            if (obj.type != "rescue" || !Captives.TryGetValue(key, out Captive post))
            {
                return;
            }

            ZDO z = Zdo(post.Zdo);
            if (z == null || !z.GetBool("ValheimMMO.QuestBound", false) ||
                Utils.DistanceXZ(me.Pos, z.GetPosition()) > 6f)
            {
                return;
            }

            if (Runs.TryGetValue(key, out Run existing) && existing.Phase != Phase.Ended)
            {
                Tell(me.Peer, NameOf(existing) + " is already being led home.", true);
                return;
            }

            if (existing != null)
            {
                Remove(existing);
            }

            QuestRoutes.Route route = QuestRoutes.Home(q, index);
            if (route == null || route.Points.Count == 0)
            {
                return;
            }

            var run = new Run
            {
                Key = key, Lock = key, Kind = "rescue", Quest = q, Index = index,
                Def = obj, Route = route, Spot = route.End, Npc = post.Zdo, At = z.GetPosition(),
                Started = Time.time, Progressed = Time.time, Phase = Phase.Walking,
            };
            run.Members[me.Id] = me.Peer;
            foreach (long peer in party)
            {
                Who w = WhoIs(peer);
                if (w != null && Utils.DistanceXZ(w.Pos, run.At) < StartRange)
                {
                    run.Members[w.Id] = w.Peer;
                }
            }

            run.Party = run.Members.Count;
            // The captive is detached from its post, so TickCaptives neither despawns it as idle
            // nor counts it as present.
            post.Zdo = ZDOID.None;
            z.Set("ValheimMMO.QuestBound", false);
            // Once unbound, the companion gets party-scaled health in its ZDO, and when loaded its
            // level is raised to at least 1 and it is healed to full.
            z.Set("ValheimMMO.QuestHealth", HealthFor(obj, run.Party));
            Character c = Instance(run.Npc);
            if (c != null)
            {
                c.SetLevel(Mathf.Max(1, c.GetLevel()));
                c.SetHealth(c.GetMaxHealth());
            }

            Runs[key] = run;
            StartedRuns++;
            Note(string.Format("{0}: freed by {1}, party {2}", key, me.Name, run.Party));
            foreach (long peer in run.Members.Values)
            {
                Tell(peer, NameOf(run) + " is free. Get them away from the camp: stay close!", true);
            }

            Say(run, "Thank you! Quick, before they see us.");
            SendState(run);
        }

        /// <summary>
        /// Sends a credit to one peer. Amount is 1 to credit a step, and the late-delivery and
        /// sighting paths send -1. Peer 0 and a missing ZRoutedRpc send nothing.
        /// </summary>
        private static void Credit(long peer, QuestDef q, int index, int step, int amount)
        {
            if (peer == 0L || ZRoutedRpc.instance == null)
            {
                return;
            }

            Credits++;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, CreditRpc, q.id, index, step, amount);
        }

        /// <summary>
        /// Credits each peer in the reported party, except the sender, who is within range of the
        /// point at the last Gather.
        /// </summary>
        private static void CreditParty(Who me, List<long> party, Vector3 at, float range, QuestDef q, int index, int step)
        {
            foreach (long peer in party)
            {
                if (peer == me.Peer)
                {
                    continue;
                }

                Who w = WhoIs(peer);
                if (w != null && Utils.DistanceXZ(w.Pos, at) <= range)
                {
                    Credit(w.Peer, q, index, step, 1);
                }
            }
        }

        /// <summary>
        /// center selects the client's centred message over the corner one.
        /// </summary>
        private static void Tell(long peer, string text, bool center)
        {
            if (peer == 0L || ZRoutedRpc.instance == null || string.IsNullOrEmpty(text))
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(peer, NoteRpc, text, center);
        }

        /// <summary>
        /// Sends a companion line to every member, tagged with the companion's ZDO and name.
        /// Objectives with a prop say nothing.
        /// </summary>
        private static void Say(Run r, string line)
        {
            if (string.IsNullOrEmpty(line) || ZRoutedRpc.instance == null ||
                !string.IsNullOrEmpty(r.Def.prop))
            {
                return;
            }

            foreach (long peer in r.Members.Values)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, SayRpc, r.Npc, NameOf(r), line);
            }
        }

        /// <summary>
        /// Builds one state package for every member. Its field order is fixed: key, kind, phase,
        /// companion id, position, health, next point, point count, left, goal, route end, won,
        /// result, leave countdown.
        /// </summary>
        private static void SendState(Run r)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            float now = Time.time;
            int total = r.Route?.Points.Count ?? 0;
            Vector3 goal = r.Kind == "defend" ? r.Spot
                : total > 0 ? r.Route.Points[Mathf.Min(r.Next, total - 1)] : r.At;
            // For a defend, left is the hold time remaining while holding and -1 before that. For
            // walking runs it is the route distance still to go, in metres.
            float left = r.Kind == "defend"
                ? r.Phase == Phase.Holding ? Mathf.Max(0f, r.Def.duration - (now - r.HoldStart)) : -1f
                : WayLeft(r);
            var pkg = new ZPackage();
            pkg.Write(r.Key);
            pkg.Write(r.Kind);
            pkg.Write((int)r.Phase);
            pkg.Write(r.Npc);
            pkg.Write(r.At);
            pkg.Write(r.Health);
            pkg.Write(r.Next);
            pkg.Write(total);
            pkg.Write(left);
            pkg.Write(goal);
            pkg.Write(r.Route != null ? r.Route.End : r.Spot);
            pkg.Write(r.Won);
            pkg.Write(r.Result ?? "");
            // The seconds remaining before the leave timer fails the run, or -1 when no timer
            // runs.
            pkg.Write(r.AwaySince >= 0f ? Mathf.Max(0f, LeaveSeconds - (now - r.AwaySince)) : -1f);
            foreach (long peer in r.Members.Values)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, StateRpc, pkg);
            }
        }

        /// <summary>
        /// The rounded nearest-member distance for Report, with -1 standing for no member present.
        /// </summary>
        private static float NearestForReport(Run r)
        {
            float nearest = Nearest(r, r.Kind == "defend" ? r.Spot : r.At);
            return nearest < 1e6f ? Mathf.Round(nearest) : -1f;
        }

        /// <summary>
        /// The companion's distance to its next point plus the length of each remaining segment.
        /// With points A, B, C, Next at B and the companion 5 m from B, where B to C is 12 m, the
        /// result is 17 m. It is 0 when no point remains.
        /// </summary>
        private static float WayLeft(Run r)
        {
            if (r.Route == null || r.Next >= r.Route.Points.Count)
            {
                return 0f;
            }

            float left = Utils.DistanceXZ(r.At, r.Route.Points[r.Next]);
            for (int i = r.Next + 1; i < r.Route.Points.Count; i++)
            {
                left += Utils.DistanceXZ(r.Route.Points[i - 1], r.Route.Points[i]);
            }

            return left;
        }

        /// <summary>
        /// True when the ZDO is a run companion, a run add or a captive post's captive.
        /// </summary>
        public static bool Knows(ZDOID id)
        {
            return Runs.Values.Any(r => r.Npc == id || r.Adds.Contains(id)) ||
                Captives.Values.Any(c => c.Zdo == id);
        }

        /// <summary>
        /// An anonymous snapshot of the counters, runs, captive posts, watches and the last 20 log
        /// lines, with distances and times rounded.
        /// </summary>
        public static object Report()
        {
            return new
            {
                started = StartedRuns,
                won = Won,
                lost = Lost,
                credits = Credits,
                spawned = Spawned,
                fresh = QuestCompanion.Count,
                runs = Runs.Values.Select(r => new
                {
                    key = r.Key,
                    kind = r.Kind,
                    phase = r.Phase.ToString(),
                    lockKey = r.Lock,
                    next = r.Next,
                    total = r.Route?.Points.Count ?? 0,
                    x = Mathf.Round(r.At.x),
                    z = Mathf.Round(r.At.z),
                    health = Math.Round(r.Health, 2),
                    party = r.Party,
                    members = r.Members.Keys.ToArray(),
                    nearest = NearestForReport(r),
                    adds = r.Adds.Count,
                    wave = r.Wave,
                    won2 = r.Won,
                    result = r.Result,
                    away = r.AwaySince >= 0f ? Mathf.Round(Time.time - r.AwaySince) : -1f,
                    hold = r.Phase == Phase.Holding ? Mathf.Round(Time.time - r.HoldStart) : -1f,
                    dist = Mathf.Round(WayLeft(r)),
                }).ToArray(),
                captives = Captives.Values.Select(c => new
                {
                    key = c.Key,
                    x = Mathf.Round(c.Spot.x),
                    z = Mathf.Round(c.Spot.z),
                    loose = Zdo(c.Zdo) != null,
                    out_ = Mathf.Max(0f, Mathf.Round(c.BackAt - Time.time)),
                }).ToArray(),
                watches = Watches.Select(kv => new
                {
                    key = kv.Key,
                    step = kv.Value.Step,
                    camp = kv.Value.Camp,
                    for_ = Mathf.Round(Time.time - kv.Value.Since),
                }).ToArray(),
                log = Log.Skip(Math.Max(0, Log.Count - 20)).ToArray(),
            };
        }

        // Drive a live run by hand, for testing.
        public static string TestAdvance(string key, int steps)
        {
            // Moves the companion straight onto each of the next steps points and fires their
            // waypoints, ambushes included. Passing the last point wins the run. It stops early if
            // the companion's ZDO is gone.
            if (!Runs.TryGetValue(key, out Run r) || r.Phase == Phase.Ended)
            {
                return "no such run";
            }

            if (r.Kind == "defend")
            {
                return "a defend has no route; use skip";
            }

            Character c = Instance(r.Npc);
            ZDO z = Zdo(r.Npc);
            for (int i = 0; i < steps && r.Next < r.Route.Points.Count && z != null; i++)
            {
                // With the goal passed as both start and target, the move covers no distance and
                // only places the companion on the ground at that point.
                Nudge(c, z, r.Route.Points[r.Next], r.Route.Points[r.Next]);
                Reached(r, r.Next, c, Time.time);
                r.Next++;
            }

            if (r.Next >= r.Route.Points.Count)
            {
                Gather();
                Win(r);
                return "arrived";
            }

            return string.Format("at point {0}/{1}, {2}",
                r.Next, r.Route.Points.Count, r.Phase);
        }

        public static string TestSkip(string key, float seconds)
        {
            if (!Runs.TryGetValue(key, out Run r) || r.Phase == Phase.Ended)
            {
                return "no such run";
            }

            // Turns an arming defend into a hold. A positive seconds value backdates the hold
            // start, so waves and the win come due sooner; an ambush clock is backdated by the
            // same amount.
            if (r.Phase == Phase.Arming)
            {
                r.Phase = Phase.Holding;
                r.HoldStart = Time.time;
            }

            if (seconds > 0f)
            {
                r.HoldStart -= seconds;
            }

            if (r.Phase == Phase.Ambush)
            {
                r.AmbushSince -= Mathf.Max(0f, seconds);
            }

            return r.Phase.ToString();
        }

        public static string TestEnd(string key, bool won, string reason)
        {
            if (!Runs.TryGetValue(key, out Run r) || r.Phase == Phase.Ended)
            {
                return "no such run";
            }

            // Gather first, so the players credited by a forced win come from a fresh position
            // snapshot.
            Gather();
            if (won)
            {
                Win(r);
            }
            else
            {
                End(r, string.IsNullOrEmpty(reason) ? "Stopped by a test." : reason, false);
            }

            return r.Phase.ToString();
        }

        /// <summary>
        /// Despawns a run's adds at once. An ambush phase ends on the next tick, when no adds
        /// remain.
        /// </summary>
        public static string TestClearAdds(string key)
        {
            if (!Runs.TryGetValue(key, out Run r))
            {
                return "no such run";
            }

            int n = r.Adds.Count;
            DestroyAdds(r);
            return string.Format("{0} removed", n);
        }

        public static string TestKillCompanion(string key)
        {
            if (!Runs.TryGetValue(key, out Run r))
            {
                return "no such run";
            }

            Character c = Instance(r.Npc);
            if (c == null)
            {
                return "not here";
            }

            // Sets the loaded companion's health to zero, to exercise the lost-companion path.
            c.SetHealth(0f);
            return "killed";
        }

        public static Vector3? TestPoint(string key, int point)
        {
            if (!Runs.TryGetValue(key, out Run r) || r.Route == null || r.Route.Points.Count == 0)
            {
                return null;
            }

            // The point index is clamped to the route, so any integer returns a point.
            return r.Route.Points[Mathf.Clamp(point, 0, r.Route.Points.Count - 1)];
        }

        public static void TestCaptivesNow()
        {
            // Let the next tick put every post back, without waiting out the cooldown.
            foreach (Captive c in Captives.Values)
            {
                c.BackAt = 0f;
            }

            // A zero due time makes the next ServerTick run the captive pass.
            _nextCaptives = 0f;
        }
    }
}
