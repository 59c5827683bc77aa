/*
 * Lets the local player detach the camera near a crafting station and fly it around to place
 * pieces while the character stays put. Tick watches for the key, checks Refusal and StationNear,
 * then calls Start, which records the station, entry position, health mark and camera pose and
 * widens placement reach to Radius. While Active, the UpdateCamera prefix replaces the game camera
 * with a mouse-and-key driven one that Constrain and a sphere cast keep in bounds, and the
 * TakeInput postfix holds the character still. Each active Tick re-checks the rules and calls End,
 * which restores the saved reach. Toggle and State expose the same start, stop and status from
 * outside.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Battlegrounds;
using ValheimMMO.Core;
using ValheimMMO.Professions;
using ValheimMMO.Puzzles;
using ValheimMMO.Pvp;
using ValheimMMO.Server;
using ValheimMMO.World;

namespace ValheimMMO.Building
{
    // Detach the camera near a crafting station and fly it around to build from it. The player
    // stays where they are; the camera is kept within a radius of the player and within the
    // station's build range.
    [HarmonyPatch]
    public static class BuildCamera
    {
        /// <summary>
        /// Placement reach of the player, written through a field ref: Start raises it so pieces
        /// can be placed as far out as the flying camera may go, and End writes the saved value
        /// back.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, float> MaxPlaceDistance = AccessTools.FieldRefAccess<Player, float>("m_maxPlaceDistance");
        private static readonly AccessTools.FieldRef<GameCamera, Camera> CameraOf = AccessTools.FieldRefAccess<GameCamera, Camera>("m_camera");
        private static readonly AccessTools.FieldRef<GameCamera, float> Fov = AccessTools.FieldRefAccess<GameCamera, float>("m_fov");
        private static readonly MethodInfo PlayerTakeInput = AccessTools.Method(typeof(Player), "TakeInput");
        /// <summary>
        /// Static list of every crafting station, read by reflection in StationNear; if the field
        /// is missing or not a list, no station is found and the camera cannot open.
        /// </summary>
        private static readonly FieldInfo AllStations = AccessTools.Field(typeof(CraftingStation), "m_allStations");
        /// <summary>
        /// Read so flying look turns at the same rate as normal mouse look; the camera prefix falls
        /// back to 0.05 when it can't be read.
        /// </summary>
        private static readonly FieldInfo MouseSens = AccessTools.Field(typeof(PlayerController), "m_mouseSens");
        private static ConfigEntry<KeyCode> _key;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _radius;
        private static ConfigEntry<float> _speed;
        private static Vector3 _pos;
        /// <summary>
        /// Player position at Start; an active Tick closes the camera once the player is more than
        /// 3 m from it (squared distance over 9).
        /// </summary>
        private static Vector3 _enteredAt;
        /// <summary>
        /// Yaw and pitch in degrees, owned by this class while active; pitch is kept within -89 to
        /// 89.
        /// </summary>
        private static float _yaw;
        private static float _pitch;
        /// <summary>
        /// Captured only when not already Active, so a repeated Start can't store the widened reach
        /// as the value to restore.
        /// </summary>
        private static float _savedReach;
        /// <summary>
        /// Set by HealthMark.Of at Start and replaced by Raised on every active Tick, after the
        /// Hurt check that closes the camera.
        /// </summary>
        private static HealthMark _health;
        private static CraftingStation _station;
        public static bool Active { get; private set; }

        /// <summary>
        /// Unbound config gives 25; a setting of 100 becomes 60 and 2 becomes 5.
        /// </summary>
        public static float Radius => Mathf.Clamp(_radius?.Value ?? 25f, 5f, 60f);
        public static bool Enabled => _enabled == null || _enabled.Value;

        public static void Bind(ConfigFile config)
        {
            _key = config.Bind("Keys", "BuildCamera", KeyCode.End, "Build camera: with a hammer, hoe or cultivator near a crafting station, detach the camera to fly around and build from it (WASD, Space up, Ctrl down, Shift faster)");
            _enabled = ServerConfig.Bind(config, "Building", "BuildCamera", true, "Players may detach the camera to build from (never in dungeons, raids, battlegrounds, PvP zones or in combat)");
            _radius = ServerConfig.Bind(config, "Building", "BuildCameraRadius", 25f, "How far (metres) the build camera may go from the player, 5 to 60");
            _speed = config.Bind("Building", "BuildCameraSpeed", 8f, "Build camera speed in metres per second (Shift is three times faster)");
        }

        /// <summary>
        /// Calls Player's non-public TakeInput through reflection; a null player counts as not
        /// taking input.
        /// </summary>
        private static bool TakesInput(Player p) => p != null && (bool)PlayerTakeInput.Invoke(p, null);

        /// <summary>
        /// Picks the nearest station whose horizontal distance is under its own build range.
        /// Example: station at (0,10,0) with range 20, point (12,0,16): the point's height becomes
        /// 10, distance is exactly 20, not under 20, so that station is skipped.
        /// </summary>
        private static CraftingStation StationNear(Vector3 at)
        {
            CraftingStation best = null;
            float bestDist = float.MaxValue;
            List<CraftingStation> all = AllStations?.GetValue(null) as List<CraftingStation>;
            if (all == null) return null;
            foreach (CraftingStation s in all)
            {
                if (s == null) continue;
                // Copies the station's height into the point so being above or below the station
                // does not count towards the distance.
                Vector3 a = at; a.y = s.transform.position.y;
                float dist = Vector3.Distance(s.transform.position, a);
                if (dist < s.GetStationBuildRange() && dist < bestDist) { best = s; bestDist = dist; }
            }
            return best;
        }

        /// <summary>Why the build camera may not be used: null = allowed, an empty string = refused
        /// without a message, otherwise the reason.</summary>
        private static string Refusal(Player p)
        {
            if (!Enabled) return "The build camera is turned off on this realm.";
            // Empty string: refused without a message, since Say prints nothing; in Tick it still
            // closes an open camera.
            if (p.IsDead() || p.IsTeleporting() || p.InCutscene()) return "";
            if (!p.InPlaceMode()) return "Take out the hammer, hoe or cultivator first.";
            if (p.IsAttached() || p.IsRiding() || p.IsSitting() || p.IsSwimming()) return "Stand still on solid ground to use the build camera.";
            // Heights above 900 m are refused as dungeon or raid space unless Basements reports
            // the spot as a basement.
            if ((p.transform.position.y > 900f && !Basements.IsBasement(p.transform.position)) || BgClient.InArena) return "No build camera in dungeons, raids or battlegrounds.";
            if (PvpZones.At(p.transform.position) != null || DuelClient.InDuel(p)) return "No build camera in PvP zones or duels.";
            if (PuzzleCatalog.On && PuzzleWorld.At(p.transform.position, 25f) != null) return "No build camera around a climbing course.";
            if (LogoutGuard.InCombat(p, out string why)) return "No build camera in combat (" + why + ").";
            return null;
        }

        private static void Say(Player p, string text)
        {
            if (!string.IsNullOrEmpty(text)) p.Message(MessageHud.MessageType.Center, text);
        }

        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null || GameCamera.instance == null) { if (Active) End(null, null); return; }
            if (Active)
            {
                // Checks run in order and the first reason found wins; a non-null reason at the
                // end closes the camera.
                string end = Refusal(p);
                if (end == null && _health.Hurt(p, 0.01f)) end = "The build camera closes: you were hurt.";
                if (end == null && (_station == null || StationNear(p.transform.position) == null)) end = "The build camera closes: no crafting station in reach.";
                if (end == null && (p.transform.position - _enteredAt).sqrMagnitude > 9f) end = "The build camera closes: you were moved.";
                // Refreshed after the Hurt check, so each Tick compares against the mark left by
                // the previous one.
                _health = _health.Raised(p);
                // Pressing the key again yields an empty reason, which closes the camera without a
                // message.
                if (end == null && _key != null && TakesInput(p) && ZInput.GetKeyDown(_key.Value)) end = "";
                if (end != null) End(p, end);
                return;
            }
            // Opening needs a bound key other than None, a player taking input, and the key
            // pressed this frame.
            if (_key == null || _key.Value == KeyCode.None || !TakesInput(p) || !ZInput.GetKeyDown(_key.Value)) return;
            string refusal = Refusal(p);
            if (refusal != null) { Say(p, refusal); return; }
            CraftingStation station = StationNear(p.transform.position);
            if (station == null) { Say(p, "Stand near a crafting station (a workbench, forge...) to use the build camera."); return; }
            Start(p, station);
        }

        private static void Start(Player p, CraftingStation station)
        {
            Transform cam = GameCamera.instance.transform;
            _station = station;
            _enteredAt = p.transform.position;
            _health = HealthMark.Of(p);
            _yaw = cam.eulerAngles.y;
            // Euler x comes back as 0 to 360; 350 becomes -10 so the -89 to 89 clamp in the camera
            // prefix works.
            _pitch = cam.eulerAngles.x > 180f ? cam.eulerAngles.x - 360f : cam.eulerAngles.x;
            // _station is set a few lines earlier so this first Constrain already applies the
            // station's range.
            _pos = Constrain(p, cam.position);
            if (!Active) _savedReach = MaxPlaceDistance(p);
            // Reach becomes the larger of the saved reach and Radius, so it never shrinks while
            // flying.
            MaxPlaceDistance(p) = Mathf.Max(_savedReach, Radius);
            Active = true;
        }

        private static void End(Player p, string message)
        {
            if (!Active) return;
            Active = false;
            _station = null;
            // With no player the reach can't be written back; Say skips null and empty messages,
            // so Toggle's off path is silent.
            if (p != null) { MaxPlaceDistance(p) = _savedReach; Say(p, message); }
        }

        private static int _solidMask = -1;

        /// <summary>
        /// Built on first use and cached; -1 marks not built yet.
        /// </summary>
        private static int SolidMask => _solidMask == -1 ? _solidMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle", "viewblock") : _solidMask;

        /// <summary>Clamp a point: within Radius of the player's torso, within range of the station
        /// the camera was opened at, and never under the ground.</summary>
        private static Vector3 Constrain(Player p, Vector3 want)
        {
            // The sphere is centred 1.5 m above the feet. Example: Radius 25 and a wanted point 30
            // m from the torso: it is pulled back to 25 m along the same direction.
            Vector3 torso = p.transform.position + Vector3.up * 1.5f;
            Vector3 d = want - torso;
            if (d.magnitude > Radius) want = torso + d.normalized * Radius;
            if (_station != null)
            {
                Vector3 sp = _station.transform.position;
                Vector3 flat = new Vector3(want.x - sp.x, 0f, want.z - sp.z);
                // Horizontal limit is the station's build range minus 0.5 m, never below 1; a
                // range of 20 keeps the camera within 19.5 m of the station's position on the
                // ground plane.
                float range = Mathf.Max(1f, _station.GetStationBuildRange() - 0.5f);
                if (flat.magnitude > range) { flat = flat.normalized * range; want.x = sp.x + flat.x; want.z = sp.z + flat.z; }
            }
            if (ZoneSystem.instance != null)
            {
                float ground = ZoneSystem.instance.GetGroundHeight(want);
                // Keeps the camera at least 0.6 m above the ground height reported under the
                // point.
                if (want.y < ground + 0.6f) want.y = ground + 0.6f;
            }
            return want;
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        [HarmonyPrefix]
        private static bool GameCamera_UpdateCamera(GameCamera __instance, float dt)
        {
            Player p = Player.m_localPlayer;
            // Returning true lets the game's own camera update run whenever the build camera is
            // off.
            if (!Active || p == null) return true;
            // Mouse and keys are read only when the player takes input and no piece menu,
            // inventory or map is open; otherwise the camera holds its pose.
            bool free = TakesInput(p) && !Hud.IsPieceSelectionVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen();
            Vector3 fly = Vector3.zero;
            if (free)
            {
                PlayerController pc = p.GetComponent<PlayerController>();
                float sens = MouseSens != null && pc != null ? (float)MouseSens.GetValue(pc) : 0.05f;
                // Sensitivity is floored at 0.01 so a zero value can't freeze the view.
                Vector2 mouse = ZInput.GetMouseDelta() * Mathf.Max(sens, 0.01f);
                _yaw += mouse.x;
                // Subtracting mouse y turns the view up when the mouse moves up; the clamp stops
                // it from flipping over the top.
                _pitch = Mathf.Clamp(_pitch - mouse.y, -89f, 89f);
                Quaternion look = Quaternion.Euler(_pitch, _yaw, 0f);
                if (ZInput.GetButton("Forward")) fly += look * Vector3.forward;
                if (ZInput.GetButton("Backward")) fly -= look * Vector3.forward;
                if (ZInput.GetButton("Left")) fly -= look * Vector3.right;
                if (ZInput.GetButton("Right")) fly += look * Vector3.right;
                // Space and Ctrl move along world up and down whatever the pitch.
                if (ZInput.GetKey(KeyCode.Space)) fly += Vector3.up;
                if (ZInput.GetKey(KeyCode.LeftControl)) fly -= Vector3.up;
            }
            // Speed is clamped to 1 to 30 m/s and tripled by Shift only when input is free; the
            // default 8 becomes 24.
            float speed = Mathf.Clamp(_speed?.Value ?? 8f, 1f, 30f) * (free && ZInput.GetKey(KeyCode.LeftShift) ? 3f : 1f);
            // Only inputs longer than 1 are normalised: forward plus right plus up has length
            // about 1.7 and is scaled to 1, so diagonals are not faster.
            Vector3 step = fly.sqrMagnitude > 1f ? fly.normalized * speed * dt : fly * speed * dt;
            if (step.sqrMagnitude > 0f)
            {
                // Clamped first, then the sphere cast tests the clamped move, so the camera can't
                // be pushed through a wall by the clamp.
                Vector3 want = Constrain(p, _pos + step);
                // Sphere-cast the move so the camera stops short of walls and terrain.
                Vector3 move = want - _pos;
                float len = move.magnitude;
                if (len > 0.0001f && Physics.SphereCast(_pos, 0.4f, move / len, out RaycastHit hit, len + 0.05f, SolidMask, QueryTriggerInteraction.Ignore))
                    want = _pos + (move / len) * Mathf.Max(0f, hit.distance - 0.05f);
                _pos = want;
            }
            Transform t = __instance.transform;
            t.position = _pos;
            t.rotation = Quaternion.Euler(_pitch, _yaw, 0f);
            Camera cam = CameraOf(__instance);
            // The field of view is applied here because the skipped original would have set it.
            if (cam != null) cam.fieldOfView = Fov(__instance);
            // Skip the original: its mouse look would fight our yaw and pitch.
            return false;
        }

        /// <summary>No movement while flying - the player stands where they are.</summary>
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        [HarmonyPostfix]
        private static void PlayerController_TakeInput(ref bool __result)
        {
            if (Active) __result = false;
        }

        /// <summary>
        /// Diagnostic snapshot; the refusal is worked out live, and "no player" stands in for it
        /// when p is null.
        /// </summary>
        public static object State(Player p) => new { active = BuildCamera.Active, pos = new float[] { _pos.x, _pos.y, _pos.z }, radius = BuildCamera.Radius, station = _station != null ? _station.m_name : null,
                                                       refusal = p != null ? Refusal(p) : "no player", player = p == null ? null : new { dead = p.IsDead(), teleporting = p.IsTeleporting(), cutscene = p.InCutscene(), inPlaceMode = p.InPlaceMode() } };

        /// <summary>
        /// Returns null on success, otherwise the reason; unlike Tick it shows nothing to the
        /// player, and turning off ends silently.
        /// </summary>
        public static string Toggle(Player p, bool on)
        {
            if (!on) { End(p, null); return null; }
            string refusal = Refusal(p);
            if (refusal != null) return refusal;
            CraftingStation station = StationNear(p.transform.position);
            if (station == null) return "no station";
            Start(p, station);
            return null;
        }
    }
}
