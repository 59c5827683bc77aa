using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Raids;

/// <summary>
/// World bodies for data-driven raid layouts. Each copy of a raid is built from
/// its definition when players come near and torn down when they leave; pieces
/// are real Valheim pieces streamed in under a per-frame budget, and gates are
/// raised or lowered per copy.
/// </summary>
public static class RaidGeometry
{
    /// <summary>
    /// Every entry of RaidDefs.All must be a VaultLayout or enumeration throws.
    /// </summary>
    public static IEnumerable<VaultLayout> AllLayouts => RaidDefs.All.Cast<VaultLayout>().Concat(Layouts);

    // A built body: its root, the pieces still queued, its gates and its lights.
    internal class Built
    {
        public GameObject Root;
        public VaultLayout Raid;
        public bool Dedicated;
        public int Pieces, Missing, Decor;
        public readonly Dictionary<string, GameObject> Gates = new();
        public readonly Queue<Action> Pending = new();
        // Room lights toggled in LightLod().
        public readonly List<Light> Lights = new();
        public readonly List<LightShadows> Shadows = new();
    }

    // Runtime layouts added alongside the built-in raid definitions.
    public static readonly List<VaultLayout> Layouts = new();

    private static readonly Dictionary<string, Built> Copies = new();
    private static readonly Dictionary<string, Built> Entrances = new();
    /// <summary>
    /// Keyed "raid|copy|gate". It outlives copies and Rebuild, so a copy that is built again shows
    /// its gates as last set. Only Clear resets it.
    /// </summary>
    private static readonly Dictionary<string, bool> GateClosed = new();
    private static readonly HashSet<string> MissingLogged = new();

    public const float BuildRange = 400f, KeepRange = 700f, EntranceRange = 300f;
    private const int PiecesPerFrame = 60;
    private const double FrameBudgetMs = 4.0;
    private static float _next, _nextLights;

    private static string Key(string raid, int copy) => raid + "|" + copy;

    /// <summary>
    /// HasCopy is true while pieces are still streaming; IsBuilt waits for the queue to empty.
    /// </summary>
    public static bool IsBuilt(string raid, int copy) =>
        Copies.TryGetValue(Key(raid, copy), out var b) && b.Root != null && b.Pending.Count == 0;
    public static bool HasCopy(string raid, int copy) =>
        Copies.TryGetValue(Key(raid, copy), out var b) && b.Root != null;
    public static int PieceCount(string raid, int copy) =>
        Copies.TryGetValue(Key(raid, copy), out var b) && b.Root != null ? b.Pieces : 0;

    /// <summary>Live body counters.</summary>
    public static object Stats(string raid, int copy)
    {
        if (!Copies.TryGetValue(Key(raid, copy), out var b) || b.Root == null) return null;
        return new { pieces = b.Pieces, decor = b.Decor, missing = b.Missing,
                     lights = b.Lights.Count, lit = b.Lights.Count(l => l != null && l.enabled),
                     queued = b.Pending.Count };
    }
    public static bool EntranceBuilt(string raid) =>
        Entrances.TryGetValue(raid, out var b) && b.Root != null;
    public static bool GateIsClosed(string raid, int copy, string gate) =>
        GateClosed.TryGetValue(Key(raid, copy) + "|" + gate, out var c) && c;

    /// <summary>True when Tick will do real work this frame (the per-second
    /// proximity sweep).</summary>
    public static bool WantsPositions => Time.time >= _next;

    /// <summary>Ticked each frame: a bounded per-frame piece drain, light LOD, and a
    /// once-a-second proximity-based build/teardown of raid copies and entrances.</summary>
    public static void Tick(List<Vector3> near)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        int spent = 0;
        // Copies drain before entrances and both share one counter, so entrances only get what
        // copies leave. The first 8 pieces always spawn whatever the time, then spawning stops at
        // 60 pieces or once 4 ms have passed.
        foreach (var b in Copies.Values)                 // bounded per-frame piece spawn
            while (b.Pending.Count > 0 && spent < PiecesPerFrame &&
                   (spent < 8 || sw.Elapsed.TotalMilliseconds < FrameBudgetMs))
            { b.Pending.Dequeue()(); spent++; }
        foreach (var b in Entrances.Values)
            while (b.Pending.Count > 0 && spent < PiecesPerFrame &&
                   (spent < 8 || sw.Elapsed.TotalMilliseconds < FrameBudgetMs))
            { b.Pending.Dequeue()(); spent++; }

