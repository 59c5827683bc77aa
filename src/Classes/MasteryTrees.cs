/*
 * Holds each class's mastery trees as static data and turns a player's saved node ranks into
 * effects. Ranks live in the player's m_customData as comma-separated id:rank strings, one per
 * class and saved spec. Ranks parses the active one, refunds it when the layout version or point
 * total no longer fits, and caches it per player until _version moves. Learn, Reset, SwitchSpec
 * and the test helpers write the save and then call Changed, which bumps _version so the next
 * Ranks, Sum and ActiveBranch calls rebuild. Sum folds the effects of every learned node into one
 * table keyed Kind|Key, and the damage, healing, cost, cooldown and stat queries read that table,
 * while Problems checks the static layout against the grid, tier and ability rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Core;
using ValheimMMO.Stats;
using ValheimMMO.UI;
using UnityEngine;

namespace ValheimMMO.Classes
{
    /// <summary>
    /// Spend a ranked point from your level on a grid of nodes. Points are level - 9, one per
    /// level. Each node has 1 to 5 ranks. A tier (row) opens every 5 points spent in the
    /// branch. The capstone sits on the branch's deepest tier.
    /// Ranks are stored as "id:rank,id:rank" under ValheimMMO.Spec{n}.{class}.
    /// </summary>
    public static class MasteryTrees
    {
        // Per point spent in a branch of the given role (see SpecRole).
        public const float DamagePerDamagePoint = 0.2f;
        /// <summary>
        /// Zero, so tank points neither add nor remove damage, but SpecDamage still multiplies by
        /// it, so a new value here takes effect without other edits.
        /// </summary>
        public const float DamagePerTankPoint = 0f;
        /// <summary>
        /// Negative, so every healer point costs damage: at 20 healer points SpecDamage gives 1 +
        /// (20 × -0.6) / 100 = 0.88.
        /// </summary>
        public const float DamagePerHealerPoint = -0.6f;
        /// <summary>
        /// Percent of max health per tank point: 10 tank points make SpecHealth 1 + 8 / 100 = 1.08.
        /// </summary>
        public const float HealthPerTankPoint = 0.8f;
        /// <summary>
        /// Healer points shave a little health: 20 of them give 1 - 4 / 100 = 0.96 from SpecHealth.
        /// </summary>
        public const float HealthPerHealerPoint = -0.2f;
        /// <summary>
        /// Percent less damage taken per tank point, added to the DamageTaken node sum in
        /// DamageTakenMultiplier before its cap applies.
        /// </summary>
        public const float TakenPerTankPoint = 0.5f;
        /// <summary>
        /// Healing percent per healer point, divided by 100 in SpecHealing: 20 healer points give
        /// 0.16.
        /// </summary>
        public const float HealingPerHealerPoint = 0.8f;

        // Points: one per level, from level 10.
        public const int FirstLevel = 10;
        /// <summary>
        /// Only TierOpensAt reads this; TotalPoints counts one point per level directly.
        /// </summary>
        public const int PointsPerLevel = 1;
        /// <summary>
        /// Points that must be spent inside one branch to open a row: row n needs n × 5 there,
        /// checked by CanLearnWith and by Problems.
        /// </summary>
        public const int PointsPerTier = 5;

        // The second spec: a one-off gold fee.
        public const int Spec2Cost = 350000;

        // A spec is a saved build; switch between two saved specs.
        private const string KeySpec = "ValheimMMO.Spec{0}.{1}"; // {0} 1 or 2, {1} class id
        /// <summary>
        /// Holds "2" when the second spec is active; any other value, or no entry, means spec 1.
        /// </summary>
        private const string KeyActiveSpec = "ValheimMMO.ActiveSpec";
        /// <summary>
        /// Only the key's presence counts as unlocked; its value is never read in this class.
        /// </summary>
        private const string KeySpec2 = "ValheimMMO.Spec2Unlocked";
        /// <summary>
        /// Paid respec count as an integer string; RespecCount hands it, with the hours since the
        /// last paid respec, to the economy rules.
        /// </summary>
        private const string KeyRespecCount = "ValheimMMO.RespecCount";
        /// <summary>
        /// Written as a double string by Reset; 0 is stored when no network instance exists.
        /// </summary>
        private const string KeyRespecTime = "ValheimMMO.RespecTime"; // server's world time, seconds
        // Versioned so a tree change can refund what's spent.
        public const int TreeVersion = 2;
        /// <summary>
        /// Holds TreeVersion as text once RefundOnTreeChange has run; both SavedOnCurrentTrees and
        /// RefundOnTreeChange compare it as a string.
        /// </summary>
        private const string KeyTreeVersion = "ValheimMMO.MasteryTreeVersion";

        /// <summary>
        /// One cell of a branch grid. Every node is built through N, which fills all fields and
        /// attaches one or two effects.
        /// </summary>
        [Serializable]
        public class Node
        {
            /// <summary>
            /// Key in the saved rank string and in the rank table; an id repeated within a class
            /// would share one saved rank, which Problems reports.
            /// </summary>
            public string Id;
            public string Name;
            /// <summary>
            /// Also fixes the grid cell in Problems' overlap check (Tier × Columns + Col) and,
            /// through TierOpensAt, the level an ability is compared against.
            /// </summary>
            public int Tier;        // row: a tier opens every 5 points spent
            public int Col;         // 0 to Columns - 1
            /// <summary>
            /// Learning stops at this rank, and a Requires link is only met once the required node
            /// reaches its own MaxRanks.
            /// </summary>
            public int MaxRanks = 1;
            public string Text;     // tooltip, written as what the node does
            public string Icon;     // an item's name, for the picture
            /// <summary>
            /// Looked up by id only inside the same branch; CanLearnWith lets the node through if
            /// no node there has that id, while Problems reports it.
            /// </summary>
            public string Requires; // a node in the same branch that leads here
            /// <summary>
            /// Decided purely by the tooltip prefix, so the text must begin with "Capstone" for
            /// Branch.Capstone and Problems to treat the node as one.
            /// </summary>
            public bool IsCapstone => Text != null && Text.StartsWith("Capstone");

            /// <summary>
            /// One or two entries from N; Sum multiplies each PerRank by the node's current rank.
            /// </summary>
            public List<Effect> Effects = new List<Effect>();
        }

        /// <summary>What a branch asks of its spec.</summary>
        public enum SpecRole { Damage, Tank, Healer }

        /// <summary>
        /// One of a class's three trees. Its Role decides which spec multipliers (SpecDamage,
        /// SpecHealth, SpecHealing, DamageTakenMultiplier) the points spent in it feed.
        /// </summary>
        [Serializable]
        public class Branch
        {
            public string Name;
            public string Icon;
            public string Description;
            /// <summary>
            /// A branch that doesn't set this keeps the enum default, Damage.
            /// </summary>
            public SpecRole Role;
            /// <summary>
            /// List order is the display order in PublicView; rank lookups go by id, not position.
            /// </summary>
            public List<Node> Nodes = new List<Node>();
            /// <summary>
            /// First node with capstone text, or null when there is none; Problems requires exactly
            /// one.
            /// </summary>
            public Node Capstone => Nodes.FirstOrDefault(n => n.IsCapstone);
        }

        /// <summary>
        /// What one rank of a node adds; Sum stores it under the key Kind|Key.
        /// </summary>
        public struct Effect
        {
            public Fx Kind;
            /// <summary>
            /// Must match exactly the key a caller passes to Sum, Has, CooldownReduction or
            /// CostReduction; kinds with no key use the empty default.
            /// </summary>
            public string Key;
            /// <summary>
            /// Behavior flags use 1 here, so Has sees a positive sum as soon as the node has a
            /// rank.
            /// </summary>
            public float PerRank;
        }

        /// <summary>
        /// Keyed by class id. For hands back these arrays themselves, so branch order here is the
        /// order PublicView and ActiveBranch's tie-break follow; the builder methods run once
        /// during static initialisation.
        /// </summary>
        private static readonly Dictionary<string, Branch[]> Trees = new Dictionary<string, Branch[]>
        {
            ["warrior"] = new[] { Berserker(), Shieldbearer(), Skald() },
            ["ranger"] = new[] { Huntsman(), Trapper(), Wayfarer() },
            ["runeguard"] = new[] { Bulwark(), Mender(), Thunderguard() },
            ["volva"] = new[] { Seer(), Hexer(), Wardweaver() },
            ["stormcaller"] = new[] { Pyromancer(), Frostweaver(), Stormborn() },
            ["thul"] = new[] { Hallsinger(), Meadbearer(), Nidskald() },
        };

        /// <summary>
        /// Grid width: Node.Col must lie in 0 to 3, which Problems checks.
        /// </summary>
        public const int Columns = 4;
        /// <summary>
        /// Problems' upper bound for Node.Tier; the shipped trees stop at tier 9.
        /// </summary>
        public const int TierLimit = 10; // highest tier any branch may use

        /// <summary>Deepest tier in the shipped trees (cached).</summary>
        private static int _maxTier = -1;

        /// <summary>
        /// Scanned across every class's nodes, not just one player's; every branch here ends on
        /// tier 9, so this evaluates to 9.
        /// </summary>
        public static int MaxTier
        {
            get
            {
                // -1 marks not yet computed; the trees are fixed once built, so a single scan is
                // kept for the rest of the run.
                if (_maxTier < 0)
                {
                    // Flattens classes to branches to nodes and takes the highest Tier.
                    _maxTier = Trees.Values.SelectMany(t => t).SelectMany(b => b.Nodes)
                                    .Max(n => n.Tier);
                }
                return _maxTier;
            }
        }

        /// <summary>
        /// Tiers are zero-based, so a deepest tier of 9 means 10 rows to draw.
        /// </summary>
        public static int Tiers => MaxTier + 1;
        /// <summary>
        /// Level at which a player who put every point into one branch reaches the tier: 9 + tier ×
        /// 5. Tier 2 gives 19, where TotalPoints is 10, exactly that row's requirement; tier 0
        /// gives 9, one level before the first point.
        /// </summary>
        public static int TierOpensAt(int tier) => FirstLevel - 1 + tier * PointsPerTier / PointsPerLevel;

        /// <summary>Node ids from before the current layout; a spec holding any of them is
        /// refunded once.</summary>
        private static readonly HashSet<string> FormerlySharedIds = new HashSet<string>
        {
            "sk_rousing", "sk_warchant", "rg_brawn", "rg_precision",
            "vo_wisdom", "vo_focus", "sc_wisdom", "sc_focus",
        };

        /// <summary>Each saved spec's spends per branch, as plain objects for a profile view.
        /// Branch order matches For().</summary>
        public static object PublicView(Dictionary<string, string> custom, string classId)
        {
            // An unknown class id gives null from For, so such a profile shows no specs.
            var branches = For(classId);
            // Null custom data also gives an empty array rather than null.
            if (branches == null || custom == null) { return Array.Empty<object>(); }
            // Ranks saved under an older tree misname their nodes; don't publish the mismatch.
            if (!SavedOnCurrentTrees(custom)) { return Array.Empty<object>(); }
            // Read from the passed dictionary rather than a Player, so it works on stored
            // profiles; anything but "2" counts as spec 1.
            int active = custom.TryGetValue(KeyActiveSpec, out string a) && a == "2" ? 2 : 1;
            var specs = new List<object>();
            // Both saved specs are considered whether or not spec 2 is unlocked; a spec with no
            // stored ranks is skipped further down.
            for (int n = 1; n <= 2; n++)
            {
                var ranks = new Dictionary<string, int>();
                // Key built from n and the passed class id, the same pattern SpecKey uses for a
                // live player.
                if (custom.TryGetValue(string.Format(KeySpec, n, classId), out string s))
                {
                    // Same id:rank format that Save writes; a malformed pair is dropped instead of
                    // failing the whole view.
                    foreach (string pair in s.Split(','))
                    {
                        var kv = pair.Split(':');
                        // Only positive ranks count, so an empty string or an entry such as id:0
                        // leaves that spec empty.
                        if (kv.Length == 2 && int.TryParse(kv[1], out int r) && r > 0)
                        {
                            // A repeated id keeps its last rank.
                            ranks[kv[0]] = r;
                        }
                    }
                }
                // A spec with nothing spent is left out, so the result may hold zero, one or two
                // specs.
                if (ranks.Count == 0) { continue; }
                // Anonymous objects for the caller to serialise: points is the spec total, each
                // branch carries its own sum, and every node of the branch is listed with ranks 0
                // when unlearned.
                specs.Add(new
                {
                    spec = n,
                    active = n == active,
                    points = ranks.Values.Sum(),
                    branches = branches.Select(b => new
                    {
                        name = b.Name,
                        role = b.Role.ToString(),
                        points = b.Nodes.Sum(nd => ranks.TryGetValue(nd.Id, out int r) ? r : 0),
                        nodes = b.Nodes.Select(nd => new
                        {
                            id = nd.Id,
                            name = nd.Name,
                            tier = nd.Tier,
                            col = nd.Col,
                            maxRanks = nd.MaxRanks,
                            ranks = ranks.TryGetValue(nd.Id, out int r) ? r : 0,
                            text = nd.Text,
                            requires = nd.Requires,
                        }).ToArray(),
                    }).ToArray(),
                });
            }
            return specs.ToArray();
        }

        /// <summary>Whether the save was written on the current tree layout. Missing means
        /// pre-versioning, i.e. version 1.</summary>
        public static bool SavedOnCurrentTrees(Dictionary<string, string> custom) =>
            custom != null && custom.TryGetValue(KeyTreeVersion, out string v)
            && v == TreeVersion.ToString();

        // ----------------------------------------------------------------- Trees

        private static Branch Berserker() => new Branch
        {
            Name = "Berserker", Icon = "AxeBronze",
            Description = "Rage-fueled offense, with one weapon or two. Hit harder the angrier you get.",
            Nodes =
            {
                N("bz_bloodstrikes", "Bloodied Strikes", 0, 0, 5, "+2% melee damage per rank", "SwordBronze", E(Fx.WeaponDamage, "Melee", 2)),
                N("bz_savagecleave", "Savage Cleave", 0, 1, 5, "Cleave deals +3% damage per rank", "Battleaxe", E(Fx.AbilityDamage, "Cleave", 3)),
                N("bz_irongrip", "Iron Grip", 0, 2, 5, "+2 Strength per rank", "MaceBronze", S(StatType.Strength, 2)),
                N("bz_seething", "Seething", 1, 0, 5, "+4% Rage generation per rank", "TrophyBoar", E(Fx.ResourceGain, "", 4)),
                N("bz_twinblades", "Twin Blades", 1, 3, 5, "With two weapons, off-hand hits deal +6% of the weapon's damage per rank (50% before, 80% at max)", "AxeIron", E(Fx.OffhandDamage, "", 6)),
                N("bz_twincleave", "Twin Cleave", 2, 0, 1, "With two weapons, Cleave strikes again with your off hand 0.25s later for 60% of its damage, at your off-hand share", "AxeBronze", E(Fx.Behavior, "Cleave.Twin", 1)),
                N("bz_flurry", "Flurry", 3, 3, 2, "With two weapons, you swing +2.5% faster per rank", "KnifeCopper", E(Fx.DualSwingSpeed, "", 2.5f), null, "bz_twinblades"),
                N("bz_twinfury", "Twin Fury", 4, 3, 1, "Each off-hand hit generates 3 Rage", "TrophyGoblinBrute", E(Fx.OffhandRage, "", 3)),
                N("bz_widearc", "Wide Arc", 2, 1, 1, "Cleave reaches 5 m around you instead of 3.5 m", "BattleaxeCrystal", E(Fx.Behavior, "Cleave.Wide", 1), null, "bz_savagecleave"),
                N("bz_redhaze", "Red Haze", 2, 2, 3, "+2% Crit and +5% critical damage per rank", "TrophyGreydwarfBrute", S(StatType.Crit, 2), E(Fx.CritDamage, "", 5)),
                N("bz_whirlingsteel", "Whirling Steel", 3, 2, 5, "Whirlwind deals +8% damage per rank", "BattleaxeCrystal", E(Fx.AbilityDamage, "Whirlwind", 8)),
                N("bz_bonebreaker", "Bone Breaker", 4, 0, 5, "+10% damage against Elites, Champions and bosses per rank", "TrophySkeleton", E(Fx.EliteDamage, "", 10)),
                N("bz_unchained", "Unchained", 4, 1, 3, "Cleave's cooldown is 1.5s shorter per rank", "TrophyDraugr", E(Fx.AbilityCooldown, "Cleave", 1.5f), null, "bz_widearc"),
                N("bz_butcher", "Butcher", 5, 0, 3, "+15% damage against targets below 30% health per rank", "TrophyWolf", E(Fx.ExecuteDamage, "", 15), null, "bz_bonebreaker"),
                N("bz_bloodletting", "Bloodletting", 5, 3, 1, "Cleave also makes the enemies it hits bleed for 30% of its damage over 6s", "Bloodbag", E(Fx.Behavior, "Cleave.Bleed", 1)),
                N("bz_rampage", "Rampage", 7, 0, 1, "A Deathblow that kills gives back its Rage and resets its cooldown", "AxeBlackMetal", E(Fx.Behavior, "Deathblow.Refund", 1), null, "bz_butcher"),
                N("bz_regen", "Enraged Regeneration", 8, 3, 3, "Killing a creature heals you for 3% of max health per rank", "Bloodbag", E(Fx.KillHeal, "", 3)),
                N("bz_bloodrage", "Bloodrage", 9, 1, 1, "Capstone: Cleave swings again 0.5s later for 50% damage, and above 80 Rage you deal +10% damage", "TrophyEikthyr",
                    E(Fx.Behavior, "Cleave.Echo", 1), E(Fx.RageDamage, "", 10), "bz_unchained"),
            },
        };

        /// <summary>
        /// Tank role: every point here raises SpecHealth and lowers DamageTakenMultiplier. Tier 1
        /// needs 5 points and tier 0 offers 5 + 5 + 3 = 13 ranks.
        /// </summary>
        private static Branch Shieldbearer() => new Branch
        {
            Name = "Shieldbearer", Icon = "ShieldBronzeBuckler",
            Description = "Unbreakable defense. Outlast anything.", Role = SpecRole.Tank,
            Nodes =
            {
                N("sb_hardened", "Hardened", 0, 1, 5, "+4 Armor per rank", "ArmorLeatherChest", S(StatType.Armor, 4)),
                N("sb_broadshoulders", "Broad Shoulders", 0, 2, 5, "+4 Stamina per rank", "ArmorTrollLeatherChest", S(StatType.Stamina, 4)),
                N("sb_rally", "Rally", 0, 3, 3, "Second Wind heals an extra 10% of max health per rank", "MeadHealthMinor", E(Fx.AbilityHeal, "SecondWind", 10)),
                N("sb_shieldslam", "Shield Slam", 1, 0, 1, "Shield Bash also weakens the target: it deals 20% less damage for 8s", "ShieldBanded", E(Fx.Behavior, "Shield Bash.Weaken", 1)),
                N("sb_bulwark", "Bulwark", 1, 1, 5, "Take 2% less damage per rank", "ShieldWood", E(Fx.DamageTaken, "", 2), null, "sb_hardened"),
                N("sb_ironhide", "Iron Hide", 2, 2, 5, "+4 Armor per rank", "ArmorBronzeChest", S(StatType.Armor, 4)),
                N("sb_lastbastion", "Last Bastion", 3, 0, 3, "Take 10% less damage per rank while below 35% health", "TrophyGreydwarf", E(Fx.LowHealthDamageTaken, "", 10)),
                N("sb_sharedbreath", "Shared Breath", 3, 3, 1, "Second Wind also heals party members within 10 m for 15% of their max health", "MeadHealthMedium", E(Fx.Behavior, "Second Wind.Group", 1), null, "sb_rally"),
                N("sb_dread", "Dread Voice", 4, 2, 3, "Intimidating Shout's cooldown is 5s shorter per rank", "TrophyGoblinShaman", E(Fx.AbilityCooldown, "Intimidating Shout", 5)),
                N("sb_warden", "Warden", 5, 1, 5, "Take 2% less damage per rank", "ShieldBanded", E(Fx.DamageTaken, "", 2), null, "sb_bulwark"),
                N("sb_retaliation", "Retaliation", 6, 0, 3, "+7% Rage generation per rank", "TrophyBjorn", E(Fx.ResourceGain, "", 7)),
                N("sb_shieldwall", "Shield Wall", 6, 3, 1, "Last Stand also shields you, absorbing damage up to 20% of your max health", "ShieldIronTower", E(Fx.Behavior, "Last Stand.Shield", 1), null, "sb_sharedbreath"),
                N("sb_fortress", "Fortress", 7, 2, 5, "+5 Stamina per rank", "ShieldIronTower", S(StatType.Stamina, 5)),
                N("sb_unyielding", "Unyielding", 9, 1, 1, "Capstone: once every 2 minutes, a killing blow leaves you at 1 health instead and readies Second Wind", "TrophyTheElder",
                    E(Fx.CheatDeath, "", 1), E(Fx.Behavior, "Second Wind.Ready", 1), "sb_warden"),
            },
        };

        /// <summary>
        /// No Role set, so Damage. sk_warchant and sk_rousing appear in FormerlySharedIds, so a
        /// spec loaded with either id for the first time is refunded once by Ranks; the BattleCry
        /// key is in AbilityIds, so Problems doesn't look it up among the class's abilities.
        /// </summary>
        private static Branch Skald() => new Branch
        {
            Name = "Skald", Icon = "TrophyEikthyr",
            Description = "War chants and sagas. Make Battle Cry legendary.",
            Nodes =
            {
                N("sk_boomingvoice", "Booming Voice", 0, 0, 3, "Battle Cry lasts 3s longer per rank", "TrophyDeer", E(Fx.BuffDuration, "BattleCry", 3)),
                N("sk_warchant", "War Chant", 0, 1, 5, "Battle Cry gives +6% more damage per rank", "TrophyGoblinShaman", E(Fx.AbilityDamage, "BattleCry", 6)),
                N("sk_rousing", "Rousing", 0, 2, 5, "+2% damage per rank", "Club", S(StatType.DamagePct, 2)),
                N("sk_inspiring", "Inspiring", 1, 0, 3, "Battle Cry generates 10 more Rage per rank", "MeadStaminaMinor", E(Fx.AbilityResource, "BattleCry", 10), null, "sk_boomingvoice"),
                N("sk_rousingverse", "Rousing Verse", 1, 3, 5, "+4% Rage generation per rank", "TrophyBoar", E(Fx.ResourceGain, "", 4)),
                N("sk_daunt", "Daunting Cry", 2, 0, 1, "Battle Cry also makes enemies within 8 m deal 10% less damage for 10s", "Lox_pelt", E(Fx.Behavior, "Battle Cry.Daunt", 1), null, "sk_inspiring"),
                N("sk_sagastrength", "Saga Strength", 2, 2, 5, "+3 Strength per rank", "TrophyLox", S(StatType.Strength, 3)),
                N("sk_resonance", "Resonance", 3, 1, 3, "Take 5% less damage per rank while Battle Cry is active", "TrophySerpent", E(Fx.BattleCryArmor, "", 5), null, "sk_warchant"),
                N("sk_fervor", "Fervor", 4, 2, 5, "+3% Haste per rank", "TrophyHatchling", S(StatType.Haste, 3)),
                N("sk_rallycry", "Rallying Cry", 5, 0, 1, "Battle Cry also heals you and your party within 15 m for 8% of max health", "MeadHealthMinor", E(Fx.Behavior, "Battle Cry.Group", 1), null, "sk_daunt"),
                N("sk_anthem", "Anthem", 6, 3, 5, "+1% Crit per rank", "TrophyFenring", S(StatType.Crit, 1)),
                N("sk_hymnofiron", "Hymn of Iron", 7, 3, 3, "+2 Armor per rank", "HelmetBronze", S(StatType.Armor, 2)),
                N("sk_leap", "Saga Leap", 8, 2, 1, "Landing from Leap gives you Battle Cry for 8s", "TrophyFenring", E(Fx.Behavior, "Leap.Cry", 1)),
                N("sk_saga", "Saga of Heroes", 9, 1, 1, "Capstone: Battle Cry gives +25% more damage, and each kill while it lasts adds 3s to it", "TrophyDragonQueen",
                    E(Fx.AbilityDamage, "BattleCry", 25), E(Fx.Behavior, "Battle Cry.Extend", 1), "sk_resonance"),
            },
        };

        /// <summary>
        /// Damage role by default. HuntersFocus is one of the compact AbilityIds keys, so Problems
        /// skips checking it against the class's ability names.
        /// </summary>
        private static Branch Huntsman() => new Branch
        {
            Name = "Huntsman", Icon = "BowHuntsman",
            Description = "Patient, deadly archery. Every arrow counts.",
            Nodes =
            {
                N("hm_keeneye", "Keen Eye", 0, 0, 5, "+2% ranged damage per rank", "Bow", E(Fx.WeaponDamage, "Ranged", 2)),
                N("hm_patience", "Patience", 0, 1, 3, "Hunter's Focus lasts 3s longer per rank", "TrophyDeer", E(Fx.BuffDuration, "HuntersFocus", 3)),
                N("hm_steadyhands", "Steady Hands", 0, 2, 5, "+2 Agility per rank", "BowFineWood", S(StatType.Agility, 2)),
                N("hm_broadheads", "Broadheads", 1, 0, 5, "+2% critical damage per rank", "ArrowFlint", E(Fx.CritDamage, "", 2), null, "hm_keeneye"),
                N("hm_deadlyaim", "Deadly Aim", 2, 2, 3, "+2% Crit per rank", "ArrowBronze", S(StatType.Crit, 2)),
                N("hm_piercing", "Piercing Shot", 2, 3, 1, "Aimed Shot's arrow also hits enemies within 5 m of the target for 50% weapon damage", "ArrowIron", E(Fx.Behavior, "Aimed Shot.Splash", 1)),
                N("hm_biggame", "Big Game", 3, 0, 5, "+10% damage against Elites, Champions and bosses per rank", "TrophyTroll", E(Fx.EliteDamage, "", 10)),
                N("hm_predator", "Predator", 3, 1, 3, "Hunter's Focus gives +10% more bow damage per rank", "TrophyWolf", E(Fx.AbilityDamage, "HuntersFocus", 10), null, "hm_patience"),
                N("hm_quickdraw", "Quick Draw", 4, 2, 5, "+2% Haste per rank", "ArrowFire", S(StatType.Haste, 2)),
                N("hm_lethalfocus", "Lethal Focus", 5, 1, 1, "Hunter's Focus also makes your next 3 arrows deal +30% damage", "MeadStaminaMinor", E(Fx.Behavior, "Hunter's Focus.Volley", 1), null, "hm_predator"),
                N("hm_trueshot", "Trueshot", 5, 3, 5, "+2% Hit per rank", "ArrowIron", S(StatType.Hit, 2)),
                N("hm_sharpshooter", "Sharpshooter", 6, 2, 3, "+2% Mastery per rank", "ArrowSilver", S(StatType.Mastery, 2)),
                N("hu_killer", "Killer Instinct", 8, 2, 1, "Killing Shot's big hit works on targets below 50% health instead of 35%", "ArrowSilver", E(Fx.Behavior, "Killing Shot.Wide", 1)),
                N("hm_killshot", "Kill Shot", 9, 1, 1, "Capstone: Aimed Shot gains an extra charge, and you deal +20% damage to targets below 30% health", "TrophyGoblinKing",
                    E(Fx.MaxCharges, "Aimed Shot", 1), E(Fx.ExecuteDamage, "", 20), "hm_lethalfocus"),
            },
        };

        /// <summary>
        /// Damage role by default. tp_huntersmark's MarkDamage is tracked per target in
        /// TargetDamageBonus, where a first hit only sets the mark.
        /// </summary>
        private static Branch Trapper() => new Branch
        {
            Name = "Trapper", Icon = "TrophyBoar",
            Description = "Survive in the wild and mark your prey.",
            Nodes =
            {
                N("tp_weathered", "Weathered", 0, 0, 5, "+6 Stamina per rank", "CapeDeerHide", S(StatType.Stamina, 6)),
                N("tp_evasive", "Evasive", 0, 1, 3, "Evasion lasts 2s longer per rank", "CapeTrollHide", E(Fx.BuffDuration, "Evasion", 2)),
                N("tp_forager", "Forager", 0, 3, 5, "Killing a creature heals you for 2% of max health per rank", "Raspberry", E(Fx.KillHeal, "", 2)),
                N("tp_snarecraft", "Snare Craft", 1, 1, 3, "Evasion costs 9 less Energy per rank", "TrophyNeck", E(Fx.AbilityCost, "Evasion", 9), null, "tp_evasive"),
                N("tp_thickfurs", "Thick Furs", 1, 2, 3, "Take 2% less damage per rank", "WolfPelt", E(Fx.DamageTaken, "", 2)),
                N("tp_venommark", "Venomous Mark", 2, 0, 1, "Hunter's Mark also poisons the target for 30% weapon damage over 6s", "ArrowPoison", E(Fx.Behavior, "Hunter's Mark.Venom", 1)),
                N("tp_scavenger", "Scavenger", 2, 3, 5, "+5% Energy regeneration per rank", "Blueberries", E(Fx.ResourceGain, "", 5)),
                N("tp_splitshot", "Split Shot", 3, 3, 5, "Multi-Shot deals +10% damage per rank", "ArrowFlint", E(Fx.AbilityDamage, "Multi-Shot", 10)),
                N("tp_volatile", "Volatile Powder", 4, 0, 5, "Explosive Trap deals +10% damage per rank", "Tar", E(Fx.AbilityDamage, "Explosive Trap", 10)),
                N("tp_burningground", "Burning Ground", 5, 0, 1, "Explosive Trap leaves fire: enemies within 3 m take 20% of its damage each second for 4s", "SurtlingCore", E(Fx.Behavior, "Explosive Trap.Burn", 1), null, "tp_volatile"),
                N("tp_evasiontrap", "Parting Snare", 6, 1, 1, "Evasion also drops a trap at your feet that explodes for half of Explosive Trap's damage", "Resin", E(Fx.Behavior, "Evasion.Trap", 1), null, "tp_snarecraft"),
                N("tp_wary", "Wary", 6, 2, 3, "Take 8% less damage per rank while below 35% health", "TrophyGreydwarfShaman", E(Fx.LowHealthDamageTaken, "", 8), null, "tp_thickfurs"),
                N("tp_ambush", "Ambush", 7, 0, 5, "+6% damage against targets above 80% health per rank", "TrophyDeathsquito", E(Fx.OpenerDamage, "", 6)),
                N("tp_huntersmark", "Hunter's Mark", 9, 1, 1, "Capstone: your hits mark targets for 8s; marked targets take +15% damage from you", "TrophyBonemass",
                    E(Fx.MarkDamage, "", 15), null, "tp_evasiontrap"),
            },
        };

        /// <summary>
        /// Damage role by default. wf_hitandrun's DashBuffDamage applies in TargetDamageBonus only
        /// while the buff with id hitandrun is active.
        /// </summary>
        private static Branch Wayfarer() => new Branch
        {
            Name = "Wayfarer", Icon = "TrophyDeer",
            Description = "Speed and mobility. Never stand still.",
            Nodes =
            {
                N("wf_lightstep", "Light Step", 0, 0, 5, "+3% movement speed per rank", "ArmorRagsLegs", S(StatType.MoveSpeed, 3)),
                N("wf_longstride", "Long Stride", 0, 1, 3, "Dash goes 15% further per rank", "TrophyDeer", E(Fx.DashDistance, "", 15)),
                N("wf_nimble", "Nimble", 0, 2, 5, "+3 Agility per rank", "KnifeFlint", S(StatType.Agility, 3)),
                N("wf_windrunner", "Wind Runner", 1, 0, 5, "+4% Energy regeneration per rank", "Feathers", E(Fx.ResourceGain, "", 4)),
                N("wf_fleetfoot", "Fleet Foot", 1, 1, 1, "Dash also makes you take 50% less damage for 2s", "TrophyHare", E(Fx.Behavior, "Dash.Evade", 1), null, "wf_longstride"),
                N("wf_survivalist", "Survivalist", 2, 3, 3, "Field Dressing's cooldown is 15s shorter per rank", "LinenThread", E(Fx.AbilityCooldown, "Field Dressing", 15)),
                N("wf_tumble", "Tumble", 3, 1, 3, "Dash's cooldown is 1s shorter per rank", "CapeLinen", E(Fx.AbilityCooldown, "Dash", 1), null, "wf_fleetfoot"),
                N("wf_partinggift", "Parting Gift", 3, 3, 1, "Disengage leaves a trap behind that explodes for 100% weapon damage", "Feathers", E(Fx.Behavior, "Disengage.Trap", 1), null, "wf_survivalist"),
                N("wf_skirmish", "Skirmish", 4, 0, 5, "+2% damage per rank", "SpearBronze", S(StatType.DamagePct, 2)),
                N("wf_agilemind", "Agile Mind", 5, 2, 5, "+4% Haste per rank", "MeadTasty", S(StatType.Haste, 4)),
                N("wf_hitandrun", "Hit and Run", 6, 1, 3, "After Dash, deal +10% damage for 4s per rank", "SpearFlint", E(Fx.DashBuffDamage, "", 10), null, "wf_tumble"),
                N("wf_ambush", "From the Shadows", 6, 3, 1, "Your first hit within 10s of Camouflage deals +50% damage", "CapeLinen", E(Fx.Behavior, "Camouflage.Ambush", 1), null, "wf_partinggift"),
                N("wf_slipstream", "Slipstream", 7, 2, 5, "+1.5% Crit per rank", "TrophyGjall", S(StatType.Crit, 1.5f)),
                N("wf_windwalker", "Windwalker", 9, 1, 1, "Capstone: Dash gains an extra charge", "TrophyModer",
                    E(Fx.MaxCharges, "Dash", 1), null, "wf_hitandrun"),
            },
        };

        // ============================================================= The Thul (warband)
        // Hallsinger (support), Meadbearer (healer), Níðskáld (control).

        private static Branch Hallsinger() => new Branch
        {
            Name = "Hallsinger", Icon = "MeadTasty",
            Description = "Support. Longer, stronger verses for the whole group, and a refrain that brings them back.",
            Nodes =
            {
                N("hs_voice", "Carrying Voice", 0, 0, 5, "Your verses are 6% stronger per rank", "MeadTasty", E(Fx.AbilityDamage, "Speak the Verse", 6)),
                N("hs_ravens", "Raven's Feast", 0, 1, 5, "Raven-Feeder deals +4% damage per rank", "SpearFlint", E(Fx.AbilityDamage, "Raven-Feeder", 4)),
                N("hs_arm", "Strong-Armed", 0, 2, 3, "+2 Strength per rank", "SpearBronze", S(StatType.Strength, 2)),
                N("hs_longsong", "Long Song", 1, 0, 2, "Your verses last 1s longer per rank", "Feathers", E(Fx.BuffDuration, "Speak the Verse", 1), null, "hs_voice"),
                N("hs_clangor", "Clangor of Spears", 1, 2, 3, "+1% Crit per rank", "SpearBronze", S(StatType.Crit, 1)),
                N("hs_keel", "Swift Keel", 2, 1, 2, "Whale-Road lasts 2s longer per rank", "Feathers", E(Fx.BuffDuration, "Whale-Road", 2)),
                N("hs_tongue", "Quickened Tongue", 2, 3, 5, "+2% Haste per rank", "MeadStaminaMinor", S(StatType.Haste, 2)),
                N("hs_sharp", "Sharp Tongue", 3, 2, 3, "Flyting's cooldown is 5s shorter per rank", "TrophyGoblinShaman", E(Fx.AbilityCooldown, "Flyting", 5)),
                N("hs_stef", "Stef", 4, 0, 1, "Each verse you speak comes back once at half strength as it ends (a refrain)", "MeadTasty", E(Fx.Behavior, "Speak the Verse.Stef", 1), null, "hs_longsong"),
                N("hs_fame", "Lasting Fame", 5, 1, 5, "+2% damage per rank", "TrophyBoar", S(StatType.DamagePct, 2)),
                N("hs_keen", "Keen Whetting", 6, 3, 2, "Whetting lasts 2s longer per rank", "Obsidian", E(Fx.BuffDuration, "Whetting", 2)),
                N("hs_lore", "Old Lore", 7, 1, 5, "+2% Mastery per rank", "Feathers", S(StatType.Mastery, 2), null, "hs_fame"),
                N("hs_echo", "Hall's Echo", 7, 2, 3, "+3 Stamina per rank", "ArmorBronzeChest", S(StatType.Stamina, 3)),
                N("hs_hue", "Hue and Cry", 8, 0, 3, "Outlawry's cooldown is 3s shorter per rank", "TrophyNeck", E(Fx.AbilityCooldown, "Outlawry", 3)),
                N("hs_drapa", "Drápa", 9, 1, 1, "Capstone: every third verse you speak is spoken twice (again 3s later), and your verses are 10% stronger", "TrophyDragonQueen",
                    E(Fx.Behavior, "Speak the Verse.Drapa", 1), E(Fx.AbilityDamage, "Speak the Verse", 10), "hs_lore"),
            },
        };

        /// <summary>
        /// Healer role: points here lower SpecDamage and SpecHealth and raise SpecHealing.
        /// mb_undying's 180 sits in the same AbilityCooldown sum as the other seconds-based values,
        /// matching its three-minute text.
        /// </summary>
        private static Branch Meadbearer() => new Branch
        {
            Name = "Meadbearer", Icon = "MeadHealthMinor",
            Description = "Healer. The valkyries bear mead to the fallen: heal in composed waves, not a steady stream.", Role = SpecRole.Healer,
            Nodes =
            {
                N("mb_sweet", "Sweet Mead", 0, 0, 5, "Mead-Word heals 4% more per rank", "MeadHealthMinor", E(Fx.AbilityHeal, "Mead-Word", 4)),
                N("mb_hands", "Valkyrie's Hands", 0, 1, 5, "+3% healing per rank", "TrophyFallenValkyrie", E(Fx.HealingDone, "", 3)),
                N("mb_hall", "Clear Hall", 0, 2, 3, "+3 Intellect per rank", "Feathers", S(StatType.Intellect, 3)),
                N("mb_pour", "Quick Pour", 1, 0, 3, "Mead-Word costs 2 less Renown per rank", "MeadTasty", E(Fx.AbilityCost, "Mead-Word", 2), null, "mb_sweet"),
                N("mb_hearth", "Hearth Spirit", 1, 3, 2, "+3 Spirit per rank", "Resin", S(StatType.Spirit, 3)),
                N("mb_wave", "Meadwave", 2, 1, 1, "Mead verses heal twice as much, and also heal you and allies within 15 m at once", "MeadHealthMedium", E(Fx.Behavior, "Speak the Verse.Meadwave", 1), null, "mb_hands"),
                N("mb_staunch", "Deep Staunch", 2, 2, 3, "Bloodstaunch heals 10% more per rank", "Bloodbag", E(Fx.AbilityHeal, "Bloodstaunch", 10)),
                N("mb_ironward", "Iron Ward", 3, 0, 5, "Iron Words absorbs 6% more per rank", "ShieldBronzeBuckler", E(Fx.AbilityHeal, "Iron Words", 6)),
                N("mb_undying", "Fame Undying", 4, 2, 1, "Fame Never Dies' cooldown is 3 minutes shorter", "TrophyFallenValkyrie", E(Fx.AbilityCooldown, "Fame Never Dies", 180)),
                N("mb_lore", "Mead-Hall Lore", 5, 1, 5, "+2% Mastery per rank", "MeadHealthMajor", S(StatType.Mastery, 2), null, "mb_wave"),
                N("mb_host", "Generous Host", 6, 3, 3, "Bloodstaunch's cooldown is 1s shorter per rank", "Honey", E(Fx.AbilityCooldown, "Bloodstaunch", 1)),
                N("mb_horn", "Ready Horn", 7, 0, 5, "+2% Haste per rank", "MeadStaminaMinor", S(StatType.Haste, 2)),
                N("mb_draught", "Last Draught", 8, 2, 5, "+2 Stamina per rank", "MeadHealthMajor", S(StatType.Stamina, 2)),
                N("mb_poetry", "Mead of Poetry", 9, 1, 1, "Capstone: a full Mead verse also removes bleeds and wounds (Physical effects) from everyone it reaches, and you heal 5% more", "TrophyDragonQueen",
                    E(Fx.Behavior, "Speak the Verse.Cleanse", 1), E(Fx.HealingDone, "", 5), "mb_lore"),
            },
        };

        /// <summary>
        /// Damage role by default. Its Requires links form a chain, ns_carved to ns_ill to ns_night
        /// to ns_grudge to ns_unending, each needing its predecessor at max rank.
        /// </summary>
        private static Branch Nidskald() => new Branch
        {
            Name = "Níðskáld", Icon = "TrophyGreydwarfShaman",
            Description = "Control from middle range. Shaming verse with the weight of law: Night staves, Shame, the pole.",
            Nodes =
            {
                N("ns_venom", "Venomed Tongue", 0, 0, 5, "Níð-Word's cooldown is 1s shorter per rank", "TrophyGreydwarfShaman", E(Fx.AbilityCooldown, "Níð-Word", 1)),
                N("ns_carved", "Carved Pole", 0, 1, 5, "The Nithing-Pole stands 1s longer per rank", "Wood", E(Fx.BuffDuration, "Nithing-Pole", 1)),
                N("ns_wit", "Keen Wit", 0, 2, 3, "+3 Intellect per rank", "Feathers", S(StatType.Intellect, 3)),
                N("ns_shame", "Shame", 1, 3, 1, "Raven-Feeder also heaps Shame on its target (up to 3 stacks for 12s): damage over time, and 3% less damage dealt per stack", "TrophyNeck", E(Fx.Behavior, "Raven-Feeder.Shame", 1)),
                N("ns_ill", "Ill Fame", 1, 1, 5, "+2% spell damage per rank", "Ooze", E(Fx.WeaponDamage, "Spell", 2), null, "ns_carved"),
                N("ns_twin", "Two-fold Peace", 2, 0, 1, "Thing-Peace also incapacitates a second enemy near the first", "TrophyDeer", E(Fx.Behavior, "Thing-Peace.Twin", 1), null, "ns_venom"),
                N("ns_cut", "Cutting Verse", 2, 2, 3, "+1% Crit per rank", "KnifeFlint", S(StatType.Crit, 1)),
                N("ns_brand", "Branded Outlaw", 3, 3, 3, "Outlawry's cooldown is 3s shorter per rank", "TrophyNeck", E(Fx.AbilityCooldown, "Outlawry", 3), null, "ns_shame"),
                N("ns_night", "Long Night", 4, 1, 3, "Your verses are 5% stronger per rank", "MeadTasty", E(Fx.AbilityDamage, "Speak the Verse", 5), null, "ns_ill"),
                N("ns_quick", "Quick Wit", 5, 2, 5, "+2% Haste per rank", "MeadStaminaMinor", S(StatType.Haste, 2)),
                N("ns_dread", "Dread Pole", 6, 0, 1, "The Nithing-Pole fears the enemies near it again every 5s while it stands", "Wood", E(Fx.Behavior, "Nithing-Pole.Dread", 1)),
                N("ns_grudge", "Old Grudges", 7, 1, 5, "+2% Mastery per rank", "TrophyDraugr", S(StatType.Mastery, 2), null, "ns_night"),
                N("ns_skin", "Thick Skin", 7, 3, 3, "+3 Stamina per rank", "ArmorBronzeChest", S(StatType.Stamina, 3)),
                N("ns_mock", "Mocking Song", 8, 2, 3, "Flyting's cooldown is 5s shorter per rank", "TrophyGoblinShaman", E(Fx.AbilityCooldown, "Flyting", 5)),
                N("ns_unending", "Níð Unending", 9, 1, 1, "Capstone: a full Night verse also silences the enemies it reaches for 3s, and your verses are 5% stronger", "TrophyGoblinKing",
                    E(Fx.Behavior, "Speak the Verse.Silence", 1), E(Fx.AbilityDamage, "Speak the Verse", 5), "ns_grudge"),
            },
        };

        // ---- Runeguard (warrior) ------------------------------------------

        private static Branch Bulwark() => new Branch
        {
            Name = "Bulwark", Icon = "ShieldBanded",
            Description = "Tank. Hold the line and keep enemies on you.", Role = SpecRole.Tank,
            Nodes =
            {
                N("rg_runemail", "Rune-Etched Mail", 0, 0, 5, "+4 Armor per rank", "ArmorBronzeChest", S(StatType.Armor, 4)),
                N("rg_unbowed", "Unbowed", 0, 1, 5, "Take 2% less damage per rank", "ShieldWood", E(Fx.DamageTaken, "", 2)),
                N("rg_stoutheart", "Stout Heart", 0, 2, 5, "+4 Stamina per rank", "TrophyBoar", S(StatType.Stamina, 4)),
                N("rg_deeprunes", "Deep Runes", 1, 1, 3, "Rune Armor lasts 2s and Thirsting Rune 1s longer per rank", "ShieldBronzeBuckler", E(Fx.BuffDuration, "Rune Armor", 2), E(Fx.BuffDuration, "Thirsting Rune", 1), "rg_unbowed"),
                N("rg_answering", "Answering Rune", 1, 3, 1, "Challenge also shields you, absorbing 5% of your max health per enemy challenged (up to 5)", "TrophyGoblinBrute", E(Fx.Behavior, "Challenge.Shield", 1)),
                N("rg_runicward", "Runic Ward", 2, 0, 5, "Aegis Rune absorbs 10% more per rank", "ShieldBanded", E(Fx.AbilityHeal, "Aegis Rune", 10)),
                N("rg_hallowdef", "Hallowed Defense", 3, 2, 1, "Hallowed Ground also makes enemies standing in it deal 10% less damage", "SurtlingCore", E(Fx.Behavior, "Hallowed Ground.Weaken", 1)),
                N("rg_steel", "Steel Resolve", 3, 3, 3, "+3 Armor per rank", "ArmorIronChest", S(StatType.Armor, 3)),
                N("rg_shieldofrunes", "Shield of Runes", 4, 1, 5, "Take 2% less damage per rank", "ShieldBanded", E(Fx.DamageTaken, "", 2), null, "rg_deeprunes"),
                N("rg_ironwill", "Iron Will", 5, 0, 3, "Take 10% less damage per rank while below 35% health", "TrophyGreydwarfBrute", E(Fx.LowHealthDamageTaken, "", 10)),
                N("rg_runetaunt", "Rune of Wrath", 6, 2, 1, "Rune Armor also forces enemies within 10 m to attack you", "TrophyGoblinBrute", E(Fx.Behavior, "Rune Armor.Taunt", 1), null, "rg_hallowdef"),
                N("rg_bastion", "Bastion Rune", 7, 3, 5, "+3 Stamina per rank", "ShieldIronTower", S(StatType.Stamina, 3)),
                N("rg_hammerhands", "Hammer Hands", 8, 3, 3, "Hammer of Runes' cooldown is 3s shorter per rank", "SledgeIron", E(Fx.AbilityCooldown, "Hammer of Runes", 3)),
                N("rg_lastrune", "Last Rune", 9, 1, 1, "Capstone: once every 2 minutes, a killing blow leaves you at 1 health instead", "TrophyTheElder",
                    E(Fx.CheatDeath, "", 1), null, "rg_shieldofrunes"),
            },
        };

        /// <summary>
        /// Healer role. rg_asgard needs rg_renewal at its one rank, which needs rg_quickrunes at 3,
        /// which needs rg_plenty at 3, which needs rg_swiftmend at 3.
        /// </summary>
        private static Branch Mender() => new Branch
        {
            Name = "Mender", Icon = "MeadHealthMinor",
            Description = "Healer. Runes of mending keep the group standing.", Role = SpecRole.Healer,
            Nodes =
            {
                N("rg_gentle", "Gentle Hands", 0, 0, 5, "+3% healing per rank", "MeadHealthMinor", E(Fx.HealingDone, "", 3)),
                N("rg_swiftmend", "Swift Mending", 0, 1, 3, "Mending Rune costs 2 less Mana per rank", "Resin", E(Fx.AbilityCost, "Mending Rune", 2)),
                N("rg_clearmind", "Clear Mind", 0, 2, 5, "+3 Intellect per rank", "Feathers", S(StatType.Intellect, 3)),
                N("rg_wellspring", "Wellspring", 1, 2, 5, "+8% Mana regeneration and Mana from Thirsting Rune per rank", "Eitr", E(Fx.ResourceGain, "", 8)),
                N("rg_generous", "Generous Gift", 1, 3, 1, "Odin's Gift no longer uses all your Mana", "TrophyEikthyr", E(Fx.Behavior, "Odin's Gift.Free", 1)),
                N("rg_plenty", "Rune of Plenty", 2, 1, 3, "Mending Rune heals 10% more per rank", "Honey", E(Fx.AbilityHeal, "Mending Rune", 10), null, "rg_swiftmend"),
                N("rg_innerlight", "Inner Light", 3, 0, 3, "+4% healing per rank", "SurtlingCore", E(Fx.HealingDone, "", 4), null, "rg_gentle"),
                N("rg_purgeheal", "Cleansing Light", 3, 3, 1, "Purge also heals you for 15% of max health", "Dandelion", E(Fx.Behavior, "Purge.Heal", 1)),
                N("rg_quickrunes", "Quick Runes", 4, 1, 3, "+3% Haste per rank", "MeadTasty", S(StatType.Haste, 3), null, "rg_plenty"),
                N("rg_radiance", "Radiance", 5, 2, 5, "Hallowed Light heals 10% more per rank", "MeadHealthMajor", E(Fx.AbilityHeal, "Hallowed Light", 10)),
                N("rg_renewal", "Renewal", 6, 1, 1, "Mending Rune also heals 40% more over 6s", "MeadHealthMedium", E(Fx.Behavior, "Mending Rune.Hot", 1), null, "rg_quickrunes"),
                N("rg_blessed", "Blessed Hands", 7, 0, 5, "+3% healing per rank", "MeadHealthMedium", E(Fx.HealingDone, "", 3), null, "rg_innerlight"),
                N("rg_devotion", "Devotion", 8, 2, 5, "+3 Intellect per rank", "Feathers", S(StatType.Intellect, 3)),
                N("rg_asgard", "Light of Asgard", 9, 1, 1, "Capstone: Mending Rune heals 15% more and also heals the 2 most injured allies within 20 m for half as much", "TrophyModer",
                    E(Fx.AbilityHeal, "Mending Rune", 15), E(Fx.Behavior, "Mending Rune.Chain", 1), "rg_renewal"),
            },
        };

        /// <summary>
        /// Damage role by default. rg_runedrain carries two effects, so its single rank feeds both
        /// the Behavior flag and Thirsting Rune's cooldown.
        /// </summary>
        private static Branch Thunderguard() => new Branch
        {
            Name = "Thunderguard", Icon = "MaceBronze",
            Description = "Melee DPS. Strike with the force of a storm.",
            Nodes =
            {
                N("rg_chargedblade", "Charged Blade", 0, 0, 5, "+4% melee damage per rank", "SwordBronze", E(Fx.WeaponDamage, "Melee", 4)),
                N("rg_runemastery", "Rune Mastery", 0, 1, 5, "Rune Strike deals +8% damage per rank", "Thunderstone", E(Fx.AbilityDamage, "Rune Strike", 8)),
                N("rg_might", "Might", 0, 2, 5, "+5 Strength per rank", "MaceBronze", S(StatType.Strength, 5)),
                N("rg_runedrain", "Rune Drain", 1, 1, 1, "Rune Strike heals you for 15% of the damage it deals, and Thirsting Rune's cooldown is 5s shorter", "Bloodbag", E(Fx.Behavior, "Rune Strike.Drain", 1), E(Fx.AbilityCooldown, "Thirsting Rune", 5), "rg_runemastery"),
                N("rg_stormpulse", "Storm Pulse", 1, 3, 3, "Hallowed Ground deals +15% damage per rank", "SurtlingCore", E(Fx.AbilityDamage, "Hallowed Ground", 15)),
                N("rg_battlefocus", "Battle Focus", 2, 0, 3, "+2% Crit per rank", "KnifeCopper", S(StatType.Crit, 2)),
                N("rg_verdict", "Verdict's Weight", 2, 2, 5, "Verdict deals +9% damage per rank", "SpearBronze", E(Fx.AbilityDamage, "Verdict", 9)),
                N("rg_stormrunes", "Storm Runes", 3, 3, 5, "Rune Storm deals +8% damage per rank", "Thunderstone", E(Fx.AbilityDamage, "Rune Storm", 8), null, "rg_stormpulse"),
                N("rg_verdictchain", "Chained Verdict", 4, 2, 1, "Verdict jumps to a second enemy within 8 m for 50% damage", "SpearBronze", E(Fx.Behavior, "Verdict.Chain", 1), null, "rg_verdict"),
                N("rg_reach", "Thunder's Reach", 5, 1, 3, "+10% damage against Elites, Champions and bosses per rank", "TrophySkeleton", E(Fx.EliteDamage, "", 10), null, "rg_runedrain"),
                N("rg_overload", "Overload", 6, 0, 5, "+3% critical damage per rank", "Thunderstone", E(Fx.CritDamage, "", 3)),
                N("rg_rolling", "Rolling Thunder", 7, 1, 3, "Rune Strike deals +10% damage per rank", "TrophyBonemass", E(Fx.AbilityDamage, "Rune Strike", 10), null, "rg_reach"),
                N("rg_hammertime", "Hammer Time", 8, 3, 1, "Hammer of Runes jumps to 2 more enemies within 8 m for half damage", "SledgeIron", E(Fx.Behavior, "Hammer of Runes.Chain", 1)),
                N("rg_wrath", "Wrath of Thor", 9, 1, 1, "Capstone: Rune Strike gains an extra charge", "TrophyDragonQueen",
                    E(Fx.MaxCharges, "Rune Strike", 1), null, "rg_rolling"),
            },
        };

        // ---- Volva (shaman) ------------------------------------------------

        private static Branch Seer() => new Branch
        {
            Name = "Seer", Icon = "MeadHealthMedium",
            Description = "Healer. See the threads of fate and mend them.", Role = SpecRole.Healer,
            Nodes =
            {
                N("vo_gentle", "Gentle Touch", 0, 0, 5, "+3% healing per rank", "MeadHealthMinor", E(Fx.HealingDone, "", 3)),
                N("vo_swiftmend", "Swift Mend", 0, 1, 3, "Mend costs 3 less Mana per rank", "Resin", E(Fx.AbilityCost, "Mend", 3)),
                N("vo_wisdom", "Wisdom", 0, 2, 5, "+3 Intellect per rank", "Feathers", S(StatType.Intellect, 3)),
                N("vo_flowing", "Flowing Mana", 1, 0, 5, "+8% Mana regeneration per rank", "Eitr", E(Fx.ResourceGain, "", 8)),
                N("vo_circle", "Wide Circle", 1, 3, 3, "Circle of Mending heals 15% more per rank", "MeadHealthMedium", E(Fx.AbilityHeal, "Circle of Mending", 15)),
                N("vo_longthreads", "Long Threads", 2, 1, 3, "Life Thread heals 15% more per rank", "LinenThread", E(Fx.AbilityHeal, "Life Thread", 15), null, "vo_swiftmend"),
                N("vo_threadjump", "Unbroken Thread", 3, 1, 1, "When Life Thread ends, it heals the most injured ally within 20 m for 30% of its amount", "LinenThread", E(Fx.Behavior, "Life Thread.Jump", 1), null, "vo_longthreads"),
                N("vo_chainhealer", "Chain Healer", 3, 3, 5, "Chain Mend heals 10% more per rank", "MeadHealthMajor", E(Fx.AbilityHeal, "Chain Mend", 10), null, "vo_circle"),
                N("vo_extrachain", "Long Chain", 4, 3, 1, "Chain Mend jumps to a fourth ally for 40%", "MeadHealthMajor", E(Fx.Behavior, "Chain Mend.Extra", 1), null, "vo_chainhealer"),
                N("vo_favor", "Norn's Favor", 5, 1, 3, "+4% healing per rank", "Honey", E(Fx.HealingDone, "", 4), null, "vo_threadjump"),
                N("vo_quick", "Quick Hands", 6, 2, 5, "+2% Haste per rank", "MeadTasty", S(StatType.Haste, 2)),
                N("vo_mendhot", "Lingering Mend", 7, 1, 1, "Mend also heals 30% more over 6s", "MeadHealthMinor", E(Fx.Behavior, "Mend.Hot", 1), null, "vo_favor"),
                N("vo_serenity", "Serenity", 8, 0, 5, "+3 Intellect per rank", "Feathers", S(StatType.Intellect, 3)),
                N("vo_fate", "Thread of Fate", 9, 1, 1, "Capstone: Mend gains an extra charge", "TrophyModer",
                    E(Fx.MaxCharges, "Mend", 1), null, "vo_mendhot"),
            },
        };

        /// <summary>
        /// Damage role by default. No node sits on tier 4; rows open on points spent in the branch,
        /// not per row, so tier 5 still opens at 25 points.
        /// </summary>
        private static Branch Hexer() => new Branch
        {
            Name = "Hexer", Icon = "Ooze",
            Description = "Caster DPS. Curses that rot foes from within.",
            Nodes =
            {
                N("vo_darkarts", "Dark Arts", 0, 0, 5, "+2% spell damage per rank", "StaffIceShards", E(Fx.WeaponDamage, "Spell", 2)),
                N("vo_withering", "Withering", 0, 1, 5, "Wither deals +10% damage per rank", "Ooze", E(Fx.AbilityDamage, "Wither", 10)),
                N("vo_cunning", "Cunning", 0, 2, 5, "+3 Intellect per rank", "Feathers", S(StatType.Intellect, 3)),
                N("vo_lingering", "Lingering Curse", 1, 1, 3, "Wither costs 4 less Mana per rank", "Guck", E(Fx.AbilityCost, "Wither", 4), null, "vo_withering"),
                N("vo_hexcraft", "Hexcraft", 1, 3, 5, "Hex of Weakness deals +10% damage per rank", "TrophyGreydwarfShaman", E(Fx.AbilityDamage, "Hex of Weakness", 10)),
                N("vo_sharphex", "Sharp Hex", 2, 0, 5, "+2% Crit per rank", "KnifeCopper", S(StatType.Crit, 2)),
                N("vo_hexjump", "Splitting Hex", 2, 2, 1, "Hex Bolt jumps to a second enemy within 8 m for 50% damage", "StaffIceShards", E(Fx.Behavior, "Hex Bolt.Jump", 1)),
                N("vo_witherspread", "Creeping Rot", 3, 1, 1, "Wither also curses the nearest other enemy within 6 m", "Ooze", E(Fx.Behavior, "Wither.Spread", 1), null, "vo_lingering"),
                N("vo_contagion", "Contagion", 5, 2, 5, "Plague deals +8% damage per rank", "Guck", E(Fx.AbilityDamage, "Plague", 8)),
                N("vo_malice", "Malice", 6, 0, 3, "+10% damage against targets below 30% health per rank", "TrophyWolf", E(Fx.ExecuteDamage, "", 10), null, "vo_sharphex"),
                N("vo_doomburst", "Doom's Echo", 7, 1, 1, "Doom also hits enemies within 5 m of the target for 50% of its damage", "TrophyDraugrElite", E(Fx.Behavior, "Doom.Burst", 1), null, "vo_witherspread"),
                N("vo_harvest", "Grim Harvest", 7, 2, 3, "Doom deals +15% damage per rank", "TrophyDraugr", E(Fx.AbilityDamage, "Doom", 15)),
                N("vo_reaping", "Reaping", 8, 3, 3, "Soul Harvest deals +10% damage per rank", "Bloodbag", E(Fx.AbilityDamage, "Soul Harvest", 10)),
                N("vo_hel", "Hel's Embrace", 9, 1, 1, "Capstone: Hex Bolt gains an extra charge", "TrophyBonemass",
                    E(Fx.MaxCharges, "Hex Bolt", 1), null, "vo_doomburst"),
            },
        };

        /// <summary>
        /// Healer role, so its points count toward SpecHealing and against damage and health even
        /// though most nodes here are defensive.
        /// </summary>
        private static Branch Wardweaver() => new Branch
        {
            Name = "Wardweaver", Icon = "StaffShield",
            Description = "Protection. Spirit wards that turn blows aside.", Role = SpecRole.Healer,
            Nodes =
            {
                N("vo_spiritskin", "Spirit Skin", 0, 0, 5, "+4 Armor per rank", "ArmorLeatherChest", S(StatType.Armor, 4)),
                N("vo_thickward", "Thick Ward", 0, 1, 5, "Spirit Ward absorbs 10% more per rank", "StaffShield", E(Fx.AbilityHeal, "Spirit Ward", 10)),
                N("vo_hardy", "Hardy", 0, 2, 5, "+5 Stamina per rank", "TrophyBoar", S(StatType.Stamina, 5)),
                N("vo_wardheal", "Mending Ward", 1, 1, 1, "Spirit Ward also heals you for 10% of max health over 10s", "LinenThread", E(Fx.Behavior, "Spirit Ward.Heal", 1), null, "vo_thickward"),
                N("vo_hexoffear", "Hex of Fear", 1, 3, 1, "Hex of Weakness also staggers the target and fears it for 2s", "TrophyGreydwarfShaman", E(Fx.Behavior, "Hex of Weakness.Stagger", 1)),
                N("vo_calm", "Calm", 2, 0, 5, "Take 2% less damage per rank", "Feathers", E(Fx.DamageTaken, "", 2)),
                N("vo_peace", "Inner Peace", 3, 2, 5, "+3% Mana regeneration per rank", "Eitr", E(Fx.ResourceGain, "", 3)),
                N("vo_guardians", "Guardian Spirits", 3, 3, 3, "+3% healing per rank", "MeadHealthMinor", E(Fx.HealingDone, "", 3)),
                N("vo_woven", "Woven Wards", 4, 1, 3, "Spirit Ward absorbs 15% more per rank", "LinenThread", E(Fx.AbilityHeal, "Spirit Ward", 15), null, "vo_wardheal"),
                N("vo_fading", "Fading Form", 5, 0, 3, "Take 10% less damage per rank while below 35% health", "TrophyGhost", E(Fx.LowHealthDamageTaken, "", 10), null, "vo_calm"),
                N("vo_wardaunt", "Spirit Dread", 5, 2, 1, "Spirit Ward also makes enemies within 8 m deal 10% less damage for 8s", "TrophyGhost", E(Fx.Behavior, "Spirit Ward.Daunt", 1)),
                N("vo_ancestors", "Ancestors' Guard", 7, 1, 3, "Take 3% less damage per rank", "TrophySkeleton", E(Fx.DamageTaken, "", 3), null, "vo_woven"),
                N("ww_wisdom", "Wisdom", 8, 2, 5, "+2 Intellect per rank", "Feathers", S(StatType.Intellect, 2)),
                N("vo_nornthread", "Uncut Thread", 9, 1, 1, "Capstone: once every 2 minutes, a killing blow leaves you at 1 health instead", "TrophyTheElder",
                    E(Fx.CheatDeath, "", 1), null, "vo_ancestors"),
            },
        };

        // ---- Stormcaller (mage) -------------------------------------------

        private static Branch Pyromancer() => new Branch
        {
            Name = "Pyromancer", Icon = "StaffFireball",
            Description = "Fire. Relentless bolts and burning ground.",
            Nodes =
            {
                N("sc_kindling", "Kindling", 0, 0, 5, "Firebolt deals +5% damage per rank", "Resin", E(Fx.AbilityDamage, "Firebolt", 5)),
                N("sc_searing", "Searing", 0, 1, 5, "+4% spell damage per rank", "SurtlingCore", E(Fx.WeaponDamage, "Spell", 4)),
                N("sc_brilliance", "Brilliance", 0, 2, 5, "+5 Intellect per rank", "Feathers", S(StatType.Intellect, 5)),
                N("sc_wildfire", "Wildfire", 1, 3, 3, "Flamestrike deals +15% damage per rank", "SurtlingCore", E(Fx.AbilityDamage, "Flamestrike", 15)),
                N("sc_burn", "Searing Bolt", 2, 0, 1, "Firebolt also burns the target for 20% of its damage over 4s", "StaffFireball", E(Fx.Behavior, "Firebolt.Burn", 1), null, "sc_kindling"),
                N("sc_ignition", "Ignition", 2, 2, 5, "Ignite deals +10% damage per rank", "Torch", E(Fx.AbilityDamage, "Ignite", 10)),
                N("sc_firefocus", "Fire Focus", 3, 0, 3, "+2% Crit per rank", "Torch", S(StatType.Crit, 2)),
                N("sc_inferno", "Inferno", 3, 3, 3, "+10% critical damage per rank", "TrophySurtling", E(Fx.CritDamage, "", 10)),
                N("sc_fan", "Fan the Flames", 4, 1, 3, "Firebolt costs 2 less Mana per rank", "Coal", E(Fx.AbilityCost, "Firebolt", 2), null, "sc_searing"),
                N("sc_spreadflame", "Spreading Flames", 5, 2, 1, "Ignite also sets enemies within 4 m of the target ablaze", "Torch", E(Fx.Behavior, "Ignite.Spread", 1), null, "sc_ignition"),
                N("sc_emberheart", "Ember Heart", 5, 0, 5, "+3% Mana regeneration per rank", "Eitr", E(Fx.ResourceGain, "", 3)),
                N("sc_meteorburn", "Scorched Earth", 6, 3, 1, "Meteor leaves the ground burning: 15% of its damage each second for 4s", "Obsidian", E(Fx.Behavior, "Meteor.Burn", 1)),
                N("sc_pyre", "Pyre", 7, 1, 5, "+6% damage against targets below 30% health per rank", "TrophyWolf", E(Fx.ExecuteDamage, "", 6), null, "sc_fan"),
                N("sc_livingflame", "Living Flame", 9, 1, 1, "Capstone: Firebolt gains an extra charge", "TrophyDragonQueen",
                    E(Fx.MaxCharges, "Firebolt", 1), null, "sc_pyre"),
            },
        };

        /// <summary>
        /// Damage role by default. sc_chill's 24 per rank reaches 120 at 5 ranks in
        /// AbilityDamage|Frost Lance.
        /// </summary>
        private static Branch Frostweaver() => new Branch
        {
            Name = "Frostweaver", Icon = "StaffIceShards",
            Description = "Frost. Slow the enemy and shrug off their blows.",
            Nodes =
            {
                N("sc_chill", "Chill", 0, 0, 5, "Frost Lance deals +24% damage per rank", "StaffIceShards", E(Fx.AbilityDamage, "Frost Lance", 24)),
                N("sc_iceskin", "Ice Skin", 0, 1, 5, "+3 Armor per rank", "FreezeGland", S(StatType.Armor, 3)),
                N("sc_coldmind", "Cold Mind", 0, 2, 5, "+5 Intellect per rank", "Feathers", S(StatType.Intellect, 5)),
                N("sc_thickrime", "Thick Rime", 1, 1, 3, "Rime Shell absorbs 15% more per rank", "FreezeGland", E(Fx.AbilityHeal, "Rime Shell", 15), null, "sc_iceskin"),
                N("sc_icyshell", "Icy Shell", 1, 3, 1, "Rime Shell also staggers enemies within 5 m", "FreezeGland", E(Fx.Behavior, "Rime Shell.Nova", 1)),
                N("sc_shatter", "Shatter", 2, 2, 5, "+6% damage against targets above 80% health per rank", "Obsidian", E(Fx.OpenerDamage, "", 6)),
                N("sc_frostbite", "Frostbite", 2, 3, 3, "+2% Crit per rank", "KnifeCopper", S(StatType.Crit, 2)),
                N("sc_shatterlance", "Shattering Lance", 3, 0, 1, "Frost Lance deals +50% damage to staggered enemies", "Crystal", E(Fx.Behavior, "Frost Lance.Shatter", 1), null, "sc_chill"),
                N("sc_hoarfrost", "Hoarfrost", 4, 2, 5, "Frost Nova deals +10% damage per rank", "FreezeGland", E(Fx.AbilityDamage, "Frost Nova", 10)),
                N("sc_glacial", "Glacial", 5, 0, 3, "Frost Lance's cooldown is 1s shorter per rank", "Crystal", E(Fx.AbilityCooldown, "Frost Lance", 1), null, "sc_shatterlance"),
                N("sc_deepfreeze", "Deep Freeze", 5, 2, 5, "Blizzard deals +8% damage per rank", "TrophyCultist", E(Fx.AbilityDamage, "Blizzard", 8)),
                N("sc_chillnova", "Numbing Cold", 6, 3, 1, "Frost Nova also makes enemies deal 15% less damage for 6s", "TrophyHatchling", E(Fx.Behavior, "Frost Nova.Chill", 1)),
                N("sc_grasp", "Winter's Grasp", 7, 1, 3, "+10% damage against Elites, Champions and bosses per rank", "TrophyFenring", E(Fx.EliteDamage, "", 10), null, "sc_thickrime"),
                N("sc_heartwinter", "Heart of Winter", 9, 1, 1, "Capstone: Frost Lance gains an extra charge", "TrophyModer",
                    E(Fx.MaxCharges, "Frost Lance", 1), null, "sc_grasp"),
            },
        };

        /// <summary>
        /// Damage role by default. No node sits on tier 7; sc_eye on tier 8 leads to the capstone
        /// in the same column.
        /// </summary>
        private static Branch Stormborn() => new Branch
        {
            Name = "Stormborn", Icon = "Thunderstone",
            Description = "Lightning. Fast, mobile and explosive.",
            Nodes =
            {
                N("sc_static", "Static", 0, 0, 5, "Thunderclap deals +8% damage per rank", "Thunderstone", E(Fx.AbilityDamage, "Thunderclap", 8)),
                N("sc_conduit", "Conduit", 0, 1, 5, "+6% spell damage per rank", "Thunderstone", E(Fx.WeaponDamage, "Spell", 6)),
                N("sc_galdrmind", "Galdr Mind", 0, 2, 5, "+5 Intellect per rank", "Feathers", S(StatType.Intellect, 5)),
                N("sc_overcharge", "Overcharge", 1, 1, 3, "Storm Lance deals +10% damage per rank", "StaffLightning", E(Fx.AbilityDamage, "Storm Lance", 10), null, "sc_conduit"),
                N("sc_arcmastery", "Arc Mastery", 1, 3, 5, "Chain Lightning deals +8% damage per rank", "Thunderstone", E(Fx.AbilityDamage, "Chain Lightning", 8)),
                N("sc_spark", "Spark", 2, 2, 5, "+2% Haste per rank", "MeadTasty", S(StatType.Haste, 2)),
                N("sc_fork", "Forked Lightning", 2, 3, 1, "Chain Lightning jumps to a fourth enemy for 40%", "Thunderstone", E(Fx.Behavior, "Chain Lightning.Fork", 1), null, "sc_arcmastery"),
                N("sc_thunderstep", "Thunderstep", 3, 0, 1, "Blink leaves a thunderclap behind: lightning damage to enemies within 4 m of where you left", "Feathers", E(Fx.Behavior, "Blink.Clap", 1)),
                N("sc_thunderous", "Thunderous", 4, 2, 3, "+2% Crit per rank", "KnifeCopper", S(StatType.Crit, 2)),
                N("sc_fleetspark", "Fleet Spark", 5, 0, 3, "+3% movement speed per rank", "ArmorRagsLegs", S(StatType.MoveSpeed, 3)),
                N("sc_overload", "Overload", 6, 1, 1, "Storm Lance also resets Thunderclap's cooldown", "TrophyGjall", E(Fx.Behavior, "Storm Lance.Reset", 1), null, "sc_overcharge"),
                N("sc_staticfield", "Static Field", 6, 3, 3, "Thunderclap's cooldown is 2s shorter per rank", "Thunderstone", E(Fx.AbilityCooldown, "Thunderclap", 2)),
                N("sc_eye", "Eye of the Storm", 8, 1, 5, "+11% critical damage per rank", "TrophyDragonQueen", E(Fx.CritDamage, "", 11), null, "sc_overload"),
                N("sc_stormborn", "Stormborn", 9, 1, 1, "Capstone: Thunderclap gains an extra charge", "TrophyModer",
                    E(Fx.MaxCharges, "Thunderclap", 1), null, "sc_eye"),
            },
        };

        // ------------------------------------------------------------- Helpers

        private static Node N(string id, string name, int tier, int col, int ranks, string text, string icon,
            Effect e, Effect? e2 = null, string req = null)
        {
            // Requires is stored as given; whether it names a real earlier node is left to
            // Problems.
            var n = new Node { Id = id, Name = name, Tier = tier, Col = col, MaxRanks = ranks, Text = text, Icon = icon, Requires = req };
            n.Effects.Add(e);
            // e2 is nullable so a node carries one or two effects; this helper allows no more.
            if (e2.HasValue)
            {
                n.Effects.Add(e2.Value);
            }
            return n;
        }

        /// <summary>
        /// Keys must match exactly what callers pass to Sum, such as "Cleave" or "Shield
        /// Bash.Weaken".
        /// </summary>
        private static Effect E(Fx kind, string key, float perRank) =>
            new Effect { Kind = kind, Key = key, PerRank = perRank };

        /// <summary>
        /// Stat effects are keyed by the StatType's name, which AddStats rebuilds with ToString to
        /// find them.
        /// </summary>
        private static Effect S(StatType stat, float perRank) => E(Fx.Stat, stat.ToString(), perRank);

        /// <summary>
        /// Null for a null or unknown class id; the callers in this class test for null before use.
        /// </summary>
        public static MasteryTrees.Branch[] For(string classId) =>
            classId != null && Trees.TryGetValue(classId, out var t) ? t : null;

        /// <summary>Finds a node by id across the class's branches.</summary>
        public static Node FindNode(MasteryTrees.Branch[] tree, string id) =>
            tree?.SelectMany(b => b.Nodes).FirstOrDefault(n => n.Id == id);

        // ------------------------------------------------------- Points & ranks

        // One point from level 10, which sits on tier 0.
        public static int TotalPoints(Player p) => Mathf.Max(0, ProgressionData.Get(p).Level - FirstLevel + 1);

        /// <summary>One and two, from ValheimMMO.ActiveSpec.</summary>
        public static int ActiveSpec(Player p) =>
            p.m_customData.TryGetValue(KeyActiveSpec, out string v) && v == "2" ? 2 : 1;

        /// <summary>
        /// Presence of the key is enough; TestForgetSpec2 removes it.
        /// </summary>
        public static bool Spec2Unlocked(Player p) => p.m_customData.ContainsKey(KeySpec2);

        /// <summary>Points the active spec puts into branches of a role, scaled by level
        /// sync.</summary>
        public static int SpecPoints(Player p, SpecRole role)
        {
            // A null player or a class without trees gives 0 for every role.
            MasteryTrees.Branch[] tree = p != null ? For(ProgressionData.Get(p).ClassId) : null;
            if (tree == null) { return 0; }
            // Sum over the role's branches times the level-sync scale, rounded to an int: 12 tank
            // points at a scale of 0.5 count as 6, and 7 points at 0.6 (4.2) count as 4.
            return Mathf.RoundToInt(tree.Where(b => b.Role == role).Sum(b => SpentInBranch(p, b))
                * Progression.LevelSync.MasteryScale(p));
        }

        /// <summary>
        /// Combines all three roles' points: 25 damage points give 1.05, and 20 healer points alone
        /// give 0.88.
        /// </summary>
        public static float SpecDamage(Player p) =>
            1f + (SpecPoints(p, SpecRole.Damage) * DamagePerDamagePoint + SpecPoints(p, SpecRole.Tank) * DamagePerTankPoint
                  + SpecPoints(p, SpecRole.Healer) * DamagePerHealerPoint) / 100f;

        /// <summary>Multiplies max health; the healer spec sheds a little.</summary>
        public static float SpecHealth(Player p) =>
            1f + (SpecPoints(p, SpecRole.Tank) * HealthPerTankPoint + SpecPoints(p, SpecRole.Healer) * HealthPerHealerPoint) / 100f;

        /// <summary>Healing bonus fraction from healer spec points.</summary>
        public static float SpecHealing(Player p) =>
            SpecPoints(p, SpecRole.Healer) * HealingPerHealerPoint / 100f;

        /// <summary>Per-point text for the info panel's spec lines.</summary>
        public static string RoleText(SpecRole role) => role switch
        {
            SpecRole.Tank => $"Tank spec, per point: +{HealthPerTankPoint}% health, " +
                             $"{TakenPerTankPoint}% less damage taken",
            SpecRole.Healer => $"Healer spec, per point: {HealingPerHealerPoint}% healing, " +
                               $"{DamagePerHealerPoint}% damage, {HealthPerHealerPoint}% health",
            _ => $"Damage spec, per point: +{DamagePerDamagePoint}% damage",
        };

        /// <summary>
        /// Uses the player's current class id, so each class keeps its own two saved specs.
        /// </summary>
        private static string SpecKey(Player p, int spec) => string.Format(KeySpec, spec, ProgressionData.Get(p).ClassId);

        // When a tree is retuned, its old ranks point at nodes that now do something else, so
        // the save is refunded once.
        private static void RefundOnTreeChange(Player p)
        {
            // Runs on every Ranks call; once the stored version matches, it returns here at once.
            if (p.m_customData.TryGetValue(KeyTreeVersion, out string v) && v == TreeVersion.ToString()) { return; }
            bool hadSpends = false;
            // Clears both specs of every class in Trees, not only the current one, because one
            // version number covers all trees.
            foreach (string id in Trees.Keys)
            {
                for (int spec = 1; spec <= 2; spec++)
                {
                    string key = string.Format(KeySpec, spec, id);
                    // Empty strings don't count as spends, so a save with nothing learned is
                    // migrated without a notice.
                    if (p.m_customData.TryGetValue(key, out string ranks) && !string.IsNullOrEmpty(ranks))
                    {
                        hadSpends = true;
                        // Written as an empty string rather than removed; Ranks parses that to no
                        // ranks.
                        p.m_customData[key] = "";
                    }
                }
            }
            // Stamped even when nothing was refunded, so this pass happens once per save.
            p.m_customData[KeyTreeVersion] = TreeVersion.ToString();
            if (hadSpends)
            {
                // The notice waits in a static flag until Ranks next runs for the local player
                // with a message HUD ready.
                _refundNotice = ReferenceEquals(p, Player.m_localPlayer); // only the local player opens the tree
            }
            // Bumps the cache version so a rank table cached from the old save is rebuilt.
            _version++;
            StatCalculator.Invalidate();
        }

        // ------------------------------------------------------------- Ranks

        private static int _version;
        /// <summary>
        /// Player whose ranks are cached, compared by reference, so a different Player object
        /// always rebuilds.
        /// </summary>
        private static Player _cacheFor;
        /// <summary>
        /// Active spec's ranks for _cacheFor; the callers in this class only read it, and Learn and
        /// RanksCopy work on copies.
        /// </summary>
        private static Dictionary<string, int> _cacheRanks;
        /// <summary>
        /// Set by RefundOnTreeChange and cleared once Ranks has shown the message.
        /// </summary>
        private static bool _refundNotice;

        /// <summary>The active spec's ranks, keyed by node id.</summary>
        private static Dictionary<string, int> Ranks(Player p)
        {
            // Migration runs first, so the parse below never reads ranks saved on an older layout.
            RefundOnTreeChange(p);
            // Shown only for the local player with a HUD; otherwise the flag stays set for a later
            // call.
            if (_refundNotice && ReferenceEquals(p, Player.m_localPlayer) && MessageHud.instance != null)
            {
                // Cleared before sending, so the message appears once.
                _refundNotice = false;
                p.Message(MessageHud.MessageType.Center,
                    "Your mastery trees changed: your points are refunded. Spend them again (J).");
            }
            // A hit needs the same player object and no Changed, Save or refund since the table
            // was built.
            if (ReferenceEquals(_cacheFor, p) && _cacheVersion == _version && _cacheRanks != null)
            {
                return _cacheRanks;
            }
            var ranks = new Dictionary<string, int>();
            // Reads the active spec's key for the current class; a missing key leaves the table
            // empty.
            if (p.m_customData.TryGetValue(SpecKey(p, ActiveSpec(p)), out string s))
            {
                foreach (string pair in s.Split(','))
                {
                    var kv = pair.Split(':');
                    // Unlike PublicView, entries with zero or negative ranks are kept here; Save
                    // leaves them out on the next write.
                    if (kv.Length == 2 && int.TryParse(kv[1], out int r))
                    {
                        // A duplicate id keeps the last value.
                        ranks[kv[0]] = r;
                    }
                }
            }
            // Ids from before the current layout are checked once per saved spec.
            string legacyMarker = "ValheimMMO.MasteryIds1." + SpecKey(p, ActiveSpec(p));
            bool legacy = false;
            // The marker is written before the check, so each spec key is tested once; an old id
            // that shows up in that spec later doesn't trigger another refund.
            if (!p.m_customData.ContainsKey(legacyMarker)) { p.m_customData[legacyMarker] = "1"; legacy = ranks.Keys.Any(FormerlySharedIds.Contains); }

            // A floor guard: ranks that spend more points than the player has refund themselves.
            if (legacy || ranks.Values.Sum() > TotalPoints(p))
            {
                // Only the active spec is refunded here; the other spec is checked when it becomes
                // active.
                ranks.Clear();
                // Emptied rather than removed, so a later parse yields no ranks.
                p.m_customData[SpecKey(p, ActiveSpec(p))] = "";
                // After this bump the cache fields below take the new version, so the cleared
                // table is what stays cached.
                _version++;
                StatCalculator.Invalidate();
                // Sent without the local-player and HUD checks that the tree-change notice uses.
                p.Message(MessageHud.MessageType.Center, "Your mastery points were refunded. Spend them again (J).");
            }
            _cacheFor = p;
            _cacheVersion = _version;
            _cacheRanks = ranks;
            // Nulling the effect table makes the next Sum rebuild it from these ranks; the table
            // isn't tied to a player, so reading another player also rebuilds it.
            _effects = null;

            return ranks;
        }

        private static void Save(Player p, Dictionary<string, int> ranks)
        {
            // Zero and negative ranks are left out, and an empty table writes an empty string;
            // {bz_seething: 2, bz_flurry: 0} is stored as "bz_seething:2".
            p.m_customData[SpecKey(p, ActiveSpec(p))] = string.Join(",",
                ranks.Where(kv => kv.Value > 0).Select(kv => kv.Key + ":" + kv.Value));
            // Must follow the write so the cached ranks, branch and stats are rebuilt from the new
            // string.
            Changed();
        }

        /// <summary>
        /// Shared invalidation for every write path here; RefundOnTreeChange and the refund in
        /// Ranks bump _version themselves instead.
        /// </summary>
        private static void Changed()
        {
            _version++;
            // -1 makes ActiveBranch's cache check fail until it recounts.
            _activeBranchAt = -1f;
            StatCalculator.Invalidate();
        }

        // --------------------------------------------------------------- UI

        /// <summary>Drops the cached ranks and stats.</summary>
        public static void Invalidate() => Changed();

        /// <summary>
        /// A null player gives 0 without touching the cache; an id not in the table also gives 0.
        /// </summary>
        public static int Rank(Player p, string nodeId) =>
            p != null && Ranks(p).TryGetValue(nodeId, out int r) ? r : 0;

        /// <summary>Points spent in the active spec.</summary>
        public static int Spent(Player p) => Ranks(p).Values.Sum();

        /// <summary>
        /// Never below zero, because Ranks refunds a spec whose sum exceeds TotalPoints before
        /// Spent reads it.
        /// </summary>
        public static int Available(Player p) => TotalPoints(p) - Spent(p);

        /// <summary>
        /// One Rank call per node, each served from the cached table; counts the active spec only.
        /// </summary>
        public static int SpentInBranch(Player p, Branch b) => b.Nodes.Sum(n => Rank(p, n.Id));

        /// <summary>Row n opens on PointsPerTier times n points spent in the branch. A node
        /// with a requirement also needs that node at max rank.</summary>
        public static bool CanLearn(Player p, Branch b, Node n, out string reason) =>
            CanLearnWith(Ranks(p), TotalPoints(p), b, n, out reason);

        /// <summary>
        /// A copy the caller may edit and pass to CanLearnWith and SpentIn without touching the
        /// save.
        /// </summary>
        public static Dictionary<string, int> RanksCopy(Player p) => new Dictionary<string, int>(Ranks(p));
        /// <summary>
        /// Same value as TotalPoints.
        /// </summary>
        public static int TotalFor(Player p) => TotalPoints(p);
        /// <summary>
        /// SpentInBranch for a rank table that needn't be saved yet.
        /// </summary>
        public static int SpentIn(Dictionary<string, int> ranks, Branch b) =>
            b.Nodes.Sum(n => ranks.TryGetValue(n.Id, out int r) ? r : 0);

        /// <summary>
        /// Checks run in a fixed order and the first failure sets reason: no points at all, none
        /// left, node full, row still closed, requirement not at max rank.
        /// </summary>
        public static bool CanLearnWith(Dictionary<string, int> ranks, int total, Branch b, Node n, out string reason)
        {
            reason = null;
            // Zero total means below level 10; TotalPoints clamps to 0, so a negative never
            // reaches this check.
            if (total == 0)
            {
                reason = "Mastery points start at level " + FirstLevel;
                return false;
            }
            // Total minus everything spent across all branches, not just b.
            if (total - ranks.Values.Sum() <= 0)
            {
                reason = "No points left";
                return false;
            }
            // A full node is reported before the row check.
            if ((ranks.TryGetValue(n.Id, out int r) ? r : 0) >= n.MaxRanks)
            {
                reason = "Already at max rank";
                return false;
            }
            // The row gate counts only points in b: tier 3 needs 15. With 12 spent there, left is
            // 3 and the reason reads Needs 3 more points in Berserker (15 for this row).
            int need = n.Tier * PointsPerTier;
            int left = need - SpentIn(ranks, b);
            if (left > 0)
            {
                reason = $"Needs {left} more point{(left == 1 ? "" : "s")} in {b.Name} ({need} for this row)";
                return false;
            }
            if (n.Requires != null)
            {
                // The requirement is searched only in b; an id that isn't there lets the node
                // through.
                Node req = b.Nodes.FirstOrDefault(x => x.Id == n.Requires);
                // The required node must be at its own MaxRanks, not merely learned: Flurry needs
                // all 5 ranks of Twin Blades.
                if (req != null && (ranks.TryGetValue(req.Id, out int rr) ? rr : 0) < req.MaxRanks)
                {
                    reason = "Needs " + req.Name + " at max rank";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks again against the current saved ranks before writing; on failure the reason is
        /// shown as a centre message and nothing is saved.
        /// </summary>
        public static bool Learn(Player p, Branch b, Node n)
        {
            if (!CanLearn(p, b, n, out string why))
            {
                p.Message(MessageHud.MessageType.Center, why);
                return false;
            }
            // Copied so the cached table isn't altered; Save writes the copy and Changed makes the
            // next Ranks call parse it.
            var ranks = new Dictionary<string, int>(Ranks(p));
            // Adds exactly one rank per call.
            ranks[n.Id] = (ranks.TryGetValue(n.Id, out int r) ? r : 0) + 1;
            Save(p, ranks);
            return true;
        }

        // ---------------------------------------------------- Second spec & specs

        /// <summary>Clear the unlock and the spec choice, for tests.</summary>
        public static void TestForgetSpec2(Player p)
        {
            // Without the active-spec key ActiveSpec returns 1; the second spec's stored ranks
            // stay in place.
            p.m_customData.Remove(KeySpec2);
            p.m_customData.Remove(KeyActiveSpec);
            // Invalidates caches so a spec-2 rank table isn't kept after the switch back.
            Changed();
        }

        /// <summary>Unlock the second spec without the gold fee, for tests.</summary>
        public static void TestSetSpec2(Player p)
        {
            // Sets the same flag UnlockSpec2 writes, skipping the NPC and gold checks.
            p.m_customData[KeySpec2] = "1";
            Changed();
        }

        /// <summary>Where the second spec is unlocked.</summary>
        public static string Spec2Hint()
        {
            // Takes the first NPC with role dualspec from the quest database; a missing database
            // or NPC yields the generic hint.
            ValheimMMO.Quests.NpcDef og = ValheimMMO.Quests.QuestManager.Db?.npcs
                .FirstOrDefault(n => n.role == DualSpecRole);
            return og == null ? "A second spec is unlocked in Jarlsheim"
                : $"{og.name}, {og.title}, unlocks a second spec in Jarlsheim's great hall";
        }

        /// <summary>Role of the NPC that unlocks the second spec.</summary>
        public const string DualSpecRole = "dualspec";

        /// <summary>
        /// Checks in order: already unlocked, wrong or missing NPC, then gold, so the fee is only
        /// attempted once the first two pass.
        /// </summary>
        public static bool UnlockSpec2(Player p, ValheimMMO.Quests.NpcDef at, out string message)
        {
            if (Spec2Unlocked(p))
            {
                message = "Second spec already unlocked";
                return false;
            }
            // Only an NPC whose role is dualspec may unlock; otherwise the message tells the
            // player where to go.
            if (at == null || at.role != DualSpecRole)
            {
                message = Spec2Hint();
                return false;
            }
            // When TrySpend returns false the unlock is refused and the message gives the price.
            if (!Currency.Gold.TrySpend(p, Spec2Cost))
            {
                message = "Unlocking a second spec costs " + Currency.Economy.Format(Spec2Cost);
                return false;
            }
            // The flag is written only after the spend succeeded.
            p.m_customData[KeySpec2] = "1";
            message = "Second spec unlocked";
            return true;
        }

        /// <summary>A camp or a player base area; indoors only counts in a basement.</summary>
        public static bool InRestArea(Player p)
        {
            // Indoors is refused unless the position counts as a basement, even inside a camp.
            if (p.InInterior() && !Building.Basements.IsBasement(p.transform.position))
            {
                return false;
            }
            // Camps are accepted first; otherwise the player must stand inside a PlayerBase effect
            // area.
            if (World.Camps.IsInCamp(p.transform.position))
            {
                return true;
            }
            return EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.PlayerBase) != null;
        }

        /// <summary>
        /// Only the active-spec key changes; both specs' ranks stay stored, and Changed makes Ranks
        /// read the other spec's key next time.
        /// </summary>
        public static bool SwitchSpec(Player p, int spec, out string message)
        {
            // Switching to the current spec is refused before the unlock and rest-area checks.
            if (spec == ActiveSpec(p))
            {
                message = $"Spec {spec} is already active";
                return false;
            }
            // Spec 1 needs no unlock.
            if (spec == 2 && !Spec2Unlocked(p))
            {
                message = "Unlock your second spec first";
                return false;
            }
            if (!InRestArea(p))
            {
                message = "You can only switch specs in a camp or at your own base";
                return false;
            }
            // Stored as the spec number's text; ActiveSpec treats only "2" specially.
            p.m_customData[KeyActiveSpec] = spec.ToString();
            Changed();
            message = $"Switched to spec {spec}";
            return true;
        }

        // ------------------------------------------------------------- Respec

        public static int RespecCount(Player p)
        {
            // A missing or unparsable count reads as 0, and the same goes for the stored time.
            int count = p.m_customData.TryGetValue(KeyRespecCount, out string n) && int.TryParse(n, out int c) ? c : 0;
            double time = p.m_customData.TryGetValue(KeyRespecTime, out string s) && double.TryParse(s, out double t) ? t : 0;
            // World time in seconds from the network instance; without one, now is 0.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
            // Passes the count and the hours since the last paid respec: 7200 seconds apart gives
            // 2.0.
            return Currency.EconomyRules.RespecCounted(count, (now - time) / 3600d);
        }

        /// <summary>
        /// Fee from the player's level and the counted respecs, both handed to the economy rules.
        /// </summary>
        public static long RespecCost(Player p) => Currency.EconomyRules.RespecFee(ProgressionData.Get(p).Level, RespecCount(p));

        /// <summary>Clears the current spec's ranks; paid respecs are counted.</summary>
        public static void Reset(Player p, bool paid)
        {
            // Only paid resets raise the count and stamp the time; free resets leave both
            // untouched.
            if (paid)
            {
                // Builds on RespecCount, the value the economy rules return for elapsed time, not
                // the raw stored count.
                p.m_customData[KeyRespecCount] = (RespecCount(p) + 1).ToString();
                p.m_customData[KeyRespecTime] = (ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0).ToString();
            }
            // Clears only the active spec of the current class; Save also invalidates the caches.
            Save(p, new Dictionary<string, int>());
        }

        /// <summary>Free respec.</summary>
        public static void Reset(Player p) => Reset(p, false);

        // ------------------------------------------------------- Effects

        // Summed node effects, keyed "Kind|Key".
        private static Dictionary<string, float> _effects;
        /// <summary>
        /// -1 so the first Ranks call can't match, since _version starts at 0.
        /// </summary>
        private static int _cacheVersion = -1;
        // Time.time when cheat-death is ready again (120s cooldown)
        private static float _cheatDeathReady;

        /// <summary>
        /// Answers from a summed effect table that is rebuilt the first time it's needed after
        /// Ranks rebuilds its cache.
        /// </summary>
        public static float Sum(Player p, Fx kind, string key = "")
        {
            if (p == null)
            {
                return 0f;
            }
            // Ranks must run first: it may refund, and on a rebuild it nulls _effects so the table
            // below follows the new ranks.
            var ranks = Ranks(p);
            if (_effects == null)
            {
                _effects = new Dictionary<string, float>();
                // Tree of the player's current class.
                var tree = For(ProgressionData.Get(p).ClassId);
                if (tree != null)
                {
                    // Only nodes of that class count, so ids from another class in the rank table
                    // are ignored.
                    foreach (var n in tree.SelectMany(b => b.Nodes))
                    {
                        if (ranks.TryGetValue(n.Id, out int r) && r > 0)
                        {
                            foreach (var f in n.Effects)
                            {
                                string fk = f.Kind + "|" + f.Key;
                                // Adds PerRank × rank: Red Haze at 3 ranks adds 6 to Stat|Crit and
                                // 15 to CritDamage with the empty key.
                                _effects[fk] = (_effects.TryGetValue(fk, out float v) ? v : 0f) + f.PerRank * r;
                            }
                        }
                    }
                }
            }
            // The key must match exactly, including spaces and case; "Cleave" and "Cleave.Wide"
            // are separate entries.
            float tally = _effects.TryGetValue(kind + "|" + key, out float f2) ? f2 : 0f;
            // Only node effects are scaled by level sync; quest-reward and item effects are added
            // unscaled.
            return tally * Progression.LevelSync.MasteryScale(p)
                + Loot.QuestRewards.ItemFx(p, kind, key)
                + Loot.ItemEffects.MasteryFx(p, kind, key);
        }

        /// <summary>
        /// True only for a positive total, so a zero or negative sum reads as absent.
        /// </summary>
        public static bool Has(Player p, Fx kind, string key = "") => Sum(p, kind, key) > 0f;
        /// <summary>
        /// Behavior flags carry PerRank 1, so one learned rank makes this true unless scaling or
        /// other sources bring the sum to zero or below.
        /// </summary>
        public static bool Has(Player p, string flag) => Sum(p, Fx.Behavior, flag) > 0f;

        /// <summary>Adds the active spec's stat fx into a sheet.</summary>
        public static void AddStats(Player p, StatSheet total)
        {
            // Walks StatSheet indices as StatType values and pulls each stat's Fx.Stat sum by
            // name; zero sums are skipped.
            for (int i = 0; i < StatSheet.Count; i++)
            {
                var t = (StatType)i;
                float v = Sum(p, Fx.Stat, t.ToString());
                if (v != 0f)
                {
                    total[t] += v;
                }
            }
        }

        /// <summary>Cooldown reduction for an ability from mastery nodes.</summary>
        public static float CooldownReduction(Player p, string ability) =>
            Sum(p, Fx.AbilityCooldown, ability);

        /// <summary>
        /// Summed AbilityCost for the named ability; the caller decides how to apply it.
        /// </summary>
        public static float CostReduction(Player p, string ability) =>
            Sum(p, Fx.AbilityCost, ability);

        /// <summary>Damage multiplier (at most 1) for damage the player takes.</summary>
        public static float DamageTakenMultiplier(Player p)
        {
            // spec points act like a flat DamageTaken effect
            float reduce = Sum(p, Fx.DamageTaken) + SpecPoints(p, SpecRole.Tank) * TakenPerTankPoint;
            // Below 35% health adds the LowHealthDamageTaken nodes; at exactly 35% they don't
            // apply.
            if (p.GetHealthPercentage() < 0.35f)
            {
                reduce += Sum(p, Fx.LowHealthDamageTaken);
            }
            // BattleCryArmor counts only while the battlecry buff is active.
            if (Buffs.IsActive("battlecry"))
            {
                reduce += Sum(p, Fx.BattleCryArmor);
            }
            // Reduction is capped at 70%: a total of 15 gives 0.85, 45 gives 0.55, and 90 stops at
            // 0.3.
            return Mathf.Max(0.3f, 1f - reduce / 100f);
        }

        /// <summary>Bonus damage fraction when hitting a specific target with a skill.</summary>
        public static float TargetDamageBonus(Player p, Character target, Skills.SkillType skill)
        {
            float bonus = 0f;
            // Bows and crossbows share the Ranged bonus.
            bool bow = skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows;
            bool staff = Loot.QuarterstaffSkill.IsCasterWeaponSkill(skill);
            // Melee covers every skill that is neither bow nor caster weapon, except the skill
            // value 0, which gets no weapon bonus.
            if (!bow && !staff && skill != 0)
            {
                bonus += Sum(p, Fx.WeaponDamage, "Melee");
            }
            if (bow)
            {
                bonus += Sum(p, Fx.WeaponDamage, "Ranged");
            }
            if (staff)
            {
                bonus += Sum(p, Fx.WeaponDamage, "Spell");
            }
            float health = target.GetHealthPercentage();
            // Below 30% health adds execute bonuses and above 80% adds opener bonuses; a target in
            // between gets neither.
            if (health < 0.30f)
            {
                bonus += Sum(p, Fx.ExecuteDamage);
            }
            if (health > 0.80f)
            {
                bonus += Sum(p, Fx.OpenerDamage);
            }
            // Bosses and any mob whose rank isn't Normal count as elite.
            if (target.IsBoss() || World.MobLevels.GetRank(target) != World.MobRank.Normal)
            {
                bonus += Sum(p, Fx.EliteDamage);
            }
            // RageDamage needs the shared class resource to be Rage with 80 or more.
            if (ClassResource.Type == ResourceType.Rage && ClassResource.Current >= 80f)
            {
                bonus += Sum(p, Fx.RageDamage);
            }
            if (Buffs.IsActive("hitandrun"))
            {
                bonus += Sum(p, Fx.DashBuffDamage);
            }
            // A hit while a mark is live adds the bonus, and every hit sets a fresh 8s mark, so
            // the first hit on a target gets nothing and a second within 8s gets the bonus.
            float mark = Sum(p, Fx.MarkDamage);
            if (mark > 0f)
            {
                int id = target.GetInstanceID();
                if (Marks.TryGetValue(id, out float until) && Time.time < until)
                {
                    bonus += mark;
                }
                Marks[id] = Time.time + 8f;
            }
            // Percent points are summed and then turned into a fraction: 10 melee plus 20 execute
            // gives 0.30.
            return bonus / 100f;
        }

        /// <summary>
        /// Target instance id to the Time.time at which its mark ends, shared across calls.
        /// </summary>
        private static readonly Dictionary<int, float> Marks = new Dictionary<int, float>();

        /// <summary>Node effects that trigger on every kill.</summary>
        public static void OnKill(Player p)
        {
            // Percent of max health: 3 ranks of Enraged Regeneration give 9, healing 9% on each
            // kill.
            float heal = Sum(p, Fx.KillHeal);
            if (heal > 0f)
            {
                p.Heal(p.GetMaxHealth() * heal / 100f);
            }
            // The extension needs both the active buff and the flag; the buff is added again with
            // its remaining time plus 3s and its visual is replayed.
            if (Buffs.IsActive("battlecry") && Has(p, "Battle Cry.Extend"))
            {
                float remaining = Buffs.Remaining("battlecry") + 3f;
                Buffs.Add("battlecry", remaining);
                AbilityFx.BattleCry(p, remaining);
            }
        }

        /// <summary>Turns a killing blow into 1 hp when a cheat-death talent is ready. Called
        /// from the damage hook before incoming damage is applied; returns a multiplier.</summary>
        public static float CheatDeathMultiplier(Player p, float incoming)
        {
            // Skipped when no node grants it, while the 120s cooldown runs, or for non-positive
            // damage.
            if (!Has(p, Fx.CheatDeath) || Time.time < _cheatDeathReady || incoming <= 0f)
            {
                return 1f;
            }
            float health = p.GetHealth();
            // A non-lethal hit passes unchanged; a hit equal to current health counts as lethal.
            if (incoming < health)
            {
                return 1f;
            }
            // The cooldown is a static field, so one timer serves every player this code handles.
            _cheatDeathReady = Time.time + 120f;
            p.Message(MessageHud.MessageType.Center, "<color=#ffd75e>Unyielding!</color>");
            // Second Wind is readied only when the Second Wind.Ready flag is also learned.
            if (Has(p, "Second Wind.Ready")) { AbilityRunner.ResetCooldown("Second Wind"); }
            // Scales the hit so 1 health remains: 40 health and 100 incoming give 0.39, so 39
            // lands; at 1 health or less the multiplier is 0.
            return Mathf.Max(0f, (health - 1f) / incoming);
        }

        // ------------------------------------------------------ Checks

        private static readonly HashSet<Fx> AbilityKeyed = new HashSet<Fx>
        {
            Fx.AbilityDamage, Fx.AbilityCost, Fx.AbilityCooldown, Fx.BuffDuration,
            Fx.AbilityHeal, Fx.AbilityResource, Fx.MaxCharges,
        };

        /// <summary>
        /// Compact keys that Problems skips when matching ability-keyed effects against the class's
        /// ability names.
        /// </summary>
        private static readonly HashSet<string> AbilityIds = new HashSet<string>
        {
            "BattleCry", "HuntersFocus", "SecondWind",
        };

        /// <summary>
        /// Seconds ActiveBranch keeps its answer before recounting.
        /// </summary>
        private const float _activeBranchTtl = 0.25f;
        private static MasteryTrees.Branch _activeBranch;
        private static Player _activeBranchFor;
        /// <summary>
        /// -1 means no cached answer; Changed resets it to this.
        /// </summary>
        private static float _activeBranchAt = -1f;

        /// <summary>The branch with the most points spent, cached for a quarter second.</summary>
        public static MasteryTrees.Branch ActiveBranch(Player p)
        {
            if (p == null)
            {
                return null;
            }
            // Player compared by reference; any rank change goes through Changed, which resets the
            // timestamp.
            if (p == _activeBranchFor && _activeBranchAt >= 0f && Time.time - _activeBranchAt < _activeBranchTtl)
            {
                return _activeBranch;
            }
            var trees = For(ProgressionData.Get(p).ClassId);
            MasteryTrees.Branch best = null;
            // Starts at 0 with a strict comparison, so an empty spec returns null and a tie keeps
            // the earlier branch in For's order.
            int bestSpent = 0;
            if (trees != null)
            {
                foreach (var b in trees)
                {
                    // Counts the active spec through the cached rank table.
                    int spent = SpentInBranch(p, b);
                    if (spent > bestSpent)
                    {
                        best = b;
                        bestSpent = spent;
                    }
                }
            }
            // A null result is cached too, so an empty spec isn't recounted within the quarter
            // second.
            _activeBranchFor = p;
            _activeBranch = best;
            _activeBranchAt = Time.time;
            return best;
        }

        /// <summary>Lists layout problems found in the shipped trees.</summary>
        public static IEnumerable<string> Problems()
        {
            // Yields one message per finding, lazily; nothing is thrown.
            foreach (var tree in Trees)
            {
                // an id used twice in a class would share its ranks
                foreach (var twice in tree.Value.SelectMany(b => b.Nodes).GroupBy(n => n.Id).Where(g => g.Count() > 1))
                {
                    // A repeated id would make nodes share one saved rank.
                    yield return $"Mastery tree {tree.Key}: node id {twice.Key} is used {twice.Count()} times (ranks would be shared)";
                }
                // The class definition may be null, and then the ability checks below are skipped.
                var cls = ClassRegistry.Get(tree.Key);
                foreach (var b in tree.Value)
                {
                    string where = $"Mastery tree {tree.Key}/{b.Name}";
                    // Cell index is tier × 4 + column; two nodes in one cell are reported.
                    foreach (var row in b.Nodes.GroupBy(n => n.Tier * Columns + n.Col).Where(g => g.Count() > 1))
                    {
                        yield return $"{where}: {string.Join(" and ", row.Select(n => n.Id).ToArray())} share tier {row.First().Tier}, column {row.First().Col}";
                    }
                    // Deepest row of this branch; an empty branch counts as 0.
                    int deepest = b.Nodes.Count > 0 ? b.Nodes.Max(n => n.Tier) : 0;
                    for (int tier = 1; tier <= deepest; tier++)
                    {
                        // Ranks available below a tier must cover tier × 5. Berserker's tier 5
                        // needs 25, and tiers 0 to 4 hold 15 + 10 + 5 + 7 + 9 = 46.
                        int below = b.Nodes.Where(n => n.Tier < tier).Sum(n => n.MaxRanks);
                        if (below < tier * MasteryTrees.PointsPerTier)
                        {
                            yield return $"{where}: tier {tier} needs {tier * MasteryTrees.PointsPerTier} points but the tiers below hold only {below}";
                        }
                    }
                    // Exactly one capstone, on the branch's deepest tier, with a single rank.
                    var caps = b.Nodes.Where(n => n.IsCapstone).ToList();
                    if (caps.Count != 1 || caps[0].Tier != deepest || caps[0].MaxRanks != 1)
                    {
                        yield return $"{where}: needs exactly one capstone (1 rank, \"Capstone:\" text) on its deepest tier {deepest}";
                    }
                    foreach (MasteryTrees.Node n in b.Nodes)
                    {
                        // Tier may go up to TierLimit here, while MaxTier and Tiers follow the
                        // shipped data.
                        if (n.Tier < 0 || n.Tier > TierLimit || n.Col < 0 || n.Col >= Columns || n.MaxRanks < 1)
                        {
                            yield return $"{where}: {n.Id} is off the grid (tier {n.Tier}, column {n.Col}) or has no ranks";
                        }
                        if (n.Requires != null)
                        {
                            Node req = b.Nodes.FirstOrDefault(r => r.Id == n.Requires);
                            // The requirement must name a node of this branch on a strictly
                            // earlier tier.
                            if (req == null || req.Tier >= n.Tier)
                            {
                                yield return $"{where}: {n.Id} requires {n.Requires}, which isn't an earlier node of this branch";
                            }
                            else if (req.Col == n.Col)
                            {
                                // For a link within one column, any node in that column between
                                // the two tiers would sit under the drawn line.
                                Node crosses = b.Nodes.FirstOrDefault(o =>
                                    o.Col == n.Col && o.Tier > req.Tier && o.Tier < n.Tier);
                                if (crosses != null)
                                {
                                    yield return $"{where}: the line from {req.Id} to {n.Id} runs over {crosses.Id} (same column, between them)";
                                }
                            }
                        }
                        foreach (MasteryTrees.Effect e in n.Effects)
                        {
                            // A keyed effect must name an ability of the class, learned by about
                            // the level its tier opens.
                            string ability = e.Kind == Fx.Behavior ? Talents.AbilityOf(e.Key)
                                : (AbilityKeyed.Contains(e.Kind) && !AbilityIds.Contains(e.Key)) ? e.Key : null;
                            // Behavior flags map to their ability through Talents.AbilityOf; other
                            // ability-keyed kinds use the key itself unless it's one of the
                            // compact AbilityIds; any other kind has no ability to check.
                            AbilityDef def = cls != null && ability != null
                                ? cls.Abilities.FirstOrDefault(a => a.Name == ability) : null;
                            // The named ability isn't in the class's list, so the node would
                            // change nothing.
                            if (cls != null && ability != null && def == null)
                            {
                                yield return $"{where}: {n.Id} changes \"{e.Key}\", which isn't a {cls.Id} ability (the node would do nothing)";
                            }
                            // Only abilities learned after level 14 are checked. Tier 2 reads as
                            // about level 20; an ability learned at 23 gives 20 < 21 and is
                            // reported, one at 22 gives 20 < 20 and passes.
                            if (def != null && def.UnlockLevel > MasteryTrees.FirstLevel + 4
                                && TierOpensAt(n.Tier) + 1 < def.UnlockLevel - 2)
                            {
                                yield return $"{where}: {n.Id} (tier {n.Tier}, about level {TierOpensAt(n.Tier) + 1}) changes {def.Name}, learned at level {def.UnlockLevel}";
                            }
                            // Weapon damage keys are Melee, Ranged or Spell.
                            if (e.Kind == Fx.WeaponDamage && e.Key != "Melee" && e.Key != "Ranged" && e.Key != "Spell")
                            {
                                // TargetDamageBonus only reads these three keys, so any other
                                // weapon key would never apply.
                                yield return $"{where}: {n.Id} has weapon damage for \"{e.Key}\" (Melee, Ranged or Spell)";
                            }
                        }
                    }
                }
            }
        }
    }
}
