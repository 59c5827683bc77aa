using BepInEx.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Server;
using ValheimMMO.Server.Hub;
using ValheimMMO.Server.Identity;
using UnityEngine;

namespace ValheimMMO.Social
{
    // The shared auction house. On, with a hub configured, every realm
    // asks one auction house at the realm hub for every auction: listing,
    // bidding, buying out, cancelling, searching and the results.
    //
    // What stays on this realm:
    //   - the character's escrow: the gold, the deposit and the listed
    //     item are held here, and a refused order is returned by mail;
    //   - the request journal: every order is written to disk before the
    //     hub is asked, and it stays until the hub has answered and this
    //     realm has handled the answer. An order without an answer asks
    //     again under the same id; one without an answer for too long
    //     asks the hub to settle it.
    //
    // What the hub keeps: the listings and the bids, and the deliveries.
    // A delivery is claimed here, handed to the character's mailbox under
    // its own id (one letter, however often it is claimed) and acknowledged.
    //
    // The first time the house is shared, this realm's own listings are
    // posted to the hub one by one and its old auction file is retired.
    public static class SharedAuction
    {
        public static ConfigEntry<bool> Setting;

        public const string DeliverType = "auction_deliver";

        // How long, in seconds, a request waits for an answer before the
        // hub is asked to settle it.
        public const long AbortAfter = 60L;

        public static void Bind(ConfigFile config)
        {
            Setting = ServerConfig.Bind(config, "Auction", "Shared", true,
                "Dedicated server: one auction house shared by every live realm, kept by "
              + "the realm hub ([Hub] Url). Off, or without a hub, this realm keeps its own "
              + "auction house. Decided when the world loads");
        }

        // The sender the hub's deliveries carry.
        public const string HubFrom = "@hub";

        // The one sentence every surface shows for an unanswered hub: the
        // scrolling notice, the panel's results, the log.
        public const string ClosedText = "The auction house is closed for a moment. Try again soon.";

        // ── state ──────────────────────────────────────────────────────

        private static bool _on;                  // decided at world load
        private static bool _hub;                 // a hub is configured
        private static bool _registered;
        private static bool _broken;              // the journal won't load: the house stands shut
        private static string _world;
        private static Journal _journal;
        private static float _nextPing;
        private static float _nextMigrate;
        private static readonly HashSet<string> Claiming = new HashSet<string>();
        private static readonly HashSet<string> Importing = new HashSet<string>();

        // What the shared house is doing, for the screen and for the tests.
        public static readonly List<string> Log = new List<string>();
        public static long   Delivered;           // deliveries handed to a mailbox
        public static long   Refunded;            // our own: orders the hub refused
        public static bool   Open { get; private set; } // the hub answered recently
        public static bool   TestOffline;         // tests: the hub can't be reached on purpose
        public static string FaultAt = "";        // tests: pause the order in ONE named step

        public static bool On => _on;
        private static long Now => ServerPlayers.Now;
        private static string JournalPath => JsonStore.PathFor("auction_journal", _world ?? "");

        // A listing's reference: its id and when it was listed.
        internal static string ListingKey(Auction x) { return x.Id + "-" + x.Created; }

        // ── the journal ────────────────────────────────────────────────

        public class Pending
        {
            public string Req = "", Op = "", Name = "", Account = "";
            public string Home = "";              // the character's home realm
            public string Body = "{}";            // the request, exactly as the hub sees it
            public List<string> Items = new List<string>();  // what this realm holds to back it
            public long   Gold;                   // the gold this realm holds for it
            public long   Created;
            public bool   Committed;              // the character's home realm has committed the order
            public bool   Aborting;               // no answer for too long: ask the hub to settle it
            public int    Tries;
            [JsonIgnore] public bool Busy;
            [JsonIgnore] public float NextTry;
        }

        private class Journal
        {
            public List<Pending> Pending = new List<Pending>();     // requests waiting for the hub's answer
            public List<Auction> Migration = new List<Auction>();  // this realm's own listings, waiting to be posted
            public List<string> Handed = new List<string>();        // listing markers already posted (capped)
            public bool MigrationStarted;                           // the migration began
            public bool MigrationDone;                              // ...and every listing made the trip
            public long MigratedAt;
            public string Backup = "";                              // where the old auction file was moved
        }

        // Decide, once per world load. A server with a configured hub
        // shares when the setting is on; anything else keeps its own house.
        internal static void Decide(string world)
        {
            _world = world;
            _hub = HubClient.Configured;
            // Sharing needs both the setting and a configured hub; without a hub the setting is
            // ignored and this realm keeps its own house.
            _on = Setting != null && Setting.Value && _hub;
            _journal = null;
            _broken = false;
            Open = false;
            _nextPing = 0f;
            Claiming.Clear();
            Importing.Clear();
            Plugin.Log.LogInfo(_on
                ? "Auctions: the shared auction house at the realm hub (" + HubClient.Url.Value + ") for world " + world
                : "Auctions: this realm's own auction house for world " + world);
        }

