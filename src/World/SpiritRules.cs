/*
 * Keeps a dead player's spirit from touching the world, and lets every client see who is a spirit.
 * Each frame, the Update postfix copies the local player's DeathSystem state into a bool on its
 * ZDO, which IsSpirit reads for remote players. While the player is a spirit, the same postfix
 * releases whatever they are riding, sitting on or pulling. Prefixes on attaching, steering,
 * placing, removing, repairing and consuming block those actions for the local spirit and show a
 * centre-screen message. The damage and heal prefixes use IsSpirit so that they also cover remote
 * players.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server;

namespace ValheimMMO.World
{
    // Keeps a dead player's spirit from acting on the world: no building, riding, steering, eating,
    // damage or healing until it returns to its body.
    [HarmonyPatch]
    public static class SpiritRules
    {
        // The local player asks DeathSystem directly; other players are read from a flag their owner
        // publishes on the player's ZDO.
        private static readonly int SpiritKey = "ValheimMMO.SpiritNet".GetStableHashCode();

        /// <summary>
        /// A non-Player character is never a spirit. For a remote player, a missing or invalid
        /// view, or a flag that was never set, reads as false.
        /// </summary>
        public static bool IsSpirit(Character c)
        {
            if (!(c is Player p))
            {
                return false;
            }
            if (p == Player.m_localPlayer)
            {
                return DeathSystem.IsSpirit(p);
            }
            var nv = p.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() && nv.GetZDO().GetBool(SpiritKey, false);
        }

        /// <summary>
        /// Only the client that owns the local player's ZDO writes the flag. The write happens only
        /// when the stored value differs, so the ZDO is not rewritten every frame.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update"), HarmonyPostfix]
        private static void Publish(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            var nv = __instance.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
            {
                return;
            }

            var spirit = DeathSystem.IsSpirit(__instance);
            if (nv.GetZDO().GetBool(SpiritKey, false) != spirit)
            {
                nv.GetZDO().Set(SpiritKey, spirit);
            }

            // This runs every frame while the player is a spirit, so anything grabbed after death
            // is let go on the next frame.
            if (spirit)
            {
                LetGo(__instance);
            }
        }

        private static void LetGo(Player p)
        {
            if (p.GetDoodadController() != null)
            {
                p.StopDoodadControl();
            }
            if (p.IsAttached())
            {
                p.AttachStop();
            }

            // Vagon.Detach is private, so it is reached by reflection over every cart
            if (!(Carts?.GetValue(null) is List<Vagon> carts) || CartDetach == null)
            {
                // If either reflection lookup failed, carts are left alone, but doodads and
                // attachments have already been released.
                return;
            }
            foreach (var v in carts)
            {
                if (v != null && v.IsAttached(p))
                {
                    CartDetach.Invoke(v, null);
                }
            }
        }

        /// <summary>
        /// This is read as a static field (GetValue(null)) and used only if it holds a
        /// List&lt;Vagon&gt;.
        /// </summary>
        private static readonly FieldInfo Carts = AccessTools.Field(typeof(Vagon), "m_instances");
        private static readonly MethodInfo CartDetach = AccessTools.Method(typeof(Vagon), "Detach");

        /// <summary>
        /// Returns true when the action must be blocked. That only happens for the local player in
        /// spirit state. Remote players fall through, because each client refuses for its own
        /// player.
        /// </summary>
        private static bool Refuse(Player p, string what)
        {
            if (p != Player.m_localPlayer || !DeathSystem.IsSpirit(p))
            {
                return false;
            }
            p.Message(MessageHud.MessageType.Center, "Spirits can't " + what + ". Return to your body first.");
            return true;
        }

        [HarmonyPatch(typeof(Player), "AttachStart"), HarmonyPrefix]
        private static bool NoAttach(Player __instance)
        {
            // A Harmony prefix that returns false skips the original method, so the attach never
            // starts.
            return !Refuse(__instance, "do that");
        }

        [HarmonyPatch(typeof(Player), "StartDoodadControl"), HarmonyPrefix]
        private static bool NoSteering(Player __instance)
        {
            return !Refuse(__instance, "steer or ride");
        }

        [HarmonyPatch(typeof(Player), "TryPlacePiece"), HarmonyPrefix]
        private static bool NoBuilding(Player __instance, ref bool __result)
        {
            if (!Refuse(__instance, "build"))
            {
                return true;
            }
            // The skipped original returns nothing of its own, so its result is forced to false
            // and callers see the placement as failed.
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Player), "RemovePiece"), HarmonyPrefix]
        private static bool NoRemoving(Player __instance, ref bool __result)
        {
            if (!Refuse(__instance, "build"))
            {
                return true;
            }
            // This also reports failure to the caller, so a spirit's hammer removes nothing.
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Player), "Repair"), HarmonyPrefix]
        private static bool NoRepairing(Player __instance)
        {
            return !Refuse(__instance, "repair");
        }

        // A hit from a spirit does nothing.
        [HarmonyPatch(typeof(Character), "Damage"), HarmonyPrefix]
        private static bool NoSpiritDamage(HitData hit)
        {
            // A null hit or a hit with no attacker lets the damage through. For a remote attacker,
            // the published ZDO flag decides.
            var attacker = hit?.GetAttacker();
            return attacker == null || !IsSpirit(attacker);
        }

        // A spirit cannot be healed.
        [HarmonyPatch(typeof(Character), "Heal"), HarmonyPrefix]
        private static bool NoSpiritHeal(Character __instance)
        {
            // This covers any character, so a remote spirit is not healed on this client either.
            return !IsSpirit(__instance);
        }

        [HarmonyPatch(typeof(Player), "ConsumeItem"), HarmonyPrefix]
        private static bool NoEating(Player __instance, ref bool __result)
        {
            // Uses the same check as Refuse, but with its own wording and a false result, so the
            // item is not used up.
            if (__instance != Player.m_localPlayer || !DeathSystem.IsSpirit(__instance))
            {
                return true;
            }
            __instance.Message(MessageHud.MessageType.Center, "Spirits can't eat or drink. Return to your body first.");
            __result = false;
            return false;
        }
    }
}
