using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.World;
using ValheimMMO.World.Builds;
using Camp = ValheimMMO.World.Camps.Camp;

namespace ValheimMMO.Npcs.Traders
{
    /// <summary>
    /// Where the traders walk, and where they stand when they're not.
    ///
    /// A leg runs from the market out to the camp's gate, overland from that gate to the
    /// other camp's gate, and in from there to its market. Overland it goes round what it
    /// cannot walk on: the sea, steep ground and the wards of other camps.
    /// </summary>
    public static class TraderRoutes
    {
        /// <summary>Metres between points along a leg.</summary>
        public const float Step = 25f;
        /// <summary>How far sideways a leg may go round.</summary>
        public const float MaxDetour = 240f;
        /// <summary>How far inside the wall the way out of a camp ends.</summary>
        public const float StayInset = 10f;
        /// <summary>How far past the wall the overland part of a leg starts and ends.</summary>
        public const float GateOut = 8f;
        /// <summary>How far a leg keeps off another camp's ward, and the step it goes round by.</summary>
        public const float CampMargin = 15f;
        private static WorldGenerator _gen;
        private const float EdgeIn = 8f;
        private const float GateClear = 4.5f;
        private const float PostClear = 4.5f;
        private const float FootMargin = 1.3f;
        private const float NpcClear = 2.6f;
        private const float Apart = 3.5f;
        private const float SlotApart = 1.6f;
        private const float GuardSide = 2.3f;
        private const float GuardBack = 0.9f;

        private static readonly Dictionary<string, Leg> Legs = new Dictionary<string, Leg>();
        private static readonly Dictionary<string, Market> Markets = new Dictionary<string, Market>();

        private static void Check()
        {
            // A new world brings a new WorldGenerator instance, so both caches are emptied.
            // Otherwise legs and markets worked out on the previous world's terrain would be
            // reused.
            if (WorldGenerator.instance == _gen) return;
            _gen = WorldGenerator.instance;
            Legs.Clear();
            Markets.Clear();
        }

        public static Leg Get(string from, string to, string trader)
        {
            Check();
            // With no world yet, nothing is built or cached.
            if (_gen == null) return null;

            // The key holds the trader and the direction, so A>B and B>A are separate legs.
            var key = trader + "|" + from + ">" + to;
            if (Legs.TryGetValue(key, out var leg)) return leg;

            var a = Camps.Get(from);
            var b = Camps.Get(to);
            if (a == null || b == null) return null;

            leg = Build(a, b, trader, out var final);
            // A leg is kept only when both end markets were kept. If either camp still waited on
            // its build, the way out ran from the gate fallback, so the leg is rebuilt on a later
            // call.
            if (final) Legs[key] = leg;
            Plugin.Log.LogInfo($"Traders: road {trader} {from} > {to}: {leg.Length:0} m ({leg.RoadLength:0} m of road), {leg.Points.Count} points, {leg.SeaPoints} at sea");
            return leg;
        }