        private static void Note(string line)
        {
            Log.Add(DateTime.UtcNow.ToString("HH:mm:ss") + " " + line);
            // Only the newest 100 lines are kept; the oldest goes first.
            if (Log.Count > 100) Log.RemoveAt(0);
            Plugin.Log.LogInfo("Shared auctions: " + line);
        }

        // A chat line back to a character.
        private static void Tell(string name, string text)
        {
            ServerPlayers.Send(name, "ValheimMMO_AuctionMsg", text);
        }

        private static string Money(long copper) { return Economy.Format(copper, false); }

        // ── the journal on (and off) disk ──────────────────────────────

        private static void LoadJournal()
        {
            string path = JournalPath;
            try
            {
                _journal = AtomicFile.Load(path, "SharedAuction",
                    s => JsonConvert.DeserializeObject<Journal>(s), out bool unreadable) ?? new Journal();
                // An unreadable journal is treated as broken rather than replaced by an empty one,
                // because an empty journal would forget the escrow held for orders still in
                // flight.
                if (unreadable) throw new IOException("no copy of the journal could be read");
                if (_journal.Pending == null) _journal.Pending = new List<Pending>();
                if (_journal.Migration == null) _journal.Migration = new List<Auction>();
            }
            catch (Exception e) when (e is JsonException || e is IOException)
            {
                Plugin.Log.LogError("Shared auctions: could not read " + path + ": " + e.Message
                                  + ". The auction house stays closed until it is repaired.");
                _journal = null;
                _broken = true;
                return;
            }

            // Anything mid-flight when the process died: free to run again.
            foreach (Pending p in _journal.Pending) { p.Busy = false; p.NextTry = 0f; }
            if (_journal.Pending.Count > 0 || _journal.Migration.Count > 0)
                Note(_journal.Pending.Count + " requests and " + _journal.Migration.Count
                   + " old listings to finish from the journal");
        }

        private static void SaveJournal()
        {
            if (_journal != null) JsonStore.Save(JournalPath, _journal);
        }

        // ── the background work ────────────────────────────────────────

        internal static void Tick()
        {
            // This gate tests _hub, not _on. A realm with sharing switched off but a hub
            // configured still registers for deliveries and still pumps its journal, so orders and
            // mail from before the switch are finished.
            if (!_hub || _broken || !MailServer.Active) return;
            if (_journal == null)
            {
                LoadJournal();
                if (_journal == null) return;
            }

            if (!_registered)
            {
                _registered = true;
                HubClient.On(DeliverType, OnDeliver);
            }

            // Is the house open? An open house is asked every thirty
            // seconds, a closed one every ten.
            if (_on && Time.time >= _nextPing)
            {
                // Set before the call goes out, so a slow answer can't start a second status call
                // on the next tick.
                _nextPing = Time.time + (Open ? 30f : 10f);
                Call("auction_status", new JObject(),
                    r => MarkOpen(true),
                    (e, refused) => MarkOpen(false));
            }

            // Only a character server pumps the journal and migrates, because RequireCommit and
            // the mail deliveries act on characters held here.
            if (!CharacterServer.Active) return;
            if (_on) Migrate();

            // The journal, oldest first.
            foreach (Pending p in _journal.Pending.Where(p => !p.Busy && Time.time >= p.NextTry).ToList())
                Pump(p);
        }

        private static void MarkOpen(bool open)
        {
            // Under test, an offline hub stays offline whatever answers this.
            if (TestOffline) open = false;
            if (open != Open)
                Note(open ? "the hub answers: the auction house is open"
                          : "the hub can't be reached: the auction house is closed for a moment");
            Open = open;
        }

        // ── calls to the hub ───────────────────────────────────────────

        private static void Call(string op, JObject body, Action<JObject> ok, Action<string, bool> fail)
        {
            if (TestOffline) { HubClient.Post(() => fail("The realm hub can't be reached.", false)); return; }
            // Twenty seconds for every call to the hub.
            HubClient.Call(op, body, ok, fail, 20000);
        }

        // The realm a character calls home, as AuctionVisits says; this
        // realm when it doesn't say.
        private static string HomeOf(string name)
        {
            string r = AuctionVisits.HomeRealmOf?.Invoke(name);
            return !string.IsNullOrEmpty(r) ? r.ToLowerInvariant() : HubClient.RealmId;
        }

