using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Guilds;
using ValheimMMO.UI;

namespace ValheimMMO.Territory
{
    /// <summary>
    /// Strung-together claims.  A player ward placed beside one of its own side's wards
    /// snaps on to the neighbouring square, is refused while it would overlap another
    /// ward, and is offered to join the neighbour's zone once placed.  A player ward's
    /// area is its square, and its marker is drawn as that square.
    /// </summary>
    [HarmonyPatch]
    public static class WardZoneClient
    {
        public const float SnapRange = 16f;   // a ward within this of a square's side slides on to it

        /// <summary>
        /// The result of a snap: where the ward goes, whether it slid on to a neighbour's
        /// side, and whether a ward already stands where it would sit.
        /// </summary>
        public class SnapResult
        {
            public bool Snapped;
            public bool Blocked;   // a ward already stands where this would sit
            public Vector3 At;
            public ZDO Neighbour;   // the square's own ward
        }

        public static SnapResult Snap(Vector3 at)
        {
            SnapResult r = new SnapResult { At = at };
            float best = float.MaxValue;
            foreach (PrivateArea ward in Access.Wards())
            {
                if (!Access.IsPlayerWard(ward))
                    continue;
                ZDO z = ward.GetComponent<ZNetView>()?.GetZDO();
                if (z == null || !MayJoin(z))
                    continue;
                Vector3 o = ward.transform.position;
                foreach (Vector3 side in Sides)
                {
                    Vector3 c = o + side;
                    // Across (the side's normal) and sideways (along it).
                    float across = side.x != 0f ? Mathf.Abs(at.x - c.x) : Mathf.Abs(at.z - c.z);
                    float lengthwise = side.x != 0f ? Mathf.Abs(at.z - c.z) : Mathf.Abs(at.x - c.x);
                    if (across > SnapRange || lengthwise >= 32f || across + lengthwise >= best) continue;
                    if (OverlapsLoaded(c)) continue;   // never a congruent ward
                    best = across + lengthwise;
                    r.Snapped = true;
                    r.At = c;
                    r.Neighbour = z;
                }
            }
            // A snapped spot takes the ground's height.
            if (r.Snapped && ZoneSystem.instance != null)
                r.At.y = ZoneSystem.instance.GetSolidHeight(r.At, out float height, 1000) ? height
                    : ZoneSystem.instance.GetGroundHeight(r.At);
            r.Blocked = OverlapsLoaded(r.At);
            return r;
        }

        /// <summary>
        /// Does any loaded player ward's square overlap a square centred here?
        /// </summary>
        public static bool OverlapsLoaded(Vector3 at) => Access.Wards()
            .Any(a => Access.IsPlayerWard(a)
                && a.GetComponent<ZNetView>()?.GetZDO() != null
                && Access.SquaresOverlap(a.transform.position, at));

        /// <summary>
        /// May a ward join THAT one?  A ward not yet in a zone: only if it is our side's.
        /// A named zone: only if every ward in it is our side's.
        /// </summary>
        public static bool MayJoin(ZDO ward)
        {
            if (ward == null) return false;
            string zone = Access.ZoneOf(ward);
            if (zone.Length == 0)
                return IsSameSide(ward);   // a ward not yet named: its owner/guild alone

            foreach (PrivateArea w in Access.Wards())
            {
                ZDO z = w != null ? w.GetComponent<ZNetView>()?.GetZDO() : null;
                if (z != null && Access.ZoneOf(z) == zone && !IsSameSide(z))
                    return false;
            }
            return true;
        }

        /// <summary>Is this ward mine or my guild's?</summary>
        public static bool IsSameSide(ZDO ward) =>
            TerritoryClient.IsMine(ward)
            || (GuildClient.State != null && Player.m_localPlayer?.GetPlayerName() is string me
                && TerritoryClient.Members.SameGuild(me, TerritoryClient.OwnerOf(ward)));

        static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
            AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        static readonly MethodInfo SetGhostValid =
            AccessTools.Method(typeof(Player), "SetPlacementGhostValid");

