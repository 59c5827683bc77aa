/*
 * Runs a free-flying photo camera tied to the local player's head. Toggle checks Refusal, then
 * Start records the camera's angles, field of view and position plus the player's health and
 * standing spot, and hides every enabled canvas and mist object. While Active, the GameCamera
 * prefix flies the camera from mouse and keys, and the TakeInput postfixes keep the character
 * still. Tick runs each frame: it ends the mode on any refusal, hurt, a move of over 3 metres, Esc
 * or right click, and hides canvases that reappear. End restores what was hidden and the saved
 * field of view; shots are captured at end of frame by a persistent PhotoHost and saved as JPEGs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Photo;

/// <summary>
///     A free camera within a few metres of the character, with the interface hidden, for
///     taking pictures. Any danger, movement or hurt closes it again.
/// </summary>
[HarmonyPatch]
public static class PhotoMode
{
    /// <summary>
    /// Used when the radius entry is not bound yet; Radius still clamps it to 3–30.
    /// </summary>
    public const float DefaultRadius = 15f;
    private const float HintSeconds = 3f;

    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<float> _radius;
    private static ConfigEntry<float> _speed;
    private static ConfigEntry<KeyCode> _key;

    /// <summary>
    /// The camera's own position while active; GameCamera_UpdateCamera and Nudge move it, both
    /// through Constrain.
    /// </summary>
    private static Vector3 _pos;
    /// <summary>
    /// Where the character stood at Start; Tick closes photo mode once it drifts more than 3 metres
    /// (squared distance 9) from here.
    /// </summary>
    private static Vector3 _enteredAt;
    private static float _yaw;
    private static float _pitch;
    /// <summary>
    /// Field of view before Start, written back in End; 60 when no camera was found.
    /// </summary>
    private static float _savedFov;
    private static float _fov = 60f;
    private static Core.HealthMark _health;
    /// <summary>
    /// _hideSelf is the wanted state flipped by middle click; _selfHidden is what SetSelfHidden
    /// last applied, reported by State.
    /// </summary>
    private static bool _hideSelf = true;
    private static bool _selfHidden;
    private static float _hintUntil;
    private static float _noteUntil;
    private static string _note = "";
    /// <summary>
    /// Next frame number, a multiple of ten, at which Tick sweeps again for canvases that became
    /// visible.
    /// </summary>
    private static int _nextHide;
    /// <summary>
    /// Frame on which End ran; Menu_Update keeps the Esc menu shut for that frame and the next, so
    /// the Esc that closed photo mode does not also open the menu. Starting at -10 blocks no frame
    /// before first use.
    /// </summary>
    private static int _endedFrame = -10;
    /// <summary>
    /// True from TakeShot until Capture finishes; it stops a second capture and keeps the overlay
    /// from being drawn into the picture.
    /// </summary>
    private static bool _shotQueued;
    private static string _lastFile;
    private static int _shots;
    /// <summary>
    /// -1 means the layer mask has not been looked up; SolidMask fills it on first use.
    /// </summary>
    private static int _solidMask = -1;
    private static PhotoHost _host;

    /// <summary>
    /// GameCamera keeps its Camera in a private field, read through this accessor.
    /// </summary>
    private static readonly AccessTools.FieldRef<GameCamera, Camera> CameraOf =
        AccessTools.FieldRefAccess<GameCamera, Camera>("m_camera");

    /// <summary>
    /// Player.TakeInput is private, so it is invoked by reflection to learn whether the player
    /// accepts input before the toggle key counts.
    /// </summary>
    private static readonly MethodInfo PlayerTakeInput = AccessTools.Method(typeof(Player), "TakeInput");
    private static readonly FieldInfo MouseSens = AccessTools.Field(typeof(PlayerController), "m_mouseSens");

    /// <summary>
    /// Only what photo mode itself disabled is listed, so RestoreScreen re-enables these and leaves
    /// anything that was already off.
    /// </summary>
    private static readonly List<Canvas> HiddenCanvases = new List<Canvas>();
    private static readonly List<GameObject> HiddenMist = new List<GameObject>();

    public static bool Active { get; private set; }

    public static bool Enabled => _enabled != null && _enabled.Value;

    /// <summary>How far the camera may go from the character, kept between 3 and 30 metres.</summary>
    public static float Radius => Mathf.Clamp(_radius?.Value ?? DefaultRadius, 3f, 30f);

    public static int Shots => _shots;

    public static string LastFile => _lastFile;

    public static void Bind(ConfigFile config)
    {
        // Enabled and Radius are bound through Core.ServerConfig; the key and camera speed are
        // bound straight on the local config file.
        _enabled = Core.ServerConfig.Bind(config, "Photo", "Enabled", false,
            "Photo mode: a free camera within a few metres of the character for pictures (Esc menu, Photo mode). Off: the button and the key are gone");
        _radius = Core.ServerConfig.Bind(config, "Photo", "Radius", DefaultRadius,
            "How far (metres) the photo camera may go from the character, 3 to 30",
            new AcceptableValueRange<float>(3f, 30f));
        _key = config.Bind("Keys", "PhotoMode", KeyCode.None,
            "Start or leave photo mode (unbound by default; the Esc menu has a Photo mode entry)");
        _speed = config.Bind("Photo", "CameraSpeed", 6f,
            "Photo camera speed in metres per second (Shift is three times faster)");
    }

    private static bool TakesInput(Player p)
    {
        return p != null && (bool)PlayerTakeInput.Invoke(p, null);
    }

    /// <summary>
    ///     Why photo mode cannot run for this player right now, or null when it can. An empty
    ///     text refuses without a message.
    /// </summary>
    public static string Refusal(Player p)
    {
        // Checks run in order and the first match wins. Switched off gives a message; no player,
        // dead, teleporting or in a cutscene give empty text, which refuses silently because Say
        // skips empty text.
        if (!Enabled) return "Photo mode is switched off on this realm.";
        if (p == null) return "";
        if (p.IsDead() || p.IsTeleporting() || p.InCutscene()) return "";
        if (Building.BuildCamera.Active) return "Close the build camera first.";
        if (p.IsAttached() || p.IsRiding() || p.IsSitting()) return "Stand on your own feet to use photo mode.";
        if (p.IsSwimming()) return "No photo mode while swimming.";
        if (!p.IsOnGround()) return "No photo mode while falling or jumping.";
        if (Battlegrounds.BgClient.InArena) return "No photo mode in a battleground.";
        if (Pvp.PvpZones.ForcedAt(p.transform.position)) return "No photo mode in a PvP zone.";
        if (Pvp.DuelClient.InDuel(p)) return "No photo mode in a duel.";
        if (Party.PartyManager.IsRaid) return "No photo mode in a raid.";
        if (World.LogoutGuard.InCombat(p, out var reason)) return "No photo mode in combat (" + reason + ").";
        return null;
    }

    private static void Say(Player p, string text)
    {
        // Empty refusals and a missing player produce no on-screen message.
        if (!string.IsNullOrEmpty(text) && p != null)
            p.Message(MessageHud.MessageType.Center, text);
    }

    /// <summary>Enters or leaves photo mode; returns the refusal when it could not start.</summary>
    public static string Toggle(Player p)
    {
        // A toggle while active always leaves, without consulting Refusal.
        if (Active)
        {
            End(p, null);
            return null;
        }

        var refusal = Refusal(p);
        if (refusal != null)
        {
            Say(p, refusal);
            return refusal;
        }

        Start(p);
        return null;
    }

    private static void Start(Player p)
    {
        // Angles come from the game camera before the prefix takes it over. Pitch above 180 is
        // mapped negative, e.g. 350° becomes -10°, so the ±89 clamp in the camera prefix works on
        // it.
        var cam = CameraOf(GameCamera.instance);
        var camTransform = GameCamera.instance.transform;
        _enteredAt = p.transform.position;
        _health = Core.HealthMark.Of(p);
        _yaw = camTransform.eulerAngles.y;
        _pitch = camTransform.eulerAngles.x > 180f ? camTransform.eulerAngles.x - 360f : camTransform.eulerAngles.x;
        _savedFov = cam != null ? cam.fieldOfView : 60f;
        // The working field of view is kept in the zoom range 20–90, while _savedFov keeps the
        // exact original for End.
        _fov = Mathf.Clamp(_savedFov, 20f, 90f);
        // The starting position is the current camera position pulled within the radius and short
        // of walls.
        _pos = Constrain(p, camTransform.position);
        _hintUntil = Time.unscaledTime + HintSeconds;
        _hideSelf = true;
        // The host is made once and survives scene loads; later starts reuse it.
        if (_host == null)
        {
            var go = new GameObject("ValheimMMO_Photo");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _host = go.AddComponent<PhotoHost>();
        }

        Active = true;
        HideScreen();
        SetSelfHidden(p, _hideSelf);
    }

    private static void End(Player p, string message)
    {
        // Repeated calls are harmless: only the first End while active does anything.
        if (!Active) return;
        Active = false;
        _endedFrame = Time.frameCount;
        // Clearing the flag lets the overlay draw again; a capture already started still finishes
        // and saves.
        _shotQueued = false;
        RestoreScreen();
        SetSelfHidden(p, false);
        // The game camera may already be gone when Tick ends the mode for its absence, so it is
        // checked again here.
        var cam = GameCamera.instance != null ? CameraOf(GameCamera.instance) : null;
        if (cam != null) cam.fieldOfView = _savedFov;
        Say(p, message);
    }

    private static void HideScreen()
    {
        foreach (var canvas in UnityEngine.Object.FindObjectsOfType<Canvas>())
        {
            // Canvases already off are skipped, so they stay off after RestoreScreen.
            if (!canvas.enabled) continue;
            canvas.enabled = false;
            HiddenCanvases.Add(canvas);
        }

        foreach (var mist in UnityEngine.Object.FindObjectsOfType<ParticleMist>())
        {
            if (!mist.gameObject.activeSelf) continue;
            mist.gameObject.SetActive(false);
            HiddenMist.Add(mist.gameObject);
        }

        Automation.TestCommands.HidePhotoIndicators();
    }

    private static void RestoreScreen()
    {
        // Null checks cover objects destroyed while they were hidden.
        foreach (var canvas in HiddenCanvases)
            if (canvas != null) canvas.enabled = true;
        HiddenCanvases.Clear();
        foreach (var mist in HiddenMist)
            if (mist != null) mist.SetActive(true);
        HiddenMist.Clear();
        Automation.TestCommands.RestorePhotoIndicators();
    }

    private static void SetSelfHidden(Player p, bool hidden)
    {
        // Without a player there is nothing to show or hide, so the state is recorded as not
        // hidden.
        if (p == null)
        {
            _selfHidden = false;
            return;
        }

        // The character's visual root is a private field, read through Traverse.
        var visual = Traverse.Create(p).Field<GameObject>("m_visual").Value;
        if ((object)visual != null) visual.SetActive(!hidden);
        _selfHidden = hidden;
    }

    /// <summary>Called every frame: the toggle key, the closing conditions and the photo controls.</summary>
    public static void Tick()
    {
        // The key counts only when bound and enabled, and when the player takes input or photo
        // mode is already on; the TakeInput postfixes report false while active, so without the
        // Active case the key could never close it.
        if (_key != null && _key.Value != KeyCode.None && Enabled && TakesInputOrActive() &&
            ZInput.GetKeyDown(_key.Value, false))
        {
            Toggle(Player.m_localPlayer);
            return;
        }

        if (!Active) return;
        var p = Player.m_localPlayer;
        // A missing player or camera ends the mode without a message.
        if (p == null || GameCamera.instance == null)
        {
            End(null, null);
            return;
        }

        // The same conditions that block a start close a running session; hurt and moved are
        // checked only when none of them applies.
        var reason = Refusal(p);
        if (reason == null)
        {
            if (_health.Hurt(p, 0.01f))
                reason = "Photo mode closed: you were hurt.";
            else if ((p.transform.position - _enteredAt).sqrMagnitude > 9f)
                reason = "Photo mode closed: you were moved.";
        }

        // The health mark is renewed every frame after the hurt check, so the next frame compares
        // against the mark as Raised left it.
        _health = _health.Raised(p);
        // Empty reason: leave silently.
        if (reason == null && (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1))) reason = "";
        if (reason != null)
        {
            End(p, reason);
            return;
        }

        if (Time.frameCount >= _nextHide)
        {
            // Rounds up to the next multiple of ten, e.g. frame 123 gives 130; the indicator call
            // runs only on sweeps that land on a multiple of 30.
            _nextHide = (Time.frameCount / 10 + 1) * 10;
            foreach (var canvas in UnityEngine.Object.FindObjectsOfType<Canvas>())
            {
                if (!canvas.enabled) continue;
                canvas.enabled = false;
                HiddenCanvases.Add(canvas);
            }

            if (Time.frameCount % 30 == 0) Automation.TestCommands.HidePhotoIndicators();
        }

        // Middle click flips the character's visibility and shows the hint again.
        if (Input.GetMouseButtonDown(2))
        {
            _hideSelf = !_hideSelf;
            SetSelfHidden(p, _hideSelf);
            _hintUntil = Time.unscaledTime + HintSeconds;
        }

        // TakeShot ignores clicks while a shot is still pending.
        if (Input.GetMouseButtonDown(0)) TakeShot();
        if (Input.GetKeyDown(KeyCode.F1)) _hintUntil = Time.unscaledTime + HintSeconds;
    }

    private static bool TakesInputOrActive()
    {
        return Active || TakesInput(Player.m_localPlayer);
    }

    private static int SolidMask
    {
        get
        {
            if (_solidMask == -1)
                _solidMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle", "viewblock");
            return _solidMask;
        }
    }

    /// <summary>
    ///     A camera position kept within the radius of the character's head, short of anything
    ///     solid on the way, and above the ground.
    /// </summary>
    public static Vector3 Constrain(Player p, Vector3 want)
    {
        // The head is taken as 1.6 m above the feet. With the head at (0,1.6,0), a wish of
        // (20,1.6,0) and radius 15, the point becomes (15,1.6,0); a 0.3 m sphere cast from the
        // head then stops it 0.05 m short of the first solid hit, and finally it is lifted to at
        // least 0.5 m above the ground height.
        var head = p.transform.position + Vector3.up * 1.6f;
        var offset = want - head;
        if (offset.magnitude > Radius) want = head + offset.normalized * Radius;
        var toWant = want - head;
        var dist = toWant.magnitude;
        // The cast is skipped when the wanted point is within 1 cm of the head, where no direction
        // can be formed.
        if (dist > 0.01f && Physics.SphereCast(head, 0.3f, toWant / dist, out var hit, dist, SolidMask,
                QueryTriggerInteraction.Ignore))
            want = head + toWant / dist * Mathf.Max(0f, hit.distance - 0.05f);
        if (ZoneSystem.instance != null)
        {
            var ground = ZoneSystem.instance.GetGroundHeight(want);
            if (want.y < ground + 0.5f) want.y = ground + 0.5f;
        }

        return want;
    }

    /// <summary>While photo mode runs, the camera flies on its own and the game's camera update is skipped.</summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    [HarmonyPrefix]
    private static bool GameCamera_UpdateCamera(GameCamera __instance, float dt)
    {
        var p = Player.m_localPlayer;
        if (!Active || p == null) return true;
        // Returning true lets the game's own update run when photo mode is off or there is no
        // player.
        var move = Vector3.zero;
        var controller = p.GetComponent<PlayerController>();
        // Mouse sensitivity comes from PlayerController's private field, 0.05 when it cannot be
        // read, and never below 0.01.
        var sens = MouseSens != null && controller != null ? (float)MouseSens.GetValue(controller) : 0.05f;
        var mouse = ZInput.GetMouseDelta() * Mathf.Max(sens, 0.01f);
        _yaw += mouse.x;
        // Pitch is kept within ±89 so the camera never points straight up or down.
        _pitch = Mathf.Clamp(_pitch - mouse.y, -89f, 89f);
        var rot = Quaternion.Euler(_pitch, _yaw, 0f);
        if (ZInput.GetButton("Forward")) move += rot * Vector3.forward;
        if (ZInput.GetButton("Backward")) move -= rot * Vector3.forward;
        if (ZInput.GetButton("Left")) move -= rot * Vector3.right;
        if (ZInput.GetButton("Right")) move += rot * Vector3.right;
        // Up and down move along world up, not the camera's up.
        if (ZInput.GetKey(KeyCode.Space, false) || ZInput.GetKey(KeyCode.E, false)) move += Vector3.up;
        if (ZInput.GetKey(KeyCode.LeftControl, false) || ZInput.GetKey(KeyCode.Q, false)) move -= Vector3.up;
        var scroll = Input.mouseScrollDelta.y;
        // Each wheel notch changes the field of view by 3 degrees; scrolling up narrows it,
        // zooming in.
        if (!Mathf.Approximately(scroll, 0f)) _fov = Mathf.Clamp(_fov - scroll * 3f, 20f, 90f);
        // Speed is clamped to 1–30 m/s and tripled with Shift: the default 6 becomes 18.
        var speed = Mathf.Clamp(_speed?.Value ?? 6f, 1f, 30f) *
                    (ZInput.GetKey(KeyCode.LeftShift, false) ? 3f : 1f);
        // Combined keys are normalised so they never exceed the set speed: forward, right and up
        // together (length about 1.73) become length 1; a single key stays as is.
        var step = move.sqrMagnitude > 1f ? move.normalized * speed * dt : move * speed * dt;
        var next = Constrain(p, _pos + step);
        var delta = next - _pos;
        var len = delta.magnitude;
        // Constrain only casts from the head, so a second cast along this frame's step stops the
        // camera passing through something between its old and new positions.
        if (len > 0.0001f && Physics.SphereCast(_pos, 0.3f, delta / len, out var hit, len + 0.05f, SolidMask,
                QueryTriggerInteraction.Ignore))
            next = _pos + delta / len * Mathf.Max(0f, hit.distance - 0.05f);
        _pos = next;
        var t = __instance.transform;
        t.position = _pos;
        t.rotation = Quaternion.Euler(_pitch, _yaw, 0f);
        var cam = CameraOf(__instance);
        if (cam != null) cam.fieldOfView = _fov;
        // False skips the game's own camera update for this frame.
        return false;
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    [HarmonyPostfix]
    private static void PlayerController_TakeInput(ref bool __result)
    {
        // Both input checks are forced false so the flying keys do not also move or act with the
        // character.
        if (Active) __result = false;
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    [HarmonyPostfix]
    private static void Player_TakeInput(ref bool __result)
    {
        if (Active) __result = false;
    }

    /// <summary>The Esc menu stays shut while photo mode runs and for the frame it closes on.</summary>
    [HarmonyPatch(typeof(Menu), "Update")]
    [HarmonyPrefix]
    private static bool Menu_Update()
    {
        return !Active && Time.frameCount > _endedFrame + 1;
    }

    /// <summary>
    /// The folder sits beside the data folder, under screenshots/ValheimMMO, falling back to the
    /// current directory when the data path has no parent.
    /// </summary>
    public static string Folder =>
        Path.Combine(Path.Combine(Path.GetDirectoryName(Application.dataPath) ?? ".", "screenshots"), "ValheimMMO");

    /// <summary>A JPEG of the picture, scaled down to fit 3840 by 2160 when it is larger.</summary>
    private static byte[] Encode(Texture2D full)
    {
        var width = full.width;
        var height = full.height;
        // A 7680×4320 picture gives scale 0.5 and becomes 3840×2160; a 1920×1080 one gives 1 and
        // is encoded directly. Each side keeps at least 16 pixels.
        var scale = Mathf.Min(1f, Mathf.Min(3840f / width, 2160f / height));
        if (scale >= 0.999f) return full.EncodeToJPG(92);
        var w = Mathf.Max(16, Mathf.RoundToInt(width * scale));
        var h = Mathf.Max(16, Mathf.RoundToInt(height * scale));
        var rt = RenderTexture.GetTemporary(w, h);
        Graphics.Blit(full, rt);
        // ReadPixels reads from the active render texture, so it is switched to the scaled copy
        // and then put back.
        var previous = RenderTexture.active;
        RenderTexture.active = rt;
        var small = new Texture2D(w, h, TextureFormat.RGB24, false);
        small.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
        small.Apply();
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(rt);
        var bytes = small.EncodeToJPG(92);
        // Only the scaled copy is destroyed here; the full texture belongs to the caller.
        UnityEngine.Object.Destroy(small);
        return bytes;
    }

    internal static string Save(Texture2D full)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // The name carries the time to the second, and the running shot count once past the
            // first shot.
            var path = Path.Combine(Folder,
                "ValheimMMO_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + (_shots > 0 ? "_" + _shots : "") + ".jpg");
            File.WriteAllBytes(path, Encode(full));
            // The count and last file change only after the write succeeded.
            _shots++;
            _lastFile = path;
            return path;
        }
        catch (Exception e)
        {
            // Any failure is logged and yields null, which Capture turns into the failure note.
            Plugin.Log.LogWarning("Photo mode: the picture was not saved: " + e.Message);
            return null;
        }
    }

    public static object State(Player p)
    {
        // A snapshot for readouts; distance is -1 and refusal reads "no player" when there is no
        // player.
        return new
        {
            active = Active,
            enabled = Enabled,
            pos = new[] { _pos.x, _pos.y, _pos.z },
            radius = Radius,
            fov = _fov,
            distance = p != null ? Vector3.Distance(_pos, p.transform.position + Vector3.up * 1.6f) : -1f,
            selfHidden = _selfHidden,
            hiddenCanvases = HiddenCanvases.Count,
            shots = _shots,
            lastFile = _lastFile,
            folder = Folder,
            refusal = p != null ? Refusal(p) : "no player"
        };
    }

    public static void Force(bool on)
    {
        // Writes the config value itself, so it behaves like changing the Enabled setting.
        if (_enabled != null) _enabled.Value = on;
    }

    public static bool TakeShot()
    {
        // Refused when inactive, when a shot is already pending, or before a host exists.
        if (!Active || _shotQueued || _host == null) return false;
        _shotQueued = true;
        _host.StartCoroutine(_host.Capture());
        return true;
    }

    public static Vector3 Nudge(Player p, Vector3 want)
    {
        // Sets the camera position directly, still through Constrain; the camera prefix continues
        // flying from there.
        _pos = Constrain(p, want);
        return _pos;
    }

    /// <summary>Draws the hint and the saved note, and captures the screen at the end of a frame.</summary>
    private sealed class PhotoHost : MonoBehaviour
    {
        private GUIStyle _style;

        private void OnGUI()
        {
            // Nothing is drawn while a shot is queued, so the hint and note stay out of the
            // picture.
            if (!Active || _shotQueued) return;
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 15,
                    wordWrap = true
                };
                _style.normal.textColor = new Color(0.92f, 0.85f, 0.68f);
            }

            // Alpha is the remaining seconds times two, clamped to 1, so each strip fades out over
            // its last half second.
            if (Time.unscaledTime <= _hintUntil)
                Strip(Mathf.Clamp01((_hintUntil - Time.unscaledTime) * 2f), Screen.height - 74f,
                    "Mouse: look · WASD: fly · Space / Ctrl or E / Q: up / down · Wheel: zoom · Left click: take the picture · Middle click: hide or show my character · Right click or Esc: leave");
            if (Time.unscaledTime <= _noteUntil)
                Strip(Mathf.Clamp01((_noteUntil - Time.unscaledTime) * 2f), 24f, _note);
        }

        private void Strip(float alpha, float y, string text)
        {
            // A strip 70% of the screen wide, centred, 52 pixels tall.
            var rect = new Rect(Screen.width * 0.15f, y, Screen.width * 0.7f, 52f);
            // GUI.color is saved and restored so drawing elsewhere in OnGUI keeps its own colour.
            var saved = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.55f * alpha);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.Label(rect, text, _style);
            GUI.color = saved;
        }

        public IEnumerator Capture()
        {
            // Waiting for the end of the frame captures a fully rendered frame, one in which OnGUI
            // drew nothing because the shot was queued.
            yield return new WaitForEndOfFrame();
            var shot = ScreenCapture.CaptureScreenshotAsTexture();
            var path = Save(shot);
            // The captured texture is destroyed once saved, whether or not saving worked.
            Destroy(shot);
            _shotQueued = false;
            _note = path != null
                ? "Picture saved: screenshots/ValheimMMO/" + Path.GetFileName(path)
                : "The picture could not be saved.";
            _noteUntil = Time.unscaledTime + HintSeconds;
        }
    }
}
