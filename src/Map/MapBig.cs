/*
 * Draws and runs the custom chrome over Valheim's large map, and handles the pointer readout,
 * waypoint clicks and pings while the map is open. Tick is the single entry point: it hides
 * everything once when the map closes and rebuilds the pieces when they are lost. Otherwise it
 * hides the game's own corner plates and counts pins on a quarter-second tick, lays the boxes out
 * through the shared MapLayout, and refreshes lit states and counts every frame. ScreenWorld,
 * WorldScreen and MetresPerPixel convert between screen and world through the large map image's
 * rect and uvRect, and the readout, the clicks, the coordinate chips and the scale bar build on
 * them. Many static fields hold the last value written, so Unity objects are only touched when
 * something changed, and Build resets those caches so a rebuilt chrome is written fresh. Ours
 * keeps the boxes of the last layout, so PointerOverOurs can tell a click on the chrome from a
 * click on the map.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimMMO.Professions;
using ValheimMMO.UI;

namespace ValheimMMO.Map
{
    // the big map. We paint our chrome on the kit's canvas, lay every one of our boxes out
    // again on a slow tick and keep it off anything else there is (chat, the status effects,
    // the key hints, the other HUD panels). Valheim's own corner controls are hidden while
    // our layout is on, and the controls they offered are given back in our own panels.
    public static class MapBig
    {
        // bigger than the pin, so the whole figure isnt just the tip
        public const float PinReach = 20f;

        /// <summary>
        /// Seconds between rebuilds of the pointer readout text and of the coordinate and cursor
        /// chips, measured on unscaled time so a paused game still updates them.
        /// </summary>
        private const float ReadoutEvery = 0.1f;
        /// <summary>
        /// Seconds between pin counts, layout passes and obstacle scans; RequestLayout and the
        /// toggles zero the layout timer to get a pass on the next Tick instead.
        /// </summary>
        private const float LayoutEvery = 0.25f;

        /// <summary>
        /// True only when the large map mode is set, its root is active in the hierarchy and a
        /// local player exists; Tick, PointerOverOurs and State all gate on it.
        /// </summary>
        public static bool IsOpen
        {
            get
            {
                Minimap mm = Minimap.instance;
                return mm != null && mm.m_mode == Minimap.MapMode.Large && mm.m_largeRoot != null
                    && mm.m_largeRoot.activeInHierarchy && Player.m_localPlayer != null;
            }
        }

        // the layout runs on its own tick: this asks for it on the next frame
        public static void RequestLayout() => _nextLayout = 0f;

        /// <summary>
        /// The canvas scale, used to turn screen pixels into canvas units: a box 300 px wide at K =
        /// 1.5 gets a sizeDelta of 200. It is floored at 0.05 so divisions by it stay finite, and
        /// is 1 while no canvas exists.
        /// </summary>
        public static float K
            => UiKit.Canvas != null ? Mathf.Max(0.05f, UiKit.Canvas.lossyScale.x) : 1f;

        /// <summary>
        /// Pins from the last count that are hidden by their category filter or, for the Pins and
        /// Shared categories, by their kind filter; the hidden chip and CountState report it.
        /// </summary>
        public static int HiddenNow;

        /// <summary>
        /// Whether the previous Tick saw the map open. The false-to-true edge resets the timers,
        /// the keys panel size and the sliders, and the true-to-false edge hides the chrome and
        /// closes the pin UI once.
        /// </summary>
        private static bool _wasOpen;
        /// <summary>
        /// Next unscaled time at which a layout pass is due; zero makes it due on the next Tick.
        /// </summary>
        private static float _nextLayout;
        /// <summary>
        /// Next unscaled time at which the readout text is rebuilt; between rebuilds the last text
        /// keeps following the pointer.
        /// </summary>
        private static float _nextReadout;
        /// <summary>
        /// Next unscaled time at which InfoChips rebuilds the coordinate and cursor lines.
        /// </summary>
        private static float _nextInfo;
        /// <summary>
        /// The floating text that follows the pointer; Tick makes it again whenever it or its Root
        /// is gone.
        /// </summary>
        private static MapUi.Floating _readout;

        // where the pointer is, in world ground coordinates. False off the map image
        public static bool PointerWorld(Minimap mm, out Vector3 world, out float metresPerPixel)
            => ScreenWorld(mm, ZInput.pointerPosition, out world, out metresPerPixel);

        /// <summary>
        /// Maps the screen point into the image's local space, with a null camera, then normalises
        /// it to 0..1 across the image rect. It then moves through the uvRect, the part of the
        /// texture being shown, before MapMath.MapToWorld. Example: a rect with xMin -500 and width
        /// 1000 puts local x 0 at px 0.5, and a uvRect with xMin 0.25 and width 0.5 turns that into
        /// texture u 0.5, the middle of the whole map.
        /// </summary>
        public static bool ScreenWorld(Minimap mm, Vector2 screen, out Vector3 world, out float metresPerPixel)
        {
            // The outs are set first, so every false return leaves a zero world position and zero
            // metres per pixel.
            world = Vector3.zero;
            metresPerPixel = 0f;
            RawImage tex = mm != null ? mm.m_mapImageLarge : null;
            if (tex == null) return false;
            RectTransform rt = tex.rectTransform;
            // A false here means the point could not be projected onto the image's plane at all.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screen, null, out Vector2 local))
                return false; // off the image
            Rect r = rt.rect;
            // A collapsed rect would divide by zero in the normalisation below.
            if (r.width < 1f || r.height < 1f) return false;
            float px = (local.x - r.xMin) / r.width;
            float py = (local.y - r.yMin) / r.height;
            // The projection succeeds for points anywhere on the plane, so this bounds check is
            // what rejects points beside the image.
            if (px < 0f || px > 1f || py < 0f || py > 1f) return false;
            // The uvRect changes with zoom and pan, so the same screen point lands on different
            // texture fractions as the view moves.
            Rect uv = tex.uvRect;
            world = MapMath.MapToWorld(uv.xMin + px * uv.width, uv.yMin + py * uv.height,
                mm.m_textureSize, mm.m_pixelSize);
            // Sent along so callers can turn pixel reaches into metres, as with PinReach and the
            // waypoint radius.
            metresPerPixel = MetresPerPixel(mm);
            return true;
        }

        // the inverse of ScreenWorld: where a world position lands on screen, false off
        // the part of the map being shown (panned, or cut off the texture)
        public static bool WorldScreen(Minimap mm, Vector3 world, out Vector2 screen)
        {
            screen = Vector2.zero;
            RawImage tex = mm != null ? mm.m_mapImageLarge : null;
            if (tex == null) return false;
            // Runs ScreenWorld backwards: world to texture fraction, then through the uvRect to a
            // 0..1 fraction of the image, then to the image's local space.
            MapMath.WorldToMap(world, mm.m_textureSize, mm.m_pixelSize, out float mx, out float my);
            Rect uv = tex.uvRect;
            Rect r = tex.rectTransform.rect;
            // A point outside the shown window gives a fraction outside 0..1: with uv xMin 0.25
            // and width 0.5, texture u 0.1 gives px -0.3 and returns false.
            float px = (mx - uv.xMin) / uv.width;
            float py = (my - uv.yMin) / uv.height;
            if (px < 0f || px > 1f || py < 0f || py > 1f) return false;
            var local = new Vector3(r.xMin + px * r.width, r.yMin + py * r.height, 0f);
            // TransformPoint gives the point's world position on the canvas, which ScreenWorld
            // treats as screen pixels by passing a null camera.
            screen = tex.rectTransform.TransformPoint(local);
            return true;
        }

        /// <summary>
        /// The visible stretch of texture in world metres, uvRect width times textureSize times
        /// pixelSize, divided by the image's width in screen pixels. Example: uv width 0.5,
        /// textureSize 2048 and pixelSize 12 give 12288 m; over 1024 screen pixels that is 12 m per
        /// pixel. It reads mm and its image without a null check, so callers must have both.
        /// </summary>
        public static float MetresPerPixel(Minimap mm)
        {
            RawImage tex = mm.m_mapImageLarge;
            RectTransform rt = tex.rectTransform;
            // Rect width times the lossy scale gives screen pixels; the scale is floored, and the
            // division below uses at least 1, so a collapsed image cannot divide by zero.
            float dots = rt.rect.width * Mathf.Max(0.0001f, rt.lossyScale.x);
            return tex.uvRect.width * mm.m_textureSize * mm.m_pixelSize / Mathf.Max(1f, dots);
        }

        // the map's plate on screen, clipped to the screen
        public static UiFit.Box MapBox(Minimap mm)
        {
            // Without a map image the default box comes back, and Place stops at once when the box
            // is empty.
            if (mm == null || mm.m_mapImageLarge == null) return default;
            // The image's box as drawn is cut to the screen, so a map partly off screen still
            // gives the part a player can see.
            UiFit.Box b = UiFit.Seen(mm.m_mapImageLarge);
            return b.Clip(new UiFit.Box { X0 = 0f, Y0 = 0f, X1 = Screen.width, Y1 = Screen.height });
        }

        /// <summary>
        /// Bound once to Minimap's non-public IsExplored through Harmony's AccessTools, so later
        /// calls skip reflection.
        /// </summary>
        private static Func<Minimap, Vector3, bool> _explored;
        public static bool Explored(Minimap mm, Vector3 world)
        {
            if (_explored == null)
            {
                MethodInfo m = AccessTools.Method(typeof(Minimap), "IsExplored");
                // Without the method every position counts as explored, and because the field
                // stays null the lookup is tried again on the next call.
                if (m == null) return true;
                // An open instance delegate: its first parameter is the Minimap the method runs
                // on.
                _explored = (Func<Minimap, Vector3, bool>)Delegate.CreateDelegate(typeof(Func<Minimap, Vector3, bool>), m);
            }
            return _explored(mm, world);
        }

        // the chrome's real plates this frame (title, cursor, coords, every chip as drawn,
        // the tool bar, the keys, the scale, the options, the pin list)
        private static readonly List<UiFit.Box> Ours = new List<UiFit.Box>();

        /// <summary>
        /// Bounds are inclusive, and an empty box never contains a point.
        /// </summary>
        private static bool Over(UiFit.Box b, Vector3 p)
            => !b.Empty && p.x >= b.X0 && p.x <= b.X1 && p.y >= b.Y0 && p.y <= b.Y1;

        /// <summary>
        /// The pin UI is asked first and counts even with our layout off. The layout boxes in Ours
        /// only count while the root is active, since they describe the last layout pass.
        /// </summary>
        public static bool PointerOverOurs()
        {
            if (!IsOpen) return false;
            Vector3 sp = ZInput.pointerPosition;
            if (MapPinUi.Over(sp)) return true;
            if (_root == null || !_root.gameObject.activeSelf) return false;
            for (int i = 0; i < Ours.Count; i++)
                if (Over(Ours[i], sp)) return true;
            return false;
        }

        // counts per category and per pin kind, refreshed on the layout tick
        private static readonly int[] Counts = new int[16];
        /// <summary>
        /// Per PinKind counts, indexed by the kind's value; only Pins and Shared pins are counted
        /// here.
        /// </summary>
        private static readonly int[] KindCounts = new int[10];
        /// <summary>
        /// Indexed by MapCat value; slots for categories outside MapPrefs.Filterable stay null.
        /// </summary>
        private static readonly MapUi.Chip[] ChipOf = new MapUi.Chip[16];
        /// <summary>
        /// The first icon seen on a non-overlay pin of each category. Refresh gives it to chips
        /// that have no fixed icon, and it is never cleared.
        /// </summary>
        private static readonly Sprite[] CatIcon = new Sprite[16];

        /// <summary>
        /// _root is an empty rect whose active state stands for the layout being shown. The chips,
        /// toolbar, keys panel, scale and options panel are its siblings on the canvas, not its
        /// children, so ShowRoots switches each one itself.
        /// </summary>
        private static RectTransform _root, _frame, _tool, _hintsRt, _scaleRt, _scaleBar, _panelRt;
        private static MapUi.Chip _title, _cursor, _coords, _hiddenChip;
        private static Text _toolHeader;
        private static Text _hintsText, _scaleText;
        // what was last written, so unchanged values are not written again
        private static int _toolCols = -1;
        /// <summary>
        /// The -1 values never match a real layout, so the first Place always lays the cells out.
        /// </summary>
        private static float _toolCell = -1f;
        /// <summary>
        /// A change of selected colour makes Refresh fetch every cell's sprite again.
        /// </summary>
        private static int _shownKind = -1, _shownColor = -1;
        private static int _day = -1, _minute = -1;
        /// <summary>
        /// int.MinValue makes the first comparison differ from any rounded position, so the
        /// coordinate chip is written on its first refresh.
        /// </summary>
        private static int _meX = int.MinValue, _curX = int.MinValue;
        private static int _meZ, _curZ;
        /// <summary>
        /// Whether the pointer was on the map at the last InfoChips refresh; both the coordinate
        /// and the cursor checks compare against it.
        /// </summary>
        private static bool _curOn;
        /// <summary>
        /// Cast from -1, so the first comparison differs from the zero biome InfoChips stores while
        /// the pointer is off the map or over unexplored ground.
        /// </summary>
        private static Heightmap.Biome _biome = (Heightmap.Biome)(-1);
        /// <summary>
        /// 1 for explored, 0 for unexplored, -2 for off the map, -1 before anything was written.
        /// </summary>
        private static int _explore = -1;
        /// <summary>
        /// The zoom and image width the scale bar was last sized for; -1 forces the first
        /// computation.
        /// </summary>
        private static float _scaleZoom = -1f, _scaleWidth = -1f;

        /// <summary>
        /// Resets every cache so the new objects are written on the next Refresh and Place. It then
        /// makes the root, the title, cursor and coordinate chips, one chip per filterable
        /// category, the hidden-marks chip, the toolbar, keys panel, scale bar and options panel.
        /// Tick calls it when the root, toolbar or panel has been lost.
        /// </summary>
        private static void Build()
        {
            for (int i = 0; i < ChipOf.Length; i++) ChipOf[i] = null;
            // BuildToolbar fills the cells again below; clearing them first drops references to
            // destroyed objects.
            for (int i = 0; i < Cells.Length; i++) Cells[i] = null;
            // Cleared so PointerOverOurs does not test boxes of chrome that no longer exists until
            // the next Place.
            Ours.Clear();
            _toolCols = -1;
            _toolCell = -1f;
            _shownKind = _shownColor = -1;
            _day = _minute = -1;
            _meX = _curX = int.MinValue;
            _biome = (Heightmap.Biome)(-1);
            _explore = -1;
            _scaleZoom = _scaleWidth = -1f;

            _root = UiKit.Rect("ValheimMMO_MapTop", UiKit.Canvas, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);

            // Clicking the title flips MapPrefs.PanelOpen and zeroes the layout timer, so the next
            // Tick lays the change out at once; the tooltip text is built each time it shows.
            _title = MapUi.MakeChip(UiKit.Canvas, "ValheimMMO_MapChipTitle", null, false, "", false, 250f,
                () =>
                {
                    if (MapPrefs.PanelOpen != null) MapPrefs.PanelOpen.Value = !MapPrefs.PanelOpen.Value;
                    _nextLayout = 0f;
                }, null,
                () => "World map\nClick to " + (MapPrefs.FiltersOpen ? "fold the filters away" : "show the filters"));
            _title.Label.color = Theme.GoldBright;
            UiKit.OneLine(_title.Label, 4);

            _cursor = MapUi.MakeChip(UiKit.Canvas, "ValheimMMO_MapChipCursor", null, false, "Under cursor: -", false, 380f);
            UiKit.OneLine(_cursor.Label, 4);

            _coords = MapUi.MakeChip(UiKit.Canvas, "ValheimMMO_MapChipCoords", null, false, "", false, 360f);
            UiKit.OneLine(_coords.Label, 4);

            // The category is declared inside the loop body, so each chip's handlers keep their
            // own category. Left click toggles it, right click shows only it, and the tooltip
            // reads Counts as it shows, so its number is the last count.
            for (int i = 0; i < MapPrefs.Filterable.Length; i++)
            {
                MapCat c = MapPrefs.Filterable[i];
                ChipOf[(int)c] = MapUi.MakeChip(UiKit.Canvas, "ValheimMMO_MapChip" + c, FixedIcon(c), true,
                    MapPrefs.ChipName(c), true, 0f,
                    () => MapPrefs.SetShown(c, !MapPrefs.Shown(c)), () => Solo(c),
                    () => MapPrefs.NameOf(c) + "\n" + (MapPrefs.Shown(c) ? "Shown" : "Hidden")
                        + ": " + Counts[(int)c] + " on the map. Click to " + (MapPrefs.Shown(c) ? "hide" : "show")
                        + ", right-click to show only these");
            }

            // Its click runs ShowAll, which turns on every filterable category and every pin kind,
            // not just the categories.
            _hiddenChip = MapUi.MakeChip(UiKit.Canvas, "ValheimMMO_MapChipHidden", null, false, "Hidden marks", true, 0f,
                ShowAll, null,
                () => "Hidden marks\n" + HiddenNow + " marks are hidden by the filters. Click to show everything again");

            BuildToolbar();
            BuildHints();
            BuildScale();
            BuildPanel();

            // Everything starts inactive; Tick then finds the root's state differs from the layout
            // setting and shows the pieces if the layout is on.
            ShowRoots(false);
        }

        /// <summary>
        /// Yields each chip that exists: title, cursor, coordinates, hidden marks, then the filter
        /// chips in MapCat order. Showing, destroying and recognising chips all go through it.
        /// </summary>
        private static IEnumerable<RectTransform> ChipRts()
        {
            if (_title != null) yield return _title.Rt;
            if (_cursor != null) yield return _cursor.Rt;
            if (_coords != null) yield return _coords.Rt;
            if (_hiddenChip != null) yield return _hiddenChip.Rt;
            for (int i = 0; i < ChipOf.Length; i++)
                if (ChipOf[i] != null) yield return ChipOf[i].Rt;
        }

        /// <summary>
        /// Switches the roots, the chips and the map frame on or off, writing only where the state
        /// differs. The readout and the view cone are handled elsewhere.
        /// </summary>
        private static void ShowRoots(bool on)
        {
            RectTransform[] roots = { _root, _tool, _hintsRt, _scaleRt, _panelRt };
            for (int i = 0; i < roots.Length; i++)
                if (roots[i] != null && roots[i].gameObject.activeSelf != on)
                    roots[i].gameObject.SetActive(on);
            foreach (RectTransform rt in ChipRts())
                if (rt != null && rt.gameObject.activeSelf != on)
                    rt.gameObject.SetActive(on);
            if (_frame != null && _frame.gameObject.activeSelf != on)
                _frame.gameObject.SetActive(on);
        }

        // round the mapped region itself, on top of the mask, so the map reads as drawn,
        // not as the square its texture happens to be
        private static void Frame(Minimap mm, UiFit.Box box)
        {
            // The frame is parented to the map image's parent, so it sits in the same panel as the
            // map and is drawn with it.
            Transform panel = mm.m_mapImageLarge != null ? mm.m_mapImageLarge.transform.parent : null;
            if (panel == null) return;
            // Made once, and made again when the map panel changes, as with a new Minimap.
            if (_frame == null || _frame.parent != panel)
            {
                _frame = UiKit.Rect("ValheimMMO_MapFrame", panel, Vector2.zero, Vector2.zero, new Vector2(100f, 100f), Vector2.zero);
                Image shadow = UiKit.Img(UiKit.Stretch("Ink", _frame, 1f), KitSprites.Outline,
                    new Color(Theme.Ink.r, Theme.Ink.g, Theme.Ink.b, 0.8f));
                Image line = UiKit.Img(UiKit.Stretch("Gold", _frame, 0f), KitSprites.Outline, Theme.Gold);
                // Neither line takes raycasts, so clicks pass through the frame to the map.
                shadow.raycastTarget = line.raycastTarget = false;
            }
            // Kept as the panel's last child, so it draws over the map image and anything else in
            // that panel.
            if (_frame.GetSiblingIndex() != panel.childCount - 1) _frame.SetAsLastSibling();
            // follow the map's on-screen box, and skip the writes while nothing has moved
            float k = Mathf.Max(0.0001f, panel.lossyScale.x);
            var at = new Vector3(box.X0, box.Y0, 0f);
            if ((_frame.position - at).sqrMagnitude > 0.25f) _frame.position = at;
            var size = new Vector2((box.X1 - box.X0) / k, (box.Y1 - box.Y0) / k);
            if ((_frame.sizeDelta - size).sqrMagnitude > 0.01f) _frame.sizeDelta = size;
        }

        // the chrome gives way to the chat window and to the rest of the HUD
        // the chat window, as the biggest obstacle there is
        private static void ChatObstacles(List<UiFit.Box> into)
        {
            into.Clear();
            Chat chat = Chat.instance;
            if (chat == null || chat.m_chatWindow == null) return;
            if (ChatLayout.TryWindow(out Rect win))
            {
                // When ChatLayout gives a window rect, it stands for the whole chat and nothing
                // else is added.
                into.Add(new UiFit.Box { X0 = win.xMin, Y0 = win.yMin, X1 = win.xMax, Y1 = win.yMax });
                return;
            }
            UiFit.Box all = UiFit.ScreenBox(chat.m_chatWindow);
            if (chat.m_output != null && chat.m_output.transform.parent is RectTransform outRt)
                all = all.Union(Visible(outRt, UiFit.ScreenBox(outRt)));
            Transform tabsT = UiKit.Canvas != null ? UiKit.Canvas.Find("ValheimMMO_ChatTabs") : null;
            var tabsRt = tabsT as RectTransform;
            if (tabsRt != null && tabsT.gameObject.activeSelf) all = all.Union(UiFit.ScreenBox(tabsRt));
            else if (!all.Empty) all.Y1 += 30f * K;
            if (!all.Empty) into.Add(all);
        }

        // what a box really shows of itself: clipped by every parent that masks or scrolls it
        private static UiFit.Box Visible(Transform t, UiFit.Box b)
        {
            // Walks up the parents and clips the box by each one that scrolls or masks. It stops
            // early once the box is empty, because nothing can grow it again.
            for (Transform p = t.parent; p != null && !b.Empty; p = p.parent)
            {
                if (!(p is RectTransform pr)) continue;
                bool scroll = p.GetComponent<ScrollRect>() != null || p.GetComponent<RectMask2D>() != null;
                // A parent with a ScrollRect or RectMask2D clips whatever its state; a plain Mask
                // only clips while it is enabled, and a missing Mask counts as none.
                if (!scroll && !(p.GetComponent<Mask>()?.enabled ?? false)) continue;
                b = b.Clip(UiFit.ScreenBox(pr));
            }
            return b;
        }

        // the HUD panels on the canvas, the status effects and the key hints: refreshed on
        // the slow tick, read every frame
        private static float _nextObstacles;

        /// <summary>
        /// Fills the list with every box the layout must keep clear: chat first, then each active
        /// direct child of the canvas that is not ours and not a popup-like panel, the status
        /// effect list and each key hint row. Every box is then clipped to the screen and dropped
        /// if empty or too big.
        /// </summary>
        private static void HudObstacles(List<UiFit.Box> into)
        {
            ChatObstacles(into);
            Transform canvasRoot = UiKit.Canvas;
            var free = new UiFit.Box { X0 = 0f, Y0 = 0f, X1 = Screen.width, Y1 = Screen.height };
            if (canvasRoot != null)
                for (int i = 0; i < canvasRoot.childCount; i++)
                {
                    Transform t = canvasRoot.GetChild(i);
                    // IsOurs keeps our own chrome, the pin UI and the zone navigation from
                    // counting as obstacles to themselves.
                    if (!t.gameObject.activeInHierarchy || IsOurs(t)) continue;
                    string tn = t.name;
                    // Children whose names hold these words are skipped. The chat tabs are skipped
                    // here too, because ChatObstacles already joined them into the chat box.
                    if (tn.Contains("Window") || tn.Contains("Dialog") || tn.Contains("Confirm") || tn.Contains("Tooltip")
                        || tn.Contains("Notices") || tn.Contains("Toast") || tn.Contains("Backdrop") || tn == "ValheimMMO_ChatTabs")
                        continue;
                    UiFit.Box b = UiFit.Drawn(t);
                    UiFit.Box vis = b.Clip(free);
                    // On a 1920×1080 screen of 2,073,600 px², a panel covering more than 1,036,800
                    // px² is skipped, as a full-screen backdrop would be.
                    if (vis.Empty || vis.Area > free.Area * 0.5f) continue;
                    into.Add(vis);
                }
            Hud hud = Hud.instance;
            if (hud != null && hud.m_statusEffectListRoot != null)
            {
                UiFit.Box st = UiFit.Drawn(hud.m_statusEffectListRoot);
                if (!st.Empty) into.Add(st);
            }
            // the key hint rows, each of their own plates rather than the whole strip
            if (KeyHints.instance != null)
                foreach (Transform t in KeyHints.instance.transform)
                    if (t.gameObject.activeInHierarchy)
                    {
                        UiFit.Box b = UiFit.Drawn(t);
                        if (!b.Empty) into.Add(b);
                    }
            // never more than half of the free box, so no obstacle can ever starve the map
            for (int i = into.Count - 1; i >= 0; i--)
            {
                UiFit.Box b = into[i].Clip(free);
                // Boxes with no width or height are dropped as well as empty ones.
                if (b.Empty || b.X1 <= b.X0 || b.Y1 <= b.Y0 || b.Area > free.Area * 0.5f)
                    into.RemoveAt(i);
                else
                    into[i] = b;
            }
        }

        /// <summary>
        /// A linear walk over ChipRts, comparing each chip's rect with the transform.
        /// </summary>
        private static bool IsChip(Transform t)
        {
            foreach (RectTransform rt in ChipRts()) if (rt == t) return true;
            return false;
        }

        /// <summary>
        /// The obstacle scan uses this to skip our pieces, the readout and the pieces owned by the
        /// pin UI and zone navigation.
        /// </summary>
        private static bool IsOurs(Transform t)
            => t == _root || t == _tool || IsChip(t)
                || t == _hintsRt || t == _scaleRt || t == _panelRt
                || (_readout != null && t == _readout.Root)
                || MapPinUi.IsOurs(t) || MapZoneNav.IsOurs(t);

        // the obstacles the last layout was fitted around
        public static int ObstacleCount => Layout.Obstacles.Count;


        // the filters toolbar

        // the fixed icon of a filter chip
        private static Sprite FixedIcon(MapCat c)
        {
            // Categories without a case return null; their chip icon comes later from CatIcon,
            // once Count has seen a pin of that category. Pins and Shared use the generic kind in
            // colours 0 and 9.
            switch (c)
            {
                case MapCat.Pins: return PinKinds.Sprite(PinKind.Generic, 0);
                case MapCat.Shared: return PinKinds.Sprite(PinKind.Generic, 9);
                case MapCat.Bosses: return MapIcons.PinSprite(Minimap.PinType.Boss);
                case MapCat.Deaths: return MapIcons.PinSprite(Minimap.PinType.Death);
                case MapCat.Services: return MapIcons.Service(ServiceKind.Vendor);
                case MapCat.Gathering: return MapIcons.Gather(GatherProfession.Mining);
            }
            return null;
        }

        /// <summary>
        /// Turns every filterable category off except the one given; the pin kind filters are left
        /// as they are.
        /// </summary>
        private static void Solo(MapCat only)
        {
            foreach (MapCat c in MapPrefs.Filterable) MapPrefs.SetShown(c, c == only);
        }

        /// <summary>
        /// Unlike Solo this also turns every pin kind back on, so nothing stays hidden after a
        /// click on the hidden-marks chip.
        /// </summary>
        public static void ShowAll()
        {
            foreach (MapCat c in MapPrefs.Filterable) MapPrefs.SetShown(c, true);
            foreach (PinKind k in PinKinds.All) MapPrefs.SetKindShown(k, true);
        }

        // the toolbar: every pin kind, then the list and one-key add
        private static Text _pinsValue, _namesValue;
        /// <summary>
        /// One cell per PinKind in PinKinds.All order. Refresh reads KindCounts[i] for cell i, and
        /// KindCounts is indexed by the kind's value, so the cell order is taken to match the enum
        /// values.
        /// </summary>
        private static readonly KindCell[] Cells = new KindCell[10];
        /// <summary>
        /// The list and add cells, placed after the ten kind cells as the eleventh and twelfth.
        /// </summary>
        private static KindCell _listCell, _addCell;
        /// <summary>
        /// The two ticks in the options panel; Refresh reads the game's state back into them every
        /// frame.
        /// </summary>
        private static MapUi.Tick _publicTick, _sharedTick;
        private static Slider _pinSlider, _nameSlider;

        /// <summary>
        /// One toolbar square. Shown and CountShown start at values no real state has, so the first
        /// Refresh writes both.
        /// </summary>
        private sealed class KindCell
        {
            public RectTransform Rt;
            public Image Sel;
            public Image Icon;
            public Text Count;
            public Text Label;
            public PinKind Kind;
            public int Shown = -1;
            public int CountShown = int.MinValue;
        }

        /// <summary>
        /// Makes the toolbar with a placeholder size; PlaceCells gives it and its cells their real
        /// size once the layout has chosen columns and cell size.
        /// </summary>
        private static void BuildToolbar()
        {
            _tool = UiKit.Rect("ValheimMMO_MapPinBar", UiKit.Canvas, Vector2.zero, Vector2.zero, new Vector2(52f, 400f), Vector2.zero);
            UiKit.Plate(_tool, 0.92f);
            _toolHeader = UiKit.MakeText(_tool, "PIN", TextStyle.HudName, Theme.GoldBright, TextAnchor.MiddleCenter);
            _toolHeader.fontSize = 16;

            for (int i = 0; i < Cells.Length; i++)
            {
                // Copied into a loop-local, so each cell's handlers keep their own kind.
                PinKind kind = PinKinds.All[i];
                // Left click picks the kind for new pins and passes the choice to the game's own
                // selection. Right click flips whether pins of that kind are shown. The tooltip
                // reads KindCounts as it shows.
                KindCell cell = Cell(kind.ToString(), null, null, () => { MapPrefs.SelectedKind = kind; MapPins.SelectVanilla(Minimap.instance, kind); },
                    () => MapPrefs.SetKindShown(kind, !MapPrefs.KindShown(kind)),
                    () => PinKinds.Name(kind) + "\nClick, then double-click the map to place one. Right-click to "
                        + (MapPrefs.KindShown(kind) ? "hide" : "show") + " your " + PinKinds.Name(kind).ToLowerInvariant()
                        + " pins (" + KindCounts[(int)kind] + ")");
                Cells[i] = cell;
                cell.Kind = kind;
            }

            _listCell = Cell("List", MapIcons.FilterButton(), null, () => MapPinUi.ToggleList(), null,
                () => "Your pins\nThe list of your pins: search, centre the map, waypoint, delete");
            _addCell = Cell("Add", null, "+", () => MapPinUi.OpenNewHere(), null,
                () => "Pin here\nA new pin where you stand");
        }

        // a glyph in a square, lit when it is selected, dimmed when its kind is hidden
        private static KindCell Cell(string name, Sprite icon, string label, Action left, Action right, Func<string> tip)
        {
            // Made at a placeholder 38 units; PlaceCells resizes it.
            var c = new KindCell
            {
                Rt = UiKit.Rect("Cell" + name, _tool, Vector2.zero, Vector2.zero, new Vector2(38f, 38f), Vector2.zero)
            };
            // The face is the cell's click and tooltip target.
            Image face = UiKit.Img(UiKit.Stretch("Face", c.Rt, 2f), KitSprites.Rounded, Theme.RowFill);
            // The highlight starts fully transparent; HoverFx brings it to HoverAlpha while the
            // pointer is over the cell.
            Image hl = UiKit.Img(UiKit.Stretch("Highlight", c.Rt, 2f), KitSprites.Rounded,
                new Color(Theme.GoldBright.r, Theme.GoldBright.g, Theme.GoldBright.b, 0f));
            // The outline marks the selected kind and is shown by Refresh.
            c.Sel = UiKit.Img(UiKit.Stretch("Selected", c.Rt), KitSprites.Outline, Theme.GoldBright);
            c.Sel.enabled = false;
            c.Icon = UiKit.Img(UiKit.Stretch("Icon", c.Rt, 5f), icon, Color.white, false);
            c.Icon.preserveAspect = true;
            // Disabled while there is no sprite, so an empty cell shows no blank square; Refresh
            // turns it on once PinKinds gives a sprite.
            c.Icon.enabled = icon != null;
            if (label != null)
            {
                c.Label = UiKit.Fill(c.Rt, label, TextStyle.HudName, Theme.GoldBright, TextAnchor.MiddleCenter);
                c.Label.horizontalOverflow = HorizontalWrapMode.Overflow;
            }
            // The count text starts blank and Refresh writes it; a zero count stays blank.
            c.Count = UiKit.Fill(c.Rt, "", TextStyle.HudSmall, Theme.Text, TextAnchor.LowerRight, 2f, 2f, 4f, 1f);
            c.Count.fontSize = 13;
            face.raycastTarget = true;
            MapUi.OnClick(face.gameObject, left, right);
            var hover = c.Rt.gameObject.AddComponent<HoverFx>();
            hover.Highlight = hl;
            hover.HoverAlpha = 0.14f;
            ItemTooltip.AttachText(face.gameObject, tip);
            return c;
        }


        // the map keys panel: every key gets its row, and its own toggle folds just the rows
        private const float KeysGap = 28f;
        private const float KeysTitleGap = 6f;
        // the fold toggle's square
        private const float KeysToggle = 24f;

        // what each key does, in the panel's own order
        internal static string[][] KeyRows()
        {
            // the map key, from the game's bindings
            string map = VanillaKeys.KeyText("Map");
            // The game's own default map key is shown when the binding gives no text.
            if (string.IsNullOrEmpty(map)) map = "M"; // the real default, before bindings exist
            // The close key must stay the last row, because ArrangeKeys reads it by position to
            // notice a rebind.
            return new[]
            {
                new[] { "Pin", "2×LMB" },
                new[] { "Cross off", "LMB" },
                new[] { "Edit or remove", "RMB" },
                new[] { "Ping", "MMB" },
                new[] { "Party ping", "Alt+click" },
                new[] { "Guild ping", "Alt+Shift+click" },
                new[] { "Waypoint", "Ctrl+click" },
                new[] { "Close", map }
            };
        }

        // a text that never wraps, anchored on the panel's top left or top right corner
        private static Text KeysText(Text t, TextAnchor anchor)
        {
            // MiddleRight anchors the text on the panel's top right corner and anything else on
            // the top left, with the pivot on the same corner. Overflow in both directions keeps
            // preferredWidth from being cut by the rect, and raycasts are off so the panel does
            // not block map clicks.
            t.alignment = anchor;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            RectTransform rt = t.rectTransform;
            bool right = anchor == TextAnchor.MiddleRight;
            rt.anchorMax = rt.anchorMin = new Vector2(right ? 1f : 0f, 1f);
            rt.pivot = new Vector2(right ? 1f : 0f, 1f);
            return t;
        }

        private static RectTransform _keysToggle;
        private static Text _keysToggleText, _keysTitle;
        private static Text[] _keyNames, _keyKeys;
        private static float _keysW, _keysH;
        private static bool _keysFolded;
        private static string _keysClose;

        /// <summary>
        /// Builds the keys panel in the tooltip style: a title, one name and one key text per row,
        /// and a fold toggle in the top right corner. The toggle plate is the panel's click target;
        /// every other graphic has raycasts turned off.
        /// </summary>
        private static void BuildHints()
        {
            _hintsRt = UiKit.Rect("ValheimMMO_MapKeys", UiKit.Canvas, Vector2.zero, Vector2.zero, new Vector2(260f, 220f), Vector2.zero);
            ItemTooltip.StylePlate(_hintsRt);
            // This runs before any text exists. The texts made afterwards get raycasts off through
            // KeysText, and the toggle plate turns its own back on.
            foreach (Graphic g in _hintsRt.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
            _keysTitle = KeysText(ItemTooltip.MakeTitle(_hintsRt, "Map keys", TextAnchor.UpperLeft), TextAnchor.MiddleLeft);
            // The title doubles as the hints text State reports.
            _hintsText = _keysTitle;
            string[][] rows = KeyRows();
            _keyNames = new Text[rows.Length];
            _keyKeys = new Text[rows.Length];
            for (int i = 0; i < rows.Length; i++)
            {
                _keyNames[i] = KeysText(ItemTooltip.MakeBody(_hintsRt, rows[i][0], null, TextAnchor.UpperLeft), TextAnchor.MiddleLeft);
                _keyKeys[i] = KeysText(ItemTooltip.MakeBody(_hintsRt, "[" + rows[i][1] + "]", Theme.GoldBright, TextAnchor.UpperLeft), TextAnchor.MiddleRight);
            }

            _keysToggle = UiKit.Rect("Fold", _hintsRt, new Vector2(1f, 1f), Vector2.zero, new Vector2(KeysToggle, KeysToggle), new Vector2(1f, 1f));
            Image plate = UiKit.Img(_keysToggle, KitSprites.Rounded, new Color(Theme.WoodDark.r, Theme.WoodDark.g, Theme.WoodDark.b, 0.7f));
            UiKit.Img(UiKit.Stretch("Rim", _keysToggle), KitSprites.Outline, Theme.TabRimIdle, false);
            _keysToggleText = UiKit.Fill(_keysToggle, "–", TextStyle.BodyBold, Theme.GoldBright, TextAnchor.MiddleCenter);
            _keysToggleText.raycastTarget = false;
            plate.raycastTarget = true;
            MapUi.OnClick(plate.gameObject, ToggleKeys);
            var hover = _keysToggle.gameObject.AddComponent<HoverFx>();
            hover.Highlight = UiKit.Img(UiKit.Stretch("Highlight", _keysToggle, 1f), KitSprites.Rounded,
                new Color(Theme.GoldBright.r, Theme.GoldBright.g, Theme.GoldBright.b, 0f), false);
            hover.HoverAlpha = 0.18f;

            // Zeroing the cached size and close key makes the first ArrangeKeys lay everything
            // out.
            _keysFolded = false;
            _keysW = _keysH = 0f;
            _keysClose = null;
        }

        /// <summary>
        /// Only flips the setting and asks for a layout pass; ArrangeKeys folds or unfolds the rows
        /// on that pass.
        /// </summary>
        private static void ToggleKeys()
        {
            if (MapPrefs.KeysOpen != null) MapPrefs.KeysOpen.Value = !MapPrefs.KeysOpen.Value;
            _nextLayout = 0f;
        }

        /// <summary>
        /// Measures the rows, works out the panel size and repositions the texts only when the
        /// size, the fold state or the close key changed. Place calls it before the layout, so the
        /// layout gets the current size. A null KeysOpen setting counts as unfolded.
        /// </summary>
        private static void ArrangeKeys()
        {
            if (_keysTitle == null || _keyNames == null) return;
            bool folded = MapPrefs.KeysOpen != null && !MapPrefs.KeysOpen.Value;
            string[][] rows = KeyRows();
            // the close key is the one that can change with a rebind
            string closeKey = rows[rows.Length - 1][1];
            // True on the first call too, since _keysClose starts null.
            bool keyMoved = closeKey != _keysClose;
            if (keyMoved)
            {
                _keysClose = closeKey;
                for (int i = 0; i < rows.Length; i++) _keyKeys[i].text = "[" + rows[i][1] + "]";
            }

            float pad = 16f, topInset = 27f;
            // With a 16-point font each row is 26 units high.
            float rowH = _keyNames[0].fontSize + 10f;
            float nameW = 0f, keyW = 0f;
            for (int i = 0; i < rows.Length; i++)
            {
                nameW = Mathf.Max(nameW, Mathf.Ceil(_keyNames[i].preferredWidth));
                keyW = Mathf.Max(keyW, Mathf.Ceil(_keyKeys[i].preferredWidth));
            }
            // the title and the toggle share the top line
            float title = Mathf.Ceil(_keysTitle.preferredWidth) + 14f + KeysToggle,
                  inner = folded ? title : Mathf.Max(title, nameW + KeysGap + keyW);
            float w = pad * 2f + inner;
            // Eight rows of 26 give h = 12 + 27 + 6 + 208 + 14 = 267 open, and 12 + 27 + 10 = 49
            // folded.
            float h = 12f + topInset + (folded ? 0f : 6f + rows.Length * rowH) + (folded ? 10f : 14f);
            // Half a unit of tolerance keeps measuring noise from re-placing the texts on every
            // pass.
            if (!keyMoved && Mathf.Abs(w - _keysW) <= 0.5f && Mathf.Abs(h - _keysH) <= 0.5f
                && folded == _keysFolded) return;
            _keysW = w;
            _keysH = h;
            _keysFolded = folded;

            float prog = 12f;
            // The title's width leaves room for the toggle and 8 units of gap.
            KeysPlace(_keysTitle.rectTransform, pad, prog, w - pad * 2f - KeysToggle - 8f, topInset);
            // The toggle is anchored top right, so a negative x of 12 pulls it in from the edge.
            // The y centres the 24-high toggle in the 27-high title line: -(12 + 1.5) = -13.5.
            _keysToggle.anchoredPosition = new Vector2(-pad + 4f, -(prog + (topInset - KeysToggle) / 2f));
            _keysToggleText.text = folded ? "+" : "–";
            prog += topInset + 6f;
            for (int i = 0; i < rows.Length; i++)
            {
                // Folded rows are deactivated but still positioned, so they are in place once the
                // panel opens again.
                _keyNames[i].gameObject.SetActive(!folded);
                _keyKeys[i].gameObject.SetActive(!folded);
                // The names and keys both sit 16 units from their own corner, since KeysPlace
                // mirrors x for right-anchored texts; that right-aligns the key column.
                KeysPlace(_keyNames[i].rectTransform, pad, prog, nameW + 4f, rowH);
                KeysPlace(_keyKeys[i].rectTransform, pad, prog, keyW + 4f, rowH);
                prog += rowH;
            }
        }

        // a text sized exactly where it sits, pinned to either of the panel's top corners
        private static void KeysPlace(RectTransform rt, float x, float y, float w, float h)
        {
            // An anchor past the middle means a right-anchored text, so x is negated to measure
            // from the right edge; y is negated because the anchors are on the top edge.
            rt.anchoredPosition = new Vector2(rt.anchorMin.x > 0.5f ? -x : x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        // the scale bar
        private static readonly float[] Nice = { 5f, 10f, 20f, 50f, 100f, 200f, 500f, 1000f, 2000f, 5000f, 10000f };

        /// <summary>
        /// Makes the scale panel at the same height as the keys gap. Its bar is anchored 6 units
        /// above the bottom centre, with ticks at the bar's two ends. ScaleBar sets the bar's width
        /// and text.
        /// </summary>
        private static void BuildScale()
        {
            _scaleRt = UiKit.Rect("ValheimMMO_MapScale", UiKit.Canvas, Vector2.zero, Vector2.zero, new Vector2(170f, KeysGap), Vector2.zero);
            Image panel = UiKit.Img(_scaleRt, KitSprites.Rounded, new Color(Theme.WoodDark.r, Theme.WoodDark.g, Theme.WoodDark.b, 0.75f));
            panel.raycastTarget = true;
            _scaleBar = UiKit.Rect("Bar", _scaleRt, new Vector2(0.5f, 0f), new Vector2(0f, 6f), new Vector2(100f, 4f), new Vector2(0.5f, 0f));
            UiKit.Img(_scaleBar, KitSprites.Rounded, Theme.GoldBright, false);
            UiKit.Img(UiKit.Rect("TickL", _scaleBar, new Vector2(0f, 0f), Vector2.zero, new Vector2(2f, 9f), new Vector2(0f, 0f)), KitSprites.Square, Theme.GoldBright, false);
            UiKit.Img(UiKit.Rect("TickR", _scaleBar, new Vector2(1f, 0f), Vector2.zero, new Vector2(2f, 9f), new Vector2(1f, 0f)), KitSprites.Square, Theme.GoldBright, false);
            // centred over the bar
            _scaleText = UiKit.Fill(_scaleRt, "", TextStyle.SmallBold, Theme.Text, TextAnchor.UpperCenter, 4f, 1f, 4f, 0f);
            _scaleText.fontSize = 14;
        }

        // Options
        private static float _pinBase = 48f;
        /// <summary>
        /// The map whose own pin size was taken as _pinBase. A new map captures again, so repeated
        /// applications multiply the game's base, not an already scaled size.
        /// </summary>
        private static Minimap _pinBaseOf;

        /// <summary>
        /// Stacks the options rows 36 units apart from a 10-unit top pad: the public and shared
        /// ticks, the zoom row, the two sliders and the clear-deaths button.
        /// </summary>
        private static void BuildPanel()
        {
            _panelRt = UiKit.Rect("ValheimMMO_MapPanel", UiKit.Canvas, Vector2.zero, Vector2.zero, new Vector2(280f, 230f), Vector2.zero);
            UiKit.Plate(_panelRt, 0.92f);

            const float panelPad = 10f;
            float y = panelPad;
            _publicTick = MapUi.MakeTick(_panelRt, "Visible to other players", y, 30f, panelPad, panelPad, TogglePublic,
                () => "Visible to other players\nYour position shows on other players' maps (Valheim's own setting)");
            y += 36f;
            _sharedTick = MapUi.MakeTick(_panelRt, "Map from others", y, 30f, panelPad, panelPad,
                () => { if (Minimap.instance != null) Minimap.instance.OnToggleSharedMapData(); },
                () => "Map from others\nShow what others explored and pinned (from a cartography table)");
            y += 36f;

            // the view: zoom and back to the player
            RectTransform row = UiKit.TopRow("Zoom", _panelRt, y, 30f, panelPad, panelPad);
            // Minus multiplies LargeZoom by 1/0.7, about 1.43, and the button is labelled as
            // zooming out. Plus multiplies it by 0.7, so 0.5 becomes 0.35.
            Button minus = UiKit.Button(row, "-", ButtonKind.Secondary, () => Zoom(1f / 0.7f), true, true, 44f);
            UiKit.PlaceInRow(minus.transform, 0f, 44f, 30f, false);
            ItemTooltip.AttachText(minus.gameObject, () => "Zoom out\nOr turn the mouse wheel over the map");
            Button plus = UiKit.Button(row, "+", ButtonKind.Secondary, () => Zoom(0.7f), true, true, 44f);
            UiKit.PlaceInRow(plus.transform, 50f, 44f, 30f, false);
            ItemTooltip.AttachText(plus.gameObject, () => "Zoom in\nOr turn the mouse wheel over the map");
            Button toMe = UiKit.Button(row, "To player", ButtonKind.Secondary, ToPlayer, true, true, 160f);
            UiKit.PlaceInRow(toMe.transform, 100f, 160f, 30f, false);
            ItemTooltip.AttachText(toMe.gameObject, () => "To player\nCentre the map on you");
            y += 36f;

            // Option sliders, read back from the bound entry
            _pinSlider = SliderRow("Pins", y, MapPrefs.PinSize, out _pinsValue,
                () => ApplyPinSize(Minimap.instance, true));
            y += 36f;
            _nameSlider = SliderRow("Names", y, MapPrefs.NameSize, out _namesValue, MapFilter.Changed);
            y += 36f;

            RectTransform deaths = UiKit.TopRow("ClearDeaths", _panelRt, y, 30f, panelPad, panelPad);
            // DeathPins.Ask runs on click; per its tooltip it asks before removing anything.
            Button clear = UiKit.Button(deaths, "Clear death markers", ButtonKind.Danger, DeathPins.Ask, true, true, 260f);
            UiKit.PlaceInRow(clear.transform, 0f, 260f, 30f, false);
            ItemTooltip.AttachText(clear.gameObject, () => "Clear death markers\nRemoves the death pins from the map (asks first). /clearpins deaths does the same");
        }

        // a slider row bound to the entry, with its value read out in percent
        private static Slider SliderRow(string label, float y, ConfigEntry<float> entry, out Text value, Action changed)
        {
            // The label takes 60 units on the left and the percent readout 50 on the right, with
            // the track filling the space between. Without an entry the slider starts at 100.
            RectTransform row = UiKit.TopRow(label, _panelRt, y, 30f, 10f, 10f);
            UiKit.RowText(row, label, TextStyle.Small, 0f, 60f, Theme.TextDim, false).fontSize = 15;
            Text readout = UiKit.RowText(row, "100%", TextStyle.SmallBold, 0f, 50f, Theme.Text, true);
            readout.fontSize = 15;
            value = readout;
            RectTransform track = UiKit.Stretch("Track", row, 64f, 0f, 56f, 0f);
            Slider slider = MapUi.MakeSlider(track, 50f, 200f, entry != null ? entry.Value : 100f, 10f, f =>
            {
                // Each move writes the entry, rewrites the percent text and runs the row's
                // callback, in that order.
                if (entry != null) entry.Value = f;
                readout.text = Mathf.RoundToInt(f) + "%";
                changed?.Invoke();
            });
            // Written once here so the readout matches the slider's starting value.
            value.text = Mathf.RoundToInt(slider.value) + "%";
            ItemTooltip.AttachText(row.gameObject, () => label + " size\nOn the big map, 50% to 200%");
            return slider;
        }

        private static void TogglePublic()
        {
            // Flips the game's public position setting through ZNet; the public tick is read back
            // in Refresh.
            if (ZNet.instance == null) return;
            ZNet.instance.SetPublicReferencePosition(!ZNet.instance.IsReferencePositionPublic());
        }

        /// <summary>
        /// Scales the game's LargeZoom by the factor and marks the filter changed, so anything
        /// drawn from the view is redone.
        /// </summary>
        public static void Zoom(float factor)
        {
            Minimap mm = Minimap.instance;
            if (mm == null) return;
            mm.LargeZoom = mm.LargeZoom * factor;
            MapFilter.Changed();
        }

        public static void ToPlayer()
        {
            // A zero map offset puts the player back in the middle of the view.
            Minimap mm = Minimap.instance;
            if (mm == null) return;
            MapOffset(mm) = Vector3.zero;
            MapFilter.Changed();
        }

        // the offset that puts a world position at the middle of the map
        public static void CentreOn(Vector3 world)
        {
            // The offset is measured from the player with its height dropped. Example: a player at
            // (100, 30, 200) and a target at (400, 0, 250) give an offset of (300, 0, 50).
            Minimap mm = Minimap.instance;
            Player p = Player.m_localPlayer;
            if (mm == null || p == null) return;
            Vector3 off = world - p.transform.position;
            off.y = 0f;
            MapOffset(mm) = off;
            MapFilter.Changed();
        }

        // the large map's pin size, scaled from the game's own base size, applied to the
        // pins already drawn too
        public static void ApplyPinSize(Minimap mm, bool force)
        {
            // The first call for each map takes the game's own large pin size as the base and
            // forces the update. The size is that base times PinScale: a base of 48 at 1.5 gives
            // 72, and double-size pins get 144.
            if (mm == null) return;
            if (_pinBaseOf != mm)
            {
                _pinBaseOf = mm;
                _pinBase = mm.m_pinSizeLarge;
                force = true;
            }
            float size = _pinBase * MapPrefs.PinScale;
            // Unforced calls do nothing while the game already uses this size, to within 0.01.
            if (!force && Mathf.Abs(mm.m_pinSizeLarge - size) < 0.01f) return;
            mm.m_pinSizeLarge = size;
            var pins = MapFilter.Pins(mm);
            if (pins == null) return;
            for (int i = 0; i < pins.Count; i++)
            {
                Minimap.PinData p = pins[i];
                // Area overlays keep their world size, and pins parented elsewhere than the large
                // pin root are left untouched.
                if (p.m_uiElement == null || p.m_worldSize > 0f // the Cartography Table's area overlays
                    || p.m_uiElement.transform.parent != mm.m_pinRootLarge) continue;
                float s = p.m_doubleSize ? size * 2f : size;
                p.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, s);
                p.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, s);
            }
            // Marks the filter changed so pin drawing picks up the new size.
            MapFilter.Changed();
        }


        // vanilla pieces hidden

        // Valheim's own corner plates, selected-icon strip and hints on the big map: hidden
        // through a CanvasGroup rather than destroyed, so they come back when our layout is off
        private static bool Contains(Transform a, Component b) => b != null && b.transform.IsChildOf(a);

        // a transform Valheim owns, safe to hide wholesale: never the map, the pins, the
        // markers or the name field
        private static bool SafeParent(Minimap mm, Transform t)
            => t != null && mm.m_largeRoot != null && t != mm.m_largeRoot.transform
               && t.IsChildOf(mm.m_largeRoot.transform)
               && !Contains(t, mm.m_mapImageLarge) && !Contains(t, mm.m_pinRootLarge)
               && !Contains(t, mm.m_pinNameRootLarge) && !Contains(t, mm.m_largeMarker)
               && !Contains(t, mm.m_nameInput) && !Contains(t, mm.m_gamepadCrosshair)
               && !Contains(t, mm.m_largeShipMarker);

        /// <summary>
        /// Canvas groups on the game's pieces that the layout hides; the pieces themselves stay
        /// active.
        /// </summary>
        private static readonly List<CanvasGroup> Vanilla = new List<CanvasGroup>();
        /// <summary>
        /// The map the list was collected for; a different map makes HideVanilla collect again.
        /// </summary>
        private static Minimap _vanillaOf;
        /// <summary>
        /// -1 before any write, 0 shown, 1 hidden; HideVanilla writes the groups only when this
        /// changes.
        /// </summary>
        private static int _vanillaHidden = -1;

        /// <summary>
        /// Reuses a CanvasGroup already on the piece or adds one. A plate can be reached through
        /// more than one selected icon, so a group already listed is not added twice.
        /// </summary>
        private static void AddVanilla(Transform t)
        {
            if (t == null) return;
            CanvasGroup cg = t.GetComponent<CanvasGroup>() ?? t.gameObject.AddComponent<CanvasGroup>();
            if (!Vanilla.Contains(cg)) Vanilla.Add(cg);
        }

        private static void HideVanilla(Minimap mm, bool hide)
        {
            // revalidated every frame: a new map, or a group that was destroyed, collects
            // the pieces again
            bool stale = _vanillaOf != mm;
            for (int i = 0; i < Vanilla.Count && !stale; i++)
                if (Vanilla[i] == null) stale = true;
            if (stale)
            {
                Vanilla.Clear();
                _vanillaOf = mm;
                _vanillaHidden = -1;
                // the plates around the selected icons
                foreach (Image sel in new[] { mm.m_selectedIcon0, mm.m_selectedIcon1, mm.m_selectedIcon2,
                                              mm.m_selectedIcon3, mm.m_selectedIcon4, mm.m_selectedIconDeath,
                                              mm.m_selectedIconBoss, mm.m_selectedIconPing })
                    if (sel != null)
                    {
                        // The plate is the icon's parent, or the icon itself when it has none. The
                        // plate and the plate's parent are each added only if SafeParent allows
                        // them.
                        Transform plate = sel.transform.parent != null ? sel.transform.parent : sel.transform;
                        if (SafeParent(mm, plate)) AddVanilla(plate);
                        if (SafeParent(mm, plate.parent)) AddVanilla(plate.parent);
                    }
                if (mm.m_publicPosition != null && SafeParent(mm, mm.m_publicPosition.transform))
                    AddVanilla(mm.m_publicPosition.transform);
                if (mm.m_biomeNameLarge != null && SafeParent(mm, mm.m_biomeNameLarge.transform))
                    AddVanilla(mm.m_biomeNameLarge.transform);
                if (mm.m_sharedMapHint != null && SafeParent(mm, mm.m_sharedMapHint.transform))
                    AddVanilla(mm.m_sharedMapHint.transform);
                if (mm.m_hints != null)
                    foreach (GameObject g in mm.m_hints)
                        if (g != null && SafeParent(mm, g.transform)) AddVanilla(g.transform);
            }
            // After a new collection the state is -1, so the groups are written even if the wanted
            // state did not change.
            int h = hide ? 1 : 0;
            if (_vanillaHidden == h) return;
            _vanillaHidden = h;
            for (int i = 0; i < Vanilla.Count; i++)
            {
                // Zero alpha with raycasts and interaction off hides a piece while it stays
                // active; the reverse brings it back when the layout is off.
                Vanilla[i].alpha = hide ? 0f : 1f;
                Vanilla[i].blocksRaycasts = !hide;
                Vanilla[i].interactable = !hide;
            }
        }

        // how many vanilla plates are hidden
        public static int VanillaHiddenCount => _vanillaHidden == 1 ? Vanilla.Count : 0;

        public static void Tick()
        {
            // The pin logic runs first on every call, whether the map is open or not.
            MapPins.Tick(false);
            Minimap mm = Minimap.instance;
            // A closed map, a missing canvas or HUD, a HUD hidden by the user or the interior map
            // all count as closed. Zone navigation is closed each time, but the chrome, readout,
            // pin UI and creature card only on the first closed call after being open.
            if (mm == null || !IsOpen || UiKit.Canvas == null || Hud.instance == null
                || Hud.IsUserHidden() || InteriorBigMap.Showing)
            {
                MapZoneNav.Closed();
                if (_wasOpen)
                {
                    _wasOpen = false;
                    ShowRoots(false);
                    if (_readout != null && _readout.Root != null) _readout.Show(false);
                    MapPinUi.CloseAll();
                    MapBeasts.HideCard();
                }
                return;
            }
            // With the layout off the chrome is hidden and the game's plates come back, but the
            // readout, the click actions and the pin UI still run below.
            bool layout = MapPrefs.LayoutOn;

            // a piece lost (a scene change destroys the canvas' children): build it all again
            if (_root == null || _tool == null || _panelRt == null)
            {
                // The root and any chips still present are destroyed before Build, so a rebuild
                // does not leave doubles on the canvas.
                if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
                foreach (RectTransform rt in ChipRts()) if (rt != null) UnityEngine.Object.Destroy(rt.gameObject);
                Build();
            }
            if (_readout == null || _readout.Root == null)
                _readout = MapUi.Floating.Make("ValheimMMO_MapReadout", 16);
            // The opening edge: the timers are zeroed so layout, obstacles and readout run on this
            // call, and the keys panel is measured again.
            if (!_wasOpen)
            {
                _wasOpen = true;
                _nextLayout = 0f;
                _nextObstacles = 0f;
                _nextReadout = 0f;
                _keysW = _keysH = 0f;
                // Not forced: this only captures a new base and resizes if the map changed or the
                // size differs.
                ApplyPinSize(mm, false);
                // SetValueWithoutNotify lets the sliders follow settings changed elsewhere without
                // running their callbacks.
                if (_pinSlider != null && MapPrefs.PinSize != null)
                    _pinSlider.SetValueWithoutNotify(MapPrefs.PinSize.Value);
                if (_nameSlider != null && MapPrefs.NameSize != null)
                    _nameSlider.SetValueWithoutNotify(MapPrefs.NameSize.Value);
            }
            // The root's active state follows the layout setting; a change shows or hides every
            // piece and asks for a layout on this call.
            if (_root.gameObject.activeSelf != layout)
            {
                ShowRoots(layout);
                _nextLayout = 0f;
            }
            HideVanilla(mm, layout);
            Cone(mm, layout);
            // Pins are counted on every layout tick, even with the layout off, but placed only
            // with it on.
            if (Time.unscaledTime >= _nextLayout)
            {
                _nextLayout = Time.unscaledTime + LayoutEvery;
                Count(mm);
                if (layout) Place(mm);
            }
            if (layout)
            {
                // Refresh runs every frame with the layout on, since lit states, counts and the
                // scale can change between layout passes.
                Refresh(mm);
            }

            Vector3 sp = ZInput.pointerPosition;
            // the map's name entry box is up: a click lands on the keyboard, not the map
            bool named = mm.m_nameInput != null && mm.m_nameInput.gameObject.activeSelf;
            // a click on our chrome is not a click on the map
            bool onMap = PointerWorld(mm, out Vector3 world, out float mpp) && !PointerOverOurs() && !named;

            // Only a left press on the map proper, with the pin UI not capturing the pointer. Ctrl
            // alone toggles a waypoint within 26 screen pixels turned into metres, 312 m at 12 m
            // per pixel. Alt alone sends a ping, with Shift passed along. Ctrl with Alt does
            // neither here.
            if (onMap && Input.GetMouseButtonDown(0) && !MapPinUi.Captures)
            {
                bool ctrl = MapClicks.CtrlHeld();
                bool alt = MapClicks.AltHeld();
                if (ctrl && !alt)
                {
                    MapWaypoint.Toggle(world, 26f * mpp);
                    MapFilter.Changed();
                }
                else if (alt && !ctrl)
                {
                    MapWaypoint.SendPing(world, MapClicks.ShiftHeld());
                    MapFilter.Changed();
                }
            }
            // The info chips only exist with the layout on, so they are only refreshed then.
            if (layout) InfoChips(mm, onMap, world);
            MapPinUi.Tick(mm);
            // Zone navigation is told whether the pointer is on the map and free of the pin UI. It
            // is also told whether a visible pin lies within twice the game's remove radius scaled
            // by LargeZoom.
            MapZoneNav.Tick(mm, onMap && !MapPinUi.Captures, world, onMap && PinAnyNear(mm, world, mm.m_removeRadius * mm.LargeZoom * 2f));
            // the pin menu and the creature card take the place of the readout
            if (MapPinUi.MenuOpen) MapBeasts.HideCard();
            else if (MapBeasts.UpdateCard(onMap, world, mpp * PinReach, sp))
            {
                _readout.Show(false);
                return;
            }
            if (!onMap || MapPinUi.MenuOpen)
            {
                _readout.Show(false);
                return;
            }
            // With the layout on, the readout only names the nearest pin, since the chips show
            // coordinates and zone. Off, it carries all three. An empty text hides it.
            if (Time.unscaledTime >= _nextReadout)
            {
                _nextReadout = Time.unscaledTime + ReadoutEvery;
                string text = layout ? PinText(mm, world, mpp) : ReadoutText(mm, world, mpp);
                if (string.IsNullOrEmpty(text))
                {
                    _readout.Show(false);
                    return;
                }
                _readout.Set(text);
            }
            else if (!_readout.Root.gameObject.activeSelf) return;
            _readout.Show(true);
            {
                // follows the pointer, flipped to the other side when it would run off
                var sz = _readout.ScreenSize;
                // Screen y grows upwards, so the readout's bottom edge sits 22 px below the
                // pointer less its height. Example: pointer (1800, 500), size (200, 60) and a
                // right bound of 1900 give x = 1822 and a right edge of 2022, so it flips to x =
                // 1800 - 22 - 200 = 1578.
                float x = sp.x + 22f, y = sp.y - 22f - sz.y;
                // never over our own chrome or the map's edge: the layout's area and the map's box
                UiFit.Box bounds = layout ? Layout.Free : MapBox(mm);
                if (x + sz.x > bounds.X1) x = sp.x - 22f - sz.x;
                if (y < bounds.Y0) y = sp.y + 22f;
                // The upper bound is at least the lower one, so a readout wider or taller than the
                // bounds sticks to their left or bottom edge instead of breaking the clamp.
                x = Mathf.Clamp(x, bounds.X0, Mathf.Max(bounds.X0, bounds.X1 - sz.x));
                y = Mathf.Clamp(y, bounds.Y0, Mathf.Max(bounds.Y0, bounds.Y1 - sz.y));
                _readout.PlaceAt(x, y);
                return;
            }
        }

        /// <summary>
        /// Zeroes all counts, then classifies each pin. Pins with no category are ignored, and the
        /// rest add to their category. Pins and Shared pins also add to their kind.
        /// </summary>
        private static void Count(Minimap mm)
        {
            for (int i = 0; i < Counts.Length; i++) Counts[i] = 0;
            for (int i = 0; i < KindCounts.Length; i++) KindCounts[i] = 0;
            HiddenNow = 0;
            var pins = MapFilter.Pins(mm);
            if (pins == null) return;
            for (int i = 0; i < pins.Count; i++)
            {
                Minimap.PinData p = pins[i];
                MapCat cat = MapFilter.Classify(p);
                if (cat == MapCat.None) continue;
                Counts[(int)cat]++;
                // The first suitable icon per category is kept for the chips without a fixed icon;
                // area overlays are skipped.
                if (CatIcon[(int)cat] == null && p.m_icon != null && p.m_worldSize <= 0f) CatIcon[(int)cat] = p.m_icon;
                if (cat == MapCat.Pins || cat == MapCat.Shared) KindCounts[(int)MapPins.KindOf(p)]++;
                // && binds tighter than ||, so the kind filter only applies to Pins and Shared;
                // any other category counts its kind as shown.
                bool kind = cat != MapCat.Pins && cat != MapCat.Shared || MapPrefs.KindShown(MapPins.KindOf(p));
                if (!MapPrefs.Shown(cat) || !kind) HiddenNow++;
            }
        }

        // every count the surface shows, structured not prose
        public static object CountState()
        {
            // Category and kind counts keyed by their enum names, with the hidden total, from the
            // last count.
            var cats = new Dictionary<string, int>();
            foreach (MapCat c in MapPrefs.Filterable) cats[c.ToString()] = Counts[(int)c];
            var kinds = new Dictionary<string, int>();
            foreach (PinKind k in PinKinds.All) kinds[k.ToString()] = KindCounts[(int)k];
            return new { cats, kinds, hidden = HiddenNow };
        }

        /// <summary>
        /// An empty box deactivates the piece and a non-empty one activates it. The position is the
        /// box's lower-left corner in screen pixels. When sized, the box's size is divided by the
        /// canvas scale into a sizeDelta. Writes are skipped under half a pixel of movement.
        /// </summary>
        private static void SetBox(RectTransform rt, UiFit.Box b, float k, bool sized)
        {
            bool any = !b.Empty;
            if (rt.gameObject.activeSelf != any) rt.gameObject.SetActive(any);
            if (!any) return;
            var at = new Vector3(b.X0, b.Y0, 0f);
            if ((rt.position - at).sqrMagnitude > 0.25f) rt.position = at;
            if (sized)
            {
                var size = new Vector2((b.X1 - b.X0) / k, (b.Y1 - b.Y0) / k);
                if ((rt.sizeDelta - size).sqrMagnitude > 0.01f) rt.sizeDelta = size;
            }
        }

        private static void Place(Minimap mm)
        {
            // An empty map box means nothing to lay out around, and the last placement stays.
            UiFit.Box map = MapBox(mm);
            if (map.Empty) return;
            float k = K;
            MapLayout l = Layout;
            // the obstacle scan walks the whole canvas, so it runs on its own slow tick
            if (Time.unscaledTime >= _nextObstacles)
            {
                _nextObstacles = Time.unscaledTime + LayoutEvery;
                // The obstacle list lives in the layout and is kept between scans, so passes
                // between scans fit around the previous list.
                HudObstacles(l.Obstacles);
            }
            l.Map = map;
            l.K = k;
            l.Coords = MapPrefs.CoordsOn;
            l.Filters = MapPrefs.FiltersOpen;
            l.List = MapPinUi.ListOpen;
            // One slot per filterable category plus the hidden-marks chip in the last slot.
            l.Chips = MapPrefs.Filterable.Length + 1;
            for (int i = 0; i < MapPrefs.Filterable.Length; i++)
                l.ChipW[i] = ChipOf[(int)MapPrefs.Filterable[i]].Width;
            l.ChipW[MapPrefs.Filterable.Length] = _hiddenChip.Width;

            ArrangeKeys(); // the keys panel's size, before the layout needs it
            l.HintsW = _keysW;
            l.HintsHt = _keysH;

            // Computes every box from the inputs just written: map, scale, toggles, chip widths
            // and keys panel size.
            l.Compute();

            Frame(mm, map);

            SetBox(_title.Rt, l.Title, k, false);
            SetBox(_cursor.Rt, l.Cursor, k, false);
            SetBox(_coords.Rt, l.CoordsBox, k, false);
            for (int i = 0; i < MapPrefs.Filterable.Length; i++)
                SetBox(ChipOf[(int)MapPrefs.Filterable[i]].Rt, l.ChipBox[i], k, false);
            SetBox(_hiddenChip.Rt, l.ChipBox[MapPrefs.Filterable.Length], k, false);

            SetBox(_tool, l.Toolbar, k, true);
            // The cells are only laid out again when the column count or the cell size moved by
            // more than 0.1.
            if (l.ToolCols != _toolCols || Mathf.Abs(l.Cell - _toolCell) > 0.1f)
                PlaceCells(l.ToolCols, l.Cell);

            SetBox(_hintsRt, l.Hints, k, true);
            SetBox(_scaleRt, l.Scale, k, false);

            SetBox(_panelRt, l.Panel, k, false);

            // the pins list
            MapPinUi.PlaceList(l.ListBox, k);

            // Rebuilt from this pass for PointerOverOurs; empty boxes could not match a point
            // anyway.
            Ours.Clear();
            Ours.Add(l.Title);
            Ours.Add(l.Cursor);
            if (!l.CoordsBox.Empty) Ours.Add(l.CoordsBox);
            for (int i = 0; i < l.Chips; i++) if (!l.ChipBox[i].Empty) Ours.Add(l.ChipBox[i]);
            Ours.Add(l.Toolbar);
            Ours.Add(l.Hints);
            Ours.Add(l.Panel);
            if (!l.Scale.Empty) Ours.Add(l.Scale);
            if (l.List) Ours.Add(l.ListBox);
        }

        // the tool bar lays out its cells when it changes shape, and not before
        private static void PlaceCells(int cols, float cell)
        {
            // Twelve cells fill rows of cols from the top. Example: 3 columns of 40 give w = 132,
            // 4 rows and h = 26 + 160 + 12 = 198. Positions count from the bottom-left, so row 0
            // sits at y = 198 - 6 - 26 - 40 = 126.
            _toolCols = cols;
            _toolCell = cell;
            const float pad = 6f;
            const float head = 26f;
            float w = cols * cell + pad * 2f;
            // Rounds up: 12 cells in 5 columns need 3 rows.
            int rows = (12 + cols - 1) / cols;
            float h = head + rows * cell + pad * 2f;

            UiKit.Place(_toolHeader.rectTransform, new Vector2(0f, 1f), new Vector2(0f, -pad), new Vector2(w, head), new Vector2(0f, 1f));
            // 12 cells: the pin kinds then List and one-key add
            for (int i = 0; i < 12; i++)
            {
                // The first ten are the kind cells, then the list cell, then the add cell.
                KindCell c = i < 10 ? Cells[i] : i == 10 ? _listCell : _addCell;
                RectTransform rt = c.Rt;
                int col = i % cols;
                int row = i / cols;
                rt.anchorMin = rt.anchorMax = Vector2.zero;
                rt.pivot = Vector2.zero;
                rt.anchoredPosition = new Vector2(pad + col * cell, h - pad - head - (row + 1) * cell);
                rt.sizeDelta = new Vector2(cell, cell);
                // Labels take 55% of the cell, clamped to 12..20: a 40-unit cell gives 22, so 20.
                if (c.Label != null) c.Label.fontSize = Mathf.RoundToInt(Mathf.Clamp(cell * 0.55f, 12f, 20f));
            }
        }

        // the lit state and the counts, which move every frame the map is open
        private static void Refresh(Minimap mm)
        {
            // Each filter chip is lit while its category is shown, and gets its last count. A chip
            // whose icon has no sprite yet takes the icon Count found for its category.
            for (int i = 0; i < MapPrefs.Filterable.Length; i++)
            {
                MapCat c = MapPrefs.Filterable[i];
                MapUi.Chip chip = ChipOf[(int)c];
                chip.SetLit(MapPrefs.Shown(c));
                chip.SetCount(Counts[(int)c]);
                if (chip.Icon != null && chip.Icon.sprite == null && CatIcon[(int)c] != null)
                    chip.SetIcon(CatIcon[(int)c]);
            }
            _hiddenChip.SetCount(HiddenNow);
            // Lit only while nothing is hidden.
            _hiddenChip.SetLit(HiddenNow == 0);

            int kind = (int)MapPrefs.SelectedKind;
            int colour = MapPrefs.SelectedColor;
            // A new colour refetches every cell's sprite, since each kind's sprite depends on the
            // colour.
            bool recolour = colour != _shownColor;
            for (int i = 0; i < Cells.Length; i++)
            {
                KindCell cell = Cells[i];
                // a sprite not ready yet is asked for again every 30 frames
                if (recolour || cell.Icon.sprite == null
                    || (Time.frameCount % 30 == 0 && !PinKinds.Ready(cell.Kind, colour)))
                {
                    Sprite s = PinKinds.Sprite(cell.Kind, colour);
                    if (cell.Icon.sprite != s)
                    {
                        cell.Icon.sprite = s;
                        cell.Icon.enabled = s != null;
                    }
                }
                int shown = MapPrefs.KindShown(cell.Kind) ? 1 : 0;
                if (cell.Shown != shown)
                {
                    cell.Shown = shown;
                    // Hidden kinds draw their icon at 30% alpha; the write only happens when the
                    // state flips.
                    cell.Icon.color = new Color(1f, 1f, 1f, shown == 1 ? 1f : 0.3f);
                }
                bool selected = i == kind;
                if (cell.Sel.enabled != selected) cell.Sel.enabled = selected;
                int count = KindCounts[i];
                if (cell.CountShown != count)
                {
                    cell.CountShown = count;
                    // A zero count shows as blank.
                    cell.Count.text = count > 0 ? count.ToString() : "";
                }
            }
            _shownKind = kind;
            _shownColor = colour;
            if (_listCell != null && _listCell.Sel.enabled != MapPinUi.ListOpen)
                _listCell.Sel.enabled = MapPinUi.ListOpen;
            // Both ticks are read back from the game each frame, so changes made elsewhere show
            // here.
            _publicTick.Set(ZNet.instance != null && ZNet.instance.IsReferencePositionPublic());
            _sharedTick.Set(ShowShared(mm));
            ScaleBar(mm);
        }

        // the longest round distance that fits the bar, redone only when the zoom or width moves
        private static void ScaleBar(Minimap mm)
        {
            // Skipped while the scale panel is hidden; the cached zoom and width then still hold
            // the last values, so the bar is redone once they differ.
            if (!_scaleRt.gameObject.activeSelf) return;
            float zoom = mm.LargeZoom;
            float width = mm.m_mapImageLarge.rectTransform.rect.width;
            if (Mathf.Approximately(zoom, _scaleZoom) && Mathf.Approximately(width, _scaleWidth)) return;
            _scaleZoom = zoom;
            _scaleWidth = width;
            float k = K;
            float mpp = MetresPerPixel(mm);
            // At 12 m per pixel and K 1, the bar may be 146 px. 1000 m needs 83.3 px and fits, but
            // 2000 m needs 166.7 and does not, so 1000 m is picked. Nice is ascending, so the last
            // fit is the longest. When nothing fits, 5 m is kept and the bar is capped at 146 px.
            float maxPx = 146f * k;
            float metres = Nice[0];
            for (int i = 0; i < Nice.Length; i++)
                if (Nice[i] / mpp <= maxPx) metres = Nice[i];
            float px = metres / Mathf.Max(0.0001f, mpp);
            _scaleBar.sizeDelta = new Vector2(Mathf.Min(maxPx, px) / k, 4f);
            // 1500 m reads "1.5 km", 2000 m reads "2 km" and 500 m reads "500 m".
            _scaleText.text = metres >= 1000f ? (metres / 1000f).ToString("0.#") + " km" : Mathf.RoundToInt(metres) + " m";
        }

        private static void InfoChips(Minimap mm, bool onMap, Vector3 world)
        {
            if (EnvMan.instance != null)
            {
                // Repeat keeps the day fraction in 0..1, so 0.75 gives minute 1080 and shows
                // "18:00". The title is only rewritten when the day or minute changes.
                int day = EnvMan.instance.GetDay();
                int min = Mathf.FloorToInt(Mathf.Repeat(EnvMan.instance.GetDayFraction(), 1f) * 1440f);
                if (day != _day || min != _minute)
                {
                    _day = day;
                    _minute = min;
                    _title.SetText("WORLD MAP  |  Day " + day + " · " + (min / 60).ToString("00") + ":" + (min % 60).ToString("00"));
                }
            }
            // the coordinate and cursor lines are rebuilt on the readout's tick
            if (Time.unscaledTime < _nextInfo) return;
            _nextInfo = Time.unscaledTime + ReadoutEvery;
            Player p = Player.m_localPlayer;
            int meX = p != null ? Mathf.RoundToInt(p.transform.position.x) : 0;
            int meZ = p != null ? Mathf.RoundToInt(p.transform.position.z) : 0;
            // Off the map the cursor coordinates are zero, and the text shows "-" instead.
            int curX = onMap ? Mathf.RoundToInt(world.x) : 0;
            int curZ = onMap ? Mathf.RoundToInt(world.z) : 0;
            // The coordinate chip is only rewritten while it is shown and something it shows has
            // changed.
            if (_coords.Rt.gameObject.activeSelf && (meX != _meX || meZ != _meZ || curX != _curX || curZ != _curZ || onMap != _curOn))
            {
                _meX = meX;
                _meZ = meZ;
                _curX = curX;
                _curZ = curZ;
                _coords.SetText("Character " + meX + ", " + meZ + "   |   Cursor "
                    + (onMap ? curX + ", " + curZ : "-"));
            }
            // Off the map this is -2, so the cursor chip tells "off the map" apart from
            // "unexplored".
            int explored = onMap ? (Explored(mm, world) ? 1 : 0) : -2;
            Heightmap.Biome biome = onMap && explored == 1 && WorldGenerator.instance != null
                ? WorldGenerator.instance.GetBiome(world) : (Heightmap.Biome)0;
            // The cursor chip is rewritten when the explored state, the biome or the on-map state
            // changes.
            if (explored != _explore || biome != _biome || onMap != _curOn)
            {
                _explore = explored;
                _biome = biome;
                _cursor.SetText("Under cursor: " + (!onMap ? "-" : explored == 1 ? ZoneText(world) : "unexplored"));
            }
            // Stored last, because both checks above compare against the previous value.
            _curOn = onMap;
        }

        // a view cone under the player's arrow on the big map, shown with our layout
        private static Image _cone;

        private static void Cone(Minimap mm, bool on)
        {
            // Made under the game's large marker as its first child, so it draws behind the arrow
            // and turns with it. Its side is five times the arrow's width and at least 90. It is
            // only made while the layout is on, and made again if the marker changes.
            RectTransform arrow = mm.m_largeMarker;
            if (arrow == null) return;
            if (_cone == null || _cone.transform.parent != arrow)
            {
                if (!on) return;
                var cone = UiKit.Rect("ValheimMMO_ViewCone", arrow, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(150f, 150f));
                float sz = Mathf.Max(90f, arrow.rect.width * 5f); // relative to the arrow
                cone.sizeDelta = new Vector2(sz, sz);
                cone.SetAsFirstSibling();
                _cone = UiKit.Img(cone, MapIcons.ViewCone(), Color.white, false);
                _cone.raycastTarget = false;
            }
            if (_cone.enabled != on) _cone.enabled = on;
        }

        // the zone a world position lies in, with its levels
        public static string ZoneText(Vector3 world)
        {
            // Empty without a world generator; a biome with no zone gives "Ocean" or the biome's
            // enum name.
            if (WorldGenerator.instance == null) return "";
            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(world);
            var z = World.Zones.ForBiome(biome);
            if (z != null) return $"{z.Name}, levels {z.Min}-{z.Max}";
            return biome == Heightmap.Biome.Ocean ? "Ocean" : biome.ToString();
        }

        /// <summary>
        /// Filled by Place and read by Tick's readout bounds, ObstacleCount and State.
        /// </summary>
        public static readonly MapLayout Layout = new MapLayout();
        /// <summary>
        /// Typed access to Minimap's private offset and shared-map flag, through Harmony: MapOffset
        /// is written by ToPlayer and CentreOn, and ShowShared is read for the shared tick and
        /// State.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Minimap, Vector3> MapOffset
            = HarmonyLib.AccessTools.FieldRefAccess<Minimap, Vector3>("m_mapOffset");
        private static readonly HarmonyLib.AccessTools.FieldRef<Minimap, bool> ShowShared
            = HarmonyLib.AccessTools.FieldRefAccess<Minimap, bool>("m_showSharedMapData");

        private static string PinText(Minimap mm, Vector3 world, float mpp)
        {
            // Null when no named, visible pin lies within PinReach screen pixels of the pointer,
            // and Tick then hides the readout.
            Minimap.PinData pin = PinNear(mm, world, mpp * PinReach);
            if (pin == null) return null;
            var sb = new StringBuilder(96);
            AppendPin(sb, pin);
            return sb.ToString();
        }

        // a pin's own words: name, then for a pin of ours its meta and your distance to it
        private static void AppendPin(StringBuilder sb, Minimap.PinData pin)
        {
            // The name is localised when a localisation instance exists. Our own pins add their
            // kind, crossed-off state, note, sharer and distance from the local player. Other pins
            // add whatever MapPoi says about them.
            bool ours = MapPins.IsUser(pin);
            if (!string.IsNullOrEmpty(pin.m_name))
                sb.Append("<color=").Append("#ffd47a").Append('>').Append(Localization.instance != null ? Localization.instance.Localize(pin.m_name) : pin.m_name).Append("</color>");
            if (ours)
            {
                MapPins.Meta m = MapPins.MetaOf(pin);
                // A line break only when a name was written, so a nameless pin of ours does not
                // start with an empty line.
                if (sb.Length > 0) sb.Append('\n');
                sb.Append("<color=").Append("#ada18c").Append('>').Append(PinKinds.Name(m.Kind)).Append(pin.m_checked ? ", crossed off" : "").Append("</color>");
                if (!string.IsNullOrEmpty(m.Note)) sb.Append('\n').Append(m.Note);
                string by = MapPins.SharedBy(pin);
                if (by != null) sb.Append('\n').Append("<color=").Append("#807869").Append('>').Append(by).Append("</color>");
                Player me = Player.m_localPlayer;
                if (me != null) sb.Append('\n').Append("<color=").Append("#ada18c").Append('>').Append(MapWaypoint.DistanceText(Utils.DistanceXZ(me.transform.position, pin.m_pos))).Append(" away</color>");
            }
            else
            {
                string text = MapPoi.Describe(pin);
                if (text != null) sb.Append('\n').Append(text);
            }
        }

        // coordinates when shown, the zone once it is explored, and the nearest pin's words
        private static string ReadoutText(Minimap mm, Vector3 world, float mpp)
        {
            // Coordinates, with the distance from the local player, come first while coordinates
            // are on.
            var sb = new StringBuilder(96);
            if (MapPrefs.CoordsOn)
            {
                sb.Append("x ").Append(Mathf.RoundToInt(world.x)).Append("   z ").Append(Mathf.RoundToInt(world.z));
                Player me = Player.m_localPlayer;
                if (me != null) sb.Append("   (").Append(MapWaypoint.DistanceText(Utils.DistanceXZ(me.transform.position, world))).Append(")");
            }
            // Explored ground names its zone. Unexplored ground says so when nothing else is
            // written yet, or when zone navigation is on.
            if (Explored(mm, world))
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(ZoneText(world));
            }
            else if (sb.Length == 0 || MapPrefs.ZoneNavOn)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append("Unexplored");
            }
            // The nearest pin's own lines always close the readout.
            Minimap.PinData pin = PinNear(mm, world, mpp * PinReach);
            if (pin != null)
            {
                sb.Append('\n');
                AppendPin(sb, pin);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Stops at the first visible pin inside the reach; the distance is measured on the ground
        /// plane.
        /// </summary>
        private static bool PinAnyNear(Minimap mm, Vector3 world, float reach)
        {
            var pins = MapFilter.Pins(mm);
            if (pins == null) return false;
            for (int i = 0; i < pins.Count; i++)
                if (Utils.DistanceXZ(pins[i].m_pos, world) < reach && MapFilter.Visible(mm, pins[i])) return true;
            return false;
        }

        private static Minimap.PinData PinNear(Minimap mm, Vector3 world, float reach)
        {
            var pins = MapFilter.Pins(mm);
            if (pins == null) return null;
            // The best distance starts at the reach, so only pins strictly inside it count, and
            // each closer pin narrows it. On a tie the first pin found is kept.
            Minimap.PinData best = null;
            float bestD = reach;
            // the labels switch hides pin names from the map: and so from this readout too
            bool labelled = MapPrefs.Labels != null && MapPrefs.Labels.Value == PinLabelMode.None;
            for (int i = 0; i < pins.Count; i++)
            {
                Minimap.PinData p = pins[i];
                // the Cartography Table's area overlays
                if (p.m_worldSize > 0f) continue;
                bool ours = MapPins.IsUser(p);
                // A pin that is not ours and has no name would give an empty readout, so it is
                // skipped.
                if (!ours && string.IsNullOrEmpty(p.m_name)) continue; // nothing to name
                if (!ours && labelled && MapFilter.LabelHidden(p)) continue;
                float d = Utils.DistanceXZ(p.m_pos, world);
                // Distance is checked before visibility, so the filter is only asked about pins
                // that could win.
                if (d >= bestD || !MapFilter.Visible(mm, p)) continue;
                best = p;
                bestD = d;
            }
            return best;
        }

        // the readout's words for a world position, null without a map
        public static string DescribeAt(Vector3 world)
        {
            // With one metre per pixel, pins are looked for within PinReach metres, 20 m.
            Minimap mm = Minimap.instance;
            return mm != null ? ReadoutText(mm, world, 1f) : null;
        }

        // test surface: the aggregate state the big map reports
        public static object State()
        {
            // Builds a snapshot of the big map's state: chip states, the last layout's boxes,
            // their overlaps, the texts shown, the keys panel, the scale, the pin sizes and the
            // counts.
            Minimap mm = Minimap.instance;
            var chips = new Dictionary<string, object>();
            foreach (MapCat c in MapPrefs.Filterable)
            {
                MapUi.Chip ch = ChipOf[(int)c];
                chips[c.ToString()] = ch == null ? null : (object)new
                {
                    // What the chip shows next to what the filter says, so a difference between
                    // the two can be seen.
                    lit = ch.Lit,
                    shown = MapPrefs.Shown(c),
                    count = ch.CountShown,
                    on = ch.Rt != null && ch.Rt.gameObject.activeInHierarchy
                };
            }
            var boxes = new List<KeyValuePair<string, UiFit.Box>>();
            Layout.Pieces(boxes);
            var named = new Dictionary<string, int[]>();
            // Each box is reported as the integer array Ints gives.
            foreach (KeyValuePair<string, UiFit.Box> p in boxes) named[p.Key] = p.Value.Ints;
            // two of our own pieces over each other's plates
            var over = new List<string>();
            // Each unordered pair of boxes is tested once, and each overlapping pair is named
            // "a/b".
            for (int a = 0; a < boxes.Count; a++)
                for (int b = a + 1; b < boxes.Count; b++)
                    if (MapLayout.Overlap(boxes[a].Value, boxes[b].Value) > 0f)
                        over.Add(boxes[a].Key + "/" + boxes[b].Key);
            return new
            {
                open = IsOpen,
                layout = MapPrefs.LayoutOn,
                root = _root != null,
                rootOn = _root != null && _root.gameObject.activeInHierarchy,
                scaleFactor = K,
                map = mm != null ? MapBox(mm).Ints : null,
                boxes = named,
                overlaps = over,
                free = Layout.Free.Ints,
                toolCols = Layout.ToolCols,
                cell = Layout.Cell,
                chips,
                hidden = HiddenNow,
                filtersOpen = MapPrefs.FiltersOpen,
                kind = MapPrefs.SelectedKind.ToString(),
                colour = MapPrefs.SelectedColor,
                title = _title?.LabelShown,
                cursor = _cursor?.LabelShown,
                coords = _coords?.LabelShown,
                hints = _hintsText != null ? _hintsText.text : null,
                rowList = KeyRows(),
                folded = _keysFolded,
                hintsBox = _hintsRt != null ? new[] { Mathf.RoundToInt(_keysW), Mathf.RoundToInt(_keysH) } : null,
                scale = _scaleText != null ? _scaleText.text : null,
                vanillaHidden = VanillaHiddenCount,
                cone = _cone != null && _cone.enabled,
                pinSize = mm != null ? mm.m_pinSizeLarge : 0f,
                pinBase = _pinBase,
                nameScale = MapPrefs.NameScale,
                shared = mm != null && ShowShared(mm),
                counts = CountState()
            };
        }
    }
}