        /// <summary>
        /// Where a trader stands in a camp: the plan's market spot for it, otherwise one worked
        /// out round the plaza from the build, otherwise just inside the gate.
        /// </summary>
        public static Market MarketOf(string campId, string trader)
        {
            Check();
            // An unknown trader id gives FindIndex -1, which becomes 0, so it shares trader 0's
            // spot.
            var who = Mathf.Max(0, TraderData.Data.traders.FindIndex(t => t.id == trader));
            var key = campId + "|" + who;
            if (Markets.TryGetValue(key, out var market)) return market;

            var camp = Camps.Get(campId);
            if (camp == null) return null;

            var plan = CampBuilder.Plan(campId);
            var planned = true;
            if (plan?.traders != null && plan.traders.Count > 0)
            {
                // When there are more traders than spots, they wrap round and share. With 3 spots,
                // trader 4 gets spot 1.
                var spot = plan.traders[who % plan.traders.Count];
                // The site is asked for first, as below, so the spots stand on the ground the build
                // shaped rather than the plain heightmap. Without a build the spot is not kept.
                planned = BuildOf(camp)?.Shaper != null;
                market = new Market
                {
                    Camp = campId,
                    Planned = true,
                    Def = spot,
                    Facing = spot.facing,
                    Pos = CampGround(camp, camp.Position + new Vector3(spot.x, 0f, spot.z)),
                };
                if (spot.guards != null)
                    foreach (var g in spot.guards)
                        if (g != null && g.Length >= 2)
                            market.Guards.Add(CampGround(camp, camp.Position + new Vector3(g[0], 0f, g[1])));
            }
            else
            {
                var sb = BuildOf(camp);
                market = plan != null && sb != null ? Computed(camp, plan, sb, who) : null;
                // This is false only when a plan exists but no build does. Such a spot is left out
                // of the cache. With no plan at all, the gate spot is final and is kept.
                planned = sb != null || plan == null;
                if (market == null)
                {
                    // The build has not run, so they stand at the gate. This spot is not kept
                    // while a plan waits to be built, so the next call after the build
                    // recomputes it.
                    market = new Market { Camp = campId, Pos = Ground(Gate(camp, camp.Position + Vector3.forward, -10f)) };
                }
            }
            // Fallback guards are added only when no valid guard pair came from the plan. Entries
            // with fewer than two numbers are skipped above.
            if (market.Guards.Count == 0) Flank(market);
            if (planned) Markets[key] = market;
            return market;
        }

        /// <summary>
        /// The way a trader walks from the market out to the gate facing <paramref name="toward"/>.
        /// Where the build wrote a line to that gate (TraderSpotDef.paths) it is followed;
        /// otherwise the way runs down the street that reaches the gate.
        /// </summary>
        public static List<Vector3> WayOut(string campId, string trader, Vector3 toward)
        {
            var camp = Camps.Get(campId);
            var market = MarketOf(campId, trader);
            var way = new List<Vector3>();
            if (camp == null || market == null) return way;

            var plan = CampBuilder.Plan(campId);
            var angle = GateAngle(camp, plan, toward, out var wall);
            // This point lies StayInset metres inside the wall, on the chosen gate's bearing.
            var gate = Ground(camp.Position + TownBuilder.Compass(angle) * (wall - StayInset));

            // The paths keys are the gate angle rounded to whole degrees as text, so 89.6 looks up
            // "90".
            var dir = Mathf.RoundToInt(angle).ToString();
            if (market.Def?.paths != null && market.Def.paths.TryGetValue(dir, out var line) && line != null && line.Count >= 2)
            {
                foreach (var p in line) if (p != null && p.Length >= 2) way.Add(CampGround(camp, camp.Position + new Vector3(p[0], 0f, p[1])));
                // The first point is replaced with the market itself, so the way starts exactly
                // where the trader stands.
                way[0] = market.Pos;
                // The inset gate point is added only if the line ends more than 0.6 m short of it.
                if (Utils.DistanceXZ(way[way.Count - 1], gate) > 0.6f) way.Add(gate);
                return way;
            }

            // No line was written for this gate: run down the nearest street instead.
            way.Add(market.Pos);
            way.AddRange(StreetWay(camp, plan, market.Pos, gate));
            way.Add(gate);
            return way;
        }

        /// <summary>
        /// Where a trader waits in a camp: just inside the gate toward the camp it goes to next.
        /// </summary>
        public static Vector3 StaySpot(string campId, string towardCamp)
        {
            Check();
            var camp = Camps.Get(campId);
            var other = Camps.Get(towardCamp);
            if (camp == null) return Vector3.zero;
            // When the other camp is unknown, this aims at a point 1 m along +z, so it takes the
            // gate nearest bearing 0. The spot is 10 m inside the wall.
            return Ground(Gate(camp, other != null ? other.Position : camp.Position + Vector3.forward, -10f));
        }

