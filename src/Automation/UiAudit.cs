using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.UI;
using ValheimMMO.WowHud;

namespace ValheimMMO.Automation { using Box = UiFit.Box;

/// Geometry audit of whatever UI is on screen right now.
public static class UiAudit
{
    public const float MinPixels = 10;

    /// Names a transform and up to four of its ancestors: enough to know which window a label is in.
    static string PathOf(Transform t)
    {
        // Root-first after the reverse, at most five names, e.g. "Canvas/BagWindow/Row/Label".
        var parts = new List<string>();
        while (t != null && parts.Count < 5)
        {
            parts.Add(t.name);
            t = t.parent;
        }
        parts.Reverse();
        return string.Join("/", parts.ToArray());
    }

    /// Every window whose drawn rectangle takes part in the layout check.
    static IEnumerable<KeyValuePair<string, Transform>> Panels()
    {
        var canvas = UiKit.Canvas;
        if (canvas != null)
            foreach (Transform t in canvas)
                if (t.gameObject.activeInHierarchy && t.name != "GameMenu"
                    && !t.name.EndsWith("_Backdrop") && t.name != "ValheimMMO_Nameplates")
                    yield return new KeyValuePair<string, Transform>("mmo:" + t.name, t);

        var vgui = InventoryGui.instance;
        if (vgui != null && InventoryGui.IsVisible())
        {
            yield return new KeyValuePair<string, Transform>("bags", vgui.m_player);
            // Crafting and its header count only while their x scale is above 0.01, so a panel
            // squashed to zero width is skipped.
            if (vgui.m_crafting.localScale.x > 0.01f)
                yield return new KeyValuePair<string, Transform>("crafting", vgui.m_crafting);
            if (vgui.m_info.localScale.x > 0.01f)
                yield return new KeyValuePair<string, Transform>("craftingHeader", vgui.m_info);
            yield return new KeyValuePair<string, Transform>("chest", vgui.m_container);
        }

        // The square minimap is hidden while the round one is on.
        if (Minimap.instance != null)
        {
            if (!Map.MapPrefs.RoundOn) yield return new KeyValuePair<string, Transform>("minimap", Minimap.instance.m_smallRoot.transform);
            yield return new KeyValuePair<string, Transform>("map", Minimap.instance.m_largeRoot.transform);
        }

        // Visibility roots of the native HUD.
        if (Hud.instance != null)
        {
            var hud = Hud.instance;
            yield return new KeyValuePair<string, Transform>("statusEffects", hud.m_statusEffectListRoot);
            // Entries may be null; the loop below drops null and inactive roots.
            var stack = new Dictionary<string, Transform>
            {
                { "buildInfo", hud.m_buildSelection != null ? hud.m_buildSelection.transform.parent : null },
                { "buildCosts", hud.m_requirementItems.Length != 0 && hud.m_requirementItems[0] != null
                    ? hud.m_requirementItems[0].transform.parent : null },
                { "pieceMenu", hud.m_pieceSelectionWindow?.transform },
                { "pieceAuthor", hud.m_hoveredPieceAuthorWindow?.transform },
                { "pieceHealth", hud.m_pieceHealthRoot },
                { "actionProgress", hud.m_actionBarRoot?.transform },
                { "stagger", hud.m_staggerProgress?.transform },
                { "mount", hud.m_mountPanel?.transform },
                { "ship", hud.m_shipHudRoot?.transform },
                { "event", hud.m_eventBar?.transform },
                { "stealth", hud.m_stealthBar?.transform },
            };
            foreach (var kv in stack)
                if (kv.Value != null && kv.Value.gameObject.activeInHierarchy)
                    yield return new KeyValuePair<string, Transform>("vanilla:" + kv.Key, kv.Value);
        }

        // The controls line and the use prompt: every active child counts as its own panel.
        if (KeyHints.instance != null)
            foreach (Transform t in KeyHints.instance.transform)
                if (t.gameObject.activeInHierarchy)
                    yield return new KeyValuePair<string, Transform>("keyHints:" + t.name, t);

        // Centre message line, counted even when idle.
        if (MessageHud.instance != null && MessageHud.instance.m_messageText != null)
            yield return new KeyValuePair<string, Transform>("messageLine", MessageHud.instance.m_messageText.transform);

        // Cast to Terminal to reach the base fields.
        if (Chat.instance != null && Chat.instance.m_output != null)
            yield return new KeyValuePair<string, Transform>("chat", Chat.instance.m_output.transform.parent);
        if (Console.instance != null && Console.instance.m_chatWindow != null)
            yield return new KeyValuePair<string, Transform>("console", Console.instance.m_chatWindow);
        if (ConnectPanel.instance != null)
            yield return new KeyValuePair<string, Transform>("f2", ConnectPanel.instance.m_connectRoot);
        if (Menu.instance != null && Menu.IsVisible())
            yield return new KeyValuePair<string, Transform>("menu", Menu.instance.transform);
    }
    /// Two windows that share one panel lay their contents inside one window on purpose.
    static bool OnePanel(string a, string b)
    {
        // Checked both ways round, since either key can come first in a pair.
        return a == "vanilla:buildInfo" && b == "vanilla:buildCosts"
            || a == "vanilla:buildCosts" && b == "vanilla:buildInfo";
    }

