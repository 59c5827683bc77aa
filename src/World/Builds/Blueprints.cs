/*
 * Loads blueprint files by name through BuildFiles and keeps every result, a failed load included,
 * in a static dictionary until ClearCache empties it. Draw walks a blueprint's pieces and passes
 * each to the kit call its mode selects, layering the piece's key and notKey onto the kit for that
 * piece only. Extents reads the same cached file to size the room a blueprint needs. Capture works
 * the other way: it records nearby player-built pieces relative to ground height in a north-up
 * frame, saves them, and drops the cached entry so the next Get reads the new file.
 */
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Territory;
using UnityEngine;

namespace ValheimMMO.World.Builds
{
    /// <summary>Reusable pieces: a gable end, a bridge, a gateway. Each piece's mode
    /// says how it is placed (<see cref="PieceShape"/> for anchored ones). Files are
    /// cached once read; <see cref="ClearCache"/> makes them be read again.</summary>
    public static class Blueprints
    {
        /// <summary>
        /// Keyed by the exact name given. Null results are stored too, so a missing file is loaded
        /// and warned about only once until ClearCache.
        /// </summary>
        private static readonly Dictionary<string, BlueprintFile> Cache = new();

        public static void ClearCache() => Cache.Clear();

        public static BlueprintFile Get(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // A cached null also returns here, so no second warning is logged.
            if (Cache.TryGetValue(name, out var hit)) return hit;
            var f = BuildFiles.Load<BlueprintFile>(name);
            Cache[name] = f;
            if (f == null) Plugin.Log.LogWarning("Builds: no blueprint '" + name + "'");
            return f;
        }

        /// <summary>Draw a blueprint through an open kit. A piece's key is added to the
        /// kit's own key; its notKey replaces the kit's while it is drawn.</summary>
        public static void Draw(BuildKit k, string name)
        {
            var bp = Get(name);
            if (bp == null) return;
            foreach (var bpx in bp.pieces)
            {
                // Saved for each piece and restored at the end of the loop body, so one piece's
                // key or notKey never carries over to the next.
                string prevKey = k.Key, prevNot = k.NotKey;
                if (!string.IsNullOrEmpty(bpx.key))
                    k.Key = string.IsNullOrEmpty(prevKey) ? bpx.key : prevKey + "+" + bpx.key;
                if (!string.IsNullOrEmpty(bpx.notKey)) k.NotKey = bpx.notKey;

                var off = new Vector3(bpx.x, bpx.y, bpx.z);
                // The facing comes from yaw alone. With ry 90 it is (1,0,0). Beam, slope and cap
                // use it.
                var f = Quaternion.Euler(0f, bpx.ry, 0f) * Vector3.forward;
                // A null mode counts as pivot, and any unlisted mode also falls through to
                // default.
                switch ((bpx.mode ?? "pivot").ToLowerInvariant())
                {
                    case "anchor":
                    {
                        var s = PieceShape.Of(bpx.p);
                        if (s.Found)
                        {
                            var r = Quaternion.Euler(bpx.rx, bpx.ry, bpx.rz);
                            // Shifts the piece so its rotated base centre, not the prefab's pivot,
                            // lands on the offset. With no rotation, Center (0.5,_,0) and Min.y
                            // -1, the piece goes to off minus (0.5,-1,0).
                            k.Raw(s.Name, off - r * new Vector3(s.Center.x, s.Min.y, s.Center.z), r, bpx.open);
                        }
                        else
                        {
                            // Without shape data the named prefab is placed unrotated and closed.
                            k.Raw(bpx.p, off, Quaternion.identity, false);
                        }
                        break;
                    }
                    case "post":
                        k.Post(bpx.p, off, bpx.len > 0 ? bpx.len : 2f);
                        break;
                    case "beam":
                    {
                        // A zero or negative len falls back to 2 metres.
                        var len = bpx.len > 0 ? bpx.len : 2f;
                        // The beam is centred on the offset. With len 4, it runs from off minus
                        // 2·f to off plus 2·f.
                        var d = f * len * 0.5f;
                        k.Beam(bpx.p, off - d, off + d);
                        break;
                    }
                    case "prop":
                        k.Prop(bpx.p, off, bpx.ry, bpx.open);
                        break;
                    case "slope":
                        k.Slope(bpx.p, off, f);
                        break;
                    case "cap":
                        k.Cap(bpx.p, off, f, bpx.slope > 0 ? bpx.slope : 1f);
                        break;
                    default:
                        k.Raw(bpx.p, off, Quaternion.Euler(bpx.rx, bpx.ry, bpx.rz), bpx.open);
                        break;
                }

                k.Key = prevKey; k.NotKey = prevNot;
            }
        }

