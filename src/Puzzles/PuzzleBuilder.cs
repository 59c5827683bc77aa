/*
 * Spawns puzzle courses on this client near the local player, tears them down when the player
 * moves away, and adds Harmony patches that refuse building beside a course and cancel fall damage
 * near one. Tick drives everything: it advances PuzzleWorld on every call, then every half second
 * measures the distance to each placed course. A course in range whose zones are loaded is built
 * by Ensure. Ensure spawns the pieces, support poles and stop markers under one root GameObject
 * and records where each piece stands. Courses beyond DespawnRange are destroyed by Remove. The
 * static dictionaries below hold this per-course state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Automation;

namespace ValheimMMO.Puzzles
{
    // Builds puzzle courses around the player and takes them away again when they walk on.
    // Everything is spawned locally from the course anchors; nothing runs on the server.
    [HarmonyPatch]
    public static class PuzzleBuilder
    {
        /// <summary>
        /// Between 180 and 260 m Tick neither builds nor removes, so a player hovering near one
        /// distance does not make a course flicker in and out.
        /// </summary>
        public const float SpawnRange = 180f;
        public const float DespawnRange = 260f;

        /// <summary>
        /// Time.time of the next full scan; Tick sets it 0.5 s ahead after each scan.
        /// </summary>
        private static float _next;

        private sealed class Built
        {
            public GameObject Root;
            /// <summary>
            /// Number of objects Ensure actually spawned under Root; a lower child count later
            /// means something was destroyed and the course is rebuilt.
            /// </summary>
            public int Expected;
            /// <summary>
            /// PuzzleCatalog.Generation at build time; any change makes Ensure rebuild.
            /// </summary>
            public int Generation;
            // piece id → ground height and lowest rendered point.
            public readonly Dictionary<string, float[]> Supports = new Dictionary<string, float[]>();
        }

        private static readonly Dictionary<string, Built> Courses = new Dictionary<string, Built>();
        /// <summary>
        /// Counts how many times each course has been built; Remove and Clear leave it untouched.
        /// </summary>
        private static readonly Dictionary<string, int> Spawns = new Dictionary<string, int>();
        private static readonly Dictionary<string, float> NextAirCheck = new Dictionary<string, float>();
        /// <summary>
        /// Shared result buffer for the overlap query; hits beyond 64 in one box are not seen.
        /// </summary>
        private static readonly Collider[] AirHits = new Collider[64];
        /// <summary>
        /// Reflection handles into private Player members, used only by the placement-ghost patch.
        /// </summary>
        private static readonly FieldInfo Ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
        private static readonly FieldInfo Status = AccessTools.Field(typeof(Player), "m_placementStatus");
        private static readonly MethodInfo SetGhostValid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");

        /// <summary>
        /// Reads the live child count, so it drops as soon as pieces are destroyed; 0 when the
        /// course is absent or its root is gone.
        /// </summary>
        public static int BuiltCount(string id) =>
            Courses.TryGetValue(id, out var b) && b.Root != null ? b.Root.transform.childCount : 0;
        public static int SpawnCount(string id) => Spawns.TryGetValue(id, out var n) ? n : 0;

        // Ground height and lowest visual point of each piece, keyed by puzzle piece id.
        public static Dictionary<string, float[]> SupportsOf(string id) =>
            Courses.TryGetValue(id, out var b) ? b.Supports : null;

        // The course's root transform — whatever is under it IS the course.
        public static GameObject RootOf(string id) =>
            Courses.TryGetValue(id, out var b) ? b.Root : null;

        public static void Tick()
        {
            if (TestBridge.IsServer)
            {
                return;
            }
            // With no world loaded, built courses are destroyed and the placed-course state is
            // reset too.
            if (ZoneSystem.instance == null || ZNetScene.instance == null)
            {
                if (Courses.Count > 0)
                {
                    Clear();
                }
                PuzzleWorld.Reset();
                return;
            }
            // Switching puzzles off removes what was built but keeps PuzzleWorld as it is.
            if (!PuzzleCatalog.On)
            {
                if (Courses.Count > 0)
                {
                    Clear();
                }
                return;
            }

            // Runs on every call, before the half-second throttle below.
            PuzzleWorld.Step();
            if (Time.time < _next)
            {
                return;
            }
            _next = Time.time + 0.5f;

            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            foreach (var p in PuzzleWorld.All)
            {
                if (!p.Ok)
                {
                    continue;
                }
                // Horizontal distance only; height above or below the anchor is ignored.
                float d = Utils.DistanceXZ(player.transform.position, p.Anchor);
                // In range but with unloaded zones, neither branch runs (d is below 260), so an
                // existing course is kept and a missing one is not yet built.
                if (d < SpawnRange && AreaLoaded(p))
                {
                    Ensure(p);

                    if (d < AirCheckRange)
                    {
                        CheckAir(p);
                    }
                }
                else if (d > DespawnRange)
                {
                    Remove(p.Def.id);
                }
            }
        }

        private const float AirCheckRange = 120f;
        private const float AirCheckEvery = 6f;
        private const float AirHeight = 4f;

        // Reports natural vegetation standing inside the course, at most every few seconds.
        private static void CheckAir(Placed p)
        {
            if (!Courses.TryGetValue(p.Def.id, out var b) || b.Root == null)
            {
                return;
            }
            // Each course is scanned at most once per AirCheckEvery seconds.
            if (NextAirCheck.TryGetValue(p.Def.id, out var next) && Time.time < next)
            {
                return;
            }
            // The next time is set before scanning, so an empty scan still waits the full
            // interval.
            NextAirCheck[p.Def.id] = Time.time + AirCheckEvery;

            var fresh = new List<ZDOID>();
            foreach (var id in NaturalInAir(p, b.Root))
            {
                // Keeps at most 32 distinct ids per report; NaturalInAir may return the same
                // object once per element it overlaps.
                if (fresh.Count < 32 && !fresh.Contains(id))
                {
                    fresh.Add(id);
                }
            }
            if (fresh.Count > 0)
            {
                PuzzleClient.ReportClear(p.Def.id, fresh);
            }
        }

        // Natural (not player-built) vegetation and trees in the space above each course element.
        public static IEnumerable<ZDOID> NaturalInAir(Placed p, GameObject root)
        {
            foreach (var e in p.Elements)
            {
                // Box half extents come from the element's footprint, each at least 0.1 m, and it
                // is AirHeight tall. For MinX 0 and MaxX 3, the half-width is 1.5; the box centre
                // sits at Top + 0.25 + 2, so it spans 0.25 to 4.25 m above the element. Center.y
                // is used as the world z.
                var half = new Vector3(Mathf.Max(0.1f, (e.MaxX - e.MinX) * 0.5f), AirHeight * 0.5f, Mathf.Max(0.1f, (e.MaxZ - e.MinZ) * 0.5f));
                // All layers are tested (~0) and trigger colliders are skipped.
                int n = Physics.OverlapBoxNonAlloc(new Vector3(e.Center.x, e.Top + 0.25f + AirHeight * 0.5f, e.Center.y), half, AirHits, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    var col = AirHits[i];
                    // The slot is cleared at once so the shared buffer keeps no collider from this
                    // query.
                    AirHits[i] = null;
                    // Skips the course's own pieces and anything belonging to a character.
                    if (col == null || (root != null && col.transform.IsChildOf(root.transform)) || col.GetComponentInParent<Character>() != null)
                    {
                        continue;
                    }
                    var nview = col.GetComponentInParent<ZNetView>();
                    var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                    // A creator of 0 marks an object no player built; objects without a valid ZDO
                    // are skipped.
                    if (zdo == null || zdo.GetLong(ZDOVars.s_creator, 0) != 0)
                    {
                        continue;
                    }
                    if (World.Builds.VegetationClearing.IsVegetation(zdo.GetPrefab()) || PuzzleServer.IsTreeByName(zdo.GetPrefab()))
                    {
                        // Results are produced lazily, one query per element as enumeration
                        // advances.
                        yield return zdo.m_uid;
                    }
                }
            }
        }

        /// <summary>
        /// Requires the zone at the anchor and at the four corners of a square with half-side
        /// Radius around it.
        /// </summary>
        private static bool AreaLoaded(Placed p)
        {
            var zs = ZoneSystem.instance;
            float r = p.Radius;
            return zs.IsZoneLoaded(p.Anchor)
                && zs.IsZoneLoaded(p.Anchor + new Vector3(r, 0, r)) && zs.IsZoneLoaded(p.Anchor + new Vector3(-r, 0, r))
                && zs.IsZoneLoaded(p.Anchor + new Vector3(r, 0, -r)) && zs.IsZoneLoaded(p.Anchor + new Vector3(-r, 0, -r));
        }

        public static void Clear()
        {
            // Keys are copied first because Remove changes the dictionary while looping.
            foreach (var id in Courses.Keys.ToList())
            {
                Remove(id);
            }
        }

        private static void Remove(string id)
        {
            if (!Courses.TryGetValue(id, out var b))
            {
                return;
            }
            if (b.Root != null)
            {
                // Unity destroys the root and every child with it; the entry is dropped from
                // Courses straight away.
                UnityEngine.Object.Destroy(b.Root);
            }
            Courses.Remove(id);
        }

        public static void Ensure(Placed p)
        {
            if (Courses.TryGetValue(p.Def.id, out var existing))
            {
                // Still standing, current and complete.
                if (existing.Root != null && existing.Generation == PuzzleCatalog.Generation && existing.Root.transform.childCount >= existing.Expected)
                {
                    return;
                }
                Remove(p.Def.id);
            }

            // One root per course, so removing the course is a single Destroy.
            var root = new GameObject("ValheimMMO_Puzzle_" + p.Def.id);
            root.transform.position = p.Anchor;

            int expected = 0;
            var supports = new Dictionary<string, float[]>();
            foreach (var e in p.Elements)
            {
                // Elements whose prefab cannot be spawned are skipped and not counted in Expected.
                if (Spawn(e.Piece, e.Pivot, Quaternion.Euler(0, e.Yaw, 0), root.transform) == null)
                {
                    Plugin.Log.LogDebug("Puzzle piece '" + e.Piece + "' not found");
                    continue;
                }
                expected++;
                // The piece is already parented as the last child, so its index is one less.
                int children = root.transform.childCount - 1;

                // Poles under the piece where it stands above the ground.
                expected += Support(p, e, root.transform);

                RecordSupport(root, children, e, supports);
            }

            // A banner at the first stop and at each one after it; the last stop gets a chest.
            for (int i = 0; i < p.Stops.Count; i++)
            {
                var s = p.Stops[i];
                // The first stop gets piece_banner01, the last the chest and those between
                // piece_banner02; with three stops that is banner01, banner02, chest. A course
                // with a single stop gets only banner01.
                var name = i == 0 ? "piece_banner01" : i == p.Stops.Count - 1 ? "piece_chest_wood" : "piece_banner02";
                // Near the far corner of the stop.
                var at = new Vector3(s.MaxX - 0.5f, s.Top, s.MaxZ - 0.5f);
                // Markers face opposite the course heading.
                float yaw = p.Heading + 180;
                if (Spawn(name, at, Quaternion.Euler(0, yaw, 0), root.transform) != null)
                {
                    expected++;
                }
            }

            var built = new Built { Root = root, Expected = expected, Generation = PuzzleCatalog.Generation };
            // Supports are copied into the readonly dictionary of the new record.
            foreach (var kv in supports)
            {
                built.Supports[kv.Key] = kv.Value;
            }
            Courses[p.Def.id] = built;
            // Counts this build on top of any earlier ones for the same id.
            Spawns[p.Def.id] = SpawnCount(p.Def.id) + 1;
        }

        // Spawns a local prefab and puts it under the course root.
        private static GameObject Spawn(string prefab, Vector3 pos, Quaternion rot, Transform parent, Action<GameObject> prepare = null)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return null;
            }
            // Shared visual preparation runs first, then the caller's own prepare step, such as a
            // pole's stretch.
            var got = ValheimMMO.World.LocalPrefab.Spawn(prefab, pos, rot, g => { World.Builds.CampBuilder.PrepareVisuals(g); prepare?.Invoke(g); });
            if (got != null)
            {
                // True keeps the world position and rotation, so callers pass world coordinates,
                // not offsets from the root.
                got.transform.SetParent(parent, true);
            }
            return got;
        }

        // Terrain height at x/z, or the fallback where there is none.
        private static float GroundAt(float x, float z, float fallback)
        {
            if (ZoneSystem.instance == null)
            {
                return fallback;
            }
            float ground = ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0, z));
            // Heights of -1000 or lower are taken as no terrain found.
            return ground > -1000f ? ground : fallback;
        }

        // Ground height and the lowest rendered point of what was spawned for a piece.
        private static void RecordSupport(GameObject root, int firstChild, PlacedElement e, Dictionary<string, float[]> into)
        {
            // Takes the lowest renderer bound over every child from firstChild onward, covering
            // the piece and any poles under it.
            float bottom = float.MaxValue;
            for (int c = firstChild; c < root.transform.childCount; c++)
            {
                foreach (var r in root.transform.GetChild(c).GetComponentsInChildren<Renderer>())
                {
                    bottom = Mathf.Min(bottom, r.bounds.min.y);
                }
            }
            // When nothing has a renderer, no entry is written for the piece.
            if (bottom < float.MaxValue)
            {
                into[e.Def.id] = new[] { GroundAt(e.Center.x, e.Center.y, e.Ground), bottom };
            }
        }

        // Stacks the element's support pole from just below the ground up to the underside of the
        // piece, stretching each pole so the stack fits exactly.
        private static int Support(Placed p, PlacedElement e, Transform parent)
        {
            var pole = World.Builds.PieceShape.Resolve(e.Def.support);
            if (pole == null)
            {
                return 0;
            }
            var shape = World.Builds.PieceShape.Of(pole);
            // Pole length is the unscaled mesh height; flatter meshes spawn no poles.
            float poleLen = shape.MeshMax.y - shape.MeshMin.y;
            if (poleLen < 0.1f)
            {
                return 0;
            }

            // The stack starts 0.6 m below the ground so its foot is buried.
            float rim = GroundAt(e.Center.x, e.Center.y, e.Ground) - 0.6f;
            // Pieces without a known shape are taken as 0.2 m thick.
            float pieceHeight = e.Shape.Found ? Mathf.Max(0.1f, e.Shape.MeshMax.y - e.Shape.MeshMin.y) : 0.2f;
            // For Top 10, a piece 0.5 m thick and ground at 5, rim is 4.4 and need is 5.1 m; gaps
            // under 0.3 m get no pole.
            float need = e.Top - pieceHeight - rim;
            if (need < 0.3f)
            {
                return 0;
            }

            // Each pole may stretch to three times its own length.
            float span = poleLen * 3f;
            // With a pole length of 2 the span is 6. A need of 5.1 gives one pole scaled by 2.55,
            // while 13 gives three poles of 4.33 m each, scaled by about 2.17.
            int n = Mathf.Max(1, Mathf.CeilToInt(need / span));
            float share = need / n;
            float sc = share / poleLen;
            var c = e.Center;
            var at = new Vector3(c.x, 0, c.y);
            int spawned = 0;
            for (int i = 0; i < n; i++)
            {
                // The x and z offsets centre the pole mesh on the element. The y value puts the
                // scaled mesh bottom (MeshMin.y × sc) exactly at rim + i × share, so the poles
                // stack without gaps.
                var pos = new Vector3(at.x - (shape.MeshMin.x + shape.MeshMax.x) * 0.5f,
                    rim + i * share - shape.MeshMin.y * sc,
                    at.z - (shape.MeshMin.z + shape.MeshMax.z) * 0.5f);
                if (Spawn(pole, pos, Quaternion.identity, parent, g => g.transform.localScale = new Vector3(1, sc, 1)) != null)
                {
                    spawned++;
                }
            }
            // Only poles that actually spawned are added to Expected.
            return spawned;
        }

        // Nothing is built within a few metres of a course.
        private static bool Blocked(Vector3 at) =>
            PuzzleCatalog.On && PuzzleWorld.At(at, 6f) != null;

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyPostfix]
        private static void Player_UpdatePlacementGhost(Player __instance)
        {
            // Only the local player is checked, and no-cost cheat or GM bypass skips the
            // restriction.
            if (__instance != Player.m_localPlayer || __instance.NoCostCheat() || ValheimMMO.Server.GmBypass.Local)
            {
                return;
            }
            var ghost = Ghost.GetValue(__instance) as GameObject;
            if (ghost == null)
            {
                return;
            }

            // A placement that is otherwise valid turns red next to a course.
            if ((Player.PlacementStatus)Status.GetValue(__instance) != Player.PlacementStatus.Valid || !Blocked(ghost.transform.position))
            {
                return;
            }
            // Marks the spot as a no-build zone and turns the ghost invalid, the same way the game
            // shows a refused placement.
            Status.SetValue(__instance, Player.PlacementStatus.NoBuildZone);
            SetGhostValid.Invoke(__instance, new object[] { false });
        }

        /// <summary>
        /// Returns the refusal text for a blocked point, or null when building is allowed there.
        /// </summary>
        internal static string PlacementRefusal(Building.PlacementRules.Query q) =>
            Blocked(q.At) ? "A climbing course stands here: build somewhere else." : null;

        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        private static void Character_Damage(Character __instance, HitData hit)
        {
            // Only fall damage taken by the local player is handled.
            if (hit == null || hit.m_hitType != HitData.HitType.Fall || __instance != Player.m_localPlayer)
            {
                return;
            }
            // Needs the no-fall-damage setting present and enabled, and puzzles switched on.
            if (PuzzleCatalog.NoFallDamage == null || !PuzzleCatalog.NoFallDamage.Value || !PuzzleCatalog.On)
            {
                return;
            }
            // Falls near a course do no damage.
            if (PuzzleWorld.At(__instance.transform.position, 8f) == null)
            {
                return;
            }
            // As a prefix this zeroes every damage type before Damage applies the hit, so the fall
            // deals nothing.
            hit.m_damage = default(HitData.DamageTypes);
        }
    }
}
