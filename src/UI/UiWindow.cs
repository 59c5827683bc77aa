using System;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO;
using ValheimMMO.UI;
using ValheimMMO.UI.Pad;

namespace ValheimMMO.UI
{
    /// <summary>
    /// A reusable panel shell: title, subtitle, divider, close button,
    /// optional tabs area, content area, footer area with its own gold rule.
    ///
    /// Show/Hide keeps it alive, so references stay valid.
    /// </summary>
    public sealed class UiWindow
    {
        public readonly RectTransform Root;

        private readonly Action _onClose;
        private readonly WindowAnimator _anim;
        private readonly RectTransform _contentArea, _footerArea, _tabArea;
        private readonly Text _title, _subtitle;
        private readonly RectTransform _divider;
        private readonly RectTransform _headerShade;
        private readonly GameObject _backdrop;
        private RectTransform _content, _footer;
        private bool _open, _hasTabs, _hasFooter;
        // When cleared, opening the window doesn't block game input.
        public bool BlocksInput = true;
        public bool DocksBesideBags;
        private bool _blocking;
        private float _requestedScale = 1f;

        public bool IsOpen => _open && Root != null;
        public bool Alive => Root != null;
        /// <summary>Docks beside the bags and the inventory is currently visible.</summary>
        public bool Docked => DocksBesideBags && InventoryGui.IsVisible();
        public float Width { get; private set; }
        public float Height { get; private set; }
        public string Name { get; private set; }

        public static UiWindow Create(string name, float width, float height, Action onClose = null,
                                      bool closeButton = true, bool modal = false, Transform parent = null,
                                      Vector2? anchor = null, Vector2? pos = null, Vector2? pivot = null)
        {
            return new UiWindow(name, width, height, onClose, closeButton, modal,
                parent ?? UiKit.Canvas,
                anchor ?? new Vector2(0.5f, 0.5f),
                pos ?? Vector2.zero,
                pivot);
        }

        private UiWindow(string name, float width, float height, Action onClose,
                         bool closeButton, bool modal, Transform parent,
                         Vector2 anchor, Vector2 pos, Vector2? pivot)
        {
            Width = width;
            Height = height;
            Name = name;
            _onClose = onClose;

            // Backdrop is a SIBLING of the root, never a child -- children of the root
            // inherit the root's scale-in/out.
            if (modal)
            {
                var backdrop = UiKit.Stretch(name + "_Backdrop", parent, 0f);
                UiKit.Img(backdrop, null, Theme.Backdrop, true).raycastTarget = true;
                _backdrop = backdrop.gameObject;
                _backdrop.SetActive(false);
            }

            Root = UiKit.Rect("ValheimMMO_" + name, parent,
                anchor,
                pos,
                new Vector2(width, height), pivot);

            UiKit.Decorate(Root, true, true, 110f);

            // Header
            var header = UiKit.Stretch("Header", Root, 0f);
            _title = UiKit.Label(header, "", TextStyle.Title, color: null, align: TextAnchor.MiddleCenter,
                anchor: new Vector2(0.5f, 1f), pos: new Vector2(0f, -38f),
                size: new Vector2(width - 140f, 44f));
            _subtitle = UiKit.Label(header, "", TextStyle.Small, Theme.TextDim,
                TextAnchor.MiddleCenter, new Vector2(0.5f, 1f), new Vector2(0f, -66f),
                new Vector2(width - 120f, 24f));
            _subtitle.horizontalOverflow = HorizontalWrapMode.Wrap;
            _subtitle.gameObject.SetActive(false);
            _divider = UiKit.Divider(header, new Vector2(0.5f, 1f),
                new Vector2(0f, -62f), Mathf.Min(width * 0.6f, 440f));

            // Keep the handle to the header shade so Relayout can resize it.
            _headerShade = (RectTransform)Root.Find("HeaderShade");

            // Tab strip sits right under the header
            _tabArea = UiKit.Stretch("TabArea", Root, 24f, 0f, 24f, 0f);

            // Content area fills the middle
            _contentArea = UiKit.Stretch("ContentArea", Root, 24f, 0f, 24f, 0f);

            // Footer area (for NewFooter use) along the bottom edge.
            _footerArea = UiKit.Rect("FooterArea", Root, new Vector2(0.5f, 0f),
                Vector2.zero, Vector2.zero, new Vector2(0.5f, 0f));
            _footerArea.anchorMin = new Vector2(0f, 0f);
            _footerArea.anchorMax = new Vector2(1f, 0f);
            _footerArea.offsetMin = new Vector2(24f, 0f);
            // The 72-unit footer strip matches ContentBottom when a footer is present.
            _footerArea.offsetMax = new Vector2(-24f, 72f);
            _footerArea.gameObject.SetActive(false);

            if (closeButton && onClose != null)
                UiKit.CloseButton(Root, onClose);

            _anim = Root.gameObject.AddComponent<WindowAnimator>();
            // Re-fits the window whenever UiScaler's layout changes -- see FitWatcher below.
            Root.gameObject.AddComponent<FitWatcher>().Window = this;
            // The window stays hidden until Open. Relayout runs last so that every area it
            // positions already exists.
            Root.gameObject.SetActive(false);
            Relayout();
        }

