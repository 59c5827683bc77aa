// Stand-in for Jotunn's SkillManager (skills added by plug-ins: the Quarterstaff skill, its name and text).
using System;
using System.Collections.Generic;
using Jotunn.Configs;

namespace Jotunn.Managers
{
    public class SkillManager
    {
        private static SkillManager _instance;
        public static SkillManager Instance => _instance ??= new SkillManager();

        private readonly Dictionary<Skills.SkillType, Skills.SkillDef> _skills = new Dictionary<Skills.SkillType, Skills.SkillDef>();

        /// <summary>Adds a skill under the type its identifier hashes to (the absolute stable hash), and returns that type.</summary>
        public Skills.SkillType AddSkill(SkillConfig config)
        {
            var type = (Skills.SkillType)Math.Abs((config.Identifier ?? "").GetStableHashCode());
            _skills[type] = new Skills.SkillDef
            {
                m_skill = type,
                m_icon = config.Icon,
                m_description = config.Description ?? "",
                m_increseStep = config.IncreaseStep,
            };
            // Its name and text, under the game's tokens for the skill.
            Localization.instance.AddWord("skill_" + (int)type, config.Name ?? "");
            Localization.instance.AddWord("skill_" + (int)type + "_description", config.Description ?? "");
            return type;
        }

        /// <summary>The skill added under that type, or null.</summary>
        public Skills.SkillDef GetSkill(Skills.SkillType skillType) => _skills.TryGetValue(skillType, out var def) ? def : null;
    }
}
