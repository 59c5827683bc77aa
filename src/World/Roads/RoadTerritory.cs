using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Territory;

namespace ValheimMMO.World.Roads
{
    /// <summary>
    /// What is already claimed before a road is allowed to pass there, and what is
    /// already there when it does. A road may never be *inside* a fence: a road is a
    /// public path and a fence is something a player put up, so this decides which
    /// one bends.
    ///
    ///   * Player wards (32 square) and portal rings (their own little radius) always
    ///     count, wherever they were built.
    ///   * Player-built base pieces are grouped into circles per cell of ground and
    ///     count as well; ships, carts and road stakes do not.
    /// </summary>
    public static class RoadTerritory
    {
        /// <summary>A piece's footprint on the ground, crudely.</summary>
        public const float PieceBuffer = 3f;
        /// <summary>
        /// Side of the square ground cells base pieces are grouped into; every cell holding a
        /// player-built piece becomes one base circle.
        /// </summary>
        public const float PieceCell = 16f;
        public const float FadeLength = 6f;
        public const float DecorClear = 3f;

        /// <summary>
        /// How far from a settlement end of a road the road is not checked against
        /// territory at all.
        /// </summary>
        public const float SiteEnd = 15f;

        /// <summary>
        /// Answers are cached per prefab hash, false as well as true, so each prefab is looked up
        /// in the scene once.
        /// </summary>
        private static readonly Dictionary<int, bool> IsBasePiece = new();
        private static readonly int StakeHash = "MMO_RoadStake".GetStableHashCode();

        // -------------------------------------------------- claim map

        private static bool CountsAsBase(int prefab)
        {
            if (IsBasePiece.TryGetValue(prefab, out var known)) return known;
            var z = ZNetScene.instance?.GetPrefab(prefab);
            var base_ = z != null
                && z.GetComponent<Piece>() != null
                && z.GetComponent<Ship>() == null
                && z.GetComponent<Vagon>() == null
                // A leftover stake is a marker, not a camp.
                && prefab != StakeHash;
            IsBasePiece[prefab] = base_;
            return base_;
        }

        /// <summary>
        /// Only the keep-outs that lie within reach of a road of the graph, or of a
        /// bridge's span.
        /// </summary>
        public static List<KeepOut> NearRoads(RoadGraph g, List<KeepOut> keep)
        {
            // With no graph or no list there is nothing to filter against, so the input comes back
            // as is, null included.
            if (g == null || keep == null) return keep;
            var near = new List<KeepOut>();
            foreach (var k in keep)
            {
                // A square ward's corner lies about 1.41 times its half-side from the centre, so
                // 1.42 covers it; 40 m more is added on top. Example: a 32 ward reaches 32 * 1.42
                // + 40 = 85.44 m.
                var reach = k.R * (k.Square ? 1.42f : 1f) + 14f + 6f + 20f;
                // A result of float.MaxValue is read as no road within reach.
                if (g.DistanceTo(k.X, k.Z, reach) < float.MaxValue
                    || g.Roads.Any(r => r.Bridge && Vector2.Distance(r.At(0), new Vector2(k.X, k.Z)) < reach + r.Length))
                {
                    near.Add(k);
                }
            }
            return near;
        }

        /// <summary>
        /// Something a road would be unwelcome on: a player's ward, a portal's ring, or
        /// any player-built piece. A road is public paving and a fence is somebody's
        /// walls, so the road is what gives way - never the other way round.
        ///
        /// Checked a few metres past the line, so a road does not end up exactly
        /// touching a wall.
        /// </summary>
        public static bool LocalTerritoryAt(Vector3 p, float margin)
        {
            // Any failure is logged and the point is treated as free, so one bad object cannot
            // stop the road work.
            try
            {
                foreach (var w in Access.Wards())
                    if (w != null && Access.IsPlayerWard(w) && Access.InSquare(w.transform.position, p, margin))
                        return true;

                // A portal's little ward. Radius only, so a player's own portal anywhere
                // reads as a fence, which it is.
                var r = PortalWard.Radius;
                // A radius of zero or less turns portal rings off.
                if (r > 0f)
                    foreach (var z in PortalWard.Portals())
                        if (z != null && Utils.DistanceXZ(z.GetPosition(), p) < r + margin)
                            return true;

                // The list is shared and static, so it is cleared before each fill and calls must
                // not overlap.
                Pieces.Clear();
                Piece.GetAllPiecesInRadius(p, margin + PieceBuffer, Pieces);
                // A creator of 0 marks a piece not built by a player; stakes, ships and carts do
                // not count even when player-built.
                foreach (var piece in Pieces)
                    if (piece != null && piece.GetCreator() != 0L && !PlayerRoads.IsStake(piece.gameObject)
                        && piece.GetComponent<Ship>() == null && piece.GetComponent<Vagon>() == null)
                        return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Roads: territory check: " + e.Message);
            }
            return false;
        }

