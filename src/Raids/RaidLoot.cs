/*
 * Harmony postfixes hook raid setup into game start-up. After Game.Start, the loot, admin and
 * diagnostic registrations run once. After each ObjectDB Awake or CopyOtherDB, raid loot is
 * registered into that database. After ZNetScene Awake, loot is registered into the current
 * ObjectDB.instance and then into the scene.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Raids
{
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_RaidLootPatch
    {
        private static void Postfix()
        {
            RaidLoot.Register();
            RaidSystem.RegisterAdmin();
            RaidSystem.RegisterDiag();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_RaidLootPatch
    {
        private static void Postfix(ObjectDB __instance) { RaidLoot.RegisterInDb(__instance); }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_RaidLootPatch
    {
        private static void Postfix(ObjectDB __instance) { RaidLoot.RegisterInDb(__instance); }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_RaidLootPatch
    {
        private static void Postfix(ZNetScene __instance)
        {
            // Runs before RegisterInScene, so the database registration happens first in this
            // hook.
            RaidLoot.RegisterInDb(ObjectDB.instance);
            RaidLoot.RegisterInScene(__instance);
        }
    }
}
