using UnityEngine;

namespace ValheimMMO.Map
{
    // The modifier keys, either side of the keyboard, read through Valheim's input wrapper.
    public static class MapClicks
    {
        /// <summary>
        /// Either Control key counts as held.
        /// </summary>
        public static bool CtrlHeld()
        {
            return ZInput.GetKey(KeyCode.LeftControl, false) || ZInput.GetKey(KeyCode.RightControl, false);
        }

        /// <summary>
        /// Either Alt key counts as held.
        /// </summary>
        public static bool AltHeld()
        {
            return ZInput.GetKey(KeyCode.LeftAlt, false) || ZInput.GetKey(KeyCode.RightAlt, false);
        }

        public static bool ShiftHeld()
        {
            // Either Shift key counts as held.
            return ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false);
        }
    }
}
