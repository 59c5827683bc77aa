using System.Collections.Generic;
using UnityEngine;

namespace ValheimMMO.Puzzles
{
    /// <summary>One placed puzzle: where it ended up and the footprints of its elements.</summary>
    public class Placed
    {
        public PuzzleDef Def;
        /// <summary>
        /// Duplicates are removed during layout.
        /// </summary>
        public List<string> Missing = new List<string>();

        public Vector3 Anchor;          // ground under the puzzle
        public int Heading;             // 90 degree steps
        public float Radius;            // the whole puzzle's reach
        public string Error;            // why it could not be placed whole

        public List<PlacedElement> Elements = new List<PlacedElement>();
        public List<PlacedElement> Checkpoints = new List<PlacedElement>();  // in climbing order

        /// <summary>The element the route starts on, and the one it finishes on.</summary>
        public PlacedElement Start;
        public PlacedElement Finish;
        /// <summary>Every stop in climbing order: Start, then the checkpoints, then Finish.</summary>
        public List<PlacedElement> Stops = new List<PlacedElement>();

        /// <summary>
        /// An Error is also set for missing prefabs, even when a spot was found.
        /// </summary>
        public bool Ok => Error == null;

        /// <summary>
        /// Returns null for any index outside the stops.
        /// </summary>
        public PlacedElement Stop(int index) => index >= 0 && index < Stops.Count ? Stops[index] : null;

        /// <summary>
        /// Distance is measured in XZ only, so height never matters.
        /// </summary>
        public bool Near(Vector3 p, float extra = 0f) =>
            Utils.DistanceXZ(p, Anchor) <= Radius + extra;
    }
}
