using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    // One progress bar: a trough, a fill clipped to the fraction, a lag bar that
    // trails behind it, and the value drawn over the middle. Anchored by its own
    // rect, so the caller decides where it sits and how wide it is.
    public sealed class ProgressBar
    {
        public readonly RectTransform Root;
        readonly RectTransform _fill, _lag, _spark;
        readonly Image _fillImg, _sparkImg;
        readonly Text _text;
        /// <summary>
        /// Both start at full, so the first Set below 1 eases down from full unless Snap is called
        /// first.
        /// </summary>
        float _shown = 1f, _lagShown = 1f;
        /// <summary>
        /// int.MinValue means no cached numbers, so the next SetValues always rebuilds the text.
        /// </summary>
        int _a = int.MinValue, _b = int.MinValue;
        string _suffix;

        // The value text while it is shown, empty otherwise.
        public string Text
        {
            get => _text != null && _text.gameObject.activeSelf ? _text.text : "";
        }

        public ProgressBar(Transform parent, Vector2 anchor, Vector2 pos, Vector2 size,
                           Color color, int fontSize = 16, Vector2? pivot = null)
        {
            Root = UiKit.Rect("Bar", parent, anchor, pos, size, pivot);
            UiKit.Img(Root, KitSprites.BarTrough, Color.white);

            // A clip window 1.5px in from the edges, so the fill stays inside
            // the frame.
            var clip = UiKit.Stretch("Clip", Root, 1.5f);
            clip.gameObject.AddComponent<RectMask2D>();

            _lag = UiKit.Stretch("Lag", clip, 0f);
            UiKit.Img(_lag, KitSprites.BarFill, new Color(1f, 0.92f, 0.7f, 0.5f));

            _fill = UiKit.Stretch("Fill", clip, 0f);
            _fillImg = UiKit.Img(_fill, KitSprites.BarFill, color);

            // Leading-edge glint, hidden at empty and full. Anchored to the clip
            // window's right edge and stretched to its height.
            _spark = UiKit.Rect("Spark", clip, new Vector2(1f, 0.5f), Vector2.zero,
                new Vector2(8f, 0f), new Vector2(1f, 0.5f));
            _spark.anchorMin = new Vector2(1f, 0f);
            _spark.anchorMax = new Vector2(1f, 1f);
            _sparkImg = UiKit.Img(_spark, KitSprites.BarSpark, new Color(1f, 1f, 1f, 0.55f), raycast: false);

            // A font size of 1 or less hides the value text.
            _text = UiKit.Fill(Root, "", fontSize <= 15 ? TextStyle.Label : TextStyle.Small, Color.white);
            // Kept at 1 or more even when the text is hidden.
            _text.fontSize = Mathf.Max(fontSize, 1);
            _text.horizontalOverflow = HorizontalWrapMode.Overflow;
            _text.gameObject.SetActive(fontSize > 1);
        }

        public void SetColor(Color c)
        {
            // Assign only on a change, so per-frame calls with the same colour don't touch the
            // Image.
            if (_fillImg.color != c)
                _fillImg.color = c;
        }

        public void Set(float fraction, string text = null)
        {
            Animate(fraction);
            if (text == null)
                return;
            if (_text.text != text)
                _text.text = text;
            // Free text replaced the numbers, so drop the cache and let SetValues rebuild.
            _a = _b = int.MinValue;
        }

        // Current / max as whole numbers. Rebuilds the string only when a number
        // changes, so it is safe to call every frame.
        public void SetValues(float current, float max, string suffix = null, bool showMax = true)
        {
            // If max is zero or negative, the bar shows empty rather than dividing by zero.
            Animate(max > 0f ? current / max : 0f);
            // Rounded up, so any remainder shows. For example, 0.3 of 50 reads "1 / 50".
            var a = Mathf.CeilToInt(current);
            var b = showMax ? Mathf.CeilToInt(max) : 0;
            if (a == _a && b == _b && string.Equals(suffix, _suffix))
                return;
            _a = a;
            _b = b;
            _suffix = suffix;
            _text.text = showMax
                ? a + " / " + b + (suffix != null ? " " + suffix : "")
                : a + (suffix != null ? " " + suffix : "");
        }

        // Jumps straight to a fraction, no ease: for repaints that should not
        // play an animation you never saw happen.
        public void Snap(float fraction)
        {
            _shown = _lagShown = Mathf.Clamp01(fraction);
        }

        public void SetTextVisible(bool on)
        {
            if (_text.gameObject.activeSelf != on)
                _text.gameObject.SetActive(on);
        }

        void Animate(float fraction)
        {
            fraction = Mathf.Clamp01(fraction);
            // Unscaled: the bar must not freeze when Time.timeScale is 0 and the
            // HUD is drawn while paused.
            var dt = Time.unscaledDeltaTime;
            // The lag bar snaps up on a climb and trails behind a fall.
            _shown = Mathf.MoveTowards(_shown, fraction, dt * 2.5f);
            _lagShown = fraction > _lagShown
                ? fraction
                : Mathf.MoveTowards(_lagShown, fraction, dt * 0.6f);
            _fill.anchorMax = new Vector2(_shown, 1f);
            // The lag is never drawn shorter than the fill.
            _lag.anchorMax = new Vector2(Mathf.Max(_lagShown, _shown), 1f);
            // Positioned by the clip window's width, not the fill's.
            _spark.anchoredPosition = new Vector2(
                (_shown - 1f) * ((RectTransform)_spark.parent).rect.width, 0f);
            // Off below 1% and at 99.5% or more.
            var onEdge = _shown > 0.01f && _shown < 0.995f;
            if (_sparkImg.enabled != onEdge)
                _sparkImg.enabled = onEdge;
        }
    }
}
