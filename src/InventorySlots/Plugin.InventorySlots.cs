using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValheimMMO.InventorySlots;

/// <summary>
/// Fileira de equipamento no inventario: 2 linhas abaixo da mochila comum. Os itens equipados
/// moram nessas posicoes do grid de verdade, marcados por uma tag em m_customData; o save e o
/// vanilla (a posicao e a tag vao junto com o item).
/// </summary>
internal static class EquipmentRow
{
    public sealed class Slot
    {
        public string Name;   // nome logico (nao e localizado; serve pra guarda/log)
        public int Index;     // posicao na fileira, da esquerda pra direita
        public Slot(string n, int i) { Name = n; Index = i; }
    }

    // Slot i mora em (i % largura, EqRowStart + i / largura); o indice e o contrato da fileira.
    public static readonly Slot[] Slots = new[]
    {
        new Slot("Flechas", 0), new Slot("Capacete", 1), new Slot("Peito", 2),
        new Slot("Pernas", 3), new Slot("Capa", 4), new Slot("Utilitario", 5), new Slot("Amuleto", 6),
    };

    public static bool Enabled => Config.ModConfig.EquipmentRowEnabled.Value;

    public static bool IsPlayerInventory(Inventory inv) =>
        inv != null && Player.m_localPlayer != null && inv == Player.m_localPlayer.GetInventory();

    // Primeira linha da fileira de equipamento (as EquipRows ultimas linhas do inventario).
    public static int EqRowStart(Inventory inv) => Mathf.Max(1, inv.m_height - EquipRows);

    // Linhas da mochila de verdade: tudo abaixo disso, no inventario do jogador, e a fileira.
    public static int BagRows(Inventory inv) =>
        Enabled && IsPlayerInventory(inv) ? EqRowStart(inv) : inv.m_height;

    public static bool IsEquipPos(Inventory inv, int x, int y) =>
        Enabled && IsPlayerInventory(inv) && y >= EqRowStart(inv);

    public static bool IsInEquipSlot(ItemDrop.ItemData item)
    {
        if (item == null || Player.m_localPlayer == null) return false;
        var inv = Player.m_localPlayer.GetInventory();
        return IsEquipPos(inv, item.m_gridPos.x, item.m_gridPos.y);
    }

    // Posicao (x, y) de um slot na fileira = Slot.Index no widget.
    public static Vector2i PosOf(Inventory inv, Slot slot) =>
        new Vector2i(slot.Index % inv.m_width, EqRowStart(inv) + slot.Index / inv.m_width);

    // Slot da fileira onde a posicao cai (null se (x,y) nao e posicao da fileira/slot).
    public static Slot SlotAt(Inventory inv, int x, int y)
    {
        if (!IsEquipPos(inv, x, y)) return null;
        // Cells are numbered row by row from the band start. With width 8, (x 1, y start+1) gives
        // index 9, which is past the 7 slots, so it returns null.
        int idx = (y - EqRowStart(inv)) * inv.m_width + x;
        return idx >= 0 && idx < Slots.Length ? Slots[idx] : null;
    }

