using System;
using ValheimMMO.Config;
using ValheimMMO.Dungeons;
using UnityEngine;

namespace ValheimMMO.Progression
{
    /// <summary>
    /// Curva de XP por nível e XP por abate. O custo de cada nível vem de
    /// fator × nível^expoente (config); cada nível concede
    /// <c>PointsPerLevel</c> pontos, conforme a config.
    /// </summary>
    public static class LevelCurve
    {
        // O nível máx. mora na config (Progression.MaxLevel). XpToNext e
        // TotalXpForLevel respeitam o teto atual: subir o MaxLevel estende a
        // curva sem alteração em código.

        /// <summary>
        /// XP necessário para sair de <paramref name="level"/> para <paramref name="level"/> + 1.
        /// Níveis abaixo de 1 contam como 1. No nível máximo retorna 0 (nenhum XP adiante).
        /// </summary>
        public static long XpToNext(int level)
        {
            if (level < 1) level = 1;
            if (level >= ModConfig.MaxLevel.Value) return 0;

            return (long)Math.Round(
                ModConfig.XpCurveFactor.Value * Math.Pow(level, ModConfig.XpCurveExponent.Value));
        }

        /// <summary>XP total acumulado para alcançar o nível informado (1 → 0).</summary>
        public static long TotalXpForLevel(int level)
        {
            long total = 0;
            for (int i = 1; i < level; i++)
                total += XpToNext(i);
            return total;
        }

        /// <summary>Pontos concedidos ao subir para <paramref name="level"/>.</summary>
        public static int PointsGrantedAt(int level)
        {
            return Math.Max(0, (level - 1) * ModConfig.PointsPerLevel.Value);
        }

        /// <summary>
        /// XP recompensado por matar <paramref name="victim"/>. Escala por poder (max
        /// health), bonifica níveis estrela, e multiplica bosses (o de dungeon à parte).
        /// </summary>
        public static long XpForKill(Character victim)
        {
            if (victim == null) return 0;

            float maxHealth = 0f;
            try { maxHealth = victim.GetMaxHealth(); } catch { }
            if (maxHealth <= 0f)
                maxHealth = victim.GetMaxHealthBase();
            if (maxHealth <= 0f) return 0;

            int creatureLevel = Math.Max(0, victim.GetLevel() - 1);
            double starBonus = 1.0 + ModConfig.XpStarBonus.Value * creatureLevel;

            double bossBonus = 1.0;
            if (victim.IsBoss())
                bossBonus = DungeonBosses.IsDungeonBoss(victim, out _)
                    ? ModConfig.XpDungeonBossMultiplier.Value
                    : ModConfig.XpBossMultiplier.Value;

            return (long)Math.Ceiling(
                ModConfig.XpKillFactor.Value * Math.Pow(maxHealth, ModConfig.XpKillExponent.Value)
                * starBonus * bossBonus);
        }
    }
}
