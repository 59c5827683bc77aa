using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValheimMMO.World.Roads
{
    /// <summary>
    /// Fail list for the road network. Every land road is sampled along its length against the world generator's height and
    /// the road surface, and every place where the result disagrees with the world is reported: roads over water, surfaces far
    /// off the ground, steps steeper than the grade cap, bridges that are too long, and roads too close to a keep-out.
    /// </summary>
    public static class RoadChecks
    {
        public const float BandMax = 3f;
        /// <summary>Largest allowed grade between two surface samples.</summary>
        public const float MaxGrade = 0.15f;
        public const float Ford = 1.0f;
        /// <summary>Span of the longest bridge allowed.</summary>
        public const float BridgeMax = 56f;
        /// <summary>The sample interval along a road.</summary>
        public const float Step = 4f;
        /// <summary>Spots of the same check on the same road no more than this far apart count as one stretch.</summary>
        public const float Merge = 30f;
        /// <summary>The worst this many places are listed; the count of every check is kept whole.</summary>
        public const int MaxSpots = 300;

        private static float _nextDump;
        /// <summary>Seconds between two dumps.</summary>
        public const float DumpEvery = 20f;

        /// <summary>One place worth deciding on: where it is, how far off it is, and which check said so.</summary>
        public sealed class Spot
        {
            public int N;
            public string Check = "";
            public int Road;
            public float Along;
            public float X, Z;
            public string Detail = "";
            public float Size;
        }

        public sealed class Result
        {
            public int Roads, Samples, Total;
            public float Km;
            public string Error;
            public Dictionary<string, int> ByCheck = new Dictionary<string, int>();
            public List<Spot> Spots = new List<Spot>();
        }

        /// <summary>
        /// Sample every land road. Ferries are skipped; a bridge is only checked for its span.
        /// </summary>
        public static Result Run()
        {
            Result result = new Result();
            RoadGraph g = RoadNet.Graph;
            WorldGenerator wg = WorldGenerator.instance;
            if (g == null || wg == null)
            {
                result.Error = g == null ? "no road network yet (" + RoadNet.Status + ")" : "no world";
                return result;
            }
            float seaLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : Merge;
            List<Spot> spots = new List<Spot>();
            result.Roads = g.Roads.Count;
            result.Km = g.TotalLength / 1000f;
            List<Camps.Camp> camps = Camps.All ?? new List<Camps.Camp>();

            foreach (Road r in g.Roads)
            {
                if (r.Ferry) continue;                            // a ferry is water by design at both ends
                if (r.Bridge)
                {
                    // The span is the straight distance between the two ends, not the length along
                    // the points. There is 1 m of slack over BridgeMax, so a 56.8 m span passes
                    // and a 57.5 m span is reported with size 1.5.
                    float span = Vector2.Distance(r.At(0), r.At(r.Count - 1));
                    if (span > RoadChecks.BridgeMax + 1f)
                        spots.Add(Make("bridge too long", r, 0f, r.At(0), $"bridge {span:0} m long (limit {BridgeMax:0})", span - BridgeMax));
                    continue;
                }
                // prev holds the last surface height. It goes back to NaN after a sample with no
                // surface, so a grade is never measured across a gap.
                float prev = float.NaN, prevAt = 0f;
                // Samples fall at 0, 4, 8 and so on. The far end is sampled only when Length is a
                // multiple of Step: a 10 m road gives 0, 4 and 8.
                for (float at = 0f; at <= r.Length; at += RoadChecks.Step)
                {
                    Vector2 p = r.PointAt(at);
                    float h = wg.GetHeight(p.x, p.y);
                    result.Samples++;
                    // Within 15 m beyond a camp's ward radius, the water and off-ground checks are
                    // waived.
                    bool near = camps.Any(c => Utils.DistanceXZ(c.Position, new Vector3(p.x, 0f, p.y))
                                             < Camps.WardRadiusOf(c) + 15f);
                    // Ground more than a metre under the sea, away from any camp, puts the road in the water.
                    if (h < seaLevel - 1f && !near)
                        spots.Add(Make("water", r, at, p, $"land road over water {seaLevel - h:0.0} m deep", seaLevel - h));
                    // The surface has to be roughly where the ground is, unless another road crosses here.
                    float? deck = RoadTerrain.SurfaceAt(p.x, p.y);
                    if (deck != null)
                    {
                        float dev = deck.Value - h;
                        // A surface within 3 m of the ground, above or below, passes.
                        if (Math.Abs(dev) > 3f && !near && !OnOtherRoad(g, r, p))
                            spots.Add(Make("off ground", r, at, p, $"surface {dev:+0.0;-0.0} m from the ground", dev));
                        // Samples half a metre or less apart are not compared, so a tiny run
                        // cannot inflate the grade.
                        if (!float.IsNaN(prev) && at - prevAt > 0.5f)
                        {
                            // Grade is rise over run: 0.8 m over 4 m gives 0.20, reported as 20 %.
                            // The 0.001 margin lets 0.15 itself pass.
                            float grade = Math.Abs(deck.Value - prev) / (at - prevAt);
                            if (grade > MaxGrade + 0.001f)
                                spots.Add(Make("steep", r, at, p, $"step grade {grade * 100f:0} %", grade * 100f));
                        }
                        prev = deck.Value;
                        prevAt = at;
                    }
                    else prev = float.NaN;
                    // Near the road's ends only an actual overlap with a keep-out counts; elsewhere the road wants room.
                    if (g.Keep != null)
                    {
                        // Half the road width plus 2 m: a 4 m wide road wants 4 m from a keep-out.
                        float wants = r.Width * 0.5f + 0.5f + 1.5f;
                        // This covers the first and last 15 m of the road.
                        bool end = at < 15f || at > r.Length - 15f;
                        foreach (KeepOut o in g.Keep)
                        {
                            float d = o.Distance(p.x, p.y);
                            // At the ends only a distance below zero, an overlap, is reported.
                            if (end ? d < 0f : d < wants)
                                spots.Add(Make("territory", r, at, p, $"road {d:0.0} m from the {o.Kind} at {o.X:0}, {o.Z:0} (wants {wants:0.0})", wants - d));
                        }
                    }
                }
            }

            // The same defect says the same thing every sample along a bad stretch: report the stretch once, at its worst place.
            foreach (var pair in spots.GroupBy(s => new { s.Check, s.Road }))
            {
                // Spots of one check on one road are taken in order along it. The run keeps its
                // first Spot object, which is overwritten with the worst one's place, size and
                // text.
                Spot worst = null;
                float runEnd = 0f;
                foreach (Spot s in pair.OrderBy(x => x.Along))
                {
                    // The gap is measured from the last spot of the run, not its start, so a long
                    // bad stretch chains into one entry. Spots at 0, 20, 40 and 60 m make one run;
                    // a spot at 100 m starts a new one.
                    if (worst != null && s.Along - runEnd <= RoadChecks.Merge)
                    {
                        runEnd = s.Along;
                        if (Math.Abs(s.Size) > Math.Abs(worst.Size)) { worst.Detail = s.Detail; worst.X = s.X; worst.Z = s.Z; worst.Size = s.Size; worst.Along = s.Along; }
                        continue;
                    }
                    worst = s;
                    runEnd = s.Along;
                    result.Spots.Add(worst);
                }
            }

            // Total and ByCheck count merged stretches and are taken before the MaxSpots cap.
            result.Total = result.Spots.Count;
            foreach (var grp in result.Spots.GroupBy(s => s.Check)) result.ByCheck[grp.Key] = grp.Count();

            // The counts cover every spot; the list keeps only the worst, ranked per check.
            result.Spots = result.Spots.OrderByDescending(s => Math.Abs(s.Size) / RoadChecks.Scale(s.Check)).Take(RoadChecks.MaxSpots).ToList();
            // N is the rank after sorting, starting at 1.
            for (int i = 0; i < result.Spots.Count; i++) result.Spots[i].N = i + 1;
            return result;
        }

        /// <summary>
        /// How much one unit of size means per check, so that spots of different checks can be ranked together.
        /// </summary>
        private static float Scale(string check)
        {
            // Sizes are divided by these to rank across checks. A 30 % grade (30 / 15 = 2) ranks
            // level with a 6 m off-ground (6 / 3 = 2) and 2 m of water. Territory and any other
            // check use 2.
            switch (check)
            {
                case "steep": return 15f;
                case "off ground": return 3f;
                case "water": return 1f;
                case "bridge too long": return 10f;
                default: return 2f;
            }
        }

        private static Spot Make(string check, Road r, float along, Vector2 p, string detail, float size)
        {
            return new Spot { Check = check, Road = r.Id, Along = along, X = p.x, Z = p.y, Detail = detail, Size = size };
        }

        /// <summary>True when the point is on another land road, within that road's ribbon and its shoulders: a crossing is not the ground under a road, it is another road.</summary>
        private static bool OnOtherRoad(RoadGraph g, Road own, Vector2 p)
        {
            foreach (Road o in g.Roads)
            {
                // Roads whose bounds do not contain the point are passed over before any segment
                // is measured.
                if (o == own || o.Ferry || p.x < o.MinX || p.x > o.MaxX || p.y < o.MinZ || p.y > o.MaxZ) continue;
                for (int i = 0; i + 1 < o.Count; i++)
                    if (SegDist(p, o.At(i), o.At(i + 1)) < o.Width * 0.5f + 6f) return true;
            }
            return false;
        }

        private static float SegDist(Vector2 q, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float l = ab.sqrMagnitude;
            // t is the projection onto the segment, clamped to its ends. A zero-length segment
            // falls back to point a.
            float t = l < 1e-9f ? 0f : Mathf.Clamp01(Vector2.Dot(q - a, ab) / l);
            return Vector2.Distance(a + ab * t, q);
        }

        // === the dump ===

        /// <summary>Where the dump is written: roads_dump.json in BepInEx/config/ValheimMMO.</summary>
        public static string DumpPath => System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), "roads_dump.json");

        /// <summary>
        /// Writes the road network to DumpPath and returns the path, the dump's view and the network's statistics.
        /// Server only, and at most once every DumpEvery seconds.
        /// </summary>
        public static object AdminDump(JObject p)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                throw new System.InvalidOperationException("server only");
            float now = Time.realtimeSinceStartup;
            if (now < _nextDump)
                throw new System.InvalidOperationException($"roads_dump was run a moment ago: wait {Mathf.CeilToInt(_nextDump - now)} s");

            // cell defaults to 32 and is held between 16 and 128.
            float cell = Mathf.Clamp((float?)p["cell"] ?? 32f, 16f, 128f);
            RoadGraph g = RoadNet.Graph;
            if (g == null) throw new System.InvalidOperationException("no road network yet (" + RoadNet.Status + ")");
            // The cool-down starts only after the checks above pass, so a refused call does not
            // delay the next one.
            _nextDump = now + RoadChecks.DumpEvery;

            string path = RoadChecks.DumpPath;
            // The ValheimMMO config folder may not exist yet.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            object view = RoadNet.Dump(path, cell, 0f);
            return new
            {
                path,
                world = view,
                stats = new
                {
                    roads = g.Roads.Count,
                    junctions = g.Nodes.Count,
                    km = Math.Round(g.TotalLength / 1000f, 2),
                    bridges = g.Roads.Count(r => r.Bridge),
                    ferries = g.Roads.Count(r => r.Ferry),
                    planner = g.Planner,
                    seed = g.Seed,
                    keepouts = g.Keep?.Count ?? -1,
                    moved = g.Moved.Count,
                    notes = g.Notes.Count,
                    cell,
                },
            };
        }

        /// <summary>
        /// The dump plus the checks' results in the same response.
        /// </summary>
        public static object AdminReport(JObject p)
        {
            // AdminDump runs first, so the server-only and cool-down rules hold for the report
            // too. A refused dump throws before any check runs.
            object view = AdminDump(p);
            Result r = RoadChecks.Run();
            // firing carries Error, if any. Only the top 50 spots are sent, while mistakes and
            // byCheck cover all of them.
            object report = new
            {
                firing = r.Error,
                mistakes = r.Total,
                byCheck = r.ByCheck,
                spots = r.Spots.Take(50).Select(Row).ToArray(),
            };
            return new { view, report };
        }

        /// <summary>One line per place, in metres.</summary>
        public static object Row(Spot s) => new
        {
            n = s.N,
            check = s.Check,
            road = s.Road,
            along = Math.Round(s.Along, 1),
            x = Math.Round(s.X, 1),
            z = Math.Round(s.Z, 1),
            size = Math.Round(s.Size, 2),
            detail = s.Detail,
        };

        // === locate ===

        /// <summary>
        /// Position and heading of a road at a distance along it, and the road's length.
        /// </summary>
        public static bool Locate(int roadId, float along, out Vector3 pos, out float yaw, out float length)
        {
            pos = Vector3.zero; yaw = 0f; length = 0f;
            Road r = RoadNet.Graph?.Roads.FirstOrDefault(x => x.Id == roadId);
            // A road needs at least two points to have a direction.
            if (r == null || r.Count < 2) return false;
            length = r.Length;
            // An out-of-range distance is clamped to the nearer end.
            along = Mathf.Clamp(along, 0f, r.Length);
            Vector2 here = r.PointAt(along);
            // The heading looks 3 m ahead. At the far end, where ahead equals here, it extends the
            // line from 3 m back instead, and a road of no length faces +Z.
            Vector2 ahead = r.PointAt(Mathf.Min(r.Length, along + 3f));
            if ((ahead - here).sqrMagnitude < 0.01f)
            {
                Vector2 back = r.PointAt(Mathf.Max(0f, along - 3f));
                ahead = (here - back).sqrMagnitude > 0.01f ? here + (here - back) : here + Vector2.up;
            }
            pos = new Vector3(here.x, 0f, here.y);
            // Atan2(dx, dz) gives 0° along +Z and 90° along +X.
            yaw = Mathf.Atan2(ahead.x - here.x, ahead.y - here.y) * Mathf.Rad2Deg;
            return true;
        }
    }
}
