using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.UI;

/// <summary>
/// Keeps Valheim's hover tooltip, messages, chat and connect popup above the mod's canvas. A tooltip
/// taller than the screen is shrunk so it fits in 98% of the screen height and is kept inside the screen.
/// It runs after Valheim's tooltip update and again from the late tick.
/// </summary>
[HarmonyPatch]
public static class ScreenGuard
{
    static FieldInfo _tipField;
    static RectTransform _fitPanel;
    static Vector3 _fitBaseScale = Vector3.one;
    /// <summary>The multiplier currently applied to the tooltip panel; 1 while it fits.</summary>
    public static float TooltipFitScale { get; private set; } = 1f;

    /// <summary>Valheim's shared tooltip object, or null when there is none.</summary>
    public static GameObject TooltipObject()
    {
        // The field is looked up once and read as a static. While it cannot be found, every call
        // tries again and returns null.
        if (_tipField == null) _tipField = AccessTools.Field(typeof(UITooltip), "m_tooltip");
        return _tipField != null ? _tipField.GetValue(null) as GameObject : null;
    }

    /// <summary>
    /// A postfix, so it runs after Valheim has placed the tooltip for this frame.
    /// </summary>
    [HarmonyPatch(typeof(UITooltip), "LateUpdate")]
    [HarmonyPostfix]
    static void UITooltip_LateUpdate() => RaiseTooltip();

    /// <summary>Puts the tooltip on top and fits it to the screen. False when there is no tooltip.</summary>
    public static bool RaiseTooltip()
    {
        var tip = TooltipObject();
        if (tip == null) return false;
        UiFit.OnTop(tip.transform);
        FitTooltip(tip);
        return true;
    }

    static void FitTooltip(GameObject tip)
    {
        if (!tip.activeInHierarchy || tip.transform.childCount == 0) return;
        if (!(tip.transform.GetChild(0) is RectTransform panel)) return;
        // A different panel means a fresh tooltip. Its own scale becomes the base, and the fit
        // starts again from 1.
        if (panel != _fitPanel)
        {
            _fitPanel = panel;
            _fitBaseScale = panel.localScale;
            TooltipFitScale = 1f;
        }
        var corners = new Vector3[4];
        panel.GetWorldCorners(corners);
        // Dividing by the applied fit recovers the unshrunk height. 500 measured at 0.8 is 625; on
        // a 600 screen room is 588, giving a scale of about 0.94.
        float height = (corners[1].y - corners[0].y) / Mathf.Max(0.01f, TooltipFitScale);
        float room = Screen.height * 0.98f;
        float scale = height > room ? room / height : 1f;
        // Small changes are ignored so the scale does not jitter from frame to frame.
        if (Mathf.Abs(scale - TooltipFitScale) > 0.005f)
        {
            TooltipFitScale = scale;
            panel.localScale = _fitBaseScale * scale;
        }
        // Only a shrunk tooltip is clamped into the screen.
        if (scale < 1f) Utils.ClampUIToScreen(panel);
    }

    /// <summary>A separate full-screen canvas cannot draw above Valheim's chat, its box or the
    /// connect popup: pull Valheim's own roots back to the top every frame.</summary>
    public static void LateTick()
    {
        // Raised again here as well as after Valheim's tooltip update.
        RaiseTooltip();
        if (MessageHud.instance)
        {
            if (MessageHud.instance.m_messageText) UiFit.OnTop(MessageHud.instance.m_messageText.transform);
            if (MessageHud.instance.m_messageCenterText)
                UiFit.OnTop(MessageHud.instance.m_messageCenterText.transform);
        }
        if (Console.instance && Console.instance.m_chatWindow
            && Console.instance.m_chatWindow.gameObject.activeInHierarchy)
        {
            UiFit.OnTop(Console.instance.m_chatWindow);
            UiFit.KeepOnScreen(Console.instance.m_chatWindow, 4f);
        }
        if (ConnectPanel.instance && ConnectPanel.instance.m_connectRoot
            && ConnectPanel.instance.m_connectRoot.gameObject.activeInHierarchy)
        {
            UiFit.OnTop(ConnectPanel.instance.m_connectRoot);
            UiFit.KeepOnScreen(ConnectPanel.instance.m_connectRoot, 8f);
        }
    }
}