        // What the hub's gates check: the character's name, account and
        // home realm.
        private static JObject Who(string name, string home = null)
        {
            return new JObject
            {
                ["name"]    = name,
                ["account"] = CharacterServer.ByName(name)?.Account ?? "",
                ["home"]    = home ?? HomeOf(name),
            };
        }

        // A request id: unique, "r-" + 24 hex.
        private static string NewReq()
        {
            // Twelve random bytes give 24 hex characters.
            return "r-" + RealmCrypto.RandomHex(12);
        }

        // ── the open operations ────────────────────────────────────────

        // Never waits for the hub: the answer is a mail or a chat line
        // later. Returns a line for the player when the order is refused
        // before it left this realm.
        internal static string Handle(string me, string op, JObject a, Escrow escrow)
        {
            // Null before the first tick loads it, and while it is broken. No order is taken that
            // can't be journaled.
            if (_journal == null) return ClosedText; // the journal can't be written
            switch (op)
            {
                case "search": Search(me, (a.ToObject<AuctionQuery>() ?? new AuctionQuery()).Bounded()); return null;
                case "mine":   PushMine(me);                                                            return null;
                case "list":   return List(me, a, escrow);
                case "bid":
                case "buyout": return Pay(me, op, a, escrow);
                case "cancel": Cancel(me, (long?) a["Id"] ?? 0); return null;
                default:       return "Unknown auction command '" + op + "'.";
            }
        }

        private static void Search(string me, AuctionQuery q)
        {
            Call("auction_search", new JObject { ["viewer"] = Who(me), ["query"] = JObject.FromObject(q) },
                r =>
                {
                    MarkOpen(true);
                    AuctionResults results = r.ToObject<AuctionResults>() ?? new AuctionResults();
                    ServerPlayers.Send(me, "ValheimMMO_AuctionResults", JsonConvert.SerializeObject(results));
                },
                (e, refused) =>
                {
                    MarkOpen(false);
                    var closed = new AuctionResults { Closed = true, Notice = ClosedText, PageSize = 8 };
                    ServerPlayers.Send(me, "ValheimMMO_AuctionResults", JsonConvert.SerializeObject(closed));
                });
        }

        internal static void PushMine(string name)
        {
            if (string.IsNullOrEmpty(name) || ServerPlayers.PeerOf(name) == 0) return;
            Call("auction_mine", new JObject { ["viewer"] = Who(name) },
                r => { MarkOpen(true); ServerPlayers.Send(name, "ValheimMMO_AuctionMine", JsonConvert.SerializeObject(r.ToObject<AuctionMine>() ?? new AuctionMine())); },
                (e, refused) => MarkOpen(false));
        }

        private static string List(string me, JObject a, Escrow escrow)
        {
            if (escrow.Items.Count != 1) return "Pick one item to sell.";
            string err;
            StoredItem item = StoredItem.Describe(escrow.Items[0], out err, false);
            if (item == null) return err;

            int    hours    = (int?)  a["Hours"]    ?? 0;
            long   startBid = (long?) a["StartBid"] ?? 0;
            long   buyout   = (long?) a["Buyout"]   ?? 0;

            if (Array.IndexOf(AuctionServer.Durations, hours) < 0) return "Pick " + AuctionServer.DurationText + ".";
            if (startBid < 1 || startBid > AuctionServer.MaxPrice)  return "Set a starting bid.";
            if (buyout != 0 && (buyout < startBid || buyout > AuctionServer.MaxPrice))
                return "The buyout can't be below the starting bid.";

            long deposit = AuctionServer.DepositFor(item.Vendor, hours);
            // The deposit must match exactly; more or less is refused before anything is held.
            if (escrow.Gold != deposit) return "The deposit is " + Money(deposit) + ".";

            // Open is checked only after validation and before Take, so a closed house refuses
            // with nothing held.
            if (!Open) return ClosedText; // nothing lost: the deposit was never taken
            string home = HomeOf(me);
            var body = new JObject
            {
                ["seller"]   = Who(me, home),
                ["item"]     = JObject.FromObject(item),
                ["startBid"] = startBid,
                ["buyout"]   = buyout,
                ["hours"]    = hours,
                ["deposit"]  = deposit,
            };
            return Take(me, home, "list", body, escrow);
        }

        private static string Pay(string me, string op, JObject a, Escrow escrow)
        {
            long id = (long?) a["Id"] ?? 0;
            if (id <= 0) return "That auction has ended.";
            // The funds are held before the hub answers; the hub rechecks
            // everything else, and a refusal is handed back by mail.
            if (escrow.Gold <= 0 || escrow.Items.Count > 0)
                return op == "bid" ? "Set a bid." : "This auction has no buyout price.";

            if (!Open) return ClosedText; // nothing lost: the gold was never taken
            string home = HomeOf(me);
            var body = new JObject
            {
                [op == "bid" ? "bidder" : "buyer"] = Who(me, home),
                ["id"]     = id,
                ["amount"] = escrow.Gold,
            };
            return Take(me, home, op, body, escrow);
        }

