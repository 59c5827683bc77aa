using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace ValheimMMO.Core;

/// <summary>
/// Clears this assembly's static collections of ZDOIDs when a world ends. ZDOIDs belong to
/// the world they came from; an entry left over into the next world could point at an
/// unrelated object there.
/// </summary>
[HarmonyPatch]
public static class ZdoidStatics
{
    public static int LastCleared { get; private set; }

    // Static Dictionary, HashSet and List fields keyed by ZDOID, declared in this assembly
    private static List<FieldInfo> _fields;

    /// <summary>
    /// The assembly is scanned once and the field list is cached.
    /// </summary>
    private static List<FieldInfo> Fields()
    {
        if (_fields != null)
        {
            return _fields;
        }
        _fields = new List<FieldInfo>();
        Type[] all;
        try
        {
            all = typeof(ZdoidStatics).Assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            // If some types fail to load, the ones that did load are still scanned.
            all = Array.FindAll(e.Types, t => t != null);
        }
        foreach (var t in all)
        {
            // Static fields of an open generic type cannot be read.
            if (t.ContainsGenericParameters || Skip.Contains(t.FullName))
            {
                continue;
            }
            // Only types nested directly in a skipped type are skipped as well.
            if (t.DeclaringType != null && Skip.Contains(t.DeclaringType.FullName))
            {
                continue;
            }
            foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var ft = f.FieldType;
                if (!ft.IsGenericType || f.IsLiteral)
                {
                    continue;
                }
                var def = ft.GetGenericTypeDefinition();
                // Only exactly Dictionary<ZDOID,…>, HashSet<ZDOID> and List<ZDOID> are taken. Maps
                // with ZDOID as value, and other collection types, stay.
                if ((def != typeof(Dictionary<,>) && def != typeof(HashSet<>) && def != typeof(List<>))
                    || ft.GetGenericArguments()[0] != typeof(ZDOID))
                {
                    continue;
                }
                _fields.Add(f);
            }
        }
        return _fields;
    }

    public static int ClearAll()
    {
        var n = 0;
        foreach (var f in Fields())
        {
            try
            {
                var c = f.GetValue(null);
                if (c == null)
                {
                    continue;
                }
                // Called through reflection because the type arguments differ per field.
                c.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(c, null);
                // Counts every non-null field reached.
                n++;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("ZdoidStatics: " + f.DeclaringType?.Name + "." + f.Name + ": " + e.Message);
            }
        }
        return LastCleared = n;
    }

    /// <summary>
    /// When a world ends (ZNet goes away), except on the dedicated host.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
    [HarmonyPrefix]
    private static void ZNet_OnDestroy(ZNet __instance)
    {
        // Prefix: the tables are cleared before ZNet is destroyed, on clients and on a host that
        // is not dedicated.
        if (__instance != null && __instance.IsDedicated())
        {
            return; // the dedicated host keeps its tables
        }
        ClearAll();
    }

    private static readonly HashSet<string> Skip = new()
    {
        "ValheimMMO.Server.ZdoFastSerialize",
    };
}
