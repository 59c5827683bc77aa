using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;

namespace ValheimMMO.Combat
{
    /// <summary>
    /// Arquearia: ajusta os ataques de arcos e bestas já carregados no `ObjectDB`.
    /// Os valores vêm do `ModConfig`: custo de stamina, velocidade do projétil, tempo
    /// de puxar a corda do arco, dreno de stamina ao segurar a corda, tempo de recarga
    /// da besta e dano.
    ///
    /// `m_attack` e `m_secondaryAttack` são escalados os dois, então a proporção
    /// entre o tiro normal e o secundário continua a mesma.
    /// </summary>
    internal static class BowTweaks
    {
        /// <summary>
        /// Instance IDs of item prefabs already scaled, kept for the whole session so repeated
        /// ObjectDB.Awake or CopyOtherDB calls never scale the same prefab twice.
        /// </summary>
        private static readonly HashSet<int> Applied = new HashSet<int>();

        /// <summary>
        /// Runs after both ObjectDB.Awake and CopyOtherDB; returns at once when the feature is off
        /// or the database is null, and only logs when at least one bow or crossbow was newly
        /// adjusted.
        /// </summary>
        internal static void ApplyAll(ObjectDB db)
        {
            if (!ModConfig.BowTweaksEnabled.Value || db == null) return;
            int bows = 0, crossbows = 0;
            foreach (GameObject go in db.m_items)
            {
                if (go == null) continue;
                // Entries without an ItemDrop, item data or shared data are skipped rather than
                // throwing.
                ItemDrop.ItemData.SharedData sh = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (sh == null) continue;

                bool isBow = sh.m_skillType == Skills.SkillType.Bows;
                bool isCrossbow = sh.m_skillType == Skills.SkillType.Crossbows;
                if (!isBow && !isCrossbow) continue;

                // Escalar é MULTIPLICATIVO em cima dos campos do SharedData: cada prefab
                // só é ajustado uma vez, senão os valores seriam multiplicados de novo a
                // cada chamada.
                if (!Applied.Add(go.GetInstanceID())) continue;

                // `m_attack` E `m_secondaryAttack`.
                Scale(sh.m_attack, isBow);
                Scale(sh.m_secondaryAttack, isBow);

                // Dano da arma: SÓ `m_damages` e `m_damagesPerLevel`.
                float dmgMult = ModConfig.BowDamageMultiplier.Value;
                // A multiplier of 1 would change nothing, so the damage tables are left untouched
                // in that case.
                if (!Mathf.Approximately(dmgMult, 1f))
                {
                    sh.m_damages.Modify(dmgMult);
                    sh.m_damagesPerLevel.Modify(dmgMult);
                }

                if (isBow) bows++; else crossbows++;
            }
            if (bows + crossbows > 0)
                Plugin.Log.LogInfo($"[Arquearia] Ajustes aplicados a {bows} arco(s) e {crossbows} besta(s).");
        }

        /// <summary>
        /// Multiplies the fields in place, so a factor of 0.5 on a stamina cost of 10 leaves 5; a
        /// null attack is ignored.
        /// </summary>
        private static void Scale(Attack attack, bool isBow)
        {
            if (attack == null) return;
            attack.m_attackStamina *= ModConfig.BowAttackStaminaMultiplier.Value;
            attack.m_projectileVel *= ModConfig.BowProjectileSpeedMultiplier.Value;
            // Minimum and maximum projectile speed share one factor, keeping the spread of launch
            // speeds in the same proportion.
            attack.m_projectileVelMin *= ModConfig.BowProjectileSpeedMultiplier.Value;

            // Arco: corda mais lenta — só no ataque que realmente puxa a corda.
            if (isBow && attack.m_bowDraw)
            {
                attack.m_drawDurationMin *= ModConfig.BowDrawTimeMultiplier.Value;
                // Preço de manter a corda puxada.
                attack.m_drawStaminaDrain *= ModConfig.BowDrawStaminaMultiplier.Value;
            }

            // Besta: tempo de recarga.
            if (!isBow)
                attack.m_reloadTime *= ModConfig.CrossbowReloadMultiplier.Value;
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_BowPatch
    {
        /// <summary>
        /// Postfix so the scaling runs only once the game has filled m_items.
        /// </summary>
        private static void Postfix(ObjectDB __instance) => BowTweaks.ApplyAll(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_BowPatch
    {
        /// <summary>
        /// Also runs after CopyOtherDB, because that path fills the database without Awake; the
        /// Applied set stops a double scale.
        /// </summary>
        private static void Postfix(ObjectDB __instance) => BowTweaks.ApplyAll(__instance);
    }
}
