using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.InventorySlots
{
    // Reaplica CarrySlots a cada ~1s.
    [HarmonyPatch(typeof(Player), "UpdateStats", new[] { typeof(float) })]
    internal static class Player_UpdateStats_SlotsPatch
    {
        // Accumulated across all players whose UpdateStats runs, so with several Player instances
        // the one-second period is shared rather than per player.
        private static float _timer;

        private static void Postfix(Player __instance, float dt)
        {
            _timer += dt;
            // Throttles Apply to roughly once per second; the remainder past 1 is discarded, so
            // the period drifts slightly longer than 1s.
            if (_timer < 1f) return;
            _timer = 0f;

            CarrySlots.Apply(__instance);
        }
    }

    // Ajusta a altura do inventário ao carregar.
    [HarmonyPatch(typeof(Player), "Load")]
    internal static class Player_Load_SlotsPatch
    {
        private static void Postfix(Player __instance)
        {
            var inv = __instance?.GetInventory();
            if (inv == null) return;

            // Inventário que não é o do player local: nunca usa CarrySlots nem o
            // layout da faixa de equipamento. Só aumenta a altura até o último
            // item que esteja abaixo da linha 40.
            if (Game.instance == null || Player.m_localPlayer != __instance)
            {
                // Starts from the current last row, so the height never shrinks here; items at row
                // 40 or below are ignored and never stretch a non-local inventory.
                int usedRows = inv.m_height - 1; // y interno 0..height-2
                foreach (var it in inv.GetAllItems())
                    if (it.m_gridPos.y > usedRows && it.m_gridPos.y < 40)
                        usedRows = it.m_gridPos.y;
                int loot = usedRows + 1;
                if (loot != inv.m_height) inv.m_height = loot;
                return;
            }

            // With the equipment strip on, Layout sets the height itself, so the item scan below
            // would only fight it.
            if (EquipmentRow.Enabled)
            {
                // A faixa monta sozinha a altura certa (mochila + faixa de armadura).
                EquipmentRow.Layout(__instance, CarrySlots.DesiredRows(__instance));
                return;
            }

            int maxY = inv.m_height - 1; // y interno 0..height-2
            foreach (var it in inv.GetAllItems())
                if (it.m_gridPos.y > maxY) maxY = it.m_gridPos.y;

            // Nunca diminui abaixo das linhas ocupadas por itens
            int itemHeight = maxY + 1;
            // Example: items reach y=5 (itemHeight 6) and DesiredRows is 4, giving 6, so carried
            // items are never cut off by a smaller target.
            int desired = Mathf.Max(itemHeight, CarrySlots.DesiredRows(__instance));

            if (desired != inv.m_height)
            {
                inv.m_height = desired;
                // Raised only when the height actually changes, and without syncing or sending
                // changes.
                inv.Changed(synced: false, sendChanges: false);
            }
        }
    }
}
