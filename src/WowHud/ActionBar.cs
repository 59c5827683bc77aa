using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.InventoryExt;
using ValheimMMO.Loot;
using ValheimMMO.QuickWins;
using ValheimMMO.UI;
using ValheimMMO.UI.Pad;

namespace ValheimMMO.WowHud
{
    /// <summary>
    /// The action bars. The main bar sits at the bottom of the screen with ten slots, and each
    /// slot holds an ability, an item or a mount. The main bar's keys default to 1-9 and 0. Up
    /// to three extra bars start off and unbound. Options > Action bars turns them on, moves,
    /// turns, scales and locks them, and keys can be bound to every slot. Drag to arrange a
    /// slot; right-click clears it.
    /// </summary>
    public static class ActionBar
    {
        /// <summary>
        /// A bar is 2 * 12 + 10 * 56 + 9 * 6 = 638 canvas units long (Width) and 56 + 2 * 12 = 80
        /// thick (BarThickness).
        /// </summary>
        private const float SlotSize = 56f, Gap = 6f, BarPad = 12f;
        /// <summary>Distance from the bottom of the screen to the main bar, in canvas units.</summary>
        public const float BottomY = 36f;

        /// <summary>Slots per bar (10). The main bar's default keys are 1-9, 0.</summary>
        public const int SlotCount = 10;

        /// <summary>How many action bars there are, counting the main one.</summary>
        public const int BarCount = 4;

        /// <summary>How many slots exist in total, counting all bars.</summary>
        public const int TotalSlots = SlotCount * BarCount;

        // The character's custom data holds the layout. It also holds one flag per class
        // whose abilities were already placed.
        private const string KeyLayout = "ValheimMMO.ActionBar";
        /// <summary>
        /// The class id is appended, giving one flag per class.
        /// </summary>
        private const string KeyInitPrefix = "ValheimMMO.ActionBarInit.";
        /// <summary>
        /// Set only by SaveEdited and TestArranged.
        /// </summary>
        private const string KeyArranged = "ValheimMMO.ActionBarArranged";

        private static RectTransform _root;
        private static readonly List<Button> Buttons = new List<Button>();
        private static bool _bindMode;
        // In bind mode, the extra-bar slot that takes the next key (-1: none). Clicking a
        // slot sets it.
        private static int _bindSlot = -1;

        private static Content[] _slots = new Content[TotalSlots];
        private static Player _loadedFor;

        // What is carried on the cursor or pressed for a drag, and where it came from (-1: not a slot).
        private static Content? _carry;
        private static Image _carryIcon;
        private static int _carryFrom = -1;
        private const float DragThreshold = 8f;
        private static Content? _press;
        private static int _pressFrom = -1;
        private static Vector2 _pressAt;
        private static bool _dragging;
        /// <summary>
        /// -1 keeps the 0.2 s after-drop window closed at start.
        /// </summary>
        private static float _dragEndedAt = -1f;

        private static readonly Vector3[] TopCorners = new Vector3[4];

        private static readonly Color Dimmed = new Color(0.3f, 0.3f, 0.3f, 1f);
        private static readonly Color Locked = new Color(0.25f, 0.25f, 0.25f, 1f);
        private static readonly Color Unaffordable = new Color(0.85f, 0.35f, 0.35f, 1f);
        private static readonly Color Missing = new Color(0.3f, 0.3f, 0.3f, 0.8f);

        /// <summary>How many abilities an unarranged character gets placed on its bars without asking.</summary>
        public const int AutoPlaceFirst = 4;

        internal static ConfigEntry<bool> AutoPlaceAbilities;
        private const string AutoPlaceText = "Put every newly learned ability on the first free action bar slot, even on a bar you have arranged. Off: only a new character's first few abilities are placed for them; later ones wait in the spellbook to be dragged where you want them";

        public const float MinScale = 0.5f;
        public const float MaxScale = 1.5f;
        private const float HandleH = 30f;
        private const float SnapTolerance = 10f;
        private const float StackGap = 6f;

        // Extra bars 2, 3 and 4 can be moved, resized, locked and keyed freely. All of them
        // stay off until Options > Action bars turns them on.
        private static readonly ConfigEntry<bool>[] BarOn = new ConfigEntry<bool>[BarCount];

        // The slot keys of each bar.
        private static readonly ConfigEntry<string>[][] BarKeyEntries = new ConfigEntry<string>[BarCount][];
        private static readonly MethodInfo KeyCodeToPath = AccessTools.Method(typeof(ZInput), "KeyCodeToPath");
        private static readonly Dictionary<KeyCode, string> Names = new Dictionary<KeyCode, string>();

        /// <summary>Registers the auto-place setting, the extra bars' switches, every slot's key
        /// and the bars' layout.</summary>
        public static void Bind(ConfigFile config)
        {
            AutoPlaceAbilities = config.Bind("Hud", "AutoPlaceAbilities", false, AutoPlaceText);

            // Index 0 is the main bar, which has no on switch, so BarOn[0] stays null.
            string[] names = { "", "SecondActionBar", "ThirdActionBar", "FourthActionBar" };
            string[] words = { "", "second", "third", "fourth" };
            for (int b = 0; b < BarCount; b++)
            {
                BarKeyEntries[b] = new ConfigEntry<string>[SlotCount];
                if (b > 0)
                    BarOn[b] = config.Bind("Hud", names[b], false,
                        "The " + words[b] + " action bar: off by default. You choose its keys (Esc > "
                        + "ValheimMMO Keybinds) and can move, scale and turn it (Esc > ValheimMMO "
                        + "Options > Action bars)");
                for (int s = 0; s < SlotCount; s++)
                {
                    // The main bar defaults to the digit keys, with 0 on the tenth slot. Every
                    // later bar starts with no keys; the player sets them.
                    BarKeyEntries[b][s] = b == 0
                        ? config.Bind("Keys", "Bar1Slot" + (s + 1), s == SlotCount - 1 ? "0" : (s + 1).ToString(),
                            "Key for slot " + (s + 1) + " of the main action bar (e.g. 1, Q, Shift+1); "
                            + "empty = none")
                        : config.Bind("Keys", "Bar" + (b + 1) + "Slot" + (s + 1), "",
                            "Key for slot " + (s + 1) + " of the " + words[b] + " action bar (e.g. F, Shift+Q, "
                            + "Ctrl+2); empty = none (no default key)");
                }
            }
            // BindLayout creates Extras. Without it, Create builds no extra bars.
            BindLayout(config);
        }

        private static string BarWord(int bar) =>
            bar == 2 ? "Third" : bar == 1 ? "Second" : bar == 0 ? "Main" : "Fourth";

        /// <summary>
        /// The main bar, an index out of range, and a bar whose switch isn't bound yet all count as
        /// on.
        /// </summary>
        public static bool BarEnabled(int bar) => bar <= 0 || bar >= BarCount || BarOn[bar] == null || BarOn[bar].Value;

        public static void SetBarEnabled(int bar, bool on)
        {
            if (bar <= 0 || bar >= BarCount || BarOn[bar] == null) return;
            // Switching a bar off also ends bind mode, since one of its slots may be the one
            // waiting for a key.
            BarOn[bar].Value = on;
            // No panel left to Esc out of: let go of the mouse here.
            if (!on) EndBinding();
        }

        // The second bar under its old name.
        public static bool Bar2Enabled
        {
            // Counts as on before Bind has run.
            get => BarOn[1] == null || BarOn[1].Value;
            set => SetBarEnabled(1, value);
        }

        /// <summary>Whether a slot's bar is shown.</summary>
        private static bool SlotBarOn(int slot) => BarEnabled(slot / SlotCount);

        /// <summary>True while options are open and the next key pressed should be bound.</summary>
        public static bool Binding => _bindMode;

        /// <summary>The slot the next key would go on, or -1. Exposed for headless tests.</summary>
        public static int BindingSlot => _bindSlot;

        /// <summary>Enters bind mode: the bars' keys do nothing until it ends.</summary>
        public static void BeginBinding()
        {
            _bindMode = true;
            // A slot picked in an earlier session must not take the first key of a new one.
            _bindSlot = -1;
        }

        public static void EndBinding()
        {
            _bindMode = false;
            _bindSlot = -1;
        }

        /// <summary>The key bound to a (bar 1-4, slot) slot, or empty.</summary>
        public static string BarKey(int bar, int slot) =>
            bar >= 0 && bar < BarCount && slot >= 0 && slot < SlotCount ? BarKeyEntries[bar][slot]?.Value ?? "" : "";

        public static string BarKeyText(int bar, int slot) => KeyBind.Parse(BarKey(bar, slot)).Label;

        /// <summary>Second-bar key's label: "F1", "sF2", or "" if unset.</summary>
        public static string KeyText(int bar2Slot) => BarKeyText(1, bar2Slot);

        /// <summary>First-bar key's label: the digit, e.g. "1".."9","0".</summary>
        public static string Bar1KeyText(int slot) => BarKeyText(0, slot);

        public static string KeyLabel(KeyCode key) => new KeyBind { Key = key }.Label;
        public static string KeyText(string bind) => KeyBind.Parse(bind).Long;

        /// <summary>First-bar binding text (e.g. "5", "Ctrl+K", or empty).</summary>
        public static string Bar1Key(int slot) => BarKey(0, slot);

        /// <summary>Second-bar binding text (e.g. "F1", "Ctrl+Alt+F2", or empty).</summary>
        public static string Bar2Key(int slot) => BarKey(1, slot);

        public static void SetBar1Key(int slot, KeyBind bind) => SetBarKey(0, slot, bind);
        public static void SetKey(int bar2Slot, KeyBind bind) => SetBarKey(1, bar2Slot, bind);

        /// <summary>Assigns a key to any bar's slot, clearing that same key anywhere else first
        /// (so two slots never fire on one press). Saved to the config.</summary>
        public static void SetBarKey(int bar, int slot, KeyBind bind)
        {
            if (bar < 0 || bar >= BarCount || slot < 0 || slot >= SlotCount || BarKeyEntries[bar][slot] == null) return;
            // Only a real key clears duplicates, so clearing a slot never touches the others. Same
            // compares the modifiers too, so 1 and Shift+1 can sit on different slots.
            if (bind.IsSet)
                for (int b = 0; b < BarCount; b++)
                    for (int s = 0; s < SlotCount; s++)
                    {
                        if (b == bar && s == slot) continue;
                        if (KeyBind.Parse(BarKeyEntries[b][s]?.Value).Same(bind))
                            BarKeyEntries[b][s].Value = "";
                    }
            // This slot is written after the others are cleared. An unset bind stores "".
            BarKeyEntries[bar][slot].Value = bind.Save();
        }

        public struct KeyBind
        {
            public KeyCode Key;
            public bool Shift, Ctrl, Alt;

            public bool IsSet => Key != KeyCode.None;

            /// <summary>
            /// All four fields must match. Save writes the modifiers in the order Ctrl, Alt, Shift
            /// and then the KeyCode name, so Ctrl+Shift+F2 saves as "Ctrl+Shift+F2".
            /// </summary>
            public bool Same(KeyBind o) => Key == o.Key && Shift == o.Shift && Ctrl == o.Ctrl && Alt == o.Alt;

            /// <summary>Human text: "F1", "Alpha5", "Shift+F2", "Ctrl+Alt+H", or "" when unbound.</summary>
            public string Save() => IsSet ? (Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "") + Key : "";

            public static KeyBind Parse(string s)
            {
                if (string.IsNullOrEmpty(s)) return default(KeyBind);
                // Tick parses every slot's key every frame, hence the cache. It stops growing at
                // 256 entries; texts beyond that are parsed every time and never stored.
                if (Parsed.TryGetValue(s, out KeyBind cached)) return cached;
                KeyBind bind = ParseText(s);
                if (Parsed.Count < 256) Parsed[s] = bind;
                return bind;
            }

            /// <summary>Uncached parse of the text Save writes.</summary>
            private static KeyBind ParseText(string s)
            {
                KeyBind bind = default(KeyBind);
                // Tokens are split on '+' and trimmed. Modifiers match in any case and in any
                // order, an unknown token is ignored, and a later key token replaces an earlier
                // one: "shift + q" gives Q with Shift.
                foreach (string part in s.Split('+'))
                {
                    string p = part.Trim();
                    // A single digit is taken as the top-row key (7 gives Alpha7) before the enum
                    // parse, which would read a bare number as a raw KeyCode value. The main bar's
                    // defaults use this digit form.
                    if (p.Equals("Ctrl", System.StringComparison.OrdinalIgnoreCase)) bind.Ctrl = true;
                    else if (p.Equals("Alt", System.StringComparison.OrdinalIgnoreCase)) bind.Alt = true;
                    else if (p.Equals("Shift", System.StringComparison.OrdinalIgnoreCase)) bind.Shift = true;
                    else if (p.Length == 1 && char.IsDigit(p[0])) bind.Key = (KeyCode)((int)KeyCode.Alpha0 + (p[0] - '0'));
                    else if (System.Enum.TryParse(p, true, out KeyCode k)) bind.Key = k;
                }
                return bind;
            }

            /// <summary>Short text for a slot's little key corner. It shows the key as Valheim
            /// prints it, cut to three letters. A keypad key shows as N and a mouse button as M.
            /// A c, a or s in front stands for Ctrl, Alt or Shift.</summary>
            public string Label
            {
                get
                {
                    if (!IsSet) return "";
                    string cap = ActionBar.KeyName(Key);
                    // Unity numbers Keypad0 to Keypad9 as 256 to 265, so Keypad3 shows "N3". Mouse
                    // buttons count from one, so Mouse3 shows "M4". Any other name longer than
                    // three letters keeps its first three.
                    string name = (int)Key >= (int)KeyCode.Keypad0 && (int)Key <= (int)KeyCode.Keypad9 ? "N" + ((int)Key - (int)KeyCode.Keypad0)
                        : (int)Key >= (int)KeyCode.Mouse0 && (int)Key <= (int)KeyCode.Mouse6 ? "M" + ((int)Key - (int)KeyCode.Mouse0 + 1)
                        : cap.Length <= 3 ? cap : cap.Substring(0, 3);
                    // Modifier letters come in the order c, a, s, so Ctrl+Shift+F2 shows "csF2".
                    return (Ctrl ? "c" : "") + (Alt ? "a" : "") + (Shift ? "s" : "") + name;
                }
            }

