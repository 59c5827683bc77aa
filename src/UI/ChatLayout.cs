using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI;

// The player places their own chat window: one rectangle holding the scroll area, the tab bar
// and the input, that they drag by the strip on top and resize by a handle in the corner. It
// saves as fractions of the screen and is put back every frame, so a rebuild or a resize
// cannot lose it.
//
// Valheim lays its chat out with layout groups. So we let it build, capture where it put each
// piece, move the lines and the input into our own window, and turn the vanilla backing off.
[HarmonyPatch]
public static class ChatLayout
{
    private class Snap
    {
        public Chat Chat;
        public RectTransform Out, In;
        public RectTransform Win, Back, View;            // ours
        public Image BackImage;
        public float OutFont, InFont, HintFont,          // game font sizes at capture
                     K0;                                  // game screen points per UI unit then
        public float InLocal;                            // chat line height, local
        public Sprite VanillaSprite;
        public Image.Type VanillaType;
        public Color VanillaColor = new Color(0f, 0f, 0f, 0.4f);  // THEIRS, put back when our frame is off
        public Vector2 ViewSize;                         // field size last rendered, for the rebuild
    }

    public const float MinWidth = 400f, MinHeight = 140f;
    private const float MaxWidthFraction = 0.7f, MaxHeightFraction = 0.6f;
    private const float Pad = 4f;
    private const float HandleH = 30f;
    private const float GripSize = 22f;
    private const float DefaultX = 20f, DefaultY = 110f, DefaultW = 500f, DefaultH = 320f;

    private static ConfigFile _config;
    private static ConfigEntry<float> _x, _y, _w, _h, _opacity;
    private static ConfigEntry<int> _font;
    private static bool _dragging;

    public static void Bind(ConfigFile config)
    {
        _config = config;
        _x = config.Bind("Chat", "X", -1f, "Chat window place as fractions of the screen (the window's left, bottom, width, height); -1: the default place. Settings > Chat > Edit chat sets them.");
        _y = config.Bind("Chat", "Y", -1f, "Chat window place as fractions of the screen (the window's left, bottom, width, height); -1: the default place. Settings > Chat > Edit chat sets them.");
        _w = config.Bind("Chat", "Width", -1f, "Chat window place as fractions of the screen (the window's left, bottom, width, height); -1: the default place. Settings > Chat > Edit chat sets them.");
        _h = config.Bind("Chat", "Height", -1f, "Chat window place as fractions of the screen (the window's left, bottom, width, height); -1: the default place. Settings > Chat > Edit chat sets them.");
        _font = config.Bind("Chat", "FontSize", 1, new ConfigDescription("Chat text size: 0 small, 1 normal, 2 large, 3 huge", new AcceptableValueRange<int>(0, 3)));
        _opacity = config.Bind("Chat", "BackgroundOpacity", -1f, "How dark the chat's background is, 0 to 1; -1: Valheim's own");
        foreach (var entry in new[] { _x, _y, _w, _h })
            entry.SettingChanged += delegate { if (!_dragging) LoadWorking(); };
        LoadWorking();
    }

    // Working values held in memory. Settings changes wait until mouse-up; opening Settings or
    // hiding the HUD must not rewrite the shared plain BepInEx config file in the middle of a
    // drag/resize. The config entries stay the durable source, loaded on startup.
    private static float _fx = -1f;
    private static float _fy = -1f;
    private static float _fw = -1f;
    private static float _fh = -1f;

    private static void LoadWorking()
    {
        _fx = Sane(_x?.Value);
        _fy = Sane(_y?.Value);
        _fw = Sane(_w?.Value);
        _fh = Sane(_h?.Value);
        // Any missing or zero part turns all four back to the default. Example: X 0.1, Y 0.2,
        // Width 0 gives all -1.
        if (!Custom)
            _fx = _fy = _fw = _fh = -1f;
    }

    // A saved value is screen FRACTIONS, 0 to 1. Anything else is stale or hand-written - a
    // negative number means the default, and so does garbage; a bigger one is cut to 1.
    private static float Sane(float? v)
    {
        // NaN, infinity and negatives all become -1 (the default). A value of 1.7 becomes 1.
        return v == null || float.IsNaN(v.Value) || float.IsInfinity(v.Value) || v.Value < 0f
            ? -1f
            : Mathf.Min(v.Value, 1f);
    }

    /// <summary>
    /// x and y may be 0, at the screen's edge, but width and height must be above 0.
    /// </summary>
    public static bool Custom { get { return _fx >= 0f && _fy >= 0f && _fw > 0f && _fh > 0f; } }
    public static bool Editing { get; private set; }

    // Our window built and in charge. Everything below acts only when it is, so the chat is
    // exactly ValheimMMO-off whenever this is false.
    private static Snap _snap;
    public static bool Managed { get { return _snap != null && _snap.Win != null; } }

    // The window the chat is in, for FeedChatTabs to box the tabs: in screen POINTS - the same
    // distances everything in a canvas has - plus whether we are the ones in charge.
    public static bool TryWindow(out Rect r)
    {
        r = _rect;
        // This is false until the window has been placed once. In that case r holds the last rect
        // known, or an empty one.
        return Managed && _placed;
    }

    private static Rect _rect;                       // the window, screen points y-up
    private static bool _placed;

    // The chat's look. Font scales Valheim's own sizes; the opacity is the dark backing
    // behind the chat - -1 keeps it exactly as Valheim has it.
    public static readonly string[] FontNames = { "Small", "Normal", "Large", "Huge" };
    private static readonly float[] FontScale = { 0.85f, 1f, 1.2f, 1.45f };

