/*
 * Runs the server's in-game mail for one world at a time, keeping every mail, seen character name
 * and delivery key in a single MailStore that is loaded by world name and saved whole after each
 * change. Tick must run each frame: it registers the request RPC, loads the store on a world
 * change, and every five seconds records online names, expires due mail and sends the cross-realm
 * outbox. Client requests arrive through RPC_Request and Handle, which dispatch to Send, Take,
 * return and delete. Server code delivers through Give and Deliver, and visitors reach their home
 * mailbox through the Visit* methods.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Currency;

namespace ValheimMMO.Social {
public static class MailServer
{
    /// <summary>
    /// MaxInbox caps the non-system mail a recipient may hold, ViewSize caps how many mails one
    /// state push carries, and MaxOnce caps how many delivery keys are remembered.
    /// </summary>
    public const int MaxInbox = 100, ViewSize = 50, MaxOnce = 5000;
    public const string AuctionHouse = "Auction House", Postmaster = "Postmaster";

    static MailStore _store;
    static string _world;
    /// <summary>
    /// The RPC instance the handler was registered on; when a new instance appears the handler is
    /// registered again on it.
    /// </summary>
    static ZRoutedRpc _registeredOn;
    /// <summary>
    /// Time.time before which Tick skips its periodic work.
    /// </summary>
    static float _nextCheck;

    public static long Postage => EconomyRules.Postage;
    public static int MaxItems => EconomyRules.MailMaxItems;
    public static int ExpireDays => EconomyRules.MailExpireDays;

    /// <summary>
    /// True only on a server with the store loaded; the public methods below still check _store
    /// themselves.
    /// </summary>
    public static bool Active => ZNet.instance != null && ZNet.instance.IsServer() && _store != null;
    /// <summary>The loaded mail store. Null before it loads.</summary>
    public static MailStore Store => _store;
    static long Now => ServerPlayers.Now;

    public static void Tick() {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) {
            // Leaving a session clears the cached world and store, so the next session reloads
            // from disk.
            if (ZNet.instance == null) { _store = null; _world = null; _registeredOn = null; }
            return;
        }
        if (_registeredOn != ZRoutedRpc.instance) {
            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<string, string>("ValheimMMO_MailReq", RPC_Request);
        }
        string world = ZNet.instance.GetWorldName();
        if (string.IsNullOrEmpty(world)) return;
        // A store is loaded once per world name and kept until the name changes.
        if (_world != world) {
            _world = world;
            _store = JsonStore.Load<MailStore>(JsonStore.PathFor("mail", world), "Mail");
            if (_store.Outbox == null) _store.Outbox = new List<CrossMail>();
            // Copper works as a one-time marker: once it is set to 1 and saved, the x10 step never
            // runs again for that store. For example, a mail holding 25 with a cash-on-delivery of
            // 3 becomes 250 and 30.
            if (_store.Copper == 0) {
                // Gold and copper were one field; a world saved before copper held gold.
                foreach (Mail one in _store.Mails) { one.Gold *= 10; one.Cod *= 10; }
                foreach (CrossMail one in _store.Outbox) one.Gold *= 10;
                _store.Copper = 1; Save();
                Plugin.Log.LogInfo($"Mail: {_store.Mails.Count} mails moved to copper (x10)");
            }
            Plugin.Log.LogInfo($"Mail: {_store.Mails.Count} mails, {_store.Characters.Count} characters loaded for world {world}");
        }
        // The work below runs at most every five seconds, not every frame.
        if (Time.time < _nextCheck) return;
        _nextCheck = Time.time + 5f;
        foreach (string name in ServerPlayers.OnlineNames()) Remember(name);
        ExpireDue();
        ValheimMMO.Server.Visit.VisitMail.SendOutbox();
    }

    static void Save() { if (_store != null && _world != null) JsonStore.Save(JsonStore.PathFor("mail", _world), _store); }
    static void Remember(string name) {
        // Names are compared with ServerPlayers.Same, so a name matching an existing entry is not
        // stored twice; every new name is saved at once.
        if (string.IsNullOrEmpty(name) || _store.Characters.Any(c => ServerPlayers.Same(c, name))) return;
        _store.Characters.Add(name);
        Save();
    }
    // Match against the list of seen characters.
    static string KnownName(string name) {
        // Returns the stored spelling of the name, so mail is addressed consistently however the
        // sender typed it.
        string hit = _store.Characters.FirstOrDefault(c => ServerPlayers.Same(c, (name ?? "").Trim()));
        if (hit == null) {
            // Not seen at the mailbox: may still be a character in the registry.
            var record = ValheimMMO.Server.CharacterServer.ByName((name ?? "").Trim());
            if (record == null) return null;
            hit = record.Name;
        }
        return hit;
    }
    static void Tell(string name, string text) => ServerPlayers.Send(name, "ValheimMMO_MailMsg", text);

    /// <summary>
    /// Pushes mail to a character if they are here right now. Registry mail
    /// exists even for someone not yet signed in, so the push is often a miss.
    /// </summary>
    public static void PushTo(string name) {
        if (ServerPlayers.PeerOf(name) == 0) return; // not here right now; picked up later
        // For example, with 120 mails here and 10 at home, the merged view keeps the 50 newest of
        // all 130 and reports Total 130.
        MailView view = View(name);
        // Mail waiting at the character's home is folded in.
        List<Mail> home = ValheimMMO.Server.Visit.VisitMail.HomeView(name);
        if (home != null && home.Count > 0) {
            view.Mails = view.Mails.Concat(home).OrderByDescending(m => m.Sent).Take(ViewSize).ToArray();
            view.Total += home.Count;
            view.Unread += home.Count(m => !m.Read);
        }
        ServerPlayers.Send(name, "ValheimMMO_MailState", JsonConvert.SerializeObject(view));
    }

    static MailView View(string name) {
        // Newest first, with equal send times broken by the higher id; Total and Unread count all
        // the recipient's mail, while only the first ViewSize are sent.
        var mine = _store.Mails.Where(m => ServerPlayers.Same(m.To, name)).OrderByDescending(m => m.Sent).ThenByDescending(m => m.Id).ToList();
        return new MailView { Now = Now, Total = mine.Count, Unread = mine.Count(m => !m.Read), Mails = mine.Take(ViewSize).ToArray() };
    }

    /// <summary>
    /// Delivers bank withdrawals and anything else the server sends, online
    /// or off.
    /// </summary>
    public static void Give(string name, long gold, List<string> items, string note, string once = null, string source = "mail") {
        // Nothing to deliver means no mail and no message.
        if (gold <= 0 && items.Count == 0) return;
        items = ValheimMMO.Building.BlueprintServer.BindFor(name, items);
        // Item data is passed through BlueprintServer.BindFor first, so the journal, the direct
        // hand-off and the stored mail all carry the bound items.
        if (ValheimMMO.Server.DeliveryJournal.Applies(name)) {
            // When the journal takes the delivery, nothing more is done here.
            if (ValheimMMO.Server.DeliveryJournal.Give(name, gold, items, note, source, once) != null) return;
        }
        // A key the journal already holds ends the call, so the same delivery is not repeated.
        if (ValheimMMO.Server.DeliveryJournal.Journaled(name, once)) return;
        var delivery = new Delivery { Gold = gold, Items = new List<string>(items), Note = note };
        // A true result from Send counts as handed over: the character is credited with the copper
        // and the counts of rarity 2 and rarity 3 items, and no mail is stored.
        if (ServerPlayers.Send(name, "ValheimMMO_MailGive", JsonConvert.SerializeObject(delivery))) {
            var described = items.Select(d => StoredItem.Describe(d, out _)).Where(i => i != null).ToList();
            ValheimMMO.Server.CharacterServer.Credit(name, gold,
                described.Count(i => i.Rarity == 2), described.Count(i => i.Rarity == 3));
            return;
        }
        // Offline: the delivery waits as a system mail from the Postmaster,
        // with no postage.
        var stored = items.Select(d => {
            // Data that StoredItem.Describe can't read still travels, kept as a placeholder item
            // that holds the raw data.
            return StoredItem.Describe(d, out _) ?? new StoredItem { Data = d, Prefab = "?", Name = "Item", Stack = 1, Quality = 1 };
        }).ToList();
        // Postage and cash-on-delivery are both zero, and system mail does not count against the
        // recipient's MaxInbox.
        Deliver(name, Postmaster, note ?? "Returned to you", "", gold, stored, 0L, system: true, once: once);
    }

    /// <summary>
    /// Delivers a mail. <paramref name="once"/> makes the delivery idempotent:
    /// a key already seen delivers nothing.
    /// </summary>
    public static Mail Deliver(string to, string from, string subject, string body, long gold, List<StoredItem> items, long cod, bool system, string once = null) {
        if (once != null) {
            // A key already seen makes the call return null with nothing stored.
            if (_store.Once.Contains(once)) return null;
            _store.Once.Add(once);
            // Oldest keys go first: at 5001 keys the first one is dropped, after which that key
            // could deliver again.
            if (_store.Once.Count > MaxOnce) _store.Once.RemoveRange(0, _store.Once.Count - MaxOnce);
        }
        var mail = new Mail {
            Id = _store.NextId++, From = from, To = KnownName(to) ?? to, Subject = subject, Body = body ?? "",
            Gold = System.Math.Max(0, gold), Cod = cod, Items = items?.ToList() ?? new List<StoredItem>(),
            Sent = Now, Expires = Now + ExpireDays * 86400L, System = system
        };
        // System mail keeps the normal expiry even with a cash-on-delivery amount.
        if (cod > 0 && !system) mail.Expires = Now + EconomyRules.CodExpireDays * 86400L; // cash on delivery has its own expiry
        if (once != null && once.StartsWith("bankbags:")) mail.Expires = Now + 3650 * 86400L; // bank bags are held for ten years
        _store.Mails.Add(mail);
        Save();
        // The store is saved before the push and the chat notice, so an online recipient sees the
        // mail already on disk.
        PushTo(mail.To);
        Tell(mail.To, "New mail from " + from + ": " + subject);
        return mail;
    }

    static void RPC_Request(long sender, string op, string arg) {
        if (_store == null) return;
        // Requests from a peer with no known character name are dropped silently.
        string me = ServerPlayers.NameOf(sender);
        if (string.IsNullOrEmpty(me)) return;
        Remember(me);
        JObject a;
        // An empty argument counts as an empty object, so requests without fields still reach the
        // handler.
        try { a = string.IsNullOrEmpty(arg) ? new JObject() : JObject.Parse(arg); }
        catch (System.Exception e) { Tell(me, "Mail error: " + e.Message); return; }
        EscrowRequests.Run(sender, me, "Mail", op, a, (who, o, args, escrow) =>
            _store == null ? "The mailbox is closed." : Handle(who, o, args, escrow), Tell);
    }

    internal static string Handle(string me, string op, JObject a, Escrow escrow) {
        if (!FeatureSwitches.Mail) return FeatureSwitches.Off("The mailbox");
        // GM characters move no items or copper through the mail.
        if (ValheimMMO.Server.CharacterServer.IsGmName(me) && op != "inbox" && op != "read" && op != "delete") {
            ValheimMMO.Server.GmServer.Refused("mail", me, op);
            return "GM characters can't use the mailbox for items or copper.";
        }
        // A visitor's negative mail ids point at their mail at home.
        if (op != "inbox" && op != "send" && HomeMail(me, op, a, escrow, out string home)) return home;
        switch (op) {
            case "inbox": PushTo(me); ValheimMMO.Server.Visit.VisitMail.Inbox(me); return null;
            case "read": {
                    Mail m = MailOf(me, a);
                    if (m != null && !m.Read) { m.Read = true; Save(); PushTo(me); }
                    return null;
                }
            case "send": return Send(me, a, escrow);
            case "take": return Take(me, a, escrow);
            case "return": {
                    Mail m = MailOf(me, a);
                    if (m == null) return "That mail is gone.";
                    if (m.System || m.Returned) return "This mail can't be returned.";
                    ReturnToSender(m, me + " returned your mail: " + m.Subject);
                    Save(); PushTo(me);
                    return "Mail returned to " + m.To + ".";
                }
            case "delete": {
                    Mail m = MailOf(me, a);
                    if (m != null && !m.Empty) return "Take or return the attachments first.";
                    if (m != null) { _store.Mails.Remove(m); Save(); PushTo(me); }
                    return null;
                }
            default: return "Unknown mail command '" + op + "'.";
        }
    }

    static bool HomeMail(string me, string op, JObject a, Escrow escrow, out string reply) {
        reply = null;
        // A missing Id counts as 0, which is never a home id.
        long id = a["Id"]?.Value<long>() ?? 0;
        if (id >= 0 || !ValheimMMO.Server.CharacterServer.IsVisitorName(me)) return false;
        // Any copper or items in escrow mean a payment was offered, which home mail refuses here.
        if (!escrow.Empty) {
            reply = "Cash on delivery for mail at home is paid at home.";
            return true;
        }
        // The negative id is turned back into the home store's positive id, and a missing Index
        // becomes -1, meaning the whole mail.
        ValheimMMO.Server.Visit.VisitMail.HomeOp(me, op, -id, a["Index"]?.Value<int>() ?? -1);
        return true;
    }

    static Mail MailOf(string me, JObject a) {
        long id = a["Id"]?.Value<long>() ?? 0;
        // Only mail addressed to the caller matches, so another character's id finds nothing.
        return _store.Mails.FirstOrDefault(m => m.Id == id && ServerPlayers.Same(m.To, me));
    }

    static string Clip(string s, int max) => ChatChannels.Clean(s, true, max);
    static string ClipBlock(string s, int max) => ChatChannels.CleanBlock(s, max);

    static string Send(string me, JObject a, Escrow escrow) {
        string asked = Clip((string)a["To"], 40);
        // Only an '@' after at least one character switches to cross-realm mail; a leading '@'
        // stays part of the name.
        if (asked.IndexOf('@') > 0) return SendAcross(me, asked, a, escrow);
        string to = KnownName(asked);
        if (to == null) {
            if (!ValheimMMO.Server.Hub.HubClient.Configured) return "No character named " + asked + " is known on this server.";
            return "No character named " + asked + " is known on this realm. To mail a character on another realm, write Name@Realm (for example " + asked + "@Midgard).";
        }
        // Self-mail is caught after name resolution, so a different spelling of one's own name is
        // refused too.
        if (ServerPlayers.Same(to, me)) return "You can't mail yourself.";
        if (StreamerMode.Blocks(to, me)) return to + " isn't accepting mail from strangers right now.";
        long gold = a["Gold"]?.Value<long>() ?? 0;
        long cod = a["Cod"]?.Value<long>() ?? 0;
        if (gold < 0 || cod < 0) return "Amounts can't be negative.";
        if (escrow.Items.Count > MaxItems) return $"A mail can carry at most {MaxItems} items.";
        if (cod > EconomyRules.CodMax) return "Cash on delivery can ask at most " + Economy.Format(EconomyRules.CodMax) + ".";
        // A cash-on-delivery mail must carry items and no money; the payment is collected at Take.
        if (cod > 0 && escrow.Items.Count == 0) return "Cash on delivery needs an attached item.";
        if (cod > 0 && gold > 0) return "A cash-on-delivery mail can't also carry money.";
        // The escrow must hold exactly the copper sent plus postage: if Postage were 5, sending
        // 100 needs exactly 105. Only the 100 goes into the mail.
        if (escrow.Gold != gold + Postage) return "Postage is " + Economy.Format(Postage) + ".";
        var items = new List<StoredItem>();
        foreach (string data in escrow.Items) {
            StoredItem item = StoredItem.Describe(data, out string error);
            if (item == null) return error;
            // Each attachment must be readable and allowed to move; the first problem found is the
            // reply.
            string problem = ValheimMMO.Building.BlueprintServer.TransferProblem(me, data);
            if (problem != null) return problem;
            items.Add(item);
        }
        // Only non-system mail counts toward the cap, so server deliveries still arrive at a full
        // mailbox.
        if (_store.Mails.Count(m => ServerPlayers.Same(m.To, to) && !m.System) >= MaxInbox) return to + "'s mailbox is full.";
        string subject = Clip((string)a["Subject"], 64);
        if (subject.Length == 0)
            subject = items.Count > 0 ? items[0].Name : gold > 0 ? Economy.Format(gold) ?? "" : "(no subject)";
        // Kept is set only after every check has passed, so each earlier return leaves it unset.
        escrow.Kept = true;
        Deliver(to, me, subject, ClipBlock((string)a["Body"], 500), gold, items, cod, false);
        return "Mail sent to " + to + ".";
    }

    static string SendAcross(string me, string asked, JObject a, Escrow escrow) {
        // The realm is the text after the first '@' and the name the text before it.
        string realmName = asked.Substring(asked.IndexOf('@') + 1).Trim();
        string name = asked.Substring(0, asked.IndexOf('@')).Trim();
        string realm = ValheimMMO.Server.Visit.VisitMail.RealmIdOf(realmName);
        if (realm == null) return "No realm called " + realmName + " is known.";
        if (realm == ValheimMMO.Server.Hub.HubClient.RealmId) {
            // A mail addressed to this realm goes back through Send with the bare name, which has
            // no '@', so it recurses only once.
            a["To"] = name;
            return Send(me, a, escrow);
        }
        if (ValheimMMO.Server.CharacterServer.NameProblem(name) != null) return name + " isn't a character's name.";
        if (!ValheimMMO.Server.Hub.HubClient.Configured) return "Mail to other realms isn't possible from this realm.";
        long gold = a["Gold"]?.Value<long>() ?? 0;
        long cod = a["Cod"]?.Value<long>() ?? 0;
        if (gold < 0) return "Amounts can't be negative.";
        // Cross-realm mail may carry copper and items but can't ask for payment, and no inbox cap
        // is checked here.
        if (cod > 0) return "Mail to another realm can't be cash on delivery.";
        if (escrow.Items.Count > MaxItems) return $"A mail can carry at most {MaxItems} items.";
        if (escrow.Gold != gold + Postage) return "Postage is " + Economy.Format(Postage) + ".";
        foreach (string data in escrow.Items) {
            // Items are checked like local mail but are queued as raw data strings rather than
            // StoredItem values.
            if (StoredItem.Describe(data, out string error) == null) return error;
            string problem = ValheimMMO.Building.BlueprintServer.TransferProblem(me, data);
            if (problem != null) return problem;
        }
        string subject = Clip((string)a["Subject"], 64);
        if (subject.Length == 0)
            subject = escrow.Items.Count > 0 ? StoredItem.Describe(escrow.Items[0], out _)?.Name ?? "(no subject)"
                : gold > 0 ? Economy.Format(gold) : "(no subject)";
        escrow.Kept = true;
        string to = ValheimMMO.Server.CharacterServer.Proper(name);
        // Each outbox entry gets a random id; Tick calls VisitMail.SendOutbox every five seconds,
        // and the Outbox property exposes this list.
        _store.Outbox.Add(new CrossMail {
            Id = "m-" + ValheimMMO.Server.Identity.RealmCrypto.RandomHex(12),
            Realm = realm, To = to, From = me, FromRealm = ValheimMMO.Server.Hub.HubClient.RealmId,
            Subject = subject, Body = ClipBlock((string)a["Body"], 500), Gold = gold,
            Items = escrow.Items.ToList(), Created = Now
        });
        Save();
        return "Mail sent to " + to + " on " + ValheimMMO.Server.Visit.VisitMail.RealmNameOf(realm) + ".";
    }

    // === Mail at home ===
    // A visitor sees their home mail under negative ids; these calls serve it
    // from the home realm's store.

    internal static List<Mail> VisitList(string name) {
        if (_store == null) return new List<Mail>();
        // Ids are negated so Handle can tell home mail from local mail, and the item list is
        // copied so changes to the copy leave the store untouched. Only the newest ViewSize mails
        // are listed.
        return View(name).Mails.Select(m => new Mail {
            Id = -m.Id, From = m.From, To = m.To, Subject = "[Home] " + m.Subject, Body = m.Body,
            Gold = m.Gold, Cod = m.Cod, Items = new List<StoredItem>(m.Items), Sent = m.Sent, Expires = m.Expires,
            Read = m.Read, Returned = m.Returned, System = m.System
        }).ToList();
    }

    /// <summary>Takes what the player asks for, or the whole mail.</summary>
    internal static string VisitTake(string name, long id, int index, out long gold, out List<string> items, out Mail copy) {
        gold = 0; items = new List<string>(); copy = null;
        Mail m = _store?.Mails.FirstOrDefault(x => x.Id == id && ServerPlayers.Same(x.To, name));
        if (m == null) return "That mail is gone.";
        if (index >= m.Items.Count) return "That attachment is gone.";
        // An index of -1 takes all items and the copper, below -1 takes only the copper, and 0 or
        // more takes that one item without copper. For a mail holding 3 items and 50 copper: -1
        // gives 3 items and 50, 1 gives item 1 only, and -2 gives 50 only.
        var picked = index == -1 ? m.Items.ToList() : index < 0 ? new List<StoredItem>() : new List<StoredItem> { m.Items[index] };
        // A cash-on-delivery mail with items picked is refused before anything changes, since
        // paying happens through Take at home.
        if (picked.Count > 0 && m.Cod > 0) return "Mail with cash on delivery is paid and taken at home.";
        gold = index < 0 ? m.Gold : 0;
        if (picked.Count == 0 && gold <= 0) return "Nothing to take.";
        // copy holds exactly what is removed, so VisitRestore can rebuild it if the hand-off
        // fails.
        copy = new Mail { Id = m.Id, From = m.From, To = m.To, Subject = m.Subject, Body = m.Body, Gold = gold, Items = picked.ToList(), Sent = m.Sent, System = m.System };
        foreach (StoredItem i in picked) m.Items.Remove(i);
        m.Gold -= gold; m.Read = true;
        // Only system mail is removed when emptied; a player's mail stays until deleted.
        if (m.Empty && m.System) _store.Mails.Remove(m);
        Save();
        items = picked.Select(i => i.Data).ToList();
        return null;
    }

    internal static string VisitOp(string name, string op, long id) {
        Mail m = _store?.Mails.FirstOrDefault(x => x.Id == id && ServerPlayers.Same(x.To, name));
        // Deleting a mail that is already gone counts as success.
        if (m == null) return op == "delete" ? null : "That mail is gone.";
        switch (op) {
            case "read":
                if (!m.Read) { m.Read = true; Save(); }
                return null;
            case "delete":
                if (!m.Empty) return "Take or return the attachments first.";
                _store.Mails.Remove(m); Save();
                return null;
            case "return":
                if (m.System || m.Returned) return "This mail can't be returned.";
                ReturnToSender(m, name + " returned your mail: " + m.Subject);
                Save();
                return null;
            default: return "Unknown mail command.";
        }
    }

    // Puts taken mail back when its hand-off fails; `claim` keeps it from
    // being restored twice.
    internal static void VisitRestore(string name, Mail taken, string claim) {
        if (_store == null || taken == null) return;
        // The restored mail is a new mail with a new id and a fresh expiry, and it asks no cash on
        // delivery.
        Deliver(name, taken.From, taken.Subject, taken.Body, taken.Gold, taken.Items, 0, system: taken.System, once: "visit:" + claim);
    }

    // Mail arriving from another realm, delivered once per key.
    internal static bool DeliverAcross(string to, string from, string subject, string body, long gold, List<string> items, string once) {
        if (_store == null) return false;
        var stored = items.Select(d => {
            return StoredItem.Describe(d, out _) ?? new StoredItem { Data = d, Prefab = "?", Name = "Item", Stack = 1, Quality = 1 };
        }).ToList();
        // Returns true even when the key was already seen and Deliver stored nothing.
        Deliver(KnownName(to) ?? to, from, subject, body, gold, stored, 0, system: false, once: once);
        return true;
    }

    // Mail waiting to go to other realms; null before the store loads.
    internal static List<CrossMail> Outbox => _store?.Outbox;
    internal static void SaveStore() => Save();
    internal static string Known(string name) => _store == null ? null : KnownName(name);

    /// <summary>
    /// A character has moved home for good. Mail still addressed to them here
    /// is sent on to their new realm; mail with nothing attached is dropped,
    /// and cash-on-delivery mail goes back to its sender.
    /// </summary>
    public static int ForwardAllTo(string name, string homeRealm, string why) {
        if (_store == null || string.IsNullOrEmpty(name)) return 0;
        int n = 0;
        // Matching here ignores case but uses exact text, unlike the ServerPlayers.Same lookups
        // elsewhere.
        foreach (var m in _store.Mails.Where(x => string.Equals(x.To, name, System.StringComparison.OrdinalIgnoreCase)).ToList()) {
            // A cash-on-delivery mail with attachments stays in this store, bounced to its sender,
            // and is not counted.
            if (m.Cod > 0 && !m.Empty) { ReturnToSender(m, why + m.Subject); continue; }
            _store.Mails.Remove(m);
            if (m.Empty) continue; // nothing worth carrying
            // The forwarded mail keeps its original sender and copies the copper and raw item
            // data; n counts only these.
            _store.Outbox.Add(new CrossMail {
                Id = "m-" + ValheimMMO.Server.Identity.RealmCrypto.RandomHex(12),
                Realm = homeRealm, To = name, From = m.From, FromRealm = ValheimMMO.Server.Hub.HubClient.RealmId,
                Subject = why + m.Subject, Body = m.Body, Gold = m.Gold,
                Items = m.Items.Select(i => i.Data).ToList(), Created = Now
            });
            n++;
        }
        Save();
        return n;
    }

    static string Take(string me, JObject a, Escrow escrow) {
        Mail m = MailOf(me, a);
        if (m == null) return "That mail is gone.";
        // A missing Index means -1, the whole mail; the index rules match VisitTake.
        int index = a["Index"]?.Value<int>() ?? -1;
        if (index >= m.Items.Count) return "That attachment is gone.";
        var picked = index == -1 ? m.Items.ToList() : index < 0 ? new List<StoredItem>() : new List<StoredItem> { m.Items[index] };
        long gold = index < 0 ? m.Gold : 0;
        if (picked.Count == 0 && gold <= 0) return "Nothing to take.";
        // Cash on delivery: unlocking the attachments is what costs, and the
        // payment goes to the sender as a system mail.
        long codOwed = 0;
        // Payment is needed only when items are picked, and the escrow must equal the
        // cash-on-delivery amount exactly.
        if (picked.Count > 0 && m.Cod > 0) {
            if (escrow.Gold != m.Cod) return "Pay " + Economy.Format(m.Cod) + " (cash on delivery) to take the items.";
            escrow.Kept = true; codOwed = m.Cod;
        }
        // The key is built from the mail before anything is removed, so a repeat of the same take
        // yields the same key.
        Give(me, gold, picked.Select(i => i.Data).ToList(), null, TakeKey(m, index, gold));
        // Once paid, the remaining attachments are free to take.
        if (codOwed > 0) m.Cod = 0;
        foreach (StoredItem i in picked) m.Items.Remove(i);
        m.Gold -= gold;
        m.Read = true;
        if (m.Empty && m.System) _store.Mails.Remove(m);
        // Deliver saves the store itself, so a separate Save is needed only when no payment mail
        // is sent.
        if (codOwed > 0)
            Deliver(m.From, me, "COD payment: " + m.Subject, me + " paid " + Economy.Format(codOwed) + " for your mail.", codOwed, null, 0, true);
        else Save();
        PushTo(me);
        return null;
    }

    // The key includes a fingerprint of the attachments, so a mail id that
    // comes back with other contents gets a new key.
    internal static string TakeKey(Mail m, int index, long gold) {
        // A 32-bit FNV-1a hash over each item's data, each followed by '|' so item boundaries
        // affect the result.
        uint hash = 2166136261u;
        foreach (StoredItem item in m.Items)
            foreach (char ch in item.Data + "|") hash = (hash ^ ch) * 16777619u;
        // For mail 42 holding 30 copper and 2 items, taking everything gives
        // "mailtake:42:30:2:<hash>:-1:30".
        return $"mailtake:{m.Id}:{m.Gold}:{m.Items.Count}:{hash:x8}:{index}:{gold}";
    }

    /// <summary>
    /// Returns every unclaimed, non-system mail addressed to a character to
    /// its sender.
    /// </summary>
    public static int ReturnAllTo(string name, string why) {
        if (_store == null || string.IsNullOrEmpty(name)) return 0;
        int n = 0;
        // Empty, system and already returned mail are skipped; the return value counts the mails
        // bounced.
        foreach (var m in _store.Mails.Where(x => string.Equals(x.To, name, System.StringComparison.OrdinalIgnoreCase) && !x.Empty && !x.System && !x.Returned).ToList()) {
            ReturnToSender(m, why + m.Subject); n++;
        }
        if (n > 0) Save();
        return n;
    }

    static void ReturnToSender(Mail m, string tell) {
        // From and To swap, and the original sender is resolved to its known spelling.
        string back = m.From; m.From = m.To; m.To = KnownName(back) ?? back;
        // Returned blocks a second return, and at expiry ExpireDue deletes returned mail instead
        // of bouncing it again. Cash on delivery is cleared and the expiry restarts with the
        // normal ExpireDays.
        m.Returned = true; m.Cod = 0; m.Read = false;
        m.Sent = Now; m.Expires = Now + ExpireDays * 86400L;
        PushTo(m.To);
        Tell(m.To, tell);
    }

    static void ExpireDue() {
        long now = Now;
        var due = _store.Mails.Where(m => m.Expires <= now).ToList();
        if (due.Count == 0) return;
        // Recipients are gathered before any bounce swaps the addresses, so each original
        // recipient gets one refreshed view after the save.
        var pushed = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (Mail m in due) {
            pushed.Add(m.To);
            // Only unclaimed player mail bounces; empty, system or already returned mail is
            // deleted.
            if (!m.Empty && !m.System && !m.Returned) ReturnToSender(m, "Your mail to " + m.To + " was not collected and came back: " + m.Subject);
            else _store.Mails.Remove(m);
        }
        Save();
        foreach (string n in pushed) PushTo(n);
        Plugin.Log.LogInfo($"Mail: {due.Count} expired");
    }

    // Pulls matching mail forward to expire now. `id = 0` means every mail.
    // Returns how many were brought forward.
    internal static int ForceExpire(long id) {
        if (_store == null) return 0;
        var hit = _store.Mails.Where(m => id == 0 || m.Id == id).ToList();
        // Setting the expiry one second into the past makes every matched mail due for ExpireDue
        // at once.
        foreach (var m in hit) m.Expires = Now - 1;
        ExpireDue();
        return hit.Count;
    }
    /// <summary>
    /// Both test helpers match recipients with ServerPlayers.Same, the same rule the inbox uses.
    /// </summary>
    internal static List<Mail> TestMailOf(string name) => _store == null ? new List<Mail>() : _store.Mails.Where(m => ServerPlayers.Same(m.To, name)).ToList();
    internal static int TestPurge(string name) {
        if (_store == null) return 0;
        // Removes all of the character's mail, attachments included, and saves only when something
        // was removed.
        int n = _store.Mails.RemoveAll(m => ServerPlayers.Same(m.To, name));
        if (n > 0) Save();
        return n;
    }
}
}
