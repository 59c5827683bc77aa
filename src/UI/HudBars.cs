/*
 * Adds an XP bar and a satiety bar to the game HUD by cloning native bar objects, driven by
 * Harmony postfixes on Hud.Update and Hud.UpdateFood. HudBars keeps one cloned XP bar, rebuilds it
 * from the second stamina bar root when it is missing or not Alive, and fills it from the player's
 * level progress, showing MAX at the configured level cap. HudHungerBar keeps one cloned satiety
 * bar that copies the food bar root's position and rotation on each call. It hides the native food
 * UI and colors both the bar and the food icon by hunger state. Each bar is created only when
 * first needed and is hidden rather than destroyed when unwanted.
 */
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Config;
using ValheimMMO.Hunger;
using ValheimMMO.Progression;

namespace ValheimMMO.UI
{
    // Two bars cloned from the game's own native bars: XP and Hunger/satiety.
    internal static class HudBars
    {
        /// <summary>
        /// Single cached XP bar; it is reused only while Alive, otherwise a new clone replaces it.
        /// </summary>
        private static ClonedBar? _xp;

        internal static void Update(Hud hud)
        {
            var player = Player.m_localPlayer;
            // Without a HUD or local player the existing bar is only hidden, so it can be shown
            // again later without recloning.
            if (hud == null || player == null)
            {
                if (_xp != null && _xp.Alive) _xp.SetVisible(false);
                return;
            }
            var progress = PlayerProgress.Get(player);
            if (progress == null)
            {
                if (_xp != null && _xp.Alive) _xp.SetVisible(false);
                return;
            }

            // XP bar cloned from the second stamina bar root, placed by the configured offset.
            bool wantXp = ModConfig.ShowXpBar.Value && !InventoryGui.IsVisible();
            if (_xp == null || !_xp.Alive)
            {
                // Nothing is cloned while the bar is unwanted (config off or inventory open), so
                // the clone is built on the first frame it should appear.
                if (!wantXp) return;
                _xp = ClonedBar.From(hud.m_staminaBar2Root, "MMO_XpBar", fitText: true);
                if (_xp == null) return;
            }

            _xp.SetVisible(wantXp);
            if (!wantXp) return;
            _xp.Rect.anchoredPosition = new Vector2(ModConfig.XpBarOffsetX.Value, ModConfig.XpBarOffsetY.Value);
            // Width is clamped to at least 120, so a configured 80 gives 120; the height is always
            // 16.
            _xp.SetLength(Mathf.Max(120f, ModConfig.XpBarWidth.Value), 16f);
            // At or above the configured cap the bar is drawn full, whatever LevelProgress holds.
            bool maxedLevelCap = progress.Level >= ModConfig.MaxLevel.Value;
            float p = maxedLevelCap ? 1f : progress.LevelProgress;
            _xp.SetValue(p, 1f, XpColor);
            // With LevelProgress 0.25 and no cap reached, the text ends in "25%", since p is
            // scaled by 100 and formatted with no decimals.
            if (_xp.Text != null)
                _xp.Text.text = maxedLevelCap
                    ? $"Lv {progress.Level}   MAX"
                    : $"Lv {progress.Level}   {progress.Xp} / {progress.XpForNextLevel}   {p * 100f:0}%";
        }

        private static readonly Color XpColor = new Color(0.42f, 0.55f, 0.95f);
    }

    // Satiety bar cloned from the health bar, placed on the native food bar's position; the native
    // food UI is hidden and the food icon is recolored by the hunger state.
    internal static class HudHungerBar
    {
        private static ClonedBar? _bar;