    /// These windows, and our own windows and dialogs, open over the native HUD on purpose.
    static readonly string[] Windows = { "bags", "crafting", "craftingHeader", "chest", "map", "menu", "console", "f2" };

    static bool WindowOverHud(string window, string hud)
    {
        // Applies only when the lower one is native HUD or key hints. An mmo window counts only if
        // its name has "Window" or "Dialog".
        return (hud.StartsWith("vanilla:") || hud.StartsWith("keyHints:"))
            && (Windows.Contains(window)
                || window.StartsWith("mmo:") && (window.Contains("Window") || window.Contains("Dialog")));
    }

    /// What a panel is for the layout check: the topmost ancestor that still sits below our canvas, or
    /// below the root canvas of a native screen.
    static Transform PanelOf(Transform t)
    {
        var canvas = UiKit.Canvas;
        var best = t;
        // Example: Canvas/BagWindow/Grid/Label gives BagWindow. With no canvas above, the scene
        // root is returned.
        for (var c = t; c != null; c = c.parent)
        {
            if (c == canvas) return best;   // back under the canvas: `best` is a window of ours
            var kit = c.GetComponent<Canvas>();
            if (kit != null && kit.isRootCanvas) return best;   // the root canvas of a native screen
            best = c;
        }
        return best;
    }

    /// The nearest ancestor named "Row": texts in one row are cells of one list entry.
    static Transform RowOf(Transform t)
    {
        // Starts at the parent, so a transform named Row is not its own row. Returns null when
        // there is no Row above.
        for (var a = t.parent; a != null; a = a.parent)
            if (a.name == "Row") return a;
        return null;
    }

