/*
 * Harmony patches that let sailing skill, crew and tier rules shape how ships behave. On each
 * owned ship's fixed update, Measure derives a speed factor from the helm holder's skill, the
 * other players aboard and any live burst. The prefix multiplies the ship's force fields by that
 * factor and the finalizer writes the saved values back. Meanwhile the wind-angle postfix eases
 * only the ship held in the shared _windShip slot. Per-ship state sits in a weak table keyed by
 * the Ship. Helm access, steering RPCs, nudges and bursts are gated on the captain's peer and
 * tier, and building and minimap exploring get skill-based lifts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using ValheimMMO.Progression;
using ValheimMMO.UI;

namespace ValheimMMO.Sailing
{
    [HarmonyPatch]
    public static class ShipPatches
    {
        /// <summary>
        /// RPC names registered on each ship in Ship_Start; senders must use the same strings.
        /// </summary>
        public const string NudgeRpc = "ValheimMMO_PushOff";
        public const string BurstRpc = "ValheimMMO_Burst";

        /// <summary>
        /// ZDO keys: SkillKey holds a player's published skill, read by SkillOf; BuiltKey stores
        /// the health factor written when the local player builds a ship.
        /// </summary>
        public static readonly int SkillKey = "ValheimMMO.SailSkill".GetStableHashCode();
        public static readonly int BuiltKey = "ValheimMMO.ShipBuilt".GetStableHashCode();

        /// <summary>
        /// Reflection accessors for the ship's private player list and rigidbody fields.
        /// </summary>
        private static readonly AccessTools.FieldRef<Ship, List<Player>> PlayersOf =
            AccessTools.FieldRefAccess<Ship, List<Player>>("m_players");
        private static readonly AccessTools.FieldRef<Ship, Rigidbody> BodyOf =
            AccessTools.FieldRefAccess<Ship, Rigidbody>("m_body");

        /// <summary>
        /// One Boost per Ship without keeping the ship alive; an entry disappears once its ship is
        /// collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Ship, Boost> Boosts = new ConditionalWeakTable<Ship, Boost>();

        /// <summary>
        /// Creates a fresh Boost on first request, so callers never get null.
        /// </summary>
        public static Boost StateOf(Ship ship) => Boosts.GetOrCreateValue(ship);

        // ------------------------------------------------------------------ who, and how good

        public static List<Player> Aboard(Ship ship) =>
            (PlayersOf(ship) ?? new List<Player>()).Where(p => p != null).ToList();

        public static Rigidbody Body(Ship ship) => BodyOf(ship);

        // the captain is whoever holds the wheel
        public static Player Captain(Ship ship)
        {
            // A holder of 0 means nobody is at the wheel; a holder who is not in the aboard list
            // also yields null.
            var holder = ship.m_shipControlls != null ? ship.m_shipControlls.GetUser() : 0L;
            return holder == 0 ? null : Aboard(ship).FirstOrDefault(p => p.GetPlayerID() == holder);
        }

        /// <summary>
        /// Result is always in 0–100. The local player on a non-dedicated instance uses the
        /// client's own value. Others are read from the player's ZDO and, when a server is active,
        /// capped by the owning peer's tier: a stored 80 with a cap of 50 returns 50. An invalid
        /// view reads as 0.
        /// </summary>
        public static float SkillOf(Player p)
        {
            if (p == null) return 0f;
            if (p == Player.m_localPlayer && SailingClient.Ready && !ZNet.instance.IsDedicated()) return SailingClient.Skill(p);
            var zdo = p.GetComponent<ZNetView>();
            var s = zdo != null && zdo.IsValid() ? zdo.GetZDO().GetFloat(SkillKey, 0f) : 0f;
            if (SailingServer.Active) s = Mathf.Min(s, SailingCatalog.Cap(SailingServer.TierOfPeer(p.GetOwner())));
            return Mathf.Clamp(s, 0f, 100f);
        }

        // The saga factor applies only when the local player is the captain.
        public static float Measure(Ship ship, Boost b)
        {
            var captain = Captain(ship);
            // Captain holds the display name, or null when the wheel is empty.
            b.Captain = captain != null ? captain.GetPlayerName() : null;
            // No captain or a race boat resets every field to neutral (factor 1, wave 1, no wind
            // ease), so the prefix leaves the ship untouched.
            if (captain == null || SailingCatalog.IsRaceBoat(ship))
            {
                b.Skill = 0f; b.Standing = b.Seated = 0; b.Burst = false; b.Crew = 0f; b.Factor = 1f;
                b.WindEase = 0f; b.Wave = 1f;
                return 1f;
            }

            b.Skill = SkillOf(captain);
            b.Standing = b.Seated = 0;
            // The captain is skipped; anyone attached to the ship or attached at all counts as
            // seated, everyone else as standing.
            foreach (var p in Aboard(ship))
            {
                if (p == captain) continue;
                if (p.IsAttachedToShip() || p.IsAttached()) b.Seated++;
                else b.Standing++;
            }
            // A burst is live only until BurstUntil, which Burst() sets.
            b.Burst = Time.time < b.BurstUntil;
            b.Crew = SailingCatalog.CrewBonus(b.Standing, b.Seated);
            b.Factor = SailingCatalog.SpeedFactor(b.Skill, b.Standing, b.Seated, b.Burst)
                     * (captain == Player.m_localPlayer ? Saga.SailFactor(captain) : 1f);
            // Wind ease and wave damping depend on skill alone, not on crew or burst.
            b.WindEase = SailingCatalog.WindEase(b.Skill);
            b.Wave = SailingCatalog.WaveFactor(b.Skill);
            return b.Factor;
        }

        // The ship's forces are scaled for the duration of one fixed update and restored in the
        // finalizer; the wind angle factor is eased for the same ship meanwhile.
        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        [HarmonyPrefix]
        private static void Ship_CustomFixedUpdate_Pre(Ship __instance)
        {
            if (!SailingCatalog.On) return;
            var zdo = __instance.GetComponent<ZNetView>();
            // Only the ZDO owner simulates the ship, so only that instance scales forces.
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner()) return;

            var b = StateOf(__instance);
            var factor = Measure(__instance, b);
            // With nothing to change, Applied stays false and the finalizer restores nothing; the
            // tolerances absorb float noise around 1.
            if (factor <= 1.0001f && b.WindEase <= 0f && b.Wave >= 0.9999f) return;

            // Originals are saved before multiplying and written back in the finalizer, so the
            // scaling never compounds across updates.
            b.Sail = __instance.m_sailForceFactor;
            b.Back = __instance.m_backwardForce;
            b.Impact = __instance.m_waterImpactDamage;
            b.Applied = true;
            // Forces scale by the square of the factor: 1.2 gives 1.44 times the sail and backward
            // force. Impact damage scales by Wave directly.
            __instance.m_sailForceFactor *= factor * factor;
            __instance.m_backwardForce *= factor * factor;
            __instance.m_waterImpactDamage *= b.Wave;
            // Static slot, so only one ship at a time is marked; the finalizer clears it.
            _windShip = __instance;
            _windEase = b.WindEase;
        }

        private static Ship _windShip;
        private static float _windEase;

        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        [HarmonyFinalizer]
        private static Exception Ship_CustomFixedUpdate_Fin(Ship __instance, Exception __exception)
        {
            // Cleared unconditionally, even after an exception; returning __exception passes that
            // exception on unchanged.
            _windShip = null;
            // TryGetValue rather than StateOf, so ships the prefix skipped get no new Boost.
            if (Boosts.TryGetValue(__instance, out var b) && b.Applied)
            {
                __instance.m_sailForceFactor = b.Sail;
                __instance.m_backwardForce = b.Back;
                __instance.m_waterImpactDamage = b.Impact;
                b.Applied = false;
            }
            return __exception;
        }

        [HarmonyPatch(typeof(Ship), "GetWindAngleFactor")]
        [HarmonyPostfix]
        private static void Ship_GetWindAngleFactor(Ship __instance, ref float __result)
        {
            // Replaces the game's result only during this ship's update and with positive ease,
            // passing the dot product of the wind direction and the reversed heading to
            // WindAngleFactor.
            if (ReferenceEquals(_windShip, __instance) && _windEase > 0f && EnvMan.instance != null)
                __result = SailingCatalog.WindAngleFactor(
                    Vector3.Dot(EnvMan.instance.GetWindDir(), -__instance.transform.forward), _windEase);
        }

        // Alt-use on a tiered ship opens the upgrade dialog; a plain use is refused when the
        // local player's tier is too low for the ship.
        [HarmonyPatch(typeof(ShipControlls), "Interact")]
        [HarmonyPrefix]
        private static bool ShipControlls_Interact(ShipControlls __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
        {
            // Repeat presses, other characters and controls without a ship fall through to the
            // game's Interact.
            if (repeat || character != Player.m_localPlayer || __instance.m_ship == null) return true;
            // Returning false skips the original; __result false reports that no interaction
            // happened.
            if (alt && SailingCatalog.TierFor(__instance.m_ship) > 0) { ShipUpgradeDialog.Open(__instance.m_ship); __result = false; return false; }
            // Before the client is ready no refusal is checked and the use proceeds.
            var why = SailingClient.Ready ? SailingCatalog.Refusal(__instance.m_ship, SailingClient.Tier) : null;
            if (why == null) return true;
            SailingClient.Tell(why);
            __result = false;
            return false;
        }

        // The owner checks the requesting peer's tier before the helm is granted. Without a
        // server, only the owner's own request is checked.
        [HarmonyPatch(typeof(ShipControlls), "RPC_RequestControl")]
        [HarmonyPrefix]
        private static bool ShipControlls_RPC_RequestControl(ShipControlls __instance, long sender, long playerID)
        {
            var ship = __instance.m_ship;
            // Untiered ships and non-owner instances run the original handler unchanged.
            if (ship == null || SailingCatalog.TierFor(ship) == 0) return true;
            var view = ship.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return true;

            int tier;
            // With a server the tier comes from the sender's peer; without one only the local
            // sender's tier is known, so requests from other peers pass.
            if (SailingServer.Active) tier = SailingServer.TierOfPeer(sender);
            else if (sender == ZNet.GetUID()) tier = SailingClient.Tier;
            else return true;

            var why = SailingCatalog.Refusal(ship, tier);
            if (why == null) return true;

            // The refusal is logged by name, falling back to the numeric sender, then denied;
            // returning false means control is never granted.
            SailingServer.Note(SailingServer.NameOf(sender) ?? sender.ToString(),
                "refused the helm of a " + SailingCatalog.ShipName(ship));
            SailingServer.Deny(sender, why, false);
            return false;
        }

        // -------------------------------------------------------------------- driving speed

        private static bool FromCaptain(Ship ship, long sender)
        {
            // With sailing off or an untiered ship every steering RPC passes; an empty wheel drops
            // it.
            if (!SailingCatalog.On || SailingCatalog.TierFor(ship) == 0) return true;
            var holder = ship.m_shipControlls != null ? ship.m_shipControlls.GetUser() : 0L;
            // A captain no longer found aboard lets the RPC through.
            if (holder == 0) return false;
            var captain = Aboard(ship).FirstOrDefault(p => p.GetPlayerID() == holder);
            // once a seated body has left, the wheel is free for a local pass-through
            return captain == null || captain.GetOwner() == sender;
        }

        /// <summary>
        /// Forward, backward and rudder RPCs reach the game only when FromCaptain allows.
        /// </summary>
        [HarmonyPatch(typeof(Ship), "RPC_Forward")]
        [HarmonyPrefix]
        private static bool Ship_RPC_Forward(Ship __instance, long sender) => FromCaptain(__instance, sender);

        [HarmonyPatch(typeof(Ship), "RPC_Backward")]
        [HarmonyPrefix]
        private static bool Ship_RPC_Backward(Ship __instance, long sender) => FromCaptain(__instance, sender);

        [HarmonyPatch(typeof(Ship), "RPC_Rudder")]
        [HarmonyPrefix]
        private static bool Ship_RPC_Rudder(Ship __instance, long sender) => FromCaptain(__instance, sender);

        [HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
        [HarmonyPostfix]
        private static void ShipControlls_GetHoverText(ShipControlls __instance, ref string __result)
        {
            // Untiered ships and a client that isn't ready get no extra line; otherwise the
            // refusal is shown in red, or the upgrade key hint when the tier suffices.
            if (__instance.m_ship == null || !SailingClient.Ready || SailingCatalog.TierFor(__instance.m_ship) == 0) return;
            var why = SailingCatalog.Refusal(__instance.m_ship, SailingClient.Tier);
            __result += why != null
                ? "\n<color=#e65242>" + why + "</color>"
                : "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Upgrades");
        }

        // ------------------------------------------------------------------------- nudge & burst

        // Both are RPCs handled by the ship's owner, accepted only from the captain's peer.
        [HarmonyPatch(typeof(Ship), "Start")]
        [HarmonyPostfix]
        private static void Ship_Start(Ship __instance)
        {
            var zdo = __instance.GetComponent<ZNetView>();
            if (zdo == null || !zdo.IsValid()) return;
            var ship = __instance;
            // The lambdas capture the ship so each handler knows which ship the RPC targets.
            zdo.Register<float>(NudgeRpc, (sender, dir) => Nudge(ship, sender, dir));
            zdo.Register(BurstRpc, (long sender) => Burst(ship, sender));
        }

        /// <summary>
        /// Returns whether a push was applied, checking ownership, the captain's peer and then the
        /// cooldown in that order. Null config entries fall back to a 10 s cooldown and a speed of
        /// 3.
        /// </summary>
        public static bool Nudge(Ship ship, long sender, float dir)
        {
            var zdo = ship.GetComponent<ZNetView>();
            if (!SailingCatalog.On || zdo == null || !zdo.IsOwner()) return false;
            var captain = Captain(ship);
            if (captain == null || captain.GetOwner() != sender) return false;
            var b = StateOf(ship);
            if (Time.time < b.NextNudge) return false;
            b.NextNudge = Time.time + (SailingCatalog.NudgeCooldown?.Value ?? 10f);
            b.Nudges++;
            var body = Body(ship);
            if (body == null) return false;
            var kick = SailingCatalog.NudgeSpeed?.Value ?? 3f;
            body.WakeUp();
            // Sign of dir picks forward or back, and zero counts as forward: dir -0.3 with kick 3
            // changes velocity by 3 backward along the heading plus 0.6 upward.
            body.AddForce(ship.transform.forward * (Mathf.Sign(dir == 0f ? 1f : dir) * kick) + Vector3.up * 0.6f,
                ForceMode.VelocityChange);
            return true;
        }

        /// <summary>
        /// Applies no force itself; it opens a window that Measure reads through BurstUntil. With
        /// defaults the burst lasts 5 s and the next is allowed 30 s after this one starts.
        /// </summary>
        public static bool Burst(Ship ship, long sender)
        {
            var zdo = ship.GetComponent<ZNetView>();
            if (!SailingCatalog.On || zdo == null || !zdo.IsOwner()) return false;
            var captain = Captain(ship);
            if (captain == null || captain.GetOwner() != sender) return false;
            var b = StateOf(ship);
            if (Time.time < b.NextBurst) return false;
            b.NextBurst = Time.time + (SailingCatalog.BurstCooldown?.Value ?? 30f);
            b.BurstUntil = Time.time + (SailingCatalog.BurstSeconds?.Value ?? 5f);
            b.Bursts++;
            return true;
        }

        // ---------------------------------------------------------------------- skill skin

        // A ship built by the local player is stamped with a health factor from their skill.
        [HarmonyPatch(typeof(Piece), "SetCreator")]
        [HarmonyPostfix]
        private static void Piece_SetCreator(Piece __instance, long uid)
        {
            var local = Player.m_localPlayer;
            // Only the builder's own client stamps the ship, and only once the client knows its
            // skill.
            if (local == null || uid != local.GetPlayerID() || !SailingCatalog.On) return;
            var ship = __instance.GetComponent<Ship>();
            var zdo = __instance.GetComponent<ZNetView>();
            if (ship == null || zdo == null || !zdo.IsValid() || !SailingClient.Knows) return;

            var extra = SailingCatalog.HealthFactor(SailingClient.Skill(local));
            // Factors at or below 1 are not stored; otherwise the factor goes into the ZDO and
            // ShipUpgrades.Refresh is called for the ship.
            if (extra <= 1.0001f) return;
            zdo.GetZDO().Set(BuiltKey, extra);
            ShipUpgrades.Refresh(ship);
        }

        // -------------------------------------------------------------------- exploring

        // While the local player is aboard a ship, the explore radius is widened for the call
        // and restored afterwards.
        [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
        [HarmonyPrefix]
        private static void Minimap_UpdateExplore(Minimap __instance, Player player, out float __state)
        {
            // -1 tells the finalizer nothing changed; the radius is widened only while the local
            // player is on a ship.
            __state = -1f;
            if (!SailingCatalog.On || player == null || player != Player.m_localPlayer || !SailingClient.Knows
                || Ship.GetLocalShip() == null) return;
            __state = __instance.m_exploreRadius;
            __instance.m_exploreRadius *= SailingCatalog.ExploreFactor(SailingClient.Skill(player));
        }

        [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
        [HarmonyFinalizer]
        private static Exception Minimap_UpdateExplore_Fin(Minimap __instance, float __state, Exception __exception)
        {
            // Runs even when UpdateExplore throws, so a widened radius never sticks.
            if (__state > 0f) __instance.m_exploreRadius = __state;
            return __exception;
        }

        // The explore radius the minimap uses right now, including the sailing lift.
        public static float ExploreRadiusNow(Player p)
        {
            // Falls back to 100 without a minimap; the same conditions as the prefix decide
            // whether the lift applies.
            var radius = Minimap.instance != null ? Minimap.instance.m_exploreRadius : 100f;
            if (!SailingCatalog.On || p == null || !SailingClient.Knows || Ship.GetLocalShip() == null) return radius;
            return radius * SailingCatalog.ExploreFactor(SailingClient.Skill(p));
        }

        /// <summary>
        /// Mutable per-ship state: Measure's last results for display, cooldown deadlines in
        /// Time.time seconds, use counters, and the force values saved between prefix and
        /// finalizer.
        /// </summary>
        public sealed class Boost
        {
            public float Skill;
            public float Crew;
            public float WindEase;
            public int Standing;
            public int Seated;
            public bool Burst;
            public float BurstUntil;
            public float NextNudge;
            public float NextBurst;
            public int Nudges;
            public int Bursts;
            public string Captain;
            /// <summary>
            /// Sail, Back and Impact hold originals only while Applied is true.
            /// </summary>
            public float Sail;
            public float Back;
            public float Impact;
            public bool Applied;
            /// <summary>
            /// Defaults of 1 are neutral until the first Measure.
            /// </summary>
            public float Factor = 1f;
            public float Wave = 1f;
        }
    }
}
