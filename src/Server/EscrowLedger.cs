using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Currency;
using ValheimMMO.Core;
using ValheimMMO.Server.Visit;
using ValheimMMO.Social;

namespace ValheimMMO.Server
{
/// <summary>
/// Holds a peer's purchase until the next good save proves that the claimed gold and items
/// left the character. On each good save, the gold and stack counts that went since the
/// previous save must cover the holds. Covered holds are confirmed. The rest are dropped and
/// file an incident, unless a save was refused in the meantime. Holds that get no good save
/// within <see cref="Timeout"/> are dropped.
/// </summary>
public static class EscrowLedger
{
    /// <summary>How long a hold waits for a good save before it is dropped.</summary>
    public const float Timeout = 30f;

    /// <summary>The refusal for a claim whose items the last save only shows in a stack
    /// bigger than the game allows.</summary>
    public const string OversizedText =
        "Some of those were in a stack bigger than it may be, which the server can't count." +
        " They were put back; try again.";


    // The routed RPC that tells a client how its take ended (granted, or to be restored).
    public const string EndRpc = "ValheimMMO_EscrowEnd";

    // peer -> holds, oldest first.
    private static readonly Dictionary<long, List<Entry>> Pending = new Dictionary<long, List<Entry>>();

    // peers whose latest save was refused: holds made meanwhile file no incident when dropped.
    private static readonly HashSet<long> DirtyPeers = new HashSet<long>();

    /// <summary>
    /// Hold ids start at 1 and only go up.
    /// </summary>
    private static long _nextId = 1;
    private static float _nextTick;

    /// <summary>The ledger's log, newest last, at most 60 lines.</summary>
    public static readonly List<string> Log = new List<string>();

    private class Entry
    {
        public long Peer;
        public long Id;
        public string What;
        public EscrowClaim Claim;
        public float Created;
        public bool Dirty;
        public Action Confirm;
        public Action<string> Drop;
    }

    /// <summary>Holds outstanding for a peer.</summary>
    public static int PendingCount(long peer)
    {
        List<Entry> list;
        return Pending.TryGetValue(peer, out list) ? list.Count : 0;
    }

    public static int PendingTotal => Pending.Values.Sum(l => l.Count);

    /// <summary>The peer is this machine's own player on a host that isn't dedicated.</summary>
    public static bool IsHost(long peer)
    {
        // This is true only when this machine runs a non-dedicated server and the peer is its own
        // uid. EscrowPurchase settles such a peer at once, without a hold.
        return peer == ZNet.GetUID() && ZNet.instance != null && !ZNet.instance.IsDedicated();
    }

    private static void Note(string line)
    {
        Log.Add($"{DateTime.UtcNow:HH:mm:ss} {line}");
        // Once the log passes 60 lines, the oldest line is dropped, so it never holds more than
        // 60.
        if (Log.Count > 60) Log.RemoveAt(0);
    }

    /// <summary>Tells the client whether its take with this id is granted or has to be
    /// restored. An id of 0 is never sent.</summary>
    public static void End(long peer, long clientId, bool restore, string why = null)
    {
        // Nothing is sent for an id of 0, for peer 0, or while there is no routed RPC.
        if (clientId == 0 || ZRoutedRpc.instance == null || peer == 0) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, EndRpc, clientId, restore, why ?? "");
    }

