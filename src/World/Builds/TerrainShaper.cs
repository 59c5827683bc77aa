using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.World.Builds
{
    /// <summary>
    /// Shapes a camp's ground: the plots, squares, streets, building footprints and approach
    /// roads of its build each level the ground to their own height, blending into the world's
    /// ground over a margin. Height/Mask/Moved answer for any point; while a camp's shaper is
    /// active, every terrain chunk it touches is reshaped after the game computes it (ApplyTo,
    /// from the Heightmap.ApplyModifiers postfix), and the build's paint operations are painted
    /// on it. Paint and grass clearing are kept as TerrainOps (Paint, ClearGrass); Create turns a
    /// build's list into the object that holds them while the camp stands.
    /// </summary>
    public class TerrainShaper
    {
        /// <summary>A road from a camp's gate out into the country.</summary>
        public class ApproachRoad
        {
            public Vector3 From;
            public Vector3 To;
            public float Width;
        }

        private enum Kind { Circle, Rect, Line }

        private class Feature
        {
            public Kind Kind;
            public Vector3 A, B;
            public float LevelA, LevelB;
            public float Radius, Blend;
            public float Yaw, HalfW, HalfD;
        }

        /// <summary>The build's paint operations while its camp stands.</summary>
        private sealed class PaintHolder : MonoBehaviour
        {
            public List<TerrainOp> Ops = new List<TerrainOp>();
            private void OnEnable() { LivePaint.Add(this); }
            private void OnDisable() { LivePaint.Remove(this); }
        }

        private static readonly List<TerrainShaper> Active = new List<TerrainShaper>();
        private static readonly List<PaintHolder> LivePaint = new List<PaintHolder>();

        private static readonly AccessTools.FieldRef<Heightmap, List<float>> Heights =
            AccessTools.FieldRefAccess<Heightmap, List<float>>("m_heights");
        private static readonly AccessTools.FieldRef<Heightmap, Texture2D> PaintMask =
            AccessTools.FieldRefAccess<Heightmap, Texture2D>("m_paintMask");

        public readonly Vector3 Origin;
        public readonly float Radius;
        public readonly float KeepRadius;

        private readonly List<Feature> _features = new List<Feature>();
        private List<ApproachRoad> _approaches;

        public TerrainShaper(Vector3 origin, float radius, float keepRadius)
        {
            Origin = origin;
            Radius = radius;
            KeepRadius = keepRadius;
        }

        /// <summary>How far from the origin the shaping reaches, blend included.</summary>
        public float Extent
        {
            get
            {
                float r = Radius;
                foreach (Feature f in _features)
                {
                    float reach = f.Kind == Kind.Rect ? Mathf.Sqrt(f.HalfW * f.HalfW + f.HalfD * f.HalfD) : f.Radius;
                    r = Mathf.Max(r, Utils.DistanceXZ(f.A, Origin) + reach + f.Blend);
                    if (f.Kind == Kind.Line) r = Mathf.Max(r, Utils.DistanceXZ(f.B, Origin) + reach + f.Blend);
                }
                return r;
            }
        }

        // ---------------------------------------------------------------
        // Heights
        // ---------------------------------------------------------------

        /// <summary>The world's own ground height, before any camp shaping.</summary>
        public static float BaseHeight(float x, float z)
            => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 0f;

        private static float Weight(float d, float radius, float blend)
        {
            if (d <= radius) return 1f;
            if (blend <= 0f || d >= radius + blend) return 0f;
            float t = 1f - (d - radius) / blend;
            return t * t * (3f - 2f * t);
        }

        private static float Weigh(Feature f, float x, float z, out float level)
        {
            switch (f.Kind)
            {
                case Kind.Circle:
                    level = f.LevelA;
                    return Weight(Mathf.Sqrt((x - f.A.x) * (x - f.A.x) + (z - f.A.z) * (z - f.A.z)), f.Radius, f.Blend);
                case Kind.Rect:
                {
                    level = f.LevelA;
                    Vector3 local = Quaternion.Euler(0f, -f.Yaw, 0f) * new Vector3(x - f.A.x, 0f, z - f.A.z);
                    float dx = Mathf.Max(0f, Mathf.Abs(local.x) - f.HalfW), dz = Mathf.Max(0f, Mathf.Abs(local.z) - f.HalfD);
                    return Weight(Mathf.Sqrt(dx * dx + dz * dz), 0f, f.Blend);
                }
                default:
                {
                    Vector2 a = new Vector2(f.A.x, f.A.z), b = new Vector2(f.B.x, f.B.z), p = new Vector2(x, z);
                    Vector2 ab = b - a;
                    float len2 = ab.sqrMagnitude;
                    float t = len2 > 0.0001f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2) : 0f;
                    level = Mathf.Lerp(f.LevelA, f.LevelB, t);
                    return Weight(Vector2.Distance(p, a + ab * t), f.Radius, f.Blend);
                }
            }
        }

        private float Shape(float x, float z, out float target)
        {
            float best = 0f;
            target = 0f;
            foreach (Feature f in _features)
            {
                float w = Weigh(f, x, z, out float level);
                // The strongest feature decides; a later one wins a tie (it was laid over the other).
                if (w > 0f && w >= best)
                {
                    best = w;
                    target = level;
                }
            }
            return best;
        }

        /// <summary>How much of the ground at a point is the camp's: 1 on a plot, 0 outside the blend.</summary>
        public float Mask(float x, float z) => Shape(x, z, out _);

        /// <summary>The camp's ground height at a point.</summary>
        public float Height(float x, float z)
        {
            float ground = BaseHeight(x, z);
            float w = Shape(x, z, out float target);
            return w > 0f ? Mathf.Lerp(ground, target, w) : ground;
        }

        /// <summary>How far a point lies ahead of the camp's origin (north, +z, in the origin's frame), signed.</summary>
        public float SignedFrontage(float x, float z) => z - Origin.z;

        /// <summary>How far a point lies beside the camp's origin (east, +x, in the origin's frame), signed.</summary>
        public float SignedOffset(float x, float z) => x - Origin.x;

        /// <summary>True when the shaping changes the ground at a point.</summary>
        public bool Moved(float x, float z)
        {
            float w = Shape(x, z, out float target);
            return w > 0.001f && Mathf.Abs(Mathf.Lerp(BaseHeight(x, z), target, w) - BaseHeight(x, z)) > 0.05f;
        }

        /// <summary>Where the ground is the camp's entirely: true and its height there.</summary>
        private bool Ground(float x, float z, out float height)
        {
            float w = Shape(x, z, out float target);
            height = w > 0f ? Mathf.Lerp(BaseHeight(x, z), target, w) : BaseHeight(x, z);
            return w >= 0.999f;
        }

        // ---------------------------------------------------------------
        // Laying out
        // ---------------------------------------------------------------

        /// <summary>
        /// The level a plot at <paramref name="center"/> turned by <paramref name="yaw"/> should
        /// sit at: the average of the ground as already shaped over its rectangle.
        /// </summary>
        public float PlotLevel(Vector3 center, float yaw, float halfW, float halfD)
        {
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            float sum = 0f;
            int n = 0;
            for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j++)
                {
                    Vector3 p = center + rot * new Vector3(i * halfW, 0f, j * halfD);
                    sum += Height(p.x, p.z);
                    n++;
                }
            return sum / n;
        }

        /// <summary>A round plot levelled at <paramref name="level"/>, blending out over <paramref name="blend"/> metres.</summary>
        public void AddPlot(Vector3 center, float level, float radius, float blend)
        {
            _features.Add(new Feature { Kind = Kind.Circle, A = center, LevelA = level, Radius = Mathf.Max(0f, radius), Blend = Mathf.Max(0f, blend) });
        }

        /// <summary>A round square, levelled at the ground's own average there.</summary>
        public void AddSquare(Vector3 center, float radius, float blend)
        {
            float half = radius * 0.7f;
            AddPlot(center, PlotLevel(center, 0f, half, half), radius, blend);
        }

        /// <summary>A street along the points: each stretch slopes between the ground heights at its ends.</summary>
        public void AddStreet(List<Vector3> points, float width)
        {
            if (points == null || points.Count < 2) return;
            var levels = points.Select(p => Height(p.x, p.z)).ToList();
            for (int i = 0; i + 1 < points.Count; i++)
                _features.Add(new Feature
                {
                    Kind = Kind.Line, A = points[i], B = points[i + 1], LevelA = levels[i], LevelB = levels[i + 1],
                    Radius = Mathf.Max(0.5f, width * 0.5f), Blend = 3f
                });
        }

        /// <summary>A building's footprint, levelled at its level with a two metre blend.</summary>
        public void AddRect(Footprint f)
        {
            if (f == null) return;
            _features.Add(new Feature
            {
                Kind = Kind.Rect, A = f.RectCenter, LevelA = f.Level, Yaw = f.Yaw, HalfW = f.HalfWidth, HalfD = f.HalfDepth, Blend = 2f
            });
        }

        /// <summary>
        /// The roads leading out of the camp: one from every plot near the rim (the gates) straight
        /// out beyond the camp, sloping from the gate's level down to the country's ground. Made
        /// once, the first time they're asked for, and shaped like streets.
        /// </summary>
        public List<ApproachRoad> Approaches()
        {
            if (_approaches != null) return _approaches;
            _approaches = new List<ApproachRoad>();
            var gates = _features.Where(f => f.Kind == Kind.Circle && Radius > 0f
                                             && Utils.DistanceXZ(f.A, Origin) >= Radius * 0.75f).ToList();
            foreach (Feature gate in gates)
            {
                Vector3 dir = gate.A - Origin;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f) continue;
                dir.Normalize();
                Vector3 to = Origin + dir * (Radius + 15f);
                var road = new ApproachRoad { From = gate.A, To = new Vector3(to.x, 0f, to.z), Width = 3f };
                _approaches.Add(road);
                _features.Add(new Feature
                {
                    Kind = Kind.Line, A = road.From, B = road.To, LevelA = gate.LevelA, LevelB = BaseHeight(to.x, to.z),
                    Radius = road.Width * 0.5f, Blend = 3f
                });
            }
            return _approaches;
        }

        // ---------------------------------------------------------------
        // Paint
        // ---------------------------------------------------------------

        /// <summary>A round patch of paint ("dirt", "paved") at an order: higher orders paint over lower.</summary>
        public static void Paint(List<TerrainOp> ops, Vector3 center, float radius, string paint, int order)
        {
            if (ops == null || string.IsNullOrEmpty(paint) || radius <= 0f) return;
            ops.Add(new TerrainOp { Center = center, Paint = paint, PaintRadius = radius, Order = order });
        }

        /// <summary>
        /// Clears the grass off a building's plot: bare dirt under it, one order below the plot's own
        /// paint so that paint stays on top.
        /// </summary>
        public static void ClearGrass(List<TerrainOp> ops, Vector3 center, float yaw, float halfW, float halfD, int order)
        {
            if (ops == null) return;
            ops.Add(new TerrainOp
            {
                Center = center, Paint = "dirt", PaintRadius = Mathf.Max(1f, Mathf.Sqrt(halfW * halfW + halfD * halfD)), Order = order - 1
            });
        }

        /// <summary>The object that keeps a build's paint on the ground while it exists.</summary>
        public static List<GameObject> Create(List<TerrainOp> ops, Transform parent)
        {
            var list = new List<GameObject>();
            if (ops == null || ops.Count == 0) return list;
            var go = new GameObject("ValheimMMO_CampPaint");
            if (parent != null) go.transform.SetParent(parent, false);
            var holder = go.AddComponent<PaintHolder>();
            holder.Ops.AddRange(ops.Where(o => !string.IsNullOrEmpty(o.Paint)).OrderBy(o => o.Order));
            if (!LivePaint.Contains(holder)) LivePaint.Add(holder);
            list.Add(go);
            Poke(holder.Ops.Select(o => o.Center), holder.Ops.Count > 0 ? holder.Ops.Max(o => o.PaintRadius) : 0f);
            return list;
        }

        /// <summary>Turns a camp's shaping on or off; the ground it touches is computed again.</summary>
        public static void Activate(TerrainShaper shaper, bool on)
        {
            if (shaper == null) return;
            bool was = Active.Contains(shaper);
            if (on == was) return;
            if (on) Active.Add(shaper);
            else Active.Remove(shaper);
            Poke(new[] { shaper.Origin }, shaper.Extent);
        }

        private static void Poke(IEnumerable<Vector3> centres, float reach)
        {
            var points = centres.ToList();
            if (points.Count == 0) return;
            foreach (Heightmap hm in Heightmap.GetAllHeightmaps())
            {
                if (hm == null) continue;
                float half = hm.m_width * hm.m_scale * 0.5f;
                Vector3 c = hm.transform.position;
                if (points.Any(p => Mathf.Abs(p.x - c.x) <= half + reach && Mathf.Abs(p.z - c.z) <= half + reach))
                    hm.Poke(0, false);
            }
        }

        /// <summary>Where an active camp owns the ground entirely: true and its height (roads meet it there).</summary>
        public static bool CampGround(float x, float z, out float ground)
        {
            foreach (TerrainShaper s in Active)
                if (s.Ground(x, z, out ground)) return true;
            ground = 0f;
            return false;
        }

        /// <summary>True where an active camp's shaping reaches (roads leave the paint there to the camp).</summary>
        public static bool CampReaches(float x, float z)
        {
            foreach (TerrainShaper s in Active)
                if (s.Mask(x, z) > 0f) return true;
            return false;
        }

        /// <summary>Reshapes and paints one freshly computed terrain chunk for the active camps.</summary>
        public static void ApplyTo(Heightmap hm)
        {
            if (hm == null || (Active.Count == 0 && LivePaint.Count == 0)) return;
            float sc = hm.m_scale;
            Vector3 pos = hm.transform.position;
            float span = hm.m_width * sc;
            float x0 = pos.x - span * 0.5f, z0 = pos.z - span * 0.5f;
            int n = hm.m_width + 1;
            var shapers = Active.Where(s => Overlaps(s.Origin, s.Extent, x0, z0, span)).ToList();
            if (shapers.Count > 0)
            {
                List<float> heights = Heights(hm);
                if (heights != null)
                    for (int gz = 0; gz < n; gz++)
                        for (int gx = 0; gx < n; gx++)
                        {
                            int i = gz * n + gx;
                            if (i >= heights.Count) break;
                            float px = x0 + gx * sc, pz = z0 + gz * sc;
                            foreach (TerrainShaper s in shapers)
                            {
                                float w = s.Shape(px, pz, out float target);
                                if (w <= 0f) continue;
                                float ground = heights[i] + pos.y;
                                heights[i] = Mathf.Lerp(ground, target, w) - pos.y;
                                break;
                            }
                        }
            }
            var ops = LivePaint.Where(h => h != null).SelectMany(h => h.Ops)
                .Where(o => Overlaps(o.Center, o.PaintRadius, x0, z0, span)).OrderBy(o => o.Order).ToList();
            Texture2D mask = ops.Count > 0 ? PaintMask(hm) : null;
            if (mask == null) return;
            bool dirty = false;
            foreach (TerrainOp op in ops)
            {
                Color paint = op.Paint == "paved" ? Heightmap.m_paintMaskPaved : Heightmap.m_paintMaskDirt;
                for (int gz = 0; gz < mask.height; gz++)
                    for (int gx = 0; gx < mask.width; gx++)
                    {
                        float cx = x0 + gx * sc - 0.5f * sc, cz = z0 + gz * sc - 0.5f * sc;
                        float d = Mathf.Sqrt((cx - op.Center.x) * (cx - op.Center.x) + (cz - op.Center.z) * (cz - op.Center.z));
                        if (d > op.PaintRadius) continue;
                        Color old = mask.GetPixel(gx, gz);
                        Color c = Color.Lerp(old, paint, Mathf.Clamp01((op.PaintRadius - d) / 0.5f));
                        c.a = old.a;
                        mask.SetPixel(gx, gz, c);
                        dirty = true;
                    }
            }
            if (dirty) mask.Apply();
        }

        private static bool Overlaps(Vector3 centre, float reach, float x0, float z0, float span)
            => centre.x + reach >= x0 && centre.x - reach <= x0 + span && centre.z + reach >= z0 && centre.z - reach <= z0 + span;
    }
}
