using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ValheimMMO.Core;
using ValheimMMO.Server;
using ValheimMMO.Territory;
using UnityEngine;

namespace ValheimMMO.World.Roads
{
    /// <summary>
    /// Player-made roads: a crafted stake lays a road segment of levelled ground.
    ///
    /// The first stake of a road stands within reach of the existing network; the next joins the one
    /// you built last, so a line runs stake to stake.
    ///
    /// Ward protection is checked along every segment, on the client when the stake is placed and on
    /// the server afterwards, so a road cannot be cut through a warded corridor.
    /// </summary>
    [HarmonyPatch]
    public static class PlayerRoads
    {
        public const string PrefabName = "MMO_RoadStake";

        /// <summary>ZDO key: the point a stake's segment runs from.</summary>
        public const string FromKey = "mmo_road_from";

        public static ConfigEntry<int> MaxStakesCfg;

        /// <summary>
        /// This is 40 until Bind has run.
        /// </summary>
        public static int MaxStakes => MaxStakesCfg?.Value ?? 40;

        /// <summary>How close a new stake may be to a road to start one (its graph or yours).</summary>
        public const float JoinRange = 40f;

        /// <summary>The longest segment one stake lays from your last stake.</summary>
        public const float MaxSegment = 32f;

        /// <summary>The width of the levelled road.</summary>
        public const float Width = 3f;

        /// <summary>The scale the stake is built at.</summary>
        public const float MaxChange = 0.6f;

        /// <summary>How far beside and beyond the line the ward check reaches.</summary>
        public const float GroundReach = 5.5f;

        public static void Bind(ConfigFile config)
        {
            MaxStakesCfg = ServerConfig.Bind(config, "Roads", "MaxRoadStakes", 40,
                "Road stakes (player road segments, up to 32 m each) each account may have");
            PrefabManager.OnVanillaPrefabsAvailable += AddPiece;
        }

        public static bool IsStake(GameObject go) =>
            go != null && go.GetPrefabName() == PrefabName;

        public static bool IsStake(ZDO zdo) =>
            zdo != null && zdo.GetPrefab() == PrefabHash;

        /// <summary>
        /// Must match the prefab hash stored on the ZDO, so that IsStake(ZDO) recognises stakes.
        /// </summary>
        private static readonly int PrefabHash = PrefabName.GetStableHashCode();

        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        /// <summary>The stake while held: building from it is how the road is measured, so the
        /// full check -- the join to your road and the ward along it -- runs at the moment you build.</summary>
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        [HarmonyPrefix]
        private static bool Player_TryPlacePiece(Player __instance, Piece piece, bool __runOriginal, ref bool __result)
        {
            // Cleared first so the postfix never acts on a join left over from an earlier call.
            _join = null;
            // Only the local player's stake is checked; every other piece, and calls whose
            // original is already skipped, pass through untouched.
            if (!__runOriginal || __instance != Player.m_localPlayer || piece == null || !IsStake(piece.gameObject)) return __runOriginal;
            GameObject ghost = Ghost(__instance);
            if (ghost == null) return true;
            Vector3? join = JoinFor(ghost.transform.position, out string why);
            if (join == null)
            {
                __instance.Message(MessageHud.MessageType.Center, why);
                __result = false;
                return false;
            }
            _join = join;
            // Kept so the postfix can find the stake that this placement spawned.
            _placedAt = ghost.transform.position;
            return true;
        }

        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        [HarmonyPostfix]
        private static void Player_TryPlacePiece_Post(Player __instance, bool __result)
        {
            Vector3? join = _join;
            _join = null;
            if (!__result || join == null) return;
            // The new stake is found as an owned stake within 0.5 m of where the ghost stood; if
            // two qualify, the nearest wins.
            RoadStake stake = RoadStake.All
                .Where(s => s != null && s.Zdo != null && s.Zdo.IsOwner() && Utils.DistanceXZ(s.transform.position, _placedAt) < 0.5f)
                .OrderBy(s => Utils.DistanceXZ(s.transform.position, _placedAt)).FirstOrDefault();
            if (stake == null) return;
            // Every client's Refresh and the server sweep read this joint from the ZDO.
            stake.Zdo.Set(FromKey, join.Value);
            stake.Refresh();
        }

        private static Vector3 _placedAt;

