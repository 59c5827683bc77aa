using System;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Server;
using ValheimMMO.Social;

namespace ValheimMMO.UI
{
    /// <summary>
    /// "WHILE YOU WERE AWAY" — the login catch-up card. After a long break the server sends a short summary
    /// of what happened while you were gone (mail waiting, items sold or expired, rest, guild news, updates)
    /// and this shows it in one small screen.
    ///
    /// Two things decide whether it shows at all:
    ///   — AwayServer.Enabled, the realm's switch;
    ///   — this client's own AwayCard config toggle.
    ///
    /// Nothing is built until the local player and the HUD canvas are there, and then only once. An empty
    /// summary shows nothing, and a summary that cannot be read is dropped silently.
    /// </summary>
    public static class AwayCard
    {
        public const float Width = 440f;
        public const float RowHeight = 40f;
        public const float HeaderHeight = 52f;
        public const float Pad = 18f;
        public const float TopOffset = 160f;
        const string SiteUrl = "https://valheim-realm.example/patch-notes/";

        /// How long it lingers before it fades on its own, and how gently.
        public const float Hold = 20f;
        public const float FadeIn = 0.4f;
        public const float FadeOut = 0.6f;

        static ConfigEntry<bool> _on;
        public static ConfigEntry<bool> Cfg { get { return _on; } }
        /// <summary>
        /// Before Bind runs, the card counts as switched on.
        /// </summary>
        public static bool On { get { return _on == null || _on.Value; } }

        public static void Bind(ConfigFile config)
        {
            _on = config.Bind("Hud", "AwayCard", true,
                "Show the 'While you were away' card at login after a long break (only when the realm has it switched on)");
        }

        static ZRoutedRpc _registeredOn;
        static AwaySummary _pending;
        static RectTransform _root;
        static CanvasGroup  _group;
        static float _shownAt;
        static bool _leaving;
        static int _shown;   // cards shown this game run

        /// True while the card is up.
        public static bool Showing
        {
            // A card that has faded out stays in the hierarchy as inactive, so Showing reads
            // false.
            get { return _root != null && _root.gameObject.activeSelf; }
        }

        public static object State()
        {
            return new { on = On, serverOn = AwayServer.Enabled, showing = Showing,
                         pending = _pending != null, shown = _shown, json = _lastJson };
        }
        static string _lastJson = "";

        /// Self-test: feed it a summary as JSON, exactly the payload the server sends.
        public static void TestShow(string json) { Receive(json, true); }

        /// Dismiss it now.
        public static void Dismiss()
        {
            // Dropping the pending summary also stops a queued card from appearing later.
            _pending = null;
            if (Showing) _leaving = true;
        }

        static void RPC_Away(long sender, string json) { Receive(json, false); }

        static void Receive(string json, bool force)
        {
            // TestShow passes force, which skips both the client switch and the realm switch.
            if (!force && (!On || !AwayServer.Enabled)) return;
            try
            {
                var card = JsonConvert.DeserializeObject<AwaySummary>(json ?? "");
                if (card == null || card.Rows == null || card.Rows.Count == 0) return;   // nothing to say
                // At most seven rows are kept; the height is then 52 + 7 * 40 + 18 = 350.
                if (card.Rows.Count > 7) card.Rows.RemoveRange(7, card.Rows.Count - 7);
                // Only a summary that was accepted is recorded for State.
                _lastJson = json ?? "";
                _pending = card;
            }
            catch (Exception) { /* whatever arrived, this card simply will not appear */ }
        }

        /// Per-frame tick. Builds the card the first frame the world is actually there (player in world +
        /// HUD canvas up), runs its fade-in → hold → fade-out, then hides it.
        public static void Tick()
        {
            if (ZRoutedRpc.instance == null) { _registeredOn = null; return; }
            // A new ZRoutedRpc instance needs the handler registered again; the null check above
            // clears the record so the next instance gets it.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>("ValheimMMO_Away", RPC_Away);
            }

            if (UiKit.Canvas == null) return;

            if (Showing)
            {
                float t = Time.unscaledTime - _shownAt;
                // The card starts leaving once the hold time has passed, Esc is pressed, or the
                // local player is gone. Once set, leaving is only cleared when the fade-out
                // finishes.
                if (!_leaving && (t >= Hold || UiKit.EscPressed() || Player.m_localPlayer == null)) _leaving = true;
                // The fade-out subtracts from the current alpha, so a dismiss halfway through the
                // fade-in fades from that point. From full alpha it takes 0.6 s, and the fade-in
                // takes 0.4 s.
                _group.alpha = _leaving ? Mathf.Clamp01(_group.alpha - Time.unscaledDeltaTime / FadeOut)
                                        : Mathf.Clamp01(t / FadeIn);
                // The card is only deactivated, not destroyed; the next Build destroys it.
                if (_leaving && _group.alpha <= 0f) { _root.gameObject.SetActive(false); _leaving = false; }
                return;
            }

            // A summary that arrives before the player is in the world waits here until the player
            // exists.
            if (_pending == null || Player.m_localPlayer == null) return;
            // The summary stays pending while the HUD is hidden, so the card appears once the HUD
            // is back.
            if (Hud.instance != null && Hud.IsUserHidden()) return;   // they hid the HUD: live quietly
            Build(_pending);
            _pending = null;
        }

        // --- the icon + colour a row gets, by the kind of thing it reports ---

        static Sprite IconOf(string kind)
        {
            switch (kind)
            {
                case "mail":    return KitSprites.Diamond;     // a letter to open
                case "sold":    return KitSprites.Star;        // earned
                case "expired": return KitSprites.Cross;       // lost
                case "rested":  return KitSprites.Circle;      // cured / filled
                case "guild":   return KitSprites.Shield;      // belonging
                case "update":  return KitSprites.Chevron;     // what changed
                default:        return KitSprites.Star;
            }
        }

