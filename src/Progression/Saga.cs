using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Core;

namespace ValheimMMO.Progression
{
    /// <summary>
    /// The account Saga: deeds earn points that the account spends on perks in four
    /// trees (Wanderer, Gatherer, Craftsman, Survivor), each perk a few ranks of a small
    /// percentage bonus that applies to all the account's characters.
    ///
    /// The deeds and the trees' layout are read from saga.json; the ranks themselves,
    /// the points and the weekly reset are kept by AccountProgress on the realm's server.
    /// </summary>
    public static class Saga
    {
        /// <summary>Key of the pre-account Saga ranks.</summary>
        public const string LegacyKeyRanks = "ValheimMMO.Saga";
        /// <summary>
        /// Default for the MaxPerCharacter entry, and for Cap before Bind has run. Despite the
        /// name, it caps the whole account's spending, not one character's.
        /// </summary>
        public const int DefaultMaxPerCharacter = 16;
        /// <summary>The character level at which the Saga unlocks.</summary>
        public const int UnlockLevel = 20;
        /// <summary>The most points the account may have spent across the four Saga trees.</summary>
        public static ConfigEntry<int> MaxPerCharacter;
        /// <summary>
        /// Each value is a fraction per rank. Five ranks (Perk's default Max) of 0.02 give 0.10,
        /// which Describe shows as "10".
        /// </summary>
        public const float XpPerRank = 0.02f; // experience, while levelling
        public const float RidePerRank = 0.02f; // mount speed
        public const float SailPerRank = 0.02f; // a ship the character captains
        public const float FlightPerRank = 0.04f; // Valkyrie flights' price
        public const float YieldPerRank = 0.02f; // chance of an extra stack when gathering
        public const float GatherSpeedPerRank = 0.03f; // work to fell and mine, for trees and ore
        /// <summary>
        /// With Keen Eye's Max of 3 this tops out at 0.015, shown as "1.5".
        /// </summary>
        public const float RarePerRank = 0.005f; // rare gathering
        public const float SkillPerRank = 0.08f; // profession gain
        public const float RepairPerRank = 0.05f; // repairs at a smith
        public const float FoodPerRank = 0.04f; // food and potions
        public const float RestedPerRank = 0.1f; // the rested bonus's cap
        /// <summary>
        /// Five ranks give 0.005 of health a second, which Describe shows as "0.5".
        /// </summary>
        public const float HealthRegenPerRank = 0.001f; // out of combat
        public const float ManaRegenPerRank = 0.06f; // out of combat
        public const float DeathPerRank = 0.1f; // gear's wear when you die
        public const string Wanderer = "Wanderer";
        public const string Gatherer = "Gatherer";
        public const string Craftsman = "Craftsman";
        public const string Survivor = "Survivor";
        /// <summary>
        /// ApplyLayout clamps every perk's column into 0 to Columns - 1.
        /// </summary>
        public const int Columns = 3;
        /// <summary>The points a row asks before its perks open; saga.json's `pointsPerRow` and per-perk `needsPoints` can override it.</summary>
        public const int DefaultPointsPerRow = 2;

        public class Deed
        {
            public string id;
            public string category;
            public string name;
            public string description;
            public string key;
            public int count = 1;
        }

        public class Perk
        {
            public string Id;
            public string Tree;
            public string Name;
            public string Text;
            public float PerRank;
            public int Max = 5;
            public bool Percent = true;
            /// <summary>
            /// Row, Col, Requires, ReqRank, Icon, ZoneTier and NeedsPoints are all overwritten by
            /// ApplyLayout, so values given in the Perks list are replaced on Load.
            /// </summary>
            public int Row;
            public int Col = 1;
            /// <summary>
            /// Only a perk's first rank asks this rank in its requirement. Later ranks are not
            /// rechecked.
            /// </summary>
            public int ReqRank = 1;
            public int ZoneTier;
            public int NeedsPoints;
            public string Requires;
            public string Icon;
            public string Describe(int rank)
            {
                // Text is a format string whose {0} takes the total percent to one decimal, in
                // invariant culture. Rank 3 of Fair Winds gives 3 × 0.02 × 100 = "6". A stray
                // brace in Text makes string.Format throw.
                return string.Format(CultureInfo.InvariantCulture, Text, (rank * PerRank * 100f).ToString("0.#", CultureInfo.InvariantCulture));
            }
        }