        internal static void Update(Hud hud, Player player)
        {
            if (hud == null || player == null || hud.m_healthBarRoot == null) return;
            var progress = PlayerProgress.Get(player);
            // A negative Satiety hides the bar just as the config switches do; the native food UI
            // is not re-enabled on this path.
            if (!ModConfig.ShowHungerBar.Value || !ModConfig.HungerEnabled.Value || progress == null || progress.Satiety < 0f)
            {
                if (_bar != null) _bar.SetVisible(false);
                return;
            }

            // Native food UI is hidden on every call before the bar is touched, so any native
            // element that is re-enabled gets switched off again.
            HideFoodUi(hud);
            if (_bar == null || !_bar.Alive)
            {
                _bar = ClonedBar.From(hud.m_healthBarRoot, "MMO_HungerBar", false);
                if (_bar == null) return;
            }
            _bar.SetVisible(true);
            // Ride the food bar's own transform.
            if (hud.m_foodBarRoot != null)
            {
                // The food root has just been deactivated by HideFoodUi, but its transform still
                // carries the layout position the clone copies.
                _bar.Rect.position = hud.m_foodBarRoot.position;
                _bar.Rect.rotation = hud.m_foodBarRoot.rotation;
            }

            float max = HungerSystem.Max;
            var state = HungerSystem.StateOf(progress.Satiety);
            // Length is 32 per 25 satiety units, so a Max of 100 gives 128; the second argument is
            // 0.
            _bar.SetLength(max / 25f * 32f, 0f);
            _bar.SetValue(progress.Satiety, max, HungerSystem.ColorOf(state));
            // Rounding up means a partial value shows the next whole number, so 12.1 shows 13.
            if (_bar.Text != null) _bar.Text.text = Mathf.CeilToInt(progress.Satiety).ToString();
            if (hud.m_foodIcon != null) hud.m_foodIcon.color = HungerSystem.ColorOf(state);
        }

        // Keep the satiety bar the only food UI: hide the native food bars, icons, timers and slots.
        private static void HideFoodUi(Hud hud)
        {
            // Each step checks the current enabled or active state first, so repeated calls leave
            // already-hidden objects unchanged.
            if (hud.m_foodBars != null)
                foreach (var fill in hud.m_foodBars)
                {
                    if (fill == null) continue;
                    if (fill.enabled) fill.enabled = false;
                    foreach (var graphic in fill.GetComponentsInChildren<Graphic>(true))
                        if (graphic != null && graphic.enabled) graphic.enabled = false;
                }

            if (hud.m_foodIcons != null)
                foreach (var icon in hud.m_foodIcons)
                    if (icon != null && icon.gameObject.activeSelf) icon.gameObject.SetActive(false);
            if (hud.m_foodTime != null)
                foreach (var t in hud.m_foodTime)
                    if (t != null && t.gameObject.activeSelf) t.gameObject.SetActive(false);
            if (hud.m_foodBaseBar != null && hud.m_foodBaseBar.gameObject.activeSelf) hud.m_foodBaseBar.gameObject.SetActive(false);
            if (hud.m_foodText != null && hud.m_foodText.gameObject.activeSelf) hud.m_foodText.gameObject.SetActive(false);
            if (hud.m_foodBarRoot != null && hud.m_foodBarRoot.gameObject.activeSelf) hud.m_foodBarRoot.gameObject.SetActive(false);

            var foodParent = hud.m_healthPanel != null ? hud.m_healthPanel : hud.m_healthBarRoot?.parent as RectTransform;
            if (foodParent != null)
                for (int i = 0; i < foodParent.childCount; i++)
                {
                    var child = foodParent.GetChild(i);
                    string cn = child.name;
                    // A plain slot is a five-character name of "food" plus a digit, such as
                    // "food3", matched case-insensitively; longer names fail the length check.
                    bool plainFoodSlot = cn.Length == 5 && cn.StartsWith("food", System.StringComparison.OrdinalIgnoreCase) && char.IsDigit(cn[4]);
                    bool cloneFoodIcon = cn.StartsWith("foodicon (", System.StringComparison.OrdinalIgnoreCase);
                    if ((plainFoodSlot || cloneFoodIcon) && child.gameObject.activeSelf)
                        child.gameObject.SetActive(false);
                }
            // The food icon stays active and rendered; it carries the hunger state color.
            if (hud.m_foodIcon != null && (!hud.m_foodIcon.gameObject.activeSelf || !hud.m_foodIcon.enabled))
            {
                hud.m_foodIcon.gameObject.SetActive(true);
                hud.m_foodIcon.enabled = true;
            }
        }
    }

    [HarmonyPatch(typeof(Hud), "Update")]
    internal static class Hud_Update_BarsPatch
    {
        /// <summary>
        /// Runs after every Hud.Update call with the HUD instance that ran it.
        /// </summary>
        private static void Postfix(Hud __instance) => HudBars.Update(__instance);
    }

    [HarmonyPatch(typeof(Hud), "UpdateFood")]
    internal static class Hud_UpdateFood_HungerPatch
    {
        /// <summary>
        /// Receives the same player argument that Hud.UpdateFood was called with.
        /// </summary>
        private static void Postfix(Hud __instance, Player player) => HudHungerBar.Update(__instance, player);
    }
}
