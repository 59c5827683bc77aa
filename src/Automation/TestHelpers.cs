using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

// Small helpers the test commands (Automation/TestCommands*.cs) call by short names: each one
// answers from the plug-in's own systems, so a test reads the same numbers the game uses.
namespace ValheimMMO.Automation
{
    /// <summary>The boss cone test the dungeon bosses telegraph and hit with (DungeonEncounters.InCone): 7 m and 110° unless told.</summary>
    public static class BossAttacks
    {
        public static bool InCone(Vector3 from, Vector3 dir, Vector3 point, float radius = 7f, float angle = 110f)
            => Dungeons.DungeonEncounters.InCone(from, dir, radius, angle, point);
    }

    /// <summary>Character names as the save and the mail compare them: trimmed, case ignored.</summary>
    public static class WorldSave
    {
        public static bool SameName(string a, string b)
            => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Prefab names without what the game adds to an instance: "(Clone)" and a trailing " (n)".</summary>
    public static class MonsterIdentity
    {
        public static string StripInstanceId(string name)
        {
            if (string.IsNullOrEmpty(name)) return name ?? "";
            string s = name.Replace("(Clone)", "").Trim();
            int open = s.LastIndexOf(" (", StringComparison.Ordinal);
            if (open > 0 && s.EndsWith(")") && s.Substring(open + 2, s.Length - open - 3).All(char.IsDigit))
                s = s.Substring(0, open);
            return s.Trim();
        }
    }

    /// <summary>Quest XP along the real reward path.</summary>
    public static class QuestApi
    {
        /// <summary>Grants what a quest of <paramref name="level"/> worth one level of XP pays this player (level gap and scaling included).</summary>
        public static void GrantXp(Player p, int level)
        {
            if (p == null) return;
            var q = new Quests.QuestDef { level = Math.Max(1, level), minLevel = Math.Max(1, level), xpLevels = 1f };
            long xp = Quests.QuestManager.RewardXp(q, Core.ProgressionData.Get(p).Level);
            if (xp > 0) Progression.XpSystem.AddXp(p, xp, Progression.XpSource.Quest);
        }
    }

    /// <summary>Recipe keys as the game's known-recipe list holds them: letters, digits and '_' only.</summary>
    public static class GatekeeperKeys
    {
        public static string SanitizeKey(string name)
        {
            var sb = new StringBuilder();
            foreach (char c in name ?? "") sb.Append(c < 128 && (char.IsLetterOrDigit(c) || c == '_') ? c : '_');
            return sb.ToString();
        }
    }

    /// <summary>The gathering hover line the world shows over a gatherable item.</summary>
    public static class GatherHover
    {
        public static string LineFor(Player p, string item)
        {
            if (p == null || !Professions.Gathering.IsGatherable(item, out Professions.GatherProfession g)) return null;
            if (!Professions.Gathering.Knows(p, g)) return g + " (not learned)";
            float skill = Professions.Gathering.Skill(p, g);
            float need = Professions.Gathering.SkillOf(item);
            Professions.SkillColor color = Professions.ProfessionData.ColorOf(skill, need);
            return string.Format("<color={0}>{1} {2:0}</color>", Professions.ProfessionData.HexOf(color), g, need);
        }
    }

    /// <summary>The dungeon-run role of an interior object, its room, and whether it is a captive to free.</summary>
    public static class DungeonSystemsServer
    {
        public static string RoleOf(ZDO z)
        {
            if (z == null) return "";
            if (z.GetString(Dungeons.DungeonMobs.BossKey, "").Length > 0) return "boss";
            if (IsPrisoner(z)) return "prisoner";
            if (z.GetString(Dungeons.DungeonMobs.PackKey, "").Length > 0) return "pack";
            return "trash";
        }

        public static string RoomAt(Raids.VaultLayout layout, ZDO z, int copy)
            => layout == null || z == null ? null : Raids.RaidDefs.RoomAt(layout, copy, z.GetPosition())?.id;

        public static bool IsPrisoner(ZDO z) => z != null && z.GetString(Quests.QuestCompanion.KeyBound, "").Length > 0;
    }
}
