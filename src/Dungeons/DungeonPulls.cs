using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimMMO.Dungeons
{
    /// Clearing is a tactical decision (spatial only,
    /// not timers):
    ///
    ///   1. A pack has an aggro radius: a living player within it, and in line
    ///      of sight of a living pack member, pulls it.
    ///   2. The pulled pack and its `link:` packs claim the fight; a pack near a
    ///      pulled pack or an engaged boss joins it.
    ///   3. Patrols walk the catalog waypoints with a wait and a walk speed,
    ///      in a loop or ping-pong (`mode:`).
    ///   4. Only idle members walk, so a fight never loses its pulled member, and
    ///      a leg ends on arrival or after a stuck timeout.
    ///   5. A pulled pack that goes quiet sits again after a short grace.
    [HarmonyPatch]
    public static class DungeonPulls
    {
        // ------------------------------------------------------- configuration

        public const string AggroKey = "ValheimMMO.D5.Aggro";
        public const string PulledKey = "ValheimMMO.D5.Pulled";

        public static System.Func<Character, Player, float, float> AggroRadiusHook;

        /// The effective horizontal aggro radius: the one composition rule
        /// set by the extended-statuses pack, clamped.
        public static float AggroRadius(Character mob, Player p, float baseRadius)
        {
            // A zero or negative base short-circuits before the hook, so a hook can never give
            // aggro to a pack that has none, and TryProximity skips it.
            if (baseRadius <= 0f) return 0f;
            float r = baseRadius;
            // With no hook, or when the hook throws, r stays at the base radius. Either way the
            // result is clamped: a hook returning 80 yields 60, and a negative one yields 0.
            if (AggroRadiusHook != null && mob != null && p != null)
                try { r = AggroRadiusHook(mob, p, baseRadius); }
                catch (System.Exception e) { Plugin.Log.LogWarning("Dungeons: aggro hook: " + e.Message); }
            return Mathf.Clamp(r, 0f, 60f);
        }

        /// A run's packs: from catalog data, re-derived on a new world.
        public static IEnumerable<Pack> Of(DungeonServer.Run run)
        {
            return Packs.Values.Where(p => p.Run == run);
        }

        public static Pack ById(int pack)
        {
            Pack p;
            return Packs.TryGetValue(pack, out p) ? p : null;
        }

        /// The pack a creature fields for, or null.
        public static Pack OfMob(Character c)
        {
            ZDO z = DungeonMobs.Zdo(c);
            Pack p;
            return z != null && ByMob.TryGetValue(z.m_uid, out p) ? p : null;
        }

        public static float DefaultAggro
        {
            // With no config bound this is 12. A configured 100 becomes 40 and 0.5 becomes 2.
            get { return Mathf.Clamp(DungeonServer.AggroRadius?.Value ?? 12f, 2f, 40f); }
        }

        // ------------------------------------------------------ registration

        public static Pack Register(DungeonServer.Run run, int index, int packId,
            PackDef def, Vector3 center, List<Character> mobs)
        {
            DungeonDef dungeon = run.Host.Def;
            Pack p = new Pack { Run = run, Def = def, Id = packId, Index = index, Center = center, LegStarted = Time.time };
            // The pack's own aggro wins, then the dungeon's, then the configured default.
            p.Aggro = def.aggro > 0f ? def.aggro
                : dungeon.aggro > 0f ? dungeon.aggro : DefaultAggro;

            foreach (Character c in mobs)
            {
                ZDO z = DungeonMobs.Zdo(c);
                // A creature with no ZDO is never tracked: it is not in Initial, Offsets or ByMob.
                if (z == null) continue;
                p.Initial.Add(z.m_uid);

                // Dispersal around the room centre so the pack really is the fight.
                Vector3 d = c.transform.position - center;
                d.y = 0f;
                // Each member keeps 60% of its spawn offset, capped at 1.5 m, so the pack walks
                // and stands in a tight cluster. A member 2 m out keeps 1.2 m; one 4 m out keeps
                // 1.5 m.
                p.Offsets[z.m_uid] = Vector3.ClampMagnitude(d * 0.6f, 1.5f);

                z.Set(AggroKey, p.Aggro);
                z.Set(PulledKey, 0);
                ByMob[z.m_uid] = p;
            }

            // A patrol needs at least two points to walk between; fewer is a
            // mis-placed pack (the catalog invariants say the same), so it sits.
            if (def.patrol != null && def.patrol.points.Count >= 2)
            {
                // Route is kept only when at least two waypoints resolve; otherwise the pack
                // sits.
                p.Route = RouteOf(run.Host, def, center);
                if (p.Route.Count >= 2)
                    foreach (Character c in mobs)
                    {
                        // Walking must read as walking: the engine default runs
                        // and lets a runner swing (a ghoul must not be faster
                        // than a pulling player), so a declared speed walks the
                        // whole pack, which walks as one.
                        if (def.patrol.speed > 0f) c.m_walkSpeed = def.patrol.speed;
                    }
                else p.Route = null;
            }

            Packs[packId] = p;
            return p;
        }

        /// A pack member spawned after the claim (a replacement, in a later
        /// increment) joins the fight that its pack is in.
        public static void Join(int packId, Character c)
        {
            Pack p;
            if (!Packs.TryGetValue(packId, out p)) return;
            ZDO z = DungeonMobs.Zdo(c);
            if (z == null) return;
            ByMob[z.m_uid] = p;
            // A late joiner walks straight to the waypoint with no offset. It is not added to
            // Initial, so it never counts toward InitialAlive or Cleared.
            p.Offsets[z.m_uid] = Vector3.zero;
            // The new member mirrors the pack's current pulled state.
            z.Set(PulledKey, p.Pulled ? 1 : 0);
        }

        /// Waypoints in the room's frame, resolved once (CONTENT config
        /// semantics: a waypoint names a room or uses the pack's).
        private static List<Vector3> RouteOf(DungeonServer.Host h, PackDef def, Vector3 center)
        {
            List<Vector3> route = new List<Vector3>();
            foreach (WaypointDef w in def.patrol.points)
            {
                if (h.Built != null)
                {
                    Vector3 v; float g;
                    // The room is chosen from the waypoint, then the patrol, then the pack. A
                    // waypoint that does not resolve is dropped without notice, which can shorten
                    // the route.
                    if (DungeonBuilt.Spot(h, w.room ?? def.patrol.room ?? def.room,
                        w.x, w.z, out v, out g)) route.Add(v);
                }
                else route.Add(center + new Vector3(w.x, 0f, w.z));
            }
            return route;
        }

        public static void Forget(DungeonServer.Run run)
        {
            // ToList is required because Packs is modified inside the loop.
            foreach (Pack p in Packs.Values.Where(x => x.Run == run).ToList())
            {
                Packs.Remove(p.Id);
                // ByMob entries were added alongside Offsets, in Register and Join, so
                // Offsets.Keys covers every mob mapped to this pack.
                foreach (ZDOID u in p.Offsets.Keys) ByMob.Remove(u);
            }
        }

        public static void Clear()
        {
            Packs.Clear();
            ByMob.Clear();
        }

        // ------------------------------------------------------------- pulling

        /// Claims the pack and its links.
        public static void Pull(Pack p, Character player, string why, HashSet<int> seen = null)
        {
            if (p == null || player == null) return;
            seen = seen ?? new HashSet<int>();
            // The seen set stops recursion on link cycles: a pack reached twice in one chain is
            // claimed once.
            if (!seen.Add(p.Id)) return;

            // A re-pull of a pack that is already pulled still refreshes every member's flag,
            // threat and target. It just does not restamp or log the pull.
            bool activated = !p.Pulled;
            if (activated)
            {
                p.Pulled = true;
                p.PulledAt = Time.time;
                p.PulledBy = player is Player pl ? pl.GetPlayerName() : player.m_name;
                p.PulledWhy = why;
                p.Pulls++;
                Note(p.Def.id + "|" + why + "|" + p.PulledBy);
            }

            foreach (Character c in Alive(p))
            {
                ZDO z = DungeonMobs.Zdo(c);
                if (z != null) z.Set(PulledKey, 1);
                if (!c.IsOwner()) continue;
                // Only owners touch threat and target, and only when empty, so an existing fight's
                // focus is never overwritten.
                if (DungeonMobs.Threat.Of(c) == null)
                    DungeonMobs.Threat.Add(c, player, 1f);
                if (DungeonMobs.TargetOf(c) == null) DungeonMobs.SetTarget(c, player);
            }

            // A re-pull reaches the links only on a hit.
            if (!activated && why != "hit") return;
            foreach (string link in p.Def.link ?? new List<string>())
            {
                Pack q = Packs.Values.FirstOrDefault(x => x.Run == p.Run && x.Def.id == link);
                if (q != null && !seen.Contains(q.Id)) Pull(q, player, "linked", seen);
            }
            // And a pack that links TO this one (a warder pulls its own room).
            foreach (Pack q in Packs.Values.Where(x =>
                x.Run == p.Run && x != p && !seen.Contains(x.Id) &&
                (x.Def.link ?? new List<string>()).Contains(p.Def.id)).ToList())
                Pull(q, player, "linked", seen);
        }

        static void Note(string line)
        {
            Log.Add(string.Format("{0:0.0} {1}", Time.time, line));
            // The log is a rolling window of the last 80 entries, formatted like "12.3
            // packid|aggro|Name".
            if (Log.Count > 80) Log.RemoveAt(0);
        }

        public static List<Character> Alive(Pack p)
        {
            List<Character> keep = new List<Character>();
            if (ZNetScene.instance == null) return keep;
            // Offsets, not Initial, so late joiners count. Unloaded members have no instance and
            // are left out.
            foreach (ZDOID u in p.Offsets.Keys)
            {
                GameObject go = ZNetScene.instance.FindInstance(u);
                Character c = go != null ? go.GetComponent<Character>() : null;
                if (c != null && !c.IsDead()) keep.Add(c);
            }
            return keep;
        }

        /// Members of the pack that are still standing somewhere in the
        /// simulation (loaded and alive, or unloaded but still recorded), as
        /// decided when it spawned.
        public static int InitialAlive(Pack p)
        {
            int n = 0;
            foreach (ZDOID u in p.Initial)
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(u) : null;
                Character c = go != null ? go.GetComponent<Character>() : null;
                // A loaded member counts while alive. An unloaded one counts while its ZDO still
                // exists, so a pack out of range is not taken for cleared.
                if (c != null ? !c.IsDead() : ZDOMan.instance.GetZDO(u) != null) n++;
            }
            return n;
        }
        static int _mask;
        private static int Mask
        {
            // Resolved lazily and cached, with 0 meaning not yet resolved.
            get { return _mask != 0 ? _mask : _mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain"); }
        }

        public static bool InSight(Character mob, Character p)
        {
            // Any hit on these layers between the two centre points blocks sight, and trigger
            // colliders are ignored.
            return !Physics.Linecast(mob.GetCenterPoint(), p.GetCenterPoint(), Mask, QueryTriggerInteraction.Ignore);
        }

        // ----------------------------------------------------------- sim work

        public static void Tick(List<DungeonServer.Online> online)
        {
            if (Packs.Count == 0) return;
            float now = Time.time;
            // ToList is required because stale packs are removed mid-loop.
            foreach (Pack p in Packs.Values.ToList())
            {
                DungeonServer.Run run = p.Run;
                // A pack whose run is no longer the host's current run is dropped.
                if (run.Host.Run != run) { Packs.Remove(p.Id); continue; }

                List<Character> alive = Alive(p);
                if (alive.Count == 0)
                {
                    // Cleared is set once and only when nothing from the spawn set is loaded alive
                    // or still recorded.
                    if (!p.Cleared && InitialAlive(p) == 0) p.Cleared = true;
                    continue;
                }
                // Only the peer that owns a member drives the pack, so two peers never pull or
                // walk it at once.
                if (!alive.Any(c => c.IsOwner())) continue; // another host's area

                if (p.Pulled)
                {
                    // Quiet pack (no hits, nobody near) sits again, after a grace.
                    if (now - p.PulledAt > 3f &&
                        alive.All(c => DungeonMobs.Threat.Of(c) == null &&
                                       !(DungeonMobs.TargetOf(c) is Player)))
                    {
                        p.Pulled = false;
                        foreach (Character c in alive)
                        {
                            ZDO z = DungeonMobs.Zdo(c);
                            if (z != null) z.Set(PulledKey, 0);
                        }
                        // Patrol time starts when the pack is allowed to walk,
                        // not when the fight began (a stand would trip the
                        // stuck timeout mid-walk). A track waited in place
                        // resumes where it was, and the timeout exists for a
                        // mover that is genuinely blocked.
                        p.LegStarted = now;
                        Note(p.Def.id + "|idle|");
                    }
                    // A pulled pack never re-checks proximity, joining or walking until it
                    // settles.
                    continue;
                }

                // Aggro is checked first, then joining a nearby fight, then the patrol. At most
                // one pull happens per pack per tick.
                if (TryProximity(p, alive, online)) continue;
                // Advance runs only for a pack with a route that TryJoin did not pull.
                if (!TryJoin(p, alive))
                    if (p.Route != null) Advance(p, alive, now);
            }
        }

        private static bool TryProximity(Pack p, List<Character> alive, List<DungeonServer.Online> online)
        {
            foreach (DungeonServer.Online o in online)
            {
                Player pl = o.Body;
                if (pl == null || pl.IsDead() || ValheimMMO.World.DeathSystem.IsSpirit(pl) ||
                    pl.InGhostMode()) continue;
                // Only players registered in this pack's run can pull it.
                if (p.Run.Find(o.Name) == null) continue;
                // The prevention layer's business: a sanctuary, a ward past
                // its warning.
                if (ValheimMMO.World.AggroRules.Protected(pl) > 0f) continue;
                foreach (Character c in alive)
                {
                    // The radius is computed per member because the hook receives the mob.
                    float radius = AggroRadius(c, pl, p.Aggro);
                    if (radius <= 0f) continue;
                    if (Vector3.Distance(c.transform.position, pl.transform.position) > radius) continue;
                    if (!InSight(c, pl)) continue;
                    Pull(p, pl, "aggro");
                    return true;
                }
            }
            return false;
        }

        // A pack joins the fight of a pulled pack of the same run, or of an
        // engaged boss, that comes within its aggro range.
        private static bool TryJoin(Pack p, List<Character> alive)
        {
            foreach (Pack q in Packs.Values)
            {
                if (q == p || q.Run != p.Run || !q.Pulled) continue;
                foreach (Character t in Alive(q))
                {
                    Player player = DungeonMobs.TargetOf(t) as Player;
                    if (player == null) continue;
                    foreach (Character c in alive)
                    {
                        // The join range is the joining pack's own aggro, measured from any of its
                        // members to a fighting member of the other pack.
                        if (Vector3.Distance(c.transform.position, t.transform.position) > p.Aggro) continue;
                        if (!InSight(c, t)) continue;
                        Pull(p, player, "joins");
                        return true;
                    }
                }
            }
            foreach (DungeonEncounters.BossState b in p.Run.Bosses)
            {
                if (b.Killed || !b.Engaged) continue;
                Character boss = DungeonEncounters.Instance(b);
                if (boss == null) continue;
                // A joining pack is pulled onto the player the boss is targeting.
                Player pl = DungeonMobs.TargetOf(boss) as Player;
                if (pl == null) continue;
                if (alive.Any(c => Vector3.Distance(c.transform.position, boss.transform.position) <= p.Aggro))
                {
                    Pull(p, pl, "joins");
                    return true;
                }
            }
            return false;
        }

        // ---------------------------------------------------------- walking

        private static void Advance(Pack p, List<Character> alive, float now)
        {
            if (now < p.WaitUntil) return;

            // The first loaded member alone decides arrival and stuck for the whole pack.
            Character leader = alive[0];
            ZDO zd = DungeonMobs.Zdo(leader);
            Vector3 where = p.Route[p.Next] +
                (zd != null && p.Offsets.TryGetValue(zd.m_uid, out Vector3 off) ? off : Vector3.zero);
            bool arrived = Utils.DistanceXZ(leader.transform.position, where) < 1.2f;
            // After 25 s on one leg the pack moves on even if the leader has not arrived.
            bool stuck = now - p.LegStarted > 25f;
            if (!arrived && !stuck) return;

            p.WaitUntil = now + Mathf.Max(0f, p.Def.patrol.wait);
            // The leg clock starts when the wait ends, so a long wait does not count toward the
            // stuck timeout.
            p.LegStarted = p.WaitUntil;

            int n = p.Route.Count;
            if (p.Def.patrol.mode == "pingpong")
            {
                // Ping-pong turns at either end. With 3 points, Next 2 and Dir 1, Dir becomes -1
                // and Next becomes 1.
                if (p.Next + p.Dir >= n || p.Next + p.Dir < 0) p.Dir = -p.Dir;
                p.Next = Mathf.Clamp(p.Next + p.Dir, 0, n - 1);
            }
            else p.Next = (p.Next + 1) % n;
        }

        /// The point this creature patrols toward this tick, and whether it
        /// should hold still (waiting). False for a creature that is not an
        /// idle member of a patrolling pack.
        public static bool WalkTarget(Character c, out Vector3 at, out bool waiting)
        {
            at = Vector3.zero; waiting = false;
            if (ByMob.Count == 0) return false;
            ZDO z = DungeonMobs.Zdo(c);
            Pack p;
            if (z == null || !ByMob.TryGetValue(z.m_uid, out p) || p.Route == null || p.Pulled)
                return false;
            waiting = Time.time < p.WaitUntil;
            at = p.Route[p.Next] + (p.Offsets.TryGetValue(z.m_uid, out Vector3 o) ? o : Vector3.zero);
            return true;
        }

        static readonly AccessTools.FieldRef<BaseAI, Character> AiCharacter =
            AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        static readonly AccessTools.FieldRef<MonsterAI, Character> AiTarget =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        static readonly System.Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            AccessTools.MethodDelegate<System.Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo"));
        static readonly System.Action<BaseAI> StopMoving =
            AccessTools.MethodDelegate<System.Action<BaseAI>>(AccessTools.Method(typeof(BaseAI), "StopMoving"));
        static readonly System.Action<BaseAI, Vector3> LookAt =
            AccessTools.MethodDelegate<System.Action<BaseAI, Vector3>>(AccessTools.Method(typeof(BaseAI), "LookAt"));

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        static bool MonsterAI_UpdateAI(MonsterAI __instance, float dt, ref bool __result, bool __runOriginal)
        {
            // The prefix respects a higher-priority prefix that already skipped the method, and
            // stays out of the way when nothing is tracked and nothing is casting.
            if (!__runOriginal || (ByMob.Count == 0 && !DungeonCasts.AnyCasting)) return true;
            Character me = AiCharacter(__instance);
            if (me == null || !me.IsOwner() || me.IsDead()) return true;

            // A committed cast wins over the patrol and over combat.
            if (DungeonCasts.CastingTarget(me, out Vector3 casting))
            {
                StopMoving(__instance);
                // A zero vector means the cast has no point to face.
                if (casting != Vector3.zero) LookAt(__instance, casting);
                __result = true;
                return false;
            }

            // An engaged or returning creature fights as vanilla left it: the
            // walk only drives an idle member, so a pull never loses its own
            // member and a disengage never walks.
            if (AiTarget(__instance) != null || ValheimMMO.World.CreatureAI.IsReturning(me))
                return true;

            if (!WalkTarget(me, out Vector3 at, out bool waiting)) return true;

            // Arrival (1.2 m, judged on the leader) is looser than this stop distance (0.8 m), so
            // the leg usually advances before the leader halts.
            if (waiting || Utils.DistanceXZ(me.transform.position, at) < 0.8f) StopMoving(__instance);
            else MoveTo(__instance, dt, at, 0.5f, false);
            // Returning false skips vanilla UpdateAI for this tick, so the patrol fully owns the
            // idle member.
            __result = true;
            return false;
        }

        // An unpulled pack member senses a player only within the pack's
        // aggro radius, unless it already holds threat on that player.
        [HarmonyPatch(typeof(BaseAI), "CanSenseTarget", typeof(Character))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        static void BaseAI_CanSenseTarget(BaseAI __instance, Character target, ref bool __result)
        {
            // This only ever narrows a positive sense to false and never grants one. Pulled packs
            // and non-players are untouched.
            if (!__result || !(target is Player pl) || ByMob.Count == 0) return;
            Character me = AiCharacter(__instance);
            Pack p = me != null ? OfMob(me) : null;
            if (p == null || p.Pulled) return;
            // Living threat (taunts, bosses and events use it) still keeps the
            // focus.
            if (ValheimMMO.World.Threat.Of(me) is ValheimMMO.World.Threat.Table t &&
                t.Values.ContainsKey(pl)) return;
            if (Vector3.Distance(me.transform.position, pl.transform.position) >
                AggroRadius(me, pl, p.Aggro)) __result = false;
        }

        // ------------------------------------------------------- diagnostics

        public static object Describe(Pack p)
        {
            // Positions are rounded to 0.1 m, and waypoints carry only x and z. Waypoints are null
            // for a pack without a route.
            return new
            {
                pack = p.Def.id, packId = p.Id, aggro = p.Aggro,
                pulled = p.Pulled, pulledBy = p.PulledBy, pulledWhy = p.PulledWhy, pulls = p.Pulls,
                route = p.Route != null, next = p.Next, link = (p.Def.link ?? new List<string>()).ToArray(),
                cleared = p.Cleared, alive = Alive(p).Count, initial = p.Initial.Count,
                initialAlive = InitialAlive(p),
                at = Alive(p).Select(c => new[]{ System.Math.Round((double)c.transform.position.x, 1),
                    System.Math.Round((double)c.transform.position.y, 1), System.Math.Round((double)c.transform.position.z, 1)}).ToArray(),
                waypoints = p.Route?.Select(v => new[]{ System.Math.Round((double)v.x, 1), System.Math.Round((double)v.z, 1) }).ToArray(),
            };
        }

        // ------------------------------------------------------------- state

        public sealed class Pack
        {
            public DungeonServer.Run Run;
            public PackDef Def;
            public int Id;
            public int Index;
            public float Aggro;
            public Vector3 Center;
            public List<Vector3> Route;
            /// <summary>
            /// Index into Route of the waypoint currently walked to.
            /// </summary>
            public int Next;
            /// <summary>
            /// Time.time until which the pack holds at its last waypoint.
            /// </summary>
            public float WaitUntil;
            public float LegStarted;
            public bool Pulled;
            public float PulledAt;
            public string PulledBy;
            public string PulledWhy;
            public int Pulls;
            public bool Cleared;
            /// <summary>
            /// The spawn set, fixed at Register; Offsets also holds later joiners.
            /// </summary>
            public readonly List<ZDOID> Initial = new List<ZDOID>();
            public readonly Dictionary<ZDOID, Vector3> Offsets = new Dictionary<ZDOID, Vector3>();
            public int Dir = 1; // ping-pong direction
        }

        /// <summary>
        /// Keyed by pack id; registering the same id again replaces the entry.
        /// </summary>
        static readonly Dictionary<int, Pack> Packs = new Dictionary<int, Pack>();
        static readonly Dictionary<ZDOID, Pack> ByMob = new Dictionary<ZDOID, Pack>();
        public static readonly List<string> Log = new List<string>();

    }
}
