/*
 * Turns the items array of a JSON document into signature entries in QuestRewards.All, then
 * reports rule violations as warnings. Register locates the file and logs any load error instead
 * of throwing. Load replaces the previously loaded signature entries and builds each Def from JSON
 * fields with defaults. It skips entries that lack an id or base or reuse an existing id. Problems
 * then cross-checks the entries against ItemEffects definitions and sets. All and Get are views
 * over QuestRewards.All, so they reflect whatever is loaded at the time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ValheimMMO.Core;
using ValheimMMO.Stats;


namespace ValheimMMO.Loot
{
    /// The signature items: data in signature_items.json becoming
    /// QuestRewards.Def records in the shared registry, plus the legality
    /// checks run on them after loading.
    public static class SignatureItems
    {
        public const float ShareSlack = 0.001f;

        /// Only the signature items, for the checker and the generator.
        public static IEnumerable<QuestRewards.Def> All => QuestRewards.All.Where(d => d.Signature);

        /// <summary>
        /// Linear scan over the filtered list; null when no signature item has that id.
        /// </summary>
        public static QuestRewards.Def Get(string id) => All.FirstOrDefault(d => d.Id == id);

        /// Loads signature_items.json from the plugin folder.
        public static void Register(string pluginDir)
        {
            // A null text result falls back to an empty object, which still clears the old
            // signature items and loads none. Any exception from Load is logged rather than
            // propagated.
            try { Load(DataFiles.Text(System.IO.Path.Combine(pluginDir ?? "", "signature_items.json")) ?? "{}"); }
            catch (Exception e) { Plugin.Log.LogError("Signature items: could not load signature_items.json: " + e.Message); }
        }

        public static void Load(string json)
        {
            // Parsing comes before the removal, so malformed JSON throws here and leaves the
            // previously loaded items in place.
            JObject root = JObject.Parse(json);
            QuestRewards.All.RemoveAll(d => d.Signature);   // a reload starts clean
            foreach (var o in (root["items"] as JArray ?? new JArray()).OfType<JObject>())
            {
                // Missing string fields become null; lore, tint, tier and budgetBonus get
                // defaults, and every entry is marked Named and Signature.
                var def = new QuestRewards.Def
                {
                    Named = true, Signature = true,
                    Id = (string)o["id"], ClassId = (string)o["class"], Base = (string)o["base"],
                    Name = (string)o["name"], Lore = (string)o["lore"] ?? "", Tint = (string)o["tint"] ?? "#ffd75e",
                    Branch = "Signature item", Tier = (int?)o["tier"] ?? 0,
                    Kind = (string)o["kind"], BudgetBonus = (float?)o["budgetBonus"] ?? 0.10f,
                    OnUse = (string)o["onUse"], Zone = (string)o["zone"], ArmorWeight = (string)o["armorWeight"],
                    SetId = (string)o["set"], BossName = (string)o["boss"]
                };
                // A missing or unparsable value leaves the rarity or role the Def starts with.
                if (Enum.TryParse((string)o["rarity"] ?? "", out Rarity r)) def.Rarity = r;
                if (Enum.TryParse((string)o["role"] ?? "", out ItemRole role)) def.Role = role;
                // Stat names that are not StatType members are skipped without a warning.
                if (o["stats"] is JObject st)
                    foreach (var kv in st)
                        if (Enum.TryParse<StatType>(kv.Key, out var stat)) def.Stats[stat] = (float)kv.Value;
                foreach (var e in o["effects"] as JArray ?? new JArray()) def.ItemEffects.Add((string)e);
                foreach (var s in (o["sources"] as JArray ?? new JArray()).OfType<JObject>())
                    def.Sources.Add(new NamedItems.Source { Type = (string)s["type"], Id = (string)s["id"],
                        Name = (string)s["name"], Chance = (float?)s["chance"] ?? 0 });
                // The id check runs against all of QuestRewards.All, non-signature entries
                // included, so on a clash the entry already present wins.
                if (string.IsNullOrEmpty(def.Id) || string.IsNullOrEmpty(def.Base)
                    || QuestRewards.All.Any(x => x.Id == def.Id))
                {
                    Plugin.Log.LogWarning("Signature items: skipping '" + def.Id + "' (needs a unique id and a base)");
                    continue;
                }
                QuestRewards.All.Add(def);
            }
            // Runs once after the whole list is in, since its checks compare items with each other
            // and with sets.
            foreach (string problem in Problems()) Plugin.Log.LogWarning("Signature items: " + problem);
            Plugin.Log.LogInfo("Signature items: " + All.Count() + " defined (" +
                string.Join(", ", All.GroupBy(d => d.Zone).Select(g => g.Key + " " + g.Count()).ToArray()) + ")");
        }

        /// What the item's effects, including its use effect, cost out of the budget.
        public static float EffectCost(QuestRewards.Def d) =>
            d.ItemEffects.Sum(id => ItemEffects.Get(id)?.Cost ?? 0f)
            + (d.OnUse == null ? 0f : ItemEffects.Get(d.OnUse)?.Cost ?? 0f);

        /// Legality checks on the loaded signature items and their sets:
        /// names, effects, budget, set membership and sources.
        public static IEnumerable<string> Problems()
        {
            // An iterator, so nothing is checked until the result is enumerated; Load enumerates
            // it once.
            var names = new HashSet<string>();
            foreach (var d in All)
            {
                if (!names.Add(d.Name))
                    yield return d.Id + ": the name " + d.Name + " is used twice";
                foreach (string id in d.ItemEffects)
                {
                    ItemEffects.Def e = ItemEffects.Get(id);
                    if (e == null) yield return d.Id + ": unknown effect " + id;
                    else
                    {
                        if (e.Kind == "use") yield return d.Id + ": use effect " + id + " belongs in onUse";
                        if (e.SetBonus) yield return d.Id + ": set bonus " + id + " on an item";
                        if (e.Class != null && e.Class != d.ClassId) yield return d.Id + ": " + id + " is a " + e.Class + " effect on a " + (d.ClassId ?? "role") + " item";
                    }
                }
                if (d.OnUse != null && ItemEffects.Get(d.OnUse) != null && d.Kind != "trinket")
                    yield return d.Id + ": a use effect on a " + (d.Kind ?? "non-trinket");
                float statShare = d.Stats.Values.Sum();
                // Stat shares and effect costs together must fit a budget of 1 with 0.001 slack:
                // 0.70 in stats plus 0.32 in effects is 1.02 and is reported, while 0.70 plus 0.30
                // passes.
                if (statShare + EffectCost(d) > 1.001f)
                    yield return d.Id + ": stat shares " + statShare.ToString("0.00") + " + effects " + EffectCost(d).ToString("0.00") + " over the budget";
                if (d.BudgetBonus > 0.15f) yield return d.Id + ": budget bonus " + d.BudgetBonus;
                if (d.SetId != null && (!ItemEffects.Sets.TryGetValue(d.SetId, out ItemEffects.SetDef set) || !set.Pieces.Contains(d.Id)))
                    yield return d.Id + ": set " + d.SetId + " doesn't list it";
                // Flags an item with no sources, as well as one with any source type other than
                // boss, dungeon or worldboss.
                if (d.Sources.Count == 0 || d.Sources.Any(s => s.Type != "boss" && s.Type != "dungeon" && s.Type != "worldboss"))
                    yield return d.Id + ": signature items drop from bosses only";
            }
            // The reverse check: every piece a set lists must be a loaded signature item that
            // names that set back.
            foreach (ItemEffects.SetDef s in ItemEffects.Sets.Values)
                foreach (string p in s.Pieces)
                    if (Get(p)?.SetId != s.Id) yield return "set " + s.Id + ": piece " + p + " isn't a signature item of the set";
        }
    }
}
