using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Social;

namespace ValheimMMO.Server;

// Runs on the client: receives deliveries the server sends and applies each one exactly once.
public static class DeliveryClient
{
    // Drop anything held for a server that is gone, so a new login does not receive old parcels.
    private static ZRoutedRpc _registeredOn;

    public static void Tick()
    {
        // Without a routed RPC there is no session, so held deliveries and open-window ids are
        // dropped; the next instance then counts as a new session.
        if (ZRoutedRpc.instance == null) { _registeredOn = null; Waiting.Clear(); InWindow.Clear(); return; }
        if (_registeredOn != ZRoutedRpc.instance)
        {
            _registeredOn = ZRoutedRpc.instance;
            Waiting.Clear();
            InWindow.Clear();
            // Registration belongs to one RPC instance. Comparing references registers once per
            // session, and clearing first keeps anything from the previous session from being
            // applied after it.
            _registeredOn.Register<string>("ValheimMMO_Deliver", RPC_Deliver);
        }
        if (Waiting.Count == 0 || Player.m_localPlayer == null) return;
        // The loop runs over a copy because the list changes. Each delivery leaves Waiting before
        // Apply, so it is not retried on a later tick.
        foreach (DeliveryJournal.Wire w in Waiting.ToList()) { Waiting.Remove(w); Apply(Player.m_localPlayer, w); }
    }

    private static readonly List<DeliveryJournal.Wire> Waiting = new();
    private static readonly HashSet<string> InWindow = new();
    public static readonly List<string> Log = new();

    // Keeps the last 60 lines for Describe.
    private static void Note(string line) { Log.Add(line); if (Log.Count > 60) Log.RemoveAt(0); }

    // Accepted only from this session's server peer, like ServerLoot's RPCs: arriving here is
    // what credits gold and spawns items, and a peer can address this method at any client.
    private static bool FromServer(long sender)
    {
        if (ZNet.instance == null) return false;
        // On a host the server is this process, so only its own uid is accepted.
        if (ZNet.instance.IsServer()) return sender == ZNet.GetUID();
        ZNetPeer peer = ZNet.instance.GetServerPeer();
        return peer != null && sender == peer.m_uid;
    }

    private static void RPC_Deliver(long sender, string json)
    {
        if (!FromServer(sender)) return;
        DeliveryJournal.Wire w;
        try { w = JsonConvert.DeserializeObject<DeliveryJournal.Wire>(json); }
        catch (Exception ex) { Plugin.Log.LogWarning("Deliveries: unreadable delivery: " + ex.Message); return; }
        if (w == null || !DeliveryBook.IsValidId(w.Id)) return;
        // Held until a character exists. A repeated id arriving meanwhile is kept only once.
        if (Player.m_localPlayer == null) { if (Waiting.All(x => x.Id != w.Id)) Waiting.Add(w); return; }
        Apply(Player.m_localPlayer, w);
    }

    public static bool Applied(Player p, string id)
        => p != null && p.m_customData.TryGetValue("ValheimMMO.Delivered", out string ids) && DeliveryBook.ParseIds(ids).Contains(id);

    // Applied exactly once, with the marker on the character. For "window" the marker goes on
    // the character when the loot window empties, not when it opens: closing without taking half
    // must leave the rest there.
    private static void Apply(Player p, DeliveryJournal.Wire w)
    {
        // InWindow covers the time between opening the window and the stamp, when Applied is still
        // false.
        if (Applied(p, w.Id) || InWindow.Contains(w.Id)) { Note(w.Id + " again: already applied"); return; }

        if (w.Kind == "window")
        {
            Vector3 at = new Vector3(w.X, w.Y, w.Z) + Vector3.up * 0.5f;
            bool any = false;
            foreach (string spec in w.Items)
            {
                ItemDrop.ItemData item = StoredItem.Unpack(spec);
                if (item == null) continue;
                if (LootWindow.Add(item, at, w.Id)) any = true;
                // Listed with ServerLoot's received items, the last 60 kept.
                ServerLoot.Received.Add("window:" + (item.m_dropPrefab != null ? item.m_dropPrefab.name : "?"));
                if (ServerLoot.Received.Count > 60) ServerLoot.Received.RemoveAt(0);
            }
            // When no item reached the window, the delivery is finished at once rather than
            // waiting for a window event that will not come.
            if (any) { InWindow.Add(w.Id); Note(w.Id + " in the loot window"); }
            else Done(p, w.Id);
            return;
        }

        // The marker is written by the callback handed to MailClient, not by this method.
        MailClient.ApplyDelivery(p,
            new Delivery { Gold = w.Gold, Items = w.Items, Note = w.Note },
            () => Stamp(p, w.Id));
        Note($"{w.Id} applied ({w.Gold}c, {w.Items.Count} item(s))");
    }

    // The act is recorded with the character, exactly once.
    private static void Stamp(Player p, string id)
    {
        p.m_customData.TryGetValue("ValheimMMO.Delivered", out string ids);
        p.m_customData["ValheimMMO.Delivered"] = DeliveryBook.WithId(ids, id);
    }

    private static void Done(Player p, string id)
    {
        Stamp(p, id);
        // Save and push now, so the marker reaches the server.
        CharacterClient.MarkChanged();
        CharacterClient.QuickSave();
        Note(id + " done");
    }

    // Called when a loot window slot is taken or put back.
    public static void WindowResolved(string id)
    {
        // Ids that are not open (null, unknown or already finished) are ignored, so a repeated
        // call cannot stamp twice.
        if (id == null || !InWindow.Remove(id)) return;
        // Still open while there is something of this delivery left in the window.
        if (LootWindow.Entries.Any(e => e.DeliveryId == id)) { InWindow.Add(id); return; }
        if (Player.m_localPlayer != null) Done(Player.m_localPlayer, id);
    }

    public static object Describe()
    {
        string ds = null;
        bool saved = Player.m_localPlayer != null
            && Player.m_localPlayer.m_customData.TryGetValue("ValheimMMO.Delivered", out ds);
        return new
        {
            applied = saved ? DeliveryBook.ParseIds(ds).ToArray() : Array.Empty<string>(),
            waiting = Waiting.Select(w => w.Id).ToArray(),
            inWindow = InWindow.ToArray(),
            recent = Log.ToArray(),
        };
    }
}
