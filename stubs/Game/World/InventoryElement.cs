// Stand-in for the game's InventoryElement (one slot widget of an InventoryGrid).
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public Image m_durability;
    public Image m_equiped;
    public GameObject m_selected;
    public UITooltip m_tooltip;
    public bool m_used;
}
