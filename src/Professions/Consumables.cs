/*
 * Turns a JSON catalogue of consumables into craftable Valheim items and recipes, then runs their
 * effects on the local player. Load fills All, Reagents and the cooldown settings, and Register
 * hooks AddItems to run once vanilla prefabs exist; AddItems clones a base prefab for each entry
 * and gates its recipe by profession, skill and specialization. When an item is used, the
 * CanConsumeItem prefix may block it and the ConsumeItem postfix hands it to Use, which fills a
 * timed slot, starts a cooldown, or begins a drink, bomb, bandage or feast. Apply and Expire keep
 * the Active map and the Buffs timers in step, and the slot readers require both: Active must hold
 * the slot and Buffs must report it active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Stats;

namespace ValheimMMO.Professions
{
    /// Feasts, elixirs, flasks, wards, potions, drinks, bombs, bandages and gadgets.
    ///
    /// One global parameter set, consumables.json. Each entry becomes a craftable item; its effect
    /// goes through the side buff tracker, like the other abilities, with one buff per slot.
    [HarmonyPatch]
    public static class Consumables
    {
        /// <summary>
        /// Slot and timer ids. Each is a key in Active, in the Buffs tracker, or in both. Several
        /// also equal a Def.kind value, so Slot and the kind checks compare kinds against these
        /// constants directly.
        /// </summary>
        public const string WellFed = "wellfed";
        public const string Battle = "battle";
        public const string Guardian = "guardian";
        public const string Flask = "flask";
        public const string Potion = "potion";
        public const string ResistPrefix = "resist_";
        /// <summary>
        /// These two are plain Buffs timers and never go into Active, so they are not listed in
        /// KeptSlots.
        /// </summary>
        public const string PotionCooldown = "potioncd";
        public const string BombCooldown = "bombcd";
        public const string Bandaging = "bandaging";
        public const string Scholar = "scholar";   // one scholar's meal at a time, sharing nothing with a flask or feast
        public const string GadgetPrefix = "gadget_";    // one of each gadget at a time
        public const string Drink = "drink";
        public const string ManaRegen = "manaregen";
        /// <summary>
        /// No Def.Slot ever returns this id. Apply only expires it when a battle elixir, guardian
        /// elixir or flask goes up, and IsSlot accepts it for saving.
        /// </summary>
        public const string Elixir = "elixir";
        public const string ElixirBuff = "elixir";

        /// <summary>
        /// One catalogue entry. Its lower-case public fields are filled from consumables.json. The
        /// JsonIgnore members are runtime state that AddItem fills in while the item registers.
        /// </summary>
        public class Def
        {
            public string prefab, @base, name, description;
            /// <summary>
            /// An entry that gives no kind is a battle elixir. It falls into the Battle slot and
            /// gets the "Battle Elixir" label.
            /// </summary>
            public string kind = "battle";   // feast | partyfeast | battle | guardian | flask | resist | potion | drink | scholar | bomb | bandage | salve | gadget
            public string element;           // for resist: Fire | Frost | Poison | Spirit | Lightning
            public int tier;
            /// <summary>
            /// duration is in seconds. The three food values only reach the item when IsFood holds;
            /// for every other kind AddItem writes zero.
            /// </summary>
            public float duration, food, foodStamina, foodRegen;
            public float resist;             // wards: percent less damage taken of that element, while the buff lasts
            public float heal;               // bandages: fraction of max health restored over the channel
            public float resource;           // potions: fraction of Mana / Rage / Energy restored
            public float over;               // potions: restore over this many seconds instead of instantly
            public float stamina;            // drinks: fraction of Stamina restored over the drink
            public float xp;                 // scholar's meals: fraction more experience from everything
            public float power;              // bombs: base damage at level 1
            public float radius;             // bombs: damage radius in metres
            public string gadget;            // gadgets: cart | lure | scope
            /// <summary>
            /// Read back by GadgetStrength while the gadget's slot is active.
            /// </summary>
            public float strength;           // gadget strength, 0-100
            public float channel;            // bandages and salves: seconds to sit still for
            public bool cures;               // salves: cure poison and burning
            public bool epic;                // flasks: counts as a battle and a guardian elixir at once
            public string spec;              // the specialization needed to craft it
            public string bind;              // "pickup": binds to its maker
            public string profession = "Alchemy";
            public string station = "piece_cauldron";
            /// <summary>
            /// amount and stationLevel are raised to at least 1 when the recipe is built and when
            /// TryCraft makes the item, so a 0 in the file acts as 1.
            /// </summary>
            public int skill = 1, stationLevel = 1, amount = 1;
            /// <summary>
            /// Keys are StatType names, matched case-insensitively, or "Primary" for the user's
            /// class main stat. StatText and AddBuffStats both skip any key that does not parse.
            /// </summary>
            public Dictionary<string, float> stats = new Dictionary<string, float>();
            /// <summary>
            /// Each entry is "Name" or "Name:count". Name may be a "a|b" list of alternatives,
            /// which Resolve picks from.
            /// </summary>
            public List<string> recipe = new List<string>();

            /// <summary>
            /// AddItem sets this true only after the item and any recipe are in place. CraftProblem
            /// refuses to craft anything that is not registered.
            /// </summary>
            [JsonIgnore] public bool Registered;
            /// <summary>
            /// Collects each base or ingredient name that did not resolve. When it holds anything,
            /// no recipe is added, and CraftProblem reports the list.
            /// </summary>
            [JsonIgnore] public readonly List<string> Missing = new List<string>();
            /// <summary>
            /// The resolved ingredient names and counts. CraftProblem checks the player's inventory
            /// against them, and TryCraft removes and refunds from them.
            /// </summary>
            [JsonIgnore] public readonly List<KeyValuePair<string, int>> Requirements = new List<KeyValuePair<string, int>>();
            /// <summary>
            /// The start effects of the base item's consume status effect. They are copied before
            /// AddItem nulls that effect, and PlayDrink replays them on use.
            /// </summary>
            [JsonIgnore] public EffectList DrinkFx;
            [JsonIgnore] public string Prefab { get { return prefab; } }
            [JsonIgnore] public string Name { get { return name; } }
            [JsonIgnore] public string ProfessionName { get { return string.IsNullOrEmpty(profession) ? "Alchemy" : profession; } }
            /// <summary>
            /// Only a plain feast with positive food counts as food. A party feast never enters the
            /// food bar.
            /// </summary>
            [JsonIgnore] public bool IsFood { get { return kind == "feast" && food > 0f; } }
            /// The status slot it occupies.
            [JsonIgnore] public string BuffId { get { return Slot; } }
            /// <summary>
            /// Maps kind to the slot key. For example, kind "resist" with element "Frost" gives
            /// "resist_frost", and a null element gives "resist_fire". A gadget gives "gadget_"
            /// plus its gadget name. Battle, bomb, bandage, salve and any unknown kind all fall to
            /// Battle.
            /// </summary>
            [JsonIgnore] public string Slot
            {
                get
                {
                    if (kind == "feast" || kind == "partyfeast") return WellFed;
                    if (kind == Guardian) return Guardian;
                    if (kind == Flask) return Flask;
                    if (kind == "resist") return ResistPrefix + (element ?? "fire").ToLowerInvariant();
                    if (kind == Potion) return Potion;
                    if (kind == Drink) return Drink;
                    if (kind == Scholar) return Scholar;
                    if (kind == "gadget") return GadgetPrefix + gadget;
                    return Battle;
                }
            }
        }

        /// <summary>
        /// A boss-drop material. sources are matched against a fight id by BossReagents and named
        /// in the tooltip by SourceName.
        /// </summary>
        public class ReagentDef
        {
            public string prefab, @base, name, description;
            public List<string> sources = new List<string>();   // boss ids
            /// <summary>
            /// Each array is an inclusive min and max count. { 0, 1 } yields 0 or 1 per clear, and
            /// a one-element array yields exactly that number.
            /// </summary>
            public int[] perBoss = new int[] { 0, 1 };          // each boss's chest, each clear
            public int[] lastBoss = new int[] { 1, 2 };         // the last boss, each clear
        }

        /// <summary>
        /// Load replaces this list wholesale. Find searches it before the vanilla meads.
        /// </summary>
        public static List<Def> All = new List<Def>();
        public static List<ReagentDef> Reagents = new List<ReagentDef>();
        /// <summary>
        /// These are defaults until Load overwrites them from the file. Describe reads them when it
        /// writes tooltips, so the text shows whatever value was loaded at registration.
        /// </summary>
        public static float PotionCooldownSeconds = 120f;
        public static float BombCooldownSeconds = 45f;
        public static float PartyFeastRange = 30f;

        /// <summary>
        /// The shape of the JSON root. A field the file leaves out keeps the initial value shown
        /// here.
        /// </summary>
        private class FileDef
        {
            public float potionCooldown = 120f;
            public float partyFeastRange = 30f;
            public float bombCooldown = 45f;
            public float bandageCooldown = 60f;
            public List<Def> items = new List<Def>();
            public List<ReagentDef> reagents = new List<ReagentDef>();   // boss drops a recipe calls for
        }

        /// <summary>
        /// Maps a slot id to the Def last applied to it. An entry can outlive its Buffs timer until
        /// Tick prunes it, which is why every reader also checks Buffs.IsActive.
        /// </summary>
        private static readonly Dictionary<string, Def> Active = new Dictionary<string, Def>();

        private static readonly string[] Primaries = new string[] { "Strength", "Agility", "Intellect" };

        /// The slots that can be up at once, for saving.
        public static readonly string[] Elements = new string[] { "Fire", "Frost", "Poison", "Spirit", "Lightning" };
        /// <summary>
        /// Nine fixed ids plus one "resist_" id per element, fourteen in all. Drink, ManaRegen and
        /// the cooldown timers are left out.
        /// </summary>
        public static readonly string[] KeptSlots = new string[] { WellFed, Battle, Guardian, Flask, Potion, Scholar, GadgetPrefix + "cart", GadgetPrefix + "lure", GadgetPrefix + "scope" }
            .Concat(Elements.Select(delegate(string e) { return ResistPrefix + e.ToLowerInvariant(); })).ToArray();
        public static bool IsSlot(string id) { return id == Elixir || KeptSlots.Contains(id); }
        /// <summary>
        /// Holds the override path, "built in", or stays empty until Load runs.
        /// </summary>
        public static string LoadedFrom = "";

        /// Vanilla mana meads. They gain this mod's resource restore and the shared potion cooldown.
        public static readonly List<Def> VanillaMeads = new List<Def>
        {
            new Def { prefab = "MeadEitrMinor", name = "Minor mana mead", kind = Potion, resource = 0.4f, over = 10f, tier = 4 },
            new Def { prefab = "MeadEitrLingering", name = "Lingering mana mead", kind = Potion, resource = 0.6f, over = 60f, tier = 5 },
        };

        /// The catalogue entry for a prefab, built or vanilla.
        public static Def Find(string prefab)
        {
            if (prefab == null) return null;
            // The catalogue is searched first, so a catalogue entry with a mead's prefab name
            // takes precedence over the built-in mead definition.
            Def d = All.FirstOrDefault(delegate(Def x) { return x.prefab == prefab; });
            return d != null ? d : VanillaMeads.FirstOrDefault(delegate(Def x) { return x.prefab == prefab; });
        }

        /// The meads have to be revised whenever the game builds its item list.
        [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix]
        private static void ObjectDB_Awake() { ReviseVanillaMeads(); }

        /// Character creation copies the database without waking it.
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix]
        private static void ObjectDB_CopyOtherDB() { ReviseVanillaMeads(); }

        /// Rename the vanilla meads and strip their status effect; the mod restores the resource instead.
        private static EffectList MeadFx;
        /// <summary>
        /// Runs on each ObjectDB Awake or CopyOtherDB. On a later run the consume effect is already
        /// null, so the DrinkFx assignment is skipped and DrinkFx and MeadFx keep what an earlier
        /// run stored.
        /// </summary>
        private static void ReviseVanillaMeads()
        {
            // Nothing to revise before the database exists.
            if (ObjectDB.instance == null) return;
            foreach (Def z in VanillaMeads)
            {
                GameObject go = ObjectDB.instance.GetItemPrefab(z.prefab);
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                // A mead missing from the database is skipped without a log line.
                if (drop == null) continue;
                ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
                if (s.m_consumeStatusEffect != null)
                {
                    // MeadFx also becomes the fallback DrinkFx for catalogue items whose base has
                    // no consume effect, but only if this has run before AddItems reaches them;
                    // until then it is null.
                    z.DrinkFx = MeadFx = s.m_consumeStatusEffect.m_startEffects;
                    s.m_consumeStatusEffect = null;
                }
                s.m_name = z.name;
                s.m_description = Describe(z);
                // With the eitr food value zeroed, the vanilla mead restores nothing itself. The
                // mod's resource restore in Use is the only effect.
                s.m_foodEitr = 0f;
            }
        }

        /// The prefab a slot's buff was made from, or null.
        public static string ActivePrefab(string slot)
        {
            Def d;
            // A slot whose timer has run out reports null even while Active still holds its Def.
            return Active.TryGetValue(slot, out d) && Buffs.IsActive(slot) ? d.prefab : null;
        }
        /// Re-apply a saved buff to its slot without consuming or toasting; false when it no longer exists.
        public static bool Restore(Player p, string prefab, float seconds)
        {
            // Durations under one second are not worth restoring and report false, the same as an
            // unknown prefab.
            Def d = Find(prefab);
            if (d == null || seconds < 1f) return false;
            // The explicit seconds bypass the food-duration factors in Apply, so a saved buff
            // returns with exactly the time it had. quiet suppresses the "replaces" message.
            Apply(p, d, seconds, true);
            return true;
        }

        /// Read consumables.json (an override beside the dll, or the built-in copy) and add the items.
        public static void Register(string dir)
        {
            // Loading happens now, so All and Reagents are filled before AddItems runs.
            Load(dir);
            // AddItem clones vanilla prefabs, which only exist once vanilla data is there
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        public static void Load(string dir)
        {
            // A null dir makes the path a bare "consumables.json", relative to the working
            // directory.
            string path = System.IO.Path.Combine(dir ?? "", "consumables.json");
            try
            {
                string json = null;
                // When DataFiles chooses the file on disk it is read directly; otherwise the copy
                // embedded in the assembly is used.
                if (DataFiles.UseOverride(path))
                {
                    json = File.ReadAllText(path);
                    LoadedFrom = path;
                }
                else
                {
                    using (Stream s = typeof(Consumables).Assembly.GetManifestResourceStream("ValheimMMO.consumables.json"))
                    {
                        // A missing resource leaves json null, and the warning below then ends the
                        // load.
                        if (s != null) using (StreamReader r = new StreamReader(s)) json = r.ReadToEnd();
                    }
                    LoadedFrom = "built in";
                }
                if (json == null) { Plugin.Log.LogWarning("Consumables: no consumables.json"); return; }
                // With Replace, a list or array in the JSON takes the place of the field's initial
                // value instead of being added onto it; perBoss and lastBoss are examples.
                FileDef file = JsonConvert.DeserializeObject<FileDef>(json, new JsonSerializerSettings
                    { ObjectCreationHandling = ObjectCreationHandling.Replace });
                // A JSON "null" document deserializes to null and leaves the previous catalogue
                // untouched.
                if (file == null) return;
                // Entries without a prefab are dropped, because every lookup and clone keys on it.
                All = file.items.Where(delegate(Def d) { return !string.IsNullOrEmpty(d.prefab); }).ToList();
                Reagents = file.reagents.Where(delegate(ReagentDef r) { return !string.IsNullOrEmpty(r.prefab); }).ToList();
                // Potion and bomb cooldowns may be zero, and StartCooldown then starts no timer.
                // The bandage cooldown and party-feast range are held to at least 5.
                PotionCooldownSeconds = Mathf.Max(0f, file.potionCooldown);
                BombCooldownSeconds = Mathf.Max(0f, file.bombCooldown);
                FirstAid.BandageCooldownSeconds = Mathf.Max(5f, file.bandageCooldown);
                PartyFeastRange = Mathf.Max(5f, file.partyFeastRange);
                Plugin.Log.LogInfo(string.Format("Consumables: {0} consumables and {1} reagents ({2})",
                    All.Count, Reagents.Count, LoadedFrom));
            }
            catch (Exception e) { Plugin.Log.LogError("Consumables: could not read consumables.json: " + e.Message); }
        }

        /// The first of a "name1|name2" list that exists as a clone base, as it is used in the file.
        private static string Resolve(string names)
        {
            // Tries each "|" alternative in order. For example, "Missing|Honey" gives "Honey" if
            // the prefab cache has it. A name starting with "MMO_" is returned without any lookup.
            // An empty or null list gives null.
            foreach (string part in (names ?? "").Split('|'))
            {
                string n = part.Trim();
                if (n.Length == 0) continue;
                if (n.StartsWith("MMO_") || PrefabManager.Cache.GetPrefab<GameObject>(n) != null) return n;
            }
            return null;
        }

        private static void AddItems()
        {
            // Unsubscribing first makes the items register once, even if the event fires again
            // later.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            // Reagents go in before the items. A recipe that names a reagent by its MMO_ name
            // resolves either way, because Resolve does not look such names up.
            foreach (ReagentDef r in Reagents) AddReagent(r);
            foreach (Def d in All)
            {
                // A failure in one entry is logged, and the remaining entries still register.
                try { AddItem(d); }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Consumables: " + d.prefab + ": " + e.Message);
                }
            }
        }

        /// A boss drop: never crafted, never eaten, sold by nobody. Where it comes from
        /// is written into the tooltip, because nowhere else tells the player.
        private static void AddReagent(ReagentDef r)
        {
            // An unresolved base logs a warning and skips the reagent. No Missing list exists here
            // to record it.
            string bname = Resolve(r.@base);
            if (bname == null) { Plugin.Log.LogWarning("Consumables: no base for reagent " + r.prefab + " (" + r.@base + ")"); return; }
            CustomItem item = new CustomItem(r.prefab, bname);
            // If the clone produced no ItemDrop, the reagent is skipped silently.
            if (item.ItemDrop == null) return;
            ItemDrop.ItemData.SharedData s = item.ItemDrop.m_itemData.m_shared;
            s.m_name = r.name;
            // The tooltip lists every source by its display name. Two sources, for example, give
            // "Drops from: A, B" in the coloured tag.
            s.m_description = r.description + "\n<color=#c8a2ff>Drops from: "
                + string.Join(", ", r.sources.Select(new Func<string, string>(SourceName)).ToArray()) + "</color>";
            s.m_itemType = ItemDrop.ItemData.ItemType.Material;
            // These lines strip the clone down to an inert material: no consume effect, no food, a
            // stack of 20, a weight of 0.2 and no trade value.
            s.m_consumeStatusEffect = null;
            s.m_food = s.m_foodStamina = s.m_foodEitr = s.m_foodRegen = 0f;
            s.m_maxStackSize = 20;
            s.m_weight = 0.2f;
            s.m_value = 0;
            ItemManager.Instance.AddItem(item);
        }

        /// The fight's own name, whether it is a boss dungeon or a raid.
        private static string SourceName(string id)
        {
            // Dungeon ids are checked before raid ids. An id that neither knows is shown raw.
            ValheimMMO.Dungeons.DungeonDef d = ValheimMMO.Dungeons.DungeonData.Get(id);
            if (d != null) return d.name;
            ValheimMMO.Raids.RaidDef r = ValheimMMO.Raids.RaidDefs.Get(id);
            return r != null ? r.name : id;
        }

        /// A catalogue entry becomes an item and a recipe. The base's own status effect is dropped;
        /// only real food keeps its food values.
        private static void AddItem(Def d)
        {
            // If the base cannot be resolved, the entry stays unregistered and its Missing list
            // explains why, so CraftProblem can show the reason later.
            string bname = Resolve(d.@base);
            if (bname == null)
            {
                d.Missing.Add("base " + d.@base);
                Plugin.Log.LogWarning("Consumables: no base for " + d.prefab + " (" + d.@base + ")");
                return;
            }
            CustomItem item = new CustomItem(d.prefab, bname);
            if (item.ItemDrop == null) { d.Missing.Add("clone"); return; }
            ItemDrop.ItemData.SharedData s = item.ItemDrop.m_itemData.m_shared;
            d.DrinkFx = s.m_consumeStatusEffect != null ? s.m_consumeStatusEffect.m_startEffects : MeadFx;
            // A headless server loads no icon sprite, so the clone keeps the base's icons.
            Sprite icon = Headless.Is ? null : Loot.ItemModels.Icon("consumables", d.prefab);
            if (icon != null) s.m_icons = new Sprite[] { icon };
            Loot.ItemModels.Dress(item.ItemPrefab, "consumables", d.prefab);
            s.m_name = d.name;
            s.m_description = Describe(d);
            s.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            s.m_consumeStatusEffect = null;
            s.m_maxStackSize = 10;
            // Only real feasts get food values, with the burn time set to the buff duration. Tick
            // later reads that food-bar entry to bring Well Fed back.
            s.m_food = d.IsFood ? d.food : 0f;
            s.m_foodStamina = d.IsFood ? d.foodStamina : 0f;
            s.m_foodEitr = 0f;
            s.m_foodRegen = d.IsFood ? d.foodRegen : 0f;
            s.m_foodBurnTime = d.IsFood ? d.duration : 0f;

            // The item is added before any recipe work, so it exists even when the recipe later
            // fails to resolve.
            ItemManager.Instance.AddItem(item);

            // No recipe: vendor only, sold by quartermasters.
            if (d.recipe.Count == 0) { d.Registered = true; return; }

            List<RequirementConfig> reqs = new List<RequirementConfig>();
            foreach (string need in d.recipe)
            {
                // LastIndexOf takes the final colon. "Honey:3" gives Honey x3, and "Honey" gives
                // x1. "Honey:x" gives Honey x1 because the parse fails. ":3" has its colon at
                // index 0, so the whole string is the name. A count of zero or below becomes 1.
                int colon = need.LastIndexOf(':');
                string nm = colon > 0 ? need.Substring(0, colon) : need;
                int n = 1, parsed;
                if (colon > 0 && int.TryParse(need.Substring(colon + 1), out parsed)) n = Mathf.Max(1, parsed);
                string iname = Resolve(nm);
                if (iname == null) d.Missing.Add(nm);
                else
                {
                    reqs.Add(new RequirementConfig { Item = iname, Amount = n });
                    d.Requirements.Add(new KeyValuePair<string, int>(iname, n));
                }
            }
            // A single unresolved ingredient means no recipe is added at all. The item stays
            // unregistered and cannot be crafted through TryCraft.
            if (d.Missing.Count > 0)
            {
                Plugin.Log.LogWarning("Consumables: " + d.prefab + " has no recipe, missing " + string.Join(", ", d.Missing.ToArray()));
                return;
            }
            ItemManager.Instance.AddRecipe(new CustomRecipe(new RecipeConfig
            {
                Name = "Recipe_" + d.prefab,
                Item = d.prefab,
                Amount = Mathf.Max(1, d.amount),
                CraftingStation = d.station,
                MinStationLevel = Mathf.Max(1, d.stationLevel),
                Requirements = reqs.ToArray()
            }));
            // These gates tie the recipe to the profession, the skill level and the
            // specialization.
            Crafting.Gate(d.prefab, d.ProfessionName, d.skill);
            Crafting.GateSpec(d.prefab, d.spec);   // the item won't craft without its specialization
            d.Registered = true;
        }

        // --- tooltips ---

        private static string StatText(Def d, StatType? primary)
        {
            // Builds the stat sentence. For example, {"Primary": 10} with no primary gives "+10
            // Strength, Agility or Intellect (your class's main stat)". Kind-specific clauses
            // follow the stats, and everything is joined by ", ".
            var parts = new List<string>();
            foreach (KeyValuePair<string, float> kv in d.stats)
            {
                if (kv.Key == "Primary")
                    parts.Add(primary.HasValue
                        ? string.Format("+{0:0} {1}", kv.Value, StatSheet.Label(primary.Value))
                        : string.Format("+{0:0} Strength, Agility or Intellect (your class's main stat)", kv.Value));
                else
                {
                    StatType t;
                    if (Enum.TryParse(kv.Key, true, out t))
                        parts.Add(string.Format("+{0:0}{1} {2}", kv.Value, StatSheet.IsPercent(t) ? "%" : "", StatSheet.Label(t)));
                }
            }
            // Each kind adds its own clause after the stat bonuses. Resist, scholar and bomb
            // values are shown in the units the file uses.
            if (d.kind == "resist") parts.Add(string.Format("{0:0}% less {1} damage taken", d.resist, (d.element ?? "").ToLowerInvariant()));
            if (d.kind == Scholar) parts.Add(string.Format("+{0:0}% experience from everything", d.xp * 100f));
            if (d.kind == "bomb") parts.Add(string.Format("{0:0} {1} damage at level 1, growing with your level, to every enemy within {2:0} m",
                d.power, (d.element ?? "fire").ToLowerInvariant(), d.radius));
            if (d.kind == "gadget") parts.Add(Engineering.GadgetText(d));
            if (d.kind == "bandage") parts.Add(string.Format("heals {0:0}% of your health over {1:0} s", d.heal * 100f, d.channel));
            if (d.kind == "salve") parts.Add("cures poison and burning" + (d.heal > 0f ? string.Format(" and heals {0:0}% of your health", d.heal * 100f) : ""));
            // A heal on any other kind, a potion for example, gets the plain instant wording.
            if (d.heal > 0f && d.kind != "bandage" && d.kind != "salve") parts.Add(string.Format("heals {0:0}% of your health", d.heal * 100f));
            // A drink describes its restore over duration. A timed potion uses over instead. An
            // instant restore names all three resources, because ClassResource.Gain fills
            // whichever one the class has.
            if (d.kind == Drink) parts.Add(string.Format("restores {0:0}% of your Mana over {1:0} s while you sit and drink", d.resource * 100f, d.duration)
                + (d.stamina > 0f ? string.Format(" and {0:0}% of your Stamina", d.stamina * 100f) : ""));
            else if (d.resource > 0f && d.over > 0f) parts.Add(string.Format("restores {0:0}% of your Mana over {1:0} s", d.resource * 100f, d.over));
            else if (d.resource > 0f) parts.Add(string.Format("restores {0:0}% of your Mana, Rage or Energy", d.resource * 100f));
            return string.Join(", ", parts.ToArray());
        }

        private static string Minutes(float seconds)
        {
            // Whole hours show as hours, and anything from a minute up shows as rounded minutes.
            // For example, 7200 gives "2 h", 5400 gives "90 min", 90 gives "2 min" and 45 gives
            // "45 s".
            return seconds >= 3600f && seconds % 3600f == 0 ? string.Format("{0:0} h", seconds / 3600f)
                 : seconds >= 60f ? string.Format("{0:0} min", seconds / 60f)
                 : string.Format("{0:0} s", seconds);
        }

        /// What the tooltip first line says, so a flask does not read as a generic battle elixir.
        public static string KindLabel(Def d)
        {
            // The default case matches Slot's fallback, so any unknown kind reads as a battle
            // elixir.
            switch (d.kind)
            {
                case "feast": return "Feast (Well Fed)";
                case "partyfeast": return "Party feast (Well Fed)";
                case Guardian: return "Guardian Elixir";
                case Flask: return d.epic ? "<color=#c070ff>Epic Flask</color>" : "Flask";
                case "resist": return "Ward";
                case Potion: return "Potion";
                case Drink: return "Drink";
                case Scholar: return "Scholar's Meal";
                case "bomb": return "Bomb";
                case "gadget": return "Gadget";
                case "bandage": return "Bandage";
                case "salve": return "Salve";
                default: return "Battle Elixir";
            }
        }

        public static string Describe(Def d)
        {
            // The item description is shared by everyone, so it uses the generic Primary wording
            // instead of one player's stat.
            string stats = StatText(d, null);
            // A drink's seconds already appear in its stat clause, so it gets no "for" phrase.
            string dur = d.duration > 0 && d.kind != Drink ? " for " + Minutes(d.duration) : "";
            // One rule sentence per kind. A potion, and any kind not listed here, falls to the
            // last line with the shared potion cooldown.
            string rule =
                  d.kind == "feast"    ? "One Well Fed at a time."
                : d.kind == "partyfeast" ? string.Format("Set it out: you and every party or raid member within {0:0} m are Well Fed. Not food.", PartyFeastRange)
                : d.kind == Flask      ? "Counts as a battle and a guardian elixir. Survives death."
                : d.kind == Battle     ? "One battle elixir at a time; a flask replaces it."
                : d.kind == Guardian   ? "One guardian elixir at a time; a flask replaces it."
                : d.kind == "resist"   ? "One ward per element."
                : d.kind == Drink      ? "Out of combat only: you sit down and drink. Standing, moving, attacking, casting or being hit stops it (what you drank stays). Mana users only."
                : d.kind == Scholar    ? "No combat effect. One scholar's meal at a time; it never replaces a feast."
                : d.kind == "bomb"     ? string.Format("Thrown where you aim. Bombs share a {0:0} s cooldown. Damage grows with your level and ignores your gear.", BombCooldownSeconds)
                : d.kind == "gadget" ? "One of each gadget at a time."
                : d.kind == "bandage"  ? string.Format("Stand still while it works: a hit, a move or an attack interrupts it. A bandage leaves you Recently bandaged for {0:0} s, which blocks the next one.", FirstAid.BandageCooldownSeconds)
                : d.kind == "salve"    ? "Instant. Does not count as a bandage."
                : string.Format("Potions share a {0:0} s cooldown.", PotionCooldownSeconds);
            string desc = string.IsNullOrEmpty(d.description) ? "" : d.description + "\n";
            string req = d.recipe.Count > 0
                ? string.Format("Requires {0} {1} to make.", Crafting.Label(d.ProfessionName), d.skill)
                : "Sold by camp quartermasters.";
            // A specialization requirement replaces the profession sentence and adds the binding
            // note.
            if (!string.IsNullOrEmpty(d.spec))
                req = string.Format("Requires the {0} specialization ({1} {2}). Binds to its maker.",
                    ProfessionData.SpecById(d.spec)?.Name ?? d.spec, Crafting.Label(d.ProfessionName), d.skill);
            if (d.kind == Potion && d.over > 0) rule += " Mana users only; works in combat.";
            if (d.kind == "bomb" || d.kind == "bandage" || d.kind == "salve")
                dur = "";   // bombs and bandages are not timed
            if (d.kind == "bandage" || d.kind == "salve")
                rule += " Use it like food: right-click it in your bags, or put it on your action bar.";
            // The result reads as: description, then a new line, then "Label: stats for N min.
            // rule", then a grey line with the crafting requirement.
            return desc + KindLabel(d) + ": " + stats + dur + ". " + rule + "\n<color=#9d9d9d>" + req + "</color>";
        }

        /// The tooltip next to the buff icon, using your own primary stat.
        private static string Tooltip(Def d, Player p)
        {
            // Unlike Describe, the buff icon's tooltip names the player's own primary stat.
            string stats = StatText(d, PrimaryStat(p));
            return d.kind == Flask ? stats + ". Survives death" : stats;
        }

        /// Strength, agility or intellect, whichever your class multiplies.
        public static StatType PrimaryStat(Player p)
        {
            // A null player is looked up with an empty class id. Any class whose role is None
            // falls back to Strength.
            Loot.ItemRole role = Loot.ItemRoles.RoleOfClass(p != null ? ProgressionData.Get(p).ClassId : "");
            return role == Loot.ItemRole.None ? StatType.Strength
                : Loot.ItemRoles.MainStat(role, Loot.StatFocus.Damage);
        }

        // --- what a buff is + scholar's meals ---

        /// Whether a prefab is one of ours, and the profession that makes it.
        public static bool IsOurs(string prefab, out string profession)
        {
            Def d = Find(prefab);
            // An unknown prefab still reports "Cooking" as its profession, but the method returns
            // false.
            profession = d != null ? d.ProfessionName : "Cooking";
            return d != null;
        }

        /// Extra experience from the scholar's meal active right now, as a fraction; 0 when none.
        public static float XpBonus()
        {
            Def d;
            // A negative xp in the file is treated as no bonus.
            return Active.TryGetValue(Scholar, out d) && Buffs.IsActive(Scholar) ? Mathf.Max(0f, d.xp) : 0f;
        }

        /// The active strength of a gadget slot, 0-100.
        public static float GadgetStrength(string gadget)
        {
            Def d;
            string id = GadgetPrefix + gadget;
            return Active.TryGetValue(id, out d) && Buffs.IsActive(id) ? d.strength : 0f;
        }
        public static void AddBuffStats(StatSheet total)
        {
            // The stats come from every live slot, each scaled by its tier. A "Primary" entry goes
            // to the local player's main stat, not to a fixed one.
            if (Active.Count == 0) return;
            StatType primary = PrimaryStat(Player.m_localPlayer);
            foreach (KeyValuePair<string, Def> kv in Active)
            {
                if (!Buffs.IsActive(kv.Key)) continue;
                // The scale comes from LevelSync for the Def's tier, so the same elixir can give
                // different totals at different levels.
                float scale = Progression.LevelSync.BuffScale(kv.Value.tier);
                foreach (KeyValuePair<string, float> s in kv.Value.stats)
                {
                    if (s.Key == "Primary") total[primary] += s.Value * scale;
                    else
                    {
                        StatType t;
                        if (Enum.TryParse(s.Key, true, out t)) total[t] += s.Value * scale;
                    }
                }
            }
        }

        // --- wards ---

        /// The damage reduction, in percent, a Fire / Frost / Poison / Spirit / Lightning ward grants.
        public static float ResistPct(string element)
        {
            // The clamp keeps a ward from removing more than 90% of its element's damage. A 25
            // ward, for example, leaves 75% of the hit.
            string id = ResistPrefix + (element ?? "").ToLowerInvariant();
            Def d;
            return Active.TryGetValue(id, out d) && Buffs.IsActive(id) ? Mathf.Clamp(d.resist, 0f, 90f) : 0f;
        }

        // --- feasts and food ---

        /// The active buffs with their remaining time: id -> definition and seconds left.
        public static Dictionary<string, KeyValuePair<Def, float>> ActiveSlots()
        {
            // Entries whose timer has run out but that Tick has not yet pruned are left out. Each
            // value pairs the Def with the seconds that remain.
            return Active.Where(delegate(KeyValuePair<string, Def> kv) { return Buffs.IsActive(kv.Key); })
                .ToDictionary(delegate(KeyValuePair<string, Def> kv) { return kv.Key; },
                    delegate(KeyValuePair<string, Def> kv)
                    { return new KeyValuePair<Def, float>(kv.Value, Buffs.Remaining(kv.Key)); });
        }

        /// <summary>
        /// The status-effect name for a slot's icon. Its stable hash is the key used to find and
        /// remove the icon.
        /// </summary>
        private static string IconName(string slot) { return "ValheimMMO_" + slot; }
        private static bool SlotActive(string slot) { return Active.ContainsKey(slot) && Buffs.IsActive(slot); }

        /// <summary>
        /// This zeroes the Buffs timer and removes the Active entry, so the slot stops counting in
        /// both places. It then refreshes the cached stats.
        /// </summary>
        public static void Expire(Player p, string slot)
        {
            Buffs.Add(slot, 0f);
            Active.Remove(slot);
            // A null player skips removing the icon, but the slot is still cleared.
            if (p != null) p.GetSEMan().RemoveStatusEffect(IconName(slot).GetStableHashCode(), true);
            StatCalculator.Invalidate();
        }

        /// <summary>
        /// Without explicit seconds, the duration is the Def's scaled by the saga and pet factors.
        /// For example, 1800 s times 1.2 times 1 gives 2160 s.
        /// </summary>
        public static void Apply(Player p, Def d, float? seconds = null, bool quiet = false)
        {
            float duration = seconds ?? d.duration * Progression.Saga.FoodDurationFactor(p) * Pets.PetBonus.FoodFactor(p);
            // A Def with no duration, such as a potion without timed stats, applies nothing.
            if (p == null || duration <= 0) return;
            string slot = d.Slot;
            var replaced = new List<string>();

            // A flask takes the place of both elixir kinds. Every live battle, guardian or
            // "elixir" slot is expired and named in the message.
            if (d.kind == Flask)
            {
                foreach (string other in new string[] { Battle, Guardian, "elixir" }) if (SlotActive(other))
                { replaced.Add(Active[other].name); Expire(p, other); }
            }
            else if ((d.kind == Battle || d.kind == Guardian))
            {
                // A battle or guardian elixir pushes out a live flask. A live "elixir" slot is
                // expired without being named.
                if (SlotActive(Flask)) { replaced.Add(Active[Flask].name); Expire(p, Flask); }
                if (SlotActive(Elixir)) Expire(p, Elixir);
            }
            // Re-applying the same Def only resets its timer without a message. A different Def in
            // the slot is reported as replaced.
            if (SlotActive(slot) && !ReferenceEquals(Active[slot], d)) replaced.Add(Active[slot].name);

            // The timer is set to the new duration, not added to what was left.
            Active[slot] = d;
            Buffs.Add(slot, duration);
            ShowIcon(p, slot, d, duration);
            StatCalculator.Invalidate();
            if (!quiet && replaced.Count > 0)
                p.Message(MessageHud.MessageType.TopLeft, d.name + " replaces " + string.Join(", ", replaced.Distinct().ToArray()));
        }

        private static void ShowIcon(Player p, string slot, Def d, float duration)
        {
            // The old icon is removed first, so the new one starts with the new duration.
            p.GetSEMan().RemoveStatusEffect(IconName(slot).GetStableHashCode(), true);
            AbilityFx.ShowBuffPublic(p, slot, d.name, Tooltip(d, p), d.prefab, duration);
        }

        /// The drink's own effect, taken from the item it was cloned from.
        private static void PlayDrink(Player p, Def d)
        {
            // Entries with no stored effect play nothing.
            if (d.DrinkFx == null) return;
            // The effect is tracked for three seconds. A failure while creating it is swallowed,
            // so the item's effect still goes ahead.
            try { FxLifetime.Track(d.DrinkFx.Create(p.transform.position, p.transform.rotation, p.transform), 3f); }
            catch (Exception) { }
        }

        /// Run immediately when used; every cooldown starts once, not once per effect.
        private static void Use(Player p, Def d)
        {
            // Each kind gets a single branch. Cooldowns start exactly once here, whatever the item
            // did.
            Playtest.GuidedPlaytest.OnConsumable(d.kind, d.prefab);
            PlayDrink(p, d);
            if (d.kind == Potion)
            {
                // A potion applies each part it has in turn: an instant heal, a restore over time
                // or at once, and timed stats.
                if (d.heal > 0) p.Heal(p.GetMaxHealth() * d.heal, true);
                if (d.resource > 0 && d.over > 0) StartManaRegen(p, d);
                else if (d.resource > 0) ClassResource.Gain(ClassResource.Max * d.resource);
                // Timed stats need both a duration and at least one stat. Apply would do nothing
                // without the duration anyway.
                if (d.duration > 0 && d.stats.Count > 0) Apply(p, d);
                // The shared cooldown starts even for a potion that did nothing.
                StartCooldown(p, PotionCooldown, "Potion cooldown", "No potion until this runs out", d.prefab, PotionCooldownSeconds);
            }
            else if (d.kind == Drink)
            {
                // Drinks take no cooldown. They are gated only by DrinkBlock and the checks in
                // TickDrink.
                StartDrinking(p, d);
            }
            else if (d.kind == "bomb")
            {
                Engineering.Throw(p, d);
                StartCooldown(p, BombCooldown, "Bomb cooldown", "No bomb until this runs out", d.prefab, BombCooldownSeconds);
            }
            else if (d.kind == "bandage")
            {
                // Bandages and salves are handed to FirstAid, which also owns the bandage
                // cooldown.
                FirstAid.UseBandage(p, d);
            }
            else if (d.kind == "salve")
            {
                FirstAid.UseSalve(p, d);
            }
            else if (d.kind == "partyfeast")
            {
                // The one who sets out the feast is fed first. The RPC then feeds nearby party
                // members.
                Apply(p, d);
                // This counts the peers the RPC was sent to. Whether each peer accepted it is not
                // known here.
                LastFeastShared = ShareFeast(p, d);
                p.Message(MessageHud.MessageType.Center,
                    LastFeastShared > 0
                        ? string.Format("You set out a {0}: {1} party member{2} nearby are Well Fed", d.name, LastFeastShared, LastFeastShared == 1 ? "" : "s")
                        : "You set out a " + d.name);
            }
            else Apply(p, d);
        }

        /// Put a timer icon in the buff bar for a cooldown.
        public static void StartCooldown(Player p, string id, string label, string tip, string iconItem, float seconds)
        {
            // A zero or negative length starts no timer and shows no icon.
            if (seconds <= 0f) return;
            Buffs.Add(id, seconds);
            p.GetSEMan().RemoveStatusEffect(IconName(id).GetStableHashCode(), true);
            AbilityFx.ShowBuffPublic(p, id, label, tip, iconItem, seconds);
        }

        /// Set out a party feast: every party and raid member near the one who set it out
        /// becomes Well Fed. Nothing is consumed by them.
        private static int ShareFeast(Player p, Def d)
        {
            // With no RPC system, or outside a party, nobody is fed and the count is 0.
            if (ZRoutedRpc.instance == null || !Party.PartyManager.InParty) return 0;
            List<long> who = Party.PartyManager.MembersNear(p.transform.position, PartyFeastRange);
            foreach (long peer in who)
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, PartyFeastRpc, d.prefab, p.GetPlayerName());
            // Each receiver runs RPC_PartyFeast, which does its own checks.
            return who.Count;
        }

        public const string PartyFeastRpc = "ValheimMMO_PartyFeast";

        /// How many the last feast was shared to.
        public static int LastFeastShared;

        /// <summary>
        /// Runs on the receiving client for the local player only.
        /// </summary>
        private static void RPC_PartyFeast(long sender, string prefab, string from)
        {
            Player p = Player.m_localPlayer;
            Def d = Find(prefab);
            // Only a known party-feast Def is accepted, so this RPC cannot apply any other kind of
            // buff.
            if (p == null || p.IsDead() || d == null || d.kind != "partyfeast") return;
            // Only from someone in the same party, so a stranger cannot buff the raid
            Party.PartyMember m = Party.PartyManager.Members.FirstOrDefault(
                delegate(Party.PartyMember x) { return !x.Simulated && x.PeerId == sender; });
            // The sender must be a real (not simulated) member of this party. The shown name then
            // comes from the party list, not from the RPC argument.
            if (m == null) return;
            from = m.Name;
            // Not quiet, and the duration uses the receiver's own saga and pet factors.
            Apply(p, d);
            p.Message(MessageHud.MessageType.TopLeft, "<color=#ffd75e>" + from + " set out a " + d.name + ": you are Well Fed</color>");
        }

        // --- drinking --- you sit down and drink, restoring over time

        /// The drink in progress.
        public static bool Drinking { get { return _drinking != null; } }
        /// <summary>
        /// Time until the drink's own end, never negative.
        /// </summary>
        public static float DrinkLeft { get { return _drinking == null ? 0f : Mathf.Max(0f, _drinkEnd - Time.time); } }
        public static float DrinkMana { get { return _drinkMana; } }

        /// <summary>
        /// One drink and one mana regen can run at once, each tied to the player that started it.
        /// TickDrink ends either one if that player changes.
        /// </summary>
        private static Def _drinking, _regen;
        private static Player _drinker, _regenPlayer;
        private static float _drinkStart, _drinkEnd, _drinkMana, _regenEnd;
        private static HealthMark _drinkHealth;
        private const float DrinkGrace = 0.6f;   // how long "stood up" is held off after the emote starts
        private static Vector3 _drinkPos;

        /// Why you cannot start drinking, one line, colour-free.
        public static string DrinkBlock(Player p)
        {
            // Checks run in order and the first failure is reported: realm switch, combat,
            // footing, then casting.
            if (!ProfessionSwitches.ManaDrinksOn) return "Mana drinks are switched off on this realm";
            string why;
            if (World.LogoutGuard.InCombat(p, out why)) return "You can't drink in combat (" + why + ")";
            if (p.IsSwimming() || p.IsRiding() || p.IsAttached() || !p.IsOnGround() || p.InAttack())
                return "You can't drink here";
            if (AbilityRunner.Casting != null) return "You can't drink while casting";
            return null;
        }

        private static void StartDrinking(Player p, Def d)
        {
            // Any drink already running is ended silently before the new one takes its state.
            EndDrinking(p, null);
            _drinking = d;
            _drinker = p;
            _drinkStart = Time.time;
            _drinkEnd = Time.time + Mathf.Max(1f, d.duration);
            // A health snapshot. TickDrink compares against it to tell a hit from healing.
            _drinkHealth = HealthMark.Of(p);
            _drinkPos = p.transform.position;
            _drinkMana = 0f;
            // The sit emote is what TickDrink watches. Once DrinkGrace has passed, leaving the
            // emote ends the drink.
            p.StartEmote("sit");
            Buffs.Add(Drink, d.duration);
            p.GetSEMan().RemoveStatusEffect(IconName(Drink).GetStableHashCode(), true);
            AbilityFx.ShowBuffPublic(p, Drink, d.name, StatText(d, null), d.prefab, d.duration);
        }

        /// <summary>
        /// A null why ends the drink silently. A null player clears only the state and timer and
        /// touches no icon or emote.
        /// </summary>
        public static void EndDrinking(Player p, string why)
        {
            if (_drinking == null) return;
            _drinking = null;
            Buffs.Add(Drink, 0f);
            if (p == null) return;
            p.GetSEMan().RemoveStatusEffect(IconName(Drink).GetStableHashCode(), true);
            // The emote stops only if the reflection lookup found the method.
            if (p.InEmote() && StopEmote != null) StopEmote.Invoke(p, null);
            if (why != null)
                p.Message(MessageHud.MessageType.TopLeft,
                    string.Format("You stop drinking: {0} ({1:0} Mana restored)", why, _drinkMana));
        }

        // The vanilla StopEmote is not public, so it is looked up once by reflection.
        private static readonly System.Reflection.MethodInfo StopEmote = AccessTools.Method(typeof(Player), "StopEmote");

        /// <summary>
        /// A second timed potion replaces the running regen. Its end time and rate come from the
        /// new Def.
        /// </summary>
        private static void StartManaRegen(Player p, Def d)
        {
            _regen = d;
            _regenPlayer = p;
            _regenEnd = Time.time + d.over;
            Buffs.Add(ManaRegen, d.over);
            p.GetSEMan().RemoveStatusEffect(IconName(ManaRegen).GetStableHashCode(), true);
            AbilityFx.ShowBuffPublic(p, ManaRegen, d.name, StatText(d, null), d.prefab, d.over);
        }

        /// The restore and the stand-up test, from the local player's Update.
        public static void TickDrink(Player p, float dt)
        {
            // The regen stops on a player change, death, timeout or a non-Mana class. Otherwise it
            // adds Max*resource/over per second. For example, 0.4 over 10 s with Max 200 gives 8
            // per second.
            if (_regen != null)
            {
                if (p != _regenPlayer || p.IsDead() || Time.time >= _regenEnd || ClassResource.Type != ResourceType.Mana)
                {
                    _regen = null;
                    Buffs.Add(ManaRegen, 0f);
                    p.GetSEMan().RemoveStatusEffect(IconName(ManaRegen).GetStableHashCode(), true);
                }
                else ClassResource.Gain(ClassResource.Max * _regen.resource / _regen.over * dt);
            }
            if (_drinking == null) return;
            // The drinker changed or died, so the state is cleared without touching the player.
            if (p != _drinker || p.IsDead()) { EndDrinking(null, null); return; }

            // Checks run in order and the first match names the reason: no Mana, hit, hunted,
            // attacking, moved more than 1.5 m or left the ground, then stood up.
            string block = null;
            if (ClassResource.Type != ResourceType.Mana) block = "you have no Mana";
            else if (_drinkHealth.Hurt(p)) block = "you were hit";
            else if (p.IsTargeted()) block = "a creature is hunting you";
            else if (AbilityRunner.Casting != null || p.InAttack()) block = "you attacked";
            else if (!p.IsOnGround() || (p.transform.position - _drinkPos).sqrMagnitude > 1.5f * 1.5f) block = "you moved";
            else if (Time.time - _drinkStart > DrinkGrace && !p.InEmote()) block = "you stood up";
            // Raising the mark each tick means healing during the drink is not later read as
            // damage.
            _drinkHealth = _drinkHealth.Raised(p);      // remember any healing so it is not taken for a hit
            if (block != null) { EndDrinking(p, block); return; }

            // This clips the last frame to the time that remained. For example, with the end at
            // 10.0, Time at 10.05 and dt 0.1, left is 10.0 - 9.95 = 0.05.
            float left = Mathf.Min(dt, Mathf.Max(0f, _drinkEnd - (Time.time - dt)));   // time actually left in the drink
            float before = ClassResource.Current;
            // The restore is linear over the drink. For example, resource 0.5 over 20 s with Max
            // 100 gives 2.5 per second, 50 in total.
            ClassResource.Gain(ClassResource.Max * _drinking.resource / Mathf.Max(1f, _drinking.duration) * left);
            // This measures the real change, so Mana that is capped at full is not counted in the
            // stop message.
            _drinkMana += ClassResource.Current - before;
            if (_drinking.stamina > 0) p.AddStamina(p.GetMaxStamina() * _drinking.stamina / Mathf.Max(1f, _drinking.duration) * left);
            // A drink that finishes on time ends with no message.
            if (Time.time >= _drinkEnd) EndDrinking(p, null);
        }

        [HarmonyPatch(typeof(Player), "Update"), HarmonyPostfix]
        private static void Player_Update_Drink(Player __instance)
        {
            // The tick is skipped unless this is the local player and a drink or regen is running.
            if (__instance != Player.m_localPlayer || (_drinking == null && _regen == null)) return;
            TickDrink(__instance, Time.deltaTime);
        }

        /// A crafting station of the right kind next to the player, or null.
        public static CraftingStation StationNear(Player p, Def d)
        {
            // The Def's station prefab gives the station's display name, which
            // HaveBuildStationInRange searches by. An unknown prefab gives null.
            string station = ZNetScene.instance?.GetPrefab(d.station)?.GetComponent<CraftingStation>()?.m_name;
            return station != null
                ? CraftingStation.HaveBuildStationInRange(station, p.transform.position)
                : null;
        }

        /// Why someone could not craft it right now, or null when they can.
        public static string CraftProblem(Player p, Def d, bool ignoreStation)
        {
            // Checks run in order and the first failure is returned: registration, profession,
            // skill, specialization, station, then materials.
            if (!d.Registered) return "no recipe (missing: " + string.Join(", ", d.Missing.ToArray()) + ")";
            string prof = d.ProfessionName;
            if (!Crafting.Knows(p, prof)) return "Requires " + Crafting.Label(prof);
            if (Crafting.Skill(p, prof) < d.skill) return string.Format("Requires {0} {1}", Crafting.Label(prof), d.skill);
            if (!string.IsNullOrEmpty(d.spec) && !Specializations.Has(p, d.spec))
                return "Requires the " + (ProfessionData.SpecById(d.spec)?.Name ?? d.spec) + " specialization";
            if (!ignoreStation)
            {
                CraftingStation station = StationNear(p, d);
                if (station == null) return "Requires a " + d.@station + " nearby";
                // The station must exist nearby and be at least the recipe's level. The message
                // shows both levels.
                if (station.GetLevel(true) < d.@stationLevel)
                    return string.Format("Requires a level {0} {1} (this one is {2})", d.@stationLevel, d.@station, station.GetLevel(true));
            }
            foreach (KeyValuePair<string, int> r in d.Requirements)
            {
                GameObject item = ObjectDB.instance?.GetItemPrefab(r.Key);
                if (item == null) return "no item " + r.Key;
                // Counts by the item's shared display name, the same key used when removing
                // materials.
                if (p.GetInventory().CountItems(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) < r.Value)
                    return string.Format("needs {0} {1}", r.Value, r.Key);
            }
            return null;
        }

        /// Take the materials and add the product; null on success, the reason otherwise.
        public static string TryCraft(Player p, Def d, bool ignoreStation)
        {
            // Nothing is taken until every check passes.
            string why = CraftProblem(p, d, ignoreStation);
            if (why != null) return why;
            // The stack size matches the recipe amount, at least 1.
            ItemDrop.ItemData made = Loot.ItemCodec.NewItem(d.prefab, Mathf.Max(1, d.amount), 1);
            if (made == null) return "could not add the item";
            // Materials are removed before the inventory is tried. The refund below returns them
            // if the product does not fit.
            foreach (KeyValuePair<string, int> r in d.Requirements)
                p.GetInventory().RemoveItem(ObjectDB.instance.GetItemPrefab(r.Key).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, r.Value);
            // A specialization's own piece binds to its maker, like the specialization's own gear
            if (d.bind == "pickup")
            {
                if (Loot.Binding.Assign(made, "specCraft") != Loot.BindType.Pickup)   // keep a rolled BoA
                    Loot.Binding.Set(made, Loot.BindType.Pickup);
                // Binding happens before the item enters the inventory, so it arrives already
                // bound to p.
                Loot.Binding.Bind(made, p);
            }
            // Refused (inventory full, even with the materials taken): nothing of it is added and the materials go back.
            if (!p.GetInventory().CanAddItem(made) || !p.GetInventory().AddItem(made))
            {
                // Each requirement is re-added from its prefab by count.
                foreach (KeyValuePair<string, int> r in d.Requirements)
                    p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(r.Key), r.Value);
                return "could not add the item";
            }
            // Skill-up uses the recipe's own skill level, and only runs after a successful craft.
            ProfessionSkill.SkillUp(p, d.ProfessionName, d.skill);
            return null;
        }

        /// The reagents a boss fight's loot should add: one roll per item per boss, and more on a
        /// clear of the last boss.
        public static List<ItemDrop.ItemData> BossReagents(string sourceId, bool lastBoss)
        {
            // One roll per reagent whose sources include this fight, matched case-insensitively.
            // The integer Random.Range excludes its maximum, hence the +1. For example, { 0, 1 }
            // gives 0 or 1, and { 1, 2 } gives 1 or 2.
            var items = new List<ItemDrop.ItemData>();
            foreach (ReagentDef r in Reagents)
            {
                if (!r.sources.Any(delegate(string s) { return string.Equals(s, sourceId, StringComparison.OrdinalIgnoreCase); }))
                    continue;
                int[] range = lastBoss ? r.lastBoss : r.perBoss;
                if (range == null || range.Length == 0) continue;
                int n = UnityEngine.Random.Range(range[0], (range.Length > 1 ? range[1] : range[0]) + 1);
                if (n <= 0) continue;
                ItemDrop.ItemData it = Loot.ItemCodec.NewItem(r.prefab, n, 1);
                if (it != null) items.Add(it);
            }
            return items;
        }

        // --- tick ---

        private static float _nextTick;
        /// <summary>
        /// The RPC object the feast handler was last registered on. A new ZRoutedRpc instance, such
        /// as one from a new session, gets registered again.
        /// </summary>
        private static ZRoutedRpc _rpcOn;

        /// <summary>
        /// RPC registration is checked on every call. The buff upkeep below runs at most once every
        /// two seconds.
        /// </summary>
        public static void Tick()
        {
            if (ZRoutedRpc.instance != null && !ReferenceEquals(_rpcOn, ZRoutedRpc.instance))
            {
                _rpcOn = ZRoutedRpc.instance;
                _rpcOn.Register<string, string>(PartyFeastRpc, RPC_PartyFeast);
            }
            Player p = Player.m_localPlayer;
            if (p == null || Time.time < _nextTick) return;
            _nextTick = Time.time + 2f;

            // drop expired buffs and put back any missing buff icons
            foreach (KeyValuePair<string, Def> kv in Active.ToList())
            {
                // Entries whose timer has run out are pruned here.
                if (!Buffs.IsActive(kv.Key)) { Active.Remove(kv.Key); continue; }
                // An icon that has gone from the status bar is rebuilt with the time left.
                if (!p.GetSEMan().HaveStatusEffect(IconName(kv.Key).GetStableHashCode()))
                    ShowIcon(p, kv.Key, kv.Value, Buffs.Remaining(kv.Key));
            }

            // while no Well Fed buff is up, take it from one of our feasts in the food bar
            if (Buffs.IsActive(WellFed)) return;
            // If a feast is still in the food bar but Well Fed is not up, the buff is taken back
            // from the food for its remaining time. The first qualifying feast wins.
            foreach (Player.Food f in p.GetFoods())
            {
                Def d = Find(f.m_item?.m_dropPrefab != null ? f.m_item.m_dropPrefab.name : null);
                if (d != null && d.IsFood && f.m_time > 1f)
                {
                    Apply(p, d, f.m_time, quiet: true);
                    return;
                }
            }
        }

        /// <summary>
        /// Clears every slot, both cooldowns, the bandage timer and any first-aid channel.
        /// </summary>
        private static void ClearAll(Player p)
        {
            foreach (string slot in Active.Keys.ToList()) Expire(p, slot);
            Buffs.Add(PotionCooldown, 0f);
            Buffs.Add(BombCooldown, 0f);
            Buffs.Add("bandaged", 0f);
            FirstAid.End(null, null);
        }

        // --- hooks ---

        [HarmonyPatch(typeof(Player), "ConsumeItem"), HarmonyPostfix]
        private static void Player_ConsumeItem_Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            // Only runs after a successful consume by the local player, so blocked or failed uses
            // never reach Use.
            if (!__result || __instance != Player.m_localPlayer || item?.m_dropPrefab == null) return;
            Def d = Find(item.m_dropPrefab.name);
            if (d != null) Use(__instance, d);
        }

        /// Vanilla checks CanConsumeItem before ConsumeItem; a false here keeps a blocked item
        /// from being used at all.
        [HarmonyPatch(typeof(Player), "CanConsumeItem"), HarmonyPrefix]
        private static bool Player_CanConsumeItem(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Other players, items with no prefab and items outside the catalogue keep the vanilla
            // behaviour.
            if (__instance != Player.m_localPlayer || item?.m_dropPrefab == null) return true;
            Def d = Find(item.m_dropPrefab.name);
            if (d == null) return true;
            string block = null;
            if (d.kind == Potion && Buffs.IsActive(PotionCooldown))
                block = string.Format("Potions are on cooldown ({0:0} s)", Buffs.Remaining(PotionCooldown));
            else if (d.kind == "bomb")
                block = Engineering.ThrowBlock(__instance);
            else if (d.kind == "bandage")
                block = FirstAid.BandageBlock(__instance);
            else if (d.kind == "salve")
                block = FirstAid.SalveBlock(__instance);
            else if ((d.kind == Drink || (d.kind == Potion && d.over > 0)) && ClassResource.Type != ResourceType.Mana)
                block = "You have no Mana to restore";
            else if (d.kind == Drink)
                block = DrinkBlock(__instance);
            // Returning false skips vanilla's own check and __result reports the item as not
            // consumable, so ConsumeItem does not go ahead.
            if (block == null) return true;
            __instance.Message(MessageHud.MessageType.Center, block);
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Player), "OnDeath"), HarmonyPostfix]
        private static void Player_OnDeath(Player __instance)
        {
            // Only the local player's death touches these buffs.
            if (__instance != Player.m_localPlayer) return;
            OnPlayerDeath(__instance);
        }
        /// <summary>
        /// Set at death and read by the next OnSpawned. It tells a respawn apart from a fresh
        /// spawn.
        /// </summary>
        private static bool _died;

        /// Clear every side buff but a flask; a flask survives death.
        public static void OnPlayerDeath(Player p)
        {
            // Every slot except Flask is expired. Cooldowns are left running.
            _died = true;
            foreach (string slot in Active.Keys.Where(delegate(string s) { return s != Flask; }).ToList())
                Expire(p, slot);
        }

        /// A respawn after a death keeps what survived it; any other spawn starts clean.
        [HarmonyPatch(typeof(Player), "OnSpawned"), HarmonyPrefix]
        private static void Player_OnSpawned(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // A spawn with no death before it, such as logging in, wipes every slot and cooldown.
            if (!_died) ClearAll(__instance);   // a genuine new life: a potion washes out
            _died = false;
        }

        /// Leaving the world resets the death flag.
        [HarmonyPatch(typeof(Game), "Logout"), HarmonyPrefix]
        private static void Game_Logout() { _died = false; }

        /// Wards reduce damage of their element on hits taken by the local player.
        [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyPrefix]
        private static void Character_RPC_Damage(Character __instance, HitData hit)
        {
            Player p = Player.m_localPlayer;
            // Only hits on the local player with at least one live slot get checked.
            if (p == null || hit == null || __instance != p || Active.Count == 0) return;
            ApplyWards(hit);
        }

        /// Scale the hit's elemental damage down by each active ward.
        public static void ApplyWards(HitData hit)
        {
            float f;
            // Each element is scaled on its own. For example, a 30 ward on fire multiplies only
            // the fire part by 0.7.
            if ((f = ResistPct("Fire")) > 0) hit.m_damage.m_fire *= 1f - f / 100f;
            if ((f = ResistPct("Frost")) > 0) hit.m_damage.m_frost *= 1f - f / 100f;
            if ((f = ResistPct("Poison")) > 0) hit.m_damage.m_poison *= 1f - f / 100f;
            if ((f = ResistPct("Spirit")) > 0) hit.m_damage.m_spirit *= 1f - f / 100f;
            if ((f = ResistPct("Lightning")) > 0) hit.m_damage.m_lightning *= 1f - f / 100f;
        }

        /// Taking a finished item off a cooking station trains Cooking.
        [HarmonyPatch(typeof(CookingStation), "OnInteract"), HarmonyPrefix]
        private static void CookingStation_OnInteract_Prefix(CookingStation __instance, out bool __state)
        {
            // The station's state is read before OnInteract changes it, and __state passes it to
            // the postfix.
            var t = HarmonyLib.Traverse.Create(__instance);
            __state = t.Method("HaveDoneItem").GetValue<bool>()
                && Convert.ToInt32(t.Method("NextItemStatus").GetValue()) == 1;
        }
        [HarmonyPatch(typeof(CookingStation), "OnInteract"), HarmonyPostfix]
        private static void CookingStation_OnInteract_Postfix(Humanoid user, bool __state)
        {
            // The skill-up tier comes from the zone tier for the player's level, and applies only
            // when the player knows Cooking.
            if (__state && user == Player.m_localPlayer && Crafting.Knows(Player.m_localPlayer, "Cooking"))
                ProfessionSkill.SkillUp(Player.m_localPlayer, "Cooking",
                    ProfessionData.TierSkill(World.Zones.TierForLevel(Progression.ProgressionGuard.LevelOf(Player.m_localPlayer))));
        }
    }
}
