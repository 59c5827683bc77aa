using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    /** A vertical flow layout: the one mechanism for stacking a window's controls without
     *  hand-tracking Y. It builds nothing; each call still uses UiKit's design language. */
    public sealed class Flow
    {
        public readonly RectTransform Root;
        /// <summary>
        /// The top of the next control. Each call places its control at Y, then moves Y past the
        /// control and its gap.
        /// </summary>
        public float Y;
        public readonly float Left, Right;

        public Flow(RectTransform root, float y = 0f, float left = 0f, float right = 0f)
        {
            Root = root;
            Y = y;
            Left = left;
            Right = right;
        }

        public void Space(float h = 8f) { Y += h; }

        /** Any raw topRow at the flow's Y and side margins. */
        public RectTransform Strip(float height, float gap = 8f)
        {
            var _ = UiKit.TopRow("Strip", Root, Y, height, Left, Right);
            // Height plus gap, 8px by default.
            Y += height + gap;
            return _;
        }

        /** A selectable row. */
        public RectTransform Row(float height, bool selected = false, System.Action onClick = null,
                                 float gap = 6f, Color? accent = null)
        {
            var _ = UiKit.Row(Root, Y, height, selected, onClick, Left, Right, accent);
            Y += height + gap;
            return _;
        }

        public RectTransform Header(string text, string right = null)
        {
            // Headers take 4px of air above, then 36px for themselves and the space below, 40px in
            // all.
            Y += 4f;
            var _ = UiKit.SectionHeader(Root, Y, text, right, Left, Right);
            Y += 36f;
            return _;
        }

        public Text Text(string text, TextStyle style = TextStyle.Body, Color? color = null,
                         TextAnchor align = TextAnchor.UpperLeft, float height = 24f, float gap = 6f)
        {
            var _ = UiKit.Fill(UiKit.TopRow("Text", Root, Y, height, Left, Right), text, style, color, align);
            Y += height + gap;
            return _;
        }

        /** A panel's one-liner in small dim text, for intros and descriptions, kept to one line.
         *  When a full text is given, it shows on hover. */
        public Text Intro(string line, string full = null, float gap = 8f)
        {
            var strip = UiKit.TopRow("Intro", Root, Y, 22f, Left, Right);
            var t = UiKit.OneLine(UiKit.Fill(strip, line, TextStyle.Small, Theme.TextDim, TextAnchor.MiddleLeft), shrink: 2);
            // Only with a full text does the strip get a hover target.
            if (!string.IsNullOrEmpty(full))
            {
                // A transparent hover target over the strip carries the full text.
                UiKit.Img(strip, KitSprites.Square, new Color(0, 0, 0, 0), false).raycastTarget = true;
                HoverTip.Add(strip, full);
            }
            // The intro strip is a fixed 22px high whatever the text.
            Y += 22f + gap;
            return t;
        }

        public Text Note(string text, float height = 24f, TextAnchor align = TextAnchor.MiddleCenter)
        {
            var _ = UiKit.Note(Root, Y, text, height, align, null, Left, Right);
            // Notes always leave 6px below; this gap is not a parameter.
            Y += height + 6f;
            return _;
        }

        public RectTransform KeyValue(string label, string value, Color? valueColor = null, float height = 24f)
        {
            var _ = UiKit.KeyValue(Root, Y, label, value, height, Left, Right, valueColor);
            // No gap after a key-value row, so consecutive rows stack flush.
            Y += height;
            return _;
        }
    }
}
