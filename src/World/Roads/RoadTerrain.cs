/*
 * Shapes terrain heightmaps to fit a road graph and the player's own path segments. Each road
 * polyline becomes a height profile sampled once per metre, graded against the ground, its pinned
 * ends and the earlier roads it meets; FieldAt then blends these profiles into a height and weight
 * at any point, which ApplyTo writes into heightmap vertices and the paint mask. Use installs a
 * graph, EnsureBuilt builds profiles lazily in road-index order into Network, and every
 * non-skipped strip is bucketed into a spatial Index that Near, FieldAt and AnyNear read. TickRedo
 * rebuilds queued profiles over several calls and cascades to later roads graded against them,
 * while Poke marks the heightmaps under a changed strip. All state is static, and Near reuses one
 * buffer, so its result must be used up before the next Near call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.World.Builds;
using Object = UnityEngine.Object;

namespace ValheimMMO.World.Roads;

/// A clean ribbon under every road. Each road gets its own height profile
/// (its own grade, its own crown, its own shoulder), blended into the terrain
/// heightmaps as a band around the road's centreline.
public static class RoadTerrain
{
    /// <summary>
    /// Steepest rise per horizontal metre for network roads: 0.08 is 8 cm of height per metre
    /// travelled.
    /// </summary>
    public const float MaxGrade = 0.08f;
    /// <summary>
    /// The looser grade passed to Solve as gLocal; bend factors scale it down on curves, and it
    /// sets the slope of the cone that widens the band around a far-off pin.
    /// </summary>
    public const float LocalGrade = 0.12f;
    /// <summary>
    /// Height added at the centreline, falling to zero at the strip edge as 1 - d²/Half².
    /// </summary>
    public const float Crown = 0.05f;
    // The shoulder widens with the height difference between road and ground.
    public const float MinShoulder = 2.5f;
    /// <summary>
    /// Shoulder margin is MinShoulder + ShoulderPerMetre * |profile - ground|, clamped to [2.5, 9]:
    /// a road 1 m above the ground fades out over 5 m, one 4 m above over the full 9 m.
    /// </summary>
    public const float MaxShoulder = 9f;
    public const float ShoulderPerMetre = 2.5f;
    // The player's own personal roads.
    public const float PlayerMaxGrade = 0.12f;

    // How far a smoothed target may drift from the ground.
    public const float SoftBand = 0.75f;
    // How far a profile may cut into or lift above the ground.
    public const float CapBand = 1.5f;
    // The bend factor at or below which a road counts as a near-reversal.
    public const float Hairpin = 0.4f;
    // The grade tier the solver relaxes to when a profile cannot be met.
    public const float SteepTier = 0.14f;
    public const float WideCap = 2.5f;
    // Ground is kept this far below a bridge deck.
    public const float UnderDeck = 0.1f;
    public const int PaintOrder = 4100;

    // Terrain
    private static RoadGraph _graph;
    /// <summary>
    /// Null when the graph has no keeps, and KeepFade then returns 1 everywhere.
    /// </summary>
    private static KeepIndex _keep;
    /// <summary>
    /// Cleared by Use and set at the start of EnsureBuilt, so profiles are built once per graph.
    /// </summary>
    private static bool _built;
    /// <summary>
    /// Side of the square index cells in metres; each segment is registered in every cell its
    /// padded box touches, so a point query reads only its own cell.
    /// </summary>
    private const float IndexCell = 16f;
    // Heightmap vertices reshaped so far.
    public static int Applied;

    /// <summary>
    /// One strip per graph road at the same index, skipped bridge and ferry strips included, so
    /// Network[i] always corresponds to _graph.Roads[i].
    /// </summary>
    private static readonly List<Strip> Network = new();
    /// <summary>
    /// Keyed by the caller's segment key; unlike Network, Use keeps these and re-indexes them.
    /// </summary>
    private static readonly Dictionary<long, Strip> PlayerStrips = new();
    private static float _water = 30f;
    /// <summary>
    /// Cell key from Key(cx, cz) to the segments touching that cell; removal leaves empty lists in
    /// place.
    /// </summary>
    private static readonly Dictionary<long, List<Seg>> Index = new();
    /// <summary>
    /// Returned by Near; entry m is always NearPool[m], so hits are reused rather than allocated
    /// per query.
    /// </summary>
    private static readonly List<NearHit> NearBuf = new();
    private static readonly List<NearHit> NearPool = new();
    /// <summary>
    /// Two entries per bridge road: each end position with the deck height reported for it.
    /// </summary>
    private static readonly List<KeyValuePair<Vector2, float>> _decks = new();
    /// <summary>
    /// Sorted so TickRedo handles the lowest road index first; later roads are graded against
    /// earlier ones, so an earlier profile must be final before a later one is rebuilt.
    /// </summary>
    private static readonly SortedSet<int> Redo = new();
    /// <summary>
    /// Scratch list for FieldAt, cleared on every call.
    /// </summary>
    private static readonly List<Layer> Layers = new();
    /// <summary>
    /// Harmony accessor for the heightmap's private height list, an (m_width + 1)² grid stored
    /// relative to the transform's y.
    /// </summary>
    private static readonly AccessTools.FieldRef<Heightmap, List<float>> Heights =
        AccessTools.FieldRefAccess<Heightmap, List<float>>("m_heights");
    private static readonly AccessTools.FieldRef<Heightmap, Texture2D> PaintMask =
        AccessTools.FieldRefAccess<Heightmap, Texture2D>("m_paintMask");
    private static readonly AccessTools.FieldRef<Heightmap, bool> DistantLod =
        AccessTools.FieldRefAccess<Heightmap, bool>("m_isDistantLod");

    /// <summary>
    /// One road's or player segment's profile: P the rounded polyline, S the cumulative distance at
    /// each point, H the heights at each whole metre of that distance, Half the half-width plus 0.5
    /// m, and bounds padded by the widest shoulder.
    /// </summary>
    public sealed class Strip
    {
        public Road Road;
        public List<Vector2> P = new();
        public float[] S;
        public float[] H;
        public float Half;
        public float MinX, MinZ, MaxX, MaxZ;
        /// <summary>
        /// How far the final height may leave the ground; unlimited for roads, 0.6 m for player
        /// strips.
        /// </summary>
        public float MaxChange = float.MaxValue;
        // Pinned endpoint heights: a bridge deck end or a camp's ground.
        public float? Pin0, Pin1;
        public bool Player;
        public bool Paved;
        /// <summary>
        /// Set for bridges, ferries and roads of fewer than two points; such strips get an empty H
        /// and stay out of the index.
        /// </summary>
        public bool Skip;
        /// <summary>
        /// Road index for network strips and 100000 for player strips; FieldAt applies higher
        /// orders later, so they win where strips overlap.
        /// </summary>
        public int Order;
    }

    /// <summary>
    /// d is the distance to the strip, along the distance along it at the nearest point.
    /// </summary>
    private sealed class NearHit { public Strip s; public float d, along; }

    /// <summary>
    /// One strip's contribution at a point: its weight and the height it asks for.
    /// </summary>
    private struct Layer
    {
        public Strip S;
        public int Order;
        public float W;
        public float H;
    }

    private struct Seg
    {
        public Strip S;
        public int I;
    }

    // ---- Spatial index: every strip segment, bucketed into IndexCell squares. ----
    private static long Key(int cx, int cz) => (long)cx << 32 ^ (uint)cz;

    /// <summary>
    /// Adds or removes every segment of a strip in every cell its box touches, padded by Half +
    /// MaxShoulder + 0.5 m so that any point FieldAt could weight finds the strip in its own cell.
    /// Removal walks the same cells from the strip's own points and drops all its entries, so it
    /// must be passed the same object that was added.
    /// </summary>
    private static void AddToIndex(Strip s, bool add)
    {
        float pad = s.Half + MaxShoulder + 0.5f;
        for (int i = 0; i + 1 < s.P.Count; i++)
        {
            var a = s.P[i];
            var b = s.P[i + 1];
            int cx0 = Mathf.FloorToInt((Mathf.Min(a.x, b.x) - pad) / IndexCell);
            int cx1 = Mathf.FloorToInt((Mathf.Max(a.x, b.x) + pad) / IndexCell);
            int cz0 = Mathf.FloorToInt((Mathf.Min(a.y, b.y) - pad) / IndexCell);
            int cz1 = Mathf.FloorToInt((Mathf.Max(a.y, b.y) + pad) / IndexCell);
            for (int cx = cx0; cx <= cx1; cx++)
                for (int cz = cz0; cz <= cz1; cz++)
                {
                    long k = Key(cx, cz);
                    if (!Index.TryGetValue(k, out var l))
                    {
                        // On removal a missing cell has nothing to drop, and no empty list is
                        // created.
                        if (!add) continue;
                        Index[k] = l = new List<Seg>();
                    }
                    if (add) l.Add(new Seg { S = s, I = i });
                    else l.RemoveAll(g => g.S == s);
                }
        }
    }

    // The nearest point of each strip indexed in the cell around (x, z). The list is reused.
    private static List<NearHit> Near(float x, float z, Strip only = null)
    {
        NearBuf.Clear();
        // Only the query point's cell is read, which is enough because AddToIndex padded every
        // segment's box.
        if (!Index.TryGetValue(Key(Mathf.FloorToInt(x / IndexCell), Mathf.FloorToInt(z / IndexCell)), out var segs))
            return NearBuf;
        var q = new Vector2(x, z);
        foreach (var seg in segs)
        {
            if (only != null && seg.S != only) continue;
            var a = seg.S.P[seg.I];
            var ab = seg.S.P[seg.I + 1] - a;
            float len2 = ab.sqrMagnitude;
            // Projects q onto the segment, clamped to its ends; a segment shorter than 1 mm uses
            // its start point.
            float t = len2 < 1e-06f ? 0f : Mathf.Clamp01(Vector2.Dot(q - a, ab) / len2);
            float d = (a + ab * t - q).magnitude;
            // Distance along the strip: the cumulative distance at the segment's start plus the
            // projected part of its length.
            float along = seg.S.S[seg.I] + t * Mathf.Sqrt(len2);
            NearHit hit = null;
            // A strip with several segments in the cell keeps one hit, the nearest over all of
            // them.
            for (int m = 0; m < NearBuf.Count; m++)
                if (NearBuf[m].s == seg.S) { hit = NearBuf[m]; break; }
            if (hit == null)
            {
                // Grows the pool only when this query needs more hits than any earlier one did.
                if (NearPool.Count <= NearBuf.Count) NearPool.Add(new NearHit());
                hit = NearPool[NearBuf.Count];
                hit.s = seg.S;
                hit.d = float.MaxValue;
                NearBuf.Add(hit);
            }
            if (d < hit.d) { hit.d = d; hit.along = along; }
        }
        return NearBuf;
    }

    public static int StripCount => Network.Count + PlayerStrips.Count;
    public static bool On => _graph != null;
    /// <summary>
    /// Falls back to 30 when no zone system exists.
    /// </summary>
    private static float Water => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    /// <summary>
    /// The world generator's height, not the edited heightmap; 0 before a generator exists.
    /// </summary>
    private static float Base(float x, float z)
        => WorldGenerator.instance == null ? 0f : WorldGenerator.instance.GetHeight(x, z);
    /// <summary>
    /// Smoothstep on [0, 1]: 0.5 maps to 0.5 and 0.25 to 0.15625.
    /// </summary>
    private static float Smooth01(float t)
    {
        t = Mathf.Clamp01(t);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Installs a graph (or null to turn roads off), drops every network profile, index entry and
    /// queued rebuild, and keeps player strips.
    /// </summary>
    public static void Use(RoadGraph g)
    {
        _graph = g;
        _keep = g?.Keep != null && g.Keep.Count > 0 ? new KeepIndex(g.Keep, 6f) : null;
        Network.Clear();
        Redo.Clear();
        Index.Clear();
        foreach (var p in PlayerStrips.Values) AddToIndex(p, true);   // players walked in before the world loaded
        _built = false;                                               // rebuilt lazily over the NEW graph on first use
        // Pokes every loaded heightmap and resets grass near the local player so the new state can
        // show.
        PokeAll();
    }
    private static void EnsureBuilt()
    {
        // Nothing is built until a graph and a world generator both exist.
        if (_built || _graph == null || WorldGenerator.instance == null) return;
        _built = true;
        _water = Water;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Deck ends are gathered before any profile, so DeckAt can pin road ends to them.
        _decks.Clear();
        foreach (var road in _graph.Roads)
        {
            if (!road.Bridge || road.Count < 2) continue;
            RoadBridges.DeckEnds(road, out float d0, out float d1);
            _decks.Add(new(road.At(0), d0));
            _decks.Add(new(road.At(road.Count - 1), d1));
        }
        // Roads are built in index order and each is indexed at once, so Make, given Network, sees
        // exactly the earlier roads.
        for (int r = 0; r < _graph.Roads.Count; r++)
        {
            var strip = MakeNetwork(r);
            Network.Add(strip);
            if (!strip.Skip) AddToIndex(strip, true);
        }
        Plugin.Log.LogInfo($"Roads: {Network.Count} road profiles made in {watch.ElapsedMilliseconds} ms");
    }

    // The height a road end must meet: a bridge deck end within 1.5 m, else a camp's ground.
    private static float? DeckAt(Vector2 p)
    {
        // 2.25 is 1.5 m squared.
        foreach (var deck in _decks)
            if ((deck.Key - p).sqrMagnitude < 2.25f) return deck.Value;
        // Otherwise the height TerrainShaper.CampGround reports for the point, if it reports one.
        if (TerrainShaper.CampGround(p.x, p.y, out float ground)) return ground;
        return null;
    }

    /// <summary>
    /// Builds road r's strip and records its end pins so CampsChanged can later detect a change.
    /// </summary>
    private static Strip MakeNetwork(int r)
    {
        var road = _graph.Roads[r];
        var pts = new List<Vector2>();
        for (int i = 0; i < road.Count; i++) pts.Add(road.At(i));
        // A skipped strip keeps its raw points with zero distances and an empty H; every caller
        // checks Skip before calling Profile on it.
        if (road.Bridge || road.Ferry || pts.Count < 2)
            return new Strip { Road = road, P = pts, Skip = true, Order = r, S = new float[pts.Count], H = new float[0] };
        float? pin0 = DeckAt(pts[0]);
        float? pin1 = DeckAt(pts[pts.Count - 1]);
        var s = Make(pts, road.Width, MaxGrade, Network, r, pin0, pin1, CapBand);
        s.Road = road;
        s.Pin0 = pin0;
        s.Pin1 = pin1;
        // Paved only for kind "road" with an end within 120 m of a camp.
        s.Paved = road.Kind == "road" && NearTown(pts);
        return s;
    }

    public static int RedoPending => Redo.Count;

    // Rebuilds queued road profiles, lowest index first, within a time budget.
    public static void TickRedo(float budgetMs)
    {
        if (Redo.Count == 0) return;
        // With the graph gone or not yet built the queued indices mean nothing, so they are
        // dropped.
        if (_graph == null || !_built) { Redo.Clear(); return; }
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (Redo.Count > 0)
        {
            int i = Redo.Min;
            Redo.Remove(i);
            if (i >= Network.Count) continue;
            var old = Network[i];
            // The index must hold only the current strip, so the old one leaves before the rebuild
            // and the new one joins after it.
            if (!old.Skip) AddToIndex(old, false);
            var now = MakeNetwork(i);
            Network[i] = now;
            if (!now.Skip) AddToIndex(now, true);
            // Both old and new areas are poked, so ground under either shape is reshaped again.
            if (!old.Skip) Poke(old);
            if (!now.Skip) Poke(now);
            // Later roads that meet this one were graded against it.
            for (int j = i + 1; j < Network.Count; j++)
            {
                // Later roads whose box misses the union of the old and new boxes cannot meet this
                // road and are not checked.
                var later = Network[j];
                if (later.Skip || Redo.Contains(j)) continue;
                if (later.MaxX < Mathf.Min(old.MinX, now.MinX) || later.MinX > Mathf.Max(old.MaxX, now.MaxX)
                    || later.MaxZ < Mathf.Min(old.MinZ, now.MinZ) || later.MinZ > Mathf.Max(old.MaxZ, now.MaxZ)) continue;
                if (!now.Skip && JunctionChanged(now, later)) Redo.Add(j);
            }
            // The budget is checked after each rebuild, so every call rebuilds at least one queued
            // road, even with a zero budget.
            if (watch.Elapsed.TotalMilliseconds >= budgetMs) break;
        }
    }

    /// <summary>
    /// Walks the later road every 3 m, its end included, and reports whether any sample comes
    /// within both half-widths + 2.5 m (the distance Make follows a junction at) + 2 m of the new
    /// strip.
    /// </summary>
    private static bool JunctionChanged(Strip now, Strip later)
    {
        float reach = later.Half + now.Half + 2.5f + 2f;
        float length = later.S[later.P.Count - 1];
        for (float k = 0f; ; k += 3f)
        {
            float along = Mathf.Min(k, length);
            var p = PointAt(later, along);
            foreach (var hit in Near(p.x, p.y, now))
                if (hit.d <= reach) return true;
            if (along >= length) return false;
        }
    }

    /// <summary>
    /// Only the two end points are tested against each camp, at 120 m.
    /// </summary>
    private static bool NearTown(List<Vector2> pts)
    {
        foreach (var camp in Camps.All)
        {
            var c = new Vector2(camp.Position.x, camp.Position.z);
            if ((pts[0] - c).magnitude < 120f || (pts[pts.Count - 1] - c).magnitude < 120f) return true;
        }
        return false;
    }

    /// <summary>
    /// Rounds the corners, measures the strip, samples ground and junction heights once per metre,
    /// smooths them into targets and hands everything to Solve.
    /// </summary>
    private static Strip Make(List<Vector2> pts, float width, float grade, List<Strip> earlier, int order,
                              float? pin0 = null, float? pin1 = null, float cap = 1.5f)
    {
        pts = Rounded(pts);
        var s = new Strip { P = pts, Half = width * 0.5f + 0.5f, Order = order };
        s.S = new float[pts.Count];
        for (int i = 1; i < pts.Count; i++) s.S[i] = s.S[i - 1] + Vector2.Distance(pts[i - 1], pts[i]);
        float pad = s.Half + MaxShoulder;
        s.MinX = s.MinZ = float.MaxValue;
        s.MaxX = s.MaxZ = float.MinValue;
        foreach (var p in pts)
        {
            s.MinX = Mathf.Min(s.MinX, p.x - pad);
            s.MaxX = Mathf.Max(s.MaxX, p.x + pad);
            s.MinZ = Mathf.Min(s.MinZ, p.y - pad);
            s.MaxZ = Mathf.Max(s.MaxZ, p.y + pad);
        }
        float length = s.S[pts.Count - 1];
        // One sample per metre, the last clamped to the length: a 10.4 m strip gives n = 12 with
        // samples at 0, 1, …, 10 and 10.4.
        int n = Mathf.Max(2, Mathf.CeilToInt(length) + 1);
        var at = new float[n];
        var ground = new float[n];
        var pinValue = new float[n];
        var pinned = new bool[n];
        for (int i = 0; i < n; i++)
        {
            at[i] = Mathf.Min(i, length);
            var p = PointAt(s, at[i]);
            ground[i] = Ground(p.x, p.y);
            pinValue[i] = ground[i];
            // With no earlier strips there are no junctions, and the targets follow the ground
            // alone.
            if (earlier == null) continue;
            // Where an earlier road is met, follow its profile.
            float best = float.MaxValue;
            foreach (var hit in Near(p.x, p.y))
            {
                // Only earlier, non-player, non-skipped strips within both half-widths + 2.5 m
                // count; best keeps the nearest of them.
                if (hit.s.Player || hit.s.Skip || hit.s.Order >= order
                    || hit.d > hit.s.Half + s.Half + 2.5f || hit.d >= best) continue;
                float other = Profile(hit.s, hit.along);
                // Inside samples follow a junction only when its height is within cap of the
                // ground here; the two end samples always follow.
                if (i != 0 && i != n - 1 && Mathf.Abs(other - ground[i]) > cap) continue;
                best = hit.d;
                pinValue[i] = other;
                pinned[i] = true;
            }
        }
        // An explicit end pin overrides any junction height found at that end.
        if (pin0.HasValue) { pinValue[0] = pin0.Value; pinned[0] = true; }
        if (pin1.HasValue) { pinValue[n - 1] = pin1.Value; pinned[n - 1] = true; }
        var target = new float[n];
        for (int i = 0; i < n; i++)
        {
            if (pinned[i]) { target[i] = pinValue[i]; continue; }
            float sum = 0f;
            int count = 0;
            // Unpinned targets average pinValue over the 17 samples within 8 m, then clamp to
            // SoftBand: a nearby junction 2 m above ground can lift a target by no more than 0.75
            // m.
            for (int k = Mathf.Max(0, i - 8); k <= Mathf.Min(n - 1, i + 8); k++) { sum += pinValue[k]; count++; }
            target[i] = Mathf.Clamp(sum / count, ground[i] - SoftBand, ground[i] + SoftBand);
        }
        // BendCaps with g = 1 yields factors in [0.15, 1], which Solve multiplies by the local
        // grade.
        s.H = Solve(ground, target, pinValue, pinned, at, cap, grade, Mathf.Max(grade, LocalGrade), BendCaps(s, at, 1f));
        return s;
    }

    // Per sample, a factor that tightens the grade on sharp bends.
    private static float[] BendCaps(Strip s, float[] at, float g)
    {
        // Curvature at each interior point: radius ≈ mean of the two segment lengths / turn angle,
        // and the factor is the share of that radius left at the inner edge. With 2 m segments
        // turning 0.5 rad the radius is 4 m; a half-width of 3 puts the inner edge at 2.5, giving
        // (4 - 2.5) / 4 = 0.375, below Hairpin.
        int n = at.Length;
        var caps = new float[n];
        for (int i = 0; i < n; i++) caps[i] = float.MaxValue;
        float inner = s.Half - 0.5f;
        for (int i = 1; i + 1 < s.P.Count; i++)
        {
            var a = s.P[i] - s.P[i - 1];
            var b = s.P[i + 1] - s.P[i];
            float la = a.magnitude, lb = b.magnitude;
            if (la < 0.001f || lb < 0.001f) continue;
            float turn = Mathf.Abs(Vector2.SignedAngle(a, b)) * Mathf.Deg2Rad;
            if (turn < 0.001f) continue;
            float radius = (la + lb) * 0.5f / turn;
            float c = g * Mathf.Max(0.15f, Mathf.Clamp01((radius - inner) / radius));
            // The factor covers half of each adjacent segment plus 2 m either way.
            float from = s.S[i] - la * 0.5f - 2f;
            float to = s.S[i] + lb * 0.5f + 2f;
            // Starting at floor(from) works because sample k sits at k metres, all but the last.
            for (int k = Mathf.Max(0, Mathf.FloorToInt(from)); k < n && at[k] <= to; k++)
                caps[k] = Mathf.Min(caps[k], c);
        }
        var result = new float[n];
        for (int i = 0; i < n; i++)
            result[i] = Mathf.Min(g, i == 0 ? caps[0] : Mathf.Min(caps[i], caps[i - 1]));
        return result;
    }

    // Fits a profile to the targets within a band around the ground and a grade limit,
    // relaxing the grade and widening the band where no such profile exists.
    private static float[] Solve(float[] ground, float[] target, float[] pinValue, bool[] pinned, float[] at,
                                 float cap, float gBase, float gLocal, float[] bend = null)
    {
        // Builds, per sample, a lower and upper height envelope that honours the ground band, the
        // pins and the slope limit; while the envelope crosses anywhere, it loosens the slope and
        // band within 30 m of the conflict and tries again, for up to 24 passes. A profile is then
        // fitted to the targets inside that envelope.
        int n = ground.Length;
        var slope = new float[n];
        // With gBase 0.08, gLocal 0.12 and a bend factor of 0.375 the slope limit is 0.045.
        for (int i = 0; i < n; i++) slope[i] = bend != null ? Mathf.Min(gBase, gLocal * bend[i]) : gBase;
        var lo = new float[n];
        var hi = new float[n];
        var band = new float[n];
        for (int i = 0; i < n; i++) band[i] = cap;
        for (int pass = 0; pass < 24; pass++)
        {
            for (int i = 0; i < n; i++)
            {
                lo[i] = ground[i] - band[i];
                hi[i] = ground[i] + band[i];
            }
            // A pin far off the ground widens the band around it so the road can reach it.
            for (int q = 0; q < n; q++)
            {
                // For a pin 4 m above the ground, a sample 10 m away may now reach up to pin -
                // 0.12 * 10, within 1.2 m of the pin; the cone reaches 60 m each way.
                if (!pinned[q] || Mathf.Abs(pinValue[q] - ground[q]) <= cap) continue;
                float v = pinValue[q];
                for (int k = q; k >= 0 && at[q] - at[k] <= 60f; k--)
                {
                    hi[k] = Mathf.Max(hi[k], v - gLocal * (at[q] - at[k]));
                    lo[k] = Mathf.Min(lo[k], v + gLocal * (at[q] - at[k]));
                }
                for (int k = q + 1; k < n && at[k] - at[q] <= 60f; k++)
                {
                    hi[k] = Mathf.Max(hi[k], v - gLocal * (at[k] - at[q]));
                    lo[k] = Mathf.Min(lo[k], v + gLocal * (at[k] - at[q]));
                }
            }
            for (int i = 0; i < n; i++)
                if (pinned[i]) lo[i] = hi[i] = pinValue[i];
            // The forward and backward sweeps stop hi from rising, or lo from falling, faster than
            // the slope allows between samples; a sample left with lo > hi has no height meeting
            // band, pins and grade together.
            for (int i = 1; i < n; i++)
            {
                float step = slope[i] * (at[i] - at[i - 1]);
                hi[i] = Mathf.Min(hi[i], hi[i - 1] + step);
                lo[i] = Mathf.Max(lo[i], lo[i - 1] - step);
            }
            for (int i = n - 2; i >= 0; i--)
            {
                float step = slope[i + 1] * (at[i + 1] - at[i]);
                hi[i] = Mathf.Min(hi[i], hi[i + 1] + step);
                lo[i] = Mathf.Max(lo[i], lo[i + 1] - step);
            }
            bool infeasible = false;
            // Relaxed grade tier: passes 0–3 use gLocal, 4–17 SteepTier, and 18 on allow 0.35.
            float tier = pass < 4 ? gLocal : pass < 18 ? SteepTier : 0.35f;
            bool late = pass >= 14;
            for (int i = 0; i < n; i++)
            {
                if (lo[i] <= hi[i] + 0.0001f) continue;
                infeasible = true;
                for (int k = 0; k < n; k++)
                {
                    if (Mathf.Abs(at[k] - at[i]) > 30f) continue;
                    // Hairpins keep gLocal scaled by their bend until pass 18, then the full
                    // gLocal; from pass 14, other bends whose scaled tier falls below SteepTier
                    // are raised to it. Slopes only ever grow, because of the Max below.
                    float relaxed = bend == null ? tier
                        : bend[k] <= Hairpin ? (pass >= 18 ? gLocal : gLocal * bend[k])
                        : late && tier * bend[k] < SteepTier ? Mathf.Min(tier, SteepTier)
                        : tier * bend[k];
                    slope[k] = Mathf.Max(slope[k], relaxed);
                    // From pass 8 the band also widens to min(2.5, 2 · cap): 2.5 m for a cap of
                    // 1.5, 1.2 m for a player's 0.6.
                    if (pass >= 8) band[k] = Mathf.Max(band[k], Mathf.Min(2.5f, cap * 2f));
                }
            }
            if (!infeasible) break;
        }
        // Samples still crossed after the last pass collapse to the midpoint of lo and hi.
        for (int i = 0; i < n; i++)
            if (lo[i] > hi[i]) lo[i] = hi[i] = (lo[i] + hi[i]) * 0.5f;
        var forward = new float[n];
        var backward = new float[n];
        // Two greedy passes each clamp the target into the envelope and within one slope step of
        // the previous value; averaging them cancels the lag each direction has.
        forward[0] = Mathf.Clamp(target[0], lo[0], hi[0]);
        for (int i = 1; i < n; i++)
        {
            float step = slope[i] * (at[i] - at[i - 1]);
            forward[i] = Mathf.Clamp(target[i], Mathf.Max(lo[i], forward[i - 1] - step), Mathf.Min(hi[i], forward[i - 1] + step));
        }
        backward[n - 1] = Mathf.Clamp(target[n - 1], lo[n - 1], hi[n - 1]);
        for (int i = n - 2; i >= 0; i--)
        {
            float step = slope[i + 1] * (at[i + 1] - at[i]);
            backward[i] = Mathf.Clamp(target[i], Mathf.Max(lo[i], backward[i + 1] - step), Mathf.Min(hi[i], backward[i + 1] + step));
        }
        var mid = new float[n];
        for (int i = 0; i < n; i++) mid[i] = (forward[i] + backward[i]) * 0.5f;
        var smooth = (float[])mid.Clone();
        // A 1-2-1 smoothing of the inner samples, clamped back into the envelope; both ends stay
        // as averaged.
        for (int i = 1; i + 1 < n; i++)
            smooth[i] = Mathf.Clamp((mid[i - 1] + 2f * mid[i] + mid[i + 1]) * 0.25f, lo[i], hi[i]);
        return smooth;
    }

    // Three rounds of corner cutting.
    private static List<Vector2> Rounded(List<Vector2> pts)
    {
        // Lines of two points, such as player segments, stay straight.
        if (pts.Count < 3) return pts;
        var cur = pts;
        for (int round = 0; round < 3; round++)
        {
            // Corner cutting keeps both ends and puts points at a quarter and three quarters of
            // every segment, doubling the count each round: 3 points become 6, 12, then 24.
            var next = new List<Vector2>(cur.Count * 2) { cur[0] };
            for (int i = 0; i + 1 < cur.Count; i++)
            {
                next.Add(Vector2.Lerp(cur[i], cur[i + 1], 0.25f));
                next.Add(Vector2.Lerp(cur[i], cur[i + 1], 0.75f));
            }
            next.Add(cur[cur.Count - 1]);
            cur = next;
        }
        return cur;
    }

    // Ground height, raised a little where it sits at or under the water line.
    private static float Ground(float x, float z)
    {
        float h = Base(x, z);
        // With water at 30, ground at 28 becomes 28.6, while ground at 29.9 is capped at 30.15.
        return h < _water + 0.1f ? Mathf.Min(_water + 0.15f, h + 0.6f) : h;
    }

    private static Vector2 PointAt(Strip s, float along)
    {
        // Finds the first point whose cumulative distance reaches along; Vector2.Lerp clamps, so a
        // negative along gives P[0], and one past the length falls through to the last point.
        for (int i = 1; i < s.P.Count; i++)
        {
            if (s.S[i] < along) continue;
            float len = s.S[i] - s.S[i - 1];
            return Vector2.Lerp(s.P[i - 1], s.P[i], len > 0.0001f ? (along - s.S[i - 1]) / len : 0f);
        }
        return s.P[s.P.Count - 1];
    }

    private static bool Nearest(Strip s, float x, float z, out float dist, out float along)
    {
        dist = float.MaxValue;
        along = 0f;
        var q = new Vector2(x, z);
        for (int i = 0; i + 1 < s.P.Count; i++)
        {
            var a = s.P[i];
            var ab = s.P[i + 1] - a;
            float len2 = ab.sqrMagnitude;
            float t = len2 < 1e-06f ? 0f : Mathf.Clamp01(Vector2.Dot(q - a, ab) / len2);
            float d = (a + ab * t - q).magnitude;
            if (d < dist) { dist = d; along = s.S[i] + t * Mathf.Sqrt(len2); }
        }
        return dist < float.MaxValue;
    }

    private static float Profile(Strip s, float along)
    {
        // Along, in metres, is used directly as the sample index, matching Make's one-metre
        // spacing; clamping to H.Length - 1.001 keeps i + 1 inside H.
        float t = Mathf.Clamp(along, 0f, s.H.Length - 1.001f);
        int i = (int)t;
        return Mathf.Lerp(s.H[i], s.H[i + 1], t - i);
    }

    // ---- The field, ordered. Strips layer by order; the player's over roads. ----
    public static bool FieldAt(float x, float z, float ground, out float height, out float weight, out Strip strip)
    {
        // Collects every strip whose shoulder reaches the point as a layer, ordered, and blends
        // them from the ground up. The returned height is divided back by the strongest weight so
        // that a caller lerping ground → height by weight gets the blend: one layer of weight 0.5
        // asking for ground + 2 blends to ground + 1, returns height ground + 2, and the lerp
        // lands on ground + 1.
        height = ground;
        weight = 0f;
        strip = null;
        EnsureBuilt();
        Layers.Clear();
        float keepFade = KeepFade(x, z);
        foreach (var nh in Near(x, z))
        {
            var s = nh.s;
            if (s.Skip || nh.d > s.Half + MaxShoulder) continue;
            float profile = Profile(s, nh.along);
            float margin = Mathf.Clamp(MinShoulder + ShoulderPerMetre * Mathf.Abs(profile - ground), MinShoulder, MaxShoulder);
            // Full weight on the road itself, then a smoothstep fall-off across the shoulder
            // margin.
            float w = nh.d <= s.Half ? 1f : 1f - Smooth01((nh.d - s.Half) / margin);
            // Keep fading applies to network roads only, never to player strips.
            if (!s.Player) w *= keepFade;
            if (w <= 0.0001f) continue;
            // The crown lifts the centre by Crown, dropping to zero at the edge; shoulders use the
            // bare profile.
            float h = nh.d <= s.Half ? profile + Crown * (1f - nh.d * nh.d / (s.Half * s.Half)) : profile;
            if (s.MaxChange < float.MaxValue) h = Mathf.Clamp(h, ground - s.MaxChange, ground + s.MaxChange);
            // Layers stay sorted by ascending Order. A new layer goes after every layer of equal
            // or lower order.
            int at = Layers.Count;
            while (at > 0 && Layers[at - 1].Order > s.Order) at--;
            Layers.Insert(at, new Layer { S = s, Order = s.Order, W = w, H = h });
        }
        // False when no strip reaches the point; height then stays at the given ground.
        if (Layers.Count == 0) return false;
        float blended = ground, top = 0f;
        // Each layer pulls the running height towards its own by its weight. The last layer, the
        // one of highest order, therefore has the final say where layers overlap.
        foreach (var layer in Layers)
        {
            blended += (layer.H - blended) * layer.W;
            // The reported strip is the heaviest layer, with later layers winning ties.
            if (layer.W >= top) { top = layer.W; strip = layer.S; }
        }
        weight = top;
        height = ground + (blended - ground) / top;
        return true;
    }

    // A camp moved or changed: queue every road whose end pins no longer match.
    public static void CampsChanged()
    {
        // Every road is rechecked against current camp and deck heights; a change of 1 cm or more
        // in either end pin queues it.
        if (_graph == null || !_built) return;
        for (int i = 0; i < Network.Count; i++)
        {
            var s = Network[i];
            if (s.Skip || s.P.Count < 2) continue;
            var r = _graph.Roads[i];
            if (!SamePin(s.Pin0, DeckAt(r.At(0))) || !SamePin(s.Pin1, DeckAt(r.At(r.Count - 1)))) Redo.Add(i);
        }
    }
    /// <summary>
    /// Equal when both are absent or both are present within 1 cm.
    /// </summary>
    private static bool SamePin(float? a, float? b)
        => a.HasValue == b.HasValue && (!a.HasValue || Mathf.Abs(a.Value - b.Value) < 0.01f);

    /// <summary>
    /// The strongest road weight at the point, keep fading included; player strips never count, and
    /// KeepFade runs only once a weight could raise the result.
    /// </summary>
    public static float SurfaceWeight(float x, float z)
    {
        if (_graph == null && PlayerStrips.Count == 0) return 0f;
        float vein = 0f;
        float keepFade = -1f;
        float ground = Base(x, z);
        foreach (var nh in Near(x, z))
        {
            var s = nh.s;
            if (s.Skip || s.Player || nh.d > s.Half + MaxShoulder) continue;
            float margin = Mathf.Clamp(MinShoulder + ShoulderPerMetre * Mathf.Abs(Profile(s, nh.along) - ground), MinShoulder, MaxShoulder);
            float w = nh.d <= s.Half ? 1f : 1f - Smooth01((nh.d - s.Half) / margin);
            if (w <= vein) continue;
            if (keepFade < 0f) keepFade = KeepFade(x, z);
            vein = Mathf.Max(vein, w * keepFade);
        }
        return vein;
    }
    public static float KeepFade(float x, float z)
    {
        if (_keep == null) return 1f;
        // Full strength away from a keep, fading out over 6 m towards it.
        float clear = _keep.Clearance(x, z);
        // No keep nearby leaves full strength; 3 m of clearance gives Smooth01(0.5) = 0.5.
        return clear == float.MaxValue ? 1f : Smooth01(clear / 6f);
    }
    public static float? SurfaceAt(float x, float z)
    {
        float ground = Base(x, z);
        // A height only where a strip covers the point at full weight, so shoulders return null.
        return FieldAt(x, z, ground, out float target, out float weight, out _) && weight >= 0.999f ? target : null;
    }
    // ---- Player building. Local only. ----
    public static void SetPlayerSegment(long key, Vector3 from, Vector3 to, float width)
    {
        // Make samples the world generator, so nothing happens before one exists.
        if (WorldGenerator.instance == null) return;     // not in a world yet
        _water = Water;
        EnsureBuilt();
        var pts = new List<Vector2> { new(from.x, from.z), new(to.x, to.z) };
        // Segments shorter than 1 m are ignored.
        if ((pts[1] - pts[0]).magnitude < 1f) return;
        // Player strips grade against the network roads, follow them at junctions, and keep within
        // 0.6 m of the ground.
        var s = Make(pts, width, PlayerMaxGrade, Network, 100000, null, null, 0.6f); // player strips layer over roads
        s.Player = true;
        s.MaxChange = 0.6f;                               // player building reshapes the ground only a little
        // A segment sent again under the same key replaces its earlier strip in the index.
        if (PlayerStrips.TryGetValue(key, out var old)) AddToIndex(old, false);
        PlayerStrips[key] = s;
        AddToIndex(s, true);
        Poke(s);
    }
    // Destroying their path gives the land back.
    public static void RemovePlayerSegment(long key)
    {
        // Unknown keys do nothing.
        if (!PlayerStrips.TryGetValue(key, out var s)) return;
        PlayerStrips.Remove(key);
        AddToIndex(s, false);
        Poke(s);
    }

    // ---- Apply: reshape a heightmap's heights and paint its mask. ----
    internal static void ApplyTo(Heightmap hm)
    {
        // Reshapes one heightmap: for each vertex the field height is lerped in by its weight, and
        // where the texel beside it lies fully on a strip it is painted dirt or paved, fading in
        // over 0.4 m from just inside the edge.
        if (hm == null || (_graph == null && PlayerStrips.Count == 0)) return;
        EnsureBuilt();
        PaintBridges(hm);
        var heights = Heights(hm);
        int n = hm.m_width + 1; float sc = hm.m_scale;
        var pos = hm.transform.position;
        // x0, z0 is the heightmap's corner; it is centred on its transform.
        float x0 = pos.x - hm.m_width * sc * 0.5f, z0 = pos.z - hm.m_width * sc * 0.5f;
        float span = hm.m_width * sc;
        // A quick check against the index cells under the heightmap's square.
        if (!AnyNear(x0, z0, span)) return;              // most heightmaps never see us
        // Distant LOD heightmaps are reshaped but never painted.
        var mask = DistantLod(hm) ? null : PaintMask(hm);
        bool dirty = false;
        for (int gz = 0; gz < n; gz++)
        {
            float pz = z0 + gz * sc;
            for (int gx = 0; gx < n; gx++)
            {
                float px = x0 + gx * sc;
                int i = gz * n + gx;
                float ground = heights[i] + pos.y;
                if (!FieldAt(px, pz, ground, out float target, out float weight, out _)) continue;
                ground = Mathf.Lerp(ground, target, weight);
                // Stored back relative to the transform's y, as the list holds it.
                heights[i] = ground - pos.y;
                Applied++;
                // The paint mask texel sits half a cell off the vertex.
                float cx = px - 0.5f * sc, cz = pz - 0.5f * sc;
                if (mask == null || gx >= mask.width || gz >= mask.height) continue;
                // The texel's field is sampled at the reshaped height, and only full-weight points
                // are painted.
                if (!FieldAt(cx, cz, ground, out _, out float w, out var s) || w < 0.999f) continue;
                float? edge = PaintEdge(s, cx, cz);
                if (!edge.HasValue || edge.Value <= 0f || TerrainShaper.CampReaches(cx, cz)) continue;
                // Player strips paint at 80% strength; an edge distance of 0.2 m gives
                // Smooth01(0.5) = 0.5.
                float amount = Smooth01(edge.Value / 0.4f) * (s.Player ? 0.8f : 1f);
                var old = mask.GetPixel(gx, gz);
                var paint = s.Paved && !s.Player ? Heightmap.m_paintMaskPaved : Heightmap.m_paintMaskDirt;
                var c = Color.Lerp(old, paint, amount);
                // Only the colour channels take the paint; the mask's alpha is kept.
                c.a = old.a;
                mask.SetPixel(gx, gz, c);
                dirty = true;
            }
        }
        // The texture is uploaded once per heightmap, and only if a texel changed.
        if (dirty) mask.Apply();
    }
    // Keeps the ground under every bridge deck just below the deck.
    internal static void ClampUnderDecks(Heightmap hm)
    {
        // Only lowers ground: a vertex more than 0.1 m under every deck is left alone, and the
        // first footprint found above a vertex decides its height.
        if (hm == null || _graph == null) return;
        var feet = RoadBridges.Footprints(_graph);
        if (feet.Count == 0) return;
        float sc = hm.m_scale;
        var pos = hm.transform.position;
        float x0 = pos.x - hm.m_width * sc * 0.5f, z0 = pos.z - hm.m_width * sc * 0.5f;
        float span = hm.m_width * sc;
        // Heightmaps whose square misses every footprint's box are skipped.
        if (!feet.Any(f => f.MaxX >= x0 && f.MinX <= x0 + span && f.MaxZ >= z0 && f.MinZ <= z0 + span)) return;
        var heights = Heights(hm);
        int n = hm.m_width + 1;
        for (int gz = 0; gz < n; gz++)
            for (int gx = 0; gx < n; gx++)
            {
                float px = x0 + gx * sc, pz = z0 + gz * sc;
                int i = gz * n + gx;
                foreach (var f in feet)
                    if (f.Under(px, pz, out float deck)
                        && heights[i] + pos.y > deck - UnderDeck)
                    { heights[i] = deck - UnderDeck - pos.y; break; }
            }
    }

    // Paints dirt under each bridge footprint, fading in over its edge.
    private static void PaintBridges(Heightmap hm)
    {
        // Only the grid range under each footprint's box, plus one cell, is visited; the paint
        // fades in over 0.6 of Inside's value.
        var feet = RoadBridges.Footprints(_graph);
        if (feet.Count == 0 || DistantLod(hm)) return;
        var mask = PaintMask(hm);
        if (mask == null) return;
        int n = hm.m_width + 1;
        float sc = hm.m_scale;
        var pos = hm.transform.position;
        float x0 = pos.x - hm.m_width * sc * 0.5f, z0 = pos.z - hm.m_width * sc * 0.5f;
        float span = hm.m_width * sc;
        bool dirty = false;
        foreach (var f in feet)
        {
            if (f.MaxX < x0 - sc || f.MinX > x0 + span || f.MaxZ < z0 - sc || f.MinZ > z0 + span) continue;
            int gx0 = Mathf.Max(0, Mathf.FloorToInt((f.MinX - x0) / sc));
            int gx1 = Mathf.Min(n - 1, Mathf.CeilToInt((f.MaxX - x0) / sc) + 1);
            int gz0 = Mathf.Max(0, Mathf.FloorToInt((f.MinZ - z0) / sc));
            int gz1 = Mathf.Min(n - 1, Mathf.CeilToInt((f.MaxZ - z0) / sc) + 1);
            for (int gz = gz0; gz <= gz1; gz++)
                for (int gx = gx0; gx <= gx1; gx++)
                {
                    if (gx >= mask.width || gz >= mask.height) continue;
                    float inside = f.Inside(x0 + gx * sc - 0.5f * sc, z0 + gz * sc - 0.5f * sc);
                    if (inside <= 0f) continue;
                    var old = mask.GetPixel(gx, gz);
                    var c = Color.Lerp(old, Heightmap.m_paintMaskDirt, Smooth01(inside / 0.6f));
                    c.a = old.a;
                    mask.SetPixel(gx, gz, c);
                    dirty = true;
                }
        }
        if (dirty) mask.Apply();
    }

    private static float? PaintEdge(Strip s, float x, float z)
    {
        // Near limited to one strip returns at most one hit: its distance inside the edge less 0.2
        // m, or null when the strip is not in that cell.
        foreach (var hit in Near(x, z, s)) return s.Half - 0.2f - hit.d;
        return null;
    }
    private static bool AnyNear(float x0, float z0, float size)
    {
        // True when any index cell under the square holds a segment, even one of a strip far off
        // within that cell.
        for (int cx = Mathf.FloorToInt(x0 / IndexCell); cx <= Mathf.FloorToInt((x0 + size) / IndexCell); cx++)
            for (int cz = Mathf.FloorToInt(z0 / IndexCell); cz <= Mathf.FloorToInt((z0 + size) / IndexCell); cz++)
                if (Index.TryGetValue(Key(cx, cz), out var l) && l.Count > 0) return true;
        return false;
    }
    private static void PokeAll()
    {
        // Pokes every loaded heightmap and resets grass within 200 m of the local player.
        foreach (var hm in Heightmap.GetAllHeightmaps())
            if (hm != null) hm.Poke(0, false);
        if (ClutterSystem.instance != null && Player.m_localPlayer != null)
            ClutterSystem.instance.ResetGrass(Player.m_localPlayer.transform.position, 200f);
    }
    private static void Poke(Strip s)
    {
        foreach (var hm in Heightmap.GetAllHeightmaps())
        {
            if (hm == null) continue;
            float r = hm.m_width * hm.m_scale * 0.5f;
            var pos = hm.transform.position;
            // Only heightmaps whose square overlaps the strip's padded box are poked.
            if (pos.x + r < s.MinX || pos.x - r > s.MaxX || pos.z + r < s.MinZ || pos.z - r > s.MaxZ) continue;
            hm.Poke(0, false);
        }
        // Grass is baked; re-seed near the strip that changed.
        if (ClutterSystem.instance != null && s.P.Count > 0)
            ClutterSystem.instance.ResetGrass(new Vector3(s.P[0].x, 0, s.P[0].y), 60f);
    }

    // ---- Probe: the steepest step of the applied surface along one road. ----
    public static object Check(int roadIndex, float from, float to)
    {
        // Walks one road in 1 m steps from from to to and measures the grade of the applied
        // surface at the centreline and on both sides; for the worst step it records the natural
        // ground's grade there and every strip whose shoulder reaches it.
        EnsureBuilt();
        if (roadIndex < 0 || roadIndex >= Network.Count) return new { err = "no such road" };
        var s = Network[roadIndex];
        if (s.Skip) return new { road = roadIndex, kind = s.Road?.Kind, bridge = true };
        float worstOff = 0, worstStep = 0, worstAt = -1, worstW = 0, worstRise = 0;
        int checks = 0;
        string worstNear = "";
        to = Mathf.Min(to, s.S[s.P.Count - 1]);
        for (float k = Mathf.Max(0f, from); k + 1f <= to; k++)
        {
            var a = PointAt(s, k); var b = PointAt(s, k + 1f);
            var t = (b - a).normalized; var n = new Vector2(-t.y, t.x);
            // Sampled at the centreline and on both sides, CapBand inside the road's edges.
            foreach (float off in new[] { 0f, s.Half - CapBand, -(s.Half - CapBand) })
            {
                var ea = SurfaceAt(a.x + n.x * off, a.y + n.y * off); var eb = SurfaceAt(b.x + n.x * off, b.y + n.y * off);
                if (!ea.HasValue || !eb.HasValue) continue;
                // The run is at least 0.5 m, so a degenerate step cannot divide by almost zero.
                float run = Mathf.Max(0.5f, (b + n * off - (a + n * off)).magnitude);
                float grade = Mathf.Abs(eb.Value - ea.Value) / run;
                if (grade > worstOff)
                {
                    worstOff = grade; worstAt = k; worstW = off;
                    Vector2 sa = a + n * off, sb = b + n * off;
                    worstRise = Mathf.Abs(Base(sb.x, sb.y) - Base(sa.x, sa.y)) / run; // the natural ground
                    worstNear = string.Join(",", Near(sb.x, sb.y)
                        .Where(h => h.d <= h.s.Half + MaxShoulder)
                        .Select(h => (h.s.Road != null ? "road " + h.s.Road.Id : "player") + "@" + h.d.ToString("0.0"))
                        .ToArray());
                }
                checks++;
            }
            // worstStep is the largest one-metre change in the raw profile, without crown or
            // blending.
            worstStep = Mathf.Max(worstStep, Mathf.Abs(Profile(s, k + 1f) - Profile(s, k)));
        }
        var wp = worstAt >= 0f ? PointAt(s, worstAt) : Vector2.zero;
        return new { road = roadIndex, length = s.S[s.P.Count - 1], checks, worstGrade = worstOff, worstStep,
                     half = s.Half, worstAt, worstOffset = worstW, worstX = wp.x, worstZ = wp.y, worstRise,
                     worstNearStrip = worstNear, keepFade = KeepFade(wp.x, wp.y) };
    }

    // ---- Probe: what the applied field says about one world point: the native
    // ---- ground, the engine's ground height, the target height and its weight. ----
    public static object Probe(float x, float z)
    {
        // Compares the generator's height, the field's target and weight, and the engine's ground
        // height, which is NaN without a zone system or when its query fails.
        float ground = Base(x, z);
        bool ok = FieldAt(x, z, ground, out float target, out float weight, out var s);
        float nativeEngine = ZoneSystem.instance != null
            && ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out float fieldEngine)
            ? fieldEngine : float.NaN;
        return new { ok, weight, target, ground, ground0 = nativeEngine,
                     player = s != null && s.Player, road = s?.Road?.Id ?? -1 };
    }
}
