/*
 * Holds the prefab chains for each building role of a themed settlement, with named presets built
 * once into a static dictionary when the class is first used. Get resolves a name to a preset,
 * falling back to meadows. For names carrying the bandit prefix it hands off to Bandit, which
 * clones the band's preset, strips its paving, courses and masonry, and caches the result. Callers
 * receive shared instances from both dictionaries, so changing a returned theme's fields changes
 * it for every later caller. Chains lists every non-empty chain, and Roof, Top and Gable choose a
 * piece set by roof pitch.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValheimMMO.World.Builds
{
    /// A visual theme: one prefab chain per role. Every chain is a list of
    /// alternatives separated by '|', ending in base-game pieces, so those
    /// stand in where no other mod is installed.
    public class Theme
    {
        /// <summary>
        /// Every preset overwrites this. Bandit prefixes it, so a clone of forest is named
        /// "bandit:forest".
        /// </summary>
        public string Name = "meadows";

        // Structure, per height class.
        public string Wall = "woodwall";
        /// <summary>
        /// Defaults to the same chain as Wall. The two capital presets differ only in this field.
        /// </summary>
        public string Upper = "woodwall";
        public string Half = "wood_wall_half";
        public string Quarter = "wood_wall_quarter";
        public string Gable45 = "wood_wall_roof_45";
        public string Gable26 = "wood_wall_roof";
        public string Roof45 = "wood_roof_45";
        public string Roof26 = "wood_roof";
        public string Top45 = "wood_roof_top_45";
        public string Top26 = "wood_roof_top";
        public string Pole = "wood_pole2";
        /// <summary>
        /// The default already carries a base-game fallback after the log pole, unlike most
        /// defaults, which are a single piece.
        /// </summary>
        public string BigPole = "wood_pole_log_4|wood_pole2";
        public string Beam = "wood_beam";
        public string Floor = "wood_floor";
        public string Door = "wood_door";
        public string Gate = "wood_gate|wood_fence_gate";
        public string Palisade = "stake_wall";
        public string Fence = "wood_fence";

        // Trim.
        public string Lamp = "piece_groundtorch_wood";
        /// <summary>
        /// Mountain drops the torch fallback and keeps only the floor brazier.
        /// </summary>
        public string Brazier = "piece_brazierfloor01|piece_groundtorch";
        public string Cloth = "piece_cloth_hanging_door";
        public string Carving = "wood_dragon1";

        // Ground, paved within the street, committed within a plot.
        public string StreetPaint = "paved";
        /// <summary>
        /// Only swamp and plains keep this "dirt" default among the presets; the others set it to
        /// null. Every bandit theme sets it back to "dirt".
        /// </summary>
        public string PlotPaint = "dirt";

        /// <summary>
        /// Derived rather than stored. Among the presets, only capital, capital_stone, ashlands and
        /// deepnorth set a Curtain. Bandit nulls Curtain, so no bandit theme is ever Stone.
        /// </summary>
        public bool Stone { get { return !string.IsNullOrEmpty(Curtain); } }

        // Masonry. A theme without a curtain is not a stone theme.
        public string GatePost;   // the post beside the road gate
        public string Corner;     // corner posts
        public string Curtain;    // the stone wall
        public string Merlon;     // the battlement above it
        public string Arch;       // the road gate's opening
        public string Pillar;     // the colonnade
        public string Stair;      // entering the hall
        public string Slab;       // its threshold, its colonnade plinth

        /// <summary>
        /// False by default. Set true by capital, capital_stone, forest, mountain, plains,
        /// mistlands, ashlands and deepnorth. Bandit clears it.
        /// </summary>
        public bool Belts;

        /// The prefix that marks a theme as a bandit camp's. Get recognises the
        /// prefix and delegates to Bandit.
        public const string BanditPrefix = "bandit:";

        /// <summary>
        /// The threshold is 40. A pitch of 26 gets the 26 pieces, while 40 and 45 both get the 45
        /// pieces. Top and Gable below use the same split.
        /// </summary>
        public string Roof(int pitch) { return pitch < 40 ? Roof26 : Roof45; }
        public string Top(int pitch) { return pitch < 40 ? Top26 : Top45; }
        public string Gable(int pitch) { return pitch < 40 ? Gable26 : Gable45; }

        /// <summary>
        /// Get returns these objects themselves rather than copies, and Bandit clones from them.
        /// The meadows entry must exist, because Get falls back to it by key.
        /// </summary>
        static readonly Dictionary<string, Theme> Presets = new Dictionary<string, Theme>
        {
            // No visual change of its own.
            ["meadows"] = new Theme { PlotPaint = null },

            ["capital"] = Capital("capital", "woodwall"),
            ["capital_stone"] = Capital("capital_stone", "stone_wall_2x1|woodwall"),

            ["forest"] = new Theme
            {
                Name = "forest",
                BigPole = "wood_pole_log_4|wood_pole2",
                Pole = "wood_pole_log|wood_pole2",
                Roof45 = "darkwood_roof_45|wood_roof_45", Top45 = "darkwood_roof_top_45|wood_roof_top_45",
                Roof26 = "darkwood_roof|wood_roof", Top26 = "darkwood_roof_top|wood_roof_top",
                StreetPaint = "dirt", Carving = "darkwood_wolf|wood_dragon1",

                // Stone courses around the log house, stone capping of the
                // corner-posts and gate-posts.
                Wall = "stone_wall_2x1|woodwall", Belts = true,
                Corner = "stone_pillar|wood_pole_log",
                GatePost = "stone_pillar|wood_pole_log_4",
                PlotPaint = null,
            },

            ["swamp"] = new Theme
            {
                Name = "swamp",
                Pole = "darkwood_pole|wood_pole2",
                BigPole = "darkwood_pole4|wood_pole_log_4",
                Beam = "darkwood_beam|wood_beam",
                Roof45 = "darkwood_roof_45|wood_roof_45", Top45 = "darkwood_roof_top_45|wood_roof_top_45",
                Roof26 = "darkwood_roof|wood_roof", Top26 = "darkwood_roof_top|wood_roof_top",
                Lamp = "piece_groundtorch_green|piece_groundtorch_wood",
                StreetPaint = "dirt", Carving = "darkwood_raven|wood_dragon1",
            },

            ["mountain"] = new Theme
            {
                Name = "mountain",
                Wall = "stone_wall_2x1|woodwall", Belts = true,
                Pole = "darkwood_pole|wood_pole2", Beam = "darkwood_beam|wood_beam",
                Roof45 = "darkwood_roof_45|wood_roof_45", Top45 = "darkwood_roof_top_45|wood_roof_top_45",
                Roof26 = "darkwood_roof|wood_roof", Top26 = "darkwood_roof_top|wood_roof_top",
                Lamp = "piece_groundtorch|piece_groundtorch_wood",
                Brazier = "piece_brazierfloor01",
                StreetPaint = "paved", Carving = "darkwood_wolf|wood_dragon1",
                Corner = "stone_pillar", GatePost = "stone_pillar",
                PlotPaint = null,
            },

            ["plains"] = new Theme
            {
                Name = "plains",
                Palisade = "stake_wall", StreetPaint = "dirt",
                Lamp = "piece_groundtorch_wood",
                Cloth = "piece_cloth_hanging_door_blue|piece_cloth_hanging_door",

                // A fortified manor: the log house in a stone shell, the
                // gate-posts with it.
                Wall = "stone_wall_2x1|woodwall", Belts = true,
                Corner = "stone_pillar|darkwood_pole",
                GatePost = "stone_pillar|darkwood_pole",
                Pole = "darkwood_pole|wood_pole2", Beam = "darkwood_beam|wood_beam",
                Roof45 = "darkwood_roof_45|wood_roof_45", Top45 = "darkwood_roof_top_45|wood_roof_top_45",
                Roof26 = "darkwood_roof|wood_roof", Top26 = "darkwood_roof_top|wood_roof_top",
            },

            // A dvergr settlement: blackmarble wall, dvergr wood above.
            ["mistlands"] = new Theme
            {
                Name = "mistlands",
                Wall = "blackmarble_2x1x1|piece_dvergr_wood_wall|woodwall",
                Upper = "piece_dvergr_wood_wall|woodwall",
                Corner = "blackmarble_column_1|stone_pillar",
                GatePost = "blackmarble_column_1|stone_pillar",
                Belts = true, PlotPaint = null,
                Pole = "darkwood_pole|wood_pole2",
                Beam = "darkwood_beam|wood_beam",
                Door = "piece_dvergr_wood_door|wood_door",
                Roof45 = "darkwood_roof_45|wood_roof_45",
                Top45 = "darkwood_roof_top_45|wood_roof_top_45",
                Roof26 = "darkwood_roof|wood_roof",
                Top26 = "darkwood_roof_top|wood_roof_top",
                Palisade = "piece_dvergr_stake_wall|stake_wall",
                Lamp = "piece_dvergr_lantern_pole|piece_groundtorch_blue|piece_groundtorch",
                Cloth = "piece_cloth_hanging_door_blue2|piece_cloth_hanging_door",
                StreetPaint = "paved",
            },

            // Grausten walls, ash-wood pitched structure.
            ["ashlands"] = new Theme
            {
                Name = "ashlands",
                Wall = "Piece_grausten_wall_2x2|stone_wall_2x1|woodwall",
                Upper = "ashwood_wall_2x2|woodwall",
                Half = "wood_wall_half", Quarter = "ashwood_quarterwall_1x1|wood_wall_quarter",
                Gable45 = "ashwood_wall_roof_45|wood_wall_roof_45",
                Gable26 = "ashwood_wall_roof_26|wood_wall_roof",
                Roof45 = "piece_grausten_roof_45|darkwood_roof_45|wood_roof_45",
                Top45 = "darkwood_roof_top_45|wood_roof_top_45",
                Roof26 = "darkwood_roof|wood_roof", Top26 = "darkwood_roof_top|wood_roof_top",
                Pole = "ashwood_pole_2m|darkwood_pole|wood_pole2",
                BigPole = "ashwood_pole_2m|darkwood_pole4|wood_pole_log_4",
                Beam = "ashwood_beam_2m|darkwood_beam|wood_beam",
                Floor = "Piece_grausten_floor_2x2|stone_floor_2x2|wood_floor",
                Door = "ashwood_door|wood_door",
                Palisade = "piece_stakewall_blackwood|stake_wall",
                Lamp = "piece_Lavalantern|piece_groundtorch",
                Brazier = "piece_brazierfloor02|piece_brazierfloor01",
                StreetPaint = "paved",

                // A stone city proper: grausten curtain, battlement above it,
                // arched road gate, stone posts, stairs and slabs.
                Curtain = "Piece_grausten_wall_4x2|stone_wall_4x2",
                Merlon = "Piece_grausten_wall_1x2|stone_wall_1x1",
                Arch = "Piece_grausten_wall_arch|stone_arch",
                Corner = "Piece_grausten_pillarbase_medium|stone_pillar",
                Pillar = "stone_pillar", GatePost = "stone_pillar",
                Stair = "stone_stair|wood_stair", Slab = "stone_floor_2x2",
                Belts = true,
                PlotPaint = null,
            },

            ["deepnorth"] = new Theme
            {
                Name = "deepnorth",
                Wall = "stone_wall_2x1|woodwall", Belts = true,
                Pole = "darkwood_pole|wood_pole2", Beam = "darkwood_beam|wood_beam",
                Roof45 = "darkwood_roof_45|wood_roof_45", Top45 = "darkwood_roof_top_45|wood_roof_top_45",
                Roof26 = "darkwood_roof|wood_roof", Top26 = "darkwood_roof_top|wood_roof_top",
                Lamp = "piece_snowlantern|piece_groundtorch",
                StreetPaint = "paved", Carving = "darkwood_wolf|wood_dragon1",

                // Stone throughout.
                Curtain = "stone_wall_4x2|stone_wall_2x1",
                Merlon = "stone_wall_1x1",
                Arch = "stone_arch|stone_wall_2x1",
                Corner = "stone_pillar",
                Pillar = "stone_pillar",
                GatePost = "blackmarble_column_1|stone_pillar",
                Stair = "stone_stair|wood_stair",
                Slab = "stone_floor_2x2",
                PlotPaint = null,
            },
        };

        // Capital and its stone treatment differ in exactly one thing: what the
        // upper walls are made of.
        private static Theme Capital(string name, string upper)
        {
            // Builds a new instance on each call, so capital and capital_stone share no object.
            // Fields not set here keep the class defaults, for example Door, Gate, Palisade, Fence
            // and Cloth. GatePost stays null in both capital presets.
            return new Theme
            {
                Name = name,
                Wall = "stone_wall_2x1|woodwall",
                Upper = upper,
                Half = "stone_wall_2x1|wood_wall_half",
                Quarter = "stone_wall_1x1|wood_wall_quarter",
                Roof45 = "darkwood_roof_45|wood_roof_45",
                Top45 = "darkwood_roof_top_45|wood_roof_top_45",
                Roof26 = "darkwood_roof|wood_roof",
                Top26 = "darkwood_roof_top|wood_roof_top",
                Pole = "darkwood_pole|wood_pole2",
                BigPole = "stone_pillar|darkwood_pole4|wood_pole_log_4",
                Beam = "darkwood_beam|wood_beam",
                Floor = "stone_floor_2x2|wood_floor",
                Carving = "darkwood_wolf|wood_dragon1",
                Lamp = "piece_groundtorch_wood",
                Brazier = "piece_brazierfloor01|piece_groundtorch_wood",
                StreetPaint = "paved",
                PlotPaint = null,
                Corner = "stone_pillar|darkwood_pole",
                Curtain = "stone_wall_4x2|stone_wall_2x1",
                Merlon = "stone_wall_1x1",
                Arch = "stone_arch|stone_wall_2x1",
                Pillar = "stone_pillar",
                Stair = "stone_stair|wood_stair",
                Slab = "stone_floor_2x2",
                Belts = true,
            };
        }

        /// A theme by name; unknown names get meadows.
        public static Theme Get(string name)
        {
            // The prefix check runs before the preset lookup, and a null name skips it. For
            // example, "bandit:plains" becomes Bandit("plains"). A doubled prefix recurses through
            // Bandit again.
            if (name != null && name.StartsWith(BanditPrefix))
                return Bandit(name.Substring(BanditPrefix.Length));
            Theme t;
            // A null name, or one absent from Presets, yields the shared meadows instance. So
            // "tundra" and null both return the same meadows object.
            return name != null && Presets.TryGetValue(name, out t) ? t : Presets["meadows"];
        }

        // A bandit camp keeps its band's theme, but on dirt, without courses or
        // masonry; forest also loses its stone wall and corner posts. Each band
        // is built once and cached.
        static readonly Dictionary<string, Theme> Bandits = new Dictionary<string, Theme>();
        /// <summary>
        /// Keyed by the band string exactly as given. An unknown band still gets its own cache
        /// entry, holding a bandit copy of meadows.
        /// </summary>
        static Theme Bandit(string band)
        {
            Theme t;
            // Repeat calls for the same band return the cached instance, so the clone and its
            // edits happen once per band.
            if (Bandits.TryGetValue(band, out t)) return t;
            // MemberwiseClone makes a shallow copy. All copied fields are strings or bools, so
            // reassigning them on the clone leaves the preset untouched.
            t = (Theme)Get(band).MemberwiseClone();
            // Uses the resolved theme's name, not the band. "bandit:nowhere" falls back to meadows
            // and is named "bandit:meadows".
            t.Name = BanditPrefix + t.Name;
            // Both street and plot paint become dirt, overriding paved streets such as capital's
            // and a null PlotPaint.
            t.PlotPaint = t.StreetPaint = "dirt";
            t.Belts = false;
            // Clearing Curtain makes Stone false. Corner, Pillar and the structural chains
            // survive, so capital's bandit copy still has stone_pillar in Pillar and stone walls
            // in Wall.
            t.Curtain = t.Merlon = t.Arch = t.Stair = t.Slab = t.GatePost = null;
            // Only forest loses its stone wall and corner posts here. Mountain's bandit copy keeps
            // its stone_wall_2x1 wall and stone_pillar corners.
            if (band == "forest") { t.Wall = "woodwall"; t.Corner = null; }
            // The assignment both caches the clone and returns it.
            return Bandits[band] = t;
        }

        /// <summary>
        /// Lists only the presets. Bandit variants live in a separate cache and are never included.
        /// </summary>
        public static IEnumerable<Theme> All { get { return Presets.Values; } }

        // Every prefab chain the theme defines. Belts is a style and Name a
        // label; the rest are chains.
        public IEnumerable<string> Chains()
        {
            // The array follows a fixed order, and the filter drops null and empty entries, so
            // unset masonry fields vanish. Duplicates are kept: in the default theme, Wall and
            // Upper both yield "woodwall".
            return new[] { Wall, Upper, Half, Quarter, Gable45, Gable26, Roof45, Roof26, Top45, Top26,
                       Pole, BigPole, Beam, Floor, Door, Gate, Palisade, Fence,
                       Lamp, Brazier, Cloth, Carving, GatePost, Corner, Curtain, Merlon, Arch,
                       Pillar, Stair, Slab }
                   .Where(c => !string.IsNullOrEmpty(c));
        }
    }
}
