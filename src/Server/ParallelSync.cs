/*
 * Builds each connected peer's world-object update package on worker threads, then sends the
 * finished packages from the calling thread. Frame runs once per configured interval. It snapshots
 * eligible peers into Jobs on the main thread. It then has Pool.Run call Build for every job index
 * across the calling thread and the worker threads. Finally it applies each job's counters and
 * invokes the ZDOData RPC in job order. Build gathers sector objects into thread-static Scratch
 * lists, filters them with ShouldSend, orders them with Sort and writes them in Serialize. Game
 * internals are reached through reflected field references and a delegate emitted once in Prepare.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Server
{
    /// <summary>
    /// Builds the players' world-state updates on worker threads before they are sent.
    /// It uses Valheim's own peer bookkeeping, and the sector search runs on per-thread scratch lists.
    /// </summary>
    public static class ParallelSync
    {
        /// <summary>
        /// The peer type is nested in ZDOMan and looked up by name. Peers therefore travel as
        /// object, and each field reference below reads one of their fields.
        /// </summary>
        private static readonly Type PeerType = AccessTools.Inner(typeof(ZDOMan), "ZDOPeer");
        private static readonly AccessTools.FieldRef<object, ZNetPeer> NetPeerOf =
            AccessTools.FieldRefAccess<ZNetPeer>(PeerType, "m_peer");
        private static readonly AccessTools.FieldRef<object, HashSet<ZDOID>> ForceSendOf =
            AccessTools.FieldRefAccess<HashSet<ZDOID>>(PeerType, "m_forceSend");
        private static readonly AccessTools.FieldRef<object, HashSet<ZDOID>> InvalidOf =
            AccessTools.FieldRefAccess<HashSet<ZDOID>>(PeerType, "m_invalidSector");
        /// <summary>
        /// Indexed by SectorIndex.Sector in Find and FindDistant; an entry may be null, which both
        /// callers check.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> BySector =
            AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");
        /// <summary>
        /// Portal objects are looked up by sector index and added alongside the near sectors'
        /// objects.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>> Portals =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>>("m_portalObjects");
        /// <summary>
        /// A ref accessor, so Frame can add to the game's counter directly with +=.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, int> ZdosSent =
            AccessTools.FieldRefAccess<ZDOMan, int>("m_zdosSent");
        /// <summary>
        /// Frame rebuilds this list and Build reads it by index. Pool.Run blocks until every index
        /// is done, so the list never changes while workers read it.
        /// </summary>
        private static readonly List<Job> Jobs = new List<Job>();

        // Writes the peer's PeerZDOInfo entry. It is compiled once in Prepare.
        private delegate void SetInfoFn(object peer, ZDOID id, uint data, ushort owner, float time);
        /// <summary>
        /// Stays null until Prepare succeeds; a non-null value is also what stops Prepare from
        /// emitting again.
        /// </summary>
        private static SetInfoFn _setInfo;

        /// <summary>
        /// Set once when Prepare fails; afterwards On short-circuits to false without retrying.
        /// </summary>
        private static bool _broken;
        /// <summary>
        /// Compared with GetPrefab in ShouldSend so that player objects skip distance throttling.
        /// </summary>
        private static int _playerPrefab = "Player".GetStableHashCode();
        /// <summary>
        /// Accumulates frame time in Frame until it reaches the interval.
        /// </summary>
        private static float _timer;
        private static float _now;
        /// <summary>
        /// Set on the main thread in Frame before Pool.Run and only read by workers during the
        /// round. The ranges are kept squared so ShouldSend can compare against sqrMagnitude.
        /// </summary>
        private static float _full2, _far2, _mid, _far, _static, _shedFactor;
        private static ZDOMan _man;

        public static ConfigEntry<int> Threads;

        public static void Bind(ConfigFile config)
        {
            // One core is left for the main thread, capped at six; e.g. 8 processors give 6 and 1
            // processor gives 0, which makes On false.
            int defaultThreads = Mathf.Clamp(Environment.ProcessorCount - 1, 0, 6);
            Threads = ServerConfig.Bind(config, "Performance", "SyncThreads", defaultThreads,
                "Worker threads that build the players' world updates in parallel (dedicated server); " +
                "0 = all on the main thread, one player per frame within [Server] SendBudgetMs");
        }

        /// <summary>
        /// Prepare is checked last, so the IL is emitted only once every other condition holds.
        /// </summary>
        public static bool On =>
            Threads != null && Threads.Value > 0 && !_broken && NetInterest.Ready && Prepare();

        /// <summary>
        /// Emits a method that does peer.m_zdos[id] = new PeerZDOInfo(data, owner, time). Both
        /// types are nested game types that this code cannot name at compile time. The dynamic
        /// method is owned by ZDOMan with visibility checks skipped, so it can reach these members.
        /// Any exception while the members are looked up or the method is built is caught and
        /// disables the parallel path.
        /// </summary>
        private static bool Prepare()
        {
            if (_setInfo != null) return true;
            try
            {
                Type peerInfo = AccessTools.Inner(PeerType, "PeerZDOInfo");
                FieldInfo zdos = AccessTools.Field(PeerType, "m_zdos");
                ConstructorInfo ctor = peerInfo.GetConstructor(new[]
                    { typeof(uint), typeof(ushort), typeof(float) });
                MethodInfo set = zdos.FieldType.GetMethod("set_Item");

                DynamicMethod dm = new DynamicMethod("ValheimMMO_SetPeerZdoInfo", typeof(void),
                    new[] { typeof(object), typeof(ZDOID), typeof(uint), typeof(ushort), typeof(float) },
                    typeof(ZDOMan), true);
                ILGenerator il = dm.GetILGenerator();
                // Stack: cast peer, its m_zdos dictionary, the key, then the three constructor
                // arguments; argument 4 needs Ldarg_S because only 0 to 3 have short forms.
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Castclass, PeerType);
                il.Emit(OpCodes.Ldfld, zdos);
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Ldarg_2);
                il.Emit(OpCodes.Ldarg_3);
                il.Emit(OpCodes.Ldarg_S, (byte)4);
                il.Emit(OpCodes.Newobj, ctor);
                il.Emit(OpCodes.Callvirt, set);
                il.Emit(OpCodes.Ret);
                _setInfo = (SetInfoFn)dm.CreateDelegate(typeof(SetInfoFn));
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("ParallelSync: Valheim's sync bookkeeping changed, " +
                                      "world updates stay on the main thread: " + e.Message);
                _broken = true;
                return false;
            }
        }

        /// <summary>
        /// peers holds the game's ZDOPeer objects, and interval is the minimum time between rounds.
        /// </summary>
        public static void Frame(ZDOMan man, IList peers, float dt, float interval)
        {
            // Paced by the given interval, not by every frame.
            _timer += dt;
            if (_timer < interval) return;
            // Reset to zero rather than reduced by the interval, so any overshoot is dropped; e.g.
            // interval 0.05 with 0.07 accumulated runs once and restarts from 0.
            _timer = 0f;

            Stopwatch sw = Stopwatch.StartNew();
            _man = man;
            _now = Time.time;
            float full = Mathf.Max(0f, NetInterest.FullRateRange.Value);
            // far is raised to at least full; e.g. full 40 and far 30 give far 40, so _full2 and
            // _far2 are both 1600 and the mid band is empty.
            float far = Mathf.Max(full, NetInterest.FarRange.Value);
            _full2 = full * full;
            _far2 = far * far;
            _mid = NetInterest.MidInterval.Value;
            _far = NetInterest.FarInterval.Value;
            _static = NetInterest.StaticInterval.Value;
            // At shed level 3 or higher every throttle interval in ShouldSend is doubled.
            _shedFactor = ServerLean.ShedLevel >= 3 ? 2f : 1f;
            // Throttling is on when distance rates are configured or the shed level reaches 2;
            // priority peers are exempted per job below.
            bool throttle = NetInterest.DistanceRates.Value || ServerLean.ShedLevel >= 2;
            int queueLimit = ServerSimulation.QueueLimit();

            Jobs.Clear();
            foreach (object peer in peers)
            {
                ZNetPeer p = NetPeerOf(peer);
                if (p == null || p.m_socket == null || ServerLean.SkipHighPing(p.m_uid)) continue;
                int backlog = p.m_socket.GetSendQueueSize();
                // A peer whose send queue is already over the limit gets no update this round.
                if (backlog > queueLimit) continue;

                NetInterest.PeerNet stats = NetInterest.BeginSend(p, backlog);
                // Room is what the send allowance leaves after the backlog; e.g. 10240 allowed
                // with 4000 queued leaves 6240. Peers with under 2048 bytes left are skipped.
                int room = NetInterest.SendRoom(queueLimit) - backlog;
                NetInterest.EndSend();
                if (room < 2048) continue;

                // Throttling measures distance from the character; without a character ZDO it
                // falls back to the reference position.
                ZDO character = p.m_characterID.IsNone() ? null : man.GetZDO(p.m_characterID);
                bool priority = ServerLean.IsPriorityPeer(p.m_uid);
                // Peer values are copied into the job here, on the main thread, and Build works
                // from these copies.
                Jobs.Add(new Job
                {
                    Peer = peer,
                    Net = p,
                    Stats = stats,
                    Uid = p.m_uid,
                    Room = room,
                    RefPos = p.GetRefPos(),
                    CharPos = character?.GetPosition() ?? p.GetRefPos(),
                    Distance = p.m_simulationDistance,
                    Throttle = throttle && !priority,
                    Priority = priority
                });
            }
            ServerPerf.Get("sync.prep").Add(sw.Elapsed.TotalMilliseconds);

            Stopwatch whole = Stopwatch.StartNew();
            // Returns only after Build has run for every job index.
            Pool.Run(Jobs.Count, Threads.Value, Build);
            ServerPerf.Get("sync.parallel").Add(whole.Elapsed.TotalMilliseconds);

            int sent = 0;
            // Jobs are applied in list order; a failed job is logged and sends nothing.
            foreach (Job j in Jobs)
            {
                if (j.Error != null)
                {
                    Plugin.Log.LogWarning("ParallelSync: update for " + j.Net.m_playerName +
                                          " failed: " + j.Error.Message);
                    continue;
                }
                j.Stats.SyncList = j.ListSize;
                j.Stats.Scanned = j.Scanned;
                j.Stats.Deferred += j.Deferred;
                NetInterest.DeferredTotal += j.Deferred;
                ServerPerf.Get("sync.list").Add(j.Ms);
                ServerPerf.Get("sync.listSize").Add(j.ListSize);
                ServerPerf.Get("sync.scanned").Add(j.Scanned);
                if (j.PriorityFront > 0)
                    ServerPerf.Get("lean.priorityFirst").Add(j.PriorityFront);
                // A null Package means the peer had no objects and no invalid sectors to send.
                if (j.Package == null) continue;

                ZdosSent(man) += j.Sent;
                j.Stats.Zdos += j.Sent;
                // SetSending brackets the RPC, and EndSend sits in finally so the bracket closes
                // even if Invoke throws.
                NetInterest.SetSending(j.Stats);
                try { j.Net.m_rpc.Invoke("ZDOData", j.Package); }
                finally { NetInterest.EndSend(); }
                sent++;
            }
            ServerPerf.Add("sync", sw);
            ServerPerf.Get("syncPeersPerFrame").Add(sent);
        }

        // ---- the body, per player, running wherever the pool runs it --------------------

        private sealed class Job
        {
            /// <summary>
            /// The game's ZDOPeer, kept as object; Build reads its bookkeeping through the field
            /// references.
            /// </summary>
            public object Peer;
            public ZNetPeer Net;
            public NetInterest.PeerNet Stats;
            public long Uid;
            public Vector3 RefPos, CharPos;
            public SimulationDistance Distance;
            public bool Throttle;
            public bool Priority;
            public int Room;
            /// <summary>
            /// Package through Error are written by Build on a worker thread and read by Frame
            /// after the round.
            /// </summary>
            public ZPackage Package;
            public int Sent, ListSize, Scanned, Deferred, PriorityFront;
            public double Ms;
            public Exception Error;
        }

        /// <summary>
        /// Each thread keeps its own working lists and reuses them for every update it builds.
        /// </summary>
        private sealed class Scratch
        {
            /// <summary>
            /// Capacities are set up front so the lists rarely regrow across rounds; Items grows in
            /// Sort when needed.
            /// </summary>
            public readonly List<ZDO> Sector = new List<ZDO>(8192);
            public readonly List<ZDO> Distant = new List<ZDO>(1024);
            public readonly List<ZDO> ToSync = new List<ZDO>(2048);
            public readonly List<ZDO> Front = new List<ZDO>();
            public readonly List<ZDO> Back = new List<ZDO>();
            public readonly HashSet<ZoneSystem.SectorIndex> Visited = new HashSet<ZoneSystem.SectorIndex>();
            public readonly List<ZDOID> Remove = new List<ZDOID>();
            public Item[] Items = new Item[2048];
            /// <summary>
            /// Cleared and reused for each object's serialized data in Serialize.
            /// </summary>
            public readonly ZPackage Data = new ZPackage();
        }

        /// <summary>
        /// Each thread, including the calling thread, lazily creates its own Scratch in Build. Pool
        /// workers persist, so their scratch is reused across rounds.
        /// </summary>
        [ThreadStatic] private static Scratch _scratch;

        /// <summary>
        /// Runs one job. Any exception is stored on the job for Frame to log, and the elapsed time
        /// is always recorded.
        /// </summary>
        private static void Build(int index)
        {
            Job j = Jobs[index];
            long at = Stopwatch.GetTimestamp();
            try
            {
                Scratch s = _scratch ?? (_scratch = new Scratch());
                CreateSyncList(j, s);
                j.ListSize = s.ToSync.Count;
                HashSet<ZDOID> invalid = InvalidOf(j.Peer);
                // With nothing to sync and no invalid sectors, Package stays null and Frame skips
                // the send.
                if (s.ToSync.Count == 0 && invalid.Count == 0) return;
                j.Package = Serialize(j, s, invalid);
            }
            catch (Exception e)
            {
                j.Error = e;
                j.Package = null;
            }
            finally
            {
                j.Ms = (Stopwatch.GetTimestamp() - at) * 1000.0 / Stopwatch.Frequency;
            }
        }

        /// <summary>
        /// Near-sector objects are filtered and sorted first, then distant objects are appended
        /// when the list is short. Force-send objects go to the very front. Force-send ids that no
        /// longer need sending are dropped from the peer's set.
        /// </summary>
        private static void CreateSyncList(Job j, Scratch s)
        {
            s.Sector.Clear();
            s.Distant.Clear();
            s.ToSync.Clear();

            FindSectorObjects(ZoneSystem.GetZone(j.RefPos), j.Distance, s);
            j.Scanned = s.Sector.Count;

            foreach (ZDO zdo in s.Sector)
                if (ShouldSend(j, zdo)) s.ToSync.Add(zdo);
            Sort(j, s);

            // For priority peers, priority content is moved ahead while each part keeps its sorted
            // order. The reorder is applied only when both parts are non-empty.
            if (j.Priority && s.ToSync.Count >= 2)
            {
                s.Front.Clear();
                s.Back.Clear();
                foreach (ZDO zdo in s.ToSync)
                    (PriorityContent.Is(zdo, true) ? s.Front : s.Back).Add(zdo);
                if (s.Front.Count > 0 && s.Back.Count > 0)
                {
                    s.ToSync.Clear();
                    s.ToSync.AddRange(s.Front);
                    s.ToSync.AddRange(s.Back);
                    j.PriorityFront = s.Front.Count;
                }
            }

            // Distant objects are added only when fewer than 10 near objects qualify, and they are
            // left unsorted.
            if (s.ToSync.Count < 10)
                foreach (ZDO zdo in s.Distant)
                    if (ShouldSend(j, zdo)) s.ToSync.Add(zdo);

            HashSet<ZDOID> force = ForceSendOf(j.Peer);
            if (force.Count == 0) return;
            s.Remove.Clear();
            foreach (ZDOID id in force)
            {
                ZDO zdo = _man.GetZDO(id);
                // Each changed object is inserted at index 0, so forced objects are serialized
                // before the room cutoff; ids that are gone or unchanged are collected for
                // removal.
                if (zdo != null && Changed(j, zdo)) s.ToSync.Insert(0, zdo);
                else s.Remove.Add(id);
            }
            // Removed after the loop because the set cannot change while it is being enumerated.
            foreach (ZDOID id in s.Remove) force.Remove(id);
        }

        /// <summary>
        /// True when the peer has no entry for the object or either revision is newer than what was
        /// last sent.
        /// </summary>
        private static bool Changed(Job j, ZDO z)
        {
            return !NetInterest.PeerInfo(j.Peer, z.m_uid, out uint data, out ushort owner, out _)
                   || z.OwnerRevision > owner || z.DataRevision > data;
        }

        /// <summary>
        /// Revision checks come first. Only objects with newer data that are outside the full-rate
        /// range and not exempt are held back by time since last send, and each hold-back is
        /// counted in Deferred.
        /// </summary>
        private static bool ShouldSend(Job j, ZDO z)
        {
            if (!NetInterest.PeerInfo(j.Peer, z.m_uid, out uint data, out ushort owner, out float time))
                return true;
            if (z.OwnerRevision > owner) return true;
            // Data not newer than what was sent means nothing to send, whatever the distance.
            if (z.DataRevision <= data) return false;
            if (!j.Throttle) return true;

            float d2 = (z.GetPosition() - j.CharPos).sqrMagnitude;
            if (d2 <= _full2) return true;
            // Players and the receiver's own objects are sent at full rate at any distance.
            if (z.GetPrefab() == _playerPrefab || z.GetOwner() == j.Uid) return true;
            // Priority content is never held back.
            if (PriorityContent.Is(z, z.Type == ZDO.ObjectType.Prioritized)) return true;
            // E.g. mid 1 s, far 4 s, static 8 s and shed factor 2: a prioritized object inside the
            // far range is sent once 2 s have passed, a non-prioritized one once 16 s have passed.
            float interval = (z.Type == ZDO.ObjectType.Prioritized
                                  ? (d2 <= _far2 ? _mid : _far)
                                  : _static) * _shedFactor;
            if (_now - time >= interval) return true;
            j.Deferred++;
            return false;
        }

        /// <summary>
        /// Sort order: prioritized objects that another player owns go first. Then come the
        /// higher object types. Last comes the distance, reduced by how long the object waited.
        /// </summary>
        private static readonly IComparer<Item> Order = Comparer<Item>.Create((a, b) =>
        {
            // Group 0 holds prioritized objects owned by another player, so they sort first.
            if (a.Group != b.Group) return a.Group.CompareTo(b.Group);
            // Type is stored negated, so higher object types sort first; e.g. type 2 becomes -2
            // and precedes type 1 at -1.
            if (a.Type != b.Type) return a.Type.CompareTo(b.Type);
            // Lower keys first: nearer objects, or those that waited longer.
            return Utils.CompareFloats(a.Key, b.Key);
        });

        private static void Sort(Job j, Scratch s)
        {
            int n = s.ToSync.Count;
            // Grows to at least double; e.g. capacity 2048 with 3000 objects gives 4096.
            if (s.Items.Length < n) s.Items = new Item[Math.Max(n, s.Items.Length * 2)];
            for (int i = 0; i < n; i++)
            {
                ZDO zdo = s.ToSync[i];
                float d = Vector3.Distance(zdo.GetPosition(), j.RefPos);
                // An object the peer has never received counts as having waited the 100 s maximum.
                // The key is distance minus 1.5 per second waited. E.g. an object 50 m away that
                // waited 10 s gets 35, and an unsent object at 120 m gets -30 and goes before it.
                float waited = 100f;
                if (NetInterest.PeerInfo(j.Peer, zdo.m_uid, out _, out _, out float time))
                    waited = Mathf.Clamp(_now - time, 0f, 100f);
                d -= waited * 1.5f;
                bool foreign = zdo.Type == ZDO.ObjectType.Prioritized && zdo.HasOwner() &&
                               zdo.GetOwner() != j.Uid;
                s.Items[i] = new Item
                {
                    Z = zdo,
                    Key = d,
                    Group = foreign ? 0 : 1,
                    Type = foreign ? 0 : -(int)zdo.Type
                };
            }
            Array.Sort(s.Items, 0, n, Order);
            for (int i = 0; i < n; i++)
            {
                s.ToSync[i] = s.Items[i].Z;
                // Clearing the reference keeps the reused array from holding ZDOs between rounds.
                s.Items[i].Z = null;
            }
        }

        /// <summary>
        /// A sort record: the object plus its precomputed group, negated type and distance key.
        /// </summary>
        private struct Item
        {
            public ZDO Z;
            public int Group, Type;
            public float Key;
        }

        /// <summary>
        /// Collects the near and distant sector objects around a sector. It writes only into the
        /// scratch lists and the visited set, so nothing shared changes.
        /// </summary>
        private static void FindSectorObjects(Vector2s sector, SimulationDistance d, Scratch s)
        {
            // The centre sector is collected first. Each near ring is walked as a full-width top
            // and bottom row plus side columns without corners. Cells pass the radius test, or
            // every cell passes in classic mode.
            ZoneSystem zs = ZoneSystem.instance;
            s.Visited.Clear();
            Find(sector, s);

            //nearest
            for (int i = 1; i <= d.NearSimulationDistance; i++)
            {
                // sx is a short to match Vector2s coordinates.
                for (short sx = (short)(sector.x - i); sx <= sector.x + i; sx++)
                {
                    Vector2s a = new Vector2s(sx, sector.y - i);
                    Vector2s b = new Vector2s(sx, sector.y + i);
                    if (zs.ZonesWithinRadius(sector, a, d.NearSimulationDistance, false) || d.IsClassic)
                        Find(a, s);
                    if (zs.ZonesWithinRadius(sector, b, d.NearSimulationDistance, false) || d.IsClassic)
                        Find(b, s);
                }
                for (int sy = sector.y - i + 1; sy <= sector.y + i - 1; sy++)
                {
                    Vector2s a = new Vector2s(sector.x - i, sy);
                    Vector2s b = new Vector2s(sector.x + i, sy);
                    if (zs.ZonesWithinRadius(sector, a, d.NearSimulationDistance, false) || d.IsClassic)
                        Find(a, s);
                    if (zs.ZonesWithinRadius(sector, b, d.NearSimulationDistance, false) || d.IsClassic)
                        Find(b, s);
                }
            }

            //distant
            int startDist = 1 + (d.IsClassic ? d.NearSimulationDistance : 0);
            // Distant rings start at 1 since FindDistant skips sectors already visited. In classic
            // mode they start past the near square; e.g. near 2 and total 4 scan rings 3 and 4.
            for (int i = startDist; i <= d.TotalSimulationDistance; i++)
            {
                for (int sx = sector.x - i; sx <= sector.x + i; sx++)
                {
                    Vector2s a = new Vector2s(sx, sector.y - i);
                    Vector2s b = new Vector2s(sx, sector.y + i);
                    bool within = zs.ZonesWithinRadius(sector, a, d.TotalSimulationDistance, true) ||
                                  d.IsClassic;
                    if (within) FindDistant(a, s);
                    if (within) FindDistant(b, s);
                }
                for (int sy = sector.y - i + 1; sy <= sector.y + i - 1; sy++)
                {
                    Vector2s a = new Vector2s(sector.x - i, sy);
                    Vector2s b = new Vector2s(sector.x + i, sy);
                    bool within = zs.ZonesWithinRadius(sector, a, d.TotalSimulationDistance, true) ||
                                  d.IsClassic;
                    if (within) FindDistant(a, s);
                    if (within) FindDistant(b, s);
                }
            }
        }

        private static void Find(Vector2s sector, Scratch s)
        {
            ZoneSystem.SectorIndex index = ZoneSystem.SectorToIndex(sector);
            // HashSet.Add returns false for a repeat, so each sector's objects are added once per
            // search.
            if (!s.Visited.Add(index)) return;
            List<ZDO> z = BySector(_man)[index.Sector];
            if (z != null) s.Sector.AddRange(z);
            if (Portals(_man).TryGetValue(index, out List<ZDO> p)) s.Sector.AddRange(p);
        }

        /// <summary>
        /// Adds only the objects flagged Distant from sectors not already collected as near; a
        /// sector is marked visited only when its list exists.
        /// </summary>
        private static void FindDistant(Vector2s sector, Scratch s)
        {
            ZoneSystem.SectorIndex index = ZoneSystem.SectorToIndex(sector);
            if (s.Visited.Contains(index)) return;
            List<ZDO> z = BySector(_man)[index.Sector];
            if (z == null) return;
            foreach (ZDO x in z)
                if (x.Distant) s.Distant.Add(x);
            s.Visited.Add(index);
        }

        /// <summary>
        /// Writes the invalid sectors and then the objects to send, until the peer's room is used.
        /// The peer's bookkeeping is updated through the delegate. The counters are kept on the
        /// job so that the main thread can apply them.
        /// </summary>
        private static ZPackage Serialize(Job j, Scratch s, HashSet<ZDOID> invalid)
        {
            ZPackage zpackage = new ZPackage();
            bool profiles = false;
            bool header = invalid.Count > 0;
            // The invalid-sector count and ids come first; clearing them afterwards stops the next
            // package from repeating them.
            zpackage.Write(invalid.Count);
            foreach (ZDOID id in invalid) zpackage.Write(id);
            invalid.Clear();

            HashSet<ZDOID> force = ForceSendOf(j.Peer);
            foreach (ZDO zdo in s.ToSync)
            {
                // The check runs before each object, so the last object written can take the
                // package past Room.
                if (zpackage.Size() > j.Room) break;  // stop once the peer's send room is used
                force.Remove(zdo.m_uid);
                zpackage.Write(zdo.m_uid);
                zpackage.Write(zdo.OwnerRevision);
                zpackage.Write(zdo.DataRevision);
                zpackage.Write(zdo.GetOwner());
                zpackage.Write(zdo.GetPosition());
                s.Data.Clear();
                zdo.Serialize(s.Data);
                zpackage.Write(s.Data);
                // Records the revisions and send time on the peer; ShouldSend, Changed and Sort
                // read them in later rounds.
                _setInfo(j.Peer, zdo.m_uid, zdo.DataRevision, zdo.OwnerRevision, _now);
                profiles = true;
                j.Sent++;
            }
            // ZDOID.None ends the object list.
            zpackage.Write(ZDOID.None);
            if (!profiles && !header) return null;
            return zpackage;
        }

        /// <summary>
        /// Reading On here can run Prepare if it has not yet succeeded.
        /// </summary>
        public static object Status()
        {
            return new
            {
                on = On,
                threads = Threads?.Value ?? 0,
                broken = _broken,
                processors = Environment.ProcessorCount
            };
        }

        /// <summary>
        /// Runs the work items on the calling thread and on worker threads. Worker threads are
        /// created when needed and wait on a semaphore between rounds.
        /// </summary>
        private static class Pool
        {
            private sealed class Round
            {
                /// <summary>
                /// Next starts at -1 so that the first Interlocked.Increment claims index 0. Left
                /// counts unfinished items, and Done is set when it reaches 0.
                /// </summary>
                public int Count, Left;
                public int Next = -1;
                public Action<int> Body;
                public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
            }

            /// <summary>
            /// Workers are only ever added, so threads from a larger earlier round stay parked on
            /// Wake.
            /// </summary>
            private static readonly List<Thread> Workers = new List<Thread>();
            private static readonly SemaphoreSlim Wake = new SemaphoreSlim(0);
            /// <summary>
            /// Volatile so workers woken by Wake read the round just published.
            /// </summary>
            private static volatile Round _round;

            public static void Run(int count, int threads, Action<int> body)
            {
                if (count == 0) return;
                Round round = new Round { Count = count, Left = count, Body = body };
                // The calling thread drains too, so one fewer helper is needed; e.g. 6 threads and
                // 3 jobs wake 2 workers, and a single job wakes none.
                int extra = Math.Min(threads, count - 1);
                while (Workers.Count < extra)
                {
                    var t = new Thread(Loop) { IsBackground = true, Name = "ValheimMMO-sync-" + Workers.Count };
                    Workers.Add(t);
                    t.Start();
                }
                _round = round;
                if (extra > 0) Wake.Release(extra);
                Drain(round);
                // Waits for items still running on workers after the calling thread runs out of
                // indices.
                round.Done.Wait();
                _round = null;
            }

            /// <summary>
            /// A worker that wakes after its round finished finds _round null, or finds no index
            /// below Count in Drain and waits again.
            /// </summary>
            private static void Loop()
            {
                while (true)
                {
                    Wake.Wait();
                    Round r = _round;
                    if (r != null) Drain(r);
                }
            }

            private static void Drain(Round r)
            {
                int index;
                // Each index is claimed by exactly one thread through the atomic increment.
                while ((index = Interlocked.Increment(ref r.Next)) < r.Count)
                {
                    try { r.Body(index); }
                    catch (Exception) { }
                    if (Interlocked.Decrement(ref r.Left) == 0) r.Done.Set();
                }
            }
        }
    }
}
