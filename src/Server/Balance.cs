/*
 * Collects anonymous balance statistics on the server: combat, healing, deaths, played time,
 * progression, resource starvation, creature kills, boss kill times and dungeon or raid runs,
 * bucketed by class, spec, role, level band, content and group size. Game hooks and the client
 * resource RPC map a peer to a cached PCtx through CtxOf, choose a content, find or create the
 * matching counter in today's DayData and set _dirty. Tick drives the server side every 5 s: it
 * adds played time, starts a background save of a Snapshot at most once a minute and clears old
 * wipe trackers. When the UTC day changes, the old day is saved and the new one is loaded, and
 * daily files are rolled into weekly files on a background task. Query and QueryRaw read today
 * plus cached past days, merge cells into rows and search them for outliers. File writes and the
 * roll-up share FileLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Classes;
using ValheimMMO.Dungeons;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Raids;
using ValheimMMO.World;
using ValheimMMO.WorldEvents;

namespace ValheimMMO.Server
{
    public static class Balance
    {
        // ---- Contents ----
        public const string Open = "open", Dungeon = "dungeon", Mythic = "mythic", Raid = "raid", WorldBoss = "worldboss", Pvp = "pvp";
        /// <summary>
        /// Every content key a cell or kill can carry. ContentAt returns only Open, Dungeon, Mythic
        /// or Raid, ContentOfCreature can add WorldBoss, and Pvp comes only from a PvP death.
        /// </summary>
        public static readonly string[] Contents = new[] { Open, Dungeon, Mythic, Raid, WorldBoss, Pvp };

        // ---- Limits ----
        public const int ExactLevels = 20; // levels up to this are kept one by one, above only as bands
        /// <summary>
        /// Caps the distinct creature id × level entries in one DayData; past it CreatureFor
        /// returns null and callers skip the record.
        /// </summary>
        public const int MaxCreatures = 600;
        /// <summary>
        /// Caps the distinct ability keys per cell; further keys are summed under "other".
        /// </summary>
        public const int MaxAbilities = 30;
        /// <summary>
        /// A daily file is merged into its weekly file once its day is at least this many days
        /// before today.
        /// </summary>
        public const int RollupAfterDays = 3;

        // ---- Config ----
        static ConfigEntry<bool> _enabled;
        static ConfigEntry<int> _minMinutes;
        static ConfigEntry<int> _minPlayers;
        static ConfigEntry<int> _outlierPct;
        static ConfigEntry<int> _keepDays;
        static ConfigEntry<string> _realm;

        /// <summary>
        /// Collection is on until Bind has run, because a null entry counts as enabled.
        /// </summary>
        public static bool Enabled { get { return _enabled == null || _enabled.Value; } }
        /// <summary>
        /// Until Bind runs, the defaults here apply. Zero or negative settings are raised to 1.
        /// </summary>
        public static int MinSampleMinutes { get { return Mathf.Max(1, _minMinutes?.Value ?? 30); } }
        public static int MinPlayers { get { return Mathf.Max(1, _minPlayers?.Value ?? 3); } }
        /// <summary>
        /// Clamped to 1..500, so a setting of 0 acts as 1 and 900 acts as 500.
        /// </summary>
        public static int OutlierPct { get { return Mathf.Clamp(_outlierPct?.Value ?? 20, 1, 500); } }
        /// <summary>
        /// Clamped to 1..730 days; the number of days Query and QueryRaw can look back is limited
        /// by this too.
        /// </summary>
        public static int KeepDays { get { return Mathf.Clamp(_keepDays?.Value ?? 120, 1, 730); } }
        public static string Realm { get { return _realm?.Value ?? ""; } }

        /// <summary>
        /// Must run before the settings reflect the config file; until then the fallbacks in the
        /// properties above apply.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "Balance", "Enabled", true, "Collect anonymous balance statistics (damage, healing, deaths, kill times per class, spec, level band and content; no names or accounts)");
            _minMinutes = ServerConfig.Bind(config, "Balance", "MinSampleMinutes", 30, "A class or spec needs this many minutes of combat (or play) in a band before it can be called an outlier");
            _minPlayers = ServerConfig.Bind(config, "Balance", "MinPlayers", 3, "... and this many different players");
            _outlierPct = ServerConfig.Bind(config, "Balance", "OutlierPct", 20, "A class or spec this many percent above or below its band's average is flagged as an outlier");
            _keepDays = ServerConfig.Bind(config, "Balance", "KeepDays", 120, "Days of daily statistics files to keep (older days are first rolled up into a compact weekly file, balance_week_*.json, kept for ever)");
            _realm = ServerConfig.Bind(config, "Balance", "Realm", "", "A tag written into every file (e.g. \"test\"), so files copied from the Test Realm are told apart from the Live Realm's. Set Enabled to false to collect nothing");
        }

        // ---- Result shapes ----

        /// One accumulating cell: a context (class×spec×band×level×content×group) summed over a day.
        public class Cell
        {
            /// <summary>
            /// Together these six values are the cell's identity, the same parts KeyOf joins. Role
            /// is stored but is not part of the key.
            /// </summary>
            public string Class = "", Spec = "", Role = "", Band = "", Content = "", Group = "";
            public int Level;
            /// <summary>
            /// Sums for the day. GearSec is average item level times combat seconds, so GearSec /
            /// CombatSec gives the time-weighted gear level. ResSec and StarvedSec come only from
            /// client resource reports.
            /// </summary>
            public double CombatSec, Dealt, Taken, Healed, PlayedSec, Xp, GoldGained, GoldSpent, ResSec, StarvedSec, GearSec;
            /// <summary>
            /// Players is the count stored in files. Characters seen live sit in Sids until Clone
            /// or MergeInto folds their number in.
            /// </summary>
            public int Deaths, Players, LevelUps;
            /// <summary>
            /// Keyed by HitKey results or "heal/self" / "heal/other", up to MaxAbilities keys plus
            /// "other".
            /// </summary>
            public Dictionary<string, AbAgg> Abilities = new Dictionary<string, AbAgg>();
            /// <summary>
            /// Death cause → count, with at most 40 distinct causes per cell.
            /// </summary>
            public Dictionary<string, int> Causes = new Dictionary<string, int>();
            /// <summary>
            /// Random context ids of characters that touched this cell since it was loaded. They
            /// are not serialized, so the count has to be added to Players before writing. Example:
            /// a loaded cell with Players 3 and two ids here is written with Players 5.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore] public HashSet<int> Sids = new HashSet<int>();
            /// <summary>
            /// Produces a copy for saving or querying that shares nothing mutable with the live
            /// cell.
            /// </summary>
            public Cell Clone()
            {
                // MemberwiseClone shares the dictionaries and the set, which is why each one is
                // replaced below.
                var c = (Cell)MemberwiseClone();
                c.Causes = new Dictionary<string, int>(Causes);
                c.Abilities = Abilities.ToDictionary(kv => kv.Key, kv => new AbAgg { Uses = kv.Value.Uses, Dmg = Math.Round(kv.Value.Dmg), Heal = Math.Round(kv.Value.Heal) });
                c.CombatSec = Math.Round(CombatSec, 1); c.Dealt = Math.Round(Dealt); c.Taken = Math.Round(Taken); c.Healed = Math.Round(Healed);
                c.PlayedSec = Math.Round(PlayedSec, 1); c.Xp = Math.Round(Xp); c.GearSec = Math.Round(GearSec);
                c.GoldGained = Math.Round(GoldGained); c.GoldSpent = Math.Round(GoldSpent); c.ResSec = Math.Round(ResSec, 1); c.StarvedSec = Math.Round(StarvedSec, 1);
                // The set is emptied in the copy so that a later MergeInto over this copy does not
                // add the same ids a second time.
                c.Players = Players + Sids.Count; c.Sids = new HashSet<int>();
                return c;
            }
        }
        public class AbAgg { public int Uses; public double Dmg, Heal; }
        /// <summary>
        /// Level is the killing or hit player's level clamped to 1..21, not the creature's. Kills
        /// counts every kill, Timed only those with a usable kill time, so average kill time is
        /// KillSec / Timed. MobLevel sums victim levels, so its average is MobLevel / Kills.
        /// </summary>
        public class CreatureAgg { public string Id = ""; public int Level; public int Kills, Timed, Participants; public double KillSec, Taken, MobLevel; }
        /// <summary>
        /// FastestSec 0 means no time recorded yet; AddKill and MergeInto treat it that way.
        /// </summary>
        public class KillAgg { public string Kind = "", Id = "", Content = ""; public int Kills, Participants; public double TotalSec, FastestSec; }
        /// <summary>
        /// Tier is the mythic level for dungeons and 0 for raids. Comps counts finished runs per
        /// class combination, as built by AddComp.
        /// </summary>
        public class RunAgg { public string Type = "", Id = ""; public int Tier, Clears, Wipes, Enrages; public double ClearSec; public Dictionary<string, int> Comps = new Dictionary<string, int>(); }
        public class DayData
        {
            /// <summary>
            /// Written into every file so readers can tell the layout apart.
            /// </summary>
            public int Version = 2;
            /// <summary>
            /// yyyyMMdd of a daily file. In a weekly file it is the week's Monday, and in QueryRaw
            /// output it is today.
            /// </summary>
            public string Day = "";
            public string Realm = "";
            public List<string> Days; // rolled-up data only: which days went into it
            public List<Cell> Cells = new List<Cell>();
            public List<KillAgg> Kills = new List<KillAgg>();
            public List<RunAgg> Runs = new List<RunAgg>();
            public List<CreatureAgg> Creatures = new List<CreatureAgg>();

            /// <summary>
            /// Lookup indexes from key to list entry. They are not serialized, so Index must run
            /// after every load and on every new DayData before the *For methods or MergeInto use
            /// it.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore] public Dictionary<string, CreatureAgg> CreatureIx = new Dictionary<string, CreatureAgg>();
            [Newtonsoft.Json.JsonIgnore] public Dictionary<string, Cell> CellIx = new Dictionary<string, Cell>();
            [Newtonsoft.Json.JsonIgnore] public Dictionary<string, KillAgg> KillIx = new Dictionary<string, KillAgg>();
            [Newtonsoft.Json.JsonIgnore] public Dictionary<string, RunAgg> RunIx = new Dictionary<string, RunAgg>();
            /// <summary>
            /// Rebuilds all four indexes from the lists. If a list holds two entries with the same
            /// key, only the first is indexed and receives later additions; the others stay in the
            /// list unchanged.
            /// </summary>
            public void Index()
            {
                CellIx = Cells.GroupBy(KeyOf).ToDictionary(g => g.Key, g => g.First());
                CreatureIx = Creatures.GroupBy(c => c.Id + "|" + c.Level).ToDictionary(g => g.Key, g => g.First());
                KillIx = Kills.GroupBy(k => k.Kind + "|" + k.Id + "|" + k.Content).ToDictionary(g => g.Key, g => g.First());
                RunIx = Runs.GroupBy(r => r.Type + "|" + r.Id + "|" + r.Tier).ToDictionary(g => g.Key, g => g.First());
            }

            /// <summary>
            /// Finds or creates the cell for this character's class, spec, band, exact level and
            /// group in one content, and records the character's Sid on it.
            /// </summary>
            public Cell CellFor(PCtx p, string content, int level = 0) // level 0 = the player's current level
            {
                if (level <= 0) level = p.Level;
                // Example: level 23 gives band "21-25" and lv 0; level 12 gives band "11-15" and
                // lv 12. The group is read at call time, so the same character can land in "solo"
                // and later "small" cells.
                var grp = Balance.GroupOf(p, content); var band = Balance.BandOf(level); var lv = level <= Balance.ExactLevels ? level : 0;
                var key = p.Class + "|" + p.Spec + "|" + band + "|" + lv + "|" + content + "|" + grp;
                // A new cell goes into both the index and the list; the list is what gets saved.
                if (!CellIx.TryGetValue(key, out Cell c)) { CellIx[key] = c = new Cell { Class = p.Class, Spec = p.Spec, Role = p.Role, Band = band, Level = lv, Content = content, Group = grp }; Cells.Add(c); }
                // The set ignores repeats, so each character context counts once per cell however
                // many events it sends.
                c.Sids.Add(p.Sid);
                return c;
            }
            /// <summary>
            /// Returns the counter for a creature id at a player level, or null once MaxCreatures
            /// entries exist and the key is new.
            /// </summary>
            public CreatureAgg CreatureFor(string id, int level)
            {
                // Example: a level 35 player's kills are stored under level 21 and a level 0 value
                // under level 1.
                level = Mathf.Clamp(level, 1, 21);
                var key = id + "|" + level;
                if (!CreatureIx.TryGetValue(key, out CreatureAgg c))
                {
                    // Existing keys keep counting after the cap is reached; only new keys are
                    // refused.
                    if (Creatures.Count >= Balance.MaxCreatures) return null;
                    CreatureIx[key] = c = new CreatureAgg { Id = id, Level = level }; Creatures.Add(c);
                }
                return c;
            }
            /// <summary>
            /// Find-or-create with no cap; MergeInto also uses it, so merged kills stay indexed.
            /// </summary>
            public KillAgg KillFor(string kind, string id, string content)
            {
                var key = kind + "|" + id + "|" + content;
                if (!KillIx.TryGetValue(key, out KillAgg k)) { KillIx[key] = k = new KillAgg { Kind = kind, Id = id, Content = content }; Kills.Add(k); }
                return k;
            }
            /// <summary>
            /// Find-or-create for a run type, id and tier; used by recording and by MergeInto.
            /// </summary>
            public RunAgg RunFor(string type, string id, int tier)
            {
                var key = type + "|" + id + "|" + tier;
                if (!RunIx.TryGetValue(key, out RunAgg r)) { RunIx[key] = r = new RunAgg { Type = type, Id = id, Tier = tier }; Runs.Add(r); }
                return r;
            }

            // A copy that can be saved on another thread; counters are rounded here to keep the file small.
            public DayData Snapshot() => new DayData
            {
                Day = Day,
                Realm = Realm,
                Days = Days,
                Creatures = Creatures.Select(c => new CreatureAgg { Id = c.Id, Level = c.Level, Kills = c.Kills, Timed = c.Timed, Participants = c.Participants, KillSec = Math.Round(c.KillSec, 1), Taken = Math.Round(c.Taken), MobLevel = c.MobLevel }).ToList(),
                Cells = Cells.Select(c => c.Clone()).ToList(),
                Kills = Kills.Select(k => new KillAgg { Kind = k.Kind, Id = k.Id, Content = k.Content, Kills = k.Kills, Participants = k.Participants, TotalSec = k.TotalSec, FastestSec = k.FastestSec }).ToList(),
                Runs = Runs.Select(r => new RunAgg { Type = r.Type, Id = r.Id, Tier = r.Tier, Clears = r.Clears, Wipes = r.Wipes, Enrages = r.Enrages, ClearSec = r.ClearSec, Comps = new Dictionary<string, int>(r.Comps) }).ToList(),
            };
        }

        /// <summary>
        /// Must match the key CellFor builds, because Index and MergeInto use it to find the same
        /// cells that recording creates.
        /// </summary>
        public static string KeyOf(Cell c) => c.Class + "|" + c.Spec + "|" + c.Band + "|" + c.Level + "|" + c.Content + "|" + c.Group;

        /// One merged row: cells added up over a time window or over people.
        public class Row
        {
            /// <summary>
            /// Group is "*" when rows are not split by group. Spec is "*" when the merge is by
            /// class only.
            /// </summary>
            public string Class, Spec, Role, Band, Group = "*", Content;
            public int Level;
            public double CombatSec, Dealt, Taken, Healed, PlayedSec, Xp, GearSec, GoldGained, GoldSpent, ResSec, StarvedSec;
            public int Deaths, Players, LevelUps;
            /// <summary>
            /// Example: GearSec 15000 over CombatSec 600 gives a gear level of 25.
            /// </summary>
            public double Gear => CombatSec > 0 ? GearSec / CombatSec : 0;
            /// <summary>
            /// DPS, DTPS and HPS are per combat second, and 0 when there was no combat time.
            /// </summary>
            public double Dps => CombatSec > 0 ? Dealt / CombatSec : 0;
            public double Dtps => CombatSec > 0 ? Taken / CombatSec : 0;
            public double Hps => CombatSec > 0 ? Healed / CombatSec : 0;
            /// <summary>
            /// Per played hour. Example: 3 deaths over 5400 s played is 3 / 1.5 = 2 deaths per
            /// hour.
            /// </summary>
            public double DeathsPerHour => PlayedSec > 0 ? Deaths / (PlayedSec / 3600.0) : 0;
            public double XpPerHour => PlayedSec > 0 ? Xp / (PlayedSec / 3600.0) : 0;
            public double GoldGainedPerHour => PlayedSec > 0 ? GoldGained / (PlayedSec / 3600.0) : 0;
            public double GoldSpentPerHour => PlayedSec > 0 ? GoldSpent / (PlayedSec / 3600.0) : 0;
            /// <summary>
            /// Average played seconds per level gained, 0 with no level-ups.
            /// </summary>
            public double SecondsPerLevel => LevelUps > 0 ? PlayedSec / LevelUps : 0;
            /// <summary>
            /// Percent of in-combat resource time spent below the cheapest ability's cost. Example:
            /// 30 of 120 s gives 25.
            /// </summary>
            public double StarvedPct => ResSec > 0 ? StarvedSec / ResSec * 100 : 0;
            public Dictionary<string, int> Causes = new Dictionary<string, int>();
            public Dictionary<string, AbAgg> Abilities = new Dictionary<string, AbAgg>();
        }

        /// <summary>
        /// Adds cells into rows, collapsing spec, level and group unless asked to keep them. Class,
        /// role, band and content always stay apart.
        /// </summary>
        public static List<Row> Merge(IEnumerable<Cell> cells, bool bySpec, bool byLevel = false, bool byGroup = false)
        {
            var rows = new Dictionary<string, Row>();
            foreach (var c in cells)
            {
                // Collapsed dimensions become "*" or 0, so every cell of a class lands in one row
                // per band, role and content.
                var spec = bySpec ? c.Spec : "*";
                var level = byLevel ? c.Level : 0;
                // Cells with an empty group are shown as "unknown" when rows are split by group.
                var group = byGroup ? (c.Group.Length > 0 ? c.Group : "unknown") : "*";
                var key = c.Class + "|" + spec + "|" + c.Role + "|" + c.Band + "|" + level + "|" + group + "|" + c.Content;
                if (!rows.TryGetValue(key, out Row r)) rows[key] = r = new Row { Class = c.Class, Spec = spec, Role = c.Role, Band = c.Band, Level = level, Group = group, Content = c.Content };
                r.CombatSec += c.CombatSec; r.GearSec += c.GearSec; r.Dealt += c.Dealt; r.Taken += c.Taken; r.Healed += c.Healed;
                // Players adds each cell's count, so a character present in several merged cells
                // counts once per cell.
                r.PlayedSec += c.PlayedSec; r.Xp += c.Xp; r.Deaths += c.Deaths; r.Players += c.Players + c.Sids.Count;
                r.GoldGained += c.GoldGained; r.GoldSpent += c.GoldSpent; r.LevelUps += c.LevelUps; r.ResSec += c.ResSec; r.StarvedSec += c.StarvedSec;
                foreach (var kv in c.Causes) { r.Causes.TryGetValue(kv.Key, out int n); r.Causes[kv.Key] = n + kv.Value; }
                foreach (var kv in c.Abilities)
                {
                    if (!r.Abilities.TryGetValue(kv.Key, out AbAgg a)) r.Abilities[kv.Key] = a = new AbAgg();
                    a.Uses += kv.Value.Uses; a.Dmg += kv.Value.Dmg; a.Heal += kv.Value.Heal;
                }
            }
            // Band and group sort ordinally as strings. Example: "1-5" comes before "11-15", and
            // "6-10" comes after "56-60".
            return rows.Values.OrderBy(r => r.Class).ThenBy(r => r.Spec).ThenBy(r => r.Band, StringComparer.Ordinal).ThenBy(r => r.Level).ThenBy(r => r.Group, StringComparer.Ordinal).ThenBy(r => r.Content).ToList();
        }

        /// <summary>
        /// The ten abilities with the most damage plus healing, with damage and healing rounded to
        /// whole numbers.
        /// </summary>
        static System.Collections.IEnumerable AbilitiesJson(Dictionary<string, AbAgg> a) =>
            a.OrderByDescending(kv => kv.Value.Dmg + kv.Value.Heal).Take(10).Select(kv => new { ability = kv.Key, uses = kv.Value.Uses, dmg = Math.Round(kv.Value.Dmg), heal = Math.Round(kv.Value.Heal) });
        /// <summary>
        /// Turns a row into query output: time becomes combat minutes and played hours, rates are
        /// rounded, and only the five most frequent death causes are kept.
        /// </summary>
        static object RowJson(Row r) => new
        {
            @class = r.Class, spec = r.Spec, role = r.Role, band = r.Band, level = r.Level, group = r.Group, content = r.Content,
            combatMin = Math.Round(r.CombatSec / 60, 1), playedHours = Math.Round(r.PlayedSec / 3600, 2), players = r.Players, deaths = r.Deaths,
            dps = Math.Round(r.Dps, 2), dtps = Math.Round(r.Dtps, 2), hps = Math.Round(r.Hps, 2), gear = Math.Round(r.Gear, 1), deathsPerHour = Math.Round(r.DeathsPerHour, 3),
            xpPerHour = Math.Round(r.XpPerHour), goldGainedPerHour = Math.Round(r.GoldGainedPerHour), goldSpentPerHour = Math.Round(r.GoldSpentPerHour),
            levelUps = r.LevelUps, secondsPerLevel = Math.Round(r.SecondsPerLevel),
            resourceSec = Math.Round(r.ResSec), starvedPct = Math.Round(r.StarvedPct, 1),
            causes = r.Causes.OrderByDescending(kv => kv.Value).Take(5).Select(kv => new { creature = kv.Key, hits = kv.Value }),
            abilities = AbilitiesJson(r.Abilities)
        };

        // ---- Outliers ----

        /// <summary>
        /// A class or spec sticking out above or below the average of its band, content and role, for DPS,
        /// HPS, deaths per hour and experience per hour. Only contexts with enough time and enough players
        /// behind them count.
        /// </summary>
        public class Outlier
        {
            /// <summary>
            /// Whether the compared rows were merged by spec or only by class.
            /// </summary>
            public string Level; // "class" or "spec"
            public string Class, Spec, Role, Band, Content;
            public string Metric;
            /// <summary>
            /// Pct is the signed percent off the average. Minutes is combat time for dps and hps,
            /// and played time for the per-hour metrics.
            /// </summary>
            public double Value, Average, Pct, Minutes;
            public int Players;
        }

        /// <summary>
        /// Makes two passes, one over rows merged by spec and one by class, and checks four metrics
        /// in each. Results from both passes are returned together, so a class can appear once as a
        /// spec and once as a class.
        /// </summary>
        public static List<Outlier> FindOutliers(IEnumerable<Cell> cells, int minMinutes, int minPlayers, double pct)
        {
            var found = new List<Outlier>();
            var all = cells.ToList();
            foreach (var bySpec in new[] { true, false })
            {
                // Level and group are collapsed here, so the comparison is per class or spec
                // within a band, content and role.
                var rows = Merge(all, bySpec);
                // Keeps the rows that pass the role filter and have enough seconds and players,
                // then compares each row with its band|content|role group.
                void Check(string metric, Func<Row, bool> take, Func<Row, double> seconds, Func<Row, double> value)
                {
                    foreach (var band in rows.Where(r => take(r) && seconds(r) >= minMinutes * 60 && r.Players >= minPlayers).GroupBy(r => r.Band + "|" + r.Content + "|" + r.Role))
                    {
                        var list = band.ToList();
                        // A lone row has nothing to compare with and is skipped.
                        if (list.Count < 2) continue;
                        var avg = list.Average(value);
                        // An all-zero metric, such as no deaths at all, gives no average to divide
                        // by and is skipped.
                        if (avg <= 0) continue;
                        foreach (var r in list)
                        {
                            // Example: DPS 150, 100 and 100 average 116.67, so 150 is +28.6%
                            // (flagged at pct 20) and 100 is -14.3% (not flagged).
                            var off = (value(r) - avg) / avg * 100;
                            if (Math.Abs(off) <= pct) continue;
                            found.Add(new Outlier { Level = bySpec ? "spec" : "class", Class = r.Class, Spec = r.Spec, Role = r.Role, Band = r.Band, Content = r.Content,
                                Metric = metric, Value = Math.Round(value(r), 3), Average = Math.Round(avg, 3), Pct = Math.Round(off, 1), Minutes = Math.Round(seconds(r) / 60, 1), Players = r.Players });
                        }
                    }
                }
                // DPS is compared only among damage rows and HPS only among healer rows, both over
                // combat time. Deaths and experience per hour cover every role and use played
                // time.
                Check("dps", r => r.Role == "damage", r => r.CombatSec, r => r.Dps);
                Check("hps", r => r.Role == "healer", r => r.CombatSec, r => r.Hps);
                Check("deathsPerHour", r => true, r => r.PlayedSec, r => r.DeathsPerHour);
                Check("xpPerHour", r => true, r => r.PlayedSec, r => r.XpPerHour);
            }
            // The largest deviations, above or below, come first.
            return found.OrderByDescending(o => Math.Abs(o.Pct)).ToList();
        }

        // ---- Collection ----

        static string Dir => Path.Combine(Paths.ConfigPath, "ValheimMMO");
        /// <summary>
        /// One JSON file per UTC day, in the ValheimMMO folder under the BepInEx config path.
        /// </summary>
        public static string PathFor(string day) => Path.Combine(Dir, "balance_" + day + ".json");
        /// <summary>
        /// Serializes file writes between background saves, FlushNow and the roll-up, so a daily
        /// file is not written while the roll-up reads or deletes files.
        /// </summary>
        static readonly object FileLock = new object();

        /// <summary>
        /// The day being recorded; null while collection is inactive.
        /// </summary>
        static DayData _today;
        /// <summary>
        /// Set by every recording. Cleared when a save starts, so changes made during a write
        /// trigger the next save.
        /// </summary>
        static bool _dirty;
        /// <summary>
        /// True only while this process is the server and collection is enabled. Recording hooks
        /// and the resource RPC do nothing otherwise.
        /// </summary>
        static bool _active;
        /// <summary>
        /// Times on realtimeSinceStartup. A value of 0 marks the first tick since start.
        /// </summary>
        static float _nextTick, _nextSave;
        /// <summary>
        /// Past days loaded for queries. Cleared whenever today's DayData is replaced.
        /// </summary>
        static readonly Dictionary<string, DayData> PastCache = new Dictionary<string, DayData>();
        /// <summary>Testing only: pretend the server clock reads this UTC day (yyyyMMdd).</summary>
        public static string TestNow;
        /// <summary>
        /// UTC, so the day boundary does not depend on the server's time zone.
        /// </summary>
        static string DayNow => TestNow ?? DateTime.UtcNow.ToString("yyyyMMdd");

        // ---- Client → server: resource sampling ----

        public const string ResourceRpc = "ValheimMMO_BalanceRes";
        /// <summary>
        /// The RoutedRpc instance the handler was registered on; a new instance means registering
        /// again.
        /// </summary>
        static ZRoutedRpc _rpcOn;
        /// <summary>
        /// Client side: the next one-second sample, the next send, and the combat and starved
        /// seconds gathered since the last send.
        /// </summary>
        static float _cNext, _cSend, _cCombat, _cStarved;

        /// <summary>
        /// Every second on every client: in combat, whether my resource was below what my cheapest ability
        /// costs, sent to the server once a minute. A class with no resource reports nothing. On the server,
        /// the day's played time, saves and pruning.
        /// </summary>
        public static void Tick()
        {
            // The routed handler has to be registered on whichever RoutedRpc the game is using now; it is
            // new each session.
            if (ZRoutedRpc.instance == null) _rpcOn = null;
            else if (_rpcOn != ZRoutedRpc.instance)
            {
                // Registering once per instance keeps the handler from being added twice to the
                // same RoutedRpc.
                _rpcOn = ZRoutedRpc.instance;
                _rpcOn.Register(ResourceRpc, new Action<long, ZPackage>((sender, pkg) =>
                {
                    // Clients also register, but only a server applies the report.
                    if (ZNet.instance != null && ZNet.instance.IsServer()) RPC_Resource(sender, pkg);
                }));
            }
            // Any process with a local player samples it, including a listen server's host; a
            // dedicated server has none.
            if (ZNet.instance != null && !ZNet.instance.IsDedicated()) ClientTick();

            if (!(ZNet.instance != null && ZNet.instance.IsServer()) || !Enabled)
            {
                // On losing the server role or being disabled, today's data is written at once and
                // all per-peer state is dropped, so a later restart begins from the file.
                if (_active) { _active = false; FlushNow(); _today = null; Ctxs.Clear(); ResAt.Clear(); }
                return;
            }
            _active = true;
            var now = Time.realtimeSinceStartup;
            // The server side runs every 5 s.
            if (now < _nextTick) return;
            // On the first pass there was no earlier tick to measure from, so only the day is
            // loaded and no played time is added.
            var first = _nextTick == 0;
            _nextTick = now + 5;
            try
            {
                Today();
                // Adds 5 played seconds per classed character, matching the tick interval.
                if (!first) AccountPlayed(5);
                // Saves at most once a minute and only when something changed.
                if (_dirty && now >= _nextSave) { _nextSave = now + 60; SaveAsync(); }
                // Skips the prune while no dungeon deaths are tracked.
                if (RunDeaths.Count > 0) PruneRuns(now);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Balance: " + e.Message); }
        }

        static void ClientTick()
        {
            // Samples once a second; each sample in combat adds one second.
            var now = Time.realtimeSinceStartup;
            if (now < _cNext) return;
            // The first sample only sets the timer, so no second is counted for it.
            var first = _cNext == 0;
            _cNext = now + 1;
            var p = Player.m_localPlayer;
            // Players who are dead, have no class resource or have no RPC send nothing, and their
            // counters are left as they are.
            if (p == null || p.IsDead() || ClassResource.Type == ResourceType.None || ZRoutedRpc.instance == null) return;
            if (!ClassResource.OutOfCombat)
            {
                _cCombat += first ? 0 : 1;
                // A second counts as starved when the current resource is below the cheapest
                // ability cost.
                if (ClassResource.Current < CheapestCost(p)) _cStarved += first ? 0 : 1;
            }
            // At most one report a minute, and only after at least one combat second has gathered.
            if (now < _cSend || _cCombat < 1) return;
            _cSend = now + 60;
            var pkg = new ZPackage();
            // Format version; RPC_Resource drops anything other than 1.
            pkg.Write(1);
            // Capped at 70 so a report stays under the server's limit of 75 combat seconds.
            pkg.Write(Mathf.Min(_cCombat, 70f));
            // Starved seconds are never reported above combat seconds.
            pkg.Write(Mathf.Min(_cStarved, _cCombat));
            _cCombat = _cStarved = 0;
            ZRoutedRpc.instance.InvokeRoutedRPC(ResourceRpc, pkg);
        }

        static float _cCost = -1f;
        static ClassDef _cCostFor;

        /// <summary>
        /// The lowest positive cost among non-utility abilities of the player's class, cached until
        /// the class object changes. Example: costs 0, 20 and 35 plus a utility costing 10 give 20.
        /// With no such ability, or no class, it is 1.
        /// </summary>
        static float CheapestCost(Player p)
        {
            var cls = ClassRegistry.Of(p);
            if (cls != _cCostFor)
            {
                _cCostFor = cls;
                // With no costed ability, a resource below 1 counts as starved.
                _cCost = 1;
                float c = 0;
                if (cls != null) foreach (var a in cls.Abilities) if (!a.Utility && a.ResourceCost > 0 && (c <= 0 || a.ResourceCost < c)) c = a.ResourceCost;
                if (c > 0) _cCost = c;
            }
            return _cCost;
        }

        /// <summary>
        /// Server handler for the client report. It drops reports when collection is inactive, when
        /// the version differs, and when combat seconds are NaN, non-positive or above 75. Starved
        /// seconds are clamped into 0..combat.
        /// </summary>
        static void RPC_Resource(long sender, ZPackage pkg)
        {
            if (!_active) return;
            try
            {
                if (pkg.ReadInt() != 1) return;
                float c = pkg.ReadSingle(), s = pkg.ReadSingle();
                if (float.IsNaN(c) || float.IsNaN(s) || c <= 0 || c > 75) return;
                ApplyResource(sender, c, Mathf.Clamp(s, 0, c));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Time of the last accepted resource report per peer. AccountPlayed removes entries for
        /// peers that are gone.
        /// </summary>
        static readonly Dictionary<long, float> ResAt = new Dictionary<long, float>();

        /// <returns>Whether the entry counted (class known and not stale): for the test.</returns>
        static bool ApplyResource(long peer, float combat, float starved, bool test = false, int level = 0)
        {
            var now = Time.realtimeSinceStartup;
            if (!test)
            {
                // A report within 40 s of the last accepted one from the same peer is dropped.
                // Test calls skip this check and the one below.
                if (ResAt.TryGetValue(peer, out float last) && now - last < 40) return false; // one per 60 s
                ResAt[peer] = now;
            }
            var p = CtxOf(peer);
            // Reports from characters with no combat event in the last 120 s are not counted, so
            // time outside real fights does not enter the data. LastEvent is set only by
            // CombatCell.
            if (p == null || !test && now - p.LastEvent > 120) return false;
            // Level 0 means the character's current level, and the content is taken from where the
            // peer stands when the report arrives.
            var c = Today().CellFor(p, ContentAt(p.Name, PosOf(peer)), level);
            c.ResSec += combat; c.StarvedSec += starved; _dirty = true;
            return true;
        }

        /// <summary>
        /// Returns the DayData for the current UTC day. When the day has changed, it first saves
        /// the old day, then loads or creates the new one and starts the roll-up.
        /// </summary>
        static DayData Today()
        {
            var day = DayNow;
            if (_today != null && _today.Day == day) return _today;
            // The old day is snapshotted before it is replaced, so its last changes reach its own
            // file.
            if (_today != null) { SaveAsync(); PastCache.Remove(_today.Day); }
            // After a restart on the same day, recording resumes on that day's file instead of
            // starting at zero.
            _today = LoadDay(day) ?? new DayData { Day = day };
            _today.Realm = Realm;
            _today.Index();
            PastCache.Clear();
            // KeepDays is read here, on the calling thread, and passed into the task.
            var keep = KeepDays;
            // Runs once per day change or first load, off the game thread, under FileLock.
            Task.Run(() => RollupAndPrune(day, keep));
            return _today;
        }

        /// <summary>
        /// Returns null when the file is absent or cannot be read (the failure is logged), so Today
        /// starts the day empty.
        /// </summary>
        static DayData LoadDay(string day)
        {
            try
            {
                var d = AtomicFile.Load(PathFor(day), "Balance", Newtonsoft.Json.JsonConvert.DeserializeObject<DayData>);
                if (d == null) return null;
                d.Day = day; // a file copied by hand: the name decides which day it is
                d.Index(); // index once, for the lookups
                return d;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Balance: could not read " + PathFor(day) + ": " + e.Message); return null; }
        }

        /// <summary>
        /// Who was there: every character with a class, counted once per tick, attributed through its
        /// last-good save's class and spec to the content where it stands. What a player has no class on
        /// yet counts for nothing, as it does not enter the balance either.
        /// </summary>
        static void AccountPlayed(float dt)
        {
            var day = Today();
            // Holds the peer uids of characters counted this tick.
            var seenSid = new HashSet<long>();
            foreach (var peer in ZNet.instance.GetPeers())
            {
                // Peers still connecting are neither counted nor kept.
                if (!peer.IsReady()) continue;
                var p = CtxOf(peer.m_uid);
                if (p == null) continue;
                seenSid.Add(peer.m_uid);
                // Each counted character adds dt seconds to the cell for its class and the content
                // at its reference position.
                day.CellFor(p, ContentAt(p.Name, peer.GetRefPos())).PlayedSec += dt;
                _dirty = true;
            }
            // Contexts of peers not counted this tick, whether gone or without a class, are
            // dropped along with their resource timestamps. A returning peer gets a new context
            // and a new Sid.
            if (Ctxs.Count > seenSid.Count) foreach (var gone in Ctxs.Keys.Where(k => !seenSid.Contains(k)).ToList()) { Ctxs.Remove(gone); ResAt.Remove(gone); }
        }

        /// <summary>
        /// Five-level bands, with the level clamped to 1..60. Examples: 1 → "1-5", 7 → "6-10", 60 →
        /// "56-60", 75 → "56-60", 0 → "1-5".
        /// </summary>
        public static string BandOf(int level)
        {
            int lo = ((Mathf.Clamp(level, 1, 60) - 1) / 5) * 5 + 1;
            return lo + "-" + (lo + 4);
        }

        // ---- Per synced character ----

        public class PCtx
        {
            /// <summary>
            /// A random per-context id, used in Cell.Sids and wipe marks to tell characters apart
            /// without names.
            /// </summary>
            public int Sid = Guid.NewGuid().GetHashCode();
            public string Class = "", Spec = "none", Role = "none", Band = "1-5", Name = "";
            public int GroupSize = 1, Level = 1;
            /// <summary>
            /// NextGroup is when the party size is read again. LastEvent starts far in the past, so
            /// the first combat event counts as a new engagement. Gear is the average equipped item
            /// level.
            /// </summary>
            public float NextGroup, LastEvent = -1000, Gear;
            /// <summary>
            /// Result of the last refresh; NextRefresh is when the character data is read again.
            /// </summary>
            public bool Valid;
            public float NextRefresh;
        }
        /// <summary>
        /// Contexts keyed by peer uid, dropped in AccountPlayed when the peer is no longer counted.
        /// </summary>
        static readonly Dictionary<long, PCtx> Ctxs = new Dictionary<long, PCtx>();

        /// <summary>
        /// Returns the character's context, or null when it has no class or name or is a GM. Data
        /// is reread from the last good save at most once a minute, so a change of class, spec,
        /// level or gear shows up within 60 s.
        /// </summary>
        public static PCtx CtxOf(long peer)
        {
            if (!Ctxs.TryGetValue(peer, out PCtx p)) Ctxs[peer] = p = new PCtx();
            float now = Time.realtimeSinceStartup;
            // Between refreshes, the cached result is returned without reading any save.
            if (now < p.NextRefresh) return p.Valid ? p : null;
            p.NextRefresh = now + 60;
            var s = CharacterServer.LastGoodOf(peer);
            var name = CharacterServer.CharacterOf(peer);
            p.Valid = s != null && !string.IsNullOrEmpty(s.ClassId) && !string.IsNullOrEmpty(name)
                && !CharacterServer.IsGmPeer(peer) && !CharacterServer.IsGmName(name);
            if (!p.Valid) return null;
            p.Name = name;
            p.Class = s.ClassId;
            p.Level = s.Level;
            p.Band = BandOf(s.Level);
            SpecOf(s, out p.Spec, out p.Role);
            p.Gear = GearOf(s);
            return p;
        }

        /// <summary>
        /// When above 0, it overrides the party size in GroupOf; TestEvent sets it and resets it
        /// afterwards.
        /// </summary>
        public static int TestGroupSize;
        /// <summary>
        /// Sizes 1 → "solo", 2–3 → "small", 4–5 → "full", 6 and up → "raid", the same string as the
        /// Raid content.
        /// </summary>
        public static string GroupName(int size)
        {
            if (size <= 1) return "solo";
            if (size <= 3) return "small";
            if (size <= 5) return "full";
            return Raid;
        }

        /// <summary>
        /// Party size is recounted from the roster at most every 5 s. The character is added when
        /// the roster lacks them, so an empty roster is 1 (solo) and a roster of three including
        /// them is 3 (small).
        /// </summary>
        public static string GroupOf(PCtx p, string content)
        {
            var t = TestGroupSize;
            if (t > 0) return GroupName(t);
            float now = Time.realtimeSinceStartup;
            if (now >= p.NextGroup)
            {
                p.NextGroup = now + 5;
                int n = 0; bool me = false;
                foreach (var member in Territory.PartyRegistry.RosterOf(p.Name))
                {
                    // Stops counting after 40 names, which bounds the loop on very large rosters.
                    if (++n > 40) break;
                    if (string.Equals(member, p.Name, StringComparison.OrdinalIgnoreCase)) me = true;
                }
                p.GroupSize = Math.Max(1, n + (me ? 0 : 1));
            }
            int size = p.GroupSize;
            // In a raid, the raid's own roster counts too.
            if (content == Raid) size = Math.Max(size, ValheimMMO.Raids.RaidServer.Locks.FirstOrDefault(l => l.Members.Contains(p.Name))?.Members.Count ?? 0);
            return GroupName(size);
        }

        // ---- What hit it ----

        static readonly Dictionary<int, string> HitKeys = new Dictionary<int, string>();
        /// <summary>
        /// Must stay in the same order as the damage array in HitKey, because the index found there
        /// picks the name here.
        /// </summary>
        static readonly string[] DamageNames = { "blunt", "slash", "pierce", "chop", "pickaxe", "fire", "frost", "lightning", "poison", "spirit" };

        /// <summary>
        /// What a hit counts as: an ability (no skill), a spell (a caster weapon's skill) or a weapon skill,
        /// each with its main damage type. A wand shot is its own key, and no hit at all is a dot.
        /// </summary>
        public static string HitKey(HitData hit)
        {
            // No hit data, as from damage over time, is keyed "dot".
            if (hit == null) return "dot";
            if (Wands.IsShot(hit)) return "wand";
            int part = 0;
            var d = hit.m_damage; float[] all = { d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit };
            // Picks the largest damage type, and the earlier type on a tie. Example: slash 30 and
            // fire 45 give index 5, "fire".
            for (int i = 1; i < all.Length; i++) if (all[i] > all[part]) part = i;
            // Skill times 16 plus the type index keeps keys distinct, since there are only ten
            // types.
            int cacheKey = (int)hit.m_skill * 16 + part;
            // Keys look like "ability/fire", "spell/frost" or "weapon:<skill>/slash", and each is
            // built once per skill and type pair.
            if (!HitKeys.TryGetValue(cacheKey, out string key)) HitKeys[cacheKey] = key =
                (hit.m_skill == Skills.SkillType.None ? "ability" : QuarterstaffSkill.IsCasterWeaponSkill(hit.m_skill) ? "spell" : "weapon:" + hit.m_skill) + "/" + DamageNames[part];
            return key;
        }

        /// <summary>
        /// Adds one use to the cell's ability entry. Once MaxAbilities keys exist, new keys are
        /// summed under "other", which may become one extra entry.
        /// </summary>
        static void AddAbility(Cell c, string key, double dmg, double heal)
        {
            if (!c.Abilities.TryGetValue(key, out AbAgg a))
            {
                if (c.Abilities.Count >= Balance.MaxAbilities && key != "other") { AddAbility(c, "other", dmg, heal); return; }
                c.Abilities[key] = a = new AbAgg();
            }
            a.Uses++; a.Dmg += dmg; a.Heal += heal;
        }

        static string CreatureId(Character c, ZDO z)
        {
            // Bosses, summoned creatures and unknown objects get no creature id, so they are not
            // counted per creature.
            if (c == null || z == null || c.IsBoss() || MobLevelsSummoned(c)) return null;
            if (z.GetString("ValheimMMO.RaidMob") != "") return null; // raid mobs are the raid's
            int prefab = z.GetPrefab();
            // Prefab names are cached per hash, including an empty name for prefabs that cannot be
            // found.
            if (!PrefabNames.TryGetValue(prefab, out string name)) PrefabNames[prefab] = name = ZNetScene.instance?.GetPrefab(prefab)?.name ?? "";
            if (name.Length == 0) return null;
            var rank = MobLevels.GetRank(c);
            // Ranked creatures get their own ids, such as "<prefab>@elite", so their numbers do
            // not mix with normal ones.
            return rank == MobRank.Champion ? name + "@champion" : rank == MobRank.Elite ? name + "@elite" : name;
        }

        static readonly Dictionary<int, string> PrefabNames = new Dictionary<int, string>();
        static bool MobLevelsSummoned(Character c) => MobLevels.IsSummoned(c);

        /// <summary>
        /// The mean item level over non-null equipped items, or 0 with nothing equipped.
        /// </summary>
        public static float GearOf(SaveSummary s)
        {
            if (s?.Equipped == null || s.Equipped.Count == 0) return 0;
            float sum = 0; int n = 0;
            foreach (var it in s.Equipped) if (it != null) { sum += LootRoller.ItemLevel(it); n++; }
            return n > 0 ? sum / n : 0;
        }

        /// <summary>
        /// Picks the mastery branch with the most ranks in the active spec's "node:rank,..." list.
        /// Example: "a:3,b:2" with branch X holding a and branch Y holding b gives X. A tie keeps
        /// the earlier branch, and with no ranks spent both outputs stay "none".
        /// </summary>
        public static void SpecOf(SaveSummary s, out string spec, out string role)
        {
            spec = "none"; role = "none";
            var trees = MasteryTrees.For(s.ClassId);
            if (trees == null || s.Custom == null) return;
            // Active spec "2" is used only when stored exactly as "2"; anything else means spec 1.
            string active = s.Custom.TryGetValue("ValheimMMO.ActiveSpec", out var a) && a == "2" ? "2" : "1";
            if (!s.Custom.TryGetValue("ValheimMMO.Spec" + active + "." + s.ClassId, out var csv) || string.IsNullOrEmpty(csv)) return;
            var ranks = new Dictionary<string, int>();
            foreach (var part in csv.Split(','))
            {
                int colon = part.LastIndexOf(':');
                // The rank follows the last colon, and entries with an empty id or a rank that is
                // not a number are skipped.
                if (colon > 0 && int.TryParse(part.Substring(colon + 1), out int v)) ranks[part.Substring(0, colon)] = v;
            }
            int best = 0;
            foreach (var branch in trees)
            {
                int sum = branch.Nodes.Sum(n => ranks.TryGetValue(n.Id, out int v) ? v : 0);
                if (sum > best) { best = sum; spec = branch.Name; role = branch.Role.ToString().ToLowerInvariant(); }
            }
        }

        // ---- Contents ----

        /// <summary>Where a point is, as a content. Dungeon instances are their own shards (Y above 1000).</summary>
        public static string ContentAt(string name, Vector3 pos)
        {
            // Positions above y 1000 are dungeon shards; everything lower is open world.
            if (pos.y > 1000f)
            {
                var run = DungeonServer.HostAt(pos)?.Run;
                // A run with any mythic tier counts as mythic content.
                if (run != null) return run.Mythic > 0 ? Mythic : Dungeon;
                if (name != null && RaidServer.Locks.Any(l => l.Members.Contains(name))) return Raid;
                return Dungeon; // a shard with nothing in it: between runs
            }
            // A missing peer position is Vector3.zero and also lands here.
            return Open;
        }

        /// <summary>A hit or kill is its own event: a creature tagged as a world event, raid mob or dungeon run
        /// mob decides its content; otherwise the player's position does.</summary>
        static string ContentOfCreature(string playerName, Vector3 playerPos, ZDO creature)
        {
            if (creature != null)
            {
                // Checked in order: a tracked world event creature, a raid mob, then a dungeon run
                // mob. The first match decides the content even where the player's position would
                // say otherwise.
                if (WorldEventServer.Tracked(creature.m_uid)) return WorldBoss;
                if (creature.GetString("ValheimMMO.RaidMob") != "") return Raid;
                if (creature.GetInt("ValheimMMO.D5.Run") > 0) return creature.GetInt("ValheimMMO.D5.Mythic") > 0 ? Mythic : Dungeon;
            }
            // Untagged creatures, or no creature, fall back to the player's position.
            return ContentAt(playerName, playerPos);
        }

        /// <summary>
        /// Vector3.zero for a peer that is not connected, which ContentAt reads as open world.
        /// </summary>
        static Vector3 PosOf(long peer) => ZNet.instance?.GetPeer(peer)?.GetRefPos() ?? Vector3.zero;
        /// <summary>
        /// Null when the character or its view is missing or invalid; callers treat null as "no
        /// tagged creature" or return.
        /// </summary>
        static ZDO ZdoOf(Character c)
        {
            var nv = c != null ? c.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() ? nv.GetZDO() : null;
        }

        // ---- Recording ----

        static Cell CombatCell(PCtx p, string content, int level = 0)
        {
            // Gaps of up to 5 s between a character's events count as combat time; a longer gap
            // starts a new engagement worth 1 s. Example: events at 10, 12 and 20 s add 1 + 2 + 1
            // = 4 s.
            float now = Time.realtimeSinceStartup;
            float gap = now - p.LastEvent;
            p.LastEvent = now;
            var c = Today().CellFor(p, content, level);
            float sec = gap <= 5 ? gap : 1;
            c.CombatSec += sec;
            // Gear is weighted by the same seconds, so Row.Gear averages over combat time.
            c.GearSec += p.Gear * sec;
            _dirty = true;
            return c;
        }

        /// <summary>
        /// Records damage dealt by the peer's character. The content comes from the victim's tags
        /// or the attacker's position, and the damage is also counted under the hit's ability key.
        /// </summary>
        public static void OnDamage(Character victim, long peer, float lost, HitData hit = null)
        {
            if (!_active || lost <= 0) return;
            var p = CtxOf(peer);
            if (p == null) return;
            var c = CombatCell(p, ContentOfCreature(p.Name, PosOf(peer), ZdoOf(victim)));
            c.Dealt += lost;
            AddAbility(c, HitKey(hit), lost, 0);
        }

        /// <summary>A creature's hit on a player: damage taken, counted for the player's cell and for the
        /// creature.</summary>
        public static void OnPlayerHit(Character victim, HitData hit)
        {
            // Only creature hits on players count: PvP and creature-on-creature hits are ignored.
            if (!_active || hit == null || !(victim is Player)) return;
            var attacker = hit.GetAttacker();
            if (attacker == null || attacker is Player) return;
            var victimZdo = ZdoOf(victim);
            if (victimZdo == null) return;
            // The owner of a player's object is that player's peer, which links the hit to a
            // character context.
            long peer = victimZdo.GetOwner();
            var p = CtxOf(peer);
            if (p == null) return;
            float amount = hit.GetTotalDamage();
            if (amount <= 0f) return;
            // The hitting creature's tags decide the content, so a world event boss's hits count
            // as worldboss content.
            CombatCell(p, ContentOfCreature(p.Name, PosOf(peer), ZdoOf(attacker))).Taken += amount;
            var creature = CreatureId(attacker, ZdoOf(attacker));
            // The creature entry is keyed by the player's level, so damage taken per creature can
            // be compared across level bands; it is skipped when the cap is full.
            if (creature != null) { var a = Today().CreatureFor(creature, p.Level); if (a != null) a.Taken += amount; }
        }

        /// <summary>
        /// Counts healing done by player characters, keyed "heal/self" or "heal/other". The
        /// healer's owner peer is the one credited.
        /// </summary>
        public static void OnHeal(Character healer, Character healed, float amount)
        {
            if (!_active || amount <= 0 || !(healer is Player)) return;
            var zdo = ZdoOf(healer);
            if (zdo == null) return;
            long peer = zdo.GetOwner();
            var p = CtxOf(peer);
            if (p == null) return;
            var c = CombatCell(p, ContentAt(p.Name, PosOf(peer)));
            c.Healed += amount;
            AddAbility(c, ReferenceEquals(healed, healer) ? "heal/self" : "heal/other", 0, amount);
        }

        public static void OnDeath(long peer, string cause, bool pvp)
        {
            if (!_active) return;
            var p = CtxOf(peer);
            if (p == null) return;
            var pos = PosOf(peer);
            var content = pvp ? Pvp : ContentAt(p.Name, pos);
            // Deaths use CellFor, not CombatCell, so they add no combat seconds.
            var c = Today().CellFor(p, content);
            c.Deaths++;
            // Up to 40 distinct causes per cell; further new causes are dropped, while known ones
            // still count.
            if (!string.IsNullOrEmpty(cause) && (c.Causes.ContainsKey(cause) || c.Causes.Count < 40)) { c.Causes.TryGetValue(cause, out int n); c.Causes[cause] = n + 1; }
            _dirty = true;
            // Only deaths in dungeon content are checked for a wipe.
            if (content == Dungeon || content == Mythic) CountWipe(p, pos);
        }

        // ---- Wipes ----

        static readonly Dictionary<int, List<Mark>> RunDeaths = new Dictionary<int, List<Mark>>();
        /// <summary>
        /// Game time of the last counted wipe per run id, used to ignore a repeat within 120 s.
        /// </summary>
        static readonly Dictionary<int, float> RunWipeAt = new Dictionary<int, float>();

        /// <summary>
        /// A run is wiped when as many different players have died within 90 s of each other as the run has
        /// members that were inside in the last 30 s. A second wipe of the same run within 120 s is not
        /// counted.
        /// </summary>
        static void CountWipe(PCtx p, Vector3 pos)
        {
            // The run hosting the death position; deaths outside any run are ignored.
            var run = DungeonServer.HostAt(pos)?.Run;
            if (run == null) return;
            float now = Time.time;
            if (!RunDeaths.TryGetValue(run.Id, out var marks)) RunDeaths[run.Id] = marks = new List<Mark>();
            // Deaths older than 90 s no longer count towards a wipe.
            marks.RemoveAll(m => now - m.At > 90);
            // One mark per character, so a character dying twice in the window still counts once.
            if (!marks.Any(m => m.Sid == p.Sid)) marks.Add(new Mark { Sid = p.Sid, At = now });
            int inside = run.Members.Count(m => now - m.LastInside <= 30);
            // Example: with four members inside, the fourth different death marks a wipe. With
            // nobody counted inside, a single death is enough.
            if (marks.Count < Math.Max(1, inside)) return;
            if (RunWipeAt.TryGetValue(run.Id, out float before) && now - before < 120) return;
            RunWipeAt[run.Id] = now;
            // Marks are cleared so the same deaths cannot count towards a second wipe.
            marks.Clear();
            // Stored under the dungeon id and the run's mythic tier.
            Today().RunFor(Dungeon, run.Host.Def.id, run.Mythic).Wipes++;
            _dirty = true;
        }

        class Mark { public int Sid; public float At; }

        /// <summary>
        /// Removes wipe trackers for runs with no deaths in the last 600 s, and wipe times older
        /// than 600 s.
        /// </summary>
        static void PruneRuns(float now)
        {
            foreach (var id in RunDeaths.Where(kv => kv.Value.Count == 0 || now - kv.Value.Max(m => m.At) > 600).Select(kv => kv.Key).ToList()) RunDeaths.Remove(id);
            foreach (var id in RunWipeAt.Where(kv => now - kv.Value > 600).Select(kv => kv.Key).ToList()) RunWipeAt.Remove(id);
        }

        // ---- Kills ----

        /// <summary>
        /// Every normal or ranked creature a classed player kills is counted per creature. Elites, champions
        /// and bosses also get a kill time, from the first hit of the fight to the death; a mob nobody hit
        /// is not a data point.
        /// </summary>
        public static void OnKill(Character victim, KillInfo info, long killerPeer)
        {
            if (!_active || info == null) return;
            // Rank 1 is elite and rank 2 is champion.
            bool elite = info.Rank == 1, champion = info.Rank == 2;
            var z = ZdoOf(victim);
            // The damage ledger gives the fight's first hit and the peers who dealt damage.
            var entry = DamageLedger.Get(victim);
            var p = CtxOf(killerPeer);
            // Non-boss, non-summoned, uncheated kills by a classed killer are counted per
            // creature, whatever their rank.
            if (p != null && !info.Boss && !info.Summoned && !info.Cheated && !string.IsNullOrEmpty(info.Prefab)) AddCreatureKill(info, elite, champion, p, entry);
            if (!elite && !champion && !info.Boss) return; // normals are recorded as creatures, above
            if (z != null && z.GetString("ValheimMMO.D5.Boss") != "") return; // the run's boss has its own event
            if (z != null && z.GetString("ValheimMMO.RaidMob") != "") return; // raid mobs are the raid's
            // A kill with no recorded first hit has no fight length and is skipped.
            if (entry == null || entry.FirstHit <= 0f) return;
            float seconds = Time.time - entry.FirstHit;
            // Fight lengths under 0.5 s or over an hour are not kept.
            if (seconds < 0.5f || seconds > 3600f) return;
            // With no killer context, the name is null and the raid membership check in ContentAt
            // finds nothing.
            var content = ContentOfCreature(p?.Name, PosOf(killerPeer), z);
            string kind = info.Boss ? "boss" : champion ? "champion" : "elite";
            // Bosses are keyed by prefab, and elites and champions by the band of their own level.
            // Example: an elite of level 13 goes under "11-15".
            string id = info.Boss ? info.Prefab : BandOf(info.Level);
            // Participants are the peers who dealt damage, at least 1.
            AddKill(kind, id, content, seconds, Mathf.Max(1, entry.ByPeer.Count));
        }

        /// <summary>
        /// Adds one kill to the creature entry for the killer's level. Example: a champion boar
        /// killed 12 s after its first hit by two peers adds Kills 1, Timed 1, KillSec 12 and
        /// Participants 2.
        /// </summary>
        static void AddCreatureKill(KillInfo info, bool elite, bool champion, PCtx p, DamageLedger.Entry e)
        {
            var id = info.Prefab + (champion ? "@champion" : elite ? "@elite" : "");
            var a = Today().CreatureFor(id, p.Level);
            if (a == null) return;
            a.Kills++; a.MobLevel += info.Level;
            a.Participants += Mathf.Max(1, e?.ByPeer.Count ?? 1);
            if (e != null && e.FirstHit > 0)
            {
                float sec = Time.time - e.FirstHit;
                // Only times between 0.2 and 900 s count as timed kills; other kills still count
                // in Kills.
                if (sec >= 0.2f && sec <= 900) { a.Timed++; a.KillSec += sec; }
            }
            _dirty = true;
        }

        /// <summary>
        /// Adds one timed kill; FastestSec takes the first time, then the minimum.
        /// </summary>
        static void AddKill(string kind, string id, string content, double seconds, int participants)
        {
            var k = Today().KillFor(kind, id, content);
            k.Kills++; k.TotalSec += seconds; k.Participants += participants;
            k.FastestSec = k.FastestSec <= 0 ? seconds : Math.Min(k.FastestSec, seconds);
            _dirty = true;
        }

        /// <summary>
        /// Dungeon boss kill, keyed "&lt;dungeon id&gt;/&lt;boss id&gt;", with all run members as
        /// participants.
        /// </summary>
        public static void OnRunBoss(DungeonServer.Run run, string bossId, double seconds)
        {
            if (!_active || run == null || seconds <= 0.5 || seconds > 3600) return;
            AddKill("boss", run.Host.Def.id + "/" + bossId, run.Mythic > 0 ? Mythic : Dungeon, seconds, Mathf.Max(1, run.Members.Count));
        }

        /// <summary>
        /// Adds a dungeon clear, its time since the run started and its class composition, under
        /// the run's mythic tier.
        /// </summary>
        public static void OnDungeonClear(DungeonServer.Run run)
        {
            if (!_active || run == null) return;
            var r = Today().RunFor(Dungeon, run.Host.Def.id, run.Mythic);
            r.Clears++;
            // A start time later than now counts as 0 s.
            r.ClearSec += Math.Max(0, Time.time - run.StartedAt);
            AddComp(r, run.Members.Select(m => m.ClassId));
            _dirty = true;
        }

        /// <summary>
        /// Adds one enrage to the run counter for a type, id and tier.
        /// </summary>
        public static void OnEnrage(string type, string id, int tier)
        {
            if (!_active) return;
            Today().RunFor(type, id, tier).Enrages++;
            _dirty = true;
        }

        // ---- Raids ----

        public static void OnRaidEvent(string what, string raid, string bossId, double seconds, int size, bool allDown, double elapsedSec, IEnumerable<string> classes)
        {
            if (!_active) return;
            // A boss kill records its kill time. When all bosses are down, the whole raid counts
            // as one clear with its elapsed time and the classes taking part.
            if (what == "kill")
            {
                if (seconds > 0.5 && seconds < 3600) AddKill("boss", raid + "/" + bossId, Raid, seconds, Mathf.Max(1, size));
                if (allDown)
                {
                    var r = Today().RunFor(Raid, raid, 0);
                    r.Clears++; r.ClearSec += Math.Max(0, elapsedSec);
                    AddComp(r, classes);
                }
            }
            else if (what == "reset:wipe") Today().RunFor(Raid, raid, 0).Wipes++;
            else if (what == "enrage") Today().RunFor(Raid, raid, 0).Enrages++;
            // Set for every event kind, including ones that change nothing.
            _dirty = true;
        }

        /// <summary>How many runs were finished with each combination of classes.</summary>
        static void AddComp(RunAgg r, IEnumerable<string> classes)
        {
            // Sorted ordinally, so the same classes in any order give one key, and a missing class
            // is "?". Example: Mage, empty, Warrior, Mage gives "?+Mage+Mage+Warrior".
            var key = string.Join("+", classes.Select(c => string.IsNullOrEmpty(c) ? "?" : c).OrderBy(c => c, StringComparer.Ordinal).ToArray());
            // Empty compositions and keys longer than 120 characters are not recorded.
            if (key.Length == 0 || key.Length > 120) return;
            r.Comps.TryGetValue(key, out int n);
            // At most 60 distinct compositions per run counter; known ones still count after that.
            if (r.Comps.ContainsKey(key) || r.Comps.Count < 60) r.Comps[key] = n + 1;
        }

        // ---- Progression ----

        /// <summary>What a character gained between two saves: experience, gold and levels.</summary>
        public static void OnSave(long peer, SaveSummary before, SaveSummary now)
        {
            if (!_active || before == null || now == null) return;
            // Same level: the difference. Higher level: the new level's experience so far. Lower
            // level: nothing. Example: level 9 at 1200 and level 9 at 1500 give 300; level 9 and
            // then level 10 at 200 give 200.
            long xp = now.Level == before.Level ? now.Xp - before.Xp : now.Level > before.Level ? now.Xp : 0;
            long gold = now.Gold - before.Gold;
            bool lvl = now.Level == before.Level + 1; // only a single level gained counts as a level up
            // Saves with no gain and no level-up leave the data unchanged.
            if (xp <= 0 && gold == 0 && !lvl) return;
            var p = CtxOf(peer);
            if (p == null) return; // no class yet: does not enter the balance
            // Gains go to the level the character had before, so they count where they were
            // earned.
            var c = Today().CellFor(p, ContentAt(p.Name, PosOf(peer)), before.Level);
            // Implausibly large jumps are ignored, on either side of gold.
            if (xp > 0 && xp <= 100000000) c.Xp += xp;
            if (gold > 0 && gold <= 1000000000) c.GoldGained += gold; else if (gold < 0 && gold >= -1000000000) c.GoldSpent += -gold;
            if (lvl) c.LevelUps++;
            _dirty = true;
        }

        static void SaveAsync()
        {
            if (_today == null) return;
            // Cleared before the snapshot, so anything recorded while the file is written marks
            // the day dirty again.
            _dirty = false;
            try
            {
                var snap = _today.Snapshot(); // the live dictionaries are touched only here, on the game thread
                var path = PathFor(snap.Day);
                Directory.CreateDirectory(Dir);
                // Serializing and writing run on a worker under FileLock. A failure is only
                // logged; the next recording sets _dirty again and so leads to another save.
                Task.Run(() => { try { var text = Newtonsoft.Json.JsonConvert.SerializeObject(snap); lock (FileLock) AtomicFile.WriteAllText(path, text); } catch (Exception e) { Plugin.Log.LogWarning("Balance: could not save: " + e.Message); } });
            }
            catch (Exception e) { Plugin.Log.LogWarning("Balance: could not save: " + e.Message); }
        }

        /// <summary>
        /// Writes today's data synchronously on the calling thread; Tick uses this when collection
        /// stops.
        /// </summary>
        public static void FlushNow()
        {
            if (_today == null) return;
            try
            {
                var snap = _today.Snapshot(); // as in SaveAsync
                Directory.CreateDirectory(Dir);
                lock (FileLock) AtomicFile.WriteAllText(PathFor(snap.Day), Newtonsoft.Json.JsonConvert.SerializeObject(snap));
                // Cleared only after a successful write, so a failed flush leaves the day marked
                // dirty.
                _dirty = false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Balance: could not save: " + e.Message); }
        }

        // ---- Weekly roll-up ----

        /// <summary>The Monday of the week a day (yyyyMMdd) is in.</summary>
        public static string WeekOf(string day)
        {
            // Throws on text that is not yyyyMMdd; the roll-up checks the day string first.
            var d = DateTime.ParseExact(day, "yyyyMMdd", CultureInfo.InvariantCulture);
            // Steps back to Monday: Sunday (0) goes back 6 days, Monday 0 days and Wednesday 2
            // days.
            return d.AddDays(-(((int)d.DayOfWeek + 6) % 7)).ToString("yyyyMMdd");
        }

        /// <summary>
        /// Week files also match "balance_*.json". Their names give "week_xxxxxxxx", which is not 8
        /// characters, so both passes below skip them.
        /// </summary>
        public static string WeekPath(string week) => Path.Combine(Dir, "balance_week_" + week + ".json");

        /// <summary>
        /// Days older than a few days are merged into their week's file (each day once); daily files older
        /// than the days to keep are deleted, but only once their week has them.
        /// </summary>
        static void RollupAndPrune(string today, int keepDays)
        {
            try
            {
                // With no folder yet, there is nothing to roll up or delete.
                if (!Directory.Exists(Dir)) return;
                var now = DateTime.ParseExact(today, "yyyyMMdd", CultureInfo.InvariantCulture);
                // yyyyMMdd strings sort the same way as dates, so ordinal comparisons against
                // these limits compare dates.
                var rollBefore = now.AddDays(-RollupAfterDays).ToString("yyyyMMdd");
                var deleteBefore = now.AddDays(-keepDays).ToString("yyyyMMdd");
                lock (FileLock)
                {
                    var weeks = new Dictionary<string, DayData>();
                    var changed = new HashSet<string>();
                    // Sorting by name processes days in date order.
                    foreach (var file in Directory.GetFiles(Dir, "balance_*.json").OrderBy(f => f, StringComparer.Ordinal))
                    {
                        var day = Path.GetFileNameWithoutExtension(file).Substring("balance_".Length);
                        // Skips week files, other names, and days still inside the roll-up window.
                        if (day.Length != 8 || !day.All(char.IsDigit) || string.CompareOrdinal(day, rollBefore) >= 0) continue;
                        var week = WeekOf(day);
                        if (!weeks.TryGetValue(week, out DayData w))
                        {
                            // Opens the week's existing file or starts one whose Day is the
                            // Monday.
                            w = AtomicFile.Load(WeekPath(week), "Balance", Newtonsoft.Json.JsonConvert.DeserializeObject<DayData>) ?? new DayData { Day = week, Realm = Realm };
                            // Files written in the daily layout have no Days list.
                            if (w.Days == null) w.Days = new List<string>();
                            w.Index();
                            weeks[week] = w;
                        }
                        // Each day is merged into its week once, so rerunning the roll-up adds
                        // nothing twice.
                        if (w.Days.Contains(day)) continue;
                        DayData d;
                        // A daily file that cannot be read is logged and left in place; it is
                        // neither merged nor marked as rolled up.
                        try { d = Newtonsoft.Json.JsonConvert.DeserializeObject<DayData>(File.ReadAllText(file)); }
                        catch (Exception e) { Plugin.Log.LogWarning("Balance: could not read " + file + ": " + e.Message); continue; }
                        if (d == null) continue;
                        d.Index();
                        MergeInto(w, d);
                        w.Days.Add(day);
                        changed.Add(week);
                    }
                    foreach (var week in changed)
                    {
                        var w = weeks[week];
                        w.Days.Sort(StringComparer.Ordinal);
                        // A week is written only when new days were added, with Days sorted.
                        // Snapshot rounds the numbers as in daily files.
                        AtomicFile.WriteAllText(WeekPath(week), Newtonsoft.Json.JsonConvert.SerializeObject(w.Snapshot()));
                    }
                    foreach (var file in Directory.GetFiles(Dir, "balance_*.json"))
                    {
                        var day = Path.GetFileNameWithoutExtension(file).Substring("balance_".Length);
                        // Days not older than the keep limit are kept, and week files fail the
                        // length check.
                        if (day.Length != 8 || string.CompareOrdinal(day, deleteBefore) >= 0) continue;
                        var week = WeekOf(day);
                        // A day counts as rolled up if this pass's week holds it, or else if the
                        // week file on disk lists it.
                        bool rolled = weeks.TryGetValue(week, out DayData w)
                            ? w.Days.Contains(day)
                            : File.Exists(WeekPath(week)) && (Newtonsoft.Json.JsonConvert.DeserializeObject<DayData>(File.ReadAllText(WeekPath(week)))?.Days?.Contains(day) ?? false);
                        // A daily file is deleted only once its week holds it. With KeepDays below
                        // RollupAfterDays, a day can be old enough to delete but not yet rolled
                        // up, and it is then kept.
                        if (rolled) File.Delete(file);
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Balance: could not roll up or prune: " + e.Message); }
        }

        /// <summary>Adds one day's (or week's) numbers into another, indexed, one.</summary>
        public static void MergeInto(DayData dst, DayData src)
        {
            // Adds src into dst. dst must be indexed; src is only read through its lists.
            foreach (var s in src.Cells)
            {
                // Matching uses KeyOf, so cells with the same six identity values are summed.
                var key = KeyOf(s);
                if (!dst.CellIx.TryGetValue(key, out Cell c))
                {
                    dst.CellIx[key] = c = new Cell { Class = s.Class, Spec = s.Spec, Role = s.Role, Band = s.Band, Level = s.Level, Content = s.Content, Group = s.Group };
                    dst.Cells.Add(c);
                }
                c.CombatSec += s.CombatSec; c.Dealt += s.Dealt; c.Taken += s.Taken; c.Healed += s.Healed;
                c.PlayedSec += s.PlayedSec; c.Xp += s.Xp; c.GearSec += s.GearSec;
                c.GoldGained += s.GoldGained; c.GoldSpent += s.GoldSpent; c.LevelUps += s.LevelUps; c.ResSec += s.ResSec; c.StarvedSec += s.StarvedSec;
                // A live source still holds Sids, so their count is added as well.
                c.Deaths += s.Deaths; c.Players += s.Players + s.Sids.Count;
                foreach (var kv in s.Causes)
                {
                    // The 40-cause cap applies here too, and causes beyond it are dropped.
                    if (!c.Causes.ContainsKey(kv.Key) && c.Causes.Count >= 40) continue;
                    c.Causes.TryGetValue(kv.Key, out int n);
                    c.Causes[kv.Key] = n + kv.Value;
                }
                foreach (var kv in s.Abilities)
                {
                    // Abilities beyond the cap are summed under "other", as in AddAbility.
                    var name = c.Abilities.ContainsKey(kv.Key) || c.Abilities.Count < MaxAbilities ? kv.Key : "other";
                    if (!c.Abilities.TryGetValue(name, out AbAgg a)) c.Abilities[name] = a = new AbAgg();
                    a.Uses += kv.Value.Uses; a.Dmg += kv.Value.Dmg; a.Heal += kv.Value.Heal;
                }
            }
            // Creatures are summed by id and level with no MaxCreatures cap.
            foreach (var s in src.Creatures)
            {
                var key = s.Id + "|" + s.Level;
                if (!dst.CreatureIx.TryGetValue(key, out CreatureAgg c))
                {
                    dst.CreatureIx[key] = c = new CreatureAgg { Id = s.Id, Level = s.Level };
                    dst.Creatures.Add(c);
                }
                c.Kills += s.Kills; c.Timed += s.Timed; c.Participants += s.Participants;
                c.KillSec += s.KillSec; c.Taken += s.Taken; c.MobLevel += s.MobLevel;
            }
            foreach (var s in src.Kills)
            {
                var k = dst.KillFor(s.Kind, s.Id, s.Content);
                k.Kills += s.Kills; k.Participants += s.Participants; k.TotalSec += s.TotalSec;
                // A time of 0 means none on either side; otherwise the smaller time wins.
                k.FastestSec = k.FastestSec <= 0 ? s.FastestSec : s.FastestSec <= 0 ? k.FastestSec : Math.Min(k.FastestSec, s.FastestSec);
            }
            foreach (var s in src.Runs)
            {
                var r = dst.RunFor(s.Type, s.Id, s.Tier);
                r.Clears += s.Clears; r.Wipes += s.Wipes; r.Enrages += s.Enrages; r.ClearSec += s.ClearSec;
                // Compositions are summed without the 60-key cap.
                foreach (var kv in s.Comps) { r.Comps.TryGetValue(kv.Key, out int n); r.Comps[kv.Key] = n + kv.Value; }
            }
        }

        // ---- Queries ----

        /// <summary>Today and the days before it that have a file, newest first.</summary>
        static IEnumerable<DayData> DaysBack(int days)
        {
            // Yields today and earlier days that exist, newest first, for the given number of
            // calendar days.
            var today = DayNow;
            var t = DateTime.ParseExact(today, "yyyyMMdd", CultureInfo.InvariantCulture);
            // Example: days 1 is today only, and days 7 covers today and the six days before.
            for (int i = 0; i < days; i++)
            {
                var day = t.AddDays(-i).ToString("yyyyMMdd");
                // Today's live data is yielded directly; callers snapshot or clone it before using
                // it.
                if (_today != null && _today.Day == day) { yield return _today; continue; }
                if (!PastCache.TryGetValue(day, out DayData d))
                {
                    d = LoadDay(day);
                    // Past days are cached. Today's file loaded while collection is inactive is
                    // not, so it is read again each time.
                    if (d != null && day != today) PastCache[day] = d;
                }
                // Missing days are skipped; daysFound in Query counts what was found.
                if (d != null) yield return d;
            }
        }

        /// <summary>
        /// Builds the statistics view for a number of days back. Cells are filtered by band, class,
        /// exact level and group before they are merged into rows and checked for outliers, while
        /// kills, runs and creatures come from all cells of those days.
        /// </summary>
        public static object Query(int days, string band, string classId, string group = null, int level = 0, string detail = null)
        {
            // Days are limited to 1..KeepDays, because daily files older than that may already be
            // deleted.
            days = Mathf.Clamp(days, 1, KeepDays);
            // Rolls over to a new day first when the date has changed.
            if (_active) Today();
            // Asking for one level or a group splits the rows by that dimension.
            bool byLevel = detail == "level" || detail == "full" || level > 0;
            bool byGroup = detail == "group" || detail == "full" || !string.IsNullOrEmpty(group) && group != "all";
            var cells = new List<Cell>();
            var sum = new DayData();
            sum.Index();
            int found = 0;
            foreach (var d in DaysBack(days))
            {
                found++;
                foreach (var c in d.Cells)
                {
                    // An empty or "all" filter matches everything. The band must match exactly,
                    // and the class is compared ignoring case.
                    if (!string.IsNullOrEmpty(band) && band != "all" && c.Band != band) continue;
                    if (!string.IsNullOrEmpty(classId) && classId != "all" && !string.Equals(c.Class, classId, StringComparison.OrdinalIgnoreCase)) continue;
                    if (level > 0 && c.Level != level) continue;
                    if (!string.IsNullOrEmpty(group) && group != "all" && c.Group != group) continue;
                    // Live cells are cloned so their Sids are folded into Players and later
                    // recording cannot change the answer.
                    cells.Add(d == _today ? c.Clone() : c);
                }
                // Used only for kills, creatures and runs; their lists are merged whatever the
                // cell filters are.
                MergeInto(sum, d == _today ? d.Snapshot() : d);
            }
            var kills = sum.Kills.ToDictionary(k => k.Kind + "|" + k.Id + "|" + k.Content);
            var rows = Merge(cells, true, byLevel, byGroup);
            // Creature levels are player levels clamped to 21, so a level filter above 21 matches
            // no creature.
            var creatures = sum.Creatures.Where(c => level <= 0 || c.Level == level);
            // Kills and runs are limited to the 300 largest, creatures to the 400 most killed.
            // Averages divide by at least 1, and outliers use the configured thresholds.
            return new
            {
                enabled = Enabled, realm = Realm, days, daysFound = found,
                band = band ?? "all", @class = classId ?? "all", group = group ?? "all", level, detail = detail ?? "",
                settings = new { minSampleMinutes = MinSampleMinutes, minPlayers = MinPlayers, outlierPct = OutlierPct, keepDays = KeepDays, exactLevels = ExactLevels },
                rows = rows.Select(r => RowJson(r)).ToArray(),
                kills = kills.Values.OrderByDescending(k => k.Kills).Take(300).Select(k => new
                {
                    kind = k.Kind, id = k.Id, content = k.Content, kills = k.Kills,
                    avgSec = Math.Round(k.TotalSec / Math.Max(1, k.Kills), 1), fastestSec = Math.Round(k.FastestSec, 1),
                    avgParticipants = Math.Round((double)k.Participants / Math.Max(1, k.Kills), 1)
                }).ToArray(),
                creatures = creatures.OrderByDescending(c => c.Kills).Take(400).Select(c => new
                {
                    id = c.Id, level = c.Level, kills = c.Kills,
                    avgKillSec = c.Timed > 0 ? Math.Round(c.KillSec / c.Timed, 1) : 0, timed = c.Timed,
                    avgMobLevel = Math.Round(c.MobLevel / Math.Max(1, c.Kills), 1), avgTaken = Math.Round(c.Taken / Math.Max(1, c.Kills), 1),
                    avgParticipants = Math.Round((double)c.Participants / Math.Max(1, c.Kills), 1)
                }).ToArray(),
                runs = sum.Runs.OrderByDescending(r => r.Clears + r.Wipes).Take(300).Select(r => new
                {
                    type = r.Type, id = r.Id, tier = r.Tier, clears = r.Clears, wipes = r.Wipes, enrages = r.Enrages,
                    avgClearSec = r.Clears > 0 ? Math.Round(r.ClearSec / r.Clears, 1) : 0,
                    comps = r.Comps.OrderByDescending(kv => kv.Value).Take(8).Select(kv => new { comp = kv.Key, runs = kv.Value }).ToArray()
                }).ToArray(),
                outliers = FindOutliers(cells, MinSampleMinutes, MinPlayers, OutlierPct).ToArray()
            };
        }

        /// <summary>The days back merged into one set of numbers, as a file would hold them.</summary>
        public static object QueryRaw(int days)
        {
            // Sums the days back into one DayData shaped like a file, with Days listing which days
            // went in.
            days = Mathf.Clamp(days, 1, KeepDays);
            if (_active) Today();
            var all = new DayData { Day = DayNow, Realm = Realm, Days = new List<string>() };
            all.Index();
            foreach (var d in DaysBack(days))
            {
                // Today is snapshotted so its Sids are folded in and the live data is left
                // unchanged.
                MergeInto(all, d == _today ? d.Snapshot() : d);
                all.Days.Add(d.Day);
            }
            // The final snapshot rounds the numbers as a saved file would.
            return all.Snapshot();
        }

        // ---- Testing ----

        /// <summary>Testing only: what has been collected today, in totals.</summary>
        public static object TestState()
        {
            // While inactive, this shows the last day held, which is null after collection stops.
            var day = _active ? Today() : _today;
            var cells = day?.Cells.ToArray() ?? new Cell[0];
            var online = new List<string>();
            var peers = new Dictionary<string, string>();
            if (ZNet.instance != null)
            {
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    // Peers without a known character appear as empty names and get no entry in
                    // peers.
                    var name = CharacterServer.CharacterOf(peer.m_uid) ?? "";
                    online.Add(name);
                    if (name.Length > 0) peers[name] = peer.m_uid.ToString();
                }
            }
            return new
            {
                active = _active, day = day?.Day, cells = cells.Length,
                combatSec = cells.Sum(c => c.CombatSec), dealt = cells.Sum(c => c.Dealt), taken = cells.Sum(c => c.Taken), healed = cells.Sum(c => c.Healed),
                playedSec = cells.Sum(c => c.PlayedSec), xp = cells.Sum(c => c.Xp), deaths = cells.Sum(c => c.Deaths),
                kills = day != null ? day.Kills.Sum(k => k.Kills) : 0,
                goldGained = cells.Sum(c => c.GoldGained), goldSpent = cells.Sum(c => c.GoldSpent), levelUps = cells.Sum(c => c.LevelUps),
                resourceSec = cells.Sum(c => c.ResSec), starvedSec = cells.Sum(c => c.StarvedSec),
                creatures = day != null ? day.Creatures.Count : 0,
                creatureKills = day != null ? day.Creatures.Sum(c => c.Kills) : 0,
                levels = cells.Where(c => c.Level > 0).Select(c => c.Level).Distinct().OrderBy(l => l).ToArray(),
                groups = cells.Select(c => c.Group).Distinct().OrderBy(g => g).ToArray(),
                abilities = cells.SelectMany(c => c.Abilities.Keys).Distinct().OrderBy(k => k).ToArray(),
                maxAbilities = cells.Length != 0 ? cells.Max(c => c.Abilities.Count) : 0,
                realm = Realm,
                runs = day != null ? day.Runs.Count : 0,
                path = day != null ? PathFor(day.Day) : null,
                online,
                peers,
                accounts = online.Select(n => CharacterServer.ByName(n)?.Account).Where(a => a != null).ToArray()
            };
        }

        /// <summary>Testing only: feed a player's numbers in without waiting for a fight to go through.</summary>
        /// <param name="kind">damage | taken | heal | death | xp | played | gold | levelup | starved | kill | creaturehit</param>
        public static object TestEvent(string kind, string name, double amount, string cause, string content, int level = 0, int group = 0)
        {
            // Finds the peer by character name, ignoring case; when several match, the last one
            // wins.
            long peer = 0;
            foreach (var zp in ZNet.instance.GetPeers()) if (string.Equals(CharacterServer.CharacterOf(zp.m_uid), name, StringComparison.OrdinalIgnoreCase)) peer = zp.m_uid;
            if (peer == 0) throw new InvalidOperationException("no such character online: " + name);
            if (!_active) throw new InvalidOperationException("balance collection is off");
            var p = CtxOf(peer);
            if (p == null) throw new InvalidOperationException("no class on that character's last save (or a GM character: never counted)");
            // Forces the group size for this call only; the finally block resets it even when the
            // event throws.
            TestGroupSize = group;
            try
            {
                switch (kind)
                {
                    // Goes through CombatCell like real events, so combat time and gear time are
                    // added as well.
                    case "damage": { var c = CombatCell(p, content ?? Open, level); c.Dealt += amount; AddAbility(c, cause ?? "test/hit", amount, 0); break; }
                    case "taken": CombatCell(p, content ?? Open, level).Taken += amount; break;
                    case "heal": { var c = CombatCell(p, content ?? Open, level); c.Healed += amount; AddAbility(c, cause ?? "heal/other", 0, amount); break; }
                    // Uses the real death path. The content is used only to choose PvP, and
                    // elsewhere the character's position decides.
                    case "death": OnDeath(peer, cause ?? "Greydwarf", content == Pvp); break;
                    // These kinds use CellFor, so they add no combat time.
                    case "xp": Today().CellFor(p, content ?? Open, level).Xp += amount; break;
                    case "played": Today().CellFor(p, content ?? Open, level).PlayedSec += amount; break;
                    case "gold": { var c = Today().CellFor(p, content ?? Open, level); if (amount >= 0) c.GoldGained += amount; else c.GoldSpent += -amount; break; }
                    case "levelup": Today().CellFor(p, content ?? Open, level).LevelUps++; break;
                    // Reports 60 combat seconds with the given starved seconds, skipping the rate
                    // limit and the recent-combat check.
                    case "starved": ApplyResource(peer, 60, (float)amount, true, level); break;
                    // amount is the kill time in seconds, for a creature on that area level
                    case "kill": { var c = Today().CreatureFor(cause ?? "Boar", level > 0 ? level : p.Level); if (c != null) { c.Kills++; c.Timed++; c.KillSec += amount; c.Participants++; c.MobLevel++; } break; }
                    // amount is the damage taken and cause the creature's prefab name
                    case "creaturehit": { var c = Today().CreatureFor(cause ?? "Boar", level > 0 ? level : p.Level); if (c != null) c.Taken += amount; break; }
                    // Unknown kinds throw before anything is recorded; the finally block still
                    // resets the group size.
                    default: throw new ArgumentException("kind: damage | taken | heal | death | xp | played | gold | levelup | starved | kill | creaturehit");
                }
            }
            finally { TestGroupSize = 0; }
            // Set after every successful event, so the next tick saves.
            _dirty = true;
            return new { p.Class, p.Spec, p.Role, p.Band, p.Level };
        }

        /// <summary>Testing only: the week a day is rolled up under, and what merging does to a synthetic day.</summary>
        public static object TestRollup()
        {
            // Uses the real UTC clock, not TestNow, to build the sample day names.
            var day = DateTime.UtcNow.AddDays(-10).ToString("yyyyMMdd");
            var old = DateTime.UtcNow.AddDays(-KeepDays - 5).ToString("yyyyMMdd");
            var d = new DayData { Day = day };
            d.Index();
            // Both cells share one key, so merging must give a single cell with Dealt 150 and
            // Players 3.
            d.Cells.Add(new Cell { Class = "RollupTest", Spec = "none", Role = "none", Band = "1-5", Level = 3, Content = Open, Group = "solo", Dealt = 100, CombatSec = 10, Players = 2 });
            d.Cells.Add(new Cell { Class = "RollupTest", Spec = "none", Role = "none", Band = "1-5", Level = 3, Content = Open, Group = "solo", Dealt = 50, CombatSec = 5, Players = 1 });
            // A stand-alone DayData; nothing is read from or written to disk here.
            var week = new DayData { Day = "x" };
            week.Index();
            MergeInto(week, d);
            var cell = week.Cells.FirstOrDefault();
            return new { weekDay = day, oldDay = old, week = WeekOf(day), weekCells = week.Cells.Count, dealt = cell?.Dealt ?? 0, players = cell?.Players ?? 0 };
        }

        /// <summary>
        /// Replaces today's data with an empty day. Because _dirty is set, the next tick saves it
        /// over the day's file.
        /// </summary>
        public static void TestReset() { _today = new DayData { Day = DayNow }; _today.Index(); PastCache.Clear(); _dirty = true; }

        /// <summary>Outlier check on made-up numbers, for testing without the wait.</summary>
        public static object TestSynth(int minMinutes, int minPlayers, double pct)
        {
            // Example with pct 20 and thresholds met: Warrior 150, Mage 100 and Ranger 100 DPS
            // average 116.67, so Warrior (+28.6%) is flagged by both the spec and the class pass.
            // Priest is the only healer and is skipped, and deaths and experience are 0 everywhere
            // and are skipped.
            var cells = new List<Cell>();
            foreach (var cls in new[] { "Warrior", "Mage", "Ranger", "Priest" })
            {
                bool heals = cls == "Priest";
                var c = new Cell { Class = cls, Spec = heals ? "Holy" : "Arms", Role = heals ? "healer" : "damage", Band = "21-25", Content = Open, Group = "solo", CombatSec = 3600, PlayedSec = 7200, Players = 5 };
                if (heals) c.Healed = 3600d * 80; else c.Dealt = 3600d * (cls == "Warrior" ? 150 : 100);
                cells.Add(c);
            }
            // One player and one combat minute, so the default thresholds of 30 minutes and 3
            // players leave this row out; a threshold of 1 minute and 1 player lets its DPS of 900
            // in.
            cells.Add(new Cell { Class = "Rogue", Spec = "Arms", Role = "damage", Band = "21-25", Content = Open, CombatSec = 60, Dealt = 60 * 900, PlayedSec = 120, Players = 1 });
            return FindOutliers(cells, minMinutes, minPlayers, pct).ToArray();
        }
    }
}
