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
        public string path { get; protected set; } = "";
        public string layout { get; protected set; } = "";
        public InputDevice device { get; protected set; }
        public InputControl parent { get; protected set; }
        public bool synthetic => false;
        public ReadOnlyArray<InputControl> children => Array.Empty<InputControl>();
        public InputControl this[string path] => TryGetChildControl(path);
        public InputControl TryGetChildControl(string path) => null;
        public override string ToString() => path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public TValue value => ReadValue();
        public virtual TValue ReadValue() => default;
    }

    public class InputDevice : InputControl
    {
        public bool enabled => true;
        public bool added => false;
        public bool remote => false;
        public bool native => false;
        public string product => "";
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
        public ButtonControl backButton { get; } = new ButtonControl();
        public void WarpCursorPosition(Vector2 position) { }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current => null;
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
        public ButtonControl leftShoulder { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        public ButtonControl leftTrigger { get; } = new ButtonControl();
        public ButtonControl rightTrigger { get; } = new ButtonControl();
        public StickControl leftStick { get; } = new StickControl();
        public DpadControl dpad { get; } = new DpadControl();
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
        public string ToDisplayString(DisplayStringOptions options = default, InputControl control = null) => InputControlPath.ToHumanReadableString(effectivePath);
        public bool Equals(InputBinding other) => path == other.path && overridePath == other.overridePath && action == other.action && groups == other.groups && name == other.name;
        public override bool Equals(object obj) => obj is InputBinding b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(path, overridePath, action, groups);
        public override string ToString() => (action != null ? action + ":" : "") + effectivePath;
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
        public ReadOnlyArray<InputBinding> bindings => m_Bindings;
        public ReadOnlyArray<InputControl> controls => Array.Empty<InputControl>();
        public InputActionPhase phase => m_Enabled ? InputActionPhase.Waiting : InputActionPhase.Disabled;
        public bool enabled => m_Enabled;
        public bool triggered => false;
        public event Action<CallbackContext> started, performed, canceled;
        public void Enable() => m_Enabled = true;
        public void Disable() => m_Enabled = false;
        public void Dispose() { }
        public TValue ReadValue<TValue>() where TValue : struct => default;
        public void Reset() { }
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
        }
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
        public static string GetBindingDisplayString(this InputAction action, InputBinding.DisplayStringOptions options = default, string group = null)
            => string.Join(" | ", action.m_Bindings.Where(b => group == null || (b.groups ?? "").Split(InputBinding.Separator).Contains(group)).Select(b => b.ToDisplayString(options)));
        public static string GetBindingDisplayString(this InputAction action, int bindingIndex, InputBinding.DisplayStringOptions options = default) => action.m_Bindings[bindingIndex].ToDisplayString(options);
    }

    public static class InputControlPath
    {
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
        public static bool Matches(string expected, InputControl control) => false;
        public static string Combine(InputControl parent, string path) => (parent?.path ?? "") + Separator + path;
    }

    public class InputSettings : ScriptableObject
    {
        public float defaultDeadzoneMin { get; set; } = 0.125f;
        public float defaultDeadzoneMax { get; set; } = 0.925f;
        public UpdateMode updateMode { get; set; } = UpdateMode.ProcessEventsInDynamicUpdate;
        public enum UpdateMode { ProcessEventsInDynamicUpdate = 1, ProcessEventsInFixedUpdate = 2, ProcessEventsManually = 3 }
    }

    public static class InputSystem
    {
        static InputSettings s_settings;
        public static InputSettings settings { get => s_settings ??= ScriptableObject.CreateInstance<InputSettings>(); set => s_settings = value; }
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        public static ReadOnlyArray<InputDevice> devices => Array.Empty<InputDevice>();
        public static string version => "1.7.0";
        public static InputControl FindControl(string path) => null;
        public static void Update() { }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float> { }
    public class ButtonControl : AxisControl
    {
        public bool isPressed => false;
        public bool wasPressedThisFrame => false;
    }
    public class KeyControl : ButtonControl { public Key keyCode { get; set; } }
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
