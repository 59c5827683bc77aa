using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Classes
{
    /// <summary>Stops block and crouch cancels from chaining combos: a swing started while the player is blocking or crouching drops its previous attack, so it starts a new combo.</summary>
    [HarmonyPatch]
    public static class AttackCancelGuard
    {
        /// <summary>The rule's config entry; on by default.</summary>
        static ConfigEntry<bool> _on;
        /// <summary>How many swings have had their combo reset since start-up.</summary>
        public static int Reset;

        /// <summary>Binds the rule under Combat.</summary>
        public static void Bind(ConfigFile config)
        {
            // The rule is on by default.
            _on = ValheimMMO.Core.ServerConfig.Bind(config, "Combat", "NoAnimationCancel", true,
                "A swing started while blocking or crouched starts a new combo (no block or sneak cancel chaining the stronger hits)");
        }

        /// <summary>High-priority prefix on Attack.Start: clears the previous attack when the player is blocking or crouching.</summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        static void Attack_Start(Humanoid character, ref Attack previousAttack)
        {
            // Before Bind runs, _on is null and the rule counts as on.
            if (previousAttack == null || (_on != null && !_on.Value)) return;
            Player p = character as Player;
            // Only players are affected, so creature combos chain as before.
            if (p == null || (!p.IsBlocking() && !p.IsCrouching())) return;
            // Assigning to the ref argument replaces what Attack.Start receives. The First
            // priority makes later prefixes see the cleared value too.
            previousAttack = null;
            Reset++;
        }
    }
}