    /// <summary>
    /// Holds a claim until a good save proves it left, then runs <c>confirm</c>. <c>drop</c>
    /// runs when the hold expires, when a save doesn't cover it, or when the peer leaves.
    /// Returns the refusal text, or null if held.
    /// </summary>
    public static string Hold(long peer, string what, EscrowClaim claim, Action confirm, Action<string> drop)
    {
        var before = CharacterServer.BaselineOf(peer);
        if (before == null) return "Your character isn't ready yet. Try again in a moment.";
        var blocked = TradeLocks.Blocks(peer, what);
        if (blocked != null) return blocked;
        var visit = VisitCommit.CanStart(CharacterServer.CharacterOf(peer));
        if (visit != null) return visit;

        // A new list is stored in Pending only once the claim is held, so a refused first claim
        // leaves no empty entry behind.
        var list = Pending.TryGetValue(peer, out var existing) ? existing : new List<Entry>();
        bool wasDirty = DirtyPeers.Contains(peer);

        // 1. Does the last save, less what is already pending, cover the claim?
        string why = null;
        bool money = false, oversized = false;
        // Gold already held for this peer counts against the save, and negative claim gold counts
        // as 0. Example: the save has 100c and 70c is pending, so a 40c claim is refused (40 >
        // 30).
        var gold = list.Sum(e => Math.Max(0L, e.Claim.Gold));
        // A gold claim that fails stops here, and its items are not checked. A claim of 0c or less
        // skips the gold test.
        if (claim.Gold > 0 && claim.Gold > before.Gold - gold)
        {
            why = $"claimed {claim.Gold}c, the last save has {before.Gold}c ({gold}c already pending)";
            money = true;
        }
        else foreach (var kv in claim.Items)
        {
            if (kv.Value <= 0) continue;
            int have = before.Stacks.TryGetValue(kv.Key, out var c) ? c : 0;
            int pending = list.Sum(e => e.Claim.Items.TryGetValue(kv.Key, out var c2) ? c2 : 0);
            if (kv.Value > have - pending)
            {
                why = $"claimed {EscrowItems.Describe(kv.Key, kv.Value)}, the last save has {have} ({pending} already pending)";
                // The claim is oversized when it would fit RawStack of the key, less what is
                // pending. Example: Stacks has 50, RawStack has 80 and 10 are pending. A claim of
                // 60 fails 60 > 40 but fits 60 <= 70.
                oversized = kv.Value <= before.RawStack(kv.Key) - pending;
                break;
            }
        }

        // 2. Refused: one incident, unless a save was refused meanwhile or the items were
        //    only in oversized stacks.
        if (why != null)
        {
            Note($"refused {what} for peer {peer}: {why}{(oversized ? " (oversized stacks: no incident)" : "")}");
            // While the peer is marked by a refused save, refusals file no incident.
            if (!wasDirty && !oversized)
                CharacterServer.EscrowIncident(peer, $"{what}: {why}");
            if (!money)
                return oversized ? OversizedText : "An item is no longer in your bags.";
            return "You don't have that much money.";
        }

        // 3. Held: confirmed when a save shows it gone, dropped at expiry or a bad save.
        list.Add(new Entry
        {
            Peer = peer, Id = _nextId++, What = what, Claim = claim,
            Created = Time.time, Dirty = wasDirty,
            Confirm = confirm,
            Drop = drop
        });
        Pending[peer] = list;
        Note($"holding {what} for peer {peer}: {claim}");
        return null;
    }

    /// <summary>Settles a peer's holds against the gold and stacks that left between the
    /// previous good save and this one.</summary>
    internal static void OnGoodSave(long peer, SaveSummary before, SaveSummary now)
    {
        DirtyPeers.Remove(peer);
        if (!Pending.TryGetValue(peer, out var list)) return;
        // The whole list is taken out first, so this save either confirms or drops every hold. A
        // Hold made from a callback starts a new list.
        Pending.Remove(peer);

        // 1. What the save proves spent; a hold it can't cover is dropped.
        long gold = before.Gold - now.Gold;
        long totalGold = 0;
        var used = new Dictionary<string, int>(StringComparer.Ordinal);
        int UsedItem(string key) => used.TryGetValue(key, out var u) ? u : 0;
        int Gone(string key)
        {
            int h = before.Stacks.TryGetValue(key, out var b) ? b : 0;
            int n = now.Stacks.TryGetValue(key, out var a) ? a : 0;
            return h - n;
        }
        int GoneRaw(string key) => before.RawStack(key) - now.RawStack(key);

        var paid = new List<Entry>();
        foreach (var e in list)
        {
            string miss = null;
            // no incident when the raw stacks cover every item of the claim
            bool oversized = false;
            // Holds are settled oldest first, and each uses up part of what left. Example: 50c
            // spent with two 30c holds confirms the first and drops the second, since 30 + 30 >
            // 50.
            if (e.Claim.Gold > 0 && totalGold + e.Claim.Gold > gold)
                miss = $"{e.Claim.Gold}c claimed, the save shows {Math.Max(0, gold - totalGold)}c spent";
            else
                foreach (var kv in e.Claim.Items)
                {
                    if (kv.Value <= 0) continue;
                    if (UsedItem(kv.Key) + kv.Value <= Gone(kv.Key)) continue;
                    miss = $"{EscrowItems.Describe(kv.Key, kv.Value)} claimed, the save shows {Math.Max(0, Gone(kv.Key) - UsedItem(kv.Key))} gone";
                    // There is no incident only when every item of the claim fits the raw stack
                    // difference, not just the item that missed.
                    oversized = e.Claim.Items.All(c => c.Value <= 0 || !(UsedItem(c.Key) + c.Value > GoneRaw(c.Key)));
                    break;
                }

            if (miss == null)
            {
                totalGold += Math.Max(0L, e.Claim.Gold);
                // Only confirmed holds add to used, so a dropped hold leaves its share for later
                // holds.
                foreach (var kv in e.Claim.Items) used[kv.Key] = UsedItem(kv.Key) + kv.Value;
                Note($"confirmed {e.What} for peer {peer}");
                paid.Add(e);
            }
            else
            {
                Note($"dropped {e.What} for peer {peer}: {miss}{(e.Dirty ? " (a save was refused meanwhile)" : "")}{(oversized ? " (oversized stacks: no incident)" : "")}");
                if (!e.Dirty && !oversized)
                    CharacterServer.EscrowIncident(peer, $"{e.What}: the save doesn't show the debit ({miss})");
                Run(null, e.Drop, e, oversized ? OversizedText
                    : "The server didn't see that leave your bags. Nothing was sent.");
            }
        }
        if (paid.Count == 0) return;

        // 2. Outside a visit the covered holds are confirmed at once. During a visit, bank
        //    holds are confirmed at once and the rest wait for the visit's own save.
        if (!VisitCommit.Applies(peer))
        {
            foreach (var e in paid) Run(e.Confirm, null, e);
            return;
        }

        var tx = string.Join(", ", paid.Select(e => e.What));
        // Bank holds are told apart only by the ordinal prefix "bank " of the what text.
        var bank = paid.Where(e => e.What.StartsWith("bank ", StringComparison.Ordinal)).ToList();
        foreach (var e in bank)
        {
            Note($"in the visitor's own bank: {e.What} for peer {peer}");
            Run(e.Confirm, null, e);
        }
        var handedOn = paid.Except(bank).ToList();
        // The first callback confirms the handed-on holds after the visit's save, and the second
        // drops them with its reason. With no handed-on holds, neither does anything.
        VisitCommit.AfterSave(peer, tx, () =>
        {
            foreach (var e in handedOn)
            {
                Note($"stored at home: {e.What} for peer {peer}");
                Run(e.Confirm, null, e);
            }
        }, why =>
        {
            if (handedOn.Count == 0) return;
            var ch = CharacterServer.CharacterOf(peer);
            if (ch != null) CharacterServer.TrustNextSave(ch);
            foreach (var e in handedOn)
            {
                Note($"dropped {e.What} for peer {peer}: {why}");
                Run(null, e.Drop, e, why);
            }
        });
    }