        private static string Take(string me, string home, string op, JObject body, Escrow escrow)
        {
            var p = new Pending
            {
                Req     = NewReq(),
                Op      = op,
                Name    = me,
                Account = CharacterServer.ByName(me)?.Account ?? "",
                Home    = home,
                Body    = body.ToString(Formatting.None),
                Gold    = escrow.Gold,
                Items   = escrow.Items.ToList(),
                Created = Now,
            };
            _journal.Pending.Add(p);
            try { SaveJournal(); }
            catch (Exception e)
            {
                // The entry is removed so memory matches the disk. Escrow.Kept was never set, so
                // the escrow is not kept and the player's gold and items are not held.
                _journal.Pending.Remove(p);
                Plugin.Log.LogError("Shared auctions: could not write the journal: " + e.Message);
                return "The auction house couldn't take that right now. It was handed back to you.";
            }
            // Kept is set only once the order is on disk. From here the journal, not the escrow,
            // answers for the gold and items.
            escrow.Kept = true;
            Note(p.Req + ": " + me + " " + op + " " + (p.Gold > 0 ? Money(p.Gold) : "")
               + (p.Items.Count > 0 ? " + " + p.Items.Count + " item" : "") + ": held here, asking the hub");
            Pump(p);
            return null;
        }

        // A cancel holds no escrow here: the item comes back as a delivery
        // from the hub, and the deposit is kept.
        private static void Cancel(string me, long id)
        {
            Call("auction_cancel", new JObject { ["req"] = NewReq(), ["seller"] = Who(me), ["id"] = id },
                r =>
                {
                    MarkOpen(true);
                    Tell(me, (bool?) r["ok"] == true ? (string) r["message"] : (string) r["error"]);
                    PushMine(me);
                },
                (e, refused) =>
                {
                    // A refusal means the hub did answer, so the house is open. Only a call that
                    // got no answer closes it.
                    MarkOpen(refused); // a hub refusal is the hub answering; silence is not
                    Tell(me, refused ? "The auction house couldn't do that: " + e : ClosedText);
                });
        }

        // ── one request, until it is settled ───────────────────────────

        private static void Pump(Pending p)
        {
            if (p.Busy || FaultAt == "after_custody") return;
            // Set on every attempt, including one that waits on the home realm. A journal entry is
            // never picked again within two seconds of its last attempt.
            p.NextTry = Time.time + 2f;

            // An order must not go to the hub until the character's home
            // realm has committed it.
            if (!p.Committed && AuctionVisits.RequireCommit != null)
            {
                p.Busy = true;
                AuctionVisits.RequireCommit(p.Name, "auction " + p.Op + " " + p.Req, why => HubClient.Post(() =>
                {
                    p.Busy = false;
                    // The entry may have been settled or refunded while the home realm answered.
                    // Without this check it could be refunded or sent a second time.
                    if (_journal == null || !_journal.Pending.Contains(p)) return;
                    // A home realm that won't commit the order means it never reaches the hub, and
                    // the held gold and items go back by mail.
                    if (why != null) { Refund(p, why); return; }
                    p.Committed = true;
                    SaveJournal();
                    Pump(p);
                }));
                return;
            }

            p.Busy = true;
            p.Tries++;

            // Past the deadline the request is asked to be settled. It
            // stays ours until the hub answers that.
            JObject body = p.Aborting ? new JObject() : JObject.Parse(p.Body);
            // Every retry reuses the same Req, so the hub can tell a repeat from a new order.
            body["req"] = p.Req;

            Call(p.Aborting ? "auction_abort" : "auction_" + p.Op, body,
                r => // the hub's own answer — ok, or a refusal
                {
                    p.Busy = false;
                    MarkOpen(true);
                    // An answer for an entry that is already gone (settled, refunded, or a journal
                    // reloaded by TestRestart) is dropped.
                    if (FaultAt == "after_hub" || _journal == null || !_journal.Pending.Contains(p)) return;
                    if ((bool?) r["ok"] == true) Done(p, (string) r["message"]);
                    else Refund(p, (string) r["error"] ?? "The auction house refused.");
                },
                (error, refused) =>
                {
                    p.Busy = false;
                    // The hub refused the call itself: ask it to settle
                    // the request rather than repeating a call that can't win.
                    if (refused && !p.Aborting)
                    {
                        Note(p.Req + ": the hub refused the call (" + error + "): asking it to settle the request");
                        p.Aborting = true;
                    }
                    if (!refused) MarkOpen(false);
                    // Created is in the same units as AbortAfter. The deadline counts from when
                    // the order was journaled, not from the last try.
                    if (!p.Aborting && Now - p.Created > AbortAfter)
                    {
                        p.Aborting = true;
                        Note(p.Req + ": no answer for " + AbortAfter + " s: asking the hub to settle it");
                    }
                    // The wait grows 3 s per try and caps at 60 s: try 1 waits 3 s, try 5 waits 15
                    // s, try 20 and later wait 60 s.
                    p.NextTry = Time.time + Mathf.Min(60f, 3f * p.Tries);
                    // A failed save here is only logged. The entry stays in memory and is tried
                    // again.
                    try { SaveJournal(); } catch (Exception e) { Plugin.Log.LogWarning("Shared auctions: " + e.Message); }
                });
        }

