/*
 * Rebrands Valheim's main menu and loading screen through Harmony patches. A postfix on the menu's
 * Start swaps the logo, and postfixes on the HUD's Awake and ShuffleTips swap the loading picture,
 * tips and logo images. Image bytes come from DataFiles and are decoded into sprites kept in
 * static fields, so later menu or HUD instances reuse them. For the menu logo, Valheim's Logo
 * group layout is tried first, then a word cut from the found logo image plus an MMO label, then
 * the whole replacement image. The first Apply after each HUD Awake records the game's own tips
 * and picture so the off switch can restore them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Core;

namespace ValheimMMO.UI
{
    // What the player sees before the game: the main menu's Valheim logo becomes the
    // ValheimMMO one, and the loading screens show our pictures and tips from
    // loadingtips.json. The toggles in BepInEx.cfg turn each of these off again.
    [HarmonyPatch]
    public static class Branding
    {
        /// <summary>
        /// Resolved once by reflection. When the type or method can't be found this stays null, and
        /// Load then returns null for every image.
        /// </summary>
        static readonly MethodInfo LoadImage = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
        /// <summary>
        /// Each name is tried as branding/loading/&lt;name&gt;.jpg by Picture. Missing or
        /// undecodable ones are simply skipped when a picture is chosen.
        /// </summary>
        static readonly string[] ImageNames = { "art1", "art2", "art3", "art4", "art5", "art6", "art7", "art8", "art9", "art10", "art11", "art12", "art13", "art14", "art15", "art16" };
        /// <summary>
        /// Null until Bind runs; the Enabled properties below treat an unbound toggle as on.
        /// </summary>
        static ConfigEntry<bool> _logoOn, _loadingOn;
        /// <summary>
        /// Keyed by picture name. A failed load is stored as null, so the same file is not tried
        /// again.
        /// </summary>
        static readonly Dictionary<string, Sprite> Images = new Dictionary<string, Sprite>();
        /// <summary>
        /// Private Hud methods used by ForceShow, which skips either call when its method wasn't
        /// found.
        /// </summary>
        static readonly MethodInfo ShuffleM = AccessTools.Method(typeof(Hud), "ShuffleTips");
        static readonly MethodInfo ShowTipM = AccessTools.Method(typeof(Hud), "UpdateShownTip");

        /// <summary>
        /// Before Bind has run, both features count as switched on.
        /// </summary>
        public static bool LogoEnabled => _logoOn == null || _logoOn.Value;
        public static bool LoadingEnabled => _loadingOn == null || _loadingOn.Value;

        /// <summary>
        /// Registers both toggles in the UI section; until this is called the features behave as
        /// enabled.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _logoOn = config.Bind("UI", "CustomMenuLogo", true, "Show the ValheimMMO logo in the main menu instead of Valheim's");
            _loadingOn = config.Bind("UI", "CustomLoadingScreens", true, "Show ValheimMMO's pictures and tips on the loading screen instead of Valheim's");
        }

        /// <summary>
        /// Decodes an embedded image into a centred sprite. It returns null when the bytes are
        /// missing, the decoder is unavailable, decoding fails or anything throws; only the
        /// exception case is logged.
        /// </summary>
        static Sprite Load(string resource, string name, TextureFormat format)
        {
            try
            {
                var bytes = DataFiles.Bytes(resource);
                if (bytes == null || LoadImage == null) return null;
                // The 2x2 size is replaced by LoadImage with the image's real size. Mipmaps are
                // requested so trilinear filtering has levels to blend between.
                var tex = new Texture2D(2, 2, format, true);
                // LoadImage reports undecodable data by returning false rather than throwing.
                if (!(bool)LoadImage.Invoke(null, new object[] { tex, bytes })) return null;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 4;
                var s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                s.name = name;
                return s;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Branding: could not load {resource}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Case-insensitive substring test, so "MainLogo" and "logo_bg" both match; null or empty
        /// never does.
        /// </summary>
        static bool IsLogoName(string s) => !string.IsNullOrEmpty(s) && s.IndexOf("logo", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Exceptions are logged as a warning instead of escaping into the menu's Start.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "Start"), HarmonyPostfix]
        static void FejdStartup_Start(FejdStartup __instance)
        {
            try { ReplaceLogo(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Branding: the menu logo was left alone: " + e.Message); }
        }

        /// <summary>
        /// The decoded logo is kept across menu visits; _logoWarned limits the "not replaced"
        /// warning to the first failure.
        /// </summary>
        static Sprite _logo;
        static bool _logoWarned;

        // Set once the menu logo was actually swapped.
        public static bool LogoReplaced;

        // The displayed size of the replacement logo.
        public static Vector2 LogoSize;

        // The word itself, "VALHEIM", cut out of Valheim's own logo image. Set by
        // ValheimWord(); used to resize the logo to just the word.
        static Rect WordSourceRect;

        // The "MMO" subtitle sprite, used when the whole lockup is missing.
        static Sprite _mmo;

        // The whole decorated lockup, MMO included, placed in Valheim's own logo slot.
        static Sprite _full;

        /// <summary>
        /// LogoReplaced is cleared first so it describes only this menu instance, even when the
        /// feature is off or no logo is found.
        /// </summary>
        static void ReplaceLogo(FejdStartup fejd)
        {
            LogoReplaced = false;
            if (!LogoEnabled) return;
            if (_logo == null)
                _logo = Load("branding/logo.png", "ValheimMMO_logo", TextureFormat.RGBA32);
            if (_logo == null)
            {
                WarnOnce("the logo image is not in the DLL");
                return;
            }
            // Inactive images are included so that name matching can still find a logo that is
            // currently hidden.
            var images = fejd.GetComponentsInChildren<Image>(true);
            // The first choice is the largest active image with a sprite under any ancestor named
            // Logo. Failing that, any image whose object or sprite name contains "logo" is used,
            // except our own object. Active ones win through the 1e7 bonus, then the widest wins.
            var found = images
                .Where(i => i != null && i.gameObject.activeInHierarchy && i.sprite != null && UnderLogoGroup(i.transform))
                .OrderByDescending(i => i.rectTransform.rect.width * i.rectTransform.rect.height)
                .FirstOrDefault()
                ?? images
                .Where(i => i != null && i.gameObject.name != "ValheimMMO_logo" && (IsLogoName(i.gameObject.name) || IsLogoName(i.sprite != null ? i.sprite.name : null)))
                .OrderByDescending(i => (i.gameObject.activeInHierarchy ? 1e7f : 0f) + i.rectTransform.rect.width)
                .FirstOrDefault();
            if (found == null)
            {
                // Up to 40 distinct object names are listed so the warning shows what the menu did
                // contain.
                WarnOnce("no logo object found in the main menu (images: " + string.Join(", ", images.Select(i => i.gameObject.name).Distinct().Take(40).ToArray()) + ")");
                return;
            }
            // When Valheim's full Logo group layout is present, OgLogo does all the work and
            // nothing below runs.
            if (OgLogo(fejd, found)) return;

            // Child decorations of the chosen image are hidden so only the new sprite shows.
            foreach (Transform child in found.transform) child.gameObject.SetActive(false);
            var rt = found.rectTransform;
            // ValheimWord also sets WordSourceRect, which is only meaningful when it returns a
            // sprite.
            var word = ValheimWord(found.sprite);
            if (word != null)
            {
                // Width and height are read before the sprite swap and resize, because the scaling
                // below is relative to the old rect.
                float width = rt.rect.width;
                float height = rt.rect.height;
                var whole = found.sprite.textureRect;
                var cut = WordSourceRect;
                // The share of the whole sprite taken by the cut. Example: a 1000x400 sprite with
                // an 800x150 cut gives 0.8 and 0.375, so a 500x200 rect becomes 400x75.
                float scaleX = cut.width / whole.width;
                float scaleY = cut.height / whole.height;
                found.sprite = word;
                found.preserveAspect = true;
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width * scaleX);
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height * scaleY);
                // The cut's centre as a fraction of the whole sprite. The anchored position is
                // moved so the word stays where it was drawn in the old image. Example: pivot 0.5,
                // height 200, centerY 0.7 gives a shift of 0.2*200 - 0 = 40 up. The second term
                // corrects for pivots that are not centred once the rect has shrunk.
                float centerX = (cut.x - whole.x + cut.width / 2f) / whole.width;
                float centerY = (cut.y - whole.y + cut.height / 2f) / whole.height;
                var pivot = rt.pivot;
                rt.anchoredPosition += new Vector2(
                    (centerX - pivot.x) * width - (0.5f - pivot.x) * width * scaleX,
                    (centerY - pivot.y) * height - (0.5f - pivot.y) * height * scaleY);
                AddMmo(fejd, rt, false);
            }
            else
            {
                // Fallback when the word can't be cut out: the whole replacement logo goes on the
                // found image. The material is cleared and the colour is set to white so the
                // game's shading doesn't tint it.
                found.sprite = _logo;
                found.color = Color.white;
                found.preserveAspect = true;
                found.material = null;
            }
            // Read after any resizing, so it is the size actually shown.
            LogoSize = rt.rect.size;
            LogoReplaced = true;
        }

        // Valheim's menu keeps its logo in a "Logo" group with the word ("LOGO") and the
        // Ashlands subtitle; when that layout is there, ours goes into those slots.
        static bool OgLogo(FejdStartup fejd, Image current)
        {
            // Walks up from the found image itself to the nearest ancestor named Logo.
            var group = current.transform;
            while (group != null && !string.Equals(group.name, "Logo", StringComparison.OrdinalIgnoreCase))
                group = group.parent;
            if (group == null) return false;

            var logo = group.Find("LOGO");
            var ashlands = group.Find("Ashlands");
            var subtitle = ashlands != null ? ashlands.Find("AshlandsLogo") : null;
            var logoImage = logo != null ? logo.GetComponent<Image>() : null;
            // Returns false, letting ReplaceLogo carry on, when the LOGO image has no sprite or
            // the Ashlands/AshlandsLogo pair is missing.
            if (logoImage == null || logoImage.sprite == null || subtitle == null) return false;

            // Hides every sibling image except LOGO, Ashlands and any whose name contains Embers.
            // Children without an Image on themselves are left alone.
            foreach (Transform child in group)
            {
                if (child != logo && child != ashlands && child.GetComponent<Image>() != null
                    && child.name.IndexOf("Embers", StringComparison.OrdinalIgnoreCase) < 0)
                    child.gameObject.SetActive(false);
            }
            // These two are hidden by name as well, since the loop above only catches children
            // that carry an Image.
            foreach (var name in new[] { "Mistlands", "H&H" })
            {
                var other = group.Find(name);
                if (other != null) other.gameObject.SetActive(false);
            }
            logo.gameObject.SetActive(true);
            ashlands.gameObject.SetActive(true);
            // Disables every image under Ashlands whose name starts with AshlandsLogo, the
            // subtitle slot included. The MMO sprite path re-enables the slot.
            foreach (var img in ashlands.GetComponentsInChildren<Image>(true))
                if (img.name.StartsWith("AshlandsLogo", StringComparison.OrdinalIgnoreCase))
                    img.enabled = false;

            // The same cached sprite is used by LoadingLogo.
            if (_full == null)
                _full = Load("branding/mmo_full.png", "ValheimMMO_mmo_full", TextureFormat.RGBA32);
            // First choice: the whole lockup on the LOGO image, with the game subtitle left
            // hidden.
            if (_full != null)
            {
                logoImage.sprite = _full;
                logoImage.color = Color.white;
                logoImage.material = null;
                logoImage.preserveAspect = true;
                LogoSize = logoImage.rectTransform.rect.size;
                LogoReplaced = true;
                Plugin.Log.LogInfo("Branding: the ValheimMMO logo in the original logo's place");
                return true;
            }

            // Second choice: the MMO sprite in the subtitle slot, 42% of the logo's width, with
            // height kept to the sprite's aspect. Example: a 1000-wide logo and a 300x100 sprite
            // give a 420x140 slot.
            if (_mmo == null)
                _mmo = Load("branding/mmo.png", "ValheimMMO_mmo", TextureFormat.RGBA32);
            var subtitleImage = subtitle.GetComponent<Image>();
            if (_mmo != null && subtitleImage != null)
            {
                subtitleImage.sprite = _mmo;
                subtitleImage.color = Color.white;
                subtitleImage.material = null;
                subtitleImage.preserveAspect = true;
                subtitleImage.enabled = true;
                var srt = (RectTransform)subtitle;
                float width = logoImage.rectTransform.rect.width * 0.42f;
                srt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                srt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, width * _mmo.rect.height / _mmo.rect.width);
                var lrt = logoImage.rectTransform;
                // The shift is measured in world space, so the subtitle's centre lines up
                // horizontally with the logo's centre whatever their anchors.
                float shift = lrt.TransformPoint(lrt.rect.center).x - srt.TransformPoint(srt.rect.center).x;
                srt.position += new Vector3(shift, 0f, 0f);
            }
            else
            {
                // Last choice: MMO drawn as text filling the subtitle slot.
                AddMmo(fejd, (RectTransform)subtitle, true);
            }
            LogoSize = logoImage.rectTransform.rect.size;
            LogoReplaced = true;
            Plugin.Log.LogInfo("Branding: the original Valheim logo with MMO in the subtitle slot");
            return true;
        }

        // Cuts the word "VALHEIM" out of Valheim's logo: the emptiest row under the word
        // separates it from the art below, and the edges fade out.
        static Sprite ValheimWord(Sprite s)
        {
            // Copies the sprite's region through a temporary RenderTexture and ReadPixels, which
            // works whether or not the source texture is CPU-readable. The previously active
            // RenderTexture is restored in the finally block.
            if (s == null || s.texture == null) return null;
            var src = s.texture;
            var rect = s.textureRect;
            var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
            var previous = RenderTexture.active;
            var copy = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                copy.ReadPixels(new Rect(rect.x, rect.y, rect.width, rect.height), 0, 0);
                copy.Apply();
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
            }

            // GetPixels32 starts at the bottom-left, so a higher y is higher on screen. A pixel
            // counts as ink when its alpha is above 110.
            var px = copy.GetPixels32();
            int w = copy.width;
            int h = copy.height;
            var rows = new int[h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (px[y * w + x].a > 110) rows[y]++;

            // top is the highest row that has any ink.
            int top = h - 1;
            while (top > 0 && rows[top] == 0) top--;
            int gap = -1, gapCount = int.MaxValue;
            // Searches from 30% down to 80% down of top for the emptiest row; a strict less-than
            // keeps the upper row on ties. Example: top 399 scans rows 280 down to 81.
            for (int y = top - (int)(top * 0.3f); y > top - (int)(top * 0.8f) && y > 0; y--)
            {
                if (rows[y] < gapCount)
                {
                    gapCount = rows[y];
                    gap = y;
                }
            }
            Plugin.Log.LogInfo($"Branding: logo {w}x{h} sprite {s.name}, art top row {top}, emptiest row {gap} ({gapCount} px)");
            // Gives up when the window was empty or the best row still has ink in more than 10% of
            // the width, e.g. over 100 pixels at width 1000.
            if (gap < 0 || gapCount > w * 0.1f)
            {
                UnityEngine.Object.Destroy(copy);
                return null;
            }

            // Starts 5% of the height below the gap and climbs past rows no fuller than the gap
            // row, so bottom lands on the first row of the word.
            int bottom = Mathf.Max(0, gap - (int)(h * 0.05f));
            while (bottom < top && rows[bottom] <= gapCount) bottom++;

            // Columns are counted only within the word's rows, so art below does not widen the
            // span.
            var cols = new int[w];
            for (int y = bottom; y <= top; y++)
                for (int x = 0; x < w; x++)
                    if (px[y * w + x].a > 110) cols[x]++;
            int left = 0;
            while (left < w - 1 && cols[left] == 0) left++;
            int right = w - 1;
            while (right > left && cols[right] == 0) right--;
            int cut = -1, cutCount = int.MaxValue;
            // Looks in the last quarter of the span, stopping 4 columns short of the right edge,
            // for a near-empty column that splits off trailing decoration. The right edge moves
            // there only if that column's count is at most 4% of the word height, e.g. 6 pixels
            // for a 150-row word.
            for (int x = left + (int)((right - left) * 0.75f); x < right - 4; x++)
            {
                if (cols[x] < cutCount)
                {
                    cutCount = cols[x];
                    cut = x;
                }
            }
            if (cut > 0 && cutCount <= (top - bottom) * 0.04f) right = cut;
            Plugin.Log.LogInfo($"Branding: VALHEIM word rows {bottom}-{top}, columns {left}-{right}");

            // Adds a 24-pixel margin left, right and above, clamped to the image. No margin is
            // added below because bottom already sits on the gap.
            int x0 = Mathf.Max(0, left - 24);
            int y0 = Mathf.Max(0, bottom);
            int x1 = Mathf.Min(w, right + 24);
            int y1 = Mathf.Min(h, top + 1 + 24);
            int cw = x1 - x0;
            int ch = y1 - y0;
            // A crop narrower than 40% of the width or shorter than 15% of the height is treated
            // as a failed detection.
            if (cw < w * 0.4f || ch < h * 0.15f)
            {
                UnityEngine.Object.Destroy(copy);
                return null;
            }

            var outPx = new Color32[cw * ch];
            for (int y = 0; y < ch; y++)
            {
                for (int x = 0; x < cw; x++)
                {
                    var c = px[(y0 + y) * w + x0 + x];
                    // Alpha fades by the square of distance to the nearest edge over 40 pixels. A
                    // pixel 10 from an edge keeps 0.0625 of its alpha; one 40 or more away is
                    // untouched.
                    float fade = Mathf.Clamp01(Mathf.Min(Mathf.Min(x, cw - 1 - x), Mathf.Min(y, ch - 1 - y)) / 40f);
                    c.a = (byte)(c.a * fade * fade);
                    outPx[y * cw + x] = c;
                }
            }
            UnityEngine.Object.Destroy(copy);

            var tex = new Texture2D(cw, ch, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = "ValheimMMO_valheim_word";
            tex.SetPixels32(outPx);
            // The second argument makes the texture non-readable, releasing its CPU-side copy
            // after upload.
            tex.Apply(false, true);
            // Stored in the source texture's coordinates, the same frame as textureRect, which
            // ReplaceLogo compares it against.
            WordSourceRect = new Rect(rect.x + x0, rect.y + y0, cw, ch);
            var sprite = Sprite.Create(tex, new Rect(0, 0, cw, ch), new Vector2(0.5f, 0.5f), s.pixelsPerUnit);
            sprite.name = "ValheimMMO_valheim_word";
            return sprite;
        }

        // The subtitle "MMO" as text in the menu's own font, under the word or in the subtitle slot.
        static void AddMmo(FejdStartup fejd, RectTransform word, bool inSlot = false)
        {
            // Borrows the font of a text mentioning ValheimMMO, or else of any text with a font.
            // With neither, TextMeshPro's default font stays.
            var texts = fejd.GetComponentsInChildren<TMP_Text>(true);
            var source = texts.FirstOrDefault(t => t.font != null && t.text != null && t.text.IndexOf("ValheimMMO", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? texts.FirstOrDefault(t => t.font != null);

            var go = new GameObject("ValheimMMO_logo_mmo", typeof(RectTransform));
            go.transform.SetParent(word.parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = word.anchorMin;
            rt.anchorMax = word.anchorMax;
            // Top-centre pivot, so the label hangs down from its anchored position.
            rt.pivot = new Vector2(0.5f, 1f);
            // The label's height is the whole slot, or 62% of the word's height when placed under
            // the word.
            float height = inSlot ? word.rect.height : word.rect.height * 0.62f;
            rt.sizeDelta = new Vector2(word.rect.width, height);
            // In the slot, the label's top sits 35% of the slot height above the slot's top. Under
            // the word, it sits 6% of the word height above the word's bottom edge. Example: word
            // height 200, pivot 0.5 gives a y offset of -100 + 12 = -88.
            rt.anchoredPosition = inSlot
                ? word.anchoredPosition + new Vector2((0.5f - word.pivot.x) * word.rect.width, (1f - word.pivot.y) * word.rect.height + word.rect.height * 0.35f)
                : word.anchoredPosition + new Vector2((0.5f - word.pivot.x) * word.rect.width, -word.pivot.y * word.rect.height + word.rect.height * 0.06f);

            var text = go.AddComponent<TextMeshProUGUI>();
            if (source != null) text.font = source.font;
            text.text = "MMO";
            text.alignment = TextAlignmentOptions.Center;
            text.enableAutoSizing = false;
            text.fontSize = height * 0.95f;
            text.characterSpacing = 18f;
            text.enableWordWrapping = false;
            text.raycastTarget = false;
            text.enableVertexGradient = true;
            text.color = Color.white;
            // The corners run top-left, top-right, bottom-left, bottom-right, so the pale colour
            // is on top and the orange below.
            text.colorGradient = new VertexGradient(
                new Color32(255, 236, 200, 255), new Color32(255, 236, 200, 255),
                new Color32(255, 112, 36, 255), new Color32(255, 112, 36, 255));
            // A copied material, so the underlay glow does not change every text that shares the
            // font's material.
            var mat = new Material(text.fontSharedMaterial) { name = "ValheimMMO_logo_mmo" };
            mat.EnableKeyword("UNDERLAY_ON");
            mat.SetColor("_UnderlayColor", new Color(1f, 0.35f, 0.05f, 0.6f));
            mat.SetFloat("_UnderlayDilate", 0.25f);
            mat.SetFloat("_UnderlaySoftness", 0.75f);
            text.fontSharedMaterial = mat;
            text.outlineWidth = 0.06f;
            text.outlineColor = new Color32(40, 12, 4, 255);
            // Placed right after the word among its siblings, so it draws on top of it.
            go.transform.SetSiblingIndex(word.GetSiblingIndex() + 1);
            Plugin.Log.LogInfo(string.Format("Branding: MMO in {0}, size {1:0}, at {2} under {3}",
                source != null && source.font != null ? source.font.name : "default font", text.fontSize, rt.anchoredPosition, word.parent.name));
        }

        /// <summary>
        /// Checks ancestors only, not the transform itself.
        /// </summary>
        static bool UnderLogoGroup(Transform t)
        {
            for (var p = t.parent; p != null; p = p.parent)
                if (string.Equals(p.name, "Logo", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static void WarnOnce(string why)
        {
            if (_logoWarned) return;
            _logoWarned = true;
            Plugin.Log.LogWarning("Branding: menu logo not replaced: " + why);
        }

        // loadingtips.json, a list of tips (empty entries skipped), read once.
        static List<string> _tips;
        /// <summary>
        /// Loaded on first use and cached, even when empty or unreadable, so a changed file is not
        /// seen until restart. Read through DataFiles.Text from the ValheimMMO folder under
        /// BepInEx's config path, with entries trimmed.
        /// </summary>
        public static List<string> Tips
        {
            get
            {
                if (_tips != null) return _tips;
                _tips = new List<string>();
                try
                {
                    var json = DataFiles.Text(Path.Combine(Paths.ConfigPath, "ValheimMMO", "loadingtips.json"));
                    if (json != null)
                        foreach (var t in JsonConvert.DeserializeObject<List<string>>(json))
                            if (!string.IsNullOrWhiteSpace(t)) _tips.Add(t.Trim());
                }
                catch (Exception e) { Plugin.Log.LogWarning("Branding: loading tips unreadable: " + e.Message); }
                return _tips;
            }
        }

        static Sprite _vanillaImage;

        // Valheim's own loading tips and picture, restored when the tweak is switched off.
        static List<string> _vanillaTips;
        /// <summary>
        /// Reset by each Hud Awake so that the new HUD's own tips and picture are recorded.
        /// </summary>
        static bool _vanillaSaved;
        /// <summary>
        /// Name of the last loading picture chosen; null until one has been set.
        /// </summary>
        public static string CurrentImage;

        // Our tip list as handed to the HUD, so it is not replaced again on every shuffle.
        static List<string> _ours;

        // Until this moment (realtimeSinceStartup) the loading screen is held open by ForceShow.
        static float _forceUntil;

        /// <summary>
        /// Loads each picture on first request and caches the result, null included.
        /// </summary>
        static Sprite Picture(string name)
        {
            if (!Images.TryGetValue(name, out var s))
                Images[name] = s = Load("branding/loading/" + name + ".jpg", "ValheimMMO_loading_" + name, TextureFormat.RGB24);
            return s;
        }

        /// <summary>
        /// Counts only pictures that loaded, among those tried so far.
        /// </summary>
        public static int ImagesLoaded => Images.Values.Count(s => s != null);
        public static bool LoadingLogoReplaced;

        // Puts the ValheimMMO logo over the logo images of the loading screen; the
        // loading picture itself is left to Apply.
        static void LoadingLogo(Hud hud)
        {
            // Every loading-screen image with "logo" in its object or sprite name, except the
            // loading picture itself, gets the whole lockup and has its children hidden.
            // LoadingLogoReplaced is never cleared here.
            if (hud.m_loadingScreen == null || !LogoEnabled) return;
            if (_full == null)
                _full = Load("branding/mmo_full.png", "ValheimMMO_mmo_full", TextureFormat.RGBA32);
            if (_full == null) return;
            foreach (var img in hud.m_loadingScreen.GetComponentsInChildren<Image>(true))
            {
                if (img == null || img == hud.m_loadingImage) continue;
                if (!IsLogoName(img.gameObject.name) && !IsLogoName(img.sprite != null ? img.sprite.name : null)) continue;
                img.sprite = _full;
                img.color = Color.white;
                img.material = null;
                img.preserveAspect = true;
                foreach (Transform child in img.transform) child.gameObject.SetActive(false);
                LoadingLogoReplaced = true;
            }
        }

        [HarmonyPatch(typeof(Hud), "Awake"), HarmonyPostfix]
        static void Hud_Awake(Hud __instance)
        {
            _vanillaSaved = false;
            // A HUD's first Apply keeps the current picture unless none has been chosen yet.
            try { Apply(__instance, false); }
            catch (Exception e) { Plugin.Log.LogWarning("Branding: loading screen left alone: " + e.Message); }
        }

        [HarmonyPatch(typeof(Hud), "ShuffleTips"), HarmonyPostfix]
        static void Hud_ShuffleTips(Hud __instance)
        {
            // Each shuffle also picks a new picture.
            try { Apply(__instance, true); }
            catch (Exception e) { Plugin.Log.LogWarning("Branding: loading screen left alone: " + e.Message); }
        }

        static void Apply(Hud hud, bool newPicture)
        {
            if (hud == null) return;
            // Runs once per HUD, before any change, so the saved values are the game's own.
            if (!_vanillaSaved)
            {
                _vanillaSaved = true;
                _vanillaTips = hud.m_loadingTips != null ? new List<string>(hud.m_loadingTips) : new List<string>();
                _vanillaImage = hud.m_loadingImage != null ? hud.m_loadingImage.sprite : null;
            }
            if (!LoadingEnabled)
            {
                // With the feature off, the saved tips come back only if there were any; an empty
                // saved list leaves the current tips as they are.
                if (hud.m_loadingImage != null) hud.m_loadingImage.sprite = _vanillaImage;
                if (_vanillaTips != null && _vanillaTips.Count > 0)
                    hud.m_loadingTips = new List<string>(_vanillaTips);
                return;
            }

            var tips = Tips;
            // Reassigns only when the HUD holds some other list, so repeated shuffles keep our
            // copy. An empty tips file leaves the game's tips in place.
            if (tips.Count > 0 && (hud.m_loadingTips == null || !ReferenceEquals(hud.m_loadingTips, _ours)))
            {
                _ours = new List<string>(tips);
                hud.m_loadingTips = _ours;
            }

            if (hud.m_loadingTip != null)
            {
                hud.m_loadingTip.textWrappingMode = TextWrappingModes.Normal;
                hud.m_loadingTip.overflowMode = TextOverflowModes.Overflow;
                // Turns on auto-sizing once, between the current size and 60% of it but not below
                // 10. Example: 24 gives 14.4–24, 14 gives 10–14. Afterwards the check is already
                // true and nothing changes.
                if (!hud.m_loadingTip.enableAutoSizing)
                {
                    hud.m_loadingTip.fontSizeMax = hud.m_loadingTip.fontSize;
                    hud.m_loadingTip.fontSizeMin = Mathf.Max(10f, hud.m_loadingTip.fontSize * 0.6f);
                    hud.m_loadingTip.enableAutoSizing = true;
                }
            }

            LoadingLogo(hud);

            if (hud.m_loadingImage != null && (newPicture || CurrentImage == null))
            {
                // Asking Picture for every name loads all pictures on the first call. The random
                // index is drawn from 0 to Length-1.
                var names = ImageNames.Where(n => Picture(n) != null).ToArray();
                if (names.Length != 0)
                {
                    var name = names[UnityEngine.Random.Range(0, names.Length)];
                    hud.m_loadingImage.sprite = Picture(name);
                    hud.m_loadingImage.preserveAspect = true;
                    CurrentImage = name;
                }
            }
        }

        /// <summary>
        /// The text currently shown as the loading tip, or null when there is no HUD or tip text.
        /// </summary>
        public static string CurrentTip =>
            Hud.instance != null && Hud.instance.m_loadingTip != null ? Hud.instance.m_loadingTip.text : null;

        // Shows the loading screen for the given time, with a fresh picture and tip.
        public static bool ForceShow(float seconds)
        {
            // Returns false without a HUD or loading screen; the shortest hold is 0.5 seconds.
            // ShuffleTips runs through its patched body, so the postfix above picks a new picture,
            // and UpdateShownTip(true) then shows a tip.
            var hud = Hud.instance;
            if (hud == null || hud.m_loadingScreen == null) return false;
            _forceUntil = Time.realtimeSinceStartup + Mathf.Max(0.5f, seconds);
            ShuffleM?.Invoke(hud, null);
            ShowTipM?.Invoke(hud, new object[] { true });
            return true;
        }

        [HarmonyPatch(typeof(Hud), "UpdateBlackScreen"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Hud_UpdateBlackScreen(Hud __instance)
        {
            // A deadline of 0 means nothing is forced, so the game's own method runs.
            if (_forceUntil <= 0f) return true;
            if (Time.realtimeSinceStartup > _forceUntil)
            {
                // Once the deadline passes it is cleared and the game takes over again.
                _forceUntil = 0f;
                return true;
            }
            // Returning false skips the game's method while the deadline holds. This keeps the
            // loading screen fully visible with the normal progress shown and the sleeping and
            // teleporting indicators hidden.
            __instance.m_loadingScreen.gameObject.SetActive(true);
            __instance.m_loadingScreen.alpha = 1f;
            __instance.m_loadingProgress.SetActive(true);
            __instance.m_sleepingProgress.SetActive(false);
            __instance.m_teleportingProgress.SetActive(false);
            return false;
        }
    }
}
