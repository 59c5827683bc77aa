using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ValheimMMO.Guilds
{
    /// <summary>
    /// guildhalls.json: the upgrade ladders and the rules for the hearthstone gate.
    /// The file on disk wins when it reads, is refused loudly when it does not (a bad
    /// file must never leave the server without upgrades).
    /// </summary>
    public class GuildHallDefs
    {
        /// <summary>The rules for calling a hearthstone a guild hall.</summary>
        public class HallRules
        {
            /// <summary>Floors of a multi-floor building that must exist above the stone's (not counting the stone's own floor).</summary>
            public int MinFloors = 0;
            /// <summary>Metres around the hearthstone where pieces count.</summary>
            public float Radius = 20f;
            /// <summary>
            /// Piece counts the hall rules require; Radius above gives the area where pieces count.
            /// </summary>
            public int MinWalls = 12;
            public int MinRoofs = 6;
            public int MinPieces = 40;
            /// <summary>Heat sources around the hearthstone; anywhere inside counts.</summary>
            public List<string> Hearths = new List<string> { "hearth", "fire_pit", "fire_pit_iron", "bonfire" };
            public int MinComfort = 4;
            public float ComfortRadius = 10f;
            /// <summary>Piece prefab prefixes that count as wall / roof / floor.</summary>
            public List<string> WallMatch = new List<string> { "wall" };
            public List<string> RoofMatch = new List<string> { "roof" };
            public List<string> FloorMatch = new List<string> { "floor" };
            /// <summary>Prefab-name keywords that don't count even when they match.</summary>
            public List<string> Exclude = new List<string> { "brazier", "MMO_", "guard_stone", "portal", "banner" };
            /// <summary>Cooldown between free recalls to the hall, in minutes.</summary>
            public float RecallCooldownMinutes = 60f;
            /// <summary>Stand-still cast before the hall recall, in seconds.</summary>
            public float RecallCastSeconds = 10f;
            /// <summary>Cooldown between HearthShard-covered recalls, in minutes.</summary>
            public float ShardCooldownMinutes = 5f;
            /// <summary>Seconds a hearthstone may sit without a guild hall before the bonus lapses.</summary>
            public float LapseGraceSeconds = 30f;
        }

        /// <summary>A guild building piece: usually a palette copy of a vanilla one.</summary>
        public class PieceDef
        {
            public string Prefab;
            /// <summary>Vanilla prefab a missing one is cloned from.</summary>
            public string Base;
            /// <summary>wall | roof | floor (what the hall rules count), or empty.</summary>
            public string Kind;
            public string Name;
            public string Description;
            public string Station = "piece_workbench";
            public Dictionary<string, int> Cost = new Dictionary<string, int>();
            public Dictionary<string, int> Requires = new Dictionary<string, int>();
        }
        /// <summary>A guild inventory item: potions, buff food, HearthShard.</summary>
        public class ItemDef
        {
            public string Prefab;
            public string Base;
            /// <summary>potion | food | item</summary>
            public string Kind;
            public string Name;
            public string Description;
            /// <summary>Food stats and duration.</summary>
            public float Food;
            public float FoodStamina;
            public float FoodRegen;
            public float FoodMinutes;
            public string Station = "piece_workbench";
            public int Stack = 10;
            public int Amount = 1;
            public Dictionary<string, int> Cost = new Dictionary<string, int>();
            public Dictionary<string, int> Requires = new Dictionary<string, int>();
        }

        public class Level
        {
            public long Gold;
            public Dictionary<string, int> Cost = new Dictionary<string, int>();
            public Dictionary<string, int> Requires = new Dictionary<string, int>();
            /// <summary>Crafting-quality chances.</summary>
            public float Uncommon;
            public float Rare;
            /// <summary>Speed multiple for guild refining machines.</summary>
            public float Speed;
            /// <summary>How much farther the chest reaches, in metres.</summary>
            public float ChestRange;
            /// <summary>Free recall cooldown in minutes.</summary>
            public float RecallMinutes;
            /// <summary>Discount on raising and on reforging, as a fraction off the cost.</summary>
            public float Discount;
            /// <summary>Free text, added to the level's description.</summary>
            public string Effect;

            /// <summary>One line for the panel and the console: what this level does.</summary>
            public string Describe()
            {
                List<string> parts = new List<string>();
                // Example: Discount 0.15 and Speed 1.5 give "-15% cost to raise and reforge,
                // refining x1.5"; zero fields are left out, and a level with none set gives an
                // empty string.
                if (Discount > 0f) parts.Add(string.Format("-{0:0}% cost to raise and reforge", Discount * 100f));
                if (Speed > 0f) parts.Add(string.Format("refining x{0:0.##}", Speed));
                if (ChestRange > 0f) parts.Add(string.Format("+{0:0} m chest reach", ChestRange));
                if (RecallMinutes > 0f) parts.Add(string.Format("recall every {0:0} min", RecallMinutes));
                if (!string.IsNullOrEmpty(Effect)) parts.Add(Effect);
                return string.Join(", ", parts.ToArray());
            }
        }

        public class Upgrade
        {
            public string Id;
            public string Name;
            public string Description;
            public List<Level> Levels = new List<Level>();

            /// <summary>
            /// Levels are numbered from 1, so level n is Levels[n - 1] and Max is the top level.
            /// </summary>
            public int Max
            {
                get { return Levels.Count; }
            }
        }

        /// <summary>
        /// Starts as the compiled defaults and is replaced only by a Load that parses.
        /// </summary>
        public static GuildHallDefs Current { get; private set; } = new GuildHallDefs();
        public static string Source { get; private set; } = "defaults";

        public HallRules Hall = new HallRules();
        /// <summary>Guild building pieces (palette copies of a vanilla one).</summary>
        public List<PieceDef> Pieces = new List<PieceDef>();
        /// <summary>Guild potions, buff food and HearthShard.</summary>
        public List<ItemDef> Items = new List<ItemDef>();
        public List<Upgrade> Upgrades = new List<Upgrade>();

        public static Upgrade UpgradeById(string id)
        {
            return Current.Upgrades.FirstOrDefault(
                u => string.Equals(u.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        public static Level At(string id, int level)
        {
            Upgrade u = UpgradeById(id);
            // Level 0 or below, or an unknown id, gives null; a level above Max gives the top
            // level: with 3 levels, At(id, 5) is Levels[2].
            return u != null && level > 0 ? u.Levels[Math.Min(level, u.Max) - 1] : null;
        }

        /// <summary>
        /// Reads guildhalls.json: config folder wins, the copy embedded in the dll is
        /// the fallback, and a file that does not read is refused with the reason in
        /// the log rather than half applied.
        /// </summary>
        public static void Load()
        {
            // Replace makes a list or dictionary in the file take the place of the default instead
            // of adding to it: a Hearths list of one entry leaves one. Unknown keys are skipped.
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                MissingMemberHandling = MissingMemberHandling.Ignore
            };
            string config = Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), "guildhalls.json");
            try
            {
                string json = null;
                if (File.Exists(config))
                {
                    json = File.ReadAllText(config);
                    // Set before parsing, so an error message names the file that failed.
                    Source = config;
                }
                else
                {
                    using (Stream s = typeof(GuildHallDefs).Assembly.GetManifestResourceStream("ValheimMMO.guildhalls.json"))
                    {
                        if (s != null)
                        {
                            using (StreamReader r = new StreamReader(s))
                            {
                                json = r.ReadToEnd();
                            }
                        }
                    }
                    Source = "built in";
                }
                if (json == null)
                {
                    Plugin.Log.LogWarning("Guild halls: no guildhalls.json built in, using defaults");
                    return;
                }
                // A file holding only null reads as the defaults.
                GuildHallDefs d = JsonConvert.DeserializeObject<GuildHallDefs>(json, settings) ?? new GuildHallDefs();
                // An explicit null in the file becomes empty, so readers need no null checks.
                d.Hall = d.Hall ?? new HallRules();
                d.Pieces = d.Pieces ?? new List<PieceDef>();
                d.Items = d.Items ?? new List<ItemDef>();
                // Upgrades without an id or without levels are dropped, so each one kept has Max
                // of at least 1.
                d.Upgrades = (d.Upgrades ?? new List<Upgrade>()).Where(
                    u => !string.IsNullOrEmpty(u.Id) && u.Levels != null && u.Levels.Count > 0).ToList();
                // Current is swapped only after the whole file has parsed and been cleaned; a
                // throw leaves the previous Current in force.
                Current = d;
                Plugin.Log.LogInfo(string.Format(
                    "Guild halls: {0} upgrades, {1} pieces, {2} guild recipes ({3})",
                    d.Upgrades.Count, d.Pieces.Count, d.Items.Count, Source));
            }
            catch (Exception e)
            {
                // Logged only; whatever Current held before stays.
                Plugin.Log.LogError("Guild halls: could not read guildhalls.json (" + Source + "): " + e.Message);
            }
        }
    }
}