        /// <summary>Where a stake laid at <paramref name="at"/> starts from: your last stake within reach,
        /// else the existing network. Null (why set) if there is nothing to join, or a ward stops the
        /// levelled bed crossing it, walking the road between the two as it will be measured.</summary>
        public static Vector3? JoinFor(Vector3 at, out string why)
        {
            why = null;
            // A radius of 0 means only a stake standing inside an existing corridor is refused.
            if (RoadNet.CorridorAt(at, 0f) != null)
            {
                why = "Place the stake beside the road, not on it: your road starts at the road's edge.";
                return null;
            }
            Vector3? from = JoinPoint(at, out why);
            if (from == null) return null;
            foreach (Vector3 p in SegmentProbes(from.Value, at))
            {
                if (!TerritoryClient.AllowedHere(p, WardPerm.Build, out string ward))
                {
                    why = "Your road can't run through " + (string.IsNullOrEmpty(ward) ? "another player's" : ward + "'s") + " ward. Lay it round, or ask for the right to build there.";
                    return null;
                }
            }
            return from;
        }

        /// <summary>The points a levelled road between the two stakes stands on: along the line, then
        /// <see cref="GroundReach"/> to either side, so a bed crosses a ward only if its ground would.</summary>
        public static IEnumerable<Vector3> SegmentProbes(Vector3 from, Vector3 to)
        {
            float len = Utils.DistanceXZ(from, to);
            // A zero-length segment falls back to forward, so the probes still surround the stake.
            Vector3 dir = len > 0.01f ? new Vector3(to.x - from.x, 0f, to.z - from.z) / len : Vector3.forward;
            Vector3 side = new Vector3(dir.z, 0f, -dir.x) * GroundReach;
            // The walk starts GroundReach before the start point and runs past the end in 2 m
            // steps, with the last step clamped. For len 10, t runs from -5.5 to 16.5, and 16.5 is
            // clamped to 15.5, giving 12 steps and 36 probes.
            for (float t = -GroundReach; t < len + GroundReach + 2f; t += 2f)
            {
                Vector3 p = from + dir * Mathf.Min(t, len + GroundReach);
                // Every probe uses the stake's height, because a join to the network has y 0.
                p.y = to.y;
                yield return p;
                yield return p + side;
                yield return p - side;
            }
        }

        /// <summary>Your latest stake within reach of <paramref name="at"/>, else the road network. Null if there is none to join.</summary>
        private static Vector3? JoinPoint(Vector3 at, out string why)
        {
            why = null;
            Vector3? near = null;
            float nearest = float.MaxValue;
            // With no local player, pid is 0 and only stakes whose creator is 0 match.
            long pid = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
            foreach (RoadStake s in RoadStake.All)
            {
                if (s == null || s.Zdo == null || s.Zdo.GetLong(ZDOVars.s_creator) != pid) continue;
                float d = Utils.DistanceXZ(s.transform.position, at);
                // Stakes within 1 m of the spot and stakes beyond MaxSegment are skipped. Of the
                // rest, the nearest is chosen, not the most recent.
                if (d <= 1f || d > MaxSegment || d >= nearest) continue;
                nearest = d;
                near = s.transform.position;
            }
            if (near != null) return near;
            // The network is only a fallback when none of your stakes is within MaxSegment.
            if (RoadNet.Graph != null && RoadNet.Graph.DistanceTo(at.x, at.z, JoinRange) <= JoinRange)
            {
                Vector2 p = NearestPoint(at, JoinRange);
                // The network point has y 0; the probe heights come from the stake instead.
                return new Vector3(p.x, 0f, p.y);
            }
            why = string.Format("A road stake must stand within {0:0} m of a road, or within {1:0} m of one of your stakes.", JoinRange, MaxSegment);
            return null;
        }

        /// <summary>The nearest point on any road within <paramref name="max"/> of <paramref name="at"/>.</summary>
        private static Vector2 NearestPoint(Vector3 at, float max)
        {
            Vector2 p = new Vector2(at.x, at.z), best = p;
            float bestD = float.MaxValue;
            foreach (Road r in RoadNet.Graph.Roads)
                for (int i = 0; i + 1 < r.Count && !r.Ferry; i++)
                {
                    Vector2 a = r.At(i), b = r.At(i + 1), ab = b - a;
                    // A bounding box widened by max rejects far segments before the projection is
                    // done.
                    if (Mathf.Min(a.x, b.x) - max > p.x || Mathf.Max(a.x, b.x) + max < p.x ||
                        Mathf.Min(a.y, b.y) - max > p.y || Mathf.Max(a.y, b.y) + max < p.y) continue;
                    float ls = ab.sqrMagnitude;
                    // A degenerate segment projects onto its start point.
                    float t = ls < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / ls);
                    Vector2 c = a + ab * t;
                    float d = (c - p).magnitude;
                    if (d < bestD) { bestD = d; best = c; }
                }
            // If no segment is near, this is the query point itself. The caller checks DistanceTo
            // first.
            return best;
        }

