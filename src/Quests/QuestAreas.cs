using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.World;

namespace ValheimMMO.Quests
{
    /// <summary>
    /// Where on the map each quest objective takes place, drawn from the world seed: raised land of
    /// the right biome near the objective's camp, or the bandit camp the objective names.
    ///
    /// Cheap to call every frame. The expensive part - walking outward ring by ring for clear
    /// ground - runs once per area and is cached; the spots are drawn from a hash of the quest id
    /// and come out the same on every machine.
    /// </summary>
    public static class QuestAreas
    {
        public sealed class Area
        {
            public string QuestId;
            public int Objective;
            public Vector3 Origin;     // the camp the radius is measured from
            public Vector3 Center;
            public float Radius;
            public Heightmap.Biome Biome;
            public readonly List<Vector3> Spots = new List<Vector3>();
            public bool Relaxed;       // found only after the requirement was eased
        }

        /// <summary>
        /// This is both the distance between rings and, roughly, the arc between candidates on one
        /// ring.
        /// </summary>
        private const float RingStep = 40f;

        private static readonly Dictionary<string, Area> Cache = new Dictionary<string, Area>();
        private static WorldGenerator _gen;

        /// <summary>An objective whose objects the player interacts with.</summary>
        public static bool IsInteract(ObjectiveDef obj)
            => obj != null && obj.type == "interact";

        public static bool HasObjects(ObjectiveDef obj)
            => IsInteract(obj) || (obj != null && obj.type == "use" && obj.capture <= 0f);

        /// <summary>Objectives with objects, plus "track" and "rescue", which are placed on the map as well.</summary>
        public static bool HasArea(ObjectiveDef obj)
            => HasObjects(obj) || (obj != null && (obj.type == "track" || obj.type == "rescue"));

        /// <returns>Null if the objective has no area, there is no world yet, or its camp is not placed.</returns>
        public static Area Get(QuestDef q, int index)
        {
            if (q == null || index < 0 || index >= q.objectives.Count || !HasArea(q.objectives[index])) return null;
            WorldGenerator gen = WorldGenerator.instance;
            if (gen == null) return null;

            // Keyed on the world generator: a different world drops every cached area.
            if (!ReferenceEquals(gen, _gen)) { Cache.Clear(); _gen = gen; }

            string key = q.id + "#" + index;
            if (Cache.TryGetValue(key, out var hit)) return hit;

            Vector3? at = Origin(q, q.objectives[index]);
            // A null result is not cached, so the area is looked for again on the next call once
            // the camp exists.
            if (at == null) return null;   // the camp has not been placed yet

            // A bandit objective sits at its camp; anything else is searched for around the origin.
            Area area = string.IsNullOrEmpty(q.objectives[index].bandits)
                ? Find(q, index, at.Value, gen)
                : AtBanditCamp(q, index, at.Value, gen);
            if (area == null) return null;

            Cache[key] = area;
            Plugin.Log.LogInfo($"Quest area {key}: {area.Biome} at {area.Center.x:0}, {area.Center.z:0} ({Utils.DistanceXZ(area.Center, area.Origin):0} m from its camp), " +
                               $"{area.Spots.Count} objects{(area.Relaxed ? " (relaxed placement)" : "")}");
            return area;
        }

        /// <summary>Every area in the catalogue, for assertions that must hold for all of them.</summary>
        public static IEnumerable<Area> All()
        {
            foreach (QuestDef q in QuestManager.Db.quests)
            {
                for (int i = 0; i < q.objectives.Count; i++)
                {
                    if (!HasArea(q.objectives[i])) continue;
                    // Get caches each area, so only the first pass over the catalogue does the
                    // search.
                    Area a = Get(q, i);
                    if (a != null) yield return a;
                }
            }
        }

        /// <summary>Drops every cached area.</summary>
        public static void Reset() => Cache.Clear();

        private static readonly HashSet<string> MissingCampLogged = new HashSet<string>();

        private static Vector3? Origin(QuestDef q, ObjectiveDef obj)
        {
            string camp = obj.near;
            // The objective's own camp, else the quest giver's, else the starter camp.
            if (string.IsNullOrEmpty(camp)) camp = QuestManager.Npc(q.npc)?.camp;
            if (string.IsNullOrEmpty(camp)) camp = "starter";
            return Camps.Get(camp)?.Position;
        }

