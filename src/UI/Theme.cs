using System.Text;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Palette, sizes and spacing for everything we draw. Colours are 0-1 floats while Unity builds
    /// widgets and the equivalent hex strings sit next to them for rich text in <see cref="Tint"/>.
    /// Sizes are body-sized because Valheim draws small.
    /// </summary>
    public static class Theme
    {
        /// <summary>Border of a profession level cell, a literal 1 px so every screen draws it alike.</summary>
        public const float ProfCellBorderPx = 1f;

        /// <summary>Gap between that border and its icon.</summary>
        public const float ProfCellInsetPx = 3f;

        /// <summary>Profession icon inside the cell.</summary>
        public const float ProfCellIconPx = 22f;

        // ---- colour values, used in markup and in plain text alike ----
        public const string HexGold = "#ffd47a";
        /// <summary>
        /// Each hex is a Color below with its channels times 255. This one, #cc9e54, gives 204/255
        /// = 0.80, 158/255 = 0.62 and 84/255 = 0.33, which are the values of Gold. Change a pair
        /// together, or markup and widgets drift apart.
        /// </summary>
        public const string HexGoldDim = "#cc9e54";
        /// <summary>
        /// #ede3cf is Text: 237, 227 and 207 over 255 give 0.93, 0.89 and 0.81.
        /// </summary>
        public const string HexText = "#ede3cf";
        public const string HexDim = "#ada18c";
        public const string HexMuted = "#807869";
        public const string HexGood = "#73d161";
        public const string HexBad = "#e65242";
        public const string HexWarn = "#ff9e40";
        public const string HexInfo = "#7fccff";
        public const string HexXp = "#b07ae8";

        // ---- type scale ----
        public const int SizeTitle = 32;
        /// <summary>
        /// Point sizes for Text.fontSize. Nothing the player has to read should go below SizeMin.
        /// </summary>
        public const int SizeHeader = 20;
        public const int SizeTab = 18;
        public const int SizeButton = 18;
        public const int SizeButtonSmall = 16;
        public const int SizeBody = 18;
        public const int SizeSmall = 16;
        public const int SizeCaption = 15;
        public const int SizeMin = 15;        // floor for anything the player is expected to read
        public const int SizeHudName = 20;
        public const int SizeHudBar = 16;

        // ---- spacing / geometry ----
        public const float S1 = 8, S2 = 16, S3 = 24, S4 = 32;
        /// <summary>
        /// Pad equals S3, and RowH equals ButtonH, so a 40 px button fills a row without extra
        /// padding.
        /// </summary>
        public const float Pad = 24f;
        public const float RowH = 40f;
        public const float RowTallH = 56f;
        public const float ButtonH = 40f;
        public const float ButtonSmallH = 30f;
        public const float InputH = 36f;
        public const float TabH = 38f;
        public const float FooterH = 72f;

        /// <summary>
        /// The bespoke kit is one design and it scales as one: every slot, plaque, meter and cell is
        /// baked at full size and sits at this factor.
        /// </summary>
        public const float KitScale = 0.82f;

        // ---- Window sizes (width at scale 1.0) ----
        public const float WindowS = 520f;
        /// <summary>
        /// These widths come before any window scale is applied: at 0.85, 680 draws as 578.
        /// </summary>
        public const float WindowM = 680f;
        public const float WindowL = 840f;
        public const float WindowXL = 1040f;

        // ---- fonts ----
        public static Font Norse => GUIManager.Instance.NorseBold ?? GUIManager.Instance.AveriaSerifBold;
        /// <summary>
        /// These are properties, not fields, so each read asks GUIManager for the font. Norse falls
        /// back to AveriaSerifBold when NorseBold is null.
        /// </summary>
        public static Font Body => GUIManager.Instance.AveriaSerif;
        public static Font BodyBold => GUIManager.Instance.AveriaSerifBold;

        // ---- colours, Unity space ----
        public static readonly Color WoodDark   = new Color(0.085f, 0.063f, 0.047f, 1f);
        /// <summary>
        /// Static initialisers run in file order. PinColors and ProfCellBorder further down read
        /// these fields, so they must stay declared after them or they would copy a default,
        /// all-zero colour.
        /// </summary>
        public static readonly Color WoodMid    = new Color(0.18f, 0.128f, 0.088f, 1f);
        public static readonly Color WoodLight  = new Color(0.36f, 0.26f, 0.15f, 1f);
        public static readonly Color Iron       = new Color(0.27f, 0.26f, 0.25f, 1f);
        public static readonly Color IronLight  = new Color(0.52f, 0.50f, 0.47f, 1f);
        public static readonly Color Ink        = new Color(0.03f, 0.025f, 0.02f, 1f);
        public static readonly Color Gold       = new Color(0.80f, 0.62f, 0.33f, 1f);
        public static readonly Color GoldBright = new Color(1.00f, 0.84f, 0.48f, 1f);
        public static readonly Color GoldDim    = new Color(0.50f, 0.38f, 0.20f, 1f);

        // ---- text ----
        public static readonly Color Text      = new Color(0.93f, 0.89f, 0.81f, 1f);
        public static readonly Color TextDim   = new Color(0.68f, 0.63f, 0.55f, 1f);
        public static readonly Color TextMuted = new Color(0.50f, 0.47f, 0.42f, 1f);

        // ---- status ----
        public static readonly Color Good = new Color(0.45f, 0.82f, 0.38f, 1f);
        public static readonly Color Bad  = new Color(0.90f, 0.32f, 0.26f, 1f);
        public static readonly Color Warn = new Color(1.00f, 0.62f, 0.25f, 1f);
        public static readonly Color Info = new Color(0.50f, 0.80f, 1.00f, 1f);

        // ---- the bars ----
        public static readonly Color Health  = new Color(0.22f, 0.70f, 0.20f, 1f);
        public static readonly Color Enemy   = new Color(0.78f, 0.16f, 0.12f, 1f);
        public static readonly Color Rage    = new Color(0.78f, 0.14f, 0.10f, 1f);
        public static readonly Color Mana    = new Color(0.20f, 0.45f, 0.95f, 1f);
        public static readonly Color Focus   = new Color(0.95f, 0.72f, 0.18f, 1f);
        public static readonly Color Renown  = new Color(0.62f, 0.44f, 0.78f, 1f);
        public static readonly Color Stamina = new Color(0.93f, 0.78f, 0.26f, 1f);
        public static readonly Color Eitr    = new Color(0.56f, 0.42f, 0.95f, 1f);

        // ---- progression ----
        public static readonly Color Xp         = new Color(0.58f, 0.30f, 0.88f, 1f);
        public static readonly Color RankNormal = new Color(0.55f, 0.52f, 0.48f, 1f);
        public static readonly Color RankChampion = new Color(1f, 0.45f, 0.25f, 1f);
        public static readonly Color RankBoss     = new Color(0.75f, 0.45f, 1f, 1f);

        /// <summary>Pin colours in picker order; the index is what travels in the wire format.</summary>
        public static readonly Color[] PinColors = new Color[]
        {
            Gold, Bad, Warn, Stamina, Good, Info, Mana, Eitr, Text, IronLight,
        };

        /// <summary>Mirrors <see cref="PinColors"/>, which is sent as an index rather than a name.</summary>
        public static readonly string[] PinColorNames =
        {
            "Gold", "Red", "Orange", "Yellow", "Green", "Sky", "Blue", "Violet", "White", "Iron",
        };

        // ---- character page accents ----
        public static readonly Color FacePrimary   = new Color(0.46f, 0.30f, 0.13f, 1f);
        public static readonly Color FaceSecondary = new Color(0.21f, 0.18f, 0.15f, 1f);
        public static readonly Color FaceDanger    = new Color(0.44f, 0.12f, 0.09f, 1f);
        public static readonly Color RimSecondary  = new Color(0.42f, 0.37f, 0.30f, 1f);
        public static readonly Color RimDanger     = new Color(0.72f, 0.30f, 0.22f, 1f);
        public static readonly Color TextDanger    = new Color(1f, 0.82f, 0.72f, 1f);

        // ---- tabs ----
        // A tab that is not the current one must read as unlit.
        public static readonly Color TabIdle     = new Color(0.17f, 0.14f, 0.12f, 1f);
        public static readonly Color TabRimIdle  = new Color(0.30f, 0.27f, 0.23f, 1f);

        // ---- backdrop tints ----
        public static readonly Color Backdrop     = new Color(0.01f, 0.01f, 0.015f, 0.72f);
        /// <summary>
        /// Alpha 0.72 lets the world show through; 0.94 nearly hides it.
        /// </summary>
        public static readonly Color BackdropDeep = new Color(0.02f, 0.02f, 0.03f, 0.94f);

        // ---- the settings screen's row panel ----
        /// <summary>Black at 32% opacity, so a row darkens what is behind it instead of hiding it.</summary>
        public static readonly Color RowFill = new Color(0f, 0f, 0f, 0.32f);

        // ---- icon tinting ----
        /// <summary>Slot icons are drawn untinted.</summary>
        public static readonly Color SlotTint = Color.white;

        // ---- the profession level cells of the profession screens ----
        // Muted on purpose so the level is what the eye reads.
        public static readonly Color ProfCellBorder = new Color(GoldDim.r, GoldDim.g, GoldDim.b, 0.22f);
        /// <summary>
        /// White at 0.40 keeps the icon's own colours and only fades them.
        /// </summary>
        public static readonly Color ProfCellIcon   = new Color(1f, 1f, 1f, 0.40f);

        // ---- rarity ----

        /// <summary>Unity colour for a rarity, parsed from the canonical table in <see cref="LootRoller"/>.</summary>
        public static Color Rarity(Rarity r)
        {
            // The hex comes from LootRoller, the one table of rarity colours, so rich text and
            // widgets show the same rarity alike.
            ColorUtility.TryParseHtmlString(LootRoller.RarityColor(r), out Color c);
            return c;
        }

        /// <summary>Wraps text in a colour tag. MUST be called on a Text with supportRichText = true.</summary>
        public static string Tint(string text, string hex) => $"<color={hex}>{text}</color>";

        /// <summary>A copper amount formatted for display.</summary>
        public static string GoldText(long amount) => Economy.Format(amount, true);

        /// <summary>
        /// Upper-cases everything outside markup tags so tag names and hex values stay as written:
        /// "&lt;color=#ffd47a&gt;gold&lt;/color&gt; x" becomes
        /// "&lt;color=#ffd47a&gt;GOLD&lt;/color&gt; X".
        /// </summary>
        public static string Caps(string s)
        {
            // Null and empty strings come back unchanged.
            if (string.IsNullOrEmpty(s)) return s;

            // Upper-casing one char always yields one char, so the output length equals the input
            // length.
            var sb = new StringBuilder(s.Length);
            bool inTag = false;

            foreach (char ch in s)
            {
                // '<' opens the tag before its char is appended and '>' closes it after, so both
                // brackets are copied as they are. A '<' with no later '>' leaves the rest of the
                // string as written.
                if (ch == '<')
                    inTag = true;

                // Invariant casing, so the result does not depend on the player's culture.
                sb.Append(inTag ? ch : char.ToUpperInvariant(ch));

                if (ch == '>')
                    inTag = false;
            }

            return sb.ToString();
        }

        /// <summary>
        /// The bridge to the pure renderer: the theme's colours as one struct.
        /// </summary>
        internal static KitPaint.Palette Palette => new KitPaint.Palette
        {
            WoodDark = P(WoodDark), WoodMid = P(WoodMid), Iron = P(Iron),
            IronLight = P(IronLight), Gold = P(Gold), GoldBright = P(GoldBright), Ink = P(Ink),
        };

        /// <summary>
        /// Channel for channel, still 0-1 floats.
        /// </summary>
        static KitPaint.Col P(Color c) => new KitPaint.Col(c.r, c.g, c.b, c.a);
    }
}