        if (Time.time >= _nextLights)
        {
            _nextLights = Time.time + 0.5f;   // 2 Hz
            LightLod();
        }

        if (Time.time < _next || ZNetScene.instance == null || ZoneSystem.instance == null) return;
        _next = Time.time + 1f;
        // The snapshot keeps this loop unaffected if Layouts changes during the sweep.
        foreach (var r in AllLayouts.ToList())           // body copies
        {
            for (int c = 0; c < r.copies; c++)
            {
                RaidDefs.Bounds(r, c, out var center, out var outer);
                // Distance is measured from the copy's outer bound, not its center. With no
                // positions it is MaxValue, so nothing is built and every living copy is torn
                // down.
                float d = near.Count == 0 ? float.MaxValue
                    : near.Min(p => Utils.DistanceXZ(p, center)) - outer;
                string k = Key(r.id, c);
                bool living = Copies.TryGetValue(k, out var b) && b.Root != null;
                // Between BuildRange (400) and KeepRange (700) nothing changes, so a player on the
                // edge doesn't make a copy flicker in and out.
                if (!living && d < BuildRange) Copies[k] = BuildCopy(r, c);
                // Keep while ANY given position is still near.
                else if (living && d > KeepRange) { UnityEngine.Object.Destroy(b.Root); Copies.Remove(k); }
            }
            Vector3 ent = RaidDefs.Entrance(r);
            float de = near.Count == 0 ? float.MaxValue : near.Min(p => Utils.DistanceXZ(p, ent));
            bool eb = Entrances.TryGetValue(r.id, out var e) && e.Root != null;
            // An entrance is built only once its zone is loaded, because its pieces read ground
            // height there. It is torn down beyond 500, which leaves a 300 to 500 band where it
            // stays as it is.
            if (!eb && de < EntranceRange && ZoneSystem.instance.IsZoneLoaded(ent)) Entrances[r.id] = BuildEntrance(r);
            else if (eb && de > 500f) { UnityEngine.Object.Destroy(e.Root); Entrances.Remove(r.id); }
        }
    }

    public static void EnsureBuilt(VaultLayout r, int copy)
    {
        string k = Key(r.id, copy);
        // This ignores range, so a far copy built here is torn down by the next sweep once it lies
        // beyond KeepRange.
        if (!Copies.TryGetValue(k, out var b) || b.Root == null) Copies[k] = BuildCopy(r, copy);
    }

    public static void Clear()
    {
        foreach (var b in Copies.Values.Concat(Entrances.Values))
            if (b.Root != null) UnityEngine.Object.Destroy(b.Root);
        Copies.Clear();
        Entrances.Clear();
        GateClosed.Clear();
    }

    /// <summary>
    /// Tears down every built copy and entrance and clears the piece caches, so
    /// bodies are rebuilt from the current definitions on the next proximity
    /// tick. Returns how many bodies were torn down.
    /// </summary>
    public static int Rebuild()
    {
        int n = Copies.Count + Entrances.Count;
        foreach (var b in Copies.Values.Concat(Entrances.Values))
            if (b.Root != null) UnityEngine.Object.Destroy(b.Root);
        Copies.Clear();
        Entrances.Clear();
        // Cached piece shapes and missing-piece warnings are reset, so changed definitions resolve
        // again.
        PieceShape.ClearCache();
        MissingLogged.Clear();
        // Zero forces a proximity sweep on the next Tick.
        _next = 0f;
        return n;
    }

    /// <summary>Raises or lowers a copy's gate.</summary>
    public static void SetGate(string raid, int copy, string gate, bool closed)
    {
        string k = Key(raid, copy);
        GateClosed[k + "|" + gate] = closed;
        // The state is recorded even when the copy isn't built, and an active gate object means
        // closed.
        if (Copies.TryGetValue(k, out var b) && b.Gates.TryGetValue(gate, out var go) && go != null && go.activeSelf != closed)
            go.SetActive(closed);
    }

    internal static int SolidLayer => _layerSolid >= 0 ? _layerSolid
        : (_layerSolid = Mathf.Max(0, LayerMask.NameToLayer("static_solid")));
    private static int _layerSolid = -1;

    /// <summary>Distance-ranks every live raid's lights against the main camera:
    /// lights beyond the light range go off, and shadows are kept only within
    /// the shadow range.</summary>
    private static void LightLod()
    {
        var cam = Utils.GetMainCamera();
        if (cam == null) return;
        Vector3 eye = cam.transform.position;
        foreach (var b in Copies.Values.Concat(Entrances.Values))
        {
            if (b.Root == null || b.Lights.Count == 0) continue;
            // Without a layout, lights reach 40 m and shadows 14 m.
            float lightRange = b.Raid?.lightRange ?? 40f;
            float shadowRange = b.Raid?.shadowRange ?? 14f;
            for (int i = 0; i < b.Lights.Count; i++)
            {
                var l = b.Lights[i];
                if (l == null) continue;
                // This uses full 3D distance to the camera, while the proximity sweep uses XZ
                // distance.
                float d = Vector3.Distance(l.transform.position, eye);
                bool on = d < lightRange;
                if (l.enabled != on) l.enabled = on;
                // Shadows is indexed in step with Lights, so both lists must always be added to
                // together. The stored mode is brought back inside the shadow range.
                var want = d < shadowRange ? b.Shadows[i] : LightShadows.None;
                // Shadow mode changes only while the light is on; a light that is off keeps its
                // last mode.
                if (on && l.shadows != want) l.shadows = want;
            }
        }
    }

    // One pass per copy, streamed through the pending queue.
    private static Built BuildCopy(VaultLayout r, int copy)
    {
        var b = new Built { Raid = r, Dedicated = ZNet.instance != null && ZNet.instance.IsDedicated() };
        Vector3 org = RaidDefs.Origin(r, copy);
        var rot = Quaternion.Euler(0f, RaidDefs.Yaw(r), 0f);
        b.Root = new GameObject($"ValheimMMO_Raid_{r.id}_{copy}");
        b.Root.transform.SetPositionAndRotation(org, rot);
        var t = b.Root.transform;

        // Step 1: floor, lid and wall colliders per room, built at once.
        foreach (var room in r.rooms)
        {
            float lidY = r.Height(room);
            float floorY = 0f;
            // Colliders are at least 8 m tall even in low rooms; floorY is 0, so the clearance is
            // the lid height.
            float clearance = Mathf.Max(8f, lidY - floorY);
            // The floor box's top sits at y 0 and the lid box's bottom at lidY + 0.1.
            Box(t, "floor_" + room.id, new Vector3(room.x, floorY - 0.5f, room.z), new Vector3(room.w, 1f, room.d));
            Box(t, "lid_" + room.id, new Vector3(room.x, lidY + 0.6f, room.z), new Vector3(room.w, 1f, room.d));
            foreach (var side in new[] { "n", "s", "e", "w" })
                foreach (var seg in Segments(r, room, side))
                    Box(t, "wall", seg.Center + Vector3.up * (clearance / 2f), seg.Along
                        ? new Vector3(r.wallWidth, clearance, 0.6f) : new Vector3(0.6f, clearance, r.wallWidth));
        }

        // Step 2: tiled floor, walls and ceiling, queued before everything else.
        foreach (var room in r.rooms)
        {
            if (r.floorFit)
                RaidDecor.FloorTiles(b, t, r, room);
            else
            {
                // For example, w 20 and tile 4 gives 5 tiles, centered from x-8 to x+8. At least
                // one tile is always placed.
                int nx = Mathf.Max(1, Mathf.RoundToInt(room.w / r.tile));
                int nz = Mathf.Max(1, Mathf.RoundToInt(room.d / r.tile));
                for (int ix = 0; ix < nx; ix++)
                    for (int iz = 0; iz < nz; iz++)
                    {
                        Vector3 local = new Vector3(
                            room.x - room.w / 2f + r.tile * (ix + 0.5f),
                            r.floorY,
                            room.z - room.d / 2f + r.tile * (iz + 0.5f));
                        b.Pending.Enqueue(() => Piece(b, t, r.floorPiece, local, 0f));
                    }
            }
            Walls(b, t, r, room);
            RaidDecor.Ceiling(b, t, r, room);
        }

        // Step 3: corner pillars, columns and lights.
        foreach (var room in r.rooms)
        {
            // Corner pillars appear only when no shaft pillar is set and the room is at least 16
            // by 16. They sit 1 m in from each wall.
            if (string.IsNullOrEmpty(r.pillars.shaft) && !string.IsNullOrEmpty(r.pillarPiece) && room.w >= 16 && room.d >= 16)
                foreach (var c in new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(-1, 1), new Vector2(1, 1) })
                {
                    Vector3 local = new Vector3(room.x + c.x * (room.w / 2f - 1f), 0f, room.z + c.y * (room.d / 2f - 1f));
                    b.Pending.Enqueue(() => Piece(b, t, r.pillarPiece, local, 0f));
                }
            RaidDecor.Columns(b, t, r, room);

            if (!string.IsNullOrEmpty(r.lightPiece) && room.w >= 16 && room.d >= 16)
                foreach (var light in Lights(r, room))
                {
                    Vector3 lp = light;
                    b.Pending.Enqueue(() => RaidDecor.Floor(b, t, r.lightPiece, lp));
                }
        }

        // Step 4: authored hero props, then room dressing.
        foreach (var p in r.props)
        {
            PieceDef pd = p;
            b.Pending.Enqueue(() => Piece(b, t, pd.prefab, new Vector3(pd.x, pd.y, pd.z), pd.yaw));
        }
        foreach (var room in r.rooms) RaidDecor.Dress(b, t, r, room);

        // Step 5: gates, shown while closed.
        foreach (var gd in r.gates)
        {
            var room = r.Room(gd.room);
            // A gate naming an unknown room is skipped without a warning.
            if (room == null) continue;
            var go = new GameObject("gate_" + gd.id);
            go.transform.SetParent(t, false);
            var door = Doorway(r, room, gd.side);
            Box(go.transform, "gate", door.Center + Vector3.up * 4f, door.Along
                ? new Vector3(r.doorWidth, 8f, 0.8f) : new Vector3(0.8f, 8f, r.doorWidth));
            string gatePiece = string.IsNullOrEmpty(gd.piece) ? r.gatePiece : gd.piece;
            float tile = gd.tile >= 0f ? gd.tile : r.gateTile;
            if (tile > 0f)
                RaidDecor.Gate(b, go.transform, r, door.Center, door.Along, gatePiece, tile);
            else
            {
            int cols = Mathf.Max(1, Mathf.RoundToInt(r.doorWidth / r.wallWidth));
            // There are at least wallRows rows and enough to reach door height. The -0.01 stops
            // float noise adding a row: a 6 m door with 2 m rows gives 3 rows.
            int rows = Mathf.Max(r.wallRows, Mathf.CeilToInt(r.doorHeight / r.wallHeight - 0.01f));
            for (int ci = 0; ci < cols; ci++)
            {
                // Columns are centered on the door: a 4 m door with 2 m pieces puts them at -1 and
                // +1.
                float a = -r.doorWidth / 2f + r.wallWidth * (ci + 0.5f);
                Vector3 cp = door.Center + (door.Along ? new Vector3(a, 0f, 0f) : new Vector3(0f, 0f, a));
                for (int ri = 0; ri < rows; ri++)
                {
                    Vector3 rp = cp + Vector3.up * (r.wallY + ri * r.wallHeight);
                    GameObject g = go;
                    b.Pending.Enqueue(() => Piece(b, g.transform, gatePiece, rp, door.Along ? 0f : 90f));
                }
            }
            }
            // The gate's first state comes from GateClosed. Pieces queued later spawn under this
            // object, so they follow its active state.
            go.SetActive(GateIsClosed(r.id, copy, gd.id));
            b.Gates[gd.id] = go;
        }
        return b;
    }

    // The entrance body: its pieces spawn at once around the raid's entrance point.
    private static Built BuildEntrance(VaultLayout r)
    {
        var b = new Built { Raid = r, Dedicated = ZNet.instance != null && ZNet.instance.IsDedicated() };
        Vector3 org = RaidDefs.Entrance(r);
        b.Root = new GameObject("ValheimMMO_RaidEntrance_" + r.id);
        b.Root.transform.SetPositionAndRotation(org, Quaternion.Euler(0f, RaidDefs.Yaw(r), 0f));
        foreach (var pd in r.entrancePieces)
        {
            Vector3 p = new Vector3(pd.x, pd.y, pd.z);
            // Each piece follows the ground under it rather than the entrance's height.
            Vector3 w = b.Root.transform.TransformPoint(p);
            // The root turns only around yaw, so the authored y becomes height above the ground
            // under each piece. If no ground height is found, the authored y stays.
            if (ZoneSystem.instance.GetGroundHeight(w, out float ground)) p.y += ground - org.y;
            if (pd.height > 0f)
                RaidDecor.SpawnSized(b, b.Root.transform, pd.prefab, p, pd.yaw, pd.height);
            else
                RaidDecor.Spawn(b, b.Root.transform, pd.prefab, p, Quaternion.Euler(0f, pd.yaw, 0f), Vector3.one, true, false);
        }
        return b;
    }

    private static void Piece(Built b, Transform parent, string prefab, Vector3 local, float yaw) =>
        RaidDecor.Spawn(b, parent, prefab, local, Quaternion.Euler(0f, yaw, 0f), Vector3.one, true, false);

    /// <summary>
    /// Resolves a piece chain to a prefab name. A chain that does not resolve
    /// and has no blank entry is counted as missing and logged once.
    /// </summary>
    internal static string Resolve(Built b, string chain)
    {
        // An empty chain gives null and is not counted as missing.
        if (string.IsNullOrEmpty(chain)) return null;
        string r = PieceShape.Resolve(chain);
        // A chain with a blank entry, such as "stone|", may resolve to nothing on purpose; it
        // returns null without being counted missing.
        if (r != null || chain.Split('|').Any(p => p.Trim().Length == 0)) return r;
        b.Missing++;
        // Each chain text is warned about only once, until Rebuild clears the set.
        if (MissingLogged.Add(chain))
            Plugin.Log.LogWarning($"Raids: piece '{chain}' not found");
        return null;
    }

    internal static void Box(Transform parent, string name, Vector3 local, Vector3 size)
    {
        var o = new GameObject(name) { layer = SolidLayer };
        o.transform.SetParent(parent, false);
        o.transform.localPosition = local;
        o.AddComponent<BoxCollider>().size = size;
    }

    // Wall pieces per side, course by course. A wall shared with a neighbour is
    // left to that neighbour up to its height unless this room is the wider one
    // (or equal and listed first); doorways stay open up to door height.
    private static void Walls(Built b, Transform root, VaultLayout r, RoomDef room)
    {
        float H = r.Height(room);
        float w = r.wallWidth, h = r.wallHeight;
        bool tall = r.upperScale > 1.01f;
        float uw = w * (tall ? r.upperScale : 1f), uh = h * (tall ? r.upperScale : 1f);
        foreach (var side in new[] { "n", "s", "e", "w" })
        {
            bool alongX = side == "n" || side == "s";
            float L = alongX ? room.w : room.d;
            bool open = room.open.Contains(side);
            RoomDef adj = Neighbor(r, room, side);
            float aL = 0f;
            // The shared wall is left to the neighbour, up to the neighbour's height, when the
            // neighbour is wider, or the same length and listed earlier. For example, a 20 m room
            // against a 30 m neighbour 6 m high builds only the courses starting at 6 m or above.
            if (adj != null) { float al = alongX ? adj.w : adj.d; if (!(al < L - 0.01f || (Mathf.Abs(al - L) < 0.01f && r.rooms.IndexOf(room) < r.rooms.IndexOf(adj)))) aL = r.Height(adj); }
            // The last course may rise past H. The course height must be positive or this loop
            // never ends.
            for (float gy = 0f; gy < H - 0.01f; )
            {
                bool fine = gy < r.fineHeight - 0.01f || !tall;
                float cw = fine ? w : uw;
                float ch = fine ? h : uh;
                if (gy < aL - 0.01f) { gy += ch; continue; }     // left to the neighbour
                bool opening = open && gy < r.doorHeight - 0.01f;
                var runs = new List<Vector2>();   // [from,to] along the wall to build
                // If the door is as wide as the wall, an opening course builds no runs at all.
                if (opening) { if (L / 2f > r.doorWidth / 2f + 0.01f) { runs.Add(new Vector2(-L / 2f, -r.doorWidth / 2f)); runs.Add(new Vector2(r.doorWidth / 2f, L / 2f)); } }
                else runs.Add(new Vector2(-L / 2f, L / 2f));
                foreach (var run in runs) Course(b, root, r, room, side, run.x, run.y, gy, cw, ch);
                // A course that straddles door height left its middle open. The strip above the
                // door is filled in base-height steps from door height up to the course top.
                if (opening && gy + ch > r.doorHeight + 0.01f)       // keep building the wall above the opening
                {
                    for (float vy = r.doorHeight; vy < gy + ch - 0.01f; vy += h)
                        Course(b, root, r, room, side, -Mathf.Min(r.doorWidth, L) / 2f, Mathf.Min(r.doorWidth, L) / 2f, vy, w, h);
                }
                gy += ch;
            }
        }
    }

    /// <summary>One course of a wall from a to b2: pieces of the course's size
    /// first, then the leftover filled row by row with base-size pieces and a
    /// scaled tail.</summary>
    private static void Course(Built b, Transform root, VaultLayout r, RoomDef room, string side,
        float a, float b2, float y, float w, float h)
    {
        float W = r.wallWidth, H = r.wallHeight;
        float cursor = a;
        // Whole pieces of the course size come first. A leftover under 5 cm is dropped. For
        // example, a 9 m run with 4 m pieces and a 2 m base uses two pieces to 8 m, then each base
        // row gets a 1 m tail at scale 0.5.
        for (; b2 - cursor >= w - 0.01f; cursor += w)
            WallPiece(b, root, r, room, side, cursor + w / 2f, y, w / W, h / H);
        if (b2 - cursor < 0.05f) return;
        for (float fy = y; fy < y + h - 0.01f; fy += H)
        {
            float fx = cursor;
            for (; b2 - fx >= W - 0.01f; fx += W)
                WallPiece(b, root, r, room, side, fx + W / 2f, fy, 1f, 1f);
            if (b2 - fx > 0.05f)
                WallPiece(b, root, r, room, side, (fx + b2) / 2f, fy, (b2 - fx) / W, 1f);
        }
    }

    // Queues one wall piece, scaled to the layout's wall size when the layout asks
    // for it and offset so the piece's base sits on the course.
    private static void WallPiece(Built b, Transform root, VaultLayout r, RoomDef room, string side,
        float along, float y, float sx, float sy)
    {
        bool alongX = side == "n" || side == "s";
        Vector3 at = SidePoint(room, side, along);
        b.Pending.Enqueue(() =>
        {
            // The shape is looked up when the piece spawns, not when it is queued.
            PieceShape shape = PieceShape.Of(r.wallPiece);
            var scale = new Vector3(sx, sy, 1f);
            if (r.wallFit && shape.Found && shape.Size.x > 0.1f && shape.Size.y > 0.1f)
                scale = new Vector3(sx * r.wallWidth / shape.Size.x, sy * r.wallHeight / shape.Size.y, 1f);
            // This lines the piece's bounds up so their x center and bottom sit on the course
            // point, with the same rotation as the piece.
            Vector3 offset = shape.Found && shape.Size.y > 0.1f
                ? new Vector3(-shape.Center.x * scale.x, -shape.Min.y * scale.y, 0f) : Vector3.zero;
            var rot = Quaternion.Euler(0f, alongX ? 0f : 90f, 0f);
            RaidDecor.Spawn(b, root, r.wallPiece, at + Vector3.up * (y + r.wallY) + rot * offset, rot, scale, true, false);
        });
    }

    // Wall-width segments along one side of a room, skipping the doorway on open sides.
    private static IEnumerable<Segment> Segments(VaultLayout r, RoomDef room, string side)
    {
        bool along = side == "n" || side == "s";
        float length = along ? room.w : room.d;
        int n = Mathf.Max(1, Mathf.RoundToInt(length / r.wallWidth));
        bool open = room.open.Contains(side);
        for (int i = 0; i < n; i++)
        {
            float a = -length / 2f + r.wallWidth * (i + 0.5f);
            // Any segment that overlaps the doorway is skipped. With a 10 m wall, 2 m width and a
            // 4 m door, centers -2, 0 and 2 are dropped, leaving -4 and 4.
            if (open && Mathf.Abs(a) < r.doorWidth / 2f + r.wallWidth / 2f - 0.01f) continue;
            yield return new Segment { Center = SidePoint(room, side, a), Along = along };
        }
    }

    // First other room whose opposite face lies on this wall and overlaps it by
    // more than half a metre.
    internal static RoomDef Neighbor(VaultLayout r, RoomDef room, string side)
    {
        bool x = side == "n" || side == "s";
        float edge = side == "n" ? room.z + room.d / 2f : side == "s" ? room.z - room.d / 2f
            : side == "e" ? room.x + room.w / 2f : room.x - room.w / 2f;
        foreach (var o in r.rooms)
        {
            if (o == room) continue;
            float oe = side == "n" ? o.z - o.d / 2f : side == "s" ? o.z + o.d / 2f
                : side == "e" ? o.x - o.w / 2f : o.x + o.w / 2f;
            // Faces count as touching within 5 cm, and rooms must overlap by more than 0.5 m. The
            // first room in list order wins.
            if (Mathf.Abs(oe - edge) > 0.05f) continue;                     // not on this wall
            float a0 = x ? room.x - room.w / 2f : room.z - room.d / 2f, a1 = x ? room.x + room.w / 2f : room.z + room.d / 2f;
            float b0 = x ? o.x - o.w / 2f : o.z - o.d / 2f, b1 = x ? o.x + o.w / 2f : o.z + o.d / 2f;
            if (Mathf.Min(a1, b1) - Mathf.Max(a0, b0) <= 0.5f) continue;
            return o;
        }
        return null;
    }

    private static Segment Doorway(VaultLayout r, RoomDef room, string side) =>
        new Segment { Center = SidePoint(room, side, 0f), Along = side == "n" || side == "s" };

    // Point on a room's wall face, along it offset from the middle (signed).
    internal static Vector3 SidePoint(RoomDef room, string side, float offset) =>
        side switch
        {
            "n" => new Vector3(room.x + offset, 0f, room.z + room.d / 2f),
            "s" => new Vector3(room.x + offset, 0f, room.z - room.d / 2f),
            "e" => new Vector3(room.x + room.w / 2f, 0f, room.z + offset),
            _ => new Vector3(room.x - room.w / 2f, 0f, room.z + offset),
        };

    // Lights down the east and west walls, every lightEvery, stepping around doorways.
    private static IEnumerable<Vector3> Lights(VaultLayout r, RoomDef room)
    {
        foreach (var side in new[] { "e", "w" })
        {
            float x = side == "e" ? room.x + room.w / 2f - 2f : room.x - room.w / 2f + 2f;
            // The first light sits half a spacing in from the south face, and each light 2 m in
            // from its wall. lightEvery must be positive. For example, d 20 and spacing 8 puts
            // lights at z-6 and z+2.
            for (float z = room.z - room.d / 2f + r.lightEvery / 2f; z < room.z + room.d / 2f; z += r.lightEvery)
                if (!room.open.Contains(side) || Mathf.Abs(z - room.z) >= r.doorWidth / 2f + 1f)
                    yield return new Vector3(x, 0f, z);
        }
    }

    internal struct Segment { public Vector3 Center; public bool Along; }
}
