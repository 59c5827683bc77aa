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

    public GameObject m_tooltipPrefab;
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

    public static void HideTooltip()
    {
        m_current = null;
        if (m_tooltip != null) m_tooltip.SetActive(false);
    }
}

public class UIGroupHandler : MonoBehaviour
{
    public GameObject m_defaultElement;
    public GameObject m_enableWhenActiveAndGamepad;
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
    public RectTransform m_bar;
    public float m_maxValue = 1f;
    public float m_value = 1f;
    public float m_width;
    public Color m_color = Color.white;

    public void SetValue(float value) => m_value = value;

    public float GetValue() => m_value;

    public void SetMaxValue(float value) => m_maxValue = value;

    public void SetWidth(float width) => m_width = width;

    public void SetColor(Color color) => m_color = color;
}

public class GuiScaler : MonoBehaviour
{
    /// <summary>Read by the plug-in through reflection as a non-public static field.</summary>
    private static float m_largeGuiScale = 1f;

    public static float LargeGuiScale => m_largeGuiScale;

    public static void SetScale(float scale) => m_largeGuiScale = scale;
}

public class TabHandler : MonoBehaviour
{
    [Serializable]
    public class Tab
    {
        public Button m_button;
        public RectTransform m_page;
        public bool m_default;
        public UnityEngine.Events.UnityEvent m_onClick;
    }

    public bool m_gamepadInput = true;
    public List<Tab> m_tabs = new List<Tab>();
    public int m_selected;

    public virtual void Update()
    {
    }

    public int GetActiveTab() => m_selected;

    public void SetActiveTab(int index, bool forceSelect = false, bool invokeOnClick = true)
    {
        if (index < 0 || index >= m_tabs.Count) return;
        m_selected = index;
        for (int i = 0; i < m_tabs.Count; i++)
            if (m_tabs[i].m_page != null) m_tabs[i].m_page.gameObject.SetActive(i == index);
        if (invokeOnClick) m_tabs[index].m_onClick?.Invoke();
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
    public GameObject m_barberHints;
    public GameObject m_radialHints;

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
        public BaseAI m_ai;
        public GameObject m_gui;
        public GameObject m_healthRoot;
        public GuiBar m_healthFast;
        public GuiBar m_healthSlow;
        public TextMeshProUGUI m_name;
        public float m_hoverTimer = 99999f;
    }

    public static EnemyHud instance;

    public GameObject m_hudRoot;
    public GameObject m_baseHud;
    public GameObject m_baseHudBoss;
    public GameObject m_baseHudPlayer;
    public float m_maxShowDistance = 10f;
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
    public TMP_Text m_serverField;
    public TMP_Text m_worldField;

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
    public TMP_Text m_textField;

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
