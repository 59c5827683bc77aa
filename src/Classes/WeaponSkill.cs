using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Stats;
using ValheimMMO.World;

namespace ValheimMMO.Classes
{
    /// <summary>
    /// Weapon skills kept in the player's custom data, capped by the character's level
    /// (CapAt). A hit on a monster may raise the skill of the weapon used by one point; the
    /// further below the cap, the likelier. Weapon tooltips show the skill against its cap.
    /// </summary>
    [HarmonyPatch]
    public static class WeaponSkill
    {
        /// <summary>
        /// Stored as text such as "Swords:20,Axes:15"; see Write.
        /// </summary>
        public const string Key = "ValheimMMO.WeaponSkill";

        /// <summary>The weapon skills tracked here.</summary>
        static readonly Skills.SkillType[] Types =
        {
            Skills.SkillType.Swords, Skills.SkillType.Axes, Skills.SkillType.Polearms, Skills.SkillType.Clubs,
            Skills.SkillType.Knives, Skills.SkillType.Spears, Skills.SkillType.Bows, Skills.SkillType.Unarmed,
            Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic, Skills.SkillType.Pickaxes,
        };

        /// <summary>When set, every eligible hit gains a point (tests).</summary>
        public static bool TestAlwaysGain;

        public static bool Counts(Skills.SkillType skill) => Types.Contains(skill) || QuarterstaffSkill.Is(skill);

        /// <summary>
        /// A level below 1 counts as 1, and the cap is at least 1.
        /// </summary>
        public static int CapAt(int level) => Mathf.Max(1, Leveling.SkillPerLevel * Mathf.Max(1, level));

        /// <summary>
        /// Cap follows LevelSync.CombatLevel, while Raw, Set, FillToCap and OnSwing use
        /// ProgressionData's level.
        /// </summary>
        public static int Cap(Player p) => CapAt(LevelSync.CombatLevel(p));

        /// <summary>
        /// The parsed skill table, cached per player and saved text: the text itself is a
        /// complete cache key.
        /// </summary>
        static Player _cacheFor;
        static string _cacheText;
        static Dictionary<Skills.SkillType, int> _cache;