        /// <summary>
        /// The angle of the plan's gate nearest the bearing toward <paramref name="toward"/>, or
        /// that bearing where the plan has no gates. <paramref name="radius"/> is the wall's.
        /// </summary>
        private static float GateAngle(Camp camp, TownPlan plan, Vector3 toward, out float radius)
        {
            // With no palisade, the wall is taken as 5 m inside the ward.
            radius = plan?.palisade != null ? plan.palisade.radius : Camps.WardRadiusOf(camp) - 5f;
            var d = toward - camp.Position;
            // The bearing is in degrees, measured from +z toward +x.
            var bearing = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            if (plan?.palisade?.gates == null || plan.palisade.gates.Count == 0) return bearing;
            // DeltaAngle wraps, so a gate at 350 is 15° from a bearing of 5, not 345°. On a tie
            // the earlier gate in the list wins.
            return plan.palisade.gates.OrderBy(g => Mathf.Abs(Mathf.DeltaAngle(g, bearing))).First();
        }

        private static Vector3 Gate(Camp camp, Vector3 toward, float beyond)
        {
            float radius;
            var angle = GateAngle(camp, CampBuilder.Plan(camp.Id), toward, out radius);
            return camp.Position + TownBuilder.Compass(angle) * (radius + beyond);
        }

        private static Vector3 Ground(Vector3 p)
        {
            p.y = _gen != null ? _gen.GetHeight(p.x, p.z) : p.y;
            return p;
        }

        /// <summary>
        /// A built camp's own ground: its terrain mound and its flattened plaza, not the
        /// surrounding heightmap.
        /// </summary>
        private static Vector3 CampGround(Camp camp, Vector3 p)
        {
            // Passing false means working out a height never asks for a site, so it never starts a
            // build.
            var shaper = BuildOf(camp, false)?.Shaper;
            if (shaper != null)
            {
                p.y = shaper.Height(p.x, p.z);
                return p;
            }
            return Ground(p);
        }

        /// <summary>
        /// The camp's own build, when there is one. With <paramref name="expand"/> a planned
        /// camp that has no site yet is asked for one.
        /// </summary>
        private static CampBuild BuildOf(Camp camp, bool expand = true)
        {
            var s = CampBuilder.AllSites.FirstOrDefault(q => q.Camp != null && q.Camp.Id == camp.Id);
            if (s == null && expand && ZNetScene.instance != null && CampBuilder.HasPlan(camp.Id)) s = CampBuilder.Get(camp);
            return s?.Build;
        }

