/*
 * Expand turns a town plan into a CampBuild in one pass. It first shapes and paints the squares
 * and streets. It then lays a Footprint for every building, gate, gate tower, guard post and wall
 * tower, and the shared TerrainShaper levels the ground under each. Only after all ground work
 * does a single BuildKit draw the pieces. The kit carries the current theme, group, key and
 * not-key as mutable state, so stages set them before drawing and reset them after. Stone themes
 * get a coursed curtain wall with keeps; other themes get a timber palisade and an optional stake
 * ring, both broken at the gates. Along samples street polylines at a fixed spacing, and paint,
 * lamps and decks are placed from those samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.World.Roads;

namespace ValheimMMO.World.Builds
{
    /// <summary>
    /// Expands a town plan into a ready build: every structure's pieces in
    /// world space, the streets beneath them, the wall and gates, the lamps,
    /// props and the places where people stand.
    /// </summary>
    public static class TownBuilder
    {
        /// <summary>
        /// The steps run in a fixed order: ground shaping and footprints first, drawing afterwards.
        /// The drawing loop relies on the building footprints sitting at the start of
        /// build.Footprints, in the same order as plan.buildings.
        /// </summary>
        public static CampBuild Expand(TownPlan plan, string campId, Vector3 origin,
            string themeName, string bossKey)
        {
            // Resolves a plan key. Null or empty gives null; otherwise every "$boss" is replaced
            // by bossKey, or by the fixed fallback key when bossKey is null.
            string Key(string key) => string.IsNullOrEmpty(key)
                ? null : key.Replace("$boss", bossKey ?? "defeated_fader");
            // An explicit theme name wins over the plan's own theme.
            Theme theme = Theme.Get(themeName ?? plan.theme);
            var build = new CampBuild
            {
                CampId = campId, PlanId = plan.id, Theme = theme.Name, Origin = origin,
                Radius = plan.radius, ClearRadius = plan.clearRadius, KeepRadius = plan.keepRadius
            };
            // One shaper collects every square, street, plot and rectangle for the whole camp. It
            // is stored on the build, and every later step reads ground heights from it.
            var shaper = build.Shaper = new TerrainShaper(origin, plan.radius, plan.keepRadius);

            // Squares and streets first.
            if (plan.plaza != null)
            {
                var centre = origin + new Vector3(plan.plaza.x, 0f, plan.plaza.z);
                // Square paint is ranked 3900, between plot paint at 3000 and street paint at
                // 4000; plaza and extra squares are treated alike.
                shaper.AddSquare(centre, plan.plaza.radius, 4f);
                TerrainShaper.Paint(build.Terrain, centre, plan.plaza.radius,
                    plan.plaza.paint ?? theme.StreetPaint, 3900);
            }
            foreach (var square in plan.squares)
            {
                var centre = origin + new Vector3(square.x, 0f, square.z);
                shaper.AddSquare(centre, square.radius, 4f);
                TerrainShaper.Paint(build.Terrain, centre, square.radius,
                    square.paint ?? theme.StreetPaint, 3900);
            }
            foreach (var st in plan.streets)
            {
                // A street with fewer than two points has no length, so it gets no shaping or
                // paint here; Along also returns nothing for it, so it gets no lamps or deck
                // either.
                if (st.points == null || st.points.Count < 2) continue;
                shaper.AddStreet(st.points.Select(
                    q => origin + new Vector3(q[0], 0f, q[1])).ToList(), st.width);
                string paint = st.paint ?? theme.StreetPaint;
                // Wide paved streets get a dirt verge: discs reaching 1.4 past the half width
                // every 3.5 units, at order 3500. The street paint only reaches 0.3 past the half
                // width. Example: width 4 gives a verge radius of 3.4 and a street radius of 2.3.
                if (paint == "paved" && st.width >= 2.5f)
                {
                    foreach (var offset in Along(st, origin, 3.5f))
                    {
                        TerrainShaper.Paint(build.Terrain, offset,
                            st.width * 0.5f + 1.4f, "dirt", 3500);
                        build.Terrain[build.Terrain.Count - 1].Order = 3500;
                    }
                }
                foreach (var offset in Along(st, origin, 2f))
                    TerrainShaper.Paint(build.Terrain, offset, st.width * 0.5f + 0.3f, paint, 4000);
            }

            // Tracks building ids already placed. A later definition with the same id is set on
            // the first one's level instead of levelling its own plot.
            var placed = new Dictionary<string, Footprint>();
            foreach (var def in plan.buildings)
            {
                Vector3 pos = origin + new Vector3(def.x, 0f, def.z);
                // A face point (x, z) turns the building toward that spot; without one, the plan's
                // yaw is used.
                float heading = def.face != null && def.face.Length >= 2
                    ? PieceShape.Heading(new Vector3(def.face[0] - def.x, 0f, def.face[1] - def.z))
                    : def.yaw;
                Buildings.Extents(def, out float halfW, out float wallH, out float halfD);
                // The plot is centred half a half-depth in front of the position along the
                // heading. Its half-depth is the wall height plus half the half-depth, so taller
                // buildings level a deeper plot. Example: halfD 4 and wallH 3 give frontShift 2
                // and level 5.
                float frontShift = halfD * 0.5f;
                Vector3 moved = pos + Quaternion.Euler(0f, heading, 0f)
                    * new Vector3(0f, 0f, frontShift);
                float level = wallH + halfD * 0.5f;
                Footprint previous = def.id != null && placed.TryGetValue(def.id, out Footprint found)
                    ? found : null;
                // A repeated id reuses the stored level; otherwise the shaper levels the shifted
                // plot and returns its height.
                float fixedAt = previous != null
                    ? previous.Level
                    : shaper.PlotLevel(moved, heading, halfW, level);

                // This is the distance from the plot centre to its corner, plus 0.5; the paint
                // disc below uses reach - 0.5, but never less than 1. Example: halfW 3 and level 4
                // give reach 5.5 and a paint radius of 5.
                float reach = Mathf.Sqrt(halfW * halfW + level * level) + 0.5f;
                // Center keeps the unshifted position at the fixed level, and FrontShift records
                // the offset. A building without an id gets one made from its type and its rounded
                // x and z.
                var footprint = new Footprint
                {
                    Id = def.id ?? $"{def.type}@{def.x:0},{def.z:0}",
                    Type = def.type,
                    Center = new Vector3(pos.x, fixedAt, pos.z),
                    Yaw = heading, HalfWidth = halfW, HalfDepth = level,
                    FrontShift = frontShift, Floor = Buildings.FloorTop(def), Level = fixedAt,
                    Key = Key(def.key), NotKey = Key(def.notKey)
                };
                // A footprint is added for every definition, duplicates included, so footprint n
                // belongs to building n. The drawing loop below depends on this and on buildings
                // being added before any gate or tower.
                build.Footprints.Add(footprint);
                shaper.AddRect(footprint);
                // A duplicate still adds its rectangle to the shaper. It skips the id record, plot
                // paint and grass clearing, which the first definition already did.
                if (previous != null) continue;

                if (def.id != null) placed[def.id] = footprint;
                TerrainShaper.Paint(build.Terrain, moved, Mathf.Max(1f, reach - 0.5f),
                    theme.PlotPaint, 3000);
                TerrainShaper.ClearGrass(build.Terrain, moved, heading, halfW, level, 3000);
            }

            var gates = new List<Footprint>();
            PalisadeDef pal = plan.palisade;
            if (pal != null)
                foreach (float angle in pal.gates)
                {
                    // tangent is outward turned a quarter turn in the ground plane, so it runs
                    // along the wall across the gate.
                    Vector3 outward = Compass(angle);
                    Vector3 tangent = new Vector3(outward.z, 0f, -outward.x);
                    Vector3 gate = origin + outward * pal.radius;
                    float padRadius = Gates.PadRadius(theme, pal);
                    // The gate pad is levelled over the opening plus 1 each side, 2 deep. It is
                    // then flattened as a round plot of the theme's pad radius.
                    float level = shaper.PlotLevel(gate, angle, pal.gateWidth * 0.5f + 1f, 2f);
                    shaper.AddPlot(gate, level, padRadius, 4f);
                    TerrainShaper.Paint(build.Terrain, gate, padRadius + 0.3f, theme.StreetPaint, 3000);

                    float halfRun = pal.gateWidth * 0.5f;
                    // Stone gates keep a fixed half-depth (4 for capital themes, 2.6 otherwise)
                    // and half the gate width. Timber gates are sized from the measured frame plus
                    // a margin.
                    float halfDepth = theme.Name.StartsWith("capital") ? 4f : 2.6f;
                    if (!theme.Stone)
                    {
                        Gates.Frame frame = Gates.Measure(theme, pal);
                        halfRun = frame.Outer + 0.6f;
                        halfDepth = frame.Depth + 0.3f;
                    }
                    var footprint = new Footprint
                    {
                        Id = $"gate{angle:0}", Type = "gate", Center = new Vector3(gate.x, level, gate.z),
                        Yaw = angle, HalfWidth = halfRun, HalfDepth = halfDepth, Level = level
                    };
                    // Gate footprints are also kept in a separate list for the wall builders.
                    // Unlike towers, they are not passed to AddRect; only the round pad above
                    // shapes their ground.
                    gates.Add(footprint);
                    build.Footprints.Add(footprint);

                    foreach (int side in new[] { -1, 1 })
                    {
                        // Tower footprints are turned 180 degrees from the gate. The wall builders
                        // later recompute the same spot and PlotLevel to draw them. The tower key
                        // is set only for timber themes.
                        Vector3 spot = GateTower(gate, outward, tangent, side, pal, theme);
                        float tlevel = shaper.PlotLevel(spot, angle, 2f, 2f);
                        TerrainShaper.Paint(build.Terrain, spot, 3f, theme.PlotPaint, 3000);
                        var tower = new Footprint
                        {
                            Id = $"gate{angle:0}_tower{(side < 0 ? "L" : "R")}", Type = "tower",
                            Center = new Vector3(spot.x, tlevel, spot.z), Yaw = angle + 180f,
                            HalfWidth = 2f, HalfDepth = 2f, Level = tlevel,
                            Key = theme.Stone ? null : Key(pal.towersKey)
                        };
                        build.Footprints.Add(tower);
                        shaper.AddRect(tower);
                    }
                }

            // A walled settlement that is not a bandit camp has guard posts.
            if (pal != null && pal.gates.Count > 0 && !Gates.IsBandit(theme))
            {
                // Guard posts come from Gates.GuardPosts as offsets from the origin. Each gets a
                // small levelled plot and a footprint, but nothing is drawn for it here.
                List<Vector3> places = Gates.GuardPosts(plan, theme.Name, 7);
                for (int n = 0; n < places.Count; n++)
                {
                    Vector3 pos = origin + places[n];
                    float level = shaper.PlotLevel(pos, 0f, 1f, 1f);
                    shaper.AddPlot(pos, level, 1.5f, 3f);
                    build.Footprints.Add(new Footprint
                    {
                        Id = $"guard_post{n}", Type = "post",
                        Center = new Vector3(pos.x, level, pos.z), HalfWidth = 0.75f,
                        HalfDepth = 0.75f, Level = level
                    });
                }
            }
            var towers = new List<Footprint>();
            // Stone walls get a keep every towerEvery degrees, starting half a step past 0, and
            // any within 10 degrees of a gate is dropped. Example: towerEvery 45 tries 22.5, 67.5
            // and so on up to 337.5.
            if (pal != null && theme.Stone && pal.towerEvery > 1f)
                for (float angle = pal.towerEvery * 0.5f; angle < 360f; angle += pal.towerEvery)
                {
                    if (pal.gates.Any(g => Mathf.Abs(Mathf.DeltaAngle(angle, g)) < 10f))
                        continue;
                    Vector3 pos = origin + Compass(angle) * pal.radius;
                    float level = shaper.PlotLevel(pos, angle, 2f, 2f);
                    TerrainShaper.Paint(build.Terrain, pos, 3f, theme.PlotPaint, 3000);
                    var tower = new Footprint
                    {
                        Id = $"wall_tower{angle:0}", Type = "tower",
                        Center = new Vector3(pos.x, level, pos.z), Yaw = angle,
                        HalfWidth = 2f, HalfDepth = 2f, Level = level
                    };
                    towers.Add(tower);
                    build.Footprints.Add(tower);
                    shaper.AddRect(tower);
                }

            // UsableStations is off for bandit and trader camp ids.
            var kit = new BuildKit { T = theme,
                UsableStations = !CampBuilder.IsBandit(campId)
                              && !CampBuilder.IsTraderCamp(campId) };
            // Buildings are drawn only now, after all ground work, each inside its footprint's
            // frame through Push and Pop.
            for (int n = 0; n < plan.buildings.Count; n++)
            {
                BuildingDef def = plan.buildings[n];
                Footprint footprint = build.Footprints[n];
                // A building's own theme overrides the camp theme for that building only.
                kit.T = def.theme != null ? Theme.Get(def.theme) : theme;
                kit.Group = footprint.Id;
                kit.Key = footprint.Key;
                kit.NotKey = footprint.NotKey;
                // forgeKey is resolved on the shared plan definition only for the Draw call and
                // then restored. This leaves the plan's unresolved text in place for any later
                // expansion.
                string forgeKey = def.forgeKey;
                def.forgeKey = Key(forgeKey);
                kit.Push(footprint.Center, footprint.Yaw);
                Buildings.Draw(kit, def);
                kit.Pop();
                def.forgeKey = forgeKey;
            }
            // The kit is reset so the walls and streets start from the camp theme with no keys.
            kit.T = theme;
            kit.Key = null;
            kit.NotKey = null;

            // Stone themes build the curtain wall; any other theme with a palisade gets timber.
            if (pal != null && theme.Stone)
                CurtainWall(kit, pal, origin, gates, towers, shaper, Key(pal.key));
            else if (pal != null)
                Palisade(kit, pal, origin, gates, shaper, Key(pal.key), Key(pal.towersKey));

            foreach (var st in plan.streets.Where(s => s.deck))
                Deck(kit, st, origin, shaper);

            // Lamp posts stand at the kerb, alternating sides, and are skipped
            // wherever they would land on a footprint.
            foreach (var st in plan.streets.Where(s => s.lampEvery > 0f))
            {
                kit.Group = "streets";
                kit.Key = Key(st.lampKey);
                int n = 0;
                // The counter n both indexes dirs, which runs parallel to the returned points, and
                // picks the side. It advances before the footprint check, so a skipped lamp still
                // keeps the left-right alternation. Each lamp stands half the width plus 0.9 from
                // the street line.
                foreach (var p in Along(st, origin, st.lampEvery, out List<Vector3> dirs))
                {
                    Vector3 fwd = dirs[n];
                    Vector3 right = new Vector3(fwd.z, 0f, -fwd.x)
                                  * ((n % 2 == 0 ? 1f : -1f) * (st.width * 0.5f + 0.9f));
                    Vector3 at = p + right;
                    n++;
                    if (build.Footprints.Any(f => f.Contains(at, 0.5f)))
                        continue;
                    float h = shaper.Height(at.x, at.z);
                    kit.GroundProp(theme.Lamp, new Vector3(at.x, h, at.z), h, 0f, false);
                }
            }
            if (plan.plaza != null && plan.plaza.braziers > 0)
            {
                kit.Group = "plaza";
                kit.Key = Key(plan.plaza.brazierKey);
                for (int n = 0; n < plan.plaza.braziers; n++)
                {
                    // Braziers sit on a ring 1.2 inside the plaza edge, evenly spaced and turned
                    // by half a step. Example: 4 braziers land at 45, 135, 225 and 315 degrees.
                    float angle = (n + 0.5f) * 360f / plan.plaza.braziers;
                    Vector3 pos = origin + new Vector3(plan.plaza.x, 0f, plan.plaza.z)
                        + Compass(angle) * (plan.plaza.radius - 1.2f);
                    float h = shaper.Height(pos.x, pos.z);
                    kit.GroundProp(theme.Brazier, new Vector3(pos.x, h, pos.z), h, 0f, false);
                }
            }

            foreach (var prop in plan.props)
            {
                kit.Group = prop.building ?? "props";
                kit.Key = Key(prop.key);
                kit.NotKey = Key(prop.notKey);
                // A prop naming a building is placed in that footprint's local frame, with its y
                // measured from the floor top. If the name matches no footprint, the prop falls
                // back to world placement from the origin but stays grouped under that name.
                Footprint footprint = prop.building != null
                    ? build.Footprints.FirstOrDefault(f => f.Id == prop.building)
                    : null;
                if (footprint != null)
                {
                    kit.Push(footprint.Center, footprint.Yaw);
                    kit.Prop(prop.p, new Vector3(prop.x, footprint.Floor + prop.y, prop.z),
                        prop.yaw, prop.open);
                    kit.Pop();
                }
                else
                {
                    // Loose props stand on the shaped ground, raised by their y.
                    Vector3 at = origin + new Vector3(prop.x, 0f, prop.z);
                    float ground = shaper.Height(at.x, at.z);
                    kit.GroundProp(prop.p, new Vector3(at.x, ground + prop.y, at.z), ground,
                        prop.yaw, prop.open);
                }
            }
            kit.Key = null;
            kit.NotKey = null;

            foreach (var s in plan.npcs)
            {
                Footprint footprint = s.building != null
                    ? build.Footprints.FirstOrDefault(f => f.Id == s.building) : null;
                Vector3 pos;
                float facing;
                if (footprint != null)
                {
                    // Building-relative spots are rotated by the footprint's yaw about its centre
                    // and stand on its level plus its floor. Their facing is added to the
                    // footprint's yaw.
                    pos = footprint.Center + Quaternion.Euler(0f, footprint.Yaw, 0f)
                        * new Vector3(s.x, 0f, s.z);
                    pos.y = footprint.Level + footprint.Floor;
                    facing = footprint.Yaw + s.facing;
                }
                else
                {
                    pos = origin + new Vector3(s.x, 0f, s.z);
                    pos.y = shaper.Height(pos.x, pos.z);
                    facing = s.facing;
                }
                // Mathf.Repeat wraps the facing into the range from 0 up to 360.
                build.Spots.Add(new NpcSpot
                {
                    Id = s.id, Role = s.role, Index = s.index, Building = s.building,
                    Pos = pos, Facing = Mathf.Repeat(facing, 360f)
                });
            }

            // Each approach road the shaper reports is painted dirt every 2 units, from 1 unit
            // along up to its end, with origin.y added to each point. A road shorter than 1 gets
            // no paint.
            foreach (TerrainShaper.ApproachRoad road in shaper.Approaches())
            {
                float length = Utils.DistanceXZ(road.From, road.To);
                for (float along = 1f; along <= length; along += 2f)
                    TerrainShaper.Paint(
                        build.Terrain,
                        Vector3.Lerp(road.From, road.To, along / length)
                            + Vector3.up * origin.y,
                        road.Width * 0.5f + 0.3f, "dirt", 4000);
            }
            build.Pieces.AddRange(kit.Pieces);
            // Missing names are deduplicated; pieces keep their drawing order.
            build.Missing.AddRange(kit.Missing.Distinct());
            return build;
        }

        /// <summary>A ring of timber that follows the terrain, broken at the gates.</summary>
        private static void Palisade(BuildKit k, PalisadeDef pal, Vector3 origin,
            List<Footprint> gates, TerrainShaper shaper, string key, string towersKey)
        {
            Theme t = k.T;
            PieceShape stake = PieceShape.Of(t.Palisade);
            // Panel width comes from the stake piece's shape when it is found and wider than 0.5,
            // else 2.
            float width = stake.Found && stake.Width > 0.5f ? stake.Width : 2f;
            Gates.Frame frame = Gates.Measure(t, pal);
            k.Group = "palisade";
            k.Key = key;
            foreach (float[] arc in PalisadeArcs(pal, frame.Px))
            {
                float span = (arc[1] - arc[0]) * Mathf.Deg2Rad * pal.radius;
                // Each arc is split into the fewest whole panels no longer than one width; the
                // -0.01 stops float error on an exact multiple from adding a panel. Example: 90
                // degrees at radius 20 is 31.4 long, so width 2 gives 16 panels of 5.625 degrees.
                int panels = Mathf.Max(1, Mathf.CeilToInt(span / width - 0.01f));
                float step = (arc[1] - arc[0]) / panels;
                for (int i = 0; i < panels; i++)
                {
                    float from = arc[0] + i * step;
                    float to = from + step;
                    float mid = (from + to) * 0.5f;
                    // Stand at the lowest of the three points, so the end posts
                    // are not left floating where the ground dips between stands.
                    Vector3 a = origin + Compass(from) * pal.radius;
                    Vector3 b = origin + Compass(to) * pal.radius;
                    Vector3 c = origin + Compass(mid) * pal.radius;
                    float level = Mathf.Min(shaper.Height(a.x, a.z),
                        Mathf.Min(shaper.Height(b.x, b.z), shaper.Height(c.x, c.z))) - pal.sink;
                    k.Wall(t.Palisade, a, b, level, false);
                }
            }

            // Each gate frame is drawn in the gate's own frame. Its towers get both keys joined by
            // "+" when both are set, else whichever one is non-empty.
            foreach (Footprint gate in gates)
            {
                Vector3 outward = Compass(gate.Yaw);
                Vector3 tangent = new Vector3(outward.z, 0f, -outward.x);
                Vector3 pos = gate.Center;
                k.Group = gate.Id;
                k.Key = key;
                k.Push(pos, gate.Yaw);
                Gates.DrawTimber(k, frame);
                k.Pop();
                k.Key = string.IsNullOrEmpty(key) ? towersKey
                      : string.IsNullOrEmpty(towersKey) ? key
                      : key + "+" + towersKey;
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 spot = GateTower(pos, outward, tangent, side, pal, t);
                    // Tower ground is read with the same PlotLevel arguments used when the tower
                    // footprint was laid, and the tower is turned 180 degrees from the gate.
                    float level = shaper.PlotLevel(spot, gate.Yaw, 2f, 2f);
                    k.Group = gate.Id + "_tower" + (side < 0 ? "L" : "R");
                    k.Push(new Vector3(spot.x, level, spot.z), gate.Yaw + 180f);
                    Buildings.Tower(k, 3, null);
                    k.Pop();
                }
            }
            k.Key = null;
            // The stake ring is drawn only when its radius is over 1.
            if (pal.stakes > 1f) Stakes(k, pal, origin, shaper, key);
        }

        /// <summary>
        /// The runs of the wall as (start, end) degree arcs: the whole ring
        /// when there are no gates, otherwise a run between each gate, each
        /// ending half a post's width (pulled in for the radius) short of the
        /// gate's opening.
        /// </summary>
        public static List<float[]> PalisadeArcs(PalisadeDef pal, float postX)
        {
            var arcs = new List<float[]>();
            // A null or empty gate list gives the whole ring as one arc.
            if (pal.gates == null || pal.gates.Count == 0)
            {
                arcs.Add(new[] { 0f, 360f });
                return arcs;
            }
            // Gates are wrapped into the range from 0 up to 360 and sorted, so each arc runs from
            // one gate to the next going round.
            List<float> gates = pal.gates.Select(g => Mathf.Repeat(g, 360f)).OrderBy(g => g)
                .ToList();
            // How far along the circle one post's width is, at the radius.
            float pull = Mathf.Asin(Mathf.Clamp(postX / pal.radius, 0f, 1f))
                       * Mathf.Rad2Deg;
            // The last arc runs from the final gate to the first gate plus 360, so an arc end can
            // exceed 360. Example: gates 90 and 270, radius 20, postX 2: pull is asin(0.1), about
            // 5.74 degrees, giving arcs 95.74 to 264.26 and 275.74 to 444.26.
            for (int i = 0; i < gates.Count; i++)
            {
                float from = gates[i] + pull;
                float to = (i + 1 < gates.Count ? gates[i + 1] : gates[0] + 360f) - pull;
                // Arcs of half a degree or less, between gates that nearly touch, are dropped.
                if (to - from > 0.5f)
                    arcs.Add(new[] { from, to });
            }
            return arcs;
        }

        // A ring of sharpened stakes, broken at the gates.
        private static void Stakes(BuildKit k, PalisadeDef pal, Vector3 origin,
            TerrainShaper shaper, string key)
        {
            // The ring gets about one stake stand per 3 units of circumference: radius 15 gives
            // round(31.4) = 31 stands, every 11.6 degrees. Since the caller requires a radius over
            // 1, there are always at least 2 stands.
            int stands = Mathf.RoundToInt(2f * Mathf.PI * pal.stakes / 3f);
            float step = 360f / stands;
            // The gap is an arc length of half the gate width plus 3, turned into degrees at the
            // stake radius; stands closer than that to any gate are skipped.
            float gap = (pal.gateWidth * 0.5f + 3f) / pal.stakes * Mathf.Rad2Deg;
            k.Group = "stakes";
            k.Key = key;
            for (int i = 0; i < stands; i++)
            {
                float angle = i * step;
                if (pal.gates.Any(g => Mathf.Abs(Mathf.DeltaAngle(angle, g)) < gap)) continue;
                Vector3 outward = Compass(angle);
                Vector3 pos = origin + outward * pal.stakes;
                float y = shaper.Height(pos.x, pos.z);
                k.GroundProp("piece_sharpstakes", new Vector3(pos.x, y, pos.z), y, angle + 180f, false);
            }
            k.Key = null;
        }

        /// <summary>
        /// Lays a floor piece every 2 units along the street, turned to the street heading. Each
        /// piece sits 0.15 above the highest ground in a 3 by 3 grid of samples 1 unit apart around
        /// the point. The running maximum starts at 0, so no floor is placed below 0.15.
        /// </summary>
        private static void Deck(BuildKit k, StreetDef st, Vector3 origin, TerrainShaper shaper)
        {
            k.Group = "streets";
            k.Key = null;
            List<Vector3> points = Along(st, origin, 2f, out List<Vector3> dirs);
            for (int n = 0; n < points.Count; n++)
            {
                Vector3 p = points[n];
                Vector3 fwd = dirs[n];
                Vector3 right = new Vector3(fwd.z, 0f, -fwd.x);
                float top = 0f;
                for (int i = -1; i <= 1; i++)
                    for (int j = -1; j <= 1; j++)
                    {
                        Vector3 q = p + fwd * i + right * j;
                        top = Mathf.Max(top, shaper.Height(q.x, q.z));
                    }
                k.Floor(k.T.Floor, new Vector3(p.x, top + 0.15f, p.z), PieceShape.Heading(fwd));
            }
        }

        /// <summary>
        /// The spot for a tower beside a gate, one each side of the road, from
        /// the theme's tower offset along the gate's outward direction.
        /// </summary>
        private static Vector3 GateTower(Vector3 gate, Vector3 dir, Vector3 tangent,
            int side, PalisadeDef pal, Theme t)
        {
            // Gates.TowerLocal gives the offset in the gate's frame: z along the outward direction
            // and x across it, mirrored by side (-1 or 1).
            Vector3 spot = Gates.TowerLocal(t, pal);
            return gate + dir * spot.z + tangent * side * spot.x;
        }

        /// <summary>
        /// A stone wall in courses with merlons, a keep wherever
        /// <see cref="PalisadeDef.towerEvery"/> falls, and at every gate an arch
        /// with a keep each side.
        /// </summary>
        private static void CurtainWall(BuildKit k, PalisadeDef pal, Vector3 origin,
            List<Footprint> gates, List<Footprint> towers, TerrainShaper shaper, string key)
        {
            Theme t = k.T;
            PieceShape run = PieceShape.Of(t.Curtain);
            // Run width and course height come from the curtain piece's shape when it is found,
            // else 4 and 2.
            float width = run.Found && run.Width > 0.5f ? run.Width : 4f;
            float lift = run.Found && run.Size.y > 0.2f ? run.Size.y : 2f;
            // Continuous wall: the sweep has to advance in whole runs, or every
            // piece after the first is left floating a fraction of a width in.
            int panels = Mathf.Max(12, Mathf.RoundToInt(2f * Mathf.PI * pal.radius / width));
            // Example: radius 30 and width 4 give round(47.1) = 47 panels of about 7.66 degrees
            // each.
            float step = 360f / panels;
            // A panel is dropped when its middle lies within this gap plus half a panel of any
            // gate. The gap is half the gate width plus 1, turned into degrees at the wall radius.
            float gap = (pal.gateWidth * 0.5f + 1f) / pal.radius * Mathf.Rad2Deg;
            // Courses are stacked up to pal.height, rounded, with at least one.
            int courses = Mathf.Max(1, Mathf.RoundToInt(pal.height / lift));
            k.Group = "palisade";
            k.Key = key;
            for (int n = 0; n < panels; n++)
            {
                float from = n * step;
                float to = (n + 1) * step;
                float mid = (from + to) * 0.5f;
                if (pal.gates.Any(g => Mathf.Abs(Mathf.DeltaAngle(mid, g)) < gap + step * 0.5f))
                    continue;
                Vector3 a = origin + Compass(from) * pal.radius;
                Vector3 b = origin + Compass(to) * pal.radius;
                Vector3 centre = origin + Compass(mid) * pal.radius;
                float level = Mathf.Min(shaper.Height(a.x, a.z),
                    Mathf.Min(shaper.Height(b.x, b.z), shaper.Height(centre.x, centre.z))) - pal.sink;
                for (int i = 0; i < courses; i++) k.Wall(t.Curtain, a, b, level + i * lift);
                float wall = level + courses * lift;
                Vector3 dir = (b - a).normalized;
                // Walls up to 2.5 high get one merlon per run; taller walls get two. Each merlon
                // is 1 long, centred at its offset plus half a unit as a fraction of the width.
                // Example: width 4 and offset 0.125 put the centre a quarter of the way along.
                foreach (float offset in pal.height <= 2.5f ? new[] { 0.375f } : new[] { 0.125f, 0.625f })
                {
                    Vector3 centreOfRun = Vector3.Lerp(a, b, offset + 0.5f / width);
                    k.Wall(t.Merlon, centreOfRun - dir * 0.5f, centreOfRun + dir * 0.5f, wall);
                }
            }

            foreach (Footprint gate in gates)
            {
                Vector3 o = Compass(gate.Yaw);
                Vector3 tan = new Vector3(o.z, 0f, -o.x);
                Vector3 mid = gate.Center;
                float half = pal.gateWidth * 0.5f;
                Vector3 l = mid - tan * half;
                Vector3 r = mid + tan * half;
                k.Group = gate.Id;
                k.Key = key;
                // StoneArch gives the height where the arch starts, the lintel height above it,
                // and the count passed to the gate keeps.
                Gates.StoneArch(pal, out float springing, out float lintel, out int lintelLift);
                // Above the springing come one row of arch pieces 1 high, then plain wall filling
                // the lintel, then merlons every 2 units across the opening.
                k.Fill(t.Arch, l, r, mid.y + springing, 1f);
                k.Fill(t.Wall, l, r, mid.y + springing + 1f, lintel);
                for (float off = -half + 1f; off < half; off += 2f)
                {
                    Vector3 c = mid + tan * off;
                    k.Wall(t.Merlon, c - tan * 0.5f, c + tan * 0.5f, mid.y + springing + 1f + lintel);
                }
                // Beams either side of the opening, above the arch.
                k.Beam(t.Beam, l - o * 0.75f + Vector3.up * (springing + 1f),
                       r - o * 0.75f + Vector3.up * (springing + 1f));
                k.Beam(t.Beam, l + o * 0.75f + Vector3.up * (springing + 1f),
                       r + o * 0.75f + Vector3.up * (springing + 1f));
                k.Push(mid, gate.Yaw);
                Gates.DressStone(k, pal);
                k.Pop();
                // A lamp on the road either side of the opening, and a keep beside each.
                foreach (int side in new[] { -1, 1 })
                {
                    // Lamps stand 3.5 in from the wall line on the inward side, 0.6 beyond each
                    // edge of the opening.
                    Vector3 spot = mid - o * 3.5f + tan * side * (half + 0.6f);
                    float ground = shaper.Height(spot.x, spot.z);
                    k.GroundProp(t.Lamp, new Vector3(spot.x, ground, spot.z), ground, 0f);
                    Vector3 gt = GateTower(mid, o, tan, side, pal, t);
                    float level = shaper.PlotLevel(gt, gate.Yaw, 2f, 2f);
                    k.Group = gate.Id + "_tower" + (side < 0 ? "L" : "R");
                    k.Push(new Vector3(gt.x, level, gt.z), gate.Yaw);
                    // Gate keeps get lintelLift and -side, so the pair mirrors. The group is set
                    // back to the gate afterwards, so the next lamp joins the gate.
                    Buildings.Keep(k, lintelLift, null, -side);
                    k.Pop();
                    k.Group = gate.Id;
                }
            }
            foreach (Footprint tower in towers)
            {
                k.Group = tower.Id;
                k.Push(tower.Center, tower.Yaw);
                // Wall keeps take round(height / 2) + 1 as their count; a height of 6 gives 4.
                Buildings.Keep(k, Mathf.RoundToInt(pal.height / 2f) + 1, null, 0);
                k.Pop();
            }
            k.Key = null;
        }

        /// <summary>The outward direction for a compass bearing, with 0 as north.</summary>
        public static Vector3 Compass(float degrees) => RoadTown.Compass(degrees);

        /// <summary>
        /// Samples the street without returning the direction list.
        /// </summary>
        private static IEnumerable<Vector3> Along(StreetDef st, Vector3 origin,
            float spacing) => Along(st, origin, spacing, out _);

        private static List<Vector3> Along(StreetDef st, Vector3 origin, float spacing,
            out List<Vector3> dirs)
        {
            // Points are laid every spacing along the polyline. The leftover distance is carried
            // across corners, so the spacing stays even along the whole street. dirs holds each
            // point's segment direction, index for index.
            var points = new List<Vector3>();
            dirs = new List<Vector3>();
            if (st.points == null || st.points.Count < 2) return points;
            float carried = 0f;
            for (int i = 0; i + 1 < st.points.Count; i++)
            {
                Vector3 a = origin + new Vector3(st.points[i][0], 0f, st.points[i][1]);
                Vector3 b = origin + new Vector3(st.points[i + 1][0], 0f, st.points[i + 1][1]);
                float length = Vector3.Distance(a, b);
                // Near-zero segments are skipped and leave the carried distance unchanged.
                if (length < 0.01f) continue;
                Vector3 dir = (b - a) / length;
                for (float d = carried; d <= length; d += spacing)
                {
                    points.Add(a + dir * d);
                    dirs.Add(dir);
                }
                // The next segment starts at the distance that completes the spacing. Example:
                // spacing 2, length 5 and carry 0 emit 0, 2 and 4, then carry 1. A segment shorter
                // than the carry, say carry 1.5 and length 1, emits nothing and carries 0.5.
                carried = carried + Mathf.Floor((length - carried) / spacing) * spacing
                        + spacing - length;
            }
            return points;
        }
    }
}