        /// <summary>The neighbour the placed ward snapped against, for the offer.</summary>
        public static ZDOID SnappedTo { get; private set; } = ZDOID.None;

        static readonly Vector3[] Sides =
        {
            new Vector3(64f, 0f, 0f),
            new Vector3(-64f, 0f, 0f),
            new Vector3(0f, 0f, 64f),
            new Vector3(0f, 0f, -64f)
        };

        /// <summary>
        /// Keeps a player ward ghost's marker shown, snaps the ghost beside a neighbour and
        /// turns it red while it would overlap another ward.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost"), HarmonyPostfix,
         HarmonyPriority(Priority.High)]
        static void Player_UpdatePlacementGhost(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            SnappedTo = ZDOID.None;
            var ghost = Ghost(__instance);
            if (ghost == null || !ghost.activeSelf) return;

            var ward = ghost.GetComponent<PrivateArea>();
            if (!Access.IsPlayerWard(ward)) return;

            if (ward.m_areaMarker != null && !ward.m_areaMarker.gameObject.activeSelf)
                ward.m_areaMarker.gameObject.SetActive(true);

            if (!TerritoryClient.Active) return;

            var snap = Snap(ghost.transform.position);
            if (snap.Snapped)
            {
                ghost.transform.position = snap.At;
                SnappedTo = snap.Neighbour.m_uid;
                _snappedAt = snap.At;
            }
            if (snap.Blocked && Status(__instance) == Player.PlacementStatus.Valid)
            {
                Status(__instance) = Player.PlacementStatus.PrivateZone;
                SetGhostValid.Invoke(__instance, new object[] { false });
            }
        }

        /// <summary>
        /// The reason a ward may not be placed where it stands, or null: a player ward that
        /// would overlap another ward's square is refused.
        /// </summary>
        internal static string PlacementRefusal(ValheimMMO.Building.PlacementRules.Query q)
        {
            if (!TerritoryClient.Active || q.Piece == null
                || !Access.IsPlayerWard(q.Piece.GetComponent<PrivateArea>()))
                return null;                                  // only wards - everything else is vanilla
            if (q.Ghost == null || !Snap(q.At).Blocked)
                return null;                                  // it fits where it stands: the build menu's call
            return "Wards can't overlap: place it clear of the other ward's square, or edge to edge.";
        }

        /// <summary>The client's half of the offer. The snapped spot is remembered so the
        /// placed ward can be found again among the loaded wards.</summary>
        [HarmonyPatch(typeof(Player), "TryPlacePiece"), HarmonyPostfix]
        static void Player_TryPlacePiece_Post(Player __instance, Piece piece, bool __result)
        {
            if (!__result || !TerritoryClient.Active
                || __instance != Player.m_localPlayer || piece == null
                || SnappedTo.IsNone())
                return;
            if (!Access.IsPlayerWard(piece.GetComponent<PrivateArea>()))
                return;
            ZDO neighbour = ZDOMan.instance?.GetZDO(SnappedTo);
            PrivateArea wardNow = Access.Wards()
                .FirstOrDefault(a => a != null && Utils.DistanceXZ(a.transform.position, _snappedAt) < 0.5f);
            ZDO ward = wardNow != null ? wardNow.GetComponent<ZNetView>()?.GetZDO() : null;
            if (ward != null && neighbour != null)
                OfferJoin(ward, neighbour);
        }

        static Vector3 _snappedAt;

        /// <summary>Asks the player whether the placed ward joins its neighbour's zone.</summary>
        public static void OfferJoin(ZDO ward, ZDO neighbour)
        {
            string whose = TerritoryClient.IsMine(neighbour)
                ? "your"
                : (TerritoryClient.OwnerOf(neighbour) ?? "that") + "'s";
            ZDOID wardId = ward.m_uid;
            ZDOID neighbourId = neighbour.m_uid;
            ConfirmDialog.Show(
                "Ward zone",
                "Join this ward to " + whose + " ward zone?\nIt then shares the zone's rules and switches on and off with it.",
                "Join",
                () => Join(wardId, neighbourId),
                false,
                "Keep apart",
                () => Toast.Show("Your ward keeps its own rules.", Theme.Text, 3f),
                null,
                null);
        }

