using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;
using ValheimMMO.Core;
using ValheimMMO.Classes;
using ValheimMMO.Professions;
using ValheimMMO.Loot;

namespace ValheimMMO.Stats
{
    /// <summary>
    /// Computes a player's StatSheet, cached for a quarter second.
    /// Effective values = (class base + (level−1) × class growth) + worn gear rolls + bonuses.
    /// </summary>
    public static class StatCalculator
    {
        // Derived from stats
        public const float HealthPerStamina      = 1.5f;
        public const float StaminaPerAgility     = 0.5f;
        public const float CarryPerStrength      = 1.0f;
        public const float BlockPctPerStrength   = 0.5f;
        public const float DamagePctPerPrimary   = 0.5f;   // +1% damage per 2 primary stat
        public const float CritPerAgility        = 0.05f;  // 5% base crit + 0.05%/Agility
        public const float BaseCrit              = 5.0f;
        public const float CritMultiplier        = 1.5f;
        public const float MaxHaste              = 50f;    // cap: +50% swing speed
        public const float MaxMoveSpeed          = 15f;    // cap: +15% move speed

        /// <summary>Flat stats added to every computed sheet.</summary>
        public static readonly StatSheet TestBonus = new StatSheet();

        private static Player _cachedFor;
        private static StatSheet _cached;
        private static float _cachedAt;

        public static StatSheet Get(Player player)
        {
            // The cache holds one player only, so it is reused only when the same player asks
            // again within 0.25 s of game time; asking for another player replaces it.
            if (player == _cachedFor && _cached != null && Time.time - _cachedAt < 0.25f)
                return _cached;
            _cachedFor = player;
            _cached = Compute(player);
            _cachedAt = Time.time;
            return _cached;
        }

        /// <summary>
        /// This drops the sheet but keeps the player and the time, so the next Get always
        /// recomputes.
        /// </summary>
        public static void Invalidate() => _cached = null;

        public static StatSheet Compute(Player player)
        {
            var s = new StatSheet();
            // Every source below adds into the same sheet, so the order of these calls does not
            // change the sums.
            s.Add(TestBonus, 1f);
            Specials.AddBuffStats(s);                           // special-loot buffs
            ItemEffects.AddStats(player, s);                    // item active-effect stats
            Consumables.AddBuffStats(s);                        // consumable buffs
            ClassRegistry.AddBuffStats(s);                      // class buffs
            MasteryTrees.AddStats(player, s);                   // mastery-tree nodes
            Progression.LevelSync.AddSetStats(player, s);       // armor set bonuses
            Pets.PetBonus.AddStats(player, s);                  // pet passive bonus
            PlateWeight.AddStats(player, s);                    // armor weight bonus/penalty
            int worldLevel = Battlegrounds.BgClient.StatLevel(player,
                ProgressionData.Get(player).Level);             // battleground stat level
            // The battleground level is worked out first and then handed to the sync step, so the
            // sync step gets the final say.
            worldLevel = Progression.LevelSync.StatLevel(player, worldLevel); // synced level for stats
            ClassDef cls = ClassRegistry.Of(player);
            // Without a class (or its stats) a neutral base/growth applies.
            s.Add(cls != null && cls.BaseStats != null ? cls.BaseStats : NoClassBase, 1f);
            // Growth is scaled by level − 1, so level 1 gets the base only. With the fallback,
            // level 10 adds 9 to the fourth stat. A level of 0 or below would subtract growth.
            s.Add(cls != null && cls.GrowthStats != null ? cls.GrowthStats : NoClassGrowth, worldLevel - 1);
            Inventory inv = player.GetInventory();
            if (inv != null)
            {
                bool synced = Progression.LevelSync.Active(player);     // level-synced gear
                foreach (ItemDrop.ItemData item in EquippedGear(player, inv))
                    if (!World.DeathSystem.IsBroken(item))              // broken gear grants nothing
                    {
                        float share = Classes.DualWield.StatShare(player, item);  // share of the item's stats
                        // A full share is written straight into the sheet. A partial share is
                        // first collected whole and then scaled. For example, a share of 0.5 on an
                        // item rolling 10 Strength adds 5.
                        StatSheet dest = share >= 1f ? s : new StatSheet();       // partial shares are scaled separately
                        if (synced)
                            Progression.LevelSync.AddGear(item, dest);
                        else
                        {
                            // This assumes StatType values run from 0 to StatSheet.Count − 1
                            // without gaps.
                            for (int j = 0; j < StatSheet.Count; j++)
                                dest.Values[j] += LootRoller.GetItemStat(item, (StatType)j);
                            Enchants.AddStats(item, dest, 1f);              // enchant stats
                            Gems.AddStats(item, dest, 1f);                  // socketed gem stats
                        }
                        // The reference check keeps a full-share item, which was already written
                        // into s, from being added to s a second time.
                        if (!ReferenceEquals(dest, s)) s.Add(dest, share);
                    }
            }
            // These run after all gear and bonuses, so they act on the finished sheet, and the
            // chill penalty comes last of all.
            Gems.AddWornBonus(player, s);                       // gems' worn bonuses
            World.DeathSystem.ApplyChill(s);                    // chill penalty
            return s;
        }

