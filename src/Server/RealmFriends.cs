using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Guilds;
using ValheimMMO.Social;

namespace ValheimMMO.Server;

/// <summary>Friends on the realm list: which of the asker's Steam friends play on this realm, and whether they are online.
/// <para>Each account's privacy choice is stored per world: whether to be shown at all (on by default) and whether to show the character's name (off by default).</para></summary>
public static class RealmFriends
{
    private static ConfigEntry<bool> _visible;
    private static ConfigEntry<bool> _showName;

    /// <summary>Whether to be shown to Steam friends at all (default on)</summary>
    public static bool Visible => _visible == null || _visible.Value;
    /// <summary>With <see cref="Visible"/> on: name the character too</summary>
    public static bool ShowName => _showName != null && _showName.Value;

    public static void Bind(ConfigFile config)
    {
        _visible = config.Bind("Social", "ShowToSteamFriends", true,
            "Show me to my Steam friends on the realm list (that I play on a realm, and whether I'm online). Off: realms answer nothing about you");
        _showName = config.Bind("Social", "ShowCharacterToSteamFriends", false,
            "With the above on: also show my Steam friends the name of the character I'm playing");
    }

    public static void ToggleVisible() { if (_visible != null) _visible.Value = !_visible.Value; LobbyClient.FriendsChanged(); }
    public static void ToggleShowName() { if (_showName != null) _showName.Value = !_showName.Value; LobbyClient.FriendsChanged(); }

    // ------------------------------ client side

    private static Dictionary<string, string> _friends; // Steam id -> Steam name, from Steamworks
    private static float _friendsAt = -1000f;

    /// <summary>Immediate Steam friends by Steam id. Read again at most every five minutes</summary>
    public static Dictionary<string, string> SteamFriendIds()
    {
        // The cached dictionary is returned as is for 300 seconds. A read that found no friends,
        // or that failed, is cached for the same time.
        if (_friends != null && Time.realtimeSinceStartup - _friendsAt < 300f) return _friends;
        var f = new Dictionary<string, string>();
        try
        {
            if (SteamManager.Initialized)
                for (int i = 0, n = Steamworks.SteamFriends.GetFriendCount(Steamworks.EFriendFlags.k_EFriendFlagImmediate); i < n && f.Count < MaxIds; i++)
                {
                    var id = Steamworks.SteamFriends.GetFriendByIndex(i, Steamworks.EFriendFlags.k_EFriendFlagImmediate);
                    // The key is the 64-bit id written in decimal, which is the form the server
                    // checks with RealmAccess.SteamId.
                    if (id.IsValid()) f[id.m_SteamID.ToString()] = Steamworks.SteamFriends.GetFriendPersonaName(id) ?? "";
                }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Realm friends: could not read the Steam friends list: {e.Message}"); }
        _friends = f; _friendsAt = Time.realtimeSinceStartup;
        return f;
    }

    // ------------------------------ server side

    /// <summary>Most ids read from Steam, and most accepted in one question</summary>
    public const int MaxIds = 500;
    /// <summary>Distinct ids one account may ask about per hour</summary>
    public const int MaxIdsPerHour = 1500;
    /// <summary>Most in-game friend and guild names in one answer</summary>
    public const int MaxNames = 50;
    /// <summary>Seconds one account must wait between questions</summary>
    private const float MinInterval = 15f;

    private class Budget { public float Last = -1000f; public readonly Dictionary<string, float> Seen = new Dictionary<string, float>(); }
    private static readonly Dictionary<string, Budget> Budgets = new Dictionary<string, Budget>();

    private static string _world;

    private class Pref { public bool Hidden; public bool ShowName; }
    private class PrefFile { public Dictionary<string, Pref> Accounts = new Dictionary<string, Pref>(); }
    private static PrefFile _prefs;
    private static void EnsureLoaded()
    {
        string w = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
        // Reloads only when the world name changes. With no world name, whatever was loaded before
        // is kept.
        if (string.IsNullOrEmpty(w) || (_prefs != null && w == _world)) return;
        _world = w;
        _prefs = JsonStore.Load<PrefFile>(JsonStore.PathFor("realm_friends_privacy", w), "Realm friends");
        // A file without an Accounts map still gives a usable dictionary.
        if (_prefs.Accounts == null) _prefs.Accounts = new Dictionary<string, Pref>();
    }

    /// <summary>Stores one account's privacy choice for this world; the default is not stored</summary>
    public static void SetPrivacy(string account, bool visible, bool showName)
    {
        EnsureLoaded();
        if (_prefs == null || string.IsNullOrEmpty(account)) return;
        _prefs.Accounts.TryGetValue(account, out var old);
        bool oldHidden = old != null && old.Hidden, oldName = old != null && old.ShowName;
        // Nothing changed, so the file is not written again.
        if (oldHidden == !visible && oldName == showName) return;
        if (visible && !showName) _prefs.Accounts.Remove(account); // the default: nothing stored
        else _prefs.Accounts[account] = new Pref { Hidden = !visible, ShowName = showName };
        JsonStore.Save(JsonStore.PathFor("realm_friends_privacy", _world), _prefs);
    }
    private static Pref PrefOf(string account) => _prefs != null && _prefs.Accounts.TryGetValue(account, out var p) ? p : null;

    /// <summary>Answers one account's question about its Steam friends. Privacy, if given, is stored for the asking account first</summary>
    public static JObject Lookup(string asker, JToken idsToken, bool? visible, bool? showName)
    {
        EnsureLoaded();
        // Privacy is stored before the wait check, so even a refused question records it. Visible
        // given alone means showName off.
        if (visible.HasValue) SetPrivacy(asker, visible.Value, showName ?? false);
        float now = Time.realtimeSinceStartup;
        if (!Budgets.TryGetValue(asker, out var b)) Budgets[asker] = b = new Budget();
        // Past 5000 accounts every budget is dropped, including other accounts' waits and hourly
        // sets. Only the asker's budget is kept.
        if (Budgets.Count > 5000) { Budgets.Clear(); Budgets[asker] = b; } // bounded
        // A refused question does not move Last, so the wait counts from the last answered
        // question.
        if (now - b.Last < MinInterval) return new JObject { ["ok"] = false, ["error"] = "Asked a moment ago. Wait a little." };
        b.Last = now;
        // Forget ids asked about more than an hour ago
        foreach (var k in (from kv in b.Seen where now - kv.Value > 3600f select kv.Key).ToList()) b.Seen.Remove(k);
        // Valid, distinct Steam ids other than the asker's own, at most MaxIds
        var raw = new List<string>();
        int seenAt = 0;
        if (idsToken is JArray ids)
            foreach (var t in ids)
            {
                // Every element is counted, including invalid ones and duplicates. An array of 600
                // entries with 10 valid ids still sets capped.
                seenAt++;
                string s = t is JValue v && v.Type == JTokenType.String ? (string)v : null;
                if (s != null && RealmAccess.SteamId.IsMatch(s) && s != asker && !raw.Contains(s))
                {
                    // Reached only on a further distinct valid id after MaxIds have been taken.
                    if (raw.Count >= MaxIds) break;
                    raw.Add(s);
                }
            }
        bool capped = seenAt > MaxIds;
        int ignoredIds = 0;
        var plays = new JArray();
        var online = OnlineCharacters();
        foreach (var other in raw)
        {
            // An id already asked about within the hour costs nothing again
            if (!b.Seen.TryGetValue(other, out float when))
            {
                // New ids past the hourly limit are counted as ignored, not answered. Ids already
                // seen this hour are still answered. With 500 per question and a 15 second wait,
                // three questions fill the hour.
                if (b.Seen.Count >= MaxIdsPerHour) { ignoredIds++; continue; }
                // The time kept is the first ask, so an id expires an hour after it was first
                // asked about, not after the last time.
                b.Seen[other] = now;
            }
            var op = PrefOf(other);
            // A hidden account has already used budget above, the same as any other id.
            if (op != null && op.Hidden) continue; // the other one's will to be left alone
            bool on = online.TryGetValue(other, out string name);
            // Game master characters do not count as playing here.
            if (!on && !CharacterServer.ListFor(other, false).Any(c => !c.Gm)) continue; // neither online nor with a character here: nothing to show
            var p = new JObject { ["id"] = other, ["online"] = on, ["plays"] = true };
            // the name only when that account opted in
            if (on && op != null && op.ShowName && !string.IsNullOrEmpty(name)) p["character"] = name;
            plays.Add(p);
        }
        return new JObject { ["ok"] = true, ["steam"] = plays, ["capped"] = capped, ["ignored"] = ignoredIds,
            ["friends"] = new JArray(InGameFriendsOnline(asker).Take(MaxNames).ToArray()), ["guild"] = new JArray(GuildMatesOnline(asker).Take(MaxNames).ToArray()) };
    }

    // In-game friends and guild mates of the asker's characters who are online now, without the asker's own characters

    private static IEnumerable<string> InGameFriendsOnline(string asker)
    {
        var mine = MyCharacters(asker);
        var named = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!FriendsServer.Active) return named;
        foreach (var c in mine)
            foreach (var f in FriendsServer.View(c)?.Friends ?? new FriendsView.Entry[0])
                if (f.Online && !mine.Contains(f.Name, StringComparer.OrdinalIgnoreCase)) named.Add(f.Name);
        return named;
    }

