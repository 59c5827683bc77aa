/*
 * Defines the fixed questline reward items and everything needed to register, build, recognise and
 * apply them. Once vanilla prefabs load, AddItems turns each entry of All into a cloned and
 * recoloured prefab. On clients, Tick renders their icons later, once a menu or local player
 * exists. Create builds an item instance by writing rarity, tier, role, a marker id, stats and an
 * item level into the item's custom data, then binds it on pickup. DefOf maps an item back to its
 * Def through that marker or its prefab name, and both the cached effect sums in ItemFx and the
 * tooltip postfix depend on it. Equip and unequip postfixes for the local player clear that cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using HarmonyLib;
using ValheimMMO.Classes;
using static ValheimMMO.Classes.MasteryTrees;
using ValheimMMO.Core;
using ValheimMMO.Stats;
using ValheimMMO.World;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Unique questline drops. Built the same way NamedItems is: one definition table and one
    /// Build path, so every quest piece gets the same look/stats handling. These are FIXED pieces
    /// and skip LootRoller.
    /// </summary>
    [HarmonyPatch]
    public static class QuestRewards
    {
        /// <summary>
        /// Custom-data key that Create fills with the Def Id for non-named pieces, and that DefOf
        /// reads first when resolving an item.
        /// </summary>
        public const string KeyReward = "ValheimMMO.QuestReward";
        /// <summary>
        /// Prefix for non-named reward prefabs; DefOfPrefab strips it to recover the Id, so an Id
        /// must equal the remainder exactly.
        /// </summary>
        public const string PrefabPrefix = "MMO_QuestReward_";
        public const int ItemLevelBonus = 6;

        // === Definition record ==========================================================
        /// <summary>
        /// One quest piece. Stat VALUES are fed through <see cref="LootRoller.Budget"/>/<see cref="LootRoller.StatCost"/>,
        /// so a listed number is a share of the item's budget. <see cref="EffectText"/> is display-only;
        /// the reward's behaviour lives in <see cref="Effects"/>.
        /// </summary>
        public class Def
        {
            /// <summary>
            /// Used as the prefab-name suffix and as the marker value in custom data; Get matches
            /// it with exact string equality, so Ids in All must be unique or later duplicates are
            /// never found.
            /// </summary>
            public string Id;
            /// <summary>
            /// Compared against the player's progression class id in ItemFx, so effects only count
            /// when it matches exactly; also looked up in ClassRegistry for tooltips, role fallback
            /// and the proficiency warning.
            /// </summary>
            public string ClassId;
            public string Branch;                       // branch name, display only
            public string Base;                         // vanilla prefab the look + power derive from
            public string Name;
            public string Lore;
            public string Tint;                         // restrained recolor hex
            public string EffectText;                   // tooltip "when equipped" line
            /// <summary>
            /// When this is Normal on a non-named Def, Create stores the class's role from
            /// ItemRoles instead.
            /// </summary>
            public ItemRole Role;
            // The fields below are only read by the Named path - a plain questline reward leaves
            // them at their defaults.
            public bool Named;                          // item named MMO_Named_<Id>
            /// <summary>
            /// AddItem and JewelryKindOf branch on this; the questline entries in All leave it
            /// null, so they take the non-jewelry path.
            /// </summary>
            public string Kind;                         // weapon category / armor slot / neck / ring / trinket
            public string ArmorWeight;                  // Cloth|Light|Medium|Heavy weight class for armor prefixes
            /// <summary>
            /// Feeds both the base item level in Create and the power scaling and prefab tier in
            /// AddItem.
            /// </summary>
            public int Tier = 2;
            public float PowerFactor = 1f;              // scale on the tier band
            /// <summary>
            /// Create clamps this to the range 0 to 0.15, so for example 0.2 gives only a 15%
            /// larger budget.
            /// </summary>
            public float BudgetBonus;                   // fraction above base budget
            public string Proc;                         // mastery proc id, listed on the item too
            public string OnUse;                        // action id, routed through the binder
            public string Zone;                         // headline zone
            public bool Signature;                      // gets a fixed gem roll
            public string SetId;
            public string BossName;
            /// <summary>
            /// Cast to int in Create: it is stored as a number and each step adds two item levels
            /// to the base.
            /// </summary>
            public Rarity Rarity = Rarity.Rare;
            public readonly List<NamedItems.Source> Sources = new List<NamedItems.Source>();
            public readonly List<string> ItemEffects = new List<string>();     // stat-effect templates
            public readonly Dictionary<StatType, float> Stats = new Dictionary<StatType, float>();
            /// <summary>
            /// Summed per Kind and Key by ItemFx; PerRank here is a flat amount per piece, not
            /// multiplied by any rank.
            /// </summary>
            public readonly List<Effect> Effects = new List<Effect>();
        }

        /// <summary>
        /// Builds a Def from positional arguments, reading stats as alternating StatType and float
        /// entries.
        /// </summary>
        static Def D(string id, string cls, string branch, string baseItem, ItemRole role, string name,
            string tint, string lore, string effect, object[] stats, params Effect[] fx)
        {
            var d = new Def { Id = id, ClassId = cls, Branch = branch, Base = baseItem, Role = role,
                Name = name, Tint = tint, Lore = lore, EffectText = effect };
            // Stepping in pairs and requiring i + 1 to be in range means a trailing unpaired entry
            // is ignored; each value must be a boxed float literal (0.40f), because unboxing a
            // boxed int or double to float throws.
            for (int i = 0; i + 1 < stats.Length; i += 2)
                d.Stats[(StatType)stats[i]] = (float)stats[i + 1];
            // AddRange keeps the given order; the effects are only ever summed, so their order
            // does not matter.
            d.Effects.AddRange(fx);
            return d;
        }

        /// <summary>
        /// Shorthand for an Effect whose amount goes into PerRank.
        /// </summary>
        static Effect E(Fx kind, string key, float value) =>
            new Effect { Kind = kind, Key = key, PerRank = value };

        /// <summary>
        /// Only wraps params into an array so the pair list reads as one argument to D.
        /// </summary>
        static object[] S(params object[] pairs) => pairs;

        // === The quest pieces ============================================================
        static Def Cloth(Def d)
        {
            // Mutates and returns the same Def, so it can wrap a D call inline inside the list
            // initialiser.
            d.ArmorWeight = "Cloth";
            return d;
        }

        /// <summary>
        /// Every entry here leaves Named false, so these get PrefabPrefix names, the KeyReward
        /// marker and EffectLines tooltips; the Tier, Rarity, PowerFactor and BudgetBonus defaults
        /// apply throughout.
        /// </summary>
        public static readonly List<Def> All = new List<Def>
        {
            // --- Warrior ------------------------------------------------------------------
            D("bloodoath_cleaver", "warrior", "Berserker", "Battleaxe", ItemRole.Melee,
                "Bloodoath Cleaver", "#b8322a",
                "Sworn on blood at Torvald's fire. It drinks the anger of the one who swings it.",
                "Cleave deals 15% more damage. +8% Rage generation.",
                S(StatType.Strength, 0.40f, StatType.Crit, 0.30f, StatType.Haste, 0.30f),
                new Effect { Kind = Fx.AbilityDamage, Key = "Cleave", PerRank = 15 },
                new Effect { Kind = Fx.ResourceGain, Key = "", PerRank = 8 }),
            D("hearthguard_bulwark", "warrior", "Shieldbearer", "ShieldIronTower", ItemRole.Melee,
                "Hearthguard Bulwark", "#8fa3b8",
                "Its rim is scarred by every raid it turned from the Meadows Camp.",
                "Take 4% less damage. Second Wind heals 10% more of your max health.",
                S(StatType.Stamina, 0.55f, StatType.Armor, 0.45f),
                new Effect { Kind = Fx.DamageTaken, Key = "", PerRank = 4 },
                new Effect { Kind = Fx.AbilityHeal, Key = "SecondWind", PerRank = 10 }),
            D("sagasinger_helm", "warrior", "Skald", "HelmetIron", ItemRole.Melee,
                "Saga-Singer's Helm", "#e0b040",
                "Every dent in it is a verse. The skalds say it hums before a battle.",
                "Battle Cry lasts 4s longer and gives 6% more damage.",
                S(StatType.Strength, 0.40f, StatType.Haste, 0.30f, StatType.Stamina, 0.30f),
                new Effect { Kind = Fx.BuffDuration, Key = "BattleCry", PerRank = 4 },
                new Effect { Kind = Fx.AbilityDamage, Key = "BattleCry", PerRank = 6 }),

            // --- Ranger -------------------------------------------------------------------
            D("longwatch_bow", "ranger", "Huntsman", "BowHuntsman", ItemRole.Ranged,
                "Longwatch Bow", "#7aa33a",
                "Strung with a hair from the white stag. It waits as patiently as its archer.",
                "+10% critical damage. Hunter's Focus lasts 3s longer.",
                S(StatType.Agility, 0.40f, StatType.Crit, 0.30f, StatType.Hit, 0.30f),
                new Effect { Kind = Fx.CritDamage, Key = "", PerRank = 10 },
                new Effect { Kind = Fx.BuffDuration, Key = "HuntersFocus", PerRank = 3 }),
            D("snarewright_leggings", "ranger", "Trapper", "ArmorRootLegs", ItemRole.Ranged,
                "Snarewright's Leggings", "#8b5a2b",
                "Root-woven and silent. The prey never hears you until the snare closes.",
                "Evasion lasts 2s longer. +8% damage against targets above 80% health.",
                S(StatType.Agility, 0.40f, StatType.Stamina, 0.30f, StatType.Armor, 0.30f),
                new Effect { Kind = Fx.BuffDuration, Key = "Evasion", PerRank = 2 },
                new Effect { Kind = Fx.OpenerDamage, Key = "", PerRank = 8 }),
            D("galecaller_spear", "ranger", "Wayfarer", "SpearElderbark", ItemRole.Ranged,
                "Galecaller Spear", "#8fd0e8",
                "Cut from a tree the wind never stopped bending. It wants to be moving.",
                "Dash goes 20% further and costs 5 less Energy.",
                S(StatType.Agility, 0.40f, StatType.Haste, 0.30f, StatType.Crit, 0.30f),
                new Effect { Kind = Fx.DashDistance, Key = "", PerRank = 20 },
                new Effect { Kind = Fx.AbilityCost, Key = "Dash", PerRank = 5 }),

            // --- Runeguard ----------------------------------------------------------------
            D("runewarded_shield", "runeguard", "Bulwark", "ShieldBanded", ItemRole.Melee,
                "Runewarded Shield", "#7f8fa6",
                "Hakon cut the warding runes himself, one for every friend it must cover.",
                "Take 3% less damage. Rune Armor lasts 3s longer.",
                S(StatType.Stamina, 0.55f, StatType.Armor, 0.45f),
                new Effect { Kind = Fx.DamageTaken, Key = "", PerRank = 3 },
                new Effect { Kind = Fx.BuffDuration, Key = "Rune Armor", PerRank = 3 }),
            D("mendrune_maul", "runeguard", "Mender", "MaceIron", ItemRole.Caster,
                "Mendrune Maul", "#8ee08e",
                "A healer's hammer: the rune on its head closes wounds as often as it opens them.",
                "+6% healing done. Mending Rune costs 3 less Mana.",
                S(StatType.Intellect, 0.40f, StatType.Mastery, 0.30f, StatType.Haste, 0.30f),
                new Effect { Kind = Fx.HealingDone, Key = "", PerRank = 6 },
                new Effect { Kind = Fx.AbilityCost, Key = "Mending Rune", PerRank = 3 }),
            D("stormbrand_blade", "runeguard", "Thunderguard", "SwordIron", ItemRole.Melee,
                "Stormbrand Blade", "#7fa8ff",
                "Quenched in a thunderstorm on the bog. The runes on the fuller still crackle.",
                "Rune Strike deals 15% more damage and its cooldown is 1s shorter.",
                S(StatType.Strength, 0.40f, StatType.Crit, 0.30f, StatType.Hit, 0.30f),
                new Effect { Kind = Fx.AbilityDamage, Key = "Rune Strike", PerRank = 15 },
                new Effect { Kind = Fx.AbilityCooldown, Key = "Rune Strike", PerRank = 1 }),

            // --- Volva --------------------------------------------------------------------
            Cloth(D("nornthread_robe", "volva", "Seer", "ArmorRootChest", ItemRole.Caster,
                "Norn-Thread Robe", "#c8b8ff",
                "Woven from threads Groa swears she took from the Norns' own loom.",
                "Life Thread heals 15% more. +5% Mana regeneration.",
                S(StatType.Intellect, 0.40f, StatType.Mastery, 0.30f, StatType.Stamina, 0.30f),
                new Effect { Kind = Fx.AbilityHeal, Key = "Life Thread", PerRank = 15 },
                new Effect { Kind = Fx.ResourceGain, Key = "", PerRank = 5 })),
            D("rotwhisper_knife", "volva", "Hexer", "KnifeChitin", ItemRole.Caster,
                "Rotwhisper Knife", "#7cbf5a",
                "It whispers the names of the dead it has cut. Curses come easier with it in hand.",
                "Hex Bolt deals 12% more damage and Wither 15% more.",
                S(StatType.Intellect, 0.40f, StatType.Crit, 0.30f, StatType.Haste, 0.30f),
                new Effect { Kind = Fx.AbilityDamage, Key = "Hex Bolt", PerRank = 12 },
                new Effect { Kind = Fx.AbilityDamage, Key = "Wither", PerRank = 15 }),
            Cloth(D("spiritward_hood", "volva", "Wardweaver", "HelmetRoot", ItemRole.Caster,
                "Spiritward Hood", "#a8e8ff",
                "The ancestors stand close to whoever wears it, and turn the blows aside.",
                "Spirit Ward absorbs 15% more. Take 2% less damage.",
                S(StatType.Intellect, 0.40f, StatType.Stamina, 0.30f, StatType.Armor, 0.30f),
                new Effect { Kind = Fx.AbilityHeal, Key = "Spirit Ward", PerRank = 15 },
                new Effect { Kind = Fx.DamageTaken, Key = "", PerRank = 2 })),

            // --- Stormcaller --------------------------------------------------------------
            D("cinderbrand", "stormcaller", "Pyromancer", "SwordIron", ItemRole.Caster,
                "Cinderbrand", "#ff7a30",
                "A blade that never cools. Vigdis lit its first fire with a single word.",
                "Firebolt deals 10% more damage and Ignite 15% more.",
                S(StatType.Intellect, 0.40f, StatType.Crit, 0.30f, StatType.Haste, 0.30f),
                new Effect { Kind = Fx.AbilityDamage, Key = "Firebolt", PerRank = 10 },
                new Effect { Kind = Fx.AbilityDamage, Key = "Ignite", PerRank = 15 }),
            Cloth(D("rimewoven_leggings", "stormcaller", "Frostweaver", "ArmorRootLegs", ItemRole.Caster,
                "Rimewoven Leggings", "#9fdcff",
                "Frost gathers on them even by the fire. Blows land softer on cold flesh.",
                "Frost Lance deals 10% more damage. Rime Shell absorbs 15% more.",
                S(StatType.Intellect, 0.40f, StatType.Stamina, 0.30f, StatType.Armor, 0.30f),
                new Effect { Kind = Fx.AbilityDamage, Key = "Frost Lance", PerRank = 10 },
                new Effect { Kind = Fx.AbilityHeal, Key = "Rime Shell", PerRank = 15 })),
            D("stormfang", "stormcaller", "Stormborn", "KnifeChitin", ItemRole.Caster,
                "Stormfang", "#c9a8ff",
                "A fang of the thunder itself, the galdr chanters say. It never sits still in the hand.",
                "Thunderclap deals 12% more damage and Chain Lightning 10% more.",
                S(StatType.Intellect, 0.40f, StatType.Haste, 0.30f, StatType.Crit, 0.30f),
                new Effect { Kind = Fx.AbilityDamage, Key = "Thunderclap", PerRank = 12 },
                new Effect { Kind = Fx.AbilityDamage, Key = "Chain Lightning", PerRank = 10 }),
        };

        // === References / lookup =========================================================
        public static Def Get(string id) => id != null ? All.FirstOrDefault(d => d.Id == id) : null;

        /// <summary>Named pieces live in the <c>MMO_Named_</c> namespace, plain questline rewards
        /// under <see cref="PrefabPrefix"/>.</summary>
        public static string PrefabName(Def d) => (d.Named ? "MMO_Named_" : PrefabPrefix) + d.Id;

        /// <summary>
        /// Reverse of PrefabName: the questline prefix is tried first, then the named prefix; any
        /// other name, or a matching prefix whose remainder is not a known Id, gives null.
        /// </summary>
        public static Def DefOfPrefab(string prefab)
        {
            if (prefab == null) return null;
            if (prefab.StartsWith(PrefabPrefix, StringComparison.Ordinal))
                return Get(prefab.Substring(PrefabPrefix.Length));
            return prefab.StartsWith("MMO_Named_", StringComparison.Ordinal)
                ? Get(prefab.Substring("MMO_Named_".Length)) : null;
        }

        /// <summary>
        /// Custom-data markers take priority over the prefab name: when either key is present its
        /// value decides alone, and an unknown id returns null without falling back to the prefab.
        /// </summary>
        public static Def DefOf(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            if (item.m_customData.TryGetValue(KeyReward, out var id) || item.m_customData.TryGetValue("ValheimMMO.Named", out id))
                return Get(id);
            // Items without a drop prefab give a null name, which DefOfPrefab turns into null.
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            return DefOfPrefab(prefab);
        }

        /// <summary>
        /// Also counts shoulders and boots, so AddItem gives those kinds the light single-stack
        /// Misc setup, while JewelryKindOf maps them to None.
        /// </summary>
        static bool IsJewelryKind(string kind) =>
            kind == "neck" || kind == "ring" || kind == "trinket" || kind == "shoulders" || kind == "boots";

        /// <summary>Which jewelry slot a prefab is for (Kind "neck"/"ring"/"trinket"), else None.</summary>
        public static JewelryKind JewelryKindOf(string prefab)
        {
            // Only the named namespace is considered; a questline prefix returns None even if its
            // Def had a jewelry Kind.
            if (prefab == null || !prefab.StartsWith("MMO_Named_", StringComparison.Ordinal)) return JewelryKind.None;
            // An unknown Id makes Get return null, and the null-conditional turns that into a null
            // Kind that falls through to default.
            switch (Get(prefab.Substring("MMO_Named_".Length))?.Kind)
            {
                case "neck": return JewelryKind.Neck;
                case "ring": return JewelryKind.Ring;
                case "trinket": return JewelryKind.Trinket;
                default: return JewelryKind.None;
            }
        }

        // === Build path ===================================================================
        /// <summary>
        /// The one construction path. Stats are shares of the tier budget; the item level is raised
        /// to at least +6 and stepped up until its budget clears the bonus-adjusted one.
        /// </summary>
        public static ItemDrop.ItemData Create(Def d, int sourceLevels = 0)
        {
            // Returns null rather than throwing both for a null Def and for a prefab AddItem never
            // registered, so callers must check the result.
            if (d == null) return null;
            var item = ItemCodec.NewItem(PrefabName(d), 1, 1);
            if (item == null)
            {
                Plugin.Log.LogWarning($"Quest rewards: prefab {PrefabName(d)} isn't registered");
                return null;
            }

            // Rarity is written as its integer value in invariant digits, matching how the enum
            // cast is read back elsewhere.
            item.m_customData["ValheimMMO.Rarity"] = ((int)d.Rarity).ToString();
            item.m_customData["ValheimMMO.Tier"] = d.Tier.ToString();
            // For example, a non-named Def with Role Normal and a class whose role is Caster gets
            // Caster written here; named pieces keep Normal.
            item.m_customData["ValheimMMO.Role"] = (d.Role == ItemRole.Normal && !d.Named
                ? ItemRoles.RoleOfClass(d.ClassId) : d.Role).ToString();
            // A named piece keeps the NAMED marker; a questline reward keeps its own marker.
            item.m_customData[d.Named ? "ValheimMMO.Named" : KeyReward] = d.Id;
            // Proc and OnUse keys are written only when set, so their absence means the item has
            // none.
            if (!string.IsNullOrEmpty(d.Proc)) item.m_customData["ValheimMMO.Proc"] = d.Proc;
            if (!string.IsNullOrEmpty(d.OnUse)) item.m_customData["ValheimMMO.OnUse"] = d.OnUse;
            if (d.ItemEffects.Count > 0) ItemEffects.Put(item, d.ItemEffects);

            // The level floor for the tier plus two per rarity step; the loop below adds bonus
            // levels on top of this.
            int baseLevel = Zones.ItemLevelForTier(d.Tier) + 2 * (int)d.Rarity;
            // Caller-supplied bonus levels are limited to the reforge ceiling, and negative values
            // become zero.
            sourceLevels = Mathf.Clamp(sourceLevels, 0, Reforge.MaxItemLevelBonus);
            // Target budget: the budget at base plus source levels, raised by the clamped bonus
            // fraction, so a BudgetBonus of 0.10 asks for 10% more than that level alone would
            // give.
            float budget = LootRoller.Budget(baseLevel + sourceLevels, item) * (1f + Mathf.Clamp(d.BudgetBonus, 0f, 0.15f));
            // Step up from the floor until the level's budget clears this one.
            int itemLevel = Mathf.Max(6, sourceLevels);
            while (itemLevel < Reforge.MaxItemLevelBonus && LootRoller.Budget(baseLevel + itemLevel, item) < budget) itemLevel++;
            // If the ceiling is reached before the target is met, the budget is cut down to what
            // the final level supports, so stats never exceed the recorded item level.
            budget = Mathf.Min(budget, LootRoller.Budget(baseLevel + itemLevel, item));
            // The chosen level bonus is at least 6 (or sourceLevels when larger), and no higher
            // than the reforge ceiling unless sourceLevels already was.
            item.m_customData["ValheimMMO.ItemLevelBonus"] = itemLevel.ToString();

            foreach (var kv in d.Stats)
            {
                // Each share of the budget is divided by the stat's cost and rounded, with at
                // least 1; for example, a budget of 100, a share of 0.40 and a cost of 2 give 20.
                float v = Mathf.Max(1f, Mathf.Round(budget * kv.Value / LootRoller.StatCost(kv.Key)));
                // Stored with invariant culture so a decimal point is written the same way in
                // every locale.
                item.m_customData["ValheimMMO.Stat." + kv.Key] = v.ToString(CultureInfo.InvariantCulture);
            }
            // Called after all stat keys are written, so it sees the full stat set.
            SlotRebalance.Mark(item);

            // Only Defs flagged Signature get the fixed gem roll; none of the entries in All set
            // it.
            if (d.Signature) Gems.RollFixed(item);

            // Fixed pieces bind on pickup.
            Binding.Set(item, BindType.Pickup);
            // The item leaves Create bound on pickup, with every marker, stat and level already in
            // custom data.
            return item;
        }

        // === Registration =================================================================
        /// <summary>
        /// Module registration entry point. Pieces are built once vanilla prefabs are available.
        /// </summary>
        public static void Register()
        {
            // Registration is deferred: nothing can be cloned until the vanilla base prefabs
            // exist.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        static void AddItems()
        {
            // Unsubscribing first makes the build run once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            // Counts only the Defs whose AddItem returned true, for the summary log below.
            int ok = 0;
            foreach (var d in All)
            {
                // Each Def is isolated: an exception is logged and the loop moves on, so one bad
                // entry does not block the rest.
                try { if (AddItem(d)) ok++; }
                catch (Exception e) { Plugin.Log.LogWarning($"Quest rewards: {d.Id} failed: {e.Message}"); }
            }
            // Tick reads this flag; a server never sets it, so no icon rendering happens there.
            _iconsPending = !Automation.TestBridge.IsServer;      // client-only
            Plugin.Log.LogInfo($"Quest rewards: {ok} item prefabs registered");
        }

        static bool AddItem(Def d)
        {
            // The Def's Base must name a vanilla prefab; if it is missing, the piece is skipped
            // and not counted.
            var basePrefab = PrefabManager.Instance.GetPrefab(d.Base);
            if (basePrefab == null)
            {
                Plugin.Log.LogWarning($"Quest rewards: base prefab {d.Base} not found for {d.Id}");
                return false;
            }

            string prefabName = PrefabName(d);
            // The clone is a new prefab copied from Base, so changes to its shared data leave the
            // vanilla item untouched.
            var clone = new CustomItem(prefabName, d.Base);
            var data = clone.ItemDrop.m_itemData;
            var shared = data.m_shared;

            shared.m_name = d.Name;
            // The lore is shown quoted, in italics and colour, as the item description.
            shared.m_description = "<color=#d8c8a0><i>\"" + d.Lore + "\"</i></color>";
            // Zero trade value, quality locked to 1, and set fields cleared so the base item's set
            // bonus does not carry over to the clone.
            shared.m_value = 0;
            shared.m_maxQuality = 1;
            shared.m_setName = "";
            shared.m_setSize = 0;
            shared.m_setStatusEffect = null;

            // The jewelry branch replaces type, stack, weight and durability; the other branch
            // keeps the base's type and only rescales its power.
            if (IsJewelryKind(d.Kind))
            {
                // Necklace/ring/trinket: light, single-stack, no durability
                shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                shared.m_maxStackSize = 1;
                shared.m_weight = 0.2f;
                shared.m_useDurability = false;
                shared.m_teleportable = true;
            }
            else
            {
                // Scale the cloned piece's power to the tier band; the base's power stays on failure.
                try { Legendaries.ScaleToBest(d.Tier, data, d.PowerFactor); }
                catch (Exception e) { Plugin.Log.LogWarning($"Quest rewards: power of {prefabName} kept from {d.Base}: {e.Message}"); }
            }

            // Per-reward restrained recolor on the CLONE's own materials (never the shared
            // base materials).
            if (!Core.Headless.Is)
                try
                {
                    var cache = new Dictionary<Material, Material>();        // shared armor+weapon mats dedup
                    foreach (var r in clone.ItemPrefab.GetComponentsInChildren<Renderer>(true))
                    {
                        // Particle renderers are matched by type name and left untinted.
                        if (r.GetType().Name == "ParticleSystemRenderer") continue;
                        // The array is copied, edited and assigned back, because editing the
                        // returned array alone does not change the renderer.
                        var mats = r.sharedMaterials;
                        for (int i = 0; i < mats.Length; i++) mats[i] = Tinted(mats[i], d, cache);
                        r.sharedMaterials = mats;
                    }
                    // The armour material is tinted through the same cache, so if it is one of the
                    // renderer materials it reuses that tinted copy.
                    if (shared.m_armorMaterial != null) shared.m_armorMaterial = Tinted(shared.m_armorMaterial, d, cache);
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Quest rewards: recolor of {prefabName} failed: {e.Message}"); }
            // Runs after tinting and before registration with ItemManager.
            ClassSetModels.DressClone(clone.ItemPrefab, d.Base);
            ItemManager.Instance.AddItem(clone);

            // Records the prefab's tier with LootRoller under the final prefab name.
            LootRoller.SetPrefabTier(prefabName, d.Tier);

            var cls = ClassRegistry.Get(d.ClassId);
            // A failed proficiency check only logs a warning; the item stays registered and
            // AddItem still returns true.
            if (cls != null && !IsJewelryKind(d.Kind) && Proficiency.Check(cls, data, true) == Proficiency.Use.No)
                Plugin.Log.LogWarning($"Quest rewards: {cls.Name}s can't use {d.Base} ({d.Id})");
            return true;
        }

        /// <summary>
        /// Returns one tinted copy per source material per call site cache, so repeated materials
        /// share a single instance.
        /// </summary>
        static Material Tinted(Material m, Def d, Dictionary<Material, Material> cache)
        {
            if (m == null) return null;
            if (cache.TryGetValue(m, out var recolored)) return recolored;
            // The parse result is ignored; the Tint strings must be valid HTML colours for the
            // blend to be meaningful.
            ColorUtility.TryParseHtmlString(d.Tint, out var tint);
            var inst = new Material(m) { name = m.name + "_questreward" };
            // Moves the base colour 30% of the way toward the tint, so most of the original look
            // remains.
            if (inst.HasProperty("_Color")) inst.color = Color.Lerp(inst.color, tint, 0.30f);
            if (inst.HasProperty("_EmissionColor"))
            {
                inst.EnableKeyword("_EMISSION");
                // A faint glow at 12% of the tint colour, applied only on shaders that expose an
                // emission colour.
                inst.SetColor("_EmissionColor", tint * 0.12f);
            }
            cache[m] = inst;
            return inst;
        }

        /// <summary>
        /// Set by AddItems on clients and cleared by the first Tick that runs, so icons are
        /// rendered once.
        /// </summary>
        static bool _iconsPending;

        /// <summary>Portrait icons: a prefab added after ZNetScene never gets one on its own.
        /// Client/menu only.</summary>
        public static void Tick()
        {
            // Waits until either the start menu or a local player exists before rendering.
            if (!_iconsPending || (FejdStartup.instance == null && Player.m_localPlayer == null)) return;
            // Cleared before the loop, so a failure on one piece is logged once and never retried.
            _iconsPending = false;
            foreach (var d in All)
            {
                try
                {
                    // Looks up the registered clone by its prefab name; pieces that failed to
                    // register are skipped.
                    var item = PrefabManager.Instance.GetPrefab(PrefabName(d));
                    var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    if (drop == null) continue;
                    var icon = RenderManager.Instance.Render(item, Jotunn.Managers.RenderManager.IsometricRotation);
                    // Replaces the icon list with the single rendered icon; a null render keeps
                    // the base item's icon.
                    if (icon != null) drop.m_itemData.m_shared.m_icons = new[] { icon };
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Quest rewards: icon for {d.Id} failed: {e.Message}"); }
            }
        }

        // === Effect aggregation ============================================================
        /// <summary>Sum of the effects of this player's equipped quest gear. Only pieces of the
        /// player's own class that aren't broken count; the sums are cached for half a second.</summary>
        static Player _fxFor;
        /// <summary>
        /// Cache expiry time; Invalidate sets it to 0 so the next query always rescans.
        /// </summary>
        static float _fxUntil;
        /// <summary>
        /// Sums keyed by "Kind|Key" for the player in _fxFor, rebuilt on each rescan.
        /// </summary>
        static readonly Dictionary<string, float> FxSums = new Dictionary<string, float>();

        /// <summary>
        /// Rescans when the player changes or the half-second window has passed; other calls read
        /// only the cached sums.
        /// </summary>
        public static float ItemFx(Player p, Fx kind, string key)
        {
            if (p == null) return 0f;
            if (p != _fxFor || Time.time >= _fxUntil)
            {
                _fxFor = p;
                _fxUntil = Time.time + 0.5f;
                FxSums.Clear();
                var inv = p.GetInventory();
                var clsId = ProgressionData.Get(p).ClassId;
                if (inv != null)
                    foreach (var it in StatCalculator.EquippedGear(p, inv))
                    {
                        var d = DefOf(it);
                        // Skips gear with no Def, gear of another class and broken gear. For
                        // example, a warrior wearing the Runewarded Shield gets nothing from it.
                        if (d == null || d.ClassId != clsId || DeathSystem.IsBroken(it)) continue;
                        foreach (var e in d.Effects)
                        {
                            // An empty Key gives "DamageTaken|", so global effects and
                            // ability-specific ones never collide.
                            string k = e.Kind + "|" + e.Key;
                            // Effects of the same kind and key add up; a volva with the Spiritward
                            // Hood and another piece giving 2 DamageTaken each would get 4.
                            FxSums[k] = (FxSums.TryGetValue(k, out var s) ? s : 0f) + e.PerRank;
                        }
                    }
            }
            // Queries must pass the same Key string used in the Def, spaces included ("Rune
            // Armor"); an unmatched key returns 0.
            return FxSums.TryGetValue(kind + "|" + key, out var v) ? v : 0f;
        }

        /// <summary>Drops the cached sums so the next ItemFx query rescans the gear.</summary>
        public static void Invalidate()
        {
            // Only the expiry is reset; the cached player and sums stay until the next ItemFx call
            // rebuilds them.
            _fxUntil = 0f;
            ItemEffects.Invalidate();
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        [HarmonyPostfix]
        static void Humanoid_EquipItem(Humanoid __instance)
        {
            // Only the local player's equip clears the cache; other players' sums refresh through
            // the half-second expiry or a player switch.
            if (__instance == Player.m_localPlayer) Invalidate();
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        [HarmonyPostfix]
        static void Humanoid_UnequipItem(Humanoid __instance)
        {
            if (__instance == Player.m_localPlayer) Invalidate();
        }

        // === Tooltip =======================================================================
        // Header: "<Class name> - <Branch> path" in the class colour, then the authored effect line
        // in green.
        public static string EffectLines(Def d)
        {
            // A class missing from the registry falls back to white and the raw ClassId.
            var cls = ClassRegistry.Get(d.ClassId);
            var sb = new System.Text.StringBuilder();
            sb.Append("<color=" + (cls?.ColorHex ?? "#ffffff") + ">" + (cls?.Name ?? d.ClassId)
                + "</color> <color=#ada18c>- " + d.Branch + " path</color>\n");
            sb.Append("<color=#5fd35f>Equip: " + d.EffectText + "</color>");
            return sb.ToString();
        }

        /// <summary>
        /// Targets the six-argument GetTooltip overload; a signature change there would leave this
        /// postfix unbound.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        static void ItemData_GetTooltip(ItemDrop.ItemData item, ref string __result)
        {
            var d = DefOf(item);
            if (d == null) return;
            // Appends, so the vanilla tooltip stays intact, and named pieces use NamedItems' lines
            // instead of the class/branch header.
            __result += "\n" + (d.Named ? NamedItems.TooltipLines(d) : EffectLines(d));
        }
    }
}
