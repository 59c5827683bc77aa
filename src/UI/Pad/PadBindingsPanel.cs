/*
 * Builds a window that remaps controller buttons, listing Valheim's actions from PadRemap and
 * ValheimMMO's keys from MmoInput.Rows, grouped by their group. Pressing Change on a row stores
 * that row's key in _waiting, redraws with every button disabled, and starts PadCapture. The
 * capture callback writes the new path to PadRemap or MmoInput, calls PadRemap.Rebuild, and
 * redraws if the window is still open. Default and Reset all restore the defaults the same way.
 * Close cancels any pending capture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.WowHud;

namespace ValheimMMO.UI.Pad
{
    /// <summary>
    /// Remaps the controller buttons: click a button, press the one to use
    /// instead (holding one and pressing another makes a chord).
    /// </summary>
    public static class PadBindingsPanel
    {
        /// <summary>One line of the list: a Valheim action or a ValheimMMO key.</summary>
        private sealed class Row
        {
            /// <summary>
            /// The prefix is two characters, so Change and Reset use Substring(2) to get the name
            /// that PadRemap or MmoInput expects.
            /// </summary>
            public string Key;        // "v:Name" (Valheim) or "m:MmoInput.Rows name"
            public string Label;
            public string Group;
            public string Path;       // current controller path
            /// <summary>
            /// Compared to Path as a plain string to show "(changed)" and to enable the Default
            /// button.
            /// </summary>
            public string Default;    // built-in path
            public bool Vanilla;      // a Valheim action (PadRemap), not ours
        }

        /// <summary>
        /// The vertical step per row: a 40-high line plus a 4 gap.
        /// </summary>
        private const float RowH = 44f;

        private static UiWindow _win;
        /// <summary>
        /// While this is non-null, Build shows the prompt on that row and disables every Change and
        /// Default button, so only one capture runs at a time.
        /// </summary>
        private static string _waiting;        // row key being captured
        /// <summary>
        /// A one-off message shown above the list. It is cleared on Open and whenever a new change
        /// begins.
        /// </summary>
        private static string _note;

        public static bool IsOpen => _win != null && _win.IsOpen;

        public static void Open()
        {
            // The window is reused while it is alive and recreated otherwise, with Close as its
            // close action.
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("ControllerButtons", 860f, 760f, Close);
            _note = null;
            Build();
            _win.Open();
        }

        public static void Close()
        {
            // Cancelling the capture and clearing _waiting mean no row is still waiting when the
            // window opens again.
            PadCapture.Cancel();
            _waiting = null;
            if (_win != null && _win.IsOpen) _win.Close();
        }

        // ---------------------------------------------------------------- list

        private static List<Row> Rows()
        {
            var rows = new List<Row>();
            foreach (var a in PadRemap.Actions)
                rows.Add(new Row
                {
                    Key = "v:" + a.Name, Label = a.Label, Group = a.Group,
                    Path = PadRemap.Current(a.Name), Default = PadRemap.Default(a.Name),
                    Vanilla = true,
                });
            foreach (var r in MmoInput.Rows)
            {
                // Each entry of MmoInput.Rows is used here as name, label, group.
                if (!BarOn(r[0])) continue;                 // bars switched off are not listed
                rows.Add(new Row
                {
                    Key = "m:" + r[0], Label = r[1], Group = r[2],
                    Path = MmoInput.PathOf(r[0]), Default = MmoInput.DefaultOf(r[0]),
                });
            }
            return rows;
        }

        /// <summary>Bars 2-5 only exist while switched on; bar 1 always does.</summary>
        private static bool BarOn(string name)
            => !name.StartsWith("Bar") || name.Length <= 3
               || name[3] == '1' || ActionBar.BarEnabled(name[3] - '1');

        /// <summary>
        /// Rebuilds the whole content and footer on every call; each state change redraws
        /// everything instead of updating single widgets.
        /// </summary>
        private static void Build()
        {
            _win.SetTitle("Controller buttons",
                _waiting != null ? "Press the new button (hold one and press another for a chord). Esc or wait to cancel."
                                 : "Change any button of the game and of ValheimMMO");
            var content = _win.NewContent();
            _win.NewFooter();
            var area = UiKit.Stretch("List", content, 0f, 0f, 0f, 0f);
            UiKit.Inset(area);
            var scroll = UiKit.ScrollView(UiKit.Stretch("Inner", area, 12f, 8f, 4f, 8f), out ScrollRect _);

            var rows = Rows();
            float y = 6f;
            // GroupBy keeps groups in the order they first appear, so a ValheimMMO row whose group
            // name matches a Valheim group joins that earlier group.
            foreach (var group in rows.GroupBy(r => r.Group))
            {
                UiKit.Note(scroll, y, group.Key, 26f, TextAnchor.MiddleLeft, Theme.GoldBright, left: 4f);
                // y is the running top offset. For example, one group with two rows ends at
                // 6+30+44+44+8 = 132, giving a scroll height of 140.
                y += 30f;
                foreach (var r in group)
                {
                    var row = r;
                    var line = UiKit.TopRow("Row_" + r.Key, scroll, y, 40f, 0f, 8f);
                    UiKit.Fill(UiKit.Rect("Label", line, new Vector2(0f, 0.5f),
                        new Vector2(8f, 6f), new Vector2(330f, 24f), new Vector2(0f, 0.5f)),
                        r.Label, TextStyle.Body, Theme.Text, TextAnchor.MiddleLeft);
                    // Buttons shared with other actions: named in the note, not hidden.
                    string shared = SharedWith(rows, r);
                    if (shared.Length > 0)
                    {
                        string txt = "Also: " + shared;
                        // Over 44 characters, the text keeps 43, drops trailing spaces and commas,
                        // and adds "...".
                        if (txt.Length > 44) txt = txt.Substring(0, 43).TrimEnd(' ', ',') + "...";
                        UiKit.Fill(UiKit.Rect("Shared", line, new Vector2(0f, 0.5f),
                                new Vector2(8f, -11f), new Vector2(330f, 18f), new Vector2(0f, 0.5f)),
                            txt, TextStyle.Caption, Theme.TextMuted, TextAnchor.MiddleLeft);
                    }
                    var glyph = PadGlyphs.Make(line, "Glyph", 20f, TextAlignmentOptions.MidlineLeft);
                    var gr = (RectTransform)glyph.transform;
                    gr.anchorMin = gr.anchorMax = new Vector2(0f, 0.5f); gr.pivot = new Vector2(0f, 0.5f);
                    gr.anchoredPosition = new Vector2(350f, 0f); gr.sizeDelta = new Vector2(180f, 30f);
                    // The row being captured shows a prompt instead of its glyph.
                    glyph.text = _waiting == r.Key
                        ? "<color=#f0c060>press a button...</color>"
                        : PadRemap.GlyphOfPath(r.Path)
                          + (r.Path != r.Default ? "  <color=#9a8a70>(changed)</color>" : "");
                    UiKit.Place(UiKit.Button(line, "Change", ButtonKind.Secondary,
                        new Vector2(1f, 0.5f), Vector2.zero, 100f, () => Change(row),
                        enabled: _waiting == null).transform,
                        new Vector2(1f, 0.5f), new Vector2(-116f, 0f), new Vector2(100f, 32f), new Vector2(1f, 0.5f));
                    // Default is enabled only when the current path differs from the built-in one.
                    UiKit.Place(UiKit.Button(line, "Default", ButtonKind.Secondary,
                        new Vector2(1f, 0.5f), Vector2.zero, 100f, () => Reset(row),
                        enabled: _waiting == null && r.Path != r.Default).transform,
                        new Vector2(1f, 0.5f), new Vector2(-8f, 0f), new Vector2(100f, 32f), new Vector2(1f, 0.5f));
                    y += RowH;
                }
                y += 8f;
            }
            UiKit.SetScrollHeight(scroll, y + 8f);

            // The note is placed at a fixed negative offset of the content.
            if (_note != null)
                UiKit.Note(content, -26f, _note, 22f, TextAnchor.MiddleLeft, Theme.Info, left: 4f);

            _win.FooterButtonLeft("Reset all", ButtonKind.Secondary, ResetAll);
            _win.FooterButton("Close", ButtonKind.Primary, Close);
        }

        private static string SharedWith(List<Row> rows, Row r)
        {
            // Empty paths are never compared, so unbound rows do not list each other as sharing.
            if (string.IsNullOrEmpty(r.Path)) return "";
            // Only an exact path match counts, so a chord that contains the same button is not
            // named. At most two other labels are named.
            var others = rows.Where(o => o != r && o.Path == r.Path).Select(o => o.Label).Take(2).ToArray();
            return string.Join(", ", others);
        }

        /// <summary>Wait for a button; the new path goes where the old one was.</summary>
        private static void Change(Row r)
        {
            // Build runs before Begin so the prompt and the disabled buttons are shown while
            // waiting.
            _waiting = r.Key; _note = null; Build();
            PadCapture.Begin(path =>
            {
                _waiting = null;
                // A null path leaves the binding as it was; only the redraw happens.
                if (path != null)
                {
                    if (r.Vanilla)
                    {
                        // Valheim's actions take one button: no chord goes in
                        // (it would never fire), the last part is used.
                        string button = path.Contains("+") ? path.Substring(path.LastIndexOf('+') + 1) : path;
                        if (path.Contains("+"))
                            _note = $"{r.Label}: Valheim's actions take one button, {PadRemap.GlyphOfPath(button)} was used.";
                        PadRemap.Set(r.Key.Substring(2), button);
                    }
                    else
                    {
                        MmoInput.SetPath(r.Key.Substring(2), path);
                    }
                    // Called after either store so the new binding takes effect.
                    PadRemap.Rebuild();
                }
                // The window may have closed during the capture, so it is redrawn only if it is
                // open.
                if (IsOpen) Build();
            });
        }

        private static void Reset(Row r)
        {
            // Valheim actions are reset by storing an empty string, while ValheimMMO rows get
            // their Default path written back.
            if (r.Vanilla) PadRemap.Set(r.Key.Substring(2), "");
            else MmoInput.SetPath(r.Key.Substring(2), r.Default);
            PadRemap.Rebuild();
            Build();
        }

        private static void ResetAll()
        {
            // The reset runs only if the dialog is confirmed.
            ConfirmDialog.Show("Reset every controller button?",
                "All of Valheim's and ValheimMMO's controller buttons go back to their defaults.",
                "Reset", () =>
                {
                    foreach (var a in PadRemap.Actions) PadRemap.Set(a.Name, "");
                    // Covers every row, including bars that are switched off and not listed.
                    foreach (var r in MmoInput.Rows) MmoInput.SetPath(r[0], MmoInput.DefaultOf(r[0]));
                    PadRemap.Rebuild();
                    if (IsOpen) Build();
                });
        }
    }
}
