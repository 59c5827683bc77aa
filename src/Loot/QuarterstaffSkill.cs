using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using ValheimMMO.Core;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// The Quarterstaff skill: a skill of its own for staves (registered with Jotunn under
    /// "valheimmmo.quarterstaff"), which used to train Elemental Magic. Its record is a plain
    /// Skills record; a character made before it existed gets its Elemental Magic level copied
    /// over once (marked in custom data).
    /// </summary>
    [HarmonyPatch]
    public static class QuarterstaffSkill
    {
        public const string Identifier = "valheimmmo.quarterstaff";
        public const string KeyMigrated = "ValheimMMO.QuarterstaffSkill";

        /// <summary>The skill type Jotunn gives the identifier: the absolute stable hash of it.</summary>
        public static readonly Skills.SkillType Type = (Skills.SkillType)Math.Abs(Identifier.GetStableHashCode());

        private static bool _registered;

        public static void Register()
        {
            if (_registered) return;
            _registered = true;
            var icon = Headless.Is ? null : Classes.Icons.Get("quarterstaff/skill");
            SkillManager.Instance.AddSkill(new SkillConfig
            {
                Identifier = Identifier,
                Name = "Quarterstaff",
                Description = "Fighting with staves and quarterstaves: raises their damage.",
                Icon = icon,
                IncreaseStep = 1f,
            });
        }

        public static bool Is(Skills.SkillType t) => t == Type;

        /// <summary>Skills a caster's weapon trains: the magic schools and the quarterstaff.</summary>
        public static bool IsCasterWeaponSkill(Skills.SkillType t)
            => t == Type || t == Skills.SkillType.ElementalMagic || t == Skills.SkillType.BloodMagic;

        /// <summary>The skill's record in this set, made if the character has none yet.</summary>
        public static Skills.Skill Record(Skills skills, Skills.SkillType t)
            => Traverse.Create(skills).Method("GetSkill", new object[] { t }).GetValue<Skills.Skill>();

        public static float Level(Skills skills, Skills.SkillType t) => skills == null ? 0f : Record(skills, t).m_level;

        /// <summary>Sets the Quarterstaff record's level and progress.</summary>
        public static void SetLevel(Skills skills, float level, float accumulator)
        {
            Skills.Skill s = Record(skills, Type);
            s.m_level = Math.Max(0f, Math.Min(100f, level));
            s.m_accumulator = Math.Max(0f, accumulator);
        }

        public static bool Migrated(Player p) => p != null && p.m_customData.ContainsKey(KeyMigrated);

        /// <summary>
        /// Once per character: the Quarterstaff level starts from the Elemental Magic level staves
        /// trained before. False when it already ran.
        /// </summary>
        public static bool Migrate(Player p)
        {
            if (p == null || Migrated(p)) return false;
            Skills skills = p.GetSkills();
            float elemental = Level(skills, Skills.SkillType.ElementalMagic);
            if (elemental > Level(skills, Type)) SetLevel(skills, elemental, 0f);
            p.m_customData[KeyMigrated] = "1";
            Plugin.Log.LogInfo($"Quarterstaff: {p.GetPlayerName()} starts at {Level(skills, Type):0.#} (from Elemental Magic)");
            return true;
        }

        [HarmonyPatch(typeof(Player), "OnSpawned"), HarmonyPostfix]
        private static void Player_OnSpawned(Player __instance)
        {
            if (__instance == Player.m_localPlayer) Migrate(__instance);
        }
    }
}