    // Slot certo pra um item pelo posto dele (null = item que nao veste: fica na mochila comum).
    public static Slot SlotFor(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null) return null;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Ammo:                                     return Slots[0]; // flechas e machados
            case ItemDrop.ItemData.ItemType.Helmet:                                   return Slots[1];
            case ItemDrop.ItemData.ItemType.Chest:                                    return Slots[2];
            case ItemDrop.ItemData.ItemType.Legs:                                     return Slots[3];
            case ItemDrop.ItemData.ItemType.Shoulder:                                 return Slots[4];
            case ItemDrop.ItemData.ItemType.Utility:                                  return Slots[5];
            case ItemDrop.ItemData.ItemType.Trinket:                                  return Slots[6];
            default:                                                                  return null;
        }
    }

    // O item vale no slot? So se o slot for o do posto dele.
    public static bool Fits(Slot slot, ItemDrop.ItemData item) =>
        slot != null && SlotFor(item) == slot;

    // Marca em m_customData: item posto na fileira pelo mod.
    public const string Tag = "mmo_eq";
    const int LegacyVirtualRow = 100;     // banda virtual da 2.2.0; nao usada mais (guarda legado)
    public const int EquipRows = 2;       // linhas da fileira de equipamento

    // Item que ocupa a posicao do slot na fileira
    public static ItemDrop.ItemData ItemIn(Inventory inv, Slot slot)
    {
        var p = PosOf(inv, slot);
        return inv.GetItemAt(p.x, p.y);
    }

    /// <summary>
    /// The tag only needs to exist; its value is never read.
    /// </summary>
    static bool Tagged(ItemDrop.ItemData item) => item?.m_customData != null && item.m_customData.ContainsKey(Tag);
    static void SetTag(ItemDrop.ItemData item, bool on)
    {
        if (item == null) return;
        if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
        // A missing dictionary is created before writing, so both setting and clearing work on
        // items without custom data.
        if (on) item.m_customData[Tag] = "1"; else item.m_customData.Remove(Tag);
    }

    // Primeira posicao livre da mochila de verdade (linhas acima da fileira). Sem ela = -1,-1.
    public static Vector2i FindBagSlot(Inventory inv, bool topFirst = true)
    {
        int bag = BagRows(inv);
        if (topFirst)
        {
            for (int y = 0; y < bag; y++)
                for (int x = 0; x < inv.m_width; x++)
                    if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        else
        {
            for (int y = bag - 1; y >= 0; y--)
                for (int x = 0; x < inv.m_width; x++)
                    if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    public static int BagEmptySlots(Inventory inv)
    {
        int n = 0, bag = BagRows(inv);
        for (int y = 0; y < bag; y++)
            for (int x = 0; x < inv.m_width; x++)
                if (inv.GetItemAt(x, y) == null) n++;
        return n;
    }

    // Posiciona no slot certo da fileira e marca
    public static void PlaceInSlot(Inventory inv, ItemDrop.ItemData item)
    {
        if (!Enabled || inv == null || item == null || !IsPlayerInventory(inv)) return;
        var slot = SlotFor(item);
        if (slot == null) return;

        var pos = PosOf(inv, slot);
        // The tag is set before the early return, so an item already in place still gets it.
        SetTag(item, true);
        if (item.m_gridPos == pos) return;

        var occupant = inv.GetItemAt(pos.x, pos.y);
        if (occupant != null && occupant != item)
        {
            // An equipped occupant is never moved. The new item then stays where it was, tagged.
            if (occupant.m_equipped) return; // nao desposiciona item equipado, nunca; fica onde esta
            ReturnToBag(inv, occupant, force: true);
            // If the occupant could not leave, for example because the bag was full, the cell is
            // still taken, so nothing moves.
            if (inv.GetItemAt(pos.x, pos.y) != null) return; // mochila cheia: nao movimenta
        }

        item.m_gridPos = pos;
        inv.Changed(false, false);
    }

    static float _lastFullWarn;

    // Item de volta pra mochila comum (desequipou ou foi movido pelo drag). Mochila cheia -> o item
    // fica no slot.
    public static void ReturnToBag(Inventory inv, ItemDrop.ItemData item, bool force = false)
    {
        if (!Enabled || inv == null || item == null || !IsPlayerInventory(inv)) return;
        // Outside the band there is nothing to move; only the stale tag is cleared.
        if (!force && !IsEquipPos(inv, item.m_gridPos.x, item.m_gridPos.y)) { SetTag(item, false); return; }
        var free = FindBagSlot(inv);
        if (free.x < 0) // cheio: item fica no slot; aviso no maximo a cada 10 s
        {
            // Time.time starts near zero and _lastFullWarn starts at 0, so a warning is skipped in
            // the first 10 seconds of a session.
            if (Time.time - _lastFullWarn > 10f && Player.m_localPlayer != null)
            {
                _lastFullWarn = Time.time;
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    "Mochila cheia: " + Localization.instance.Localize(item.m_shared.m_name) + " ficou no slot de equipamento.");
            }
            return;
        }
        item.m_gridPos = free;
        SetTag(item, false);
        inv.Changed(false, false);
    }

    // Expande o inventario pela banda de equipamento e reposiciona os itens marcados. So chama
    // Changed quando alguma posicao ou a altura mudou.
    public static void Layout(Player player, int bagRows)
    {
        if (!Enabled || player == null) return;
        var inv = player.GetInventory();
        // Both reads come from the same player, so this only stops when the inventory is null.
        if (inv == null || inv != player.GetInventory()) return;
        // The bag never drops below 4 rows, the vanilla height that the panel resize also uses as
        // its base.
        bagRows = Mathf.Max(4, bagRows);

        // Positions are rewritten in the loops below, so they walk a snapshot rather than the live
        // item list.
        var items = new List<ItemDrop.ItemData>(inv.GetAllItems());

        // 1. Legado: itens na banda virtual da 2.2.0 -> voltam pra mochila de verdade
        foreach (var it in items)
            if (it.m_gridPos.y >= LegacyVirtualRow)
            {
                // A legacy item keeps the tag only if it is still equipped, so step 3 can send it
                // back to its slot. The (-1,-1) position hands it to step 4 otherwise.
                SetTag(it, it.m_equipped);
                it.m_gridPos = new Vector2i(-1, -1);
            }

        // 2. Itens sem tag abaixo da mochila: na banda de equipamento atual sao re-acomodados no
        //    passo 4; acima dela a mochila cresce ate cobri-los.
        foreach (var it in items)
            if (!Tagged(it) && it.m_gridPos.y >= 0 && it.m_gridPos.y >= bagRows && it.m_gridPos.y < LegacyVirtualRow)
            {
                // This still compares against the old height, because m_height is only reset after
                // this loop. An untagged item in the old equipment band is unplaced; one above it
                // stretches the bag, e.g. y = 6 with bagRows 4 gives bagRows 7.
                if (it.m_gridPos.y >= inv.m_height - EquipRows) it.m_gridPos = new Vector2i(-1, -1);
                else bagRows = it.m_gridPos.y + 1;
            }

        // The equipment band is always the last EquipRows rows, so with 5 bag rows the height is 7
        // and the band is rows 5 and 6.
        int bandH = bagRows + EquipRows;
        // A height change alone is enough to raise Changed, even when no item moves.
        bool changed = inv.m_height != bandH;
        inv.m_height = bandH;

        // 3. Marcados: equipados voltam pro slot; marcados desequipados perdem a tag e sao
        //    re-acomodados no passo 4
        foreach (var it in items)
        {
            if (!Tagged(it)) continue;
            // Only equipped items with a known slot keep the tag; anything else is untagged and
            // unplaced for step 4.
            var slot = it.m_equipped ? SlotFor(it) : null;
            if (slot == null) { SetTag(it, false); it.m_gridPos = new Vector2i(-1, -1); continue; }
            var pos = PosOf(inv, slot);
            var occ = inv.GetItemAt(pos.x, pos.y);
            // An equipped occupant keeps the cell and the newcomer loses it. An unequipped
            // occupant is evicted and re-placed in step 4.
            if (occ != null && occ != it)
            {
                if (occ.m_equipped) { SetTag(it, false); it.m_gridPos = new Vector2i(-1, -1); continue; }
                occ.m_gridPos = new Vector2i(-1, -1);
                SetTag(occ, false);
            }
            if (it.m_gridPos != pos) { it.m_gridPos = pos; changed = true; }
        }

        // 4. Fora do grid ou item sem tag na banda: vai pra primeira vaga da mochila; sem vaga,
        //    pra primeira vaga da banda; sem nenhuma, o inventario ganha uma linha.
        foreach (var it in items)
        {
            // This also catches items that earlier steps moved to (-1,-1), and untagged items left
            // inside the band.
            bool outside = it.m_gridPos.x < 0 || it.m_gridPos.y < 0
                        || it.m_gridPos.y >= bandH
                        || (it.m_gridPos.y >= bagRows && !Tagged(it));
            if (!outside) continue;
            var free = FindBagSlot(inv);
            if (free.x < 0) // mochila cheia: procura vaga na banda
            {
                free = new Vector2i(-1, -1);
                // With the bag full, a free band cell is still better than growing, even though it
                // sits in the equipment rows.
                for (int y = bagRows; y < bandH && free.x < 0; y++)
                    for (int x = 0; x < inv.m_width; x++)
                        if (inv.GetItemAt(x, y) == null) { free = new Vector2i(x, y); break; }
            }
            if (free.x < 0) // banda cheia tambem: cresce uma linha
            {
                foreach (var o in inv.GetAllItems())
                    if (o.m_gridPos.y >= bagRows && o.m_gridPos.y < bandH) o.m_gridPos = new Vector2i(o.m_gridPos.x, o.m_gridPos.y + 1);
                inv.m_height++; bandH++; free = new Vector2i(0, bagRows); bagRows++;
            }
            it.m_gridPos = free;
            changed = true;
        }

        // Changed is skipped while no Game instance exists, e.g. when loading before gameplay
        // starts.
        if (changed && Game.instance != null) inv.Changed(false, false);
    }

    // Guarda periodica: item na banda legada dispara Layout; equipado fora da fileira vai pro slot;
    // desequipado na fileira volta pra mochila.
    public static void Validate(Player player)
    {
        if (!Enabled || player == null) return;
        var inv = player.GetInventory();
        if (inv == null) return;
        int eqRow = EqRowStart(inv);

        foreach (var it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
        {
            // Layout rebuilds every position, so the rest of this pass would act on stale data;
            // the loop stops here.
            if (it.m_gridPos.y >= LegacyVirtualRow) { Layout(player, CarrySlots.DesiredRows(player)); return; }
            if (it.m_equipped)
            { if (SlotFor(it) != null && it.m_gridPos.y < eqRow) PlaceInSlot(inv, it); }
            else if (it.m_gridPos.y >= eqRow)
                ReturnToBag(inv, it);
        }
    }
}

// ===========================================================================
// Patches
// ===========================================================================
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
internal static class Humanoid_EquipItem_RowPatch
{
    static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
    {
        // Only a successful equip by the local player moves an item into the row.
        if (!__result || !(__instance is Player player) || player != Player.m_localPlayer) return;
        EquipmentRow.PlaceInSlot(player.GetInventory(), item);
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
internal static class Humanoid_UnequipItem_RowPatch
{
    static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
    {
        if (!(__instance is Player player) || player != Player.m_localPlayer || item == null) return;
        // So volta pra mochila se de fato desequipou
        if (!item.m_equipped) EquipmentRow.ReturnToBag(player.GetInventory(), item);
    }
}

// FindEmptySlot do jogador pula a fileira de equipamento (itens soltos nunca caem nela)
[HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
internal static class Inventory_FindEmptySlot_RowPatch
{
    static bool Prefix(Inventory __instance, bool topFirst, ref Vector2i __result)
    {
        if (!EquipmentRow.Enabled || !EquipmentRow.IsPlayerInventory(__instance)) return true;
        // Loose items never land in the equipment row; -1,-1 means the bag itself is full.
        __result = EquipmentRow.FindBagSlot(__instance, topFirst);
        return false;
    }
}

// Fileira de equipamento nao entra no contador de espaco livre da mochila
[HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
internal static class Inventory_GetEmptySlots_RowPatch
{
    static void Postfix(Inventory __instance, ref int __result)
    {
        if (EquipmentRow.Enabled && EquipmentRow.IsPlayerInventory(__instance))
            __result = EquipmentRow.BagEmptySlots(__instance);
    }
}

// HaveEmptySlot segue a mesma regra do FindEmptySlot
[HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
internal static class Inventory_HaveEmptySlot_RowPatch
{
    static void Postfix(Inventory __instance, ref bool __result)
    {
        if (EquipmentRow.Enabled && EquipmentRow.IsPlayerInventory(__instance))
            __result = EquipmentRow.FindBagSlot(__instance, true).x >= 0;
    }
}

// Capacidade real: espaco livre nas pilhas existentes + vagas da mochila x tamanho maximo da pilha
[HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
internal static class Inventory_CanAddItem_RowPatch
{
    static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
    {
        // This only narrows a vanilla yes; a vanilla no is kept.
        if (!__result || item == null || !EquipmentRow.Enabled || !EquipmentRow.IsPlayerInventory(__instance)) return;
        // A non-positive stack means the whole item stack.
        if (stack <= 0) stack = item.m_stack;
        // Example: 10 free in existing stacks plus 2 empty bag cells at a max stack of 50 gives
        // 110, enough for a stack of 100. The equipment row cells are not counted.
        __result = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel)
                 + EquipmentRow.BagEmptySlots(__instance) * item.m_shared.m_maxStackSize >= stack;
    }
}

// Item adicionado numa linha abaixo do inventario (ate a linha 40): a altura acompanha
[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
internal static class Inventory_AddItemAt_RowPatch
{
    static void Prefix(Inventory __instance, ItemDrop.ItemData item, int x, int y)
    {
        if (item == null) return;
        // Growing the height first keeps the vanilla bounds check from rejecting rows below the
        // grid, up to row 39.
        if (y >= __instance.m_height && y < 40 && x >= 0 && x < __instance.m_width)
            __instance.m_height = y + 1; // posicao abaixo do grid: acompanha
    }
}

// Drag de/para a fileira: soltar na fileira equipa (so no slot certo); tirar da fileira desequipa.
// Os demais fluxos seguem no vanilla.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
internal static class InventoryGui_OnSelectedItem_RowPatch
{
    static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (!EquipmentRow.Enabled) return true;
        var player = Player.m_localPlayer;
        if (player == null || __instance.m_dragGo == null || __instance.m_dragItem == null) return true;

        var target = grid.GetInventory();
        var dragged = __instance.m_dragItem;
        var source = __instance.m_dragInventory;
        if (!EquipmentRow.IsPlayerInventory(target) && !EquipmentRow.IsPlayerInventory(source)) return true;

        var pi = player.GetInventory();
        bool toRow = EquipmentRow.IsPlayerInventory(target) && EquipmentRow.IsEquipPos(target, pos.x, pos.y);
        bool fromRow = EquipmentRow.IsPlayerInventory(source) && EquipmentRow.IsEquipPos(source, dragged.m_gridPos.x, dragged.m_gridPos.y);
        if (!toRow && !fromRow) return true; // nenhum lado e grid da fileira: vanilla

        if (toRow)
        {
            var slot = EquipmentRow.SlotAt(target, pos.x, pos.y);
            if (!EquipmentRow.Fits(slot, dragged))
            {
                player.Message(MessageHud.MessageType.Center, slot != null ? "Esse slot e para: " + slot.Name + "." : "Slot invalido.");
                return false; // drag segue com o item no cursor
            }
            // Vindo de outro inventario (bau etc.): primeiro entra na mochila
            if (source != pi)
            {
                var freePos = EquipmentRow.FindBagSlot(pi);
                if (freePos.x < 0) { player.Message(MessageHud.MessageType.Center, "Mochila cheia."); return false; }
                // After the move, the object in the bag may differ from the dragged reference, so
                // the item is fetched again from the target cell.
                if (!pi.MoveItemToThis(source, dragged, dragged.m_stack, freePos.x, freePos.y)) return false;
                dragged = pi.GetItemAt(freePos.x, freePos.y); // referencia do item que ficou na mochila
                if (dragged == null) { __instance.SetupDragItem(null, null, 1); return false; }
            }
            // Item na mochila ou no slot errado: equipa; EquipItem marca e posiciona no slot certo
            if (!dragged.m_equipped) player.EquipItem(dragged, false);
            else EquipmentRow.PlaceInSlot(pi, dragged);
            __instance.SetupDragItem(null, null, 1); // tira o item do cursor
            return false;
        }

        // item da fileira -> mochila (ou fileira -> fileira)
        var fromSlot = EquipmentRow.SlotAt(pi, dragged.m_gridPos.x, dragged.m_gridPos.y);
        if (dragged.m_equipped) player.UnequipItem(dragged, false);
        if (target == pi)
        {
            var occ = pi.GetItemAt(pos.x, pos.y);
            // Destino ocupado: troca so se o ocupante vale no slot de onde o item saiu
            if (occ != null && occ != dragged)
            {
                // A swap is allowed only if the occupant can go into the slot the dragged item is
                // leaving. Otherwise the dragged item just goes back to the first free bag cell.
                if (!EquipmentRow.Fits(fromSlot, occ))
                {
                    EquipmentRow.ReturnToBag(pi, dragged, force: true);
                    __instance.SetupDragItem(null, null, 1);
                    return false;
                }
                // This runs after UnequipItem, whose postfix may already have moved the dragged
                // item to the bag. In that case prevPos is that bag cell.
                var prevPos = dragged.m_gridPos; // troca de posicoes
                dragged.m_gridPos = pos;
                occ.m_gridPos = prevPos;
                if (dragged.m_customData != null) dragged.m_customData.Remove("mmo_eq"); // saiu da fileira
                // Equipping the occupant lets its own postfix tag it and seat it in its slot.
                player.EquipItem(occ, false);
                pi.Changed(false, false);
            }
            else
            {
                dragged.m_gridPos = pos;
                if (dragged.m_customData != null) dragged.m_customData.Remove("mmo_eq"); // saiu da fileira
                pi.Changed(false, false);
            }
            __instance.SetupDragItem(null, null, 1); // tira o item do cursor
            return false;
        }
        if (dragged.m_customData != null) dragged.m_customData.Remove("mmo_eq"); // saiu da fileira
        // The tag is dropped before vanilla moves the item into the other inventory, so it does
        // not carry over as an equipment marker.
        return true; // destino e outro inventario: vanilla
    }
}

// Substitui o vanilla: so cai no chao o item fora do grid. Banda legada (100..102) e linhas abaixo
// do grid ate 40 ficam (a migracao do Layout resolve).
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropInvalidItems))]
internal static class Humanoid_DropInvalidItems_RowPatch
{
    static bool Prefix(Humanoid __instance)
    {
        // Other humanoids keep the vanilla behaviour.
        if (!(__instance is Player player)) return true;
        var inv = player.GetInventory();
        if (inv == null) return true;
        var invalid = new List<ItemDrop.ItemData>();
        foreach (var it in inv.GetAllItems())
        {
            var p = it.m_gridPos;
            // The legacy band is skipped here so Layout, not the drop, can migrate these items.
            bool legacyLow = p.y >= LegacyBandLow && p.y <= LegacyBandHigh && p.x >= 0;
            if (legacyLow) continue; // legado 2.2.x: a migracao do Layout resolve, nao o drop
            bool belowGrid = p.y >= inv.GetHeight() && p.y < 40 && p.x >= 0 && p.x < inv.GetWidth();
            if (belowGrid) continue; // abaixo do grid, dentro da largura: o Layout re-acomoda
            bool gridOrRow = p.y >= 0 && p.y < inv.GetHeight() && p.x >= 0 && p.x < inv.GetWidth();
            if (!gridOrRow) invalid.Add(it);
        }
        if (invalid.Count > 0)
        {
            Plugin.Log.LogInfo($"[Inventario] {invalid.Count} item(ns) fora do grid de verdade; caem no chao (vanilla).");
            foreach (var it in invalid) player.DropItem(inv, it, it.m_stack);
        }
        // Returning false means vanilla never drops anything for players, only this filtered list.
        return false; // sempre: substitui o vanilla
    }
    const int LegacyBandLow = 100, LegacyBandHigh = 102;
}

// Guarda periodico: saida em estado estranho nao deixa item fantasma (throttle: ~1 checagem/s)
[HarmonyPatch(typeof(Player), nameof(Player.UpdateStats), new[] { typeof(float) })]
internal static class Player_UpdateStats_RowPatch
{
    static float _timer;
    static void Postfix(Player __instance, float dt)
    {
        if (__instance != Player.m_localPlayer) return;
        _timer += dt;
        // The check runs at most about once per second; leftover time is discarded rather than
        // carried over.
        if (_timer < 1f) return;
        _timer = 0f;
        EquipmentRow.Validate(__instance);
    }
}

// Painel e grid do jogador crescem na vertical com as linhas da mochila acima de 4
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateInventory))]
internal static class InventoryGui_UpdateInventory_ResizePatch
{
    static InventoryGui _gui;
    static float _basePanelHeight = -1f, _baseGridHeight = -1f;
    static int _lastRows = -1;

    static void Postfix(InventoryGui __instance, Player player)
    {
        var inv = player?.GetInventory();
        if (inv == null || __instance?.m_player == null || __instance?.m_playerGrid == null) return;
        var gridRT = __instance.m_playerGrid.transform as RectTransform;
        if (gridRT == null) return;
        // Base heights are taken once per GUI instance, before any resize, so the growth is always
        // added to the vanilla size and never stacks up.
        if (_gui != __instance) { _gui = __instance; _lastRows = -1; _basePanelHeight = __instance.m_player.rect.height; _baseGridHeight = gridRT.rect.height; }

        int rows = EquipmentRow.BagRows(inv);
        // The panel is only resized when the bag row count changes, not every frame.
        if (rows == _lastRows) return;
        _lastRows = rows;
        // Uma altura de elemento do grid por linha da mochila acima das 4 do vanilla
        float delta = Mathf.Max(0, rows - 4) * __instance.m_playerGrid.m_elementSpace;
        __instance.m_player.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _basePanelHeight + delta);
        gridRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _baseGridHeight + delta);
        __instance.m_playerGrid.ResetView();
    }
}

