/*
 * Builds UI textures from math alone as float RGBA bitmaps. Each painter except ButtonBaked passes
 * a per-pixel delegate to Each, which samples it at every pixel centre and stores the clamped
 * result. Shapes come from the signed distances SdRoundBox and SdSegment, turned into coverage
 * with a one-pixel antialiased edge. Surface detail comes from a seeded integer Hash and the
 * tiling value Noise built on it. Frame, Wood and Slot take their colours from a Palette, while
 * most other painters emit white or grey for a consumer to tint. ButtonBaked composites the
 * ButtonRim and ButtonFace outputs into one finished button.
 */
using System;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Pure-math painter for the UI asset kit. There is no Unity here: each
    /// function evaluates the kit's signed-distance and noise equations per
    /// pixel and returns a straight-alpha float RGBA bitmap.
    /// </summary>
    public static class KitPaint
    {
        // ------------------------------------------------------------------
        // Primitives
        // ------------------------------------------------------------------

        public static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * t; }

        /// <summary>
        /// Smoothstep: maps x to 0 at e0 and 1 at e1, with a cubic ease between. For example
        /// Smooth(0.15, 0.85, 0.5) gives t = 0.5 and returns 0.5.
        /// </summary>
        public static float Smooth(float e0, float e1, float x)
        {
            float t = Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        // Separable rounded rectangle SDF (exact for corner radius uniform).
        public static float SdRoundBox(float px, float py, float x0, float y0, float w, float h, float r)
        {
            // Folds the point into one quadrant around the box centre and subtracts the
            // half-extent shrunk by r. The result is negative inside and positive outside. For a
            // 10x10 box with r = 2, the centre (5,5) gives -5 and the point (5,-1) gives 1.
            float cx = x0 + w / 2f, cy = y0 + h / 2f;
            float qx = Math.Abs(px - cx) - (w / 2f - r);
            float qy = Math.Abs(py - cy) - (h / 2f - r);
            float ox = Math.Max(qx, 0f), oy = Math.Max(qy, 0f);
            // The first term is the distance past the inner corner square, the Min term is the
            // depth inside, and subtracting r rounds the corners.
            return (float)Math.Sqrt((double)(ox * ox + oy * oy)) + Math.Min(Math.Max(qx, qy), 0f) - r;
        }

        /// <summary>
        /// Distance from the point to segment A-B: the point is projected onto the line, and the
        /// projection parameter is clamped to [0,1] so points beyond either end measure to the
        /// nearest endpoint.
        /// </summary>
        public static float SdSegment(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = px - ax, dy = py - ay, ex = bx - ax, ey = by - ay;
            float t = Clamp01((dx * ex + dy * ey) / (ex * ex + ey * ey));
            float rx = dx - ex * t, ry = dy - ey * t;
            return (float)Math.Sqrt((double)(rx * rx + ry * ry));
        }

        // ------------------------------------------------------------------
        // Deterministic value noise (integer hash, so the baked textures are
        // the same across regenerations).
        // ------------------------------------------------------------------

        public static float Hash(int x, int y, int seed)
        {
            // Integer multiplies wrap silently in C#'s default unchecked context. The mix depends
            // only on (x, y, seed), so the same inputs always give the same value.
            int h = x * 374761393 + y * 668265263 + seed * 1442695041;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            // Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1) that never
            // reaches 1.
            return (float)((uint)((h ^ (int)((uint)h >> 16)) & 0xFFFFFF)) / 16777216f;
        }

        /// <summary>
        /// Value noise: smoothstep-blends hashes at the four lattice corners around (x, y). Corner
        /// indices wrap modulo px and py, so the pattern repeats every px by py units and textures
        /// sized to a whole period tile seamlessly.
        /// </summary>
        public static float Noise(float x, float y, int px, int py, int seed)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float tx = x - x0, ty = y - y0;
            tx = tx * tx * (3f - 2f * tx);
            ty = ty * ty * (3f - 2f * ty);
            int x0w = Mod(x0, px), x1 = Mod(x0 + 1, px);
            int y0w = Mod(y0, py), y1 = Mod(y0 + 1, py);
            float a = Hash(x0w, y0w, seed), b = Hash(x1, y0w, seed);
            float c = Hash(x0w, y1, seed), d = Hash(x1, y1, seed);
            return Lerp(Lerp(a, b, tx), Lerp(c, d, tx), ty);
        }

        /// <summary>
        /// Positive modulo, so negative lattice coordinates still wrap into [0, m). For example
        /// Mod(-1, 4) = 3, where the % operator alone would give -1.
        /// </summary>
        private static int Mod(int v, int m) { return ((v % m) + m) % m; }

        /// <summary>Tiny straight-alpha float bitmap.</summary>
        public sealed class Bitmap
        {
            /// <summary>
            /// Pixels are stored row-major with four floats each (R, G, B, A), starting at row y =
            /// 0.
            /// </summary>
            public readonly int W, H;
            public readonly float[] Px;
            public Bitmap(int w, int h) { W = w; H = h; Px = new float[w * h * 4]; }

            /// <summary>
            /// Clamps every channel to [0,1], so any out-of-range result from a painter is cut off
            /// here.
            /// </summary>
            public void Set(int x, int y, Col c)
            {
                int i = (y * W + x) * 4;
                Px[i] = Clamp01(c.R); Px[i + 1] = Clamp01(c.G); Px[i + 2] = Clamp01(c.B); Px[i + 3] = Clamp01(c.A);
            }

            /// <summary>
            /// Composites c over the stored pixel with the standard straight-alpha over operator.
            /// Output alpha is sa + da(1 - sa), and colour is divided by it so the result stays
            /// straight rather than premultiplied. For example, with sa 0.5 over an opaque pixel,
            /// each channel ends up halfway between the old and new colours.
            /// </summary>
            public void Over(int x, int y, Col c)
            {
                // A transparent source leaves the pixel unchanged. The later oa check also avoids
                // dividing by zero when both alphas are zero.
                if (c.A <= 0f) return;
                int i = (y * W + x) * 4;
                float sa = Clamp01(c.A), da = Px[i + 3];
                float oa = sa + da * (1f - sa);
                if (oa <= 0f) return;
                Px[i] = (Clamp01(c.R) * sa + Px[i] * da * (1f - sa)) / oa;
                Px[i + 1] = (Clamp01(c.G) * sa + Px[i + 1] * da * (1f - sa)) / oa;
                Px[i + 2] = (Clamp01(c.B) * sa + Px[i + 2] * da * (1f - sa)) / oa;
                Px[i + 3] = oa;
            }
        }

        /// <summary>
        /// Colour value with unclamped channels. Clamping happens only when a Bitmap stores it.
        /// </summary>
        public struct Col
        {
            public float R, G, B, A;
            public Col(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
            /// <summary>
            /// Mul scales only RGB and keeps alpha, which is how the painters brighten or darken
            /// without changing coverage.
            /// </summary>
            public Col Mul(float k) { return new Col(R * k, G * k, B * k, A); }
            public Col WithA(float a) { return new Col(R, G, B, a); }
            public static Col Lerp(Col a, Col b, float t)
            {
                return new Col(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t, a.A + (b.A - a.A) * t);
            }
            public static readonly Col White = new Col(1f, 1f, 1f, 1f);
            public static readonly Col Black = new Col(0f, 0f, 0f, 1f);
        }

        /// <summary>
        /// Default colours for the palette-driven painters. The fields are public and mutable, so a
        /// caller can change them before painting.
        /// </summary>
        public sealed class Palette
        {
            public Col WoodDark = new Col(0.085f, 0.063f, 0.047f, 1f);
            public Col WoodMid = new Col(0.180f, 0.128f, 0.088f, 1f);
            public Col Iron = new Col(0.270f, 0.260f, 0.250f, 1f);
            public Col IronLight = new Col(0.520f, 0.500f, 0.470f, 1f);
            public Col Gold = new Col(0.800f, 0.620f, 0.330f, 1f);
            public Col GoldBright = new Col(1.000f, 0.840f, 0.480f, 1f);
            public Col Ink = new Col(0.030f, 0.025f, 0.020f, 1f);
        }

        // ------------------------------------------------------------------
        // Baked window frames (light or heavy chrome with corner brackets).
        // ------------------------------------------------------------------

        public static Bitmap Frame(Palette pal, int size, bool heavy)
        {
            // The heavy and light styles differ only in these widths. Heavy chrome also adds the
            // corner brackets below.
            float band = heavy ? 12f : 5f, gold = heavy ? 2.5f : 1.5f;
            float shadow = heavy ? 26f : 12f, outline = heavy ? 2f : 1.5f, radius = heavy ? 6f : 5f;
            float bracketW = 24f, bracketL = 56f;

            return Each(size, size, delegate(float px, float py)
            {
                // d is the negated box distance, i.e. depth inward from the outer edge. Pixels
                // more than half a pixel outside are fully transparent.
                float d = -SdRoundBox(px, py, 0f, 0f, size, size, radius);
                if (d <= -0.5f) return new Col(0f, 0f, 0f, 0f);
                // Antialiased coverage: 0 at half a pixel outside, 0.5 exactly on the edge, and 1
                // from half a pixel inside onward.
                float cov = Clamp01(d + 0.5f);
                float dl = px, dr = size - px, dt = py, db = size - py;
                float dm = Math.Min(Math.Min(dl, dr), Math.Min(dt, db));
                // Tints by whichever edge is nearest. Ties resolve in the order: py = size edge,
                // py = 0 edge, px = 0 edge, then the px = size edge.
                float lightDir = dm == db ? 0.20f : dm == dt ? -0.18f : dm == dl ? 0.06f : -0.06f;
                Col c;
                // Layer boundaries measured inward from the edge: ink outline, iron band, ink gap,
                // gold line, ink gap, then the shadow. Heavy gives 2, 14, 15.5, 18 and 19.5 with
                // the shadow ending at 45.5. Light gives 1.5, 6.5, 8, 9.5 and 11, ending at 23.
                float bO = outline, bInE = bO + band, gIn = bInE + 1.5f, gO = gIn + gold, shIn = gO + 1.5f;
                if (d < bO)
                {
                    c = pal.Ink;
                }
                else if (d < bInE)
                {
                    float t = (d - bO) / band;
                    // Bevel across the band: the first 30% is lifted by up to 0.25 and the last
                    // 30% darkened by up to 0.28. For example t = 0 gives +0.25, t = 0.15 gives
                    // +0.125 and t = 1 gives -0.28.
                    float hb = t < 0.3f ? 0.25f * (1f - t / 0.3f) : (t > 0.7f ? -0.28f * ((t - 0.7f) / 0.3f) : 0f);
                    // The noise period of 1048576 is far beyond the sampled coordinates, so the
                    // grain never visibly repeats. Centred and scaled, it varies brightness by at
                    // most ±6%.
                    float n = (Noise(px * 0.45f, py * 0.45f, 1048576, 1048576, 11) - 0.5f) * 0.12f;
                    c = pal.Iron.Mul(1f + lightDir + hb + n);
                }
                else if (d < gIn)
                {
                    // Ink gap between the iron band and the gold line.
                    c = pal.Ink.WithA(0.95f);
                }
                else if (d < gO)
                {
                    float t = (d - gIn) / gold;
                    // The gold line is brightest on its outer side (1.18 at t = 0) and falls to
                    // 0.83 on its inner side.
                    c = pal.Gold.Mul((1.18f - 0.35f * t) * (1f + lightDir * 0.9f));
                }
                else if (d < shIn)
                {
                    c = pal.Ink.WithA(0.85f);
                }
                else
                {
                    // Inner drop shadow: alpha 0.55(1 - t)^2 over the shadow width, e.g. 0.1375 at
                    // t = 0.5, and nothing past it. The frame's centre is therefore transparent.
                    float t = (d - shIn) / shadow;
                    c = t < 1f ? new Col(0f, 0f, 0f, 0.55f * (1f - t) * (1f - t)) : new Col(0f, 0f, 0f, 0f);
                }

                if (heavy)
                {
                    // Folds the pixel into its nearest corner using distances to the nearest
                    // vertical and horizontal edges. This lets one bracket shape serve all four
                    // corners.
                    float ibl = Math.Min(dl, dr), ibb = Math.Min(dt, db);
                    // The union of a 24x56 and a 56x24 rounded box forms an L-shaped bracket
                    // hugging the corner.
                    float db_ = Math.Min(SdRoundBox(ibl, ibb, 0f, 0f, bracketW, bracketL, 2.5f),
                                         SdRoundBox(ibl, ibb, 0f, 0f, bracketL, bracketW, 2.5f));
                    // Intersects the L with the half-plane ibl + ibb < 69.2, cutting the arm tips
                    // along a 45-degree line.
                    db_ = Math.Max(db_, ibl + ibb - (bracketL + bracketW * 0.55f));
                    // The bracket is drawn only within half a pixel of its edge and inside the
                    // frame, never over the transparent surround.
                    if (db_ < 0.5f && d > 0f)
                    {
                        float dist = -db_;
                        Col s;
                        // Inside the bracket: an ink rim for the first 1.4 px, a light iron edge
                        // up to 3.2 px, then noisy iron deeper in.
                        if (dist < 1.4f) s = pal.Ink;
                        else if (dist < 3.2f) s = pal.IronLight.Mul(1f + lightDir * 0.6f);
                        else
                        {
                            float n = (Noise(px * 0.5f, py * 0.5f, 1048576, 1048576, 23) - 0.5f) * 0.14f;
                            s = pal.Iron.Mul(1.12f + lightDir * 0.8f + n);
                        }
                        // Distance from the rivet centre, which sits 12 px in from both edges in
                        // the folded corner coordinates.
                        float rivetD = (float)Math.Sqrt((double)((ibl - 12f) * (ibl - 12f) + (ibb - 12f) * (ibb - 12f)));
                        // Rivet of radius 5.6: an ink ring from 4.2 outward, with a shaded gold
                        // cap inside it.
                        if (rivetD < 5.6f)
                        {
                            if (rivetD > 4.2f) s = pal.Ink;
                            else
                            {
                                // Recovers the rivet's true py so the cap can be shaded by
                                // vertical offset.
                                float ry = dt < db ? 12f : size - 12f;
                                // The cap brightens toward larger py and toward its centre. For
                                // example at the centre rivetD = 0 and py = ry, so rb = 0.85.
                                float rb = 0.55f + 0.25f * ((py - ry) / 4.2f) + 0.30f * (1f - rivetD / 4.2f);
                                s = pal.GoldBright.Mul(Clamp01(rb));
                            }
                        }
                        // Blends from the layered colour into the opaque bracket colour across the
                        // antialiased edge. The weight is 0 at db_ = 0.5 and 1 from db_ = -0.5
                        // inward, so the bracket covers the shadow fully.
                        c = Col.Lerp(c, s.WithA(1f), Clamp01(0.5f - db_));
                    }
                }
                // Applies the outer edge coverage after all layers, so every layer shares the same
                // antialiased outline.
                c.A *= cov;
                return c;
            });
        }

        // ------------------------------------------------------------------
        // Wood planks and vignette
        // ------------------------------------------------------------------

        public static Bitmap Wood(Palette pal, int size)
        {
            // Opaque wood texture built from horizontal planks 64 pixels tall. It wraps
            // horizontally, and vertically too when size is a multiple of 64.
            return Each(size, size, delegate(float px, float py)
            {
                int ix = (int)px, iy = (int)py;
                int plank = iy / 64;
                float yIn = py - plank * 64;
                // Per-plank brightness offset of up to ±0.08, shared by every pixel in the plank.
                float tone = (Hash(plank, 0, 5) - 0.5f) * 0.16f;
                // Per-plank horizontal shift of the grain, so adjacent planks do not line up.
                float offset = Hash(plank, 1, 5) * size;
                // gx spans 4 units across the texture and gy spans 32, matching the noise periods
                // 4 and 32. Each higher octave scales both coordinates and periods together, so
                // every layer wraps at the texture edges.
                float gx = (px + offset) * 4f / size;
                float gy = py * 32f / size;
                // The three octave weights sum to 1, so grain stays in [0,1] before the contrast
                // curve.
                float grain = Noise(gx, gy, 4, 32, 3) * 0.55f
                              + Noise(gx * 2f, gy * 2f, 8, 64, 4) * 0.3f
                              + Noise(gx * 8f, gy * 4f, 32, 128, 9) * 0.15f;
                // Contrast stretch: values at or below 0.15 become 0 and values at or above 0.85
                // become 1.
                grain = Smooth(0.15f, 0.85f, grain);
                float streak = (Noise(gx * 16f, gy * 0.5f, 64, 16, 21) - 0.5f) * 0.1f;
                // Per-pixel speckle of up to ±0.025. ix and iy are the integer pixel indices,
                // because pixel centres sit at +0.5.
                float speck = (Hash(ix, iy, 77) - 0.5f) * 0.05f;
                Col c = Col.Lerp(pal.WoodDark, pal.WoodMid, Clamp01(0.15f + 0.85f * grain));
                float shade = 1f + tone + streak + speck;
                // Shading across each plank: a dark groove in the first 2 rows, a bright lip in
                // row 2, a ramp back to full brightness by row 8, and darkening to 0.82 over the
                // last 6 rows.
                if (yIn < 2f) shade *= 0.45f;
                else if (yIn < 3f) shade *= 1.18f;
                else if (yIn < 8f) shade *= Lerp(0.88f, 1f, (yIn - 3f) / 5f);
                else if (yIn > 58f) shade *= Lerp(1f, 0.82f, (yIn - 58f) / 6f);
                // Position of an optional vertical butt joint in this plank.
                float seamX = Hash(plank, 2, 5) * size;
                float seam = Math.Abs(px - seamX);
                // Wrapped distance, so a seam near one side edge also shows across the wrap.
                seam = Math.Min(seam, size - seam);
                // Only planks whose hash exceeds 0.45 get a seam: a dark 1 px line flanked by a
                // slightly lit band.
                bool hasSeam = Hash(plank, 4, 5) > 0.45f;
                if (hasSeam && seam < 1f) shade *= 0.55f;
                else if (hasSeam && seam < 2f) shade *= 1.08f;
                // Forced to full alpha. Shade can push channels above 1, and Set clamps them.
                return c.Mul(shade).WithA(1f);
            });
        }

        public static Bitmap Vignette(int size)
        {
            return Each(size, size, delegate(float px, float py)
            {
                // Maps pixel centres to [-1, 1] on both axes.
                float nx = px / size * 2f - 1f, ny = py / size * 2f - 1f;
                // Square-ish edge distance with y weighted 0.9, so the darkening reaches slightly
                // less far along y.
                float edge = Math.Max(Math.Abs(nx), Math.Abs(ny) * 0.9f);
                // Edge darkening of up to 0.55, plus up to 0.18 extra toward py = 0. For example
                // at a corner edge is about 1, giving about 0.54 from the first term.
                float a = Smooth(0.45f, 1.05f, edge) * 0.55f + Smooth(0f, 1f, -ny) * 0.18f;
                return new Col(0f, 0f, 0f, a);
            });
        }

        // ------------------------------------------------------------------
        // Inset dark bevel
        // ------------------------------------------------------------------

        public static Bitmap Inset(int size)
        {
            return Each(size, size, delegate(float px, float py)
            {
                // Rounded well of radius 4 whose alpha darkens what lies beneath it.
                float d = -SdRoundBox(px, py, 0f, 0f, size, size, 4f);
                if (d <= -0.5f) return new Col(0f, 0f, 0f, 0f);
                float cov = Clamp01(d + 0.5f);
                // dr holds the distance to the py = size edge and dl the distance to the px = 0
                // edge.
                float dr = size - py, dl = px;
                Col col;
                // rim lit highlight
                if (py < 1.6f && d > 0.5f) col = new Col(1f, 0.88f, 0.70f, 0.10f);
                else if (d < 1.2f) col = new Col(0f, 0f, 0f, 0.65f);
                else
                {
                    // Base alpha 0.4 plus exponential shading near the py = size edge (up to
                    // 0.34), the px = 0 edge (0.18) and the px = size edge (0.08). Deep inside a
                    // large inset it settles near 0.4.
                    float a = 0.4f + 0.34f * (float)Math.Exp(-((dr - 1f) / 4.5f)) + 0.18f * (float)Math.Exp(-((dl - 1f) / 4.5f))
                              + 0.08f * (float)Math.Exp(-((size - px - 1f) / 4f));
                    col = new Col(0f, 0f, 0f, Clamp01(a));
                }
                col.A *= cov;
                return col;
            });
        }

        // ------------------------------------------------------------------
        // Baked button face + rim and a composite two-state asset
        // ------------------------------------------------------------------

        public static Bitmap ButtonFace(int size)
        {
            // Greyscale face meant to be tinted by multiplication, as ButtonBaked does.
            return Each(size, size, delegate(float px, float py)
            {
                float d = -SdRoundBox(px, py, 0f, 0f, size, size, 5f);
                if (d <= -0.5f) return new Col(0f, 0f, 0f, 0f);
                float v = py / size;
                // Brightness rises from 0.52 at py = 0 to 1 at py = size, curved slightly by the
                // 0.9 power.
                float g = 0.52f + 0.48f * (float)Math.Pow(v, 0.9f);
                float dB = size - py, dT = py;
                // Adds a lit line between 1 and 3 px from the py = size edge, and dims the first
                // 2.5 rows at py = 0.
                if (dB > 1f && dB < 3f) g = Math.Min(1f, g + 0.22f);
                if (dT < 2.5f) g *= 0.72f;
                return new Col(g, g, g, Clamp01(d + 0.5f));
            });
        }

        /// <summary>
        /// Greyscale rim with corner radius 7, used as the outer layer in ButtonBaked.
        /// </summary>
        public static Bitmap ButtonRim(int size)
        {
            return Each(size, size, delegate(float px, float py)
            {
                float d = -SdRoundBox(px, py, 0f, 0f, size, size, 7f);
                if (d <= -0.5f) return new Col(0f, 0f, 0f, 0f);
                float v = py / size;
                // Brightness ramps linearly from 0.58 to 1 along py. The last 3 rows are lifted by
                // 0.2, and the outermost 1.2 px are darkened to 45%.
                float g = 0.58f + 0.42f * v;
                if (size - py < 3f) g = Math.Min(1f, g + 0.20f);
                if (d < 1.2f) g *= 0.45f;
                return new Col(g, g, g, Clamp01(d + 0.5f));
            });
        }

        /// <summary>
        /// Rim tinted by <paramref name="rim"/> with the face, tinted by
        /// <paramref name="face"/>, inset 3px inside it. glow 0 = no hover
        /// pass, larger values blend a warm glow in from the face edge.
        /// </summary>
        public static Bitmap ButtonBaked(int size, Col rim, Col face, float glow)
        {
            // The face is 6 px smaller and placed 3 px in from each side, leaving a 3 px rim
            // border all round.
            Bitmap rimB = ButtonRim(size);
            Bitmap faceB = ButtonFace(size - 6);
            Bitmap o = new Bitmap(size, size);
            for (int py = 0; py < size; py++)
            {
                for (int px = 0; px < size; px++)
                {
                    int i = (py * size + px) * 4;
                    // Both source bitmaps are grey, so the R channel serves as the brightness that
                    // is multiplied by the tint.
                    float rg = rimB.Px[i], ra = rimB.Px[i + 3];
                    Col c = new Col(rim.R * rg, rim.G * rg, rim.B * rg, ra);
                    // Face coordinates for this pixel. Outside the face square only the rim colour
                    // is used.
                    int fx = px - 3, fy = py - 3;
                    if (fx >= 0 && fy >= 0 && fx < size - 6 && fy < size - 6)
                    {
                        int j = (fy * (size - 6) + fx) * 4;
                        // fa holds the face's grey value (its R channel) and fg its coverage (its
                        // alpha).
                        float fa = faceB.Px[j], fg = faceB.Px[j + 3];
                        Col faceCol = new Col(face.R * fa, face.G * fa, face.B * fa, 1f);
                        if (glow > 0f)
                        {
                            // Inward depth from the face edge at the pixel centre, computed with
                            // the same radius 5 that ButtonFace uses.
                            float d = -SdRoundBox(fx + 0.5f, fy + 0.5f, 0f, 0f, size - 6, size - 6, 5f);
                            // The glow weight is glow at the face edge and decays by e every 5 px
                            // inward. For example at depth 5 it is 0.37 times glow.
                            float t = glow * (float)Math.Exp(-d / 5f);
                            faceCol = Col.Lerp(faceCol, new Col(1f, 0.82f, 0.45f, 1f), Clamp01(t));
                        }
                        // Blends rim to face by face coverage, with alpha held at the rim's. The
                        // face therefore never changes the button's outline.
                        c = Col.Lerp(c, faceCol.WithA(ra), fg);
                    }
                    o.Set(px, py, c);
                }
            }
            return o;
        }

        // ------------------------------------------------------------------
        // Slot bevels, selection, bars and small shapes
        // ------------------------------------------------------------------

        public static Bitmap SlotTintable(int size)
        {
            // Greyscale version of Slot's layering, for tinting by a consumer.
            return Each(size, size, delegate(float px, float py)
            {
                float d = -SdRoundBox(px, py, 0f, 0f, size, size, 5f);
                if (d <= -0.5f) return new Col(0f, 0f, 0f, 0f);
                float dB = size - py;
                Col c;
                // Layers inward from the edge: 1.2 px of dark grey, a white bevel to 4 px (dimmed
                // to 0.85 except within 4 px of the py = size edge), a dark line to 5 px, then the
                // interior.
                if (d < 1.2f) c = new Col(0.35f, 0.35f, 0.35f, 1f);
                else if (d < 4f) { Col s = new Col(1f, 1f, 1f, 1f); c = s.Mul(dB < 4f ? 1f : 0.85f); }
                else if (d < 5f) c = new Col(0.3f, 0.3f, 0.3f, 1f);
                else
                {
                    Col shade = new Col(0.50f, 0.50f, 0.50f, 0.92f);
                    // Interior grey at alpha 0.92, darkened by up to 30% near the py = size edge.
                    // Mul leaves the 0.92 alpha unchanged.
                    c = shade.Mul(1f - 0.30f * (float)Math.Exp(-((dB - 5f) / 5f)));
                }
                c.A *= Clamp01(d + 0.5f);
                return c;
            });
        }

        public static Bitmap Selection(int size)
        {
            return Each(size, size, delegate(float px, float py)
            {
                // Box inset 3 px, so the glow has room to fall off outside it.
                float d = -SdRoundBox(px, py, 3f, 3f, size - 6f, size - 6f, 6f);
                // Solid line centred 1 px inside the inset box: alpha 1 within 0.6 px of that
                // centre, reaching 0 at 1.6 px.
                float line = Clamp01(1.6f - Math.Abs(d - 1f));
                // Soft halo around the same line, e.g. 0.55 * exp(-2 / 2.6) ≈ 0.25 at 2 px away.
                // The larger of line and halo wins.
                float glowA = (float)Math.Exp(-Math.Abs(d - 1f) / 2.6f) * 0.55f;
                return new Col(1f, 1f, 1f, Clamp01(Math.Max(line, glowA)));
            });
        }

        public static Bitmap LineFadeLeft(int w, int h)
        {
            return Each(w, h, delegate(float px, float py)
            {
                float cy = h / 2f;
                // A thin horizontal line about 2.4 px thick through the vertical centre. It is
                // faded in with a smoothstep from px = 0 to full alpha at px = w.
                float a = Clamp01(1.2f - Math.Abs(py - cy)) * Smooth(0f, 1f, px / w);
                return new Col(1f, 1f, 1f, a);
            });
        }

        public static Bitmap Glow(int size, float spread)
        {
            return Each(size, size, delegate(float px, float py)
            {
                // Positive d measures the distance outside a box inset by spread on every side.
                float d = SdRoundBox(px, py, spread, spread, size - 2f * spread, size - 2f * spread, 6f);
                float a2;
                if (d <= 0f) a2 = 1f;
                else { float t = Clamp01(1f - d / spread); a2 = (float)Math.Pow(t, 2.2f); }
                return new Col(1f, 1f, 1f, a2);
            });
        }

        public static Bitmap BarTrough(int size)
        {
            return Each(size, size, delegate(float px, float py)
            {
                float d = -SdRoundBox(px, py, 0f, 0f, size, size, 4f);
                if (d <= -0.5f) return new Col(0f, 0f, 0f, 0f);
                float dB = size - py;
                // A faint warm highlight on the first rows at py = 0. Everywhere else is black at
                // 0.72, deepening to 0.97 at the py = size edge.
                Col c = py < 1.5f ? new Col(1f, 0.9f, 0.75f, 0.12f)
                                  : new Col(0f, 0f, 0f, Clamp01(0.72f + 0.25f * (float)Math.Exp(-((dB - 1f) / 3f))));
                c.A *= Clamp01(d + 0.5f);
                return c;
            });
        }

        public static Bitmap BarFill(int size)
        {
            return Each(size, size, delegate(float px, float py)
            {
                float d = -SdRoundBox(px, py, 0f, 0f, size, size, 3.5f);
                if (d <= -0.5f) return new Col(0f, 0f, 0f, 0f);
                float t = py / size;
                // Smoothstep gradient from 0.55 at py = 0 to 1 at py = size.
                float g = Lerp(0.55f, 1f, Smooth(0f, 1f, t));
                // Triangular highlight band peaking at +0.16 at t = 0.61 and reaching 0 at t =
                // 0.52 and t = 0.70.
                if (t > 0.52f && t < 0.70f) g += 0.16f * (1f - Math.Abs(t - 0.61f) / 0.09f);
                float dB = size - py, dT = py;
                // Lifts the last 2.2 rows at py = size and dims the first 2 rows at py = 0, then
                // clamps to [0,1].
                if (dB < 2.2f) g = Math.Min(1f, g + 0.25f);
                if (dT < 2f) g *= 0.75f;
                g = Clamp01(g);
                return new Col(g, g, g, Clamp01(d + 0.5f));
            });
        }

        public static Bitmap BarSpark(int w, int h)
        {
            return Each(w, h, delegate(float px, float py)
            {
                // Gaussian glow centred 4 px from the px = w edge, with width scale 3.2 px.
                float dx = (px - (w - 4f)) / 3.2f;
                float ay = py / h * 2f - 1f;
                // The glow is multiplied by 1 - ay^2, which is 1 on the middle row and 0 at the
                // first and last rows.
                float a = (float)Math.Exp(-dx * dx) * (1f - ay * ay);
                return new Col(1f, 1f, 1f, Clamp01(a));
            });
        }

        public static Bitmap Ring(int size, float thickness)
        {
            return Each(size, size, delegate(float px, float py)
            {
                float cx = size / 2f, cy = size / 2f;
                float ux = px - cx, uy = py - cy;
                float dist = (float)Math.Sqrt((double)(ux * ux + uy * uy));
                // Annulus whose outer radius sits half a pixel inside the texture, so the outer
                // antialiased edge fits. Coverage is the product of the outer and inner edge
                // ramps.
                float outer = cx - 0.5f, inner = outer - thickness;
                float cov = Clamp01(outer - dist + 0.5f) * Clamp01(dist - inner + 0.5f);
                if (cov <= 0f) return new Col(0f, 0f, 0f, 0f);
                // Outward unit normal. The 0.001 floor avoids dividing by zero at the exact
                // centre.
                float nx = ux / Math.Max(dist, 0.001f), ny = uy / Math.Max(dist, 0.001f);
                // t runs from 0 at the inner edge to 1 at the outer edge.
                float t = (dist - inner) / thickness;
                // ldir is the normal's dot product with a fixed light direction. Multiplied by v,
                // it makes one side of the ring look raised.
                float ldir = -nx * 0.55f + ny * 0.85f;
                float v = (t - 0.5f) * 2f;
                // Base 0.72 plus directional shading and a 0.10 ridge at mid-thickness. For
                // example t = 0.5 gives v = 0 and a shade of 0.82. The innermost 12% and outermost
                // 10% are darkened to 55%.
                float shade = 0.72f + 0.22f * ldir * v + 0.10f * (1f - Math.Abs(v));
                if (t < 0.12f || t > 0.90f) shade *= 0.55f;
                shade = Clamp01(shade);
                return new Col(shade, shade, shade, cov);
            });
        }

        public static Bitmap Circle(int size)
        {
            return Each(size, size, delegate(float px, float py)
            {
                float cx = size / 2f, cy = size / 2f;
                float dx = px - cx, dy = py - cy;
                // Antialiased disc of radius size/2 - 0.5.
                return new Col(1f, 1f, 1f, Clamp01(cx - 0.5f - (float)Math.Sqrt((double)(dx * dx + dy * dy))));
            });
        }

        public static Bitmap Rounded(int size, float radius)
        {
            return Each(size, size, delegate(float px, float py)
            {
                // Filled rounded square. The alpha ramp comes directly from the distance, with 0.5
                // on the edge.
                return new Col(1f, 1f, 1f, Clamp01(0.5f - SdRoundBox(px, py, 0f, 0f, size, size, radius)));
            });
        }

        public static Bitmap Outline(int size, float radius, float width)
        {
            return Each(size, size, delegate(float px, float py)
            {
                float d = -SdRoundBox(px, py, 0f, 0f, size, size, radius);
                // Ring of the given width inside the edge: the outer ramp times an inner ramp at
                // depth width. For example, with width 2, depth 1 gives alpha 1 and depth 2.5
                // gives 0.
                return new Col(1f, 1f, 1f, Clamp01(d + 0.5f) * Clamp01(width + 0.5f - d));
            });
        }

        public static Bitmap InnerGlow(int size, float radius, float depth)
        {
            return Each(size, size, delegate(float px, float py)
            {
                float d = -SdRoundBox(px, py, 0f, 0f, size, size, radius);
                if (d <= -0.5f) return new Col(0f, 0f, 0f, 0f);
                // Alpha is 1 at the edge and falls as a 1.8 power to 0 at depth px inward. The
                // result is multiplied by edge coverage.
                float a = (float)Math.Pow(Clamp01(1f - Math.Max(0f, d) / depth), 1.8f) * Clamp01(d + 0.5f);
                return new Col(1f, 1f, 1f, a);
            });
        }

        public static Bitmap Shadow(int size, float inset, float radius)
        {
            return Each(size, size, delegate(float px, float py)
            {
                // Distance from a box inset by inset on every side.
                float d = SdRoundBox(px, py, inset, inset, size - 2f * inset, size - 2f * inset, radius);
                // Fully dark from 6 px inside the inset box, fading to 0 at inset - 6 px outside
                // it, then squared. For example, with inset = 12, d = 0 gives v = 0.5 and alpha
                // 0.25.
                float v = Clamp01(1f - Clamp01((d + 6f) / inset));
                return new Col(0f, 0f, 0f, v * v);
            });
        }

        public static Bitmap Slot(Palette pal, int size)
        {
            return Each(size, size, delegate(float px, float py)
            {
                float d = -SdRoundBox(px, py, 0f, 0f, size, size, 5f);
                if (d <= -0.5f) return new Col(0f, 0f, 0f, 0f);
                float dB = size - py, dT = py, dL = px, dR = size - px;
                float dm = Math.Min(Math.Min(dL, dR), Math.Min(dT, dB));
                // Edge lighting with the same nearest-edge tie order as Frame: the py = size edge,
                // then py = 0, px = 0 and px = size.
                float ld = dm == dB ? 0.22f : dm == dT ? -0.20f : dm == dL ? 0.05f : -0.05f;
                Col c;
                // Same layer widths as SlotTintable, using palette colours and edge lighting in
                // place of greys.
                if (d < 1.2f) c = pal.Ink;
                else if (d < 4f) c = pal.Iron.Mul(1.05f + ld);
                else if (d < 5f) c = pal.Ink.WithA(0.9f);
                else
                {
                    c = new Col(0.115f, 0.105f, 0.095f, 0.94f);
                    // Dark interior at alpha 0.94, shaded by up to 35% near the py = size edge.
                    c = c.Mul(1f - 0.35f * (float)Math.Exp(-((dB - 5f) / 5f)));
                }
                c.A *= Clamp01(d + 0.5f);
                return c;
            });
        }

        public static Bitmap Divider(int w, int h)
        {
            return Each(w, h, delegate(float px, float py)
            {
                float cx = w / 2f, cy = h / 2f;
                // Fades the line in over the first 30% of the width and out over the last 30%.
                float edge = Smooth(0f, 0.3f, px / w) * Smooth(0f, 0.3f, 1f - px / w);
                float line = Clamp01(1.2f - Math.Abs(py - cy)) * edge * 0.85f;
                // Manhattan distance from the centre, so its level sets are diamonds.
                float dist = Math.Abs(px - cx) + Math.Abs(py - cy);
                float diamond = Clamp01(6.5f - dist);
                // A solid diamond of radius 6.5, with a thinner diamond ring between 7.8 and 9.5
                // at 0.8 alpha. The strongest of line, diamond and ring is kept.
                float ring = Clamp01(9.5f - dist) * Clamp01(dist - 7.8f) * 0.8f;
                return new Col(1f, 1f, 1f, Math.Max(line, Math.Max(diamond, ring)));
            });
        }

        public static Bitmap LineFade(int w, int h)
        {
            return Each(w, h, delegate(float px, float py)
            {
                float cy = h / 2f;
                // Mirror of LineFadeLeft: full alpha at px = 0, fading to 0 at px = w.
                float a = Clamp01(1.2f - Math.Abs(py - cy)) * (1f - Smooth(0f, 1f, px / w));
                return new Col(1f, 1f, 1f, a);
            });
        }

        public static Bitmap GlowLine(int w, int h)
        {
            return Each(w, h, delegate(float px, float py)
            {
                // Vertical distance from the centre line in units of 0.16h. A Gaussian of it gives
                // about 0.37 alpha at 0.16h away.
                float ny = (py - h / 2f) / (h * 0.16f);
                // Both ends fade over 25% of the width.
                float edge = Smooth(0f, 0.25f, px / w) * Smooth(0f, 0.25f, 1f - px / w);
                return new Col(1f, 1f, 1f, (float)Math.Exp(-ny * ny) * edge);
            });
        }

        public static Bitmap Diamond(int size)
        {
            return Each(size, size, delegate(float px, float py)
            {
                float cx = size / 2f, cy = size / 2f;
                // Manhattan radius is 2 px inside half the size.
                float dx = px - cx, dy = py - cy, r = cx - 2f;
                float dist = Math.Abs(dx) + Math.Abs(dy);
                float cov = Clamp01(r - dist + 0.5f);
                if (cov <= 0f) return new Col(0f, 0f, 0f, 0f);
                // Constant brightness per quadrant: 1 for dx <= 0 and dy >= 0, 0.82 for dx > 0 and
                // dy >= 0, 0.66 for the other dx <= 0 quadrant, and 0.5 for the last. Together
                // these give a faceted look.
                float ldir = dx <= 0f && dy >= 0f ? 1f : dx > 0f && dy >= 0f ? 0.82f : dx <= 0f ? 0.66f : 0.5f;
                // The outer 1.5 px of the diamond are darkened to 55%.
                if (r - dist < 1.5f) ldir *= 0.55f;
                return new Col(ldir, ldir, ldir, cov);
            });
        }

        public static Bitmap Shield(int size)
        {
            return Each(size, size, delegate(float px, float py)
            {
                float nx = (px + 0.5f) / size, ny = (py + 0.5f) / size;
                // Half-width of the shield: grows as a square root from 0 at ny = 0.05 to 0.43 at
                // ny = 0.42, then stays at 0.43.
                float flare = ny < 0.42f ? 0.43f * (float)Math.Sqrt(Clamp01((ny - 0.05f) / (0.42f - 0.05f))) : 0.43f;
                // Inside depth in pixels is the smaller of the side distance and the distance to
                // the flat edge at ny = 0.93. Above ny = 0.42, the distance to the ny = 0.05
                // cut-off is also considered.
                float d = Math.Min(flare - Math.Abs(nx - 0.5f), 0.93f - ny) * size;
                if (ny < 0.42f) d = Math.Min(d, (ny - 0.05f) * size);
                float cov = Clamp01(d + 0.5f);
                if (cov <= 0f) return new Col(0f, 0f, 0f, 0f);
                // The half with nx < 0.5 is brighter, and so is the half with ny > 0.5.
                float ldir = ((nx < 0.5f ? 1f : 0.8f) * (ny > 0.5f ? 1f : 0.88f));
                // A 1.6 px dark rim with a lit band inside it, out to 3.2 px.
                if (d < 1.6f) ldir *= 0.55f;
                else if (d < 3.2f) ldir *= 1.12f;
                ldir = Clamp01(ldir);
                return new Col(ldir, ldir, ldir, cov);
            });
        }

        public static Bitmap Cross(int size, float width)
        {
            return Each(size, size, delegate(float px, float py)
            {
                // Both diagonals run between 27% and 73% of the size, so the cross is centred with
                // margins.
                float p = size * 0.27f, q = size - p;
                float d = Math.Min(SdSegment(px, py, p, p, q, q), SdSegment(px, py, p, q, q, p));
                // Stroke of the given width with a one-pixel antialiased edge.
                return new Col(1f, 1f, 1f, Clamp01(width / 2f + 0.5f - d));
            });
        }

        public static Bitmap Chevron(int size, float width)
        {
            return Each(size, size, delegate(float px, float py)
            {
                // Two strokes meet at (0.36 size, 0.5 size) and spread toward px = 0.62 size, so
                // the chevron points toward px = 0.
                float p = size * 0.36f, q = size * 0.62f, tTop = size * 0.22f, tBot = size * 0.78f, mid = size * 0.5f;
                float d = Math.Min(SdSegment(px, py, q, tBot, p, mid), SdSegment(px, py, p, mid, q, tTop));
                return new Col(1f, 1f, 1f, Clamp01(width / 2f + 0.5f - d));
            });
        }

        public static Bitmap Star(int size)
        {
            return Each(size, size, delegate(float px, float py)
            {
                // This works out to size/2, the texture centre.
                float cx = (size - 1) / 2f + 0.5f, cy = cx;
                float nx = Math.Abs(px - cx) / cx;
                float ny = Math.Abs(py - cy) / cx;
                // Round core that fades to 0 at a normalised radius of 0.625.
                float soft = Clamp01(1f - (float)Math.Sqrt(nx * nx + ny * ny) * 1.6f);
                // Two thin bars along the axes, each 1/6 of the radius wide at the centre,
                // tapering linearly toward the ends. At the centre soft + bar * 0.8 exceeds 1 and
                // is clamped.
                float bar = Clamp01(1f - nx * 6f) * (1f - ny) + Clamp01(1f - ny * 6f) * (1f - nx);
                return new Col(1f, 1f, 1f, Clamp01(soft + bar * 0.8f));
            });
        }

        public static Bitmap Band(int w, int h)
        {
            return Each(w, h, delegate(float px, float py)
            {
                // a is 0 at the horizontal centre and 1 at both side edges. The squared falloff
                // gives, for example, 0.25 alpha a quarter of the way in.
                float a = Math.Abs(px / w - 0.5f) * 2f;
                return new Col(1f, 1f, 1f, (1f - a) * (1f - a));
            });
        }

        public static Bitmap TopRamp(int h, float power)
        {
            // A 4 px wide strip whose alpha rises from near 0 at py = 0 to near 1 at py = h,
            // following the power curve.
            return Each(4, h, delegate(float px, float py)
            {
                float t = py / h;
                return new Col(1f, 1f, 1f, (float)Math.Pow(t, power));
            });
        }

        /// <summary>
        /// Shared rasteriser: calls pixel once per pixel in row order, at the pixel centre (x +
        /// 0.5, y + 0.5). Bitmap.Set clamps each result.
        /// </summary>
        private static Bitmap Each(int w, int h, Func<float, float, Col> pixel)
        {
            Bitmap o = new Bitmap(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    o.Set(x, y, pixel(x + 0.5f, y + 0.5f));
            return o;
        }
    }
}
