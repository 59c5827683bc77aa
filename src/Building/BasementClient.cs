using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Splatform;
using Jotunn;
using Jotunn.Extensions;
using Jotunn.Managers;
using ValheimMMO.Mounts;
using ValheimMMO.World;
using UnityEngine;

namespace ValheimMMO.Building
{
    // Client half of the basements: asks the server to go down or up, carries
    // out the move the server replies with, keeps the room's atmosphere, and
    // sends the player back to the ground when the room is gone.
    [HarmonyPatch]
    public static class BasementClient
    {
        // One of Valheim's own environment entries, forced inside a room only
        // when the client has it too.
        public const string Environment = "Crypt";
        /// <summary>
        /// Seconds a login point inside basement space is held not ready while its room is unknown.
        /// </summary>
        private const float LoginWait = 12f;
        /// <summary>
        /// Seconds a player must stand in basement space with no room before being sent up.
        /// </summary>
        private const float LostAfter = 2f;

        /// <summary>
        /// -1 means the timer is not running.
        /// </summary>
        private static float _lostSince = -1f;
        private static float _waitSince = -1f;
        private static ZRoutedRpc _registeredOn;

        public static string LastMessage = "";

        private static readonly AccessTools.FieldRef<Player, bool> Teleporting =
            AccessTools.FieldRefAccess<Player, bool>("m_teleporting");
        private static readonly AccessTools.FieldRef<Player, Vector3> TeleportTarget =
            AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");
        private static readonly FieldInfo ForceEnvField =
            AccessTools.Field(typeof(EnvMan), "m_forceEnv");

        private static bool _forcedEnv; // we set it; clear it when no room needs it

        /// <summary>
        /// Returns null when the field or EnvMan is missing, and "" when nothing is forced.
        /// </summary>
        private static string ForcedNow() => ForceEnvField != null && EnvMan.instance != null
            ? ForceEnvField.GetValue(EnvMan.instance) as string ?? "" : null;

        private static void Say(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            LastMessage = text;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        public static void Tick()
        {
            // A dedicated server has no local player or atmosphere to manage.
            if (ZNet.instance == null || ZNet.instance.IsDedicated()) return;
            if (ZRoutedRpc.instance != null && _registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>("ValheimMMO_BasementReply", RPC_Reply);
            }
            Player p = Player.m_localPlayer;
            // With no player, nothing is managed this frame; the forced environment stays ours.
            if (p == null) return;

            Vector3 post = p.transform.position;
            bool inside = Basements.IsBasement(post);

            if ((UnityEngine.Object)EnvMan.instance != null)
            {
                // If the field cannot be read, our own flag stands in for the current value.
                string sticky = ForcedNow() ?? (_forcedEnv ? Environment : "");
                // Only touch m_forceEnv when it needs changing, and never clear
                // one we did not set.
                if (inside && string.IsNullOrEmpty(EnvMan.instance.m_debugEnv)
                    && sticky != Environment && Raids.RaidClient.HasEnvironment(Environment))
                { EnvMan.instance.SetForceEnvironment(Environment); _forcedEnv = true; }
                else if (!inside && _forcedEnv)
                { if (sticky == Environment) EnvMan.instance.SetForceEnvironment(""); _forcedEnv = false; }
            }

            // Retries a pending "go" reply until it lands or its window ends.
            if (_goTo.HasValue)
            {
                if (Time.time > _goUntil) _goTo = null;
                else if (!p.IsTeleporting() && p.TeleportTo(_goTo.Value, _goRot, false)) _goTo = null;
                // else: keep trying for the rest of the window
            }

            // Not checked mid-teleport or while dead. The 3 margin tolerates standing just past a
            // wall.
            if (inside && !p.IsTeleporting() && !p.IsDead() && Basements.RoomAt(post, 3f) == null)
            {
                // The first frame starts the timer. The move happens only after more than
                // LostAfter seconds without a break.
                if (_lostSince < 0f) _lostSince = Time.time;
                else if (Time.time - _lostSince > LostAfter)
                {
                    _lostSince = -1f;
                    Say("There is no basement here any more: back to the ground.");
                    p.TeleportTo(Basements.GroundBelow(post), p.transform.rotation, true);
                }
            }
            else _lostSince = -1f;
        }

        // Everything that wants the room loaded: this client, plus where a
        // teleport in flight will land.
        public static void AddViewers(List<Vector3> viewers)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null || ZNet.instance.IsDedicated()) return;
            viewers.Add(p.transform.position);
            // The landing spot is included so the destination room is loaded before arrival.
            if (Teleporting(p)) viewers.Add(TeleportTarget(p));
        }

        // ---------------------------------------------------------------------
        // Requests

