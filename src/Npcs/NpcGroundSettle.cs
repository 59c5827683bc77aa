using UnityEngine;
using ValheimMMO.Quests;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Npcs
{
    /// <summary>
    /// Re-anchors a placed camp NPC's spot pos to the ground height once its zone
    /// is loaded and settled.
    /// </summary>
    public sealed class NpcGroundSettle : MonoBehaviour
    {
        /// <summary>
        /// Terrain is left out because the terrain height comes from GetGroundHeight; the ray only
        /// looks for walkways and pieces on top of it.
        /// </summary>
        private static readonly int FloorMask = LayerMask.GetMask("Default", "static_solid", "piece");
        private const float Wait = 2f;
        private const float Every = 1f;
        private const float GiveUp = 120f;
        private const float MaxMove = 4f;
        private NpcDef _def;
        private float _next, _until;
        private int _steady;

        /// <summary>Watch a placed camp NPC until its ground read settles.</summary>
        public static void Attach(GameObject npc, NpcDef def)
        {
            if (npc == null || def == null) return;
            NpcSpot spot = CampBuilder.SpotOf(def, out float _);
            if (spot == null || spot.Building != null) return; // banner NPCs: never overridden
            var w = npc.AddComponent<NpcGroundSettle>();
            w._def = def;
            // Stop watching after 120 s even if the zone never loads, so the component does not
            // tick forever.
            w._until = Time.time + GiveUp;
        }

        private void Update()
        {
            if (Time.time < _next) return;
            // The height is checked once per second, not every frame.
            _next = Time.time + Every;
            if (Time.time > _until || !ZoneSystem.instance)
            {
                Destroy(this);
                return;
            }
            NpcSpot spot = CampBuilder.SpotOf(_def, out float age);
            if (spot == null) { Destroy(this); return; }

            Vector3 m = transform.position;
            // Wait until the zone is ready: loaded and past the settle delay.
            if (age < Wait || !ZoneSystem.instance.IsZoneLoaded(m))
                return;

            // The ray starts 0.6 m above the terrain and reaches 1.2 m, so only a surface within
            // 0.6 m of it counts. Max keeps the higher one: terrain 31.0 with a walkway at 31.4
            // gives a floor of 31.4.
            float floor = ZoneSystem.instance.GetGroundHeight(m);
            // A walkway or platform over the patch is the floor it is standing on.
            if (Physics.Raycast(new Vector3(m.x, floor + 0.6f, m.z), Vector3.down, out RaycastHit hit,
                1.2f, FloorMask, QueryTriggerInteraction.Ignore))
                floor = Mathf.Max(floor, hit.point.y);
            float move = floor - m.y;
            // A correction over 4 m is taken as a bad read: the NPC stays where it is and watching
            // stops.
            if (Mathf.Abs(move) > MaxMove) { Destroy(this); return; }

            // Anything within 5 cm counts as steady. A move resets the count, so two quiet checks
            // must follow the last move.
            if (Mathf.Abs(move) > 0.05f)
            {
                transform.position = new Vector3(m.x, floor, m.z);
                // The spot is kept in step with the body so later reads of spot.Pos use the
                // settled height.
                spot.Pos = new Vector3(spot.Pos.x, floor, spot.Pos.z);
                _steady = 0;
                return;
            }
            // Two checks in a row that read the same height before trusting the settled reading.
            if (++_steady >= 2) Destroy(this);
        }
    }
}