// Junta pilhas do mesmo item, mesma qualidade e mesmo nivel de mundo na mochila do jogador.
// Fora da conta: itens equipados, a primeira linha e a fileira de equipamento.
internal static class StackFix
{
    internal static int Consolidar(Inventory inv, out int bloqueadosPorNivel)
    {
        bloqueadosPorNivel = 0;
        if (inv == null) return 0;
        var elegiveis = new List<ItemDrop.ItemData>();
        foreach (var it in inv.GetAllItems())
            if (Elegivel(inv, it)) elegiveis.Add(it);

        int juntados = 0;
        // Each stack absorbs later stacks in list order. Emptied sources are set to null so later
        // passes skip them.
        for (int i = 0; i < elegiveis.Count; i++)
        {
            var destino = elegiveis[i];
            if (destino == null) continue;
            for (int j = i + 1; j < elegiveis.Count; j++)
            {
                var origem = elegiveis[j];
                if (origem == null || origem.m_stack <= 0) continue;
                if (origem.m_shared.m_name != destino.m_shared.m_name || origem.m_quality != destino.m_quality) continue;
                // A matching item with a different world level is counted as blocked, not merged.
                // Each such pair counts once, so one item can be counted several times.
                if (origem.m_worldLevel != destino.m_worldLevel) { bloqueadosPorNivel++; continue; }
                int livre = destino.m_shared.m_maxStackSize - destino.m_stack;
                // A full destination cannot take more, so the scan moves on to the next
                // destination.
                if (livre <= 0) break;
                int movido = Mathf.Min(livre, origem.m_stack);
                destino.m_stack += movido;
                origem.m_stack -= movido;
                juntados += movido;
                if (origem.m_stack <= 0)
                {
                    // An emptied source leaves the inventory; a partly drained one keeps its
                    // remainder and stays in the list.
                    inv.RemoveItem(origem);
                    elegiveis[j] = null;
                }
            }
        }
        // Changed is raised only when something actually moved.
        if (juntados > 0) inv.Changed(false, false);
        return juntados;
    }

