/*
 * Finds trader sites on a 20 m grid of points between 400 m and 3200 m from Home. Label first
 * floods a wider 361 by 361 grid (±3600 m) into numbered land pieces, recording each piece's size,
 * and picks the home piece near the camp. Advance then walks the 321 by 321 search grid and passes
 * each point in the ring to Judge. It counts rejections per Rule and fits per tier, and adds each
 * fit to Good. Both loops keep their place in fields (_scan, _queue, _labelled, _i), so Advance
 * can be called repeatedly with a time budget until Done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.Npcs.VanillaTraders
{
    // Judges a 20 m grid around a camp for trader sites. All land in reach is first flooded into numbered pieces, so every
    // point knows which piece of land it stands on and whether that is the camp's own. The work is spread over calls to
    // Advance, each within its own budget.
    internal sealed partial class VtSiteSearch
    {
        public const float Step = 20f;
        public const float MaxSearch = 3200f;
        /// <summary>
        /// Distance ceilings per tier, one per entry of Fits; the last equals MaxSearch.
        /// </summary>
        public static readonly float[] TierMax = { 1400, 2400, 2400, MaxSearch };

        /// <summary>
        /// Sample rings of 4, 8, 12 and 20 m radius; with RingSteps they give 1 + 8 + 12 + 12 + 16
        /// = 49 offsets, which is All.
        /// </summary>
        static readonly float[] Rings = { 4, 8, 12, Step };
        static readonly int[] RingSteps = { 8, 12, 12, 16 };
        const int Pad = 21;
        /// <summary>
        /// 33 = the centre plus the first three rings (1 + 8 + 12 + 12), the points within 12 m.
        /// </summary>
        const int Near = 33;
        const int All = 49;
        static readonly Vector2[] Offsets = MakeOffsets();
        /// <summary>
        /// Sums of squared x and z over the Near offsets only, fixed once because the offsets never
        /// change.
        /// </summary>
        static readonly float SumXX = Offsets.Take(Near).Sum(o => o.x * o.x);
        static readonly float SumZZ = Offsets.Take(Near).Sum(o => o.y * o.y);
        public static readonly int RuleCount = Enum.GetValues(typeof(Rule)).Length;

        public readonly VanillaTraderKind Kind;
        public readonly Vector3 Home;
        public readonly bool Bog;
        public int Checked;
        public int HomeLand;
        public double Millis;
        public bool Done;
        /// <summary>
        /// Indexed by (int)Rule, so its length follows the enum.
        /// </summary>
        public readonly int[] Rejected = new int[RuleCount];
        public readonly int[] Fits = new int[TierMax.Length];
        public readonly List<Candidate> Good = new List<Candidate>();

        readonly List<KeyValuePair<Vector3, float>> _camps;
        readonly List<Vector3> _spots;
        const float LocationRadius = 70f, Cell = 100f;
        public const float Wade = 1.6f, FillBeyond = 400f;
        public const int MinLandCells = 200;
        /// <summary>
        /// Locations bucketed by 100 m cell under CellKey, so NearLocation looks at nine buckets
        /// instead of every location.
        /// </summary>
        readonly Dictionary<long, List<Vector2>> _locations = new Dictionary<long, List<Vector2>>();
        readonly float _water;
        readonly int _n;
        int _i;

        readonly int _m;
        /// <summary>
        /// Per flood cell: 0 not yet visited, -1 not land, otherwise a piece number.
        /// </summary>
        readonly int[] _piece;
        readonly float[] _h = new float[All];
        /// <summary>
        /// Slot 0 is a placeholder so piece numbers start at 1 and 0 can mean unvisited.
        /// </summary>
        readonly List<int> _sizes = new List<int> { 0 };
        readonly Queue<int> _queue = new Queue<int>();
        int _scan;
        int _homePiece;
        bool _labelled;

        public VtSiteSearch(VanillaTraderKind kind, Vector3 home, List<KeyValuePair<Vector3, float>> camps, List<Vector3> spots)
        {
            Kind = kind; Home = home; Bog = kind.Biome == Heightmap.Biome.Swamp;
            _camps = camps; _spots = spots; _water = ZoneSystem.instance.m_waterLevel;
            // ceil(3200 / 20) * 2 + 1 = 321 points per side, centred on Home.
            _n = Mathf.CeilToInt(MaxSearch / Step) * 2 + 1;
            // ceil(3600 / 20) * 2 + 1 = 361 cells per side, an eighth wider than the search.
            _m = Mathf.CeilToInt(MaxSearch * 1.125f / Step) * 2 + 1;
            _piece = new int[_m * _m];
            foreach (ZoneSystem.LocationInstance loc in ZoneSystem.instance.m_locationInstances.Values)
            {
                // Locations past 3200 + 70 + 100 m cannot lie within LocationRadius of any
                // searched point, so they are left out.
                if (Utils.DistanceXZ(loc.m_position, home) > MaxSearch + LocationRadius + Cell) continue;
                long key = CellKey(loc.m_position.x, loc.m_position.z);
                List<Vector2> cell;
                if (!_locations.TryGetValue(key, out cell)) _locations[key] = cell = new List<Vector2>();
                cell.Add(new Vector2(loc.m_position.x, loc.m_position.z));
            }
        }

        static Vector2[] MakeOffsets()
        {
            var list = new List<Vector2> { Vector2.zero };
            for (int r = 0; r < Rings.Length; r++)
                for (int s = 0; s < RingSteps[r]; s++)
                {
                    float a = s * Mathf.PI * 2f / RingSteps[r];
                    list.Add(new Vector2(Mathf.Cos(a) * Rings[r], Mathf.Sin(a) * Rings[r]));
                }
            return list.ToArray();
        }

        static long CellKey(float x, float z)
            => ((long)Mathf.FloorToInt(x / Cell) << 32) ^ (uint)Mathf.FloorToInt(z / Cell);

        // Is there land here at all, which is all the flood asks.
        bool Land(int idx)
        {
            int o = _m / 2;
            // idx = cx * _m + cz, and o = 180 recentres it, so idx 0 is the corner at (-3600,
            // -3600) m from Home.
            float x = (idx / _m - o) * Step, z = (idx % _m - o) * Step;
            if (x * x + z * z > (MaxSearch * 1.125f) * (MaxSearch * 1.125f)) return false;
            // Shallows up to Wade (1.6 m) below the water level count as land, so a wadeable
            // channel does not split a piece.
            return WorldGenerator.instance.GetHeight(Home.x + x, Home.z + z) >= _water - Wade;
        }

        void Visit(int cx, int cz, int piece)
        {
            if (cx < 0 || cz < 0 || cx >= _m || cz >= _m) return;
            int idx = cx * _m + cz;
            // A cell is labelled once and never queued again, which keeps the flood linear in
            // cells.
            if (_piece[idx] != 0) return;
            if (!Land(idx)) { _piece[idx] = -1; return; }
            _piece[idx] = piece;
            _sizes[piece]++;
            _queue.Enqueue(idx);
        }

        // The piece under a camp-local grid point, -1 outside the grid and off land.
        int PieceAt(int gx, int gz)
        {
            int o = _m / 2, x = gx + o, z = gz + o;
            if (x < 0 || z < 0 || x >= _m || z >= _m) return -1;
            return _piece[x * _m + z];
        }

        // The biggest land within a short stretch of camp.
        int HomePiece()
        {
            // Looks at 5 by 5 cells (±40 m) around the camp. It returns 0 if none of them is land,
            // and then no point is OnFoot.
            int best = 0;
            for (int dx = -2; dx <= 2; dx++)
                for (int dz = -2; dz <= 2; dz++)
                {
                    int p = PieceAt(dx, dz);
                    if (p > 0 && (best == 0 || _sizes[p] > _sizes[best])) best = p;
                }
            return best;
        }

        // Floods every spot of land on the grid into pieces, a few steps at a time. The grid reaches past MaxSearch, so an
        // island that crosses it is not cut in two.
        bool Label(Stopwatch sw, double budgetMs)
        {
            int steps = 0;
            while (!_labelled)
            {
                // Each pass does one unit of work: expand a queued cell into its four neighbours,
                // seed a new piece at _scan, or finish.
                if (_queue.Count > 0)
                {
                    int idx = _queue.Dequeue(), cx = idx / _m, cz = idx % _m, p = _piece[idx];
                    Visit(cx + 1, cz, p); Visit(cx - 1, cz, p); Visit(cx, cz + 1, p); Visit(cx, cz - 1, p);
                }
                else if (_scan >= _m * _m)
                {
                    _labelled = true;
                    _homePiece = HomePiece();
                    HomeLand = _homePiece > 0 ? _sizes[_homePiece] : 0;
                }
                else if (_piece[_scan] == 0)
                {
                    int idx = _scan++;
                    if (!Land(idx)) _piece[idx] = -1;
                    else
                    {
                        _sizes.Add(1);
                        _piece[idx] = _sizes.Count - 1;
                        _queue.Enqueue(idx);
                    }
                }
                else
                {
                    // Already-labelled cells are skipped with continue, so they do not count
                    // toward the budget steps.
                    _scan++;
                    continue;
                }

                // The clock is read every 32 steps. A budget of 0 or less never yields, so the
                // flood runs to the end in one call.
                if ((++steps & 31) == 0 && budgetMs > 0 && sw.Elapsed.TotalMilliseconds >= budgetMs) return false;
            }
            return true;
        }

        // One step's worth of the search: up to budgetMs more of work, then yields. Returns true once every point is decided.
        public bool Advance(double budgetMs)
        {
            if (Done) return true;
            Stopwatch sw = Stopwatch.StartNew();
            if (!Label(sw, budgetMs))
            {
                Millis += sw.Elapsed.TotalMilliseconds;
                return false;
            }
            // 321 * 321 = 103041 points, with half = 160.
            int total = _n * _n, half = _n / 2;
            while (_i < total)
            {
                // For example, _i = 0 gives gx = gz = -160, a corner about 4525 m out, which lies
                // past MaxSearch and is skipped.
                int gx = _i / _n - half, gz = _i % _n - half;
                _i++;
                float dx = gx * Step, dz = gz * Step, d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d >= FillBeyond && d <= MaxSearch)
                {
                    Checked++;
                    int piece = PieceAt(gx, gz);
                    // 200 cells of 20 by 20 m make 0.08 km², the smallest piece passed to Judge as
                    // fill.
                    bool fill = piece > 0 && _sizes[piece] >= MinLandCells;
                    Rule rule; float y;
                    int tier = Judge(Home.x + dx, Home.z + dz, d, fill, out rule, out y);
                    if (tier < 0) Rejected[(int)rule]++;
                    else
                    {
                        Fits[tier]++;
                        Good.Add(new Candidate { X = Home.x + dx, Z = Home.z + dz, Y = y, D = d, Tier = tier, OnFoot = piece == _homePiece && piece > 0 });
                    }
                    // The budget is only checked on points that were judged, every 16 indices,
                    // after _i has advanced, so the next call resumes at the following point.
                    if ((_i & 15) == 0 && budgetMs > 0 && sw.Elapsed.TotalMilliseconds >= budgetMs) break;
                }
            }
            Millis += sw.Elapsed.TotalMilliseconds;
            Done = _i >= total;
            return Done;
        }

        bool NearLocation(float x, float z)
        {
            // Since LocationRadius (70 m) is less than Cell (100 m), any location within range
            // lies in the 3 by 3 cells around the point.
            int cx = Mathf.FloorToInt(x / Cell), cz = Mathf.FloorToInt(z / Cell);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    List<Vector2> cell;
                    if (!_locations.TryGetValue(((long)(cx + dx) << 32) ^ (uint)(cz + dz), out cell)) continue;
                    foreach (Vector2 v in cell)
                        if ((v.x - x) * (v.x - x) + (v.y - z) * (v.y - z) < LocationRadius * LocationRadius) return true;
                }
            return false;
        }

        public string Summary()
        {
            var parts = new List<string>();
            for (int i = 0; i < RuleCount; i++)
                if (Rejected[i] > 0) parts.Add(((Rule)i).ToString() + "=" + Rejected[i]);
            // Each flood cell covers 400 m², so HomeLand cells * 400 / 1e6 gives km². Fits 0 to 3
            // are reported as near, wide, loose and far.
            return Checked + " points " + FillBeyond.ToString("0") + "-" + MaxSearch.ToString("0") + " m judged (home on " +
                (HomeLand * Step * Step / 1e6f).ToString("0.0") + " km2 of land) in " + Millis.ToString("0") + " ms; fit: near " + Fits[0] +
                ", wide " + Fits[1] + ", loose " + Fits[2] + ", far " + Fits[3] +
                "; rejected: " + (parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "none");
        }

        public object Describe()
            => new {
                done = Done,
                judged = Checked,
                homeLandKm2 = Math.Round(HomeLand * Step * Step / 1e6f, 2),
                onFoot = Good.Count(c => c.OnFoot),
                millis = Math.Round(Millis),
                bog = Bog,
                fits = new { near = Fits[0], wide = Fits[1], loose = Fits[2], far = Fits[3] },
                rejected = Enumerable.Range(0, RuleCount).ToDictionary(r => ((Rule)r).ToString(), r => Rejected[r])
            };

        /// <summary>
        /// Fields left unset stay 0. The first row sets Land and Shore, the second sets the pad and
        /// depth fields.
        /// </summary>
        sealed class Limits { public float Slope, Bumps, Cliff, Land, PadMean, PadWet, Shallow, Deep, Shore; }
        static readonly Limits[,] Table =
        {
            { new Limits { Slope = 0.10f, Bumps = 2.0f, Cliff = 6f, Land = 1.2f, Shore = 0.5f },
              new Limits { Slope = 0.16f, Bumps = 3.0f, Cliff = 8f, Land = 0.8f, Shore = 0.5f } },
            { new Limits { Slope = 0.08f, Bumps = 2.5f, Cliff = 6f, PadMean = 0.40f, PadWet = 0.25f, Shallow = -1.5f, Deep = -2.5f },
              new Limits { Slope = 0.12f, Bumps = 3.2f, Cliff = 8f, PadMean = 0.20f, PadWet = 0.40f, Shallow = -2.0f, Deep = -3.0f } }
        };

        public enum Rule
        {
            /// <summary>
            /// The order matters: the values index Rejected, and Summary and Describe cast indices
            /// back to names.
            /// </summary>
            WorldEdge, Biome, Camp, Location, TraderSpot, PvpOrPuzzle, Water, DeepWater, Slope, Bumps, Cliff, Islet, PlayerBuild, Spacing
        }

        public struct Candidate
        {
            /// <summary>
            /// World X and Z of the point, the Y that Judge gave, and D, its distance from Home.
            /// </summary>
            public float X, Z, Y, D;
            public int Tier;
            public bool OnFoot;
        }
    }
}
