// Stand-in for the game's Inventory (a grid of items: add with stacking, remove, count, find,
// move, weight, save/load through ZPackage, change notification).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public const int currentVersion = 108;

    public string m_name = "";
    public Sprite m_bkg;
    public int m_width = 4;
    public int m_height = 4;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    public float m_totalWeight;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name ?? "";
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public Sprite GetBkg() => m_bkg;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetWidth(int width) { m_width = width; Changed(); }
    public void SetHeight(int height) { m_height = height; Changed(); }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public float GetTotalWeight()
    {
        float w = 0f;
        foreach (ItemDrop.ItemData it in m_inventory) w += it.GetWeight();
        m_totalWeight = w;
        return w;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed(bool synced = false, bool sendChanges = true)
    {
        GetTotalWeight();
        m_onChanged?.Invoke();
    }

    // ---- finding ----
    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_gridPos.x == x && it.m_gridPos.y == y) return it;
        return null;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => item != null && m_inventory.Contains(item);

    public bool ContainsItemByName(string name)
    {
        foreach (ItemDrop.ItemData it in m_inventory) if (it.m_shared.m_name == name) return true;
        return false;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) => ContainsItemByName(name);

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            string n = isPrefabName ? (it.m_dropPrefab != null ? it.m_dropPrefab.name : "") : it.m_shared.m_name;
            if (n == name && (quality < 0 || it.m_quality == quality)) return it;
        }
        return null;
    }

    public ItemDrop.ItemData GetItem(int index) => index >= 0 && index < m_inventory.Count ? m_inventory[index] : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        ItemDrop.ItemData best = null;
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            bool ammo = it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
            if (!ammo || it.m_shared.m_ammoType != ammoName) continue;
            if (matchPrefabName != null && (it.m_dropPrefab == null || it.m_dropPrefab.name != matchPrefabName)) continue;
            if (best == null || it.m_gridPos.y < best.m_gridPos.y || it.m_gridPos.y == best.m_gridPos.y && it.m_gridPos.x < best.m_gridPos.x) best = it;
        }
        return best;
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        var list = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData it in m_inventory) if (it.m_equipped) list.Add(it);
        return list;
    }

    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_shared.m_useDurability && it.m_durability < it.GetMaxDurability()) worn.Add(it);
    }

    public void GetValuableItems(List<ItemDrop.ItemData> items)
    {
        foreach (ItemDrop.ItemData it in m_inventory) if (it.m_shared.m_value > 0) items.Add(it);
    }

    public bool IsTeleportable(bool checkAll = false)
    {
        foreach (ItemDrop.ItemData it in m_inventory) if (!it.m_shared.m_teleportable) return false;
        return true;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData it in m_inventory)
            if ((name == null || it.m_shared.m_name == name) && (quality < 0 || it.m_quality == quality)) n += it.m_stack;
        return n;
    }

    // ---- free space ----
    public bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < m_width && y < m_height;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        else
        {
            for (int y = m_height > 1 ? 1 : 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
            for (int x = 0; x < m_width && m_height > 1; x++)
                if (GetItemAt(x, 0) == null) return new Vector2i(x, 0);
        }
        return new Vector2i(-1, -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetEmptySlots()
    {
        int used = 0;
        foreach (ItemDrop.ItemData it in m_inventory) if (InBounds(it.m_gridPos.x, it.m_gridPos.y)) used++;
        return Mathf.Max(0, m_width * m_height - used);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEmptySlot() => GetEmptySlots() > 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_shared.m_name == name && it.m_quality == quality && it.m_stack < it.m_shared.m_maxStackSize) return it;
        return null;
    }

    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int n = 0;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_shared.m_name == name && it.m_stack < it.m_shared.m_maxStackSize) n += it.m_shared.m_maxStackSize - it.m_stack;
        return n;
    }

    int FreeStackSpaceFor(ItemDrop.ItemData item)
    {
        int n = 0;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it != item && it.m_shared.m_name == item.m_shared.m_name && it.m_quality == item.m_quality && it.m_stack < it.m_shared.m_maxStackSize)
                n += it.m_shared.m_maxStackSize - it.m_stack;
        return n;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        if (stack <= 0) stack = item.m_stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int space = GetEmptySlots() * max;
        if (max > 1) space += FreeStackSpaceFor(item);
        return space >= stack;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        return CanAddItem(drop.m_itemData, stack > 0 ? stack : drop.m_itemData.m_stack);
    }

    static bool TopFirst(ItemDrop.ItemData item)
    {
        if (item.IsWeapon()) return true;
        var t = item.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.Tool || t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.Utility;
    }

    // ---- adding ----
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        bool ok = AddItemInternal(item);
        Changed();
        return ok;
    }

    bool AddItemInternal(ItemDrop.ItemData item)
    {
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        if (max > 1)
        {
            foreach (ItemDrop.ItemData it in m_inventory)
            {
                if (item.m_stack <= 0) break;
                if (it == item || it.m_shared.m_name != item.m_shared.m_name || it.m_quality != item.m_quality || it.m_stack >= max) continue;
                int n = Mathf.Min(max - it.m_stack, item.m_stack);
                it.m_stack += n;
                item.m_stack -= n;
            }
            if (item.m_stack <= 0) return true;
        }
        while (item.m_stack > max)
        {
            Vector2i s = FindEmptySlot(TopFirst(item));
            if (s.x < 0) return false;
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = max;
            part.m_gridPos = s;
            m_inventory.Add(part);
            item.m_stack -= max;
        }
        Vector2i slot = FindEmptySlot(TopFirst(item));
        if (slot.x < 0) return false;
        item.m_gridPos = slot;
        m_inventory.Add(item);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null) return false;
        return AddItem(item, item.m_stack, pos.x, pos.y);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int x, int y) => item != null && AddItem(item, item.m_stack, x, y);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck = false)
    {
        if (item == null || amount <= 0) return false;
        if (!skipValidPositionCheck && !InBounds(x, y)) return false;
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at != null)
        {
            if (at == item) return false;
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality) return false;
            if (at.m_stack + amount > at.m_shared.m_maxStackSize) return false;
            at.m_stack += amount;
            Changed();
            return true;
        }
        ItemDrop.ItemData placed;
        if (amount == item.m_stack && !m_inventory.Contains(item)) placed = item;
        else
        {
            placed = item.Clone();
            placed.m_stack = amount;
        }
        placed.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(placed);
        Changed();
        return true;
    }

    static ItemDrop.ItemData NewItemFromPrefab(GameObject prefab, int quality, int variant, long crafterID, string crafterName)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_quality = Mathf.Max(1, quality);
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_durability = item.GetMaxDurability();
        item.m_equipped = false;
        return item;
    }

    ItemDrop.ItemData AddStacks(ItemDrop.ItemData template, int stack, Vector2i? position)
    {
        if (template == null) return null;
        if (stack <= 0) stack = 1;
        template.m_stack = stack;
        if (position.HasValue)
        {
            Vector2i p = position.Value;
            if (InBounds(p.x, p.y) && GetItemAt(p.x, p.y) == null && stack <= Mathf.Max(1, template.m_shared.m_maxStackSize))
            {
                template.m_gridPos = p;
                m_inventory.Add(template);
                Changed();
                return template;
            }
        }
        if (!CanAddItem(template, stack)) return null;
        int max = Mathf.Max(1, template.m_shared.m_maxStackSize);
        ItemDrop.ItemData first = null;
        int left = stack;
        while (left > 0)
        {
            ItemDrop.ItemData part = first == null ? template : template.Clone();
            part.m_stack = Mathf.Min(left, max);
            left -= part.m_stack;
            AddItemInternal(part);
            if (first == null) first = part;
        }
        Changed();
        return first;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool cheated = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop.ItemData item = NewItemFromPrefab(prefab, quality, variant, crafterID, crafterName);
        if (item == null) return null;
        item.m_pickedUp = pickedUp;
        item.m_cheated = cheated;
        return AddStacks(item, stack, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp = false, bool cheated = false, bool skipValidPositionCheck = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop.ItemData item = NewItemFromPrefab(prefab, quality, variant, crafterID, crafterName);
        if (item == null) return null;
        item.m_pickedUp = pickedUp;
        item.m_cheated = cheated;
        return AddStacks(item, stack, position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        ItemDrop.ItemData item = NewItemFromPrefab(prefab, drop.m_itemData.m_quality, drop.m_itemData.m_variant, 0L, "");
        return AddStacks(item, amount, null) != null;
    }

    // ---- removing ----
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(int index)
    {
        if (index < 0 || index >= m_inventory.Count) return;
        m_inventory.RemoveAt(index);
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        if (amount <= 0) return;
        var matches = m_inventory.FindAll(it => it.m_shared.m_name == name && (itemQuality < 0 || it.m_quality == itemQuality));
        matches.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData it in matches)
        {
            if (amount <= 0) break;
            int n = Mathf.Min(it.m_stack, amount);
            it.m_stack -= n;
            amount -= n;
            if (it.m_stack <= 0) m_inventory.Remove(it);
        }
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveUnequipped()
    {
        m_inventory.RemoveAll(it => !it.m_equipped);
        Changed();
    }

    // ---- moving ----
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || item == null || !CanAddItem(item)) return false;
        fromInventory.RemoveItem(item);
        item.m_equipped = false;
        bool ok = AddItem(item);
        if (!ok) { fromInventory.m_inventory.Add(item); fromInventory.Changed(); }
        return ok;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || item == null || amount <= 0) return false;
        amount = Mathf.Min(amount, item.m_stack);
        if (fromInventory == this)
        {
            ItemDrop.ItemData at = GetItemAt(x, y);
            if (at == item) return true;
            if (at == null && amount == item.m_stack && InBounds(x, y))
            {
                item.m_gridPos = new Vector2i(x, y);
                Changed();
                return true;
            }
        }
        ItemDrop.ItemData moved = item.Clone();
        moved.m_stack = amount;
        moved.m_equipped = false;
        if (!AddItem(moved, amount, x, y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        if (fromInventory == null || fromInventory == this) return;
        foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(fromInventory.m_inventory))
        {
            if (!CanAddItem(it)) continue;
            fromInventory.m_inventory.Remove(it);
            it.m_equipped = false;
            AddItemInternal(it);
        }
        fromInventory.Changed();
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int StackAll(Inventory fromInventory, bool message = false)
    {
        if (fromInventory == null || fromInventory == this) return 0;
        int moved = 0;
        foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(fromInventory.m_inventory))
        {
            if (it.m_equipped || it.m_shared.m_maxStackSize <= 1 || !ContainsItemByName(it.m_shared.m_name)) continue;
            int space = FreeStackSpaceFor(it);
            int n = Mathf.Min(space, it.m_stack);
            if (n <= 0) continue;
            ItemDrop.ItemData part = it.Clone();
            part.m_stack = n;
            AddItemInternal(part);
            fromInventory.RemoveItem(it, n);
            moved += n;
        }
        if (moved > 0) Changed();
        return moved;
    }

    // ---- save / load ----
    public void Save(ZPackage pkg)
    {
        pkg.Write(currentVersion);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData it in m_inventory) ItemDrop.ItemData.Save(pkg, it);
    }

    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = version >= 108 ? pkg.ReadUShort() : pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            var item = new ItemDrop.ItemData();
            ItemDrop.ItemData.Load(pkg, item, (Version.Item)version);
            m_inventory.Add(item);
        }
        Changed();
    }
}
