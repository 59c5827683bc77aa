// Stand-in for the game's FejdStartup (the main menu: character selection and creation, world
// and server choice). Awake sets instance; the menu screens are plain objects.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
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
    }

    public virtual void Start()
    {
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
        if (m_connectionFailedError != null) m_connectionFailedError.text = statusOverride.ToString();
    }

    public void JoinServer()
    {
        m_queuedJoinServer = default;
    }

    public void OnServerListTab()
    {
    }

    public void OnStartGame()
    {
    }

    public void OnCharacterStart()
    {
    }

    public void OnCharacterNew()
    {
        m_newCharacterPanel?.SetActive(true);
    }

    public void OnNewCharacterDone(bool isConsole = false)
    {
        string name = m_csNewCharacterName != null ? m_csNewCharacterName.text : "";
        var profile = new PlayerProfile(name);
        profile.SetName(name);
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

    public void OnButtonShowChangelog()
    {
    }

    public void SetupCharacterPreview(PlayerProfile profile)
    {
    }

    public void ClearCharacterPreview()
    {
        if (m_playerInstance != null) Object.Destroy(m_playerInstance);
        m_playerInstance = null;
    }

}
