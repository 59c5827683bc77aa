/*
 * Moves old default key binds in a BepInEx config file to the current layout once, tracked by a
 * version stored in the file. Migrate reads that version, applies every move newer than it in
 * array order, and then writes the current version back. A bind is changed only while it still
 * holds the move's old value, so binds the player set differently are left alone.
 */
using System;
using BepInEx.Configuration;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The default bind layout (config [Keys]). When the defaults change, binds in an older config file that
    /// still hold an old default are moved to the new one; binds the player changed are left alone.
    /// <para>The layout a config file was written with is stored under [Internal] KeyLayout.</para>
    /// </summary>
    public static class KeyLayout
    {
        public const int Version = 8;
        private static readonly Move[] Moves =
        {
            new Move(2, "Mastery", "J", "N"),
            new Move(2, "Guild", "G", "J"),
            new Move(2, "Friends", "Z", "O"),
            new Move(2, "Party", "O", "I"),
            new Move(2, "Battlegrounds", "N", "H"),
            new Move(2, "WeaponSwap", "H", "Z"),
            new Move(2, "Trinket2", "I", "Y"),
            new Move(2, "LootTakeAll", "Y", "B"),
            new Move(2, "LootTakeGear", "B", "None"),
            new Move(2, "Inspect", "T", "None"),
            new Move(2, "TargetFriendly", "Z", "F7"),
            new Move(3, "Revive", "Y", "F9"),
            new Move(4, "Revive", "F9", "Y"),
            new Move(5, "GmPanel", "None", "F12"),
            new Move(6, "Calendar", "Comma", "Home"),
            new Move(7, "TargetNextEnemy", "F9", "R"),
            new Move(8, "Blueprint", "PageUp", "Home"),
            new Move(8, "Calendar", "Home", "Alt+C"),
            new Move(8, "PerfOverlay", "PageDown", "None"),
            new Move(8, "PlaceLock", "Semicolon", "Delete"),
            new Move(8, "PlaceLock", "Period", "Delete"),
            new Move(8, "NudgeUp", "RightBracket", "PageUp"),
            new Move(8, "NudgeDown", "LeftBracket", "PageDown"),
            new Move(8, "NudgeStepUp", "Equals", "KeypadPlus"),
            new Move(8, "NudgeStepDown", "Minus", "KeypadMinus"),
        };
        public static void Migrate(ConfigFile config)
        {
            // A file without this entry is bound with the default 1, so it is treated as the
            // oldest layout and gets every move.
            ConfigEntry<int> layout = config.Bind("Internal", "KeyLayout", 1, "Which default key layout this file was written with (moved over automatically; don't change)");
            if (layout.Value >= Version) return;
            int moved = 0;
            foreach (Move move in Moves)
            {
                // Moves at or below the file's layout were already applied when it was written; a
                // file at 2 skips all version-2 moves and runs those from 3 up.
                if (move.Version <= layout.Value) continue;
                ConfigDefinition definition = new ConfigDefinition("Keys", move.Key);
                // A key that was never bound in this file has nothing to move.
                if (!config.ContainsKey(definition)) continue;
                ConfigEntryBase entry = config[definition];
                // The comparison ignores case, so "home" still matches "Home".
                if (!string.Equals(entry.GetSerializedValue(), move.From, StringComparison.OrdinalIgnoreCase)) continue; // the player changed it; leave it
                // Moves run in array order, so chained moves on one key add up: a layout-5
                // Calendar bound to Comma becomes Home at 6 and Alt+C at 8, and Revive Y goes to
                // F9 at 3 and back to Y at 4.
                entry.SetSerializedValue(move.To);
                moved++;
            }
            // The version is written even when nothing moved, so the migration runs only once per
            // file.
            layout.Value = Version;
            if (moved > 0) Plugin.Log.LogInfo("Keys: moved " + moved + " keys to the default layout " + Version + " (revive Y; trinkets go on the action bar)");
        }

        /// <summary>
        /// One old default to new default change for a key in [Keys], and the layout version that
        /// introduced it.
        /// </summary>
        private sealed class Move
        {
            public readonly int Version;
            public readonly string Key;
            public readonly string From;
            public readonly string To;

            public Move(int version, string key, string from, string to)
            {
                Version = version;
                Key = key;
                From = from;
                To = to;
            }
        }
    }
}
