using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Battlegrounds;
using ValheimMMO.Core;
using ValheimMMO.Pvp;

namespace ValheimMMO.Map
{
    /// <summary>
    /// Inside an open-world PvP zone the big map does not open. Opening it
    /// is refused at SetMapMode, and if it is already open it is folded back
    /// to the minimap. Duels and battleground arenas are not affected.
    /// </summary>
    [HarmonyPatch]
    public static class PvpNoMap
    {
        public const string Text = "The map is useless amid the battle";

        public static ConfigEntry<bool> Rule;
        static float _nextMessage;
        /// <summary>How many times the big map was refused.</summary>
        public static int Refused;
        public static bool? Force;

        public static void Bind(ConfigFile config)
        {
            Rule = ServerConfig.Bind(config, "PvP", "NoMapInOpenPvp", true,
                "Inside open-world PvP zones the minimap shows a plate instead of the map, your arrow and party pins are hidden, and the big map does not open (duels and battlegrounds are not affected)");
        }

        public static bool Blocked
        {
            get
            {
                // A headless instance never blocks. Force then overrides both the config rule and
                // the zone test.
                if (Headless.Is) return false;
                if (Force.HasValue) return Force.Value;
                if (Rule != null && !Rule.Value) return false;
                Player p = Player.m_localPlayer;
                // A battleground arena keeps its map.
                return p != null && PvpZones.Current != null && PvpZones.Current.Contains(p.transform.position)
                    && !InteriorMap.IsInterior(p) && !BgClient.InArena;
            }
        }

        public static void Tell()
        {
            Refused++;
            // The centre message shows at most once every 2 unscaled seconds, but Refused still
            // counts every refusal.
            if (Time.unscaledTime < _nextMessage) return;
            _nextMessage = Time.unscaledTime + 2f;
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Text, 0, null);
        }

        /// <summary>
        /// This catches a big map that was already open when the player walked into a zone. The
        /// Small request passes the prefix because only Large is refused.
        /// </summary>
        public static void Tick()
        {
            Minimap mm = Minimap.instance;
            if (mm != null && mm.m_mode == Minimap.MapMode.Large && Blocked)
            {
                mm.SetMapMode(Minimap.MapMode.Small);
                Tell();
            }
        }

        [HarmonyPatch(typeof(Minimap), "SetMapMode")]
        [HarmonyPrefix]
        static bool Minimap_SetMapMode(Minimap.MapMode mode)
        {
            // Returning false skips the original SetMapMode, so the current mode stays as it was.
            if (mode != Minimap.MapMode.Large || !Blocked) return true;
            Tell();
            return false;
        }
    }
}
