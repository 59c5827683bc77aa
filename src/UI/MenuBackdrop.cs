/*
 * Puts a slideshow of camp stills behind the main menu when the live menu scene reports that it
 * has failed. The camp ids each character has discovered are saved in a JSON file under the config
 * folder, keyed by character. That file is written when a camp is discovered and when the local
 * player spawns. On the menu, the current key's camps, plus "starter", become a playlist of stills
 * taken from the config folder, from embedded resources, or from a fallback table. Each menu frame
 * runs Tick, which builds two image layers and a vignette on first need, loads the next still into
 * the back layer, swaps the layers and animates fade, zoom and pan. An exception in Tick sets
 * _failed, which nothing in this class clears, and tears everything down.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Core;
using ValheimMMO.World;

namespace ValheimMMO.UI
{
    // Behind the stock main menu, stills of the camps your character has discovered, changing now and then with a slow zoom across each.
    //
    // The stills are only shown while the live camp scene behind the menu is not running.
    [HarmonyPatch]
    public static class MenuBackdrop
    {
        /// <summary>
        /// Stays null until Bind runs, and Enabled treats a null entry as switched on.
        /// </summary>
        static ConfigEntry<bool> _on;
        static bool _failed;
        public const float Hold = 24f;
        public const float Fade = 3f;
        /// <summary>
        /// The front still swaps after Hold + Fade = 27 s, so the outgoing still, now the back
        /// layer, hides at t &gt; 30 s, three seconds later, just as the new front reaches full
        /// opacity after its Fade.
        /// </summary>
        public const float Life = 30f;
        const float ZoomFrom = 1.05f, ZoomTo = 1.15f;
        /// <summary>
        /// The pan moves from -2% to +2% of half the screen width along the layer's direction, so a
        /// 1920-pixel screen gets at most about ±19 pixels.
        /// </summary>
        const float PanFraction = 0.02f;
        const float VignetteAlpha = 0.6f;
        public static bool Enabled { get { return !_failed && (_on == null || _on.Value); } }
        public static void Bind(ConfigFile config)
        {
            _on = config.Bind("UI", "MenuBackdrop", true, "Show a camp or town your character has discovered, live with its fires burning, behind the main menu instead of Valheim's stock scene");
        }

        static Cache _cache;
        static string CachePath { get { return Path.Combine(Paths.ConfigPath, "ValheimMMO", "menu_discovered.json"); } }
        /// <summary>
        /// The file is read once and kept in _cache. An unreadable file is logged and replaced by
        /// an empty cache, which the next save overwrites. A file holding "found": null still gives
        /// a usable dictionary.
        /// </summary>
        static Cache LoadCache()
        {
            if (_cache != null) return _cache;
            try { if (File.Exists(CachePath)) _cache = JsonConvert.DeserializeObject<Cache>(File.ReadAllText(CachePath)); }
            catch (Exception e) { Plugin.Log.LogWarning("MenuBackdrop: the discovery file is unreadable, starting over: " + e.Message); }
            if (_cache == null) _cache = new Cache();
            if (_cache.Found == null) _cache.Found = new Dictionary<string, List<string>>();
            return _cache;
        }

        /// <summary>
        /// The key is the selected realm's key, or "local/" plus the player name when none is
        /// selected. Camp ids are sorted ordinally so that the comparison with the saved list does
        /// not depend on their order.
        /// </summary>
        public static void Remember(Player p)
        {
            if (p == null) return;
            try
            {
                var key = RealmPanel.SelectedKey ?? "local/" + p.GetPlayerName();
                var found = Camps.Discovered(p).OrderBy(x => x, StringComparer.Ordinal).ToList();
                var c = LoadCache();
                List<string> was;
                // The file is written only when this character's list changed or a different
                // character was saved last. Every write rewrites the whole file.
                if (c.Found.TryGetValue(key, out was) && was.SequenceEqual(found) && c.Last == key) return;
                c.Found[key] = found;
                c.Last = key;
                // The folder may not exist on a first run, and WriteAllText does not create it.
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
                File.WriteAllText(CachePath, JsonConvert.SerializeObject(c, Formatting.Indented));
            }
            catch (Exception e) { Plugin.Log.LogWarning("MenuBackdrop: could not save the discovered camps: " + e.Message); }
        }

        // Both routes in: the one while the game is up, and the one a character logs back in through, since a discovery earned in an earlier session is already on the character when it loads.
        [HarmonyPatch(typeof(Camps), nameof(Camps.Discover)), HarmonyPostfix]
        static void Camps_Discover(Player p) { Remember(p); }
        /// <summary>
        /// OnSpawned also fires for other players' characters, and only the local one is saved.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned"), HarmonyPostfix]
        static void Player_OnSpawned(Player __instance) { if (__instance == Player.m_localPlayer) Remember(__instance); }

        // The character key the discoveries were last saved under.
        public static string LastKey { get { return LoadCache().Last; } }
        /// <summary>
        /// Without a selected realm, the character saved last is used. A key with no entry yields
        /// only "starter".
        /// </summary>
        public static HashSet<string> KnownCamps()
        {
            var s = new HashSet<string>();
            s.Add("starter"); // there from the first launch, whatever the cache says, so a build with no cache still has the one camp it ships
            var c = LoadCache();
            var key = RealmPanel.SelectedKey ?? c.Last;
            List<string> found;
            if (key != null && c.Found.TryGetValue(key, out found)) foreach (var id in found) s.Add(id);
            return s;
        }

        // Every still whose name starts with the camp's name, first the ones dropped into the config folder, then the ones shipped with the mod.
        public static List<string> StillsFor(string campId)
        {
            // Disk stills carry a "file:" prefix, which LoadTexture uses to tell them from
            // embedded names.
            var found = new List<string>();
            try
            {
                var dir = Path.Combine(Paths.ConfigPath, "ValheimMMO", "menu");
                if (Directory.Exists(dir)) foreach (var f in Directory.GetFiles(dir, "*.jpg").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    if (Matches(Path.GetFileNameWithoutExtension(f), campId)) found.Add("file:" + f);
                }
            }
            catch { }
            // For example, "ValheimMMO.branding/camps/forest_1.jpg" is matched as "forest_1"
            // (prefix and ".jpg" cut off) and added as "branding/camps/forest_1.jpg".
            foreach (var res in typeof(MenuBackdrop).Assembly.GetManifestResourceNames().OrderBy(x => x, StringComparer.Ordinal))
            {
                // embedded stills are handed on without the assembly's name in front
                if (res.StartsWith(ResPrefix, StringComparison.Ordinal) && res.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                    && Matches(res.Substring(ResPrefix.Length, res.Length - ResPrefix.Length - 4), campId)) found.Add(res.Substring("ValheimMMO.".Length));
            }
            string[] fb;
            // Fallback stills are used only when neither the folder nor the resources gave any
            // still for this camp.
            if (found.Count == 0 && Fallback.TryGetValue(campId, out fb)) foreach (var name in fb) found.Add("branding/loading/" + name + ".jpg");
            return found;
        }
        static bool Matches(string file, string campId)
        {
            // For the camp "forest", "Forest" and "forest_2" match, but "forestry" does not,
            // because the underscore is required.
            return string.Equals(file, campId, StringComparison.OrdinalIgnoreCase) || file.StartsWith(campId + "_", StringComparison.OrdinalIgnoreCase);
        }
        // The stills of every known camp, camps in name order.
        static List<string> Playlist()
        {
            // Ordinal order gives the same playlist for the same set of camps.
            var camps = KnownCamps().OrderBy(x => x, StringComparer.Ordinal);
            var list = new List<string>();
            foreach (var c in camps) list.AddRange(StillsFor(c));
            return list;
        }

        /// <summary>
        /// Resolved once by reflection. If the type or method is not found, this stays null and
        /// every LoadTexture returns null, so no still ever shows.
        /// </summary>
        static readonly MethodInfo LoadImage = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
        static Texture2D LoadTexture(string source)
        {
            try
            {
                var bytes = source.StartsWith("file:", StringComparison.Ordinal) ? File.ReadAllBytes(source.Substring(5)) : DataFiles.Bytes(source);
                if (bytes == null || LoadImage == null) return null;
                // The 2×2 size is a placeholder, because LoadImage resizes the texture to the
                // decoded image.
                var t = new Texture2D(2, 2, TextureFormat.RGB24, false);
                if (!(bool)LoadImage.Invoke(null, new object[] { t, bytes }))
                {
                    // A texture whose decode failed is destroyed here, since no layer will take
                    // ownership of it.
                    UnityEngine.Object.Destroy(t);
                    return null;
                }
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Bilinear;
                return t;
            }
            catch (Exception e) { Plugin.Log.LogWarning("MenuBackdrop: could not load " + source + ": " + e.Message); return null; }
        }
        // The still the main menu is showing now.
        public static string Current { get; private set; }
        /// <summary>
        /// The root exists but stays inactive between Build and the first frame with a non-empty
        /// playlist.
        /// </summary>
        public static bool Showing { get { return _root != null && _root.gameObject.activeSelf; } }

        const string ResPrefix = "ValheimMMO.branding/camps/";
        static readonly Dictionary<string, string[]> Fallback = new Dictionary<string, string[]>
        {
            { "starter", new[] { "art12", "art15", "art16" } },
            { "capital", new[] { "art11" } },
            { "forest", new[] { "art13" } },
        };
        /// <summary>
        /// Rebuilt whenever the character key changes or the list is empty. _next indexes into it
        /// modulo its length.
        /// </summary>
        static List<string> _list = new List<string>();

        // The character last saved and the camps each character has discovered
        class Cache
        {
            [JsonProperty("last")] public string Last;
            [JsonProperty("found")] public Dictionary<string, List<string>> Found = new Dictionary<string, List<string>>();
        }

        static RectTransform _root;
        static Layer[] _layers;
        static Texture2D _vignette;

        // Every frame of the main menu decides what is behind it.
        [HarmonyPatch(typeof(FejdStartup), "Update"), HarmonyPostfix]
        static void FejdStartup_Update(FejdStartup __instance)
        {
            // Tick runs inside the game's own Update, so a throw here is caught instead of
            // escaping into that Update.
            try { Tick(__instance); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("MenuBackdrop: left alone: " + e.Message);
                // Setting this turns Enabled false, so later frames only release and return.
                _failed = true;
                Release();
            }
        }
        [HarmonyPatch(typeof(FejdStartup), "OnDestroy"), HarmonyPostfix]
        static void FejdStartup_OnDestroy() { Release(); MenuCampScene.OnMenuDestroyed(); }

        static void Tick(FejdStartup fejd)
        {
            // Stills are wanted only while the feature is enabled and the main menu panel is
            // active in the hierarchy.
            var want = Enabled && fejd.m_mainMenu != null && fejd.m_mainMenu.activeInHierarchy;
            // The live scene goes first; the stills only stand in when it has failed
            MenuCampScene.Tick(fejd, want);
            // While the live scene has not failed, want is cleared, so any stills built earlier
            // are released.
            if (!MenuCampScene.Failed) want = false;
            if (!want)
            {
                if (_root != null) Release();
                return;
            }
            // With no parent canvas, Build fails and is retried on the next frame.
            if (_root == null && !Build(fejd)) return;

            // The empty string stands for "no character", so _listKey, which Release sets to null,
            // always differs after a release.
            var key = RealmPanel.SelectedKey ?? LoadCache().Last ?? "";
            // An empty playlist is rebuilt on every frame, rescanning the config folder and
            // resources each time.
            if (key != _listKey || _list.Count == 0) { _listKey = key; _list = Playlist(); _next = 0; }
            // With no stills at all, an active backdrop is torn down. The next frame builds it
            // again, hidden, and ends up back here.
            if (_list.Count == 0) { if (_root.gameObject.activeSelf) Release(); return; }
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);

            var t = Time.unscaledTime;
            var cur = _layers[_front];
            bool first = cur.Tex == null;
            // A playlist of one still never advances past its first load.
            if (first || (_list.Count > 1 && t - cur.Start >= Hold + Fade))
            {
                // The next still loads into the back layer, so the front one stays up until it is ready
                var into = first ? cur : _layers[1 - _front];
                // The guard allows one pass through the list. _next advances past failed entries,
                // so with three stills where the second fails to load, the third is shown.
                int guard = 0;
                bool loaded = false;
                while (guard++ < _list.Count && !(loaded = Show(into, _list[_next++ % _list.Count], t))) { }
                // On the first load the still goes straight into the front layer. Otherwise the
                // layers swap only when the back layer actually got a new still.
                if (!first && loaded) _front = 1 - _front;
            }
            for (int i = 0; i < _layers.Length; i++) Animate(_layers[i], t, i == _front);
        }

        class Layer
        {
            public RawImage Image;
            public CanvasGroup Group;
            public Texture2D Tex;
            public float Start = -1000f;
            public Vector2 Dir;
            public bool ZoomIn;
        }
        static int _next, _front;
        static string _listKey;

        /// <summary>
        /// The root is made the first child of the root canvas, so it draws under the menu. The
        /// vignette is added after the two layers, so it draws over both stills.
        /// </summary>
        static bool Build(FejdStartup fejd)
        {
            var canvas = fejd.m_mainMenu.GetComponentInParent<Canvas>();
            if (canvas == null) return false;
            _root = Stretched("ValheimMMO_MenuBackdrop", canvas.rootCanvas.transform);
            _root.SetAsFirstSibling();
            _layers = new Layer[2];
            for (int i = 0; i < 2; i++)
            {
                var rt = Stretched("Still" + i, _root);
                var img = rt.gameObject.AddComponent<RawImage>();
                img.raycastTarget = false;
                _layers[i] = new Layer { Image = img, Group = rt.gameObject.AddComponent<CanvasGroup>() };
                _layers[i].Group.alpha = 0f;
                _layers[i].Group.blocksRaycasts = false;
            }
            var vig = Stretched("Vignette", _root).gameObject.AddComponent<RawImage>();
            vig.raycastTarget = false;
            vig.texture = _vignette = MakeVignette();
            // It starts hidden, and Tick activates it once the playlist has stills.
            _root.gameObject.SetActive(false);
            _front = 0;
            return true;
        }

        static RectTransform Stretched(string name, Transform parent)
        {
            var rt = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }
        /// <summary>
        /// r is the distance from the centre on a -1..1 grid. Alpha is 0 out to r = 0.45 and eases
        /// up to 0.6 at r = 1.4. The midpoint of an edge (r ≈ 1) gets about 0.37, and the corners
        /// (r ≈ 1.41) get 0.6.
        /// </summary>
        static Texture2D MakeVignette()
        {
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            var px = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    var dx = (x + 0.5f) / 128f * 2f - 1f;
                    var dy = (y + 0.5f) / 128f * 2f - 1f;
                    var r = Mathf.Sqrt(dx * dx + dy * dy);
                    var a = Mathf.SmoothStep(0f, VignetteAlpha, Mathf.Clamp01((r - 0.45f) / 0.95f));
                    px[y * 128 + x] = new Color32(6, 4, 3, (byte)(a * 255));
                }
            }
            t.SetPixels32(px);
            // Passing true frees the CPU copy of the pixels, since they are never read back.
            t.Apply(false, true);
            return t;
        }
        /// <summary>
        /// Returns false without touching the layer when loading fails, so the layer keeps its
        /// current still. On success the layer's previous texture is destroyed.
        /// </summary>
        static bool Show(Layer l, string path, float now)
        {
            var tex = LoadTexture(path);
            if (tex == null) return false;
            if (l.Tex != null) UnityEngine.Object.Destroy(l.Tex);
            l.Tex = tex;
            l.Image.texture = tex;
            // Cover the screen, cropping whichever way the still is not proportioned
            var img = (float)tex.width / tex.height;
            // Max(1, …) keeps the ratio finite when the screen height reports 0.
            var scr = (float)Screen.width / Mathf.Max(1, Screen.height);
            l.Image.uvRect = img > scr
                ? new Rect((1f - scr / img) / 2f, 0f, scr / img, 1f)
                : new Rect(0f, (1f - img / scr) / 2f, 1f, img / scr);
            l.Start = now;
            var a = UnityEngine.Random.value * Mathf.PI * 2f;
            // The vertical part is halved, so the pan leans horizontal.
            l.Dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.5f);
            // About 70% of stills zoom in and the rest zoom out.
            l.ZoomIn = UnityEngine.Random.value > 0.3f;
            l.Group.alpha = 0f;
            Current = path;
            return true;
        }
        // The front still fades in over Fade seconds; both stills zoom and pan across Life seconds. The back still stays fully opaque underneath until its life is over, then hides.
        static void Animate(Layer l, float now, bool front)
        {
            if (l.Tex == null) return;
            var t = now - l.Start;
            // Past its life, the back layer is hidden but keeps its texture until the next Show
            // reuses this layer.
            if (!front && t > Life) { l.Group.alpha = 0f; return; }
            l.Group.alpha = front ? Mathf.Clamp01(t / Fade) : 1f;
            var z = Mathf.Clamp01(t / Life);
            var s = l.ZoomIn ? Mathf.Lerp(ZoomFrom, ZoomTo, z) : Mathf.Lerp(ZoomTo, ZoomFrom, z);
            var rt = (RectTransform)l.Image.transform;
            rt.localScale = new Vector3(s, s, 1f);
            // Pan offset and zoom share the same 0..1 progress, so both stop moving once Life is
            // reached.
            rt.anchoredPosition = l.Dir * Mathf.Lerp(-PanFraction, PanFraction, z) * Screen.width * 0.5f;
        }

        /// <summary>
        /// Destroying the root also removes both layer objects. _list and _next are left as they
        /// are, but clearing _listKey makes the next Tick rebuild the playlist and start again from
        /// its first still.
        /// </summary>
        public static void Release()
        {
            // The stills' textures, the vignette and the layers themselves.
            if (_layers != null) foreach (var l in _layers) if (l != null && l.Tex != null) UnityEngine.Object.Destroy(l.Tex);
            if (_vignette != null) UnityEngine.Object.Destroy(_vignette);
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            _vignette = null; _root = null; _layers = null; _listKey = null; _front = 0; Current = null;
        }
    }
}
