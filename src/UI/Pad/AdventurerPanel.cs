/*
 * Builds a window that lists the entries from PadRadial.Windows() as clickable rows, each showing
 * the entry's name and description. Clicking a row closes this window, then runs the entry's Use
 * action. The window's height comes from the number of rows. The window is kept and reused across
 * calls, and is rebuilt only when that height changes. The content is refilled on every Open.
 */
using UnityEngine;


namespace ValheimMMO.UI.Pad
{
    /// <summary>
    /// Adventurer - one window listing the pad's windows as rows; a row closes this and opens
    /// the window it names.
    /// </summary>
    public static class AdventurerPanel
    {
        private static UiWindow _win;

        public static void Open()
        {
            var items = PadRadial.Windows();
            // Each row takes 52 units (a 46-unit row plus a 6-unit gap), with 8 units of padding;
            // for example, 5 entries give 268.
            float contentH = items.Count * 52f + 8f;
            // Adds 210 for the title and footer, capped at 900; for example, 5 entries give a
            // 478-unit window, while 15 entries (790 + 210) hit the cap and scroll.
            float height = Mathf.Min(contentH + 210f, 900f);

            // The size is fixed when the window is created, so a height change of more than 1 unit
            // forces a fresh window.
            if (_win == null || !_win.Alive || Mathf.Abs(_win.Height - height) > 1f)
            {
                if (_win != null && _win.Alive)
                {
                    _win.Close(false);
                }
                _win = UiWindow.Create("Adventurer", 520f, height, Close);
            }

            _win.SetTitle("Adventurer", "Your character, your party and the world");
            RectTransform content = _win.NewContent();
            RectTransform scroll = UiKit.ScrollView(
                UiKit.Stretch("Inner", content, 0f, 0f, 0f, 0f), out _);
            UiKit.SetScrollHeight(scroll, contentH);

            float top = 4f;
            foreach (PadRadial.Item item in items)
            {
                PadRadial.Item picked = item;
                // Close runs first so the window being opened doesn't end up behind this one; an
                // entry with no Use action only closes the panel.
                RectTransform row = UiKit.Row(scroll, top, 46f, onClick: () => { Close(); picked.Use?.Invoke(); });

                UiKit.Fill(UiKit.Rect("Name", row, new Vector2(0f, 0.5f), new Vector2(16f, 7f),
                    new Vector2(440f, 24f), new Vector2(0f, 0.5f)), item.Name, TextStyle.BodyBold,
                    Theme.Text, TextAnchor.MiddleLeft);
                UiKit.Fill(UiKit.Rect("Text", row, new Vector2(0f, 0.5f), new Vector2(16f, -11f),
                    new Vector2(440f, 18f), new Vector2(0f, 0.5f)), item.Description, TextStyle.Caption,
                    Theme.TextDim, TextAnchor.MiddleLeft);
                top += 52f;
            }

            _win.NewFooter();
            _win.FooterButton("Close", ButtonKind.Primary, Close);
            _win.Open();
        }

        public static void Close()
        {
            if (_win != null && _win.IsOpen)
            {
                _win.Close();
            }
        }
    }
}
