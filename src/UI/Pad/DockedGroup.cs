using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.UI.Pad;

/// <summary>
///     Adds a native UIGroupHandler for the docked bar to the inventory screen. It is appended as the LAST element of
///     InventoryGui.m_uiGroups with the highest existing m_groupPriority and starts INACTIVE. While it is active but
///     no docked window is open, the inventory screen is switched back to group 1.
/// </summary>
[HarmonyPatch]
public static class DockedGroup {
    private static UIGroupHandler _group;

    public static bool Active => _group != null && _group.IsActive && InventoryGui.IsVisible();

    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Low)]
    private static void InventoryGui_Awake(InventoryGui __instance) {
        var go = new GameObject("ValheimMMO_PadGroup", typeof(RectTransform));
        go.transform.SetParent(__instance.transform, false);
        _group = go.AddComponent<UIGroupHandler>();
        var groups = Groups(__instance);
        // Ties the highest existing priority rather than exceeding it. With no groups it is 0.
        _group.m_groupPriority = groups.Length != 0 ? groups.Max(g => g.m_groupPriority) : 0;
        // Appending keeps every existing group's index unchanged.
        Groups(__instance) = groups.Concat([_group]).ToArray();
        _group.SetActive(false);
    }

    /// <summary>Hand the inventory screen back to group 1 while no docked window is open.</summary>
    public static void Tick() {
        if (_group == null || !_group.IsActive || InventoryGui.instance == null || !InventoryGui.IsVisible()) return;
        if (!MmoWindowStack.Entries.Any(e => e.Window != null && e.Docked))
            SetActiveGroup?.Invoke(InventoryGui.instance, [1, false]);
    }

    private static readonly AccessTools.FieldRef<InventoryGui, UIGroupHandler[]> Groups =
        AccessTools.FieldRefAccess<InventoryGui, UIGroupHandler[]>("m_uiGroups");

    private static readonly MethodInfo SetActiveGroup = AccessTools.Method(typeof(InventoryGui), "SetActiveGroup",
        [typeof(int), typeof(bool)]);
}