            /// <summary>The long text shown in tooltips: "Ctrl+Alt+Shift+F2", "Shift+5", "Alt+K".</summary>
            public string Long => IsSet
                ? (Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "") + ActionBar.KeyName(Key)
                : "";

            /// <summary>
            /// Either side's modifier counts. Down needs the modifier state to match exactly, so a
            /// bare 1 doesn't fire while Shift is held, and 1 and Shift+1 can be separate slots.
            /// </summary>
            private static bool Held(KeyCode a, KeyCode b) => ZInput.GetKey(a, false) || ZInput.GetKey(b, false);

            /// <summary>True on the frame the key is pressed with the exact modifiers.</summary>
            public bool Down() => IsSet
                && ZInput.GetKeyDown(Key, false)
                && Shift == Held(KeyCode.LeftShift, KeyCode.RightShift)
                && Ctrl == Held(KeyCode.LeftControl, KeyCode.RightControl)
                && Alt == Held(KeyCode.LeftAlt, KeyCode.RightAlt);

            // Every key worth binding, built once.
            private static readonly KeyCode[] Candidates = BuildCandidates();

            /// <summary>
            /// Pressed returns the first candidate that is down, so this order decides which key
            /// wins when two go down on the same frame. Left click, right click and the modifiers
            /// themselves are left out, and PressedSingle offers those separately.
            /// </summary>
            private static KeyCode[] BuildCandidates()
            {
                var keys = new List<KeyCode>();
                for (KeyCode k = KeyCode.A; k <= KeyCode.Z; k++) keys.Add(k);
                for (KeyCode k = KeyCode.Alpha0; k <= KeyCode.Alpha9; k++) keys.Add(k);
                for (KeyCode k = KeyCode.Keypad0; k <= KeyCode.Keypad9; k++) keys.Add(k);
                for (KeyCode k = KeyCode.F1; k <= KeyCode.F12; k++) keys.Add(k);
                keys.AddRange(new[] {
                    KeyCode.Mouse2, KeyCode.Mouse3, KeyCode.Mouse4, KeyCode.Mouse5, KeyCode.Mouse6,
                    KeyCode.BackQuote, KeyCode.Minus, KeyCode.Equals, KeyCode.LeftBracket,
                    KeyCode.RightBracket, KeyCode.Semicolon, KeyCode.Quote, KeyCode.Comma,
                    KeyCode.Period, KeyCode.Slash, KeyCode.Backslash,
                    KeyCode.Insert, KeyCode.Home, KeyCode.PageUp, KeyCode.PageDown, KeyCode.End,
                    KeyCode.KeypadPlus, KeyCode.KeypadMinus, KeyCode.KeypadMultiply, KeyCode.KeypadDivide });
                return keys.ToArray();
            }

            private static readonly Dictionary<string, KeyBind> Parsed = new Dictionary<string, KeyBind>();

            // These keys only bind on their own and never as a chord. That way Shift or Ctrl
            // alone can still be bound.
            private static readonly KeyCode[] SingleExtras = { KeyCode.Space, KeyCode.Tab, KeyCode.Return,
                KeyCode.KeypadEnter, KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow,
                KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl,
                KeyCode.LeftAlt, KeyCode.RightAlt };

            /// <summary>The key just pressed, on its own, for binding.</summary>
            public static KeyBind PressedSingle(bool allowLeftRight)
            {
                // A chord found here loses its modifiers.
                var chord = Pressed();
                if (chord.IsSet) return new KeyBind { Key = chord.Key };
                foreach (KeyCode k in SingleExtras)
                    if (ZInput.GetKeyDown(k, false)) return new KeyBind { Key = k };
                // Left and right click only count when the caller allows them.
                if (allowLeftRight)
                {
                    // Right click is checked before left.
                    if (ZInput.GetKeyDown(KeyCode.Mouse1, false)) return new KeyBind { Key = KeyCode.Mouse1 };
                    if (ZInput.GetKeyDown(KeyCode.Mouse0, false)) return new KeyBind { Key = KeyCode.Mouse0 };
                }
                return default(KeyBind);
            }

            public static KeyBind Pressed()
            {
                // Returns the first key that's pressed with modifiers captured.
                foreach (KeyCode k in Candidates)
                    if (ZInput.GetKeyDown(k, false))
                        return new KeyBind { Key = k, Shift = Held(KeyCode.LeftShift, KeyCode.RightShift),
                            Ctrl = Held(KeyCode.LeftControl, KeyCode.RightControl),
                            Alt = Held(KeyCode.LeftAlt, KeyCode.RightAlt) };
                return default(KeyBind);
            }
        }

        public static string KeyName(KeyCode key)
        {
            // A joypad button has no readable KeyCode name here. ToString gives
            // "Joystick1Button0", while the official name is "Button A". Returning nothing would
            // be worse, because the rebind screens would show an empty bind and overlays would
            // print blank, which is unusable under pad control.
            var pad = PadButtons.NameOf(key);
            if (pad != null) return pad;
            // Invoke with a null target works only on a static method; otherwise the enum name is
            // used.
            if (!KeyCodeToPath.IsStatic) return key.ToString();
            if (Names.TryGetValue(key, out string text)) return text;
            // The key's input path ("<Keyboard>/leftAlt") names it by its last part: "LeftAlt".
            text = (KeyCodeToPath.Invoke(null, new object[] { key, false }) as string) ?? key.ToString();
            text = text.Substring(text.LastIndexOf('/') + 1);
            if (text.Length > 0) text = char.ToUpperInvariant(text[0]) + text.Substring(1);
            // Slash and Backslash show as their signs on a keycap.
            if (key == KeyCode.Slash) text = "/";
            else if (key == KeyCode.Backslash) text = "\\";
            // Names are cached per key after the slash fix-up. Pad names come from PadButtons each
            // time and are never cached.
            Names[key] = text;
            return text;
        }

        private enum Kind { None, Ability, Item, Mount }

        private struct Content
        {
            public Kind Kind;
            /// <summary>
            /// Id is a prefab name, an ability name or a mount id. A default Content, as in a new
            /// array, has Kind None and a null Id; Empty uses "" instead.
            /// </summary>
            public string Id;
            public static Content Empty => new Content { Kind = Kind.None, Id = "" };

            /// <summary>
            /// These prefixes must match Parse. An empty slot writes "", so a saved layout is
            /// always forty entries joined by ';', like "A:X;;I:Y".
            /// </summary>
            public override string ToString()
            {
                if (Kind == Kind.Ability) return "A:" + Id;
                if (Kind == Kind.Item) return "I:" + Id;
                if (Kind == Kind.Mount) return "M:" + Id;
                return "";
            }

            /// <summary>
            /// The prefixes are case-sensitive, and anything else, including "", gives Empty.
            /// StartsWith on null would throw, which is why SetSlotRaw passes "" for null.
            /// </summary>
            public static Content Parse(string s)
            {
                if (s.StartsWith("A:")) return new Content { Kind = Kind.Ability, Id = s.Substring(2) };
                if (s.StartsWith("I:")) return new Content { Kind = Kind.Item, Id = s.Substring(2) };
                if (s.StartsWith("M:")) return new Content { Kind = Kind.Mount, Id = s.Substring(2) };
                return Empty;
            }
        }

        private class Button
        {
            public RectTransform Root;
            public Image Icon, Sweep, Border, Flash;
            public Text Key, Cooldown, Count, Lock;
            public Image Durability;
            public float FlashUntil;
            public string IconId;
            // Cached lookups, so Draw doesn't ask the class or search the inventory every
            // frame. They refresh when the content changes or, for items, when the cache expires.
            public ClassDef AbilityClass;
            public string AbilityId;
            public AbilityDef Ability;
            public string ItemId;
            public float ItemUntil;
            public ItemDrop.ItemData Item;
            public bool ShownLock;
            // The durability shown. -1 means hidden, -2 and -3 are the broken flash, and any
            // other value is the filled fraction.
            public float ShownDurability = -1f;
            public bool WasReady = true;
            /// <summary>
            /// -1 is not a Kind, so the first Draw always sets the icon. CooldownTenths and
            /// ShownFlash start at -1 for the same reason: their first write always happens.
            /// </summary>
            public Kind IconKind = (Kind)(-1);
            public int ItemCount = -1;
            public float ShownFlash = -1f;
            public int CooldownTenths = -1;
            public int ShownCount = -1;
        }

        /// <summary>Builds the main bar, the extra bars and the carry icon on the HUD canvas.</summary>
        public static void Create()
        {
            Transform canvas = UiKit.Canvas;
            // Without a canvas nothing is built and _root stays null, so Tick does nothing.
            if (canvas == null) return;
            // Buttons is indexed by global slot number, the same index as _slots. The main bar's
            // ten buttons go in first (0 to 9), then BuildExtra appends bars 1, 2 and 3 in order
            // (10 to 19, 20 to 29, 30 to 39). Draw, SlotUnderPointer, the key labels and the bind
            // outlines all rely on that order.
            Buttons.Clear();
            _root = UiKit.Rect("ValheimMMO_ActionBar", canvas, new Vector2(0.5f, 0f), new Vector2(0f, BottomY),
                new Vector2(Width, BarThickness), new Vector2(0.5f, 0f));
            UiKit.Plate(_root, 0.9f, true);
            for (int i = 0; i < SlotCount; i++)
                Buttons.Add(BuildButton(_root, new Vector2(BarPad + SlotSize / 2f + i * (SlotSize + Gap), BarThickness / 2f), i));
            WeaponSwapButton.Create(_root);
            ForsakenPowerButton.Create(_root);
            QuiverHud.Create(_root);
            for (int bar = 1; bar < BarCount; bar++)
                BuildExtra(canvas, bar);

            // The carry icon sits on the canvas with a zero anchor. UpdateCarry positions it from
            // the canvas's bottom-left corner.
            RectTransform carry = UiKit.Rect("Carry", canvas, Vector2.zero, Vector2.zero, new Vector2(48f, 48f), null);
            _carryIcon = UiKit.Img(carry, null, new Color(1f, 1f, 1f, 0.85f), false);
            _carryIcon.preserveAspect = true;
            carry.gameObject.SetActive(false);
            _root.gameObject.SetActive(false);
            // This makes Tick load the layout again into the new buttons.
            _loadedFor = null;
        }

        /// <summary>The highest top edge, in screen pixels, of the bars stacked at the bottom.</summary>
        public static float TopY()
        {
            float top = 0f;
            foreach (RectTransform rt in Shown())
            {
                rt.GetWorldCorners(TopCorners);
                top = Mathf.Max(top, TopCorners[1].y);
            }
            return top;
        }

        /// <summary>The bars on the bottom stack: the main bar, and every extra bar whose top is in
        /// the lower 40% of the screen and whose centre is away from the side edges.</summary>
        public static IEnumerable<RectTransform> Shown()
        {
            if (_root != null && _root.gameObject.activeInHierarchy) yield return _root;
            for (int bar = 1; bar < BarCount; bar++)
            {
                RectTransform rt = Extras[bar]?.Root;
                if (rt == null || !rt.gameObject.activeInHierarchy) continue;
                // GetWorldCorners gives bottom-left, top-left, top-right, bottom-right, so [1].y
                // is the top and [0].x and [2].x are the sides. TopCorners is shared with the
                // callers, which write it too, so it is read here before yielding.
                rt.GetWorldCorners(TopCorners);
                float mid = (TopCorners[0].x + TopCorners[2].x) * 0.5f;
                // On a 1920 by 1080 screen the top must be below 432 px and the centre between 192
                // and 1728 px.
                if (TopCorners[1].y < Screen.height * 0.4f && mid > Screen.width * 0.1f && mid < Screen.width * 0.9f)
                    yield return rt;
            }
        }

        /// <summary>Screen-pixel extent of the bottom stack; false when nothing is shown.</summary>
        public static bool Bounds(out float x0, out float x1, out float top)
        {
            x0 = float.MaxValue;
            x1 = float.MinValue;
            top = 0f;
            foreach (RectTransform rt in Shown())
            {
                rt.GetWorldCorners(TopCorners);
                x0 = Mathf.Min(x0, TopCorners[0].x);
                x1 = Mathf.Max(x1, TopCorners[2].x);
                top = Mathf.Max(top, TopCorners[1].y);
            }
            // False when nothing is shown; x0 and x1 then keep their extreme starting values.
            return top > 0f;
        }

        /// <summary>Length of a bar, in canvas units.</summary>
        public static float Width => BarPad * 2f + SlotCount * SlotSize + (SlotCount - 1) * Gap;

        private static Button BuildButton(Transform parent, Vector2 pos, int index)
        {
            UiKit.SlotView view = UiKit.Slot(parent, SlotSize, null);
            var b = new Button
            {
                Root = view.Root, Icon = view.Icon, Sweep = view.Sweep, Border = view.Rarity,
                Flash = view.Flash, Key = view.Key, Cooldown = view.Cooldown, Count = view.Count
            };
            b.Root.name = "Slot" + index;
            UiKit.Place(b.Root, Vector2.zero, pos, new Vector2(SlotSize, SlotSize), null);
            b.Border.color = Theme.TabRimIdle;
            // The main bar starts with its default digits and the other bars blank. Tick replaces
            // both with the bound keys' labels.
            b.Key.text = index < SlotCount ? (index == SlotCount - 1 ? 0 : index + 1).ToString() : "";
            b.Lock = UiKit.Fill(b.Root, "", TextStyle.HudSmall, Theme.TextDim, TextAnchor.MiddleCenter, 0f, 0f, 0f, 0f);

            // Durability strip along the slot's bottom edge, hidden until an item has wear.
            RectTransform strip = UiKit.Rect("Durability", b.Root, new Vector2(0.5f, 0f), new Vector2(0f, 5f),
                new Vector2(44f, 5f), new Vector2(0.5f, 0f));
            // Raycasting is off so the strip never takes the slot's clicks.
            UiKit.Img(strip, KitSprites.Square, new Color(0f, 0f, 0f, 0.7f), false).raycastTarget = false;
            b.Durability = UiKit.Img(UiKit.Stretch("Fill", strip, 1f), KitSprites.Square, Theme.Good, false);
            b.Durability.type = Image.Type.Filled;
            b.Durability.fillMethod = Image.FillMethod.Horizontal;
            b.Durability.raycastTarget = false;
            strip.gameObject.SetActive(false);

            // index is the global slot number, captured by both listeners. The click entry takes
            // every button, and the press entry only the left one, which may start a drag.
            var trigger = b.Root.gameObject.AddComponent<EventTrigger>();
            var click = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
            click.callback.AddListener(data => OnSlotClicked(index, ((PointerEventData)data).button));
            trigger.triggers.Add(click);
            var down = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
            down.callback.AddListener(data =>
            {
                if (((PointerEventData)data).button == PointerEventData.InputButton.Left) PressSlot(index);
            });
            trigger.triggers.Add(down);
            return b;
        }