        private static void Done(Pending p, string message)
        {
            _journal.Pending.Remove(p);
            SaveJournal();
            Note(p.Req + ": " + p.Name + " " + p.Op + ": done");
            if (!string.IsNullOrEmpty(message)) Tell(p.Name, message);
            PushMine(p.Name);
        }

        // The hub refused an order: hand what we took back by mail. The
        // journal closes only after the mail is there.
        private static void Refund(Pending p, string why)
        {
            var items = p.Items.Select(d =>
            {
                var it = StoredItem.Describe(d, out var _, false)
                         ?? new StoredItem { Data = d, Prefab = "?", Name = "Item", Stack = 1, Quality = 1 };
                return it;
            }).ToList();

            string subject = p.Op == "list" ? "Not listed: " + (items.FirstOrDefault()?.Name ?? "item")
                           : p.Op == "bid"  ? "Bid returned"
                           :                  "Purchase returned";

            // The mail's id comes from the request, so a refund repeated after a crash still lands
            // as one letter. Deliver returns null when a letter under that id is already there.
            Mail mail = MailServer.Deliver(p.Name, "Auction House", subject, why, p.Gold, items, 0,
                                           true, "ahj:" + p.Req);
            if (FaultAt == "after_refund_mail") return;
            // The entry leaves the journal only after the mail call. A crash between the two sends
            // the same refund again, and the mail id keeps it to one letter.
            _journal.Pending.Remove(p);
            SaveJournal();
            // Only a newly written letter counts as a refund.
            if (mail != null) Interlocked.Increment(ref Refunded);
            Note(p.Req + ": " + p.Name + " " + p.Op + ": refused (" + why + "): returned by mail"
               + (mail == null ? " (already)" : ""));
            Tell(p.Name, why + " It is back in your mailbox.");
            PushMine(p.Name);
        }

        // ── deliveries: the hub's outbox → this realm's mailbox ────────

        // A delivery from the hub is claimed, applied to the mailbox and
        // acknowledged. A delivery being claimed is not claimed again
        // until the claim's answer lands.
        private static void OnDeliver(JObject m)
        {
            string              id   = (string) m["id"]   ?? "";
            string              from = (string) m["from"] ?? "";
            // Only deliveries sent by the hub itself are handled, and only while a mailbox is open
            // here.
            if (!_hub || _broken || from != HubFrom || id.Length == 0 || !MailServer.Active) return;
            // One claim per delivery id at a time; a repeated push while a claim is in flight is
            // ignored.
            if (Claiming.Contains(id) || FaultAt == "before_claim") return;
            Claiming.Add(id);
            Call("claim", new JObject { ["id"] = id, ["from"] = HubFrom },
                r =>
                {
                    if (FaultAt == "after_claim") { Claiming.Remove(id); return; }
                    string problem;
                    // A payload that can't be parsed is acknowledged refused instead of being
                    // claimed forever.
                    try { problem = Apply(id, JObject.Parse((string) r["payload"] ?? "{}")); }
                    catch (JsonException e) { problem = "the delivery can't be read: " + e.Message; }
                    if (FaultAt == "after_mail") { Claiming.Remove(id); return; }
                    Call("ack", new JObject { ["id"] = id, ["from"] = HubFrom, ["state"] = problem == null ? "done" : "refused", ["result"] = problem ?? "" },
                        a => { Claiming.Remove(id); if (problem == null) Interlocked.Increment(ref Delivered); },
                        (e, refused) => Claiming.Remove(id));
                },
                (e, refused) => { Claiming.Remove(id); if (refused) Note(id + ": the hub refused the claim: " + e); });
        }

