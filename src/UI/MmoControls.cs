using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using ValheimMMO.Classes;
using ValheimMMO.WowHud;

namespace ValheimMMO.UI
{
    /// <summary>
    /// "MMO controls": the old-school mouse scheme, built on Valheim's own "hold right mouse to
    /// steer" free-look. While it's on:
    /// - The cursor is free; the camera turns only while you HOLD right mouse, and your facing then
    ///   follows the camera. Drag with left to orbit the camera while your facing holds; the orbit
    ///   eases back once you move and folds into the facing when you steer. "A/D" turn your facing.
    /// - Both buttons run; left while steering attacks (or runs, with SteeringClickRuns). A left
    ///   click selects a creature or clears the target; a right click selects it and swings at a
    ///   hostile, or uses what was clicked. The attack key faces the selected hostile first.
    /// </summary>
    public static class MmoControls
    {
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _clickRuns;

        public static ConfigEntry<KeyCode> AttackKey;
        public static ConfigEntry<KeyCode> BlockKey;

        /// <summary>Degrees per second the facing turns for A/D while not steering.</summary>
        public const float TurnSpeed = 180f;

        private const float DragPixels = 6f;     // left-button movement that becomes an orbit
        private const float ClickTime = 0.35f;   // right-button hold that still counts as a click
        /// <summary>
        /// This is compared against summed mouse delta, not against the cursor position.
        /// </summary>
        private const float ClickMove = 6f;      // right-button travel that becomes a drag

        private static readonly AccessTools.FieldRef<GameCamera, bool> MouseCapture =
            AccessTools.FieldRefAccess<GameCamera, bool>("m_mouseCapture");
        private static readonly AccessTools.FieldRef<Player, int> InteractMask =
            AccessTools.FieldRefAccess<Player, int>("m_interactMask");
        private static readonly MethodInfo InteractMethod = AccessTools.Method(typeof(Player), "Interact",
            new[] { typeof(GameObject), typeof(bool), typeof(bool) });

        private static bool _left;
        private static bool _right;
        private static bool _prevLeft;
        private static bool _prevRight;
        private static bool _leftAttack;   // left held while steering: swing, don't orbit
        private static bool _leftPlain;    // the current left press came unmodified (maybe an orbit)
        private static bool _orbit;        // left-drag orbit in progress (facing held)
        private static Vector2 _leftAt;    // cursor where the left button went down
        private static Vector2 _rightAt;
        private static float _rightTime;
        private static float _rightMoved;
        private static float _orbitYaw;    // degrees of camera orbit since facing was last centered
        private static Vector2 _warpTo;
        private static int _warpFrames;    // frames left to re-assert the warped cursor (see WarpBack)
        private static bool _attackOnce;   // a single swing requested by a right-click on a creature
        private static bool _lastAttackHold;
        private static bool _lastBlockHold;
        private static bool _internalLook; // our own SetMouseLook calls run unmodified
        private static bool? _simLeft;     // test seam: stands in for the left button
        private static bool? _simRight;    // test seam: stands in for the right button

        public static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("Controls", "MmoControls", false,
                "MMO controls: free cursor, hold right mouse to steer, left drag to look around, A/D turn, both buttons run, click to target. Off: Valheim's controls");
            _clickRuns = config.Bind("Controls", "SteeringClickRuns", false,
                "MMO Controls: a left click while steering (right mouse held) runs forward instead of attacking; attack with the MmoAttack key");
            AttackKey = config.Bind("Keys", "MmoAttack", KeyCode.None,
                "MMO Controls: attack (faces your target first); hold to keep attacking or draw a bow");
            BlockKey = config.Bind("Keys", "MmoBlock", KeyCode.Mouse3,
                "MMO Controls: block (hold), parry with good timing; Mouse 4 is the back thumb button");
        }

        /// <summary>
        /// Before Bind runs, both read false and setting them does nothing.
        /// </summary>
        public static bool Enabled { get => _enabled != null && _enabled.Value; set { if (_enabled != null) _enabled.Value = value; } }
        public static bool ClickRuns { get => _clickRuns != null && _clickRuns.Value; set { if (_clickRuns != null) _clickRuns.Value = value; } }

