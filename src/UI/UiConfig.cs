using BepInEx.Configuration;
using UnityEngine;

namespace ValheimMMO.UI
{
    /** User-facing switches, bound by the plugin's config file. */
    public static class UiConfig
    {
        private static ConfigEntry<float> _uiScale;
        private static ConfigEntry<bool> _restyle;
        /** Inventory as bags in the bottom right with a Crafting button above them, chests
         *  where the inventory was, chat on the left; when off, Valheim's own layout. */
        public static ConfigEntry<bool> WowBags;

        public static void Bind(ConfigFile config)
        {
            _uiScale = config.Bind("Hud", "UiScale", 1.0f,
                new ConfigDescription("Size of the ValheimMMO windows and HUD, on top of Valheim's GUI scale setting (1 = default)",
                                      new AcceptableValueRange<float>(0.6f, 1.5f)));
            _restyle = config.Bind("Hud", "RestyleValheimUi", true,
                "Give Valheim's own windows (inventory, crafting, menus, map, store) the ValheimMMO look. Off restores the original art");
            WowBags = config.Bind("Hud", "WowBags", true,
                "Inventory as bags in the bottom right with a Crafting button above them, chests where the inventory was, chat on the left. Off: Valheim's layout");
            // The chest dock binds its own entries into the same file.
            ChestDock.Bind(config);
        }

        /// <summary>
        /// Falls back to 1 before Bind, and clamps again to the entry's 0.6–1.5 range.
        /// </summary>
        public static float UiScale => _uiScale == null ? 1f : Mathf.Clamp(_uiScale.Value, 0.6f, 1.5f);
        /// <summary>
        /// Needs the mode to own the feature; before Bind the switch counts as on.
        /// </summary>
        public static bool RestyleValheimUi => UiMode.Owns(Feature.RestyleVanilla) && (_restyle == null || _restyle.Value);
    }
}
