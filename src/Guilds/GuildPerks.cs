using System;
using UnityEngine;

namespace ValheimMMO.Guilds
{
    /// Guild level table and heraldry palette. Everything here is pure, so
    /// server and client derive the same levels and colours from the same data.
    public static class GuildPerks
    {
        /// <summary>
        /// DefaultColour reduces its hash modulo this, so it must equal the count of level-1
        /// swatches at the start of Palette (indices 0-7).
        /// </summary>
        public const int BaseColours = 8;
        public const int BannerLevel = 3;
        public const int BoldLevel = 5;

        /// The heraldry swatches, indexed by the stored colour. Indices 0-7 are
        /// the base colours open from level 1; an unset guild derives one of them
        /// from DefaultColour() below. Indices 8+ are unlocked by guild level.
        public class Swatch
        {
            public string Name;
            public string Hex;
            /// Guild level needed to choose it; 1 = from the start.
            public int MinLevel;
            /// The stored colour index a guild wearing it has: what Effective answers for it.
            public int Eff => Array.IndexOf(Palette, this);
        }

        /// <summary>
        /// Guilds store an index into this array, so reordering or inserting entries changes the
        /// colour every saved guild wears; only appending keeps stored indices on the same swatch.
        /// </summary>
        public static readonly Swatch[] Palette = new Swatch[]
        {
            new Swatch{ Name = "Meadow",  Hex = "#4fd16b", MinLevel = 1 },
            new Swatch{ Name = "Sky",     Hex = "#4fa8f0", MinLevel = 1 },
            new Swatch{ Name = "Amber",   Hex = "#f0b63c", MinLevel = 1 },
            new Swatch{ Name = "Rose",    Hex = "#f06b8a", MinLevel = 1 },
            new Swatch{ Name = "Violet",  Hex = "#a97df0", MinLevel = 1 },
            new Swatch{ Name = "Teal",    Hex = "#3fd0c4", MinLevel = 1 },
            new Swatch{ Name = "Ember",   Hex = "#f08a3c", MinLevel = 1 },
            new Swatch{ Name = "Lime",    Hex = "#b4dc3c", MinLevel = 1 },

            new Swatch{ Name = "Crimson", Hex = "#e0454f", MinLevel = 3 },
            new Swatch{ Name = "Mint",    Hex = "#8fe8b8", MinLevel = 5 },
            new Swatch{ Name = "Gold",    Hex = "#ffd24a", MinLevel = 7 },
            new Swatch{ Name = "Frost",   Hex = "#9fc4f0", MinLevel = 10 },
        };

        /// Points needed to REACH each level: index = level - 1, level 10 cap.
        public static readonly long[] LevelAt = { 0, 100, 250, 450, 700, 1000, 1400, 1900, 2500, 3200 };

        public static int MaxLevel
        {
            get { return LevelAt.Length; }
        }

        public static int LevelOf(long points)
        {
            // Relies on LevelAt ascending. Points below 0 still give level 1; 449 gives 3 and 450
            // gives 4; anything from 3200 up gives 10.
            int lvl = 1;
            for (int i = 0; i < LevelAt.Length; i++)
            {
                if (points >= LevelAt[i]) lvl = i + 1;
            }
            return lvl;
        }

        /// Points for the next level, 0 at max; the client's progress bar.
        public static long NextAt(int level)
        {
            // Since index = level - 1, LevelAt[level] is the threshold of the following level:
            // level 3 gives 450. Expects level >= 0.
            return level < LevelAt.Length ? LevelAt[level] : 0;
        }

        /// The default colour, a fixed hash of the guild NAME into the base
        /// colours: an unset guild reads the same wherever it shows up.
        /// Case-folded so names differing only in case get the same colour.
        public static int DefaultColour(string guildName)
        {
            // 32-bit FNV-1a. The uint arithmetic wraps, and that wrapping is part of the hash. Any
            // change here recolours every guild whose Colour is unset.
            uint h = 2166136261;
            string n = (guildName ?? "").ToLowerInvariant();
            for (int i = 0; i < n.Length; i++)
            {
                // XOR before multiply; swapping the two gives different values.
                h ^= n[i];
                h *= 16777619;
            }
            // The remainder is below 8, so the int cast cannot go negative.
            return (int)(h % BaseColours);
        }

        /// May this colour be chosen at this guild level?
        public static bool Allowed(int index, int level)
        {
            return index >= 0 && index < Palette.Length && Palette[index].MinLevel <= level;
        }

        /// The colour a guild actually wears: its picked swatch when the index
        /// is valid, the name's hash default otherwise.
        public static int Effective(int picked, string guildName)
        {
            // Does not check the level, so a picked colour stays worn even where Allowed would now
            // refuse it.
            if (picked < 0 || picked >= Palette.Length) return DefaultColour(guildName);
            return picked;
        }

        public static string HexOf(int index)
        {
            // Out-of-range indices, including the -1 "unset" value, show the first or last swatch
            // instead of throwing. Callers wanting the name's default should resolve through
            // Effective first.
            return Palette[Mathf.Clamp(index, 0, Palette.Length - 1)].Hex;
        }

        public static Color ColorOf(int index)
        {
            // The success flag is ignored; every Palette entry is a #rrggbb string.
            ColorUtility.TryParseHtmlString(HexOf(index), out Color c);
            return c;
        }
    }
}
