using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMMO.Server.Transfer
{
    /// <summary>
    /// One of the moving account's pieces standing on this world now.
    /// </summary>
    public struct BuildCandidate
    {
        /// <summary>
        /// The id in the form "user:id", compared as text with the plan's record.
        /// </summary>
        public string Zdo;
        public string Prefab;
        public bool Ward;
        public float X, Z;
        // The piece's mark, or empty where it has none.
        public string Mark;
        /// <summary>
        /// A null prefab or mark becomes empty, so the comparisons in Resolve never meet null.
        /// </summary>
        public BuildCandidate(string zdo, string prefab, bool ward, float x, float z, string mark) { Zdo = zdo; Prefab = prefab ?? ""; Ward = ward; X = x; Z = z; Mark = mark ?? ""; }
    }

    /// <summary>
    /// Turning a moving account's ward/portal records into the piece standing at the place now: its mark
    /// first, then a piece of the same kind at the spot, and only when the record has no prefab the
    /// recorded id, which must still be the same kind at the same place.
    /// </summary>
    public static class TransferBuildMatch
    {
        /// <summary>
        /// Distances are on the x/z plane in world units.
        /// </summary>
        public const float MarkReach = 1f;       // how far a piece found by mark or id may be from the record
        public const float PlaceReach = 0.5f;    // how far a piece found by place may be from the record

        static float Dxz(BuildCandidate c, float x, float z) => (float)Math.Sqrt((c.X - x) * (c.X - x) + (c.Z - z) * (c.Z - z));

        /// <param name="how">Which evidence matched ("mark", "place", or the old id), or why nothing did.</param>
        public static int Resolve(string id, string mark, string prefab, bool ward, float x, float z, IList<BuildCandidate> mine, out string how)
        {
            how = "";
            if (!string.IsNullOrEmpty(mark))
            {
                // The first piece with the mark wins, not the nearest. It must be the same kind,
                // with the same prefab unless the record has none, and within MarkReach.
                for (int i = 0; i < mine.Count; i++)
                    if (mine[i].Mark == mark && mine[i].Ward == ward && (string.IsNullOrEmpty(prefab) || mine[i].Prefab == prefab) && Dxz(mine[i], x, z) <= MarkReach)
                    { how = "mark"; return i; }
            }
            // A record with a prefab ends here: its id is never consulted, and no piece of that
            // kind at the place means -1.
            if (!string.IsNullOrEmpty(prefab))
            {
                // Starting at PlaceReach with <= picks the nearest piece within 0.5. On a tie the
                // later piece wins.
                int best = -1; float bestD = PlaceReach;
                for (int i = 0; i < mine.Count; i++)
                    if (mine[i].Prefab == prefab && mine[i].Ward == ward)
                    {
                        float d = Dxz(mine[i], x, z);
                        if (d <= bestD) { bestD = d; best = i; }
                    }
                if (best >= 0) { how = "place"; return best; }
                how = "no piece of the account with that mark, or of that kind at that place";
                return -1;
            }
            for (int i = 0; i < mine.Count; i++)
                if (mine[i].Zdo == id)
                {
                    // The same id standing for another kind, or at another place, is another piece by now.
                    if (mine[i].Ward == ward && Dxz(mine[i], x, z) <= MarkReach) { how = "old id (kind, owner and place agree)"; return i; }
                    // The first entry with the id decides; a mismatch fails instead of searching
                    // further.
                    how = "the old id now names another piece (not at the planned place)";
                    return -1;
                }
            how = "an old id that names no piece of the account now";
            return -1;
        }
    }
}
