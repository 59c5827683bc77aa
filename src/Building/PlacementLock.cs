/*
 * Lets the local player freeze the building ghost at a spot and shift it by fixed steps. Lock or
 * LockAt records the ghost, its prefab name, an anchor point and a zero offset. Keys reads the
 * lock, step and move keys each frame, and Nudge adds to the offset. A postfix on
 * Player.UpdatePlacementGhost runs after the engine has placed the ghost and overrides it:
 * position becomes anchor plus offset, rotation comes from the player's own rotation fields, and
 * the validity is forced. A postfix on TryPlacePiece unlocks after a successful placement unless
 * the keep-lock option is on.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Core;
using ValheimMMO.UI;
using ValheimMMO.WowHud;

namespace ValheimMMO.Building
{
    // The WoW way of building: you choose the spot once and refine it, instead of
    // dragging the ghost around until it looks right. Locking keeps the piece
    // where it stands and lets the keyboard move it in small steps, until you
    // place it or let it go. Rotating with R still works and spins the locked
    // piece around its new position.
    [HarmonyPatch]
    public static class PlacementLock
    {
        private static ConfigEntry<string> _lockKey;
        private static ConfigEntry<string> _fwd, _back, _left, _right, _up, _down;
        private static ConfigEntry<string> _stepUp, _stepDown, _steps;
        private static ConfigEntry<float> _step;
        private static ConfigEntry<bool> _keepLock;

        private static bool _locked;
        private static GameObject _lockedGhost;
        private static string _lockedPiece;
        private static Vector3 _anchor;
        private static Vector3 _offset;
        /// <summary>
        /// Placement status captured when locking; each frame it replaces whatever the engine
        /// computed, and is turned into Invalid only when the ghost is out of reach.
        /// </summary>
        private static Player.PlacementStatus _lockedStatus;
        /// <summary>
        /// Definition key of the move binding that fired last; only that key may auto-repeat while
        /// held.
        /// </summary>
        private static string _held;
        private static float _nextRepeat;

        /// <summary>
        /// A held move key fires once, waits 0.35 s, then repeats every 0.07 s, about 14 steps a
        /// second.
        /// </summary>
        private const float RepeatDelay = 0.35f;
        private const float RepeatEvery = 0.07f;

        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// True before Bind has run, since Enabled is still null then.
        /// </summary>
        public static bool On => Enabled == null || Enabled.Value;

        // A little further than the real placement range, so hovering at the edge
        // of what is allowed does not flip the ghost back and forth.
        public const float ReachMargin = 2f;

        public static void Bind(ConfigFile config)
        {
            // Bound through ServerConfig, unlike the keys and step settings below, which go into
            // the local config file.
            Enabled = ServerConfig.Bind(config, "Building", "PlacementLockEnabled", true,
                "Players may lock the piece they are placing and move it by steps (precise placement)");
            _lockKey = config.Bind("Keys", "PlaceLock", "Delete",
                "Building: lock the piece you are placing where it stands, so you can move it by steps (again: unlock)");
            _fwd = config.Bind("Keys", "NudgeForward", "UpArrow",
                "Building, piece locked: move it one step away from you (along the world's axis closest to where you look)");
            _back = config.Bind("Keys", "NudgeBack", "DownArrow",
                "Building, piece locked: move it one step towards you");
            _left = config.Bind("Keys", "NudgeLeft", "LeftArrow",
                "Building, piece locked: move it one step to the left");
            _right = config.Bind("Keys", "NudgeRight", "RightArrow",
                "Building, piece locked: move it one step to the right");
            _up = config.Bind("Keys", "NudgeUp", "PageUp",
                "Building, piece locked: move it one step up");
            _down = config.Bind("Keys", "NudgeDown", "PageDown",
                "Building, piece locked: move it one step down");
            _stepUp = config.Bind("Keys", "NudgeStepUp", "KeypadPlus",
                "Building: a bigger step for moving a locked piece");
            _stepDown = config.Bind("Keys", "NudgeStepDown", "KeypadMinus",
                "Building: a smaller step for moving a locked piece");
            _steps = config.Bind("Building", "NudgeSteps", "1,0.5,0.25,0.1,0.05,0.01",
                "The steps (m) a locked piece moves by; the step keys go through them");
            _step = config.Bind("Building", "NudgeStep", 0.1f,
                "The step (m) a locked piece moves by now (remembered; one of NudgeSteps)");
            _keepLock = config.Bind("Building", "KeepLockAfterPlace", false,
                "Keep the piece locked after placing it, to line up the next one from the same spot");
        }

        private static float[] Steps()
        {
            // Unparsable entries become 0 and are dropped with anything outside (0.0005, 10];
            // duplicates go and the rest are sorted largest first. For example, "2, abc, 0.5, 0.5"
            // gives [2, 0.5].
            var values = (_steps?.Value ?? "").Split(',')
                .Select(s => float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0f)
                .Where(f => f > 0.0005f && f <= 10f).Distinct().OrderByDescending(f => f).ToArray();
            // An empty or fully invalid list falls back to the default steps.
            return values.Length > 0 ? values : new[] { 1f, 0.5f, 0.25f, 0.1f, 0.05f, 0.01f };
        }

        /// <summary>
        /// Finds the listed step nearest the current one and moves one place. The list runs largest
        /// first, so "bigger" means a lower index. With the defaults and a current step of 0.3, the
        /// nearest is 0.25; bigger gives 0.5 and smaller gives 0.1. Both ends clamp. It writes
        /// _step, so Bind must have run.
        /// </summary>
        public static void ChangeStep(bool bigger)
        {
            var steps = Steps();
            var now = Step;
            var i = 0;
            for (var j = 0; j < steps.Length; j++)
                if (Mathf.Abs(steps[j] - now) < Mathf.Abs(steps[i] - now)) i = j;
            i = Mathf.Clamp(i + (bigger ? -1 : 1), 0, steps.Length - 1);
            _step.Value = steps[i];
        }

        public static bool Locked => _locked;
        public static Vector3 Offset => _offset;
        /// <summary>
        /// Falls back to 0.1 m while the config entry is not bound.
        /// </summary>
        public static float Step => _step == null ? 0.1f : _step.Value;

        public static void Unlock()
        {
            _locked = false;
            _lockedGhost = null;
            _lockedPiece = null;
            _offset = Vector3.zero;
            _held = null;
            // Passing null hides the readout line rather than clearing its text.
            ShowReadout(null);
        }

        // Lock the piece the player has out right now, wherever the engine put it.
        public static bool Lock(Player p)
        {
            // Refuses when there is no ghost or the engine has hidden it. The anchor is the
            // ghost's current position, and the offset restarts at zero.
            var ghost = p != null ? _placementGhost(p) : null;
            if (ghost == null || !ghost.activeSelf) return false;
            _locked = true;
            _lockedGhost = ghost;
            _lockedPiece = Utils.GetPrefabName(ghost);
            _anchor = ghost.transform.position;
            _offset = Vector3.zero;
            _lockedStatus = _placementStatus(p);
            return true;
        }

        // Lock at a chosen spot, for the WoW way of building: click where the
        // piece goes, and the ghost lands there already locked, ready for the
        // arrow keys to refine it. The spot is put on the ground.
        public static bool LockAt(Player p, Vector3 at)
        {
            var ghost = p != null ? _placementGhost(p) : null;
            // Shows a hidden ghost first, so that Lock does not refuse it.
            if (ghost != null && !ghost.activeSelf) ghost.SetActive(true);
            if (!Lock(p)) return false;
            // Only the height is replaced by the ground height under the spot; x and z stay as
            // clicked.
            if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at);
            _anchor = at;
            // Status is forced to Valid here instead of keeping the engine's status from Lock.
            _lockedStatus = Player.PlacementStatus.Valid;
            return true;
        }

        // The arrow keys move the locked piece relative to where you look on a flat
        // ground, so "into the wall" means into the wall you are facing, whatever
        // direction that is in the world. Up and down are the world's.
        public static void Nudge(Vector3 cameraFlat, int forward, int right, int up)
        {
            // Snaps the look direction to the dominant world axis. For a camera of (0.6, 0, -0.8),
            // |x| < |z| gives an axis of (0, 0, -1) and a side of (-1, 0, 0). One step forward at
            // 0.25 m adds (0, 0, -0.25) to the offset. Ties go to z.
            var axis = Mathf.Abs(cameraFlat.x) > Mathf.Abs(cameraFlat.z)
                ? new Vector3(Mathf.Sign(cameraFlat.x), 0, 0)
                : new Vector3(0, 0, Mathf.Sign(cameraFlat.z));
            var side = new Vector3(axis.z, 0, -axis.x);
            _offset += (axis * forward + side * right + Vector3.up * up) * Step;
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void Player_UpdatePlacementGhost(Player __instance)
        {
            // The postfix runs for every Player, but the lock belongs to the local one only.
            if (__instance != Player.m_localPlayer) return;
            if (!On)
            {
                if (_locked) Unlock();
                return;
            }
            var ghost = _placementGhost(__instance);
            // A new ghost of the same piece stays locked; any other piece lets go.
            if (_locked && !ReferenceEquals(ghost, _lockedGhost))
            {
                // The engine can rebuild the ghost. The new object is adopted when its prefab name
                // matches; otherwise the lock is dropped, and so is a null ghost.
                if (ghost != null && Utils.GetPrefabName(ghost) == _lockedPiece) _lockedGhost = ghost;
                else Unlock();
            }
            // Runs before the _locked test, so the lock key can also lock.
            Keys(__instance, ghost);
            if (!_locked) return;
            // The engine may have hidden the ghost this frame, for example when the aim hits
            // nothing.
            ghost.SetActive(true);
            ghost.transform.position = _anchor + _offset;
            // Rotation is the player's step count times degrees per step, so R keeps rotating the
            // locked piece in place.
            ghost.transform.rotation = Quaternion.Euler(0f, _placeRotationDegrees(__instance) * _placeRotation(__instance), 0f);
            var marker = _marker(__instance);
            // The engine's placement marker would still point at the aimed spot, not at the locked
            // ghost.
            if (marker != null) marker.SetActive(false);
            // Out of reach of the player: the piece cannot be placed from here.
            var valid = _lockedStatus;
            var far = Vector3.Distance(__instance.transform.position, ghost.transform.position)
                > _maxPlaceDistance(__instance) + ReachMargin;
            if (far) valid = Player.PlacementStatus.Invalid;
            // Writes the status back into the player and calls SetPlacementGhostValid, so the
            // ghost's look matches what placing will allow.
            _placementStatus(__instance) = valid;
            _setGhostValid.Invoke(__instance, new object[] { valid == Player.PlacementStatus.Valid });
            ShowReadout(Readout(far));
        }

        private static void Keys(Player p, GameObject ghost)
        {
            // Keys are ignored while typing, in chat, the console, menus, the inventory or piece
            // selection, or with the large map open.
            if (UiKit.Typing) return;
            if ((Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || Menu.IsVisible()
                || InventoryGui.IsVisible() || Hud.IsPieceSelectionVisible()
                || (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large)) return;

            if (Down(_lockKey))
            {
                if (_locked) { Unlock(); p.Message(MessageHud.MessageType.TopLeft, "Piece unlocked"); }
                else if (Lock(p)) p.Message(MessageHud.MessageType.TopLeft,
                    "Piece locked: move it with " + Label(_fwd) + " " + Label(_left) + " " + Label(_back) + " "
                    + Label(_right) + ", " + Label(_up) + " " + Label(_down));
                // Returns after a toggle so the same frame cannot also step the piece.
                return;
            }
            if (Down(_stepUp)) ChangeStep(true);
            if (Down(_stepDown)) ChangeStep(false);

            if (!_locked || ghost == null) return;
            foreach (var m in Moves())
            {
                var entry = m.Key;
                var forward = m.F;
                var right = m.R;
                var up = m.U;
                var b = ActionBar.KeyBind.Parse(entry.Value);
                var once = b.Down();
                var held = b.IsSet && ZInput.GetKey(b.Key, false);
                // A fresh press always moves. A held key repeats only if it was the last one to
                // fire and its time has come. For example, pressing at t = 0 moves at once, then
                // again at 0.35 and 0.42. Pressing another key takes over _held, so the first key
                // stops repeating.
                if (!once && !(held && _held == entry.Definition.Key && Time.unscaledTime >= _nextRepeat)) continue;
                _nextRepeat = Time.unscaledTime + (once ? RepeatDelay : RepeatEvery);
                _held = entry.Definition.Key;
                // Without a game camera, the player's facing stands in for the look direction.
                var cam = GameCamera.instance != null ? GameCamera.instance.transform.forward : p.transform.forward;
                Nudge(new Vector3(cam.x, 0, cam.z), forward, right, up);
            }
        }

        private static Move[] _moves;
        private sealed class Move { public ConfigEntry<string> Key; public int F, R, U; }
        /// <summary>
        /// Built once, on first use, from whatever the config entries were then; Bind has to run
        /// first.
        /// </summary>
        private static Move[] Moves() => _moves ?? (_moves = new[]
        {
            new Move { Key = _fwd, F = 1 }, new Move { Key = _back, F = -1 },
            new Move { Key = _right, R = 1 }, new Move { Key = _left, R = -1 },
            new Move { Key = _up, U = 1 }, new Move { Key = _down, U = -1 },
        });

        private static bool Down(ConfigEntry<string> key) => key != null && ActionBar.KeyBind.Parse(key.Value).Down();

        /// <summary>
        /// Gives short names to the listed keys, with modifier prefixes. Any other key returns the
        /// binding's Long text as it is.
        /// </summary>
        private static string Label(ConfigEntry<string> key)
        {
            if (key == null) return "";
            var b = ActionBar.KeyBind.Parse(key.Value);
            string k;
            switch (b.Key)
            {
                case KeyCode.KeypadPlus: k = "+"; break;
                case KeyCode.KeypadMinus: k = "-"; break;
                case KeyCode.PageUp: k = "Page Up"; break;
                case KeyCode.PageDown: k = "Page Down"; break;
                case KeyCode.Minus: k = "-"; break;
                case KeyCode.Equals: k = "="; break;
                case KeyCode.LeftBracket: k = "["; break;
                case KeyCode.RightBracket: k = "]"; break;
                case KeyCode.Semicolon: k = ";"; break;
                case KeyCode.Period: k = "."; break;
                case KeyCode.Comma: k = ","; break;
                case KeyCode.UpArrow: k = "Up"; break;
                case KeyCode.DownArrow: k = "Down"; break;
                case KeyCode.LeftArrow: k = "Left"; break;
                case KeyCode.RightArrow: k = "Right"; break;
                default: return b.Long;
            }
            return (b.Ctrl ? "Ctrl+" : "") + (b.Alt ? "Alt+" : "") + (b.Shift ? "Shift+" : "") + k;
        }

        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        [HarmonyPostfix]
        private static void Player_TryPlacePiece(Player __instance, bool __result)
        {
            // __result is false when the placement failed, including when PlacementRules' prefix
            // refused it, so the lock stays in that case.
            if (__instance != Player.m_localPlayer || !__result || !_locked) return;
            if (_keepLock != null && _keepLock.Value) return;
            Unlock();
        }

        // A little line above the tip, so you always know you are locked, where
        // you are, and how reachable it is.
        private static string Readout(bool tooFar)
        {
            // Steps from 0.1 m up are shown in metres (0.25 gives "0.25 m", 1 gives "1 m");
            // smaller ones are shown in whole centimetres (0.05 gives "5 cm").
            var s = Step >= 0.1f ? Step.ToString("0.##", CultureInfo.InvariantCulture) + " m"
                : Mathf.RoundToInt(Step * 100f) + " cm";
            string M(float v) => (v >= 0 ? "+" : "") + v.ToString("0.00", CultureInfo.InvariantCulture);
            // An offset shorter than about 3 mm counts as "not moved". Otherwise each axis shows a
            // sign and two decimals, such as "+0.25".
            var spot = _offset.sqrMagnitude < 0.00001f ? "not moved"
                : "x " + M(_offset.x) + "  y " + M(_offset.y) + "  z " + M(_offset.z);
            return Theme.Tint("Locked", "#ffd47a") + "   step " + s + " (" + Label(_stepDown) + " " + Label(_stepUp) + ")   "
                + spot + (tooFar ? Theme.Tint("   too far: walk closer", "#ff6050") : "");
        }

        /// <summary>
        /// Created lazily on the UI canvas and then reused; it is only shown or hidden afterwards.
        /// </summary>
        private static Text _readout;

        private static void ShowReadout(string text)
        {
            if (text == null)
            {
                if (_readout != null) _readout.gameObject.SetActive(false);
                return;
            }
            // While no canvas exists, nothing is created and the next call tries again.
            if (_readout == null && UiKit.Canvas != null)
            {
                _readout = UiKit.Label(UiKit.Canvas, "", TextStyle.SmallBold, Theme.Text,
                    TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), new Vector2(0f, -110f), new Vector2(900f, 28f));
                _readout.gameObject.name = "ValheimMMO_PlacementLock";
                var sh = _readout.gameObject.AddComponent<Shadow>();
                sh.effectColor = new Color(0f, 0f, 0f, 0.85f);
                sh.effectDistance = new Vector2(1.5f, -1.5f);
            }
            if (_readout == null) return;
            if (!_readout.gameObject.activeSelf) _readout.gameObject.SetActive(true);
            // The text is assigned only when it differs, since the readout is refreshed every
            // frame while locked.
            if (_readout.text != text) _readout.text = text;
        }

        /// <summary>
        /// Field accessors into Player's private placement state, read and written each frame by
        /// the ghost postfix and by Lock.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> _placementGhost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> _placementStatus =
            AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        private static readonly AccessTools.FieldRef<Player, GameObject> _marker =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementMarkerInstance");
        private static readonly AccessTools.FieldRef<Player, int> _placeRotation =
            AccessTools.FieldRefAccess<Player, int>("m_placeRotation");
        private static readonly AccessTools.FieldRef<Player, float> _placeRotationDegrees =
            AccessTools.FieldRefAccess<Player, float>("m_placeRotationDegrees");
        private static readonly AccessTools.FieldRef<Player, float> _maxPlaceDistance =
            AccessTools.FieldRefAccess<Player, float>("m_maxPlaceDistance");
        /// <summary>
        /// Invoked by reflection with one bool, which is true when the status is Valid.
        /// </summary>
        private static readonly MethodInfo _setGhostValid =
            AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
    }
}
