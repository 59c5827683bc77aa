/*
 * Draws a full-width XP bar under the action bar, with a rested-XP overlay and a gold label beside
 * it. At the level cap, the bar instead shows the chosen XpTrack, and clicking it opens
 * XpTrackMenu. Create must run once before Tick, and Tick does nothing while the root is null.
 * Each frame, Tick shows or hides the bar, then takes either the max-level path (MaxLevel) or the
 * progress path. It caches the last shown values so text, colour and overlay are redrawn only when
 * something changes. XpTrackMenu lists XpTrack options under group headers, and picking one calls
 * XpTrack.Choose and closes the menu.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using ValheimMMO.Currency;
using ValheimMMO.Core;
using ValheimMMO.Progression;

namespace ValheimMMO.UI
{
    /// <summary>
    /// XP toward the next level, as a bar under the hotbar - or, at the cap, what the track is doing.
    /// Click it to pick.
    /// </summary>
    public static class XpBar
    {
        private const float Height = 20f;

        /// <summary>
        /// RestedFill is the translucent overlay on the XP still to earn; RestedBar replaces the
        /// normal XP colour while any rested bank exists.
        /// </summary>
        private static readonly Color RestedFill = new Color(0.30f, 0.55f, 1.00f, 0.45f);
        private static readonly Color RestedBar  = new Color(0.25f, 0.45f, 0.95f, 1.00f);

        private static RectTransform _root;
        private static RectTransform _rested;
        private static ProgressBar _bar;
        /// <summary>
        /// The -1 marks "nothing shown yet"; resetting a cache to -1 makes the next Tick's
        /// comparison fail for any value other than -1, which forces a redraw.
        /// </summary>
        private static long _shownBank = -1;
        private static bool _shownCapped;
        private static long _shownXp = -1, _shownGold = -1;
        private static int _shownLevel = -1;
        private static Text _gold;

        /// <summary>
        /// Tick writes this flag, and the tooltip and click handlers read it, so they behave as
        /// at-cap only after a Tick has seen the cap.
        /// </summary>
        private static bool _maxed;
        /// <summary>
        /// Compared by reference: MaxLevel redraws only when XpTrack.Current hands back a different
        /// object.
        /// </summary>
        private static XpTrack.Result _shownTrack;

        public static void Create()
        {
            Transform canvas = UiKit.Canvas;
            if (canvas == null)
            {
                return;
            }

            // Clears the caches so that a rebuilt bar redraws on its first Tick.
            _shownLevel = -1;
            _shownXp = -1;
            _shownGold = -1;
            _shownBank = -1;
            _shownTrack = null;
            float width = WowHud.ActionBar.Width;

            _root = UiKit.Rect("ValheimMMO_XpBar", canvas, new Vector2(0.5f, 0f), new Vector2(0f, 8f),
                new Vector2(width, Height), new Vector2(0.5f, 0f));

            // The bar plus the rested wash over it - so the wash can never scale the bar itself.
            _bar = new ProgressBar(_root, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(width, Height), Theme.Xp);

            // The overlay goes inside the bar's Clip child when there is one, otherwise on the bar
            // root; its horizontal anchors are set later in Tick.
            Transform clip = _bar.Root.Find("Clip");
            _rested = UiKit.Stretch("Rested", clip != null ? clip : _bar.Root, 0f);
            UiKit.Img(_rested, KitSprites.BarFill, RestedFill).raycastTarget = false;
            _rested.gameObject.SetActive(false);

            ItemTooltip.AttachText(_bar.Root.gameObject, () => Player.m_localPlayer == null ? null :
                (_maxed ? "Max level\n" + XpTrack.Current(Player.m_localPlayer).Tip
                        : RestedXp.Describe(Player.m_localPlayer)));

            // At the cap the bar's a view of the track, so it opens the picker.
            var click = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
            click.callback.AddListener(_ => { if (_maxed && Player.m_localPlayer != null) { XpTrackMenu.Show(); } });
            // Adds a listener to the EventTrigger already on the bar root; the click does nothing
            // unless the bar is at the cap.
            _bar.Root.GetComponent<EventTrigger>().triggers.Add(click);
            
			// 10% tick marks
            for (int i = 1; i < 10; i++)
            {
                // The anchors run from 0.1 to 0.9, which gives nine marks.
                UiKit.Img(UiKit.Rect("Tick", _root, new Vector2(i / 10f, 0.5f), Vector2.zero,
                    new Vector2(2f, 14f)), null, new Color(0f, 0f, 0f, 0.5f), false);
            }

            // Anchored to the bar's right edge and pushed 84 units outward, so the label sits
            // beside the bar.
            _gold = UiKit.Label(_root, "", TextStyle.Hud, Theme.GoldBright, TextAnchor.MiddleLeft,
                new Vector2(1f, 0.5f), new Vector2(84f, 0f), new Vector2(150f, 24f));

            _root.gameObject.SetActive(false);
        }

        /// <summary>Every frame. The numbers change when a kill lands and when the player picks.</summary>
        public static void Tick()
        {
            if (_root == null)
            {
                return;
            }

            Player local = Player.m_localPlayer;
            // Hidden when there is no local player, no HUD, or the user has hidden the HUD.
            bool show = local != null && Hud.instance != null && !Hud.IsUserHidden();
            if (_root.gameObject.activeSelf != show)
            {
                _root.gameObject.SetActive(show);
            }
            if (!show)
            {
                return;
            }

            ProgressionData data = ProgressionData.Get(local);
            long need = XpSystem.XpToNext(data.Level);

            // At the cap, the rested and progress logic is skipped entirely.
            _maxed = XpTrack.AtMax(data);
            if (_maxed)
            {
                MaxLevel(local);
                UpdateGold(local);
                return;
            }
            // Clearing the track reference means that reaching the cap again always redraws the
            // track view.
            _shownTrack = null;

            // For example, 300 XP toward a need of 1200 gives 0.25; a need of 0 or less shows a
            // full bar.
            float fill = need > 0 ? Mathf.Clamp01((float)data.Xp / need) : 1f;

            // At the beta's open level cap the bar is full and says why.
            bool capped = data.Level >= OpenZones.LevelCap && !OpenZones.All;
            if (capped)
            {
                fill = 1f;
            }

            // With no next level there is no bank, which keeps the rested overlay and colour off.
            long bank = need > 0 ? RestedXp.Bank(local) : 0;
            // The text and colour are rebuilt only when XP, level, bank or cap state has changed;
            // otherwise only the fill is passed, with null text.
            if (data.Xp != _shownXp || data.Level != _shownLevel || bank != _shownBank || capped != _shownCapped)
            {
                _shownXp = data.Xp;
                _shownLevel = data.Level;
                _shownBank = bank;
                _shownCapped = capped;
                // For example: "Level 12 · 300 / 1,200 XP (25%) · Rested".
                _bar.Set(fill, need > 0
                    ? $"Level {data.Level}  ·  {data.Xp:N0} / {need:N0} XP  ({fill * 100f:0}%){(bank > 0 ? "  ·  Rested" : "")}"
                    : $"Level {data.Level}  ·  max level");
                // The cap message overwrites the progress text that was just set.
                if (capped)
                {
                    _bar.Set(fill, $"Level {data.Level}  ·  the beta's level cap (more with the {OpenZones.Next.Name})");
                }

                _bar.SetColor(bank > 0 ? RestedBar : Theme.Xp);

                if (_rested != null)
                {
                    // The overlay runs from the current fill to fill plus bank/need, for example
                    // from 0.25 to 0.25 + 600/1200 = 0.75, clamped at 1.
                    float restedEnd = need > 0 ? Mathf.Clamp01(fill + (float)bank / need) : fill;
                    _rested.anchorMin = new Vector2(fill, 0f);
                    _rested.anchorMax = new Vector2(restedEnd, 1f);
                    // Shown only when there is a bank and the span has width; at full fill, the
                    // clamp leaves no room for it.
                    _rested.gameObject.SetActive(bank > 0 && restedEnd > fill);
                }
            }
            else
            {
                _bar.Set(fill, null);
            }

            UpdateGold(local);
        }

        /// <summary>At the cap the bar's a window on the track, with no bank in it.</summary>
        private static void MaxLevel(Player player)
        {
            XpTrack.Result track = XpTrack.Current(player);
            if (!ReferenceEquals(track, _shownTrack))
            {
                _shownTrack = track;
                // Resets the progress caches so that leaving the cap redraws the XP view.
                _shownXp = _shownBank = -1;
                _bar.Set(track.Fill, track.Text);
                _bar.SetColor(track.Color);
                if (_rested != null)
                {
                    _rested.gameObject.SetActive(false);
                }
            }
            else
            {
                _bar.Set(track.Fill, null);
            }
        }

        private static void UpdateGold(Player player)
        {
            // The label text is reformatted only when the gold amount changes.
            long gold = Gold.Get(player);
            if (gold != _shownGold)
            {
                _shownGold = gold;
                _gold.text = Economy.Format(gold, true);
            }
        }
    }

    /// <summary>The picker the XP bar opens for a max-level character.</summary>
    public static class XpTrackMenu
    {
        private const float Width = 460f;
        private const float Height = 560f;
        private const float RowH = 34f;

        private static UiWindow _win;

        /// <summary>
        /// True only while a live window exists and is open.
        /// </summary>
        public static bool IsOpen => _win != null && _win.IsOpen;

        public static void Tick()
        {
            // Closes the menu on Esc or when the local player goes away.
            if (IsOpen && (Player.m_localPlayer == null || UiKit.EscPressed()))
            {
                Close();
            }
        }

        public static void Close()
        {
            if (IsOpen)
            {
                _win.Close();
            }
        }

        public static void Show()
        {
            Player player = Player.m_localPlayer;
            if (player == null || UiKit.Canvas == null)
            {
                return;
            }
            // The window is created once and reused while it is still alive.
            if (_win == null || !_win.Alive)
            {
                _win = UiWindow.Create("XpTrackMenu", Width, Height, Close);
            }

            _win.SetTitle("What the bar follows", "At max level");

            RectTransform content = UiKit.ScrollView(_win.NewContent(), out ScrollRect scroll);
            var flow = new Flow(content, 0f, 0f, 0f);

            // A header is emitted whenever the group differs from the previous option's group, so
            // options in the same group appear together only if Options returns them next to each
            // other.
            string group = null;
            foreach (XpTrack.Option option in XpTrack.Options(player))
            {
                if (option.Group != group)
                {
                    group = option.Group;
                    flow.Header(group, null);
                }
                // The id is copied into a local so each row's handler keeps its own option.
                string id = option.Id;
                RectTransform row = flow.Row(RowH, option.Current, () =>
                {
                    // Reads the local player when the row is clicked, not when the menu was built.
                    XpTrack.Choose(Player.m_localPlayer, id);
                    Close();
                }, 4f);
                // The current option gets a "> " prefix and gold text, and the label is limited by
                // OneLine with 3.
                UiKit.OneLine(UiKit.Fill(row, (option.Current ? "> " : "") + option.Label,
                    TextStyle.Body, option.Current ? (Color?)Theme.GoldBright : null,
                    TextAnchor.MiddleLeft), 3);
            }

            // The scroll area height is the flow's final Y plus 8 units of padding.
            UiKit.SetScrollHeight(content, flow.Y + 8f);
            _win.NoFooter();
            _win.Open();
        }
    }
}