    /// Where a Text's glyphs are actually drawn, not where its rectangle is.
    static Box TextBox(Text t, out float wantH, out float boxH, out float wantW, out float boxW)
    {
        var rect = t.rectTransform;
        var r = rect.rect;
        boxW = r.width;
        boxH = r.height;
        wantW = t.preferredWidth;
        wantH = t.preferredHeight;
        // Wrap caps the drawn width at the box; Overflow draws the full preferred width past it.
        float uw = t.horizontalOverflow == HorizontalWrapMode.Wrap ? Mathf.Min(wantW, r.width) : wantW;
        // Truncate cuts the height at the box; Overflow lets it spill.
        float uh = t.verticalOverflow == VerticalWrapMode.Truncate ? Mathf.Min(wantH, r.height) : wantH;
        // Best-fit shrinks the text to fit its box.
        if (t.resizeTextForBestFit)
        {
            uw = Mathf.Min(uw, r.width);
            uh = Mathf.Min(uh, r.height);
        }

        // TextAnchor runs UpperLeft=0 to LowerRight=8, row by row. So a%3 gives the column and a/3
        // gives the row. fx is 0, 0.5 or 1 from left to right, and fy is 1, 0.5 or 0 from top to
        // bottom. For MiddleRight (5) in a 100×40 box with 60×20 text, the glyphs start 40 px from
        // the left and 10 px above the bottom.
        int a = (int)t.alignment;
        float fx = a % 3 * 0.5f;
        float fy = 1f - a / 3 * 0.5f;
        float left = r.xMin + (r.width - uw) * fx;
        float bottom = r.yMin + (r.height - uh) * fy;

        var p0 = rect.TransformPoint(new Vector3(left, bottom, 0));
        var p1 = rect.TransformPoint(new Vector3(left + uw, bottom + uh, 0));
        var cam = UiFit.CamOf(t);
        // With no camera (an overlay canvas), world points are already screen pixels.
        var s0 = cam != null ? RectTransformUtility.WorldToScreenPoint(cam, p0) : (Vector2)p0;
        var s1 = cam != null ? RectTransformUtility.WorldToScreenPoint(cam, p1) : (Vector2)p1;

        // Min/max keeps X0<X1 and Y0<Y1 even when rotation or negative scale swaps the corners.
        var box = new Box
        {
            X0 = Mathf.Min(s0.x, s1.x), Y0 = Mathf.Min(s0.y, s1.y),
            X1 = Mathf.Max(s0.x, s1.x), Y1 = Mathf.Max(s0.y, s1.y)
        };
        // Each masking ancestor cuts the box further. A Mask counts only while enabled, while any
        // RectMask2D present counts.
        for (var p = t.transform.parent; p != null; p = p.parent)
        {
            var clip = p as RectTransform;
            if (clip == null) continue;
            if (p.GetComponent<RectMask2D>() == null && !(p.GetComponent<Mask>()?.enabled ?? false)) continue;
            box = box.Clip(UiFit.ScreenBox(clip, cam));
        }
        return box;
    }

    /// One text drawn somewhere on screen, for the checks that need to know WHICH window each one is in.
    struct Drawn { public Text T; public Box Box; public Transform Panel; public Transform Row; }

    static object Texts()
    {
        var found = new List<Drawn>();
        var truncated = new List<object>();
        var vertical = new List<object>();
        var tinyText = new List<object>();
        var raw = new List<object>();

        foreach (var canvas in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            // Sub-canvases are skipped, so each text is counted once.
            if (!canvas.isRootCanvas || !canvas.enabled) continue;   // a sub-canvas shares the camera: counted once

            foreach (var t in canvas.GetComponentsInChildren<Text>(false))
            {
                // Whitespace-only texts draw nothing and are skipped.
                if (!UiFit.Visible(t) || string.IsNullOrEmpty(t.text.Trim())) continue;

                float wantH, boxH, wantW, boxW;
                var box = TextBox(t, out wantH, out boxH, out wantW, out boxW);
                if (box.Empty) continue;

                var at = PathOf(t.transform);
                var show = t.text.Length > 40 ? t.text.Substring(0, 40) : t.text;

                // resizeTextForBestFit never "truncates": it shrinks to the box, so a best-fit label is
                // not checked for being cut off.
                if (!t.resizeTextForBestFit)
                {
                    // 3 px of slack; at most 30 entries.
                    if (t.verticalOverflow == VerticalWrapMode.Truncate && wantH > boxH + 3 && truncated.Count < 30)
                        truncated.Add(new { at, text = show, wantPx = Mathf.Round(wantH), boxPx = Mathf.Round(boxH) });
                    // Overflow mode: the text spills past its box instead of being cut off.
                    else if (t.verticalOverflow == VerticalWrapMode.Overflow && wantH > boxH + 6 && boxH > 1 && vertical.Count < 30)
                        vertical.Add(new { at, text = show, wantPx = Mathf.Round(wantH), boxPx = Mathf.Round(boxH), dir = "down/up" });

                    // The sideways entries share the `vertical` list and its 30-entry cap with the
                    // downward ones.
                    if (t.horizontalOverflow == HorizontalWrapMode.Overflow && wantW > boxW + 6 && boxW > 1 && vertical.Count < 30)
                        vertical.Add(new { at, text = show, wantPx = Mathf.Round(wantW), boxPx = Mathf.Round(boxW), dir = "sideways" });
                }

                // A category rail label must stay on one line.
                if (at.Contains("CategoryRail") && truncated.Count < 30)
                {
                    // One line is taken as 1.5× the font size: at size 14 that is 21 px, and the
                    // label counts as wrapped above 23 px.
                    float oneLine = t.fontSize * 1.5f;
                    var wraps = t.resizeTextForBestFit ? t.cachedTextGenerator != null && t.cachedTextGenerator.lineCount > 1 : wantH > oneLine + 2;
                    if (wraps && t.horizontalOverflow == HorizontalWrapMode.Wrap && boxW > 1)
                    {
                        // A best-fit label that wraps is reported only when its preferred width is
                        // also over the box.
                        if (wantW > boxW + 1 || !t.resizeTextForBestFit)
                            truncated.Add(new { at, text = show, wantPx = Mathf.Round(wantH), boxPx = Mathf.Round(oneLine), dir = "rail label wraps" });
                    }
                }

                // Fit to the label's own stretch, so a Text inside a stretched transform still tests its own size.
                float drawnPx = (t.resizeTextForBestFit && t.cachedTextGenerator != null && t.cachedTextGenerator.fontSizeUsedForBestFit > 0
                                    ? t.cachedTextGenerator.fontSizeUsedForBestFit : t.fontSize)
                                * Mathf.Abs(t.rectTransform.lossyScale.y);
                if (drawnPx < MinPixels && tinyText.Count < 30)
                    tinyText.Add(new { at, text = show, drawnPx = Mathf.Round(drawnPx * 10) / 10 });

                // Catches a `$word_word` key the localizer left in place, e.g. "$menu_start".
                if (raw.Count < 30 && Regex.IsMatch(t.text, @"\$[a-z]+_[a-z0-9_]+"))
                    raw.Add(new { at, text = show });

                found.Add(new Drawn { T = t, Box = box, Panel = PanelOf(t.transform), Row = RowOf(t.transform) });
            }
        }

