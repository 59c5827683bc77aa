/*
 * Level sync runs on two sides that share only the three RPCs. On the server, ServerTick runs
 * about once a second: RefreshPlayers rebuilds per-peer PState records from the connected peers,
 * Step asks Evaluate for the highest-level reason below each player's level, holds the result for
 * a grace period, and Send pushes it to that player, while SendList broadcasts every synced peer's
 * level. The damage prefixes feed Engaged and Involved, which the boss, zone and carry rules read,
 * and CheckHit clamps oversized hits against the band. On the client, RPC_State sets Current, and
 * Active gates the Harmony postfixes that cap weapon damage, body armour, block power, food and
 * combat skill factors. ClientTick reports the own level, clamps skill growth and keeps the badge
 * and enter/leave messages in step, while KillXp, ForRewards, RewardLevel and RewardCopper keep
 * rewards at the player's own level.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Stats;
using Zs = ValheimMMO.World.Zones;
using St = ValheimMMO.Stats.StatType;

namespace ValheimMMO.Progression
{
    // Level sync: a player well above some content fights it at that
    // content's level. Equipped weapon damage, armour, block power and food
    // are capped to the band's tier, combat skills count as at most
    // SkillPerLevel times the synced level, skill growth is capped at
    // SkillPerLevel times the player's own level, and gear stats are scaled
    // to the band's budget. Kill XP and copper are worked out so the player's
    // own level keeps its reward.
    //
    // The client applies the caps (gear and food are local state); the
    // server decides who is fighting what and tells every client which level
    // it is currently synced to. Levels only ever go DOWN.
    [HarmonyPatch]
    public static class LevelSync
    {
        /// <summary>
        /// The entries stay null until Bind runs; every getter below reads them through a null
        /// check and falls back to the same default that Bind uses, so the class behaves with
        /// default settings before binding.
        /// </summary>
        internal static ConfigEntry<bool> EnabledCfg, EventsCfg, DungeonsCfg, BossesCfg, CarryCfg, DamageCheckCfg;
        internal static ConfigEntry<string> ZonesCfg, DisabledEffectsCfg;
        internal static ConfigEntry<int> BandAboveCfg, CarryGapCfg;
        internal static ConfigEntry<float> GearEdgeCapCfg, SkillPerLevelCfg, GraceCfg, CombatCfg, BossRadiusCfg,
            CarryRangeCfg, RewardScaleCfg, MaxHitFactorCfg;

        /// <summary>
        /// StateRpc carries a bool and, when true, a Target written by Target.Write; ListRpc
        /// carries a count followed by that many peer/level pairs; ReportRpc carries one int, the
        /// sender's own level.
        /// </summary>
        public const string StateRpc = "ValheimMMO_LevelSync";       // -> one client: your synced level (or none)
        public const string ListRpc = "ValheimMMO_LevelSyncList";    // everyone: peer -> synced level
        public const string ReportRpc = "ValheimMMO_LevelSyncReport"; // client -> server: my level changed
        /// <summary>
        /// The stable hash code of this name is the key the badge status effect is looked up and
        /// removed by in SEMan.
        /// </summary>
        public const string BadgeEffect = "ValheimMMO_levelsync";

        /// <summary>
        /// Registers every LevelSync setting through ServerConfig.Bind under the "LevelSync"
        /// section; the descriptions are what players and admins see, so their numbers match the
        /// fallbacks used by the getters in this class.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            EnabledCfg = ServerConfig.Bind(config, "LevelSync", "Enabled", true,
                "Level sync: players well above some content fight it at the content's level (only ever lowered)");
            EventsCfg = ServerConfig.Bind(config, "LevelSync", "Events", true,
                "Inside a running world event's area: synced to the event's zone band");
            DungeonsCfg = ServerConfig.Bind(config, "LevelSync", "Dungeons", true,
                "Inside a five-player dungeon run below your level: synced to the dungeon's band (Mythic tiers keep their creature scaling on top)");
            BossesCfg = ServerConfig.Bind(config, "LevelSync", "Bosses", true,
                "Zone bosses (altars) and world bosses: synced to the boss's zone band when engaged or within BossRadius");
            CarryCfg = ServerConfig.Bind(config, "LevelSync", "Carry", true,
                "Fighting a creature more than CarryGap levels below you while a lower-level player is involved (party nearby, or one who fought it): synced to its band");
            ZonesCfg = ServerConfig.Bind(config, "LevelSync", "Zones", "",
                "Zone sync (off when empty): comma separated zone names (Meadows, Black Forest, Swamp, Mountains, Plains, Mistlands, Ashlands, Deep North) where any over-level player in combat with a creature of that zone's band is synced to it");
            BandAboveCfg = ServerConfig.Bind(config, "LevelSync", "BandAbove", 1,
                "The synced level is the band's top level plus this (Meadows: 9 + 1 = 10)");
            CarryGapCfg = ServerConfig.Bind(config, "LevelSync", "CarryGap", 5,
                "Carry rule: the creature must be more than this many levels below you, and the lower-level player at most this many above it");
            GearEdgeCapCfg = ServerConfig.Bind(config, "LevelSync", "GearEdgeCap", 0.10f,
                "Synced gear stats: each stat at most this much over the band's average Epic (0.10 = +10%)");
            SkillPerLevelCfg = ServerConfig.Bind(config, "LevelSync", "SkillPerLevel", 2f,
                "Weapon skills count as at most this times the level (the synced level while synced; 10 -> skill 20)");
            GraceCfg = ServerConfig.Bind(config, "LevelSync", "GraceSeconds", 10f,
                "Sync stays this long after its reason ends and combat with synced content is over");
            CombatCfg = ServerConfig.Bind(config, "LevelSync", "CombatSeconds", 8f,
                "A hit dealt or taken keeps a player in combat with that creature for this long");
            BossRadiusCfg = ServerConfig.Bind(config, "LevelSync", "BossRadius", 40f,
                "Players this close to a live zone or world boss are in its fight");
            CarryRangeCfg = ServerConfig.Bind(config, "LevelSync", "CarryRange", 60f,
                "Carry rule: a lower-level party member must be this close");
            RewardScaleCfg = ServerConfig.Bind(config, "LevelSync", "RewardScale", 1f,
                "Synced players' kill XP, copper and loot are worked out for their own level, times this");
            DisabledEffectsCfg = ServerConfig.Bind(config, "LevelSync", "DisabledEffects",
                "thundercall,surtrsfire,overcharge",
                "Legendary effects switched off while synced (pack-clearing area chains)");
            DamageCheckCfg = ServerConfig.Bind(config, "LevelSync", "DamageCheck", true,
                "The server clamps a synced player's hits above the band's cap and notes repeated ones in the anti-cheat timeline");
            MaxHitFactorCfg = ServerConfig.Bind(config, "LevelSync", "MaxHitFactor", 6f,
                "The cap on one synced hit: the band tier's strongest weapon fully upgraded times this");
        }

        /// <summary>
        /// A missing binding counts as enabled, matching the bound default of true.
        /// </summary>
        public static bool Enabled => EnabledCfg == null || EnabledCfg.Value;

        // Synced levels of other peers, as the server last sent them.
        static readonly Dictionary<long, int> SyncedPeers = new Dictionary<long, int>();
        /// <summary>
        /// Client-side record of sync transitions written by UpdateLocal as "enter:level:kind" or
        /// "leave"; UpdateLocal drops the oldest entry once it passes 50.
        /// </summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// One reason to sync: Level is the level fought at, Tier the band tier used by every Ref*
        /// lookup, Kind selects the wording in Reason, Id and Name identify the source.
        /// </summary>
        public class Target
        {
            public int Level, Tier;
            public string Kind = "", Id = "", Name = "";
            /// <summary>
            /// Name is left out of Signature, so Send only logs and resends a target early when its
            /// level, tier, kind or id changes, not when only its display name does.
            /// </summary>
            public string Signature => Level + "|" + Tier + "|" + Kind + "|" + Id;
            /// <summary>
            /// Write and Read must keep the same field order (Level, Tier, Kind, Id, Name); null
            /// strings are written as empty strings, so a read Target never has null text.
            /// </summary>
            public void Write(ZPackage pkg) { pkg.Write(Level); pkg.Write(Tier); pkg.Write(Kind ?? ""); pkg.Write(Id ?? ""); pkg.Write(Name ?? ""); }
            public static Target Read(ZPackage pkg) => new Target { Level = pkg.ReadInt(), Tier = pkg.ReadInt(), Kind = pkg.ReadString(), Id = pkg.ReadString(), Name = pkg.ReadString() };
        }

        // ==================================================================
        // Client: the level to fight at.
        // ==================================================================

        static int _reportedLevel = -1;
        /// <summary>
        /// The Active result UpdateLocal saw last, so stat invalidation, the chat notice and the
        /// log entry happen only on a change; _reportedLevel starts at -1 so the first ClientTick
        /// always reports.
        /// </summary>
        static bool _wasActive;
        /// <summary>
        /// Time of the next periodic level report, sent even when the level has not changed.
        /// </summary>
        static float _nextReport;

        /// <summary>
        /// Setting accessors with the same defaults as Bind; Edge and RewardScale are floored at 0,
        /// so a negative setting cannot invert a cap or a reward.
        /// </summary>
        static int BandAbove => BandAboveCfg?.Value ?? 1;
        static int CarryGap => CarryGapCfg?.Value ?? 5;
        static float Edge => Mathf.Max(0f, GearEdgeCapCfg?.Value ?? 0.10f);
        static float RewardScale => Mathf.Max(0f, RewardScaleCfg?.Value ?? 1f);

        /// <summary>
        /// The synced level is the zone's top level plus BandAbove, never above 60: a zone topping
        /// out at 9 with BandAbove 1 gives 10. A null zone gives null, which Offer ignores; Id and
        /// Name fall back to the zone's name.
        /// </summary>
        public static Target ForZone(Zs.Zone z, string kind, string id, string name)
            => z == null ? null : new Target { Level = Mathf.Min(60, z.Max + BandAbove), Tier = z.Tier, Kind = kind, Id = id ?? z.Name, Name = name ?? z.Name };

        /// <summary>
        /// Shared cache of band references, keyed "w|tier|skill", "top|tier", "a|tier|type|weight",
        /// "b|tier" and "f|tier" plus h, s or e; a value is stored only once ObjectDB exists, so a
        /// lookup made before items load is repeated later instead of being kept.
        /// </summary>
        static readonly Dictionary<string, float> RefCache = new Dictionary<string, float>();
        /// <summary>
        /// Time the growth-cap message was last shown; -999 lets the first capped raise show it at
        /// once.
        /// </summary>
        static float _cappedToldAt = -999f;
        /// <summary>
        /// Set by RPC_State from the server's message and cleared by ClientTick when the network
        /// session is gone; null means no sync.
        /// </summary>
        public static Target Current { get; private set; }

        /// <summary>
        /// A target only counts for the local player and only while that player's real level is
        /// above the synced level, so a received target at or above the own level changes nothing.
        /// </summary>
        public static bool Active(Player p) =>
            Current != null && p != null && p == Player.m_localPlayer && Enabled &&
            ProgressionData.Get(p).Level > Current.Level;

        /// <summary>
        /// A null player counts as level 1; otherwise the lower of real and synced level, e.g. a
        /// level 40 player synced to 10 fights at 10, and an unsynced one at 40.
        /// </summary>
        public static int CombatLevel(Player p)
        {
            if (p == null) return 1;
            int real = ProgressionData.Get(p).Level;
            return !Active(p) ? real : Mathf.Min(real, Current.Level);
        }

        // Level-indexed effect values: the synced level while synced.
        public static int StatLevel(Player p, int level) => !Active(p) ? level : Mathf.Min(level, Current.Level);

        /// <summary>
        /// int.MaxValue when not synced, so callers can take Min against it without a separate
        /// check.
        /// </summary>
        public static int LocalLevelCap => Active(Player.m_localPlayer) ? Current.Level : int.MaxValue;

        // An ability with its ranks past the synced level locked.
        public static int CapRank(Player p, ValheimMMO.Classes.AbilityDef a, int rank)
        {
            // Rank 1 and below is never reduced; otherwise the rank becomes the number of
            // RankLevels at or below the synced level, kept between 1 and the current rank. With
            // RankLevels 10, 20, 30, rank 3 and a sync to 15, one rank level qualifies and the
            // ability acts at rank 1.
            if (rank <= 1 || a == null || !Active(p)) return rank;
            int unlocked = a.RankLevels.Count(l => l <= Current.Level);
            return Mathf.Clamp(unlocked, 1, rank);
        }

        // Mastery values of a synced player count as the share of points the
        // synced level would have. The points themselves are untouched.
        public static float MasteryScale(Player p)
        {
            // The ratio of the points the synced level would have to the points the own level has:
            // own 40 gives 31 points, a sync to 20 gives 11, so mastery values count at about
            // 0.35.
            if (!Active(p)) return 1f;
            int full = Points(ProgressionData.Get(p).Level);
            // An own level under 10 has no points; the division is skipped and the scale stays 1.
            return full <= 0 ? 1f : Mathf.Clamp01((float)Points(Current.Level) / full);
        }
        /// <summary>
        /// One point per level from level 10 on: level 10 gives 1, level 9 and below give 0.
        /// </summary>
        static int Points(int level) => Mathf.Max(0, level - 10 + 1);

        public static bool EffectOff(string id)
        {
            // Only the local player's sync switches effects off; each comma-separated name in
            // DisabledEffects is trimmed and compared to the id without regard to case.
            if (string.IsNullOrEmpty(id) || !Active(Player.m_localPlayer)) return false;
            foreach (string e in (DisabledEffectsCfg?.Value ?? "").Split(','))
                if (string.Equals(e.Trim(), id, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Combat skills count as at most this factor: SkillPerLevel times the
        // combat level (20 at level 10 with the default of 2).
        public static float SkillCap => Mathf.Clamp01((SkillPerLevelCfg?.Value ?? 2f) * CombatLevel(Player.m_localPlayer) / 100f);

        /// <summary>
        /// These four stats get the 40% share in StatCap; every other stat gets 20%.
        /// </summary>
        static bool IsPrimary(St s) => s == St.Armor || s == St.Agility || s == St.Intellect || s == St.Stamina;

        // The band's item budget: the tier's item level plus six.
        public static float BandBudget(ItemDrop.ItemData item, int tier)
            => Loot.LootRoller.Budget(Zs.ItemLevelForTier(tier) + 6, item);

        // A per-stat cap on the synced item: primaries 40% of the band's
        // budget, others 20%, plus GearEdgeCap.
        public static float StatCap(ItemDrop.ItemData item, St st, int tier)
            => BandBudget(item, tier) * (IsPrimary(st) ? 0.4f : 0.2f) / Loot.LootRoller.StatCost(st) * (1f + Edge);

        /// <summary>
        /// Sums each stat's value times its stat cost over all StatSheet entries; negative stats
        /// count as zero, so they never lower the total an item is compared with.
        /// </summary>
        public static float ItemPoints(ItemDrop.ItemData item)
        {
            float pts = 0f;
            for (int i = 0; i < StatSheet.Count; i++)
                pts += Mathf.Max(0f, Loot.LootRoller.GetItemStat(item, (St)i))
                       * Loot.LootRoller.StatCost((St)i);
            return pts;
        }

        // The factor that brings an item's stat points within the band's
        // budget plus the edge (1 when it already is within the budget).
        public static float ItemScale(ItemDrop.ItemData item, int tier, float points)
        {
            // The budget comes from BandBudget, the band tier's item level plus six.
            float budget = BandBudget(item, tier);
            if (points <= budget) return 1f;
            // Over budget the factor is budget times (1 + Edge) over the points, capped at 1. With
            // budget 100 and Edge 0.10, 200 points give 0.55, while 105 points give 110/105,
            // capped to 1, so an item within the edge keeps its full value.
            return Mathf.Min(1f, budget * (1f + Edge) / points);
        }

        // An item's stats for the synced player: an item over the band's
        // budget is scaled down and each stat capped; gems and enchants on it
        // are scaled alike.
        public static void AddGear(ItemDrop.ItemData item, StatSheet total)
        {
            // Without a target the band is tier 0; callers use this for the synced player, where
            // Current is set.
            int tier = Current?.Tier ?? 0;
            float pts = ItemPoints(item);
            // An item within the band's budget adds every stat as it is, and its gems and enchants
            // at factor 1.
            bool over = pts > BandBudget(item, tier);
            float scale = ItemScale(item, tier, pts);
            for (int i = 0; i < StatSheet.Count; i++)
            {
                float v = Loot.LootRoller.GetItemStat(item, (St)i);
                // Zero and negative stats pass through unchanged; only positive stats of an
                // over-budget item are reduced.
                if (v <= 0f || !over) { total.Values[i] += v; continue; }
                // Each positive stat takes the smallest of its own value, its scaled value and its
                // per-stat cap: a stat of 50 with scale 0.55 becomes 27.5, and a StatCap of 20
                // lowers it to 20.
                total.Values[i] += Mathf.Min(v, Mathf.Min(v * scale, StatCap(item, (St)i, tier)));
            }
            Loot.Gems.AddStats(item, total, over ? scale : 1f);
            Loot.Enchants.AddStats(item, total, over ? scale : 1f);
        }

        // A synced player's set bonuses are scaled by the average scale of
        // the equipped gear pieces that carry stats.
        public static void AddSetStats(Player p, StatSheet total)
        {
            // Unsynced players get their set bonuses added straight into the total.
            if (!Active(p)) { Raids.RaidLoot.AddSetStats(p, total); return; }

            var set = new StatSheet();
            // The set bonuses are gathered in a separate sheet so they can be added with one
            // weight.
            Raids.RaidLoot.AddSetStats(p, set);
            float sum = 0f; int n = 0;
            var inv = p.GetInventory();
            if (inv != null)
                foreach (var gear in Stats.StatCalculator.EquippedGear(p, inv))
                {
                    float pts = ItemPoints(gear);
                    if (pts <= 0f) continue;
                    // Only pieces with positive stat points take part; each contributes its
                    // ItemScale against the band tier.
                    sum += ItemScale(gear, Current.Tier, pts); n++;
                }
            // The weight is the mean scale: two pieces at 1 and 0.5 give 0.75; with no
            // stat-bearing gear the set counts in full.
            total.Add(set, n > 0 ? sum / n : 1f);
        }

        // A buff of a tier above the synced band counts for the band's share.
        public static float BuffScale(int tier)
        {
            // Of(t) is the tier's item level times 1.1 minus 4, never below 4; if the band's value
            // were 20 and the buff tier's 40, the buff would count at 0.5. Buffs at or below the
            // synced tier, and all buffs while unsynced, count in full.
            float Of(int t) => Mathf.Max(4f, Zs.ItemLevelForTier(t) * 1.1f - 4f);
            if (!Active(Player.m_localPlayer) || tier <= Current.Tier) return 1f;
            return Mathf.Min(1f, Of(Current.Tier) / Of(tier));
        }

        /// <summary>
        /// The shared item data of an ObjectDB prefab by name, or null when ObjectDB, the prefab or
        /// its ItemDrop is absent.
        /// </summary>
        static ItemDrop.ItemData PrefabItem(string name)
            => ObjectDB.instance?.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData;

        /// <summary>
        /// Adds the eight combat damage types; the other fields of DamageTypes, such as chop and
        /// pickaxe damage, are left out of every weapon comparison.
        /// </summary>
        public static float CombatDamage(HitData.DamageTypes d)
            => d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;

        /// <summary>
        /// Weapons only: shields, tools and pickaxe-skill items never count as references and are
        /// never capped by the damage postfix.
        /// </summary>
        static bool IsWeaponType(ItemDrop.ItemData d) =>
            d != null && d.IsWeapon() && d.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield
                && d.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool && d.m_shared.m_skillType != Skills.SkillType.Pickaxes;

        // The band's strongest weapon of a skill (or of any skill when the
        // band has none of it).
        public static float RefWeapon(int tier, Skills.SkillType skill)
        {
            // Quarterstaff skill is looked up as ElementalMagic, and the cache key uses the mapped
            // skill.
            if (ValheimMMO.Loot.QuarterstaffSkill.Is(skill)) skill = Skills.SkillType.ElementalMagic;
            string key = "w|" + tier + "|" + skill;
            if (RefCache.TryGetValue(key, out float v)) return v;
            float best = 0f;
            // Tiers are walked downward from the band's tier and the walk stops at the first tier
            // that has a weapon of the skill, so the nearest tier at or below the band supplies
            // the reference.
            for (int t = tier; t >= 0 && best <= 0f; t--)
                foreach (string prefab in Loot.LootRoller.TierPrefabs(t))
                {
                    var d = PrefabItem(prefab);
                    if (IsWeaponType(d) && d.m_shared.m_skillType == skill)
                        best = Mathf.Max(best, CombatDamage(d.m_shared.m_damages));
                }
            // The band has none of that skill: the strongest weapon it has.
            if (best <= 0f)
                foreach (string prefab in Loot.LootRoller.TierPrefabs(tier))
                {
                    var d = PrefabItem(prefab);
                    if (IsWeaponType(d)) best = Mathf.Max(best, CombatDamage(d.m_shared.m_damages));
                }
            // No weapon at all gives float.MaxValue, which means no damage cap for that skill.
            if (best <= 0f) best = float.MaxValue;
            if (ObjectDB.instance != null) RefCache[key] = best;
            return best;
        }

        // The band's strongest weapon at its top quality: the yardstick for a
        // synced player's hits (MaxHit), independent of the player's own kit.
        public static float RefWeaponTop(int tier)
        {
            // Unlike RefWeapon, every tier from the band's down to 0 is scanned without stopping,
            // and weapons of any skill count.
            string key = "top|" + tier;
            if (RefCache.TryGetValue(key, out float v)) return v;
            float best = 0f;
            for (int t = tier; t >= 0; t--)
                foreach (string prefab in Loot.LootRoller.TierPrefabs(t))
                {
                    var d = PrefabItem(prefab);
                    // Each weapon counts as its base damage plus three times its per-level damage:
                    // 60 base with 6 per level counts as 78.
                    if (IsWeaponType(d))
                        best = Mathf.Max(best, CombatDamage(d.m_shared.m_damages)
                                               + 3f * CombatDamage(d.m_shared.m_damagesPerLevel));
                }
            // With no weapon found the reference falls back to 50, so MaxHit always has a finite
            // cap once a band is set.
            if (best <= 0f) best = 50f;
            if (ObjectDB.instance != null) RefCache[key] = best;
            return best;
        }

        // The band's strongest armour of a slot, of the same weight class
        // when one is given and armour weights are on.
        public static float RefArmor(int tier, ItemDrop.ItemData.ItemType type,
                                     Classes.ArmorWeight weight = Classes.ArmorWeight.None)
        {
            // Weight is part of the key, so light, medium and heavy references for the same slot
            // and tier are cached apart.
            string key = "a|" + tier + "|" + type + "|" + weight;
            if (RefCache.TryGetValue(key, out float v)) return v;
            float best = 0f;
            // The weight-matched pass runs only when a weight is given and armour weights are
            // enabled; it walks tiers down until one has a piece of that slot and weight.
            if (weight != Classes.ArmorWeight.None && Classes.ArmorWeights.Enabled)
                for (int t = tier; t >= 0 && best <= 0f; t--)
                    foreach (string prefab in Loot.LootRoller.TierPrefabs(t))
                    {
                        var a = PrefabItem(prefab);
                        if (a != null && a.m_shared.m_itemType == type
                            && Classes.ArmorWeights.OfPrefab(prefab, type) == weight)
                            best = Mathf.Max(best, a.m_shared.m_armor);
                    }
            // Otherwise the strongest piece of that slot.
            for (int t = tier; t >= 0 && best <= 0f; t--)
                foreach (string prefab in Loot.LootRoller.TierPrefabs(t))
                {
                    var a = PrefabItem(prefab);
                    if (a != null && a.m_shared.m_itemType == type) best = Mathf.Max(best, a.m_shared.m_armor);
                }
            // No piece of that slot gives float.MaxValue, so the armour postfix never subtracts
            // for it.
            if (best <= 0f) best = float.MaxValue;
            if (ObjectDB.instance != null) RefCache[key] = best;
            return best;
        }


        // The band's strongest armour piece definition of a slot.
        public static float RefPieceArmor(int tier, Loot.PieceSlot slot, Classes.ArmorWeight weight)
        {
            // Reads the ArmorPieces definitions without caching; a weight of None matches every
            // piece, and only pieces of the slot at or below the tier qualify.
            float best = 0f;
            foreach (var d in Loot.ArmorPieces.Defs)
                if (d.Slot == slot && d.Tier <= tier && (weight == Classes.ArmorWeight.None || d.Weight == weight)) best = Mathf.Max(best, d.Armor);
            // When no piece of the requested weight exists, the strongest piece of the slot of any
            // weight is used.
            if (best <= 0f) foreach (var d in Loot.ArmorPieces.Defs)
                    if (d.Slot == slot && d.Tier <= tier) best = Mathf.Max(best, d.Armor);
            return best > 0f ? best : float.MaxValue;
        }
        /// <summary>
        /// The strongest shield block power of the first tier, from the band's downward, that has a
        /// shield; float.MaxValue when none does.
        /// </summary>
        public static float RefBlock(int tier)
        {
            string key = "b|" + tier;
            if (RefCache.TryGetValue(key, out float v)) return v;
            float best = 0f;
            for (int t = tier; t >= 0 && best <= 0f; t--)
                foreach (string prefab in Loot.LootRoller.TierPrefabs(t))
                {
                    var a = PrefabItem(prefab);
                    if (a != null && a.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                        best = Mathf.Max(best, a.m_shared.m_blockPower);
                }
            if (best <= 0f) best = float.MaxValue;
            if (ObjectDB.instance != null) RefCache[key] = best;
            return best;
        }

        /// <summary>
        /// Returns health, stamina and eitr caps as x, y and z; the three values are cached under
        /// separate keys and used only when all three are present.
        /// </summary>
        public static Vector3 RefFood(int tier)
        {
            string key = "f|" + tier;   // (hp, stamina, eitr)
            if (RefCache.TryGetValue(key + "h", out float h) && RefCache.TryGetValue(key + "s", out float s) &&
                RefCache.TryGetValue(key + "e", out float e)) return new Vector3(h, s, e);
            h = s = e = 0f;
            // Every uncached call scans all ObjectDB items; only consumables that give health,
            // stamina or eitr are considered.
            if (ObjectDB.instance != null)
                foreach (var prefab in ObjectDB.instance.m_items)
                {
                    var d = prefab?.GetComponent<ItemDrop>()?.m_itemData;
                    if (d == null || d.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
                        continue;
                    if (d.m_shared.m_food <= 0f && d.m_shared.m_foodStamina <= 0f && d.m_shared.m_foodEitr <= 0f)
                        continue;
                    // The tier lookup needs the drop prefab.
                    if (d.m_dropPrefab == null) d.m_dropPrefab = prefab;
                    // Foods above the band tier are skipped; each of the three values takes its
                    // own maximum, so they may come from different foods.
                    if (ProgressionGuard.TierOf(d) > tier) continue;
                    h = Mathf.Max(h, d.m_shared.m_food);
                    s = Mathf.Max(s, d.m_shared.m_foodStamina);
                    e = Mathf.Max(e, d.m_shared.m_foodEitr);
                }
            // A value no food provides becomes float.MaxValue, which means that food stat is not
            // capped.
            if (h <= 0f) h = float.MaxValue;
            if (s <= 0f) s = float.MaxValue;
            if (e <= 0f) e = float.MaxValue;
            // Food caps are cached only when both ObjectDB and ZNetScene exist.
            if (ObjectDB.instance != null && ZNetScene.instance != null)
            { RefCache[key + "h"] = h; RefCache[key + "s"] = s; RefCache[key + "e"] = e; }
            return new Vector3(h, s, e);
        }

        // ------------------------------------------------------------------
        // Client patches
        // ------------------------------------------------------------------

        // An equipped weapon deals at most the band's strongest weapon of its
        // skill.
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new Type[] { typeof(int), typeof(float) })]
        [HarmonyPostfix]
        static void ItemData_GetDamage(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            // Only equipped weapons of the local player's synced state are touched, and the check
            // runs on every GetDamage call.
            if (Current == null || __instance == null || !__instance.m_equipped || !IsWeaponType(__instance) || !Active(Player.m_localPlayer)) return;
            float total = CombatDamage(__result);
            float cap = RefWeapon(Current.Tier, __instance.m_shared.m_skillType);
            // A zero total or one at or under the band's strongest weapon of the skill is left
            // alone.
            if (total <= cap || total <= 0f) return;
            // All eight types are multiplied by one factor so the damage mix is kept: a total of
            // 120 with slash 90 and fire 30 against a cap of 80 gives factor 0.667, slash 60 and
            // fire 20.
            float factor = cap / total;
            __result.m_blunt *= factor;
            __result.m_slash *= factor;
            __result.m_pierce *= factor;
            __result.m_fire *= factor;
            __result.m_frost *= factor;
            __result.m_lightning *= factor;
            __result.m_poison *= factor;
            __result.m_spirit *= factor;
        }

        // Armour each equipped piece has over the band's piece of that slot
        // and weight is taken off the body armour.
        [HarmonyPatch(typeof(Player), "GetBodyArmor")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        static void Player_GetBodyArmor(Player __instance, ref float __result)
        {
            // Runs first among the postfixes on GetBodyArmor, so later postfixes see the reduced
            // value.
            if (!Active(__instance)) return;
            var inv = __instance.GetInventory();
            if (inv == null) return;
            float over = 0f;
            foreach (var item in inv.GetAllItems())
            {
                if (!item.m_equipped) continue;
                var type = item.m_shared.m_itemType;
                // Only chest, legs, helmet and shoulder pieces are compared; other equipped items,
                // shields included, are skipped.
                if (type != ItemDrop.ItemData.ItemType.Chest && type != ItemDrop.ItemData.ItemType.Legs
                    && type != ItemDrop.ItemData.ItemType.Helmet && type != ItemDrop.ItemData.ItemType.Shoulder) continue;
                float armor = item.GetArmor();
                // Each piece is compared with the band's strongest armour of its slot and of its
                // own weight class.
                float cap = RefArmor(Current.Tier, type, Classes.ArmorWeights.Of(item));
                if (armor > cap) over += armor - cap;
            }
            // Only excess is subtracted and the result never goes below zero: a chest of 40
            // against a cap of 28 takes 12 off, legs of 20 against 24 take nothing, so 60 becomes
            // 48.
            __result = Mathf.Max(0f, __result - over);
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPower", new Type[] { typeof(int), typeof(float) })]
        [HarmonyPostfix]
        static void ItemData_GetBlockPower(ItemDrop.ItemData __instance, int quality, ref float __result)
        {
            // Only the local player's equipped shields are capped, and only while synced.
            if (Current == null || __instance == null || !__instance.m_equipped
                || __instance.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield || !Active(Player.m_localPlayer)) return;
            // The base block power at the requested quality is compared with the band's best
            // shield, and the whole result is scaled by the ratio, so the skill share inside
            // GetBlockPower is reduced alike.
            float own = __instance.GetBaseBlockPower(quality);
            float cap = RefBlock(Current.Tier);
            if (own > cap && own > 0f) __result *= cap / own;
        }

        /// <summary>
        /// Quarterstaff skill, the SkillType values numerically from Swords to Unarmed, and
        /// Crossbows count as combat skills.
        /// </summary>
        static bool CombatSkill(Skills.SkillType t)
        {
            if (ValheimMMO.Loot.QuarterstaffSkill.Is(t)) return true;
            return (t >= Skills.SkillType.Swords && t <= Skills.SkillType.Unarmed) || t == Skills.SkillType.Crossbows;
        }

        /// <summary>
        /// True only for the local player's own Skills instance, so other characters' skill factors
        /// are never changed.
        /// </summary>
        static bool LocalSkills(Skills s) => Player.m_localPlayer != null && s == Player.m_localPlayer.GetSkills();

        [HarmonyPatch(typeof(Skills), "GetSkillFactor")]
        [HarmonyPostfix]
        static void Skills_GetSkillFactor(Skills __instance, Skills.SkillType skillType, ref float __result)
        {
            // Zero factors, non-combat skills and other characters are untouched. SkillCap uses
            // CombatLevel, which is the real level when unsynced, so the cap applies all the time:
            // level 30 unsynced caps at 0.6, synced to 10 at 0.2 with the default SkillPerLevel of
            // 2.
            if (__result <= 0f || !CombatSkill(skillType) || !LocalSkills(__instance)) return;
            float cap = SkillCap;
            if (__result > cap) __result = cap;
        }

        // Skills whose growth is capped by the player's own level: combat
        // skills and the movement skills.
        public static bool GrowthCapped(Skills.SkillType t)
        {
            // Every combat skill is capped, plus the movement skills listed below.
            if (CombatSkill(t)) return true;
            switch (t)
            {
                case Skills.SkillType.Jump:
                case Skills.SkillType.Sneak:
                case Skills.SkillType.Run:
                case Skills.SkillType.Swim:
                case Skills.SkillType.Dodge:
                case Skills.SkillType.Ride:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Uses the own level, not the synced one, and never exceeds 100: level 30 with the default
        /// gives 60, and level 50 or higher gives the full 100.
        /// </summary>
        public static float SkillGrowthCap(Player p)
            => Mathf.Min(100f, (SkillPerLevelCfg?.Value ?? 2f) * ProgressionData.Get(p).Level);

        /// <summary>
        /// Called every five seconds by ClientTick, so skills already above the growth cap are
        /// brought down to it.
        /// </summary>
        static void ClampSkills(Player p)
        {
            var skills = p.GetSkills();
            if (skills == null) return;
            float cap = SkillGrowthCap(p);
            // A cap of 100 cannot be exceeded, so the skill list is not walked.
            if (cap >= 100f) return;
            List<string> clamped = null;
            foreach (var s in skills.GetSkillList())
            {
                if (!GrowthCapped(s.m_info.m_skill) || s.m_level <= cap) continue;
                if (clamped == null) clamped = new List<string>();
                clamped.Add(string.Format("{0} {1:0} -> {2:0}",
                    Localization.instance.Localize("$skill_" + s.m_info.m_skill.ToString().ToLowerInvariant()), s.m_level, cap));
                // The level is lowered to the cap and the progress towards the next level cleared,
                // so the skill does not immediately rise past the cap again.
                s.m_level = cap;
                s.m_accumulator = 0f;
            }
            // All clamped skills are reported in one message, each as "name old -> new".
            if (clamped != null)
                p.Message(MessageHud.MessageType.TopLeft, "Skills now grow 2 per level: " + string.Join(", ", clamped));
        }

        [HarmonyPatch(typeof(Player), "RaiseSkill")]
        [HarmonyPrefix]
        static bool Player_RaiseSkill(Player __instance, Skills.SkillType skill)
        {
            // Only the local player's growth-capped skills are checked; returning true lets the
            // game's RaiseSkill run.
            if (__instance != Player.m_localPlayer || !GrowthCapped(skill)) return true;
            var s = __instance.GetSkills()?.GetSkillList()?.Find(x => x.m_info.m_skill == skill);
            if (s == null) return true;
            float cap = SkillGrowthCap(__instance);
            // Below the cap the raise goes ahead, even if it lands slightly above; ClampSkills
            // then trims it.
            if (s.m_level < cap) return true;
            // The explanation is shown at most once every 600 seconds.
            if (Time.time - _cappedToldAt > 600f)
            {
                _cappedToldAt = Time.time;
                __instance.Message(MessageHud.MessageType.TopLeft,
                    $"Your skills grow to {cap:0} at level {ProgressionData.Get(__instance).Level}: they grow again when you level up");
            }
            // Returning false skips the game's RaiseSkill, so the skill gains nothing while at or
            // above the cap.
            return false;
        }

        [HarmonyPatch(typeof(Skills), "GetRandomSkillFactor")]
        [HarmonyPostfix]
        static void Skills_GetRandomSkillFactor(Skills __instance, Skills.SkillType skillType, ref float __result)
        {
            // Only the local player's combat skills are touched.
            if (!CombatSkill(skillType) || !LocalSkills(__instance)) return;
            // The roll is replaced only when the real skill fraction is above SkillCap; at or
            // below it, the game's own roll stands.
            float own = Mathf.Clamp01(__instance.GetSkillLevel(skillType) / 100f);
            float cap = SkillCap;
            if (own <= cap) return;
            // The roll is centred on a point between 0.4 and 1 set by the cap: a cap of 0.2 gives
            // a centre of 0.52 and a uniform roll between 0.37 and 0.67.
            float mid = Mathf.Lerp(0.4f, 1f, cap);
            __result = Mathf.Lerp(Mathf.Clamp01(mid - 0.15f), Mathf.Clamp01(mid + 0.15f), UnityEngine.Random.value);
        }

        [HarmonyPatch(typeof(Skills), "GetRandomSkillRange")]
        [HarmonyPostfix]
        static void Skills_GetRandomSkillRange(Skills __instance, Skills.SkillType skillType, ref float min, ref float max)
        {
            // Applies the same rule as the random factor patch, so the range the game reports
            // matches the rolls.
            if (!CombatSkill(skillType) || !LocalSkills(__instance)) return;
            float own = Mathf.Clamp01(__instance.GetSkillLevel(skillType) / 100f);
            float cap = SkillCap;
            if (own <= cap) return;
            float mid = Mathf.Lerp(0.4f, 1f, cap);
            // Both ends are kept within 0 to 1 after widening the centre by 0.15.
            min = Mathf.Clamp01(mid - 0.15f);
            max = Mathf.Clamp01(mid + 0.15f);
        }

        // Each eaten food counts for at most the band's best food.
        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        static void Player_GetTotalFoodValue(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            // Runs first among the postfixes on GetTotalFoodValue, so later ones see the capped
            // totals.
            if (!Active(__instance)) return;
            // Caps come from the band's best health, stamina and eitr foods.
            Vector3 cap = RefFood(Current.Tier);
            foreach (var food in __instance.GetFoods())
            {
                // Each eaten food's excess over the cap is taken off its stat: a food of 80 health
                // against a cap of 50 takes 30 from hp; a cap of float.MaxValue takes nothing.
                hp -= Mathf.Max(0f, food.m_health - cap.x);
                stamina -= Mathf.Max(0f, food.m_stamina - cap.y);
                eitr -= Mathf.Max(0f, food.m_eitr - cap.z);
            }
        }

        // ------------------------------------------------------------------
        // Rewards
        // ------------------------------------------------------------------

        public static long KillXp(Player me, KillInfo info)
        {
            // Unsynced players get the normal kill XP for their own level.
            int own = ProgressionData.Get(me).Level;
            if (!Active(me)) return XpSystem.KillXp(info, own);
            int synced = Current.Level;
            // XP is first worked out as if the player were the synced level.
            long full = XpSystem.KillXp(info, synced);
            if (full <= 0L) return 0L;
            // It is then scaled by the ratio of XP needed for the next level at the own level (59
            // at most) to that at the synced level; for instance with 4000 and 500 needed, a
            // synced kill worth 20 pays 160, times RewardScale.
            double gap = (double)XpSystem.XpToNext(Mathf.Min(own, 59)) / Math.Max(1L, XpSystem.XpToNext(synced));
            // A kill with positive synced XP always pays at least 1.
            return Math.Max(1L, (long)Math.Round(full * gap * RewardScale));
        }

        // The same kill for reward purposes: its level raised by the gap
        // between the player's own level and the synced level.
        public static KillInfo ForRewards(Player me, KillInfo info)
        {
            // Unsynced players and null info get the same object back.
            if (info == null || !Active(me)) return info;
            // A copy through its serialised form.
            var pkg = new ZPackage(); info.Write(pkg);
            // Round-tripping through a ZPackage gives a separate KillInfo, so the caller's info
            // keeps its own level.
            var copy = KillInfo.Read(new ZPackage(pkg.GetArray()));
            // The kill's level rises by the gap between own and synced level, kept within 1 to 63:
            // a level 9 creature killed by a level 40 player synced to 10 counts as level 39.
            copy.Level = Mathf.Clamp(info.Level + ProgressionData.Get(me).Level - Current.Level, 1, 63);
            return copy;
        }

        // A peer's level, lowered to its synced level while it is synced.
        public static int PartyLevel(long peer, int level)
            => SyncedPeers.TryGetValue(peer, out int s) && s < level ? s : level;

        /// <summary>
        /// Time of the next ClampSkills pass in ClientTick.
        /// </summary>
        static float _nextSkillClamp;

        /// <summary>
        /// Empty while not synced, so it can be appended to a level display without a check.
        /// </summary>
        public static string LevelSuffix(Player p) => !Active(p) ? "" : $" <color=#7fc8ff>(synced to {Current.Level})</color>";

        // ---- wire ----

        static void EnsureRpcs()
        {
            // Handlers are registered again whenever ZRoutedRpc.instance is a different object,
            // which happens with each new network session; both ticks call this first.
            if (ZRoutedRpc.instance != null && _registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(StateRpc, RPC_State);
                _registeredOn.Register<ZPackage>(ListRpc, RPC_List);
                _registeredOn.Register<int>(ReportRpc, RPC_Report);
            }
        }
        static ZRoutedRpc _registeredOn;

        /// <summary>
        /// On the server only messages sent from its own UID count; on a client only those from the
        /// server peer. Anything else is dropped by the RPC handlers.
        /// </summary>
        static bool FromServer(long sender)
        {
            if (ZNet.instance == null) return false;
            if (ZNet.instance.IsServer()) return sender == ZNet.GetUID();
            var s = ZNet.instance.GetServerPeer();
            return s != null && sender == s.m_uid;
        }

        /// <summary>
        /// Time the last state message arrived, shown as seenAge by BadgeState.
        /// </summary>
        static float _stateAt;

        static void RPC_State(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            // The message is a bool followed by a Target only when the bool is true.
            Current = pkg.ReadBool() ? Target.Read(pkg) : null;
            _stateAt = Time.time;
            // Stats and mastery trees are invalidated so the new caps apply at once rather than at
            // their next recalculation.
            Stats.StatCalculator.Invalidate();
            Classes.MasteryTrees.Invalidate();
            UpdateLocal(Player.m_localPlayer);
        }
        static void RPC_List(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            // The list always replaces the whole map, so peers missing from it are no longer
            // synced.
            SyncedPeers.Clear();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++) SyncedPeers[pkg.ReadLong()] = pkg.ReadInt();
        }

        /// <summary>
        /// Runs on clients and on a hosting server; without a session all sync state is cleared,
        /// while a session with no local player keeps it.
        /// </summary>
        public static void ClientTick()
        {
            EnsureRpcs();
            var me = Player.m_localPlayer;
            if (ZNet.instance == null || me == null)
            {
                if (ZNet.instance == null)
                {
                    Current = null; SyncedPeers.Clear(); _wasActive = false; _reportedLevel = -1;
                }
                return;
            }
            // Skill growth clamp every five seconds, and the own level
            // reported to the server when it changes (or every five seconds).
            if (Time.time >= _nextSkillClamp) { _nextSkillClamp = Time.time + 5f; ClampSkills(me); }
            int real = ProgressionData.Get(me).Level;
            // The own level is reported when it changes or every five seconds.
            if (real != _reportedLevel || Time.time >= _nextReport)
            {
                // _reportedLevel is set only once a report can be sent, so an unsent change is
                // retried on the next tick.
                if (ZRoutedRpc.instance != null)
                {
                    _reportedLevel = real; _nextReport = Time.time + 5f;
                    if (ZNet.instance.IsServer())
                    {
                        // A hosting server calls its handler directly with its own UID.
                        RPC_Report(ZNet.GetUID(), real);
                    }
                    else ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer()?.m_uid ?? 0L,
                        ReportRpc, real);
                }
            }
            // The badge is refreshed each tick, which also catches the own level rising to or
            // above the synced level.
            UpdateLocal(me);
        }

        // ------------------------------------------------------------------
        // The badge: one status effect while synced, gone when the sync is,
        // and a message when the sync starts or ends.
        // ------------------------------------------------------------------

        static void UpdateLocal(Player p)
        {
            // Keeps one badge status effect in step with Active and announces each start and end
            // of a sync once.
            if (p == null) return;
            bool active = Active(p);
            var se = p.GetSEMan();
            var current = se?.GetStatusEffect(BadgeEffect.GetStableHashCode());
            if (active)
            {
                string name = $"Synced to level {Current.Level}";
                // The badge name carries the synced level, so a level change replaces the old
                // badge with a new one.
                if (current == null || current.m_name != name)
                {
                    if (current != null) se.RemoveStatusEffect(current, true);
                    var effect = ScriptableObject.CreateInstance<StatusEffect>();
                    effect.name = BadgeEffect;
                    effect.m_name = name;
                    effect.m_tooltip = Tooltip(p);
                    // A TTL of 0 gives the status effect no timeout; it stays until removed here.
                    effect.m_ttl = 0f;
                    effect.m_icon = ObjectDB.instance?.GetItemPrefab("BeltStrength")
                        ?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
                    se?.AddStatusEffect(effect, true);
                }
            }
            else if (current != null) se.RemoveStatusEffect(current, true);

            // Everything below runs only when Active changes.
            if (active == _wasActive) return;
            _wasActive = active;
            Stats.StatCalculator.Invalidate();
            Classes.MasteryTrees.Invalidate();
            string text = active
                ? $"<color=#7fc8ff>Level sync: you fight as level {Current.Level} here ({Reason(p)}). XP, copper and loot stay at your level.</color>"
                : $"<color=#7fc8ff>Level sync ended: you are level {ProgressionData.Get(p).Level} again.</color>";
            Log.Add(active ? $"enter:{Current.Level}:{Current.Kind}" : "leave");
            if (Log.Count > 50) Log.RemoveAt(0);
            p.Message(MessageHud.MessageType.TopLeft, text);
            // A failing chat notice is ignored; the top-left message has already been shown.
            try { ValheimMMO.Social.ChatClient.Notice(text); } catch { }
        }

        /// <summary>
        /// Turns Current into a short reason text: dungeon and boss names stay hidden until the
        /// player has seen them, and kinds not listed fall back to the target's Name.
        /// </summary>
        public static string Reason(Player p)
        {
            var t = Current;
            if (t == null) return "";
            switch (t.Kind)
            {
                case "event": return "World event: " + t.Name;
                case "dungeon":
                {
                    var def = Dungeons.DungeonData.Get(t.Id);
                    return "Dungeon: " + (def != null && !Seen.Dungeon(p, def) ? "an undiscovered dungeon" : t.Name);
                }
                case "boss":
                    // Boss ids that start with "$" are localisation tokens; their names are
                    // localised once the boss has been seen.
                    if (!t.Id.StartsWith("$")) return "Boss fight: " + t.Name;
                    return "Boss fight: " + (!Seen.Boss(p, t.Id)
                        ? "an unknown boss" : (Localization.instance?.Localize(t.Name) ?? t.Name));
                case "mentor":
                    return "mentoring " + t.Id;
                case "carry":
                    return "helping lower-level players in the " + ZoneText(p, t.Id);
                case "zone":
                    return "zone sync in the " + ZoneText(p, t.Id);
                default:
                    return t.Name;
            }
        }

        // An undiscovered zone is not named; the sync still happens.
        static string ZoneText(Player p, string zone)
            => Seen.ZoneNamed(p, zone) ? zone : "unexplored lands";

        /// <summary>
        /// Reads Current.Level, so it is only built while a target is set.
        /// </summary>
        static string Tooltip(Player p) =>
            $"{Reason(p)}.\nYour level, gear, food and abilities count as level {Current.Level} here (never more than your own), so you fight like the players it is made for." +
            $"\nXP, copper and loot stay at your own level ({ProgressionData.Get(p).Level}).";

        // Diagnostics: the badge's fields and how long ago the state arrived.
        public static object BadgeState()
        {
            // Diagnostics only; reads the badge by the same hash UpdateLocal uses.
            var effect = Player.m_localPlayer?.GetSEMan()?.GetStatusEffect(BadgeEffect.GetStableHashCode());
            return new
            {
                present = effect != null,
                name = effect != null ? effect.m_name : null,
                tooltip = effect != null ? effect.m_tooltip : null,
                seenAge = Time.time - _stateAt
            };
        }

        // Diagnostics: the client's view of the sync.
        public static object ClientDescribe()
        {
            // Snapshot for diagnostics; active reports a received target, synced whether it
            // applies to the local player.
            var p = Player.m_localPlayer;
            return new
            {
                active = Current != null,
                synced = Active(p),
                target = Current,
                level = p != null ? ProgressionData.Get(p).Level : 0,
                combatLevel = CombatLevel(p),
                skillCap = SkillCap,
                masteryScale = MasteryScale(p),
                reason = Reason(p),
                suffix = LevelSuffix(p),
                badge = BadgeState(),
                log = Log.ToArray(),
                parties = SyncedPeers.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value)
            };
        }

        // Rolls an item as the band's representative: the main stat at 40%
        // of the budget, the picked secondaries sharing the other 60%.
        public static void ApplyRepresentative(ItemDrop.ItemData item, Loot.Rarity rarity, int tier,
                                               Loot.ItemRole role, Loot.StatFocus focus)
        {
            // All "ValheimMMO.Stat." keys and the proc, on-use, unique, element and average-gear
            // markers are removed first, so the item carries only the stats written here.
            foreach (string k in item.m_customData.Keys.Where(k => k.StartsWith("ValheimMMO.Stat.")).ToList())
                item.m_customData.Remove(k);
            item.m_customData.Remove("ValheimMMO.Proc");
            item.m_customData.Remove("ValheimMMO.OnUse");
            item.m_customData.Remove("ValheimMMO.Unique");
            item.m_customData.Remove("ValheimMMO.Elem");
            item.m_customData.Remove("ValheimMMO.AverageGear");
            item.m_customData["ValheimMMO.Rarity"] = ((int)rarity).ToString();
            item.m_customData["ValheimMMO.Tier"] = tier.ToString();
            Loot.SlotRebalance.Mark(item);
            // Rarity 0 rolls no stats and the item keeps only its rarity and tier; any other
            // rarity rolls rarity plus one lines, one main and the rest secondaries.
            int rolled = (int)rarity == 0 ? 0 : (int)rarity + 1;
            if (rolled == 0) return;
            // Weapons take their role from their skill, replacing the role passed in.
            if (item.IsWeapon()) role = Loot.ItemRoles.RoleOfSkill(item.m_shared.m_skillType);
            item.m_customData["ValheimMMO.Role"] = role.ToString();
            St main = Loot.ItemRoles.MainStat(role, focus);
            var secondaries = Loot.LootRoller.SecondaryPool(item)
                .Where(x => x != main).ToList();
            var picks = new List<St>();
            // Focus stats come first (Armor for Defense, Mastery and Haste for Healing); Healing
            // items also never take Hit or DamagePct from the pool.
            if (focus == Loot.StatFocus.Defense) picks.Add(St.Armor);
            if (focus == Loot.StatFocus.Healing) { picks.Add(St.Mastery); picks.Add(St.Haste); }
            foreach (St s in secondaries)
                if (!picks.Contains(s) && (focus != Loot.StatFocus.Healing || (s != St.Hit && s != St.DamagePct)))
                    picks.Add(s);
            int secondaryRolls = rolled - 1;
            // Only rolled minus one secondaries are kept, in the order they were added.
            picks = picks.Take(secondaryRolls).ToList();
            // The budget uses the tier's item level plus two per rarity step.
            float budget = Loot.LootRoller.Budget(Zs.ItemLevelForTier(tier) + 2 * (int)rarity, item);
            var lines = new Dictionary<St, float> { [main] = budget * 0.4f / Loot.LootRoller.StatCost(main) };
            // The main stat gets 40% of the budget and the kept secondaries share 60% equally,
            // each divided by its stat cost: rarity 3 rolls 4 lines, so three secondaries get 20%
            // of the budget each.
            foreach (St s in picks) lines[s] = budget * 0.6f / Mathf.Max(1, picks.Count) / Loot.LootRoller.StatCost(s);
            foreach (var kv in lines)
                item.m_customData["ValheimMMO.Stat." + kv.Key] =
                    kv.Value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // Rolls an item as the band's average: the main stat at 40% of the
        // budget, focus picks at their share of 60%, and the rolls left over
        // spread across the other secondaries.
        public static void ApplyAverage(ItemDrop.ItemData item, Loot.Rarity rarity, int tier,
                                        Loot.ItemRole role, Loot.StatFocus focus)
        {
            // Clears the same stat keys and markers as ApplyRepresentative before writing, then
            // marks the item as average gear.
            foreach (string k in item.m_customData.Keys.Where(k => k.StartsWith("ValheimMMO.Stat.")).ToList())
                item.m_customData.Remove(k);
            item.m_customData.Remove("ValheimMMO.Proc");
            item.m_customData.Remove("ValheimMMO.OnUse");
            item.m_customData.Remove("ValheimMMO.Unique");
            item.m_customData.Remove("ValheimMMO.Elem");
            item.m_customData.Remove("ValheimMMO.AverageGear");
            item.m_customData["ValheimMMO.Rarity"] = ((int)rarity).ToString();
            item.m_customData["ValheimMMO.Tier"] = tier.ToString();
            Loot.SlotRebalance.Mark(item);
            item.m_customData["ValheimMMO.AverageGear"] = "1";
            int rolled = (int)rarity == 0 ? 0 : (int)rarity + 1;
            if (rolled == 0) return;
            if (item.IsWeapon()) role = Loot.ItemRoles.RoleOfSkill(item.m_shared.m_skillType);
            item.m_customData["ValheimMMO.Role"] = role.ToString();
            St main = Loot.ItemRoles.MainStat(role, focus);
            // canonical is the secondary pool minus the main stat and, further down, minus the
            // focus picks and, for Healing, Hit and DamagePct.
            var canonical = Loot.LootRoller.SecondaryPool(item).Where(x => x != main).ToList();
            var picks = new List<St>();
            if (focus == Loot.StatFocus.Defense) picks.Add(St.Armor);
            if (focus == Loot.StatFocus.Healing) { canonical.RemoveAll(x => x == St.Hit || x == St.DamagePct); picks.Add(St.Mastery); picks.Add(St.Haste); }
            canonical.RemoveAll(picks.Contains);
            int secondaryRolls = rolled - 1;
            picks = picks.Take(secondaryRolls).ToList();
            float budget = Loot.LootRoller.Budget(Zs.ItemLevelForTier(tier) + 2 * (int)rarity, item);
            var lines = new Dictionary<St, float> { [main] = budget * 0.4f / Loot.LootRoller.StatCost(main) };
            // Each focus pick gets 60% of the budget divided by the number of secondary rolls, not
            // by the number of picks.
            foreach (St s in picks) lines[s] = budget * 0.6f / secondaryRolls / Loot.LootRoller.StatCost(s);
            // Rolls left after the focus picks are spread over every canonical stat: with rarity
            // 3, three rolls and no picks, six canonical stats each get 0.6 / 3 × 3 / 6 = 10% of
            // the budget; with two canonical stats the share is capped at a full roll each, 20%.
            int surplus = Mathf.Max(0, secondaryRolls - picks.Count);
            if (surplus > 0 && canonical.Count > 0)
                foreach (St s in canonical) lines[s] = budget * 0.6f / secondaryRolls * Mathf.Min(1f, (float)surplus / canonical.Count) / Loot.LootRoller.StatCost(s);
            foreach (var kv in lines)
                item.m_customData["ValheimMMO.Stat." + kv.Key] =
                    kv.Value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // ==================================================================
        // Server: who is fighting what.
        // ==================================================================

        internal class PState
        {
            /// <summary>
            /// Level is what Evaluate compares against (the character level from CharacterServer,
            /// else Reported); Current and HeldUntil are the active target and its hold; Sent is
            /// the last signature sent to the peer.
            /// </summary>
            public long Peer; public string Name; public int Level, Reported;
            public Vector3 Pos; public bool Online, Fake;
            public Target Current;
            public float HeldUntil, NextResend;
            public string Sent = "";
            public float LastSyncedAt = -1000f;
            public Target LastEvalResult;
            public float LastEval = -10f;
            /// <summary>
            /// Engaged maps creature ZDOIDs to the player's latest hit on or by them; OverCap and
            /// OverCapSince count clamped hits in a one-minute window; Forced is a target injected
            /// for tests until ForcedUntil.
            /// </summary>
            public readonly Dictionary<ZDOID, Engage> Engaged = new Dictionary<ZDOID, Engage>();
            public int OverCap; public float OverCapSince, LastFlag = -10000f;
            public Target Forced; public float ForcedUntil;
            public bool MentorOn, MentorOffPending;
            public float MentorSince, LastHitAt;
            public string MentorFor, MentorWith;
        }
        /// <summary>
        /// Snapshot of a mentoring player returned by MentorsOf.
        /// </summary>
        internal class MentorFacts
        {
            public string Name, For; public long Peer; public int Level, SyncedLevel;
            public Vector3 Pos; public float Since, LastHitAt; public bool Fake;
        }
        /// <summary>
        /// One creature fight: the creature's effective level and the time of the last hit either
        /// way, plus whether it is a boss and its name for the boss rule.
        /// </summary>
        internal class Engage
        {
            public int Level; public float At;
            public bool Boss; public string BossName;
        }

        /// <summary>
        /// Server state per peer UID; FakePlayer and Bench add fake records under negative keys,
        /// which RefreshPlayers keeps.
        /// </summary>
        static readonly Dictionary<long, PState> States = new Dictionary<long, PState>();
        /// <summary>
        /// For each creature, the peers that hit it or were hit by it and when; the carry rule
        /// reads it, and Prune drops a creature once all its times are more than 60 seconds old.
        /// </summary>
        static readonly Dictionary<ZDOID, Dictionary<long, float>> Involved = new Dictionary<ZDOID, Dictionary<long, float>>();
        /// <summary>
        /// Zone bosses awakened on the server; Prune removes destroyed ones, which compare equal to
        /// null.
        /// </summary>
        static readonly HashSet<Character> BossChars = new HashSet<Character>();
        /// <summary>
        /// A snapshot of States taken before stepping, reused every tick so no list is allocated.
        /// </summary>
        static readonly List<PState> _stepBuffer = new List<PState>();
        static readonly List<long> _goneBuffer = new List<long>();
        /// <summary>
        /// Signature of the last broadcast list; empty when the last broadcast had no synced
        /// players or none has been sent.
        /// </summary>
        static string _listSig = "";
        public static readonly List<string> ServerLog = new List<string>();

        /// <summary>
        /// Grace can be 0; the combat window is at least one second.
        /// </summary>
        static float Grace => Mathf.Max(0f, GraceCfg?.Value ?? 10f);
        static float CombatWindow => Mathf.Max(1f, CombatCfg?.Value ?? 8f);
        static bool ServerSide => ZNet.instance != null && ZNet.instance.IsServer() && Enabled;

        /// <summary>
        /// Tick cost and counters for diagnostics.
        /// </summary>
        public static double LastTickMs, MaxTickMs, AvgTickMs;
        public static int LastPlayers, ClampedHits, FlagsNoted;

        /// <summary>
        /// Timestamped server log, keeping the latest 200 lines.
        /// </summary>
        static void Note(string text)
        {
            ServerLog.Add($"{Time.time:0.0} {text}");
            if (ServerLog.Count > 200) ServerLog.RemoveAt(0);
        }

        // Runs at most once a second on the server; the tick costs are kept
        // for diagnostics.
        public static void ServerTick()
        {
            EnsureRpcs();
            // Server tables are cleared only when the network session is gone; a client returns
            // without touching them.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            { if (ZNet.instance == null) { States.Clear(); Involved.Clear(); BossChars.Clear(); } return; }
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            // An idle dedicated server with nobody online skips the work.
            if (States.Count == 0 && ZNet.instance.GetPeers().Count == 0 && _listSig.Length == 0
                && Time.time < _nextList && ZNet.instance.IsDedicated()) return;
            var sw = Stopwatch.StartNew();
            float now = Time.time;
            RefreshPlayers();
            int active = 0;
            _stepBuffer.Clear();
            // Step runs only for online states, each once per tick.
            foreach (var s in States.Values) _stepBuffer.Add(s);
            foreach (var ps in _stepBuffer)
            {
                if (!ps.Online) continue;
                active++;
                Step(ps, now);
            }
            // Pruning and the list broadcast run after every player has been stepped.
            Prune(now);
            SendList(now);
            sw.Stop();
            LastPlayers = active;
            LastTickMs = sw.Elapsed.TotalMilliseconds;
            // The maximum decays by 0.1% each tick so an old spike fades; the average is an
            // exponential mean giving the newest tick 5%.
            MaxTickMs = Math.Max(MaxTickMs * 0.999, LastTickMs);
            AvgTickMs = AvgTickMs <= 0 ? LastTickMs : AvgTickMs * 0.95 + LastTickMs * 0.05;
        }

        /// <summary>
        /// _next is the next server tick time; Force and MentorRequest set it to 0 so the next call
        /// runs at once. _nextList is when the list is due again.
        /// </summary>
        static float _next, _nextList;

        /// <summary>
        /// Every non-fake state is first marked offline, so only peers still connected are marked
        /// online again below.
        /// </summary>
        static void RefreshPlayers()
        {
            foreach (var s in States.Values) if (!s.Fake) s.Online = false;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                // Peers not ready or without a character are skipped and end up removed.
                if (!peer.IsReady() || peer.m_characterID.IsNone()) continue;
                var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                var ps = StateOf(peer.m_uid);
                // The peer's character name, or its player name.
                ps.Name = ValheimMMO.Server.CharacterServer.CharacterOf(peer.m_uid) ?? peer.m_playerName;
                // The position comes from the character's ZDO when the server has it, else the
                // peer's reference position.
                ps.Pos = zdo != null ? zdo.GetPosition() : peer.GetRefPos();
                ps.Online = true;
            }
            // A hosting (non-dedicated) server's own player is not a peer.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
            {
                var ps = StateOf(ZNet.GetUID());
                ps.Name = Player.m_localPlayer.GetPlayerName();
                ps.Pos = Player.m_localPlayer.transform.position;
                ps.Online = true;
                // The host's reported level only rises here; ClientTick's direct report can set it
                // exactly.
                ps.Reported = Mathf.Max(ps.Reported, ProgressionData.Get(Player.m_localPlayer).Level);
            }
            foreach (var ps in States.Values)
                if (ps.Online && !ps.Fake)
                {
                    // The character level from CharacterServer wins; the client's reported level
                    // is used only when that gives none.
                    int mine = ValheimMMO.Server.CharacterServer.ByName(ps.Name)?.Level ?? 0;
                    ps.Level = mine > 0 ? mine : ps.Reported;
                }
            _goneBuffer.Clear();
            foreach (var kv in States)
                if (!kv.Value.Online && !kv.Value.Fake) _goneBuffer.Add(kv.Key);
            // States of real players who left are dropped with their engagements and mentor
            // settings; fake states stay until removed.
            foreach (long p in _goneBuffer) States.Remove(p);
        }

        static PState StateOf(long peer)
        {
            // Creates a state on first use; one created for a peer that is not online is removed
            // by the next RefreshPlayers.
            if (!States.TryGetValue(peer, out var s)) States[peer] = s = new PState { Peer = peer };
            return s;
        }

        /// <summary>
        /// The first online state whose name matches without regard to case; null for a null name.
        /// </summary>
        static PState ByName(string name)
            => name == null ? null : States.Values.FirstOrDefault(s => s.Online && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        static void Step(PState ps, float now)
        {
            // MentorStep runs before Evaluate so a switch-off that became due this tick already
            // stops the mentor target.
            MentorStep(ps, now);
            var t = Evaluate(ps, now);
            ps.LastEval = now; ps.LastEvalResult = t;
            if (t != null)
            {
                // A fresh reason replaces the target and restarts the grace hold.
                ps.Current = t;
                ps.HeldUntil = now + Grace;
                ps.LastSyncedAt = now;
            }
            else if (ps.Current != null)
            {
                // A player whose own level is no longer above the held target drops it at once.
                if (ps.Level <= ps.Current.Level) { ps.Current = null; }
                else
                {
                    // Combat within the window with any creature at or below the synced level
                    // keeps extending the hold: with grace 10 and a last hit at 104, the hold is
                    // renewed until the window ends at 112 and the sync ends after 122.
                    if (InCombatWith(ps, ps.Current.Level, now))
                        ps.HeldUntil = Mathf.Max(ps.HeldUntil, now + Grace);
                    if (now > ps.HeldUntil) ps.Current = null;
                    else ps.LastSyncedAt = now;
                }
            }
            // Send runs every step; it decides itself whether anything needs sending.
            Send(ps, now);
        }

        static bool InCombatWith(PState ps, int level, float now)
        {
            // Only engagements within the combat window and at or below the given level count.
            foreach (var e in ps.Engaged.Values)
                if (now - e.At <= CombatWindow && e.Level <= level) return true;
            return false;
        }

        // The winner is the highest level among the sources found, as long
        // as it is below the player's own level.
        internal static Target Evaluate(PState ps, float now)
        {
            // Players at level 1 or below are never synced.
            if (!Enabled || ps.Level <= 1) return null;
            Target best = null;
            void Offer(Target w)
            {
                // Offer keeps a candidate only if it is strictly below the player's level, and
                // among those the highest.
                if (w != null && ps.Level > w.Level) { if (best == null || w.Level > best.Level) best = w; }
            }
            // A forced target counts only until ForcedUntil.
            if (ps.Forced != null && now < ps.ForcedUntil) Offer(ps.Forced);
            if (ps.MentorOn) Offer(MentorTarget(ps, now));

            // 1. A running world event in the player's area.
            if (EventsCfg == null || EventsCfg.Value)
                foreach (var run in WorldEvents.WorldEventServer.Runs)
                    if (run.Running && run.Zone != null && Utils.DistanceXZ(ps.Pos, run.Spot) <= run.Def.radius)
                        Offer(ForZone(run.Zone, "event", run.Def.id, run.Def.name));

            // 2. Inside a dungeon run the player is part of: the dungeon's
            // band, or the heroic level when that is higher.
            if (DungeonsCfg == null || DungeonsCfg.Value)
                foreach (var host in Dungeons.DungeonServer.Hosts)
                {
                    var run = host.Run;
                    // The player must be on the run's roster and inside the dungeon's bounds.
                    if (run == null || run.Find(ps.Name) == null || !host.Inside(ps.Pos)) continue;
                    var def = host.Def;
                    // A heroic run uses its heroic level when it is higher than the band level:
                    // maxLevel 24 with BandAbove 1 and heroic 30 gives 30, always capped at 60.
                    int level = run.Heroic > 0
                        ? Mathf.Max(run.Heroic, def.maxLevel + BandAbove) : def.maxLevel + BandAbove;
                    Offer(new Target
                    {
                        Level = Mathf.Min(60, level),
                        Tier = def.Zone?.Tier ?? Zs.TierForLevel(def.level),
                        Kind = "dungeon", Id = def.id, Name = def.name
                    });
                }

            // 3. A world boss or zone boss within reach.
            if (BossesCfg == null || BossesCfg.Value)
            {
                float radius = BossRadiusCfg?.Value ?? 40f;
                foreach (var b in WorldEvents.WorldEventServer.Bosses.Values)
                {
                    if (b.Zdo.IsNone() || b.Zone == null) continue;
                    var zdo = ZDOMan.instance.GetZDO(b.Zdo);
                    // A world boss counts within the larger of BossRadius and the boss's own
                    // radius, on the ground plane.
                    if (zdo == null || Utils.DistanceXZ(ps.Pos, zdo.GetPosition()) > Mathf.Max(radius, b.Def.radius)) continue;
                    Offer(ForZone(b.Zone, "boss", b.Def.id, b.Def.name));
                }
                foreach (var c in BossChars)
                {
                    if (c == null || c.IsDead()) continue;
                    var zone = Zs.ForBoss(c.m_name);
                    // Zone bosses tracked by Character_Awake count within BossRadius only.
                    if (zone != null && Utils.DistanceXZ(ps.Pos, c.transform.position) <= radius)
                        Offer(ForZone(zone, "boss", c.m_name, c.m_name));
                }
            }

            // Boss, zone and carry rules read the player's engagements within
            // the combat window.
            string zoneList = ZonesCfg?.Value ?? "";
            bool carry = CarryCfg == null || CarryCfg.Value;
            foreach (var kv in ps.Engaged)
            {
                var e = kv.Value;
                // Engagements older than the combat window are ignored here, even though Prune
                // keeps them for 60 seconds.
                if (now - e.At > CombatWindow) continue;
                if (e.Boss && (BossesCfg == null || BossesCfg.Value))
                {
                    var z = Zs.ForBoss(e.BossName);
                    // A boss with a zone mapping offers its boss band and skips the zone and carry
                    // rules for that creature.
                    if (z != null) { Offer(ForZone(z, "boss", e.BossName, e.BossName)); continue; }
                }
                var zone = Zs.ForLevel(e.Level);
                var zt = ForZone(zone, "zone", zone.Name, zone.Name);
                // A creature whose zone band is not below the player's level offers nothing.
                if (ps.Level <= zt.Level) continue;
                // 4. A zone on the list: any over-level player in combat with a
                // creature whose level falls in it.
                if (zoneList.Length > 0 && ListHas(zoneList, zone.Name)) Offer(zt);
                // 5. Carry: a lower-level player is involved (a party member
                // nearby, or one who fought this creature) and the creature is
                // more than CarryGap levels below the player.
                if (carry && ps.Level - e.Level > CarryGap && LowerInvolved(ps, kv.Key, e, now))
                    Offer(ForZone(zone, "carry", zone.Name, zone.Name));
            }
            return best;
        }

        static bool ListHas(string list, string name)
        {
            // The split list is cached and rebuilt only when the config string changes.
            if (!ReferenceEquals(list, _listRaw) && list != _listRaw)
            {
                _listRaw = list;
                _listParts = list.Split(',');
                for (int i = 0; i < _listParts.Length; i++) _listParts[i] = _listParts[i].Trim();
            }
            foreach (string x in _listParts) if (string.Equals(x, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        static string[] _listParts = Array.Empty<string>(); static string _listRaw;

        // A lower-level player is involved: a party member within CarryRange,
        // or a player who hit the same creature within the last minute, at
        // most CarryGap levels above the creature.
        static bool LowerInvolved(PState ps, ZDOID creature, Engage e, float now)
        {
            // A lower player qualifies at most CarryGap levels above the creature: creature 12
            // with gap 5 allows up to 17.
            int below = e.Level + CarryGap;
            float range = CarryRangeCfg?.Value ?? 60f;
            foreach (string name in ValheimMMO.Territory.PartyRegistry.RosterOf(ps.Name))
            {
                if (string.Equals(name, ps.Name, StringComparison.OrdinalIgnoreCase) ||
                    !ValheimMMO.Territory.PartyRegistry.SameParty(ps.Name, name)) continue;
                var m = ByName(name);
                // Party members must be online, at a known level and within CarryRange in full 3D
                // distance.
                if (m != null && m.Level > 0 && m.Level <= below
                    && Vector3.Distance(m.Pos, ps.Pos) <= range) return true;
            }
            if (Involved.TryGetValue(creature, out var who))
                foreach (var kv in who)
                {
                    // Anyone else who hit or was hit by the same creature in the last 60 seconds
                    // also qualifies, if online and low enough.
                    if (kv.Key == ps.Peer || now - kv.Value > 60f) continue;
                    if (States.TryGetValue(kv.Key, out var m) && m.Online && m.Level > 0 && m.Level <= below)
                        return true;
                }
            return false;
        }

        static void Prune(float now)
        {
            // Engagements older than 60 seconds are removed, so the carry and combat checks never
            // see them.
            foreach (var ps in States.Values)
                if (ps.Engaged.Count > 0)
                    foreach (var id in ps.Engaged.Where(kv => now - kv.Value.At > 60f)
                                                 .Select(kv => kv.Key).ToList()) ps.Engaged.Remove(id);
            // A creature leaves Involved only when every peer's time on it is older than 60
            // seconds.
            if (Involved.Count > 0)
                foreach (var id in Involved.Where(kv => kv.Value.Values.All(t => now - t > 60f))
                                           .Select(kv => kv.Key).ToList()) Involved.Remove(id);
            BossChars.RemoveWhere(c => c == null);
        }

        static void Send(PState ps, float now)
        {
            // Fake players never get messages.
            if (ps.Fake) return;
            string sig = ps.Current?.Signature ?? "";
            // An unchanged target is resent every 10 seconds; a change goes out at once and is
            // logged.
            if (sig == ps.Sent && now < ps.NextResend) return;
            if (sig != ps.Sent)
                Note($"{ps.Name} (level {ps.Level}): " + (ps.Current == null ? "sync ended" :
                    $"synced to {ps.Current.Level} ({ps.Current.Kind} {ps.Current.Id})"));
            ps.Sent = sig; ps.NextResend = now + 10f;
            var data = new ZPackage();
            data.Write(ps.Current != null);
            ps.Current?.Write(data);
            // The host's own state is applied directly; the handler gets a new package over the
            // written bytes so it reads from the start.
            if (ps.Peer == ZNet.GetUID()) RPC_State(ZNet.GetUID(), new ZPackage(data.GetArray()));
            else ZRoutedRpc.instance?.InvokeRoutedRPC(ps.Peer, StateRpc, data);
        }

        static void SendList(float now)
        {
            // With an empty last list and no list due, nothing is built unless some online real
            // player is now synced.
            if (_listSig.Length == 0 && now < _nextList)
            {
                bool pending = false;
                foreach (var s in States.Values)
                    if (s.Online && !s.Fake && s.Current != null) { pending = true; break; }
                if (!pending) return;
            }
            // Entries are ordered by peer so the signature only changes when a peer or level does.
            var entries = States.Values.Where(s => s.Online && !s.Fake && s.Current != null).OrderBy(s => s.Peer).ToList();
            string sig = string.Join(",", entries.Select(s => s.Peer + ":" + s.Current.Level).ToArray());
            // An unchanged list is rebroadcast every 30 seconds; after the last sync ends one
            // empty list is sent, which empties _listSig.
            if (sig == _listSig && now < _nextList) return;
            _listSig = sig; _nextList = now + 30f;
            var pkg = new ZPackage();
            pkg.Write(entries.Count);
            foreach (var s in entries) { pkg.Write(s.Peer); pkg.Write(s.Current.Level); }
            // Target 0 broadcasts the list to every peer.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, ListRpc, pkg);
        }

        static void RPC_Report(long sender, int level)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Reported levels are kept within 1 to 60, and a state is created for the sender if
            // needed.
            StateOf(sender).Reported = Mathf.Clamp(level, 1, 60);
        }

        static long OwnerPeer(Character c)
        {
            var z = c != null ? c.GetComponent<ZNetView>() : null;
            // The owner of the character's ZDO, which for a player is the peer controlling it; 0
            // when the view is not valid.
            return z != null && z.IsValid() ? z.GetZDO().GetOwner() : 0L;
        }

        // A player's hit on a creature, or a creature's hit on a player:
        // the engagement the zone and carry rules read.
        static void OnEngage(long peer, Character creature)
        {
            // Tamed creatures and unknown peers are not recorded.
            if (peer == 0L || creature == null || creature.IsTamed()) return;
            var z = creature.GetComponent<ZNetView>();
            if (z == null || !z.IsValid()) return;
            var id = z.GetZDO().m_uid;
            float now = Time.time;
            var ps = StateOf(peer);
            if (!ps.Engaged.TryGetValue(id, out var e)) ps.Engaged[id] = e = new Engage();
            // The creature's level, boss flag and name are refreshed on each hit.
            e.Level = World.MobLevels.EffectiveLevel(creature);
            e.At = now; e.Boss = creature.IsBoss(); e.BossName = creature.m_name;
            if (!Involved.TryGetValue(id, out var who)) Involved[id] = who = new Dictionary<long, float>();
            // The same hit marks the peer in the creature's Involved entry for the carry rule.
            who[peer] = now;
        }

        // A player's hit on a creature the server owns.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix, HarmonyPriority(Priority.High)]
        static void Server_RPC_Damage(Character __instance, HitData hit)
        {
            // Runs on the server for hits on creatures it owns, before the hit is applied; high
            // priority puts it ahead of other prefixes.
            if (hit == null || __instance == null || __instance.IsPlayer() || !ServerSide) return;
            var z = __instance.GetComponent<ZNetView>();
            if (z == null || !z.IsValid() || !z.IsOwner()) return;
            // Only hits from players count, and the peer is the owner of the hitting player's
            // character.
            if (!(hit.GetAttacker() is Player atk)) return;
            long peer = OwnerPeer(atk);
            if (peer == 0L) return;
            OnEngage(peer, __instance);
            StateOf(peer).LastHitAt = Time.time;
            // The hit may be scaled down here, and the scaled hit is what the creature then takes.
            CheckHit(StateOf(peer), hit, Time.time);
        }

        // A server-owned creature's hit on a player.
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        static void Server_Damage(Character __instance, HitData hit)
        {
            // Records hits by creatures the server owns on players; hits between players are
            // ignored.
            if (hit == null || __instance == null || !__instance.IsPlayer() || !ServerSide) return;
            var attacker = hit.GetAttacker();
            if (attacker == null || attacker.IsPlayer()) return;
            var z = attacker.GetComponent<ZNetView>();
            if (z == null || !z.IsValid() || !z.IsOwner()) return;
            OnEngage(OwnerPeer(__instance), attacker);
        }

        // Zone bosses the server knows are tracked for the boss radius rule.
        [HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyPostfix]
        static void Character_Awake(Character __instance)
        {
            // Only bosses with a zone mapping are tracked, and only on the server.
            if (__instance != null && __instance.m_boss && ZNet.instance != null && ZNet.instance.IsServer()
                && Zs.ForBoss(__instance.m_name) != null)
                BossChars.Add(__instance);
        }

        // The cap on one synced hit: the band's strongest weapon at top
        // quality times MaxHitFactor; no cap without a band.
        public static float MaxHit(Target t) => t == null ? float.MaxValue
            : RefWeaponTop(t.Tier) * Mathf.Max(1f, MaxHitFactorCfg?.Value ?? 6f);

        // Clamps a synced player's hit to MaxHit and returns the factor used.
        // Three clamped hits within a minute are noted in the anti-cheat
        // timeline, at most once every ten minutes.
        internal static float CheckHit(PState ps, HitData hit, float now)
        {
            // With DamageCheck off every hit passes unchanged.
            if (DamageCheckCfg != null && !DamageCheckCfg.Value) return 1f;
            Target band = ps.Current;
            // Without a held target the player is evaluated on the spot, so a hit between ticks is
            // judged against a current band; a found band is adopted, held and sent as in Step.
            if (band == null && ps.Level > 1)
            {
                ps.LastEval = now; ps.LastEvalResult = Evaluate(ps, now); band = ps.LastEvalResult;
                if (band != null) { ps.Current = band; ps.HeldUntil = now + Grace; ps.LastSyncedAt = now; Send(ps, now); }
            }
            if (band == null) return 1f;
            float total = hit.GetTotalDamage();
            float max = MaxHit(band);
            // Hits at or under the cap pass; above it the whole hit is scaled: a reference of 78
            // times 6 caps at 468, so a 936 hit gets factor 0.5.
            if (total <= max || total <= 0f) return 1f;
            float factor = max / total;
            hit.m_damage.Modify(factor);
            ClampedHits++;
            // The count restarts when more than 60 seconds have passed since the window began.
            if (now - ps.OverCapSince > 60f) { ps.OverCapSince = now; ps.OverCap = 0; }
            ps.OverCap++;
            Note($"{ps.Name}: hit of {total:0} over the cap {max:0} (synced to {band.Level}) clamped");
            // The third clamped hit in a window is noted, then at most once every 600 seconds.
            if (ps.OverCap >= 3 && now - ps.LastFlag > 600f)
            {
                ps.LastFlag = now; FlagsNoted++;
                string account = !ps.Fake ? ValheimMMO.Server.CharacterServer.AccountOf(ps.Peer) ?? "" : "test";
                try { ValheimMMO.Server.AntiCheatTimeline.Note("levelsync", account, ps.Name,
                    $"{ps.OverCap} hits over the level-sync cap within a minute (last {total:0} vs {max:0}, synced to level {band.Level})", null, null); }
                catch (Exception ex) { Plugin.Log.LogWarning("Level sync: timeline note failed: " + ex.Message); }
            }
            return factor;
        }

        // The level rewards are worked out for: the player's own level while
        // synced or within five minutes of it, else the content's level.
        public static int RewardLevel(string name, int contentLevel)
        {
            // Unknown or offline names, a disabled sync and players not above the content keep the
            // content level.
            var ps = ByName(name);
            if (ps == null || !Enabled || ps.Level <= contentLevel) return contentLevel;
            // The own level applies while synced and for 300 seconds after the last synced moment.
            if (ps.Current == null && Time.time - ps.LastSyncedAt >= 300f) return contentLevel;
            return ps.Level;
        }

        // Copper scaled by the ratio of quest rewards at the reward level and
        // at the content's level.
        public static long RewardCopper(string name, long copper, int contentLevel)
        {
            int comm = RewardLevel(name, contentLevel);
            // Unchanged reward levels and non-positive copper pass through.
            if (comm == contentLevel || copper <= 0L) return copper;
            // Copper is scaled by the ratio of quest rewards: if QuestReward were 400 at the own
            // level and 100 at the content level, 50 copper would pay 200 before RewardScale, and
            // never less than 1.
            double gap = (double)Currency.Economy.QuestReward(comm)
                / Math.Max(1L, Currency.Economy.QuestReward(contentLevel));
            return Math.Max(1L, (long)Math.Round(copper * gap * RewardScale));
        }

        // ---- evaluation-only test facility ----
        internal static object ServerDescribe() => new
        {
            enabled = Enabled, zones = ZonesCfg?.Value, grace = Grace, combatWindow = CombatWindow,
            bandAbove = BandAbove, carryGap = CarryGap,
            lastTickMs = Math.Round(LastTickMs, 3), avgTickMs = Math.Round(AvgTickMs, 3),
            maxTickMs = Math.Round(MaxTickMs, 3), players = LastPlayers,
            clampedHits = ClampedHits, flagsNoted = FlagsNoted, bosses = BossChars.Count(c => c != null),
            players2 = States.Values.Select(s => new {
                peer = s.Peer, name = s.Name, level = s.Level, reported = s.Reported, online = s.Online, fake = s.Fake,
                current = s.Current, heldFor = s.Current != null ? Math.Round((double)(s.HeldUntil - Time.time), 1) : 0d,
                engaged = s.Engaged.Count, engagedLevels = s.Engaged.Values.Where(e => Time.time - e.At <= CombatWindow)
                    .Select(e => e.Level).ToArray(), overCap = s.OverCap }).ToArray(),
            log = ServerLog.Skip(Math.Max(0, ServerLog.Count - 30)).ToArray()
        };

        /// <summary>
        /// Throws for a name not online; a level of 0 or below clears the forced target.
        /// </summary>
        internal static object Force(string name, int level, int tier, string kind, float seconds, string id = null, string title = null)
        {
            var ps = ByName(name) ?? throw new ArgumentException("not online: " + name);
            if (level <= 0) { ps.Forced = null; ps.ForcedUntil = 0f; }
            else
            {
                ps.Forced = new Target { Level = level, Tier = tier, Kind = kind ?? "test", Id = id ?? "test", Name = title ?? "Test" };
                ps.ForcedUntil = Time.time + seconds;
            }
            // The next ServerTick runs at once instead of waiting out its second.
            _next = 0f;
            return new { name = ps.Name, forced = ps.Forced, until = Math.Round((double)(ps.ForcedUntil - Time.time), 1) };
        }

        /// <summary>
        /// Runs Evaluate without storing the result in Current or the hold; the mentor fields can
        /// still be updated by MentorTarget.
        /// </summary>
        internal static object Eval(string name)
        {
            var ps = ByName(name) ?? throw new ArgumentException("not online: " + name);
            var t = Evaluate(ps, Time.time);
            return new { name = ps.Name, level = ps.Level, evaluated = t, current = ps.Current };
        }

        internal static object ClearEngaged(string name)
        {
            var ps = ByName(name) ?? throw new ArgumentException("not online: " + name);
            int n = ps.Engaged.Count;
            // The player is also taken out of each engaged creature's Involved entry.
            foreach (var id in ps.Engaged.Keys) if (Involved.TryGetValue(id, out var w)) w.Remove(ps.Peer);
            ps.Engaged.Clear();
            return new { removed = n };
        }

        internal static object FakeEngage(string name, int level, string id, bool boss, string bossName)
        {
            var ps = ByName(name) ?? throw new ArgumentException("not online: " + name);
            // Fake creatures use ZDOIDs with user id 777 and the hashed id, so repeating an id
            // updates the same engagement.
            var zid = new ZDOID(777L, (uint)Mathf.Abs((id ?? "c").GetStableHashCode()));
            ps.Engaged[zid] = new Engage { Level = level, At = Time.time, Boss = boss, BossName = bossName };
            if (!Involved.TryGetValue(zid, out var w)) Involved[zid] = w = new Dictionary<long, float>();
            w[ps.Peer] = Time.time;
            return new { creature = zid.ToString(), level };
        }

        internal static object FakePlayer(string name, int level, Vector3 pos, string creatureId, bool remove)
        {
            // The fake peer key is negative and fixed per name, so calling again with the same
            // name updates the same state.
            long peer = -Mathf.Abs(name.GetStableHashCode()) - 1L;
            // Removing a fake player leaves its Involved entries until Prune ages them out.
            if (remove) { States.Remove(peer); return new { removed = name }; }
            var ps = StateOf(peer); ps.Fake = true; ps.Online = true;
            ps.Name = name; ps.Level = level; ps.Pos = pos;
            if (!string.IsNullOrEmpty(creatureId))
            {
                var zid = new ZDOID(777L, (uint)Mathf.Abs(creatureId.GetStableHashCode()));
                if (!Involved.TryGetValue(zid, out var w)) Involved[zid] = w = new Dictionary<long, float>();
                w[peer] = Time.time;
            }
            return new { peer, name, level };
        }

        internal static object HitCheck(string name, float damage)
        {
            var ps = ByName(name) ?? throw new ArgumentException("not online: " + name);
            // A synthetic slash hit goes through CheckHit, so it can adopt a band and raise the
            // over-cap counters like a real hit.
            var hit = new HitData();
            hit.m_damage.m_slash = damage;
            float factor = CheckHit(ps, hit, Time.time);
            return new { name, band = ps.Current, max = Math.Round((double)MaxHit(ps.Current), 1),
                         before = damage, after = Math.Round((double)hit.GetTotalDamage(), 1),
                         factor = Math.Round((double)factor, 4), overCap = ps.OverCap, flagsNoted = FlagsNoted };
        }

        internal static object Bench(int players, int rounds)
        {
            // Players are limited to 1 to 2000 and rounds to 1 to 50; the fixed seed makes runs
            // repeatable.
            players = Mathf.Clamp(players, 1, 2000);
            var made = new List<PState>();
            var rnd = new System.Random(1234);
            for (int i = 0; i < players; i++)
            {
                var ps = new PState { Peer = -900000L - i, Name = "bench" + i, Level = 10 + rnd.Next(50),
                    Online = true, Fake = true, Pos = new Vector3(rnd.Next(-3000, 3000), 30f, rnd.Next(-3000, 3000)) };
                // Bench creatures use ZDOIDs with user id 888; each player gets three at random
                // levels from 1 to 55.
                for (int j = 0; j < 3; j++) // 3 creatures each, mostly distinct
                    ps.Engaged[new ZDOID(888L, (uint)(i * 10 + j + 1))] = new Engage { Level = 1 + rnd.Next(55), At = Time.time };
                States[ps.Peer] = ps; made.Add(ps);
            }
            // a few shared fights so carry has something to chew on
            for (int i = 0; i < players; i += 2)
            {
                // Each even-numbered player's first creature is shared with the next player in
                // Involved, giving the carry rule pairs to find.
                var w = new Dictionary<long, float> { [made[i].Peer] = Time.time };
                if (i + 1 < players) w[made[i + 1].Peer] = Time.time;
                Involved[new ZDOID(888L, (uint)(i * 10 + 1))] = w;
            }
            var sw = Stopwatch.StartNew();
            int synced = 0; rounds = Mathf.Clamp(rounds, 1, 50);
            // Only Evaluate is timed; states are added to States first so ByName lookups can see
            // them.
            for (int r = 0; r < rounds; r++)
                foreach (var ps in made)
                    if (Evaluate(ps, Time.time) != null) synced++;
            sw.Stop();
            // All bench states and shared Involved entries are removed afterwards.
            foreach (var ps in made) States.Remove(ps.Peer);
            // The bench creatures leave the index too.
            for (int i = 0; i < players; i++) Involved.Remove(new ZDOID(888L, (uint)(i * 10 + 1)));
            double perEval = sw.Elapsed.TotalMilliseconds / rounds;
            return new { players, rounds, totalMs = Math.Round(perEval, 3), perPlayerMs = Math.Round(perEval * 1000 / players, 2), synced = synced / rounds };
        }

        // ==================================================================
        // Mentor mode
        // ==================================================================
        // With mentoring on, a player is synced to the band of a party member
        // at least MinGap levels below them. Turning it off during a fight
        // takes effect when the fight ends.
        internal static string MentorRequest(string name, bool on, string with, out bool changed)
        {
            // Returns null on success or a message for the player; changed is true only when
            // mentoring actually switched.
            changed = false;
            var ps = ByName(name);
            if (ps == null) return "Not in the world.";
            float now = Time.time;
            if (on)
            {
                if (!Enabled) return "Level sync is off on this realm.";
                // Asking again while on cancels a pending switch-off and updates the chosen friend
                // without further checks.
                if (ps.MentorOn) { ps.MentorOffPending = false; ps.MentorWith = with; return null; }
                ps.MentorWith = with;
                // Switching on needs a qualifying party member at that moment.
                if (MentorFriend(ps) == null) return $"You need a friend in your party at least {Mentor.MentorServer.MinGap} levels below you.";
                ps.MentorOn = true; ps.MentorOffPending = false; ps.MentorSince = 0f;
                changed = true; _next = 0f;
                return null;
            }
            if (!ps.MentorOn) return null;
            // During any fight the switch-off is only marked pending; MentorStep completes it once
            // the fight ends.
            if (InAnyCombat(ps, now)) { ps.MentorOffPending = true; return "Mentoring ends when the fight does."; }
            ps.MentorOn = false; ps.MentorOffPending = false; ps.MentorSince = 0f; ps.MentorFor = null;
            changed = true; _next = 0f;
            return null;
        }

        // The qualifying party member: the chosen one when it qualifies,
        // else the lowest-level one.
        static PState MentorFriend(PState ps)
        {
            // A member qualifies when online, at a known level and at least MinGap levels below
            // the mentor.
            PState best = null, chosen = null;
            int gap = Mentor.MentorServer.MinGap;
            foreach (string member in ValheimMMO.Territory.PartyRegistry.RosterOf(ps.Name))
            {
                if (string.Equals(member, ps.Name, StringComparison.OrdinalIgnoreCase) ||
                    !ValheimMMO.Territory.PartyRegistry.SameParty(ps.Name, member)) continue;
                var m = ByName(member);
                if (m == null || m.Level <= 0 || ps.Level - m.Level < gap) continue;
                if (best == null || m.Level < best.Level) best = m;
                if (!string.IsNullOrEmpty(ps.MentorWith) &&
                    string.Equals(m.Name, ps.MentorWith, StringComparison.OrdinalIgnoreCase)) chosen = m;
            }
            // The chosen friend wins when it qualifies; otherwise the lowest-level qualifying
            // member.
            return chosen ?? best;
        }

        // The band of the friend's level.
        static Target MentorTarget(PState ps, float now)
        {
            // A switched-off mentor service yields no target and resets the session fields.
            if (!ps.MentorOn || !Mentor.MentorServer.On)
            { ps.MentorSince = 0f; ps.MentorFor = null; return null; }
            var friend = MentorFriend(ps);
            if (friend == null) { ps.MentorSince = 0f; ps.MentorFor = null; return null; }
            // The session start restarts whenever the mentored friend changes.
            if (ps.MentorSince <= 0f || ps.MentorFor != friend.Name) ps.MentorSince = now;
            ps.MentorFor = friend.Name;
            // The target is the zone band of the friend's level, with the friend's name as its id.
            return ForZone(Zs.ForLevel(friend.Level), "mentor", friend.Name, "Mentoring " + friend.Name);
        }

        // Ends a pending switch-off once out of combat, and mentoring when
        // the mentor service is off.
        static void MentorStep(PState ps, float now)
        {
            // A pending switch-off completes once the player is out of all combat.
            if (ps.MentorOffPending && !InAnyCombat(ps, now))
            { ps.MentorOn = false; ps.MentorOffPending = false; ps.MentorSince = 0f; ps.MentorFor = null; return; }
            // Mentoring is turned off when the mentor service is off.
            if (ps.MentorOn && !Mentor.MentorServer.On)
            { ps.MentorOn = false; ps.MentorOffPending = false; }
        }

        static bool InAnyCombat(PState ps, float now)
        {
            // Any creature engaged within the combat window counts, whatever its level.
            foreach (var e in ps.Engaged.Values)
                if (now - e.At <= CombatWindow) return true;
            return false;
        }

        internal static List<MentorFacts> MentorsOf(string mentee)
        {
            var r = new List<MentorFacts>();
            // Only mentors whose current target came from mentoring are listed; a null mentee
            // lists all of them.
            foreach (var ps in States.Values)
                if (ps.Online && ps.MentorOn && ps.Current != null && ps.Current.Kind == "mentor" &&
                    (mentee == null || string.Equals(ps.MentorFor, mentee, StringComparison.OrdinalIgnoreCase)))
                    r.Add(new MentorFacts { Name = ps.Name, For = ps.MentorFor, Peer = ps.Peer, Level = ps.Level,
                        SyncedLevel = ps.Current.Level, Pos = ps.Pos, Since = ps.MentorSince, LastHitAt = ps.LastHitAt,
                        Fake = ps.Fake });
            return r;
        }

        // A player's live level, position and peer (false when offline).
        internal static bool Facts(string name, out int level, out Vector3 pos, out long peer)
        {
            // Offline names give level 0, a zero position and peer 0.
            var ps = ByName(name);
            level = ps != null ? ps.Level : 0;
            pos = ps != null ? ps.Pos : Vector3.zero;
            peer = ps != null ? ps.Peer : 0L;
            return ps != null;
        }

        internal static bool IsMentoring(string name)
        {
            var ps = ByName(name);
            // True only while the mentor target is the one that won Evaluate.
            return ps != null && ps.MentorOn && ps.Current != null && ps.Current.Kind == "mentor";
        }

        // Test clock: moves a mentor's session start and last hit into the past.
        internal static object MentorAge(string name, float sinceSecondsAgo, float lastHitSecondsAgo)
        {
            var ps = ByName(name) ?? throw new ArgumentException("not online: " + name);
            float now = Time.time;
            // A negative value leaves that field unchanged, except a last-hit value below -1,
            // which clears it to 0.
            if (sinceSecondsAgo >= 0f) ps.MentorSince = now - sinceSecondsAgo;
            if (lastHitSecondsAgo >= 0f) ps.LastHitAt = now - lastHitSecondsAgo;
            else if (lastHitSecondsAgo < -1f) ps.LastHitAt = 0f;
            // Reports both ages rounded to a tenth of a second; a cleared last hit reads -1.
            return new { ps.Name, since = Mathf.Round((now - ps.MentorSince) * 10f) / 10f,
                         lastHit = ps.LastHitAt <= 0f ? -1f : Mathf.Round((now - ps.LastHitAt) * 10f) / 10f };
        }
    }

}
