/*
 * Adds two ValheimMMO tabs to Valheim's settings menu, hides the HUD canvas while that menu
 * exists, and, while a player is in the world, blocks vanilla key binding and resetting and
 * replaces the vanilla key list with a note. Each added tab is a cloned button and an empty page
 * whose Page component hosts SettingsPanel when the tab opens. ShipHud is a separate overlay for
 * the local ship. Each Tick decides whether it is shown; at most every half second, Fill rebuilds
 * "label|value" strings in Lines, and Tick copies them into reusable text rows.
 */
using HarmonyLib;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace ValheimMMO.UI
{
    // Adds ValheimMMO tabs to Valheim's own settings menu.
    //
    // A tab is one cloned button plus one page. We clone the first tab's button,
    // build an empty page laid out like the first tab's page, and give it a
    // component that hosts the shared settings panel (SettingsPanel) inside it.
    //
    // While a player is in the world, Valheim's own key list is replaced by a note,
    // since key bindings are handled on our Keybinds tab.
    [HarmonyPatch]
    public static class SettingsTabs
    {
        /// <summary>
        /// Shown by HideKeyList in place of Valheim's key list, in the list's own font and colour
        /// when one can be sampled.
        /// </summary>
        public const string KeysNote = "Key bindings are handled by ValheimMMO: use the Keybinds tab.\nKeys you set there apply only while you play ValheimMMO; vanilla Valheim keeps its own.";

        /// <summary>
        /// The order here sets both button order and page role: index 0 becomes the general page
        /// and index 1 gets Page.Keys set.
        /// </summary>
        static readonly string[] Labels = { "ValheimMMO", "Keybinds" };

        [HarmonyPatch(typeof(Settings), "Awake")]
        [HarmonyPrefix]
        static void AddTabs(Settings __instance)
        {
            // Tabs are added only if a local player or the start screen exists.
            if (Player.m_localPlayer == null && FejdStartup.instance == null) return;

            TabHandler handler = null;
            // Searches inactive children too, and takes the first handler with a page implementing
            // ISettingsTab, so a handler without such pages is never chosen.
            foreach (var candidate in __instance.GetComponentsInChildren<TabHandler>(true))
            {
                if (candidate.m_tabs.Exists(t => t.m_page != null && t.m_page.GetComponent<ISettingsTab>() != null))
                {
                    handler = candidate;
                    break;
                }
            }
            // This runs before the guard below, so the HUD is hidden even when no tabs get added.
            // SettingsClosed shows it again.
            HideHud(true);
            if (handler == null || handler.m_tabs.Count == 0 || handler.m_tabs[0].m_button == null || handler.m_tabs[0].m_page == null) return;

            var first = handler.m_tabs[0];
            for (int i = 0; i < Labels.Length; i++)
            {
                // The clone sits under the same parent as the first button.
                var button = Object.Instantiate(first.m_button.gameObject, first.m_button.transform.parent);
                button.name = "MMO_Tab" + Labels[i];
                // Sibling index i puts the new buttons ahead of the vanilla ones: "ValheimMMO" at
                // 0, then "Keybinds" at 1.
                button.transform.SetSiblingIndex(i);

                // Key hints that sit under the first button came along with the clone.
                foreach (var hint in Traverse.Create(__instance).Field<GameObject[]>("m_tabKeyHints").Value ?? new GameObject[0])
                {
                    if (hint == null || !hint.transform.IsChildOf(first.m_button.transform)) continue;
                    // The hint's path is taken relative to the original button, then looked up
                    // again in the clone.
                    var copy = button.transform.Find(PathUnder(hint.transform, first.m_button.transform));
                    // DestroyImmediate removes the copy at once, so the text lookup below cannot
                    // pick up a label inside a hint. Destroy would leave it in place until the end
                    // of the frame.
                    if (copy != null) Object.DestroyImmediate(copy.gameObject);
                }

                var label = button.GetComponentInChildren<TMP_Text>(true);
                if (label != null) label.text = Labels[i];
                // The "Selected" child carries its own label, which would otherwise keep the first
                // tab's name when highlighted.
                var selected = button.transform.Find("Selected");
                var selectedLabel = selected != null ? selected.GetComponentInChildren<TMP_Text>(true) : null;
                if (selectedLabel != null) selectedLabel.text = Labels[i];

                var click = button.GetComponent<Button>();
                // A fresh event drops the listeners that Instantiate copied from the first button.
                click.onClick = new Button.ButtonClickedEvent();

                var page = new GameObject("MMO_Page" + Labels[i], typeof(RectTransform));
                var rect = (RectTransform)page.transform;
                var template = first.m_page;
                // The page copies the first page's parent, anchors, pivot and offsets, so it
                // covers the same area.
                rect.SetParent(template.parent, false);
                rect.anchorMin = template.anchorMin;
                rect.anchorMax = template.anchorMax;
                rect.pivot = template.pivot;
                rect.offsetMin = template.offsetMin;
                rect.offsetMax = template.offsetMax;
                page.SetActive(false);
                // Only the second page (i == 1) is the Keybinds page.
                page.AddComponent<Page>().Keys = i == 1;

                // Inserting at i keeps the tab list in the same order as the button siblings.
                handler.m_tabs.Insert(i, new TabHandler.Tab { m_button = click, m_page = rect, m_onClick = new UnityEngine.Events.UnityEvent() });
            }
        }

        /// <summary>
        /// Builds a slash path from just below root down to t. For root/Bar/Hint this gives
        /// "Bar/Hint", which Transform.Find accepts.
        /// </summary>
        static string PathUnder(Transform t, Transform root)
        {
            string path = t.name;
            for (var parent = t.parent; parent != null && parent != root; parent = parent.parent)
                path = parent.name + "/" + path;
            return path;
        }

        [HarmonyPatch(typeof(Settings), "OnDestroy")]
        [HarmonyPostfix]
        static void SettingsClosed()
        {
            HideHud(false);
        }

        static void HideHud(bool hide)
        {
            // Toggles the whole Canvas that holds UiKit.Canvas, and does nothing if none is found.
            var canvas = UiKit.Canvas != null ? UiKit.Canvas.GetComponentInParent<Canvas>() : null;
            if (canvas != null) canvas.enabled = !hide;
        }

        /// <summary>
        /// Opens settings from in-world play and jumps to the tab whose page has Keys equal to the
        /// argument.
        /// </summary>
        public static void Open(bool keys)
        {
            var menu = Menu.instance;
            if (menu == null || Player.m_localPlayer == null) return;
            if (Settings.instance == null)
            {
                // The pause menu is shown first if needed, then OnSettings is expected to create
                // Settings.instance.
                if (!Menu.IsVisible()) menu.Show();
                menu.OnSettings();
            }
            var tabs = Tabs(Settings.instance);
            int index = tabs == null ? -1 : tabs.m_tabs.FindIndex(t =>
            {
                if (t.m_page != null)
                {
                    var page = t.m_page.GetComponent<Page>();
                    // The object cast compares the reference directly, not through Unity's
                    // overloaded equality.
                    if ((object)page != null) return page.Keys == keys;
                }
                return false;
            });
            // If no matching page is found, the settings open on whatever tab they would normally
            // show.
            if (index >= 0) tabs.SetActiveTab(index, true, true);
        }

        public static TabHandler Tabs(Settings settings)
        {
            if (settings == null) return null;
            // m_tabHandler is read by reflection, through Traverse.
            return Traverse.Create(settings).Field<TabHandler>("m_tabHandler").Value;
        }

        public static void CloseAll()
        {
            // Backs out of settings first, then hides the pause menu if it is still visible.
            Settings.instance?.OnBack();
            if (Menu.IsVisible()) Menu.instance?.Hide();
        }

        // While a key is being captured, ESC and the tab keys belong to the capture.
        [HarmonyPatch(typeof(Settings), "Update")]
        [HarmonyPrefix]
        static bool SettingsEsc()
        {
            // Returning false skips Settings.Update entirely while a key is being captured.
            return !SettingsPanel.Capturing;
        }

        [HarmonyPatch(typeof(TabHandler), "Update")]
        [HarmonyPrefix]
        static bool TabKeys()
        {
            return !SettingsPanel.Capturing;
        }

        [HarmonyPatch(typeof(KeyboardMouseSettings), "Initialize")]
        [HarmonyPostfix]
        static void HideKeyList(KeyboardMouseSettings __instance)
        {
            // At the main menu the vanilla list stays untouched.
            if (Player.m_localPlayer == null) return;
            var keys = Traverse.Create(__instance).Field<List<KeySetting>>("m_keys").Value;
            // The first key row is needed to locate the scroll view and a font sample.
            if (keys == null || keys.Count == 0 || keys[0].m_keyTransform == null) return;

            foreach (var button in __instance.GetComponentsInChildren<Button>(true))
                if (IsReset(button)) button.gameObject.SetActive(false);

            var scroll = keys[0].m_keyTransform.GetComponentInParent<ScrollRect>(true);
            if (scroll == null)
            {
                // Without a scroll view, each key row is hidden and no note is added.
                foreach (var key in keys) key.m_keyTransform.gameObject.SetActive(false);
                return;
            }
            var viewport = scroll.viewport != null ? scroll.viewport : (RectTransform)scroll.transform;
            // Stops a second note from being added if Initialize runs again.
            if (viewport.Find("MMO_KeysNote") != null) return;
            if (scroll.content != null) scroll.content.gameObject.SetActive(false);
            if (scroll.verticalScrollbar != null) scroll.verticalScrollbar.gameObject.SetActive(false);
            scroll.enabled = false;

            var sample = keys[0].m_keyTransform.GetComponentInChildren<TMP_Text>(true);
            var note = new GameObject("MMO_KeysNote", typeof(RectTransform));
            var rect = (RectTransform)note.transform;
            rect.SetParent(viewport, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Fills the viewport with a 20-pixel margin on every side.
            rect.offsetMin = new Vector2(20f, 20f);
            rect.offsetMax = new Vector2(-20f, -20f);
            var text = note.AddComponent<TextMeshProUGUI>();
            if (sample != null)
            {
                text.font = sample.font;
                text.color = sample.color;
            }
            text.fontSize = 24f;
            text.text = KeysNote;
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = true;
        }

        static bool IsReset(Button button)
        {
            // Only persistent (serialized) listeners are checked. Listeners added at runtime are
            // not seen.
            var onClick = button.onClick;
            for (int i = 0; i < onClick.GetPersistentEventCount(); i++)
                if (onClick.GetPersistentMethodName(i) == "ResetBindings") return true;
            return false;
        }

        [HarmonyPatch(typeof(KeyboardMouseSettings), "OpenBindDialog")]
        [HarmonyPrefix]
        static bool NoBind()
        {
            // Returning false skips the vanilla bind dialog in the world. At the main menu it runs
            // as usual.
            return Player.m_localPlayer == null;
        }

        [HarmonyPatch(typeof(KeyboardMouseSettings), "ResetBindings")]
        [HarmonyPrefix]
        static bool NoReset()
        {
            return Player.m_localPlayer == null;
        }

        /// <summary>
        /// A minimal ISettingsTab. Only OnTabOpen does any work.
        /// </summary>
        public class Page : MonoBehaviour, ISettingsTab
        {
            public bool Keys;

            /// <summary>
            /// Add and remove are empty, so handlers are never stored or called.
            /// </summary>
            public event System.Action<string, int> SharedSettingChanged { add { } remove { } }

            public void Initialize() { }

            public void Terminate() { }

            public void OnTabOpen(Button backButton, Button okButton)
            {
                SettingsPanel.Host((RectTransform)transform, Keys);
            }

            public void OnOkAsync(OkActionCompletedHandler done)
            {
                // Reports completion immediately.
                done?.Invoke();
            }

            public void OnBack() { }

            public void OnSharedSettingChanged(string setting, int value) { }
        }
    }

    public static class ShipHud
    {
        /// <summary>
        /// Panel width. MakeRow's 268 is this minus the 16 + 16 horizontal padding.
        /// </summary>
        const float Width = 300f;
        const float RowHeight = 22f;

        static RectTransform _root;
        static Text _title;

        // Rows carry a label and a value, which is the whole of what this needs to say.
        static readonly List<Text[]> Rows = new List<Text[]>();
        public static readonly List<string> Lines = new List<string>();
        /// <summary>
        /// Time.time of the next allowed refresh.
        /// </summary>
        static float _next;

        /// <summary>What was on screen last, taken at refresh time: the ship can be gone by the time anything asks.</summary>
        public static string Shown;

        public static void Tick()
        {
            // Requires a local player and SailingCatalog.On.
            var ship = Player.m_localPlayer != null && Sailing.SailingCatalog.On ? Ship.GetLocalShip() : null;
            bool show = ship != null
                     && Hud.instance != null && !Hud.IsUserHidden()
                     && UiKit.Canvas != null
                     && !InventoryGui.IsVisible()
                     && (Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large);

            if (!show)
            {
                Shown = null;
                if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
                return;
            }
            if (_root == null) Build();
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
            // The panel is activated on every call, but its content refreshes at most every 0.5 s.
            // At Time.time 10.2 the next refresh is at 10.7.
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;

            Fill(ship);
            Shown = Sailing.SailingCatalog.ShipName(ship);
            if (_title.text != Shown) _title.text = Shown;
            while (Rows.Count < Lines.Count) Rows.Add(MakeRow());
            for (int i = 0; i < Rows.Count; i++)
            {
                bool used = i < Lines.Count;
                if (Rows[i][0].transform.parent.gameObject.activeSelf != used) Rows[i][0].transform.parent.gameObject.SetActive(used);
                if (!used) continue;
                // Splits at the first '|' only, so a value may contain '|'. A line with no '|'
                // gets an empty value.
                var parts = Lines[i].Split(new[] { '|' }, 2);
                if (Rows[i][0].text != parts[0]) Rows[i][0].text = parts[0];
                string value = parts.Length > 1 ? parts[1] : "";
                if (Rows[i][1].text != value) Rows[i][1].text = value;
            }
        }

        public static void Fill(Ship ship)
        {
            Lines.Clear();
            var body = Sailing.ShipPatches.Body(ship);
            // Uses horizontal rigidbody speed, ignoring vertical motion, and falls back to the
            // absolute GetSpeed. 1.944 converts m/s to knots: 5 m/s shows as 9.7 kn.
            float speed = body != null ? new Vector3(body.linearVelocity.x, 0f, body.linearVelocity.z).magnitude : Mathf.Abs(ship.GetSpeed());
            Lines.Add($"Speed|{speed:0.0} m/s ({speed * 1.944f:0.0} kn)");

            var wear = ship.GetComponent<WearNTear>();
            if (wear != null)
            {
                float pct = wear.GetHealthPercentage();
                // Colour thresholds: 0.25 is bad, 0.45 warn, 0.8 good.
                string tone = pct < 0.3f ? Theme.HexBad : pct < 0.6f ? Theme.HexWarn : Theme.HexGood;
                Lines.Add($"Hull|{Theme.Tint($"{Mathf.RoundToInt(pct * 100f)}%", tone)} of {Mathf.RoundToInt(wear.m_health)}");
            }
            var container = ship.GetComponentInChildren<Container>();
            var cargo = container != null ? container.GetInventory() : null;
            // Slots are width × height, so an 8 × 4 inventory shows "/ 32 slots".
            if (cargo != null) Lines.Add($"Cargo|{cargo.GetTotalWeight():0} kg, {cargo.NrOfItems()} / {cargo.GetWidth() * cargo.GetHeight()} slots");

            if (EnvMan.instance != null)
            {
                // Folds the wind angle into 0–180. An angle of 200 gives DeltaAngle −160, then
                // 160, which reads "ahead".
                float off = Mathf.Abs(Mathf.DeltaAngle(0f, ship.GetWindAngle()));
                string compass = off < 45f ? "astern" : off < 135f ? "abeam" : "ahead";
                Lines.Add($"Wind|{Mathf.RoundToInt(off)}° {compass}, sail {Mathf.RoundToInt(ship.GetWindAngleFactor() * 100f)}%");
            }
            var state = Sailing.ShipPatches.StateOf(ship);
            // Measure fills state before Captain, Factor and crew counts are read.
            Sailing.ShipPatches.Measure(ship, state);
            if (state.Captain == null)
            {
                Lines.Add("Captain|nobody at the helm");
                // Without a captain, the bonus and crew rows are left out.
                return;
            }
            // A Factor of 1.15 shows as +15%.
            Lines.Add($"Speed bonus|+{Mathf.RoundToInt((state.Factor - 1f) * 100f)}%");
            Lines.Add($"Crew|{state.Standing} aboard, {state.Seated} rowing: +{Mathf.RoundToInt(state.Crew * 100f)}%{(state.Burst ? ", burst!" : "")}");
        }

        static void Build()
        {
            _root = UiKit.Rect("ValheimMMO_ShipHud", UiKit.Canvas, new Vector2(0f, 0.5f), new Vector2(20f, 120f), new Vector2(Width, 60f), new Vector2(0f, 1f));
            var backdrop = UiKit.Stretch("Backdrop", _root, -6f);
            UiKit.Img(backdrop, KitSprites.Shadow, new Color(0f, 0f, 0f, 0.35f), true);
            // The backdrop is excluded from the vertical layout so it is not stacked as a row.
            backdrop.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

            var layout = _root.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(16, 16, 12, 12);
            layout.spacing = 4;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            // Height follows the preferred size of the title and active rows.
            _root.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Not blocking raycasts lets clicks pass through the panel.
            _root.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;

            _title = UiKit.MakeText(_root, "", TextStyle.Header, Theme.GoldBright, TextAnchor.MiddleLeft);
            Object.Destroy(_title.GetComponent<Shadow>());
            _title.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.8f);

            // Build runs only when _root is null, so Text references from any earlier root are
            // dropped here.
            Rows.Clear();
            // Starts hidden. Tick activates it straight after building.
            _root.gameObject.SetActive(false);
        }

        static Text[] MakeRow()
        {
            var row = UiKit.Rect("Row", _root, new Vector2(0f, 1f), Vector2.zero, new Vector2(268f, RowHeight));
            row.gameObject.AddComponent<LayoutElement>().minHeight = RowHeight;
            var label = UiKit.Fill(row, "", TextStyle.Hud, Theme.TextDim, TextAnchor.MiddleLeft);
            var value = UiKit.Fill(row, "", TextStyle.Hud, Theme.Text, TextAnchor.MiddleRight);
            // Overrides the font and size that UiKit.Fill applied for TextStyle.Hud.
            foreach (var t in new[] { label, value }) { t.font = Theme.Body; t.fontSize = 17; }
            return new[] { label, value };
        }
    }
}
