/*
 * Splits the map square into a 64×64 grid, gives each cell the zone of the biome at its centre,
 * and flood-fills touching cells of one zone into regions. Build runs once per WorldGenerator
 * instance; Refresh recounts explored cells, extents and label anchors every two seconds. Tick
 * runs while the large map is open: it does first-open setup, refreshes, handles wheel and click
 * input, advances any animated fit, then updates labels, the hover tint and the breadcrumb chip.
 * Animated fits write zoom and offset straight into the Minimap. Closed clears per-open state, and
 * State and Click drive the same data for diagnostics.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Map
{
    /// <summary>World / Zone / Free drill-in on the large map.
    ///
    /// Zones are contiguous blocks of one level band, sampled per cell from the biome. Explored,
    /// seen and open zones are labelled at their explored core and tinted under the cursor.
    /// Wheel-zoom is always free and flips the level to FREE. With click-zoom on, a click fits that
    /// zone and a crumb chip steps back to the world; click-zoom is off by default. Offset and zoom
    /// are driven through vanilla's large-map fields.</summary>
    public static class MapZoneNav
    {
        /// <summary>
        /// World means fitted to the explored world, Zone means fitted to one region, and Free
        /// means the view was moved by hand or opened without a fit.
        /// </summary>
        public enum Level { World, Zone, Free }
        public static Level Current = Level.World;

        /// <summary>
        /// Read and written through a Harmony field ref. AnimateTo stores the offset as the target
        /// centre minus the player position, so this field is treated as relative to the player.
        /// </summary>
        static readonly HarmonyLib.AccessTools.FieldRef<Minimap, Vector3> OffsetRef =
            HarmonyLib.AccessTools.FieldRefAccess<Minimap, Vector3>("m_mapOffset");

        static readonly HarmonyLib.AccessTools.FieldRef<Minimap, bool> PinUpdateRef =
            HarmonyLib.AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");

        /// <summary>
        /// Grid side: 64 × 64 = 4096 cells. A cell index c is row * G + column, with column = c % G
        /// along world x and row = c / G along world z.
        /// </summary>
        const int G = 64;
        /// <summary>
        /// Below this LargeZoom, labels, hover and pending clicks are all off (see LabelsActive).
        /// </summary>
        const float LabelMinZoom = 0.15f;
        const float RefreshEvery = 2f;

        // One region per contiguous block of one zone. CellRegion -1 = no zone.
        sealed class Region
        {
            /// <summary>
            /// Equals this region's index in Regions; CellRegion stores it per cell.
            /// </summary>
            public int      Id;
            public Zones.Zone Zone;
            public int      Explored;                   // explored cells in this region
            public float    X0, Z0, X1, Z1;             // extent of the explored cells
            public bool     Shown;                      // explored, seen and open
            /// <summary>
            /// Every cell of the block, explored or not. Build's flood fill writes it once and
            /// Refresh only reads it.
            /// </summary>
            public readonly List<int> Cells = new List<int>();
            public int      LabelCell = -1;             // explored cell nearest the centroid
        }

        /// <summary>
        /// Region Id per cell, or -1 where the biome has no zone. Exp is each cell's explored flag,
        /// sampled at the cell centre by Refresh.
        /// </summary>
        static readonly int[]      CellRegion = new int[G * G];
        static readonly bool[]     Exp        = new bool[G * G];
        static readonly List<Region> Regions  = new List<Region>();

        /// <summary>
        /// _builtFor is compared by reference with WorldGenerator.instance, so a new world instance
        /// forces a rebuild. _span is the world width the map texture covers and _step is _span /
        /// G.
        /// </summary>
        static bool    _built;
        static object  _builtFor;
        static float   _span, _step;

        /// <summary>
        /// Unscaled time of the next due Refresh; 0 makes the next check fire at once.
        /// </summary>
        static float   _nextRefresh;

        // ----- state -----

        static Region  _crumb;            // the zone of the current drill-in

        // Animated drill: one log-zoom + world-space offset ease. A burst of wheel notches never
        // piles up into a runaway.
        const float AnimSeconds = 0.55f;
        /// <summary>
        /// Set by Tick's first-open setup and cleared by Closed, so every open repeats that setup.
        /// </summary>
        static bool  _wasOpen;
        static bool  _anim;
        static float _animStart;
        static float _z0, _z1;
        static Vector3 _o0, _o1;
        /// <summary>
        /// Recorded when an animation finishes. Animate compares the live view with them to notice
        /// hand movement. _settledZoom stays 0 until the first animation ends, which turns that
        /// check off.
        /// </summary>
        static float _settledZoom;
        static Vector3 _settledOffset;

        /// <summary>
        /// Largest pointer travel, in screen pixels, between press and release for the release to
        /// count as a click.
        /// </summary>
        const float ClickPixels  = 6f;
        const float DoubleClickWindow = 0.32f;

        // One decision per release -- never a guess at the second one. A double-click does nothing.
        static bool    _down;
        static bool    _pending;
        static Vector3 _downPos;
        static Vector3 _downWorld;
        static Vector3 _pendingWorld;
        static float   _downTime;
        static float   _pendingTime;

        /// <summary>
        /// Read fresh on each call; when it turns off, Tick calls Closed.
        /// </summary>
        public static bool Enabled => MapPrefs.ZoneNavOn;

        /// <summary>
        /// Example: at LargeZoom 0.1, or at Zone level at any zoom, this is false, so no labels are
        /// drawn, _hover stays null and a pending click is dropped.
        /// </summary>
        static bool LabelsActive(Minimap mm) => Current != Level.Zone && mm.LargeZoom >= LabelMinZoom;

        // ----- build -----

        static Vector3 CellCentre(int c) =>
            new Vector3((c % G + 0.5f) * _step - _span / 2f, 0f, (c / G + 0.5f) * _step - _span / 2f);

        /// <summary>
        /// Sample position example: cell 65 is column 1, row 1, so its centre sits at 1.5 × _step −
        /// _span / 2 on both x and z.
        /// </summary>
        static void Build(Minimap mm)
        {
            // With no generator yet, _built stays false and every caller that checks _built does
            // nothing.
            if (WorldGenerator.instance == null) { return; }
            if (_built && _builtFor == WorldGenerator.instance) { return; }
            _built = false;
            _builtFor = WorldGenerator.instance;
            // The Region objects are about to be replaced, so crumb, hover and tint references to
            // old regions are dropped. The level resets to World.
            _crumb = null;
            _hover = null;
            _tinted = null;
            _chipDirty = true;
            if (Current != Level.World) { Current = Level.World; }

            // The map texture's world width, centred on the origin, so world coordinates run from
            // −_span/2 to +_span/2.
            _span = mm.m_textureSize * mm.m_pixelSize;
            _step = _span / G;
            Regions.Clear();
            // The flood fill treats any value ≥ 0 as visited, so all cells must start at -1.
            for (int n = 0; n < CellRegion.Length; n++) { CellRegion[n] = -1; }

            // Zone by the biome at each cell centre.
            var reg = new Zones.Zone[G * G];
            // One biome sample per cell centre. A biome patch that covers no cell centre gets no
            // cell at all.
            for (int c = 0; c < reg.Length; c++)
            {
                reg[c] = Zones.ForBiome(WorldGenerator.instance.GetBiome(CellCentre(c)));
            }

            // Iterative fill with an explicit stack, so a region as large as all 4096 cells needs
            // no deep recursion.
            var stack = new Stack<int>();
            for (int c = 0; c < reg.Length; c++)
            {
                if (reg[c] == null || CellRegion[c] >= 0) { continue; }
                var r = new Region { Id = Regions.Count, Zone = reg[c] };
                Regions.Add(r);
                // A cell is marked when it is pushed, not when it is popped, so it is pushed once
                // and Cells holds no duplicates.
                CellRegion[c] = r.Id;
                stack.Push(c);
                while (stack.Count > 0)
                {
                    int cell   = stack.Pop();
                    r.Cells.Add(cell);
                    int cx = cell % G, cy = cell / G;
                    // Four neighbours: d = 0..3 steps +x, −x, +z, −z. Cells of one zone that touch
                    // only at a corner become separate regions.
                    for (int d = 0; d < 4; d++)
                    {
                        int dx = cx + (d == 0 ? 1 : d == 1 ? -1 : 0);
                        int dy = cy + (d == 2 ? 1 : d == 3 ? -1 : 0);
                        if (dx < 0 || dy < 0 || dx >= G || dy >= G) { continue; }
                        int other = dy * G + dx;
                        // Zones are compared by reference: neighbours join only when ForBiome
                        // returned the same Zone object.
                        if (CellRegion[other] >= 0 || reg[other] != r.Zone) { continue; }
                        CellRegion[other] = r.Id;
                        stack.Push(other);
                    }
                }
            }
            _built = true;
            // Forces the next Tick to run Refresh, which fills Exp and the per-region data.
            _nextRefresh = 0f;
        }

        // Explored + extent per region, plus the explored cell nearest each centroid for the
        // label anchor. Recomputed every 2 s.
        static void Refresh(Minimap mm)
        {
            // Build comes first, so a new world is regrouped before any explored sampling.
            Build(mm);
            if (!_built) { return; }
            _nextRefresh = Time.unscaledTime + RefreshEvery;

            for (int c = 0; c < Exp.Length; c++) { Exp[c] = MapBig.Explored(mm, CellCentre(c)); }

            var p = Player.m_localPlayer;
            foreach (var r in Regions)
            {
                r.Explored = 0;
                r.LabelCell = -1;
                float sx = 0f, sz = 0f;
                // With no explored cells the extent stays at MaxValue/MinValue. Such a region is
                // never fitted, because Shown needs Explored > 0.
                r.X0 = r.Z0 = float.MaxValue;
                r.X1 = r.Z1 = float.MinValue;
                foreach (int c in r.Cells)
                {
                    if (!Exp[c]) { continue; }
                    var w = CellCentre(c);
                    r.Explored++;
                    sx += w.x; sz += w.z;
                    r.X0 = Mathf.Min(r.X0, w.x - _step / 2f); r.X1 = Mathf.Max(r.X1, w.x + _step / 2f);
                    r.Z0 = Mathf.Min(r.Z0, w.z - _step / 2f); r.Z1 = Mathf.Max(r.Z1, w.z + _step / 2f);
                }
                // Shown needs all three: at least one explored cell, the zone seen for the local
                // player, and the zone open.
                r.Shown = r.Explored > 0
                    && Progression.Seen.Zone(p, r.Zone)
                    && Progression.OpenZones.IsOpen(r.Zone);
                if (r.Explored == 0) { continue; }
                // Centroid of the explored cell centres. In a U-shaped region it can fall outside
                // the region, so the nearest explored cell becomes the label anchor instead.
                float cx = sx / r.Explored, cz = sz / r.Explored;
                float best = float.MaxValue;
                foreach (int c in r.Cells)
                {
                    if (!Exp[c]) { continue; }
                    var w = CellCentre(c);
                    // Squared distance is enough to compare. On a tie the earlier cell in Cells
                    // wins.
                    float d = (w.x - cx) * (w.x - cx) + (w.z - cz) * (w.z - cz);
                    if (d < best) { best = d; r.LabelCell = c; }
                }
            }
        }

        /// <summary>
        /// Example: world.x = −_span/2 + 2.5 × _step gives column 2. A position outside the square
        /// gives null. A region is returned only if it is shown and this exact cell is explored, so
        /// unexplored parts of a shown zone never hover or click.
        /// </summary>
        static Region RegionAt(Vector3 world)
        {
            if (!_built) { return null; }
            int cx = Mathf.FloorToInt((world.x + _span / 2f) / _step);
            int cy = Mathf.FloorToInt((world.z + _span / 2f) / _step);
            if (cx < 0 || cy < 0 || cx >= G || cy >= G) { return null; }
            int id = CellRegion[cy * G + cx];
            if (id < 0) { return null; }
            var r = Regions[id];
            return r.Shown && Exp[cy * G + cx] ? r : null;
        }

        // Fit a world rect into the large-map image. The image is wider than tall, so pad so it
        // fills instead of pillarboxing.
        static void Fit(Minimap mm, float x0, float z0, float x1, float z1, float pad,
                        out float zoom, out Vector3 centre)
        {
            var rt = mm.m_mapImageLarge.rectTransform.rect;
            // Falls back to 1.78 when the image rect is one unit tall or less.
            float aspect = rt.height > 1f ? rt.width / rt.height : 1.78f;
            // Each side is at least two cells wide, then multiplied by pad.
            float cw = Mathf.Max(x1 - x0, _step * 2f) * pad;
            float ch = Mathf.Max(z1 - z0, _step * 2f) * pad;
            // Takes the larger of the height and width ratios so both fit. Example: ch / _span =
            // 0.05 and cw / (_span × aspect) = 0.1 gives zoom 0.1, so the width decides. The
            // result is then clamped to the Minimap's zoom range.
            zoom = Mathf.Clamp(Mathf.Max(ch / _span, cw / (_span * aspect)), mm.m_minZoom, mm.m_maxZoom);
            centre = new Vector3((x0 + x1) / 2f, 0f, (z0 + z1) / 2f);
        }

        /// <summary>
        /// With no local player it returns without animating, because the target offset is taken
        /// relative to the player.
        /// </summary>
        static void AnimateTo(Minimap mm, float zoom, Vector3 centre)
        {
            var p = Player.m_localPlayer;
            if (p == null) { return; }
            // Starts from the live view, so a new fit made during a running animation continues
            // smoothly from where the view is.
            _z0 = mm.LargeZoom;
            _o0 = OffsetRef(mm);
            _z1 = zoom;
            _o1 = new Vector3(centre.x - p.transform.position.x, 0f,
                              centre.z - p.transform.position.z);
            _animStart = Time.unscaledTime;
            _anim = true;
        }

        public static void GoWorld(Minimap mm, bool aroundPlayer = false)
        {
            // Refresh first, so the bounds use the current explored flags.
            Refresh(mm);
            // Fit the known world, not the whole map square -- the unexplored outer parts would
            // push the useful part of the map down into a corner.
            float x0 = float.MaxValue, z0 = float.MaxValue, x1 = float.MinValue, z1 = float.MinValue;
            for (int c = 0; c < Exp.Length; c++)
            {
                if (!Exp[c] || CellRegion[c] < 0 || !Regions[CellRegion[c]].Shown) { continue; }
                var w = CellCentre(c);
                x0 = Mathf.Min(x0, w.x - _step / 2f); x1 = Mathf.Max(x1, w.x + _step / 2f);
                z0 = Mathf.Min(z0, w.z - _step / 2f); z1 = Mathf.Max(z1, w.z + _step / 2f);
            }
            // x0 > x1 means no cell qualified, so the fit falls back to the whole map square.
            if (x0 > x1) { x0 = z0 = -_span / 2f; x1 = z1 = _span / 2f; }

            var p = Player.m_localPlayer;
            if (aroundPlayer && p != null)
            {
                // Centre on you, so the whole explored world fits around you.
                var pp = p.transform.position;
                // Example: explored x from −1000 to 3000 with the player at 0 gives hw = 3000, so
                // the fit spans −3000..3000 with the player in the middle.
                float hw = Mathf.Max(pp.x - x0, x1 - pp.x), hh = Mathf.Max(pp.z - z0, z1 - pp.z);
                x0 = pp.x - hw; x1 = pp.x + hw; z0 = pp.z - hh; z1 = pp.z + hh;
            }
            Fit(mm, x0, z0, x1, z1, 1.15f, out float zoom, out Vector3 cen);
            AnimateTo(mm, zoom, cen);
            // The level is set at once, not when the animation ends. Animate skips hand-move
            // checks while _anim is true.
            Current = Level.World;
            _crumb = null;
            _chipDirty = true;
        }

        static bool GoZone(Minimap mm, Region r)
        {
            // False for null or a region that is not shown; Click returns this result.
            if (r == null || !r.Shown) { return false; }
            Fit(mm, r.X0, r.Z0, r.X1, r.Z1, 1.2f, out float zoom, out Vector3 cen);
            AnimateTo(mm, zoom, cen);
            Current = Level.Zone;
            _crumb = r;
            _chipDirty = true;
            return true;
        }

        // From anywhere to the WORLD map.
        public static bool Back()
        {
            var mm = Minimap.instance;
            // Does nothing and returns false when the map is closed, the feature is off, or the
            // view is already at World.
            if (mm == null || !Enabled || Current == Level.World) { return false; }
            GoWorld(mm);
            return true;
        }

        /// <summary>
        /// Set whenever the level or crumb changes; UpdateChip redoes text and layout only when it
        /// is set.
        /// </summary>
        static bool _chipDirty = true;

        // ----- reset on close -----

        public static void Closed()
        {
            // Acts once per open; repeated calls return here. Current and _crumb are left alone
            // because the next open's setup sets them.
            if (!_wasOpen) { return; }
            _wasOpen = false;
            _anim = false;
            _pending = false;
            _down = false;
            if (_labelRoot != null) { _labelRoot.gameObject.SetActive(false); }
            LabelsShown = 0;
            if (_chip != null) { _chip.gameObject.SetActive(false); }
            if (_tint != null) { _tint.enabled = false; }
            _tinted = null;
        }

        /// <summary>
        /// While false, Tick opens in Free, skips the press, release and right-click handling, and
        /// hides the chip.
        /// </summary>
        public static readonly bool ClickZoom = false;     // off until someone asks for zone-first entry

        /// <summary>
        /// Order matters: the wheel check runs before Animate, so a scroll this frame stops the
        /// ease before Animate writes zoom and offset again. Hover is resolved after Animate, so
        /// labels and tint use this frame's view.
        /// </summary>
        public static void Tick(Minimap mm, bool onMap, Vector3 world, bool overPin)
        {
            // A disabled preference is handled like a closed map.
            if (!Enabled) { Closed(); return; }

            // A fresh open never keeps a remembered drill-in: WORLD with click-zoom, otherwise FREE.
            if (!_wasOpen)
            {
                _wasOpen = true;
                _hover = null;
                _tinted = null;
                Refresh(mm);
                if (ClickZoom) { GoWorld(mm, aroundPlayer: true); }
                else { Current = Level.Free; _crumb = null; }
            }

            // Covers the periodic recount; first-open setup already refreshed this frame.
            if (Time.unscaledTime >= _nextRefresh) { Refresh(mm); }

            // Zooming with the wheel is always allowed; it stops any animation and flips to FREE.
            if (onMap && !Mathf.Approximately(Input.mouseScrollDelta.y, 0f))
            {
                if (_anim) { _anim = false; }
                if (Current != Level.Free) { Current = Level.Free; _chipDirty = true; }
            }

            Animate(mm);

            // Ctrl / Alt held: a pan, not a click-zoom.
            bool pan = MapClicks.CtrlHeld() || MapClicks.AltHeld();
            Vector3 pp = ZInput.pointerPosition;
            var chipBox = _chip != null && _chip.gameObject.activeSelf;
            // Pointer over the chip is not map content, so chip clicks never start or end a map
            // click.
            bool onChip = chipBox && Over(ScreenBox(_chip), pp);
            bool contentMap = onMap && !onChip;

            if (ClickZoom && contentMap && Input.GetMouseButtonDown(0) && !pan)
            {
                _down = true; _downPos = pp; _downWorld = world; _downTime = Time.unscaledTime;
            }
            // Example: press at 0.00 s, release at 0.10 s within 6 px and under m_clickDuration,
            // and the click becomes pending. A second press and release at 0.30 s (0.20 < 0.32)
            // cancels it; otherwise it fires at 0.42 s.
            if (Input.GetMouseButtonUp(0) && _down)
            {
                _down = false;
                float now = Time.unscaledTime;
                // Second release of a double-click: not a click.
                if (_pending && now - _pendingTime < DoubleClickWindow) { _pending = false; }
                else if ((pp - _downPos).magnitude < ClickPixels && now - _downTime < mm.m_clickDuration
                    && contentMap && !overPin)
                { _pending = true; _pendingTime = now; _pendingWorld = _downWorld; }
            }
            // Fires with the world position from the press, not the current pointer.
            if (_pending && Time.unscaledTime - _pendingTime >= DoubleClickWindow)
            {
                _pending = false;
                // Checked again at fire time: a click left pending while at Zone level or below
                // the label zoom does nothing.
                if (LabelsActive(mm)) { GoZone(mm, RegionAt(_pendingWorld)); }
            }

            // Right-click steps back to the world.
            if (ClickZoom && contentMap && Input.GetMouseButtonUp(1) && !overPin
                && Current != Level.World && _crumb != null)
            {
                GoWorld(mm, aroundPlayer: false);
            }

            bool showLabels = LabelsActive(mm);
            // Hover exists only while labels show and the pointer is on map content, outside the
            // chip.
            _hover = showLabels && contentMap ? RegionAt(world) : null;

            UpdateLabels(mm, showLabels);
            UpdateTint(mm);
            if (ClickZoom) { UpdateChip(mm); }
            else if (_chip != null && _chip.gameObject.activeSelf) { _chip.gameObject.SetActive(false); }
        }

        // Ease the animated drill, then detect a hand zoom / pan that broke the shown level and
        // drop back to FREE so the chip keeps telling the truth.
        static void Animate(Minimap mm)
        {
            if (_anim)
            {
                // Smoothstep: t = 0.25 gives 0.156, t = 0.5 gives 0.5, with zero slope at both
                // ends.
                float t = Mathf.Clamp01((Time.unscaledTime - _animStart) / AnimSeconds);
                float eased = t * t * (3f - 2f * t);
                // Zoom eases in LOG space: the same perceived effort for any size change.
                float zoom = Mathf.Exp(Mathf.Lerp(Mathf.Log(Mathf.Max(1e-4f, _z0)),
                                                  Mathf.Log(Mathf.Max(1e-4f, _z1)), eased));
                mm.LargeZoom = zoom;
                OffsetRef(mm) = Vector3.Lerp(_o0, _o1, eased);    // lets us drive the centre
                PinUpdateRef(mm) = true;                          // repositions every vanilla pin
                // On the last frame the settled view is recorded for the hand-move check below.
                if (t >= 1f) { _anim = false; _settledZoom = mm.LargeZoom; _settledOffset = OffsetRef(mm); }
                return;
            }
            if (Current != Level.Free && _settledZoom > 0f)
            {
                // Log ratio above 0.03, about a 3% zoom change either way.
                bool zoomed = Mathf.Abs(Mathf.Log(Mathf.Max(1e-4f, mm.LargeZoom / _settledZoom))) > 0.03f;
                var off = OffsetRef(mm);
                // The pan allowance scales with the visible span: 3% of _span × LargeZoom, so it
                // shrinks as you zoom in.
                bool panned = (off - _settledOffset).magnitude > 0.03f * _span * mm.LargeZoom;
                if (zoomed || panned) { Current = Level.Free; _chipDirty = true; }
            }
        }

        // ----- geometry in screen space -----

        static bool Over(UiFit.Box b, Vector3 p) => p.x >= b.X0 && p.x <= b.X1 && p.y >= b.Y0 && p.y <= b.Y1;

        /// <summary>
        /// Grows the box from rt.position by sizeDelta times lossyScale, so it matches the rect
        /// only when its pivot is at the bottom-left and its size comes from sizeDelta.
        /// </summary>
        static UiFit.Box ScreenBox(RectTransform rt)
        {
            var p = rt.position; var s = rt.lossyScale;
            return new UiFit.Box { X0 = p.x, Y0 = p.y, X1 = p.x + rt.sizeDelta.x * s.x, Y1 = p.y + rt.sizeDelta.y * s.y };
        }

        // The screen box of the breadcrumb chip, if it is showing.
        public static bool ChipBox(out UiFit.Box box)
        {
            // Left as default and false while the chip is missing or hidden.
            box = default;
            if (_chip == null || !_chip.gameObject.activeSelf) { return false; }
            box = ScreenBox(_chip);
            return true;
        }

        /// <summary>
        /// u and v place the point within the visible uvRect window. Example: uv.xMin 0.4, width
        /// 0.2 and mapX 0.45 give u = 0.25. Points within 3% of any image edge are rejected.
        /// </summary>
        static bool ToScreen(Minimap mm, Vector3 world, out Vector3 screen)
        {
            screen = Vector3.zero;
            var img = mm.m_mapImageLarge;
            var uv = img.uvRect;
            // Guards the divisions below against an empty window.
            if (uv.width < 1e-6f || uv.height < 1e-6f) { return false; }
            MapMath.WorldToMap(world, mm.m_textureSize, mm.m_pixelSize, out float mapX, out float mapY);
            float u = (mapX - uv.xMin) / uv.width, v = (mapY - uv.yMin) / uv.height;
            if (u < 0.03f || u > 0.97f || v < 0.03f || v > 0.97f) { return false; }
            var rt = img.rectTransform;
            var box = rt.rect;
            // Converts the local point in the image rect into a world position for the label.
            screen = rt.TransformPoint(new Vector3(box.xMin + u * box.width, box.yMin + v * box.height, 0f));
            return true;
        }

        /// <summary>
        /// With layout off, or an empty free box, every position passes.
        /// </summary>
        static bool InFree(Vector3 sp)
        {
            if (!MapPrefs.LayoutOn) { return true; }
            var f = MapBig.Layout.Free;       // the layout's free box
            return f.Empty || (sp.x >= f.X0 && sp.x <= f.X1 && sp.y >= f.Y0 && sp.y <= f.Y1);
        }

        static string LabelOf(Region r) => $"{r.Zone.Name} · {r.Zone.Min}–{r.Zone.Max}";

        // True for our own roots: the chip and the label layer.
        public static bool IsOurs(Transform t) => t != null && (t == _chip || t == _labelRoot);

        // Live count of labels on screen.
        public static int LabelsShown;
        /// <summary>
        /// Text pool reused across frames. It only grows; spare entries are hidden.
        /// </summary>
        static readonly List<Text> Labels = new List<Text>();

        // Labels live under their own root, not under the chip.
        static void UpdateLabels(Minimap mm, bool on)
        {
            // Rebuilt if destroyed or detached. The pool is cleared because its texts belonged to
            // the old root.
            if (_labelRoot == null || _labelRoot.parent == null)
            {
                Labels.Clear();
                _labelRoot = UiKit.Rect("ValheimMMO_ZoneLabels", UiKit.Canvas, Vector2.zero, Vector2.zero,
                                        Vector2.zero, Vector2.zero);
                // Labels block no raycasts, so clicks pass through to the map.
                _labelRoot.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
            }
            if (_labelRoot.gameObject.activeSelf != on) { _labelRoot.gameObject.SetActive(on); }
            if (!on) { LabelsShown = 0; return; }

            int shown = 0;
            foreach (var r in Regions)
            {
                // Needs at least two explored cells and a label anchor from Refresh.
                if (!r.Shown || r.LabelCell < 0 || r.Explored < 2) { continue; }
                if (!ToScreen(mm, CellCentre(r.LabelCell), out var sp)) { continue; }
                // Only labels inside the layout's free box.
                if (!InFree(sp)) { continue; }
                if (shown >= Labels.Count)
                {
                    var t = UiKit.MakeText(_labelRoot, "", TextStyle.SmallBold, Theme.GoldBright, TextAnchor.MiddleCenter);
                    t.horizontalOverflow = HorizontalWrapMode.Overflow;    // never wrap a zone name
                    t.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.9f);
                    Labels.Add(t);
                }
                var label = Labels[shown++];
                label.gameObject.SetActive(true);
                string text = LabelOf(r);
                if (label.text != text)          // only real changes: a resize is a layout pass
                {
                    label.text = text;
                    label.rectTransform.sizeDelta = new Vector2(
                        Mathf.Ceil(label.preferredWidth) + 4f,
                        Mathf.Max(label.rectTransform.sizeDelta.y, Mathf.Ceil(label.preferredHeight)));
                }
                // The hovered region's label turns white.
                label.color = r == _hover ? Color.white : Theme.GoldBright;
                label.rectTransform.position = sp;
            }
            // Hides pooled labels left over from frames that showed more.
            for (int i = shown; i < Labels.Count; i++) { Labels[i].gameObject.SetActive(false); }
            LabelsShown = shown;
        }

        // A tint layer over the hovered zone's explored cells.
        static void UpdateTint(Minimap mm)
        {
            // The tint is a stretched child of the large map image and is recreated if missing or
            // reparented. Its texture has one pixel per grid cell, and bilinear filtering softens
            // the cell edges.
            if (_tint == null || _tint.rectTransform.parent != mm.m_mapImageLarge.rectTransform)
            {
                _tint = UiKit.Stretch("ValheimMMO_ZoneTint", mm.m_mapImageLarge.transform).gameObject.AddComponent<RawImage>();
                _tint.raycastTarget = false;
                if (_tintTex != null) { UnityEngine.Object.Destroy(_tintTex); }
                _tintTex = new Texture2D(G, G, TextureFormat.RGBA32, false);
                _tintTex.filterMode = FilterMode.Bilinear;
                _tintTex.wrapMode = TextureWrapMode.Clamp;
                _tint.texture = _tintTex;
                _tinted = null;
            }
            bool show = _hover != null;
            if (_tint.enabled != show) { _tint.enabled = show; }
            if (!show) { _tinted = null; return; }
            // The map's uvRect is copied every frame, so the tint pans and zooms with the map it
            // covers.
            _tint.uvRect = mm.m_mapImageLarge.uvRect;

            // Repaint on a region change or every 2 s, not every frame.
            if (_tinted == _hover && Time.unscaledTime < _tintRefresh) { return; }
            _tinted = _hover;
            _tintRefresh = Time.unscaledTime + 2f;

            // A fresh array is all zero, which is fully transparent; only the hovered region's
            // explored cells get the tint.
            var px = new Color32[G * G];     // default: clear
            var tint = new Color32(255, 215, 122, 56);
            foreach (int c in _hover.Cells) { if (Exp[c]) { px[c] = tint; } }
            _tintTex.SetPixels32(px);
            _tintTex.Apply(false);
        }

        static float _tintRefresh;

        // ----- breadcrumb chip -----

        static RectTransform _labelRoot;
        static RectTransform _chip;
        static RectTransform _segWorld, _segZone;
        static Text _worldText, _sepText, _zoneText;
        /// <summary>
        /// _hover is the region under the cursor this frame; _tinted is the region last painted
        /// into the tint texture.
        /// </summary>
        static Region _hover, _tinted;
        static RawImage _tint;
        static Texture2D _tintTex;

        static void BuildChip()
        {
            _chip = UiKit.Rect("ValheimMMO_ZoneCrumb", UiKit.Canvas, Vector2.zero, Vector2.zero,
                               new Vector2(200f, 30f), Vector2.zero);
            UiKit.Plate(_chip, 0.93f);

            // Segments are sized to their own text in UpdateChip.
            _segWorld = Segment("World", () => { var mm = Minimap.instance; if (mm != null && Current != Level.World) { GoWorld(mm); } }, out _worldText);
            _sepText  = UiKit.MakeText(_chip, "›", TextStyle.SmallBold, Theme.TextMuted, TextAnchor.MiddleCenter);
            _sepText.horizontalOverflow = HorizontalWrapMode.Overflow;
            _segZone  = Segment("Zone", () => { var mm = Minimap.instance; if (mm != null && _crumb != null) { GoZone(mm, _crumb); } }, out _zoneText);
            _chipDirty = true;
        }

        static RectTransform Segment(string name, UnityAction click, out Text text)
        {
            var rt = UiKit.Rect(name, _chip, Vector2.zero, Vector2.zero, new Vector2(60f, 24f), new Vector2(0f, 0.5f));
            // Nearly transparent but still a raycast target, so the whole segment is clickable.
            var img = UiKit.Img(rt, KitSprites.Rounded, new Color(0f, 0f, 0f, 0.001f), true);    // live hit target
            img.raycastTarget = true;
            var b = rt.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            b.transition = Selectable.Transition.None;
            b.onClick.AddListener(click);
            UiKit.AddClickSound(rt.gameObject);
            text = UiKit.Fill(rt, "", TextStyle.SmallBold, Theme.GoldBright, TextAnchor.MiddleCenter);
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            return rt;
        }

        /// <summary>
        /// Example: Free with a crumb gives "World › &lt;zone name&gt; (free)"; World level, or no
        /// crumb, gives "World".
        /// </summary>
        public static string CrumbText() => Current == Level.World || _crumb == null
            ? "World"
            : $"World › {_crumb.Zone.Name}" + (Current == Level.Free ? " (free)" : "");

        static void UpdateChip(Minimap mm)
        {
            if (_chip == null || _chip.parent == null) { BuildChip(); }
            // Showing the chip again forces a relayout, since text widths are measured only on
            // dirty frames.
            if (!_chip.gameObject.activeSelf) { _chip.gameObject.SetActive(true); _chipDirty = true; }

            if (_chipDirty)
            {
                _chipDirty = false;
                // The level, then the zone you drilled into.
                bool inZone = Current != Level.World && _crumb != null;
                _worldText.text = "World";
                _worldText.color = inZone ? Theme.Text : Theme.GoldBright;       // where you go back
                _zoneText.text  = inZone ? _crumb.Zone.Name + (Current == Level.Free ? " (free)" : "") : "";
                _zoneText.color = Current == Level.Free ? Theme.TextMuted : Theme.GoldBright;
                _segZone.gameObject.SetActive(inZone);
                _sepText.gameObject.SetActive(inZone);
                // Example: World text 40 wide gives wW = 56, and a zone text 60 wide gives zW =
                // 76. The World segment sits at 6, the separator is centred at 69, and the zone
                // segment starts at 76, giving a chip 158 wide.
                float wW = _worldText.preferredWidth + 16f;
                float zW = inZone ? _zoneText.preferredWidth + 16f : 0f;
                float sW = inZone ? 14f : 0f;
                float px = 6f;
                _segWorld.sizeDelta = new Vector2(wW, 24f); _segWorld.anchoredPosition = new Vector2(px, 15f);
                px += wW;
                _sepText.rectTransform.sizeDelta = new Vector2(sW, 24f); _sepText.rectTransform.anchoredPosition = new Vector2(px + sW / 2f, 15f);
                px += sW;
                _segZone.sizeDelta = new Vector2(zW, 24f); _segZone.anchoredPosition = new Vector2(px, 15f);
                px += zW;
                _chip.sizeDelta = new Vector2(px + 6f, 30f);
            }
            var scale = _chip.lossyScale;

            // Top-centre of the map's free space. With layout off that space is not known, so use
            // a top-centre slot on the screen.
            var fr = MapPrefs.LayoutOn ? MapBig.Layout.Free : default;
            if (!fr.Empty)
            {
                // Centred in the free box but never left of its left edge, with its top 6 scaled
                // units under the box top.
                _chip.position = new Vector3(
                    Mathf.Max(fr.X0, (fr.X0 + fr.X1 - _chip.sizeDelta.x * scale.x) / 2f),
                    fr.Y1 - 6f * scale.y - _chip.sizeDelta.y * scale.y, 0f);
                return;
            }
            // Centred on screen, 56 scaled units plus the chip height below the top.
            _chip.position = new Vector3(
                (Screen.width - _chip.sizeDelta.x * scale.x) / 2f,
                Screen.height - (_chip.sizeDelta.y + 56f) * scale.y, 0f);
        }

        // ----- diagnostics -----

        // True when the crumb chip's box overlaps another part of the map layout.
        static bool ChipOverlap()
        {
            // False while the chip is hidden or the layout is off; otherwise true if it overlaps
            // any layout box, including each of l.Chips chip boxes.
            if (!ChipBox(out var chip) || !MapPrefs.LayoutOn) { return false; }
            var l = MapBig.Layout;
            return MapLayout.Overlap(chip, l.Toolbar) > 0f
                   || MapLayout.Overlap(chip, l.Panel) > 0f
                   || MapLayout.Overlap(chip, l.ListBox) > 0f
                   || MapLayout.Overlap(chip, l.Hints) > 0f
                   || MapLayout.Overlap(chip, l.Scale) > 0f
                   || AnyChipOverlap(chip, l)
                   || MapLayout.Overlap(chip, l.Title) > 0f
                   || MapLayout.Overlap(chip, l.Cursor) > 0f
                   || MapLayout.Overlap(chip, l.CoordsBox) > 0f;
        }

        static bool AnyChipOverlap(UiFit.Box chip, MapLayout l)
        {
            for (int i = 0; i < l.Chips; i++)
            {
                if (MapLayout.Overlap(chip, l.ChipBox[i]) > 0f) { return true; }
            }
            return false;
        }

        public static object State()
        {
            var mm = Minimap.instance;
            // Refreshes when one is due or nothing is built yet. With no world generator, Refresh
            // still builds nothing.
            if (mm != null && _built && Time.unscaledTime >= _nextRefresh)
            {
                Refresh(mm);
            }
            else if (mm != null && !_built)
            {
                Refresh(mm);
            }
            var zones = new List<object>();
            foreach (var r in Regions)
            {
                // Lists every region with explored cells, shown or not, with coordinates rounded
                // to whole units.
                if (r.Cells.Count == 0 || r.Explored <= 0) { continue; }
                var c = r.LabelCell >= 0 ? CellCentre(r.LabelCell) : Vector3.zero;
                zones.Add(new
                {
                    id = r.Id, name = r.Zone.Name, cells = r.Cells.Count, explored = r.Explored,
                    shown = r.Shown,
                    cx = Mathf.Round(c.x), cz = Mathf.Round(c.z),
                    x0 = Mathf.Round(r.X0), z0 = Mathf.Round(r.Z0), x1 = Mathf.Round(r.X1), z1 = Mathf.Round(r.Z1),
                });
            }
            return new
            {
                on = Enabled,
                level = Current.ToString(),
                crumb = CrumbText(),
                animating = _anim,
                open = _wasOpen,
                zoom = mm != null ? mm.LargeZoom : -1f,
                labelsActive = mm != null && LabelsActive(mm),
                hover = _hover != null ? _hover.Zone.Name : null,
                zones,
                chip = ChipBox(out var cb) ? cb.Ints : null,
                chipOverlap = ChipOverlap(),
                labelsShown = LabelsShown,
            };
        }

        // Diagnostic seam: drive what a left-click does. `at` resolves the zone the way a cursor
        // would; `zoneName` names one directly (the most explored of that name).
        public static bool Click(Vector3? at, string zoneName)
        {
            // Refreshes first. A position resolves as hover does, so it needs a shown region with
            // that exact cell explored. A name picks the shown region of that name with the most
            // explored cells, and on a tie the first one wins. ClickZoom and the label zoom are
            // not checked.
            var mm = Minimap.instance;
            if (mm == null || !Enabled) { return false; }
            Refresh(mm);
            Region r = null;
            if (at != null)
            {
                r = RegionAt(at.Value);
            }
            else
            {
                foreach (var c in Regions)
                {
                    if (!c.Shown || !string.Equals(c.Zone.Name, zoneName, StringComparison.OrdinalIgnoreCase)) { continue; }
                    if (r == null || c.Explored > r.Explored) { r = c; }
                }
            }
            return GoZone(mm, r);
        }

    }
}
