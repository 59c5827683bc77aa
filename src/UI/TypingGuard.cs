using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using ValheimMMO.UI.Pad;

namespace ValheimMMO.UI
{
    // Typing in our edit fields must do nothing else, like in Valheim itself.
    //
    // While one of our input fields has focus, game keys and buttons read as not
    // pressed. Chat and the dev console keep their keys, or they could not be closed.
    [HarmonyPatch]
    public static class TypingGuard
    {
        private static bool _typing;
        /// <summary>
        /// -1 never equals a frame count, so the first read always checks.
        /// </summary>
        private static int _frame = -1;

        // Detected once per frame, and GetButton* is called per frame per action -
        // never touch GetComponent there for nothing.
        public static bool Blocking
        {
            get
            {
                if (_frame == Time.frameCount)
                    return _typing;
                _frame = Time.frameCount;
                // Cleared first, so each early return below caches false for the rest of the
                // frame.
                _typing = false;

                var go = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                if (go == null)
                    return false;

                // Chat and the dev console get their keys - otherwise they can't be closed.
                if (Chat.instance != null && Chat.instance.m_input != null && go == Chat.instance.m_input.gameObject)
                    return false;
                if (Console.instance != null && Console.instance.m_input != null && go == Console.instance.m_input.gameObject)
                    return false;

                var legacy = go.GetComponent<InputField>();
                var tmp = go.GetComponent<TMP_InputField>();
                // Both legacy and TextMeshPro fields count. A field that is selected but not
                // focused does not block.
                _typing = (legacy != null && legacy.isFocused) || (tmp != null && tmp.isFocused);
                return _typing;
            }
        }

        // Esc always leaves a text field, Return and the keypad's Enter commit it, and
        // the mouse buttons keep working.
        private static bool Passes(KeyCode key)
        {
            // Mouse0 to Mouse6 covers all seven mouse buttons.
            return key == KeyCode.Escape || key == KeyCode.Return || key == KeyCode.KeypadEnter
                   || (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6);
        }

        // ------------------------------------------------------- the single Esc owner

        // An Esc already used by one of our windows this frame reaches nothing else.
        [HarmonyPatch(typeof(ZInput), "GetKeyDown")]
        [HarmonyPrefix]
        private static bool GetKeyDown(KeyCode key, ref bool __result)
        {
            // A Harmony prefix that returns false skips ZInput's own method and returns __result
            // instead; true lets it run.
            return Let(key, ref __result);
        }

        // A held key is blocked the same way as its Down.
        [HarmonyPatch(typeof(ZInput), "GetKey")]
        [HarmonyPrefix]
        private static bool GetKey(KeyCode key, ref bool __result)
        {
            return Let(key, ref __result);
        }

        [HarmonyPatch(typeof(ZInput), "GetKeyUp")]
        [HarmonyPrefix]
        private static bool GetKeyUp(KeyCode key, ref bool __result)
        {
            return Let(key, ref __result);
        }

        [HarmonyPatch(typeof(ZInput), "GetButtonDown")]
        [HarmonyPrefix]
        private static bool GetButtonDown(string name, ref bool __result)
        {
            return LetButton(name, ref __result);
        }

        // Held state, same as the key versions above.
        [HarmonyPatch(typeof(ZInput), "GetButton")]
        [HarmonyPrefix]
        private static bool GetButton(string name, ref bool __result)
        {
            return LetButton(name, ref __result);
        }

        [HarmonyPatch(typeof(ZInput), "GetButtonUp")]
        [HarmonyPrefix]
        private static bool GetButtonUp(string name, ref bool __result)
        {
            return LetButton(name, ref __result);
        }

        private static bool Let(KeyCode key, ref bool result)
        {
            // Frame-scoped: only the Esc of the frame a window consumed it in is swallowed.
            if (key == KeyCode.Escape && Pad.MmoWindowStack.EscConsumedFrame == Time.frameCount)
            {
                result = false;
                return false;
            }
            // Passing keys go through even while typing. Other keys are swallowed only while a
            // field is focused.
            if (Passes(key) || !Blocking)
                return true;
            result = false;
            return false;
        }

        // While typing, every button but Escape, Chat, the pad's B and the mouse is
        // swallowed; our own shadowed actions are swallowed always.
        private static bool LetButton(string name, ref bool result)
        {
            // A null name is never swallowed.
            if (name != null && Blocking && name != "Escape"
                && name != "Chat"
                && name != "JoyButtonB"   // closes Chat on a pad
                && !name.StartsWith("Mouse"))
            {
                result = false;
                return false;
            }
            // Shadowed actions are swallowed even when nothing is being typed.
            if (name != null && Pad.MmoInput.Shadowed(name))
            {
                result = false;
                return false;
            }
            return true;
        }
    }
}
