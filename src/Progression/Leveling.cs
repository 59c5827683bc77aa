/*
 * Holds the leveling tunables and the functions that turn them into kill XP factors, colour bands,
 * trainer prices, aggro range multipliers and trainer rank schedules. Every value starts as a
 * built-in default, and Parse overwrites only the sections that the JSON file contains. Bind
 * registers the switches, and each one reads as on until Bind has run. Load reads the file through
 * DataFiles and then calls ApplyRankSchedule, which rewrites each class ability's RankLevels in
 * place. That pass also runs again whenever the EvenLevelRanks setting changes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine;
using HarmonyLib;
using BepInEx.Configuration;
using ValheimMMO.Core;
using ValheimMMO.Classes;

namespace ValheimMMO.Progression {

    // Leveling, configured from data/leveling.json: kill XP keyed by level difference, aggro growth by
    // difference, a rank schedule for the trainers, trainer prices.
    // Every number is a fallback default; the file wins when present.
    public static class Leveling {

        // ---- The settings ----
        internal static ConfigEntry<bool> XpTableOn, EvenRanksOn, WeaponSkillOn, AggroGrowthOn, TrainCostOn;

        public static void Bind(ConfigFile cfg) {
            XpTableOn = ServerConfig.Bind(cfg, "Leveling", "XpByLevelTable", true,
                "Kill XP by level difference from leveling.json: falls off linearly to nothing at 9 levels below " +
                "you (grey), +10% per level above up to +50%. Off: the old curve (-20% per level below, never under 10%)");
            EvenRanksOn = ServerConfig.Bind(cfg, "Leveling", "EvenLevelRanks", true,
                "Class trainers teach new ranks at even levels only, at most two per level (leveling.json " +
                "rankLevels). Ranks already known are kept. Off: the old rank levels (every 8 levels from the " +
                "ability's start)");
            TrainCostOn = ServerConfig.Bind(cfg, "Leveling", "TrainCostCurve", true,
                "Trainer prices from leveling.json trainer (costShare 0.85 x an hour's income x (level/60)^1.5 " +
                "per rank: 150-180g for 1-60). Off: the old price (half an hour's income)");
            WeaponSkillOn = ServerConfig.Bind(cfg, "Leveling", "WeaponSkill", true,
                "Weapon skill per weapon type, up to 5x your level, raised by fighting with it (Classes/WeaponSkill). " +
                "Off: every weapon counts as fully skilled");
            AggroGrowthOn = ServerConfig.Bind(cfg, "Leveling", "AggroGrowth", true,
                "Creatures above your level notice you from further away (leveling.json aggro: " +
                "+5% range per level, at most +50%). Off: their normal range");
            // Toggling the setting at runtime re-applies or restores the rank levels at once, with
            // no reload of the file.
            EvenRanksOn.SettingChanged += (_, __) => ApplyRankSchedule();
        }

        /// <summary>
        /// A null entry means Bind has not run yet, so each feature counts as on.
        /// </summary>
        public static bool XpTable { get { return XpTableOn == null || XpTableOn.Value; } }
        public static bool EvenRanks { get { return EvenRanksOn == null || EvenRanksOn.Value; } }
        public static bool WeaponSkills { get { return WeaponSkillOn == null || WeaponSkillOn.Value; } }
        public static bool AggroGrowth { get { return AggroGrowthOn == null || AggroGrowthOn.Value; } }

        // ---- Defaults (the file overrides these) ----
        static readonly SortedDictionary<int, float> XpByDiff = new SortedDictionary<int, float> {
            // below you (grey): earns 0
            { -9, 0.00f }, { -8, 0.11f }, { -7, 0.22f }, { -6, 0.33f }, { -5, 0.44f }, { -4, 0.56f },
            { -3, 0.67f }, { -2, 0.78f }, { -1, 0.89f },
            { 0, 1.00f }, { 1, 1.10f }, { 2, 1.20f }, { 3, 1.30f }, { 4, 1.40f }, { 5, 1.50f },
        };

        // The named zones, in stop order.
        public static readonly List<Band> Bands = new List<Band> {
            new Band { Name = "grey", MaxDiff = -9, Color = "#9d9d9d" },
            new Band { Name = "green", MaxDiff = -3, Color = "#5fd35f" },
            new Band { Name = "yellow", MaxDiff = 2, Color = "#f5e15a" },
            new Band { Name = "orange", MaxDiff = 4, Color = "#ff9933" },
            new Band { Name = "red", MaxDiff = 99, Color = "#ff3b3b" },
        };

        // Class id -> ability name -> trainer offer levels.
        static readonly Dictionary<string, Dictionary<string, int[]>> Schedule = new Dictionary<string, Dictionary<string, int[]>>();

        // ---- The values the mechanics read ----
        public static float AggroPerLevel = 0.05f, AggroCeiling = 1.5f;
        public static int SkillPerLevel = 5;
        public static float SkillGainBase = 0.2f, SkillGainPerPoint = 0.03f;
        public static float CostShare = 0.85f, CostTilt = 1.5f;
        public static double XpBase = 455, XpExponent = 1.6;
        public static double[] XpEarlyScale = { 0, 0.55, 0.65, 0.75, 0.85, 0.92 };   // below level 6
        public static float[] QuestXpScale = new float[0];   // by quest level; empty until the file lands
        public static JObject CombatNumbers = new JObject();    // the file's combat numbers
        public static string LoadedFrom { get; private set; } = "defaults";

        // ---- loading & parsing ----
        public static void Load(string path) {
            try {
                // This return leaves the method, so a missing file skips ApplyRankSchedule as well
                // as the parse.
                if (!DataFiles.Exists(path)) { Plugin.Log.LogWarning("Leveling: " + path + " not found, defaults used"); return; }
                var root = JObject.Parse(DataFiles.Text(path));
                // Parse changes the statics section by section, so a throw part-way keeps the
                // sections already applied, and LoadedFrom keeps its previous value.
                Parse(root);
                LoadedFrom = path;
            } catch (Exception ex) { Plugin.Log.LogWarning("Leveling: could not load " + path + ": " + ex.Message); }
            // This runs after a caught parse failure too, using whatever Schedule holds at that
            // point.
            ApplyRankSchedule();
        }

        internal static void Parse(JObject root) {
            // xpByLevelDiff
            var xp = root["xpByLevelDiff"] as JObject;
            if (xp != null) {
                var d = new SortedDictionary<int, float>();
                foreach (var p in xp) {
                    int k;
                    // Keys that are not integers are skipped, but a value that is not a number
                    // throws and ends the whole parse.
                    if (int.TryParse(p.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out k)) d[k] = (float)p.Value;
                }
                // The table is replaced only when at least one integer key parsed, so an empty
                // object keeps the current table.
                if (d.Count > 0) { XpByDiff.Clear(); foreach (var p in d) XpByDiff[p.Key] = p.Value; }
            }
            // bands
            var bands = root["bands"] as JArray;
            if (bands != null && bands.Count > 0) {
                var nb = new List<Band>();
                foreach (var t in bands)
                    nb.Add(new Band { Name = (string)t["name"], MaxDiff = (int)t["maxDiff"], Color = (string)t["color"] });
                Bands.Clear();
                Bands.AddRange(nb);
                // The bands are sorted ascending by MaxDiff because BandFor takes the first match,
                // so their order in the file does not matter.
                Bands.Sort((a, b) => a.MaxDiff.CompareTo(b.MaxDiff));
            }
            // aggro
            var aggro = root["aggro"] as JObject;
            // A field that is absent falls back to its current value, not to the built-in default.
            if (aggro != null) { AggroPerLevel = (float?)aggro["growthPerLevel"] ?? AggroPerLevel; AggroCeiling = (float?)aggro["ceiling"] ?? AggroCeiling; }
            // weaponSkill
            var ws = root["weaponSkill"] as JObject;
            if (ws != null) { SkillPerLevel = (int?)ws["perLevel"] ?? SkillPerLevel; SkillGainBase = (float?)ws["gainBase"] ?? SkillGainBase; SkillGainPerPoint = (float?)ws["gainPerPointShort"] ?? SkillGainPerPoint; }
            // trainer
            var trn = root["trainer"] as JObject;
            // The tilt is clamped to 0..4, while costShare is taken as given.
            if (trn != null) { CostShare = (float?)trn["costShare"] ?? CostShare; CostTilt = Mathf.Clamp((float?)trn["levelTilt"] ?? CostTilt, 0f, 4f); }
            // combat
            var cmb = root["combat"] as JObject;
            // The combat object is kept whole, as a live JObject, for other code to read.
            if (cmb != null) CombatNumbers = cmb;
            // xpCurve
            var xc = root["xpCurve"] as JObject;
            if (xc != null) {
                // The base is floored at 1 and the exponent is clamped to 0.5..3.
                XpBase = Math.Max(1, (double?)xc["base"] ?? XpBase);
                XpExponent = Math.Max(0.5, Math.Min(3, (double?)xc["exponent"] ?? XpExponent));
                var es = xc["earlyScale"] as JObject;
                if (es != null) {
                    // The array starts at length 7 and grows to cover the highest level named.
                    // Unnamed levels stay 0, and the default array is dropped entirely. For
                    // example, {"3":0.5,"10":2} gives length 11, arr[3]=0.5, arr[10]=1.0 and 0
                    // everywhere else.
                    var arr = new double[7];
                    foreach (var p in es) {
                        if (p.Key.StartsWith("_")) continue;   // a comment key
                        int lv;
                        if (int.TryParse(p.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out lv) && lv >= 1 && lv < 60) {
                            if (lv >= arr.Length) Array.Resize(ref arr, lv + 1);
                            arr[lv] = Math.Max(0.1, Math.Min(1.0, (double)p.Value));
                        }
                    }
                    XpEarlyScale = arr;
                }
            }
            // questXp
            var qx = root["questXp"] as JObject;
            if (qx != null) {
                var arr = qx["scaleByLevel"] as JArray;
                // The index is the quest level, and each scale is clamped to 0..10.
                if (arr != null) QuestXpScale = arr.Select(v => Mathf.Clamp((float)v, 0f, 10f)).ToArray();
            }
            // rankLevels
            Schedule.Clear();
            var rl = root["rankLevels"] as JObject;
            if (rl != null) {
                foreach (var cls in rl) {
                    var m = cls.Value as JObject;
                    if (m != null) Schedule[cls.Key] = m.Properties().ToDictionary(p => p.Name, p => p.Value.Select(v => (int)v).ToArray());
                }
            }
        }

        public static float QuestXpScaleAt(int questLevel) {
            // Levels past the end use the last entry and negative levels use the first. An empty
            // array means an unscaled 1.
            if (QuestXpScale != null && QuestXpScale.Length > 0) return QuestXpScale[Mathf.Clamp(questLevel, 0, QuestXpScale.Length - 1)];
            return 1f;
        }

        // ---- The functions the mechanics apply ----

        // level difference -> factor: clamped to the table's range, an exact entry if there is one
        public static float XpFactor(int diff) {
            if (XpByDiff.Count == 0) return 1f;
            // The diff is clamped to the table's key range. With the defaults, -12 becomes -9 and
            // gives 0, and 8 becomes 5 and gives 1.5. In a file table with gaps such as {-5, 0,
            // 5}, a diff of 3 takes the value at 0. Negative factors read as 0.
            int lo = XpByDiff.Keys.First(), hi = XpByDiff.Keys.Last();
            int d = Mathf.Clamp(diff, lo, hi);
            float exact;
            if (XpByDiff.TryGetValue(d, out exact)) return Mathf.Max(0f, exact);
            // diffs missing from the table: the nearest one at or below
            return Mathf.Max(0f, XpByDiff.Where(kv => kv.Key <= d).Select(kv => kv.Value).LastOrDefault());
        }

        public static int GreyDiff {
            // This is the highest diff whose factor is at most 0, which is -9 with the defaults.
            // It is int.MinValue when no entry earns nothing.
            get { return XpByDiff.Where(kv => kv.Value <= 0f).Select(kv => kv.Key).DefaultIfEmpty(int.MinValue).Max(); }
        }

        // the named zone a level difference falls in
        public static Band BandFor(int diff) {
            // A band covers diffs up to and including its MaxDiff. With the defaults, -5 is green,
            // 0 is yellow and 3 is orange. A diff past the last MaxDiff falls into the last band.
            return Bands.FirstOrDefault(b => diff <= b.MaxDiff) ?? Bands.Last();
        }

        // what a rank costs at a trainer
        public static int TrainCost(int rankLevel) {
            // Levels 1 and below are free. On the curve, level 30 with share 0.85 and tilt 1.5
            // gives (30/60)^1.5 ≈ 0.354, about 0.30 of an hour's income, and never less than 1.
            // TrainCostOn is read directly here, with the same rule that null means on.
            if (rankLevel <= 1) return 0;    // taught free
            return TrainCostOn == null || TrainCostOn.Value
                ? Mathf.Max(1, (int)Math.Round(Currency.Economy.Hour(rankLevel) * CostShare * Math.Pow(rankLevel / 60.0, CostTilt)))
                : (int)(Currency.Economy.Hour(rankLevel) / 2L);
        }

        // mob detection range multiplier from the level gap: up for a level above you (max ceiling), else unchanged
        public static float AggroFactor(int levelsAbove) {
            // With 0.05 per level, 4 levels above gives 1.2 and 15 above gives 1.75, capped at the
            // 1.5 ceiling. A ceiling below 1 is treated as 1.
            return !AggroGrowth || levelsAbove <= 0 ? 1f : Mathf.Min(Mathf.Max(1f, AggroCeiling), 1f + AggroPerLevel * levelsAbove);
        }

        // ---- the rank schedule application ----
        // Every ability keeps its offered ranks (the originals cloned once) and a private array; evenRanks puts
        // the file's schedule into the live array, evenRanks off puts the originals back.
        public static int Moved { get; private set; }
        /// <summary>
        /// Original holds a clone of each ability's levels from the first pass that saw it. Arrays
        /// holds that ability's own first array object, which later passes reuse as the writable
        /// buffer.
        /// </summary>
        static readonly Dictionary<AbilityDef, int[]> Original = new Dictionary<AbilityDef, int[]>();
        static readonly Dictionary<AbilityDef, int[]> Arrays = new Dictionary<AbilityDef, int[]>();

        public static void ApplyRankSchedule() {
            // Moved counts the abilities that end this pass on a file schedule rather than their
            // originals.
            Moved = 0;
            foreach (var c in ClassRegistry.Classes.Values) {
                Dictionary<string, int[]> sched;
                Schedule.TryGetValue(c.Id, out sched);
                foreach (var a in c.Abilities) {
                    if (!Original.ContainsKey(a)) { Original[a] = (int[])a.RankLevels.Clone(); Arrays[a] = a.RankLevels; }
                    var orig = Original[a];
                    var arr = Arrays[a];
                    int[] want;
                    // The file's levels apply only when even ranks are on, the class and ability
                    // are listed, and Valid accepts them. Otherwise the original levels apply.
                    var s = EvenRanks && sched != null && sched.TryGetValue(a.Name, out want) && Valid(want, orig) ? want : orig;
                    // The buffer keeps its original length, and a shorter schedule is padded with
                    // its last level. For example, originals of length 4 with s = {1,10} give
                    // {1,10,10,10}, and RankLevels becomes a fresh {1,10}.
                    for (int i = 0; i < arr.Length; i++) arr[i] = i < s.Length ? s[i] : s[s.Length - 1];
                    // When the lengths match, RankLevels is the same array object captured on the
                    // first pass.
                    a.RankLevels = s.Length == arr.Length ? arr : arr.Take(s.Length).ToArray();
                    // This is a reference comparison, so it counts only the passes where the
                    // file's array was chosen.
                    if (s != orig) Moved++;
                }
            }
            // This is called after every pass, because any ability's rank levels may have changed.
            MasteryTrees.Invalidate();
        }

        // the file's levels for an ability only when they form a usable schedule, else the originals
        static bool Valid(int[] s, int[] orig) {
            // A schedule must be non-empty and no longer than the originals. Its levels must rise
            // strictly within 1..60.
            if (s == null || s.Length == 0 || s.Length > orig.Length) return false;
            for (int i = 0; i < s.Length; i++) if (s[i] < 1 || s[i] > 60 || (i > 0 && s[i] <= s[i - 1])) return false;
            // The schedule must start at level 1 exactly when the original does. For example,
            // originals {1,8,16} reject {2,4}.
            return s[0] == 1 == (orig[0] == 1);    // rank 1 at level 1 stays rank 1 (taught free)
        }

        // a stable copy of an ability's original schedule
        public static int[] OriginalLevels(AbilityDef a) {
            int[] o;
            // Before the first ApplyRankSchedule sees the ability, this returns its current
            // RankLevels array itself.
            return Original.TryGetValue(a, out o) ? o : a.RankLevels;
        }

        /// <summary>
        /// MaxDiff is the band's inclusive upper level difference, and Color is a hex string kept
        /// as text.
        /// </summary>
        public class Band {
            public string Name;
            public string Color;
            public int MaxDiff;
        }
    }
}
