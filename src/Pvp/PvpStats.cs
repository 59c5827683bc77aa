using HarmonyLib;
using UnityEngine;
using ValheimMMO.Stats;

namespace ValheimMMO.Pvp {
    public static class PvpStats {
        /// <summary>
        /// Resolve is held in 0..resolveCap; a negative cap counts as 0.
        /// </summary>
        public static float Resolve(Player p) =>
            p == null ? 0f : Mathf.Clamp(StatCalculator.Get(p)[StatType.Resolve], 0f, Mathf.Max(0f, PvpData.Db.gear.resolveCap));

        public static float DealtFactor(Player me, Character target) {
            float f = 1f;
            // Resolve's bonus (PvpDef gear.dealtShare) is against players only — not creatures.
            if (target is Player) f *= 1f + (Resolve(me) * PvpData.Db.gear.dealtShare) / 100f;
            var zone = PvpZones.Current;
            if (zone != null && ZoneObjectives.IHold(zone.Id))
                f *= 1f + zone.Def.objective.buffDamage / 100f;
            return f;
        }

        public static float TakenFactor(Player me, Character attacker) {
            float f = 1f;
            // Players only — Resolve does not teach a dragon to hit softer.
            if (attacker is Player && attacker != me) f *= 1f - Resolve(me) / 100f;
            // Holding the zone's objective cuts damage taken (objective.buffReduction, at most 50%).
            var zone = PvpZones.Current;
            if (zone != null && ZoneObjectives.IHold(zone.Id))
                f *= 1f - Mathf.Clamp(zone.Def.objective.buffReduction, 0f, 50f) / 100f;
            // Resolve 30 and a 50% objective give 0.7 × 0.5 = 0.35. The floor stops a factor above
            // 100% from healing.
            return Mathf.Max(0f, f);
        }
    }

    [HarmonyPatch] public static class PvpPatches {
        [HarmonyPatch(typeof(Player), nameof(Player.IsPVPEnabled))]
        [HarmonyPostfix]
        static void Player_IsPVPEnabled(Player __instance, ref bool __result) {
            // Only turns PvP on; a forced zone never turns it off.
            if (!__result && __instance != null && PvpZones.ForcedAt(__instance.transform.position)) __result = true;
        }

        // The toggle is refused while standing in a forced zone.
        [HarmonyPatch(typeof(Player), nameof(Player.CanSwitchPVP))]
        [HarmonyPostfix]
        static void Player_CanSwitchPVP(Player __instance, ref bool __result) {
            if (__result && PvpZones.ForcedAt(__instance.transform.position)) __result = false;
        }

        /// <summary>The refusal for placing a ward at a point inside a PvP zone; null elsewhere.</summary>
        public static string WardRefusal(Vector3 at) {
            var zone = PvpZones.At(at);
            return zone != null ? $"No wards in {zone.Name}: it is a PvP zone." : null;
        }

        /// <summary>Refuses ward pieces inside PvP zones; other pieces pass.</summary>
        internal static string PlacementRefusal(Building.PlacementRules.Query q) {
            if (q.Piece != null && System.Linq.Enumerable.Contains(Territory.Access.WardPrefabs, q.Piece.name))
                return WardRefusal(q.At);
            return null;
        }

        // Prefixes player names on the enemy HUD with their PvP rank title.
        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        [HarmonyPostfix]
        static void EnemyHud_UpdateHuds(EnemyHud __instance) {
            // m_huds is private, so it is read through reflection.
            if (Huds == null || !(Huds.GetValue(__instance) is System.Collections.IDictionary huds) || huds.Count == 0) return;
            foreach (var v in huds.Values) {
                if (v == null) continue;
                // The field handles are looked up once, from the type of the first HUD entry.
                if (_hudCharacter == null) {
                    var t = v.GetType();
                    _hudCharacter = AccessTools.Field(t, "m_character");
                    _hudName = AccessTools.Field(t, "m_name");
                    if (_hudCharacter == null || _hudName == null) return;
                }
                if (!(_hudCharacter.GetValue(v) is Player owner)) continue;
                if (!(_hudName.GetValue(v) is TMPro.TextMeshProUGUI name) || name == null) continue;
                string title = Honor.Title(PvpClient.RankOfPlayer(owner.GetPlayerName()));
                // A null title means the player has no rank title, so the name is left as it is.
                if (title == null) continue;
                string want = $"<color=#e0a060>{title}</color> ";
                // The postfix runs on every HUD update. While the text still carries the title,
                // prepending again would stack it.
                if (!name.text.Contains(want)) {
                    string text = name.text;
                    // An earlier title is dropped before the current one is prepended.
                    int start = text.IndexOf("<color=#e0a060>");
                    int end = start >= 0 ? text.IndexOf("</color> ", start) : -1;
                    if (end >= 0) text = text.Remove(start, end + "</color> ".Length - start);
                    name.text = want + text;
                }
            }
        }

        static readonly System.Reflection.FieldInfo PlacementGhost = AccessTools.Field(typeof(Player), "m_placementGhost");
        static readonly System.Reflection.FieldInfo Huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
        static System.Reflection.FieldInfo _hudCharacter, _hudName;
    }
}
