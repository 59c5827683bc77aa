using UnityEngine;

namespace ValheimMMO.WowHud
{
    // The readable names of gamepad buttons, for key labels and rebind screens: Unity names them
    // "JoystickButton0" or "Joystick1Button0"; players know them as "Button A", "LB", "Start".
    // The numbering is the usual XInput layout.
    public static class PadButtons
    {
        private static readonly string[] Names =
        {
            "Button A", "Button B", "Button X", "Button Y", "LB", "RB", "Back", "Start",
            "Left Stick", "Right Stick"
        };

        /// <summary>The button's name, or null when the key is not a gamepad button.</summary>
        public static string NameOf(KeyCode key)
        {
            string s = key.ToString();
            if (!s.StartsWith("Joystick")) return null;
            int at = s.IndexOf("Button");
            if (at < 0) return null;
            if (!int.TryParse(s.Substring(at + 6), out int n) || n < 0) return null;
            return n < Names.Length ? Names[n] : "Button " + n;
        }
    }
}