        private static readonly List<Piece> Pieces = new();

        /// <summary>Walks every object of the world in slices, each kept within a time
        /// budget, so the scan is spread over several frames instead of done at once.</summary>
        public sealed class Scan
        {
            private readonly RoadGraph _against;
            private readonly Dictionary<long, List<Vector2>> _cells = new();
            private readonly Dictionary<long, bool> _cellOnRoad = new();
            private readonly List<KeepOut> _wards = new();
            private readonly List<Vector3> _portals = new();
            private List<ZDO> _all;
            private int _at;

            public List<KeepOut> Result;
            public int Looked;
            public int PiecesFound;

            public Scan(RoadGraph against) => _against = against;
            public bool Done => Result != null;

            /// <summary>
            /// Returns true once the scan is finished; false means call again on a later frame.
            /// </summary>
            public bool Step(double budgetMs)
            {
                if (Result != null) return true;
                // Without a ZDO manager nothing is read, and the same step can be retried later.
                if (ZDOMan.instance == null) return false;

                if (_all == null)
                {
                    // Taking a snapshot list is the simplest way to hold onto the
                    // objects across frames.
                    var dict = Traverse.Create(ZDOMan.instance).Field("m_objectsByID").GetValue<Dictionary<ZDOID, ZDO>>();
                    // Objects added or removed after this snapshot are not seen by this scan.
                    _all = dict != null ? dict.Values.ToList() : new List<ZDO>();
                }

                var sw = Stopwatch.StartNew();
                while (_at < _all.Count)
                {
                    // The clock is read only between batches of 2000, so a slice can run past the
                    // budget by up to one batch.
                    for (int n = 0; n < 2000 && _at < _all.Count; n++, _at++) Take(_all[_at]);
                    if (sw.Elapsed.TotalMilliseconds > budgetMs) return false;
                }
                Result = Finish();
                // The snapshot is dropped once the result exists; later calls return at the first
                // check.
                _all = null;
                return true;
            }

            private void Take(ZDO z)
            {
                if (z == null || !z.IsValid()) return;
                Looked++;
                var p = z.GetPosition();
                // Objects at sky heights never claim ground.
                if (HeightLayers.Sky(p.y)) return;

                if (Access.IsWard(z))
                {
                    // A ward is always a 32 square and is not also counted as a base piece.
                    _wards.Add(new KeepOut { X = p.x, Z = p.z, R = 32f, Square = true, Kind = "ward", OnRoad = InCorridor(p), Pieces = 1 });
                    return;
                }
                // A portal is noted here and still falls through, so a player-built portal also
                // counts toward its cell.
                if (Access.IsPortal(z)) _portals.Add(p);

                if (z.GetLong(ZDOVars.s_creator, 0L) == 0L || !RoadTerritory.CountsAsBase(z.GetPrefab()))
                    return;

                PiecesFound++;
                // Cell x goes in the high 32 bits and cell z in the low 32; the cast through uint
                // keeps a negative z from filling the x bits. Example: x -20, z 40 gives cells -2
                // and 2, key (-2 << 32) ^ 2.
                var key = ((long)Mathf.FloorToInt(p.x / PieceCell) << 32) ^ (uint)Mathf.FloorToInt(p.z / PieceCell);
                if (!_cells.TryGetValue(key, out var cell)) _cells[key] = cell = new List<Vector2>();
                cell.Add(new Vector2(p.x, p.z));
                // One piece inside the corridor is enough to flag its whole cell as on a road.
                if (InCorridor(p)) _cellOnRoad[key] = true;
            }

            private bool InCorridor(Vector3 p)
            {
                if (_against == null || !_against.Nearest(p.x, p.z, out var h, 14f)) return false;
                // Inside the paved width plus 1 m counts as on the road, searched only 14 m out.
                return h.Distance < h.Road.Width * 0.5f + 1f;
            }

