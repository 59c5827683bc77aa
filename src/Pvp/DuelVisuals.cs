/*
 * Builds and removes local decoration around running duels. For each duel within 150 m flat
 * distance of the player it spawns a centre banner and a ring of torches, stored under the duel
 * id, and destroys that set once the duel leaves the list or the range. DuelClient.Tick passes
 * every duel on each call, and Tick here acts at most every half second; Clear destroys everything
 * when there is no session or no player.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.World;
using Object = UnityEngine.Object;

namespace ValheimMMO.Pvp
{
    /// <summary>
    /// The fight ground, for whoever is near it: a banner at the centre and a ring of torches round it,
    /// with the colliders off. Checked twice a second, and dropped once the player is more than 150 m
    /// away.
    /// </summary>
    internal static class DuelVisuals
    {
        private const int RingTorches = 16;
        private const float Radius = 40f;
        /// <summary>
        /// Tried in order; the first prefab that spawns is used.
        /// </summary>
        private static readonly string[] FlagPrefabs = { "piece_banner02", "piece_banner01", "piece_groundtorch_blue", "piece_groundtorch" };
        private static readonly string[] TorchPrefabs = { "piece_groundtorch_wood", "piece_groundtorch" };
        /// <summary>
        /// Objects spawned for each duel id, destroyed together.
        /// </summary>
        private static readonly Dictionary<long, List<GameObject>> Shown = new Dictionary<long, List<GameObject>>();
        private static float _next;

        public static int Count => Shown.Count;

        public static void Clear()
        {
            foreach (var objs in Shown.Values)
            {
                foreach (var o in objs)
                {
                    if (o != null)
                    {
                        Object.Destroy(o);
                    }
                }
            }

            Shown.Clear();
        }

        public static void Tick(Player me, IEnumerable<DuelView> duels)
        {
            // Skipped when Headless.Is is set, and between half-second checks.
            if (Headless.Is || Time.time < _next)
            {
                return;
            }

            _next = Time.time + 0.5f;
            var want = new HashSet<long>();
            foreach (var d in duels)
            {
                var p = new Vector3(d.X, d.Y, d.Z);
                if (Utils.DistanceXZ(me.transform.position, p) > 150f)
                {
                    continue;
                }

                want.Add(d.Id);
                if (!Shown.ContainsKey(d.Id))
                {
                    Shown[d.Id] = Build(p);
                }
            }

            // Iterates over a copy of the keys because entries are removed inside the loop.
            foreach (long id in new List<long>(Shown.Keys))
            {
                if (want.Contains(id))
                {
                    continue;
                }

                foreach (var o in Shown[id])
                {
                    if (o != null)
                    {
                        Object.Destroy(o);
                    }
                }

                Shown.Remove(id);
            }
        }

        private static GameObject Spawn(string[] names, Vector3 at)
        {
            foreach (var n in names)
            {
                var o = LocalPrefab.Spawn(n, at, Quaternion.identity);
                if (o != null)
                {
                    // The true argument also reaches inactive children, so no collider of the
                    // spawned object stays enabled.
                    foreach (var c in o.GetComponentsInChildren<Collider>(true))
                    {
                        c.enabled = false;
                    }

                    return o;
                }
            }

            return null;
        }

        private static Vector3 Ground(Vector3 p)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float gh))
            {
                // When no ground height is available, the given y is kept.
                p.y = gh;
            }

            return p;
        }

        private static List<GameObject> Build(Vector3 center)
        {
            var list = new List<GameObject>();
            var flag = Spawn(FlagPrefabs, Ground(center));
            if (flag != null)
            {
                list.Add(flag);
            }

            for (int i = 0; i < RingTorches; i++)
            {
                // 16 torches spaced 2π/16 apart, 22.5 degrees: i = 4 gives a = π/2 and an offset
                // of (0, 0, 40).
                float a = i * Mathf.PI * 2f / RingTorches;
                var t = Spawn(TorchPrefabs, Ground(center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Radius));
                // Prefabs that fail to spawn are skipped, so a set can hold fewer objects.
                if (t != null)
                {
                    list.Add(t);
                }
            }

            return list;
        }
    }
}
