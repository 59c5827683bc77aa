/*
 * Harmony patches for boats that SailingCatalog.IsRaceBoat accepts. Such boats cannot be removed
 * as pieces, refuse container use, and are destroyed only by their network owner. Their colliders
 * also ignore those of every other registered race boat. Ships are registered when they start, and
 * are retried at most every two seconds from fixed update, since the check may fail at first.
 * Registered boats re-run pairing at most every three seconds. The Live list and the NextLook
 * timestamps are static and shared by every ship.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Sailing
{
    [HarmonyPatch]
    public static class SailRaceBoats
    {
        [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
        [HarmonyPrefix]
        private static bool Piece_CanBeRemoved(Piece __instance, ref bool __result)
        {
            if (!SailingCatalog.IsRaceBoat(__instance))
                return true;
            // Returning false skips the game's own check, so this false result is what callers
            // see.
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        [HarmonyPrefix]
        private static bool Container_Interact(Container __instance, Humanoid character, ref bool __result)
        {
            if (!SailingCatalog.IsRaceBoat(__instance))
                return true;
            // The message goes only to the local player; other characters are refused silently.
            if (character != null && character == Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Race boats carry no cargo.");
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Ship), "Start")]
        [HarmonyPostfix]
        private static void Ship_Start(Ship __instance)
        {
            Register(__instance);
        }

        [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
        [HarmonyPostfix]
        private static void Ship_FixedUpdate(Ship __instance)
        {
            if (Live.Contains(__instance))
            {
                // Periodic re-pairing picks up colliders that were disabled or inactive during
                // earlier passes.
                if (NextLook.TryGetValue(__instance, out float d) && Time.time < d)
                    return;
                NextLook[__instance] = Time.time + 3f;
                Pair(__instance);
                return;
            }
            if (NextLook.TryGetValue(__instance, out float until) && Time.time < until)
                return;
            // Destroyed ships compare equal to null under Unity's equality, so their keys are
            // pruned once more than 64 entries have built up.
            if (NextLook.Count > 64)
            {
                foreach (Ship key in NextLook.Keys.Where(k => k == null).ToList())
                    NextLook.Remove(key);
            }
            NextLook[__instance] = Time.time + 2f;
            Register(__instance);
        }

        private static readonly List<Ship> Live = new List<Ship>();
        private static readonly Dictionary<Ship, float> NextLook = new Dictionary<Ship, float>();

        private static void Register(Ship ship)
        {
            if (ship == null || Live.Contains(ship) || !SailingCatalog.IsRaceBoat(ship))
                return;
            // Drops destroyed boats so Pair does not walk stale entries.
            Live.RemoveAll(s => s == null);
            Live.Add(ship);
            // Pairs the new boat against every boat already listed; Physics.IgnoreCollision works
            // both ways, so one pass covers each pair.
            Pair(ship);
        }

        // Pass-through: no collider of this boat collides with any other boat
        private static void Pair(Ship ship)
        {
            // Includes inactive children, but Pair then skips any disabled or inactive collider,
            // so those pairs keep colliding until a later pairing pass.
            Collider[] mine = ship.GetComponentsInChildren<Collider>(true);
            foreach (Ship other in Live)
            {
                if (other == null || other == ship)
                    continue;
                foreach (Collider a in mine)
                {
                    foreach (Collider b in other.GetComponentsInChildren<Collider>(true))
                    {
                        if (a != null && b != null && a.enabled && b.enabled && a.gameObject.activeInHierarchy && b.gameObject.activeInHierarchy)
                            Physics.IgnoreCollision(a, b, true);
                    }
                }
            }
        }

        public static bool PassThrough(Ship a, Ship b)
        {
            // Without the true argument, colliders on inactive objects are left out, unlike in
            // Pair. Triggers and disabled colliders are also skipped.
            Collider[] ca = a.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger && c.enabled).ToArray();
            Collider[] cb = b.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger && c.enabled).ToArray();
            // The result is false if either boat has no counted collider, even though All over an
            // empty set would be true.
            return ca.Length > 0 && cb.Length > 0 &&
                   ca.All(x => cb.All(y => Physics.GetIgnoreCollision(x, y)));
        }

        public static string Describe(Ship a, Ship b)
        {
            Collider[] ca = a.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger && c.enabled).ToArray();
            Collider[] cb = b.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger && c.enabled).ToArray();
            int ig = 0;
            foreach (Collider x in ca)
                foreach (Collider y in cb)
                    if (Physics.GetIgnoreCollision(x, y))
                        ig++;
            // With 3 and 4 counted colliders and 9 ignored pairs, this reads "9/12 pairs ignored",
            // followed by the list size and each boat's membership.
            return $"{ig}/{ca.Length * cb.Length} pairs ignored, live {Live.Count}, a in live {Live.Contains(a)}, b in live {Live.Contains(b)}";
        }

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Destroy))]
        [HarmonyPrefix]
        private static bool WearNTear_Destroy(WearNTear __instance)
        {
            if (!SailingCatalog.IsRaceBoat(__instance))
                return true;
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Non-owners do nothing, and the original Destroy is skipped for every client, so the
            // networked object is removed only through the owner's ZNetScene call.
            if (view != null && view.IsValid() && view.IsOwner())
                ZNetScene.instance.Destroy(__instance.gameObject);
            return false;
        }
    }
}
