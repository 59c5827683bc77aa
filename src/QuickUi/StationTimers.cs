/*
 * Appends a readiness line to the hover text of smelters, fermenters and cooking stations through
 * Harmony postfixes. Private game methods and the m_nview fields are resolved once by reflection
 * and read on each hover. SmelterText, FermenterText and CookingText turn those readings into a
 * line or null, and Append adds a non-empty line below the existing text inside a colour tag. Each
 * postfix is gated by the config entry and UiMode, and any exception is logged at debug level.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.UI;
using UnityEngine;

namespace ValheimMMO.QuickUi
{
    /// <summary>Station timers: when a smelter's queue, a fermenter's barrel or the
    /// food being cooked at a station will be ready, shown in the hover text. The
    /// numbers are the ones kept in the station's ZDO, read back through the game's
    /// own methods and otherwise untouched. Presentation only, default on.</summary>
    [HarmonyPatch]
    public static class StationTimers
    {
        /// <summary>
        /// Handles to private Smelter members, resolved once when the type loads and invoked on
        /// each hover. SmelterText unboxes their results to int or float.
        /// </summary>
        private static readonly MethodInfo SmelterQueue =
            AccessTools.Method(typeof(Smelter), "GetQueueSize");
        private static readonly MethodInfo SmelterBake =
            AccessTools.Method(typeof(Smelter), "GetBakeTimer");
        private static readonly MethodInfo SmelterFuel =
            AccessTools.Method(typeof(Smelter), "GetFuel");
        private static readonly AccessTools.FieldRef<Smelter, ZNetView> SmelterView =
            AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");

        /// <summary>
        /// Fermenter status and time readers, used only by FermenterText.
        /// </summary>
        private static readonly MethodInfo FermenterStatus =
            AccessTools.Method(typeof(Fermenter), "GetStatus");
        private static readonly MethodInfo FermenterTime =
            AccessTools.Method(typeof(Fermenter), "GetFermentationTime");

        /// <summary>
        /// GetSlot writes its out parameters back into the args array passed to Invoke, which
        /// CookingText then reads.
        /// </summary>
        private static readonly MethodInfo CookSlot =
            AccessTools.Method(typeof(CookingStation), "GetSlot");
        private static readonly AccessTools.FieldRef<CookingStation, ZNetView> CookView =
            AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");

        private static ConfigEntry<bool> _enabled;

        /// <summary>
        /// Treated as on until Bind has run, matching the default of true.
        /// </summary>
        public static bool Enabled => _enabled == null || _enabled.Value;

        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "StationTimers", "Enabled", true,
                "Show when a smelter, fermenter or cooking station is ready in its hover text. Off: no timer line");
        }

        /// <summary>Seconds as "1h 20m", "3m 05s" or "42s", rounded up and never
        /// negative.</summary>
        public static string Duration(float seconds)
        {
            // Rounded up so 0.2 s left shows as 1s, and clamped so an overdue station shows 0s.
            // For example, 4805 gives 1h 20m and 185 gives 3m 05s.
            int s = Mathf.Max(0, Mathf.CeilToInt(seconds));
            if (s >= 3600) return $"{s / 3600}h {s % 3600 / 60:00}m";
            if (s >= 60) return $"{s / 60}m {s % 60:00}s";
            return $"{s}s";
        }

        /// <summary>What remains of the queue: every queued item takes
        /// <c>m_secPerProduct</c>, and the bake already done shortens the first.
        /// A fuel warning is added when there is not enough fuel for one product.
        /// Null when nothing is queued.</summary>
        public static string SmelterLine(
            int queued, float secPerProduct, float bakeTimer,
            float fuel, int fuelPerProduct, int maxFuel)
        {
            if (queued <= 0) return null;
            // Example: 3 queued at 30 s each with 12 s already baked gives 90 - 12 = 78, shown as
            // 1m 18s. The clamp lets the bake timer shorten at most one product.
            float left = queued * secPerProduct
                         - Mathf.Clamp(bakeTimer, 0f, secPerProduct);
            string line = $"Ready in {Duration(left)} ({queued} queued)";
            // The warning needs a station that takes fuel (maxFuel above zero) and a positive cost
            // per product. With fuel 1 and 2 per product, the warning is added.
            if (maxFuel > 0 && fuelPerProduct > 0 && fuel < fuelPerProduct)
            {
                line += "  needs fuel";
            }
            return line;
        }

        public static string SmelterText(Smelter s)
        {
            ZNetView view = SmelterView(s);
            // Without a valid view there is no station data to read, so no line is produced.
            if (view == null || !view.IsValid()) return null;
            int queued = (int)SmelterQueue.Invoke(s, null);
            float bake = (float)SmelterBake.Invoke(s, null);
            float fuel = (float)SmelterFuel.Invoke(s, null);
            return SmelterLine(queued, s.m_secPerProduct, bake,
                fuel, s.m_fuelPerProduct, s.m_maxFuel);
        }

        public static string FermenterText(Fermenter f)
        {
            if ((int)FermenterStatus.Invoke(f, null) != 1) return null;   // Fermenting
            // The value read is taken as seconds already fermented. With a duration of 2400 and
            // 600 elapsed, 1800 remain, shown as 30m 00s.
            double started = (double)FermenterTime.Invoke(f, null);
            float left = f.m_fermentationDuration - (float)started;
            return $"Ready in {Duration(left)}";
        }

        /// <summary>The shortest time left over the slots that are still cooking.
        /// Null when nothing is cooking.</summary>
        public static string CookingText(CookingStation c)
        {
            ZNetView view = CookView(c);
            if (view == null || !view.IsValid() || c.m_slots == null) return null;

            // -1 marks that no cooking slot has matched yet; the first match always replaces it.
            float soonest = -1f;
            for (int i = 0; i < c.m_slots.Length; i++)
            {
                // The slot index, then placeholders for the outputs: the item prefab name, the
                // cooked time, the status and a bool.
                object[] args = { i, null, 0f, null, false };
                CookSlot.Invoke(c, args);
                string prefab = (string)args[1];
                float cooked = (float)args[2];
                // Empty slots and slots whose status is not zero are skipped, so only items still
                // cooking count.
                if (string.IsNullOrEmpty(prefab) || (int)args[3] != 0) continue;

                foreach (CookingStation.ItemConversion rule in c.m_conversion)
                {
                    // The rule is matched by its input item's prefab name. The first match
                    // supplies the cook time, and the time left is that minus the time already
                    // cooked.
                    if (rule.m_from == null || rule.m_from.gameObject.name != prefab) continue;
                    float left = rule.m_cookTime - cooked;
                    if (soonest < 0f || left < soonest) soonest = left;
                    break;
                }
            }
            // Null when no slot matched, which Append ignores.
            return soonest < 0f ? null : $"Next ready in {Duration(soonest)}";
        }

        private static string Append(string text, string line)
        {
            // A null or empty line leaves the text untouched. A newline is inserted only when
            // there is existing text to separate from.
            if (string.IsNullOrEmpty(line)) return text;
            return (string.IsNullOrEmpty(text) ? "" : text + "\n")
                   + "<color=#E8C77A>" + line + "</color>";
        }

        [HarmonyPatch(typeof(Switch), nameof(Switch.GetHoverText))]
        [HarmonyPostfix]
        private static void Switch_GetHoverText(Switch __instance, ref string __result)
        {
            // Both the config entry and UiMode must allow the feature before anything is read.
            if (!Enabled
                || !UiMode.Owns(Feature.StationTimers)) return;
            try
            {
                Smelter smelter = __instance.GetComponentInParent<Smelter>();
                // Switches that are not part of a smelter keep their text.
                if (smelter == null) return;
                // A smelter has an ore switch and a fuel switch; only the ore one
                // carries the line.
                if (smelter.m_addOreSwitch != null && smelter.m_addOreSwitch != __instance
                    && smelter.m_addWoodSwitch == __instance) return;
                __result = Append(__result, SmelterText(smelter));
            }
            catch (Exception e)
            {
                // Assignment is the last step, so an exception leaves __result as the game
                // produced it.
                Plugin.Log.LogDebug("StationTimers: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetHoverText))]
        [HarmonyPostfix]
        private static void Fermenter_GetHoverText(Fermenter __instance, ref string __result)
        {
            if (!Enabled
                || !UiMode.Owns(Feature.StationTimers)) return;
            // FermenterText returns null unless the barrel is fermenting, and Append then adds
            // nothing.
            try { __result = Append(__result, FermenterText(__instance)); }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("StationTimers: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.GetHoverText))]
        [HarmonyPostfix]
        private static void CookingStation_GetHoverText(CookingStation __instance, ref string __result)
        {
            if (!Enabled
                || !UiMode.Owns(Feature.StationTimers)) return;
            // CookingText returns null when nothing is cooking, which leaves the hover text as it
            // was.
            try { __result = Append(__result, CookingText(__instance)); }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("StationTimers: " + e.Message);
            }
        }
    }
}
