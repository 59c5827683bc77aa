/*
 * Draws a heading strip across the top of the HUD, with compass letters, tick marks and up to 40
 * markers for map pins, quest markers, the waypoint, allies and the nearest discovered camp. Tick
 * runs every frame. It builds the UI the first time the compass can show, hides it and hands the
 * event bar back when it can't, and sizes it to the canvas. Every quarter second Refresh refills
 * the shared Items array and _count from those sources. Each frame, Tick turns every item's
 * bearing into a horizontal offset from the camera yaw and records the results in LastDelta and
 * LastVisible, which State reports for the automation bridge. Reserved and Bottom tell other UI
 * where the strip ends.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ValheimMMO.UI;
using ValheimMMO.World;
using static ValheimMMO.World.Camps;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.Map;
// Like Skyrim's strip at the top: N NE E SE..., with pins, party, quests and the
// waypoint sliding past at your heading. Built once, updated in place.
public static class Compass
{
    public const float Height = 46f;
    public const float HalfFov = 80f;     // degrees each side of the heading
    public const float HideBehind = 125f; // behind that from heading → hidden
    public const float IconSize = 26f;
    /// <summary>
    /// Seconds of unscaled time between entry rebuilds in Refresh, so markers, names and distances
    /// can lag the player by up to this long.
    /// </summary>
    public const float RefreshEvery = 0.25f;
    /// <summary>
    /// Seconds between nearest-camp searches, which scan every camp and are kept off the faster
    /// refresh.
    /// </summary>
    public const float CampEvery = 2f;
    public const float CampMin = 40f;     // closer than this → the camp leaves the strip
    /// <summary>
    /// Add drops anything past this cap, so the order of sources in Refresh (pins, quests,
    /// waypoint, party, camp) decides which entries survive when there are too many.
    /// </summary>
    private const int Max = 40;
    /// <summary>
    /// One tick every 10 degrees and one letter every 45 degrees around the full circle.
    /// </summary>
    private const int Ticks = 36, Cards = 8;
    /// <summary>
    /// Index i sits at i * 45 degrees of yaw, so this order puts N at 0 and E at 90.
    /// </summary>
    private static readonly string[] CardNames = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

    /// <summary>
    /// Number of live entries at the front of Items; slots past it keep stale data and are never
    /// drawn.
    /// </summary>
    private static int _count;
    /// <summary>
    /// Due times in unscaled seconds; zero makes the next Tick run the work at once.
    /// </summary>
    private static float _nextRefresh, _nextCamp;
    /// <summary>
    /// Cached nearest discovered camp; null when none has been found.
    /// </summary>
    private static Camp _camp;

    // On while the player's pref and the server both allow it.
    public static bool On => MapPrefs.CompassOn != null && MapPrefs.CompassOn.Value
        && (MapPrefs.CompassServer == null || MapPrefs.CompassServer.Value);

    /// <summary>
    /// With Height 46 the event bar moves down 54 px while the strip shows.
    /// </summary>
    public static float Reserved => _shown ? Height + 8f : 0f; // event bar steps aside while we show
    /// <summary>
    /// Screen y of the strip's lower edge, worked out each shown frame from the root's world
    /// position less its scaled height.
    /// </summary>
    public static float Bottom { get; private set; } = -1f;     // screen px; -1 = hidden

    /// <summary>
    /// Snapshot taken in Refresh; Dist is rounded then, while the bearing is recomputed every frame
    /// from Pos.
    /// </summary>
    private struct Item
    {
        public Sprite Icon;
        public Vector3 Pos;
        public string Name;
        public CompassKind Kind;
        public int Dist;
    }

    private static readonly Item[] Items = new Item[Max];
    private static readonly List<Minimap.PinData> PinBuf = new List<Minimap.PinData>();
    private static readonly List<Minimap.PinData> QuestBuf = new List<Minimap.PinData>();
    /// <summary>
    /// Indexed like Items; written by Tick and only read by State.
    /// </summary>
    private static readonly float[] LastDelta = new float[Max];
    private static readonly bool[] LastVisible = new bool[Max];
    private static RectTransform _root, _strip;
    private static CanvasGroup _group;
    private static Image[] _ticks;
    private static Image[] _marks;
    private static Text[] _cards;
    private static Text _wpText;
    private static Text _hover;
    private static RectTransform _wpRt;
    private static RectTransform _hoverRt;
    private static float _width, _heading;
    /// <summary>
    /// Starts at -1 so the first shown Tick always writes the opacity to the canvas group.
    /// </summary>
    private static float _alpha = -1f;
    private static bool _shown;

    /// <summary>
    /// Creates the whole hierarchy once; Tick calls it only while _root is null and the compass may
    /// show, and later frames reuse these objects.
    /// </summary>
    private static void Build()
    {
        _root = UiKit.Rect("ValheimMMO_Compass", UiKit.Canvas, new Vector2(0.5f, 1f), new Vector2(0f, -4f),
            new Vector2(600f, Height), new Vector2(0.5f, 1f));
        _root.SetAsFirstSibling(); // behind the other HUD elements
        _group = _root.gameObject.AddComponent<CanvasGroup>();
        // The strip takes no clicks; hovering is found by a manual hit test against the mouse in
        // Tick.
        _group.blocksRaycasts = false;
        _group.interactable = false;
        UiKit.Plate(_root, 0.55f, false);

        _strip = UiKit.Rect("Strip", _root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(584f, 42f));
        // Clips ticks, letters and markers to the strip as they slide past its ends.
        _strip.gameObject.AddComponent<RectMask2D>();

        _ticks = new Image[Ticks];
        for (int i = 0; i < Ticks; i++)
        {
            // Every third tick is 9 px tall instead of 5, which makes every 30 degrees stand out.
            RectTransform r = UiKit.Rect("Tick" + i, _strip, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(1.5f, i % 3 == 0 ? 9f : 5f), new Vector2(0.5f, 1f));
            _ticks[i] = UiKit.Img(r, null, Theme.TextDim, false);
        }
        _cards = new Text[Cards];
        for (int i = 0; i < Cards; i++)
        {
            // Even indices are N, E, S and W, drawn larger and in gold; N alone is red. The label
            // width reuses CampMin, 40.
            bool intercard = i % 2 == 0;
            _cards[i] = UiKit.Label(_strip, CardNames[i], intercard ? TextStyle.Hud : TextStyle.HudSmall,
                i == 0 ? new Color(1f, 0.45f, 0.4f) : intercard ? Theme.GoldBright : Theme.Text, TextAnchor.UpperCenter,
                new Vector2(0.5f, 1f), new Vector2(0f, -10f), new Vector2(CampMin, 22f));
            _cards[i].rectTransform.pivot = new Vector2(0.5f, 1f);
        }
        _marks = new Image[Max];
        for (int i = 0; i < Max; i++)
        {
            // Markers sit on the strip's bottom edge, under the letters that hang from its top.
            RectTransform r = UiKit.Rect("Mark" + i, _strip, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(IconSize, IconSize), new Vector2(0.5f, 0f));
            _marks[i] = UiKit.Img(r, null, Color.white, false);
            r.gameObject.SetActive(false);
        }
        _wpText = UiKit.Label(_strip, "", TextStyle.HudSmall, Theme.GoldBright, TextAnchor.MiddleCenter,
            new Vector2(0.5f, 0f), Vector2.zero, new Vector2(70f, 14f));
        _wpRt = _wpText.rectTransform;
        _wpRt.pivot = new Vector2(0.5f, 0f);
        _wpText.gameObject.SetActive(false);
        // Parented to the root rather than the strip, so the mask doesn't clip it when it hangs
        // below the strip.
        _hover = UiKit.Label(_root, "", TextStyle.Hud, Theme.Text, TextAnchor.UpperCenter,
            new Vector2(0.5f, 0f), new Vector2(0f, -4f), new Vector2(700f, 24f));
        _hoverRt = _hover.rectTransform;
        _hoverRt.pivot = new Vector2(0.5f, 1f);
        _hover.gameObject.SetActive(false);

        RectTransform ptr = UiKit.Rect("Pointer", _root, new Vector2(0.5f, 1f), new Vector2(0f, -6f), new Vector2(14f, 9f), new Vector2(0.5f, 0.5f));
        ptr.localRotation = Quaternion.Euler(0f, 0f, 180f);
        UiKit.Img(ptr, MapIcons.Arrow(), Theme.Gold, false); // points down at the heading
    }

    // While the compass owns the top strip, the vanilla event bar steps below it,
    // and comes back exactly where it was.
    private static Vector2 _eventOrig, _eventSet;
    /// <summary>
    /// True while the event bar's position was set by AvoidEventBar and not yet given back.
    /// </summary>
    private static bool _eventMoved;

    /// <summary>
    /// Shifts the vanilla event bar down by Reserved while showing and restores it on hide. Tick
    /// sets _shown first, so Reserved is already 54 here when show is true.
    /// </summary>
    private static void AvoidEventBar(bool show)
    {
        GameObject g = Hud.instance != null ? Hud.instance.m_eventBar : null;
        if (g == null)
        {
            _eventMoved = false;
            return;
        }
        RectTransform r = (RectTransform)g.transform;
        Vector2 now = r.anchoredPosition;
        if (show)
        {
            // If the bar is no longer where it was put, something else moved it, and its current
            // spot becomes the new original. Example: original (0,-50) gives a set position of
            // (0,-104).
            if (!_eventMoved || (now - _eventSet).sqrMagnitude > 0.01f) _eventOrig = now;
            _eventSet = _eventOrig + new Vector2(0f, -Reserved);
            if ((now - _eventSet).sqrMagnitude > 0.01f) r.anchoredPosition = _eventSet;
            _eventMoved = true;
        }
        else if (_eventMoved)
        {
            // Only hand it back if it is still where we left it — someone else may have moved it since.
            if ((now - _eventSet).sqrMagnitude < 0.01f) r.anchoredPosition = _eventOrig;
            _eventMoved = false;
        }
    }

    /// <summary>
    /// Width is 45% of the canvas clamped to 360..900 px: 1920 gives 864, 2560 gives 900. Changes
    /// under half a pixel skip the resize.
    /// </summary>
    private static void Layout()
    {
        float w = Mathf.Clamp(((RectTransform)UiKit.Canvas).rect.width * 0.45f, 360f, 900f);
        if (Mathf.Abs(w - _width) < 0.5f) return;
        _width = w;
        _root.sizeDelta = new Vector2(w, Height);
        // The strip is inset 8 px on each side of the plate.
        _strip.sizeDelta = new Vector2(w - 16f, 42f);
    }

    /// <summary>
    /// Runs every frame. Visibility and layout are checked first; entries refresh on their timer;
    /// then ticks, letters and markers are placed from the current camera yaw.
    /// </summary>
    public static void Tick()
    {
        Player me = Player.m_localPlayer;
        bool show = On && me != null && Hud.instance != null && !Hud.IsUserHidden()
            && UiKit.Canvas != null && GameCamera.instance != null;
        // Nothing is built until the first frame the compass can show.
        if (_root == null)
        {
            if (!show)
            {
                _shown = false;
                Bottom = -1f;
                return;
            }
            Build();
        }
        if (show != _root.gameObject.activeSelf) _root.gameObject.SetActive(show);
        _shown = show;
        AvoidEventBar(show);
        if (!show)
        {
            Bottom = -1f;
            return;
        }
        Layout();
        // Opacity is clamped to 0.2..1 so the strip never fades out completely.
        float a = MapPrefs.CompassOpacity != null ? Mathf.Clamp(MapPrefs.CompassOpacity.Value, 0.2f, 1f) : 1f;
        if (Mathf.Abs(a - _alpha) > 0.001f) { _alpha = a; _group.alpha = a; }

        Vector3 rect = _root.transform.position, lossy = _root.transform.lossyScale;
        Bottom = rect.y - _root.rect.height * lossy.y;
        if (Time.unscaledTime >= _nextRefresh)
        {
            _nextRefresh = Time.unscaledTime + RefreshEvery;
            Refresh(me);
        }
        // Camera yaw in degrees, with 0 facing +Z and increasing clockwise, which is the same
        // frame as the bearings below.
        _heading = GameCamera.instance.transform.eulerAngles.y;
        // A 584 px strip gives (292 - 6) / 80 = 3.575 px per degree, so ±80 degrees lands 6 px
        // inside each end.
        float pxPerDeg = (_strip.rect.width * 0.5f - 6f) / HalfFov;
        for (int i = 0; i < Ticks; i++)
        {
            float d = Mathf.DeltaAngle(_heading, i * 10f);
            // Skips ticks at 0, 90, 180 and 270 degrees, where the N, E, S and W letters sit.
            bool on = Mathf.Abs(d) < HalfFov && i % 9 != 0;
            SetActive(_ticks[i].gameObject, on);
            if (on)
            {
                _ticks[i].rectTransform.anchoredPosition = new Vector2(d * pxPerDeg, 0f);
                // Fades over the last 20 degrees of the view: at d = 70, (80 - 70) / 20 * 0.8 =
                // 0.4.
                SetAlpha(_ticks[i], Mathf.Clamp01((HalfFov - Mathf.Abs(d)) / 20f) * 0.8f);
            }
        }
        for (int i = 0; i < Cards; i++)
        {
            float d = Mathf.DeltaAngle(_heading, i * 45f);
            bool on = Mathf.Abs(d) < HalfFov;
            SetActive(_cards[i].gameObject, on);
            if (on)
            {
                _cards[i].rectTransform.anchoredPosition = new Vector2(d * pxPerDeg, -10f);
                SetAlpha(_cards[i], Mathf.Clamp01((HalfFov - Mathf.Abs(d)) / 20f));
            }
        }
        Vector3 h = me.transform.position;
        // Hover only where the mouse lands on the strip, never while the cursor is locked;
        // the last marker under the mouse wins.
        int hovered = -1;
        bool mouseFree = Cursor.lockState != CursorLockMode.Locked;
        Vector2 mouse = Vector2.zero;
        // Mouse position in the strip's local space, used to hit-test markers by x offset.
        if (mouseFree) RectTransformUtility.ScreenPointToLocalPointInRectangle(_strip, Input.mousePosition, null, out mouse);
        bool wpShown = false;
        for (int i = 0; i < Max; i++)
        {
            if (i >= _count)
            {
                SetActive(_marks[i].gameObject, false);
                LastVisible[i] = false;
                continue;
            }
            Vector3 p = Items[i].Pos;
            // Atan2(dx, dz) puts 0 at +Z and 90 at +X, matching the yaw. Example: heading 350 and
            // bearing 20 give d = 30, about 107 px right of centre.
            float bearing = Mathf.Atan2(p.x - h.x, p.z - h.z) * Mathf.Rad2Deg, d = Mathf.DeltaAngle(_heading, bearing);
            LastDelta[i] = d;
            // Markers within 125 degrees stay; those between 80 and 125 are pinned to the strip's
            // edge at alpha 0.45, showing which way to turn.
            bool vis = Mathf.Abs(d) < HideBehind;
            LastVisible[i] = vis;
            SetActive(_marks[i].gameObject, vis);
            if (!vis)
                continue;
            float clamp = Mathf.Clamp(d, -HalfFov, HalfFov);
            RectTransform t = (RectTransform)_marks[i].transform;
            t.anchoredPosition = new Vector2(clamp * pxPerDeg, 3f);
            bool beyond = Mathf.Abs(d) > HalfFov;
            // Inside the view, alpha stays 1 up to 55 degrees and falls to 0.65 at 80: at 67.5 it
            // is 0.825.
            SetAlpha(_marks[i], beyond ? 0.45f : Mathf.Lerp(1f, 0.65f, Mathf.Clamp01((Mathf.Abs(d) - 55f) / 25f)));
            // The distance label follows the waypoint marker; Refresh adds at most one waypoint.
            if (Items[i].Kind == CompassKind.Waypoint)
            {
                wpShown = true;
                _wpRt.anchoredPosition = new Vector2(clamp * pxPerDeg, 0f);
            }
            if (!mouseFree) continue;
            if (Mathf.Abs(mouse.x - clamp * pxPerDeg) >= 13f) continue; // under the marker — 13 = half an icon
            // Only the lower half of the strip, where markers sit, counts as hovering.
            if (mouse.y < _strip.rect.yMin || mouse.y >= _strip.rect.center.y) continue;
            hovered = i;
        }
        SetActive(_wpText.gameObject, wpShown);
        // The waypoint is not a label to read — it is where you are going.
        if (hovered >= 0 && Items[hovered].Kind != CompassKind.Waypoint)
        {
            SetActive(_hover.gameObject, true);
            string text = HoverText(hovered);
            if (_hover.text != text) _hover.text = text;
        }
        else SetActive(_hover.gameObject, false);
    }

    /// <summary>
    /// For example "Camp  120 m", with two spaces before the distance.
    /// </summary>
    private static string HoverText(int i) => Items[i].Name + "  " + Items[i].Dist + " m";

    /// <summary>
    /// These helpers skip writes that change nothing; alpha changes under 0.01 are ignored.
    /// </summary>
    private static void SetActive(GameObject go, bool on) { if (go.activeSelf != on) go.SetActive(on); }
    private static void SetAlpha(Graphic g, float a) { Color c = g.color; if (Mathf.Abs(c.a - a) >= 0.01f) { c.a = a; g.color = c; } }

    /// <summary>
    /// Silently drops entries with no icon or beyond Max. Dist is the rounded ground-plane
    /// distance, ignoring height.
    /// </summary>
    private static void Add(CompassKind kind, Sprite icon, Vector3 pos, string name, Vector3 me)
    {
        if (_count >= Max || icon == null) return;
        // Writes the slot in place through a ref, so the struct in the array itself is filled.
        ref Item it = ref Items[_count];
        it.Icon = icon;
        it.Pos = pos;
        it.Name = name;
        it.Kind = kind;
        it.Dist = Mathf.RoundToInt(Utils.DistanceXZ(pos, me));
        _count++;
    }

    /// <summary>
    /// Rebuilds every entry from scratch. _count is reset first, so a blocked map or disabled
    /// sources leave the strip empty rather than stale.
    /// </summary>
    private static void Refresh(Player me)
    {
        Vector3 at = me.transform.position;
        _count = 0;
        // Nothing on the strip while the map is blocked.
        if (PvpNoMap.Blocked) return;
        if (Minimap.instance != null)
        {
            if (Flag(MapPrefs.CompassPins))
            {
                MapPins.CompassPins(PinBuf);
                // Pins and quests are read only while the minimap exists, but the waypoint, party
                // and camp do not need it.
                for (int i = 0; i < PinBuf.Count; i++) Add(CompassKind.Pin, PinBuf[i].m_icon, PinBuf[i].m_pos, PinBuf[i].m_name, at);
            }
            if (Flag(MapPrefs.CompassQuests) || Automation.TestBridge.Enabled) // test mode always feeds it — the bridge asserts on the strip, visible or not
                if (MapPrefs.Shown(MapCat.Quests))
                {
                    QuestMarkers.CompassPins(QuestBuf);
                    for (int i = 0; i < QuestBuf.Count; i++) Add(CompassKind.Quest, QuestBuf[i].m_icon, QuestBuf[i].m_pos, QuestBuf[i].m_name, at);
                }
        }
        if (MapWaypoint.Point != null) Add(CompassKind.Waypoint, MapIcons.Waypoint(), MapWaypoint.Point.Value, "Waypoint", at);
        // An ally whose Flags has bit 0 set gets the party icon, and any other ally gets the guild
        // icon. Y is zeroed because only X and Z are used.
        if (Flag(MapPrefs.CompassParty) && (MapOverlayClient._allies == null || MapOverlayClient._allies.Value))
        {
            List<MapOverlayServer.Ally> allies = MapOverlayClient.Allies;
            for (int i = 0; i < allies.Count; i++)
                Add(CompassKind.Party, (allies[i].Flags & 1) != 0 ? MapOverlayClient.Party() : MapOverlayClient.Guild(),
                    new Vector3(allies[i].X, 0f, allies[i].Z), allies[i].Name, at);
        }
        if (Flag(MapPrefs.CompassCamps))
        {
            // The camp search runs at most every two seconds, and the cached camp is used in
            // between.
            if (Time.unscaledTime >= _nextCamp)
            {
                _nextCamp = Time.unscaledTime + CampEvery;
                _camp = NearestFoundCamp(me);
            }
            // Settlements are big; once you are arriving there is nothing left to point at.
            if (_camp != null && Utils.DistanceXZ(_camp.Position, at) > CampMin)
                Add(CompassKind.Camp, MapIcons.CampIcon() ?? MapIcons.Waypoint(), _camp.Position, _camp.Name, at);
        }
        // Sprites and the waypoint's distance text change only here, at refresh time, not every
        // frame.
        for (int i = 0; i < _count; i++)
        {
            if (_marks[i].sprite != Items[i].Icon) _marks[i].sprite = Items[i].Icon;
            if (Items[i].Kind == CompassKind.Waypoint)
            {
                string t = Items[i].Dist + " m";
                if (_wpText.text != t) _wpText.text = t;
            }
        }
    }

    /// <summary>
    /// A missing config entry counts as enabled.
    /// </summary>
    private static bool Flag(ConfigEntry<bool> e) => e == null || e.Value;

    /// <summary>
    /// Linear scan of every camp that keeps only the ids this player has discovered and returns the
    /// closest on the ground plane, or null if none qualify.
    /// </summary>
    private static Camp NearestFoundCamp(Player me)
    {
        HashSet<string> found = Camps.Discovered(me);
        Camp best = null;
        float bestDist = float.MaxValue;
        foreach (Camp c in Camps.All)
        {
            if (!found.Contains(c.Id)) continue;
            float d = Utils.DistanceXZ(c.Position, me.transform.position);
            if (d < bestDist) { bestDist = d; best = c; }
        }
        return best;
    }

    // Strip + every entry, for the automation bridge.
    public static object State()
    {
        Player me = Player.m_localPlayer;
        var entries = new List<object>();
        for (int i = 0; i < _count; i++)
        {
            Vector3 p = Items[i].Pos;
            // Bearing is normalised to 0..360, or -1 without a player; delta and visible come from
            // the last Tick, so they can differ slightly from this bearing.
            float bearing = me != null ? Mathf.Repeat(Mathf.Atan2(p.x - me.transform.position.x, p.z - me.transform.position.z) * Mathf.Rad2Deg, 360f) : -1f;
            entries.Add(new
            {
                icon = Items[i].Kind.ToString(), name = Items[i].Name, bearing = bearing,
                delta = LastDelta[i], dist = Items[i].Dist, visible = LastVisible[i],
                x = p.x, z = p.z, sprite = Items[i].Icon != null ? Items[i].Icon.texture.name : null
            });
        }
        // box is null while the compass is unbuilt or hidden.
        return new
        {
            on = On, shown = _shown, blocked = PvpNoMap.Blocked, heading = _heading,
            width = _width, opacity = MapPrefs.CompassOpacity != null ? MapPrefs.CompassOpacity.Value : 1f,
            bottom = Bottom,
            kinds = new { pins = Flag(MapPrefs.CompassPins), party = Flag(MapPrefs.CompassParty),
                          quests = Flag(MapPrefs.CompassQuests), camps = Flag(MapPrefs.CompassCamps) },
            playerX = me != null ? me.transform.position.x : 0f, playerZ = me != null ? me.transform.position.z : 0f,
            half = HalfFov, hideBehind = HideBehind, entries = entries,
            // Where it is on the screen, so the reader can crop the strip.
            box = _root != null && _root.gameObject.activeSelf ? UiFit.ScreenBox(_root).Ints : null
        };
    }

    // Makes the next Tick rebuild the entries and look for the nearest camp again.
    public static void RefreshNow() { _nextRefresh = 0f; _nextCamp = 0f; }
}
