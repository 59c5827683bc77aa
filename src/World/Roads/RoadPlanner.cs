/*
 * Plans a road network over the terrain as a queue of legs searched one at a time. Collect fills
 * the queue with a nearest-town spanning tree of main legs, then spurs to sites; ForRepair instead
 * queues detours round player territory for an existing graph. Step runs an A* Search 300
 * expansions a slice and retries a failed leg at a narrower margin or a steeper grade. When those
 * run out it falls back on ferries, gate-by-gate join legs or cutting a road short. Found paths
 * become smoothed land, bridge and ferry pieces, emitted as roads whose cells later searches
 * travel cheaply, and Finish leads road ends through town gates into the RoadGraph.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ValheimMMO.World.Builds;

namespace ValheimMMO.World.Roads
{
    // ------------------------------------------------------------------
    // The planner.  It searches the terrain ON the main thread (all the
    // terrain getters are main-thread only), a slice of it each frame,
    // so the game does not stop while the roads are drawn.
    //
    // A search runs on ground heights, a road is graded lines between
    // the points it chose, and switching onto a bridge or a ferry costs
    // more than land so that going round is preferred.  A search that
    // is held back by player territory is retried with a smaller margin
    // (the ladder), and one held back by steep ground under a steeper
    // grade.
    // ------------------------------------------------------------------
    public sealed class RoadPlanner
    {
        /// <summary>
        /// Enters Signature and, outside repair mode, is stored as the graph's Planner value; a
        /// repaired graph keeps the version it was planned under.
        /// </summary>
        public const int PlannerVersion = 12;
        /// <summary>
        /// Grid indices map to world metres as index times Cell, and a world point maps to the
        /// nearest cell by rounding x / Cell; with 8 m cells a straight step is 8 m, a diagonal
        /// about 11.3 m and a two-by-one step about 17.9 m.
        /// </summary>
        public const float Cell = 8f;            // the planner's grid
        public const float MainWidth = 3f;
        public const float SpurWidth = 3f;
        public const float TrailWidth = 2.5f;
        public const float FordDepth = 0.5f;
        /// <summary>
        /// Appears in Signature; the grades a search is held to come from Grades.
        /// </summary>
        public const float MaxCellGrade = 0.14f;
        /// <summary>
        /// GradeCost divides a grade by GradeScale and squares it, so 7% costs 1; past SteepFrom a
        /// second squared term grows by one for every 2% above it.
        /// </summary>
        private const float GradeScale = 0.07f;
        private const float SteepFrom = 0.1f;
        /// <summary>
        /// Longest span TryBridge tries; TryFerry also refuses any crossing this short or shorter,
        /// leaving it to bridges.
        /// </summary>
        public const float BridgeMax = 56f;
        /// <summary>
        /// Added to the per-metre multiplier of a bridge span, so a 40 m bridge costs 40 × (1 + 4 +
        /// the far bank's Mult), about five times the same length of flat land.
        /// </summary>
        private const float BridgeCost = 4f;
        public const float BridgeClearance = 1.2f;
        /// <summary>
        /// A ferry jump costs distance × (1 + FerryCost) + FerryFixed: a 100 m crossing costs 100 ×
        /// 6 + 400 = 1000, against about 100 to 195 for 100 m of flat dry land outside avoid
        /// circles.
        /// </summary>
        public const float FerryMax = 500f;
        public const float FerryCost = 5f;
        public const float FerryFixed = 400f;
        /// <summary>
        /// Water beyond the first 20 m off a ferry bank must lie at least this far below water
        /// level.
        /// </summary>
        public const float FerryDepth = 2.5f;
        /// <summary>
        /// Both ferry banks must stand between 0.4 and 3.5 m above water level, the band
        /// Search.TryFerry checks at both ends.
        /// </summary>
        public const float PierBankMin = 0.4f;
        public const float PierBankMax = 3.5f;
        /// <summary>
        /// Default keep-out margin; Pieces also uses it as the length of the straight run off each
        /// pier that a ferry piece keeps before its crossing.
        /// </summary>
        public const float MarginDefault = 15f;
        /// <summary>
        /// In relaxed grading, the most the ground at a step's quarter, half and three-quarter
        /// points may stand off the straight slope between its end heights.
        /// </summary>
        public const float MidBump = 1f;
        /// <summary>
        /// Port accepts a gate only if the port point, 12 m outside the wall, is within this height
        /// of the point 1 m inside it, and GateRunGentle finds no 2 m stretch of the first 20 m
        /// rising more than GateStep.
        /// </summary>
        public const float GateRise = 2f;
        public const float GateStep = 0.2f;
        /// <summary>
        /// How far a quarter-step grade may exceed the search's grade before the step is refused; a
        /// trail whose smoothed land line exceeds grade plus this slack is dropped.
        /// </summary>
        public const float QuarterSlack = 0.15f;
        /// <summary>
        /// Multiplies the cost of a step onto a marked road cell and the heuristic of a search that
        /// may end on a road: a flat 8 m step costing 9.6 costs 3.84 onto a road.
        /// </summary>
        private const float RoadDiscount = 0.4f;
        /// <summary>
        /// A search that expands more cells than this gives up with "too far for the search".
        /// </summary>
        private const int MaxExpansions = 400000;
        /// <summary>
        /// Largest part of the per-metre cost multiplier that terrain noise adds to a cell that is
        /// not a wall.
        /// </summary>
        private const float Wander = 0.35f;
        /// <summary>
        /// Bucket size in metres of _avoidIndex; a circle is listed in every bucket its bounding
        /// square touches.
        /// </summary>
        private const float AvoidCell = 64f;

        /// <summary>
        /// Tried in order as a leg's grade ladder; _grade indexes it and Begin clamps the index to
        /// the last entry.
        /// </summary>
        public static readonly float[] Grades = RoadLimits.Grades;
        /// <summary>
        /// The 16 moves of a step, paired with DX by index: the 8 neighbours, then the 8 two-by-one
        /// moves, which add bearings between the diagonals.
        /// </summary>
        private static readonly int[] DX = { 1, 1, 0, -1, -1, -1, 0, 1, 2, 1, -1, -2, -2, -1, 1, 2 };
        private static readonly int[] DZ = { 0, 1, 1, 1, 0, -1, -1, -1, 1, 2, 2, 1, -1, -2, -2, -1 };

        /// <summary>
        /// Total legs queued; raised when failures, ferries or gate retries add legs during the
        /// run.
        /// </summary>
        public int Legs;
        /// <summary>
        /// Legs finished or skipped; with Legs it gives the progress of the plan.
        /// </summary>
        public int LegsDone;
        /// <summary>
        /// Grows by 300 for each slice Step runs, not by the cells a slice really expanded.
        /// </summary>
        public int Expanded;

        /// <summary>
        /// Biomes roads may run through; Info walls off cells in other biomes except ocean above
        /// ford depth.
        /// </summary>
        private readonly HashSet<Heightmap.Biome> _biomes;
        private readonly IRoadWorld _world;
        private readonly float _water;
        private readonly KeepIndex _keep;
        private readonly List<KeepOut> _keepList;
        /// <summary>
        /// Widest keep-out margin and first rung of Ladder; the constructor raises it to at least
        /// HardMin(MainWidth).
        /// </summary>
        private readonly float _margin;
        /// <summary>
        /// In repair mode, the keep list stored in the result instead of the one searched against.
        /// </summary>
        private List<KeepOut> _keepAfter;
        /// <summary>
        /// The graph being repaired; Finish carries its Planner and Biomes into the result.
        /// </summary>
        private RoadGraph _repairing;
        /// <summary>
        /// Index of the leg being searched in _legs; legs TryFerry inserts right after it run next.
        /// </summary>
        private int _leg;
        /// <summary>
        /// Rung of Ladder for the current leg; reset to 0 for a new leg and when the grade steps
        /// up.
        /// </summary>
        private int _level;
        private int _grade;
        /// <summary>
        /// Set when a search of the current leg at the current grade met ground too steep, so a
        /// grade retry can follow margin retries that found nothing.
        /// </summary>
        private bool _gradeBlocked;
        /// <summary>
        /// The search in progress, null between legs; Step resumes it on its next call.
        /// </summary>
        private Search _search;
        /// <summary>
        /// Buckets of avoid circles, built from _avoid as it stands on the first AvoidCost call.
        /// </summary>
        private Dictionary<long, List<Avoid>> _avoidIndex;

        // The settings a plan was made under; a stored plan made under
        // other settings is drawn again.
        public static string Signature
        {
            get
            {
                // Each value is written with the invariant culture and joined with "/", then the
                // grades follow, so a change to any of these constants or to Grades gives a
                // different string; 12 is written "12" and 0.5 "0.5".
                var values = new float[]
                {
                    PlannerVersion, Cell, FordDepth, MaxCellGrade, MidBump, GateRise, GateStep, QuarterSlack,
                    FerryMax, BridgeMax, BridgeClearance, MarginDefault, MainWidth, SpurWidth, TrailWidth
                };
                return string.Join("/", values
                    .Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))
                    .Concat(Grades.Select(g => g.ToString(CultureInfo.InvariantCulture)))
                    .ToArray());
            }
        }

        /// <summary>
        /// Done, Result and State are set together by Finish; until then Result is null.
        /// </summary>
        public bool Done { get; private set; }

        public RoadGraph Result { get; private set; }

        /// <summary>
        /// "waiting" until Collect or ForRepair moves it to "searching" or "repairing", and "done"
        /// after Finish.
        /// </summary>
        public string State { get; private set; } = "waiting";

        /// <summary>
        /// Holds the latest 200 notes; Note drops the oldest line first.
        /// </summary>
        public readonly List<string> Log = new List<string>();
        /// <summary>
        /// Lines on roads moved round or cut short at bases; repair carries the graph's earlier
        /// lines over, and Finish copies them into the result.
        /// </summary>
        public readonly List<string> Moved = new List<string>();

        /// <summary>
        /// Towns and sites, or in repair the graph's nodes as given; Finish hands this same list to
        /// the result.
        /// </summary>
        private readonly List<RoadNode> _nodes = new List<RoadNode>();
        private readonly List<Hub> _hubs = new List<Hub>();
        private readonly List<Site> _sites = new List<Site>();
        private readonly List<Leg> _legs = new List<Leg>();
        private readonly List<Road> _roads = new List<Road>();
        /// <summary>
        /// Keys of grid cells that land roads pass through, added by MarkCells and not removed when
        /// a road is later cut, dropped or replaced.
        /// </summary>
        private readonly HashSet<long> _roadCells = new HashSet<long>();
        /// <summary>
        /// Cache of Info by cell key, cleared wholesale once it holds more than 500000 cells.
        /// </summary>
        private readonly Dictionary<long, CellInfo> _cells = new Dictionary<long, CellInfo>();
        private readonly List<Avoid> _avoid = new List<Avoid>();
        /// <summary>
        /// Pier points no road reached; a ferry shore within 80 m of one (6400 is 80 squared) is
        /// refused.
        /// </summary>
        private readonly List<Vector2> _badShores = new List<Vector2>();
        /// <summary>
        /// Reasons places stayed unconnected; a join that later succeeds removes the lines naming
        /// its town, and Finish stores the rest without duplicates as the graph's notes.
        /// </summary>
        private readonly List<string> _failed = new List<string>();
        /// <summary>
        /// Cache of MidHeight by doubled cell coordinates, cleared once it holds more than 800000
        /// heights.
        /// </summary>
        private readonly Dictionary<long, float> _mids = new Dictionary<long, float>();

        /// <summary>
        /// Reads the water level once; a margin below HardMin(MainWidth) is raised to it, so a
        /// margin of 3 becomes 5 m.
        /// </summary>
        public RoadPlanner(IRoadWorld world, IEnumerable<Heightmap.Biome> biomes, List<KeepOut> keep = null, float margin = MarginDefault)
        {
            _biomes = new HashSet<Heightmap.Biome>(biomes);
            _world = world;
            _water = world.WaterLevel;
            _keepList = keep ?? new List<KeepOut>();
            _margin = Mathf.Max(HardMin(MainWidth), margin);
            _keep = new KeepIndex(_keepList, _margin + 2f);
        }

        public RoadPlanner(IEnumerable<Heightmap.Biome> biomes, List<KeepOut> keep = null, float margin = MarginDefault)
            : this(new GameRoadWorld(), biomes, keep, margin)
        {
        }

        // the least a road of this width may keep off player territory:
        // half its width, its bank and a grid's rounding
        public static float HardMin(float width)
        {
            // Width 3 gives 1.5 + 0.5 + 2.5 + 0.5 = 5 m; a 2.5 m trail gives 4.75 m.
            return width * 0.5f + 0.5f + 2.5f + 0.5f;
        }

        // the margins a search is tried at, widest first
        private float[] Ladder(float width)
        {
            // With the default 15 m margin a 3 m road gets rungs of 15, 8.25 (15 × 0.55, above the
            // 5 m minimum) and 5 m; a margin already at the minimum gives three equal rungs.
            return new[] { _margin, Mathf.Max(HardMin(width), _margin * 0.55f), HardMin(width) };
        }

        public static RoadPlanner ForRepair(RoadGraph g, List<KeepOut> keep, List<KeepOut> keepAfter,
                                            List<RoadTerritory.Conflict> conflicts, IEnumerable<Heightmap.Biome> biomes, float margin)
        {
            return ForRepair(new GameRoadWorld(), g, keep, keepAfter, conflicts, biomes, margin);
        }

        /// <summary>
        /// Seeds a planner with the graph's nodes and roads, rebuilds the town hubs for ports,
        /// gates and town avoidance, marks road cells and queues one detour leg per road in
        /// conflict. The leg spans the conflicting stretch widened by 60 m on both sides and
        /// clamped to the road: conflicts at 200-260 m on a 1000 m road give a leg from 140 to 320
        /// m.
        /// </summary>
        public static RoadPlanner ForRepair(IRoadWorld world, RoadGraph g, List<KeepOut> keep, List<KeepOut> keepAfter,
                                            List<RoadTerritory.Conflict> conflicts, IEnumerable<Heightmap.Biome> biomes, float margin)
        {
            var p = new RoadPlanner(world, biomes, keep, margin) { _repairing = g, _keepAfter = keepAfter };
            p._nodes.AddRange(g.Nodes);
            p._roads.AddRange(g.Roads);
            // AddTowns builds hubs without adding nodes, as the graph's nodes are already in
            // _nodes.
            p.AddTowns();
            p._failed.AddRange(g.Notes ?? new List<string>());
            p.Moved.AddRange(g.Moved ?? new List<string>());
            foreach (var r in p._roads) p.MarkCells(r);
            // Grouping by conflict.Road, the road's index in g.Roads, gives one leg covering all
            // conflicts on that road.
            foreach (var grp in conflicts.GroupBy(c => c.Road))
            {
                Road road = g.Roads[grp.Key];
                float from = Mathf.Max(0f, grp.Min(c => c.From) - 60f);
                float to = Mathf.Min(road.Length, grp.Max(c => c.To) + 60f);
                // A free leg from the point at S0 to the point at S1 without ferries; Repair makes
                // Complete splice the detour in or cut the road short.
                p._legs.Add(new Leg
                {
                    Free = true, NoFerry = true, Repair = road, S0 = from, S1 = to,
                    P0 = road.PointAt(from), P1 = road.PointAt(to),
                    Width = road.Width, Kind = road.Kind, Id0 = road.From, Id1 = road.To
                });
                p.Note(string.Format("road {0} ({1} - {2}) runs into {3} at {4:0}-{5:0} m: searching a way round",
                    grp.Key, road.From, road.To, grp.First().With, grp.Min(c => c.From), grp.Max(c => c.To)));
            }
            p.Legs = p._legs.Count;
            p.State = "repairing";
            return p;
        }

        private void Note(string line)
        {
            Log.Add(line);
            if (Log.Count > 200) Log.RemoveAt(0);
            _world.Info(line);
        }

        private bool InBiomes(Vector3 p)
        {
            return _biomes.Contains(_world.Biome(p.x, p.z));
        }

        // Gathers the towns, the extra sites and the places to steer
        // clear of, and plans the legs.  False while the world is not
        // ready or has no towns yet.
        public bool Collect(List<SiteSpec> extraSites)
        {
            // False until the world is ready and reports towns; nothing is collected before that.
            if (!_world.Ready) return false;
            var towns = _world.Towns();
            if (towns.Count == 0) return false;
            // Towns outside the chosen biomes get no hub, node or leg.
            foreach (var t in towns)
                if (InBiomes(t.Position))
                    _nodes.Add(MakeHub(t).Node);
            foreach (var s in extraSites)
            {
                // A site outside the biomes or within 25 m of a node already taken (625 is 25
                // squared) is skipped.
                if (!InBiomes(s.Pos) || _nodes.Any(n => (Flat(n.Pos) - Flat(s.Pos)).sqrMagnitude < 625f)) continue;
                var node = new RoadNode { Id = s.Id, Kind = s.Kind, Name = s.Name, X = Round(s.Pos.x), Z = Round(s.Pos.z) };
                _nodes.Add(node);
                _sites.Add(new Site { Node = node, Kind = s.Kind });
                // Bandit sites become 45 m circles that add 4 to the per-metre cost of steps
                // ending inside.
                if (s.Kind == "bandits")
                    _avoid.Add(new Avoid { C = Flat(s.Pos), R = 45f, Cost = 4f, Id = s.Id });
            }
            if (_world.HasZones)
            {
                foreach (var l in _world.Landmarks())
                {
                    float r = l.Radius;
                    // Landmarks with no radius or one above 60 m are ignored; the rest, if within
                    // 12 km of some town or when there are no towns, add 3 within their radius
                    // plus 4 m.
                    if (r <= 0f || r > 60f) continue;
                    var c = Flat(l.Position);
                    if (_hubs.Count <= 0 || _hubs.Any(h => (Flat(h.Camp.Position) - c).magnitude < 12000f))
                        _avoid.Add(new Avoid { C = c, R = r + 4f, Cost = 3f, Id = "loc" });
                }
            }
            PlanLegs();
            Note(string.Format("{0} towns, {1} sites, {2} legs to search ({3}); keeping {4:0} m off {5}",
                _hubs.Count, _sites.Count, _legs.Count, string.Join(", ", _biomes.Select(b => b.ToString()).ToArray()),
                _margin, RoadTerritory.Describe(_keepList)));
            Legs = _legs.Count;
            State = "searching";
            return true;
        }

        private Hub MakeHub(RoadTown t)
        {
            // The hub keeps the wall radius and gate bearings of the town's layout; its avoid
            // circle reaches 12 m past the wall at cost 8, which Exempt lifts near a leg's own
            // ends.
            var layout = _world.Layout(t);
            var h = new Hub { Camp = t, Wall = layout.Wall };
            h.Gates.AddRange(layout.Gates);
            h.Node = new RoadNode
            {
                Id = "camp:" + t.Id, Kind = t.Capital ? "capital" : "camp", Name = t.Name,
                X = Round(t.Position.x), Z = Round(t.Position.z)
            };
            _hubs.Add(h);
            _avoid.Add(new Avoid { C = Flat(t.Position), R = h.Wall + 12f, Cost = 8f, Id = h.Node.Id });
            return h;
        }

        // The towns are joined by a spanning tree (nearest town not yet
        // reached first), the short legs searched first; then each site
        // gets a spur, nearest sites first.
        private void PlanLegs()
        {
            var reached = new List<Hub>();
            var left = new List<Hub>(_hubs);
            // The first town seeds the tree; the loop then links the closest pair of a reached and
            // an unreached town, so n towns give n - 1 legs.
            if (left.Count > 0) { reached.Add(left[0]); left.RemoveAt(0); }
            var tree = new List<Leg>();
            while (left.Count > 0)
            {
                Hub from = null, to = null;
                float best = float.MaxValue;
                foreach (var a in reached)
                    foreach (var b in left)
                    {
                        float d = Utils.DistanceXZ(a.Camp.Position, b.Camp.Position);
                        if (d < best) { best = d; from = a; to = b; }
                    }
                tree.Add(new Leg { A = from, B = to, Width = MainWidth, Kind = "road" });
                reached.Add(to);
                left.Remove(to);
            }
            // Tree legs are queued shortest first, so long legs run after short ones have marked
            // their road cells.
            _legs.AddRange(tree.OrderBy(e => Utils.DistanceXZ(e.A.Camp.Position, e.B.Camp.Position)));
            // Sites are queued nearest their nearest town first, so later spurs can end on earlier
            // roads; with no towns the stable sort keeps the collected order.
            foreach (var s in _sites.OrderBy(s => _hubs.Count != 0 ? _hubs.Min(h => Utils.DistanceXZ(h.Camp.Position, s.Node.Pos)) : 0f))
                _legs.Add(new Leg
                {
                    S = s,
                    Width = s.Kind == "bandits" ? TrailWidth : SpurWidth,
                    Kind = s.Kind == "bandits" ? "trail" : "spur"
                });
        }

        // Runs the searches for at most budgetMs; true when the plan is done.
        public bool Step(double budgetMs)
        {
            if (Done) return true;
            var sw = Stopwatch.StartNew();
            // Time is checked only between slices of 300 expansions, so a call can run past
            // budgetMs by one slice.
            while (sw.Elapsed.TotalMilliseconds < budgetMs)
            {
                if (_search == null)
                {
                    // With no leg left the plan is finished within this same call.
                    if (_leg >= _legs.Count) { Finish(); return true; }
                    _level = 0;
                    _grade = 0;
                    _gradeBlocked = false;
                    // Begin returns null for a leg that needs no search or whose search is
                    // invalid; that leg counts as done.
                    _search = Begin(_legs[_leg]);
                    if (_search == null) { _leg++; LegsDone++; continue; }
                }
                bool finished = _search.Run(300);
                Expanded += 300;
                if (!finished) continue;

                var leg = _legs[_leg];
                var ladder = Ladder(leg.Width);
                // Grade trouble is gathered across margin rungs, since it is read once the margin
                // rungs are used up.
                _gradeBlocked |= _search.GradeBlocked;
                // No path with player territory in the way: retry at the next narrower rung. A
                // retry whose Begin gives null ends the leg without Complete.
                if (_search.Path == null && _search.KeepBlocked && _level + 1 < ladder.Length)
                {
                    _level++;
                    Note(string.Format("{0}: no way {1:0} m off player territory; trying {2:0} m", _search.Name, ladder[_level - 1], ladder[_level]));
                    _search = Begin(leg);
                    if (_search != null) continue;
                }
                else if (_search.Path == null && _gradeBlocked && _grade + 1 < (leg.Kind == "trail" ? 1 : Grades.Length))
                {
                    // Once the margin rungs run out, the grade steps up and the margin ladder
                    // starts again; trails stay at the first grade, since their bound is 1.
                    _grade++;
                    _level = 0;
                    _gradeBlocked = false;
                    Note(string.Format("{0}: no way at {1:0%}; trying {2:0%}", _search.Name, Grades[_grade - 1], Grades[_grade]));
                    _search = Begin(leg);
                    if (_search != null) continue;
                }
                else
                {
                    // A path, or a failure with no retry left, goes to Complete, which may queue
                    // further legs.
                    Complete(leg, _search);
                }
                _search = null;
                _leg++;
                LegsDone++;
            }
            return false;
        }

        private Search Begin(Leg leg)
        {
            // A rung past the end is clamped to the narrowest, a grade index past the end to the
            // steepest.
            float margin = Ladder(leg.Width)[Mathf.Min(_level, 2)];
            float hard = HardMin(leg.Width);
            float grade = Grades[Mathf.Min(_grade, Grades.Length - 1)];

            if (leg.Join != null)
            {
                // a town left off the network is joined to the nearest road
                var h = leg.Join;
                // A town that already has a land road needs no join; ferry roads do not count.
                if (_roads.Any(r => !r.Ferry && (r.From == h.Node.Id || r.To == h.Node.Id))) return null;
                var near = _hubs.Where(o => o != h)
                                .OrderBy(o => (Flat(o.Camp.Position) - Flat(h.Camp.Position)).sqrMagnitude)
                                .FirstOrDefault();
                if (near == null) return null;
                // Gate 0 starts at the port facing the nearest town; gate g from 1 on uses the
                // town's gates in turn, wrapping round, or the four compass bearings when it has
                // none.
                var gates = h.Gates.Count <= 0 ? new List<float> { 0f, 90f, 180f, 270f } : h.Gates;
                var start = leg.Gate == 0 ? Port(h, Flat(near.Camp.Position)) : GatePort(h, gates[(leg.Gate - 1) % gates.Count]);
                // Goals are the other towns' ports facing this town, and the search may also stop
                // on a marked road cell; the limit is 2.2 times the distance to the nearest town
                // plus 800 m.
                var goals = _hubs.Where(o => o != h).Select(o => Port(o, Flat(h.Camp.Position))).ToList();
                leg.P0 = start;
                leg.Id0 = h.Node.Id;
                var join = new Search(this, start, goals, true, (Flat(near.Camp.Position) - start).magnitude * 2.2f + 800f,
                                      h.Node.Id + string.Format(" (join, gate {0})", leg.Gate), margin, hard, grade);
                // Join searches grade whole steps, accepting uneven halves as long as they stay
                // within MidBump of a straight slope.
                join.Relaxed = true;
                return join.Valid ? join : null;
            }
            if (leg.Free)
            {
                // Free legs are repair detours and ferry-pier legs; the limit is 2.5 times the
                // straight distance plus FerryMax, and ToRoad lets a pier leg stop on a road.
                string name = (leg.Repair != null ? "detour " : "") + leg.Id0 + " - " + leg.Id1;
                var free = new Search(this, leg.P0, new List<Vector2> { leg.P1 }, leg.ToRoad,
                                      (leg.P0 - leg.P1).magnitude * 2.5f + FerryMax, name, margin, hard, grade);
                return free.Valid ? free : null;
            }
            if (leg.S != null)
            {
                var site = Flat(leg.S.Node.Pos);
                foreach (var r in _roads)
                {
                    // A site within 14 m of a land road counts as served.
                    if (!r.Ferry && DistanceToRoad(r, site, out _, out _) < 14f)
                    {
                        Note(leg.S.Node.Id + ": on the road already");
                        return null;
                    }
                }
                var hub = _hubs.OrderBy(o => (Flat(o.Camp.Position) - site).sqrMagnitude).FirstOrDefault();
                var goals = new List<Vector2>();
                if (hub != null) goals.Add(Port(hub, site));
                // The spur runs from the site toward the port of its nearest town and may stop on
                // a road cell; its limit is 1.6 times the distance to that town plus 400 m, or
                // 3000 m with no towns.
                float limit = hub == null ? 3000f : (Flat(hub.Camp.Position) - site).magnitude * 1.6f + FerryFixed;
                var spur = new Search(this, site, goals, true, limit, leg.S.Node.Id, margin, hard, grade);
                return spur.Valid ? spur : null;
            }
            // Main legs run between the ports each town turns toward the other, do not stop on
            // roads, and reach 2.2 times the port distance plus 600 m: ports 1000 m apart give
            // 2800 m.
            var a = Port(leg.A, Flat(leg.B.Camp.Position));
            var b = Port(leg.B, Flat(leg.A.Camp.Position));
            var main = new Search(this, a, new List<Vector2> { b }, false, (a - b).magnitude * 2.2f + 600f,
                                  leg.A.Node.Id + "-" + leg.B.Node.Id, margin, hard, grade);
            return main.Valid ? main : null;
        }

        private Vector2 GatePort(Hub h, float angle)
        {
            // The port 12 m outside the wall on a given bearing, as join legs use it.
            var dir = RoadTown.Compass(angle);
            return Flat(h.Camp.Position) + new Vector2(dir.x, dir.z) * (h.Wall + 12f);
        }

        // The point outside a town's wall a road starts from: the gate
        // nearest the bearing whose ground is dry and gentle, else the
        // nearest gate.
        private Vector2 Port(Hub h, Vector2 toward)
        {
            var c = Flat(h.Camp.Position);
            var to = toward - c;
            // Atan2(x, z) gives the bearing in degrees from the +z axis toward +x.
            float bearing = Mathf.Atan2(to.x, to.y) * Mathf.Rad2Deg;
            // Gates are tried nearest the bearing first; a town without gates offers the bearing
            // itself.
            IEnumerable<float> order = h.Gates.Count <= 0
                ? new[] { bearing }.AsEnumerable()
                : h.Gates.OrderBy(g => Mathf.Abs(Mathf.DeltaAngle(g, bearing)));
            var first = Vector2.zero;
            bool any = false;
            foreach (float angle in order)
            {
                var dir = RoadTown.Compass(angle);
                var port = c + new Vector2(dir.x, dir.z) * (h.Wall + 12f);
                if (!any) { first = port; any = true; }
                // A port passes when its cell is neither wall nor wet, its height is within
                // GateRise of the point 1 m inside the wall, and the run out from that point is
                // gentle.
                var info = Info(Mathf.RoundToInt(port.x / Cell), Mathf.RoundToInt(port.y / Cell));
                var gate = c + new Vector2(dir.x, dir.z) * (h.Wall - 1f);
                if (!info.Wall && !info.Wet && Mathf.Abs(HeightAt(port.x, port.y) - HeightAt(gate.x, gate.y)) <= GateRise
                    && GateRunGentle(gate, new Vector2(dir.x, dir.z)))
                    return port;
            }
            return first;
        }

        private bool GateRunGentle(Vector2 gate, Vector2 dir)
        {
            // Compares heights 2 m apart, starting every metre from the gate out to 18 m; a rise
            // over 0.4 m on any such stretch fails, e.g. 0.5 m is 25%.
            for (float t = 0f; t + 2f <= 20f; t++)
            {
                var a = gate + dir * t;
                var b = gate + dir * (t + 2f);
                if (Mathf.Abs(HeightAt(b.x, b.y) - HeightAt(a.x, a.y)) / 2f > GateStep) return false;
            }
            return true;
        }

        private void Complete(Leg leg, Search s)
        {
            string name = s.Name;
            // Failure handling tries, in order: cutting back a repaired road, a ferry for a town
            // pair blocked by water, dropping a ferry whose pier no road reached, the next gate of
            // a join, then recording the failure.
            if (s.Path == null)
            {
                if (leg.Repair != null) { CutShort(leg, s.Why); return; }
                // A ferry is tried when water blocked the search and the straight line between the
                // towns crosses more water than WaterBetween allows; TryFerry queues the pier legs
                // next.
                if (leg.A != null && !leg.NoFerry && s.WaterBlocked
                    && WaterBetween(Flat(leg.A.Camp.Position), Flat(leg.B.Camp.Position)) && TryFerry(leg, 0))
                    return;
                if (leg.Ferry != null) { DropFerry(leg, s.Why); return; }
                // Gate numbers run up to the larger of 4 and the gate count: a town with 3 gates
                // tries gate 0 and gates 1 to 4, where 4 wraps to its first gate.
                if (leg.Join != null && leg.Gate < Math.Max(4, leg.Join.Gates.Count))
                {
                    Note(name + ": no way from this gate; trying the next");
                    // Gate retries go to the end of the queue, and Legs grows with them.
                    _legs.Add(new Leg { Join = leg.Join, Gate = leg.Gate + 1, Free = true, ToRoad = true, NoFerry = true, Width = MainWidth, Kind = "road", Id1 = "road" });
                    Legs++;
                    return;
                }
                Note(name + ": no way found (" + s.Why + ")");
                _failed.Add(name + ": " + s.Why);
                // A failed main leg queues a join leg for both of its towns, to tie each to
                // whatever road it can reach.
                if (leg.A != null && leg.B != null && leg.Join == null)
                {
                    foreach (var h in new[] { leg.A, leg.B })
                    {
                        _legs.Add(new Leg { Join = h, Free = true, ToRoad = true, NoFerry = true, Width = MainWidth, Kind = "road", Id1 = "road" });
                        Legs++;
                    }
                }
                return;
            }
            var pieces = Pieces(s);
            // Pieces drops land pieces under two points, so an empty result adds nothing.
            if (pieces.Count == 0) return;
            if (leg.Repair != null) { Splice(leg, pieces); return; }
            // Trails are held to their grade after smoothing: a land piece steeper over 6 m than
            // grade plus QuarterSlack drops the leg.
            if (leg.Kind == "trail" && pieces.Any(pc => !pc.Water && Steepest(pc.P) > s.MaxGrade + QuarterSlack))
            {
                Note(name + ": no way found (the only line runs too steep)");
                _failed.Add(name + ": the only line runs too steep");
                return;
            }
            // The start id is the pier or repair id for free legs, the site for spurs and town A
            // for main legs; join, ToRoad and spur legs leave the end open for a junction.
            string fromId = leg.Free ? leg.Id0 : leg.S != null ? leg.S.Node.Id : leg.A.Node.Id;
            string toId = leg.Join != null || leg.ToRoad ? null : leg.Free ? leg.Id1 : leg.S != null ? null : leg.B.Node.Id;
            if (toId == null)
            {
                // the leg ends on a road: it joins it at a junction
                var last = pieces[pieces.Count - 1].P;
                // The path's end joins the nearest land road within 16 m unless the last piece is
                // water; Cut splits that road and names the junction, and an end within 3 m of the
                // road's own end snaps to that end's point. Otherwise the end is named after the
                // nearest town.
                Road nearest = null;
                float best = float.MaxValue, along = 0f;
                foreach (var r in _roads)
                {
                    if (r.Bridge || r.Ferry) continue;
                    float d = DistanceToRoad(r, last[last.Count - 1], out float at, out _);
                    if (d < best) { best = d; nearest = r; along = at; }
                }
                if (nearest != null && best < 16f && !pieces[pieces.Count - 1].Water)
                {
                    last[last.Count - 1] = nearest.PointAt(along);
                    toId = Cut(nearest, along);
                    if (toId == nearest.From && nearest.Count > 0) last[last.Count - 1] = nearest.At(0);
                    else if (toId == nearest.To && nearest.Count > 0) last[last.Count - 1] = nearest.At(nearest.Count - 1);
                }
                else
                {
                    toId = NearestHubId(last[last.Count - 1]);
                }
            }
            // Emitted roads join _roads and mark their cells, so later legs travel them cheaply
            // and may end on them.
            var made = Emit(pieces, fromId, toId, leg.Kind, leg.Width);
            foreach (var r in made)
            {
                _roads.Add(r);
                MarkCells(r);
            }
            leg.Made = made;
            // A join that connects a town clears failure lines that name it: such lines start with
            // "id -" or "id-" when it is the first town and contain "-id:" or "- id:" when it is
            // the second.
            if (_failed.Count > 0 && leg.Join != null)
            {
                string id = leg.Join.Node.Id;
                _failed.RemoveAll(f => f.StartsWith(id + " -", StringComparison.Ordinal) || f.StartsWith(id + "-", StringComparison.Ordinal)
                                       || f.Contains("-" + id + ":") || f.Contains("- " + id + ":"));
            }
            int bridges = made.Count(r => r.Bridge);
            string ferries = string.Join(", ", made.Where(r => r.Ferry).Select(r => string.Format("a ferry of {0:0} m", r.Length)).ToArray());
            Note(string.Format("{0}: {1:0} m{2}{3} ({4} cells searched)", name, made.Sum(r => r.Length),
                bridges > 0 ? string.Format(", {0} bridge(s)", bridges) : "", ferries.Length > 0 ? ", " + ferries : "", s.Expanded));
        }

        // Splits a found path at its jumps into land pieces, bridges and
        // ferries, and smooths the land pieces.
        private List<Piece> Pieces(Search s)
        {
            var pieces = new List<Piece>();
            var cur = new List<Vector2> { s.Path[0] };
            for (int i = 1; i < s.Path.Count; i++)
            {
                // A path point entered by a jump closes the land piece before it; the jump becomes
                // its own piece and the next land piece starts at its landing.
                if (s.Jump[i])
                {
                    pieces.Add(new Piece { P = cur });
                    var a = s.Path[i - 1];
                    var b = s.Path[i];
                    if (s.FerryJump[i])
                    {
                        // The ferry piece runs pier, 15 m out, 15 m short of the far pier, far
                        // pier; crossings are longer than BridgeMax, so the four points stay in
                        // order.
                        var dir = (b - a).normalized;
                        pieces.Add(new Piece { P = new List<Vector2> { a, a + dir * MarginDefault, b - dir * MarginDefault, b }, Ferry = true });
                    }
                    else
                    {
                        pieces.Add(new Piece { P = new List<Vector2> { a, b }, Bridge = true });
                    }
                    cur = new List<Vector2> { s.Path[i] };
                }
                else
                {
                    cur.Add(s.Path[i]);
                }
            }
            pieces.Add(new Piece { P = cur });
            // A one-point land piece, as when a path starts or ends with a jump, is dropped; water
            // pieces keep their shape and are not smoothed.
            pieces.RemoveAll(pc => !pc.Water && pc.P.Count < 2);
            foreach (var pc in pieces)
                if (!pc.Water) pc.P = Smooth(pc.P, s.Hard, s.MaxGrade);
            return pieces;
        }

        /// <summary>
        /// Chains pieces end to start: the first starts at fromId, the last ends at toId, and a
        /// joint between pieces is named "pier:x,z" when either side is a ferry, else "bridge:x,z",
        /// rounded to the metre. Land, bridge, land from A to B gives A to bridge:p, bridge:p to
        /// bridge:q, bridge:q to B.
        /// </summary>
        private static List<Road> Emit(List<Piece> pieces, string fromId, string toId, string kind, float width)
        {
            var roads = new List<Road>();
            string from = fromId;
            for (int i = 0; i < pieces.Count; i++)
            {
                var pc = pieces[i];
                var end = pc.P[pc.P.Count - 1];
                string endKind = pc.Ferry || pieces[i + 1 < pieces.Count ? i + 1 : i].Ferry ? "pier" : "bridge";
                string to = i == pieces.Count - 1
                    ? toId
                    : string.Format("{0}:{1},{2}", endKind, Mathf.RoundToInt(end.x), Mathf.RoundToInt(end.y));
                var r = new Road { From = from, To = to, Width = width, Kind = pc.Ferry ? "ferry" : pc.Bridge ? "bridge" : kind, P = Pack(pc.P) };
                r.Prepare(0f);
                roads.Add(r);
                from = to;
            }
            return roads;
        }

        /// <summary>
        /// Hubs for repair: walls, gates and town avoidance come from the live world while the
        /// nodes stay those of the graph; a world not yet ready gives no hubs.
        /// </summary>
        private void AddTowns()
        {
            if (!_world.Ready) return;
            foreach (var t in _world.Towns())
                if (InBiomes(t.Position)) MakeHub(t);
        }

        // Puts a detour found round a base in place of the stretch of
        // road that ran into it.
        private void Splice(Leg leg, List<Piece> pieces)
        {
            // Total length of the detour, water pieces included.
            float length = pieces.Sum(pc =>
            {
                float sum = 0f;
                for (int i = 1; i < pc.P.Count; i++) sum += (pc.P[i] - pc.P[i - 1]).magnitude;
                return sum;
            });
            // Spurs and trails give up a detour longer than three times the stretch plus 300 m and
            // cut the road short instead; a 180 m stretch allows 840 m. Roads of kind "road" take
            // any length.
            if (leg.Repair.Kind != "road" && length > 3f * (leg.S1 - leg.S0) + 300f)
            {
                CutShort(leg, string.Format("the way round is {0:0} m for {1:0} m", length, leg.S1 - leg.S0));
                return;
            }
            Road road = leg.Repair;
            // Land samples 2 m apart must keep the road's band off player territory, or the road
            // is cut short.
            float band = RoadTerritory.Band(road);
            foreach (var pc in pieces)
            {
                if (pc.Water) continue;
                for (int i = 1; i < pc.P.Count; i++)
                {
                    float seg = (pc.P[i] - pc.P[i - 1]).magnitude;
                    for (float t = 0f; t <= seg; t += 2f)
                    {
                        var q = Vector2.Lerp(pc.P[i - 1], pc.P[i], seg > 0.01f ? t / seg : 0f);
                        if (_keep.Clearance(q.x, q.y) < band)
                        {
                            CutShort(leg, string.Format("the way round still runs into player territory near {0:0},{1:0}", q.x, q.y));
                            return;
                        }
                    }
                }
            }
            int index = _roads.IndexOf(road);
            if (index < 0) return;
            // Old road points more than 0.3 m outside the replaced stretch are kept and joined to
            // the detour's ends.
            var before = new List<Vector2>();
            var after = new List<Vector2>();
            for (int i = 0; i < road.Count; i++)
            {
                if (road.S[i] < leg.S0 - 0.3f) before.Add(road.At(i));
                else if (road.S[i] > leg.S1 + 0.3f) after.Add(road.At(i));
            }
            float oldLength = road.Length;
            // A water piece cannot take the kept road points, so a one-point land piece is added
            // to hold them; it is dropped again if nothing was kept.
            if (pieces[0].Water)
                pieces.Insert(0, new Piece { P = new List<Vector2> { pieces[0].P[0] } });
            if (pieces[pieces.Count - 1].Water)
            {
                var lastP = pieces[pieces.Count - 1].P;
                pieces.Add(new Piece { P = new List<Vector2> { lastP[lastP.Count - 1] } });
            }
            pieces[0].P.InsertRange(0, before);
            pieces[pieces.Count - 1].P.AddRange(after);
            pieces.RemoveAll(pc => !pc.Water && pc.P.Count < 2);
            // Emitted under the old road's ends, kind and width, the pieces replace it at the same
            // index.
            var made = Emit(pieces, road.From, road.To, road.Kind, road.Width);
            _roads.RemoveAt(index);
            _roads.InsertRange(index, made);
            foreach (var r in made) MarkCells(r);
            string line = string.Format("{0} - {1}: {2:0} m of road moved round a base near {3:0},{4:0} ({5:0} m long before, {6:0} m now)",
                road.From, road.To, leg.S1 - leg.S0, (leg.P0.x + leg.P1.x) * 0.5f, (leg.P0.y + leg.P1.y) * 0.5f, oldLength, made.Sum(r => r.Length));
            Moved.Add(line);
            Note(line);
        }

        // No way round a base: the road is cut back on both sides of it.
        private void CutShort(Leg leg, string why)
        {
            Road road = leg.Repair;
            int index = _roads.IndexOf(road);
            if (index < 0) return;
            float band = RoadTerritory.Band(road) + 2f;
            float first = -1f, last = -1f;
            // Walks the stretch metre by metre for points closer than the road's band plus 2 m to
            // player territory, then widens the first-to-last hit by that amount on both sides: 7
            // m and hits from 200 to 230 m cut 193 to 237 m. With no hit the whole stretch is cut.
            for (float s = leg.S0; s <= leg.S1; s++)
            {
                var p = road.PointAt(s);
                if (_keep.Clearance(p.x, p.y) < band)
                {
                    if (first < 0f) first = s;
                    last = s;
                }
            }
            if (first < 0f) { first = leg.S0; last = leg.S1; }
            first = Mathf.Max(0f, first - band);
            last = Mathf.Min(road.Length, last + band);
            var before = new List<Vector2>();
            var after = new List<Vector2>();
            for (int i = 0; i < road.Count; i++)
            {
                if (road.S[i] < first - 0.3f) before.Add(road.At(i));
                else if (road.S[i] > last + 0.3f) after.Add(road.At(i));
            }
            // The cut points close the kept sides, so the ends sit exactly at the cut.
            if (first > 0.5f) before.Add(road.PointAt(first));
            if (last < road.Length - 0.5f) after.Insert(0, road.PointAt(last));
            _roads.RemoveAt(index);
            var made = new List<Road>();
            // A side under 2 points or 6 m long is left out; a kept side ends at an "end:x,z"
            // node.
            if (before.Count >= 2 && first > 6f)
                made.Add(new Road
                {
                    From = road.From,
                    To = string.Format("end:{0},{1}", Mathf.RoundToInt(before[before.Count - 1].x), Mathf.RoundToInt(before[before.Count - 1].y)),
                    Width = road.Width, Kind = road.Kind, P = Pack(before)
                });
            if (after.Count >= 2 && road.Length - last > 6f)
                made.Add(new Road
                {
                    From = string.Format("end:{0},{1}", Mathf.RoundToInt(after[0].x), Mathf.RoundToInt(after[0].y)),
                    To = road.To, Width = road.Width, Kind = road.Kind, P = Pack(after)
                });
            foreach (var r in made) r.Prepare(0f);
            _roads.InsertRange(index, made);
            var mid = road.PointAt((first + last) * 0.5f);
            string line = string.Format("{0} - {1}: no way round a base near {2:0},{3:0} ({4}); the road stops short on both sides ({5:0} m left out)",
                road.From, road.To, mid.x, mid.y, why, last - first);
            Moved.Add(line);
            // The cut is recorded both as moved and as a failure, so it reaches the graph's Moved
            // and its Notes.
            _failed.Add(line);
            Note(line);
        }

        // Two towns with no way by land between them get a ferry, and a
        // leg from each pier to its town.
        private bool TryFerry(Leg leg, int attempt = 0)
        {
            // attempt runs 0 to 3, so a town pair gets at most four crossings; without zones no
            // ferry is tried.
            if (!_world.HasZones || attempt > 3) return false;
            Func<float, float, float> depth = (x, z) => _water - _world.Height(x, z);
            // A pier shore must keep more than the full margin off player territory, lie in the
            // biomes and be over 80 m from a shore already found unreachable.
            Func<Vector3, bool> shoreOk = p => _keep.Clearance(p.x, p.z) > _margin && InBiomes(p)
                                               && !_badShores.Any(b => (b - Flat(p)).sqrMagnitude < 6400f);
            Crossing c = Ferries.FindCrossing(leg.A.Camp.Position, leg.B.Camp.Position, 900f, _water, depth, shoreOk,
                                              leg.A.Wall + 30f, leg.B.Wall + 30f);
            if (c == null) return false;
            var pts = new List<Vector2> { Flat(c.LandA), Flat(c.WaterA) };
            foreach (var p in c.Route) pts.Add(Flat(p));
            pts.Add(Flat(c.WaterB));
            pts.Add(Flat(c.LandB));
            // Points within 1 m of the one before are removed, walking backward so indices stay
            // valid.
            for (int i = pts.Count - 1; i > 0; i--)
                if ((pts[i] - pts[i - 1]).sqrMagnitude < 1f) pts.RemoveAt(i);
            string pierA = string.Format("pier:{0},{1}", Mathf.RoundToInt(c.LandA.x), Mathf.RoundToInt(c.LandA.z));
            string pierB = string.Format("pier:{0},{1}", Mathf.RoundToInt(c.LandB.x), Mathf.RoundToInt(c.LandB.z));
            // The ferry goes in now; DropFerry takes it out again if a pier leg fails.
            var ferry = new Road { From = pierA, To = pierB, Kind = "ferry", Width = MainWidth, P = Pack(pts) };
            ferry.Prepare(0f);
            _roads.Add(ferry);
            // Each pier gets a free leg to its town's port facing the pier, allowed to stop on a
            // road; the legs know each other, the town leg and the attempt, for DropFerry.
            var legA = new Leg
            {
                Free = true, ToRoad = true, NoFerry = true, P0 = Flat(c.LandA), P1 = Port(leg.A, Flat(c.LandA)),
                Id0 = pierA, Id1 = leg.A.Node.Id, Width = MainWidth, Kind = "road", Ferry = ferry, Town = leg, FerryTry = attempt
            };
            var legB = new Leg
            {
                Free = true, ToRoad = true, NoFerry = true, P0 = Flat(c.LandB), P1 = Port(leg.B, Flat(c.LandB)),
                Id0 = pierB, Id1 = leg.B.Node.Id, Width = MainWidth, Kind = "road", Ferry = ferry, Town = leg, FerryTry = attempt
            };
            legA.Partner = legB;
            legB.Partner = legA;
            // Inserted right after the current leg, so the pier legs run next.
            _legs.Insert(_leg + 1, legA);
            _legs.Insert(_leg + 2, legB);
            Legs += 2;
            Note(string.Format("{0} - {1}: no way by land; a ferry of {2:0} m between piers at {3:0},{4:0} and {5:0},{6:0}",
                leg.A.Node.Id, leg.B.Node.Id, ferry.Length, c.LandA.x, c.LandA.z, c.LandB.x, c.LandB.z));
            return true;
        }

        // A pier no road reaches: the ferry and its other leg go, and
        // other banks are tried.
        private void DropFerry(Leg leg, string why)
        {
            // Removes the ferry and any roads the partner leg made, and the partner itself if it
            // has not run yet; when the first pier leg fails, the second is still ahead and is
            // removed.
            _roads.Remove(leg.Ferry);
            if (leg.Partner?.Made != null)
                foreach (var r in leg.Partner.Made) _roads.Remove(r);
            int partner = _legs.IndexOf(leg.Partner);
            if (partner > _leg)
            {
                _legs.RemoveAt(partner);
                Legs--;
            }
            // The failed pier's shore is marked bad, so the next TryFerry looks elsewhere.
            _badShores.Add(leg.P0);
            Note(leg.Id0 + ": no road reaches this pier (" + why + "); the ferry is dropped, other banks tried");
            var town = leg.Town;
            // The next crossing carries the count on in FerryTry; once TryFerry gives up, both
            // towns get join legs.
            if (town != null && TryFerry(town, leg.FerryTry + 1)) return;
            string name = town != null ? town.A.Node.Id + " - " + town.B.Node.Id : leg.Id0;
            _failed.Add(name + ": no ferry whose piers a road reaches");
            if (town != null)
            {
                foreach (var h in new[] { town.A, town.B })
                {
                    _legs.Add(new Leg { Join = h, Free = true, ToRoad = true, NoFerry = true, Width = MainWidth, Kind = "road", Id1 = "road" });
                    Legs++;
                }
            }
        }

        // whether the straight line between two points crosses a run of
        // water longer than a bridge may span
        private bool WaterBetween(Vector2 a, Vector2 b)
        {
            // Samples n + 1 points about a cell apart; consecutive points deeper than ford depth
            // add length / n each to the run. 800 m gives samples 8 m apart, and six deep ones in
            // a row make a 48 m run, over the threshold.
            float length = (b - a).magnitude;
            float run = 0f, longest = 0f;
            int n = Mathf.Max(2, Mathf.CeilToInt(length / Cell));
            for (int i = 0; i <= n; i++)
            {
                var p = Vector2.Lerp(a, b, (float)i / n);
                if (HeightAt(p.x, p.y) < _water - FordDepth)
                {
                    run += length / n;
                    longest = Mathf.Max(longest, run);
                }
                else
                {
                    run = 0f;
                }
            }
            return longest > 44.8f;
        }

        private string NearestHubId(Vector2 p)
        {
            // Empty string when there are no towns.
            return _hubs.OrderBy(h => (Flat(h.Camp.Position) - p).sqrMagnitude).Select(h => h.Node.Id).FirstOrDefault() ?? "";
        }

        // Splits a road at a point and returns the id of the junction
        // there (or of the road's end, when the point is at one).
        private string Cut(Road r, float along)
        {
            // Within 3 m of either end the road is not split and that end's id is returned.
            string id = string.Format("junction:{0},{1}", Mathf.RoundToInt(r.PointAt(along).x), Mathf.RoundToInt(r.PointAt(along).y));
            if (along < 3f) return r.From;
            if (along > r.Length - 3f) return r.To;
            var before = new List<Vector2>();
            var after = new List<Vector2>();
            var at = r.PointAt(along);
            // Points within 0.3 m of the cut are dropped and replaced by the cut point, which ends
            // the first part and starts the second.
            for (int i = 0; i < r.Count; i++)
            {
                if (r.S[i] < along - 0.3f) before.Add(r.At(i));
                else if (r.S[i] > along + 0.3f) after.Add(r.At(i));
            }
            before.Add(at);
            after.Insert(0, at);
            // If a side would have fewer than two points the road is left whole and its To end is
            // returned.
            if (before.Count < 2 || after.Count < 2) return r.To;
            var rest = new Road { From = id, To = r.To, Width = r.Width, Kind = r.Kind, P = Pack(after) };
            rest.Prepare(0f);
            // The road keeps the first part and ends at the junction; the rest follows it in
            // _roads as a new road from the junction to the old end.
            r.To = id;
            r.P = Pack(before);
            r.Prepare(0f);
            _roads.Insert(_roads.IndexOf(r) + 1, rest);
            return id;
        }

        // Leads every road that ends at a town through the nearest gate.
        private void IntoGates()
        {
            var added = new List<Road>();
            // Roads are changed in place while enumerated, and new links are gathered apart and
            // added after the loop, since _roads cannot grow during the foreach.
            foreach (var road in _roads)
            {
                if (road.Count < 2) continue;
                // A bridge or ferry that ends at a town gets a land link from its landing, through
                // the port of the gate nearest that end, to the point 1 m inside the wall, and its
                // own end is renamed to the landing.
                if (road.Ferry || road.Bridge)
                {
                    for (int end = 0; end < 2; end++)
                    {
                        string id = end == 0 ? road.From : road.To;
                        var hub = _hubs.FirstOrDefault(x => x.Node.Id == id);
                        if (hub == null) continue;
                        var at = end == 0 ? road.At(0) : road.At(road.Count - 1);
                        string landing = string.Format("{0}:{1},{2}", road.Ferry ? "pier" : "bridge", Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.y));
                        var c = Flat(hub.Camp.Position);
                        float bearing = Mathf.Atan2(at.x - c.x, at.y - c.y) * Mathf.Rad2Deg;
                        var dir = RoadTown.Compass(hub.Gates.Count > 0
                            ? hub.Gates.OrderBy(g => Mathf.Abs(Mathf.DeltaAngle(g, bearing))).First()
                            : bearing);
                        var port = c + new Vector2(dir.x, dir.z) * (hub.Wall + 12f);
                        var gate = c + new Vector2(dir.x, dir.z) * (hub.Wall - 1f);
                        // A landing within 1 m of the port skips the port point.
                        var pts = (at - port).sqrMagnitude > 1f
                            ? new List<Vector2> { at, port, gate }
                            : new List<Vector2> { at, gate };
                        var link = new Road { From = landing, To = id, Width = road.Width, Kind = "road", P = Pack(pts) };
                        link.Prepare(0f);
                        added.Add(link);
                        if (end == 0) road.From = landing;
                        else road.To = landing;
                    }
                }
                else
                {
                    bool changed = false;
                    for (int end = 0; end < 2; end++)
                    {
                        string id = end == 0 ? road.From : road.To;
                        var hub = _hubs.FirstOrDefault(x => x.Node.Id == id);
                        if (hub == null) continue;
                        var at = end == 0 ? road.At(0) : road.At(road.Count - 1);
                        var gates = hub.Gates.Count > 0 ? hub.Gates : null;
                        var c = Flat(hub.Camp.Position);
                        float bearing = Mathf.Atan2(at.x - c.x, at.y - c.y) * Mathf.Rad2Deg;
                        var dir = RoadTown.Compass(gates != null
                            ? gates.OrderBy(g => Mathf.Abs(Mathf.DeltaAngle(g, bearing))).First()
                            : bearing);
                        var port = c + new Vector2(dir.x, dir.z) * (hub.Wall + 12f);
                        var gate = c + new Vector2(dir.x, dir.z) * (hub.Wall - 1f);
                        // A land road is extended only when it ends within 2 m of the chosen port
                        // and not already at the gate; the gate point is added at that end.
                        if ((at - port).sqrMagnitude > 4f || (at - gate).sqrMagnitude < 1f) continue;
                        var pts = new List<Vector2>();
                        for (int i = 0; i < road.Count; i++) pts.Add(road.At(i));
                        if (end == 0) pts.Insert(0, gate);
                        else pts.Add(gate);
                        road.P = Pack(pts);
                        changed = true;
                    }
                    if (changed) road.Prepare(0f);
                }
            }
            _roads.AddRange(added);
        }

        private void Finish()
        {
            IntoGates();
            // Repair keeps the graph's planner version and biome list, and stores its after-list
            // of keeps; a fresh plan records the current version, the biomes sorted by name and a
            // copy of the searched keep list.
            var g = new RoadGraph
            {
                Seed = _world.Seed,
                Planner = _repairing?.Planner ?? PlannerVersion,
                Biomes = _repairing?.Biomes ?? string.Join(",", _biomes.Select(b => b.ToString()).OrderBy(x => x).ToArray()),
                Nodes = _nodes,
                Roads = _roads,
                Notes = _failed.Distinct().ToList(),
                Keep = _keepAfter ?? new List<KeepOut>(_keepList),
                Moved = new List<string>(Moved)
            };
            g.Prepare();
            Result = g;
            Done = true;
            State = "done";
            Note(string.Format("done: {0} roads ({1} bridges, {2} ferries), {3:0.0} km, {4} places, {5} not connected, {6} moved round bases",
                g.Roads.Count, g.Roads.Count(r => r.Bridge), g.Roads.Count(r => r.Ferry), g.TotalLength / 1000f,
                g.Nodes.Count, _failed.Count, Moved.Count));
        }

        private static long Key(int ix, int iz)
        {
            // ix goes in the high 32 bits and iz, cast to uint, in the low 32, so a negative iz
            // does not spill over; Search unpacks with >> 32 and & 0xffffffff. (-1, 2) gives
            // 0xFFFFFFFF00000002.
            return (long)ix << 32 ^ (uint)iz;
        }

        private static Vector2 Flat(Vector3 p)
        {
            return new Vector2(p.x, p.z);
        }

        private static float Round(float v)
        {
            // To 0.1 m: 12.345 becomes 12.3.
            return Mathf.Round(v * 10f) / 10f;
        }

        // The ground at a grid point: its height, whether it is water or
        // off limits, and what a road over it costs beyond its length.
        private CellInfo Info(int ix, int iz)
        {
            long key = Key(ix, iz);
            if (_cells.TryGetValue(key, out CellInfo info)) return info;
            if (_cells.Count > 500000) _cells.Clear();
            float x = ix * Cell, z = iz * Cell;
            info.H = _world.Height(x, z);
            var biome = _world.Biome(x, z);
            // Wet from 0.3 m above water down, Deep from 0.5 m below. A cell is a wall when deep,
            // past the edge, or in a biome outside the set, except ocean cells above ford depth,
            // which stay passable.
            info.Wet = info.H < _water + 0.3f;
            info.Deep = info.H < _water - FordDepth;
            info.Wall = info.Deep || (!_biomes.Contains(biome) && (biome != Heightmap.Biome.Ocean || info.H <= _water - FordDepth));
            if (x * x + z * z > 1e8f) info.Wall = true;  // past the world's edge
            float mult = 0f;
            if (!info.Wall)
            {
                float forest = _world.ForestFactor(x, z);
                // A forest factor below 1.15 adds up to 0.6 in Black Forest and 0.25 elsewhere, in
                // full at 0.55 and below; a factor of 0.85 in Black Forest adds 0.3.
                if (forest < 1.15f)
                    mult += (biome == Heightmap.Biome.BlackForest ? 0.6f : 0.25f) * Mathf.Clamp01((1.15f - forest) / 0.6f);
                // Wet but passable ground adds 1.5 in swamp and 5 elsewhere.
                if (info.Wet)
                    mult += biome == Heightmap.Biome.Swamp ? 1.5f : 5f;
                // A Wobble of zero adds half of Wander, 0.175; the clamp keeps this term between 0
                // and 0.35.
                mult += Wander * Mathf.Clamp01(TerrainNoise.Wobble(x / 16f, z / 16f) / 0.36f + 0.5f);
            }
            info.Mult = mult;
            _cells[key] = info;
            return info;
        }

        private float HeightAt(float x, float z)
        {
            return _world.Height(x, z);
        }

        private bool DeepAlong(float ax, float az, float bx, float bz)
        {
            // Samples strictly between the ends about every 2 m, at least one point; a sample
            // below ford depth fails the step.
            float length = Mathf.Sqrt((bx - ax) * (bx - ax) + (bz - az) * (bz - az));
            int n = Mathf.Max(2, Mathf.CeilToInt(length / 2f));
            for (int i = 1; i < n; i++)
                if (HeightAt(Mathf.Lerp(ax, bx, (float)i / n), Mathf.Lerp(az, bz, (float)i / n)) < _water - FordDepth)
                    return true;
            return false;
        }

        // the height halfway between two grid points, keyed by the sum of
        // their coordinates
        private float MidHeight(int x2, int z2)
        {
            // Half the sum of two cells' coordinates is their midpoint, so steps sharing a
            // midpoint share an entry: cells (3,4) and (4,6) key to (7,10), the height at 28, 40
            // m.
            long key = Key(x2, z2);
            if (_mids.TryGetValue(key, out float h)) return h;
            if (_mids.Count > 800000) _mids.Clear();
            h = _world.Height(x2 * 0.5f * Cell, z2 * 0.5f * Cell);
            _mids[key] = h;
            return h;
        }

        private float AvoidCost(Vector2 p, Search s)
        {
            if (_avoidIndex == null)
            {
                _avoidIndex = new Dictionary<long, List<Avoid>>();
                foreach (var a in _avoid)
                {
                    // Each circle is listed in all 64 m buckets its bounding square covers.
                    for (int x = Mathf.FloorToInt((a.C.x - a.R) / AvoidCell); x <= Mathf.FloorToInt((a.C.x + a.R) / AvoidCell); x++)
                        for (int z = Mathf.FloorToInt((a.C.y - a.R) / AvoidCell); z <= Mathf.FloorToInt((a.C.y + a.R) / AvoidCell); z++)
                        {
                            long key = Key(x, z);
                            if (!_avoidIndex.TryGetValue(key, out var list))
                                _avoidIndex[key] = list = new List<Avoid>();
                            list.Add(a);
                        }
                }
            }
            // Only circles in the point's bucket are checked; those containing the point and not
            // exempt for the search add their cost, so a point inside a town circle and a landmark
            // circle adds 11.
            if (!_avoidIndex.TryGetValue(Key(Mathf.FloorToInt(p.x / AvoidCell), Mathf.FloorToInt(p.y / AvoidCell)), out var near))
                return 0f;
            float cost = 0f;
            foreach (var a in near)
                if ((a.C - p).sqrMagnitude < a.R * a.R && !s.Exempt(a))
                    cost += a.Cost;
            return cost;
        }

        // Whether a point keeps the search's margin off player territory;
        // near the leg's own ends a point closer than that may still be
        // taken as long as it leads away from the keep.
        private bool KeepClear(float x, float z, float fromX, float fromZ, Search s)
        {
            // With no keeps every point is clear.
            if (_keep.Count == 0) return true;
            foreach (int i in _keep.Near(x, z))
            {
                var k = _keep.All[i];
                // Keeps near the leg's ends need only the hard minimum, the rest the search's
                // margin.
                float need = s.Near(i) ? s.Hard : s.Margin;
                float d = k.Distance(x, z);
                if (d >= need) continue;
                // Inside that distance a point passes only for a near-end keep, and only if it is
                // farther from the keep than the step's start by over 0.01 m, so a path can leave
                // a base it starts beside but not close in on it.
                if (d <= k.Distance(fromX, fromZ) + 0.01f || !s.Near(i)) return false;
            }
            return true;
        }

        private bool InTown(float x, float z)
        {
            foreach (var h in _hubs)
            {
                float dx = x - h.Camp.Position.x;
                float dz = z - h.Camp.Position.z;
                // Up to 4 m beyond a town wall counts as inside.
                float r = h.Wall + 4f;
                if (dx * dx + dz * dz < r * r) return true;
            }
            return false;
        }

        // whether smoothing may move a point from p to q
        private bool MayMove(Vector2 p, Vector2 q, float hard)
        {
            // Refuses a move from dry ground onto wet, deeper into deep water, onto ground more
            // than 0.5 m higher or lower, or closer to player territory than the lesser of the
            // hard minimum and the point's current clearance.
            float hq = HeightAt(q.x, q.y);
            float hp = HeightAt(p.x, p.y);
            if (hq < _water + 0.3f && hp >= _water + 0.3f) return false;
            if (hq < _water - FordDepth && hq < hp) return false;
            if (Mathf.Abs(hq - hp) > 0.5f) return false;
            return _keep.Count == 0 || _keep.Clearance(q.x, q.y) >= Mathf.Min(hard, _keep.Clearance(p.x, p.y));
        }

        // The smoothest of three levels of smoothing whose line is no
        // steeper than the cells it came from; else the least steep.
        private List<Vector2> Smooth(List<Vector2> cells, float hard, float grade)
        {
            // The line may be as steep as the search's grade or the steepest stretch of the cells
            // between the ends, plus 2%; the end cells are left out of that measure.
            float allowed = Mathf.Max(grade, cells.Count > 3 ? Steepest(cells.GetRange(1, cells.Count - 2)) : grade) + 0.02f;
            // A line dipping 5 cm below the lower of the cells' lowest ground and ford depth is
            // charged a grade of 1 more.
            float floor = Mathf.Min(Lowest(cells), _water - FordDepth);
            List<Vector2> best = null;
            float bestGrade = float.MaxValue;
            // Levels run smoothest first, so the first within the allowance wins; otherwise the
            // least steep line is returned.
            for (int level = 2; level >= 0; level--)
            {
                var line = SmoothLevel(cells, hard, level);
                float steep = Steepest(line);
                if (Lowest(line) < floor - 0.05f) steep += 1f;
                if (steep <= allowed) return line;
                if (steep < bestGrade)
                {
                    bestGrade = steep;
                    best = line;
                }
            }
            return best;
        }

        private float Lowest(List<Vector2> line)
        {
            // Samples the line every metre.
            var pts = line.Count > 1 ? Resample(line, 1f) : line;
            float low = float.MaxValue;
            foreach (var p in pts) low = Mathf.Min(low, HeightAt(p.x, p.y));
            return low;
        }

        // the steepest grade along a line, over 6 m
        private float Steepest(List<Vector2> line)
        {
            var pts = line.Count > 1 ? Resample(line, 1f) : line;
            float steep = 0f;
            // Rise over six 1 m samples; pairs closer than 0.5 m, as at a sharp turn, are skipped,
            // and a line of fewer than 7 samples measures 0.
            for (int i = 0; i + 6 < pts.Count; i++)
            {
                float d = (pts[i + 6] - pts[i]).magnitude;
                if (d > 0.5f)
                    steep = Mathf.Max(steep, Mathf.Abs(HeightAt(pts[i + 6].x, pts[i + 6].y) - HeightAt(pts[i].x, pts[i].y)) / d);
            }
            return steep;
        }

        private List<Vector2> SmoothLevel(List<Vector2> cells, float hard, int level)
        {
            var pts = cells;
            // The level sets how many Chaikin passes run before resampling at 4 m.
            for (int i = 0; i < level; i++) pts = Chaikin(pts);
            pts = Resample(pts, 4f);
            var orig = new List<Vector2>(pts);
            // At level 2, eight passes pull interior points 60% toward their neighbours' midpoint
            // when MayMove allows, staying within 9.6 m of their resampled place.
            for (int pass = 0; pass < (level == 2 ? 8 : 0); pass++)
            {
                for (int i = 1; i + 1 < pts.Count; i++)
                {
                    var mid = (pts[i - 1] + pts[i + 1]) * 0.5f;
                    var to = Vector2.Lerp(pts[i], mid, 0.6f);
                    if (MayMove(pts[i], to, hard) && (to - orig[i]).magnitude <= 9.6f)
                        pts[i] = to;
                }
            }
            // on flat ground a road wanders a little
            float along = 0f;
            for (int i = 1; i + 1 < pts.Count && level == 2; i++)
            {
                along += (pts[i] - pts[i - 1]).magnitude;
                var dir = (pts[i + 1] - pts[i - 1]).normalized;
                var side = new Vector2(-dir.y, dir.x);
                // Slope across the two neighbours, about 8 m apart; the sideways offset is full on
                // level ground, gone at 5%, and ramps in over the first 30 m, up to 2.5 m times
                // the scaled noise.
                float slope = Mathf.Abs(HeightAt(pts[i + 1].x, pts[i + 1].y) - HeightAt(pts[i - 1].x, pts[i - 1].y)) / 8f;
                float amount = 2.5f * Mathf.Clamp01(1f - slope / 0.05f) * Mathf.Clamp01(Mathf.Min(along, 9999f) / 30f);
                var to = pts[i] + side * (TerrainNoise.Wobble(along / 7f, 7.3f) / 0.18f) * amount;
                if (MayMove(pts[i], to, hard)) pts[i] = to;
            }
            // A 3 m resample, PushOff and a 0.25 m simplify finish every level.
            pts = Resample(pts, 3f);
            PushOff(pts, hard);
            return Simplify(pts, 0.25f);
        }

        private void PushOff(List<Vector2> pts, float hard)
        {
            if (_keep.Count == 0) return;
            // Interior points only, pushed up to three times along the outward direction of the
            // nearest keep until clear by hard + 0.3 m: clearance 4 with hard 5 moves 1.35 m.
            for (int i = 1; i + 1 < pts.Count; i++)
            {
                for (int tries = 0; tries < 3; tries++)
                {
                    float clear = _keep.Clearance(pts[i].x, pts[i].y, out int nearest);
                    if (nearest < 0 || clear >= hard + 0.3f) break;
                    var k = _keep.All[nearest];
                    pts[i] += k.Outward(pts[i]) * (hard + 0.3f - clear + 0.05f);
                }
            }
        }

        private static List<Vector2> Chaikin(List<Vector2> p)
        {
            // Keeps both ends and replaces each segment by its quarter and three-quarter points,
            // so n points become 2n; fewer than 3 are copied.
            if (p.Count < 3) return new List<Vector2>(p);
            var r = new List<Vector2> { p[0] };
            for (int i = 0; i + 1 < p.Count; i++)
            {
                r.Add(Vector2.Lerp(p[i], p[i + 1], 0.25f));
                r.Add(Vector2.Lerp(p[i], p[i + 1], 0.75f));
            }
            r.Add(p[p.Count - 1]);
            return r;
        }

        private static List<Vector2> Resample(List<Vector2> p, float step)
        {
            // Distance carries across segment boundaries, so spacing stays even: segments of 5 and
            // 5 m at step 4 give 0, 4, 8 and the end at 10, appended as it is over 0.5 m from the
            // last sample; a last sample within 0.5 m is moved onto the end.
            var r = new List<Vector2> { p[0] };
            float carry = 0f;
            for (int i = 0; i + 1 < p.Count; i++)
            {
                var a = p[i];
                var b = p[i + 1];
                float len = (b - a).magnitude;
                if (len < 1e-5f) continue;
                float t = step - carry;
                for (; t <= len; t += step) r.Add(Vector2.Lerp(a, b, t / len));
                carry = len - (t - step);
            }
            if ((r[r.Count - 1] - p[p.Count - 1]).magnitude > 0.5f) r.Add(p[p.Count - 1]);
            else r[r.Count - 1] = p[p.Count - 1];
            return r;
        }

        // Douglas-Peucker, keeping at least every eighth point
        private static List<Vector2> Simplify(List<Vector2> p, float tol)
        {
            // A span is split at its farthest point when that point lies over tol off the chord or
            // the span covers more than 8 steps; the stack replaces recursion.
            if (p.Count < 3) return p;
            var keep = new bool[p.Count];
            keep[0] = keep[p.Count - 1] = true;
            var stack = new Stack<Vector2Int>();
            stack.Push(new Vector2Int(0, p.Count - 1));
            while (stack.Count > 0)
            {
                var span = stack.Pop();
                int a = span.x, b = span.y;
                float worst = 0f;
                int at = -1;
                for (int i = a + 1; i < b; i++)
                {
                    float d = DistToSegment(p[i], p[a], p[b]);
                    if (d > worst) { worst = d; at = i; }
                }
                if (at >= 0 && (worst > tol || b - a > 8))
                {
                    keep[at] = true;
                    stack.Push(new Vector2Int(a, at));
                    stack.Push(new Vector2Int(at, b));
                }
            }
            var r = new List<Vector2>();
            for (int i = 0; i < p.Count; i++)
                if (keep[i]) r.Add(p[i]);
            return r;
        }

        private static float DistToSegment(Vector2 q, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            float len2 = ab.sqrMagnitude;
            // Projects onto the segment, clamped to its ends; a segment of near-zero length
            // measures from a.
            float t = len2 < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(q - a, ab) / len2);
            return (a + ab * t - q).magnitude;
        }

        private static float DistanceToRoad(Road r, Vector2 q, out float along, out Vector2 at)
        {
            along = 0f;
            at = q;
            float best = float.MaxValue;
            for (int i = 0; i + 1 < r.Count; i++)
            {
                var a = r.At(i);
                var ab = r.At(i + 1) - a;
                float len2 = ab.sqrMagnitude;
                float t = len2 < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(q - a, ab) / len2);
                var p = a + ab * t;
                float d = (p - q).magnitude;
                if (d < best)
                {
                    best = d;
                    // along is the road's S at the segment start plus the distance into the
                    // segment; a road under two points gives float.MaxValue.
                    along = r.S[i] + t * Mathf.Sqrt(len2);
                    at = p;
                }
            }
            return best;
        }

        private static float[] Pack(List<Vector2> pts)
        {
            // Interleaved x, z pairs, each rounded to 0.1 m.
            var r = new float[pts.Count * 2];
            for (int i = 0; i < pts.Count; i++)
            {
                r[2 * i] = Round(pts[i].x);
                r[2 * i + 1] = Round(pts[i].y);
            }
            return r;
        }

        // the grid cells a land road runs through, which later searches
        // may end on and travel more cheaply
        private void MarkCells(Road r)
        {
            if (r.Ferry || r.Bridge) return;
            // Samples every 4 m, under a cell's 8 m, and rounds each sample to the nearest cell.
            for (float s = 0f; s <= r.Length; s += 4f)
            {
                var p = r.PointAt(s);
                _roadCells.Add(Key(Mathf.RoundToInt(p.x / Cell), Mathf.RoundToInt(p.y / Cell)));
            }
        }

        private sealed class Hub
        {
            public RoadTown Camp;
            public RoadNode Node;
            /// <summary>
            /// Wall is the wall radius in metres; Gates holds bearings in degrees, tried nearest
            /// first.
            /// </summary>
            public float Wall;
            public List<float> Gates = new List<float>();
        }

        private sealed class Site
        {
            public RoadNode Node;
            public string Kind;
        }

        /// <summary>
        /// A leg is main (A and B), spur (S), join (Join and Gate) or free (P0 to P1 with Id0 and
        /// Id1); free covers ferry-pier legs (Ferry, Partner, Town, FerryTry) and repair detours
        /// (Repair, with the stretch S0 to S1 along the road).
        /// </summary>
        private sealed class Leg
        {
            public Hub A;
            public Hub B;
            public Site S;
            public float Width;
            public string Kind;
            public bool Free;
            public bool NoFerry;
            public bool ToRoad;
            public Hub Join;
            public Road Ferry;
            public Leg Partner;
            public Leg Town;
            public int FerryTry;
            public int Gate;
            /// <summary>
            /// The roads a finished leg emitted, which DropFerry removes when the partner pier leg
            /// fails.
            /// </summary>
            public List<Road> Made;
            public Vector2 P0;
            public Vector2 P1;
            public string Id0;
            public string Id1;
            public Road Repair;
            public float S0;
            public float S1;
        }

        public sealed class SiteSpec
        {
            public string Id;
            public string Kind;
            public string Name;
            public Vector3 Pos;
        }

        private sealed class Piece
        {
            public List<Vector2> P;
            public bool Bridge;
            public bool Ferry;
            /// <summary>
            /// Water pieces are kept as built; Pieces and Splice smooth and check land pieces only.
            /// </summary>
            public bool Water { get { return Bridge || Ferry; } }
        }

        // One A* search on the planner's grid, run a slice at a time.
        private sealed class Search
        {
            private readonly RoadPlanner _p;
            /// <summary>
            /// Start cell; the search refuses cells beyond _limit metres from it.
            /// </summary>
            private readonly int _sx, _sz;
            private readonly bool _toRoad;
            private readonly float _limit;
            private readonly Vector2 _start;

            public readonly string Name;
            public readonly float Margin;
            public readonly float Hard;
            public readonly float MaxGrade;
            public List<Vector2> Path;
            public List<bool> Jump;
            public List<bool> FerryJump;

            // the number of cells the search expanded
            public int Expanded;

            // the search met player territory in its way
            public bool KeepBlocked;

            // the search met water it could not cross
            public bool WaterBlocked;

            // the search met ground too steep for its grade
            public bool GradeBlocked;

            // grade each step as a whole rather than by its halves and
            // quarters, as long as the ground between is even
            public bool Relaxed;

            /// <summary>
            /// Goal cells and the exact goal points, matched by index.
            /// </summary>
            private readonly List<Vector2Int> _goals = new List<Vector2Int>();
            private readonly List<Vector2> _goalAt = new List<Vector2>();
            /// <summary>
            /// Best known cost and parent per cell; _jumped and _ferried mark cells whose best
            /// arrival is a bridge or ferry jump, which Build reports.
            /// </summary>
            private readonly Dictionary<long, float> _g = new Dictionary<long, float>();
            private readonly Dictionary<long, long> _from = new Dictionary<long, long>();
            private readonly HashSet<long> _jumped = new HashSet<long>();
            private readonly HashSet<long> _ferried = new HashSet<long>();
            /// <summary>
            /// Cells already expanded; the heap may still hold stale entries for them.
            /// </summary>
            private readonly HashSet<long> _closed = new HashSet<long>();
            private readonly Heap _open = new Heap();
            /// <summary>
            /// Indices of keeps within margin + 10 m of the start or a goal, held only to the hard
            /// minimum.
            /// </summary>
            private readonly HashSet<int> _nearEnds = new HashSet<int>();

            public string Why = "";

            // a search given no goals and no road to end on is not run
            public bool Valid = true;

            public Search(RoadPlanner p, Vector2 start, List<Vector2> goals,
                          bool useRoadCells, float limit,
                          string name, float margin, float hard, float maxGrade)
            {
                _p = p;
                _start = start;
                _toRoad = useRoadCells;
                _limit = limit;
                Name = name;
                Margin = margin;
                Hard = hard;
                MaxGrade = maxGrade;
                _sx = Mathf.RoundToInt(start.x / Cell);
                _sz = Mathf.RoundToInt(start.y / Cell);
                foreach (var g in goals)
                {
                    _goals.Add(new Vector2Int(Mathf.RoundToInt(g.x / Cell),
                                              Mathf.RoundToInt(g.y / Cell)));
                    _goalAt.Add(g);
                }
                // No goal and no road to stop on leaves nothing to find.
                if (_goals.Count == 0 && !_toRoad) { Valid = false; return; }
                for (int i = 0; i < p._keep.Count; i++)
                {
                    // keeps near the leg's start or goals are held only to
                    // the hard minimum
                    var k = p._keep.All[i];
                    if (k.Distance(start.x, start.y) < margin + 10f ||
                        goals.Any(g => k.Distance(g.x, g.y) < margin + 10f))
                        _nearEnds.Add(i);
                }
                // The start cell opens with cost 0.
                long s0 = Key(_sx, _sz);
                _g[s0] = 0f;
                _open.Push(s0, H(_sx, _sz));
            }

            public bool Near(int keep)
            {
                return _nearEnds.Contains(keep);
            }

            // within 16 m of the leg's start or one of its goals
            public bool NearEnd(float x, float z)
            {
                return (new Vector2(x, z) - _start).sqrMagnitude < 256f
                    || _goalAt.Any(g => (new Vector2(x, z) - g).sqrMagnitude < 256f);
            }

            // a place to steer clear of does not count near the leg's
            // own ends
            public bool Exempt(Avoid a)
            {
                // A circle is exempt when its centre lies within its radius plus 40 m of the start
                // or a goal cell: a 30 m town wall gives a 42 m circle, exempt within 82 m.
                return (a.C - _start).sqrMagnitude < (a.R + 40f) * (a.R + 40f)
                    || _goals.Any(g => (a.C - new Vector2(g.x * Cell, g.y * Cell)).sqrMagnitude < (a.R + 40f) * (a.R + 40f));
            }

            private float H(int x, int z)
            {
                if (_goals.Count == 0) return 0f; // reach a road, no better first
                float best = float.MaxValue;
                foreach (var g in _goals)
                    best = Mathf.Min(best, Mathf.Sqrt((g.x - x) * (g.x - x) + (g.y - z) * (g.y - z)) * Cell);
                // Straight metres to the nearest goal cell, times RoadDiscount when the search may
                // stop on a road and times 1.1 otherwise.
                if (_toRoad) return best * RoadDiscount;
                return best * 1.1f;
            }

            private bool IsGoal(int x, int z, long k)
            {
                // Within one cell of a goal cell, or a marked road cell once more than two cells
                // are expanded, so a search starting on a road does not stop at once.
                return _goals.Any(g => Mathf.Abs(g.x - x) <= 1 && Mathf.Abs(g.y - z) <= 1)
                    || (_toRoad && _p._roadCells.Contains(k) && Expanded > 2);
            }

            // Cost of a grade: quadratic, rising steeply past 10 percent.
            private static float GradeCost(float grade)
            {
                // 7% costs 1, 10% about 2.04, and 12% about 2.94 + 1 = 3.94.
                float c = grade / GradeScale * (grade / GradeScale);
                if (grade > SteepFrom) { float e = (grade - SteepFrom) / 0.02f; c += e * e; }
                return c;
            }

            // Run at most n expansions.  done = something found or given up.
            public bool Run(int n)
            {
                for (int i = 0; i < n; i++)
                {
                    if (_open.Count == 0)
                    {
                        Why = KeepBlocked
                            ? "every way is blocked (player territory, water, cliffs or another biome)"
                            : "every way is blocked (water, cliffs or another biome)";
                        return true;
                    }
                    long k = _open.Pop();
                    // Cells may be pushed more than once; the cheapest copy pops first and later
                    // copies are skipped.
                    if (_closed.Contains(k)) continue;
                    _closed.Add(k);
                    int x = (int)(k >> 32), z = (int)(k & 0xffffffff);
                    // The goal test comes before the expansion count, so a goal popped at the
                    // limit still counts.
                    if (IsGoal(x, z, k)) { Build(k); return true; }
                    if (++Expanded > MaxExpansions) { Why = "too far for the search"; return true; }
                    float gk = _g[k];
                    var a = _p.Info(x, z);
                    float wx = x * Cell, wz = z * Cell;
                    for (int d = 0; d < 16; d++)
                    {
                        int nx = x + DX[d], nz = z + DZ[d];
                        long nk = Key(nx, nz);
                        if (_closed.Contains(nk)) continue;
                        // Steps landing outside the limit circle around the start cell are
                        // refused.
                        if (((nx - _sx) * (nx - _sx) + (nz - _sz) * (nz - _sz)) * Cell * Cell > _limit * _limit) continue;

                        var b = _p.Info(nx, nz);
                        if (b.Wall)
                        {
                            // Deep water blocks the step but starts bridge and ferry attempts from
                            // this cell in this direction; other walls are skipped.
                            if (b.Deep)
                            {
                                WaterBlocked = true;
                                TryBridge(x, z, d, a, gk);
                                TryFerry(x, z, d, a, gk);
                            }
                            continue;                   // no ground either way
                        }
                        float bx = nx * Cell, bz = nz * Cell;
                        float mx = (x + nx) * 0.5f * Cell, mz = (z + nz) * 0.5f * Cell;
                        // roads keep out of towns, bar at the leg's own ends
                        if ((_p.InTown(bx, bz) || _p.InTown(mx, mz)) && !NearEnd(bx, bz)) continue;
                        // Both the landing cell and the step's midpoint must pass the keep test; a
                        // failure marks the search keep-blocked for the ladder.
                        if (!_p.KeepClear(bx, bz, wx, wz, this) || !_p.KeepClear(mx, mz, wx, wz, this))
                        {
                            KeepBlocked = true;
                            continue;
                        }
                        // 8 m straight, about 11.3 m diagonal, about 17.9 m for a two-by-one step.
                        float step = Mathf.Sqrt(DX[d] * DX[d] + DZ[d] * DZ[d]) * Cell;
                        float mid = _p.MidHeight(x + nx, z + nz);
                        if (mid < _p._water - FordDepth) { WaterBlocked = true; continue; }
                        float q1 = _p.HeightAt(Mathf.Lerp(wx, bx, 0.25f), Mathf.Lerp(wz, bz, 0.25f));
                        float q3 = _p.HeightAt(Mathf.Lerp(wx, bx, 0.75f), Mathf.Lerp(wz, bz, 0.75f));
                        float grade;
                        if (Relaxed)
                        {
                            // Relaxed: grade over the whole step, but the half and quarter heights
                            // must stay within MidBump of a straight slope; ends at 10 and 11 m
                            // with a midpoint at 12 m are off by 1.5 and refused.
                            grade = Mathf.Abs(b.H - a.H) / step;
                            if (Mathf.Abs(mid - Mathf.Lerp(a.H, b.H, 0.5f)) > MidBump
                                || Mathf.Abs(q1 - Mathf.Lerp(a.H, b.H, 0.25f)) > MidBump
                                || Mathf.Abs(q3 - Mathf.Lerp(a.H, b.H, 0.75f)) > MidBump)
                            {
                                GradeBlocked = true;
                                continue;
                            }
                            if (Mathf.Min(q1, q3) < _p._water - FordDepth) { WaterBlocked = true; continue; }
                        }
                        else
                        {
                            // Strict: the steeper half sets the grade, and no quarter may exceed
                            // the grade plus QuarterSlack; on an 8 m step a quarter is 2 m, so at
                            // a 10% grade a quarter may rise 0.5 m.
                            grade = Mathf.Max(Mathf.Abs(mid - a.H), Mathf.Abs(b.H - mid)) / (step * 0.5f);
                            float quarter = Mathf.Max(Mathf.Max(Mathf.Abs(q1 - a.H), Mathf.Abs(mid - q1)),
                                                      Mathf.Max(Mathf.Abs(q3 - mid), Mathf.Abs(b.H - q3))) / (step * 0.25f);
                            if (quarter > MaxGrade + QuarterSlack) { GradeBlocked = true; continue; }
                        }
                        // Low steps near the water are sampled about every 2 m for deep spots
                        // between cells.
                        if (Mathf.Min(mid, Mathf.Min(a.H, b.H)) < _p._water + 0.5f && _p.DeepAlong(wx, wz, bx, bz))
                        {
                            WaterBlocked = true;
                            continue;
                        }
                        if (grade > MaxGrade) { GradeBlocked = true; continue; }
                        // Per-metre cost is 1 plus grade cost, cell multiplier and avoid circles:
                        // a flat 8 m step with Mult 0.2 costs 9.6, and 3.84 onto a road cell.
                        float cost = step * (1f + GradeCost(grade) + b.Mult + _p.AvoidCost(new Vector2(bx, bz), this));
                        if (_p._roadCells.Contains(nk)) cost *= RoadDiscount;
                        Relax(k, nk, gk + cost, nx, nz, false);
                    }
                }
                return false;
            }

            private void Relax(long k, long nk, float ng, int nx, int nz, bool jump, bool ferry = false)
            {
                // Kept only if cheaper; the jump flags follow the newest best arrival, so a cell
                // later reached more cheaply by land loses its jump mark.
                if (_g.TryGetValue(nk, out float old) && old <= ng) return;
                _g[nk] = ng;
                _from[nk] = k;
                if (jump) _jumped.Add(nk); else _jumped.Remove(nk);
                if (ferry) _ferried.Add(nk); else _ferried.Remove(nk);
                _open.Push(nk, ng + H(nx, nz));
            }

            // A ferry from a low dry bank, straight across deep water to a
            // low dry bank opposite further off than a bridge spans.
            private void TryFerry(int x, int z, int d, CellInfo here, float gk)
            {
                float sea = _p._water;
                // Ferries leave dry, non-wall banks between PierBankMin and PierBankMax above
                // water.
                if (here.Wet || here.Wall || here.H < sea + PierBankMin || here.H > sea + PierBankMax) return;
                float dx = Mathf.Sqrt(DX[d] * DX[d] + DZ[d] * DZ[d]) * Cell;
                // Walks outward cell by cell along the step's direction up to FerryMax; the first
                // cell that is not deep decides.
                for (int n = 1; n * dx <= FerryMax + 0.01f; n++)
                {
                    int ex = x + DX[d] * n, ez = z + DZ[d] * n;
                    var c = _p.Info(ex, ez);
                    float dist = n * dx;
                    if (c.Deep)
                    {
                        // past the first cells off the bank the water must be deep enough to sail
                        if (dist > 2.5f * Cell && c.H > sea - FerryDepth) return;
                    }
                    else
                    {
                        // A landing within BridgeMax is left to bridges; beyond that the straight
                        // line must miss towns away from the leg's ends, and the far bank must be
                        // low and dry.
                        if (dist <= BridgeMax + 0.01f) return;      // that span is the bridge's
                        for (float t = 0f; t <= dist; t += Cell)
                        {
                            float tx = (x + DX[d] * t / dx) * Cell,
                                  tz = (z + DZ[d] * t / dx) * Cell;
                            if (_p.InTown(tx, tz) && !NearEnd(tx, tz)) return;
                        }
                        if (c.Wall || c.Wet || c.H < sea + PierBankMin || c.H > sea + PierBankMax) return;
                        long nk = Key(ex, ez);
                        if (_closed.Contains(nk)) return;
                        float wx = x * Cell, wz = z * Cell;
                        if (!_p.KeepClear(wx, wz, wx, wz, this) || !_p.KeepClear(ex * Cell, ez * Cell, wx, wz, this)) { KeepBlocked = true; return; }
                        // The first landing found is relaxed and the walk ends, so a cell gets at
                        // most one ferry per direction.
                        Relax(Key(x, z), nk, gk + dist * (1f + FerryCost) + FerryFixed, ex, ez, jump: true, ferry: true);
                        return;
                    }
                }
            }

            // A bridge from a dry bank, across deep water, onto the first
            // dry ground beyond, no longer than a bridge spans.
            private void TryBridge(int x, int z, int d, CellInfo here, float gk)
            {
                if (here.Wet || here.Wall) return;            // bridges start on dry land
                float dx = Mathf.Sqrt(DX[d] * DX[d] + DZ[d] * DZ[d]) * Cell;
                float sea = _p._water;
                // From the second cell out, deep cells are passed over up to the first cell that
                // is not deep, which must be dry; spans stay within BridgeMax.
                for (int n = 2; n * dx <= BridgeMax + 0.01f; n++)
                {
                    int ex = x + DX[d] * n, ez = z + DZ[d] * n;
                    var c = _p.Info(ex, ez);
                    if (c.Deep) continue;
                    if (c.Wall || c.Wet) return;
                    long nk = Key(ex, ez);
                    if (_closed.Contains(nk)) return;
                    float span = n * dx;
                    // the deck stands clear of the water at both ends, at most
                    // 1.5 m above the bank, and runs no steeper than 8%
                    float deckA = Mathf.Clamp(Mathf.Max(here.H, sea + BridgeClearance), here.H, here.H + 1.5f);
                    float deckB = Mathf.Clamp(Mathf.Max(c.H, sea + BridgeClearance), c.H, c.H + 1.5f);
                    // A bank 0.5 m above water gets its deck at 1.2 m while one at 2 m keeps its
                    // own height; the 0.8 m difference is under 8% of a 24 m span (1.92 m).
                    if (deckA < sea + BridgeClearance - 0.01f || deckB < sea + BridgeClearance - 0.01f
                        || Mathf.Abs(deckA - deckB) > 0.08f * span) return;
                    // Banks more than 10 m above water take no bridge.
                    if (here.H > sea + 10f || c.H > sea + 10f) return;
                    float wx = x * Cell, wz = z * Cell;
                    // The deck line is checked every 4 m for player territory and towns, then the
                    // far cell for player territory.
                    for (float t = 0f; t <= span; t += 4f)
                    {
                        float tx = (x + DX[d] * t / dx) * Cell,
                              tz = (z + DZ[d] * t / dx) * Cell;
                        if (!_p.KeepClear(tx, tz, wx, wz, this))
                        {
                            KeepBlocked = true;
                            return;
                        }
                        if (_p.InTown(tx, tz) && !NearEnd(tx, tz)) return;
                    }
                    if (!_p.KeepClear(ex * Cell, ez * Cell, wx, wz, this))
                    {
                        KeepBlocked = true;
                        return;
                    }
                    // A span costs its length times 5 plus the far cell's Mult.
                    Relax(Key(x, z), nk, gk + span * (1f + BridgeCost + c.Mult), ex, ez, jump: true);
                    return;
                }
            }

            private void Build(long end)
            {
                var pts = new List<Vector2>();
                var jumps = new List<bool>();
                var ferried = new List<bool>();
                long k = end;
                while (true)
                {
                    // Cells unpack to their positions in metres.
                    pts.Add(new Vector2((int)(k >> 32) * Cell, (int)(k & 0xffffffff) * Cell));
                    jumps.Add(_jumped.Contains(k));
                    ferried.Add(_ferried.Contains(k));
                    // The start has no parent, so the walk stops there.
                    if (!_from.TryGetValue(k, out long k2)) break;       // the start: no parent
                    k = k2;
                }
                pts.Reverse(); jumps.Reverse(); ferried.Reverse();
                // The first point becomes the exact start.
                pts[0] = _start;
                // the last point is the goal's cell; a land leg ends on the
                // goal's exact point instead
                int endX = (int)(end >> 32), endZ = (int)(end & 0xffffffff);
                for (int i = 0; i < _goals.Count; i++)
                {
                    // A path reaching its goal by a jump keeps the cell's point.
                    if (Mathf.Abs(_goals[i].x - endX) <= 1 && Mathf.Abs(_goals[i].y - endZ) <= 1
                        && pts.Count > 1 && !jumps[pts.Count - 1])
                    {
                        if ((pts[pts.Count - 1] - _goalAt[i]).sqrMagnitude > 0.01f)
                            pts[pts.Count - 1] = _goalAt[i];
                        break;
                    }
                }
                Path = pts; Jump = jumps; FerryJump = ferried;
            }
        }

        // A small binary heap, which is all the search needs.
        private sealed class Heap
        {
            private readonly List<long> _k = new List<long>();
            private readonly List<float> _v = new List<float>();
            public int Count { get { return _k.Count; } }

            /// <summary>
            /// Sifts the new entry up while its parent's priority is larger; equal priorities stay
            /// put.
            /// </summary>
            public void Push(long k, float v)
            {
                _k.Add(k); _v.Add(v);
                int i = _k.Count - 1;
                while (i > 0)
                {
                    int p = (i - 1) / 2;
                    if (_v[p] <= _v[i]) break;
                    Swap(i, p); i = p;
                }
            }

            /// <summary>
            /// Moves the last entry to the root and sifts it down toward the smaller child; callers
            /// check Count first, as Run does.
            /// </summary>
            public long Pop()
            {
                long r = _k[0];
                int last = _k.Count - 1;
                _k[0] = _k[last]; _v[0] = _v[last];
                _k.RemoveAt(last); _v.RemoveAt(last);
                int i = 0, n = _k.Count;
                while (true)
                {
                    int l = 2 * i + 1, rr = l + 1, m = i;
                    if (l < n && _v[l] < _v[m]) m = l;
                    if (rr < n && _v[rr] < _v[m]) m = rr;
                    if (m == i) break;
                    Swap(i, m); i = m;
                }
                return r;
            }

            private void Swap(int a, int b)
            {
                long k = _k[a]; _k[a] = _k[b]; _k[b] = k;
                float v = _v[a]; _v[a] = _v[b]; _v[b] = v;
            }
        }

        // a place roads steer clear of: a town, a bandit camp, a landmark
        private struct Avoid
        {
            public Vector2 C;
            public float R;
            /// <summary>
            /// Added to the per-metre cost multiplier of a step ending inside the circle.
            /// </summary>
            public float Cost;
            public string Id;
        }

        /// <summary>
        /// H is ground height and Mult the extra per-metre cost; Wall, Wet and Deep are set by
        /// Info.
        /// </summary>
        private struct CellInfo { public float H, Mult; public bool Wall, Wet, Deep; }
    }
}