        // Texts that overlap each other within one panel. Texts in one row count even when they overlap
        // only a little.
        var panelOverlaps = new List<object>();
        // Every pair is compared once (j>i). The break below leaves only the inner loop; the outer
        // condition then stops at 40.
        for (var i = 0; i < found.Count && panelOverlaps.Count < 40; i++)
            for (var j = i + 1; j < found.Count; j++)
            {
                if (found[i].Panel != found[j].Panel) continue;

                var a = found[i].Box;
                var b = found[j].Box;
                var inter = a.Clip(b);
                float iArea = inter.Area, small = Mathf.Min(a.Area, b.Area);

                // Two cells of one row count as overlapping only when they cross by more than 2 px
                // both ways.
                bool sameRow = found[i].Row != null && found[i].Row == found[j].Row && !inter.Empty && inter.X1 - inter.X0 > 2 && inter.Y1 - inter.Y0 > 2;
                // Apart from same-row cells, an overlap under 20% of the smaller box is ignored.
                // With areas 100 and 50 and 8 shared, that is 16% and skipped.
                if (small <= 0 || iArea / small < 0.2f && !sameRow) continue;

                // The same text drawn twice at one spot.
                if (found[i].T.text == found[j].T.text && Mathf.Abs(a.X0 - b.X0) < 4 && Mathf.Abs(a.Y0 - b.Y0) < 4) continue;

                panelOverlaps.Add(new
                {
                    a = PathOf(found[i].T.transform), b = PathOf(found[j].T.transform),
                    textA = found[i].T.text.Length > 30 ? found[i].T.text.Substring(0, 30) : found[i].T.text,
                    textB = found[j].T.text.Length > 30 ? found[j].T.text.Substring(0, 30) : found[j].T.text,
                    pct = Mathf.Round(100f * iArea / small)
                });
                if (panelOverlaps.Count >= 40) break;
            }

        return new { count = found.Count, truncated, vertical, overlaps = panelOverlaps, tinyText = tinyText, raw };
    }

    /// True while the message line carries a Canvas of its own.
    static bool MessageOnTop()
    {
        return MessageHud.instance != null
            && MessageHud.instance.m_messageText != null
            && MessageHud.instance.m_messageText.GetComponent<Canvas>() != null;
    }

