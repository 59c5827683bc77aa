using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    /// <summary>Shared interactive FX: a tinted, translucent highlight that fades between the idle alpha and a
    /// hover wash, plus a 1px press-shift on the label, so every clickable surface — rows, tabs, buttons —
    /// shares one wash/shift/release behaviour. Requires an EventSystem in the scene.</summary>
    public sealed class HoverFx : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        public Graphic Highlight;
        public float HoverAlpha = 0.35f;
        public float IdleAlpha;
        public RectTransform PressShift;
        /// <summary>When set, hover does nothing while Owner.IsInteractable() is false — a disabled button or
        /// micro-stepper stays inert instead of lighting up like a live one.</summary>
        public Selectable Owner;

        private float _target;
        private float _current;
        private bool _hover;

        private void OnEnable()
        {
            _hover = false;
            // Every enable starts from the idle alpha, never from a half-finished fade.
            _target = _current = IdleAlpha;
            SetAlpha(_current);
            if (PressShift != null) PressShift.anchoredPosition = Vector2.zero;
        }

        private bool Active => Owner == null || Owner.IsInteractable();

        /// <summary>
        /// An inert owner fades toward idle even while hovered.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) { _hover = true; Fade(Active ? HoverAlpha : IdleAlpha); }
        /// <summary>
        /// The press is released on exit too, so the label does not stay shifted when the button is
        /// let go outside.
        /// </summary>
        public void OnPointerExit(PointerEventData e) { _hover = false; Fade(IdleAlpha); Press(false); }
        public void OnPointerDown(PointerEventData e) { if (Active) Press(true); }
        public void OnPointerUp(PointerEventData e) { Press(false); }

        /// <summary>Change the resting alpha at runtime (custom buttons that toggle between a ghost and a
        /// selected state) — hover/unhover then fade toward the *new* value instead of the construction-time one.</summary>
        public void SetIdle(float alpha)
        {
            IdleAlpha = alpha;
            // A pointer still over the surface keeps the hover wash rather than dropping to the
            // new idle value.
            Fade(_hover && Active ? HoverAlpha : IdleAlpha);
        }

        private void Press(bool down)
        {
            // The press shift is one unit downward.
            if (PressShift != null) PressShift.anchoredPosition = down ? new Vector2(0f, -1f) : Vector2.zero;
        }

        private void Fade(float to)
        {
            bool hover = _hover;
            float from = _current;
            enabled = true;
            _hover = hover;
            _current = from;
            SetAlpha(_current);
            _target = to;
        }

        private void Update()
        {
            // 4 alpha per second, so a 0 to 0.35 wash takes about 0.09 s.
            _current = Mathf.MoveTowards(_current, _target, Time.unscaledDeltaTime * 4f);
            SetAlpha(_current);
            if (Mathf.Approximately(_current, _target)) enabled = false;
        }

        private void SetAlpha(float a)
        {
            if (Highlight == null) return;
            Color c = Highlight.color;
            c.a = a;
            Highlight.color = c;
        }
    }
}
