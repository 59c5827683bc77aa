using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Boss announcements get their own place, right below the compass.
    /// Vanilla posts these mid-fight ("Boss X has clenched his fist!") as centre
    /// messages, so while a boss is nearby we swallow them and show them here as
    /// short-lived lines that stack and fade away.
    ///
    /// Everything else is untouched: other message types go where they always did,
    /// and with no boss nearby these still show like always.
    /// </summary>
    [HarmonyPatch]
    public static class BossAlerts
    {
        /// <summary>
        /// Lines on screen at once. The oldest is dropped for a new one rather than
        /// piling up until the bottom of the screen.
        /// </summary>
        public const int MaxLines = 4;

        /// <summary>
        /// How long a line stays up before it is destroyed: a base time plus a little
        /// per letter, capped at <see cref="MaxSeconds"/>.
        /// </summary>
        public const float BaseSeconds = 6f;
        public const float PerLetter   = 0.05f;
        public const float MaxSeconds  = 12f;
        public const float Fade        = 1f;

        /// <summary>
        /// Any boss within this many meters makes the announcements move here.
        /// Generous on purpose: a fight taking place just outside the radar arc is
        /// still one you should see.
        /// </summary>
        public const float BossRange = 100f;

        public const float Width    = 860f;
        public const float LineHeight = 34f;

        /// <summary>
        /// The label strings currently on screen, newest first.
        /// </summary>
        public static List<string> Shown()
        {
            // Lines holds the newest at index 0, so this list comes out newest first.
            var list = new List<string>();
            foreach (var line in Lines) list.Add(line.Text);
            return list;
        }

        private static RectTransform _root;
        private static float _nextCheck;
        private static bool _near;

        /// <summary>Whether any boss is close enough to decide where announcements go.</summary>
        public static bool Active
        {
            get
            {
                var p = Player.m_localPlayer;
                if (p == null) return false;
                if (Time.time >= _nextCheck)
                {
                    // The scan runs at most twice a second; between scans the last answer is
                    // returned as it stands.
                    _nextCheck = Time.time + 0.5f;
                    // Above a height of 1000 and outside a basement counts as near without looking
                    // for any boss.
                    _near = p.transform.position.y > 1000f && !Building.Basements.IsBasement(p.transform.position);
                    if (!_near)
                        foreach (var c in Character.GetAllCharacters())
                        {
                            if (c == null || !c.IsBoss() || c.IsDead()) continue;
                            // Squared distances avoid a square root: 100 m compares against 10000.
                            if ((c.transform.position - p.transform.position).sqrMagnitude
                                < (BossRange * BossRange)) { _near = true; break; }
                        }
                }
                return _near;
            }
        }

        /// <summary>
        /// Show a line. An identical line already on screen has its time renewed instead
        /// of being stacked twice, so a boss shouting the same bark repeatedly keeps one
        /// line rather than filling the screen with copies.
        /// </summary>
        public static void Show(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (_root == null) Build();
            if (_root == null) return;

            // Lifetime grows with readable letters and is capped: a 40-letter line stays 6 + 0.05
            // × 40 = 8 s, and anything from 120 letters up stays 12 s.
            float seconds = Mathf.Min(MaxSeconds, BaseSeconds + PerLetter * StripTags(text).Length);

            // Matching is on the exact string, tags included, so the same bark in different markup
            // stacks as two lines.
            var existing = Lines.Find(l => l.Text == text);
            if (existing != null)
            {
                existing.Until = Time.time + seconds;
                // A renewed line may already be fading, so its alpha goes back to full.
                existing.Label.color = WithAlpha(existing.Label.color, 1f);
                return;
            }

            // The last entry is the oldest, so that is the one that gives way.
            if (Lines.Count >= MaxLines)
            {
                Object.Destroy(Lines[Lines.Count - 1].Label.transform.parent.gameObject);
                Lines.RemoveAt(Lines.Count - 1);
            }

            var row = UiKit.Rect("Alert", _root, new Vector2(0.5f, 1f), Vector2.zero,
                                 new Vector2(Width, LineHeight), new Vector2(0.5f, 1f));
            var label = UiKit.Fill(row, text, TextStyle.Hud, Theme.Text, TextAnchor.MiddleCenter);
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.raycastTarget = false;

            // Vanilla's messages carry a drop shadow; without it these letters
            // disappear against the bright sky and snow.
            var outline = label.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.85f);
            outline.effectDistance = new Vector2(1.5f, -1.5f);

            // Inserted at index 0 so the newest sits at the top of the stack.
            Lines.Insert(0, new Line { Text = text, Until = Time.time + seconds, Shown = Time.time, Label = label });
            Layout();
        }

        /// <summary>Fade and remove lines that have run out their time.</summary>
        public static void Tick()
        {
            if (_root == null) return;
            bool removed = false;
            // Walks backwards so RemoveAt does not shift entries still to be visited.
            for (int i = Lines.Count - 1; i >= 0; i--)
            {
                var line = Lines[i];
                // A label destroyed outside this class compares equal to null in Unity; its entry
                // is dropped without another Destroy.
                if (line.Label == null) { Lines.RemoveAt(i); removed = true; continue; }
                float left = line.Until - Time.time;
                if (left <= 0f)
                {
                    Object.Destroy(line.Label.transform.parent.gameObject);
                    Lines.RemoveAt(i);
                    removed = true;
                }
                else if (left < Fade)
                {
                    // Alpha tracks the remaining time over the last second: 0.4 s left gives 0.4
                    // alpha.
                    line.Label.color = WithAlpha(line.Label.color, left / Fade);
                }
            }
            // Fading moves nothing, so rows are laid out again only when one is removed.
            if (removed) Layout();
        }

        private static void Layout()
        {
            // Sits 10 below the compass when its bottom edge is known, otherwise 150 below the
            // top.
            float below = Map.Compass.Bottom > 0f ? Map.Compass.Bottom + 10f : 150f;
            _root.anchoredPosition = new Vector2(0f, -below);

            for (int i = 0; i < Lines.Count; i++)
            {
                var row = (RectTransform)Lines[i].Label.transform.parent;
                // Rows stack downwards by their index: the third line sits 68 below the top.
                row.anchoredPosition = new Vector2(0f, -i * LineHeight);
                // The newest bark is the one that matters right now, so it gets
                // the bigger font; the ones underneath are already moving on.
                Lines[i].Label.fontSize = i == 0 ? 22 : 19;
            }
        }

        private static void Build()
        {
            var canvas = UiKit.Canvas;
            if (canvas == null) return;
            // Tall enough for MaxLines rows: 4 × 34 = 136.
            _root = UiKit.Rect("ValheimMMO_BossAlerts", canvas, new Vector2(0.5f, 1f),
                               new Vector2(0f, -150f), new Vector2(Width, MaxLines * LineHeight),
                               new Vector2(0.5f, 1f));
        }

        private static Color WithAlpha(Color c, float a) { c.a = a; return c; }

        /// <summary>
        /// Rich text tags don't count towards how long a line stays up; only the
        /// letters the player actually reads do.
        /// </summary>
        private static string StripTags(string s)
        {
            // Removes everything from a '<' to the next '>': "<b>Hi</b>" counts as 2 letters.
            return Regex.Replace(s, "<[^>]*>", "");
        }

        [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage))]
        [HarmonyPrefix]
        static bool MessageHud_ShowMessage(MessageHud.MessageType type, string text)
        {
            // Only centre messages are redirected; every other type goes through to vanilla.
            if (type != MessageHud.MessageType.Center) return true;
            if (string.IsNullOrEmpty(text) || !Active) return true;

            // Localized first, so duplicate detection compares the text the player reads.
            // Returning false stops vanilla from showing it as well.
            Show(Localization.instance != null ? Localization.instance.Localize(text) : text);
            return false;
        }

        private static readonly List<Line> Lines = new List<Line>();

        private sealed class Line
        {
            public string Text;
            public float Until, Shown;
            public Text Label;
        }
    }
}
