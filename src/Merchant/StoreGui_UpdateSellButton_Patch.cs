using HarmonyLib;
using UnityEngine.UI;
using ValheimMMO.Config;

namespace ValheimMMO.Merchant
{
    [HarmonyPatch(typeof(StoreGui), "UpdateSellButton")]
    internal static class StoreGui_UpdateSellButton_Patch
    {
        // Depois do original (que ativa/desativa o botão com base na seleção),
        // se a loja é de um Mercador, força o "Vender" a ficar
        // desativado — não se vende para um Mercador.
        private static void Postfix(StoreGui __instance)
        {
            // With the option off the postfix does nothing, so the original's enable/disable
            // decision stands for every trader.
            if (!ModConfig.MerchantEnabled.Value) return;
            if (__instance?.m_sellButton == null) return;
            // Only the button's state changes; a Merchant's store still shows the sell button,
            // just greyed out.
            if (MerchantSpawner.IsMerchant(__instance.m_trader))
                __instance.m_sellButton.interactable = false;
        }
    }
}
