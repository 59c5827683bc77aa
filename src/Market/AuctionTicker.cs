/*
 * Adds auction-house behaviour to Valheim containers that AuctionHouse.IsAuction accepts. A
 * per-container ticker calls AuctionHouse.OwnerExpire every 30 seconds. Harmony patches reset
 * auction state at game start, register views on Awake, replace interaction with the auction UI
 * and rewrite hover text and name. Each container patch checks AuctionEnabled and IsAuction first,
 * so ordinary containers keep their vanilla behaviour.
 */
using ValheimMMO;

namespace ValheimMMO.Market {
  internal sealed class AuctionTicker : UnityEngine.MonoBehaviour {
    private float _t;
    private Container _c;
    /// <summary>
    /// If no Container sits on this object, _c stays null and Update only advances the timer.
    /// </summary>
    private void Awake() { _c = GetComponent < Container > (); }
    private void Update() {
      _t += UnityEngine.Time.deltaTime;
      if (_t < 30f) return;
      // Resetting to zero instead of subtracting 30 drops any overshoot, so intervals run slightly
      // over 30 seconds.
      _t = 0f;
      if (_c != null) AuctionHouse.OwnerExpire(_c);
    }
  }

  [HarmonyLib.HarmonyPatch(typeof(Game), nameof(Game.Start))]
  internal static class Game_Start_AuctionPatch {
    private static void Postfix() {
      AuctionHouse.Register();
      // Pending purchases are cleared on each game start so none carry over from an earlier
      // session.
      AuctionHouse.PendingBuy.Clear();
    }
  }
  [HarmonyLib.HarmonyPatch(typeof(Container), nameof(Container.Awake))]
  internal static class Container_Awake_AuctionPatch {
    private static void Postfix(Container __instance) {
      if (!ValheimMMO.Config.ModConfig.AuctionEnabled.Value) return;
      if (AuctionHouse.IsAuction(__instance))
        AuctionHouse.RegisterView(__instance);
    }
  }
  [HarmonyLib.HarmonyPatch(typeof(Container), nameof(Container.Interact))]
  internal static class Container_Interact_AuctionPatch {
    private static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result) {
      if (!ValheimMMO.Config.ModConfig.AuctionEnabled.Value || !AuctionHouse.IsAuction(__instance)) return true;
      // The interaction reports success, and returning false skips vanilla Interact, so a held key
      // or a non-local character does nothing.
      __result = true;
      if (hold) return false;
      if (character is Player p && p == Player.m_localPlayer) {
        if (ValheimMMO.Pvp.Karma.IsWanted(p)) {
          p.Message(MessageHud.MessageType.Center, "A Casa de Leiloes nao atende procurados.");
          return false;
        }
        AuctionUI.Open(__instance);
      }
      return false;
    }
  }
  [HarmonyLib.HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
  internal static class Container_GetHoverText_AuctionPatch {
    private static void Postfix(Container __instance, ref string __result) {
      if (!ValheimMMO.Config.ModConfig.AuctionEnabled.Value || !AuctionHouse.IsAuction(__instance)) return;
      var z = __instance.m_nview.GetZDO();
      var a = AuctionHouse.ReadListings(z).Count;
      var o = AuctionHouse.ReadOrders(z).Count;
      var m = AuctionHouse.MyMail(z);
      // The mail line appears only when the player's mailbox holds gold or items.
      string mail = (m != null && (m.Gold > 0 || m.Items.Count > 0)) ? $"\n<color=#F4E3B2>Caixa postal: {m.Gold} moedas, {m.Items.Count} item(ns)</color>" : "";
      __result = Localization.instance.Localize($"<color=#F4E3B2>Casa de Leiloes</color>\n{a} anuncio(s), {o} encomenda(s){mail}\n[<color=yellow><b>$KEY_Use</b></color>] abrir");
    }
  }
  [HarmonyLib.HarmonyPatch(typeof(Container), nameof(Container.GetHoverName))]
  internal static class Container_GetHoverName_AuctionPatch {
    private static void Postfix(Container __instance, ref string __result) {
      if (ValheimMMO.Config.ModConfig.AuctionEnabled.Value && AuctionHouse.IsAuction(__instance)) __result = "Casa de Leiloes";
    }
  }
}
