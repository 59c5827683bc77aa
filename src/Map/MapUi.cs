/*
 * Builds the map's controls out of the kit's helpers (UiKit, KitSprites, Theme): a round icon
 * button, a chip with optional icon and count, a tick toggle, a stepped slider and a floating
 * tooltip plate. Each factory makes a RectTransform under the given parent and stacks child images
 * in creation order, so later children draw over earlier ones. It then attaches a Button or
 * Clicks, HoverFx, a click sound and a tooltip as the arguments ask. The returned handle classes
 * keep references to the parts and cache what they last showed, so callers can call their setters
 * every frame and only real changes reach the graphics.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimMMO.UI;

namespace ValheimMMO.Map
{
    /// <summary>
    /// Controls the map is built from: the circular button, the labelled chip, the toggle tick,
    /// the slider and the floating tooltip. They sit on the kit's ground and carry the kit's rim,
    /// lettering, hover and click sounds rather than Unity's stock look.
    /// </summary>
    public static class MapUi
    {
        // Every chip runs on one height.
        public const float ChipH = 28f;
        /// <summary>
        /// Side of the square chip icon.
        /// </summary>
        public const float ChipIcon = 18f;
        /// <summary>
        /// Width of a chip's count column; it is also the starting height of a Floating plate,
        /// until Set sizes it.
        /// </summary>
        public const float ChipCountW = 30f;

        // ── circular button ──────────────────────────────────────────────────────────────────
        // A gilded rim on a dark disc. Hover raises a glow behind it.
        public sealed class RoundBtn
        {
            public RectTransform Rt;
            public Image Ring;
            public Image Face;
            public Image Icon;
            public Text Label;
            public Button Button;

            /// <summary>
            /// Only the root is resized; the layers are its children.
            /// </summary>
            public void SetSize(float size) { Rt.sizeDelta = new Vector2(size, size); }

            // A brighter rim marks the lit state.
            public void SetLit(bool lit) { Ring.color = lit ? Theme.GoldBright : Theme.Gold; }

            // Hide the icon when there is no sprite, or a cleared icon still shows as a white box.
            public void SetIcon(Sprite s, Color? tint = null)
            {
                if (Icon.sprite != s) Icon.sprite = s;
                // A null tint resets to white, so an earlier tint does not carry over.
                Icon.color = tint ?? Color.white;
                Icon.enabled = s != null;
            }
        }

        /// <summary>
        /// The root starts at 26x26, centred on its anchor, until SetSize. Layers are glow, shadow,
        /// face, content (icon or label) and rim. onClick, tip and label may be null or empty.
        /// </summary>
        public static RoundBtn RoundButton(Transform parent, string name, Sprite icon, string label,
            Action onClick, Func<string> tip)
        {
            RoundBtn b = new RoundBtn();
            b.Rt = UiKit.Rect(name, parent, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(26f, 26f), null);

            // Highlight, then shadow, then face, then content.
            Image glow = UiKit.Img(UiKit.Stretch("Glow", b.Rt, -8f), KitSprites.Glow,
                new Color(Theme.GoldBright.r, Theme.GoldBright.g, Theme.GoldBright.b, 0f), true);
            // The shadow sits 2 units lower than the face, so it reads as a drop shadow below the
            // disc.
            RectTransform shad = UiKit.Stretch("Shadow", b.Rt, -3f);
            shad.anchoredPosition += new Vector2(0f, -2f);
            UiKit.Img(shad, KitSprites.Circle, new Color(0f, 0f, 0f, 0.30f), false);

            b.Face = UiKit.Img(UiKit.Stretch("Face", b.Rt, 0f), KitSprites.Circle,
                new Color(Theme.WoodDark.r, Theme.WoodDark.g, Theme.WoodDark.b, 0.95f), false);
            // The face takes the pointer and is the Button's target graphic, so the colour tints
            // below land on it.
            b.Face.raycastTarget = true;

            RectTransform content = UiKit.Stretch("Content", b.Rt, 0f);
            b.Icon = UiKit.Img(UiKit.Stretch("Icon", content, 5f), icon, Color.white, false);
            b.Icon.preserveAspect = true;
            // Disabled for a null sprite, for the same white-box reason as SetIcon.
            b.Icon.enabled = icon != null;
            // With no label text, Label stays null, so code using it must check for null.
            if (!string.IsNullOrEmpty(label))
            {
                b.Label = UiKit.Fill(content, label, TextStyle.HudName, Theme.GoldBright,
                    TextAnchor.MiddleCenter, 0f, 0f, 0f, 0f);
                b.Label.horizontalOverflow = HorizontalWrapMode.Overflow;
                // Best fit shrinks longer text, down to size 8, so it stays inside the disc.
                b.Label.resizeTextForBestFit = true;
                b.Label.resizeTextMinSize = 8;
                b.Label.resizeTextMaxSize = 20;
            }
            // Over the content rather than under it, so the rim is never covered.
            b.Ring = UiKit.Img(UiKit.Stretch("Rim", b.Rt, 0f), KitSprites.RingThin, Theme.Gold, false);

            b.Button = b.Rt.gameObject.AddComponent<Button>();
            b.Button.targetGraphic = b.Face;
            ColorBlock cb = b.Button.colors;
            // Rest tint is 0.85 grey and hover is white, so hovering visibly brightens the face;
            // 0.68 darkens it on press.
            cb.normalColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            cb.highlightedColor = Color.white;
            cb.pressedColor = new Color(0.68f, 0.68f, 0.68f, 1f);
            // Selected matches normal, so the button does not stay brighter while it keeps
            // selection after a click.
            cb.selectedColor = cb.normalColor;
            cb.disabledColor = new Color(0.45f, 0.45f, 0.45f, 0.7f);
            b.Button.colors = cb;
            Navigation nav = b.Button.navigation;
            // With navigation off, keyboard or pad input does not move focus onto the button.
            nav.mode = Navigation.Mode.None;
            b.Button.navigation = nav;
            if (onClick != null) b.Button.onClick.AddListener(() => onClick());

            // The glow starts at alpha 0 and stays invisible until HoverFx raises it to 0.30. The
            // content rect is handed over as the part to shift on press.
            HoverFx fx = b.Rt.gameObject.AddComponent<HoverFx>();
            fx.Highlight = glow;
            fx.HoverAlpha = 0.30f;
            fx.PressShift = content;
            fx.Owner = b.Button;
            UiKit.AddClickSound(b.Rt.gameObject);
            if (tip != null) ItemTooltip.AttachText(b.Rt.gameObject, tip);
            return b;
        }

        // ── one click map for labels, icons and counts ───────────────────────────────────
        public sealed class Clicks : MonoBehaviour, IPointerClickHandler
        {
            public Action Left;
            public Action Right;

            /// <summary>
            /// Maps right click to Right and left click to Left. Any other button, or a side with
            /// no action, returns before the sound plays.
            /// </summary>
            public void OnPointerClick(PointerEventData e)
            {
                Action a = e.button == PointerEventData.InputButton.Right ? Right
                    : e.button == PointerEventData.InputButton.Left ? Left : null;
                if (a == null) return;
                UiKit.ClickSound();
                a();
            }
        }

        /// <summary>
        /// Reuses a Clicks already on the object, so a second call replaces both handlers; right
        /// falls back to null when omitted. The object's Graphic is made a raycast target, because
        /// without one no click events reach it.
        /// </summary>
        public static Clicks OnClick(GameObject go, Action left, Action right = null)
        {
            Clicks c = go.GetComponent<Clicks>() ?? go.AddComponent<Clicks>();
            c.Left = left;
            c.Right = right;
            Graphic g = go.GetComponent<Graphic>();
            if (g != null) g.raycastTarget = true;
            return c;
        }

        // ── one labelled chip ────────────────────────────────────────────────────────────
        public sealed class Chip
        {
            public RectTransform Rt;
            public Image Face;
            public Image Rim;
            public Image Icon;
            public Text Label;
            public Text Count;
            public float Width;
            internal string LabelShown;

            public void SetLit(bool on)
            {
                // _lit starts at -1, which matches neither state, so the first SetLit always
                // applies the colours.
                if (_lit == (on ? 1 : 0)) return;
                _lit = on ? 1 : 0;
                Rim.color = on ? Theme.Gold : Theme.TabRimIdle;
                Label.color = on ? Theme.Text : Theme.TextMuted;
                if (Count != null) Count.color = on ? Theme.GoldBright : Theme.TextMuted;
                // An unlit icon keeps its colour but drops to 35% alpha.
                if (Icon != null) Icon.color = new Color(1f, 1f, 1f, on ? 1f : 0.35f);
            }

            public bool Lit { get { return _lit == 1; } }
            private int _lit = -1;

            public void SetCount(int n)
            {
                // Chips built without a count have no Count text, so this does nothing for them.
                // _count starts at int.MinValue, so the first call writes even 0.
                if (Count == null || n == _count) return;
                _count = n;
                Count.text = n.ToString();
            }

            public int CountShown { get { return _count; } }
            private int _count = int.MinValue;

            /// <summary>
            /// Only touches the label when the text actually changes, so a caller can set it
            /// every tick without rebuilding the text each time.
            /// </summary>
            public void SetText(string text)
            {
                // Plain string equality, so a null label and "" count as different.
                if (text == LabelShown) return;
                LabelShown = text;
                Label.text = text;
            }

            public void SetIcon(Sprite s)
            {
                // Does nothing on chips built without an icon. Icon.enabled is only updated when
                // the sprite changes.
                if (Icon != null && Icon.sprite != s) { Icon.sprite = s; Icon.enabled = s != null; }
            }
        }

        /// <param name="width">0 for a chip that is only as wide as its label needs; non-zero
        /// pins the width so the chip does not grow and shrink with its text.</param>
        public static Chip MakeChip(Transform parent, string name, Sprite icon, bool withIcon, string label,
            bool count, float width = 0f, Action left = null, Action right = null, Func<string> tip = null)
        {
            Chip c = new Chip();
            // Anchored and pivoted at the bottom-left. It stays 100 wide only until the layout
            // below sets Width.
            c.Rt = UiKit.Rect(name, parent, Vector2.zero, Vector2.zero, new Vector2(100f, ChipH), Vector2.zero);
            c.Face = UiKit.Img(c.Rt, KitSprites.Rounded,
                new Color(Theme.WoodDark.r, Theme.WoodDark.g, Theme.WoodDark.b, 0.88f), true);
            // A bright plate the hover alpha raises to light the chip, leaving the fill untouched.
            Image lift = UiKit.Img(UiKit.Stretch("Highlight", c.Rt, 0f), KitSprites.Rounded,
                new Color(Theme.GoldBright.r, Theme.GoldBright.g, Theme.GoldBright.b, 0f), true);
            c.Rim = UiKit.Img(UiKit.Stretch("Rim", c.Rt, 0f), KitSprites.Outline, Theme.Gold, true);

            // x is the running left edge of the next part, starting after 9 units of padding.
            float x = 9f;
            if (withIcon)
            {
                RectTransform ir = UiKit.Rect("Icon", c.Rt, new Vector2(0f, 0.5f), new Vector2(x, 0f),
                    new Vector2(ChipIcon, ChipIcon), new Vector2(0f, 0.5f));
                c.Icon = UiKit.Img(ir, icon, Color.white, false);
                c.Icon.preserveAspect = true;
                c.Icon.enabled = icon != null;
                // 18 for the icon plus a 6-unit gap before the label.
                x += 24f;
            }

            // A null label is shown as empty text.
            c.Label = UiKit.MakeText(c.Rt, label ?? "", TextStyle.SmallBold, Theme.Text, TextAnchor.MiddleLeft);
            c.Label.horizontalOverflow = HorizontalWrapMode.Overflow;
            c.Label.fontSize = 15;
            // Pinned: width 120 with icon and count gives a label width of 120 - 33 - 9 - 30 = 48.
            // Auto: a preferredWidth of 40.3 gives Ceil 41 + 2 = 43, so x = 9 + 24 + 43 + 30 + 9 =
            // 115.
            float lw = width > 0f ? width - x - 9f - (count ? ChipCountW : 0f)
                : UnityEngine.Mathf.Ceil(c.Label.preferredWidth) + 2f;
            UiKit.Place(c.Label.rectTransform, new Vector2(0f, 0.5f), new Vector2(x, 0f),
                new Vector2(lw, ChipH), new Vector2(0f, 0.5f));
            x += lw;

            if (count)
            {
                c.Count = UiKit.MakeText(c.Rt, "0", TextStyle.SmallBold, Theme.GoldBright, TextAnchor.MiddleRight);
                c.Count.fontSize = 15;
                c.Count.horizontalOverflow = HorizontalWrapMode.Overflow;
                UiKit.Place(c.Count.rectTransform, new Vector2(0f, 0.5f), new Vector2(x, 0f), new Vector2(ChipCountW, ChipH), new Vector2(0f, 0.5f));
                x += ChipCountW;
            }
            x += 9f;

            // Width is the pinned value if given, otherwise the summed layout including the 9-unit
            // right padding.
            c.Width = width > 0f ? width : x;
            c.Rt.sizeDelta = new Vector2(c.Width, ChipH);
            // Seeds the cache, so a SetText with the same label is skipped.
            c.LabelShown = label;

            // Only chips with a handler get Clicks on the face and a faint 0.09 hover lift.
            if (left != null || right != null)
            {
                OnClick(c.Face.gameObject, left, right);
                HoverFx fx = c.Rt.gameObject.AddComponent<HoverFx>();
                fx.Highlight = lift;
                fx.HoverAlpha = 0.09f;
            }
            else
            {
                // Without handlers the face still catches the pointer.
                c.Face.raycastTarget = true;
            }
            if (tip != null) ItemTooltip.AttachText(c.Rt.gameObject, tip);
            // Chips start lit; this first call always applies because _lit is still -1.
            c.SetLit(true);
            return c;
        }

        // ── toggle tick ──────────────────────────────────────────────────────────────────
        public sealed class Tick
        {
            public RectTransform Rt;
            public Image Box;
            public Image Dot;
            public Text Label;

            public void Set(bool on)
            {
                // Same -1 start as Chip, so the first Set always writes the dot, box and label
                // colours.
                if (_on == (on ? 1 : 0)) return;
                _on = on ? 1 : 0;
                Dot.enabled = on;
                Box.color = on ? Theme.Gold : Theme.RimSecondary;
                Label.color = on ? Theme.Text : Theme.TextMuted;
            }

            public bool On { get { return _on == 1; } }
            private int _on = -1;
        }

        /// <summary>
        /// The tick lives in a kit row at height y, inset by left and right. The box sits 7 units
        /// in, and the label starts at box + 15 = 30 units.
        /// </summary>
        public static Tick MakeTick(Transform parent, string label, float y, float height,
            float left, float right, Action onClick, Func<string> tip = null)
        {
            Tick t = new Tick();
            // The kit row, so the tick highlights and sounds like every other clickable row.
            t.Rt = UiKit.Row(parent, y, height, false, onClick, left, right);

            const float box = 15f;
            RectTransform bx = UiKit.Rect("Check", t.Rt, new Vector2(0f, 0.5f),
                new Vector2(7f, 0f), new Vector2(box, box), new Vector2(0f, 0.5f));
            t.Box = UiKit.Img(bx, KitSprites.Rounded, Theme.RimSecondary, true);
            // A bright mark in a dark hole, so "on" is readable at a glance.
            RectTransform hole = UiKit.Stretch("Hole", bx, 2f);
            UiKit.Img(hole, KitSprites.Rounded, Theme.WoodDark, true);
            t.Dot = UiKit.Img(UiKit.Stretch("On", hole, 2.5f), KitSprites.Rounded,
                Theme.GoldBright, true);
            t.Label = UiKit.Fill(t.Rt, label, TextStyle.Small, Theme.Text, TextAnchor.MiddleLeft,
                box + 15f, 0f, 4f, 0f);
            t.Label.fontSize = 15;
            // Keeps the label on a single line; the 4 is passed to the kit unchanged.
            UiKit.OneLine(t.Label, 4);
            if (tip != null) ItemTooltip.AttachText(t.Rt.gameObject, tip);
            // Ticks start on.
            t.Set(true);
            return t;
        }

        // ── slider ───────────────────────────────────────────────────────────────────────
        // Returns a real Slider in the kit's look. Values handed to the caller are snapped to
        // the step.
        public static Slider MakeSlider(RectTransform parent, float min, float max, float value,
            float step, Action<float> onChange)
        {
            // All the slider parts are children of this root, which also carries the Slider
            // component.
            RectTransform root = UiKit.Stretch("Slider", parent, 0f, 6f, 0f, 6f);

            // A clear graphic so the slider receives pointer events over its whole area.
            Graphic target = UiKit.Img(root, null, new Color(0, 0, 0, 0), true);
            target.raycastTarget = true;

            Image track = UiKit.Img(UiKit.Stretch("Track", root, 0f, 3f, 0f, 3f),
                KitSprites.BarTrough, Color.white, true);
            RectTransform fa = UiKit.Stretch("FillArea", root, 2f, 5f, 2f, 5f);
            RectTransform fill = UiKit.Stretch("Fill", fa, 0f);
            UiKit.Img(fill, KitSprites.BarFill, Theme.Gold, true);

            RectTransform ha = UiKit.Stretch("HandleArea", root, 6f, 0f, 6f, 0f);
            RectTransform handle = UiKit.Rect("Handle", ha, new Vector2(0f, 0.5f), Vector2.zero,
                new Vector2(14f, 0f), null);
            // Slider drives the handle's x anchors. The y anchors span the full height, and
            // sizeDelta makes it 14 wide and 4 units taller than its area.
            handle.anchorMin = new Vector2(0f, 0f);
            handle.anchorMax = new Vector2(0f, 1f);
            handle.sizeDelta = new Vector2(14f, 4f);
            Image knob = UiKit.Img(handle, KitSprites.Circle, Theme.WoodMid, false);
            knob.raycastTarget = true;
            UiKit.Img(UiKit.Stretch("Rim", handle, 0f), KitSprites.RingThin, Theme.GoldBright, false);

            Slider s = root.gameObject.AddComponent<Slider>();
            s.fillRect = fill;
            s.handleRect = handle;
            s.targetGraphic = knob;
            s.direction = Slider.Direction.LeftToRight;
            s.minValue = min;
            s.maxValue = max;
            // The Slider's own whole-number rounding stays off, so steps below 1 stay reachable;
            // the listener below snaps to the step.
            s.wholeNumbers = false;
            Navigation nav = s.navigation;
            nav.mode = Navigation.Mode.None;
            s.navigation = nav;
            // Clamped into range and set without notify, so onChange does not fire during
            // construction.
            s.SetValueWithoutNotify(Mathf.Clamp(value, min, max));
            s.onValueChanged.AddListener(v =>
            {
                // Snap to the step, so a caller is never handed a value between steps.
                float snapped = Mathf.Round(v / step) * step;
                // Written back without notify, so the listener does not run again. The handle
                // jumps to the snapped spot.
                if (!Mathf.Approximately(snapped, v)) { s.SetValueWithoutNotify(snapped); v = snapped; }
                if (onChange != null) onChange(v);
            });
            return s;
        }

        // ── floating screen-space overlay (map tooltips) ─────────────────────────────────
        // A tooltip plate on the kit's canvas, placed in screen pixels.
        public sealed class Floating
        {
            public RectTransform Root;
            public Text Label;
            private string _shown;

            /// <summary>
            /// The plate is parented to the kit's canvas with its pivot and anchors at bottom-left.
            /// It is created hidden, so Show(true) is needed after Set and PlaceAt.
            /// </summary>
            public static Floating Make(string name, int fontSize)
            {
                Floating f = new Floating();
                f.Root = UiKit.Rect(name, UiKit.Canvas, Vector2.zero, Vector2.zero,
                    new Vector2(100f, ChipCountW), Vector2.zero);
                UiKit.Plate(f.Root, 0.96f, true);
                f.Label = UiKit.MakeText(f.Root, "", TextStyle.Small, Theme.Text, TextAnchor.UpperLeft);
                f.Label.horizontalOverflow = HorizontalWrapMode.Overflow;
                f.Label.fontSize = fontSize;
                f.Label.rectTransform.anchorMin = Vector2.zero;
                f.Label.rectTransform.anchorMax = Vector2.one;
                f.Label.rectTransform.offsetMin = new Vector2(8f, 5f);
                f.Label.rectTransform.offsetMax = new Vector2(-8f, -5f);
                // Never takes the pointer from what lies beneath it.
                f.Root.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
                f.Root.gameObject.SetActive(false);
                return f;
            }

            public void Set(string text)
            {
                // Repeating the same text skips the text assignment and the resize.
                if (text == _shown) return;
                _shown = text;
                Label.text = text;
                // Label insets are 8 per side across and 5 per side down, so 18 and 12 leave 2
                // units of slack on each axis around the text's preferred size.
                Root.sizeDelta = new Vector2(Label.preferredWidth + 18f,
                    Label.preferredHeight + 12f);
            }

            // Screen pixels, not canvas units.
            public Vector2 ScreenSize
            {
                get
                {
                    // Canvas units times the accumulated scale give pixels, which PlaceAt needs to
                    // match Screen.width and Screen.height.
                    return new Vector2(
                        Root.sizeDelta.x * Root.lossyScale.x,
                        Root.sizeDelta.y * Root.lossyScale.y);
                }
            }

            public void PlaceAt(float x, float y)
            {
                Vector2 s = ScreenSize;
                // Keeps a 4-pixel margin on every side. On a 1920-wide screen with a 200-pixel
                // plate, x is held in 4..1716. If the plate is wider than the screen, Max pins x
                // at 4.
                x = Mathf.Clamp(x, 4f, Mathf.Max(4f, Screen.width - s.x - 4f));
                y = Mathf.Clamp(y, 4f, Mathf.Max(4f, Screen.height - s.y - 4f));
                // The pivot is bottom-left, so (x, y) is the plate's bottom-left corner in screen
                // pixels.
                Root.position = new Vector3(x, y, 0f);
            }

            public void Show(bool on)
            {
                // Returns quietly when the plate was never made. SetActive is only called when the
                // state actually changes.
                if (Root == null) return;
                if (Root.gameObject.activeSelf != on) Root.gameObject.SetActive(on);
            }
        }
    }
}
