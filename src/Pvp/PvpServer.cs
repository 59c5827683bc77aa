/*
 * Keeps a per-world honor ledger in a JSON file and a live roster of where each character is, all
 * driven by Tick every frame. Tick registers both RPCs on each new ZRoutedRpc instance, clears
 * state when networking goes away, and only on the server loads the ledger when the world name
 * changes, refreshes the roster every 0.5 s and saves at most every 10 s while dirty. Requests
 * arrive on ReqRpc, are mapped from the sender's peer to a character name, and are answered
 * through Send and Broadcast on ReplyRpc. Changed stamps a record, marks the ledger dirty and
 * pushes the new state to that character's peer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Server;
using ValheimMMO.Social;

namespace ValheimMMO.Pvp;

// Server-authoritative PvP honor ledger (one JSON file per world). Characters are
// keyed by name, case-insensitively.
//
//   honor ledger  characters.<name>: {honor spendable, lifetime the rank is decided by}
//                 and the recent kills, pruned to the honor window on save
//   players       live map of who is where: peers by the character on their ZDO, the
//                 local player directly, dropped 60 seconds after they were last seen
//   sold          every piece of PvP gear sold, keyed by serial
//
// PvpSystem.HonorEnabled is the server switch: off, honor purchases are refused.
public static class PvpServer
{
    public const string ReqRpc = "ValheimMMO_Pvp";
    public const string ReplyRpc = "ValheimMMO_PvpReply";

    public class CharRec
    {
        public long Honor;     // spendable
        public long Lifetime;  // decides the rank
        public int Kills;
        /// <summary>
        /// Unix seconds: Rec sets First when it creates the record, and Changed updates Last.
        /// </summary>
        public long First, Last;
    }

    /// <summary>
    /// At is in Unix seconds, and Save drops any record older than the honor window.
    /// </summary>
    public class KillRec
    {
        public string Killer, Victim;
        public long At;
    }

    /// <summary>
    /// Unlike Kills, Save never prunes Sold, so entries stay for the life of the ledger file.
    /// </summary>
    public class Sale
    {
        public string Serial, Owner, Key, Prefab, Sig;
        public int Price;
        public long At;
    }

    /// <summary>
    /// Load rebuilds Chars with the same case-insensitive comparer and replaces null lists, so the
    /// ledger has this shape whatever the file held.
    /// </summary>
    public class Store
    {
        public Dictionary<string, CharRec> Chars = new(StringComparer.OrdinalIgnoreCase);
        public List<KillRec> Kills = new();
        public List<Sale> Sold = new();
    }

    /// <summary>
    /// At is Time.time, not Unix time. PeerOf treats an entry as online for 5 s, PositionOf trusts
    /// it for 10 s, and Track removes it after 60 s.
    /// </summary>
    public class Seen
    {
        public long Peer;       // peer the character was last seen on
        public Vector3 Pos;
        public bool PvpFlag;    // the PvP state as read from the character
        public float At;
    }

    /// <summary>
    /// Stays null on clients and until a world loads on the server, and Rec, Save and RPC_Request
    /// all return early while it is null.
    /// </summary>
    static Store _store;
    static string _world;
    static bool _dirty;
    /// <summary>
    /// Both are Time.time deadlines and start at 0, so the first Track and the first dirty save
    /// happen on the first server tick.
    /// </summary>
    static float _nextSave;
    static float _nextTrack;

    // seen players keyed by character name (case-insensitive). Server-only truth.
    public static readonly Dictionary<string, Seen> Players = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// AddLog caps this at 300 lines and drops the oldest.
    /// </summary>
    public static readonly List<string> Log = new();       // console/log
    public static readonly List<string> Announced = new(); // recent announcements

    public static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();
    public static Store Data => _store;
    /// <summary>
    /// Unix seconds in UTC, used for every timestamp stored in the ledger.
    /// </summary>
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    // every frame - all PvP server logic hangs off this
    static ZRoutedRpc _registeredOn;
    public static void Tick()
    {
        // Networking is gone, so any pending change is written first. The world and roster are
        // then cleared so the next session reloads the ledger and registers again.
        if (ZRoutedRpc.instance == null || ZNet.instance == null)
        {
            if (_dirty) Save();
            _registeredOn = null;
            _store = null; _world = null;
            Players.Clear();
            PvpClient.Reset();
            PvpZones.Reset();
            ZoneObjectives.Reset();
            return;
        }

        // Handlers belong to a ZRoutedRpc instance, so they are registered once per new instance.
        // Clients and server register both, but requests run only on the server and replies only
        // when they come from the server.
        if (_registeredOn != ZRoutedRpc.instance)
        {
            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<ZPackage>(ReqRpc, (sender, pkg) =>
            {
                if (IsServer) Safe(delegate { RPC_Request(sender, pkg); });
            });
            _registeredOn.Register<ZPackage>(ReplyRpc, (sender, pkg) =>
            {
                if (FromServer(sender)) Safe(delegate { PvpClient.RPC_Reply(pkg); });
            });
        }
        if (!IsServer) return;

        string w = ZNet.instance.GetWorldName();
        // An empty world name leaves the ledger unloaded until the name is available.
        if (!string.IsNullOrEmpty(w) && w != _world) Load(w);

        if (Time.time >= _nextTrack)
        {
            _nextTrack = Time.time + 0.5f;
            Track();
        }
        PvpZones.ServerTick();
        ZoneObjectives.ServerTick();
        // After each save the next one waits 10 s, so many changes within that span are written
        // together.
        if (_dirty && Time.time >= _nextSave) { _nextSave = Time.time + 10f; Save(); }
    }

    /// <summary>
    /// Catches and logs any exception from an RPC handler so it does not escape the network
    /// callback.
    /// </summary>
    static void Safe(Action a)
    {
        try { a(); }
        catch (Exception e) { Plugin.Log.LogError("PvP: " + e); }
    }

    /// <summary>
    /// On the server the server is itself, so the sender must be its own UID. On a client it must
    /// be the server peer's uid.
    /// </summary>
    static bool FromServer(long sender)
    {
        if (ZNet.instance == null) return false;
        if (ZNet.instance.IsServer()) return sender == ZNet.GetUID();
        var sp = ZNet.instance.GetServerPeer();
        return sp != null && sender == sp.m_uid;
    }

    // ---- ledger file (one per world) ----
    static void Load(string world)
    {
        _world = world;
        _store = JsonStore.Load<Store>(JsonStore.PathFor("honor", world), "PvP");
        _store.Chars = new Dictionary<string, CharRec>(_store.Chars ?? new Dictionary<string, CharRec>(), StringComparer.OrdinalIgnoreCase);
        if (_store.Kills == null) _store.Kills = new List<KillRec>();
        if (_store.Sold == null) _store.Sold = new List<Sale>();
        Plugin.Log.LogInfo($"PvP: honor for {world}: {_store.Chars.Count} characters, {_store.Sold.Count} pieces of PvP gear sold");
    }

    /// <summary>
    /// Saves at once if dirty and skips the 10-second throttle in Tick.
    /// </summary>
    internal static void FlushIfDirty() { if (_dirty) Save(); }

    public static void Save()
    {
        // The flag is cleared before the null check, so calling this with no ledger loaded
        // discards a pending change.
        _dirty = false;
        if (_store == null || _world == null) return;
        // prune kills outside the honor window
        long cutoff = Now - (long)(Mathf.Max(1f, PvpData.Db.honor.windowHours) * 3600f);
        _store.Kills.RemoveAll(k => k.At < cutoff);
        try { JsonStore.Save(JsonStore.PathFor("honor", _world), _store); }
        catch (Exception e) { Plugin.Log.LogError("PvP: could not save the honor file: " + e.Message); }
    }
    public static void MarkDirty() => _dirty = true;

    /// <summary>
    /// Returns null with no ledger or an empty name. With create, it adds a record stamped First =
    /// Now but does not mark the ledger dirty.
    /// </summary>
    public static CharRec Rec(string name, bool create = false)
    {
        if (_store == null || string.IsNullOrEmpty(name)) return null;
        if (_store.Chars.TryGetValue(name, out CharRec r)) return r;
        if (!create) return null;
        r = new CharRec { First = Now };
        _store.Chars[name] = r;
        return r;
    }

    public static void AddLog(string line)
    {
        Log.Add($"{DateTime.UtcNow:HH:mm:ss} {line}");
        if (Log.Count > 300) Log.RemoveAt(0);
        Plugin.Log.LogInfo("PvP: " + line);
    }

    // ---- honor changes ----
    internal static void Changed(string name, string line)
    {
        var r = Rec(name, create: false);
        if (r != null) r.Last = Now;
        _dirty = true;
        AddLog(name + ": " + line);
        SendState(name);
    }

    /// <summary>
    /// The title goes to every client so all of them can show it, and the announcement is also kept
    /// in Announced.
    /// </summary>
    internal static void RankUp(string name, int rank)
    {
        string title = Honor.Title(rank);
        AddLog($"{name} reached rank {rank} ({title})");
        Broadcast("title", w => { w.Write(name); w.Write(rank); });
        Announce(name + " has earned the PvP rank of " + title + ".");
    }

    // ---- the roster: who's addressable where ----
    public static string NameOf(long peer)
    {
        if (peer == ZNet.GetUID() && !ZNet.instance.IsDedicated())
            return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : Game.instance?.GetPlayerProfile()?.GetName();
        string name = CharacterServer.CharacterOf(peer);
        if (name == null)
        {
            var p = ZNet.instance.GetPeer(peer);
            if (p == null) return null;
            name = p.m_playerName;
        }
        return name;
    }

    // where a character currently is, by however we last heard. 0 = nowhere known
    public static long PeerOf(string name)
        => name != null && Players.TryGetValue(name, out var s) && Time.time - s.At < 5f ? s.Peer : 0;
    public static bool Online(string name) => PeerOf(name) != 0;
    public static IEnumerable<string> OnlineNames()
        => Players.Where(kv => Time.time - kv.Value.At < 5f).Select(kv => kv.Key).ToList();

    public static bool PositionOf(string name, out Vector3 pos)
    {
        pos = Vector3.zero;
        if (name == null || !Players.TryGetValue(name, out var s) || Time.time - s.At > 10f) return false;
        pos = s.Pos;
        return true;
    }

    /// <summary>
    /// Records only ready peers that have a character ZDO. Entries are keyed by name, so a
    /// character seen on a new peer replaces its old entry.
    /// </summary>
    static void Track()
    {
        foreach (var peer in ZNet.instance.GetPeers())
        {
            if (!peer.IsReady() || peer.m_characterID.IsNone()) continue;
            var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            string name = NameOf(peer.m_uid);
            if (zdo == null || string.IsNullOrEmpty(name)) continue;
            Players[name] = new Seen
            {
                Peer = peer.m_uid,
                Pos = zdo.GetPosition(),
                PvpFlag = zdo.GetBool(ZDOVars.s_pvp, false),
                At = Time.time,
            };
        }
        // a hosting (non-dedicated) server's own player has no peer, so read it straight
        // off the local player
        var sp = Player.m_localPlayer;
        if (sp != null && !ZNet.instance.IsDedicated())
            Players[sp.GetPlayerName()] = new Seen { Peer = ZNet.GetUID(), Pos = sp.transform.position, PvpFlag = sp.IsPVPEnabled(), At = Time.time };

        // ToList snapshots the stale keys first, because removing from the dictionary while
        // enumerating it would throw.
        foreach (var gone in Players.Where(kv => Time.time - kv.Value.At > 60f).Select(kv => kv.Key).ToList())
            Players.Remove(gone);
    }

    // ---- wire protocol ---- requests come in on ReqRpc, replies and pushes go out on ReplyRpc
    static void RPC_Request(long sender, ZPackage pkg)
    {
        string name = NameOf(sender);
        if (string.IsNullOrEmpty(name) || _store == null) return;
        switch (pkg.ReadString())
        {
            case "hello":       // a client joined: send it its state, the titles and the zones
                SendState(name, sender);
                SendTitles(sender);
                PvpZones.SendZones(sender);
                ZoneObjectives.SendAll(sender);
                // The joining character's own title is broadcast to everyone. SendTitles only told
                // the joiner about the others.
                int r = Honor.RankOf(Rec(name, false)?.Lifetime ?? 0);
                if (r > 0) Broadcast("title", w => { w.Write(name); w.Write(r); });
                break;
            case "buy":         // a honor purchase through a quartermaster
                // When honor is off, the remaining fields of the package are left unread.
                if (!PvpSystem.HonorEnabled) Tell(name, "Honor is switched off on this server.");
                else
                {
                    string vendor = pkg.ReadString();
                    int item = pkg.ReadInt();
                    string sig = pkg.ReadString();
                    PvpGear.ServerBuy(sender, name, vendor, item, sig);
                }
                break;
            case "presence":    // zone presence report
                ZoneObjectives.Presence(name, pkg.ReadString());
                break;
        }
    }

    /// <summary>
    /// Peer 0 means nowhere known (see PeerOf) and is skipped. Every package starts with its kind
    /// string, followed by the body.
    /// </summary>
    public static void Send(long peer, string kind, Action<ZPackage> body)
    {
        if (peer == 0 || ZRoutedRpc.instance == null) return;
        var w = new ZPackage(); w.Write(kind); body?.Invoke(w);
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, w);
    }
    public static void Broadcast(string kind, Action<ZPackage> body)
    {
        if (ZRoutedRpc.instance == null) return;
        var w = new ZPackage(); w.Write(kind); body?.Invoke(w);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, ReplyRpc, w);
    }

    /// <summary>
    /// With no peer given it uses the roster, and it does nothing if the character is not online.
    /// </summary>
    public static void SendState(string name, long peer = 0)
    {
        if (peer == 0) peer = PeerOf(name);
        if (peer == 0) return;
        var r = Rec(name, false) ?? new CharRec();
        Send(peer, "state", w => { w.Write(r.Honor); w.Write(r.Lifetime); w.Write(r.Kills); });
    }

    /// <summary>
    /// Sends a count and then name/rank pairs, only for online characters ranked above 0.
    /// </summary>
    static void SendTitles(long peer)
    {
        var titled = OnlineNames().Select(n => new KeyValuePair<string, int>(n, Honor.RankOf(Rec(n, false)?.Lifetime ?? 0)))
            .Where(kv => kv.Value > 0).ToList();
        Send(peer, "titles", w =>
        {
            w.Write(titled.Count);
            foreach (var kv in titled) { w.Write(kv.Key); w.Write(kv.Value); }
        });
    }

    /// <summary>
    /// Dropped without notice when the character is not online.
    /// </summary>
    public static void Tell(string name, string text, bool center = false)
    {
        long p = PeerOf(name);
        if (p != 0) Send(p, "msg", w => { w.Write(text); w.Write(center); });
    }

    public static void Announce(string text)
    {
        Announced.Add(text);
        if (Announced.Count > 100) Announced.RemoveAt(0);
        AddLog("announce: " + text);
        Broadcast("announce", w => w.Write(text));
    }

    // console readout
    public static object Describe(string name)
    {
        var r = Rec(name, false) ?? new CharRec();
        int rank = Honor.RankOf(r.Lifetime);
        return new { character = name, honor = r.Honor, lifetime = r.Lifetime, kills = r.Kills, rank, title = Honor.Title(rank), next_rank_at = Honor.NextRankAt(rank) };
    }

    public static string ToJson(object o) => JsonConvert.SerializeObject(o);
}
