using System;
using System.Collections.Generic;

namespace ValheimMMO.World.Roads
{
    /// <summary>
    /// Lays out a bridge deck between two heights: a grid of tiles along and across the deck,
    /// slightly overlapping, rail posts on both edges with beams between them, and water posts from
    /// the bed up to the underside of the deck. Pure logic without game types.
    /// </summary>
    public static class BridgeGeometry
    {
        /// <summary>
        /// S is horizontal distance along the bridge and V is distance along the slope, with V = S
        /// * K3.
        /// </summary>
        public sealed class Layout
        {
            public float Slope;                 // height change per meter of length
            public float K3;                    // length factor of the slope, sqrt(1 + Slope²)
            public float Len3;                  // deck length along the slope
            public float Edge;                  // offset of the rails from the center line
            public float Under;                 // deck thickness below the top
            public float Step;                  // spacing of the rail posts
            public int TilesAlong, TilesAcross;
            public bool XLong;                  // Tiles along the lane x instead of z
            public List<Tile> Tiles = new List<Tile>();
            public List<Post> RailPosts = new List<Post>();
            public List<Post> WaterPosts = new List<Post>();
            public List<Beam> Beams = new List<Beam>();
            public int Segs;                    // number of rail segments, about one every 2 meters
        }
        public struct Post
        {
            public float S;      // along the bridge
            public float O;      // offset from the center line
            public float Y0, Y1;
        }
        public struct Tile
        {
            public float V;                     // along the slope and across from the center
            public float U;
            public float StepAlong;             // tile spacing along and across
            public float StepAcross;
            public float S, Y;                  // position along the bridge and deck height
            public float S0, S1, O0, O1;
        }

        public struct Beam
        {
            public float S0, S1, Bottom, O, Mid;
        }
        /// <summary>
        /// Tiles are 0.6% longer and wider than their spacing, so neighbours overlap and leave no
        /// gaps.
        /// </summary>
        public const float Overlap = 1.006f;

        /// <param name="bed">Bed height at a point of the bridge; water posts reach 0.4 below it. Null: 3 m below the deck.</param>
        public static Layout Compute(float length, float width, float ha, float hb, float tileX, float tileY, float tileZ, float postEvery, float railHeight, Func<float, float, float> bed)
        {
            var l = new Layout();
            // Length must be above 0.4 m. Zero divides by zero here, and anything up to 0.4 gives
            // no positive rail step.
            l.Slope = (hb - ha) / length;
            // A rise of 3 m over 4 m gives Slope 0.75, K3 1.25 and Len3 5.
            l.K3 = (float)Math.Sqrt(1 + l.Slope * l.Slope);
            // A tile runs x along the bridge only when x exceeds z by more than 20%.
            l.XLong = tileX > tileZ * 1.2f;
            // Tile sizes below 0.5 m count as 0.5, which bounds the tile count.
            float am = Math.Max(0.5f, l.XLong ? tileX : tileZ);
            float ac = Math.Max(0.5f, l.XLong ? tileZ : tileX);
            l.Len3 = length * l.K3;
            // Tiles are stretched to fill the deck exactly. Len3 5 with 2 m tiles gives 3 tiles of
            // about 1.67 m.
            l.TilesAlong = Math.Max(1, (int)Math.Ceiling(l.Len3 / am));
            l.TilesAcross = Math.Max(1, (int)Math.Ceiling(width / ac));
            float stepA = l.Len3 / l.TilesAlong;
            float stepC = width / l.TilesAcross;
            for (int i = 0; i < l.TilesAlong; i++)
                for (int u = 0; u < l.TilesAcross; u++)
                {
                    var t = new Tile { StepAlong = stepA, StepAcross = stepC };
                    t.V = (i + 0.5f) * stepA;                 // along the slope
                    t.U = (u + 0.5f) * stepC - width * 0.5f;  // from the center line
                    float over = stepA * Overlap * 0.5f, overW = stepC * Overlap * 0.5f;
                    t.S = t.V / l.K3;
                    t.Y = ha + l.Slope * t.S;
                    // The half-length along the slope is divided by K3 to get it back into
                    // horizontal S.
                    t.S0 = t.S - over / l.K3; t.S1 = t.S + over / l.K3;
                    t.O0 = t.U - overW; t.O1 = t.U + overW;
                    l.Tiles.Add(t);
                }
            l.Under = Math.Max(0.1f, tileY);
            l.Edge = width * 0.5f - 0.1f;
            // Leaves 0.2 m at each end. Length 10 gives Segs 5 and Step 1.92, with posts from 0.2
            // to 9.8.
            l.Segs = Math.Max(1, (int)Math.Ceiling((length - 0.4f) / 2f));
            l.Step = (length - 0.4f) / l.Segs;
            // postEvery 4 with Step 1.92 rounds to 2, so every second rail post gets a water post.
            // The last rail post always gets one.
            int postStride = Math.Max(1, (int)Math.Round(postEvery / l.Step));
            for (int side = -1; side <= 1; side += 2)
                for (int i = 0; i <= l.Segs; i++)
                {
                    float s = 0.2f + i * l.Step, o = side * l.Edge;
                    float h = ha + l.Slope * s;
                    l.RailPosts.Add(new Post { S = s, O = o, Y0 = h, Y1 = h + railHeight });
                    if (i % postStride == 0 || i == l.Segs)
                    {
                        // water post from below the bed up to the underside of the deck
                        float ground = bed != null ? bed(s, o) : h - 3f;
                        float bottom = ground - 0.4f;
                        // Ends 0.03 m above the underside so the post reaches into the deck.
                        float deckBottom = h - l.Under + 0.03f;
                        // No post where the bed comes within 0.2 m of the deck underside.
                        if (deckBottom - bottom > 0.2f)
                            l.WaterPosts.Add(new Post { S = s, O = o, Y0 = bottom, Y1 = deckBottom });
                    }
                    if (i < l.Segs)
                    {
                        float mid = s + l.Step * 0.5f;
                        // The beam bottom sits 0.02 m below the rail top at the segment midpoint,
                        // so it rests on the posts.
                        l.Beams.Add(new Beam { S0 = s, S1 = s + l.Step, Bottom = ha + l.Slope * mid + railHeight - 0.02f, O = o, Mid = mid });
                    }
                }
            return l;
        }
    }
}
