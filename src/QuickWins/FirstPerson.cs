using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.QuickWins
{
    // First-person view: the camera sits in the player's head.
    //
    // The camera's travel distance is held at zero for one update (see GameCamera.UpdateCamera
    // below) so the camera reads the player's eye position, and the field of view is re-applied
    // afterwards because the game writes its own value every frame.
    [HarmonyPatch]
    public static class FirstPerson
    {
        private static readonly AccessTools.FieldRef<GameCamera, float> Distance =
            AccessTools.FieldRefAccess<GameCamera, float>("m_distance");
        private static readonly AccessTools.FieldRef<GameCamera, Vector3> SmoothedUp =
            AccessTools.FieldRefAccess<GameCamera, Vector3>("m_smoothedCameraUp");
        private static readonly AccessTools.FieldRef<GameCamera, Vector3> SmoothedUpVel =
            AccessTools.FieldRefAccess<GameCamera, Vector3>("m_smoothedCameraUpVel");
        private static readonly AccessTools.FieldRef<GameCamera, Camera> CameraOf =
            AccessTools.FieldRefAccess<GameCamera, Camera>("m_camera");

        public static ConfigEntry<KeyCode> Key;
        public static ConfigEntry<float> Fov;

        /// <summary>
        /// _wasActive stays true while the distance is held at zero. The saved distance is taken
        /// only on the first such frame, so it keeps the third-person zoom and not the zero.
        /// </summary>
        private static bool _active;            // what the patches act on this frame
        private static bool _wasActive;
        private static float _savedDistance;
        private static float _savedMax;
        private static float _savedMin;

        private const float NormalFov = 65f;
        private const float MaxEyeOffset = 0.3f;
        private const float NearClip = 0.1f;

        public static void Bind(ConfigFile config)
        {
            Key = config.Bind("Keys", "FirstPerson", KeyCode.Backslash,
                "Switch between first person (the camera in your head) and the normal view");
            Fov = config.Bind("FirstPerson", "FieldOfView", 80f, new ConfigDescription(
                "Field of view in first person, in degrees (the normal view is 65)",
                new AcceptableValueRange<float>(50f, 110f)));
            _allowed = ServerConfig.Bind(config, "FirstPerson", "Allowed", true,
                "Players may switch to the first-person view");
        }

        private static ConfigEntry<bool> _allowed;

        public static bool Allowed { get { return _allowed == null || _allowed.Value; } }
        public static bool Active { get { return _active; } }
        public static bool On { get; private set; }

        /// <summary>
        /// With no argument this flips the view. Turning it on is refused while the realm forbids
        /// it, but turning it off always succeeds.
        /// </summary>
        public static bool Toggle(bool? on = null)
        {
            bool want = on ?? !On;
            if (want && !Allowed)
            {
                UI.Toast.Show("First person is switched off on this realm.", null, 3f);
                return false;
            }
            On = want;
            return true;
        }

        public static void Tick()
        {
            // The realm setting can change mid-session, so a view that is no longer allowed is
            // switched off here.
            if (!Allowed && On)
            {
                On = false;
                UI.Toast.Show("First person is switched off on this realm.", null, 3f);
            }
            // With no local player, as in menus or while loading, the view resets, so the next
            // character starts in third person.
            if (Player.m_localPlayer == null)
            {
                On = false;
                return;
            }
            if (Key == null || Key.Value == KeyCode.None || !ZInput.GetKeyDown(Key.Value))
            {
                return;
            }
            // Not while typing or in a window that owns the keyboard.
            if ((Chat.instance != null && Chat.instance.HasFocus()) ||
                Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible())
            {
                return;
            }
            if (UI.UiKit.Typing || !Classes.AbilityRunner.CanTakeInput())
            {
                return;
            }
            // Not while Alt is held.
            if (ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt))
            {
                return;
            }
            if (Toggle())
            {
                UI.Toast.Show(
                    On
                        ? "First person on: press " + WowHud.ActionBar.KeyLabel(Key.Value) + " to go back (change the key in Settings > Keybinds)"
                        : "First person off",
                    null, 3f);
            }
        }

        // ---------- camera ----------

        private static bool CanShow(Player p)
        {
            // Dead, seated or attached, steering a ship, intro or cutscene all fall back to the
            // normal camera. On stays set, so first person returns when these end.
            return On && Allowed && p != null && !p.IsDead() && !p.IsAttached() &&
                   p.GetControlledShip() == null && !p.InIntro() && !p.InCutscene();
        }

        // Prefix: decide for this frame, and force the camera's travel distance to zero so it sits
        // at the player's eye position. The game's own values are saved and restored.
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
        [HarmonyPrefix]
        private static void GameCamera_UpdateCamera_Prefix(GameCamera __instance)
        {
            _active = CanShow(Player.m_localPlayer);
            ref float distance = ref Distance(__instance);
            if (_active)
            {
                if (!_wasActive)
                {
                    _savedDistance = distance;
                    _wasActive = true;
                }
                // The limits are saved every frame because the postfix puts them back every frame.
                // They are zero only while UpdateCamera runs.
                _savedMax = __instance.m_maxDistance;
                _savedMin = __instance.m_minDistance;
                __instance.m_maxDistance = 0f;
                __instance.m_minDistance = 0f;
                distance = 0f;
            }
            else if (_wasActive)
            {
                _wasActive = false;
                // The restored zoom is never below 0.5; a saved 0 comes back as 0.5.
                distance = Mathf.Max(_savedDistance, 0.5f);
                RestoreTilt(__instance);
            }
        }

        // Going back to third person could leave the camera tilted on its side: level it whenever
        // its smoothing has gone off.
        private static void RestoreTilt(GameCamera cam)
        {
            Vector3 up = SmoothedUp(cam);
            // An up vector with NaN or with a length under 0.1 (squared 0.01) counts as broken.
            if (float.IsNaN(up.x) || float.IsNaN(up.y) || float.IsNaN(up.z) || up.sqrMagnitude < 0.01f)
            {
                SmoothedUp(cam) = Vector3.up;
            }
            Vector3 v = SmoothedUpVel(cam);
            if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z))
            {
                SmoothedUpVel(cam) = Vector3.zero;
            }
        }

        // Postfix: restore the camera distance fields (the position and head rotation the camera
        // applies from them this frame are kept), and apply the eye position and field of view.
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
        [HarmonyPostfix]
        private static void GameCamera_UpdateCamera_Postfix(GameCamera __instance)
        {
            if (!_active)
            {
                return;
            }
            // The limits are put back before the null checks below, so they are restored even when
            // the eye or camera is missing.
            __instance.m_maxDistance = _savedMax;
            __instance.m_minDistance = _savedMin;

            Player p = Player.m_localPlayer;
            Camera cam = CameraOf(__instance);
            if (p == null || cam == null || p.m_eye == null)
            {
                return;
            }
            // Safety net, in case anything else nudged the camera transform after the game's
            // (now zero-distance) camera code: pull it back onto the eye.
            Vector3 eye = p.m_eye.position;
            Transform tr = __instance.transform;
            // The check is squared against 0.09, which is a 0.3 tolerance without a square root.
            // Smaller offsets from the game's own camera code are left alone.
            if ((tr.position - eye).sqrMagnitude > MaxEyeOffset * MaxEyeOffset)
            {
                tr.position = eye;
            }

            cam.nearClipPlane = NearClip;
            // The setting shifts the game's field of view rather than replacing it, so game zoom
            // still works. With a setting of 80 the shift is +15: a game value of 65 becomes 80
            // and a zoomed 40 becomes 55. The result is kept within 20 to 120.
            float extra = Mathf.Clamp(Fov != null ? Fov.Value : NormalFov, 50f, 110f) - NormalFov;
            cam.fieldOfView = Mathf.Clamp(__instance.m_fov + extra, 20f, 120f);
        }

        public static object State()
        {
            return new
            {
                on = On, active = _active, allowed = Allowed, key = Key?.Value.ToString(), fov = Fov?.Value,
                distance = GameCamera.instance != null ? Distance(GameCamera.instance) : -1f,
                nearClip = GameCamera.instance != null && CameraOf(GameCamera.instance) != null
                    ? CameraOf(GameCamera.instance).nearClipPlane : -1f,
                eyeOffset = Player.m_localPlayer != null && GameCamera.instance != null
                    ? Vector3.Distance(GameCamera.instance.transform.position, Player.m_localPlayer.m_eye.position)
                    : -1f,
            };
        }
    }
}