        // A payload that can't be applied here is acknowledged refused,
        // with the reason returned from this method.
        private static string Apply(string id, JObject d)
        {
            string kind   = (string) d["kind"] ?? "";
            string name   = (string) d["name"] ?? "";
            string label  = (string) d["itemName"] ?? "item";
            long   gold   = (long?) d["gold"] ?? 0;
            // A payout may be at most four times the top price; a missing name or a negative
            // amount is refused.
            if (name.Length == 0 || gold < 0 || gold > 4 * AuctionServer.MaxPrice) return "a bad delivery";

            // "ah:" keeps delivery letters apart from refund letters ("ahj:"), so a delivery and a
            // request with the same id can't swallow each other.
            string uid = "ah:" + id;
            StoredItem item = null;
            if (d["item"] is JObject itemJson)
            {
                item = StoredItem.Describe((string) itemJson["Data"], out string err, false);
                if (item == null) return "the item can't be read here (" + (string) itemJson["Prefab"] + ": " + err + ")";
                label = item.Name;
            }
            List<StoredItem> items = item != null ? new List<StoredItem> { item } : null;

            Mail postal;
            switch (kind)
            {
                case "notice":
                    // Where the seller happens to be: a chat line.
                    Tell(name, "New bid on your " + label + ": " + Money((long?) d["amount"] ?? 0) + ".");
                    PushMine(name);
                    return null;

                case "won":
                    if (item == null) return "a purchase without its item";
                    postal = MailServer.Deliver(name, "Auction House", "Auction won: " + label,
                               "You won " + label + " for " + Money((long?) d["price"] ?? 0) + ".",
                               0L, items, 0, true, uid);
                    break;

                case "sold":
                {
                    long price = (long?) d["price"] ?? 0, cut = (long?) d["cut"] ?? 0, deposit = (long?) d["deposit"] ?? 0;
                    string buyer = (string) d["buyer"] ?? "someone", buyerRealm = (string) d["buyerRealm"] ?? "";
                    postal = MailServer.Deliver(name, "Auction House", "Auction successful: " + label,
                               "Sold to " + buyer + (buyerRealm.Length > 0 ? " of " + buyerRealm : "") + " for " + Money(price) + ".\n"
                             + "Auction house cut (" + AuctionServer.CutPercent + "%): " + Money(cut) + ".\n"
                             + "Deposit returned: " + Money(deposit) + ".",
                               gold, null, 0, true, uid); // the payload's own number
                    // The chat line goes out only with a new letter, not when the letter was
                    // already there.
                    if (postal != null) Tell(name, "Your auction of " + label + " sold for " + Money(price) + ".");
                    break;
                }

                case "outbid":
                    postal = MailServer.Deliver(name, "Auction House", "Outbid: " + label,
                               "You were outbid on " + label + ". Your bid of " + Money(gold) + " is returned.",
                               gold, null, 0, true, uid);
                    if (postal != null) Tell(name, "You have been outbid on " + label + ".");
                    break;

                case "expired":
                    if (item == null) return "a returned auction without its item";
                    postal = MailServer.Deliver(name, "Auction House", "Auction expired: " + label,
                               "Nobody bought it. The deposit is kept.", 0L, items, 0, true, uid);
                    break;

                case "cancelled":
                    if (item == null) return "a cancelled auction without its item";
                    postal = MailServer.Deliver(name, "Auction House", "Auction cancelled: " + label,
                               "The deposit is kept.", 0L, items, 0, true, uid);
                    break;

                case "change":
                    postal = MailServer.Deliver(name, "Auction House", "Change", "Your change from " + label + ".",
                               gold, null, 0, true, uid);
                    break;

                default:
                    return "an unknown delivery (" + kind + ")";
            }

            // A null letter means this delivery was applied before. It still counts as done, so
            // the ack can close it.
            Note(id + ": " + kind + " for " + name + (postal == null ? " (already in the mail)" : ""));
            PushMine(name);
            return null;
        }

        // ── the first migration ────────────────────────────────────────

