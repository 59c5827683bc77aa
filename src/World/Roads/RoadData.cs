using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimMMO.World.Roads
{
    /// <summary>
    /// One road: its end node ids, its kind and width, and its centreline as flattened x,z pairs.
    /// Stations and bounds are derived by <see cref="Prepare"/>.
    /// </summary>
    public sealed class Road
    {
        public int Id;

        public string From = "";
        public string To = "";
        public string Kind = "road";
        public float Width = 4f;

        /// <summary>Centreline points as x,z pairs.</summary>
        public float[] P = new float[0];

        /// <summary>Distance along the road at each point.</summary>
        [JsonIgnore] internal float[] S;
        [JsonIgnore] internal float MinX, MinZ, MaxX, MaxZ;

        [JsonIgnore] public int Count => P.Length / 2;

        public Vector2 At(int i) => new Vector2(P[2 * i], P[2 * i + 1]);

        [JsonIgnore] public float Length => S == null || S.Length == 0 ? 0f : S[S.Length - 1];

        [JsonIgnore] public bool Ferry => Kind == "ferry";

        [JsonIgnore] public bool Bridge => Kind == "bridge";

        /// <summary>Derive the per-point stations and the bounds, widened by <paramref name="reach"/>.</summary>
        internal void Prepare(float reach)
        {
            int n = Count;
            S = new float[n];
            MinX = MinZ = float.MaxValue;
            MaxX = MaxZ = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                Vector2 p = At(i);
                if (i > 0) S[i] = S[i - 1] + Vector2.Distance(At(i - 1), p);
                MinX = Mathf.Min(MinX, p.x - reach);
                MaxX = Mathf.Max(MaxX, p.x + reach);
                MinZ = Mathf.Min(MinZ, p.y - reach);
                MaxZ = Mathf.Max(MaxZ, p.y + reach);
            }
        }

        /// <summary>The point at a distance along the road, clamped to its ends.</summary>
        public Vector2 PointAt(float along)
        {
            int n = Count;
            if (n == 0) return Vector2.zero;
            if (along <= 0f) return At(0);
            for (int i = 1; i < n; i++)
            {
                if (S[i] >= along)
                {
                    float seg = S[i] - S[i - 1];
                    return Vector2.Lerp(At(i - 1), At(i), seg > 0.0001f ? (along - S[i - 1]) / seg : 0f);
                }
            }
            return At(n - 1);
        }
    }

    /// <summary>
    /// A generated world's road plan: the seed and planner it was made with, the named places that anchor it,
    /// the keep-outs it defers to and the roads themselves.
    /// </summary>
    public sealed class RoadGraph
    {
        public const int FormatVersion = 1;

        public int Version = FormatVersion;

        /// <summary>The seed the planner was run with.</summary>
        public int Seed;

        /// <summary>Which planner made it.</summary>
        public int Planner;

        /// <summary>Compact biome grid, as a string.</summary>
        public string Biomes = "";

        public List<RoadNode> Nodes = new List<RoadNode>();

        /// <summary>
        /// Keep-outs: the footprints the roads defer to. Absent on a graph written before it was kept.
        /// </summary>
        public List<KeepOut> Keep;

        public List<Road> Roads = new List<Road>();

        // ---- derived, rebuilt by Prepare() ----

        /// <summary>Rasterisation cell size.</summary>
        private const float Cell = 32f;

        /// <summary>The widest reach the index covers, and so the farthest <see cref="Nearest"/> can report.</summary>
        public const float MaxReach = 14f;

        [JsonIgnore] private Dictionary<long, List<int>> _index;
        [JsonIgnore] private int _segments;

        private static long Key(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;

        /// <summary>
        /// Build the point → segment index and derive every road's per-vertex stations. Run once after building or
        /// reading a graph.
        /// </summary>
        public void Prepare()
        {
            _index = new Dictionary<long, List<int>>();
            _segments = 0;
            for (int r = 0; r < Roads.Count; r++)
            {
                Road road = Roads[r];
                road.Id = r;
                road.Prepare(MaxReach);
                if (road.Ferry) continue;                      // ferries are not indexed
                for (int i = 0; i + 1 < road.Count; i++)
                {
                    Vector2 a = road.At(i), b = road.At(i + 1);
                    int x0 = Mathf.FloorToInt((Mathf.Min(a.x, b.x) - MaxReach) / Cell), x1 = Mathf.FloorToInt((Mathf.Max(a.x, b.x) + MaxReach) / Cell),
                        z0 = Mathf.FloorToInt((Mathf.Min(a.y, b.y) - MaxReach) / Cell), z1 = Mathf.FloorToInt((Mathf.Max(a.y, b.y) + MaxReach) / Cell);
                    for (int cx = x0; cx <= x1; cx++)
                        for (int cz = z0; cz <= z1; cz++)
                        {
                            long k = Key(cx, cz);
                            if (!_index.TryGetValue(k, out List<int> list)) _index[k] = list = new List<int>();
                            list.Add(r * 65536 + i);
                        }
                    _segments++;
                }
            }
        }

        public int Segments => _segments;

        public float TotalLength => Roads.Sum(r => r.Length);

        /// <summary>Where a point meets the network: the closest road station and how far off it is.</summary>
        /// <param name="within">Nothing is reported farther than this.</param>
        public bool Nearest(float x, float z, out Hit hit, float within = MaxReach)
        {
            hit = default;
            hit.Distance = float.MaxValue;
            if (_index == null) return false;
            long k = Key(Mathf.FloorToInt(x / Cell), Mathf.FloorToInt(z / Cell));
            if (!_index.TryGetValue(k, out List<int> list)) return false;

            Vector2 p = new Vector2(x, z);
            foreach (int enc in list)
            {
                Road road = Roads[enc >> 16];
                int i = enc & 0xffff;
                Vector2 a = road.At(i), ab = road.At(i + 1) - a;
                float lenSq = ab.sqrMagnitude;
                float t = lenSq < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / lenSq);
                Vector2 at = a + ab * t;
                float d = (at - p).magnitude;
                if (d < hit.Distance - 1e-4f)
                {
                    hit.Distance = d;
                    hit.Road = road;
                    hit.Along = road.S[i] + t * Mathf.Sqrt(lenSq);
                    hit.Point = at;
                }
            }
            return hit.Road != null && hit.Distance <= within;
        }

        /// <summary>The distance from a point to the nearest road, or <see cref="float.MaxValue"/> beyond
        /// <paramref name="max"/>. Within <see cref="MaxReach"/> the index answers; farther, every road is tested.</summary>
        public float DistanceTo(float x, float z, float max)
        {
            if (max <= MaxReach)
                return Nearest(x, z, out var hit, max) ? hit.Distance : float.MaxValue;
            float best = float.MaxValue;
            var p = new Vector2(x, z);
            foreach (Road road in Roads)
            {
                if (road.Ferry) continue;
                if (x < road.MinX - max || x > road.MaxX + max || z < road.MinZ - max || z > road.MaxZ + max) continue;
                for (int i = 0; i + 1 < road.Count; i++)
                {
                    Vector2 a = road.At(i), ab = road.At(i + 1) - a;
                    float lenSq = ab.sqrMagnitude;
                    float t = lenSq < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / lenSq);
                    best = Mathf.Min(best, (a + ab * t - p).magnitude);
                }
            }
            return best <= max ? best : float.MaxValue;
        }

        public RoadNode Node(string id) => Nodes.FirstOrDefault(n => n.Id == id);

        /// <summary>
        /// The route between two points along the roads: the points are projected onto their nearest roads
        /// (within <paramref name="join"/>), road ends that meet are joined, and the shortest path over the roads
        /// is returned as the road's own stations, in order. Null when either point is off the network or no
        /// path connects them.
        /// </summary>
        public List<Vector2> Route(Vector2 from, Vector2 to, float join)
        {
            if (Roads.Count == 0) return null;
            Hit a = NearestAny(from, join), b = NearestAny(to, join);
            if (a.Road == null || b.Road == null) return null;

            // Ends closer than two metres share an index, so roads that meet there form one junction.
            var ends = new List<Vector2>();
            int EndId(Vector2 p)
            {
                for (int i = 0; i < ends.Count; i++) if ((ends[i] - p).sqrMagnitude < 4f) return i;
                ends.Add(p);
                return ends.Count - 1;
            }

            // Nodes: 0..e-1 are road ends; e and e+1 are the two projections of the query points.
            var es = new List<Edge>();
            foreach (Road road in Roads)
            {
                if (road.Count < 2 || road.Ferry) continue;
                int u0 = EndId(road.At(0)), v0 = EndId(road.At(road.Count - 1));
                // The two target roads run from projection to projection on their own nodes, not end to end.
                if (road == a.Road || road == b.Road) continue;
                es.Add(new Edge { u = u0, v = v0, w = road.Length, r = road, s0 = 0f, s1 = road.Length });
            }
            int e = ends.Count;
            ends.Add(a.Point);
            int fId = ends.Count;
            ends.Add(b.Point);
            foreach (Road road in new[] { a.Road, b.Road }.Distinct())
            {
                int head = EndId(road.At(0)), tail = EndId(road.At(road.Count - 1));
                var cuts = new List<KeyValuePair<float, int>> { new KeyValuePair<float, int>(0f, head), new KeyValuePair<float, int>(road.Length, tail) };
                if (road == a.Road) cuts.Add(new KeyValuePair<float, int>(a.Along, e));
                if (road == b.Road) cuts.Add(new KeyValuePair<float, int>(b.Along, fId));
                cuts.Sort((x, y) => x.Key.CompareTo(y.Key));
                for (int i = 0; i + 1 < cuts.Count; i++)
                    es.Add(new Edge { u = cuts[i].Value, v = cuts[i + 1].Value, w = cuts[i + 1].Key - cuts[i].Key, r = road, s0 = cuts[i].Key, s1 = cuts[i + 1].Key });
            }

            int n = ends.Count;
            var d = Enumerable.Repeat(float.MaxValue, n).ToArray();
            var prev = new int[n];
            for (int i = 0; i < n; i++) prev[i] = -1;
            var done = new bool[n];
            d[e] = 0f;
            for (int step = 0; step < n; step++)
            {
                int cur = -1;
                for (int i = 0; i < n; i++) if (!done[i]) { if (cur < 0 || d[i] < d[cur]) cur = i; }
                if (cur < 0 || d[cur] == float.MaxValue) break;
                done[cur] = true;
                if (cur == fId) break;
                for (int ei = 0; ei < es.Count; ei++)
                {
                    Edge edge = es[ei];
                    int nxt = edge.u == cur ? edge.v : edge.v == cur ? edge.u : -1;
                    if (nxt < 0 || d[cur] + edge.w >= d[nxt]) continue;
                    d[nxt] = d[cur] + edge.w;
                    prev[nxt] = ei;
                }
            }
            if (d[fId] == float.MaxValue) return null;
            var order = new List<int>();
            for (int i = fId; i != e; )
            {
                int ei = prev[i];
                if (ei < 0) return null;
                order.Add(ei);
                i = es[ei].u == i ? es[ei].v : es[ei].u;
            }
            order.Reverse();

            var pts = new List<Vector2> { a.Point };
            int node = e;
            foreach (int ei in order)
            {
                Edge edge = es[ei];
                bool forward = edge.u == node;
                float from2 = forward ? edge.s0 : edge.s1, to2 = forward ? edge.s1 : edge.s0;
                AppendStretch(edge.r, from2, to2, pts);
                node = forward ? edge.v : edge.u;
            }
            return pts;
        }
        private Hit NearestAny(Vector2 p, float join)
        {
            Hit best = new Hit { Distance = float.MaxValue };
            foreach (Road road in Roads)
            {
                if (road.Ferry) continue;
                if (p.x < road.MinX - join || p.x > road.MaxX + join || p.y < road.MinZ - join || p.y > road.MaxZ + join) continue;
                for (int i = 0; i + 1 < road.Count; i++)
                {
                    Vector2 a = road.At(i), ab = road.At(i + 1) - a;
                    float lenSq = ab.sqrMagnitude;
                    float t = lenSq < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / lenSq);
                    Vector2 at = a + ab * t;
                    float d = (at - p).magnitude;
                    if (d < best.Distance) best = new Hit { Road = road, Distance = d, Along = road.S[i] + t * Mathf.Sqrt(lenSq), Point = at };
                }
            }
            return best.Distance <= join ? best : default;
        }

        private sealed class Edge { public int u, v; public float w, s0, s1; public Road r; }

        /// <summary>Walking a piece of a road the way it runs — forwards or back.</summary>
        private static void AppendStretch(Road r, float s0, float s1, List<Vector2> into)
        {
            if (s1 >= s0)
            {
                for (int i = 0; i < r.Count; i++)
                    if (r.S[i] > s0 + 0.5f && r.S[i] < s1 - 0.5f) into.Add(r.At(i));
            }
            else for (int i = r.Count - 1; i >= 0; i--)
                    if (r.S[i] < s0 - 0.5f && r.S[i] > s1 + 0.5f) into.Add(r.At(i));
            into.Add(r.PointAt(s1));
        }
        public void Write(ZPackage pkg)
        {
            pkg.Write(Version);
            pkg.Write(Seed);
            pkg.Write(Planner);
            pkg.Write(Biomes ?? "");
            pkg.Write(Nodes.Count);
            foreach (RoadNode n in Nodes) { pkg.Write(n.Id ?? ""); pkg.Write(n.Kind ?? ""); pkg.Write(n.Name ?? ""); pkg.Write(n.X); pkg.Write(n.Z); }
            pkg.Write(Roads.Count);
            foreach (Road r in Roads)
            {
                pkg.Write(r.From ?? ""); pkg.Write(r.To ?? ""); pkg.Write(r.Kind ?? ""); pkg.Write(r.Width);
                pkg.Write(r.P.Length);
                foreach (float f in r.P) pkg.Write(f);
            }
            pkg.Write(Keep?.Count ?? -1);                       // -1 reads back as "not recorded"
            if (Keep != null) foreach (KeepOut o in Keep) { pkg.Write(o.X); pkg.Write(o.Z); pkg.Write(o.R); pkg.Write(o.Square); pkg.Write(o.Kind ?? ""); }
        }

        public static RoadGraph Read(ZPackage pkg)
        {
            var g = new RoadGraph { Version = pkg.ReadInt(), Seed = pkg.ReadInt(), Planner = pkg.ReadInt(), Biomes = pkg.ReadString() };
            int nn = pkg.ReadInt();
            if (nn < 0 || nn > 10000) throw new InvalidOperationException("bad road node count");
            for (int i = 0; i < nn; i++) g.Nodes.Add(new RoadNode { Id = pkg.ReadString(), Kind = pkg.ReadString(), Name = pkg.ReadString(), X = pkg.ReadSingle(), Z = pkg.ReadSingle() });
            int nr = pkg.ReadInt();
            if (nr < 0 || nr > 10000) throw new InvalidOperationException("bad road count");
            for (int i = 0; i < nr; i++)
            {
                var r = new Road { From = pkg.ReadString(), To = pkg.ReadString(), Kind = pkg.ReadString(), Width = pkg.ReadSingle() };
                int np = pkg.ReadInt();
                if (np < 0 || np > 400000 || (np & 1) != 0) throw new InvalidOperationException("bad road length");
                r.P = new float[np];
                for (int k = 0; k < np; k++) r.P[k] = pkg.ReadSingle();
                g.Roads.Add(r);
            }
            if (pkg.GetPos() < pkg.Size())                      // older graphs end here
            {
                int n = pkg.ReadInt();
                if (n > 200_000) throw new InvalidOperationException("bad territory count");
                if (n >= 0)
                {
                    g.Keep = new List<KeepOut>(n);
                    for (int i = 0; i < n; i++) g.Keep.Add(new KeepOut { X = pkg.ReadSingle(), Z = pkg.ReadSingle(), R = pkg.ReadSingle(), Square = pkg.ReadBool(), Kind = pkg.ReadString() });
                }
            }
            g.Prepare();
            return g;
        }

        /// <summary>Free-text notes about the plan.</summary>
        public List<string> Notes = new List<string>();

        /// <summary>Places that had to be moved off their authored point. Empty on a clean plan.</summary>
        public List<string> Moved = new List<string>();
        public struct Hit
        {
            public Road Road;
            public float Distance;
            public float Along;
            public Vector2 Point;
        }
    }

    /// <summary>
    /// A footprint the roads keep clear of: a circle, or a square of half-side <see cref="R"/>, around a point.
    /// </summary>
    public sealed class KeepOut
    {
        /// <summary>Centre of the footprint and its radius (half-side for a square).</summary>
        public float X, Z, R;

        /// <summary>Square footprint; otherwise a circle.</summary>
        public bool Square;
        [JsonIgnore] public bool OnRoad;
        [JsonIgnore] public int Pieces;

        public string Kind = "base";

        /// <summary>Nearest distance from the point to the footprint; negative inside it.</summary>
        public float Distance(float x, float z)
        {
            if (!Square) return Mathf.Sqrt((x - X) * (x - X) + (z - Z) * (z - Z)) - R;
            float dx = Mathf.Abs(x - X) - R, dz = Mathf.Abs(z - Z) - R;
            return dx <= 0f && dz <= 0f ? Mathf.Max(dx, dz) : Mathf.Sqrt(Mathf.Max(dx, 0f) * Mathf.Max(dx, 0f) + Mathf.Max(dz, 0f) * Mathf.Max(dz, 0f));
        }

        /// <summary>The unit direction from the footprint toward a point: radial for a circle; for a square, toward
        /// the point from the nearest corner when it lies outside a corner, otherwise straight out of the nearest side.</summary>
        public Vector2 Outward(Vector2 p)
        {
            if (!Square)
            {
                Vector2 d = p - new Vector2(X, Z);
                return d.sqrMagnitude > 1e-6f ? d.normalized : Vector2.right;
            }
            float dx = p.x - X, dz = p.y - Z;
            float ex = Mathf.Abs(dx) - R, ez = Mathf.Abs(dz) - R;
            // Outside a corner: point away from the corner.
            if (ex > 0f && ez > 0f) return new Vector2(Mathf.Sign(dx) * ex, Mathf.Sign(dz) * ez).normalized;
            // Otherwise it is the side nearest.
            return ex > ez ? new Vector2(Mathf.Sign(dx), 0f) : new Vector2(0f, Mathf.Sign(dz));
        }

        /// <summary>Whether a point sits inside (or within <paramref name="margin"/> of) the footprint.</summary>
        public bool Holds(float x, float z, float margin = 0f) { return Distance(x, z) < margin; }

        public override string ToString()
        {
            return string.Format("{0} at {1:0},{2:0} ({3} m)", Kind, X, Z,
                Square ? "square " + (2f * R).ToString("0") : "radius " + R.ToString("0"));
        }
    }

    /// <summary>
    /// A spatial hash over the keep-outs, so a query looks at the handful near it rather than every footprint.
    /// <para>Each cell lists the footprints within <c>reach</c> of it, so <see cref="Near"/> answers out to that reach.</para></summary>
    public sealed class KeepIndex
    {
        public readonly List<KeepOut> All;
        private readonly float _reach;
        private readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>();
        private const float CellSize = 64f;
        private static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        public KeepIndex(IEnumerable<KeepOut> keep, float reach)
        {
            All = keep != null ? keep.ToList() : new List<KeepOut>();
            _reach = reach;
            for (int i = 0; i < All.Count; i++)
            {
                KeepOut o = All[i];
                float r = o.R + reach;
                for (int cx = Mathf.FloorToInt((o.X - r) / CellSize); cx <= Mathf.FloorToInt((o.X + r) / CellSize); cx++)
                    for (int cz = Mathf.FloorToInt((o.Z - r) / CellSize); cz <= Mathf.FloorToInt((o.Z + r) / CellSize); cz++)
                    {
                        long k = Key(cx, cz);
                        if (!_cells.TryGetValue(k, out List<int> list)) _cells[k] = list = new List<int>();
                        list.Add(i);
                    }
            }
        }

        public int Count { get { return All.Count; } }
        public List<int> Near(float x, float z)
        {
            return _cells.TryGetValue(Key(Mathf.FloorToInt(x / CellSize), Mathf.FloorToInt(z / CellSize)), out List<int> list) ? list : None;
        }

        /// <summary>The closest a point comes to any nearby footprint's edge (negative inside one).</summary>
        public float Clearance(float x, float z)
        {
            int which;
            return Clearance(x, z, out which);
        }
        public float Clearance(float x, float z, out int which)
        {
            which = -1;
            float best = float.MaxValue;
            foreach (int i in Near(x, z))
            {
                float d = All[i].Distance(x, z);
                if (d < best) { best = d; which = i; }
            }
            return best;
        }

        private static readonly List<int> None = new List<int>();
    }

    /// <summary>
    /// The road limits, in one place.
    /// </summary>
    public static class RoadLimits
    {
        public const float FordDepth = 0.5f;

        public const float CheckFord = 1.0f;

        public const float BridgeMax = 56f;

        public const float BridgeClearance = 1.2f;

        public const float MaxCellGrade = 0.14f;

        public const float CheckMaxGrade = 0.15f;

        public const float MarginDefault = 15f;

        public const float MinShoulder = 2.5f;

        public const float PieceBuffer = 3f;

        public const float PieceCell = 16f;

        public const float MainWidth = 3f, SpurWidth = 3f, TrailWidth = 2.5f;

        public const float FerryMax = 500f;

        /// <summary>Grade rungs, shallowest first.</summary>
        public static readonly float[] Grades =
            { MaxCellGrade, 0.17f, 0.20f };
    }
}
