using BepInEx.Logging;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ValheimMMO.Server;
using ValheimMMO.World;

namespace ValheimMMO.Dungeons
{
    /// <summary>
    /// Server-side boss and pack state for dungeon runs. Bosses are looked up by their ZDO id,
    /// packs by a pack id tied to the run, and partly done fills are kept per run.
    /// </summary>
    public static class DungeonEncounters
    {
        /// <summary>
        /// A boss's cooldowns: NextAt[i] is when mechanic i may next start (an ability can't be
        /// twitch-spammed), Windups are telegraphs waiting to detonate.
        /// </summary>
        public class BossState
        {
            /// <summary>
            /// NextAt and Armed are sized to Def.mechanics in ResetFight, so index i in them always
            /// means mechanic i of this definition.
            /// </summary>
            public BossDef Def;
            public ZDOID Zdo = ZDOID.None;
            public Vector3 Home;
            public int Pack;
            public bool Killed;
            public bool Engaged;
            public bool Shielded;
            public float Enrage = 1f;     // the enrage multiplier, mirrored onto the boss's ZDO
            public float EngagedAt;
            public float LastNear;
            /// <summary>
            /// Empty until ResetFight runs, which SpawnBoss does on every spawn, so TickBoss never
            /// indexes an unsized array.
            /// </summary>
            public float[] NextAt = new float[0];
            public bool[] Armed = new bool[0];
            /// <summary>
            /// Keys look like "2:0.5" (mechanic index, then health threshold) or "2:time". A
            /// present key means that step already fired this fight.
            /// </summary>
            public readonly HashSet<string> Fired = new HashSet<string>();
            public readonly List<ZDOID> Adds = new List<ZDOID>();
            public readonly List<Windup> Windups = new List<Windup>();
            /// <summary>
            /// Keyed by the Player object. ResetFight clears it, so stacks never carry from one
            /// fight into the next.
            /// </summary>
            public readonly Dictionary<Player, int> Stacks = new Dictionary<Player, int>();
            public readonly Dictionary<Player, float> LastSwing = new Dictionary<Player, float>();
            public MechanicDef Rend;      // the stacking mechanic, if the boss has one
        }

        /// <summary>
        /// A mechanic that has been called and is waiting to detonate. Everything it hits is fixed
        /// when it is called, so the telegraph and the hit agree.
        /// </summary>
        public class Windup
        {
            public int Mechanic;
            public float At;
            public Character Target;
            public Vector3 Dir;        // a cleave's called direction - fixed when it's called, not when it fires
            public List<Player> Marked; // who the mechanic called out (debuffs) - fixed at call time too
        }

        /// <summary>
        /// Shared between Spawn and the iterator, because an iterator can't return a value. Ok is
        /// set only when the fill reaches its end.
        /// </summary>
        private sealed class SpawnResult
        {
            public bool Ok;
        }

        public const float TickEvery = 0.25f;

        public const float EvadeAfter = 8f;

        /// <summary>
        /// Set only for the duration of p.Damage inside Hit.
        /// </summary>
        public static bool MechanicHit;
        public static int RoomFallbacks;
        public static int SpotFallbacks;
        /// <summary>
        /// Replaced, not appended, on every cleave, so it holds only the names from the last cleave
        /// that fired.
        /// </summary>
        public static List<string> LastCleaveHit = new List<string>();
        private static int _floorMask;
        private static readonly Dictionary<ZDOID, BossState> ByZdo = new Dictionary<ZDOID, BossState>();
        private static readonly Dictionary<int, DungeonServer.Run> PackRuns = new Dictionary<int, DungeonServer.Run>();

        // Fills that hit their budget, resumed on later frames by AdvanceWarm;
        // a run that ended meanwhile is dropped.
        private static readonly Dictionary<
            DungeonServer.Run, KeyValuePair<IEnumerator<int>, SpawnResult>>
            Filling = new Dictionary<
                DungeonServer.Run, KeyValuePair<IEnumerator<int>, SpawnResult>>();

        public static BossState BossOf(ZDOID id)
        {
            BossState b;
            return ByZdo.TryGetValue(id, out b) ? b : null;
        }

        /// <summary>
        /// Offsets given as fractions of the room's size, centre first. Each is scaled by the
        /// room's x/z size and turned with its rotation.
        /// </summary>
        static readonly Vector3[] Probes = new[]
        {
            Vector3.zero, new Vector3(0.25f, 0, 0), new Vector3(-0.25f, 0, 0),
            new Vector3(0, 0, 0.25f), new Vector3(0, 0, -0.25f),
            new Vector3(0.25f, 0, 0.25f), new Vector3(-0.25f, 0, -0.25f),
        };

        // Shared ray buffer for OpenFloor: no array per cast.
        static readonly RaycastHit[] Hits = new RaycastHit[32];


        // ---------------- spawning ----------------

        class Slot
        {
            public float At;
            /// <summary>
            /// Trash packs take indices 0..trash-1 and bosses follow on. PackId needs this to be
            /// stable for a given definition.
            /// </summary>
            public int Index;       // global index across trash + bosses, for pack ids
            public PackDef Pack;
            public BossDef Boss;
        }

        /// <summary>
        /// Fill one run with its packs and bosses.  A fill already in progress is left alone.
        /// </summary>
        public static bool Spawn(DungeonServer.Run run)
        {
            // A run that is still filling counts as a success. Starting a second fill would place
            // everything twice.
            if (Filling.ContainsKey(run)) return true;
            var res = new SpawnResult();
            var steps = SpawnSteps(run, res);
            // Synchronous when prewarm is off; spread over frames
            // when it's on.
            if (!ServerLean.PrewarmOn)
            {
                while (steps.MoveNext()) { }
                return res.Ok;
            }
            // A first slice runs at once. If the whole fill fits in it, the real outcome is
            // returned. Otherwise it is parked for AdvanceWarm and true is returned while it is
            // still pending.
            if (Slicer.Advance(steps, 1, 1000)) return res.Ok;
            Filling[run] = new KeyValuePair<IEnumerator<int>, SpawnResult>(steps, res);
            return true;
        }

        /// <summary>
        /// Drive fills in progress within the given step and time budget.
        /// Returns roughly how many spawns were performed, for the
        /// workload counters.
        /// </summary>
        public static int AdvanceWarm(int maxSteps, double budgetMs)
        {
            if (Filling.Count == 0) return 0;
            int done = 0;
            // Copied, because entries are removed from Filling inside the loop.
            foreach (var run in new List<DungeonServer.Run>(Filling.Keys))
            {
                // The run ended mid-fill (empty timeout, completion, a
                // boss win): nothing to spawn anything for.
                if (run.Host == null || run.Host.Run != run)
                {
                    Filling.Remove(run);
                    continue;
                }
                int before = run.Packs.Count + run.Bosses.Count;
                if (Slicer.Advance(Filling[run].Key, maxSteps, budgetMs))
                    Filling.Remove(run);
                // A slice counts as at least one unit of work even when it added no pack or boss.
                done += Mathf.Max(1, run.Packs.Count + run.Bosses.Count - before);
            }
            return done;
        }

