using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Humans;
using ValheimMMO.Territory;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Puzzles
{
    /// <summary>
    /// What each puzzle becomes in the world: its element footprints and where it can and can't go.
    ///
    /// <see cref="Step"/> lays out one puzzle per call, and the cache fills as the game runs.
    /// <see cref="Get"/> lays a puzzle out at once when it is wanted.
    /// </summary>
    public static class PuzzleWorld
    {
        /// <summary>
        /// Failed layouts are cached as well, so Step moves past them and never retries them until
        /// the cache is cleared.
        /// </summary>
        private static readonly Dictionary<string, Placed> Cache = new Dictionary<string, Placed>();
        /// <summary>
        /// The generator the cache was built for. A different instance means a new world, so every
        /// layout is dropped.
        /// </summary>
        private static WorldGenerator _forWorld;
        private const float Margin = 4f;

        public static void Reset()
        {
            // Everything goes, the location list included, so Ready has to collect or receive it
            // again.
            Cache.Clear();
            _forWorld = null;
            _locations = null;
            World.Builds.PieceShape.ClearCache();
        }

        private static bool IsServerSide => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>The known location areas (<see cref="CollectLocations"/>).</summary>
        public static List<Vector3> Locations => _locations;

        /// <summary>
        /// Every location the zone system has, as x and z with its radius (at least 20 m) in the third component.
        /// </summary>
        public static List<Vector3> CollectLocations()
        {
            var all = new List<Vector3>();
            if (ZoneSystem.instance == null) { return all; }
            foreach (var instance in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (instance.m_location != null)
                {
                    // Packed as (x, z, radius). The world z sits in the y component, which is how
                    // NearLocation reads it back.
                    all.Add(new Vector3(instance.m_position.x, instance.m_position.z,
                        Mathf.Max(20f, instance.m_location.m_exteriorRadius)));
                }
            }
            return all;
        }

        public static void SetLocations(List<Vector3> locations)
        {
            _locations = locations;
            // Cached layouts were checked against the old list, so they are dropped.
            Cache.Clear();
        }

        /// <summary>Each location's area, collected here on the server or handed over to a client.</summary>
        private static List<Vector3> _locations;

        /// <summary>
        /// Ready once the world, the scene and the camps are up and the location list is known. A server
        /// collects its own once its locations are generated; a client waits for the list to be handed over.
        /// </summary>
        public static bool Ready
        {
            get
            {
                if (WorldGenerator.instance == null || ZNetScene.instance == null || Camps.All.Count == 0)
                {
                    return false;
                }
                // Only a server collects. A client stays not ready until SetLocations hands it a
                // list.
                if (_locations == null && IsServerSide && ZoneSystem.instance != null
                    && ZoneSystem.instance.m_locationInstances.Count > 0
                    && ZoneSystem.instance.LocationsGenerated)
                {
                    _locations = CollectLocations();
                }
                return _locations != null;
            }
        }

        private static bool NearLocation(float x, float z, float radius)
        {
            foreach (var l in _locations)
            {
                // Clear of the location's radius plus the puzzle's radius plus 6 m.
                float dx = l.x - x, dz = l.y - z, limit = l.z + radius + 6f;
                if (dx * dx + dz * dz < limit * limit) { return true; }
            }
            return false;
        }

        public static IEnumerable<Placed> All
        {
            get
            {
                if (!Ready) { return Enumerable.Empty<Placed>(); }
                if (!ReferenceEquals(_forWorld, WorldGenerator.instance)) { Cache.Clear(); _forWorld = WorldGenerator.instance; }
                return PuzzleCatalog.All.Where(d => Cache.ContainsKey(d.id)).Select(d => Cache[d.id]);
            }
        }

        /// <summary>Lay out the next puzzle that is not cached yet. One per call keeps a busy frame short.</summary>
        public static bool Step()
        {
            if (!Ready) { return false; }
            if (!ReferenceEquals(_forWorld, WorldGenerator.instance)) { Cache.Clear(); _forWorld = WorldGenerator.instance; }

            // Catalog order decides which puzzle is laid out next.
            var next = PuzzleCatalog.All.FirstOrDefault(d => !Cache.ContainsKey(d.id));
            if (next == null) { return false; }
            Cache[next.id] = Layout(next);
            var p = Cache[next.id];
            Plugin.Log.LogInfo(p.Ok
                ? $"Puzzles: {next.name} at {p.Anchor.x:0}, {p.Anchor.z:0} facing {p.Heading} ({p.Elements.Count} pieces, radius {p.Radius:0})"
                : $"Puzzles: {next.name} could not be placed: {p.Error}");
            return true;
        }

        /// <summary>One puzzle, laid out now if it is not yet.</summary>
        public static Placed Get(string id)
        {
            if (!Ready) { return null; }
            if (!ReferenceEquals(_forWorld, WorldGenerator.instance)) { Cache.Clear(); _forWorld = WorldGenerator.instance; }
            if (Cache.TryGetValue(id, out var hit)) { return hit; }
            if (PuzzleCatalog.Get(id) == null) { return null; }
            // Step works in catalog order, so every earlier puzzle is laid out first. Spacing
            // checks against puzzles already cached, so this keeps a puzzle's spot the same
            // however it was asked for. The loop also ends when Step has nothing left.
            while (!Cache.ContainsKey(id) && Step()) { }
            return Cache.TryGetValue(id, out var p) ? p : null;
        }

        /// <summary>Everything, for the console.</summary>
        public static void StepAll()
        {
            while (Step()) { }
        }

        /// <summary>The placed puzzle whose area contains the point.</summary>
        public static Placed At(Vector3 p, float extra = 0f)
        {
            foreach (var placed in All)
            {
                if (placed.Ok && placed.Near(p, extra)) { return placed; }
            }
            return null;
        }

        // ------------------------------------------------------------------ layout

        private static float Height(float x, float z) => WorldGenerator.instance.GetHeight(x, z);

        /// <summary>
        /// The authored offset, turned. Heading is a right angle, and (x, z) becomes (z, -x) per step.
        /// </summary>
        private static Vector2 Rotate(float x, float z, int heading)
        {
            // Brings any multiple of 90 into 0..3, negatives included: -90 gives 3 and 450 gives
            // 1. Anything between right angles is truncated, so 45 counts as 0.
            switch (((heading / 90) % 4 + 4) % 4)
            {
                // For example (1, 0) at heading 90 becomes (0, -1).
                case 1: return new Vector2(z, -x);
                case 2: return new Vector2(-x, -z);
                case 3: return new Vector2(-z, x);
                default: return new Vector2(x, z);
            }
        }

        /// <summary>
        /// The puzzle's own heading, hashed on the id, so it is the same whichever spot serves it.
        /// </summary>
        private static int HeadingOf(string id)
        {
            // The hash may overflow and wrap. Clearing the sign bit keeps the modulo non-negative,
            // so the result is always 0, 90, 180 or 270.
            unchecked
            {
                int h = 17;
                foreach (char c in id) { h = h * 31 + c; }
                return (h & 0x7fffffff) % 4 * 90;
            }
        }

        private static Placed Layout(PuzzleDef def)
        {
            var placed = new Placed { Def = def, Heading = HeadingOf(def.id) };

            // Every element, because aborting on the first one would leave the pieces after it unmeasured and
            // the whole puzzle reported as missing.
            var shapes = new Dictionary<string, PieceShape>();
            // A missing prefab does not stop the layout. Link turns the list into an Error once a
            // spot is found, so the puzzle is placed but not Ok.
            foreach (var e in def.elements)
            {
                var shape = PieceShape.Of(e.piece);
                shapes[e.id] = shape;
                if (!shape.Found) { placed.Missing.Add(e.piece); }
                if (!string.IsNullOrEmpty(e.support) && PieceShape.Resolve(e.support) == null) { placed.Missing.Add(e.support); }
            }
            // A piece used by several elements would otherwise be listed once per use.
            placed.Missing = placed.Missing.Distinct().ToList();

            // How far out the pieces reach, plus a margin. A spot found near a camp has to hold all of it.
            float reach = Margin;
            // An element at (6, 8) reaches 10 + 1.5 = 11.5 m, giving a radius of 15.5. Radius is
            // never under 8.
            foreach (var e in def.elements) { reach = Mathf.Max(reach, Mathf.Sqrt(e.x * e.x + e.z * e.z) + 1.5f); }
            // This is provisional. Link recomputes it from the real footprints once the puzzle is
            // placed.
            placed.Radius = reach + Margin;

            // A biome name that does not parse falls back to Meadows.
            var biome = Enum.TryParse(def.biome, true, out Heightmap.Biome b) ? b : Heightmap.Biome.Meadows;
            // An unknown camp name falls back to the first camp.
            var camp = Camps.Get(def.near) ?? Camps.All.FirstOrDefault();
            if (camp == null) { placed.Error = "no camp to lie near"; return placed; }

            var gen = WorldGenerator.instance;

            // The lowest dry ground: lower in the swamp than elsewhere.
            float warmGround = biome == Heightmap.Biome.Swamp ? 30.6f : 33f;

            // The spiral starts each puzzle elsewhere round its camp. Hashed on the heading, which is the
            // puzzle's own, so it is the same whichever camp serves it.
            int start = (HeadingOf(def.id) / 90 + def.id.Length) % 7;

            // Three passes: the band, then the band without the strict checks, then a far wider one.
            for (int pass = 0; pass < 3; pass++)
            {
                float minDist = def.minDist;
                // Pass 1 searches the same band as pass 0 without the strict checks. Pass 2
                // reaches 2.5 times maxDist, or at least 2400 m. minDist never changes, so the
                // inner rings are scanned again on every pass.
                float maxDist = pass == 0 ? def.maxDist : (pass == 2 ? Mathf.Max(def.maxDist * 2.5f, 2400f) : def.maxDist);
                for (float dist = minDist; dist <= maxDist; dist += 20f)
                {
                    // About one sample per 25 m of circumference, and never fewer than 12. At 200
                    // m that is 2π·200/25 ≈ 50.
                    int n = Mathf.Max(12, Mathf.RoundToInt(2f * Mathf.PI * dist / 25f));
                    for (int i = 0; i < n; i++)
                    {
                        float a = (i + start * 0.37f) * 2f * Mathf.PI / n;
                        float wx = camp.Position.x + Mathf.Cos(a) * dist;
                        float wz = camp.Position.z + Mathf.Sin(a) * dist;

                        if (!Acceptable(gen, biome, def, placed, shapes, wx, wz, warmGround, pass == 0, out var els)) { continue; }

                        placed.Anchor = new Vector3(wx, Height(wx, wz), wz);
                        placed.Elements = els;
                        Link(placed);
                        return placed;
                    }
                }
            }

            // The message names def.maxDist even though pass 2 searched further out.
            placed.Error = $"no spot for {def.name} ({def.biome}) between {def.minDist:0} and {def.maxDist:0} m of {camp.Name}";
            return placed;
        }

        /// <summary>
        /// Can the whole puzzle stand with its anchor here.
        /// </summary>
        private static bool Acceptable(WorldGenerator gen, Heightmap.Biome biome, PuzzleDef def, Placed placed,
                                       Dictionary<string, PieceShape> shapes, float x, float z, float minDry, bool strict,
                                       out List<PlacedElement> els)
        {
            els = null;
            // The cheap single-point checks come first, ahead of the ring samples and the
            // footprint work.
            if (gen.GetBiome(x, z, 0.02f, false) != biome) { return false; }
            // This uses the provisional radius from Layout.
            if (NearLocation(x, z, placed.Radius)) { return false; }

            float g = Height(x, z);
            if (g < minDry) { return false; }

            // The biome must hold out to the puzzle's radius all round.
            float want = placed.Radius;
            // Only eight points on the rim are sampled, so the biome between them is not checked.
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                if (gen.GetBiome(x + Mathf.Cos(a) * want, z + Mathf.Sin(a) * want, 0.02f, false) != biome) { return false; }
            }

            foreach (var camp in Camps.All)
            {
                if (Utils.DistanceXZ(camp.Position, new Vector3(x, 0, z)) < CampNoBuild.LegacyRadiusOf(camp) + placed.Radius + 20f) { return false; }
            }
            foreach (var c in BanditCamps.All)
            {
                // Patrol camps are ignored. The strict pass asks for 10 m more room.
                if (!c.Patrol && Utils.DistanceXZ(c.Center, new Vector3(x, 0, z)) < 22f + placed.Radius + (strict ? 10f : 0)) { return false; }
            }
            foreach (var o in Cache.Values)
            {
                // Only puzzles that are Ok keep others away. Failed ones do not, and neither does
                // the one being laid out, since it is cached only after Layout returns.
                if (o.Ok && Utils.DistanceXZ(o.Anchor, new Vector3(x, 0, z)) < o.Radius + placed.Radius + 40f) { return false; }
            }

            // The ground round the anchor must be near level.
            for (int k = 0; k < 8; k++)
            {
                float a = k * Mathf.PI / 4f;
                // Eight points 5 m out must each lie within 1.6 m of the anchor's height.
                if (Mathf.Abs(Height(x + Mathf.Cos(a) * 5f, z + Mathf.Sin(a) * 5f) - g) > 1.6f) { return false; }
            }

            els = Elements(def, placed.Heading, new Vector3(x, g, z), shapes);
            for (int i = 0; i < els.Count; i++)
            {
                var element = els[i];
                // minDry applies to the anchor alone. This is the only depth check made on each
                // element.
                if (element.Ground < 28f) { return false; }   // the water is deep

                // Every corner and the centre of the footprint must be at or below the element's surface.
                if (strict)
                {
                    // Without strict, terrain may rise above a cap, as long as it stays under the
                    // 0.5 m limit at the footprint centre below.
                    foreach (var q in new[] { new Vector2(element.MinX, element.MinZ), new Vector2(element.MaxX, element.MinZ),
                                              new Vector2(element.MinX, element.MaxZ), new Vector2(element.MaxX, element.MaxZ),
                                              element.Center })
                    { if (Height(q.x, q.y) > element.Top + 0.3f) { return false; } }
                }

                // This is the first element in authored order, which need not be the start.
                if (i == 0)
                {
                    // The first element sits on the ground, neither raised nor sunk.
                    if (element.Top - element.Ground > 1f) { return false; }
                    if (element.Top - element.Ground < -0.1f) { return false; }
                }
                else
                {
                    // Ground is sampled only at the footprint centre.
                    if (element.Ground > element.Top - 0.5f) { return false; }                        // the cap is buried
                    if (element.Top - element.Ground > 15f) { return false; }                         // too far to stand up onto
                    // The first element is exempt from the camp-ground check.
                    if (OnCampGround(element)) { return false; }
                }
            }
            return true;
        }

        /// <summary>Does any part of this footprint lie on a camp's levelled ground?</summary>
        private static bool OnCampGround(PlacedElement e)
        {
            foreach (var camp in Camps.All)
            {
                var shaper = CampBuilder.Get(camp)?.Build?.Shaper;
                // A quick skip based on distance to a single corner. Any mask above 0.02 counts as
                // levelled ground.
                if (shaper == null || Utils.DistanceXZ(camp.Position, new Vector3(e.MinX, 0f, e.MinZ)) > shaper.Extent * 1.5f + 30f) { continue; }
                foreach (var p in new[] { new Vector2(e.MinX, e.MinZ), new Vector2(e.MaxX, e.MinZ), new Vector2(e.MinX, e.MaxZ), new Vector2(e.MaxX, e.MaxZ), e.Center })
                {
                    if (shaper.Mask(p.x, p.y) > 0.02f) { return true; }
                }
            }
            return false;
        }

        // ------------------------------------------------------------------ placement

        /// <summary>
        /// The element footprints for a heading and an anchor.
        /// </summary>
        public static List<PlacedElement> Elements(PuzzleDef def, int heading, Vector3 anchor, Dictionary<string, PieceShape> shapes)
        {
            var list = new List<PlacedElement>();
            foreach (var e in def.elements)
            {
                // When shapes is null, each shape is looked up afresh.
                var shape = shapes != null && shapes.TryGetValue(e.id, out var s) ? s : PieceShape.Of(e.piece);
                // An unfound piece gets a 2 m square footprint 0.2 m deep, with its top at 0.
                var min = shape.Found ? shape.MeshMin : new Vector3(-1f, -0.2f, -1f);
                var max = shape.Found ? shape.MeshMax : new Vector3( 1f,  0f,    1f);

                float yaw = e.yaw + heading;
                // A "dir" of x or z overrides the authored yaw by turning the piece's long axis
                // along that direction, but only for found shapes.
                if (!string.IsNullOrEmpty(e.dir) && shape.Found)
                {
                    // The direction turns with everything else.
                    var d = Rotate(e.dir == "x" ? 1 : 0, e.dir == "z" ? 1 : 0, heading);
                    yaw = PieceShape.YawTo(shape.LongAxis, new Vector3(d.x, 0, d.y)).eulerAngles.y;
                }
                var rot = Quaternion.Euler(0f, yaw, 0f);

                var rel = Rotate(e.x, e.z, heading);
                var xz = new Vector3(anchor.x + rel.x, 0f, anchor.z + rel.y);

                var centre = new Vector3((min.x + max.x) / 2f, 0f, (min.z + max.z) / 2f);
                // The pivot is offset so the mesh's XZ centre lands on the authored spot. A mesh
                // centred at x = 1 with yaw 0 has its pivot 1 m short of the spot.
                var pivot = xz - rot * centre;
                float top = anchor.y + e.top;
                // This puts the mesh top at anchor height plus the authored top.
                pivot.y = top - max.y;

                float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
                // This is a world-axis box around the turned corners. At yaws that are not right
                // angles it is larger than the mesh.
                for (int i = 0; i < 4; i++)
                {
                    var corner = rot * new Vector3((i & 1) == 0 ? min.x : max.x, 0f, (i & 2) == 0 ? min.z : max.z) + pivot;
                    x0 = Mathf.Min(x0, corner.x); x1 = Mathf.Max(x1, corner.x);
                    z0 = Mathf.Min(z0, corner.z); z1 = Mathf.Max(z1, corner.z);
                }

                list.Add(new PlacedElement
                {
                    Def = e, Piece = shape.Found ? shape.Name : null, Shape = shape,
                    Pivot = pivot, Yaw = yaw, Top = top,
                    MinX = x0, MaxX = x1, MinZ = z0, MaxZ = z1,
                    Ground = Height((x0 + x1) / 2f, (z0 + z1) / 2f)
                });
            }
            return list;
        }

        private static void Link(Placed p)
        {
            var def = p.Def;
            // Start, finish and every checkpoint must name an element id, or First throws.
            p.Start = p.Elements.First(e => e.Def.id == def.start);
            p.Finish = p.Elements.First(e => e.Def.id == def.finish);
            p.Checkpoints = def.checkpoints.Select(c => p.Elements.First(e => e.Def.id == c)).ToList();

            p.Stops = new List<PlacedElement> { p.Start };
            p.Stops.AddRange(p.Checkpoints);
            p.Stops.Add(p.Finish);

            // Measured from real footprint corners, this can differ from the radius used while
            // searching for a spot.
            float reach = 0f;
            foreach (var e in p.Elements)
            {
                reach = Mathf.Max(reach, Mathf.Max(
                    Utils.DistanceXZ(p.Anchor, new Vector3(e.MinX, 0, e.MinZ)),
                    Utils.DistanceXZ(p.Anchor, new Vector3(e.MaxX, 0, e.MaxZ)),
                    Utils.DistanceXZ(p.Anchor, new Vector3(e.MinX, 0, e.MaxZ)),
                    Utils.DistanceXZ(p.Anchor, new Vector3(e.MaxX, 0, e.MinZ))));
            }
            p.Radius = reach + Margin;

            if (p.Missing.Count > 0) { p.Error = "missing prefabs: " + string.Join(", ", p.Missing.ToArray()); }
        }

        // ------------------------------------------------------------------ validation

        /// <summary>
        /// Everything that would leave the route impossible, as words.
        /// </summary>
        public static List<string> Validate(Placed p)
        {
            var problems = new List<string>();
            if (p == null) { problems.Add("not placed"); return problems; }
            if (p.Error != null) { problems.Add(p.Error); }
            // With fewer than two elements there are no hops, stops or order to check.
            if (p.Elements.Count < 2) { return problems; }

            // Each element is treated as a hop from the one before it in list order.
            for (int i = 0; i + 1 < p.Elements.Count; i++)
            {
                var a = p.Elements[i];
                var b = p.Elements[i + 1];
                float gap = a.GapTo(b);
                float rise = b.Top - a.Top;
                if (!PuzzleCatalog.HopOk(gap, rise, out string why))
                {
                    problems.Add($"{a.Def.id}->{b.Def.id}: {why}");
                }
            }

            // Nothing may overlap another element.
            for (int i = 0; i < p.Elements.Count; i++)
            {
                // This starts at i + 2 because the hop check already covers neighbours.
                for (int j = i + 2; j < p.Elements.Count; j++)
                {
                    var a = p.Elements[i];
                    var b = p.Elements[j];
                    // Footprints only count as overlapping when their tops are within 3 m of each
                    // other.
                    if (a.GapTo(b) < 0.3f && Mathf.Abs(a.Top - b.Top) < 3f)
                    {
                        problems.Add($"{a.Def.id} and {b.Def.id} overlap");
                    }
                }
            }

            // A marker must be wide enough to stand on.
            foreach (var stop in p.Stops)
            {
                if (Mathf.Min(stop.MaxX - stop.MinX, stop.MaxZ - stop.MinZ) < 1.5f)
                {
                    problems.Add($"{stop.Def.id} is too small for a marker");
                }
            }
            if (p.Stops.Select(s => s.Def.id).Distinct().Count() != p.Stops.Count)
            {
                problems.Add("a stop is listed twice");
            }
            // IndexOf matches by reference. A stop listed twice gives equal indices and is flagged
            // here as well.
            var order = p.Stops.Select(s => p.Elements.IndexOf(s)).ToList();
            if (order.Zip(order.Skip(1), (x, y) => y > x).Any(ok => !ok))
            {
                problems.Add("checkpoints are not in climbing order");
            }

            // The finish must sit at least 1 m above the start.
            if (p.Finish.Top < p.Start.Top + 1f) { problems.Add("the finish is not higher than the start"); }

            foreach (var e in p.Elements.Skip(1))
            {
                // This is looser than the 0.5 m required during placement. The first element is
                // skipped, as it is in Acceptable.
                if (e.Ground > e.Top - 0.3f) { problems.Add($"{e.Def.id} is buried in the ground"); }
            }
            return problems;
        }
    }
}
