using System;
using System.Collections.Generic;

namespace ValheimMMO.Quests
{
    /// <summary>
    /// Shapes a travel leg's waypoints: detours around deep water and leaves a walled camp
    /// through its nearest gate.
    ///
    /// Pure geometry: the height callback abstracts the terrain height, so the server passes
    /// its own height lookup and an offline harness a synthetic terrain.
    /// </summary>
    public static class RouteShaping
    {
        /// <summary>How deep (m) the water may be above the ground at a point and still count
        /// as wadeable land.</summary>
        public const float Wade = 0.8f;

        /// <summary>Plain 2d position (x/z), no dependency on the game's Vector3 helpers.</summary>
        public struct P
        {
            public float X, Z;
            public P(float x, float z) { X = x; Z = z; }
            public static float Dist(P a, P b)
            {
                float dx = a.X - b.X, dz = a.Z - b.Z;
                return (float)Math.Sqrt(dx * dx + dz * dz);
            }
        }

        /// <summary>A compass bearing as a unit vector (0 north, 90 east).</summary>
        public static P Compass(float degrees)
        {
            double rad = degrees * Math.PI / 180.0;
            return new P((float)Math.Sin(rad), (float)Math.Cos(rad));
        }

        /// <summary>Is the ground at a point more than <see cref="Wade"/> meters under the water</summary>
        public static bool Deep(Func<float, float, float> height, float water, float x, float z)
        {
            // For example, with water at 30, ground at 29.5 (0.5 under) is wadeable and ground at
            // 29 (1.0 under) is deep. Ground above the water is never deep.
            return water - height(x, z) > Wade;
        }

        /// <summary>Does the straight line a..b stay wadeable end to end. Sampled about every
        /// three meters.</summary>
        public static bool Clear(Func<float, float, float> height, float water, P a, P b)
        {
            float dist = P.Dist(a, b);
            // For example, 10 m gives ceil(3.33) = 4 steps, so 5 samples including both ends. A
            // zero-length line samples its one point twice.
            int steps = Math.Max(1, (int)Math.Ceiling(dist / 3f));
            for (int s = 0; s <= steps; s++)
            {
                float t = s / (float)steps;
                if (Deep(height, water, a.X + (b.X - a.X) * t, a.Z + (b.Z - a.Z) * t)) return false;
            }
            return true;
        }

        /// <summary>Walk the points from <paramref name="start"/>; where the line to the next point
        /// crosses deep water, insert a detour waypoint beside the segment. <paramref name="stops"/>
        /// moves with the points (-1 for a new one). Returns how many segments found no detour.</summary>
        public static int AvoidWater(Func<float, float, float> height, float water, P start,
                                     List<P> pts, List<int> stops)
        {
            int lost = 0;
            P from = start;
            for (int i = 0; i < pts.Count; i++)
            {
                P to = pts[i];
                // A start or end point that is itself deep also fails this check.
                if (!Clear(height, water, from, to))
                {
                    P via;
                    if (TryDetour(height, water, from, to, out via))
                    {
                        // The detour goes before pts[i]. The next pass reaches the original target
                        // again, so via..to is checked and can get its own detour.
                        pts.Insert(i, via);
                        stops.Insert(i, -1);
                        to = via;
                    }
                    else lost++;
                }
                // When no detour was found, the route still continues from the unreachable point.
                from = to;
            }
            return lost;
        }

        /// <summary>Go through a camp's gate instead of through its wall. When the leg starts inside
        /// the wall, the waypoints inside or near it are replaced by one just inside the gate nearest
        /// the heading and one past it outside; the stops they carried move onto the new points.
        /// Returns whether the waypoints were changed.</summary>
        public static bool LeaveByGate(P start, P center, float wall, IList<float> gates,
                                       List<P> pts, List<int> stops)
        {
            if (wall <= 1f || gates == null || gates.Count == 0 || pts.Count == 0) return false;
            // A start exactly on the wall radius counts as inside.
            if (P.Dist(start, center) > wall) return false; // not leaving from inside

            // the first waypoint clearly past the wall decides the heading
            P toward = pts[pts.Count - 1];
            foreach (P p in pts)
                if (P.Dist(p, center) >= wall + 4f) { toward = p; break; }

            // Atan2(dx, dz) yields the same compass convention as Compass: 0 is +z, 90 is +x.
            float bearing = (float)(Math.Atan2(toward.X - center.X, toward.Z - center.Z) * 180.0 / Math.PI);
            float gate = gates[0];
            float best = float.MaxValue;
            foreach (float g in gates)
            {
                // Wrapping matters here: gate 350 and bearing 10 give a gap of 20, not 340.
                float d = Math.Abs(Delta(g, bearing));
                if (d < best) { best = d; gate = g; }
            }

            P out1 = Compass(gate);
            // With center (0,0), wall 30 and gate 90, inside is (29,0) and past is (42,0).
            P inside = new P(center.X + out1.X * (wall - 1f), center.Z + out1.Z * (wall - 1f));
            P past = new P(center.X + out1.X * (wall + 12f), center.Z + out1.Z * (wall + 12f));

            // remove the leading waypoints inside or near the wall, keeping the stops they carried
            var removedStops = new List<int>();
            int k = 0;
            // The loop stops before the last index, so the final waypoint is always kept even when
            // it lies inside the wall.
            for (; k < pts.Count - 1 && P.Dist(pts[k], center) < wall + 4f; k++)
                if (stops[k] >= 0) removedStops.Add(stops[k]);
            pts.RemoveRange(0, k);
            stops.RemoveRange(0, k);

            pts.Insert(0, past);
            // The first removed stop moves onto the point past the gate. The point just inside
            // never carries a stop.
            stops.Insert(0, removedStops.Count > 0 ? removedStops[0] : -1);
            pts.Insert(0, inside);
            stops.Insert(0, -1);
            // The other removed stops fill the following -1 slots in order. A stop whose slot is
            // already taken is not kept.
            for (int i = 1; i < removedStops.Count && i + 1 < stops.Count; i++)
                if (stops[i + 1] < 0) stops[i + 1] = removedStops[i];
            return true;
        }

        /// <summary>The shortest difference between two bearings, in -180..180.</summary>
        private static float Delta(float a, float b)
        {
            // C# % keeps the sign of the dividend, so d is within -360..360 before folding.
            float d = (a - b) % 360f;
            if (d > 180f) d -= 360f;
            if (d < -180f) d += 360f;
            return d;
        }

        /// <summary>A dry waypoint beside the segment a..b that both ends reach without deep water;
        /// false when no candidate up to 96m out works.</summary>
        private static bool TryDetour(Func<float, float, float> height, float water,
                                      P a, P b, out P via)
        {
            via = default(P);
            float dx = b.X - a.X, dz = b.Z - a.Z;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            // Under 0.5 m there is no usable direction for a normal.
            if (d < 0.5f) return false;

            P mid = new P((a.X + b.X) * 0.5f, (a.Z + b.Z) * 0.5f);
            P n = new P(-dz / d, dx / d); // unit normal to the segment
            // 12 rings from 8 to 96 m are tried, both sides of each, nearest first. On a tie the
            // +normal side wins.
            for (float off = 8f; off <= 96f; off += 8f)
                foreach (float side in new float[] { 1f, -1f })
                {
                    P p = new P(mid.X + n.X * off * side, mid.Z + n.Z * off * side);
                    if (!Deep(height, water, p.X, p.Z) && Clear(height, water, a, p) && Clear(height, water, p, b))
                    { via = p; return true; }
                }
            return false;
        }
    }
}
