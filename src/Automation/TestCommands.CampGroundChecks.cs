using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Humans;
using ValheimMMO.World;
using ValheimMMO.World.Builds;
using static ValheimMMO.World.Camps;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>Pick the bandit sites a command acts on: arg camp (id or suffix), or all of them.</summary>
        static IEnumerable<Camp> BanditSites(JObject args)
        {
            var id = (string)args["camp"];
            // A null camp arg selects every site. Otherwise it matches the full id or its suffix
            // after "bandit/". An empty selection throws instead of returning nothing.
            var sel = BanditCamps.Sites.Where(c => id == null || c.Id == "bandit/" + id || c.Id == id).ToList();
            if (sel.Count == 0) throw new InvalidOperationException("no such bandit camp: " + id);
            return sel;
        }

        /// <summary>Every footprint's centre: real ground, the base terrain height and the shaped height,
        /// plus whether the real ground sits at the footprint's level. Null ground means the zone was not loaded.</summary>
        static object BuildTerrain(CampBuilder.State st)
        {
            if (st?.Build == null) throw new InvalidOperationException(st?.Error ?? "no such camp");
            return st.Build.Footprints.Select(f =>
            {
                var cold = ZoneSystem.instance.IsZoneLoaded(f.Center);
                // Ground is read only in loaded zones; NaN marks it unknown.
                var h = cold && ZoneSystem.instance.GetGroundHeight(f.Center, out var g) ? g : float.NaN;
                var has = !float.IsNaN(h);
                // A footprint is level when its ground is within 0.35 m of it, so level 12.0 over
                // ground 12.3 passes.
                return new
                {
                    id     = f.Id,
                    level  = f.Level,
                    warm   = cold,
                    ground = has ? (float?)Mathf.Round(h * 100) / 100 : (float?)null,
                    plotSays = Mathf.Round(TerrainShaper.BaseHeight(f.Center.x, f.Center.z) * 100) / 100,
                    shaped   = Mathf.Round(st.Build.Shaper.Height(f.Center.x, f.Center.z) * 100) / 100,
                    level2   = has ? (bool?)(Mathf.Abs(h - f.Level) < 0.35f) : null,
                };
            }).ToArray();
        }

        /// <summary>Each npc spot for a bandit camp: where it stands, how it reads the ground, and whether it
        /// sits inside a footprint. Returns counts of each failure, so a run prompt can assert on them.</summary>
        static object BanditSpots(Camp site)
        {
            var st = CampBuilder.Get(site);
            if (st?.Build == null) throw new InvalidOperationException(st?.Error ?? "no such camp");
            // The camp may be absent, in which case slots and lost both come out as 0.
            var camp = BanditCamps.Get(site.Id.Substring("bandit/".Length));
            var spots = st.Build.Spots.Where(s => s.Role == "bandit").OrderBy(s => s.Index).ToList();
            var rows = new List<object>();
            int bad = 0;
            foreach (var s in spots)
            {
                var cold  = ZoneSystem.instance.IsZoneLoaded(s.Pos);
                var h     = cold && ZoneSystem.instance.GetGroundHeight(s.Pos, out var g) ? g : float.NaN;
                // Drift needs known ground, so a spot in an unloaded zone counts as snapped. At y
                // 10.0 over ground 10.6 it drifts.
                var drift = !float.IsNaN(h) && Mathf.Abs(h - s.Pos.y) >= 0.5f;
                // the footprint the spot stands in, with half a metre of margin; gates don't count
                var inPlot = st.Build.Footprints.Where(f => f.Type != "gate" && f.Contains(s.Pos, 0.5f))
                    .Select(f => f.Id).FirstOrDefault();

                // a piece whose bounds the spot stands inside
                string buried = null;
                foreach (var p in st.Build.Pieces)
                {
                    if (p.Go == null || Aloft.IsMatch(p.Prefab)) continue;
                    foreach (var r in p.Go.GetComponentsInChildren<Renderer>(false))
                    {
                        // Disabled and particle renderers don't count as solid.
                        if (!r.enabled || r is ParticleSystemRenderer) continue;
                        // The bounds grow 0.8 m on every side. The vertical test keeps a piece
                        // that overlaps the band from 0.3 m to 1.8 m above the spot's feet. A spot
                        // at y 5 is buried by anything overlapping 5.3 to 6.8.
                        var b = r.bounds; b.Expand(0.8f);
                        if (b.min.x < s.Pos.x && s.Pos.x < b.max.x && b.min.z < s.Pos.z && s.Pos.z < b.max.z &&
                            b.min.y < s.Pos.y + 1.8f && b.max.y > s.Pos.y + 0.3f) { buried = p.Prefab + " (" + p.Group + ")"; break; }
                    }
                    if (buried != null) break;
                }

                // Any one of the three failures marks the spot wrong.
                var wrong = drift || inPlot != null || buried != null;
                if (wrong) bad++;
                rows.Add(new
                {
                    idx    = s.Index,
                    x      = Mathf.Round(s.Pos.x * 10) / 10, y = Mathf.Round(s.Pos.y * 100) / 100, z = Mathf.Round(s.Pos.z * 10) / 10,
                    warm   = cold,
                    ground = float.IsNaN(h) ? (float?)null : Mathf.Round(h * 100) / 100,
                    snapped = !drift,
                    inside  = inPlot,
                    buried,
                    ok = !wrong,
                });
            }
            var slots = camp != null ? BanditCamps.SlotCount(camp) : 0;
            return new
            {
                camp   = site.Id,
                spots  = slots,
                placed = spots.Count,
                lost   = Mathf.Max(0, slots - spots.Count),
                wrong  = bad,
                details = rows.ToArray(),
                pieces  = st.Build.Pieces.Count(p => p.Go != null),
            };
        }

        /// <summary>The nearest ancestor that is one of the mod's own local objects (but not a camp root),
        /// or null when the transform belongs to a networked object.</summary>
        static Transform LocalCopyOf(Transform t)
        {
            // Anything under a networked object is never reported. Camp roots are passed over, so
            // the piece's own root is returned rather than the whole camp.
            if (t.GetComponentInParent<ZNetView>() != null) return null;
            for (; t != null; t = t.parent)
                if (t.name.StartsWith("ValheimMMO_", StringComparison.Ordinal) &&
                    !t.name.StartsWith("ValheimMMO_Camp_", StringComparison.Ordinal))
                    return t;
            return null;
        }

        /// <summary>
        /// How smooth the roads and squares are. Each street's plan points are walked a metre at a time,
        /// reading the ground on the line and across the street's width; the worst single step (along or
        /// across) and the worst slope over four metres are reported. Squares read a one-metre grid inside
        /// their own radius. Ground that isn't loaded, lies inside the keep radius or under a footprint is skipped.
        /// </summary>
        static object CampSmoothness(CampBuilder.State st)
        {
            if (st?.Build == null) throw new InvalidOperationException(st?.Error ?? "no such camp");
            var plan = CampBuilder.Plan(st.Camp.Id);
            var origin = st.Build.Origin;
            // gates are left out of the footprints that mask the ground
            var fps = st.Build.Footprints.Where(f => f.Type != "gate").ToList();
            // ground within the keep radius (plus eight metres) belongs to the plot; only the open route counts
            var keep = st.Build.KeepRadius > 0 ? st.Build.KeepRadius + 8f : 0f;
            float H(Vector3 p)
            {
                if (!ZoneSystem.instance.IsZoneLoaded(p)) return float.NaN;
                // A zero keep radius never masks anything, because a distance is never below zero.
                if (Utils.DistanceXZ(p, origin) < keep) return float.NaN;
                if (!ZoneSystem.instance.GetGroundHeight(p, out var h)) return float.NaN;
                return fps.Any(f => f.Contains(p, 0.3f)) ? float.NaN : h;
            }

            var roads = new List<object>();
            float maxFlat = 0, maxRun = 0;
            int gaps = 0;
            for (int ri = 0; ri < plan.streets.Count; ri++)
            {
                var street = plan.streets[ri];
                // A street needs two points to have a segment.
                if (street.points == null || street.points.Count < 2) continue;
                float flat = 0, run = 0;
                float[] at = null;
                var hs = new List<float>();
                var edge = new List<float[]>();
                var xz = new List<Vector3>();   // the sample points themselves, to say where the worst step sits
                for (int seg = 0; seg + 1 < street.points.Count; seg++)
                {
                    var pa = origin + new Vector3(street.points[seg][0], 0, street.points[seg][1]);
                    var pb = origin + new Vector3(street.points[seg + 1][0], 0, street.points[seg + 1][1]);
                    var dist = Utils.DistanceXZ(pa, pb);
                    var dir = (pb - pa).normalized;
                    var side = new Vector3(dir.z, 0, -dir.x);
                    // Samples fall at 0, 1, 2… short of the segment's end; a 3.5 m segment gives t
                    // = 0 to 3. The next segment's first sample covers the joint, but the street's
                    // last point is never sampled.
                    for (float t = 0; t < dist; t += 1f)
                    {
                        var o = pa + dir * t; xz.Add(o - origin); hs.Add(H(o));
                        var es = new List<float>();
                        // Cross samples run 1 m apart from 0.25 m inside one edge to 0.25 m inside
                        // the other; the 0.01 absorbs float error. Width 4 gives -1.75, -0.75,
                        // 0.25, 1.25. Width 0.5 gives a single centre sample, and anything
                        // narrower gives none.
                        for (float off = -street.width * 0.5f + 0.25f; off <= street.width * 0.5f - 0.25f + 0.01f; off += 1f)
                            es.Add(H(o + side * off));
                        edge.Add(es.ToArray());
                    }
                }
                // Samples from every segment are joined in one list, so a step between neighbours
                // can span a segment joint.
                for (int i = 0; i < hs.Count; i++)
                {
                    // Gaps count unknown centre-line samples across all streets; cross samples
                    // don't add to it.
                    if (float.IsNaN(hs[i])) { gaps++; continue; }
                    // Along and across steps share one maximum. `at` holds [i] for an along step
                    // and [i, j] for an across step.
                    if (i + 1 < hs.Count && !float.IsNaN(hs[i + 1]) && Mathf.Abs(hs[i + 1] - hs[i]) > flat)
                    { flat = Mathf.Abs(hs[i + 1] - hs[i]); at = new[] { (float)i }; }
                    // run slope: the rise over four metres along
                    if (i + 4 < hs.Count && !float.IsNaN(hs[i + 4]))
                        run = Mathf.Max(run, Mathf.Abs(hs[i + 4] - hs[i]) / 4f);
                    var es = edge[i];
                    for (int j = 0; j + 1 < es.Length; j++)
                        if (!float.IsNaN(es[j]) && !float.IsNaN(es[j + 1]) && Mathf.Abs(es[j + 1] - es[j]) > flat)
                        { flat = Mathf.Abs(es[j + 1] - es[j]); at = new[] { (float)i, (float)j }; }
                }
                maxFlat = Mathf.Max(maxFlat, flat);
                maxRun = Mathf.Max(maxRun, run);
                var det = at != null && (int)at[0] < xz.Count
                    ? new[] { Snap(xz[(int)at[0]].x), Snap(xz[(int)at[0]].z) } : null as float[];
                roads.Add(new
                {
                    i = ri, from = street.points[0], to = street.points[street.points.Count - 1],
                    maxCross = Snap(flat), maxRunStep = Snap(run), elevStep = at,
                    // where the worst step sits, in the layout's own coordinates
                    worstXZ = det, sampleCount = hs.Count,
                });
            }
            var sq = new List<object>();
            float maxPad = 0;
            // The plaza, when present, is read first, then the squares.
            var flats = new List<PlazaDef>();
            if (plan.plaza != null) flats.Add(plan.plaza);
            flats.AddRange(plan.squares);
            foreach (var sqd in flats)
            {
                float worst = 0;
                var c = origin + new Vector3(sqd.x, 0, sqd.z);
                // The grid starts half a metre inside the rim. Radius 5 gives rr 4.5, with dx and
                // dz from -4.5 to 4.5 in ten steps.
                float rr = sqd.radius - 0.5f;
                for (float dx = -rr; dx <= rr; dx++)
                    for (float dz = -rr; dz <= rr; dz++)
                    {
                        if (dx * dx + dz * dz > rr * rr) continue;
                        var h0 = H(c + new Vector3(dx, 0, dz));
                        if (float.IsNaN(h0)) continue;
                        // Each cell is compared only with its +x and +z neighbours, and only when
                        // they also lie in the circle, so each pair is read once.
                        if ((dx + 1) * (dx + 1) + dz * dz <= rr * rr)
                        { var h1 = H(c + new Vector3(dx + 1, 0, dz)); if (!float.IsNaN(h1)) worst = Mathf.Max(worst, Mathf.Abs(h1 - h0)); }
                        if (dx * dx + (dz + 1) * (dz + 1) <= rr * rr)
                        { var h1 = H(c + new Vector3(dx, 0, dz + 1)); if (!float.IsNaN(h1)) worst = Mathf.Max(worst, Mathf.Abs(h1 - h0)); }
                    }
                maxPad = Mathf.Max(maxPad, worst);
                sq.Add(new { x = sqd.x, z = sqd.z, radius = sqd.radius, paint = sqd.paint, maxStep = Snap(worst) });
            }
            return new
            {
                camp = st.Camp.Id,
                maxFlatStep = Snap(maxFlat),
                maxRunStep = Snap(maxRun),
                maxPadStep = Snap(maxPad),
                gaps, roads, squares = sq,
            };

            // Rounds to the centimetre.
            float Snap(float f) => Mathf.Round(f * 100) / 100;
        }

        /// <summary>
        /// Pieces that don't sit right on the ground: hanging pieces with nothing above them, pieces floating
        /// above the surface below them, pieces sunk into the terrain, and floors with terrain showing through.
        /// Only the worst `limit` rows of each list make it back.
        /// </summary>
        static object CampGrounding(CampBuilder.State st, int limit, float gap, float sunk)
        {
            if (st?.Build == null) throw new InvalidOperationException(st?.Error ?? "no such camp");
            // Each key is the row's amount, used to rank the worst rows.
            var dangling = new List<KeyValuePair<float, object>>();
            var buried = new List<KeyValuePair<float, object>>();
            int hanging = 0, unmeasured = 0;

            foreach (var pc in st.Build.Pieces)
            {
                if (pc.Go == null) continue;
                if (BuildKit.Hangs(pc.Prefab))
                {
                    hanging++;
                    var rs = pc.Go.GetComponentsInChildren<Renderer>(false).Where(r => r.enabled && !(r is ParticleSystemRenderer)).ToArray();
                    var at = pc.Go.transform.position;
                    var topY = rs.Length > 0 ? rs.Max(r => r.bounds.max.y) : at.y;
                    // whatever lies within 0.6m above its top, other than itself or a character
                    var hits = Physics.RaycastAll(new Vector3(at.x, topY - 0.1f, at.z), Vector3.up, 0.6f, ~0, QueryTriggerInteraction.Ignore)
                        .Where(h => !h.collider.transform.IsChildOf(pc.Go.transform) &&
                                    h.collider.GetComponentInParent<Character>() == null).ToArray();
                    // The ray starts 0.1 m below the top, so the distance is reduced by 0.1 to
                    // measure from the top itself. A hit at 0.4 m gives 0.3, which is over 0.25
                    // and is reported. Any hit yields at most 0.5, so 99 only means nothing was
                    // hit.
                    var ah = hits.Length > 0 ? hits.Min(h => h.distance) - 0.1f : 99f;
                    if (ah > 0.25f) dangling.Add(new KeyValuePair<float, object>(ah, new
                    {
                        prefab = pc.Prefab, group = pc.Group, what = "hangs from nothing",
                        by = Mathf.Round(Mathf.Min(ah, 9f) * 100) / 100,
                        x = Mathf.Round(at.x * 10) / 10, y = Mathf.Round(topY * 100) / 100,
                        z = Mathf.Round(at.z * 10) / 10,
                        // the same spot in the layout's own coordinates
                        local = new[]
                        {
                            Mathf.Round((at.x - st.Build.Origin.x) * 10) / 10,
                            Mathf.Round((at.z - st.Build.Origin.z) * 10) / 10,
                        },
                    }));
                    continue;
                }
                // a piece that stands aloft by design has no ground to be measured against
                if (Aloft.IsMatch(pc.Prefab)) { unmeasured++; continue; }
                var at0 = pc.Go.transform.position;
                // measured from the combined renderer bounds, not the pivot
                var rrs = pc.Go.GetComponentsInChildren<Renderer>(false).Where(r => r.enabled).ToArray();
                if (rrs.Length == 0) { unmeasured++; continue; }
                // The box is seeded from the first renderer, so it doesn't stretch to the world
                // origin.
                var box = rrs[0].bounds;
                foreach (var r in rrs) box.Encapsulate(r.bounds);
                var contact = box.min.y;
                var c = box.center;
                // Terrain at the box centre is used both for the sunk check and for the floor
                // check.
                var ground = ZoneSystem.instance.GetGroundHeight(c);
                var shape = PieceShape.Of(pc.Prefab);
                // the points it stands on: centre and four inset corners for a snapping piece, the centre for
                // one whose pivot is on top, the pivot itself for a post
                var tr = pc.Go.transform;
                var foot = new List<Vector3>();
                if (shape.Snaps > 0)
                {
                    // Foot points sit 0.3 m above the base, so the downward rays start above the
                    // surface they should find.
                    foot.Add(new Vector3(c.x, contact + 0.3f, c.z));                // the centre
                    for (int ex = -1; ex <= 1; ex += 2)
                        for (int ez = -1; ez <= 1; ez += 2)
                        {
                            // Corners are inset 0.1 m from the shape's bounds in local space and
                            // moved to world space. Their height is then reset to just above the
                            // base.
                            var local = new Vector3(ex < 0 ? shape.Min.x + 0.1f : shape.Max.x - 0.1f, shape.Min.y, ez < 0 ? shape.Min.z + 0.1f : shape.Max.z - 0.1f);
                            var w = tr.TransformPoint(local); foot.Add(new Vector3(w.x, contact + 0.3f, w.z));
                        }
                }
                else if (BuildKit.PivotOnTop(shape)) foot.Add(new Vector3(c.x, contact + 0.3f, c.z));
                else
                {
                    // a post stands on its own pivot: its base is where its transform is
                    contact = tr.position.y;
                    foot.Add(tr.position + Vector3.up * 0.3f);
                }

                // how high it floats: its base above the nearest surface below it
                var floatAbove = 99f;
                if (shape.Snaps > 0)
                {
                    // A thin slab just under the base, inset 0.1 m from the box sides (never under
                    // 0.05 m half-width), spans contact-0.26 to contact-0.02. Any collider there
                    // that isn't the piece or a character means it rests on something, and its
                    // float becomes zero.
                    var snap = new Vector3(Mathf.Max(0.05f, box.extents.x - 0.1f), 0.12f, Mathf.Max(0.05f, box.extents.z - 0.1f));
                    var hits2 = Physics.OverlapBox(new Vector3(c.x, contact - 0.14f, c.z), snap, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
                    foreach (var col in hits2)
                        if (!col.transform.IsChildOf(tr) && col.GetComponentInParent<Character>() == null)
                        { floatAbove = 0f; break; }
                }
                // Rays are cast only when the slab found no support.
                if (floatAbove > 0f)
                    // against the nearest surface below each point, or the terrain there if that is higher
                    foreach (var f in foot)
                    {
                        var floor = ZoneSystem.instance.GetGroundHeight(f);
                        // A base at or below the terrain plus 0.05 m is grounded outright.
                        if (contact <= floor + 0.05f) { floatAbove = 0f; break; }
                        // Only the first hit that is neither the piece nor a character counts, and
                        // the floor is the higher of that hit and the terrain. The minimum over
                        // all foot points is kept, so one supported point is enough.
                        foreach (var h in Physics.RaycastAll(f, Vector3.down, 40f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                            if (!h.collider.transform.IsChildOf(pc.Go.transform) &&
                                h.collider.GetComponentInParent<Character>() == null)
                            { floatAbove = Mathf.Min(floatAbove, contact - Mathf.Max(h.point.y, floor)); break; }
                    }
                // Negative floats clamp to zero. When no foot point finds a surface within 40 m,
                // the value stays 99 and is reported as floating.
                floatAbove = Mathf.Max(0f, floatAbove);
                if (floatAbove > gap)
                    dangling.Add(new KeyValuePair<float, object>(floatAbove, Row("floating", floatAbove)));
                var isPlant = Plants.IsMatch(pc.Prefab);

                // how deep it is sunk: terrain above its base for a piece whose pivot is on top, terrain above
                // its pivot for a post; plants and snapping pieces are not judged this way
                var sunkBy = BuildKit.PivotOnTop(shape)
                    ? ground - contact
                    : ZoneSystem.instance.GetGroundHeight(at0) - at0.y;
                // a floor with terrain showing through its top
                var isFloor = pc.Prefab.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0;
                // A piece reported as sunk is not also checked for terrain through its floor. A
                // floor topping out at 10.1 under ground at 10.3 is 0.2 through and gets reported.
                if (sunkBy > sunk && !isPlant && shape.Snaps == 0)
                {
                    var row = Row("sunk", sunkBy);
                    buried.Add(new KeyValuePair<float, object>(sunkBy, row));
                }
                else if (isFloor && ground - box.max.y > 0.1f)
                { var row = Row("terrain through floor", ground - box.max.y);
                    buried.Add(new KeyValuePair<float, object>(ground - box.max.y, row)); }

                // one report row, placed at the piece's box centre
                object Row(string what, float by) => new
                {
                    prefab = pc.Prefab, group = pc.Group, what, by = Mathf.Round(by * 100) / 100,
                    x = Mathf.Round(c.x * 10) / 10, y = Mathf.Round(box.center.y * 100) / 100, z = Mathf.Round(c.z * 10) / 10,
                };
            }

            // The counts cover every row; only the lists are cut to `limit`, with the largest
            // amounts first.
            return new
            {
                camp = st.Camp.Id, pieces = st.Build.Pieces.Count,
                measured = st.Build.Pieces.Count(p => p.Go != null), hanging, unmeasured,
                floating = dangling.Count, terraces = buried.Count,
                // the worst rows first, at most `limit` of each
                worstFloat = dangling.OrderByDescending(kv => kv.Key).Take(limit).Select(kv => kv.Value).ToArray(),
                worstTerrace = buried.OrderByDescending(kv => kv.Key).Take(limit).Select(kv => kv.Value).ToArray(),
            };
        }
    }
}
