/*
 * Measures a prefab's shape once per name and caches it. Of resolves a '|'-separated list of
 * alternatives to the first name the local prefab lookup finds. Measure then reads snap-point
 * children, rendered mesh bounds and any light or particle positions into the prefab root's space.
 * Min, Max, Size and the properties built on them choose between snap and mesh bounds. Both caches
 * persist until ClearCache, and a list that resolves to nothing is cached as null, so a prefab
 * that becomes findable later is only seen after clearing.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.World.Builds
{
    // The form of a vanilla piece, in prefab-local space, read once from the
    // game's prefab. Two views: the snap POINTS (what connects), and the
    // rendered MESH (what is visible).
    public class PieceShape
    {
        /// <summary>
        /// Keyed by the resolved prefab name, so different alternative lists that pick the same
        /// prefab share one measurement.
        /// </summary>
        static readonly Dictionary<string, PieceShape> Cache = new Dictionary<string, PieceShape>();
        /// <summary>
        /// Keyed by the raw alternative string; a null value means no alternative was found.
        /// </summary>
        static readonly Dictionary<string, string> Resolved = new Dictionary<string, string>();

        // Drops the measured shapes and resolved names.
        public static void ClearCache() { Cache.Clear(); Resolved.Clear(); }

        public string Name;
        public bool Found;
        public int Snaps;
        public Vector3 SnapMin, SnapMax;     // every snap point
        public Vector3 MeshMin, MeshMax;     // every corner of every rendered mesh's bounds
        public Vector3 Bottom, Top;          // centroids of the lowest / highest snap points
        public Vector3 Uphill;               // unit, ground plane: bottom -> top
        public float Run, Rise;              // bottom -> top, horizontal and vertical
        public bool IsPiece;
        public bool HasFlame;                // the prefab carries a light or particles
        public Vector3 Flame;

        // Snap bounds are used when there are at least two snap points spread
        // over more than 0.3 m; otherwise the mesh bounds.
        public bool UseSnaps
        {
            get
            {
                // For example, two snap points 0.2 m apart fall back to the mesh bounds.
                return Snaps >= 2 && (SnapMax - SnapMin).magnitude > .3f;
            }
        }

        public Vector3 Min => UseSnaps ? SnapMin : MeshMin;
        public Vector3 Max => UseSnaps ? SnapMax : MeshMax;
        public Vector3 Size => Max - Min;
        public Vector3 Center => (Min + Max) * .5f;
        /// <summary>
        /// The 0.01 tolerance makes a square footprint report the x axis.
        /// </summary>
        public Vector3 LongAxis => Size.x >= Size.z - .01f ? Vector3.right : Vector3.forward;
        public float Width => Mathf.Max(Size.x, Size.z);

        /// <summary>
        /// Every vector and the run and rise are rounded to centimetres for a readable report.
        /// </summary>
        public object Describe() => new
        {
            n = Name, found = Found, snaps = Snaps, usesnaps = UseSnaps,
            size = R(Size), min = R(Min), max = R(Max),
            mmin = R(MeshMin), mmax = R(MeshMax),
            bot = R(Bottom), top = R(Top), uphill = R(Uphill),
            run = Mathf.Round(Run * 100f) / 100f, rise = Mathf.Round(Rise * 100f) / 100f
        };

        // "piece_chain|metal_chain|iron_bars": the first one the client has.
        public static string Resolve(string names)
        {
            if (string.IsNullOrEmpty(names) || !LocalPrefab.CanFind) return null;
            if (Resolved.TryGetValue(names, out string hit)) return hit;
            // Entries are trimmed and blank ones skipped, so "a| b" tries "a", then "b".
            hit = names.Split('|').Select(n => n.Trim())
                .FirstOrDefault(n => n.Length > 0 && LocalPrefab.Find(n) != null);
            Resolved[names] = hit;
            return hit;
        }

        public static PieceShape Of(string names)
        {
            string name = Resolve(names);
            // This shape is not cached and all its bounds are zero; callers check Found before
            // trusting its sizes.
            if (name == null) return new PieceShape { Name = names, Found = false };
            if (Cache.TryGetValue(name, out var hit)) return hit;
            var freshShape = Measure(LocalPrefab.Find(name));
            freshShape.Name = name;
            Cache[name] = freshShape;
            return freshShape;
        }

        static PieceShape Measure(GameObject prefab)
        {
            var s = new PieceShape { Found = true, IsPiece = prefab.GetComponent<Piece>() != null };
            var root = prefab.transform;

            // ---- Snap points -> working faces ----
            var pts = new List<Vector3>();
            for (int i = 0; i < root.childCount; i++)
            {
                var c = root.GetChild(i);
                // Only direct children are checked, so snap points nested deeper are ignored.
                if (c.CompareTag("snappoint")) pts.Add(root.InverseTransformPoint(c.position));
            }
            s.Snaps = pts.Count;
            if (pts.Count > 0)
            {
                s.SnapMin = new Vector3(pts.Min(p => p.x), pts.Min(p => p.y), pts.Min(p => p.z));
                s.SnapMax = new Vector3(pts.Max(p => p.x), pts.Max(p => p.y), pts.Max(p => p.z));
                float lo = s.SnapMin.y, hi = s.SnapMax.y;
                // Points within 5 cm of the lowest and highest heights form the bottom and top
                // groups.
                var bot = pts.Where(p => p.y < lo + .05f).ToList();
                var top = pts.Where(p => p.y > hi - .05f).ToList();
                s.Bottom = Centroid(bot);
                s.Top = Centroid(top);

                var d = s.Top - s.Bottom; d.y = 0f;
                // Uphill, Run and Rise stay zero unless both the horizontal offset and the height
                // exceed 0.2 m, so a flat or purely vertical piece has no slope.
                if (d.magnitude > .2f && hi - lo > .2f)
                {
                    s.Uphill = d.normalized;
                    s.Run = d.magnitude;
                    s.Rise = hi - lo;
                }
            }

            // ---- The geometry, as it renders (the meshes' bounds) ----
            bool any = false;
            // Starting at the extremes lets the first corner set both bounds.
            Vector3 mn = Vector3.one * float.MaxValue, mx = Vector3.one * float.MinValue;
            foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                // Inactive children are included, but meshes with no renderer are skipped.
                if (mf.sharedMesh == null || mf.GetComponent<MeshRenderer>() == null) continue;
                var b = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick min or max on x, y and z, which gives the eight
                    // corners. Each corner goes through the child's transform into root space, so
                    // a rotated child yields a root-aligned box enclosing it.
                    var c = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                                        (i & 2) == 0 ? b.min.y : b.max.y,
                                        (i & 4) == 0 ? b.min.z : b.max.z);
                    var p = root.InverseTransformPoint(mf.transform.TransformPoint(c));
                    mn = Vector3.Min(mn, p);
                    mx = Vector3.Max(mx, p);
                    any = true;
                }
            }
            // With no rendered mesh, MeshMin and MeshMax stay zero.
            if (any) { s.MeshMin = mn; s.MeshMax = mx; }

            // ---- Fire: the vanilla prefab carries it, if it is lit at all ----
            var lights = new List<Vector3>();
            foreach (var l in prefab.GetComponentsInChildren<Light>(true))
                lights.Add(root.InverseTransformPoint(l.transform.position));
            // Particle systems count only when the prefab has no light at all.
            if (lights.Count == 0)
                foreach (var p in prefab.GetComponentsInChildren<ParticleSystem>(true))
                    lights.Add(root.InverseTransformPoint(p.transform.position));
            if (lights.Count > 0) { s.HasFlame = true; s.Flame = Centroid(lights); }

            return s;
        }

        static Vector3 Centroid(List<Vector3> ps)
        {
            // An empty group yields the origin rather than dividing by zero.
            if (ps.Count == 0) return Vector3.zero;
            var s = Vector3.zero; foreach (var p in ps) s += p;
            return s / ps.Count;
        }

        /// <summary>
        /// For example, a localDir along +x (heading 90) turned toward +z (heading 0) gives a yaw
        /// of -90 degrees.
        /// </summary>
        public static Quaternion YawTo(Vector3 localDir, Vector3 targetDir)
            => Quaternion.Euler(0f, Heading(targetDir) - Heading(localDir), 0f);

        /// <summary>
        /// Heading in degrees is 0 along +z and 90 along +x.
        /// </summary>
        public static float Heading(Vector3 v) => Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;

        static float[] R(Vector3 v) => new[] { Mathf.Round(v.x * 100f) / 100f, Mathf.Round(v.y * 100f) / 100f, Mathf.Round(v.z * 100f) / 100f };
    }
}