        // This realm's own listings move into the journal once: a listing
        // already waiting or already handed over is skipped. They leave
        // the local store, the old file is retired beside itself, and each
        // listing is posted to the hub until the hub has taken it.
        private static void Migrate()
        {
            if (Time.time < _nextMigrate) return;
            _nextMigrate = Time.time + 2f;

            string path = AuctionServer.StorePath;
            AuctionStore store = AuctionServer.Store;

            if (_journal.Handed == null) _journal.Handed = new List<string>();

            // Listings already waiting in the journal or already handed over are never added
            // again, even though the store is checked every two seconds.
            var waiting = new HashSet<string>(
                _journal.Migration.Select(ListingKey).Concat(_journal.Handed));
            var remaining = (store?.Auctions ?? new List<Auction>())
                            .Where(x => x.Id > 0 && x.Item != null && !waiting.Contains(ListingKey(x))).ToList();
            // The first pass records that migration started even when there is nothing to move.
            if (remaining.Count > 0 || !_journal.MigrationStarted)
            {
                _journal.Migration.AddRange(remaining);
                _journal.MigrationStarted = true;
                _journal.MigrationDone = false;
                _journal.MigratedAt = Now;
                SaveJournal();
                Note("handing " + remaining.Count + " listings of this realm's own auction house to the shared one");
            }
            if (store != null)
            {
                // The journal was saved above before the listings are dropped here. A listing
                // never leaves the store without first being on disk.
                store.Auctions.RemoveAll(x => x.Id > 0);
            }

            // Retire the file: it is kept, stamped, and never read again.
            if (File.Exists(path))
            {
                // The stamp is the current time, so retiring the file again never hits an existing
                // name.
                string stamp = path + ".migrated-" + Now;
                try
                {
                    File.Move(path, stamp);
                    _journal.Backup = stamp;
                    SaveJournal();
                    Note("the old auction file is kept as " + Path.GetFileName(stamp));
                }
                catch (IOException e) { Plugin.Log.LogWarning("Shared auctions: could not retire " + path + ": " + e.Message); }
            }

            if (_journal.Migration.Count == 0)
            {
                if (!_journal.MigrationDone)
                {
                    _journal.MigrationDone = true;
                    SaveJournal();
                }
                return;
            }

            foreach (Auction x in _journal.Migration.ToList())
            {
                string key = ListingKey(x);
                // A listing whose import is in flight is skipped until its answer lands.
                if (Importing.Contains(key)) continue;
                Importing.Add(key);

                var listing = new JObject
                {
                    ["oldId"]     = x.Id,
                    ["seller"]    = new JObject { ["name"] = x.Seller, ["account"] = CharacterServer.ByName(x.Seller)?.Account ?? "" },
                    ["item"]      = JObject.FromObject(x.Item),
                    ["startBid"]  = x.StartBid,
                    ["buyout"]    = x.Buyout,
                    ["bid"]       = x.Bidder != null ? x.Bid : 0L,
                    ["bidder"]    = x.Bidder != null ? new JObject { ["name"] = x.Bidder, ["account"] = CharacterServer.ByName(x.Bidder)?.Account ?? "" } : null,
                    ["deposit"]   = x.Deposit,
                    ["hours"]     = x.Hours,
                    ["created"]   = x.Created,
                    ["expires"]   = x.Expires,
                };
                // The same listing always asks under the same id: the world,
                // the listing's id and its post time, sanitized to
                // [A-Za-z0-9_-] and capped at 96 characters.
                string req = "mig-" + Regex.Replace(_world ?? "", @"[^A-Za-z0-9_\-]", "_") + "-" + x.Id + "-" + x.Created;
                // The tail is kept so that the listing's id and time stay at the end. For example,
                // a 100-character id loses its first 4 characters.
                if (req.Length > 96) req = req.Substring(req.Length - 96);
                Call("auction_import", new JObject { ["req"] = req, ["listing"] = listing },
                    r =>
                    {
                        Importing.Remove(key);
                        // An answer for a listing already gone from the journal changes nothing.
                        if (FaultAt == "mid_migration" || _journal == null || !_journal.Migration.Contains(x)) return;
                        _journal.Migration.Remove(x);
                        _journal.Handed.Add(key);
                        // At most 5000 markers are kept, the oldest dropped first. A dropped
                        // marker only matters if that listing comes back into the local store.
                        if (_journal.Handed.Count > 5000) _journal.Handed.RemoveRange(0, _journal.Handed.Count - 5000);
                        if (_journal.Migration.Count == 0) { _journal.MigrationDone = true; Note("the old listings are all in the shared auction house"); }
                        SaveJournal();
                    },
                    (e, refused) =>
                    {
                        if (refused) Note("the hub refused old listing " + x.Id + " (" + x.Item?.Name + " by " + x.Seller + "): " + e + ". It stays in the journal; an admin should look.");
                        // A refusal delays the whole migration pass by a minute; silence delays it
                        // by ten seconds.
                        _nextMigrate = Time.time + (refused ? 60f : 10f);
                        Importing.Remove(key);
                    });
            }
        }

        // ── the screen's records ───────────────────────────────────────

        // What this realm still owns for a character: requests in the
        // journal and old listings waiting to be posted.
        public static List<string> LocalBlockers(string name)
        {
            var what = new List<string>();
            if (_journal == null) return what;
            if (_journal.Pending.Any(p => ServerPlayers.Same(p.Name, name))) what.Add("An auction house request of yours is still on its way. Try again in a minute.");
            if (_journal.Migration.Any(a => ServerPlayers.Same(a.Seller, name) || ServerPlayers.Same(a.Bidder, name))) what.Add("Your auctions are moving to the shared auction house. Try again in a minute.");
            return what;
        }

