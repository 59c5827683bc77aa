using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Quests;
using ValheimMMO.Social;
using ValheimMMO.UI;
using ValheimMMO.WowHud;

namespace ValheimMMO.Playtest
{
    /// <summary>The guided playtest's on-screen panel: a title, a body and a footer at the
    /// right edge of the screen, shown while a guided run is active.</summary>
    public static class PlaytestPanel
    {
        private const float Width = 380f;

        private static RectTransform _root;
        private static Text _title;
        private static Text _body;
        private static Text _footer;
        private static float _next;

        /// <summary>Screen y of the panel's bottom edge, or -1 while it is hidden.</summary>
        public static float Bottom { get; private set; } = -1f;

        /// <summary>Built once. Hidden until the first tick decides.</summary>
        public static void Create()
        {
            Transform canvas = UiKit.Canvas;
            if (canvas == null) return;
            // Anchored and pivoted at the top-right corner. Place moves it every tick.
            _root = UiKit.Rect("ValheimMMO_PlaytestPanel", canvas, new Vector2(1f, 1f), new Vector2(-20f, -300f), new Vector2(Width, 60f), new Vector2(1f, 1f));

            RectTransform backdrop = UiKit.Stretch("Backdrop", _root, -6f);
            UiKit.Img(backdrop, KitSprites.Shadow, new Color(0f, 0f, 0f, 0.4f), true);
            // Kept out of the layout so the backdrop is not stacked as a row.
            backdrop.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

            VerticalLayoutGroup vlg = _root.gameObject.AddComponent<VerticalLayoutGroup>();
            vlg.padding = new RectOffset(16, 16, 10, 10);
            vlg.spacing = 3f;
            vlg.childAlignment = TextAnchor.UpperRight;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandHeight = false;
            // The height grows and shrinks to fit the text.
            _root.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Clicks pass through the panel to the game.
            _root.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;

            _title = UiKit.MakeText(_root, "", TextStyle.Header, Theme.GoldBright, TextAnchor.MiddleRight);
            // MakeText adds a drop Shadow; one component per GameObject.
            Object.Destroy(_title.GetComponent<Shadow>());
            _title.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.8f);

            _body = UiKit.MakeText(_root, "", TextStyle.Hud, Color.white, TextAnchor.UpperRight);
            _body.font = Theme.Body;
            _body.fontSize = 17;
            _body.horizontalOverflow = HorizontalWrapMode.Wrap;

            _footer = UiKit.MakeText(_root, "", TextStyle.Hud, Theme.TextDim, TextAnchor.MiddleRight);
            _footer.font = Theme.Body;
            _footer.fontSize = 16;

            // Stays hidden until the first Tick decides whether to show it.
            _root.gameObject.SetActive(false);
            _next = 0f;
        }

        /// <summary>Called once per frame.</summary>
        public static void Tick()
        {
            if (_root == null) return;

            // Hidden with the HUD, behind the inventory and under the large map.
            bool shown = GuidedPlaytest.IsActive && Hud.instance != null
                && !Hud.IsUserHidden() && !InventoryGui.IsVisible()
                && !(Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large);
            if (!shown)
            {
                // Bottom is -1 whenever the panel is not drawn.
                Bottom = -1f;
                if (_root.gameObject.activeSelf) _root.gameObject.SetActive(false);
                return;
            }
            if (!_root.gameObject.activeSelf)
            {
                _root.gameObject.SetActive(true);
                // Forces a text refresh on the first visible frame instead of showing stale text.
                _next = 0f;
            }
            // Runs every frame, even when the text is not due for a refresh.
            Place();

            // The text refreshes twice a second, and only where it changed.
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            // When there is no content, the last text stays on screen.
            if (!GuidedPlaytest.PanelContent(out string title, out string body, out string footer)) return;
            if (_title.text != title) _title.text = title;
            if (_body.text != body) _body.text = body;
            if (_footer.text != footer) _footer.text = footer;
        }

        /// <summary>Anchor under the event tracker, else the death feed, else the clock, else
        /// the minimap, else the top of the screen. Re-asserted each tick, since those panels
        /// come and go.</summary>
        private static void Place()
        {
            // A Bottom of 0 or less means that panel is not drawn. The gaps are in screen pixels.
            float top = WorldEventTracker.Bottom > 0 ? WorldEventTracker.Bottom - 8f
                : DeathFeed.Bottom > 0 ? DeathFeed.Bottom - 6f
                : Clock.Bottom > 0 ? Clock.Bottom - 6f : -1f;
            if (top < 0 && Minimap.instance != null && Minimap.instance.m_smallRoot != null && Minimap.instance.m_smallRoot.activeInHierarchy)
            {
                UiFit.Box drawn = UiFit.Drawn(Minimap.instance.m_smallRoot.transform);
                // Y0 is the bottom edge of the drawn minimap.
                if (!drawn.Empty) top = drawn.Y0 - 10f;
            }
            if (top < 0) top = Screen.height - 20f;
            float scale = _root.lossyScale.y;
            // The 6 px gap and the 20 px right margin scale with the canvas.
            top -= 6f * scale;
            Vector3 target = new Vector3(Screen.width - 20f * _root.lossyScale.x, top, 0f);
            // The panel only moves when it is more than 1 px off, so it is not rewritten every
            // frame.
            if ((_root.position - target).sqrMagnitude > 1f) _root.position = target;
            // Height is in canvas units, so it is scaled to pixels, e.g. a 60 unit height at scale
            // 1.5 puts Bottom 90 px below top.
            Bottom = top - _root.rect.height * scale;
        }
    }
}