        public static List<Deed> Deeds = new List<Deed>();
        public static readonly string[] Trees = { Wanderer, Gatherer, Craftsman, Survivor };
        /// <summary>The points a row needs, as set by saga.json. Default DefaultPointsPerRow.</summary>
        public static int PointsPerRow = 2;

        private class DeedFile
        {
            public List<Deed> deeds = new List<Deed>();
            public List<PerkLayout> perks = new List<PerkLayout>();
            /// <summary>
            /// Newtonsoft keeps this initial value when the file has no pointsPerRow key, so a
            /// missing key means DefaultPointsPerRow.
            /// </summary>
            public int pointsPerRow = DefaultPointsPerRow;
        }

        public class PerkLayout
        {
            public string id;            // a perk's Id
            public int row;              // its place in its tree, from 0
            public int col = 1;          // its slot that row: 0 left, 1 middle, 2 right
            public string requires;      // the perk in this tree it leads on from; "" or null for a tree base
            public int requiresRank = 1; // the rank in it a perk's first rank asks
            public int tier;             // the world tier the perk needs before it's seen; 0 none
            /// <summary>
            /// For example, with row 3 and PointsPerRow 2, a perk left at -1 needs 6 points.
            /// </summary>
            public int needsPoints = -1; // points its tree must spend before the perk opens; below 0, PointsPerRow times its row
            public string icon;          // the perk's icon
        }

        /// <summary>
        /// The perks of the four trees, in each tree's order; ApplyLayout places them
        /// in rows and links each to the one it leads on from.
        /// </summary>
        public static readonly List<Perk> Perks = new List<Perk> {
            // Wanderer, the roads
            new Perk { Id = "w_xp", Tree = Wanderer, Name = "Quick Study", PerRank = XpPerRank,
                Text = "+{0}% experience while levelling." },
            new Perk { Id = "w_ride", Tree = Wanderer, Name = "Steady Rider", PerRank = RidePerRank,
                Text = "+{0}% mount speed." },
            new Perk { Id = "w_sail", Tree = Wanderer, Name = "Fair Winds", PerRank = SailPerRank,
                Text = "+{0}% speed for a ship you captain." },
            new Perk { Id = "w_flight", Tree = Wanderer, Name = "Cheap Passage", PerRank = FlightPerRank,
                Text = "Valkyrie flights cost {0}% less." },
            // Gatherer, the land's bounty
            new Perk { Id = "g_yield", Tree = Gatherer, Name = "Bountiful Hands", PerRank = YieldPerRank,
                Text = "+{0}% chance of an extra stack when you gather (with the profession)." },
            new Perk { Id = "g_speed", Tree = Gatherer, Name = "Steady Swing", PerRank = GatherSpeedPerRank,
                Text = "Trees and ore take {0}% less work to fell and mine. Creatures are not affected." },
            new Perk { Id = "g_rare", Tree = Gatherer, Name = "Keen Eye", Max = 3, PerRank = RarePerRank,
                Text = "+{0}% chance of a rare find when you gather." },
            // Craftsman, skill, repair and food
            new Perk { Id = "c_skill", Tree = Craftsman, Name = "Quick Learner", PerRank = SkillPerRank,
                Text = "Professions improve {0}% faster." },
            new Perk { Id = "c_repair", Tree = Craftsman, Name = "Thrifty Smith", PerRank = RepairPerRank,
                Text = "Repairs at a smith cost {0}% less." },
            new Perk { Id = "c_food", Tree = Craftsman, Name = "Hearty Fare", PerRank = FoodPerRank,
                Text = "Food and potions last {0}% longer." },
            // Survivor, rest, recovery and death
            new Perk { Id = "s_rested", Tree = Survivor, Name = "Well Rested", PerRank = RestedPerRank,
                Text = "Your rested bonus can bank {0}% more experience." },
            new Perk { Id = "s_health", Tree = Survivor, Name = "Second Wind", PerRank = HealthRegenPerRank,
                Text = "Out of combat only: +{0}% of your health back every second." },
            new Perk { Id = "s_mana", Tree = Survivor, Name = "Calm Mind", PerRank = ManaRegenPerRank,
                Text = "Out of combat only: Mana comes back {0}% faster." },
            new Perk { Id = "s_death", Tree = Survivor, Name = "Gentle Fall", PerRank = DeathPerRank,
                Text = "Your gear loses {0}% less durability when you die." }
        };

