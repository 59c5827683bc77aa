using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMMO.Humans;
using ValheimMMO.World;

namespace ValheimMMO.Quests
{
    public static class QuestRoutes
    {
        public sealed class Route
        {
            public string Key;
            public Vector3 Start;
            /// <summary>
            /// With no points the route ends where it starts.
            /// </summary>
            public Vector3 End { get { return Points.Count > 0 ? Points[Points.Count - 1] : Start; } }
            public readonly List<Vector3> Points = new List<Vector3>();
            /// <summary>
            /// Parallel to Points: the waypoint index at the marker that closes that waypoint's
            /// leg, otherwise -1.
            /// </summary>
            public readonly List<int> Stop = new List<int>();
            public float Bearing, Length;
            /// <summary>
            /// Set when some point could not be moved onto dry ground.
            /// </summary>
            public bool Relaxed;
            /// <summary>How far a point lies along the bearing from Start, and to its right
            /// (negative: left), in metres: the inverse of QuestRoutes.Along.</summary>
            public float Along(Vector3 p)
            {
                float ph = Bearing * Mathf.Deg2Rad;
                return (p.x - Start.x) * Mathf.Sin(ph) + (p.z - Start.z) * Mathf.Cos(ph);
            }
            public float Side(Vector3 p)
            {
                float ph = Bearing * Mathf.Deg2Rad;
                return (p.x - Start.x) * Mathf.Cos(ph) - (p.z - Start.z) * Mathf.Sin(ph);
            }
        }
        // A marker every 20 m along the route.
        public const float Step = 20f;
        // Reach handed to the road graph when an escort is routed over the roads.
        public const float RoadJoin = 160f;
        static WorldGenerator _gen;
        static readonly Dictionary<string, Route> Routes = new Dictionary<string, Route>();
        static readonly Dictionary<string, List<Vector3>> Lists = new Dictionary<string, List<Vector3>>();
        // A new world generator voids every route worked out against the old one.
        public static void Reset() { Routes.Clear(); Lists.Clear(); }
        static WorldGenerator Gen()
        {
            WorldGenerator g = WorldGenerator.instance;
            // Whenever the generator instance changes, every cached route and list is dropped
            // before the new one is used.
            if (g != _gen) { Reset(); _gen = g; }
            return g;
        }
        static ObjectiveDef Obj(QuestDef q, int index)
        {
            if (q == null || index < 0 || index >= q.objectives.Count) return null;
            return q.objectives[index];
        }
        // Where the quest giver stands; every route starts there.
        public static Vector3? GiverAt(QuestDef q)
        {
            if (q == null) return null;
            return QuestManager.NpcPosition(QuestManager.Npc(q.npc));
        }
        // Only an escort is routed over the road network; everything else
        // keeps its straight route.
        public static Route Path(QuestDef q, int index)
        {
            ObjectiveDef o = Obj(q, index); if (o == null || Gen() == null) return null;
            Route straight = Straight(q, index);
            if (straight == null || o.type != "escort") return straight;
            // This is cached apart from the straight route, which stays under the plain key.
            string key = q.id + "#" + index + "#escort";
            if (Routes.TryGetValue(key, out Route cached)) return cached;
            Route road = World.Roads.RoadNet.Graph != null ? OnRoad(straight, o, q.id + "#" + index + "#road") : null;
            // Water is avoided only on the straight fallback. A road route is kept as the road
            // graph gave it.
            Route shaped = Shaped(road ?? straight, road == null);
            Routes[key] = shaped;
            return shaped;
        }
        // A route that starts inside a palisaded camp leaves it through a gate;
        // a route that found no road is also kept off deep water.
        //
        // Stop index per point is kept (LeaveByGate inserts extra points mid-leg).
        static Route Shaped(Route r, bool avoidWater)
        {
            WorldGenerator gen = Gen();
            var xz = new List<RouteShaping.P>();
            // Stop entries are copied so the gate and water shaping can insert points while
            // keeping Stop parallel to the points.
            var stops = new List<int>(r.Stop);
            foreach (Vector3 p in r.Points) xz.Add(new RouteShaping.P(p.x, p.z));
            var gstart = new RouteShaping.P(r.Start.x, r.Start.z);
            foreach (Camps.Camp c in Camps.All)
            {
                var plan = World.Builds.CampBuilder.Plan(c.Id);
                if (plan?.palisade == null || plan.palisade.radius <= 1f) continue;
                if (plan.palisade.gates == null || plan.palisade.gates.Count == 0) continue;
                // Only the first camp whose gate logic reshapes the route is applied.
                if (RouteShaping.LeaveByGate(gstart,
                        new RouteShaping.P(c.Position.x, c.Position.z),
                        plan.palisade.radius, plan.palisade.gates, xz, stops))
                    break;
            }
            int relaxed = 0;
            if (avoidWater)
            {
                // Falls back to a sea level of 30 when there is no ZoneSystem.
                float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                relaxed = RouteShaping.AvoidWater(gen.GetHeight, sea, gstart, xz, stops);
            }

            Route shaped = new Route
            {
                Key = r.Key,
                Start = r.Start,
                Bearing = r.Bearing,
                Relaxed = r.Relaxed || relaxed > 0
            };
            for (int i = 0; i < xz.Count; i++)
            {
                // The last point keeps the unshaped route's end, height included, so End is the
                // same before and after shaping.
                Vector3 p = i == xz.Count - 1
                    ? r.End
                    : new Vector3(xz[i].X, gen.GetHeight(xz[i].X, xz[i].Z), xz[i].Z);
                shaped.Points.Add(p);
                shaped.Stop.Add(stops[i]);
                // Length is remeasured over the shaped points, starting from Start.
                shaped.Length += Utils.DistanceXZ(i == 0 ? r.Start : shaped.Points[i - 1], p);
            }
            if (relaxed > 0)
                Plugin.Log.LogWarning("Quest route " + r.Key + ": " + relaxed
                    + " legs cross deep water with no way round");
            return shaped;
        }

