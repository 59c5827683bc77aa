/*
 * Runs multi-player sailing races on the server. Clients send requests on one routed RPC, and the
 * server answers on a second one. Tick drives everything: it registers the request handler on each
 * new routed-RPC instance and loads the save file. It clears leftover race boats once the world is
 * up. Every quarter second it moves each race through its states, every half second it pushes race
 * state to the racers, and every two seconds it tries to settle debts. Stakes are recorded as
 * held, and refunds and winnings are first saved as owed copper that Deliver credits once the
 * racer can take it. Launched boats and the places racers were taken from are saved too, so a
 * restart can clean up and send people back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Pets;
using ValheimMMO.Server;
using ValheimMMO.World;

namespace ValheimMMO.Sailing
{
    // Multi-player sailing races. One server owns every race; the client only
    // ever shows what the server says.
    //
    //   lobby    someone opened a race; players join with the same stake.
    //            When the opener calls the race in, every racer is sent to the
    //            start line with a boat waiting for them.
    //   gather   a time limit to take the helm of your boat near the start.
    //            After the limit the racers who are ready race, and the rest
    //            get their stakes back and are out.
    //   start    a countdown for everybody together. Leaving the start area
    //            early costs a penalty.
    //   racing   buoys in order. Coming within reach of the next buoy counts;
    //            reaching a later one first costs a penalty. Leave the helm or
    //            the game and you are out after a grace. A boat that moves
    //            faster than a boat can is disqualified.
    //   done     after the first finish the rest get a grace, then are out.
    //            The winner takes the pot. Stakes and winnings are paid in
    //            copper when a racer is next seen.
    //
    // Racers who were sent to the line are sent back to where they were taken
    // from once they are out, finished or the race is cancelled.
    public static class SailRaceServer
    {
        /// <summary>
        /// Name of the routed RPC registered in Tick. Every client request arrives on it with an op
        /// string first, which RPC_Request switches on.
        /// </summary>
        public const string ReqRpc = "ValheimMMO_SailRace";
        /// <summary>
        /// Every server message goes out on this RPC through Reply. The op string comes first:
        /// "result", "race", "list", "go", "home", "pay", "note" or "end".
        /// </summary>
        public const string ReplyRpc = "ValheimMMO_SailRaceReply";
        /// <summary>
        /// The int value of the state is written into the "race" packet, so the order of these
        /// names is what clients read as numbers.
        /// </summary>
        public enum State { Lobby, Gather, Countdown, Racing, Done }

        /// <summary>
        /// One entry per racer in Race.Racers. Name is the key for everything, and it is compared
        /// without case through Same.
        /// </summary>
        public class Racer
        {
            /// <summary>
            /// Character name as PetServer reports it for the peer. Peers are looked up from it
            /// again whenever they are needed, so a reconnect gets a new peer id without breaking
            /// the racer.
            /// </summary>
            public string Name;
            public long Stake;
            /// <summary>
            /// Set in Hold from PetServer.PositionOf. When no position was known, HaveHome stays
            /// false and ReturnRacer sends the racer to the starter camp instead.
            /// </summary>
            public Vector3 Home;
            public bool HaveHome;
            /// <summary>
            /// Teleported is set in Call once the racer is sent to the line. Returned is set by
            /// ReturnRacer or by the "refuse" op, so the trip home is sent at most once.
            /// </summary>
            public bool Teleported;
            public bool Returned;
            /// <summary>
            /// The last time BoatProblem found the racer at the helm while racing. Both grace
            /// timers count from it, and it is reset to the start signal when the countdown ends.
            /// </summary>
            public float LastHelm;
            /// <summary>
            /// ZDO id of the boat SpawnBoat launched for this racer. It stays None until the race
            /// is called.
            /// </summary>
            public ZDOID Boat = ZDOID.None;

            // sampled while racing
            public Vector3 LastPos;
            /// <summary>
            /// -1 means no position has been sampled yet, so the first racing update only records a
            /// position and skips the speed check.
            /// </summary>
            public float LastSample = -1f;
            /// <summary>
            /// -1 until OutOf or a finish sets a time. UpdateRacing sends the racer home once
            /// Time.time passes it.
            /// </summary>
            public float ReturnAt = -1f;
            /// <summary>
            /// Index into Course.Points of the buoy to reach next. It starts at 1 because Points[0]
            /// is the start marker, and the racer finishes when it goes past Course.Buoys.
            /// </summary>
            public int Next = 1;
            /// <summary>
            /// Indices of later buoys already penalised, so each skipped buoy costs a penalty only
            /// once.
            /// </summary>
            public readonly HashSet<int> Skipped = new HashSet<int>();
            /// <summary>
            /// Seconds from the start signal at each buoy reached, in order. They are reported only
            /// through RaceInfo.
            /// </summary>
            public readonly List<float> Splits = new List<float>();
            /// <summary>
            /// Finishing place from Conclude, 1-based. It stays 0 for anyone who did not finish,
            /// which keeps non-finishers out of the win count.
            /// </summary>
            public int Place;
            public string Out;               // set when the racer drops out
            public float RawTime = -1f;      // -1 until finished
            public float Penalty;

            // starting
            public bool Ready;               // at the helm near the start
            /// <summary>
            /// Set once, so the false-start penalty is charged a single time per race.
            /// </summary>
            public bool FalseStart;          // left the start area early

            /// <summary>
            /// A racer counts as finished only once RawTime is set, so -1 marks someone still
            /// sailing or out.
            /// </summary>
            public bool Finished { get { return RawTime >= 0f; } }
            /// <summary>
            /// Raw time plus penalties. For example, a 100 s sail with a false start (10 s) and one
            /// skipped buoy (15 s) scores 125 s.
            /// </summary>
            public float Adjusted { get { return RawTime + Penalty; } }
            /// <summary>
            /// Neither out nor finished. All the per-racer checks in UpdateRacing run only for
            /// active racers.
            /// </summary>
            public bool Active { get { return Out == null && !Finished; } }
        }

        /// <summary>
        /// One race from lobby to done. It stays in Races until Retire marks it Done, after which
        /// Tick removes it and Recent keeps a copy for the menu.
        /// </summary>
        public class Race
        {
            /// <summary>
            /// Taken from _nextId by pre-increment when the race is opened. It is the key used in
            /// Held records and in join requests.
            /// </summary>
            public int Id;
            public Course Course;
            public string Opener;
            public long Stake;             // each racer puts in the same amount
            /// <summary>
            /// Changed through Enter, which also stamps StateAt and broadcasts, except when Retire
            /// sets Done directly.
            /// </summary>
            public State State;
            /// <summary>
            /// Created is used for the lobby timeout. StateAt is used for the gather limit and the
            /// countdown, both measured in Time.time seconds.
            /// </summary>
            public float Created;
            public float StateAt;
            public float StartTime;        // the start signal, when racing begins
            /// <summary>
            /// -1 until the first racer finishes. From then on the finish grace runs for everyone
            /// still sailing.
            /// </summary>
            public float FirstFinish = -1f;
            public string Message = "";    // shown to the folk taking part
            public readonly List<Racer> Racers = new List<Racer>();
            public string Outcome = "";    // the last race only, shown on the menu
            public string Payouts = "";

            /// <summary>
            /// Summed from the racers still in the list, so anyone withdrawn with a refund no
            /// longer counts. For example, three racers at 50c make a 150c pot.
            /// </summary>
            public long Pot { get { return Racers.Sum(r => r.Stake); } }
        }

        // A best time on a course.
        public class BestTime { public string Name; public int Ms; public string At; }

        // A stake held for a race that has not paid out yet. Kept in the save
        // file so a restart part-way through a race pays it back.
        public class Held { public int Race; public string Name; public long Copper; }
        /// <summary>
        /// Races counts every concluded race a character took part in. Wins is added only when the
        /// race had at least two racers.
        /// </summary>
        public class Stat { public int Races; public int Wins; }

        // A boat the harbour left in the sea. Kept so they can be removed if the
        // server goes down before the race is marked done, even after the world
        // has been closed and reopened.
        public class BoatId { public long User; public uint Id; }

        /// <summary>
        /// Everything written to sailrace.json. The Owed, Stats and Away dictionaries are keyed by
        /// lowercased character name, and Best is keyed by course id.
        /// </summary>
        public class Store
        {
            // best times per course, banked by character name
            public Dictionary<string, List<BestTime>> Best = new Dictionary<string, List<BestTime>>();
            // owed, banked by character name, delivered when they next reach a world
            public Dictionary<string, long> Owed = new Dictionary<string, long>();
            /// <summary>
            /// Added by Hold for stakes above zero and removed by Refund or Conclude. Anything
            /// still here at Load is paid back as owed.
            /// </summary>
            public List<Held> Held = new List<Held>();
            // wins and races, per character
            public Dictionary<string, Stat> Stats = new Dictionary<string, Stat>();
            // where racers were taken from, delivered when they get back to a world
            public Dictionary<string, float[]> Away = new Dictionary<string, float[]>();
            /// <summary>
            /// Added in SpawnBoat and removed in RemoveBoat. PurgeBoats empties it after clearing
            /// marked boats from the world.
            /// </summary>
            public List<BoatId> Boats = new List<BoatId>();
        }

        /// <summary>
        /// The save file lives in a ValheimMMO folder under the BepInEx config path. Save creates
        /// the folder when it is missing.
        /// </summary>
        static string FilePath { get { return Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "sailrace.json"); } }
        /// <summary>
        /// Null until Load runs. Tick sets it back to null when the world closes, so the next world
        /// loads its own copy.
        /// </summary>
        static Store _store;
        public static readonly List<Race> Races = new List<Race>();
        // The last few races, kept after they finish so the menu can show how they
        // went and who was paid. Not written to the save file.
        public static readonly List<Race> Recent = new List<Race>();
        /// <summary>
        /// Seeded from wall-clock seconds modulo a million, times ten, so race ids differ across
        /// restarts. For example, 123456 gives a seed of 1234560 and the first race is 1234561.
        /// </summary>
        static int _nextId = (int)((DateTime.UtcNow.Ticks / 10000000L) % 1000000) * 10;
        /// <summary>
        /// Recent lines for the control room, each timestamped by Note and capped at 80.
        /// </summary>
        public static readonly List<string> Log = new List<string>();
        // Tests shorten the whole start sequence with these.
        public static float TestCountdown = -1f;
        /// <summary>
        /// A negative value means the catalogue setting is used. Remaining reads the same values,
        /// so the client's timer matches the server's.
        /// </summary>
        public static float TestGather = -1f;
        // Tests: the speed check can't be exercised without moving a boat.
        public static bool TestNoSpeedCheck;
        /// <summary>
        /// The routed-RPC instance the request handler was registered on. A different instance
        /// means a new session, and Tick registers the handler again.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Next due times, in Time.time seconds, for the three cadences in Tick: updates,
        /// broadcasts and deliveries.
        /// </summary>
        static float _nextUpdate;
        static float _nextSend;
        static float _nextDeliver;

        /// <summary>
        /// Races run only on the server and only with both the race and sailing catalogues switched
        /// on. Clients never run this logic.
        /// </summary>
        public static bool Active
        {
            get
            {
                return SailRaceCatalog.On && SailingCatalog.On
                    && ZNet.instance != null && ZNet.instance.IsServer();
            }
        }

        /// <summary>
        /// Called regularly. While races are off, nothing advances, but state is kept unless the
        /// world itself has gone.
        /// </summary>
        public static void Tick()
        {
            if (!Active || ZRoutedRpc.instance == null)
            {
                // Only a missing ZNet, meaning the world has closed, drops the store, live races,
                // the purge flag and the catalogue's course state.
                if (ZNet.instance == null)
                {
                    _registeredOn = null;     // a new one (a new world) must be set up again
                    _store = null;
                    _purged = false;
                    Races.Clear();
                    SailRaceCatalog.Forget();
                }
                return;
            }
            // Registering again on each new routed-RPC instance keeps requests reaching
            // RPC_Request after a world is reopened.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(ReqRpc, RPC_Request);
            }
            // Load runs before anything below reads _store. It also pays back stakes held from
            // before a restart.
            if (_store == null) Load();
            // Boats left in the sea by a race that lost the server: only once the
            // world is up.
            if (!_purged && ZNetScene.instance != null && ZDOMan.instance != null) PurgeBoats();

            float now = Time.time;
            if (now >= _nextUpdate)
            {
                _nextUpdate = now + 0.25f;
                // Runs on a snapshot of the list. Races that reach Done during this pass are
                // removed right after.
                foreach (Race race in Races.ToList()) Update(race);
                // Retire only marks a race Done; it is removed from Races here, so finished and
                // cancelled races leave the live list within the same pass.
                Races.RemoveAll(r => r.State == State.Done);
            }
            if (now >= _nextSend)
            {
                _nextSend = now + 0.5f;
                foreach (Race race in Races)
                    if (race.State != State.Lobby) Broadcast(race);
            }
            if (now >= _nextDeliver)
            {
                _nextDeliver = now + 2f;
                DeliverAll();   // delivery waits for the racer to be seen
            }
        }

        /// <summary>
        /// Reads the save through AtomicFile. If the file cannot be parsed, it is copied aside as
        /// .bad and an empty store is used instead.
        /// </summary>
        static void Load()
        {
            try { _store = AtomicFile.Load(FilePath, "SailRaceServer", s => JsonConvert.DeserializeObject<Store>(s)) ?? new Store(); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Sail races: could not read " + FilePath + ": " + e.Message);
                File.Copy(FilePath, FilePath + ".bad", true);
                _store = new Store();
            }
            if (_store.Held.Count > 0)
            {
                // The world closed while these races were on, so the races did not
                // get to pay out: put the stakes back rather than lose them.
                foreach (Held h in _store.Held) AddOwed(h.Name, h.Copper);
                // The count and total are logged before the list is cleared. Saving straight away
                // means a second load does not pay the same stakes again.
                Note("restart: " + _store.Held.Count + " held stakes paid back (" + _store.Held.Sum(h => h.Copper) + "c)");
                _store.Held.Clear();
                Save();
            }
        }

        /// <summary>
        /// The whole store is rewritten as indented JSON after each change that matters, such as a
        /// stake held, a debt added or a boat recorded.
        /// </summary>
        static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            AtomicFile.WriteAllText(FilePath, JsonConvert.SerializeObject(_store, Formatting.Indented));
        }

        /// <summary>
        /// Adds a UTC-timestamped line to Log, dropping the oldest entry past 80, and writes the
        /// same line to the plugin log.
        /// </summary>
        public static void Note(string line)
        {
            Log.Add(string.Format("{0:HH:mm:ss} {1}", DateTime.UtcNow, line));
            if (Log.Count > 80) Log.RemoveAt(0);
            Plugin.Log.LogInfo("Sail races: " + line);
        }

        // ---------------------------------------------------------------- owed

        static void AddOwed(string name, long copper)
        {
            // Zero or negative amounts are ignored. Amounts add up under the lowercased name, so
            // 40c already owed plus a 60c refund leaves 100c owed.
            if (copper <= 0) return;
            string key = name.ToLowerInvariant();
            long v;
            _store.Owed[key] = (_store.Owed.TryGetValue(key, out v) ? v : 0) + copper;
        }

        // Saved as owed first, then delivered if the racer is here.
        static void Pay(string name, long copper, string why)
        {
            // The debt is saved before delivery is tried. If the racer is offline, the copper
            // stays owed and DeliverAll picks it up later.
            if (copper <= 0) return;
            AddOwed(name, copper);
            Save();
            Note(name + " is owed " + copper + "c (" + why + ")");
            Deliver(name, why);
        }

        // A credit needs the racer to be online, and, where characters are kept
        // by the server, a character to write into. Anything that cannot be
        // written yet stays owed for a later cycle.
        static bool CanCredit(long peer)
        {
            // Peer 0 means the name is not online. The host can always be credited. Otherwise the
            // server must either not keep characters at all, or hold a baseline for this peer to
            // write into.
            return peer != 0 && (EscrowLedger.IsHost(peer)
                || !CharacterServer.Active || CharacterServer.BaselineOf(peer) != null);
        }

        static void Deliver(string name, string why)
        {
            long copper;
            string key = name.ToLowerInvariant();
            // Nothing is owed, or the entry is zero: there is nothing to send.
            if (!_store.Owed.TryGetValue(key, out copper) || copper <= 0) return;
            long peer = PetServer.PeerOfName(name);
            if (!CanCredit(peer)) return;
            // The entry is removed and saved before the credit. The whole amount goes in one
            // piece, so 150c owed is credited as 150c, counted in telemetry, and reported to the
            // client in a "pay" message.
            _store.Owed.Remove(key);
            Save();
            CharacterServer.Credit(name, copper, 0, 0);
            EconomyTelemetry.Count("sailRace", copper, name);
            Reply(peer, "pay", p => { p.Write(copper); p.Write(why ?? ""); });
            Note("paid " + name + " " + copper + "c");
        }

        static void DeliverAll()
        {
            if (_store.Owed.Count == 0) return;
            // Keys are copied first because each Deliver that succeeds removes its own entry from
            // Owed.
            foreach (string n in _store.Owed.Keys.ToList()) Deliver(n, "Owed from your sailing races.");
        }

        // ------------------------------------------------------------- networking

        static string NameOf(long peer)
        {
            return PetServer.NameOfPeer(peer);
        }

        /// <summary>
        /// The first string is the op, and the fields after it depend on the op. Requests from a
        /// peer whose name cannot be found are dropped.
        /// </summary>
        static void RPC_Request(long sender, ZPackage pkg)
        {
            // A request can arrive before Tick has loaded the store, so the store is loaded here
            // too.
            if (_store == null) Load();
            string op = pkg.ReadString();
            string name = NameOf(sender);
            if (string.IsNullOrEmpty(name)) return;
            switch (op)
            {
                case "hello": OnHello(sender, name); break;
                // Sends the course list and lobbies, then the sender's own race, or an empty race
                // if they are in none.
                case "list": SendList(sender); SendRace(sender, name); break;
                case "open":
                {
                    // Request fields for "open", in order: the client's request id, echoed back in
                    // Result; the course id; the stake; and the escrow value handed on to
                    // EscrowPurchase.
                    int id = pkg.ReadInt();
                    string course = pkg.ReadString();
                    long stake = pkg.ReadLong();
                    long escrow = pkg.ReadLong();
                    Open(sender, name, id, course, stake, escrow);
                    break;
                }
                case "join":
                {
                    int id = pkg.ReadInt();
                    int raceId = pkg.ReadInt();
                    long escrow = pkg.ReadLong();
                    Join(sender, name, id, raceId, escrow);
                    break;
                }
                case "call":
                {
                    Race race = RaceOf(name);
                    string err = race == null ? "You are not in a race." : Call(race, name);
                    // "call" and "leave" carry no request id, so their result goes back with id 0.
                    Result(sender, 0, err == null, err ?? "The racers are called to the line.");
                    break;
                }
                case "leave":
                {
                    Race race = RaceOf(name);
                    string err = race == null ? "You are not in a race." : Leave(race, name);
                    Result(sender, 0, err == null, err ?? "You left the race.");
                    break;
                }
                case "refuse":
                {
                    // The client reports it could not travel to the line. This is honoured only
                    // for a racer who was sent to the line, has not been returned, and whose race
                    // has not started.
                    string why = pkg.ReadString();
                    Race race = RaceOf(name);
                    Racer me = race == null ? null : race.Racers.FirstOrDefault(x => Same(x.Name, name));
                    if (me != null && me.Teleported && !me.Returned && race.State != State.Racing)
                    {
                        me.Returned = true;
                        RemoveBoat(me.Boat);
                        ClearAway(name);
                        Withdraw(race, me, "You couldn't travel to the race: your stake is back.");
                        Reply(sender, "note", p => p.Write(why));
                        // The race goes on if enough racers remain or it is already done.
                        // Otherwise the whole race is cancelled, which refunds the rest.
                        if (race.Racers.Count >= MinToRun(race) || race.State == State.Done) break;
                        Cancel(race, "A racer couldn't travel.");
                    }
                    break;
                }
                case "home_ok":
                    // The client confirms it arrived home, so the saved return point can be
                    // dropped and SendHome stops repeating.
                    ClearAway(name);
                    break;
            }
        }

        static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        // ---------------------------------------------------------------- events

        public static Race RaceOf(string name)
        {
            // Returns the first race that is not Done and lists the name. Open and Join both
            // refuse anyone already found here, so a name is in at most one live race.
            return Races.FirstOrDefault(r => r.State != State.Done && r.Racers.Any(x => Same(x.Name, name)));
        }

        /// <summary>
        /// Handles a client's "hello". It pays any debt, then treats a racer who had been sent to
        /// the line and not returned as having left: out if the race is running, withdrawn with a
        /// refund before that.
        /// </summary>
        static void OnHello(long peer, string name)
        {
            Deliver(name, "Owed from your sailing races.");
            Race race = RaceOf(name);
            Racer me = race == null ? null : race.Racers.FirstOrDefault(x => Same(x.Name, name));
            if (me != null && me.Teleported && !me.Returned)
            {
                if (race.State == State.Racing)
                {
                    if (me.Active) OutOf(race, me, "left the game", null);
                }
                else
                {
                    Withdraw(race, me, "You left the race: your stake is back.");
                    // A withdrawal before the start can leave a wagered race below its minimum,
                    // and then the race is cancelled.
                    if (race.Racers.Count < MinToRun(race)) Cancel(race, "Too few racers are left.");
                }
            }
            // Repeats the trip home for anyone with a saved return point, until the client answers
            // "home_ok".
            SendHome(name);
            SendList(peer);
            SendRace(peer, name);
        }

        /// <summary>
        /// Returns a message for the first check that fails, or null. Open runs it twice: as the
        /// escrow pre-check and again just before the race is created.
        /// </summary>
        static string OpenProblem(string name, string courseId, long stake, out Course course)
        {
            course = SailRaceCatalog.Get(courseId);
            if (course == null) return "There is no such course.";
            if (!course.Ready) return "The course can't be sailed in this world.";
            if (!BoatAvailable()) return "The harbour has no boats for the race.";
            // The stake must lie between 0 and MaxStake. With no setting, the limit is 0, so only
            // free races can be opened.
            if (stake < 0 || stake > (SailRaceCatalog.MaxStake?.Value ?? 0L))
                return "The wager is at most " + Economy.Format(SailRaceCatalog.MaxStake?.Value ?? 0L, false) + ".";
            if (RaceOf(name) != null) return "You are already in a race.";
            return null;
        }

        static bool BoatAvailable()
        {
            // If the configured boat isn't a prefab in this world, the race
            // refuses to open rather than launching nobody.
            return ZNetScene.instance != null
                && ZNetScene.instance.GetPrefab(SailRaceCatalog.BoatPrefab?.Value ?? "Karve") != null;
        }

        /// <summary>
        /// EscrowPurchase.Run is given the stake as a gold claim, a check, the step that creates
        /// the race, and a callback with the outcome. The step repeats the check, so a race is
        /// created only if the check still passes at that moment.
        /// </summary>
        static void Open(long peer, string name, int id, string courseId, long stake, long escrow)
        {
            Course course = null;
            EscrowPurchase.Run(peer, name, "sail race stake",
                new EscrowClaim { Gold = Math.Max(0L, stake) }, escrow,
                () => OpenProblem(name, courseId, stake, out course),
                delegate
                {
                    string err = OpenProblem(name, courseId, stake, out course);
                    if (err != null) return err;

                    // Ids come from _nextId by pre-increment, and a negative stake is clamped to
                    // 0. Timers start from the moment of creation.
                    Race race = new Race { Id = ++_nextId, Course = course, Opener = name,
                                           Stake = Math.Max(0L, stake), State = State.Lobby,
                                           Created = Time.time, StateAt = Time.time };
                    Races.Add(race);
                    Hold(race, name, peer);
                    Note(name + " opened race " + race.Id + " on " + course.Def.name + ": stake " + race.Stake + "c");
                    return null;
                },
                (ok, why) =>
                {
                    // On success, why is null and the course name is shown. Either way, the opener
                    // gets a fresh list and race view.
                    Result(peer, id, ok, why ?? "You opened a race on " + course.Def.name + ".");
                    SendList(peer);
                    SendRace(peer, name);
                });
        }

        /// <summary>
        /// The race must exist and still be in the lobby, the name must not be in another race, and
        /// the race must be below MaxRacers, which is 8 when unset.
        /// </summary>
        static string JoinProblem(string name, int raceId, out Race race)
        {
            race = Races.FirstOrDefault(r => r.Id == raceId);
            if (race == null || race.State != State.Lobby) return "That race is no longer open.";
            if (RaceOf(name) != null) return "You are already in a race.";
            if (race.Racers.Count >= (SailRaceCatalog.MaxRacers?.Value ?? 8)) return "That race is full.";
            return null;
        }

        static void Join(long peer, string name, int id, int raceId, long escrow)
        {
            // The stake to claim is read from the race as it stands now. An unknown race id claims
            // 0, and JoinProblem then refuses it.
            Race race = Races.FirstOrDefault(r => r.Id == raceId);
            long stake = race == null ? 0L : race.Stake;
            EscrowPurchase.Run(peer, name, "sail race stake",
                new EscrowClaim { Gold = stake }, escrow,
                () => JoinProblem(name, raceId, out race),
                delegate
                {
                    string err = JoinProblem(name, raceId, out race);
                    if (err != null) return err;

                    Hold(race, name, peer);
                    Note(name + " joined race " + race.Id);
                    race.Message = name + " joined.";
                    return null;
                },
                (ok, why) =>
                {
                    Result(peer, id, ok, why ?? "You joined the race.");
                    // After a successful join, every member's race view is refreshed, so they see
                    // the new racer and the larger pot.
                    if (ok && race != null)
                        foreach (Racer m in race.Racers)
                            SendRace(PetServer.PeerOfName(m.Name), m.Name);
                    SendList(peer);
                });
        }

        /// <summary>
        /// Adds the racer with the race's stake and the position they were at when they opened or
        /// joined. A stake above zero is written to Held and saved at once, so a restart can pay it
        /// back.
        /// </summary>
        static void Hold(Race race, string name, long peer)
        {
            Vector3? at = PetServer.PositionOf(peer);
            race.Racers.Add(new Racer { Name = name, Stake = race.Stake, Home = at ?? Vector3.zero, HaveHome = at.HasValue });
            if (race.Stake > 0)
            {
                _store.Held.Add(new Held { Race = race.Id, Name = name, Copper = race.Stake });
                Save();
            }
        }

        // Takes the racer out of the race, gives the stake back and sends them
        // home if they were sent to the line.
        static void Withdraw(Race race, Racer rc, string why)
        {
            // Removes the racer first, so Pot and the racer count drop before any cancel check the
            // caller makes.
            race.Racers.Remove(rc);
            Refund(race, rc, why);
            if (rc.Teleported && !rc.Returned) ReturnRacer(rc);
        }

        // Refund, without taking the racer out of the race.
        static void Refund(Race race, Racer rc, string why)
        {
            // Removes this racer's held record for this race, if there is one, then pays the stake
            // back as owed.
            if (rc.Stake <= 0) return;
            int hi = _store.Held.FindIndex(h => h.Race == race.Id && Same(h.Name, rc.Name));
            if (hi >= 0) _store.Held.RemoveAt(hi);
            Pay(rc.Name, rc.Stake, why);
        }

        /// <summary>
        /// A free race runs with one racer. A wagered race needs at least two, or MinRacers if that
        /// is higher: a MinRacers of 3 gives 3, and a MinRacers of 1 still gives 2.
        /// </summary>
        static int MinToRun(Race race)
        {
            if (race.Stake <= 0) return 1;
            return Math.Max(2, SailRaceCatalog.MinRacers?.Value ?? 2);
        }

        /// <summary>
        /// Only the opener can call, and only from the lobby with enough racers. No other race may
        /// be past its lobby, boats must be available, and every racer must be online.
        /// </summary>
        public static string Call(Race race, string name)
        {
            if (!Same(race.Opener, name)) return "Only " + race.Opener + ", who opened the race, can call the racers.";
            if (race.State != State.Lobby) return "The racers are already called.";
            if (race.Racers.Count < MinToRun(race)) return "A race with a wager needs " + MinToRun(race) + " racers.";
            if (Races.Any(r => r != race && r.State != State.Lobby && r.State != State.Done))
                return "Another race is on the course. Wait for it to finish.";
            if (!BoatAvailable()) return "The harbour has no boats for the race.";
            // Everybody has to still be here, or they could not be sent to the line.
            if (race.Racers.Any(r => PetServer.PeerOfName(r.Name) == 0))
                return "A racer has left the harbour.";

            // Boats are launched in list order, and each index sets the boat's slot on the start
            // line.
            int n = race.Racers.Count;
            for (int i = 0; i < n; i++)
            {
                Racer r = race.Racers[i];
                r.Boat = SpawnBoat(race.Course, i, n);
                if (r.Boat.IsNone())
                {
                    // Take back the boats already launched; the race can be
                    // called again later.
                    foreach (Racer x in race.Racers) { RemoveBoat(x.Boat); x.Boat = ZDOID.None; }
                    return "The harbour couldn't launch the boats.";
                }
            }
            // Remember where they were taken from before anyone moves, and save
            // it, so a crash or a closed session still puts them back.
            foreach (Racer r in race.Racers)
            {
                // Teleported is set for everyone before any trip is sent, so later failures or
                // cancels know to send these racers back.
                r.Teleported = true;
                _store.Away[r.Name.ToLowerInvariant()] = new[] { r.Home.x, r.Home.y, r.Home.z };
            }
            Save();
            // Enter stamps the gather timer and broadcasts the new state.
            Enter(race, State.Gather);
            race.Message = "Take the helm of your boat on the start line.";
            foreach (Racer r in race.Racers)
            {
                // A local copy of the racer for the packet-writing lambda.
                Racer mine = r;
                // The "go" packet carries the racer's boat id and a point 1.5 m above the boat's
                // spot.
                Vector3 at = BoatPosition(race.Course, race.Racers.IndexOf(r), n);
                Reply(PetServer.PeerOfName(r.Name), "go", p =>
                {
                    p.Write(mine.Boat);
                    p.Write(at.x); p.Write(at.y + 1.5f); p.Write(at.z);
                });
            }
            Note("race " + race.Id + " called: " + n + " racers sent to the line");
            return null;
        }

        /// <summary>
        /// During racing, a racer who leaves is marked out rather than removed, so their stake
        /// stays in the pot. Before the start, they are withdrawn with a refund.
        /// </summary>
        public static string Leave(Race race, string name)
        {
            Racer rc = race.Racers.FirstOrDefault(x => Same(x.Name, name));
            if (rc == null) return "You are not in that race.";
            if (race.State == State.Racing)
            {
                if (rc.Active) OutOf(race, rc, "gave up", rc.Name + " gave up the race.");
                return null;
            }
            // The opener leaving the lobby cancels the race and refunds everyone.
            if (Same(race.Opener, name) && race.State == State.Lobby)
            {
                // The opener leaves: close the race and refund anyone who had
                // joined, rather than stranding stakes in escrow.
                Cancel(race, race.Opener + " closed the race.");
                return null;
            }
            Withdraw(race, rc, "You left the race: your stake is back.");
            SendRace(PetServer.PeerOfName(name), name);
            // With nobody left, the race is cancelled. After the call, it is also cancelled when
            // it falls below the minimum. Otherwise the others get the updated race.
            if (race.Racers.Count == 0) Cancel(race, "Everyone left.");
            else if (race.State != State.Lobby && race.Racers.Count < MinToRun(race)) Cancel(race, "Too few racers are left.");
            else Broadcast(race);
            return null;
        }

        /// <summary>
        /// Sets the state, restarts the state timer from now, and pushes the change to every racer.
        /// </summary>
        static void Enter(Race race, State s)
        {
            race.State = s;
            race.StateAt = Time.time;
            Broadcast(race);
        }

        // The boats are lined up abreast a little behind the first marker, facing
        // the course's direction.
        static Vector3 BoatPosition(Course c, int index, int count)
        {
            // left is the course direction turned a quarter in the horizontal plane.
            Vector3 fwd = c.Dir;
            Vector3 left = new Vector3(fwd.z, 0f, -fwd.x);
            float back = SailRaceCatalog.BoatBack?.Value ?? 25f;
            float spacing = SailRaceCatalog.BoatSpacing?.Value ?? 20f;
            // Slots are centred on the line behind Points[0]. With 3 boats at the default 20 m
            // spacing, the offsets are -20, 0 and +20 m; with 2 boats, -10 and +10 m. All sit 25 m
            // back by default.
            Vector3 p = c.Points[0] - fwd * back + left * ((index - (count - 1) / 2f) * spacing);
            // Just above sea level.
            p.y = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel + 0.4f : p.y;
            return p;
        }

        /// <summary>
        /// Launches the boat facing the course and marks its ZDO with RaceBoatKey = 1. The id is
        /// saved in the store before it is returned, so a crash still leaves a record for
        /// PurgeBoats.
        /// </summary>
        static ZDOID SpawnBoat(Course c, int index, int count)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(SailRaceCatalog.BoatPrefab?.Value ?? "Karve");
            if (prefab == null) return ZDOID.None;
            Vector3 pos = BoatPosition(c, index, count);
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(c.Dir));
            ZNetView view = go.GetComponent<ZNetView>();
            // Without a valid network view there is no ZDO to mark or record, so the object is
            // destroyed and None is returned.
            if (view == null || !view.IsValid()) { UnityEngine.Object.Destroy(go); return ZDOID.None; }
            view.GetZDO().Set(SailingCatalog.RaceBoatKey, 1);
            ZDOID id = view.GetZDO().m_uid;
            _store.Boats.Add(new BoatId { User = id.UserID, Id = id.ID });
            Save();
            return id;
        }

        static void RemoveBoat(ZDOID id)
        {
            if (id.IsNone() || ZDOMan.instance == null) return;
            // The saved record is dropped first, even if the ZDO is already gone.
            _store.Boats.RemoveAll(b => b.User == id.UserID && b.Id == id.ID);
            Save();
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            // Only boats the race launched.
            if (zdo == null || zdo.GetInt(SailingCatalog.RaceBoatKey, 0) != 1) return;
            // The server takes ownership before destroying the boat. A loaded instance is
            // destroyed through the scene; otherwise the ZDO itself is destroyed.
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            GameObject inst = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            if (inst != null) ZNetScene.instance.Destroy(inst);
            else ZDOMan.instance.DestroyZDO(zdo);
        }

        // Boats left in the sea by a race that lost the server. Done once, when
        // the world index of marked boats is ready.
        static bool _purged;
        /// <summary>
        /// A world-index query over every ZDO carrying the race-boat mark. It is built on the first
        /// call and then polled until it is ready.
        /// </summary>
        static ZdoSet _marked;

        /// <summary>
        /// Runs once per world. Every boat still carrying the mark is removed, and then the saved
        /// list is emptied whether or not each of its entries was found.
        /// </summary>
        static void PurgeBoats()
        {
            if (_marked == null)
                _marked = WorldIndex.TrackWhere("raceBoatsLeft", z => z.GetInt(SailingCatalog.RaceBoatKey, 0) == 1);
            if (!_marked.Ready) return;           // try again next tick: still building
            _purged = true;
            List<ZDOID> ids = _marked.IdsNow();
            foreach (ZDOID id in ids) RemoveBoat(id);
            if (ids.Count > 0)
                Plugin.Log.LogInfo("Sail races: removed " + ids.Count + " race boat(s) left from before the restart");
            if (_store.Boats.Count > 0) { _store.Boats.Clear(); Save(); }
        }

        // ---------------------------------------------------------- away / home

        static void ClearAway(string name)
        {
            // Saves only when an entry was actually removed.
            if (_store.Away.Remove(name.ToLowerInvariant())) Save();
        }

        /// <summary>
        /// Sends the saved return point to the racer if they are online. It is called on each
        /// hello, so the trip home is retried until the client confirms it.
        /// </summary>
        static void SendHome(string name)
        {
            float[] at;
            if (!_store.Away.TryGetValue(name.ToLowerInvariant(), out at)) return;
            long peer = PetServer.PeerOfName(name);
            if (peer == 0) return;
            Reply(peer, "home", p => { p.Write(at[0]); p.Write(at[1]); p.Write(at[2]); });
        }

        // Sends a racer who was taken to the line back home, once. Their boat is
        // cleared from the water at once.
        static void ReturnRacer(Racer rc)
        {
            // Clears the racer's boat at once, then sends them home using the saved Away entry
            // written in Call.
            if (rc.Returned) return;
            rc.Returned = true;
            RemoveBoat(rc.Boat);
            // No known home: the starter camp.
            if (!rc.HaveHome)
            {
                // Without a known home, the saved return point is replaced with a spot 1 m above
                // the starter camp. If there is no such camp, the entry is left as it was.
                Camps.Camp starter = Camps.Get("starter");
                if (starter != null)
                    _store.Away[rc.Name.ToLowerInvariant()] = new[] { starter.Position.x, starter.Position.y + 1f, starter.Position.z };
            }
            SendHome(rc.Name);
        }

        /// <summary>
        /// Returns the in-game player id for a peer. On a listen server the host's own peer is the
        /// local player. Any other peer is looked up through its character ZDO, and 0 means
        /// unknown.
        /// </summary>
        public static long PlayerIdOfPeer(long peer)
        {
            // The host's own racer is the local player.
            if (!ZNet.instance.IsDedicated() && peer == ZNet.GetUID())
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            ZNetPeer np = ZNet.instance.GetPeer(peer);
            ZDO znet = np == null || np.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(np.m_characterID);
            return znet == null ? 0L : znet.GetLong(ZDOVars.s_playerID);
        }

        /// <summary>
        /// Null means the racer is at the helm: their boat's ZDO exists and its user field holds
        /// this racer's player id. Otherwise the reason is returned, which UpdateRacing shows.
        /// </summary>
        static string BoatProblem(Racer rc, out ZDO zdo)
        {
            zdo = rc.Boat.IsNone() ? null : ZDOMan.instance.GetZDO(rc.Boat);
            if (zdo == null) return "boat lost";
            long who = PlayerIdOfPeer(PetServer.PeerOfName(rc.Name));
            if (who == 0 || zdo.GetLong(ZDOVars.s_user) != who) return "not at the helm";
            return null;
        }

        /// <summary>
        /// Sets the race message and sends it as a note to every racer who is online. Offline
        /// racers see it in the next race broadcast.
        /// </summary>
        static void Announce(Race race, string text)
        {
            race.Message = text;
            foreach (Racer m in race.Racers)
            {
                long peer = PetServer.PeerOfName(m.Name);
                if (peer != 0) Reply(peer, "note", p => p.Write(text));
            }
        }

        /// <summary>
        /// Marks the racer out without removing them, so their stake stays in the pot. It also
        /// schedules the trip home after ReturnDelay.
        /// </summary>
        static void OutOf(Race race, Racer rc, string reason, string announce)
        {
            rc.Out = reason;
            rc.ReturnAt = Time.time + ReturnDelay;
            if (announce != null) Announce(race, announce);
        }

        // ---------------------------------------------------------------- update

        const float OfflineGrace = 8f;             // before a racer counts as having left
        const float ReturnDelay = 4f;              // before a finisher is taken home

        /// <summary>
        /// Advances one race by one step for its current state. Tick calls it every quarter second.
        /// </summary>
        static void Update(Race race)
        {
            float now = Time.time;
            switch (race.State)
            {
                case State.Lobby:
                {
                    // Anyone who goes offline in the lobby is withdrawn with a refund. An empty
                    // lobby is cancelled.
                    foreach (Racer r in race.Racers.ToList())
                        if (PetServer.PeerOfName(r.Name) == 0) Withdraw(race, r, "You left the harbour: your stake is back.");
                    if (race.Racers.Count == 0) { Cancel(race, "Everyone left."); return; }
                    // The lobby times out after LobbyMinutes, which is 10 by default, or 600 s.
                    if (now - race.Created > (SailRaceCatalog.LobbyMinutes?.Value ?? 10f) * 60f) Cancel(race, "Nobody called the racers in time.");
                    break;
                }
                case State.Gather:
                {
                    // A racer is ready when they are at the helm and their boat is within
                    // StartRadius (70 m by default) of Points[0], measured in the horizontal
                    // plane. Racers who go offline are withdrawn with a refund.
                    foreach (Racer rc in race.Racers.ToList())
                    {
                        long peer = PetServer.PeerOfName(rc.Name);
                        if (peer == 0) { Withdraw(race, rc, "You left the harbour: your stake is back."); continue; }
                        ZDO zdo;
                        rc.Ready = BoatProblem(rc, out zdo) == null
                            && Utils.DistanceXZ(zdo.GetPosition(), race.Course.Points[0]) <= (SailRaceCatalog.StartRadius?.Value ?? 70f);
                    }
                    float limit = TestGather >= 0f ? TestGather : (SailRaceCatalog.GatherSeconds?.Value ?? 120f);
                    if (race.Racers.Count < MinToRun(race)) { Cancel(race, "Too few racers are left."); return; }
                    // If everyone is ready before the limit, the countdown starts at once.
                    if (race.Racers.All(r => r.Ready)) { Enter(race, State.Countdown); race.Message = "On the line. Get ready."; break; }
                    if (now - race.StateAt > limit)
                    {
                        foreach (Racer r in race.Racers.Where(r => !r.Ready).ToList())
                        {
                            // The peer is looked up before Withdraw, which can send the racer
                            // home.
                            long peer = PetServer.PeerOfName(r.Name);
                            Withdraw(race, r, "You didn't take your helm in time: your stake is back.");
                            Reply(peer, "note", p => p.Write("You didn't take the helm of your boat in time."));
                            SendRace(peer, r.Name);
                        }
                        // Refunds for those not ready can leave a wagered race below its minimum,
                        // and then it is cancelled.
                        if (race.Racers.Count < MinToRun(race)) { Cancel(race, "Too few racers were ready."); return; }
                        Enter(race, State.Countdown); race.Message = "On the line. Get ready.";
                    }
                    break;
                }
                case State.Countdown:
                {
                    // During the countdown nobody is withdrawn. Leaving the helm only clears
                    // Ready.
                    foreach (Racer rc in race.Racers)
                    {
                        ZDO zdo;
                        if (BoatProblem(rc, out zdo) != null) { rc.Ready = false; continue; }
                        rc.Ready = true;
                        // Drifting beyond 1.6 times the start radius, which is 112 m at the
                        // default 70, costs FalseStartPenalty once and is announced.
                        if (!rc.FalseStart && Utils.DistanceXZ(zdo.GetPosition(), race.Course.Points[0])
                            > (SailRaceCatalog.StartRadius?.Value ?? 70f) * 1.6f)
                        {
                            float falsePenalty = SailRaceCatalog.FalseStartPenalty?.Value ?? 10f;
                            rc.FalseStart = true;
                            rc.Penalty += falsePenalty;
                            Announce(race, rc.Name + " jumped the start: +" + falsePenalty.ToString("0") + " s.");
                        }
                    }
                    float count = TestCountdown >= 0f ? TestCountdown : (SailRaceCatalog.CountdownSeconds?.Value ?? 10f);
                    // When the countdown runs out the race starts. LastHelm is reset to the start
                    // signal, so the grace timers begin there.
                    if (now - race.StateAt >= count)
                    {
                        race.StartTime = now;
                        foreach (Racer r in race.Racers) r.LastHelm = now;
                        Enter(race, State.Racing);
                        race.Message = "Go!";
                        Note("race " + race.Id + " started with " + race.Racers.Count + " racers, pot " + race.Pot + "c");
                    }
                    break;
                }
                case State.Racing:
                    UpdateRacing(race, now);
                    break;
            }
        }

        /// <summary>
        /// Runs every racer through the checks in order: trip home, online, helm, speed, next buoy,
        /// skipped buoys. It then decides whether the race is over.
        /// </summary>
        static void UpdateRacing(Race race, float now)
        {
            int maxBuoy = race.Course.Buoys;
            float radius = SailRaceCatalog.BuoyRadius?.Value ?? 30f;
            foreach (Racer rc in race.Racers)
            {
                // Finished or out: sent home once the delay has run.
                if (rc.ReturnAt >= 0f && !rc.Returned && now >= rc.ReturnAt) ReturnRacer(rc);
                if (!rc.Active) continue;

                float grace = SailRaceCatalog.HelmGrace?.Value ?? 15f;
                long peer = PetServer.PeerOfName(rc.Name);
                // The offline grace is the shorter of HelmGrace and 8 s, so it is 8 s at the
                // default 15.
                if (peer == 0)
                {
                    // Offline: only a short grace for a dropped connection.
                    if (now - rc.LastHelm > Math.Min(grace, OfflineGrace))
                        OutOf(race, rc, "left the game", rc.Name + " left the game and is out.");
                    continue;
                }

                ZDO zdo;
                string helm = BoatProblem(rc, out zdo);
                if (helm != null)
                {
                    // Left the seat: out after the grace, unless sitting back down
                    // before then.
                    if (now - rc.LastHelm > grace) OutOf(race, rc, helm == "boat lost" ? helm : "left the helm",
                        rc.Name + " is out: " + (helm == "boat lost" ? helm : "left the helm") + ".");
                    continue;
                }
                // Seen at the helm, which restarts the grace.
                rc.LastHelm = now;

                Vector3 pos = zdo.GetPosition();
                // A boat that moved faster than any boat can has been moved by
                // other means: disqualified.
                if (rc.LastSample >= 0f && now > rc.LastSample + 0.01f)
                {
                    float speed = Utils.DistanceXZ(pos, rc.LastPos) / (now - rc.LastSample);
                    if (speed > (SailRaceCatalog.SpeedCap?.Value ?? 60f) && !TestNoSpeedCheck)
                    {
                        OutOf(race, rc, "disqualified: the boat jumped",
                            rc.Name + " is disqualified: the boat jumped " + Utils.DistanceXZ(pos, rc.LastPos).ToString("0") + " m.");
                        Note("race " + race.Id + ": " + rc.Name + " DQ, " + speed.ToString("0") + " m/s");
                        continue;
                    }
                }
                rc.LastPos = pos; rc.LastSample = now;

                // Within BuoyRadius (30 m by default) of the next buoy, measured in the horizontal
                // plane, the split is recorded and the target moves on.
                if (Utils.DistanceXZ(pos, race.Course.Points[rc.Next]) <= radius)
                {
                    rc.Splits.Add(now - race.StartTime);
                    rc.Next++;
                    // Passing the last buoy finishes the race. With 4 buoys, reaching Points[4]
                    // makes Next 5, which is past 4.
                    if (rc.Next > maxBuoy)
                    {
                        rc.RawTime = now - race.StartTime;
                        rc.ReturnAt = now + ReturnDelay;        // taken back home
                        if (race.FirstFinish < 0f) race.FirstFinish = now;
                        Note("race " + race.Id + ": " + rc.Name + " finished in " + rc.RawTime.ToString("0.0") + " s (+" + rc.Penalty.ToString("0") + " s)");
                        Reply(PetServer.PeerOfName(rc.Name), "note", p => p.Write("You finished in " + Clock(rc.Adjusted) + ". Waiting for the others."));
                        continue;
                    }
                }
                // Skipped markers, a penalty once for each.
                for (int i = rc.Next + 1; i <= maxBuoy; i++)
                {
                    if (!rc.Skipped.Contains(i) && Utils.DistanceXZ(pos, race.Course.Points[i]) <= radius * 0.8f)
                    {
                        float skipPenalty = SailRaceCatalog.SkipPenalty?.Value ?? 15f;
                        rc.Skipped.Add(i);
                        rc.Penalty += skipPenalty;
                        Announce(race, rc.Name + " skipped a buoy: +" + skipPenalty.ToString("0") + " s.");
                    }
                }
            }

            // Computed after this pass, so racers marked out or finished just now count.
            bool allOut = race.Racers.All(r => !r.Active);

            // Wait for the straggler a little after the first finish, but not forever.
            if (!allOut && race.FirstFinish >= 0f && now - race.FirstFinish > (SailRaceCatalog.FinishGrace?.Value ?? 90f))
            {
                foreach (Racer rc in race.Racers.Where(r => r.Active)) OutOf(race, rc, "didn't finish in time", null);
                allOut = true;
            }
            // Separately, the course's own time limit ends the race for everyone still active.
            if (!allOut && now - race.StartTime > race.Course.Def.timeLimit)
            {
                foreach (Racer rc in race.Racers.Where(r => r.Active)) OutOf(race, rc, "out of time", null);
                allOut = true;
            }

            if (allOut) Conclude(race);
        }

        /// <summary>
        /// Formats seconds as minutes:seconds.tenths, truncating the tenths. For example, 83.456 s
        /// becomes 83456 ms, which reads "1:23.4".
        /// </summary>
        public static string Clock(float seconds)
        {
            int total = Mathf.RoundToInt(seconds * 1000f);
            return string.Format("{0}:{1:00}.{2}", total / 60000, (total / 1000) % 60, (total % 1000) / 100);
        }

        // ------------------------------------------------------------------ end

        // Cancelled. Stakes go back, and anyone who was sent to the line goes home.
        static void Cancel(Race race, string why)
        {
            // Refunds every racer, and sends back anyone sent to the line. The racers stay in the
            // list so each one gets an end message.
            foreach (Racer rc in race.Racers.ToList())
            {
                Refund(race, rc, "The race was cancelled: your stake is back.");
                if (rc.Teleported) ReturnRacer(rc);
            }
            race.Outcome = "cancelled: " + why;
            Note("race " + race.Id + " cancelled: " + why);
            foreach (Racer rc in race.Racers)
                EndMessage(rc, race, 0, 0, false, "The race was cancelled. " + why + (race.Stake > 0 ? " Your stake is back." : ""));
            Retire(race);
        }

        // Keeps the race a little while after it is done, so the menu can show how
        // it went and who was paid.
        static void Retire(Race race)
        {
            // Marks the race Done so Tick drops it from Races. Recent keeps only the last 10
            // races.
            race.State = State.Done;
            Recent.Add(race);
            if (Recent.Count > 10) Recent.RemoveAt(0);
        }

        /// <summary>
        /// Sorts finishers by adjusted time, with raw time breaking ties, and numbers their places.
        /// It then works out payouts, records them as owed, updates records and stats, messages
        /// everyone and sends them home.
        /// </summary>
        static void Conclude(Race race)
        {
            List<Racer> finishers = race.Racers.Where(r => r.Finished).OrderBy(r => r.Adjusted).ThenBy(r => r.RawTime).ToList();
            for (int i = 0; i < finishers.Count; i++) finishers[i].Place = i + 1;

            // Payout. The pot goes to the winner minus the house cut.
            long pot = race.Pot;
            // Payouts by racer name. They are only written to Owed and delivered below.
            var payout = new Dictionary<string, long>();
            string outcome;
            // When nobody finished, every stake goes back to its racer in full.
            if (finishers.Count == 0)
            {
                // Nobody finished: stakes go back.
                foreach (Racer r in race.Racers) payout[r.Name] = r.Stake;
                outcome = "nobody finished: stakes paid back";
            }
            else
            {
                // The house cut is floor(pot × HouseCut, clamped to 0..1), taken only with two or
                // more racers. For example, 3 × 50c = 150c at 5% is 7c, leaving k = 143c.
                long cut = race.Racers.Count >= 2 ? (long)Math.Floor(pot * Mathf.Clamp01(SailRaceCatalog.HouseCut?.Value ?? 0.05f)) : 0L;
                long k = pot - cut;
                long secondBack = 0;
                // With SecondRefund on, at least 4 racers (by default) and at least two finishers,
                // second place gets their own stake back, capped at k. For example, 4 × 100c =
                // 400c, cut 20c, k 380c: second gets 100c and the winner 280c.
                if ((SailRaceCatalog.SecondRefund?.Value ?? true) && race.Racers.Count >= (SailRaceCatalog.SecondRefundMinRacers?.Value ?? 4) && finishers.Count >= 2)
                {
                    secondBack = Math.Min(finishers[1].Stake, k);
                    if (secondBack > 0) payout[finishers[1].Name] = secondBack;
                }
                if (k - secondBack > 0)
                {
                    long x;
                    payout[finishers[0].Name] = (payout.TryGetValue(finishers[0].Name, out x) ? x : 0) + (k - secondBack);
                }
                outcome = finishers[0].Name + " won " + (k - secondBack) + "c of a " + pot + "c pot (house " + cut + "c"
                    + (secondBack > 0 ? ", second place gets " + secondBack + "c back" : "") + ")";
            }
            // Outcome and Payouts are kept on the race for the menu and the control room.
            race.Outcome = outcome;
            race.Payouts = string.Join(", ", payout.Select(kv => kv.Key + " " + kv.Value + "c").ToArray());
            Note("race " + race.Id + " paid: " + outcome);

            // Out of held stakes (so a restart part-way through can't pay twice)
            // and into the saved debt. Nothing is added to anyone's coin here.
            _store.Held.RemoveAll(h => h.Race == race.Id);
            // Every payout is added as owed, and a single Save below writes it together with the
            // cleared held stakes.
            foreach (KeyValuePair<string, long> kv in payout) AddOwed(kv.Key, kv.Value);

            foreach (Racer rc in finishers) RecordTime(race, rc);
            // Wins count only in races with two or more racers, though every racer's race count
            // goes up.
            bool counted = race.Racers.Count >= 2;
            foreach (Racer rc in race.Racers)
            {
                Stat s = StatOf(rc.Name);
                s.Races++;
                if (counted && rc.Place == 1) s.Wins++;
            }
            Save();

            // Each racer gets an end message and delivery is tried; anyone offline keeps their
            // copper owed.
            foreach (Racer rc in race.Racers)
            {
                long won;
                payout.TryGetValue(rc.Name, out won);
                string text = rc.Finished
                    ? "You finished " + Ordinal(rc.Place) + " of " + race.Racers.Count + " in " + Clock(rc.Adjusted) + "."
                    : "You didn't finish: " + (rc.Out ?? "out of time") + ".";
                if (finishers.Count == 0) text += " Nobody finished: stakes are back.";
                else if (won > 0) text += " You win " + Economy.Format(won, false) + ".";
                EndMessage(rc, race, rc.Place, won, counted && rc.Place == 1, text);
                // Delivery waits for the character to be seen: they may be away now.
                Deliver(rc.Name, won > 0 ? "Sailing race winnings." : "Sailing race: stake back.");
                // Back to where they were taken from.
                ReturnRacer(rc);
            }
            Retire(race);
        }

        /// <summary>
        /// Places 1 to 3 are spelled out; other places get "th".
        /// </summary>
        static string Ordinal(int n) { switch (n) { case 1: return "1st"; case 2: return "2nd"; case 3: return "3rd"; default: return n + "th"; } }

        /// <summary>
        /// Returns the stored stats for the lowercased name, creating an empty entry on first use.
        /// </summary>
        static Stat StatOf(string name)
        {
            string key = name.ToLowerInvariant();
            Stat s;
            if (!_store.Stats.TryGetValue(key, out s)) _store.Stats[key] = s = new Stat();
            return s;
        }

        /// <summary>
        /// Keeps one entry per name per course, updated only when the new adjusted time is faster.
        /// The list is sorted fastest first and trimmed to 10.
        /// </summary>
        static void RecordTime(Race race, Racer rc)
        {
            string course = race.Course.Def.id;
            List<BestTime> list;
            if (!_store.Best.TryGetValue(course, out list)) _store.Best[course] = list = new List<BestTime>();
            // Stored in milliseconds, so 125.4 s becomes 125400.
            int ms = Mathf.RoundToInt(rc.Adjusted * 1000f);
            BestTime mine = list.FirstOrDefault(b => Same(b.Name, rc.Name));
            if (mine == null) list.Add(new BestTime { Name = rc.Name, Ms = ms, At = DateTime.UtcNow.ToString("yyyy-MM-dd") });
            else if (ms < mine.Ms) { mine.Ms = ms; mine.At = DateTime.UtcNow.ToString("yyyy-MM-dd"); }
            list.Sort((a, b) => a.Ms.CompareTo(b.Ms));
            if (list.Count > 10) list.RemoveRange(10, list.Count - 10);
        }

        // --------------------------------------------------------------- packets

        static void Reply(long peer, string op, Action<ZPackage> body)
        {
            // Does nothing for peer 0 or without a routed-RPC instance. Callers rely on this for
            // racers who are offline.
            if (peer == 0 || ZRoutedRpc.instance == null) return;
            ZPackage p = new ZPackage();
            p.Write(op);
            if (body != null) body(p);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, p);
        }

        /// <summary>
        /// Answers a request by its id, with a success flag and text.
        /// </summary>
        static void Result(long peer, int id, bool ok, string message)
        {
            Reply(peer, "result", p => { p.Write(id); p.Write(ok); p.Write(message ?? ""); });
        }

        /// <summary>
        /// Sends the final "end" packet, with the course, place, racer count, pot, winnings, winner
        /// flag, time in ms (or -1) and text.
        /// </summary>
        static void EndMessage(Racer rc, Race race, int place, long won, bool winner, string text)
        {
            long peer = PetServer.PeerOfName(rc.Name);
            Reply(peer, "end", p =>
            {
                p.Write(race.Course.Def.id); p.Write(place); p.Write(race.Racers.Count);
                p.Write(race.Pot); p.Write(won); p.Write(winner);
                p.Write(rc.Finished ? Mathf.RoundToInt(rc.Adjusted * 1000f) : -1);
                p.Write(text);
            });
            // Close the race on their menu.
            Reply(peer, "race", p => p.Write(0));
        }

        /// <summary>
        /// Seconds left in the lobby, gather and countdown states. During racing it returns the
        /// time elapsed since the start instead.
        /// </summary>
        static float Remaining(Race r)
        {
            float now = Time.time;
            switch (r.State)
            {
                case State.Lobby: return (SailRaceCatalog.LobbyMinutes?.Value ?? 10f) * 60f - (now - r.Created);
                case State.Gather: return (TestGather >= 0f ? TestGather : (SailRaceCatalog.GatherSeconds?.Value ?? 120f)) - (now - r.StateAt);
                case State.Countdown: return (TestCountdown >= 0 ? TestCountdown : (SailRaceCatalog.CountdownSeconds?.Value ?? 10f)) - (now - r.StateAt);
                case State.Racing: return now - r.StartTime;
                default: return 0f;
            }
        }

        // Sends the race to every racer in it.
        static void Broadcast(Race race)
        {
            // Pushes each racer's own view of the race to them; offline racers are skipped by
            // Reply.
            foreach (Racer m in race.Racers) SendRace(PetServer.PeerOfName(m.Name), m.Name);
        }

        /// <summary>
        /// Sends the racer's live race, or an empty race (id 0) if they are in none. Each racer's
        /// status is 4 if out, 3 if finished, 2 while racing, 1 if ready and 0 otherwise.
        /// </summary>
        static void SendRace(long peer, string name)
        {
            if (peer == 0) return;
            Race race = RaceOf(name);
            if (race == null) { Reply(peer, "race", p => p.Write(0)); return; }
            Reply(peer, "race", p =>
            {
                p.Write(race.Id); p.Write(race.Course.Def.id); p.Write(race.Course.Def.name);
                p.Write((int)race.State); p.Write(race.Stake); p.Write(race.Pot);
                p.Write(Remaining(race)); p.Write(race.Opener); p.Write(race.Message ?? "");
                p.Write(race.Course.Def.timeLimit);
                p.Write(race.Course.Points.Count);
                foreach (Vector3 v in race.Course.Points) { p.Write(v.x); p.Write(v.y); p.Write(v.z); }
                p.Write(race.Racers.Count);
                foreach (Racer rc in race.Racers)
                {
                    p.Write(rc.Name);
                    p.Write(rc.Out != null ? 4 : rc.Finished ? 3 : race.State == State.Racing ? 2 : (rc.Ready ? 1 : 0));
                    p.Write(rc.Next);
                    p.Write(rc.Finished ? Mathf.RoundToInt(rc.Adjusted * 1000f) : -1);
                    p.Write(rc.Penalty);
                    p.Write(rc.Out ?? "");
                }
            });
        }

        /// <summary>
        /// Sends every course with its state, buoy count, length and up to five best times,
        /// followed by the races still open in a lobby.
        /// </summary>
        static void SendList(long peer)
        {
            Reply(peer, "list", p =>
            {
                List<Course> all = SailRaceCatalog.All();
                p.Write(all.Count);
                foreach (Course c in all)
                {
                    p.Write(c.Def.id); p.Write(c.Def.name); p.Write(c.Def.zone ?? "");
                    p.Write(c.Ready); p.Write(c.Problem ?? "");
                    p.Write(c.Buoys); p.Write(c.Length);
                    List<BestTime> best;
                    List<BestTime> bl = _store.Best.TryGetValue(c.Def.id, out best) ? best : new List<BestTime>();
                    p.Write(Math.Min(5, bl.Count));
                    foreach (BestTime bt in bl.Take(5)) { p.Write(bt.Name); p.Write(bt.Ms); }
                }
                List<Race> lobbies = Races.Where(r => r.State == State.Lobby).ToList();
                p.Write(lobbies.Count);
                foreach (Race r in lobbies)
                {
                    p.Write(r.Id); p.Write(r.Course.Def.id); p.Write(r.Opener);
                    p.Write(r.Stake); p.Write(r.Racers.Count);
                }
            });
        }

        // A character deleted from the roster.
        public static void ForgetCharacter(string name)
        {
            // Removes the character's stats and best times everywhere. Owed copper, held stakes
            // and saved return points are left untouched.
            if (_store == null) Load();
            string key = (name ?? "").ToLowerInvariant();
            bool changed = _store.Stats.Remove(key);
            foreach (List<BestTime> list in _store.Best.Values)
                changed |= list.RemoveAll(b => Same(b.Name, name)) > 0;
            if (changed) Save();
        }

        // ---------------------------------------------------- control room / tests

        public static object Info()
        {
            // A snapshot for the control room. With no store loaded, empty collections are shown
            // instead.
            return new
            {
                on = Active,
                races = Races.Select(RaceInfo).ToArray(),
                recent = Recent.Select(RaceInfo).ToArray(),
                owed = _store?.Owed ?? new Dictionary<string, long>(),
                held = _store?.Held ?? new List<Held>(),
                away = _store?.Away ?? new Dictionary<string, float[]>(),
                boats = _store?.Boats ?? new List<BoatId>(),
                best = _store?.Best ?? new Dictionary<string, List<BestTime>>(),
                stats = _store?.Stats ?? new Dictionary<string, Stat>(),
                log = Log.ToArray()
            };
        }

        /// <summary>
        /// Flattens one race for the control room, including each racer's boat id, whether that
        /// boat still exists, their home and their splits rounded to tenths.
        /// </summary>
        public static object RaceInfo(Race r)
        {
            return new
            {
                id = r.Id, course = r.Course.Def.id, state = r.State.ToString(),
                stake = r.Stake, pot = r.Pot, opener = r.Opener, message = r.Message,
                outcome = r.Outcome, payouts = r.Payouts,
                racing = r.State == State.Racing ? Time.time - r.StartTime : 0f,
                racers = r.Racers.Select(x => (object)new
                {
                    name = x.Name, stake = x.Stake, ready = x.Ready, next = x.Next, penalty = x.Penalty,
                    falseStart = x.FalseStart, place = x.Place, @out = x.Out,
                    finished = x.Finished, time = x.Finished ? Math.Round(x.Adjusted, 2) : -1.0,
                    boat = x.Boat.IsNone() ? null : x.Boat.UserID + ":" + x.Boat.ID,
                    boatHere = !x.Boat.IsNone() && ZDOMan.instance != null && ZDOMan.instance.GetZDO(x.Boat) != null,
                    teleported = x.Teleported, returned = x.Returned,
                    home = new float[] { x.Home.x, x.Home.y, x.Home.z },
                    splits = x.Splits.Select(s => Math.Round(s, 1)).ToArray()
                }).ToArray()
            };
        }

        /// <summary>
        /// Lists every course with its points rounded to a tenth of a metre.
        /// </summary>
        public static object CoursesInfo()
        {
            return SailRaceCatalog.All().Select(c => (object)new
            {
                id = c.Def.id, name = c.Def.name, zone = c.Def.zone, ready = c.Ready,
                problem = c.Problem, buoys = c.Buoys, length = Math.Round(c.Length, 1),
                timeLimit = c.Def.timeLimit,
                points = c.Points.Select(p => new[] { Math.Round(p.x, 1), Math.Round(p.y, 1), Math.Round(p.z, 1) }).ToArray()
            }).ToArray();
        }

        /// <summary>
        /// True when the id is set and its ZDO can still be found in the world.
        /// </summary>
        public static bool InWorld(ZDOID id) { return !id.IsNone() && ZDOMan.instance != null && ZDOMan.instance.GetZDO(id) != null; }

        // Test seam: ends every running race now; anyone still sailing is out of
        // time.
        public static int TestEndAll()
        {
            // Only races already in the racing state are ended. Each one is concluded with the
            // usual payouts, and the number ended is returned.
            int n = 0;
            foreach (Race race in Races.Where(x => x.State == State.Racing).ToList())
            {
                foreach (Racer rc in race.Racers.Where(x => x.Active)) OutOf(race, rc, "out of time", null);
                Conclude(race);
                n++;
            }
            return n;
        }
    }
}
