/*
 * Draws and times two onboarding windows from static state that Tick advances once a frame: a
 * tracker panel for the current step and a fading card for a lesson topic. The tracker is built
 * lazily the first time it should show. It redraws at most four times a second, and only when a
 * signature string of its text changes. The card is built once and reused; each ShowCard refills
 * its rows and restarts a fade-in, hold and fade-out on unscaled time. Ending a card normally runs
 * the request's Closed callback, and dragging the tracker's title bar moves it and stores the
 * position through FirstSteps.SavePos.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimMMO.Onboarding;
using ValheimMMO.UI.Pad;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Two windows run side by side: a small draggable First steps tracker that
    /// stays up while the tour is active, and a card for the bigger lessons that
    /// fades itself away, because a lesson is read once while the tracker is a list
    /// you come back to. Recording and checking live in Onboarding.FirstSteps; this
    /// is only how the two are drawn.
    /// </summary>
    public static class GuidanceHud
    {
        /// <summary>
        /// Only the width is fixed; Refresh sets the height from the laid-out rows.
        /// </summary>
        private const float TrackerW = 400f;
        private const float CardW = 480f;
        private const float Pad = 16f;
        /// <summary>
        /// Distance from the canvas top to the card's top edge, since the card is anchored and
        /// pivoted at top centre.
        /// </summary>
        private const float CardTop = 430f;
        /// <summary>
        /// Seconds a card stays up before it starts leaving by itself. FadeIn and FadeOut are also
        /// seconds, all counted in unscaled time.
        /// </summary>
        private const float Hold = 40f;
        private const float FadeIn = 0.4f;
        private const float FadeOut = 0.6f;

        private static RectTransform _root;
        private static RectTransform _content;
        private static RectTransform _buttons;
        private static Text _title, _head, _lines;
        private static Button _collapse, _details, _skip, _gotIt;
        /// <summary>
        /// Signature of what the tracker last drew; clearing it makes the next Refresh redraw even
        /// if nothing changed.
        /// </summary>
        private static string _shown = "";
        /// <summary>
        /// Time of the next allowed Refresh; setting it to zero makes the very next tick refresh.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Throttles the FirstSteps.Active check to once every 0.2 seconds, with the result kept in
        /// _wanted.
        /// </summary>
        private static float _nextWant;
        /// <summary>
        /// True once the saved position has been applied to the current tracker object.
        /// </summary>
        private static bool _placed;
        private static bool _wanted;

        private static RectTransform _card;
        private static RectTransform _cardContent;
        private static CanvasGroup _cardGroup;
        private static CardRequest _cardReq;
        private static float _cardShownAt;
        /// <summary>
        /// Set while the card fades out; the fade starts from whatever alpha the card has at that
        /// moment.
        /// </summary>
        private static bool _leaving;

        public static bool TrackerShown
        {
            get { return _root != null && _root.gameObject.activeSelf; }
        }

        public static bool CardShowing
        {
            get { return _card != null && _card.gameObject.activeSelf; }
        }

        public static string CardTopic
        {
            get { return CardShowing && _cardReq != null ? _cardReq.Topic : null; }
        }

        /// <summary>
        /// Must be called every frame: nothing fades, closes or refreshes on its own.
        /// </summary>
        public static void Tick()
        {
            TickCard();
            TickTracker();
        }

        // ---- The tracker ------------------------------------------------

        private static void CreateTracker()
        {
            var canvas = UiKit.Canvas;
            // With no canvas, _root stays null and TickTracker tries to build it again on a later
            // tick.
            if (canvas == null) return;
            // Top-left anchor and pivot, 20 units in and 380 down. The 120 height is replaced by
            // Refresh.
            _root = UiKit.Rect("ValheimMMO_FirstSteps", canvas,
                new Vector2(0f, 1f), new Vector2(20f, -380f),
                new Vector2(TrackerW, 120f), new Vector2(0f, 1f));
            UiKit.Plate(_root, 0.96f);

            _content = UiKit.Stretch("Content", _root);
            var rows = _content.gameObject.AddComponent<VerticalLayoutGroup>();
            rows.padding = new RectOffset((int)Pad, (int)Pad, 8, 12);
            rows.spacing = 4f;
            rows.childAlignment = TextAnchor.UpperLeft;
            rows.childControlWidth = true;
            rows.childControlHeight = true;
            rows.childForceExpandWidth = true;
            rows.childForceExpandHeight = false;

            // The title bar doubles as the drag handle. Right to left: the close
            // button stays at the panel's edge, where a close button always is.
            var bar = UiKit.Rect("Bar", _content, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(100f, 30f), null);
            bar.gameObject.AddComponent<LayoutElement>().preferredHeight = 30f;
            // An invisible image that takes raycasts, so the bar receives the pointer drags
            // DragBar handles.
            UiKit.Img(bar, KitSprites.Square, new Color(0f, 0f, 0f, 0f)).raycastTarget = true;
            bar.gameObject.AddComponent<DragBar>();
            // The right 78 units are left free for the two 34-wide buttons placed at -40 and -2
            // from the right edge.
            _title = UiKit.Fill(bar, "", TextStyle.SmallBold, Theme.GoldBright,
                TextAnchor.MiddleLeft, 0f, 0f, 78f, 0f);
            _title.horizontalOverflow = HorizontalWrapMode.Overflow;
            _collapse = UiKit.Button(bar, "-", ButtonKind.Secondary,
                new Vector2(1f, 0.5f), new Vector2(-40f, 0f), 34f,
                () => ToggleCollapsed());
            var hide = UiKit.Button(bar, "x", ButtonKind.Danger,
                new Vector2(1f, 0.5f), new Vector2(-2f, 0f), 34f,
                () => FirstSteps.Dismiss());
            ((RectTransform)_collapse.transform).pivot = ((RectTransform)hide.transform).pivot = new Vector2(1f, 0.5f);
            HoverTip.Add(bar, "First steps. Drag to move. The minus folds it to its title; the x hides the tour for this character (/tour on brings it back).");

            _head = Line(TextStyle.BodyBold, Theme.Text);
            _lines = Line(TextStyle.Small, Theme.TextDim);
            _buttons = UiKit.Rect("Buttons", _content, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(100f, 36f), null);
            _buttons.gameObject.AddComponent<LayoutElement>().preferredHeight = 38f;
            // Row slots sit at x 0, 96 and 192; Refresh moves Skip between 96 and 192.
            _details = Btn("Details", 0f, 90f, ShowDetails, "The card for this step: what to do and how it works.");
            _gotIt = Btn("Got it", 96f, 90f, () => GotIt(), "You have read this one: on to the next step.");
            _skip = Btn("Skip", 192f, 80f, FirstSteps.SkipCurrent, "Skip this step. It stays skipped and the tour goes on.");
            // Starts hidden. TickTracker turns it on when its active state differs from whether it
            // should be on screen.
            _root.gameObject.SetActive(false);
            _shown = "";
            _placed = false;
        }

        /// <summary>
        /// Every tracker button also zeroes _next, so the panel redraws on the next tick rather
        /// than up to 0.25 seconds later.
        /// </summary>
        private static Button Btn(string label, float x, float w, Action click, string tip)
        {
            var b = UiKit.Button(_buttons, label, ButtonKind.Secondary, () =>
            {
                click();
                _next = 0f;
            }, true, true, w);
            UiKit.PlaceInRow(b.transform as RectTransform, x, w, ((RectTransform)b.transform).sizeDelta.y);
            HoverTip.Add(b.transform as RectTransform, tip);
            return b;
        }

        private static Text Line(TextStyle style, Color color)
        {
            var t = UiKit.MakeText(_content, "", style, color, TextAnchor.UpperLeft);
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            return t;
        }

        private static void ToggleCollapsed()
        {
            FirstSteps.Collapsed = !FirstSteps.Collapsed;
            // Clearing the signature guarantees the fold change redraws on the next Refresh.
            _shown = "";
        }

        /// <summary>Mark the current step read and move on. Returns true if there
        /// was a read step to close.</summary>
        public static bool GotIt()
        {
            // Acts only on a step already flagged Read, the same condition that shows the Got it
            // button; the false result tells callers nothing was done.
            var s = FirstSteps.Current;
            if (s == null || !s.Read) return false;
            FirstSteps.Read(s.Id);
            _next = 0f;
            return true;
        }

        public static void ShowDetails()
        {
            var s = FirstSteps.Current;
            if (s == null) return;
            // Replay with a Head set gives the card the step's position line as its caption.
            // Closed marks the step read only when the card ends normally, not when another card
            // replaces it.
            FirstSteps.ShowCard(new CardRequest
            {
                Topic = s.Topic,
                Head = StepHead(s),
                Replay = true,
                Closed = () => FirstSteps.Read(s.Id),
            });
        }

        public static string StepHead(Step s)
        {
            // For the third of seven steps IndexOf gives 2, so the text reads "First steps 3 of 7:
            // " and the title; a step not in the list would read 0.
            return "First steps " + (FirstSteps.Steps.IndexOf(s) + 1) + " of " + FirstSteps.Steps.Count + ": " + s.Title;
        }

        private static void TickTracker()
        {
            var p = Player.m_localPlayer;
            if (Time.time >= _nextWant)
            {
                _nextWant = Time.time + 0.2f;
                // The cached value can lag by up to 0.2 seconds, so the live player and HUD checks
                // below are repeated every frame.
                _wanted = p != null && FirstSteps.Active;
            }
            bool show = _wanted && p != null && Hud.instance != null && !Hud.IsUserHidden();
            if (_root == null)
            {
                // Built only once it should actually be seen. If the canvas is missing it stays
                // null and the method stops.
                if (show) CreateTracker();
                if (_root == null) return;
            }
            // The map is full screen and the tracker is not meant to ride along in it.
            bool onScreen = show && !(Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large);
            if (_root.gameObject.activeSelf != onScreen)
            {
                _root.gameObject.SetActive(onScreen);
                // A panel that becomes visible again is redrawn instead of keeping text that may
                // be stale.
                _shown = "";
            }
            if (!onScreen) return;

            if (!_placed)
            {
                // Restore where it was dragged to.
                var s = FirstSteps.SavedPos;
                // A negative saved x counts as no saved position, leaving the default spot set in
                // CreateTracker.
                if (s.x >= 0f) _root.anchoredPosition = s;
                _placed = true;
            }
            KeepOnScreen();

            if (Time.time < _next) return;
            // Caps Refresh at four calls a second.
            _next = Time.time + 0.25f;
            Refresh();
        }

        private static void KeepOnScreen()
        {
            var canvas = UiKit.Canvas as RectTransform;
            if (canvas == null) return;
            var pos = _root.anchoredPosition;
            float w = canvas.rect.width, h = canvas.rect.height;
            // Leave the title bar on-screen whatever the resolution change did.
            pos.x = Mathf.Clamp(pos.x, 0f, Mathf.Max(0f, w - 60f));
            pos.y = Mathf.Clamp(pos.y, -(h - 40f), 0f);
            // The position is written back only when clamping moved it by more than 0.1 unit.
            if ((pos - _root.anchoredPosition).sqrMagnitude > 0.01f) _root.anchoredPosition = pos;
        }

        private static void Refresh()
        {
            var s = FirstSteps.Current;
            // With no current step the tracker keeps whatever it last showed.
            if (s == null) return;
            bool folded = FirstSteps.Collapsed;
            string title = "First steps  " + FirstSteps.DoneCount + "/" + FirstSteps.Steps.Count;
            string head = folded ? "" : s.Title;
            string hint = folded ? "" : s.Hint();
            // All drawn values are joined into one string; an equal string means nothing changed,
            // so the layout rebuild below is skipped.
            string n = title + "|" + head + "|" + hint + "|" + folded + "|" + s.Read;
            if (n == _shown) return;
            _shown = n;
            _title.text = title;
            _head.text = head;
            _head.gameObject.SetActive(head.Length > 0);
            _lines.text = hint;
            _lines.gameObject.SetActive(hint.Length > 0);
            _buttons.gameObject.SetActive(!folded);
            _gotIt.gameObject.SetActive(s.Read);
            // Skip moves right once there is somewhere to go: side by side, the two
            // toggle in place and the row never changes width.
            UiKit.PlaceInRow(_skip.transform as RectTransform, s.Read ? 192f : 96f, 80f, _skip.GetComponent<RectTransform>().sizeDelta.y);
            UiKit.SetLabel(_collapse, folded ? "+" : "-");
            // The rebuild is forced so the preferred height is current this frame; the panel's
            // height is then set to it.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            _root.sizeDelta = new Vector2(TrackerW, LayoutUtility.GetPreferredHeight(_content));
        }

        // ---- The card ----------------------------------------------------

        public static void ShowCard(CardRequest req)
        {
            var topic = FirstSteps.TopicOf(req.Topic);
            var canvas = UiKit.Canvas;
            // An unknown topic or missing canvas leaves any card already showing untouched.
            if (topic == null || canvas == null) return;
            // A card being replaced is hidden without running its Closed callback, so its step is
            // not marked read.
            EndCard(false);

            if (_card == null)
            {
                _card = UiKit.Rect("ValheimMMO_GuidanceCard", canvas,
                    new Vector2(0.5f, 1f), new Vector2(0f, -CardTop), new Vector2(CardW, 200f), new Vector2(0.5f, 1f));
                UiKit.Plate(_card, 0.97f);
                _cardGroup = _card.gameObject.AddComponent<CanvasGroup>();
                _cardContent = UiKit.Stretch("Content", _card);

                // A click closes it before the countdown does.
                var hit = UiKit.Img(UiKit.Stretch("Click", _card), KitSprites.Square, new Color(0f, 0f, 0f, 0f));
                hit.raycastTarget = true;
                var b = hit.gameObject.AddComponent<Button>();
                b.transition = Selectable.Transition.None;
                // A click only starts the fade-out; the card ends once its alpha reaches zero.
                b.onClick.AddListener(() => _leaving = true);
            }

            foreach (Transform child in _cardContent)
            {
                // Destroy happens at frame end, so the old rows are deactivated first; layout
                // groups skip inactive children, which keeps them out of the rebuild below.
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }

            // The layout group is added on the first call and reused on later ones.
            var rows = _cardContent.GetComponent<VerticalLayoutGroup>() ?? _cardContent.gameObject.AddComponent<VerticalLayoutGroup>();
            rows.padding = new RectOffset((int)(Pad + 4f), (int)(Pad + 4f), (int)(Pad - 2f), (int)(Pad - 2f));
            rows.spacing = 8f;
            rows.childAlignment = TextAnchor.UpperLeft;
            rows.childControlWidth = true;
            rows.childControlHeight = true;
            rows.childForceExpandWidth = true;
            rows.childForceExpandHeight = false;

            // Caption order: the request's Head if set; otherwise "Good to know" unless Replay is
            // set. A replay with no Head gets no caption.
            if (!string.IsNullOrEmpty(req.Head)) CardText(req.Head, TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft);
            else if (!req.Replay) CardText("Good to know", TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft);
            CardText(topic.Title, TextStyle.Header, Theme.GoldBright, TextAnchor.UpperLeft);
            foreach (var line in topic.Lines())
                CardText(line, TextStyle.Body, Theme.Text, TextAnchor.UpperLeft);
            CardText("Esc, a click or A/B on a controller closes this. It is kept in the Adventure Guide (" + AdventureGuidePanel.KeyLabel + "), How it works.", TextStyle.Caption, Theme.TextMuted, TextAnchor.UpperLeft);

            _cardReq = req;
            _leaving = false;
            _cardShownAt = Time.unscaledTime;
            // Starts invisible; TickCard raises the alpha from the age stamp set just above.
            _cardGroup.alpha = 0f;
            _card.gameObject.SetActive(true);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_cardContent);
            _card.sizeDelta = new Vector2(CardW, LayoutUtility.GetPreferredHeight(_cardContent));
        }

        private static void CardText(string text, TextStyle style, Color color, TextAnchor align)
        {
            var t = UiKit.MakeText(_cardContent, text, style, color, align);
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
        }

        private static void TickCard()
        {
            if (!CardShowing) return;
            // If the local player is gone the card ends at once, and its Closed still runs.
            if (Player.m_localPlayer == null) { EndCard(true); return; }

            float age = Time.unscaledTime - _cardShownAt;
            if (!_leaving)
            {
                // After 40 seconds, or on Esc while no text field has focus, the card starts
                // leaving.
                if (age >= Hold || (!UiKit.Typing && UiKit.EscPressed()))
                    _leaving = true;
            }
            // A/B on a controller, the way pad menus close. It uses up its own
            // press so the button that dismissed it cannot also act on a window
            // behind it.
            if (!_leaving && !UiKit.Typing && PadConfig.InUse
                && (ZInput.GetButtonDown("JoyButtonA") || ZInput.GetButtonDown("JoyButtonB")))
            {
                _leaving = true;
                MmoInput.Consume("JoyButtonA");
                MmoInput.Consume("JoyButtonB");
            }

            // Fade-in follows age, so at 0.2 seconds alpha is 0.5. Fade-out subtracts per frame,
            // so it takes 0.6 seconds from full, and only 0.3 seconds from a card clicked at alpha
            // 0.5.
            _cardGroup.alpha = _leaving
                ? Mathf.Clamp01(_cardGroup.alpha - Time.unscaledDeltaTime / FadeOut)
                : Mathf.Clamp01(age / FadeIn);
            if (_leaving && _cardGroup.alpha <= 0f) EndCard(true);
        }

        private static void EndCard(bool done)
        {
            // Does nothing when no card is showing, so a repeated call cannot run a Closed
            // callback twice.
            if (_card == null || !_card.gameObject.activeSelf) return;
            _card.gameObject.SetActive(false);
            _leaving = false;
            var req = _cardReq;
            // The request is cleared and the card hidden before the callback runs, so a ShowCard
            // called from inside Closed is not undone afterwards.
            _cardReq = null;
            if (done && req != null && req.Closed != null) req.Closed();
        }

        /// <summary>Close whatever card is up, without waiting out the countdown.</summary>
        public static void CloseCard()
        {
            // Skips the fade but still runs the request's Closed callback.
            if (CardShowing) EndCard(true);
        }

        // ---- Dragging the tracker ---------------------------------------

        private sealed class DragBar : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            public void OnBeginDrag(PointerEventData e) { }

            public void OnDrag(PointerEventData e)
            {
                if (_root == null || e.button != PointerEventData.InputButton.Left) return;
                // Pointer deltas are screen pixels; dividing by the canvas scale gives canvas
                // units. At scale 1.5 a 30-pixel move becomes 20 units, and the 0.01 floor avoids
                // dividing by zero.
                float scale = Mathf.Max(0.01f, UiKit.Canvas.lossyScale.x);
                _root.anchoredPosition += e.delta / scale;
            }

            public void OnEndDrag(PointerEventData e)
            {
                // The position is stored only when a drag ends, not on every move.
                if (_root != null) FirstSteps.SavePos(_root.anchoredPosition);
            }
        }
    }
}