            private List<KeepOut> Finish()
            {
                var result = new List<KeepOut>(_wards);

                // A portal ring's own radius. A ward holding it already covers the
                // same ground, so the portal is counted once.
                var pr = PortalWard.Radius;
                foreach (var p in _portals)
                {
                    // A portal standing inside any ward is dropped, since the ward already covers
                    // it.
                    if (pr <= 0f || _wards.Any(w => w.Holds(p.x, p.z, 0f))) continue;
                    result.Add(new KeepOut { X = p.x, Z = p.z, R = pr, Kind = "mini", OnRoad = InCorridor(p), Pieces = 1 });
                }

                // Cells are walked in key order so the result comes out the same whatever order
                // the dictionary holds.
                foreach (var cell in _cells.OrderBy(kv => kv.Key))
                {
                    var pts = cell.Value;
                    var c = Vector2.zero;
                    foreach (var q in pts) c += q;
                    c /= pts.Count;
                    float spread = 0f;
                    // Spread is the farthest piece from the centroid. Example: pieces at (0,0) and
                    // (4,0) give centre (2,0), spread 2, R 5.0.
                    foreach (var q in pts) spread = Mathf.Max(spread, (q - c).magnitude);
                    result.Add(new KeepOut
                    {
                        X = Mathf.Round(c.x * 10f) / 10f, Z = Mathf.Round(c.y * 10f) / 10f,
                        R = Mathf.Ceil((spread + PieceBuffer) * 10f) / 10f,
                        Kind = "base", OnRoad = _cellOnRoad.ContainsKey(cell.Key), Pieces = pts.Count,
                    });
                }
                return result;
            }
        }
        public static string Describe(List<KeepOut> keep)
        {
            if (keep == null) return "none";
            return string.Format("{0} wards, {1} portal mini wards, {2} base circles ({3} pieces)",
                keep.Count(k => k.Kind == "ward"), keep.Count(k => k.Kind == "mini"),
                keep.Count(k => k.Kind == "base"), keep.Where(k => k.Kind == "base").Sum(k => k.Pieces));
        }

        /// <summary>How close to a road's centre line a keep-out may not come.</summary>
        public static float Band(Road r) => r.Width * 0.5f + 0.5f + 2.5f;

        /// <summary>Where a configured road sits inside territory.</summary>
        public sealed class Conflict
        {
            public int Road;
            public float From, To;          // chainage span on the road
            public KeepOut With;
        }

        /// <summary>
        /// Every stretch of a road that comes within reach of a keep-out - the ones the
        /// road was drawn with, plus any now standing on a road. The rest of the road is
        /// left exactly as it is.
        /// </summary>
        public static List<Conflict> Check(RoadGraph g, List<KeepOut> now)
        {
            var conflicts = new List<Conflict>();
            if (g == null) return conflicts;
            // The remembered inventory wins; the current one is used only when there is none.
            // Either is copied, so adding below leaves the graph's list untouched.
            var baseline = new List<KeepOut>((g.Keep ?? now ?? new List<KeepOut>()));
            // Beside a remembered inventory, only new keep-outs standing on a road are added.
            if (g.Keep != null && now != null) baseline.AddRange(now.Where(k => k.OnRoad));
            if (baseline.Count == 0) return conflicts;
            var index = new KeepIndex(baseline, 8f);

            for (int ri = 0; ri < g.Roads.Count; ri++)
            {
                var r = g.Roads[ri];
                // Ferries and roads without a proper line are not checked.
                if (r.Kind == "ferry" || r.Count < 2) continue;
                float band = Band(r);
                bool fromSite = IsSite(r.From);
                bool toSite = IsSite(r.To);
                Conflict open = null;
                // Sampled every 2 m; the last sample is clamped to the road's end.
                for (float t = 0; t <= r.Length + 0.01f; t += 2f)
                {
                    var s = r.PointAt(Mathf.Min(t, r.Length));
                    // Within 15 m of a settlement end the band drops to 0, so those samples are
                    // not checked. && binds before ||, and ?: comes last.
                    float b = fromSite && t < SiteEnd || toSite && r.Length - t < SiteEnd ? 0f : band;
                    KeepOut hit = null;
                    // The first keep-out found is used; others at the same point are ignored.
                    foreach (int i in index.Near(s.x, s.y)) if (baseline[i].Distance(s.x, s.y) < b) { hit = baseline[i]; break; }
                    if (hit != null)
                    {
                        // A stretch opens at the first hit and is extended by later hits, even
                        // against another keep-out, keeping the first as With.
                        if (open == null) conflicts.Add(open = new Conflict { Road = ri, From = t, To = t, With = hit });
                        else open.To = t;
                    }
                    else if (open != null && t - open.To > 30f) open = null;
                }
            }
            return conflicts;
        }

        /// <summary>
        /// Any non-empty id that is not a junction, bridge, pier, end, camp or plain road counts as
        /// a settlement.
        /// </summary>
        public static bool IsSite(string id) => !string.IsNullOrEmpty(id)
            && !id.StartsWith("junction:") && !id.StartsWith("bridge:") && !id.StartsWith("pier:")
            && !id.StartsWith("end:") && !id.StartsWith("camp:") && id != "road";

        /// <summary>
        /// What the next pass remembers: the inventory it already had plus whatever a
        /// conflict was found with. Without a known inventory, what stands now is taken.
        /// </summary>
        public static List<KeepOut> Merge(List<KeepOut> known, List<KeepOut> now, List<Conflict> conflicts)
        {
            // With no inventory yet, the current list is copied, or an empty one when it is null.
            if (known == null) return new List<KeepOut>(now ?? new List<KeepOut>());
            var merged = new List<KeepOut>(known);
            // Known entries are never dropped; a keep-out already present is not added twice.
            foreach (var c in conflicts) if (!merged.Contains(c.With)) merged.Add(c.With);
            return merged;
        }
    }
}
