using System;
using UnityEngine;

namespace ValheimMMO.Quests
{
    // A restless spirit that may rise when a skeleton dies in a crypt while an active
    // quest still needs ghost kills. Client side only, one spirit at a time.
    public static class QuestGhosts
    {
        public const string GhostPrefab = "Ghost";
        /// <summary>
        /// The sixth qualifying skeleton kill since the last spirit always brings one; earlier
        /// qualifying kills have a 20% chance each.
        /// </summary>
        public const int Pity = 6;
        public const float Chance = 0.2f;

        static int _sinceGhost;
        /// <summary>
        /// After the spirit is destroyed this compares equal to null, which lets the next one rise.
        /// </summary>
        static GameObject _alive;

        // True while an active quest still needs ghost kills.
        public static bool Wanted(Player p)
        {
            foreach (System.Collections.Generic.KeyValuePair<string, int[]> kv in QuestState.Get(p).Active)
            {
                QuestDef q = QuestManager.Get(kv.Key); if (q == null) continue;
                // Bounded by both lengths, so a progress array shorter than the objective list
                // does not index past its end.
                for (int i = 0; i < q.objectives.Count && i < kv.Value.Length; i++)
                    if (q.objectives[i].type == "kill" && kv.Value[i] < q.objectives[i].count
                        && QuestManager.KillMatches(q.objectives[i].target, GhostPrefab, GhostPrefab))
                        return true;
            }
            return false;
        }

        // Any location whose name carries "Crypt" counts, whichever build placed it.
        public static bool InCrypt(Vector3 at)
        {
            if (ZoneSystem.instance == null) return false;
            foreach (ZoneSystem.LocationInstance loc in ZoneSystem.instance.GetLocationList())
            {
                string name = loc.m_location == null ? null : loc.m_location.m_prefabName;
                if (name != null && name.IndexOf("Crypt", StringComparison.OrdinalIgnoreCase) >= 0
                    && Utils.DistanceXZ(loc.m_position, at) < Mathf.Max(40f, loc.m_location.m_exteriorRadius + 30f))
                    return true;
            }
            return false;
        }

        // Guaranteed after enough skeleton kills, otherwise left to chance; the spirit
        // appears in front of the local player, or above them when that spot is solid.
        public static void OnKill(Player p, string prefab)
        {
            if (p == null || p != Player.m_localPlayer || string.IsNullOrEmpty(prefab) || !prefab.StartsWith("Skeleton", StringComparison.Ordinal)) return;
            if (_alive != null) return; // one at a time
            if (ZNetScene.instance == null || !Wanted(p) || !InCrypt(p.transform.position)) return;
            // Only kills that pass every check above advance the count.
            if (++_sinceGhost < Pity && UnityEngine.Random.value >= Chance) return;
            GameObject go = ZNetScene.instance.GetPrefab(GhostPrefab); if (go == null) return;
            // Reset only once a spirit is actually going to spawn.
            _sinceGhost = 0;
            // 3.5 m in front of the player and 1.2 m up. If that spot is inside solid ground, the
            // spirit appears 1.5 m behind the player instead.
            Vector3 behind = p.transform.position + p.transform.forward * 3.5f + Vector3.up * 1.2f;
            if (GuardGround.InsideSolid(behind))
                behind = p.transform.position + Vector3.up * 1.2f - p.transform.forward * 1.5f;
            // Faces back toward the player.
            _alive = UnityEngine.Object.Instantiate(go, behind, Quaternion.LookRotation(-p.transform.forward));
            p.Message(MessageHud.MessageType.TopLeft, "A restless spirit drifts out of the walls");
        }
    }
}