        /// <summary>
        /// A trader's market where the plan has no market spots: tried on rings round the
        /// plaza and along both sides of the streets, facing the plaza, refusing any spot that
        /// is not clear for the trader and both guards. Every trader gets a distinct one.
        ///</summary>
        private static Market Computed(Camp camp, TownPlan plan, CampBuild cb, int index)
        {
            var centre = camp.Position + (plan.plaza != null ? new Vector3(plan.plaza.x, 0f, plan.plaza.z) : Vector3.zero);
            var plazaRadius = plan.plaza?.radius ?? 4f;
            var ring = plan.palisade?.radius ?? plan.radius;

            var candidates = new List<Vector3>();
            // For example, with plaza radius 4 the rings run from 3 m to 10 m: 8 rings of 36
            // bearings, 288 candidates.
            for (var r = plazaRadius * 0.75f; r <= plazaRadius + 6f; r += 1f)
                for (int a = 0; a < 360; a += 10)
                    candidates.Add(centre + TownBuilder.Compass(a) * r);
            foreach (var street in plan.streets)
                for (var i = 0; street.points != null && i + 1 < street.points.Count; i++)
                {
                    var a = camp.Position + new Vector3(street.points[i][0], 0f, street.points[i][1]);
                    var b = camp.Position + new Vector3(street.points[i + 1][0], 0f, street.points[i + 1][1]);
                    var along = b - a;
                    if (along.magnitude < 0.1f) continue;
                    var side = new Vector3(along.z, 0f, -along.x).normalized;
                    for (var s = 0f; s <= along.magnitude; s += 2f)
                        foreach (var h in new[] { 1f, -1f })
                            candidates.Add(a + along / along.magnitude * s + side * h * (street.width * 0.5f + 1.2f));
                }
            // Candidates nearest the 0.75 × plaza-radius ring come first, so the inner ring is
            // tried before rings further out and before street-side spots.
            candidates = candidates.OrderBy(c => Mathf.Abs(Utils.DistanceXZ(c, centre) - plazaRadius * 0.75f)).ToList();

            var taken = new List<Vector3>();
            var markets = new List<Market>();
            foreach (var c in candidates)
            {
                if (!Free(c, camp.Position, ring, plan, cb, centre, plazaRadius, true))
                    continue;
                // Slots keep 1.6 m from every trader and guard spot already taken, and traders
                // keep 3.5 m from each other.
                if (taken.Any(t => Utils.DistanceXZ(t, c) < SlotApart)) continue;
                if (markets.Any(m => Utils.DistanceXZ(m.Pos, c) < Apart))
                    continue;

                var towardPlaza = centre - c;
                // The trader faces the plaza centre. Within 1 m of it, the facing falls back to 0.
                var face = towardPlaza.sqrMagnitude > 1f ? Mathf.Atan2(towardPlaza.x, towardPlaza.z) * Mathf.Rad2Deg : 0f;
                // Turned a little further each time until both guards have clear ground.
                foreach (var spin in new[] { 0f, 20f, -20f, 40f, -40f, 60f, -60f, 90f, -90f })
                {
                    var market = new Market { Camp = camp.Id, Pos = CampGround(camp, c), Facing = Mathf.Repeat(face + spin, 360f) };
                    Flank(market);
                    if (market.Guards.All(g => Free(g, camp.Position, ring, plan, cb, centre, plazaRadius, false) && taken.All(t => Utils.DistanceXZ(t, g) >= SlotApart)))
                    {
                        // Guards are set onto the camp ground only once accepted. Until then,
                        // Flank leaves them at the market's height.
                        for (var i = 0; i < market.Guards.Count; i++) market.Guards[i] = CampGround(camp, market.Guards[i]);
                        markets.Add(market);
                        taken.Add(c);
                        taken.AddRange(market.Guards);
                        break;
                    }
                }
                // The search stops once index + 1 markets are found. Trader n gets the n-th spot
                // in the same search order, so lower-numbered traders' spots repeat and never
                // collide with it.
                if (markets.Count > index) break;
            }
            if (markets.Count == 0) return null;

            // When fewer spots were found than the index needs, traders wrap round and share them.
            var chosen = markets[index % markets.Count];
            Plugin.Log.LogInfo($"Traders: {camp.Id} has no market spots in its plan; trader {index} stands at {chosen.Pos - camp.Position} (worked out)");
            return chosen;
        }

        /// <summary>
        /// Whether a spot is clear: inside the wall, off the middle of the plaza, the build's
        /// footprints, the streets, other NPC spots and solid boxes. A guard's spot
        /// (<paramref name="trader"/> false) may stand a little closer to things.
        /// </summary>
        private static bool Free(Vector3 p, Vector3 o, float ring, TownPlan plan, CampBuild cb, Vector3 centre, float plazaRadius, bool trader)
        {
            // Guards get 0.5 m of slack. They may stand 7 m inside the ring instead of 8, 4 m from
            // posts instead of 4.5, and 2.1 m from NPC spots instead of 2.6.
            var pad = trader ? 0f : 0.5f;
            if (Utils.DistanceXZ(p, o) > ring - 8f + (trader ? 0f : 1f)) return false; // the guards' ward
            // The inner half of the plaza is always kept clear.
            if (Utils.DistanceXZ(p, centre) < plazaRadius * 0.5f) return false;
            foreach (var f in cb.Footprints)
                if (f.Type == "post" ? Utils.DistanceXZ(f.Center, p) < PostClear - pad
                    : f.Type == "gate" ? f.Contains(p, GateClear - pad) : f.Type == "tower" ? f.Contains(p, 2.5f - pad) : f.Contains(p, FootMargin - pad * 0.4f)) return false;
            foreach (var street in plan.streets)
                for (var i = 0; street.points != null && i + 1 < street.points.Count; i++)
                {
                    var a = o + new Vector3(street.points[i][0], 0f, street.points[i][1]);
                    var b = o + new Vector3(street.points[i + 1][0], 0f, street.points[i + 1][1]);
                    // A spot must be at least 0.4 m beyond the street's half width.
                    if (SegDist(p, a, b) < street.width * 0.5f + 0.4f) return false;
                }
            foreach (var sp in cb.Spots)
                if (Utils.DistanceXZ(sp.Pos, p) < NpcClear - pad) return false;
            // The comparison with true makes a camp with no active solids count as clear.
            if (CampSolids.Active(cb.CampId)?.Any(b => b.Contains(p, -0.8f)) == true) return false;
            return true;
        }

