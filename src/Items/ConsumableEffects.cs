using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Items
{
    /// <summary>
    /// Efeito de consumo das pocoes e pedras de retorno, antes do vanilla
    /// procurar o status "consume" do item (que no clone nao existe).
    /// </summary>
    internal static class ConsumableEffects
    {
        private const string PotionCdKey = "mmo.cd.potion";
        private const string ReturnCdKey = "mmo.cd.return";

        // O relogio do servidor quando ele existe, para a recarga nao zerar
        // ao trocar de maquina.
        private static double Now()
        {
            // Falls back to local time when there is no network, for example before connecting.
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
        }

        // A recarga vive no m_customData do player como instante absoluto.
        private static double ReadCd(Player p, string key)
        {
            // A missing or unparsable value counts as 0, which means ready right away.
            return p.m_customData.TryGetValue(key, out string raw)
                && double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double t)
                ? t : 0d;
        }

        private static void WriteCd(Player p, string key, double readyAt)
        {
            // The "R" format with invariant culture round-trips the double exactly, whatever the
            // locale.
            p.m_customData[key] = readyAt.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Segundos que faltam para a recarga das pocoes acabar.
        public static float PotionCooldownLeft(Player p)
        {
            // The result is never negative; 0 means the potion can be used.
            return (float)System.Math.Max(0d, ReadCd(p, PotionCdKey) - Now());
        }

        /// <summary>
        /// Aplica o efeito se o item for custom. Devolve true se tratou, com
        /// consumed dizendo se o item gasta uma unidade. Se nao foi possivel
        /// usar (recarga, sem cama), devolve true sem consumir.
        /// </summary>
        public static bool TryUse(Player player, ItemDrop.ItemData item, out bool consumed)
        {
            consumed = false;
            CustomItemDef d = CustomItems.DefFor(item);
            // Returning false lets the vanilla ConsumeItem run as normal.
            if (d == null) return false;

            // A recarga das pocoes e compartilhada de proposito: tomar uma
            // pocao nega a outra ate a recarga acabar.
            switch (d.Effect)
            {
            case "heal":
            case "stamina":
            case "eitr":
                // Heal, stamina and eitr all check and write the same key.
                float left = PotionCooldownLeft(player);
                if (left > 0f)
                {
                    player.Message(MessageHud.MessageType.Center, $"Pocao em recarga ({left:0}s)");
                    // Returning true with consumed false blocks the vanilla use and keeps the
                    // item.
                    return true;
                }
                if (d.Effect == "heal")
                {
                    // The amount is a fraction of the maximum: with 200 max health and Amount
                    // 0.50, the heal is 100.
                    float heal = player.GetMaxHealth() * d.Amount;
                    player.Heal(heal, true);
                    player.Message(MessageHud.MessageType.TopLeft, $"+{heal:0} vida");
                }
                else if (d.Effect == "stamina")
                {
                    float stamina = player.GetMaxStamina() * d.Amount;
                    player.AddStamina(stamina);
                    player.Message(MessageHud.MessageType.TopLeft, $"+{stamina:0} stamina");
                }
                else
                {
                    float eitr = player.GetMaxEitr() * d.Amount;
                    // A character with zero max eitr gets no cooldown and does not lose the
                    // potion.
                    if (eitr <= 0f)
                    {
                        player.Message(MessageHud.MessageType.Center, "Voce nao tem eitr para recuperar.");
                        return true;
                    }
                    player.AddEitr(eitr);
                    player.Message(MessageHud.MessageType.TopLeft, $"+{eitr:0} eitr");
                }
                // A configured cooldown below 1 second is raised to 1.
                WriteCd(player, PotionCdKey, Now() + Mathf.Max(1f, ValheimMMO.Config.ModConfig.PotionCooldown.Value));
                consumed = d.Consumed;
                return true;

            case "return":
                // For the stone, Amount is the cooldown in seconds: 1800 is 30 minutes.
                double readyAt = ReadCd(player, ReturnCdKey);
                double now = Now();
                if (now < readyAt)
                {
                    // Minutes are rounded up, so 61 seconds left shows as "2 min".
                    player.Message(MessageHud.MessageType.Center, $"Pedra de Retorno: {Mathf.CeilToInt((float)(readyAt - now) / 60f)} min de recarga.");
                    return true;
                }
                PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                // With no bed set, nothing happens and no cooldown starts.
                if (prof == null || !prof.HaveCustomSpawnPoint())
                {
                    player.Message(MessageHud.MessageType.Center, "Sem cama marcada: a pedra nao sabe para onde levar.");
                    return true;
                }
                // instant=true: teleporte direto para a cama.
                player.TeleportTo(prof.GetCustomSpawnPoint(), player.transform.rotation, true);
                // The cooldown is at least 10 seconds, and it is written only after the teleport
                // has been started.
                WriteCd(player, ReturnCdKey, now + Mathf.Max(10f, d.Amount));
                player.Message(MessageHud.MessageType.Center, "A pedra o leva para casa.");
                consumed = false;
                return true;
            }

            // Reached only for an unknown Effect string; the vanilla use then runs.
            return false;
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    internal static class ObjectDB_Awake_CustomItemsPatch
    {
        // m_itemByHash e um Dictionary<int, GameObject>: inserir por indice
        // atualiza a chave, nao empilha uma segunda copia do m_items.
        private static void Postfix(ObjectDB __instance)
        {
            CustomItems.RegisterInDb(__instance);
        }
    }

    // CopyOtherDB refaz as listas do ObjectDB, e o Postfix do Awake nao roda
    // de novo. Sem este registro, os itens do mod ficariam de fora.
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class ObjectDB_CopyOtherDB_CustomItemsPatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            CustomItems.RegisterInDb(__instance);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class ZNetScene_Awake_CustomItemsPatch
    {
        private static void Postfix(ZNetScene __instance)
        {
            CustomItems.RegisterInScene(__instance);
        }
    }

    /// <summary>Usa a pocao/pedra do mod antes do efeito de consumo vanilla.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
    internal static class Player_ConsumeItem_CustomItemsPatch
    {
        private static bool Prefix(Player __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
        {
            // Items that are not custom fall through to vanilla.
            if (!ConsumableEffects.TryUse(__instance, item, out bool consumed)) return true;
            if (consumed) inventory.RemoveOneItem(item);
            // Returning false from the prefix skips vanilla entirely; __result tells the caller
            // whether a unit was spent.
            __result = consumed;
            return false;
        }
    }
}
