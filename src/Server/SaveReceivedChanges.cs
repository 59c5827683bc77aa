using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Server
{
    // A change a player's game sends for a saved object - a placed piece, a changed chest, a sign - arrives
    // through ZDOMan.RPC_ZDOData and ZDO.Deserialize. Marking its sector dirty on receipt makes the world's
    // chunked save write it, so it is not missing after a restart. Off keeps Valheim as it is.
    [HarmonyPatch]
    public static class SaveReceivedChanges
    {
        public static ConfigEntry<bool> Enabled;
        public static long Marked;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Server", "SaveReceivedChanges", true, "Mark the world's save chunk changed when a player's game sends a change to a saved object (chest, sign, piece built). Valheim's chunked save leaves them unmarked, so they could be missing after a restart. Off = Valheim as is");
        }

        private static int _receiving;

        /// <summary>
        /// A counter, not a flag, so nested receipts still count. The finalizer runs even when the
        /// RPC throws, so the counter never stays raised.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData"), HarmonyPrefix]
        private static void ZDOMan_RPC_ZDOData_Enter() { _receiving++; }
        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData"), HarmonyFinalizer]
        private static void ZDOMan_RPC_ZDOData_Leave() { _receiving--; }

        // Runs for every deserialized ZDO; only those received through RPC_ZDOData are touched, and only
        // persistent ones on the server get their sector marked.
        [HarmonyPatch(typeof(ZDO), "Deserialize"), HarmonyPostfix]
        private static void ZDO_Deserialize(ZDO __instance)
        {
            if (_receiving <= 0) return;
            // Runs for every received ZDO, whatever the checks below decide.
            SpreadSave.Touch(__instance.m_uid);
            // Enabled is null until Bind. Clients and non-persistent ZDOs are left as they are.
            if (!__instance.Persistent || Enabled == null || !Enabled.Value || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            ZDOMan.instance.SetDirtySector(__instance);
            Marked++;
        }
    }
}