        // ---------------------------------------------------------------
        // Secondary ratings — Hit, Mastery, Guard, crit and resistances.
        // ---------------------------------------------------------------

        /// <summary>Fallback base stats for a player without class stats.</summary>
        private static readonly StatSheet NoClassBase = StatSheet.Of(5f, 5f, 5f, 5f);

        /// <summary>Fallback growth for a player without class stats.</summary>
        private static readonly StatSheet NoClassGrowth = StatSheet.Of(0f, 0f, 0f, 1f);

        /// <summary>The equipped items plus equipped jewelry.</summary>
        public static IEnumerable<ItemDrop.ItemData> EquippedGear(Player player, Inventory inv)
        {
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
                if (item.m_equipped || LootRoller.IsJewelryEquipped(item)) yield return item;
        }

        public static readonly float[] HasteBreakpoints = { 20f, 40f };   // swing-speed breakpoints
        public const float  CritSoftCap           = 30f;   // raw crit above this counts half
        public const float  GuardBlockPowerPerPoint = 1.0f;  // +1% block power per Guard
        public const float  GuardStaggerPerPoint    = 0.8f;  // stagger taken −0.8%/Guard
        /// <summary>
        /// This cap is reached at 75 Guard (75 × 0.8 = 60), leaving 40% of stagger taken.
        /// </summary>
        public const float  GuardStaggerMax         = 60f;   // cap −60% stagger taken
        public const float  GuardBlockingPerPoint   = 0.4f;  // blocking taken −0.4%/Guard
        /// <summary>
        /// This cap is reached at 75 Guard (75 × 0.4 = 30).
        /// </summary>
        public const float  GuardBlockingMax        = 30f;   // cap −30% blocking damage taken
        /// <summary>
        /// A negative ArmorPct is treated as 0, so the multiplier stays between 1.0 and 1.12.
        /// </summary>
        public const float  MaxArmorPct             = 12f;   // cap on bonus armor percent
        public const float  MaxResist               = 50f;   // cap on any resistance (%)

        public static float BaseMiss          => Plugin.BaseMiss.Value;
        public static float MissPerLevel      => Plugin.MissPerLevelAbove.Value;
        /// <summary>
        /// For example, a base miss of 5 and 1 per level give a Hit cap of 8.
        /// </summary>
        public static float HitCap            => BaseMiss + 3f * MissPerLevel;     // Hit that removes misses against targets three levels up

        /// <summary>Raw Crit before the soft cap — 5% base + 0.05% per Agility + Crit rating.</summary>
        public static float RawCrit(StatSheet s)
            => BaseCrit + s[StatType.Agility] * CritPerAgility + s[StatType.Crit];

