/*
 * Shows the in-game day, the clock time and the wind as a label under the small minimap. Bind has
 * to run for the config toggles to count; without it, the clock is on and uses 24 hours. Tick
 * makes the label the first time it should show. At most four times a second, it moves the label
 * to the drawn minimap and refreshes the text. It publishes Bottom, the label's lower edge in
 * world position, or -1 when the label is hidden or not made.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.UI;

namespace ValheimMMO.WowHud
{
    /// <summary>The day and the time of day, plus the wind, shown under the minimap.</summary>
    public static class Clock
    {
        private static ConfigEntry<bool> _on, _24h;
        private static Text _text;
        private static string _shown;
        private static float _nextUpdate;

        public static float Bottom { get; private set; } = -1f;

        /// <summary>
        /// Needs UiMode to own the clock; a missing config entry counts as on.
        /// </summary>
        public static bool On => UiMode.Owns(Feature.Clock) && (_on == null || _on.Value);

        public static void Toggle() { if (_on != null) _on.Value = !_on.Value; }

        public static void Bind(ConfigFile config)
        {
            _on = config.Bind("Hud", "Clock", true, "Show the day and the time of day under the minimap");
            _24h = config.Bind("Hud", "Clock24h", true, "24 hour clock (14:30); off: 2:30 PM");
        }

        /// <summary>Formats the day and the day fraction as a clock time (fraction 0 is midnight).</summary>
        public static string Format(int day, float fraction, bool h24)
        {
            // Repeat wraps the fraction into 0..1 before scaling to minutes: 0.6042 * 1440 = 870
            // minutes, which gives 14:30, or 2:30 PM in 12-hour mode.
            int min = Mathf.FloorToInt(Mathf.Repeat(fraction, 1f) * 24f * 60f);
            int h = min / 60, m = min % 60;
            string hm = h24
                ? $"{h:00}:{m:00}"
                : $"{(h % 12 == 0 ? 12 : h % 12)}:{m:00} {(h < 12 ? "AM" : "PM")}";
            return $"Day {day}  {hm}";
        }

        public static void Tick()
        {
            bool show = On && EnvMan.instance != null && Player.m_localPlayer != null
                && Hud.instance != null && !Hud.IsUserHidden()
                && Minimap.instance != null && Minimap.instance.m_smallRoot != null
                && Minimap.instance.m_smallRoot.activeInHierarchy;
            if (_text == null)
            {
                // The label is not created until it would be shown and a canvas exists.
                if (!show || UiKit.Canvas == null) { Bottom = -1f; return; }
                _text = UiKit.Label(UiKit.Canvas, "", TextStyle.Hud, Theme.GoldBright, TextAnchor.UpperCenter,
                    new Vector2(1, 1), new Vector2(-20, -270), new Vector2(240, 46));
                ((RectTransform)_text.transform).pivot = new Vector2(0.5f, 1);
                _text.fontSize = 18;
                _text.name = "ValheimMMO_Clock";
            }

            if (_text.gameObject.activeSelf != show) _text.gameObject.SetActive(show);
            if (!show) { Bottom = -1f; return; }
            // follows what is drawn of the small minimap, refreshed four times a second
            if (Time.unscaledTime < _nextUpdate) return;
            _nextUpdate = Time.unscaledTime + 0.25f;
            var box = UiFit.Drawn(Minimap.instance.m_smallRoot.transform, Array.Empty<Transform>());
            var rect = (RectTransform)_text.transform;
            if (!box.Empty)
            {
                // Centred on the drawn minimap box, 4 units below its bottom edge; an empty box
                // leaves the label where it was.
                var at = new Vector3((box.X0 + box.X1) / 2f, box.Y0 - 4f, 0);
                // Moves under one unit are skipped.
                if ((rect.position - at).sqrMagnitude > 1f) rect.position = at;
            }

            float fraction = EnvMan.instance.GetDayFraction();
            string full = Format(EnvMan.instance.GetDay(), fraction, _24h == null || _24h.Value)
                + "\n" + QuickUi.QuickUiMod.WindText();
            bool night = fraction < 0.25f || fraction > 0.75f; // 75%..25% is the night
            // Text and colour change only when the string changes, so the night colour follows the
            // minute the text last changed.
            if (full != _shown)
            {
                _shown = full;
                _text.text = full;
                _text.color = night ? new Color(0.72f, 0.8f, 0.92f) : Theme.GoldBright;
            }

            // Uses the taller of the rect and the text's preferred height, scaled to world, so the
            // two lines of text push Bottom down even if the rect is shorter.
            float h = Mathf.Max(rect.rect.height, _text.preferredHeight);
            Bottom = rect.position.y - h * rect.lossyScale.y;
        }
    }
}
