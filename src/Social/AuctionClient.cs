/*
 * Defines the request and reply shapes for the auction house and a static client that exchanges
 * them with the server over routed RPCs. Tick attaches the three reply handlers once per RPC
 * instance and clears the cached replies when no instance exists. Search, Refresh, List, Bid,
 * Buyout and Cancel send requests named by an op string, with the arguments as JSON. Replies
 * replace Results or Mine and bump Version, so a view can tell when to redraw. Calls that move
 * money take the gold, and for a listing the item, on the client first and record them in escrow
 * between EscrowClient.Before and After. Only then do they send the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using ValheimMMO.Currency;
using ValheimMMO.Server;

namespace ValheimMMO.Social
{
    public class AuctionQuery
    {
        public string Text = "";
        public string Type = "";
        public int Rarity = -1;
        public int Tier = -1;
        public int MinLevel;
        public int MaxLevel;
        public int Page;

        /// <summary>
        /// Changes this query in place and returns it so calls can be chained. Only Text, Type and
        /// Page are limited: Page -3 becomes 0 and 25000 becomes 10000, while Rarity, Tier and the
        /// levels pass through as given.
        /// </summary>
        public AuctionQuery Bounded()
        {
            Text = ChatChannels.Clean(Text, true, 64);
            Type = ChatChannels.Clean(Type, false, 32);
            Page = Page < 0 ? 0 : (Page > 10000 ? 10000 : Page);
            return this;
        }
    }

    public class AuctionView
    {
        public long Id;
        public long StartBid, Buyout, Bid, MinBid, SecondsLeft;
        public string Seller, SellerRealm;
        public StoredItem Item;
        public bool Mine, HighBidder, HasBids;
    }

    public class AuctionResults
    {
        /// <summary>
        /// The arrays start empty, so a reply that leaves the field out still gives an empty list
        /// rather than null.
        /// </summary>
        public AuctionView[] Results = new AuctionView[0];
        public int Total;
        public int Page;
        public int PageSize;
        public bool Closed;
        public string Notice;
    }

    public class AuctionMine
    {
        public AuctionView[] Selling = new AuctionView[0];
        public AuctionView[] Bids = new AuctionView[0];
    }

    public class Auction
    {
        public long Id;
        public string Seller, Bidder;
        public StoredItem Item;
        public long StartBid, Buyout, Bid, Deposit;
        public int Hours;
        public long Created;
        public long Expires;
    }

    public class AuctionStore
    {
        public long NextId = 1;
        public List<Auction> Auctions = new List<Auction>();
        public int Copper;
        public long NextOut = 1;
        public List<AuctionOutMail> Outbox = new List<AuctionOutMail>();
    }

    public class AuctionOutMail
    {
        public string Once, To, Subject, Body;
        public long Gold;
        public List<StoredItem> Items;
    }

    /// <summary>The client side of the auction house: requests, results, and the local wallet.</summary>
    public static class AuctionClient
    {
        public const string AuctionColor = "#ffb84d";
        public static readonly List<string> Log = new List<string>();
        public static AuctionResults Results { get; private set; }
        public static AuctionMine Mine { get; private set; }
        public static int Version { get; private set; }
        public static bool Waiting { get; private set; }
        private const string ClosedText = "The auction house is closed for a moment. Try again soon.";
        /// <summary>
        /// A missing result set counts as open, so this flag depends only on the most recent search
        /// reply.
        /// </summary>
        public static bool Closed => Results != null && Results.Closed;
        /// <summary>
        /// Records the RPC instance that holds the handlers, so Tick registers them once per
        /// instance and again when the instance changes.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        public static void Tick()
        {
            if (ZRoutedRpc.instance == null)
            {
                // Forgetting the instance makes a later one get fresh handlers, and clearing the
                // replies stops stale listings from being shown without a connection.
                _registeredOn = null;
                Results = null;
                Mine = null;
                return;
            }
            if (_registeredOn == ZRoutedRpc.instance) return;

            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<string>("ValheimMMO_AuctionResults", (sender, json) =>
            {
                Results = Newtonsoft.Json.JsonConvert.DeserializeObject<AuctionResults>(json);
                // Only a search reply clears Waiting, which Ask set. A reply to the "mine" request
                // leaves it as it is.
                Waiting = false;
                Version++;
            });
            _registeredOn.Register<string>("ValheimMMO_AuctionMine", (sender, json) =>
            {
                Mine = Newtonsoft.Json.JsonConvert.DeserializeObject<AuctionMine>(json);
                Version++;
            });
            _registeredOn.Register<string>("ValheimMMO_AuctionMsg", (sender, text) => Show(text));
        }

        public static void Request(string op, object args = null)
        {
            // With no RPC layer or the auction switch off, the request is dropped with no reply,
            // and Ask does not set Waiting then.
            if (ZRoutedRpc.instance == null || !FeatureSwitches.Auction) return;
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_AuctionReq",
                op, args == null ? "" : Newtonsoft.Json.JsonConvert.SerializeObject(args));
        }

        public static void Show(string line) => ClientChat.Show(Log, AuctionColor, "[Auction] " + line);

        public static void Search(AuctionQuery q)
        {
            // A null query becomes the default one. It is kept as LastQuery so that Refresh and
            // the Closed retries repeat it. Bounded is not applied here.
            LastQuery = q ?? new AuctionQuery();
            Ask();
        }

        private static void Ask()
        {
            // Uses the same test as Request, so Waiting is true only when a search request is
            // actually sent.
            Waiting = ZRoutedRpc.instance != null && FeatureSwitches.Auction;
            Version++;
            Request("search", LastQuery);
        }
        /// <summary>
        /// Repeats the last search and also asks for the player's own listings and bids, which
        /// arrive as a separate Mine reply.
        /// </summary>
        public static void Refresh() { Ask(); Request("mine"); }

        /// <summary>The deposit for listing the item for the given number of hours.</summary>
        public static long DepositOf(ItemDrop.ItemData item, int hours)
            => AuctionServer.DepositFor(item == null ? 0 : StoredItem.VendorValueOf(StoredItem.Pack(item)), hours);

        /// <summary>
        /// Returns null on success, or the message to show. A closed house also starts a new
        /// search, so the Closed flag can clear once a fresh reply arrives.
        /// </summary>
        public static string List(ItemDrop.ItemData item, long startBid, long buyout, int hours)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "Not in the world.";
            if (!FeatureSwitches.Auction) return FeatureSwitches.Off("The auction house");
            if (item == null || !p.GetInventory().ContainsItem(item)) return "Pick an item from your bags.";
            if (Closed) { Ask(); return ClosedText; }
            string why = TradeRules.WhyNot(item);
            if (why != null) return why;
            if (startBid < 1) return "Set a starting bid.";
            // A buyout of 0 means there is none. A start of 100 with a buyout of 50 is rejected.
            if (buyout != 0 && buyout < startBid) return "The buyout can't be below the starting bid.";
            if (Array.IndexOf(AuctionServer.Durations, hours) < 0) return "Pick " + AuctionServer.DurationText + ".";

            long deposit = DepositOf(item, hours);
            if (Gold.Get(p) < deposit) return "The deposit is " + Economy.Format(deposit) + ".";

            // Take the deposit and the item, record them in escrow, then tell the server.
            EscrowClient.Before();
            // Gold is checked again at the point of spending, because TrySpend can still refuse
            // after the earlier balance check.
            if (!Gold.TrySpend(p, deposit)) return "The deposit is " + Economy.Format(deposit) + ".";
            // The item is packed before RemoveItem, while it is still in the inventory, and that
            // packed copy is what the server receives.
            string packed = StoredItem.Pack(item);
            p.GetInventory().RemoveItem(item);
            // The id returned by the escrow record goes out as EscrowId, linking the server
            // request to the local record of the deposit and item.
            long tx = EscrowClient.Record(deposit, new[] { item });
            Request("list", new { StartBid = startBid, Buyout = buyout, Hours = hours, EscrowGold = deposit, EscrowItems = new[] { packed }, EscrowId = tx });
            EscrowClient.After();
            Refresh();
            return null;
        }

        /// <summary>
        /// Returns false when the gold is short or cannot be spent. The caller then reports how
        /// much is needed.
        /// </summary>
        private static bool Pay(Player p, string op, long auctionId, long amount)
        {
            if (Gold.Get(p) < amount) return false;
            EscrowClient.Before();
            if (!Gold.TrySpend(p, amount)) return false;
            long tx = EscrowClient.Record(amount, null);
            Request(op, new { Id = auctionId, EscrowGold = amount, EscrowId = tx });
            EscrowClient.After();
            return true;
        }

        public static string Bid(AuctionView a, long amount)
        {
            Player p = Player.m_localPlayer;
            if (p == null || a == null) return "Not in the world.";
            if (!FeatureSwitches.Auction) return FeatureSwitches.Off("The auction house");
            if (Closed) { Ask(); return ClosedText; }
            if (a.Mine) return "You can't bid on your own auction.";
            if (a.HighBidder) return "You are already the highest bidder.";
            // The bid is raised to the minimum and capped at the buyout. With MinBid 50 and Buyout
            // 200, a bid of 30 becomes 50 and a bid of 500 becomes 200.
            amount = Math.Max(amount, a.MinBid);
            if (a.Buyout > 0) amount = Math.Min(amount, a.Buyout);
            if (!Pay(p, "bid", a.Id, amount)) return "You need " + Economy.Format(amount) + ".";
            Refresh();
            return null;
        }

        public static string Buyout(AuctionView a)
        {
            Player p = Player.m_localPlayer;
            if (p == null || a == null) return "Not in the world.";
            if (!FeatureSwitches.Auction) return FeatureSwitches.Off("The auction house");
            if (Closed) { Ask(); return ClosedText; }
            if (a.Mine) return "You can't buy your own auction.";
            // A buyout of zero or less marks an auction that can only be bid on.
            if (a.Buyout <= 0) return "This auction has no buyout price.";
            if (!Pay(p, "buyout", a.Id, a.Buyout)) return "You need " + Economy.Format(a.Buyout) + ".";
            Refresh();
            return null;
        }

        /// <summary>
        /// Makes no local checks and no escrow record, and a null view throws here.
        /// </summary>
        public static void Cancel(AuctionView a)
        {
            Request("cancel", new { Id = a.Id });
            Refresh();
        }

        /// <summary>
        /// Shows "Seller (Realm)" when a realm is known, otherwise the bare seller name.
        /// </summary>
        public static string SellerOf(AuctionView a)
            => string.IsNullOrEmpty(a.SellerRealm) ? a.Seller : a.Seller + " (" + a.SellerRealm + ")";

        /// <summary>
        /// 30 seconds shows as "1 min", because of the floor of one. 7200 shows as "2 h", anything
        /// under two days stays in hours (172799 gives "47 h"), and 172800 gives "2 d".
        /// </summary>
        public static string TimeLeft(long seconds)
        {
            if (seconds <= 0) return "ending";
            if (seconds < 3600) return Mathf.Max(1, (int)(seconds / 60)) + " min";
            if (seconds < 172800) return (seconds / 3600) + " h";
            return (seconds / 86400) + " d";
        }
        /// <summary>
        /// Starts as an empty query, so a Refresh before any Search sends the defaults.
        /// </summary>
        public static AuctionQuery LastQuery { get; private set; } = new AuctionQuery();
    }
}
