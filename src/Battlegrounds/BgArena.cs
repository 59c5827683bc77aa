/*
 * Builds, keeps and tears down the physical copies of the battleground maps from BgDefs, and
 * answers queries about them. Tick drives everything. On each call it runs queued spawn actions
 * under a shared piece and time budget, and twice a second it toggles lights by camera distance.
 * Once a second it builds copies whose edge is near the given position and destroys those that
 * have drifted far away. BuildCopy places the colliders at once and queues closures for the
 * visible pieces; those closures run Tile, WallLine, Prop, FlagObject and PointObject, which all
 * end in Spawn. Every copy lives in the static Copies dictionary, and the accessors return null
 * for a copy that is absent or whose root has been destroyed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.World;
using ValheimMMO.World.Builds;
using Object = UnityEngine.Object;

namespace ValheimMMO.Battlegrounds
{
    // Each map copy is built when a lobby player comes near it and torn down once nobody is near.
    // The pieces are the game's own, so the arena looks and behaves like a normal build, but
    // spawning hundreds of pieces at once is far too much for one frame, so the work is queued
    // and drained over several frames.
    public static class BgArena
    {
        /// <summary>
        /// A '|'-separated chain of pole prefab names handed straight to PieceShape.Of by
        /// FlagObject and PointObject.
        /// </summary>
        public const string PolePiece = "wood_pole_log_4|wood_pole_log|wood_pole2";

        // keyed by map id and copy, so two copies of the same map can run alongside each other
        private static readonly Dictionary<string, Built> Copies = new Dictionary<string, Built>();
        /// <summary>
        /// Chains already warned about, so each missing chain is logged once until Rebuild clears
        /// the set; the per-copy Missing counter still counts every miss.
        /// </summary>
        private static readonly HashSet<string> MissingLogged = new HashSet<string>();
        /// <summary>
        /// Time.time when the next once-a-second build/teardown scan may run; Rebuild sets it to 0
        /// so the next Tick scans at once.
        /// </summary>
        private static float _next;
        private static float _nextLights;

        /// <summary>
        /// Both margins are measured from the map's edge (XZ distance to the origin minus the
        /// radius). The gap between them stops flicker: at d = 400 an absent copy is not built and
        /// a present one is kept.
        /// </summary>
        public const float BuildMargin = 350f;
        public const float KeepMargin = 650f;
        /// <summary>
        /// Limits for draining the queues in one Tick, shared by all copies: at most 60 actions,
        /// and once 8 have run, none started after 4 ms.
        /// </summary>
        private const int PiecesPerFrame = 60;
        private const double FrameBudgetMs = 4.0;

        public static Vector3? Preview;

        /// <summary>
        /// For example, map id "arena" copy 1 gives "arena|1"; EnsureBuilt builds the same string
        /// inline, so the two must stay in step.
        /// </summary>
        private static string Key(BgMapDef m, int copy) { return m.id + "|" + copy; }

        /// <summary>
        /// True as soon as the root exists, even with pieces still queued; a destroyed root
        /// compares equal to null in Unity, so a torn-down copy reads as absent.
        /// </summary>
        public static bool HasCopy(BgMapDef m, int copy)
        {
            Built b;
            return Copies.TryGetValue(Key(m, copy), out b) && b.Root != null;
        }

        /// <summary>
        /// Also needs an empty queue. A WallLine action enqueues its pieces only when it runs, so
        /// the queue can grow while draining, and this turns true only after those pieces too.
        /// </summary>
        public static bool IsBuilt(BgMapDef m, int copy)
        {
            Built b;
            return Copies.TryGetValue(Key(m, copy), out b) && b.Root != null && b.Pending.Count == 0;
        }

        /// <summary>
        /// Shared lookup for every accessor below: null for a null map, a missing key or a
        /// destroyed root.
        /// </summary>
        internal static Built Get(BgMapDef m, int copy)
        {
            Built b;
            return m != null && Copies.TryGetValue(Key(m, copy), out b) && b.Root != null ? b : null;
        }

        // diagnostics for the admin dump: what actually got built
        public static object Stats(BgMapDef m, int copy)
        {
            // Anonymous snapshot for the admin dump; each gates entry is true while that gate
            // group is active, which means closed.
            var b = Get(m, copy);
            if (b == null) return null;
            return new
            {
                pieces = b.Pieces,
                missing = b.Missing,
                queued = b.Pending.Count,
                lights = b.Lights.Count,
                litLights = b.Lights.Count(l => l != null && l.enabled),
                gates = b.Gates.Select(g => g != null && g.activeSelf).ToArray(),
                // heightfield details, when the map has terrain
                terrain = b.Terrain == null ? null : new { vertices = b.Terrain.Vertices, material = b.Terrain.Material }
            };
        }

        // Builds copies near the lobby, schedules the pieces over several frames, and removes them
        // again once nobody is around.  Checks once a second and drains its queues on every call.
        private static int SolidLayer
        {
            get
            {
                // NameToLayer gives -1 for an unknown layer, which is clamped to 0; the -1 field
                // value only marks "not looked up yet".
                if (_solidLayer < 0)
                    _solidLayer = Mathf.Max(0, LayerMask.NameToLayer("static_solid"));
                return _solidLayer;
            }
        }
        private static int _solidLayer = -1;

        public static void Tick(Vector3? near)
        {
            // One stopwatch and one counter for all copies, so copies earlier in dictionary order
            // drain first.
            Stopwatch sw = Stopwatch.StartNew();
            int budget = 0;
            foreach (var b in Copies.Values)
            {
                // At least 8 actions run per call even on a slow frame, so building always makes
                // progress; after that, the 4 ms budget or the 60-action cap stops it.
                while (b.Pending.Count > 0 && budget < PiecesPerFrame && (budget < 8 || sw.Elapsed.TotalMilliseconds < FrameBudgetMs))
                {
                    b.Pending.Dequeue()();
                    budget++;
                }
            }

            // light LOD runs twice a second: it is only toggles on the lights that exist
            if (Time.time >= _nextLights)
            {
                _nextLights = Time.time + 0.5f;
                LightLod();
            }

            // The scan waits for ZNetScene, because BuildCopy spawns game prefabs.
            if (Time.time < _next || ZNetScene.instance == null) return;
            _next = Time.time + 1f;
            foreach (BgMapDef m in BgDefs.Db.maps)
            {
                for (int k = 0; k < m.copies; k++)
                {
                    string key = Key(m, k);
                    // a build half-way through its queue still counts as present
                    bool has = Copies.TryGetValue(key, out Built old) && old.Root != null;
                    // With no position, d is MaxValue, so every present copy is torn down and none
                    // is built. Example: origin 1000 m away with radius 200 gives d = 800, which
                    // is beyond KeepMargin.
                    float d = near.HasValue ? Utils.DistanceXZ(near.Value, BgDefs.Origin(m, k)) - BgDefs.Radius(m) : float.MaxValue;
                    // Building also needs the position above y 1000; keeping a copy checks
                    // distance only.
                    if (!has && near.HasValue && near.Value.y > 1000f && d < BuildMargin)
                        Copies[key] = BuildCopy(m, k);
                    else if (has && d > KeepMargin)
                    {
                        // Destroy is deferred to the end of the frame, but the entry is removed
                        // now, so HasCopy is false at once and the copy's unrun queue is dropped
                        // with it.
                        UnityEngine.Object.Destroy(old.Root);
                        Copies.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Builds whatever the distance or height; the next scan still tears the copy down if the
        /// given position is beyond KeepMargin.
        /// </summary>
        public static void EnsureBuilt(BgMapDef m, int copy)
        {
            if (m == null || ZNetScene.instance == null) return;
            if (!HasCopy(m, copy)) Copies[m.id + "|" + copy] = BuildCopy(m, copy);
        }

        public static void Clear()
        {
            foreach (var x in Copies.Values)
                if (x.Root != null) UnityEngine.Object.Destroy(x.Root);
            Copies.Clear();
        }

        // Rebuild so piece-fitting changes can be tested without a world reset.
        public static int Rebuild()
        {
            // Returns how many copies were dropped; those still near are rebuilt by the next Tick,
            // because _next is zeroed.
            int n = Copies.Count;
            Clear();
            // the fitting caches are cleared too, so a change to the measurement code is testable in place
            PieceShape.ClearCache();
            MissingLogged.Clear();
            _next = 0f;
            return n;
        }

        // Toggle the match gates.
        public static void SetGatesClosed(BgMapDef m, int copy, bool closed)
        {
            // A gate group's colliders and pieces are its children, so setting it active closes
            // the gate and deactivating it opens it.
            var b = Get(m, copy);
            if (b == null) return;
            foreach (GameObject g in b.Gates)
                if (g != null && g.activeSelf != closed) g.SetActive(closed);
        }

        public static GameObject FlagHome(BgMapDef m, int copy, int team)
        {
            var b = Get(m, copy);
            // team must be 0 or 1; the entry is null when the map has no flag for that team.
            return b == null ? null : b.FlagsHome[team];
        }

        public static PointVisual Point(BgMapDef m, int copy, int index)
        {
            var b = Get(m, copy);
            // Null past the last point; entries exist from build time, but their label and lights
            // fill in only when the queued PointObject runs.
            return b != null && index < b.Points.Count ? b.Points[index] : null;
        }

        public static Transform Root(BgMapDef m, int copy)
        {
            var b = Get(m, copy);
            return b == null ? null : b.Root.transform;
        }

        // Lights are the only thing that makes a dark arena playable, and also dozens of dynamic
        // lights per copy.  So only lights near the camera are enabled, and only the near ones cast
        // shadows.
        private static void LightLod()
        {
            // Uses full 3D distance to the main camera. Example with lightRange 60 and shadowRange
            // 20: a light 30 m away is on without shadows, one 10 m away is on with its recorded
            // shadow mode.
            var cam = Utils.GetMainCamera();
            if (cam == null) return;
            Vector3 p = cam.transform.position;
            foreach (var b in Copies.Values)
            {
                if (b.Root == null) continue;
                for (int i = 0; i < b.Lights.Count; i++)
                {
                    var l = b.Lights[i];
                    if (l == null) continue;
                    float d = Vector3.Distance(l.transform.position, p);
                    bool on = d < b.Map.lightRange;
                    if (l.enabled != on) l.enabled = on;
                    // Shadows[i] is the mode recorded for Lights[i]; lights made by PointLight
                    // record None, so only lights inside spawned prefabs can get shadows back.
                    var sh = d < b.Map.shadowRange ? b.Shadows[i] : UnityEngine.LightShadows.None;
                    // The shadow mode is written only while the light is on; a light turned off
                    // keeps whatever mode it had.
                    if (on && l.shadows != sh) l.shadows = sh;
                }
            }
        }

        /// <summary>
        /// Handles to one control point's label and lights, filled in by PointObject so the match
        /// code can recolour or relabel it.
        /// </summary>
        public class PointVisual
        {
            public TextMesh Label;
            public readonly List<Light> Lights = new List<Light>();
        }

        /// <summary>
        /// State of one copy. Lights and Shadows are parallel lists that must be appended together,
        /// as PointLight and Spawn do. Gates and FlagsHome are indexed by team 0 or 1. Pieces
        /// counts successful spawns; Missing counts failed chain lookups and failed spawns.
        /// </summary>
        internal class Built
        {
            public GameObject Root;
            public BgMapDef Map;
            public int Copy;
            public int Pieces;
            public int Missing;
            public BgTerrain.Built Terrain;
            public readonly Queue<Action> Pending = new Queue<Action>();
            public readonly List<Light> Lights = new List<Light>();
            public readonly List<UnityEngine.LightShadows> Shadows = new List<UnityEngine.LightShadows>();
            public readonly GameObject[] Gates = new GameObject[2];
            public readonly GameObject[] FlagsHome = new GameObject[2];
            public readonly List<PointVisual> Points = new List<PointVisual>();
        }

        // ---- building --------------------------------------------------------------------

        private static Built BuildCopy(BgMapDef m, int copy)
        {
            // The colliders are made synchronously. The queue then holds, in order: floor tiles,
            // boundary lines, block pieces, ramp tiles, wall lines, gate lines, props, lights,
            // flags and points. Wall line actions add their pieces at the back when they run.
            var b = new Built { Map = m, Copy = copy };
            b.Root = new GameObject(string.Format("ValheimMMO_Battleground_{0}_{1}", m.id, copy));
            b.Root.transform.SetPositionAndRotation(BgDefs.Origin(m, copy), Quaternion.identity);
            Transform root = b.Root.transform;
            float hw = m.HalfW, hd = m.HalfD;

            // solid geometry first, outside the piece queue: the player must be standing on something
            // solid the moment the server places them in the map, and this is a handful of cheap
            // box colliders, not a piece-building cost worth amortising
            if (m.terrain != null)
            {
                b.Terrain = BgTerrain.Build(m, root, SolidLayer);
            }
            else
            {
                // One metre thick with its top face at local y 0.
                Box(root, "floor", new Vector3(0f, -0.5f, 0f), new Vector3(m.width, 1f, m.depth), Quaternion.identity);
            }
            // Invisible boundary walls 1 m thick just outside the map, spanning y -1 to 39; they
            // are 2 m longer than the sides so the corners close.
            Box(root, "edge_n", new Vector3(0f, 19f, hd + 0.5f), new Vector3(m.width + 2f, 40f, 1f), Quaternion.identity);
            Box(root, "edge_s", new Vector3(0f, 19f, -hd - 0.5f), new Vector3(m.width + 2f, 40f, 1f), Quaternion.identity);
            Box(root, "edge_e", new Vector3(hw + 0.5f, 19f, 0f), new Vector3(1f, 40f, m.depth + 2f), Quaternion.identity);
            Box(root, "edge_w", new Vector3(-hw - 0.5f, 19f, 0f), new Vector3(1f, 40f, m.depth + 2f), Quaternion.identity);

            foreach (var k in m.blocks)
                Box(root, "block", new Vector3(k.x, Y(k.y) + k.h / 2f, k.z), new Vector3(k.w, k.h, k.d), Quaternion.identity);
            foreach (var rp in m.ramps)
                RampCollider(root, rp);
            foreach (var w in m.walls)
                WallCollider(root, w);
            // Only the first two bases get a gate group; its colliders, and later its pieces, are
            // children of that object, so one SetActive toggles the whole gate.
            for (int i = 0; i < m.bases.Count && i < 2; i++)
            {
                var go = new GameObject("gate_" + i);
                go.transform.SetParent(root, false);
                foreach (var g in m.bases[i].gates) WallCollider(go.transform, g);
                b.Gates[i] = go;
            }

            // the visible pieces are the expensive part
            if (m.terrain == null) // heightfield terrain is the floor
            {
                // Tiles are resized to cover the floor exactly. Example: width 30 with tile 4
                // gives nx = 8 and tx = 3.75. The tile size is clamped to at least 2.
                float tile = Mathf.Max(2f, m.floor.tile);
                int nx = Mathf.Max(1, Mathf.CeilToInt(m.width / tile));
                int nz = Mathf.Max(1, Mathf.CeilToInt(m.depth / tile));
                float tx = m.width / nx, tz = m.depth / nz;
                for (int ix = 0; ix < nx; ix++)
                    for (int iz = 0; iz < nz; iz++)
                    {
                        Vector3 at = new Vector3(-hw + tx * (ix + 0.5f), 0f, -hd + tz * (iz + 0.5f));
                        b.Pending.Enqueue(() => Tile(b, root, m.floor.piece, at, Quaternion.identity, tx, tz));
                    }
            }
            var corners = new[] {
                new Vector3(-hw, 0f, -hd), new Vector3(hw, 0f, -hd), new Vector3(hw, 0f, hd), new Vector3(-hw, 0f, hd) };
            // The boundary pieces run along the four edges; (i + 1) % 4 joins the last corner back
            // to the first.
            for (int i = 0; i < 4; i++)
                WallLine(b, root, m.boundary.piece, corners[i], corners[(i + 1) % 4], 0f, m.boundary.height, m.boundary.unit);

            foreach (var k in m.blocks) BlockPieces(b, root, k);
            foreach (var rp in m.ramps) RampPieces(b, root, rp);
            foreach (var w in m.walls)
                WallLine(b, root, w.piece, new Vector3(w.x1, 0f, w.z1), new Vector3(w.x2, 0f, w.z2), Y(w.y), w.h, w.unit);
            for (int i = 0; i < 2; i++)
            {
                if (b.Gates[i] == null) continue;
                // Gate pieces are parented under the gate object, so they hide and show with its
                // colliders.
                foreach (var g in m.bases[i].gates)
                    WallLine(b, b.Gates[i].transform, g.piece,
                        new Vector3(g.x1, 0f, g.z1), new Vector3(g.x2, 0f, g.z2), Y(g.y), g.h, g.unit);
            }
            foreach (var p in m.props)
            {
                PropDef pd = p;
                b.Pending.Enqueue(() => Prop(b, root, pd));
            }
            foreach (var l in m.lights)
            {
                LightDef ld = l;
                b.Pending.Enqueue(() => PointLight(b, root, new Vector3(ld.x, ld.y, ld.z), ld.color, ld.range, ld.intensity));
            }

            if (m.Ctf)
            {
                for (int t = 0; t < m.flags.Count && t < 2; t++)
                {
                    int team = t;
                    // The home marker exists at once, so FlagHome works before the queue drains;
                    // the visible flag is parented under it later.
                    var home = new GameObject("flag_" + t);
                    home.transform.SetParent(root, false);
                    home.transform.localPosition = new Vector3(m.flags[t].x, m.flags[t].y, m.flags[t].z);
                    b.FlagsHome[t] = home;
                    b.Pending.Enqueue(() => FlagObject(b, home.transform, team));
                }
            }
            if (m.Control)
            {
                foreach (var cp in m.points)
                {
                    // Added now, so Point(index) returns it immediately; its fields are set when
                    // the queued PointObject runs.
                    var pv = new PointVisual();
                    b.Points.Add(pv);
                    ControlPointDef c = cp;
                    b.Pending.Enqueue(() => PointObject(b, root, c, pv));
                }
            }

            // gates start closed until the match opens them
            for (int i = 0; i < 2; i++)
                if (b.Gates[i] != null) b.Gates[i].SetActive(true);

            // The logged count holds one action per wall line, not the pieces that line spawns
            // later.
            Plugin.Log.LogInfo(string.Format("Battlegrounds: building {0} copy {1} ({2} pieces queued)",
                m.name, copy + 1, b.Pending.Count));
            return b;
        }

        /// <summary>
        /// A collider-only object on the solid layer; size is the full extent, centred on local.
        /// </summary>
        private static void Box(Transform parent, string name, Vector3 local, Vector3 size, Quaternion rot)
        {
            var go = new GameObject(name) { layer = SolidLayer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            go.transform.localRotation = rot;
            go.AddComponent<BoxCollider>().size = size;
        }

        private static void WallCollider(Transform parent, WallDef w)
        {
            // LookRotation turns local Z along the line, so the box's depth is the line length;
            // lines shorter than 0.1 m are skipped and thickness is at least 0.2.
            Vector3 a = new Vector3(w.x1, 0f, w.z1), b = new Vector3(w.x2, 0f, w.z2);
            Vector3 d = b - a;
            if (d.sqrMagnitude < 0.01f) return;
            Vector3 mid = (a + b) / 2f + Vector3.up * (Y(w.y) + w.h / 2f);
            Box(parent, "wall", mid, new Vector3(Mathf.Max(0.2f, w.thick), w.h, d.magnitude),
                Quaternion.LookRotation(d.normalized));
        }

        private static float DirYaw(string dir) { return BgDefs.DirYaw(dir); }

        /// <summary>
        /// A NaN height in the definitions is treated as 0.
        /// </summary>
        private static float Y(float y) { return float.IsNaN(y) ? 0f : y; }

        // -- ramps ---------------------------------------------------------------------

        // Yaw of the direction of travel, then pitch up by the rise.
        private static Quaternion RampRotation(RampDef r)
        {
            // In Unity a positive X rotation tips the forward end down, so the negative angle
            // tilts it up. Example: h 3 over len 6 gives -26.6°. len is clamped to at least 0.5.
            float pitch = -Mathf.Atan2(r.h, Mathf.Max(0.5f, r.len)) * Mathf.Rad2Deg;
            return Quaternion.Euler(0f, DirYaw(r.dir), 0f) * Quaternion.Euler(pitch, 0f, 0f);
        }

        private static void RampCollider(Transform parent, RampDef r)
        {
            Quaternion rot = RampRotation(r);
            // The slope length; h 3 over len 6 gives 6.71.
            float hyp = Mathf.Sqrt(r.len * r.len + r.h * r.h);
            Vector3 mid = new Vector3(r.x, Y(r.y) + r.h / 2f, r.z);
            var go = new GameObject("ramp") { layer = SolidLayer };
            go.transform.SetParent(parent, false);
            // The 0.6 m box is shifted down along the ramp's normal by half its thickness, so its
            // top face runs from r.y up to r.y + h.
            go.transform.localPosition = mid - rot * Vector3.up * 0.3f; // box sits under the surface line
            go.transform.localRotation = rot;
            go.AddComponent<BoxCollider>().size = new Vector3(r.w, 0.6f, hyp);
        }

        private static void RampPieces(Built b, Transform root, RampDef r)
        {
            Quaternion rot = RampRotation(r);
            float hyp = Mathf.Sqrt(r.len * r.len + r.h * r.h);
            // Tiles are laid along the slope surface in rot's frame, so their tops lie on the
            // collider's top face.
            float tile = Mathf.Max(1f, r.tile);
            int across = Mathf.Max(1, Mathf.CeilToInt(r.w / tile));
            int along = Mathf.Max(1, Mathf.CeilToInt(hyp / tile));
            float tx = r.w / across, tlen = hyp / along;
            Vector3 mid = new Vector3(r.x, Y(r.y) + r.h / 2f, r.z);
            for (int i = 0; i < across; i++)
                for (int j = 0; j < along; j++)
                {
                    Vector3 c = mid + rot * new Vector3(-r.w / 2f + tx * (i + 0.5f), 0f, -hyp / 2f + tlen * (j + 0.5f));
                    b.Pending.Enqueue(() => Tile(b, root, r.piece, c, rot, tx, tlen));
                }
        }

        // -- blocks --------------------------------------------------------------------

        private static void BlockPieces(Built b, Transform root, BlockDef k)
        {
            // The block's footprint bounds around its centre.
            float x0 = k.x - k.w / 2f, x1 = k.x + k.w / 2f, z0 = k.z - k.d / 2f, z1 = k.z + k.d / 2f;
            // sides
            if (k.h > 0.3f)
            {
                var corners = new[] { new Vector3(x0, 0f, z0), new Vector3(x1, 0f, z0), new Vector3(x1, 0f, z1), new Vector3(x0, 0f, z1) };
                for (int i = 0; i < 4; i++)
                    WallLine(b, root, k.side, corners[i], corners[(i + 1) % 4], Y(k.y), k.h, k.unit);
            }
            // top
            if (string.IsNullOrEmpty(k.top)) return;
            float tile = Mathf.Max(1f, k.tile);
            int nx = Mathf.Max(1, Mathf.CeilToInt(k.w / tile)), nz = Mathf.Max(1, Mathf.CeilToInt(k.d / tile));
            float tx = k.w / nx, tz = k.d / nz;
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < nz; j++)
                {
                    // Top tiles are centred on the block's top surface, matching the collider top.
                    Vector3 c = new Vector3(x0 + tx * (i + 0.5f), Y(k.y) + k.h, z0 + tz * (j + 0.5f));
                    b.Pending.Enqueue(() => Tile(b, root, k.top, c, Quaternion.identity, tx, tz));
                }
        }

        // -- pieces --------------------------------------------------------------------

        // One tile laying the chain flat on top at the given point.
        private static void Tile(Built b, Transform root, string chain, Vector3 centerTop, Quaternion rot, float sizeX, float sizeZ)
        {
            // Scales X and Z so the piece fills the tile; Y is left unscaled. The point (centre x,
            // top y, centre z) of the scaled piece lands on centerTop, so its top is flush with
            // the surface. Example: a 2 × 0.5 × 2 piece on a 3.75 m tile scales by 1.875 in X and
            // Z.
            PieceShape s = Shape(b, chain);
            if (s == null) return;
            Vector3 sc = new Vector3(sizeX / Mathf.Max(0.1f, s.Size.x), 1f, sizeZ / Mathf.Max(0.1f, s.Size.z));
            Vector3 centerBottom = new Vector3(s.Center.x, s.Max.y, s.Center.z);
            Spawn(b, root, s.Name, centerTop - rot * Vector3.Scale(centerBottom, sc), rot, sc, false);
        }

        // A run of pieces standing on a line from a to b, filling the height wall by wall.
        private static void WallLine(Built b, Transform parent, string chain, Vector3 a, Vector3 c, float y0, float height, float unit)
        {
            // An empty chain or a height of 0.05 or less adds nothing to the queue.
            if (string.IsNullOrEmpty(chain) || height <= 0.05f) return;
            // Measuring the piece is deferred into the queue; when this action runs it enqueues
            // one more action per piece.
            b.Pending.Enqueue(() =>
            {
                PieceShape s = Shape(b, chain);
                if (s == null) return;
                Vector3 d = c - a;
                d.y = 0f;
                float run = d.magnitude;
                if (run < 0.1f) return;
                // The run and the height are split into whole pieces measured from their own
                // bounds, each scaled to fill its share.
                float width = Mathf.Max(0.25f, s.Width);
                float segH = s.Size.y > 0.2f ? s.Size.y : 2f;
                unit = Mathf.Max(0.25f, unit);
                // Example: run 10 with width 2 and unit 1 gives n = 5 and sx = 1; run 11.4 gives n
                // = 6 and sx = 0.95. A unit of 2 on run 12 gives n = 3, each stretched by 2. Rows
                // are split the same way: height 6 with segH 2 gives 3 rows.
                int n = Mathf.Max(1, Mathf.RoundToInt(run / (width * unit)));
                int rows = Mathf.Max(1, Mathf.RoundToInt(height / (segH * unit)));
                float sx = run / n / width;
                float sy = height / rows / segH;
                Quaternion rot = PieceShape.YawTo(s.LongAxis, d);
                // The stretch along the line goes on whichever local axis is the piece's long side.
                bool alongX = s.LongAxis == Vector3.right;
                // When the long side isn't local X, the stretch goes on local Z and X stays
                // unscaled.
                Vector3 sc = alongX ? new Vector3(sx, sy, 1f) : new Vector3(1f, sy, sx);
                Vector3 bottom = Vector3.Scale(new Vector3(s.Center.x, s.Min.y, s.Center.z), sc);
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < rows; j++)
                    {
                        // Pieces are centred on n equal segments of the line; rows stack upward
                        // from y0 in steps of height / rows.
                        Vector3 at = Vector3.Lerp(a, c, (i + 0.5f) / n);
                        at.y = y0 + j * height / rows;
                        // the scaled bottom centre of the piece lands on the line
                        Vector3 pos = at - rot * bottom;
                        b.Pending.Enqueue(() => Spawn(b, parent, s.Name, pos, rot, sc, false));
                    }
            });
        }

        private static void Prop(Built b, Transform root, PropDef p)
        {
            // p.scale is at least 0.05; a positive size overrides it so the largest mesh extent
            // equals size. Example: a 2 × 5 × 1 mesh with size 10 gives scale 2.
            string chain = BgDefs.PropPrefab(p);
            PieceShape s = Shape(b, chain);
            if (s == null) return;
            // Yaw only; a given size fits the largest mesh extent, keeping the modelled proportions.
            Quaternion rot = Quaternion.Euler(0f, p.yaw, 0f);
            float scale = Mathf.Max(0.05f, p.scale);
            Vector3 meshSize = s.MeshMax - s.MeshMin;
            if (p.size > 0f && meshSize.sqrMagnitude > 0.01f)
                scale = p.size / Mathf.Max(0.1f, Mathf.Max(meshSize.x, Mathf.Max(meshSize.y, meshSize.z)));
            Vector3 sc = Vector3.one * scale;
            // p.y is the ground line of the spot; unless the prop is placed by its pivot, the bottom
            // centre of its mesh is moved onto that line.
            Vector3 mid = new Vector3(p.x, p.y, p.z);
            Vector3 pos = mid;
            // Pivot props, and props with empty mesh bounds, are placed with their pivot exactly
            // at the spot.
            if (!p.pivot && s.MeshMax != s.MeshMin)
            {
                Vector3 c = new Vector3((s.MeshMin.x + s.MeshMax.x) / 2f, s.MeshMin.y, (s.MeshMin.z + s.MeshMax.z) / 2f);
                pos = mid - rot * Vector3.Scale(c, sc);
                // On terrain a ground prop is lowered to the lowest point under its footprint,
                // plus its sink share of its height.
                if (b.Map.terrain != null && p.ground)
                {
                    // Half the side of the sampled square: 0.35 of the largest scaled horizontal
                    // extent, capped at 6 m. Example: scale 2 with a 4 m wide mesh gives 2.8.
                    float half = Mathf.Min(6f, 0.35f * scale * Mathf.Max(s.MeshMax.x - s.MeshMin.x, s.MeshMax.z - s.MeshMin.z));
                    float lo, hi;
                    BgTerrain.Range(b.Map.terrain, p.x - half, p.z - half, p.x + half, p.z + half, out lo, out hi);
                    // The drop is never negative. Example: height 3 at the centre, a low point of
                    // 2.2, sink 0.1 and a scaled height of 5 lower the prop by 0.8 + 0.5 = 1.3.
                    pos.y -= Mathf.Max(0f, BgTerrain.Height(b.Map.terrain, p.x, p.z) - lo)
                             + p.sink * scale * (s.MeshMax.y - s.MeshMin.y);
                }
            }
            // Only props marked solid keep their colliders.
            Spawn(b, root, s.Name, pos, rot, sc, p.solid);
            if (!string.IsNullOrEmpty(p.light))
                PointLight(b, root, mid + Vector3.up * 2f, p.light, p.lightRange, p.lightIntensity);
        }

        // -- objectives ----------------------------------------------------------------

        internal static GameObject FlagObject(Built b, Transform parent, int team)
        {
            // Builds the pole, cloth and team light under a new "flag" object at the parent's
            // origin; the pole is stretched in Y to 4.5 m with its bottom centre at that origin.
            // Example: a 4 m pole segment scales by 1.125.
            TeamDef td = BgDefs.Team(team);
            GameObject root = new GameObject("flag");
            root.transform.SetParent(parent, false);
            const float poleLen = 4.5f;
            PieceShape pole = PieceShape.Of(PolePiece);
            if (pole.Found)
            {
                float segH = pole.Size.y > 0.2f ? pole.Size.y : 4f;
                Vector3 sc = new Vector3(1f, poleLen / segH, 1f);
                Vector3 bottom = new Vector3(pole.Center.x, pole.Min.y, pole.Center.z);
                Spawn(b, root.transform, pole.Name, -Vector3.Scale(bottom, sc), Quaternion.identity, sc, false);
            }
            // ~1.6 x 1.4 m so the coloured team cloth reads like a banner.  It is hung by its top
            // edge from the top of the pole, turned so its wide side faces along X.
            PieceShape cloth = PieceShape.Of(td.cloth);
            if (cloth.Found)
            {
                // Uses the mesh bounds when they are not empty, and falls back to the piece
                // bounds.
                Vector3 fLo = cloth.MeshMax != cloth.MeshMin ? cloth.MeshMin : cloth.Min;
                Vector3 fHi = cloth.MeshMax != cloth.MeshMin ? cloth.MeshMax : cloth.Max;
                float width = Mathf.Max(0.2f, Mathf.Max(fHi.x - fLo.x, fHi.z - fLo.z));
                float height = Mathf.Max(0.2f, fHi.y - fLo.y);
                // A uniform scale that fits the cloth in 1.6 × 1.4 m; a 3.2 × 1 cloth gives
                // min(0.5, 1.4) = 0.5.
                float scale = Mathf.Min(1.6f / width, 1.4f / height);
                Vector3 sc = Vector3.one * scale;
                bool alongX = fHi.x - fLo.x >= fHi.z - fLo.z;
                Quaternion rot = alongX ? Quaternion.identity : Quaternion.Euler(0f, 90f, 0f);
                // The mount point is the scaled top edge at the wide side's minimum end, centred
                // through the thickness. It is placed 0.15 m off the pole axis and 0.1 m below its
                // top.
                Vector3 mountBottom = Vector3.Scale(new Vector3(alongX ? fLo.x : (fLo.x + fHi.x) / 2f, fHi.y, alongX ? (fLo.z + fHi.z) / 2f : fLo.z), sc);
                Spawn(b, root.transform, cloth.Name, new Vector3(0.15f, poleLen - 0.1f, 0f) - rot * mountBottom, rot, sc, false);
            }
            // The light is registered on the copy, so LightLod switches it by distance.
            PointLight(b, root.transform, new Vector3(0f, poleLen + 0.5f, 0f), td.color, 12f, 1.6f);
            return root;
        }

        private static void PointObject(Built b, Transform root, ControlPointDef p, PointVisual pv)
        {
            // The pole is 6 m tall and 1.3 times thicker than normal, with its bottom centre at
            // the point's position.
            var go = new GameObject("point_" + p.id);
            go.transform.SetParent(root, false);
            go.transform.localPosition = new Vector3(p.x, p.y, p.z);
            const float poleLen = 6f;
            PieceShape pole = PieceShape.Of(PolePiece);
            if (pole.Found)
            {
                float segH = pole.Size.y > 0.2f ? pole.Size.y : 4f;
                Vector3 sc = new Vector3(1.3f, poleLen / segH, 1.3f);
                Spawn(b, go.transform, pole.Name, -Vector3.Scale(new Vector3(pole.Center.x, pole.Min.y, pole.Center.z), sc),
                    Quaternion.identity, sc, false);
            }
            // The point lights: one over the top plus four around the foot.
            pv.Lights.Add(PointLight(b, go.transform, new Vector3(0f, 6.5f, 0f), "#d8d8d8", 18f, 2f));
            for (int i = 0; i < 4; i++)
            {
                // Foot lights sit at 45°, 135°, 225° and 315°, at 0.8 of the point radius and 0.6
                // m up; their range equals the radius.
                float a = i * Mathf.PI / 2f + Mathf.PI / 4f;
                pv.Lights.Add(PointLight(b, go.transform, new Vector3(Mathf.Cos(a) * p.radius * 0.8f, 0.6f,
                    Mathf.Sin(a) * p.radius * 0.8f), "#d8d8d8", p.radius, 1.4f));
            }
            // TextMesh has an empty default font and renders nothing without one, so load the same
            // Averia font the game's own world-space texts use (it ships with the game, no bundle
            // needed).
            pv.Label = Label(go.transform, p.name, new Vector3(0f, 8f, 0f), 0.09f);
        }

        // Averia font is loaded from the game via GUIManager, no bundle needed.
        internal static TextMesh Label(Transform parent, string text, Vector3 local, float size)
        {
            // Without GUIManager or its font, the TextMesh keeps its default font.
            var go = new GameObject("label");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            var t = go.AddComponent<TextMesh>();
            var font = GUIManager.Instance != null ? GUIManager.Instance.AveriaSerifBold : null;
            if (font != null)
            {
                t.font = font;
                go.GetComponent<MeshRenderer>().material = font.material;
            }
            // The large font size paired with a small character size keeps the glyphs sharp at a
            // small world size.
            t.fontSize = 96;
            t.characterSize = size;
            t.anchor = TextAnchor.MiddleCenter;
            t.alignment = TextAlignment.Center;
            t.fontStyle = FontStyle.Bold;
            t.text = text;
            return t;
        }

        /// <summary>
        /// The colour is parsed as an HTML colour string; a null or unparseable value gives a warm
        /// default. These lights record None, so LightLod never turns their shadows on. When b is
        /// null, the light is not tracked and stays on.
        /// </summary>
        internal static Light PointLight(Built b, Transform parent, Vector3 local, string color, float range, float intensity)
        {
            var go = new GameObject("light");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            Color c;
            l.color = ColorUtility.TryParseHtmlString(color ?? "", out c) ? c : new Color(1f, 0.85f, 0.65f);
            l.range = range;
            l.intensity = intensity;
            l.shadows = UnityEngine.LightShadows.None;
            if (b != null)
            {
                b.Lights.Add(l);
                b.Shadows.Add(UnityEngine.LightShadows.None);
            }
            return l;
        }

        // ---- helpers -------------------------------------------------------------------

        // First prefab of a chain that exists, measured.
        private static PieceShape Shape(Built b, string chain)
        {
            // A null or empty chain returns null without counting as missing.
            if (string.IsNullOrEmpty(chain)) return null;
            PieceShape s = PieceShape.Of(chain);
            if (s.Found) return s;
            // A chain with an empty entry, such as "a||b" or a trailing '|', is neither counted
            // nor logged.
            if (chain.Split('|').Any(x => x.Trim().Length == 0)) return null; // deliberately empty spot
            // Counted on every call, so a missing floor piece adds one per tile.
            b.Missing++;
            if (MissingLogged.Add(chain))
                Plugin.Log.LogWarning("Battlegrounds: piece '" + chain + "' not found");
            return null;
        }

        private static GameObject Spawn(Built b, Transform parent, string name, Vector3 local, Quaternion localRot,
            Vector3 scale, bool solid)
        {
            // A destroyed parent compares equal to null, so nothing is spawned or counted.
            if (parent == null) return null;
            // The world position and rotation are worked out from the parent before spawning.
            GameObject go = LocalPrefab.Spawn(name, parent.TransformPoint(local), parent.rotation * localRot,
                CampBuilder.PrepareVisuals);
            if (go == null) { b.Missing++; return null; }
            go.transform.SetParent(parent, true); // keep the spawn's world placement
            // Multiplies the prefab's own scale rather than replacing it.
            if (scale != Vector3.one) go.transform.localScale = Vector3.Scale(go.transform.localScale, scale);
            if (!solid)
                foreach (var c in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
            // Every light in the piece is tracked, its shadow mode recorded and switched off;
            // LightLod restores the mode within shadowRange.
            foreach (var l in go.GetComponentsInChildren<Light>(true))
            {
                b.Lights.Add(l);
                b.Shadows.Add(l.shadows);
                l.shadows = UnityEngine.LightShadows.None;
            }
            b.Pieces++;
            return go;
        }
    }
}
