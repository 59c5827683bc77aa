using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.UI
{
    /// <summary>
    /// A character that has already arrived should not have to sit through the
    /// cinematic on every new spawn or every start-up. The first-spawn
    /// intro (Odin's text, the cinematic and the Valkyrie ride) and the start-up
    /// cinematic (<c>CinematicsManager.m_introOnStartup</c>) can each be turned off
    /// in the config.
    /// </summary>
    [HarmonyPatch]
    public static class IntroSkip
    {
        private static ConfigEntry<bool> _skipStartup;
        private static ConfigEntry<bool> _skipFirstSpawn;

        public static void Bind(ConfigFile config)
        {
            _skipStartup = config.Bind("General", "SkipStartupCinematic", true,
                "Skip the intro cinematic on the main menu when the game starts.");
            _skipFirstSpawn = config.Bind("General", "SkipFirstSpawnIntro", true,
                "Skip the first-spawn intro (Odin's text, the cinematic and the Valkyrie ride) when a new character enters a realm.");
        }

        /// <summary>
        /// Called every frame from the plugin. Does nothing until the intro is
        /// running and we are connected, then skips it.
        /// </summary>
        public static void Tick()
        {
            // Stays off until Bind has run and while the option is false.
            if (_skipFirstSpawn == null || !_skipFirstSpawn.Value) return;
            if (Game.instance == null || !Game.instance.InIntro()) return;
            // Keeps checking every frame until the connection is up, so the skip happens on the
            // first connected frame of the intro.
            if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) return; // not connected yet
            Game.instance.SkipIntro();
            Plugin.Log.LogInfo("Skipped the first-spawn intro");
        }

        /// <summary>
        /// Awake is where the game reads <c>m_introOnStartup</c> to decide whether the
        /// intro plays, so clear it there.
        /// </summary>
        [HarmonyPatch(typeof(CinematicsManager), "Awake")]
        [HarmonyPostfix]
        static void CinematicsManager_Awake(CinematicsManager __instance)
        {
            // Only ever clears the flag; with the option off, the value set on the scene object
            // stays.
            if (_skipStartup != null && _skipStartup.Value)
                __instance.m_introOnStartup = false;
        }
    }
}
