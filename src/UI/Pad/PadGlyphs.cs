using System.Linq;
using TMPro;
using UnityEngine;

namespace ValheimMMO.UI.Pad
{
    /// <summary>
    /// Button marks, drawn in the font of Valheim's key hints, which holds
    /// the button glyphs.
    /// </summary>
    public static class PadGlyphs
    {
        private static TMP_FontAsset _font;

        /// <summary>The glyph for a given button as it is bound right now, or "".</summary>
        public static string Of(string button) => ZInput.instance?.GetBoundKeyString(button, true) ?? "";

        public static TextMeshProUGUI Make(Transform parent, string name, float size,
            TextAlignmentOptions align = TextAlignmentOptions.Midline)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // The object is kept inactive until its font and style are set, then activated once.
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            // The font is looked up until it is found, then cached. Inactive KeyHints children are
            // searched too.
            if (_font == null)
            {
                var fromHud = KeyHints.instance != null
                    ? KeyHints.instance.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(x => x.font != null)
                    : null;
                // If KeyHints does not exist yet, TextMeshPro's default font is used for this
                // glyph only, and the lookup is tried again for later glyphs.
                if (fromHud != null) _font = fromHud.font;
            }
            var font = _font != null ? _font : TMP_Settings.defaultFontAsset;
            if (font != null) t.font = font;
            t.fontSize = size;
            t.alignment = align;
            // The glyph takes no raycasts, so clicks reach the buttons and rows under it.
            t.raycastTarget = false;
            t.richText = true;
            // Rich text stays on for the color tags in the list, and wrapping is off so a mark
            // stays on one line.
            t.enableWordWrapping = false;
            t.color = Theme.Text;
            go.SetActive(true);
            return t;
        }
    }
}