        /// <summary>How wide a blueprint spans, so the town planner can reserve
        /// room before it is placed.</summary>
        public static void Extents(string name, out float halfWidth, out float halfDepth)
        {
            var bp = Get(name);
            // A missing or empty blueprint keeps these 2-metre defaults.
            halfWidth = halfDepth = 2f;
            if (bp == null || bp.pieces.Count == 0) return;
            // Takes the farthest piece origin on x plus one metre, with a floor of 1. Pieces at x
            // -3 and 2 give 4. The pieces' own sizes are not counted.
            halfWidth = Mathf.Max(1f, bp.pieces.Max(p => Mathf.Abs(p.x)) + 1f);
            halfDepth = Mathf.Max(1f, bp.pieces.Max(p => Mathf.Abs(p.z)) + 1f);
        }

        /// <summary>
        /// Capture a settlement's pieces as a blueprint, relative to its ground level
        /// and north-up, so it can be rebuilt anywhere. Only pieces a player built are
        /// taken.
        /// </summary>
        public static object Capture(Vector3 center, float radius, string name, float yaw)
        {
            // Ground height at the centre becomes y zero, so captured y values are heights above
            // that ground.
            float baseY = ZoneSystem.instance.GetGroundHeight(center);
            // Undoes the settlement's yaw, so offsets and rotations are stored as if it faced
            // north.
            var toNorth = Quaternion.Euler(0f, -yaw, 0f);
            var bp = new BlueprintFile { name = name, note = $"captured at {center.x:0},{center.z:0} r {radius:0}" };
            var counts = new Dictionary<string, int>();
            foreach (var piece in Object.FindObjectsOfType<Piece>())
            {
                if (piece == null || Utils.DistanceXZ(piece.transform.position, center) > radius) continue;
                var view = piece.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || piece.GetCreator() == 0L) continue; // player-built only
                string prefab = Utils.GetPrefabName(piece.gameObject);
                var off = toNorth * (piece.transform.position - new Vector3(center.x, baseY, center.z));
                // eulerAngles come back in 0..360. Wrap turns anything above 180 negative, so 270
                // becomes -90.
                var rot = (toNorth * piece.transform.rotation).eulerAngles;
                bp.pieces.Add(new BlueprintPiece { p = prefab, x = Round(off.x), y = Round(off.y), z = Round(off.z),
                    rx = Round(Wrap(rot.x)), ry = Round(Wrap(rot.y)), rz = Round(Wrap(rot.z)) });
                counts[prefab] = counts.TryGetValue(prefab, out var c) ? c + 1 : 1;
            }
            // Sorting by height, then by prefab, keeps lower pieces first and gives repeated
            // captures a stable file order.
            bp.pieces = bp.pieces.OrderBy(p => p.y).ThenBy(p => p.p).ToList();
            string where = BuildFiles.Save(name, bp);
            // Without this, Get would keep returning the version cached before the save.
            Cache.Remove(name);
            return new { file = where, pieces = bp.pieces.Count, counts };
        }

        /// <summary>
        /// Rounds to three decimals: 1.23456 becomes 1.235.
        /// </summary>
        private static float Round(float v) => Mathf.Round(v * 1000f) / 1000f;
        private static float Wrap(float a) => a > 180f ? a - 360f : a;
    }
}