    private static IEnumerable<string> GuildMatesOnline(string asker)
    {
        var mine = MyCharacters(asker);
        var named = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!GuildServer.Active || ZNet.instance == null) return named;
        var online = ServerPlayers.OnlineNames();
        foreach (var c in mine)
        {
            var g = GuildServer.GuildOf(c);
            if (g == null) continue;
            foreach (var m in g.Members)
                if (online.Contains(m.Name) && !mine.Contains(m.Name, StringComparer.OrdinalIgnoreCase)) named.Add(m.Name);
        }
        return named;
    }

    // The names of the account's characters
    private static List<string> MyCharacters(string account) => CharacterServer.ListFor(account, false).Select(c => c.Name).ToList();

    private static Dictionary<string, string> OnlineCharacters()
    {
        var o = new Dictionary<string, string>();
        if (ZNet.instance == null) return o;
        foreach (var peer in ZNet.instance.GetPeers())
        {
            string name = CharacterServer.CharacterOf(peer.m_uid);
            string id = peer.m_socket?.GetHostName();
            // Keyed by the socket host name, which is matched against the Steam ids asked about.
            // Game master names are skipped, so they never show as online. If two peers share a
            // host name, the later one wins.
            if (name != null && !string.IsNullOrEmpty(id) && !CharacterServer.IsGmName(name)) o[id] = name;
        }
        return o;
    }

    /// <summary>Clears the per-account limits: all of them, or only the wait between questions</summary>
    public static void ResetLimitsForTest(bool all)
    {
        if (all) Budgets.Clear();
        else foreach (var b in Budgets.Values) { b.Last = -1000f; }
    }
    public static object PrivacyOf(string account) { EnsureLoaded(); var p = PrefOf(account); return new { Visible = p == null || !p.Hidden, ShowName = p != null && p.ShowName }; }

    /// <summary>Replaces the cached Steam friends; null clears the cache</summary>
    public static void SetFriendsForTest(Dictionary<string, string> friends) { _friends = friends; _friendsAt = friends == null ? -1000f : 1e9f; }
}