        /// <summary>
        /// Searches outward from the camp for land of the objective's biome, clear of other camps.
        /// With none in range the area is placed in the search direction and marked relaxed.
        /// </summary>
        private static Area Find(QuestDef q, int index, Vector3 origin, WorldGenerator gen)
        {
            ObjectiveDef obj = q.objectives[index];
            // The biome is parsed ignoring case. An empty, unknown or None biome falls back to the
            // biome at the camp.
            Heightmap.Biome biome = Enum.TryParse(obj.biome ?? "", true, out Heightmap.Biome b) && b != Heightmap.Biome.None
                ? b : gen.GetBiome(origin.x, origin.z);

            float radius = Mathf.Clamp(obj.radius, 8f, 80f);
            float dry = DryHeight(biome);
            uint seed = Hash(q.id + "#" + index);

            Area area = new Area
            {
                QuestId = q.id, Objective = index, Origin = origin, Radius = radius, Biome = biome,
            };

            // One direction from the camp, outward ring by ring, so finding the site is a walk and not
            // a scatter. Two passes: the second one no longer asks the surroundings to match.
            float angle = (seed % 3600) / 3600f * Mathf.PI * 2f;
            bool found = false;
            for (int pass = 0; pass < 2 && !found; pass++)
            {
                // Rings run from minDist to maxDist in 40 m steps. With maxDist below minDist only
                // the minDist ring is tried, and a minDist of 0 tests the camp point itself first.
                for (float r = Mathf.Max(0f, obj.minDist); r <= Mathf.Max(obj.minDist, obj.maxDist) && !found; r += RingStep)
                {
                    // This gives about one candidate per 40 m of circumference, never fewer than
                    // 8. At r = 200 that is round(31.4) = 31; at r = 0 or 40 it is 8.
                    int candidates = Mathf.Max(8, Mathf.RoundToInt(Mathf.PI * 2f * Mathf.Max(r, RingStep) / RingStep));
                    for (int i = 0; i < candidates; i++)
                    {
                        float a = angle + i * Mathf.PI * 2f / candidates;
                        float x = origin.x + Mathf.Cos(a) * r;
                        float z = origin.z + Mathf.Sin(a) * r;

                        // The first pass also wants the biome 0.6 × radius out on four sides; the
                        // second checks only the point.
                        if (!Fits(gen, biome, x, z, pass == 0 ? radius * 0.6f : 0f, dry)) continue;
                        // This includes the objective's own camp, so a centre closer than radius +
                        // 60 m to it never qualifies.
                        if (NearCamp(x, z, radius + 60f)) continue;

                        area.Center = new Vector3(x, gen.GetHeight(x, z), z);
                        found = true;
                        break;
                    }
                }
            }

            if (!found)
            {
                // No land of the right kind in range - the quest still works, it just cannot point at anything.
                area.Relaxed = true;
                // The fallback is at least 60 m out along the seeded bearing, even when that
                // ground is wet or of another biome.
                float x = origin.x + Mathf.Cos(angle) * Mathf.Max(60f, obj.minDist);
                float z = origin.z + Mathf.Sin(angle) * Mathf.Max(60f, obj.minDist);
                area.Center = new Vector3(x, gen.GetHeight(x, z), z);
                Plugin.Log.LogWarning($"Quest area {q.id}#{index}: no {biome} within {obj.maxDist:0} m of its camp; placed near the camp");
            }

            PlaceSpots(area, SpotCount(obj), seed, gen, dry);
            return area;
        }

        /// <summary>
        /// An objective that names a bandit camp takes place at that camp. No ground search, no
        /// fallback: null while the camp cannot be resolved.
        /// </summary>
        private static Area AtBanditCamp(QuestDef q, int index, Vector3 origin, WorldGenerator gen)
        {
            ObjectiveDef obj = q.objectives[index];
            var camp = ValheimMMO.Humans.BanditCamps.Resolve(obj.bandits);
            if (camp == null)
            {
                // Logged once per quest and camp, and only once the camps exist at all.
                if (ValheimMMO.Humans.BanditCamps.All.Count > 0 && MissingCampLogged.Add(q.id + "/" + obj.bandits))
                    Plugin.Log.LogWarning($"Quest {q.id}: no bandit camp '{obj.bandits}'");
                return null;
            }

            Area area = new Area
            {
                QuestId = q.id, Objective = index, Origin = origin,
                Center = camp.Center, Radius = Mathf.Clamp(obj.radius, 8f, 22f),
                Biome = camp.Band.Biome, Relaxed = camp.Relaxed,
            };
            // This is the same seed Find would use, so the spots depend only on the quest id and
            // index.
            PlaceSpots(area, SpotCount(obj), Hash(q.id + "#" + index), gen, DryHeight(area.Biome));
            return area;
        }