        static Color ColourOf(string kind)
        {
            switch (kind)
            {
                case "mail":    return Theme.Info;
                case "sold":    return Theme.GoldBright;
                case "expired": return Theme.Warn;
                case "rested":  return Theme.Xp;
                case "guild":   return Theme.Gold;
                case "update":  return Theme.Good;
                default:        return Theme.GoldBright;
            }
        }

        // --- building it ---

        static void Build(AwaySummary card)
        {
            // Only one card object exists; a new summary replaces the old one.
            if (_root != null) UiKit.Kill(_root.gameObject);

            float h = HeaderHeight + card.Rows.Count * RowHeight + Pad;
            _root = UiKit.Rect("ValheimMMO_AwayCard", UiKit.Canvas, new Vector2(0.5f, 1f),
                new Vector2(0f, -TopOffset), new Vector2(Width, h), new Vector2(0.5f, 1f));
            UiKit.Plate(_root);
            _group = _root.gameObject.AddComponent<CanvasGroup>();
            // The card starts invisible; Tick raises alpha during the fade-in.
            _group.alpha = 0f;

            // A whole-card button behind everything, so a single click anywhere dismisses it. It sits at the
            // back (first sibling) and the widgets above it keep their own hover tips.
            var hit = UiKit.Img(UiKit.Stretch("Click", _root), KitSprites.Square, new Color(0, 0, 0, 0));
            hit.raycastTarget = true;
            var clickable = hit.gameObject.AddComponent<Button>();
            clickable.transition = Selectable.Transition.None;
            clickable.onClick.AddListener(Dismiss);

            UiKit.Label(_root, "WHILE YOU WERE AWAY", TextStyle.Header, Theme.GoldBright, TextAnchor.MiddleCenter,
                new Vector2(0.5f, 1f), new Vector2(0f, -30f), new Vector2(Width - 36f, 30f)).raycastTarget = false;
            UiKit.Divider(_root, new Vector2(0.5f, 1f), new Vector2(0f, -HeaderHeight + 4f), Width - 36f);

            bool streamer = StreamerMode.On;
            for (int i = 0; i < card.Rows.Count; i++)
            {
                var row = card.Rows[i];
                // This is the row centre, measured down from the top: row 0 sits at -(52 + 20) =
                // -72.
                float y = -(HeaderHeight + i * RowHeight + RowHeight * 0.5f);
                var line = UiKit.Rect("Row" + i, _root, new Vector2(0.5f, 1f), new Vector2(0f, y),
                    new Vector2(Width - 36f, RowHeight), new Vector2(0.5f, 0.5f));

                var slot = UiKit.Slot(line, 28f);
                slot.Root.anchorMin = slot.Root.anchorMax = new Vector2(0f, 0.5f);
                slot.Root.pivot = new Vector2(0f, 0.5f);
                slot.Root.anchoredPosition = Vector2.zero;
                slot.Icon.sprite = IconOf(row.Kind);
                slot.Icon.color = ColourOf(row.Kind);
                slot.Icon.enabled = true;   // a glyph to read, not a hollow square

                bool hasPatchNotes = row.Action == "patchnotes";
                // In streamer mode, Private replaces the text when it is given, and the tip is
                // then blanked too.
                string text = streamer && row.Private != null ? row.Private : row.Text;
                // The label width is 440 - 36 - 42 = 362, or 244 when a 108-wide patch-notes
                // button needs room on the right.
                float right = (Width - 36f - 42f) - (hasPatchNotes ? 118f : 0f);

                var lab = UiKit.Label(line, text, TextStyle.Body, Theme.Text, TextAnchor.MiddleLeft,
                    new Vector2(0f, 0.5f), new Vector2(42f, 0f), new Vector2(right, RowHeight));
                lab.rectTransform.pivot = new Vector2(0f, 0.5f);
                UiKit.OneLine(lab);

                if (!string.IsNullOrEmpty(row.Tip))
                {
                    var hover = UiKit.Img(UiKit.Stretch("Hit", line), KitSprites.Square, new Color(0, 0, 0, 0));
                    hover.raycastTarget = true;
                    hover.gameObject.AddComponent<Button>().onClick.AddListener(Dismiss);
                    // The row's hit area sits behind its icon and label, and a click on it
                    // dismisses the card like the background does.
                    hover.transform.SetAsFirstSibling();
                    HoverTip.Add(line, streamer && row.Private != null ? "" : row.Tip);
                }

                if (hasPatchNotes)
                {
                    // Each row's delegate captures its own version. A null Arg opens the bare
                    // patch-notes address.
                    string version = row.Arg ?? "";
                    var b = UiKit.Button(line, "Patch notes", ButtonKind.Secondary, new Vector2(1f, 0.5f),
                        new Vector2(0f, 0f), 108f, delegate
                        {
                            Application.OpenURL(SiteUrl + Uri.EscapeDataString(version));
                            Dismiss();
                        });
                    ((RectTransform)b.transform).pivot = new Vector2(1f, 0.5f);   // right edge, vertically centred on the row
                }
            }

            // Glyph labels and slot art must not eat the click that would have closed the card.
            foreach (var g in _root.GetComponentsInChildren<Graphic>())
                if (g.GetComponent<Button>() == null && g.GetComponentInParent<Button>() == null) g.raycastTarget = false;

            // Unscaled time keeps the hold and fades independent of the game's time scale.
            _shownAt = Time.unscaledTime;
            _leaving = false;
            _shown++;
            _root.gameObject.SetActive(true);
        }
    }
}
