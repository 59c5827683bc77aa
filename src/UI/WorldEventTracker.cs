using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.WorldEvents;
using ValheimMMO.Social;
using ValheimMMO.WowHud;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The minimap's world-event board: the title, the time left and every target's live count,
    /// refreshed a few times a second. Anchored below the death feed or the clock and, when neither
    /// is shown, below the small minimap.
    /// </summary>
    public static class WorldEventTracker
    {
        private const float Width = 340f;
        private const float RowHeight = 22f;

        private static readonly List<Text[]> Rows = new List<Text[]>();
        private static RectTransform _root;
        private static Text _title;
        private static float _next;

        /// <summary>The world event currently shown (its title), or null.</summary>
        public static string Shown;

        /// <summary>Where the tracker ends on screen, so the stacked panels beside the mini-map can
        /// sit under it instead of over it. Screen pixels, -1 when nothing is shown.</summary>
        public static float Bottom { get; private set; } = -1f;

        public static void Tick()
        {
            // No local player means nothing is tracked.
            WorldEventClient.Tracked tracked = Player.m_localPlayer != null ? WorldEventClient.Current : null;
            // Hidden while the HUD is hidden, the inventory is open or the large map is up.
            bool visible = tracked != null && Hud.instance != null && !Hud.IsUserHidden()
                && UiKit.Canvas != null
                && (!InventoryGui.IsVisible())
                && (Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large);
            if (!visible)
            {
                // Clearing Shown and Bottom lets the panels stacked under the board move back up.
                Shown = null;
                Bottom = -1f;
                if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
                return;
            }
            if (_root == null) Build();
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);

            // Position follows other panels every frame; the text refreshes only every Refresh
            // (0.5) seconds.
            Place();
            if (Time.time < _next) return;
            _next = Time.time + Refresh;
            Shown = tracked.Title;
            if (_title.text != tracked.Title) _title.text = tracked.Title;
            while (Rows.Count < tracked.Rows.Length) Rows.Add(MakeRow());
            for (int i = 0; i < Rows.Count; i++)
            {
                bool used = i < tracked.Rows.Length;
                if (Rows[i][0].transform.parent.gameObject.activeSelf != used)
                    Rows[i][0].transform.parent.gameObject.SetActive(used);
                if (!used) continue;
                // Each row is "what|count", split at the first '|' only. Later bars stay in the
                // count, and a row without one gets an empty count.
                string[] cells = tracked.Rows[i].Split(new[] { '|' }, 2);
                string what = cells[0], count = cells.Length > 1 ? cells[1] : "";
                // Assigned only when changed, so an unchanged board doesn't dirty its layout every
                // refresh.
                if (Rows[i][0].text != what) Rows[i][0].text = what;
                if (Rows[i][1].text != count) Rows[i][1].text = count;
            }
        }

        /// <summary>Under the death feed or the world clock when there is one, otherwise under the
        /// small mini-map. Top-right corner, stepping with the scale.</summary>
        private static void Place()
        {
            // Screen pixels with y growing upward. The death feed wins over the clock, each with a
            // 6 px gap.
            float top = DeathFeed.Bottom > 0f ? DeathFeed.Bottom - 6f
                : Clock.Bottom > 0f ? Clock.Bottom - 6f : -1f;
            if (top < 0f && Minimap.instance != null && Minimap.instance.m_smallRoot != null
                && Minimap.instance.m_smallRoot.activeInHierarchy)
            {
                UiFit.Box box = UiFit.Drawn(Minimap.instance.m_smallRoot.transform);
                if (!box.Empty) top = box.Y0 - 10f;
            }
            // Fallback: 20 px below the top edge of the screen.
            if (top < 0f) top = Screen.height - 20f;
            float scale = _root.lossyScale.y;
            // The gap scales with the UI. At scale 1.5 it is 9 px.
            top -= 6f * scale;
            // The root's pivot is its top-right corner, so this places that corner 20 scaled px in
            // from the right edge.
            Vector3 spot = new Vector3(Screen.width - 20f * _root.lossyScale.x, top, 0f);
            // Moves only when off by more than 1 px.
            if ((_root.position - spot).sqrMagnitude > 1f) _root.position = spot;
            // Example: top 800, height 120 and scale 1 give Bottom = 680.
            Bottom = top - _root.rect.height * scale;
        }

        private static void Build()
        {
            // The world event board. Not interactive, so the minimap and the world under it stay clickable.
            _root = UiKit.Rect("ValheimMMO_WorldEventTracker", UiKit.Canvas, new Vector2(1f, 1f),
                new Vector2(-20f, -280f), new Vector2(Width, 60f), new Vector2(1f, 1f));
            RectTransform backdrop = UiKit.Stretch("Backdrop", _root, -6f);
            UiKit.Img(backdrop, KitSprites.Shadow, new Color(0f, 0f, 0f, 0.35f));
            // Kept out of the layout group so the backdrop isn't stacked as a row.
            backdrop.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            VerticalLayoutGroup column = _root.gameObject.AddComponent<VerticalLayoutGroup>();
            column.padding = new RectOffset(16, 16, 12, 12);
            column.spacing = 4f;
            column.childAlignment = TextAnchor.UpperRight;
            column.childControlWidth = true;
            column.childControlHeight = true;
            column.childForceExpandHeight = false;
            // The board's height follows its rows.
            _root.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _root.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;

            _title = UiKit.MakeText(_root, "", TextStyle.Header, Theme.GoldBright, TextAnchor.MiddleRight);
            // The default shadow is swapped for an outline.
            UnityEngine.Object.Destroy(_title.GetComponent<Shadow>());
            _title.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.8f);
            _title.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Old row objects belonged to the previous root, so their references are dropped with
            // it.
            Rows.Clear();
            // Starts hidden; Tick shows it on the same frame.
            _root.gameObject.SetActive(false);
        }

        private static Text[] MakeRow()
        {
            // 308 is the board width less the 16 px padding on each side: 340 - 32.
            RectTransform row = UiKit.Rect("Row", _root, new Vector2(0f, 1f), Vector2.zero, new Vector2(308f, RowHeight));
            // Keeps a row 22 px tall even when its text is empty.
            row.gameObject.AddComponent<LayoutElement>().minHeight = RowHeight;
            Text what = UiKit.Fill(row, "", TextStyle.Hud, Theme.TextDim, TextAnchor.MiddleLeft);
            Text count = UiKit.Fill(row, "", TextStyle.Hud, Theme.Text, TextAnchor.MiddleRight);
            foreach (Text part in new[] { what, count }) { part.font = Theme.Body; part.fontSize = 17; }
            return new[] { what, count };
        }

        /// <summary>How often the board is refreshed, in seconds.</summary>
        private const float Refresh = 0.5f;
    }
}