        /// <summary>
        /// A reward the account reaches at a point total.
        /// </summary>
        public class Reward
        {
            public int Points;
            public string Id;
            public string Kind; // "cosmetic", "pet", "mount"
            public string Ref; // what the Kind refers to
            public string Name;
            public string Description;
        }
        /// <summary>
        /// NextReward sorts by Points itself, so the order of this list does not matter.
        /// </summary>
        public static readonly List<Reward> Rewards = new List<Reward> {
            new Reward { Points = 15, Id = "saga_trail", Kind = "cosmetic", Ref = "saga_trail", Name = "Wayfarer's Trail",
                Description = "A trail of golden feathers (Cosmetics window)." },
            new Reward { Points = 25, Id = "saga_pet", Kind = "pet", Ref = "saga_wolf", Name = "Saga Wolf",
                Description = "A recoloured wolf pet for every character on the account." },
            new Reward { Points = 40, Id = "saga_mantle", Kind = "cosmetic", Ref = "saga_mantle",
                Name = "Saga Mantle", Description = "A gold and crimson mantle for your back (Cosmetics window)." },
            new Reward { Points = 55, Id = "saga_mount", Kind = "mount", Ref = "saga_lox",
                Name = "Saga Lox", Description = "A golden-coated lox mount for the whole account." }
        };

        public static readonly Dictionary<string, string> TreeBlurb = new Dictionary<string, string> {
            { Wanderer, "Roads, rides and voyages." },
            { Gatherer, "What the land gives." },
            { Craftsman, "Skill, repairs and a good meal." },
            { Survivor, "Rest, recovery and a gentler fall." }
        };

        public static void Bind(ConfigFile config)
        {
            _enabledCfg = ServerConfig.Bind(config, "Saga", "Enabled", true,
                "The account Saga: points earned from deeds are spent on small perks that apply to all the account's characters; off: the perks do nothing and no points can be spent (spent points are kept)");
            MaxPerCharacter = ServerConfig.Bind(config, "Saga", "MaxPerCharacter", DefaultMaxPerCharacter,
                "Most Saga points the account can have spent on perks (they apply to all its characters; the key keeps its old name)");
        }

        /// <summary>
        /// A null text reads as "{}", and a "null" document leaves file null. Either way every perk
        /// falls back to its tree's default placement. On a parse error, layout stays null, so the
        /// same default placement applies and the deeds are emptied.
        /// </summary>
        public static void Load()
        {
            List<PerkLayout> layout = null;
            PointsPerRow = DefaultPointsPerRow;
            try
            {
                DeedFile file = JsonConvert.DeserializeObject<DeedFile>(DataFiles.Text(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "saga.json")) ?? "{}");
                Deeds = file?.deeds ?? new List<Deed>();
                layout = file?.perks;
                // A negative pointsPerRow becomes 0, which opens every defaulted row at once.
                PointsPerRow = Math.Max(0, file?.pointsPerRow ?? DefaultPointsPerRow);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Saga: could not read saga.json: " + ex.Message);
                Deeds = new List<Deed>();
            }
            // Runs after PointsPerRow is final, since defaulted NeedsPoints are computed from it.
            ApplyLayout(layout);
            Plugin.Log.LogInfo(string.Format("Loaded {0} Saga deeds, a perk tree of {1} tiers", Deeds.Count, Rows));
        }

