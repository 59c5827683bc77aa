// Stand-ins for the game's settings window: Settings (the window with its tab handler),
// PlatformPrefs (stored preferences, kept in memory), and the Valheim.SettingsGui types
// (ISettingsTab pages, KeyboardMouseSettings with its KeySetting rows, GraphicsSettingsManager).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

public class Settings : MonoBehaviour
{
    public static Settings instance;

    public GameObject[] m_tabKeyHints = new GameObject[0];
    public TabHandler m_tabHandler;

    /// <summary>Every page is set up, and a page opens with its tab; the first tab shows.</summary>
    public virtual void Awake()
    {
        instance = this;
        if (m_tabHandler == null) return;
        foreach (TabHandler.Tab tab in m_tabHandler.m_tabs) Page(tab)?.Initialize();
        m_tabHandler.ActiveTabChanged += index => Page(m_tabHandler.m_tabs[index])?.OnTabOpen(null, null);
        m_tabHandler.SetActiveTab(0);
    }

    private static ISettingsTab Page(TabHandler.Tab tab) => tab.m_page != null ? tab.m_page.GetComponent<ISettingsTab>() : null;

    public virtual void OnDestroy()
    {
        if (m_tabHandler != null)
            foreach (TabHandler.Tab tab in m_tabHandler.m_tabs) Page(tab)?.Terminate();
        if (instance == this) instance = null;
    }

    public virtual void Update()
    {
    }

    public void OnBack()
    {
        if (m_tabHandler != null)
            foreach (TabHandler.Tab tab in m_tabHandler.m_tabs) Page(tab)?.OnBack();
        Object.Destroy(gameObject);
    }

    public static bool IsSteamRunningOnSteamDeck() => false;
}

public class GraphicsSettingsManager : MonoBehaviour
{
    public static GraphicsSettingsManager Instance;

    public SimulationDistance m_simulationDistance = SimulationDistance.OriginalDistance;

    public virtual void Awake()
    {
        Instance = this;
    }

    public virtual void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public SimulationDistance GetSimulationDistance() => m_simulationDistance;

    public void ApplyGraphicsSettingsToCurrentSession()
    {
        ApplyQualitySettings();
        ApplyTargetResolutionSetting();
    }

    public void ApplyQualitySettings()
    {
    }

    public void ApplyTargetResolutionSetting()
    {
    }
}

public static class PlatformPrefs
{
    private static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();

    public static bool HasKey(string key) => s_values.ContainsKey(key);

    public static string GetString(string key, string defaultValue = "") => s_values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;

    public static void SetString(string key, string value) => s_values[key] = value;

}

namespace Valheim.SettingsGui
{
    public delegate void OkActionCompletedHandler();

    public interface ISettingsTab
    {
        event System.Action<string, int> SharedSettingChanged;

        void Initialize();

        void Terminate();

        void OnTabOpen(Button backButton, Button okButton);

        void OnOkAsync(OkActionCompletedHandler done);

        void OnBack();

        void OnSharedSettingChanged(string setting, int value);
    }

    public class KeySetting : MonoBehaviour
    {
        public RectTransform m_keyTransform;
    }

    public class KeyboardMouseSettings : MonoBehaviour, ISettingsTab
    {
        public List<KeySetting> m_keys = new List<KeySetting>();

        public event System.Action<string, int> SharedSettingChanged;

        public void Initialize()
        {
        }

        public void Terminate()
        {
        }

        public void OnTabOpen(Button backButton, Button okButton)
        {
        }

        public void OnOkAsync(OkActionCompletedHandler done)
        {
            done?.Invoke();
        }

        public void OnBack()
        {
        }

        public void OnSharedSettingChanged(string setting, int value)
        {
        }

        public void OpenBindDialog(string keyName)
        {
        }

        public void ResetBindings()
        {
        }
    }
}