        /// <summary>Right mouse held: the camera is steering the character.</summary>
        public static bool Steering => _right;

        /// <summary>Left-drag orbit in progress: the camera pans, the character doesn't.</summary>
        public static bool Orbiting => _orbit && !_right;

        /// <summary>Both buttons held without a steering attack: run forward.</summary>
        public static bool RunBoth => _left && _right && !_leftAttack;

        /// <summary>Degrees the camera has orbited off the character ("zero" is centered).</summary>
        public static float OrbitYaw => _orbitYaw;

        /// <summary>Is MMO control on right now: a live, unmodified local player with this mode?</summary>
        public static bool Active(Player p)
        {
            if (!Enabled || p == null || p != Player.m_localPlayer || GameCamera.instance == null) return false;
            if (!ZInput.IsMouseActive() || ZInput.IsGamepadActive()) return false;

            if (!CaptureWanted() || AbilityRunner.UiOpen() || SettingsPanel.Capturing) return false;
            if ((Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || GameCamera.InFreeFly()) return false;

            return !p.InPlaceMode() && !p.IsAttached() && !p.InCutscene() && !p.IsDead() && !p.IsTeleporting();
        }

        /// <summary>Would vanilla keep the mouse captured right now — no screen that needs a cursor?</summary>
        private static bool CaptureWanted()
        {
            return MouseCapture(GameCamera.instance)
                && !Hud.InRadial() && !InventoryGui.IsVisible() && !TextInput.IsVisible() && !Menu.IsActive()
                && !Minimap.IsOpen() && !StoreGui.IsVisible() && !Hud.IsPieceSelectionVisible()
                && !PlayerCustomizaton.BarberBlocksLook() && !UnifiedPopup.IsVisible() && !ZNet.IsPasswordDialogShowing();
        }

        private static bool Held(int button)
        {
            // A simulated value overrides the real button until Simulate hands it back with null.
            if (button == 0) return _simLeft ?? ZInput.GetKey(KeyCode.Mouse0, false);
            return _simRight ?? ZInput.GetKey(KeyCode.Mouse1, false);
        }

        private static bool PointerOverUi() => EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();

        private static Vector2 Pointer() => ZInput.pointerPosition;

        // ---- the per-frame state machine ----

        /// <summary>Per-frame update of the mouse buttons, steering and orbit.</summary>
        public static void Tick()
        {
            var p = Player.m_localPlayer;
            bool left = Held(0), right = Held(1);
            // Edges are taken and the previous state stored every frame, active or not. A button
            // already held when the mode becomes active is therefore not seen as a fresh press.
            bool leftDown = left && !_prevLeft, rightDown = right && !_prevRight;
            _prevLeft = left;
            _prevRight = right;

            if (!Active(p))
            {
                Release();
                // With the mode switched off the orbit resets at once; the visible ease below is
                // only for a temporarily inactive state.
                if (!Enabled) { _orbitYaw = 0f; return; }
                // Left MMO mode (or the UI came up): a leftover orbit goes back to zero
                // visibly instead of snapping when the mode is re-entered.
                _orbitYaw = Mathf.MoveTowardsAngle(_orbitYaw, 0f, 360f * Time.deltaTime);
                return;
            }

            // Hovered UI takes the mouse, except mid-gesture: once right steering or left
            // orbiting has begun, the buttons stay ours.
            bool gesture = _right || _orbit;
            // Once a gesture is under way, hovering UI no longer steals the buttons, so dragging
            // over a panel cannot drop the steer or orbit.
            bool uiHovered = !gesture && PointerOverUi();

            // --- Right button: steer the character like Valheim's hold-right-mouse-to-look ---
            if (rightDown && !uiHovered)
            {
                _right = true;
                // Join at the orbit pose when a left drag is what started this, so the
                // camera doesn't jump.
                _rightAt = gesture ? _leftAt : Pointer();
                _rightTime = Time.time;
                _rightMoved = 0f;
                // A right press ends a pending left click. A left press that had right join it
                // does not select or clear on release.
                _leftPlain = false;
                // Steering starts from the camera's current orbited view, so the orbit angle
                // becomes the facing before the camera takes over.
                FoldOrbit(p);
            }
            // This sums travel rather than net displacement, so a small wiggle that returns to the
            // start still stops counting as a click.
            if (_right && right) _rightMoved += ZInput.GetMouseDelta().magnitude;
            if (_right && !right)
            {
                // Right released: hand over to a left orbit, or put the cursor back where it began.
                _right = false;
                // A right click means under 0.35 s held, under 6 summed pixels of mouse travel,
                // and left not held. Any steering motion or a both-button run is not a click.
                bool clicked = Time.time - _rightTime < ClickTime && _rightMoved < ClickMove && !_left;
                // With left still held as a plain drag, the gesture continues as an orbit and the
                // cursor stays locked. Otherwise the cursor returns to where the right press
                // began.
                if (_left && !_leftAttack) _orbit = true; else WarpBack(_rightAt);
                if (clicked) RightClick(p, _rightAt);
            }

            // --- Left button: attack while steering, otherwise click to target or drag to orbit ---
            if (leftDown && !uiHovered)
            {
                _left = true;
                // With SteeringClickRuns on, left while steering never attacks, so RunBoth holds
                // for both buttons.
                _leftAttack = _right && !ClickRuns;
                _leftPlain = !_right;
                _orbit = false;
                // While steering the cursor is locked, so the left gesture is anchored to where
                // steering began.
                _leftAt = _right ? _rightAt : Pointer();
            }
            if (_left && left && _leftPlain && !_orbit)
            {
                // A drag past a few pixels becomes an orbit; less than that stays a click.
                if ((Pointer() - _leftAt).magnitude > DragPixels) _orbit = true;
            }
            if (_left && !left)
            {
                bool click = _leftPlain && !_orbit;
                bool dragged = _orbit;
                _left = false;
                _orbit = false;
                _leftAttack = false;
                // If right is still held, steering owns the cursor, and the warp happens when
                // right is released instead.
                if (dragged && !_right) WarpBack(_leftAt);
                if (click) LeftClick(p, _leftAt);
            }

            // --- Camera orbit decays when the character moves (Valheim-style) ---
            if (!_orbit && !_right && _orbitYaw != 0f && Moving(p))
            {
                // This is a frame-rate independent exponential ease: about 98% of the offset is
                // gone after one second, since exp(-4) is about 0.018. At 60 fps each frame
                // removes about 6.4%.
                _orbitYaw = Mathf.LerpAngle(_orbitYaw, 0f, 1f - Mathf.Exp(-4f * Time.deltaTime));
                // The lerp only approaches zero and never reaches it, so the last half degree is
                // snapped. That lets the camera patches stop once OrbitYaw is exactly zero.
                if (Mathf.Abs(_orbitYaw) < 0.5f) _orbitYaw = 0f;
            }
        }

        /// <summary>Drop every gesture and put the cursor back where it started.</summary>
        private static void Release()
        {
            // The cursor returns to whichever gesture locked it; steering wins over orbiting.
            if (_right || _orbit) WarpBack(_right ? _rightAt : _leftAt);
            _right = _left = _orbit = _leftAttack = _leftPlain = false;
            _attackOnce = false;
        }

        /// <summary>
        /// Give the cursor its old spot back, reasserted over the next frames: Unity repositions
        /// it when leaving locked mode and again when returning, and one warp lost to either race
        /// would land the click somewhere else.
        /// </summary>
        private static void WarpBack(Vector2 at)
        {
            _warpTo = at;
            // Two frames cover the unlock and relock repositioning. The count only drops in
            // OnMouseCapture while the cursor is unlocked.
            _warpFrames = 2;
        }

        private static bool Moving(Player p)
        {
            return ZInput.GetButton("Forward") || ZInput.GetButton("Backward")
                || ZInput.GetButton("Left") || ZInput.GetButton("Right")
                || p.m_autoRun || RunBoth;
        }

        /// <summary>Turns what the camera earned while orbiting into the facing, once.</summary>
        private static void FoldOrbit(Player p)
        {
            if (_orbitYaw == 0f) return;
            Look(p, new Vector2(_orbitYaw, 0f));
            _orbitYaw = 0f;
        }

        private static void Look(Player p, Vector2 delta)
        {
            // Our own turns pass through OnMouseLook unmodified.
            _internalLook = true;
            // The finally resets the flag even if SetMouseLook throws. A flag left set would
            // bypass OnMouseLook for every later frame.
            try { p.SetMouseLook(delta); } finally { _internalLook = false; }
        }

        // ---- aiming ----

        /// <summary>Turn the character to face <paramref name="c"/>'s center, loosely (no aim assist).</summary>
        public static void Face(Player p, Character c)
        {
            if (p == null || c == null || c == p) return;
            Vector3 toTarget = c.GetCenterPoint() - p.m_eye.position;
            Vector3 flatTarget = new Vector3(toTarget.x, 0f, toTarget.z);
            Vector3 fwd = p.GetLookDir();
            Vector3 flatFwd = new Vector3(fwd.x, 0f, fwd.z);
            // Stops when the target is within 0.1 m horizontally or the look is nearly straight up
            // or down, where the flat angle has no stable direction.
            if (flatTarget.sqrMagnitude < 0.01f || flatFwd.sqrMagnitude < 0.0001f) return;

            float yaw = Vector3.SignedAngle(flatFwd, flatTarget, Vector3.up);
            // Pitch from the current look to the target's pitch.
            float pitch = -Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)) * Mathf.Rad2Deg;
            float want = -Mathf.Asin(Mathf.Clamp(toTarget.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
            Look(p, new Vector2(yaw, pitch - want));
        }

        private static Character CharacterAt(Player p, Vector2 screen, out RaycastHit first, out bool anyHit)
        {
            first = default;
            anyHit = false;
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return null;
            RaycastHit[] hits = Physics.RaycastAll(cam.ScreenPointToRay(screen), 150f,
                InteractMask(p), QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so they are sorted nearest-first before
            // picking the first one.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in hits)
            {
                Rigidbody rb = h.collider.attachedRigidbody;
                // The ray starts at the camera behind the player, so the player's own collider is
                // skipped.
                if (rb != null && rb.gameObject == p.gameObject) continue; // me
                first = h;
                anyHit = true;
                Character c = rb != null ? rb.GetComponent<Character>() : h.collider.GetComponentInParent<Character>();
                // Only the nearest non-player hit counts. A creature behind a wall gives null, but
                // first and anyHit still describe the wall so a right click can use it.
                return (c != null && c != p) ? c : null;
            }
            return null;
        }

        public static void LeftClick(Player p, Vector2 screen)
        {
            Character c = CharacterAt(p, screen, out _, out _);
            if (c != null) { TargetTracker.Select(c); return; }
            TargetTracker.Clear();
        }

        public static void RightClick(Player p, Vector2 screen)
        {
            Character c = CharacterAt(p, screen, out RaycastHit hit, out bool anyHit);
            if (c != null)
            {
                TargetTracker.Select(c);
                if (Combat.Hostile(p, c)) { Face(p, c); _attackOnce = true; }
                return;
            }
            // anyHit false means nothing within 150 m on the interact mask.
            if (!anyHit || InteractMethod == null) return;
            // Activate what was clicked (a pickup or a door), within reach.
            var iastat = hit.collider.GetComponentInParent<Hoverable>();
            if (hit.collider.GetComponentInParent<Interactable>() == null) return;
            // The hover offset extends the reach for larger objects.
            float hoveroffset = iastat != null ? iastat.GetHoverOffset() : 0f;
            if (Vector3.Distance(p.m_eye.position, hit.point) > p.m_maxInteractDistance + hoveroffset) return;
            // Interact gets the rigidbody's object when there is one, not the child collider.
            GameObject go = hit.collider.attachedRigidbody != null ? hit.collider.attachedRigidbody.gameObject : hit.collider.gameObject;
            InteractMethod.Invoke(p, new object[] { go, false, false });
        }

        // ---- patch targets ----

        /// <summary>Keyboard turn, or the orbited camera angle, as a flat facing change.</summary>
        internal static void OnMouseLook(Player p, ref Vector2 mouseLook)
        {
            // Our own Look calls (folding the orbit, facing a target) must reach SetMouseLook as
            // given. Otherwise the orbit branch would zero them or the A/D branch would replace
            // them.
            if (_internalLook || !Active(p)) return;
            if (_right) return; // mouse steering turns the facing into the camera itself
            if (_orbit)
            {
                // The mouse X is the camera's turn, wrapped within one turn from center.
                _orbitYaw = Mathf.Repeat(_orbitYaw + mouseLook.x + TurnSpeed, 360f) - TurnSpeed;
                mouseLook.x = 0f; // the facing stays put; only the camera pans
                return;
            }

            // This gives -1, 0 or 1; holding both A and D cancels out.
            float a = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f);
            // Mouse motion never turns the facing here; only A/D do, at 180 degrees per second. At
            // a 0.016 s frame that is 2.88 degrees.
            mouseLook = new Vector2(a * TurnSpeed * Time.deltaTime, 0f);
        }

        /// <summary>
        /// Axes and buttons for MMO mode: no strafing unless steering, both buttons run forward,
        /// and attack/block come from the mouse gestures and the MMO keys.
        /// </summary>
        internal static void OnControls(Player p, ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool block, ref bool blockHold)
        {
            // Clearing the edge state means a key held when the mode turns back on counts as a
            // fresh press.
            if (!Active(p)) { _lastAttackHold = _lastBlockHold = false; return; }
            // A/D turn instead of strafing unless steering.
            if (!_right) movedir.x = 0f;
            // Two buttons held: move forward.
            if (RunBoth) { movedir.z = 1f; if (movedir.magnitude > 1f) movedir.Normalize(); }

            // Movement still applies during the input delay; only attack and block are dropped.
            if (PlayerController.HasInputDelay) { attack = attackHold = block = blockHold = false; return; }
            bool hold = (_left && _leftAttack) || KeyHeld(AttackKey) || (!VanillaKeys.OnMouse("Attack") && ZInput.GetButton("Attack"));
            // A swing requested by a right-click on a creature counts as a fresh press.
            bool queued = _attackOnce;
            _attackOnce = false;
            // && binds tighter than ||, so this is a new hold edge or a queued right-click swing.
            bool press = hold && !_lastAttackHold || queued;
            _lastAttackHold = hold;
            // Swing at what's selected, but not while steering, where the camera aims.
            if (press && !_right) FaceSelected(p);
            // A fresh press swings; holding keeps attacking or a bow drawn.
            attack = press;
            // A queued swing also counts as held for its frame, so the attack starts like a real
            // press.
            attackHold = hold || queued;

            // Block: the MmoBlock key, or the Block input when it isn't on the mouse.
            bool bHold = KeyHeld(BlockKey) || (!VanillaKeys.OnMouse("Block") && ZInput.GetButton("Block"));
            block = bHold && !_lastBlockHold;
            blockHold = bHold;
            _lastBlockHold = bHold;
        }

        private static bool KeyHeld(ConfigEntry<KeyCode> key) => key != null && key.Value != KeyCode.None && ZInput.GetKey(key.Value, false);

        /// <summary>Face the selected target when it is hostile and within 40 m.</summary>
        private static void FaceSelected(Player p)
        {
            Character c = TargetTracker.Selected;
            // 40 m is straight-line distance between the transforms, vertical included.
            if (c != null && Combat.Hostile(p, c) && Vector3.Distance(c.transform.position, p.transform.position) <= 40f)
                Face(p, c);
        }

        /// <summary>
        /// With MMO controls the cursor stays free; only steering or orbiting keeps it locked
        /// and hidden.
        /// </summary>
        internal static void OnMouseCapture()
        {
            if (!Active(Player.m_localPlayer)) return;
            if (_right || _orbit)
            {
                ZCursor.LockState = CursorLockMode.Locked;
                ZCursor.Hide();
                return;
            }
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            // Unlocking moved the cursor; put it back at the spot the gesture began at.
            if (_warpFrames > 0)
            {
                _warpFrames--;
                // With no mouse device the warp is skipped, but the frame still counts.
                UnityEngine.InputSystem.Mouse.current?.WarpCursorPosition(_warpTo);
            }
        }

        // ---- test seam ----

        /// <summary>
        /// Stand in for the left and right buttons; null hands a button back to the mouse.
        /// </summary>
        public static void Simulate(bool? left, bool? right) { _simLeft = left; _simRight = right; }

        /// <summary>A snapshot of the control state (plus the readable mode).</summary>
        public static object State()
        {
            Player p = Player.m_localPlayer;
            return new
            {
                enabled = Enabled,
                active = Active(p),
                clickRuns = ClickRuns,
                cursorLocked = Cursor.lockState == CursorLockMode.Locked,
                cursorVisible = Cursor.visible,
                steering = _right,
                orbiting = Orbiting,
                orbitYaw = Mathf.Round(_orbitYaw),
                runBoth = RunBoth,
                leftAttacking = _left && _leftAttack,
                mode = !Active(p) ? "vanilla" : _right ? "strafe" : "turn",
                sim = new { left = _simLeft, right = _simRight },
                attackKey = AttackKey?.Value.ToString(),
                blockKey = BlockKey?.Value.ToString(),
                stationary = p != null && p.InPlaceMode(),
                attached = p != null && p.IsAttached(),
                gamepad = ZInput.IsGamepadActive(),
            };
        }
    }

