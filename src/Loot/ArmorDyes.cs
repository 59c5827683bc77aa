using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Loot
{
    // Dyes for armour: each dye is a colour tinted over the piece's texture wherever its mask is lit.
    // The chosen dye is stored on the item under "mmo_dye".
    public static class ArmorDyes
    {
        public const string DataKey = "mmo_dye";
        public const string Vendor = "Tailor";

        /// <summary>
        /// One dye that can be offered for crafting; Cost pairs an item prefab name with a count.
        /// </summary>
        public class Def
        {
            public string Id;
            public string Name;
            public string Colour;                 // "#rrggbb"; null = wash, puts the pawn's own cloth back
            public KeyValuePair<string, int>[] Cost;
            public int Coins;
            public int Zone;
        }

        private static KeyValuePair<string, int> C(string item, int n) { return new KeyValuePair<string, int>(item, n); }

        public static readonly Def[] All =
        {
            new Def { Id = "Madder",   Name = "Raspberry Dye",     Colour = "#7a2a24", Zone = 0, Coins = 40,
                      Cost = new[] { C("Raspberry", 10), C("Resin", 1) } },
            new Def { Id = "Woad",     Name = "Blueberry Dye",     Colour = "#2e3f66", Zone = 1, Coins = 60,
                      Cost = new[] { C("Blueberries", 10), C("Resin", 1) } },
            new Def { Id = "Weld",     Name = "Cloudberry Dye",    Colour = "#b08a3a", Zone = 3, Coins = 90,
                      Cost = new[] { C("Cloudberry", 10), C("Resin", 1) } },
            new Def { Id = "Soot",     Name = "Coal Black Dye",    Colour = "#2a2624", Zone = 1, Coins = 50,
                      Cost = new[] { C("Coal", 5), C("Resin", 1) } },
            new Def { Id = "Bone",     Name = "Bone White Dye",    Colour = "#d8d0bc", Zone = 1, Coins = 60,
                      Cost = new[] { C("BoneFragments", 6), C("Resin", 1) } },
            new Def { Id = "Bog",      Name = "Bog Green Dye",     Colour = "#4a5a2e", Zone = 2, Coins = 70,
                      Cost = new[] { C("Guck", 2), C("Resin", 1) } },
            new Def { Id = "Thistle",  Name = "Thistle Violet Dye",Colour = "#4e3a5c", Zone = 1, Coins = 60,
                      Cost = new[] { C("Thistle", 6), C("Resin", 1) } },
            new Def { Id = "Wash",     Name = "Dye Wash",          Colour = null,     Zone = 0, Coins = 10,
                      Cost = new[] { C("Coal", 1), C("Stone", 1) } },
        };

        public static bool Enabled { get { return Plugin.ArmorDyes != null && Plugin.ArmorDyes.Value; } }

        /// <summary>
        /// Exact, case-sensitive match on Id; an unknown or null id gives null.
        /// </summary>
        public static Def Get(string id) { return System.Array.Find(All, d => d.Id == id); }

        /// <summary>
        /// Null for an unknown id, for the wash, or for a colour string that won't parse; Apply
        /// treats every one of these as "leave the texture alone".
        /// </summary>
        public static Color? ColourOf(string id)
        {
            var def = Get(id);
            if (def == null || def.Colour == null) { return null; }
            Color c;
            return ColorUtility.TryParseHtmlString(def.Colour, out c) ? c : null;
        }

        // Cached per texture and dye, so each dyed copy is built only once.
        private static readonly Dictionary<string, Texture2D> Done = new Dictionary<string, Texture2D>();

        // The pawn's own cloth falls through: off, unknown id, nothing painted, nothing to read.
        public static Texture2D Apply(Texture2D tex, Texture2D mask, string dyeId)
        {
            var colour = Enabled ? ColourOf(dyeId) : null;
            if (tex == null || mask == null || colour == null) { return tex; }

            // The key is the texture's instance plus the dye id, not the mask.
            string key = tex.GetInstanceID() + "|" + dyeId;
            Texture2D cached;
            // A cached entry that is null, or that Unity has destroyed, is built again; a failed
            // build stores null, so it is retried on the next call.
            return Done.TryGetValue(key, out cached) && cached != null ? cached : Done[key] = ArmorMasks.Dyed(tex, mask, colour.Value);
        }
    }

    // A tint over the mask's lit areas and not over the rest: each pixel moves towards the dye colour,
    // scaled by the pixel's brightness relative to the dye's, by as much as the mask's red channel says.
    // Pixels where the mask is black are left as they are.
    public static class ArmorMasks
    {
        /// <summary>
        /// Looked up by name at run time; if the module can't be found, every mask load fails and
        /// MaskOf returns null.
        /// </summary>
        private static readonly System.Reflection.MethodInfo LoadImage =
            System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });

        private static readonly Dictionary<string, Texture2D> Masks = new Dictionary<string, Texture2D>();

        // Every material given a glow, so a change of the setting can be applied to all of them.
        private static readonly List<KeyValuePair<Material, float>> Glowing = new List<KeyValuePair<Material, float>>();

        public enum Level { Full, Reduced, Off }

        private static ConfigEntry<Level> _level;

        public static Level Current { get { return _level != null ? _level.Value : Level.Full; } }
        public static float Factor { get { return Current == Level.Off ? 0f : Current == Level.Reduced ? 0.35f : 1f; } }
        public static string Label { get { return Current.ToString(); } }

        public static void Cycle()
        {
            // Full → Reduced → Off → Full. The 3 is the number of levels. Setting Value raises
            // SettingChanged, which re-applies every glow. Does nothing before Bind.
            if (_level != null) { _level.Value = (Level)(((int)Current + 1) % 3); }
        }

        // Client-side setting; changing it re-applies the glow to every material already lit.
        public static void Bind(ConfigFile config)
        {
            _level = config.Bind(
                "Visuals",
                "ArmorGlow",
                Level.Full,
                "How much glowing armor glows (the carved or stitched glow lines of rare and raid armor): Full, Reduced or Off. Only on this computer.");
            _level.SettingChanged += (s, e) => ApplyAll();
        }

        public static Texture2D MaskOf(string set, string texture)
        {
            if (string.IsNullOrEmpty(texture)) { return null; }
            // "Helm.png" or "Helm" both become "Helm_mask.png".
            string file = Path.GetFileNameWithoutExtension(texture) + "_mask.png";
            Texture2D cached;
            if (Masks.TryGetValue(set + "/" + file, out cached)) { return cached; }

            Texture2D tex = null;
            byte[] png = DataFiles.Bytes((string.IsNullOrEmpty(set) || set.EndsWith("/") || set.EndsWith("\\") ? set : set + "/") + "tex/" + file);
            if (png != null && LoadImage != null)
            {
                // The 2×2 size is only a placeholder; LoadImage resizes the texture to the PNG's
                // own size.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = file };
                if (!(bool)LoadImage.Invoke(null, new object[] { tex, png })) { tex = null; }
            }
            // Misses and unreadable files are cached as null too, so each file is read at most
            // once.
            Masks[set + "/" + file] = tex;
            return tex;
        }

        public static Texture2D Dyed(Texture2D tex, Texture2D mask, Color dye)
        {
            if (tex == null || mask == null || !mask.isReadable) { return tex; }
            Texture2D read = null;
            if (!tex.isReadable) { tex = read = Readable(tex); }
            if (tex == null) { return null; }

            var pixels = tex.GetPixels();
            int w = tex.width, h = tex.height;
            Texture2D dyed = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = tex.name + "_dyed" };
            dyed.wrapMode = tex.wrapMode;
            if (read != null) { UnityEngine.Object.Destroy(read); }

            // Example: dye grey 0.3 and pixel grey 0.6 give dye × 2. The pixel keeps its light and
            // dark in the dye's hue, and channels above 1 are clamped when stored.
            float cloth = Mathf.Max(0.05f, dye.grayscale);   // floor so a near-black dye doesn't divide by zero
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    // Sampled at pixel centres, so a mask of another size still lines up with the
                    // texture.
                    float m = mask.GetPixelBilinear((x + 0.5f) / w, (y + 0.5f) / h).r;
                    if (m <= 0.01f) { continue; }

                    Color o = pixels[i];
                    Color tinted = dye * (o.grayscale / cloth);
                    tinted.a = o.a;
                    // m = 0.5 lands halfway between the original and the tinted colour.
                    pixels[i] = Color.Lerp(o, tinted, m);
                }
            }
            dyed.SetPixels(pixels);
            // The result is always a new texture with mipmaps; tex itself is never written to.
            dyed.Apply(true);
            return dyed;
        }

        // A readable copy, made on the GPU, of a texture that isn't marked readable.
        public static Texture2D Readable(Texture2D src)
        {
            if (src == null || src.isReadable) { return src; }
            var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            try
            {
                Graphics.Blit(src, rt);
                // ReadPixels reads from the active render texture. The finally block restores the
                // previous one and frees the temporary, even after an error.
                RenderTexture.active = rt;
                var copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false) { name = src.name + "_read" };
                copy.wrapMode = src.wrapMode;
                copy.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
                copy.Apply(false);
                return copy;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Armor masks: can't read " + src.name + ": " + e.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        // The mask named after the piece's prefab.
        public static Texture2D PieceMask(string set, string prefab)
        {
            return !string.IsNullOrEmpty(prefab) ? MaskOf(set, prefab + ".png") : null;
        }

        // Glow only from rarity 2 up, growing with tier and rarity.
        public static float Strength(int tier, int rarity)
        {
            // Tier 3, rarity 2 gives 0.25 + 0.15 = 0.4. Tier 5, rarity 4 gives 0.25 + 0.25 + 0.3 =
            // 0.8. Anything over 1 is clamped.
            return rarity >= 2 ? Mathf.Clamp01(0.25f + 0.05f * tier + 0.15f * (rarity - 2)) : 0f;
        }

        // The mask becomes the material's emission map; every material is remembered so ApplyAll can
        // replay its strength when the setting changes.
        public static void Glow(Material mat, Texture2D mask, float strength)
        {
            if (mat == null || mask == null || strength <= 0f || !mat.HasProperty("_EmissionColor")) { return; }

            // With an unreadable mask the emission colour is still set, but no map is assigned.
            if (mat.HasProperty("_EmissionMap") && mask.isReadable)
            {
                var pixels = mask.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    float v = pixels[i].g;      // the green channel holds the glow line
                    pixels[i] = new Color(v, v, v, 1f);
                }
                var tex = new Texture2D(mask.width, mask.height, TextureFormat.RGBA32, true) { name = mask.name + "_glow" };
                tex.SetPixels(pixels);
                tex.Apply(true);
                mat.SetTexture("_EmissionMap", tex);
            }

            // The strength is kept before the setting's factor, so any level can be applied later.
            // A material passed twice is listed twice.
            Glowing.Add(new KeyValuePair<Material, float>(mat, strength));
            Set(mat, strength);
        }

        // A cool blue-white glow.
        private static readonly Color GlowTint = new Color(0.78f, 0.88f, 1f);

        private static void Set(Material m, float strength)
        {
            float f = strength * Factor;
            m.SetColor("_EmissionColor", GlowTint * f);
            // The keyword has to follow the value: at Off, f is 0 and emission is switched off,
            // not just made black.
            if (f > 0f) { m.EnableKeyword("_EMISSION"); } else { m.DisableKeyword("_EMISSION"); }
        }

        private static void ApplyAll()
        {
            // Materials Unity has destroyed compare as null and are skipped, but they stay in the
            // list.
            foreach (var kv in Glowing) { if (kv.Key != null) { Set(kv.Key, kv.Value); } }
        }
    }
}
