/*
 * Runs a timed climbing course on the server and keeps its ground clear. Tick is called
 * repeatedly: it registers the request handler once per routed-RPC instance, loads the progress
 * store on demand, samples every run four times a second and sweeps nearby courses every five
 * seconds. Client requests arrive through RPC_Request: "hello" returns course locations and the
 * player's finished ids, "touch" goes to Touch, and "clear" goes to ClearReported. Runs live only
 * in memory, keyed by peer. First finishes go to a JSON store keyed by lower-cased player name,
 * which every read and write loads lazily before use.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;

namespace ValheimMMO
{
    namespace Puzzles
    {
        /// <summary>
        /// The climbing course on the server: it times runs, checks each banner touch
        /// against where the climber really is, records first finishes per player, and
        /// keeps the course clear of vegetation and of pieces built inside it.
        /// </summary>
        public static class PuzzleServer
        {
            /// <summary>
            /// Name of the routed RPC that clients call; answers go back under ReplyRpc, each
            /// starting with a kind string written by Reply.
            /// </summary>
            public const string ReqRpc = "ValheimMMO_Puzzles";
            public const string ReplyRpc = "ValheimMMO_PuzzlesReply";

            private const float TreeReach = 5f;
            /// <summary>
            /// Used twice: as the horizontal reach of a tree crown per unit of scale when sweeping,
            /// and as the largest allowed rise in metres per second when sampling runs.
            /// </summary>
            private const float CrownReach = 12f;
            /// <summary>
            /// A reported object may be this many metres beyond the course radius and still be
            /// cleared; a sweep uses its own 36 m ring instead.
            /// </summary>
            private const float ReportReach = 30f;

            private static string FilePath => Path.Combine(Paths.ConfigPath, "ValheimMMO", "puzzle_progress.json");

            /// <summary>
            /// Null until first loaded, and set back to null by Tick once the network object is
            /// gone, so a new session reads the file again.
            /// </summary>
            private static Store _store;
            /// <summary>
            /// At most one run per peer; starting again at index 0 replaces any run that peer
            /// already has.
            /// </summary>
            private static readonly Dictionary<long, Run> Runs = new Dictionary<long, Run>();
            /// <summary>
            /// Course id to the Time.time before which that course is not swept again; emptied
            /// whenever the catalog generation changes.
            /// </summary>
            private static readonly Dictionary<string, float> NextClear = new Dictionary<string, float>();
            /// <summary>
            /// The RPC instance the handler was registered on; a different instance means a new
            /// session, so registration is repeated and old runs are dropped.
            /// </summary>
            private static ZRoutedRpc _registeredOn;
            private static float _nextSample, _nextScan;
            /// <summary>
            /// Last catalog generation seen by Upkeep.
            /// </summary>
            private static int _seenGeneration;

            /// <summary>Drops the speed checks; tests only.</summary>
            public static bool TestRelax;
            /// <summary>
            /// Running totals of vegetation cleared and pieces taken down; nothing in this class
            /// resets them.
            /// </summary>
            public static int Cleared, Removed;

            /// <summary>
            /// Serialized whole to FilePath; the outer keys are lower-cased names, so differently
            /// cased spellings of a name share one entry.
            /// </summary>
            public class Store
            {
                /// <summary>
                /// Done, per player, as the puzzle id and the instant of the first finish.
                /// </summary>
                public Dictionary<string, Dictionary<string, long>> Done =
                    new Dictionary<string, Dictionary<string, long>>();  // player -> puzzle id -> unix time
            }

            /// <summary>
            /// A run in progress: whose it is, which course, the next stop, and when it
            /// started and last reached a stop, all on the server's clock.
            /// </summary>
            public class Run
            {
                /// <summary>
                /// Routed peer id; replies for the run, such as "reset", are sent to it.
                /// </summary>
                public long Peer;
                public string Name;
                public string Puzzle;
                /// <summary>
                /// Index of the stop the next touch must carry; starts at 1 because index 0 begins
                /// the run, and each accepted touch adds one.
                /// </summary>
                public int Next = 1;
                public float StartedAt, LastStopAt;
                /// <summary>Time added to the run's age, in seconds.</summary>
                public float AgeBonus;

                /// <summary>Where the climber has just been, with the time of each sample.</summary>
                public readonly List<KeyValuePair<float, Vector3>> Samples = new List<KeyValuePair<float, Vector3>>();
            }

            /// <summary>
            /// True only on the server with the catalog switched on; a client or a disabled course
            /// does nothing here.
            /// </summary>
            public static bool Active => PuzzleCatalog.On && ZNet.instance != null && ZNet.instance.IsServer();

            public static void Tick()
            {
                // Without a network object the session is over, so state is dropped and
                // registration is forgotten, to be redone in the next session.
                if (ZNet.instance == null) { _registeredOn = null; _store = null; Runs.Clear(); return; }
                if (!Active || ZRoutedRpc.instance == null) return;
                if (_registeredOn != ZRoutedRpc.instance)
                {
                    _registeredOn = ZRoutedRpc.instance;
                    _registeredOn.Register<ZPackage>(ReqRpc, RPC_Request);
                    // Runs from the previous RPC instance belong to peers that no longer exist.
                    Runs.Clear();
                }
                if (_store == null) Load();
                PuzzleWorld.Step();
                // Four samples a second; SampleRuns keeps 1.3 s of them, so five or six are in the
                // window.
                if (Time.time >= _nextSample) { _nextSample = Time.time + 0.25f; SampleRuns(); }
                if (Time.time >= _nextScan)
                {
                    _nextScan = Time.time + 5f;
                    Upkeep();
                }
            }

            /// <summary>
            /// If reading throws, the unreadable file is copied beside itself with ".bad" appended
            /// and an empty store is used, so the next Save overwrites the original.
            /// </summary>
            private static void Load()
            {
                try
                {
                    _store = Core.AtomicFile.Load(FilePath, "PuzzleServer", s => JsonConvert.DeserializeObject<Store>(s)) ?? new Store();
                }
                catch (Exception ex) { Plugin.Log.LogError("Puzzles: could not read " + FilePath + ": " + ex.Message); try { File.Copy(FilePath, FilePath + ".bad", true); } catch (Exception) { /* nothing to keep */ } _store = new Store(); }
            }

            /// <summary>
            /// Writes the whole store each time; the write is handed to a background writer rather
            /// than done inline.
            /// </summary>
            private static void Save() { Core.BackgroundWrite.Text(FilePath, JsonConvert.SerializeObject(_store, Formatting.Indented), "Puzzles"); }

            /// <summary>
            /// Returns a fresh set, so callers may change it freely; a null or unknown name yields
            /// an empty set.
            /// </summary>
            public static HashSet<string> DoneOf(string name)
            {
                if (_store == null) Load();
                return name != null && _store.Done.TryGetValue(name.ToLowerInvariant(), out var done)
                    ? new HashSet<string>(done.Keys) : new HashSet<string>();
            }

            /// <summary>
            /// Copies the id-to-time map for one player; same lookup rules as DoneOf.
            /// </summary>
            public static Dictionary<string, long> ExportOf(string name)
            {
                if (_store == null) Load();
                return name != null && _store.Done.TryGetValue(name.ToLowerInvariant(), out var done)
                    ? new Dictionary<string, long>(done) : new Dictionary<string, long>();
            }

            /// <summary>
            /// Without merge, the player's entry is replaced by an empty map and then filled. With
            /// merge, the earlier time wins for each id: with 100 stored, an import of 90 gives 90
            /// and an import of 120 keeps 100. An empty name or a null map leaves the store
            /// untouched.
            /// </summary>
            public static void ImportOf(string name, Dictionary<string, long> done, bool merge)
            {
                if (string.IsNullOrEmpty(name) || done == null) return;
                if (_store == null) Load();
                string key = name.ToLowerInvariant();
                if (!merge || !_store.Done.TryGetValue(key, out var mine)) _store.Done[key] = mine = new Dictionary<string, long>();
                foreach (var kv in done)
                    if (!mine.TryGetValue(kv.Key, out var have) || kv.Value < have) mine[kv.Key] = kv.Value;
                Save();
            }

            /// <summary>
            /// Saves only when an entry was actually removed.
            /// </summary>
            public static void ForgetDone(string name)
            {
                if (_store == null) Load();
                if (name != null && _store.Done.Remove(name.ToLowerInvariant())) Save();
            }

            private static string NameOf(long peer) => Pets.PetServer.NameOfPeer(peer);

            /// <summary>Where a peer is: its character, or its reference position.</summary>
            private static bool PosOf(long peer, out Vector3 pos)
            {
                // A listen server's own player is read from its transform; other peers use their
                // character's ZDO, or the peer's reference position when no character ZDO is
                // found.
                pos = Vector3.zero;
                if (peer == ZNet.GetUID() && Player.m_localPlayer != null) { pos = Player.m_localPlayer.transform.position; return true; }
                var p = ZNet.instance.GetPeer(peer);
                if (p == null) return false;
                var z = p.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(p.m_characterID);
                pos = z != null ? z.GetPosition() : p.GetRefPos();
                return true;
            }

            private static void RPC_Request(long sender, ZPackage pkg)
            {
                if (!Active) return;
                if (_store == null) Load();
                string kind = pkg.ReadString();
                // Locations are sent before the name check, so a peer without a resolved name
                // still receives them on "hello".
                if (kind == "hello" && PuzzleWorld.Locations != null)
                    Reply(sender, "locs", p =>
                    {
                        var locs = PuzzleWorld.Locations;
                        p.Write(locs.Count);
                        foreach (var l in locs) { p.Write(l.x); p.Write(l.y); p.Write(l.z); }
                    });
                string name = NameOf(sender);
                // Everything below needs a player name, because progress and runs are keyed by it.
                if (string.IsNullOrEmpty(name)) return;

                if (kind == "hello")
                {
                    Reply(sender, "mine", p => p.Write(string.Join(",", DoneOf(name).ToArray())));
                }
                else if (kind == "touch")
                {
                    string id = pkg.ReadString();
                    int index = pkg.ReadInt();
                    Touch(sender, name, id, index, out string msg, out bool ok, out bool finished, out bool first);
                    // The reply echoes id and index so the client can match it to its touch; a
                    // null message is sent as an empty string.
                    Reply(sender, "touch", p => { p.Write(id); p.Write(index); p.Write(ok); p.Write(msg ?? ""); p.Write(finished); p.Write(first); });
                }
                else if (kind == "clear")
                {
                    string id = pkg.ReadString();
                    // The count is clamped to 0 to 32 before that many object ids are read.
                    int n = Mathf.Clamp(pkg.ReadInt(), 0, 32);
                    var ids = new List<ZDOID>(n);
                    for (int i = 0; i < n; i++) ids.Add(pkg.ReadZDOID());
                    ClearReported(PuzzleWorld.Get(id), ids);
                }
            }

            /// <summary>
            /// One touch of a platform. Index 0 starts the climb; each of the rest must be
            /// the next in order. Reaching the cache ends the run, and the first finish is
            /// recorded.
            /// </summary>
            public static void Touch(long peer, string name, string id, int index, out string msg, out bool ok, out bool finished, out bool first)
            {
                // Every out value starts as a refusal; only the paths below set ok.
                msg = null; ok = false; finished = false; first = false;
                var placed = PuzzleWorld.Get(id);
                var problem = TouchProblem(peer, name, placed, index, out Run run, out Vector3 at);
                // A refusal may already have dropped the run inside TouchProblem, for example on a
                // timeout or a too-quick leg.
                if (problem != null) { msg = problem; Note(name, $"refused {id} #{index}: {problem}"); return; }
                float now = Time.time;
                if (index == 0)
                {
                    // A start always builds a fresh run, discarding any earlier one for this peer,
                    // and seeds the samples with the checked position.
                    run = new Run { Peer = peer, Name = name, Puzzle = id, Next = 1, StartedAt = now, LastStopAt = now };
                    run.Samples.Add(new KeyValuePair<float, Vector3>(now, at));
                    Runs[peer] = run; ok = true;
                    msg = placed.Def.name + ": the climb begins. Touch each banner on the way up.";
                    Note(name, "started " + id);
                    return;
                }
                // TouchProblem has already required index to equal run.Next, so this moves the run
                // to the following stop.
                run.Next++; run.LastStopAt = now;
                ok = true;
                // Stops run from 0, the start, to Stops.Count - 1, the cache; with five stops,
                // touches 1 to 3 are checkpoints and touch 4 ends the run.
                if (index < placed.Stops.Count - 1)
                {
                    msg = $"Checkpoint {index}/{placed.Checkpoints.Count}.";
                    Note(name, $"checkpoint {index} of {id}");
                    return;
                }
                // The cache: the run ends.
                finished = true; Runs.Remove(peer);
                if (_store == null) Load();
                string key = name.ToLowerInvariant();
                if (!_store.Done.TryGetValue(key, out var mine)) _store.Done[key] = mine = new Dictionary<string, long>();
                // A repeat finish still ends the run but records nothing, so the stored time stays
                // that of the first finish.
                first = !mine.ContainsKey(id);
                if (first)
                {
                    // Seconds since the Unix epoch in UTC; the journal entry is written only on
                    // this first finish.
                    mine[id] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); Save();
                    ValheimMMO.Server.JournalServer.Record(name, "puzzle", id, placed.Def.name, placed.Anchor, placed.Def.zone);
                }
                msg = first ? placed.Def.name + ": you reached the top!" : placed.Def.name + ": the cache is empty, you emptied it before.";
                Note(name, $"finished {id} (first {first}, {now - run.StartedAt:0} s)");
            }

            /// <summary>
            /// Why a touch is refused, or null. <paramref name="run"/> and
            /// <paramref name="pos"/> are what the caller acts on when there is no problem.
            /// </summary>
            private static string TouchProblem(long peer, string name, Placed placed, int index, out Run run, out Vector3 pos)
            {
                // Checks run in order: the course exists and is built, the player is on foot, is
                // visible, and is on the stop. Past index 0 they also check the run, its order,
                // its time and the leg speed.
                run = null; pos = Vector3.zero;
                if (placed == null) return "There is no such climb.";
                if (!placed.Ok) return "This climb is not built in this world.";
                if (ValheimMMO.Mounts.MountServer.HasMountOut(name)) return "Climbs are for those on foot: dismiss your mount.";
                if (!PosOf(peer, out pos)) return "The server cannot see you.";
                var stop = placed.Stop(index);
                if (stop == null) return "There is no such stop.";
                // TouchSlack is the allowance handed to the stop's own check.
                if (!stop.Holds(pos, PuzzleCatalog.TouchSlack.Value)) return index == 0 ? "Stand on the starting platform." : "You are not on that platform.";
                // A start needs no run, so these checks are enough for it.
                if (index == 0) return null;
                if (!Runs.TryGetValue(peer, out run) || run.Puzzle != placed.Def.id) return "Start at the first banner.";
                // A touch behind the run is a repeat; a touch ahead names what is due, the cache
                // when Next is the last index, otherwise that checkpoint.
                if (run.Next != index) return run.Next > index ? "You have been there already." : "Not yet: " + (run.Next == placed.Stops.Count - 1 ? "the cache is next" : "the next banner is checkpoint " + run.Next) + ".";
                // Age counts the AgeBonus, so a run with 20 s of bonus and 50 s on the clock
                // reaches a 60 s limit.
                if (Time.time - run.StartedAt + run.AgeBonus > placed.Def.timeLimit) { Runs.Remove(peer); return "Time ran out: start again at the first banner."; }
                // A leg takes at least the configured minimum, or the distance at one and a
                // half times the speed limit, whichever is longer.
                if (!TestRelax)
                {
                    float dist = Vector3.Distance(placed.Stop(index - 1).Stand, stop.Stand);
                    // For example, with SpeedLimit 8 and stands 24 m apart, 24 / 12 = 2 s, so
                    // under a 1 s minimum the leg must take at least 2 s.
                    float leg = Mathf.Max(PuzzleCatalog.MinLegSeconds.Value, dist / (PuzzleCatalog.SpeedLimit.Value * 1.5f));
                    if (Time.time - run.LastStopAt < leg)
                    {
                        // A leg that is too quick ends the run, not just this touch.
                        Runs.Remove(peer);
                        return "That was too quick: start again at the first banner.";
                    }
                }
                return null;
            }

            /// <summary>
            /// Samples every run's position: a climber who leaves the course, runs out of
            /// time, mounts up, or moves too fast across or up over the last moments loses
            /// the run.
            /// </summary>
            private static void SampleRuns()
            {
                // Iterates over a copy of the keys because ended runs are removed inside the loop.
                if (Runs.Count == 0) return;
                foreach (long peer in Runs.Keys.ToList())
                {
                    var run = Runs[peer];
                    var placed = PuzzleWorld.Get(run.Puzzle);
                    string end = null;
                    // A missing course or an unseen peer ends the run silently: no reset is sent.
                    if (placed == null || !PosOf(peer, out var pos)) end = "left the game";
                    else
                    {
                        float now = Time.time;
                        run.Samples.Add(new KeyValuePair<float, Vector3>(now, pos));
                        // Keeps only samples from the last 1.3 s, so the speed checks look at
                        // recent motion alone.
                        run.Samples.RemoveAll(s => now - s.Key > 1.3f);
                        if (!placed.Near(pos, 6f)) end = "You left the course: the run is over.";
                        else if (now - run.StartedAt + run.AgeBonus > placed.Def.timeLimit) end = "Time ran out: start again at the first banner.";
                        else if (ValheimMMO.Mounts.MountServer.HasMountOut(run.Name)) end = "Climbs are for those on foot: the run is over.";
                        else if (!TestRelax && run.Samples.Count >= 2)
                        {
                            var oldest = run.Samples.First();
                            var newest = run.Samples.Last();
                            float span = newest.Key - oldest.Key;
                            // Needs at least 0.7 s between oldest and newest sample, so one
                            // jittery pair cannot end a run.
                            if (span >= 0.7f)
                            {
                                // Horizontal speed over the window: from (0,0,0) at t=10 to
                                // (9,0,0) at t=11 is 9 m/s, which ends the run if SpeedLimit is 8.
                                float speed = Utils.DistanceXZ(oldest.Value, newest.Value) / span;
                                // Upward speed only; falling gives a negative rise and never trips
                                // this check. A 13 m climb in 1 s exceeds the 12 limit.
                                float rise = (newest.Value.y - oldest.Value.y) / span;
                                if (speed > PuzzleCatalog.SpeedLimit.Value)
                                    end = $"Too fast to be climbing ({speed:0} m/s): the run is over.";
                                else if (rise > CrownReach)
                                    end = $"Too fast a rise ({rise:0} m/s): the run is over.";
                            }
                        }
                    }
                    if (end != null)
                    {
                        Runs.Remove(peer);
                        Note(run.Name, "run of " + run.Puzzle + " ended: " + end);
                        // The "left the game" ending, the only one starting with "left", sends no
                        // reset; every other ending tells the client which course was reset and
                        // why.
                        if (placed != null && !end.StartsWith("left", StringComparison.Ordinal))
                            Reply(peer, "reset", p => { p.Write(run.Puzzle); p.Write(end); });
                    }
                }
            }

            /// <summary>
            /// Adds time to the first run whose player name matches regardless of case, bringing
            /// its time limit nearer; returns false when that player has no run.
            /// </summary>
            public static bool AgeRun(string name, float seconds)
            {
                foreach (var r in Runs.Values)
                    if (string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)) { r.AgeBonus += seconds; return true; }
                return false;
            }

            /// <summary>
            /// Whether the course is on, whether the tests' relaxation is set, the counts, the
            /// runs in progress, the finishes, and the recent log. Read-only.
            /// </summary>
            public static object State()
            {
                // Values are copied into locals so the anonymous object gets these property names.
                bool on = Active, relax = TestRelax;
                int cleared = Cleared, removed = Removed;
                var runs = Runs.Values.Select(r => (object)new
                {
                    name = r.Name, puzzle = r.Puzzle, next = r.Next,
                    elapsed = Time.time - r.StartedAt + r.AgeBonus
                }).ToArray();
                // Null when the store has not been loaded yet; otherwise each player maps to the
                // ids finished, without times.
                var done = _store == null ? null : _store.Done.ToDictionary(kv => kv.Key, kv => (object)kv.Value.Keys.ToArray());
                return new
                {
                    on, relax, cleared, removed, runs, done,
                    log = Log.Skip(Math.Max(0, Log.Count - 40)).ToArray()
                };
            }

            /// <summary>What the tests read back: recent refusals and endings, newest last.</summary>
            public static readonly List<string> Log = new List<string>();
            /// <summary>
            /// Appends to the in-memory log and writes the same line to the plugin log.
            /// </summary>
            private static void Note(string name, string what)
            {
                // The log forgets its old half rather than growing without bound.
                Log.Add(name + ": " + what);
                // At 201 entries the oldest 100 are dropped, leaving 101.
                if (Log.Count > 200) Log.RemoveRange(0, 100);
                Plugin.Log.LogInfo("Puzzles: " + name + " " + what);
            }

            /// <summary>
            /// Packages are the kind string followed by whatever the body writes; nothing is sent
            /// when there is no routed RPC instance.
            /// </summary>
            private static void Reply(long peer, string kind, Action<ZPackage> body)
            {
                if (ZRoutedRpc.instance == null) return;
                var pkg = new ZPackage();
                pkg.Write(kind);
                body?.Invoke(pkg);
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, pkg);
            }

            /// <summary>
            /// Sweeps each built course with a player within 250 metres, at most once every
            /// eight seconds per course.
            /// </summary>
            private static void Upkeep()
            {
                if (ZDOMan.instance == null || ZNetScene.instance == null) return;
                // A new catalog generation forgets every course's next-sweep time, so all nearby
                // courses are swept on this scan.
                if (_seenGeneration != PuzzleCatalog.Generation) { _seenGeneration = PuzzleCatalog.Generation; NextClear.Clear(); }
                // Only ready peers count, by reference position; a listen server's own player is
                // added separately.
                var players = ZNet.instance.GetPeers().Where(p => p.IsReady()).Select(p => p.GetRefPos()).ToList();
                if (Player.m_localPlayer != null) players.Add(Player.m_localPlayer.transform.position);
                foreach (var p in PuzzleWorld.All)
                {
                    if (!p.Ok) continue;
                    if (!players.Any(v => Utils.DistanceXZ(v, p.Anchor) < 250f)) continue;
                    // With scans every 5 s and an 8 s gap, a course swept at t=0 is skipped at 5
                    // and swept again at 10.
                    if (NextClear.TryGetValue(p.Def.id, out float again) && Time.time < again) continue;
                    NextClear[p.Def.id] = Time.time + 8f;
                    Sweep(p);
                }
            }

            /// <summary>
            /// Horizontal distance from a point to the nearest of the course's footprints.
            /// </summary>
            private static float ToPlatforms(Placed p, Vector3 at)
            {
                // Stays float.MaxValue when the course has no elements, which leaves no tree
                // within reach.
                float best = float.MaxValue;
                foreach (var e in p.Elements)
                {
                    // Distance outside an axis-aligned box per axis, 0 when inside on that axis:
                    // at x = MaxX + 3 and z = MinZ − 4 the result is 5.
                    float dx = Mathf.Max(e.MinX - at.x, at.x - e.MaxX, 0f),
                          dz = Mathf.Max(e.MinZ - at.z, at.z - e.MaxZ, 0f);
                    best = Mathf.Min(best, Mathf.Sqrt(dx * dx + dz * dz));
                }
                return best;
            }

            /// <summary>An object's scale: the scalar, else the vector's x, clamped.</summary>
            private static float ScaleOf(ZDO z)
            {
                // A missing or non-positive scalar falls back to the x of the scale vector; a tree
                // at scale 2 reaches 24 m by CrownReach.
                float s = z.GetFloat(ZDOVars.s_scaleScalarHash, 0f);
                return Mathf.Clamp(s > 0f ? s : z.GetVec3(ZDOVars.s_scaleHash, Vector3.one).x, 0.5f, 3f);
            }

            /// <summary>
            /// Cached per prefab hash once worked out.
            /// </summary>
            private static readonly Dictionary<int, bool> Overhangs = new Dictionary<int, bool>();

            /// <summary>Whether a prefab is a tree and so may reach over the platforms.</summary>
            private static bool CanOverhang(int hash)
            {
                // Either test makes a prefab count as a tree: its name, or a TreeBase component.
                if (Overhangs.TryGetValue(hash, out bool v)) return v;
                var pf = ZNetScene.instance.GetPrefab(hash);
                bool canOverhang = IsTreeByName(hash)
                                || (pf != null && pf.GetComponent<TreeBase>() != null);
                Overhangs[hash] = canOverhang;
                return canOverhang;
            }

            public static void Sweep(Placed p)
            {
                // Both shared lists are emptied first, since they are reused from earlier sweeps.
                Found.Clear(); Distant.Clear();
                // Zones to search around the anchor zone: a radius of 40 gives ceil(76 / 64) + 1 =
                // 3.
                int zones = Mathf.CeilToInt((p.Radius + 36f) / 64f) + 1;
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(p.Anchor),
                    new SimulationDistance(zones, zones, false), Found, Distant);
                // Near and distant results are handled alike.
                Found.AddRange(Distant);
                Distant.Clear();
                foreach (var zdo in Found.ToList())
                {
                    if (zdo == null || !zdo.IsValid()) continue;
                    var pos = zdo.GetPosition();
                    float r = Utils.DistanceXZ(pos, p.Anchor);
                    // Anything above 1000 on y is left alone, by both the sweep and reported
                    // clearing.
                    if (pos.y > 1000f) continue;
                    // The outer ring is radius plus 36 m; beyond it nothing is touched.
                    if (r > p.Radius + 36f) continue;
                    // A creator of 0 marks an object as not built by a player; everything else is
                    // treated as built.
                    if (zdo.GetLong(ZDOVars.s_creator, 0L) == 0L)
                    {
                        // Natural foliage: cleared inside the ring, and trees also where they
                        // would reach over a platform.
                        if (PuzzleCatalog.ClearVegetation.Value
                            && (ValheimMMO.World.Builds.VegetationClearing.IsVegetation(zdo.GetPrefab()) || IsTreeByName(zdo.GetPrefab()))
                            && (r <= p.Radius + 5f
                                || CanOverhang(zdo.GetPrefab()) && ToPlatforms(p, pos) <= CrownReach * ScaleOf(zdo)))
                        { ValheimMMO.World.Builds.VegetationClearing.Remove(zdo); Cleared++; }
                    }
                    else if (r <= p.Radius && PieceZdo(zdo) && ValheimMMO.Map.VehicleAccess.KindOf(zdo) == ValheimMMO.Map.VehicleKind.None)
                    {
                        // Ownership is taken before the object is destroyed.
                        zdo.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(zdo);
                        Removed++;
                        Plugin.Log.LogWarning($"Puzzles: took down a piece built inside {p.Def.name} at {pos.x:0},{pos.z:0}");
                    }
                }
                Found.Clear();
            }

            /// <summary>
            /// Clears natural objects a peer reported over the course, re-checked here: the
            /// object must be natural, vegetation or a tree, and within reach of the course.
            /// </summary>
            private static void ClearReported(Placed p, List<ZDOID> ids)
            {
                // Does nothing when the course is missing or unbuilt, or when vegetation clearing
                // is switched off.
                if (p == null || !p.Ok || !PuzzleCatalog.ClearVegetation.Value) return;
                if (ZDOMan.instance == null || ZNetScene.instance == null) return;
                int done = 0;
                foreach (var id in ids)
                {
                    var zdo = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
                    if (zdo == null || !zdo.IsValid()) continue;
                    // Each reported id is checked again on the server: natural, vegetation or
                    // tree, below 1000 on y, and within radius plus ReportReach of the anchor.
                    if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L) continue;
                    if (!ValheimMMO.World.Builds.VegetationClearing.IsVegetation(zdo.GetPrefab()) && !IsTreeByName(zdo.GetPrefab())) continue;
                    var pos = zdo.GetPosition();
                    if (pos.y > 1000f) continue;
                    if (Utils.DistanceXZ(pos, p.Anchor) > p.Radius + ReportReach) continue;
                    ValheimMMO.World.Builds.VegetationClearing.Remove(zdo); Cleared++; done++;
                }
                if (done > 0) Plugin.Log.LogInfo($"Puzzles: cleared {done} natural objects reported above the platforms of {p.Def.name}");
            }

            /// <summary>
            /// A prefab counts as a tree when it is networked, has "tree" in its name regardless of
            /// case, and is not a piece, character, item drop or container. Results are cached per
            /// hash.
            /// </summary>
            public static bool IsTreeByName(int hash)
            {
                if (TreeNames.TryGetValue(hash, out var v)) return v;
                var pf = ZNetScene.instance.GetPrefab(hash);
                bool isTree = pf != null && pf.GetComponent<ZNetView>() != null
                    && pf.name.IndexOf("tree", StringComparison.OrdinalIgnoreCase) >= 0
                    && pf.GetComponent<Piece>() == null && pf.GetComponent<Character>() == null
                    && pf.GetComponent<ItemDrop>() == null && pf.GetComponent<Container>() == null;
                TreeNames[hash] = isTree;
                return isTree;
            }

            private static readonly Dictionary<int, bool> TreeNames = new Dictionary<int, bool>();

            /// <summary>Whether a prefab is a built piece.</summary>
            private static readonly Dictionary<int, bool> IsPiece = new Dictionary<int, bool>();

            /// <summary>
            /// A prefab with a Piece component counts as a built piece; the result is cached per
            /// hash, and an unknown prefab is cached as false.
            /// </summary>
            private static bool PieceZdo(ZDO zdo)
            {
                int hash = zdo.GetPrefab();
                if (IsPiece.TryGetValue(hash, out var v)) return v;
                var pf = ZNetScene.instance.GetPrefab(hash);
                v = pf != null && pf.GetComponent<Piece>() != null;
                IsPiece[hash] = v;
                return v;
            }

            /// <summary>Reused across sweeps; the calls run on the game thread.</summary>
            private static readonly List<ZDO> Found = new List<ZDO>();
            /// <summary>
            /// Holds distant results only until they are added to Found.
            /// </summary>
            private static readonly List<ZDO> Distant = new List<ZDO>();
        }
    }
}
