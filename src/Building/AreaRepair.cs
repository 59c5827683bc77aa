using HarmonyLib;
using Jotunn.Extensions;
using ValheimMMO.World;
using ValheimMMO.Territory;
using UnityEngine;

namespace ValheimMMO.Building
{
    /// <summary>
    /// A stairway into a basement, with its network id, placement and creator.
    /// </summary>
    public sealed class BasementDoor
    {
        public ZDOID Id;
        public Vector3 Pos;
        public Quaternion Rot;
        public long Creator;

        // A door inside a basement leads one level further down.
        public int Depth => Basements.IsBasement(Pos) ? 2 : 1;
    }

    // One authored basement room, at its world position.
    public sealed class BasementRoom
    {
        public BasementDoor Door;
        public int Depth;
        public Vector3 Center;   // feet origin, world
        public Vector3 RootPos;

        /// <summary>
        /// Requires Door to be set.
        /// </summary>
        public ZDOID Id => Door.Id;

        // The room spans 20 x 20 around `Center` and is 6 high.
        public bool Contains(Vector3 p, float margin = 1.5f)
            => Mathf.Abs(p.x - Center.x) <= 10f + margin
            && Mathf.Abs(p.z - Center.z) <= 10f + margin
            && p.y >= Center.y - 1f - margin
            && p.y <= Center.y + 6f + 1f + margin;

        // Just inside the walls.
        public bool InsideWalls(Vector3 p, float inset = 0.1f)
            => Mathf.Abs(p.x - Center.x) <= 10f - inset
            && Mathf.Abs(p.z - Center.z) <= 10f - inset
            && p.y >= Center.y - 0.6f && p.y <= Center.y + 6f - inset;

        /// <summary>
        /// Keeps a point 0.5 off the side walls (±9.5 of a 10 half-width), 0.2 above the floor, and
        /// 0.5 under the 6-high ceiling, so y ranges from +0.2 to +5.5.
        /// </summary>
        public Vector3 Clamp(Vector3 p) => new Vector3(
            Mathf.Clamp(p.x, Center.x - 9.5f, Center.x + 9.5f),
            Mathf.Clamp(p.y, Center.y + 0.2f, Center.y + 6f - 0.5f),
            Mathf.Clamp(p.z, Center.z - 9.5f, Center.z + 9.5f));

        // Where a player arrives in the room, facing back.
        public Vector3 Arrival => Center + new Vector3(0f, 0.3f, 6f);
        /// <summary>
        /// The player arrives at +6 on z and faces -z, toward the centre.
        /// </summary>
        public Quaternion ArrivalRot => Quaternion.LookRotation(Vector3.back);
    }
}
