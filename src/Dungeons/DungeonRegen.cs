using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Classes;

namespace ValheimMMO.Dungeons
{
    /// Inside a dungeon, out of combat, current health comes from consumables
    /// (food, resting foods, meads, healers), not a bare innate trickle.
    ///
    /// It is a proposal, not a balance. Default 1 (off): nothing changes until
    /// the factor is lowered.
    ///
    /// Only health regen is scaled here; Mana regen is left alone.
    [HarmonyPatch]
    public static class DungeonRegen
    {
        static ConfigEntry<float> _factor;

        public static void Bind(ConfigFile config)
        {
            _factor = ValheimMMO.Core.ServerConfig.Bind(config, "Dungeons", "OutOfCombatRegen",
                1f,
                "Inside a dungeon: passive health (food) and out-of-combat Mana regeneration times this (0.1-1). 1 = off (default). A proposal: e.g. 0.5 makes food, meads and healers the recovery between pulls (it changes class balance)");
        }

        public static float Factor
        {
            // Without a bound entry the factor is 1, meaning off. Configured values are clamped to
            // 0.1–1.
            get { return _factor != null ? Mathf.Clamp(_factor.Value, 0.1f, 1f) : 1f; }
        }

        /// Deep inside a run (the instance height band).
        public static bool Inside(Player p)
        {
            // Either above the run height threshold, or the local player while the client reports
            // being in a run.
            return p != null && (p.transform.position.y > 950f ||
                (p == Player.m_localPlayer && DungeonSystemsClient.InRun));
        }

        /// The multiplier for a player's regen: the factor when out of combat
        /// inside a dungeon, otherwise 1. Used by the SEMan hook below.
        public static float For(Player p, bool outOfCombat)
        {
            // Returns 1 unless the factor is below about 1 and the player is both out of combat
            // and inside. With a factor of 0.5 in those conditions it returns 0.5.
            return Factor >= 0.999f || !outOfCombat || !Inside(p) ? 1f : Factor;
        }

        /// Scales the local player's health regen multiplier.
        [HarmonyPatch(typeof(SEMan), "ModifyHealthRegen")]
        [HarmonyPostfix]
        static void SEMan_ModifyHealthRegen(Character ___m_character, ref float regenMultiplier)
        {
            // Values within 0.001 of 1 count as off and skip all work.
            if (Factor >= 0.999f) return;
            if (!(___m_character is Player p) || p != Player.m_localPlayer) return;
            // The factor multiplies whatever other modifiers already set. A multiplier of 1.5 with
            // a factor of 0.5 becomes 0.75.
            regenMultiplier *= For(p,
                ClassResource.OutOfCombat);
        }
    }
}
