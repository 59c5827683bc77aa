/*
 * Shows a report window where the player picks a category, types a title and description, and
 * sends them with an optional screenshot and an optional scrubbed tail of the BepInEx log. Tick
 * runs every frame: it pumps the report transport, shows upload progress, closes the window on
 * Escape or on a timed close, and starts a report when the bound key is pressed. Opening a report
 * always captures the screen first through a coroutine on a hidden persistent object, and only
 * then builds and opens the window. Typed text lives in static fields, so it survives rebuilds,
 * retakes and closing. When the server acknowledges a report, the fields are cleared only if they
 * still hold what was sent.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Core;
using ValheimMMO.Server;
using static ValheimMMO.WowHud.ActionBar;

namespace ValheimMMO.UI
{
    // Report-a-bug window: a category (Bug / Help / Feedback) decides what the player is
    // asked for, sends a screenshot of the moment (taken before the window opens) and the
    // tail of their game log.
    public static class BugReportWindow
    {
        const float Width = 780f;
        const float Height = 820f;
        const float ShotW = 384f;
        const float ShotH = 216f;
        const float MaxShotWidth = 1600f;
        const float TextH = 120f;

        /// <summary>
        /// Config entry for the hotkey; it stays null until Bind runs, and Key then falls back to
        /// F8.
        /// </summary>
        static ConfigEntry<string> _key;
        static UiWindow _win;
        static InputField _title;
        static InputField _text;
        static RawImage _preview;
        static Text _shotNote;
        static Text _status;
        static Button _send;
        static Button _shotToggle;
        static Button _logToggle;
        static Button[] _categoryButtons;
        /// <summary>
        /// The scaled screenshot kept for the preview; it is destroyed and replaced on each
        /// capture.
        /// </summary>
        static Texture2D _shot;
        /// <summary>
        /// The JPG that will be uploaded; null when capture or encoding failed, or when no quality
        /// fits the size limit.
        /// </summary>
        static byte[] _jpg;
        static int _category;
        /// <summary>
        /// True while a capture coroutine is pending; Begin ignores presses during that time.
        /// </summary>
        static bool _capturing;
        static bool _sending;
        /// <summary>
        /// Unscaled time at which Tick should close the window; 0 means no close is scheduled.
        /// </summary>
        static float _closeAt;
        /// <summary>
        /// Snapshot of the text sent with the last report, so ClearSent can tell whether the player
        /// has edited it since.
        /// </summary>
        static string _sentTitle;
        static string _sentBody;
        static Runner _runner;
        static bool _includeShot = true;
        static bool _includeLog = true;
        /// <summary>
        /// Typed text kept outside the input fields, so it survives Build replacing them and the
        /// window being closed.
        /// </summary>
        static string _titleText = "";
        static string _bodyText = "";

        /// <summary>
        /// Parsed on every read, so a change to the config value takes effect without a restart.
        /// </summary>
        public static KeyBind Key { get { return KeyBind.Parse(_key != null ? _key.Value : "F8"); } }
        public static bool IsOpen { get { return _win != null && _win.IsOpen; } }

        public static void Bind(ConfigFile config)
        {
            // Subscribes once to server acknowledgements; calling Bind twice would run OnAck twice
            // for each ack.
            _key = config.Bind("Keys", "ReportBug", "F8", "Report a bug: takes a screenshot and opens the bug report window (also /bug in chat), e.g. F8 or Alt+B; empty = none");
            BugReports.Acked += OnAck;
        }

        public static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("bug", "- report a bug to the developers (with a screenshot)", delegate (Terminal.ConsoleEventArgs args) { Begin(); });
        }

        // Start a report: screenshot first (clean, and asked for by the player), then the window.
        public static void Begin()
        {
            // Without a local player there is nothing to report from, and a second capture is
            // refused while one is still running.
            if (Player.m_localPlayer == null || _capturing) return;
            Capture(true);
        }

        public static void Close()
        {
            if (!IsOpen) return;
            // Saves the field text before the window goes away, so reopening shows it again.
            Remember();
            _win.Close(true);
        }

        public static void Tick()
        {
            BugReports.Pump();
            // Percent of the screenshot sent + the server's "working on it" between receipt and ack.
            if (_sending && _status != null)
            {
                // For example, SendTotal 10 and SendLeft 4 give sent 6 and show "Sending... 60%";
                // Max(1, …) avoids dividing by zero when the total is 0.
                int sent = BugReports.SendTotal - BugReports.SendLeft;
                if (BugReports.SendLeft > 0)
                    _status.text = "Sending... " + (sent * 100 / Mathf.Max(1, BugReports.SendTotal)) + "%";
                else if (!_status.text.StartsWith("Waiting"))
                    _status.text = "Waiting for the server...";
            }

            // Resets _closeAt before closing, so the scheduled close fires only once.
            if (_closeAt > 0f && Time.unscaledTime >= _closeAt) { _closeAt = 0f; Close(); }

            if (IsOpen)
            {
                // Escape is ignored while a text field has focus, so it does not close the window
                // while the player is typing.
                if (Player.m_localPlayer == null || (!UiKit.Typing && UiKit.EscPressed())) Close();
                return;
            }
            // The hotkey is ignored while typing, while rebinding keys in settings, while chat has
            // focus and while the console is visible.
            if (Key.Down() && !UiKit.Typing && !SettingsPanel.Capturing && (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible())
                Begin();
        }

        // The screenshot: read the back buffer at end of frame, keep a texture for the preview
        // and a JPG for the server. Re-opens the window afterwards if this took it down.
        sealed class Runner : global::UnityEngine.MonoBehaviour { }

        /// <summary>
        /// Creates the coroutine host once, and keeps it across scene loads so a capture is not cut
        /// off by a scene change.
        /// </summary>
        static void Capture(bool open)
        {
            if (_runner == null)
            {
                var go = new GameObject("ValheimMMO_BugCapture");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<global::ValheimMMO.UI.BugReportWindow.Runner>();
            }
            _capturing = true;
            _runner.StartCoroutine(CaptureRoutine(open));
        }

        static IEnumerator CaptureRoutine(bool open)
        {
            // If the window is up, it is hidden without closing it for good, so the screenshot
            // shows the game instead of the report form.
            bool reopen = IsOpen;
            if (reopen) _win.Close(false);
            // Waits one frame so the hidden window is no longer drawn, then waits for end of frame
            // so the back buffer holds a finished image.
            yield return null;
            yield return new WaitForEndOfFrame();
            try
            {
                var full = ScreenCapture.CaptureScreenshotAsTexture();
                // Caps the width at 1600 and keeps the aspect ratio: a 2560x1440 screen gives w
                // 1600 and h round(1440 × 0.625) = 900.
                int w = Mathf.Min((int)MaxShotWidth, full.width);
                int h = Mathf.RoundToInt(full.height * (w / (float)full.width));
                var small = RenderTexture.GetTemporary(w, h);
                // Scales on the GPU by blitting into a temporary render texture, then reads that
                // texture back into a CPU-side RGB24 texture.
                Graphics.Blit(full, small);
                var prev = RenderTexture.active;
                RenderTexture.active = small;
                if (_shot != null) UnityEngine.Object.Destroy(_shot);
                _shot = new Texture2D(w, h, TextureFormat.RGB24, false);
                _shot.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                _shot.Apply();
                // Puts the previous active render texture back before releasing the temporary one,
                // and destroys the full-size capture to free its memory.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(small);
                UnityEngine.Object.Destroy(full);

                // The first encode uses quality 78; the loop below tries 65, 50 and 35 while the
                // result is still over 1572864 bytes (1.5 × 1024 × 1024).
                _jpg = _shot.EncodeToJPG(78);
                // Keep it under the server's 1.5 MB with room for the rest of the report.
                for (int quality = 65; _jpg.Length > 1572864 && quality >= 35; quality -= 15)
                    _jpg = _shot.EncodeToJPG(quality);
                // If even quality 35 is too large, no screenshot is sent, and Refresh greys out
                // the screenshot toggle.
                if (_jpg.Length > 1572864) _jpg = null;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Bug report: screenshot failed: " + e.Message); _jpg = null; }

            // Cleared after the try/catch, so a failed capture does not block later ones.
            _capturing = false;
            // Opens for a fresh report, and also after a retake that hid an open window; a retake
            // with the window already closed leaves it closed.
            if (open || reopen) Open();
        }

        static void Open()
        {
            // Creates the window again if it was never made or its object has been destroyed;
            // Close is the callback for the window's own close.
            if (_win == null || !_win.Alive) _win = UiWindow.Create("BugReport", Width, Height, Close);
            _win.SetTitle("Bug, help or feedback", "Goes straight to the team as a ticket. Answers come by in-game mail, on the website and on Discord.");
            // A report still uploading keeps Send off and its progress shown. One waiting for the
            // server's answer does not: the answer may never come.
            if (BugReports.SendLeft == 0) _sending = false;
            // Cancels any pending auto-close from an earlier success, so the window just opened
            // does not shut itself.
            _closeAt = 0f;
            Build();
            _win.Open();
            _title.ActivateInputField();
        }

        // Keep what was typed across category switches and a trip to the screenshot.
        static void Remember()
        {
            if (_title != null) _titleText = _title.text;
            if (_text != null) _bodyText = _text.text;
        }

        /// <summary>
        /// Rebuilds all content from static state, so it must run after Remember whenever the
        /// fields already hold text. Flow tracks the vertical position, and the boxes are placed at
        /// at.Y.
        /// </summary>
        static void Build()
        {
            var c = _win.NewContent();
            float w = _win.ContentWidth;
            var at = new Flow(c);

            at.Header("What is it?");

            var tabs = at.Strip(30f);
            _categoryButtons = new Button[BugReports.Categories.Length];
            float tabX = 0f;
            for (int i = 0; i < BugReports.Categories.Length; i++)
            {
                // Copies the loop index, so each tab's delegate captures its own value instead of
                // the final one.
                int index = i;
                var b = UiKit.Button(tabs, BugReports.Categories[i], i == _category ? ButtonKind.Primary : ButtonKind.Secondary, delegate { SetCategory(index); });
                float bw = UiKit.WidthOf(b);
                UiKit.PlaceInRow((RectTransform)b.transform, tabX, bw, 30f, false);
                _categoryButtons[i] = b;
                // Tabs are laid out left to right by their measured width, with an 8-pixel gap.
                tabX += bw + 8f;
            }

            // Guides is indexed by the same position as BugReports.Categories, so the hint,
            // placeholders and Send label follow the chosen tab.
            var guide = Guides[_category];
            at.Space(8f);
            at.Text(guide.Hint, TextStyle.Small, Theme.TextDim, TextAnchor.UpperLeft, 40f);

            var pivot = new Vector2(0f, 1f);
            _title = UiKit.Input(c, guide.Title, _titleText, pivot, Vector2.zero, w, InputField.ContentType.Standard, 80, 36f);
            UiKit.PlaceBox((RectTransform)_title.transform, 0f, at.Y, w, 36f);
            at.Space(44f);

            _text = UiKit.Input(c, guide.Text, _bodyText, pivot, Vector2.zero, w, InputField.ContentType.Standard, 2000, TextH);
            UiKit.PlaceBox((RectTransform)_text.transform, 0f, at.Y, w, TextH);
            _text.lineType = InputField.LineType.MultiLineNewline;
            at.Space(TextH + 16f);

            at.Header("Screenshot", "taken when you opened this");
            var shotBox = UiKit.Box("Shot", c, 0f, at.Y, ShotW + 8f, ShotH + 8f);
            UiKit.Inset(shotBox);
            _preview = UiKit.Stretch("Picture", shotBox.transform, 4f).gameObject.AddComponent<RawImage>();
            _preview.texture = _shot;
            _preview.raycastTarget = false;

            // The options column fills the width left over after the preview box and a 16-pixel
            // gutter.
            float rightW = w - (ShotW + 24f);
            var opts = UiKit.Box("Options", c, ShotW + 24f, at.Y, rightW, ShotH + 8f);
            _shotToggle = UiKit.Button(opts.transform, "", ButtonKind.Secondary, delegate { _includeShot = !_includeShot; Refresh(); }, true, true, rightW);
            UiKit.PlaceBox((RectTransform)_shotToggle.transform, 0f, 0f, rightW, 30f);
            // Retake saves the typed text first, then captures with open=false; the reopen happens
            // only because the coroutine sees the window was open.
            UiKit.PlaceBox((RectTransform)UiKit.Button(opts.transform, "Retake (hides this window)", ButtonKind.Secondary, delegate { Remember(); Capture(false); }, true, true, rightW).transform, 0f, 38f, rightW, 30f);
            _logToggle = UiKit.Button(opts.transform, "", ButtonKind.Secondary, delegate { _includeLog = !_includeLog; Refresh(); }, true, true, rightW);
            UiKit.PlaceBox((RectTransform)_logToggle.transform, 0f, 76f, rightW, 30f);
            // The note fills the rest of the options column under the three buttons: 216 + 8 − 114
            // = 110 pixels high.
            _shotNote = UiKit.Fill(UiKit.Box("Note", opts.transform, 0f, 114f, rightW, ShotH + 8f - 114f),
                "", TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft);
            _shotNote.horizontalOverflow = HorizontalWrapMode.Wrap;

            at.Space(240f);
            at.Text("Also sent: the game and mod version, your biome and position, and your system (OS, graphics card, memory, resolution, fps). The log is the end of your game log with your Windows user name, Steam IDs and save file names removed. Reports are kept for up to 12 months.",
                TextStyle.Caption, Theme.TextMuted, TextAnchor.UpperLeft, 52f);

            _win.NewFooter();
            _status = _win.FooterText("");
            _win.FooterButton("Cancel", ButtonKind.Secondary, Close);
            _send = _win.FooterButton(guide.Send, ButtonKind.Primary, Send);
            Refresh();
        }

        /// <summary>
        /// Test harness: fills the open window and sends, returning the status text. The category
        /// is clamped to a valid index.
        /// </summary>
        public static string TestSend(string title, string text, int category, bool shot, bool log)
        {
            if (!IsOpen) return "not open";
            _category = Mathf.Clamp(category, 0, BugReports.Categories.Length - 1);
            _includeShot = shot;
            _includeLog = log;
            _title.text = title ?? "";
            _text.text = text ?? "";
            Send();
            return _status.text;
        }

        // Type the report into the boxes without sending it, so a screenshot can show the
        // window as a player gets it: wherever its boxes are on screen right now.
        public static void TestFill(string title, string text)
        {
            if (!IsOpen) return;
            _title.text = title ?? "";
            _text.text = text ?? "";
        }

        // Test harness: what the live window holds right now.
        public static object TestState()
        {
            // Reads the live fields while the window is open and the saved copies when it is not.
            return new {
                open = IsOpen, capturing = _capturing, sending = _sending,
                status = _status != null ? _status.text : null,
                title = IsOpen && _title != null ? _title.text : _titleText,
                text = IsOpen && _text != null ? _text.text : _bodyText,
                shotJpg = _jpg != null ? _jpg.Length : 0,
                shotTexture = _shot != null ? new[] { _shot.width, _shot.height } : null
            };
        }

        /// <summary>
        /// Switching tabs rebuilds the whole window, so the typed text is saved first.
        /// </summary>
        static void SetCategory(int index)
        {
            _category = index;
            Remember();
            Build();
        }

        /// <summary>
        /// Syncs the toggle labels, the preview fade and the note with the current flags. The
        /// screenshot toggle shows unchecked and is disabled when there is no JPG, whatever
        /// _includeShot holds.
        /// </summary>
        static void Refresh()
        {
            if (_shotToggle == null) return;
            bool haveShot = _jpg != null;
            UiKit.SetLabel(_shotToggle, (haveShot && _includeShot ? "[x]" : "[  ]") + " Include the screenshot", true);
            UiKit.SetEnabled(_shotToggle, haveShot);
            UiKit.SetLabel(_logToggle, (_includeLog ? "[x]" : "[  ]") + " Include the game log", true);
            if (_preview != null)
            {
                _preview.texture = _shot;
                _preview.color = haveShot && _includeShot ? Color.white : new Color(1f, 1f, 1f, 0.2f);
            }
            if (_shotNote != null)
                _shotNote.text = !haveShot ? "No screenshot could be taken."
                    : _includeShot ? _shot.width + " x " + _shot.height + ", " + (_jpg.Length / 1024) + " KB. Close menus first and press Retake to show the problem."
                    : "The screenshot won't be sent.";
            // Send stays disabled while a report is uploading or waiting for its ack.
            if (_send != null) UiKit.SetEnabled(_send, !_sending);
        }

        static void Send()
        {
            if (_sending) return;
            Remember();
            // Blocks a send only when both the title and the description have fewer than 3
            // non-space characters; either one alone is enough.
            if (_titleText.Trim().Length < 3 && _bodyText.Trim().Length < 3)
            {
                _status.text = "Write a title or a description first.";
                _status.color = Theme.Warn;
                return;
            }
            var p = Player.m_localPlayer;
            // BugReports.Send returns an error string to show, or null once the report is queued;
            // progress and the ack arrive later through Tick and OnAck.
            string error = BugReports.Send(new BugReports.Header
            {
                Category = BugReports.Categories[_category],
                Title = _titleText.Trim(),
                Text = _bodyText.Trim(),
                Biome = p != null ? p.GetCurrentBiome().ToString() : "",
                Version = "ValheimMMO 0.39.9, Valheim " + Version.GetVersionString(false),
                System = SystemInfo.operatingSystem + "; " + SystemInfo.graphicsDeviceName + "; "
                    + SystemInfo.systemMemorySize + " MB RAM; " + Screen.width + "x" + Screen.height
                    + "; " + Mathf.RoundToInt(1f / Mathf.Max(0.001f, Time.smoothDeltaTime)) + " fps"
            }, _includeLog ? LogTail() : null, _includeShot ? _jpg : null);
            // On error, _sending stays false, so the player can edit and try again.
            if (error != null)
            {
                _status.text = error;
                _status.color = Theme.Bad;
                return;
            }
            _sending = true;
            // Keeps exactly what was sent, so the fields can be cleared later only if they still
            // hold it.
            _sentTitle = _titleText;
            _sentBody = _bodyText;
            _status.color = Theme.TextDim;
            _status.text = "Sending...";
            Refresh();
        }

        /// <summary>
        /// Runs for each ack, open window or not: the toast and the clearing always happen, and the
        /// status and auto-close only when the window is open.
        /// </summary>
        static void OnAck(bool ok, string text)
        {
            _sending = false;
            Toast.Show(text, ok ? Theme.Good : Theme.Warn, 5f);
            if (ok) ClearSent();
            if (ok) Progression.BetaAchievements.BugSent(Player.m_localPlayer);
            if (!IsOpen) return;
            _status.text = text;
            _status.color = ok ? Theme.Good : Theme.Warn;
            Refresh();
            // Tick closes the window 1.5 seconds later, so the success message can be read.
            if (ok) _closeAt = Time.unscaledTime + 1.5f;
        }

        // The server's "got it". Clear whatever's still what was sent, wherever it's shown.
        static void ClearSent()
        {
            // Checks the saved copies and the live fields separately, because either may have been
            // edited after sending; text that changed is kept.
            if (_sentTitle == null && _sentBody == null) return;
            if (_titleText == _sentTitle && _bodyText == _sentBody) { _titleText = _bodyText = ""; }
            if (_title != null && _text != null && _title.text == _sentTitle && _text.text == _sentBody) { _title.text = _text.text = ""; }
            _sentBody = null;
            _sentTitle = null;
        }

        // Replace paths, names and IDs with something harmless, not readable.
        public static string Scrub(string text)
        {
            // The home folder is replaced in both backslash and forward-slash form before the user
            // name, so paths become "~" rather than containing "<user>".
            if (string.IsNullOrEmpty(text)) return text;
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home))
                text = text.Replace(home, "~").Replace(home.Replace('\\', '/'), "~");
            string user = Environment.UserName;
            // Names shorter than 3 characters are not replaced, and a longer one is replaced
            // case-insensitively wherever it appears.
            if (!string.IsNullOrEmpty(user) && user.Length >= 3)
                text = Regex.Replace(text, Regex.Escape(user), "<user>", RegexOptions.IgnoreCase);
            // Keeps the characters folder and the file ending or backup marker (groups 1 and 2)
            // and replaces only the name between them.
            text = CharacterFile.Replace(text, "$1<character>$2");
            return SteamId.Replace(text, "<steamid>");
        }

        static string LogTail()
        {
            try
            {
                string path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                if (!File.Exists(path)) return null;
                // Opens with shared read, write and delete access, so the file can be read while
                // the game's logger still has it open.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Reads at most the last 94208 bytes (92 KB) of the log.
                    long start = Math.Max(0L, stream.Length - 94208L);
                    stream.Seek(start, SeekOrigin.Begin);
                    string tail = new StreamReader(stream).ReadToEnd();
                    // A read that starts mid-file usually lands mid-line; when it starts at 0, the
                    // whole first line is kept.
                    if (start > 0)
                    {
                        int nl = tail.IndexOf('\n');
                        if (nl >= 0) tail = tail.Substring(nl + 1);   // drop the cut-off first line
                    }
                    // LogMask runs first, then Scrub removes paths, the user name, character names
                    // and Steam IDs.
                    return Scrub(LogMask.Apply(tail));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Bug report: could not read the log: " + e.Message); return null; }
        }

        /// <summary>
        /// Three entries, in the same order as the category tabs; Build indexes this array by
        /// _category.
        /// </summary>
        static readonly Guide[] Guides =
        {
            new Guide
            {
                Hint = "Bug: something is broken, stuck or wrong. Close menus and press Retake so the screenshot shows it.",
                Title = "Short title, e.g. \"Wolves walk through my wall\"",
                Text = "What did you do? What did you expect? What happened instead? Can you make it happen again?",
                Send = "Send bug report"
            },
            new Guide
            {
                Hint = "Help: you need a hand with your account, a character, a lost item, a stuck quest, a player, or have a question.",
                Title = "Short title, e.g. \"Lost my bag after dying\"",
                Text = "What do you need help with? Which character, and where?",
                Send = "Ask for help"
            },
            new Guide
            {
                Hint = "Feedback: ideas, wishes and opinions about balance, quests, the interface or anything else you'd like better.",
                Title = "Short title, e.g. \"More bank space\"",
                Text = "What would you like better or different, and why?",
                Send = "Send feedback"
            }
        };

        /// <summary>
        /// Matches 17-digit numbers that start with 7656119 and are not part of a longer run of
        /// digits.
        /// </summary>
        static readonly Regex SteamId = new Regex("(?<!\\d)7656119\\d{10}(?!\\d)", RegexOptions.Compiled);
        /// <summary>
        /// The lazy match stops at the first ".fch" or "_backup_" after the characters folder, and
        /// never crosses a slash or whitespace.
        /// </summary>
        static readonly Regex CharacterFile = new Regex("(characters(?:_local)?/)[^/\\s]+?(\\.fch|_backup_)", RegexOptions.Compiled);

        /// <summary>
        /// Per-category text: the hint above the form, the placeholders for title and body, and the
        /// Send button label.
        /// </summary>
        sealed class Guide
        {
            public string Hint;
            public string Title;
            public string Text;
            public string Send;
        }
    }
}
