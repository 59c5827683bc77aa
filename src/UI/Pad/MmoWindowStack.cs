using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using ValheimMMO.WowHud;

namespace ValheimMMO.UI.Pad
{
    /// <summary>
    /// What ValheimMMO windows are open, in the order they opened. B closes
    /// the top one: one press per window, back towards the world.
    /// </summary>
    public static class MmoWindowStack
    {
        public sealed class Entry
        {
            public UiWindow Window;               // null: a plain ValheimMMO panel, not a UiWindow
            public string Id;
            public Action Close;
            public Func<bool> IsOpen;             // a plain panel's open test
            public UnityEngine.RectTransform Root; // where its controller navigation is scoped
            public int Opened;
            public bool Docked => Window != null && Window.Docked;
            /// <summary>
            /// A UiWindow counts while it is both alive and open. A plain panel given no IsOpen
            /// test counts until RemoveFrame drops it.
            /// </summary>
            public bool Alive => Window != null ? Window.Alive && Window.IsOpen : IsOpen == null || IsOpen();
            public string Name => Window != null ? Window.Name : Id;
        }
        // Plain ValheimMMO panels (not UiWindow): pushed by id, closed over.
        // They take B and the navigation exactly like a UiWindow.
        private static readonly List<Entry> Stack = new List<Entry>();
        private static int _order;

        /// <summary>The top window that is actually shown (a docked window
        /// does not take input, so it is never the one B acts on).</summary>
        public static Entry Top
        {
            get
            {
                Prune();
                // Walks down from the newest entry. A plain panel always qualifies. A UiWindow
                // qualifies only if it blocks input, so a docked window is skipped and the one
                // under it is returned.
                for (int i = Stack.Count - 1; i >= 0; i--)
                    if (Stack[i].Window == null || Stack[i].Window.BlocksInput) return Stack[i];
                return null;
            }
        }
        /// <summary>Any window open, docked ones included.</summary>
        public static bool Any { get { Prune(); return Stack.Count > 0; } }

        /// <summary>Open windows, bottom to top. Docked windows count.</summary>
        public static IEnumerable<Entry> Entries { get { Prune(); return Stack.ToArray(); } }

        internal static void Push(UiWindow w, Action close)
        {
            if (w == null) return;
            // Pushing a window that is already listed moves it to the top with a new Opened
            // number, so it never appears twice.
            Stack.RemoveAll(e => e.Window == w);
            Stack.Add(new Entry { Window = w, Close = close, Opened = ++_order });
        }
        internal static void Remove(UiWindow w) => Stack.RemoveAll(e => e.Window == w);

        /// <summary>Register a plain ValheimMMO panel (not a UiWindow): B
        /// closes it with Close, and the controller navigation is scoped to
        /// its Root rect. isOpen defaults to the panel still existing.</summary>
        public static void PushFrame(string id, Action close, Func<bool> isOpen = null,
            UnityEngine.RectTransform root = null)
        {
            Stack.RemoveAll(e => e.Window == null && e.Id == id);
            Stack.Add(new Entry { Id = id, Close = close, IsOpen = isOpen, Root = root, Opened = ++_order });
        }
        public static void RemoveFrame(string id) => Stack.RemoveAll(e => e.Window == null && e.Id == id);

        /// <summary>
        /// Every read prunes first, so a window closed some other way leaves the stack without a
        /// Remove call.
        /// </summary>
        private static void Prune() => Stack.RemoveAll(e => !e.Alive);

        /// <summary>B closes the window on top and is consumed.</summary>
        public static void Tick()
        {
            // While a button is being captured, neither B nor Esc closes anything.
            if (PadCapture.Busy) return;
            // Esc is checked before the controller test, so it works when playing with a keyboard.
            EscTick();
            if (!PadConfig.InUse) return;
            if (!ZInput.GetButtonDown("JoyButtonB")) return;

            // A field being typed in unfocuses first
            if (UiKit.Typing)
            {
                // The first B only drops focus from the field. A second B closes the window.
                UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(null);
                Consumed(); return;
            }
            var top = Top;
            // The realm panel has no window of its own: B closes it when
            // nothing else is on top.
            if (top == null && RealmPanel.PadScope != null) { RealmPanel.Close(); Consumed(); return; }
            // A docked top, or one with no Close action, leaves B unconsumed, so the game still
            // gets it.
            if (top == null || top.Docked || top.Close == null) return;
            // The name is read before Close runs, so the log and LastClosed still have it whatever
            // Close changes.
            string name = top.Name;
            try { top.Close(); }
            catch (Exception e) { Plugin.Log.LogWarning($"Controller: closing {name} failed: {e.Message}"); }
            LastClosed = name;
            Consumed();
        }

        /// <summary>Esc closes the window on top, the keyboard's own B. The
        /// frame is marked so the game's menu does not also open from it.</summary>
        public static int EscConsumedFrame { get; private set; } = -1;
        private static void EscTick()
        {
            if (!ZInput.GetKeyDown(UnityEngine.KeyCode.Escape, false)) return;
            // Esc is left alone while typing, while a confirm dialog is open or closed by Esc this
            // frame, or while a key is being captured, because those use Esc themselves.
            if (UiKit.Typing || ConfirmDialog.IsOpen || ConfirmDialog.EscFrame == UnityEngine.Time.frameCount
                || SettingsPanel.Capturing || ActionBar.Binding) return;
            var top = Top;
            if (top == null || top.Docked || top.Close == null) return;
            string name = top.Name;
            try { top.Close(); }
            catch (Exception e) { Plugin.Log.LogWarning($"Esc: closing {name} failed: {e.Message}"); }
            LastClosed = name;
            // Esc is not consumed through MmoInput. Other code checks this frame number instead.
            EscConsumedFrame = UnityEngine.Time.frameCount;
        }

        /// <summary>The frame in which B was last consumed here.</summary>
        public static int BConsumedFrame { get; private set; } = -1;

        private static void Consumed()
        {
            BConsumedFrame = UnityEngine.Time.frameCount;
            MmoInput.Consume("JoyButtonB");     // nothing else acts on it this frame
        }

        /// <summary>Name of the window the last B or Esc closed (or "").</summary>
        public static string LastClosed { get; private set; } = "";
    }
}