        private static int SpotCount(ObjectiveDef obj)
            => HasObjects(obj) ? Mathf.Max(obj.count, obj.spots) : 1;

        /// <summary>The things to interact with, every one on dry ground and none of them too close to
        /// another. An objective without objects has the one cairn: the area marker.</summary>
        private static void PlaceSpots(Area area, int n, uint seed, WorldGenerator gen, float dry)
        {
            // The seed is masked to a non-negative int for System.Random.
            System.Random rng = new System.Random((int)(seed & 0x7fffffff));
            float spacing = Mathf.Clamp(area.Radius / 2.5f, 4f, 9f);

            // Three passes inside the radius, each only if the last one fell short: the first wants the
            // area's biome and flat ground, the second drops the slope, the third the biome and half the spacing.
            for (int pass = 0; pass < 3 && area.Spots.Count < n; pass++)
            {
                // Each pass allows up to 40 tries per wanted spot.
                for (int tries = 0; tries < n * 40 && area.Spots.Count < n; tries++)
                {
                    double a = rng.NextDouble() * Math.PI * 2.0;
                    // The square root spreads points evenly over the disc instead of bunching them
                    // at the centre.
                    float r = area.Radius * Mathf.Sqrt((float)rng.NextDouble());
                    float x = area.Center.x + (float)Math.Cos(a) * r;
                    float z = area.Center.z + (float)Math.Sin(a) * r;

                    // No water at the spot itself.
                    float h = gen.GetHeight(x, z);
                    if (h < dry) continue;
                    if (pass < 2 && gen.GetBiome(x, z) != area.Biome) continue;
                    if (pass < 1 && Slope(gen, x, z, h) > 1.2f) continue;
                    if (area.Spots.Any(s => Utils.DistanceXZ(s, new Vector3(x, 0f, z)) < spacing * (pass == 2 ? 0.5f : 1f))) continue;

                    area.Spots.Add(new Vector3(x, h, z));
                }

                // Falling short on the first pass alone does not mark the area relaxed; the second
                // pass must come up short too.
                if (pass > 0 && area.Spots.Count < n) area.Relaxed = true;
            }

            // Still short: walk outward until another clear piece of ground turns up.
            for (float r = area.Radius + 6f; area.Spots.Count < n && r <= 150f; r += 8f)
            {
                for (int tries = 0; tries < 24 && area.Spots.Count < n; tries++)
                {
                    float a = ((tries * 15f) + (r * 7f)) * Mathf.Deg2Rad;
                    float x = area.Center.x + Mathf.Cos(a) * r;
                    float z = area.Center.z + Mathf.Sin(a) * r;
                    float h = gen.GetHeight(x, z);
                    // This is 0.3 m stricter than the dry line used inside the area.
                    if (h < dry + 0.3f) continue;
                    if (Slope(gen, x, z, h) > 1.2f) continue;
                    if (area.Spots.Any(s => Utils.DistanceXZ(s, new Vector3(x, 0f, z)) < spacing)) continue;
                    area.Spots.Add(new Vector3(x, h, z));
                    area.Relaxed = true;
                }
            }

            // Last resort: a row beside the centre, so the count always holds.
            while (area.Spots.Count < n)
                area.Spots.Add(area.Center + new Vector3(area.Spots.Count * 2f, 0f, 0f));
        }

        /// <summary>
        /// Where guard k stands: beside one of the area's spots, in a direction and at a distance drawn
        /// from the quest id, the objective and k. A retry passes a higher attempt for a different
        /// direction; from attempt 8 on the guard stands closer in.
        /// </summary>
        public static Vector3 GuardSpot(Area area, int k, int attempt = 0)
        {
            // k wraps round the spots; with none, the guard stands by the centre.
            Vector3 a = area.Spots.Count > 0 ? area.Spots[k % area.Spots.Count] : area.Center;
            // Attempt 0 hashes without a suffix, so a guard's first position is the same every
            // time.
            uint h = Hash(area.QuestId + "#guard" + area.Objective + "/" + k + (attempt > 0 ? "~" + attempt : ""));
            float bearing = (h % 360u) * Mathf.Deg2Rad;
            float dist = 4f + (h / 360u % 5u);                 // 4–8 m: outside the object, inside the camp
            // The distance is 2–4 m, taken from h / 360 % 3.
            if (attempt >= 8) dist = 2f + (h / 360u % 3u);
            // This keeps the spot's height; the ground at the guard's own x, z is not sampled
            // here.
            return new Vector3(a.x + Mathf.Cos(bearing) * dist, a.y, a.z + Mathf.Sin(bearing) * dist);
        }

