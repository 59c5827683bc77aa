using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Party;
using ValheimMMO.Server;

namespace ValheimMMO.Social
{
/// <summary>
/// The client end of the realm mail: requests go to the realm, views and deliveries come back.
/// Everything player-facing goes through this type.
/// </summary>
public static class MailClient
{
    public const string MailColor = "#e8c872";
    public static readonly List<string> Log = new List<string>();
    /// <summary>The last view the realm sent for this character. Null until one arrives.</summary>
    public static MailView State { get; private set; }
    /// <summary>Bumps on every fresh view; the pane refreshes when it sees a change.</summary>
    public static int Version { get; private set; }
    /// <summary>Unread mails the realm says are waiting. Zero until a view arrived.</summary>
    public static int Unread => State?.Unread ?? 0;

    /// <summary>Each peer registers on its own ZRoutedRpc; follows the current instance.</summary>
    private static ZRoutedRpc _registeredOn;
    private static Player _helloFor;            // ask for the inbox once per login
    private static bool _announced;

    public static void Tick()
    {
        // Escrow and delivery tick every frame, even before the RPC check below.
        EscrowClient.Tick();
        DeliveryClient.Tick();
        // Out of a session: drop the view and forget the player so the next login asks again.
        if (ZRoutedRpc.instance == null) { _registeredOn = null; State = null; _helloFor = null; return; }
        if (_registeredOn != ZRoutedRpc.instance)
        {
            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<string>("ValheimMMO_MailState", RPC_State);
            _registeredOn.Register<string>("ValheimMMO_MailMsg", (sender, text) => { if (ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID()) Show(text); });
            _registeredOn.Register<string>("ValheimMMO_MailGive", RPC_Give);
        }
        Player p = Player.m_localPlayer;
        // A different Player object counts as a new login, and the unread notice may show again.
        if (p != null && _helloFor != p)
        {
            _helloFor = p;
            _announced = false;
            Request("inbox");
        }
    }

    /// <summary>Ask the realm for something. Replies arrive later, unsolicited, via RPC_State.</summary>
    public static void Request(string op, object args = null)
    {
        if (ZRoutedRpc.instance == null || !FeatureSwitches.Mail) return;
        ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_MailReq", op,
            args == null ? "" : JsonConvert.SerializeObject(args));
    }

    /// <summary>Chat-pane line, mailbox style, with the Mail.log echo the scripted checks read.</summary>
    public static void Show(string line) => ClientChat.Show(Log, MailColor, "[Mail] " + line);

    /// <summary>
    /// Writes the character profile to disk; a failure is logged.
    /// </summary>
    internal static void SaveCharacter()
    {
        try { Game.instance?.SavePlayerProfile(false, false); }
        catch (Exception e) { Plugin.Log.LogWarning("Mail: could not save the character: " + e.Message); }
    }

