// Stand-in for the game's ZInput (named buttons and keys over the input system). Load binds the game's
// default keys of the buttons the plug-in reads; keys and keyboard buttons read the keyboard (Input);
// no mouse button or gamepad is ever down here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public enum InputLayout
{
    Default,
    Alternative1,
    Alternative2
}

public enum GamepadGlyphs
{
    Auto,
    Xbox,
    PlayStation
}

public class ZInput
{
    public enum InputSource
    {
        MouseKeyboard,
        Gamepad
    }

    public class ButtonDef
    {
        public string Name;
        public InputAction ButtonAction;
        public InputSource Source;
        public bool Rebindable = true;
        public bool m_altKey;
        public bool m_showHints = true;
        public float m_repeatDelay;
        public float m_repeatInterval;
        public bool Pressed;
        public bool Held;
        public bool Released;
        public float m_lastPressedTime;

        public ButtonDef(string name, InputAction action, InputSource source)
        {
            Name = name;
            ButtonAction = action;
            Source = source;
        }

        public int m_pressedFrame = -1;
        public int m_releasedFrame = -1;

        public string GetActionPath(bool effective = true)
        {
            if (ButtonAction == null || ButtonAction.bindings.Count == 0) return "";
            return effective ? ButtonAction.bindings[0].effectivePath : ButtonAction.bindings[0].path;
        }

        /// <summary>Binds the button to another control path.</summary>
        public void Rebind(string newPath)
        {
            if (ButtonAction == null || !Rebindable) return;
            InputActionRebindingExtensions.ApplyBindingOverride(ButtonAction, 0, newPath);
        }

        /// <summary>Presses the button from code: down this frame, held until Release.</summary>
        public void Press()
        {
            Pressed = true;
            Held = true;
            Released = false;
            m_pressedFrame = Time.frameCount;
            m_lastPressedTime = Time.time;
        }

        public void Release()
        {
            Pressed = false;
            Held = false;
            Released = true;
            m_releasedFrame = Time.frameCount;
        }
    }

    public static ZInput instance;
    public static InputSource m_inputSource = InputSource.MouseKeyboard;
    public static InputLayout InputLayout = InputLayout.Default;
    public static GamepadGlyphs CurrentGlyph = GamepadGlyphs.Auto;
    public static bool ToggleRun;
    public static bool SwapTriggers;
    public static bool m_gamepadEnabled;

    public Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();
    public System.DateTime m_inputTimerGamepad;

    public static void Initialize()
    {
        if (instance != null) return;
        instance = new ZInput();
        instance.Awake();
    }

    public void Awake()
    {
        instance = this;
        Load();
    }

