/*
 * Recolours existing textures and icons into named palettes at runtime. Each palette's hex ramps
 * are parsed once into 0-255 stops. Map turns one source pixel into a palette colour, and Remap
 * and RemapIcon run Map over GPU readbacks of textures and sprites. Apply swaps a material's
 * colour textures for remapped copies and adjusts its tint and surface values. Remapped textures
 * and icons are cached per source instance and palette name, so repeat calls return the same
 * object, and every readback restores RenderTexture.active in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Loot;

namespace ValheimMMO.Loot
{
    /// Tinted set armour: each set recolours the textures of an existing material
    /// at runtime instead of shipping new art. Colour is decided by luminance
    /// (which ramp stop) and saturation (how much of the main ramp blends over
    /// the alt one).
    public static class SetPalettes
    {
        /// <summary>
        /// Built only through P in this file, so every entry in All gets the same saturation window
        /// of 0.30 to 0.65.
        /// </summary>
        public class Pal
        {
            /// <summary>
            /// Serves as the key in All and as the suffix of cache keys and generated names, so it
            /// must be unique per palette.
            /// </summary>
            public string Name;
            public double[][] Main;        // four stops, 0-255 RGB
            /// <summary>
            /// Ramp for low-saturation pixels; Map blends toward Main as saturation rises.
            /// </summary>
            public double[][] Alt;
            public double GMain, BMain, GAlt, BAlt;   // luminance to ramp position fit: t = v * G + B
            public double S0, S1;          // saturation window where the edge blend runs
            /// <summary>
            /// When set, Apply hands the material to PieceModels.DullRingMail after the textures
            /// are swapped.
            /// </summary>
            public bool Dull;
            public bool Steel;             // push metallic and smoothness
        }

        /// <summary>
        /// Keys match each palette's Name. Ring and Silver use the same ramp and fit for Main and
        /// Alt, so the saturation blend cannot change their output. For Bog's main fit, t = v *
        /// 2.8, so any pixel with luminance above about 0.357 lands on the top stop.
        /// </summary>
        public static readonly Dictionary<string, Pal> All = new Dictionary<string, Pal>
        {
            { "Bog",   P("Bog",   new[] { "#141a0a", "#2f3d16", "#4a5c26", "#738040" },
                                  2.8, 0, new[] { "#2a2316", "#5a4a2c", "#8a7448", "#bfae78" }, 1.7, 0.05) },
            { "Rime",  P("Rime",  new[] { "#28344a", "#68809e", "#a4b8cf", "#dce7f2" },
                                  2.9, 0.05, new[] { "#4a5668", "#98a6b8", "#d6dfea", "#fafcff" }, 1.7, 0.18) },
            { "Ring",  P("Ring",  new[] { "#1c150e", "#4e3c28", "#86694a", "#bda884" },
                                  2.0, 0, new[] { "#1c150e", "#4e3c28", "#86694a", "#bda884" }, 2.0, 0, dull: true) },
            { "Silver",    P("Silver",    new[] { "#1e232c", "#626c7c", "#b0bac8", "#eef2f8" },
                                  2.3, 0, new[] { "#1e232c", "#626c7c", "#b0bac8", "#eef2f8" }, 2.3, 0, steel: true) },
            { "SilverPlate", P("SilverPlate", new[] { "#0e1422", "#24345a", "#40587e", "#6a82aa" },
                                  2.4, 0, new[] { "#2c323e", "#6a7486", "#a8b4c6", "#e0e8f2" }, 1.35, 0.05, steel: true) },
        };

        /// <summary>
        /// Remapped textures keyed by source instance ID and palette name; nothing in this class
        /// removes entries.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Done = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Shader texture properties Apply may replace; any the shader lacks are skipped.
        /// </summary>
        private static readonly string[] ColourSlots = { "_MainTex", "_ChestTex", "_LegsTex" };

        // Hex ramps to the 0-255 doubles Map uses.
        private static double[][] MakeRamp(params string[] hex)
        {
            double[][] ramp = new double[hex.Length][];
            for (int i = 0; i < hex.Length; i++)
            {
                // Colour channels come back as 0-1 floats, so each is scaled and rounded to a
                // whole 0-255 value; "#738040" gives 115, 128, 64.
                ColorUtility.TryParseHtmlString(hex[i], out Color c);
                ramp[i] = new[] { Math.Round(c.r * 255), Math.Round(c.g * 255), Math.Round(c.b * 255) };
            }
            return ramp;
        }

        private static Pal P(string name, string[] main, double gm, double bm, string[] alt,
            double ga, double ba, bool dull = false, bool steel = false) =>
            new Pal { Name = name, Main = MakeRamp(main), Alt = MakeRamp(alt), GMain = gm, BMain = bm,
                      GAlt = ga, BAlt = ba, S0 = 0.30, S1 = 0.65, Dull = dull, Steel = steel };

        /// <summary>
        /// The null check comes first because Dictionary.TryGetValue throws on a null key; unknown
        /// names also give null, which Remap, RemapIcon and Apply treat as nothing to do.
        /// </summary>
        public static Pal Get(string name) => name != null && All.TryGetValue(name, out Pal p) ? p : null;

        private static void Lerp4(double[][] r, double t, out double cr, out double cg, out double cb)
        {
            // Clamps t to 0..1 and spreads it over the three gaps between four stops. The index is
            // capped at 2, so t = 1 gives i = 2, f = 1, the last stop. For example, t = 0.5 gives
            // x = 1.5, i = 1, f = 0.5, halfway between stops 1 and 2.
            double x = Math.Max(0, Math.Min(1, t)) * 3;
            int i = Math.Min((int)x, 2);
            double f = x - i;
            cr = r[i][0] * (1 - f) + r[i + 1][0] * f;
            cg = r[i][1] * (1 - f) + r[i + 1][1] * f;
            cb = r[i][2] * (1 - f) + r[i + 1][2] * f;
        }

        // Luminance picks the ramp stop, saturation the edge blend.
        public static void Map(Pal p, double r, double g, double b, out byte outR, out byte outG, out byte outB)
        {
            double mx = Math.Max(Math.Max(r, g), b), mn = Math.Min(Math.Min(r, g), b);
            // Rec. 601 luma weights, scaled to 0..1.
            double v = (0.299 * r + 0.587 * g + 0.114 * b) / 255;
            double sat = mx > 0 ? (mx - mn) / Math.Max(mx, 1e-9) : 0;
            // Saturation at or below S0 gives e = 0 (pure Alt), and at or above S1 gives e = 1
            // (pure Main). A grey pixel 128,128,128 has sat 0, so w = 0. Its v is about 0.502, and
            // Bog's Alt fit 0.502 * 1.7 + 0.05 = 0.903 places it about 71% of the way from Alt
            // stop 2 to stop 3.
            double e = Math.Max(0, Math.Min(1, (sat - p.S0) / (p.S1 - p.S0)));
            // Smoothstep, so the blend eases in and out across the window rather than changing at
            // a constant rate; e = 0.5 gives w = 0.5.
            double w = e * e * (3 - 2 * e);
            Lerp4(p.Alt, v * p.GAlt + p.BAlt, out double ar, out double ag, out double ab);
            Lerp4(p.Main, v * p.GMain + p.BMain, out double mr, out double mg, out double mb);
            // Adding 0.5 before Floor rounds to nearest. Both ramps hold 0-255 values, so the
            // blend stays in byte range. Alpha is never touched.
            outR = (byte)Math.Floor(ar * (1 - w) + mr * w + 0.5);
            outG = (byte)Math.Floor(ag * (1 - w) + mg * w + 0.5);
            outB = (byte)Math.Floor(ab * (1 - w) + mb * w + 0.5);
        }

        /// Readable copy of a texture with the palette applied; cached per
        /// texture+palette. Null if the texture can't be read (logged, vanilla kept).
        public static Texture2D Remap(Texture src, Pal p)
        {
            if (src == null || p == null) return null;
            // Keyed by instance ID, so two texture objects with identical pixels are remapped
            // separately.
            string key = src.GetInstanceID() + "|" + p.Name;
            // Unity reports a destroyed Texture2D as null, so a destroyed cached copy is rebuilt
            // rather than returned.
            if (Done.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
            // The previous active render target is saved here and restored in finally, and the
            // temporary is released there on both success and failure.
            RenderTexture rt = null, old = RenderTexture.active;
            try
            {
                int w = src.width, h = src.height;
                // Blitting into a temporary render target gives a GPU copy that ReadPixels can
                // read even when the source texture itself is not CPU-readable.
                rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                // Created with a mip chain and as sRGB; the Apply call below regenerates the mips
                // from the remapped top level.
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, true, false)
                {
                    name = src.name + "_" + p.Name, wrapMode = src.wrapMode,
                    filterMode = src.filterMode, anisoLevel = src.anisoLevel
                };
                // ReadPixels reads from RenderTexture.active, which is why rt is made active just
                // before.
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                Color32[] px = tex.GetPixels32();
                for (int k = 0; k < px.Length; k++)
                {
                    Map(p, px[k].r, px[k].g, px[k].b, out byte rr, out byte gg, out byte bb);
                    px[k].r = rr; px[k].g = gg; px[k].b = bb;
                }
                tex.SetPixels32(px);
                tex.Apply(updateMipmaps: true, makeNoLongerReadable: false);
                // Only successful remaps are cached; a failure returns null with no entry, so the
                // next call tries again and logs again.
                Done[key] = tex;
                return tex;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Set palette " + p.Name + ": texture " + src.name + " not remapped: " + e.Message);
                return null;
            }
            finally { RenderTexture.active = old; if (rt != null) RenderTexture.ReleaseTemporary(rt); }
        }

        /// <summary>
        /// Holds per-sprite, per-palette results, including the original sprite when a remap was
        /// refused, so a refused icon is not retried.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Keys that have already logged a warning.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();

        // Mean luminance of the visible pixels; used to keep the vanilla icon when
        // a readback or a remap comes out empty or black.
        public static float Brightness(Color32[] px, out int visible)
        {
            double sum = 0;
            visible = 0;
            for (int k = 0; k < px.Length; k++)
            {
                // Pixels with alpha 8 or less count as transparent and are left out of both the
                // sum and the count; with none visible the result is 0.
                if (px[k].a <= 8) continue;
                sum += (0.299 * px[k].r + 0.587 * px[k].g + 0.114 * px[k].b) / 255;
                visible++;
            }
            return visible > 0 ? (float)(sum / visible) : 0;
        }

        // Icon copy with the palette applied, cached per sprite+palette; the
        // vanilla sprite is kept whenever the remap can't be trusted.
        public static Sprite RemapIcon(Sprite s, Pal p)
        {
            // Returns the input sprite itself, not null, when there is nothing to do.
            if (s == null || p == null || s.texture == null) return s;
            string key = s.GetInstanceID() + "|" + p.Name;
            if (Icons.TryGetValue(key, out Sprite cached) && cached != null) return cached;
            Sprite result = s;
            RenderTexture rt = null, old = RenderTexture.active;
            try
            {
                // Rotated atlas packing is not handled. Such icons keep the vanilla sprite, and it
                // is cached so the warning shows once.
                if (s.packed && s.packingRotation != SpritePackingRotation.None)
                {
                    WarnOnce(key, "Set palette " + p.Name + ": icon " + s.name + " is packed rotated, kept as is");
                    Icons[key] = result;
                    return result;
                }
                Texture tex = s.texture;
                Rect rect = s.textureRect;
                // Rounded because textureRect is a float rect; a zero-sized rect keeps the vanilla
                // sprite.
                int w = Mathf.RoundToInt(rect.width), h = Mathf.RoundToInt(rect.height);
                if (w <= 0 || h <= 0) { Icons[key] = result; return result; }

                // read the rect back out through a GPU blit
                rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                // The whole atlas texture is copied, and only the sprite's rectangle is read back
                // below, at its x, y offset.
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                var icon = new Texture2D(w, h, TextureFormat.RGBA32, false, false)
                {
                    name = s.name + "_" + p.Name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
                };
                icon.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0);
                Color32[] px = icon.GetPixels32();
                float sourceBrightness = Brightness(px, out int visible);
                // An icon with under four visible pixels or mean luminance under 0.03 is rejected
                // before mapping.
                if (visible < 4 || sourceBrightness < 0.03f)
                {
                    WarnOnce(key, "Set palette " + p.Name + ": icon " + s.name + " read back empty or black (visible " +
                        visible + ", brightness " + sourceBrightness.ToString("0.000") + "), kept the vanilla icon");
                    // The unused readback texture is destroyed on each rejection path before the
                    // vanilla sprite is cached.
                    UnityEngine.Object.Destroy(icon);
                    Icons[key] = result;
                    return result;
                }
                for (int k = 0; k < px.Length; k++)
                {
                    Map(p, px[k].r, px[k].g, px[k].b, out byte rr, out byte gg, out byte bb);
                    px[k].r = rr; px[k].g = gg; px[k].b = bb;
                }
                float mappedBrightness = Brightness(px, out _);
                // Rejects results that are near black or lost three quarters of the source
                // brightness: a source of 0.40 mapped to 0.08 fails, since 0.08 is under 0.10.
                if (mappedBrightness < 0.03f || mappedBrightness < sourceBrightness * 0.25f)
                {
                    WarnOnce(key, "Set palette " + p.Name + ": icon " + s.name + " came out black (" +
                        sourceBrightness.ToString("0.000") + " -> " + mappedBrightness.ToString("0.000") + "), kept the vanilla icon");
                    UnityEngine.Object.Destroy(icon);
                    Icons[key] = result;
                    return result;
                }
                icon.SetPixels32(px);
                icon.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                // Sprite.pivot is in pixels within the rect, while Sprite.Create wants a 0-1
                // pivot; a pivot of 16, 16 on a 32 by 32 icon becomes 0.5, 0.5.
                result = Sprite.Create(icon, new Rect(0, 0, w, h),
                    new Vector2(s.pivot.x / rect.width, s.pivot.y / rect.height), s.pixelsPerUnit);
                result.name = s.name + "_" + p.Name;
                Icons[key] = result;
                return result;
            }
            catch (Exception e) { WarnOnce(key, "Set palette " + p.Name + ": icon " + s.name + " not remapped: " + e.Message); Icons[key] = result; return result; }
            finally { RenderTexture.active = old; if (rt != null) RenderTexture.ReleaseTemporary(rt); }
        }

        /// Remap the three appearance slots of one material (whichever texture
        /// properties the shader has) and clear any authored tint, so the
        /// overridden textures aren't multiplied once more by the old colour.
        public static void Apply(Material m, Pal p)
        {
            // Slots whose remap returns null keep their vanilla texture, so a material can end up
            // partly tinted while its colour is still reset to white.
            if (m == null || p == null) return;
            foreach (string slot in ColourSlots)
            {
                if (!m.HasProperty(slot)) continue;
                Texture2D t = Remap(m.GetTexture(slot), p);
                if (t != null) m.SetTexture(slot, t);
            }
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (p.Dull) PieceModels.DullRingMail(m, true);
            // Steel palettes raise metallic and smoothness, only where the shader has them.
            if (p.Steel)
            {
                // Max never lowers a value the material already holds above 0.85 or 0.70.
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", Mathf.Max(m.GetFloat("_Metallic"), 0.85f));
                foreach (string prop in new[] { "_Glossiness", "_GlossMapScale", "_Smoothness" })
                    if (m.HasProperty(prop)) m.SetFloat(prop, Mathf.Max(m.GetFloat(prop), 0.70f));
            }
        }

        private static void WarnOnce(string key, string msg)
        {
            // HashSet.Add returns false for a key already present, so each sprite and palette pair
            // logs at most one warning, from whichever path reaches it first.
            if (Warned.Add(key)) Plugin.Log.LogWarning(msg);
        }
    }
}
