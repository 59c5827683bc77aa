using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.World
{
    /// <summary>
    /// Ferry crossings between camps across the water. Crossings are declared in ferries.json
    /// in the config folder, and road ferries come from the road network. A crossing's route is
    /// worked out once against the generated terrain and kept for as long as the server runs.
    /// </summary>
    public static class Ferries
    {
        /// <summary>The ferryman between coasts: a sailing boat carries you (and your party) over
        /// the water for a fare. Off: no ferryman stands anywhere and the server refuses crossings.</summary>
        public static ConfigEntry<bool> Enabled;
        /// <summary>How fast the ferry sails (metres a second; a longship in a good wind): a
        /// crossing of 800 m takes under two minutes.</summary>
        public static ConfigEntry<float> Speed;
        /// <summary>Seconds a character must wait after a crossing before taking another.</summary>
        public static ConfigEntry<float> CooldownSeconds;
        /// <summary>Metres from the landing a rider must stand to start the crossing (the whole party,
        /// when the leader books).</summary>
        public static ConfigEntry<float> LandingRadius;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Ferry", "Enabled", false, "The ferryman between coasts: a sailing boat carries you (and your party) over the water for a fare; off: no ferryman stands anywhere and the server refuses crossings");
            Speed = ServerConfig.Bind(config, "Ferry", "SpeedMetresPerSecond", 7.5f, "How fast the ferry sails (metres a second; a longship in a good wind): a crossing of 800 m takes under two minutes", new AcceptableValueRange<float>(4f, 30f));
            CooldownSeconds = ServerConfig.Bind(config, "Ferry", "CooldownSeconds", 30f, "Seconds a character must wait after a crossing before taking another", new AcceptableValueRange<float>(0f, 600f));
            LandingRadius = ServerConfig.Bind(config, "Ferry", "LandingRadius", 20f, "Metres from the landing a rider must stand to start the crossing (the whole party, when the leader books)", new AcceptableValueRange<float>(5f, 60f));
        }

        public static bool On
        {
            get
            {
                // False until Bind has run.
                return Enabled?.Value == true;
            }
        }

        /// <summary>Whether any crossing service answers.</summary>
        public static bool AnyOn { get { return On || (RoadBuilt.Count > 0 && RoadsOn); } }

        /// <summary>Whether the road network runs its ferries.</summary>
        public static bool RoadsOn { get { return Roads.RoadNet.On && Roads.RoadNet.FerriesOn; } }

        public static void UseRoadFerries(Roads.RoadGraph g)
        {
            RoadBuilt.Clear();
            if (g == null) return;
            // Sea level is taken as 30 when there is no zone system; Ground falls back to the same
            // height.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            foreach (Roads.Road r in g.Roads)
            {
                // Points 0 and Count-1 are the landings, and 1 and Count-2 the launch points, so a
                // ferry needs at least four.
                if (!r.Ferry || r.Count < 4) continue;
                // A second road with the same ends replaces the first.
                string id = "road:" + r.From + ">" + r.To;
                Vector2 a = r.At(0), b = r.At(r.Count - 1);
                // The nearest camp, however far. With no camps, the name reads "the shore" and the
                // camp ids are empty.
                Camps.Camp fromCamp = NearestCamp(a), toCamp = NearestCamp(b);
                // The route runs over points 1 to Count-2 at sea level, launch points included.
                // Six points give 1 to 4.
                RoadBuilt[id] = new Crossing
                {
                    Road = true,
                    Def = new CrossingDef { id = id, name = "Ferry: " + (fromCamp?.Name ?? "the shore") + " to " + (toCamp?.Name ?? "the shore"), from = fromCamp?.Id ?? "", to = toCamp?.Id ?? "", price = Roads.RoadNet.FerryFare, needsZone = 1 },
                    LandA = Ground(a), LandB = Ground(b),
                    WaterA = new Vector3(r.At(1).x, sea, r.At(1).y),
                    WaterB = new Vector3(r.At(r.Count - 2).x, sea, r.At(r.Count - 2).y),
                    Route = Enumerable.Range(1, r.Count - 2).Select(s => new Vector3(r.At(s).x, sea, r.At(s).y)).ToList()
                };
            }
        }

        private static Vector3 Ground(Vector2 p)
        {
            return new Vector3(p.x, WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.y) : 30f, p.y);
        }

        private static Camps.Camp NearestCamp(Vector2 p)
        {
            return Camps.All.OrderBy(c => (new Vector2(c.Position.x, c.Position.z) - p).sqrMagnitude).FirstOrDefault();
        }

        /// <summary>Seconds added to every crossing on top of the sailing time.</summary>
        public const float SlackSeconds = 40f;

        // Depth of water a hull needs, in metres.
        private const float NeedDepth = 2.5f;
        private const float Step = 24f;
        private const int MaxExpand = 7000;

    
        private static string OverridePath { get { return Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "ferries.json"); } }

        /// <summary>The crossings, read once from ferries.json.</summary>
        public static readonly List<CrossingDef> Defs = new List<CrossingDef>();
        private class Db { public List<CrossingDef> crossings = new List<CrossingDef>(); }

        public static void LoadDefs()
        {
            // An empty list counts as not loaded, so a file with no accepted crossing is read
            // again on every call.
            if (Defs.Count > 0) return;
            try
            {
                string text = DataFiles.Text(OverridePath);
                // A missing file, or JSON null, gives no crossings.
                Db db = text != null ? JsonConvert.DeserializeObject<Db>(text) ?? new Db() : new Db();
                foreach (CrossingDef d in db.crossings)
                {
                    // Dropped: an empty id or camp, the same camp at both ends, or a negative
                    // price. Of two entries with the same id, the first stays.
                    if (string.IsNullOrEmpty(d.id) || string.IsNullOrEmpty(d.from) || string.IsNullOrEmpty(d.to) || d.from == d.to || d.price < 0) continue;
                    if (Defs.Any(x => x.id == d.id)) continue;
                    Defs.Add(d);
                }
            }
            catch (Exception ex) { Plugin.Log.LogError("Ferry: could not read ferries.json: " + ex.Message); }
            Plugin.Log.LogInfo($"Ferry: {Defs.Count} crossings defined");
        }

        /// <summary>One crossing definition by id.</summary>
        public static CrossingDef Def(string id)
        {
            LoadDefs();
            return Defs.FirstOrDefault(d => d.id == id);
        }

        private static readonly Dictionary<string, Crossing> Built = new Dictionary<string, Crossing>();
        private static readonly Dictionary<string, Crossing> RoadBuilt = new Dictionary<string, Crossing>();

        /// <summary>The finished crossing: the route is worked out against the terrain once and kept
        /// until Forget.</summary>
        public static Crossing Get(string id)
        {
            // Road crossings are looked up first and are never built here.
            Crossing road;
            if (id != null && RoadBuilt.TryGetValue(id, out road)) return road;
            CrossingDef d = Def(id);
            if (d == null) return null;
            Crossing c;
            if (Built.TryGetValue(id, out c)) return c;
            // Nothing is built or cached until the world, zones and camps exist. An early call
            // returns null and a later one builds.
            if (WorldGenerator.instance == null || ZoneSystem.instance == null || Camps.All.Count == 0) return null;
            c = Build(d);
            // A crossing with no route is kept as well, so it is not searched again until Forget.
            Built[id] = c;
            if (c.Ready) Plugin.Log.LogInfo($"Ferry: {d.name}: {c.Length:0} m of water, landings at {c.LandA.x:0}, {c.LandA.z:0} and {c.LandB.x:0}, {c.LandB.z:0}");
            else Plugin.Log.LogInfo($"Ferry: {d.name} does not run in this world: {c.Problem}");
            return c;
        }

        /// <summary>Every crossing that currently runs.</summary>
        public static List<Crossing> All()
        {
            LoadDefs();
            // The ferries.json crossings are included only when the Ferry switch is on, and road
            // ones only when road ferries run.
            var ferry = On
                ? Defs.Select(d => Get(d.id)).Where(c => c != null).ToList()
                : new List<Crossing>();
            if (RoadsOn) ferry.AddRange(RoadBuilt.Values);
            return ferry;
        }

        /// <summary>Drop the built crossings (a new server start rebuilds from the terrain generated then).</summary>
        public static void Forget() { Built.Clear(); }

        /// <summary>Whether this crossing will take riders in this world: the service is switched on,
        /// the terrain gave it a water route, and enough zones are open.</summary>
        public static bool Runs(Crossing c)
        {
            // Road crossings follow the road network's switch, and ferries.json ones the Ferry
            // switch.
            return c != null && (c.Road ? RoadsOn : On) && c.Ready && Progression.OpenZones.Count >= c.Def.needsZone;
        }

        /// <summary>The fare of a crossing, never negative.</summary>
        public static long Fare(Crossing c) { return Math.Max(0, c.Def.price); }

        /// <summary>How long a trip takes: the sailed distance at the ferry's speed, plus the slack.</summary>
        public static float Seconds(Crossing c)
        {
            // Sailed water plus the two land-to-launch legs, at no less than 1 m/s. Example: 800 m
            // of route and two 18 m legs at 7.5 m/s give 836 / 7.5 ≈ 111 s, plus 40 s of slack.
            float sea = (c.Length + Utils.DistanceXZ(c.LandA, c.WaterA) + Utils.DistanceXZ(c.LandB, c.WaterB)) / Mathf.Max(1f, Speed?.Value ?? 7.5f);
            return sea + SlackSeconds;
        }

        /// <summary>Figure out the crossing: a landing each side, a launch point at the water, and a
        /// route between them. Landings are searched from each camp, nearest ring first, and the
        /// cheapest pairs are tried until one has a water route.</summary>
        private static Crossing Build(CrossingDef d)
        {
            var c = new Crossing { Def = d };
            Camps.Camp from = Camps.Get(d.from), to = Camps.Get(d.to);
            // Names the missing camp, the origin first when both are missing.
            if (from == null || to == null) { c.Problem = "no camp " + (from == null ? d.from : d.to); return c; }
            WorldGenerator gen = WorldGenerator.instance;
            float water = ZoneSystem.instance.m_waterLevel;
            // Positive over water, negative over land.
            Func<float, float, float> depth = (x, z) => water - gen.GetHeight(x, z);
            var a = Shores(from.Position, d.searchMax, 8, water, depth);
            var b = Shores(to.Position, d.searchMax, 8, water, depth);
            if (a.Count == 0) { c.Problem = "no shore within " + d.searchMax + " m of " + from.Name; return c; }
            if (b.Count == 0) { c.Problem = "no shore within " + d.searchMax + " m of " + to.Name; return c; }
            var routes = new List<KeyValuePair<float, Shore[]>>();
            // Up to 8 × 8 pairs, each costed by the two landings' distances from their camps. Only
            // the TryPairs cheapest get a route search.
            foreach (Shore sa in a)
                foreach (Shore sb in b)
                    routes.Add(new KeyValuePair<float, Shore[]>(sa.Away + sb.Away, new[] { sa, sb }));
            foreach (var pair in routes.OrderBy(p => p.Key).Take(TryPairs))
            {
                List<Vector3> route = Route(pair.Value[0].Water, pair.Value[1].Water, depth);
                if (route == null) continue;
                c.LandA = pair.Value[0].Land;
                c.WaterA = pair.Value[0].Water;
                c.LandB = pair.Value[1].Land;
                c.WaterB = pair.Value[1].Water;
                c.Route = route;
                return c;
            }
            c.Problem = "no water route between " + from.Name + " and " + to.Name;
            return c;
        }

        /// <summary>A crossing between two points: landings searched around each (only where `ok`
        /// accepts them), then the cheapest pairs tried until one has a water route. Null when
        /// either side has no landing or no pair is connected by water.</summary>
        public static Crossing FindCrossing(Vector3 a, Vector3 b, float searchMax, float water,
            Func<float, float, float> depth, Func<Vector3, bool> ok, float minA = 30f, float minB = 30f)
        {
            var sa = Shores(a, searchMax, 8, water, depth, ok, minA);
            var sb = Shores(b, searchMax, 8, water, depth, ok, minB);
            if (sa.Count == 0 || sb.Count == 0) return null;
            var routes = new List<KeyValuePair<float, Shore[]>>();
            foreach (Shore s0 in sa)
                foreach (Shore s1 in sb)
                    routes.Add(new KeyValuePair<float, Shore[]>(s0.Away + s1.Away + Utils.DistanceXZ(s0.Water, s1.Water) * 0.5f, new[] { s0, s1 }));
            foreach (var pair in routes.OrderBy(p => p.Key).Take(TryPairs))
            {
                List<Vector3> route = Route(pair.Value[0].Water, pair.Value[1].Water, depth);
                if (route == null) continue;
                // No Def is set on this crossing.
                return new Crossing
                {
                    LandA = pair.Value[0].Land, WaterA = pair.Value[0].Water,
                    LandB = pair.Value[1].Land, WaterB = pair.Value[1].Water,
                    Route = route, Road = true
                };
            }
            return null;
        }

        /// <summary>Landing pairs tried, cheapest first, before a crossing is given up.</summary>
        private const int TryPairs = 10;

        /// <summary>Landings around a point, ring by ring outward: low dry ground with deep enough
        /// water off its edge, at least 60 m apart.</summary>
        private static List<Shore> Shores(Vector3 origin, float maxRadius, int want, float water, Func<float, float, float> depth, Func<Vector3, bool> ok = null, float minRadius = 30f)
        {
            var found = new List<Shore>();
            // Rings every 20 m out from minRadius, stopping at maxRadius or once want landings are
            // found.
            for (float r = minRadius; r <= maxRadius && found.Count < want; r += 20f)
            {
                // About one sample per 20 m of ring, never fewer than 16. r = 30 gives 9, so 16; r
                // = 200 gives 63.
                int samples = Mathf.Max(16, Mathf.RoundToInt(6.2831855f * r / 20f));
                for (int i = 0; i < samples && found.Count < want; i++)
                {
                    float ang = (float)i * 2f * Mathf.PI / (float)samples;
                    float x = origin.x + Mathf.Cos(ang) * r;
                    float z = origin.z + Mathf.Sin(ang) * r;
                    // Height of the ground above the water. Only 0.4 to 3.5 m counts as a landing.
                    float landDepth = -depth(x, z);
                    if (landDepth < 0.4f || landDepth > 3.5f) continue;
                    if (found.Any(s => Utils.DistanceXZ(s.Land, new Vector3(x, 0f, z)) < 60f)) continue; // too close to another landing
                    if (ok != null && !ok(new Vector3(x, 0f, z))) continue; // refused by the caller
                    // Ground whose depth changes by more than NeedDepth across 6 m, in either
                    // axis, is refused.
                    if (Mathf.Abs(depth(x + 3f, z) - depth(x - 3f, z)) > NeedDepth) continue; // too steep
                    if (Mathf.Abs(depth(x, z + 3f) - depth(x, z - 3f)) > NeedDepth) continue;
                    // Sixteen headings 22.5° apart. The first with water deep enough at 10, 20 and
                    // 32 m out puts the launch point 18 m out along it.
                    for (int k = 0; k < 16; k++)
                    {
                        float o = k * Mathf.PI / 8f;
                        float ox = Mathf.Cos(o), oz = Mathf.Sin(o);
                        if (depth(x + ox * 10f, z + oz * 10f) < 1.2f) continue; // too shallow right off the landing
                        if (depth(x + ox * 20f, z + oz * 20f) < NeedDepth) continue; // a sandbank, not water deep enough for the boat
                        if (depth(x + ox * 32f, z + oz * 32f) < NeedDepth) continue;
                        // Away is the ring radius, the landing's distance from the origin, which
                        // the pair costs are built from.
                        found.Add(new Shore { Land = new Vector3(x, water + landDepth, z), Water = new Vector3(x + ox * 18f, water, z + oz * 18f), Away = r });
                        break;
                    }
                }
            }
            return found;
        }

        /// <summary>Cheapest water route: A-star over a grid out from the launch point, stopping at the
        /// first cell within reach of the landing point, then straightened wherever a straight line
        /// stays in deep enough water.</summary>
        private static List<Vector3> Route(Vector3 from, Vector3 to, Func<float, float, float> depth)
        {
            // The grid is anchored on the launch point, 24 m a cell, and every cell takes its
            // height.
            Func<int, int, Vector3> at = (i, j) => new Vector3(from.x + i * Step, from.y, from.z + j * Step);
            // A cell counts as water when it has at least NeedDepth.
            Func<int, int, bool> water = (i, j) => { Vector3 p = at(i, j); return depth(p.x, p.z) >= NeedDepth; };
            Func<Vector3, float> heur = p => Utils.DistanceXZ(p, to);
            var frontier = new SortedSet<Cell>(new ByCost());
            var best = new Dictionary<long, Cell>();
            // i goes in the high 32 bits and j in the low. The uint cast stops a negative j from
            // sign-extending over i. Example: (1, -1) gives 0x1FFFFFFFF.
            Func<int, int, long> key = (i, j) => (((long)i) << 32) ^ (uint)j;
            // The start cell is not tested for depth.
            var start = new Cell { I = 0, J = 0, G = 0f, F = heur(from) };
            frontier.Add(start);
            best[key(0, 0)] = start;
            Cell goal = null;
            // At most MaxExpand cells are expanded. Running out of cells, or hitting that cap,
            // gives no route.
            for (int spent = 0; frontier.Count > 0 && spent < MaxExpand; spent++)
            {
                Cell cur = frontier.Min;
                frontier.Remove(cur);
                // Coming within 36 m, one and a half cells, of the far launch point ends the
                // search.
                if (heur(at(cur.I, cur.J)) <= 36f) { goal = cur; break; }
                for (int di = -1; di <= 1; di++)
                    for (int dj = -1; dj <= 1; dj++)
                    {
                        if (di == 0 && dj == 0) continue;
                        int i = cur.I + di, j = cur.J + dj;
                        // A diagonal step costs 1.414 × 24 ≈ 34 m.
                        float g = cur.G + (di != 0 && dj != 0 ? 1.414f : 1f) * Step;
                        Cell prev;
                        // Skipped when already reached at no greater cost. This lookup comes
                        // before the depth sample.
                        if (best.TryGetValue(key(i, j), out prev) && prev.G <= g) continue;
                        if (!water(i, j)) continue;
                        if (prev != null) frontier.Remove(prev);
                        var cell = new Cell { I = i, J = j, G = g, F = g + heur(at(i, j)), Parent = cur };
                        best[key(i, j)] = cell;
                        frontier.Add(cell);
                    }
            }
            if (goal == null) return null;
            var route = new List<Vector3>();
            for (Cell c = goal; c != null; c = c.Parent) route.Insert(0, at(c.I, c.J));
            route.Add(to);
            // A straight leg must keep at least 2 m of water at every 8 m along it. Its two ends
            // are not sampled.
            Func<Vector3, Vector3, bool> clear = (a, b) =>
            {
                const float probe = 8f;
                float len = Utils.DistanceXZ(a, b);
                for (float d = probe; d < len; d += probe)
                {
                    Vector3 p = Vector3.Lerp(a, b, d / len);
                    if (depth(p.x, p.z) < 2f) return false;
                }
                return true;
            };
            // From each point, jump to the farthest later point reachable in a clear line, or else
            // to the next one. route[0] is the launch point itself and is never added again.
            var path = new List<Vector3>{ from };
            int n = 0;
            while (n < route.Count - 1)
            {
                int far = n + 1;
                for (int j = route.Count - 1; j > n + 1; j--) if (clear(route[n], route[j])) { far = j; break; }
                path.Add(route[far]);
                n = far;
            }
            return path;
        }

        private class Shore { public Vector3 Land; public Vector3 Water; public float Away; }

        private class Cell { public int I; public int J; public float G; public float F; public Cell Parent; }
        private class ByCost : IComparer<Cell>
        {
            public int Compare(Cell x, Cell y)
            {
                int c = x.F.CompareTo(y.F);
                if (c != 0) return c;
                c = x.I.CompareTo(y.I);
                return c != 0 ? c : x.J.CompareTo(y.J);
            }
        }
    }
}
