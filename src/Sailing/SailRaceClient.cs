/*
 * Mirrors the server's sail-race state and drives the local player's part in it. Tick runs each
 * frame: it registers the reply handler on each new ZRoutedRpc instance, sends "hello" until a
 * "list" reply sets Ready, then runs travel, markers and HUD. Requests go out as a ZPackage that
 * starts with an op string. Replies arrive in OnReply, which accepts only the server peer and
 * replaces the static views. Version bumps whenever a reply changes something worth redrawing.
 * "go" and "home" replies set teleport targets that Travel retries for up to 30 seconds, after
 * which Seat puts the player at the assigned boat's helm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Mounts;
using ValheimMMO.Progression;
using ValheimMMO.Server;
using ValheimMMO.UI;
using ValheimMMO.Currency;

namespace ValheimMMO.Sailing
{
    /// <summary>
    /// The race, on your side of it. The client is a MIRROR, never a source of truth:
    /// the server decides standings, payouts and when the race is called.
    ///
    /// What runs here:
    ///   - travel to the start line and back home, when the server says so;
    ///   - seating you at the helm of the boat the race gave you;
    ///   - the course markers and the HUD.
    /// </summary>
    public static class SailRaceClient
    {
        /// <summary>
        /// One racer's standing, read from a "race" reply in field order Name, Status, Next, Ms,
        /// Penalty, Out.
        /// </summary>
        public class RacerView
        {
            public string Name, Out;          // Out: why the standing changed
            public int Status;                // SailRaceSim.*
            public int Next;                  // the buoy they are sailing to
            public int Ms;                    // elapsed, or -1 still at sea
            public float Penalty;
        }

        /// <summary>
        /// An open race as listed in a "list" reply; Racers is a head count, not names.
        /// </summary>
        public class LobbyView
        {
            public int Id;
            public string Course, Opener;
            public long Stake;
            public int Racers;
        }

        public class BestView
        {
            public string Name;
            public int Ms;
        }

        public class CourseView
        {
            public string Id, Name, Zone, Problem;
            public bool Ready;
            public int Buoys;
            public float Length;
            public List<BestView> Best = new List<BestView>();
        }

        /// <summary>
        /// Outcome of the last "end" reply; a Place above 0 counts toward the race achievements.
        /// </summary>
        public class EndView
        {
            public string Course, Text;
            public int Place, Racers, Ms;
            public long Pot, Won;
            public bool Winner;
        }

        /// <summary>
        /// Snapshot of the race the local player is in. At is Time.time when the reply arrived, so
        /// Now can run the clock between replies without new packets.
        /// </summary>
        public class RaceView
        {
            public int Id, State;
            public string CourseId, CourseName, Opener, Message;
            public long Stake, Pot;
            public float Remaining, TimeLimit;
            public List<Vector3> Points = new List<Vector3>();
            public List<RacerView> Racers = new List<RacerView>();
            public float At;

            public RacerView Me(string name)
            {
                // Matches names ignoring case, and returns null when nobody matches.
                return Racers.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
            }

            public float Now
            {
                // Outside state 3 this counts Remaining down from At and stops at 0; in state 3 it
                // counts up. Example: Remaining 20, received 5 s ago: state 1 gives 15, state 3
                // gives 25.
                get { return State != 3 ? Mathf.Max(0f, Remaining - (Time.time - At)) : Remaining + (Time.time - At); }
            }
        }

        /// <summary>
        /// Courses and Lobbies are replaced as whole lists on each "list" reply, never edited in
        /// place.
        /// </summary>
        public static List<CourseView> Courses = new List<CourseView>();
        public static List<LobbyView> Lobbies = new List<LobbyView>();
        public static RaceView Race;
        public static EndView Last;
        public static string LastMessage = "";
        public static long LastPaid;
        public static bool Ready;
        public static int Version;  // bumps on any change worth redrawing

        /// <summary>
        /// The RPC instance the reply handler was registered on; a new instance means a new
        /// connection, so the handler is registered again and a fresh hello is sent.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Player name the last hello was sent for; null forces a new hello on the next tick.
        /// </summary>
        private static string _helloFor;
        /// <summary>
        /// Throttles: hello resend every 10 s, list request at most once a second, seating attempt
        /// every 1.5 s.
        /// </summary>
        private static float _nextHello, _nextList, _nextSeat;
        private static int _nextId;
        /// <summary>
        /// Ids of open/join requests still waiting for their "result" reply; State reports the
        /// count.
        /// </summary>
        private static readonly HashSet<int> Pending = new HashSet<int>();

        /// <summary>
        /// Gives write access to the player's private teleport cooldown, which is set before each
        /// teleport.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, float> TeleportCooldown = AccessTools.FieldRefAccess<Player, float>("m_teleportCooldown");
        /// <summary>
        /// Boat assigned by the last "go"; cleared once the trip home succeeds.
        /// </summary>
        private static ZDOID _boat = ZDOID.None;
        /// <summary>
        /// Pending teleport targets, each dropped when its deadline passes.
        /// </summary>
        private static Vector3? _goTo, _homeTo;
        private static float _goUntil, _homeUntil;
        public static string LastTrip = "";
        /// <summary>
        /// Makes the helm hint appear once per "go", not on every seating attempt.
        /// </summary>
        private static bool _toldHelm;

        public static void Tick()
        {
            // Without a network session, drop all state so the next session starts fresh; Version
            // bumps only if a race or readiness was actually shown.
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                _registeredOn = null;
                _helloFor = null;
                Pending.Clear();
                if (Ready || Race != null) { Ready = false; Race = null; Version++; }
                SailRaceMarkers.Clear();
                return;
            }

            // Registering once per instance avoids double handlers while still catching
            // reconnects.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>("ValheimMMO_SailRaceReply", OnReply);
                _helloFor = null;
            }

            var me = Player.m_localPlayer;
            // With no player or the feature off, markers go but the race state is kept.
            if (me == null || !SailingCatalog.On || !SailRaceCatalog.On)
            {
                SailRaceMarkers.Clear();
                return;
            }

            var who = me.GetPlayerName();
            // Hello goes out at once when the character changes, and every 10 s after that until a
            // "list" reply sets Ready.
            if (_helloFor != who || (Time.time >= _nextHello && !Ready))
            {
                // A different character must not see the previous one's race.
                if (_helloFor != who) { Ready = false; Race = null; Version++; }
                _helloFor = who;
                _nextHello = Time.time + 10f;
                Request("hello", null);
            }

            Travel(me);
            SailRaceMarkers.Tick(me);
            SailRaceHud.Tick(me);
        }

        /// <summary>
        /// Safe to call every frame: the list request goes out at most once per second.
        /// </summary>
        public static void Refresh()
        {
            if (Time.time < _nextList) return;
            _nextList = Time.time + 1f;
            Request("list", null);
        }

        /// <summary>
        /// Null when there is no race, no local player, or the player is not listed.
        /// </summary>
        public static RacerView MeIn(RaceView r) { return r?.Me(Player.m_localPlayer?.GetPlayerName()); }
        public static bool IsOpener { get { return Race != null && Player.m_localPlayer != null && string.Equals(Race.Opener, Player.m_localPlayer.GetPlayerName(), StringComparison.OrdinalIgnoreCase); } }

        /// <summary>Null when allowed.</summary>
        public static string CanOpen(Player p, long stake)
        {
            // Checks run in a fixed order and the first failure wins, so a travel problem is
            // reported before readiness, race or gold.
            var problem = TravelProblem(p);
            if (problem != null) return problem;
            if (!Ready) return "The harbour master is still checking the records.";
            if (Race != null) return "You are already in a race.";
            if (stake > 0 && Gold.Get(p) < stake)
                return "A wager of " + Economy.Format(stake) + " is more than you carry.";
            return null;
        }

        /// <summary>
        /// Null means the request was sent, not that the race opened; the outcome arrives later in
        /// a "result" reply. Payload order is id, courseId, stake, escrow.
        /// </summary>
        public static string Open(Player p, string courseId, long stake, bool pay = true)
        {
            var reason = CanOpen(p, stake);
            if (reason != null) return reason;
            return Pay(p, stake, pay, delegate(int id, long escrow)
            {
                Request("open", delegate(ZPackage pkg)
                {
                    pkg.Write(id);
                    pkg.Write(courseId);
                    pkg.Write(stake);
                    pkg.Write(escrow);
                });
            });
        }

        /// <summary>
        /// Same checks as CanOpen, but against the lobby's stake.
        /// </summary>
        public static string CanJoin(Player p, LobbyView l)
        {
            var problem = TravelProblem(p);
            if (problem != null) return problem;
            if (!Ready) return "The harbour master is still checking the records.";
            if (Race != null) return "You are already in a race.";
            if (l.Stake > 0 && Gold.Get(p) < l.Stake)
                return "The wager is " + Economy.Format(l.Stake) + ".";
            return null;
        }

        /// <summary>
        /// Readiness is not rechecked here. The payload carries id, raceId and escrow, not the
        /// stake.
        /// </summary>
        public static string Join(Player p, int raceId, long stake, bool pay = true)
        {
            // Recheck at the moment of commit, not at click time: travel, being in a
            // race or the gold carried may have changed since the lobby was shown.
            var problem = TravelProblem(p);
            if (problem != null) return problem;
            if (Race != null) return "You are already in a race.";
            if (stake > 0 && Gold.Get(p) < stake) return "The wager is " + Economy.Format(stake) + ".";
            return Pay(p, stake, pay, delegate(int id, long escrow)
            {
                Request("join", delegate(ZPackage pkg)
                {
                    pkg.Write(id);
                    pkg.Write(raceId);
                    pkg.Write(escrow);
                });
            });
        }

        /// <summary>
        /// When pay is true and the stake is positive, gold is taken locally between
        /// EscrowClient.Before and After, and the recorded amount goes out as escrow. Otherwise
        /// escrow is 0 and no gold moves. Example: stake 100, pay true spends 100 and sends
        /// Record(100); stake 0 spends nothing and sends 0.
        /// </summary>
        private static string Pay(Player p, long stake, bool pay, Action<int, long> send)
        {
            bool server = pay && stake > 0;
            if (server) EscrowClient.Before();
            if (server && !Gold.TrySpend(p, stake)) return "The wager is " + Economy.Format(stake) + ".";
            // The id is allocated only after the spend succeeds, so a request refused for lack of
            // gold never enters Pending.
            int id = ++_nextId;
            Pending.Add(id);
            long escrow = server ? EscrowClient.Record(stake) : 0;
            send(id, escrow);
            if (server) EscrowClient.After();
            return null;
        }

        /// <summary>
        /// Neither call carries a payload; the server decides whether the caller may call or leave.
        /// </summary>
        public static void Call() { Request("call", null); }

        public static void Leave() { Request("leave", null); }

        /// <summary>
        /// Quietly does nothing without an RPC instance. Otherwise it writes the op first, then the
        /// optional body, and routes the package to the server.
        /// </summary>
        private static void Request(string op, Action<ZPackage> body)
        {
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(op);
            if (body != null) body(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_SailRace", pkg);
        }

        /// <summary>
        /// Used before opening or joining and again when a "go" arrives, since the player must be
        /// portable both ways.
        /// </summary>
        public static string TravelProblem(Player p)
        {
            if (p == null) return "Not in the world.";
            if (p.IsDead()) return "Not while you are dead.";
            if (!p.GetInventory().IsTeleportable()) return "You carry something a portal wouldn't take (ore and the like). Leave it in a chest first: the race sends you to the start and back.";
            if (p.IsRiding() || MountClient.Riding) return "Dismount first: mounts and tames stay behind. The race sends you to the start and back.";
            return null;
        }

        /// <summary>
        /// Deadlines are set 30 s ahead in OnReply. A pending trip home blocks both the trip out
        /// and seating for that tick.
        /// </summary>
        private static void Travel(Player me)
        {
            if (_goTo.HasValue && Time.time > _goUntil) _goTo = null;
            if (_homeTo.HasValue && Time.time > _homeUntil) _homeTo = null;

            // Home comes first.
            if (_homeTo.HasValue)
            {
                // Leave the helm first, or the teleport would try to move a seated player.
                if (me.GetDoodadController() != null) me.StopDoodadControl();
                // On success the boat is forgotten and the server gets "home_ok". On failure it is
                // retried each tick until the deadline.
                if (Teleport(me, _homeTo.Value))
                {
                    _homeTo = null;
                    _boat = ZDOID.None;
                    LastTrip = "home";
                    Request("home_ok", null);
                }
                return;
            }

            // Seat refuses to act while _goTo is set, so seating only starts after the trip out
            // lands or expires.
            if (_goTo.HasValue && Teleport(me, _goTo.Value))
            {
                _goTo = null;
                LastTrip = "go";
            }

            Seat(me);
        }

        /// <summary>
        /// The cooldown is reset to 10 before every attempt. Returns false while a teleport is
        /// already running.
        /// </summary>
        private static bool Teleport(Player me, Vector3 at)
        {
            TeleportCooldown(me) = 10f;
            return !me.IsTeleporting() && me.TeleportTo(at, me.transform.rotation, true);
        }

        /// <summary>
        /// Put you at the helm of the boat the race gave you, once that boat is loaded nearby.
        /// </summary>
        private static void Seat(Player me)
        {
            var r = Race;
            // Seating only happens in race states 1 to 3.
            if (r == null || r.State < 1 || r.State > 3) return;
            if (_boat.IsNone() || _goTo.HasValue || me.IsTeleporting()) return;
            if (Time.time < _nextSeat) return;
            _nextSeat = Time.time + 1.5f;

            // Already at a helm: leave it be.
            if (SailingClient.Helm(me) != null) return;
            var mine = MeIn(r);
            // Status 3 and above ends seating; the markers treat 3 and 4 as finished.
            if (mine != null && mine.Status >= 3) return;

            // The boat may not be loaded near the player yet; in that case this returns and tries
            // again after 1.5 s.
            var gob = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(_boat) : null;
            var ship = gob != null ? gob.GetComponentInChildren<ShipControlls>() : null;
            if (ship == null) return;

            if (!_toldHelm)
            {
                _toldHelm = true;
                Toast.Show("Take the helm of your boat (press E at the wheel).", Theme.Info, 5f);
            }
            // Moves both the rigidbody and the transform to 0.4 above the attach point, or above
            // the boat's root when there is none. It then interacts with the helm as a use press
            // would.
            var at = (ship.m_attachPoint != null ? ship.m_attachPoint.position : gob.transform.position) + Vector3.up * 0.4f;
            var rb = me.GetComponent<Rigidbody>();
            if (rb != null) rb.position = at;
            me.transform.position = at;
            ship.Interact(me, false, false);
        }

        private static void OnReply(long sender, ZPackage pkg)
        {
            // Replies from anyone but the server are ignored. Each case must read fields in
            // exactly the order the server wrote them. changed starts true, and some cases narrow
            // it.
            if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) return;
            string op = pkg.ReadString();
            var me = Player.m_localPlayer;
            bool changed = true;

            switch (op)
            {
                case "result":
                {
                    int id = pkg.ReadInt();
                    bool ok = pkg.ReadBool();
                    string text = pkg.ReadString();
                    Pending.Remove(id);
                    // An empty text shows no toast but still clears LastMessage.
                    if (text.Length > 0) Toast.Show(text, ok ? Theme.Good : Theme.Bad, 5f);
                    LastMessage = text;
                    break;
                }
                case "go":
                {
                    var boat = pkg.ReadZDOID();
                    var at = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
                    // A player who cannot travel now answers "refuse" with the reason, and no
                    // target is set.
                    string trip = TravelProblem(me);
                    if (trip != null)
                    {
                        Request("refuse", delegate(ZPackage p) { p.Write(trip); });
                        Toast.Show(trip, Theme.Bad, 6f);
                        break;
                    }
                    _boat = boat;
                    _toldHelm = false;
                    // A "go" cancels any pending trip home and opens a 30 s window for the trip
                    // out.
                    _homeTo = null;
                    _goTo = at;
                    _goUntil = Time.time + 30f;
                    Toast.Show("The race is called. Off to the start line.", Theme.Info, 4f);
                    break;
                }
                case "home":
                {
                    _homeTo = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
                    _homeUntil = Time.time + 30f;
                    // A "home" likewise cancels any pending trip out.
                    _goTo = null;
                    break;
                }
                case "note":
                {
                    string text = pkg.ReadString();
                    LastMessage = text;
                    if (text.Length > 0) Toast.Show(text, Theme.Info, 4f);
                    break;
                }
                case "pay":
                {
                    long amount = pkg.ReadLong();
                    string why = pkg.ReadString();
                    // The fields are always read, but amounts of zero or less change nothing.
                    // LastPaid sums payouts for the whole session.
                    if (me != null && amount > 0)
                    {
                        Gold.Add(me, amount, true);
                        CharacterClient.MarkChanged();
                        LastPaid += amount;
                        Toast.Show(Economy.Format(amount) + ": " + why, Theme.Good, 5f);
                    }
                    break;
                }
                case "end":
                {
                    var e = new EndView
                    {
                        Course = pkg.ReadString(),
                        Place = pkg.ReadInt(),
                        Racers = pkg.ReadInt(),
                        Pot = pkg.ReadLong(),
                        Won = pkg.ReadLong(),
                        Winner = pkg.ReadBool(),
                        Ms = pkg.ReadInt(),
                        Text = pkg.ReadString()
                    };
                    Last = e;
                    LastMessage = e.Text;
                    Toast.Show(e.Text, e.Place == 1 ? Theme.Good : Theme.Info, 8f);
                    // Place 0 means the race was not counted, so no achievement is recorded.
                    if (me != null && e.Place > 0)
                    {
                        Achievements.Count(me, "sailrace", 1);
                        if (e.Winner) Achievements.Count(me, "sailrace_win", 1);
                        if (e.Winner && e.Pot > 0) Achievements.Reach(me, "sailrace_pot", e.Pot);
                    }
                    break;
                }
                case "race":
                {
                    int id = pkg.ReadInt();
                    // Id 0 means the player is not in a race; Version bumps only if one was shown.
                    if (id == 0) { changed = Race != null; Race = null; break; }

                    var r = new RaceView
                    {
                        Id = id,
                        CourseId = pkg.ReadString(),
                        CourseName = pkg.ReadString(),
                        State = pkg.ReadInt(),
                        Stake = pkg.ReadLong(),
                        Pot = pkg.ReadLong(),
                        Remaining = pkg.ReadSingle(),
                        Opener = pkg.ReadString(),
                        Message = pkg.ReadString(),
                        TimeLimit = pkg.ReadSingle(),
                        At = Time.time
                    };
                    // Points come as a count, then x, y, z for each; racers come as a count, then
                    // their fields.
                    int points = pkg.ReadInt();
                    for (int i = 0; i < points; i++) r.Points.Add(new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle()));
                    int racers = pkg.ReadInt();
                    for (int i = 0; i < racers; i++)
                    {
                        r.Racers.Add(new RacerView
                        {
                            Name = pkg.ReadString(),
                            Status = pkg.ReadInt(),
                            Next = pkg.ReadInt(),
                            Ms = pkg.ReadInt(),
                            Penalty = pkg.ReadSingle(),
                            Out = pkg.ReadString()
                        });
                    }
                    // Only id, state, racer count and pot count as a change. Buoy progress and
                    // time alone do not bump Version, so views that show them must poll Race
                    // directly.
                    changed = Race == null || Race.Id != r.Id || Race.State != r.State || Race.Racers.Count != r.Racers.Count || Race.Pot != r.Pot;
                    Race = r;
                    break;
                }
                case "list":
                {
                    // The first "list" always counts as a change, since it is what turns Ready on.
                    bool wasReady = Ready;
                    Ready = true;
                    var courses = new List<CourseView>();
                    int c = pkg.ReadInt();
                    for (int i = 0; i < c; i++)
                    {
                        var v = new CourseView
                        {
                            Id = pkg.ReadString(),
                            Name = pkg.ReadString(),
                            Zone = pkg.ReadString(),
                            Ready = pkg.ReadBool(),
                            Problem = pkg.ReadString(),
                            Buoys = pkg.ReadInt(),
                            Length = pkg.ReadSingle()
                        };
                        int best = pkg.ReadInt();
                        for (int b = 0; b < best; b++) v.Best.Add(new BestView { Name = pkg.ReadString(), Ms = pkg.ReadInt() });
                        courses.Add(v);
                    }
                    var lobbies = new List<LobbyView>();
                    int l = pkg.ReadInt();
                    for (int i = 0; i < l; i++)
                        lobbies.Add(new LobbyView { Id = pkg.ReadInt(), Course = pkg.ReadString(), Opener = pkg.ReadString(), Stake = pkg.ReadLong(), Racers = pkg.ReadInt() });

                    // Later lists bump Version only when their signature differs from the previous
                    // one.
                    string sig = Signature(courses, lobbies);
                    changed = !wasReady || sig != _listSig;
                    _listSig = sig;
                    Courses = courses;
                    Lobbies = lobbies;
                    break;
                }
            }

            if (changed) Version++;
        }

        private static string _listSig = "";
        /// <summary>
        /// Covers each course's id, ready flag and best times, and each lobby's id, racer count and
        /// stake. Changes only to a course's name, zone, problem, buoys or length do not alter it.
        /// </summary>
        private static string Signature(List<CourseView> courses, List<LobbyView> lobbies)
        {
            return string.Join("|", courses.Select(delegate(CourseView c)
            {
                return c.Id + c.Ready + c.Best.Count + string.Join(",", c.Best.Select(delegate(BestView b) { return b.Name + b.Ms; }).ToArray());
            }).ToArray()) + "#" + string.Join("|", lobbies.Select(delegate(LobbyView l) { return l.Id + ":" + l.Racers + ":" + l.Stake; }).ToArray());
        }

        /// <summary>
        /// Formats as m:ss.t, truncating. Example: 83456 gives 1 minute, 83 % 60 = 23 seconds, 456
        /// / 100 = 4, so "1:23.4"; any negative gives "-".
        /// </summary>
        public static string Clock(int ms)
        {
            if (ms < 0) return "-";
            return (ms / 60000) + ":" + ((ms / 1000) % 60).ToString("00") + "." + ((ms % 1000) / 100);
        }

        /// <summary>
        /// Builds an anonymous snapshot of the whole client state with short keys. t is the live
        /// Now clock rounded to 0.1, and km is Length rounded to a whole number.
        /// </summary>
        public static object State()
        {
            var me = Player.m_localPlayer;
            var r = Race;
            return new
            {
                on = Ready,
                last = LastMessage,
                paid = LastPaid,
                waiting = Pending.Count,
                v = Version,
                race = r == null ? null : new
                {
                    r.Id,
                    r.CourseId,
                    s = r.State,
                    r.Stake,
                    pot = r.Pot,
                    t = Math.Round(r.Now, 1),
                    r.Opener,
                    r.Message,
                    buoys = r.Points.Count,
                    racers = r.Racers.Select(delegate(RacerView x) { return new { n = x.Name, s = x.Status, next = x.Next, ms = x.Ms, pen = x.Penalty, o = x.Out }; }).ToArray()
                },
                last_end = Last,
                courses = Courses.Select(delegate(CourseView c)
                {
                    return new
                    {
                        c.Id,
                        c.Name,
                        c.Zone,
                        on = c.Ready,
                        why = c.Problem,
                        c.Buoys,
                        km = Math.Round(c.Length, 0),
                        best = c.Best.Select(delegate(BestView b) { return new { n = b.Name, ms = b.Ms }; }).ToArray()
                    };
                }).ToArray(),
                lobbies = Lobbies.Select(delegate(LobbyView l)
                {
                    return new { id = l.Id, course = l.Course, opener = l.Opener, stake = l.Stake, racers = l.Racers };
                }).ToArray(),
                hud = SailRaceHud.Lines.ToArray(),
                beacons = SailRaceMarkers.Count,
                achieve = me == null ? null : new { races = Achievements.Counter(me, "sailrace"), wins = Achievements.Counter(me, "sailrace_win"), pot = Achievements.Counter(me, "sailrace_pot") }
            };
        }
    }
}
