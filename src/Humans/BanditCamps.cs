using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.Humans {
    /// <summary>
    /// Bandit camps: for every roster band, three camps found by a ring search out from the band's own camp (or the start
    /// temple for the starter band), plus one patrol walking a route around the band's stronghold (camp 0). A camp's
    /// garrison spawns while players are near, respawns after a delay (longer for the leader), and goes away once nobody
    /// has been close for a while. A camp under an enabled ward stays empty. When the leader calls, two extra warriors
    /// join the camp until it has been quiet for a while.
    /// </summary>
    public static class BanditCamps {
        /// <summary>
        /// This key holds the camp id on every spawned ZDO. Adopt, IsOrphan and LeaderPastLeash
        /// find humans by it in saved worlds.
        /// </summary>
        public const string KeyCamp = "ValheimMMO.BanditCamp";
        public const string KeyExtra = "ValheimMMO.BanditExtra";
        /// <summary>
        /// Rings are 50 m apart. The starter search runs 450, 500, … 1800 m, which is 28 rings per
        /// pass.
        /// </summary>
        const float RingStep = 50f;
        public const int CallWarriors = 2;
        public const float CallQuiet = 30f;
        public const int PerBand = 3; // camps per roster band
        public const float CampRadius = 22f;
        public const float ActiveRange = 150f;
        public const float IdleDespawn = 300f;
        public const float Respawn = 300f;
        public const float LeaderRespawn = 900f;
        public const float MeadowsMinDist = 450f;
        public const float TownMargin = 150f;
        public const float Apart = 350f;
        public const float PatrolRadius = 110f;
        public const float DecorRange = 140f;
        public const float DecorHide = 190f;

        public static int Spawned { get; private set; }
        public static int Removed { get; private set; }

        static List<Camp> _camps;
        static WorldGenerator _gen;
        static float _next;

        public sealed class Camp {
            public string Id;
            public HumanRoster.Band Band;
            public int Index;
            public Vector3 Center;
            public float Yaw;
            public bool Stronghold;
            public bool Patrol;
            public bool Relaxed; // found on a later, less strict search pass
            public readonly List<Vector3> Route = new List<Vector3>();
        }

        sealed class Slot {
            public string Prefab;
            public Archetype Kind;
            public ZDOID Zdo = ZDOID.None;
            /// <summary>
            /// The far-past default makes a new slot spawn at once, the leader included.
            /// </summary>
            public float DeadSince = -10000f;
        }

        sealed class Post {
            public Camp Camp;
            public float NextWardCheck;
            public bool Adopted;
            public bool Active;
            public string Blocked;
            public readonly List<Slot> Slots = new List<Slot>();
            public float LastNear = -10000f;
            public readonly List<ZDOID> Extras = new List<ZDOID>();
            public ZDOID CalledFor = ZDOID.None;
            /// <summary>
            /// −1 means no quiet period is being timed.
            /// </summary>
            public float QuietSince = -1f;
            /// <summary>
            /// This grows only modulo the route length and is always used modulo Route.Count.
            /// </summary>
            public int Waypoint;
        }

        static readonly Dictionary<string, Post> Posts = new Dictionary<string, Post>();

        public static List<Camp> All {
            get {
                var gen = WorldGenerator.instance;
                if (gen == null) return new List<Camp>();
                if (gen != _gen) { _camps = null; _gen = gen; Posts.Clear(); }
                // The cache holds for the life of one WorldGenerator. A new generator means a new
                // world, so the camps and every post are dropped.
                if (_camps != null) return _camps;
                // This runs before the town camps or start temple exist. A new empty list is
                // returned and nothing is cached, so the search runs again on a later call.
                if (ValheimMMO.World.Camps.All.Count == 0 || !ValheimMMO.World.WorldUtil.TryGetStartTemple(out var start))
                    return new List<Camp>();

                var camps = new List<Camp>();
                foreach (var band in HumanRoster.All) {
                    Vector3? origin = band.Camp == "starter" ? start
                        : ValheimMMO.World.Camps.Get(band.Camp)?.Position;
                    if (origin == null) { Plugin.Log.LogWarning($"Bandit camps: no {band.Camp} camp in this world, no {band.Name}"); continue; }
                    // Camps found so far are passed as taken, so each band keeps apart from the
                    // bands before it. Roster order decides who gets the better spots.
                    for (var index = 0; index < PerBand; index++) { var c = Find(band, index, origin.Value, start, camps, gen); if (c != null) camps.Add(c); }
                    Camp hold = camps.FirstOrDefault(c => c.Band == band && c.Stronghold);
                    // Only index 0 is a stronghold. When camp 0 finds no spot, the band gets no
                    // patrol.
                    if (hold != null) camps.Add(PatrolOf(hold, gen));
                }

                _camps = camps;
                Plugin.Log.LogInfo("Bandit camps: " + string.Join(", ", camps.Where(c => !c.Patrol).Select(c =>
                    $"{c.Id} {c.Center.x:0},{c.Center.z:0}{(c.Relaxed ? " (relaxed)" : "")}").ToArray()));
                return _camps;
            }
        }

        public static Camp Get(string id) { return All.FirstOrDefault(c => c.Id == id); }
        /// Looks a camp up by id; an id whose camp does not exist falls back to camp 0 of the same band.
        public static Camp Resolve(string id) {
            Camp c = Get(id);
            if (c != null || string.IsNullOrEmpty(id)) return c;
            int colon = id.IndexOf(':');
            // For example, a missing "x:2" becomes "x:0". The result is null for an id with no
            // colon or a leading colon, or when camp 0 is missing too.
            return colon > 0 ? Get(id.Substring(0, colon) + ":0") : null;
        }
        public static IEnumerable<Camp> OfBand(HumanRoster.Band band) { return All.Where(c => c.Band == band && !c.Patrol); }

        static Camp Find(HumanRoster.Band band, int index, Vector3 origin, Vector3 start, List<Camp> taken, WorldGenerator gen) {
            string id = band.Id + ":" + index;
            uint h = Quests.QuestAreas.Hash("bandits:" + id);
            // Bearing and yaw come from one deterministic hash of the camp id, so a given world
            // always yields the same camps. h % 3600 gives tenth-degree steps (900 is a quarter
            // turn), and h / 3600 feeds the yaw from other bits.
            float bearing = (float)(h % 3600u) / 3600f * Mathf.PI * 2f;
            // Meadows camps keep clear of the start; every other band keeps 300 m from its own camp.
            float minDist = band.Camp == "starter" ? MeadowsMinDist : 300f;
            float maxDist = band.Camp == "starter" ? 1800f : 2200f;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : CallQuiet;
            float standHeight = water + (band.Biome == Heightmap.Biome.Swamp ? 0.6f : 3f);
            float standBelow = water + (band.Biome == Heightmap.Biome.Swamp ? -1f : 1.5f);
            // Pass one wants the whole site inside the biome, on flat ground and clear of lava; later passes relax that,
            // the last one also reaches further out, and camps may sit closer together.
            for (int pass = 0; pass < 3; pass++) {
                float near = minDist;
                // The last pass reaches 1.6 times further: 2880 m for the starter band and 3520 m
                // for the others.
                while (near <= (pass < 2 ? maxDist : maxDist * 1.6f)) {
                    // This gives about one sample per 25 m of ring, with at least 24 on small
                    // rings. At 450 m that is round(2π·450/25) = 113 points, and at 300 m it is
                    // 75.
                    int steps = Mathf.Max(24, Mathf.RoundToInt(2f * Mathf.PI * near / 25f));
                    for (int i = 0; i < steps; i++) {
                        // Each ring starts at the hashed bearing, and rings grow outward, so the
                        // first hit is on the nearest ring that has a fitting spot.
                        float bearingNow = bearing + i * Mathf.PI * 2f / steps;
                        float x = origin.x + Mathf.Cos(bearingNow) * near, z = origin.z + Mathf.Sin(bearingNow) * near;
                        if (gen.GetBiome(x, z, 0.02f, false) != band.Biome) continue;
                        float y = gen.GetHeight(x, z);
                        if (y < standHeight || !Dry(gen, x, z, CallQuiet, standBelow)) continue;
                        if (pass == 0 && !(Inside(gen, band.Biome, x, z, CallQuiet) && Rough(gen, x, z, y) <= 3.5f)) continue;
                        // Pass one also samples lava on the camp radius around the spot. Later
                        // passes check only the centre.
                        if ((pass == 0 ? Lava(x, z, CampRadius) : Lava(x, z, 0f))) continue;
                        var at = new Vector3(x, y, z);
                        // Bands other than the starter one also keep MeadowsMinDist from the start
                        // temple.
                        if (band.Camp != "starter" && Utils.DistanceXZ(at, start) < MeadowsMinDist) continue;
                        if (ValheimMMO.World.Camps.All.Any(c => Utils.DistanceXZ(c.Position, at) < ValheimMMO.Territory.CampNoBuild.LegacyRadiusOf(c) + TownMargin)) continue;
                        // Passes one and two keep camps 350 m apart, and the last pass keeps 175
                        // m. Patrols are skipped because they share their stronghold's centre.
                        float apart = pass < 2 ? Apart : 175f;
                        if (taken.Any(c => !c.Patrol && Utils.DistanceXZ(c.Center, at) < apart)) continue;
                        return new Camp { Id = id, Band = band, Index = index, Center = at,
                            Yaw = (h / 3600u) % 360u, Stronghold = index == 0, Relaxed = pass > 0 };
                    }
                    near += RingStep;
                }
            }
            Plugin.Log.LogWarning($"Bandit camps: no spot for {id} ({band.Biome}) within {maxDist * 1.6f:0} m of {band.Camp}; its quests use the band's stronghold");
            return null;
        }

        /// The stronghold's patrol: a route of up to six waypoints around the stronghold, each on dry ground in the band's
        /// biome, clear of lava and of town camps. Without at least two waypoints the patrol holds the stronghold itself.
        static Camp PatrolOf(Camp hold, WorldGenerator gen) {
            var p = new Camp { Id = hold.Band.Id + ":patrol", Band = hold.Band, Index = -1, Center = hold.Center, Patrol = true };
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : CallQuiet;
            float need = water + (hold.Band.Biome == Heightmap.Biome.Swamp ? -1f : 1f);
            // Pass one checks a wider dry ring; pass two a tighter one, a metre lower.
            for (int pass = 0; pass < 2 && p.Route.Count < 2; pass++) {
                p.Route.Clear();
                float steep = pass == 0 ? 6f : 2.5f;
                float height = pass == 0 ? need : need - 1f;
                for (int k = 0; k < 6; k++) {
                    float b = (hold.Yaw + (k * 360f / 6f)) * Mathf.Deg2Rad;
                    // Reaches are tried from the outside in, and the first that passes becomes
                    // that direction's waypoint. A direction where none passes adds nothing.
                    foreach (float reach in new[] { PatrolRadius, 77f, 49.5f, 33f }) {
                        float x = hold.Center.x + Mathf.Cos(b) * reach, z = hold.Center.z + Mathf.Sin(b) * reach;
                        if (gen.GetHeight(x, z) < height) continue;
                        if (gen.GetBiome(x, z, 0.02f, false) != hold.Band.Biome) continue;
                        if (Lava(x, z, 0f) || !Dry(gen, x, z, steep, height)) continue;
                        var at = new Vector3(x, gen.GetHeight(x, z), z);
                        // The walk between waypoints has to stay dry too (not checked in the swamp).
                        var prev = p.Route.Count > 0 ? p.Route[p.Route.Count - 1] : hold.Center;
                        if (hold.Band.Biome != Heightmap.Biome.Swamp && !DryLine(gen, prev, at, height)) continue;
                        // Waypoints need only 40 m beyond a town's no-build radius, against
                        // TownMargin for camp sites.
                        if (ValheimMMO.World.Camps.All.Any(c => Utils.DistanceXZ(c.Position, at) < ValheimMMO.Territory.CampNoBuild.LegacyRadiusOf(c) + 40f)) continue;
                        p.Route.Add(at);
                        break;
                    }
                }
            }
            // The route is never empty afterwards. Where, Spawn and Walk index it modulo its count
            // and rely on that.
            if (p.Route.Count < 2) p.Route.Add(hold.Center);
            return p;
        }

        static bool Dry(WorldGenerator gen, float x, float z, float radius, float above) {
            // Twelve points 30° apart are checked on rings at half the radius and at the full
            // radius. The centre itself is not checked here.
            foreach (float ring in new[] { radius * 0.5f, radius }) for (int i = 0; i < 12; i++) {
                float a = i * Mathf.PI / 6f;
                if (gen.GetHeight(x + Mathf.Cos(a) * ring, z + Mathf.Sin(a) * ring) < above) return false;
            }
            return true;
        }
        static bool DryLine(WorldGenerator gen, Vector3 a, Vector3 b, float above) {
            // Samples are about 8 m apart and the endpoints are excluded. A 110 m leg gives n = 14
            // and 13 interior checks, and a zero-length leg checks nothing.
            int n = Mathf.Max(1, Mathf.CeilToInt(Utils.DistanceXZ(a, b) / 8f));
            for (int i = 1; i < n; i++) { var p = Vector3.Lerp(a, b, (float)i / n); if (gen.GetHeight(p.x, p.z) < above) return false; }
            return true;
        }

        static bool Inside(WorldGenerator gen, Heightmap.Biome biome, float x, float z, float r) {
            for (int i = 0; i < 8; i++) {
                float a = i * Mathf.PI / 4f;
                if (gen.GetBiome(x + Mathf.Cos(a) * r, z + Mathf.Sin(a) * r, 0.02f, false) != biome) return false;
            }
            return true;
        }
        static bool Lava(float x, float z, float r) {
            if (ZoneSystem.IsLavaPreHeightmap(new Vector3(x, 0f, z), 0.3f)) return true;
            if (r <= 0f) return false;
            for (int i = 0; i < 8; i++) {
                float a = i * Mathf.PI / 4f;
                if (ZoneSystem.IsLavaPreHeightmap(new Vector3(x + Mathf.Cos(a) * r, 0f, z + Mathf.Sin(a) * r), 0.3f)) return true;
            }
            return false;
        }
        /// Biggest height difference from the middle over eight directions, out to the camp radius.
        static float Rough(WorldGenerator gen, float x, float z, float h) {
            // Samples lie at 6, 14 and 22 m in each of eight directions, which makes 24 heights.
            float max = 0f; for (int i = 0; i < 8; i++) { float a = i * Mathf.PI / 4f; for (float r = 6f; r <= CampRadius; r += 8f) max = Mathf.Max(max, Mathf.Abs(gen.GetHeight(x + Mathf.Cos(a) * r, z + Mathf.Sin(a) * r) - h)); }
            return max;
        }

        /// The nearest band camp to a kill target string (HumanRoster victim ids, '|' for either band), or null.
        public static Camp NearestFor(string killTarget, Vector3 from) {
            if (string.IsNullOrEmpty(killTarget)) return null;
            Camp best = null; float bestDist = float.MaxValue;
            // Parts that do not parse are skipped. A leader target only matches strongholds, and
            // on equal distance the first camp found wins.
            foreach (string part in killTarget.Split('|')) {
                if (!HumanRoster.TryParse(part, out HumanRoster.Band band, out Archetype kind)) continue;
                foreach (Camp c in All.Where(c => c.Band == band && !c.Patrol && (kind != Archetype.Leader || c.Stronghold))) {
                    float d = Utils.DistanceXZ(c.Center, from); if (d < bestDist) { bestDist = d; best = c; }
                }
            }
            return best;
        }

        static IEnumerable<Archetype> Garrison(Camp c) {
            bool caster = HumanRoster.Archetypes(c.Band).Contains(Archetype.Caster);
            // Slot order is fixed per camp kind and is used as slot index k. Reordering moves
            // spawn spots and facings, and it changes which saved ZDOs Adopt binds where.
            if (c.Patrol) return new[] { Archetype.Warrior, Archetype.Warrior, Archetype.Archer };
            if (c.Stronghold) return new[] { Archetype.Leader, Archetype.Warrior, Archetype.Warrior, Archetype.Warrior,
                Archetype.Archer, Archetype.Archer, caster ? Archetype.Caster : Archetype.Archer };
            return new[] { Archetype.Warrior, Archetype.Warrior, Archetype.Archer, Archetype.Archer,
                caster ? Archetype.Caster : Archetype.Warrior };
        }
        public static int SlotCount(Camp c) { return Garrison(c).Count(); }

        public static void ServerTick() {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null
                || ZoneSystem.instance == null || ZDOMan.instance == null) {
                // Leaving the world drops all state, so the next world starts fresh.
                if (ZNet.instance == null) { Posts.Clear(); _camps = null; _gen = null; }
                return;
            }
            if (!ValheimMMO.World.WorldSwitches.BanditsOn) return;
            // Camps are tended at most every 2 s.
            if (Time.time < _next) return; _next = Time.time + 2f;
            var camps = All;
            if (camps.Count == 0) return;
            List<Vector3> players = null;
            foreach (var camp in camps) {
                Post post;
                if (!Posts.TryGetValue(camp.Id, out post)) {
                    post = new Post { Camp = camp };
                    foreach (var kind in Garrison(camp)) post.Slots.Add(new Slot { Prefab = HumanRoster.PrefabName(camp.Band, kind), Kind = kind });
                    Posts[camp.Id] = post;
                }
                Vector3 where = Where(post);
                players = players ?? PlayerPositions();
                // The range is 172 m from a camp's centre, and 210 m for a patrol measured from
                // its live position.
                float range = ActiveRange + (camp.Patrol ? 60f : CampRadius);
                bool near = players.Any(p => Utils.DistanceXZ(p, where) < range);
                if (near) {
                    post.LastNear = Time.time;
                    post.Active = true;
                    // The ward check comes before Keep, so a warded camp neither spawns nor walks.
                    if (Warded(post)) continue; // under a ward: spawn nothing
                    Keep(post);
                    if (camp.Patrol) { Walk(post); continue; }
                } else if (post.Active && Time.time - post.LastNear > IdleDespawn) Despawn(post);
            }
        }

        static List<Vector3> PlayerPositions() {
            var players = new List<Vector3>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer.IsReady()) players.Add(peer.GetRefPos());
            // A hosting client is not among its own peers, so it adds its local player. A
            // dedicated server has none.
            if (Player.m_localPlayer != null) players.Add(Player.m_localPlayer.transform.position);
            return players;
        }

        static Vector3 Where(Post post) {
            if (!post.Camp.Patrol) return post.Camp.Center;
            // A patrol is as far as its first live member.
            foreach (Slot slot in post.Slots) { ZDO z = slot.Zdo.IsNone() ? null : ZDOMan.instance.GetZDO(slot.Zdo); if (z != null) return z.GetPosition(); }
            // Nobody out there: the patrol sits at its current waypoint.
            return post.Camp.Route[post.Waypoint % post.Camp.Route.Count];
        }

        /// A camp is closed while an enabled ward covers its centre (patrols: their current position). Checked every
        /// CallQuiet seconds; when a ward first blocks the camp, whatever stands there is removed.
        static bool Warded(Post post) {
            // Between checks, the last result stands.
            if (Time.time < post.NextWardCheck) return post.Blocked != null;
            post.NextWardCheck = Time.time + CallQuiet;
            Vector3 at = Where(post);
            // Read the live ZDO for the ward's enabled state.
            PrivateArea ward = Territory.Access.Wards().FirstOrDefault(w => {
                if (w == null) return false;
                ZDO z = w.GetComponent<ZNetView>()?.GetZDO();
                // Only wards whose ZDO says enabled count. The reach is 27 m around a camp's
                // centre and 10 m around a patrol.
                return z != null && z.GetBool(ZDOVars.s_enabled, false) && Territory.Access.AreaHolds(w, at, post.Camp.Patrol ? 10f : 27f);
            });
            string was = post.Blocked;
            post.Blocked = ward != null ? $"ward at {ward.transform.position.x:0},{ward.transform.position.z:0}" : null;
            if (post.Blocked != null && was == null) {
                Plugin.Log.LogInfo($"Bandit camp {post.Camp.Id}: under a ward ({post.Blocked}), left empty");
                // Despawn clears Active. It is set back so the post still counts as active for the
                // report and for the idle despawn.
                Despawn(post); post.Active = true;
            }
            return post.Blocked != null;
        }

        static void Keep(Post post) {
            if (!post.Adopted) Adopt(post);
            TendCall(post);
            // Alert is read from each slot's ZDO.
            bool calling = post.Slots.Any(x => !x.Zdo.IsNone() && ZDOMan.instance.GetZDO(x.Zdo)?.GetBool(ZDOVars.s_alert, false) == true);
            for (int k = 0; k < post.Slots.Count; k++) {
                var slot = post.Slots[k];
                if (!slot.Zdo.IsNone() && ZDOMan.instance.GetZDO(slot.Zdo) != null) continue;
                // A ZDO that vanished counts as a death. It is remembered for IsCampHuman and
                // starts the slot's respawn wait.
                if (!slot.Zdo.IsNone()) { RecentlyGone[slot.Zdo] = Time.time; slot.Zdo = ZDOID.None; slot.DeadSince = Time.time; }
                float wait = slot.Kind == Archetype.Leader ? LeaderRespawn : Respawn;
                // No empty slot refills while any member is alerted. A fight cannot be fed with
                // fresh guards.
                if (calling || Time.time - slot.DeadSince < wait) continue;
                Character spawned = Spawn(post, k, slot);
                // A failed spawn backdates DeadSince so that wait minus CallQuiet seconds already
                // count as elapsed. For a warrior that is now minus 270, so the next try comes 30
                // s later instead of 300 s.
                if (spawned == null) slot.DeadSince = Time.time - wait + CallQuiet; // a failed spawn retries after CallQuiet, not the whole respawn
                else slot.Zdo = spawned.GetComponent<ZNetView>().GetZDO().m_uid;
            }
        }

        /// Extras: when the leader has called, the band gets reinforcements. While any guard or extra is alerted the call
        /// stands; once the camp has been quiet for CallQuiet seconds, the extras are removed.
        static void TendCall(Post post) {
            // This walks backwards so RemoveAt keeps the remaining indices valid.
            for (int i = post.Extras.Count - 1; i >= 0; i--) if (ZDOMan.instance.GetZDO(post.Extras[i]) == null) { RecentlyGone[post.Extras[i]] = Time.time; post.Extras.RemoveAt(i); }
            // A leader's call is flagged on his ZDO; it is answered once per leader.
            Slot leader = post.Slots.FirstOrDefault(s => s.Kind == Archetype.Leader);
            ZDO leaderZ = leader != null && !leader.Zdo.IsNone() ? ZDOMan.instance.GetZDO(leader.Zdo) : null;
            // The call is keyed to the leader's ZDOID. The same leader answers only once, and a
            // respawned leader has a new id and can call again.
            if (leaderZ != null && leaderZ.GetInt("ValheimMMO.LeaderCalled", 0) == 1 && post.CalledFor != leader.Zdo) { post.CalledFor = leader.Zdo; CallBand(post); }
            if (post.Extras.Count == 0) { post.QuietSince = -1f; return; }
            bool hunting = post.Extras.Concat(post.Slots.Where(s => !s.Zdo.IsNone()).Select(s => s.Zdo))
                .Any(id => ZDOMan.instance.GetZDO(id)?.GetBool(ZDOVars.s_alert, false) == true);
            if (hunting) { post.QuietSince = -1f; return; }
            // The first quiet tick only starts the clock. With 2 s ticks, the extras leave about
            // 30 to 32 s after the last alert.
            if (post.QuietSince < 0f) post.QuietSince = Time.time;
            else if (Time.time - post.QuietSince > CallQuiet) ClearExtras(post);
        }

        static void ClearExtras(Post post) {
            foreach (ZDOID id in post.Extras) { ZDO z = ZDOMan.instance.GetZDO(id); if (z != null) DestroyZdo(z); }
            post.Extras.Clear(); post.QuietSince = -1f;
        }

        /// The leader's call: CallWarriors alerted warriors spawn 19 m from the camp centre. They are marked as extras and
        /// leave again once the camp is quiet; the camp's own slots are untouched.
        static void CallBand(Post post) {
            var prefab = ZNetScene.instance.GetPrefab(HumanRoster.PrefabName(post.Camp.Band, Archetype.Warrior));
            if (prefab == null) return;
            float facing = (Quests.QuestAreas.Hash(post.Camp.Id + "/call") % 360u);
            for (int n = 0; n < CallWarriors; n++) {
                // With two warriors, they stand 180° apart on the 19 m ring, turned by a hash of
                // the camp id.
                float a = (facing + n * 360f / CallWarriors) * Mathf.Deg2Rad;
                var at = new Vector3(post.Camp.Center.x + Mathf.Cos(a) * 19f, 0f, post.Camp.Center.z + Mathf.Sin(a) * 19f);
                at.y = (ZoneSystem.instance.GetGroundHeight(at, out float h) ? h : WorldGenerator.instance.GetHeight(at.x, at.z)) + 0.3f;
                var spawned = SpawnHuman(prefab, at, -1);
                if (spawned == null) continue;
                var z = spawned.GetComponent<ZNetView>().GetZDO();
                z.Set(KeyCamp, post.Camp.Id);
                // The mark lets Adopt destroy leftover extras after a reload instead of taking
                // them as guards.
                z.Set(KeyExtra, 1);
                spawned.GetBaseAI()?.Alert();
                post.Extras.Add(z.m_uid);
                Spawned++;
            }
            post.QuietSince = -1f;
        }

        /// The camp's living humans (guards and extras).
        public static IEnumerable<ZDOID> HumansOf(string campId) {
            if (!Posts.TryGetValue(campId, out var post)) return new List<ZDOID>();
            return post.Slots.Where(s => !s.Zdo.IsNone()).Select(s => s.Zdo).Concat(post.Extras).ToList();
        }

        static void Adopt(Post post) {
            post.Adopted = true;
            Found.Clear();
            // Patrol members wander, so the search covers a wider block of sectors than for a
            // fixed camp.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(post.Camp.Center), new SimulationDistance(post.Camp.Patrol ? 3 : 1, 0, false), Found, null);
            foreach (var z in Found) {
                if (z.GetString(KeyCamp, "") != post.Camp.Id) continue;
                var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                if (z.GetInt(KeyExtra, 0) == 1) { DestroyZdo(z); continue; }
                // Each saved human takes the first empty slot with its prefab. Surplus humans and
                // unknown prefabs are destroyed.
                Slot slot = prefab != null ? post.Slots.FirstOrDefault(s => s.Zdo.IsNone() && s.Prefab == prefab.name) : null;
                if (slot != null) slot.Zdo = z.m_uid; else DestroyZdo(z);
            }
        }

        /// One camp member: on patrol, around the current waypoint; otherwise at its slot spot, facing the way the spot says.
        /// The leader gets the leader treatment (MakeLeader).
        static Character Spawn(Post post, int k, Slot slot) {
            var asset = ZNetScene.instance.GetPrefab(slot.Prefab);
            if (asset == null || asset.GetComponent<Character>() == null) { Plugin.Log.LogWarning($"Bandit camp {post.Camp.Id}: no creature '{slot.Prefab}'"); return null; }
            Vector3 pos; float facing = 0f;
            if (post.Camp.Patrol) {
                // Around the current waypoint.
                uint h = Quests.QuestAreas.Hash(post.Camp.Id + "/" + k);
                Vector3 wp = post.Camp.Route[post.Waypoint % post.Camp.Route.Count];
                // The angle comes from h % 360, and the distance is 5 to 12 m from h / 360 % 8.
                // For h = 1000 that is 280° at 7 m.
                float a = (h % 360u) * Mathf.Deg2Rad, r = 5f + (h / 360u % 8u);
                pos = new Vector3(wp.x + Mathf.Cos(a) * r, 0f, wp.z + Mathf.Sin(a) * r);
                pos.y = (ZoneSystem.instance.GetGroundHeight(pos, out float ph) ? ph : WorldGenerator.instance.GetHeight(pos.x, pos.z)) + 0.3f;
            } else {
                pos = SlotSpot(post.Camp, k, slot, out facing);
                // Never spawn under the ground.
                float biomeH = pos.y > 0f ? pos.y : WorldGenerator.instance.GetHeight(pos.x, pos.z);
                pos.y = Mathf.Max(biomeH, ZoneSystem.instance.GetGroundHeight(pos, out float h) ? h : biomeH) + 0.3f;
            }
            var go = SpawnHuman(asset, pos, -1);
            // Only camp members get the spot's facing. Patrol members keep the random facing from
            // SpawnHuman.
            if (go != null && !post.Camp.Patrol) go.transform.rotation = Quaternion.Euler(0f, facing, 0f);
            if (go == null) return null;
            ZNetView view = go.GetComponent<ZNetView>();
            view.GetZDO().Set(KeyCamp, post.Camp.Id);
            if (slot.Kind == Archetype.Leader) MakeLeader(go, post.Camp.Band);
            Spawned++;
            return go;
        }

        /// Spawns a human at a free spot near pos with a random facing and a random variant seed; female &gt;= 0 fixes the
        /// variant's sex (1 female, 0 male), a negative value leaves it open.
        public static Character SpawnHuman(GameObject template, Vector3 pos, int female) {
            pos = Quests.GuardGround.Free(pos, 6f);
            var go = UnityEngine.Object.Instantiate(template, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            Character c = go.GetComponent<Character>(); ZNetView view = go.GetComponent<ZNetView>();
            if (c == null || view == null || !view.IsValid()) { UnityEngine.Object.Destroy(go); return null; }
            ZDO zdo = view.GetZDO();
            // Random.Range with ints excludes its upper bound, so the seed is 1 to int.MaxValue −
            // 1 and never 0.
            zdo.Set("ValheimMMO.HumanSeed", UnityEngine.Random.Range(1, int.MaxValue));
            if (female >= 0) zdo.Set("ValheimMMO.HumanFemale", female > 0 ? 1 : 0);
            c.GetBaseAI()?.SetPatrolPoint();
            return c;
        }

        public static void MakeLeader(Character c, HumanRoster.Band band) {
            var zone = World.Zones.ForBiome(band.Biome); // the leader takes the top level of his band's biome zone
            if (zone != null) World.MobLevels.SetZoneLevel(c, zone.Max);
            World.MobLevels.RequestRank(c, World.MobRank.Elite);
        }

        static void Walk(Post post) {
            var posts = post.Slots.Where(s => !s.Zdo.IsNone()).Select(s => ZDOMan.instance.GetZDO(s.Zdo)).Where(z => z != null).ToList();
            // An alerted member holds the whole patrol where it is.
            if (posts.Count == 0 || posts.Any(z => z.GetBool(ZDOVars.s_alert, false))) return;
            var route = post.Camp.Route;
            var wp = route[post.Waypoint % route.Count];
            // The route advances when the first live member is within 14 m of its waypoint.
            if (Utils.DistanceXZ(posts[0].GetPosition(), wp) < 14f) {
                // Warded waypoints are skipped. If every waypoint is covered, the index comes back
                // round to where it started.
                for (int step = 0; step < route.Count; step++) {
                    post.Waypoint = (post.Waypoint + 1) % route.Count;
                    // Skip waypoints a ward covers.
                    var next = route[post.Waypoint];
                    if (!Territory.Access.Wards().Any(w => Territory.Access.AreaHolds(w, next, 15f))) break;
                }
                wp = route[post.Waypoint];
            }
            for (int k = 0; k < posts.Count; k++) {
                ZDO z = posts[k];
                // Only ZDOs this peer owns are written. Members simulated elsewhere are left for
                // this tick.
                if (!z.IsOwner()) continue;
                // Members fan out from the waypoint. Member 0 stands on it, member 1 at (−2, 1.5)
                // and member 2 at (4, 3).
                Vector3 p = wp + new Vector3((k % 2 == 0 ? 1f : -1f) * 2f * k, 0f, 1.5f * k);
                z.Set(ZDOVars.s_patrolPoint, p);
                z.Set(ZDOVars.s_patrol, true);
            }
        }

        static void Despawn(Post post) {
            post.Active = false;
            foreach (Slot slot in post.Slots) {
                ZDO z = slot.Zdo.IsNone() ? null : ZDOMan.instance.GetZDO(slot.Zdo);
                if (z != null) DestroyZdo(z);
                slot.Zdo = ZDOID.None;
                // Other slots reset so they refill as soon as players return. The leader's timer
                // survives, so leaving and coming back does not bring a killed leader back early.
                if (slot.Kind != Archetype.Leader) slot.DeadSince = -10000f; // the leader keeps his respawn timer
            }
            ClearExtras(post);
            // The next leader's call is answered again.
            post.CalledFor = ZDOID.None;
        }

        /// Telemetry for the dev console's bandits list: every camp with its geometry and, where a post exists, its
        /// posting state and each slot's state and respawn timer.
        public static object Report(Vector3? from) {
            return All.Select(c => { Posts.TryGetValue(c.Id, out Post p);
                return new { id = c.Id, band = c.Band.Name, biome = c.Band.Biome.ToString(), patrol = c.Patrol,
                    stronghold = c.Stronghold, relaxed = c.Relaxed, layout = c.Patrol ? null : BanditLayouts.NameOf(c),
                    yaw = c.Yaw, x = Mathf.Round(c.Center.x), y = Mathf.Round(c.Center.y), z = Mathf.Round(c.Center.z),
                    dist = from.HasValue ? Mathf.Round(Utils.DistanceXZ(from.Value, c.Center)) : -1f, active = p != null && p.Active,
                    extras = p != null ? p.Extras.Count : 0, called = p != null && !p.CalledFor.IsNone(), blocked = p?.Blocked,
                    waypoint = p != null ? p.Waypoint : 0, routeLength = c.Route.Count,
                    posts = p == null ? new object[0] : p.Slots.Select(s => (object)new { prefab = s.Prefab,
                        alive = !s.Zdo.IsNone() && ZDOMan.instance != null && ZDOMan.instance.GetZDO(s.Zdo) != null,
                        respawn = s.Zdo.IsNone() ? Mathf.Max(0f, Mathf.Round((s.Kind == Archetype.Leader ? LeaderRespawn : Respawn) - (Time.time - s.DeadSince))) : 0f }).ToArray() };
            }).ToArray();
        }
        /// Dev console: backdates every empty slot and forces the next tick, so respawns can be tested without waiting.
        public static void TestRespawnNow() {
            // This backdates the leader's slot too.
            foreach (Post p in Posts.Values) foreach (Slot s in p.Slots) if (s.Zdo.IsNone()) s.DeadSince = -10000f;
            _next = 0f;
        }

        /// The bandit camps (without patrols) as world camps, ids prefixed with SitePrefix.
        public static List<World.Camps.Camp> Sites {
            get {
                var camps = All;
                // The list is rebuilt only when All returns a new list, which happens for a new
                // world.
                if (_sites != null && _sitesFor == camps) return _sites;
                _sitesFor = camps;
                return _sites = camps.Where(c => !c.Patrol).Select(c =>
                    new World.Camps.Camp { Id = SitePrefix + c.Id, Name = c.Band.Name + " camp " + c.Index, Position = c.Center }).ToList();
            }
        }
        static List<World.Camps.Camp> _sites;
        static List<Camp> _sitesFor;
        public const string SitePrefix = "bandit/";
        /// <summary>
        /// Both the prefixed site id and the bare camp id are accepted.
        /// </summary>
        public static World.Camps.Camp SiteOf(string campId) { return Sites.FirstOrDefault(s => s.Id == SitePrefix + campId || s.Id == campId); }
        static Camp OfSite(string siteId) { return Get(siteId.Substring(SitePrefix.Length)); }
        public static string SiteLayout(string siteId) { return OfSite(siteId) is Camp c ? BanditLayouts.NameOf(c) : null; }
        public static string SiteBand(string siteId) { return OfSite(siteId)?.Band.Id; }
        public static World.Builds.TownPlan SitePlan(string siteId) { return OfSite(siteId) is Camp c ? BanditLayouts.PlanOf(c) : null; }
        /// Built pieces currently standing across all bandit sites.
        public static int DecorCount { get { return World.Builds.CampBuilder.AllSites
            .Where(st => World.Builds.CampBuilder.IsBandit(st.Camp.Id) && st.Build != null)
            .Sum(st => st.Build.Pieces.Count(p => p.Go != null)); } }

        /// A slot's spawn spot: the site build's matching "bandit" spot if there is one, otherwise a point on a ring around
        /// the camp centre (the leader close in).
        static Vector3 SlotSpot(Camp camp, int k, Slot slot, out float facing) {
            facing = Quests.QuestAreas.Hash(camp.Id + "/" + k) % 360u;
            var site = SiteOf(camp.Id);
            var st = site != null ? World.Builds.CampBuilder.Get(site) : null;
            if (st?.Build != null) {
                World.Builds.CampBuilder.EnsureTerrain(st);
                var spot = st.Build.Spots.FirstOrDefault(s => s.Role == "bandit" && s.Index == k);
                if (spot != null) { facing = spot.Facing; return spot.Pos; }
            }
            uint h = Quests.QuestAreas.Hash(camp.Id + "/" + k);
            float a = (h % 360u) * Mathf.Deg2Rad;
            float r = slot.Kind == Archetype.Leader ? 2f : 5f + (h / 360u % 8u);
            return new Vector3(camp.Center.x + Mathf.Cos(a) * r, 0f, camp.Center.z + Mathf.Sin(a) * r);
        }

        // --- ZDO hygiene across loads ---

        static readonly List<ZDO> Found = new List<ZDO>();
        static readonly Dictionary<ZDOID, float> RecentlyGone = new Dictionary<ZDOID, float>();

        static void DestroyZdo(ZDO z) {
            Removed++;
            var nv = ZNetScene.instance.FindInstance(z);
            // A loaded instance is destroyed through the scene after claiming ownership. Otherwise
            // the ZDO is taken over and destroyed directly.
            if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(nv.gameObject); return; }
            z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z);
        }

        public static bool IsOrphan(ZDOID id, string camp) {
            // Before any post exists, nothing counts as an orphan, so freshly loaded humans are
            // not removed.
            if (Posts.Count == 0) return false; // nothing tracked yet
            Post p;
            if (!Posts.TryGetValue(camp, out p)) return true;
            // A post that has not adopted yet does not judge. A camp id without a post marks the
            // human as an orphan.
            return p.Adopted && !p.Slots.Any(s => s.Zdo == id) && !p.Extras.Contains(id);
        }

        /// True when a camp leader is further than his leash beyond the radius of his own camp.
        public static bool LeaderPastLeash(Character c, out Vector3 home) {
            home = default;
            float leash = ValheimMMO.World.WorldSwitches.LeaderLeashBeyond;
            // A leash of zero or less turns this off.
            if (leash <= 0f || c == null || !HumanRoster.IsLeader(Utils.GetPrefabName(c.gameObject))) return false;
            ZDO z = Dungeons.DungeonMobs.Zdo(c);
            string camp = z?.GetString(KeyCamp, "") ?? "";
            if (camp.Length == 0) return false;
            Camp own = All.FirstOrDefault(k => k.Id == camp && !k.Patrol);
            if (own == null) return false;
            float d = Utils.DistanceXZ(c.transform.position, own.Center);
            // Past this, the leader is further than CampRadius plus the leash from the centre of
            // his own camp. Patrols are never his home.
            if (d <= CampRadius + leash) return false;
            home = own.Center;
            return true;
        }

        /// Whether this id is one of the camps' humans (guards or extras), or was one and vanished within the last minute.
        public static bool IsCampHuman(ZDOID id) {
            if (id.IsNone()) return false;
            if (RecentlyGone.TryGetValue(id, out float t) && Time.time - t < 60f) return true;
            // Old entries are pruned only once the map passes 500, and then only those older than
            // a minute.
            if (RecentlyGone.Count > 500) foreach (ZDOID g in RecentlyGone.Where(kv => Time.time - kv.Value > 60f).Select(kv => kv.Key).ToList()) RecentlyGone.Remove(g);
            return Posts.Values.Any(p => p.Slots.Any(s => s.Zdo == id) || p.Extras.Contains(id));
        }
    }
}
