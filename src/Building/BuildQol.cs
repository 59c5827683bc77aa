/*
 * Single entry point that binds the settings of five building features and ticks four of them.
 */
using BepInEx.Configuration;

namespace ValheimMMO.Building
{
    // Binds the settings of the building features and ticks them.
    public static class BuildQol
    {
        public static void Bind(ConfigFile config)
        {
            BuildCamera.Bind(config);
            BuildFromChests.Bind(config);
            NoDust.Bind(config);
            WoodSets.Bind(config);
            Basements.Bind(config);
        }

        /// <summary>
        /// Runs AreaRepairServer, BuildCamera, BuildFromChests and Basements in that order on each
        /// call.
        /// </summary>
        public static void Tick()
        {
            AreaRepairServer.Tick();
            BuildCamera.Tick();
            BuildFromChests.Tick();
            Basements.Tick();
        }
    }
}
