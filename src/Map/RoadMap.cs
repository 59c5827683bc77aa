using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.World.Roads;

namespace ValheimMMO.Map
{
    /// <summary>
    /// The road on the map in your hand.
    ///
    /// It is not a drawing: it is written into the map texture itself, so the
    /// unexplored fog falls on top of it exactly as it falls on the land.
    ///
    /// A ferry crossing draws a dashed line.
    ///
    /// The layer checks the texture object, not a flag: when the texture is
    /// replaced or repainted, the road is drawn again.
    /// </summary>
    public static class RoadMap
    {
        static readonly Color Main = new Color(0.36f, 0.27f, 0.17f);
        static readonly Color Spur = new Color(0.45f, 0.36f, 0.24f);
        static readonly Color Ferry = new Color(0.93f, 0.88f, 0.72f);

        /// <summary>The pixels the road covers, keyed by index, with what was there before.</summary>
        static readonly Dictionary<int, Color> Under = new Dictionary<int, Color>();
        static Texture2D _tex;
        static RoadGraph _drawn;
        static Color _probeColour;
        static float _next;
        static int _probe = -1;

        public static int Pixels { get { return Under.Count; } }

        public static void Tick()
        {
            // This runs at most once every 3 seconds of game time.
            if (Time.time < _next) return;
            _next = Time.time + 3f;

            Minimap mm = Minimap.instance;
            // With no texture there is nothing to restore into, so the saved pixels are dropped.
            if (mm == null || mm.m_mapTexture == null) { Under.Clear(); _tex = null; _drawn = null; return; }

            RoadGraph g = RoadNet.Graph;

            // Also redraws when something repainted the texture under the probe pixel
            bool fresh = _tex != mm.m_mapTexture
                || (_probe >= 0 && Differs(mm.m_mapTexture.GetPixel(_probe % mm.m_mapTexture.width, _probe / mm.m_mapTexture.width), _probeColour));
            if (g == _drawn && !fresh) return;

            // After a repaint the saved pixels are stale, and writing them back would overwrite
            // the new content. They are only restored onto an untouched texture, before the new
            // graph is drawn.
            if (fresh) Under.Clear(); else Restore();

            _tex = mm.m_mapTexture;
            _drawn = g;
            // Draw records the first pixel it paints as the new probe.
            _probe = -1;
            if (g != null) Draw(mm, g);
        }

        static bool Differs(Color a, Color b)
        {
            // This sums the channel differences and ignores alpha. A change of 0.01 in each of r,
            // g and b totals 0.03, which is not enough.
            return Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) > 0.03f;
        }

        static void Restore()
        {
            if (_tex == null || Under.Count == 0) { Under.Clear(); return; }

            // width changes on a map switch: these indexes are into one texture, so never across two
            int w = _tex.width;
            foreach (KeyValuePair<int, Color> p in Under)
                _tex.SetPixel(p.Key % w, p.Key / w, p.Value);
            _tex.Apply();
            Under.Clear();
        }

        static void Draw(Minimap mm, RoadGraph g)
        {
            Texture2D map = mm.m_mapTexture;
            int size = map.width;
            float px = mm.m_pixelSize;
            foreach (Road r in g.Roads)
            {
                bool trunk = r.Kind == "road" || r.Kind == "bridge";
                Color c = r.Ferry ? Ferry : (trunk ? Main : Spur);
                float strength = r.Ferry ? 0.85f : (trunk ? 0.75f : 0.55f);

                // Steps of 0.4 pixel leave no gaps along the line.
                for (float d = 0f; d <= r.Length; d += px * 0.4f)
                {
                    // Dashes alternate every 3 pixel lengths; the odd spans, d from 3px to 6px and
                    // so on, are skipped.
                    if (r.Ferry && Mathf.FloorToInt(d / (px * 3f)) % 2 == 1) continue;

                    Vector2 v = r.PointAt(d);
                    // The world origin maps to the texture centre. With size 2048 and px 12, x =
                    // 120 gives 10 + 1024 = 1034.
                    int x = Mathf.FloorToInt(v.x / px + size / 2f);
                    int y = Mathf.FloorToInt(v.y / px + size / 2f);
                    if (x < 0 || y < 0 || x >= size || y >= size) continue;

                    // Restore decodes this key with the same width, so keys are valid only for
                    // this texture.
                    int key = y * size + x;
                    if (Under.ContainsKey(key)) continue; // a junction: keep the first one
                    Color old = map.GetPixel(x, y);
                    Under[key] = old;
                    // This blends toward the road colour by 0.85 for a ferry, 0.75 for a trunk
                    // road and 0.55 for a spur.
                    Color drawn = Color.Lerp(old, c, strength);
                    map.SetPixel(x, y, drawn);
                    if (_probe < 0) { _probe = key; _probeColour = drawn; }
                }
            }
            map.Apply();
            Plugin.Log.LogInfo(string.Format("Roads: {0} map pixels drawn", Under.Count));
        }

        public static object State() => new { pixels = Under.Count, drawn = _drawn != null };
    }
}
