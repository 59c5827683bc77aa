/*
 * A static tuning table for the economy. Bind registers the switches, and Apply overlays values
 * from the parsed economy.json onto the defaults below. The pricing helpers then read those fields
 * at call time. Coin, trash prices, gear prices and repair costs all start from CurveAt, so a
 * change to the curve or its switch moves all of them together. Snapshot reports the same switches
 * and values as one anonymous object, so it shows whatever Apply last set. The fields are public
 * and mutable, and Apply writes several of them in place, so callers share one live copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Mounts;
using ValheimMMO.World;

namespace ValheimMMO.Currency
{
    /// <summary>
    /// The economy's tuning table, read from economy.json. It holds the income curve and the coin multipliers,
    /// the creature types (humanoids drop coin, beasts drop vendor trash), gear prices, quest XP turned into copper
    /// at the level cap, the dungeon reset cap, floating wreckage, and the repair, mount and flight prices.
    /// Each part has its own switch in the Economy section.
    /// </summary>
    public static class EconomyLevers
    {
        /// <summary>
        /// These stay null until Bind runs. On treats a null entry as enabled, so before Bind every
        /// lever behaves as switched on.
        /// </summary>
        internal static ConfigEntry<bool> CurveOn, CreatureTypesOn, QuestXpGoldOn, ResetLimitOn, WreckageOn, RepairCurveOn, MountPricesOn, FlightFeesOn, TelemetryOn;

        /// <summary>
        /// The fallback curve that CurveAt uses whenever the Curve switch reads off.
        /// </summary>
        public const float OldCurveBase = 0.19f, OldCurveExponent = 1.8f;

        /// <summary>
        /// Registers the nine switches in the Economy section and hooks the mount switch. Call it
        /// before the switch properties are meant to follow the config, because until then they all
        /// read true.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            CurveOn = ServerConfig.Bind(cfg, "Economy", "BalanceCurve", true, "The income curve from economy.json faucets.curve (kill coin, vendor prices of gear, trainer prices and the save check's gold allowance follow it). "
                + "Off: the 0.38 curve, 0.19 x level^1.8");
            CreatureTypesOn = ServerConfig.Bind(cfg, "Economy", "CreatureTypes", true, "Humanoids (outlaws, fulings, draugr...) drop coin, beasts (boars, wolves, deer, greydwarfs...) drop vendor trash worth 1.5x instead (economy.json faucets.creatureTypes, beastTrash); coin rolls 0.8-1.2x with elite 2.5x. "
                + "Off: every creature drops 0.5-1.5x coin, elite 2x");
            QuestXpGoldOn = ServerConfig.Bind(cfg, "Economy", "QuestXpGold", true, "At level 60 quest XP that can no longer be gained turns into copper (economy.json faucets.questXpGold). Off: it is lost");
            ResetLimitOn = ServerConfig.Bind(cfg, "Economy", "DungeonResetLimit", true, "An account may start at most 5 new dungeon runs an hour (economy.json faucets.dungeon). Off: no limit");
            WreckageOn = ServerConfig.Bind(cfg, "Economy", "Wreckage", true, "Floating Wreckage on the coasts: sealed crates with coin and supplies near players at the shore (economy.json faucets.wreckage). Off: none appear");
            RepairCurveOn = ServerConfig.Bind(cfg, "Economy", "RepairCurve", true, "Smith repairs priced by the income curve (economy.json sinks.repair: curve x curveKills x rarity x costMult). Off: the salvage.json price, 20c + 5c per item level");
            MountPricesOn = ServerConfig.Bind(cfg, "Economy", "MountPrices", true, "Riding and mount prices from economy.json sinks.mounts (level 40 about 100g in all, level 60 about 1000g). Off: 45g and 300g riding");
            FlightFeesOn = ServerConfig.Bind(cfg, "Economy", "FlightFees", true, "Valkyrie flight prices from economy.json sinks.flight (base + per metre x mult per leg). Off: 25c + 0.22c a metre");
            // Whenever the switch changes at runtime, MountCatalog.ApplyPrices runs again, so
            // mount prices follow the new setting without a restart.
            MountPricesOn.SettingChanged += (_, __) => MountCatalog.ApplyPrices();
            TelemetryOn = ServerConfig.Bind(cfg, "Economy", "Telemetry", true, "Count gold made and destroyed by source a day (config/ValheimMMO/economy_<world>.json, the Admin API economy_stats)");
        }

        /// <summary>
        /// A missing entry counts as on; otherwise the configured value decides.
        /// </summary>
        static bool On(ConfigEntry<bool> e) { return e == null || e.Value; }
        public static bool Curve { get { return On(CurveOn); } }
        public static bool CreatureTypes { get { return On(CreatureTypesOn); } }
        public static bool XpGold { get { return On(QuestXpGoldOn); } }
        public static bool ResetLimit { get { return On(ResetLimitOn); } }
        public static bool Wreckage { get { return On(WreckageOn); } }
        public static bool RepairCurve { get { return On(RepairCurveOn); } }
        public static bool MountPrices { get { return On(MountPricesOn); } }
        public static bool FlightFees { get { return On(FlightFeesOn); } }
        public static bool Telemetry { get { return On(TelemetryOn); } }

        // ---- the curve and the multipliers ----

        public static float CurveBase = 0.5104f, CurveExponent = 1.9f;

        /// <summary>Coin an enemy of this level pays: the income curve at that level.</summary>
        public static float CurveAt(int level)
        {
            // The level is clamped to 1..99 and the result is floored at 1, so level 0 or below
            // prices like level 1, and tiny results become 1. At level 60 the new curve gives
            // 0.5104 x 60^1.9, about 1220, while the old one gives 0.19 x 60^1.8, about 302.
            return Curve ? Mathf.Max(1f, CurveBase * Mathf.Pow(Mathf.Clamp(level, 1, 99), CurveExponent))
                : Mathf.Max(1f, OldCurveBase * Mathf.Pow(Mathf.Clamp(level, 1, 99), OldCurveExponent));
        }

        /// <summary>
        /// Apply keeps these non-negative and keeps CoinMax at least CoinMin. Coin only uses
        /// DropMult; the roll arrives already drawn.
        /// </summary>
        public static float CoinMin = 0.8f, CoinMax = 1.2f, DropMult = 1f, BeastCoin = 0f;
        public static float RankNormal = 1f, RankElite = 2.5f, RankChampion = 5f, RankBoss = 10f;

        /// <summary>
        /// The boss flag overrides the rank, so an elite boss pays RankBoss (10) rather than an
        /// elite or stacked multiplier.
        /// </summary>
        public static float RankMult(MobRank rank, bool boss)
        {
            if (boss) return RankBoss;
            return rank == MobRank.Elite ? RankElite : rank == MobRank.Champion ? RankChampion : RankNormal;
        }

        // ---- creature types ----

        public static List<string> Humanoid = new List<string> { "MMO_Human_*", "Goblin*", "Draugr*", "Skeleton*", "Dverger*", "Charred*", "Fenring_Cultist*" };
        /// <summary>
        /// Entries without a trailing star, such as Deer, Neck and Troll, match only that exact
        /// prefab name.
        /// </summary>
        public static List<string> Beast = new List<string> { "Boar*", "Deer", "Wolf*", "Lox*", "Neck", "Greydwarf*", "Troll" };
        /// <summary>
        /// Faction names are looked up case-insensitively. Only the value "beast" makes a creature
        /// a beast, and any other value counts as humanoid.
        /// </summary>
        public static Dictionary<string, string> Factions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            { { "Undead", "humanoid" }, { "Dverger", "humanoid" }, { "AnimalsVeg", "beast" }, { "SeaMonsters", "beast" } };
        public static string DefaultType = "humanoid";

        static bool Matches(string prefab, string pattern)
        {
            // A trailing star means a case-insensitive prefix match. A pattern that is just a star
            // has an empty prefix and so matches every prefab. Without a star, the whole name must
            // be equal, ignoring case.
            return pattern.EndsWith("*")
                ? prefab.StartsWith(pattern.Substring(0, pattern.Length - 1), StringComparison.OrdinalIgnoreCase)
                : string.Equals(prefab, pattern, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks run in a fixed order: humanoid patterns, then beast patterns, then faction, then
        /// DefaultType. A prefab matching both lists is therefore a humanoid.
        /// </summary>
        public static bool IsBeast(string prefab, string faction)
        {
            // A null prefab becomes empty, which only a bare star pattern can match, so the
            // decision falls to faction or default.
            prefab = prefab ?? "";
            if (Humanoid.Any(p => Matches(prefab, p))) return false;
            if (Beast.Any(p => Matches(prefab, p))) return true;
            if (!string.IsNullOrEmpty(faction) && Factions.TryGetValue(faction, out string f))
                return f == "beast";
            return DefaultType == "beast";
        }

        /// <summary>Coin of one kill: the curve at the level x the roll x the rank multiplier x the drop mult.</summary>
        public static float Coin(int level, MobRank rank, bool boss, float roll)
        {
            // Example: a level 60 elite with roll 1 and DropMult 1 gives about 1220 x 2.5, roughly
            // 3050 coppers. The result is not rounded here.
            return CurveAt(level) * roll * RankMult(rank, boss) * DropMult;
        }

        // ---- vendor trash (what beasts drop) ----

        // One trash sells for TrashUnitKills humanoid kills' pay at its item level.
        public sealed class TrashItem
        {
            public string Prefab;
            public string Name;
            public int ItemLevel;
        }

        /// <summary>
        /// TrashValueMult scales how much a beast's trash is worth next to the humanoid coin.
        /// TrashUnitKills scales each trash item's sell price.
        /// </summary>
        public static float TrashValueMult = 1.5f, TrashUnitKills = 1f;
        public static List<TrashItem> TrashItems = new List<TrashItem>
        {
            new TrashItem { Prefab = "MMO_Trash_Meadows", Name = "Cracked Tusk", ItemLevel = 4 },
            new TrashItem { Prefab = "MMO_Trash_BlackForest", Name = "Matted Fur Tuft", ItemLevel = 12 },
            new TrashItem { Prefab = "MMO_Trash_Swamp", Name = "Leech-Gnawed Hide", ItemLevel = 22 },
            new TrashItem { Prefab = "MMO_Trash_Mountain", Name = "Frost-Bitten Fang", ItemLevel = 31 },
            new TrashItem { Prefab = "MMO_Trash_Plains", Name = "Sun-Bleached Horn", ItemLevel = 40 },
            new TrashItem { Prefab = "MMO_Trash_Mistlands", Name = "Shimmering Chitin", ItemLevel = 48 },
            new TrashItem { Prefab = "MMO_Trash_Ashlands", Name = "Cinder Scale", ItemLevel = 55 },
            new TrashItem { Prefab = "MMO_Trash_DeepNorth", Name = "Rime Antler", ItemLevel = 59 },
        };

        /// <summary>The last trash whose item level is at most three above the level (the first one if none is).</summary>
        public static TrashItem TrashFor(int level)
        {
            // This relies on TrashItems being sorted by ascending ItemLevel, as the defaults are
            // and as Apply enforces, so the last match is the highest level allowed. Example:
            // level 20 allows item levels up to 23, which picks the Swamp item (22). An empty list
            // returns null.
            TrashItem best = TrashItems.FirstOrDefault();
            foreach (var t in TrashItems)
                if (t.ItemLevel <= level + 3) best = t;
            return best;
        }

        public static TrashItem TrashByPrefab(string prefab)
        {
            // Returns null when no item has that prefab, and TrashPrice turns null into 0.
            return TrashItems.FirstOrDefault(t => string.Equals(t.Prefab, prefab, StringComparison.OrdinalIgnoreCase));
        }

        public static int TrashPrice(TrashItem t)
        {
            // Example: the Swamp item at level 22 gives 0.5104 x 22^1.9, about 181, times
            // TrashUnitKills 1, so it sells for 181 coppers. Any price is at least 1.
            return t == null ? 0 : Mathf.Max(1, Mathf.RoundToInt(CurveAt(t.ItemLevel) * TrashUnitKills));
        }

        /// <summary>How many trash a beast drops in place of the humanoid coin; the fraction is rolled.</summary>
        public static int TrashCount(float humanoidCoin, TrashItem t, float roll01)
        {
            if (t == null) return 0;
            // Example: with humanoid coin 200, the worth is 1.5 x 200 / 181, about 1.66 items.
            // That drops 1, plus a second when roll01 is below 0.66, so the average stays near the
            // fraction. The Max(1, ...) guards the division against a zero price.
            float worth = TrashValueMult * humanoidCoin / Mathf.Max(1, TrashPrice(t));
            int whole = Mathf.FloorToInt(worth);
            return whole + (roll01 < worth - whole ? 1 : 0);
        }

        // ---- gear faucets (vendor, humanoid drops) ----

        public static float KillsPerItem = 6f, SlotScale = 1.14f;
        /// <summary>
        /// Quality multipliers indexed by rarity. GearPrice clamps the index, so rarities above the
        /// last slot use the last multiplier and negative ones use the first.
        /// </summary>
        public static float[] Quality = { 1f, 1.5f, 2.5f, 4f, 6f };

        /// <summary>Sell price of one item level in coppers: KillsPerItem x the humanoid kill pay at that level x quality x slot weight.</summary>
        public static int GearPrice(int itemLevel, int rarity, float slotWeight)
        {
            // Example: item level 22, rarity 1 and slot weight 1 give about 181.4 x 6 x 1.5, which
            // is 1632.6 and rounds to 1633 coppers. SlotScale is not read here, so the caller has
            // to fold it into slotWeight if wanted.
            return Mathf.Max(1, Mathf.RoundToInt(CurveAt(itemLevel) * KillsPerItem * Quality[Mathf.Clamp(rarity, 0, Quality.Length - 1)] * slotWeight));
        }

        // ---- quest XP at level 60, copper ----

        public static int XpGoldMinLevel = 60;
        public static float CopperPer100Xp = 44f;

        public static long QuestXpGold(long xp, int level)
        {
            // Yields copper only when the switch is on, the level has reached XpGoldMinLevel and
            // the XP is positive; otherwise it yields 0. The maths runs in double and then
            // truncates. Example: 1000 XP at level 60 gives 1000 x 44 / 100 = 440 copper.
            return XpGold && level >= XpGoldMinLevel && xp > 0 ? (long)(xp * (double)CopperPer100Xp / 100d) : 0L;
        }

        // ---- dungeon reset cap ----

        public static int ResetsPerWindow = 5, ResetWindowMinutes = 60;
        /// <summary>
        /// Loaded from faucets.dungeon and reported by Snapshot; this class does not read it
        /// otherwise.
        /// </summary>
        public static float CompletionMult = 1f;

        // ---- floating wreckage ----

        public static float WreckCoinKills = 20f, WreckSupplyKills = 10f, WreckSearchRadius = 250f;
        /// <summary>
        /// Apply keeps the respawn time at 1..10000 minutes, the hourly cap at 0..1000 and the
        /// nodes per coast at 0..20.
        /// </summary>
        public static int WreckRespawnMinutes = 30, WreckMaxPerHour = 6, WreckNodesPerCoast = 3;

        // ---- repair, death, mounts, flight ----

        public static float RepairCurveKills = 4f, RepairCostMult = 1f, DeathLoss = 0.1f;

        /// <summary>Cost of a full repair at this item level: the curve x curve kills x rarity factor x endgame factor x the effective repair mult.</summary>
        public static float RepairFull(int itemLevel, float rarityFactor, float endgameFactor)
        {
            // Returns an unrounded float, and this method does not check the RepairCurve switch.
            // Example: item level 60 with both factors and the governor multiplier at 1 gives
            // about 1220 x 4, roughly 4880.
            return CurveAt(itemLevel) * RepairCurveKills * rarityFactor * endgameFactor * EconomyGovernor.EffectiveRepairMult;
        }

        /// <summary>
        /// Parallel arrays where index 0 is tier 1 and index 1 is tier 2. Apply overwrites their
        /// elements in place and never resizes them.
        /// </summary>
        public static long[] RidingPrice = { 950000L, 9500000L };
        public static int[] RidingLevel = { 40, 60 };
        /// <summary>
        /// Mount keys are compared case-insensitively. Apply merges into this dictionary, so mounts
        /// missing from the JSON keep these prices.
        /// </summary>
        public static Dictionary<string, long> MountPrice = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase)
            { { "lox", 50000L }, { "asksvin", 80000L }, { "frost_lox", 500000L }, { "ember_asksvin", 600000L } };

        public static float FlightLegBase = 25f, FlightPerMetre = 0.22f, FlightMult = 1f;

        /// <summary>One Valkyrie hop: base + per metre, all times the flight mult.</summary>
        public static int FlightLeg(float metres)
        {
            // Example: a 1000 m hop costs (25 + 1000 x 0.22) x 1 = 245, rounded to the nearest
            // whole coin.
            return Mathf.RoundToInt((FlightLegBase + metres * FlightPerMetre) * FlightMult);
        }

        /// <summary>
        /// Each section and key is optional. A missing key falls back to the current field value,
        /// so Apply layers on top of whatever was applied before instead of resetting to defaults.
        /// Values outside the ranges below are clamped, and non-positive values passed through Pos
        /// are ignored.
        /// </summary>
        internal static void Apply(JObject root)
        {
            var f = root["faucets"] as JObject;
            if (f != null)
            {
                if (f["curve"] is JObject c)
                {
                    CurveBase = Pos((float?)c["base"], CurveBase);
                    // The exponent is kept within 1..3, so an extreme value cannot flatten or blow
                    // up every price built on the curve.
                    CurveExponent = Mathf.Clamp((float?)c["exponent"] ?? CurveExponent, 1f, 3f);
                }
                if (f["coin"] is JObject cn)
                {
                    CoinMin = Mathf.Max(0f, (float?)cn["randomMin"] ?? CoinMin);
                    // CoinMax is raised to CoinMin when the JSON sets it lower, so the range never
                    // inverts.
                    CoinMax = Mathf.Max(CoinMin, (float?)cn["randomMax"] ?? CoinMax);
                    DropMult = Mathf.Clamp((float?)cn["dropMult"] ?? DropMult, 0f, 10f);
                    BeastCoin = Mathf.Clamp((float?)cn["beastCoin"] ?? BeastCoin, 0f, 10f);
                    if (cn["rank"] is JObject r)
                    {
                        RankNormal = Pos((float?)r["normal"], RankNormal);
                        RankElite = Pos((float?)r["elite"], RankElite);
                        RankChampion = Pos((float?)r["champion"], RankChampion);
                        RankBoss = Pos((float?)r["boss"], RankBoss);
                    }
                }
                if (f["creatureTypes"] is JObject ct)
                {
                    // A present array replaces the whole list, and null or empty entries are
                    // dropped. An empty array leaves no patterns, so matching falls through to
                    // faction and DefaultType.
                    if (ct["humanoid"] is JArray h) Humanoid = h.Select(x => (string)x).Where(x => !string.IsNullOrEmpty(x)).ToList();
                    if (ct["beast"] is JArray b) Beast = b.Select(x => (string)x).Where(x => !string.IsNullOrEmpty(x)).ToList();
                    if (ct["factions"] is JObject fa)
                        Factions = fa.Properties().ToDictionary(p => p.Name, p => (string)p.Value, StringComparer.OrdinalIgnoreCase);
                    string def = (string)ct["default"];
                    // Values other than "beast" or "humanoid" are ignored, and the previous
                    // default stays.
                    if (def == "beast" || def == "humanoid") DefaultType = def;
                }
                if (f["beastTrash"] is JObject bt)
                {
                    TrashValueMult = Mathf.Clamp((float?)bt["valueMult"] ?? TrashValueMult, 0f, 10f);
                    TrashUnitKills = Pos((float?)bt["unitKills"], TrashUnitKills);
                    // An empty or missing array keeps the current items. Entries without a prefab
                    // are dropped, a missing name falls back to the prefab, and levels are clamped
                    // to 1..60. The list is then sorted by level, which TrashFor depends on.
                    if (bt["items"] is JArray its && its.Count > 0)
                        TrashItems = its.Select(i => new TrashItem
                            { Prefab = (string)i["prefab"], Name = (string)i["name"] ?? (string)i["prefab"], ItemLevel = Mathf.Clamp((int?)i["itemLevel"] ?? 1, 1, 60) })
                            .Where(i => !string.IsNullOrEmpty(i.Prefab)).OrderBy(i => i.ItemLevel).ToList();
                }
                if (f["vendorTrash"] is JObject vt)
                {
                    KillsPerItem = Pos((float?)vt["killsPerItem"], KillsPerItem);
                    SlotScale = Pos((float?)vt["slotScale"], SlotScale);
                    var q = vt["quality"] is JArray qa ? qa.Select(x => (float)x).ToArray() : null;
                    // The quality table is swapped only for an array of at least five entries that
                    // are all positive; otherwise the old table stays.
                    if (q != null && q.Length >= 5 && q.All(x => x > 0f)) Quality = q;
                }
                if (f["questXpGold"] is JObject xg)
                {
                    XpGoldMinLevel = Mathf.Clamp((int?)xg["minLevel"] ?? XpGoldMinLevel, 1, 99);
                    CopperPer100Xp = Mathf.Clamp((float?)xg["copperPer100Xp"] ?? CopperPer100Xp, 0f, 100000f);
                }
                if (f["dungeon"] is JObject d)
                {
                    ResetsPerWindow = Mathf.Clamp((int?)d["resetsPerWindow"] ?? ResetsPerWindow, 1, 1000);
                    ResetWindowMinutes = Mathf.Clamp((int?)d["windowMinutes"] ?? ResetWindowMinutes, 1, 1440);
                    CompletionMult = Mathf.Clamp((float?)d["completionMult"] ?? CompletionMult, 0f, 100f);
                }
                if (f["wreckage"] is JObject w)
                {
                    WreckCoinKills = Mathf.Max(0f, (float?)w["coinKills"] ?? WreckCoinKills);
                    WreckSupplyKills = Mathf.Max(0f, (float?)w["supplyKills"] ?? WreckSupplyKills);
                    WreckRespawnMinutes = Mathf.Clamp((int?)w["respawnMinutes"] ?? WreckRespawnMinutes, 1, 10000);
                    WreckMaxPerHour = Mathf.Clamp((int?)w["maxPerHour"] ?? WreckMaxPerHour, 0, 1000);
                    WreckNodesPerCoast = Mathf.Clamp((int?)w["nodesPerCoast"] ?? WreckNodesPerCoast, 0, 20);
                    WreckSearchRadius = Mathf.Clamp((float?)w["searchRadius"] ?? WreckSearchRadius, 50f, 1000f);
                }
            }
            var sinks = root["sinks"] as JObject;
            if (sinks != null)
            {
                if (sinks["repair"] is JObject rp)
                {
                    RepairCurveKills = Pos((float?)rp["curveKills"], RepairCurveKills);
                    RepairCostMult = Mathf.Clamp((float?)rp["costMult"] ?? RepairCostMult, 0f, 100f);
                    DeathLoss = Mathf.Clamp((float?)rp["deathLoss"] ?? DeathLoss, 0f, 1f);
                }
                if (sinks["mounts"] is JObject m)
                {
                    if (m["riding"] is JArray riding)
                        foreach (var r in riding)
                        {
                            int tier = (int?)r["tier"] ?? 0;
                            // Only tiers 1 up to the array length are applied, and other tier
                            // numbers are skipped. Prices are floored at 0 and levels are clamped
                            // to 1..60.
                            if (tier >= 1 && tier <= RidingPrice.Length)
                            {
                                RidingPrice[tier - 1] = Math.Max(0L, (long?)r["price"] ?? RidingPrice[tier - 1]);
                                RidingLevel[tier - 1] = Mathf.Clamp((int?)r["level"] ?? RidingLevel[tier - 1], 1, 60);
                            }
                        }
                    if (m["mounts"] is JObject mo)
                        foreach (var p in mo.Properties()) MountPrice[p.Name] = Math.Max(0L, (long)p.Value);
                }
                if (sinks["flight"] is JObject fl)
                {
                    FlightLegBase = Mathf.Max(0f, (float?)fl["legBase"] ?? FlightLegBase);
                    FlightPerMetre = Mathf.Max(0f, (float?)fl["perMetre"] ?? FlightPerMetre);
                    FlightMult = Mathf.Clamp((float?)fl["mult"] ?? FlightMult, 0f, 100f);
                }
            }
        }

        /// <summary>
        /// Missing, zero or negative values keep the fallback, so these fields never become
        /// non-positive through Apply.
        /// </summary>
        static float Pos(float? v, float fallback) { return v.HasValue && v.Value > 0f ? v.Value : fallback; }

        /// <summary>
        /// at60 and each trash item's copper are computed through CurveAt at the time of the call,
        /// so they follow the current Curve switch. The bank section takes its values from
        /// EconomyRules.
        /// </summary>
        public static object Snapshot()
        {
            return new
            {
                economy = new { curve = Curve, creatureTypes = CreatureTypes, questXpGold = XpGold, dungeonReset = ResetLimit, wreckage = Wreckage, repairCurve = RepairCurve, mountPrices = MountPrices, flightFees = FlightFees, telemetry = Telemetry },
                curve = new { @base = CurveBase, exponent = CurveExponent, at60 = CurveAt(60) },
                coin = new { randomMin = CoinMin, randomMax = CoinMax, dropMult = DropMult, beastCoin = BeastCoin, rank = new { normal = RankNormal, elite = RankElite, champion = RankChampion, boss = RankBoss } },
                beastTrash = new { valueMult = TrashValueMult, unitKills = TrashUnitKills,
                    items = TrashItems.Select(t => new { t.Prefab, t.Name, t.ItemLevel, copper = TrashPrice(t) }).ToArray() },
                vendorTrash = new { killsPerItem = KillsPerItem, slotScale = SlotScale, quality = Quality },
                questXpGold = new { minLevel = XpGoldMinLevel, copperPer100Xp = CopperPer100Xp },
                dungeon = new { resetsPerWindow = ResetsPerWindow, windowMinutes = ResetWindowMinutes, completionMult = CompletionMult },
                wreckage = new { coinKills = WreckCoinKills, supplyKills = WreckSupplyKills, respawnMinutes = WreckRespawnMinutes, maxPerHour = WreckMaxPerHour, nodesPerCoast = WreckNodesPerCoast, searchRadius = WreckSearchRadius },
                repair = new { curveKills = RepairCurveKills, costMult = RepairCostMult, deathLoss = DeathLoss },
                mounts = new { riding = RidingPrice, ridingLevel = RidingLevel, mounts = MountPrice },
                flight = new { legBase = FlightLegBase, perMetre = FlightPerMetre, mult = FlightMult },
                bank = new { duration = EconomyRules.AuctionDurations, deposit = EconomyRules.DepositPercent, cut = EconomyRules.CutPercent },
            };
        }
    }
}
