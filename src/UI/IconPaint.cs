using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMMO.UI
{
    /// <summary>SDF icon painter: each glyph is a list of filled shapes (ellipse/rounded rect) with a dark ink
    /// outline, lit from the top, so icons need no imported asset. Higher layers paint over lower ones; each
    /// layer's outline is the band just inside its own edge.</summary>
    public static class IconPaint
    {
        public const int Size = 128;

        /// <summary>One filled shape. Colour here is the *base*: every layer is lit by the same top-down ramp,
        /// and its outline darkens toward a quarter of <see cref="Color"/> — keeping hue across light and dark.</summary>
        public sealed class Layer
        {
            public Func<Vector2, float> Shape;
            public Color Color;
            public float Outline = 2.2f;
            public float Shade = 0.35f;
        }

        public static Sprite Paint(string name, IEnumerable<Layer> layers, bool mips = false)
        {
            var pixels = new Color[Size * Size];
            var stack = new List<Layer>(layers);
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // SetPixels fills rows bottom-up. Array row 0 therefore gets p.y = 127.5, so
                    // in shape space small y is the top of the icon. The +0.5 samples pixel
                    // centres.
                    var p = new Vector2(x + 0.5f, Size - 1 - y + 0.5f);
                    Color acc = Color.clear;
                    foreach (Layer layer in stack)
                    {
                        float d = layer.Shape(p);
                        // A one-pixel antialiased edge: d = -0.5 gives full coverage and d = 0.5
                        // gives none.
                        float coverage = Mathf.Clamp01(0.5f - d);
                        if (coverage <= 0f) continue;
                        // Depth ramp from 0 at the edge to 1 at 10 px inside. With Shade 0.35, the
                        // rim is lit at 65% and the core at 100%.
                        float inside = Mathf.Clamp01((-d) / 10f);
                        // Lighting runs from 1.15 at the top row to 0.80 at the bottom.
                        float ramp = 1.15f - 0.35f * (p.y / Size);
                        Color fill = layer.Color * (ramp * Mathf.Lerp(1f - layer.Shade, 1f, inside));
                        // The outline is the band less than Outline pixels deep, 2.2 by default.
                        if (layer.Outline > 0f && -d < layer.Outline)
                            fill = Color.Lerp(fill, layer.Color * 0.25f, 0.85f); // dark ink edge, hue kept
                        fill.a = 1f;
                        // Blending by coverage paints each later layer over the earlier ones.
                        acc = Color.Lerp(acc, fill, coverage);
                        // Alpha keeps the highest coverage reached, so an overlap never thins the
                        // silhouette.
                        acc.a = Mathf.Max(acc.a, coverage);
                    }
                    pixels[y * Size + x] = acc;
                }
            }
            // Bilinear without mips, trilinear with them.
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, mips) { name = name };
            tex.filterMode = mips ? FilterMode.Trilinear : FilterMode.Bilinear;
            tex.SetPixels(pixels);
            // Drops the CPU-side copy, so the pixels cannot be read back afterwards.
            tex.Apply(mips, makeNoLongerReadable: true);
            // Keeps the texture from being freed by Resources.UnloadUnusedAssets.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // The sprite uses 100 pixels per unit and a centred pivot.
            return Sprite.Create(tex, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
        }

        // Signed distance primitives (negative inside), in the icon's 128-unit pixel space.
        public static Func<Vector2, float> Ellipse(float cx, float cy, float rx, float ry) =>
            p => (new Vector2((p.x - cx) / rx, (p.y - cy) / ry).magnitude - 1f) * Mathf.Min(rx, ry);

        public static Func<Vector2, float> RoundRect(float x0, float y0, float x1, float y1, float r)
        {
            return p =>
            {
                Vector2 center = new Vector2((x0 + x1) / 2f, (y0 + y1) / 2f);
                // The half-extents are shrunk by r so the rounded corners stay inside the given
                // box.
                Vector2 half = new Vector2((x1 - x0) / 2f - r, (y1 - y0) / 2f - r);
                Vector2 q = new Vector2(Mathf.Abs(p.x - center.x) - half.x, Mathf.Abs(p.y - center.y) - half.y);
                return new Vector2(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f)).magnitude + Mathf.Min(Mathf.Max(q.x, q.y), 0f) - r;
            };
        }

        /// <summary>Ribbon of the given thickness along an ellipse outline.</summary>
        public static Func<Vector2, float> Band(float cx, float cy, float rx, float ry, float thick) =>
            p => Mathf.Abs(Ellipse(cx, cy, rx, ry)(p)) - thick / 2f;

        /// <summary>Clips a shape to the part at or below a y line.</summary>
        public static Func<Vector2, float> Above(Func<Vector2, float> a, float y) =>
            p => Mathf.Max(a(p), p.y - y);

        /// <summary>Union of two shapes, outlined as one silhouette.</summary>
        public static Func<Vector2, float> Union(Func<Vector2, float> a, Func<Vector2, float> b) =>
            p => Mathf.Min(a(p), b(p));
    }
}
