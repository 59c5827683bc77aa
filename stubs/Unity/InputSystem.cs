// Stand-in for Unity's input system package (UnityEngine.InputSystem): actions with their bindings and
// overrides, devices, controls. No device is connected: Gamepad.current/Mouse.current/Keyboard.current are
// null and FindControl finds nothing; binding overrides are kept for real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] m_Array;
        public ReadOnlyArray(TValue[] array) { m_Array = array; }
        public int Count => m_Array?.Length ?? 0;
        public TValue this[int index] => m_Array[index];
        public TValue[] ToArray() => m_Array == null ? Array.Empty<TValue>() : (TValue[])m_Array.Clone();
        public int IndexOf(Predicate<TValue> predicate) => m_Array == null ? -1 : Array.FindIndex(m_Array, predicate);
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(m_Array ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public static implicit operator ReadOnlyArray<TValue>(TValue[] array) => new ReadOnlyArray<TValue>(array);
    }

    public struct InternedString : IEquatable<InternedString>
    {
        readonly string m_Value;
        public InternedString(string text) { m_Value = text; }
        public int length => m_Value?.Length ?? 0;
        public bool IsEmpty() => string.IsNullOrEmpty(m_Value);
        public bool Equals(InternedString other) => string.Equals(m_Value, other.m_Value, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is InternedString s && Equals(s);
        public override int GetHashCode() => (m_Value ?? "").ToLowerInvariant().GetHashCode();
        public override string ToString() => m_Value ?? "";
        public static implicit operator string(InternedString s) => s.ToString();
    }
}

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange { Added = 0, Removed = 1, Disconnected = 2, Reconnected = 3, Enabled = 4, Disabled = 5, UsageChanged = 6, ConfigurationChanged = 7, SoftReset = 8, HardReset = 9 }
    public enum InputActionType { Value = 0, Button = 1, PassThrough = 2 }
    public enum InputActionPhase { Disabled = 0, Waiting = 1, Started = 2, Performed = 3, Canceled = 4 }

    public abstract class InputControl
    {
        public string name { get; protected set; } = "";
        public string displayName { get; protected set; } = "";
        public string shortDisplayName { get; protected set; } = "";
        public string path { get; protected set; } = "";
        public string layout { get; protected set; } = "";
        public InputDevice device { get; protected set; }
        public InputControl parent { get; protected set; }
        public bool noisy => false;
        public bool synthetic => false;
        public ReadOnlyArray<InputControl> children => Array.Empty<InputControl>();
        public InputControl this[string path] => TryGetChildControl(path);
        public InputControl TryGetChildControl(string path) => null;
        public abstract object ReadValueAsObject();
        public float EvaluateMagnitude() => 0f;
        public override string ToString() => path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public TValue value => ReadValue();
        public virtual TValue ReadValue() => default;
        public TValue ReadDefaultValue() => default;
        public override object ReadValueAsObject() => ReadValue();
    }

    public class InputDevice : InputControl
    {
        public int deviceId { get; protected set; }
        public bool enabled => true;
        public bool added => false;
        public bool remote => false;
        public bool native => false;
        public bool wasUpdatedThisFrame => false;
        public double lastUpdateTime => 0;
        public string product => "";
        public string manufacturer => "";
        public ReadOnlyArray<InputControl> allControls => Array.Empty<InputControl>();
        public override object ReadValueAsObject() => null;
        public virtual void MakeCurrent() { }
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public ButtonControl press { get; } = new ButtonControl();
        public static Pointer current => null;
    }

    public class Mouse : Pointer
    {
        public static new Mouse current => null;
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl backButton { get; } = new ButtonControl();
        public ButtonControl forwardButton { get; } = new ButtonControl();
        public void WarpCursorPosition(Vector2 position) { }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current => null;
        public ButtonControl anyKey { get; } = new ButtonControl();
        public KeyControl this[Key key] => new KeyControl();
    }

    public enum Key { None = 0, Space = 1, Enter = 2, Tab = 3, Backquote = 4, Quote = 5, Semicolon = 6, Comma = 7, Period = 8, Slash = 9, Backslash = 10, LeftBracket = 11, RightBracket = 12, Minus = 13, Equals = 14, A = 15, Escape = 60 }

    public class Gamepad : InputDevice
    {
        public static Gamepad current => null;
        public static ReadOnlyArray<Gamepad> all => Array.Empty<Gamepad>();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl leftStickButton { get; } = new ButtonControl();
        public ButtonControl rightStickButton { get; } = new ButtonControl();
        public ButtonControl startButton { get; } = new ButtonControl();
        public ButtonControl selectButton { get; } = new ButtonControl();
        public ButtonControl leftShoulder { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        public ButtonControl leftTrigger { get; } = new ButtonControl();
        public ButtonControl rightTrigger { get; } = new ButtonControl();
        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();
        public DpadControl dpad { get; } = new DpadControl();
        public void SetMotorSpeeds(float lowFrequency, float highFrequency) { }
        public void ResetHaptics() { }
        public void PauseHaptics() { }
        public void ResumeHaptics() { }
    }

    public struct InputBinding : IEquatable<InputBinding>
    {
        [Flags]
        public enum DisplayStringOptions { DontUseShortDisplayNames = 1, DontOmitDevice = 2, DontIncludeInteractions = 4, IgnoreBindingOverrides = 8 }
        public const char Separator = ';';

        public InputBinding(string path, string action = null, string groups = null, string processors = null, string interactions = null, string name = null)
        {
            this.path = path; this.action = action; this.groups = groups; this.processors = processors; this.interactions = interactions; this.name = name;
            overridePath = null; overrideInteractions = null; overrideProcessors = null; id = Guid.NewGuid(); isComposite = false; isPartOfComposite = false;
        }
        public string name { get; set; }
        public Guid id { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string interactions { get; set; }
        public string overrideInteractions { get; set; }
        public string processors { get; set; }
        public string overrideProcessors { get; set; }
        public string groups { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => overridePath ?? path;
        public string effectiveInteractions => overrideInteractions ?? interactions;
        public string effectiveProcessors => overrideProcessors ?? processors;
        public bool hasOverrides => overridePath != null || overrideInteractions != null || overrideProcessors != null;
        public string ToDisplayString(DisplayStringOptions options = default, InputControl control = null) => InputControlPath.ToHumanReadableString(effectivePath);
        public bool Equals(InputBinding other) => path == other.path && overridePath == other.overridePath && action == other.action && groups == other.groups && name == other.name;
        public override bool Equals(object obj) => obj is InputBinding b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(path, overridePath, action, groups);
        public override string ToString() => (action != null ? action + ":" : "") + effectivePath;
        public static InputBinding MaskByGroup(string group) => new InputBinding { groups = group };
    }

    public sealed class InputAction : IDisposable
    {
        internal InputBinding[] m_Bindings = Array.Empty<InputBinding>();
        bool m_Enabled;
        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name ?? "";
            this.type = type;
            this.expectedControlType = expectedControlType;
            if (!string.IsNullOrEmpty(binding)) m_Bindings = new[] { new InputBinding(binding, this.name, null, processors, interactions) };
        }
        public InputAction() : this(null) { }
        public string name { get; }
        public InputActionType type { get; }
        public Guid id { get; } = Guid.NewGuid();
        public string expectedControlType { get; set; }
        public string processors => "";
        public string interactions => "";
        public InputActionMap actionMap { get; internal set; }
        public InputBinding? bindingMask { get; set; }
        public ReadOnlyArray<InputBinding> bindings => m_Bindings;
        public ReadOnlyArray<InputControl> controls => Array.Empty<InputControl>();
        public InputActionPhase phase => m_Enabled ? InputActionPhase.Waiting : InputActionPhase.Disabled;
        public bool enabled => m_Enabled;
        public bool triggered => false;
        public InputControl activeControl => null;
        public bool wantsInitialStateCheck { get; set; }
        public event Action<CallbackContext> started, performed, canceled;
        public void Enable() => m_Enabled = true;
        public void Disable() => m_Enabled = false;
        public void Dispose() { }
        public TValue ReadValue<TValue>() where TValue : struct => default;
        public object ReadValueAsObject() => null;
        public bool IsPressed() => false;
        public bool IsInProgress() => false;
        public bool WasPressedThisFrame() => false;
        public bool WasReleasedThisFrame() => false;
        public bool WasPerformedThisFrame() => false;
        public float GetTimeoutCompletionPercentage() => 0f;
        public void Reset() { }
        public InputActionSetupExtensions.BindingSyntax AddBinding(string path, string interactions = null, string processors = null, string groups = null)
        {
            m_Bindings = m_Bindings.Concat(new[] { new InputBinding(path, name, groups, processors, interactions) }).ToArray();
            return new InputActionSetupExtensions.BindingSyntax(this, m_Bindings.Length - 1);
        }
        public override string ToString() => name;

        public struct CallbackContext
        {
            public InputAction action { get; internal set; }
            public InputActionPhase phase => InputActionPhase.Disabled;
            public bool started => false;
            public bool performed => false;
            public bool canceled => false;
            public InputControl control => null;
            public double time => 0;
            public double startTime => 0;
            public double duration => 0;
            public TValue ReadValue<TValue>() where TValue : struct => default;
            public bool ReadValueAsButton() => false;
            public object ReadValueAsObject() => null;
        }
    }

    public sealed class InputActionMap : IDisposable
    {
        readonly List<InputAction> m_Actions = new List<InputAction>();
        public InputActionMap(string name = null) { this.name = name ?? ""; }
        public string name { get; }
        public Guid id { get; } = Guid.NewGuid();
        public bool enabled { get; private set; }
        public ReadOnlyArray<InputAction> actions => m_Actions.ToArray();
        public ReadOnlyArray<InputBinding> bindings => m_Actions.SelectMany(a => a.m_Bindings).ToArray();
        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId, true);
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            var a = m_Actions.FirstOrDefault(x => string.Equals(x.name, actionNameOrId, StringComparison.OrdinalIgnoreCase) || x.id.ToString() == actionNameOrId);
            if (a == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in map '" + name + "'");
            return a;
        }
        public InputAction AddAction(string name, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string groups = null, string expectedControlLayout = null)
        {
            var a = new InputAction(name, type, binding, interactions, processors, expectedControlLayout) { actionMap = this };
            m_Actions.Add(a);
            return a;
        }
        public void Enable() { enabled = true; foreach (var a in m_Actions) a.Enable(); }
        public void Disable() { enabled = false; foreach (var a in m_Actions) a.Disable(); }
        public void Dispose() { }
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> m_Maps = new List<InputActionMap>();
        public ReadOnlyArray<InputActionMap> actionMaps => m_Maps.ToArray();
        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false) => m_Maps.FirstOrDefault(m => m.name == nameOrId);
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) => m_Maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
        public InputActionMap AddActionMap(string name) { var m = new InputActionMap(name); m_Maps.Add(m); return m; }
        public void Enable() { foreach (var m in m_Maps) m.Enable(); }
        public void Disable() { foreach (var m in m_Maps) m.Disable(); }
    }

    public static class InputActionSetupExtensions
    {
        public struct BindingSyntax
        {
            readonly InputAction m_Action; readonly int m_Index;
            internal BindingSyntax(InputAction action, int index) { m_Action = action; m_Index = index; }
            public bool valid => m_Action != null && m_Index >= 0 && m_Index < m_Action.m_Bindings.Length;
            public int bindingIndex => m_Index;
            public InputBinding binding => m_Action.m_Bindings[m_Index];
            public BindingSyntax WithPath(string path) { m_Action.m_Bindings[m_Index].path = path; return this; }
            public BindingSyntax WithGroup(string group) { m_Action.m_Bindings[m_Index].groups = group; return this; }
            public BindingSyntax WithName(string name) { m_Action.m_Bindings[m_Index].name = name; return this; }
        }
        public static BindingSyntax ChangeBinding(this InputAction action, int index) => new BindingSyntax(action, index);
    }

    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, string newPath, string group = null, string path = null)
            => ApplyBindingOverride(action, new InputBinding { overridePath = newPath, groups = group, path = path });
        public static void ApplyBindingOverride(this InputAction action, InputBinding bindingOverride)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            for (int i = 0; i < action.m_Bindings.Length; i++)
            {
                var b = action.m_Bindings[i];
                if (bindingOverride.path != null && !string.Equals(b.path, bindingOverride.path, StringComparison.OrdinalIgnoreCase)) continue;
                if (bindingOverride.groups != null && (b.groups == null || !b.groups.Split(InputBinding.Separator).Contains(bindingOverride.groups))) continue;
                action.m_Bindings[i].overridePath = bindingOverride.overridePath;
                action.m_Bindings[i].overrideInteractions = bindingOverride.overrideInteractions ?? b.overrideInteractions;
                action.m_Bindings[i].overrideProcessors = bindingOverride.overrideProcessors ?? b.overrideProcessors;
            }
        }
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            if (bindingIndex < 0 || bindingIndex >= action.m_Bindings.Length) throw new ArgumentOutOfRangeException(nameof(bindingIndex));
            action.m_Bindings[bindingIndex].overridePath = path;
        }
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, InputBinding bindingOverride) => ApplyBindingOverride(action, bindingIndex, bindingOverride.overridePath);
        public static void RemoveBindingOverride(this InputAction action, int bindingIndex) => action.m_Bindings[bindingIndex].overridePath = null;
        public static void RemoveAllBindingOverrides(this InputAction action) { for (int i = 0; i < action.m_Bindings.Length; i++) { action.m_Bindings[i].overridePath = null; action.m_Bindings[i].overrideInteractions = null; action.m_Bindings[i].overrideProcessors = null; } }
        public static int GetBindingIndexForControl(this InputAction action, InputControl control) => -1;
        public static string GetBindingDisplayString(this InputAction action, InputBinding.DisplayStringOptions options = default, string group = null)
            => string.Join(" | ", action.m_Bindings.Where(b => group == null || (b.groups ?? "").Split(InputBinding.Separator).Contains(group)).Select(b => b.ToDisplayString(options)));
        public static string GetBindingDisplayString(this InputAction action, int bindingIndex, InputBinding.DisplayStringOptions options = default) => action.m_Bindings[bindingIndex].ToDisplayString(options);
        public static string SaveBindingOverridesAsJson(this InputActionAsset asset) => "{}";
        public static void LoadBindingOverridesFromJson(this InputActionAsset asset, string json, bool removeExisting = true) { }
    }

    public static class InputControlPath
    {
        public const string Wildcard = "*";
        public const char Separator = '/';
        [Flags]
        public enum HumanReadableStringOptions { None = 0, OmitDevice = 2, UseShortNames = 4 }

        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None, InputControl control = null)
        {
            if (string.IsNullOrEmpty(path)) return "";
            var parts = path.Split(Separator).Where(p => p.Length > 0).ToList();
            string device = parts.Count > 0 && parts[0].StartsWith("<") ? parts[0].Trim('<', '>') : null;
            var rest = device != null ? parts.Skip(1) : parts;
            string control1 = string.Join("/", rest.Select(Pretty));
            if (device == null || (options & HumanReadableStringOptions.OmitDevice) != 0) return control1;
            return control1 + " [" + device + "]";
        }
        public static string ToHumanReadableString(string path, out string deviceLayoutName, out string controlPath, HumanReadableStringOptions options = HumanReadableStringOptions.None, InputControl control = null)
        {
            var parts = (path ?? "").Split(Separator).Where(p => p.Length > 0).ToList();
            deviceLayoutName = parts.Count > 0 && parts[0].StartsWith("<") ? parts[0].Trim('<', '>') : null;
            controlPath = string.Join("/", deviceLayoutName != null ? parts.Skip(1) : parts);
            return ToHumanReadableString(path, options, control);
        }
        static string Pretty(string p)
        {
            if (string.IsNullOrEmpty(p)) return p;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < p.Length; i++)
            {
                char c = p[i];
                if (i == 0) sb.Append(char.ToUpperInvariant(c));
                else if (char.IsUpper(c) && !char.IsUpper(p[i - 1])) { sb.Append(' '); sb.Append(c); }
                else sb.Append(c);
            }
            return sb.ToString();
        }
        public static string GetDeviceLayout(string path)
        {
            var first = (path ?? "").Split(Separator).FirstOrDefault(p => p.Length > 0);
            return first != null && first.StartsWith("<") ? first.Trim('<', '>') : null;
        }
        public static bool Matches(string expected, InputControl control) => false;
        public static bool MatchesPrefix(string expected, InputControl control) => false;
        public static string Combine(InputControl parent, string path) => (parent?.path ?? "") + Separator + path;
    }

    public class InputSettings : ScriptableObject
    {
        public float defaultDeadzoneMin { get; set; } = 0.125f;
        public float defaultDeadzoneMax { get; set; } = 0.925f;
        public float defaultButtonPressPoint { get; set; } = 0.5f;
        public float buttonReleaseThreshold { get; set; } = 0.75f;
        public float defaultTapTime { get; set; } = 0.2f;
        public float defaultSlowTapTime { get; set; } = 0.5f;
        public float defaultHoldTime { get; set; } = 0.4f;
        public float multiTapDelayTime { get; set; } = 0.75f;
        public bool compensateForScreenOrientation { get; set; }
        public UpdateMode updateMode { get; set; } = UpdateMode.ProcessEventsInDynamicUpdate;
        public enum UpdateMode { ProcessEventsInDynamicUpdate = 1, ProcessEventsInFixedUpdate = 2, ProcessEventsManually = 3 }
    }

    public static class InputSystem
    {
        static InputSettings s_settings;
        public static InputSettings settings { get => s_settings ??= ScriptableObject.CreateInstance<InputSettings>(); set => s_settings = value; }
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        public static event Action<object, InputActionChange> onActionChange;
        public static event Action onBeforeUpdate;
        public static event Action onAfterUpdate;
        public static ReadOnlyArray<InputDevice> devices => Array.Empty<InputDevice>();
        public static ReadOnlyArray<InputDevice> disconnectedDevices => Array.Empty<InputDevice>();
        public static string version => "1.7.0";
        public static InputControl FindControl(string path) => null;
        public static List<InputControl> FindControls(string path) => new List<InputControl>();
        public static InputDevice GetDevice(string nameOrLayout) => null;
        public static TDevice GetDevice<TDevice>() where TDevice : InputDevice => null;
        public static InputDevice GetDeviceById(int deviceId) => null;
        public static void EnableDevice(InputDevice device) { }
        public static void DisableDevice(InputDevice device, bool keepSendingEvents = false) { }
        public static void ResetDevice(InputDevice device, bool alsoResetDontResetControls = false) { }
        public static void ResetHaptics() { }
        public static void PauseHaptics() { }
        public static void ResumeHaptics() { }
        public static void Update() { }
    }

    public enum InputActionChange { ActionEnabled = 0, ActionDisabled = 1, ActionMapEnabled = 2, ActionMapDisabled = 3, ActionStarted = 4, ActionPerformed = 5, ActionCanceled = 6, BoundControlsAboutToChange = 7, BoundControlsChanged = 8 }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float> { }
    public class ButtonControl : AxisControl
    {
        public float pressPoint { get; set; } = -1f;
        public bool isPressed => false;
        public bool wasPressedThisFrame => false;
        public bool wasReleasedThisFrame => false;
        public bool IsValueConsideredPressed(float value) => value >= (pressPoint > 0f ? pressPoint : 0.5f);
    }
    public class KeyControl : ButtonControl { public Key keyCode { get; set; } public int scanCode => 0; }
    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; } = new AxisControl();
        public AxisControl y { get; } = new AxisControl();
    }
    public class StickControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
    }
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
    }
}
