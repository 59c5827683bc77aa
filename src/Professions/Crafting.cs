using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Currency;
using ValheimMMO.Loot;

namespace ValheimMMO.Professions {
    /// <summary>
    /// Crafting professions. Know up to two, learn and unlearn whenever.
    /// Known professions and skills live in player custom data; recipe gating
    /// happens in the crafting panel patch.
    /// </summary>
    [HarmonyPatch]
    public static class Crafting {
        /// <summary>Most crafting professions one player can know.</summary>
        public const int MaxCrafting = 2;
        public const int LearnCost = 750;
        public const int SecondaryCost = 500;

        // Multiple professions per class: one key per class per player.
        private const string KeyCrafts = "ValheimMMO.Crafts";
        private const string KeySecondary = "ValheimMMO.Secondary";
        private const string KeySkillPrefix = "ValheimMMO.Prof.";
        public const Rarity MaxCrafted = Rarity.Epic;

        // Crafted gear rarity is band based: top out at the tier your profession skill and level earn in the
        // item's zone. Server owned config.
        private static ConfigEntry<int> _uncommonSkill, _rareSkill, _epicSkill, _skillPerTier;
        /// <summary>Epic crafted gear is only possible in zones whose top level reaches this.</summary>
        public const int EpicFromLevel = 35;

        public static string Label(string profession) {   // the display name: "FirstAid" reads "First Aid"
            return profession == "FirstAid" ? "First Aid" : profession;
        }

        public static void Register() {
            PrefabManager.OnVanillaPrefabsAvailable += AddRecipes;
        }
        private static void AddRecipes() {
            // Jewelry: a rough gem and a band of metal, crafted at the forge.
            AddGearRecipe("MMO_Ring", CraftingStations.Forge, 1, "Blacksmithing", 30, R("MMO_RoughGem", 1), R("Copper", 2));
            AddGearRecipe("MMO_Necklace", CraftingStations.Forge, 1, "Blacksmithing", 75, R("MMO_RoughGem", 1), R("Bronze", 2));
            AddGearRecipe("MMO_Trinket", CraftingStations.Forge, 2, "Blacksmithing", 120, R("MMO_RoughGem", 2), R("Bronze", 3));
            // Unsubscribes itself so the recipes are added only once, even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddRecipes;
        }
        private static RequirementConfig R(string item, int amount) { return new RequirementConfig { Item = item, Amount = amount, Recover = true }; }

        public static void AddRecipe(string itemPrefab, string station, int stationLevel, string profession, int minSkill, params RequirementConfig[] reqs) {
            CustomRecipe recipe = new CustomRecipe(new RecipeConfig {
                Name = "Recipe_" + itemPrefab,
                Item = itemPrefab,
                CraftingStation = station,
                MinStationLevel = stationLevel,
                Requirements = reqs
            });
            ItemManager.Instance.AddRecipe(recipe);
            // Gated entries are enforced by the crafting prefix: an unknown profession or too
            // little skill refuses the craft. A later registration for the same prefab overwrites
            // this one.
            Gated[itemPrefab] = new KeyValuePair<string, int>(profession, minSkill);
        }

        /// <summary>Gates an extra item's crafting behind profession skill.</summary>
        public static void Gate(string itemPrefab, string profession, int minSkill) { Gated[itemPrefab] = new KeyValuePair<string, int>(profession, minSkill); }
        /// <summary>Gates an item behind learning a specialization: its recipe is refused until the spec is known.</summary>
        public static void GateSpec(string itemPrefab, string specId) { if (!string.IsNullOrEmpty(specId)) SpecGates[itemPrefab] = specId; }
        /// <summary>Specialization id guarding crafting of this item, or null.</summary>
        public static string SpecOf(string itemPrefab) { return itemPrefab != null && SpecGates.TryGetValue(itemPrefab, out var s) ? s : null; }

        private static void MaybeRefund(Player player, string profession, Recipe recipe) {
            float chance = Specializations.Perk(player, profession, "saving");
            // Random.value lies in 0..1, so a chance of 0.2 refunds about one craft in five. A
            // chance of 0 or less never refunds.
            if (chance <= 0f || UnityEngine.Random.value >= chance) return;
            foreach (var res in recipe.m_resources) {
                if (res.m_resItem == null || res.m_amount <= 0) continue;
                // Each material comes back at its full recipe amount.
                var refund = Loot.ItemCodec.NewItem(res.m_resItem.gameObject.name, res.m_amount, 1);
                if (refund != null) player.GetInventory().AddItem(refund);
            }
            player.Message(MessageHud.MessageType.TopLeft, "<color=#5fd35f>Your specialization saved the materials</color>");
        }