        private static void Flank(Market m)
        {
            m.Guards.Clear();
            var fwd = m.FacingDir;
            var side = new Vector3(fwd.z, 0f, -fwd.x);
            foreach (var s in new[] { 1f, -1f }) m.Guards.Add(m.Pos + side * s * 2.3f - fwd * 0.9f);
        }

        /// <summary>
        /// The way from the market out to the gate, down the street that gate opens onto.
        /// </summary>
        private static List<Vector3> StreetWay(Camp camp, TownPlan plan, Vector3 from, Vector3 street)
        {
            var way = new List<Vector3>();
            if (plan?.streets == null) return way;

            var centre = camp.Position;
            StreetDef onto = null;
            var distance = float.MaxValue;
            foreach (var s in plan.streets)
                for (var i = 0; s.points != null && i + 1 < s.points.Count; i++)
                {
                    var d = SegDist(street, centre + new Vector3(s.points[i][0], 0f, s.points[i][1]), centre + new Vector3(s.points[i + 1][0], 0f, s.points[i + 1][1]));
                    if (d < distance) { distance = d; onto = s; }
                }
            // When no street comes within 6 m of the gate, the way is left empty and the trader
            // walks straight from the market to the gate.
            if (onto == null || distance > 6f) return way;

            var points = onto.points.Select(p => centre + new Vector3(p[0], 0f, p[1])).ToList();
            // Outer end first, so walking down the indices goes out toward the gate.
            if (Utils.DistanceXZ(points[0], centre) < Utils.DistanceXZ(points[points.Count - 1], centre)) points.Reverse();
            var gateR = Utils.DistanceXZ(street, centre);
            // Only the part of the street inside the gate.
            var run = points.Where(q => Utils.DistanceXZ(q, centre) < gateR - 0.5f).ToList();
            // From the point nearest where they are now.
            var near = run.Count == 0 ? -1 : run.IndexOf(run.OrderBy(q => Utils.DistanceXZ(q, from)).First());
            // This walks from the point nearest the trader down to index 0, the outer end. When
            // run is empty, near is -1 and nothing is added.
            for (var i = near; i >= 0; i--) way.Add(CampGround(camp, run[i]));
            return way;
        }

        private static float SegDist(Vector3 p, Vector3 a, Vector3 b)
        {
            var p2 = new Vector2(p.x, p.z);
            var a2 = new Vector2(a.x, a.z);
            var ab = new Vector2(b.x, b.z) - a2;
            // For a segment of near-zero length, this is the distance to its first point.
            var t = ab.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(p2 - a2, ab) / ab.sqrMagnitude);
            return (p2 - (a2 + ab * t)).magnitude;
        }

        private static float WaterLevel => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        private static bool Walkable(float x, float z, Camp a, Camp b)
        {
            var h = _gen.GetHeight(x, z);
            // Ground must stand 0.6 m above water level. The 30 is used only when there is no
            // ZoneSystem.
            if (h < WaterLevel + 0.6f) return false; // sea
            var b0 = _gen.GetBiome(x, z, 0.02f, false);
            if (b0 == Heightmap.Biome.Ocean || b0 == Heightmap.Biome.AshLands || b0 == Heightmap.Biome.DeepNorth) return false;
            // Too steep: the ground 4 m away in any direction is too far above or below.
            for (var k = 0; k < 4; k++)
            {
                float bb = k * Mathf.PI / 2f;
                // This samples 4 m away at 0, 90, 180 and 270 degrees. A rise of more than 2.6 m
                // over 4 m, about 33°, counts as too steep.
                if (Mathf.Abs(_gen.GetHeight(x + Mathf.Cos(bb) * 4f, z + Mathf.Sin(bb) * 4f) - h) > 2.6f) return false;
            }
            // Not through another camp's ward.
            foreach (var other in Camps.All)
                if (other != a && other != b && Utils.DistanceXZ(other.Position, new Vector3(x, 0f, z)) < Camps.WardRadiusOf(other) + 15f) return false;
            return true;
        }

