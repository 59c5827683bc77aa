/*
 * Unmarks a loading ZDO whose current sector has no loading entry by removing it from whichever
 * sector's list holds it.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace ValheimMMO.World;
[HarmonyPatch]
internal static class LoadingInZoneGuard
{ private static readonly AccessTools.FieldRef<ZoneSystem,Dictionary<Vector2s,List<ZDO>>> Loading=AccessTools.FieldRefAccess<ZoneSystem,Dictionary<Vector2s,List<ZDO>>>("m_loadingObjectsInZones");
 /// <summary>
 /// Keys are copied so an emptied sector can be removed inside the loop; the original is skipped
 /// even when no list holds the ZDO.
 /// </summary>
 [HarmonyPatch(typeof(ZoneSystem),"UnsetLoadingInZone")][HarmonyPrefix] private static bool ZoneSystem_UnsetLoadingInZone(ZoneSystem __instance,ZDO zdo){var d=Loading(__instance); if(d==null||zdo==null||d.ContainsKey(zdo.GetSector()))return true; foreach(Vector2s s in d.Keys.ToList()){var l=d[s]; if(!l.Remove(zdo))continue; if(l.Count==0)d.Remove(s); break;} return false;}}