        static Dictionary<Skills.SkillType, int> Read(Player p)
        {
            // A missing key reads as an empty table.
            p.m_customData.TryGetValue(Key, out string text);
            // A cache hit returns the cached dictionary itself, so callers that change the table
            // copy it first, as OnLevelUp and Set do.
            if (p == _cacheFor && text == _cacheText && _cache != null) return _cache;

            var d = new Dictionary<Skills.SkillType, int>();
            foreach (string part in (text ?? "").Split(','))
            {
                int sep = part.IndexOf(':');
                // Entries without a colon, or starting with one, are skipped.
                if (sep <= 0) continue;
                // Enum.TryParse is case-sensitive and also accepts a numeric name. If a skill
                // appears twice, the last value wins.
                if (Enum.TryParse(part.Substring(0, sep), out Skills.SkillType name) &&
                    int.TryParse(part.Substring(sep + 1), System.Globalization.NumberStyles.Integer,
                                 System.Globalization.CultureInfo.InvariantCulture, out int v))
                {
                    d[name] = v;
                }
                else if (int.TryParse(part.Substring(0, sep), out int id) && int.TryParse(part.Substring(sep + 1), out int id2))
                    d[(Skills.SkillType)id] = id2;
            }
            _cacheFor = p; _cacheText = text; _cache = d;
            return d;
        }
        static void Write(Player p, Dictionary<Skills.SkillType, int> d)
        {
            // Entries are ordered by enum value so one table always gives the same text; a value
            // outside the enum is written as its number.
            p.m_customData[Key] = string.Join(",", d.OrderBy(kv => (int)kv.Key)
                .Select(kv => (Enum.IsDefined(typeof(Skills.SkillType), kv.Key) ? kv.Key.ToString() : ((int)kv.Key).ToString(System.Globalization.CultureInfo.InvariantCulture)) + ":" +
                              kv.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // Forces the next Read to parse the new text.
            _cacheFor = null;
        }

        /// <summary>
        /// On a level-up, seeds every missing weapon skill of the character's class (and Unarmed)
        /// at the previous level's cap, so a level-up never takes points away.
        /// </summary>
        public static void OnLevelUp(Player p, int oldLevel)
        {
            if (p == null || !Leveling.WeaponSkills) return;

            // The table is copied because Read may hand back the shared cached table.
            var d = new Dictionary<Skills.SkillType, int>(Read(p));
            ClassDef def = ClassRegistry.Of(p);
            bool changed = false;
            // Without a class, every tracked skill is seeded; with one, the class's counted
            // weapons are. Unarmed is always included, and existing entries are never touched.
            foreach (Skills.SkillType s in (def == null ? Types : def.Weapons.Where(Counts)).Concat(new[] { Skills.SkillType.Unarmed }))
            {
                // An unseeded skill read as the old level's cap, so saving that value keeps it
                // there instead of letting it jump to the new cap.
                if (!d.ContainsKey(s)) { d[s] = CapAt(oldLevel); changed = true; }
            }
            if (changed) Write(p, d);
        }

        /// <summary>The saved value, or the current level's cap when none is saved.</summary>
        public static int Raw(Player p, Skills.SkillType skill)
        {
            if (p == null || !Counts(skill)) return 0;
            // With no saved entry, a skill reads as the full cap of the current level. So OnSwing
            // never raises an unseeded skill, and FillToCap leaves it alone.
            return Read(p).TryGetValue(skill, out int v) ? v : CapAt(ProgressionData.Get(p).Level);
        }

        /// <summary>The raw value clamped to the level's cap.</summary>
        public static int Effective(Player p, Skills.SkillType skill)
        {
            if (p == null || !Counts(skill)) return 0;
            int cap = Cap(p);
            // With weapon skills turned off, every counted skill sits at its cap.
            if (!Leveling.WeaponSkills) return cap;
            return Mathf.Min(cap, Raw(p, skill));
        }

        public static int Short(Player p, Skills.SkillType skill)
        {
            if (!Counts(skill)) return 0;
            // Never negative.
            return Mathf.Max(0, Cap(p) - Effective(p, skill));
        }

        /// <summary>Writes the level key, clamped to the per-level cap (set-level must not exceed it).</summary>
        public static void Set(Player p, Skills.SkillType skill, int value)
        {
            if (p == null || !Counts(skill)) return;
            var d = new Dictionary<Skills.SkillType, int>(Read(p));
            // Held to 0..cap of the current level, so -3 becomes 0.
            d[skill] = Mathf.Clamp(value, 0, CapAt(ProgressionData.Get(p).Level));
            Write(p, d);
        }

        /// <summary>Raises every saved skill to the level's cap.</summary>
        public static void FillToCap(Player p)
        {
            if (p == null) return;
            int cap = CapAt(ProgressionData.Get(p).Level);
            // Only skills already saved are raised; the others already read as the cap.
            var d = Read(p).Keys.ToDictionary(k => k, _ => cap);
            Write(p, d);
        }

        /// <summary>The chance a hit raises a skill that is <paramref name="shortBy"/> below its cap.</summary>
        public static float GainChance(int shortBy)
        {
            // A skill at or above its cap never gains. Otherwise the chance is SkillGainBase +
            // SkillGainPerPoint × shortBy, held to 0..1.
            if (shortBy > 0) return Mathf.Clamp01(Leveling.SkillGainBase + Leveling.SkillGainPerPoint * shortBy);
            return 0f;
        }

        /// <summary>Gain diagnostic: rolls that landed and points actually added.</summary>
        public static int Gains { get; private set; }

        /// <summary>
        /// One hit on a monster with the weapon whose skill is <paramref name="skill"/>: below the
        /// cap, a roll on GainChance raises it by one point.
        /// </summary>
        public static void OnSwing(Player p, Character target, Skills.SkillType skill)
        {
            if (!Leveling.WeaponSkills || p == null || target == null || target.IsPlayer() || !Counts(skill)) return;
            // Tamed and summoned creatures raise nothing. With the XP table on, neither do targets
            // that give no XP at this level gap.
            if (target.IsTamed() || MobLevels.IsSummoned(target)) return;
            int gap = MobLevels.EffectiveLevel(target) - LevelSync.CombatLevel(p);
            if (Leveling.XpTable && Leveling.XpFactor(gap) <= 0f) return;

            int cur = Raw(p, skill);
            int cap = CapAt(ProgressionData.Get(p).Level);
            if (cur >= cap) return;
            // Random.value lies in 0..1, so the roll succeeds with the GainChance probability.
            if (!TestAlwaysGain && UnityEngine.Random.value >= GainChance(cap - cur)) return;

            Set(p, skill, cur + 1);
            Gains++;
            // A gain is announced only every fifth point and on reaching the cap, so 19 to 20
            // shows and 20 to 21 doesn't.
            if (cur + 1 >= cap || (cur + 1) % 5 == 0)
                p.Message(MessageHud.MessageType.TopLeft,
                    string.Format("<color=#9fc6ff>Your {0} skill rose to {1} / {2}</color>", Proficiency.TypeName(skill), cur + 1, cap));
        }

        /// <summary>Every hit the local player lands counts as a swing.</summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPostfix]
        static void Character_Damage(Character __instance, HitData hit)
        {
            Player p = Player.m_localPlayer;
            if (p == null || hit == null || __instance == p || Combat.RawDamage || DamageCapture.Active) return;
            // Only hits whose attacker is the local player count.
            if (hit.GetAttacker() != p) return;
            OnSwing(p, __instance, hit.m_skill);
        }

        /// <summary>Shows the weapon's skill against its cap on the tooltip of a usable weapon.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        static void ItemData_GetTooltip(ItemDrop.ItemData item, ref string __result)
        {
            Player p = Player.m_localPlayer;
            if (!Leveling.WeaponSkills || p == null || item == null || !item.IsWeapon() || !Counts(item.m_shared.m_skillType)) return;
            var need = Proficiency.Check(p, item);
            if (need != default) return;
            // Amber while the skill is below its cap, grey once it is full.
            Skills.SkillType type = item.m_shared.m_skillType;
            // Effective is held to the cap, so the tooltip never shows more than the cap.
            int cur = Effective(p, type), cap = Cap(p);
            string fact = cur >= cap
                ? $"Weapon skill ({Proficiency.TypeName(type)}): {cur} / {cap}"
                : $"Weapon skill ({Proficiency.TypeName(type)}): {cur} / {cap}, fight with {Proficiency.TypeName(type)} to raise it (low skill misses and glances more)";
            __result = __result + "\n<color=" + (cur >= cap ? "#9d9d9d" : "#ffb347") + ">" + fact + "</color>";
        }
    }
}
