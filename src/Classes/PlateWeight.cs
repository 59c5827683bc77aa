using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Stats;

namespace ValheimMMO.Classes
{
    /// <summary>
    /// Each plate piece worn slows you and slows your stamina regeneration.
    ///
    /// Movement is taken in StatSheet, before it becomes the speed factor. Stamina
    /// regeneration is taken at the point the game scales it; what gets taken off
    /// is a fraction of it rather than a fixed number.
    /// </summary>
    [HarmonyPatch]
    public static class PlateWeight
    {
        private static ConfigEntry<float> _move;
        private static ConfigEntry<float> _stamina;

        public static void Bind(ConfigFile config)
        {
            _move = ServerConfig.Bind(config, "Armor", "PlateMovementPerPiece", 0.5f,
                "Movement speed (%) each worn plate piece costs (0 to 10)");
            _stamina = ServerConfig.Bind(config, "Armor", "PlateStaminaRegenPerPiece", 1f,
                "Stamina regeneration (%) each worn plate piece costs (0 to 20)");
        }

        /// <summary>
        /// With no bound entry this falls back to 0.5, and any value is held to 0..10; at 0.5 four
        /// plate pieces take 2 off MoveSpeed.
        /// </summary>
        public static float MovementPerPiece
        {
            get { return Mathf.Clamp(_move?.Value ?? 0.5f, 0f, 10f); }
        }

        public static float StaminaPerPiece
        {
            // With no bound entry this falls back to 1, and any value is held to 0..20 percent per
            // piece.
            get { return Mathf.Clamp(_stamina?.Value ?? 1f, 0f, 20f); }
        }

        /// <summary>How many plate pieces are worn.</summary>
        public static int PiecesWorn(Player p)
        {
            if (p == null || !ArmorWeights.Enabled)
                return 0;

            int n = 0;
            foreach (var it in p.GetInventory().GetEquippedItems())
                if (ArmorWeights.IsWeighted(it) && ArmorWeights.Of(it) == ArmorWeight.Plate)
                    n++;

            // Pieces worn outside the equipped slots count too.
            foreach (var it in ArmorPieces.AllWorn(p))
                if (it != null && !it.m_equipped && ArmorWeights.Of(it) == ArmorWeight.Plate)
                    n++;

            return n;
        }

        public static void AddStats(Player p, StatSheet total)
        {
            int pieces = PiecesWorn(p);
            // Only the local player's count is kept, for the stamina patch to reuse.
            if (p == Player.m_localPlayer)
                _localPieces = pieces;

            if (pieces > 0)
                total[StatType.MoveSpeed] -= pieces * MovementPerPiece;
        }

        /// <summary>
        /// The pieces on the local player, kept from the last stat pass so the
        /// stamina patch does not walk the inventory on each call.
        /// </summary>
        private static int _localPieces;

        [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
        [HarmonyPostfix]
        private static void SEMan_ModifyStaminaRegen(Character ___m_character, ref float staminaMultiplier)
        {
            if (!(___m_character is Player p))
                return;

            // The local player uses the count kept from the last stat pass, or none while
            // StatCalculator has nothing for it; other players are counted on each call.
            int pieces = p == Player.m_localPlayer
                ? (StatCalculator.Get(p) == null ? 0 : _localPieces)
                : PiecesWorn(p);

            if (pieces > 0)
                staminaMultiplier *= Math.Max(0f, 1f - pieces * StaminaPerPiece / 100f);
        }
    }
}