        /// <summary>The number of rows the trees have: 1 without perks, else the last row plus one.</summary>
        public static int Rows
        {
            get
            {
                if (Perks.Count == 0) { return 1; }
                return Perks.Max(x => x.Row) + 1;
            }
        }

        /// <summary>The most Saga points the account may spend, at least zero (default <see cref="DefaultMaxPerCharacter"/>).</summary>
        public static int Cap => Math.Max(0, MaxPerCharacter?.Value ?? DefaultMaxPerCharacter);
        private static ConfigEntry<bool> _enabledCfg;
        /// <summary>Whether the Saga's perks do anything: off, they give nothing and no points can be spent.</summary>
        public static bool Enabled => _enabledCfg == null || _enabledCfg.Value;
        /// <summary>Bumps whenever the Saga ranks change, so the window redraws.</summary>
        public static int Version;
        /// <summary>
        /// Linear search. An unknown or null id gives null, which Rank turns into 0 and Requirement
        /// into no requirement.
        /// </summary>
        public static Perk Get(string id) { return Perks.FirstOrDefault(p => p.Id == id); }

        /// <summary>Places the perks from the saga.json layout, or in each tree's order one row apiece when a perk has none; a bad `requires` is dropped with a warning.</summary>
        public static void ApplyLayout(List<PerkLayout> layout)
        {
            // A perk with no layout entry goes one row below the previous perk of its tree, in the
            // middle column, and leads on from it. Wanderer's four perks then fill rows 0 to 3 and
            // need 0, 2, 4 and 6 points with PointsPerRow 2.
            foreach (string tree in Trees)
            {
                Perk leading = null;
                int rowNo = 0;
                foreach (Perk perk in Perks.Where(x => x.Tree == tree))
                {
                    // The first layout entry with the perk's id wins; later duplicates are
                    // ignored.
                    PerkLayout own = layout?.FirstOrDefault(x => x != null && x.id == perk.Id);
                    perk.Row = own != null ? Math.Max(0, own.row) : rowNo;
                    perk.Col = own != null ? Mathf.Clamp(own.col, 0, Columns - 1) : 1;
                    perk.Requires = own != null ? own.requires : leading?.Id;
                    perk.ReqRank = own != null ? Math.Max(1, own.requiresRank) : 1;
                    perk.Icon = own?.icon;
                    perk.ZoneTier = own != null ? Math.Max(0, own.tier) : 0;
                    // An explicit needsPoints of 0 or more is kept as it is, even when it is below
                    // an earlier row's.
                    perk.NeedsPoints = own != null && own.needsPoints >= 0 ? own.needsPoints : PointsPerRow * perk.Row;
                    leading = perk;
                    // A defaulted perk after a laid-out one continues from that perk's row, e.g.
                    // row 4 after a perk placed in row 3.
                    rowNo = perk.Row + 1;
                }
            }
            foreach (Perk perk in Perks)
            {
                Perk req = Get(perk.Requires);
                // Keeping only same-tree requirements in a strictly earlier row means every chain
                // ends at a base and can't loop. It also lets Ordered's row sort put a requirement
                // before what needs it. An empty requires finds no perk either, so it is cleared
                // here with the warning.
                if (perk.Requires != null && (req == null || req.Tree != perk.Tree || req.Row >= perk.Row))
                {
                    Plugin.Log?.LogWarning("Saga: perk " + perk.Id + " requires " + perk.Requires + ", not an earlier perk of its tree: no requirement");
                    perk.Requires = null;
                }
            }
        }