    /// Audits the screen as it is now: graphics past the screen edge, overlapping panels, graphics
    /// outside their own window, and the text checks.
    public static object Run()
    {
        // The full screen in pixels, origin at the bottom left.
        var full = new Box { X0 = 0, Y0 = 0, X1 = Screen.width, Y1 = Screen.height };
        var stacked = new List<object>();
        foreach (var canvas in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (!canvas.isRootCanvas || !canvas.enabled) continue;    // one per screen: sub-canvases share its camera
            // The Valkyrie intro's canvas is left out.
            if (canvas.name.Contains("Valkyrie_End") || canvas.transform.root.name.Contains("Valkyrie_End")) continue;
            foreach (var g in canvas.GetComponentsInChildren<Graphic>(false))
            {
                if (UiFit.Decoration(g) || !UiFit.Visible(g)) continue;
                // The LoadingBlack fade is left out.
                var here = PathOf(g.transform);
                if (here.Contains("LoadingBlack")) continue;
                var seen = UiFit.Seen(g);
                if (seen.Empty) continue;

                // Enemy bars and damage numbers drifting off screen are not layout faults.
                if ((EnemyHud.instance != null && g.transform.IsChildOf(EnemyHud.instance.transform) || here.Contains("/DamageText/"))
                    && (seen.X1 < 0 || seen.Y1 < 0 || seen.X0 > full.X1 || seen.Y0 > full.Y1))
                    continue;

                // A graphic covering the whole screen, such as a backdrop or fade, is not an edge
                // fault.
                if (seen.X0 <= 0 && seen.Y0 <= 0 && seen.X1 >= full.X1 && seen.Y1 >= full.Y1) continue;
                // 2 px of slack before a graphic counts as past the edge.
                if (seen.X0 < -2 || seen.Y0 < -2 || seen.X1 > full.X1 + 2 || seen.Y1 > full.Y1 + 2)
                    stacked.Add(new { at = here, rect = seen.Ints });
                // Leaves this canvas once 40 entries exist.
                if (stacked.Count >= 40) break;
            }
        }

        var panels = Panels().ToList();
        var roots = panels.Select(kv => kv.Value).ToArray();
        // A panel's rectangle leaves out the other panels nested inside it.
        var named = panels.Select(kv => new KeyValuePair<string, Box>(kv.Key, UiFit.Drawn(kv.Value, roots.Where(r => r != null && r != kv.Value && r.IsChildOf(kv.Value)).ToArray())))
            .Where(kv => !kv.Value.Empty).ToList();

        var overlaps = new List<object>();
        for (var i = 0; i < named.Count; i++)
            for (var j = i + 1; j < named.Count; j++)
            {
                // Windows and dialogs are supposed to open over the native HUD.
                if (WindowOverHud(named[i].Key, named[j].Key) || WindowOverHud(named[j].Key, named[i].Key)) continue;
                if (OnePanel(named[i].Key, named[j].Key)) continue;   // one panel laying out its own contents
                if ((named[i].Key == "messageLine" || named[j].Key == "messageLine") && MessageOnTop()) continue;   // the message line is drawn on top

                var a = named[i].Value;
                var b = named[j].Value;
                var inter = a.Clip(b);
                float iArea = inter.Area;
                float small = Mathf.Min(a.Area, b.Area);

                // More than 4% of the smaller window covered: those two are on top of each other.
                if (small > 0 && iArea / small > 0.04f)
                    overlaps.Add(new { a = named[i].Key, b = named[j].Key, pct = Mathf.Round(100f * iArea / small) });
            }

