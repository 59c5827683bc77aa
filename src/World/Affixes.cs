/*
 * Loads affix definitions from a JSON file into a case-insensitive id index. It stores each mob's
 * affixes in its ZDO as a comma list of ids, with immunity, shield and state values under separate
 * keys. Readers go through Zdo and Parse, which caches one array per distinct stored string.
 * Writes happen only on the owning instance: OnRanked clears the list through Set and then calls
 * AddRandom, which calls Add, which calls Set again with the grown list. The rest turns a mob's
 * affixes into reward factors and colored label, line and tooltip text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Automation;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Raids;

namespace ValheimMMO.World
{
    // ================= affixes.json ==========================================

    public class AffixDb
    {
        /// <summary>
        /// Base counts per rank; OnRanked adds Mythic.ExtraEliteAffixes on top, so with these
        /// defaults and no extra an elite rolls 1 affix and a champion 2.
        /// </summary>
        public int eliteAffixes    = 1;
        public int championAffixes = 2;
        public AffixReward reward  = new AffixReward();
        public List<AffixDef> affixes = new List<AffixDef>();
    }

    public class AffixReward
    {
        /// <summary>
        /// Each share grows linearly with the affix count: with 3 affixes XpFactor gives 1 + 0.10 *
        /// 3 = 1.3, CopperFactor 1.45 and LootChance 0.12.
        /// </summary>
        public float xpPerAffix      = 0.10f;
        public float copperPerAffix  = 0.15f;
        public float lootChancePerAffix = 0.04f;
    }

    public class AffixDef
    {
        public string id;
        public string name;
        public string color   = "#ffffff";
        public string tooltip = "";
        public List<string> types = new List<string>();     // arcane
        /// <summary>
        /// These are shared by every affix and reach players through Describe; attackSpeed and
        /// moveSpeed are multipliers shown as their offset from 1, so 1.25 reads as 25.
        /// </summary>
        public float amount, cap, threshold, every, first, delay,
                     radius, slow, duration, windup, attackSpeed = 1f, moveSpeed = 1f,
                     addHealth = 0.5f, addDamage = 0.6f;
        /// <summary>
        /// Pool compares minLevel against the mob's effective level and uses boss to filter boss
        /// rolls; Problems requires realm to be set on at least one entry.
        /// </summary>
        public int count = 0, levelDrop = 0, minLevel = 0;
        public bool boss = false, realm = false;
    }

    /// <summary>
    /// Affixes on elite and champion mobs. The server rolls them and keeps them in the mob's ZDO,
    /// so every client reads the same list for labels, tooltips and glows.
    ///
    /// Wire format is a comma list of ids, or "-" for none:
    ///   shielded,frenzied
    /// </summary>
    public static class Affixes
    {
        /// <summary>
        /// Load replaces the whole object, including after a read failure, so Db is never left null
        /// by Load.
        /// </summary>
        public static AffixDb Db = new AffixDb();
        public static IEnumerable<AffixDef> All => Db.affixes;

        static readonly Dictionary<string, AffixDef> ById = new Dictionary<string, AffixDef>(StringComparer.OrdinalIgnoreCase);

        public static readonly string[] Known =
            { "shielded", "frenzied", "vampiric", "volatile", "frostbound", "arcane", "reinforced", "summoner" };

        /// <summary>
        /// A null id returns null instead of throwing.
        /// </summary>
        public static AffixDef Get(string id) => id != null && ById.TryGetValue(id, out var a) ? a : null;

        public static void Load(string path)
        {
            try
            {
                string json = DataFiles.Text(path);
                // Empty text or a JSON literal null both fall back to the defaults, which hold no
                // affixes.
                Db = string.IsNullOrEmpty(json) ? new AffixDb()
                                                : JsonConvert.DeserializeObject<AffixDb>(json) ?? new AffixDb();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Affixes: could not read affixes.json: " + e.Message);
                Db = new AffixDb();
            }

            ById.Clear();
            // Cached arrays hold definitions from the previous Db, so they must go along with the
            // index.
            Parsed.Clear();
            // Entries without an id are skipped, and a later entry with the same id (ignoring
            // case) replaces an earlier one.
            foreach (var a in Db.affixes.Where(a => !string.IsNullOrEmpty(a.id))) ById[a.id] = a;
            // Problems are logged, but loading still goes ahead with whatever was read.
            foreach (string problem in Problems()) Plugin.Log.LogError("Affixes: " + problem);
            Plugin.Log.LogInfo($"Affixes: {Db.affixes.Count} loaded: " + string.Join(", ", Db.affixes.Select(a => a.name).ToArray()));
        }

        public static List<string> Problems()
        {
            var p = new List<string>();
            foreach (var a in Db.affixes)
            {
                // A null id is checked as an empty string, so it is reported as unknown instead of
                // throwing.
                if (!Known.Contains(a.id ?? "")) p.Add("unknown affix '" + a.id + "'");
                if (string.IsNullOrEmpty(a.name)) p.Add(a.id + ": no name");
            }
            // Ids that differ only in case count as duplicates here, matching the index.
            if (Db.affixes.Select(a => a.id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Db.affixes.Count)
                p.Add("affix ids must be unique");
            var arcane = Get("arcane");
            if (arcane != null && arcane.types.Count == 0) p.Add("arcane: no damage types to be immune to");
            if (!Db.affixes.Any(a => a.realm)) p.Add("no affix may be the realm affix (Mythic 5)");
            return p;
        }

        // ---- what the mob carries -----------------------------------------------

        static ZDO Zdo(Character c)
        {
            if (c == null) return null;
            var nv = c.GetComponent<ZNetView>();
            // An invalid view yields null, so every reader falls back to its default value.
            return nv != null && nv.IsValid() ? nv.GetZDO() : null;
        }

        public static AffixDef[] Of(Character c)
        {
            if (!WorldSwitches.AffixesOn) return None;   // switched off: the wire value is left alone; nothing is read, drawn or does anything
            return Parse(Zdo(c)?.GetString(Key, "") ?? "");
        }

        public static AffixDef[] Parse(string raw)
        {
            // A "-" means the mob was rolled but got nothing; it reads like an empty value here,
            // but Rolled can still tell the two apart.
            if (string.IsNullOrEmpty(raw) || raw == "-") return None;
            // The cached array is the same instance for every caller with the same stored string.
            if (Parsed.TryGetValue(raw, out var cached)) return cached;
            // Ids that are not in the index are dropped silently, so "shielded,bogus" parses to
            // one definition.
            var list = raw.Split(',').Select(Get).Where(a => a != null).ToArray();
            Parsed[raw] = list;
            return list;
        }

        public static bool Has(Character c, string id) => Of(c).Any(a => string.Equals(a.id, id, StringComparison.OrdinalIgnoreCase));
        public static int Count(Character c) => Of(c).Length;

        /// <summary>
        /// This reads the ZDO directly, so the affix switch does not affect it; "-" counts as
        /// rolled and only an empty value does not.
        /// </summary>
        public static bool Rolled(Character c) => (Zdo(c)?.GetString(Key, "") ?? "").Length > 0;
        public static string Immune(Character c) => Zdo(c)?.GetString(ImmuneKey, "") ?? "";
        public static float Shield(Character c) => Zdo(c)?.GetFloat(ShieldKey, 0f) ?? 0f;
        public static int State(Character c) => Zdo(c)?.GetInt(StateKey, 0) ?? 0;
        /// <summary>
        /// State holds bit flags, so frenzy is tested with a mask and not by equality.
        /// </summary>
        public static bool Frenzy(Character c) => (State(c) & StateFrenzy) != 0;

        /// <summary>Server. Replaces the lot and resets shield and state.</summary>
        public static void Set(Character c, IEnumerable<string> ids, string immune = null)
        {
            var z = Zdo(c);
            // Only the owner writes; on any other instance the call does nothing.
            if (z == null || !c.IsOwner()) return;
            // Unknown ids are dropped, and repeats of the same definition collapse to their first
            // occurrence, keeping the given order.
            var list = ids.Select(Get).Where(a => a != null).GroupBy(a => a.id).Select(g => g.First()).ToList();
            // An empty result is stored as "-" so Rolled stays true and a later OnRanked without
            // set keeps it.
            z.Set(Key, list.Count == 0 ? "-" : string.Join(",", list.Select(a => a.id).ToArray()));

            var arcane = list.FirstOrDefault(a => a.id == "arcane");
            // An arcane mob takes the passed immunity in lower case, otherwise a random type from
            // its definition, otherwise fire; any other mob has the immunity cleared.
            z.Set(ImmuneKey, arcane == null ? "" : !string.IsNullOrEmpty(immune)
                                                   ? immune.ToLowerInvariant()
                                                   : arcane.types.Count > 0 ? arcane.types[UnityEngine.Random.Range(0, arcane.types.Count)] : "fire");
            z.Set(ShieldKey, 0f);
            z.Set(StateKey, 0);
            AffixServer.Track(c);
        }

        /// <summary>Server. Adds one, so a mob is never given an affix it already has.</summary>
        public static bool Add(Character c, string id)
        {
            var def = Get(id);
            if (def == null || Has(c, id)) return false;
            // The current immunity is passed back in so it survives, but Set still resets shield
            // to 0 and state to 0.
            Set(c, Of(c).Select(a => a.id).Concat(new[] { def.id }), Immune(c));
            return true;
        }

        public static int AddRandom(Character c, int n, bool boss = false)
        {
            int added = 0;
            for (int i = 0; i < n; i++)
            {
                // The pool is rebuilt on each pass because every Add changes what the mob already
                // has; once it runs out the loop stops early, so the result can be below n.
                var pool = Pool(c, boss);
                if (pool.Count == 0) break;
                if (Add(c, pool[UnityEngine.Random.Range(0, pool.Count)].id)) added++;
            }
            return added;
        }

        static List<AffixDef> Pool(Character c, bool boss)
        {
            int level = MobLevels.EffectiveLevel(c);
            var have = Of(c);
            // A boss roll draws only from definitions marked boss, and any roll skips definitions
            // whose minLevel exceeds the mob's level.
            return Db.affixes.Where(a => !have.Contains(a) && (!boss || a.boss) && level >= a.minLevel).ToList();
        }

        // ---- rolling and respawning the roll ------------------------------------

        /// <summary>Server. Rolls affixes for elites and champions; normal, summoned and raid mobs are cleared.</summary>
        public static void OnRanked(Character c, MobRank rank, bool set)
        {
            if (c == null || c.IsPlayer() || c.IsBoss() || !c.IsOwner() || !WorldSwitches.AffixesOn) return;
            var z = Zdo(c);
            if (z == null) return;

            // Normal, summoned and raid mobs never keep affixes; the stored values are wiped only
            // when set is true and something is stored.
            if (rank == MobRank.Normal || MobLevels.IsSummoned(c) || RaidMob.IsTagged(c))
            {
                if (set && z.GetString(Key, "").Length > 0)
                {
                    // An empty string is written here, not "-", so Rolled turns false again.
                    z.Set(Key, ""); z.Set(ImmuneKey, ""); z.Set(ShieldKey, 0f); z.Set(StateKey, 0);
                }
                return;
            }
            // Without set, a mob that already has a roll keeps it.
            if (!set && Rolled(c)) return;
            int count = (rank == MobRank.Champion ? Db.championAffixes : Db.eliteAffixes)
                        + Mythic.ExtraEliteAffixes(c);
            // Clearing first means AddRandom starts from nothing and cannot count earlier affixes
            // against the new total.
            Set(c, new string[0]);
            AddRandom(c, count);
        }

        // ---- what they are worth ------------------------------------------------

        public static float XpFactor(int affixes)     => 1f + Db.reward.xpPerAffix * Mathf.Max(0, affixes);
        /// <summary>
        /// Counts below zero are treated as zero, so the factors never drop below 1 and the chance
        /// never drops below 0.
        /// </summary>
        public static float CopperFactor(int affixes) => 1f + Db.reward.copperPerAffix * Mathf.Max(0, affixes);
        public static float LootChance(int affixes)   => Db.reward.lootChancePerAffix * Mathf.Max(0, affixes);

        // ---- what players see and read ------------------------------------------

        public static string Label(AffixDef a, Character c)
        {
            // The immunity is shown after the name with its first letter capitalised, so an
            // immunity of fire adds "(Fire)".
            if (a.id == "arcane")
            {
                string immune = Immune(c);
                if (immune.Length > 0) return $"{a.name} ({char.ToUpperInvariant(immune[0])}{immune.Substring(1)})";
            }
            return a.name;
        }

        public static string Prefix(Character c)
        {
            var list = Of(c);
            if (list.Length == 0) return "";
            // The trailing space lets this prefix sit directly in front of other text.
            return string.Join(" ", list.Select(a => $"<color={a.color}>{Label(a, c)}</color>").ToArray()) + " ";
        }

        public static string Line(Character c)
        {
            var list = Of(c);
            if (list.Length == 0) return "";
            float shield = Shield(c);
            bool frenzy = Frenzy(c);
            return string.Join("  ·  ", list.Select(a =>
            {
                var t = Label(a, c);
                // The shield is rounded up, so 12.2 shows as 13.
                if (a.id == "shielded" && shield > 0f) t += $" {Mathf.CeilToInt(shield)}";
                // While frenzied the label is upper-cased and gets an exclamation mark.
                if (a.id == "frenzied" && frenzy) t = t.ToUpperInvariant() + "!";
                return $"<color={a.color}>{t}</color>";
            }).ToArray());
        }

        public static string Tooltip(Character c)
        {
            var list = Of(c);
            if (list.Length == 0) return "";
            return "Affixes\n" + string.Join("\n",
                list.Select(a => $"<color={a.color}><b>{Label(a, c)}</b></color>: {Describe(a)}").ToArray());
        }

        /// <summary>
        /// Each placeholder is replaced by the matching field: shares as whole percentages (amount
        /// 0.25 gives 25), times and distances with at most one decimal (8 gives 8, 7.5 gives 7.5).
        /// </summary>
        public static string Describe(AffixDef a) => (a.tooltip ?? "")
            .Replace("{amount}", Pct(a.amount)).Replace("{cap}", Pct(a.cap))
            .Replace("{threshold}", Pct(a.threshold)).Replace("{slow}", Pct(a.slow))
            .Replace("{attackSpeed}", Pct(a.attackSpeed - 1f)).Replace("{moveSpeed}", Pct(a.moveSpeed - 1f))
            .Replace("{every}", Num(a.every)).Replace("{delay}", Num(a.delay)).Replace("{radius}", Num(a.radius))
            .Replace("{duration}", Num(a.duration)).Replace("{windup}", Num(a.windup)).Replace("{count}", a.count.ToString());
        /// <summary>
        /// The invariant culture keeps the digits the same on every client locale.
        /// </summary>
        static string Pct(float share) => Mathf.RoundToInt(share * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture);
        static string Num(float v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Gives one snapshot of everything stored and shown for a mob, with numbers rounded for
        /// reading.
        /// </summary>
        public static object DescribeOn(Character c) => new
        {
            affixes  = Of(c).Select(a => a.id).ToArray(),
            raw      = Zdo(c)?.GetString(Key, "") ?? "",
            immune   = Immune(c),
            shield   = Math.Round(Shield(c), 1),
            frenzy   = Frenzy(c),
            summoned = (State(c) & StateSummoned) != 0,
            line     = Line(c),
            tooltip  = Tooltip(c),
            prefix   = Prefix(c),
            xp       = Math.Round(XpFactor(Count(c)), 3),
            copper   = Math.Round(CopperFactor(Count(c)), 3),
            loot     = Math.Round(LootChance(Count(c)), 3)
        };

        // ---- zdo keys -------------------------------------------------------------

        public const string Key       = "ValheimMMO.Affixes";
        /// <summary>
        /// This key, together with the next two, is written by Set and cleared by OnRanked together
        /// with the affix list.
        /// </summary>
        public const string ImmuneKey = "ValheimMMO.AffixImmune";
        public const string ShieldKey = "ValheimMMO.AffixShield";
        public const string StateKey  = "ValheimMMO.AffixState";
        /// <summary>
        /// These are bits in the StateKey integer, so a value of 3 means frenzied and summoned at
        /// once.
        /// </summary>
        public const int    StateFrenzy   = 1;
        public const int    StateSummoned = 2;

        /// <summary>
        /// The cache gains one entry per distinct stored string and is emptied only by Load.
        /// </summary>
        static readonly Dictionary<string, AffixDef[]> Parsed = new Dictionary<string, AffixDef[]>();
        /// <summary>
        /// One shared empty array is returned for every mob without affixes and whenever affixes
        /// are switched off.
        /// </summary>
        static readonly AffixDef[] None = new AffixDef[0];
    }
}
