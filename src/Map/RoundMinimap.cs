/*
 * Draws a round minimap over the slot of Valheim's small map and culls vanilla's own drawing
 * without deactivating its root, so the slot can still be measured from that root every quarter
 * second. LateTick drives each frame: it runs the zoom logic (restoring the saved zoom, saving it
 * after a pause, easing into and out of camps), builds the UI tree the first time it is needed,
 * sizes it from the measured slot through Metrics and Layout, then paints the map, pins and rim
 * arrows and handles the mouse wheel. The texture, material and zoom belong to vanilla's Minimap.
 * This class reads them, writes SmallZoom, and chooses the UV window, rotation and pin positions.
 * All state is static, and cached "shown" values let UI objects be touched only when what they
 * show changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Map
{
    /// <summary>
    /// A round minimap in place of Valheim's square one. The disc shows the map, its
    /// pins and arrows toward the pins beyond the rim. The surround shows the zone and
    /// the coordinates, and a ring of buttons sits around it.
    /// </summary>
    public static class RoundMinimap
    {
        /// <summary>
        /// The root and the two layers. Build creates them, and they stay null until the first
        /// frame that passes every check in LateTick.
        /// </summary>
        static RectTransform _root, _pinLayer, _arrowLayer;
        /// <summary>
        /// Backing plates of the zone banner at the top and the coordinate line at the bottom.
        /// Layout positions both.
        /// </summary>
        static RectTransform _bannerBg, _coordsBg;
        static DiscMap _disc;
        static RectTransform _discRt;
        static Image _shadow, _back, _bezel, _me;
        static Text _banner, _coords, _north;
        static Text _plateText;
        static RectTransform _plateRt;
        /// <summary>
        /// The text last given to SetPlate, or null while the plate is hidden. It is compared first
        /// so the plate is only rewritten when its text changes.
        /// </summary>
        static string _plateShown;
        static MapUi.RoundBtn _zoomIn, _zoomOut, _rotate, _bigMap, _filter, _gather, _mail;
        /// <summary>
        /// The band height and the button diameter are each the smaller of a fixed size in canvas
        /// units and a fraction of the slot side. See Metrics.
        /// </summary>
        public const float BandUnits = 26f, ButtonUnits = 26f, ButtonCap = 0.11f, BandCap = 0.11f;
        /// <summary>
        /// The ring buttons and ButtonSpot sit at this multiple of the map radius, just outside the
        /// disc.
        /// </summary>
        public const float RimGap = 1.06f;
        /// <summary>
        /// Only this many off-disc pins, the nearest ones, get rim arrows. It also sizes the three
        /// arrow arrays below.
        /// </summary>
        public const int MaxArrows = 8;
        public static bool Active { get; private set; }
        public static bool VanillaHidden => _vanillaHidden;
        public static bool InteriorShown { get; private set; }
        public static string PlateShown => _plateShown;
        /// <summary>
        /// The world width in metres the disc spans while indoors, and zero in the open world.
        /// DrawMap sets it on each call.
        /// </summary>
        public static float InteriorMetres { get; private set; }
        /// <summary>The square slot the round map is fitted into, and its side,
        /// in screen pixels, for the driver.</summary>
        public static ValheimMMO.UI.UiFit.Box Slot;
        public static float Side;
        /// <summary>
        /// The current disc radius in canvas units. Layout replaces it, and DrawMap and Wheel read
        /// it.
        /// </summary>
        static float _r = 80f;
        static UnityEngine.Sprite _ringSprite;
        /// <summary>
        /// Which renderer is in use and why. CheckRenderer sets it and State reports it.
        /// </summary>
        static string _rendererNote = "mesh";
        /// <summary>
        /// _useMask selects the mask renderer. _autoSwitched latches the automatic switch, so once
        /// it happens auto-detect keeps the mask for the rest of the session.
        /// </summary>
        static bool _useMask, _autoSwitched;
        /// <summary>
        /// Counts the frames auto-detect has waited for vanilla's map texture. Detection stops once
        /// this passes 60.
        /// </summary>
        static int _checkFrames;
        /// <summary>
        /// The side the layout was last built for. The value -1 forces a layout on the first frame
        /// after Build.
        /// </summary>
        static float _layoutS = -1f;
        static RawImage _maskImg;
        static RectTransform _maskRt;
        /// <summary>
        /// The unread count last applied to the mail button. Starting at -1 makes the first
        /// SlowUpdate apply its count.
        /// </summary>
        static int _mailShown = -1;
        /// <summary>
        /// The time at which a settled world zoom is written to MapPrefs.Zoom, or 0 when no save is
        /// pending.
        /// </summary>
        static float _zoomSaveAt;
        static bool _zoomApplied;
        /// <summary>
        /// The last banner and coordinate strings written, so each Text is only set when its string
        /// changes.
        /// </summary>
        static string _bannerShown, _coordsShown;
        /// <summary>
        /// Starts as None, so the first state other than None refreshes the gather icon.
        /// </summary>
        static GatherState _gatherShown = GatherState.None;
        /// <summary>
        /// Reusable image pools. Entries are kept across frames and only hidden when unused, so
        /// pins and arrows are not recreated every frame.
        /// </summary>
        static readonly List<Image> Icons = new List<Image>();
        static readonly List<Image> Arrows = new List<Image>();
        /// <summary>
        /// A scratch list that HideVanilla refills on each cull pass instead of allocating a new
        /// one.
        /// </summary>
        static readonly List<CanvasRenderer> Renderers = new List<CanvasRenderer>();
        /// <summary>
        /// The nearest arrows of the current frame. The insertion in DrawMap keeps the three
        /// parallel arrays sorted by ascending distance.
        /// </summary>
        static readonly float[] ArrowDist = new float[MaxArrows];
        static readonly Vector2[] ArrowDir = new Vector2[MaxArrows];
        static readonly Color[] ArrowColor = new Color[MaxArrows];
        /// <summary>
        /// Counts from the last DrawMap call, reported by State.
        /// </summary>
        public static int IconsDrawn, ArrowsDrawn;

        /// <summary>
        /// Drives the gather button's icon. The Mining to Skinning states are computed as Mining
        /// plus the profession's enum value, so their order must match GatherProfession; Locked
        /// comes after them.
        /// </summary>
        enum GatherState
        {
            None,
            Off,
            Mining,
            Herbalism,
            Logging,
            Skinning,
            Locked,
        }

        /// <summary>Multiplies the small map's zoom by a factor. Vanilla clamps the
        /// result to its own range.</summary>
        public static void ZoomBy(float factor)
        {
            // A smaller SmallZoom spans fewer metres, so factors below 1 zoom in: the + button
            // uses 0.7 and the wheel 0.8.
            var mm = Minimap.instance;
            if (mm == null)
            {
                return;
            }

            mm.SmallZoom = mm.SmallZoom * factor;
        }

        // --- Camp zoom -------------------------------------------------------------
        /// <summary>Standing in a camp's ward auto-zooms the map to that camp and eases back
        /// out on leaving it.</summary>
        public const float CampZoomFactor = 3.5f;
        /// <summary>
        /// The leave margin is wider than the enter margin, so a player standing on a ward's edge
        /// does not flip in and out of the camp. Both are passed to Camps.ZoomAreaCamp.
        /// </summary>
        public const float CampLeaveMargin = 8f;
        /// <summary>
        /// The speed, per second, of the exponential ease toward the camp target in log space.
        /// </summary>
        public const float CampZoomRate = 5f;
        public const float CampEnterMargin = 4f;
        /// <summary>
        /// Seconds between camp lookups. The last answer is held in _wantCamp between lookups.
        /// </summary>
        public const float CampCheckEvery = 0.5f;
        /// <summary>The closest zoom a camp is ever framed at.</summary>
        public const float TownZoomFloor = 0.0012f;
        /// <summary>
        /// Vanilla's minimum zoom is divided by this, so the small map can zoom ten times closer.
        /// </summary>
        public const float MinZoomDivisor = 10f;
        /// <summary>Turns a width in metres into vanilla's dimensionless zoom.</summary>
        public const float ZoomToMetres = 60000f;
        /// <summary>How many ward diameters the shown disc spans around a camp.</summary>
        public const float CampFill = 2.5f;
        public static bool InCamp { get; private set; }
        /// <summary>The vanilla minimum zoom, recorded before it is extended.</summary>
        public static float VanillaMinZoom => _vanillaMin;
        /// <summary>
        /// _campAnim is true while an ease toward _campTarget is running. _wantCamp holds the
        /// result of the last camp lookup.
        /// </summary>
        static bool _campAnim, _wantCamp;
        /// <summary>
        /// _userZoom is the zoom from just before entering a camp and is restored on leaving.
        /// _campSaveAt delays saving a manual camp zoom. _nextCampCheck is the time of the next
        /// lookup.
        /// </summary>
        static float _userZoom, _campTarget, _campSaveAt, _nextCampCheck;
        /// <summary>
        /// The zoom this code last wrote, or -1 when it is not steering the zoom. Finding any other
        /// value means something else zoomed.
        /// </summary>
        static float _campWritten = -1f;
        /// <summary>
        /// _campIn is the camp the zoom is framed on. _campAt is the camp found by the last lookup.
        /// </summary>
        static Camps.Camp _campIn, _campAt;
        /// <summary>
        /// The Minimap instance whose minimum zoom is already lowered, so each instance is lowered
        /// only once.
        /// </summary>
        static Minimap _extended;

        /// <summary>The id of the camp the map is zoomed to, or null in the world.</summary>
        public static string ZoomCampId => _campIn?.Id;

        /// <summary>
        /// Records vanilla's own minimum, then lowers it by MinZoomDivisor. The recording test
        /// avoids dividing twice. Take a vanilla minimum of 0.01: the instance gets 0.001. A new
        /// instance still at 0.01 is above 0.001, so its value is recorded afresh. An instance
        /// already at 0.001 is not above it, so _vanillaMin stays 0.01.
        /// </summary>
        static void ExtendZoom(Minimap mm)
        {
            if (mm == null || mm == _extended)
            {
                return;
            }

            _extended = mm;
            if (_vanillaMin <= 0f || mm.m_minZoom > _vanillaMin / MinZoomDivisor + 1e-7f)
            {
                _vanillaMin = mm.m_minZoom;
            }

            mm.m_minZoom = _vanillaMin / MinZoomDivisor;
        }

        /// <summary>Runs inside ZoomTick after the user paths. Takes the target and eases
        /// toward it in log space.</summary>
        static void CampZoomTick(Minimap mm)
        {
            // Each tick refreshes the camp lookup on its half-second clock, takes one transition
            // (enter, switch camps, leave, or a manual zoom), saves a settled camp zoom, eases one
            // frame, and records what it wrote. The lookup yields null unless auto-zoom is on, the
            // round map is on and a player exists. With any of these off, the next tick inside a
            // camp is treated as leaving it.
            var me = Player.m_localPlayer;
            if (Time.unscaledTime >= _nextCampCheck)
            {
                _nextCampCheck = Time.unscaledTime + CampCheckEvery;
                var where = MapPrefs.CampAutoZoom != null && MapPrefs.CampAutoZoom.Value && MapPrefs.RoundOn && me != null
                    ? Camps.ZoomAreaCamp(me.transform.position, InCamp ? CampLeaveMargin : CampEnterMargin)
                    : null;
                _wantCamp = where != null;
                _campAt = where;
            }

            var want = _wantCamp;
            var now = mm.SmallZoom;
            // Any writer outside this method, the buttons or the wheel.
            var theirs = _campWritten > 0f && Mathf.Abs(now - _campWritten) > 1e-6f;
            // On entering, the current zoom becomes the user zoom and is saved at once as the
            // world zoom. Any pending world save is cancelled, so leaving returns to the zoom from
            // before the camp.
            if (want && !InCamp)
            {
                InCamp = true;
                _userZoom = now;
                if (Mathf.Abs(MapPrefs.Zoom.Value - now) > 1e-6f)
                {
                    MapPrefs.Zoom.Value = now;
                }

                _zoomSaveAt = 0f;
                _campIn = _campAt;
                _campTarget = CampTarget(_campIn, now);
                _campAnim = true;
            }
            else if (want && InCamp && _campAt != null && _campAt != _campIn)
            {
                // Walked into the next camp without coming out: its ward is another size,
                // so the target is read again.
                _campIn = _campAt;
                // Uses the stored user zoom rather than the current, camp-framed one, so the cap
                // inside CampTarget is still the world zoom.
                _campTarget = CampTarget(_campIn, _userZoom);
                _campAnim = true;
            }
            else if (!want && InCamp)
            {
                // On leaving, the zoom eases back to the one from before entry, and a pending
                // camp-zoom save is dropped.
                InCamp = false;
                _campIn = null;
                _campTarget = _userZoom;
                _campAnim = true;
                _campSaveAt = 0f;
            }
            else if (theirs)
            {
                // A manual zoom stops the ease, and inside a camp is remembered for camps.
                _campAnim = false;
                if (InCamp)
                {
                    // Each further manual change pushes the save one more second away, so only the
                    // zoom the user stops on is kept.
                    _campSaveAt = Time.unscaledTime + 1f;
                }
            }

            // Remembered only once the user has settled on it.
            if (InCamp && _campSaveAt > 0f && Time.unscaledTime >= _campSaveAt)
            {
                _campSaveAt = 0f;
                if (MapPrefs.CampZoom != null && Mathf.Abs(MapPrefs.CampZoom.Value - mm.SmallZoom) > 1e-6f)
                {
                    MapPrefs.CampZoom.Value = mm.SmallZoom;
                }
            }

            if (_campAnim)
            {
                // A frame-rate independent step. With dt of 1/60 s, k = 1 - e^(-5/60), about 0.08,
                // so each frame covers about 8% of the remaining log distance. Capping dt at 0.1 s
                // limits a hitch to about 39%.
                var k = 1f - Mathf.Exp(-CampZoomRate * Mathf.Min(Time.unscaledDeltaTime, 0.1f));
                // Interpolating the logarithms makes the steps equal ratios. Going from 0.01
                // toward 0.0033, the zoom shrinks by the same factor each frame rather than by
                // equal amounts.
                var v = Mathf.Exp(Mathf.Lerp(Mathf.Log(now), Mathf.Log(_campTarget), k));
                // Within 1% of the target the value snaps to it, so the ease ends instead of
                // creeping closer forever.
                if (Mathf.Abs(Mathf.Log(v / _campTarget)) < 0.01f)
                {
                    v = _campTarget;
                }

                mm.SmallZoom = v;
                // Read back after the write. If the applied value did not move from last frame,
                // the target lies outside the allowed range, and the ease stops instead of pushing
                // every frame.
                var applied = mm.SmallZoom;
                if (v == _campTarget || Mathf.Abs(applied - now) < 1e-7f)
                {
                    _campAnim = false;
                }
            }

            // Recording the written value lets the next tick tell this code's writes from anyone
            // else's. The value -1 turns that check off outside camps.
            _campWritten = InCamp || _campAnim ? mm.SmallZoom : -1f;
        }

        /// <summary>The saved camp zoom if there is one, else the camp's ward scaled by
        /// CampFill, never looser than the user's zoom and never closer than the floor.</summary>
        static float CampTarget(Camps.Camp camp, float userZoom)
        {
            // A saved camp zoom is used for every camp, whatever the ward's size. Otherwise, for a
            // ward radius of 40 m: 2 × 40 × 2.5 / 60000 ≈ 0.0033. That is above the 0.0012 floor,
            // so with a user zoom of 0.01 the result is 0.0033, but with a user zoom of 0.002 it
            // stays 0.002.
            if (MapPrefs.CampZoom != null && MapPrefs.CampZoom.Value > 0f)
            {
                return MapPrefs.CampZoom.Value;
            }

            // With no camp, the user zoom is divided by CampZoomFactor, e.g. 0.01 becomes about
            // 0.0029.
            var need = camp != null ? 2f * Camps.WardRadiusOf(camp) * CampFill / ZoomToMetres : userZoom / CampZoomFactor;
            return Mathf.Min(userZoom, Mathf.Max(need, TownZoomFloor));
        }

        /// <summary>
        /// _lastZoom is the zoom seen on the previous tick, used to detect changes. _vanillaMin is
        /// vanilla's recorded minimum, -1 until ExtendZoom first runs.
        /// </summary>
        static float _lastZoom = -1f, _vanillaMin = -1f;
        /// <summary>
        /// Runs on every LateTick that has a map and a player, before the round map's own checks,
        /// so restoring and saving the zoom also happen while the square map shows. The first call
        /// only restores the saved zoom. After that the camp logic runs first, and while it steers
        /// the zoom the world-zoom save is skipped.
        /// </summary>
        static void ZoomTick(Minimap mm)
        {
            if (MapPrefs.Zoom == null)
            {
                return;
            }

            ExtendZoom(mm);

            // The stored zoom is put back once, not every frame.
            if (!_zoomApplied)
            {
                _zoomApplied = true;
                // A stored value of zero or less means nothing was saved, and vanilla's zoom is
                // left as it is.
                if (MapPrefs.Zoom.Value > 0f)
                {
                    mm.SmallZoom = MapPrefs.Zoom.Value;
                }

                _lastZoom = mm.SmallZoom;
                return;
            }

            CampZoomTick(mm);
            if (InCamp || _campAnim)
            {
                _lastZoom = mm.SmallZoom;
                return;
            }

            var zoom = mm.SmallZoom;
            // Each change pushes the save one second later. Wheel turns at 10.0 s and 10.3 s lead
            // to a single save at 11.3 s.
            if (Mathf.Abs(zoom - _lastZoom) > 1e-6f)
            {
                _lastZoom = zoom;
                _zoomSaveAt = Time.unscaledTime + 1f;
            }
            else if (_zoomSaveAt > 0f && Time.unscaledTime >= _zoomSaveAt)
            {
                _zoomSaveAt = 0f;
                if (Mathf.Abs(MapPrefs.Zoom.Value - zoom) > 1e-6f)
                {
                    MapPrefs.Zoom.Value = zoom;
                }
            }
        }

        /// <summary>
        /// Creates the whole tree once. Sibling order is draw order: shadow, back and map come
        /// first, then pins, the player marker, arrows, the bezel over them, the plate, the N, the
        /// surround and the buttons on top. Layout sets every size and position afterwards. The
        /// root ends inactive, and LateTick turns it on.
        /// </summary>
        static void Build()
        {
            // The pools are emptied because their old images belong to the previous tree.
            Icons.Clear();
            Arrows.Clear();
            // Forces a Layout on the next frame.
            _layoutS = -1f;

            _root = UiKit.Rect("ValheimMMO_RoundMinimap", UiKit.Canvas, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(200f, 200f));
            var blocker = _root.gameObject.AddComponent<CanvasGroup>();
            blocker.blocksRaycasts = true;

            _shadow = UiKit.Img(UiKit.Rect("Shadow", _root, new Vector2(0.5f, 0.5f), new Vector2(0f, -2f), new Vector2(MinZoomDivisor, MinZoomDivisor)), KitSprites.Circle, new Color(0f, 0f, 0f, 0.3f));
            _back = UiKit.Img(UiKit.Rect("Back", _root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(MinZoomDivisor, MinZoomDivisor)), KitSprites.Circle, new Color(Theme.Ink.r, Theme.Ink.g, Theme.Ink.b, 0.97f));

            _discRt = UiKit.Rect("Map", _root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(MinZoomDivisor, MinZoomDivisor));
            _disc = _discRt.gameObject.AddComponent<DiscMap>();
            _disc.raycastTarget = false;

            // Mask fallback, pulled in by auto-detect when the mesh does not draw.
            _maskRt = UiKit.Rect("MapMask", _root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(MinZoomDivisor, MinZoomDivisor));
            var maskDisc = _maskRt.gameObject.AddComponent<Image>();
            maskDisc.sprite = KitSprites.Circle;
            maskDisc.raycastTarget = false;
            var mask = _maskRt.gameObject.AddComponent<Mask>();
            // The circle only clips its child image. With showMaskGraphic off, the circle itself
            // is not drawn.
            mask.showMaskGraphic = false;
            var imgRt = UiKit.Rect("Image", _maskRt, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(MinZoomDivisor, MinZoomDivisor));
            // Stretched to fill the mask, so the raw image follows whatever size Layout gives the
            // mask.
            imgRt.anchorMin = Vector2.zero;
            imgRt.anchorMax = Vector2.one;
            imgRt.offsetMin = Vector2.zero;
            imgRt.offsetMax = Vector2.zero;
            _maskImg = imgRt.gameObject.AddComponent<RawImage>();
            _maskImg.raycastTarget = false;
            // Stays off until DrawMap picks the mask renderer.
            _maskRt.gameObject.SetActive(false);

            _pinLayer = UiKit.Rect("Pins", _root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1f, 1f));

            var meRt = UiKit.Rect("Me", _root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(MinZoomDivisor, MinZoomDivisor));
            // Uses vanilla's player marker sprite when MapIcons returns one, else MapIcons.Me().
            _me = UiKit.Img(meRt, MapIcons.VanillaMarker() ?? MapIcons.Me(), Color.white);
            _me.preserveAspect = true;

            // Above the marker, below the bezel.
            _arrowLayer = UiKit.Rect("Arrows", _root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1f, 1f));

            // Drawn after the map, so it frames it.
            _bezel = UiKit.Img(UiKit.Rect("Bezel", _root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(MinZoomDivisor, MinZoomDivisor)), MapIcons.Bezel(), Theme.Gold);

            _plateRt = UiKit.Rect("NoMap", _root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(MinZoomDivisor, MinZoomDivisor));
            UiKit.Plate(_plateRt, 0.92f, false);
            _plateText = UiKit.Fill(_plateRt, "", TextStyle.Hud, Theme.TextDim, TextAnchor.MiddleCenter, 6f, 2f, 6f, 2f);
            _plateText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _plateText.resizeTextForBestFit = true;
            _plateText.resizeTextMinSize = 8;
            // Stays hidden until SetPlate gives it text.
            _plateRt.gameObject.SetActive(false);
            _plateShown = null;

            // A bare N on the rim.
            _north = UiKit.MakeText(_root, "N", TextStyle.HudName, Theme.GoldBright, TextAnchor.MiddleCenter);
            _north.horizontalOverflow = HorizontalWrapMode.Overflow;

            // The surround. Two plates and two text lines.
            _bannerBg = Plate("Banner");
            _banner = Band(_bannerBg, Theme.GoldBright);
            _coordsBg = Plate("Coords");
            _coords = Band(_coordsBg, Theme.Text);

            // The buttons on the rim; their tips say what each one does.
            _zoomIn = MapUi.RoundButton(_root, "ZoomIn", null, "+", () => ZoomBy(0.7f), () => "Zoom in\nOr turn the mouse wheel over the map");
            _zoomOut = MapUi.RoundButton(_root, "ZoomOut", null, "-", () => ZoomBy(1f / 0.7f), () => "Zoom out\nOr turn the mouse wheel over the map");
            _rotate = MapUi.RoundButton(_root, "Rotate", MapIcons.Compass(), null, () => { if (MapPrefs.Rotate != null) MapPrefs.Rotate.Value = !MapPrefs.Rotate.Value; }, () => MapPrefs.Rotate != null && MapPrefs.Rotate.Value ? "Map turns with you\nClick: north is up" : "North is up\nClick: the map turns with you");
            _bigMap = MapUi.RoundButton(_root, "BigMap", MapIcons.BigMapButton(), null, () => { if (Minimap.instance != null) Minimap.instance.SetMapMode(Minimap.MapMode.Large); }, () => "Big map\nCtrl+click sets a waypoint, Alt+click pings your party");
            _filter = MapUi.RoundButton(_root, "Filters", MapIcons.FilterButton(), null, () => { if (MapPrefs.PanelOpen != null) MapPrefs.PanelOpen.Value = true; if (Minimap.instance != null) Minimap.instance.SetMapMode(Minimap.MapMode.Large); }, () => "Map filters\nChoose what the maps show");
            _gather = MapUi.RoundButton(_root, "Track", MapIcons.GatherOff(), null, () => MapGather.Cycle(), GatherTip);
            // A click shows the tip's text, flattened onto one line, through the mail client.
            _mail = MapUi.RoundButton(_root, "Mail", MapIcons.Service(ServiceKind.Mailbox), null, () => Social.MailClient.Show(MailTip().Replace("\n", ". ")), MailTip);
            // Lit from the start. SlowUpdate shows the button only while there is unread mail, and
            // resetting _mailShown makes its next check apply the count.
            _mail.SetLit(true);
            _mail.Rt.gameObject.SetActive(false);
            _mailShown = -1;

            _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// One letter reads "You have new mail". Any other count is spelled out, e.g. 3 gives "You
        /// have 3 unread letters".
        /// </summary>
        static string MailTip()
        {
            var n = Social.MailClient.Unread;
            return (n == 1 ? "You have new mail" : $"You have {n} unread letters") + "\nRead it at a mailbox in any camp";
        }

        static RectTransform Plate(string name)
        {
            // A plate on the root at 0.9 opacity. Layout sets where it sits and how big it is.
            var rt = UiKit.Rect(name, _root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(MinZoomDivisor, MinZoomDivisor));
            UiKit.Plate(rt, 0.9f, false);
            return rt;
        }

        static Text Band(RectTransform back, UnityEngine.Color color)
        {
            // Text filling the plate with 6 units of side padding. Best fit may shrink it down to
            // 8, never above the size Layout sets.
            var t = UiKit.Fill(back, "", TextStyle.Hud, color, TextAnchor.MiddleCenter, 6f, 0f, 6f, 0f);
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.resizeTextForBestFit = true;
            t.resizeTextMinSize = 8;
            return t;
        }

        /// <summary>
        /// The tip is picked in order: locked first, then Skinning's beast stage text, then the
        /// tracked profession, else tracking off.
        /// </summary>
        static string GatherTip()
        {
            if (!MapGather.CanTrack) return "Resource tracking\nReach 60 in a gathering profession (Mining, Herbalism, Logging or Skinning) to see its resources here";
            if (MapGather.Current == ValheimMMO.Professions.GatherProfession.Skinning) return MapBeasts.StageText(Player.m_localPlayer) + $"\nWithin {(int)MapGather.Range} m. Click for the next";
            if (MapGather.Current != null) return $"Tracking {MapGather.Current}\nResources within {(int)MapGather.Range} m. Click for the next";
            return $"Resource tracking is off\nClick to show the resources of a gathering profession you know, within {(int)MapGather.Range} m";
        }

        /// <summary>
        /// Sets only position and size. Pivot and anchors stay as created.
        /// </summary>
        static void PlaceCenter(RectTransform rt, Vector2 pos, float w, float h)
        {
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// Worked for s = 200: band 22, button 22, radius 76, so the disc is 152 across. The marker
        /// is max(20, min(36, 22.8)) = 22.8, the fonts are 15 (14.52 rounded), and the buttons
        /// centre 80.56 from the middle. The banner's centre sits half a band below the top edge,
        /// and the coordinate line mirrors it at the bottom.
        /// </summary>
        static void Layout(float s)
        {
            _layoutS = s;
            Side = s;
            Metrics(s, out var radius, out var band, out var button);
            _r = radius;
            var d = 2f * radius;
            _root.sizeDelta = new Vector2(s, s);
            // The shadow is 6 units wider and 2 units lower than the back, so it shows as a rim
            // along the lower edge.
            PlaceCenter(_shadow.rectTransform, new Vector2(0f, -2f), d + 6f, d + 6f);
            PlaceCenter(_back.rectTransform, Vector2.zero, d, d);
            PlaceCenter(_discRt, Vector2.zero, d, d);
            PlaceCenter(_maskRt, Vector2.zero, d, d);
            // The bezel is larger than the disc so that its ring overlaps the map's edge.
            PlaceCenter(_bezel.rectTransform, Vector2.zero, d / 0.91015625f, d / 0.91015625f);
            var meSize = Mathf.Clamp(radius * 0.30f, 20f, 36f);
            PlaceCenter(_me.rectTransform, Vector2.zero, meSize, meSize);
            // The plate spans 78% of the disc's width and is at least 1.6 bands tall.
            PlaceCenter(_plateRt, Vector2.zero, d * 0.78f, Mathf.Max(band * 1.6f, d * 0.24f));
            _plateText.fontSize = Mathf.Min(18, Mathf.RoundToInt(band * 0.66f));
            _plateText.resizeTextMaxSize = _plateText.fontSize;

            PlaceCenter(_bannerBg, new Vector2(0f, s * 0.5f - band / 2f), s * 0.8f, band);
            PlaceCenter(_coordsBg, new Vector2(0f, -(s * 0.5f - band / 2f)), s * 0.8f, band);
            var font = Mathf.Min(18, Mathf.RoundToInt(band * 0.66f));
            _banner.fontSize = font;
            _banner.resizeTextMaxSize = font;
            _coords.fontSize = font;
            _coords.resizeTextMaxSize = font;

            // The N's font is 60% of a button diameter, kept between 9 and 20.
            _north.fontSize = Mathf.Max(9, Mathf.Min(20, Mathf.RoundToInt(button * 0.6f)));
            _north.rectTransform.sizeDelta = new Vector2(button, button);

            // The buttons sit on a ring just beyond the map's rim.
            var rim = radius * RimGap;
            // Angles run clockwise from the top. 315 is upper-left, 270 left and 225 lower-left
            // for zoom in, rotate and zoom out; 45, 90 and 135 run down the right side. Mail at
            // 112.5 falls between filter and gather.
            PlaceButton(_zoomIn, 315f, rim, button);
            PlaceButton(_rotate, 270f, rim, button);
            PlaceButton(_zoomOut, 225f, rim, button);
            PlaceButton(_bigMap, 45f, rim, button);
            PlaceButton(_filter, 90f, rim, button);
            PlaceButton(_gather, 135f, rim, button);
            // A little smaller than the others.
            PlaceButton(_mail, 112.5f, rim, button * 0.85f);
        }

        /// <summary>
        /// Using sin for x and cos for y puts 0° at the top and turns clockwise: 90° gives (radius,
        /// 0), to the right.
        /// </summary>
        static void PlaceButton(MapUi.RoundBtn b, float degrees, float radius, float size)
        {
            var rad = degrees * Mathf.Deg2Rad;
            b.Rt.anchoredPosition = new Vector2(Mathf.Sin(rad), Mathf.Cos(rad)) * radius;
            b.SetSize(size);
        }

        /// <summary>
        /// The map's radius, the band of the surround it leaves, and the diameter of
        /// each button, all for the slot side. One place, because the layout and the
        /// reader both need them.
        /// </summary>
        public static void Metrics(float s, out float radius, out float band, out float button)
        {
            // The radius is the smaller of what fits between the two bands with 4 units spare and
            // what leaves a button's room on the ring, but never below 10. For s = 300: band 26,
            // button 26, the first bound is 122 and the second 274 / 2.12 ≈ 129.2, so the radius
            // is 122. For s = 200 the first bound, 76, also wins.
            band = Mathf.Min(BandUnits, s * BandCap);
            button = Mathf.Min(ButtonUnits, s * ButtonCap);
            radius = Mathf.Max(MinZoomDivisor, Mathf.Min((s - 2f * band - 4f) / 2f, (s - button) / 2.12f));
        }

        /// <summary>A button's centre on the rim, for the ring buttons a mod adds.</summary>
        public static Vector2 ButtonSpot(float s, float degrees)
        {
            // Uses the same angle convention and ring radius as PlaceButton, so a button placed
            // here lines up with the built-in ones. The side is in canvas units, as with Layout.
            Metrics(s, out var radius, out _, out _);
            var rad = degrees * Mathf.Deg2Rad;
            return new Vector2(Mathf.Sin(rad), Mathf.Cos(rad)) * (radius * RimGap);
        }

        // The surround is refreshed on a quarter-second clock, the vanilla culling every two seconds.
        static float _nextSlow, _nextCull;
        /// <summary>
        /// Whether HideVanilla has culled vanilla's small map. Each flip notifies MapFilter.
        /// </summary>
        static bool _vanillaHidden;

        /// <summary>
        /// Leaving the root active keeps m_smallRoot.activeInHierarchy true, which LateTick
        /// requires, and LateTick measures the slot from that root. The renderer list is fetched
        /// again on each pass, so renderers added since the last pass are culled too. The pin,
        /// pin-name and wind objects are only toggled when their state differs.
        /// </summary>
        static void HideVanilla(Minimap mm, bool hide)
        {
            if (mm.m_smallRoot == null)
            {
                return;
            }

            // Cull the renderers rather than switching the small map's root off.
            mm.m_smallRoot.GetComponentsInChildren(true, Renderers);
            for (var i = 0; i < Renderers.Count; i++)
            {
                Renderers[i].cull = hide;
            }

            if (mm.m_pinRootSmall != null && mm.m_pinRootSmall.gameObject.activeSelf == hide)
            {
                mm.m_pinRootSmall.gameObject.SetActive(!hide);
            }

            if (mm.m_pinNameRootSmall != null && mm.m_pinNameRootSmall.gameObject.activeSelf == hide)
            {
                mm.m_pinNameRootSmall.gameObject.SetActive(!hide);
            }

            if (mm.m_windMarker != null && mm.m_windMarker.gameObject.activeSelf == hide)
            {
                mm.m_windMarker.gameObject.SetActive(!hide);
            }

            if (_vanillaHidden != hide)
            {
                _vanillaHidden = hide;
                MapFilter.Changed();
            }
        }

        /// <summary>
        /// Grows the pool up to index i, and replaces an entry whose image has been destroyed,
        /// which Unity reports as null. Callers can then use any index. New images are white and
        /// have no sprite.
        /// </summary>
        static Image PoolImage(List<Image> pool, int i, Transform layer, string name)
        {
            while (pool.Count <= i)
            {
                var rt = UiKit.Rect(name, layer, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(MinZoomDivisor, MinZoomDivisor));
                pool.Add(UiKit.Img(rt, null, Color.white));
            }

            if (pool[i] == null)
            {
                var rt2 = UiKit.Rect(name, layer, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(MinZoomDivisor, MinZoomDivisor));
                pool[i] = UiKit.Img(rt2, null, Color.white);
            }

            return pool[i];
        }

        /// <summary>
        /// The per-frame entry. ZoomTick runs before the round-map checks, so zoom handling
        /// continues while the round map is off. Build runs only after every check passes. The slot
        /// is measured before Layout, and Layout runs before DrawMap, which reads _r.
        /// </summary>
        public static void LateTick()
        {
            var mm = Minimap.instance;
            var me = Player.m_localPlayer;
            if (mm == null || me == null || Core.Headless.Is)
            {
                Hide(mm);
                return;
            }

            ZoomTick(mm);

            if (!MapPrefs.RoundOn || UiKit.Canvas == null || mm.m_mode != Minimap.MapMode.Small || mm.m_smallRoot == null
                || !mm.m_smallRoot.activeInHierarchy || Hud.IsUserHidden() || mm.m_mapImageSmall == null)
            {
                Hide(mm);
                return;
            }

            if (_root == null)
            {
                Build();
            }

            if (!_root.gameObject.activeSelf)
            {
                _root.gameObject.SetActive(true);

                // Coming back from hidden, both clocks run at once.
                _nextSlow = 0f;
                _nextCull = 0f;
            }

            Active = true;
            if (Time.unscaledTime >= _nextCull)
            {
                _nextCull = Time.unscaledTime + 2f;
                HideVanilla(mm, true);
            }

            if (Time.unscaledTime >= _nextSlow)
            {
                _nextSlow = Time.unscaledTime + 0.25f;
                // Slot keeps its last non-empty measurement, so a frame in which vanilla's root
                // draws nothing does not lose it.
                var bounds = UiFit.Drawn(mm.m_smallRoot.transform);
                if (!bounds.Empty)
                {
                    Slot = bounds;
                }

                SlowUpdate(me);
            }

            // Until a slot has been measured there is nothing to fit into, so the root stays
            // hidden.
            if (Slot.Empty)
            {
                _root.gameObject.SetActive(false);
                Active = false;
                return;
            }

            // A square, the smaller side of the drawn slot.
            var uiScale = Mathf.Max(0.0001f, _root.lossyScale.x);
            var s = Mathf.Min(Slot.X1 - Slot.X0, Slot.Y1 - Slot.Y0) / uiScale;
            // Lays out again only when the side moves by more than half a unit, so small float
            // drift does not resize everything each frame.
            if (Mathf.Abs(s - _layoutS) > 0.5f)
            {
                Layout(s);
            }

            // The slot's own centre.
            var center = new Vector3((Slot.X0 + Slot.X1) / 2f, (Slot.Y0 + Slot.Y1) / 2f, 0f);
            // Moved only when more than half a pixel off; 0.25 is that distance squared.
            if ((_root.position - center).sqrMagnitude > 0.25f)
            {
                _root.position = center;
            }

            DrawMap(mm, me, uiScale);
            Wheel(mm, uiScale);
        }

        /// <summary>
        /// Clears Active and InteriorShown on each call. With the round map off, the small map
        /// showing and a battle blocking the map, vanilla stays culled, refreshed every two
        /// seconds. Otherwise a culled vanilla map is restored when the round map is off or the
        /// mode is small. With the round map on in the large mode, the cull stays in place.
        /// </summary>
        static void Hide(Minimap mm)
        {
            if (_root != null && _root.gameObject.activeSelf)
            {
                _root.gameObject.SetActive(false);
            }

            Active = false;
            InteriorShown = false;

            // With the round map off, the vanilla small map is still hidden while a battle
            // blocks the map, and the culling is repeated every two seconds.
            if (mm != null && !MapPrefs.RoundOn && mm.m_mode == Minimap.MapMode.Small && PvpNoMap.Blocked)
            {
                if (!_vanillaHidden || Time.unscaledTime >= _nextCull)
                {
                    _nextCull = Time.unscaledTime + 2f;
                    HideVanilla(mm, true);
                }

                return;
            }

            if (_vanillaHidden && mm != null && (!MapPrefs.RoundOn || mm.m_mode == Minimap.MapMode.Small))
            {
                HideVanilla(mm, false);
            }
        }

        /// <summary>What the surround shows, on the quarter-second clock.</summary>
        static void SlowUpdate(Player me)
        {
            // Indoors the banner shows the interior's name or "Underground". Outside it shows the
            // zone for the biome under the player, e.g. a zone named Foo with levels 1 to 10 gives
            // "Foo  Lv 1-10", or the biome's own name when no zone matches.
            var pos = me.transform.position;
            var place = "";
            if (InteriorMap.Inside)
            {
                place = string.IsNullOrEmpty(InteriorMap.Name) ? "Underground" : InteriorMap.Name;
            }
            else if (WorldGenerator.instance != null)
            {
                // The zone and its level band, else the biome's name.
                var zone = Zones.ForBiome(WorldGenerator.instance.GetBiome(pos));
                place = zone != null
                    ? $"{zone.Name}  Lv {zone.Min}-{zone.Max}"
                    : WorldGenerator.instance.GetBiome(pos).ToString();
            }

            if (place != _bannerShown)
            {
                _bannerShown = place;
                _banner.text = place;
            }

            // The coordinate line is hidden while a battle blocks the map.
            var show = MapPrefs.CoordsOn && !PvpNoMap.Blocked;
            if (_coordsBg.gameObject.activeSelf != show)
            {
                _coordsBg.gameObject.SetActive(show);
            }

            if (show)
            {
                var far = MapWaypoint.DistanceFrom(pos);
                // Rounded x and z, e.g. "x 123   z -45". The waypoint distance is appended only
                // when DistanceFrom returns zero or more.
                var shown = $"x {Mathf.RoundToInt(pos.x)}   z {Mathf.RoundToInt(pos.z)}" + (far < 0f ? "" : "  ·  waypoint " + MapWaypoint.DistanceText(far));
                if (shown != _coordsShown)
                {
                    _coordsShown = shown;
                    _coords.text = shown;
                }
            }

            // None when the tracker option is off, which hides the button. Locked when no
            // profession qualifies. Off when nothing is tracked. Otherwise the profession's own
            // state.
            var state = !MapPrefs.GatherOn.Value ? GatherState.None
                : !MapGather.CanTrack ? GatherState.Locked
                : MapGather.Current == null ? GatherState.Off
                : GatherState.Mining + (int)MapGather.Current.Value;
            if (_gather.Rt.gameObject.activeSelf != (state != GatherState.None))
            {
                _gather.Rt.gameObject.SetActive(state != GatherState.None);
            }

            if (state != _gatherShown)
            {
                _gatherShown = state;
                // Locked sorts after Skinning, so it has to be excluded explicitly.
                var on = state >= GatherState.Mining && state != GatherState.Locked;
                _gather.SetIcon(on ? MapIcons.Gather(MapGather.Current.Value) : MapIcons.GatherOff(),
                    state == GatherState.Locked ? new Color(1f, 1f, 1f, 0.4f) : Color.white);
                _gather.SetLit(on);
            }


            var unread = Social.MailClient.Unread;
            if (unread != _mailShown)
            {
                _mailShown = unread;
                _mail.Rt.gameObject.SetActive(unread > 0);
            }

            // Set on every slow tick, since the setting can change through the button or outside
            // this class.
            _rotate.SetLit(MapPrefs.Rotate != null && MapPrefs.Rotate.Value);
        }

        /// <summary>
        /// The wheel over the map zooms it.
        /// </summary>
        static void Wheel(Minimap mm, float scale)
        {
            // Does nothing while the cursor is hidden. The cursor must lie inside the disc, and
            // since _r is in canvas units it is multiplied by the UI scale to compare with screen
            // pixels. Scrolling up zooms in by 0.8 and scrolling down out by 1.25, its inverse.
            if (!Cursor.visible || _discRt == null)
            {
                return;
            }

            var scroll = ZInput.GetMouseScrollWheel();
            if (Mathf.Abs(scroll) < 0.001f)
            {
                return;
            }

            // Only within the disc.
            var cursor = ZInput.pointerPosition;
            var center = _root.position;
            if ((new Vector2(cursor.x, cursor.y) - new Vector2(center.x, center.y)).magnitude > _r * scale)
            {
                return;
            }

            ZoomBy(scroll > 0f ? 0.8f : 1.25f);
        }

        /// <summary>
        /// Mesh by default, and the mask where the mesh cannot draw the map. Decided
        /// once, with the reason logged.
        /// </summary>
        static void CheckRenderer(Material mat, Texture tex)
        {
            // A Mask or Mesh setting in the config wins on every call. In Auto, once switched to
            // the mask it stays there. Otherwise the mesh is used, and a null material or an
            // unsupported shader switches at once. A missing texture switches only after 60 frames
            // with a valid material. Past that count the checks stop and the mesh stays.
            var want = MapPrefs.Renderer != null ? (MinimapRenderer)MapPrefs.Renderer.Value : MinimapRenderer.Auto;
            if (want == MinimapRenderer.Mask)
            {
                _useMask = true;
                _rendererNote = "mask (config)";
                return;
            }

            if (want == MinimapRenderer.Mesh)
            {
                _useMask = false;
                _rendererNote = "mesh (config)";
                return;
            }

            if (_autoSwitched)
            {
                _useMask = true;
                return;
            }

            _useMask = false;
            _rendererNote = "mesh (auto)";
            if (_checkFrames > 60)
            {
                return;
            }

            string why = null;
            if (mat == null)
            {
                why = "the minimap material is null";
            }
            else if (mat.shader == null || !mat.shader.isSupported)
            {
                why = "the map shader is not supported";
            }
            else if (++_checkFrames > 60 && tex == null)
            {
                why = "the map has no texture after 60 frames";
            }

            if (why != null)
            {
                _autoSwitched = true;
                _useMask = true;
                _rendererNote = "mask (auto: " + why + ")";
                Plugin.Log.LogWarning("RoundMinimap: " + why + "; using the mask renderer");
            }
        }

        /// <summary>
        /// Paints the map under the disc. The texture and material are vanilla's, this
        /// only decides where the window sits and in which direction it turns.
        /// </summary>
        static void DrawMap(Minimap mm, Player me, float scale)
        {
            // The zoom is a fraction of the map texture's width, so zoom × texture size × pixel
            // size is the width of the view in metres.
            var raw = mm.m_mapImageSmall;
            var mat = raw.material;
            // The texture comes from the raw image, or from the material's main texture when the
            // image has none.
            var tex = raw.texture != null ? raw.texture : mat != null ? mat.mainTexture : null;
            CheckRenderer(mat, tex);
            var zoom = mm.SmallZoom;
            var pos = me.transform.position;
            var inPvp = PvpNoMap.Blocked;

            // Inside a dungeon the disc shows the dungeon's own sheet, and the world map
            // is not drawn.
            var indoors = !inPvp && InteriorMap.Inside;
            var sheet = InteriorMap.Small;
            if (indoors)
            {
                // Asks the interior map to prepare its small sheet.
                InteriorMap.WantSmall = true;
            }

            // The interior is drawn only once its sheet is ready with a texture. Until then the
            // disc shows nothing, and the plate may say so.
            var interior = indoors && sheet.Ready && sheet.Tex != null;
            InteriorShown = interior;
            SetPlate(inPvp ? "The map is useless amid the battle" : indoors && InteriorMap.ShowPlate(sheet) ? "No map in here" : null);
            // Outside battle the map draws in the open world, and indoors only with a ready sheet.
            var drawMap = !inPvp && (!indoors || interior);

            // The mask is not used indoors; the interior sheet goes through the disc.
            var useMask = _useMask && !indoors;
            // Indoors the view spans a quarter of the world width, clamped to 24 to 88 m. A 400 m
            // world view gives 100, clamped to 88.
            var worldMetres = indoors
                ? Mathf.Clamp(zoom * mm.m_textureSize * mm.m_pixelSize * 0.25f, 24f, 88f)
                : zoom * mm.m_textureSize * mm.m_pixelSize;
            InteriorMetres = indoors ? worldMetres : 0f;
            // While the map draws, exactly one of the disc and the mask is active; otherwise
            // neither is.
            if (_discRt.gameObject.activeSelf != (drawMap && !useMask))
            {
                _discRt.gameObject.SetActive(drawMap && !useMask);
            }

            if (_maskRt.gameObject.activeSelf != (drawMap && useMask))
            {
                _maskRt.gameObject.SetActive(drawMap && useMask);
            }

            if (interior)
            {
                // The interior sheet draws with the default material.
                if (_disc.Tex != sheet.Tex)
                {
                    _disc.Tex = sheet.Tex;
                    _disc.SetAllDirty();
                }

                if (_disc.material != _disc.defaultMaterial)
                {
                    // Setting null returns the disc to its default material in place of vanilla's
                    // map material.
                    _disc.material = null;
                }

                _disc.SetUv(InteriorMap.UvFor(sheet, pos, worldMetres));
            }
            else if (!indoors)
            {
                MapMath.WorldToMap(pos, mm.m_textureSize, mm.m_pixelSize, out var mx, out var my);
                // A UV window zoom wide, centred on the player's map coordinate. A player at 0.5,
                // 0.5 with zoom 0.02 reads 0.49 to 0.51 on both axes.
                var uv = new Rect(mx - zoom / 2f, my - zoom / 2f, zoom, zoom);
                if (useMask)
                {
                    if (_maskImg.texture != tex)
                    {
                        _maskImg.texture = tex;
                    }

                    if (mat != null && _maskImg.material != mat)
                    {
                        _maskImg.material = mat;
                    }

                    if (_maskImg.uvRect != uv)
                    {
                        _maskImg.uvRect = uv;
                    }
                }
                else
                {
                    if (_disc.Tex != tex)
                    {
                        _disc.Tex = tex;
                        _disc.SetAllDirty();
                    }

                    if (mat != null && _disc.material != mat)
                    {
                        _disc.material = mat;
                    }

                    _disc.SetUv(uv);
                }
            }

            // During a battle the marker and the N are hidden, every pin and arrow is hidden, and
            // drawing stops there.
            if (_me.gameObject.activeSelf == inPvp)
            {
                _me.gameObject.SetActive(!inPvp);
            }

            if (_north.gameObject.activeSelf == inPvp)
            {
                _north.gameObject.SetActive(!inPvp);
            }

            if (inPvp)
            {
                for (var i = 0; i < Icons.Count; i++)
                {
                    if (Icons[i] != null && Icons[i].gameObject.activeSelf)
                    {
                        Icons[i].gameObject.SetActive(false);
                    }
                }

                for (var i = 0; i < Arrows.Count; i++)
                {
                    if (Arrows[i] != null && Arrows[i].gameObject.activeSelf)
                    {
                        Arrows[i].gameObject.SetActive(false);
                    }
                }

                IconsDrawn = ArrowsDrawn = 0;
                return;
            }

            // Camera yaw. With the rotate option on, the disc turns by it so the view direction
            // stays up. Otherwise north stays up and the marker turns by -yaw instead.
            var yaw = Utils.GetMainCamera() != null ? Utils.GetMainCamera().transform.eulerAngles.y : 0f;
            var north = MapPrefs.Rotate != null && MapPrefs.Rotate.Value;
            var discYaw = north ? yaw : 0f;
            // The same turn as the disc's z rotation, applied to the pin offsets below so pins
            // keep their place on the turned sheet.
            var sin = Mathf.Sin(discYaw * Mathf.Deg2Rad);
            var cos = Mathf.Cos(discYaw * Mathf.Deg2Rad);
            var sheetRotation = Quaternion.Euler(0f, 0f, discYaw);
            if (_discRt.localRotation != sheetRotation)
            {
                _discRt.localRotation = sheetRotation;
            }

            if (_maskRt.localRotation != sheetRotation)
            {
                _maskRt.localRotation = sheetRotation;
            }

            var markerRotation = Quaternion.Euler(0f, 0f, north ? 0f : -yaw);
            if (_me.rectTransform.localRotation != markerRotation)
            {
                _me.rectTransform.localRotation = markerRotation;
            }

            if (_ringSprite == null)
            {
                _ringSprite = MapIcons.BeastRing();
            }

            // The N follows the turn.
            var compassRadius = _r * 0.86f;
            // (0, 1) turned by discYaw, which is the sheet's north, placed at 86% of the radius.
            _north.rectTransform.anchoredPosition = new Vector2(-sin, cos) * compassRadius;

            // 21% of the radius, kept between 14 and 26; a radius of 76 gives 15.96.
            var pinSize = Mathf.Clamp(_r * 0.21f, 14f, 26f);

            // Arrows hang on the rim and run a little bigger than the pins.
            var arrowSize = Mathf.Clamp(_r * 0.26f, 18f, 30f);

            // Canvas units per metre. With a radius of 76 and a 400 m view this is 0.38, so a pin
            // 100 m east sits 38 units right before the turn.
            var pixelDegree = 2f * _r / worldMetres;
            // A pin counts as inside only if its whole icon fits within the disc.
            var limit = _r - pinSize * 0.5f;
            var icons = 0;
            var arrows = 0;

            var overlays = MapFilter.Pins(mm);
            if (overlays != null)
            for (var i = 0; i < overlays.Count; i++)
            {
                var blip = overlays[i];
                if (blip.m_icon == null)
                {
                    continue;
                }

                if (blip.m_worldSize > 0f)
                {
                    continue; // area shapes are the world map's
                }

                if (!MapFilter.Visible(mm, blip))
                {
                    continue;
                }

                // World x maps to the disc's x and world z to its y, scaled to canvas units around
                // the player.
                var fx = (blip.m_pos.x - pos.x) * pixelDegree;
                var fy = (blip.m_pos.z - pos.z) * pixelDegree;
                var x = fx * cos - fy * sin;
                var y = fx * sin + fy * cos;
                // Squared length, compared against the squared limit to avoid a square root for
                // pins drawn inside.
                var dist = x * x + y * y;

                if (dist <= limit * limit)
                {
                    var img = PoolImage(Icons, icons++, _pinLayer, "Pin");
                    if (!img.gameObject.activeSelf)
                    {
                        img.gameObject.SetActive(true);
                    }

                    if (img.sprite != blip.m_icon)
                    {
                        img.sprite = blip.m_icon;
                    }

                    var position = new Vector2(x, y);
                    if (img.rectTransform.anchoredPosition != position)
                    {
                        img.rectTransform.anchoredPosition = position;
                    }

                    // The beast ring reads bigger and with a slow breath; everything else
                    // keeps its size.
                    var ring = blip.m_icon == _ringSprite ? 1.1f + 0.25f * Mathf.Sin(Time.unscaledTime * 6f) : 1f;
                    var size = new Vector2(pinSize * ring, pinSize * ring);
                    if (img.rectTransform.sizeDelta != size)
                    {
                        img.rectTransform.sizeDelta = size;
                    }

                    var pinColor = Color.white;

                    // A shared pin someone else made is dimmed.
                    if (blip.m_ownerID != 0)
                    {
                        pinColor = new Color(0.7f, 0.7f, 0.7f, 0.8f);
                    }

                    // A waypoint ping fades with its own alpha.
                    for (var j = 0; j < MapWaypoint.Pings.Count; j++)
                    {
                        if (MapWaypoint.Pings[j].Pin == blip)
                        {
                            // If several pings point at the same pin, the last match sets the
                            // alpha.
                            pinColor.a = MapWaypoint.AlphaOf(MapWaypoint.Pings[j]);
                        }
                    }

                    if (img.color != pinColor)
                    {
                        img.color = pinColor;
                    }
                }
                else if (MapFilter.InfoOf(blip.m_icon) is { Arrow: true } info)
                {
                    var len = Mathf.Sqrt(dist);
                    // Inserts into the sorted list of the nearest eight. With eight held at 10 to
                    // 80, a pin at 35 starts at slot 7, overwrites 80, moves 70, 60, 50 and 40
                    // down one slot, and lands in slot 3.
                    int k = arrows < MaxArrows ? arrows : MaxArrows - 1;
                    if (arrows == MaxArrows && len >= ArrowDist[MaxArrows - 1])
                    {
                        continue; // beyond the nearest eight
                    }

                    while (k > 0 && ArrowDist[k - 1] > len)
                    {
                        ArrowDist[k] = ArrowDist[k - 1];
                        ArrowDir[k] = ArrowDir[k - 1];
                        ArrowColor[k] = ArrowColor[k - 1];
                        k--;
                    }

                    ArrowDist[k] = len;
                    ArrowDir[k] = new Vector2(x / len, y / len);
                    ArrowColor[k] = info.ArrowColor;
                    if (arrows < MaxArrows)
                    {
                        arrows++;
                    }
                }
            }

            // Pins left over from a busier frame are hidden.
            for (var i = icons; i < Icons.Count; i++)
            {
                if (Icons[i].gameObject.activeSelf)
                {
                    Icons[i].gameObject.SetActive(false);
                }
            }

            for (var i = 0; i < arrows; i++)
            {
                var img = PoolImage(Arrows, i, _arrowLayer, "Arrow");
                if (!img.gameObject.activeSelf)
                {
                    img.gameObject.SetActive(true);
                }

                // The sprite is set only when an image is new, using the same vanilla marker as
                // the player where available.
                if (img.sprite == null)
                {
                    img.sprite = MapIcons.VanillaMarker() ?? MapIcons.Arrow();
                    img.preserveAspect = true;
                }

                var dir = ArrowDir[i];
                // Placed just inside the rim, 0.55 arrow sizes in from it.
                img.rectTransform.anchoredPosition = dir * (_r - arrowSize * 0.55f);

                if (img.rectTransform.sizeDelta != new Vector2(arrowSize, arrowSize))
                {
                    img.rectTransform.sizeDelta = new Vector2(arrowSize, arrowSize);
                }

                // The sprite points up, so 90° is taken off the atan2 angle. A direction of (1, 0)
                // gives -90°, pointing right.
                img.rectTransform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f);
                if (img.color != ArrowColor[i])
                {
                    img.color = ArrowColor[i];
                }
            }

            for (var i = arrows; i < Arrows.Count; i++)
            {
                if (Arrows[i].gameObject.activeSelf)
                {
                    Arrows[i].gameObject.SetActive(false);
                }
            }

            IconsDrawn = icons;
            ArrowsDrawn = arrows;
        }

        /// <summary>
        /// Null hides the plate. The battle message is recognised by exact text to get the danger
        /// colour, so both places must keep the same wording.
        /// </summary>
        static void SetPlate(string text)
        {
            if (text == _plateShown)
            {
                return;
            }

            _plateShown = text;
            if (text != null)
            {
                _plateText.text = text;
                _plateText.color = text == "The map is useless amid the battle" ? Theme.TextDanger : Theme.TextDim;
            }

            _plateRt.gameObject.SetActive(text != null);
        }

        /// <summary>
        /// A snapshot for diagnostics. Rectangles are screen boxes as integers, and a button reads
        /// null while it is hidden. The button group is null before Build has run.
        /// </summary>
        public static object State()
        {
            object Btn(MapUi.RoundBtn b) => b != null && b.Rt.gameObject.activeSelf ? (object)UiFit.ScreenBox(b.Rt).Ints : null;
            var mm = Minimap.instance;
            var rootBox = _root != null && _root.gameObject.activeSelf ? UiFit.ScreenBox(_root) : default(UiFit.Box);
            return new
            {
                on = MapPrefs.RoundOn,
                renderer = _rendererNote,
                mask = _useMask,
                active = Active,
                vanillaHidden = _vanillaHidden,
                slot = Slot.Ints,
                rootRect = rootBox.Ints,
                side = Side,
                campZoom = MapPrefs.CampZoom != null ? MapPrefs.CampZoom.Value : -1f,
                inCamp = InCamp,
                campAutoZoom = MapPrefs.CampAutoZoom != null && MapPrefs.CampAutoZoom.Value,
                smallZoom = mm != null ? mm.SmallZoom : -1f,
                savedZoom = MapPrefs.Zoom != null ? MapPrefs.Zoom.Value : -1f,
                rotate = MapPrefs.Rotate != null && MapPrefs.Rotate.Value,
                coords = MapPrefs.CoordsOn,
                banner = _bannerShown,
                coordsText = _coordsShown,
                icons = IconsDrawn,
                arrows = ArrowsDrawn,
                interior = InteriorShown,
                interiorMetres = InteriorMetres,
                plate = _plateShown,
                marker = _me != null && _me.gameObject.activeSelf,
                buttons = _root == null ? null : new
                {
                    zoomIn = Btn(_zoomIn),
                    zoomOut = Btn(_zoomOut),
                    rotate = Btn(_rotate),
                    bigMap = Btn(_bigMap),
                    filter = Btn(_filter),
                    gather = Btn(_gather),
                    mail = Btn(_mail),
                },
                bannerRect = _bannerBg != null ? UiFit.ScreenBox(_bannerBg).Ints : null,
                coordsRect = _coordsBg != null ? UiFit.ScreenBox(_coordsBg).Ints : null,
                discRect = _discRt != null ? UiFit.ScreenBox(_discRt).Ints : null,
                markerRect = _me != null ? UiFit.ScreenBox(_me.rectTransform).Ints : null,
                markerSize = _me == null ? 0f : _me.rectTransform.sizeDelta.x,
                radius = _r,
            };
        }

        /// <summary>
        /// Runs a button's own click handler by exact name. Names not in the list, and buttons not
        /// yet built, do nothing.
        /// </summary>
        public static void Click(string which)
        {
            switch (which)
            {
                case "zoomIn": _zoomIn?.Button.onClick.Invoke(); break;
                case "zoomOut": _zoomOut?.Button.onClick.Invoke(); break;
                case "rotate": _rotate?.Button.onClick.Invoke(); break;
                case "bigMap": _bigMap?.Button.onClick.Invoke(); break;
                case "filter": _filter?.Button.onClick.Invoke(); break;
                case "gather": _gather?.Button.onClick.Invoke(); break;
            }
        }
    }
}