        private static float RarityPerk(Player player, string profession, ItemDrop.ItemData item) {
            var def = Specializations.CurrentDef(player, profession);
            if (def == null || !def.Perk.TryGetValue("rarity", out var bonus)) return 0f;
            var type = item.m_shared.m_itemType;
            bool weapon = item.IsWeapon() || type == ItemDrop.ItemData.ItemType.Bow;
            bool armor = type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Helmet
                || type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Shoulder;  // cloaks count as armor
            // A null Focus applies the bonus to every item. "weapon" limits it to weapons and
            // bows, and "armor" to chest, legs, helmet, shield and shoulder items. Any other Focus
            // gives nothing.
            if (def.Focus != null && !(def.Focus == "weapon" && weapon) && !(def.Focus == "armor" && armor)) return 0f;
            return bonus;
        }

        /// <summary>A gear recipe gated on a profession and its minimum skill.</summary>
        public static CustomRecipe AddGearRecipe(string itemPrefab, string station, int stationLevel, string profession, int minSkill, params RequirementConfig[] reqs) {
            var recipe = new CustomRecipe(new RecipeConfig {
                Name = "Recipe_" + itemPrefab, Item = itemPrefab, CraftingStation = station,
                MinStationLevel = stationLevel, Requirements = reqs
            });
            ItemManager.Instance.AddRecipe(recipe);
            // The crafting prefix never reads GearProfessions, so this minimum never refuses a
            // craft. It picks the profession in Classify and raises the rarity bar in
            // CraftedRarity.
            GearProfessions[itemPrefab] = new KeyValuePair<string, int>(profession, minSkill);
            return recipe;
        }
        /// <summary>Profession an AddGearRecipe item is gated on, or null.</summary>
        public static string ProfessionOfGear(string itemPrefab, out int minSkill) {
            // Null is looked up as "" because a Dictionary throws on a null key. A miss reports a
            // minimum skill of 0.
            bool found = GearProfessions.TryGetValue(itemPrefab ?? "", out var v);
            minSkill = found ? v.Value : 0;
            return found ? v.Key : null;
        }

        /// <summary>Profession gate of an item registered with AddRecipe or Gate, null if ungated.</summary>
        public static string GateOf(string itemPrefab, out int minSkill) {
            // Same rule as ProfessionOfGear: a null prefab becomes "", and an ungated item gives
            // null and 0.
            minSkill = Gated.TryGetValue(itemPrefab ?? "", out var v) ? v.Value : 0;
            return Gated.TryGetValue(itemPrefab ?? "", out v) ? v.Key : null;
        }

        public static float Skill(Player p, string profession) {
            if (!p.m_customData.TryGetValue(KeySkillPrefix + profession, out var s)) return 0f;
            // Parsed with the invariant culture to match how SetSkill writes it. A missing key or
            // a value that does not parse reads as 0.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? ProfessionRanks.Normalize(p.m_customData, profession, v) : 0f;
        }

