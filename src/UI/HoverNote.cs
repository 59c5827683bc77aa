using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimMMO.WowHud;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Explanation that shows when its host is hovered and goes when the cursor
    /// leaves, for the captions and risk lines no place was left for.
    /// </summary>
    public sealed class HoverNote : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string Text = "";
        private GameObject _shown;

        /// <summary>Puts the note on a row, or replaces its text if it already has one.</summary>
        public static void Add(RectTransform row, string text)
        {
            // A null row or empty text changes nothing, and any existing note is kept.
            if (row == null || string.IsNullOrEmpty(text)) return;
            var hover = row.gameObject.GetComponent<HoverNote>() ?? row.gameObject.AddComponent<HoverNote>();
            hover.Text = text;
        }

        public void OnPointerEnter(PointerEventData e)
        {
            // Any note still shown is removed first, so repeated enters never stack two.
            Hide();
            // One line of spare room: "a\nb" counts 3 lines, giving 22 * 3 + 12 = 78 px of height.
            int lines = 1 + Text.Split('\n').Length;
            const float lineH = 22f, w = 420f;
            // Sits 16 px right of the host's right edge, vertically centred on it.
            var note = UiKit.Rect("ValheimMMO_HoverNote", transform, new Vector2(1f, 0.5f),
                new Vector2(16f, 0f), new Vector2(w, lineH * lines + 12f), new Vector2(0f, 0.5f));
            UiKit.Plate(note, 0.96f, true);
            var label = UiKit.Label(note, Text, TextStyle.Small, Theme.Text, TextAnchor.UpperLeft,
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(w - 20f, lineH * lines));
            // The text is shown literally, so tags in it are not interpreted.
            label.supportRichText = false;
            label.raycastTarget = false;
            _shown = note.gameObject;
        }

        public void OnPointerExit(PointerEventData e) => Hide();
        /// <summary>
        /// A host disabled while hovered takes its note with it.
        /// </summary>
        void OnDisable() => Hide();

        private void Hide()
        {
            if (_shown != null) Object.Destroy(_shown);
            _shown = null;
        }
    }
}
