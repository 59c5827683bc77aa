/*
 * Resolves hits between the local player and creatures with a one-roll attack table, level-scaled
 * armor and stepped resistances, and puts a short word by a damage number when the hit was cut
 * down or boosted. Outgoing and Incoming build a Table from levels, skills and stats, and Roll
 * turns one number into an outcome. ResolveIncoming applies that outcome to a creature's hit and
 * stores the hit in ArmorHit, so that when Valheim's ApplyArmor runs on that same hit later, the
 * prefix swaps in ArmorMitigation. Spell coefficients come from the executing ability or from
 * projectile coefficients queued by QueueBolt, taken oldest first. Resistances lowers the local
 * player's damage, and its _lowered mark stops a hit already lowered by Apply from being lowered
 * again by the ApplyDamage prefix.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Progression;
using ValheimMMO.UI;
using ValheimMMO.WowHud;
using ValheimMMO.World;

namespace ValheimMMO.Stats
{
    // The attack table. One roll, in order: miss, dodge, parry, glancing, block, crit,
    // hit; the levels and the skill difference move the percentages. With
    // CombatTable.Enabled off, hits resolve the old way: miss and crit rolls, Valheim's
    // armor, flat resistances, and Intellect as a % on spells. Some numbers are read
    // from the combat numbers file on each call.
    [HarmonyPatch]
    public static class CombatTable
    {
        // The incoming hit whose armor step is replaced, and its attacker's level.
        internal static HitData ArmorHit;
        /// <summary>
        /// ResolveIncoming sets both of these before its IncomingOn check, so level-based armor
        /// still applies when creatures' hits skip the table; the ApplyArmor prefix clears ArmorHit
        /// after its one use.
        /// </summary>
        internal static int ArmorAttackerLevel;

        // Config, bound in Bind.
        private static ConfigEntry<bool> _enabled, _armorByLevel, _spellPower, _incoming,
            _partialResists;
        private static ConfigEntry<float> _aoeCoefficient, _armorPerLevel;

        /// <summary>
        /// Added to a boss's effective level in LevelOf, so a level 10 boss counts as level 13 in
        /// every table.
        /// </summary>
        public const int BossLevelBonus = 3;

        /// <summary>
        /// Caps armor mitigation and also the mean resistance PartialResist works from.
        /// </summary>
        public const float ArmorCap = 75f;
        public const float BaseDodge = 5f;
        public const float BaseParry = 5f;
        public const float BaseBlock = 5f;
        public const float BaseMobCrit = 5f;
        /// <summary>
        /// Per point of Defense-over-creature skill difference: 25 points move miss, dodge, parry
        /// and block by 1%.
        /// </summary>
        public const float AvoidPerDefense = 0.04f;
        public const float CritPerDefense = 0.2f;   // 1% per 5 skill
        /// <summary>
        /// Also used by ResistMean as the 2% a resistance loses per level the attacker is above.
        /// </summary>
        public const float DodgePerAgility = 0.02f;
        /// <summary>
        /// Also used as the points of miss taken off per point of weapon skill over, the lowest
        /// glancing damage multiplier, and the lowest armor-per-level value in ArmorMitigation.
        /// </summary>
        public const float BlockPerGuard = 0.1f;    // Guard 50 adds BaseBlock
        public const float DefensePerGuard = 1f;

        /// <summary>
        /// Crit points lost per level's worth of skill the target is ahead, in Outgoing.
        /// </summary>
        public const float CritLessPerLevel = 1f;

        public const float MobDodgeBase = 5f;
        public const float MobParryBase = 5f;
        public const float MobAvoidPerLevel = 0.5f;

        /// <summary>
        /// Share of the shield's block power that a passive block takes off physical damage.
        /// </summary>
        public const float BlockValueShare = 0.5f;
        public const float SpellPowerPerIntellect = 0.14f;
        public const float BaseMobMiss = 5f;

        /// <summary>
        /// When true, spell and damage-over-time coefficients get only the AreaCoefficient share.
        /// </summary>
        public static bool InArea;
        /// <summary>
        /// Percent taken off by the last armor step this class replaced, 0..75.
        /// </summary>
        public static float LastMitigation;

        /// <summary>
        /// Outcome tallies keyed by side and outcome, e.g. "in:Dodge".
        /// </summary>
        public static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        public static AttackOutcome LastOutgoing = AttackOutcome.Hit;
        public static AttackOutcome LastIncoming = AttackOutcome.Hit;

        /// <summary>
        /// All chances are percents on one 0..100 roll; GlanceDamage is the damage multiplier for a
        /// glancing hit, 1 when the table has no glancing band.
        /// </summary>
        public struct Table
        {
            public float Miss;
            public float Dodge;
            public float Parry;
            public float Glancing;
            public float Block;
            public float Crit;
            public float GlanceDamage;

            public override string ToString()
            {
                return string.Format("miss {0:0.##} dodge {1:0.##} parry {2:0.##} glance {3:0.##} block {4:0.##} crit {5:0.##}",
                    Miss, Dodge, Parry, Glancing, Block, Crit);
            }
        }

        /// <summary>
        /// Registers the entries through ServerConfig, so the values can come from the server;
        /// until this runs every switch below reads as off.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "CombatTable", "Enabled", true,
                "The attack table: one roll for miss, dodge, parry, glancing, block, crit and hit, with level and skill differences; and the parts below. Off: hits resolve as before 0.39 (miss and crit rolls, Valheim armor, flat resistances, Intellect as a % on spells)");
            _incoming = ServerConfig.Bind(config, "CombatTable", "Incoming", true,
                "With Enabled: creatures' hits on you roll the table too (your dodge, parry, passive shield block; their crits, which Defense removes)");
            _armorByLevel = ServerConfig.Bind(config, "CombatTable", "ArmorByLevel", true,
                "With Enabled: Armor takes off armor / (armor + ArmorPerLevel x attacker level + 10) of physical damage, at most 75% (Valheim's own armor formula is replaced)");
            _armorPerLevel = ServerConfig.Bind(config, "CombatTable", "ArmorPerLevel", 1.4f,
                "ArmorByLevel: how much armor an attacker's level is worth in the formula");
            _partialResists = ServerConfig.Bind(config, "CombatTable", "PartialResists", true,
                "With Enabled: resistances resist in steps (0, 25, 50 or 75%) around your resistance, less against higher-level attackers");
            _spellPower = ServerConfig.Bind(config, "CombatTable", "SpellPower", true,
                "With Enabled: spells get Intellect's spell power as flat damage times the spell's coefficient (cast time / 3.5; damage over time: duration / 15; areas: AreaCoefficient) instead of Intellect's % bonus");
            _aoeCoefficient = ServerConfig.Bind(config, "CombatTable", "AreaCoefficient", 0.5f,
                "SpellPower: the share of the coefficient an area spell gets on each target");
        }

        /// <summary>
        /// A null entry means Bind has not run, so the whole table is off.
        /// </summary>
        public static bool Enabled
        {
            get { return _enabled != null && _enabled.Value; }
        }

        /// <summary>
        /// Each sub-switch needs Enabled; with Enabled on and its own entry missing, it counts as
        /// on.
        /// </summary>
        public static bool IncomingOn
        {
            get { return Enabled && (_incoming == null || _incoming.Value); }
        }

        public static bool ArmorByLevel
        {
            get { return Enabled && (_armorByLevel == null || _armorByLevel.Value); }
        }

        public static bool SpellPowerOn
        {
            get { return Enabled && (_spellPower == null || _spellPower.Value); }
        }

        public static bool PartialResists
        {
            get { return Enabled && (_partialResists == null || _partialResists.Value); }
        }

        /// <summary>
        /// A null argument, or a call before Bind, changes nothing.
        /// </summary>
        public static void TestSet(bool? enabled)
        {
            if (_enabled != null && enabled.HasValue)
            {
                _enabled.Value = enabled.Value;
            }
        }

        // Weapon and Defense skill per character level.
        public static float SkillPerLevel
        {
            // At least 1, so the divisions by SkillPerLevel in Outgoing never divide by zero.
            get { return Mathf.Max(1, Leveling.SkillPerLevel); }
        }

        private static float Num(string key, float fallback)
        {
            // Only a numeric token in the combat numbers overrides the fallback; a missing file, a
            // missing key or a string value all give the fallback.
            var v = Leveling.CombatNumbers?[key];
            return v != null && (v.Type == JTokenType.Float || v.Type == JTokenType.Integer) ? (float)v : fallback;
        }

        /// <summary>
        /// A null character counts as level 1.
        /// </summary>
        public static int LevelOf(Character c)
        {
            if (c == null)
            {
                return 1;
            }
            var p = c as Player;
            if (p != null)
            {
                return LevelSync.CombatLevel(p);
            }
            // Creatures: their effective level, bosses a few levels more.
            return MobLevels.EffectiveLevel(c) + (c.IsBoss() ? BossLevelBonus : 0);
        }

        // The attacker's skill with the weapon; weapons that don't count give the
        // plain level's skill.
        public static float WeaponSkill(Player player, ItemDrop.ItemData weapon)
        {
            // With no player the result is one level's skill; weapon types that don't count scale
            // with the combat level, floored at level 1.
            if (player == null)
            {
                return SkillPerLevel;
            }
            Skills.SkillType s = weapon != null ? weapon.m_shared.m_skillType : Skills.SkillType.Unarmed;
            if (!ValheimMMO.Classes.WeaponSkill.Counts(s))
            {
                return SkillPerLevel * Mathf.Max(1, LevelSync.CombatLevel(player));
            }
            return Proficiency.WeaponSkill(player, s);
        }

        // Defense skill: the level's skill plus Guard.
        public static float DefenseSkill(Player p, StatSheet s)
        {
            // Example: SkillPerLevel 5, combat level 10 and Guard 20 give 50 + 20 = 70.
            return SkillPerLevel * Mathf.Max(1, LevelSync.CombatLevel(p))
                 + s[StatType.Guard] * DefensePerGuard;
        }

        // What Defense is worth over the plain level.
        public static float DefenseBonus(Player p, StatSheet s)
        {
            // The level terms cancel, so this comes out as Guard times DefensePerGuard, e.g. Guard
            // 20 gives 20.
            return DefenseSkill(p, s) - SkillPerLevel * Mathf.Max(1, LevelSync.CombatLevel(p));
        }

        // base miss by level difference, plus what the weapon is short by; +Hit comes off.
        public static float MissChance(StatSheet s, int attackerLevel, int targetLevel,
            float skillDelta = 0f, bool spell = false)
        {
            // diff is positive when the target is above. Example: two levels above gives baseMiss
            // + 2 x missPerLevelAbove; two below gives baseMiss - 2 x missPerLevelBelow, whose
            // fallback is the plugin's setting or 1.
            int diff = targetLevel - attackerLevel;
            float chance = diff >= 0
                ? Num("baseMiss", StatCalculator.BaseMiss) + Num("missPerLevelAbove", StatCalculator.MissPerLevel) * diff
                : Num("baseMiss", StatCalculator.BaseMiss) - Num("missPerLevelBelow", Plugin.MissPerLevelBelow?.Value ?? 1f) * -diff;

            // Short by 20 skill adds min(10, 20 x 0.2) = 4 points with the default numbers; 20
            // over takes off 20 x 0.1 = 2.
            if (skillDelta < 0f)
            {
                chance += Mathf.Min(Num("missFromSkillMax", 10f), -skillDelta * Num("missPerSkillPointShort", CritPerDefense));
            }
            else
            {
                chance -= skillDelta * BlockPerGuard;
            }
            // SpellHit counts only for spells, and the result never goes below 0.
            chance -= StatCalculator.Hit(s) + (spell ? s[StatType.SpellHit] : 0f);
            return Mathf.Max(0f, chance);
        }

        // the bands off one roll of 0..100. With a capture key, the outcome comes from
        // DamageCapture instead, when it is active.
        public static AttackOutcome Roll(Table t, float? roll = null, string captureKey = null)
        {
            // Band order is the table order; anything not covered by the six bands is a plain Hit.
            float[] w = { t.Miss, t.Dodge, t.Parry, t.Glancing, t.Block, t.Crit };
            AttackOutcome[] o = { AttackOutcome.Miss, AttackOutcome.Dodge, AttackOutcome.Parry,
                AttackOutcome.Glancing, AttackOutcome.Block, AttackOutcome.Crit };

            // Capture: each band is asked in turn with its chance of what is left.
            if (captureKey != null && DamageCapture.Active)
            {
                float total = 100f;
                for (int j = 0; j < w.Length; j++)
                {
                    float c = Mathf.Clamp(w[j], 0f, total);
                    if (c > 0f && DamageCapture.Chance(captureKey + ":" + o[j], total <= 0f ? 0f : (c / total) * 100f))
                    {
                        return o[j];
                    }
                    total -= c;
                }
                return AttackOutcome.Hit;
            }

            // A given roll is used as is; otherwise Unity's random value 0..1 is scaled to 0..100.
            float v = roll ?? UnityEngine.Random.value * 100f;
            float acc = 0f;
            // Cumulative bands: miss 5, dodge 5 and crit 10 put a roll of 7 in Dodge, 12 in Crit
            // and 25 in Hit; negative bands count as 0, and once the sum reaches 100 no later band
            // can be hit.
            for (int i = 0; i < w.Length; i++)
            {
                acc += Mathf.Max(0f, w[i]);
                if (v < acc)
                {
                    return o[i];
                }
                if (acc >= 100f)
                {
                    break;
                }
            }
            return AttackOutcome.Hit;
        }

        // The table for the local player's attack on this target.
        public static Table Outgoing(Player me, Character target, StatSheet s, HitData hit, bool spell, bool melee, float critChance,
            out float glanceDamage)
        {
            // Same table as the overload below; the glancing multiplier is also handed out.
            Table t = Outgoing(me, target, s, hit, spell, melee, critChance);
            glanceDamage = t.GlanceDamage;
            return t;
        }

        public static Table Outgoing(Player me, Character target, StatSheet s, HitData hit, bool spell, bool melee, float critChance)
        {
            int myLevel = LevelSync.CombatLevel(me);
            int theirLevel = LevelOf(target);
            // weaponSkill holds only the skill above the plain level's, so 0 means the weapon is
            // exactly at level.
            float weaponSkill = WeaponSkill(me, me.GetCurrentWeapon()) - SkillPerLevel * myLevel;

            var t = new Table
            {
                Miss = MissChance(s, myLevel, theirLevel, spell ? 0f : weaponSkill, spell),
                GlanceDamage = 1f,
            };

            if (!spell && melee)
            {
                // Example: SkillPerLevel 5, me level 10 at level skill, target level 14: diff = 70
                // - 50 = 20, dodge = 5 + 20 x 0.5 / 5 = 7.
                float diff = SkillPerLevel * theirLevel - (SkillPerLevel * myLevel + weaponSkill);
                t.Dodge = Mathf.Max(0f, BaseDodge + diff * 0.5f / SkillPerLevel);
                // Parry needs me in the front half of the target's facing.
                t.Parry = Front(target, me) ? Mathf.Max(0f, BaseParry + diff * 0.5f / SkillPerLevel) : 0f;

                // With the default numbers the 20 points of the example are 10 over the threshold,
                // giving 10 x 2 = 20% glancing, capped at 40%, for 0.7 damage clamped to 0.1..1.
                float glance = diff - Num("glanceFromSkillShortOver", 10f);
                if (glance > 0f)
                {
                    t.Glancing = Mathf.Min(Num("glanceMax", 40f), glance * Num("glancePerSkillPoint", 2f));
                    t.GlanceDamage = Mathf.Clamp(Num("glanceDamage", 0.7f), BlockPerGuard, 1f);
                }
            }

            // Each level's worth of skill the target is ahead takes a point off crit.
            float defDiff = SkillPerLevel * theirLevel - (SkillPerLevel * myLevel + weaponSkill);
            // In the same example 20 / 5 = 4 points come off the crit chance; a target below me
            // never adds crit.
            t.Crit = Mathf.Max(0f, critChance - CritLessPerLevel * Mathf.Max(0f, defDiff / SkillPerLevel));
            return t;
        }

        // The table for a creature's attack on me.
        public static Table Incoming(Player me, Character attacker, StatSheet s, HitData hit)
        {
            // Positive diff means my Defense is ahead of the creature's level skill.
            float defense = DefenseSkill(me, s);
            float mobSkill = SkillPerLevel * LevelOf(attacker);
            float diff = defense - mobSkill;
            bool front = Front(me, attacker);
            bool ranged = hit.m_ranged;
            ClassDef cls = ClassRegistry.Of(me);

            var t = new Table { GlanceDamage = 1f };
            // Example: Defense 70 against a level 12 creature (60 at SkillPerLevel 5) gives diff
            // 10 and miss 5 + 10 x 0.04 = 5.4.
            t.Miss = Mathf.Max(0f, MobDodgeBase + diff * AvoidPerDefense);
            // Ranged hits can be neither dodged nor parried, only missed or blocked.
            if (!ranged)
            {
                t.Dodge = Mathf.Max(0f, MobDodgeBase + s[StatType.Agility] * DodgePerAgility + diff * AvoidPerDefense);
            }
            if (!ranged && front && CanParry(me, cls))
            {
                t.Parry = Mathf.Max(0f, MobParryBase + diff * AvoidPerDefense);
            }
            // A passive block needs the attacker in front, a blockable hit, a shield in the left
            // hand, and me not actively blocking.
            if (front && hit.m_blockable && !me.IsBlocking() && Shield(me) != null)
            {
                t.Block = Mathf.Max(0f, MobDodgeBase + s[StatType.Guard] * BlockPerGuard
                    + diff * AvoidPerDefense);
            }
            t.Crit = EnemyCrit(me, s, attacker);
            return t;
        }

        // a creature's chance that a hit on us is a crit
        public static float EnemyCrit(Player me, StatSheet s, Character attacker)
        {
            // Example: level 12 creature at 60 skill against Defense 70: 5 + (60 - 70) x 0.2 = 3%;
            // it never goes below 0.
            return Mathf.Max(0f, BaseMobCrit + (SkillPerLevel * LevelOf(attacker) - DefenseSkill(me, s)) * CritPerDefense);
        }

        // Warrior, runeguard, thul with a one- or two-handed weapon.
        public static bool CanParry(Player p, ClassDef cls)
        {
            // Only these three class ids can parry, and only with a weapon of one of the listed
            // types in hand.
            if (cls == null || (cls.Id != "warrior" && cls.Id != "runeguard" && cls.Id != "thul"))
            {
                return false;
            }
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            if (w == null)
            {
                return false;
            }
            switch (w.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    return true;
                default:
                    return w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
            }
        }

        // inside 180 degrees of the way this character is facing
        public static bool Front(Character self, Character other)
        {
            // A missing character on either side counts as in front.
            if (self == null || other == null)
            {
                return true;
            }
            // Height is ignored; characters closer than 0.1 units count as in front, and otherwise
            // the other must be within 90 degrees of the facing on the ground plane.
            Vector3 to = other.transform.position - self.transform.position;
            to.y = 0f;
            Vector3 f = self.transform.forward;
            f.y = 0f;
            return to.sqrMagnitude < 0.01f || Vector3.Angle(f, to) <= 90f;
        }

        /// <summary>
        /// Reads Humanoid's private left-hand item field, which is where the shield sits.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            HarmonyLib.AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

        /// <summary>
        /// Display names for each resistance stat and its school.
        /// </summary>
        public static readonly Dictionary<StatType, string> ResistSchools =
            new Dictionary<StatType, string>
            {
                { StatType.FireRes, "Fire" },
                { StatType.FrostRes, "Frost" },
                { StatType.PoisonRes, "Poison (nature)" },
                { StatType.SpiritRes, "Spirit (shadow)" },
                { StatType.LightningRes, "Lightning (arcane)" },
            };

        /// <summary>
        /// Pairs of a projectile's coefficient and the Time.time after which it no longer counts.
        /// </summary>
        private static readonly Queue<KeyValuePair<float, float>> BoltCoefficients =
            new Queue<KeyValuePair<float, float>>();

        // a projectile's coefficient, good until the given time; the 16 newest are kept
        public static void QueueBolt(float coefficient, float expires)
        {
            BoltCoefficients.Enqueue(new KeyValuePair<float, float>(coefficient, expires));
            // Past 16 entries the oldest is dropped.
            if (BoltCoefficients.Count > 16)
            {
                BoltCoefficients.Dequeue();
            }
        }

        public static float ArmorMitigation(float armor, int attackerLevel)
        {
            if (armor <= 0f)
            {
                return 0f;
            }
            // Armor per level is at least 0.1 and the level at least 1. Example: armor 50 at level
            // 10 with 1.4: 50 / (50 + 24) = 67.6%; armor 200 gives 89%, capped to 75.
            float cMob = 10f + Mathf.Max(BlockPerGuard, _armorPerLevel?.Value ?? 1.4f) * Mathf.Max(1, attackerLevel);
            return Mathf.Min(ArmorCap, armor / (armor + cMob) * 100f);
        }

        public static float ShieldBlockValue(Player p)
        {
            ItemDrop.ItemData shield = Shield(p);
            // No shield gives 0; otherwise the shield's block power at the Blocking skill factor,
            // halved.
            return shield == null ? 0f : shield.GetBlockPower(p.GetSkillFactor(Skills.SkillType.Blocking)) * BlockValueShare;
        }

        public static ItemDrop.ItemData Shield(Player p)
        {
            // Returns the left-hand item only when it is a shield.
            ItemDrop.ItemData left = p != null ? LeftItem(p) : null;
            return left != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? left : null;
        }

        // a resistance's mean for this pair of levels: 2% less per level the attacker is above
        public static float ResistMean(StatSheet s, StatType res, int myLevel, int attackerLevel)
        {
            // Example: attacker 3 levels above keeps 1 - 0.06 = 94% of the resistance; the factor
            // never drops under 0.5, and attackers below me don't raise it.
            return StatCalculator.Resist(s, res)
                * Mathf.Clamp(1f - DodgePerAgility * Mathf.Max(0, attackerLevel - myLevel), 0.5f, 1f);
        }

        // A step of 0, 25, 50 or 75 percent, rolled so that the mean is met.
        public static float PartialResist(float meanPct, float roll01)
        {
            // Example: mean 40 gives 1.6 steps: a roll under 0.6 gives 50, else 25, which averages
            // 40; a mean of 75 or more always gives 75.
            float slots = Mathf.Clamp(meanPct, 0f, ArmorCap) / 25f;
            int whole = Mathf.FloorToInt(slots);
            float chance = slots - whole;
            return (roll01 < chance ? whole + 1 : whole) * 25f;
        }

        public static float SpellPower(Player p, StatSheet s)
        {
            // Intellect x 0.14, scaled by the ability damage factor at the player's combat level.
            return s[StatType.Intellect] * SpellPowerPerIntellect * AbilityKit.DmgAt(LevelSync.CombatLevel(p));
        }

        // melee and ranged attack power, 2 per point
        public static float AttackPower(Player p, StatSheet s, bool ranged)
        {
            return 2f * (ranged ? s[StatType.Agility] : s[StatType.Strength]);
        }

        // The coefficient: the cast time or channel, over 3.5; an area spell gets the
        // AreaCoefficient share of it on each target.
        public static float Coefficient(AbilityDef a, bool area, bool channelTick)
        {
            // Cast times under 1.5 seconds count as 1.5. Example: 2.5 s gives 0.714; a 5 s channel
            // of 5 ticks gives 0.286 per tick; no ability gives 0.429.
            float basis= a == null ? 1.5f / 3.5f
                : channelTick && a.IsChannel
                    ? Mathf.Max(1.5f, a.ChannelTime) / 3.5f / a.ChannelTicks
                    : Mathf.Max(1.5f, a.CastTime) / 3.5f;
            // The area share is clamped to 0..1, default 0.5.
            return area ? basis * Mathf.Clamp01(_aoeCoefficient?.Value ?? 0.5f) : basis;
        }

        // Damage over time: the duration over 15, areas getting the AreaCoefficient share.
        public static float DotCoefficient(float duration, bool area)
        {
            // Example: 12 seconds gives 0.8, or 0.4 on an area with the default share; a negative
            // duration gives 0.
            return Mathf.Max(0f, duration) / 15f * (area ? Mathf.Clamp01(_aoeCoefficient?.Value ?? 0.5f) : 1f);
        }

        public static float DotSpellPowerPerTick(Player p, int ticks, float duration)
        {
            // Only while an ability is executing for a mana class; otherwise damage over time gets
            // no spell power.
            if (!SpellPowerOn || p == null || ticks <= 0 || !IsSpellAbility(p))
            {
                return 0f;
            }
            // The whole duration's spell power is split evenly over the ticks.
            return SpellPower(p, StatCalculator.Get(p)) * DotCoefficient(duration, InArea) / ticks;
        }

        private static bool IsSpellAbility(Player p)
        {
            // A player with no class counts as not casting a spell.
            return AbilityRunner.Executing != null && ClassRegistry.Of(p)?.Resource == ResourceType.Mana;
        }

        // the coefficient for the damage being dealt now: the executing ability's, else
        // the oldest queued projectile's that has not expired, else -1
        public static float CoefficientNow(Player p)
        {
            if (AbilityRunner.Executing != null)
            {
                return Coefficient(AbilityRunner.Executing, InArea, AbilityRunner.ChannelTicking);
            }
            // Expired entries are thrown away on the way, and the one returned is taken off the
            // queue, so each projectile coefficient is used at most once.
            while (BoltCoefficients.Count > 0)
            {
                KeyValuePair<float, float> bolt = BoltCoefficients.Dequeue();
                if (Time.time <= bolt.Value)
                {
                    return bolt.Key;
                }
            }
            return -1f;
        }

        [HarmonyPatch(typeof(HitData), "ApplyArmor")]
        [HarmonyPrefix]
        private static bool HitData_ApplyArmor(HitData __instance, float ac)
        {
            // Hits not handed over by ResolveIncoming, or with ArmorByLevel off, keep Valheim's
            // own armor.
            if (!ArmorByLevel || __instance != ArmorHit)
            {
                return true;
            }
            ArmorHit = null;
            LastMitigation = ArmorMitigation(ac, ArmorAttackerLevel);
            // Example: 67.6% mitigation keeps 0.324 of each physical type and of the generic
            // damage; elemental types are left to resistances.
            float keep = 1f - LastMitigation / 100f;
            HitData.DamageTypes d = __instance.m_damage;
            d.m_blunt *= keep;
            d.m_slash *= keep;
            d.m_pierce *= keep;
            d.m_chop *= keep;
            d.m_pickaxe *= keep;
            d.m_damage *= keep;
            __instance.m_damage = d;
            // Returning false skips Valheim's armor step for this hit.
            return false;
        }

        public static void Count(string side, AttackOutcome o)
        {
            // Missing keys start at 0, so the first call stores 1.
            string key = side + ":" + o;
            int n;
            Counts.TryGetValue(key, out n);
            Counts[key] = n + 1;
        }

        // A creature's hit on me: rolls the table and applies the outcome. False means
        // the hit was avoided and goes no further.
        public static bool ResolveIncoming(Player me, HitData hit)
        {
            // Player-on-player hits and hits with no attacker pass through untouched.
            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker is Player)
            {
                return true;
            }
            ArmorHit = hit;
            ArmorAttackerLevel = LevelOf(attacker);
            if (!IncomingOn)
            {
                return true;
            }
            StatSheet s = StatCalculator.Get(me);
            AttackOutcome outcome = Roll(Incoming(me, attacker, s, hit));
            LastIncoming = outcome;
            Count("in", outcome);
            switch (outcome)
            {
                case AttackOutcome.Miss:
                case AttackOutcome.Dodge:
                case AttackOutcome.Parry:
                    CombatText.Tag(me.GetCenterPoint() + Vector3.up * 0.6f,
                        outcome == AttackOutcome.Miss ? "Miss" : outcome.ToString(), Theme.TextDim);
                    // An avoided hit also loses its push, stagger and status effect, not just its
                    // damage.
                    hit.m_damage.Modify(0f);
                    hit.m_pushForce = 0f;
                    hit.m_staggerMultiplier = 0f;
                    hit.m_statusEffectHash = 0;
                    return false;
                case AttackOutcome.Block:
                {
                    float blockValue = ShieldBlockValue(me);
                    // Block value comes off blunt, slash and pierce together in proportion.
                    // Example: 40 physical and block value 15 keep 25 / 40 = 0.625 of each; other
                    // types pass unchanged.
                    float physical = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
                    if (physical > 0f)
                    {
                        float keep = Mathf.Max(0f, physical - blockValue) / physical;
                        hit.m_damage.m_blunt *= keep;
                        hit.m_damage.m_slash *= keep;
                        hit.m_damage.m_pierce *= keep;
                    }
                    CombatText.Tag(me.GetCenterPoint() + Vector3.up * 0.6f, "Block", Theme.TextDim);
                    return true;
                }
                case AttackOutcome.Crit:
                    // A creature's crit doubles every damage type of the hit.
                    hit.m_damage.Modify(2f);
                    return true;
                default:
                    return true;
            }
        }

        // Resistances on a hit: stepped against creatures with PartialResists, flat otherwise.
        public static void ApplyResistances(Player me, StatSheet s, HitData hit)
        {
            // With PartialResists off, or against players or hits without an attacker, resistances
            // apply flat through the stat calculator.
            Character attacker = hit?.GetAttacker();
            if (!PartialResists || attacker == null || attacker is Player)
            {
                StatCalculator.ApplyResistances(s, ref hit.m_damage);
                return;
            }
            int myLevel = LevelSync.CombatLevel(me);
            int theirLevel = LevelOf(attacker);
            // Each school rolls its own random number, so one hit can be resisted by different
            // steps per element.
            hit.m_damage.m_fire *= 1f - PartialResist(ResistMean(s, StatType.FireRes, myLevel, theirLevel), UnityEngine.Random.value) / 100f;
            hit.m_damage.m_frost *= 1f - PartialResist(ResistMean(s, StatType.FrostRes, myLevel, theirLevel), UnityEngine.Random.value) / 100f;
            hit.m_damage.m_lightning *= 1f - PartialResist(ResistMean(s, StatType.LightningRes, myLevel, theirLevel), UnityEngine.Random.value) / 100f;
            hit.m_damage.m_poison *= 1f - PartialResist(ResistMean(s, StatType.PoisonRes, myLevel, theirLevel), UnityEngine.Random.value) / 100f;
            hit.m_damage.m_spirit *= 1f - PartialResist(ResistMean(s, StatType.SpiritRes, myLevel, theirLevel), UnityEngine.Random.value) / 100f;
        }
    }
}

namespace ValheimMMO.Stats
{
    // the small words by a damage number: they say why it was small
    public static class HitTags
    {
        public const string Immune = "immune";
        public const string Resisted = "resisted";
        public const string Shield = "shield";
        public const string Armored = "armored";
        public const string TooStrong = "too strong";
        public const string Weak = "weak";

        /// <summary>
        /// A factor below 0.85, i.e. more than 15% taken off, is worth a word.
        /// </summary>
        private const float ReducedBelow = 0.85f;
        /// <summary>
        /// A level-gap factor below 0.8 gives "too strong".
        /// </summary>
        private const float GapBelow = 0.8f;
        /// <summary>
        /// Damage modifiers adding over 15% give "weak" when nothing reduced the hit.
        /// </summary>
        private const float WeakAbove = 1.15f;

        private static BepInEx.Configuration.ConfigEntry<bool> _on;
        public static bool On => _on == null || _on.Value;

        // What the last roll said, for tests.
        public static string LastTag;
        /// <summary>
        /// How many words were actually put on screen.
        /// </summary>
        public static int Shown;
        /// <summary>
        /// Only the last shown target, word and time are kept for the repeat check.
        /// </summary>
        private static int _lastTarget;
        private static string _lastShownTag;
        private static float _lastShownAt;

        // Turns the words on or off.
        public static void Toggle() { if (_on != null) _on.Value = !_on.Value; }

        public static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            _on = config.Bind("Hud", "HitTags", true,
                "A small word by your damage number when a hit does much less or more (resisted, shield, armored, too strong, weak)");
        }

        // How much of the damage survives the target's resistances, as a fraction of the
        // hit (1 = resisted nothing, 0 = Immune).
        public static float ModifierFactor(Character target, HitData hit)
        {
            // Example: 100 slash against a Resistant slash modifier gives 50 / 100 = 0.5; a hit
            // with no damage counts as 1.
            HitData.DamageModifiers mods = target.GetDamageModifiers();
            HitData.DamageTypes d = hit.m_damage;
            float total = d.GetTotalDamage();
            if (total <= 0f)
            {
                return 1f;
            }
            return (Part(d.m_blunt, mods.m_blunt) + Part(d.m_slash, mods.m_slash)
                + Part(d.m_pierce, mods.m_pierce) + Part(d.m_chop, mods.m_chop)
                + Part(d.m_pickaxe, mods.m_pickaxe) + Part(d.m_fire, mods.m_fire)
                + Part(d.m_frost, mods.m_frost) + Part(d.m_lightning, mods.m_lightning)
                + Part(d.m_poison, mods.m_poison) + Part(d.m_spirit, mods.m_spirit)) / total;
        }

        private static float Part(float damage, HitData.DamageModifier mod)
        {
            if (damage <= 0f)
            {
                return 0f;
            }
            // Immune and Ignore both drop the type to 0; a modifier not listed leaves it whole.
            switch (mod)
            {
                case HitData.DamageModifier.Resistant: return damage * 0.5f;
                case HitData.DamageModifier.VeryResistant: return damage * 0.25f;
                case HitData.DamageModifier.Weak: return damage * 1.5f;
                case HitData.DamageModifier.VeryWeak: return damage * 2f;
                case HitData.DamageModifier.Immune:
                case HitData.DamageModifier.Ignore:
                    return 0f;
                default: return damage;
            }
        }

        // The share of the hit the target's affix shield soaks, 0..1.
        public static float ShieldSoak(Character target, HitData hit)
        {
            // Example: a 30 point affix shield against a 100 damage hit soaks 0.3; a shield bigger
            // than the hit soaks all of it.
            float shield = Affixes.Shield(target);
            float total = hit.GetTotalDamage();
            if (shield <= 0f || total <= 0f)
            {
                return 0f;
            }
            return Mathf.Clamp01(shield / total);
        }

        // Armor share of the offered damage that the target's affix cuts away (0..1).
        public static float ArmorCut(Character target, HitData hit)
        {
            float total = hit.GetTotalDamage();
            if (total <= 0f)
            {
                return 0f;
            }
            AffixDef[] affixes = Affixes.Of(target);
            // Only the first "reinforced" affix counts. Example: amount 0.4 with 80 physical of a
            // 100 hit cuts 0.32.
            for (int i = 0; i < affixes.Length; i++)
            {
                if (affixes[i].id != "reinforced")
                {
                    continue;
                }
                HitData.DamageTypes d = hit.m_damage;
                float physical = d.m_blunt + d.m_slash + d.m_pierce + d.m_chop + d.m_pickaxe;
                return Mathf.Clamp01(affixes[i].amount) * physical / total;
            }
            return 0f;
        }

        // The word for this hit (or null): the worst reduction wins; weak only when
        // nothing reduced it.
        public static string Reason(Character target, HitData hit, float gapMult)
        {
            if (target == null || hit == null || hit.GetTotalDamage() <= 0f)
            {
                return null;
            }
            // worst tracks the lowest kept fraction so far; a later cause replaces the word only
            // when it keeps less. Example: resist 0.5 and shield keep 0.7 leave "resisted".
            string reason = null;
            float worst = 1f;

            float resist = ModifierFactor(target, hit);
            if (resist < ReducedBelow)
            {
                worst = resist;
                // Keeping 1% or less reads as immune rather than resisted.
                reason = resist <= 0.01f ? Immune : Resisted;
            }

            float shieldKeep = 1f - ShieldSoak(target, hit);
            if (shieldKeep < ReducedBelow && shieldKeep < worst)
            {
                worst = shieldKeep;
                reason = Shield;
            }

            float armorKeep = 1f - ArmorCut(target, hit);
            if (armorKeep < ReducedBelow && armorKeep < worst)
            {
                worst = armorKeep;
                reason = Armored;
            }

            if (gapMult < GapBelow && gapMult < worst)
            {
                worst = gapMult;
                reason = TooStrong;
            }
            // Weak looks only at damage modifiers and only when no reduction gave a word.
            if (reason == null && resist > WeakAbove)
            {
                reason = Weak;
            }
            return reason;
        }

        // One note for the hit: the same word on the same target is not repeated within
        // 0.4 seconds.
        public static void Note(Character target, HitData hit, float gapMult)
        {
            // Only hits on non-player targets get a word, and only with the HitTags setting on.
            if (!On || target == null || target.IsPlayer())
            {
                return;
            }
            string reason = Reason(target, hit, gapMult);
            // Set before the null check, so a hit with no word clears the last tag.
            LastTag = reason;
            if (reason == null)
            {
                return;
            }
            int id = target.GetInstanceID();
            // A different target or word shows at once; the same word on the same target shows
            // again after 0.4 seconds.
            if (id == _lastTarget && reason == _lastShownTag && Time.time - _lastShownAt < 0.4f)
            {
                return;
            }
            _lastTarget = id;
            _lastShownTag = reason;
            _lastShownAt = Time.time;
            Shown++;
            // The hit point is used unless it is the zero vector, then the target's center.
            Vector3 at = hit.m_point != Vector3.zero ? hit.m_point : target.GetCenterPoint();
            CombatText.Tag(at, reason, reason == Weak ? Theme.Good : Theme.TextDim);
        }
    }

    // Lowers the local player's incoming damage by their resistances, once per hit.
    [HarmonyPatch]
    internal static class Resistances
    {
        /// <summary>
        /// The last hit lowered, by Apply or by the prefix; compared by reference.
        /// </summary>
        private static HitData _lowered;

        // For a hit already in hand; marks it so the prefix doesn't lower it again.
        public static void Apply(Player local, HitData hit)
        {
            if (local == null || hit == null)
            {
                return;
            }
            // Apply uses the table's stepped resistances against creatures, while the prefix below
            // always applies them flat.
            CombatTable.ApplyResistances(local, StatCalculator.Get(local), hit);
            _lowered = hit;
        }

        private static MethodBase Target()
        {
            return AccessTools.Method(typeof(Character), "ApplyDamage");
        }

        [HarmonyPrepare]
        private static bool Prepare()
        {
            // If Character has no ApplyDamage, Harmony skips this patch.
            return Target() != null;
        }

        [HarmonyTargetMethod]
        private static MethodBase TargetMethod()
        {
            return Target();
        }

        [HarmonyPrefix]
        private static void Prefix(Character __instance, object[] __args)
        {
            // Only damage to the local player is lowered, and only when a first argument exists.
            if (__instance == null || __instance != Player.m_localPlayer || __args == null || __args.Length == 0)
            {
                return;
            }
            // The first argument is taken as the hit; a hit already marked is left alone.
            HitData hit = __args[0] as HitData;
            if (hit == null || hit == _lowered)
            {
                return;
            }
            StatCalculator.ApplyResistances(StatCalculator.Get(Player.m_localPlayer), ref hit.m_damage);
            _lowered = hit;
        }
    }
}