        // ─── ground ──────────────────────────────────────────────────────────────

        /// <summary>The lowest height that counts as dry land: the water level plus a margin, a smaller
        /// one in the swamp.</summary>
        public static float DryHeight(Heightmap.Biome biome)
            => (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f) + (biome == Heightmap.Biome.Swamp ? 0.5f : 1.5f);

        private static bool Fits(WorldGenerator gen, Heightmap.Biome biome, float x, float z, float spread, float dry)
        {
            if (gen.GetBiome(x, z) != biome || gen.GetHeight(x, z) < dry) return false;
            if (spread <= 0f) return true;   // the exact point has to be the right kind; its surroundings can vary

            // All four neighbours must be the biome; three of them dry is enough.
            int dryNeighbours = 0;
            for (int i = 0; i < 4; i++)
            {
                // The bearings are 0°, 90°, 180° and 270°.
                float a = i * Mathf.PI / 2f;
                float x2 = x + Mathf.Cos(a) * spread, z2 = z + Mathf.Sin(a) * spread;
                if (gen.GetBiome(x2, z2) != biome) return false;
                if (gen.GetHeight(x2, z2) >= dry) dryNeighbours++;
            }
            return dryNeighbours >= 3;
        }

        /// <param name="h">height already read at (x, z) - threaded through because the caller measured it.</param>
        private static float Slope(WorldGenerator gen, float x, float z, float h)
            => Mathf.Max(Mathf.Max(Mathf.Abs(gen.GetHeight(x + 2f, z) - h), Mathf.Abs(gen.GetHeight(x - 2f, z) - h)),
                         Mathf.Max(Mathf.Abs(gen.GetHeight(x, z + 2f) - h), Mathf.Abs(gen.GetHeight(x, z - 2f) - h)));

        private static bool NearCamp(float x, float z, float within)
            => Camps.All.Any(c => Utils.DistanceXZ(c.Position, new Vector3(x, 0f, z)) < within);

        /// <summary>FNV-1a, so the same id gives the same value on every machine.</summary>
        public static uint Hash(string s)
        {
            unchecked
            {
                uint h = 2166136261;
                // This hashes UTF-16 chars, not bytes, and unchecked lets the multiply wrap mod
                // 2^32.
                foreach (char c in s) { h ^= c; h *= 16777619; }
                return h;
            }
        }

        // ─── what is left to do ──────────────────────────────────────────────────

        /// <summary>The spots a player has not used yet.</summary>
        /// <param name="area">Pass the area in, not the objective: this runs every frame for every open
        /// request, and the area is already what the caller had in hand.</param>
        public static IEnumerable<int> OpenSpots(Player p, QuestDef q, int index, Area area)
        {
            QuestState state = QuestState.Get(p);
            for (int s = 0; s < area.Spots.Count; s++)
                if (!state.IsUsed(q.id, index, s)) yield return s;
        }

        /// <summary>The spots the local player has used on one objective.</summary>
        public static IEnumerable<int> SpotsTaken(string questId, int index)
        {
            Player p = Player.m_localPlayer;
            if (p == null) yield break;
            string prefix = questId + "/" + index + "/";
            foreach (string k in QuestState.Get(p).Used)
                if (k.StartsWith(prefix, StringComparison.Ordinal) && int.TryParse(k.Substring(prefix.Length), out int s)) yield return s;
        }

        /// <summary>Where to point the HUD marker: the nearest open spot once the player is in the area,
        /// the area's centre while she is still further than 20 m outside it.</summary>
        public static Vector3? Target(Player p, QuestDef q, int index)
        {
            Area area = Get(q, index);
            if (area == null || p == null) return null;

            Vector3 pos = p.transform.position;
            if (Utils.DistanceXZ(pos, area.Center) > area.Radius + 20f) return area.Center;

            Vector3? best = null;
            float bestDist = float.MaxValue;
            foreach (int s in OpenSpots(p, q, index, area))
            {
                float d = Utils.DistanceXZ(pos, area.Spots[s]);
                if (d < bestDist) { bestDist = d; best = area.Spots[s]; }
            }
            // With every spot used, the marker falls back to the centre.
            return best ?? area.Center;
        }
    }
}