        private static Leg Build(Camp a, Camp b, string trader, out bool final)
        {
            var leg = new Leg { From = a.Id, To = b.Id, Trader = trader };

            var fromPath = WayOut(a.Id, trader, b.Position);
            var toPath = WayOut(b.Id, trader, a.Position);
            var tId = Mathf.Max(0, TraderData.Data.traders.FindIndex(t => t.id == trader));
            // This is tested after both WayOut calls, because they are what fill Markets for the
            // two camps.
            final = Markets.ContainsKey(a.Id + "|" + tId) && Markets.ContainsKey(b.Id + "|" + tId);

            foreach (var p in fromPath) Add(leg, p, false);
            // RoadStart is the length covered by the way out, so the road part begins at the gate
            // inside the first camp.
            leg.RoadStart = leg.Length;

            var start = Gate(a, b.Position, GateOut);
            var end = Gate(b, a.Position, GateOut);
            Add(leg, Ground(start), false);

            var delta = end - start;
            delta.y = 0f;
            var span = delta.magnitude;
            // This is the unit perpendicular to the overland line. With no span to speak of, it
            // falls back to +x.
            var side = span > 0.1f ? new Vector3(delta.z, 0f, -delta.x) / span : Vector3.right;
            // There is at least one segment. A 110 m span gives n = 5, so the loop adds 4 inner
            // points 22 m apart. The start and end are added outside the loop.
            var n = Mathf.Max(1, Mathf.CeilToInt(span / Step));
            var last = 0f;

            for (var i = 1; i < n; i++)
            {
                var p = Vector3.Lerp(start, end, i / (float)n);
                var on = false;
                // The offset that worked last time is tried first, so a detour stays on one side
                // instead of zigzagging about the straight line.
                foreach (var off in Offsets(last))
                {
                    var q = p + side * off;
                    if (Walkable(q.x, q.z, a, b))
                    {
                        p = q;
                        last = off;
                        on = true;
                        break;
                    }
                }
                // If nothing within MaxDetour either side is walkable, the point stays on the
                // straight line and is flagged as sea.
                Add(leg, Ground(p), !on); // nowhere walkable: at sea
            }

            Add(leg, Ground(end), false);

            for (var i = toPath.Count - 1; i >= 0; i--)
            {
                Add(leg, toPath[i], false);
                // RoadEnd falls at the first point of the way in, the spot inside the second
                // camp's gate.
                if (i == toPath.Count - 1) leg.RoadEnd = leg.Length;
            }
            // With no way in, the road runs to the very end of the leg.
            if (toPath.Count == 0) leg.RoadEnd = leg.Length;
            leg.SeaPoints = leg.Sea.Count(s => s);
            return leg;
        }

        private static IEnumerable<float> Offsets(float last)
        {
            yield return last;
            if (last != 0f) yield return 0f;
            // For example, with last = 30 this yields 30, 0, 15, -15, 30, -30 … up to ±240. A
            // negative last tries the negative side first at each size.
            for (var mag = 15f; mag <= MaxDetour; mag += 15f)
            {
                var first = last >= 0f ? +mag : -mag;
                yield return first;
                yield return -first;
            }
        }

        private static void Add(Leg leg, Vector3 p, bool sea)
        {
            // At is the running distance over ground in XZ only. Height changes do not add to it.
            var at = leg.Points.Count == 0 ? 0f : leg.At[leg.At.Count - 1] + Utils.DistanceXZ(leg.Points[leg.Points.Count - 1], p);
            leg.Points.Add(p);
            leg.Sea.Add(sea);
            leg.At.Add(at);
            leg.Length = at;
        }

