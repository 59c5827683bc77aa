// Stand-in for the game's Menu (the in-game escape menu with logout/quit dialogs). Show and Hide
// switch its root; Settings opens the settings window (an instance of m_settingsPrefab).
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;

    public GameObject m_root;
    public Transform m_menuDialog;
    public GameObject m_quitDialog;
    public GameObject m_logoutDialog;
    public Transform menuEntriesParent;
    public GameObject m_settingsPrefab;
    public bool m_visible;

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

    public static bool IsVisible() => instance != null && instance.m_visible;

    public static bool IsActive() => IsVisible();

    public void Show()
    {
        m_visible = true;
        if (m_root != null) m_root.SetActive(true);
    }

    public void Hide()
    {
        m_visible = false;
        if (m_root != null) m_root.SetActive(false);
    }

    public void OnSettings()
    {
        if (m_settingsPrefab != null && Settings.instance == null) Instantiate(m_settingsPrefab, transform);
    }

    public void OnQuit()
    {
        if (m_quitDialog != null) m_quitDialog.SetActive(true);
    }

    public void OnQuitYes()
    {
        Game.instance?.Logout();
        Application.Quit();
    }

    public void OnLogout()
    {
        if (m_logoutDialog != null) m_logoutDialog.SetActive(true);
    }

    public void OnLogoutYes()
    {
        Game.instance?.Logout();
    }
}
