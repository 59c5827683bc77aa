/*
 * Named items are QuestRewards definitions flagged Named. They are read from a json file together
 * with extra procs and on-uses, which go into the Specials lists. Load swaps out the non-signature
 * named items, checks them against live data through Problems, and adds each quest source to that
 * quest's reward choice. On a kill, OnKill maps the victim to a source type and a zone name, and
 * Roll walks the eligible items in shuffled order until one passes its own chance. DropScale and
 * the Log list are shared static state: Load sets DropScale, and chance, tooltip and drop code
 * read it.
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
using static ValheimMMO.Classes.Combat;
using ValheimMMO.Core;
using ValheimMMO.Party;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.Raids;
using ValheimMMO.Stats;
using ValheimMMO.World;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Authored unique named items: each one rides on a vanilla base item with a
    /// fixed set of stats, an optional proc or on-use, an optional class, and a
    /// short list of sources (quests, bosses, champions, elites and more) that can
    /// give it.
    /// </summary>
    [HarmonyPatch]
    public static class NamedItems
    {
        public const string KeyNamed = "ValheimMMO.Named";
        public const string PrefabPrefix = "MMO_Named_";
        /// <summary>
        /// Used as the default tint for a named item whose json gives none.
        /// </summary>
        public const string Color = "#ffd75e";
        public const float MaxBudgetBonus = 0.15f;
        public const int RankLevelSlack = 4;

        /// <summary>
        /// A live filter over QuestRewards.All, rebuilt each time it is enumerated, so it always
        /// reflects the current contents of that list.
        /// </summary>
        public static IEnumerable<QuestRewards.Def> All => QuestRewards.All.Where(d => d.Named);

        /// <summary>
        /// Exact, case-sensitive id match, or null. Load skips any id that already exists, so each
        /// id it adds matches at most one definition.
        /// </summary>
        public static QuestRewards.Def Get(string id) => All.FirstOrDefault(d => d.Id == id);

        /// <summary>The definition behind an equipped or inventory item, if it's a named one.</summary>
        public static QuestRewards.Def DefOf(ItemDrop.ItemData item)
        {
            var def = QuestRewards.DefOf(item);
            // A quest reward that isn't flagged Named comes back as null here, so it counts as not
            // named everywhere in this class.
            return def != null && def.Named ? def : null;
        }

        public static bool IsNamed(ItemDrop.ItemData item) => DefOf(item) != null;

        public static string ClassOf(ItemDrop.ItemData item) => DefOf(item)?.ClassId;

        public static string RoleLabel(ItemDrop.ItemData item)
        {
            var def = DefOf(item);
            // A class item reads as "Named <class name> item"; any other item reads as "Named "
            // plus its role label.
            return def == null ? null : "Named " + (def.ClassId != null ? Legendaries.ClassName(def.ClassId) + " item"
                : ItemRoles.Label(def.Role));
        }

        /// <summary>The multiplier applied to drop chances. 0 shuts the drops off.</summary>
        public static float DropScale = 1f;

        // ---- definitions ------------------------------------------------

        public static void Register(string pluginDir)
        {
            // Any exception from reading or parsing is logged rather than rethrown, so a bad file
            // doesn't stop the caller.
            try
            {
                // If no text comes back, an empty object is parsed. That clears the extra procs
                // and the non-signature named items, and adds nothing.
                Load(DataFiles.Text(Path.Combine(pluginDir ?? "", "named_items.json")) ?? "{}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Named items: could not load definitions: " + e.Message);
            }
        }

        /// <summary>Replaces the items and their extra procs and on-uses from json.</summary>
        public static void Load(string json)
        {
            // Invalid json throws here, before any shared list has been touched.
            var root = JObject.Parse(json);
            DropScale = (float?)root["dropScale"] ?? 1f;
            // All extra procs are cleared, but on-uses are only replaced by id (below). An on-use
            // from an earlier load whose id is missing from the new file stays registered.
            Specials.ExtraProcs.Clear();
            foreach (var p in ((JArray)root["procs"] ?? new JArray()).OfType<JObject>())
            {
                var proc = new Specials.Proc
                {
                    Id = (string)p["id"],
                    Name = (string)p["name"],
                    Text = (string)p["text"],
                    Chance = (float?)p["chance"] ?? 0f,
                    Icd = (float?)p["icd"] ?? 0f,
                    Trigger = (string)p["trigger"],
                    Effect = (string)p["effect"],
                    Amount = (float?)p["amount"] ?? 0f,
                    Duration = (float?)p["duration"] ?? 0f,
                    Base = (float?)p["base"] ?? 0f,
                    PerLevel = (float?)p["perLevel"] ?? 0f,
                };
                // A missing or unrecognised stat or kind name leaves the proc's default value in
                // place.
                if (Enum.TryParse((string)p["stat"] ?? "", out StatType stat)) proc.Stat = stat;
                if (Enum.TryParse((string)p["kind"] ?? "", out Dmg k)) proc.Kind = k;
                // A proc without an id is dropped. Duplicate proc ids are not checked here.
                if (!string.IsNullOrEmpty(proc.Id)) Specials.ExtraProcs.Add(proc);
            }
            foreach (var o in ((JArray)root["onUses"] ?? new JArray()).OfType<JObject>())
            {
                var id = (string)o["id"];
                if (string.IsNullOrEmpty(id)) continue;
                // Removing by id first lets a reload replace an on-use instead of adding a second
                // copy.
                Specials.ExtraOnUses.RemoveAll(u => u.Id == id);
                var use = new Specials.OnUse
                {
                    Id = id,
                    Name = (string)o["name"],
                    Text = (string)o["text"],
                    Icon = (string)o["icon"] ?? "Thunderstone",
                    Duration = (float?)o["duration"] ?? 0f,
                    Cooldown = (float?)o["cooldown"] ?? 0f,
                    Amount = (float?)o["amount"] ?? 0f,
                    Spell = (string)o["spell"],
                    Mana = (float?)o["mana"] ?? 0f,
                    Gcd = (bool?)o["gcd"] ?? false,
                };
                if (Enum.TryParse((string)o["stat"] ?? "", out StatType stat)) use.Stat = stat;
                Specials.ExtraOnUses.Add(use);
            }
            // Signature items are kept, since they don't come from this file; only the named items
            // from an earlier load are removed.
            QuestRewards.All.RemoveAll(d => d.Named && !d.Signature);
            foreach (var r in ((JArray)root["items"] ?? new JArray()).OfType<JObject>())
            {
                var d = new QuestRewards.Def
                {
                    Named = true,
                    Id = (string)r["id"],
                    ClassId = (string)r["class"],
                    Base = (string)r["base"],
                    Name = (string)r["name"],
                    Lore = (string)r["lore"] ?? "",
                    Tint = (string)r["tint"] ?? Color,
                    EffectText = (string)r["effectText"],
                    Branch = "Named item",
                    Tier = (int?)r["tier"] ?? 0,
                    Kind = (string)r["kind"],
                    BudgetBonus = (float?)r["budgetBonus"] ?? 0.1f,
                    Proc = (string)r["proc"],
                    OnUse = (string)r["onUse"],
                    Zone = (string)r["zone"],
                    ArmorWeight = (string)r["armorWeight"],
                };
                // An unrecognised rarity or role leaves the Def's default, which Problems then
                // reports if the rarity is out of range.
                if (Enum.TryParse((string)r["rarity"] ?? "", out Rarity rarity)) d.Rarity = rarity;
                if (Enum.TryParse((string)r["role"] ?? "", out ItemRole role)) d.Role = role;
                if (r["stats"] is JObject stats)
                    foreach (var kv in stats)
                        if (Enum.TryParse(kv.Key, out StatType stat)) d.Stats[stat] = (float)kv.Value;
                // Effects whose kind isn't a known Fx name are skipped. The json "value" becomes
                // PerRank.
                foreach (var e in ((JArray)r["effects"] ?? new JArray()).OfType<JObject>())
                    if (Enum.TryParse((string)e["kind"] ?? "", out Fx kind))
                        d.Effects.Add(new MasteryTrees.Effect
                        {
                            Kind = kind,
                            Key = (string)e["key"] ?? "",
                            PerRank = (float?)e["value"] ?? 0f,
                        });
                foreach (var s in ((JArray)r["sources"] ?? new JArray()).OfType<JObject>())
                    d.Sources.Add(new Source
                    {
                        Type = (string)s["type"],
                        Id = (string)s["id"],
                        Name = (string)s["name"],
                        Chance = (float?)s["chance"] ?? 0f,
                    });
                // The id check runs against every QuestRewards entry, signature items included, so
                // for a repeated id the first one loaded wins and later ones are only logged.
                if (string.IsNullOrEmpty(d.Id) || string.IsNullOrEmpty(d.Base) || QuestRewards.All.Any(x => x.Id == d.Id))
                {
                    Plugin.Log.LogWarning($"Named items: skipping '{d.Id}' (needs a unique id and a base)");
                    continue;
                }
                QuestRewards.All.Add(d);
            }
            // Problems only produces warnings; definitions it reports on stay loaded.
            foreach (var problem in Problems())
                Plugin.Log.LogWarning("Named items: " + problem);
            // Quest links are made here only if the quest database is already loaded.
            if (QuestManager.Db != null) AttachToQuests(QuestManager.Db.quests);
            // Summary log, for example "3 defined (Rare 2, Epic 1), 4 procs", grouping by rarity
            // in the order the rarities first appear.
            Plugin.Log.LogInfo($"Named items: {All.Count()} defined ({string.Join(", ", All.GroupBy(d => d.Rarity).Select(g => $"{g.Key} {g.Count()}").ToArray())}), {Specials.ExtraProcs.Count} procs");
        }

        /// <summary>What's wrong with the definitions that can be checked against the live data:
        /// abilities that don't exist, effects on the wrong kind of item.</summary>
        public static IEnumerable<string> Problems()
        {
            foreach (var d in All)
            {
                // An unknown class id leaves cls null, so that item also skips the ability-name
                // checks below.
                var cls = d.ClassId != null ? ClassRegistry.Get(d.ClassId) : null;
                if (d.ClassId != null && cls == null) yield return d.Id + ": unknown class " + d.ClassId;
                if (d.Effects.Count > 0 && cls == null) yield return d.Id + ": ability effects without a class";
                foreach (var fx in d.Effects)
                    if (AbilityKeyed.Contains(fx.Kind) && cls != null)
                    {
                        // Effect keys may be compact ids such as "BattleCry", mapped here to the
                        // class's ability name "Battle Cry". Other keys are compared as written.
                        var ability = AbilityIds.TryGetValue(fx.Key, out var known) ? known : fx.Key;
                        if (cls.Abilities.All(x => x.Name != ability))
                            yield return $"{d.Id}: {fx.Kind} of \"{fx.Key}\", which isn't a {cls.Id} ability";
                    }
                // Relies on the enum order of Rarity, so only Uncommon, Rare and Epic pass.
                if (d.Rarity < Rarity.Uncommon || d.Rarity > Rarity.Epic) yield return $"{d.Id}: rarity {d.Rarity} (Uncommon, Rare or Epic)";
                // The stat count may not exceed what Reforge allows for that rarity.
                if (d.Stats.Count > Reforge.MaxStats(d.Rarity))
                    yield return $"{d.Id}: {d.Stats.Count} stats on a {d.Rarity}";
                if (d.Proc != null && Specials.FindProc(d.Proc) == null) yield return d.Id + ": unknown proc " + d.Proc;
                // An on-use must name a registered on-use and sit on an item whose kind is exactly
                // "trinket".
                if (d.OnUse != null && (Specials.FindOnUse(d.OnUse) == null || d.Kind != "trinket"))
                    yield return d.Id + ": on-use " + d.OnUse + " unknown or not on a trinket";
                // A spell on-use must name a spell that SpellTrinkets knows.
                if (d.OnUse != null && Specials.FindOnUse(d.OnUse)?.Spell != null
                    && !SpellTrinkets.Known(Specials.FindOnUse(d.OnUse).Spell)) yield return d.Id + ": unknown spell " + Specials.FindOnUse(d.OnUse).Spell;
                if (d.Sources.Count == 0) yield return d.Id + ": no source";
                foreach (var s in d.Sources)
                    if (Array.IndexOf(SourceTypes, s.Type) < 0) yield return d.Id + ": source type " + s.Type;
            }
        }

        /// <summary>
        /// The source types Problems accepts. Roll and ChanceOf compare types exactly, so a source
        /// with another spelling never drops.
        /// </summary>
        static readonly string[] SourceTypes = { "quest", "boss", "dungeon", "raid", "worldboss", "elite", "champion", "chest" };

        /// <summary>Gives each named item's quest source a place in the quest's reward
        /// choice, so completing the quest offers it.</summary>
        public static void AttachToQuests(List<QuestDef> quests)
        {
            // Calling this again is harmless: an item already in a quest's choice list is skipped.
            if (quests == null) return;
            foreach (var d in All)
                foreach (var s in d.Sources.Where(x => x.Type == "quest"))
                {
                    var quest = quests.FirstOrDefault(x => x.id == s.Id);
                    // A quest source that names a missing quest is only logged; the item's other
                    // sources still work.
                    if (quest == null) { Plugin.Log.LogWarning($"Named items: {d.Id}: no quest {s.Id}"); continue; }
                    quest.rewardChoice ??= new List<string>();
                    if (quest.rewardChoice.Contains(d.Id)) continue;
                    // Only when the choice list is still empty, the first fixed gear reward is
                    // removed so the named item takes its place. For example, gear [A, B] with no
                    // choices becomes gear [B] and choices [item]; a second named item on the same
                    // quest just joins the choices.
                    if (quest.rewardChoice.Count == 0 && quest.rewardGear != null && quest.rewardGear.Count > 0)
                        quest.rewardGear.RemoveAt(0);
                    quest.rewardChoice.Add(d.Id);
                }
        }

        /// <summary>Whether a named item belongs to a class, for the loot roll and
        /// what a quest reward offers: a class item only goes to its own class.</summary>
        public static bool ChoiceFor(string choiceId, string classId)
        {
            var d = Get(choiceId);
            // Lenient on purpose: an unknown id, a classless item, or an empty class id all count
            // as allowed.
            return d == null || d.ClassId == null || string.IsNullOrEmpty(classId) || d.ClassId == classId;
        }

        public static float ChanceOf(QuestRewards.Def d, string type, string id)
        {
            // Signature items can't drop while ItemEffects is off.
            if (d.Signature && !ItemEffects.Active) return 0;
            // The source type must match exactly, but the id is compared ignoring case. The first
            // matching source is used.
            var s = d.Sources.FirstOrDefault(x => x.Type == type && string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            // Quest sources always give 1. Others are scaled and clamped, so 0.05 with DropScale 2
            // gives 0.1, and 0.8 with DropScale 2 gives 1.
            return s == null ? 0 : s.Type == "quest" ? 1 : Mathf.Clamp01(s.Chance * DropScale);
        }

        /// <summary>Rolls a named-item drop for the given source, trying the items
        /// in random order so no item is always the winner of its own source.</summary>
        public static ItemDrop.ItemData Roll(string type, string id, ICollection<string> classes, int sourceLevels = 0, float luck = 1f)
        {
            // Items can't be created before ObjectDB exists, so nothing rolls then.
            if (ObjectDB.instance == null) return null;
            // Only items at or below the highest open tier are considered, with signature items
            // only while ItemEffects is on. A null or empty class list lets every class item in.
            foreach (var d in All.Where(x => x.Tier <= LootRoller.MaxOpenTier && (!x.Signature || ItemEffects.Active)
                && (classes == null || classes.Count == 0 || x.ClassId == null || classes.Contains(x.ClassId)))
                .OrderBy(_ => UnityEngine.Random.value))
            {
                // Luck multiplies after the clamp, so luck 3 on a 0.4 chance gives 1.2. The result
                // can go past 1, and then only the first eligible item ever drops.
                float chance = ChanceOf(d, type, id) * luck;
                // At most one named item comes from a call: the first item that passes its own
                // roll wins, and the rest aren't rolled.
                if (chance <= 0 || UnityEngine.Random.value >= chance) continue;
                var item = QuestRewards.Create(d, sourceLevels);
                // If creation fails, the next candidate still gets its roll.
                if (item == null) continue;
                Log.Add(type + ":" + id + " -> " + d.Id);
                // A testing log, capped so it doesn't grow for the whole session.
                if (Log.Count > 100) Log.RemoveAt(0);
                return item;
            }
            return null;
        }

        /// <summary>Rolls the named drop for a kill, for the classes of the killer's party.</summary>
        public static ItemDrop.ItemData OnKill(Player killer, KillInfo victim)
        {
            if (killer == null || victim == null) return null;
            // The whole party's classes are used, so a drop can suit any member, not only the
            // killer.
            return OnKill(victim, PartyClasses(killer));
        }

        /// <summary>Rolls the drop a boss or a champion or an elite gives, if any.</summary>
        public static ItemDrop.ItemData OnKill(KillInfo victim, List<string> classes)
        {
            // Summoned mobs and dungeon mobs never give a named drop here.
            if (victim == null || victim.Summoned || victim.Dungeon) return null;
            if (victim.Boss)
            {
                var zone = Zones.ForBoss(victim.Name);
                // Boss sources are keyed by zone name, not boss name, so a boss with no zone gives
                // nothing.
                return zone == null ? null : Roll("boss", zone.Name, classes);
            }
            var rank = victim.MobRank;
            // Mobs inside a raid don't roll the champion and elite sources.
            if (rank == MobRank.Normal || RaidDefs.Find(victim.Position, out _, out _)) return null;
            int tier = LootRoller.TierForKill(victim);
            var z = Zones.All.FirstOrDefault(zz => zz.Tier == tier);
            // The kill's level must fall within the zone's range, with four levels of slack at the
            // top. A zone of 10–20 accepts levels 10 to 24.
            if (z == null || victim.Level < z.Min || victim.Level > z.Max + 4) return null;
            return Roll(rank == MobRank.Champion ? "champion" : "elite", z.Name, classes);
        }

        static List<string> PartyClasses(Player killer)
        {
            var classes = new List<string>();
            // Party members without a class are left out.
            if (PartyManager.Members.Count > 0) classes.AddRange(PartyManager.Members.Select(LegendaryDrops.MemberClass).Where(c =>!string.IsNullOrEmpty(c)));
            // With no party classes, the killer's own class is used instead.
            if (classes.Count == 0 && killer != null) classes.Add(ProgressionData.Get(killer).ClassId);
            // One per class, so a couple of mages aren't two rolls for the staff.
            return classes.Where(c => !string.IsNullOrEmpty(c)).Distinct().ToList();
        }

        /// <summary>The tooltip lines of a named item: its class and effect, what kind
        /// of item it is, and where it comes from.</summary>
        public static string TooltipLines(QuestRewards.Def d)
        {
            var sb = new System.Text.StringBuilder();
            // Class items read as locked until you're that class.
            if (d.ClassId != null && !string.IsNullOrEmpty(d.EffectText))
            {
                var cd = ClassRegistry.Get(d.ClassId);
                var local = Player.m_localPlayer;
                // With no local player, for example on a dedicated server, the effect is shown as
                // usable.
                bool mine = local == null || ProgressionData.Get(local).ClassId == d.ClassId;
                sb.Append("<color=" + (cd?.ColorHex ?? "#ffffff") + ">" + (cd?.Name ?? d.ClassId) + "</color>\n");
                sb.Append(mine ? "<color=#5fd35f>Equip: " + d.EffectText + "</color>\n"
                    : "<color=#9d9d9d>Equip: " + d.EffectText + " (" + (cd?.Name ?? d.ClassId) + " only)</color>\n");
            }
            else if (d.Signature && d.ClassId != null)
            {
                var cd = ClassRegistry.Get(d.ClassId);
                sb.Append("<color=" + (cd?.ColorHex ?? "#ffffff") + ">" + (cd?.Name ?? d.ClassId) + "</color>\n");
            }
            // Signature items also name their boss, when one is set.
            sb.Append(d.Signature
                ? "<color=#ffd75e>Signature item" + (d.BossName != null ? " of " + d.BossName : "") + "</color><color=#9d9d9d>: Unique, its stats are fixed</color>\n"
                : "<color=#ffd75e>Named item</color><color=#9d9d9d>: its stats are fixed</color>\n");
            var q = d.Sources.Where(s => s.Type == "quest").ToList();
            var open = d.Sources.Where(s => s.Type != "quest").ToList();
            if (q.Count > 0) sb.Append("<color=#ada18c>Quest reward: " + string.Join(", ", q.Select(s => s.Name ?? s.Id).ToArray()) + "</color>\n");
            // Shown chances are scaled by DropScale but not clamped and not multiplied by luck, so
            // they can read differently from what Roll uses.
            if (open.Count > 0) sb.Append("<color=#ada18c>Drops from: " + string.Join(", ", open.Select(s => $"{s.Name ?? s.Id} ({Pct(s.Chance * DropScale)})").ToArray()) + "</color>");
            // Trimming the trailing newline lets the caller append these lines without a blank
            // line.
            return sb.ToString().TrimEnd('\n');
        }

        /// <summary>A chance as a percentage, with one decimal below 10%.</summary>
        static string Pct(float chance)
        {
            float p = chance * 100f;
            // The decimal is chosen from the fraction: 0.025 shows "2.5%", 0.04 shows "4%", 0.25
            // shows "25%". Invariant culture keeps the decimal point the same in every locale.
            return p.ToString(chance < 0.1f ? "0.#" : "0", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Runs after Terminal.InitTerminal so the command is added once the console exists.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        [HarmonyPostfix]
        static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("mmo_named", "list | <id> - put a named item into your loot window (testing)", args =>
            {
                var me = Player.m_localPlayer;
                // No argument, or "list", prints every named item with rarity, zone, class or
                // role, and base.
                if (args.Length < 2 || args[1] == "list")
                {
                    foreach (var d in All) args.Context.AddString($"{d.Id}: {d.Name} ({d.Rarity}, {d.Zone}, {(d.ClassId != null ? Legendaries.ClassName(d.ClassId) : d.Role.ToString())}, {d.Base})");
                    return;
                }
                var def = Get(args[1]);
                // An unknown id, or no local player, prints the usage line instead.
                if (me == null || def == null) { args.Context.AddString("Usage: mmo_named list | <id>"); return; }
                // Created with source level 0 and put into the loot window just above the player.
                var item = QuestRewards.Create(def, 0);
                if (item != null) LootWindow.Add(item, me.transform.position + Vector3.up);
            }, isCheat: true);
        }

        // ---- kill log, for checking drop rates in play -----------------

        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// Effect kinds whose Key names a class ability. Problems checks these against the class's
        /// abilities.
        /// </summary>
        static readonly HashSet<Fx> AbilityKeyed = new HashSet<Fx>(new[] {
            Fx.AbilityDamage, Fx.AbilityCost, Fx.AbilityCooldown, Fx.BuffDuration, Fx.AbilityHeal });
        /// <summary>
        /// Compact effect keys mapped to ability display names. Keys not listed are taken as the
        /// ability name itself.
        /// </summary>
        static readonly Dictionary<string, string> AbilityIds = new Dictionary<string, string>
        {
            { "BattleCry", "Battle Cry" }, { "HuntersFocus", "Hunter's Focus" }, { "SecondWind", "Second Wind" },
        };

        /// <summary>
        /// One way to get a named item. Type is one of SourceTypes; Id is a quest id or a zone
        /// name; Chance is a fraction per kill before DropScale and luck.
        /// </summary>
        public class Source
        {
            public string Type;
            public string Id;
            public string Name;
            public float Chance;
        }
    }
}
