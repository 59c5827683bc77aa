using BepInEx.Configuration;
using ValheimMMO.Core;

namespace ValheimMMO.World
{
    /// <summary>
    /// Server switches for world features:
    /// Affixes.* whether elites and champions roll affixes.
    /// Creatures.* whether new creatures can spawn as elites.
    /// Flights.* Valkyrie flights between camps.
    /// Camps.* free stamina inside camps and the demisted Mistlands camp.
    /// Stuck.* the /stuck command and its Settings button.
    /// BanditCamps.* whether bandit camps and patrols are manned, and how far a band leader may be pulled.
    /// VendorRotation.* limited offers at the camp quartermasters.
    /// Every switch defaults to on and reads as on before it is bound.
    /// </summary>
    public static class WorldSwitches
    {
        static ConfigEntry<bool> _affixes, _elites, _flights, _campStamina, _demister, _stuck, _bandits, _vendorOffers;
        static ConfigEntry<float> _leaderLeash;

        /// <summary>
        /// Until this runs, every property reports its default.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _affixes = ServerConfig.Bind(config, "Affixes", "Enabled", true,
                "Elite and Champion creatures roll affixes (Shielded, Frenzied, Volatile...); off: none roll and the ones already rolled act as plain creatures");
            _elites = ServerConfig.Bind(config, "Creatures", "ElitesEnabled", true,
                "Creatures can spawn as Elites (rolled once, when the creature is first seen); off: new creatures are all Normal rank (ones rolled before stay Elite; dungeons and tests can still promote)");
            _flights = ServerConfig.Bind(config, "Flights", "Enabled", true,
                "Valkyrie flights between camps from the Flight Masters; off: the Flight Masters have nothing to offer and the server refuses flights");
            _campStamina = ServerConfig.Bind(config, "Camps", "FreeStaminaEnabled", true,
                "Running and jumping cost no stamina inside a camp or town; off: they cost stamina there as everywhere");
            _demister = ServerConfig.Bind(config, "Camps", "DemisterEnabled", true,
                "Mistgate (the Mistlands camp) stands clear of the mist; off: the mist covers it (takes effect when the player next comes near)");
            _stuck = ServerConfig.Bind(config, "Stuck", "Enabled", true,
                "/stuck and the Settings button: a player who can't walk out of a spot is moved to a safe place; off: both refuse");
            _bandits = ServerConfig.Bind(config, "BanditCamps", "Enabled", true,
                "The bandit camps and patrols of the human enemies are manned; off: nobody is spawned (ones already standing stay until they are killed; bandit kill quests can't be done)");
            // The default 30 must match the fallback in LeaderLeashBeyond, or behaviour changes
            // depending on whether Bind has run.
            _leaderLeash = ServerConfig.Bind(config, "BanditCamps", "LeaderLeashBeyond", 30f,
                "A band leader pulled this far (m) past her camp's edge gives up, heals and walks home (0 = only the general CreatureAI leash)");
            // Registers the approach-elite settings in the same config file.
            ApproachElites.Bind(config);
            _vendorOffers = ServerConfig.Bind(config, "VendorRotation", "Enabled", true,
                "Limited offers at the camp quartermasters (a few items, a few hours, limited stock); off: no offer runs (the wandering traders' own offers are [Traders])");
        }

        /// <summary>
        /// Null means Bind has not run yet, which counts as on.
        /// </summary>
        public static bool AffixesOn => _affixes == null || _affixes.Value;
        public static bool ElitesOn => _elites == null || _elites.Value;
        public static bool FlightsOn => _flights == null || _flights.Value;
        public static bool CampStaminaOn => _campStamina == null || _campStamina.Value;
        public static bool DemisterOn => _demister == null || _demister.Value;
        public static bool StuckOn => _stuck == null || _stuck.Value;
        public static bool BanditsOn => _bandits == null || _bandits.Value;
        /// <summary>
        /// The fallback is the same 30 m as the bound default.
        /// </summary>
        public static float LeaderLeashBeyond => _leaderLeash != null ? _leaderLeash.Value : 30f;
        public static bool VendorOffersOn => _vendorOffers == null || _vendorOffers.Value;
    }
}
