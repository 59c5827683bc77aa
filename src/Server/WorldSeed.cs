using BepInEx.Configuration;
using HarmonyLib;
using ValheimMMO.Core;

namespace ValheimMMO.Server
{
    // Dedicated only. World.GenerateSeed draws a random number and a new dedicated
    // server seeds a new world with it, so every fresh clone is a different map.
    // This picks the seed instead.
    [HarmonyPatch]
    public static class WorldSeed
    {
        private static ConfigEntry<string> _seed;

        public static void Bind(ConfigFile config)
        {
            _seed = config.Bind("Server", "NewWorldSeed", "",
                "Dedicated server: the seed a NEW world is made with (another realm's seed, for the same map). Empty: a random one, as in Valheim. An existing world is never changed");
        }

        [HarmonyPatch(typeof(global::World), "GenerateSeed")]
        [HarmonyPrefix]
        private static bool World_GenerateSeed(ref string __result)
        {
            // The value is trimmed, so a seed of only spaces counts as empty.
            string seed = _seed?.Value?.Trim();
            // When the seed is empty or the server is not headless, the game's own random seed is
            // used.
            if (string.IsNullOrEmpty(seed) || !Headless.Is)
            {
                return true;
            }
            __result = seed;
            Plugin.Log.LogInfo($"New world: seed {seed} ([Server] NewWorldSeed, the same map as the realm it came from)");
            // Returning false skips the original method, so __result stands as the seed.
            return false;
        }
    }
}
