/*
 * Runs gem sockets and the Gemcutting profession from one static table set loaded from gems.json.
 * Load fills tiers, grades, colour families, sources and costs, then builds one stat gem per
 * family, enabled tier and grade, plus metas, specialisation stones and their recipes. Once
 * vanilla prefabs exist, AddItems registers every gem as a tinted Crystal clone. An item's sockets
 * are a custom-data string of gem ids, with empty slots kept. Rolling writes empty sockets on
 * drops; Check/Do pairs validate, charge for and apply setting, extracting and cutting; stat
 * hooks, the worn colour bonus and a save-time Problem check all read that string. Active gates
 * rolling, drops and stats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Guilds;
using ValheimMMO.Professions;
using ValheimMMO.Stats;
using ValheimMMO.World;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Gems sockets and the Gemcutting profession (docs/GEMS.md): every
    /// piece rolls 0 to 3 sockets, gems drop from mining, elites and
    /// bosses, the Gemcutting profession cuts and combines them and the
    /// "Sockets" tab at the salvage and reforge station sets or extracts
    /// them.
    /// </summary>
    public static class Gems
    {
        /// <summary>
        /// Value is "&lt;count&gt;|&lt;id;id;...&gt;" with "-" marking an empty socket. Format
        /// writes it and TryParse reads it.
        /// </summary>
        public const string KeySockets = "ValheimMMO.Sockets";

        /// <summary>
        /// Profession name used for Knows, Skill, SkillUp and perk lookups, and required for
        /// extraction.
        /// </summary>
        public const string Profession = "Gemcutting";
        /// <summary>
        /// Fallback catalyst when the "cutting" section leaves it out.
        /// </summary>
        public const string DefaultCatalyst = "MMO_RoughGem";

        // Stats a gem never carries.
        private static readonly StatType[] BannedStats =
        {
            StatType.Resolve, StatType.MoveSpeed, StatType.DamagePct,
        };

        /// <summary>
        /// Shared empty result for EffectIds, so items without metas allocate nothing.
        /// </summary>
        private static readonly string[] NoIds = new string[0];

        public static void Bind(ConfigFile config)
        {
            // A server-wide config entry under Loot, on by default. Its description is the text
            // players see in the config.
            _enabled = ServerConfig.Bind(config, "Loot", "Gems", true,
                "Gem sockets and the Gemcutting profession (docs/GEMS.md): gear rolls 0-3 sockets, gems drop from Mining finds, elites and bosses, " +
                "the Gemcutting profession cuts and combines them and a Sockets tab at the salvage and reforge station sets them. Off: nothing rolls or drops " +
                "with sockets, gems give no stats and the tab is hidden; items already made keep their data and still pass the save check. On from 0.39.0");
        }
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// False until Bind has run.
        /// </summary>
        public static bool Enabled => _enabled != null && _enabled.Value;

        /// <summary>Gems roll, drop and give stats when enabled in the
        /// config or forced on.</summary>
        public static bool Active => Enabled || ForceOn;
        /// <summary>
        /// Set elsewhere to turn gems on whatever the config says.
        /// </summary>
        public static bool ForceOn;

        /// <summary>One zone's gem tier as gems.json lists it; disabled
        /// tiers are kept as placeholders.</summary>
        public class Tier
        {
            /// <summary>
            /// Zone tier number that gem ids, Reforge.Tier of an item and the featured table are
            /// compared against.
            /// </summary>
            public int Index;
            public int ItemLevel;
            /// <summary>
            /// Base recipe skill for the tier's stat gems in RecipeSkill.
            /// </summary>
            public int Skill;
            /// <summary>
            /// Raw ore a grade-0 cut costs, 2 when not given.
            /// </summary>
            public int OreAmount;
            /// <summary>
            /// A disabled tier goes to Placeholders: no gems are built for it, but BalanceTable
            /// still lists its zone.
            /// </summary>
            public bool Enabled = true;
            public string Zone;
            /// <summary>
            /// Word placed between grade and stone in a gem's name.
            /// </summary>
            public string Adjective;
            /// <summary>
            /// Raw ore a grade-0 cut needs. When empty, the cut costs only the catalyst and gold.
            /// </summary>
            public string Ore;
        }
        /// <summary>A grade of gem. Cut uses the catalyst, combines use the
        /// grade below; the skill offsets keep each cost stepping up.</summary>
        public class Grade
        {
            /// <summary>
            /// Position into Values' grade row and the grade number in ids. DescriptionOf reads 0
            /// as rough, 1 as cut, higher as flawless.
            /// </summary>
            public int Index;
            /// <summary>
            /// Added to the tier's skill in RecipeSkill, so higher grades need more skill.
            /// </summary>
            public int SkillOffset;
            /// <summary>
            /// First word of a stat gem's name.
            /// </summary>
            public string Name;
            public float Share;
        }
        /// <summary>One stat's gem family: its stone, colour and a secondary
        /// stat for the two-stat gems. Values[tier][grade] holds the primary
        /// and the secondary value.</summary>
        public class Family
        {
            public StatType Stat;
            /// <summary>
            /// Second stat of two-stat gems. When the file names none, it is set to Stat itself.
            /// </summary>
            public StatType Secondary;
            /// <summary>
            /// Stone name used in gem names and descriptions.
            /// </summary>
            public string Stone;
            /// <summary>
            /// Colour name, keyed into Colours for the hex tint and counted for the worn bonus.
            /// </summary>
            public string Colour;
            public string About;
            /// <summary>
            /// Per-family step in RecipeSkill and a sort key in FittingInBags.
            /// </summary>
            public int Index;
            /// <summary>
            /// Lowest tier the family has gems in. Lower tiers are skipped both when building and
            /// when dropping.
            /// </summary>
            public int FromTier;
            /// <summary>
            /// Values[tier][grade][0] is the primary and [1] the secondary. Tiers past the last row
            /// reuse the last row.
            /// </summary>
            public int[][][] Values;
        }
        /// <summary>
        /// Enabled tiers in file order. Several lookups index this list by position with the tier
        /// clamped to the last entry.
        /// </summary>
        public static readonly List<Tier> Tiers = new List<Tier>();
        public static readonly List<Tier> Placeholders = new List<Tier>();
        /// <summary>
        /// Per slot name, socket caps by tier, read by CapFor.
        /// </summary>
        public static readonly Dictionary<string, int[]> SlotCaps = new Dictionary<string, int[]>();
        public static readonly List<Grade> Grades = new List<Grade>();
        public static readonly Dictionary<string, string> Colours = new Dictionary<string, string>();
        public static readonly List<Family> Families = new List<Family>();
        public static readonly List<GemDef> All = new List<GemDef>();
        public static readonly Dictionary<string, GemDef> ById = new Dictionary<string, GemDef>();
        public static readonly List<GemRecipe> Recipes = new List<GemRecipe>();
        /// <summary>
        /// Gem count threshold to bonus fraction. It is kept sorted ascending, so BonusFor ends on
        /// the highest threshold reached.
        /// </summary>
        public static readonly SortedDictionary<int, float> ColourSteps = new SortedDictionary<int, float>();
        public static readonly Dictionary<string, Source> Sources = new Dictionary<string, Source>();
        /// <summary>
        /// Per tier, stat families that mining weights up by FeaturedWeight.
        /// </summary>
        public static readonly Dictionary<int, List<StatType>> Featured = new Dictionary<int, List<StatType>>();
        /// <summary>
        /// Per rarity, Uncommon to Epic, the [min, max] socket range from the file.
        /// </summary>
        public static readonly Dictionary<Rarity, int[]> SocketRange = new Dictionary<Rarity, int[]>();
        /// <summary>
        /// Per rarity, the chance of one socket above the minimum when the range allows it.
        /// </summary>
        public static readonly Dictionary<Rarity, float> ExtraChance = new Dictionary<Rarity, float>();
        /// <summary>
        /// Sockets a signature piece has per tier, clamped at both ends and capped by the slot.
        /// </summary>
        public static int[] SignatureByTier = { 1, 2, 2, 3 };
        public static float FeaturedWeight = 3f;
        /// <summary>
        /// Gems of the grade below that one combine takes.
        /// </summary>
        public static int CombineCount = 3;
        public static string Catalyst = DefaultCatalyst;
        /// <summary>
        /// Cut gold by tier, clamped to the last entry.
        /// </summary>
        public static float[] CutGold = { 30, 80, 160, 300 };
        /// <summary>
        /// Combine gold as [result grade − 1][tier], each index clamped.
        /// </summary>
        public static float[][] CombineGold = { new[] { 60f, 150, 300, 600 }, new[] { 200f, 500, 1000, 2000 } };
        /// <summary>
        /// Extraction fee base by tier. ExtractFee scales it by grade and gem kind.
        /// </summary>
        public static float[] ExtractGold = { 100, 200, 400, 800 };
        public static float ExtractGradeFactor = 0.5f;
        /// <summary>
        /// Recipe skill added per family Index.
        /// </summary>
        public static int FamilySkillStep = 2;
        /// <summary>
        /// Problems found during Load. Problems() reports them again.
        /// </summary>
        public static readonly List<string> LoadProblems = new List<string>();

        public class Source
        {
            /// <summary>
            /// Base chance of a stat gem from this source.
            /// </summary>
            public float Chance;
            /// <summary>
            /// Chance used instead on the last kill, when above 0.
            /// </summary>
            public float LastChance;
            /// <summary>
            /// Added per unit of mining skill in OnMined.
            /// </summary>
            public float PerSkill;
            /// <summary>
            /// Separate chance of a meta gem per kill.
            /// </summary>
            public float MetaChance;
            /// <summary>
            /// Weights for grades 0, 1 and 2. The default always yields grade 0.
            /// </summary>
            public float[] GradeChances = { 1f, 0f, 0f };
        }

        /// <summary>
        /// Null for a null or unknown id, which is how empty socket strings read as empty.
        /// </summary>
        public static GemDef Find(string id) => id != null && ById.TryGetValue(id, out var d) ? d : null;
        public static string StatId(StatType s) => s.ToString();

        /// <summary>
        /// Example: Strength, tier 2, grade 1 gives "MMO_Gem_Strength_2_1".
        /// </summary>
        public static string IdOf(StatType stat, int tier, int grade) => $"MMO_Gem_{stat}_{tier}_{grade}";

        /// <summary>
        /// First family with that stat, or null.
        /// </summary>
        public static Family FamilyOf(StatType stat) => Families.FirstOrDefault(f => f.Stat == stat);

        // ------------------------------------------------------------
        // Definitions
        // ------------------------------------------------------------

        public static void Register(string dllDir)
        {
            // A missing file returns before the AddItems hook is added. A parse or load error is
            // logged and the hook is still added, so whatever loaded gets registered.
            try
            {
                var text = DataFiles.Text(Path.Combine(dllDir ?? "", "gems.json"));
                if (text == null)
                {
                    Plugin.Log.LogWarning("Gems: gems.json not found");
                    return;
                }
                Load(JObject.Parse(text));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Gems: could not load gems.json: " + e.Message);
            }
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        /// <summary>
        /// Every table is cleared first, so a reload replaces rather than adds. Fields read through
        /// plain casts throw when missing, and Register catches that.
        /// </summary>
        public static void Load(JObject root)
        {
            Tiers.Clear(); Placeholders.Clear(); SlotCaps.Clear(); Grades.Clear(); Colours.Clear();
            Families.Clear(); All.Clear(); ById.Clear(); Recipes.Clear(); ColourSteps.Clear();
            Sources.Clear(); Featured.Clear(); SocketRange.Clear(); ExtraChance.Clear();
            LoadProblems.Clear();

            // The tier, zone, item level and skill fields are required. OreAmount and enabled have
            // defaults.
            foreach (var t in (root["tiers"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var d = new Tier
                {
                    Index = (int)t["tier"],
                    Zone = (string)t["zone"],
                    Adjective = (string)t["adjective"],
                    ItemLevel = (int)t["itemLevel"],
                    OreAmount = (int?)t["oreAmount"] ?? 2,
                    Skill = (int)t["skill"],
                    Ore = (string)t["ore"],
                    Enabled = (bool?)t["enabled"] ?? true,
                };
                (d.Enabled ? Tiers : Placeholders).Add(d);
            }
            // Grades keep file order. Index picks the grade's column in each family's Values.
            foreach (var g in (root["grades"] as JArray ?? new JArray()).OfType<JObject>())
                Grades.Add(new Grade
                {
                    Index = (int)g["grade"],
                    Name = (string)g["name"],
                    Share = (float)g["share"],
                    SkillOffset = (int)g["skillOffset"],
                });
            foreach (var c in (root["colours"] as JObject ?? new JObject()))
                Colours[c.Key] = (string)c.Value["hex"];
            // Step keys must parse as integers. Others are skipped.
            if (root["colourBonus"]?["steps"] is JObject steps)
                foreach (var kv in steps)
                    if (int.TryParse(kv.Key, out var n)) ColourSteps[n] = (float)kv.Value;

            // A family with an unknown stat is recorded in LoadProblems and skipped. Its values
            // array is read as tier rows of grade rows of [primary, secondary].
            foreach (var f in (root["families"] as JArray ?? new JArray()).OfType<JObject>())
            {
                if (!Enum.TryParse((string)f["stat"], out StatType stat)) { LoadProblems.Add($"family {f["stat"]}: unknown stat"); continue; }
                Families.Add(new Family
                {
                    Stat = stat,
                    Secondary = Enum.TryParse((string)f["secondary"] ?? "", out StatType s) ? s : stat,
                    Stone = (string)f["stone"],
                    Colour = (string)f["colour"],
                    About = (string)f["about"],
                    Index = (int)f["index"],
                    FromTier = Mathf.Max(0, (int?)f["fromTier"] ?? 0),
                    Values = ((JArray)f["values"]).Select(row => ((JArray)row).Select(v => ((JArray)v).Select(x => (int)x).ToArray()).ToArray()).ToArray(),
                });
            }

            if (root["sockets"] is JObject sk)
            {
                // Only Uncommon through Epic are read. Common and Legendary have no socket range,
                // so Roll gives them nothing.
                for (int r = (int)Rarity.Uncommon; r <= (int)Rarity.Epic; r++)
                {
                    var name = ((Rarity)r).ToString();
                    if (sk[name] is { } sr)
                    {
                        SocketRange[(Rarity)r] = new[] { (int)sr["min"], (int)sr["max"] };
                        ExtraChance[(Rarity)r] = (float?)sr["extraChance"] ?? 0f;
                    }
                }
                // Each slot name maps to its caps by tier.
                if (sk["slotCaps"] is JObject caps)
                    foreach (var kv in caps)
                        SlotCaps[kv.Key] = ((JArray)kv.Value).Select(x => (int)x).ToArray();
                if (sk["signatureByTier"] is JArray sig)
                    SignatureByTier = sig.Select(x => (int)x).ToArray();
            }
            // Keys are source names: "mining" for OnMined, and whatever names KillDrops is called
            // with. Non-object entries are skipped.
            if (root["sources"] is JObject src)
                foreach (var kv in (JObject)src)
                {
                    if (!(kv.Value is JObject s))
                        continue;
                    var source = new Source
                    {
                        Chance = (float?)s["chance"] ?? 0f,
                        LastChance = (float?)s["lastChance"] ?? 0f,
                        PerSkill = (float?)s["perSkill"] ?? 0f,
                        MetaChance = (float?)s["metaChance"] ?? 0f,
                    };
                    // A gradeChances list of any length other than three keeps the rough-only
                    // default.
                    if (s["gradeChances"] is JArray gc && gc.Count == 3)
                        source.GradeChances = gc.Select(x => (float)x).ToArray();
                    Sources[kv.Key] = source;
                    // Only the mining source carries the featured weight and featured families.
                    if (kv.Key == "mining")
                    {
                        FeaturedWeight = (float?)s["featuredWeight"] ?? 3f;
                        if (s["featured"] is JObject fm)
                            foreach (var row in fm)
                                if (int.TryParse(row.Key, out var tier))
                                    Featured[tier] = ((JArray)row.Value).Select(x => Enum.TryParse((string)x, out StatType st) ? (StatType?)st : null).Where(x => x.HasValue).Select(x => x.Value).ToList();
                    }
                }
            // Once this section exists, cutGold, combineGold and extractGold must all be present,
            // since they are cast without a fallback.
            if (root["cutting"] is JObject cu)
            {
                Catalyst = (string)cu["catalyst"] ?? DefaultCatalyst;
                CombineCount = (int?)cu["combineCount"] ?? 3;
                CutGold = ((JArray)cu["cutGold"]).Select(x => (float)x).ToArray();
                CombineGold = ((JArray)cu["combineGold"]).Select(r => ((JArray)r).Select(x => (float)x).ToArray()).ToArray();
                ExtractGold = ((JArray)cu["extractGold"]).Select(x => (float)x).ToArray();
                ExtractGradeFactor = (float?)cu["extractGradeFactor"] ?? 0.5f;
                FamilySkillStep = (int?)cu["familySkillStep"] ?? 2;
            }

            // Stat gems: family by tier by grade by a regular recipe.
            foreach (var f in Families)
                foreach (var t in Tiers.Where(t => t.Index >= f.FromTier))
                    foreach (var g in Grades)
                    {
                        // The tier row is clamped to the family's last row. Example: 3 rows and
                        // tier 4 read row 2. The grade index is not clamped.
                        var d = new GemDef
                        {
                            Id = IdOf(f.Stat, t.Index, g.Index),
                            Kind = "stat",
                            Name = g.Name + " " + t.Adjective + " " + f.Stone,
                            Stat = f.Stat,
                            Tier = t.Index,
                            Grade = g.Index,
                            Colour = f.Colour,
                            Index = f.Index,
                            Stone = f.Stone,
                            Value = f.Values[Mathf.Min(t.Index, f.Values.Length - 1)][g.Index][0],
                            Secondary = f.Secondary,
                            SecondaryValue = f.Values[Mathf.Min(t.Index, f.Values.Length - 1)][g.Index][1],
                        };
                        // Skill is set after construction from the family, tier and grade.
                        d.Skill = RecipeSkill(f.Index, t.Index, g.Index);
                        All.Add(d); ById[d.Id] = d;
                    }

            // Metas and specialization stones.
            foreach (var m in (root["metas"] as JArray ?? new JArray()).OfType<JObject>())
            {
                // Metas take the top grade and the "Meta" colour label, and carry an effect id
                // checked later against ItemEffects.
                var d = new GemDef
                {
                    Id = (string)m["id"], Name = (string)m["name"], Kind = "meta",
                    Tier = (int)m["tier"], Grade = Grades.Count - 1, Colour = "Meta",
                    EffectId = (string)m["effect"],
                };
                // An empty or already used id is logged and skipped, so it cannot overwrite a stat
                // gem or an earlier entry.
                if (string.IsNullOrEmpty(d.Id) || ById.ContainsKey(d.Id)) { LoadProblems.Add($"meta {d.Id}: needs a unique id"); continue; }
                All.Add(d); ById[d.Id] = d;
            }
            foreach (var sp in (root["specs"] as JArray ?? new JArray()).OfType<JObject>())
            {
                foreach (var st in (sp["gems"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    // Each stone of a specialisation takes the spec's kind. Only "prismatic" gets
                    // its own colour label, the rest "None".
                    var d = new GemDef
                    {
                        Id = (string)st["prefab"], Name = (string)st["name"],
                        Kind = (string)sp["kind"], Tier = (int)st["tier"],
                        Grade = Grades.Count - 1, Skill = (int)st["skill"],
                        Colour = (string)sp["kind"] == "prismatic" ? "Prismatic" : "None",
                        Spec = (string)sp["id"], Description = (string)st["description"],
                    };
                    if (string.IsNullOrEmpty(d.Id) || ById.ContainsKey(d.Id)) { LoadProblems.Add($"spec stone {d.Id}: needs a unique id"); continue; }
                    All.Add(d); ById[d.Id] = d;
                    // Specialisation recipes are added here. BuildRecipes below adds only the
                    // stat-gem ones.
                    var rec = new GemRecipe { Kind = "spec", Name = d.Name, Result = d, Skill = d.Skill, Spec = d.Spec };
                    foreach (var ing in (st["recipe"] as JArray ?? new JArray()).Select(x => (string)x))
                    {
                        var bits = ing.Split(':');
                        // Ingredients read "prefab:count". A missing or non-numeric count means 1,
                        // so "X:3" costs 3 and "X" costs 1.
                        rec.Cost.Items.Add(new KeyValuePair<string, int>(bits[0], bits.Length > 1 && int.TryParse(bits[1], out var n) ? n : 1));
                    }
                    rec.Cost.Gold = (long)((float?)st["gold"] ?? 0f);
                    Recipes.Add(rec);
                }
            }
            // Runs after all definitions, so combine recipes can name the grade-below ids that
            // exist.
            BuildRecipes();
            // Effects come from the same file. The meta check below runs after them, so it sees
            // these too.
            if (root["effects"] is JArray)
                ItemEffects.AddEffects(root);
            foreach (var d in All.Where(x => x.IsMeta))
                if (ItemEffects.Get(d.EffectId) == null)
                    LoadProblems.Add($"meta gem {d.Id}: unknown effect {d.EffectId}");
            foreach (var p in LoadProblems)
                Plugin.Log?.LogWarning("Gems: " + p);
            Plugin.Log?.LogInfo($"Gems: {Families.Count} families, {All.Count} gems ({All.Count(x => x.IsMeta)} meta, {All.Count(x => x.IsSpec)} specialization), {Recipes.Count} Gemcutting recipes");
        }

        /// <summary>The recipe skill a stat gem costs: its zone's base plus
        /// a per-stat offset plus the grade step.</summary>
        public static int RecipeSkill(int familyIndex, int tier, int grade)
        {
            // Example: tier skill 40, family Index 3, step 2 and grade offset 10 give 40 + 6 + 10
            // = 56. A missing tier or grade counts as 0, and the result is at least 1.
            var t = Tiers.FirstOrDefault(x => x.Index == tier);
            var g = Grades.FirstOrDefault(x => x.Index == grade);
            return Mathf.Max(1, (t?.Skill ?? 0) + FamilySkillStep * familyIndex + (g?.SkillOffset ?? 0));
        }

        /// <summary>Grade 0 is cut with the catalyst and the zone's raw ore;
        /// higher grades combine CombineCount of the grade below, paying its
        /// gold scaled by zone.</summary>
        private static void BuildRecipes()
        {
            foreach (var g in All.Where(x => x.IsStat))
            {
                // The tier is taken by list position, clamped to the last enabled tier.
                var tier = Tiers[Mathf.Min(g.Tier, Tiers.Count - 1)];
                var rec = new GemRecipe { Result = g, Skill = g.Skill, Name = g.Name };
                // Grade 0 is cut from one catalyst plus the tier's ore. Example with default gold:
                // a tier 1 cut costs 80.
                if (g.Grade == 0)
                {
                    rec.Kind = "cut";
                    rec.Cost.Items.Add(new KeyValuePair<string, int>(Catalyst, 1));
                    if (!string.IsNullOrEmpty(tier.Ore))
                        rec.Cost.Items.Add(new KeyValuePair<string, int>(tier.Ore, tier.OreAmount));
                    rec.Cost.Gold = (long)CutGold[Mathf.Min(g.Tier, CutGold.Length - 1)];
                }
                else
                {
                    rec.Kind = "combine";
                    // Higher grades take CombineCount gems of the same stat and tier one grade
                    // down. Example: grade 2 at tier 1 with defaults costs three grade-1 gems and
                    // 500 gold.
                    rec.Cost.Items.Add(new KeyValuePair<string, int>(IdOf(g.Stat, g.Tier, g.Grade - 1), CombineCount));
                    var gold = CombineGold[Mathf.Min(g.Grade - 1, CombineGold.Length - 1)];
                    rec.Cost.Gold = (long)gold[Mathf.Min(g.Tier, gold.Length - 1)];
                }
                Recipes.Add(rec);
            }
        }

        /// <summary>
        /// Lazily yields load problems first, then gems without a name, stat gems without a value
        /// or with an unlisted colour, and recipes outside skill 1 to 300.
        /// </summary>
        public static IEnumerable<string> Problems()
        {
            foreach (var p in LoadProblems) yield return p;
            foreach (var g in All)
            {
                if (string.IsNullOrEmpty(g.Name)) yield return $"{g.Id}: no name";
                if (g.IsStat && g.Value <= 0) yield return $"{g.Id}: no value";
                if (g.IsStat && !Colours.ContainsKey(g.Colour)) yield return $"{g.Id}: colour {g.Colour}";
            }
            foreach (var r in Recipes)
                if (r.Skill < 1 || r.Skill > 300)
                    yield return $"{r.Result.Id}: recipe skill {r.Skill}";
        }

        // ------------------------------------------------------------
        // Items
        // ------------------------------------------------------------

        private static void AddItems()
        {
            // Unsubscribes first, so the items are added once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            // Every gem is a Crystal clone, its icon and model tinted with
            // its colour: rough darkest, flawless brightest.
            var icons = new Dictionary<string, Sprite>();
            var added = 0;
            foreach (var g in All)
            {
                try
                {
                    // Each gem clones the Crystal prefab under its own id.
                    var cfg = new CustomItem(g.Id, "Crystal");
                    var sh = cfg.ItemDrop.m_itemData.m_shared;
                    sh.m_name = g.Name;
                    sh.m_description = DescriptionOf(g);
                    sh.m_itemType = ItemDrop.ItemData.ItemType.Material;
                    sh.m_maxStackSize = 50;
                    sh.m_weight = 0.1f;
                    sh.m_value = 0;
                    sh.m_teleportable = true;
                    // Tinting is skipped on a headless server, where no icons or models are shown.
                    if (!Headless.Is && ColorUtility.TryParseHtmlString(HexOf(g), out var tint))
                        try
                        {
                            // Brightness: 0.70 for grade-0 stat gems, 0.95 for grade 1, 1.20 for
                            // the rest, which covers metas and specialisation stones at the top
                            // grade.
                            var vol = g.Grade == 0 && !g.IsSpec && !g.IsMeta ? 0.70f : g.Grade == 1 ? 0.95f : 1.20f;
                            // Gems sharing a hex and brightness share one tinted sprite through
                            // this cache.
                            var key = HexOf(g) + vol;
                            if (!icons.TryGetValue(key, out var spr))
                                icons[key] = spr = sh.m_icons is { Length: > 0 } base0 && base0[0] is { } i0 ? Reforge.TintedIcon(i0, new Color(tint.r * vol, tint.g * vol, tint.b * vol), "Gem_" + key) : null;
                            if (spr != null)
                                sh.m_icons = new[] { spr };
                            // Model colour channels are capped at 1. The icon tint above is passed
                            // uncapped.
                            Reforge.TintModel(cfg.ItemPrefab, new Color(
                                Mathf.Min(1f, tint.r * vol),
                                Mathf.Min(1f, tint.g * vol),
                                Mathf.Min(1f, tint.b * vol)));
                        }
                        catch (Exception e)
                        {
                            // A failed recolour only logs. The gem is still registered with the
                            // Crystal look.
                            Plugin.Log.LogWarning($"Gems: recolor of {g.Id} failed: {e.Message}");
                        }
                    ItemManager.Instance.AddItem(cfg);
                    added++;
                }
                catch (Exception e)
                {
                    // One gem failing does not stop the others. The count below reports how many
                    // made it.
                    Plugin.Log.LogWarning($"Gems: {g.Id} failed: {e.Message}");
                }
            }
            Plugin.Log.LogInfo($"Gems: {added} gem items registered");
        }

        public static string HexOf(GemDef g)
        {
            // Stat gems use their colour's hex, grey when unlisted. Other kinds get a fixed tint
            // by kind.
            if (g.IsStat) return Colours.TryGetValue(g.Colour, out var h) ? h : "#cccccc";
            return g.Kind == "meta" ? "#e8d9a0" : g.Kind == "prismatic" ? "#e9d8ff" : "#e6c35a";
        }

        /// <summary>
        /// Looks a colour name up in Colours, then falls back to the Prismatic and Meta tints, then
        /// grey.
        /// </summary>
        public static string ColourHex(string colour) =>
            Colours.TryGetValue(colour ?? "", out var h) ? h : colour == "Prismatic" ? "#e9d8ff" : colour == "Meta" ? "#e8d9a0" : "#c8c8c8";

        /// <summary>Item text: what the gem is, what it gives in a socket
        /// and where to set it.</summary>
        public static string DescriptionOf(GemDef g)
        {
            var sb = new StringBuilder();
            switch (g.Kind)
            {
                case "stat":
                    var f = FamilyOf(g.Stat);
                    var grade = g.Grade == 0 ? "rough" : g.Grade == 1 ? "cut" : "flawless";
                    // The zone is taken by tier position, clamped to the last enabled tier.
                    sb.Append($"A {grade} {g.Stone.ToLowerInvariant()} of the {Tiers[Mathf.Min(g.Tier, Tiers.Count - 1)].Zone}. ");
                    // Stat gems need no item to list their stats, so null is passed.
                    sb.Append($"Set in a socket: {string.Join(", ", StatsOf(g, null).Select(kv => Enchants.Text(kv.Key, kv.Value)))} ({f?.About}). {g.Colour} gem.");
                    break;
                case "meta":
                    var fx = ItemEffects.Get(g.EffectId);
                    sb.Append("A meta gem: one to a piece. " + (fx != null ? ItemEffects.Prefix(fx) + fx.Text : ""));
                    break;
                default:
                    sb.Append(g.Description);
                    break;
            }
            // Appended to every kind, including specialisation stones with their own description.
            sb.Append(" Set it with a Gemcutter's Loupe in your bags (Salvage & Reforge, Sockets tab).");
            return sb.ToString();
        }

        // ------------------------------------------------------------
        // Slot data
        // ------------------------------------------------------------

        public static bool TryRead(ItemDrop.ItemData item, out string[] slots)
        {
            // On failure slots is an empty array, so callers can read its length without a null
            // check.
            slots = Array.Empty<string>();
            return item != null && item.m_customData.TryGetValue(KeySockets, out var v) && TryParse(v, out slots);
        }

        public static bool TryParse(string raw, out string[] slots)
        {
            slots = Array.Empty<string>();
            if (string.IsNullOrEmpty(raw)) return false;
            var bits = raw.Split('|');
            // The count must be 0 to 3 and written with invariant-culture digits.
            if (bits.Length != 2 || !int.TryParse(bits[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) || count < 0 || count > 3)
                return false;
            var parts = bits[1].Length == 0 ? Array.Empty<string>() : bits[1].Split(';');
            // The number of ids must match the count. Example: "2|MMO_Gem_Strength_1_0;-" gives
            // that id and "". "0|" gives an empty array. "3|a;b" fails.
            if (parts.Length != count) return false;
            slots = parts.Select(x => x == "-" ? "" : x).ToArray();
            return true;
        }

        /// <summary>
        /// The inverse of TryParse: a null or empty slot is written as "-".
        /// </summary>
        public static string Format(string[] slots) =>
            slots.Length.ToString(CultureInfo.InvariantCulture) + "|" + string.Join(";", slots.Select(s => string.IsNullOrEmpty(s) ? "-" : s));

        public static void Put(ItemDrop.ItemData item, string[] slots)
        {
            // With no slots the key is removed, so a stored sockets string always has at least one
            // socket.
            if (slots == null || slots.Length == 0) item.m_customData.Remove(KeySockets);
            else item.m_customData[KeySockets] = Format(slots);
        }

        /// <summary>
        /// 0 for items without readable sockets.
        /// </summary>
        public static int SocketCount(ItemDrop.ItemData item) => TryRead(item, out var s) ? s.Length : 0;

        /// <summary>
        /// Empty and unknown ids are skipped, so the list can be shorter than the socket count.
        /// </summary>
        public static List<GemDef> GemsOn(ItemDrop.ItemData item)
        {
            var list = new List<GemDef>();
            if (TryRead(item, out var slots))
                foreach (var id in slots)
                    if (Find(id) is { } g)
                        list.Add(g);
            return list;
        }

        /// <summary>The effect ids of the meta gems on the item.</summary>
        public static string[] EffectIds(ItemDrop.ItemData item)
        {
            // Nothing when gems are off, even if the item carries metas.
            if (!Active || item == null || !item.m_customData.ContainsKey(KeySockets)) return NoIds;
            var list = GemsOn(item).Where(g => g.IsMeta).ToList();
            return list.Count == 0 ? NoIds : list.Select(g => g.EffectId).ToArray();
        }

        // ------------------------------------------------------------
        // Rolling, fitting the role
        // ------------------------------------------------------------

        public static bool IsSocketable(ItemDrop.ItemData item)
        {
            // An item with no rarity cannot take sockets.
            if (item == null || !LootRoller.HasRarity(item)) return false;
            var r = LootRoller.GetRarity(item);
            // Only Uncommon up to below Legendary, and never a piece flagged legendary.
            if (r < Rarity.Uncommon || r >= Rarity.Legendary || Legendaries.IsLegendary(item))
                return false;
            if (Quivers.IsQuiver(item) || Cosmetics.CosmeticSlots.Is(item)) return false;
            // Only pieces with a socket slot (or a punch slot) that the
            // enchant pool acts on, or jewellery, get sockets.
            return (SlotOf(item) != null || SocketPunch.SlotOf(item) != default) && (Enchants.IsEnchantable(item) || Jewelry.IsJewelry(item));
        }

        /// <summary>The slot cap key of a piece: caster gear counts as a
        /// weapon, jewellery only as a neck piece, the rest by item type.</summary>
        public static string SlotOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return null;
            // Caster gear counts as a weapon before its item type is looked at.
            if (CasterWeapons.IsCasterGear(item)) return "Weapon";
            if (Jewelry.IsJewelry(item))
                return Jewelry.KindOf(item) == JewelryKind.Neck ? "Neck" : null;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return "Helmet";
                case ItemDrop.ItemData.ItemType.Chest: return "Chest";
                case ItemDrop.ItemData.ItemType.Legs: return "Legs";
                case ItemDrop.ItemData.ItemType.Shield: return "Shield";
                case ItemDrop.ItemData.ItemType.Bow:
                    return "Weapon";
                default: return item.IsWeapon() ? "Weapon" : null;
            }
        }

        public static int CapFor(ItemDrop.ItemData item)
        {
            var slot = SlotOf(item);
            // Example: caps [1, 2, 3] at tier 5 use the last entry, 3. No slot or no caps means 0.
            return slot != null && SlotCaps.TryGetValue(slot, out var caps) && caps.Length > 0
                ? caps[Mathf.Clamp(Reforge.Tier(item), 0, caps.Length - 1)] : 0;
        }

        public static bool IsSignature(ItemDrop.ItemData item) => QuestRewards.DefOf(item)?.Signature == true;

        /// <summary>
        /// -1 marks a non-signature piece. Example: a tier 2 signature piece gets min(cap, 2) with
        /// the default table.
        /// </summary>
        public static int FixedCount(ItemDrop.ItemData item) =>
            IsSignature(item) ? Mathf.Min(CapFor(item), SignatureByTier[Mathf.Clamp(Reforge.Tier(item), 0, SignatureByTier.Length - 1)]) : -1;

        /// <summary>How many sockets a piece may hold: the named item's
        /// fixed count, else its rarity range capped by the slot.</summary>
        public static int MaxFor(ItemDrop.ItemData item)
        {
            if (!IsSocketable(item)) return 0;
            var fixedCount = FixedCount(item);
            // A signature count of 0 still wins over the rarity range.
            if (fixedCount >= 0) return fixedCount;
            // The rarity's maximum, capped by the slot. A rarity without a range gets 0.
            return SocketRange.TryGetValue(LootRoller.GetRarity(item), out var r)
                ? Mathf.Min(r[1], CapFor(item)) : 0;
        }

        /// <summary>The drop's sockets, empty, from its rarity range capped
        /// by the slot; any sockets it had are replaced.</summary>
        public static void Roll(ItemDrop.ItemData item, Rarity rarity)
        {
            // Old sockets are removed even when gems are off or the piece can't take them, so a
            // reroll keeps none.
            item.m_customData.Remove(KeySockets);
            if (!Active || rarity < Rarity.Uncommon || rarity >= Rarity.Legendary || !IsSocketable(item))
                return;
            if (!SocketRange.TryGetValue(rarity, out var r)) return;
            var cap = CapFor(item);
            // The minimum plus one extra when the range allows it and the chance hits, capped by
            // the slot. Example: Rare [1, 2] gives 1 or 2 sockets. The count never goes past min +
            // 1.
            var count = Mathf.Min(cap, r[0] + (r[1] > r[0] && UnityEngine.Random.value < ExtraChance[rarity] ? 1 : 0));
            if (count > 0) Put(item, new string[count].Select(_ => "").ToArray());
        }

        /// <summary>Signature pieces get their fixed count of empty
        /// sockets.</summary>
        public static void RollFixed(ItemDrop.ItemData item)
        {
            // Cleared first, as in Roll.
            item.m_customData.Remove(KeySockets);
            if (!Active) return;
            var count = FixedCount(item);
            if (count > 0 && IsSocketable(item))
                Put(item, new string[count].Select(_ => "").ToArray());
        }

        /// <summary>A raise in rarity tops the piece up to the Rare socket
        /// range without removing sockets, empty or set.</summary>
        public static void OnRaise(ItemDrop.ItemData item)
        {
            // Signature pieces are excluded, since their count is fixed.
            if (!Active || IsSignature(item) || !IsSocketable(item) || !SocketRange.TryGetValue(Rarity.Rare, out var r))
                return;
            TryRead(item, out var slots);
            var cap = CapFor(item);
            // Existing sockets count as a floor, so gems stay set. If the cap is below the current
            // count, the list is written back unchanged.
            var target = Mathf.Min(cap, Mathf.Max(slots.Length, r[0] + (r[1] > r[0] && UnityEngine.Random.value < ExtraChance[Rarity.Rare] ? 1 : 0)));
            if (target == slots.Length) return;
            var list = slots.ToList();
            while (list.Count < target) list.Add("");
            Put(item, list.ToArray());
        }

        /// <summary>Everything the piece's gems can hold: its role's main
        /// stat, the extended pool, Guard on guard-capable pieces and always
        /// stamina, less the banned stats.</summary>
        public static List<StatType> StatOptions(ItemDrop.ItemData item)
        {
            // Unlike Enchants.Options, Balanced pieces also get a main stat, Stamina is always
            // offered, and the banned list is applied last, so a banned main stat drops out too.
            var opts = new List<StatType>();
            if (!IsSocketable(item)) return opts;
            var role = ItemRoles.RoleOf(item);
            if (role != ItemRole.NotGear)
                opts.Add(ItemRoles.MainStat(role, StatFocus.Damage));
            foreach (var s in LootRoller.ExtendedPool(item))
                if (!opts.Contains(s)) opts.Add(s);
            if (LootRoller.CanRollGuard(item) && !opts.Contains(StatType.Guard)) opts.Add(StatType.Guard);
            opts.Add(StatType.Stamina);
            return opts.Where(s => !BannedStats.Contains(s)).Distinct().ToList();
        }

        /// <summary>Why a gem won't fit, or null when it will.</summary>
        public static string FitReason(ItemDrop.ItemData item, GemDef gem, int replacing = -1)
        {
            if (gem == null) return "Not a gem";
            if (!IsSocketable(item)) return "This item has no sockets";
            // A gem from a later zone than the piece's tier is refused.
            if (gem.Tier > Reforge.Tier(item))
                return "A " + Tiers[Mathf.Min(gem.Tier, Tiers.Count - 1)].Zone + " gem is too fine for gear of this zone";
            if (gem.IsMeta)
            {
                if (LootRoller.GetRarity(item) < Rarity.Rare) return "Meta gems need a Rare or Epic piece";
                // The socket being replaced is left out of the count, so swapping one meta for
                // another passes.
                if (TryRead(item, out var have) && have.Where((id, i) => i != replacing).Any(id => Find(id)?.IsMeta == true))
                    return "One meta gem to a piece";
                return null;
            }
            // Specialisation stones pass once the tier check does.
            return gem.IsStat && !StatOptions(item).Contains(gem.Stat) ? StatSheet.Label(gem.Stat) + " doesn't fit this piece" : null;
        }

        /// <summary>Every stat a gem sets: a stat gem its stat and
        /// secondary; prismatic and signet stones the role's main stat at
        /// the top or cut grade, signets stamina too. Metas set none: their
        /// hook is in ItemEffects.</summary>
        public static List<KeyValuePair<StatType, float>> StatsOf(GemDef gem, ItemDrop.ItemData item)
        {
            var list = new List<KeyValuePair<StatType, float>>();
            if (gem == null) return list;
            if (gem.IsStat)
            {
                list.Add(new KeyValuePair<StatType, float>(gem.Stat, gem.Value));
                if (gem.SecondaryValue > 0)
                    list.Add(new KeyValuePair<StatType, float>(gem.Secondary, gem.SecondaryValue));
                return list;
            }
            // Only prismatic and signet stones take their stats from the piece. Other kinds give
            // none.
            if (gem.Kind != "prismatic" && gem.Kind != "signet") return list;
            var role = item != null ? ItemRoles.RoleOf(item) : ItemRole.NotGear;
            // With no item, or a piece without a role, the stat is Resolve.
            var stat = role != ItemRole.NotGear ? ItemRoles.MainStat(role, StatFocus.Damage) : StatType.Resolve;
            int grade = gem.Kind == "prismatic" ? Grades.Count - 1 : 1;
            // The value comes from that stat's family at the stone's tier. It is 0 when no family
            // has the stat.
            list.Add(new KeyValuePair<StatType, float>(stat, ValueAt(stat, gem.Tier, grade)));
            if (gem.Kind == "signet")
                list.Add(new KeyValuePair<StatType, float>(StatType.Stamina, ValueAt(StatType.Stamina, gem.Tier, grade)));
            return list;
        }

        public static float ValueAt(StatType stat, int tier, int grade)
        {
            var f = FamilyOf(stat);
            // Tier and grade are both clamped, grade to 0..2.
            return f == null ? 0f : f.Values[Mathf.Clamp(tier, 0, f.Values.Length - 1)][Mathf.Clamp(grade, 0, 2)][0];
        }

        public static float Bonus(ItemDrop.ItemData item, StatType stat)
        {
            // Items without the sockets key are skipped before reading any gems.
            if (!Active || item == null || !item.m_customData.ContainsKey(KeySockets)) return 0f;
            var sum = 0f;
            foreach (var gem in GemsOn(item))
                foreach (var kv in StatsOf(gem, item))
                    if (kv.Key == stat) sum += kv.Value;
            return sum;
        }

        public static void AddStats(ItemDrop.ItemData item, StatSheet total, float scale = 1f)
        {
            if (!Active || item == null || !item.m_customData.ContainsKey(KeySockets)) return;
            foreach (var gem in GemsOn(item))
                foreach (var kv in StatsOf(gem, item))
                    total[kv.Key] += kv.Value * scale;
        }

        // ------------------------------------------------------------
        // Worn colours and their bonus
        // ------------------------------------------------------------

        public static float BonusFor(int count)
        {
            // Example: steps {2: 0.1, 4: 0.25} give 0 for 1 gem, 0.1 for 3 gems and 0.25 for 5.
            var bonus = 0f;
            foreach (var s in ColourSteps)
                if (count >= s.Key) bonus = s.Value;
            return bonus;
        }

        /// <summary>Worn gems by colour and the prismatic count.</summary>
        public static Dictionary<string, int> WornColours(Player p, out int prismatic)
        {
            prismatic = 0;
            var map = new Dictionary<string, int>();
            if (p == null || p.GetInventory() == null) return map;
            foreach (var item in StatCalculator.EquippedGear(p, p.GetInventory()))
            {
                // Broken gear adds no gems to the count.
                if (DeathSystem.IsBroken(item) || !item.m_customData.ContainsKey(KeySockets)) continue;
                foreach (var gem in GemsOn(item))
                {
                    if (gem.Kind == "prismatic")
                        prismatic++;
                    else if (gem.IsStat)
                        map[gem.Colour] = map.TryGetValue(gem.Colour, out var n) ? n + 1 : 1;
                }
            }
            return map;
        }

        /// <summary>The colour bonus as gear stats: each colour's gem stats
        /// once more, times the step its count plus the prismatic count
        /// reaches.</summary>
        public static void AddWornBonus(Player p, StatSheet total)
        {
            // Sums each colour's gem stats across worn gear, then adds them once more times that
            // colour's step. Example: two gems of one colour at +4 Strength each, plus one
            // prismatic, reach a count of 3. A 3: 0.1 step adds 0.8 Strength.
            if (!Active || p == null || p.GetInventory() == null) return;
            var sheets = new Dictionary<string, Dictionary<StatType, float>>();
            var counts = new Dictionary<string, int>();
            int prismatic = 0;
            foreach (var item in StatCalculator.EquippedGear(p, p.GetInventory()))
            {
                if (DeathSystem.IsBroken(item) || !item.m_customData.ContainsKey(KeySockets)) continue;
                foreach (var gem in GemsOn(item))
                {
                    if (gem.Kind == "prismatic")
                    {
                        prismatic++;
                        continue;
                    }
                    // Metas and non-prismatic stones neither count nor contribute stats.
                    if (!gem.IsStat) continue;
                    counts[gem.Colour] = counts.TryGetValue(gem.Colour, out var c) ? c + 1 : 1;
                    if (!sheets.TryGetValue(gem.Colour, out var s)) sheets[gem.Colour] = s = new Dictionary<StatType, float>();
                    foreach (var stat in StatsOf(gem, item))
                        s[stat.Key] = s.TryGetValue(stat.Key, out var v) ? v + stat.Value : stat.Value;
                }
            }
            foreach (var kv in sheets)
            {
                // Prismatic stones raise every colour's count but add no stats of their own.
                var bonus = BonusFor(counts[kv.Key] + prismatic);
                if (bonus <= 0f) continue;
                foreach (var stat in kv.Value)
                    total[stat.Key] += stat.Value * bonus;
            }
        }

        // ------------------------------------------------------------
        // Display
        // ------------------------------------------------------------

        public static string Tooltip(ItemDrop.ItemData item)
        {
            if (item == null || !TryRead(item, out var slots) || slots.Length == 0) return null;
            var sb = new StringBuilder();
            foreach (var id in slots)
            {
                var gem = Find(id);
                // Empty slots and unknown ids both read as "Empty socket".
                if (gem == null) { sb.Append("<color=#8a8a8a>Empty socket</color>\n"); continue; }
                var hex = ColourHex(gem.Colour);
                var what = gem.IsMeta ? ItemEffects.Prefix(ItemEffects.Get(gem.EffectId)) + ItemEffects.Get(gem.EffectId)?.Text
                    : string.Join(", ", StatsOf(gem, item).Select(kv => Enchants.Text(kv.Key, kv.Value)));
                sb.Append($"<color={hex}>{gem.Name}</color> <color=#c8c8c8>{what}</color>\n");
            }
            if (!Active) sb.Append("<color=#9d9d9d>Gems are not active on this realm yet.</color>\n");
            else
            {
                // The worn summary is for the local player, whoever owns the item shown.
                var worn = WornSummary(Player.m_localPlayer);
                if (worn != null) sb.Append(worn);
            }
            return sb.ToString();
        }

        public static string WornSummary(Player p)
        {
            if (!Active || p == null) return null;
            var map = WornColours(p, out var prismatic);
            // Nothing shown when no stat gem or prismatic stone is worn.
            if (map.Count == 0 && prismatic == 0) return null;
            var cols = string.Join(", ", map.OrderByDescending(kv => kv.Value).Select(kv =>
            {
                var b = BonusFor(kv.Value + prismatic);
                // Each colour's shown count includes the prismatic stones.
                return $"<color={ColourHex(kv.Key)}>{kv.Value + prismatic} {kv.Key}</color>" + (b > 0 ? $" (+{b * 100f:0}%)" : "");
            }));
            // With only prismatic stones worn, that count alone is shown.
            if (prismatic > 0 && map.Count == 0) cols = $"{prismatic} Prismatic";
            return "<color=#c8c8c8>Gems worn: " + cols + ". Next bonus at " +
                   string.Join(", ", ColourSteps.Select(kv => $"{kv.Key} ({kv.Value * 100f:0}%)")) + " of one colour.</color>\n";
        }

        // ------------------------------------------------------------
        // Save check
        // ------------------------------------------------------------

        /// <summary>Why a carried item's sockets don't belong there,
        /// null when they do: unreadable, more than the piece may hold, a
        /// wrong signature count, unknown or unfitting gems and more than
        /// one meta gem.</summary>
        public static string Problem(ItemDrop.ItemData item)
        {
            // An item without the sockets key has nothing to check.
            if (item == null || !item.m_customData.TryGetValue(KeySockets, out var raw)) return null;
            if (!TryParse(raw, out var slots))
                return $"unreadable sockets '{raw}'";
            // An empty but readable socket list passes.
            if (slots.Length == 0) return null;
            if (!IsSocketable(item)) return "sockets on an item that can't hold them";
            // Sockets added by punching raise the limit. A reason from that check is returned as
            // it is.
            var punched = SocketPunch.ExtraSockets(item, out var potionReason);
            if (potionReason != null) return potionReason;
            // Example: a Rare piece allowed 2 with 1 punched may hold 3. Four sockets are
            // reported.
            var max = MaxFor(item) + punched;
            if (slots.Length > max) return $"{slots.Length} sockets on a {LootRoller.GetRarity(item)} item (at most {max})";
            // A signature piece must match its fixed count plus punched sockets exactly.
            if (FixedCount(item) is var f && f >= 0 && slots.Length != f + punched) return $"{slots.Length} sockets on a signature item that has {f + punched}";
            int metas = 0;
            for (int i = 0; i < slots.Length; i++)
            {
                if (string.IsNullOrEmpty(slots[i])) continue;
                var gem = Find(slots[i]);
                if (gem == null) return $"unknown gem '{slots[i]}'";
                // The second meta found is enough to refuse.
                if (gem.IsMeta && ++metas > 1) return "more than one meta gem on one piece";
                var fit = SaveFit(item, gem);
                if (fit != null) return $"{gem.Name}: {fit}";
            }
            return null;
        }

        /// <summary>
        /// The save-time fit rules: the zone tier, Rare or above for metas, and stat gems within
        /// StatOptions. Socketability and the one-meta rule are checked by the caller.
        /// </summary>
        private static string SaveFit(ItemDrop.ItemData item, GemDef gem)
        {
            if (gem.Tier > Reforge.Tier(item)) return "a gem of a finer zone than the piece";
            if (gem.IsMeta) return LootRoller.GetRarity(item) >= Rarity.Rare ? null : "a meta gem on a piece below Rare";
            return gem.IsStat && !StatOptions(item).Contains(gem.Stat) ? $"{gem.Stat} on a piece that can't take it" : null;
        }

        // ------------------------------------------------------------
        // Sockets tab ops and the Gemcutting recipes
        // ------------------------------------------------------------

        public static int Have(Player p, string prefab) => Reforge.CountOf(p, prefab);

        public static List<KeyValuePair<GemDef, int>> FittingInBags(Player p, ItemDrop.ItemData item)
        {
            var list = new List<KeyValuePair<GemDef, int>>();
            if (p == null) return list;
            // Stat gems come before metas, then by tier, family, and grade.
            foreach (var g in All.OrderBy(x => x.IsMeta).ThenBy(x => x.Tier).ThenBy(x => x.Index).ThenBy(x => x.Grade))
            {
                var n = Have(p, g.Id);
                // Only gems held in the bags that FitReason accepts for this piece.
                if (n > 0 && FitReason(item, g) == null) list.Add(new KeyValuePair<GemDef, int>(g, n));
            }
            return list;
        }

        /// <summary>A pending set or pull at a socket; Slot -1 means the
        /// first empty socket.</summary>
        [Serializable]
        public class GemOp
        {
            /// <summary>
            /// Socket sets GemId into Slot. Extract pulls whatever Slot holds.
            /// </summary>
            public GemOpKind Kind;
            public string GemId;
            public int Slot = -1;
        }

        public enum GemOpKind { Socket, Extract }

        /// <summary>
        /// A gem item is known by its drop prefab's name, which is the gem id.
        /// </summary>
        private static GemDef GemOfItem(ItemDrop.ItemData gem) =>
            gem != null && gem.m_dropPrefab != null ? Find(gem.m_dropPrefab.name) : null;

        public static bool CanSocket(Player crafter, ItemDrop.ItemData item, ItemDrop.ItemData gem, out string reason, int slot = -1)
        {
            reason = null;
            if (!Active) { reason = "Gems are off on this server"; return false; }
            var d = GemOfItem(gem);
            if (d == null) { reason = "That is not a gem"; return false; }
            if (item == null || !TryRead(item, out var slots) || slots.Length == 0) { reason = "This piece has no sockets"; return false; }
            // With no slot given, the first empty one is used. If none is empty, the caller must
            // name one.
            if (slot < 0) slot = Array.FindIndex(slots, string.IsNullOrEmpty);
            if (slot < 0) { reason = "No empty socket: choose one to replace (its gem is destroyed)"; return false; }
            if (slot >= slots.Length) { reason = "This piece has no such socket"; return false; }
            if ((reason = FitReason(item, d, slot)) != null) return false;
            // A soulbound gem may only be set by the character it is bound to. A null crafter
            // skips this check.
            if (crafter != null && Binding.IsSoulbound(gem) && !Binding.IsBoundTo(gem, crafter.GetPlayerName()))
            {
                reason = "That gem is soulbound to someone else";
                return false;
            }
            return true;
        }

        /// <summary>The data half of a socketing: sets the gem's id and
        /// binds an Equip-bound piece to the owner when one is named.</summary>
        public static bool ApplySocket(ItemDrop.ItemData item, ItemDrop.ItemData gem, int slot = -1, string ownerName = null)
        {
            // Runs CanSocket without a crafter, so the soulbound check is skipped here.
            if (!CanSocket(null, item, gem, out _, slot)) return false;
            TryRead(item, out var slots);
            if (slot < 0) slot = Array.FindIndex(slots, string.IsNullOrEmpty);
            slots[slot] = GemOfItem(gem).Id;
            Put(item, slots);
            // An Equip-bind piece is bound to the named owner by writing the owner key directly.
            if (Binding.Get(item) == BindType.Equip && !Binding.IsSoulbound(item) && !string.IsNullOrEmpty(ownerName))
                item.m_customData["ValheimMMO.BoundTo"] = ownerName;
            return true;
        }

        /// <summary>Pull needs a Gemcutter.</summary>
        public static bool CanExtract(Player crafter, ItemDrop.ItemData item, int socketIndex, out string reason)
        {
            reason = null;
            if (!Active) { reason = "Gems are off on this server"; return false; }
            // Taking a gem out needs a player who knows Gemcutting.
            if (crafter == null || !Crafting.Knows(crafter, Profession)) { reason = "Only a Gemcutter can take a gem out"; return false; }
            if (item == null || !TryRead(item, out var slots) || socketIndex < 0 || socketIndex >= slots.Length)
            { reason = "This piece has no such socket"; return false; }
            // An empty or unknown id counts as an empty socket.
            if (Find(slots[socketIndex]) == null) { reason = "The socket is empty"; return false; }
            return true;
        }

        /// <summary>Empties a socket and hands back the gem; specialization
        /// stones come back bound on pickup, to the owner when named.</summary>
        public static ItemDrop.ItemData ApplyExtract(ItemDrop.ItemData item, int socketIndex, string ownerName = null)
        {
            if (item == null || !TryRead(item, out var slots) || socketIndex < 0 || socketIndex >= slots.Length)
                return null;
            var gem = Find(slots[socketIndex]);
            if (gem == null) return null;
            // The gem item is made before the socket is cleared, so a failed creation leaves the
            // gem in place.
            var gemItem = ItemCodec.NewItem(gem.Id, 1, 1);
            if (gemItem == null) return null;
            slots[socketIndex] = "";
            Put(item, slots);
            // Specialisation stones return bound on pickup, and to the owner when one is named.
            if (gem.IsSpec)
            {
                Binding.Set(gemItem, BindType.Pickup);
                if (!string.IsNullOrEmpty(ownerName))
                    gemItem.m_customData["ValheimMMO.BoundTo"] = ownerName;
            }
            return gemItem;
        }

        /// <summary>The line a pending gem op shows: the extraction fee, or
        /// the gem a set replaces and whether the piece binds.</summary>
        public static string Preview(ItemDrop.ItemData item, GemOp op)
        {
            if (item == null || op == null) return null;
            TryRead(item, out var slots);
            // The gem at the op's slot, if any, is named as the one replaced or extracted.
            var at = op.Slot >= 0 && op.Slot < slots.Length ? Find(slots[op.Slot]) : null;
            if (op.Kind == GemOpKind.Extract)
                return at != null ? $"Pending: Extract {at.Name} (fee {Economy.Format(ExtractFee(at))})" : null;
            var gem = Find(op.GemId);
            if (gem == null) return null;
            if (at == null && op.Slot < 0)
                at = null;
            return "Pending: Set " + gem.Name + (at != null ? $" (replaces {at.Name}, which is destroyed)" : "") +
                   (Binding.WillBindOnEquip(item) ? ", binds the piece to its owner" : "");
        }

        public static string CheckSocket(Player p, ItemDrop.ItemData item, int slot, string gemId, bool checkStation = true)
        {
            if (!Active) return "Gems are off on this server";
            // Station, tool and item checks shared with reforging come first.
            var bad = Reforge.CommonChecks(p, item, checkStation, ProfessionTools.GemTool, "set gems");
            if (bad != null) return bad;
            if (!TryRead(item, out var slots) || slot < 0 || slot >= slots.Length) return "This piece has no such socket";
            var gem = Find(gemId);
            // FitReason also covers an unknown gem id, so gem is non-null past this line.
            if (FitReason(item, gem, slot) is { } fit) return fit;
            if (Have(p, gemId) < 1) return "You have no " + gem.Name;
            return null;
        }

        public static string DoSocket(Player p, ItemDrop.ItemData item, int slot, string gemId, bool checkStation = true)
        {
            var bad = CheckSocket(p, item, slot, gemId, checkStation);
            if (bad != null) return bad;
            var gem = Find(gemId);
            TryRead(item, out var slots);
            // A gem already in the slot is overwritten and destroyed, not returned.
            var previous = Find(slots[slot]);
            // The gem is taken from the bags before the socket is written, so a failed take leaves
            // the piece unchanged.
            if (!Reforge.TakeOne(p, gemId)) return "Could not take the gem";
            slots[slot] = gemId;
            Put(item, slots);
            // An Equip-bind piece not yet soulbound is bound to the player on setting.
            if (Binding.Get(item) == BindType.Equip && !Binding.IsSoulbound(item))
                Binding.Bind(item, p);
            Reforge.Changed(p, item);
            Plugin.Log.LogInfo($"Gems: {p.GetPlayerName()} set {gem.Name} in {ItemCodec.DisplayName(item)}"
                + (previous != null ? $", destroying {previous.Name}" : ""));
            return null;
        }

        public static long ExtractFee(GemDef g, Player p = null)
        {
            // Example: a tier 1 gem of grade 2 with defaults costs 200 × (1 + 2 × 0.5) = 400,
            // doubled to 800 for metas and specialisation stones. A 10% discount makes it 720.
            var fee = ExtractGold[Mathf.Clamp(g.Tier, 0, ExtractGold.Length - 1)]
                * (1f + g.Grade * ExtractGradeFactor) * (g.IsMeta || g.IsSpec ? 2f : 1f);
            if (p != null) fee *= 1f - GuildHalls.WorkshopDiscount(p);
            return (long)Mathf.Round(fee);
        }

        public static string CheckExtract(Player p, ItemDrop.ItemData item, int slot, bool checkStation = true)
        {
            if (!Active) return "Gems are off on this server";
            var bad = Reforge.CommonChecks(p, item, checkStation, ProfessionTools.GemTool, "take out gems");
            if (bad != null) return bad;
            // CanExtract covers gems off, the Gemcutting check and an empty or missing socket, so
            // the fee below has a gem to price.
            if (!CanExtract(p, item, slot, out var why)) return why;
            TryRead(item, out var slots);
            var fee = ExtractFee(Find(slots[slot]), p);
            if (Gold.Get(p) < fee) return "Missing " + Economy.Format(fee - Gold.Get(p));
            return null;
        }

        public static string DoExtract(Player p, ItemDrop.ItemData item, int slot, bool checkStation = true)
        {
            var bad = CheckExtract(p, item, slot, checkStation);
            if (bad != null) return bad;
            TryRead(item, out var slots);
            var gem = Find(slots[slot]);
            // The fee is paid before the gem comes out.
            if (!Gold.TrySpend(p, ExtractFee(gem, p))) return "Could not pay";
            var gemItem = ApplyExtract(item, slot, p.GetPlayerName());
            if (gemItem == null) return "Could not take the gem out";
            // A full inventory drops the gem just above the player.
            if (!p.GetInventory().AddItem(gemItem))
                ItemDrop.DropItem(gemItem, 1, p.transform.position + Vector3.up, Quaternion.identity);
            Reforge.Changed(p, item);
            Plugin.Log.LogInfo($"Gems: {p.GetPlayerName()} took {gem.Name} out of {ItemCodec.DisplayName(item)}");
            return null;
        }

        /// <summary>A gem stack to the bags, or dropped at the player.
        /// Specialization stones go out bound to the finder; the find is
        /// announced on screen when asked.</summary>
        public static ItemDrop.ItemData Give(Player p, GemDef g, int amount, bool announce = true, string label = "Gem find")
        {
            // A specialisation stone is bound on pickup and bound to the receiver at once.
            var item = ItemCodec.NewItem(g.Id, amount, 1);
            if (item == null || p == null) return null;
            if (g.IsSpec)
            {
                Binding.Set(item, BindType.Pickup);
                Binding.Bind(item, p);
            }
            // What doesn't fit in the bags is dropped at the player, in the full amount.
            if (!p.GetInventory().AddItem(item))
                ItemDrop.DropItem(item, amount, p.transform.position + Vector3.up, Quaternion.identity);
            if (announce)
                p.Message(MessageHud.MessageType.Center,
                    $"<color={ColourHex(g.Colour)}>{label}: {amount}x {g.Name}</color>");
            return item;
        }

        // ------------------------------------------------------------
        // Gemcutting recipes as reforge checkouts
        // ------------------------------------------------------------

        public static IEnumerable<GemRecipe> RecipesFor(Player p) =>
            Recipes.Where(r => r.Spec == null || Specializations.Has(p, r.Spec));

        /// <summary>A recipe's cost as the crafter pays it: gold less the
        /// guild hall's workshop discount.</summary>
        public static ReforgeCost CostOf(Player p, GemRecipe r)
        {
            // A new cost, so the discount doesn't change the recipe's own price.
            var c = new ReforgeCost { Gold = r.Cost.Gold };
            if (p != null) c.Gold = (long)Mathf.Round(c.Gold * (1f - GuildHalls.WorkshopDiscount(p)));
            c.Items.AddRange(r.Cost.Items);
            return c;
        }

        public static string CanCraft(Player p, GemRecipe r, bool checkStation = true)
        {
            if (!Active) return "Gems are off on this server";
            if (p == null || r == null) return "No recipe";
            // Station, profession, specialisation, skill and cost are checked in that order. The
            // first failure is returned.
            if (checkStation && ProfessionTools.Problem(p, ProfessionTools.GemTool, "cut gems") is { } bad) return bad;
            if (!Crafting.Knows(p, Profession)) return "Requires Gemcutting";
            if (r.Spec != null && !Specializations.Has(p, r.Spec))
                return "Requires the " + (ProfessionData.SpecById(r.Spec)?.Name ?? "specialization") + " specialization";
            if (Crafting.Skill(p, Profession) < r.Skill)
                return $"Requires Gemcutting {r.Skill}";
            return Reforge.Missing(p, CostOf(p, r));
        }

        public static string DoCraft(Player p, GemRecipe r, bool checkStation = true)
        {
            var bad = CanCraft(p, r, checkStation);
            if (bad != null) return bad;
            var cost = CostOf(p, r);
            if (!Reforge.Pay(p, cost)) return "Could not pay";
            // The saving perk hands the material items back after payment, but not the gold.
            if (UnityEngine.Random.value < Specializations.Perk(p, Profession, "saving"))
            {
                foreach (var c in cost.Items)
                {
                    var back = ItemCodec.NewItem(c.Key, c.Value, 1);
                    if (back != null) p.GetInventory().AddItem(back);
                }
                p.Message(MessageHud.MessageType.Center, "<color=#5fd35f>Your specialization saved the materials</color>");
            }
            // The double perk gives a second gem of the result.
            int amount = 1 + (UnityEngine.Random.value < Specializations.Perk(p, Profession, "double") ? 1 : 0);
            ProfessionSkill.SkillUp(p, Profession, r.Skill, 1f);
            Give(p, r.Result, amount, true, r.Kind == "combine" ? "Combined" : "Cut");
            // Called without an item, since no piece was changed.
            Reforge.Changed(p, null);
            return null;
        }

        /// <summary>The gem balance numbers as one table.</summary>
        public static object BalanceTable() => new
        {
            caps = SlotCaps,
            rarity = SocketRange.ToDictionary(kv => kv.Key.ToString(), kv => new { min = kv.Value[0], max = kv.Value[1], extraChance = ExtraChance[kv.Key] }),
            signatureByTier = SignatureByTier,
            tiers = Tiers.Concat(Placeholders).OrderBy(t => t.Index).Select(t => t.Zone).ToArray(),
            zonesAll = Tiers.Select(t => t.Zone).ToArray(),
            colourSteps = ColourSteps.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value),
            families = Families.ToDictionary(f => f.Stat.ToString(), f => new { secondary = f.Secondary.ToString(), values = f.Values }),
        };

        // ------------------------------------------------------------
        // Drops
        // ------------------------------------------------------------

        /// <summary>A stat gem of the tier, featured families weighted up
        /// when asked, its grade drawn from the grade chances; null when no
        /// family fits the tier.</summary>
        private static GemDef RandomStatGem(int tier, float[] gradeChances, bool featured, int minGrade = 0)
        {
            // The tier is clamped to the enabled range, so an out-of-range node or kill uses the
            // nearest tier.
            tier = Mathf.Clamp(tier, 0, Tiers.Count - 1);
            var weights = new List<KeyValuePair<Family, float>>();
            Featured.TryGetValue(tier, out var boost);
            // Families that start at or below the tier get weight 1, or FeaturedWeight when
            // featured and listed for the tier.
            foreach (var f in Families.Where(f => f.FromTier <= tier))
                weights.Add(new KeyValuePair<Family, float>(f, featured && boost != null && boost.Contains(f.Stat)
                    ? FeaturedWeight : 1f));
            if (weights.Count == 0) return null;
            // Weighted pick. It starts on the last family, so a rounding leftover after the loop
            // still picks one.
            var roll = UnityEngine.Random.value * weights.Sum(w => w.Value); var family = weights[weights.Count - 1].Key;
            foreach (var w in weights)
            {
                roll -= w.Value;
                if (roll <= 0) { family = w.Key; break; }
            }
            // Example: chances {0.7, 0.25, 0.05} and a draw of 0.8 pass grade 0 and land on grade
            // 1. The 0.0001 floor makes all-zero chances give grade 0.
            var g = UnityEngine.Random.value * Mathf.Max(0.0001f, gradeChances.Sum());
            int grade = 0;
            for (int i = 0; i < gradeChances.Length; i++) { g -= gradeChances[i]; if (g <= 0) { grade = i; break; } }
            // minGrade lifts the result. Find returns null when no gem has that id.
            return Find(IdOf(family.Stat, tier, Mathf.Max(grade, minGrade)));
        }

        /// <summary>A random meta gem at or below the tier; null when
        /// nothing qualifies yet.</summary>
        private static GemDef RandomMeta(int tier)
        {
            // Any meta at or below the tier, picked uniformly.
            var pool = All.Where(g => g.IsMeta && g.Tier <= tier).ToList();
            return pool.Count == 0 ? null : pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        /// <summary>A gem find on mining a node: the mining source's chance
        /// plus its skill and rare-perk share, at the node's tier.</summary>
        public static void OnMined(Player p, string prefab, float unit)
        {
            if (!Active || p == null)
                return;
            if (!Sources.TryGetValue("mining", out var src))
                return;
            // Makes sure the node table is loaded. Prefabs not in it yield no gem.
            ProfessionData.Ensure();
            if (!ProfessionData.Nodes.TryGetValue(prefab ?? "", out var node))
                return;
            // Example: chance 0.02, PerSkill 0.001, unit 50 and a rare perk of 0.1 give 0.02 +
            // 0.05 + 0.05 = 0.12.
            var chance = src.Chance + src.PerSkill * unit + Specializations.Perk(p, "Mining", "rare") * 0.5f;
            if (UnityEngine.Random.value >= chance)
                return;
            // Mining finds use the featured weights. Kill drops do not.
            if (RandomStatGem(node.Tier, src.GradeChances, true) is { } g)
                Give(p, g, 1);
        }

        /// <summary>The gems a kill of the source drops: a stat gem at the
        /// source's chance (the last-kill chance when set) and a meta gem at
        /// its meta chance.</summary>
        public static List<ItemDrop.ItemData> KillDrops(string source, int tier, bool last = false)
        {
            // Returns new items for the caller to place. Nothing is added to the world here.
            var drops = new List<ItemDrop.ItemData>();
            if (!Active || source == null || !Sources.TryGetValue(source, out var src))
                return drops;
            // On a last kill the last-kill chance replaces the normal one when it is above 0.
            if (UnityEngine.Random.value < (last && src.LastChance > 0f ? src.LastChance : src.Chance))
            {
                var g = RandomStatGem(tier, src.GradeChances, false);
                var item = g != null ? ItemCodec.NewItem(g.Id, 1, 1) : null;
                if (item != null) drops.Add(item);
            }
            // The meta roll is independent, so one kill can yield both a stat gem and a meta.
            if (src.MetaChance > 0f && UnityEngine.Random.value < src.MetaChance)
            {
                var m = RandomMeta(tier);
                var item = m != null ? ItemCodec.NewItem(m.Id, 1, 1) : null;
                if (item != null) drops.Add(item);
            }
            return drops;
        }
    }
}