    /// <summary>A save was refused: the peer's holds file no incident when dropped.</summary>
    internal static void OnRefusedSave(long peer)
    {
        // The flag also reaches holds made later, because Hold copies it into each new entry until
        // the next good save.
        DirtyPeers.Add(peer);
        if (Pending.TryGetValue(peer, out var list))
            foreach (var e in list) e.Dirty = true;
    }

    /// <summary>The peer left: its holds drop now.</summary>
    internal static void Forget(long peer)
    {
        DirtyPeers.Remove(peer);
        if (!Pending.TryGetValue(peer, out var list)) return;
        Pending.Remove(peer);
        foreach (var e in list)
        {
            Note($"forgot {e.What} for peer {peer} (left)");
            // Drops here get a null reason.
            Run(null, e.Drop, e);
        }
    }

    /// <summary>Once a second, holds past the window are dropped.</summary>
    public static void Tick()
    {
        // _nextTick only moves while holds exist, so the first check after a quiet spell runs at
        // once.
        if (Time.time < _nextTick || Pending.Count == 0) return;
        _nextTick = Time.time + 1f;

        // The keys are copied because emptied lists are removed from Pending inside the loop.
        foreach (var peer in Pending.Keys.ToList())
        {
            var list = Pending[peer];
            var due = list.Where(e => Time.time - e.Created > Timeout).ToList();
            if (due.Count == 0) continue;
            // Expired holds are taken out of the list before any of their drops run.
            list.RemoveAll(e => due.Contains(e));
            if (list.Count == 0) Pending.Remove(peer);
            foreach (var e in due)
            {
                Note($"expired {e.What} for peer {peer}");
                Run(null, e.Drop, e, "The server didn't hear back in time. Nothing was sent.");
            }
        }
    }

    /// <summary>A bug in a confirm or drop shouldn't bring the ledger down.</summary>
    private static void Run(Action confirm, Action<string> drop, Entry e, string why = null)
    {
        // When both callbacks are given, confirm is the one that runs. A thrown exception is
        // logged, so the calling loops go on to the remaining holds.
        try { if (confirm != null) confirm(); else if (drop != null) drop(why); }
        catch (Exception ex) { Plugin.Log.LogError($"Escrow: {e.What} failed: {ex}"); }
    }

    // ---- test commands ----

    /// <summary>Ages every pending hold past its window so the next Tick drops it.
    /// Returns how many holds were aged.</summary>
    public static int TestExpireAll()
    {
        int n = 0;
        foreach (var e in Pending.Values.SelectMany(l => l))
        {
            // Created is set Timeout plus one second back. _nextTick is reset so the next Tick
            // checks at once.
            e.Created = Time.time - Timeout - 1f;
            n++;
        }
        _nextTick = 0;
        return n;
    }

    public static object TestState() => new
    {
        Pending = Pending.SelectMany(kv => kv.Value.Select(e => new
        {
            Peer = kv.Key, What = e.What, Claim = e.Claim.ToString(),
            AgeS = Time.time - e.Created, Dirty = e.Dirty
        })).ToArray(),
        Log = Log.ToArray()
    };
}
}
