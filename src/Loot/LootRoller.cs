/*
 * Rolls loot for creature kills and builds the dropped items. OnCreatureKilled gets a drop count,
 * rank and per-item rarity, then picks a prefab through CreateUncollectedGear, CreateGear or
 * CreateWorldGear; each of these ends in MakeGear and ApplyRarity, which stamp rarity, tier, role
 * and stat lines into the item's m_customData. GetRarity, GetStat, ItemLevel and SellPrice parse
 * those strings back later. The static Tiers table, the lazy _allGear set and the TierOfPrefab map
 * are shared by all paths, and LoadTiers rebuilds them. Each public builder runs its Impl inside
 * its own LootRng.Fresh() scope, so nested calls open nested scopes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using ValheimMMO.Progression;
using ValheimMMO.Stats;
using ValheimMMO.World;
using UnityEngine;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Static only; all state lives in static fields and is shared by every caller in the process.
    /// </summary>
    public static class LootRoller
    {
        /// <summary>
        /// Keys into m_customData. Values are always strings: ints for rarity and tier,
        /// invariant-culture floats for stats.
        /// </summary>
        public const string KeyRarity = "ValheimMMO.Rarity";
        public const string KeyDamagePct = "ValheimMMO.DamagePct";
        public const string KeyHealth = "ValheimMMO.Health";
        public const string KeyStamina = "ValheimMMO.Stamina";
        /// <summary>
        /// Joined with a StatType enum name, so a stat line is stored under this prefix followed by
        /// the enum member's name, as GetItemStat reads it.
        /// </summary>
        public const string KeyStatPrefix = "ValheimMMO.Stat.";
        public const string KeyJewelrySlot = "ValheimMMO.JewelrySlot";
        public const string KeyTier = "ValheimMMO.Tier";
        public const string KeyItemLevelBonus = "ValheimMMO.ItemLevelBonus";

        /// <summary>
        /// Lazy set of every name in Tiers, built on the first IsTierGear call; null means it must
        /// be rebuilt, which is why LoadTiers resets it.
        /// </summary>
        private static HashSet<string> _allGear;

        // Default loot tiers by index; LoadTiers replaces them from data.
        private static string[][] Tiers = new[]
        {
            new[] { "Club", "AxeFlint", "KnifeFlint", "SpearFlint", "Bow", "ShieldWood",
                    "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather", "CapeDeerHide" },
            new[] { "AxeBronze", "SwordBronze", "MaceBronze", "SpearBronze", "AtgeirBronze", "KnifeCopper",
                    "BowFineWood", "ShieldBronzeBuckler", "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze" },
            new[] { "SwordIron", "MaceIron", "AxeIron", "AtgeirIron", "SpearElderbark",
                    "BowHuntsman", "ShieldBanded", "ArmorIronChest", "ArmorIronLegs", "HelmetIron" }
        };
        /// <summary>
        /// Prefab name to tier index. LoadTiers fills it and SetPrefabTier adds to it; EstimateTier
        /// checks it before falling back to a damage estimate.
        /// </summary>
        private static readonly Dictionary<string, int> TierOfPrefab = new Dictionary<string, int>();
        /// <summary>
        /// Appended to every candidate pool by Candidates, so a pool is never empty; uncollected
        /// and discovered rerolls leave these names out.
        /// </summary>
        private static readonly string[] JewelryPrefabs = new[] { "MMO_Necklace", "MMO_Ring", "MMO_Trinket" };
        /// <summary>
        /// Names already warned about in MakeGearImpl, so each missing prefab logs once per
        /// process.
        /// </summary>
        private static readonly HashSet<string> MissingLogged = new HashSet<string>();

        /// <summary>
        /// New rolls add one random entry from here to the secondary pool; ExtendedPool adds all
        /// five.
        /// </summary>
        public static readonly Stats.StatType[] ResistStats = new[]
        {
            Stats.StatType.FireRes, Stats.StatType.FrostRes, Stats.StatType.LightningRes,
            Stats.StatType.PoisonRes, Stats.StatType.SpiritRes
        };
        /// <summary>
        /// Appended to the pools of caster gear and of items that carry caster stats.
        /// </summary>
        public static readonly Stats.StatType[] CasterStats = new[]
        {
            Stats.StatType.FireDmg, Stats.StatType.FrostDmg, Stats.StatType.LightningDmg,
            Stats.StatType.SpiritDmg, Stats.StatType.PoisonDmg, Stats.StatType.SpellCrit,
            Stats.StatType.Spirit, Stats.StatType.SpellHit
        };

        /// <summary>
        /// Per-roll Epic chances for champions and bosses: the 35 values apply at levels 35 to 44,
        /// the 45 values at 45 and above. Below 35 those ranks never reach the Epic check.
        /// </summary>
        public const float ChampionEpic35 = 0.04f;
        public const float ChampionEpic45 = 0.08f;
        public const float BossEpic35 = 0.08f;
        public const float BossEpic45 = 0.12f;
        /// <summary>
        /// Used twice: the chance of a second uncollected boss slot, and the chance that a
        /// guaranteed drop becomes a set piece.
        /// </summary>
        public const float UncollectedSecondChance = 0.35f;

        // Running total, in-process only.
        public static int UncollectedRolled;

        /// <summary>
        /// Overwrites one mapping. LoadTiers clears the whole map, so mappings set before a reload
        /// are lost.
        /// </summary>
        public static void SetPrefabTier(string prefab, int tier) => TierOfPrefab[prefab] = tier;

        /// Piece prefabs of a tier (clamped) - the three jewelry prefabs only caller-side.
        public static string[] TierPrefabs(int tier)
            => Tiers[Mathf.Clamp(tier, 0, Tiers.Length - 1)];

        // Data-driven tier table; belts, armor pieces, set pieces and quivers of each tier are
        // appended to it. A missing or malformed file keeps the current tiers.
        public static void LoadTiers(string path)
        {
            // Any exception while parsing or building falls to the catch below and is only logged.
            try
            {
                // A missing file parses as an empty object, so root["tiers"] is null and the
                // Select below throws; the catch then keeps the current tiers.
                var root = JObject.Parse(Core.DataFiles.Text(path) ?? "{}");
                // Each entry of "tiers" must be an array of strings; the index of the entry is the
                // tier number.
                var tiers = root["tiers"].Select(c => c.Select(x => (string)x).ToArray()).ToArray();
                // An empty tiers array returns quietly and keeps the old table and caches.
                if (tiers.Length == 0) return;
                // Tiers now refers to the same array that the loop below rewrites, so the appended
                // names become part of Tiers too.
                Tiers = tiers;

                // For each tier, appends that tier's belts, armor pieces, set pieces and quivers.
                // The Where checks only the data list of that tier, so a name that came from the
                // file is not added twice.
                for (var t = 0; t < tiers.Length; t++)
                    tiers[t] = tiers[t]
                        .Concat(Belts.OfTier(t)
                            .Concat(ArmorPieces.OfTier(t))
                            .Concat(ArmorSets.OfTier(t))
                            .Concat(Quivers.OfTier(t))
                            .Where(b => !tiers[t].Contains(b)))
                        .ToArray();

                // Drops the cached gear set so that IsTierGear rebuilds it from the new table.
                _allGear = null;
                // The map is rebuilt from scratch. Tiers are walked in ascending order, so a name
                // listed in two tiers ends up mapped to the higher one.
                TierOfPrefab.Clear();
                for (var t = 0; t < tiers.Length; t++)
                    foreach (var name in tiers[t])
                        TierOfPrefab[name] = t;
                // Logs one index:count pair per tier, for example "0:14, 1:20" for two tiers.
                Plugin.Log.LogInfo($"Loot tiers: {string.Join(", ", tiers.Select((j, i) => $"{i}:{j.Length}").ToArray())}");
            }
            catch (Exception e)
            {
                // The warning carries only the exception message.
                Plugin.Log.LogWarning($"Could not load loot tiers from {path}: {e.Message}");
            }
        }

        /// <summary>
        /// Number of tier entries; valid tier indices run from 0 to TierCount - 1.
        /// </summary>
        public static int TierCount => Tiers.Length;

        /// <summary>
        /// Tells whether a prefab name appears in any tier, including the names LoadTiers appended.
        /// </summary>
        public static bool IsTierGear(string prefab)
        {
            // Null or empty names are never tier gear, and this check also avoids building the set
            // for them.
            if (string.IsNullOrEmpty(prefab)) return false;
            // Built on first use from the current Tiers; it stays until LoadTiers sets it back to
            // null.
            if (_allGear == null) _allGear = new HashSet<string>(Tiers.SelectMany(t => t));
            return _allGear.Contains(prefab);
        }

        /// <summary>
        /// Exact, case-sensitive match against the three jewelry prefab names.
        /// </summary>
        public static bool IsJewelryPrefab(string prefab)
            => Array.IndexOf(JewelryPrefabs, prefab) >= 0;

        // Loot tier by level, capped at the highest open zone's tier.
        public static int TierForLevel(int level)
            => Mathf.Min(World.Zones.TierForLevel(level), MaxOpenTier);

        // Top loot tier the player can currently see progress of.
        public static int MaxOpenTier => OpenZones.All
            ? World.Zones.All[World.Zones.All.Length - 1].Tier
            : World.Zones.All[OpenZones.Count - 1].Tier;

        // Bosses drop their zone's tier regardless of their own level, capped the same way.
        // Other kills take the lower of the level tier and the biome tier.
        public static int TierForKill(KillInfo victim)
        {
            // Only bosses are looked up by name; a boss with no zone falls through to the level
            // and biome rule.
            var zone = victim.Boss ? World.Zones.ForBoss(victim.Name) : null;
            // A boss drops its zone's tier, capped at MaxOpenTier, whatever its own level is.
            if (zone != null) return Mathf.Min(zone.Tier, MaxOpenTier);
            var byLevel = TierForLevel(victim.Level);
            // At a height of 2000 or more, or with no WorldGenerator instance, the biome is not
            // looked up and the level tier stands alone.
            var byBiome = victim.Position.y >= 2000f || WorldGenerator.instance == null
                ? null : World.Zones.ForBiome(WorldGenerator.instance.GetBiome(victim.Position));
            // Takes the lower of the two tiers. For example, level tier 3 in a biome of tier 1
            // gives 1; with no biome zone the level tier is used.
            return byBiome == null ? byLevel : Mathf.Min(byLevel, byBiome.Tier);
        }

        /// <summary>
        /// Hex color per rarity for rich text; Common and any value not listed get white.
        /// </summary>
        public static string RarityColor(Rarity r)
        {
            switch (r)
            {
                case Rarity.Uncommon: return "#1eff00";
                case Rarity.Rare: return "#0070dd";
                case Rarity.Epic: return "#a335ee";
                case Rarity.Legendary: return "#ff8000";
                default: return "#ffffff";
            }
        }

        // Called after every kill.
        public static void OnCreatureKilled(Player killer, KillInfo victim, bool ignoreDiscovery = false)
        {
            // Summons drop nothing.
            if (victim.Summoned) return;
            // Runs before the raid, event and server checks, so those kills still reach
            // LegendaryDrops; summoned victims do not.
            LegendaryDrops.OnKill(killer, victim);

            // Raid and world event bosses drop their loot elsewhere.
            if (victim.Boss && Raids.RaidDefs.Find(victim.Position, out _, out _)) return;
            // World event bosses are found by name and skipped, just like bosses inside a raid
            // area in the check above.
            if (victim.Boss && WorldEvents.WorldEventDefs.IsBossName(victim.Name)) return;

            // The roll may be handed over to the server.
            if (ServerLoot.TryRequest(killer, victim, ignoreDiscovery)) return;

            // Level and boss flag are read once; the victim's tier is recomputed on each pass of
            // the loop below.
            int level = victim.Level;
            bool boss = victim.Boss;
            // Also reports whether the kill is a guaranteed drop, which feeds RollRank and the
            // set-piece chance.
            int dropCount = DropCount(victim, out bool guaranteed);

            // Named items come on top of the normal drops.
            var named = NamedItems.OnKill(killer, victim);
            // Collects every item that will be handed to LootDistributor: the named item first,
            // then one entry per filled slot.
            var drops = new List<ItemDrop.ItemData>();
            if (named != null) drops.Add(named);
            // Returns only when there is neither a normal drop nor a named item, so a named item
            // alone is still distributed.
            if (dropCount == 0 && drops.Count == 0) return;

            // Guaranteed drops from normal mobs roll as champions; see RollRank.
            var rank = RollRank(victim, guaranteed);

            // Discovery filter: only discovered items drop unless discovery is ignored.
            var discovered = ignoreDiscovery ? null : Discovery.ForKill(victim);

            // Bosses fill their first slots with gear nobody has collected yet.
            int uncollectedSlots = boss ? UncollectedSlots(dropCount) : 0;
            // One pass per drop slot; each slot gets its own rarity and role roll.
            for (int i = 0; i < dropCount; i++)
            {
                ItemDrop.ItemData data;
                int tier = TierForKill(victim);
                // Each slot rolls its own rarity, so the two boss drops can differ.
                var rar = RollRarity(level, rank, boss);
                // The first uncollectedSlots passes (one or two, for bosses only) look for gear
                // that nobody in Discovery.CollectedByAll has collected yet.
                if (i < uncollectedSlots)
                    data = CreateUncollectedGear(tier, rar, BiasedRole(), Discovery.CollectedByAll(killer));
                else if (discovered == null)
                    data = CreateGear(tier, rar, BiasedRole());
                else
                {
                    // Used when discovery applies. miss is set only when nothing in the pool was
                    // discovered.
                    data = CreateWorldGear(tier, rar, BiasedRole(), discovered, out var miss);
                    // Nothing in the pool was discovered, so Discovery may offer a replacement
                    // item. The continue skips binding and the set-piece roll for it, and the slot
                    // makes no gear of its own.
                    if (data == null && miss != null)
                    {
                        var repl = Discovery.Replacement(killer, miss, rar, tier);
                        if (repl != null) drops.Add(repl);
                        continue;
                    }
                }
                // Creation can fail, for example on missing prefabs; the slot is then simply
                // skipped.
                if (data == null) continue;
                // Boss drops of Rare or better bind on pickup. This runs after ApplyRarity, which
                // had set equip binding, so Pickup replaces it.
                if (boss && GetRarity(data) >= Rarity.Rare) Binding.Set(data, BindType.Pickup);
                // Some guaranteed drops are turned into set pieces.
                if (guaranteed && UnityEngine.Random.value < UncollectedSecondChance)
                    Specials.TryMakeSetPiece(data, tier);
                // Every item that made it through the slot is added here.
                drops.Add(data);
            }

            // Drops appear half a unit above the victim's position.
            LootDistributor.Distribute(killer, drops, victim.Position + Vector3.up * 0.5f);
        }

        /// <summary>
        /// Returns 0, 1 or 2 and sets guaranteed for bosses, champions and human leaders.
        /// </summary>
        public static int DropCount(KillInfo victim, out bool guaranteed)
        {
            var rank = victim.MobRank;
            bool boss = victim.Boss;
            // guaranteed is set before any early return, so it is correct on every path.
            guaranteed = boss || rank == MobRank.Champion || Humans.HumanRoster.IsLeader(victim.Prefab);
            // Base drop chance. A normal level-20 mob has 0.065 + 0.07 = 0.135; as an Elite it has
            // 0.385, plus any bonus from its affixes.
            float chance = 0.065f + 0.0035f * victim.Level
                + (rank == MobRank.Elite ? 0.25f : 0f)
                + World.Affixes.LootChance(victim.Affixes);

            // Bosses always drop two.
            if (boss) return 2;
            // Guaranteed non-bosses always drop exactly one.
            if (guaranteed) return 1;
            // Random.value is at most 1, so a chance above 1 always drops.
            return UnityEngine.Random.value < chance ? 1 : 0;
        }

        // Guaranteed drops from normal mobs roll as champions.
        public static MobRank RollRank(KillInfo victim, bool guaranteed)
            => guaranteed && !victim.Boss && victim.MobRank == MobRank.Normal
                ? MobRank.Champion : victim.MobRank;

        // 70% of drops lean toward the party's roles; 30% neutral.
        public static ItemRole BiasedRole() => BiasedRole(Party.PartyManager.MemberRoles());

        /// <summary>
        /// Picks an item role, leaning toward the given party roles.
        /// </summary>
        public static ItemRole BiasedRole(List<ItemRole> roles)
        {
            // 70% of the time, when roles exist, a member's role is picked uniformly; a role that
            // two members share is twice as likely.
            if (UnityEngine.Random.value < 0.7f && roles != null && roles.Count > 0)
                return roles[UnityEngine.Random.Range(0, roles.Count)];
            // Otherwise a uniform pick over the enum values from Melee to Caster. The integer
            // Range excludes its upper bound, hence the + 1.
            return (ItemRole)UnityEngine.Random.Range((int)ItemRole.Melee, (int)ItemRole.Caster + 1);
        }

        /// <summary>
        /// Shortcut: guaranteed rolls as a non-boss champion, otherwise as a normal mob.
        /// </summary>
        public static Rarity RollRarity(int level, bool guaranteed)
            => RollRarity(level, guaranteed ? MobRank.Champion : MobRank.Normal, false);

        // One roll per item, cumulative thresholds.
        public static Rarity RollRarity(int level, MobRank rank, bool boss)
        {
            // A single roll in [0, 1] is compared against whichever threshold table applies.
            float roll = UnityEngine.Random.value;

            // Bosses and champions: Uncommon below 13, Rare below 35, then a small Epic chance.
            if (boss || rank == MobRank.Champion)
            {
                // Bosses and champions are fixed below level 35: Uncommon under 13, Rare from 13
                // to 34.
                if (level < 13) return Rarity.Uncommon;
                if (level < 35) return Rarity.Rare;
                // Boss or champion chance for level 35 to 44, or for 45 and above.
                float epic = boss ? level < 45 ? BossEpic35 : BossEpic45
                    : level < 45 ? ChampionEpic35 : ChampionEpic45;
                // The same roll decides: below the Epic chance gives Epic, otherwise Rare.
                return roll < epic ? Rarity.Epic : Rarity.Rare;
            }

            // Cumulative shares for Common, Uncommon and Rare; whatever is left of 1 is the Epic
            // share.
            float com, unc, rar;

            // Elites skew toward better rarities.
            if (rank == MobRank.Elite)
            {
                // Elite table. Level 40 gives 0.2 + 0.79 = 0.99, leaving 0.01 for Epic; level 50
                // leaves 0.02.
                if (level < 13) { com = 0.15f; unc = 0.85f; rar = 0f; }
                else if (level < 15) { com = 0.1f; unc = 0.75f; rar = 0.15f; }
                else if (level < 30) { com = 0.05f; unc = 0.5f; rar = 0.45f; }
                else if (level < 35) { com = 0f; unc = 0.3f; rar = 0.7f; }
                else if (level < 45) { com = 0f; unc = 0.2f; rar = 0.79f; }
                else { com = 0f; unc = 0.1f; rar = 0.88f; }
            }
            else
            {
                // Normal table. Level 20 with roll 0.5 passes Common (0.15) but is below 0.75, so
                // it gives Uncommon; level 40 leaves 0.002 for Epic.
                if (level < 13) { com = 0.3f; unc = 0.7f; rar = 0f; }
                else if (level < 15) { com = 0.25f; unc = 0.7f; rar = 0.05f; }
                else if (level < 30) { com = 0.15f; unc = 0.6f; rar = 0.25f; }
                else if (level < 35) { com = 0.05f; unc = 0.4f; rar = 0.55f; }
                else if (level < 45) { com = 0f; unc = 0.3f; rar = 0.698f; }
                else { com = 0f; unc = 0.15f; rar = 0.844f; }
            }
            // Whatever the thresholds leave over is Epic.
            if (roll < com) return Rarity.Common;
            // The thresholds are cumulative, so each check adds the earlier shares.
            if (roll < com + unc) return Rarity.Uncommon;
            if (roll < com + unc + rar) return Rarity.Rare;
            // Some tables add up to 1 (for example 0.15 + 0.6 + 0.25). A roll at or above the
            // float sum lands here and gets the table's top tier instead of Epic.
            if (1f - com - unc - rar < 0.001f) // no room left for Epic
                return rar > 0f ? Rarity.Rare : Rarity.Uncommon;
            return Rarity.Epic;
        }

        /// <summary>
        /// Best rarity a level can get, using the same level cutoffs as the boss and champion
        /// branch of RollRarity.
        /// </summary>
        public static Rarity BestForLevel(int level)
        {
            if (level < 13) return Rarity.Uncommon;
            if (level < 35) return Rarity.Rare;
            return Rarity.Epic;
        }

        // Tier pool (open, enabled pieces) plus jewelry, narrowed to the role. A thin pool borrows
        // fitting weapons from lower tiers; if nothing fits, the whole pool is used.
        private static List<string> Candidates(int tier, ItemRole role)
        {
            // Tier names minus armor pieces above the open tier, quivers while quivers are
            // disabled, and set pieces that are switched off; the jewelry prefabs are then always
            // added.
            var all = Tiers[tier]
                .Where(n => (ArmorPieces.Get(n) == null || ArmorPieces.Get(n).Tier <= MaxOpenTier)
                    && (Quivers.Enabled || !Quivers.IsQuiverPrefab(n))
                    && !ArmorSets.IsSwitchedOff(n))
                .Concat(JewelryPrefabs)
                .ToArray();
            // Keeps the names that fit the role; jewelry stays only if PrefabFits accepts it.
            var fits = all.Where(n => ItemRoles.PrefabFits(n, role)).ToList();
            // While the fitting list has no more entries than there are jewelry prefabs, adds
            // fitting weapons from each lower tier in turn. For example, at tier 2 with three fits
            // it adds tier 1 weapons, then tier 0 weapons if the count is still three or less.
            for (var t = tier - 1; fits.Count <= JewelryPrefabs.Length && t >= 0; t--)
                fits.AddRange(Tiers[t].Where(n => ItemRoles.PrefabFits(n, role)
                    && (ObjectDB.instance.GetItemPrefab(n)?.GetComponent<ItemDrop>().m_itemData.IsWeapon() ?? false)));
            // If nothing fits the role, the whole unfiltered list is returned; that list always
            // holds the jewelry, so it is never empty.
            return fits.Count > 0 ? fits : all.ToList();
        }

        /// <summary>
        /// Maps a piece kind to a slot, ignoring case. Null, unknown kinds and "shoulders" all map
        /// to Shoulders.
        /// </summary>
        public static PieceSlot PieceSlotOf(string kind) => (kind ?? "").ToLowerInvariant() switch
        {
            "boots" => PieceSlot.Feet,
            "gloves" => PieceSlot.Hands,
            "bracers" => PieceSlot.Wrists,
            _ => PieceSlot.Shoulders
        };

        // Piece drop of a kind: steps down from the asked tier until a fitting piece can be made
        // that also passes the optional usable check.
        public static ItemDrop.ItemData CreatePieceGear(int tier, Rarity rarity, ItemRole role,
            string kind, Func<ItemDrop.ItemData, bool> usable = null)
        {
            // The result of the Impl is returned from inside the LootRng.Fresh() scope.
            using (LootRng.Fresh()) return CreatePieceGearImpl(tier, rarity, role, kind, usable);
        }

        static ItemDrop.ItemData CreatePieceGearImpl(int tier, Rarity rarity, ItemRole role,
            string kind, Func<ItemDrop.ItemData, bool> usable = null)
        {
            // Returns null until ObjectDB exists.
            if (ObjectDB.instance == null) return null;
            // Kind names are lowered here by PieceSlotOf.
            var slot = PieceSlotOf(kind);
            // Starts at the asked tier capped by MaxOpenTier and walks down to 0. Within a tier,
            // candidates are shuffled by random sort keys; the first piece that can be made and
            // passes the check wins.
            for (var t = Mathf.Min(tier, MaxOpenTier); t >= 0; t--)
                foreach (var name in ArmorPieces.Defs.Where(d => d.Slot == slot && d.Tier == t
                    && ItemRoles.PrefabFits(d.Prefab, role)).Select(d => d.Prefab)
                    .OrderBy(_ => UnityEngine.Random.value).ToList())
                {
                    // The item is stamped with t, the tier the piece was found in, which can be
                    // lower than the asked tier.
                    var data = MakeGear(name, t, rarity, role);
                    // Without a usable check, any piece that could be made is accepted. If no tier
                    // yields one, the method returns null.
                    if (data != null && (usable == null || usable(data))) return data;
                }
            return null;
        }

        public static ItemDrop.ItemData CreateGear(int tier, Rarity rarity, ItemRole role)
        {
            // Same LootRng.Fresh() wrapping as the other public builders.
            using (LootRng.Fresh()) return CreateGearImpl(tier, rarity, role);
        }

        static ItemDrop.ItemData CreateGearImpl(int tier, Rarity rarity, ItemRole role)
        {
            // Returns null until ObjectDB exists.
            if (ObjectDB.instance == null) return null;
            // Out-of-range tiers are clamped; with three tiers, tier 5 becomes 2 and -1 becomes 0.
            tier = Mathf.Clamp(tier, 0, Tiers.Length - 1);
            // A Spellbound weapon may come first.
            var sb = CasterWeapons.RollSpellbound(tier, role);
            // Uses the same tier and rarity as a pool pick would.
            if (sb != null) return MakeGear(sb, tier, rarity, ItemRole.Caster, spellbound: true);
            // Never empty, because Candidates always includes the jewelry prefabs.
            var pool = Candidates(tier, role);
            // Missing prefabs (absent mod content) are skipped, not fatal - retry a few times.
            var data = MakeGear(pool[UnityEngine.Random.Range(0, pool.Count)], tier, rarity, role);
            // At most nine attempts in all; if every pick fails, null is returned.
            for (var tries = 0; data == null && tries < 8; tries++)
                data = MakeGear(pool[UnityEngine.Random.Range(0, pool.Count)], tier, rarity, role);
            return data;
        }

        // Gear not yet collected; falls back to regular gear when there is none.
        public static ItemDrop.ItemData CreateUncollectedGear(int tier, Rarity rarity, ItemRole role,
            Func<string, bool> collected)
        {
            // Same LootRng.Fresh() wrapping as CreateGear.
            using (LootRng.Fresh()) return CreateUncollectedGearImpl(tier, rarity, role, collected);
        }

        static ItemDrop.ItemData CreateUncollectedGearImpl(int tier, Rarity rarity, ItemRole role,
            Func<string, bool> collected)
        {
            // Returns null until ObjectDB exists.
            if (ObjectDB.instance == null) return null;
            // With no collected predicate this becomes a regular drop, and UncollectedRolled is
            // not counted.
            if (collected == null) return CreateGear(tier, rarity, role);
            // Tier is clamped as in CreateGearImpl.
            tier = Mathf.Clamp(tier, 0, Tiers.Length - 1);
            // The Spellbound roll is limited to names the predicate reports as not collected.
            var sb = CasterWeapons.RollSpellbound(tier, role, n => !collected(n));
            // The counter goes up as soon as an uncollected pick is made, even if MakeGear then
            // returns null.
            if (sb != null) { UncollectedRolled++; return MakeGear(sb, tier, rarity, ItemRole.Caster, spellbound: true); }
            // Uncollected, non-jewelry gear of the tier.
            var pool = Candidates(tier, role)
                .Where(n => !IsJewelryPrefab(n) && Discovery.IsGear(n) && !collected(n)).ToList();
            // When every non-jewelry gear name has been collected, a regular drop is made instead
            // and not counted.
            if (pool.Count == 0) return CreateGear(tier, rarity, role);
            // The pool is uncollected, non-jewelry names accepted by Discovery.IsGear; the counter
            // rises only on this path or the Spellbound one.
            UncollectedRolled++;
            return MakeGear(pool[UnityEngine.Random.Range(0, pool.Count)], tier, rarity, role);
        }

        // One slot, two with the second chance; never more than the items dropped.
        public static int UncollectedSlots(int items) => Mathf.Min(items,
            UnityEngine.Random.value < UncollectedSecondChance ? 2 : 1);

        // World-kill gear: discovered prefabs only (jewelry always counts). When nothing in the
        // pool is discovered, no item is made and the undiscovered pick is reported.
        public static ItemDrop.ItemData CreateWorldGear(int tier, Rarity rarity, ItemRole role,
            Func<string, bool> discovered, out string undiscovered)
        {
            // Same LootRng.Fresh() wrapping; undiscovered is passed through as the out result.
            using (LootRng.Fresh()) return CreateWorldGearImpl(tier, rarity, role, discovered, out undiscovered);
        }

        static ItemDrop.ItemData CreateWorldGearImpl(int tier, Rarity rarity, ItemRole role,
            Func<string, bool> discovered, out string undiscovered)
        {
            // Assigned before any return, so callers can always read it.
            undiscovered = null;
            // Returns null until ObjectDB exists.
            if (ObjectDB.instance == null) return null;
            // Tier is clamped as in CreateGearImpl.
            tier = Mathf.Clamp(tier, 0, Tiers.Length - 1);
            // Spellbound weapons are limited to discovered names.
            var sb = CasterWeapons.RollSpellbound(tier, role, discovered);
            if (sb != null)
            {
                var data = MakeGear(sb, tier, rarity, ItemRole.Caster, spellbound: true);
                // Marks the item as a world drop; the value is always "?".
                if (data != null) data.m_customData["ValheimMMO.WorldDrop"] = "?";
                return data;
            }
            // Never empty, because the jewelry prefabs are always in the unfiltered pool.
            var pool = Candidates(tier, role);
            // A jewelry pick or a discovered pick is kept as it is.
            var pick = pool[UnityEngine.Random.Range(0, pool.Count)];
            // An undiscovered gear pick is rerolled below.
            if (!IsJewelryPrefab(pick) && !discovered(pick))
            {
                // The reroll pool holds only discovered non-jewelry names, so jewelry in the pool
                // does not stand in for an undiscovered gear pick.
                var found = pool.Where(n => !IsJewelryPrefab(n) && discovered(n)).ToList();
                // Reports the first pick and returns null; OnCreatureKilled then asks
                // Discovery.Replacement for that slot.
                if (found.Count == 0) { undiscovered = pick; return null; }
                pick = found[UnityEngine.Random.Range(0, found.Count)];
            }
            // The final pick is built at the clamped tier with the asked role.
            var gear = MakeGear(pick, tier, rarity, role);
            // Gear from the pool gets the same world-drop marker as the Spellbound path.
            if (gear != null) gear.m_customData["ValheimMMO.WorldDrop"] = "?";
            return gear;
        }

        public static ItemDrop.ItemData MakeGear(string name, int tier, Rarity rarity, ItemRole role,
            bool spellbound = false)
        {
            // Same LootRng.Fresh() wrapping as the other builders.
            using (LootRng.Fresh()) return MakeGearImpl(name, tier, rarity, role, spellbound);
        }

        static ItemDrop.ItemData MakeGearImpl(string name, int tier, Rarity rarity, ItemRole role,
            bool spellbound = false)
        {
            // A prefab may be registered late: ensure it and look it up once more.
            var item = ItemCodec.NewItem(name);
            // Tries a second lookup only when SwampGear reports that it registered the prefab.
            if (item == null && SwampGear.EnsureInObjectDB(name)) item = ItemCodec.NewItem(name);
            if (item == null)
            {
                // HashSet.Add returns false for names seen before, so each missing prefab is
                // warned about only once.
                if (MissingLogged.Add(name)) Plugin.Log.LogWarning($"Loot prefab '{name}' not found, skipping");
                return null;
            }
            // Jewelry that is not a wand never stays Common; it is raised to Uncommon before the
            // rarity is applied.
            if (Jewelry.IsJewelry(item) && !Wands.IsWand(item) && rarity == Rarity.Common)
                rarity = Rarity.Uncommon; // stat ring/necklace: no dud grey pieces
            // Runs on every built item, before the Spellbound change and before the rarity stats.
            Wands.RollElement(item);
            // Spellbound conversion happens before ApplyRarity, so the stat roll sees the item as
            // caster gear.
            if (spellbound) CasterWeapons.MakeSpellbound(item);
            // Rarity, tier and role are stamped last.
            ApplyRarity(item, rarity, tier, role);
            return item;
        }

        // Spawns a rolled piece of gear at a position.
        public static ItemDrop SpawnGear(int tier, Rarity rarity, Vector3 position)
        {
            // Uses the party-biased role; returns null when the item could not be made.
            var data = CreateGear(tier, rarity, BiasedRole());
            // Drops one item with a random rotation around the vertical axis.
            return data == null ? null : ItemDrop.DropItem(data, 1, position, Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0));
        }

        // Item level from the stamped tier (or an estimate), quality, rarity and any stamped bonus.
        public static int ItemLevel(ItemDrop.ItemData item)
        {
            // Uses the stamped tier when it parses; otherwise the tier is estimated from the item.
            if (!item.m_customData.TryGetValue(KeyTier, out var s) || !int.TryParse(s, out int tier))
                tier = EstimateTier(item);
            // Adds 2 per quality step above 1, 2 per rarity step and any stamped bonus. For
            // example, quality 3 adds 4 on top of the tier's base level.
            return World.Zones.ItemLevelForTier(tier) + 2 * (item.m_quality - 1) + 2 * (int)GetRarity(item) + (int)GetStat(item, KeyItemLevelBonus);
        }

        public static int EstimateTier(ItemDrop.ItemData item)
        {
            // A known prefab name gives its mapped tier directly.
            if (item.m_dropPrefab is GameObject p && TierOfPrefab.TryGetValue(p.name, out int t))
                return t;
            // Weapons are rated by total damage at quality 1; other items by the larger of that
            // damage and twice their armor.
            float damage = item.IsWeapon()
                ? item.GetDamage(1, 0f).GetTotalDamage()
                : Mathf.Max(item.GetDamage(1, 0f).GetTotalDamage(), item.GetArmor(1, 0f) * 2f);
            // Caps between tiers. The result counts the caps reached, from 0 to 7, so it can go
            // past the tier table.
            float[] cap = { 25f, 45f, 65f, 90f, 120f, 160f, 200f };
            int i = 0;
            while (i < cap.Length && damage >= cap[i]) i++;
            // For example, armor 30 gives 60, which passes 25 and 45 but not 65, so the estimate
            // is tier 2.
            return i;
        }

        // Per-stat roll cap: ArmorPct per piece, resistances by a share of the budget.
        public static float StatCap(Stats.StatType s, float budget)
            => s == Stats.StatType.ArmorPct ? 3f
            : Stats.StatSheet.IsResistance(s) ? Mathf.Max(1f, Mathf.Floor(budget * ResistShare / StatCost(s) + 0.0001f))
            : float.MaxValue;

        /// <summary>
        /// Budget points per stat point. Armor costs 0.75, rating stats 2, school damage and
        /// resistances 4/3, MoveSpeed 3, and every other stat 1.
        /// </summary>
        public static float StatCost(Stats.StatType s)
            => s == Stats.StatType.Armor ? 0.75f
            : s == Stats.StatType.Crit || s == Stats.StatType.Haste || s == Stats.StatType.DamagePct
                || s == Stats.StatType.Hit || s == Stats.StatType.Mastery || s == Stats.StatType.Resolve
                || s == Stats.StatType.SpellCrit || s == Stats.StatType.Guard || s == Stats.StatType.SpellHit ? 2f
            : s == Stats.StatType.FireDmg || s == Stats.StatType.FrostDmg || s == Stats.StatType.LightningDmg
                || s == Stats.StatType.SpiritDmg || s == Stats.StatType.PoisonDmg ? 4f / 3f
            : s == Stats.StatType.ArmorPct ? 2f
            : s == Stats.StatType.FireRes || s == Stats.StatType.FrostRes || s == Stats.StatType.LightningRes
                || s == Stats.StatType.PoisonRes || s == Stats.StatType.SpiritRes ? 4f / 3f
            : s == Stats.StatType.MoveSpeed ? 3f
            : 1f;

        /// <summary>
        /// Shared constants. WeightMin and WeightMax set the range of line weights, and ResistShare
        /// sets the resistance cap.
        /// </summary>
        public const float SchoolDamageValue = 1.5f;
        public const float ResistValue = 1.5f;
        public const float ArmorPctCost = 2f;
        public const float MaxArmorPctPerPiece = 3f;
        /// <summary>
        /// Resistance cap is floor(budget * 0.05 / cost), at least 1. A budget of 60 gives 3 /
        /// 1.333 = 2.25, so the cap is 2.
        /// </summary>
        public const float ResistShare = 0.05f;
        /// <summary>
        /// Per-line weights are drawn from Random.Range over [0.4, 1.8] in ApplyRarityImpl.
        /// </summary>
        public const float WeightMin = 0.4f;
        public const float WeightMax = 1.8f;
        public const float MinLine = 1.5f;

        // Share of the stat budget by slot.
        public static float SlotWeight(ItemDrop.ItemData item)
        {
            // Checks run in this order and the first match wins, so a wand that also counts as
            // jewelry gets 0.4, not 0.55.
            if (CasterWeapons.IsWand(item)) return 0.4f;
            if (Quivers.IsQuiver(item)) return 0.35f;
            if (CasterOffhands.Is(item)) return 0.30f;
            if (CasterWeapons.IsStaff(item)) return 1.4f;
            if (CasterWeapons.IsCastingStaff(item) && CasterWeapons.IsCasterWeapon(
                item.m_dropPrefab?.name)) return 1.3f;
            // Belts use the jewelry share scaled by the belt budget factor.
            if (Jewelry.KindOf(item) == JewelryKind.Belt) return 0.55f * Belts.StatBudgetFactor;
            // Armor pieces get their own per-piece share.
            if (ArmorPieces.IsPiece(item)) return ArmorPieces.StatShare(item);
            // Other jewelry gets 0.55.
            if (Jewelry.IsJewelry(item)) return 0.55f;
            // Standard item types use fixed shares; two-handed weapons and bows get the most, at
            // 1.3.
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Chest: return 0.7f;
                case ItemDrop.ItemData.ItemType.Legs: return 0.6f;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon: return 1f;
                case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.TwoHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return 1.3f;
                case ItemDrop.ItemData.ItemType.Shield: return 0.8f;
                case ItemDrop.ItemData.ItemType.Utility: return 0.6f;
            }
            // Any other type uses SlotShares, or 0.5 when no share is defined.
            return SlotShares.Of(item.m_shared.m_itemType) ?? 0.5f;
        }

        // Stat points to spend on one rolled item: 1.1 per item level minus 4, at least 4, times the slot weight.
        public static float Budget(int itemLevel, ItemDrop.ItemData item)
            => Mathf.Max(4f, itemLevel * 1.1f - 4f) * SlotWeight(item);

        // Assigns rarity, tier, role and the rolled stats; the roll id is stamped afterwards for
        // everything above Common.
        public static void ApplyRarity(ItemDrop.ItemData item, Rarity rarity, int tier, ItemRole role = ItemRole.Any,
            StatFocus? focusOverride = null, bool element = true, bool newStats = true)
        {
            // Stats are rolled inside a LootRng.Fresh() scope. The old roll id is then removed and
            // a new one stamped only for non-Common items, so a Common reroll is left without a
            // roll id.
            using (LootRng.Fresh()) ApplyRarityImpl(item, rarity, tier, role, focusOverride, element, newStats);
            item.m_customData.Remove("ValheimMMO.RollId");
            if (rarity != Rarity.Common) LootRng.StampRoll(item);
        }

        static void ApplyRarityImpl(ItemDrop.ItemData item, Rarity rarity, int tier, ItemRole role = ItemRole.Any,
            StatFocus? focusOverride = null, bool element = true, bool newStats = true)
        {
            // Clears the element, effects, affix and socket keys before the new roll is written.
            item.m_customData.Remove("ValheimMMO.Elem");
            item.m_customData.Remove("ValheimMMO.Effects");
            item.m_customData.Remove("ValheimMMO.Affix");
            item.m_customData.Remove("ValheimMMO.Sockets");
            // Rarity is stored as its integer value and tier as a number; GetRarity and ItemLevel
            // parse them back.
            item.m_customData[KeyRarity] = ((int)rarity).ToString();
            item.m_customData[KeyTier] = tier.ToString();
            // Marked before the Common check, so Common items are marked too.
            SlotRebalance.Mark(item);
            // Line count including the main stat: rarity value + 1. Common gives 0 and stops after
            // rarity and tier are stamped.
            int n = rarity == Rarity.Common ? 0 : (int)rarity + 1;
            if (n == 0) return;
            // Non-Common items bind on equip unless already bound; boss drops are set to Pickup
            // later in OnCreatureKilled.
            if (Binding.Get(item) == BindType.None) Binding.Set(item, BindType.Equip);
            // The item's kind overrides the asked role: caster gear is Caster, quivers Ranged,
            // shields Melee, and weapons follow Spellbound or their skill. Other items keep the
            // asked role, or get a random one when it is Any.
            if (CasterWeapons.IsCasterGear(item)) role = ItemRole.Caster;
            else if (Quivers.IsQuiver(item)) role = ItemRole.Ranged;
            else if (ItemRoles.IsShield(item)) role = ItemRole.Melee;
            else if (item.IsWeapon()) role = CasterWeapons.IsSpellbound(item) ? ItemRole.Caster : ItemRoles.RoleOfSkill(item.m_shared.m_skillType);
            else if (role == ItemRole.Any) role = (ItemRole)UnityEngine.Random.Range((int)ItemRole.Melee, (int)ItemRole.Caster + 1);
            // On new rolls of armor-like items, ArmorWeights may adjust the role to fit the item.
            if (newStats && !item.IsWeapon() && !CasterWeapons.IsCasterGear(item) && !Quivers.IsQuiver(item))
                role = ValheimMMO.Classes.ArmorWeights.FitRole(item, role);
            // A forced Hall role applies to non-weapons and wins over everything above.
            if (HallMail.ForcedRole(item.m_dropPrefab?.name) is ItemRole hr && !item.IsWeapon())
                role = hr;
            // The final role is stored by its enum name.
            item.m_customData["ValheimMMO.Role"] = role.ToString();
            // Spell gear with an extra caster roll gets one more line.
            if (ItemRoles.HasCasterStats(item) && ItemRoles.HasExtraCasterRoll(item)) n += 1;
            // Quivers always roll Damage. Otherwise the override is used; with no override,
            // non-staff caster gear has a 40% chance of Healing, and RollFocus decides the rest.
            var focus = Quivers.IsQuiver(item) ? StatFocus.Damage : focusOverride ?? (CasterWeapons.IsCasterGear(item) && !CasterWeapons.IsStaff(item) && UnityEngine.Random.value < 0.40f ? StatFocus.Healing
                : ItemRoles.RollFocus(role, item.IsWeapon() || CasterWeapons.IsCasterGear(item)));
            // The main stat depends on the role and focus and is never repeated among the
            // secondary lines.
            var main = ItemRoles.MainStat(role, focus);
            // StatPool returns a new list each call, so the removals below do not touch any shared
            // pool.
            var others = StatPool(item).Where(s => s != main).ToList();
            // Only new rolls add the random resistance and ArmorPct.
            if (newStats) AddNewRolls(item, others);
            // Forced stats are placed ahead of the shuffled ones when lines are chosen.
            var force = new List<Stats.StatType>();

            // Defense focus always forces Armor.
            if (focus == StatFocus.Defense) force.Add(Stats.StatType.Armor);
            // Guard on defense-focus rolls while eligible: forced on big rolls, otherwise in the pool.
            if (focus == StatFocus.Defense && CanRollGuard(item))
            {
                // Guard is forced only on items with four or more lines; smaller rolls can still
                // draw it from the pool.
                if (n >= 4) force.Add(Stats.StatType.Guard);
                else if (!others.Contains(Stats.StatType.Guard)) others.Add(Stats.StatType.Guard);
            }
            // Healing focus: no damage lines; Mastery and Haste are forced.
            if (focus == StatFocus.Healing)
            {
                // Healing focus removes Hit, DamagePct, SpellCrit and every school-damage stat
                // from the pool.
                others.RemoveAll(s => s == Stats.StatType.Hit || s == Stats.StatType.DamagePct
                    || s == Stats.StatType.SpellCrit || Stats.StatSheet.IsSchoolDamage(s));
                // Mastery and Haste are forced on every healing roll.
                force.Add(Stats.StatType.Mastery);
                force.Add(Stats.StatType.Haste);
            }
            // Removing forced stats from the pool keeps any stat from appearing twice.
            others.RemoveAll(force.Contains);
            // An affix, when rolled, puts its stat pair first.
            {
                // The affix roll sees all candidates and the forced list and has n - 1 line slots;
                // with no new stats there is no affix.
                var picked = newStats ? ItemEffects.RollAffix(item, tier, role, others.Concat(force).ToList(), force, n - 1) : null;
                // Secondary lines, at most n - 1 of them.
                List<Stats.StatType> top;
                if (picked != null)
                {
                    // The affix pair comes first, then forced stats not in the pair, then shuffled
                    // others, all cut to n - 1. For example, with n = 4 the pair takes two of the
                    // three slots.
                    var pair = new List<Stats.StatType> { picked.A, picked.B };
                    // Take can drop forced stats when the pair and the forced list together exceed
                    // n - 1.
                    top = pair.Concat(force.Where(s => !pair.Contains(s))).Concat(others.Where(s => !pair.Contains(s)).OrderBy(_ => UnityEngine.Random.value)).Take(n - 1).ToList();
                    // The affix id is stored only when an affix was picked.
                    item.m_customData["ValheimMMO.Affix"] = picked.Id;
                }
                else top = force.Concat(others.OrderBy(_ => UnityEngine.Random.value)).Take(n - 1).ToList();
                // Uses the tier's base item level plus 2 per rarity step, without the quality and
                // bonus terms that ItemLevel adds.
                var itemLevel = World.Zones.ItemLevelForTier(tier) + 2 * (int)rarity;
                // Budget is max(4, itemLevel * 1.1 - 4) times the slot weight.
                var budget = Budget(itemLevel, item);
                // One weight per chosen line; their sum sets each line's share.
                var levels = top.Select(_ => UnityEngine.Random.Range(WeightMin, WeightMax)).ToArray();
                var weightSum = levels.Sum();
                // Whether an element is attached is decided before the split, because it changes
                // how the budget is shared.
                bool elem = element && WeaponElements.WillRoll(item, rarity);
                // StatValues returns null only on the element path.
                var vals = StatValues(budget, main, top, levels, weightSum, elem);
                // If the element split places no lines, the stats are rolled again without an
                // element and the element is dropped.
                if (elem && vals == null) { elem = false; vals = StatValues(budget, main, top, levels, weightSum, false); }
                // Each value is capped: ArmorPct at 3, resistances by their budget share.
                foreach (var k in vals.Keys.ToList()) vals[k] = Mathf.Min(vals[k], StatCap(k, budget));
                // Written with InvariantCulture so that GetStat reads the same number back.
                foreach (var kv in vals) item.m_customData[KeyStatPrefix + kv.Key] = kv.Value.ToString(CultureInfo.InvariantCulture);
                // Quivers get no Specials roll.
                if (!Quivers.IsQuiver(item)) Specials.Roll(item, rarity, role);
                // The element is applied with the same item level used for the budget.
                if (elem) WeaponElements.Apply(item, itemLevel);
                // Gems are rolled only on new rolls.
                if (newStats) Gems.Roll(item, rarity);
            }
        }

        // Splits the budget. Without an element: lines worth under 1.5 points are dropped (lightest
        // first), the main stat takes 40% (all of it when alone) and the rest 60% by weight.
        // With an element: the main stat takes 40%, the lines share 45% and are floored; if every
        // line would fall below a whole point, the roll fails (null).
        static Dictionary<Stats.StatType, float> StatValues(float budget, Stats.StatType main, List<Stats.StatType> others,
            float[] weights, float weightSum, bool elem)
        {
            // Lines worth under 1.5 budget points are dropped one at a time, lightest first, and
            // the shares are recomputed after each drop. With budget 4 and weights 0.5 and 1.5,
            // the 0.5 line is worth 0.6 and goes; the other is worth 2.4 alone and stays.
            if (!elem)
            {
                var kept = Enumerable.Range(0, others.Count).ToList();
                while (kept.Count > 0)
                {
                    float wallK = kept.Sum(i => weights[i]);
                    int worst = -1;
                    foreach (var i in kept)
                        if (budget * 0.6f * weights[i] / wallK < 1.5f && (worst < 0 || weights[i] < weights[worst])) worst = i;
                    // Stops once every remaining line reaches 1.5 points.
                    if (worst < 0) break;
                    kept.Remove(worst);
                }
                // With no lines left, the main stat gets the whole budget.
                float mainShare = kept.Count == 0 ? 1f : 0.4f;
                // Rounded to whole points, never below 1; with budget 20 and cost 1 the main stat
                // is 8.
                var values = new Dictionary<Stats.StatType, float> { [main] = Mathf.Max(1f, Mathf.Round(budget * mainShare / StatCost(main))) };
                var wK = kept.Sum(i => weights[i]);
                // Each kept line gets its weight's part of 60%, rounded, at least 1. With budget
                // 20 and weights 0.5 and 1.5 at cost 1, that is 3 and 9.
                foreach (var i in kept) values[others[i]] = Mathf.Max(1f, Mathf.Round(budget * (0.6f * weights[i] / wK) / StatCost(others[i])));
                return values;
            }
            {
                // Element path: the main stat takes 40% and the lines share 45%, so 15% of the
                // budget is not placed by this method.
                var values = new Dictionary<Stats.StatType, float> { [main] = Mathf.Max(1f, Mathf.Round(budget * 0.4f / StatCost(main))) };
                var pending = others.Select((_, i) => i).ToList();
                while (pending.Count > 0)
                {
                    float wK = pending.Sum(i => weights[i]);
                    int worst = -1;
                    foreach (var i in pending)
                    {
                        // Line value in stat points: its weighted part of 45% divided by the
                        // stat's cost.
                        float spend = budget * 0.45000002f * weights[i] / wK / StatCost(others[i]);
                        // A line is too small if it is worth under one stat point (with a small
                        // tolerance) or under 1.5 budget points. For example, cost 2 with 0.8
                        // points fails.
                        bool under1 = spend + 0.0001f < 1f || spend * StatCost(others[i]) < 1.5f;
                        // The lightest of the failing lines is removed first.
                        if (under1 && (worst < 0 || weights[i] < weights[worst])) worst = i;
                    }
                    // When every pending line passes, their values are floored and returned.
                    if (worst < 0)
                    {
                        foreach (var i in pending)
                            values[others[i]] = Mathf.Floor(budget * 0.45000002f * weights[i] / wK / StatCost(others[i]) + 0.0001f);
                        return values;
                    }
                    // Removing a line raises the shares of the others, so the test runs again.
                    pending.Remove(worst);
                }
                // Null if lines existed but all were removed; ApplyRarityImpl then retries without
                // an element. With no lines at all, the main stat alone is returned.
                return others.Count == 0 ? values : null;
            }
        }

        /// <summary>
        /// Same result as StatPool, a new list each call.
        /// </summary>
        public static List<Stats.StatType> SecondaryPool(ItemDrop.ItemData item) => StatPool(item);

        // Stat pool plus every resistance and ArmorPct where the item may roll them.
        public static List<Stats.StatType> ExtendedPool(ItemDrop.ItemData item)
        {
            // Like StatPool, but adds all five resistances and ArmorPct wherever the item may roll
            // them.
            var pool = StatPool(item);
            if (CanRollResist(item)) pool.AddRange(ResistStats);
            if (CanRollArmorPct(item)) pool.Add(Stats.StatType.ArmorPct);
            return pool;
        }

        // New stat rolls: one random resistance and ArmorPct join the pool where allowed.
        static void AddNewRolls(ItemDrop.ItemData item, List<Stats.StatType> pool)
        {
            // Only one resistance, chosen at random, joins a new roll.
            if (CanRollResist(item))
                pool.Add(ResistStats[UnityEngine.Random.Range(0, ResistStats.Length)]);
            // ArmorPct joins only where CanRollArmorPct allows it, which means Ranged-role items.
            if (CanRollArmorPct(item))
                pool.Add(Stats.StatType.ArmorPct);
        }

        /// <summary>
        /// Only helmets, chests, legs and shoulders count; shields and utility items do not.
        /// </summary>
        static bool IsArmorSlot(ItemDrop.ItemData item)
        {
            var type = item.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest
                || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Shoulder;
        }

        /// <summary>
        /// Non-weapon, non-caster, non-quiver armor-slot items or jewelry can roll resistances.
        /// </summary>
        public static bool CanRollResist(ItemDrop.ItemData item)
            => item != null && !item.IsWeapon() && !CasterWeapons.IsCasterGear(item) && !Quivers.IsQuiver(item)
                && (IsArmorSlot(item) || Jewelry.IsJewelry(item));

        /// <summary>
        /// Same item rule as resistances, plus the item's role must be Ranged.
        /// </summary>
        public static bool CanRollArmorPct(ItemDrop.ItemData item)
            => item != null && !item.IsWeapon() && !CasterWeapons.IsCasterGear(item) && !Quivers.IsQuiver(item)
                && (IsArmorSlot(item) || Jewelry.IsJewelry(item)) && ItemRoles.RoleOf(item) == ItemRole.Ranged;

        // Weighted pick: resistances count a fifth.
        public static T PickStat<T>(IList<T> items, System.Func<T, Stats.StatType> statOf)
        {
            // Resistances weigh 0.2 and every other stat 1. Three plain stats and one resistance
            // give a total of 3.2, so the resistance is picked 6.25% of the time.
            float total = items.Sum(i => Stats.StatSheet.IsResistance(statOf(i)) ? 0.2f : 1f);
            // r is a point in [0, total], and the loop walks the weights until r falls inside one.
            float r = UnityEngine.Random.value * total;
            foreach (var i in items)
            {
                float w = Stats.StatSheet.IsResistance(statOf(i)) ? 0.2f : 1f;
                // Returns the first item whose weight covers what is left of r.
                if (r < w) return i;
                r -= w;
            }
            // Reached when r equals the total or float error leaves a remainder; an empty list
            // throws on this index.
            return items[items.Count - 1];
        }

        // Secondary pools by slot.
        static List<Stats.StatType> StatPool(ItemDrop.ItemData item)
        {
            // Quivers use their own fixed pool; the other kinds take one of the branches below.
            var type = item.m_shared.m_itemType;
            // Quivers roll their own fixed pool.
            if (Quivers.IsQuiver(item)) return new List<Stats.StatType>(Quivers.Stats);
            // Each branch builds a new list, so callers may change the result freely.
            List<Stats.StatType> pool;
            // Weapons and caster gear share one pool of offensive stats plus Stamina.
            if (item.IsWeapon() || CasterWeapons.IsCasterGear(item))
                pool = new List<Stats.StatType> { Stats.StatType.Stamina, Stats.StatType.Crit, Stats.StatType.DamagePct, Stats.StatType.Haste, Stats.StatType.Hit, Stats.StatType.Mastery };
            else if (Jewelry.IsJewelry(item) && !ArmorPieces.IsPiece(item))
                pool = new List<Stats.StatType> { Stats.StatType.Stamina, Stats.StatType.Armor, Stats.StatType.Haste,
                    Stats.StatType.Crit, Stats.StatType.MoveSpeed, Stats.StatType.Hit, Stats.StatType.Mastery };
            else
                return ArmorPool(item, type);
            // Caster stats are added for caster gear or for items that carry caster stats.
            if (ItemRoles.HasCasterStats(item) || CasterWeapons.IsCasterGear(item))
                pool.AddRange(CasterStats);
            // Guard is added first, then school-damage lines that do not match the item's element
            // are removed.
            return ForElement(item, WithGuard(item, pool));
        }

        // Guard joins the pool for eligible items that already carry Guard or Armor.
        static List<Stats.StatType> WithGuard(ItemDrop.ItemData item, List<Stats.StatType> pool)
        {
            // Guard joins only eligible items that already carry a Guard or Armor line, which on a
            // new item means earlier stamped stats.
            if (CanRollGuard(item) && (GetItemStat(item, Stats.StatType.Guard) > 0f
                || GetItemStat(item, Stats.StatType.Armor) > 0f)) pool.Add(Stats.StatType.Guard);
            return pool;
        }

        // School damage stat matching an elemental weapon.
        public static Stats.StatType? ElementStat(ItemDrop.ItemData item)
        {
            // Null items and items with no element both give null.
            if (item == null) return null;
            var name = item.m_dropPrefab?.name;
            // Wands use their rolled element.
            if (Wands.IsWand(item)) return SchoolOf(Wands.ElementOf(item));
            // Caster weapons defined by name use their element.
            var sb = name == null ? null : CasterWeapons.Get(name);
            if (sb != null) return SchoolOf(sb.Element);
            // A few vanilla staff names have a fixed school; every other name has none.
            switch (name)
            {
                case "StaffFireball": case "StaffClusterbomb": return Stats.StatType.FireDmg;
                case "StaffIceShards": return Stats.StatType.FrostDmg;
                case "StaffLightning": case "StaffThunderBlood": return Stats.StatType.LightningDmg;
                default: return null;
            }
        }

        /// <summary>
        /// Any element not listed, Fire included, maps to FireDmg.
        /// </summary>
        static Stats.StatType SchoolOf(WandElement e)
        {
            switch (e)
            {
                case WandElement.Frost: return Stats.StatType.FrostDmg;
                case WandElement.Lightning: return Stats.StatType.LightningDmg;
                case WandElement.Spirit: return Stats.StatType.SpiritDmg;
                case WandElement.Poison: return Stats.StatType.PoisonDmg;
                default: return Stats.StatType.FireDmg;
            }
        }

        // Non-signature school damage lines drop off pieces carrying their element.
        static List<Stats.StatType> ForElement(ItemDrop.ItemData item, List<Stats.StatType> pool)
        {
            // With a known element, only that school's damage stat remains; with none, the pool is
            // unchanged.
            var element = ElementStat(item);
            if (element != null) pool.RemoveAll(s => Stats.StatSheet.IsSchoolDamage(s) && s != element.Value);
            return pool;
        }

        // Guard is for non-weapon, non-caster, non-ranged, non-Hall jewelry and armor.
        public static bool CanRollGuard(ItemDrop.ItemData item)
        {
            // Weapons, caster gear and quivers never roll Guard.
            if (item == null || item.IsWeapon() || CasterWeapons.IsCasterGear(item) || Quivers.IsQuiver(item)) return false;
            var role = ItemRoles.RoleOf(item);
            // Caster, Ranged and Hall roles are also ruled out.
            if (role == ItemRole.Caster || role == ItemRole.Ranged || role == ItemRole.Hall) return false;
            // Any other jewelry qualifies, whatever its item type.
            if (Jewelry.IsJewelry(item)) return true;
            var type = item.m_shared.m_itemType;
            // Armor qualifies only as shield, helmet, chest, legs or shoulder.
            return type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Helmet
                || type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs
                || type == ItemDrop.ItemData.ItemType.Shoulder;
        }

        /// <summary>
        /// Secondary pool for armor and for jewelry that counts as an armor piece.
        /// </summary>
        private static List<Stats.StatType> ArmorPool(ItemDrop.ItemData item, ItemDrop.ItemData.ItemType type)
        {
            // Base lines shared by every armor item.
            var pool = new List<Stats.StatType>
            {
                Stats.StatType.Stamina, Stats.StatType.Armor, Stats.StatType.Haste,
                Stats.StatType.Crit, Stats.StatType.Hit, Stats.StatType.Mastery,
            };
            // Legs, shoulders and foot pieces can roll Move Speed.
            if (type is ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder
                || ArmorPieces.Resolve(item)?.Slot == PieceSlot.Feet)
                pool.Add(Stats.StatType.MoveSpeed);
            // Caster stats are added to armor that carries them.
            if (ItemRoles.HasCasterStats(item))
                pool.AddRange(CasterStats);
            // Spirit secondary on Hall gear.
            if (ItemRoles.RoleOf(item) == ItemRole.Hall) pool.Add(Stats.StatType.Spirit);
            // Same Guard and element steps as StatPool.
            return ForElement(item, WithGuard(item, pool));
        }

        // Primary stat for a weapon skill.
        public static Stats.StatType PrimaryFor(Skills.SkillType skill)
        {
            // Bows and crossbows map to Agility, the two magic skills to Intellect.
            switch (skill)
            {
                case Skills.SkillType.Bows: case Skills.SkillType.Crossbows: return Stats.StatType.Agility;
                case Skills.SkillType.ElementalMagic: case Skills.SkillType.BloodMagic: return Stats.StatType.Intellect;
                default:
                    // The quarterstaff skill also maps to Intellect; every other skill maps to
                    // Strength.
                    return QuarterstaffSkill.Is(skill) ? Stats.StatType.Intellect : Stats.StatType.Strength;
            }
        }

        // Read back from items over the wire; missing keys mean common / unset.
        public static Rarity GetRarity(ItemDrop.ItemData item)
        {
            // A missing or unparsable key counts as Common; a parsed number is cast without a
            // range check.
            if (!item.m_customData.TryGetValue(KeyRarity, out var s) || !int.TryParse(s, out int r))
                return Rarity.Common;
            return (Rarity)r;
        }

        /// <summary>
        /// Presence only: Common items stamped by ApplyRarity still have the key.
        /// </summary>
        public static bool HasRarity(ItemDrop.ItemData item) => item.m_customData.ContainsKey(KeyRarity);

        // Stats live in m_customData - saved and synced with the item; absent keys read as zero.
        public static float GetItemStat(ItemDrop.ItemData item, Stats.StatType stat) => GetStat(item, KeyStatPrefix + stat);

        /// <summary>
        /// True whenever the jewelry slot key exists, whatever its value.
        /// </summary>
        public static bool IsJewelryEquipped(ItemDrop.ItemData item) => item.m_customData.ContainsKey(KeyJewelrySlot);

        /// <summary>
        /// Parsed with InvariantCulture to match how ApplyRarityImpl writes stats; missing or
        /// unparsable values read as 0.
        /// </summary>
        public static float GetStat(ItemDrop.ItemData item, string key)
            => item.m_customData.TryGetValue(key, out var s)
                && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                ? v : 0f;

        // Vendor price of one item: gear by item level, rarity and slot share; other items by
        // their own price lists.
        public static int SellPrice(ItemDrop.ItemData item)
        {
            // Bags sell for a token price.
            if (InventoryExt.Bags.IsBag(item)) return 1;
            // Crafted items sell for a token price.
            if (item.m_crafterID != 0) return 1;
            // Bags and crafted items have already returned a price of 1 above.
            var type = item.m_shared.m_itemType;

            // Not gear: beast trash prices first, then fish.
            if (!(Jewelry.IsJewelry(item) || item.IsWeapon()
                || (item.IsEquipable() && type != ItemDrop.ItemData.ItemType.Torch
                    && type != ItemDrop.ItemData.ItemType.Tool)))
                return Currency.BeastTrash.SellPrice(item) is var trash && trash > 0 ? trash
                    : Professions.Fishing.SellPrice(item);
            // Stackable items never sell by roll.
            if (item.m_shared.m_maxStackSize > 1) return 0;
            // Armor pieces use their stat share; jewelry has none and so uses a slot factor of 1;
            // other types use SlotShares.
            float? share = ArmorPieces.IsPiece(item) ? ArmorPieces.StatShare(item)
                : Jewelry.IsJewelry(item) ? null
                : SlotShares.Of(type);
            // A missing share gives a factor of 1 instead of the scaled share.
            float slot = share.HasValue ? Currency.EconomyLevers.SlotScale * share.Value : 1f;
            // The price comes from the item level (tier, quality, rarity and bonus), the rarity
            // value and the slot factor.
            return Currency.EconomyLevers.GearPrice(ItemLevel(item), (int)GetRarity(item), slot);
        }
    }
}
