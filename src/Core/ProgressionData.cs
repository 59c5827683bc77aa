using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace ValheimMMO.Core;

/// <summary>
/// Class, level and experience live in the character: Player.m_customData are Valheim's own
/// key/value strings, saved into the character.
///
/// Read once per player and cached; the cache entry is dropped after Player.Load, so the next
/// read takes what was loaded.
/// </summary>
public class ProgressionData
{
    private const string KeyLevel = "ValheimMMO.Level";
    private const string KeyXp = "ValheimMMO.Xp";
    private const string KeyClass = "ValheimMMO.Class";

    /// <summary>
    /// Entries die with their Player object, so a destroyed player needs no removal.
    /// </summary>
    private static readonly ConditionalWeakTable<Player, ProgressionData> Cache = new();

    /// <summary>True while Player.Load runs.</summary>
    public static bool Loading { get; private set; }

    public int Level = 1;
    public long Xp;
    public string ClassId = "";

    public static ProgressionData Get(Player player)
        => Cache.GetValue(player, Load);

    private static ProgressionData Load(Player player)
    {
        var data = new ProgressionData();
        var map = player.m_customData;
        // A missing or non-numeric value keeps the defaults: level 1, xp 0, class "".
        if (map.TryGetValue(KeyLevel, out var level) && int.TryParse(level, out var l))
        {
            data.Level = l;
        }
        if (map.TryGetValue(KeyXp, out var xp) && long.TryParse(xp, out var x))
        {
            data.Xp = x;
        }
        if (map.TryGetValue(KeyClass, out var cls))
        {
            data.ClassId = cls;
        }
        return data;
    }

    /// <summary>
    /// Marks Player.Load as running and, once it is done, drops the cached entry of that player.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    internal static class ReloadOnLoad
    {
        [HarmonyPrefix]
        private static void Prefix() => Loading = true;

        /// <summary>
        /// The finalizer also runs when Load throws, so Loading never stays true and the stale
        /// entry is still dropped.
        /// </summary>
        [HarmonyFinalizer]
        private static void Finalizer(Player __instance)
        {
            Loading = false;
            Cache.Remove(__instance);
        }
    }

    /// <summary>
    /// This writes only into m_customData. It reaches disk with the next character save.
    /// </summary>
    public void Save(Player player)
    {
        player.m_customData[KeyLevel] = Level.ToString();
        player.m_customData[KeyXp] = Xp.ToString();
        player.m_customData[KeyClass] = ClassId;
    }
}