        /// <summary>The perk <paramref name="perk"/> leads on from, or null for a base.</summary>
        public static Perk Requirement(Perk perk) { return perk == null ? null : Get(perk.Requires); }

        /// <summary>True if <paramref name="ranks"/> hold enough ranks in the perk's requirement for its first rank.</summary>
        public static bool RequirementMet(Dictionary<string, int> ranks, Perk perk)
        {
            Perk need = Requirement(perk);
            // The requirement's rank is read unclamped, and a missing key counts as 0.
            return need == null || (ranks.TryGetValue(need.Id, out int r) ? r : 0) >= perk.ReqRank;
        }

        /// <summary>Points the tree has spent (each perk's rank, clamped, summed).</summary>
        public static int SpentInTree(Dictionary<string, int> ranks, string tree)
        {
            // Each rank is clamped to its perk's range and unknown ids are ignored. Spent, by
            // contrast, sums the raw values of every key.
            return Perks.Where(k => k.Tree == tree)
                .Sum(k => ranks.TryGetValue(k.Id, out int r) ? Mathf.Clamp(r, 0, k.Max) : 0);
        }

        /// <summary>True if this perk's row is open: its tree has spent the points the perk needs.</summary>
        public static bool TierMet(Dictionary<string, int> ranks, Perk perk)
        {
            return perk == null || SpentInTree(ranks, perk.Tree) >= perk.NeedsPoints;
        }

        /// <summary>The points row <paramref name="row"/> of a tree needs: the least its perks need, or PointsPerRow per row when it has none.</summary>
        public static int RowNeeds(string tree, int row)
        {
            List<Perk> ofRow = Perks.Where(k => k.Tree == tree && k.Row == row).ToList();
            return ofRow.Count == 0 ? PointsPerRow * row : ofRow.Min(k => k.NeedsPoints);
        }

        /// <summary>True while the perk's world tier is not yet open to the character.</summary>
        public static bool Veiled(Player p, Perk perk)
        {
            // A ZoneTier of 0 is never veiled, and Seen is not asked.
            return perk != null && perk.ZoneTier > 0 && !Seen.TierOpen(p, perk.ZoneTier);
        }

        /// <summary>The next reward above the given point total, or null.</summary>
        public static Reward NextReward(int points)
        {
            return Rewards.Where(r => r.Points > points).OrderBy(r => r.Points).FirstOrDefault();
        }

        public static Dictionary<string, int> Parse(string json)
        {
            // Null, empty or malformed JSON, and a "null" document, all give an empty dictionary,
            // never null.
            if (string.IsNullOrEmpty(json)) { return new Dictionary<string, int>(); }
            try { return JsonConvert.DeserializeObject<Dictionary<string, int>>(json) ?? new Dictionary<string, int>(); }
            catch (Exception) { return new Dictionary<string, int>(); }
        }

        /// <summary>The account's ranks for the local character (or while there is none); no ranks for any other character.</summary>
        public static Dictionary<string, int> RanksOf(Player p)
        {
            // Any character but the local one gets the shared empty None. With no local player at
            // all, the account's ranks are returned.
            if (p == null || (p != Player.m_localPlayer && Player.m_localPlayer != null))
            {
                return None;
            }
            return AccountProgress.Ranks;
        }

        /// <summary>
        /// Shared by every caller of RanksOf, so nothing may write to it.
        /// </summary>
        private static readonly Dictionary<string, int> None = new Dictionary<string, int>();

        /// <summary>The rank in a perk from explicit ranks (0 for none, or an unknown key).</summary>
        public static int Rank(Dictionary<string, int> ranks, string perk)
        {
            int r;
            if (ranks == null || perk == null || !ranks.TryGetValue(perk, out r)) { return 0; }
            // Clamped to 0..Max. An unknown perk counts as Max 0, so a stale key gives rank 0.
            return Mathf.Clamp(r, 0, Get(perk)?.Max ?? 0);
        }

