using HarmonyLib;
using UnityEngine;
using ValheimMMO.World.Roads;

namespace ValheimMMO.World.Builds
{
    // ApplyModifiers rewrites the ground when a chunk finishes, so roads and
    // camps reapply their shaping after it, each step guarded on its own.
    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.ApplyModifiers))]
    internal static class CampTerrainPatch
    {
        /// <summary>
        /// Runs after every terrain recompute, with each pass isolated so one failing does not stop
        /// the ones after it.
        /// </summary>
        private static void Postfix(Heightmap __instance)
        {
            try { RoadTerrain.ApplyTo(__instance); }
            catch (System.Exception ex) { Plugin.Log.LogError("Roads: terrain: " + ex); }

            try { TerrainShaper.ApplyTo(__instance); }
            catch (System.Exception ex) { Plugin.Log.LogError("Builds: camp terrain: " + ex); }

            // Runs after both shaping passes, so it works on the ground they leave.
            try { RoadTerrain.ClampUnderDecks(__instance); }
            catch (System.Exception ex) { Plugin.Log.LogError("Roads: under decks: " + ex); }

            CampBuilder.GroundChanged(__instance);
        }
    }
}
