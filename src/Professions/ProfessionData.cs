/*
 * Holds the profession tuning tables, fills them once from professions.json or the embedded copy,
 * and answers the questions built on them: which skill a node, gear piece or disenchant needs,
 * which color band a craft falls in and its skill-up chance. Each query calls Ensure first, so the
 * first lookup triggers the load and later ones reuse the static fields. Load overwrites scalars,
 * merges the offset tables, replaces Nodes and Specs, and writes rank caps, levels and prices
 * straight into ProfessionRanks' arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Loot;

namespace ValheimMMO.Professions
{
    public static class ProfessionData
    {
        /// <summary>
        /// LegacyFactor is the multiplier ProfessionRanks uses to move old 1-100 skills onto the
        /// 1-300 scale.
        /// </summary>
        public const float DefaultMax = 300f; public const float LegacyFactor = 3f;
        public static float MaxSkill = DefaultMax;
        public static int PrimaryLimit = 2;
        /// <summary>
        /// Skill a zone tier starts at, indexed by tier; TierSkill clamps out-of-range tiers to the
        /// first or last entry, so with these defaults tier 4 and above all read 300.
        /// </summary>
        public static float[] TierBase = { 0f, 75f, 150f, 225f, 300f, 300f, 300f, 300f };
        public static float Span = 75f;
        /// <summary>
        /// Ceiling on every tier, gear and disenchant skill returned here; when a curve section
        /// lacks interimCap it takes MaxSkill.
        /// </summary>
        public static float InterimCap = 300f;
        /// <summary>
        /// Upper bounds of the Orange, Yellow and Green bands for skill minus recipe skill;
        /// anything at or past the last bound is Gray.
        /// </summary>
        public static float[] Bands = { 20f, 40f, 60f };
        /// <summary>
        /// Skill-up chance per color, indexed by the SkillColor value; Load only accepts a
        /// four-entry array.
        /// </summary>
        public static float[] Chances = { 1f, 0.75f, 0.25f, 0f };
        public static float GainPerUp = 1f;
        public static float SpecSkill = 200f;
        public static long SpecPrice = 5000;
        public static long RespecPrice = 20000;
        public static bool DisenchantGate = true;
        /// <summary>
        /// Extra skill per equipment slot added to the tier skill in GearSkill; the Other entry is
        /// the fallback for slots not listed.
        /// </summary>
        public static readonly Dictionary<string, float> GearOffset = new Dictionary<string, float>
        {
            { "Helmet", 0f }, { "Shoulder", 5f }, { "Legs", 10f }, { "Jewelry", 10f }, { "Bag", 5f },
            { "Weapon", 15f }, { "Bow", 15f }, { "Chest", 20f }, { "Shield", 25f }, { "Other", 10f }
        };
        /// <summary>
        /// Extra skill per rarity name for disenchanting; rarities not listed add nothing.
        /// </summary>
        public static readonly Dictionary<string, float> DisenchantOffset = new Dictionary<string, float>
        {
            { "Common", 0f }, { "Uncommon", 0f }, { "Rare", 15f }, { "Epic", 30f }, { "Legendary", 45f }
        };
        public static readonly Dictionary<string, NodeDef> Nodes = new Dictionary<string, NodeDef>();
        public static readonly List<SpecDef> Specs = new List<SpecDef>();
        public class NodeDef { public string Profession; public int Tier; public float Skill; }
        public class SpecDef { public string Id, Profession, Name, Description, Focus; public Dictionary<string, float> Perk = new Dictionary<string, float>(); public List<string> Recipes = new List<string>(); }
        /// <summary>
        /// The override file path, "built in", or "defaults" when nothing was loaded.
        /// </summary>
        public static string LoadedFrom = "defaults";
        static bool _loaded;
        /// <summary>
        /// Loads once per process: the flag is set before reading, so a failed or missing load is
        /// not retried and the field defaults stay in use. An override file beside the plugin
        /// assembly wins when DataFiles.UseOverride allows it; otherwise the embedded resource is
        /// read, and a missing resource returns quietly. Any exception is logged, and values Load
        /// assigned before it stay.
        /// </summary>
        public static void Ensure()
        {
            if (_loaded) return; _loaded = true;
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(typeof(ProfessionData).Assembly.Location) ?? "", "professions.json");
                string text;
                if (DataFiles.UseOverride(path)) { text = File.ReadAllText(path); LoadedFrom = path; }
                else
                {
                    using (var s = typeof(ProfessionData).Assembly.GetManifestResourceStream("ValheimMMO.Assets.professions.json"))
                    { if (s == null) return; using (var r = new StreamReader(s)) text = r.ReadToEnd(); LoadedFrom = "built in"; }
                }
                Load(JObject.Parse(text));
            }
            catch (Exception e) { Plugin.Log?.LogError("Professions: could not load professions.json: " + e.Message); }
        }
        /// <summary>
        /// Runs Ensure and yields true, so ProfessionSwitches can trigger the load inside a
        /// conditional expression before reading PrimaryLimit.
        /// </summary>
        public static bool Ensure2() { Ensure(); return true; }
        /// <summary>
        /// Absent keys restore defaults for scalars, but only inside sections that are present; a
        /// missing section leaves its fields as they were.
        /// </summary>
        public static void Load(JObject root)
        {
            MaxSkill = (float?)root["maxSkill"] ?? DefaultMax;
            PrimaryLimit = (int?)root["primaryLimit"] ?? 2;
            var ranks = root["ranks"];
            // Writes into the existing rank arrays element by element, so a longer JSON array is
            // cut off and a shorter one keeps the trailing defaults.
            if (ranks != null) { Fill(ProfessionRanks.Caps, ranks["caps"]); Fill(ProfessionRanks.Levels, ranks["levels"]); Fill(ProfessionRanks.Prices, ranks["prices"]); }
            var curve = root["curve"];
            if (curve != null)
            {
                if (curve["tierBase"] is JArray tb) TierBase = ToFloats(tb);
                Span = (float?)curve["span"] ?? 75f;
                // MaxSkill was set above, so this fallback follows the file's maxSkill.
                InterimCap = (float?)curve["interimCap"] ?? MaxSkill;
            }
            var up = root["skillUp"];
            if (up != null)
            {
                // Arrays of the wrong length are ignored and the previous bands or chances remain.
                if (up["bands"] is JArray b && b.Count == 3) Bands = ToFloats(b);
                if (up["chances"] is JArray c && c.Count == 4) Chances = ToFloats(c);
                GainPerUp = (float?)up["gain"] ?? 1f;
            }
            var sp = root["specialization"];
            if (sp != null)
            {
                SpecSkill = (float?)sp["skill"] ?? 200f;
                SpecPrice = (long?)sp["price"] ?? 5000;
                RespecPrice = (long?)sp["respecPrice"] ?? 20000;
            }
            // Offset tables are merged, not cleared: keys in the file overwrite or add, the rest
            // keep their values.
            if (root["gearOffset"] is JObject go) foreach (var kv in go) GearOffset[kv.Key] = (float)kv.Value;
            var dis = root["disenchant"] as JObject;
            if (dis != null)
            {
                DisenchantGate = (bool?)dis["gate"] ?? true;
                if (dis["offset"] is JObject dof) foreach (var kv in dof) DisenchantOffset[kv.Key] = (float)kv.Value;
            }
            // Nodes and Specs are rebuilt from scratch on each Load.
            Nodes.Clear();
            if (root["nodes"] is JObject nodes) foreach (var kv in nodes)
                Nodes[kv.Key] = new NodeDef { Profession = (string)kv.Value["profession"], Tier = (int?)kv.Value["tier"] ?? 0, Skill = (float?)kv.Value["skill"] ?? 0f };
            Specs.Clear();
            if (root["specs"] is JArray specs)
                foreach (var s in specs)
                {
                    // Missing string fields come out null; SpecById and SpecsOf match against
                    // these with ==.
                    var d = new SpecDef { Id = (string)s["id"], Profession = (string)s["profession"], Name = (string)s["name"], Description = (string)s["description"], Focus = (string)s["focus"] };
                    if (s["perk"] is JObject perk) foreach (var kv in perk) d.Perk[kv.Key] = (float)kv.Value;
                    if (s["recipes"] is JArray recs) foreach (var r in recs) d.Recipes.Add((string)r);
                    Specs.Add(d);
                }
        }
        static float[] ToFloats(JArray a) { var v = new float[a.Count]; for (int i = 0; i < v.Length; i++) v[i] = (float)a[i]; return v; }
        /// <summary>
        /// Copies at most the shorter of the two lengths and does nothing unless the token is an
        /// array.
        /// </summary>
        static void Fill(float[] into, JToken t) { if (t is JArray a) for (int i = 0; i < into.Length && i < a.Count; i++) into[i] = (float)a[i]; }
        static void Fill(int[] into, JToken t) { if (t is JArray a) for (int i = 0; i < into.Length && i < a.Count; i++) into[i] = (int)a[i]; }
        static void Fill(long[] into, JToken t) { if (t is JArray a) for (int i = 0; i < into.Length && i < a.Count; i++) into[i] = (long)a[i]; }
        /// <summary>
        /// Professions without ranks use a 100 ceiling; ranked ones use MaxSkill.
        /// </summary>
        public static float MaxOf(string profession) { return ProfessionRanks.Applies(profession) ? MaxSkill : 100f; }
        /// <summary>
        /// Fraction of MaxSkill clamped to 0..1, e.g. 150 of 300 gives 0.5.
        /// </summary>
        public static float Unit(float skill) { return Mathf.Clamp01(skill / MaxSkill); }
        /// <summary>
        /// With defaults, tier -1 reads index 0 and gives 0, and tier 2 gives 150.
        /// </summary>
        public static float TierSkill(int tier) { Ensure(); return Mathf.Min(InterimCap, TierBase[Mathf.Clamp(tier, 0, TierBase.Length - 1)]); }
        public static SkillColor ColorOf(float skill, float recipeSkill)
        {
            // Bands compare how far the skill is above the recipe: with bands 20, 40, 60, skill
            // 100 on a recipe of 70 gives 30, which is Yellow, and any negative margin is Orange.
            Ensure(); float d = skill - recipeSkill;
            if (d < Bands[0]) return SkillColor.Orange;
            if (d < Bands[1]) return SkillColor.Yellow;
            if (d < Bands[2]) return SkillColor.Green;
            return SkillColor.Gray;
        }
        public static float ChanceOf(SkillColor c) { Ensure(); return Chances[(int)c]; }
        public static string HexOf(SkillColor c)
        {
            switch (c)
            {
                case SkillColor.Green: return "#5fd35f";
                case SkillColor.Yellow: return "#ffd23f";
                case SkillColor.Orange: return "#ff8a2b";
                default: return "#9d9d9d";
            }
        }
        /// <summary>
        /// A chance of 0.75 reads as the color name followed by (75%).
        /// </summary>
        public static string Describe(SkillColor c) { return c.ToString() + " (" + Mathf.RoundToInt(ChanceOf(c) * 100f) + "%)"; }
        public static string SkillUpLine(Player p, string profession, float recipeSkill)
        {
            // Returns null when there is no player, no profession or the player does not know it,
            // so callers can skip the line.
            if (p == null || string.IsNullOrEmpty(profession) || !Crafting.Knows(p, profession)) return null;
            var c = ColorOf(Crafting.Skill(p, profession), recipeSkill);
            return "<color=" + HexOf(c) + ">" + Crafting.Label(profession) + " skill-up: " + Describe(c) + "</color>";
        }
        /// <summary>
        /// -1 marks a prefab with no node entry, including a null prefab.
        /// </summary>
        public static float NodeSkill(string prefab) { Ensure(); return Nodes.TryGetValue(prefab ?? "", out var n) ? n.Skill : -1f; }
        public static float GearSkill(ItemDrop.ItemData item, int tier)
        {
            Ensure();
            string slot = SlotOf(item);
            // With defaults, a tier 2 Chest gives 150 + 20 = 170; an unlisted slot uses Other's
            // 10.
            float off = GearOffset.TryGetValue(slot, out var v) ? v : GearOffset["Other"];
            return Mathf.Min(InterimCap, TierSkill(tier) + off);
        }
        public static string SlotOf(ItemDrop.ItemData item)
        {
            // The jewelry check comes before the item-type switch, so jewelry classes as Jewelry
            // whatever its type.
            if (item == null) return "Other";
            if (Jewelry.IsJewelry(item)) return "Jewelry";
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return "Helmet";
                case ItemDrop.ItemData.ItemType.Shoulder: return "Shoulder";
                case ItemDrop.ItemData.ItemType.Legs: return "Legs";
                case ItemDrop.ItemData.ItemType.Chest: return "Chest";
                case ItemDrop.ItemData.ItemType.Shield: return "Shield";
                case ItemDrop.ItemData.ItemType.Bow: return "Bow";
                // Other item types count as Weapon when IsWeapon says so, else Other.
                default: return item.IsWeapon() ? "Weapon" : "Other";
            }
        }
        public static float DisenchantSkill(int tier, Rarity rarity)
        {
            Ensure();
            // With defaults, tier 1 Epic gives 75 + 30 = 105, then the InterimCap limit applies.
            float off = DisenchantOffset.TryGetValue(rarity.ToString(), out var v) ? v : 0f;
            return Mathf.Min(InterimCap, TierSkill(tier) + off);
        }
        /// <summary>
        /// Returns null when no spec has the id.
        /// </summary>
        public static SpecDef SpecById(string id) { Ensure(); return Specs.Find(s => s.Id == id); }
        public static List<SpecDef> SpecsOf(string profession) { Ensure(); return Specs.FindAll(s => s.Profession == profession); }
        /// <summary>
        /// Up to three decimals in invariant culture, e.g. 12.3456 gives 12.346 and 0.5 gives 0.5.
        /// </summary>
        public static string ToInvariant(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
    }
}