    private static void RPC_State(long sender, string json)
    {
        // Views come from the realm only.
        if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) return;
        // An empty reply clears the view. Version bumps either way so the pane redraws.
        State = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<MailView>(json);
        Version++;
        // Only the first non-null view per login announces unread mail.
        if (!_announced && State != null)
        {
            _announced = true;
            if (State.Unread > 0) Show($"You have {State.Unread} unread mail. Visit a mailbox in any camp.");
        }
    }

    /// <summary>
    /// Items and gold the realm delivers to this character.
    /// </summary>
    private static void RPC_Give(long sender, string json)
    {
        // Deliveries come from the realm only.
        if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) return;
        // Parsed before the player check so a lost delivery can be logged in full.
        var d = JsonConvert.DeserializeObject<Delivery>(json);
        Player p = Player.m_localPlayer;
        if (d == null) return;
        if (p == null)
        {
            // Log with the content rather than swallow it.
            Plugin.Log.LogError("Mail: a delivery arrived without a player and is lost: " + json);
            return;
        }
        ApplyDelivery(p, d, null);
    }

    /// <summary>
    /// Unpack a delivery's items and gold, then write the character file. beforeSave runs
    /// between the two.
    /// </summary>
    internal static void ApplyDelivery(Player p, Delivery d, Action beforeSave)
    {
        var lines = new List<string>();
        foreach (string item in d.Items ?? new List<string>())
        {
            ItemDrop.ItemData it = StoredItem.Unpack(item);
            if (it == null) { Plugin.Log.LogWarning("Mail: an item in a delivery doesn't exist in this game"); continue; }
            lines.Add(it.m_stack > 1 ? $"{ItemCodec.DisplayName(it)} x{it.m_stack}" : ItemCodec.DisplayName(it));
            // An item that doesn't fit is dropped one unit ahead of and one above the player.
            if (!p.GetInventory().AddItem(it))
            {
                ItemDrop.DropItem(it, it.m_stack, p.transform.position + p.transform.forward + Vector3.up, p.transform.rotation);
                Show("Your bags are full: an item fell at your feet.");
            }
        }
        if (d.Gold > 0)
        {
            Gold.Add(p, d.Gold);
            lines.Add($"<color=#ffd75e>{Economy.Format(d.Gold)}</color>");
        }
        string note = (d.Note ?? "Received") + ": " + string.Join(", ", lines.ToArray());
        if (lines.Count > 0)
        {
            // Notes starting with "Trade" are shown under the trade tag instead.
            if ((d.Note ?? "").StartsWith("Trade")) ClientChat.Show(Log, MailColor, "[Trade] " + note);
            else Show(note);
        }
        // Items and gold are applied first, then beforeSave runs, then the change mark and the
        // save, so the file holds all of it.
        if (beforeSave != null) beforeSave();
        CharacterClient.MarkChanged();
        SaveCharacter();
    }

    /// <summary>Send a mail: gold and items come out of this character now.</summary>
    public static string Send(string to, string subject, string body, long gold, long cod, List<ItemDrop.ItemData> items)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return "Not in the world.";
        if (!FeatureSwitches.Mail) return FeatureSwitches.Off("The mailbox");
        to = (to ?? "").Trim();
        if (to.Length == 0) return "Who is the mail for?";
        // Case-insensitive match against this character's own name.
        if (string.Equals(to, p.GetPlayerName(), StringComparison.OrdinalIgnoreCase))
            return "You can't mail yourself.";
        if (items.Count > MailServer.MaxItems) return $"A mail can carry at most {MailServer.MaxItems} items.";
        if (gold < 0 || cod < 0) return "Amounts can't be negative.";
        // Cash on delivery needs at least one item and no attached gold.
        if (cod > 0 && items.Count == 0) return "Cash on delivery needs an attached item.";
        if (cod > 0 && gold > 0) return "A cash-on-delivery mail can't also carry money.";

        // Items that may not be traded are refused before anything is taken.
        foreach (ItemDrop.ItemData it in items)
        {
            if (!p.GetInventory().ContainsItem(it)) return "An attachment is no longer in your bags.";
            string why = TradeRules.WhyNot(it);
            if (why != null) return why;
        }
        // E.g. 500 gold attached with postage P makes due 500 + P. Postage is charged even when no
        // gold is attached.
        long due = gold + MailServer.Postage;
        if (Gold.Get(p) < due) return $"You need {Economy.Format(due)} ({Economy.Format(MailServer.Postage)} of it postage).";

        EscrowClient.Before();
        if (!Gold.TrySpend(p, due)) return $"You need {Economy.Format(due)} ({Economy.Format(MailServer.Postage)} of it postage).";
        EconomyTelemetry.Count("postage", MailServer.Postage);

        var cells = new List<string>();
        // Each item is packed before it leaves the inventory.
        foreach (ItemDrop.ItemData it in items) { cells.Add(StoredItem.Pack(it)); p.GetInventory().RemoveItem(it); }
        // The escrow record of cost and items is made before the request, and its ack travels with
        // it.
        long ack = EscrowClient.Record(due, items);

        Request("send", new { To = to, Subject = subject ?? "", Body = body ?? "", Gold = gold, Cod = cod,
            EscrowGold = due, EscrowItems = cells, EscrowId = ack });
        EscrowClient.After();
        return null;
    }

    /// <summary>Take attachments: index -1 is everything, otherwise one item.</summary>
    public static string Take(Mail m, int index)
    {
        Player p = Player.m_localPlayer;
        if (p == null || m == null) return "Not in the world.";
        if (!FeatureSwitches.Mail) return FeatureSwitches.Off("The mailbox");
        // -1 takes all, any index of 0 or more takes one, and other negatives take none. E.g.
        // three items taken with -1 need three empty slots.
        int count = index == -1 ? m.Items.Count : index >= 0 ? 1 : 0;
        if (count > p.GetInventory().GetEmptySlots()) return "Your bags are full.";
        // Cash on delivery is charged only when something is taken.
        long cod = count > 0 ? m.Cod : 0;
        // A take with nothing to pay skips escrow.
        if (cod <= 0) { Request("take", new { Id = m.Id, Index = index }); return null; }
        if (Gold.Get(p) < cod) return $"You need {Economy.Format(cod)} to pay for this mail.";

        EscrowClient.Before();
        if (!Gold.TrySpend(p, cod)) return $"You need {Economy.Format(cod)} to pay for this mail.";
        long ack = EscrowClient.Record(cod, null);
        Request("take", new { Id = m.Id, Index = index, EscrowGold = cod, EscrowId = ack });
        EscrowClient.After();
        return null;
    }

    public static void Return(Mail m) => Request("return", new { Id = m.Id });
    public static void Delete(Mail m) => Request("delete", new { Id = m.Id });
    public static void MarkRead(Mail m) { if (!m.Read) Request("read", new { Id = m.Id }); }

    public static Mail Find(long id) => State?.Mails?.FirstOrDefault(m => m.Id == id);
}

/// <summary>A mail as the client sees it; field names are the JSON wire format.</summary>
public class Mail
{
    public long Id;
    public string From;
    public string To;
    public string Subject = "";
    public string Body = "";
    public long Gold;
    public long Cod;
    public List<StoredItem> Items = new List<StoredItem>();
    public long Sent;
    public long Expires;
    public bool Read;
    public bool Returned;
    public bool System;
    /// <summary>
    /// Cash on delivery doesn't count: a mail with no gold and no items is empty.
    /// </summary>
    [JsonIgnore] public bool Empty => Gold <= 0 && Items.Count == 0;
}

/// <summary>The mailbox as the realm sees it for one character.</summary>
public class MailView
{
    public Mail[] Mails;
    public int Total;
    public int Unread;
    public long Now;
}
}
