/*
 * Supplies the sprites used by the map UI from three sources: PNG art loaded from data files by
 * PackSprite, the game's own icons pulled from ObjectDB, ZNetScene or the Minimap and baked onto a
 * wood disc by Compose, and shapes painted through IconPaint. Most public getters try file or game
 * art first and pass a painter delegate as the fallback, so painting runs only when that art is
 * missing. Results are memoized by sprite name in separate dictionaries (Cache for paintings,
 * PackCache for files, Backed for discs) or in single static fields. Sources keeps a text label
 * per sprite name saying how it was built, which SourceOf reads back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using ValheimMMO.Professions;
using ValheimMMO.UI;
using Object = UnityEngine.Object;

namespace ValheimMMO.Map
{
    // Every shape below is a signed-distance function (negative inside, 0 on the
    // edge), rasterized by IconPaint with an antialiased outline.
    public static class MapIcons
    {
        /// <summary>
        /// Pixel side of the square textures that Compose and ViewCone fill.
        /// </summary>
        private const int BN = 128;
        /// <summary>
        /// Radius in pixels of the backing disc inside the BN square; BeastRing reuses it for its
        /// band.
        /// </summary>
        private const float BR = 56f;
        /// <summary>
        /// Default rim width in pixels, used by OnDisc when no width is given.
        /// </summary>
        private const float BRim = 3.5f;

        /// <summary>
        /// Single-instance caches for sprites built outside the name-keyed dictionaries; each
        /// getter rebuilds only while its field is null.
        /// </summary>
        private static Sprite _vanillaMarker;
        private static Sprite _cone;
        private static Sprite _bezel;

        /// <summary>
        /// Equals the inner radius of the Bezel ring over half its size: (128 - 0.5 - 11) / 128 =
        /// 116.5 / 128.
        /// </summary>
        public const float BezelInner = 0.91015625f;

        private static Sprite Get(string name, Func<IconPaint.Layer[]> layers)
        {
            // The != null test goes through Unity's overloaded equality, so an entry whose texture
            // was destroyed counts as missing and is painted again. The layers delegate is only
            // invoked on a miss.
            Sprite cached;
            if (Cache.TryGetValue(name, out cached) && cached != null) return cached;
            return Cache[name] = IconPaint.Paint(name, layers(), true);
        }

        public static Func<Vector2, float> Poly(params Vector2[] v)
        {
            // Shoelace sum, twice the signed area; its sign gives the winding order so the edge
            // normals below can be flipped to face outward for either order.
            float area = 0f;
            for (int i = 0; i < v.Length; i++)
            {
                Vector2 a = v[i], b = v[(i + 1) % v.Length];
                area += a.x * b.y - b.x * a.y;
            }
            // A zero area (all points on one line) counts as positive winding.
            float sign = area >= 0f ? 1f : -1f;
            return p =>
            {
                // Starts below any real distance so the first edge always replaces it.
                float d = -1e9f;
                for (int j = 0; j < v.Length; j++)
                {
                    Vector2 a = v[j];
                    Vector2 edge = v[(j + 1) % v.Length] - a;
                    // (edge.y, -edge.x) is the right-hand normal, which points outward for a
                    // counter-clockwise polygon; multiplying by sign flips it for clockwise input.
                    Vector2 n = new Vector2(edge.y, -edge.x).normalized * sign;
                    // The result is the largest signed distance to any edge line. Example for the
                    // square (0,0),(1,0),(1,1),(0,1): area sum is 2, sign 1, and the point
                    // (0.5,0.5) gets -0.5 from every edge, so it is inside. Past a corner the
                    // value is the larger edge-line distance, not the straight distance to the
                    // corner.
                    d = Mathf.Max(d, Vector2.Dot(p - a, n));
                }
                return d;
            };
        }

        /// <summary>
        /// Short helpers so the layer tables below stay on one line per layer.
        /// </summary>
        private static Vector2 V(float x, float y) => new Vector2(x, y);

        /// <summary>
        /// Outline and Shade default to 5 and 0.35; layers that pass 0 for both are drawn as flat
        /// inner marks.
        /// </summary>
        private static IconPaint.Layer L(Func<Vector2, float> shape, Color c, float outline = 5f, float shade = 0.35f)
            => new IconPaint.Layer { Shape = shape, Color = c, Outline = outline, Shade = shade };

        // Art that ships as a file. Without the file the caller falls back to painting.
        public static Sprite PackSprite(string file, string textureName)
        {
            // Looks up by file, but records Sources under textureName. A failed load is not
            // cached, so every later call reads the file again.
            Sprite cached;
            if (PackCache.TryGetValue(file, out cached) && cached != null) return cached;

            // Files live under icons/map with a .png extension, so "puzzle" reads
            // icons/map/puzzle.png.
            byte[] png = Core.DataFiles.Bytes("icons/map/" + file + ".png");
            // LoadImage is null when the ImageConversion type could not be found by reflection;
            // then no file art is ever used and every caller falls back.
            if (png == null || LoadImage == null)
                return null;

            // The 2x2 size is only a starting point; LoadImage replaces the texture's size and
            // pixels with the decoded image. The texture is created with mipmaps and trilinear
            // filtering so it stays smooth when drawn small.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                name = textureName, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 2
            };
            // LoadImage returns false for bytes it cannot decode; the caller then falls back to
            // painting.
            if (!(bool)LoadImage.Invoke(null, new object[] { tex, png })) return null;
            // Keeps the texture alive through Resources.UnloadUnusedAssets, since only the static
            // cache refers to it.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Whole-texture rect, centred pivot, 100 pixels per unit, the same settings the other
            // builders here use.
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = textureName;
            Sources[textureName] = PackSource(file);
            return PackCache[file] = sprite;
        }

        private static string PackSource(string file)
        {
            string glyph;
            // Falls back to the bare file key when the key has no entry in PackGlyphs.
            return "pack: game-icons " + (PackGlyphs.TryGetValue(file, out glyph) ? glyph : file);
        }

        /// <summary>
        /// The painted delegate runs only when PackSprite returns null.
        /// </summary>
        public static Sprite Pack(string file, string textureName, Func<Sprite> painted)
            => PackSprite(file, textureName) ?? painted();

        // The game's own icon for a prefab name: item first, then piece.
        public static Sprite GameIcon(string prefab)
        {
            // Item icons win over piece icons: only the first entry of m_icons is used, and the
            // piece lookup runs only when no item prefab with a usable icon exists. Returns null
            // when neither manager is loaded yet, which lets OnDisc retry later.
            if (string.IsNullOrEmpty(prefab)) return null;

            if (ObjectDB.instance != null)
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                Sprite[] icons = drop != null ? drop.m_itemData.m_shared.m_icons : null;
                if (icons != null && icons.Length > 0 && icons[0] != null) return icons[0];
            }

            if (ZNetScene.instance != null)
            {
                GameObject go = ZNetScene.instance.GetPrefab(prefab);
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                if (piece != null && piece.m_icon != null) return piece.m_icon;
            }

            return null;
        }

        public static Sprite LocationSprite(string location)
        {
            // Linear search returning the first entry whose name matches exactly; null when the
            // minimap is not up or nothing matches.
            Minimap mini = Minimap.instance;
            if (mini == null || mini.m_locationIcons == null) return null;
            for (int i = 0; i < mini.m_locationIcons.Count; i++)
                if (mini.m_locationIcons[i].m_name == location) return mini.m_locationIcons[i].m_icon;
            return null;
        }

        // What a sprite is built from, recorded where the art is built.
        public static string SourceOf(string textureName)
        {
            string source;
            // Null-safe on the name; an unknown name also gives null.
            return textureName != null && Sources.TryGetValue(textureName, out source) ? source : null;
        }

        public static Sprite PinSprite(Minimap.PinType type)
        {
            Minimap mini = Minimap.instance;
            // Same first-match search as LocationSprite, over the pin-type icon list.
            if (mini == null || mini.m_icons == null) return null;
            for (int i = 0; i < mini.m_icons.Count; i++)
                if (mini.m_icons[i].m_name == type) return mini.m_icons[i].m_icon;
            return null;
        }

        // A game sprite, cut out whole and wrapped in a wood disc with a coloured rim.
        public static Sprite OnDisc(string name, Func<Sprite> source, Func<Sprite> fallback,
            Color? rim = null, string label = null, Color? tint = null)
        {
            Sprite cached;
            // Only successful bakes are stored in Backed. When the game icon is missing, the
            // fallback result is returned without caching here, so the source is tried again on
            // the next call, for example once ObjectDB has loaded.
            if (Backed.TryGetValue(name, out cached) && cached != null) return cached;

            Sprite src = source();
            if (src == null || src.texture == null)
            {
                // Labels the name for SourceOf even when the fallback itself returns null, as
                // CampIcon's does.
                Sources[name] = "fallback:" + label;
                return fallback();
            }
            // A label that already starts with "pack:" names file art and is kept as is; anything
            // else, including a null label, is prefixed with "game:".
            Sources[name] = label != null && label.StartsWith("pack:") ? label : "game:" + label;
            // Without a rim colour the disc uses Theme.Gold and the default width BRim.
            return Backed[name] = Compose(name, src, rim ?? Theme.Gold, BRim, tint);
        }

        /// <summary>
        /// Convenience form for a prefab name: the icon comes from GameIcon and the label names the
        /// prefab.
        /// </summary>
        public static Sprite OnDisc(string name, string prefab, Func<Sprite> fallback, Color? rim = null)
            => OnDisc(name, () => GameIcon(prefab), fallback, rim, "item/piece " + prefab);

        // The same backing, for a sprite that is already built, with its own rim and tint.
        public static Sprite OnDiscTinted(string name, Sprite src, Color rim, float rimWidth, Color? tint,
            string label = null)
        {
            // Unlike OnDisc there is no fallback: a missing source returns null and nothing is
            // recorded.
            Sprite cached;
            if (Backed.TryGetValue(name, out cached) && cached != null) return cached;
            if (src == null || src.texture == null) return null;

            Sources[name] = "game:" + label;
            return Backed[name] = Compose(name, src, rim, rimWidth, tint);
        }

        // Bakes one backing: dark wood fill, a rim lit from the top, and a drop shadow
        // that lets it float over map terrain.
        private static Sprite Compose(string name, Sprite src, Color rim, float rimWidth = BRim,
            Color? tint = null)
        {
            // textureRect picks this sprite's region when it shares an atlas texture with others.
            Rect r = src.textureRect;
            int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
            Color[] px;

            // Blit to a render texture first, so the sprite is readable whatever its import settings.
            RenderTexture rt = RenderTexture.GetTemporary(src.texture.width, src.texture.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            try
            {
                // ReadPixels reads from the active render texture, so the blit target must be made
                // active first; the finally block restores the previous one and returns the
                // temporary, even if reading throws.
                Graphics.Blit(src.texture, rt);
                RenderTexture.active = rt;
                var copy = new Texture2D(w, h, TextureFormat.ARGB32, false);
                copy.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                px = copy.GetPixels();
                // Only the pixel array is kept; the readback texture is destroyed right away.
                Object.Destroy(copy);
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }

            // Disc centre is 1.5 px above the texture centre (Unity rows grow upward), making room
            // for the shadow 3 px below it.
            float cx = BN / 2f;
            float cy = cx + 1.5f;
            // The icon is fitted into a circle of 0.8 * 56 = 44.8 px. Example: a 64x64 icon gives
            // scale = 64 / 89.6 ≈ 0.71 source pixels per output pixel, so its longer side spans
            // the inner circle.
            float inner = BR * 0.8f;
            float scale = Mathf.Max(w, h) / (2f * inner);

            Color wood = Theme.WoodDark, woodHi = Theme.WoodMid, ink = Theme.Ink;
            var img = new Color[BN * BN];

            for (int y = 0; y < BN; y++)
            for (int x = 0; x < BN; x++)
            {
                // Distances are taken from pixel centres, hence the 0.5 offsets.
                float dx = (x + 0.5f) - cx, dy = (y + 0.5f) - cy;
                float d = Mathf.Sqrt(dx * dx + dy * dy);

                // The shadow is the same disc pulled down, so it reads as a lift.
                float sy = y + 0.5f - (cy - 3f);
                float ds = Mathf.Sqrt(dx * dx + sy * sy);
                // Shadow alpha is 0.5 up to 52 px from the shadow centre and ramps to 0 at 60 px,
                // a soft edge beyond the disc's 56 px radius.
                Color col = new Color(ink.r, ink.g, ink.b, 0.5f * Mathf.Clamp01((60f - ds) / 8f));

                float cover = Mathf.Clamp01(BR - d + 0.5f); // coverage, one-pixel antialiased edge
                if (cover > 0f)
                {
                    // dy runs from -56 at the bottom of the disc to +56 at the top, so lit goes 0
                    // to 1 and the top is brighter.
                    float lit = Mathf.Clamp01(0.5f + dy / 112f);
                    Color fill = Color.Lerp(wood, woodHi, lit * 0.9f);

                    // inRing is 1 inside radius BR - rimWidth and 0 on the rim, with a one-pixel
                    // ramp between.
                    float inRing = Mathf.Clamp01(BR - rimWidth - d + 0.5f);
                    // The rim goes from 75% of its colour at the bottom to its colour lifted a
                    // quarter toward white at the top, then gives way to the wood fill inside the
                    // rim.
                    Color ring = Color.Lerp(Color.Lerp(rim * 0.75f, Color.Lerp(rim, Color.white, 0.25f), lit), fill, inRing);

                    // Maps the output pixel back into the source image, centre to centre, scaled
                    // by scale.
                    Color g = Sample(px, w, h, dx * scale + w / 2f - 0.5f, dy * scale + h / 2f - 0.5f);
                    if (tint.HasValue) { Color t = tint.Value; g.r *= t.r; g.g *= t.g; g.b *= t.b; }
                    // The icon is drawn only inside the rim (weighted by inRing) and by its own
                    // alpha, so transparent parts show the wood.
                    ring = Color.Lerp(ring, new Color(g.r, g.g, g.b, 1f), g.a * inRing);
                    // The disc is opaque; its coverage is applied next instead.
                    ring.a = 1f;

                    col = Color.Lerp(col, ring, cover);
                    // Keeps the edge at least as opaque as its coverage, so the shadow underneath
                    // does not thin the rim.
                    col.a = Mathf.Max(col.a, cover);
                }
                img[y * BN + x] = col;
            }

            var tex = new Texture2D(BN, BN, TextureFormat.RGBA32, true)
                { name = name, filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp, anisoLevel = 2 };
            tex.SetPixels(img);
            // Builds mipmaps, then drops the CPU-side copy of the pixels; the texture cannot be
            // read back after this.
            tex.Apply(true, true);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return Sprite.Create(tex, new Rect(0f, 0f, BN, BN), new Vector2(0.5f, 0.5f), 100f);
        }

        private static Color Sample(Color[] a, int w, int h, float x, float y)
        {
            // Points more than half a pixel outside the image are transparent, so the icon does
            // not smear across the disc.
            if (x < -0.5f || y < -0.5f || x > w - 0.5f || y > h - 0.5f) return Color.clear;
            // Bilinear sample between the four nearest pixels, with indices clamped to the last
            // row and column at the far edges.
            int x0 = Mathf.Clamp(Mathf.FloorToInt(x), 0, w - 1), y0 = Mathf.Clamp(Mathf.FloorToInt(y), 0, h - 1);
            int x1 = Mathf.Min(x0 + 1, w - 1), y1 = Mathf.Min(y0 + 1, h - 1);
            float fx = Mathf.Clamp01(x - x0), fy = Mathf.Clamp01(y - y0);
            return Color.Lerp(Color.Lerp(a[y0 * w + x0], a[y0 * w + x1], fx),
                              Color.Lerp(a[y1 * w + x0], a[y1 * w + x1], fx), fy);
        }

        public static Sprite CampIcon()
        {
            // No painted fallback: while the game has no bonfire icon this returns null.
            return OnDisc("MMO_Camp", "bonfire", () => null);
        }

        // Contested zones keep a red rim.
        public static Sprite PvpIcon()
        {
            // Same as the camp icon, but with the red rim from PvpRed instead of gold.
            return OnDisc("MMO_Pvp", "SwordBronze", () => null, PvpRed);
        }

        public static Sprite PuzzleIcon()
        {
            // The file art, when present, goes on the disc in place of the game's RandomEvent pin
            // icon, and the label records which one was used.
            Sprite jump = PackSprite("puzzle", "MMO_PuzzleArt");
            return OnDisc("MMO_Puzzle", () => jump ?? PinSprite(Minimap.PinType.RandomEvent), () => null,
                PuzzleTeal, jump != null ? PackSource("puzzle") : "pin RandomEvent");
        }

        public static string ServiceName(ServiceKind k)
        {
            switch (k)
            {
                case ServiceKind.Vendor: return "Vendor";
                case ServiceKind.ClassTrainer: return "Class trainer";
                case ServiceKind.ProfessionTrainer: return "Profession trainer";
                case ServiceKind.Banker: return "Banker";
                case ServiceKind.Auction: return "Auction house";
                case ServiceKind.Mailbox: return "Mailbox";
                // Flight and any value not listed fall to the default.
                default: return "Flight master";
            }
        }

        public static Sprite Service(ServiceKind k)
        {
            // Mailbox and any value not listed keep a null prefab and take the branch below.
            string prefab = null;
            switch (k)
            {
                case ServiceKind.Vendor: prefab = "Coins"; break;
                case ServiceKind.ClassTrainer: prefab = "SwordIron"; break;
                case ServiceKind.ProfessionTrainer: prefab = "Hammer"; break;
                case ServiceKind.Banker: prefab = "piece_chest_wood"; break;
                case ServiceKind.Auction: prefab = "AmberPearl"; break;
                case ServiceKind.Flight: prefab = "Feathers"; break;
            }
            // The game ships no mailbox sprite: the envelope comes from the icon pack,
            // or is painted when the pack lacks it.
            if (prefab == null)
            {
                Sprite env = PackSprite("mailbox", "MMO_SvcMailboxArt");
                // When the file is missing, the painted envelope itself is baked onto the disc;
                // the fallback is the same painting without the disc.
                Sprite sprite = OnDisc("MMO_Svc" + k, () => env ?? ServicePainted(k), () => ServicePainted(k),
                    null, env != null ? PackSource("mailbox") : null);
                if (env == null)
                    Sources["MMO_Svc" + k] = "painted:envelope on the backing (no game icon)";
                return sprite;
            }
            // Cached by OnDisc under the same name that ServicePainted uses, but in Backed rather
            // than Cache, so the two do not collide.
            return OnDisc("MMO_Svc" + k, prefab, () => ServicePainted(k));
        }

        // Painted fallbacks for when the game has no sprite for the prefab.
        private static Sprite ServicePainted(ServiceKind k)
        {
            // The painted version is cached in Cache under its own name; the layer table is only
            // built on the first request.
            return Get("MMO_Svc" + k, () =>
            {
                switch (k)
                {
                    case ServiceKind.Vendor:
                        return new[]
                        {
                            L(IconPaint.Ellipse(64f, 78f, 38f, 34f), Gold),
                            L(IconPaint.RoundRect(46f, 28f, 82f, 52f, 6f), new Color(0.75f, 0.55f, 0.15f)),
                            L(IconPaint.Ellipse(64f, 82f, 12f, 12f), White, 0f, 0f)
                        };
                    case ServiceKind.ClassTrainer:
                        return new[]
                        {
                            L(Poly(V(64f, 8f), V(78f, 30f), V(78f, 86f), V(50f, 86f), V(50f, 30f)), new Color(0.7f, 0.78f, 0.9f)),
                            L(IconPaint.RoundRect(30f, 84f, 98f, 98f, 5f), Gold),
                            L(IconPaint.RoundRect(57f, 96f, 71f, 120f, 4f), Wood)
                        };
                    case ServiceKind.ProfessionTrainer:
                        return new[]
                        {
                            L(IconPaint.RoundRect(57f, 40f, 71f, 120f, 4f), Wood),
                            L(IconPaint.RoundRect(22f, 14f, 106f, 48f, 8f), new Color(0.85f, 0.5f, 0.2f))
                        };
                    case ServiceKind.Banker:
                        return new[]
                        {
                            L(IconPaint.RoundRect(18f, 56f, 110f, 112f, 8f), Wood),
                            L(IconPaint.Above(IconPaint.Ellipse(64f, 60f, 46f, 36f), 60f), new Color(0.7f, 0.46f, 0.25f)),
                            L(IconPaint.RoundRect(54f, 66f, 74f, 90f, 4f), Gold)
                        };
                    case ServiceKind.Auction:
                        return new[]
                        {
                            L(IconPaint.RoundRect(56f, 50f, 70f, 104f, 4f), Wood),
                            L(IconPaint.RoundRect(20f, 20f, 108f, 56f, 10f), new Color(0.65f, 0.4f, 0.95f)),
                            L(IconPaint.RoundRect(28f, 104f, 100f, 118f, 5f), new Color(0.5f, 0.3f, 0.75f))
                        };
                    case ServiceKind.Mailbox:
                        return new[]
                        {
                            L(IconPaint.RoundRect(14f, 34f, 114f, 100f, 8f), White),
                            L(Poly(V(18f, 38f), V(110f, 38f), V(64f, 76f)), new Color(0.85f, 0.8f, 0.7f), 3f),
                            L(IconPaint.Ellipse(64f, 76f, 9f, 9f), new Color(0.85f, 0.2f, 0.2f), 2f, 0f)
                        };
                    default:
                        return new[]
                        {
                            L(Poly(V(64f, 64f), V(8f, 26f), V(24f, 88f)), new Color(0.55f, 0.8f, 1f)),
                            L(Poly(V(64f, 64f), V(120f, 26f), V(104f, 88f)), new Color(0.55f, 0.8f, 1f)),
                            L(IconPaint.Ellipse(64f, 70f, 14f, 34f), White)
                        };
                }
            });
        }

        public static Sprite Gather(GatherProfession p)
        {
            string prefab;
            switch (p)
            {
                case GatherProfession.Mining: prefab = "CopperOre"; break;
                case GatherProfession.Herbalism: prefab = "Raspberry"; break;
                case GatherProfession.Logging: prefab = "Wood"; break;
                default: prefab = "DeerHide"; break;
            }
            // Each profession gets its own disc name, so the four backings cache separately.
            return OnDisc("MMO_Gather" + p, prefab, () => GatherPainted(p));
        }

        private static Sprite GatherPainted(GatherProfession p)
        {
            return Get("MMO_Gather" + p, () =>
            {
                switch (p)
                {
                    case GatherProfession.Mining:
                        return new[]
                        {
                            L(Poly(V(64f, 12f), V(106f, 48f), V(64f, 114f), V(22f, 48f)), new Color(0.55f, 0.7f, 0.9f)),
                            L(Poly(V(64f, 12f), V(86f, 48f), V(64f, 114f), V(42f, 48f)), new Color(0.8f, 0.9f, 1f), 0f, 0.1f)
                        };
                    case GatherProfession.Herbalism:
                        return new[]
                        {
                            L(IconPaint.RoundRect(61f, 70f, 67f, 120f, 2f), new Color(0.25f, 0.5f, 0.2f), 2f),
                            L(IconPaint.Ellipse(64f, 58f, 30f, 48f), new Color(0.4f, 0.85f, 0.35f))
                        };
                    case GatherProfession.Logging:
                        return new[]
                        {
                            L(IconPaint.RoundRect(54f, 92f, 74f, 120f, 3f), Wood, 3f),
                            L(Poly(V(64f, 6f), V(102f, 66f), V(26f, 66f)), new Color(0.2f, 0.6f, 0.25f)),
                            L(Poly(V(64f, 34f), V(110f, 100f), V(18f, 100f)), new Color(0.25f, 0.7f, 0.3f))
                        };
                    default:
                        // One body ellipse and four small toe ellipses sharing one colour.
                        Color hide = new Color(0.7f, 0.5f, 0.3f);
                        return new[]
                        {
                            L(IconPaint.Ellipse(64f, 84f, 32f, 26f), hide),
                            L(IconPaint.Ellipse(28f, 54f, 11f, 14f), hide, 4f),
                            L(IconPaint.Ellipse(50f, 32f, 11f, 14f), hide, 4f),
                            L(IconPaint.Ellipse(78f, 32f, 11f, 14f), hide, 4f),
                            L(IconPaint.Ellipse(100f, 54f, 11f, 14f), hide, 4f)
                        };
                }
            });
        }

        /// <summary>
        /// Colour and the paw mark of each kind are set by BeastColor and BeastDot.
        /// </summary>
        public enum BeastKind { Skin, Monster, Hostile, Peaceful, Tamed, PetOther }

        private static Color BeastColor(BeastKind k)
        {
            switch (k)
            {
                case BeastKind.Monster: return new Color(0.9f, 0.18f, 0.16f);
                case BeastKind.Hostile: return new Color(1f, 0.6f, 0.14f);
                case BeastKind.Peaceful: return new Color(0.88f, 0.9f, 0.78f);
                // Skin, Tamed, PetOther and any other value share the green.
                default: return new Color(0.4f, 0.85f, 0.35f);
            }
        }

        private static Func<Vector2, float> Star5(float cx, float cy, float ro, float ri)
        {
            return p =>
            {
                Vector2 d = p - new Vector2(cx, cy);
                // Five points, one every 72 degrees.
                float seg = Mathf.PI * 2f / 5f;
                // The angle is measured from straight up and folded into one 72-degree segment; t
                // is 1 at segment ends (the points) and 0 in the middle (the valleys). Example:
                // straight up gives t = 1, so the edge is at ro; 36 degrees off gives t = 0 and
                // the edge at ri.
                float t = Mathf.Abs(Mathf.Repeat(Mathf.Atan2(d.y, d.x) - Mathf.PI / 2f, seg) - seg / 2f) / (seg / 2f);
                // Distance from the centre minus the star's radius at that angle: negative inside,
                // as the shape functions here require.
                return d.magnitude - Mathf.Lerp(ri, ro, t);
            };
        }

        public static Sprite BeastDot(BeastKind k, bool big, bool boss)
        {
            // The cache name encodes kind, size and boss flag, so each combination is painted
            // once.
            return Get("MMO_Beast" + k + (big ? "L" : "S") + (boss ? "B" : ""), () =>
            {
                Color c = BeastColor(k);
                // A boss uses the small 26 px dot whatever big says, so the star behind it shows.
                float radius = boss ? 26f : big ? 44f : 28f;
                var layers = new List<IconPaint.Layer>();
                if (boss)
                    layers.Add(L(Star5(64f, 64f, 62f, 30f), new Color(1f, 0.82f, 0.25f), 4f, 0.2f));
                layers.Add(L(IconPaint.Ellipse(64f, 64f, radius, radius), c, 5f, 0.3f));
                // Only pets of others get the white paw print on top of the dot.
                if (k == BeastKind.PetOther)
                {
                    Color paw = new Color(1f, 1f, 1f);
                    layers.Add(L(IconPaint.Ellipse(64f, 72f, 15f, 12f), paw, 0f, 0f));
                    layers.Add(L(IconPaint.Ellipse(40f, 52f, 6f, 7f), paw, 0f, 0f));
                    layers.Add(L(IconPaint.Ellipse(54f, 40f, 6f, 7f), paw, 0f, 0f));
                    layers.Add(L(IconPaint.Ellipse(74f, 40f, 6f, 7f), paw, 0f, 0f));
                    layers.Add(L(IconPaint.Ellipse(88f, 52f, 6f, 7f), paw, 0f, 0f));
                }
                return layers.ToArray();
            });
        }

        public static Sprite BeastRing()
        {
            // The band uses BR, the same radius as the disc baked by Compose.
            return Get("MMO_BeastRing", () => new[]
            {
                L(IconPaint.Band(64f, 64f, BR, BR, 9f), new Color(1f, 0.2f, 0.15f), 2f, 0f)
            });
        }

        public static Sprite GatherOff()
        {
            return Pack("btn_gather_off", "MMO_GatherOff", GatherOffPainted);
        }

        private static Sprite GatherOffPainted()
        {
            return Get("MMO_GatherOff", () => new[]
            {
                L(IconPaint.Band(64f, 64f, 40f, 40f, 14f), new Color(0.6f, 0.6f, 0.6f)),
                L(IconPaint.RoundRect(20f, 58f, 108f, 70f, 5f), new Color(0.6f, 0.6f, 0.6f), 3f)
            });
        }

        public static Sprite BigMapButton()
        {
            return Pack("btn_bigmap", "MMO_MapBtn", BigMapPainted);
        }

        private static Sprite BigMapPainted()
        {
            return Get("MMO_MapBtn", () => new[]
            {
                L(IconPaint.RoundRect(16f, 24f, 112f, 106f, 6f), new Color(0.92f, 0.85f, 0.65f)),
                L(IconPaint.RoundRect(46f, 24f, 50f, 106f, 0f), new Color(0.65f, 0.55f, 0.35f), 0f, 0f),
                L(IconPaint.RoundRect(76f, 24f, 80f, 106f, 0f), new Color(0.65f, 0.55f, 0.35f), 0f, 0f),
                L(IconPaint.Ellipse(92f, 82f, 9f, 9f), new Color(0.85f, 0.2f, 0.2f), 2f, 0f)
            });
        }

        public static Sprite FilterButton()
        {
            return Pack("btn_filter", "MMO_MapFilter", FilterPainted);
        }

        private static Sprite FilterPainted()
        {
            return Get("MMO_MapFilter", () => new[]
            {
                L(IconPaint.RoundRect(14f, 24f, 114f, 44f, 8f), Gold),
                L(IconPaint.RoundRect(30f, 54f, 98f, 74f, 8f), Gold),
                L(IconPaint.RoundRect(46f, 84f, 82f, 104f, 8f), Gold)
            });
        }

        public static Sprite Compass()
        {
            return Pack("btn_rotate", "MMO_MapCompass", CompassPainted);
        }

        private static Sprite CompassPainted()
        {
            return Get("MMO_MapCompass", () => new[]
            {
                L(IconPaint.Band(64f, 64f, 48f, 48f, 12f), Gold),
                L(Poly(V(64f, 16f), V(80f, 64f), V(48f, 64f)), new Color(0.9f, 0.25f, 0.2f), 3f),
                L(Poly(V(64f, 112f), V(80f, 64f), V(48f, 64f)), White, 3f)
            });
        }

        // The game's own player marker, trimmed to its visible pixels.
        public static Sprite VanillaMarker()
        {
            if (_vanillaMarker != null) return _vanillaMarker;
            Minimap mini = Minimap.instance;
            UnityEngine.UI.Image image = mini != null && mini.m_smallMarker != null
                ? mini.m_smallMarker.GetComponent<UnityEngine.UI.Image>() : null;
            Sprite sprite = image != null ? image.sprite : null;
            if (sprite == null) return null;
            // The untrimmed sprite is cached and used when trimming fails.
            return _vanillaMarker = Trimmed(sprite) ?? sprite;
        }

        private static Sprite Trimmed(Sprite s)
        {
            Texture2D t = s.texture;
            Rect r = s.textureRect;
            // Same render-texture readback as Compose, so the marker can be read even when its
            // texture is not readable.
            RenderTexture rt = RenderTexture.GetTemporary(t.width, t.height, 0, RenderTextureFormat.ARGB32);
            RenderTexture prev = RenderTexture.active;
            Texture2D copy = null;
            try
            {
                Graphics.Blit(t, rt);
                RenderTexture.active = rt;
                int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
                copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                copy.Apply();
                Color32[] px = copy.GetPixels32();

                int minX = w, minY = h, maxX = -1, maxY = -1;
                for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Pixels with alpha 38 or less out of 255 count as empty when finding the
                    // visible bounds.
                    if (px[y * w + x].a > 38)
                    {
                        minX = Mathf.Min(minX, x);
                        maxX = Mathf.Max(maxX, x);
                        minY = Mathf.Min(minY, y);
                        maxY = Mathf.Max(maxY, y);
                    }
                }
                // Nothing visible: null makes the caller keep the original sprite.
                if (maxX < 0) return null;

                float cx = (minX + maxX + 1) / 2f;
                float cy = (minY + maxY + 1) / 2f;
                // The crop is a square around the visible box with one pixel of margin, clamped to
                // the sprite's rect. Example: visible x 10..21 and y 8..23 give centre (16, 16)
                // and half = 16 / 2 + 1 = 9, an 18 px square starting 7 px into the rect.
                float half = Mathf.Max(maxX - minX + 1, maxY - minY + 1) / 2f + 1f;
                var rect = new Rect(Mathf.Max(r.x, r.x + cx - half), Mathf.Max(r.y, r.y + cy - half), 0f, 0f);
                rect.width = Mathf.Min(2f * half, r.xMax - rect.x);
                rect.height = Mathf.Min(2f * half, r.yMax - rect.y);

                // The new sprite points at the original texture, not the copy, so destroying the
                // copy in finally is fine; pixels per unit are kept so it draws at the same scale.
                Sprite trimmed = Sprite.Create(t, rect, new Vector2(0.5f, 0.5f), s.pixelsPerUnit);
                trimmed.name = s.name + "_trimmed";
                return trimmed;
            }
            catch (Exception e)
            {
                // Any exception while reading or cropping is logged and turns into null, which
                // makes the caller keep the original sprite.
                Plugin.Log.LogWarning("Minimap marker: could not trim Valheim's sprite (" + e.Message + "); using it as it is");
                return null;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                if (copy != null) Object.Destroy(copy);
            }
        }

        public static Sprite Arrow()
        {
            // Two triangles sharing the centre line, united into one arrowhead with a notch at the
            // base.
            return Get("MMO_MapArrow2", () => new[]
            {
                L(IconPaint.Union(Poly(V(64f, 6f), V(116f, 112f), V(64f, 86f)), Poly(V(64f, 6f), V(64f, 86f), V(12f, 112f))), White, 7f, 0.150f)
            });
        }

        public static Sprite Me()
        {
            // Same arrowhead shape as Arrow, slightly larger, in gold with a much wider outline.
            return Get("MMO_MapMe3", () => new[]
            {
                L(IconPaint.Union(Poly(V(64f, 4f), V(116f, 116f), V(64f, 88f)), Poly(V(64f, 4f), V(64f, 88f), V(12f, 116f))),
                    new Color(1f, 0.8f, 0.18f), 13f, 0.15f)
            });
        }

        public static Sprite Waypoint()
        {
            return Pack("waypoint", "MMO_Waypoint", WaypointPainted);
        }

        private static Sprite WaypointPainted()
        {
            return Get("MMO_Waypoint", () => new[]
            {
                L(IconPaint.Union(IconPaint.Ellipse(64f, 50f, 36f, 36f), Poly(V(32f, 66f), V(96f, 66f), V(64f, 120f))),
                    new Color(0.3f, 0.85f, 0.95f), 6f),
                L(IconPaint.Ellipse(64f, 50f, 13f, 13f), White, 0f, 0f)
            });
        }

        // The game's ping, on the disc with one orange rim and tint.
        public static Sprite Ping()
        {
            // Tries the Ping pin icon, then the minimap's own ping icon. Rim and tint are the same
            // orange, so the game art is recoloured to match.
            return OnDisc("MMO_Ping",
                () => PinSprite(Minimap.PinType.Ping) ?? (Minimap.instance != null ? Minimap.instance.m_pingIcon : null),
                PingPainted, PingOrange, "pin Ping", PingOrange);
        }

        private static Sprite PingPainted()
        {
            return Get("MMO_Ping", () => new[]
            {
                L(IconPaint.Band(64f, 64f, 44f, 44f, 16f), new Color(1f, 0.55f, 0.2f)),
                L(IconPaint.Ellipse(64f, 64f, 14f, 14f), new Color(1f, 0.55f, 0.2f), 4f)
            });
        }

        public static Sprite PinDanger()
        {
            return Pack("pin_danger", "MMO_PinArtDanger", PinDangerPainted);
        }

        private static Sprite PinDangerPainted()
        {
            return Get("MMO_PinArtDanger", () => new[]
            {
                L(Poly(V(64f, 12f), V(118f, 110f), V(10f, 110f)), White, 6f, 0.2f),
                L(IconPaint.RoundRect(57f, 42f, 71f, 82f, 5f), Theme.Ink, 0f, 0f),
                L(IconPaint.Ellipse(64f, 96f, 7.5f, 7.5f), Theme.Ink, 0f, 0f)
            });
        }

        public static Sprite PinNote()
        {
            return Pack("pin_note", "MMO_PinArtNote", PinNotePainted);
        }

        private static Sprite PinNotePainted()
        {
            return Get("MMO_PinArtNote", () => new[]
            {
                L(IconPaint.RoundRect(28f, 14f, 100f, 114f, 8f), White, 6f, 0.2f),
                L(IconPaint.RoundRect(42f, 38f, 86f, 45f, 2f), Theme.Ink, 0f, 0f),
                L(IconPaint.RoundRect(42f, 56f, 86f, 63f, 2f), Theme.Ink, 0f, 0f),
                L(IconPaint.RoundRect(42f, 74f, 86f, 81f, 2f), Theme.Ink, 0f, 0f),
                L(IconPaint.RoundRect(42f, 92f, 70f, 99f, 2f), Theme.Ink, 0f, 0f)
            });
        }

        public static Sprite UiTarget()
        {
            return Pack("ui_target", "MMO_UiTarget", UiTargetPainted);
        }

        private static Sprite UiTargetPainted()
        {
            return Get("MMO_UiTarget", () => new[]
            {
                L(IconPaint.Band(64f, 64f, 40f, 40f, 13f), Gold, 4f),
                L(IconPaint.Ellipse(64f, 64f, 12f, 12f), Gold, 3f)
            });
        }

        public static Sprite ViewCone()
        {
            // Built once and kept for the session in _cone.
            if (_cone != null) return _cone;
            var px = new Color[BN * BN];
            float half = BN / 2f;
            float angHalf = 35f * Mathf.Deg2Rad;
            for (int y = 0; y < BN; y++)
            for (int x = 0; x < BN; x++)
            {
                float dx = x + 0.5f - half, dy = y + 0.5f - half;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                float a = 0f;
                // Only pixels above the centre row and inside the inscribed circle can be lit, so
                // the cone points along +y from the texture centre.
                if (dy > 0f && r < half)
                {
                    // Angle from the +y axis, so 0 is straight ahead and the cone spans plus or
                    // minus 35 degrees.
                    float ang = Mathf.Abs(Mathf.Atan2(dx, dy));
                    // The sides are softened over 8 degrees: full strength up to 27 degrees off
                    // the axis, none at 35.
                    float inW = Mathf.Clamp01((angHalf - ang) / (8f * Mathf.Deg2Rad));
                    float inL = Mathf.Clamp01(1f - r / half) * Mathf.Clamp01(r / 6f); // fades out near the player and at the edge
                    // Peak alpha 0.55. Example: a pixel on the axis 32 px out gets inL = 0.5, so a
                    // = 0.275.
                    a = 0.55f * inW * inL;
                }
                px[y * BN + x] = new Color(1f, 0.92f, 0.7f, a);
            }
            var tex = new Texture2D(BN, BN, TextureFormat.RGBA32, false)
                { name = "MMO_MapCone", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels(px);
            // No mipmaps, and the CPU pixel copy is released after upload.
            tex.Apply(false, true);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _cone = Sprite.Create(tex, new Rect(0f, 0f, BN, BN), new Vector2(0.5f, 0.5f), 100f);
            return _cone;
        }

        // The map's frame ring, with a soft shadow fading in toward it from inside.
        public static Sprite Bezel()
        {
            // Built once and kept in _bezel.
            if (_bezel != null) return _bezel;
            const int size = 256;
            const float rimWidth = 11f;
            KitPaint.Bitmap ring = KitPaint.Ring(size, rimWidth);
            float half = size / 2f;
            // 128 - 0.5 - 11 = 116.5 px, the radius where the ring's inside edge starts.
            float inner = half - 0.5f - rimWidth;
            Color ink = Theme.Ink;
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    int i = (y * size + x) * 4;
                    // A fresh Color: the ring bitmap is shared and cached.
                    var c = new Color(ring.Px[i], ring.Px[i + 1], ring.Px[i + 2], ring.Px[i + 3]);
                    // Only pixels the ring leaves fully transparent get the shadow, so the ring
                    // art is never altered.
                    if (c.a <= 0f)
                    {
                        float dx = x + 0.5f - half, dy = y + 0.5f - half;
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        if (d < inner)
                        {
                            // The shadow ramps in over the last 16 px before the ring with a
                            // squared curve. Example: 8 px inside gives k = 0.5 and alpha 0.1, and
                            // alpha reaches 0.4 at the ring.
                            float k = Mathf.Clamp01((d - (inner - 16f)) / 16f);
                            c = new Color(ink.r, ink.g, ink.b, 0.4f * k * k);
                        }
                    }
                    px[y * size + x] = c;
                }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
                { name = "MMO_MapBezel", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels(px);
            tex.Apply(false, true);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _bezel = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            return _bezel;
        }

        /// <summary>
        /// Painted sprites from Get, keyed by name.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        private static readonly Color White = new Color(0.97f, 0.95f, 0.9f);
        private static readonly Color Wood = new Color(0.55f, 0.36f, 0.2f);
        private static readonly Color Gold = new Color(0.95f, 0.75f, 0.25f);

        // What each file shows: "icons/map/<key>" -> a game-icons.net glyph name.
        private static readonly Dictionary<string, string> PackGlyphs = new Dictionary<string, string>
        {
            { "quest_bang", "badges/exclamation" },
            { "quest_ask", "badges/question" },
            { "waypoint", "delapouite/position-marker" },
            { "mailbox", "lorc/envelope" },
            { "puzzle", "delapouite/jump-across" },
            { "btn_bigmap", "lorc/treasure-map" },
            { "btn_filter", "delapouite/funnel" },
            { "btn_rotate", "lorc/compass" },
            { "btn_gather_off", "lorc/hand" },
            { "pin_danger", "lorc/small-fire" },
            { "pin_note", "lorc/scroll-unfurled" },
            { "ui_target", "delapouite/crosshair" },
        };

        /// <summary>
        /// File sprites from PackSprite, keyed by file key rather than texture name.
        /// </summary>
        private static readonly Dictionary<string, Sprite> PackCache = new Dictionary<string, Sprite>();

        /// <summary>
        /// Resolved by reflection once, when the class is first used; if the module's type is not
        /// found this stays null.
        /// </summary>
        private static readonly MethodInfo LoadImage = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
            ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });

        /// <summary>
        /// Disc-backed sprites from OnDisc and OnDiscTinted, keyed by name.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Backed = new Dictionary<string, Sprite>();

        // One line per sprite: what it is made of (game icon on the backing, a file
        // on disk, or a painting).
        private static readonly Dictionary<string, string> Sources = new Dictionary<string, string>();

        /// <summary>
        /// Rim colours for the PvP, puzzle and ping discs; PingOrange matches the colour of the
        /// painted ping.
        /// </summary>
        private static readonly Color PvpRed = new Color(0.9f, 0.3f, 0.25f);
        private static readonly Color PuzzleTeal = new Color(0.35f, 0.8f, 0.85f);
        private static readonly Color PingOrange = new Color(1f, 0.55f, 0.2f);
    }
}