        static IEnumerator<int> SpawnSteps(
            DungeonServer.Run run, SpawnResult res)
        {
            var h = run.Host;
            var def = h.Def;
            // Stays empty for built dungeons. Their spots come from DungeonBuilt.Spot, so entrance
            // and chambers are never used for them.
            Room[] rooms = new Room[0];
            if (h.Built == null)
            {
                var gen = ZNetScene.instance.FindInstance(h.Generator);
                if (gen == null) { res.Ok = false; yield break; }
                rooms = gen.GetComponentsInChildren<Room>();
                // With a single room, that room is the entrance and no chamber would be left for
                // Pick.
                if (rooms.Length < 2) { res.Ok = false; yield break; }
            }
            else if (!h.Loaded)
            {
                // The interior is placed but isn't streamed in yet.
                res.Ok = false; yield break;
            }
            // Runs before anything is placed. With keepRun 0 it removes every run's leftover mobs
            // and the vanilla creatures and spawners too, so they can't mix with the new packs.
            Cleanup(h, 0, vanilla: true);
            RoomFallbacks = 0;
            SpotFallbacks = 0;

            var entrance = rooms.FirstOrDefault(r => r.m_entrance) ?? rooms.FirstOrDefault();
            var slots = def.trash.Select((p, i) =>
                new Slot { At = p.at, Index = i, Pack = p })
                .Concat(def.bosses.Select((b, i) =>
                    new Slot { At = b.at, Index = def.trash.Count + i, Boss = b }))
                .OrderBy(s => s.At).ToList();

            // Distinct chambers in walk order (room order is layout order),
            // excluding the entrance and dead corridor ends where we can.
            var chambers = rooms.Where(r =>
                r != entrance && !r.m_endCap && !r.m_divider
                && r.m_size.x * r.m_size.z >= 64).ToList();
            // Fewer large chambers than slots: end caps, dividers and small rooms are taken too.
            // Pick stacks slots in one room only when even these run out.
            if (chambers.Count < slots.Count)     // small layout: allow anything
                chambers = rooms.Where(r => r != entrance).ToList();
            // Order chambers away from the entrance so the gauntlet runs toward the boss.
            if (entrance != null)
                chambers = chambers.OrderBy(r =>
                    Vector3.Distance(r.transform.position, entrance.transform.position)).ToList();

            var used = new HashSet<Room>();
            int mobs = 0;
            foreach (var s in slots)
            {
                // PackRuns keeps this run until Despawn. A run reusing a pack id would overwrite
                // it.
                int packId = PackId(run, s.Index);
                PackRuns[packId] = run;
                Vector3 center;
                float radius;

                if (h.Built != null)
                {
                    // Built dungeons carry their own encounter spots:
                    // no generator markers to find, no scan - the same
                    // floor points on every copy.
                    if (!DungeonBuilt.Spot(h,
                        s.Pack != null ? s.Pack.room : s.Boss.room,
                        s.Pack != null ? s.Pack.x : s.Boss.x,
                        s.Pack != null ? s.Pack.z : s.Boss.z,
                        out center, out radius)) continue;
                    center = Floor(center, 2f);     // exact drop: no scan for air
                }
                else
                {
                    var room = Pick(chambers, used, s.At, s.Boss != null);
                    used.Add(room);
                    center = RoomFloor(room);
                    // Half the shorter side minus 1.5 m, kept within 0.5..2.5 m. A 10x8 room gives
                    // 8*0.5-1.5 = 2.5 m; a 4x4 room gives 0.5 m.
                    radius = Mathf.Clamp(Mathf.Min(room.m_size.x, room.m_size.z) * 0.5f - 1.5f, 0.5f, 2.5f);
                }

                if (s.Boss != null)
                {
                    var bs = new BossState
                    {
                        Def = s.Boss, Pack = packId, Home = center,
                        Rend = s.Boss.mechanics.FirstOrDefault(m => m.type == "rend"),
                    };
                    run.Bosses.Add(bs);
                    if (SpawnBoss(run, bs) != null) mobs++;
                }
                else
                {
                    var zdos = new List<ZDOID>();
                    var chars = new List<Character>();
                    // The pack's size, for spacing its members around the centre.
                    int packCount = s.Pack.mobs.Sum(m => Mathf.Max(1, m.count));
                    int seat = 0;
                    foreach (var m in s.Pack.mobs)
                        for (int i = 0; i < Mathf.Max(1, m.count); i++)
                        {
                            // Seats are spread evenly around the centre. A pack of 4 stands at 0,
                            // 90, 180 and 270 degrees, radius out from it.
                            var at = center + Quaternion.Euler(0f, 360f * seat / packCount, 0f)
                                              * Vector3.forward * radius;
                            // Matched case-insensitively. A null or unknown rank becomes Normal.
                            MobRank rank = Enum.TryParse(m.rank ?? "Normal", true, out MobRank r) ? r : MobRank.Normal;
                            var c = SpawnMob(run, m.prefab, Spot(center, at), def.level + m.levelBonus, rank, packId);
                            if (c != null)
                            {
                                zdos.Add(DungeonMobs.Zdo(c).m_uid);
                                chars.Add(c);
                                mobs++;
                                if (m.spells != null && m.spells.Count > 0)
                                    DungeonCasts.Register(run, c, packId, m.spells);
                            }
                            seat++;
                        }
                    // Saved even when empty, so EngagePack and the adds code find the pack.
                    run.Packs[packId] = zdos;
                    // Let nearby packs answer this one's shouts - and push back.
                    DungeonPulls.Register(run, s.Index, packId, s.Pack, center, chars);
                    Mythic.OnPackSpawned(run, chars);
                    // Only trash packs end a slice. A boss is placed in the same slice as the slot
                    // before it.
                    yield return 0;
                }
            }
            // Set only when the iterator reaches its end. Tick ignores a run until then, so bosses
            // don't act on a half-filled run.
            run.Spawned = true;
            Plugin.Log.LogInfo(h.Built != null
                ? $"Dungeons: run {run.Id} of {def.name} (built, copy {h.Index + 1}): {mobs} creatures"
                : $"Dungeons: run {run.Id} of {def.name}: {mobs} creatures in {used.Count} of {rooms.Length} rooms"
                    + $" ({RoomFallbacks} rooms without an open floor, {SpotFallbacks} creatures moved to their room's middle)");
            if (!string.IsNullOrEmpty(def.intro)) DungeonServer.Note(run, def.intro);
            res.Ok = true;
        }

        /// <summary>
        /// Pack ids are (run id mod 1,000,000) * 100 + index + 1. Run 1234567, index 0 gives
        /// 23456701. The +1 keeps every id above 0, and ids from different runs stay apart only
        /// while index is below 99.
        /// </summary>
        static int PackId(DungeonServer.Run run, int index) => run.Id % 1000000 * 100 + index + 1;