        /// <summary>Final crit chance. Soft cap — above 30% each further crit counts for half.</summary>
        public static float CritChance(StatSheet s)
        {
            float raw = RawCrit(s);
            // For example, a raw crit of 40 gives 30 + 10 × 0.5 = 35.
            return raw <= CritSoftCap ? raw : CritSoftCap + (raw - CritSoftCap) * 0.5f;
        }

        /// <summary>Spell crit chance: crit chance plus SpellCrit.</summary>
        public static float SpellCritChance(StatSheet s)
            => CritChance(s) + s[StatType.SpellCrit];

        /// <summary>The bonus multiplier a damage school grants — +1% damage per point for that damage kind.</summary>
        public static float SchoolMultiplier(StatSheet s, StatType school) => 1f + s[school] / 100f;

        /// <summary>Scales a hit's typed damage by the caster's school bonuses (call before resistances).</summary>
        public static void ApplySchoolDamage(StatSheet s, ref HitData.DamageTypes d)
        {
            d.m_fire      *= SchoolMultiplier(s, StatType.FireDmg);
            d.m_frost     *= SchoolMultiplier(s, StatType.FrostDmg);
            d.m_lightning *= SchoolMultiplier(s, StatType.LightningDmg);
            d.m_spirit    *= SchoolMultiplier(s, StatType.SpiritDmg);
            d.m_poison    *= SchoolMultiplier(s, StatType.PoisonDmg);
        }

        public static float Hit(StatSheet s)      => s[StatType.Hit];
        public static float Mastery(StatSheet s)  => s[StatType.Mastery];
        public static float Guard(StatSheet s)    => s[StatType.Guard];

        /// <summary>Guard: block power bonus — Guard × 1%/point.</summary>
        public static float GuardBlockPower(StatSheet s) => Guard(s) * GuardBlockPowerPerPoint / 100f;

        /// <summary>Fraction of incoming stagger taken: −Guard × 0.8% capped at −60%.</summary>
        public static float GuardStaggerTaken(StatSheet s)
            => 1f - Mathf.Min(GuardStaggerMax, Guard(s) * GuardStaggerPerPoint) / 100f;

        /// <summary>Fraction of incoming blocked damage taken: −Guard × 0.4% capped at −30%.</summary>
        public static float GuardBlockingTaken(StatSheet s)
            => 1f - Mathf.Min(GuardBlockingMax, Guard(s) * GuardBlockingPerPoint) / 100f;

        /// <summary>
        /// Armor multiplier: +ArmorPct%, never negative, capped at +12%.
        /// </summary>
        public static float ArmorMultiplier(StatSheet s)
            => 1f + Mathf.Min(MaxArmorPct, Mathf.Max(0f, s[StatType.ArmorPct])) / 100f;

        /// <summary>A school's resistance, never negative, capped at 50%.</summary>
        public static float Resist(StatSheet s, StatType resistance)
            => Mathf.Min(MaxResist, Mathf.Max(0f, s[resistance]));

        /// <summary>Fraction of that school's damage taken: 1 − resistance.</summary>
        public static float ResistTaken(StatSheet s, StatType resistance)
            => 1f - Resist(s, resistance) / 100f;

        /// <summary>Scales each of a hit's five typed buckets by its school's resistance.</summary>
        public static void ApplyResistances(StatSheet s, ref HitData.DamageTypes d)
        {
            // For example, 80 FireRes is capped to 50, so half of the fire damage lands. Negative
            // resistance is treated as 0.
            d.m_fire      *= ResistTaken(s, StatType.FireRes);
            d.m_frost     *= ResistTaken(s, StatType.FrostRes);
            d.m_lightning *= ResistTaken(s, StatType.LightningRes);
            d.m_poison    *= ResistTaken(s, StatType.PoisonRes);
            d.m_spirit    *= ResistTaken(s, StatType.SpiritRes);
        }