    /// <summary>
    /// This clamps even though the entry has a range, so the FontScale index cannot go out of
    /// bounds.
    /// </summary>
    public static int FontIndex { get { return Mathf.Clamp(_font?.Value ?? 1, 0, FontScale.Length - 1); } }
    public static void CycleFont() { if (_font != null) _font.Value = (FontIndex + 1) % FontScale.Length; }

    public static readonly float[] OpacitySteps = { -1f, 0f, 0.25f, 0.5f, 0.75f, 1f };
    public static float Opacity { get { return _opacity?.Value ?? -1f; } }

    public static void CycleOpacity()
    {
        if (_opacity == null) return;
        // A hand-written value that matches no step gives -1. The next step is then index 0, the
        // game's own look. The 0.01 tolerance absorbs float error.
        int i = System.Array.FindIndex(OpacitySteps, (float s) => Mathf.Abs(s - _opacity.Value) < 0.01f);
        _opacity.Value = OpacitySteps[(i + 1) % OpacitySteps.Length];
    }

    public static string OpacityLabel
    { get { return Opacity < 0f ? "Default" : Mathf.RoundToInt(Opacity * 100f) + "%"; } }

    // How long a line stays up, in steps the settings cycle through.
    public static readonly float[] VisibleSteps = { 10f, 20f, 30f, 60f, 120f };
    public static void CycleVisible()
    {
        float now = ChatWindow.VisibleSeconds;
        // The next step is the first one above the current time. Example: 45 gives 60. At or past
        // 120 nothing is found, so it wraps to 10.
        int i = System.Array.FindIndex(VisibleSteps, (float s) => s > now + 0.01f);
        ChatWindow.VisibleSeconds = VisibleSteps[i < 0 ? 0 : i];
    }

    // What FeedChatTabs reads to know when to rebuild the tab row: the looks and the mode.
    public static string Signature()
    { return FontIndex + "|" + Opacity + "|" + ChatWindow.VisibleSeconds + "|" + Custom + "|" + Editing; }