        private static Vector3? _join;

        /// <summary>Registers the stake under the Hoe, cloned from a wooden pole, for one wood and one stone.</summary>
        private static void AddPiece()
        {
            // Unsubscribed at once, so the piece is registered only once.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPiece;
            try
            {
                string source = new[] { "wood_pole", "wood_pole2" }
                    .FirstOrDefault(n => PrefabManager.Instance.GetPrefab(n) != null);
                if (source == null) { Plugin.Log.LogWarning("Roads: no pole prefab for the road stake"); return; }
                GameObject obj = PrefabManager.Instance.CreateClonedPrefab(PrefabName, source);
                if (obj == null) return;
                var piece = new CustomPiece(obj, new PieceConfig
                {
                    Name = "Road stake",
                    Description = string.Format("Lays your own road: the first stake within {0:0} m of a road, each next one within {1:0} m of your last. The ground between is levelled and laid with dirt. Others may build on your road unless your ward covers it.", JoinRange, MaxSegment),
                    PieceTable = PieceTables.Hoe,
                    Category = PieceCategories.Misc,
                    Requirements = new[]
                    {
                        new RequirementConfig { Item = "Wood", Amount = 1, Recover = true },
                        new RequirementConfig { Item = "Stone", Amount = 1, Recover = true },
                    },
                });
                obj.transform.localScale = new Vector3(MaxChange, MaxChange, MaxChange);
                obj.AddComponent<RoadStake>();
                PieceManager.Instance.AddPiece(piece);
            }
            catch (Exception e) { Plugin.Log.LogError($"Roads: the road stake failed: {e.Message}"); }
        }

        // -- the server's word on it, and its upkeep ----------------------------------

        public static string ServerProblem(string account, ZDOID self)
        {
            if (string.IsNullOrEmpty(account) || ZDOMan.instance == null) return null;
            // Placed holds stakes approved in the last PlacedKeep seconds that the index may not
            // list yet. Self is added so the new stake counts toward its own limit, and the set
            // counts each id once.
            var seen = new HashSet<ZDOID>(Placed.Keys) { self };
            foreach (ZDOID id in Stakes.Ids) seen.Add(id);
            int mine = 0;
            foreach (ZDOID id in seen)
            {
                ZDO z = ZDOMan.instance.GetZDO(id);
                if (z == null || !z.IsValid()) continue;
                // The limit is per account, so all characters on one account share it. A stake
                // whose creator CharacterServer does not know never counts.
                if (CharacterServer.ByPlayerId(z.GetLong(ZDOVars.s_creator))?.Account == account) mine++;
            }
            if (mine > MaxStakes)
                return $"You already have {MaxStakes} road stakes (the most your account may have).";
            // Only approved stakes are recorded, so a refused one never inflates later counts.
            Placed[self] = Time.time;
            return null;
        }

        private static ZdoSet Stakes => _stakes ?? (_stakes = WorldIndex.Track("roadStakes", PrefabHash));
        private static ZdoSet _stakes;
        private static readonly List<ZDO> Looking = new List<ZDO>();
        private static readonly Dictionary<ZDOID, float> Placed = new Dictionary<ZDOID, float>();
        private static float _nextSweep;
        private const float SweepEvery = 5f, PlacedKeep = 60f;
        public static int SweptOut;
        private static readonly Dictionary<ZDOID, KeyValuePair<Vector3, Vector3>> Swept =
            new Dictionary<ZDOID, KeyValuePair<Vector3, Vector3>>();

