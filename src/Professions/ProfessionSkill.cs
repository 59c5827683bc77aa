using UnityEngine;
using ValheimMMO.Progression;

namespace ValheimMMO.Professions
{
    /// <summary>
    /// The color/skill-up engine: color from skill minus recipe skill, chance from the table,
    /// gains clamped to the character's rank cap.
    /// </summary>
    public static class ProfessionSkill
    {
        /// <summary>Last roll, for the caller's message.</summary>
        public static SkillColor LastColor;
        /// <summary>
        /// Written only once the profession is known. An earlier return leaves the previous roll's
        /// values in place.
        /// </summary>
        public static bool LastWon;
        public static float LastChance;

        /// <summary>When set, SkillUp's recipe skill comes from here instead of the caller's.</summary>
        public static float? ForceRecipeSkill;

        /// <summary>Whether the player's profession rank lets them craft the item, by the same gate the crafting prefix enforces.</summary>
        public static bool CraftableByRank(string itemPrefab, Player p, bool quiet)
        {
            string profession = Crafting.GateOf(itemPrefab, out int minSkill);
            if (profession == null) return true;
            if (p == null) return false;
            bool ok = Crafting.Knows(p, profession) && Crafting.Skill(p, profession) >= minSkill;
            if (!ok && !quiet) p.Message(MessageHud.MessageType.Center, $"Requires {profession} {minSkill}");
            return ok;
        }

        public static bool SkillUp(Player p, string profession, float recipeSkill, float factor = 1f)
        {
            return SkillUp(p, profession, recipeSkill, factor, out _);
        }
        public static bool SkillUp(Player p, string profession, float recipeSkill, float factor, out SkillColor color)
        {
            color = SkillColor.Gray;
            // Applied before any other check and overrides every caller while set.
            if (ForceRecipeSkill.HasValue) recipeSkill = ForceRecipeSkill.Value;
            if (p == null || string.IsNullOrEmpty(profession)) return false;
            if (!Crafting.Knows(p, profession)) return false;
            float skill = Crafting.Skill(p, profession);
            color = ProfessionData.ColorOf(skill, recipeSkill);
            float chance = ProfessionData.ChanceOf(color);
            LastColor = color;
            LastChance = chance;
            LastWon = chance > 0f && Random.value < chance;
            if (!LastWon) return false;
            // For example, gain 1, factor 2 and a Saga factor of 1.5 give 3.
            float raw = ProfessionData.GainPerUp * factor * Saga.SkillGainFactor(p);
            // Two caps: the rank cap inside Gain and the top of the scale, which is 100 for
            // professions without ranks.
            float newSkill = Mathf.Min(ProfessionData.MaxOf(profession), ProfessionRanks.Gain(p, profession, skill, raw));
            // A capped gain writes nothing and reports false.
            if (newSkill <= skill) return false;
            Crafting.SetSkill(p, profession, newSkill);
            // Shown only when a whole number is crossed. For example, 74.6 to 75.1 shows 75.
            if (Mathf.FloorToInt(newSkill) > Mathf.FloorToInt(skill))
                p.Message(MessageHud.MessageType.TopLeft, string.Format(
                    "<color=#7fd4ff>{0} {1}</color>", Crafting.Label(profession), Mathf.FloorToInt(newSkill)), 0, null);
            return true;
        }
    }
}
