// Stand-in for the game's FejdStartup (the main menu: character selection and creation, world
// and server choice). Awake sets instance and makes the menu screens (plain objects) and reads
// the character profiles; a new character gets a preview player (from m_playerPrefab), whose data
// it is saved with; joining a server loads the game scene as a client of it.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public GameObject m_mainMenu;
    public GameObject m_characterSelectScreen;
    public GameObject m_selectCharacterPanel;
    public GameObject m_newCharacterPanel;
    public GameObject m_startGamePanel;
    public GameObject m_connectionFailedPanel;
    public TMP_Text m_connectionFailedError;
    public TMP_InputField m_csNewCharacterName;
    public GameObject m_playerPrefab;
    public GameObject m_playerInstance;
    public List<PlayerProfile> m_profiles = new List<PlayerProfile>();
    public int m_profileIndex;
    public ServerJoinData m_joinServer;
    public ServerJoinData m_queuedJoinServer;
    public World m_world;
    public Button m_merchStoreButton;
    public GameObject m_moddedText;
    public Button m_showChangelogButton;

    public static string ServerPassword { get; set; } = "";

    public virtual void Awake()
    {
        instance = this;
        m_mainMenu = Screen("MainMenu");
        m_characterSelectScreen = Screen("CharacterSelection");
        m_selectCharacterPanel = Screen("SelectCharacter", m_characterSelectScreen);
        m_newCharacterPanel = Screen("NewCharacterPanel", m_characterSelectScreen);
        m_csNewCharacterName = new GameObject("CharacterName").AddComponent<TMP_InputField>();
        m_csNewCharacterName.transform.SetParent(m_newCharacterPanel.transform);
        m_startGamePanel = Screen("StartGame");
        m_connectionFailedPanel = Screen("ConnectionFailed");
        m_connectionFailedError = new GameObject("Error").AddComponent<TextMeshProUGUI>();
        m_connectionFailedError.transform.SetParent(m_connectionFailedPanel.transform);
        HideAll();
        m_mainMenu.SetActive(true);
        m_profiles = PlayerProfile.GetAllPlayerProfiles();
    }

    private GameObject Screen(string name, GameObject parent = null)
    {
        var go = new GameObject(name);
        go.transform.SetParent((parent != null ? parent : gameObject).transform);
        return go;
    }

    public void ShowCharacterSelection()
    {
        HideAll();
        m_characterSelectScreen?.SetActive(true);
        m_selectCharacterPanel?.SetActive(true);
        m_profiles = PlayerProfile.GetAllPlayerProfiles();
        if (m_profileIndex >= m_profiles.Count) m_profileIndex = 0;
    }

    public virtual void Start()
    {
        // Back from a connection that failed or ended: the menu says why.
        if (ZNet.GetConnectionStatus() > ZNet.ConnectionStatus.Connected) ShowConnectError();
    }

    public virtual void Update()
    {
    }

    public virtual void LateUpdate()
    {
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void HideAll()
    {
        m_mainMenu?.SetActive(false);
        m_characterSelectScreen?.SetActive(false);
        m_newCharacterPanel?.SetActive(false);
        m_startGamePanel?.SetActive(false);
        m_connectionFailedPanel?.SetActive(false);
    }

    public void ShowStartGame()
    {
        m_startGamePanel?.SetActive(true);
    }

    public void ShowConnectError(ZNet.ConnectionStatus statusOverride = ZNet.ConnectionStatus.None)
    {
        m_connectionFailedPanel?.SetActive(true);
        ZNet.ConnectionStatus status = statusOverride == ZNet.ConnectionStatus.None ? ZNet.GetConnectionStatus() : statusOverride;
        if (m_connectionFailedError != null) m_connectionFailedError.text = status.ToString();
    }

    /// <summary>Joins m_joinServer: the network session as its client, then the game scene.</summary>
    public void JoinServer()
    {
        if (!m_joinServer.IsValid()) return;
        ServerJoinDataDedicated target = m_joinServer.Dedicated;
        ZNet.SetServer(false, false, false, "", ServerPassword, null);
        ZNet.SetServerHost(target.m_host, target.m_port, OnlineBackendType.CustomSocket);
        ZLog.Log("Joining " + target + " as " + (Game.m_profile != null ? Game.m_profile.GetName() : "?"));
        HideAll();
        SceneManager.LoadScene("main");
    }

    public void OnServerListTab()
    {
    }

    public void OnStartGame()
    {
    }

    /// <summary>Plays the selected character: joins the queued server, or shows the start panel.</summary>
    public void OnCharacterStart()
    {
        if (m_profileIndex < 0 || m_profileIndex >= m_profiles.Count) return;
        Game.SetProfile(m_profiles[m_profileIndex]);
        if (m_queuedJoinServer.IsValid())
        {
            m_joinServer = m_queuedJoinServer;
            m_queuedJoinServer = ServerJoinData.None;
            JoinServer();
            return;
        }
        HideAll();
        ShowStartGame();
    }

    public void OnCharacterNew()
    {
        m_newCharacterPanel?.SetActive(true);
        SetupCharacterPreview(null);
    }

    public void OnNewCharacterDone(bool isConsole = false)
    {
        string name = m_csNewCharacterName != null ? m_csNewCharacterName.text : "";
        var profile = new PlayerProfile(name);
        profile.SetName(name);
        if (m_playerInstance != null) profile.SavePlayerData(m_playerInstance.GetComponent<Player>());
        profile.Save();
        m_profiles.Add(profile);
        m_profileIndex = m_profiles.Count - 1;
        m_newCharacterPanel?.SetActive(false);
    }

    public void OnNewCharacterCancel()
    {
        m_newCharacterPanel?.SetActive(false);
    }

    public void OnMerchStoreButton()
    {
    }

    public void OnButtonSettings()
    {
    }

    /// <summary>Shows the menu's changelog panel (its ChangeLog starts when first shown).</summary>
    public void OnButtonShowChangelog()
    {
        ChangeLog log = GetComponentInChildren<ChangeLog>(true);
        if (log != null) log.gameObject.SetActive(true);
    }

    /// <summary>The preview player: a new one of m_playerPrefab (outside the network), with the profile's data if any.</summary>
    public void SetupCharacterPreview(PlayerProfile profile)
    {
        ClearCharacterPreview();
        if (m_playerPrefab == null) return;
        ZNetView.m_forceDisableInit = true;
        try { m_playerInstance = Instantiate(m_playerPrefab); }
        finally { ZNetView.m_forceDisableInit = false; }
        profile?.LoadPlayerData(m_playerInstance.GetComponent<Player>());
    }

    public void ClearCharacterPreview()
    {
        if (m_playerInstance != null) Object.Destroy(m_playerInstance);
        m_playerInstance = null;
    }

}
