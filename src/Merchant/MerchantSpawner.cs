using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;

namespace ValheimMMO.Merchant
{
    /// <summary>
    /// Mercador que nasce junto das pedras iniciais do mundo.
    ///
    /// Nasce uma vez por mundo, marcado por uma global key, e so quando o jogador
    /// esta perto da pedra inicial. O prefab vem do ZNetScene pelo nome configurado.
    /// </summary>
    internal static class MerchantSpawner
    {
        public const string GlobalKey = "mmo_merchant_spawned";
        public const string ZdoTag = "mmo_merchant";

        private static float _timer;

        /// <summary>
        /// Eh um mercador nosso se o ZDO estiver marcado ou se estiver na lista
        /// das cidades do CitySystem.
        /// </summary>
        public static bool IsMerchant(Trader trader)
        {
            if (trader == null) return false;
            var nv = trader.GetComponent<ZNetView>();
            var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null) return false;
            // A trader without a valid ZNetView or ZDO is never ours, even when CitySystem would
            // claim it.
            return zdo.GetBool(ZdoTag) || Cities.CitySystem.IsCityMerchant(trader);
        }

        /// <summary>
        /// Tier do mercador, ou -1 se nao for nosso. Mercador marcado no ZDO conta
        /// como o inicial (0) quando as cidades estao desligadas.
        /// </summary>
        public static int TierOf(Trader trader)
        {
            if (trader == null) return -1;
            // City merchants take their tier from CitySystem before the ZDO tag is read, so a city
            // tier wins over the tag.
            if (Cities.CitySystem.IsCityMerchant(trader)) return Cities.CitySystem.CityTierOf(trader);

            var nv = trader.GetComponent<ZNetView>();
            var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo != null && zdo.GetBool(ZdoTag))
                return ModConfig.CitiesEnabled.Value
                    ? ModConfig.SpawnMerchantTier.Value
                    : 0;
            return -1;
        }

        public static void Tick(Player player, float dt)
        {
            if (!ModConfig.MerchantEnabled.Value || player == null) return;

            // Com as cidades ligadas, os mercadores nascem pelo CitySystem; este
            // spawn so vale com elas desligadas.
            if (ModConfig.CitiesEnabled.Value) return;

            // The checks run at most once every 5 seconds of accumulated dt; the timer resets only
            // after reaching 5, so the calls in between return early.
            _timer += dt;
            if (_timer < 5f) return;
            _timer = 0f;

            if (ZoneSystem.instance == null || ZNetScene.instance == null) return;
            // The global key belongs to the world, so once it is set no player ever spawns the
            // starting merchant again in that world.
            if (ZoneSystem.instance.GetGlobalKey(GlobalKey)) return;

            // Ancora: a pedra inicial, que existe em todo mundo.
            if (!ZoneSystem.instance.GetLocationIcon("StartTemple", out var anchor)) return;

            // So tenta com o jogador perto das pedras iniciais.
            if (Vector3.Distance(player.transform.position, anchor) > 40f) return;

            // Ja existe um mercador nosso perto.
            foreach (var t in UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsSortMode.None))
            {
                if (!IsMerchant(t)) continue;
                if (Vector3.Distance(t.transform.position, anchor) < 60f)
                {
                    // Another merchant of ours already stands within 60 of the stones, so the key
                    // is set without spawning, which keeps the check from running again.
                    ZoneSystem.instance.SetGlobalKey(GlobalKey);
                    return;
                }
            }

            var spawnPos = anchor + new Vector3(
                ModConfig.MerchantOffsetX.Value, 0f, ModConfig.MerchantOffsetZ.Value);

            if (Spawn(spawnPos, anchor, out var error))
            {
                ZoneSystem.instance.SetGlobalKey(GlobalKey);
                player.Message(MessageHud.MessageType.TopLeft,
                    "Um mercador se instalou perto das pedras iniciais.");
                Plugin.Log.LogInfo($"[Mercador] Spawnado em {spawnPos}.");
            }
            else
            {
                Plugin.Log.LogWarning($"[Mercador] Falha ao spawnar: {error}");
                // The key is also set after a failed spawn, so a bad prefab name logs one warning
                // per world instead of one every five seconds.
                ZoneSystem.instance.SetGlobalKey(GlobalKey);
            }
        }

        public static bool Spawn(Vector3 pos, Vector3 lookAt, out string error)
        {
            error = null;

            var prefab = ZNetScene.instance?.GetPrefab(ModConfig.MerchantPrefab.Value);
            if (prefab == null) { error = $"prefab '{ModConfig.MerchantPrefab.Value}' nao encontrado no ZNetScene"; return false; }
            if (prefab.GetComponent<Trader>() == null) { error = "prefab nao tem componente Trader"; return false; }
            if (prefab.GetComponent<ZNetView>() == null) { error = "prefab nao tem ZNetView"; return false; }

            // assenta no chao
            if (ZoneSystem.instance.GetGroundHeight(pos, out float groundY))
                pos.y = groundY;

            // vira na direcao do centro da pedra
            var dir = lookAt - pos;
            dir.y = 0f;
            // When the spawn point is almost exactly on the anchor (squared distance at most
            // 0.01), LookRotation would get a near-zero vector, so the identity rotation is used.
            var rot = dir.sqrMagnitude > 0.01f ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity;

            var go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            var nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) { error = "ZNetView invalido apos instanciar"; return false; }

            // The tag on the ZDO is what IsMerchant and TierOf read back, and marking the ZDO
            // persistent keeps the merchant across save and reload.
            nv.GetZDO().Set(ZdoTag, true);
            nv.GetZDO().Persistent = true;

            var trader = go.GetComponent<Trader>();
            if (trader != null)
                trader.m_name = ModConfig.MerchantName.Value;

            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateStats", typeof(float))]
    internal static class Player_UpdateStats_MerchantPatch
    {
        private static void Postfix(Player __instance, float dt)
        {
            // Only the local player drives the spawn check, so each client checks only its own
            // position.
            if (__instance == Player.m_localPlayer) MerchantSpawner.Tick(__instance, dt);
        }
    }

    [HarmonyPatch(typeof(Trader), "Start")]
    internal static class Trader_Start_NamePatch
    {
        private static void Postfix(Trader __instance)
        {
            // Assim o nome aparece mesmo nos mercadores antigos.
            if (MerchantSpawner.IsMerchant(__instance))
                __instance.m_name = ModConfig.MerchantName.Value;
        }
    }

    [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
    internal static class Trader_GetAvailableItems_Patch
    {
        // A flag cobre o tempo do FillList da loja: o Prefix de StoreGui.FillList
        // liga e o Postfix desliga na saida.
        internal static bool InStore;

        private static void Postfix(Trader __instance, ref System.Collections.Generic.List<Trader.TradeItem> __result)
        {
            if (!ModConfig.MerchantEnabled.Value) return;
            // Our wares replace the list only while the store is being filled or shown, so other
            // callers of GetAvailableItems still see the trader's own items.
            if (!InStore && !StoreGui.IsVisible()) return;

            int tier = MerchantSpawner.TierOf(__instance);
            if (tier < 0) return;

            __result = MerchantItems.ListFor(tier, 0f);
        }
    }

    [HarmonyPatch(typeof(StoreGui), "FillList")]
    internal static class StoreGui_FillList_Patch
    {
        /// <summary>
        /// The Postfix clears the flag when FillList returns.
        /// </summary>
        private static void Prefix() => Trader_GetAvailableItems_Patch.InStore = true;
        private static void Postfix() => Trader_GetAvailableItems_Patch.InStore = false;
    }

    /// <summary>
    /// Um ObjectDB novo invalida o catalogo do mercador, para a lista ser
    /// montada de novo com o estado atual.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_MerchantPatch
    {
        private static void Postfix() => MerchantItems.Invalidate();
    }
}
