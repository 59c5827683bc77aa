using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMMO.World.Builds
{
    // A gate in a town wall: a timber frame of posts, lintels and a pitched cap,
    // or a dressed stone opening, plus where its guards and tower stand.
    // Bandit themes ("bandit:<name>") get a raised lintel and camp props instead
    // of the roofed cap.
    public static class Gates
    {
        // Geometry of a frame, measured from the pieces.
        public const float MinClearHeight = 3.7f;
        /// <summary>
        /// Posts start this far below ground (Base = -Sink), so their stacked height must cover
        /// MinClearHeight plus Sink, the 3.95 used in Measure.
        /// </summary>
        public const float Sink = 0.25f;
        public const float PostMargin = 0.15f;   // air between a post and the opening

        // Lintel offset over the posts in beam thicknesses, a guard's lateral
        // standoff and the distance from the guards to the tower.
        public const float GuardClear = 1.5f;
        public const float GuardInset = 3.5f;   // one rank step deeper into the gap
        public const float GuardToTower = 2.8f;

        // How far behind the stone opening's wall line the guard stands.
        public const float StoneGuardBehind = 3f;

        /// <summary>
        /// A null theme name is never bandit, and the prefix match is case-sensitive.
        /// </summary>
        public static bool IsBandit(Theme t) => t.Name != null && t.Name.StartsWith("bandit:");

        public static Frame Measure(Theme t, PalisadeDef pal)
        {
            var f = new Frame { Half = pal.gateWidth * 0.5f, Bandit = IsBandit(t) };

            // The post reads its own footprint from the rendered mesh: the largest
            // horizontal extent.
            f.Post = t.GatePost ?? t.BigPole;
            var pp = PieceShape.Of(f.Post);
            float face = pp.Found ? Mathf.Max(pp.MeshMax.x - pp.MeshMin.x,
                                              pp.MeshMax.z - pp.MeshMin.z) : 0f;
            f.PostW = face > 0.1f && face < 2f ? face : 0.45f; // log width sets how close two timbers stand
            // Size is the snap box when the piece has spread snap points, else the mesh box. A
            // missing piece, or a height of 0.5 m or less, falls back to 2 m.
            f.PostH = pp.Found && pp.Size.y > 0.5f ? pp.Size.y : 2f;
            f.Pair = f.PostW <= 0.65f;   // thin posts stand in pairs
            // Pair posts stand at z = ±Pz, so their centres are PostW + 0.1 apart and there is a
            // 0.1 m gap between them. PostW 0.45 gives Pz 0.275.
            f.Pz = f.Pair ? f.PostW * 0.5f + 0.05f : 0f;

            // The posts stand just outside the opening: half width plus half their
            // own face plus air. Post count: ceil(3.95 / postH) - 0.01, so a post
            // exactly as tall as needed is not doubled.
            f.Px = f.Half + f.PostW * 0.5f + PostMargin;
            f.Base = -Sink;
            // The 0.01 comes off the quotient before rounding up, so a divisor that lands just
            // over a whole number adds no post. PostH 2 gives 1.965: two posts, Top 3.75. PostH
            // 3.95 gives 0.99: one post.
            f.PostN = Mathf.Max(1, Mathf.CeilToInt(3.95f / f.PostH - 0.01f));
            f.Top = f.Base + f.PostN * f.PostH;

            f.Beam = t.Beam;
            var bb = PieceShape.Of(t.Beam);
            float thick = bb.Found ? bb.MeshMax.y - bb.MeshMin.y : 0f;
            // Thickness outside 0.05 to 0.6 m, or a missing beam, falls back to 0.2 m. A length of
            // 0.5 m or less falls back to 2 m.
            f.Bt = thick > 0.05f && thick < 0.6f ? thick : 0.2f;
            f.BeamLen = bb.Found && bb.Width > 0.5f ? bb.Width : 2f;
            // Outer reads Px and PostW, so they must be set first. Lintels span both outer faces
            // plus PostMargin, rounded up to whole beams. Half 2 and PostW 0.45 give Outer 2.6 and
            // 5.5 / 2 = 2.75, so three 2 m beams and L 6.
            f.L = Mathf.Ceil(2f * (f.Outer + PostMargin) / f.BeamLen - 0.01f) * f.BeamLen;

            // The cap's run and rise come from the kit's 26-degree roof row.
            var kit = new BuildKit { T = t };
            // Run is also the frame's Depth: the side beams and slopes reach z = ±Run.
            kit.RoofRow(26, out f.Run, out f.Rise);
            return f;
        }

        /// <summary>
        /// Pairs carry the lintels on their post centres. A single post takes one lintel on each
        /// side, 0.15 m in from its faces but never nearer than 0.15 m to its centre: PostW 0.8
        /// gives ±0.25, PostW 0.45 gives ±0.15.
        /// </summary>
        static float LintelZ(Frame f) => f.Pair ? f.Pz : Mathf.Max(PostMargin, f.PostW * 0.5f - PostMargin);

        // The clear radius around a gate's centre.
        public static float PadRadius(Theme t, PalisadeDef pal)
        {
            float half = pal.gateWidth * 0.5f;
            if (t.Stone)
            {
                // Only capital stone gates get the wider pad, and a null name takes the small one.
                if (t.Name == null || !t.Name.StartsWith("capital")) return half + 1.2f;
                // 12.25 is 3.5 squared, so this reaches a point 1 m past the opening and 3.5 m
                // deep. Half 2 gives sqrt(9 + 12.25) + 0.3 ≈ 4.91.
                return Mathf.Sqrt((half + 1f) * (half + 1f) + 12.25f) + 0.3f;
            }
            // Timber pads clear the frame's outer faces by 0.3 m, and the frame is measured anew
            // on every call.
            return Mathf.Max(half + 1.2f, Measure(t, pal).Outer + 0.3f);
        }

        public class Frame
        {
            public string Post, Beam;
            public bool Pair, Bandit;
            public float Half, PostW, PostH, Px, Pz, Base, Top, Bt, BeamLen, L;
            public float Run, Rise;
            public int PostN;

            // Inner face of a post (the opening's edge) and its outer face.
            public float ClearHalf => Px - PostW * 0.5f;
            public float Outer => Px + PostW * 0.5f;
            public float Depth => Run;
        }

        public static void DrawTimber(BuildKit k, Frame f)
        {
            var t = k.T;
            float zLintel = LintelZ(f);

            // The posts flank the opening - a pair per side for thin posts, one otherwise.
            for (int sx = -1; sx <= 1; sx += 2)
            {
                if (f.Pair) for (int s = -1; s <= 1; s += 2)
                    k.Post(f.Post, new Vector3(sx * f.Px, f.Base, s * f.Pz), f.PostN * f.PostH);
                else k.Post(f.Post, new Vector3(sx * f.Px, f.Base, 0f), f.PostN * f.PostH);
            }

            // Lintel centres sit half a beam thickness over the post tops, so their undersides
            // rest on Top.
            float top = f.Top + f.Bt * 0.5f;

            // One lintel along each face at the top of the posts.
            for (int s = -1; s <= 1; s += 2)
                k.Beam(f.Beam, new Vector3(-f.L * 0.5f, top, s * zLintel), new Vector3(f.L * 0.5f, top, s * zLintel));

            if (f.Bandit)
            {
                // A raised lintel, carvings on the posts and camp props on the ground.
                float lintel = f.Top + f.Bt * GuardClear;
                // GuardClear counts beam thicknesses here (1.5), so this lintel sits one beam
                // above the face lintels, on the +z face only.
                k.Beam(f.Beam, new Vector3(-f.L * 0.5f, lintel, zLintel), new Vector3(f.L * 0.5f, lintel, zLintel));
                for (int s = -1; s <= 1; s += 2)
                {
                    k.Prop(t.Carving, new Vector3(s * f.Px, f.Top + f.Bt * 2f, zLintel), 0f, false);
                    GroundProp(k, "bone_stack|stone_pile", new Vector3(s * (f.Outer + 0.7f), 0f, 1.1f), s * 30f);
                    GroundProp(k, "piece_sharpstakes", new Vector3(s * (f.Outer + 1.6f), 0f, 2.2f), 180f + s * 20f);
                    GroundProp(k, t.Lamp, new Vector3(s * (f.Outer + 0.6f), 0f, -1.2f), 0f);
                }
                // Bandit gates get no cap; their lamps were placed in the loop above.
                return;
            }

            // A gabled cap over the frame: side beams through the gate's depth,
            // cross beams carrying the slopes, and a ridge cap on top.
            float rise = f.Rise;
            // Each layer stands one beam thickness over the last (side beams at 1.5, cross beams
            // at 2.5, slopes from 3 thicknesses over Top), so each rests on the one below.
            float meet = f.Top + f.Bt * GuardClear;
            float deck = f.Top + f.Bt * 2.5f;
            float bond = f.Top + f.Bt * 3f;

            for (int s = -1; s <= 1; s += 2)
                k.Beam(f.Beam, new Vector3(s * f.Px, meet, -f.Depth), new Vector3(s * f.Px, meet, f.Depth));

            // Cross beams sit 0.15 m inside the eaves at ±Run.
            float cross = f.Run - PostMargin;
            for (int ex = -1; ex <= 1; ex += 2)
                k.Beam(f.Beam, new Vector3(-f.L * 0.5f, deck, ex * cross), new Vector3(f.L * 0.5f, deck, ex * cross));

            // The 26-degree pitch in 2 m runs: two slopes and a ridge cap each.
            int runs = Mathf.Max(1, Mathf.RoundToInt(f.L / 2f));
            // Runs follow the 2 m slope pieces rather than BeamLen. L 6 gives three runs centred
            // at x = -2, 0 and 2.
            for (int u = 0; u < runs; u++)
            {
                float x = -f.L * 0.5f + 2f * (u + 0.5f);
                for (int ew = -1; ew <= 1; ew += 2)
                    k.Slope(t.Roof26, new Vector3(x, bond, ew * f.Run), new Vector3(0f, 0f, -ew));
                k.Cap(t.Top26, new Vector3(x, bond + rise, 0f), Vector3.right, rise / f.Run);
            }

            for (int sx = -1; sx <= 1; sx += 2)
                GroundProp(k, t.Lamp, new Vector3(sx * (f.Outer + 0.6f), 0f, f.Run * 0.5f + 0.4f), 0f);
        }

        // Places a prop and marks the pieces it added as grounded, with their
        // lift over the ground at the prop's spot.
        static void GroundProp(BuildKit k, string prefab, Vector3 local, float yaw)
        {
            // Only pieces appended by this Prop call are touched, and it may add none or several.
            int from = k.Pieces.Count;
            k.Prop(prefab, local, yaw, false);
            // Lift counts from the world height of local y = 0 under the prop, not from the prop's
            // own y.
            float at = k.World(new Vector3(local.x, 0f, local.z)).y;
            for (int j = from; j < k.Pieces.Count; j++)
            {
                k.Pieces[j].Grounded = true;
                k.Pieces[j].Lift = k.Pieces[j].Pos.y - at;
            }
        }

        // Stone: only capital themes are dressed - a pillar with a brazier and a
        // cloth hanging on each side of the opening.
        public static void DressStone(BuildKit k, PalisadeDef pal)
        {
            var t = k.T;
            // A null name is not dressed either.
            if (t.Name == null || !t.Name.StartsWith("capital")) return;

            float opening = pal.gateWidth * 0.5f;
            var wb = PieceShape.Of(t.Wall);
            float wallDepth = wb.Found
                ? Mathf.Min(wb.MeshMax.z - wb.MeshMin.z, wb.MeshMax.x - wb.MeshMin.x) : 1f;   // the wall's footprint, not its run
            // Depths outside 0.1 to 1.5 m fall back to 1 m. GuardLocal repeats this rule, and the
            // two must agree for the guard to stand StoneGuardBehind the same ward line.
            if (wallDepth < 0.1f || wallDepth > GuardClear) wallDepth = 1f;
            float ward = 2f + wallDepth * 0.5f;
            var pb = PieceShape.Of(t.Pillar);
            float pillarFoot = pb.Found ? Mathf.Max(pb.MeshMax.x - pb.MeshMin.x, pb.MeshMax.z - pb.MeshMin.z) : 1f;
            if (pillarFoot < 0.2f || pillarFoot > GuardClear) pillarFoot = 1f;
            float pillarH = pb.Found && pb.Size.y > 0.5f ? pb.Size.y : 2f;
            // The stack aims at 5.5 m: pillarH 2 gives round(2.75) = 3 pieces, 6 m. RoundToInt
            // rounds halves to even, so 2.5 gives 2.
            int rounds = Mathf.Max(1, Mathf.RoundToInt(5.5f / pillarH));

            for (int sx = -1; sx <= 1; sx += 2)
            {
                // The inner face is flush with the opening's edge and the front face lies on the
                // ward line. The base starts 0.5 m below ground, and the brazier height counts
                // from there.
                var c = new Vector3(sx * (opening + pillarFoot * 0.5f), -0.5f, ward + pillarFoot * 0.5f);
                k.Post(t.Pillar, c, rounds * pillarH);
                k.Prop(t.Brazier, new Vector3(c.x, -0.5f + rounds * pillarH, c.z), 0f, false);
                float wx = sx * (opening + 2.5f);
                // A 1.8 m cloth centred 2.5 m beyond the opening edge, 5 cm in front of the ward
                // line.
                k.Wall(t.Cloth, new Vector3(wx - 0.9f, 0f, ward + 0.05f), new Vector3(wx + 0.9f, 0f, ward + 0.05f), 2.2f, false);
            }
        }

        // ---- Stone arch -------------------------------------------------------
        //
        // Heights of a stone gate: the keep's level count from the wall height,
        // the arch height, and how far the hanging over the arch may reach.
        public static void StoneArch(PalisadeDef pal, out float archY, out float over, out int keepLevels)
        {
            bool low = pal.height <= 2.5f;
            // Halves round to even: height 3 gives 2 and so four levels, and height 5 also gives
            // 2.
            keepLevels = Mathf.RoundToInt(pal.height / 2f) + 2;
            float roofRise = -0.4f + keepLevels * 2f;
            archY = low ? 3.6f : 4f;
            // The roof bound can undercut the floor of 2. Height 2 is low, with three levels,
            // roofRise 5.6 and archY 3.6, so over = min(2, 1.0) = 1. Height 1 gives -1, and height
            // 3 gives 2.
            over = Mathf.Min(Mathf.Max(2f, Mathf.Round(pal.height) - 3f), roofRise - archY - 1f);
        }

        // The tower beside a gate, local to the gate. Stone gates put it just
        // outside the opening; timber gates put it past the guards and set it
        // back to the wall's curve at that distance.
        public static Vector3 TowerLocal(Theme t, PalisadeDef pal)
        {
            float half = pal.gateWidth * 0.5f;
            if (t.Stone)
            {
                return new Vector3(half + 2.5f, 0f, 0f);
            }
            var f = Measure(t, pal);
            // Timber towers stand GuardToTower plus 2 m past the guard's spot; bandit towers stand
            // 2.4 m past the outer face.
            float path = f.Bandit ? f.Outer + 2.4f : f.Outer + GuardClear + GuardToTower + 2f;
            float tentX = path + 2f;
            float R = pal.radius;
            // The wall is the circle of radius R through the gate, centred at z = -R, read 2 m
            // further out. R 30 at x 10 gives 28.28 - 30 = -1.72. Past x = R the clamp gives -R.
            float wallZ = Mathf.Sqrt(Mathf.Max(0f, R * R - tentX * tentX)) - R;
            return new Vector3(path, 0f, wallZ - 0.5f - 2f);
        }

        // World-plan guard spots: guards cycle over the gates, alternating sides,
        // each further pair one rank deeper.
        public static List<Vector3> GuardPosts(TownPlan plan, string themeName, int n)
        {
            // No gates gives null, not an empty list; n ≤ 0 gives an empty list.
            if (plan?.palisade?.gates == null || plan.palisade.gates.Count == 0) return null;
            // A given theme name overrides the plan's for the guard spot.
            var t = Theme.Get(themeName ?? plan.theme);
            var pal = plan.palisade;
            Vector3 unit = GuardLocal(t, pal);
            var posts = new List<Vector3>();
            int gates = plan.palisade.gates.Count;
            for (int p = 0; p < n; p++)
            {
                float deg = plan.palisade.gates[p % gates];
                int step = p / gates;

                float lat = step % 2 == 0 ? -1f : 1f;
                // Integer division makes steps 0 and 1 share a depth, while 2 and 3 stand
                // GuardInset deeper. With two gates, guards 0–1 stand left, 2–3 right, and 4–5
                // left again 3.5 m deeper.
                float depth = unit.z - GuardInset * (step / 2);
                // The tangent is the radial turned 90 degrees in the ground plane.
                Vector3 radial = TownBuilder.Compass(deg), tangent = new Vector3(radial.z, 0f, -radial.x);
                // The depth is negative, so guards stand inside the wall's radius.
                posts.Add(radial * (pal.radius + depth) + tangent * (lat * unit.x));
            }
            return posts;
        }

        // The guard's standing spot, local to the gate: beside the opening,
        // inside the wall.
        public static Vector3 GuardLocal(Theme t, PalisadeDef pal)
        {
            float opening = pal.gateWidth * 0.5f;
            if (t.Stone)
            {
                var wb = PieceShape.Of(t.Wall);
                float wallDepth = wb.Found
                    ? Mathf.Min(wb.MeshMax.z - wb.MeshMin.z, wb.MeshMax.x - wb.MeshMin.x) : 1f;
                if (wallDepth < 0.1f || wallDepth > GuardClear) wallDepth = 1f;
                float ward = 2f + wallDepth * 0.5f;
                return new Vector3(opening + 2.5f, 0f, -(ward + StoneGuardBehind));
            }
            // Timber guards stand GuardClear past the posts' outer face and GuardInset inside the
            // wall line.
            return new Vector3(Measure(t, pal).Outer + GuardClear, 0f, -GuardInset);
        }
    }
}
