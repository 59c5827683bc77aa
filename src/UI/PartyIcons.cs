using System;
using UnityEngine;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Flat icons for the party overlays. Drawn rather than shipped as art so they are
    /// recoloured and resized with everything else, at any scale.
    ///
    /// Each shape is a function of the pixel position.
    /// </summary>
    public static class PartyIcons
    {
        /// <summary>
        /// Gives a shape as a function of the point. For a convex polygon the result is at most
        /// zero inside and positive outside, its distance from the nearest edge line.
        /// </summary>
        private static Func<Vector2, float> Poly(params Vector2[] pts)
        {
            Vector2 c = Vector2.zero;
            foreach (var p in pts) c += p;
            // The centroid only decides which side of each edge is inside.
            c /= pts.Length;
            return p =>
            {
                float worst = float.MinValue;
                for (int i = 0; i < pts.Length; i++)
                {
                    var a = pts[i];
                    var b = pts[(i + 1) % pts.Length];
                    // The edge's perpendicular, normalized so that results from different edges
                    // compare in the same units.
                    var edge = new Vector2(b.y - a.y, a.x - b.x).normalized;
                    // Flipped to point away from the centroid, which makes the result the same for
                    // clockwise and counter-clockwise point order.
                    if (Vector2.Dot(edge, c - a) > 0f) edge = -edge;
                    // The largest signed distance decides: a point outside any edge line is
                    // outside.
                    worst = Mathf.Max(worst, Vector2.Dot(edge, p - a));
                }
                return worst;
            };
        }

        private static Sprite _crown, _globe, _headset;

        /// <summary>Leader marker. Three points over a band, a ball on each point and a jewel in the band.</summary>
        public static Sprite Crown()
        {
            // Each sprite is painted on the first call only and kept in its static field; later
            // calls return that same sprite.
            if (_crown != null) return _crown;
            var band  = IconPaint.RoundRect(18f, 78f, 110f, 106f, 5f);
            // The three points overlap the band's top edge, so together they join into one
            // silhouette.
            var spike = Poly(new Vector2(18f, 84f), new Vector2(30f, 30f), new Vector2(52f, 84f));
            var mid   = Poly(new Vector2(40f, 84f), new Vector2(64f, 20f), new Vector2(88f, 84f));
            var tip   = Poly(new Vector2(76f, 84f), new Vector2(98f, 30f), new Vector2(110f, 84f));
            var dots  = IconPaint.Union(IconPaint.Ellipse(30f, 28f, 8f, 8f),
                        IconPaint.Union(IconPaint.Ellipse(64f, 18f, 9f, 9f),
                                        IconPaint.Ellipse(98f, 28f, 8f, 8f)));
            return _crown = IconPaint.Paint("MMO_PartyCrown", new[]
            {
                new IconPaint.Layer { Shape = IconPaint.Union(IconPaint.Union(band, IconPaint.Union(spike, IconPaint.Union(mid, tip))), dots),
                                      Color = new Color(1.0f, 0.84f, 0.46f), Outline = 6f },
                new IconPaint.Layer { Shape = IconPaint.Ellipse(64f, 92f, 7f, 7f), Color = new Color(0.78f, 0.2f, 0.16f), Outline = 2.5f, Shade = 0.2f },
            });
        }

        /// <summary>A globe, for someone in another realm rather than a position on ours.</summary>
        public static Sprite Globe()
        {
            if (_globe != null) return _globe;
            // Ring and equator reuse the same dark colour with no outline or shading.
            var ball = IconPaint.Ellipse(64f, 64f, 52f, 52f);
            // A ring and the equator read as a globe at 24px.
            var band = IconPaint.Band(64f, 64f, 20f, 52f, 7f);
            var eq   = IconPaint.RoundRect(14f, 60f, 114f, 68f, 3f);
            return _globe = IconPaint.Paint("MMO_PartyRealm", new[]
            {
                new IconPaint.Layer { Shape = ball, Color = new Color(0.62f, 0.74f, 0.82f), Outline = 6f, Shade = 0.3f },
                new IconPaint.Layer { Shape = band, Color = new Color(0.2f, 0.26f, 0.3f), Outline = 0f, Shade = 0f },
                new IconPaint.Layer { Shape = eq,   Color = new Color(0.2f, 0.26f, 0.3f), Outline = 0f, Shade = 0f },
            });
        }

        /// <summary>A headset, for who is in voice chat.</summary>
        public static Sprite Headset()
        {
            if (_headset != null) return _headset;
            var band = IconPaint.Above(IconPaint.Band(64f, 70f, 44f, 46f, 11f), 72f);
            var ears = IconPaint.Union(IconPaint.RoundRect(12f, 62f, 38f, 108f, 9f),
                                       IconPaint.RoundRect(90f, 62f, 116f, 108f, 9f));
            return _headset = IconPaint.Paint("MMO_PartyVoice", new[]
            {
                new IconPaint.Layer { Shape = IconPaint.Union(band, ears), Color = new Color(0.92f, 0.92f, 0.9f), Outline = 6f, Shade = 0.25f },
            });
        }
    }
}
