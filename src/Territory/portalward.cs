using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server;

namespace ValheimMMO.Territory
{
    // Portal charters: a portal under no ward follows the ward rules inside its own mini ward, so two owners can't
    // drop portals (or a ward) frontier to frontier. Doors near a portal open for everyone, so travellers through are
    // never locked out. This file carries the placement checks, the shared "mmo_miniward" stamp, hover text and the config.
    [HarmonyPatch]
    public static class PortalWard
    {
        // The mini ward half-width: the square a portal treats as its ward while no real one is near. 0 switches the
        // whole rule off.
        public static ConfigEntry<float> MiniRadius;
        // Door space: within this many metres of any portal a door opens for everyone (0: off).
        public static ConfigEntry<float> PortalDoorRadius;

        public static void Bind(ConfigFile config)
        {
            MiniRadius = ServerConfig.Bind(config, "Territory", "PortalMiniWardRadius", 5f, "A portal outside every ward protects a circle this wide (m) like a ward (0: off)");
            PortalDoorRadius = ServerConfig.Bind(config, "Territory", "PortalDoorRadius", 8f, "Doors within this many metres of a portal always open for everyone (0: off)");
            // Access is given the portal enumerator here, so it sees the same list as these
            // checks.
            Access.LoadedPortals = Portals;
        }

        public static float Radius
        {
            // A negative config value acts as 0 (rule off). Before Bind runs, the default of 5
            // applies.
            get { return Mathf.Max(0f, MiniRadius?.Value ?? 5f); }
        }

        public static float DoorRadius
        {
            // A negative value turns door sharing off. Before Bind, 8 m applies.
            get { return Mathf.Max(0f, PortalDoorRadius?.Value ?? 8f); }
        }

        // Track loaded portals for the fallback list used when no registry is available.
        [HarmonyPatch(typeof(TeleportWorld), "Awake")]
        [HarmonyPostfix]
        private static void TeleportWorld_Awake(TeleportWorld __instance)
        {
            // Destroyed Unity objects compare equal to null, so dead portals are pruned before
            // each add to stop the set growing across scene loads.
            Loaded.RemoveWhere(delegate (TeleportWorld t) { return t == null; });
            Loaded.Add(__instance);
        }

        private static readonly HashSet<TeleportWorld> Loaded = new HashSet<TeleportWorld>();

        // Every portal: TerritoryServer.RegisteredPortals on a live server, the loaded portals without it.
        public static IEnumerable<ZDO> Portals()
        {
            if (TerritoryServer.Registered)
            {
                return TerritoryServer.RegisteredPortals();
            }
            Loaded.RemoveWhere(delegate (TeleportWorld t) { return t == null; });
            // Portals whose view is missing or already invalid would give no usable ZDO, so they
            // are dropped.
            return Loaded.Select(delegate (TeleportWorld t) { return t.GetComponent<ZNetView>(); }).Where(delegate (ZNetView nv) { return nv != null && nv.IsValid(); }).Select(delegate (ZNetView nv) { return nv.GetZDO(); });
        }

        // Every player ward square the point sits in: TerritoryServer.RegisteredWards on a live server, the loaded wards
        // without it.
        public static IEnumerable<ZDO> WardsOver(Vector3 p, float margin = 0f)
        {
            if (TerritoryServer.Registered)
            {
                return TerritoryServer.RegisteredWards().Where(delegate (ZDO z) { return Access.InSquare(z.GetPosition(), p, margin); });
            }
            return Access.Wards().Where(delegate (PrivateArea a) { return Access.IsPlayerWard(a); }).Select(delegate (PrivateArea a) { ZNetView c = a.GetComponent<ZNetView>(); return c == null ? null : c.GetZDO(); }).Where(delegate (ZDO z) { return z != null && Access.InSquare(z.GetPosition(), p, margin); });
        }

        public static bool CoveredByWard(Vector3 p, ZDOID except)
        {
            // except lets a caller leave one ward out, such as the ward being checked.
            return WardsOver(p).Any(delegate (ZDO z) { return z.m_uid != except; });
        }