    static bool Elegivel(Inventory inv, ItemDrop.ItemData it)
    {
        if (it == null || it.m_shared == null) return false;
        // Items that cannot stack above 1 are never merged.
        if (it.m_shared.m_maxStackSize <= 1) return false;
        if (it.m_equipped) return false;
        // The first row is left alone, so those stacks are never merged or removed.
        if (it.m_gridPos.y == 0) return false;
        // The equipment row and anything below it stay out of the merge.
        if (it.m_gridPos.y >= EquipmentRow.BagRows(inv)) return false;
        return true;
    }

    internal static void ConsolidarJogador(bool silencioseNada)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        // With silencioseNada set, "nothing to merge" is not shown, but the world-level warning
        // still is.
        int juntados = Consolidar(player.GetInventory(), out int bloqueados);
        if (juntados > 0)
            player.Message(MessageHud.MessageType.TopLeft, $"Pilhas juntadas: {juntados} item(ns).");
        else if (!silencioseNada)
            player.Message(MessageHud.MessageType.TopLeft, "Nada para juntar.");
        if (bloqueados > 0)
        {
            player.Message(MessageHud.MessageType.TopLeft, $"{bloqueados} pilha(s) nao juntam: nivel de mundo diferente.");
            Plugin.Log.LogInfo($"[Mochila] {bloqueados} par(es) de pilha com o mesmo item e selo de nivel de mundo diferente; o jogo nao junta esses.");
        }
    }
}

// Depois do "pegar tudo" de um container, junta as pilhas da mochila
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll))]
internal static class InventoryGui_OnTakeAll_StackFixPatch
{
    static void Postfix()
    {
        // A failure while merging is only logged, so the take-all action itself is never affected.
        try
        {
            StackFix.ConsolidarJogador(true);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Mochila] falha ao juntar pilhas: " + e.Message);
        }
    }
}
