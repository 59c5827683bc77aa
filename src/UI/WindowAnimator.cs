using UnityEngine;

namespace ValheimMMO.UI
{
    /// <summary>Fade + subtle scale in/out for any window, without relying on callers to play an
    /// Animator. Attach once; call Show()/Hide() instead of SetActive.</summary>
    public sealed class WindowAnimator : MonoBehaviour
    {
        private const float InTime = 0.14f;
        private const float OutTime = 0.11f;

        private CanvasGroup _group;
        private float _t; // 0 = hidden, 1 = fully shown
        private bool _showing;

        /// <summary>The scale this window opens at, so adapting it to <see cref="UiConfig"/> doesn't fight
        /// the animation — Show/Hide tween *toward* this; they must never re-read the transform as their baseline.</summary>
        private float _baseScale = 1f;
        public float BaseScale
        {
            get => _baseScale;
            set
            {
                if (Mathf.Approximately(_baseScale, value)) return;
                _baseScale = value;
                // An in-flight tween owns the transform and picks the new target up on its next Apply();
                // an idle window would otherwise keep its old scale until the next Show/Hide happened to run.
                if (!enabled) transform.localScale = Vector3.one * _baseScale;
            }
        }

        private CanvasGroup Group => _group != null ? _group : (_group = gameObject.GetComponent<CanvasGroup>() ?? gameObject.AddComponent<CanvasGroup>());

        public void Show(bool animate = true)
        {
            _showing = true;
            gameObject.SetActive(true);
            Group.interactable = true;
            Group.blocksRaycasts = true;
            if (!animate)
            {
                _t = 1f;
                // _showing is already true, so eased = 1 and the scale lands exactly on the base
                // scale.
                Apply();
                // Disabled means no Update runs, and the BaseScale setter writes the scale
                // directly.
                enabled = false;
                return;
            }
            enabled = true;
            Apply();
        }

        public void Hide(bool animate = true)
        {
            _showing = false;
            Group.interactable = false;
            Group.blocksRaycasts = false;
            // An inactive object runs no Update, so an animated hide would never finish. It snaps
            // instead.
            if (!animate || !gameObject.activeInHierarchy)
            {
                _t = 0f;
                Apply();
                gameObject.SetActive(false);
                enabled = false;
                return;
            }
            enabled = true;
        }

        private void Update()
        {
            float target = _showing ? 1f : 0f;
            // A full fade takes 0.14 s in and 0.11 s out. Unscaled time keeps it running when the
            // game's time scale is 0.
            _t = Mathf.MoveTowards(_t, target, Time.unscaledDeltaTime / (_showing ? InTime : OutTime));
            Apply();
            // An exact comparison works because MoveTowards lands exactly on the target.
            if (_t != target) return;
            enabled = false;
            if (!_showing) gameObject.SetActive(false);
        }

        private void Apply()
        {
            // Ease: fast start, settle at the end. One value drives both alpha and a subtle scale (0.96 -> 1.0).
            float eased = 1f - (1f - _t) * (1f - _t);
            Group.alpha = eased;
            // The scale starts from 0.96 when showing and 0.98 when hiding. A hide at eased 0.75
            // gives 0.995 of the base scale.
            transform.localScale = Vector3.one * (_baseScale * Mathf.Lerp(_showing ? 0.96f : 0.98f, 1f, eased));
        }
    }
}
