using System.Collections.Generic;
using UnityEngine;
using ValheimMMO.Humans;

namespace ValheimMMO.Quests
{
    /// <summary>
    /// Ground checks for quest guards: find the terrain itself, look for a clear spot on it near a
    /// point, and tell whether a creature is wedged inside solid geometry.
    /// </summary>
    public static class GuardGround
    {
        // A Fuling's footprint.
        private const float Radius = 0.4f;
        private const float Height = 1.9f;

        private static int _solid;
        private static int _terrain;

        private static void Masks()
        {
            // The masks are looked up only once. A zero mask means they have not been looked up
            // yet, so a lookup that yields zero is repeated on the next call.
            if (_solid != 0) return;

            // What a body cannot stand inside, and the terrain layer on its own for finding the ground.
            _solid = LayerMask.GetMask("static_solid", "Default", "piece");
            _terrain = LayerMask.GetMask("terrain");
        }

        /// <summary>
        /// True while the player is targeted and some hunter within 60 m can actually reach them, or
        /// when nothing hunting is near at all. A creature stuck in rock, or one further than 15 m off
        /// with no route to the player, does not count.
        /// </summary>
        public static bool RealHunter(Player p)
        {
            if (p == null || !p.IsTargeted()) return false;

            bool hunting = false;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;

                BaseAI ai = c.GetComponent<BaseAI>();
                if (ai == null || !ai.HaveTarget()) continue;

                float d = Vector3.Distance(c.transform.position, p.transform.position);
                if (d > 60f) continue;

                // This is set before the stuck check, so a hunter wedged in rock still counts as
                // hunting. When every hunter near is stuck, the answer is false, not true.
                hunting = true;

                if (IsStuck(c)) continue;

                // Only ask the route when it matters. Pathfinding is not free, and a hunter that
                // close already has the player in reach.
                if (d <= 15f || HasPath(c.transform.position, p.transform.position))
                {
                    return true;
                }
            }

            // The player is targeted, yet nothing with a target is within 60 m, so it is taken as
            // a real threat.
            return !hunting;
        }

        public static bool InsideSolid(Vector3 feet)
        {
            Masks();
            // Spheres of radius 0.4 at 0.75 and 1.5 m span 0.35 to 1.9 m above the feet, so the
            // ground and low steps never count as inside.
            return Physics.CheckCapsule(feet + Vector3.up * 0.75f, feet + Vector3.up * 1.5f, Radius, _solid, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Stand on the ground at (x, z). genHeight is the generator's height there.</summary>
        public static bool TryStand(float x, float z, float genHeight, out Vector3 spot)
        {
            Masks();

            // Straight down from above, against the terrain layer itself - rather than wherever a
            // random collider in the way says the ground is.
            float ground = genHeight;
            // The ray starts 60 m above the generator height and reaches 60 m below it.
            if (Physics.Raycast(new Vector3(x, genHeight + 60f, z), Vector3.down, out RaycastHit hit, 120f, _terrain, QueryTriggerInteraction.Ignore))
            {
                ground = hit.point.y;
            }
            else if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out float h))
            {
                ground = h;
            }

            spot = new Vector3(x, ground + 0.3f, z);
            return !InsideSolid(spot);
        }

        /// <summary>
        /// The nearest clear spot around a point, ring by ring every 2 m out to maxR, twelve
        /// directions per ring.
        /// </summary>
        public static bool FindNear(Vector3 at, float maxR, out Vector3 spot)
        {
            // A maxR below 2 m tests no ring and returns false with spot = at.
            for (float r = 2f; r <= maxR; r += 2f)
            {
                for (int side = 0; side < 12; side++)
                {
                    // (int)(r / 2) * 0.5 turns every other ring by half a step, 15°, so
                    // neighbouring rings test different bearings.
                    float a = (side + (int)(r / 2f) * 0.5f) * Mathf.PI / 6f;
                    float x = at.x + Mathf.Cos(a) * r;
                    float z = at.z + Mathf.Sin(a) * r;

                    float height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : at.y;
                    if (TryStand(x, z, height, out spot)) return true;
                }
            }

            spot = at;
            return false;
        }

        /// <summary>
        /// The position itself when it is clear; otherwise the nearest clear spot within maxR, or the
        /// position unchanged when there is none.
        /// </summary>
        public static Vector3 Free(Vector3 pos, float maxR = 8f)
        {
            if (!InsideSolid(pos)) return pos;
            return FindNear(pos, maxR, out Vector3 free) ? free : pos;
        }

        public static bool IsStuck(Character c) =>
            c != null && !c.IsDead() && InsideSolid(c.transform.position);

        private static bool HasPath(Vector3 from, Vector3 to)
        {
            // Without a pathfinder, every route counts as found.
            if (Pathfinding.instance == null) return true;

            List<Vector3> path = new List<Vector3>();
            return Pathfinding.instance.GetPath(from, to, path, Pathfinding.AgentType.Humanoid);
        }
    }
}
