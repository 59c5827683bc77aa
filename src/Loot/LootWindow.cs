namespace ValheimMMO.Loot;

using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class LootWindow
{
    public const float Lifetime = 300f;
    public static int Version; // bumped whenever the table or its contents change
    public class Entry { public ItemDrop.ItemData Item; public Vector3 Position; public float ExpiresAt; public string DeliveryId; }
    public static readonly List<Entry> Entries = new();

    // What's sitting unclaimed, by rarity: Rare and Epic counts stamped on the player.
    public const string KeyWaiting = "ValheimMMO.LootWaiting";

    public static void CountWaiting(out int rare, out int epic)
    {
        rare = epic = 0;
        // The same item can sit in more than one of these lists, so it is counted once by
        // reference.
        var seen = new HashSet<ItemDrop.ItemData>(); // an item is counted once
        var all = Entries.Select(e => e.Item)
            .Concat(MasterLoot.Pending.Where(e => e.ServerId == null).Select(e => e.Item))
            .Concat(LootRolls.OwnedItems);
        foreach (var item in all)
            if (item != null && seen.Add(item) && item.m_customData.TryGetValue("ValheimMMO.Rarity", out var r))
            {
                if (r == "2") rare++;
                else if (r == "3") epic++;
            }
    }

    public static void StampWaiting(Player p)
    {
        if (p == null) return;
        CountWaiting(out var rare, out var epic);
        // The key is removed at zero so no stale count stays on the player.
        if (rare == 0 && epic == 0) p.m_customData.Remove(KeyWaiting);
        else p.m_customData[KeyWaiting] = rare + "|" + epic;
    }

    public static void Add(ItemDrop.ItemData item, Vector3 position) => Add(item, position, null);

    // deliveryId is reported back once the entry is taken or dropped.
    // Returns false when the item can't be received rather than adding a null to the table.
    public static bool Add(ItemDrop.ItemData item, Vector3 position, string deliveryId)
    {
        // Use what Receive returns, which can be null; the passed-in item is not added.
        item = Discovery.Receive(item);
        if (item == null) return false;
        // Plain stackable loot tops up matching entries first. Anything with custom
        // data or a delivery id keeps its own row.
        int maxStackSize = item.m_shared.m_maxStackSize;
        if (maxStackSize > 1 && item.m_customData.Count == 0 && deliveryId == null)
        {
            foreach (var existing in Entries)
            {
                // Leftovers get their own row: max 50, an entry at 45 and 20 incoming leave that
                // entry at 50 and a new row of 15.
                if (item.m_stack <= 0) break;
                if (existing.Item.m_dropPrefab != item.m_dropPrefab) continue;
                if (existing.Item.m_quality != item.m_quality) continue;
                if (existing.Item.m_customData.Count > 0) continue;
                if (existing.DeliveryId != null) continue;
                int room = maxStackSize - existing.Item.m_stack;
                if (room <= 0) continue;
                int move = Mathf.Min(room, item.m_stack);
                existing.Item.m_stack += move;
                item.m_stack -= move;
                // Any top-up restarts that entry's lifetime.
                existing.ExpiresAt = Time.time + Lifetime;
            }
            // Fully absorbed stacks add no row and show no loot message.
            if (item.m_stack <= 0) { Version++; return true; }
        }
        var entry = new Entry { Item = item, Position = position,
            ExpiresAt = Time.time + Lifetime, DeliveryId = deliveryId };
        // Gear after gear, everything else after everything else: otherwise a boss
        // table buries the piece you were hunting under a screenful of trophies.
        if (IsGear(item))
            Entries.Insert(Entries.FindLastIndex(x => IsGear(x.Item)) + 1, entry);
        else
            Entries.Add(entry);
        Version++;
        if (LootRoller.HasRarity(item))
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Loot: " + ItemCodec.DisplayName(item));
        return true;
    }

    public static bool Take(Entry e)
    {
        var p = Player.m_localPlayer;
        if (p == null || !Entries.Contains(e)) return false;
        var inv = p.GetInventory();
        if (!inv.CanAddItem(e.Item)) { p.Message(MessageHud.MessageType.Center, "Inventory full"); return false; }
        inv.AddItem(e.Item);
        Entries.Remove(e); Version++;
        // Reported on take as on drop, with whatever id the entry holds.
        Server.DeliveryClient.WindowResolved(e.DeliveryId);
        return true;
    }

    public static void TakeAll()
    {
        // Stops at the first failure, so a full inventory shows its message once.
        foreach (var e in Entries.ToArray()) if (!Take(e)) break;
    }

    // Takes only the gear; the rest stays in the window.
    public static void TakeGear()
    {
        foreach (var e in Entries.ToArray())
            if (IsGear(e.Item) && !Take(e)) break;
    }

    public static bool AnyGear => Entries.Exists(e => IsGear(e.Item));

    public static bool IsGear(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        // Jewellery and bags count as gear too.
        if (Jewelry.IsJewelry(item) || InventoryExt.Bags.IsBag(item)) return true;
        var type = item.m_shared.m_itemType;
        return item.IsWeapon() || type is ItemDrop.ItemData.ItemType.Helmet
            or ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs
            or ItemDrop.ItemData.ItemType.Shoulder or ItemDrop.ItemData.ItemType.Shield
            or ItemDrop.ItemData.ItemType.Utility or ItemDrop.ItemData.ItemType.Trinket;
    }

    public static void DropAll()
    {
        foreach (var e in Entries.ToArray()) Drop(e);
    }

    static void Drop(Entry e)
    {
        // Dropped where the loot was recorded, not at the player, with a random facing.
        ItemDrop.DropItem(e.Item, e.Item.m_stack, e.Position, Quaternion.Euler(0, Random.Range(0f, 360f), 0f));
        Entries.Remove(e); Version++;
        Server.DeliveryClient.WindowResolved(e.DeliveryId);
    }

    public static void Tick()
    {
        if (Entries.Count == 0) return;
        // With no scene (logout, another world) there is nowhere to drop, so the table is emptied
        // without dropping or reporting anything.
        if (ZNetScene.instance == null) { Entries.Clear(); Version++; return; }
        // With no player (dead, before the respawn) the table is kept and runs out once one is back.
        if (Player.m_localPlayer == null) return;
        // The copy is needed because Drop removes from Entries.
        foreach (var e in Entries.ToArray())
            if (Time.time >= e.ExpiresAt) Drop(e);
    }
}
