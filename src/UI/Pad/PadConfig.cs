using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimMMO.UI.Pad
{
    /// <summary>
    /// Controller settings.
    ///
    /// ValheimMMO's own windows and keys respond to the controller when this
    /// is on. Valheim's own controller buttons keep working either way.
    /// </summary>
    public static class PadConfig
    {
        public static ConfigEntry<bool> Enabled;       // ValheimMMO pad support on/off
        public static ConfigEntry<float> DeadzoneInner; // stick inner deadzone
        public static ConfigEntry<float> DeadzoneOuter; // stick outer deadzone

        public static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Controller", "Enabled", true,
                "Controller (gamepad) support for ValheimMMO's own windows and keys: B closes the window on top, "
                + "the mod's pad buttons in [GamepadKeys]. Off: the mod ignores the pad; Valheim's own pad controls still work.");
            // Inner is limited to 0–0.5 and outer to 0.6–1.
            DeadzoneInner = cfg.Bind("Controller", "StickDeadzone", 0.125f,
                new ConfigDescription("Stick deadzone: movement smaller than this is ignored. Raise it if a worn stick drifts "
                    + "(camera or character moving by itself).",
                    new AcceptableValueRange<float>(0f, 0.5f)));
            DeadzoneOuter = cfg.Bind("Controller", "StickDeadzoneOuter", 0.925f,
                new ConfigDescription("Stick outer deadzone: a stick pushed this far counts as all the way. Lower it if a stick "
                    + "never quite reaches full speed.",
                    new AcceptableValueRange<float>(0.6f, 1f)));
            // Changing either value applies at once, with no restart.
            DeadzoneInner.SettingChanged += (s, e) => ApplyDeadzones();
            DeadzoneOuter.SettingChanged += (s, e) => ApplyDeadzones();
            // The saved values are applied once here, so they hold from startup.
            ApplyDeadzones();
            // Bind is where the device listener is installed. Hook only subscribes once, however
            // often this runs.
            PadDevices.Hook();
        }

        /// <summary>
        /// The default deadzone of every stick. The outer edge stays at least
        /// 0.1 above the inner one.
        /// </summary>
        private static void ApplyDeadzones()
        {
            InputSystem.settings.defaultDeadzoneMin = DeadzoneInner.Value;
            // The outer edge is kept at least 0.1 above the inner one. With the defaults it stays
            // 0.925, since 0.925 > 0.125 + 0.1.
            InputSystem.settings.defaultDeadzoneMax = Mathf.Max(DeadzoneOuter.Value, DeadzoneInner.Value + 0.1f);
        }

        /// <summary>On and the game is set for a controller.</summary>
        public static bool Active => (Enabled == null || Enabled.Value) && ZInput.IsGamepadEnabled();

        /// <summary>A controller is what you are using right now.</summary>
        public static bool InUse => Active && ZInput.IsGamepadActive();
    }
}
