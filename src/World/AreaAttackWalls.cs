using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.World
{
    // a player's area attack (sledge slam) doesn't hit a creature when terrain, static geometry or a built piece
    // lies between the attacker and the creature
    [HarmonyPatch]
    public static class AreaAttackWalls
    {
        static ConfigEntry<bool> _on;
        static Humanoid _attacker;
        static int _mask;
        public static int Blocked;

        public static void Bind(ConfigFile config)
        {
            _on = ServerConfig.Bind(config, "Combat", "AreaAttackNeedsSight", true,
                "A player's area attack (sledge slam) doesn't hit creatures behind a wall, rock or built piece");
        }

        static int Mask
        {
            // 0 marks the mask as not yet built.
            get { return _mask == 0 ? _mask = LayerMask.GetMask("static_solid", "terrain", "piece") : _mask; }
        }

        [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
        [HarmonyPrefix]
        static void Begin(Humanoid ___m_character) => _attacker = ___m_character as Player;

        [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
        [HarmonyFinalizer]
        static void End() => _attacker = null;

        // each target of the area attack is damaged through Character.Damage: skip it when the line from the attacker is blocked
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        static bool Character_Damage(Character __instance)
        {
            // Players and the attacker itself are never blocked.
            if (_attacker == null || __instance == null || __instance == _attacker || __instance.IsPlayer()) return true;
            if (_on != null && !_on.Value) return true;
            // Any hit on the static_solid, terrain or piece layers between the two centre points cancels
            // the damage.
            if (!Physics.Linecast(_attacker.GetCenterPoint(), __instance.GetCenterPoint(), Mask)) return true;
            Blocked++;
            return false;
        }
    }
}
