// Stand-in for the game's InventoryGrid (the slot grid that shows one Inventory).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Select,
        Split,
        Move,
        Drop
    }

    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public Image m_icon;
        public UITooltip m_tooltip;
        public bool m_used;

        public Transform transform => m_go != null ? m_go.transform : null;

        public GameObject gameObject => m_go;
    }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public Scrollbar m_scrollbar;
    public RectTransform m_tooltipAnchor;
    public UIGroupHandler m_uiGroup;
    public float m_elementSpace = 10f;
    public int m_width = 4;
    public int m_height = 4;
    public Vector2i m_selected = new Vector2i(0, 0);
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        if (inventory != null)
        {
            m_width = inventory.GetWidth();
            m_height = inventory.GetHeight();
        }
        UpdateGui(player, dragItem);
    }

    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        // One element per slot, width by height, built again when the size changes.
        int width = m_inventory.GetWidth();
        int height = m_inventory.GetHeight();
        if (m_elements.Count == width * height) return;
        foreach (InventoryElement old in m_elements) if (old != null) Destroy(old.gameObject);
        m_elements.Clear();
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                GameObject go = m_elementPrefab != null ? Instantiate(m_elementPrefab, m_gridRoot) : new GameObject("Element", typeof(RectTransform));
                if (m_elementPrefab == null && m_gridRoot != null) go.transform.SetParent(m_gridRoot, false);
                InventoryElement element = go.GetComponent<InventoryElement>() ?? go.AddComponent<InventoryElement>();
                element.Position = new Vector2i(x, y);
                if (go.transform is RectTransform rt) rt.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                m_elements.Add(element);
            }
        }
    }

    public void ResetView()
    {
    }

    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || fromInventory == null || item == null) return false;
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }

    /// <summary>The item in the slot under the given grid position (screen position in the game; plain here).</summary>
    public ItemDrop.ItemData GetItem(Vector2i cursorPosition) => null;

    public ItemDrop.ItemData GetGamepadSelectedItem()
    {
        if (m_inventory == null) return null;
        return m_inventory.GetItemAt(m_selected.x, m_selected.y);
    }

    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        if (tooltip != null && item != null) tooltip.Set(item.m_shared.m_name, item.GetTooltip(), null);
    }
}
