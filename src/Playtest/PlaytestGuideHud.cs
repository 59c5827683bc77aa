/*
 * Draws and drives a small draggable guide panel and a separate paged list of all steps, both
 * filled from PlaytestGuide state. Tick runs every frame: it builds the panel once the guide is
 * active, shows or hides it, applies the saved position once, keeps it on screen and refreshes the
 * text at most every 0.25 s. Refresh and RefreshList each build a signature string from what they
 * would show and touch the widgets only when it differs from the last one. Any button click zeroes
 * the refresh timer, so its effect appears on the next Tick. The list groups steps into five-level
 * bands and pages of eleven rows.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.Quests;
using ValheimMMO.UI;

namespace ValheimMMO.Playtest
{
    // The guide window. A small always-on window: where to go and what to do, Back/Next/Skip buttons,
    // a progress line and a "now in range" notice. Drag the title bar to move it anywhere.
    public static class PlaytestGuideHud
    {
        /// <summary>
        /// Only the width is fixed; Refresh sets the height from the content's preferred layout
        /// height.
        /// </summary>
        const float Width = 410f;
        const float Pad = 14f;

        /// <summary>
        /// Set by Create. A null _root means the panel is not built yet, which Tick uses to decide
        /// whether to build it.
        /// </summary>
        static RectTransform _root, _content, _buttons;
        static Text _title, _head, _where, _lines, _range;
        static Button _collapse;
        /// <summary>
        /// Each holds the signature of the content last drawn. Setting either to "" forces a redraw
        /// on the next refresh.
        /// </summary>
        static string _shown = "", _listBuilt = "";
        /// <summary>
        /// Time.time before which Tick skips Refresh. Btn sets it to 0 so a click shows at once.
        /// </summary>
        static float _next;
        static UiWindow _list;
        /// <summary>
        /// _band 0 is levels 1-5 and _band 2 is levels 11-15. _page is zero-based within the band.
        /// </summary>
        static int _band, _page;
        const int RowsPerPage = 11;

        public static bool IsOpen { get { return _root != null && _root.gameObject.activeSelf; } }
        public static bool ListOpen { get { return _list != null && _list.IsOpen; } }

        public static void Create()
        {
            var canvas = UiKit.Canvas;
            if (canvas == null) return;
            // The anchor and pivot are at the top left, so x grows to the right and y is zero or
            // negative going down. KeepOnScreen clamps in those terms.
            _root = UiKit.Rect("ValheimMMO_PlaytestGuide", canvas, new Vector2(0f, 1f), new Vector2(20f, -280f), new Vector2(Width, 120f), new Vector2(0f, 1f));
            UiKit.Plate(_root, 0.96f, true);

            // The layout group stacks the bar, the four text lines and the button row. Lines
            // hidden by SetText take no space, so the panel shrinks to fit.
            _content = UiKit.Stretch("Content", _root, 0f);
            var vert = _content.gameObject.AddComponent<VerticalLayoutGroup>();
            vert.padding = new RectOffset((int)Pad, (int)Pad, 8, 10);
            vert.spacing = 4f;
            vert.childAlignment = TextAnchor.UpperLeft;
            vert.childControlWidth = true;
            vert.childControlHeight = true;
            vert.childForceExpandWidth = true;
            vert.childForceExpandHeight = false;

            var bar = UiKit.Rect("Bar", _content, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(100f, 30f));
            var barLayout = bar.gameObject.AddComponent<LayoutElement>();
            barLayout.preferredHeight = 30f;
            // A fully transparent image with raycastTarget on lets the whole bar catch pointer
            // events, so DragBar's handlers fire anywhere on it.
            UiKit.Img(bar, KitSprites.Square, new Color(0f, 0f, 0f, 0f), false).raycastTarget = true;   // the drag target
            bar.gameObject.AddComponent<DragBar>();

            _title = UiKit.Fill(bar, "", TextStyle.SmallBold, Theme.GoldBright, TextAnchor.MiddleLeft, 0f, 0f, 78f);
            _title.horizontalOverflow = HorizontalWrapMode.Overflow;
            _collapse = UiKit.Button(bar, "-", ButtonKind.Secondary, new Vector2(1f, 0.5f), new Vector2(-40f, 0f), 34f, ToggleCollapsed);
            UiKit.Button(bar, "x", ButtonKind.Danger, new Vector2(1f, 0.5f), new Vector2(-2f, 0f), 34f, PlaytestGuide.Stop);
            ((RectTransform)_collapse.transform).pivot = new Vector2(1f, 0.5f);
            HoverTip.Add(bar, "Drag to move. The minus collapses the guide to its title; the x closes it (your progress is kept).");

            _head = Line(TextStyle.BodyBold, Theme.Text);
            _where = Line(TextStyle.Small, Theme.GoldBright);
            _lines = Line(TextStyle.Small, Theme.TextDim);
            _range = Line(TextStyle.Small, Theme.Info);

            _buttons = UiKit.Rect("Buttons", _content, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(100f, 36f));
            var rowLayout = _buttons.gameObject.AddComponent<LayoutElement>();
            rowLayout.preferredHeight = 38f;
            // Each call returns the left edge of the next button: its width plus a 6-unit gap.
            // That places Back at 0, Next at 68, Skip at 136, Mark done at 204 and List at 310.
            float x = 0f;
            x = Btn("Back", x, 62f, PlaytestGuide.Back, "The step before. The guide waits there until you move on.");
            x = Btn("Next", x, 62f, PlaytestGuide.Next, "Go on to the next step without marking this one.");
            x = Btn("Skip", x, 62f, PlaytestGuide.Skip, "Skip this step (it stays skipped in the list, and quests behind it may be locked).");
            x = Btn("Mark done", x, 100f, PlaytestGuide.MarkDone, "Count this step as done, whatever the game state says.");
            Btn("List", x, 62f, ToggleList, "Every step by level band, and Reset.");

            // The panel starts hidden and Tick shows it. Clearing _shown and _placed makes a
            // rebuilt panel redraw and apply the saved position again.
            _root.gameObject.SetActive(false);
            _shown = "";
            _placed = false;
        }

        static float Btn(string label, float x, float w, System.Action click, string tip)
        {
            // Zeroing _next after the action makes the following Tick refresh at once instead of
            // up to 0.25 s later.
            var b = UiKit.Button(_buttons, label, ButtonKind.Secondary, () => { click(); _next = 0f; }, true, true, w);
            UiKit.PlaceInRow((RectTransform)b.transform, x, w, ((RectTransform)b.transform).sizeDelta.y);
            HoverTip.Add((RectTransform)b.transform, tip);
            return x + w + 6f;
        }

        static Text Line(TextStyle style, Color color)
        {
            var t = UiKit.MakeText(_content, "", style, color, TextAnchor.UpperLeft);
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.supportRichText = false;   // item names never become tags
            return t;
        }

        /// <summary>
        /// Cleared in Create and set in Tick.
        /// </summary>
        static bool _placed;   // the saved position is applied once per window

        static void ToggleCollapsed() { PlaytestGuide.Collapsed = !PlaytestGuide.Collapsed; _shown = ""; }
        static void ToggleList() { if (ListOpen) _list.Close(); else OpenList(); }

        public static void Tick()
        {
            // Create returns early without a canvas, leaving _root null, so this retries on each
            // tick until it succeeds.
            if (_root == null) { if (PlaytestGuide.Active) Create(); if (_root == null) return; }
            var p = Player.m_localPlayer;
            // The panel is visible only while the guide is active and allowed, a local player and
            // the Hud exist, and the user has not hidden the Hud.
            bool want = PlaytestGuide.Active && p != null && PlaytestGuide.Allowed && Hud.instance != null && !Hud.IsUserHidden();
            // Clearing _shown on every show or hide makes a reshown panel redraw even if its text
            // has not changed.
            if (_root.gameObject.activeSelf != want) { _root.gameObject.SetActive(want); _shown = ""; }
            // Esc closes the list (never while a text box has focus).
            if (ListOpen && (!PlaytestGuide.Active || (!UiKit.Typing && UiKit.EscPressed()))) _list.Close();
            if (!want) return;
            if (!_placed)
            {
                var saved = PlaytestGuide.SavedPos;
                // A negative x is taken to mean no saved position, so the default placement from
                // Create stays.
                if (saved.x >= 0f) _root.anchoredPosition = new Vector2(saved.x, saved.y);   // restore the dragged position
                _placed = true;
            }
            // Runs every frame, ahead of the refresh throttle, so a resized canvas cannot leave
            // the panel off screen.
            KeepOnScreen();
            if (Time.time < _next) return;
            _next = Time.time + 0.25f;
            Refresh(p);
            if (ListOpen) RefreshList();   // the list shows done steps without a reopen
        }

        static void KeepOnScreen()
        {
            var canvasRect = UiKit.Canvas as RectTransform;
            if (canvasRect == null) return;
            Vector2 pos = _root.anchoredPosition;
            float maxX = canvasRect.rect.width;
            float maxY = canvasRect.rect.height;
            // With a 1920 x 1080 canvas, x stays within 0-1860 and y within -1040-0. That keeps at
            // least 60 units of width and the top 40 units on screen. Max(0, ...) keeps the range
            // valid on a canvas narrower than 60.
            pos.x = Mathf.Clamp(pos.x, 0f, Mathf.Max(0f, maxX - 60f));
            pos.y = Mathf.Clamp(pos.y, -(maxY - 40f), 0f);
            // Writes only on a real change, so the rect is not dirtied every frame.
            if ((pos - _root.anchoredPosition).sqrMagnitude > 0.01f) _root.anchoredPosition = pos;
        }

        // Drags by the title bar; the pointer delta is divided by the canvas scale.
        sealed class DragBar : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            public void OnBeginDrag(PointerEventData e) { }
            public void OnDrag(PointerEventData e)
            {
                if (_root == null || e.button != PointerEventData.InputButton.Left) return;
                // The pointer delta is in screen pixels. At a canvas scale of 2, a 10-pixel drag
                // moves the panel 5 units. The 0.01 floor avoids dividing by zero.
                float scale = Mathf.Max(0.01f, UiKit.Canvas.lossyScale.x);
                _root.anchoredPosition += e.delta / scale;
            }
            /// <summary>
            /// The position is saved once, when the drag ends, not on every drag event.
            /// </summary>
            public void OnEndDrag(PointerEventData e) { if (_root != null) PlaytestGuide.SavePos(_root.anchoredPosition); }
        }

        static void Refresh(Player p)
        {
            GuideStep step = PlaytestGuide.Step;
            GuidePlan plan = PlaytestGuide.Plan;
            if (plan == null) return;
            // When the guide level differs from the character's level, the title shows both, e.g.
            // "level 12 (you are 9)".
            int real = PlaytestGuide.Level, level = PlaytestGuide.GuideLevel;
            // Skipped steps count toward the progress figure along with done ones.
            int done = plan.Steps.Count(PlaytestGuide.IsDone) + plan.Steps.Count(PlaytestGuide.IsSkipped);
            string klass = ClassRegistry.Get(plan.ClassId)?.Name ?? "no class";
            string title = "Playtest guide: level " + (level != real ? level + " (you are " + real + ")" : real.ToString()) + " " + klass
                         + "   " + done + "/" + plan.Steps.Count;

            string head, where, lines;
            // The three cases are: every step finished; no current step, where the first plan
            // problem is shown; and a normal step view.
            if (PlaytestGuide.AtEnd) { head = "Every step of this class is done."; where = ""; lines = "Pick another class to run the guide again, or press Reset in the list."; }
            else if (step == null) { head = plan.Problems.Count > 0 ? "The guide has no steps for this character." : ""; where = ""; lines = plan.Problems.FirstOrDefault() ?? ""; }
            else
            {
                var view = PlaytestGuide.View(p, step);
                // The skipped mark takes precedence over the done mark.
                head = view.Head + (PlaytestGuide.IsSkipped(step) ? "  (skipped)" : view.Done ? "  (done)" : "");
                where = view.Where;
                // Only the ground coordinates x and z are shown, rounded to whole units, with a
                // direction from the player's position.
                if (view.Pos is Vector3 pos)
                    where += (where.Length > 0 ? "\n" : "") + "x " + Mathf.RoundToInt(pos.x) + ", z " + Mathf.RoundToInt(pos.z)
                           + "   " + PlaytestGuide.Direction(p.transform.position, pos) + "   (pin on the map)";
                lines = string.Join("\n", view.Lines.ToArray());
            }

            // Notices follow the guide level, not the character's real level.
            var range = PlaytestGuide.InRange(PlaytestGuide.GuideLevel);
            string rangeText = range.Count == 0 ? ""
                : "Now in range (group content, not a step):\n" + string.Join("\n", range.Select(n => n.Name + ": " + n.Kind + ", levels " + n.Min + "-" + n.Max).ToArray());

            if (PlaytestGuide.Collapsed) { head = ""; where = ""; lines = ""; rangeText = ""; }   // the title and the buttons stay
            // The signature covers every drawn string and the collapse flag. When it matches, the
            // text writes and the forced layout rebuild are skipped, instead of repeating four
            // times a second.
            string sig = title + "|" + head + "|" + where + "|" + lines + "|" + rangeText + "|" + PlaytestGuide.Collapsed;
            if (sig == _shown) return;
            _shown = sig;
            _title.text = title;
            SetText(_head, head);
            SetText(_where, where);
            SetText(_lines, lines);
            SetText(_range, rangeText);
            _buttons.gameObject.SetActive(!PlaytestGuide.Collapsed);
            UiKit.SetLabel(_collapse, PlaytestGuide.Collapsed ? "+" : "-");
            // Rebuilding now means the preferred height read on the next line already reflects the
            // new text.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            _root.sizeDelta = new Vector2(Width, LayoutUtility.GetPreferredHeight(_content));
        }

        /// <summary>
        /// An empty string also deactivates the line, so the layout group drops it.
        /// </summary>
        static void SetText(Text t, string text) { t.text = text; t.gameObject.SetActive(text.Length > 0); }

        /// <summary>
        /// This is the ceiling of Cap/5, with at least one band. For Cap 23, (23+4)/5 = 5 bands,
        /// and the last tab reads 21-23.
        /// </summary>
        static int Bands { get { return Mathf.Max(1, (PlaytestGuide.Cap + 4) / 5); } }

        public static void OpenList()
        {
            // A new window is created when none exists yet or the old one is no longer alive.
            if (_list == null || !_list.Alive)
                _list = UiWindow.Create("PlaytestGuideList", 780f, 760f, () => _list.Close());
            // The list opens on the current step's band: a level-12 step gives 11/5 = 2, the 11-15
            // band. With no step it uses level 1, and the clamp keeps levels of 0 or below in band
            // 0.
            _band = Mathf.Clamp((PlaytestGuide.Step?.Level ?? 1) - 1, 0, 999) / 5;
            _page = 0;
            _listBuilt = "";
            _list.Open();
            RefreshList();
        }

        static void RefreshList()
        {
            var plan = PlaytestGuide.Plan;
            if (plan == null || _list == null || !_list.IsOpen) return;
            // The list rebuilds only when the band, page, current index, done or skipped counts,
            // or the character level change.
            string sig = _band + "|" + _page + "|" + PlaytestGuide.Cur + "|" + plan.Steps.Count(PlaytestGuide.IsDone) + "|"
                       + plan.Steps.Count(PlaytestGuide.IsSkipped) + "|" + PlaytestGuide.Level;
            if (sig == _listBuilt) return;
            _listBuilt = sig;
            _list.SetTitle("Playtest guide", (ClassRegistry.Get(plan.ClassId)?.Name ?? "No class") + ": solo steps for levels 1-" + plan.Cap
                          + ". Group content is listed, never a step.");
            var tabs = new string[Bands];
            for (int i = 0; i < tabs.Length; i++) tabs[i] = (i * 5 + 1) + "-" + System.Math.Min(plan.Cap, i * 5 + 5);
            // Picking a tab switches the band, goes back to the first page and forces a rebuild.
            _list.SetTabs(tabs, _band, i => { _band = i; _page = 0; _listBuilt = ""; RefreshList(); });

            var content = _list.NewContent();
            var flow = new Flow(content, 0f, 0f, 0f);
            int lo = _band * 5 + 1, hi = _band * 5 + 5;
            // Each row keeps the step's index in plan.Steps so it can be compared with
            // PlaytestGuide.Cur.
            var rows = plan.Steps.Select((s, i) => new { s, i }).Where(x => x.s.Level >= lo && x.s.Level <= hi).ToList();
            // This is a ceiling division. 23 rows give (23+10)/11 = 3 pages, and 0 rows still give
            // 1 page.
            int pages = Mathf.Max(1, (rows.Count + RowsPerPage - 1) / RowsPerPage);
            // Clamping keeps the page valid when the band's row count shrinks.
            _page = Mathf.Clamp(_page, 0, pages - 1);
            flow.Header("Steps", rows.Count == 0 ? "" : rows.Count(x => PlaytestGuide.IsDone(x.s) || PlaytestGuide.IsSkipped(x.s)) + " of " + rows.Count + " done");
            foreach (var row in rows.Skip(_page * RowsPerPage).Take(RowsPerPage))
            {
                var step = row.s;
                bool current = row.i == PlaytestGuide.Cur;
                // Done takes precedence over skipped, and skipped over current.
                string state = PlaytestGuide.IsDone(step) ? "done" : PlaytestGuide.IsSkipped(step) ? "skipped" : current ? "now" : "";
                // Clicking a row moves the guide to that step and clears the list signature so the
                // new current row shows.
                var r = flow.Row(36f, current, () => { PlaytestGuide.GoTo(step.Id); _listBuilt = ""; });
                UiKit.RowText(r, "L" + step.Level, TextStyle.Small, 12f, 44f, Theme.TextDim);
                UiKit.RowText(r, step.Title, TextStyle.Body, 60f, 560f, state == "done" || state == "skipped" ? Theme.TextMuted : Theme.Text)
                     .horizontalOverflow = HorizontalWrapMode.Overflow;
                UiKit.RowText(r, state, TextStyle.Small, 0f, 100f, state == "done" ? Theme.Good : state == "now" ? Theme.GoldBright : Theme.TextDim, true);
                HoverTip.Add(r, "Click to go to this step. " + StepTip(step));
            }
            if (rows.Count == 0) flow.Note("Nothing for these levels.", 36f);
            UiKit.Pager(content, _page, pages, () => { _page--; _listBuilt = ""; RefreshList(); }, () => { _page++; _listBuilt = ""; RefreshList(); },
                        new Vector2(0.5f, 0f), new Vector2(0f, 6f));

            _list.NewFooter();
            _list.FooterText(GroupLine(plan, lo, hi));
            // A confirmed reset clears both signatures, so the panel and the list redraw from the
            // reset state.
            _list.FooterButton("Reset class", ButtonKind.Danger, () => ConfirmDialog.Show("Reset the guide", "Forget this class's progress (done and skipped steps) and start the guide over?",
                "Reset", () => { PlaytestGuide.Reset(); _listBuilt = ""; _shown = ""; }, true, "Cancel"));
            _list.FooterButton("Close", ButtonKind.Secondary, () => _list.Close());
        }

        static string StepTip(GuideStep s)
        {
            if (s.Kind == GuideKind.Quest)
            {
                var q = QuestManager.Get(s.QuestId);
                // If no quest is found, the null-conditional gives null, and the tip ends after
                // "Quest: ".
                return "Quest: " + q?.text;
            }
            if (s.Kind == GuideKind.Train) return "Learn these at the class trainer.";
            if (s.Kind == GuideKind.Level) return "The guide waits here until the character has this level.";
            // World and Util steps fall through to this text.
            return "A system to try out.";
        }

        static string GroupLine(GuidePlan plan, int lo, int hi)
        {
            // A notice is included when its level range overlaps the band. A notice for levels
            // 8-14 shows under both 6-10 and 11-15.
            var names = plan.Notices.Where(n => n.Max >= lo && n.Min <= hi).Select(n => n.Name).ToList();
            if (names.Count == 0) return "No group content in these levels.";
            // At most three names are listed. Five names give "A, B, C and 2 more".
            return "Group content in these levels: " + string.Join(", ", names.Take(3).ToArray()) + (names.Count > 3 ? " and " + (names.Count - 3) + " more" : "");
        }
    }
}