        /// <summary>The character's rank in a perk on its account (0 for none, or an unknown key).</summary>
        public static int Rank(Player p, string perk) { return Rank(RanksOf(p), perk); }
        /// <summary>The sum of the ranks (what spend checks against the cap).</summary>
        public static int Spent(Dictionary<string, int> ranks) { return ranks.Values.Sum(); }
        /// <summary>The account's Saga points spent (what spend checks against the cap).</summary>
        public static int Spent(Player p) { return Spent(RanksOf(p)); }

        /// <summary>Another account's rank in a perk, from the server's ranks.</summary>
        public static int RankOfAccount(string account, string perk)
        {
            return Rank(AccountProgress.ServerRanks(account), perk);
        }

        private static float Value(Player p, string perk)
        {
            // With the Saga off, every bonus is 0, so each factor below is exactly 1. Four ranks
            // of Cheap Passage give 0.16, so FlightPriceFactor is 0.84.
            return Enabled ? Rank(p, perk) * (Get(perk)?.PerRank ?? 0f) : 0f;
        }

        /// <summary>Extra experience while levelling.</summary>
        public static float XpBonus(Player p) { return Value(p, "w_xp"); }
        /// <summary>A multiplier on the account's mount speed.</summary>
        public static float RidingFactor(string account) { return 1f + (Enabled ? RankOfAccount(account, "w_ride") * RidePerRank : 0f); }
        /// <summary>A multiplier on the speed of a ship the character captains.</summary>
        public static float SailFactor(Player p) { return 1f + Value(p, "w_sail"); }
        /// <summary>A multiplier on a Valkyrie flight's price.</summary>
        public static float FlightPriceFactor(Player p) { return 1f - Value(p, "w_flight"); }
        /// <summary>The chance of an extra stack when gathering.</summary>
        public static float GatherYieldChance(Player p) { return Value(p, "g_yield"); }
        /// <summary>Trees and ore are easier to fell and mine: a multiplier on the work the
        /// tool does, not on creatures.</summary>
        public static float GatherSpeedFactor(Player p) { return 1f + Value(p, "g_speed"); }
        /// <summary>The chance of a rare find.</summary>
        public static float RareFindChance(Player p) { return Value(p, "g_rare"); }
        /// <summary>A multiplier on profession gain.</summary>
        public static float SkillGainFactor(Player p) { return 1f + Value(p, "c_skill"); }
        /// <summary>Repairs at a smith: a multiplier on the price.</summary>
        public static float RepairPriceFactor(Player p) { return 1f - Value(p, "c_repair"); }
        /// <summary>Food and potions last longer: a multiplier on their duration.</summary>
        public static float FoodDurationFactor(Player p) { return 1f + Value(p, "c_food"); }
        /// <summary>A multiplier on the rested bonus's cap.</summary>
        public static float RestedCapFactor(Player p) { return 1f + Value(p, "s_rested"); }
        /// <summary>As the other overload, but for an account's server-side ranks.</summary>
        public static float RestedCapFactor(string account) { return 1f + (Enabled ? RankOfAccount(account, "s_rested") * RestedPerRank : 0f); }
        /// <summary>The share of health back a second out of combat.</summary>
        public static float HealthRegenPerSecond(Player p) { return Value(p, "s_health"); }
        /// <summary>Mana back out of combat: a multiplier on its regeneration.</summary>
        public static float ManaRegenFactor(Player p) { return 1f + Value(p, "s_mana"); }
        /// <summary>The share of the usual durability loss gear takes when you die.</summary>
        public static float DeathWearFactor(Player p) { return 1f - Value(p, "s_death"); }