        /// <summary>Reads this character's layout. With none saved yet, the inventory's top row
        /// goes on the main bar instead.</summary>
        private static void Load(Player p)
        {
            _loadedFor = p;
            // A new array, so nothing of the previous character's layout carries over.
            _slots = new Content[TotalSlots];
            if (p.m_customData.TryGetValue(KeyLayout, out string raw))
            {
                // A shorter saved list leaves the remaining slots empty, and extra entries are
                // ignored.
                var bits = raw.Split(';');
                for (int i = 0; i < TotalSlots && i < bits.Length; i++)
                    _slots[i] = Content.Parse(bits[i]);
            }
            else
            {
                // No layout yet. The inventory's top row fills the main bar from the fourth slot
                // on, in the row's order.
                int next = 3;
                // Top-row items fill the main bar from index 3 on, left to right. The first three
                // slots stay free, and FirstFree gives them to class abilities in
                // EnsureClassAbilities below. An item without a drop prefab uses no slot, and the
                // list stops at the tenth slot: eight top-row items fill indexes 3 to 9 and the
                // eighth is left out.
                foreach (var it in ((Humanoid)p).GetInventory().GetAllItems().Where(i => i.m_gridPos.y == 0).OrderBy(i => i.m_gridPos.x))
                    if (next < SlotCount && it.m_dropPrefab != null)
                        _slots[next++] = new Content { Kind = Kind.Item, Id = it.m_dropPrefab.name };
                // Save, not SaveEdited: the seeded layout doesn't count as arranged, so
                // MayAutoPlace still lets the first abilities in.
                Save(p);
            }
            // This runs on every load, not only for a fresh layout, so an item that is no longer
            // Allowed or whose prefab can't be found leaves the bars; an arrow once quivers are
            // off is one such item. It runs before the abilities are placed so the slots it frees
            // can take them.
            RemoveWeapons(p);
            EnsureClassAbilities(p);
        }

        /// <summary>
        /// Whether an item may go on the bar. That covers consumables, tools, torches, on-use
        /// trinkets, wands, arrows while quivers are on, pickaxes, fishing gear and harvesting
        /// tools. Weapons stay off, because they have their own sets.
        /// </summary>
        private static bool Allowed(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            var type = item.m_shared.m_itemType;
            if (type == ItemDrop.ItemData.ItemType.Consumable
                || type == ItemDrop.ItemData.ItemType.Tool
                || type == ItemDrop.ItemData.ItemType.Torch) return true;
            if (Specials.HasOnUse(item)) return true;
            if (Wands.IsWand(item)) return true;
            // While quivers are on, an arrow on the bar selects that arrow.
            if (Quivers.IsArrow(item) && Quivers.Enabled) return true;
            var skill = item.m_shared.m_skillType;
            if (skill == Skills.SkillType.Pickaxes || skill == Skills.SkillType.Fishing) return true;
            if (item.m_shared.m_damages.m_pickaxe > 0f) return true;
            if (item.m_shared.m_attack == null) return false;
            if (item.m_shared.m_attack.m_harvest) return true;
            return (item.m_shared.m_attack.m_attackAnimation ?? "")
                .StartsWith("fishingrod", System.StringComparison.OrdinalIgnoreCase);
        }

        private static void RemoveWeapons(Player p)
        {
            bool changed = false;
            for (int i = 0; i < TotalSlots; i++)
                if (_slots[i].Kind == Kind.Item)
                {
                    var prefab = ObjectDB.instance?.GetItemPrefab(_slots[i].Id);
                    if (prefab == null || !Allowed(prefab.GetComponent<ItemDrop>().m_itemData))
                    {
                        _slots[i] = Content.Empty;
                        changed = true;
                    }
                }
            if (changed) Save(p);
        }

        /// <summary>
        /// Sets or clears the arranged flag without saving the layout. Headless tests use this.
        /// </summary>
        public static void TestArranged(Player p, bool arranged)
        {
            if (arranged) p.m_customData[KeyArranged] = "1";
            else p.m_customData.Remove(KeyArranged);
        }

        /// <summary>
        /// Saves a layout the player chose. Marking it as arranged stops abilities from being
        /// auto-placed into it later. This is the only place that sets the mark, so automatic
        /// placements and initialisation don't count as the player's arrangement.
        /// </summary>
        private static void SaveEdited(Player p)
        {
            p.m_customData[KeyArranged] = "1";
            Save(p);
        }

        /// <summary>
        /// Whether a new ability may take a free slot by itself. With the setting on, it always
        /// may. With the setting off, it may only on a bar the player hasn't arranged that still
        /// holds fewer than AutoPlaceFirst abilities.
        /// </summary>
        public static bool MayAutoPlace(Player p, bool setting, int abilitiesOnBars, bool arranged) =>
            setting || (!arranged && abilitiesOnBars < AutoPlaceFirst);

        /// <summary>
        /// Only abilities on shown bars are counted, so those on a switched-off bar don't use up
        /// the AutoPlaceFirst allowance. A setting that isn't bound yet counts as off.
        /// </summary>
        private static bool MayAutoPlace(Player p) => MayAutoPlace(p,
            AutoPlaceAbilities?.Value ?? false,
            _slots.Where((s, i) => SlotBarOn(i)).Count(s => s.Kind == Kind.Ability),
            p.m_customData.ContainsKey(KeyArranged));

        // The layout lives in the character's custom data, so each character keeps its own.
        private static void Save(Player p)
        {
            p.m_customData[KeyLayout] = string.Join(";", _slots.Select(s => s.ToString()).ToArray());
        }

        // The first time a class is active on this character, its known abilities that aren't on
        // a bar yet go onto the main bar, as far as auto-placing allows.
        private static void EnsureClassAbilities(Player p)
        {
            var cls = ClassRegistry.Of(p);

            if (cls == null || p.m_customData.ContainsKey(KeyInitPrefix + cls.Id)) return;

            foreach (var ability in cls.Abilities)
                if (Spellbook.Knows(p, ability) && !OnBars(Kind.Ability, ability.Name))
                {
                    // Once auto-placing stops, the rest wait in the spellbook to be dragged.
                    if (!MayAutoPlace(p)) break;
                    int target = FirstFree();
                    // No free slot on the main bar: the rest wait in the spellbook too.
                    if (target < 0) break;
                    _slots[target] = new Content { Kind = Kind.Ability, Id = ability.Name };
                }
            // The flag is set even when placement stopped early, so abilities left out here aren't
            // placed by this method again for this class. Abilities learned later still go through
            // Place.
            p.m_customData[KeyInitPrefix + cls.Id] = "1";
            Save(p);
        }

        /// <summary>Put a just-learned ability on the bar, unless it's already there.</summary>
        public static void Place(Player p, string abilityName)
        {
            if (_loadedFor != p) Load(p);
            // Already on a bar, where the player put it.
            if (OnBars(Kind.Ability, abilityName)) return;
            if (!MayAutoPlace(p))
            {
                p.Message(MessageHud.MessageType.TopLeft, abilityName + ": drag it from the spellbook to your action bar");
                return;
            }
            int slot = FirstFree();
            // A full main bar leaves a newly learned ability off the bars without a message.
            if (slot < 0) return;
            _slots[slot] = new Content { Kind = Kind.Ability, Id = abilityName };
            Save(p);
        }

        /// <summary>Puts a mount on the bars, first free slot - a no-op if it's already held.</summary>
        public static bool PlaceMount(Player p, string mountId)
        {
            if (p == null || string.IsNullOrEmpty(mountId)) return false;
            if (_loadedFor != p) Load(p);
            // Already held counts as success.
            if (OnBars(Kind.Mount, mountId)) return true;
            int slot = FirstFree(extraBars: true);
            if (slot < 0) return false;
            _slots[slot] = new Content { Kind = Kind.Mount, Id = mountId };
            Save(p);
            return true;
        }

        /// <summary>Puts anything on a slot by kind and id: the keyboard way of
        /// dragging, for checks that don't have a mouse to click with.</summary>
        public static void SetSlot(Player p, int index, string id, bool ability)
        {
            if (_loadedFor != p) Load(p);
            if (index < 0 || index >= TotalSlots) return;
            // ability false stores an item, never a mount, and a null or empty id clears the slot.
            // Save keeps the layout unarranged.
            _slots[index] = string.IsNullOrEmpty(id)
                ? Content.Empty
                : new Content { Kind = ability ? Kind.Ability : Kind.Item, Id = id };
            Save(p);
        }

        /// <summary>A slot's content as the bars' own text ("A:Backstab", "I:Iron", "M:light_1", or
        /// "" empty) - the same strings Save writes, so a headless test can round-trip a layout.</summary>
        public static string SlotRaw(Player p, int index)
        {
            if (_loadedFor != p) Load(p);
            return index >= 0 && index < TotalSlots ? _slots[index].ToString() : "";
        }

        /// <summary>Puts content on a slot from its Save text (Content.ToString) and re-saves the bars.</summary>
        public static void SetSlotRaw(Player p, int index, string raw)
        {
            if (_loadedFor != p) Load(p);
            if (index < 0 || index >= TotalSlots) return;
            _slots[index] = Content.Parse(raw ?? "");
            Save(p);
        }

        /// <summary>Prefab names of every item slot on the action bars for this player (for highlighting in inventory).</summary>
        public static HashSet<string> ItemsOnBars(Player p)
        {
            var set = new HashSet<string>();
            if (p == null) return set;
            if (_loadedFor != p) Load(p);
            // Every bar's slots count, switched on or not.
            for (int i = 0; i < _slots.Length; i++)
            {
                var s = _slots[i];
                if (s.Kind == Kind.Item && !string.IsNullOrEmpty(s.Id)) set.Add(s.Id);
            }
            return set;
        }

        /// <summary>Puts an ability on the cursor to carry to a slot (reordering).</summary>
        public static void CarryAbility(string abilityName)
        {
            // With a pad in use, a slot picker opens instead. Its text uses the same "A:" form
            // that Content.Parse reads.
            if (PadConfig.InUse) { PadSlotPicker.Open("A:" + abilityName, abilityName); return; }
            _carry = new Content { Kind = Kind.Ability, Id = abilityName };
            // -1 means not from a slot. If the cursor is taken, UpdateCarry lets an ability go
            // instead of placing it.
            _carryFrom = -1;
        }

        /// <summary>Forgets this character's layout and its placed-class flags. The layout is
        /// built again on the next load.</summary>
        public static void ResetLayout(Player p)
        {
            // The arranged mark is kept, so the rebuilt layout still counts as arranged for
            // MayAutoPlace.
            p.m_customData.Remove(KeyLayout);
            // ToList copies the keys first, since removing from the dictionary while enumerating
            // it would throw.
            foreach (string key in p.m_customData.Keys.Where(k => k.StartsWith(KeyInitPrefix)).ToList())
                p.m_customData.Remove(key);
            // The next use goes through Load, which seeds the main bar from the inventory again.
            _loadedFor = null;
        }

        /// <summary>The first empty slot on a shown bar, searching only the main bar or every
        /// bar. Returns -1 when none is free.</summary>
        private static int FirstFree(bool extraBars = false)
        {
            // The main bar is indexes 0 to 9. With extraBars the search covers 0 to 39 in bar
            // order, so the main bar is still tried first.
            int end = extraBars ? TotalSlots : SlotCount;
            for (int i = 0; i < end; i++)
                if (_slots[i].Kind == Kind.None && SlotBarOn(i)) return i;
            return -1;
        }

        /// <summary>Whether this content already sits on a shown bar.</summary>
        private static bool OnBars(Kind kind, string id)
        {
            // Content sitting only on a switched-off bar doesn't count, so Place or PlaceMount can
            // add a second copy on a shown bar.
            for (int i = 0; i < TotalSlots; i++)
                if (_slots[i].Kind == kind && _slots[i].Id == id && SlotBarOn(i)) return true;
            return false;
        }

        /// <summary>True while a panel that frees the mouse cursor is open.</summary>
        private static bool CursorFree =>
            SettingsPanel.IsOpen || InventoryGui.IsVisible() || LootPanel.IsFocused || HeroWindow.IsOpen;

        /// <summary>True during a drag and just after one ends, so the closing click isn't taken as a use.</summary>
        public static bool JustDropped => _dragging || Time.time - _dragEndedAt < 0.2f;

        /// <summary>Puts an item on a slot and uses it in a single gesture. The bar gets a
        /// copy of the item, so dragging out of the inventory adds to the bars rather than
        /// moving the item. Returns false if the item can't be used there.</summary>
        public static bool PutAndUse(Player p, ItemDrop.ItemData item, int index)
        {
            if (p == null || item?.m_dropPrefab == null || !Allowed(item)) return false;
            if (_loadedFor != p) Load(p);
            // Save, so this placement doesn't mark the layout as arranged.
            _slots[index] = new Content { Kind = Kind.Item, Id = item.m_dropPrefab.name };
            Save(p);
            Activate(p, index);
            return true;
        }

