// Stand-in for the game's item holders and drops: Container (an inventory kept in its ZDO),
// TombStone, CharacterDrop, DropTable, DropOnDestroyed.
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    static readonly int s_itemsKey = ZDOVars.s_items;
    static readonly int s_inUseKey = ZDOVars.s_inUse;
    static readonly int s_addedDefaultItemsKey = ZDOVars.s_addedDefaultItems;

    public bool m_autoDestroyEmpty;
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_open;
    public GameObject m_closed;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;
    public GameObject m_destroyedLootPrefab;

    public Inventory m_inventory;
    public ZNetView m_nview;
    public Piece m_piece;
    public uint m_lastRevision = uint.MaxValue;
    public string m_lastDataString = "";
    public bool m_loading;
    public bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride.GetComponent<ZNetView>() : GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged, new Action(OnContainerChanged));
        if (m_nview != null && m_nview.IsValid())
        {
            if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool(s_addedDefaultItemsKey, false))
            {
                AddDefaultItems();
                m_nview.GetZDO().Set(s_addedDefaultItemsKey, true);
            }
            Load();
            m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
            m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
            m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
            m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenRespons);
            m_nview.Register<long>("RequestStack", RPC_RequestStack);
            m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
            m_nview.Register<bool>("StackResponse", RPC_StackResponse);
            m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
            m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
            m_nview.Register<bool>("TakeAllRespons", RPC_TakeAllResponse);
            m_nview.Register<bool>("RPC_TakeAllResponse", RPC_TakeAllResponse);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed() { }

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDefaultItems()
    {
        if (m_defaultItems == null) return;
        foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems()) m_inventory.AddItem(item);
    }

    public void OnContainerChanged()
    {
        if (m_loading) return;
        Save();
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        string data = pkg.GetBase64();
        m_nview.GetZDO().Set(s_itemsKey, data);
        m_lastRevision = m_nview.GetZDO().DataRevision;
        m_lastDataString = data;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        m_lastRevision = m_nview.GetZDO().DataRevision;
        string data = m_nview.GetZDO().GetString(s_itemsKey, "");
        if (string.IsNullOrEmpty(data) || data == m_lastDataString) return false;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
        m_lastDataString = data;
        return true;
    }

    public void Update()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().DataRevision != m_lastRevision) Load();
    }

    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    public bool IsInUse() => m_inUse || m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(s_inUseKey, 0) == 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(s_inUseKey, inUse ? 1 : 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckAccess(long playerID)
    {
        switch (m_privacy)
        {
            case PrivacySetting.Public: return true;
            case PrivacySetting.Private:
            case PrivacySetting.Group:
                return m_piece == null || m_piece.GetCreator() == 0L || m_piece.GetCreator() == playerID;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetHoverName();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        long id = character is Player p ? p.GetPlayerID() : 0L;
        if (!CheckAccess(id)) return true;
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RequestOpen", id);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>The owner's side: a chest nobody uses opens for the asking peer (uid), which gets
    /// the chest (marked in use) and the answer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        bool granted = CheckAccess(playerID) && !IsInUse();
        if (granted)
        {
            m_nview.GetZDO().Set(s_inUseKey, 1);
            m_nview.GetZDO().SetOwner(uid);
        }
        m_nview.InvokeRPC(uid, "OpenRespons", granted);
    }

    /// <summary>The asker's side: a granted chest shows in the inventory window.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OpenRespons(long uid, bool granted)
    {
        if (!granted || Player.m_localPlayer == null || InventoryGui.instance == null) return;
        SetInUse(true);
        InventoryGui.instance.Show(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StackAll()
    {
        if (Player.m_localPlayer == null) return;
        RPC_RequestStack(0L, Player.m_localPlayer.GetPlayerID());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestStack(long uid, long playerID)
    {
        RPC_StackResponse(uid, CheckAccess(playerID));
    }

    /// <summary>The asker's side: a granted request stacks its bags into the chest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_StackResponse(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer != null)
            m_inventory.StackAll(Player.m_localPlayer.GetInventory(), true);
    }

    public bool TakeAll(Humanoid character)
    {
        if (character == null) return false;
        character.GetInventory().MoveAll(m_inventory);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestTakeAll(long uid, long playerID)
    {
        bool granted = CheckAccess(playerID);
        if (granted && Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerID) TakeAll(Player.m_localPlayer);
        RPC_TakeAllResponse(uid, granted);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_TakeAllResponse(long uid, bool granted) { }

    public void DropAllItems() => DropAllItems(m_destroyedLootPrefab);

    public void DropAllItems(GameObject lootContainerPrefab)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        m_inventory.RemoveAll();
    }
}

public class TombStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_text = "$piece_tombstone";
    public GameObject m_floater;
    public float m_spawnUpVel = 5f;
    public StatusEffect m_lootStatusEffect;
    public EffectList m_removeEffect = new EffectList();
    public Container m_container;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    public string GetOwnerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName, "") : "";
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
    public void Setup(string ownerName, long ownerUID)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, ownerName ?? "");
        m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
    }

    public string GetHoverText() => GetHoverName();
    public string GetHoverName() => GetOwnerName();

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (m_container == null || character == null) return false;
        bool ok = m_container.TakeAll(character);
        if (ok && m_container.GetInventory().NrOfItems() == 0) OnTakeAllSuccess();
        return ok;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTakeAllSuccess() { }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;
    public bool m_dropsEnabled = true;
    public bool m_cheated;

    public void Awake()
    {
        m_character = GetComponent<Character>();
    }

    public void SetDropsEnabled(bool enabled) { m_dropsEnabled = enabled; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        List<KeyValuePair<GameObject, int>> drops = GenerateDropList();
        DropItems(drops, transform.position + m_spawnOffset, 0.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, m_character.GetLevel()) : 1;
        foreach (Drop d in m_drops)
        {
            if (d.m_prefab == null) continue;
            if (UnityEngine.Random.value > d.m_chance) continue;
            int n = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (d.m_levelMultiplier) n *= level;
            if (n > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, n));
        }
        return list;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> kv in drops)
        {
            for (int i = 0; i < kv.Value; i++)
            {
                Vector3 offset = UnityEngine.Random.insideUnitSphere * dropArea;
                offset.y = Mathf.Abs(offset.y);
                GameObject go = UnityEngine.Object.Instantiate(kv.Key, centerPos + offset, Quaternion.identity);
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop != null)
                {
                    ItemDrop.OnCreateNew(drop);
                    int stack = Mathf.Min(kv.Value - i, drop.m_itemData.m_shared.m_maxStackSize);
                    if (stack > 1)
                    {
                        drop.SetStack(stack);
                        i += stack - 1;
                    }
                }
            }
        }
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool cheated)
    {
        DropItems(drops, centerPos, dropArea);
    }
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public DropTable Clone()
    {
        DropTable copy = (DropTable)MemberwiseClone();
        copy.m_drops = new List<DropData>(m_drops);
        return copy;
    }

    public bool IsEmpty() => m_drops.Count == 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList() => GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList(int amount)
    {
        var list = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        var pool = new List<DropData>(m_drops);
        for (int i = 0; i < amount && pool.Count > 0; i++)
        {
            DropData d = Pick(pool);
            int stack = Mathf.Max(1, UnityEngine.Random.Range(d.m_stackMin, d.m_stackMax + 1));
            for (int s = 0; s < stack; s++) list.Add(d.m_item);
            if (m_oneOfEach) pool.Remove(d);
        }
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var list = new List<ItemDrop.ItemData>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        var pool = new List<DropData>(m_drops);
        int amount = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < amount && pool.Count > 0; i++)
        {
            DropData d = Pick(pool);
            ItemDrop drop = d.m_item != null ? d.m_item.GetComponent<ItemDrop>() : null;
            if (drop != null)
            {
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = d.m_item;
                item.m_stack = Mathf.Min(Mathf.Max(1, UnityEngine.Random.Range(d.m_stackMin, d.m_stackMax + 1)), Mathf.Max(1, item.m_shared.m_maxStackSize));
                list.Add(item);
            }
            if (m_oneOfEach) pool.Remove(d);
        }
        return list;
    }

    static DropData Pick(List<DropData> pool)
    {
        float total = 0f;
        foreach (DropData d in pool) total += Mathf.Max(0f, d.m_weight);
        if (total <= 0f) return pool[UnityEngine.Random.Range(0, pool.Count)];
        float r = UnityEngine.Random.value * total;
        foreach (DropData d in pool)
        {
            r -= Mathf.Max(0f, d.m_weight);
            if (r <= 0f) return d;
        }
        return pool[pool.Count - 1];
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;
    public float m_spawnYStep = 0.3f;

    public void OnDestroyed()
    {
        Vector3 p = transform.position + Vector3.up * m_spawnYOffset;
        foreach (GameObject go in m_dropWhenDestroyed.GetDropList())
        {
            if (go == null) continue;
            GameObject drop = UnityEngine.Object.Instantiate(go, p, Quaternion.identity);
            ItemDrop.OnCreateNew(drop);
            p += Vector3.up * m_spawnYStep;
        }
    }
}