        // Whether the portal counts as a mini ward: the shared stamp, or on a live server no real ward over it right now.
        public static bool IsMini(ZDO portal)
        {
            // A client only ever sees the stamp, because Registered is false there. The server
            // also tests live coverage, so a portal whose ward just vanished counts before Stamp
            // has run.
            return portal != null && Radius > 0f && (portal.GetBool("mmo_miniward") || (TerritoryServer.Registered && !CoveredByWard(portal.GetPosition(), ZDOID.None)));
        }

        // Server: keep the replicated stamp current. Only written when it changes, so nothing dirties on a quiet server.
        internal static void Stamp(ZDO portal)
        {
            if (portal == null || !Access.IsPortal(portal))
            {
                return;
            }
            // A radius of 0 clears the stamp, so clients stop treating the portal as a mini ward.
            bool mini = Radius > 0f && !CoveredByWard(portal.GetPosition(), ZDOID.None);
            // Set replicates and dirties the ZDO, so a portal whose state did not change is left
            // untouched.
            if (portal.GetBool("mmo_miniward") != mini)
            {
                portal.Set("mmo_miniward", mini);
            }
        }

        // The placement verdict; server-side. One rule from the portal's side, one from a ward's, for any pair of accounts.
        // account: the account trying to place (null: every other structure counts as foreign).
        public static string PlacementProblem(Vector3 pos, bool ward, string account, ZDOID self)
        {
            // Structures of the placing account never block it. With no account given, every
            // structure counts as foreign.
            bool Other(ZDO z) { return account == null || TerritoryServer.AccountOfStructure(z) != account; }
            float r = Radius;
            if (r <= 0f)
            {
                return null;
            }
            if (ward)
            {
                foreach (ZDO z in Portals())
                {
                    // This is the same square test WardsOver uses, with the proposed ward as the
                    // centre and r as the margin. A portal only blocks if it currently counts as a
                    // mini ward.
                    if (z.m_uid != self && Other(z) && IsMini(z) && Access.InSquare(pos, z.GetPosition(), r))
                    {
                        string owner = TerritoryServer.OwnerOf(z);
                        return string.Format("Wards can't overlap: this square reaches {0} portal's protected circle ({1:0} m round it).", owner != null ? owner + "'s" : "another", r);
                    }
                }
                return null;
            }
            // A portal under any ward gets no mini ward of its own, so the later checks only apply
            // out in the open.
            if (CoveredByWard(pos, ZDOID.None))
            {
                return null; // inside a ward: the full ward rules answer that
            }
            // Each ward square is widened by r, so this refuses a portal whose own circle would
            // reach into a foreign ward. With r = 5, it catches a portal up to 5 m outside that
            // ward's edge.
            foreach (ZDO z in WardsOver(pos, r))
            {
                if (Other(z))
                {
                    string owner = TerritoryServer.OwnerOf(z);
                    return string.Format("Too close to {0} ward: a portal outside a ward protects {1:0} m round itself, and that can't reach into another ward.", owner != null ? owner + "'s" : "another", r);
                }
            }
            foreach (ZDO z in Portals())
            {
                // Two circles of radius r overlap when their centres are closer than 2r. With r =
                // 5, another account's mini-ward portal less than 10 m away on the ground plane
                // refuses the placement. Height is ignored.
                if (z.m_uid != self && Other(z) && IsMini(z) && Utils.DistanceXZ(z.GetPosition(), pos) < 2f * r)
                {
                    string owner = TerritoryServer.OwnerOf(z);
                    return string.Format("Too close to {0} portal: their protected circles ({1:0} m) can't overlap.", owner != null ? owner + "'s" : "another", r);
                }
            }
            return null;
        }

