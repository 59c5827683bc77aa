// Stand-in for Jotunn's SkillManager (skills added by plug-ins). The plug-in adds none through it.
namespace Jotunn.Managers
{
    public class SkillManager
    {
        private static SkillManager _instance;
        public static SkillManager Instance => _instance ??= new SkillManager();

        /// <summary>The skill added under that type; null, as none are added.</summary>
        public Skills.SkillDef GetSkill(Skills.SkillType skillType) => null;
    }
}