        public static Zones.Zone ZoneAt(Vector3 p)
        {
            // The first zone is used when there is no world or the biome maps to no zone.
            if (_gen == null) return Zones.All[0];
            return Zones.ForBiome(_gen.GetBiome(p.x, p.z, 0.02f, false)) ?? Zones.All[0];
        }

        /// <summary>
        /// Where this camp's wall, gates and guard posts are, taken from its plan.
        /// </summary>
        public static object CampGeometry(string campId)
        {
            var camp = Camps.Get(campId);
            var plan = camp != null ? CampBuilder.Plan(campId) : null;
            if (plan == null) return null;

            var center = camp.Position;
            var ring = plan.palisade?.radius ?? plan.radius;
            var posts = Gates.GuardPosts(plan, CampBuilder.ThemeName(campId), GuardServer.GuardsOf(camp))
                ?? new List<Vector3>();
            return new
            {
                id = campId,
                x = center.x,
                z = center.z,
                ring = ring,
                markets = plan.traders?.Count ?? 0,
                gates = (plan.palisade?.gates ?? new List<float>()).Select(g =>
                {
                    // Gates are placed on the wall ring itself. Posts are given relative to the
                    // centre and are moved to world position here.
                    var p = center + TownBuilder.Compass(g) * ring;
                    return new[] { Round(p.x), Round(p.z) };
                }).ToArray(),
                gateWidth = plan.palisade?.gateWidth ?? 0f,
                posts = posts.Select(p => new[] { Round(center.x + p.x), Round(center.z + p.z) }).ToArray(),
            };
        }

        /// <summary>To two decimal places.</summary>
        private static float Round(float v) => Mathf.Round(v * 100f) / 100f;

        /// <summary>One trader's way from one camp's market to another's.</summary>
        public sealed class Leg
        {
            public string From;
            public string To;
            public string Trader;
            public float Length;
            public int SeaPoints;
            /// <summary>Distance along the leg where the way out of the first camp ends.</summary>
            public float RoadStart;
            /// <summary>Distance along the leg where the way into the second camp begins.</summary>
            public float RoadEnd;
            public readonly List<Vector3> Points = new List<Vector3>();
            public readonly List<bool> Sea = new List<bool>();
            public readonly List<float> At = new List<float>();

            public float RoadLength => Mathf.Max(0f, RoadEnd - RoadStart);

            public Vector3 PointAt(float d) => PointAt(d, out _);

            public Vector3 PointAt(float d, out bool sea)
            {
                sea = false;
                if (Points.Count == 0) return Vector3.zero;
                if (d <= 0f)
                {
                    sea = Sea[0];
                    return Points[0];
                }
                for (var i = 1; i < Points.Count; i++)
                {
                    if (d > At[i]) continue;
                    // The Max guard keeps two points at the same distance from dividing by zero.
                    // The sea flag comes from whichever end is nearer.
                    var t = (d - At[i - 1]) / Mathf.Max(0.01f, At[i] - At[i - 1]);
                    sea = t < 0.5f ? Sea[i - 1] : Sea[i];
                    return Vector3.Lerp(Points[i - 1], Points[i], t);
                }
                sea = Sea[Sea.Count - 1];
                return Points[Points.Count - 1];
            }

            public int SegmentsBy(float progress, float each) =>
                Mathf.FloorToInt((Mathf.Clamp(progress, RoadStart, RoadEnd) - RoadStart) / Mathf.Max(1f, each));

            /// <summary>
            /// This is the inverse of SegmentsBy: segment 3 with each 25 ends at RoadStart + 75.
            /// </summary>
            public float SegmentEnd(int segment, float each) => RoadStart + segment * each;
        }

        /// <summary>Where a trader stands in a camp, which way it faces, and where its guards stand.</summary>
        public sealed class Market
        {
            public string Camp;
            public Vector3 Pos;
            public float Facing;
            public bool Planned;
            public TraderSpotDef Def;
            public readonly List<Vector3> Guards = new List<Vector3>();

            public Vector3 FacingDir => TownBuilder.Compass(Facing);
        }
    }
}
