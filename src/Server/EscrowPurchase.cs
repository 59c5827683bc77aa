/*
 * Runs a purchase on the server in two steps: it checks the purchase first, then applies it only
 * after the escrow ledger has seen the claimed gold and items leave the character. On the client,
 * it records what was taken so it can be put back if the server asks. EscrowPurchase.Run and
 * EscrowClient meet through the ledger's End RPC and an id from EscrowClient.Record. Most paths in
 * Run send one End and make one done call. A drop with no reason sends neither.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using BepInEx.Configuration;
using HarmonyLib;
using ValheimMMO.Core;
using ValheimMMO.Server;
using ValheimMMO.Server.Visit;
using ValheimMMO.Currency;
using Splatform;

namespace ValheimMMO.Server
{
public static class EscrowPurchase
{
    public static void Run(long peer, string name, string what, EscrowClaim claim, long escrowId,
                           Func<string> check, Func<string> apply,
                           Action<bool, string> done)
    {
        // The host's own player, an inactive character server and an empty claim skip escrow.
        // Because of ??, apply runs only when check returned null, and the client restores if
        // either one returned a reason.
        if (EscrowLedger.IsHost(peer) || !CharacterServer.Active || claim.Empty)
        {
            string why = check() ?? apply();
            EscrowLedger.End(peer, escrowId, why != null, why);
            done(why == null, why);
            return;
        }

        // Check runs before Hold, so a purchase that fails its own rules is refused without
        // touching the ledger or filing an incident.
        var miss = check();
        if (miss != null)
        {
            EscrowLedger.End(peer, escrowId, true, miss);
            done(false, miss);
            return;
        }

        var refused = EscrowLedger.Hold(peer, what, claim,
            confirm: () =>
            {
                // This runs after a good save showed the payment gone. If apply fails now, the
                // paid gold has to be returned somewhere.
                var miss2 = apply();
                if (miss2 != null)
                {
                    // A gold-only claim, meaning no item count above zero, for a name the delivery
                    // journal covers is refunded through the journal. The leg and origin strings
                    // tie the refund to this peer and escrow id. End is sent with restore false,
                    // so the client doesn't add the gold back too.
                    if (claim.Gold > 0 && claim.Items.All(kv => kv.Value <= 0)
                        && DeliveryJournal.Applies(name))
                    {
                        var leg = "refund:" + what;
                        var origin = "purchase:" + peer + ":" + escrowId;
                        var stored = DeliveryJournal.Give(name, claim.Gold, null, "Refunded", leg, origin,
                            "bags", default(Vector3), false);
                        if (stored != null)
                        {
                            EscrowLedger.End(peer, escrowId, false, miss2);
                            done(false, miss2);
                            return;
                        }
                    }

                    // Otherwise any gold is credited to the named character, and the client is
                    // told to restore its recorded take.
                    if (claim.Gold > 0)
                        CharacterServer.Credit(name, claim.Gold, 0, 0);

                    EscrowLedger.End(peer, escrowId, true, miss2);
                    done(false, miss2);
                    return;
                }

                EscrowLedger.End(peer, escrowId, false, null);
                done(true, null);
            },
            drop: why =>
            {
                // EscrowLedger.Forget drops with no reason when the peer leaves, so neither the
                // client nor done hears anything.
                if (why == null) return;
                EscrowLedger.End(peer, escrowId, true, why);
                done(false, why);
            });

        // A non-null result is Hold's refusal text, and it goes to both the client and done.
        if (refused == null) return;
        EscrowLedger.End(peer, escrowId, true, refused);
        done(false, refused);
    }
}

public static class EscrowClient
{
    /// <summary>
    /// What the client itself removed for one purchase, kept until the server says whether to put
    /// it back.
    /// </summary>
    private class Taken
    {
        public long Gold;
        public float At;
        public System.Collections.Generic.List<ItemDrop.ItemData> Items =
            new System.Collections.Generic.List<ItemDrop.ItemData>();
    }

    private static readonly Dictionary<long, Taken> Open = new Dictionary<long, Taken>();
    /// <summary>
    /// The mask keeps the start below 2^46. Record pre-increments, so the first id is at least 1
    /// and never the 0 that End ignores.
    /// </summary>
    private static long _nextId = DateTime.UtcNow.Ticks & 0x3FFFFFFFFFFFL;

    /// <summary>
    /// Outcomes of the latest 200 ended ids. EndedOrder evicts the oldest first.
    /// </summary>
    private static readonly Dictionary<long, bool> Ended = new Dictionary<long, bool>();
    private static readonly Queue<long> EndedOrder = new Queue<long>();

    /// <summary>
    /// A new ZRoutedRpc instance means a new connection. The handler is registered again, and open
    /// takes are cleared because their server is gone.
    /// </summary>
    private static ZRoutedRpc _registeredOn;

    public static void Tick()
    {
        if (ZRoutedRpc.instance == null) { _registeredOn = null; Open.Clear(); return; }
        if (_registeredOn == ZRoutedRpc.instance) return;
        _registeredOn = ZRoutedRpc.instance;
        Open.Clear();
        _registeredOn.Register<long, bool, string>(EscrowLedger.EndRpc, RPC_End);
    }

    public static readonly List<string> Log = new List<string>();
    public static int OpenCount => Open.Count;

    private static void Note(string line)
    {
        Log.Add(line);
        if (Log.Count > 60) Log.RemoveAt(0);
    }
    public static string[] TestLog(int count) => Log.Skip(Math.Max(0, Log.Count - count)).ToArray();

    /// <summary>
    /// Refreshes the last save, which the server's Hold checks claims against.
    /// </summary>
    public static void Before()
    {
        CharacterClient.QuickSave();
    }

    /// <summary>
    /// Negative gold is stored as 0, and null items become an empty list. The returned id goes with
    /// the request.
    /// </summary>
    public static long Record(long gold, IEnumerable<ItemDrop.ItemData> items = null)
    {
        long id = ++_nextId;
        Open[id] = new Taken
        {
            Gold = Math.Max(0L, gold),
            Items = (items ?? Enumerable.Empty<ItemDrop.ItemData>()).ToList(),
            At = Time.time
        };

        return id;
    }

    /// <summary>
    /// The save after the take is the good save that lets the ledger confirm or drop the hold.
    /// </summary>
    public static void After()
    {
        CharacterClient.MarkChanged();
        CharacterClient.QuickSave();
    }

    /// <summary>
    /// Null while open, false if ended with restore, and true otherwise. That includes ids never
    /// recorded or already evicted from Ended.
    /// </summary>
    public static bool? Outcome(long id) => Open.ContainsKey(id) ? null
        : (Ended.TryGetValue(id, out bool restore) ? !restore : (bool?)true);

    private static void RPC_End(long sender, long id, bool restore, string why)
    {
        // Unknown or already-ended ids are ignored, so a repeated End restores nothing twice.
        if (!Open.TryGetValue(id, out var t)) return;
        Open.Remove(id);
        Ended[id] = restore;
        EndedOrder.Enqueue(id);
        while (EndedOrder.Count > 200) Ended.Remove(EndedOrder.Dequeue());
        Note($"{id} {(restore ? "restore" : "done")}{(string.IsNullOrEmpty(why) ? "" : ": " + why)}");
        if (restore) Restore(t);
    }

    private static void Restore(Taken t)
    {
        var p = Player.m_localPlayer;
        // Without a local player the take is lost, since it has already left Open.
        if (p == null) return;
        if (t.Gold > 0) ValheimMMO.Currency.Gold.Add(p, t.Gold, announce: false);
        foreach (var it in t.Items)
        {
            if (it == null) continue;
            // Items that don't fit are dropped about one unit ahead of the player and one unit up.
            if (!p.GetInventory().AddItem(it))
                ItemDrop.DropItem(it, it.m_stack,
                    p.transform.position + p.transform.forward + Vector3.up,
                    p.transform.rotation);
        }

        CharacterClient.MarkChanged();
        CharacterClient.QuickSave();
    }
}
}