        /// <summary>Sets the backdrop colour of a modal window.</summary>
        public void SetBackdrop(Color color)
        {
            // Windows created without modal have no backdrop, and this does nothing for them.
            var img = _backdrop != null ? _backdrop.GetComponent<Image>() : null;
            if (img != null) img.color = color;
        }

        /// <summary>Calls Fit() whenever UiScaler.LayoutVersion changes, so the
        /// window follows rescales while it is active.</summary>
        private sealed class FitWatcher : MonoBehaviour
        {
            public UiWindow Window;
            /// <summary>
            /// -1 makes the first LateUpdate always fit. LateUpdate only runs while the root is
            /// active, and Open calls Fit itself.
            /// </summary>
            private int _seen = -1;
            private void LateUpdate()
            {
                if (_seen == UiScaler.LayoutVersion || Window == null) return;
                _seen = UiScaler.LayoutVersion;
                Window.Fit();
            }
        }

        // --------------------------------------------------------------------
        // Chrome
        // --------------------------------------------------------------------

        public void SetTitle(string title, string subtitle = null)
        {
            _title.text = Theme.Caps(title ?? "");
            bool hasSub = !string.IsNullOrEmpty(subtitle);
            // A hidden subtitle keeps its old text, and only its visibility changes.
            if (hasSub) _subtitle.text = subtitle;
            if (_subtitle.gameObject.activeSelf != hasSub)
                _subtitle.gameObject.SetActive(hasSub);
            Relayout();
        }

        /// Replaces the tab strip. null/empty removes it.
        public void SetTabs(string[] labels, int active = 0, Action<int> onSelect = null)
        {
            // Destroy is deferred to the end of the frame, so destroying children while iterating
            // them is allowed. The old tabs stay present, beside the new bar, until that frame
            // ends.
            foreach (Transform t in _tabArea)
                UnityEngine.Object.Destroy(t.gameObject);
            _hasTabs = labels != null && labels.Length > 0;
            if (_hasTabs) UiKit.TabBar(_tabArea, 0f, labels, active, onSelect);
            Relayout();
        }

        /// <summary>The current content area, or null if none was created.</summary>
        public RectTransform CurrentContent => _content;

        /// Destroys the previous content and returns a fresh stretched area.
        public RectTransform NewContent()
        {
            // Any references held to the old content stop being valid after this frame.
            if (_content != null) UnityEngine.Object.Destroy(_content.gameObject);
            _content = UiKit.Stretch("Content", _contentArea, 0f);
            return _content;
        }

        /// Footer has its own faint gold rule on its top edge. Returns the footer RectTransform.
        public RectTransform NewFooter()
        {
            if (_footer != null) UnityEngine.Object.Destroy(_footer.gameObject);
            _hasFooter = true;
            _footerArea.gameObject.SetActive(true);
            _footer = UiKit.Stretch("Footer", _footerArea, 0f);
            UiKit.Rule(_footer, 0f, 0f, 0f, Theme.GoldDim);
            // A fresh footer starts packing from both edges again and has no text width.
            _footerRight = 0f;
            _footerLeft = 0f;
            _footerTextW = 0f;
            Relayout();
            return _footer;
        }

