using HarmonyLib;
using UnityEngine;
using ValheimMMO.UI;

namespace ValheimMMO.WowHud
{
    // Hides the vanilla HUD pieces that the MMO HUD replaces. Nothing is
    // SetActive(false): the elements are scaled to zero instead, and the scale is
    // re-applied every tick so that a reset by vanilla code is undone. The EITR bar
    // is always hidden; health, food, stamina and every HotkeyBar follow Enabled.
    [HarmonyPatch]
    public static class VanillaHudHider
    {
        private static HotkeyBar[] _hotkeyBars;
        private static Hud _cachedFor;

        private const float InventoryDrop = 170f;
        private static Vector2 _lastPlayerSet;
        private static bool _playerShifted;

        public static bool Enabled
        {
            // Enabled is false only when ReplaceVanillaHud is off and TestBridge.Enabled is true.
            get { return Plugin.ReplaceVanillaHud.Value || !Automation.TestBridge.Enabled; }
        }

        /// <summary>
        /// Scaling the hotbar to zero is cosmetic only, so its hotkeys are blocked
        /// here while the replacement HUD is active.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UseHotbarItem")]
        [HarmonyPrefix]
        private static bool Player_UseHotbarItem()
        {
            // Returning false from a Harmony prefix skips the original method, so hotbar use is
            // suppressed whenever Enabled is true.
            return !Enabled;
        }

        public static void Tick()
        {
            Hud hud = Hud.instance;
            if (hud == null)
            {
                return;
            }
            // The hotbars are looked up once per Hud instance.
            if (_cachedFor != hud)
            {
                _cachedFor = hud;
                // Include catches bars that are inactive at lookup time, so they are hidden once
                // they activate.
                _hotkeyBars = UnityEngine.Object.FindObjectsByType<HotkeyBar>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            }

            Apply(hud.m_eitrBarRoot, Vector3.zero);
            // Scale one restores the bars when Enabled turns off.
            Vector3 scale = Enabled ? Vector3.zero : Vector3.one;
            if (_hotkeyBars != null)
            {
                foreach (HotkeyBar bar in _hotkeyBars)
                {
                    if (bar != null)
                    {
                        Apply(bar.transform, scale);
                    }
                }
            }
            Apply(hud.m_healthPanel, scale);
            Apply(hud.m_foodBarRoot, scale);
            Apply(hud.m_staminaBar2Root, scale);
            ForsakenPowerButton.HideVanilla(hud, Enabled);
        }

        // Moves the inventory's player panel down once; it is moved again only
        // when something else has changed its position since.
        public static void LateTick()
        {
            InventoryGui inv = InventoryGui.instance;
            // Nothing moves while BagLayout is enabled.
            if (inv == null || inv.m_player == null || !Enabled || ValheimMMO.UI.BagLayout.Enabled)
            {
                return;
            }
            Shift(inv.m_player, ref _lastPlayerSet, ref _playerShifted);
        }

        private static void Shift(RectTransform rt, ref Vector2 lastSet, ref bool shifted)
        {
            Vector2 cur = rt.anchoredPosition;
            // An unchanged position means the drop is still applied. Any other position gets a
            // fresh drop from where it now is: y 0 goes to -170, and a reset back to 0 gives -170
            // again, not -340.
            if (shifted && cur == lastSet)
            {
                return;
            }
            lastSet = cur + new Vector2(0f, -InventoryDrop);
            rt.anchoredPosition = lastSet;
            shifted = true;
        }

        private static void Apply(Transform t, Vector3 scale)
        {
            // An equal scale is not written again every tick.
            if (t != null && t.localScale != scale)
            {
                t.localScale = scale;
            }
        }

    }
}