        /// <summary>Asks the server to join the ward to its neighbour's zone.</summary>
        public static void Join(ZDOID ward, ZDOID neighbour)
        {
            TerritoryClient.Request("ward_join", p =>
            {
                p.Write(ward);
                p.Write(neighbour);
            });
        }

        /// <summary>A player ward's area is its square.</summary>
        [HarmonyPatch(typeof(PrivateArea), "IsInside"), HarmonyPrefix]
        static bool PrivateArea_IsInside(PrivateArea __instance, Vector3 point, float radius, ref bool __result)
        {
            if (!Access.IsPlayerWard(__instance)) return true;
            __result = Access.InSquare(__instance.transform.position, point, radius);
            return false;
        }

        const int MarkerSegments = 64;
        static readonly Dictionary<int, bool> WardMarkers = new Dictionary<int, bool>();

        static readonly AccessTools.FieldRef<CircleProjector, List<GameObject>> Segments =
            AccessTools.FieldRefAccess<CircleProjector, List<GameObject>>("m_segments");
        static readonly Action<CircleProjector> CreateSegments =
            AccessTools.MethodDelegate<Action<CircleProjector>>(
                AccessTools.Method(typeof(CircleProjector), "CreateSegments"));

        /// <summary>
        /// Is this projector a player ward's own area marker?  Cached per instance; a ward
        /// marker's segment count is set to MarkerSegments.
        /// </summary>
        static bool IsWardMarker(CircleProjector p)
        {
            int id = p.GetInstanceID();
            if (WardMarkers.TryGetValue(id, out bool cached)) return cached;
            PrivateArea a = p.GetComponentInParent<PrivateArea>();
            bool ward = Access.IsPlayerWard(a) && a.m_areaMarker == p;
            if (ward) p.m_nrOfSegments = MarkerSegments;
            if (WardMarkers.Count > 4096) WardMarkers.Clear();
            WardMarkers[id] = ward;
            return ward;
        }

        /// <summary>
        /// Lays a ward marker's segments along its square's outline, turning round it and
        /// set on the ground.
        /// </summary>
        [HarmonyPatch(typeof(CircleProjector), "Update"), HarmonyPrefix]
        static bool CircleProjector_Update(CircleProjector __instance)
        {
            if (!IsWardMarker(__instance)) return true;

            CreateSegments(__instance);
            var segments = Segments(__instance);
            int wanted = __instance.m_nrOfSegments;
            if (segments == null || segments.Count < wanted) return true;

            Vector3 centre = __instance.transform.position;
            float half = 32f, side = 64f;
            float perimeter = 4f * side;
            float turn = Time.time * __instance.m_speed / 6.2831855f;
            for (int i = 0; i < wanted; i++)
            {
                float along = ((float)i / wanted + turn) % 1f * perimeter;
                Vector3 pos, dir;
                if (along < side)
                {
                    pos = new Vector3(-half + along, 0f, half);
                    dir = Vector3.right;
                }
                else if (along < 2f * side)
                {
                    pos = new Vector3(half, 0f, half - (along - side));
                    dir = Vector3.back;
                }
                else if (along < 3f * side)
                {
                    pos = new Vector3(half - (along - 2f * side), 0f, -half);
                    dir = Vector3.left;
                }
                else
                {
                    pos = new Vector3(-half, 0f, -half + (along - 3f * side));
                    dir = Vector3.forward;
                }
                pos += centre;
                if (Physics.Raycast(pos + Vector3.up * 500f, Vector3.down, out RaycastHit hit, 1000f, __instance.m_mask.value))
                    pos.y = hit.point.y;
                segments[i].transform.position = pos;
                segments[i].transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
            }
            return false;
        }
    }
}
