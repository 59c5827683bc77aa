// Stand-ins for the game's popup stack: UnifiedPopup (shows the popup on top of its stack) and
// the popup kinds WarningPopup, YesNoPopup and TaskPopup. Each popup shown is printed.
using System.Collections.Generic;
using UnityEngine;

public class UnifiedPopup : MonoBehaviour
{
    public delegate void PopupButtonCallback();

    public static UnifiedPopup instance;
    public static Stack<PopupBase> m_popupStack = new Stack<PopupBase>();

    public virtual void Awake()
    {
        instance = this;
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsAvailable() => true;

    public static bool IsVisible() => m_popupStack.Count > 0;

    public static void Push(PopupBase popup)
    {
        if (popup == null) return;
        m_popupStack.Push(popup);
        System.Console.Out.WriteLine("[Popup] " + popup.header + ": " + popup.text);
        System.Console.Out.Flush();
    }

    public static void Pop()
    {
        if (m_popupStack.Count > 0) m_popupStack.Pop();
    }
}

public abstract class PopupBase
{
    public string header = "";
    public string text = "";
}

public class WarningPopup : PopupBase
{
    public UnifiedPopup.PopupButtonCallback okCallback;
    public bool localizeText;

    public WarningPopup(string header, string text, UnifiedPopup.PopupButtonCallback okCallback, bool localizeText = true)
    {
        this.header = header;
        this.text = text;
        this.okCallback = okCallback;
        this.localizeText = localizeText;
    }
}

public class YesNoPopup : PopupBase
{
    public UnifiedPopup.PopupButtonCallback yesCallback;
    public UnifiedPopup.PopupButtonCallback noCallback;
    public bool localizeText;
    public bool showCancel;

    public YesNoPopup(string header, string text, UnifiedPopup.PopupButtonCallback yesCallback, UnifiedPopup.PopupButtonCallback noCallback, bool localizeText = true, bool showCancel = false)
    {
        this.header = header;
        this.text = text;
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
        this.localizeText = localizeText;
        this.showCancel = showCancel;
    }
}

public class TaskPopup : PopupBase
{
    public bool localizeText;

    public TaskPopup(string header, string text, bool localizeText = true)
    {
        this.header = header;
        this.text = text;
        this.localizeText = localizeText;
    }
}