        // Graphics of our windows that are drawn outside their window's rectangle.
        var floating = new List<object>();
        if (UiKit.Canvas != null)
            foreach (Transform t in UiKit.Canvas)
            {
                if (!t.gameObject.activeInHierarchy || !t.name.Contains("Window")) continue;
                var win = t as RectTransform;
                if (win == null) continue;
                // Measured with no camera, as for an overlay canvas.
                var wr = UiFit.ScreenBox(win, null);

                foreach (var g in t.GetComponentsInChildren<Graphic>(false))
                {
                    if (UiFit.Decoration(g) || !UiFit.Visible(g)) continue;
                    var seen = UiFit.Seen(g);
                    if (seen.Empty) continue;
                    // 4 px of slack around the window's rectangle.
                    if (seen.X0 < wr.X0 - 4 || seen.Y0 < wr.Y0 - 4 || seen.X1 > wr.X1 + 4 || seen.Y1 > wr.Y1 + 4)
                        floating.Add(new { window = t.name, at = PathOf(g.transform), rect = seen.Ints, winRect = wr.Ints });
                    // At most 20 floating graphics are kept.
                    if (floating.Count >= 20) break;
                }
            }

        return new { screen = new[] { Screen.width, Screen.height }, texts = Texts(), tree = TreeView.Audit(),
                     stacked, floating, overlaps, lifted = HudAvoid.Lifted.ToArray(),
                     nativeRects = named.Select(kv => new { rect = kv.Key, box = kv.Value.Ints }).ToArray(),
                     consoleOpen = Console.instance != null && Console.instance.m_chatWindow != null
                                   && Console.instance.m_chatWindow.GetComponent<Canvas>() != null,
                     f2Open = ConnectPanel.instance != null && ConnectPanel.instance.m_connectRoot != null
                              && ConnectPanel.instance.m_connectRoot.GetComponent<Canvas>() != null };
    }
}

/// Drives the local player in one direction for a while and samples how the body faces against its
/// look, its movement and its target.
[HarmonyPatch]
public static class WalkProbe
{
    /// <summary>
    /// False before the first Start, since _until starts at 0.
    /// </summary>
    public static bool Running => Time.time < _until;

    static float _until;
    static Vector3 _local;
    static readonly System.Reflection.MethodInfo AlwaysRotate =
        AccessTools.Method(typeof(Player), "AlwaysRotateCamera");
    static readonly System.Collections.Generic.List<object> Samples = new System.Collections.Generic.List<object>();

    public static void Start(string dir, float seconds)
    {
        // Any other value walks backwards.
        _local = dir == "left" ? Vector3.left : dir == "right" ? Vector3.right
               : dir == "forward" ? Vector3.forward : Vector3.back;
        _until = Time.time + seconds;
        // Each run starts with a fresh set of samples.
        Samples.Clear();
    }

    public static object Result() => new { running = Running, samples = (object[])Samples.ToArray() };

    // Angle between two vectors flattened to the horizontal; -1 when either is too short.
    static float Angle(Vector3 a, Vector3 b)
    {
        a.y = 0; b.y = 0;
        // Anything under 0.01 long has no usable direction. Otherwise the result is whole degrees
        // from 0 to 180.
        return a.sqrMagnitude < 1e-4f || b.sqrMagnitude < 1e-4f ? -1 : Mathf.Round(Vector3.Angle(a, b));
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    [HarmonyPrefix]
    static void Player_SetControls(Player __instance, ref Vector3 movedir)
    {
        // Only the local player is steered, and its movement input is replaced on every call while
        // running.
        if (!Running || __instance != Player.m_localPlayer) return;
        movedir = _local;

        // Every fifth frame, a snapshot of how the body faces.
        if (Samples.Count >= 40 || Time.frameCount % 5 != 0) return;
        var p = __instance;
        // The yaw rotation applied to forward gives the horizontal look direction.
        var look = p.GetLookYaw() * Vector3.forward;
        var vel = p.GetVelocity();
        var target = TargetTracker.Selected;
        Samples.Add(new
        {
            t = Mathf.Round((_until - Time.time) * 10) / 10,
            cast = Classes.AbilityRunner.Casting?.Ability.Name,
            mode = AlwaysRotate != null && (bool)AlwaysRotate.Invoke(p, null),
            body_look = Angle(p.transform.forward, look),
            body_move = vel.magnitude > 0.2f ? Angle(p.transform.forward, vel) : -1f,
            body_target = target != null ? Angle(p.transform.forward, target.transform.position - p.transform.position) : -1f,
            speed = Mathf.Round(vel.magnitude * 10) / 10
        });
    }
}
}
