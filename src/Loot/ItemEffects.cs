/*
 * Loads named item effects, two-stat affixes and item sets from JSON into three static registries,
 * reports rule breaks as warnings, and serves them to loot rolling, combat hooks and tooltips.
 * Effects reach an item as a comma-joined id list in its custom data, which TryRoll writes and
 * IdsOn reads back. Worn turns the equipped gear into one deduplicated effect list, cached for
 * half a second, adding set bonuses by piece count. The combat hooks filter that list by kind and
 * trigger, pass each candidate through Roll, which holds the chance and the per-id internal
 * cooldown in ReadyAt, and hand it to Fire, which acts by the effect's Action. Load or Register
 * must run before any of this, since every lookup goes through the three registries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Stats;
using ValheimMMO.World;
using ValheimMMO.WowHud;
using Combat = ValheimMMO.Classes.Combat;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Item effects: small named bonuses that can sit on crafted or rolled gear.
    /// A flat stat line and an on-hit proc can live on the same item; procs also work as
    /// set bonuses. The stat lines are 2.13.7's itemization, this is what the item DOES.
    /// Every effect here is a name, a rule and a number, there is no per-item code.
    /// </summary>
    public static class ItemEffects
    {
        /// <summary>
        /// Custom-data key whose value is the comma-separated list of effect ids on the item; Put
        /// removes the key rather than storing an empty string.
        /// </summary>
        public const string KeyEffects = "ValheimMMO.Effects";
        /// <summary>
        /// Custom-data key holding one affix id, resolved against Affixes by AffixOf.
        /// </summary>
        public const string KeyAffix = "ValheimMMO.Affix";

        /// <summary>
        /// One parsed effect. Which fields matter depends on Kind and Action: Base and PerLevel
        /// feed the level-scaled damage of damage, chill, dot, nova and imbue, while Amount is a
        /// flat stat for stat lines and a percent for absorb, heal, hot, ward, weaken, expose,
        /// threat and the damage modifiers.
        /// </summary>
        public class Def
        {
            public string Id, Name, Text;
            /// <summary>proc, use or equip</summary>
            public string Kind;
            /// <summary>
            /// Condition picks the test in Holds for damagebonus effects; for taken effects
            /// ModifyTaken matches it against "all" or a damage type name.
            /// </summary>
            public string Trigger, Action, Ability, Class, Biome, Condition;
            /// <summary>
            /// CooldownOf names the ability whose cooldown a "cooldown" action shortens by Amount.
            /// </summary>
            public string Icon, CooldownOf;
            public int Tier;
            /// <summary>
            /// Chance is a 0 to 1 probability per trigger and Icd the internal cooldown in seconds.
            /// Threshold is compared to the health fraction left for the lowhealth trigger and to
            /// the victim's health percentage for targetAbove and targetBelow.
            /// </summary>
            public float Cost, Chance = 1f, Icd, Threshold, Amount, Duration, Base, PerLevel;
            /// <summary>
            /// Interval is the seconds between dot and hot ticks; Radius sizes nova, healgroup and
            /// the grouped test.
            /// </summary>
            public float Interval = 1f, Radius = 4f;
            public int Ticks = 1;
            public Stats.StatType? Stat;
            /// <summary>
            /// Stays Fire when the JSON has no "dmg" or one that doesn't parse; ModifyTaken falls
            /// back to this type's name when Condition is null.
            /// </summary>
            public Combat.Dmg Dmg = Combat.Dmg.Fire;
            /// <summary>The class fantasy this effect feeds.</summary>
            public Fx? FxKind;
            /// <summary>
            /// FxKey and FxValue are what MasteryFx matches and sums for equip effects with the fx
            /// action.
            /// </summary>
            public string FxKey;
            public float FxValue;
            /// <summary>
            /// An empty list means the effect fits every role (see Fits).
            /// </summary>
            public readonly List<ItemRole> Roles = new List<ItemRole>();
            /// <summary>
            /// Rollable effects may land on random loot; Retired ones are skipped by rolls and by
            /// Worn, yet stay known so old items still resolve their ids.
            /// </summary>
            public bool Rollable;
            public bool Retired;
            /// <summary>
            /// Marks effects that set bonuses may reference; Problems flags a set bonus pointing at
            /// an effect without it.
            /// </summary>
            public bool SetBonus;
        }

        /// <summary>
        /// A named pairing of two stats; AffixName shows the name only while the item really
        /// carries both stats above zero.
        /// </summary>
        public class Affix
        {
            public string Id, Name, Biome;
            public int Tier;
            public Stats.StatType A, B;
            public readonly List<ItemRole> Roles = new List<ItemRole>();
        }

        /// <summary>
        /// Bonuses is keyed by pieces worn and sorted ascending, so Worn and Tooltip walk the bands
        /// from smallest to largest.
        /// </summary>
        public class SetDef
        {
            public string Id, Name;
            public string Source;
            public ItemRole Role;
            public readonly List<string> Pieces = new List<string>();
            /// <summary>
            /// For example {2: [a], 4: [b]} grants a at two pieces and both a and b at four.
            /// </summary>
            public readonly SortedDictionary<int, List<string>> Bonuses = new SortedDictionary<int, List<string>>();
        }

        /// <summary>
        /// The three registries are cleared by Load; AddEffects only adds to All.
        /// </summary>
        public static readonly Dictionary<string, Def> All = new Dictionary<string, Def>();
        public static readonly Dictionary<string, Affix> Affixes = new Dictionary<string, Affix>();
        public static readonly Dictionary<string, SetDef> Sets = new Dictionary<string, SetDef>();

        /// <summary>
        /// Reads the config entry, returning false while it isn't bound yet.
        /// </summary>
        public static bool Enabled => Plugin.ItemizationRework != null && Plugin.ItemizationRework.Value;
        /// <summary>
        /// ForceOn switches effects on regardless of the config.
        /// </summary>
        public static bool Active => Enabled || ForceOn;
        /// <summary>
        /// Gems can keep worn evaluation running while the rework is off; Worn then collects only
        /// gem effects and set bonuses.
        /// </summary>
        public static bool WornActive => Active || Gems.Active;
        public static bool ForceOn;
        /// <summary>
        /// Null-safe lookup; an unknown id returns null.
        /// </summary>
        public static Def Get(string id) => id != null && All.TryGetValue(id, out Def d) ? d : null;

        /// <summary>
        /// The last 100 fired effect ids, appended by Note.
        /// </summary>
        public static readonly List<string> Log = new List<string>();
        /// <summary>
        /// These vocabularies are used only by Problems; parsing accepts any string and a bad value
        /// just fails the checks.
        /// </summary>
        static readonly string[] Kinds = { "proc", "equip", "use" };
        static readonly string[] Triggers = { "hit", "crit", "struck", "kill", "heal", "spell", "melee", "ranged", "lowhealth", "ability" };
        static readonly string[] ProcActions = { "stat", "damage", "dot", "chill", "stun", "absorb", "heal", "hot", "healgroup", "ward", "resource", "nova", "weaken", "expose", "threat", "cooldown" };
        static readonly string[] EquipActions = { "damagebonus", "taken", "stat", "fx" };
        static readonly string[] UseActions = { "stat", "absorb", "threat", "imbue", "healgroup" };
        static readonly string[] Conditions = { "targetAbove", "targetBelow", "dotted", "grouped", "elite", "biome", "all" };
        /// <summary>
        /// An effect's Biome must be one of these names; Holds compares it with the zone name at
        /// the player's position.
        /// </summary>
        public static readonly string[] Biomes = { "Meadows", "Black Forest", "Swamp", "Mountains" };

        /// <summary>Soft rules: a rolled effect costs at most a fifth of its budget.</summary>
        public const float MaxRolledCost = 0.2f;
        public const float AffixChance = 0.5f;
        /// <summary>
        /// Yields one message per rule break instead of rejecting data; ParseRest logs each as a
        /// warning and keeps the entry. Messages are produced lazily as the caller enumerates.
        /// </summary>
        public static IEnumerable<string> Problems()
        {
            foreach (Def d in All.Values)
            {
                if (string.IsNullOrEmpty(d.Name) || string.IsNullOrEmpty(d.Text))
                    yield return $"{d.Id}: no name or text";
                // An unknown kind skips the other checks, since the allowed actions depend on the
                // kind.
                if (!Kinds.Contains(d.Kind))
                    yield return $"{d.Id}: kind {d.Kind}";
                else
                {
                    // Any kind that is neither proc nor equip reaching here is a use, so it is
                    // checked against UseActions.
                    if (!(d.Kind == "proc" ? ProcActions : d.Kind == "equip" ? EquipActions : UseActions).Contains(d.Action))
                        yield return $"{d.Id}: action {d.Action} on a {d.Kind}";
                    if (d.Kind == "proc" && !Triggers.Contains(d.Trigger)) yield return $"{d.Id}: trigger {d.Trigger}";
                    if (d.Kind == "proc" && (d.Chance <= 0f || d.Chance > 1f)) yield return $"{d.Id}: chance {d.Chance}";
                    // For example a use with icd 20 is reported; use cooldowns start at 30
                    // seconds.
                    if (d.Kind == "use" && d.Icd < 30f) yield return $"{d.Id}: a use effect needs a cooldown of 30s or more";
                    if (d.Action == "stat" && d.Stat == null) yield return $"{d.Id}: stat action without a stat";
                    if (d.Action == "fx" && d.FxKind == null) yield return $"{d.Id}: fx action without an fx kind";
                    if (d.Action == "damagebonus" && !Conditions.Contains(d.Condition)) yield return $"{d.Id}: condition {d.Condition}";
                    if (d.Biome != null && !Biomes.Contains(d.Biome)) yield return $"{d.Id}: biome {d.Biome}";
                    // Cost is a share of the item's budget, from 0 to 0.3.
                    if (d.Cost < 0f || d.Cost > 0.3f) yield return $"{d.Id}: cost {d.Cost} (0 to 0.3 of the item's budget)";
                    // A rollable effect must also be classless, not a set bonus, and cost at most
                    // MaxRolledCost, so 0.25 is flagged even though it passes the line above.
                    if (d.Rollable && (d.Class != null || d.SetBonus || d.Cost > MaxRolledCost))
                        yield return $"{d.Id}: a rolled effect must be classless, not a set bonus and cost at most {MaxRolledCost}";
                    // A class effect needs a registered class; a named ability, or the ability
                    // behind a Behavior fx key via Talents.AbilityOf, must be one of that class's
                    // abilities.
                    if (d.Class != null)
                    {
                        ClassDef c = ClassRegistry.Get(d.Class);
                        if (c == null) yield return $"{d.Id}: unknown class {d.Class}";
                        else if (d.Ability != null && c.Abilities.All(a => a.Name != d.Ability))
                            yield return $"{d.Id}: {d.Ability} isn't a {d.Class} ability";
                        else if (d.FxKind == Fx.Behavior && c.Abilities.All(a => a.Name != Talents.AbilityOf(d.FxKey)))
                            yield return $"{d.Id}: {d.FxKey} changes an ability {d.Class} doesn't have";
                    }
                    // An ability trigger is matched in OnAbilityUsed by ability name, so it needs
                    // both names set.
                    if (d.Trigger == "ability" && (d.Ability == null || d.Class == null))
                        yield return $"{d.Id}: an ability trigger needs a class and an ability";
                }
            }
            foreach (Affix a in Affixes.Values)
                if (a.A == a.B) yield return $"affix {a.Id}: the same stat twice";
            // Every id in every bonus band must exist and be marked setBonus.
            foreach (SetDef s in Sets.Values)
                foreach (KeyValuePair<int, List<string>> b in s.Bonuses)
                    foreach (string id in b.Value)
                        if (Get(id) == null || !Get(id).SetBonus) yield return $"set {s.Id}: bonus {id} unknown or not marked setBonus";
        }
        /// <summary>
        /// An empty role list matches any role; otherwise the role must be listed.
        /// </summary>
        static bool Fits(List<ItemRole> roles, ItemRole role) => roles.Count == 0 || roles.Contains(role);

        /// <summary>
        /// A null plugin directory looks for the bare file name; missing text loads as "{}",
        /// leaving all three registries empty, and a parse failure is logged, not thrown.
        /// </summary>
        public static void Register(string pluginDir)
        {
            try { Load(DataFiles.Text(Path.Combine(pluginDir ?? "", "item_effects.json")) ?? "{}"); }
            catch (Exception e) { Plugin.Log.LogError("Item effects: could not load item_effects.json: " + e.Message); }
        }

        /// <summary>
        /// Parsing comes before the clears, so malformed JSON throws here and the previous
        /// registries survive.
        /// </summary>
        public static void Load(string json)
        {
            JObject root = JObject.Parse(json);
            All.Clear();
            Affixes.Clear();
            Sets.Clear();
            // Effects are parsed first because ParseRest ends with RegisterUses and Problems,
            // which check sets against All.
            ParseEffects(root);
            ParseRest(root);
        }

        /// <summary>A mod's own effects: added over the base file's. Existing ids are kept.</summary>
        public static void AddEffects(JObject root)
        {
            // Existing ids are skipped by ParseEffects, so the first definition of an id wins;
            // RegisterUses then mirrors any new uses. Problems is not rerun here.
            ParseEffects(root);
            RegisterUses();
        }

        /// <summary>
        /// Defaults when a field is absent: kind proc, icon Thunderstone, chance 1, ticks 1,
        /// interval 1, radius 4, every other number 0. Array entries that aren't objects are
        /// ignored.
        /// </summary>
        static void ParseEffects(JObject root)
        {
            foreach (JObject o in (root["effects"] as JArray ?? new JArray()).OfType<JObject>())
            {
                Def d = new Def
                {
                    Id = (string)o["id"], Name = (string)o["name"], Text = (string)o["text"],
                    Kind = (string)o["kind"] ?? "proc",
                    Trigger = (string)o["trigger"], Action = (string)o["action"], Ability = (string)o["ability"],
                    Class = (string)o["class"], Biome = (string)o["biome"], Condition = (string)o["condition"],
                    Icon = (string)o["icon"] ?? "Thunderstone", CooldownOf = (string)o["cooldownOf"],
                    Tier = (int?)o["tier"] ?? 0, Cost = (float?)o["cost"] ?? 0f,
                    Chance = (float?)o["chance"] ?? 1f, Icd = (float?)o["icd"] ?? 0f,
                    Threshold = (float?)o["threshold"] ?? 0f, Amount = (float?)o["amount"] ?? 0f,
                    Duration = (float?)o["duration"] ?? 0f, Base = (float?)o["base"] ?? 0f,
                    PerLevel = (float?)o["perLevel"] ?? 0f, Ticks = (int?)o["ticks"] ?? 1,
                    Interval = (float?)o["interval"] ?? 1f, Radius = (float?)o["radius"] ?? 4f,
                    Rollable = (bool?)o["rollable"] ?? false, Retired = (bool?)o["retired"] ?? false,
                    SetBonus = (bool?)o["setBonus"] ?? false
                };
                // Enum.TryParse is case-sensitive; a stat that doesn't parse leaves Stat null,
                // which Problems reports for stat actions.
                if (Enum.TryParse((string)o["stat"] ?? "", out Stats.StatType stat)) d.Stat = stat;
                if (Enum.TryParse((string)o["dmg"] ?? "", out Combat.Dmg dmg)) d.Dmg = dmg;
                // Fx is set only when its kind parses; the value then defaults to 1.
                if (o["fx"] is JObject fx && Enum.TryParse((string)fx["kind"] ?? "", out Fx fk))
                {
                    d.FxKind = fk;
                    d.FxKey = (string)fx["key"] ?? "";
                    d.FxValue = (float?)fx["value"] ?? 1f;
                }
                // Role names that don't parse are dropped silently.
                foreach (JToken r in o["roles"] as JArray ?? new JArray())
                    if (Enum.TryParse((string)r, out ItemRole role)) d.Roles.Add(role);
                // The id check comes after building, so a nameless or repeated entry is discarded
                // whole and the earlier one stays.
                if (string.IsNullOrEmpty(d.Id) || All.ContainsKey(d.Id))
                {
                    Plugin.Log.LogWarning("Item effects: skipping '" + d.Id + "' (needs a unique id)");
                    continue;
                }
                All[d.Id] = d;
            }
        }

        static void ParseRest(JObject root)
        {
            foreach (JObject o in (root["affixes"] as JArray ?? new JArray()).OfType<JObject>())
            {
                // An affix needs exactly two stat names that both parse, otherwise it is skipped
                // silently.
                string[] stats = (o["stats"] as JArray ?? new JArray()).Select(s => (string)s).ToArray();
                if (stats.Length != 2 || !Enum.TryParse(stats[0], out Stats.StatType a) || !Enum.TryParse(stats[1], out Stats.StatType b)) continue;
                Affix af = new Affix { Id = (string)o["id"], Name = (string)o["name"], Biome = (string)o["biome"], Tier = (int?)o["tier"] ?? 0, A = a, B = b };
                foreach (JToken r in o["roles"] as JArray ?? new JArray())
                    if (Enum.TryParse((string)r, out ItemRole role)) af.Roles.Add(role);
                // Unlike effects, a repeated affix id replaces the earlier one.
                if (!string.IsNullOrEmpty(af.Id)) Affixes[af.Id] = af;
            }
            foreach (JObject o in (root["sets"] as JArray ?? new JArray()).OfType<JObject>())
            {
                SetDef s = new SetDef { Id = (string)o["id"], Name = (string)o["name"], Source = (string)o["source"] };
                // A role that doesn't parse leaves the enum's default value.
                if (Enum.TryParse((string)o["role"] ?? "", out ItemRole sr)) s.Role = sr;
                foreach (JToken p in o["pieces"] as JArray ?? new JArray()) s.Pieces.Add((string)p);
                // Bonus keys must parse as integers, for example "2" or "4"; other keys are
                // dropped.
                if (o["bonuses"] is JObject bonuses)
                    foreach (KeyValuePair<string, JToken> b in bonuses)
                        if (int.TryParse(b.Key, out int n))
                            s.Bonuses[n] = (b.Value as JArray ?? new JArray()).Select(x => (string)x).ToList();
                // A repeated set id replaces the earlier one.
                if (!string.IsNullOrEmpty(s.Id)) Sets[s.Id] = s;
            }
            RegisterUses();
            foreach (string p in Problems()) Plugin.Log.LogWarning("Item effects: " + p);
            // Logs totals with a per-kind breakdown such as "proc 12, equip 5".
            Plugin.Log.LogInfo($"Item effects: {All.Count} effects ({string.Join(", ", All.Values.GroupBy(d => d.Kind).Select(g => $"{g.Key} {g.Count()}"))}), {Affixes.Count} affixes, {Sets.Count} sets");
        }

        /// <summary>Drinks come off the same effect list, one bar, one needed-desire rule.</summary>
        static void RegisterUses()
        {
            // Each use is removed by id before being added, so reloading or calling AddEffects
            // never lists it twice. Only stat uses carry a stat and amount here; absorb and
            // healgroup act through OnUsed, imbue through OnHit and threat through ThreatFactor.
            foreach (Def d in All.Values.Where(x => x.Kind == "use"))
            {
                Specials.ExtraOnUses.RemoveAll(u => u.Id == d.Id);
                Specials.ExtraOnUses.Add(new Specials.OnUse
                {
                    Id = d.Id, Name = d.Name, Text = "Use: " + d.Text, Icon = d.Icon, Duration = d.Duration,
                    Stat = d.Action == "stat" ? d.Stat : null, Amount = d.Action == "stat" ? d.Amount : 0f, Cooldown = d.Icd
                });
            }
        }

        // ---- state on an item ---------------------------------------------------

        public static string[] IdsOn(ItemDrop.ItemData item)
        {
            // Never returns null: a null item, a missing key or an empty value give an empty
            // array.
            return item != null && item.m_customData.TryGetValue(KeyEffects, out string v) && !string.IsNullOrEmpty(v) ? v.Split(',') : new string[0];
        }

        /// <summary>
        /// Replaces whatever list the item had; an empty list removes the key.
        /// </summary>
        public static void Put(ItemDrop.ItemData item, IEnumerable<string> ids)
        {
            string v = string.Join(",", ids.ToArray());
            if (v.Length == 0) item.m_customData.Remove(KeyEffects);
            else item.m_customData[KeyEffects] = v;
        }

        public static Affix AffixOf(ItemDrop.ItemData item)
        {
            // An id stored on the item but not registered yields null.
            return item != null && item.m_customData.TryGetValue(KeyAffix, out string id) && Affixes.TryGetValue(id, out Affix a) ? a : null;
        }


        // ---- the roll, the merchants and the acceptance -------------------------

        public static bool TryRoll(ItemDrop.ItemData item, Rarity rarity, ItemRole role)
        {
            // Only Magic through Legendary gear that is not a trinket can roll, and only while
            // effects are active.
            if (!Active || rarity < Rarity.Magic || rarity > Rarity.Legendary || Jewelry.KindOf(item) == JewelryKind.Trinket) return false;
            int tier = Reforge.Tier(item);
            // Candidates are rollable, not retired, not uses, at or below the item's tier and
            // fitting its role.
            List<Def> pool = All.Values.Where(d => d.Rollable && !d.Retired && d.Kind != "use" && d.Tier <= tier && Fits(d.Roles, role)).ToList();
            if (pool.Count == 0) return false;
            // Effects of the item's own tier weigh 2, lower tiers 1. With tiers {2, 2, 1} on tier
            // 2 gear the total is 5; a roll of 3.2 drops to 1.2 after the first and -0.8 after the
            // second, so the second is chosen.
            float total = pool.Sum(d => d.Tier == tier ? 2f : 1f);
            float roll = UnityEngine.Random.value * total;
            foreach (Def d in pool)
            {
                roll -= d.Tier == tier ? 2f : 1f;
                if (roll <= 0f)
                {
                    // Writes a single id, replacing any effects already on the item.
                    Put(item, new[] { d.Id });
                    return true;
                }
            }
            // Fallback in case float rounding leaves the roll just above zero after the last
            // subtraction.
            Put(item, new[] { pool[pool.Count - 1].Id });
            return true;
        }

        /// <summary>A drink for a chest: the eligible uses at or below the zone, any of them as likely.</summary>
        public static string RollUse(int tier)
        {
            // Orders the candidates by a random key and takes the first, so each is equally
            // likely; null when inactive or when none qualify.
            return Active ? All.Values.Where(d => d.Rollable && !d.Retired && d.Kind == "use" && d.Tier <= tier).OrderBy(_ => UnityEngine.Random.value).Select(d => d.Id).FirstOrDefault() : null;
        }

        /// <summary>A Magic named affix, from the shared pool: its stats and the rarity must fit.</summary>
        public static Affix RollAffix(ItemDrop.ItemData item, int tier, ItemRole role, ICollection<Stats.StatType> available, ICollection<Stats.StatType> sure, int lines)
        {
            // Half of all calls return null up front, as does any item with fewer than two stat
            // lines.
            if (!Active || lines < 2 || UnityEngine.Random.value >= 0.5f) return null;
            // An affix must fit tier and role, use two available stats, and leave room for the
            // guaranteed stats. With 3 lines and sure {Str, Vit}, an affix of Str and Crit needs 1
            // + 2 = 3 lines and fits; one of Crit and Haste needs 2 + 2 = 4 and is rejected.
            List<Affix> eligible = Affixes.Values.Where(a => a.Tier <= tier && Fits(a.Roles, role) && available.Contains(a.A) && available.Contains(a.B)
                && sure.Count(s => s != a.A && s != a.B) + 2 <= lines).ToList();
            if (eligible.Count == 0) return null;
            List<Affix> inTier = eligible.Where(a => a.Tier == tier).ToList();
            // When same-tier affixes exist they are used three times in four; otherwise the pick
            // spans every eligible affix.
            List<Affix> pool = inTier.Count > 0 && UnityEngine.Random.value < 0.75f ? inTier : eligible;
            // Random.Range with int arguments excludes the upper bound, so the index stays within
            // the list.
            return pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        // ---- what an item carries, worn ----------------------------------------

        public static string AffixName(ItemDrop.ItemData item)
        {
            Affix a = AffixOf(item);
            // If either of the affix's stats is missing from the item, no name is shown even
            // though the id stays stored.
            return a == null || LootRoller.GetItemStat(item, a.A) <= 0f || LootRoller.GetItemStat(item, a.B) <= 0f ? null : a.Name;
        }

        /// <summary>
        /// Returns a description of the first inconsistency found, or null. Named quest items must
        /// carry exactly their defined list; legendaries carry none; anything else may carry one
        /// rolled effect that meets the roll rules.
        /// </summary>
        public static string Problem(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            if (item.m_customData.TryGetValue(KeyAffix, out string id) && !Affixes.ContainsKey(id ?? "")) return "unknown affix '" + id + "'";
            string[] ids = IdsOn(item);
            if (ids.Length == 0) return null;
            foreach (string d in ids) if (Get(d) == null) return "unknown item effect '" + d + "'";
            QuestRewards.Def sig = QuestRewards.DefOf(item);
            if (sig != null)
            {
                if (!sig.Signature) return "item effects on a named item that has none";
                // The comparison is on joined strings, so the same ids in another order also count
                // as a mismatch.
                if (string.Join(",", ids) != string.Join(",", sig.ItemEffects.ToArray())) return "effects " + string.Join(",", ids) + " on " + sig.Id + " (it has " + string.Join(",", sig.ItemEffects.ToArray()) + ")";
                return null;
            }
            if (Legendaries.IsLegendary(item)) return "item effects on a legendary";
            if (ids.Length > 1) return $"{ids.Length} rolled item effects (at most 1)";
            Def rolled = Get(ids[0]);
            if (!rolled.Rollable || rolled.Kind == "use") return rolled.Id + " never rolls on an item";
            Rarity r = LootRoller.GetRarity(item);
            if (r < Rarity.Magic || r > Rarity.Legendary) return $"a rolled effect on a {r} item";
            // A rolled effect and the separate proc entry are mutually exclusive on one item.
            if (item.m_customData.ContainsKey("ValheimMMO.Proc")) return "a rolled effect beside a proc";
            if (rolled.Tier > Reforge.Tier(item)) return rolled.Id + " on gear below its zone";
            if (!Fits(rolled.Roles, ItemRoles.RoleOf(item))) return $"{rolled.Id} on a {ItemRoles.RoleOf(item)} item";
            // Resolve is not counted, and the rolled effect occupies one stat line: with a maximum
            // of 4, four other stats are flagged and three pass.
            int stats = Reforge.StatsOn(item).Count(x => x != Stats.StatType.Resolve);
            int max = Reforge.MaxStats(r) + (ItemRoles.HasExtraCasterRoll(item) ? 1 : 0);
            if (stats > max - 1) return $"{stats} stats beside a rolled effect on a {r} item (at most {max - 1})";
            return null;
        }


        // ---- what a worn item carries --------------------------------------------

        static float _wornUntil;
        /// <summary>
        /// _wornUntil and _wornFor cache Worn's result for half a second for one player; asking for
        /// another player rebuilds the list and replaces the cached one.
        /// </summary>
        static Player _wornFor;
        /// <summary>
        /// Maps an effect id to the time it may proc again; keyed by id only, so one cooldown
        /// covers every item carrying that effect.
        /// </summary>
        static readonly Dictionary<string, float> ReadyAt = new Dictionary<string, float>();

        /// <summary>
        /// Forces the next Worn call to rebuild, for example after gear changes.
        /// </summary>
        public static void Invalidate() => _wornUntil = 0f;
        /// <summary>Every effect a worn item carries: its own list, its set's bonuses at the piece count.</summary>
        public static List<Def> Worn(Player p)
        {
            // Callers receive the shared WornList itself, not a copy; here it is emptied.
            if (p == null || !WornActive)
            {
                WornList.Clear();
                return WornList;
            }
            // Within the half-second window the previous list is returned unchanged.
            if (p == _wornFor && Time.time < _wornUntil) return WornList;
            _wornFor = p;
            _wornUntil = Time.time + 0.5f;
            WornList.Clear();
            SetCounts.Clear();
            Inventory inv = p.GetInventory();
            if (inv == null) return WornList;
            // The class id is used to drop effects locked to other classes.
            string cls = ProgressionData.Get(p).ClassId;
            // taken dedupes effects by id, so two items with the same effect count once; counted
            // makes each named item count once toward its set.
            HashSet<string> taken = new HashSet<string>();
            HashSet<string> counted = new HashSet<string>();
            foreach (ItemDrop.ItemData item in Stats.StatCalculator.EquippedGear(p, inv))
            {
                // Broken gear contributes nothing, neither effects nor set pieces.
                if (DeathSystem.IsBroken(item)) continue;
                // The item's own effects apply only while Active and skip the class check for gems
                // below, which apply whenever WornActive.
                if (Active) foreach (string id in IdsOn(item))
                    {
                        Def d = Get(id);
                        if (d == null || d.Retired || (d.Class != null && d.Class != cls)) continue;
                        if (taken.Add(id)) WornList.Add(d);
                    }
                foreach (string id in Gems.EffectIds(item))
                {
                    Def d = Get(id);
                    if (d != null && !d.Retired && taken.Add(id)) WornList.Add(d);
                }
                QuestRewards.Def named = QuestRewards.DefOf(item);
                if (named != null && named.SetId != null && counted.Add(named.Id))
                    SetCounts[named.SetId] = (SetCounts.TryGetValue(named.SetId, out int n) ? n : 0) + 1;
            }
            // Every band at or below the piece count applies: with 3 pieces and bands 2 and 4,
            // only band 2's effects are added.
            foreach (KeyValuePair<string, int> kv in SetCounts)
                if (Sets.TryGetValue(kv.Key, out SetDef set))
                    foreach (KeyValuePair<int, List<string>> band in set.Bonuses)
                        if (kv.Value >= band.Key)
                            foreach (string id in band.Value)
                            {
                                Def d = Get(id);
                                if (d != null && !d.Retired && taken.Add(id)) WornList.Add(d);
                            }
            return WornList;
        }
        /// <summary>
        /// Rebuilt on every Worn refresh and read back through SetCount.
        /// </summary>
        static readonly Dictionary<string, int> SetCounts = new Dictionary<string, int>();
        static readonly List<Def> WornList = new List<Def>();

        /// <summary>
        /// Calls Worn first so the counts are current for this player.
        /// </summary>
        public static int SetCount(Player p, string setId)
        {
            Worn(p);
            return SetCounts.TryGetValue(setId ?? "", out int n) ? n : 0;
        }

        public static bool Wears(Player p, string id) => Worn(p).Any(d => d.Id == id);

        /// <summary>
        /// Clears every internal cooldown at once.
        /// </summary>
        public static void ResetCooldowns() => ReadyAt.Clear();
        /// <summary>
        /// Clamped at zero, so an expired or unknown id reads 0.
        /// </summary>
        public static float CooldownLeft(string id) => ReadyAt.TryGetValue(id, out float t) ? Mathf.Max(0f, t - Time.time) : 0f;

        /// <summary>The per-item gate: chance for the item, then its own cooldown.</summary>
        static bool Roll(Def d)
        {
            // The cooldown is checked before the chance, so nothing is rolled while an effect
            // cools down. With chance 0.1 and icd 20, a landed proc blocks that id for 20 seconds;
            // icd 0 can proc on every trigger.
            if (ReadyAt.TryGetValue(d.Id, out float t) && Time.time < t) return false;
            // While DamageCapture is active it decides the roll in place of the random number.
            bool landed = DamageCapture.Active ? DamageCapture.ProcRoll(d.Id, d.Chance) : UnityEngine.Random.value < d.Chance;
            if (!landed) return false;
            ReadyAt[d.Id] = Time.time + d.Icd;
            return true;
        }

        /// <summary>
        /// Melee covers these weapon skills and the quarterstaff skill; ranged covers bows and
        /// crossbows; other skills match neither trigger.
        /// </summary>
        static bool IsMelee(Skills.SkillType s) => s == Skills.SkillType.Axes || s == Skills.SkillType.Swords || s == Skills.SkillType.Polearms || s == Skills.SkillType.Spears || s == Skills.SkillType.Unarmed || s == Skills.SkillType.Clubs || s == Skills.SkillType.Knives || QuarterstaffSkill.Is(s);
        static bool IsRanged(Skills.SkillType s) => s == Skills.SkillType.Bows || s == Skills.SkillType.Crossbows;

        /// <summary>A swing landed (the hit postfix). Imbue uses raise the hit itself.</summary>
        public static void OnHit(Player p, Character victim, HitData hit, bool crit, float scale)
        {
            // Triggers such as struck, kill, heal and ability are ignored here and handled by
            // their own hooks.
            if (p == null || hit == null) return;
            List<Def> worn = Worn(p);
            if (worn.Count == 0) return;
            bool magic = hit.m_skill == Skills.SkillType.ElementalMagic;
            // Iterating a ToList copy keeps the loop valid if Worn rebuilds the shared list while
            // effects fire.
            foreach (Def d in worn.ToList())
            {
                // An imbue use adds its Dmg type damage to every hit while its buff is active,
                // with no chance roll or cooldown.
                if (d.Kind == "use" && d.Action == "imbue")
                {
                    if (Buffs.IsActive(d.Id)) Combat.SetDamage(ref hit.m_damage, d.Dmg, Amount(p, d) * scale);
                    continue;
                }
                if (d.Kind != "proc") continue;
                bool ok = d.Trigger == "hit"
                    || (d.Trigger == "crit" && crit)
                    || (d.Trigger == "spell" && magic)
                    || (d.Trigger == "melee" && IsMelee(hit.m_skill))
                    || (d.Trigger == "ranged" && IsRanged(hit.m_skill));
                // The trigger is tested before Roll so non-matching hits never start a cooldown.
                if (!ok || !Roll(d)) continue;
                // The hit is passed on, so damage and chill write into this hit instead of a
                // separate strike.
                Fire(p, d, victim, hit, scale, null);
            }
        }

        /// <summary>Damage came in (the player's damage postfix).</summary>
        public static void OnDamageTaken(Player p, HitData hit)
        {
            // Zero-damage hits trigger nothing.
            if (p == null || hit == null || hit.GetTotalDamage() <= 0f) return;
            List<Def> worn = Worn(p);
            if (worn.Count == 0) return;
            Character attacker = hit.GetAttacker();
            // Self-damage and player attackers become null, so effects fired here never target a
            // player.
            if (attacker == p || (attacker != null && attacker.IsPlayer())) attacker = null;
            // The health fraction left after this hit, before it is applied, with max health
            // floored at 1. At 30 of 100 health, 20 damage leaves 0.1, which fires a lowhealth
            // effect with threshold 0.25; a killing hit gives 0 or less and fires nothing.
            float left = (p.GetHealth() - hit.GetTotalDamage()) / Mathf.Max(1f, p.GetMaxHealth());
            foreach (Def d in worn.ToList())
            {
                if (d.Kind != "proc") continue;
                if (d.Trigger != "struck" && !(d.Trigger == "lowhealth" && left > 0f && left <= d.Threshold)) continue;
                if (Roll(d)) Fire(p, d, attacker, null, 1f, null);
            }
        }

        /// <summary>A mob died (the per-hit kill test).</summary>
        public static void OnKill(Player p)
        {
            // Kill effects fire with no target, so hostile-only actions do nothing here.
            foreach (Def d in Worn(p).ToList())
                if (d.Kind == "proc" && d.Trigger == "kill" && Roll(d)) Fire(p, d, null, null, 1f, null);
        }

        /// <summary>Your heal landed: you, a target who is not you, or your heal-over-time ticks.</summary>
        static bool _inHeal;
        public static void OnHeal(Player p, Player target, float amount)
        {
            // Only the local player's heals count; _inHeal blocks re-entry, so a heal fired from
            // inside this loop that reports back here is ignored.
            if (p == null || p != Player.m_localPlayer || _inHeal || amount <= 0f) return;
            _inHeal = true;
            try
            {
                foreach (Def d in Worn(p).ToList())
                    if (d.Kind == "proc" && d.Trigger == "heal" && Roll(d)) Fire(p, d, null, null, 1f, target);
            }
            finally
            {
                // The flag is reset even if an effect throws.
                _inHeal = false;
            }
        }

        /// <summary>A rotation ability just finished (AbilityKit).</summary>
        public static void OnAbilityUsed(Player p, AbilityDef a)
        {
            // Only the local player's abilities count, matched by ability name.
            if (p == null || p != Player.m_localPlayer || a == null) return;
            foreach (Def d in Worn(p).ToList())
                if (d.Kind == "proc" && d.Trigger == "ability" && d.Ability == a.Name && Roll(d))
                {
                    Character t = TargetTracker.Enemy(p);
                    // The tracked enemy is dropped if dead, not hostile or more than 40 metres
                    // away.
                    if (t != null && (t.IsDead() || !Combat.Hostile(p, t) || Vector3.Distance(t.transform.position, p.transform.position) > 40f)) t = null;
                    // The ally is the player named as the last heal target, if that heal was
                    // within the last half second; ward uses it.
                    Player ally = Combat.LastHealAt >= Time.time - 0.5f ? Player.GetAllPlayers().FirstOrDefault(x => x.GetPlayerName() == Combat.LastHealTarget) : null;
                    Fire(p, d, t, null, 1f, ally);
                }
        }

        /// <summary>What the effect hands over: fixed, or a zone's worth of its fantasy's damage.</summary>
        public static float Amount(Player p, Def d) => d.Base + d.PerLevel * LevelSync.CombatLevel(p);

        /// <summary>
        /// Acts out one landed effect; the order of hit and target decides whether damage lands on
        /// the current hit or as a later strike.
        /// </summary>
        static void Fire(Player p, Def d, Character target, HitData hit, float scale, Player ally)
        {
            // Base plus PerLevel times combat level: base 5, per level 2, level 10 gives 25.
            float amount = Amount(p, d);
            bool hostile = target != null && !target.IsDead() && Combat.Hostile(p, target);
            switch (d.Action)
            {
                // The buff lets AddStats add the stat while it lasts; invalidating makes the stats
                // recompute at once.
                case "stat":
                    Buffs.Add(d.Id, d.Duration);
                    AbilityFx.ShowBuffPublic(p, d.Id, d.Name, d.Text, d.Icon, d.Duration);
                    StatCalculator.Invalidate();
                    break;
                // With a hit the damage is written into it, scaled; without one a hostile target
                // takes a separate direct hit a moment later.
                case "damage":
                    if (hit != null) Combat.SetDamage(ref hit.m_damage, d.Dmg, amount * scale);
                    else if (hostile) Later(() => Combat.Direct(p, target, amount, 0, true, false, d.Dmg), target);
                    break;
                // Chill always deals Frost, whatever Dmg says.
                case "chill":
                    if (hit != null) Combat.SetDamage(ref hit.m_damage, Combat.Dmg.Frost, amount * scale);
                    else if (hostile) Later(() => Combat.Direct(p, target, amount, 0, true, false, Combat.Dmg.Frost), target);
                    break;
                // The debuff marker lasts Ticks times Interval; 3 ticks at interval 2 hit at 2, 4
                // and 6 seconds under a 6-second debuff.
                case "dot":
                    if (!hostile) break;
                    AbilityKit.ApplyNamedDebuff(target, "dot:" + d.Id, d.Name, d.Icon, 1f, 1f, d.Ticks * d.Interval);
                    for (int i = 1; i <= d.Ticks; i++)
                    {
                        Character t = target;
                        // Each tick checks the target is alive and uses the local player as the
                        // source at that time.
                        Combat.After(i * d.Interval, () => { if (t != null && !t.IsDead() && Player.m_localPlayer != null) Combat.Direct(Player.m_localPlayer, t, amount, 0, true, false, d.Dmg); });
                    }
                    break;
                // Bosses and players are never staggered; the push points away from the player.
                case "stun":
                    if (hostile && !target.IsBoss() && !target.IsPlayer()) target.Stagger((target.transform.position - p.transform.position).normalized);
                    break;
                case "absorb":
                    // Passes the current absorb plus Amount percent of max health: 10 with 500 max
                    // health adds 50.
                    Combat.AddAbsorb(Combat.AbsorbLeft + p.GetMaxHealth() * d.Amount / 100f, d.Duration);
                    AbilityFx.Shimmer(p);
                    break;
                case "heal":
                    // Heals Amount percent of max health.
                    p.Heal(p.GetMaxHealth() * d.Amount / 100f, true);
                    break;
                case "hot":
                    // Splits Amount percent over the ticks, with fewer than one tick treated as
                    // one: 20 over 4 ticks heals 5 percent each.
                    Combat.Hot(p, d.Amount / 100f / Mathf.Max(1, d.Ticks), Mathf.Max(1, d.Ticks), d.Interval);
                    break;
                case "healgroup":
                    HealGroup(p, d);
                    break;
                case "ward":
                {
                    // A named class's ward: the caster's is direct, an ally's goes to theirs over RPC.
                    Player who = ally ?? p;
                    // Without an ally, or when the ally is the caster, this matches the absorb
                    // action.
                    if (who == p)
                    {
                        Combat.AddAbsorb(Combat.AbsorbLeft + p.GetMaxHealth() * d.Amount / 100f, d.Duration);
                        AbilityFx.Shimmer(p);
                        break;
                    }

                    // A zero peer id means no routable peer, and nothing is sent.
                    long peer = TargetTracker.PeerOf(who);
                    if (peer == 0L) break;
                    ZRoutedRpc r = ZRoutedRpc.instance;
                    // The ward is sized from the ally's own max health and sent with its duration.
                    r?.InvokeRoutedRPC(peer, "ValheimMMO_SpellWard", who.GetMaxHealth() * d.Amount / 100f, d.Duration);
                    break;
                }
                // Amount is passed straight to the class resource gain.
                case "resource":
                    ClassResource.Gain(d.Amount);
                    break;
                case "nova":
                {
                    // Centres on a hostile target, otherwise on the player, and runs the area
                    // damage in a deferred call.
                    Vector3 at = hostile ? target.transform.position : p.transform.position;
                    Combat.After(0f, () => { if (Player.m_localPlayer != null) Combat.Area(Player.m_localPlayer, at, d.Radius, amount, 0f, false, d.Dmg); });
                    break;
                }
                case "weaken":
                    // The debuff's second factor becomes 1 - Amount/100, so 20 gives 0.8.
                    if (hostile) AbilityKit.ApplyNamedDebuff(target, d.Id, d.Name, d.Icon, 1f, 1f - d.Amount / 100f, d.Duration);
                    break;
                case "expose":
                    // The debuff's first factor becomes 1 + Amount/100, so 20 gives 1.2.
                    if (hostile) AbilityKit.ApplyNamedDebuff(target, d.Id, d.Name, d.Icon, 1f + d.Amount / 100f, 1f, d.Duration);
                    break;
                case "threat":
                    // Only a buff is added; ThreatFactor reads it while it is active.
                    Buffs.Add(d.Id, d.Duration);
                    AbilityFx.ShowBuffPublic(p, d.Id, d.Name, d.Text, d.Icon, d.Duration);
                    break;
                case "cooldown":
                    // Shortens the cooldown of the ability named in CooldownOf by Amount; nothing
                    // happens without a name.
                    if (!string.IsNullOrEmpty(d.CooldownOf)) AbilityRunner.ReduceCooldown(d.CooldownOf, d.Amount);
                    break;
            }
            // Logged even when the action found no valid target and did nothing.
            Note(d.Id);
        }

        /// <summary>The admin command: any effect fires now, procs on the nearest enemy.</summary>
        public static bool TestFire(Player p, string id, Character target)
        {
            // A use gets its buff and use lines, a proc fires at once bypassing chance and
            // cooldown, and an equip effect returns false.
            Def d = Get(id);
            if (p == null || d == null) return false;
            if (d.Kind == "use")
            {
                Buffs.Add(d.Id, d.Duration);
                OnUsed(p, d.Id);
            }
            else if (d.Kind == "proc") Fire(p, d, target, null, 1f, null);
            else return false;
            return true;
        }

        /// <summary>
        /// Runs an effect against its target a moment later, if they still stand.
        /// </summary>
        static void Later(Action run, Character target) { Combat.After(0f, () => { if (target != null && !target.IsDead() && Player.m_localPlayer != null) run(); }); }
        /// <summary>Heals every friendly near the healer, themselves included.</summary>
        static void HealGroup(Player p, Def d)
        {
            // Heals Amount percent of each nearby player's own max health.
            foreach (Player m in Combat.PlayersNear(p, d.Radius))
            {
                float healed = m.GetMaxHealth() * d.Amount / 100f;
                // Only the health actually restored is reported: 1000 max at 950 health with 10
                // percent heals 100 but reports 50.
                CreatureAI.ReportHeal(p, m, Mathf.Min(healed, Mathf.Max(0f, m.GetMaxHealth() - m.GetHealth())));
                m.Heal(healed, true);
            }
        }

        /// <summary>
        /// Keeps the log at 100 entries by dropping the oldest.
        /// </summary>
        static void Note(string id)
        {
            Log.Add(id);
            if (Log.Count > 100) Log.RemoveAt(0);
        }

        /// <summary>A use's listed lines, where the drink is used.</summary>
        public static void OnUsed(Player p, string id)
        {
            // Only absorb and healgroup act here; other uses work through their buff.
            Def d = Get(id);
            if (p == null || d == null || d.Kind != "use") return;
            switch (d.Action)
            {
                case "absorb":
                    Combat.AddAbsorb(Combat.AbsorbLeft + p.GetMaxHealth() * d.Amount / 100f, d.Duration);
                    AbilityFx.Shimmer(p);
                    break;
                case "healgroup":
                    HealGroup(p, d);
                    break;
            }
            Note(d.Id);
        }

        /// <summary>Damage a worn effect adds or takes (the base/scale postfixes).</summary>
        public static float DamageBonus(Player p, Character victim, HitData hit)
        {
            // Returns a fraction summed over the matching effects: 10 and 5 give 0.15. It is
            // always zero against players.
            List<Def> worn = Worn(p);
            if (worn.Count == 0 || victim == null || victim.IsPlayer()) return 0f;
            float bonus = 0f;
            foreach (Def d in worn)
                if (d.Kind == "equip" && d.Action == "damagebonus" && Holds(p, d, victim)) bonus += d.Amount / 100f;
            return bonus;
        }

        /// <summary>
        /// Any condition not listed here is false.
        /// </summary>
        static bool Holds(Player p, Def d, Character victim)
        {
            switch (d.Condition)
            {
                // Threshold is compared directly with GetHealthPercentage.
                case "targetAbove": return victim.GetHealthPercentage() >= d.Threshold;
                case "targetBelow": return victim.GetHealthPercentage() <= d.Threshold;
                case "dotted": return AbilityKit.HasDotOn(victim);
                // True when more than one player is within Radius, or 20 metres when Radius is
                // zero or less.
                case "grouped": return Combat.PlayersNear(p, d.Radius > 0f ? d.Radius : 20f).Count > 1;
                // Bosses and any rank other than Normal count as elite.
                case "elite": return victim.IsBoss() || MobLevels.GetRank(victim) != MobRank.Normal;
                case "biome":
                    // Compares the zone name for the biome at the player's position, not the
                    // victim's.
                    return WorldGenerator.instance != null && d.Biome != null
                           && Zones.ForBiome(WorldGenerator.instance.GetBiome(p.transform.position))?.Name == d.Biome;
                case "all": return true;
                default: return false;
            }
        }

        /// <summary>
        /// Each matching effect multiplies the incoming damage again, so reductions stack.
        /// </summary>
        public static void ModifyTaken(Player p, HitData hit)
        {
            List<Def> worn = Worn(p);
            if (worn.Count == 0 || hit == null) return;
            foreach (Def d in worn)
            {
                if (d.Kind != "equip" || d.Action != "taken") continue;
                // Amount is clamped to 0 to 30, so one effect removes at most 30 percent: 15 gives
                // 0.85.
                float f = 1f - Mathf.Clamp(d.Amount, 0f, 30f) / 100f;
                // A null Condition falls back to the Dmg type name; "all" scales every damage
                // type, and any value not listed changes nothing.
                switch (d.Condition ?? d.Dmg.ToString())
                {
                    case "all": hit.m_damage.Modify(f); break;
                    case "Fire": hit.m_damage.m_fire *= f; break;
                    case "Frost": hit.m_damage.m_frost *= f; break;
                    case "Lightning": hit.m_damage.m_lightning *= f; break;
                    case "Poison": hit.m_damage.m_poison *= f; break;
                    case "Spirit": hit.m_damage.m_spirit *= f; break;
                }
            }
        }

        /// <summary>Flat stat effects (worn, or the player's own need-desires), added to the sheet.</summary>
        public static void AddStats(Player p, StatSheet total)
        {
            // Worn equip stat lines apply to any player; buffed stats below only to the local
            // player.
            if (p == null || !WornActive) return;
            foreach (Def d in Worn(p))
                if (d.Kind == "equip" && d.Action == "stat" && d.Stat.HasValue) total[d.Stat.Value] += d.Amount;
            if (p != Player.m_localPlayer) return; // a need-desire is the player's own; others only show worn
            // Use effects are left out here; proc stat buffs count while their buff is active.
            foreach (Def d in All.Values)
                if (d.Action == "stat" && d.Kind != "equip" && d.Stat.HasValue && d.Kind != "use" && Buffs.IsActive(d.Id))
                    total[d.Stat.Value] += d.Amount;
        }

        /// <summary>
        /// One mastery line's worth of class fantasy on the worn items: its own
        /// catalogue and numbers, summed over what is worn. Masteries call this for theirs.
        /// </summary>
        public static float MasteryFx(Player p, Fx kind, string key)
        {
            // A null key matches an empty one; two items with FxValue 0.1 for the same kind and
            // key give 0.2.
            if (p == null || !WornActive) return 0f;
            float total = 0f;
            foreach (Def d in Worn(p))
                if (d.Kind == "equip" && d.Action == "fx" && d.FxKind == kind && (d.FxKey ?? "") == (key ?? ""))
                    total += d.FxValue;
            return total;
        }

        /// <summary>Worn effects that shape the threat table (a need-desire is the player's own).</summary>
        public static float ThreatFactor(Player p)
        {
            // Non-local players always get 1.
            if (p == null || p != Player.m_localPlayer || !WornActive) return 1f;
            float f = 1f;
            // Each active threat buff multiplies in its own factor, clamped to 0.3 to 2: +50 and
            // -80 give 1.5 times 0.3, or 0.45.
            foreach (Def d in All.Values)
                if (d.Action == "threat" && Buffs.IsActive(d.Id)) f *= Mathf.Clamp(1f + d.Amount / 100f, 0.3f, 2f);
            return f;
        }

        // ---- the UI line ----------------------------------------------------------

        public static string Tooltip(ItemDrop.ItemData item)
        {
            // Returns an empty string for an item with no effects and no set.
            string[] ids = IdsOn(item);
            QuestRewards.Def named = QuestRewards.DefOf(item);
            SetDef setDef = named != null && named.SetId != null && Sets.TryGetValue(named.SetId, out SetDef s) ? s : null;
            if (ids.Length == 0 && setDef == null) return "";
            StringBuilder sb = new StringBuilder();
            Player p = Player.m_localPlayer;
            string cls = p != null ? ProgressionData.Get(p).ClassId : null;
            foreach (string id in ids)
            {
                Def d = Get(id);
                if (d == null) continue;
                // With no local player or class every line counts as on; class-locked lines for
                // another class are grey and name the class.
                bool on = d.Class == null || cls == null || d.Class == cls;
                string line = Line(d, p) + (d.Class != null && !on ? " (" + Legendaries.ClassName(d.Class) + " only)" : "");
                sb.Append("<color=" + (on && Active ? EquipColor : OffColor) + ">" + line + "</color>\n");
            }
            if (setDef != null)
            {
                // Shows worn pieces against the set size, such as "(2/5)".
                int n = p != null ? SetCount(p, setDef.Id) : 0;
                sb.Append(string.Format("<color={0}>{1} ({2}/{3})</color>\n", SetColor, setDef.Name, n, setDef.Pieces.Count));
                foreach (KeyValuePair<int, List<string>> band in setDef.Bonuses)
                    foreach (string id in band.Value)
                    {
                        Def d = Get(id);
                        if (d == null) continue;
                        // A band turns green once the worn count reaches its key, and only while
                        // effects are active.
                        sb.Append(string.Format("<color={0}>({1}) Set: {2}</color>\n", n >= band.Key && Active ? EquipColor : OffColor, band.Key, Line(d, p, false)));
                    }
            }
            // The note is added whenever effects are inactive, under lines already shown in grey.
            if (!Active) sb.Append("<color=#9d9d9d>These effects are not active on this realm yet.</color>\n");
            return sb.ToString();
        }

        /// <summary>
        /// Colours for active, inactive and set-name lines.
        /// </summary>
        public const string EquipColor = "#5fd35f";
        public const string OffColor = "#9d9d9d";
        public const string SetColor = "#ffd75e";

        /// <summary>The line for one effect. <c>{dmg}</c> is the level-scaled damage.</summary>
        public static string Line(Def d, Player p, bool prefix = true)
        {
            // Without a player the damage is computed for level 10: base 5, per level 2 gives 25.
            // Invariant culture keeps the number format fixed.
            string text = (d.Text ?? "").Replace("{dmg}", Mathf.Round(p != null ? Amount(p, d) : d.Base + d.PerLevel * 10f).ToString(CultureInfo.InvariantCulture));
            return prefix ? Prefix(d) + text : text;
        }

        public static string Prefix(Def d)
        {
            // Ability and lowhealth triggers, and any other trigger not listed, fall through to
            // "Equip: ".
            if (d.Kind == "use") return "Use: ";
            if (d.Kind == "equip") return "Equip: ";
            switch (d.Trigger)
            {
                case "hit": case "melee": case "spell": case "ranged": return "Chance on hit: ";
                case "crit": return "On a critical hit: ";
                case "struck": return "When struck: ";
                case "kill": return "On a kill: ";
                case "heal": return "When you heal: ";
                default: return "Equip: ";
            }
        }
    }
}
