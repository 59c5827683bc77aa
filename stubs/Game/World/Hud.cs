// Stand-in for the game's Hud (the in-game heads-up display: bars, build menu, loading screen).
// Awake sets Hud.instance; drawing is not rebuilt.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public RectTransform m_hudRoot;
    public bool m_userHidden;
    public CanvasGroup m_loadingScreen;
    public Image m_loadingImage;
    public TMP_Text m_loadingTip;
    public List<string> m_loadingTips = new List<string>();
    public GameObject m_buildHud;
    public TMP_Text m_buildSelection;
    public GameObject m_pieceSelectionWindow;
    public RectTransform m_eitrBarRoot;
    public RectTransform m_healthPanel;
    public RectTransform m_staminaBar2Root;
    public RectTransform m_gpRoot;
    public RectTransform m_pieceHealthRoot;
    public GameObject m_hoveredPieceAuthorWindow;
    public GameObject m_actionBarRoot;
    public GuiBar m_actionProgress;
    public GuiBar m_staggerProgress;
    public GuiBar m_stealthBar;
    public GameObject m_mountPanel;
    public GameObject m_shipHudRoot;
    public GameObject m_shipControlsRoot;
    public GameObject m_loadingProgress;
    public GameObject m_sleepingProgress;
    public GameObject m_teleportingProgress;
    public GameObject m_eventBar;
    public RectTransform m_foodBarRoot;
    public GameObject[] m_requirementItems = new GameObject[0];
    public RectTransform m_statusEffectListRoot;
    public List<RectTransform> m_statusEffects = new List<RectTransform>();
    public float m_statusEffectSpacing = 55f;
    public RadialBase m_radialMenu;
    public IRadialConfig m_config;
    public TMP_Text m_pieceDescription;
    public List<PieceIconData> m_pieceIcons = new List<PieceIconData>();
    public bool m_pieceSelectionVisible;
    public bool m_radialVisible;
    public float m_staminaFlashTimer;

    public class PieceIconData
    {
        public GameObject m_go;
        public Image m_icon;
        public UITooltip m_tooltip;
    }

    public virtual void Awake()
    {
        instance = this;
        // The loading screen (shown while a client waits for its world and player).
        var loading = new GameObject("LoadingScreen");
        loading.transform.SetParent(transform);
        m_loadingScreen = loading.AddComponent<CanvasGroup>();
        ShuffleTips();
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public virtual void Update()
    {
        Player player = Player.m_localPlayer;
        float dt = Time.deltaTime;
        UpdateBlackScreen(player, dt);
        if (player != null) UpdateStatusEffects(new List<StatusEffect>());
    }

    public void ShuffleTips()
    {
        if (m_loadingTips.Count > 0) UpdateShownTip();
    }

    public void UpdateShownTip()
    {
        if (m_loadingTip != null && m_loadingTips.Count > 0) m_loadingTip.text = m_loadingTips[UnityEngine.Random.Range(0, m_loadingTips.Count)];
    }

    public void UpdateBlackScreen(Player player, float dt)
    {
    }

    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
    }

    public void UpdatePieceList(Player player, Vector2Int selectedNr, Piece.PieceCategory category, bool updateAllBuildStatuses)
    {
    }

    public void SetupPieceInfo(Piece piece)
    {
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;

    public static bool InRadial() => instance != null && instance.m_radialVisible;

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionVisible;

    public void TogglePieceSelection()
    {
        m_pieceSelectionVisible = !m_pieceSelectionVisible;
    }

    public void StaminaBarEmptyFlash()
    {
        m_staminaFlashTimer = 0f;
    }
}
