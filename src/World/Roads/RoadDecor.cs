/*
 * Builds a list of road furniture spots from the current road graph and, on a client, spawns game
 * objects for the spots near the local player and destroys the ones that fall far behind. Ensure
 * rebuilds the list whenever RoadNet.Graph becomes a different object, and it destroys everything
 * spawned for the previous graph first. Tick runs at most once a second: it spawns through Make,
 * SpawnFirst and Ground, retires posts that a territory now covers, and then hands off to
 * EscortBeacons.Tick. EscortBeacons keeps banner-and-torch markers in step with the local player's
 * open escort objectives. RoadHover gives every collider of these objects its hover text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.World.Roads
{
    /// <summary>
    /// Road furniture: waymarkers along the road, and signposts where roads meet at a junction.
    /// Client-side, and spawned near the player only.
    ///
    /// Waymarkers: every 350 m on one side of the road. Signposts: at every junction with two or more road ends,
    /// with the names and the distance to each destination.
    /// </summary>
    public static class RoadDecor
    {
        /// <summary>
        /// Objects spawn inside 150 m but are only dropped beyond 220 m, so a player walking near
        /// the edge does not make a post flicker between spawned and destroyed.
        /// </summary>
        public const float SpawnRange = 150f;
        public const float DropRange = 220f;
        public const float MarkerEvery = 350f;
        /// <summary>
        /// Each chain is a '|'-separated list of prefab names; SpawnFirst uses the first name that
        /// exists locally.
        /// </summary>
        private const string MarkerChain = "stone_pillar|stone_wall_1x1|Piece_grausten_pillar_4m";
        private const string PoleChain = "wood_pole2|wood_pole|wood_pole_log";
        private const string SignChain = "sign|sign_notext";

        public sealed class Spot
        {
            public string Kind;   // "marker" or "signpost"
            public Vector3 Pos;
            public float Yaw;
            public string Text;
            public GameObject Go;
            /// <summary>Set once a territory is seen at this spot, so the check is
            /// not run again every second while the player stands next to it.</summary>
            public bool Blocked;
        }
        private static readonly List<Spot> All = new List<Spot>();
        /// <summary>
        /// The graph the list was built for, compared by reference, so even an identical new graph
        /// causes a full rebuild.
        /// </summary>
        private static RoadGraph _for;
        private static float _next;
        private static float _nextTerritory;

        public static IReadOnlyList<Spot> Spots { get { Ensure(); return All; } }

        private static void Ensure()
        {
            RoadGraph g = RoadNet.Graph;
            // With a null graph the list is left empty after the cleanup.
            if (ReferenceEquals(g, _for)) return;
            foreach (Spot s in All) if (s.Go != null) UnityEngine.Object.Destroy(s.Go);
            All.Clear();
            _for = g;
            if (g == null) return;

            // No waymarker or signpost inside a keep-out.
            var fine = g.Keep != null && g.Keep.Count > 0 ? new KeepIndex(g.Keep, 3f) : null;
            // Without keep-outs every point passes; otherwise a point needs at least 3 m of
            // clearance.
            bool clearOfKeep(Vector2 at) { return fine == null || fine.Clearance(at.x, at.y) >= 3f; }

            foreach (Road r in g.Roads)
            {
                if (r.Kind != "road") continue;
                int n = 0;
                // Markers start 120 m in and stop before the last 120 m. A 1000 m road gets
                // markers at 120, 470 and 820 m; 1170 m is past 880 m. A road under 240 m gets
                // none.
                for (float at = 120f; at < r.Length - 120f; at += MarkerEvery)
                {
                    Vector2 p = r.PointAt(at);
                    Vector2 dir = (r.PointAt(at + 2f) - p).normalized;
                    // The side comes from the low bit of a hash of road id and marker index, so
                    // each marker lands on the same side on every rebuild.
                    Vector2 side = new Vector2(-dir.y, dir.x) * ((Hash(r.Id * 31 + n) & 1) == 0 ? 1f : -1f);
                    // The marker sits 1.6 m beyond the road edge, so on a 4 m wide road it is 3.6
                    // m from the centreline.
                    Vector2 markerAt = p + side * (r.Width * 0.5f + 1f + 0.6f);
                    if (clearOfKeep(markerAt))
                        All.Add(new Spot { Kind = "marker", Pos = new Vector3(markerAt.x, 0f, markerAt.y), Yaw = Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg, Text = "Waymarker" });
                    // The index advances even for a skipped marker, so the markers after it keep
                    // their sides.
                    n++;
                }
            }

            // Signposts: every junction where two or more road ends meet.
            Dictionary<string, List<KeyValuePair<Road, bool>>> fans = new Dictionary<string, List<KeyValuePair<Road, bool>>>();
            foreach (Road r in g.Roads)
            {
                foreach (bool start in new[] { true, false })
                {
                    string id = start ? r.From : r.To;
                    // Only ends at node ids starting with "junction:" count; a road with both ends
                    // at one junction adds two entries.
                    if (string.IsNullOrEmpty(id) || !id.StartsWith("junction:", StringComparison.Ordinal)) continue;
                    List<KeyValuePair<Road, bool>> l;
                    if (!fans.TryGetValue(id, out l)) fans[id] = l = new List<KeyValuePair<Road, bool>>();
                    l.Add(new KeyValuePair<Road, bool>(r, start));
                }
            }
            foreach (var fan in fans)
            {
                // A junction with only one road end gets no signpost.
                if (fan.Value.Count < 2) continue;
                Road first = fan.Value[0].Key;
                bool fs = fan.Value[0].Value;
                Vector2 o = fs ? first.At(0) : first.At(first.Count - 1);
                Vector2 outDir = (fs ? first.PointAt(6f) : first.PointAt(first.Length - 6f)) - o;
                Vector2 side = new Vector2(-outDir.y, outDir.x).normalized;
                // The post stands beside the first road listed: sideways by half its width plus
                // 3.5 m, and 2 m back from the junction, away from the road. If that point is
                // blocked, the junction gets no signpost at all.
                Vector2 at = o + side * (first.Width * 0.5f + 1f + 2.5f) - outDir.normalized * 2f;
                if (!clearOfKeep(at)) continue;
                List<string> lines = new List<string>();
                foreach (KeyValuePair<Road, bool> f in fan.Value)
                {
                    string dest = Destination(g, f.Key, f.Value, 0);
                    // Null destinations are dropped, and two roads leading to the same name and
                    // distance make one line.
                    if (dest != null && !lines.Contains(dest)) lines.Add(dest);
                }
                All.Add(new Spot { Kind = "signpost", Pos = new Vector3(at.x, 0f, at.y),
                                   Yaw = Mathf.Atan2(outDir.x, outDir.y) * Mathf.Rad2Deg,
                                   Text = "Signpost\n" + string.Join("\n", lines.Select(l => "→ " + l)) });
            }
        }

        /// <summary>Name and distance of the node a road leads to; through junctions, the longest onward road is followed.</summary>
        private static string Destination(RoadGraph g, Road r, bool fromStart, int depth)
        {
            // The far end is the end away from the junction the sign stands at.
            string far = fromStart ? r.To : r.From;
            RoadNode node = g.Node(far);
            // The distance is the length of the road that reaches the named node, in tenths of a
            // km: 1234 m rounds to 12, which is shown as 1.2 km.
            if (node != null) return $"{node.Name} ({Mathf.RoundToInt(r.Length / 100f) / 10f:0.0} km)";
            // A chain of up to six roads is followed; this limit also stops loops between
            // junctions.
            if (depth > 4 || string.IsNullOrEmpty(far)) return null;
            // Among the other roads at that node the longest one is followed; on equal lengths,
            // the one first in the graph's order wins.
            Road onward = g.Roads.Where(o => o != r && (o.From == far || o.To == far)).OrderByDescending(o => o.Length).FirstOrDefault();
            if (onward != null) return Destination(g, onward, onward.From == far, depth + 1);
            return null;
        }

        /// <summary>
        /// The product wraps around on overflow, and the unsigned shift makes the result
        /// non-negative.
        /// </summary>
        private static int Hash(int v) { unchecked { return (int)(((uint)(v * -1640531535)) >> 7); } }

        public static void Tick()
        {
            // Dedicated servers have no local player and spawn nothing.
            if (ZNet.instance == null || ZNet.instance.IsDedicated()) return;
            Player me = Player.m_localPlayer;
            if (me == null || ZoneSystem.instance == null) return;
            if (Time.time < _next) return;
            _next = Time.time + 1f;

            Ensure();
            Vector3 p = me.transform.position;
            // While this is true, nothing is spawned or dropped, and escort beacons are not
            // updated either.
            if (HeightLayers.Sky(p.y)) return;   // road furniture is a thing on the ground
            // A spawned post is retired when a territory appears on top of it.
            bool keepWatch = Time.time >= _nextTerritory;
            // Territory checks on spawned and blocked spots run at most every 5 seconds.
            if (keepWatch) _nextTerritory = Time.time + 5f;

            foreach (Spot s in All)
            {
                float d = Utils.DistanceXZ(s.Pos, p);
                if (s.Go != null && d > DropRange) { UnityEngine.Object.Destroy(s.Go); s.Go = null; continue; }
                // A post that a territory now covers within 3 m is destroyed and marked, so it is
                // not respawned at once.
                if (s.Go != null && keepWatch && RoadTerritory.LocalTerritoryAt(s.Pos, 3f))
                {
                    UnityEngine.Object.Destroy(s.Go); s.Go = null; s.Blocked = true; continue;
                }
                // Only unspawned spots inside SpawnRange in a loaded zone go on.
                if (s.Go != null || d >= SpawnRange || !ZoneSystem.instance.IsZoneLoaded(s.Pos)) continue;
                // A blocked spot is only looked at again on a territory check.
                if (!keepWatch && s.Blocked) continue;
                // Unblocked spots are checked on every tick before spawning, blocked ones only on
                // a watch tick.
                s.Blocked = RoadTerritory.LocalTerritoryAt(s.Pos, 3f);
                // Make returns null when the ground height is not known yet, so the spot is tried
                // again on the next tick.
                if (!s.Blocked) s.Go = Make(s);
            }

            EscortBeacons.Tick(p);
        }

        /// <summary>
        /// The lowest ground under the point and four points r out, lowered by 0.1 m, so the object's feet are never left hanging over a slope.
        /// </summary>
        public static bool Ground(Vector3 p, float r, out float y)
        {
            y = float.MaxValue;
            foreach (Vector3 d in new[] { Vector3.zero, new Vector3(r, 0, 0), new Vector3(-r, 0, 0), new Vector3(0, 0, r), new Vector3(0, 0, -r) })
            {
                float g;
                // If any of the five heights is unavailable the whole call fails.
                if (!ZoneSystem.instance.GetGroundHeight(p + d, out g)) return false;
                y = Mathf.Min(y, g);
            }
            // Heights of 10, 10.5, 9.8, 10.2 and 10 give 9.8, which becomes 9.7.
            y -= 0.1f;
            return true;
        }

        /// <summary>
        /// Builds a spot from the first available prefab of its chain: a scaled-down stone for a marker, a pole and a sign for a signpost.
        /// </summary>
        private static GameObject Make(Spot s)
        {
            float y;
            if (!Ground(s.Pos, 0.4f, out y)) return null;
            Vector3 pos = new Vector3(s.Pos.x, y, s.Pos.z);
            Quaternion rot = Quaternion.Euler(0, s.Yaw, 0);
            // The root is kept even if no prefab of the chain exists, leaving an empty object that
            // still counts as spawned.
            GameObject root = new GameObject("ValheimMMO_Road" + s.Kind);
            root.transform.position = pos;
            root.transform.rotation = rot;
            if (s.Kind == "marker")
            {
                GameObject stone = SpawnFirst(MarkerChain, pos, rot);
                // The stone keeps its world placement while being parented, then is flattened to a
                // short stub.
                if (stone != null) { stone.transform.SetParent(root.transform, true); stone.transform.localScale = new Vector3(0.45f, 0.35f, 0.45f); }
            }
            else
            {
                GameObject pole = SpawnFirst(PoleChain, pos, rot);
                if (pole != null) pole.transform.SetParent(root.transform, true);
                // The sign goes 1.4 m up the pole and 0.12 m forward along the post's heading.
                GameObject sign = SpawnFirst(SignChain, pos + Vector3.up * 1.4f + rot * Vector3.forward * 0.12f, rot);
                if (sign != null) sign.transform.SetParent(root.transform, true);
            }
            // Inactive children are included, so every collider under the root shows the spot's
            // text.
            foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
                c.gameObject.AddComponent<RoadHover>().Text = s.Text;
            return root;
        }

        public static GameObject SpawnFirst(string chain, Vector3 at, Quaternion rot)
        {
            foreach (string n in chain.Split('|'))
                if (LocalPrefab.Find(n) != null) return LocalPrefab.Spawn(n, at, rot, null, false, null);
            // Null means no name in the chain matched a prefab.
            return null;
        }

        public static object State()
        {
            Ensure();
            return new
            {
                count = All.Count,
                markers = All.Count(s => s.Kind == "marker"),
                signposts = All.Count(s => s.Kind == "signpost"),
                spots = All.Where(s => s.Go != null).Select(s => new { s.Kind, x = s.Go.transform.position.x, z = s.Go.transform.position.z, y = s.Go.transform.position.y, terrain = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(s.Go.transform.position, out float _g) ? _g : float.NaN, err = s.Go.transform.position.y - (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(s.Go.transform.position, out float _g2) ? _g2 : float.NaN), s.Text }).ToArray(),
                escorts = EscortBeacons.State(),
            };
        }
    }

    /// <summary>Hover text for road furniture; its first line is the name.</summary>
    public class RoadHover : MonoBehaviour, Hoverable
    {
        public string Text = "";
        public string GetHoverText() => Text;
        public float GetHoverOffset() => 1.5f;
        /// <summary>
        /// For a signpost this is "Signpost", because the destinations follow on later lines.
        /// </summary>
        public string GetHoverName() => Text.Split('\n')[0];
    }

    /// <summary>The destination of an open escort objective, marked with a banner and a torch near the player, and taken down again when the objective is done.</summary>
    public static class EscortBeacons
    {
        /// <summary>
        /// Spawned beacon roots keyed by quest id, '#' and objective index; Where holds the ground
        /// position each was placed at.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Up = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, Vector3> Where = new Dictionary<string, Vector3>();

        public static void Tick(Vector3 me)
        {
            Player p = Player.m_localPlayer;
            Dictionary<string, Vector3> want = new Dictionary<string, Vector3>();
            if (p != null)
                foreach (string id in Quests.QuestState.Get(p).Active.Keys)
                {
                    Quests.QuestDef def = Quests.QuestManager.Get(id);
                    if (def == null) continue;
                    for (int i = 0; i < def.objectives.Count; i++)
                    {
                        // Escort objectives whose progress has reached the required count get no
                        // beacon.
                        if (def.objectives[i].type != "escort" || Quests.QuestManager.Progress(p, def, i) >= def.objectives[i].count) continue;
                        Vector3? to = Quests.QuestRoutes.Destination(def, i);
                        // Only destinations within SpawnRange of the player on the XZ plane are
                        // wanted.
                        if (to != null && Utils.DistanceXZ(to.Value, me) < RoadDecor.SpawnRange) want[def.id + "#" + i] = to.Value;
                    }
                }

            // The keys are copied, because entries are removed inside the loop.
            foreach (string key in Up.Keys.ToList())
                if (!want.ContainsKey(key))
                {
                    // The stored object may already have been destroyed by Unity, so it is checked
                    // before Destroy.
                    if (Up[key] != null) UnityEngine.Object.Destroy(Up[key]);
                    Up.Remove(key);
                    Where.Remove(key);
                }

            foreach (var kv in want)
            {
                GameObject have;
                // A beacon whose object was destroyed elsewhere is built again.
                if (Up.TryGetValue(kv.Key, out have) && have != null) continue;
                if (!ZoneSystem.instance.IsZoneLoaded(kv.Value)) continue;
                float y;
                // Beacons wait until their zone is loaded and the ground is known; they are
                // retried on later ticks.
                if (!RoadDecor.Ground(kv.Value, 0.4f, out y)) continue;
                Vector3 pos = new Vector3(kv.Value.x, y, kv.Value.z);

                GameObject root = new GameObject("ValheimMMO_EscortBeacon");
                root.transform.position = pos;
                GameObject flag = RoadDecor.SpawnFirst("piece_banner02|piece_banner01", pos, Quaternion.identity);
                if (flag != null) flag.transform.SetParent(root.transform, true);
                GameObject torch = RoadDecor.SpawnFirst("piece_groundtorch|piece_groundtorch_wood", pos + new Vector3(1.4f, 0f, 0f), Quaternion.identity);
                float y2;
                // The torch stands 1.4 m to the east and is grounded on its own; if that fails it
                // keeps the banner's height.
                if (torch != null && RoadDecor.Ground(pos + new Vector3(1.4f, 0f, 0f), 0.25f, out y2))
                {
                    torch.transform.position = new Vector3(pos.x + 1.4f, y2, pos.z);
                }
                if (torch != null) torch.transform.SetParent(root.transform, true);
                foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
                    c.gameObject.AddComponent<RoadHover>().Text = "Escort destination";
                Up[kv.Key] = root;
                Where[kv.Key] = pos;
            }
        }

        public static object State()
        {
            // Lists every placed beacon, with whether its object still exists.
            return Where.Select(kv =>
            {
                GameObject g;
                return (object)new { quest = kv.Key, x = kv.Value.x, y = kv.Value.y, z = kv.Value.z, up = Up.TryGetValue(kv.Key, out g) && g != null };
            }).ToArray();
        }
    }
}