        // The end of the straight walk.
        public static Vector3? Destination(QuestDef q, int index)
        {
            Route r = Straight(q, index);
            return r == null ? (Vector3?)null : r.End;
        }

        // Route the straight-line marker path over the road network.
        static Route OnRoad(Route straight, ObjectiveDef obj, string key)
        {
            WorldGenerator gen = Gen();
            UnityEngine.Vector2 start = new UnityEngine.Vector2(straight.Start.x, straight.Start.z);
            UnityEngine.Vector2 end = new UnityEngine.Vector2(straight.End.x, straight.End.z);
            List<UnityEngine.Vector2> road = World.Roads.RoadNet.Graph.Route(start, end, RoadJoin);
            if (road == null || road.Count < 2) return null;

            // The path to follow: the start, the road, then the end.
            var path = new List<UnityEngine.Vector2> { start };
            path.AddRange(road);
            path.Add(end);

            float pathLen = 0f;
            for (int i = 1; i < path.Count; i++)
                pathLen += UnityEngine.Vector2.Distance(path[i - 1], path[i]);
            // A road detour longer than three times the straight line
            // (plus 400 m) is not taken.
            if (pathLen > straight.Length * 3f + 400f) return null;

            var walk = new Route { Key = key, Start = straight.Start, Bearing = straight.Bearing, Length = pathLen };

            // Resample the path every Step metres, keeping the distance walked
            // up to each marker.
            var cum = new List<float>();
            float acc = 0f;
            for (int i = 1; i < path.Count; i++)
            {
                UnityEngine.Vector2 a = path[i - 1], b = path[i];
                float d = UnityEngine.Vector2.Distance(a, b);
                // At least one marker per segment, even a zero-length one. A 45 m segment gives
                // markers at 15, 30 and 45 m.
                int n = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.CeilToInt(d / Step));
                for (int k = 1; k <= n; k++)
                {
                    UnityEngine.Vector2 v = UnityEngine.Vector2.Lerp(a, b, (float)k / n);
                    walk.Points.Add(new Vector3(v.x, gen.GetHeight(v.x, v.y), v.y));
                    walk.Stop.Add(-1);
                    cum.Add(acc + d * k / n);
                }
                acc += d;
            }

