using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Core;

/// <summary>
/// Writes every registered store at once when the server saves the world, when the server
/// shuts down and when the process quits. Each flusher writes only what changed.
/// </summary>
[HarmonyPatch]
internal static class StoreFlush
{
    private static readonly List<KeyValuePair<string, Action>> Flushers = new();
    private static bool _quitHooked;

    /// <summary>Errors met while flushing.</summary>
    internal static int Errors;

    /// <summary>
    /// Names are unique. Registering a name again keeps the first action.
    /// </summary>
    internal static void Register(string name, Action flushIfDirty)
    {
        foreach (var f in Flushers)
        {
            if (f.Key == name)
            {
                return;
            }
        }
        Flushers.Add(new KeyValuePair<string, Action>(name, flushIfDirty));
        if (!_quitHooked)
        {
            // The quit hook is added once, on the first Register. Unlike the ZNet hooks it also
            // fires on clients.
            _quitHooked = true;
            Application.quitting += () => All("the process quits");
        }
    }

    internal static void All(string why)
    {
        foreach (var f in Flushers)
        {
            // Each flusher has its own try, so one failing store does not keep the rest from
            // writing.
            try
            {
                f.Value();
            }
            catch (Exception e)
            {
                Errors++;
                Plugin.Log.LogError("StoreFlush: " + f.Key + " could not be written before " + why + ": " + e.Message);
            }
        }
    }

    /// <summary>
    /// Postfix: runs after the world file has been written.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
    [HarmonyPostfix]
    private static void ZNet_SaveWorld()
    {
        // The world save is the server's to make.
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            All("the world save");
        }
    }

    /// <summary>
    /// Before the server shuts down.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    [HarmonyPrefix]
    private static void ZNet_Shutdown()
    {
        // Prefix: runs while ZNet still exists, before it tears down.
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            All("the server stops");
        }
    }
}