        public static void ServerTick()
        {
            if (ZDOMan.instance == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // The sweep runs at most once every SweepEvery seconds.
            if (Time.time < _nextSweep) return;
            _nextSweep = Time.time + SweepEvery;
            Stakes.Live(Looking);
            // Copied to a list because the dictionary cannot change while it is being enumerated.
            foreach (ZDOID id in Placed.Where(kv => Time.time - kv.Value > PlacedKeep).Select(kv => kv.Key).ToList())
                Placed.Remove(id);
            ServerSweep(Looking);
        }

        /// <summary>A road whose levelled corridor runs through a ward or mini ward it may not build in goes.</summary>
        private static void ServerSweep(List<ZDO> all)
        {
            foreach (ZDO z in all)
            {
                if (z == null || !z.IsValid()) continue;
                Vector3 from = z.GetVec3(FromKey, Vector3.zero), to = z.GetPosition();
                // A zero from means no joint has been written yet. A segment truly starting at the
                // world origin is treated the same.
                if (from == Vector3.zero) continue;
                // A stake whose from and to are unchanged since it was last probed is skipped, so
                // each segment is checked once per change rather than on every sweep.
                if (Swept.TryGetValue(z.m_uid, out var prev) && prev.Key == from && prev.Value == to) continue;
                Swept[z.m_uid] = new KeyValuePair<Vector3, Vector3>(from, to);
                long pid = z.GetLong(ZDOVars.s_creator);
                CharacterServer.Record rec = CharacterServer.ByPlayerId(pid);
                if (rec != null && GmBypass.ForName(rec.Name)) continue;
                // Segments longer than JoinRange + 2 (42 m) are not probed. Refresh marks no road
                // for them past JoinRange + 1.
                if (Utils.DistanceXZ(from, to) > JoinRange + 2f) continue;

                bool clear = true;
                foreach (Vector3 p in SegmentProbes(from, to))
                {
                    // With a known creator, a point passes if they hold build rights there or no
                    // ward covers it. With an unknown creator, any enabled ward over the point
                    // fails it.
                    bool wardOk = rec != null
                        ? TerritoryServer.WardRightsAt(rec.Name, p, WardPerm.Build, out bool warded) || !warded
                        : !PortalWard.WardsOver(p).Any(w => w.GetBool(ZDOVars.s_enabled));
                    bool miniOk = TerritoryServer.MiniWardRightsAt(rec?.Name, p, WardPerm.Build, out bool miniWarded) || !miniWarded;
                    // The non-short-circuit & evaluates both checks, and either one failing ends
                    // the probing of this stake.
                    if (wardOk & miniOk) continue;
                    clear = false;
                    break;
                }
                if (clear) continue;
                Plugin.Log.LogInfo($"Roads: took down {rec?.Name ?? pid.ToString()}'s road stake at {to.x:0},{to.z:0}: its segment runs through a ward or mini ward where they may not build");
                long peer = rec != null ? CharacterServer.PeerOf(rec.Name) : 0;
                if (peer != 0) TerritoryServer.TellPeer(peer, "Your road stake was taken down: its road ran through another player's ward.");
                // The server claims ownership before destroying the ZDO.
                z.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(z);
                Swept.Remove(z.m_uid);
                SweptOut++;
                // At most one stake is taken down per sweep; any others wait for the next sweep,
                // SweepEvery seconds later.
                break;
            }
            // This keeps Swept bounded. With 100 live stakes it is cleared past 400 entries, after
            // which every segment is probed again.
            if (Swept.Count > 4 * Math.Max(64, all.Count)) Swept.Clear();
        }

        /// <summary>How many road stakes, how many the sweep has taken down, and where each stands.</summary>
        public static object State() => new
        {
            stakes = RoadStake.All.Count(s => s != null),
            swept = SweptOut,
            at = RoadStake.All.Where(s => s != null && s.Zdo != null)
                .Select(s => new
                {
                    x = s.transform.position.x,
                    z = s.transform.position.z,
                    to = s.Zdo.GetVec3(FromKey, Vector3.zero),
                }).ToArray() };
    }

    /// <summary>A road stake: it marks its segment of levelled road while it stands.</summary>
    public class RoadStake : MonoBehaviour
    {
        public static readonly HashSet<RoadStake> All = new HashSet<RoadStake>();
        private ZNetView _nview;

        public ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

        /// <summary>The corridor's own key, so a stake's painting is its to redo or remove.</summary>
        private long Key => GetInstanceID();

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (_nview == null || !_nview.IsValid()) return;
            // Destroyed stakes compare equal to null in Unity and are purged here before this one
            // is added.
            All.RemoveWhere(s => s == null);
            All.Add(this);
            Refresh();
        }

        public void Refresh()
        {
            ZDO z = Zdo;
            if (z == null) return;
            Vector3 other = z.GetVec3(PlayerRoads.FromKey, Vector3.zero);
            float len = Utils.DistanceXZ(other, transform.position);
            // Past JoinRange + 1 (41 m), the stake keeps no painted segment.
            if (other == Vector3.zero || len > PlayerRoads.JoinRange + 1f)
            {
                // No joint yet, or a segment too long: no road for this one to mark.
                RoadTerrain.RemovePlayerSegment(Key);
                return;
            }
            RoadTerrain.SetPlayerSegment(Key, other, transform.position, PlayerRoads.Width);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            // Removing by Key drops the painted segment together with the stake.
            RoadTerrain.RemovePlayerSegment(Key);
        }
    }
}
