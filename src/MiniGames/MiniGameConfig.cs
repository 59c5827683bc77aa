/*
 * Binds the [MiniGames] config section and exposes its values as static properties, each read
 * layering three sources: an Override field when set, else the bound config entry, else a
 * hard-coded default. The defaults also apply before Bind has run, because each entry is still
 * null and the null-conditional falls through. Override.Reset returns every property to the config
 * reading and also empties MgRandom's forced dice queue and wobble, so one call clears both kinds
 * of test seam.
 */
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.MiniGames
{
    /// <summary>Config binding and reads for the mini-games. The games themselves never touch BepInEx.</summary>
    public static class MiniGameConfig
    {
        // ==========================================================================================
        // Config: the [MiniGames] section.
        // ==========================================================================================

        private static ConfigEntry<bool> _enabled, _requireCamp;
        /// <summary>
        /// A whole-number percent; CutPercent clamps whatever it reads, an override included, to
        /// 0..50, so 80 reads as 50.
        /// </summary>
        private static ConfigEntry<int> _cut;
        private static ConfigEntry<long> _minStake, _maxStake;
        /// <summary>
        /// _maxMinutes is the only one kept in minutes rather than seconds; MaxSeconds converts it
        /// and has no Override counterpart.
        /// </summary>
        private static ConfigEntry<float> _openSeconds, _inviteSeconds, _turnSeconds, _throwSeconds, _maxMinutes;

        /// <summary>Bind the [MiniGames] settings.</summary>
        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "MiniGames", "Enabled", true,
                "Players can play mini-games against each other in the camps (Raven's Luck dice, Axe Toss), with or without a wager");
            _cut = ServerConfig.Bind(config, "MiniGames", "HouseCutPercent", 5,
                "Percent of a wagered pot the house keeps (a gold sink; 0 to 50). "
              + "Stakes returned after a draw or an abandoned game are never cut");
            _minStake = ServerConfig.Bind(config, "MiniGames", "MinStake", 100L,
                "Smallest wager per player, in copper (100 = 1 silver). No wager at all is always allowed");
            _maxStake = ServerConfig.Bind(config, "MiniGames", "MaxStake", 10000L,
                "Largest wager per player, in copper (10000 = 1 gold)");
            _openSeconds = ServerConfig.Bind(config, "MiniGames", "OpenTableSeconds", 120f,
                "An open table nobody sat at is closed after this long and the stake goes back");
            _inviteSeconds = ServerConfig.Bind(config, "MiniGames", "ChallengeSeconds", 60f,
                "A challenge nobody answered lapses after this long and the stake goes back");
            _turnSeconds = ServerConfig.Bind(config, "MiniGames", "TurnSeconds", 30f,
                "Seconds for a dice turn. The first time it runs out the server banks for you, "
              + "the second time in a row you forfeit");
            _throwSeconds = ServerConfig.Bind(config, "MiniGames", "ThrowSeconds", 45f,
                "Seconds for an axe throw. The first time it runs out the axe is a miss, "
              + "the second time in a row you forfeit");
            _maxMinutes = ServerConfig.Bind(config, "MiniGames", "MaxMinutes", 15f,
                "A game still running after this long ends as abandoned and the stakes go back");
            _requireCamp = ServerConfig.Bind(config, "MiniGames", "RequireCamp", true,
                "Games start only for players standing in a camp");
        }

        /// <summary>
        /// Enabled has no override and reads true until Bind runs.
        /// </summary>
        public static bool Enabled => _enabled?.Value ?? true;

        /// <summary>House cut on a wagered win, 0 to 50 percent, clamped here so a bad config line reads safely.</summary>
        public static int CutPercent => UnityEngine.Mathf.Clamp(MiniGameConfig.Override.Cut ?? _cut?.Value ?? 5, 0, 50);
        /// <summary>
        /// With no override and Bind not yet run this reads 100; setting Override.MinStake to 0
        /// makes it read 0 even after binding.
        /// </summary>
        public static long MinStake => MiniGameConfig.Override.MinStake ?? _minStake?.Value ?? 100;
        public static long MaxStake => MiniGameConfig.Override.MaxStake ?? _maxStake?.Value ?? 10000;
        public static float OpenSeconds => MiniGameConfig.Override.OpenSeconds ?? _openSeconds?.Value ?? 120f;
        public static float ChallengeSeconds => MiniGameConfig.Override.ChallengeSeconds ?? _inviteSeconds?.Value ?? 60f;
        public static float TurnSeconds => MiniGameConfig.Override.TurnSeconds ?? _turnSeconds?.Value ?? 30f;
        public static float ThrowSeconds => MiniGameConfig.Override.ThrowSeconds ?? _throwSeconds?.Value ?? 45f;
        /// <summary>
        /// Minutes times 60, so the default 15 gives 900 seconds; no Override field feeds this one,
        /// so Reset leaves it alone.
        /// </summary>
        public static float MaxSeconds => (_maxMinutes?.Value ?? 15f) * 60f;
        /// <summary>
        /// Override.Anywhere forces false whatever the config says; when it is unset the config
        /// value decides, defaulting to true.
        /// </summary>
        public static bool RequireCamp => MiniGameConfig.Override.Anywhere ? false : (_requireCamp?.Value ?? true);

        /// <summary>
        /// Overrides stacked over the config values. Unset values read the [MiniGames] config
        /// exactly as before.
        /// </summary>
        public static class Override
        {
            public static int? Cut;           // house wager cut percent
            public static long? MinStake, MaxStake;
            public static float? OpenSeconds, ChallengeSeconds, TurnSeconds, ThrowSeconds;
            /// <summary>
            /// A plain bool rather than a nullable, so it can only loosen RequireCamp, never force
            /// it on.
            /// </summary>
            public static bool Anywhere;  // games may start outside a camp

            /// <summary>Drop every override and test seam, back to the config.</summary>
            public static void Reset()
            {
                Cut = null;
                MinStake = MaxStake = null;
                OpenSeconds = ChallengeSeconds = TurnSeconds = ThrowSeconds = null;
                Anywhere = false;
                // Forced feeds D6 in order and ForcedWobble replaces the axe wind, so values left
                // here would carry into later games.
                MgRandom.Forced.Clear();            // test seams
                MgRandom.ForcedWobble = null;
            }
        }
    }
}
