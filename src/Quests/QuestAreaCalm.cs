using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Quests
{
    /// <summary>
    /// Keeps the vanilla spawners quiet around guarded quest areas, so the area's own guards are the
    /// only fight there.
    /// </summary>
    [HarmonyPatch]
    public static class QuestAreaCalm
    {
        // Added to the quest's own radius, so the outer rim is calm as well.
        public const float Margin = 30f;

        private static readonly List<Vector4> Areas = new List<Vector4>();
        private static float _next;

        /// <summary>Spawns refused since start-up.</summary>
        public static int Blocked { get; private set; }
        public static int AreaCount { get { Refresh(); return Areas.Count; } }

        private static void Refresh()
        {
            if (Time.time < _next) return;
            // The list is rebuilt at most once every Margin seconds (30 s), so changing Margin
            // changes this interval too.
            _next = Time.time + Margin;

            Areas.Clear();
            foreach (QuestAreas.Area a in QuestAreas.All())
            {
                QuestDef def = QuestManager.Get(a.QuestId);
                ObjectiveDef obj = def != null && a.Objective < def.objectives.Count ? def.objectives[a.Objective] : null;
                // Only guarded objectives are calmed, and none at a bandit camp.
                if (obj == null || obj.guards == null || obj.guards.Count == 0) continue;
                if (!string.IsNullOrEmpty(obj.bandits)) continue;

                // x and z hold the centre and w the calm radius; a 20 m area is calm out to 50 m.
                // y is unused.
                Areas.Add(new Vector4(a.Center.x, 0f, a.Center.z, a.Radius + Margin));
            }
        }

        public static bool Calm(Vector3 p)
        {
            Refresh();
            foreach (Vector4 z in Areas)
            {
                float dx = p.x - z.x, dz = p.z - z.z;
                // Only horizontal distance counts, compared squared; height is ignored.
                if (dx * dx + dz * dz < z.w * z.w) return true;
            }
            return false;
        }

        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        [HarmonyPrefix]
        private static bool SpawnSystem_Spawn_Pre(Vector3 spawnPoint)
        {
            if (!Calm(spawnPoint)) return true;
            Blocked++;
            // A false prefix result skips the vanilla Spawn entirely.
            return false;
        }

        /// <summary>Spawn areas go through their own spawner. Same answer.</summary>
        [HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
        [HarmonyPrefix]
        private static bool SpawnArea_SpawnOne_Pre(SpawnArea __instance, ref bool __result)
        {
            if (!Calm(__instance.transform.position)) return true;
            Blocked++;
            // The skipped SpawnOne reports that nothing spawned.
            __result = false;
            return false;
        }
    }
}
