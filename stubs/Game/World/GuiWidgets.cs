// Stand-ins for the game's small GUI pieces: tooltips, UI groups, bars, tabs, key hints, the
// enemy health HUD, the hotbar, popups, the connect panel, the change log, the build menu
// buttons, hover text, button sounds and the cursor. They hold their values; nothing is drawn.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UITooltip : MonoBehaviour
{
    public static UITooltip m_current;
    public static GameObject m_tooltip;

    public RectTransform m_anchor;
    public string m_text = "";
    public string m_topic = "";

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic ?? "";
        m_text = text ?? "";
        if (anchor != null) m_anchor = anchor;
    }

    public virtual void LateUpdate()
    {
    }

}

public class UIGroupHandler : MonoBehaviour
{
    public GameObject m_defaultElement;
    public int m_groupPriority;
    public bool m_userActive;
    public bool m_active;

    public bool IsActive => m_active;

    public void SetActive(bool active)
    {
        m_userActive = active;
        m_active = active;
    }
}

public class GuiBar : MonoBehaviour
{
    public float m_value = 1f;
    public float m_width;
    public Color m_color = Color.white;

    public void SetValue(float value) => m_value = value;

    public float GetValue() => m_value;

    public void SetColor(Color color) => m_color = color;
}

public class GuiScaler : MonoBehaviour
{
    /// <summary>Read by the plug-in through reflection as a non-public static field.</summary>
    private static float m_largeGuiScale = 1f;


}

public class TabHandler : MonoBehaviour
{
    [Serializable]
    public class Tab
    {
        public Button m_button;
        public RectTransform m_page;
        public UnityEngine.Events.UnityEvent m_onClick;
    }

    public List<Tab> m_tabs = new List<Tab>();
    public int m_selected;

    /// <summary>Raised with the tab's index when a tab becomes the active one.</summary>
    public event Action<int> ActiveTabChanged;

    public virtual void Update()
    {
    }

    public void SetActiveTab(int index, bool forceSelect = false, bool invokeOnClick = true)
    {
        if (index < 0 || index >= m_tabs.Count) return;
        m_selected = index;
        for (int i = 0; i < m_tabs.Count; i++)
            if (m_tabs[i].m_page != null) m_tabs[i].m_page.gameObject.SetActive(i == index);
        if (invokeOnClick) m_tabs[index].m_onClick?.Invoke();
        ActiveTabChanged?.Invoke(index);
    }
}

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;

    public GameObject m_buildHints;
    public GameObject m_combatHints;
    public GameObject m_inventoryHints;
    public GameObject m_inventoryWithContainerHints;
    public GameObject m_fishingHints;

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
        UpdateHints();
    }

    public void UpdateHints()
    {
    }
}

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TextMeshProUGUI m_name;
    }

    public static EnemyHud instance;

    public GameObject m_hudRoot;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public virtual void Awake()
    {
        instance = this;
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public virtual void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player != null) UpdateHuds(player, Time.deltaTime);
    }

    public void UpdateHuds(Player player, float dt)
    {
        m_huds.Clear();
    }

    public void ShowHud(Character c, bool isMount)
    {
        if (c != null && !m_huds.ContainsKey(c)) m_huds[c] = new HudData { m_character = c };
    }

    public void TestShow(Character c, bool isMount)
    {
        ShowHud(c, isMount);
    }
}

public class HotkeyBar : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
    public int m_selected;
}

public class ConnectPanel : MonoBehaviour
{
    public static ConnectPanel m_instance;

    public Transform m_root;
    public Transform m_connectRoot;

    public static ConnectPanel instance => m_instance;

    public virtual void Awake()
    {
        m_instance = this;
    }

    public virtual void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public virtual void Update()
    {
    }

    public static bool IsVisible() => m_instance != null && m_instance.m_root != null && m_instance.m_root.gameObject.activeSelf;
}

public class ChangeLog : MonoBehaviour
{

    public virtual void Start()
    {
    }
}

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
    public GameObject m_selectSfxPrefab;
}

public class BuildUi : MonoBehaviour
{
}

public class BuildUiPieceButton : MonoBehaviour
{
}

public class BuildUiTagButton : MonoBehaviour
{
}

public class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";

    public string GetHoverText() => Localization.instance.Localize(m_text);

    public string GetHoverName() => Localization.instance.Localize(m_text);
}

public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static bool Visible
    {
        get => Cursor.visible;
        set => Cursor.visible = value;
    }

    public static void Show() => Cursor.visible = true;

    public static void Hide() => Cursor.visible = false;
}