        /// <summary>Left-button press on an item in the inventory: the same press-then-drag as
        /// an ability in the spellbook.</summary>
        public static void PressItem(ItemDrop.ItemData item)
        {
            // Only Allowed items start a press, so a weapon can't be dragged from the inventory to
            // the bars this way.
            if (item?.m_dropPrefab == null || !Allowed(item)) return;
            _press = new Content { Kind = Kind.Item, Id = item.m_dropPrefab.name };
            _pressFrom = -1;
            _pressAt = ZInput.pointerPosition;
        }

        /// <summary>Puts a mount on the cursor to carry to a slot (reordering).</summary>
        public static void CarryMount(string id)
        {
            if (PadConfig.InUse)
            {
                PadSlotPicker.Open("M:" + id,
                    id == "hearthstone" ? "Hearthstone"
                    : Mounts.MountCatalog.Get(id)?.Name ?? id);
                return;
            }
            _carry = new Content { Kind = Kind.Mount, Id = id };
            // As with abilities, a mount carried in this way is let go if the cursor is taken.
            _carryFrom = -1;
        }

        /// <summary>Left-button press on a mount (fires after a small movement threshold, or on mouse-up).</summary>
        public static void PressMount(string id)
        {
            if (PadConfig.InUse) return;
            _press = new Content { Kind = Kind.Mount, Id = id };
            _pressFrom = -1;
            _pressAt = ZInput.pointerPosition;
        }

        /// <summary>Left-button press on an ability in the spellbook (same press-then-drag rules as the bar).</summary>
        public static void PressAbility(string abilityName)
        {
            if (PadConfig.InUse) return;
            _press = new Content { Kind = Kind.Ability, Id = abilityName };
            _pressFrom = -1;
            _pressAt = ZInput.pointerPosition;
        }

        private static void PressSlot(int index)
        {
            // Only start a tracked drag if the slot actually has content and the cursor is free
            // (otherwise normal mouse clicks keep working and we don't fight the UI).
            if (!CursorFree || _carry != null || _slots[index].Kind == Kind.None) return;
            _press = _slots[index];
            _pressFrom = index;
            _pressAt = ZInput.pointerPosition;
        }

        /// <summary>Index of the slot under the cursor, or -1.</summary>
        private static int SlotUnderPointer()
        {
            for (int i = 0; i < Buttons.Count; i++)
                if (Buttons[i].Root.gameObject.activeInHierarchy
                    && RectTransformUtility.RectangleContainsScreenPoint(Buttons[i].Root, ZInput.pointerPosition))
                    return i;
            return -1;
        }

        private static void UpdateDrag(Player p)
        {
            // Losing the cursor drops a pending press. A drag already under way is settled by
            // UpdateCarry.
            if (!CursorFree) { _press = null; return; }
            // Read once, so the inventory drop and the bar drop see the same release.
            bool up = ZInput.GetMouseButtonUp(0);

            // An inventory drag released over a slot puts the item there if Allowed lets it in.
            var invItem = InventoryDrag.Current;
            // !_dragging keeps a bar drag that ends on this release from also taking the
            // inventory's drag item.
            if (up && invItem != null && invItem.m_dropPrefab != null && !_dragging)
            {
                int onSlot = SlotUnderPointer();
                if (onSlot >= 0 && Allowed(invItem))
                {
                    // This overwrites whatever the slot held, because an inventory drop never
                    // swaps. A drop that isn't over a slot, or that Allowed refuses, falls through
                    // and is left to the inventory.
                    _slots[onSlot] = new Content { Kind = Kind.Item, Id = invItem.m_dropPrefab.name };
                    InventoryDrag.Cancel();
                    _dragEndedAt = Time.time;      // swallow the mouse-up the inventory also sees this frame
                    SaveEdited(p);
                    return;
                }
            }

            if (_press != null && !_dragging)
            {
                if (!ZInput.GetMouseButton(0)) _press = null;                   // released without dragging
                else if (((Vector2)ZInput.pointerPosition - _pressAt).magnitude > DragThreshold)
                {
                    // The press becomes a drag once the pointer has moved more than 8 units from
                    // where it went down.
                    _dragging = true;
                    _carry = _press; _carryFrom = _pressFrom;
                    // The source slot stays empty while dragging. If the cursor is taken mid-drag,
                    // UpdateCarry can put the content back there.
                    if (_pressFrom >= 0) _slots[_pressFrom] = Content.Empty;            // lift it off the source slot
                    _press = null;
                }
            }
            if (_dragging && up)
            {
                int target = SlotUnderPointer();
                // Released away from every slot, the carried content is let go. A slot it was
                // lifted from stays empty, so dragging content off the bars removes it.
                if (target >= 0)
                {
                    var existing = _slots[target];
                    _slots[target] = _carry.Value;
                    // A drop on an occupied slot swaps only when the content came from a slot;
                    // content from outside the bars replaces what was there. A drop back on the
                    // source slot finds it empty, because it was lifted, and simply restores it.
                    if (_carryFrom >= 0 && existing.Kind != Kind.None) _slots[_carryFrom] = existing;  // swap
                }
                _carry = null;
                _carryFrom = -1;
                _dragging = false;
                // This opens the 0.2 s window in which OnSlotClicked and JustDropped ignore the
                // release's click.
                _dragEndedAt = Time.time;
                // SaveEdited marks the layout as arranged even when the drop landed nowhere.
                SaveEdited(p);
            }
        }

        private static void OnSlotClicked(int index, PointerEventData.InputButton button)
        {
            Player p = Player.m_localPlayer;
            if (p == null || !CursorFree) return;
            // A drag just ended - this mouse-up click is the tail end of it, not a separate activation.
            if (_dragging || Time.time - _dragEndedAt < 0.2f) return;
            // While the bars are being edited, clicks don't use slots.
            if (_editing) return;
            // In bind mode, a click on an extra bar's slot picks it and neither uses nor clears
            // it. Index 23 (third bar, fourth slot) stores 13. Main-bar clicks aren't taken here
            // and go on to the normal handling below.
            if (_bindMode && index >= SlotCount) { _bindSlot = index - SlotCount; return; }   // any bar's slots take keys

            if (button == PointerEventData.InputButton.Right)                                 // right-click: clear
            {
                // Right click clears even while something is carried, and what's carried stays on
                // the cursor.
                _slots[index] = Content.Empty;
                SaveEdited(p);
                return;
            }

            // The inventory has an item on the cursor. A click puts it here, the same as a drag
            // would. Only what Allowed lets in goes on the bar; weapons belong in the weapon sets.
            var inv = InventoryGui.instance;
            var carried = inv != null ? DragItem(inv) : null;
            if (carried != null && carried.m_dropPrefab != null)
            {
                if (!Allowed(carried))
                {
                    p.Message(MessageHud.MessageType.Center,
                        WeaponSets.IsSetItem(carried)
                            ? "Weapons go in your weapon sets (K), swap with " + Plugin.WeaponSwapKey.Value
                            : "Only abilities, food, consumables, tools and on-use trinkets can go on the action bar");
                    return;
                }
                // The slot takes the item by prefab name; the inventory's item stays where it is.
                _slots[index] = new Content { Kind = Kind.Item, Id = carried.m_dropPrefab.name };
                SetupDragItem.Invoke(inv, new object[] { null, null, 1 });                    // put the cursor item down
                SaveEdited(p);
                return;
            }

            if (_carry != null)
            {
                // Swap: what's carried goes here, and the slot's old content goes on the cursor.
                var existing = _slots[index];
                _slots[index] = _carry.Value;
                // An empty slot ends the carry. Otherwise the old content is carried and
                // _carryFrom points here, so UpdateCarry can return it here if this slot is
                // emptied again.
                _carry = existing.Kind != Kind.None ? existing : (Content?)null;
                _carryFrom = index;
                SaveEdited(p);
            }
            else if (_slots[index].Kind != Kind.None && !p.IsDead()) Activate(p, index);       // normal use/cast
        }

        // While carrying, the icon follows the cursor.
        private static void UpdateCarry(Player p)
        {
            // The cursor was taken while something was carried. Content lifted off a slot goes
            // back there if that slot is still empty. An item, or lifted content whose slot has
            // been refilled, goes to the first free slot on any shown bar. An ability or mount
            // carried in from outside the bars (_carryFrom -1) is let go, and so is anything that
            // finds no free slot.
            if (_carry != null && !CursorFree)
            {
                // The cursor was taken away, for example because a panel closed. Something
                // lifted off a slot goes back to that slot, an item finds a free slot, and
                // anything else is let go.
                int slot = _carryFrom < 0 && _carry.Value.Kind != Kind.Item ? -1
                    : _carryFrom >= 0 && _slots[_carryFrom].Kind == Kind.None ? _carryFrom
                    : FirstFree(extraBars: true);
                if (slot >= 0) _slots[slot] = _carry.Value;
                _carry = null;
                _carryFrom = -1;
                _dragging = false;
                // Save rather than SaveEdited, so putting content back by itself doesn't mark the
                // layout as arranged.
                Save(p);
            }
            bool show = _carry != null;
            if (_carryIcon.gameObject.activeSelf != show) _carryIcon.gameObject.SetActive(show);
            if (!show) return;
            _carryIcon.sprite = IconOf(p, _carry.Value);
            var parent = (RectTransform)_carryIcon.rectTransform.parent;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, ZInput.pointerPosition, null, out Vector2 lp);
            // lp is measured from the parent's pivot. Subtracting rect.min measures it from the
            // bottom-left corner instead, where the icon's anchor sits.
            _carryIcon.rectTransform.anchoredPosition = lp - parent.rect.min;
            // Drawn after everything else on the canvas.
            _carryIcon.transform.SetAsLastSibling();
        }

        private static void Activate(Player p, int index)
        {
            // Abilities are found only in the current class. One from another class gives a
            // message instead of being used.
            Content c = _slots[index];
            if (c.Kind == Kind.Ability)
            {
                var cls = ClassRegistry.Of(p);
                var ability = cls?.Abilities.FirstOrDefault(x => x.Name == c.Id);
                if (ability != null) AbilityRunner.TryUse(p, ability);
                else p.Message(MessageHud.MessageType.TopLeft, c.Id + " isn't one of your class's abilities");
                return;
            }
            if (c.Kind == Kind.Item)
            {
                var item = FindItem(p, c.Id);
                if (item == null) { p.Message(MessageHud.MessageType.TopLeft, "You don't have that item"); return; }
                // These checks run in order, so an on-use item, a wand, or an arrow while quivers
                // are on never reaches UseItem.
                if (Specials.HasOnUse(item))      { Specials.UseOnUse(p, item); return; }
                if (Wands.IsWand(item)) { Wands.Toggle(p); return; }
                if (Quivers.IsArrow(item) && Quivers.Enabled) { Quivers.SelectPrefab(p, c.Id); return; }
                // A broken item gets its own message instead of Valheim's generic refusal.
                if (!item.m_equipped && WeaponSets.Broken(item))
                {
                    p.Message(MessageHud.MessageType.Center,
                        Localization.instance.Localize(item.m_shared.m_name) + " is broken. Repair it at a smith.");
                    return;
                }
                ((Humanoid)p).UseItem(((Humanoid)p).GetInventory(), item, false);   // Wear/take off armor, drink a potion, open a box
                return;
            }
            // The id "hearthstone" is handled before the mount catalog is asked.
            if (c.Kind == Kind.Mount && c.Id == "hearthstone")
            {
                Hearthstone.Use(); return;
            }
            if (c.Kind == Kind.Mount)
            {
                Mounts.MountClient.Toggle(Mounts.MountCatalog.Get(c.Id)); return;
            }
        }

