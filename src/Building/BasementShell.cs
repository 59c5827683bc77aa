using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Building
{
    /// <summary>The basement itself, rendered: walls, floor, ceiling and a lit stairwell. They are
    /// rebuilt locally from the room rather than stored as pieces, and dropped again once nobody
    /// is near.</summary>
    public static class BasementShell
    {
        private const float KeepSeconds = 20f;
        private const float ScanEvery = 0.1f;
        private const float DropEvery = 1f;
        private const float BuildReach = 30f;
        private const int PiecesPerFrame = 30;

        // Real build pieces for the skin. They prefer the stone set, falling back along each chain
        // to the next piece that ships.
        private const string FloorPiece = "stone_floor_2x2|wood_floor";
        private const string WallPiece = "stone_wall_4x2|stone_wall_2x1|woodwall";
        private const string CeilingPiece = "wood_floor|stone_floor_2x2";
        private const string StairPiece = "stone_stair|wood_stair";
        private const string TorchPiece = "piece_walltorch|piece_groundtorch_wood";

        private static readonly Dictionary<ZDOID, Shell> Shells = new Dictionary<ZDOID, Shell>();
        private static float _nextScan;
        private static float _nextDrop;
        private static int _solidLayer = -1;
        /// <summary>
        /// -1 means not yet looked up. A missing layer falls back to layer 0.
        /// </summary>
        private static int SolidLayer => _solidLayer < 0
            ? (_solidLayer = Mathf.Max(0, LayerMask.NameToLayer("static_solid")))
            : _solidLayer;

        public static int Count => Shells.Count;

        private class Shell
        {
            public GameObject Root;
            public BasementRoom Room;
            public float Seen;
            public int Pieces;
            public readonly Queue<Action> Pending = new Queue<Action>();
        }

        /// <summary>True when some basement shell stands at this spot.</summary>
        public static bool BuiltAt(Vector3 p)
        {
            foreach (var s in Shells.Values)
                if (s.Root != null && s.Room.Contains(p, 3f)) return true;
            return false;
        }

        public static void Ensure(BasementRoom room)
        {
            if (room == null) return;
            // An entry whose Root was destroyed is rebuilt and replaced here.
            if (Shells.TryGetValue(room.Id, out var existing) && existing.Root != null)
            {
                existing.Seen = Time.time;
                return;
            }
            Shells[room.Id] = Build(room);
        }

        /// <summary>Run every frame: drains a bounded batch of piece spawns, refreshes shells near
        /// players, and drops shells once nobody has been near them.</summary>
        public static void Tick(List<Vector3> viewers)
        {
            // Progressive build, so a new room stands up in steps instead of freezing the frame.
            int budget = 0;
            // The budget is shared by all shells, so earlier shells in dictionary order drain
            // first. A full room queues 25 floor, 25 ceiling and 40 wall actions, plus stairs and
            // props: 92 actions, about 4 frames at 30.
            foreach (var shell in Shells.Values)
                while (shell.Pending.Count > 0 && budget < PiecesPerFrame) { shell.Pending.Dequeue()(); budget++; }

            // The scan is throttled, but the queue drain above runs every frame.
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + ScanEvery;
            if (ZNet.instance == null || ZDOMan.instance == null) { Clear(); return; }

            foreach (var v in viewers)
            {
                if (!Basements.IsBasement(v)) continue;
                int depth = Basements.DepthAt(v.y);
                foreach (var door in Basements.Near(v, 50f))
                {
                    // Only doors on the viewer's own depth count.
                    if (door.Depth != depth) continue;
                    var room = Basements.RoomOf(door);
                    if (room != null && Utils.DistanceXZ(room.Center, v) < BuildReach) Ensure(room);
                }
            }

            if (Time.time < _nextDrop) return;
            _nextDrop = Time.time + DropEvery;
            // The keys are copied first because removing from Shells while enumerating it would
            // throw.
            foreach (var id in Shells.Keys.ToList())
            {
                var s = Shells[id];
                // Seen is refreshed only by Ensure, so a room no viewer has come within 30m of for
                // 20s is dropped. A shell is also dropped if its room is gone or its Root was
                // destroyed elsewhere.
                if (s.Root == null || Basements.RoomById(id) == null || Time.time - s.Seen >= KeepSeconds)
                {
                    if (s.Root != null) UnityEngine.Object.Destroy(s.Root);
                    Shells.Remove(id);
                }
            }
        }

        public static void Clear()
        {
            foreach (var s in Shells.Values) if (s.Root != null) UnityEngine.Object.Destroy(s.Root);
            Shells.Clear();
        }

        public static object Describe()
        {
            return Shells.Values.Select(s => new
            {
                id = s.Room.Id.ToString(),
                depth = s.Room.Depth,
                x = s.Room.Center.x,
                y = s.Room.Center.y,
                z = s.Room.Center.z,
                pieces = s.Pieces,
                queued = s.Pending.Count,
                ageSeconds = Mathf.Round(Time.time - s.Seen),
            }).ToArray();
        }

        // ----------------------------------------------------------------- build -------------------

        private static Shell Build(BasementRoom room)
        {
            var s = new Shell { Room = room, Seen = Time.time };
            const float half = 10f;          // shell half-width: a 20m chamber
            const float high = 6f;           // ceiling height

            s.Root = new GameObject($"ValheimMMO_Basement_{room.Id}");
            s.Root.transform.SetPositionAndRotation(room.Center, Quaternion.identity);
            var root = s.Root.transform;

            // The enclosure is built first and instantly, as plain collidable geometry, so there is
            // never an open hole in the cavern while the skin is still materialising.
            Box(root, "floor", new Vector3(0, -0.5f, 0), new Vector3(half * 2 + 2f, 1f, half * 2 + 2f));
            // The boxes are 22m wide so they overlap at the corners. The floor top is at 0 and the
            // ceiling underside at 6. The walls run from -1 to 7, so no gap is left at the edges.
            Box(root, "ceiling", new Vector3(0, high + 0.5f, 0), new Vector3(half * 2 + 2f, 1f, half * 2 + 2f));
            Box(root, "wall_n", new Vector3(0, high / 2f, half + 0.5f), new Vector3(half * 2 + 2f, high + 2f, 1f));
            Box(root, "wall_s", new Vector3(0, high / 2f, -half - 0.5f), new Vector3(half * 2 + 2f, high + 2f, 1f));
            Box(root, "wall_e", new Vector3(half + 0.5f, high / 2f, 0), new Vector3(1f, high + 2f, half * 2 + 2f));
            Box(root, "wall_w", new Vector3(-half - 0.5f, high / 2f, 0), new Vector3(1f, high + 2f, half * 2 + 2f));

            // A solid stair block stands against the north wall.
            const float bottomY = 0f;        // the room's floor is the plane's 0
            // The stair block spans 9.4 ± 0.6, so its back face is flush with the north wall at
            // 10.
            var stairsBase = Box(root, "stairs", new Vector3(0, high / 2f, half - 0.6f), new Vector3(3f, high, 1.2f));
            stairsBase.AddComponent<BasementStairs>();

            // A headless instance keeps only the colliders and stair block: no pieces, torches or
            // lights.
            if (Headless.Is) return s;
            // n = round(20/4) = 5 tiles per side, centred at -8, -4, 0, 4 and 8.
            int n = Mathf.RoundToInt(half * 2 / 4f);

            // rows = round(6/3) = 2, so each wall row is 3m high.
            int rows = Mathf.Max(1, Mathf.RoundToInt(high / 3f));
            float rowH = high / rows;

            for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
            {
                Vector3 center = new Vector3(-half + 4f * (i + 0.5f), bottomY, -half + 4f * (j + 0.5f));
                s.Pending.Enqueue(() => Slab(s, FloorPiece, center, 4f, floor: true));
                s.Pending.Enqueue(() => Slab(s, CeilingPiece, center + Vector3.up * high, 4f, floor: false));
            }
            for (int i = 0; i < n; i++) for (int r = 0; r < rows; r++)
            {
                float along = -half + 4f * (i + 0.5f);
                float y = r * rowH;
                s.Pending.Enqueue(() => Wall(s, new Vector3(along, y, half), 0f, 4f, rowH));
                s.Pending.Enqueue(() => Wall(s, new Vector3(along, y, -half), 0f, 4f, rowH));
                s.Pending.Enqueue(() => Wall(s, new Vector3(half, y, along), 90f, 4f, rowH));
                s.Pending.Enqueue(() => Wall(s, new Vector3(-half, y, along), 90f, 4f, rowH));
            }

            s.Pending.Enqueue(() => Stairs(s));

            // Torches stand on the walls, lights hang just below the ceiling.
            s.Pending.Enqueue(() =>
            {
                // The torches stand 0.3m in from the east, west and south walls. The north wall
                // holds the stairs.
                Prop(s, TorchPiece, new Vector3(half - 0.3f, 2.2f, 0f), -90f);
                Prop(s, TorchPiece, new Vector3(-half + 0.3f, 2.2f, 0f), 90f);
                Prop(s, TorchPiece, new Vector3(0f, 2.2f, -half + 0.3f), 0f);
                // The lights are plain children of the root and are not counted in Pieces.
                foreach (var p in new[] {
                    new Vector3(5f, high - 1f, 5f), new Vector3(-5f, high - 1f, 5f),
                    new Vector3(5f, high - 1f, -5f), new Vector3(-5f, high - 1f, -5f) })
                    PointLight(root, p);
            });

            return s;
        }

        private static GameObject Box(Transform parent, string name, Vector3 local, Vector3 size)
        {
            var g = new GameObject(name) { layer = SolidLayer };
            g.transform.SetParent(parent, false);
            g.transform.localPosition = local;
            g.AddComponent<BoxCollider>().size = size;
            return g;
        }

        private static void PointLight(Transform parent, Vector3 local)
        {
            var g = new GameObject("light");
            g.transform.SetParent(parent, false);
            g.transform.localPosition = local;
            var l = g.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.82f, 0.6f);
            l.range = 14f;
            l.intensity = 1.1f;
            l.shadows = LightShadows.None;   // shadow-casting lights are costly; this is just comfort
        }

        // ------------------------------------------------ piece skin --------------------------------
        // Every piece is placed correctly and then stretched so its real measured mesh reaches the
        // nominal shell size: the model keeps its silhouette, and the room keeps a consistent 20m
        // footprint across skins whose source pieces differ.

        private static float Div(float want, float have) => have > 0.05f ? want / have : 1f;

        private static GameObject Fit(Shell s, PieceShape shape, Vector3 local, Vector3 size, float yaw)
        {
            // A shell dropped while work was still queued has no Root, so its leftover actions
            // place nothing.
            if (s.Root == null || shape == null || !shape.Found) return null;
            var min = shape.MeshMin; var max = shape.MeshMax;
            var ext = max - min;
            var mid = (min + max) * 0.5f;
            // A zero size on an axis keeps that axis at its natural size. Div also returns 1 when
            // the mesh is under 0.05m on that axis, so a near-flat mesh is never blown up.
            // Example: want 4, have 2, scale 2.
            var scale = new Vector3(
                size.x > 0f ? Div(size.x, ext.x) : 1f,
                size.y > 0f ? Div(size.y, ext.y) : 1f,
                size.z > 0f ? Div(size.z, ext.z) : 1f);

            // The piece is placed so its own centre lands on the requested local point after its
            // scaled model centre is removed again. Yaw turns that centre too.
            var rot = Quaternion.Euler(0, yaw, 0);
            // The piece's mesh centre, scaled and turned, is taken back off the target point.
            // Example: a mesh from (-1,0,-1) to (1,0.2,1) has mid (0,0.1,0); with scale (2,1,2)
            // and a target of (0,-0.1,0), the piece origin goes to (0,-0.2,0), so its mesh centre
            // lands on the target.
            var offset = local - rot * Vector3.Scale(mid, scale);
            var p = s.Root.transform;
            var pos = p.TransformPoint(offset);
            var rotation = p.rotation * rot;

            var go = LocalPrefab.Spawn(shape.Name, pos, rotation, CampBuilder.PrepareVisuals, false, null);
            if (go == null) return null;
            // The world pose is kept, so the fit scale multiplies the prefab's own scale.
            go.transform.SetParent(p, true);
            go.transform.localScale = Vector3.Scale(go.transform.localScale, scale);

            // Visual only: no collision, no extra shadowing.
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (var l in go.GetComponentsInChildren<Light>(true)) l.shadows = LightShadows.None;
            s.Pieces++;
            return go;
        }

        private static void Slab(Shell s, string chain, Vector3 plane, float tile, bool floor)
        {
            var shape = PieceShape.Of(chain);
            if (!shape.Found) return;
            float thickness = Mathf.Max(0.05f, shape.MeshMax.y - shape.MeshMin.y);
            // A floor slab is lowered by half its thickness so its top sits on the plane. A
            // ceiling slab is raised so its underside sits on the plane.
            float sy = floor ? -thickness / 2f : thickness / 2f;
            Fit(s, shape, plane + Vector3.up * sy, new Vector3(tile, 0, tile), 0f);
        }

        private static void Wall(Shell s, Vector3 edge, float yaw, float tile, float rowH)
        {
            var shape = PieceShape.Of(WallPiece);
            if (!shape.Found) return;
            // A piece whose long axis is X faces the room as is. Any other piece is turned a
            // further 90 degrees, and its thickness is read from X instead of Z.
            bool face = shape.LongAxis == Vector3.right;
            float thickness = Mathf.Max(0.1f, face ? shape.MeshMax.z - shape.MeshMin.z : shape.MeshMax.x - shape.MeshMin.x);
            var outward = Mathf.Abs(edge.x) > Mathf.Abs(edge.z)
                ? new Vector3(Mathf.Sign(edge.x), 0, 0)
                : new Vector3(0, 0, Mathf.Sign(edge.z));
            // The piece is pushed outward by half its thickness so its inner face lies on the wall
            // line. It is lifted half a row because Fit centres it on this point.
            var pos = edge + outward * (thickness / 2f) + Vector3.up * (rowH / 2f);
            var size = face ? new Vector3(tile, rowH, 0f) : new Vector3(0f, rowH, tile);
            Fit(s, shape, pos, size, face ? yaw : yaw + 90f);
        }

        private static void Stairs(Shell s)
        {
            var shape = PieceShape.Of(StairPiece);
            if (!shape.Found) return;
            var uphill = shape.Uphill.sqrMagnitude > 0.01f ? shape.Uphill : Vector3.forward;
            // Turning by -yaw points the model's uphill at +Z, so the flight climbs toward the
            // north wall.
            float yaw = Mathf.Atan2(uphill.x, uphill.z) * Mathf.Rad2Deg;

            bool alongX = Mathf.Abs(uphill.x) > Mathf.Abs(uphill.z);
            const float up = 6f;
            const float half = 10f;
            // The size is in the model's own axes before yaw, so width and depth swap with the
            // uphill axis.
            var size = alongX ? new Vector3(3f, up - 0.5f, 2.4f) : new Vector3(2.4f, up - 0.5f, 3f);

            // The flight stands against the north wall and climbs from the floor to just below the ceiling.
            Fit(s, shape, new Vector3(0, (up - 0.5f) / 2f, half - 1.6f), size, -yaw);
        }

        private static void Prop(Shell s, string chain, Vector3 local, float yaw)
        {
            var shape = PieceShape.Of(chain);
            if (!shape.Found) return;
            Fit(s, shape, local, Vector3.zero, yaw);
        }
    }
}
