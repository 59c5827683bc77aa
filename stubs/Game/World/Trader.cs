// Stand-in for the game's Trader (a merchant NPC: its wares and the items it accepts) and its
// store window, StoreGui.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_buyKey = "";
    }

    [Serializable]
    public class TraderUseItem
    {
        public ItemDrop m_prefab;
        public string m_setsGlobalKey = "";
        public bool m_removesItem;
    }

    public string m_name = "Haldor";
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<TraderUseItem> m_useItems = new List<TraderUseItem>();

    public virtual void Start()
    {
    }

    public string GetHoverText() => m_name + "\n[E] Trade";

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        StoreGui.instance?.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        foreach (TraderUseItem useItem in m_useItems)
        {
            if (useItem.m_prefab == null || item.m_shared.m_name != useItem.m_prefab.m_itemData.m_shared.m_name) continue;
            if (!string.IsNullOrEmpty(useItem.m_setsGlobalKey)) ZoneSystem.instance?.SetGlobalKey(useItem.m_setsGlobalKey);
            if (useItem.m_removesItem) user.GetInventory().RemoveItem(item, 1);
            return true;
        }
        return false;
    }

    public List<TradeItem> GetAvailableItems()
    {
        var list = new List<TradeItem>();
        foreach (TradeItem item in m_items)
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)))
                list.Add(item);
        return list;
    }

    public void OnBought(TradeItem item)
    {
    }

    public void OnSold()
    {
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public GameObject m_rootPanel;
    public Button m_sellButton;
    public RectTransform m_listRoot;
    public TMP_Text m_coinText;
    public ItemDrop m_coinPrefab;
    public EffectList m_sellEffects = new EffectList();
    public Trader m_trader;
    public List<GameObject> m_itemList = new List<GameObject>();
    public Trader.TradeItem m_selectedItem;

    public virtual void Awake()
    {
        instance = this;
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public virtual void Update()
    {
    }

    public static bool IsVisible() => instance != null && instance.m_rootPanel != null && instance.m_rootPanel.activeSelf;

    public void Show(Trader trader)
    {
        m_trader = trader;
        m_rootPanel?.SetActive(true);
        FillList();
    }

    public void Hide()
    {
        m_trader = null;
        m_rootPanel?.SetActive(false);
    }

    public void FillList()
    {
        m_itemList.Clear();
        if (m_trader != null && m_selectedItem == null)
        {
            List<Trader.TradeItem> items = m_trader.GetAvailableItems();
            if (items.Count > 0) m_selectedItem = items[0];
        }
        if (m_coinText != null) m_coinText.text = GetPlayerCoins().ToString();
    }

    /// <summary>The first item in the local player's inventory that has a value (what the sell button sells).</summary>
    public ItemDrop.ItemData GetSellableItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return null;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if (item.m_shared.m_value > 0) return item;
        return null;
    }

    public int GetPlayerCoins()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_coinPrefab == null) return 0;
        return player.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name);
    }

    public void BuySelectedItem()
    {
        Player player = Player.m_localPlayer;
        if (m_selectedItem == null || m_selectedItem.m_prefab == null || player == null || m_coinPrefab == null) return;
        if (GetPlayerCoins() < m_selectedItem.m_price) return;
        Inventory inventory = player.GetInventory();
        inventory.RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, m_selectedItem.m_price);
        inventory.AddItem(m_selectedItem.m_prefab.gameObject.name, m_selectedItem.m_stack, m_selectedItem.m_prefab.m_itemData.m_quality, m_selectedItem.m_prefab.m_itemData.m_variant, 0L, "");
        m_trader?.OnBought(m_selectedItem);
        FillList();
    }

    public void SellItem()
    {
        m_trader?.OnSold();
        FillList();
    }
}
