// Part of the realm hub's stand-in (Program.cs): the shared auction house that the plug-in's
// src/Social/SharedAuction.cs asks (auction_*). It keeps the listings and bids in memory under the
// rules of a realm's own house (src/Social/AuctionServer.cs: a 5% cut, a bid steps up at least 5%,
// 50 listings a seller), answers each order once under its request id, and posts what a sale, an
// outbid, a cancel or an end owes a character to the character's home realm: an "auction_deliver"
// message from "@hub" that the realm claims and acknowledges.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Hub
{
    public static class Auctions
    {
        private sealed class Listing
        {
            public long Id, StartBid, Buyout, Bid, Deposit, Created, Expires;
            public int Hours;
            public JObject Seller, Bidder, Item;
            public string Name => (string)Item["Name"] ?? "item";
        }

        private const int PageSize = 8, CutPercent = 5, StepPercent = 5, MaxListings = 50;
        private static readonly List<Listing> Book = new List<Listing>();
        /// <summary>Every order's answer by its request id, so an order asked again is answered the same.</summary>
        private static readonly Dictionary<string, JObject> Answers = new Dictionary<string, JObject>();
        private static long _nextId = 1, _nextDelivery = 1;

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public static JObject Op(Realm me, string op, JObject b)
        {
            lock (Program.Gate)
            {
                Expire();
                string req = (string)b["req"] ?? "";
                switch (op)
                {
                    case "auction_status": return new JObject();
                    case "auction_search": return Search(b["viewer"] as JObject ?? new JObject(), b["query"] as JObject ?? new JObject());
                    case "auction_mine":
                    {
                        JObject viewer = b["viewer"] as JObject ?? new JObject();
                        return new JObject
                        {
                            ["Selling"] = new JArray(Book.Where(l => Same(l.Seller, viewer)).Select(l => (object)View(l, viewer)).ToArray()),
                            ["Bids"] = new JArray(Book.Where(l => Same(l.Bidder, viewer)).Select(l => (object)View(l, viewer)).ToArray())
                        };
                    }
                    case "auction_holds":
                    {
                        JObject who = b["character"] as JObject ?? new JObject();
                        int deliveries = Program.Messages.Values.Count(m => m.From == "@hub" && (m.State == "new" || m.State == "claimed")
                            && m.To == Home(who) && string.Equals((string)JObject.Parse(m.Payload)["name"], (string)who["name"], StringComparison.OrdinalIgnoreCase));
                        return new JObject { ["listings"] = Book.Count(l => Same(l.Seller, who)), ["bids"] = Book.Count(l => Same(l.Bidder, who)), ["deliveries"] = deliveries };
                    }
                    case "auction_abort": return Once(req, () => No("The auction house didn't take that order."));
                    case "auction_list": return Once(req, () => List(b));
                    case "auction_bid": return Once(req, () => Pay(b["bidder"] as JObject, b, false));
                    case "auction_buyout": return Once(req, () => Pay(b["buyer"] as JObject, b, true));
                    case "auction_cancel": return Once(req, () => Cancel(b));
                    case "auction_import": return Once(req, () => Import(me, b["listing"] as JObject ?? new JObject()));
                    default: throw new Refused("unknown operation '" + op + "'");
                }
            }
        }

        private static JObject Once(string req, Func<JObject> order)
        {
            if (req.Length == 0) throw new Refused("an order needs its request id");
            if (!Answers.TryGetValue(req, out JObject answer)) Answers[req] = answer = order();
            return answer;
        }

        private static JObject Yes(string message) => new JObject { ["ok"] = true, ["message"] = message };
        private static JObject No(string error) => new JObject { ["ok"] = false, ["error"] = error };

        private static string Home(JToken who) => ((string)who?["home"] ?? "").ToLowerInvariant();

        private static bool Same(JToken a, JToken b) =>
            a != null && b != null && a.Type == JTokenType.Object && b.Type == JTokenType.Object
            && string.Equals((string)a["name"], (string)b["name"], StringComparison.OrdinalIgnoreCase) && Home(a) == Home(b);

        private static long MinBid(Listing l) => l.Bidder == null ? l.StartBid : l.Bid + Math.Max(1L, l.Bid * StepPercent / 100L);

        private static Listing Find(JObject b) => Book.FirstOrDefault(l => l.Id == ((long?)b["id"] ?? 0) && l.Expires > Now);

        private static JObject View(Listing l, JObject viewer) => new JObject
        {
            ["Id"] = l.Id, ["StartBid"] = l.StartBid, ["Buyout"] = l.Buyout, ["Bid"] = l.Bid, ["MinBid"] = MinBid(l),
            ["SecondsLeft"] = Math.Max(0L, l.Expires - Now), ["Seller"] = (string)l.Seller["name"],
            ["SellerRealm"] = Program.Realms.TryGetValue(Home(l.Seller), out Realm r) ? r.Name : Home(l.Seller),
            ["Item"] = l.Item, ["Mine"] = Same(l.Seller, viewer), ["HighBidder"] = Same(l.Bidder, viewer), ["HasBids"] = l.Bidder != null
        };

        private static JObject Search(JObject viewer, JObject q)
        {
            string text = ((string)q["Text"] ?? "").Trim(), type = (string)q["Type"] ?? "";
            int rarity = (int?)q["Rarity"] ?? -1, tier = (int?)q["Tier"] ?? -1, min = (int?)q["MinLevel"] ?? 0, max = (int?)q["MaxLevel"] ?? 0;
            List<Listing> hits = Book
                .Where(l => text.Length == 0 || l.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                            || ((string)l.Item["Prefab"] ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(l => rarity < 0 || ((int?)l.Item["Rarity"] ?? 0) >= rarity)
                .Where(l => tier < 0 || ((int?)l.Item["Tier"] ?? -1) == tier)
                .Where(l => min <= 0 || ((int?)l.Item["ItemLevel"] ?? 0) >= min)
                .Where(l => max <= 0 || ((int?)l.Item["ItemLevel"] ?? 0) <= max)
                .Where(l => type.Length == 0 || (string)l.Item["Type"] == type)
                .OrderBy(l => l.Name).ThenBy(MinBid).ThenBy(l => l.Expires).ToList();
            int pages = Math.Max(1, (hits.Count + PageSize - 1) / PageSize);
            int page = Math.Clamp((int?)q["Page"] ?? 0, 0, pages - 1);
            return new JObject
            {
                ["Results"] = new JArray(hits.Skip(page * PageSize).Take(PageSize).Select(l => (object)View(l, viewer)).ToArray()),
                ["Total"] = hits.Count, ["Page"] = page, ["PageSize"] = PageSize, ["Closed"] = false
            };
        }

        private static JObject List(JObject b)
        {
            JObject seller = b["seller"] as JObject, item = b["item"] as JObject;
            long startBid = (long?)b["startBid"] ?? 0, buyout = (long?)b["buyout"] ?? 0;
            int hours = (int?)b["hours"] ?? 0;
            if (seller == null || item == null) return No("Pick one item to sell.");
            if (hours < 1 || hours > 72) return No("Pick how long the auction runs.");
            if (startBid < 1) return No("Set a starting bid.");
            if (buyout != 0 && buyout < startBid) return No("The buyout can't be below the starting bid.");
            if (Book.Count(l => Same(l.Seller, seller)) >= MaxListings) return No("You can have at most " + MaxListings + " auctions.");
            var listing = new Listing
            {
                Id = _nextId++, Seller = seller, Item = item, StartBid = startBid, Buyout = buyout, Deposit = (long?)b["deposit"] ?? 0,
                Hours = hours, Created = Now, Expires = Now + hours * 3600L
            };
            Book.Add(listing);
            return Yes("Auction created: " + listing.Name + " (" + hours + " h, deposit " + Money(listing.Deposit) + ").");
        }

        private static JObject Pay(JObject who, JObject b, bool buyout)
        {
            Listing l = Find(b);
            long amount = (long?)b["amount"] ?? 0;
            if (who == null || l == null) return No("That auction has ended.");
            if (Same(l.Seller, who)) return No("You can't bid on your own auction.");
            if (buyout)
            {
                if (l.Buyout <= 0) return No("This auction has no buyout price.");
                if (amount != l.Buyout) return No("The buyout is " + Money(l.Buyout) + ".");
                Sale(l, who, l.Buyout, true);
                return Yes("You bought " + l.Name + " for " + Money(l.Buyout) + ". It is in your mail.");
            }
            if (Same(l.Bidder, who)) return No("You are already the highest bidder.");
            if (amount < MinBid(l)) return No("The minimum bid is " + Money(MinBid(l)) + ".");
            if (l.Buyout > 0 && amount >= l.Buyout)
            {
                if (amount > l.Buyout) Deliver(who, new JObject { ["kind"] = "change", ["itemName"] = l.Name, ["gold"] = amount - l.Buyout });
                Sale(l, who, l.Buyout, true);
                return Yes("You bought " + l.Name + " for " + Money(l.Buyout) + ". It is in your mail.");
            }
            if (l.Bidder != null) Outbid(l);
            l.Bid = amount;
            l.Bidder = who;
            Deliver(l.Seller, new JObject { ["kind"] = "notice", ["itemName"] = l.Name, ["amount"] = amount });
            return Yes("Bid placed: " + Money(amount) + " on " + l.Name + ".");
        }

        private static JObject Cancel(JObject b)
        {
            Listing l = Find(b);
            if (l == null) return No("That auction has ended.");
            if (!Same(l.Seller, b["seller"])) return No("That is not your auction.");
            if (l.Bidder != null) return No("Auctions with bids can't be cancelled.");
            Book.Remove(l);
            Deliver(l.Seller, new JObject { ["kind"] = "cancelled", ["itemName"] = l.Name, ["item"] = l.Item });
            return Yes("Auction cancelled. " + l.Name + " is in your mail.");
        }

        /// <summary>A realm's own listing, handed over when its house becomes the shared one.</summary>
        private static JObject Import(Realm from, JObject x)
        {
            var seller = (JObject)(x["seller"] as JObject ?? new JObject()).DeepClone();
            seller["home"] = from.Id;
            var bidder = x["bidder"] as JObject;
            if (bidder != null) { bidder = (JObject)bidder.DeepClone(); bidder["home"] = from.Id; }
            Book.Add(new Listing
            {
                Id = _nextId++, Seller = seller, Bidder = bidder, Item = x["item"] as JObject ?? new JObject(),
                StartBid = (long?)x["startBid"] ?? 1, Buyout = (long?)x["buyout"] ?? 0, Bid = (long?)x["bid"] ?? 0,
                Deposit = (long?)x["deposit"] ?? 0, Hours = (int?)x["hours"] ?? 24, Created = (long?)x["created"] ?? Now,
                Expires = (long?)x["expires"] ?? Now + 86400L
            });
            return Yes("");
        }

        private static void Outbid(Listing l)
        {
            Deliver(l.Bidder, new JObject { ["kind"] = "outbid", ["itemName"] = l.Name, ["gold"] = l.Bid });
            l.Bidder = null;
            l.Bid = 0;
        }

        private static void Sale(Listing l, JObject buyer, long price, bool paidFresh)
        {
            Book.Remove(l);
            if (l.Bidder != null && (paidFresh || !Same(l.Bidder, buyer))) Outbid(l);
            long cut = price * CutPercent / 100;
            Deliver(buyer, new JObject { ["kind"] = "won", ["itemName"] = l.Name, ["item"] = l.Item, ["price"] = price });
            Deliver(l.Seller, new JObject
            {
                ["kind"] = "sold", ["itemName"] = l.Name, ["gold"] = price - cut + l.Deposit, ["price"] = price, ["cut"] = cut,
                ["deposit"] = l.Deposit, ["buyer"] = (string)buyer["name"],
                ["buyerRealm"] = Program.Realms.TryGetValue(Home(buyer), out Realm r) ? r.Name : Home(buyer)
            });
        }

        /// <summary>Listings past their end: sold to the standing bidder, or back to the seller.</summary>
        private static void Expire()
        {
            foreach (Listing l in Book.Where(l => l.Expires <= Now).ToList())
            {
                if (l.Bidder != null) Sale(l, l.Bidder, l.Bid, false);
                else
                {
                    Book.Remove(l);
                    Deliver(l.Seller, new JObject { ["kind"] = "expired", ["itemName"] = l.Name, ["item"] = l.Item });
                }
            }
        }

        /// <summary>What a character is owed, to its home realm.</summary>
        private static void Deliver(JToken who, JObject payload)
        {
            payload["name"] = (string)who["name"];
            if (!Program.Realms.ContainsKey(Home(who))) { Console.Error.WriteLine("Hub: no realm '" + Home(who) + "' for a delivery to " + (string)who["name"]); return; }
            Program.Post("@hub", "d-" + _nextDelivery++, Home(who), "auction_deliver", payload.ToString(Newtonsoft.Json.Formatting.None), null, false);
        }

        private static string Money(long copper)
        {
            long g = copper / 10000, s = copper / 100 % 100, c = copper % 100;
            var parts = new List<string>();
            if (g > 0) parts.Add(g.ToString("N0") + "g");
            if (s > 0) parts.Add(s + "s");
            if (c > 0 || parts.Count == 0) parts.Add(c + "c");
            return string.Join(" ", parts);
        }
    }
}
