// Stand-in for the game's TextInput (the text-entry dialog that sends its result to a
// TextReceiver).
using TMPro;
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public TMP_InputField m_inputField;
    public TMP_Text m_topic;
    public TextReceiver m_queuedSign;
    public bool m_visibleFrame;

    public virtual void Awake()
    {
        instance = this;
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visibleFrame;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        if (m_topic != null) m_topic.text = topic;
        m_visibleFrame = true;
    }

    public void OnEnter()
    {
        string text = m_inputField != null ? m_inputField.text : "";
        m_queuedSign?.SetText(text);
        Hide();
    }

    public void Hide()
    {
        m_visibleFrame = false;
        m_queuedSign = null;
    }
}
