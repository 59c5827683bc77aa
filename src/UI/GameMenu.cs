/*
 * Reskins Valheim's Esc menu with an overlay column of large text entries, while Valheim's Menu
 * still decides when the menu opens and closes. Harmony postfixes on Menu.Show and Menu.Hide call
 * Tick. Tick works out whether the overlay should be visible, builds it on first need and hides or
 * restores the vanilla dialog through a CanvasGroup. While the overlay is visible, Tick also reads
 * keyboard and gamepad navigation and moves each entry's slide animation toward the selection.
 * Mouse hover and clicks reach the same selection and Choose path through an Item component on
 * each row.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Our skin for Valheim's own Esc menu.
    /// Opening it, holding Esc to quit, and all the vanilla behaviour stay
    /// Valheim's. We only overlay a dim pane with big entries down the left and
    /// hide the old button list while ours is up.
    /// </summary>
    [HarmonyPatch]
    public static class GameMenu
    {
        private static ConfigEntry<bool> _on;
        public static ConfigEntry<bool> Cfg => _on;
        /// <summary>
        /// Before Bind runs, _on is null, so the config half counts as on and only UiMode decides.
        /// </summary>
        public static bool Enabled => UiMode.Owns(Feature.GameMenu) && (_on == null || _on.Value);
        public static void Bind(ConfigFile config) => _on = config.Bind("UI", "NewGameMenu", true,
            "Show the ValheimMMO Esc menu (a dim and big text entries on the left) instead of Valheim's button list");

        /// <summary>
        /// One menu row; Slide runs from 0 to 1 and drives both the row's x offset and its text
        /// colour.
        /// </summary>
        public sealed class Entry
        {
            public string Id;
            public string Label;
            public Action Do;
            public Text Text;
            public RectTransform Rt;
            public float Slide;
        }

        /// <summary>
        /// Column width, row height, the extra gap before Log out, and the x shift of a fully
        /// selected row.
        /// </summary>
        private const float ColW = 560f;
        private const float EntryH = 54f;
        private const float GapH = 30f;
        private const float SlideX = 22f;

        private static readonly List<Entry> _entries = new List<Entry>();
        private static RectTransform _root;
        /// <summary>
        /// Index into _entries; Tick resets it to 0 each time the overlay appears.
        /// </summary>
        private static int _sel;
        /// <summary>
        /// Remembers that the stick was already past the threshold, so holding it moves the
        /// selection only once.
        /// </summary>
        private static bool _stickHeld;
        /// <summary>
        /// -1 marks the caption as unwritten, so the first RefreshCaption after a build writes it.
        /// </summary>
        private static int _captionDay = -1;

        /// <summary>
        /// Last hide state applied, so HideVanilla only touches components when the state changes.
        /// </summary>
        private static bool _vanillaHidden;
        private static bool _shown;
        private static CanvasGroup _vanilla;
        private static Text _caption;
        private static Text _goal;
        private static readonly List<UIGroupHandler> _menuGroups = new List<UIGroupHandler>();

        public static bool IsOpen => _shown;
        public static int Selected => _sel;
        public static IList<Entry> Entries => _entries;

        /// <summary>
        /// Returns false without a menu or local player, and true if the menu was already visible.
        /// </summary>
        public static bool Open()
        {
            Menu m = Menu.instance;
            if (m == null || Player.m_localPlayer == null) return false;
            if (!Menu.IsVisible()) m.Show();
            return true;
        }

        public static void Close()
        {
            if (Menu.instance != null && Menu.IsVisible()) Menu.instance.Hide();
        }

        /// <summary>
        /// Clamps rather than wraps: with 11 entries, Select(15) gives 10. Does nothing when no
        /// entries exist.
        /// </summary>
        public static void Select(int i)
        {
            if (_entries.Count == 0) return;
            _sel = Mathf.Clamp(i, 0, _entries.Count - 1);
        }

        /// <summary>
        /// Runs the entry's action through Choose without moving the selection.
        /// </summary>
        public static bool Activate(int i)
        {
            if (i < 0 || i >= _entries.Count) return false;
            Choose(_entries[i]);
            return true;
        }

        /// <summary>
        /// Errors are logged at debug level and swallowed, so they never propagate out of
        /// Menu.Show.
        /// </summary>
        [HarmonyPatch(typeof(Menu), "Show"), HarmonyPostfix]
        private static void MenuShown() { try { Tick(); } catch (Exception e) { Plugin.Log.LogDebug("GameMenu show: " + e.Message); } }

        [HarmonyPatch(typeof(Menu), "Hide"), HarmonyPostfix]
        private static void MenuHidden() { try { Tick(); } catch (Exception e) { Plugin.Log.LogDebug("GameMenu hide: " + e.Message); } }

        public static void Tick()
        {
            Menu m = Menu.instance;
            // The overlay steps aside while Settings exists or while the quit or logout
            // confirmation is active, and the vanilla dialog is then restored.
            bool show = Enabled && m != null && Player.m_localPlayer != null && Menu.IsVisible()
                && Settings.instance == null
                && !m.m_quitDialog.gameObject.activeSelf && !m.m_logoutDialog.gameObject.activeSelf;

            // Build leaves _root null when there is no canvas, so _shown stays false and the
            // vanilla menu remains.
            if (show && _root == null) Build();

            // Only on a change of visibility: each opening starts on the first entry with no
            // slide, a current caption and a current goal line.
            if (_root != null && _root.gameObject.activeSelf != show)
            {
                if (show)
                {
                    _sel = 0;
                    ResetSlides();
                    RefreshCaption();
                    if (_goal != null) _goal.text = Social.DonationGoal.Line ?? "";
                }
                _root.gameObject.SetActive(show);
            }
            _shown = show && _root != null;

            // Called on every Tick; it returns early unless the hide state differs from the one
            // last applied.
            HideVanilla(m, _shown);

            if (!_shown) return;

            ReadInput();

            // At 12 per second of unscaled time, a row slides fully in about 83 ms and keeps
            // animating even when Time.timeScale is 0.
            float step = Time.unscaledDeltaTime * 12f;
            for (int i = 0; i < _entries.Count; i++)
            {
                Entry e = _entries[i];
                // The selected row heads toward 1 and the others toward 0. At Slide 0.5 the row
                // sits 11 units right and its colour is halfway to GoldBright.
                e.Slide = Mathf.MoveTowards(e.Slide, i == _sel ? 1f : 0f, step);
                Vector2 p = e.Rt.anchoredPosition;
                p.x = e.Slide * SlideX;
                e.Rt.anchoredPosition = p;
                e.Text.color = Color.Lerp(Theme.Text, Theme.GoldBright, e.Slide);
            }
        }

        private static void HideVanilla(Menu m, bool hide)
        {
            if (m == null || m.m_menuDialog == null) return;
            if (hide == _vanillaHidden) return;

            // The dialog's own CanvasGroup is reused; one is added only if the dialog has none,
            // and it is cached afterwards.
            if (_vanilla == null)
            {
                _vanilla = m.m_menuDialog.GetComponent<CanvasGroup>();
                if (_vanilla == null) _vanilla = m.m_menuDialog.gameObject.AddComponent<CanvasGroup>();
            }
            // The vanilla buttons keep their layout but become invisible and ignore input; hide
            // false restores all three.
            _vanilla.alpha = hide ? 0f : 1f;
            _vanilla.interactable = !hide;
            _vanilla.blocksRaycasts = !hide;

            foreach (UIGroupHandler g in MenuGroups(m)) g.enabled = !hide;
            _vanillaHidden = hide;
        }

        private static List<UIGroupHandler> MenuGroups(Menu m)
        {
            // Group handlers are destroyed and recreated across window changes;
            // keep only live ones and look up fresh ones when we have none.
            _menuGroups.RemoveAll(g => g == null);
            if (_menuGroups.Count > 0) return _menuGroups;

            Transform w = m.m_menuDialog;
            // Passing true includes inactive objects. A handler counts when it or its default
            // element sits under the menu dialog.
            foreach (UIGroupHandler g in UnityEngine.Object.FindObjectsOfType<UIGroupHandler>(true))
                if (g.transform.IsChildOf(w) || (g.m_defaultElement != null && g.m_defaultElement.transform.IsChildOf(w)))
                    _menuGroups.Add(g);
            return _menuGroups;
        }

        private static void ReadInput()
        {
            int n = _entries.Count;
            if (n == 0) return;

            int move = 0;
            // Down wins if down and up keys are pressed in the same frame.
            if (ZInput.GetKeyDown(KeyCode.DownArrow, false) || ZInput.GetKeyDown(KeyCode.S, false)) move = 1;
            else if (ZInput.GetKeyDown(KeyCode.UpArrow, false) || ZInput.GetKeyDown(KeyCode.W, false)) move = -1;

            float stick = ZInput.IsGamepadActive() ? ZInput.GetJoyLeftStickY() : 0f;
            if (Mathf.Abs(stick) > 0.6f)
            {
                // Negative stick y moves down the list. The stick must drop back within 0.6 before
                // it can move the selection again.
                if (!_stickHeld) move = stick < 0f ? 1 : -1;
                _stickHeld = true;
            }
            else _stickHeld = false;

            if (move != 0)
            {
                // Wraps around: with 10 entries, moving up from 0 gives (0 - 1 + 10) % 10 = 9.
                // Adding n keeps the operand non-negative, because C# % keeps the sign of the left
                // side.
                _sel = (_sel + move + n) % n;
                UiKit.ClickSound();
            }

            // Confirm acts on the selection after any move made in the same frame.
            if (ZInput.GetKeyDown(KeyCode.Return, false) || ZInput.GetKeyDown(KeyCode.KeypadEnter, false)
                || ZInput.GetKeyDown(KeyCode.Space, false)
                || (ZInput.IsGamepadActive() && ZInput.GetButtonDown("JoyButtonA")))
                Choose(_entries[_sel]);
        }

        private static void Choose(Entry e)
        {
            UiKit.ClickSound();
            e.Do?.Invoke();
        }

        /// <summary>
        /// Lays out rows top-down from y = -4, with each step lowering y. Clearing _entries first
        /// keeps Item indices matched to list positions. The root starts inactive until Tick shows
        /// it.
        /// </summary>
        private static void Build()
        {
            Transform canvas = UiKit.Canvas;
            if (canvas == null) return;

            _entries.Clear();
            _captionDay = -1;

            // The dim Image is a raycast target, so pointer events that land on it stop there
            // instead of reaching graphics beneath.
            _root = UiKit.Stretch("GameMenu", canvas, 0f);
            Graphic dim = _root.gameObject.AddComponent<Image>();
            dim.color = new Color(0.010f, 0.010f, 0.015f, 0.66f);
            dim.raycastTarget = true;

            // The column is anchored 6% from the left edge and centred vertically, with its pivot
            // on the left middle.
            RectTransform col = UiKit.Rect("Column", _root, new Vector2(0.06f, 0.5f), Vector2.zero,
                new Vector2(ColW, 720f), new Vector2(0f, 0.5f));
            float y = -4f;

            _caption = UiKit.MakeText(col, "", TextStyle.Small, Theme.GoldDim, TextAnchor.MiddleLeft);
            _caption.fontSize = 18;
            Place(_caption.rectTransform, y, 26f);
            y -= 34f;

            Text title = UiKit.MakeText(col, "Menu", TextStyle.Title, null, TextAnchor.MiddleLeft);
            title.resizeTextForBestFit = false;
            title.fontSize = 54;
            Place(title.rectTransform, y, 84f);
            y -= 90f;

            RectTransform rule = UiKit.Rect("Underline", col, new Vector2(0f, 1f), new Vector2(0f, y),
                new Vector2(150f, 3f), new Vector2(0f, 1f));
            Graphic ruleG = rule.gameObject.AddComponent<Image>();
            ruleG.color = Theme.Gold;
            y -= 34f;

            Add(col, ref y, "continue", "Continue", () => Close());
            Add(col, ref y, "adventurer", "Adventurer", () => { Close(); Pad.AdventurerPanel.Open(); });
            Add(col, ref y, "guide", "Adventure Guide", () => { Close(); AdventureGuidePanel.Open(-1); });
            Add(col, ref y, "calendar", "Calendar", () => { Close(); CalendarPanel.Open(-1, 0, 0); });
            // Photo mode is checked only at build time, so later changes to
            // Photo.PhotoMode.Enabled do not add or remove the row.
            if (Photo.PhotoMode.Enabled)
                Add(col, ref y, "photo", "Photo mode", () => { Close(); Photo.PhotoMode.Toggle(Player.m_localPlayer); });
            // Settings and Donate do not call Close. While Settings.instance exists, Tick treats
            // the overlay as hidden.
            Add(col, ref y, "settings", "Settings", () => SettingsPanel.Open());
            Add(col, ref y, "controller", "Controller buttons", () => { Close(); Pad.PadBindingsPanel.Open(); });
            Add(col, ref y, "report", "Bug, help or feedback", () => { Close(); BugReportWindow.Begin(); });
            Add(col, ref y, "donate", "Donate", () => Social.DonatePage.Open(false));

            _goal = UiKit.MakeText(col, "", TextStyle.Caption, Theme.TextMuted, TextAnchor.MiddleLeft);
            // The goal line sits 8 units above the current y, just under Donate, with a height of
            // 22.
            Place(_goal.rectTransform, y + 8f, SlideX);
            y -= 18f;

            y -= GapH;
            // Log out and Quit go through Menu's own handlers. While Menu's quit or logout dialog
            // is active, Tick keeps the overlay hidden.
            Add(col, ref y, "logout", "Log out", () => Menu.instance?.OnLogout());
            Add(col, ref y, "quit", "Quit game", () => Menu.instance?.OnQuit());

            y -= 18f;
            Place(UiKit.MakeText(col, "The realm saves your progress.", TextStyle.Caption, Theme.TextMuted, TextAnchor.MiddleLeft).rectTransform,
                y, SlideX);
            y -= 28f;
            Place(UiKit.MakeText(col, "Esc · Continue", TextStyle.Caption, Theme.TextMuted, TextAnchor.MiddleLeft).rectTransform,
                y, SlideX);

            _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Anchors and pivot go to the top-left, so y is measured down from the column top. Every
        /// placed element gets the full ColW width.
        /// </summary>
        private static void Place(RectTransform rt, float y, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(0f, y);
            rt.sizeDelta = new Vector2(ColW, h);
        }

        /// <summary>
        /// Each row is 480 wide with a transparent hit Image, and it lowers y by 58 (54 plus a
        /// 4-unit gap). Item.Index is read before the Add, so it equals the entry's list position.
        /// </summary>
        private static void Add(RectTransform col, ref float y, string id, string label, Action act)
        {
            RectTransform row = UiKit.Rect("Entry_" + id, col, new Vector2(0f, 1f), new Vector2(0f, y),
                new Vector2(480f, EntryH), new Vector2(0f, 1f));

            Graphic hit = row.gameObject.AddComponent<Image>();
            hit.color = Color.clear;
            hit.raycastTarget = true;

            Text text = UiKit.MakeText(row, label, TextStyle.Header, Theme.Text, TextAnchor.MiddleLeft);
            text.fontSize = 32;
            Place(text.rectTransform, 0f, EntryH);

            var e = new Entry { Id = id, Label = label, Do = act, Text = text, Rt = row };
            Item click = row.gameObject.AddComponent<Item>();
            click.Index = _entries.Count;

            _entries.Add(e);
            y -= EntryH + 4f;
        }

        private static void ResetSlides()
        {
            for (int i = 0; i < _entries.Count; i++) _entries[i].Slide = 0f;
        }

        private static void RefreshCaption()
        {
            if (_caption == null) return;
            // Falls back to day 0 when EnvMan or ZNet is missing. The text is rewritten only when
            // the day changes.
            int day = EnvMan.instance != null && ZNet.instance != null
                ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;
            if (day == _captionDay) return;
            _captionDay = day;
            _caption.text = "VALHEIMMMO · Day " + day;
        }

        /// <summary>
        /// Hover selects a row only while the mouse is the active input. A click both selects the
        /// row and runs its action.
        /// </summary>
        private sealed class Item : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
        {
            public int Index;
            public void OnPointerEnter(PointerEventData e) { if (ZInput.IsMouseActive()) _sel = Index; }
            public void OnPointerClick(PointerEventData e) { _sel = Index; Choose(_entries[Index]); }
        }
    }
}
