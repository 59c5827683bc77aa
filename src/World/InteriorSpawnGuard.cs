/*
 * Stops creature spawners on a dedicated server from spawning at height 1000 or more unless a
 * floor lies less than 50 units below; Held counts stopped spawns.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.World;
[HarmonyPatch]
internal static class InteriorSpawnGuard
{ public static long Held;
 /// <summary>
 /// If no floor is found, the spawn is stopped and the null result is returned in place of the
 /// original Spawn.
 /// </summary>
 [HarmonyPatch(typeof(CreatureSpawner),"Spawn")][HarmonyPrefix] private static bool CreatureSpawner_Spawn(CreatureSpawner __instance,ref ZNetView __result){ if(ZNet.instance==null||!ZNet.instance.IsDedicated()||ZoneSystem.instance==null)return true; var p=__instance.transform.position; if(p.y<1000f||(ZoneSystem.instance.FindFloor(p,out float g)&&p.y-g<50f))return true; __result=null;Held++;return false;}}