    /// <summary>The game's default keys, for the buttons the plug-in reads (no saved bindings here).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        foreach ((string name, string path) in new[]
        {
            ("Forward", "<Keyboard>/w"), ("Backward", "<Keyboard>/s"), ("Left", "<Keyboard>/a"), ("Right", "<Keyboard>/d"),
            ("Use", "<Keyboard>/e"), ("Map", "<Keyboard>/m"), ("GP", "<Keyboard>/f"),
            ("Attack", "<Mouse>/leftButton"), ("Block", "<Mouse>/rightButton"), ("Remove", "<Mouse>/middleButton"),
        })
            if (!m_buttons.ContainsKey(name)) AddButton(name, path);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
    }

    public ButtonDef AddButton(string name, string path, bool altKey = false, bool showHints = true, bool rebindable = true, float repeatDelay = 0f, float repeatInterval = 0f)
    {
        var action = new InputAction(name, InputActionType.Button, path);
        var def = new ButtonDef(name, action, path.StartsWith("<Gamepad>") ? InputSource.Gamepad : InputSource.MouseKeyboard)
        {
            Rebindable = rebindable,
            m_altKey = altKey,
            m_showHints = showHints,
            m_repeatDelay = repeatDelay,
            m_repeatInterval = repeatInterval
        };
        m_buttons[name] = def;
        return def;
    }

    public void UpdateGamepadInputLayout()
    {
    }

    public void ChangeInputLayout(InputLayout inputLayout)
    {
        InputLayout = inputLayout;
        UpdateGamepadInputLayout();
    }

    public ButtonDef GetButtonDef(string name) => m_buttons.TryGetValue(name, out ButtonDef def) ? def : null;

    public string GetBoundKeyString(string name, bool emptyStringOnMissing = false)
    {
        ButtonDef def = GetButtonDef(name);
        if (def == null) return emptyStringOnMissing ? "" : name;
        return def.GetActionPath();
    }

    public System.DateTime GetLastInputTimerGamepad() => m_inputTimerGamepad;

    /// <summary>The input system's control path of a key: "<Keyboard>/leftAlt", "<Keyboard>/1", "<Mouse>/leftButton".</summary>
    public static string KeyCodeToPath(KeyCode keyCode, bool isGamepad = false)
    {
        if (isGamepad) return "<Gamepad>/" + keyCode.ToString().ToLowerInvariant();
        if (keyCode >= KeyCode.Mouse0 && keyCode <= KeyCode.Mouse4)
            return "<Mouse>/" + new[] { "leftButton", "rightButton", "middleButton", "backButton", "forwardButton" }[keyCode - KeyCode.Mouse0];
        string name = keyCode.ToString();
        if (keyCode >= KeyCode.Alpha0 && keyCode <= KeyCode.Alpha9) name = name.Substring(5);
        else if (keyCode == KeyCode.Return) name = "enter";
        else if (name.StartsWith("Keypad")) name = "numpad" + name.Substring(6);
        else name = name.Replace("Control", "Ctrl");
        return "<Keyboard>/" + char.ToLowerInvariant(name[0]) + name.Substring(1);
    }

    // ---- state

    // A button is down when code pressed it (ButtonDef.Press) or, bound to a key, while that key is.
    private static ButtonDef Def(string name) => instance != null ? instance.GetButtonDef(name) : null;
    private static Dictionary<string, KeyCode> s_keyOfPath;
    private static KeyCode KeyOf(ButtonDef d)
    {
        if (s_keyOfPath == null)
        {
            s_keyOfPath = new Dictionary<string, KeyCode>(System.StringComparer.OrdinalIgnoreCase);
            foreach (KeyCode k in System.Enum.GetValues(typeof(KeyCode)))
                if (k != KeyCode.None) s_keyOfPath.TryAdd(KeyCodeToPath(k), k);
        }
        return d != null && s_keyOfPath.TryGetValue(d.GetActionPath(), out KeyCode key) ? key : KeyCode.None;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) { ButtonDef d = Def(name); return d != null && (d.Held || Input.GetKey(KeyOf(d))); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) { ButtonDef d = Def(name); return d != null && (d.Pressed && d.m_pressedFrame == Time.frameCount || Input.GetKeyDown(KeyOf(d))); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) { ButtonDef d = Def(name); return d != null && (d.Released && d.m_releasedFrame == Time.frameCount || Input.GetKeyUp(KeyOf(d))); }
    public static float GetButtonLastPressedTimer(string name) { ButtonDef d = Def(name); return d != null && d.m_pressedFrame >= 0 ? Time.time - d.m_lastPressedTime : float.MaxValue; }
    public static void ResetButtonStatus(string name)
    {
        ButtonDef d = Def(name);
        if (d == null) return;
        d.Pressed = false;
        d.Held = false;
        d.Released = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);

    public static bool GetMouseButton(int button) => false;
    public static bool GetMouseButtonDown(int button) => false;
    public static bool GetMouseButtonUp(int button) => false;

    public static Vector3 pointerPosition => Vector3.zero;
    public static Vector2 GetMouseDelta() => Vector2.zero;
    public static float GetMouseScrollWheel() => 0f;
    public static float GetJoyLeftStickY(bool smooth = true) => 0f;

    public static bool IsGamepadEnabled() => m_gamepadEnabled;
    public static bool IsGamepadActive() => m_inputSource == InputSource.Gamepad;
    public static bool IsExclusiveGamepadActive() => IsGamepadActive();
    public static bool IsMouseActive() => m_inputSource == InputSource.MouseKeyboard;
    public static bool IsTouchActive() => false;
}