    // A rect's four corners in screen points, y-up. World corners know the canvas's scale and
    // rotation at once; for a camera canvas each corner comes back down through that camera,
    // for an overlay it is just the point.
    public static Rect ScreenRect(RectTransform rt)
    {
        rt.GetWorldCorners(C);
        Camera cam = Cam(rt);
        // Corners 0 and 2 are bottom-left and top-right. Taking the min and max gives a positive
        // rect even under rotation or a flip.
        Vector2 a = ToScreen(cam, C[0]), b = ToScreen(cam, C[2]);
        return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y),
                               Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
    }

    private static readonly Vector3[] C = new Vector3[4];
    private static Camera Cam(RectTransform rt)
    {
        Canvas c = rt != null ? rt.GetComponentInParent<Canvas>() : null;
        c = c != null ? c.rootCanvas : null;
        // Only the root canvas decides the render mode. An overlay canvas needs a null camera for
        // the screen-point conversions.
        return c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera;
    }

    private static Vector2 ToScreen(Camera cam, Vector3 world)
    { return cam != null ? (Vector2)cam.WorldToScreenPoint(world) : new Vector2(world.x, world.y); }

    // Screen points per UI unit: the window dragged on its corner grows by the distance between
    // two screen points over this, whatever the canvas and the UiScale are doing.
    private static float K
    {
        get
        {
            RectTransform c = UiKit.Canvas as RectTransform;
            if (c == null || c.rect.width < 1f) return 1f;
            // Example: a canvas 1600 units wide that covers 1920 points gives 1.2. It never goes
            // below 0.1. A missing or zero-width canvas gives 1.
            return Mathf.Max(0.1f, ScreenRect(c).width / c.rect.width);
        }
    }

    // Put rt on the screen rect s: first its size, then its position, each only when it is off.
    private static void Place(RectTransform rt, Rect s)
    {
        Camera cam = Cam(rt);
        Vector3 lo, hi;
        if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(rt, s.min, cam, out lo)) return;
        if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(rt, s.max, cam, out hi)) return;
        // The corners are read again after the size change. Resizing about the pivot moves the
        // corners, so the shift must be measured from where they are now, not from before.
        rt.GetWorldCorners(C);                                    // where it is NOW, same pass of layout
        Vector3 sc = rt.lossyScale;
        if (sc.x < 0.0001f || sc.y < 0.0001f) return;
        // Widths are taken in world space and divided by lossyScale, which turns them into
        // sizeDelta units. Example: a world gap of 120 at a lossy scale of 1.2 gives 100 units.
        Vector2 d = new Vector2((Mathf.Abs(hi.x - lo.x) - (C[2].x - C[0].x)) / sc.x,
                                (Mathf.Abs(hi.y - lo.y) - (C[2].y - C[0].y)) / sc.y);
        // A squared magnitude of 0.0004 means 0.02 units. Anything smaller is left alone, so a
        // window already in place is not rewritten every frame.
        if (d.sqrMagnitude > 0.0004f)
            rt.sizeDelta = rt.sizeDelta + d;
        rt.GetWorldCorners(C);
        Vector3 shift = new Vector3(Mathf.Min(lo.x, hi.x) - C[0].x, Mathf.Min(lo.y, hi.y) - C[0].y, 0f);
        if (shift.sqrMagnitude > 0.0025f)
            rt.position = rt.position + shift;
    }

    // Place a child of our window at a screen rect, in the window's own units.
    private static void PlaceIn(RectTransform child, Rect screen)
    {
        Snap s = _snap;
        // These are screen points per unit of our window. Example: a window 600 points wide on
        // screen and 500 units wide gives 1.2, so a child 60 points in from the left sits at 50
        // units.
        float K = _rect.width / Mathf.Max(1f, s.Win.rect.width);
        if (K < 0.0001f) return;
        Vector2 at = new Vector2((screen.xMin - _rect.xMin) / K, (screen.yMin - _rect.yMin) / K);
        Vector2 size = new Vector2(Mathf.Max(0f, screen.width / K), Mathf.Max(0f, screen.height / K));
        // Anchored and pivoted at the window's corner, so the position is the offset from it.
        if (child.anchorMin != Vector2.zero || child.anchorMax != Vector2.zero) child.anchorMin = child.anchorMax = Vector2.zero;
        if (child.pivot != Vector2.zero) child.pivot = Vector2.zero;
        Vector2 d = child.anchoredPosition - at;
        if (d.sqrMagnitude > 0.0004f) child.anchoredPosition = at;
        d = child.sizeDelta - size;
        if (d.sqrMagnitude > 0.0004f) child.sizeDelta = size;
    }

    // -- creation --

    private static RectTransform NewRect(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform)) { layer = 5 /* UI */ };
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = Vector2.zero;
        rt.pivot = Vector2.zero;
        rt.sizeDelta = new Vector2(10f, 10f);
        return rt;
    }

    // Fill the parent exactly (corner and far corner both there, the sizes of both zero).
    private static void Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = Vector2.zero;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
    }

    private static void Capture(Chat chat)
    {
        // Built once per chat: nothing to do while our window is there.
        if (_snap != null && _snap.Chat == chat && _snap.Out != null && _snap.Win != null) return;
        // The output, the input, the chat window and the canvas are all needed before anything is
        // built.
        if (chat.m_output == null || chat.m_input == null || chat.m_chatWindow == null || UiKit.Canvas == null) return;
        Snap s = new Snap {
            Chat = chat,
            Out = chat.m_output.rectTransform,
            In = chat.m_input.GetComponent<RectTransform>(),
            K0 = K,
        };
        s.OutFont = chat.m_output.fontSize;
        s.InFont = chat.m_input.textComponent != null ? chat.m_input.textComponent.fontSize : 0f;
        s.HintFont = (chat.m_input.placeholder as TMP_Text) != null ? ((TMP_Text)chat.m_input.placeholder).fontSize : 0f;
        // The chat line's height on screen, kept in the chat window's own units; an unlikely
        // size falls back to the strip's height.
        float width = ScreenRect(s.In).height;
        // A height outside 8 to 120 units at the capture scale is taken as a bad reading. It is
        // replaced by the strip height, 30 units.
        if (width < 8f * s.K0 || width > 120f * s.K0) width = HandleH * s.K0;
        float winK = chat.m_chatWindow.rect.width > 1f
            ? ScreenRect(chat.m_chatWindow).width / chat.m_chatWindow.rect.width : 0f;
        // The height is stored in chat-window units, so InputHeight can later turn it back into
        // points at whatever scale that window has then. If the window has no usable width, it
        // falls back to 30 units.
        s.InLocal = winK > 0.0001f ? width / winK : HandleH;

        Transform origin = s.Out.parent;

        // Ours: under the chat window, so it hides with it, out of its layout, and with the
        // backing painted first.
        s.Win = NewRect("ValheimMMO_ChatFrame", chat.m_chatWindow);
        // With ignoreLayout set, the chat window's layout group leaves our rect alone. Back is
        // created before View, so it is drawn behind the lines.
        s.Win.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        s.Back = NewRect("Back", s.Win);
        Stretch(s.Back);
        s.BackImage = s.Back.gameObject.AddComponent<Image>();
        s.BackImage.raycastTarget = false;
        s.View = NewRect("View", s.Win);
        s.View.gameObject.AddComponent<RectMask2D>();             // scissor that drops clipped lines

        // The panel's own backing: the largest visible image, whose look we take over.
        float area = 0f;
        // This includes inactive children. The window's own images and the input's images are left
        // out, and a tie in area keeps the first image found.
        foreach (Image im in chat.m_chatWindow.GetComponentsInChildren<Image>(true))
        {
            if (im == null || im.transform.IsChildOf(s.Win) || im.transform.IsChildOf(s.In)) continue;
            if (!im.enabled || im.color.a < 0.01f) continue;
            Rect r = im.rectTransform.rect;
            if (r.width * r.height <= area) continue;
            area = r.width * r.height;
            s.VanillaSprite = im.sprite;
            s.VanillaType = im.type;
            s.VanillaColor = im.color;
        }

        // The lines, into OUR view - never into theirs.
        s.Out.SetParent(s.View, false);
        // A ContentSizeFitter would resize the field to its text and undo the stretch to the view.
        foreach (var f in s.Out.GetComponents<ContentSizeFitter>()) f.enabled = false;
        foreach (var le in s.Out.GetComponents<LayoutElement>()) le.ignoreLayout = true;
        s.Out.localScale = Vector3.one;
        s.Out.localRotation = Quaternion.identity;
        Stretch(s.Out);                                            // width and height = the field's, origin-aligned
        // The field's own TextMeshPro wraps at word boundaries, anchored to the bottom left.
        chat.m_output.alignment = TextAlignmentOptions.BottomLeft;
        var outTmp = chat.m_output;
        // The text may run past its rect. The view's RectMask2D clips it.
        outTmp.overflowMode = TextOverflowModes.Overflow;
        outTmp.textWrappingMode = TextWrappingModes.Normal;

        // The input: same parent as ours, same look (the field's colors and caret), our place.
        s.In.SetParent(s.Win, false);
        s.In.localScale = Vector3.one;
        s.In.localRotation = Quaternion.identity;
        foreach (var le in s.In.GetComponents<LayoutElement>()) le.ignoreLayout = true;

        // ONE backing: the vanilla chat window's images, scrolling and masks go off while ours
        // owns this target.
        foreach (Graphic g in chat.m_chatWindow.GetComponentsInChildren<Graphic>(true))
            if (g != null && !g.transform.IsChildOf(s.Win))
                if (g is UnityEngine.UI.Image || g is RawImage) g.enabled = false;
        // A live ScrollRect would keep moving the field after it has been placed.
        foreach (var sc in chat.m_chatWindow.GetComponentsInChildren<ScrollRect>(true))
            if (!sc.transform.IsChildOf(s.Win)) sc.enabled = false;
        foreach (var sb in chat.m_chatWindow.GetComponentsInChildren<Scrollbar>(true))
            if (!sb.transform.IsChildOf(s.Win)) sb.gameObject.SetActive(false);
        var sr = chat.m_chatWindow.GetComponent<RectMask2D>();
        if (sr != null) sr.enabled = false;
        var mk = chat.m_chatWindow.GetComponent<Mask>();
        if (mk != null) mk.enabled = false;
        // Last among the window's children, so the input is drawn above both the backing and the
        // view.
        s.In.SetAsLastSibling();

        _snap = s;
        // Until the first Apply, InputHeight uses the strip-height fallback.
        _placed = false;
        Plugin.Log.LogInfo("Chat layout: own window built (text was under " + (origin != null ? origin.name : "?")
            + ", chat line " + width.ToString("0") + " px)");
    }

    // -- edit I/O --

    public static void Reset()
    {
        _dragging = false;
        _drag = 0;
        // Any drag in progress is dropped first. Then -1 in all four fields is written to the
        // config.
        _fx = _fy = _fw = _fh = -1f;                   // the default rect
        Save();
        LoadWorking();
        Apply(Chat.instance);
    }

    // The default rectangle in screen points: the old loop's margin and size, scaled.
    private static Rect DefaultRect(float k)
    { return new Rect(DefaultX * k, DefaultY * k, DefaultW * k, DefaultH * k); }

    // The window's rectangle in screen points: the saved place or the default, clamped to the
    // size limits and the screen, with room for the edit strip on top while editing.
    private static Rect Wanted()
    {
        float sw = Screen.width, sh = Screen.height, k = K;
        Rect r = Custom ? new Rect(_fx * sw, _fy * sh, _fw * sw, _fh * sh) : DefaultRect(k);
        // The default place is held to 45% of the screen width, a custom one to 70%. Neither goes
        // below the minimum size or above the screen.
        float maxW = Mathf.Min(sw, Mathf.Max(MinWidth * k, (Custom ? MaxWidthFraction : 0.45f) * sw));
        float maxH = Mathf.Min(sh, Mathf.Max(MinHeight * k, (Custom ? MaxHeightFraction : 0.5f) * sh));
        // The minimum is capped at the screen size, so on a very small screen the clamp range
        // cannot invert.
        float w = Mathf.Clamp(r.width, Mathf.Min(MinWidth * k, sw), maxW);
        float h = Mathf.Clamp(r.height, Mathf.Min(MinHeight * k, sh), maxH);
        float band = Editing ? HandleH * k : 0f;
        float x = Mathf.Clamp(r.x, 0f, Mathf.Max(0f, sw - w));
        // While editing, room is kept for the strip that sits above the window, so the strip stays
        // on screen.
        float y = Mathf.Clamp(r.y, 0f, Mathf.Max(0f, sh - h - band));

        // Keep the chat out of the action bars: when it overlaps one, it moves up above it as
        // long as it still fits on the screen there. Measured from the canvas, never hardcoded.
        string[] bars = { "ValheimMMO_ActionBar", "ValheimMMO_ActionBar2", "ValheimMMO_ActionBar3", "ValheimMMO_ActionBar4" };
        for (int i = 0; i < bars.Length; i++)
        {
            Transform b = UiKit.Canvas != null ? UiKit.Canvas.Find(bars[i]) : null;
            RectTransform brt = b as RectTransform;
            if (brt == null || !b.gameObject.activeInHierarchy) continue;
            Rect band2 = ScreenRect(brt);
            // The bars are checked in order, each against the y already raised by earlier ones.
            // The window moves up only if it still fits under the screen's top.
            if (x < band2.xMax && x + w > band2.xMin && y < band2.yMax && y + h > band2.yMin
                && band2.yMax + Pad * k + h + band <= sh)
                y = band2.yMax + Pad * k;
        }
        return new Rect(x, y, w, h);
    }

    // Working fractions of the screen. Save() copies them into the config at mouse-up only.
    private static void Store(Rect r)
    {
        // A floor of 1 avoids dividing by zero on a zero-size screen.
        float pw = Mathf.Max(1f, Screen.width), ph = Mathf.Max(1f, Screen.height);
        _fx = r.x / pw;
        _fy = r.y / ph;
        _fw = r.width / pw;
        _fh = r.height / ph;
    }

    private static void Save()
    {
        if (_x == null) return;
        // A partial set, for example a zero width, is written as the full default.
        if (!Custom) { _fx = _fy = _fw = _fh = -1f; }
        float ix = _fx, iy = _fy, iw = _fw, ih = _fh;
        bool was = _dragging;
        // The four entries are written one at a time, and each write raises its change handler.
        // With _dragging set, that handler skips LoadWorking. Otherwise it would read a mix of new
        // and old entries, and if that mix is not Custom, all four working values would be reset
        // to -1 halfway through the save.
        _dragging = true;                              // skip the entry's change handler
        try { _x.Value = ix; _y.Value = iy; _w.Value = iw; _h.Value = ih; }
        finally { _dragging = was; }
        // The working values are put back from the locals, so they end up exactly as saved
        // whatever ran during the writes.
        _fx = ix; _fy = iy; _fw = iw; _fh = ih;
        // Persisted when the player lets go, not on every pixel: each write rewrites the shared
        // plain BepInEx config file.
    }

    // -- layout --

    // The tab bar's band at the window's top, in screen points.
    private static float TabsBand(float k) { return 34f * k; }
    // The input row's own height in screen points: its chat-window-local height times this
    // window's own scale.
    private static float InputHeight(float k)
    {
        Snap s = _snap;
        if (s == null || s.Win == null || !_placed) return HandleH * k;
        // FontScale too, so a bigger line gets a bigger row.
        return s.InLocal * (_rect.width / Mathf.Max(1f, s.Win.rect.width))
            * Mathf.Max(1f, FontScale[FontIndex]);
    }
    private static float InputBand(float k) { return Pad * k + InputHeight(k) + Pad * k; }

    // The lines' view: between the input row at the bottom and the tab band on top.
    private static Rect ViewRect(Rect w, float k)
    {
        return Rect.MinMaxRect(w.xMin + Pad * k, w.yMin + InputBand(k), w.xMax - Pad * k,
                               Mathf.Max(w.yMin + InputBand(k) + 1f, w.yMax - TabsBand(k)));
    }

    // The input row along the window's bottom.
    private static Rect InputRect(Rect w, float k)
    { return new Rect(w.xMin + Pad * k, w.yMin + Pad * k, w.width - Pad * 2f * k, InputHeight(k)); }

    // Once a frame: put the chat back where it belongs.
    public static void LateTick() { Apply(Chat.instance); }

    private static void Apply(Chat chat)
    {
        if (chat == null || chat.m_output == null || chat.m_input == null)
        { _snap = null; _placed = false; return; }
        Capture(chat);
        Snap s = _snap;
        if (s == null || s.Win == null) return;

        ApplyFont(chat, s);
        float k = K;
        Rect want = Wanted();
        // This writes the clamped rect back into the working fractions, so a new resolution or new
        // limits settle into them. It happens only in memory, never to the config. It is skipped
        // during a drag because DragBy stores the place itself.
        if (!_dragging && Custom) Store(want);     // normalise a drifted resolution
        Place(s.Win, want);
        // The rect is measured after Place, not taken from the wanted rect, so it is where the
        // window really is.
        _rect = ScreenRect(s.Win);
        _placed = true;

        // The lines fill the view between the input row and the tab band; the mask cuts off
        // whatever rises above it.
        Rect view = ViewRect(_rect, k);
        PlaceIn(s.View, view);
        // If the game moved the field elsewhere, it is put back into the view and stretched to
        // fill it again.
        if (s.Out.parent != s.View) s.Out.SetParent(s.View, false);
        if (s.Out.anchorMin != Vector2.zero || s.Out.anchorMax != Vector2.one
            || s.Out.offsetMin != Vector2.zero || s.Out.offsetMax != Vector2.zero) Stretch(s.Out);
        if (s.In.parent != s.Win) s.In.SetParent(s.Win, false);
        PlaceIn(s.In, InputRect(_rect, k));
        ApplyBackground(s);

        // The tab bar sits on the window's top strip.
        RectTransform bar = ChatWindow.TabBar;
        if (bar != null) PlaceTabs(bar);

        // When the view has changed size, the lines are laid out again.
        Vector2 outSize = s.View.rect.size;
        // Text wraps to the view's width, so any change above one unit lays the lines out again.
        if ((outSize - s.ViewSize).sqrMagnitude > 1f)
        { s.ViewSize = outSize; ChatWindow.Rerender(); }
    }

    // -- the tab bar: shrunk and PINNED to the window's top, by THEIR canvas --

    // Pin the bar to the window's top-left corner, shrunk to the window's width when it is
    // wider than the room there.
    public static void PlaceTabs(RectTransform bar)
    {
        if (!_placed || bar == null || !(bar.transform.parent is RectTransform parent)) return;
        float k = K;
        // The bar's true WIDTH on screen at the scale the game chose, and the room the window
        // has for it; the height has nothing to do with the division.
        float width = Mathf.Max(1f, bar.sizeDelta.x) * k;
        float room = Mathf.Max(1f, _rect.width - Pad * 2f * k);
        // Example: a bar 600 units wide at K 1 in a 500-point window has 492 points of room and
        // gets a scale of 0.82. The scale is the same on both axes.
        float scale = width > room ? room / width : 1f;
        if (Mathf.Abs(bar.transform.localScale.x - scale) > 0.001f)
            bar.transform.localScale = new Vector3(scale, scale, 1f);
        // Pivot at the bar's bottom-left, placed one scaled bar height below the window's top.
        if (bar.pivot != Vector2.zero) bar.pivot = Vector2.zero;
        // A bar is taken as 26 units high, scaled with it.
        Vector2 screen = new Vector2(_rect.xMin + Pad * k, _rect.yMax - Pad * k - 26f * k * scale);
        if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, screen, Cam(bar), out Vector3 world)) return;
        if ((bar.transform.position - world).sqrMagnitude > 0.01f)
            bar.transform.position = world;
    }

    // -- the font and the background --

    private static void ApplyFont(Chat chat, Snap s)
    {
        float scale = FontScale[FontIndex];
        // The size is always captured size times scale, so applying it every frame never
        // compounds.
        if (chat.m_output != null && s.OutFont > 0f && Mathf.Abs(chat.m_output.fontSize - s.OutFont * scale) > 0.01f)
            chat.m_output.fontSize = s.OutFont * scale;
        var input = chat.m_input;
        if (input.textComponent != null && s.InFont > 0f && Mathf.Abs(input.textComponent.fontSize - s.InFont * scale) > 0.01f)
            input.textComponent.fontSize = s.InFont * scale;
        if (input.placeholder is TMPro.TMP_Text ph && s.HintFont > 0f && Mathf.Abs(ph.fontSize - s.HintFont * scale) > 0.01f)
            ph.fontSize = s.HintFont * scale;
    }

    private static void ApplyBackground(Snap s)
    {
        float op = Opacity;
        if (op < 0f)
        {
            if (s.BackImage.sprite != s.VanillaSprite)
            { s.BackImage.sprite = s.VanillaSprite; s.BackImage.type = s.VanillaSprite != null ? s.VanillaType : Image.Type.Simple; }
            if (s.BackImage.color != s.VanillaColor) s.BackImage.color = s.VanillaColor;
        }
        else
        {
            if (s.BackImage.sprite != KitSprites.ButtonFace)   // one source for every plain panel
            { s.BackImage.sprite = KitSprites.ButtonFace; s.BackImage.type = Image.Type.Sliced; UiKit.FixDensity(s.BackImage); }
            Color c = new Color(0.03f, 0.025f, 0.02f, op);
            if (s.BackImage.color != c) s.BackImage.color = c;
        }
        bool on = s.BackImage.color.a > 0.001f;
        // A fully clear backing is turned off rather than drawn.
        if (s.BackImage.enabled != on) s.BackImage.enabled = on;
    }

    // -- edit mode --

    private static RectTransform _frame, _handle, _grip;
    private static int _drag;
    private static Vector2 _dragFrom;
    private static Rect _dragRect;

    // Edit mode: a frame over the window with a strip to drag it by and a grip in the corner.
    // Escape closes it with everything else.
    public static void StartEdit()
    {
        Chat chat = Chat.instance;
        if (chat == null || chat.m_output == null || UiKit.Canvas == null) return;
        Capture(chat);
        if (_snap == null) return;
        Editing = true;
        _drag = 0;
        ChatWindow.OnEditStarted();
        Apply(chat);
        // Apply runs first so a rect is placed before the frame is built and sized to it.
        if (_frame == null) BuildFrame();
        PlaceFrame();
        Plugin.Log.LogInfo("Chat layout: edit mode on");
    }

    public static void EndEdit()
    {
        // A second call does nothing, so the place is not saved twice.
        if (!Editing) { return; }
        Editing = false;
        _drag = 0;
        _dragging = false;
        Save();                                          // the place is already put back every frame
        if (_frame != null) _frame.gameObject.SetActive(false);
        Plugin.Log.LogInfo("Chat layout: saved " + _fx.ToString("0.###") + ", " + _fy.ToString("0.###") + ", "
            + _fw.ToString("0.###") + ", " + _fh.ToString("0.###"));
    }

    // Once a frame while editing: follow the mouse, or close when the chat or the player is gone.
    public static void Tick(Chat chat)
    {
        if (!Editing) return;
        if (chat == null || Player.m_localPlayer == null || UiKit.Canvas == null) { EndEdit(); return; }
        if (UiKit.EscPressed()) { EndEdit(); return; }
        if (_frame == null) BuildFrame();
        // The mouse is read before Apply, so this frame's drag shows in the same frame.
        Mouse();
        Apply(chat);
        PlaceFrame();
    }

    private static void Mouse()
    {
        Vector2 m = ZInput.pointerPosition;
        Camera cam = Cam(_frame);
        if (ZInput.GetKeyDown(KeyCode.Mouse0, true))
        {
            // The grip resizes; the frame or its strip moves, except on the strip's own buttons,
            // which keep their press.
            int which = RectTransformUtility.RectangleContainsScreenPoint(_grip, m, cam) ? 2 /*resize*/
                : (RectTransformUtility.RectangleContainsScreenPoint(_handle, m, cam)
                   || RectTransformUtility.RectangleContainsScreenPoint(_frame, m, cam))
                  && !OverButton(m) ? 1 /*move*/ : 0;
            _drag = which;
            // The grab keeps the press point and the rect at press time. Each frame then moves
            // from that start by the total offset, so small per-frame steps do not pile up.
            if (_drag != 0) { _dragging = true; _dragFrom = m; _dragRect = Wanted(); }
        }
        if (_drag == 0) return;
        // On release the drag ends and the place is written to the config once, not on every frame
        // of the drag.
        if (!ZInput.GetKey(KeyCode.Mouse0, true))
        {
            _drag = 0;
            _dragging = false;
            Save();
            return;
        }
        DragBy(_drag == 2, m - _dragFrom, _dragRect);
    }

    // Where a drag by d (screen points) puts the window: moved by it, or resized from the
    // bottom-right corner while the top stays where it was.
    private static void DragBy(bool resize, Vector2 d, Rect from)
    {
        Rect next = from;
        if (!resize) next.position = next.position + d;
        else
        {
            // Screen y points up, so dragging the corner down gives a negative d.y, which grows
            // the height. Example: top 800, height 300 and d = (50, -40) give width +50, height
            // 340 and y = 460.
            float top = next.yMax;                         // The window holds its TOP LINE:
            next.width += d.x;                             // the corner taken right and down,
            next.height -= d.y;
            next.y = top - next.height;
        }
        Store(next);
        // One pass through Wanted() clamps it. When the limits moved the top of a resize, the
        // top is put back where it was taken and the height cut to what fits below it.
        var now = Wanted();
        // Wanted can move the top, for example by pushing the window down to fit under the edit
        // strip. The top is then set back to where the drag started, and the height is cut so the
        // window does not go below the screen's bottom edge.
        if (resize && Mathf.Abs(now.yMax - from.yMax) > 0.5f)
        {
            now.y = Mathf.Max(0f, from.yMax - now.height);
            now.height = Mathf.Min(now.height, from.yMax - now.y);
        }
        Store(now);                                        // clamped by Wanted's own limits
    }

    // Over one of the handle's buttons, which keep their own press.
    private static bool OverButton(Vector2 p)
    {
        Camera cam = Cam(_frame);
        foreach (var b in _handle.GetComponentsInChildren<Button>())
            if (RectTransformUtility.RectangleContainsScreenPoint((RectTransform)b.transform, p, cam)) return true;
        return false;
    }

    private static void BuildFrame()
    {
        _frame = UiKit.Rect("ValheimMMO_ChatEdit", UiKit.Canvas, Vector2.zero, Vector2.zero, new Vector2(100f, 100f), Vector2.zero);

        // The whole window, faintly tinted, so the player knows what they are about to move.
        UiKit.Img(UiKit.Stretch("Tint", _frame, 0f), null, new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0.08f), true).raycastTarget = true;
        var rim = UiKit.Img(UiKit.Stretch("Rim", _frame, -1f), KitSprites.ButtonRim, Theme.Gold, true);
        rim.fillCenter = false;
        rim.raycastTarget = false;

        // The dragging strip along the top, with its buttons.
        _handle = UiKit.Rect("Handle", _frame, new Vector2(0f, 1f), Vector2.zero, new Vector2(100f, HandleH), new Vector2(0f, 0f));
        _handle.anchorMin = new Vector2(0f, 1f);
        _handle.anchorMax = new Vector2(1f, 1f);
        _handle.offsetMin = Vector2.zero;
        // The strip sits above the frame's top edge, outside the window. This is the band that
        // Wanted keeps on screen.
        _handle.offsetMax = new Vector2(0f, HandleH);
        UiKit.Img(UiKit.Stretch("Face", _handle, 1f), KitSprites.ButtonFace, Theme.FacePrimary, true).raycastTarget = true;
        UiKit.OneLine(UiKit.Fill(_handle, "Drag to move  ·  corner to resize", TextStyle.Caption, Theme.Text, TextAnchor.MiddleLeft, 10f, 0f, 156f, 0f), 4);
        UiKit.Button(_handle, "Reset", ButtonKind.Secondary, new Vector2(1f, 0.5f), new Vector2(-114f, 0f), 64f, ResetInEdit, true, true);
        UiKit.Button(_handle, "Done", ButtonKind.Primary, new Vector2(1f, 0.5f), new Vector2(-42f, 0f), 64f, () => EndEdit(), true, true);

        // The corner, held here at this object's own size in UNITS: resizing changes the
        // window's size, and an anchored child must not change with it and push back against
        // the press that is taking it.
        _grip = UiKit.Rect("Grip", _frame, new Vector2(1f, 0f), Vector2.zero, new Vector2(GripSize, GripSize), new Vector2(1f, 0f));
        UiKit.Img(UiKit.Stretch("Rim", _grip, 0f), KitSprites.ButtonRim, Theme.GoldBright, true).raycastTarget = true;
        UiKit.Img(UiKit.Stretch("Face", _grip, 2f), KitSprites.ButtonFace, Theme.FacePrimary, true).raycastTarget = false;
        _frame.SetAsLastSibling();
    }

    // The Reset button of the edit strip.
    private static void ResetInEdit() { Reset(); }

    private static void PlaceFrame()
    {
        if (_frame == null || !_placed) return;
        if (!_frame.gameObject.activeSelf) _frame.gameObject.SetActive(true);
        Place(_frame, _rect);
        // The frame is moved back to last every frame, so it stays above canvas children added
        // after it.
        _frame.SetAsLastSibling();
    }

    // No walking while arranging the chat - the game reads WASD and the buttons anywhere else.
    [HarmonyPatch(typeof(Player), "TakeInput")]
    [HarmonyPostfix]
    static void Player_TakeInput(ref bool __result)
    {
        // A false result from TakeInput stops the player acting on input while editing.
        if (Editing) __result = false;
    }

    // -- the test rig's eyes: the state as MEASURED, never the numbers we computed --

    private static object R(Rect r)
    { return new { x = Mathf.Round(r.xMin), y = Mathf.Round(r.yMin), w = Mathf.Round(r.width), h = Mathf.Round(r.height) }; }
    private static object R(RectTransform rt)
    { return rt == null ? null : R(ScreenRect(rt)); }

    // Each laid-out line's rectangle on screen: where the GLYPHS are, not where we think they
    // are, and how much of it the view shows.
    private static List<object> Lines(Snap s, Rect clip)
    {
        var list = new List<object>();
        TMP_Text t = s?.Chat?.m_output;
        if (t == null) return list;
        // The mesh is forced to update so textInfo matches the current text and size.
        t.ForceMeshUpdate(false, false);
        TMP_TextInfo ti = t.textInfo;
        Camera cam = Cam(t.rectTransform);
        for (int i = 0; ti != null && i < ti.lineCount && i < ti.lineInfo.Length; i++)
        {
            TMP_LineInfo li = ti.lineInfo[i];
            if (li.visibleCharacterCount == 0) continue;
            Vector2 lo = ToScreen(cam, t.transform.TransformPoint(new Vector3(li.lineExtents.min.x, li.descender, 0f)));
            Vector2 hi = ToScreen(cam, t.transform.TransformPoint(new Vector3(li.lineExtents.max.x, li.ascender, 0f)));
            Rect wide = Rect.MinMaxRect(Mathf.Min(lo.x, hi.x), Mathf.Min(lo.y, hi.y),
                                        Mathf.Max(lo.x, hi.x), Mathf.Max(lo.y, hi.y));
            // Edges within half a point of the view count as outside. For full, a 2-point
            // tolerance applies.
            bool visible = wide.yMax > clip.yMin + 0.5f && wide.yMin < clip.yMax - 0.5f
                        && wide.xMax > clip.xMin && wide.xMin < clip.xMax;
            Rect cut = visible ? Rect.MinMaxRect(Mathf.Max(wide.xMin, clip.xMin), Mathf.Max(wide.yMin, clip.yMin),
                                                 Mathf.Min(wide.xMax, clip.xMax), Mathf.Min(wide.yMax, clip.yMax)) : default;
            list.Add(new {
                rect = R(wide),                              // what the laid-out line measures
                visible = visible,                           // it reaches the view at all
                shown = visible ? R(cut) : null,             // where its glyphs actually draw
                full = visible && wide.yMin >= clip.yMin - 2f && wide.yMax <= clip.yMax + 2f,
            });
        }
        return list;
    }

    public static object State()
    {
        var s = _snap;
        RectTransform bar = UiKit.Canvas != null ? UiKit.Canvas.Find("ValheimMMO_ChatTabs") as RectTransform : null;
        Rect screen = new Rect(0, 0, Screen.width, Screen.height);
        bool onScreen = true;
        foreach (RectTransform o in new[] { s?.Win, s?.Out, s?.In, bar })
        {
            if (o == null || !o.gameObject.activeInHierarchy) continue;
            Rect r = ScreenRect(o);
            // The check allows one point past the screen's edges. Inactive pieces are skipped.
            if (r.xMin < -1f || r.yMin < -1f || r.xMax > screen.width + 1f || r.yMax > screen.height + 1f)
                onScreen = false;
        }
        Rect view = s?.View != null ? ScreenRect(s.View) : default;
        var mask = s?.View != null ? s.View.GetComponent<RectMask2D>() : null;
        bool frameOn = _frame != null && _frame.gameObject.activeInHierarchy;
        return new {
            custom = Custom, editing = Editing, installed = Managed,
            workingFrac = new float[] { _fx, _fy, _fw, _fh },          // the place in use, fractions
            configuredFrac = new float[] {                              // the durable entries, written on mouse-up
                _x?.Value ?? -1f, _y?.Value ?? -1f, _w?.Value ?? -1f, _h?.Value ?? -1f },
            font = FontIndex, fontName = FontNames[FontIndex], fontScale = s?.Chat?.m_output != null ? s.Chat.m_output.fontSize : 0f,
            opacity = Opacity, visibleSeconds = ChatWindow.VisibleSeconds, screen = new int[] { Screen.width, Screen.height },
            uiScale = K, userUiScale = UiConfig.UiScale,
            minSizePx = new float[] { MinWidth * K, MinHeight * K },
            window = R(s?.Win), background = R(s?.Back), backgroundOn = s?.BackImage != null && s.BackImage.enabled,
            frame = frameOn ? R(_frame) : null,
            view = s?.View != null ? R(view) : null,
            viewMasked = mask != null && mask.enabled && s.Out != null && s.Out.parent == s.View,
            field = R(s?.Out), input = R(s?.In),
            inputVisible = s?.In != null && s.In.gameObject.activeInHierarchy,
            tabs = R(bar), tabsOn = bar != null && bar.gameObject.activeInHierarchy, tabScale = bar != null ? bar.transform.localScale.x : 0f,
            binding = s?.Chat?.m_chatWindow != null && s.Chat.m_chatWindow.gameObject.activeInHierarchy,
            lines = Lines(s, view),
            onScreen,
            // The chat's layout stated as positions: the tab bar sits at or above the view's
            // top, and the input's TOP is at or below the view's bottom, so the lines never
            // cover the line the player is typing into.
            tabsAboveView = bar != null && s?.View != null && ScreenRect(bar).yMin >= view.yMax - 1f,
            inputBelowView = s != null && ScreenRect(s.In).yMax <= view.yMin + 1f,
        };
    }

    public static object Set(float? x, float? y, float? w, float? h, int? font, float? opacity, float? visible)
    {
        if (x != null || y != null || w != null || h != null)
        {
            // When no custom place is set, the rect now on screen is stored first. That way a call
            // giving only x keeps the other three from what is shown, rather than leaving them at
            // -1, which would make Custom false.
            if (!Custom) Store(Wanted());                // what we are seeing is where it goes
            if (x != null) _fx = x.Value;
            if (y != null) _fy = y.Value;
            if (w != null) _fw = w.Value;
            if (h != null) _fh = h.Value;
            // The values come in raw and may be out of range. They pass through Wanted and are
            // stored clamped.
            Store(Wanted());                           // clamped, exactly what a drag ends with
            Save();
        }
        if (font != null && _font != null) _font.Value = Mathf.Clamp(font.Value, 0, FontScale.Length - 1);
        // Any negative opacity means the game's own look, stored as -1. Others are clamped to 0 to
        // 1.
        if (opacity != null && _opacity != null) _opacity.Value = opacity.Value < 0f ? -1f : Mathf.Clamp01(opacity.Value);
        if (visible != null) ChatWindow.VisibleSeconds = visible.Value;
        Apply(Chat.instance);
        if (Editing) PlaceFrame();
        return State();
    }

    // The rig's tests of bad saved values: write the raw numbers without normalisation or
    // clamp, then read them back the way a start-up does.
    public static void WriteRaw(float x, float y, float w, float h)
    {
        if (_x == null) return;
        _x.Value = x; _y.Value = y; _w.Value = w; _h.Value = h;
        // The change handler may already reload after each write. This final read sees all four
        // values together.
        LoadWorking();
    }

    // The rig sets the UI scale through the mod's own setting - the same path the slider uses.
    public static void SetUiScale(float scale)
    {
        if (_config != null && _config.TryGetEntry("Hud", "UiScale", out ConfigEntry<float> e))
            e.Value = Mathf.Clamp(scale, 0.6f, 1.5f);
    }

    // A drag motion in screen points, through THE SAME path the mouse drives: resize takes the
    // corner, anything else is a move. From the window's place NOW, so two motions compose the
    // way two drags do; no grab is held between calls.
    public static object Drag(bool resize, float dx, float dy)
    {
        if (!Editing) return new { ok = false, error = "not in edit mode" };
        // The move starts from the place now, so two calls add up the way two drags do.
        DragBy(resize, new Vector2(dx, dy), Wanted());
        Save();
        Apply(Chat.instance);
        PlaceFrame();
        return State();
    }
}
