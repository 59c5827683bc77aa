/*
 * Renders a top-down snapshot of the geometry around the local player while they are judged to be
 * inside an interior, styles it into a flat floor-and-wall map texture, and shows it in a
 * full-screen panel while the big map is open. LateTick decides each frame whether the player is
 * inside and refreshes the place name. It renders the Small or Big view only if a consumer set
 * WantSmall or WantBig since the previous tick, and drops a view that was not requested. Render
 * draws into the view's RenderTexture with a replacement shader and reads the pixels back,
 * asynchronously when supported. Style then turns those pixels into floor, floor-edge and wall
 * colours in the view's Texture2D. InteriorBigMap.Tick requests the Big view and draws its texture
 * with the player marker and nearby pins.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using ValheimMMO.Core;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Map
{
    public static class InteriorMap
    {
        /// <summary>
        /// The combined mask of these layers limits what the capture camera draws; it is resolved
        /// once into _mask on the first render.
        /// </summary>
        public static readonly string[] LayerNames = { "Default", "static_solid", "piece" };
        /// <summary>
        /// Covered pixels get FloorColor, or FloorEdge when one of their four neighbours is
        /// uncovered.
        /// </summary>
        public static readonly Color32 FloorColor = new Color32(58, 44, 30, 235);
        public static readonly Color32 FloorEdge = new Color32(84, 64, 40, 245);
        /// <summary>
        /// Uncovered pixels near a covered one get WallColor; all others, and the one-pixel border,
        /// get Clear.
        /// </summary>
        public static readonly Color32 WallColor = new Color32(236, 200, 128, 255);
        public static readonly Color32 Clear = new Color32(0, 0, 0, 0);

        /// <summary>
        /// Both views have the same density: Small is 256 px over 96 m and Big is 512 px over 192
        /// m, so each pixel is 0.375 m.
        /// </summary>
        public const int SmallSize = 256;
        public const int BigSize = 512;
        public const float SmallSpan = 96f;
        public const float BigSpan = 192f;
        /// <summary>
        /// The camera sits Above metres over the feet and its far plane is at Above + Below, so
        /// only geometry from 2.4 m above to 3 m below the feet is captured, which cuts off other
        /// floors.
        /// </summary>
        public const float Above = 2.4f;
        public const float Below = 3f;
        /// <summary>
        /// A ready view is re-rendered only after the player moves at least 2 m horizontally or 1 m
        /// vertically from its centre, and never more often than every 0.5 s.
        /// </summary>
        public const float MoveMetres = 2f;
        public const float ClimbMetres = 1f;
        public const float MinInterval = 0.5f;
        /// <summary>
        /// This is a half-width applied in both axes, so an uncovered pixel becomes wall if any
        /// floor pixel lies in the 5x5 box around it.
        /// </summary>
        public const int WallPixels = 2;

        /// <summary>
        /// Per-size render state. Cov holds 0 or 1 coverage per pixel, Near holds Cov spread along
        /// rows, and Px holds the output colours. Center is the position of the image now in Tex,
        /// while PendingCenter is the position of a render whose pixels have not arrived yet.
        /// </summary>
        public sealed class View
        {
            public readonly int Size;
            public readonly float Span;

            public RenderTexture Rt;
            public Texture2D Tex;
            public Texture2D ReadTex;
            public Color32[] Px;
            public byte[] Cov;
            public byte[] Near;
            public Vector3 Center;
            public Vector3 PendingCenter;

            /// <summary>
            /// Ready means Tex holds an image with at least one floor pixel. Pending is set while
            /// an async read is in flight. Failed stays set until the next successful Style or
            /// ReleaseAll. At starts at -100 so the first Update is not throttled.
            /// </summary>
            public bool Ready;
            public bool Pending;
            public bool Failed;
            public int Renders;
            public int Floors;
            public int Generation;
            public float At = -100f;
            public string Note = "";

            /// <summary>
            /// Cached once per view, so each request's lambda only has to capture the generation
            /// number.
            /// </summary>
            public Action<AsyncGPUReadbackRequest> OnRead;

            public View(int size, float span) { Size = size; Span = span; }
        }

        public static bool Inside { get; private set; }
        public static string Name { get; private set; } = "";

        public static bool On => MapPrefs.InteriorOn;

        private static Camera _cam;
        private static Shader _shader;
        private static bool _shaderLooked;
        private static float _nextName;
        private static int _mask = -1;

        /// <summary>
        /// When Force has a value, it replaces the IsInterior test. FlipRows reverses row order
        /// when read-back pixels are copied.
        /// </summary>
        public static bool? Force;
        public static bool FlipRows;
        public static bool WantSmall;
        public static bool WantBig;

        public static readonly View Small = new View(SmallSize, SmallSpan);
        public static readonly View Big = new View(BigSize, BigSpan);

        /// <summary>
        /// Returns false for a null player; otherwise the player counts as inside if either test
        /// holds.
        /// </summary>
        public static bool IsInterior(Player me)
        {
            if (me == null)
            {
                return false;
            }
            return HeightLayers.Sky(me.transform.position.y) || me.InInterior();
        }

        public static void LateTick()
        {
            Player me = Player.m_localPlayer;
            // Force is consulted only when not headless, with a local player present and the
            // feature switched on.
            bool inside = !Headless.Is && me != null && On
                && (Force.HasValue ? Force.Value : IsInterior(me));

            if (inside != Inside)
            {
                Inside = inside;
                if (!inside)
                {
                    // Leaving an interior frees both views, the camera and the name.
                    ReleaseAll();
                }
                else
                {
                    // Zero makes the name lookup below run on this very tick.
                    _nextName = 0f;
                }
            }

            if (!inside)
            {
                // Requests made while outside are discarded so they cannot trigger a render on the
                // next entry.
                WantSmall = WantBig = false;
                return;
            }

            if (Time.unscaledTime >= _nextName)
            {
                // The name lookup runs at most every two seconds because NameAt scans pins and
                // locations.
                _nextName = Time.unscaledTime + 2f;
                Name = NameAt(me.transform.position);
            }

            Vector3 position = me.transform.position;
            // A view that nobody asked for this tick is dropped, so GPU textures exist only while
            // a consumer keeps requesting them.
            if (WantSmall)
            {
                Update(Small, position);
            }
            else
            {
                Drop(Small);
            }
            if (WantBig)
            {
                Update(Big, position);
            }
            else
            {
                Drop(Big);
            }
            // Flags are cleared after every tick, so consumers must set them again each frame to
            // keep their view alive.
            WantSmall = WantBig = false;
        }

        /// <summary>
        /// Skips while a read is outstanding or within MinInterval of the last attempt. Example: a
        /// ready view with the player 1.5 m away horizontally and 0.5 m up gives 2.25 &lt; 4 and
        /// 0.5 &lt; 1, so no render happens.
        /// </summary>
        private static void Update(View v, Vector3 pos)
        {
            if (v.Pending || Time.unscaledTime < v.At + MinInterval)
            {
                return;
            }
            // The distance check only applies to a valid image, so a view that is not Ready, such
            // as one that drew nothing, retries every 0.5 s.
            if (v.Ready && v.Rt != null && v.Rt.IsCreated())
            {
                Vector3 c = v.Center;
                float dx = pos.x - c.x;
                float dz = pos.z - c.z;
                if (dx * dx + dz * dz < MoveMetres * MoveMetres
                    && Mathf.Abs(pos.y - c.y) < ClimbMetres)
                {
                    return;
                }
            }
            Render(v, pos);
        }

        public static void Render(View v, Vector3 pos)
        {
            // At is stamped before any work, so failing renders are throttled as well.
            v.At = Time.unscaledTime;
            try
            {
                // The shader search runs only once; after it fails, every call fails with the same
                // note, and Fail logs it only once.
                if (!EnsureShader())
                {
                    Fail(v, "no flat shader in this build");
                    return;
                }
                Ensure(v);
                if (_cam == null)
                {
                    MakeCamera();
                }
                if (_mask < 0)
                {
                    _mask = LayerMask.GetMask(LayerNames);
                }

                _cam.cullingMask = _mask;
                // Orthographic size is half the height, so the square image covers Span metres,
                // for example 96 m for Small.
                _cam.orthographicSize = v.Span * 0.5f;
                _cam.nearClipPlane = 0.02f;
                _cam.farClipPlane = Above + Below;
                // Pitching 90 degrees points the camera straight down with world +Z at the top of
                // the image and +X to the right, which is the mapping UvFor assumes.
                _cam.transform.position = new Vector3(pos.x, pos.y + Above, pos.z);
                _cam.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                _cam.targetTexture = v.Rt;
                // An empty replacement tag draws every object with _shader, so geometry shows as
                // flat colour over the transparent clear colour.
                _cam.RenderWithShader(_shader, "");
                // The camera is unbound from the texture again so it does not keep rendering into
                // it.
                _cam.targetTexture = null;

                // Center is left alone until the pixels land, so UVs keep matching the image that
                // is actually shown.
                v.PendingCenter = pos;
                v.Renders++;

                if (SystemInfo.supportsAsyncGPUReadback)
                {
                    v.Pending = true;
                    if (v.OnRead == null)
                    {
                        v.OnRead = r => Arrived(v, r);
                    }
                    // A read issued before the view was last dropped is ignored, so it cannot
                    // touch the state of a later request.
                    int gen = v.Generation;
                    AsyncGPUReadback.Request(v.Rt, 0, TextureFormat.RGBA32, r =>
                    {
                        if (gen == v.Generation)
                        {
                            v.OnRead(r);
                        }
                    });
                    v.Note = "async";
                }
                else
                {
                    // The synchronous path copies the texture through ReadPixels, restoring the
                    // previous active target afterwards.
                    if (v.ReadTex == null)
                    {
                        v.ReadTex = new Texture2D(v.Size, v.Size, TextureFormat.RGBA32, false, false)
                        {
                            name = "ValheimMMO_InteriorRead"
                        };
                    }
                    RenderTexture was = RenderTexture.active;
                    RenderTexture.active = v.Rt;
                    v.ReadTex.ReadPixels(new Rect(0f, 0f, v.Size, v.Size), 0, 0, false);
                    RenderTexture.active = was;
                    Style(v, v.ReadTex.GetPixelData<Color32>(0));
                    v.Note = "sync";
                }
            }
            catch (Exception e)
            {
                // Exceptions become a failed view showing the plate, instead of propagating out of
                // LateTick.
                Fail(v, e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Pending is cleared first so that Update can retry after any outcome. Without a texture
        /// to write into, for example after a drop, the data is discarded.
        /// </summary>
        private static void Arrived(View v, AsyncGPUReadbackRequest r)
        {
            v.Pending = false;
            if (v.Rt == null || v.Tex == null)
            {
                return;
            }
            if (r.hasError)
            {
                Fail(v, "read-back failed");
                return;
            }
            try
            {
                Style(v, r.GetData<Color32>(0));
            }
            catch (Exception e)
            {
                Fail(v, e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// The warning is logged once per failure streak, because Failed is cleared by a successful
        /// Style or by ReleaseAll. Clearing Ready makes consumers show the plate.
        /// </summary>
        private static void Fail(View v, string why)
        {
            if (!v.Failed)
            {
                Plugin.Log.LogWarning("InteriorMap: " + why + "; the map shows a plate in here");
            }
            v.Failed = true;
            v.Ready = false;
            v.Note = why;
        }

        /// <summary>
        /// Runs three passes over the pixels: coverage, horizontal spread, then colouring with a
        /// vertical spread. It needs at least Size² source pixels.
        /// </summary>
        private static void Style(View v, NativeArray<Color32> src)
        {
            int s = v.Size;
            int n = s * s;
            if (src.Length < n)
            {
                Fail(v, "short read-back");
                return;
            }

            byte[] cov = v.Cov;
            byte[] near = v.Near;
            int floors = 0;
            for (int row = 0; row < s; row++)
            {
                // With FlipRows set, the bottom source row becomes output row 0.
                int fromRow = FlipRows ? s - 1 - row : row;
                int fromBase = fromRow * s;
                int to = row * s;
                for (int x = 0; x < s; x++)
                {
                    Color32 p = src[fromBase + x];
                    // A pixel counts as floor if alpha exceeds 8 or r + g + b exceeds 12. For
                    // example, (0,0,0,0) is empty and (5,5,5,0) is floor.
                    byte on = (p.a > 8 || p.r + p.g + p.b > 12) ? (byte)1 : (byte)0;
                    cov[to + x] = on;
                    floors += on;
                }
            }

            // Near[i] is 1 if any covered pixel lies within band columns on the same row, with the
            // range clamped at the image sides.
            int band = WallPixels;
            for (int y = 0; y < s; y++)
            {
                int row = y * s;
                for (int x = 0; x < s; x++)
                {
                    byte hit = 0;
                    int x0 = x - band < 0 ? 0 : x - band;
                    int x1 = x + band >= s ? s - 1 : x + band;
                    for (int dx = x0; dx <= x1 && hit == 0; dx++)
                    {
                        hit = cov[row + dx];
                    }
                    near[row + x] = hit;
                }
            }

            Color32[] px = v.Px;
            for (int y = 0; y < s; y++)
            {
                int y0 = y - band < 0 ? 0 : y - band;
                int y1 = y + band >= s ? s - 1 : y + band;
                for (int x = 0; x < s; x++)
                {
                    int i = y * s + x;
                    // Clearing the outer ring keeps the neighbour lookups below inside the array.
                    // With Clamp wrapping, it also makes UVs outside 0 to 1 sample transparent
                    // pixels.
                    if (x == 0 || y == 0 || x == s - 1 || y == s - 1)
                    {
                        px[i] = Clear;
                        continue;
                    }
                    if (cov[i] != 0)
                    {
                        bool edge = cov[i - 1] == 0 || cov[i + 1] == 0
                            || cov[i - s] == 0 || cov[i + s] == 0;
                        px[i] = edge ? FloorEdge : FloorColor;
                        continue;
                    }
                    // OR-ing Near over the rows y-2 to y+2 completes the 5x5 box. A floor pixel at
                    // (10,10) makes (12,8) a wall but not (13,10).
                    byte wall = 0;
                    for (int dy = y0; dy <= y1 && wall == 0; dy++)
                    {
                        wall = near[dy * s + x];
                    }
                    px[i] = wall != 0 ? WallColor : Clear;
                }
            }

            // The image is uploaded first, then Center takes the position it was captured from.
            v.Tex.SetPixels32(px);
            v.Tex.Apply(false, false);
            v.Center = v.PendingCenter;
            v.Floors = floors;
            // An empty capture is not Ready; ShowPlate then shows the plate, because Renders > 0
            // and nothing is pending.
            v.Ready = floors > 0;
            v.Failed = false;
            if (floors == 0)
            {
                v.Note = "nothing drawn";
            }
        }

        /// <summary>
        /// Creates the textures lazily and recreates the RenderTexture's GPU side if it has been
        /// lost. The 16-bit depth buffer lets nearer geometry hide what lies beneath.
        /// </summary>
        private static void Ensure(View v)
        {
            if (v.Rt == null)
            {
                v.Rt = new RenderTexture(v.Size, v.Size, 16, RenderTextureFormat.ARGB32)
                {
                    name = "ValheimMMO_InteriorRt",
                    antiAliasing = 1,
                    useMipMap = false
                };
                v.Rt.Create();
            }
            else if (!v.Rt.IsCreated())
            {
                v.Rt.Create();
            }

            if (v.Tex == null)
            {
                v.Tex = new Texture2D(v.Size, v.Size, TextureFormat.RGBA32, false, false)
                {
                    name = "ValheimMMO_InteriorMap",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                // A fresh texture holds no image yet.
                v.Ready = false;
            }

            int n = v.Size * v.Size;
            // The work arrays are allocated together whenever they are missing or the wrong size.
            if (v.Px == null || v.Px.Length != n)
            {
                v.Px = new Color32[n];
                v.Cov = new byte[n];
                v.Near = new byte[n];
            }
        }

        /// <summary>
        /// The first supported shader from the list wins. _shaderLooked stops repeated Shader.Find
        /// calls after a miss.
        /// </summary>
        private static bool EnsureShader()
        {
            if (_shader != null)
            {
                return true;
            }
            if (_shaderLooked)
            {
                return false;
            }
            _shaderLooked = true;

            string[] names = { "Unlit/Color", "Hidden/Internal-Colored" };
            foreach (string n in names)
            {
                Shader s = Shader.Find(n);
                if (s != null && s.isSupported)
                {
                    _shader = s;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The camera is disabled so it renders only on explicit calls. It survives scene loads and
        /// clears to transparent black, so empty areas read as uncovered in Style.
        /// </summary>
        private static void MakeCamera()
        {
            GameObject go = new GameObject("ValheimMMO_InteriorMapCamera");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _cam = go.AddComponent<Camera>();
            _cam.enabled = false;
            _cam.orthographic = true;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _cam.allowHDR = false;
            _cam.allowMSAA = false;
            _cam.useOcclusionCulling = false;
            _cam.renderingPath = RenderingPath.Forward;
            _cam.depthTextureMode = DepthTextureMode.None;
            _cam.aspect = 1f;
        }

        /// <summary>
        /// Does nothing if the view has no textures. Bumping Generation makes in-flight reads
        /// ignore their results, and resetting At lets the next request render at once. Failed is
        /// kept.
        /// </summary>
        private static void Drop(View v)
        {
            if (v.Rt == null && v.Tex == null)
            {
                return;
            }
            v.Generation++;
            if (v.Rt != null)
            {
                v.Rt.Release();
                UnityEngine.Object.Destroy(v.Rt);
                v.Rt = null;
            }
            if (v.Tex != null)
            {
                UnityEngine.Object.Destroy(v.Tex);
                v.Tex = null;
            }
            if (v.ReadTex != null)
            {
                UnityEngine.Object.Destroy(v.ReadTex);
                v.ReadTex = null;
            }
            v.Ready = v.Pending = false;
            v.At = -100f;
        }

        /// <summary>
        /// Clears Failed so that a failure on the next entry is logged again.
        /// </summary>
        private static void ReleaseAll()
        {
            Drop(Small);
            Drop(Big);
            Small.Failed = Big.Failed = false;
            if (_cam != null)
            {
                UnityEngine.Object.Destroy(_cam.gameObject);
                _cam = null;
            }
            Name = "";
        }

        /// <summary>
        /// Example: Big view, 110 m shown, player 10 m east of Center. Then f = 0.573, u = 0.552,
        /// and the rect starts at 0.266 with width 0.573, which keeps the player at its middle.
        /// </summary>
        public static Rect UvFor(View v, Vector3 pos, float metres)
        {
            float f = metres / v.Span;
            float u = 0.5f + (pos.x - v.Center.x) / v.Span;
            float w = 0.5f + (pos.z - v.Center.z) / v.Span;
            return new Rect(u - f * 0.5f, w - f * 0.5f, f, f);
        }

        /// <summary>
        /// Before the first render, or while the first read is pending, neither the plate nor the
        /// image is shown.
        /// </summary>
        public static bool ShowPlate(View v)
        {
            return !v.Ready && (v.Failed || (v.Renders > 0 && !v.Pending));
        }

        /// <summary>
        /// Sources are checked in order and the first match wins: arena, raid, dungeon, the nearest
        /// named Dungeons pin within 80 m, then a game location. On failure or no match the result
        /// is "Underground".
        /// </summary>
        public static string NameAt(Vector3 pos)
        {
            try
            {
                if (Battlegrounds.BgClient.InArena && Battlegrounds.BgClient.MapDef != null)
                {
                    return Battlegrounds.BgClient.MapDef.name;
                }
                if (Raids.RaidDefs.Find(pos, out Raids.RaidDef raid, out int _) && raid != null)
                {
                    return raid.name;
                }
                if (Dungeons.DungeonBuiltClient.Find(pos, out Dungeons.DungeonDef dungeon, out int __)
                    && dungeon != null)
                {
                    return dungeon.name;
                }

                Minimap mm = Minimap.instance;
                List<Minimap.PinData> pins = mm != null ? MapFilter.Pins(mm) : null;
                if (pins != null)
                {
                    Minimap.PinData best = null;
                    float bestD = 80f;
                    for (int i = 0; i < pins.Count; i++)
                    {
                        Minimap.PinData p = pins[i];
                        if (string.IsNullOrEmpty(p.m_name) || MapFilter.Classify(p) != MapCat.Dungeons)
                        {
                            continue;
                        }
                        float d = Utils.DistanceXZ(p.m_pos, pos);
                        if (d < bestD)
                        {
                            best = p;
                            bestD = d;
                        }
                    }
                    if (best != null)
                    {
                        return best.m_name;
                    }
                }

                Location loc = Location.GetLocation(pos, true);
                if (loc != null)
                {
                    return VanillaName(Utils.GetPrefabName(loc.gameObject));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("InteriorMap: name: " + e.Message);
            }
            return "Underground";
        }

        /// <summary>
        /// Prefixes are tested before the generic "Cave" substring. For example, "TrollCave02"
        /// gives "Troll Cave", while any other name containing "Cave" gives "Cave".
        /// </summary>
        public static string VanillaName(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return "Underground";
            }
            if (prefab.StartsWith("SunkenCrypt", StringComparison.OrdinalIgnoreCase))
            {
                return "Sunken Crypt";
            }
            if (prefab.StartsWith("Crypt", StringComparison.OrdinalIgnoreCase))
            {
                return "Burial Chambers";
            }
            if (prefab.StartsWith("TrollCave", StringComparison.OrdinalIgnoreCase))
            {
                return "Troll Cave";
            }
            if (prefab.StartsWith("MountainCave", StringComparison.OrdinalIgnoreCase))
            {
                return "Frost Cave";
            }
            if (prefab.IndexOf("DvergrTown", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Infested Mine";
            }
            if (prefab.IndexOf("Morgen", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Morgen Hole";
            }
            if (prefab.IndexOf("Cave", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Cave";
            }
            return "Underground";
        }

        /// <summary>
        /// A diagnostic snapshot. Outside reports IsInterior regardless of Force.
        /// </summary>
        public static object State()
        {
            Player me = Player.m_localPlayer;
            return new
            {
                On,
                Inside,
                Up = Force,
                Outside = IsInterior(me),
                Name,
                CameraMade = _cam != null,
                Shader = _shader != null ? _shader.name : null,
                LayerNames,
                _mask,
                FlipRows,
                Depth = new { Above, Below },
                Small = Of(Small),
                Big = Of(Big),
                RoundShown = RoundMinimap.InteriorShown,
                BigShown = InteriorBigMap.Showing
            };
        }

        /// <summary>
        /// The centre is rounded to 0.1 m.
        /// </summary>
        private static object Of(View v)
        {
            return new
            {
                v.Size,
                v.Span,
                v.Ready,
                v.Pending,
                v.Failed,
                Plate = ShowPlate(v),
                v.Note,
                v.Renders,
                v.Floors,
                HasRt = v.Rt != null,
                HasTex = v.Tex != null,
                C = new double[]
                {
                    Math.Round(v.Center.x, 1), Math.Round(v.Center.y, 1), Math.Round(v.Center.z, 1)
                }
            };
        }
    }

    /// <summary>
    /// A full-screen overlay that draws the Big view over the open big map while the player is
    /// inside.
    /// </summary>
    public static class InteriorBigMap
    {
        private static RectTransform _root;
        private static RectTransform _frame;
        private static RectTransform _pins;
        private static RectTransform _plateRt;
        private static RawImage _img;
        private static Image _me;
        private static Text _title;
        private static Text _hint;
        private static Text _plate;
        private static string _titleShown;

        private static readonly List<Image> Icons = new List<Image>();

        public static bool Showing { get; private set; }

        /// <summary>
        /// Metres shown across the panel. The value persists between openings and is clamped to 30
        /// to 184.
        /// </summary>
        private static float _metres = 110f;

        /// <summary>
        /// When closed, the panel hides without setting WantBig, so the next LateTick drops the Big
        /// view. The UI is built on first open.
        /// </summary>
        public static void Tick()
        {
            Minimap mm = Minimap.instance;
            Player me = Player.m_localPlayer;
            bool open = mm != null && me != null && InteriorMap.Inside && MapBig.IsOpen
                && UiKit.Canvas != null && !Hud.IsUserHidden();

            if (!open)
            {
                if (_root != null && _root.gameObject.activeSelf)
                {
                    _root.gameObject.SetActive(false);
                }
                Showing = false;
                return;
            }

            InteriorMap.WantBig = true;
            if (_root == null)
            {
                Build();
            }
            if (!_root.gameObject.activeSelf)
            {
                _root.gameObject.SetActive(true);
            }
            Showing = true;
            Draw(mm, me);
        }

        /// <summary>
        /// Children are added back to front, so pins draw over the image, the marker over the pins,
        /// and the plate over everything. The backdrop takes raycasts, which blocks clicks on UI
        /// beneath it.
        /// </summary>
        private static void Build()
        {
            Icons.Clear();

            _root = UiKit.Rect("ValheimMMO_InteriorBigMap", UiKit.Canvas, new Vector2(0.5f, 0.5f),
                Vector2.zero, Vector2.zero);
            _root.anchorMin = Vector2.zero;
            _root.anchorMax = Vector2.one;
            _root.offsetMin = Vector2.zero;
            _root.offsetMax = Vector2.zero;

            Image shade = UiKit.Img(UiKit.Stretch("Backdrop", _root), null, Theme.BackdropDeep);
            shade.raycastTarget = true;

            _frame = UiKit.Rect("Frame", _root, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(600f, 600f));
            UiKit.Plate(_frame, 0.96f, true);

            RectTransform cell = UiKit.Stretch("Layout", _frame, 10f);
            UiKit.Img(UiKit.Stretch("Back", cell), null,
                new Color(Theme.Ink.r, Theme.Ink.g, Theme.Ink.b, 1f));

            _img = UiKit.Stretch("Image", cell, 0f).gameObject.AddComponent<RawImage>();
            _img.raycastTarget = false;

            // A 1x1 anchor at the cell centre, so pin anchoredPositions are offsets from the
            // player in pixels.
            _pins = UiKit.Rect("Pins", cell, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1f, 1f));

            _me = UiKit.Img(UiKit.Rect("Me", cell, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(22f, 25f)), MapIcons.Me(), Color.white);

            RectTransform title = UiKit.Rect("Title", _frame, new Vector2(0.5f, 1f),
                new Vector2(0f, 6f), new Vector2(320f, 34f), new Vector2(0.5f, 0f));
            UiKit.Plate(title, 0.95f, false);
            _title = UiKit.Fill(title, "", TextStyle.Header, Theme.GoldBright, TextAnchor.MiddleCenter,
                10f, 0f, 10f, 0f);
            _title.resizeTextForBestFit = true;
            _title.resizeTextMinSize = 10;
            // The maximum is the style's own size, so best-fit only shrinks long names.
            _title.resizeTextMaxSize = _title.fontSize;

            _hint = UiKit.Fill(UiKit.Rect("Hint", _frame, new Vector2(0.5f, 0f), new Vector2(0f, -6f),
                    new Vector2(520f, 24f), new Vector2(0.5f, 1f)),
                "The floor you are on  ·  mouse wheel zooms", TextStyle.Small, Theme.TextDim,
                TextAnchor.MiddleCenter, 0f, 0f, 0f, 0f);

            _plateRt = UiKit.Rect("NoMap", cell, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(300f, 48f));
            UiKit.Plate(_plateRt, 0.92f, false);
            _plate = UiKit.Fill(_plateRt, "No map in here", TextStyle.BodyBold, Theme.TextDim,
                TextAnchor.MiddleCenter, 8f, 0f, 8f, 0f);

            // Built inactive; Tick switches it on.
            _root.gameObject.SetActive(false);
        }

        private static void Draw(Minimap mm, Player me)
        {
            Rect size = _root.rect;
            // The frame is 78% of the shorter screen side, at least 200 px. On 1920x1080 that is
            // 842.4 px.
            float f = Mathf.Max(200f, Mathf.Min(size.width, size.height) * 0.78f);
            if (Mathf.Abs(_frame.sizeDelta.x - f) > 0.5f)
            {
                _frame.sizeDelta = new Vector2(f, f);
            }

            string title = string.IsNullOrEmpty(InteriorMap.Name) ? "Underground" : InteriorMap.Name;
            if (title != _titleShown)
            {
                _titleShown = title;
                _title.text = title;
            }

            if (Cursor.visible)
            {
                // Zoom only works while the cursor is visible. Scrolling up scales the range by
                // 0.8 and scrolling down by 1.25, capped at 8 m under the captured span.
                float scroll = ZInput.GetMouseScrollWheel();
                if (Mathf.Abs(scroll) > 0.001f)
                {
                    _metres = Mathf.Clamp(_metres * (scroll > 0f ? 0.8f : 1.25f), 30f,
                        InteriorMap.BigSpan - 8f);
                }
            }

            InteriorMap.View v = InteriorMap.Big;
            bool plate = InteriorMap.ShowPlate(v);
            bool showTex = v.Ready && v.Tex != null;
            if (_plateRt.gameObject.activeSelf != plate)
            {
                _plateRt.gameObject.SetActive(plate);
            }
            if (_img.enabled != showTex)
            {
                _img.enabled = showTex;
            }

            Vector3 pos = me.transform.position;
            if (showTex)
            {
                if (_img.texture != v.Tex)
                {
                    _img.texture = v.Tex;
                }
                Rect uv = InteriorMap.UvFor(v, pos, _metres);
                if (_img.uvRect != uv)
                {
                    _img.uvRect = uv;
                }
            }

            // per is pixels per metre. With f = 842.4 and 110 m shown, that is 822.4 / 110 ≈ 7.48.
            float canvas = f - 20f;
            float half = canvas * 0.5f;
            float per = canvas / _metres;
            // The marker turns by the negative camera yaw, so it points the way the camera faces
            // on a map with +Z at the top.
            float yaw = Utils.GetMainCamera() != null ? Utils.GetMainCamera().transform.eulerAngles.y : 0f;
            Quaternion rot = Quaternion.Euler(0f, 0f, -yaw);
            if (_me.rectTransform.localRotation != rot)
            {
                _me.rectTransform.localRotation = rot;
            }

            int used = 0;
            float icon = Mathf.Clamp(f * 0.035f, 16f, 30f);

            List<Minimap.PinData> pins = MapFilter.Pins(mm);
            if (pins != null)
            {
                for (int i = 0; i < pins.Count; i++)
                {
                    Minimap.PinData p = pins[i];
                    // Pins without an icon and area pins with a world size are skipped.
                    if (p.m_icon == null || p.m_worldSize > 0f)
                    {
                        continue;
                    }
                    if (!MapFilter.Visible(mm, p))
                    {
                        continue;
                    }

                    float dx = (p.m_pos.x - pos.x) * per;
                    float dz = (p.m_pos.z - pos.z) * per;
                    // Pins whose icon would cross the panel edge are skipped.
                    if (Mathf.Abs(dx) > half - icon * 0.5f || Mathf.Abs(dz) > half - icon * 0.5f)
                    {
                        continue;
                    }

                    // Pooled icons are reused; entries destroyed by Unity compare equal to null
                    // and are rebuilt in place.
                    while (Icons.Count <= used || Icons[used] == null)
                    {
                        Image made = UiKit.Img(UiKit.Rect("Pin", _pins, new Vector2(0.5f, 0.5f),
                            Vector2.zero, new Vector2(10f, 10f)), null, Color.white);
                        if (Icons.Count <= used)
                        {
                            Icons.Add(made);
                        }
                        else
                        {
                            Icons[used] = made;
                        }
                    }

                    Image im = Icons[used++];
                    if (!im.gameObject.activeSelf)
                    {
                        im.gameObject.SetActive(true);
                    }
                    if (im.sprite != p.m_icon)
                    {
                        im.sprite = p.m_icon;
                    }
                    Vector2 at = new Vector2(dx, dz);
                    if (im.rectTransform.anchoredPosition != at)
                    {
                        im.rectTransform.anchoredPosition = at;
                    }
                    Vector2 siz = new Vector2(icon, icon);
                    if (im.rectTransform.sizeDelta != siz)
                    {
                        im.rectTransform.sizeDelta = siz;
                    }
                }
            }

            // Pool entries left over from earlier frames are hidden rather than destroyed.
            for (int i = used; i < Icons.Count; i++)
            {
                if (Icons[i] != null && Icons[i].gameObject.activeSelf)
                {
                    Icons[i].gameObject.SetActive(false);
                }
            }
        }
    }
}
