/*
 * Tick drives all pad navigation: each call resolves the current scope, resets focus state when
 * the scope changes, rescans candidate items on a quarter-second timer, then turns pad buttons
 * into focus moves, synthetic clicks, slider steps, tab switches and right-stick scrolling before
 * drawing the focus frame. Until the user presses a navigation or action button, or Focus is
 * called, focus keeps snapping back to the top-left default item. Focus is remembered by hierarchy
 * path, so a window that rebuilds its children gets focus back on the matching element. Focus
 * changes send pointer enter and exit events, and activation sends down, up and click events.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimMMO.UI.Pad;

/// <summary>
///     Gamepad navigation over the plugin's own windows. One focus, one focus frame, one scope: the top managed
///     window, else the docked bar's open window while its group is active, else an open settings or realm screen's
///     pad scope. Items are rescanned every quarter second and come from interactable Selectables, click-type
///     EventTriggers and enabled IPointerClickHandler components; hidden or non-interactable canvas groups are
///     skipped. Movement prefers items along the pressed direction, weighting sideways distance, and scrolls the
///     target into view. A on an input field activates it for typing.
/// </summary>
public static class MmoNav {
    /// <summary>
    /// Candidates rebuilt by Scan; Default and Move choose only from this list.
    /// </summary>
    private static readonly List<RectTransform> Items = [];
    /// <summary>
    /// Shared scratch buffer for GetWorldCorners, overwritten by every Center, PointerOverride and
    /// ShowFrame call, so it must be read before the next such call.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    private static RectTransform _scope;
    private static RectTransform _focused;
    /// <summary>
    /// Path of the focused element relative to the scope; it survives the element being destroyed
    /// so Scan can restore focus.
    /// </summary>
    private static string _focusPath;
    /// <summary>
    /// Unscaled time of the next rescan; setting it to 0 forces a rescan on the next Tick.
    /// </summary>
    private static float _scanAt;
    /// <summary>
    /// While false, Tick re-applies Default every call, so the initial focus follows layout changes
    /// until the user acts.
    /// </summary>
    private static bool _moved;
    private static RectTransform _frame;

    public static RectTransform Scope => _scope;
    /// <summary>
    /// Returns null for an element that is inactive even when _focused still references it.
    /// </summary>
    public static RectTransform Focused => _focused != null && _focused.gameObject.activeInHierarchy ? _focused : null;
    public static IReadOnlyList<RectTransform> CurrentItems => Items;
    /// <summary>
    /// Counts only Activate calls that dispatched pointer events; input-field activations return
    /// before the increment.
    /// </summary>
    public static int Clicks { get; private set; }

    /// <summary>
    ///     While pad navigation is in use, the point the cursor is pinned to: 6 px inside the focused element's right
    ///     edge, at its vertical center.
    /// </summary>
    public static Vector2? PointerOverride {
        get {
            var item = Focused;
            if (item == null || !PadConfig.InUse) return null;
            // Corners are bottom-left, top-left, top-right, bottom-right.
            item.GetWorldCorners(Corners);
            // Example: corners x 100..200 and y 50..80 give (194, 65).
            return new Vector2(Corners[2].x - 6f, (Corners[0].y + Corners[2].y) * 0.5f);
        }
    }

    public static void Tick() {
        // Scope follows what is open, nothing else.
        RectTransform scope = PadConfig.InUse ? CurrentScope() : null;
        // Blur runs before _scope changes so the old element still gets its pointer-exit.
        if (scope != _scope) {
            Blur();
            _scope = scope;
            _focused = null;
            _focusPath = null;
            Items.Clear();
            _scanAt = 0f;
            _moved = false;
        }
        if (_scope == null) { ShowFrame(null); return; }
        // While a field is being typed into, pad keys are left alone and the frame is hidden.
        if (UiKit.Typing) { ShowFrame(null); return; }
        // Input is ignored but the frame stays on the current focus.
        if (PadCapture.Busy) { ShowFrame(Focused); return; }

        if (Time.unscaledTime >= _scanAt || _focused == null || !Valid(_focused)) Scan();
        // Default() is evaluated again here, so an unmoved focus tracks the current top-left item.
        if (_focused == null || !Valid(_focused) || (!_moved && Default() != _focused)) SetFocus(Default(), true);
        Vector2 dir = Vector2.zero;
        // Only one direction is taken per Tick, checked in the order up, down, left, right.
        if (Down("JoyDPadUp") || Down("JoyLStickUp")) dir = Vector2.up;
        else if (Down("JoyDPadDown") || Down("JoyLStickDown")) dir = Vector2.down;
        else if (Down("JoyDPadLeft") || Down("JoyLStickLeft")) dir = Vector2.left;
        else if (Down("JoyDPadRight") || Down("JoyLStickRight")) dir = Vector2.right;
        if (dir != Vector2.zero) _moved = true;
        // A focused slider consumes left and right presses, so focus only leaves it vertically.
        if (dir != Vector2.zero && !SliderStep(dir)) Move(dir);
        if (Down("JoyButtonA") || Down("JoyButtonX") || Down("JoyTabLeft") ||
            Down("JoyTabRight")) _moved = true;
        // A sends a left click or starts typing in an input field; X sends a right click.
        if (Down("JoyButtonA")) Activate(PointerEventData.InputButton.Left);
        else if (Down("JoyButtonX")) Activate(PointerEventData.InputButton.Right);
        if (Down("JoyTabLeft")) Tab(-1);
        else if (Down("JoyTabRight")) Tab(1);
        Scroll();
        ShowFrame(Focused);
    }

    /// <summary>
    /// True only on the frame the button goes down, so holding does not repeat.
    /// </summary>
    private static bool Down(string button) => ZInput.GetButtonDown(button);

    /// <summary>
    /// Precedence: a non-docked top window, then a stack entry that has no window but its own Root,
    /// then the newest docked window while the docked group is active. Settings and realm scopes
    /// are used only when the stack is empty; otherwise this returns null and navigation stops.
    /// </summary>
    private static RectTransform CurrentScope() {
        var top = MmoWindowStack.Top;
        if (top != null && top.Window != null && !top.Docked) return top.Window.Root;
        if (top != null && top.Window == null) return top.Root;
        if (DockedGroup.Active) {
            var docked = MmoWindowStack.Entries.Select(e => e.Window).LastOrDefault(w => w != null && w.Docked);
            if (docked != null) return docked.Root;
        }
        if (top == null && SettingsPanel.IsOpen) return SettingsPanel.PadScope;
        if (top == null && RealmPanel.PadScope != null) return RealmPanel.PadScope;
        return null;
    }

    private static void Scan() {
        _scanAt = Time.unscaledTime + 0.25f;
        Items.Clear();
        if (_scope == null) return;
        // Inactive objects are excluded by the false argument.
        foreach (var rt in _scope.GetComponentsInChildren<RectTransform>(false))
            if (rt != _scope && Clickable(rt) && Valid(rt)) Items.Add(rt);
        // A rebuilt window gets its focus back by hierarchy path.
        if ((_focused == null || !Valid(_focused)) && _focusPath != null) {
            var match = Items.FirstOrDefault(i => PathOf(i) == _focusPath);
            // Restoring focus passes false, so a rebuilt list is not scrolled.
            if (match != null) SetFocus(match, false);
        }
    }

    private static bool Clickable(RectTransform rt) {
        // A Close element directly under the scope is never a candidate.
        if (rt.name == "Close" && rt.parent == _scope) return false;
        var go = rt.gameObject;
        var selectable = go.GetComponent<Selectable>();
        // When a Selectable exists it alone decides, so a disabled one is skipped even if it also
        // has triggers or click handlers.
        if (selectable != null)
            return selectable.isActiveAndEnabled && selectable.IsInteractable() && selectable is not Scrollbar;
        var trigger = go.GetComponent<EventTrigger>();
        if (trigger != null && trigger.enabled && trigger.triggers.Any(t =>
                t.eventID == EventTriggerType.PointerClick || t.eventID == EventTriggerType.PointerDown ||
                t.eventID == EventTriggerType.PointerUp))
            return true;
        // HoverFx components do not make an element clickable.
        foreach (var behaviour in go.GetComponents<MonoBehaviour>())
            if (behaviour != null && behaviour.enabled && behaviour is IPointerClickHandler && behaviour is not HoverFx)
                return true;
        return false;
    }

    private static bool Valid(RectTransform rt) {
        if (rt == null || !rt.gameObject.activeInHierarchy || _scope == null || !rt.IsChildOf(_scope)) return false;
        var rect = rt.rect;
        // Elements under 6 units on either side of their local rect are ignored.
        if (rect.width < 6f || rect.height < 6f) return false;
        // Walks from the element upward and stops at a group that ignores its parents; any faint
        // or non-interactable group on the way rejects it.
        foreach (var group in rt.GetComponentsInParent<CanvasGroup>()) {
            if (group.alpha < 0.05f || !group.interactable) return false;
            if (group.ignoreParentGroups) break;
        }
        return true;
    }

    private static Vector2 Center(RectTransform rt) {
        rt.GetWorldCorners(Corners);
        return (Corners[0] + Corners[2]) * 0.5f;
    }

    private static RectTransform Default() {
        if (Items.Count == 0) return null;
        // Rows are bucketed by rounding y/8, top row first, then left to right; for example y 403
        // and 397 both round to row 50. Input fields and Tab_ buttons are passed over unless
        // nothing else exists.
        var ordered = Items.OrderByDescending(i => Mathf.Round(Center(i).y / 8f)).ThenBy(i => Center(i).x);
        return ordered.FirstOrDefault(i =>
                   i.GetComponent<InputField>() == null && i.GetComponent<TMP_InputField>() == null &&
                   !i.name.StartsWith("Tab_"))
               ?? ordered.First();
    }

    /// <summary>
    /// Items less than 4 units ahead are ignored and the rest are scored as along plus twice
    /// across. Example moving right: delta (100, 30) scores 160 and lies inside the cone; delta
    /// (20, 60) scores 140 but 60 exceeds 1.75 × 20, so it is only a fallback and the first item
    /// wins.
    /// </summary>
    private static void Move(Vector2 dir) {
        if (_focused == null) { SetFocus(Default(), true); return; }
        var from = Center(_focused);
        RectTransform best = null;
        RectTransform fallback = null;
        float bestScore = float.MaxValue;
        float fallbackScore = float.MaxValue;
        foreach (var item in Items) {
            if (item == _focused || !Valid(item)) continue;
            var delta = Center(item) - from;
            float along = Vector2.Dot(delta, dir);
            if (along <= 4f) continue;
            float across = Mathf.Abs(dir.x != 0f ? delta.y : delta.x);
            float score = along + 2f * across;
            if (score < fallbackScore) {
                fallbackScore = score;
                fallback = item;
            }
            if (across <= along * 1.75f && score < bestScore) {
                bestScore = score;
                best = item;
            }
        }
        // With nothing ahead, focus stays put.
        if (best != null || fallback != null) SetFocus(best ?? fallback, true);
    }

    private static void SetFocus(RectTransform target, bool ensureVisible = true) {
        // Re-focusing the same element sends no enter or exit events.
        if (target == _focused) return;
        if (_focused != null && _focused.gameObject.activeInHierarchy)
            ExecuteEvents.Execute(_focused.gameObject, Pointer(_focused, PointerEventData.InputButton.Left),
                ExecuteEvents.pointerExitHandler);
        _focused = target;
        _focusPath = target != null ? PathOf(target) : null;
        if (target == null) return;
        if (ensureVisible) EnsureVisible(target);
        ExecuteEvents.Execute(target.gameObject, Pointer(target, PointerEventData.InputButton.Left),
            ExecuteEvents.pointerEnterHandler);
    }

    private static void Blur() {
        if (_focused != null && _focused.gameObject.activeInHierarchy)
            ExecuteEvents.Execute(_focused.gameObject, Pointer(_focused, PointerEventData.InputButton.Left),
                ExecuteEvents.pointerExitHandler);
        _focused = null;
        ShowFrame(null);
    }

    /// <summary>
    /// Targets outside the scope are ignored; the scan refreshes Items first, and _moved stops
    /// Default from taking focus back.
    /// </summary>
    public static void Focus(RectTransform target) {
        if (target == null || _scope == null || !target.IsChildOf(_scope)) return;
        Scan();
        SetFocus(target, true);
        _moved = true;
    }

    /// <summary>
    /// Builds name#siblingIndex segments from just below the scope down to the element, joined with
    /// slashes; if the element is not under the scope the walk goes to the hierarchy root.
    /// </summary>
    private static string PathOf(RectTransform rt) {
        var parts = new List<string>();
        for (Transform t = rt; t != null && t != _scope; t = t.parent)
            parts.Add(t.name + "#" + t.GetSiblingIndex());
        parts.Reverse();
        return string.Join("/", parts.ToArray());
    }

    /// <summary>
    /// Synthetic single-click event at the element's world center, marked as already over the
    /// element.
    /// </summary>
    private static PointerEventData Pointer(RectTransform rt, PointerEventData.InputButton button) {
        var center = Center(rt);
        return new PointerEventData(EventSystem.current) {
            button = button, position = center, pressPosition = center, clickCount = 1, pointerEnter = rt.gameObject
        };
    }

    private static void Activate(PointerEventData.InputButton button) {
        var item = Focused;
        if (item == null) return;
        var go = item.gameObject;
        if (button == PointerEventData.InputButton.Left) {
            var input = go.GetComponent<InputField>();
            if (input != null) {
                input.Select();
                input.ActivateInputField();
                return;
            }
            var tmpInput = go.GetComponent<TMP_InputField>();
            if (tmpInput != null) {
                tmpInput.Select();
                tmpInput.ActivateInputField();
                return;
            }
        }
        var data = Pointer(item, button);
        data.pointerPress = go;
        data.rawPointerPress = go;
        // Down, up and click are sent in the order a real press produces them. The selection is
        // then cleared, and the list is rescanned next Tick because the click may rebuild the
        // window.
        ExecuteEvents.Execute(go, data, ExecuteEvents.pointerDownHandler);
        ExecuteEvents.Execute(go, data, ExecuteEvents.pointerUpHandler);
        ExecuteEvents.Execute(go, data, ExecuteEvents.pointerClickHandler);
        EventSystem.current?.SetSelectedGameObject(null);
        Clicks++;
        _scanAt = 0f;
    }

    private static bool SliderStep(Vector2 dir) {
        var slider = Focused != null ? Focused.GetComponent<Slider>() : null;
        if (slider == null || dir.x == 0f) return false;
        // Whole-number sliders step by 1, others by 5% of their range, so 0..1 steps 0.05. The
        // press counts as handled even when clamped at an end.
        float step = slider.wholeNumbers ? 1f : (slider.maxValue - slider.minValue) * 0.05f;
        slider.value = Mathf.Clamp(slider.value + Mathf.Sign(dir.x) * step, slider.minValue, slider.maxValue);
        return true;
    }

    private static void Tab(int delta) {
        // Uses the first active "Tabs" object that has Tab_ children; the tab with an Underline
        // child counts as current.
        Transform tabs = _scope.GetComponentsInChildren<RectTransform>(false)
            .FirstOrDefault(t => t.name == "Tabs" && t.Cast<Transform>().Any(c => c.name.StartsWith("Tab_")));
        if (tabs == null) return;
        var list = tabs.Cast<Transform>().Where(c => c.name.StartsWith("Tab_")).OrderBy(c => c.GetSiblingIndex())
            .ToList();
        // The selected tab carries the underline.
        int current = list.FindIndex(t => t.Find("Underline") != null);
        if (current < 0) return;
        // Clamped, not wrapped, so pressing past the first or last tab does nothing.
        int next = Mathf.Clamp(current + delta, 0, list.Count - 1);
        if (next == current) return;
        var button = list[next].GetComponent<Button>();
        if (button == null || !button.IsInteractable()) return;
        button.onClick.Invoke();
        // Dropping focus and its path lets the next Tick give the new tab's content its default
        // focus.
        Blur();
        _focusPath = null;
        _scanAt = 0f;
    }

    private static void Scroll() {
        // Held right-stick up and down cancel out when both are held.
        float axis = (ZInput.GetButton("JoyRStickDown") ? -1f : 0f) + (ZInput.GetButton("JoyRStickUp") ? 1f : 0f);
        if (axis == 0f) return;
        var scroll = Focused != null ? Focused.GetComponentInParent<ScrollRect>() : null;
        if (scroll == null) scroll = _scope.GetComponentInChildren<ScrollRect>();
        if (scroll == null || scroll.content == null) return;
        // Moves 900 content units per second converted to normalized space; content 1900 in a 400
        // view gives range 1500, so about 0.01 per step at 60 fps. The range is at least 1 so it
        // never divides by zero.
        float range = Mathf.Max(1f, scroll.content.rect.height - ((RectTransform)scroll.transform).rect.height);
        scroll.verticalNormalizedPosition =
            Mathf.Clamp01(scroll.verticalNormalizedPosition + axis * 900f * Time.unscaledDeltaTime / range);
    }

    private static void EnsureVisible(RectTransform rt) {
        var scroll = rt.GetComponentInParent<ScrollRect>();
        if (scroll == null || scroll.content == null) return;
        var viewport = scroll.viewport != null ? scroll.viewport : (RectTransform)scroll.transform;
        var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(viewport, rt);
        var view = viewport.rect;
        var pos = scroll.content.anchoredPosition;
        // Only vertical: the content is shifted by the overshoot plus an 8-unit margin, e.g. item
        // bottom -320 against view yMin -300 adds 28.
        if (bounds.min.y < view.yMin) pos.y += view.yMin - bounds.min.y + 8f;
        else if (bounds.max.y > view.yMax) pos.y -= bounds.max.y - view.yMax + 8f;
        scroll.content.anchoredPosition = pos;
        // Zeroing velocity stops inertia from undoing the jump.
        scroll.velocity = Vector2.zero;
    }

    private static void ShowFrame(RectTransform target) {
        if (target == null) {
            if (_frame != null && _frame.gameObject.activeSelf) _frame.gameObject.SetActive(false);
            return;
        }
        if (_frame == null) {
            // The frame is created lazily and only once a canvas exists; until then nothing is
            // drawn.
            if (UiKit.Canvas == null) return;
            _frame = UiKit.Rect("ValheimMMO_PadFocus", UiKit.Canvas, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(10f, 10f));
            var image = UiKit.Img(_frame, KitSprites.Outline, Theme.GoldBright, true);
            image.raycastTarget = false;
            image.type = Image.Type.Sliced;
        }
        if (!_frame.gameObject.activeSelf) _frame.gameObject.SetActive(true);
        // Moved to the last sibling so it draws above everything else on the canvas.
        _frame.SetAsLastSibling();
        target.GetWorldCorners(Corners);
        var parent = (RectTransform)_frame.parent;
        Vector3 min = parent.InverseTransformPoint(Corners[0]);
        Vector3 max = parent.InverseTransformPoint(Corners[2]);
        _frame.anchorMin = _frame.anchorMax = new Vector2(0.5f, 0.5f);
        _frame.pivot = new Vector2(0.5f, 0.5f);
        // World corners are mapped into the canvas's local space, and the rect center is
        // subtracted because the frame is anchored at the parent's middle.
        _frame.anchoredPosition = (Vector2)((min + max) * 0.5f) - parent.rect.center;
        // Adds 6 units to each axis, so the outline sits 3 units outside the element on every
        // side.
        _frame.sizeDelta = new Vector2(max.x - min.x + 6f, max.y - min.y + 6f);
    }

    /// <summary>
    /// Snapshot of navigation state; the label is the first Text found, otherwise the first
    /// TMP_Text.
    /// </summary>
    public static object Describe() {
        var item = Focused;
        string label = item != null
            ? item.GetComponentInChildren<Text>()?.text ?? item.GetComponentInChildren<TMP_Text>()?.text
            : null;
        return new {
            scope = _scope != null ? _scope.name : null,
            items = Items.Count,
            focused = item != null ? PathOf(item) : null,
            label,
            center = item != null ? Center(item).ToString() : null,
            docked = DockedGroup.Active,
            clicks = Clicks
        };
    }
}