        /// <summary>
        /// The inventory item a slot stands for, by prefab name.
        /// </summary>
        private static ItemDrop.ItemData FindItem(Player p, string prefab)
        {
            // Wands: the worn one first, else any copy.
            if (CasterWeapons.IsWandPrefab(prefab))
                return Wands.Worn(p) ?? p.GetInventory().GetAllItems().FirstOrDefault(
                    i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
            // On-use items: one worn in a trinket slot first, then any copy.
            ItemDrop.ItemData carried = null;
            // Among on-use copies, the first one worn in Trinket1 or Trinket2 wins at once;
            // otherwise the first copy met is used.
            foreach (var i in p.GetInventory().GetAllItems().Where(
                i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab && Specials.HasOnUse(i)))
            {
                if (i.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out string q) && (q == "Trinket1" || q == "Trinket2")) return i;
                carried ??= i;
            }
            if (carried != null) return carried;
            // For everything else, take an equipped and unbroken copy first. After that take
            // any unbroken copy, then an equipped one, then whatever is there.
            ItemDrop.ItemData equipped = null, usable = null, any = null;
            // Preference order: an equipped unbroken copy, returned at once; then the first
            // unbroken copy; then the last equipped broken one; then the first copy. A broken
            // equipped pickaxe with an unbroken spare in the bag gives the spare.
            foreach (var i in p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab))
            {
                bool broken = WeaponSets.Broken(i);
                if (i.m_equipped && !broken) return i;
                if (i.m_equipped) equipped = i;
                if (usable == null && !broken) usable = i;
                any ??= i;
            }
            // This is null when no copy with that prefab name is carried. Activate then says so,
            // and Draw dims the slot.
            return usable ?? equipped ?? any;
        }

        public static ItemDrop.ItemData TestFindItem(Player p, string prefab) => FindItem(p, prefab);

        private static Sprite IconOf(Player p, Content c)
        {
            if (c.Kind == Kind.None) return null;
            if (c.Kind == Kind.Ability) return Icons.Ability(c.Id);
            if (c.Kind == Kind.Mount && c.Id == "hearthstone") return Hearthstone.Icon();
            if (c.Kind == Kind.Mount) return Mounts.MountCatalog.Icon(Mounts.MountCatalog.Get(c.Id));
            var prefab = c.Id == null ? null : ObjectDB.instance?.GetItemPrefab(c.Id);
            if (prefab is null) return null;
            return prefab.GetComponent<ItemDrop>().m_itemData.GetIcon();
        }

        // ---------------- Tick ----------------

        public static void Tick()
        {
            if (_root == null) return;
            Player p = Player.m_localPlayer;
            // Also hides while the player has hidden the HUD.
            bool ingame = p != null && Hud.instance != null && !Hud.IsUserHidden();
            if (_root.gameObject.activeSelf != ingame) _root.gameObject.SetActive(ingame);
            // HideExtras also leaves edit mode. The carry icon is hidden, but _carry is kept.
            if (!ingame) { HideExtras(); if (_carryIcon != null) _carryIcon.gameObject.SetActive(false); return; }
            // _loadedFor is compared by reference, so a different Player object reloads the
            // layout.
            if (_loadedFor != p) Load(p);
            // This runs every frame, but the per-class flag makes it return at once after the
            // first time. A change of class places the new class's abilities.
            EnsureClassAbilities(p);
            // The extra bars are shown, laid out and, while being edited, dragged.
            TickExtras();
            // UpdateBinding runs before the key loop, and that loop is skipped while bind mode is
            // on, so a key bound on this frame is never also used. Bind mode stays on after a key
            // is bound and ends only through EndBinding.
            if (_bindMode) UpdateBinding();
            // Only activate while playing (no panel/inventory/chat modal in the way)
            KeyCode fired = KeyCode.None;
            if (AbilityRunner.CanTakeInput() && !p.IsDead() && !_bindMode && !_editing)
            {
                // Each extra bar's slot fires on its own key, and the modifiers must match
                // exactly. The highest bar goes first.
                for (int bar = BarCount - 1; bar >= 1; bar--)
                {
                    if (!BarEnabled(bar)) continue;
                    for (int i = 0; i < SlotCount; i++)
                    {
                        var bind = KeyBind.Parse(BarKeyEntries[bar][i]?.Value);
                        // fired keeps the key code of the last extra-bar slot that went off this
                        // frame. Bars are tried from the fourth down, and several extra slots fire
                        // on one frame if they share a chord.
                        if (bind.Down()) { Activate(p, bar * SlotCount + i); fired = bind.Key; }
                    }
                }
                // First bar by its own bind (a digit by default), skipping a key an extra bar just used.
                for (int i = 0; i < SlotCount; i++)
                {
                    var bind = KeyBind.Parse(BarKeyEntries[0][i]?.Value);
                    // A main-bar slot on a key an extra bar just used is skipped. Down needs the
                    // exact modifiers, so this only matters when both hold the same chord, and
                    // then only the extra bar's slot is used.
                    if (bind.Key != fired && bind.Down()) Activate(p, i);
                }
            }

            for (int i = 0; i < SlotCount; i++)
            {
                string label = Bar1KeyText(i);
                if (Buttons[i].Key.text != label) Buttons[i].Key.text = label;
            }
            WeaponSwapButton.Tick(p);
            ForsakenPowerButton.Tick(p);
            QuiverHud.Tick(p);

            // Extra bars' key labels (the slot waiting for a key in bind mode shows "?").
            for (int bar = 1; bar < BarCount; bar++)
            {
                if (!BarEnabled(bar)) continue;
                for (int i = 0; i < SlotCount; i++)
                {
                    var label = Buttons[bar * SlotCount + i].Key;
                    string text = _bindMode && _bindSlot == (bar - 1) * SlotCount + i ? "?" : BarKeyText(bar, i);
                    // The tooltip is rebuilt only when the label text changes.
                    if (label.text != text) { label.text = text; HoverTip.Add(Buttons[bar * SlotCount + i].Root, SlotTip(bar, i)); }
                }
            }

            // UpdateDrag runs before UpdateCarry, so a drop on this frame clears the carry before
            // the icon is drawn.
            UpdateDrag(p);
            UpdateCarry(p);

            int level = ProgressionData.Get(p).Level;
            var cls = ClassRegistry.Of(p);
            // Slots on switched-off bars aren't drawn. In bind mode, the outlines set after this
            // loop replace the border colours Draw has just written.
            for (int i = 0; i < Buttons.Count; i++)
                if (SlotBarOn(i)) Draw(p, Buttons[i], _slots[i], cls, level);

            // In bind mode the extra bars' slots are outlined. The slot waiting for a key is bright.
            if (_bindMode)
                for (int i = SlotCount; i < TotalSlots; i++)
                    if (SlotBarOn(i))
                        Buttons[i].Border.color = _bindSlot == (i - SlotCount) ? Theme.GoldBright : Theme.Good;
        }

        // Key capture in bind mode. Esc leaves bind mode, and Backspace or Delete clears the
        // slot that is waiting for a key.
        private static void UpdateBinding()
        {
            // Esc is checked first, so it can't be bound here.
            if (ZInput.GetKeyDown(KeyCode.Escape, false)) { EndBinding(); return; }

            // No slot is waiting for a key yet.
            if (_bindSlot < 0) return;
            // The bar and slot the waiting index names (index = (bar-1)*SlotCount + slot).
            int bar = 1 + _bindSlot / SlotCount;
            // _bindSlot counts only the extra bars' slots, ten per bar starting at the second bar.
            // For example 13 gives bar 1 + 13 / 10 = 2 (the third bar) and slot 13 % 10 = 3 (its
            // fourth slot).
            int s = _bindSlot % SlotCount;

            // Delete and Backspace clear the slot. Neither is a candidate, so neither can be bound
            // here.
            if (ZInput.GetKeyDown(KeyCode.Delete, false) || ZInput.GetKeyDown(KeyCode.Backspace, false))
            {
                SetBarKey(bar, s, default(KeyBind));
                _bindSlot = -1; return;
            }

            // Pressed sees only the candidate keys, so a lone modifier or Space can't be bound
            // here.
            var bind = KeyBind.Pressed();
            // Left and right click pick slots, so they are never bound.
            if (!bind.IsSet || bind.Key == KeyCode.Mouse0 || bind.Key == KeyCode.Mouse1) return;

            SetBarKey(bar, s, bind);
            // The slot stops waiting, but bind mode goes on, ready for another slot.
            _bindSlot = -1;
        }

        private static void Draw(Player p, Button b, Content c, ClassDef cls, int level)
        {
            // The icon is looked up only when the kind or id changes. When there is no sprite, the
            // Image is disabled.
            if (b.IconKind != c.Kind || b.IconId != c.Id)
            {
                b.IconKind = c.Kind;
                b.IconId = c.Id;
                b.Icon.sprite = IconOf(p, c);
                b.Icon.enabled = b.Icon.sprite != null;
            }

            // Item slots show the item's durability along the slot's bottom edge.
            if (c.Kind != Kind.Item) SetDurability(b, null);

            // The flash fades linearly over the 0.35 s set below. For example, 0.175 s before
            // FlashUntil it stands at 0.5.
            float flash = Mathf.Clamp01((b.FlashUntil - Time.time) / 0.35f);
            float effectFlash = 0f;                     // a pulse that beats the ready flash
            float fill = 0f, cd = 0f, glob = 0f;
            int count = -1, charges = -1;
            bool locked = false;

            if (c.Kind == Kind.Ability)
            {
                // The ability lookup is cached per slot and only redone when the content or class changes.
                if (b.AbilityClass != cls || b.AbilityId != c.Id)
                {
                    b.AbilityClass = cls;
                    b.AbilityId = c.Id;
                    b.Ability = cls?.Abilities.FirstOrDefault(x => x.Name == c.Id);
                }
                AbilityDef ability = b.Ability;
                if (ability == null)
                {
                    // Belongs to another class: dimmed and empty, can't be used.
                    b.Icon.color = Dimmed;
                    b.Border.color = Theme.TabRimIdle;
                    SetFlash(b, 0f);
                    b.WasReady = true;
                    b.Sweep.fillAmount = 0f;
                    SetTexts(b, 0f, -1, -1, false);
                    return;
                }

                // An unlearned ability shows no cooldown or charges and is labelled "Train".
                locked = !Spellbook.Knows(p, ability);              // not learned yet
                float cdOwn = locked ? 0f : AbilityRunner.CooldownRemaining(ability);
                float g = !locked && AbilityRunner.OnGlobalCooldown(ability) ? AbilityRunner.GlobalCooldownRemaining : 0f;
                glob = Mathf.Max(cdOwn, g);
                // For example, an own cooldown of 0.4 s under a 1.2 s global one gives glob 1.2
                // and cd 0, so the sweep runs with no number printed. An own 5 s cooldown against
                // a 1 s global one gives glob and cd both 5.
                cd = cdOwn >= g ? cdOwn : 0f;                       // the ability's own cooldown, when it's the longer one
                bool affordable = ClassResource.Has(ability.ResourceCost) && AbilityRunner.MissingGear(p, ability) == null;
                // Readiness ignores cost and gear. A ready ability the player can't afford is
                // tinted red and keeps the idle border.
                bool ready = !locked && glob <= 0f;

                b.Icon.color = locked ? Locked : !affordable ? Unaffordable : Color.white;  // locked > no resource > ready
                // The sweep runs against whichever cooldown is showing: the ability's own, or the global one.
                float showFor = cdOwn >= g ? AbilityRunner.EffectiveCooldown(ability) : AbilityRunner.LastGlobalCooldownLength;
                // The sweep is the time left over the length of the cooldown being shown. For
                // example, 3 s left of an 8 s EffectiveCooldown fills 0.375. A zero length leaves
                // it empty instead of dividing by zero.
                fill = glob > 0f && showFor > 0f ? Mathf.Clamp01(glob / showFor) : 0f;

                // Charge count, for abilities with more than one charge.
                if (!locked && AbilityRunner.MaxCharges(ability) > 1) charges = AbilityRunner.Charges(ability);

                bool vigor = AbilityRunner.Casting != null && AbilityRunner.Casting.Ability == ability; // being cast
                b.Border.color = vigor ? Theme.GoldBright            // casting: bright gold regardless
                    : ready && affordable ? Theme.Gold               // learned, and has what it takes: ready
                    : Theme.TabRimIdle;

                // The flash starts only on the frame an ability goes from cooling down to ready.
                // WasReady starts true and is kept true for items and mounts, so a slot never
                // flashes on its first draw or just because its content changed from an item.
                if (ready && !b.WasReady) b.FlashUntil = Time.time + 0.35f;
                b.WasReady = ready;
            }
            else if (c.Kind == Kind.Item)
            {
                // Re-find the item only occasionally or when the slot's item changes; consumables and armor
                // change quantity/position between frames, so the cache expires.
                if (b.ItemId != c.Id || Time.time >= b.ItemUntil)
                {
                    b.ItemId = c.Id;
                    b.ItemUntil = Time.time + 0.25f;
                    b.Item = FindItem(p, c.Id);
                    bool stackable = b.Item != null && b.Item.m_shared.m_maxStackSize > 1;
                    b.ItemCount = stackable ? p.GetInventory().CountItems(b.Item.m_shared.m_name) : -1;
                }
                ItemDrop.ItemData item = b.Item;
                count = b.ItemCount;
                SetDurability(b, item);

                b.Icon.color = item != null ? Color.white : Missing;
                // Green ring = equipped
                b.Border.color = item != null && item.m_equipped ? Theme.Good : Theme.RimSecondary;
                b.WasReady = true;

                if (item != null && Wands.IsWand(item))
                {
                    bool shooting = item.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out string ws) && ws == "Wand";
                    bool shoot = Wands.Shooting && shooting;
                    // shimmer swings between 0 and 1 about every 1.26 s (5 radians a second), so a
                    // firing wand's pulse runs from 0.35 to 0.65 before Flash's 0.55 factor.
                    float shimmer = 0.5f + 0.5f * Mathf.Sin(Time.time * 5f);
                    // Wand states: a firing wand pulses gold, a wand worn but not firing has a
                    // green ring, and one that is only carried dims like any other item.
                    b.Border.color = shoot ? Color.Lerp(Theme.Gold, Theme.GoldBright, shimmer)
                        : shooting ? Theme.Good
                        : Theme.RimSecondary;
                    if (shoot) effectFlash = 0.35f + 0.30f * shimmer;
                    if (!shooting) b.Icon.color = Missing;
                }
                else if (item != null && Quivers.IsArrow(item) && Quivers.Enabled)
                {
                    // Quiver mode: the drawn arrow is bright gold, a kind the worn quiver loads is
                    // gold, and any other kind dims.
                    var quiver = Quivers.Worn(p);
                    // The quiver's loads are compared with the slot's prefab name.
                    bool loaded = quiver != null && System.Array.IndexOf(Quivers.Loads(quiver), c.Id) >= 0;
                    b.Border.color = Quivers.ActivePrefab(p) == c.Id ? Theme.GoldBright
                        : loaded ? Theme.Gold : Theme.RimSecondary;
                    if (!loaded) b.Icon.color = Missing;
                }
                else if (item != null && Specials.HasOnUse(item))
                {
                    // On-use trinkets: the sweep shows the cooldown, green while worn.
                    bool equipped = item.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out string slot) && slot.StartsWith("Trinket");
                    fill = Specials.OnUseCooldownFraction(item);
                    b.Border.color = equipped ? Theme.Good : Theme.RimSecondary;
                    if (!equipped) b.Icon.color = Missing;
                }
            }
            else if (c.Kind == Kind.Mount)
            {
                var mount = Mounts.MountCatalog.Get(c.Id);
                bool unlocked = mount != null && Mounts.MountClient.Owns(mount.Id)
                    && Mounts.MountClient.Tier >= mount.MinTier;
                // The mount shows as toggled while it's ridden, or while a utility ability with
                // the mount's name is being cast.
                bool toggle = mount != null && (Mounts.MountClient.RidingDef == mount
                    || (AbilityRunner.Casting != null && AbilityRunner.Casting.Ability.Utility
                        && AbilityRunner.Casting.Ability.Name == mount.Name));

                if (c.Id == "hearthstone")
                {
                    // For the hearthstone, readiness replaces the ownership test. The sweep is
                    // CooldownLeft over the cooldown length in seconds, floored at 1 s: 300 left
                    // of a 15-minute cooldown fills 300 / 900 = 0.33.
                    unlocked = Hearthstone.Ready;
                    long left = Hearthstone.CooldownLeft;
                    if (left > 0)
                        fill = Mathf.Clamp01(left / Mathf.Max(1f, Hearthstone.CooldownMinutes.Value * 60f));
                }

                b.Icon.color = unlocked ? Color.white : Missing;
                b.Border.color = toggle ? Theme.GoldBright : unlocked ? Theme.Gold : Theme.RimSecondary;
                b.WasReady = true;
            }
            else
            {
                // An empty slot only shows its outline while the cursor's free.
                b.Border.color = CursorFree ? Theme.RimSecondary : new Color(0f, 0f, 0f, 0f);
            }

            b.Sweep.fillAmount = fill;
            SetTexts(b, cd, count, charges, locked);
            SetFlash(b, flash);
            // The effect pulse overrides SetFlash's colour for this frame only. Setting ShownFlash
            // to -1 makes the next SetFlash write its own colour again even if the flash value is
            // unchanged. The scale stays as SetFlash set it.
            if (effectFlash > flash)   { b.Flash.color = new Color(1.0f, 0.9f, 0.5f, effectFlash * 0.55f); b.ShownFlash = -1f; }   // beats the ready flash this frame
        }

        /// <summary>
        /// The slot's bottom-edge durability bar. -1 hides it because there is no wear to show.
        /// -2 and -3 are the two phases of a broken item's flash, red and then clear. Any other
        /// value is the filled fraction, coloured from red through yellow to green.
        /// </summary>
        private static void SetDurability(Button b, ItemDrop.ItemData item)
        {
            float max = item != null && item.m_shared.m_useDurability ? item.GetMaxDurability() : 0f;
            // The strip is hidden when the item has no durability or is at full durability. At
            // zero durability, the sign of sin(10 t) switches between the two flash phases about
            // every 0.31 s. Otherwise it shows the fraction, e.g. 60 of 200 gives 0.3.
            float show = max <= 0f || item.m_durability >= max ? -1f
                : item.m_durability <= 0f ? Mathf.Sin(Time.time * 10f) > 0f ? -2f : -3f
                : Mathf.Clamp01(item.m_durability / max);
            // Only a changed value touches the objects. A broken item flips between -2 and -3 as
            // it flashes.
            if (show == b.ShownDurability) return;
            b.ShownDurability = show;
            var bar = b.Durability.transform.parent.gameObject;
            bool visible = show != -1f;
            if (bar.activeSelf != visible) bar.SetActive(visible);
            if (!visible) return;
            // A broken item shows a full-width strip that flashes between Bad and clear.
            b.Durability.fillAmount = show < 0f ? 1f : show;
            // Above half the colour runs from Warn to Good, and at or below half from Bad to Warn.
            // For example, 0.75 sits halfway from Warn to Good, and 0.3 is 60% of the way from Bad
            // to Warn.
            b.Durability.color = show == -2f ? Theme.Bad
                : show == -3f ? Color.clear       // flash's off phase
                : show > 0.5f ? Color.Lerp(Theme.Warn, Theme.Good, (show - 0.5f) * 2f)
                : Color.Lerp(Theme.Bad, Theme.Warn, show * 2f);
        }

        // The durability a slot shows, for tests: -1 hidden, -2/-3 flashing, or the filled fraction.
        public static float TestDurabilityShown(int index) =>
            index >= 0 && index < Buttons.Count ? Buttons[index].ShownDurability : -1f;

        // Only sets the colour and scale when the flash changes.
        private static void SetFlash(Button b, float flash)
        {
            if (flash == b.ShownFlash) return;
            b.ShownFlash = flash;
            b.Flash.color = new Color(1.0f, 0.9f, 0.5f, flash * 0.55f);
            // At its peak the ready flash also grows the slot by 8%, and it shrinks back as the
            // flash fades.
            b.Root.localScale = Vector3.one * (1f + flash * 0.08f);
        }

        private static void SetTexts(Button b, float cd, int count, int charges, bool locked)
        {
            // The cooldown is counted in tenths of a second and only formatted when that count
            // changes. From ten seconds up it shows whole seconds, below that one decimal.
            int tenths = cd <= 0f ? 0 : cd >= 10f ? Mathf.CeilToInt(cd) * 10 : Mathf.CeilToInt(cd * 10f);
            // For example, 12.3 s rounds up to 13 whole seconds, 130 tenths, and shows "13"; 3.21
            // s gives 33 tenths and shows "3.3". From ten seconds up the text changes only once a
            // second.
            if (tenths != b.CooldownTenths)
            {
                b.CooldownTenths = tenths;
                b.Cooldown.text = tenths <= 0 ? "" : cd >= 10f ? (tenths / 10).ToString() : (tenths / 10f).ToString("0.0");
            }
            // Charges ride the count corner in blue; otherwise the stack.
            int shown = charges >= 0 ? -2 - charges : count;
            // Charges are stored as -2 - charges, so they can never equal a stack count (0 and up)
            // or the hidden -1. For example, 3 charges store -5. A slot switching between charges
            // and a stack therefore always rewrites its text.
            if (shown != b.ShownCount)
            {
                b.ShownCount = shown;
                b.Count.text = charges >= 0 ? "<color=#7fccff>" + charges + "</color>" : count >= 0 ? count.ToString() : "";
            }
            if (locked != b.ShownLock)
            {
                b.ShownLock = locked;
                b.Lock.text = locked ? "Train" : "";
            }
        }


        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly MethodInfo SetupDragItem = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        #region options layout

        /// <summary>True in edit mode - the bars are movable and their keys are frozen.</summary>
        public static bool Editing => _editing;

        // An extra bar: its objects, its working layout and the config behind it.
        private sealed class Extra
        {
            public int Index;
            public RectTransform Root;       // the bar: size + drawn scale
            public RectTransform Frame;      // the edit-mode overlay over the bar
            public RectTransform Handle;     // its title and quick buttons, on the frame
            public Text Title, LockLabel;

            // The working layout; Persist writes it to config.
            public bool Vertical;            // the bar stands upright (a column) instead of lying down (a row)
            public bool Locked;              // can't be dragged until unlocked
            public ConfigEntry<bool> VerticalCfg, LockedCfg;
            public ConfigEntry<float> XCfg, YCfg, ScaleCfg;
            public bool Applied;             // first layout pass has run
            public bool AppliedVertical;
            /// <summary>
            /// AppliedCenter is in canvas units, so a resolution or canvas change that moves the
            /// centre gets applied again.
            /// </summary>
            public Vector2 AppliedCenter;    // to spot an outside resolution change
            public float AppliedScale;

            // The centre as fractions of the canvas (-1: the default place), and the drawn scale.
            public bool Custom => X >= 0f && Y >= 0f;
            /// <summary>
            /// Scale 1 and X, Y -1 until LoadWorking reads the config.
            /// </summary>
            public float X = -1f, Y = -1f, Scale = 1f;

        }
        /// <summary>
        /// Extras[0] stays null, so loops over bars start at 1.
        /// </summary>
        private static readonly Extra[] Extras = new Extra[BarCount];     // Extras[1..3]; [0] is the main bar

        private static void BindLayout(ConfigFile config)
        {
            for (int b = 1; b < BarCount; b++)
            {
                Extras[b] = new Extra { Index = b };
                var e = Extras[b];
                // Config names are one-based: bar index 1 gives "Bar2Vertical" and so on.
                string words = "Bar" + (b + 1);
                e.VerticalCfg = config.Bind("HudBars", words + "Vertical", false,
                    "The " + BarWord(b).ToLowerInvariant() + " action bar stands upright (a column) instead of lying down (a row)");
                e.LockedCfg = config.Bind("HudBars", words + "Locked", false,
                    "Lock the " + BarWord(b).ToLowerInvariant() + " action bar: it can't be dragged, turned or scaled in edit mode until unlocked");
                e.XCfg = config.Bind("HudBars", words + "X", -1f,
                    "Where the bar's centre is, as a fraction of the screen (-1: the default place, stacked "
                    + "above the main bar or in a column at the right). Options > Action bars > Move bars sets it.");
                e.YCfg = config.Bind("HudBars", words + "Y", -1f,
                    "Where the bar's centre is, as a fraction of the screen (-1: the default place, stacked "
                    + "above the main bar or in a column at the right). Options > Action bars > Move bars sets it.");
                // Clamped in config too, so a hand-edited value stays in range.
                e.ScaleCfg = config.Bind("HudBars", words + "Scale", 1f,
                    new ConfigDescription("Size of the bar, 0.5 to 1.5 (50% to 150%)",
                        new AcceptableValueRange<float>(MinScale, MaxScale)));
                var captured = e;
                // SettingChanged belongs to the whole config file, so every one of these handlers
                // runs on any change in the file: fifteen in all, for three bars with five entries
                // each. The ReferenceEquals test lets each one react only to its own entry.
                foreach (var c in new ConfigEntryBase[] { e.VerticalCfg, e.LockedCfg, e.XCfg, e.YCfg, e.ScaleCfg })
                    c.ConfigFile.SettingChanged += (_, args) =>
                    {
                        // Mid-drag the option's own event mustn't undo the drag, and our own
                        // save must not loop back through here.
                        if (_dragBar >= 0 || _persisting) return;
                        // Only the changed entry's own bar is reloaded, and never during a drag or
                        // our own Persist.
                        if (ReferenceEquals(args.ChangedSetting, c)) LoadWorking(captured);
                    };
                LoadWorking(e);
            }
        }

        /// <summary>
        /// Copies the config into the working layout. A position outside 0 to 1, or one that
        /// isn't a number, puts the bar back in its default place.
        /// </summary>
        private static void LoadWorking(Extra e)
        {
            e.Vertical = e.VerticalCfg.Value;
            e.Locked = e.LockedCfg.Value;
            e.Scale = Sane(e.ScaleCfg.Value);
            float bx = e.XCfg.Value, by = e.YCfg.Value;
            // Both fractions must be numbers from 0 to 1, or both go back to -1. X 0.5 with Y 1.2
            // puts the bar in its default place.
            bool inScreen = !float.IsNaN(bx) && !float.IsNaN(by)
                && bx >= 0f && by >= 0f && bx <= 1f && by <= 1f;
            e.X = inScreen ? bx : -1f;
            e.Y = inScreen ? by : -1f;
        }

        /// <summary>A hand-edited scale can be anything: not a number, unbounded. Keep it a number in the slider's range.</summary>
        private static float Sane(float scale) =>
            (float.IsNaN(scale) || float.IsInfinity(scale))
                ? 1f
                : Mathf.Clamp(scale, MinScale, MaxScale);

        private static bool _persisting;      // writing config (its change events are ours to ignore)

        /// <summary>Writes the working layout to config.</summary>
        private static void Persist(Extra e)
        {
            // Each write below raises the file's SettingChanged. Without this flag the handler
            // would run LoadWorking after the first write and copy the old values of the entries
            // not yet written back over the working layout, losing a new scale or position. The
            // finally clears the flag even if a write throws.
            _persisting = true;
            try
            {
                e.VerticalCfg.Value = e.Vertical;
                e.LockedCfg.Value = e.Locked;
                e.ScaleCfg.Value = e.Scale;
                // A bar without a custom place writes -1 for both coordinates.
                e.XCfg.Value = e.Custom ? e.X : -1f;
                e.YCfg.Value = e.Custom ? e.Y : -1f;
            }
            finally { _persisting = false; }
        }

        public static bool BarVertical(int bar) => Extras[bar] != null && Extras[bar].Vertical;
        public static float BarScale(int bar) => Extras[bar]?.Scale ?? 1f;
        public static bool BarLocked(int bar) => Extras[bar] != null && Extras[bar].Locked;

        /// <summary>Whether the player rearranged a bar at all (somewhere, turned or resized).</summary>
        public static bool BarMoved(int bar) => Extras[bar] != null &&
            (Extras[bar].Custom || Extras[bar].Vertical || Mathf.Abs(Extras[bar].Scale - 1f) > 0.001f);

        // An unchanged direction isn't written again.
        public static void SetBarVertical(int bar, bool vertical)
        {
            var e = Extras[bar];
            if (e == null || e.Vertical == vertical) return;
            // Turning keeps the centre, and CenterOf clamps the turned size.
            e.Vertical = vertical;
            Persist(e);
        }

        public static void SetBarScale(int bar, float scale)
        {
            var e = Extras[bar];
            if (e == null) return;
            // Rounded to steps of 0.05, so the handle's - and + move by 0.1, and a scale of 0.97
            // becomes 0.95.
            e.Scale = Mathf.Round(Sane(scale) * 20f) / 20f;
            Persist(e);
        }

        public static void CycleBarScale(int bar)
        {
            float[] steps = { 0.5f, 0.75f, 1f, 1.25f, MaxScale };
            // The next step strictly above the current scale (with 0.001 slack) is chosen,
            // wrapping to 0.5 past the top. For example, 1.1 goes to 1.25, and 1.5 goes to 0.5.
            int at = System.Array.FindIndex(steps, s => s > BarScale(bar) + 0.001f);
            SetBarScale(bar, steps[at < 0 ? 0 : at]);
        }

        public static void SetBarLocked(int bar, bool locked)
        {
            var e = Extras[bar];
            if (e == null) return;
            // Written even when unchanged.
            e.Locked = locked;
            Persist(e);
        }

        /// <summary>Moves a bar by its centre, as fractions of the screen (0-1, clamped to it).</summary>
        public static void SetBarPosition(int bar, float fx, float fy)
        {
            var e = Extras[bar];
            if (e == null) return;
            Vector2 canvas = CanvasSize();
            // Clamped with the bar's current size. For example, fx 1 on a 1920-wide canvas puts a
            // 638-wide row's centre at 1920 - 319 = 1601, stored as 0.834.
            Vector2 c = ClampCenter(new Vector2(fx * canvas.x, fy * canvas.y), BarSize(e), canvas);
            e.X = c.x / canvas.x; e.Y = c.y / canvas.y;
            Persist(e);
        }

        /// <summary>Put a bar back where a fresh character finds it: the default stack, 100%, horizontal.</summary>
        public static void ResetBarLayout(int bar)
        {
            var e = Extras[bar];
            if (e == null) return;
            // A reset also unlocks. The bar's on switch and keys are kept.
            e.Vertical = false;
            e.Locked = false;
            e.Scale = 1f;
            e.X = e.Y = -1f;
            Persist(e);
        }

        /// <summary>A short text that changes whenever any bar's shown layout or edit mode does.</summary>
        public static string LayoutSignature()
        {
            var sb = new System.Text.StringBuilder();
            for (int bar = 0; bar < BarCount; bar++)
            {
                sb.Append(BarEnabled(bar)).Append(':');
                var e = Extras[bar];
                // Extras[0] is null, so the main bar adds only its on flag.
                if (e != null) sb.Append(e.Vertical).Append(e.Locked).Append(e.Scale).Append(e.Custom);
                sb.Append('|');
            }
            return sb.Append(_editing).ToString();
        }

        private static Vector2 CanvasSize()
        {
            var canvas = UiKit.Canvas as RectTransform;
            // Falls back to 1920 by 1080 while the canvas is missing or not yet laid out (width 1
            // or less).
            return canvas != null && canvas.rect.width > 1f ? canvas.rect.size : new Vector2(1920f, 1080f);
        }

        private static float BarThickness => SlotSize + BarPad * 2f;

        private static Vector2 UnscaledSize(bool vertical) =>
            vertical ? new Vector2(BarThickness, Width) : new Vector2(Width, BarThickness);

        private static Vector2 BarSize(Extra e) => UnscaledSize(e.Vertical) * e.Scale;

        private static Vector2 SlotPos(bool vertical, int i)
        {
            float along = BarPad + SlotSize / 2f + i * (SlotSize + Gap);
            // A column puts the first slot at the top: its centre is at y 598 and the tenth's at
            // 40, since y grows upward.
            return vertical ? new Vector2(BarThickness / 2f, Width - along) : new Vector2(along, BarThickness / 2f);
        }

        /// <summary>Keeps a bar of this size wholly on the canvas (centred if it can't fit).</summary>
        private static Vector2 ClampCenter(Vector2 c, Vector2 size, Vector2 canvas)
        {
            float hx = size.x / 2f, hy = size.y / 2f;
            // A bar wider or taller than the canvas is centred on that axis. For example, a
            // 638-wide row with centre x 100 on a 1920 canvas moves to 319.
            c.x = size.x >= canvas.x ? canvas.x / 2f : Mathf.Clamp(c.x, hx, canvas.x - hx);
            c.y = size.y >= canvas.y ? canvas.y / 2f : Mathf.Clamp(c.y, hy, canvas.y - hy);
            return c;
        }

        /// <summary>
        /// Where a bar sits when it has never been placed. A row is stacked above the main bar
        /// and the earlier rows. A column stands at the right edge, left of the earlier columns.
        /// </summary>
        private static Vector2 DefaultCenter(int bar, Vector2 canvas)
        {
            // Rows start 6 units above the main bar's top, 36 + 80 + 6 = 122. Columns start 16
            // units in from the right edge.
            float y = BottomY + BarThickness + StackGap;
            float x = canvas.x - 16f;
            for (int b = 1; b <= bar; b++)
            {
                var e = Extras[b];
                Vector2 size = BarSize(e);
                // Earlier bars that are off or placed by the player take no room in the stack. The
                // bar itself is never skipped.
                if (b != bar && (!BarEnabled(b) || e.Custom)) continue;
                if (e.Vertical)
                {
                    // A column at scale 1 on a 1920 canvas centres at x 1904 - 40 = 1864, at mid
                    // height.
                    if (b == bar) return new Vector2(x - size.x / 2f, canvas.y / 2f);
                    x -= size.x + StackGap;
                }
                else
                {
                    // With two rows at scale 1, the second action bar centres at y 122 + 40 = 162
                    // and the third, above it, at 122 + 86 + 40 = 248.
                    if (b == bar) return new Vector2(canvas.x / 2f, y + size.y / 2f);
                    y += size.y + StackGap;
                }
            }
            // Only reached for a bar index below 1.
            return canvas / 2f;
        }

        private static Vector2 CenterOf(int bar, Vector2 canvas)
        {
            var e = Extras[bar];
            // Both a custom place and a default place are clamped onto the canvas.
            return ClampCenter(e.Custom ? new Vector2(e.X * canvas.x, e.Y * canvas.y) : DefaultCenter(bar, canvas),
                BarSize(e), canvas);
        }

        private static void BuildExtra(Transform canvas, int bar)
        {
            var e = Extras[bar];
            if (e == null) return;
            // A rebuilt bar must be laid out again. Its edit frame is built anew on the next edit.
            e.Applied = false;
            e.Frame = e.Handle = null;
            e.Root = UiKit.Rect("ValheimMMO_ActionBar" + (bar + 1), canvas, Vector2.zero, Vector2.zero,
                UnscaledSize(false), new Vector2(0.5f, 0.5f));
            UiKit.Plate(e.Root, 0.9f, true);
            for (int s = 0; s < SlotCount; s++)
            {
                // bar * SlotCount + s is the global index this button takes in Buttons.
                var button = BuildButton(e.Root, SlotPos(false, s), bar * SlotCount + s);
                Buttons.Add(button);
                HoverTip.Add(button.Root, SlotTip(bar, s));
            }
            // Stays off until TickExtras finds its bar switched on.
            e.Root.gameObject.SetActive(false);
        }

        private static string SlotTip(int bar, int slot)
        {
            string key = KeyBind.Parse(BarKey(bar, slot)).Long;
            return BarWord(bar) + " action bar, slot " + (slot + 1) + "\n"
                + (key.Length > 0 ? "Key: " + key + "\n" : "No key yet: Esc > ValheimMMO Keybinds.\n")
                + "Drag an ability or item here; right-click clears it.";
        }

        /// <summary>Applies a bar's direction, place and scale, each only when it changed.</summary>
        private static void ApplyLayout(int bar)
        {
            var e = Extras[bar];
            Vector2 canvas = CanvasSize();
            Vector2 center = CenterOf(bar, canvas);
            if (!e.Applied || e.AppliedVertical != e.Vertical)
            {
                e.Root.sizeDelta = UnscaledSize(e.Vertical);
                for (int s = 0; s < SlotCount; s++)
                    Buttons[bar * SlotCount + s].Root.anchoredPosition = SlotPos(e.Vertical, s);
                e.AppliedVertical = e.Vertical;
            }
            if (!e.Applied || e.AppliedCenter != center)
            {
                // Zero anchors measure the position from the canvas's bottom-left, in the same
                // units as CenterOf.
                e.Root.anchorMin = e.Root.anchorMax = Vector2.zero;
                e.Root.pivot = new Vector2(0.5f, 0.5f);
                e.Root.anchoredPosition = center;
                e.AppliedCenter = center;
            }
            if (!e.Applied || e.AppliedScale != e.Scale)
            {
                e.Root.localScale = Vector3.one * e.Scale;
                e.AppliedScale = e.Scale;
            }
            e.Applied = true;
        }

        private static void HideExtras()
        {
            // Otherwise an edit frame would float over a hidden bar.
            if (_editing) EndEdit();
            for (int bar = 1; bar < BarCount; bar++)
            {
                RectTransform root = Extras[bar]?.Root;
                if (root != null && root.gameObject.activeSelf) root.gameObject.SetActive(false);
            }
        }

        private static void TickExtras()
        {
            for (int bar = 1; bar < BarCount; bar++)
            {
                var e = Extras[bar];
                if (e?.Root == null) continue;
                bool on = BarEnabled(bar);
                if (e.Root.gameObject.activeSelf != on) e.Root.gameObject.SetActive(on);
                // Only shown bars are laid out. A switched-off bar keeps its last layout until
                // it's on again.
                if (on) ApplyLayout(bar);
            }
            if (_editing) EditTick();
        }

        #endregion

        #region options layout - edit mode

        private static bool _editing;
        private static int _dragBar = -1;      // bar being dragged in edit mode (-1 none)
        private static Vector2 _dragFrom, _dragCenter;
        private static bool _padHidden;           // hidden for the pad's own view

        /// <summary>Enters edit mode, where the shown extra bars can be dragged. False when there's no bar to edit.</summary>
        public static bool StartEdit()
        {
            if (UiKit.Canvas == null) return false;
            bool any = false;
            for (int bar = 1; bar < BarCount; bar++)
                any |= BarEnabled(bar) && Extras[bar]?.Root != null;
            if (!any) return false;
            _editing = true;
            _dragBar = -1;
            // Binding and editing never run together.
            EndBinding();
            for (int bar = 1; bar < BarCount; bar++)
                if (BarEnabled(bar) && Extras[bar].Frame == null) BuildFrame(bar);
            Plugin.Log.LogInfo("Action bars: edit mode on");
            return true;
        }

        /// <summary>Leaves edit mode, saving a drag in progress.</summary>
        public static void EndEdit()
        {
            if (!_editing) return;
            _editing = false;
            // DragTo changes only the working layout, and the config is written on release, so a
            // drag under way is saved here.
            if (_dragBar >= 0) Persist(Extras[_dragBar]);
            _dragBar = -1;
            for (int bar = 1; bar < BarCount; bar++)
                if (Extras[bar]?.Frame != null) Extras[bar].Frame.gameObject.SetActive(false);
            Plugin.Log.LogInfo("Action bars: edit mode off, layout saved");
        }

        private static void BuildFrame(int bar)
        {
            var e = Extras[bar];
            Transform canvas = UiKit.Canvas;
            // The frame is a sibling of the bar, not its child, so the bar's scale doesn't apply
            // to it; EditTick sizes it to the scaled bar.
            e.Frame = UiKit.Rect("ValheimMMO_ActionBarEdit" + (bar + 1), canvas, Vector2.zero, Vector2.zero,
                new Vector2(100f, 100f), new Vector2(0.5f, 0.5f));
            UiKit.Img(UiKit.Stretch("Tint", e.Frame, 0f), null,
                new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0.1f), true).raycastTarget = true;
            var rim = UiKit.Img(UiKit.Stretch("Rim", e.Frame, -1f), KitSprites.ButtonRim, Theme.Gold, true);
            rim.fillCenter = false;
            rim.raycastTarget = false;

            // The handle hangs above the frame (top anchor, bottom pivot). EditTick moves it below
            // when there's no room.
            e.Handle = UiKit.Rect("Handle", e.Frame, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(392f, HandleH),
                new Vector2(0.5f, 0f));
            UiKit.Img(UiKit.Stretch("Face", e.Handle, 1f), KitSprites.ButtonFace, Theme.FacePrimary, true).raycastTarget = true;
            e.Title = UiKit.Fill(e.Handle, BarWord(bar) + " bar", TextStyle.Caption, Theme.Text, TextAnchor.MiddleLeft,
                10f, 0f, 322f, 0f);
            UiKit.OneLine(e.Title, 4);

            // Buttons run from x 78: Lock 78-140, Turn 144-198, - 202-232, + 236-266, Reset
            // 270-328, Done 332-390, all inside the 392-wide handle.
            float x = 78f;
            AddHandleButton(e, "Lock", ref x, 62f, () => SetBarLocked(bar, !Extras[bar].Locked),
                "Locked: the bar can't be dragged, turned or scaled until unlocked.", true);
            AddHandleButton(e, "Turn", ref x, 54f, () =>
                {
                    // A locked bar ignores Turn, - and +. Lock and Reset still work, and Reset
                    // unlocks.
                    if (!Extras[bar].Locked) SetBarVertical(bar, !Extras[bar].Vertical);
                }, "Turn the bar between a row and a column.", false);
            AddHandleButton(e, "-", ref x, HandleH, () =>
                {
                    if (!Extras[bar].Locked) SetBarScale(bar, Extras[bar].Scale - 0.1f);
                }, "Smaller (down to 50%).", false);
            AddHandleButton(e, "+", ref x, HandleH, () =>
                {
                    if (!Extras[bar].Locked) SetBarScale(bar, Extras[bar].Scale + 0.1f);
                }, "Larger (up to 150%).", false);
            AddHandleButton(e, "Reset", ref x, 58f, () => ResetBarLayout(bar),
                "Back to the default place, size and direction.", false);
            AddHandleButton(e, "Done", ref x, 58f, EndEdit,
                "Save the layout and leave edit mode (Esc does the same).", false);
            e.Frame.SetAsLastSibling();
        }

        private static void AddHandleButton(Extra e, string label, ref float x, float width, System.Action action, string tip, bool isLock)
        {
            var button = UiKit.Button(e.Handle, label,
                isLock ? ButtonKind.Secondary : label == "Done" ? ButtonKind.Primary : ButtonKind.Secondary,
                new Vector2(0f, 0.5f), new Vector2(x + width / 2f, 0f), width, action, true, true);
            HoverTip.Add((RectTransform)button.transform, tip);
            if (isLock) e.LockLabel = button.GetComponentInChildren<Text>();
            x += width + 4f;
        }

        /// <summary>The camera a RectTransform's canvas draws with (null for an overlay canvas).</summary>
        private static Camera CamOf(RectTransform rt)
        {
            Canvas canvas = rt != null ? rt.GetComponentInParent<Canvas>() : null;
            canvas = canvas != null ? canvas.rootCanvas : null;
            // An overlay canvas needs a null camera for the screen-point tests.
            return canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        }

        private static void EditTick()
        {
            if (UiKit.EscPressed() || Player.m_localPlayer == null) { EndEdit(); return; }
            Vector2 canvas = CanvasSize();
            for (int bar = 1; bar < BarCount; bar++)
            {
                var e = Extras[bar];
                bool on = BarEnabled(bar) && e.Root != null;
                if (on && e.Frame == null) BuildFrame(bar);
                if (e.Frame == null) continue;
                if (e.Frame.gameObject.activeSelf != on) e.Frame.gameObject.SetActive(on);
                if (!on) continue;

                Vector2 size = BarSize(e);
                Vector2 center = CenterOf(bar, canvas);
                e.Frame.anchorMin = e.Frame.anchorMax = Vector2.zero;
                e.Frame.sizeDelta = size;
                e.Frame.anchoredPosition = center;

                // The handle sits above the bar when there's room, else below it, and stays on screen sideways.
                bool above = center.y + size.y / 2f + HandleH <= canvas.y;
                e.Handle.anchorMin = e.Handle.anchorMax = new Vector2(0.5f, above ? 1f : 0f);
                e.Handle.pivot = new Vector2(0.5f, above ? 0f : 1f);
                float w = e.Handle.sizeDelta.x;
                // This keeps the 392-wide handle on screen sideways: a bar centred at x 100 gets
                // dx = 196 - 100 = 96. The Max covers a canvas narrower than the handle.
                float dx = Mathf.Clamp(center.x, w / 2f, Mathf.Max(w / 2f, canvas.x - w / 2f)) - center.x;
                e.Handle.anchoredPosition = new Vector2(dx, 0f);

                string lockText = e.Locked ? "Unlock" : "Lock";
                if (e.LockLabel != null && e.LockLabel.text != lockText) e.LockLabel.text = lockText;
                string title = BarWord(bar) + " bar" + (e.Locked ? " (locked)" : "  -  drag to move");
                if (e.Title.text != title) e.Title.text = title;
                // Frames go to the end in bar order, so the fourth bar's frame is drawn on top,
                // matching Mouse, which tries the highest bar first.
                e.Frame.SetAsLastSibling();
            }
            Mouse(canvas);
        }

        private static bool OverHandleButton(Extra e, Vector2 p)
        {
            foreach (var button in e.Handle.GetComponentsInChildren<UnityEngine.UI.Button>())
                if (RectTransformUtility.RectangleContainsScreenPoint((RectTransform)button.transform, p, CamOf(e.Frame)))
                    return true;
            return false;
        }

        // Edit-mode dragging: press on a bar's frame or handle (not its buttons), move, release.
        private static void Mouse(Vector2 canvas)
        {
            Vector2 pointer = ZInput.pointerPosition;
            // The highest bar is tried first, so the frame drawn on top takes the press. Locked
            // bars are never picked up.
            if (ZInput.GetKeyDown(KeyCode.Mouse0, true))
                for (int bar = BarCount - 1; bar >= 1; bar--)
                {
                    var e = Extras[bar];
                    if (e.Frame == null || !e.Frame.gameObject.activeSelf || e.Locked) continue;
                    Camera cam = CamOf(e.Frame);
                    if ((RectTransformUtility.RectangleContainsScreenPoint(e.Frame, pointer, cam)
                         || RectTransformUtility.RectangleContainsScreenPoint(e.Handle, pointer, cam))
                        && !OverHandleButton(e, pointer))
                    {
                        _dragBar = bar;
                        _dragFrom = pointer;
                        _dragCenter = CenterOf(bar, canvas);
                        break;
                    }
                }
            if (_dragBar < 0) return;
            // The release is handled on the first frame the button is no longer held, and the bar
            // is saved then.
            if (!ZInput.GetKey(KeyCode.Mouse0, true))
            {
                var dragged = Extras[_dragBar];
                _dragBar = -1;
                Persist(dragged);
                return;
            }
            // Holding Alt drags without snapping.
            DragTo(_dragBar, _dragCenter + (pointer - _dragFrom) / PixelsPerUnit(canvas),
                !ZInput.GetKey(KeyCode.LeftAlt, true) && !ZInput.GetKey(KeyCode.RightAlt, true));
        }

        /// <summary>
        /// Screen pixels per canvas unit. For example, a 2560-pixel screen on a 1920 canvas gives
        /// 1.33, so a 40-pixel move is 30 units. The floor of 0.01 avoids dividing by zero.
        /// </summary>
        private static float PixelsPerUnit(Vector2 canvas) => Mathf.Max(0.01f, Screen.width / canvas.x);

        private static void DragTo(int bar, Vector2 c, bool snap)
        {
            var e = Extras[bar];
            Vector2 canvas = CanvasSize();
            Vector2 size = BarSize(e);
            // Snapping comes before clamping, so the canvas edges always win.
            if (snap) c += SnapDelta(bar, c, size, canvas);
            c = ClampCenter(c, size, canvas);
            e.X = c.x / canvas.x;
            e.Y = c.y / canvas.y;
        }

        /// <summary>How far to nudge a dragged bar so it lines up with the screen or another bar.</summary>
        private static Vector2 SnapDelta(int bar, Vector2 c, Vector2 size, Vector2 canvas)
        {
            var xs = new List<Vector2>();
            var ys = new List<Vector2>();
            // Each span is stored as (low, high) in a Vector2.
            void Add(Vector2 oc, Vector2 os)
            {
                xs.Add(new Vector2(oc.x - os.x / 2f, oc.x + os.x / 2f));
                ys.Add(new Vector2(oc.y - os.y / 2f, oc.y + os.y / 2f));
            }
            // The main bar is always a target, centred at y 36 + 40 = 76 with its 638 by 80 size.
            Add(new Vector2(canvas.x / 2f, BottomY + BarThickness / 2f), new Vector2(Width, BarThickness));
            for (int b = 1; b < BarCount; b++)
                if (b != bar && BarEnabled(b) && Extras[b].Root != null)
                    Add(CenterOf(b, canvas), BarSize(Extras[b]));
            // Each axis snaps on its own against every bar, whether or not the bars overlap on the
            // other axis.
            return new Vector2(
                SnapAxis(c.x - size.x / 2f, c.x + size.x / 2f, xs, canvas.x),
                SnapAxis(c.y - size.y / 2f, c.y + size.y / 2f, ys, canvas.y));
        }

        /// <summary>The smallest shift within the snap tolerance that puts an edge or the middle
        /// on the screen's edges, middle, or another bar's edges, middle or stacking gap.</summary>
        private static float SnapAxis(float lo, float hi, List<Vector2> others, float length)
        {
            float best = 0f;
            // Only shifts within SnapTolerance (10 units, plus 0.001 slack) count. On a tie, the
            // first one tried wins.
            float bestAbs = SnapTolerance + 0.001f;
            void Try(float mine, float target)
            {
                float d = target - mine;
                if (Mathf.Abs(d) < bestAbs)
                {
                    bestAbs = Mathf.Abs(d);
                    best = d;
                }
            }
            float mid = (lo + hi) / 2f;
            Try(lo, 0f);
            Try(hi, length);
            Try(mid, length / 2f);
            foreach (Vector2 o in others)
            {
                Try(lo, o.x);
                Try(hi, o.y);
                Try(mid, (o.x + o.y) / 2f);
                // Stacking targets put my low edge 6 units past another bar's high edge, or my
                // high edge 6 units short of its low edge. For example, a bar whose bottom is at
                // 128, above a top at 116, moves down 6 to 122.
                Try(lo, o.y + StackGap);
                Try(hi, o.x - StackGap);
            }
            return best;
        }

        public static void SetPadHidden(bool hidden)
        {
            // A repeated show is skipped, but a hide is always applied again.
            if (_padHidden == hidden && !hidden) return;        // already shown
            _padHidden = hidden;
            Hide(_root, hidden);
            for (int bar = 1; bar < BarCount; bar++)
                Hide(Extras[bar]?.Root, hidden);
        }
        public static bool PadHidden => _padHidden;

        /// <summary>The HUD canvas the action bars live under (for the flow HUD editor to mount on the same canvas).</summary>
        public static Transform HudParent => _root != null ? _root.parent : null;

        // Hidden by alpha rather than SetActive, so the bar stays the same live object and
        // showing it again doesn't rebuild anything.
        private static void Hide(RectTransform rt, bool hidden)
        {
            if (rt == null) return;
            // The CanvasGroup is added on first use and kept.
            var cg = rt.GetComponent<CanvasGroup>() ?? rt.gameObject.AddComponent<CanvasGroup>();
            float a = hidden ? 0f : 1f;
            if (cg.alpha != a) cg.alpha = a;
            if (cg.blocksRaycasts == hidden) cg.blocksRaycasts = !hidden;       // a hidden bar can't be clicked
        }
        #endregion


        #region play-testing hooks

        /// <summary>The slot the pad last used (-1: none).</summary>
        public static int PadLastUsed { get; set; } = -1;

        private static Rect ScreenRectOf(RectTransform rt)
        {
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            // Min and max of opposite corners, so the rect comes out right whatever order the
            // corners are in.
            return Rect.MinMaxRect(Mathf.Min(corners[0].x, corners[2].x), Mathf.Min(corners[0].y, corners[2].y),
                Mathf.Max(corners[0].x, corners[2].x), Mathf.Max(corners[0].y, corners[2].y));
        }

        /// <summary>A bar's state for headless checks: switches, layout, config, screen rect, keys and slots.</summary>
        public static object BarState(int bar)
        {
            Extra e = bar > 0 && bar < BarCount ? Extras[bar] : null;
            RectTransform rt = bar == 0 ? _root : e?.Root;
            Rect rect = rt != null ? ScreenRectOf(rt) : default(Rect);
            bool visible = rt != null && rt.gameObject.activeInHierarchy;
            // Bar is one-based here, as in the config names.
            return new
            {
                Bar = bar + 1,
                Enabled = BarEnabled(bar),
                Visible = visible,
                Vertical = e != null && e.Vertical,
                Scale = e != null ? e.Scale : 1f,
                Locked = e != null && e.Locked,
                Custom = e != null && e.Custom,
                Config = e == null ? null : new[] { e.XCfg.Value, e.YCfg.Value, e.ScaleCfg.Value },
                ScreenRect = visible
                    ? new[] { Mathf.Round(rect.xMin), Mathf.Round(rect.yMin), Mathf.Round(rect.width), Mathf.Round(rect.height) }
                    : null,
                OnScreen = visible && rect.xMin >= -1f && rect.yMin >= -1f
                    && rect.xMax <= Screen.width + 1f && rect.yMax <= Screen.height + 1f,
                Keys = KeysOf(bar),
                DefaultKeys = DefaultKeysOf(bar),
                Slots = SlotsOf(bar),
                Editing = _editing,
                Framed = e != null && e.Frame != null && e.Frame.gameObject.activeSelf,
                ScreenSize = new[] { Screen.width, Screen.height }
            };
        }

        private static string[] DefaultKeysOf(int bar)
        {
            var keys = new string[SlotCount];
            for (int s = 0; s < SlotCount; s++)
                keys[s] = bar < 0 || bar >= BarCount ? "" : BarKeyEntries[bar][s]?.DefaultValue as string ?? "";
            return keys;
        }

        private static string[] KeysOf(int bar)
        {
            var keys = new string[SlotCount];
            for (int s = 0; s < SlotCount; s++)
                keys[s] = BarKey(bar, s);
            return keys;
        }

        private static string[] SlotsOf(int bar)
        {
            var slots = new string[SlotCount];
            for (int s = 0; s < SlotCount; s++)
                slots[s] = _slots[bar * SlotCount + s].ToString();
            return slots;
        }

        /// <summary>Drags a bar by a screen-pixel offset in edit mode and saves it. False if it can't be dragged.</summary>
        public static bool TestDrag(int bar, float dx, float dy, bool snap)
        {
            if (!_editing || bar < 1 || bar >= BarCount || Extras[bar].Locked || !BarEnabled(bar)) return false;
            Vector2 canvas = CanvasSize();
            // dx and dy are screen pixels, converted to canvas units as in a mouse drag, and the
            // result is saved at once.
            DragTo(bar, CenterOf(bar, canvas) + new Vector2(dx, dy) / PixelsPerUnit(canvas), snap);
            Persist(Extras[bar]);
            return true;
        }

        /// <summary>The key label a slot shows, or null for a slot that doesn't exist.</summary>
        public static string TestKeyLabel(int bar, int slot) =>
            bar >= 0 && bar < BarCount && slot >= 0 && slot < SlotCount ? Buttons[bar * SlotCount + slot].Key.text : null;

        /// <summary>Uses a slot as its key would. False if the bar is off or the slot doesn't exist.</summary>
        public static bool TestActivate(Player p, int bar, int slot)
        {
            if (p == null || !BarEnabled(bar) || slot < 0 || slot >= SlotCount) return false;
            if (_loadedFor != p) Load(p);
            Activate(p, bar * SlotCount + slot);
            return true;
        }

        /// <summary>What a slot looks like, for the pad's own view of the bars.</summary>
        public sealed class SlotLook
        {
            public bool Filled;
            public bool Ability;
            public bool BarOn;
            public string Id;
            public Sprite Icon;
            public float Sweep;
            public Color IconColor = Color.white;
            public Color Border = Color.white;
            public string Cooldown = "";
            public string Count = "";
        }

        /// <summary>Fills in how a slot currently looks. False for a slot that doesn't exist.</summary>
        public static bool PadLook(int index, SlotLook look)
        {
            // Buttons may hold fewer than TotalSlots entries, as before Create has run, hence both
            // bounds.
            if (index < 0 || index >= Buttons.Count || index >= TotalSlots || look == null) return false;
            var b = Buttons[index];
            var c = _slots[index];
            look.Filled = c.Kind != Kind.None;
            look.Ability = c.Kind == Kind.Ability;
            look.Id = c.Id;
            look.BarOn = SlotBarOn(index);
            look.Icon = b.Icon != null && b.Icon.enabled ? b.Icon.sprite : null;
            look.IconColor = b.Icon != null ? b.Icon.color : Color.white;
            look.Border = b.Border != null ? b.Border.color : Color.white;
            look.Sweep = b.Sweep != null ? b.Sweep.fillAmount : 0f;
            // Text is reported only while it's shown.
            look.Cooldown = b.Cooldown != null && b.Cooldown.gameObject.activeInHierarchy ? b.Cooldown.text : "";
            look.Count = b.Count != null && b.Count.gameObject.activeInHierarchy ? b.Count.text : "";
            return true;
        }

        /// <summary>Uses a slot from the pad. False when nothing could be used.</summary>
        public static bool PadActivate(int index)
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || _bindMode || _editing || index < 0 || index >= TotalSlots) return false;
            if (_slots[index].Kind == Kind.None || !AbilityRunner.CanTakeInput()) return false;
            // PadLastUsed is set before the slot is used.
            PadLastUsed = index;
            Activate(p, index);
            return true;
        }

        #endregion

    }
}