        private static void Send(string op, ZDOID id)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(op);
            // "leave" carries no id, so the package holds only the op.
            if (!id.IsNone()) pkg.Write(id);
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_Basement", pkg);
        }

        /// <summary>
        /// null means allowed. An empty string refuses without a message, because Say ignores empty
        /// text.
        /// </summary>
        public static string Refusal(Player p)
        {
            if (p == null) return "Not in the world.";
            if (p.IsTeleporting()) return ""; // re-aim mid-flight: silently ignore, not an error
            if (LogoutGuard.InCombat(p, out string reason)) return "You can't take the stairs in combat (" + reason + ").";
            if (p.IsRiding() || MountClient.Riding || p.IsAttached()) return "Get down first.";
            return null;
        }

        public static void GoDown(ZDOID door)
        {
            string refusal = Refusal(Player.m_localPlayer);
            if (refusal != null) { Say(refusal); return; }
            Send("enter", door);
        }

        public static void GoUp()
        {
            string refusal = Refusal(Player.m_localPlayer);
            if (refusal != null) { Say(refusal); return; }
            Send("leave", ZDOID.None);
        }

        /// <summary>
        /// Filling in skips the combat and riding checks.
        /// </summary>
        public static void FillIn(ZDOID door) => Send("fill", door);

        // ---------------------------------------------------------------------
        // Replies

        private static void RPC_Reply(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null) return;
            long server = ZNet.instance.IsServer() ? ZNet.GetUID() : (ZNet.instance.GetServerPeer()?.m_uid ?? 0L);
            if (sender != server) return;
            // Reply kinds are "msg" (text), "built" (room set changed) and "go" (position,
            // rotation, text). Anything else is ignored.
            string kind = pkg.ReadString();
            if (kind == "msg")
            {
                Say(pkg.ReadString());
                return;
            }
            if (kind == "built")
            {
                Basements.ForgetScan();
                return;
            }
            if (kind != "go") return;

            Vector3 post = pkg.ReadVector3();
            Quaternion rot = pkg.ReadQuaternion();
            string say = pkg.ReadString();

            // The cached scan is dropped first so RoomAt can find a room that was just created.
            Basements.ForgetScan();
            // Down: make sure the room's shell exists. Up: never land below the ground.
            if (Basements.IsBasement(post))
                BasementShell.Ensure(Basements.RoomAt(post, 3f));
            else if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(post, out float ground) && post.y < ground + 0.3f)
                post.y = ground + 0.3f;

            // TeleportTo returns false while a previous one is still in flight;
            // keep the request and retry for 6 s.
            _goTo = post;
            _goRot = rot;
            _goUntil = Time.time + 6f;
            Player p = Player.m_localPlayer;
            // First attempt right away. Success clears the pending retry.
            if (p != null && !p.IsTeleporting() && p.TeleportTo(post, rot, false)) _goTo = null;

            if (say.Length > 0) Say(say);
        }

        // ---------------------------------------------------------------------
        // Logging in underground

        private static Vector3 _waitPoint;
        // The spot from the last "go" reply, retried until the local move lands.
        private static Vector3? _goTo;
        private static Quaternion _goRot;
        private static float _goUntil;

        // A point inside a basement is only ready once its room is known. While
        // it is not, hold the area back for a bounded grace; after that, a
        // logout point with no room is moved to the ground above.
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.IsAreaReady))]
        [HarmonyPostfix]
        private static void ZNetScene_IsAreaReady(Vector3 point, ref bool __result)
        {
            // Only a client's ready result for a point in basement space is changed.
            if (!__result || !Basements.IsBasement(point) || ZNet.instance == null || ZNet.instance.IsDedicated())
                return;
            BasementRoom room = Basements.RoomAt(point, 3f);
            if (room != null)
            {
                // The shell is built before the area is reported ready, so the player does not
                // fall through.
                BasementShell.Ensure(room);
                _waitSince = -1f;
                return;
            }
            // The grace restarts when the queried point moves more than 2 m (sqrMagnitude 4).
            if (_waitSince < 0f || (point - _waitPoint).sqrMagnitude > 4f) { _waitSince = Time.time; _waitPoint = point; }
            if (Time.time - _waitSince < LoginWait) { __result = false; return; }
            // Only the logout point is touched, and only when no player exists yet.
            Game game = Game.instance;
            PlayerProfile prof = game != null ? game.GetPlayerProfile() : null;
            // The logout point must be within 2 m of the queried point.
            if (Player.m_localPlayer == null && prof != null && prof.HaveLogoutPoint()
                && (prof.GetLogoutPoint() - point).sqrMagnitude < 4f)
            {
                Plugin.Log.LogWarning("Basements: no room at the logout point " + point + "; logging in on the ground above");
                prof.SetLogoutPoint(Basements.GroundBelow(point));
                _waitSince = -1f;
                // Still not ready this time. The next query can use the ground point.
                __result = false;
            }
        }
    }
}
