using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;
using ValheimMMO.Systems;

namespace ValheimMMO.Cities;

/// <summary>
/// Objects whose Y position is above 2000 keep their placed height; the same 2000 limit is used
/// when settling city NPCs.
/// </summary>
[HarmonyPatch(typeof(SnapToGround), "Snap")]
internal static class SnapToGround_Snap_InteriorPatch
{
    static bool Prefix(SnapToGround __instance)
    {
        if (__instance == null) return true;
        // Objects placed high above the terrain (interiors) must not snap down to the ground.
        return __instance.transform.position.y <= 2000f;
    }
}

/// <summary>Helpers compartilhados da pesquisa de solo.</summary>
internal static class Ground
{
    /// <summary>
    /// Returns true only when the zone system reports ground at this point; on false, h holds pos.y
    /// unchanged.
    /// </summary>
    public static bool HeightTerreno(Vector3 pos, out float h)
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out h)) return true;
        h = pos.y;
        return false;
    }

    /// <summary>
    /// Falls back to the world generator's height when the zone system has no ground, so it returns
    /// false only when neither is available.
    /// </summary>
    public static bool Height(Vector3 pos, out float h)
    {
        if (HeightTerreno(pos, out h)) return true;
        if (WorldGenerator.instance != null)
        {
            h = WorldGenerator.instance.GetHeight(pos.x, pos.z);
            return true;
        }
        h = pos.y;
        return false;
    }
}

/// <summary>
/// When enabled, the no-build area of the start temple (the spawn) is ignored so cities can
/// be built there; any other no-build location falls back to the vanilla check.
/// </summary>
[HarmonyPatch(typeof(Location), "IsInsideNoBuildLocation")]
internal static class Location_IsInsideNoBuildLocation_Patch
{
    static bool Prefix(Vector3 point, ref bool __result)
    {
        if (!ModConfig.CityBuildAtSpawn.Value) return true; // vanilla

        // Any no-build location containing the point, other than the start temple, hands the
        // decision back to the vanilla method.
        foreach (Location loc in Location.s_allLocations)
        {
            if (loc == null || !loc.m_noBuild) continue;
            if (!loc.IsInside(point, 0f, true)) continue;
            // The spawn temple is allowed...
            if (Utils.GetPrefabName(loc.gameObject).StartsWith("StartTemple", System.StringComparison.Ordinal)) continue;
            // ...any other no-build location is left to the vanilla check.
            return true;
        }
        // Reached when the point is in no no-build location or only in the start temple, so
        // building is allowed.
        __result = false;
        return false;
    }
}

/// <summary>Pecas da cidade nao recebem dano.</summary>
[HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
internal static class WearNTear_RPC_Damage_CityPatch
{
    static bool Prefix(WearNTear __instance) => !CitySystem.IsCityPiece(__instance);
}

/// <summary>...nem pelo caminho local (ApplyDamage).</summary>
[HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
internal static class WearNTear_ApplyDamage_CityPatch
{
    /// <summary>
    /// Skipping this method leaves the caller with false, as if no damage was applied.
    /// </summary>
    static bool Prefix(WearNTear __instance, ref bool __result)
    {
        if (!CitySystem.IsCityPiece(__instance)) return true;
        __result = false;
        return false;
    }
}

/// <summary>Pecas da cidade nao sao removiveis.</summary>
[HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
internal static class WearNTear_RPC_Remove_CityPatch
{
    static bool Prefix(WearNTear __instance) => !CitySystem.IsCityPiece(__instance);
}

/// <summary>Portais mantidos pela cidade nao aceitam interacao do jogador.</summary>
[HarmonyPatch(typeof(TeleportWorld), "Interact")]
internal static class TeleportWorld_Interact_CityPatch
{
    /// <summary>
    /// Only portals whose ZDO has the mmo_city_portal flag are blocked; portals without a valid
    /// network view run vanilla.
    /// </summary>
    static bool Prefix(TeleportWorld __instance, Humanoid human, ref bool __result)
    {
        ZNetView nv = __instance.GetComponent<ZNetView>();
        ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
        if (zdo == null || !zdo.GetBool("mmo_city_portal")) return true; // portal vanilla
        (human as Player)?.Message(MessageHud.MessageType.Center, "Este portal e mantido pela cidade.");
        __result = false;
        return false;
    }
}

/// <summary>Tick das cidades para o jogador local.</summary>
[HarmonyPatch(typeof(Player), "UpdateStats", new System.Type[] { typeof(float) })]
internal static class Player_UpdateStats_CityPatch
{
    static void Postfix(Player __instance, float dt)
    {
        // Only the local player's stats update drives the client tick, so other players never
        // advance it.
        if (__instance == Player.m_localPlayer)
            CitySystem.Tick(__instance, dt);
    }
}

/// <summary>Tick das cidades a cada atualizacao da rede.</summary>
[HarmonyPatch(typeof(ZNet), "Update")]
internal static class ZNet_Update_CityPatch
{
    static void Postfix()
    {
        CitySystem.ServerTick(Time.deltaTime);
    }
}
