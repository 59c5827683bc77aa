using UnityEngine.InputSystem;

namespace ValheimMMO.UI.Pad
{
    /// <summary>
    /// Controller connects and disconnects.
    ///
    /// Losing the controller while it was in use says so and, when no window
    /// of ours is up, opens Valheim's menu. Connecting one is announced.
    /// </summary>
    public static class PadDevices
    {
        private static bool _hooked;

        public static void Hook()
        {
            // Subscribes only once, so repeated Hook calls never double the messages.
            if (_hooked) return;
            _hooked = true;
            InputSystem.onDeviceChange += OnDeviceChange;
        }

        private static void OnDeviceChange(InputDevice device, InputDeviceChange change)
        {
            // Only gamepads are handled, and nothing happens when the support is switched off.
            // Before Bind, the support counts as on.
            if (!(device is Gamepad) || (PadConfig.Enabled != null && !PadConfig.Enabled.Value)) return;
            var p = Player.m_localPlayer;
            if (change == InputDeviceChange.Removed || change == InputDeviceChange.Disconnected)
            {
                // A pad lost while the keyboard is active, or with no local player, gives no
                // message.
                if (p == null || !ZInput.IsGamepadActive()) return;       // not while playing with a keyboard
                p.Message(MessageHud.MessageType.Center, "Controller disconnected", 0, null);
                // Valheim's menu opens only when it is not already shown and no ValheimMMO window
                // is on top.
                if (Menu.instance != null && !Menu.IsVisible() && MmoWindowStack.Top == null)
                    Menu.instance.Show();
            }
            else if (change == InputDeviceChange.Added || change == InputDeviceChange.Reconnected)
            {
                if (p != null) p.Message(MessageHud.MessageType.TopLeft, "Controller connected", 0, null);
            }
        }
    }
}