        /// <summary>Removes the footer and gives its reserved strip back to
        /// the content area.</summary>
        public void NoFooter()
        {
            if (_footer != null) UnityEngine.Object.Destroy(_footer.gameObject);
            _footer = null;
            _hasFooter = false;
            _footerArea.gameObject.SetActive(false);
            Relayout();
        }

        /// <summary>Adds a button to the right side of the footer, packed inward.</summary>
        public Button FooterButton(string label, ButtonKind kind, Action onClick,
                                   bool enabled = true, float width = 0f)
        {
            if (_footer == null) NewFooter();
            var b = UiKit.Button(_footer, label, kind, onClick, enabled, width: width);
            var rt = (RectTransform)b.transform;
            float w = rt.sizeDelta.x;
            // The pivot is on the right edge, so each new button sits left of the previous ones.
            // The first button is at x=0 and the second at -(w1+12).
            UiKit.Place(rt, new Vector2(1f, 0.5f), new Vector2(-_footerRight, -2f), rt.sizeDelta,
                new Vector2(1f, 0.5f));
            _footerRight += w + 12f;
            return b;
        }

        /// <summary>As FooterButton, but packed from the LEFT edge.</summary>
        public Button FooterButtonLeft(string label, ButtonKind kind, Action onClick,
                                       bool enabled = true, float width = 0f)
        {
            if (_footer == null) NewFooter();
            var b = UiKit.Button(_footer, label, kind, onClick, enabled, width: width);
            var rt = (RectTransform)b.transform;
            UiKit.Place(rt, new Vector2(0f, 0.5f), new Vector2(_footerLeft, -2f), rt.sizeDelta,
                new Vector2(0f, 0.5f));
            _footerLeft += rt.sizeDelta.x + 12f;
            return b;
        }

        // Widens the window so the footer's buttons and text fit, never below baseWidth.
        public void FitFooter(float baseWidth)
        {
            // The 48 is the two 24-unit side insets and the 12 is a spare gap. Example: one left
            // button (100+12), two right buttons (120+12 each) and 200-wide text give
            // 112+264+48+12+212 = 648.
            float footerW = _footerLeft + _footerRight + 48f + 12f
                          + (_footerTextW > 0f ? _footerTextW + 12f : 0f);
            float need = Mathf.Max(baseWidth, Mathf.Ceil(footerW));
            if (Mathf.Abs(need - Width) > 0.5f) Resize(need, Height);
        }

        /// <summary>Free text on the left side of the footer, between the
        /// left- and right-packed buttons. Its width is recorded for FitFooter.</summary>
        public Text FooterText(string text, Color? color = null)
        {
            if (_footer == null) NewFooter();
            // The insets are captured from the button counters at call time. Text added after the
            // buttons sits between them, but buttons added later do not shrink it.
            var rt = UiKit.Stretch("FooterText", _footer, _footerLeft, 0f, _footerRight, 0f);
            rt.anchoredPosition += new Vector2(0f, -2f);
            var t = UiKit.Fill(rt, text, TextStyle.Small, color ?? Theme.Text, TextAnchor.MiddleLeft);
            // Measure the unwrapped single-line width, then let it wrap.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            _footerTextW = Mathf.Ceil(t.preferredWidth) + 2f;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            return t;
        }

        public void Resize(float width, float height)
        {
            Width = width;
            Height = height;
            Root.sizeDelta = new Vector2(width, height);
            Relayout();
            Fit();
        }

        /// <summary>Move the window (e.g. a docking panel following its anchor).</summary>
        public Vector2 Position
        {
            get => Root.anchoredPosition;
            // The write is skipped when the value is unchanged, so a per-frame follower doesn't
            // touch the transform needlessly.
            set { if (Root.anchoredPosition != value) Root.anchoredPosition = value; }
        }

        public float Scale
        {
            get => _requestedScale;
            // Requested scale and screen fit are combined in Fit, which writes the result to the
            // animator's BaseScale.
            set { _requestedScale = value; Fit(); }
        }

        private const float ScreenMargin = 8f;