        /// <summary>
        /// The miss chance of a hit: base miss plus a step per level the target is above
        /// (or minus a step per level below), reduced by Hit and never below 0.
        /// </summary>
        public static float MissChance(StatSheet s, int playerLevel, int targetLevel)
        {
            int gap = targetLevel - playerLevel;
            // Against lower targets, each level below subtracts its own configured step. The
            // result may go negative before the clamp below.
            float baseMiss = gap >= 0 ? BaseMiss + MissPerLevel * gap : BaseMiss - Plugin.MissPerLevelBelow.Value * -gap;
            return Mathf.Max(0f, baseMiss - Hit(s));
        }

        /// <summary>Damage multiplier from level gap — a penalty against higher targets (floor 50%), a bonus against lower ones (cap +15%).</summary>
        public static float LevelGapDamage(int playerLevel, int targetLevel)
        {
            int gap = targetLevel - playerLevel;
            // For example, a 10% penalty with a 3-level gap gives 0.7. A 6-level gap would give
            // 0.4, which is floored to 0.5.
            if (gap > 0) return Mathf.Max(0.5f, 1f - Plugin.DamagePenaltyPerLevel.Value / 100f * gap);
            // An equal level (gap 0) gives exactly 1.
            return 1f + Mathf.Min(0.15f, Plugin.DamageBonusPerLevelBelow.Value / 100f * -gap);
        }

        /// <summary>How many swing-speed breakpoints the sheet's Haste has reached.</summary>
        public static int HasteBreakpointsReached(StatSheet s)
        {
            // The capped Haste is used. Since the 50 cap sits above 40, both breakpoints stay
            // reachable.
            float haste = Haste(s);
            int reached = 0;
            foreach (float bp in HasteBreakpoints) if (haste >= bp) reached++;
            return reached;
        }

        /// <summary>Next breakpoint still ahead of the sheet's Haste; 0 once all are reached.</summary>
        public static float NextHasteBreakpoint(StatSheet s)
        {
            float haste = Haste(s);
            // This returns the nearest breakpoint only while HasteBreakpoints is in ascending
            // order.
            foreach (float bp in HasteBreakpoints) if (haste < bp) return bp;
            return 0f;
        }

        /// <summary>Haste, capped at +50%.</summary>
        public static float Haste(StatSheet s) => Mathf.Min(MaxHaste, s[StatType.Haste]);

        /// <summary>Move-speed bonus, capped at +15%.</summary>
        public static float MoveSpeed(StatSheet s) => Mathf.Min(MaxMoveSpeed, s[StatType.MoveSpeed]);

        /// <summary>Damage multiplier for a weapon skill (+1% per 2 primary stat plus DamagePct):
        /// Agility supports Bows/Crossbows; Intellect supports magic and quarterstaffs; Strength supports melee and unarmed; other skills get no primary bonus.</summary>
        public static float DamageMultiplier(StatSheet s, Skills.SkillType skill)
        {
            float primary;
            switch (skill)
            {
                case Skills.SkillType.Bows: case Skills.SkillType.Crossbows:
                    primary = s[StatType.Agility]; break;
                case Skills.SkillType.ElementalMagic: case Skills.SkillType.BloodMagic:
                    primary = s[StatType.Intellect]; break;
                case Skills.SkillType.Swords: case Skills.SkillType.Knives: case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms: case Skills.SkillType.Spears: case Skills.SkillType.Axes:
                case Skills.SkillType.Unarmed:
                    primary = s[StatType.Strength]; break;
                default:
                    // Skills outside the lists above use Intellect only when they count as a
                    // quarterstaff; otherwise there is no primary bonus.
                    primary = QuarterstaffSkill.Is(skill) ? s[StatType.Intellect] : 0f; break;
            }
            // For example, 40 Strength and 10 DamagePct give 1 + (20 + 10) / 100 = 1.3.
            return 1f + (primary * DamagePctPerPrimary + s[StatType.DamagePct]) / 100f;
        }
    }
}
