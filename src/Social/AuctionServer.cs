/*
 * Runs a server-side auction house for one world at a time. Tick registers the request RPC, loads
 * the world's saved store and, unless the shared auction is on, ends due auctions at most every
 * five seconds. Client requests arrive through RPC_Request, pass through EscrowRequests.Run and
 * reach Handle, which dispatches to search, listing, bidding, buyout and cancel. Gold and items
 * owed to players are queued in the store's outbox with Post, then Commit saves the store and
 * hands the outbox to MailServer.Deliver. All state sits in static fields shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValheimMMO.Social
{
    /// <summary>
    /// All members are static. _store stays null until Tick has loaded a world, and RPC_Request and
    /// its delegate check Active before Handle touches it.
    /// </summary>
    public static class AuctionServer
    {
        /// <summary>
        /// Search divides hits by this: 17 hits make (17 + 7) / 8 = 3 pages, numbered 0 to 2.
        /// </summary>
        public const int PageSize = 8;
        /// <summary>
        /// Read through on each access, so a change in EconomyRules is seen at the next call.
        /// </summary>
        public static int[] Durations { get { return Currency.EconomyRules.AuctionDurations; } }
        /// <summary>
        /// Only shown in the seller's sale mail; the amount actually taken comes from
        /// EconomyRules.Cut.
        /// </summary>
        public static int CutPercent { get { return Currency.EconomyGovernor.EffectiveCutPercent; } }
        public static int MaxListings { get { return Currency.EconomyRules.MaxListings; } }
        public static long MaxPrice { get { return Currency.EconomyRules.MaxPrice; } }
        public static string DurationText
        {
            // With durations 12, 24 and 48 this reads "12, 24 or 48 hours". It indexes the last
            // element, so it needs at least one duration.
            get { return string.Join(", ", Durations.Take(Durations.Length - 1).Select(h => h.ToString()).ToArray()) + " or " + Durations[Durations.Length - 1] + " hours"; }
        }

        /// <summary>
        /// The loaded auctions, outbox and counters for _world; null while no world is loaded.
        /// </summary>
        static AuctionStore _store;
        /// <summary>
        /// A change of world name makes Tick load a different store.
        /// </summary>
        static string _world;
        /// <summary>
        /// Compared by reference, so a new ZRoutedRpc instance gets the request handler registered
        /// again.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Time.time before which ExpireDue is not run again.
        /// </summary>
        static float _nextCheck;

        /// <summary>
        /// The mail server is required too, because everything the house pays out travels by mail.
        /// </summary>
        public static bool Active { get { return ZNet.instance != null && ZNet.instance.IsServer() && _store != null && MailServer.Active; } }
        public static AuctionStore Store { get { return _store; } }

        /// <summary>
        /// Counted in seconds, as the Expires arithmetic in List (hours * 3600) and SecondsLeft in
        /// View rely on.
        /// </summary>
        static long Now { get { return ServerPlayers.Now; } }

        /// <summary>
        /// List requires the escrowed gold to equal this exactly.
        /// </summary>
        public static long DepositFor(long vendorValue, int hours) { return Currency.EconomyRules.Deposit(vendorValue, hours); }

        // The smallest bid the next player may make: the start while there is no bid, otherwise one
        // step more (at least 1). A pure function so the clients and the server agree on it.
        public static long MinBid(long startBid, long bid, bool hasBids)
        {
            if (!hasBids)
            {
                return startBid;
            }
            // With a 5 percent step, a bid of 1000 gives 1000 + 50 = 1050. A bid of 10 gives 10 +
            // max(1, 0) = 11, because the integer division rounds the step down to zero.
            return bid + Math.Max(1L, (bid * Currency.EconomyRules.MinBidStepPercent) / 100L);
        }

        static long MinBid(Auction a)
        {
            // An auction counts as having bids when a bidder is set; the Bid amount itself is not
            // checked.
            return MinBid(a.StartBid, a.Bid, a.Bidder != null);
        }

        /// <summary>
        /// Safe to call on every frame: registration, loading and scaling run only when the RPC
        /// instance or the world changes, and expiry is rate-limited.
        /// </summary>
        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                // Only a missing ZNet clears the state; a client or a missing RPC instance keeps
                // the loaded store.
                if (ZNet.instance == null)
                {
                    _store = null;
                    _world = null;
                    _registeredOn = null;
                }
                return;
            }
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string>("ValheimMMO_AuctionReq", RPC_Request);
            }
            string world = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(world) || !MailServer.Active)
            {
                return;
            }
            // A new world name loads that world's file from the auctions folder.
            if (_world != world)
            {
                _world = world;
                _store = JsonStore.Load<AuctionStore>(JsonStore.PathFor(Folder, world), "Auctions");
                // A Copper value of 0 marks a store whose amounts have not been scaled. All
                // auction amounts and outbox gold are multiplied by 10, then Copper is set to 1
                // and saved, so the next load skips this step.
                if (_store.Copper == 0)
                {
                    long factor = 10L;
                    foreach (Auction a in _store.Auctions)
                    {
                        a.StartBid *= factor;
                        a.Buyout *= factor;
                        a.Bid *= factor;
                        a.Deposit *= factor;
                    }
                    // A loaded file may have no outbox, hence this check and the empty list
                    // created below.
                    if (_store.Outbox != null)
                    {
                        foreach (AuctionOutMail o in _store.Outbox)
                        {
                            o.Gold *= factor;
                        }
                    }
                    _store.Copper = 1;
                    Save();
                    Plugin.Log.LogInfo("Auctions: " + _store.Auctions.Count + " moved to copper (x" + factor + ")");
                }
                Plugin.Log.LogInfo("Auctions: " + _store.Auctions.Count + " loaded for world " + world);
                if (_store.Outbox == null)
                {
                    _store.Outbox = new List<AuctionOutMail>();
                }
                // Mail queued before the last stop but not delivered is flushed here, before any
                // new request is handled.
                if (_store.Outbox.Count > 0)
                {
                    Plugin.Log.LogWarning("Auctions: " + _store.Outbox.Count + " mails owed from before the last stop are delivered now");
                }
                FlushOutbox();
                // Runs once per world load. Afterwards SharedAuction.On decides whether this class
                // handles requests and expiry.
                SharedAuction.Decide(world);
            }
            SharedAuction.Tick();
            // While the shared auction is on, local expiry is skipped.
            if (SharedAuction.On)
            {
                return;
            }
            if (Time.time < _nextCheck)
            {
                return;
            }
            // An auction can end up to about five seconds after its Expires time.
            _nextCheck = Time.time + 5f;
            ExpireDue();
        }

        /// <summary>
        /// Falls back to an empty world name when none is loaded.
        /// </summary>
        internal static string StorePath { get { return JsonStore.PathFor(Folder, _world ?? ""); } }

        const string Folder = "auctions";

        static void Save()
        {
            // Nothing is written while the shared auction is on.
            if (SharedAuction.On)
            {
                return;
            }
            if (_store != null && _world != null)
            {
                JsonStore.Save(StorePath, _store);
            }
        }

        // Anything the house owes is queued first and then Commit is called: a crash between the two
        // loses nothing, and FlushOutbox retries whatever is left at the next pass.
        static void Post(string to, string subject, string body, long gold, List<StoredItem> items)
        {
            // Nothing is queued for an empty recipient, or for a mail that carries neither gold
            // nor items.
            if (string.IsNullOrEmpty(to) || (gold <= 0L && (items == null || items.Count == 0)))
            {
                return;
            }
            _store.Outbox.Add(new AuctionOutMail
            {
                Once = "ahbox:" + _world + ":" + _store.NextOut++,
                To = to,
                Subject = subject,
                Body = body,
                Gold = gold,
                Items = items
            });
        }

        /// <summary>
        /// Saving before flushing puts the queued mail on disk before any delivery is attempted.
        /// </summary>
        static void Commit()
        {
            Save();
            FlushOutbox();
        }

        static void FlushOutbox()
        {
            if (_store == null || _store.Outbox == null || _store.Outbox.Count == 0 || !MailServer.Active)
            {
                return;
            }
            // Iterates a copy because entries are removed inside the loop. Each entry is removed
            // right after its Deliver call, and the store is saved once at the end.
            foreach (AuctionOutMail o in _store.Outbox.ToList())
            {
                MailServer.Deliver(o.To, "Auction House", o.Subject, o.Body ?? "", o.Gold, o.Items, 0L, true, o.Once);
                _store.Outbox.Remove(o);
            }
            // Saves through JsonStore directly rather than Save, so the removals are written
            // whether or not the shared auction is on.
            if (_store != null && _world != null)
            {
                JsonStore.Save(StorePath, _store);
            }
        }

        static void Tell(string name, string text)
        {
            ServerPlayers.Send(name, "ValheimMMO_AuctionMsg", text);
        }

        /// <summary>
        /// Builds a snapshot for one viewer. Mine and HighBidder depend on who asks, and
        /// SecondsLeft is clamped to 0 for auctions past their time.
        /// </summary>
        static AuctionView View(Auction a, string viewer)
        {
            return new AuctionView
            {
                Id = a.Id,
                StartBid = a.StartBid,
                Buyout = a.Buyout,
                Bid = a.Bid,
                MinBid = MinBid(a),
                SecondsLeft = Math.Max(0L, a.Expires - Now),
                Seller = a.Seller,
                Item = a.Item,
                Mine = ServerPlayers.Same(a.Seller, viewer),
                HighBidder = ServerPlayers.Same(a.Bidder, viewer),
                HasBids = a.Bidder != null
            };
        }

        static void PushMine(string name)
        {
            // Players without a peer are skipped, since the list is sent only to connected
            // players.
            if (string.IsNullOrEmpty(name) || ServerPlayers.PeerOf(name) == 0L)
            {
                return;
            }
            // Both lists are sorted soonest-ending first.
            AuctionMine mine = new AuctionMine
            {
                Selling = _store.Auctions.Where(a => ServerPlayers.Same(a.Seller, name)).OrderBy(a => a.Expires).Select(a => View(a, name)).ToArray(),
                Bids = _store.Auctions.Where(a => ServerPlayers.Same(a.Bidder, name)).OrderBy(a => a.Expires).Select(a => View(a, name)).ToArray()
            };
            ServerPlayers.Send(name, "ValheimMMO_AuctionMine", JsonConvert.SerializeObject(mine));
        }

        static void RPC_Request(long sender, string op, string arg)
        {
            if (!Active)
            {
                return;
            }
            // Senders without a known name are ignored without a reply.
            string me = ServerPlayers.NameOf(sender);
            if (string.IsNullOrEmpty(me))
            {
                return;
            }
            JObject a;
            try
            {
                // An empty arg means a request with no arguments.
                a = string.IsNullOrEmpty(arg) ? new JObject() : JObject.Parse(arg);
            }
            catch (Exception ex)
            {
                // Malformed JSON is answered with the parser's message.
                Tell(me, "Auction error: " + ex.Message);
                return;
            }
            if (!FeatureSwitches.Auction)
            {
                // The request's EscrowId, read as 0 when absent, is passed to EscrowLedger.End
                // along with the refusal text.
                Server.EscrowLedger.End(sender, ((long?)a["EscrowId"]).GetValueOrDefault(), true, FeatureSwitches.Off("The auction house"));
                Tell(me, FeatureSwitches.Off("The auction house"));
                return;
            }
            // Searching is read-only. Putting something up, bidding and buying are refused while the
            // shared auction runs but is not open.
            if (SharedAuction.On && !SharedAuction.Open && (op == "list" || op == "bid" || op == "buyout"))
            {
                Server.EscrowLedger.End(sender, ((long?)a["EscrowId"]).GetValueOrDefault(), true, "The auction house is closed for a moment. Try again soon.");
                Tell(me, "The auction house is closed for a moment. Try again soon.");
                return;
            }
            // Active is checked again inside the delegate, right before Handle runs with the
            // escrow.
            EscrowRequests.Run(sender, me, "Auction", op, a,
                delegate (string who, string o, JObject shape, Escrow escrow)
                {
                    return Active ? Handle(who, o, shape, escrow) : "The auction house is closed.";
                },
                Tell);
        }

        /// <summary>
        /// Returns the text for the player, or null for search and mine, which send their own
        /// result messages.
        /// </summary>
        internal static string Handle(string me, string op, JObject a, Escrow escrow)
        {
            if (!FeatureSwitches.Auction)
            {
                return FeatureSwitches.Off("The auction house");
            }
            // GMs can't use the auction house at all.
            if (Server.CharacterServer.IsGmName(me))
            {
                Server.GmServer.Refused("auction", me, op);
                return "GM characters can't use the auction house.";
            }
            // With the shared auction on, every op goes to SharedAuction.Handle, but only after
            // the feature and GM checks above.
            if (SharedAuction.On)
            {
                return SharedAuction.Handle(me, op, a, escrow);
            }
            switch (op)
            {
                case "search":
                    // A missing query falls back to defaults, and Bounded is applied before
                    // searching.
                    AuctionQuery q = (a.ToObject<AuctionQuery>() ?? new AuctionQuery()).Bounded();
                    ServerPlayers.Send(me, "ValheimMMO_AuctionResults", JsonConvert.SerializeObject(Search(me, q)));
                    return null;
                case "mine":
                    PushMine(me);
                    return null;
                case "list":
                    return List(me, a, escrow);
                case "bid":
                    // The bid amount is the gold held in escrow, not a number in the request.
                    return Bid(me, Find(a), escrow.Gold, escrow);
                case "buyout":
                {
                    Auction au = Find(a);
                    if (au == null)
                    {
                        return "That auction has ended.";
                    }
                    if (ServerPlayers.Same(au.Seller, me))
                    {
                        return "You can't buy your own auction.";
                    }
                    if (au.Buyout <= 0L)
                    {
                        return "This auction has no buyout price.";
                    }
                    // The escrow must hold exactly the buyout; any other amount is refused.
                    if (escrow.Gold != au.Buyout)
                    {
                        return "The buyout is " + Currency.Economy.Format(au.Buyout, false) + ".";
                    }
                    // Kept is set only after every check has passed.
                    escrow.Kept = true;
                    Sale(au, me, au.Buyout, true);
                    return "You bought " + au.Item.Name + " for " + Currency.Economy.Format(au.Buyout, false) + ". It is in your mail.";
                }
                case "cancel":
                {
                    Auction au = Find(a);
                    if (au == null)
                    {
                        return "That auction has ended.";
                    }
                    if (!ServerPlayers.Same(au.Seller, me))
                    {
                        return "That is not your auction.";
                    }
                    // Cancelling is allowed only while there is no bid, so no bidder needs
                    // refunding.
                    if (au.Bidder != null)
                    {
                        return "Auctions with bids can't be cancelled.";
                    }
                    _store.Auctions.Remove(au);
                    // The deposit is counted in telemetry and not returned; only the item goes
                    // back by mail.
                    Currency.EconomyTelemetry.Count("ahDeposit", au.Deposit);
                    Post(au.Seller, "Auction cancelled: " + au.Item.Name, "The deposit is kept.", 0L, new List<StoredItem> { au.Item });
                    Commit();
                    PushMine(me);
                    return "Auction cancelled. " + au.Item.Name + " is in your mail.";
                }
                default:
                    return "Unknown auction command '" + op + "'.";
            }
        }

        static Auction Find(JObject a)
        {
            // A missing Id reads as 0. Auctions past Expires that ExpireDue has not swept yet are
            // treated as ended.
            long id = ((long?)a["Id"]).GetValueOrDefault();
            return _store.Auctions.FirstOrDefault(x => x.Id == id && x.Expires > Now);
        }

        static AuctionResults Search(string me, AuctionQuery q)
        {
            string text = (q.Text ?? "").Trim();
            long now = Now;
            // A negative Rarity or Tier, a level bound of 0 or less, and an empty Type each
            // disable their filter. The text matches either the item name or the prefab, ignoring
            // case.
            List<Auction> hits = _store.Auctions
                .Where(a => a.Expires > now)
                .Where(a => text.Length == 0 || a.Item.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 || a.Item.Prefab.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(a => q.Rarity < 0 || a.Item.Rarity >= q.Rarity)
                .Where(a => q.MinLevel <= 0 || a.Item.ItemLevel >= q.MinLevel)
                .Where(a => q.MaxLevel <= 0 || a.Item.ItemLevel <= q.MaxLevel)
                .Where(a => q.Tier < 0 || a.Item.Tier == q.Tier)
                .Where(a => string.IsNullOrEmpty(q.Type) || a.Item.Type == q.Type)
                .OrderBy(a => a.Item.Name).ThenBy(a => MinBid(a)).ThenBy(a => a.Expires)
                .ToList();
            // Zero hits still make one page, so the clamp has a valid range. Page 5 with 10 hits
            // (2 pages) is clamped to page 1, which holds 2 results.
            int pages = Math.Max(1, (hits.Count + PageSize - 1) / PageSize);
            int page = Mathf.Clamp(q.Page, 0, pages - 1);
            return new AuctionResults
            {
                Total = hits.Count,
                Page = page,
                PageSize = PageSize,
                Results = hits.Skip(page * PageSize).Take(PageSize).Select(a => View(a, me)).ToArray()
            };
        }

        static string List(string me, JObject a, Escrow escrow)
        {
            // Checks run in order: one item, describable, transferable, valid duration, start bid
            // in 1 to MaxPrice, buyout 0 or in start bid to MaxPrice, exact deposit, then the
            // listing cap.
            if (escrow.Items.Count != 1)
            {
                return "Pick one item to sell.";
            }
            string error;
            StoredItem item = StoredItem.Describe(escrow.Items[0], out error, false);
            if (item == null)
            {
                return error;
            }
            string bound = Building.BlueprintServer.TransferProblem(me, item.Data);
            if (bound != null)
            {
                return bound;
            }
            // Missing fields read as 0, which the checks below reject, except a buyout of 0, which
            // means no buyout.
            int hours = ((int?)a["Hours"]).GetValueOrDefault();
            long startBid = ((long?)a["StartBid"]).GetValueOrDefault();
            long buyout = ((long?)a["Buyout"]).GetValueOrDefault();
            if (Array.IndexOf(Durations, hours) < 0)
            {
                return "Pick " + DurationText + ".";
            }
            if (startBid < 1L || startBid > MaxPrice)
            {
                return "Set a starting bid.";
            }
            if (buyout != 0L && (buyout < startBid || buyout > MaxPrice))
            {
                return "The buyout can't be below the starting bid.";
            }
            // Uses the vendor value found by Describe, not a value sent by the client.
            long deposit = DepositFor(item.Vendor, hours);
            if (escrow.Gold != deposit)
            {
                return "The deposit is " + Currency.Economy.Format(deposit, false) + ".";
            }
            // Counts this seller's listings, including expired ones not yet swept.
            if (_store.Auctions.Count(x => ServerPlayers.Same(x.Seller, me)) >= MaxListings)
            {
                return "You can have at most " + MaxListings + " auctions.";
            }
            escrow.Kept = true;
            // Expires is in seconds: 24 hours gives Now + 86400.
            _store.Auctions.Add(new Auction
            {
                Id = _store.NextId++,
                Seller = me,
                Item = item,
                StartBid = startBid,
                Buyout = buyout,
                Deposit = deposit,
                Hours = hours,
                Created = Now,
                Expires = Now + (long)hours * 3600L
            });
            // Save rather than Commit, since nothing was queued for mail.
            Save();
            PushMine(me);
            return "Auction created: " + item.Name + " (" + hours + " h, deposit " + Currency.Economy.Format(deposit, false) + ").";
        }

        // A bid is taken off the bidder now; the previous high bidder is refunded by mail.
        static string Bid(string me, Auction a, long amount, Escrow escrow)
        {
            if (a == null)
            {
                return "That auction has ended.";
            }
            if (ServerPlayers.Same(a.Seller, me))
            {
                return "You can't bid on your own auction.";
            }
            if (ServerPlayers.Same(a.Bidder, me))
            {
                return "You are already the highest bidder.";
            }
            long minimum = MinBid(a);
            if (amount < minimum)
            {
                return "The minimum bid is " + Currency.Economy.Format(minimum, false) + ".";
            }
            // From here on the escrowed amount belongs to the house. It becomes the sale price,
            // the new standing bid, or a price plus change.
            escrow.Kept = true;
            // Bidding the buyout or more buys the item outright.
            if (a.Buyout > 0L && amount >= a.Buyout)
            {
                // Whatever was bid above the buyout is refunded.
                if (amount > a.Buyout)
                {
                    // With a buyout of 500 and a bid of 620, 120 is posted back as change before
                    // the sale at 500.
                    Post(me, "Change", "Your bid on " + a.Item.Name + " was above the buyout; the difference is returned.", amount - a.Buyout, null);
                }
                // paidFresh makes Sale refund any standing bidder, since this buyer paid
                // separately.
                Sale(a, me, a.Buyout, true);
                return "You bought " + a.Item.Name + " for " + Currency.Economy.Format(a.Buyout, false) + ". It is in your mail.";
            }
            // The previous bid is refunded before the new one replaces it.
            if (a.Bidder != null)
            {
                Outbid(a);
            }
            a.Bid = amount;
            a.Bidder = me;
            // Delivers the refund queued by Outbid.
            Commit();
            PushMine(me);
            PushMine(a.Seller);
            Tell(a.Seller, "New bid on your " + a.Item.Name + ": " + Currency.Economy.Format(amount, false) + ".");
            return "Bid placed: " + Currency.Economy.Format(amount, false) + " on " + a.Item.Name + ".";
        }

        // Returns the previous high bidder's gold. Their bid was taken off them when they placed it, so
        // the refund is a plain credit.
        static void Outbid(Auction a)
        {
            // Queues the refund and then clears Bidder and Bid, so later checks and MinBid see no
            // bid. The caller must Commit to deliver the refund.
            string prev = a.Bidder;
            Post(prev, "Outbid: " + a.Item.Name, "You were outbid on " + a.Item.Name + ". Your bid of " + Currency.Economy.Format(a.Bid, false) + " is returned.", a.Bid, null);
            Tell(prev, "You have been outbid on " + a.Item.Name + ".");
            a.Bidder = null;
            a.Bid = 0L;
            PushMine(prev);
        }

        static void Sale(Auction a, string buyer, long price, bool paidFresh = false)
        {
            // Removes the auction, refunds a standing bid when needed, and queues the item for the
            // buyer and price minus cut plus deposit for the seller.
            _store.Auctions.Remove(a);
            // A buyout paid fresh, or a sale to someone other than the standing bidder, returns the
            // standing bid.
            if (a.Bidder != null && (paidFresh || !ServerPlayers.Same(a.Bidder, buyer)))
            {
                Outbid(a);
            }
            // With a 10 percent cut, a price of 1000 and a deposit of 40 pay the seller 1000 - 100
            // + 40 = 940.
            long cut = Currency.EconomyRules.Cut(price);
            Currency.EconomyTelemetry.Count("ahCut", cut);
            Post(buyer, "Auction won: " + a.Item.Name, "You won " + a.Item.Name + " for " + Currency.Economy.Format(price, false) + ".", 0L, new List<StoredItem> { a.Item });
            Post(a.Seller, "Auction successful: " + a.Item.Name,
                "Sold to " + buyer + " for " + Currency.Economy.Format(price, false) + ".\n" +
                "Auction house cut (" + CutPercent + "%): " + Currency.Economy.Format(cut, false) + ".\n" +
                "Deposit returned: " + Currency.Economy.Format(a.Deposit, false) + ".",
                price - cut + a.Deposit, null);
            Commit();
            Tell(a.Seller, "Your auction of " + a.Item.Name + " sold for " + Currency.Economy.Format(price, false) + ".");
            PushMine(buyer);
            PushMine(a.Seller);
        }

        static void ExpireDue()
        {
            long now = Now;
            // Due auctions are collected first because Sale and Remove change the list during the
            // loop.
            List<Auction> due = _store.Auctions.Where(a => a.Expires <= now).ToList();
            foreach (Auction a in due)
            {
                if (a.Bidder != null)
                {
                    // An auction with a bid is sold to its standing bidder at that bid.
                    Sale(a, a.Bidder, a.Bid);
                }
                else
                {
                    _store.Auctions.Remove(a);
                    Currency.EconomyTelemetry.Count("ahDeposit", a.Deposit);
                    Post(a.Seller, "Auction expired: " + a.Item.Name, "Nobody bought it. The deposit is kept.", 0L, new List<StoredItem> { a.Item });
                    // Commits after each auction, so each one's mail is saved and delivered before
                    // the next is handled.
                    Commit();
                    PushMine(a.Seller);
                }
            }
            if (due.Count > 0)
            {
                Plugin.Log.LogInfo("Auctions: " + due.Count + " ended");
            }
        }

        // Test helper: ends the auction with this id now, or every auction for id 0.
        internal static int ForceExpire(long id)
        {
            if (_store == null || SharedAuction.On)
            {
                return 0;
            }
            // An id of 0 matches every auction. Expires is set one second in the past so this
            // call's ExpireDue picks them up. The return value is the number of auctions found.
            List<Auction> hits = _store.Auctions.Where(a => id == 0L || a.Id == id).ToList();
            foreach (Auction a in hits)
            {
                a.Expires = Now - 1L;
            }
            ExpireDue();
            return hits.Count;
        }

        // Test helper: bids as another character with a made-up escrow.
        internal static string BidAs(string name, long id, long amount)
        {
            if (!Active)
            {
                return "Auction house not active.";
            }
            if (SharedAuction.On)
            {
                return "The shared auction house is on: use sah_as.";
            }
            // The escrow is created here with Gold set to the amount, rather than taken from a
            // player.
            Escrow e = new Escrow { Owner = name, Gold = amount };
            string r = Bid(name, _store.Auctions.FirstOrDefault(x => x.Id == id && x.Expires > Now), amount, e);
            if (!e.Kept)
            {
                e.Kept = true;
            }
            return r;
        }
    }
}
