using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Items
{
    /// <summary>
    /// Remove itens com o prefixo do mod que nao existem mais nesta versao e
    /// limpa chaves de customData que o mod deixou de usar. O prefixo
    /// reservado e o que distingue um item velho do mod de qualquer outra coisa.
    /// </summary>
    internal static class ItemGuard
    {
        // Whitelist, nao blacklist: so os prefabs listados aqui sobrevivem
        // com o prefixo do mod.
        private static readonly HashSet<string> Permitidos = new HashSet<string>(StringComparer.Ordinal)
        {
            "MMO_PocaoVidaMenor", "MMO_PocaoVida", "MMO_PocaoVidaGrande",
            "MMO_PocaoStamina", "MMO_PocaoEitr", "MMO_PedraRetorno",
            "MMO_MapaExplorador",
            "MMO_ManoplaRaio", "MMO_ManoplaFogo",
            "MMO_ManoplaVeneno", "MMO_ManoplaGelo"
        };

        // Chaves de customData que o mod nao usa mais e so sobraram em item velho.
        private static readonly string[] ChavesMortas = { "mmo_named", "mmo_named_mult" };

        /// <summary>
        /// Items with either reserved prefix are candidates for removal; anything else is never
        /// touched.
        /// </summary>
        private static bool EhPrefixoDeMod(string nome)
        {
            return !string.IsNullOrEmpty(nome)
                && (nome.StartsWith("MMO_", StringComparison.Ordinal)
                    || nome.StartsWith("AdagasCruzadas_", StringComparison.Ordinal));
        }

        private static string PrefabDe(ItemDrop.ItemData item)
        {
            // An empty string rather than null, so the prefix checks return false for unknown
            // items.
            return item == null ? "" : item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        }

        internal static bool EhItemRemovido(ItemDrop.ItemData item)
        {
            string pref = PrefabDe(item);
            // Itens com prefixo AdagasCruzadas_ nunca sao removidos aqui.
            if (EhPrefixoDeMod(pref) && pref.StartsWith("AdagasCruzadas_", StringComparison.Ordinal))
                return false;
            // A name with the prefix that is not in Permitidos gets removed, so any new mod item
            // must be added to Permitidos.
            return EhPrefixoDeMod(pref) && !Permitidos.Contains(pref);
        }

        internal static bool LimpaCustomData(ItemDrop.ItemData item)
        {
            // Returns true only if at least one dead key was actually removed.
            if (item?.m_customData == null || item.m_customData.Count == 0) return false;
            bool limpou = false;
            foreach (string k in ChavesMortas)
                limpou |= item.m_customData.Remove(k);
            return limpou;
        }

        internal static int Limpa(Inventory inv, out int limpos, string ondeParaLog)
        {
            limpos = 0;
            if (inv == null) return 0;

            // Works on a copy of the item list because RemoveItem changes the inventory's own
            // list.
            List<ItemDrop.ItemData> itens = new List<ItemDrop.ItemData>(inv.GetAllItems());
            List<ItemDrop.ItemData> morrem = new List<ItemDrop.ItemData>();

            foreach (ItemDrop.ItemData item in itens)
            {
                if (EhItemRemovido(item)) morrem.Add(item);
                else if (LimpaCustomData(item)) limpos++;
            }

            foreach (ItemDrop.ItemData item in morrem)
            {
                Plugin.Log.LogInfo($"[Guarda] item de versao antiga removido de {ondeParaLog}: '{PrefabDe(item)}' x{item.m_stack}.");
                inv.RemoveItem(item);
            }
            // Change notice is sent only when something changed, to avoid saves and network sync
            // for no reason.
            if (morrem.Count > 0 || limpos > 0) inv.Changed(false, false);
            return morrem.Count;
        }

        internal static void LimpaJogador(Player p)
        {
            if (p == null) return;
            int removidos = Limpa(p.GetInventory(), out int limpos, "mochila");
            if (removidos > 0)
                p.Message(MessageHud.MessageType.Center, $"{removidos} item(ns) de versao antiga do mod foram removidos da mochila.");
            if (limpos > 0)
                Plugin.Log.LogInfo($"[Guarda] {limpos} item(ns) da mochila perderam dado de mecanismo removido.");
        }
    }

    /// <summary>
    /// Ao carregar o jogador local, limpa a mochila dele.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    internal static class Player_Load_ItemGuardPatch
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's backpack is cleaned; other players' backpacks are left
            // alone.
            if (__instance != Player.m_localPlayer) return;
            // The catch keeps a cleanup failure from breaking the player load.
            try { ItemGuard.LimpaJogador(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning($"[Guarda] falha na mochila: {e.Message}"); }
        }
    }

    /// <summary>
    /// Ao abrir um bau, limpa o inventario dele, mas so quando este cliente
    /// e o dono do objeto.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    internal static class InventoryGui_Show_ItemGuardPatch
    {
        private static void Postfix(Container container)
        {
            if (container == null) return;
            try
            {
                // Only the object's owner edits the chest, so changes are not made by clients
                // whose data would be overwritten.
                if (container.m_nview == null || !container.m_nview.IsValid() || !container.m_nview.IsOwner()) return;
                int removidos = ItemGuard.Limpa(container.GetInventory(), out int limpos,
                    $"bau em {container.transform.position:F0}");
                if (removidos > 0 && Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        $"{removidos} item(ns) de versao antiga foram removidos deste bau.");
                if (limpos > 0)
                    Plugin.Log.LogInfo($"[Guarda] {limpos} item(ns) do bau perderam dado de mecanismo removido.");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Guarda] falha no bau: {e.Message}"); }
        }
    }
}
