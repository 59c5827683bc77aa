using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimMMO.UI.Pad;

namespace ValheimMMO.UI
{
    /// <summary>Floating text box that appears next to whatever it is attached to — e.g. an ability's full
    /// tooltip when its row is too narrow to show it. Added as a component so the caller can just hang a
    /// string off any transform without managing a tooltip object; hides itself on disable.</summary>
    public sealed class HoverTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string Text = "";

        /// <summary>Only one tip near the cursor at a time — entering a new owner destroys the previous box first,
        /// because nothing guarantees OnPointerExit fires before the next enter (overlapping rows, fast moves).</summary>
        private GameObject _shown;
        private RectTransform _box;
        /// <summary>
        /// Static so that entering any owner can remove a box that a different owner left open.
        /// </summary>
        private static GameObject _current;

        public static void Add(RectTransform target, string text)
        {
            // Null targets and empty text are ignored, and an existing tip keeps its previous
            // text.
            if (target == null || string.IsNullOrEmpty(text)) return;
            // Reuses an existing component, so calling Add again only replaces the text and never
            // stacks a second HoverTip.
            HoverTip t = target.gameObject.GetComponent<HoverTip>() ?? target.gameObject.AddComponent<HoverTip>();
            t.Text = text;
        }

        public void OnPointerEnter(PointerEventData e)
        {
            Hide();
            if (_current != null) Destroy(_current);
            _current = null;
            RectTransform canvas = UiKit.Canvas as RectTransform;
            if (canvas == null || string.IsNullOrEmpty(Text)) return;

            int lines = Text.Split('\n').Length;
            const float maxWidth = 400f;
            float height = 22f * lines + 16f;

            _box = UiKit.Rect("ValheimMMO_HoverTip", canvas, canvas.pivot, Vector2.zero, new Vector2(maxWidth, height), new Vector2(0f, 1f));
            _box.anchorMin = _box.anchorMax = canvas.pivot; // explicit anchors keep it positionable without re-anchoring
            UiKit.Plate(_box, 0.97f, true);

            Text label = UiKit.Fill(_box, Text, TextStyle.Small, Theme.Text, TextAnchor.UpperLeft,
                left: 10f, right: 10f, top: 8f, bottom: 8f);
            label.supportRichText = false;
            label.raycastTarget = false;

            // Size the box to the wrapped text, not just the line count — a long unwrapped line would otherwise
            // spill past the right edge of the tip instead of wrapping.
            TextGenerationSettings settings = label.GetGenerationSettings(new Vector2(maxWidth - 20f, 0f));
            // The generator measures in pixels, so dividing by pixelsPerUnit brings the result
            // back to canvas units. The Max guard keeps the divisor from being zero.
            float textHeight = label.cachedTextGeneratorForLayout.GetPreferredHeight(Text, settings) / Mathf.Max(0.01f, label.pixelsPerUnit);
            // For example, a wrapped height of 100.4 becomes 101 + 16 + 2 = 119, which replaces
            // the line estimate whenever it is taller.
            _box.sizeDelta = new Vector2(maxWidth, Mathf.Max(height, Mathf.Ceil(textHeight) + 16f + 2f));

            // Nothing in the box may catch the pointer, or the box would cover its owner and cause
            // an exit under a still cursor.
            foreach (Graphic g in _box.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
            _shown = _current = _box.gameObject;
            Follow();
        }

        private void Update()
        {
            if (_shown == null) return;
            // OnPointerExit is not guaranteed (content moving under a still pointer, controller pointer), so the
            // pointer is checked against the owner every frame instead.
            RectTransform owner = (RectTransform)transform;
            Canvas canvas = owner.GetComponentInParent<Canvas>();
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            // A pointer override set by navigation takes precedence over the mouse.
            if (!RectTransformUtility.RectangleContainsScreenPoint(owner, MmoNav.PointerOverride ?? (Vector2)Input.mousePosition, cam))
            {
                Hide();
                return;
            }
            Follow();
        }

        /// <summary>Places the box beside the pointer horizontally and just below the owner vertically, flipping
        /// to the other side whenever it would leave the canvas.</summary>
        private void Follow()
        {
            RectTransform canvas = UiKit.Canvas as RectTransform;
            if (canvas == null || _box == null) return;
            Canvas c = canvas.GetComponentInParent<Canvas>();
            Camera cam = c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.worldCamera : null;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, MmoNav.PointerOverride ?? (Vector2)Input.mousePosition, cam, out Vector2 cursor)) return;

            Rect rect = canvas.rect;
            Vector2 size = _box.sizeDelta;
            var corners = new Vector3[4];
            ((RectTransform)transform).GetWorldCorners(corners);
            Vector3 ownerBottom = canvas.InverseTransformPoint(corners[0]);
            Vector3 ownerTop = canvas.InverseTransformPoint(corners[2]);

            const float gap = 6f;
            float x = cursor.x + 18f;
            // The box pivot is top-left, so x is its left edge. If the right edge would pass the
            // 4-unit margin, the box moves to the cursor's left side instead.
            if (x + size.x > rect.xMax - 4f) x = cursor.x - 18f - size.x;
            float y = ownerBottom.y - gap; // hangs below the owner
            // y is the box's top edge, so y - size.y is its bottom. If hanging below would cross
            // the margin, the box sits above the owner instead.
            if (y - size.y < rect.yMin + 4f) y = ownerTop.y + gap + size.y;
            // Final clamp on the left and top edges only. A box bigger than the free space can
            // still overflow to the right or bottom.
            _box.anchoredPosition = new Vector2(Mathf.Max(x, rect.xMin + 4f), Mathf.Min(y, rect.yMax - 4f));
        }
        public void OnPointerExit(PointerEventData e)
        {
            Hide();
        }

        private void OnDisable() { Hide(); }

        private void Hide()
        {
            if (_shown != null) Destroy(_shown);
            // Another owner's box, if it is the current one, stays tracked.
            if (_current == _shown) _current = null;
            _shown = null;
            _box = null;
        }
    }
}