        public static void SetSkill(Player p, string profession, float value) {
            ProfessionRanks.MigrateScale(p);
            // Stored clamped to 0..MaxOf(profession) with at most three decimals, so 12.34567
            // becomes "12.346".
            p.m_customData[KeySkillPrefix + profession] = Mathf.Clamp(value, 0f, ProfessionData.MaxOf(profession)).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>Primary professions known: crafting and gathering counted together.</summary>
        public static int PrimaryCount(Player p) { return Gathering.Learned(p).Count + List(p, KeyCrafts).Count; }
        /// <summary>The player-facing reason no primary profession can be learned right now, or null if a slot is free.</summary>
        private static string PrimaryBlock(Player p) {
            // Secondary professions do not count toward this limit.
            return PrimaryCount(p) < ProfessionSwitches.PrimaryLimit
                ? null
                : string.Format("You can only know {0} primary professions (gathering and crafting together). Unlearn one first.", ProfessionSwitches.PrimaryLimit);
        }

        private static List<string> List(Player p, string key) {
            // Every read of either list runs the migration first, so callers always see moved
            // professions on the crafting side.
            if (key == KeyCrafts || key == KeySecondary) Migrate(p);
            // Stored as a comma-joined list. Empty entries are dropped, so "" or a trailing comma
            // gives no names. Names must not contain commas.
            return p.m_customData.TryGetValue(key, out var v) ? v.Split(',').Where(x => x.Length > 0).ToList() : new List<string>();
        }

        /// <summary>Moves the professions in <see cref="MovedToCrafts"/> out of the secondary list into the crafting list.
        /// The crafting limit is not enforced here; what is over it stays until the player unlearns down. Idempotent.</summary>
        public static int Migrate(Player p) {
            if (p == null || !p.m_customData.TryGetValue(KeySecondary, out var s) || s.Length == 0) return 0;
            var secondary = s.Split(',').Where(x => x.Length > 0).ToList();
            int moved = 0;
            foreach (string name in MovedToCrafts) {
                if (!secondary.Remove(name)) continue;
                p.m_customData.TryGetValue(KeyCrafts, out var c);
                var crafts = (c ?? "").Split(',').Where(x => x.Length > 0).ToList();
                // Duplicate-safe, so running the migration again changes nothing.
                if (!crafts.Contains(name)) crafts.Add(name);
                p.m_customData[KeyCrafts] = string.Join(",", crafts.ToArray());
                moved++;
                Plugin.Log.LogInfo($"Professions: {p.GetPlayerName()} keeps {name} as a crafting profession ({crafts.Count} known; the limit is {MaxCrafting}, grandfathered)");
            }
            // The secondary list is rewritten only when something moved.
            if (moved > 0) p.m_customData[KeySecondary] = string.Join(",", secondary.ToArray());
            return moved;
        }
        [HarmonyPatch(typeof(Player), "OnSpawned"), HarmonyPostfix]
        private static void Player_OnSpawned_Migrate(Player __instance) {   // existing profiles move their old secondary professions over at spawn
            // Only the local player's profile is migrated.
            if (__instance == Player.m_localPlayer) Migrate(__instance);
        }
        private static void SaveList(Player p, string key, List<string> list) {
            p.m_customData[key] = string.Join(",", list.ToArray());
        }

        /// <summary>Known any way: crafting, secondary, gathering or fishing.</summary>
        public static bool Knows(Player p, string profession) {
            return List(p, KeyCrafts).Contains(profession) || List(p, KeySecondary).Contains(profession)
                // gathering professions count as known too
                || Enum.TryParse<GatherProfession>(profession, out var g) && Gathering.Knows(p, g)
                || profession == "Fishing" && Fishing.Knows(p);
        }
        public static List<string> LearnedCrafts(Player p) { return List(p, KeyCrafts); }

        /// <summary>Learn a crafting profession from a teacher, up to the craft profession limit; skill starts at 1.</summary>
        public static bool Learn(Player p, CraftProfession prof, out string message) {
            var crafts = List(p, KeyCrafts);
            if (crafts.Contains(prof.ToString())) { message = "You already know " + Label(prof.ToString()); return false; }
            // Checks run in this order: already known, crafting limit, primary limit, then
            // payment. A refused learn therefore never spends gold.
            if (crafts.Count >= MaxCrafting) { message = $"You can only know {MaxCrafting} crafting professions. Unlearn one first."; return false; }
            string primaryBlock = PrimaryBlock(p);
            if (primaryBlock != null) { message = primaryBlock; return false; }
            var free = FreeTrade.Available(p);
            // When a free trade is available, no gold is taken.
            if (!free && !Gold.TrySpend(p, LearnCost)) { message = "Learning costs " + Economy.Format(LearnCost); return false; }
            FreeTrade.Settle(p, free);
            crafts.Add(prof.ToString());
            SaveList(p, KeyCrafts, crafts);
            SetSkill(p, prof.ToString(), 1);
            ProfessionRanks.SetRank(p, prof.ToString(), 1);
            ProfessionTools.OnLearned(p, prof.ToString());
            message = "You learned " + Label(prof.ToString());
            return true;
        }

        /// <summary>Forget a crafting profession; skill resets so re-learning starts over. No refund.</summary>
        public static void Unlearn(Player p, CraftProfession prof) {
            var crafts = List(p, KeyCrafts);
            // Unlearning a profession that is not known leaves the list unchanged but still clears
            // its skill, rank and specialization.
            crafts.Remove(prof.ToString());
            SaveList(p, KeyCrafts, crafts);
            // Removing the key makes Skill report 0 until the profession is relearned, when Learn
            // sets it back to 1.
            p.m_customData.Remove(KeySkillPrefix + prof);
            ProfessionRanks.ClearRank(p, prof.ToString());
            Specializations.Clear(p, prof.ToString());   // a specialization loses its profession
        }

        /// <summary>Learn a secondary profession for a fee. Skill starts at 1.</summary>
        public static bool LearnSecondary(Player p, SecondaryProfession prof, out string message) {
            var crafts = List(p, KeySecondary);
            if (crafts.Contains(prof.ToString())) { message = "You already know " + Label(prof.ToString()); return false; }
            // Secondary professions have no count limit and no free trade; only the duplicate
            // check and the fee guard learning.
            if (!Gold.TrySpend(p, SecondaryCost)) { message = "Learning costs " + Economy.Format(SecondaryCost); return false; }
            crafts.Add(prof.ToString());
            SaveList(p, KeySecondary, crafts);
            SetSkill(p, prof.ToString(), 1);
            ProfessionRanks.SetRank(p, prof.ToString(), 1);
            message = "You learned " + Label(prof.ToString());
            return true;
        }

        /// <summary>Canonical profession name from any casing/spacing ("firstaid", "First Aid", "Tailoring", ...): the enum name, or the input unchanged if not ours.</summary>
        public static string Canonical(string text) {
            // Spaces are removed and case is ignored, so "first aid" gives "FirstAid". Unknown
            // text comes back unchanged, spaces included, and null stays null.
            string plain = (text ?? "").Replace(" ", "");
            foreach (string name in Enum.GetNames(typeof(CraftProfession)).Concat(Enum.GetNames(typeof(SecondaryProfession))))
                if (string.Equals(name, plain, StringComparison.OrdinalIgnoreCase)) return name;
            return text;
        }

        /// <summary>Admin/test grant that ignores limits and gold: learn (or keep knowing) the profession and optionally set its skill.</summary>
        public static void GrantForTests(Player p, string profession, float? skill = null) {
            string name = Canonical(profession);
            // Only crafting and secondary names are accepted; gathering or unknown names throw.
            string key = Enum.TryParse<CraftProfession>(name, out _) ? KeyCrafts
                : Enum.TryParse<SecondaryProfession>(name, out _) ? KeySecondary
                : throw new ArgumentException($"no learnable profession '{profession}'");
            var crafts = List(p, key);
            if (!crafts.Contains(name)) {
                crafts.Add(name);
                SaveList(p, key, crafts);
                // A fresh grant is raised to skill 1 if it had less. An explicit skill then
                // overrides it, clamped by SetSkill.
                if (Skill(p, name) < 1f) SetSkill(p, name, 1f);
            }
            if (skill.HasValue) SetSkill(p, name, skill.Value);
        }

        /// <summary>Profession and skill cost of a recipe: its curated consumable row, else its gate, else its crafted item's classification. Null if no profession owns it.</summary>
        public static string RecipeProfession(Recipe recipe, out float skill) {
            skill = 0f;
            if (recipe == null || recipe.m_item == null) return null;
            string item = recipe.m_item.gameObject.name;
            Consumables.Def row = Consumables.Find(item);
            // Order matters: a consumable row wins over a gate, and a gate wins over
            // classification.
            if (row != null) { skill = row.skill; return row.ProfessionName; }
            if (Gated.TryGetValue(item, out var gate)) { skill = gate.Value; return gate.Key; }
            var data = recipe.m_item.m_itemData;
            var classified = Classify(data, recipe);
            if (classified == null) return null;
            // Classified gear uses the zone-based gear skill, not the AddGearRecipe minimum.
            skill = ProfessionData.GearSkill(data, Loot.LootRoller.EstimateTier(data));
            return classified.ToString();
        }

        /// <summary>Skill color of a crafting recipe: null on professions you do not have.</summary>
        public static SkillColor? ColorOfRecipe(Player p, Recipe recipe) {
            string prof = RecipeProfession(recipe, out float unlockSkill);
            // Null for a profession the player does not know, so those recipes get no color.
            return prof != null && Knows(p, prof) ? ProfessionData.ColorOf(Skill(p, prof), unlockSkill) : null;
        }

        /// <summary>Profession that owns a crafted item's recipe (null if none).</summary>
        public static CraftProfession? Classify(ItemDrop.ItemData item, Recipe recipe) {
            string prefab = item?.m_dropPrefab != null ? ProfessionOfGear(item.m_dropPrefab.name, out _) : null;   // an AddGearRecipe pick wins over the material guesses below
            if (prefab != null && Enum.TryParse(prefab, out CraftProfession gearProf)) return gearProf;
            var piece = ArmorPieces.Resolve(item);   // a known armor piece names its profession
            // piece.Profession must name a CraftProfession member, or Enum.Parse throws.
            if (piece != null) return (CraftProfession)Enum.Parse(typeof(CraftProfession), piece.Profession);
            var type = item.m_shared.m_itemType;
            bool gear = type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Helmet
                || type == ItemDrop.ItemData.ItemType.Legs;   // tops, head, trousers
            // Capes and bows are decided by type alone, before the gear test.
            if (type == ItemDrop.ItemData.ItemType.Shoulder) return CraftProfession.Tailoring;   // capes
            if (type == ItemDrop.ItemData.ItemType.Bow) return CraftProfession.Leatherworking;
            if (!gear && !item.IsWeapon() && type != ItemDrop.ItemData.ItemType.Shield) return null;
            // Torches are excluded even when they count as weapons.
            if (type == ItemDrop.ItemData.ItemType.Torch) return null;
            var materials = recipe != null
                ? recipe.m_resources.Where(r => r.m_resItem != null).Select(r => r.m_resItem.gameObject.name).ToList()
                : new List<string>();
            if (gear) {
                // Metal wins over hide, and hide over cloth. Gear matching none of them falls back
                // to Leatherworking.
                if (materials.Any(Metals.Contains)) return CraftProfession.Blacksmithing;
                if (materials.Any(Hides.Contains)) return CraftProfession.Leatherworking;
                if (materials.Any(Cloth.Contains)) return CraftProfession.Tailoring;
                return CraftProfession.Leatherworking;
            }
            // Weapons and shields go to Blacksmithing whatever their materials.
            return CraftProfession.Blacksmithing;   // weapons and shields
        }

        public static readonly Dictionary<CraftProfession, string> Catalyst = new Dictionary<CraftProfession, string> {
            { CraftProfession.Blacksmithing, "MMO_RoughGem" },
            { CraftProfession.Leatherworking, "MMO_PristinePelt" },
            { CraftProfession.Tailoring, "MMO_Heartwood" },
        };

        public static readonly Dictionary<CraftProfession, string> Description = new Dictionary<CraftProfession, string> {
            { CraftProfession.Blacksmithing, "Metal weapons, metal armor and shields. Makes jewelry from Rough Gems, raises and reforges metal gear (Rough Gem as catalyst)." },
            { CraftProfession.Leatherworking, "Leather, hide and root armor, and bows. Raises and reforges them (Pristine Pelt as catalyst)." },
            { CraftProfession.Tailoring, "Capes and cloth gear. Raises and reforges them (Heartwood as catalyst)." },
            { CraftProfession.Alchemy, "Brew battle and guardian elixirs, flasks (survive death), wards against fire, frost, poison and spirit, and potions from Rare Herbs." },
            { CraftProfession.Enchanting, "Crafts nothing: gives a weapon or armor piece one small enchant, and disenchants gear for Enchanting Dust and more essences." },
            { CraftProfession.Gemcutting, "Cuts gems from Rough Gems and ore, combines three gems into one of the next grade and takes gems out of gear for a fee. Gems are set in gear sockets with a Gemcutter's Loupe (carry it in your bags)." },
            { CraftProfession.Engineering, "Fire, ooze and frost bombs, and gadgets: a bright lantern, cart axle kits, fishing lures and scope goggles. Pairs with Mining." },
        };

        public static readonly Dictionary<SecondaryProfession, string> SecondaryDescription = new Dictionary<SecondaryProfession, string> {
            { SecondaryProfession.Cooking, "Cook feasts (food plus Well Fed) and party feasts that feed your whole group, for every zone. Skill rises as you cook." },
            { SecondaryProfession.FirstAid, "Bandages that heal over a short channel (a hit interrupts it) and salves that cure poison and burning. Made from hides, linen and herbs." },
        };

        private static readonly HashSet<string> Metals = new HashSet<string> { "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "Flametal", "IronNails", "BronzeNails" };
        private static readonly HashSet<string> Hides = new HashSet<string> { "LeatherScraps", "DeerHide", "TrollHide", "WolfPelt", "LoxPelt", "Root", "ScaleHide", "AskHide", "BjornHide" };
        private static readonly HashSet<string> Cloth = new HashSet<string> { "LinenThread", "JuteRed", "JuteBlue", "Flax" };

        private static HashSet<ItemDrop.ItemData> _before;            // snapshot of the inventory before crafting
        private static Recipe _recipe;
        private static int _countBefore;                              // items matching the recipe output before crafting

        private static readonly Dictionary<string, KeyValuePair<string, int>> Gated = new Dictionary<string, KeyValuePair<string, int>>();    // prefab -> (profession, min skill)
        /// <summary>Crafted gear registered by AddGearRecipe: prefab -> (profession, min skill).</summary>
        private static readonly Dictionary<string, KeyValuePair<string, int>> GearProfessions = new Dictionary<string, KeyValuePair<string, int>>();
        private static readonly Dictionary<string, string> SpecGates = new Dictionary<string, string>();              // prefab -> specialization id (the recipe needs it learned)
        /// <summary>Professions that used to be secondary and now count as crafting professions.</summary>
        private static readonly string[] MovedToCrafts = { "Alchemy" };

        public static void BindRarity(ConfigFile config) {
            _uncommonSkill = ValheimMMO.Core.ServerConfig.Bind(config, "Crafting", "UncommonSkill", 5, "Profession skill a crafter needs for green (Uncommon) gear of the Meadows (and the zone's first level); each zone after needs SkillPerTier more. In 1-100 units: the game multiplies by 3 for the 1-300 skill scale");
            _rareSkill = ValheimMMO.Core.ServerConfig.Bind(config, "Crafting", "RareSkill", 25, "... for blue (Rare) gear, and five levels into the zone (Bind on Pickup, rolled for the crafter's role)");
            _epicSkill = ValheimMMO.Core.ServerConfig.Bind(config, "Crafting", "EpicSkill", 50, "... for purple (Epic) gear, and the zone's last level (Bind on Equip). Crafted gear has the zone's base item level: never best in slot");
            _skillPerTier = ValheimMMO.Core.ServerConfig.Bind(config, "Crafting", "SkillPerTier", 7, "Extra profession skill each zone's gear needs (Black Forest +7, Swamp +14 ...)");
        }

        /// <summary>Rarity of crafted gear: the best band the crafter's skill and level reach in the item's zone tier.</summary>
        public static Rarity CraftedRarity(float skill, int level, int tier, int minSkill = 0) {
            int t = Mathf.Clamp(tier, 0, World.Zones.All.Length - 1);
            // A missing config falls back to 7 and a negative one counts as 0. An out-of-range
            // tier is clamped, so it uses the first or last zone.
            float extra = Mathf.Max(0, _skillPerTier?.Value ?? 7) * t;
            // The recipe's own gate raises the bar: a high-skill item needs that skill whatever the zone math says.
            bool Reaches(int baseSkill, int needLevel) => skill >= Mathf.Min(ProfessionData.MaxSkill, Mathf.Max(minSkill, (baseSkill + extra) * 3f))
                && level >= needLevel;
            // At the defaults (7 per tier, bases 5, 25 and 50), tier 2 adds 14, so Epic needs
            // (50+14)*3 = 192 skill, Rare 117 and Uncommon 57, each capped at MaxSkill and raised
            // to minSkill. Epic is tried only when the zone's top level reaches EpicFromLevel, and
            // the crafter must be at least that top level.
            if (World.Zones.All[t].Max >= EpicFromLevel && Reaches(_epicSkill?.Value ?? 50, Mathf.Max(World.Zones.All[t].Max, EpicFromLevel))) return CapCrafted(Rarity.Epic);
            // Rare needs the zone's first level plus 5, but never more than the zone's top level.
            if (Reaches(_rareSkill?.Value ?? 25, Mathf.Min(World.Zones.All[t].Max, World.Zones.All[t].Min + 5))) return CapCrafted(Rarity.Rare);
            // Uncommon is returned without going through CapCrafted.
            if (Reaches(_uncommonSkill?.Value ?? 5, World.Zones.All[t].Min)) return Rarity.Uncommon;
            return Rarity.Common;
        }
        /// <summary>Profession-mastery rarity roll: skill earns a better band more often, topping out at Rare.</summary>
        public static Rarity RollRarity(float skill, float bonusUncommon = 0f, float bonusRare = 0f) {
            float r = UnityEngine.Random.value;
            // Rare chance is 0 up to skill 30 and rises linearly to 0.43 at skill 100, so skill 65
            // gives 0.215. Bonuses add on top, and the sum is clamped to 0..1.
            float rare = Mathf.Clamp01((skill >= 30f ? Mathf.Min(0.43f, (skill - 30f) / 70f * 0.43f) : 0f) + bonusRare);
            // Uncommon takes what rare leaves. Skill 0 gives 0.25. Skill 100 would give 0.70 but
            // is clamped to 1 - 0.43 = 0.57, so at 100 nothing rolls Common. This roll never
            // returns Epic.
            float uncommon = Mathf.Clamp(0.25f + skill / 100f * 0.45f + bonusUncommon, 0f, (1f - rare));
            if (r < rare) return Rarity.Rare;
            if (r < rare + uncommon) return Rarity.Uncommon;
            return Rarity.Common;
        }
        /// <summary>Crafted gear caps at purple (Epic).</summary>
        public static Rarity CapCrafted(Rarity rarity) { return rarity <= Rarity.Epic ? rarity : Rarity.Epic; }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting"), HarmonyPrefix]
        private static bool InventoryGui_DoCrafting_Prefix(Player player, Recipe ___m_craftRecipe, ItemDrop.ItemData ___m_craftUpgradeItem) {
            // Cleared first because Harmony runs the postfix even when this prefix skips the
            // original. When the craft is refused or is an upgrade, the postfix then finds nothing
            // to act on.
            _before = null;
            _recipe = null;
            if (player == null || ___m_craftRecipe == null || ___m_craftRecipe.m_item == null) return true;
            // Gated extras (craft bags) carry their own profession even without a curated row.
            if (Gated.TryGetValue(___m_craftRecipe.m_item.gameObject.name, out var bagGate)) {
                if (!Knows(player, bagGate.Key)) { player.Message(MessageHud.MessageType.Center, "Requires " + bagGate.Key); return false; }
                if (Skill(player, bagGate.Key) < bagGate.Value) { player.Message(MessageHud.MessageType.Center, $"Requires {bagGate.Key} {bagGate.Value}"); return false; }
            }
            if (SpecGates.TryGetValue(___m_craftRecipe.m_item.gameObject.name, out var specId) && !Specializations.Has(player, specId)) {
                player.Message(MessageHud.MessageType.Center, "Requires the " + (ProfessionData.SpecById(specId)?.Name ?? specId) + " specialization");
                return false;
            }
            // Returning before the snapshot means upgrades get no rarity roll, skill-up or refund
            // from the postfix.
            if (___m_craftUpgradeItem != null) return true;   // upgrades keep their rarity
            _before = new HashSet<ItemDrop.ItemData>(player.GetInventory().GetAllItems());
            // Counted by shared name, the same key the postfix counts by, so output merged into a
            // stack still shows as a rise in this count.
            _countBefore = player.GetInventory().CountItems(___m_craftRecipe.m_item.m_itemData.m_shared.m_name);
            _recipe = ___m_craftRecipe;
            return true;
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting"), HarmonyPostfix]
        private static void InventoryGui_DoCrafting_Postfix(Player player) {
            if (_before == null || _recipe == null || player == null) return;
            var prefab = _recipe.m_item.gameObject.name;
            var fresh = player.GetInventory().GetAllItems().Where(i => !_before.Contains(i)
                && i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).ToList();   // the crafted items only (key on the prefab name)
            var recipe = _recipe;
            bool gotOutput = player.GetInventory().CountItems(recipe.m_item.m_itemData.m_shared.m_name) > _countBefore;   // stacked items create nothing new in the diff
            if (gotOutput || fresh.Count > 0) Progression.Achievements.Count(player, "craft");
            // Cleared before any branch returns, so a later craft never reuses this snapshot.
            _before = null;
            _recipe = null;

            // Consumables (potions, elixirs, guardian powers) carry their own profession and skill.
            if (Consumables.IsOurs(prefab, out string consumableProf)) {
                var row = Consumables.Find(prefab);
                if (gotOutput) {
                    ProfessionSkill.SkillUp(player, consumableProf, row?.skill ?? 0, Pets.PetBonus.CraftSkillFactor(player));
                    MaybeRefund(player, consumableProf, recipe);
                    // Pickup-bind consumables are bound to whoever crafted them.
                    if (row?.bind == "pickup") foreach (var it in fresh) {
                        if (Loot.Binding.Assign(it, "specCraft") != Loot.BindType.Pickup) Loot.Binding.Set(it, Loot.BindType.Pickup);   // a crafted pickup item never keeps another bind
                        Loot.Binding.Bind(it, player);
                    }
                }
                // Consumables stop here whether or not output arrived, so they never get a gear
                // rarity.
                return;
            }
            // From here on, only crafts that produced a new item object count. Output merged into
            // an existing stack gives no skill.
            if (fresh.Count == 0) return;

            // Crafted bags only raise the profession that gates them.
            var bagDef = InventoryExt.Bags.Def(prefab);
            if (bagDef?.Crafted == true && Gated.TryGetValue(prefab, out var bagProf)) {
                // The gate's minimum skill is what is passed as the skill value for the skill-up.
                ProfessionSkill.SkillUp(player, bagProf.Key, bagProf.Value, Pets.PetBonus.CraftSkillFactor(player));
                return;
            }

            var item = fresh[0];
            var classified = Classify(item, recipe);
            // Gear of a profession the crafter does not know gets no rarity, binding or skill-up.
            if (classified == null || !Knows(player, classified.ToString())) return;
            float skill = Skill(player, classified.ToString());
            int pl = ValheimMMO.Core.ProgressionData.Get(player).Level;
            ProfessionOfGear(prefab, out int gearMinSkill);   // the recipe's own gate raises the bar above the zone math
            foreach (var it in fresh) if (!Loot.LootRoller.HasRarity(it)) {   // items that already have a rarity keep it
                int tier = Loot.LootRoller.EstimateTier(it);   // zone tier
                var result = CraftedRarity(skill + RarityPerk(player, classified.ToString(), it), pl, tier, gearMinSkill);
                // Weapons roll for their skill's role, armor for the crafter's class.
                var targetRole = it.IsWeapon() ? Loot.ItemRoles.RoleOfSkill(it.m_shared.m_skillType)
                    : Loot.ItemRoles.RoleOfClass(ValheimMMO.Core.ProgressionData.Get(player).ClassId);
                Loot.LootRoller.ApplyRarity(it, result, tier, targetRole);
                Loot.Binding.Assign(it, "craftedGear");
                if (result > Rarity.Common) player.Message(MessageHud.MessageType.Center, "Crafted: " + Loot.ItemCodec.DisplayName(it));
            }
            // One skill-up per craft, sized from the first new item, however many items the craft
            // produced.
            ProfessionSkill.SkillUp(player, classified.ToString(), ProfessionData.GearSkill(item, Loot.LootRoller.EstimateTier(item)), Pets.PetBonus.CraftSkillFactor(player));
            MaybeRefund(player, classified.ToString(), recipe);   // last: the refund must not disturb the fresh snapshot diff above
        }

        /// <summary>Uses one catalyst of the profession's kind from the inventory; false if none.</summary>
        private static bool TryUseCatalyst(Player p, CraftProfession prof) {
            // Professions without a catalyst entry always get false.
            if (!Catalyst.TryGetValue(prof, out string prefab)) return false;
            var prefabItem = ObjectDB.instance?.GetItemPrefab(prefab);
            if (prefabItem == null) return false;
            string display = prefabItem.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            // Counted and removed by the item's shared name, so any stack with that name can
            // supply the catalyst.
            if (p.GetInventory().CountItems(display) <= 0) return false;
            p.GetInventory().RemoveItem(display, 1);
            p.Message(MessageHud.MessageType.TopLeft, "<color=#5fd35f>Catalyst used: " + Localization.instance.Localize(display) + "</color>");
            return true;
        }
    }
}