        /// <summary>Why one more rank in a perk can't be added to <paramref name="ranks"/>, or null if it can.</summary>
        public static string CheckAdd(Dictionary<string, int> ranks, string perkId, int points, bool unlocked, int cap)
        {
            // The checks run in this order and the first failure is the message shown. ranks must
            // not be null.
            Perk perk = Get(perkId);
            if (perk == null) { return "There is no such perk."; }
            if (!unlocked)
            {
                return "The Saga unlocks when one of your characters reaches level " + UnlockLevel + ".";
            }
            int cur;
            int curRank = ranks.TryGetValue(perkId, out cur) ? cur : 0;
            if (curRank >= perk.Max)
            {
                return perk.Name + " is at its highest rank.";
            }
            // The requirement and row gates apply only to a perk's first rank. Once ranked, it can
            // grow regardless.
            if (curRank == 0 && !RequirementMet(ranks, perk))
            {
                Perk need = Requirement(perk);
                return perk.Name + " needs " + (perk.ReqRank > 1 ? perk.ReqRank + " ranks" : "a rank") + " in " + (need != null ? need.Name : null) + " first.";
            }
            if (curRank == 0 && !TierMet(ranks, perk))
            {
                int missing = perk.NeedsPoints - SpentInTree(ranks, perk.Tree);
                return perk.Name + " needs " + missing + " more point" + (missing == 1 ? "" : "s") + " in " + perk.Tree + " first (" + perk.NeedsPoints + " for its row).";
            }
            int spent = Spent(ranks);
            // The budget is the smaller of cap and points earned. With cap 16 and 10 points,
            // spending stops at 10 with the "no points left" text; with 20 points it stops at 16
            // with CapText.
            if (spent >= Math.Min(cap, points))
            {
                return spent < cap ? "No Saga points left. Complete deeds to earn more." : CapText(cap);
            }
            return null;
        }

        /// <summary>The Saga's "spent the whole cap, so reset to change anything" message.</summary>
        public static string CapText(int cap)
        {
            return "Your account has spent its " + cap + " Saga points. Reset (once a week) to change them.";
        }

        /// <summary>The check behind <see cref="TrySpend"/> for a character: <see cref="CheckAdd"/>, plus, for a perk not yet ranked,
        /// its world tier or its requirement's not yet open.</summary>
        public static string CheckSpend(Player p, Dictionary<string, int> ranks, string perkId)
        {
            Perk perk = Get(perkId);
            if (p == null || perk == null) { return "There is no such perk."; }
            int cur;
            int curRank = ranks.TryGetValue(perkId, out cur) ? cur : 0;
            // Asked only once the Saga is unlocked, so a locked account gets CheckAdd's unlock
            // message instead.
            if (curRank == 0 && AccountProgress.Unlocked && Veiled(p, perk))
            {
                return "This perk opens with a later land.";
            }
            // When the missing requirement is itself veiled, its name is hidden as "???".
            if (curRank == 0 && !RequirementMet(ranks, perk) && Veiled(p, Requirement(perk)))
            {
                return perk.Name + " needs " + (perk.ReqRank > 1 ? perk.ReqRank + " ranks" : "a rank") + " in ??? first.";
            }
            return CheckAdd(ranks, perkId, AccountProgress.Points, AccountProgress.Unlocked, AccountProgress.Cap);
        }