        // What the hub still owns for a character: its listings, its
        // winning bids and its deliveries. A hub that can't be asked is
        // a blocker too, never an empty answer.
        public static List<string> HubBlockers(string name, string home)
        {
            var what = new List<string>();
            // A blocking call of up to twelve seconds. Offline under test, or no answer at all,
            // counts as a blocker.
            JObject r = TestOffline ? null
                                    : HubClient.CallBlocking("auction_holds",
                                          new JObject { ["character"] = new JObject { ["name"] = name, ["home"] = home } },
                                          out string err, out bool _, 12000);
            if (r == null) { what.Add("The auction house can't be checked right now. Try again in a moment."); return what; }

            int listings   = (int?) r["listings"]   ?? 0,
                bids       = (int?) r["bids"]       ?? 0, deliveries = (int?) r["deliveries"] ?? 0;
            if (listings > 0) what.Add("You have " + listings + " auction" + (listings == 1 ? "" : "s")
                                     + " at the auction house: cancel " + (listings == 1 ? "it" : "them")
                                     + " or wait until " + (listings == 1 ? "it ends" : "they end") + ".");
            if (bids > 0) what.Add("You are the highest bidder on " + bids + " auction" + (bids == 1 ? "" : "s")
                                 + ": wait until " + (bids == 1 ? "it ends" : "they end") + ".");
            if (deliveries > 0) what.Add("Auction house mail is on its way to you. Try again in a minute, then take it from your mailbox.");
            return what;
        }

        // ── tests ──────────────────────────────────────────────────────

        public static object State()
        {
            bool on = _on;
            bool open = Open;
            string world = _world;
            string fault = FaultAt;
            bool offline = TestOffline;
            long delivered = Interlocked.Read(ref Delivered);
            long refunded = Interlocked.Read(ref Refunded);
            // The count AND the request ids, so a test can follow one
            // order through its retries.
            var pending = _journal?.Pending.Select(p => new { p.Req, p.Op, p.Name, p.Gold, Items = p.Items.Count, p.Created, p.Committed, p.Aborting, p.Tries, p.Busy }).ToArray();
            var migration = _journal == null ? null : new
            {
                Started = _journal.MigrationStarted,
                Done = _journal.MigrationDone,
                Left = _journal.Migration.Count,
                Backup = _journal.Backup,
                // The retired file is still kept.
                BackupKept = !string.IsNullOrEmpty(_journal.Backup) && File.Exists(_journal.Backup),
                // The old auction file is still in place.
                Active = _world != null && File.Exists(AuctionServer.StorePath),
            };
            return new         { On = on, Open = open, World = world, FaultAt = fault,
                             TestOffline = offline,
                             Delivered = delivered, Refunded = refunded,
                             Pending = pending, Migration = migration,
                             Log = Log.Skip(Math.Max(0, Log.Count - 40)).ToArray() };
        }

        // A restart without the process: the journal is read from disk
        // again, and nothing is in flight.
        public static void TestRestart()
        {
            _journal = null;
            Claiming.Clear();
            Importing.Clear();
            _nextPing = 0f;
            _nextMigrate = 0f;
        }

        public static void SetTestOffline(bool on)
        {
            TestOffline = on;
            if (on) MarkOpen(false);
            else    _nextPing = 0f; // the next tick asks again
        }

        // "Time passes" without waiting it out: the next tick settles
        // any request that has no answer as if its deadline had passed.
        // Returns how many requests that is.
        public static int TestAbortNow()
        {
            if (_journal == null) return 0;
            foreach (Pending p in _journal.Pending)
            {
                // Moved one second past the deadline: Now - Created is then 61, which is more than
                // 60.
                p.Created = Now - AbortAfter - 1;
                p.NextTry = 0f;
            }
            return _journal.Pending.Count;
        }

        // A character's own auction request, as the mail server takes
        // one — gold and items already filled in. Returns the refusal, if
        // any, and the id of the request it journaled.
        internal static string TestAs(string name, string op, JObject args, long gold,
                                      List<string> items, out string req)
        {
            req = null;
            if (!_on || _journal == null)
                return "The shared auction house is not on.";
            if (op == "list" || op == "bid" || op == "buyout")
            {
                if (!Open) return ClosedText;
            }
            var e = new Escrow { Owner = name, Gold = gold, Verified = true };
            e.Items.AddRange(items ?? new List<string>());
            int before = _journal.Pending.Count;
            string outcome = Handle(name, op, args, e);
            // Handle adds at most one entry, at the end, so the last one is this order's.
            if (_journal.Pending.Count > before) req = _journal.Pending[_journal.Pending.Count - 1].Req;
            e.Settle();
            return outcome;
        }
    }
}
