using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Events;
using ValheimMMO.WowHud;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Which keys the open window wants, so the rest of the game stays out of the way.
    /// Separate from HotkeyGuard so the rule can be tested without the game.
    /// </summary>
    public static class HotkeyRules
    {
        /// <summary>
        /// True when the key is one of the window's keys and Valheim also uses it.
        /// </summary>
        public static bool Yields<T>(T key, IEnumerable<T> windowKeys, Func<T, string> valheimUse)
        {
            // The first match decides; a key that is not a window key never yields.
            foreach (var k in windowKeys)
                if (EqualityComparer<T>.Default.Equals(k, key))
                    return valheimUse(key) != null;
            return false;
        }

        /// <summary>
        /// The map closes on the close key only after its first open frame, and not
        /// while the keys are taken.
        /// </summary>
        public static bool ShouldCloseMap(int openFrames, bool closeKey, bool keysTaken)
            => openFrames > 1 && closeKey && !keysTaken;
    }

    /// <summary>
    /// Stops a window hotkey also doing Valheim's own job. Every one of the window keys
    /// picked in settings passes through HotkeyRules.Yields.
    /// </summary>
    [HarmonyPatch]
    public static class HotkeyGuard
    {
        /// <summary>What Valheim uses the key for, or null when it does not.</summary>
        public static string ValheimUse(KeyCode key)
        {
            // None is never treated as a Valheim key.
            if (key == KeyCode.None) return null;
            var used = VanillaKeys.Using(key);
            return used.Count == 0 ? null : string.Join(", ", used.ToArray());
        }

        /// <summary>
        /// The line under a key row: a warning when Valheim also uses the key, else empty.
        /// </summary>
        public static string Warning(KeyCode key)
        {
            var used = ValheimUse(key);
            if (used == null) return "";
            return " " + ActionBar.KeyName(key) + " is also " + used + " in Valheim: Valheim's key wins here. Change one of them.";
        }

        // Memoised for the frame, not for the session, so a rebinding is live by the next one.
        private static int _frame = -1;
        private static readonly Dictionary<KeyCode, bool> Cache = new Dictionary<KeyCode, bool>();

        // The handlers look the setting up on every call, so a rebinding is live immediately.
        private static IEnumerable<KeyCode> WindowKeys()
        {
            var cfg = Plugin.Settings;
            if (cfg == null) yield break;
            // Only KeyCode entries in the "Keys" section count, and unbound ones are skipped.
            foreach (var e in cfg)
                if (e.Key.Section == "Keys" && e.Value is ConfigEntry<KeyCode> k && k.Value != KeyCode.None)
                    yield return k.Value;
        }

        private static bool Yields(KeyCode key)
        {
            // The first call in a new frame throws away the last frame's answers.
            if (_frame != Time.frameCount)
            {
                _frame = Time.frameCount;
                Cache.Clear();
            }
            if (Cache.TryGetValue(key, out var cached)) return cached;
            return Cache[key] = HotkeyRules.Yields(key, WindowKeys(), ValheimUse);
        }

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKeyDown))]
        [HarmonyPostfix]
        static void GetKeyDown(KeyCode key, ref bool __result)
        {
            // Only presses that already registered are touched; a press is never invented.
            if (!__result) return;
            // Escape and the mouse buttons are left alone.
            if (key == KeyCode.Escape) return;
            // Mouse0 to Mouse6 are consecutive in KeyCode, so this range covers every mouse
            // button.
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6) return;

            // While a key is being captured for binding, the press must get through so it can be
            // recorded.
            if (__result && (SettingsPanel.Capturing || ActionBar.Binding)) return;

            // Every ZInput.GetKeyDown caller then sees no press of this key this frame.
            if (Yields(key)) __result = false;
        }
    }
}