        /// <summary>
        /// Adds <paramref name="adds"/> to the committed ranks one rank at a time, checking each with <see cref="CheckAdd"/>;
        /// returns the new ranks (without zeros), or null with <paramref name="error"/> set.
        /// </summary>
        public static Dictionary<string, int> ApplyBatch(
            Dictionary<string, int> committed, Dictionary<string, int> adds, int points, bool unlocked, int cap, out string error)
        {
            error = null;
            // A copy, so committed is never changed. A null committed starts from no ranks.
            Dictionary<string, int> target = new Dictionary<string, int>(committed ?? None);
            if (adds == null || adds.Count == 0) { error = "Nothing to apply."; return null; }
            // Zero or negative counts are refused. The total is checked against Math.Max(1, cap),
            // so with a cap of 0 a single rank gets through to CheckAdd, which then returns
            // CapText. A total past int.MaxValue makes Sum throw OverflowException.
            if (adds.Values.Any(n => n <= 0) || adds.Values.Sum() > Math.Max(1, cap))
            {
                error = "That is more points than the account may spend.";
                return null;
            }
            // one rank at a time, in a fixed order, so each check sees the ranks before it
            foreach (KeyValuePair<string, int> kv in Ordered(adds))
            {
                for (int i = 0; i < kv.Value; i++)
                {
                    error = CheckAdd(target, kv.Key, points, unlocked, cap);
                    if (error != null) { return null; }
                    int cur;
                    target[kv.Key] = (target.TryGetValue(kv.Key, out cur) ? cur : 0) + 1;
                }
            }
            // Zero ranks, including any carried over from committed, are dropped.
            return target.Where(kv => kv.Value > 0).ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        /// <summary>The ranks to add in order (row, then id), so a requirement lands before what needs it, as on the server.</summary>
        private static IEnumerable<KeyValuePair<string, int>> Ordered(Dictionary<string, int> adds)
        {
            // Ordinal comparison keeps the order independent of culture. Unknown ids sort as row 0
            // and then fail in CheckAdd. ToList fixes the order before the loops walk it.
            return adds.OrderBy(k => Get(k.Key)?.Row ?? 0).ThenBy(k => k.Key, StringComparer.Ordinal).ToList();
        }

        /// <summary>Spends one Saga point on a perk.</summary>
        public static string TrySpend(Player p, string perkId)
        {
            // A null id becomes "" because a Dictionary key can't be null. "" then finds no perk.
            return SpendBatch(p, new Dictionary<string, int> { { perkId ?? "", 1 } });
        }

        /// <summary>
        /// Checks each rank to add with <see cref="CheckSpend"/>, then asks the server to add them in one message
        /// and shows the new ranks; returns an error, or null.
        /// </summary>
        public static string SpendBatch(Player p, Dictionary<string, int> adds)
        {
            if (p == null) { return "No character."; }
            // Checked before Ready, so a switched-off Saga says so even outside a realm.
            if (!Enabled)
            {
                return "The Saga is switched off on this server.";
            }
            if (adds == null || adds.Count == 0) { return "Nothing to apply."; }
            if (!AccountProgress.Ready)
            {
                return "The Saga is kept by the realm's server: join a realm to spend points.";
            }
            // the checks run on a copy of the ranks; nothing is sent if any fails
            Dictionary<string, int> working = new Dictionary<string, int>(RanksOf(p));
            foreach (KeyValuePair<string, int> kv in Ordered(adds))
            {
                for (int i = 0; i < kv.Value; i++)
                {
                    string err = CheckSpend(p, working, kv.Key);
                    if (err != null) { return err; }
                    int c;
                    working[kv.Key] = (working.TryGetValue(kv.Key, out c) ? c : 0) + 1;
                }
            }
            // The adds are sent as given, not in checked order. Only after the request goes out
            // are the checked ranks shown and Version bumped.
            if (!AccountProgress.RequestSpend(adds))
            {
                return "The realm's server can't be reached.";
            }
            AccountProgress.ShowRanks(working);
            Version++;
            return null;
        }

        /// <summary>Asks the server to reset this account's ranks, once a week.</summary>
        public static string Reset(Player p)
        {
            if (p == null) { return "No character."; }
            if (!AccountProgress.Ready)
            {
                return "The Saga is kept by the realm's server: join a realm to reset it.";
            }
            // Nothing spent is refused before the weekly limit is checked or any request is sent.
            if (Spent(p) == 0) { return "No Saga points are spent."; }
            if (!AccountProgress.ResetAvailable)
            {
                return "Your Saga perks can be reset once a week. " + AccountProgress.ResetText + ".";
            }
            return AccountProgress.RequestReset() ? null : "The realm's server can't be reached.";
        }
    }
}