        /// <summary>
        /// Where along the gauntlet (0 = entrance, 1 = deep) something wants to live:
        /// bosses in the deep rooms, trash spread from room one.
        /// </summary>
        static Room Pick(List<Room> chambers, HashSet<Room> used, float at, bool boss)
        {
            int n = chambers.Count;
            // at is clamped to 0..1 and mapped onto the chamber list. With at 0.5 and 5 chambers,
            // target = round(0.5 * 4) = 2.
            int target = Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(at) * (n - 1)), 0, n - 1);
            var free = Enumerable.Range(0, n).Where(i => !used.Contains(chambers[i]))
                                 .OrderBy(i => Mathf.Abs(i - target)).ToList();
            // No free chamber left: the slot shares its target room.
            if (free.Count == 0) return chambers[target];    // more packs than rooms: stack them
            if (!boss) return chambers[free[0]];
            // Bosses: a generous chamber (arenas read better than closets), near its slot.
            int window = Mathf.Abs(free[0] - target) + 2;
            return free.Where(i => Mathf.Abs(i - target) <= window)
                       .Select(i => chambers[i])
                       .OrderByDescending(r => r.m_size.x * r.m_size.z).First();
        }

        /// <summary>
        /// Drop a point onto the floor below it: straight down to the first surface
        /// within range, or the point itself if there's nothing.
        /// </summary>
        static Vector3 Floor(Vector3 p, float above)
        {
            // The same mask is set up lazily in each of the three casting helpers, so any of them
            // can be called first.
            if (_floorMask == 0) _floorMask = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "piece", "terrain");
            // The ray starts at least 0.5 m above p and reaches 15 m below it.
            above = Mathf.Max(0.5f, above);
            if (Physics.Raycast(p + Vector3.up * above, Vector3.down, out RaycastHit h,
                above + 15f, _floorMask))
                return h.point + Vector3.up * 0.3f;
            return p;
        }

        /// <summary>Where to stand a room's creatures: its open floor (its centre if the room is too enclosed to prove it).</summary>
        public static Vector3 RoomFloor(Room room)
        {
            var center = room.transform.position;
            float half = room.m_size.y * 0.5f;
            foreach (var probe in Probes)
            {
                // Example: probe (0.25, 0, 0) in a room 20 m wide starts 5 m from the centre along
                // the room's own x axis.
                var from = center + room.transform.rotation * Vector3.Scale(probe,
                    new Vector3(room.m_size.x, 0f, room.m_size.z));
                // Searches from 0.2 m under the room's ceiling down to 1 m below its floor, so a
                // surface above or below the room isn't picked.
                if (OpenFloor(from, center.y + half - 0.2f, center.y - half - 1f, out var f))
                    return f;
            }
            RoomFallbacks++;
            // No probe found open floor: the room is counted in RoomFallbacks and a plain downward
            // drop from near its ceiling is used.
            return Floor(center, half - 0.5f);
        }

        /// <summary>
        /// A ground point where a creature can spawn toward `at`: the open floor at `at` if it is in
        /// line of sight from the centre, else the centre itself.
        /// </summary>
        static Vector3 Spot(Vector3 center, Vector3 at)
        {
            if (_floorMask == 0) _floorMask = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "piece", "terrain");
            Vector3 floor;
            // Sight is checked 1 m above the ground so low floor clutter doesn't block it. If
            // anything is in the way, the creature goes to the centre, which keeps packs from
            // spawning through walls.
            if (!Physics.Linecast(center + Vector3.up, at + Vector3.up, _floorMask,
                               QueryTriggerInteraction.Ignore)
                        && OpenFloor(at, at.y + 2f, at.y - 3f, out floor))
                return floor;
            SpotFallbacks++;     // counted, reported with RoomFallbacks
            return center;
        }

        /// <summary>
        /// Where a creature could really stand at (x,z): the lowest upward-facing
        /// surface in the column that has room for a body above it.
        /// </summary>
        static bool OpenFloor(Vector3 p, float top, float bottom, out Vector3 floor)
        {
            if (_floorMask == 0) _floorMask = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "piece", "terrain");
            floor = p;
            // An empty or inverted column has no floor. floor keeps p.
            if (top <= bottom) return false;
            // Non-allocating: the hits land in the shared buffer.
            int n = Physics.RaycastNonAlloc(new Vector3(p.x, top, p.z),
                Vector3.down, Hits, top - bottom, _floorMask,
                QueryTriggerInteraction.Ignore);
            bool found = false;
            for (int i = 0; i < n; i++)
            {
                var h = Hits[i];
                // A normal with y below 0.6 (steeper than about 53 degrees) is a wall or lintel,
                // not ground.
                if (h.normal.y < 0.6f) continue;        // a wall/lintel, not ground
                // The hits come back in no set order, so the lowest qualifying surface is chosen
                // here rather than the first hit.
                if (found && h.point.y >= floor.y) continue;   // keep the lowest open surface
                var at = h.point + Vector3.up * 0.3f;
                // The capsule spans about 0.15 to 2.15 m above the lifted point with a 0.45 m
                // radius. Any blocking collider there means no room for a body.
                if (Physics.CheckCapsule(at + Vector3.up * 0.6f, at + Vector3.up * 1.7f, 0.45f,
                        _floorMask, QueryTriggerInteraction.Ignore))
                    continue;
                floor = at;
                found = true;
            }
            return found;
        }

        /// <summary>Spawn one owned creature, tag it, level it, wake it.</summary>
        static Character SpawnMob(DungeonServer.Run run, string prefab, Vector3 pos,
            int level, MobRank rank, int pack, Action<ZDO> keys = null)
        {
            var template = ZNetScene.instance.GetPrefab(prefab);
            if (template == null || template.GetComponent<Character>() == null)
            { Plugin.Log.LogWarning($"Dungeons: no creature '{prefab}'"); return null; }
            var go = UnityEngine.Object.Instantiate(template, pos,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var c = go.GetComponent<Character>();

            var my = DungeonMobs.Zdo(c);
            // A creature with no ZDO can't be tagged or cleaned up later, so it is destroyed at
            // once.
            if (my == null) { UnityEngine.Object.Destroy(go); return null; }
            // The Run tag is what Cleanup and Enrage use to find a creature's run. Any id above 0
            // counts as run-owned.
            my.Set("ValheimMMO.D5.Run", run.Id);
            my.Set("ValheimMMO.D5.Dungeon", run.Host.Def.id);
            my.Set("ValheimMMO.D5.Pack", pack);
            // A heroic dungeon runs its creatures higher still - applied
            // here, before the level is set below.
            if (run.LevelBoost > 0)
            {
                level += run.LevelBoost;
                my.Set("ValheimMMO.D5.Heroic", run.LevelBoost);
            }
            if (run.Mythic > 0)
                my.Set("ValheimMMO.D5.Mythic", run.Mythic);
            Character.Faction faction;
            if (run.Host.Def.Faction(out faction))
                my.Set("ValheimMMO.D5.Faction", (int)faction + 1);
            // The caller's keys go on before faction, rank, level and scale are applied, so those
            // steps already see them.
            if (keys != null) keys(my);
            DungeonMobs.ApplyFaction(c);

            MobLevels.SetRank(c, rank);
            MobLevels.SetZoneLevel(c, level);   // name + loot tier + skill scaling, exactly like an open-world mob
            DungeonMobs.ApplyScale(c);

            c.GetBaseAI()?.SetPatrolPoint();      // wander from here
            return c;
        }

        static Character SpawnBoss(DungeonServer.Run run, BossState b)
        {
            var def = b.Def;
            // Bosses take the dungeon's level plus their own bonus, always at Normal rank, in
            // their slot's pack.
            var c = SpawnMob(run, def.prefab, b.Home, run.Host.Def.level + def.levelBonus,
                MobRank.Normal, b.Pack,
                z => {
                    z.Set("ValheimMMO.D5.Boss", def.id);
                    z.Set("ValheimMMO.D5.Name", def.name);
                    z.Set("ValheimMMO.D5.Damage", Mathf.Max(0.01f, def.damage));
                    z.Set("ValheimMMO.D5.Scale", Mathf.Max(0.2f, def.scale));
                });
            if (c == null) return null;
            var my = DungeonMobs.Zdo(c);
            float max = c.GetMaxHealth();
            if (max > 0 && def.health > 0)
            {
                // Mythic and heroic runs make a boss heavier still.
                my.Set("ValheimMMO.D5.Health",
                    def.health * Mythic.HealthFactor(run.Mythic) * Heroic.HealthFactor(run.LevelBoost) / max);
                c.SetLevel(c.GetLevel());     // re-applies the multiplier onto max health
                c.SetHealth(c.GetMaxHealth());
            }
            Mythic.OnBossSpawned(run, c);
            // On a respawn, the old body's id is dropped first, so BossOf never finds a stale
            // entry.
            if (!b.Zdo.IsNone()) ByZdo.Remove(b.Zdo);
            b.Zdo = my.m_uid;
            ByZdo[b.Zdo] = b;
            // Every spawn, including a respawn from Ensure, starts the fight from scratch.
            ResetFight(b);
            return c;
        }

        // ---------------- ensure / despawn ----------------

        /// <summary>
        /// Bring back any living boss whose body is gone, once the run's interior is there.
        /// </summary>
        public static void Ensure(DungeonServer.Run run)
        {
            // An interior that isn't loaded yet isn't missing anything -
            // it just hasn't arrived.
            bool arrived = (run.Host.Built != null)
                ? run.Host.Loaded
                : ZNetScene.instance.FindInstance(run.Host.Generator) != null;
            // No interior yet: nothing is respawned, so bosses aren't duplicated into an unloaded
            // space.
            if (!arrived) return;
            foreach (var b in run.Bosses)
            {
                if (b.Killed) continue;
                // Counted as gone when the ZDO no longer exists anywhere, not merely when it isn't
                // loaded here.
                if (b.Zdo.IsNone() || ZDOMan.instance.GetZDO(b.Zdo) == null)
                {
                    Plugin.Log.LogInfo($"Dungeons: {b.Def.name} was gone from run {run.Id}; it comes back");
                    SpawnBoss(run, b);
                }
            }
        }

        /// <summary>
        /// Remove the run's creatures from the host's interior and forget its bosses and packs.
        /// </summary>
        public static void Despawn(DungeonServer.Run run)
        {
            // keepRun 0 with vanilla false: every run-owned creature goes, and the interior's own
            // creatures stay.
            Cleanup(run.Host, 0, vanilla: false);
            DungeonSystems.OnRunEnd(run);
            // Runs after the bodies are destroyed, so nothing in them still points to a forgotten
            // boss.
            foreach (var b in run.Bosses) ByZdo.Remove(b.Zdo);
            foreach (var kv in PackRuns.Where(kv => kv.Value == run).Select(kv => kv.Key).ToList())
                PackRuns.Remove(kv);
        }

        /// <summary>
        /// Destroy run-owned creatures in a host's interior, and optionally the vanilla
        /// creatures and spawners found there.
        /// </summary>
        /// <param name="keepRun">0 = remove every run-owned mob; otherwise keep that run's own.</param>
        /// <param name="vanilla">Also remove untamed unowned creatures, creature spawners and spawn areas.</param>
        public static int Cleanup(DungeonServer.Host h, int keepRun, bool vanilla)
        {
            int removed = 0;
            foreach (var z in DungeonServer.InteriorZdos(h))
            {
                int runId = z.GetInt("ValheimMMO.D5.Run", 0);
                if (runId > 0)
                {
                    // keepRun 0 matches no run, since owned ids are above 0, so every run-owned
                    // creature is removed.
                    if (runId != keepRun) { Destroy(z); removed++; }
                    continue;
                }
                if (!vanilla) continue;
                var tpl = ZNetScene.instance.GetPrefab(z.GetPrefab());
                if (tpl == null) continue;
                if (tpl.GetComponent<Player>() != null) continue;                 // never the players we're inside with
                // && binds tighter than ||. The rule reads: untamed characters, or any creature
                // spawner, or any spawn area.
                if (tpl.GetComponent<Character>() != null && !z.GetBool(ZDOVars.s_tamed, false) || tpl.GetComponent<CreatureSpawner>() != null || tpl.GetComponent<SpawnArea>() != null)
                { Destroy(z); removed++; }
            }
            return removed;
        }

        /// <summary>Ownership grab, scene destroy, fall back to a raw ZDO destroy when the prefab left the scene.</summary>
        static void Destroy(ZDO z)
        {
            var view = ZNetScene.instance.FindInstance(z);
            if (view != null && view.IsValid())
            { view.ClaimOwnership(); ZNetScene.instance.Destroy(view.gameObject); }
            else
            {
                // Claims the ZDO for this session before destroying it, just as the scene branch
                // claims ownership first.
                z.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(z);
            }
        }

        // ---------------- aggro ----------------

        /// <summary>
        /// Aggro the whole pack on the first swing: an authored pull handles its own pack, otherwise
        /// every living owned member gets the attacker as threat and, if it has none, as target.
        /// </summary>
        public static void EngagePack(int pack, Character attacker)
        {
            // An authored pull takes over the whole pack, including its shout-linked neighbours.
            var authored = DungeonPulls.ById(pack);
            if (authored != null)
            {
                DungeonPulls.Pull(authored, attacker, "hit", null);
                return;
            }
            DungeonServer.Run run;
            if (!PackRuns.TryGetValue(pack, out run)) return;
            List<ZDOID> ids;
            if (!run.Packs.TryGetValue(pack, out ids)) return;
            foreach (var id in ids)
            {
                var o = ZNetScene.instance.FindInstance(id);
                var c = o != null ? o.GetComponent<Character>() : null;
                // Only owned living members: a body another peer owns isn't driven from here.
                if (c == null || c.IsDead() || !c.IsOwner()) continue;
                // Existing threat or a current target is left alone. The first attacker only fills
                // in where nothing is set.
                if (DungeonMobs.Threat.Of(c) == null) DungeonMobs.Threat.Add(c, attacker, 1f);
                if (DungeonMobs.TargetOf(c) == null) DungeonMobs.SetTarget(c, attacker);
            }
        }

        // ---------------- bosses ----------------

        public static void Tick()
        {
            float now = Time.time;
            // Bosses are ticked at most every TickEvery (0.25 s). Calls in between return here.
            if (now < _nextTick) return;
            _nextTick = now + TickEvery;

            List<DungeonServer.Online> players = null;
            foreach (var h in DungeonServer.Hosts)
            {
                var run = h.Run;
                if (run == null || !run.Spawned) continue;
                // Fetched once per tick, and only if some run has finished spawning.
                if (players == null) players = DungeonServer.OnlinePlayers();
                foreach (var b in run.Bosses)
                {
                    if (b.Killed) continue;
                    // Per boss, so one boss throwing doesn't stop the others or the systems tick.
                    try { TickBoss(run, b, players); }
                    catch (Exception e) { Plugin.Log.LogError($"Dungeons: {b.Def.name}: {e}"); }
                }
            }
            // The dungeon systems ride the same quarter-second on the same online set.
            if (players != null)
                try { DungeonSystems.ServerTick(players); }
                catch (Exception e) { Plugin.Log.LogError($"Dungeons: systems: {e}"); }
        }

        static float _nextTick;

        public static Character Instance(BossState b)
        {
            var o = b.Zdo.IsNone() ? null : ZNetScene.instance.FindInstance(b.Zdo);
            return o != null ? o.GetComponent<Character>() : null;
        }

        static void TickBoss(DungeonServer.Run run, BossState b, List<DungeonServer.Online> players)
        {
            var c = Instance(b);
            // another server's boss body isn't ours to drive (we don't have it loaded at all)
            if (c == null || c.IsDead() || !c.IsOwner()) return;
            float now = Time.time;
            float hp = c.GetHealthPercentage();

            // Living run members inside the interior and within leash range.
            var near = players.Where(p => p.Body != null && !p.Body.IsDead()
                && run.Find(p.Name) != null
                && run.Host.Inside(p.Pos)
                && Vector3.Distance(p.Pos, c.transform.position) < b.Def.leash)
                .Select(p => p.Body).ToList();

            if (!b.Engaged)
            {
                // A boss is engaged by any of these: health below 99.9%, a player as its target,
                // or any threat entry. It also needs at least one run member near.
                bool engaging = hp < 0.999f || DungeonMobs.TargetOf(c) is Player || DungeonMobs.Threat.Of(c) != null;
                if (near.Count == 0 || !engaging) return;
                Engage(run, b, c);
            }
            // After EvadeAfter seconds with nobody near, it evades. Near last at 100 s means an
            // evade on the first tick after 108 s.
            if (near.Count > 0) b.LastNear = now;
            else if (now - b.LastNear > EvadeAfter) { Evade(run, b, c); return; }

            var m_List = b.Def.mechanics;
            for (int i = 0; i < m_List.Count; i++)
            {
                var m = m_List[i];
                switch (m.type)
                {
                    case "pulse": case "crush": case "slam": case "nova": case "cleave": case "debuff":
                    {
                        // hp is a 0..1 fraction. A belowHealth of 1 makes the mechanic live from
                        // the start of the fight.
                        if (hp > m.belowHealth) break;
                        // The first use waits m.first seconds from when the threshold is crossed,
                        // not from the engage.
                        if (!b.Armed[i])
                        {
                            b.Armed[i] = true;
                            b.NextAt[i] = now + m.first;
                        }
                        // Never two pending windups of the same mechanic.
                        if (now < b.NextAt[i] || b.Windups.Any(w => w.Mechanic == i)) break;
                        // The cooldown is at least 1 s. It is set before the target check, so a
                        // crush or cleave skipped for lack of a player target still waits a full
                        // period.
                        b.NextAt[i] = now + Mathf.Max(1f, m.every);

                        var target = DungeonMobs.TargetOf(c);
                        // focused abilities need a player target
                        if ((m.type == "crush" || m.type == "cleave") && !(target is Player)) break;
                        Start(c, b, m, i, target, near);
                        break;
                    }
                    case "adds":
                    {
                        foreach (float at in m.atHealth)
                        {
                            string key = i + ":" + at;
                            // Each threshold fires once per fight. Several crossed in one tick,
                            // such as a burst from 80% to 20%, all fire on that tick.
                            if (hp > at || b.Fired.Contains(key)) continue;
                            b.Fired.Add(key);
                            Warn(c, b, m, null);
                            SpawnAdds(run, b, c, m, near);
                        }
                        break;
                    }
                    case "shield":
                    {
                        bool shielded = AddsAlive(b) > 0;
                        // Acts only on a change, so the shield message and the ZDO write happen
                        // once per switch.
                        if (shielded == b.Shielded) break;
                        b.Shielded = shielded;
                        // The reduction is clamped to 0..1. A value of 0 on the ZDO means no
                        // shield.
                        DungeonMobs.Zdo(c).Set("ValheimMMO.D5.Shield", shielded ? Mathf.Clamp01(m.reduction) : 0f);
                        if (shielded) Warn(c, b, m, null);
                        else Player.MessageAllInRange(c.transform.position, 60f, MessageHud.MessageType.Center,
                            $"{b.Def.name}'s {m.name ?? "shield"} crumbles!");
                        break;
                    }
                    case "enrage":
                    {
                        foreach (float at in m.atHealth)
                        {
                            string key = i + ":" + at;
                            if (hp > at || b.Fired.Contains(key)) continue;
                            b.Fired.Add(key);
                            Enrage(c, b, m);
                        }
                        // Fired.Add returns false once the key exists, so the timed enrage fires
                        // once per fight.
                        if (m.afterSeconds > 0 && now - b.EngagedAt >= m.afterSeconds && b.Fired.Add(i + ":time"))
                            Enrage(c, b, m);
                        break;
                    }
                }
            }

            // Detonate windups whose wind-up is over (even if the room has emptied: the danger is on the floor).
            foreach (var w in b.Windups.Where(w => now >= w.At).ToList())
            {
                b.Windups.Remove(w);
                Fire(c, b, m_List[w.Mechanic], w.Target, near, w);
            }
            // code bosses get the mechanics table too
            string fx = "dungeon:" + b.Def.id;
            if (BossMechanics.Has(fx))
                BossMechanics.Run(new BossContext { Key = fx, Boss = c, Engaged = near, Home = b.Home,
                    SpawnAdd = (prefab, at) => MechanicAdd(run, b, prefab, at) });
        }

        /// <summary>A code mechanic's add: server-owned, leveled, in the boss's pack - what an authored adds mechanic makes.</summary>
        public static Character MechanicAdd(DungeonServer.Run run, BossState b, string prefab, Vector3 at)
        {
            // Spawned at the dungeon's base level, one higher than SpawnAdds' adds, dropped to the
            // floor below at.
            var add = SpawnMob(run, prefab, Floor(at, 1.5f),
                run.Host.Def.level, MobRank.Normal, b.Pack);
            if (add == null) return null;
            MobLevels.MarkSummoned(add);
            var az = DungeonMobs.Zdo(add).m_uid;
            b.Adds.Add(az);
            // Joining the pack makes the add answer EngagePack along with the boss's pack.
            if (run.Packs.TryGetValue(b.Pack, out var list)) list.Add(az);
            return add;
        }

        static void ResetFight(BossState b)
        {
            int n = b.Def.mechanics.Count;
            b.NextAt = new float[n];
            b.Armed = new bool[n];
            b.Fired.Clear();
            b.Windups.Clear();
            b.Stacks.Clear();
            b.LastSwing.Clear();       // stacks were built while fighting - they start when it does
            b.Engaged = b.Shielded = false;
            b.Enrage = 1f;
        }

        static void Engage(DungeonServer.Run run, BossState b, Character c)
        {
            // Each engage starts with fresh cooldowns, thresholds, windups and stacks.
            ResetFight(b);
            b.Engaged = true;
            b.EngagedAt = b.LastNear = Time.time;
            if (!string.IsNullOrEmpty(b.Def.yell))
                Player.MessageAllInRange(c.transform.position, 60f, MessageHud.MessageType.Center, b.Def.yell);
            Plugin.Log.LogInfo($"Dungeons: {b.Def.name} engaged in run {run.Id}");
        }

        /// <summary>Abandoned: back to the post, health restored, adds gone - they'll want to fight again another day.</summary>
        public static void Evade(DungeonServer.Run run, BossState b, Character c)
        {
            // Adds are destroyed and the shield and enrage keys zeroed before ResetFight, so the
            // boss's ZDO and state go back to baseline together.
            BossMechanics.Reset(c);
            foreach (var id in b.Adds)
            {
                var z = ZDOMan.instance.GetZDO(id);
                if (z != null) Destroy(z);
            }
            b.Adds.Clear();
            var boss = DungeonMobs.Zdo(c);
            boss.Set("ValheimMMO.D5.Shield", 0f);
            boss.Set("ValheimMMO.D5.Enrage", 1f);
            ResetFight(b);
            DungeonMobs.Threat.Forget(c);
            DungeonMobs.SetTarget(c, null);
            c.SetHealth(c.GetMaxHealth());
            // Both the transform and the rigidbody are moved. Otherwise the physics body could
            // pull the boss back to where it stood.
            c.transform.position = b.Home;
            var body = c.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = b.Home;
                // Unity doesn't support setting velocity on a kinematic body.
                if (!body.isKinematic) body.linearVelocity = Vector3.zero;
            }
            DungeonServer.Note(run, $"{b.Def.name} returns to its post, whole again.");
            Plugin.Log.LogInfo($"Dungeons: {b.Def.name} evades in run {run.Id}");
        }

        /// <summary>Grow the boss's enrage multiplier, report it to the balance stats and mark it on the boss.</summary>
        static void Enrage(Character c, BossState b, MechanicDef m)
        {
            // The factor is floored at 1, so enrage only grows. Two 1.5 enrages give 2.25.
            b.Enrage *= Mathf.Max(1f, m.factor);
            var run = DungeonServer.RunById(DungeonMobs.Zdo(c).GetInt("ValheimMMO.D5.Run", 0));
            if (run != null) Balance.OnEnrage("dungeon", run.Host.Def.id, run.Mythic);
            DungeonMobs.Zdo(c).Set("ValheimMMO.D5.Enrage", b.Enrage);
            Warn(c, b, m, null);
        }

        static void SpawnAdds(DungeonServer.Run run, BossState b, Character boss, MechanicDef m, List<Player> near)
        {
            // A boss with no pack list gets one here, so its adds count as pack members.
            if (!run.Packs.TryGetValue(b.Pack, out var list)) run.Packs[b.Pack] = list = new List<ZDOID>();
            for (int i = 0; i < m.adds.Count; i++)
            {
                var at = Spot(boss.transform.position,
                    boss.transform.position + Quaternion.Euler(0f, 360f * i / m.adds.Count + UnityEngine.Random.Range(-20f, 20f), 0f) * Vector3.forward * 4f);
                var add = SpawnMob(run, m.adds[i], at, run.Host.Def.level - 1, MobRank.Normal, b.Pack);
                if (add == null) continue;
                MobLevels.MarkSummoned(add);    // summons carry no experience
                var z = DungeonMobs.Zdo(add).m_uid;
                b.Adds.Add(z);
                list.Add(z);
                var t = RushTarget(boss, m.rush, near);
                if (t != null)
                {
                    // The high threat (30) keeps an add on its rush target instead of the first
                    // player to hit it.
                    DungeonMobs.Threat.Add(add, t, 30f);
                    DungeonMobs.SetTarget(add, t);
                }
            }
        }

        /// <summary>
        /// A pack bringing one more of its own in: an ordinary add, owned,
        /// levelled, joined to the pack and set on the victim if there is one.
        /// </summary>
        public static Character SummonForPack(DungeonServer.Run run,
            int pack, string prefab, Character caster, Player victim)
        {
            Vector3 at = caster.transform.position
                + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
                    * Vector3.forward * 2.5f;
            var add = SpawnMob(run, prefab,
                Spot(caster.transform.position, at), run.Host.Def.level - 1,
                MobRank.Normal, pack);
            if (add == null) return null;
            MobLevels.MarkSummoned(add);
            var z = DungeonMobs.Zdo(add).m_uid;
            if (run.Packs.TryGetValue(pack, out var list)) list.Add(z);
            DungeonPulls.Join(pack, add);
            if (victim != null)
            {
                DungeonMobs.Threat.Add(add, victim, 10f);
                DungeonMobs.SetTarget(add, victim);
            }
            return add;
        }

        static Player RushTarget(Character boss, string rush, List<Player> near)
        {
            if (near.Count == 0) return null;
            switch (rush)
            {
                case "target": return DungeonMobs.TargetOf(boss) as Player ?? near[0];
                case "random": return near[UnityEngine.Random.Range(0, near.Count)];
                // An unset or unknown rush goes for the player farthest from the boss.
                default:       return near.OrderByDescending(p => Vector3.Distance(p.transform.position, boss.transform.position)).First();
            }
        }

        public static int AddsAlive(BossState b)
        {
            int alive = 0;
            foreach (var id in b.Adds)
            {
                var o = ZNetScene.instance.FindInstance(id);
                var c = o != null ? o.GetComponent<Character>() : null;
                // Loaded here: alive means not dead. Not loaded: an add counts while its ZDO still
                // exists.
                if (c != null ? !c.IsDead() : ZDOMan.instance.GetZDO(id) != null) alive++;
            }
            return alive;
        }

        // ---------------- victim side ----------------

        public static float OnBossHit(Character boss, Player victim)
        {
            var zdo = DungeonMobs.Zdo(boss);
            BossState b;
            if (zdo == null || !ByZdo.TryGetValue(zdo.m_uid, out b) || b.Rend == null) return 1f;
            var m = b.Rend;
            float now = Time.time;
            int stacks;
            b.Stacks.TryGetValue(victim, out stacks);
            float last;
            // A gap longer than stackWindow since this player's last hit drops their stacks to 0.
            if (b.LastSwing.TryGetValue(victim, out last) && now - last > m.stackWindow) stacks = 0;

            // The multiplier uses the stacks held before this hit. With stackPct 0.05, hits go
            // 1.00, 1.05, 1.10, and so on.
            float mult = 1f + m.stackPct * stacks;
            int next = Mathf.Min(m.maxStacks, stacks + 1);
            b.LastSwing[victim] = now;
            // Players are told only when stacks rise, at 3 and at the cap. A hit at the cap says
            // nothing.
            bool told = next != stacks;
            b.Stacks[victim] = next;
            if (told && (next == 3 || next == m.maxStacks))
                victim.Message(MessageHud.MessageType.TopLeft, $"{m.name ?? "Rend"}: {next} stacks (+{Mathf.RoundToInt(m.stackPct * next * 100f)}% damage from {b.Def.name})");
            return mult;
        }

        // ---------------- gm / tests ----------------

        public static object Describe(BossState b)
        {
            var c = Instance(b);
            var z = b.Zdo.IsNone() ? null : ZDOMan.instance.GetZDO(b.Zdo);
            return new
            {
                id = b.Def.id, name = b.Def.name, killed = b.Killed, engaged = b.Engaged,
                zdo = b.Zdo.IsNone() ? null : b.Zdo.ToString(),
                spawned = c != null,
                health = c != null ? Math.Round(c.GetHealth()) : 0, maxHealth = c != null ? Math.Round(c.GetMaxHealth()) : 0, level = c != null ? MobLevels.EffectiveLevel(c) : 0,
                shielded = b.Shielded, enrage = Math.Round(b.Enrage, 2), addsAlive = AddsAlive(b),
                npc = c != null ? c.GetHoverName() : null,
                targeting = c != null && DungeonMobs.TargetOf(c) != null ? DungeonMobs.TargetOf(c).GetHoverName() : null,
                threat = c != null ? DungeonMobs.Threat.Describe(c) : new object[0],
                at = z != null ? new[] { Math.Round(z.GetPosition().x, 1), Math.Round(z.GetPosition().y, 1), Math.Round(z.GetPosition().z, 1) } : null,
                stacks = b.Stacks.Where(kv => kv.Key != null).ToDictionary(kv => kv.Key.GetPlayerName(), kv => kv.Value),
            };
        }

        /// <summary>GM/test hook: telegraph and fire the boss's cleave in the given direction without waiting.</summary>
        public static List<string> TestCleave(DungeonServer.Run run, BossState b, Vector3 dir)
        {
            var c = Instance(b) ?? throw new InvalidOperationException("the boss isn't loaded on the server");
            int i = b.Def.mechanics.FindIndex(m => m.type == "cleave");
            if (i < 0) throw new ArgumentException($"{b.Def.name} has no cleave");
            var near = DungeonServer.OnlinePlayers()
                .Where(p => p.Body != null && !p.Body.IsDead() && run.Host.Inside(p.Pos) && Vector3.Distance(p.Pos, c.transform.position) < b.Def.leash)
                .Select(p => p.Body).ToList();
            if (!b.Engaged) Engage(run, b, c);
            b.LastNear = Time.time;
            dir.y = 0f;
            // A direction shorter than 0.1 m falls back to the boss's facing. Fire runs at once,
            // without waiting for the windup.
            var w = new Windup { Mechanic = i, At = Time.time, Target = DungeonMobs.TargetOf(c), Dir = dir.sqrMagnitude > 0.01f ? dir.normalized : c.transform.forward };
            Telegraph(c, b.Def.mechanics[i], w, c.transform.position);
            Fire(c, b, b.Def.mechanics[i], w.Target, near, w);
            return LastCleaveHit;
        }

        /// <summary>GM/test hook: start one of the boss's mechanics now, with the same telegraph and detonation as the engine's own timer.</summary>
        public static string ForceMechanic(DungeonServer.Run run, BossState b, string type)
        {
            var c = Instance(b) ?? throw new InvalidOperationException("the boss isn't loaded on the server");
            int i = b.Def.mechanics.FindIndex(m => m.type == type);
            if (i < 0) throw new ArgumentException($"{b.Def.name} has no '{type}' mechanic");
            var mechanic = b.Def.mechanics[i];
            var near = DungeonServer.OnlinePlayers()
                .Where(p => p.Body != null && !p.Body.IsDead() && run.Host.Inside(p.Pos) && Vector3.Distance(p.Pos, c.transform.position) < b.Def.leash)
                .Select(p => p.Body).ToList();
            if (!b.Engaged) Engage(run, b, c);
            b.LastNear = Time.time;
            switch (type)
            {
                case "adds": Warn(c, b, mechanic, null); SpawnAdds(run, b, c, mechanic, near); break;
                case "enrage": Enrage(c, b, mechanic); break;
                case "crush": case "cleave":
                    var ct = DungeonMobs.TargetOf(c) ?? near.FirstOrDefault();   // the current target, else the first player near
                    if (ct != null) DungeonMobs.SetTarget(c, ct);
                    Start(c, b, mechanic, i, ct, near); break;
                default: Start(c, b, mechanic, i, DungeonMobs.TargetOf(c), near); break;
            }
            return $"{mechanic.type} fired at {near.Count} players near {b.Def.name}";
        }

        // ---------------- helpers ----------------

        static void Warn(Character c, BossState b, MechanicDef m, Character target)
        {
            if (string.IsNullOrEmpty(m.text)) return;
            // With no player target, {target} reads "you".
            var who = (target as Player)?.GetPlayerName() ?? "you";
            Player.MessageAllInRange(c.transform.position, 60f, MessageHud.MessageType.Center,
                m.text.Replace("{boss}", b.Def.name).Replace("{target}", who));
        }

        static void Start(Character c, BossState b, MechanicDef m, int i, Character target, List<Player> near)
        {
            Warn(c, b, m, target);
            // A negative windup counts as 0. With 0, Fire runs below and the windup is never
            // queued.
            var w = new Windup { Mechanic = i, At = Time.time + Mathf.Max(0f, m.windup), Target = target };
            var pos = c.transform.position;
            if (m.type == "cleave" && target != null)
            {
                // The cleave aims where the target stood when it was called. A target on top of
                // the boss uses the boss's facing.
                w.Dir = target.transform.position - pos;
                w.Dir.y = 0f;
                if (w.Dir.sqrMagnitude < 0.01f) w.Dir = c.transform.forward;
                w.Dir.Normalize();
            }
            if (m.type == "debuff")
                w.Marked = DebuffTargets(c, m, target, near);
            Telegraph(c, m, w, pos);
            if (m.windup <= 0f) { Fire(c, b, m, target, near, w); return; }
            b.Windups.Add(w);
        }

        public static readonly Color TelegraphColor = new Color(1.00f, 0.35f, 0.15f);
        public static readonly Color SafeColor      = new Color(0.35f, 0.95f, 0.45f);
        public static readonly Color DebuffColor    = new Color(0.68f, 0.3f, 0.95f);

        /// <summary>
        /// Show the mechanic's shape on the ground, for the length of its wind-up.
        /// </summary>
        static void Telegraph(Character c, MechanicDef m, Windup w, Vector3 pos)
        {
            // Shown for at least 0.8 s, even for a mechanic that fires at once.
            float secs = Mathf.Max(0.8f, m.windup);     // long enough to be seen
            switch (m.type)
            {
                case "pulse": case "slam": case "nova":
                    BossMechanics.Send(new BossMechanics.FxMsg {
                        Kind = "ring", At = pos, Radius = m.radius, Seconds = secs,
                        Color = TelegraphColor }, pos);
                    break;
                case "cleave":
                    BossMechanics.Send(new BossMechanics.FxMsg {
                        Kind = "cone", At = pos, To = pos + w.Dir * m.radius, Radius = m.radius,
                        Seconds = secs, Color = TelegraphColor,
                        Text = m.angle.ToString("0", CultureInfo.InvariantCulture) }, pos);
                    break;
                case "crush":
                    if (w.Target != null)
                        BossMechanics.Send(new BossMechanics.FxMsg {
                            Kind = "mark", At = w.Target.transform.position, Radius = 1.5f, Seconds = secs,
                            Color = TelegraphColor, Target = w.Target.GetZDOID() }, pos);
                    break;
                case "debuff":
                    foreach (var v in w.Marked ?? new List<Player>())
                        BossMechanics.Send(new BossMechanics.FxMsg {
                            Kind = "mark", At = v.transform.position, Radius = 1.2f, Seconds = secs,
                            Color = DebuffColor, Target = v.GetZDOID() }, pos);
                    break;
            }
            if (m.type == "nova" && m.safe == "in")   // a nova's safe inner circle
                BossMechanics.Send(new BossMechanics.FxMsg {
                    Kind = "ring", At = pos, Radius = m.safeRadius, Seconds = secs,
                    Color = SafeColor }, pos);
        }

        /// <summary>
        /// Who a debuff lands on: the boss's focus, everyone near, the farthest, or
        /// random players near the boss.
        /// </summary>
        static List<Player> DebuffTargets(Character c, MechanicDef m, Character target, List<Player> near)
        {
            int count = Mathf.Max(1, m.count);
            switch (m.targets)
            {
                case "target":
                    // "target" and "all" ignore count. With no player focus, "target" takes the
                    // first near player, if any.
                    return target is Player p1 ? new List<Player> { p1 }
                                               : near.Take(1).ToList();  // no player focus: fall back to the first near
                case "all":
                    return near.ToList();
                case "farthest":
                    return near.OrderByDescending(p => Vector3.Distance(p.transform.position, c.transform.position))
                               .Take(count).ToList();
                default:                                                 // random
                    return near.OrderBy(_ => UnityEngine.Random.value).Take(count).ToList();
            }
        }

        /// <summary>The shared cone test (distance plus facing): the telegraph and the hit use the same shape.</summary>
        public static bool InCone(Vector3 from, Vector3 dir, float radius, float angle, Vector3 point)
        {
            var d = point - from;
            d.y = 0f;
            // Flat distance only: height difference never takes a player out of the cone.
            if (d.magnitude > radius) return false;
            if (d.magnitude < 0.6f) return true;                       // on top of the boss: always hit
            // An angle of 90 hits within 45 degrees either side of dir.
            return Vector3.Angle(dir, d) <= angle * 0.5f;              // the mark's angle is the whole width
        }

        static void Fire(Character c, BossState b, MechanicDef m, Character target, List<Player> near, Windup w = null)
        {
            switch (m.type)
            {
                case "cleave":
                {
                    var dir = w != null && w.Dir != Vector3.zero ? w.Dir : c.transform.forward;
                    var hit = new List<string>();
                    foreach (var p in near)
                        if (InCone(c.transform.position, dir, m.radius, m.angle, p.transform.position))
                        {
                            // Spares the target chosen at call time. A slam spares the boss's
                            // target at fire time.
                            if (m.sparesTarget && p == target) continue;
                            Hit(c, p, m);
                            hit.Add(p.GetPlayerName());
                        }
                    LastCleaveHit = hit;
                    break;
                }
                case "nova":
                    foreach (var p in near)
                    {
                        float d = Vector3.Distance(p.transform.position, c.transform.position);
                        // With a safe inner circle, the hit band runs from safeRadius to at least
                        // 60 m. With safeRadius 6 and radius 20, players at 6 < d <= 60 are hit.
                        if (m.safe == "in" ? d > m.safeRadius && d <= Mathf.Max(m.radius, 60f)
                                           : d <= m.radius)
                            Hit(c, p, m);
                    }
                    break;
                case "debuff":
                {
                    var run = DungeonServer.RunById(DungeonMobs.Zdo(c).GetInt("ValheimMMO.D5.Run", 0));
                    // Marked players were chosen at call time. Targets are picked now only when
                    // there is no windup list.
                    var who = w?.Marked ?? DebuffTargets(c, m, target, near);
                    foreach (var p in who)
                    {
                        if (p == null || p.IsDead()) continue;
                        if (m.damage > 0f) Hit(c, p, m);               // a debuff's opener can hurt too
                        DungeonAfflictions.Apply(run, p, m.debuff, c);
                    }
                    break;
                }
                case "pulse":
                    foreach (var p in near)
                        if (Vector3.Distance(p.transform.position, c.transform.position) <= m.radius)
                            Hit(c, p, m);
                    break;
                case "crush":
                    if (target is Player pc)
                    {
                        if (pc.IsDead()) break;
                        // Beyond 6 m from the boss the crush misses.
                        if (Vector3.Distance(pc.transform.position, c.transform.position) > 6f) break;   // stepped off the mark in the window (allow a little for wind-up drift)
                        Hit(c, pc, m);
                    }
                    break;
                case "slam":
                    var spared = m.sparesTarget ? DungeonMobs.TargetOf(c) : null;
                    foreach (var p in near)
                        if (p != spared && Vector3.Distance(p.transform.position, c.transform.position) <= m.radius)
                            Hit(c, p, m);
                    break;
            }
        }

        /// <summary>Damage a player as a mechanic from any source (spirit damage unless told otherwise).</summary>
        public static void HitPlayer(Character source, Player p, float damage, string damageType, float push)
        {
            if (p == null || p.IsDead()) return;
            var m = new MechanicDef { damage = damage, damageType = damageType ?? "spirit", push = push };
            if (source != null) Hit(source, p, m); else Hit(null, p, m);
        }

        /// <summary>
        /// Damage a player as a mechanic: pushed away from the boss, of the mechanic's damage
        /// type (blunt by default), flagged while it lands.
        /// </summary>
        static void Hit(Character boss, Player p, MechanicDef m)
        {
            // Pushed away from the boss. With no source, pushed backwards from the player's own
            // facing.
            var away = boss != null ? (p.transform.position - boss.transform.position) : -p.transform.forward;
            away.y = 0f;
            var hit = new HitData
            {
                m_point = p.GetCenterPoint(),
                m_dir = away.sqrMagnitude > 0.01f ? away.normalized : (boss != null ? boss.transform.forward : Vector3.forward),
                m_pushForce = m.push,
                m_hitType = HitData.HitType.EnemyHit,
            };
            float v = Mathf.Max(0f, m.damage);
            // A null or unknown damage type lands as blunt.
            switch ((m.damageType ?? "blunt").ToLowerInvariant())
            {
                case "slash": hit.m_damage.m_slash = v; break;
                case "pierce": hit.m_damage.m_pierce = v; break;
                case "fire": hit.m_damage.m_fire = v; break;
                case "frost": hit.m_damage.m_frost = v; break;
                case "lightning": hit.m_damage.m_lightning = v; break;
                case "poison": hit.m_damage.m_poison = v; break;
                case "spirit": hit.m_damage.m_spirit = v; break;
                default: hit.m_damage.m_blunt = v; break;
            }
            if (boss != null) hit.SetAttacker(boss);
            // Cleared in finally, so an exception from Damage never leaves it set for a later
            // swing.
            MechanicHit = true;     // lets patches tell a mechanic hit from a swing
            try { p.Damage(hit); }
            finally { MechanicHit = false; }
        }
    }
}
