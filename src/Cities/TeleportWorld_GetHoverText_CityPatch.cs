/*
 * Harmony postfix that replaces the hover text of portals flagged mmo_city_portal with the
 * destination city and a coloured connection state; other portals keep the game's text.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace ValheimMMO.Cities
{
    // Portal de cidade: mostra o destino e se ele ja esta ligado, no lugar do texto padrao do portal.
    [HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
    internal static class TeleportWorld_GetHoverText_CityPatch
    {
        private static void Postfix(TeleportWorld __instance, ref string __result)
        {
            ZNetView nv = __instance.m_nview;
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (z == null || !z.GetBool("mmo_city_portal", false))
            {
                return;
            }
            string tag = z.GetString(ZDOVars.s_tag, "");
            int tier = 0;
            // The tier is read only from tags shaped mmo_city_<n>; other tags or bad digits leave
            // 0, and the name falls back to 'cidade' when ByTier returns null.
            if (tag.StartsWith("mmo_city_", StringComparison.Ordinal))
            {
                int.TryParse(tag.Substring("mmo_city_".Length), out tier);
            }
            CityDef def = CitySystem.ByTier(tier);
            string destino = def != null ? def.Name : "cidade";
            bool full = __instance.HaveTarget();
            // Green when the portal has a target, amber when the city is founded but unpaired, red
            // otherwise; the use prompt appears only when connected.
            string estado = full ? "<color=#8FD16A>conectado</color>"
                : CitySystem.IsFounded(tier) ? "<color=#E0B04A>destino sem par por perto</color>"
                : "<color=#E04A3A>cidade ainda nao fundada</color>";
            __result = "Portal da cidade\nDestino: <color=#F4E3B2>" + destino + "</color>  [" + estado + "]"
                + (full ? "\n[<color=yellow><b>$KEY_Use</b></color>] atravessar" : "");
            // Localize runs last so the $KEY_Use token in the prompt is resolved.
            __result = Localization.instance.Localize(__result);
        }
    }
}
