using System;
using System.Collections.Generic;

namespace ValheimMMO.Guilds
{
    /// <summary>One hall piece as a map reads it.</summary>
    public struct HallPiece
    {
        public string Zdo;
        public string Prefab;
        public float X;
        public float Y;
        public float Z;
        public string Mark;
        /// <summary>The hall's owner; empty when there is none.</summary>
        public string Guild;

        public HallPiece(string zdo, string prefab, float x, float y, float z, string mark, string guild)
        {
            Zdo = zdo;
            Prefab = prefab ?? "";
            X = x;
            Y = y;
            Z = z;
            Mark = mark ?? "";
            Guild = guild ?? "";
        }
    }

    /// <summary>What is recorded about one hall piece: its mark, where it stood and what it is.</summary>
    public class HallRef
    {
        public float X;
        public float Y;
        public float Z;
        /// <summary>True when the record carries the piece's own place.</summary>
        public bool HasPlace { get { return Prefab.Length > 0; } }
        /// <summary>The scratchpad mark; may be empty.</summary>
        public string Mark = "";
        /// <summary>The prefab the piece was; empty when the record carries no place.</summary>
        public string Prefab = "";
    }

    /// <summary>
    /// Finds which hall piece a record refers to, never one already taken.
    ///
    /// In order:
    ///   1. the same mark and prefab, within MarkReach of the recorded place;
    ///   2. the nearest piece of the same prefab within PlaceReach of the recorded place;
    ///   3. for older records, the nearest piece of the given legacy prefab (and hall,
    ///      when one is given) within the legacy reach.
    /// </summary>
    public static class HallMatch
    {
        /// <summary>
        /// Both reaches are full 3D distances in metres, height included.
        /// </summary>
        public const float MarkReach = 1f;
        public const float PlaceReach = 0.5f;

        static float Dist(HallRef r, HallPiece p)
        {
            float dx = r.X - p.X, dy = r.Y - p.Y, dz = r.Z - p.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public static HallPiece? Resolve(IList<HallPiece> pieces, HallRef r, ISet<string> taken,
            string legacyPrefab = null, float legacyReach = 0f, string legacyGuild = null)
        {
            if (r == null)
            {
                return null;
            }
            // An empty mark skips straight to the place match.
            if (r.Mark.Length > 0 && r.HasPlace)
            {
                // The mark alone does not tell two neighbouring pieces apart: the
                // prefab and the place must agree too.
                for (int i = 0; i < pieces.Count; i++)
                {
                    HallPiece c = pieces[i];
                    // The first piece in list order that fits wins, not the nearest; pieces whose
                    // Zdo is in taken are never returned.
                    if (c.Mark == r.Mark && !taken.Contains(c.Zdo)
                        && c.Prefab == r.Prefab
                        && Dist(r, c) <= MarkReach)
                    {
                        return c;
                    }
                }
            }
            if (r.HasPlace)
            {
                // The nearest piece not yet taken, inside the reach.
                Nullable<HallPiece> near = null;
                // Starting at the reach admits only pieces within 0.5 m; with <=, a later piece at
                // an equal distance replaces an earlier one.
                float best = PlaceReach;
                for (int i = 0; i < pieces.Count; i++)
                {
                    HallPiece c = pieces[i];
                    if (taken.Contains(c.Zdo))
                    {
                        continue;
                    }
                    if (c.Prefab != r.Prefab) continue;
                    float d = Dist(r, c);
                    if (d <= best)
                    {
                        best = d;
                        near = c;
                    }
                }
                if (near != null)
                {
                    return near;
                }
            }
            if (legacyPrefab != null)
            {
                // Older records: the prefab the piece bore and, when given, the hall
                // it was raised for.
                Nullable<HallPiece> near = null;
                // legacyReach defaults to 0, which admits only a piece exactly at the recorded
                // place; a null legacyGuild accepts any hall.
                float best = float.MaxValue;
                for (int i = 0; i < pieces.Count; i++)
                {
                    HallPiece c = pieces[i];
                    if (taken.Contains(c.Zdo)) continue;
                    if (c.Prefab != legacyPrefab) continue;
                    if (legacyGuild != null && c.Guild != legacyGuild) continue;
                    float d = Dist(r, c);
                    // Strict < keeps the first of two pieces at an equal distance.
                    if (d <= legacyReach && d < best)
                    {
                        best = d;
                        near = c;
                    }
                }
                // Returns here even with nothing found; a legacy search never falls through.
                return near;
            }
            return null;
        }
    }
}
