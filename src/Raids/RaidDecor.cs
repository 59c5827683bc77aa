using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.World;
using ValheimMMO.World.Builds;
using Object = UnityEngine.Object;

namespace ValheimMMO.Raids
{
    internal static class RaidDecor
    {
        /// <summary>
        /// Which vertical extent of a piece is set at the requested height.
        /// </summary>
        private enum VAnchor
        {
            Bottom,
            Middle,
            Top
        }

        /// <summary>
        /// Cap on segments per span. A span that would need more keeps this many and stretches each
        /// one past maxStretch.
        /// </summary>
        private const int MaxSegments = 16;
        /// <summary>
        /// The fraction of the target height that SpawnSized sinks a piece below its point. It is
        /// also half the ramp collider's thickness. A 2 m piece sinks 0.3 m.
        /// </summary>
        private const float Sink = 0.15f;

        /// <summary>
        /// Returns null when there is no parent, the chain is empty, the prefab does not resolve,
        /// b.Dedicated is set for a non-solid piece, or the spawn fails. Only a failed spawn counts
        /// as Missing.
        /// </summary>
        internal static GameObject Spawn(RaidGeometry.Built b, Transform parent, string chain,
            Vector3 local, Quaternion localRot, Vector3 scale, bool solid, bool decor)
        {
            if (parent == null || string.IsNullOrEmpty(chain)) return null;
            if (b.Dedicated && !solid) return null;
            string prefab = RaidGeometry.Resolve(b, chain);
            if (prefab == null) return null;
            var go = LocalPrefab.Spawn(prefab, parent.TransformPoint(local),
                parent.rotation * localRot, CampBuilder.PrepareVisuals);
            if (go == null) { b.Missing++; return null; }
            // Keeps the world pose already computed from the parent.
            go.transform.SetParent(parent, true);
            // Multiplies the prefab's own local scale rather than replacing it.
            if (scale != Vector3.one) go.transform.localScale = Vector3.Scale(go.transform.localScale, scale);
            if (!solid)
                foreach (var c in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
            // When b.Dedicated is set, a prefab's own lights are not gathered.
            if (!b.Dedicated)
                foreach (var l in go.GetComponentsInChildren<Light>(true)) AddLight(b, l);
            b.Pieces++;
            if (decor) b.Decor++;
            return go;
        }

        /// <summary>Measures the mesh, picks the scale that lands it head-to-toe at the requested height,
        /// and sinks it slightly into the ground.</summary>
        internal static GameObject SpawnSized(RaidGeometry.Built b, Transform parent, string chain,
            Vector3 local, float yaw, float height)
        {
            string prefab = RaidGeometry.Resolve(b, chain);
            if (prefab == null) return null;
            PieceShape s = PieceShape.Of(prefab);
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            Vector3 scale = Vector3.one * ScaleToHeight(s, rot, height);
            Vector3[] c = Corners(s, rot, scale);
            Extent(c, Vector3.up, out float lo, out float hi);
            Vector3 mid = Mid(c);
            // Centres the piece on the point in x and z and sets its bottom Sink x height below
            // it.
            Vector3 at = new Vector3(local.x - mid.x, local.y - lo - Sink * height, local.z - mid.z);
            return Spawn(b, parent, prefab, at, rot, scale, true, false);
        }

        /// <summary>Every dynamic light we create is a full real-time per-pixel light, and a dungeon is full
        /// of them; packed next to one another their shadow maps alone blow past the frame budget, so they
        /// lose their shadows.</summary>
        private static void AddLight(RaidGeometry.Built b, Light l)
        {
            // Shadows keeps each light's original mode at the same index as the light. It is
            // recorded before being cleared.
            b.Lights.Add(l);
            b.Shadows.Add(l.shadows);
            l.shadows = LightShadows.None;
        }

        /// <summary>A plain point light without shadows.</summary>
        internal static void PointLight(RaidGeometry.Built b, Transform parent,
            Vector3 local, string color, float range, float intensity)
        {
            if (b.Dedicated) return;
            var go = new GameObject("light");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = ParseColor(color);
            l.range = range;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
            b.Lights.Add(l);
            // Added in step with Lights so the two lists stay aligned.
            b.Shadows.Add(LightShadows.None);
        }

        /// <summary>
        /// Takes a colour with or without '#'. An empty or unparseable one gives a fixed warm
        /// orange.
        /// </summary>
        private static Color ParseColor(string s) =>
            !string.IsNullOrEmpty(s) && ColorUtility.TryParseHtmlString(s.StartsWith("#") ? s : "#" + s, out Color c)
                ? c
                : new Color(1f, 0.55f, 0.25f);

        // ---------------------------------------------------------------------------------------
        // Fitting measured pieces into a room, rather than designing them at spawn time.
        // ---------------------------------------------------------------------------------------

        private static Vector3[] Corners(PieceShape s, Quaternion rot, Vector3 scale)
        {
            Vector3 min = s.MeshMin, max = s.MeshMax;
            // A shape that was not measured, or measured as nothing, collapses to a point.
            if (!s.Found || (max - min).sqrMagnitude < 1e-6f) min = max = Vector3.zero;
            var corner = new Vector3[8];
            // Bits 0, 1 and 2 of i pick min or max in x, y and z. The scale is applied in mesh
            // space before rotating.
            for (int i = 0; i < 8; i++)
                corner[i] = rot * Vector3.Scale(scale, new Vector3(
                    (i & 1) == 0 ? min.x : max.x,
                    (i & 2) == 0 ? min.y : max.y,
                    (i & 4) == 0 ? min.z : max.z));
            return corner;
        }

        /// <summary>The lowest and highest projection of the corners onto an axis.</summary>
        private static void Extent(Vector3[] c, Vector3 axis, out float lo, out float hi)
        {
            lo = float.MaxValue; hi = float.MinValue;
            foreach (var k in c)
            {
                float d = Vector3.Dot(k, axis);
                lo = Mathf.Min(lo, d);
                hi = Mathf.Max(hi, d);
            }
        }

        /// <summary>
        /// The centre of the rotated box's axis-aligned bounds, relative to the pivot. Subtracting
        /// it from a point centres the piece there.
        /// </summary>
        private static Vector3 Mid(Vector3[] c)
        {
            Extent(c, Vector3.right, out float minX, out float maxX);
            Extent(c, Vector3.up, out float minY, out float maxY);
            Extent(c, Vector3.forward, out float minZ, out float maxZ);
            return new Vector3((minX + maxX) / 2f, (minY + maxY) / 2f, (minZ + maxZ) / 2f);
        }

        /// <summary>The mesh axis a piece runs along: its longest measured axis.</summary>
        private static int LongAxis(PieceShape s)
        {
            Vector3 e = s.MeshMax - s.MeshMin;
            // Ties favour x, then y.
            if (e.x >= e.y && e.x >= e.z) return 0;
            return e.y >= e.z ? 1 : 2;
        }

        private static Vector3 Axis(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;

        private struct Wall
        {
            /// <summary>Where a piece meets the wall, on its inside.</summary>
            public Vector3 Face;
            /// <summary>Along the wall, for fitting it in.</summary>
            public Vector3 Tangent;
            /// <summary>Into the room.</summary>
            public Vector3 Inward;
            public float Yaw;
            public float Length;
        }

        private static Wall WallOf(VaultLayout r, RoomDef room, string side)
        {
            // The inner face of the wall, from its mesh where it was measured.
            PieceShape s = PieceShape.Of(r.wallPiece);
            // An unmeasured wall is taken as 0.5 m thick about its pivot.
            float innerLo = s.Found ? s.MeshMin.z : -0.25f;
            float innerHi = s.Found ? s.MeshMax.z : 0.25f;
            Vector3 mid = RaidGeometry.SidePoint(room, side, 0f);
            var w = new Wall();
            switch (side)
            {
                // n faces -Z (back), s faces +Z (forward), e faces -X (left), w faces +X.
                case "n": w.Inward = Vector3.back;     w.Tangent = Vector3.right;   w.Yaw = 180f; w.Length = room.w; break;
                case "s": w.Inward = Vector3.forward;  w.Tangent = Vector3.right;   w.Yaw = 0f;   w.Length = room.w; break;
                case "e": w.Inward = Vector3.left;    w.Tangent = Vector3.forward; w.Yaw = 270f; w.Length = room.d; break;
                default:  w.Inward = Vector3.right; w.Tangent = Vector3.forward; w.Yaw = 90f; w.Length = room.d; break;
            }
            // Only the coordinate that points inward tells us which face of the mesh looks into the room.
            float inner = (w.Inward.x + w.Inward.z) < 0f ? -innerLo : innerHi;
            w.Face = mid + w.Inward * Mathf.Clamp(inner, 0f, 1.5f);
            return w;
        }

        /// <summary>The closest wall to a point, for pieces named by position and not by side.</summary>
        private static string NearestSide(RoomDef room, float x, float z)
        {
            // x and z are measured from the room's centre.
            float n = room.d / 2f - z, s = room.d / 2f + z;
            float e = room.w / 2f - x, w = room.w / 2f + x;
            float near = Mathf.Min(Mathf.Min(n, s), Mathf.Min(w, e));
            // Ties go to n, then s, then e, then w. The n wall is at +z and the e wall at +x.
            return near == n ? "n" : near == s ? "s" : near == e ? "e" : "w";
        }

        private static void OnWall(RaidGeometry.Built b, Transform root, VaultLayout r, RoomDef room,
            string side, float along, float y, VAnchor va, string chain, float yaw, float pitch,
            float roll, Vector3 scale, float height, bool solid, string light, float range,
            float intensity, bool panel = false)
        {
            string prefab = RaidGeometry.Resolve(b, chain);
            if (prefab == null || (b.Dedicated && !solid)) return;
            PieceShape s = PieceShape.Of(prefab);
            Wall w = WallOf(r, room, side);

            // Facing is data where the layout declares it for this prefab; a prefab nobody declared falls
            // back to measuring its mesh, which can only ever guess.
            float fixedYaw = r.facing != null && r.facing.TryGetValue(prefab, out float f) ? f : MountYaw(s, prefab);
            // A panel is first laid with its thin axis along the wall normal, then spun about that
            // normal by the fixed and requested yaw. Pitch and roll do not apply to panels.
            Quaternion rot = panel
                ? Quaternion.AngleAxis(fixedYaw + yaw, w.Inward) * PanelRotation(s, w.Inward)
                : Quaternion.Euler(pitch, w.Yaw + fixedYaw + yaw, roll);
            // A positive height replaces the scale that was passed in with a uniform one that fits
            // the height.
            if (height > 0f) scale = Vector3.one * ScaleToHeight(s, rot, height);
            Vector3[] c = Corners(s, rot, scale);

            // nearSide is the piece's lowest extent along Inward. Shifting the face by it sets
            // that side on the wall, whatever the piece's thickness.
            Extent(c, w.Inward, out float nearSide, out float farSide);
            // The piece's own side is taken out entirely: what is left is where it meets the wall, and
            // where a flush piece lands does not depend on how wide it happens to be.
            w.Face += -nearSide * w.Inward;
            Extent(c, w.Tangent, out float nearEnd, out float farEnd);
            Extent(c, Vector3.up, out float lowY, out float highY);
            // Chooses which vertical extent of the piece lands at y: its top, its bottom or its
            // middle.
            float dy = va == VAnchor.Top ? y - highY
                     : va == VAnchor.Bottom ? y - lowY
                     : y - (lowY + highY) / 2f;
            float centre = (nearEnd + farEnd) / 2f; Vector3 mid = Mid(c);
            Vector3 pos = w.Face + w.Tangent * (along - centre)
                                 + w.Inward * 0.03f
                                 + Vector3.up * dy;
            Spawn(b, root, prefab, pos, rot, scale, solid, true);
            if (!string.IsNullOrEmpty(light))
                PointLight(b, root, pos + mid + w.Inward * 0.6f, light, range, intensity);
        }

        /// <summary>The extra yaw a wall prefab needs so its flame side faces out: the direction from its
        /// mesh centre to its flame, snapped to the nearest quarter turn. A piece without a measured flame
        /// gets none, so rooms never shear between walls.</summary>
        private static float MountYaw(PieceShape s, string name)
        {
            if (!s.Found || !s.HasFlame || (s.MeshMax - s.MeshMin).sqrMagnitude < 1e-6f) return 0f;
            Vector3 centre = (s.MeshMin + s.MeshMax) * 0.5f;
            Vector3 toFlame = s.Flame - centre;
            // Flatten: the wall is vertical.
            toFlame.y = 0f;
            // A flame sitting almost straight above the mesh centre gives no direction. The mesh
            // centre's own horizontal offset from the pivot is used instead. If that is also under
            // 4 cm, the extra yaw stays 0.
            if (toFlame.magnitude < 0.04f) { toFlame = centre; toFlame.y = 0f; }

            float gap = 0f;
            if (toFlame.magnitude >= 0.04f)
            {
                float heading = Heading(toFlame);
                // Heading 0 is local +Z and 90 is +X. Turning by minus the snapped heading brings
                // the flame side onto +Z. A heading of 100 gives round(1.11) = 1, so the yaw is
                // -90. Mathf.Round sends halves to even, so 45 gives 0 and 135 gives -180.
                gap = -Mathf.Round(heading / 90f) * 90f;
            }
            // Logs once per prefab name. The set is static, so it covers every build in the
            // process.
            if (MountLogged.Add(name))
                Plugin.Log.LogInfo($"Raids: wall piece '{name}' faces out along local {Heading(toFlame):0} deg (extra yaw {gap:0}); mesh {s.MeshMin}..{s.MeshMax}, flame {s.Flame}");
            return gap;
        }

        private static readonly HashSet<string> MountLogged = new HashSet<string>();

        private static float Heading(Vector3 v) => Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;

        /// <summary>Lays a panel's broad face along a wall's normal, so a thin one does not land edge-on.</summary>
        private static Quaternion PanelRotation(PieceShape s, Vector3 normal)
        {
            Vector3 sz = s.MeshMax - s.MeshMin;
            // Ties favour x, then y, as the thin axis. A cube counts as thin along x.
            int thin = sz.x <= sz.y && sz.x <= sz.z ? 0 : sz.y <= sz.z ? 1 : 2;
            int face = thin == 1 ? 2 : 1;
            // 'local' turns +Z onto the thin axis and +Y onto the face axis. Its inverse brings
            // the thin axis to +Z with the face axis up, and LookRotation then points +Z along the
            // normal. The normal must not be vertical. For a thin-Z panel, 'local' is the
            // identity.
            Quaternion local = Quaternion.LookRotation(Axis(thin), Axis(face));
            return Quaternion.LookRotation(normal, Vector3.up) * Quaternion.Inverse(local);
        }

        /// <summary>Lays a panel flat: its thin mesh axis goes vertical, so a thin one does not land on
        /// edge.</summary>
        private static Quaternion FlatRotation(PieceShape s)
        {
            Vector3 sz = s.MeshMax - s.MeshMin;
            int thin = sz.x <= sz.y && sz.x <= sz.z ? 0 : sz.y <= sz.z ? 1 : 2;
            // Thin X: a quarter roll stands +X up. Thin Y: identity already lays it flat.
            if (thin == 2) return Quaternion.Euler(-90, 0, 0);
            return thin == 0 ? Quaternion.Euler(0, 0, 90) : Quaternion.identity;
        }

        /// <summary>Scale that lands a (possibly rotated) piece head-to-toe at the requested height.</summary>
        private static float ScaleToHeight(PieceShape s, Quaternion rot, float height)
        {
            Extent(Corners(s, rot, Vector3.one), Vector3.up, out float lo, out float hi);
            // A piece measured under 5 cm tall keeps scale 1, so it is not blown up. A 0.8 m piece
            // asked for 2 m scales 2.5x.
            return hi - lo > 0.05f ? height / (hi - lo) : 1f;
        }

        // ---------------------------------------------------------------------------------------
        // Rooms: ceilings, floors, columns, ribs and sconces.
        // ---------------------------------------------------------------------------------------

        internal static void Ceiling(RaidGeometry.Built b, Transform root, VaultLayout r, RoomDef room)
        {
            if (r.ceiling == null || string.IsNullOrEmpty(r.ceiling.piece)) return;
            float at = r.Height(room);
            // The ceiling tile is never smaller than a quarter of the vault tile.
            float tile = r.tile * Mathf.Max(0.25f, r.ceiling.scale);
            // The counts are rounded, with halves going to even, and are at least 1. The cells
            // stretch to divide the room exactly, so a 10 m room with 4 m tiles gets 2 cells of 5
            // m.
            int nx = Mathf.Max(1, Mathf.RoundToInt(room.w / tile));
            int nz = Mathf.Max(1, Mathf.RoundToInt(room.d / tile));
            float sx = room.w / nx, sz = room.d / nz;
            for (int ix = 0; ix < nx; ix++)
                for (int iz = 0; iz < nz; iz++)
                {
                    Vector3 centre = new Vector3(
                        room.x - room.w / 2f + sx * (ix + 0.5f), at,
                        room.z - room.d / 2f + sz * (iz + 0.5f));
                    // The prefab is resolved and measured when the queue runs, not now.
                    b.Pending.Enqueue(() =>
                    {
                        string prefab = RaidGeometry.Resolve(b, r.ceiling.piece);
                        if (prefab == null) return;
                        PieceShape s = PieceShape.Of(prefab);
                        float mw = s.Found && s.Size.x > 0.5f ? s.Size.x : r.tile;
                        float ml = s.Found && s.Size.z > 0.5f ? s.Size.z : r.tile;
                        Vector3 scale = new Vector3(sx / mw, 1f, sz / ml);
                        Quaternion rot = r.ceiling.flip ? Quaternion.Euler(180f, 0f, 0f) : Quaternion.identity;
                        Vector3[] c = Corners(s, rot, scale);
                        Extent(c, Vector3.up, out float lo, out float hi);
                        Vector3 mid = Mid(c);
                        // The tile's bottom sits at the room height. It is measured after the
                        // flip, because flipping swaps which face is low.
                        Spawn(b, root, prefab, new Vector3(centre.x - mid.x, at - lo, centre.z - mid.z),
                            rot, scale, true, false);
                    });
                }
        }

        internal static void FloorTiles(RaidGeometry.Built b, Transform root, VaultLayout r, RoomDef room)
        {
            int nx = Mathf.Max(1, Mathf.RoundToInt(room.w / r.tile));
            int nz = Mathf.Max(1, Mathf.RoundToInt(room.d / r.tile));
            float sx = room.w / nx, sz = room.d / nz;
            for (int ix = 0; ix < nx; ix++)
                for (int iz = 0; iz < nz; iz++)
                {
                    Vector3 centre = new Vector3(
                        room.x - room.w / 2f + sx * (ix + 0.5f), r.floorY,
                        room.z - room.d / 2f + sz * (iz + 0.5f));
                    b.Pending.Enqueue(() =>
                    {
                        string prefab = RaidGeometry.Resolve(b, r.floorPiece);
                        if (prefab == null) return;
                        PieceShape s = PieceShape.Of(prefab);
                        // The measured footprint where there is one, so each tile fills exactly its cell;
                        // a piece too small to have been measured falls back to the tile size.
                        float mw = s.Found && s.Size.x > 0.3f ? s.Size.x : r.tile;
                        float ml = s.Found && s.Size.z > 0.3f ? s.Size.z : r.tile;
                        Vector3 scale = new Vector3(sx / mw, 1f, sz / ml);
                        Vector3[] c = Corners(s, Quaternion.identity, scale);
                        Extent(c, Vector3.up, out float lo, out float hi);
                        Vector3 mid = Mid(c);
                        // The tile's top is at floorY, so its body lies below the floor line.
                        Spawn(b, root, prefab, new Vector3(centre.x - mid.x, centre.y - hi, centre.z - mid.z),
                            Quaternion.identity, scale, true, false);
                    });
                }
        }

        /// <summary>Where bays and columns fall along one wall: every <paramref name="every"/> metres from
        /// the middle, so a longer wall takes extra ones between rather than one set displaced to its ends.
        /// Positions too near an opening are left out.</summary>
        private static List<float> ColumnOffsets(VaultLayout r, float length, float every, bool open)
        {
            var offs = new List<float>();
            if (every <= 0.01f) return offs;
            // Offsets step out from the middle, and each one stays at least half a bay from the
            // wall's end. Length 10 with every 4 gives only 0. Length 12 gives 0 and ±4.
            for (int i = 0; i * every <= length / 2f - every / 2f + 0.01f; i++)
                foreach (float o in i == 0 ? new[] { 0f } : new[] { -i * every, i * every })
                    if (!open || Mathf.Abs(o) >= r.doorWidth / 2f + 1.5f) offs.Add(o);
            return offs;
        }

        internal static void Columns(RaidGeometry.Built b, Transform root, VaultLayout r, RoomDef room)
        {
            PillarDef p = r.pillars;
            if (p == null) return;

            // A corridor or a short room has too little wall to hold columns; its structure comes from the
            // beams it is built with instead, so say nothing rather than crowd it.
            bool narrow = room.w < p.minRoom - 0.01f || room.d < p.minRoom - 0.01f;
            // The room's own bay spacing wins over the vault's.
            float every = room.pillarEvery >= 0f ? room.pillarEvery : p.every;

            if (!narrow && !string.IsNullOrEmpty(p.shaft))
            {
                foreach (string side in new[] { "n", "s", "e", "w" })
                {
                    string s = side;
                    float length = (side == "n" || side == "s") ? room.w : room.d;
                    bool open = room.open.Contains(side);
                    foreach (float along in ColumnOffsets(r, length, every, open))
                    {
                        float o = along;
                        b.Pending.Enqueue(() => Column(b, root, r, room, s, o, 0));
                    }
                    // Jamb columns go in only when the wall reaches past the door's cleared zone.
                    if (open && length / 2f > r.doorWidth / 2f + 1.5f)
                    {
                        b.Pending.Enqueue(() => Column(b, root, r, room, s, -r.doorWidth / 2f, -1));
                        b.Pending.Enqueue(() => Column(b, root, r, room, s, r.doorWidth / 2f, 1));
                    }
                    // Corner columns are raised only from n and s, so each corner gets exactly
                    // one.
                    if (side == "n" || side == "s")
                    {
                        b.Pending.Enqueue(() => Column(b, root, r, room, s, -length / 2f, 2));
                        b.Pending.Enqueue(() => Column(b, root, r, room, s, length / 2f, -2));
                    }
                }
            }
            Ribs(b, root, r, room, narrow, every);
            Sconces(b, root, r, room);
        }

        /// <summary>Push: +1/-1 move it out of a doorway, +2/-2 pull a corner column against the adjacent
        /// wall each way.</summary>
        private static void Column(RaidGeometry.Built b, Transform root, VaultLayout r, RoomDef room,
            string side, float along, int push)
        {
            PillarDef p = r.pillars;
            float height = r.Height(room);
            Wall w = WallOf(r, room, side);
            var field = new Vector3(p.scale, p.scale, p.scale);
            // Vertical extent is the ceiling height; what matters to push a column clear of an opening is
            // its footprint, so take the widest measured one among the three pieces.
            var footprint = 0f;
            void take(string name)
            {
                if (string.IsNullOrEmpty(name)) return;
                string piece = PieceShape.Resolve(name);
                if (piece == null) return;
                PieceShape s = PieceShape.Of(piece);
                Vector3 size = s.MeshMax - s.MeshMin;
                int axis = LongAxis(s);
                // For the shaft, its long axis (the run up the wall) is left out and the larger of
                // the other two is its footprint. Foot and head use their larger horizontal size.
                // All are scaled by p.scale.
                float measured = name == p.shaft
                    ? Mathf.Max(axis == 0 ? 0f : size.x, axis == 2 ? 0f : size.z, axis == 1 ? 0f : size.y) * p.scale
                    : Mathf.Max(size.x, size.z) * p.scale;
                footprint = Mathf.Max(footprint, measured);
            }
            take(p.foot); take(p.shaft); take(p.head);
            // Moves a jamb column off the doorway edge by half its footprint plus 5 cm. A 0.6 m
            // footprint moves it 0.35 m.
            if (push == 1 || push == -1) along += push * (footprint / 2f + 0.05f);
            else if (push == 2 || push == -2)
                along = Vector3.Dot(WallOf(r, room,
                            push == 2 ? (side == "n" || side == "s" ? "w" : "s")
                                      : (side == "n" || side == "s" ? "e" : "n")).Face
                                    - new Vector3(room.x, 0f, room.z),
                            w.Tangent) - Vector3.Dot(RaidGeometry.SidePoint(room, side, 0f) - new Vector3(room.x, 0f, room.z), w.Tangent)
                        + (push == 2 ? 1f : -1f) * (footprint / 2f + 0.03f);
            // The shaft runs from the top of the foot to the bottom of the head. Without either
            // one, it runs from the floor or to the ceiling height.
            float lo = 0f, hi = height;
            if (!string.IsNullOrEmpty(p.foot))
            {
                string prefab = RaidGeometry.Resolve(b, p.foot);
                if (prefab != null)
                {
                    OnWall(b, root, r, room, side, along, 0f, VAnchor.Bottom, prefab,
                        0f, 0f, 0f, field, 0f, true, null, 0f, 0f);
                    Extent(Corners(PieceShape.Of(prefab), Quaternion.identity, field), Vector3.up, out float a, out float c);
                    lo = c - a;
                }
            }
            if (!string.IsNullOrEmpty(p.head))
            {
                string prefab = RaidGeometry.Resolve(b, p.head);
                if (prefab != null)
                {
                    // The head is placed non-solid and the foot solid. So when b.Dedicated is set,
                    // the head is skipped but still shortens the shaft.
                    OnWall(b, root, r, room, side, along, height, VAnchor.Top, prefab,
                        0f, 0f, 0f, field, 0f, false, null, 0f, 0f);
                    Extent(Corners(PieceShape.Of(prefab), Quaternion.identity, field), Vector3.up, out float a, out float c);
                    hi = height - (c - a);
                }
            }
            Vector3 face = w.Face + w.Tangent * along;
            // The shaft is flushed onto the wall face along the inward normal.
            Span(b, root, p.shaft, face + Vector3.up * lo, face + Vector3.up * hi, p.scale, p.maxStretch, true, w.Inward, w.Face);
        }

        private static void Ribs(RaidGeometry.Built b, Transform root, VaultLayout r, RoomDef room, bool corridor, float every)
        {
            PillarDef p = r.pillars;
            if (string.IsNullOrEmpty(p.beam)) return;
            float height = r.Height(room);
            if (corridor)
            {
                // When the room is at least as deep as it is wide, beams cross along X at steps in
                // Z. Otherwise they cross along Z.
                bool runsOnX = room.d >= room.w;
                float run = runsOnX ? room.d : room.w;
                float span = runsOnX ? room.w : room.d;
                // Ribs are at least 1 m apart. A run of 12 with ribEvery 4 gives 3 ribs, at -4, 0
                // and 4 from the middle.
                int n = Mathf.Max(1, Mathf.RoundToInt(run / Mathf.Max(1f, p.ribEvery)));
                for (int i = 0; i < n; i++)
                {
                    float t = -run / 2f + run / n * (i + 0.5f);
                    Vector3 a = runsOnX
                        ? new Vector3(room.x - span / 2f, 0f, room.z + t)
                        : new Vector3(room.x + t, 0f, room.z - span / 2f);
                    Vector3 c = runsOnX
                        ? new Vector3(room.x + span / 2f, 0f, room.z + t)
                        : new Vector3(room.x + t, 0f, room.z + span / 2f);
                    b.Pending.Enqueue(() => Span(b, root, p.beam, a + Vector3.up * height, c + Vector3.up * height,
                        p.beamScale, p.beamMaxStretch, false, Vector3.zero, Vector3.zero, height));
                }
                return;
            }

            // Outside corridors, beams follow the column offsets in Z, so a room with no shaft
            // gets none.
            if (string.IsNullOrEmpty(p.shaft)) return;
            foreach (float off in ColumnOffsets(r, room.d, every, room.open.Contains("e") || room.open.Contains("w")))
            {
                float z = room.z + off;
                Vector3 a = new Vector3(room.x - room.w / 2f, height, z);
                Vector3 c = new Vector3(room.x + room.w / 2f, height, z);
                b.Pending.Enqueue(() => Span(b, root, p.beam, a, c, p.beamScale, p.beamMaxStretch, false,
                    Vector3.zero, Vector3.zero, height));
            }
        }

        /// <summary>Brackets along each wall at the room's sconce spacing, kept clear of its openings.</summary>
        private static void Sconces(RaidGeometry.Built b, Transform root, VaultLayout r, RoomDef room)
        {
            SconceDef s = r.sconces;
            if (s == null || string.IsNullOrEmpty(s.piece)) return;
            float every = room.sconceEvery >= 0f ? room.sconceEvery : s.every;
            if (every <= 0.01f) return;
            foreach (string side in new[] { "n", "s", "e", "w" })
            {
                string sd = side;
                float length = (side == "n" || side == "s") ? room.w : room.d;
                bool open = room.open.Contains(side);
                // An open wall no wider than the door has no room for brackets.
                if (open && length <= r.doorWidth + 0.01f) continue;
                // Brackets sit at half-bay offsets either side of the middle, never at the centre,
                // and stop 1.5 m from the ends. Length 10 with every 3 gives ±1.5 only.
                for (int i = 0; (i + 0.5f) * every <= length / 2f - 1.5f; i++)
                    foreach (float sign in new[] { -(i + 0.5f) * every, (i + 0.5f) * every })
                    {
                        // On an open side, brackets within half the door plus 1 m are dropped.
                        if (open && Mathf.Abs(sign) < r.doorWidth / 2f + 1f) continue;
                        float along = sign;
                        b.Pending.Enqueue(() => OnWall(b, root, r, room, sd, along, s.y, VAnchor.Middle, s.piece,
                            0f, 0f, 0f, Vector3.one, 0f, false, null, 0f, 0f));
                    }
            }
        }

        /// <summary>Fits a connecting piece between two points by stretching along its own long axis, so
        /// one measured prefab can build walls, beams and rails of any length.</summary>
        /// <param name="flushNormal">When set, flushes the piece's own face onto the caller's face along
        /// this normal.</param>
        /// <param name="topAt">Puts the piece's own top at this height.</param>
        private static void Span(RaidGeometry.Built b, Transform root, string chain, Vector3 a, Vector3 c,
            float scale, float maxStretch, bool solid, Vector3 flushNormal, Vector3 face, float? topAt = null)
        {
            string prefab = RaidGeometry.Resolve(b, chain);
            if (prefab == null || (b.Dedicated && !solid)) return;
            PieceShape s = PieceShape.Of(prefab);
            Vector3 d = c - a;
            float length = d.magnitude;
            // Points less than 5 cm apart place nothing. This also keeps the division by length
            // below from dividing by zero.
            if (length < 0.05f) return;
            d /= length;
            int axis = LongAxis(s);
            const float MinUnit = 0.1f;
            Vector3 extent = s.MeshMax - s.MeshMin;
            // A mesh measured thinner than 10 cm along its long axis is treated as 10 cm, so the
            // stretch factor stays bounded.
            float unit = Mathf.Max(MinUnit, extent[axis]);
            // Fewest segments that keep each stretch within maxStretch (treated as at least 1).
            // The -0.001 stops an exact multiple from adding a segment. For example, length 10,
            // unit 2 and maxStretch 1.5 give ceil(3.33) = 4 segments of 2.5 m, each stretched
            // 1.25x.
            int n = Mathf.Clamp(Mathf.CeilToInt(length / (unit * Mathf.Max(1f, maxStretch)) - 0.001f), 1, MaxSegments);
            float step = length / n;
            Vector3 segScale = new Vector3(scale, scale, scale);
            // Only the long mesh axis is stretched to fill the step. The other two axes keep the
            // uniform scale.
            segScale[axis] = step / unit;
            Quaternion rot = Quaternion.FromToRotation(Axis(axis), d);
            Vector3[] b0 = Corners(s, rot, segScale);
            Vector3 mid = Mid(b0);
            Vector3 lift = Vector3.zero;
            if (flushNormal != Vector3.zero)
            {
                Extent(b0, flushNormal, out float t0, out float t1);
                // Sets the piece's near side along the normal 3 cm in from the face. The piece is
                // later placed at pos - mid, so its extent relative to a is t0 - mid·n, and this
                // shift makes that equal (face - a)·n + 0.03.
                lift += flushNormal * (Vector3.Dot(face - a, flushNormal) + 0.03f - t0 + Vector3.Dot(mid, flushNormal));
            }
            if (topAt.HasValue)
            {
                Extent(b0, Vector3.up, out float t0, out float t1);
                // Sets the top of every segment 2 cm below topAt, allowing for the pos - mid
                // placement. The 2 cm keeps it just under the ceiling line.
                lift += Vector3.up * (topAt.Value - (a.y + t1 - mid.y) - 0.02f);
            }
            for (int i = 0; i < n; i++)
            {
                Vector3 pos = a + d * (step * (i + 0.5f)) + lift;
                Spawn(b, root, prefab, pos - mid, rot, segScale, solid, true);
            }
        }

        /// <summary>
        /// One unscaled, non-solid piece with its bottom at 'at', centred in x and z. Nothing is
        /// placed when b.Dedicated is set.
        /// </summary>
        internal static void Floor(RaidGeometry.Built b, Transform root, string chain, Vector3 at)
        {
            string prefab = RaidGeometry.Resolve(b, chain);
            if (prefab == null || b.Dedicated) return;
            Vector3[] c = Corners(PieceShape.Of(prefab), Quaternion.identity, Vector3.one);
            Extent(c, Vector3.up, out float lo, out float hi);
            Vector3 mid = Mid(c);
            Spawn(b, root, prefab, new Vector3(at.x - mid.x, at.y - lo, at.z - mid.z),
                Quaternion.identity, Vector3.one, false, true);
        }

        // ---------------------------------------------------------------------------------------
        // Doorways and seats
        // ---------------------------------------------------------------------------------------

        /// <summary>A doorway panel grid: equal door panels spanning the opening, each scaled along its
        /// broad axes to fill its cell. A 3 x 5 doorway with a 3-wide panel gives 1 wide by 2 high.</summary>
        internal static void Gate(RaidGeometry.Built b, Transform gate, VaultLayout r,
            Vector3 center, bool alongX, string piece = null, float tile = -1f)
        {
            // A doorway given an explicit panel builds from that instead of its vault's, so an entrance can
            // use a panel of its own shape while the rest of the vault keeps the panel it was designed around.
            string gatePiece = string.IsNullOrEmpty(piece) ? r.gatePiece : piece;
            float tilePref = tile > 0f ? tile : r.gateTile;
            int nx = Mathf.Max(1, Mathf.RoundToInt(r.doorWidth / tilePref));
            int ny = Mathf.Max(1, Mathf.RoundToInt(r.doorHeight / tilePref));
            float cw = r.doorWidth / nx, ch = r.doorHeight / ny;
            Vector3 across = alongX ? Vector3.right : Vector3.forward;
            Vector3 through = alongX ? Vector3.forward : Vector3.right;
            for (int u = 0; u < nx; u++)
                for (int v = 0; v < ny; v++)
                {
                    // Rows stack upward from the doorway's floor at center.y.
                    Vector3 cell = center + across * (-r.doorWidth / 2f + cw * (u + 0.5f))
                                          + Vector3.up * (ch * (v + 0.5f));
                    b.Pending.Enqueue(() =>
                    {
                        string prefab = RaidGeometry.Resolve(b, gatePiece);
                        if (prefab == null) return;
                        PieceShape s = PieceShape.Of(prefab);
                        Vector3 sz = s.MeshMax - s.MeshMin;
                        int thin = sz.x <= sz.y && sz.x <= sz.z ? 0 : sz.y <= sz.z ? 1 : 2;
                        int tall = thin == 1 ? 2 : 1;
                        // The three axis indices add up to 3, so this is the axis left over.
                        int wide = 3 - thin - tall;
                        Quaternion rot = PanelRotation(s, through);
                        Vector3 scale = Vector3.one;
                        // Only the broad axes are scaled to fill the cell. The thin axis keeps its
                        // depth.
                        scale[wide] = sz[wide] > 0.05f ? cw / sz[wide] : 1f;
                        scale[tall] = sz[tall] > 0.05f ? ch / sz[tall] : 1f;
                        Vector3[] c = Corners(s, rot, scale);
                        Spawn(b, gate, prefab, cell - Mid(c), rot, scale, false, false);
                    });
                }
        }

        /// <summary>Queues a room's daises and its decor, each decor entry once per copy and per mirror it
        /// asks for.</summary>
        internal static void Dress(RaidGeometry.Built b, Transform root, VaultLayout r, RoomDef room)
        {
            foreach (DaisDef d in room.daises)
            {
                DaisDef dd = d;
                b.Pending.Enqueue(() => Dais(b, root, r, room, dd));
            }
            foreach (DecorDef d in room.decor)
                for (int i = 0; i < Mathf.Max(1, d.count); i++)
                    for (int m = 0; m < 4; m++)
                    {
                        bool mx = (m & 1) != 0, mz = (m & 2) != 0;
                        if (mx && !d.mirror) continue;
                        if (mz && !d.mirrorZ) continue;
                        DecorDef dd = d;
                        int ii = i;
                        b.Pending.Enqueue(() => Place(b, root, r, room, dd, ii, mx, mz));
                    }
        }

        private static void Dais(RaidGeometry.Built b, Transform root, VaultLayout r, RoomDef room, DaisDef dais)
        {
            string tile = RaidGeometry.Resolve(b, r.floorPiece);
            if (tile == null) return;
            PieceShape s = PieceShape.Of(tile);
            // The tile's measured height, or half a metre where it has none.
            float tileH = s.Found && s.Size.y > 0.05f ? s.Size.y : 0.5f;
            // Each step rises less than the tile's height, so no tier shows a gap below its top.
            float rise = Mathf.Clamp(dais.rise, 0.1f, tileH * 0.9f);   // shallower than a tile, so none is skipped
            float run = Mathf.Max(0.5f, dais.run);
            Vector3 at = new Vector3(room.x + dais.x, 0f, room.z + dais.z);

            int tiers = 0;
            float topLift = 0f;
            for (int k = 0; k < Mathf.Max(1, dais.tiers); k++)
            {
                // A tier too small to stand on ends the stairs instead.
                float w = dais.w - 2f * run * k, d = dais.d - 2f * run * k;
                if (w < 2f || d < 2f) break;
                tiers++;
                // The walking surface of tier k. With tileH 0.5 and rise 0.3, the tops are 0.5,
                // 0.8 and 1.1.
                topLift = k * rise + tileH;

                int nx = Mathf.Max(1, Mathf.RoundToInt(w / r.tile));
                int nz = Mathf.Max(1, Mathf.RoundToInt(d / r.tile));
                float cw = w / nx, cd = d / nz;
                Vector3 scale = new Vector3(cw / (s.Found && s.Size.x > 0.3f ? s.Size.x : r.tile), 1f,
                                            cd / (s.Found && s.Size.z > 0.3f ? s.Size.z : r.tile));
                Vector3[] c0 = Corners(s, Quaternion.identity, scale);
                Extent(c0, Vector3.up, out _, out float hi);
                Vector3 mid = Mid(c0);
                for (int ix = 0; ix < nx; ix++)
                    for (int iz = 0; iz < nz; iz++)
                    {
                        Vector3 cell = new Vector3(at.x - w / 2f + cw * (ix + 0.5f), topLift,
                                                   at.z - d / 2f + cd * (iz + 0.5f));
                        // Each tile's top is set at its tier's surface.
                        Spawn(b, root, tile, new Vector3(cell.x - mid.x, cell.y - hi, cell.z - mid.z),
                            Quaternion.identity, scale, true, false);
                    }
            }

            // One ramp per side named: from the floor to the stair's own top, carried at the run's pitch.
            string ramp = dais.ramp ?? "";
            for (int i = 0; i < ramp.Length; i++)
            {
                char o = ramp[i];
                bool across = o == 's' || o == 'n';
                // Characters other than n, s, e and w in the ramp string are ignored.
                if (!across && o != 'e' && o != 'w') continue;
                float half = (across ? dais.d : dais.w) / 2f;   // the stair's own front edge, not the room's
                float cross = (across ? dais.w : dais.d) - 1f;  // just short of its sides
                // In the ramp's own frame it starts one run out from the dais edge on -Z and ends
                // at the top tier's edge. With half 5, run 1.5 and 3 tiers, it goes from -6.5 to
                // -2.
                float z = -(half + run), zTop = -(half - run * (tiers - 1));
                float L = Mathf.Sqrt((zTop - z) * (zTop - z) + topLift * topLift);
                var go = new GameObject("dais_ramp_" + o);
                go.transform.SetParent(root, false);
                go.transform.localPosition = at;
                // s approaches from -Z. w, n and e turn a quarter, a half and three quarters.
                go.transform.localRotation = Quaternion.Euler(0f, o == 's' ? 0f : o == 'w' ? 90f : o == 'n' ? 180f : 270f, 0f);
                // The ramp is a bare collider on the solid layer, with no mesh.
                var surface = new GameObject("ramp") { layer = RaidGeometry.SolidLayer };
                surface.transform.SetParent(go.transform, false);
                float yaw = Mathf.Atan2(topLift, zTop - z) * Mathf.Rad2Deg;
                Vector3 normal = new Vector3(0f, Mathf.Cos(yaw * Mathf.Deg2Rad), -Mathf.Sin(yaw * Mathf.Deg2Rad));
                // The collider is 0.3 m thick. Moving its centre down along the slope normal by
                // Sink (0.15) puts its top face on the slope line.
                surface.transform.localPosition = new Vector3(0f, topLift / 2f, (z + zTop) / 2f) - normal * Sink;
                surface.transform.localRotation = Quaternion.Euler(-yaw, 0f, 0f);
                var col = surface.AddComponent<BoxCollider>();
                // The collider is never narrower than 1 m.
                col.size = new Vector3(Mathf.Max(1f, cross), 0.3f, L);
            }
            foreach (DecorDef d in dais.decor)
                for (int i = 0; i < Mathf.Max(1, d.count); i++)
                    for (int m = 0; m < 4; m++)
                    {
                        bool mx = (m & 1) != 0, mz = (m & 2) != 0;
                        if (mx && !d.mirror) continue;
                        if (mz && !d.mirrorZ) continue;
                        // Dais decor is placed straight away, not queued. Its coordinates are
                        // still taken from the room centre, and it is lifted by the top tier, or
                        // by 0 when no tier was built.
                        Place(b, root, r, room, d, i, mx, mz, topLift);
                    }
        }

        /// <summary>Offset holds: mirrors land on the same spacing either side, and a bank of candles marches
        /// along one wall (dx/dz).</summary>
        private static void Place(RaidGeometry.Built b, Transform root, VaultLayout r, RoomDef room,
            DecorDef d, int i, bool mx, bool mz, float lift = 0f)
        {
            float sx = mx ? -1f : 1f, sz = mz ? -1f : 1f;
            // The per-copy step is added before mirroring, so a mirrored bank marches the other
            // way.
            float x = (d.x + d.dx * i) * sx, z = (d.z + d.dz * i) * sz;
            float yaw = d.yaw;
            // A mirror in x negates yaw and a mirror in z reflects it about 180. Yaw 30 becomes
            // -30, 150, or 210 when both apply.
            if (mx) yaw = -yaw;
            if (mz) yaw = 180f - yaw;
            float height = r.Height(room);
            Vector3 centre = new Vector3(room.x, 0f, room.z);

            // A null mount means floor. Mounts are case-insensitive, and an unknown one is treated
            // as floor.
            string mount = (d.at ?? "floor").ToLowerInvariant();
            if (string.IsNullOrEmpty(d.prefab))
            {
                // A marker without a prefab stands for a light, at the height its mount asks for.
                if (string.IsNullOrEmpty(d.light)) return;
                // A floor marker stands on the dais it belongs to, so it lifts with it.
                float h = mount == "ceiling" ? height - d.y : d.y + lift;
                PointLight(b, root, centre + new Vector3(x, h, z), d.light, d.range, d.intensity);
                return;
            }
            // A span from one point to another, for what is too long to measure once.
            if (d.to != null && d.to.Length >= 3)
            {
                Vector3 from = centre + new Vector3(x, d.y, z), to = centre + new Vector3((d.to[0] + d.dx * i) * sx, d.to[1], (d.to[2] + d.dz * i) * sz);
                // Without a maxStretch the limit is 1000, so a span is normally one segment. Spans
                // ignore the dais lift.
                Span(b, root, d.prefab, from, to, d.scale, d.maxStretch > 0 ? d.maxStretch : 1000f, d.solid, Vector3.zero, Vector3.zero);
                return;
            }
            if (mount == "wall")
            {
                // 'side' names the wall outright, and a mirrored copy takes the opposite one; without it the
                // nearest wall is used.
                string wall = string.IsNullOrEmpty(d.side) ? NearestSide(room, x, z) : d.side;
                // Only an explicitly named side is swapped. A nearest-wall lookup already sees the
                // mirrored coordinates.
                if (mx && (wall == "e" || wall == "w") && !string.IsNullOrEmpty(d.side))
                    wall = wall == "e" ? "w" : "e";
                if (mz && (wall == "n" || wall == "s") && !string.IsNullOrEmpty(d.side))
                    wall = wall == "n" ? "s" : "n";
                float along = (wall == "n" || wall == "s") ? x : z;
                // The yaw is relative to the wall, so each mirror negates it.
                OnWall(b, root, r, room, wall, along, d.y, VAnchor.Middle, d.prefab,
                    d.yaw * sx * sz, d.pitch, d.roll, Vector3.one * d.scale, d.height, d.solid, d.light, d.range, d.intensity, d.panel);
                return;
            }

            // Floor, ceiling, center and pivot all place the same piece; only where 'y' is measured from
            // differs.
            string prefab = RaidGeometry.Resolve(b, d.prefab);
            if (prefab == null || (b.Dedicated && !d.solid)) return;
            PieceShape s = PieceShape.Of(prefab);
            Quaternion rot = d.panel && (mount == "floor" || mount == "ceiling")
                // A panel is yawed first, then laid flat.
                ? Quaternion.Euler(0f, yaw, 0f) * FlatRotation(s)
                : Quaternion.Euler(d.pitch, yaw, d.roll);
            Vector3 scale = Vector3.one * (d.height > 0f ? ScaleToHeight(s, rot, d.height) : d.scale);
            Vector3[] c = Corners(s, rot, scale);
            Extent(c, Vector3.up, out float lowY, out float highY);
            Vector3 mid = Mid(c);

            Vector3 offset;
            switch (mount)
            {
                // On the ceiling 'y' is measured down from the top.
                case "ceiling":
                    // The piece's top sits d.y below the room height.
                    offset = new Vector3(x - mid.x, height - d.y - highY, z - mid.z);
                    break;
                // Mid-air, measured from the centre of its own body.
                case "center":
                    offset = new Vector3(x, d.y + lift, z) - mid;
                    break;
                // The piece's own pivot, for anything whose origin is where it belongs.
                case "pivot":
                    offset = new Vector3(x, d.y + lift, z);
                    break;
                default:
                    // The piece's bottom sits at d.y plus any dais lift.
                    offset = new Vector3(x - mid.x, d.y + lift - lowY, z - mid.z);
                    break;
            }
            Spawn(b, root, prefab, centre + offset, rot, scale, d.solid, true);
            if (!string.IsNullOrEmpty(d.light))
                PointLight(b, root, centre + offset + mid + Vector3.up * 0.3f, d.light, d.range, d.intensity);
        }
    }
}
