using UnityEngine;
using ValheimMMO.UI;

namespace ValheimMMO.Map
{
    /// <summary>
    /// The kinds of map pin we place. Each kind has a menu name and a vanilla
    /// pin type to fall back on. It also has one coloured sprite per theme
    /// colour, made the first time it is asked for and then cached. Our own
    /// sprites are recognised by their texture name, not by Sprite.name.
    /// </summary>
    public static class PinKinds
    {
        public const int Count = 10;

        static string[] _names;

        /// <summary>What the colour menu calls each pin.</summary>
        public static string Name(PinKind k)
        {
            switch (k)
            {
                case PinKind.Home: return "Home";
                case PinKind.Portal: return "Portal";
                case PinKind.Mine: return "Ore and mine";
                case PinKind.Boss: return "Boss";
                case PinKind.Danger: return "Danger";
                case PinKind.Loot: return "Chest and loot";
                case PinKind.Dungeon: return "Dungeon";
                case PinKind.Ship: return "Ship";
                case PinKind.Quest: return "Quest note";
                default: return "Pin";
            }
        }

        /// <summary>The vanilla pin type a kind is stored as.</summary>
        public static Minimap.PinType Vanilla(PinKind k)
        {
            switch (k)
            {
                case PinKind.Home: return Minimap.PinType.Icon1;
                case PinKind.Portal: return Minimap.PinType.Icon4;
                case PinKind.Mine: return Minimap.PinType.Icon2;
                case PinKind.Danger: return Minimap.PinType.Icon0;
                default: return Minimap.PinType.Icon3;
            }
        }

        /// <summary>
        /// Only Home, Portal and Mine come back from Vanilla as themselves. Danger (Icon0) and
        /// every kind stored as Icon3 read back as Generic.
        /// </summary>
        public static PinKind FromVanilla(Minimap.PinType t)
        {
            switch (t)
            {
                case Minimap.PinType.Icon1: return PinKind.Home;
                case Minimap.PinType.Icon4: return PinKind.Portal;
                case Minimap.PinType.Icon2: return PinKind.Mine;
                default: return PinKind.Generic;
            }
        }

        public static int ColorCount { get => Theme.PinColors.Length; }

        /// <summary>
        /// A negative colour becomes 0 and one past the end becomes the last colour.
        /// </summary>
        public static int ClampColor(int c)
        {
            return Mathf.Clamp(c, 0, Theme.PinColors.Length - 1);
        }

        public static Color ColorOf(int c)
        {
            return Theme.PinColors[ClampColor(c)];
        }

        public static string ColorName(int c)
        {
            return Theme.PinColorNames[ClampColor(c)];
        }

        /// <summary>Kinds whose glyph itself takes the colour, not just the disc.</summary>
        static bool Tinted(PinKind k)
        {
            return k == PinKind.Generic || k == PinKind.Home || k == PinKind.Portal
                || k == PinKind.Boss || k == PinKind.Danger || k == PinKind.Quest;
        }

        static Sprite Source(PinKind k)
        {
            switch (k)
            {
                case PinKind.Home: return MapIcons.PinSprite(Minimap.PinType.Icon1);
                case PinKind.Portal: return MapIcons.PinSprite(Minimap.PinType.Icon4);
                case PinKind.Boss: return MapIcons.PinSprite(Minimap.PinType.Boss);
                case PinKind.Danger: return MapIcons.PinDanger();
                case PinKind.Quest: return MapIcons.PinNote();
                case PinKind.Mine: return MapIcons.GameIcon("PickaxeAntler");
                case PinKind.Loot: return MapIcons.GameIcon("piece_chest_wood");
                case PinKind.Dungeon: return MapIcons.GameIcon("CryptKey");
                case PinKind.Ship: return MapIcons.GameIcon("Karve");
                default: return MapIcons.PinSprite(Minimap.PinType.Icon3);
            }
        }

        /// <summary>
        /// The sprite for a kind in a colour. Falls back to the vanilla pin
        /// when ours cannot be made yet; that one is not cached.
        /// </summary>
        public static Sprite Sprite(PinKind k, int color)
        {
            color = ClampColor(color);
            // Count is the stride per kind, so there must be no more than Count pin colours or two
            // kinds share slots. For example, kind value 3 with colour 4 gives slot 34.
            int slot = (int)k * Count + color;
            // A kind value below zero or past the cache gives null, not a fallback sprite.
            if (slot < 0 || slot >= Cache.Length) return null;

            Sprite cached = Cache[slot];
            if (cached != null) return cached;

            // The names for all slots are built once, as the prefix, then the kind name, "_" and
            // the colour index.
            if (_names == null)
            {
                _names = new string[Cache.Length];
                for (int i = 0; i < _names.Length; i++)
                    _names[i] = "MMO_Pin" + ((PinKind)(i / Count)).ToString() + "_" + (i % Count).ToString();
            }

            Color c = Theme.PinColors[color];
            // Tinted kinds get their glyph in the colour lightened 15% toward white; other kinds
            // keep their own glyph colours on the coloured disc.
            Color? tint = Tinted(k) ? Color.Lerp(c, Color.white, 0.15f) : (Color?)null;
            Sprite made = MapIcons.OnDiscTinted(_names[slot], Source(k), c, 7f, tint, "pin kind " + k.ToString());
            if (made != null)
            {
                Cache[slot] = made;
                return made;
            }
            // Nothing is cached here, so the coloured sprite is tried again on the next call.
            return MapIcons.PinSprite(Vanilla(k));
        }

        /// <summary>
        /// This is true only once a coloured sprite has been made; the vanilla fallback never
        /// counts.
        /// </summary>
        public static bool Ready(PinKind k, int color)
        {
            int slot = (int)k * Count + ClampColor(color);
            return slot >= 0 && slot < Cache.Length && Cache[slot] != null;
        }

        public static bool IsOurs(Sprite s)
        {
            // This must match the prefix used for the names in Sprite, or our own pins stop being
            // recognised.
            return s != null && s.texture != null && s.texture.name.StartsWith("MMO_Pin");
        }

        public static readonly PinKind[] All =
        {
            PinKind.Generic, PinKind.Home, PinKind.Portal, PinKind.Mine, PinKind.Boss,
            PinKind.Danger, PinKind.Loot, PinKind.Dungeon, PinKind.Ship, PinKind.Quest
        };

        /// <summary>
        /// This holds Count kinds times Count colours, 10 × 10.
        /// </summary>
        static readonly Sprite[] Cache = new Sprite[100];
    }
}
