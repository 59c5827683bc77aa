/*
 * Adds time-left lines to the hover text of plants and beehives through Harmony postfixes on their
 * GetHoverText. Both postfixes go through Decorate, which keeps one cached result in static fields
 * and rebuilds it at most every half second. Lines builds the extra text in a shared StringBuilder
 * from values read off the hovered object's ZDO. State runs the same Lines path for whatever the
 * local player is hovering and returns it as a snapshot.
 */
using System;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

// Growth and honey timers in the hover text.
// Plant and beehive timers live in the ZDO, so reading them while
// hovering costs one line and no network call.
//
// The toggle is a server setting plus a local one; both must be on.
namespace ValheimMMO.QuickWins {
    [HarmonyPatch]
    public static class HoverInfo {
        public static ConfigEntry<bool> TimersCfg;
        public static ConfigEntry<bool> ServerOn;

        public static void Bind(ConfigFile config) {
            ServerOn = ValheimMMO.Core.ServerConfig.Bind(config, "QuickWins",
                "HoverTimersEnabled", true,
                "Plants and beehives show the time left in their hover text");
            TimersCfg = config.Bind("QuickWins", "HoverTimers", true,
                "Look at a plant or beehive to see time left in its hover text");
        }

        /// <summary>
        /// A null entry counts as on, so the timers show even before Bind has run; once bound, both
        /// the server and the local setting must be true.
        /// </summary>
        public static bool TimersOn {
            get { return (ServerOn == null || ServerOn.Value)
                    && (TimersCfg == null || TimersCfg.Value); }
        }

        /// <summary>
        /// Looked up by reflection once; if the method is not found this stays null and PlantLines
        /// adds nothing.
        /// </summary>
        private static readonly MethodInfo GrowTime =
            AccessTools.Method(typeof(Plant), "GetGrowTime");
        /// <summary>
        /// One buffer shared by every Lines call; it is cleared at the start of each build, so two
        /// builds must not run at once.
        /// </summary>
        private static readonly StringBuilder Sb = new StringBuilder(256);
        private const float Refresh = 0.5f;

        /// <summary>
        /// Cache for the last decorated text: the object, the game's text it was built from, the
        /// finished result and the time it expires.
        /// </summary>
        private static Component _owner;
        private static string _base;
        private static string _out;
        private static float _next;

        [HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText))]
        [HarmonyPostfix]
        private static void Plant_Hover(Plant __instance, ref string __result) {
            Decorate(__instance, ref __result);
        }

        [HarmonyPatch(typeof(Beehive), nameof(Beehive.GetHoverText))]
        [HarmonyPostfix]
        private static void Beehive_Hover(Beehive __instance, ref string __result) {
            Decorate(__instance, ref __result);
        }

        private static void Decorate(Component owner, ref string text) {
            if (!TimersOn || owner == null || string.IsNullOrEmpty(text)) return;
            // Hover text is queried every frame; rebuild the extra lines
            // at most twice a second per object.
            float now = Time.unscaledTime;
            // Rebuilds when the hovered object changes, the half second runs out, or the game's
            // own text changes, so old timer lines never stick to new base text.
            if (owner != _owner || now >= _next || text != _base) {
                _owner = owner;
                _base = text;
                _next = now + Refresh;
                string extra = Lines(owner);
                // When Lines returns an empty string, the game's text is passed through unchanged.
                _out = extra.Length > 0 ? text + "\n" + extra : text;
            }
            text = _out;
        }

        private static string Lines(Component owner) {
            // Searches the object and its parents for the network view that holds the ZDO.
            var nv = owner.GetComponentInParent<ZNetView>();
            var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // No valid ZDO or no network means no extra lines.
            if (zdo == null || ZNet.instance == null) return "";
            Sb.Length = 0;
            try {
                if (owner is Plant plant) PlantLines(plant, zdo);
                else if (owner is Beehive hive) BeehiveLines(hive, zdo);
            } catch (Exception e) {
                Plugin.Log.LogWarning("HoverInfo: " + e.Message);
                // A failure drops any partly written lines, so only complete output is shown.
                Sb.Length = 0;
            }
            // Each Line ends with a newline; the last one is trimmed so the text does not end in a
            // blank line.
            if (Sb.Length > 0 && Sb[Sb.Length - 1] == '\n') Sb.Length--;
            return Sb.ToString();
        }

        // Seconds since the time stored under hash, or -1 when unset.
        private static double Since(ZDO zdo, int hash) {
            long t = zdo.GetLong(hash, 0L);
            // The ZDO holds DateTime ticks, and 0 means never set; the age is measured against the
            // network time, not the local clock.
            return t == 0L ? -1 : (ZNet.instance.GetTime() - new DateTime(t)).TotalSeconds;
        }

        private static void Line(string label, string value) {
            Sb.Append("<color=").Append("#7fccff").Append('>').Append(label).Append("</color> ")
              .Append(value).Append('\n');
        }

        public static string Duration(double seconds) {
            // Rounds up and floors at zero. For example, 3725.3 becomes 3726, shown as "1h 02m";
            // 59.2 becomes 60, shown as "1m 00s"; a negative value shows "0s".
            int s = Mathf.Max(0, Mathf.CeilToInt((float)seconds));
            if (s >= 3600) return (s / 3600) + "h " + (s % 3600 / 60).ToString("00") + "m";
            if (s >= 60) return (s / 60) + "m " + (s % 60).ToString("00") + "s";
            return s + "s";
        }

        private static void PlantLines(Plant p, ZDO zdo) {
            // Only healthy plants get a timer.
            if (p.GetStatus() != Plant.Status.Healthy) return;
            double since = Since(zdo, ZDOVars.s_plantTime);
            if (since < 0 || GrowTime == null) return;
            float grow = (float)GrowTime.Invoke(p, null);
            // For example, a grow time of 3000 with 1200 seconds since planting leaves 1800, shown
            // as "30m 00s"; zero or less shows "any moment".
            double left = grow - since;
            Line("Grown in:", left > 0 ? Duration(left) : "any moment");
        }

        private static void BeehiveLines(Beehive b, ZDO zdo) {
            int level = zdo.GetInt(ZDOVars.s_level);
            Line("Honey:", level + "/" + b.m_maxHoney);
            // A full hive gets only the level line.
            if (level >= b.m_maxHoney) return;
            // The stored product value is taken as the time already counted toward the next unit.
            double left = b.m_secPerUnit - zdo.GetFloat(ZDOVars.s_product);
            Line("Next honey:", "about " + Duration(left));
        }

        /// <summary>
        /// Calls Lines directly, skipping the hover cache, and reuses the shared buffer.
        /// </summary>
        public static object State(Player p) {
            var hover = p != null ? p.GetHoverObject() : null;
            Component c = null;
            if (hover != null) {
                c = hover.GetComponentInParent<Plant>();
                if (c == null) c = hover.GetComponentInParent<Beehive>();
            }
            return new {
                timersOn = TimersOn,
                hover = hover != null ? hover.name : null,
                type = c != null ? c.GetType().Name : null,
                lines = c != null ? Lines(c) : null
            };
        }
    }
}
