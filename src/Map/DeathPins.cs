using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using ValheimMMO.UI;
using UnityEngine;

namespace ValheimMMO.Map;

// Clearing the pins your own deaths left on the map: a button that asks and says how many, a console
// command, and removal of the pins around a tombstone once it is recovered.
[HarmonyPatch]
public static class DeathPins
{
    public static ConfigEntry<bool> AutoRemove;
    private const float RecoverRadius = 10f; // death pins this close to the emptied tombstone are its own

    public static void Bind(ConfigFile config)
    {
        AutoRemove = config.Bind("Map", "AutoRemoveDeathPins", true,
            "Remove a death marker from the map when you recover your tombstone there");
    }

    private static List<Minimap.PinData> Find()
    {
        var list = new List<Minimap.PinData>();
        // Only pins of type Death are collected, whoever's pin list they come from.
        List<Minimap.PinData> pins = MapFilter.Pins(Minimap.instance);
        if (pins == null) return list;
        foreach (Minimap.PinData p in pins)
            if (p.m_type == Minimap.PinType.Death) list.Add(p);
        return list;
    }

    // Without the mod's death system the last death pin is left alone.
    public static List<Minimap.PinData> Removable()
    {
        List<Minimap.PinData> found = Find();
        // Count and Clear both go through Removable, so the number asked about is the number
        // cleared.
        if (!World.DeathSystem.Enabled && found.Count > 0) found.RemoveAt(found.Count - 1);
        return found;
    }

    public static int Count() => Removable().Count;

    public static int Clear()
    {
        Minimap m = Minimap.instance;
        // With no minimap nothing is removed and 0 is reported.
        if (m == null) return 0;
        List<Minimap.PinData> list = Removable();
        foreach (Minimap.PinData p in list) m.RemovePin(p);
        return list.Count;
    }

    public static void Ask()
    {
        int n = Count();
        if (n == 0) { Say("No death markers to remove."); return; }
        // The confirm callback calls Clear again, so the reported number reflects the pins present
        // at confirmation.
        ConfirmDialog.Show("Clear death markers", "Remove all " + n + " death markers?", "Remove",
            () => Say("Removed " + Clear() + " death markers."), true, "Cancel");
    }

    // Answers go to the chat panel.
    private static void Say(string text)
    {
        Party.PartyChat.Show(null, text, "#c8b48a", "Map");
    }

    public static void RegisterCommands()
    {
        new Terminal.ConsoleCommand("clearpins", "deaths - remove the death markers from the map", args =>
        {
            // args[0] is the command itself. The sub-argument is matched case-insensitively.
            if (args.Length > 1 && args[1].ToLowerInvariant() == "deaths") { Ask(); return; }
            Say("Use /clearpins deaths");
        }, false, false, false, false, false, false, null, false, false, false);
    }

    // Once the local player's own tombstone is emptied, the death pins around it go.
    // A tombstone owned by another player is left alone.
    [HarmonyPatch(typeof(TombStone), "OnTakeAllSuccess")]
    [HarmonyPostfix]
    private static void Recovered(TombStone __instance)
    {
        // A missing config entry counts as on.
        if (AutoRemove != null && !AutoRemove.Value) return;
        Minimap m = Minimap.instance;
        Player local = Player.m_localPlayer;
        if (m == null || local == null || __instance == null) return;
        ZNetView nv = __instance.GetComponent<ZNetView>();
        // The owner is only checked when the tombstone has a valid network view. Without one, the
        // pins are removed anyway.
        if (nv != null && nv.IsValid() && nv.GetZDO().GetLong(ZDOVars.s_owner, 0L) != local.GetPlayerID())
            return;
        Vector3 at = __instance.transform.position;
        foreach (Minimap.PinData p in Find())
        {
            // Height is ignored, so a pin within 10 m horizontally counts as this tombstone's.
            Vector3 d = p.m_pos - at; d.y = 0f;
            if (d.magnitude <= RecoverRadius) m.RemovePin(p);
        }
    }
}
