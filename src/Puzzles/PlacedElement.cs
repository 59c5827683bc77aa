using UnityEngine;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Puzzles
{
    // One element of a puzzle: a stone piece, and where it stands relative to the puzzle's anchor. Position and yaw only.
    public class PlacedElement
    {
        public PuzzleElement Def;
        public string Piece;
        public PieceShape Shape;
        public Vector3 Pivot;
        public float Yaw;
        public float MinX, MaxX, MinZ, MaxZ;   // the piece's XZ footprint
        public float Top;          // its walkable surface, world Y
        public float Ground;       // terrain height at its centre
        public Vector2 Center { get { return new Vector2((MinX + MaxX) * 0.5f, (MinZ + MaxZ) * 0.5f); } }
        public Vector3 Stand { get { return new Vector3(Center.x, Top, Center.y); } }

        /// <summary>
        /// Slack widens only the footprint; height must lie from 0.7 m below Top to 1.8 m above, so
        /// Top 40 accepts 39.3 to 41.8.
        /// </summary>
        public bool Holds(Vector3 p, float slack)
        {
            return p.x >= MinX - slack && p.x <= MaxX + slack && p.z >= MinZ - slack && p.z <= MaxZ + slack
                && p.y >= Top - 0.7f && p.y <= Top + 1.8f;
        }
        // The measured gap to another element, in XZ (0 when they overlap).
        public float GapTo(PlacedElement o)
        {
            // Footprint edge to edge: one ending at x 4, the next starting at x 7, overlapping in
            // z, gives 3.
            float dx = Mathf.Max(o.MinX - MaxX, MinX - o.MaxX, 0f), dz = Mathf.Max(o.MinZ - MaxZ, MinZ - o.MaxZ, 0f);
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