    [HarmonyPatch]
    internal static class MmoControlsPatches
    {
        [HarmonyPatch(typeof(Player), nameof(Player.SetMouseLook))]
        [HarmonyPrefix]
        private static void Player_SetMouseLook(Player __instance, ref Vector2 mouseLook)
        {
            if (MmoControls.Enabled && __instance == Player.m_localPlayer)
                MmoControls.OnMouseLook(__instance, ref mouseLook);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        [HarmonyPrefix]
        private static void Player_SetControls(Player __instance, ref Vector3 movedir,
            ref bool attack, ref bool attackHold, ref bool block, ref bool blockHold)
        {
            if (!MmoControls.Enabled || __instance != Player.m_localPlayer) return;
            MmoControls.OnControls(__instance, ref movedir, ref attack, ref attackHold, ref block, ref blockHold);
        }

        // While steering, the character turns with the camera (as vanilla does) but the cursor
        // is NOT locked, so SetMouseLook's capture check must answer for it.
        [HarmonyPatch(typeof(Player), nameof(Player.AlwaysRotateCamera))]
        [HarmonyPostfix]
        private static void Player_AlwaysRotateCamera(Player __instance, ref bool __result)
        {
            // This only ever turns false into true; vanilla's own true answer stands.
            if (__result || !MmoControls.Enabled || __instance != Player.m_localPlayer) return;
            if (MmoControls.Active(__instance)) __result = true;
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        [HarmonyPostfix]
        private static void GameCamera_UpdateMouseCapture()
        {
            if (MmoControls.Enabled) MmoControls.OnMouseCapture();
        }

        // The orbit: the camera swings around the head by the amount MmoControls earned, while
        // the body stays on its facing (the eye rotation is restored afterwards).
        private static Quaternion _savedEye;
        private static bool _turned;

        [HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
        [HarmonyPrefix]
        private static void GameCamera_GetCameraPosition_Pre()
        {
            var p = Player.m_localPlayer;
            // The prefix records whether it rotated the eye, so the postfix restores only what it
            // changed.
            _turned = p != null && MmoControls.OrbitYaw != 0f;
            if (!_turned) return;
            _savedEye = p.m_eye.rotation;
            // The orbit is applied as a world-up yaw in front of the current eye rotation, keeping
            // its pitch.
            p.m_eye.rotation = Quaternion.AngleAxis(MmoControls.OrbitYaw, Vector3.up) * _savedEye;
        }

        [HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
        [HarmonyPostfix]
        private static void GameCamera_GetCameraPosition_Post()
        {
            var p = Player.m_localPlayer;
            // Restoring the eye keeps the orbit purely visual; the aim and facing read from the
            // eye are unchanged.
            if (_turned && p != null) p.m_eye.rotation = _savedEye;
            _turned = false;
        }
    }
}