        // Called on Open AND on resize: shrinks the window so it stays inside its parent.
        public void Fit()
        {
            var canvas = Root.parent as RectTransform;
            if (canvas == null) return;
            var parentSize = canvas.rect.size;
            // Example: a 1920×1080 parent and an 800×1200 window at Scale 1 give min(1, 1904/800,
            // 1064/1200) ≈ 0.887. The 8-unit margin applies on each side. Fit never enlarges past
            // the requested scale, and the 0.3 floor means a tiny parent leaves the window
            // overflowing rather than vanishing.
            float fit = Mathf.Min(1f,
                (parentSize.x - ScreenMargin * 2f) / (Width * _requestedScale),
                (parentSize.y - ScreenMargin * 2f) / (Height * _requestedScale));
            _anim.BaseScale = _requestedScale * Mathf.Max(0.3f, fit);
        }

        private void Relayout()
        {
            // Divider sits right under the header, lower if there's a subtitle
            bool hasSub = _subtitle.gameObject.activeSelf;
            _divider.anchoredPosition = new Vector2(0f, hasSub ? -86f : -62f);

            // Header shade depth tracks the header height.
            if (_headerShade != null)
                _headerShade.offsetMin = new Vector2(_headerShade.offsetMin.x,
                    -(HeaderHeight + 30f) - 5f);

            // Tabs sit just under the header, independent of the divider
            float tabTop = HeaderHeight + 2f;
            _tabArea.offsetMax = new Vector2(-24f, -tabTop);
            // offsetMin.y counts up from the bottom edge, so it depends on Height and must be
            // recomputed after every Resize. Example: with no subtitle the strip spans Height-124
            // to Height-74, which is 50 units (38 bar plus 12 gap).
            _tabArea.offsetMin = new Vector2(24f, Height - tabTop - 38f - 12f);
            _tabArea.gameObject.SetActive(_hasTabs);

            // Content area shrinks to make room for header + tabs + footer
            _contentArea.offsetMax = new Vector2(-24f, -ContentTop);
            _contentArea.offsetMin = new Vector2(24f, ContentBottom);
        }

        private float HeaderHeight => _subtitle.gameObject.activeSelf ? 96f : 72f;
        /// <summary>
        /// These values must match the header and tab geometry set in Relayout. Example: Height
        /// 600, no subtitle, with tabs and a footer gives ContentHeight = 600 - 128 - 72 = 400.
        /// </summary>
        private float ContentTop => HeaderHeight + (_hasTabs ? 56f : 4f);
        private float ContentBottom => _hasFooter ? 72f : 24f;
        public float ContentWidth => Width - 48f;
        public RectTransform Footer => _footer;
        public float ContentHeight => Height - ContentTop - ContentBottom;
        private float _footerRight, _footerLeft, _footerTextW;

        // --------------------------------------------------------------------
        // Open / close
        // --------------------------------------------------------------------

        public void Open()
        {
            if (_backdrop != null)
            {
                _backdrop.SetActive(true);
                // The backdrop is raised before the root so that the root ends up drawn above it.
                _backdrop.transform.SetAsLastSibling();
            }
            Root.SetAsLastSibling();
            // The scale is fitted before the show animation starts, so it animates toward the
            // right size.
            Fit();
            _anim.Show(true);
            // Push only on the first Open, so repeated calls don't stack duplicate entries.
            if (!_open) MmoWindowStack.Push(this, _onClose);
            _open = true;
            // Block only once, however often Open() is called.
            if (BlocksInput && !_blocking)
            {
                _blocking = true;
                Jotunn.Managers.GUIManager.BlockInput(true);
            }
        }

        public void Close(bool animate = true)
        {
            // A second Close does nothing. A destroyed root still releases its stack entry and block.
            if (!_open) return;
            _open = false;
            MmoWindowStack.Remove(this);
            // The tooltip is hidden on close so it doesn't stay on screen over a closed window.
            ItemTooltip.Hide();
            if (_anim != null) _anim.Hide(animate);
            if (_backdrop != null) _backdrop.SetActive(false);
            // Input is released only if this window took the block, which keeps a non-blocking
            // window from unblocking others.
            if (_blocking)
            {
                _blocking = false;
                Jotunn.Managers.GUIManager.BlockInput(false);
            }
        }

        /// <summary>Brings the window (and its backdrop) to the top of the
        /// draw order without re-running the open flow.</summary>
        public void Raise()
        {
            if (_backdrop != null)
                _backdrop.transform.SetAsLastSibling();
            Root.SetAsLastSibling();
        }
    }
}
