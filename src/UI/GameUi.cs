/*
 * Builds the mod's windows and widgets on Valheim's own UI, borrowing its font, background sprite
 * and button prefabs so panels match the vanilla look. The templates are fetched lazily from
 * InventoryGui into static fields, and the factories fall back to plain generated graphics when a
 * template is missing. Widgets size themselves through LayoutElement so they stack inside Row,
 * Column and window content groups. A Window is created hidden; Open fills it through OnBuild,
 * Tick polls Signature to rebuild on change, and Close raises OnClose. A Harmony postfix forwards
 * InventoryGui.Hide to CharacterDialog.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ValheimMMO.Quests;

namespace ValheimMMO.UI;

internal static class GameUi
    {
        // Appearance: Valheim's palette.
        public static readonly Color Gold = new Color(1f, 0.72f, 0.30f);
        public static readonly Color Muted = new Color(0.75f, 0.70f, 0.60f);
        public static readonly Color Bonus = new Color(1f, 0.62f, 0.20f);
        public static readonly Color TextC = new Color(0.98f, 0.95f, 0.88f);
        public static readonly Color Good = new Color(0.62f, 0.90f, 0.62f);
        public static readonly Color Bad = new Color(0.90f, 0.40f, 0.35f);
        public static readonly Color Purple = new Color(0.79f, 0.65f, 1f);

        /// <summary>
        /// Templates cached by EnsureSources. Any of them may stay null, and the factories then use
        /// their built-in fallback.
        /// </summary>
        private static TMP_Text _fontSource;
        private static Image _bkgSource;
        private static Button _btnTemplate;
        private static Button _upTemplate;
        private static Button _downTemplate;

        /// <summary>
        /// Returns six hex digits with no leading '#', which is why the rich-text tags here add the
        /// '#' themselves.
        /// </summary>
        public static string H(Color c) => ColorUtility.ToHtmlStringRGB(c);

        /// <summary>
        /// Refills each cached template only when it is null or its Unity object was destroyed, so
        /// a recreated InventoryGui is picked up again. With no InventoryGui it leaves the cache
        /// untouched.
        /// </summary>
        private static void EnsureSources()
        {
            var gui = InventoryGui.instance;
            if (gui == null)
            {
                return;
            }

            if (_fontSource == null || !_fontSource)
            {
                // Prefers the dialog topic text as the font source. Otherwise it takes the first
                // TMP text found under InventoryGui, inactive ones included.
                _fontSource = gui.m_textsDialog != null && gui.m_textsDialog.m_textAreaTopic != null
                                  ? gui.m_textsDialog.m_textAreaTopic
                                  : gui.GetComponentInChildren<TMP_Text>(true);
            }

            if (_bkgSource == null || !_bkgSource)
            {
                // Null when the player panel or its Bkg child is missing; ApplyBackground then
                // falls back to flat brown.
                _bkgSource = gui.m_player != null ? gui.m_player.Find("Bkg")?.GetComponent<Image>() : null;
            }

            if (_btnTemplate == null || !_btnTemplate)
            {
                _btnTemplate = gui.m_tabCraft; // the vanilla TABS (text replaced to form the buttons)
            }

            if (_upTemplate == null || !_upTemplate)
            {
                _upTemplate = gui.m_qualityLevelUp;
            }

            if (_downTemplate == null || !_downTemplate)
            {
                _downTemplate = gui.m_qualityLevelDown;
            }
        }

        // The window root: the vanilla UI (RectTransform gives us explicit size/anchors); otherwise, the HUD.
        public static Transform Root()
        {
            if (InventoryGui.instance != null && InventoryGui.instance.transform is RectTransform)
            {
                return InventoryGui.instance.transform;
            }

            if (Hud.instance != null && Hud.instance.m_rootObject != null)
            {
                return Hud.instance.m_rootObject.transform;
            }

            // Null when neither UI exists yet; the Window constructor then builds nothing.
            return null;
        }

        /// <summary>
        /// Copies sprite, material, slicing type and tint from the vanilla background and scales
        /// only the alpha: a source alpha of 0.9 with alpha 0.5 gives 0.45.
        /// </summary>
        public static void ApplyBackground(Image img, float alpha = 1f)
        {
            EnsureSources();
            img.raycastTarget = true; // modal
            if (_bkgSource != null)
            {
                img.sprite = _bkgSource.sprite;
                img.material = _bkgSource.material;
                img.type = _bkgSource.type;
                img.pixelsPerUnitMultiplier = _bkgSource.pixelsPerUnitMultiplier;
                Color c = _bkgSource.color;
                c.a *= alpha;
                img.color = c;
            }
            else
            {
                img.color = new Color(0.16f, 0.11f, 0.07f, 0.96f * alpha); // Valheim brown
            }
        }

        public static void Stretch(RectTransform r)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = Vector2.zero;
            r.offsetMax = Vector2.zero;
        }

        public static Image Image(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Uses Valheim's font when it is available. A width above zero pins the text to that
        /// width; otherwise the text takes a flexible share of its row. A height above zero sets
        /// only the preferred height.
        /// </summary>
        public static TMP_Text Text(Transform parent, string text, float size, Color color,
                                    TextAlignmentOptions align = TextAlignmentOptions.Left, float width = 0, float height = 0)
        {
            EnsureSources();
            var go = new GameObject("Text", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            if (_fontSource != null)
            {
                t.font = _fontSource.font;
                t.fontSharedMaterial = _fontSource.fontSharedMaterial;
            }
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.text = text ?? "";
            t.richText = true;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            var le = go.AddComponent<LayoutElement>();
            if (width > 0)
            {
                le.preferredWidth = width;
                le.minWidth = width;
                le.flexibleWidth = 0;
            }
            else
            {
                le.flexibleWidth = 1;
            }

            if (height > 0)
            {
                le.preferredHeight = height;
            }

            return t;
        }

        /// <summary>
        /// Clones the given template, or the craft tab when none is passed, and relabels it. Size
        /// goes on both the RectTransform and a LayoutElement, so the button keeps its size inside
        /// or outside a layout group.
        /// </summary>
        public static Button Btn(Transform parent, string label, UnityAction onClick, float w, float h, Button template = null)
        {
            EnsureSources();
            template = template ?? _btnTemplate;
            GameObject btnGo;
            Button btn;
            if (template != null)
            {
                // Clone the real Valheim button (it carries the vanilla animation).
                btnGo = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
                foreach (TMP_Text t in btnGo.GetComponentsInChildren<TMP_Text>(true))
                {
                    t.text = label;
                    t.textWrappingMode = TextWrappingModes.NoWrap;
                    t.overflowMode = TextOverflowModes.Overflow;
                    // Caps the font at 16; a template font that is already smaller is kept.
                    t.fontSize = Mathf.Min(t.fontSize, 16f);
                }

                // A clone can bring along the tab's tooltip ("craft"): it is cleared.
                UITooltip tip = btnGo.GetComponent<UITooltip>();
                if (tip != null)
                {
                    tip.m_text = "";
                    tip.m_topic = "";
                }
            }
            else
            {
                // Without any template, builds a plain brown button whose label fills it.
                btnGo = new GameObject("Btn", typeof(RectTransform), typeof(Image), typeof(Button));
                btnGo.transform.SetParent(parent, false);
                btnGo.GetComponent<Image>().color = new Color(0.30f, 0.22f, 0.14f, 1f);
                Stretch(Text(btnGo.transform, label, 14f, TextC, TextAlignmentOptions.Center).rectTransform);
            }

            btnGo.name = "Btn_" + label;
            btnGo.SetActive(true);
            btn = btnGo.GetComponent<Button>();
            // A fresh event drops any listeners the clone copied from the template, so a click
            // runs only onClick.
            btn.onClick = new Button.ButtonClickedEvent();
            if (onClick != null)
            {
                btn.onClick.AddListener(onClick);
            }

            btn.interactable = true;
            btnGo.GetComponent<RectTransform>().sizeDelta = new Vector2(w, h);
            // Reuses a LayoutElement the template already carries rather than adding a second one.
            LayoutElement le = btnGo.GetComponent<LayoutElement>() ?? btnGo.AddComponent<LayoutElement>();
            le.preferredWidth = w;
            le.minWidth = w;
            le.preferredHeight = h;
            le.minHeight = h;
            le.flexibleWidth = 0;
            return btn;
        }

        /// <summary>
        /// Uses the quality-up arrow when found. If it is missing, Btn falls back to the craft tab
        /// or to a plain button.
        /// </summary>
        public static Button UpBtn(Transform parent, UnityAction onClick, float w = 38f, float h = 28f)
        {
            EnsureSources();
            return Btn(parent, "+", onClick, w, h, _upTemplate);
        }

        public static Button DownBtn(Transform parent, UnityAction onClick, float w = 38f, float h = 28f)
        {
            EnsureSources();
            return Btn(parent, "-", onClick, w, h, _downTemplate);
        }

        // The vanilla tab look: whitens the active, dims the inactive (active text turns gold).
        public static void TabLook(Button b, bool active)
        {
            Image img = b.GetComponent<Image>() ?? b.GetComponentInChildren<Image>();
            if (img != null)
            {
                img.color = active ? Color.white : new Color(0.7f, 0.7f, 0.7f, 0.85f);
            }

            foreach (TMP_Text t in b.GetComponentsInChildren<TMP_Text>())
            {
                t.color = active ? Gold : TextC;
            }
        }

        /// <summary>
        /// Children keep their preferred widths instead of being stretched. The row itself spans
        /// the full width at a fixed height h.
        /// </summary>
        public static RectTransform Row(Transform parent, float h, float spacing = 8f, TextAnchor align = TextAnchor.MiddleLeft)
        {
            var go = new GameObject("Row", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            var hlg = go.GetComponent<HorizontalLayoutGroup>();
            hlg.childAlignment = align;
            hlg.childControlWidth = true;
            hlg.childControlHeight = true;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;
            hlg.spacing = spacing;
            LayoutElement le = go.GetComponent<LayoutElement>();
            le.preferredHeight = h;
            le.minHeight = h;
            le.flexibleWidth = 1;
            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Stacks children top-down, stretching each one to the column width while keeping its
        /// preferred height.
        /// </summary>
        public static RectTransform Column(Transform parent, float spacing = 4f)
        {
            var go = new GameObject("Col", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            VerticalLayoutGroup vlg = go.GetComponent<VerticalLayoutGroup>();
            vlg.childAlignment = TextAnchor.UpperLeft;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.spacing = spacing;
            go.GetComponent<LayoutElement>().flexibleWidth = 1;
            return go.GetComponent<RectTransform>();
        }

        public static void Space(Transform parent, float h)
        {
            var go = new GameObject("Space", typeof(RectTransform), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            LayoutElement le = go.GetComponent<LayoutElement>();
            le.preferredHeight = h;
            le.minHeight = h;
        }

        /// <summary>
        /// A flexible filler that takes the leftover row width, pushing the items after it toward
        /// the right edge.
        /// </summary>
        public static void Flex(Transform parent)
        {
            var go = new GameObject("Flex", typeof(RectTransform), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            go.GetComponent<LayoutElement>().flexibleWidth = 1;
        }

        public static void Separator(Transform parent)
        {
            Image line = Image(parent, "Sep");
            line.color = new Color(1f, 0.85f, 0.55f, 0.35f);
            LayoutElement le = line.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = 2f;
            le.minHeight = 2f;
            le.flexibleWidth = 1f;
        }

        /// <summary>
        /// Draws a dark track and a fill anchored from the left edge to pct of the width, inset by
        /// 2 units. Because pct is clamped, 0.4 fills 40% and 1.3 fills the whole bar.
        /// </summary>
        public static void Bar(Transform parent, float pct, string label, Color fill, float h = 22f)
        {
            Image bg = Image(parent, "Bar");
            bg.color = new Color(0f, 0f, 0f, 0.55f);
            LayoutElement le = bg.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = h;
            le.minHeight = h;
            le.flexibleWidth = 1f;
            Image f = Image(bg.transform, "Fill");
            f.color = fill;
            RectTransform fr = f.rectTransform;
            fr.anchorMin = new Vector2(0f, 0f);
            fr.anchorMax = new Vector2(Mathf.Clamp01(pct), 1f);
            fr.offsetMin = new Vector2(2f, 2f);
            fr.offsetMax = new Vector2(-2f, -2f);
            if (!string.IsNullOrEmpty(label))
            {
                // Label size follows bar height with a floor of 10: the default height of 22 gives
                // 13, and a height of 15 gives 10.
                TMP_Text t = Text(bg.transform, label, Mathf.Max(10f, h - 9f), Color.white, TextAlignmentOptions.Center);
                Stretch(t.rectTransform);
                // Removed so the label is placed only by its stretch anchors.
                UnityEngine.Object.Destroy(t.GetComponent<LayoutElement>());
            }
        }

        public static Image Icon(Transform parent, Sprite sprite, float size)
        {
            Image img = Image(parent, "Icon");
            img.sprite = sprite;
            img.preserveAspect = true;
            // With no sprite the image is hidden, but its GameObject and LayoutElement keep the
            // slot in the layout.
            img.enabled = sprite != null;
            LayoutElement le = img.gameObject.AddComponent<LayoutElement>();
            le.preferredWidth = size;
            le.minWidth = size;
            le.preferredHeight = size;
            le.minHeight = size;
            le.flexibleWidth = 0;
            return img;
        }

        public static Sprite IconOf(ItemDrop.ItemData item)
        {
            try
            {
                // A null item gives null, and any exception from GetIcon also yields null.
                return item?.GetIcon();
            }
            catch
            {
                return null;
            }
        }

        public static Sprite IconOf(ItemDrop.ItemData.SharedData sh)
        {
            // Takes the first icon variant, or null when there are none.
            return sh != null && sh.m_icons != null && sh.m_icons.Length > 0 ? sh.m_icons[0] : null;
        }

        public static string ItemName(ItemDrop.ItemData item)
        {
            string name = Localization.instance.Localize(item.m_shared.m_name);
            // Quality shows only for items whose max quality is above 1, and the count only for
            // stacks above 1. A stack of 3 appends x3.
            string quality = item.m_shared.m_maxQuality > 1
                                 ? $" <size=11><color=#{H(Muted)}>q{item.m_quality}</color></size>"
                                 : "";
            string stack = item.m_stack > 1 ? $" <color=#{H(Muted)}>x{item.m_stack}</color>" : "";
            return name + quality + stack;
        }

        /// <summary>
        /// A panel with a title, a close button and a content column whose children are rebuilt
        /// from OnBuild. Signature returns a string describing the shown state, and any change to
        /// that string triggers a rebuild.
        /// </summary>
        public sealed class Window
        {
            public GameObject Root;
            public RectTransform Content;
            public ScrollRect Scroll;
            public TMP_Text Title;
            public Action<Transform> OnBuild;
            public Func<string> Signature;
            public Action OnClose;

            /// <summary>
            /// _lastSig is the signature taken at the last build; _t counts seconds since the last
            /// signature check.
            /// </summary>
            private string _lastSig;
            private float _t;

            public bool IsOpen => Root != null && Root.activeSelf;

            /// <summary>
            /// The anchor is also the pivot, so anchoredPos offsets the window from that point of
            /// its parent; anchor (0.5, 0.5) with a zero position centres it.
            /// </summary>
            public Window(string name, string title, float w, float h, Vector2 anchor, Vector2 anchoredPos, bool scroll = true)
            {
                Transform host = GameUi.Root();
                if (host == null)
                {
                    // Without a host, Root stays null, and Open, Close, Build and Tick then do
                    // nothing.
                    return;
                }

                Root = new GameObject(name, typeof(RectTransform));
                Root.transform.SetParent(host, false);
                Plugin.Log.LogInfo($"[UI] janela {name} criada sob '{host.name}' ({(host is RectTransform ? "RectTransform" : "Transform")}).");
                RectTransform box = Root.GetComponent<RectTransform>();
                box.anchorMax = box.anchorMin = anchor;
                box.pivot = anchor;
                box.sizeDelta = new Vector2(w, h);
                box.anchoredPosition = anchoredPos;

                // Background: the Valheim "Bkg" (paper-like image).
                Image bkg = Image(Root.transform, "Bkg");
                Stretch(bkg.rectTransform);
                ApplyBackground(bkg, 1f);

                // Title.
                Title = Text(Root.transform, title, 24f, Gold, TextAlignmentOptions.Center);
                RectTransform tr = Title.rectTransform;
                tr.anchorMin = new Vector2(0f, 1f);
                tr.anchorMax = new Vector2(1f, 1f);
                tr.pivot = new Vector2(0.5f, 1f);
                tr.anchoredPosition = new Vector2(0f, -16f);
                // Spans the window width minus 60, so the centred title leaves room for the close
                // button.
                tr.sizeDelta = new Vector2(-60f, 32f);
                UnityEngine.Object.Destroy(Title.GetComponent<LayoutElement>());

                // Close button (X) in the corner.
                var close = (Component)Btn(Root.transform, "X", () => Close(), 34f, 30f);
                RectTransform cr = close.GetComponent<RectTransform>();
                cr.anchorMax = cr.anchorMin = new Vector2(1f, 1f);
                cr.pivot = new Vector2(1f, 1f);
                cr.anchoredPosition = new Vector2(-14f, -12f);
                // The button is placed purely by anchors, so the LayoutElement that Btn added is
                // removed.
                UnityEngine.Object.Destroy(close.GetComponent<LayoutElement>());

                // Scrollable content area.
                var scrollGo =
                    new GameObject("Scroll", typeof(RectTransform), typeof(Image),
                                   typeof(RectMask2D)); // RectMask2D: clip without stencil (it does not block the tabs)
                scrollGo.transform.SetParent(Root.transform, false);
                RectTransform sr = scrollGo.GetComponent<RectTransform>();
                sr.anchorMin = new Vector2(0f, 0f);
                sr.anchorMax = new Vector2(1f, 1f);
                sr.pivot = new Vector2(0.5f, 1f);
                // Insets are 26 on each side, 24 at the bottom and 56 at the top, clearing the
                // title and the close button.
                sr.offsetMin = new Vector2(26f, 24f);
                sr.offsetMax = new Vector2(-26f, -56f);
                scrollGo.GetComponent<Image>().color = new Color(0, 0, 0, 0.001f); // invisible (ScrollRect needs an image)
                // With scroll false the area still clips its content but cannot be scrolled.
                if (scroll)
                {
                    Scroll = scrollGo.AddComponent<ScrollRect>();
                    Scroll.horizontal = false;
                    Scroll.vertical = true;
                    Scroll.movementType = ScrollRect.MovementType.Clamped;
                    Scroll.scrollSensitivity = 40f;
                }

                var contentGo = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup),
                                                typeof(ContentSizeFitter));
                contentGo.transform.SetParent(scrollGo.transform, false);
                Content = contentGo.GetComponent<RectTransform>();
                Content.anchorMin = new Vector2(0f, 1f);
                Content.anchorMax = new Vector2(1f, 1f);
                Content.pivot = new Vector2(0.5f, 1f);
                Content.offsetMin = Vector2.zero;
                Content.offsetMax = Vector2.zero;
                VerticalLayoutGroup vlg = contentGo.GetComponent<VerticalLayoutGroup>();
                vlg.childAlignment = TextAnchor.UpperLeft;
                vlg.childControlHeight = true;
                vlg.childControlWidth = true;
                vlg.childForceExpandHeight = false;
                vlg.childForceExpandWidth = true;
                vlg.spacing = 4f;
                vlg.padding = new RectOffset(4, 4, 4, 12);
                // Content grows downward to its preferred height, which is what the ScrollRect
                // scrolls once it exceeds the viewport.
                contentGo.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                if (Scroll != null)
                {
                    Scroll.content = Content;
                    Scroll.viewport = sr;
                }

                Root.SetActive(false);
            }

            public void Open()
            {
                if (Root == null)
                {
                    return;
                }

                Root.SetActive(true);
                // Moving it to the end of the sibling list draws it above the host's other
                // children.
                Root.transform.SetAsLastSibling();
                // Clearing the signature and passing false rebuilds from scratch and scrolls to
                // the top.
                _lastSig = null;
                Build(false);
            }

            public void Close()
            {
                if (Root == null || !Root.activeSelf)
                {
                    return;
                }

                Root.SetActive(false);
                // Raised only when the window was actually open, so a second Close, such as Escape
                // after X, fires it once.
                OnClose?.Invoke();
            }

            public void Build(bool keepScroll = true)
            {
                if (Root == null || Content == null || OnBuild == null)
                {
                    return;
                }

                // Keeps the scroll position (1 is the top) across refreshes; a non-keeping build
                // starts at the top.
                float pos = keepScroll && Scroll != null ? Scroll.verticalNormalizedPosition : 1f;
                for (int i = Content.childCount - 1; i >= 0; i--)
                {
                    // DestroyImmediate removes the old rows at once. The deferred Destroy would
                    // leave them counted by the layout rebuild below.
                    UnityEngine.Object.DestroyImmediate(Content.GetChild(i).gameObject);
                }

                try
                {
                    OnBuild(Content);
                }
                catch (Exception e)
                {
                    // Without this, an exception (e.g., a missing vanilla element) would break the window silently.
                    Text(Content, $"<color=#{H(Bad)}>Erro ao montar a janela: {e.Message}</color>", 12f, TextC,
                         TextAlignmentOptions.Left);
                    Plugin.Log.LogWarning($"[UI] {Root.name}: {e}");
                }

                // Recorded even when OnBuild threw, so a failed build is not retried until the
                // signature changes.
                _lastSig = Signature?.Invoke();
                // Forces the layout now so the content height is correct before the scroll
                // position is restored.
                LayoutRebuilder.ForceRebuildLayoutImmediate(Content);
                if (Scroll != null)
                {
                    Scroll.verticalNormalizedPosition = keepScroll ? pos : 1f;
                }
            }

            /// <summary>
            /// dt is elapsed seconds. Escape closes an open window; otherwise the signature is
            /// compared at most every half second, and a change rebuilds with the scroll kept.
            /// </summary>
            public void Tick(float dt)
            {
                if (!IsOpen)
                {
                    return;
                }

                if (ZInput.GetKeyDown(KeyCode.Escape, true))
                {
                    Close();
                    return;
                }

                _t += dt;
                if (_t < 0.5f)
                {
                    return;
                }

                _t = 0f;
                // Without a Signature the window never rebuilds on its own; its contents change
                // only through Open or Build.
                if (Signature != null && Signature() != _lastSig)
                {
                    Build(true);
                }
            }
        }
    }

[HarmonyPatch(typeof(InventoryGui), "Hide")]
internal static class InventoryGui_Hide_CharacterDialogPatch
{
    /// <summary>
    /// Notifies CharacterDialog after the game's own Hide has closed the inventory.
    /// </summary>
    private static void Postfix()
    {
        CharacterDialog.OnInventoryHidden();
    }
}