        // Client mirror over its cached ZDOs, relying on the replicated stamp; the server refusal covers the rest.
        public static string ClientProblem(Vector3 pos, bool ward)
        {
            float r = Radius;
            if (r <= 0f)
            {
                return null;
            }
            if (ward)
            {
                foreach (ZDO z in Portals())
                {
                    // A client can only trust the replicated stamp, so it may miss a case the
                    // server later refuses.
                    if (!TerritoryClient.IsMine(z) && z.GetBool("mmo_miniward") && Access.InSquare(pos, z.GetPosition(), r))
                    {
                        return "Wards can't overlap: this square reaches " + (TerritoryClient.OwnerOf(z) ?? "another") + "'s portal's protected circle.";
                    }
                }
                return null;
            }
            if (CoveredByWard(pos, ZDOID.None))
            {
                return null;
            }
            foreach (ZDO z in WardsOver(pos, r))
            {
                if (!TerritoryClient.IsMine(z))
                {
                    return string.Format("Too close to {0}'s ward: this portal would protect {1:0} m round itself.", TerritoryClient.OwnerOf(z) ?? "another", r);
                }
            }
            foreach (ZDO z in Portals())
            {
                if (!TerritoryClient.IsMine(z) && z.GetBool("mmo_miniward") && Utils.DistanceXZ(z.GetPosition(), pos) < 2f * r)
                {
                    // The message states the full 2r spacing the server enforces, not the radius.
                    return string.Format("Too close to {0}'s portal: keep {1:0} m between them.", TerritoryClient.OwnerOf(z) ?? "another", 2f * r);
                }
            }
            return null;
        }

        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        private static readonly System.Reflection.MethodInfo SetGhostValid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");

        // Client: grey the ghost where the charter would gate.
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyPostfix]
        private static void Player_UpdatePlacementGhost(Player __instance)
        {
            // Only the local player's ghost is changed, and only when vanilla judged it valid. Any
            // earlier refusal keeps its own status.
            if (__instance != Player.m_localPlayer || Status.Invoke(__instance) != Player.PlacementStatus.Valid)
            {
                return;
            }
            bool ward;
            if (GhostProblem(__instance, out ward) == null)
            {
                return;
            }
            // The vanilla PrivateZone status makes the placement refuse like a foreign ward. The
            // ghost is then recoloured to match.
            Status.Invoke(__instance) = Player.PlacementStatus.PrivateZone;
            SetGhostValid.Invoke(__instance, new object[] { false });
        }

        // The ghost's gate verdict for the player's own placements, or null when this rule has nothing to say.
        private static string GhostProblem(Player p, out bool isWard)
        {
            isWard = false;
            GameObject g = Ghost.Invoke(p);
            if (g == null || !g.activeSelf || !TerritoryClient.Active || GmBypass.Local)
            {
                return null; // nothing placing, this server has no gate, or this player builds ignoring ward access
            }
            string prefab = Utils.GetPrefabName(g);
            // Any ghost that is neither a ward nor a portal prefab falls outside this rule.
            isWard = Access.WardPrefabs.Contains(prefab);
            if (!isWard && !Access.PortalPrefabs.Contains(prefab))
            {
                return null;
            }
            return ClientProblem(g.transform.position, isWard);
        }

        // The charter's refusal for the querying player's current ghost.
        internal static string PlacementRefusal(ValheimMMO.Building.PlacementRules.Query q)
        {
            bool ward;
            return GhostProblem(q.Player, out ward);
        }

        public static bool DoorNearPortal(Vector3 p)
        {
            float r = DoorRadius;
            if (r <= 0f)
            {
                return false;
            }
            foreach (ZDO z in Portals())
            {
                // This uses full 3D distance, so height counts here, unlike the ground-plane
                // placement checks.
                if (Vector3.Distance(z.GetPosition(), p) < r)
                {
                    return true; // a door stops being private where anyone may step through to a portal
                }
            }
            return false;
        }

        // Client: doors near a portal say they stay open.
        [HarmonyPatch(typeof(Door), "GetHoverText")]
        [HarmonyPostfix]
        private static void Door_GetHoverText(Door __instance, ref string __result)
        {
            // An empty result means the door shows no hover, so no suffix is added to it.
            if (!TerritoryClient.Active || __instance == null || string.IsNullOrEmpty(__result))
            {
                return;
            }
            if (DoorNearPortal(__instance.transform.position))
            {
                __result += "\n<color=#a89a82>Portal door: always open to travellers</color>";
            }
        }

        // Low priority so the suffix comes after the other hover text postfixes.
        [HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        private static void TeleportWorld_GetHoverText(TeleportWorld __instance, ref string __result)
        {
            if (!TerritoryClient.Active)
            {
                return;
            }
            ZDO portal = __instance.GetComponent<ZNetView>()?.GetZDO();
            // Only portals the server has stamped get the line, so the text matches the server's
            // verdict.
            if (portal != null && portal.GetBool("mmo_miniward") && Radius > 0f)
            {
                __result += string.Format("\n<color=#a89a82>Protects {0:0} m round itself like a ward</color>", Radius);
            }
        }
    }
}