            List<WaypointDef> wps = obj.waypoints != null && obj.waypoints.Count > 0
                ? obj.waypoints : new List<WaypointDef> { new WaypointDef { dist = 8f } };
            // Waypoint distances are scaled against the last waypoint's distance. For example,
            // dists 100 and 400 over a 900 m road path want the first stop near 225 m. The floor
            // of 1 avoids dividing by zero.
            float den = UnityEngine.Mathf.Max(1f, wps[wps.Count - 1].dist);
            int prev = -1;
            for (int w = 0; w < wps.Count; w++)
            {
                float want = w == wps.Count - 1 ? pathLen : pathLen * UnityEngine.Mathf.Clamp01(wps[w].dist / den);
                // Starting at prev + 1 gives each waypoint a later marker than the one before.
                // With more waypoints than markers the clamp piles them onto the last marker,
                // where the earlier stop index is kept.
                int best = prev + 1;
                for (int i = prev + 1; i < cum.Count; i++)
                    if (UnityEngine.Mathf.Abs(cum[i] - want) < UnityEngine.Mathf.Abs(cum[best] - want)) best = i;
                if (w == wps.Count - 1) best = cum.Count - 1;   // the last waypoint takes the last marker
                best = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Max(best, prev + 1), 0, cum.Count - 1);
                if (walk.Stop[best] < 0) walk.Stop[best] = w;
                prev = best;
            }
            // The end's height comes from the straight route, not from the resampled road point.
            walk.Points[walk.Points.Count - 1] = straight.End;  // ends exactly where the straight route does
            return walk;
        }

        // The straight route from the giver through every waypoint, each
        // stake moved onto dry ground.
        static Route Straight(QuestDef q, int index)
        {
            ObjectiveDef o = Obj(q, index); WorldGenerator gen = Gen();
            if (o == null || gen == null) return null;
            string key = q.id + "#" + index;
            if (Routes.TryGetValue(key, out Route cached)) return cached;
            Vector3? gv = GiverAt(q); if (!gv.HasValue) return null;
            Vector3 giver = gv.Value;

            // An objective aimed at a camp takes its bearing from the giver
            // toward that camp.
            Camps.Camp toward = string.IsNullOrEmpty(o.toward) ? null : Camps.Get(o.toward);

            // Atan2 of (dx, dz) gives a bearing clockwise from north, matching Along.
            float bearing = toward != null
                ? Mathf.Atan2(toward.Position.x - giver.x, toward.Position.z - giver.z) * Mathf.Rad2Deg
                : (o.bearing >= 0f ? o.bearing : PickBearing(gen, giver, o, QuestAreas.Hash(key) % 360u));
            Route r = new Route { Key = key, Start = giver, Bearing = bearing };

            // With no waypoints, a single stake 8 m ahead is used.
            List<WaypointDef> wps = o.waypoints != null && o.waypoints.Count > 0
                ? o.waypoints : new List<WaypointDef> { new WaypointDef { dist = 8f } };
            Vector3 from = giver;
            for (int w = 0; w < wps.Count; w++)
            {
                bool wet;
                // A stake gets a 48 m reach, which allows the ring search. Points between stakes
                // get 24 m, which is sideways only.
                Vector3 stake = Dry(gen, Along(giver, bearing, wps[w].dist, wps[w].side), bearing, 48f, out wet);
                r.Relaxed |= wet;
                // Length adds stake-to-stake distances, not the distances between dried points.
                float len = Utils.DistanceXZ(from, stake);
                int n = Mathf.Max(1, Mathf.CeilToInt(len / Step));
                for (int i = 1; i <= n; i++)
                {
                    // The leg's last point is the stake itself, so only it carries the waypoint
                    // index in Stop.
                    Vector3 p = i == n ? stake : Dry(gen, Vector3.Lerp(from, stake, (float)i / n), bearing, 24f, out wet);
                    p.y = gen.GetHeight(p.x, p.z);
                    r.Points.Add(p);
                    r.Stop.Add(i == n ? w : -1);
                }
                r.Length += len;
                from = stake;
            }
            Routes[key] = r;
            if (r.Relaxed) Plugin.Log.LogWarning("Quest route " + key + ": some waypoints have no dry ground near them");
            return r;
        }

        // The end of the route actually walked (road-shaped for an escort).
        public static Vector3? Spot(QuestDef q, int index)
        {
            Route r = Path(q, index); return r == null ? (Vector3?)null : r.End;
        }

        // Bearing is degrees clockwise from north: forward=(sin b,0,cos b),
        // right=(cos b,0,-sin b).
        static Vector3 Along(Vector3 start, float bearing, float dist, float side)
        {
            float ph = bearing * Mathf.Deg2Rad;
            Vector3 fwd = new Vector3(Mathf.Sin(ph), 0f, Mathf.Cos(ph));
            Vector3 right = new Vector3(Mathf.Cos(ph), 0f, -Mathf.Sin(ph));
            return start + fwd * dist + right * side;
        }

        // Try eight bearings 45 degrees apart for one whose waypoints and legs
        // are all dry and clear of other camps; failing that, take the
        // cheapest of sixteen bearings.
        static float PickBearing(WorldGenerator gen, Vector3 start, ObjectiveDef obj, float hashed)
        {
            // Without waypoints the hashed bearing is used unchecked.
            if (obj.waypoints == null || obj.waypoints.Count == 0) return hashed;
            for (int k = 0; k < 8; k++)
            {
                // Bearings can exceed 360, up to 359 + 315; Sin and Cos accept that.
                float bearing = hashed + k * 45f;
                bool ok = true;
                Vector3 from = start;
                foreach (WaypointDef w in obj.waypoints)
                {
                    Vector3 p = Along(start, bearing, w.dist, w.side);
                    if (!IsDry(gen, p.x, p.z) || NearOtherCamp(p, start)) { ok = false; break; }
                    // Every leg is walked in Step-sized pieces, so the route
                    // must be dry BETWEEN its stakes, not only at them.
                    int n = Mathf.Max(1, Mathf.CeilToInt(Utils.DistanceXZ(from, p) / Step));
                    // Only interior points are checked here; the stake was checked above.
                    for (int i = 1; i < n && ok; i++)
                        ok = IsDry(gen, Vector3.Lerp(from, p, (float)i / n).x, Vector3.Lerp(from, p, (float)i / n).z);
                    if (!ok) break;
                    from = p;
                }
                if (ok) return bearing;
            }
            float best = hashed, cost = float.MaxValue;
            // The search stops early once a bearing costs nothing.
            for (int k = 0; k < 16 && cost > 0f; k++)
            {
                float bearing = hashed + k * 22.5f, c = 0f;
                Vector3 from = start;
                foreach (WaypointDef w in obj.waypoints)
                {
                    Vector3 p = Along(start, bearing, w.dist, w.side);
                    bool wet;
                    Vector3 q = Dry(gen, p, bearing, 48f, out wet);
                    // A wet stake or one near another camp costs 100. Each wet point between
                    // stakes costs 1 in swamp and 10 elsewhere.
                    if (wet || NearOtherCamp(p, start)) c += 100f;
                    int n = Mathf.Max(1, Mathf.CeilToInt(Utils.DistanceXZ(from, q) / Step));
                    for (int i = 1; i < n; i++)
                    {
                        Vector3 v = Dry(gen, Vector3.Lerp(from, q, (float)i / n), bearing, 24f, out wet);
                        if (wet) c += gen.GetBiome(v.x, v.z, 0.02f, false) == Heightmap.Biome.Swamp ? 1f : 10f;
                    }
                    from = q;
                }
                if (c < cost) { cost = c; best = bearing; }
            }
            return best;
        }

        static bool NearOtherCamp(Vector3 p, Vector3 start)
        {
            foreach (Camps.Camp o in Camps.All)
                if (Utils.DistanceXZ(o.Position, start) > 60f && Utils.DistanceXZ(o.Position, p) < 90f) return true;
            return false;
        }

        // From the objective's area back toward where it was entered from.
        public static Route Home(QuestDef q, int index)
        {
            ObjectiveDef o = Obj(q, index); WorldGenerator gen = Gen();
            if (o == null || gen == null) return null;
            string key = q.id + "#" + index + "#home";
            if (Routes.TryGetValue(key, out Route cached)) return cached;
            QuestAreas.Area a = QuestAreas.Get(q, index);
            if (a == null || a.Spots.Count == 0) return null;
            // The walk home covers the objective's safety distance, at least
            // 40 m, and stops 40 m short of the area's origin.
            Vector3 centre = a.Spots[0];
            Vector3 away = a.Origin - centre; away.y = 0f;
            // For example, with the origin 200 m away and safety 300, the walk is 160 m. With the
            // origin 60 m away, it is always 40 m.
            float from = away.magnitude, dist = Mathf.Clamp(o.safety, 40f, Mathf.Max(40f, from - 40f));
            // When the origin sits on the centre, the walk heads north (+z).
            away = from > .1f ? away / from : Vector3.forward;
            float bearing = Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg;
            Route r = new Route { Key = key, Start = centre, Bearing = bearing, Length = dist };
            int n = Mathf.Max(1, Mathf.CeilToInt(dist / Step));
            for (int i = 1; i <= n; i++)
            {
                bool wet;
                Vector3 p = Dry(gen, centre + away * (dist * i / n), bearing, 30f, out wet);
                r.Relaxed |= wet;
                p.y = gen.GetHeight(p.x, p.z);
                r.Points.Add(p);
                r.Stop.Add(-1);
            }
            Routes[key] = r;
            return r;
        }

        // The points along an on-foot approach: from near the area's origin
        // toward its centre, jittered sideways, ending on the centre.
        public static List<Vector3> Trail(QuestDef q, int index)
        {
            ObjectiveDef o = Obj(q, index); WorldGenerator gen = Gen();
            if (o == null || gen == null) return null;
            string key = q.id + "#" + index + "#trail";
            if (Lists.TryGetValue(key, out List<Vector3> cached)) return cached;
            QuestAreas.Area a = QuestAreas.Get(q, index); if (a == null) return null;
            Vector3 dir = a.Center - a.Origin; dir.y = 0f;
            float length = dir.magnitude; dir = length > .1f ? dir / length : Vector3.forward;
            float bearing = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            // The approach starts 30% of the way in, at most 60 m. That is 30 m for a 100 m
            // approach and 60 m for a 400 m one.
            Vector3 step = a.Origin + dir * Mathf.Min(60f, length * .3f);
            int count = Mathf.Max(1, o.count);
            var pts = new List<Vector3>();
            for (int i = 1; i <= count; i++)
            {
                // The first point is already 1/count of the way past the start. Only the last
                // point lands on the centre.
                Vector3 t = i == count ? a.Center : Vector3.Lerp(step, a.Center, (float)i / count);
                // The sideways offset is -12 to +12 m, fixed per point index. The final point is
                // never offset.
                if (i < count) t += new Vector3(dir.z, 0f, -dir.x) * ((QuestAreas.Hash(key + "/" + i) % 25u) - 12f);
                bool wet;
                t = Dry(gen, t, bearing, 24f, out wet);
                // The final point is dried but not moved to walkable ground.
                if (i < count) t = OnFoot(gen, t, bearing, o.biome);
                t.y = gen.GetHeight(t.x, t.z);
                pts.Add(t);
            }
            Lists[key] = pts;
            return pts;
        }

        // Points spread around a bandit camp, one per count, on dry ground
        // where one can be found.
        public static List<Vector3> Vantage(QuestDef q, int index)
        {
            ObjectiveDef o = Obj(q, index); WorldGenerator gen = Gen();
            if (o == null || gen == null || string.IsNullOrEmpty(o.bandits)) return null;
            string key = q.id + "#" + index + "#vantage";
            if (Lists.TryGetValue(key, out List<Vector3> cached)) return cached;
            BanditCamps.Camp camp = BanditCamps.Resolve(o.bandits);
            if (camp == null) return null;
            int n = Mathf.Max(1, o.count);
            // A hashed start angle, with points spread 360/n degrees apart.
            float k = QuestAreas.Hash(key) % 360u;
            var pts = new List<Vector3>();
            for (int i = 0; i < n; i++)
            {
                // Each point lies 34 to 40 m from the camp centre.
                float dist = 34f + QuestAreas.Hash(key + "/" + i) % 7u;
                Vector3 v = camp.Center;
                for (int t = 0; t < 9; t++)
                {
                    // Integer maths gives angle offsets of 0, -10, +10, -20, +20 … -40, +40
                    // degrees from the even spread. If none is dry, the point stays at the +40
                    // degree try.
                    float a = (k + i * 360f / n + (t % 2 == 0 ? 1 : -1) * (t + 1) / 2 * 10f) * Mathf.Deg2Rad;
                    v = camp.Center + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * dist;
                    if (IsDry(gen, v.x, v.z)) break;
                }
                v.y = gen.GetHeight(v.x, v.z);
                pts.Add(v);
            }
            Lists[key] = pts;
            return pts;
        }

        // Not ocean, and at or above the biome's dry height.
        public static bool IsDry(WorldGenerator gen, float x, float z)
        {
            Heightmap.Biome b = gen.GetBiome(x, z, 0.02f, false);
            return b != Heightmap.Biome.Ocean && gen.GetHeight(x, z) >= QuestAreas.DryHeight(b);
        }
        // Dry, not on a mountain unless the objective's biome is one, and
        // level enough to stand on.
        public static bool Walkable(WorldGenerator gen, float x, float z, string biome)
        {
            if (!IsDry(gen, x, z)) return false;
            if (gen.GetBiome(x, z, 0.02f, false) == Heightmap.Biome.Mountain && !string.Equals(biome, "Mountain", StringComparison.OrdinalIgnoreCase)) return false;
            float h = gen.GetHeight(x, z);
            // Each neighbour 3 m away on either axis must be within 2.5 m of this height.
            return Mathf.Abs(gen.GetHeight(x + 3f, z) - h) < 2.5f &&
                   Mathf.Abs(gen.GetHeight(x - 3f, z) - h) < 2.5f &&
                   Mathf.Abs(gen.GetHeight(x, z + 3f) - h) < 2.5f &&
                   Mathf.Abs(gen.GetHeight(x, z - 3f) - h) < 2.5f;
        }
        static Vector3 OnFoot(WorldGenerator gen, Vector3 p, float bearing, string biome)
        {
            if (Walkable(gen, p.x, p.z, biome)) return p;
            // Search sideways off the bearing, alternating both sides.
            float ph = bearing * Mathf.Deg2Rad;
            Vector3 side = new Vector3(Mathf.Cos(ph), 0f, -Mathf.Sin(ph));
            // Offsets of 8 to 96 m, right side first. If none is walkable, the point is returned
            // unmoved.
            for (float s = 8f; s <= 96f; s += 8f)
                foreach (float sign in new[] { 1f, -1f })
                {
                    Vector3 v = p + side * (s * sign);
                    if (Walkable(gen, v.x, v.z, biome)) return v;
                }
            return p;
        }

        static Vector3 Dry(WorldGenerator gen, Vector3 p, float bearing, float reach, out bool wet)
        {
            wet = false;
            if (IsDry(gen, p.x, p.z))
            {
                p.y = gen.GetHeight(p.x, p.z);
                return p;
            }
            // Try sideways off the bearing first.
            float ph = bearing * Mathf.Deg2Rad;
            Vector3 side = new Vector3(Mathf.Cos(ph), 0f, -Mathf.Sin(ph));
            for (float s = 8f; s <= reach; s += 8f)
                foreach (float sign in new[] { 1f, -1f })
                {
                    Vector3 v = p + side * (s * sign);
                    if (IsDry(gen, v.x, v.z)) { v.y = gen.GetHeight(v.x, v.z); return v; }
                }
            // For a long reach, widen the search to rings all around the point.
            if (reach >= 30f)
                for (float s = 8f; s <= reach * 2f; s += 8f)
                    for (int k = 0; k < 12; k++)
                    {
                        float a = bearing * Mathf.Deg2Rad + k * Mathf.PI / 6f;
                        float x = p.x + Mathf.Sin(a) * s, z = p.z + Mathf.Cos(a) * s;
                        if (IsDry(gen, x, z)) return new Vector3(x, gen.GetHeight(x, z), z);
                    }
            // The point is returned where it was, on ground height, and flagged wet.
            wet = true;
            p.y = gen.GetHeight(p.x, p.z);
            return p;
        }
    }
}
