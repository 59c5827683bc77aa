/*
 * Runs the client side of a notice board where a player posts a request for a material with gold
 * pay, and another player fills it with items from their bags. The client learns the server's list
 * through a routed RPC registered in `Tick`, which replaces `Board` and bumps `Version`. `Post`,
 * `Fill` and `Cancel` send an operation name plus JSON arguments through `Request`, then call
 * `Refresh` to ask for a fresh list. Posting and filling move gold or items into escrow between
 * `EscrowClient.Before` and `EscrowClient.After`, and the escrow id travels with the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Currency;
using ValheimMMO.Progression;
using ValheimMMO.Server;

namespace ValheimMMO.Social
{
    /// <summary>
    /// A request as stored on the server. Unlike `NoticeView`, it keeps the poster's account, the
    /// fee, and absolute creation and expiry times.
    /// </summary>
    public class NoticeRequest
    {
        public long Id;
        public string Poster, Account;
        public string Prefab, Name;
        public int Amount;
        public long Pay, Fee;
        public long Created, Expires;
    }

    /// <summary>
    /// The saved board state. `NextId` starts at 1, so no stored request has id 0.
    /// </summary>
    public class NoticeStore
    {
        public long NextId = 1;
        public List<NoticeRequest> Requests = new List<NoticeRequest>();
        public List<string> Tokens = new List<string>();
    }

    // A request as the client sees it. No account in it.
    public class NoticeView
    {
        public long Id;
        public string Poster, Prefab, Name;
        public int Amount;
        public long Pay;
        public long SecondsLeft;
        public bool Mine;
    }

    /// <summary>
    /// The server's reply to a list request, carrying the board's rules so the client can check
    /// limits before it posts. `Requests` defaults to an empty array, so a freshly built list has
    /// none.
    /// </summary>
    public class NoticeList
    {
        public bool On;
        public NoticeView[] Requests = new NoticeView[0];
        public long MinPayPerUnit;
        public int FeePercent;
        public int MaxAmountStacks;
    }

    /// <summary>
    /// `Item` is the prefab's item data, used for the zone tier check and the stack size cap when
    /// posting.
    /// </summary>
    public class MaterialChoice
    {
        public string Prefab, Name;
        public ItemDrop.ItemData Item;
    }

    // The client side of the notice board: the list it shows, and the requests it sends
    // to the server.
    public static class NoticeBoardClient
    {
        public static NoticeList Board { get; private set; }
        public static int Version { get; private set; }
        public static bool Waiting { get; private set; }

        public const string BoardColor = "#d9b36a";

        /// <summary>
        /// The RPC object the handlers were registered on. Comparing against it lets `Tick`
        /// register exactly once per new `ZRoutedRpc.instance`, for example after reconnecting to a
        /// different world.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// Meant to be called repeatedly. It does nothing while the same RPC instance is live.
        /// </summary>
        public static void Tick()
        {
            if (ZRoutedRpc.instance == null)
            {
                // Clearing both means the next RPC instance gets fresh registrations, and a list
                // from an old session is not shown.
                _registeredOn = null;
                Board = null;
                return;
            }

            if (_registeredOn == ZRoutedRpc.instance)
                return;

            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<string>("ValheimMMO_NoticeList", (sender, json) =>
            {
                Board = JsonConvert.DeserializeObject<NoticeList>(json);
                Waiting = false;
                // Bumping `Version` is how a reader notices that a new list arrived, since `Board`
                // is replaced as a whole object.
                Version++;
            });

            _registeredOn.Register<string>("ValheimMMO_NoticeMsg", (sender, text) => Show(text));
        }

        public static void Show(string line) => ClientChat.Show(Log, BoardColor, "[Notice board] " + line);

        public static void Request(string op, object args = null)
        {
            // Silently does nothing when there is no connection or the board is switched off. A
            // null `args` is sent as an empty string, not as the JSON `null`.
            if (ZRoutedRpc.instance == null || !NoticeBoardServer.On) return;
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_NoticeReq", op,
                args == null ? "" : JsonConvert.SerializeObject(args));
        }

        public static void Refresh()
        {
            Waiting = true;
            // Refresh bumps `Version` twice in total, once here and once when the list arrives.
            Version++;  // show "waiting on the realm" now, not when the list arrives
            Request("list");
        }

        // Materials the player has discovered, from zones that are open, sorted by name.
        public static List<MaterialChoice> KnownMaterials(Player p)
        {
            var list = new List<MaterialChoice>();
            if (p == null || ObjectDB.instance == null) return list;

            // The game's own notion of materials the player has discovered, read from its
            // own field.
            var known = Traverse.Create(p).Field("m_knownMaterial").GetValue<HashSet<string>>();
            if (known == null) return list;

            // Walks every registered item prefab, keeping only material type items whose shared
            // name is in the known set.
            foreach (GameObject o in ObjectDB.instance.m_items)
            {
                ItemDrop drop = o != null ? o.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData.m_shared.m_itemType !=
                    ItemDrop.ItemData.ItemType.Material)
                    continue;
                if (!known.Contains(drop.m_itemData.m_shared.m_name)) continue;
                // A tier at or above the open zone count is hidden. With three open zones, tiers
                // 0, 1 and 2 pass and tier 3 is skipped.
                if (ProgressionGuard.TierOf(drop.m_itemData) >= OpenZones.Count) continue;

                list.Add(new MaterialChoice
                {
                    Prefab = o.name,
                    Item = drop.m_itemData,
                    Name = Localization.instance.Localize(drop.m_itemData.m_shared.m_name)
                });
            }

            return list.OrderBy(c => c.Name).ToList();
        }

        // How many of this material the player can hand over. A material counts whatever
        // stack its copies are in - the same forty iron inside four stacks is forty iron.
        public static int Have(Player p, string prefab)
        {
            // Builds the match key from the prefab with stack 1, so each bag item is matched on
            // identity rather than stack size. Four stacks of 10 of the same material count as 40.
            string want = EscrowItems.Key(prefab, 1, null);
            return p.GetInventory().GetAllItems()
                .Where(i => TradeRules.CanTrade(i) && EscrowItems.Key(i) == want)
                .Sum(i => i.m_stack);
        }

        // Takes the pay and the posting fee into escrow and sends the request.
        public static string Post(MaterialChoice material, int amount, long pay)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "Not in the world.";

            if (!NoticeBoardServer.On)
                return FeatureSwitches.Off("The notice board");
            if (material == null) return "Pick a material.";
            // Checked again here, not only in `KnownMaterials`, because zones can change between
            // picking and posting.
            if (ProgressionGuard.TierOf(material.Item) >= OpenZones.Count)
                return "Pick a material you know.";

            int cap = NoticeBoardServer.MaxAmountFor(material.Item.m_shared.m_maxStackSize);
            // The cap comes from the material's max stack size, so different materials allow
            // different amounts.
            if (amount < 1 || amount > cap) return $"Ask for 1 to {cap}.";

            if (pay < 1) return "Set the pay.";
            // Example: with a minimum of 5 per unit and 20 units, the pay must be at least 100.
            long minPay = NoticeBoardServer.MinPayPerUnit * amount;
            if (pay < minPay)
                return "The pay is at least " + Economy.Format(NoticeBoardServer.MinPayPerUnit, false) + " for each piece.";
            // One open request at a time keeps the board a small, flat thing.
            if (Board != null && Board.Requests.Any(r => r.Mine))
                return "You already have a request on the board.";
            // The fee is added on top of the pay, and both are taken together. A pay of 100 with a
            // fee of 5 takes 105.
            long paid = pay + NoticeBoardServer.FeeFor(pay);
            // This gold check comes before `EscrowClient.Before` so that a plain shortfall returns
            // a message without opening an escrow step.
            if (Gold.Get(p) < paid)
                return "The pay and the posting fee come to " + Economy.Format(paid, false) + ".";

            EscrowClient.Before();
            if (!Gold.TrySpend(p, paid))
                return "The pay and the posting fee come to " + Economy.Format(paid, false) + ".";

            // The whole sum, fee included, is sent as `EscrowGold` with the escrow id, so the
            // server sees what was taken.
            long escrowId = EscrowClient.Record(paid, null);
            Request("post", new { Prefab = material.Prefab, Amount = amount,
                Pay = pay, EscrowGold = paid, EscrowId = escrowId });
            EscrowClient.After();
            Refresh();
            return null;
        }

        public static string Fill(NoticeView r)
        {
            Player p = Player.m_localPlayer;
            if (p == null || r == null) return "Not in the world.";

            if (!NoticeBoardServer.On)
                return FeatureSwitches.Off("The notice board");
            // `Mine` comes from the server's view, so a request can't be filled from the account
            // that posted it.
            if (r.Mine) return "You can't fill your own request.";
            if (Have(p, r.Prefab) < r.Amount)
                return $"You need {r.Amount} {r.Name} in your bags.";

            // Takes the material out of the bags, smallest stacks first, up to the amount
            // asked for, and hands it to escrow along with the request.
            string want = EscrowItems.Key(r.Prefab, 1, null);
            EscrowClient.Before();
            var taken = new List<ItemDrop.ItemData>();
            var packed = new List<string>();
            int left = r.Amount;
            // Stacks are taken smallest first, with the last one split. Example: for 25 wanted
            // from stacks of 5 and 30, the 5 stack is removed whole, a clone of 20 is packed, and
            // the 30 stack drops to 10.
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems()
                .Where(i => TradeRules.CanTrade(i) && EscrowItems.Key(i) == want)
                .OrderBy(i => i.m_stack).ToList())
            {
                if (left <= 0) break;
                int n = Math.Min(left, item.m_stack);
                ItemDrop.ItemData part = item;
                if (n < item.m_stack)
                {
                    // A partial stack is cloned so the packed item carries exactly `n` while the
                    // original stays in the bag with the rest.
                    part = item.Clone();
                    part.m_stack = n;
                    item.m_stack -= n;
                }
                else
                {
                    p.GetInventory().RemoveItem(item);
                }
                packed.Add(StoredItem.Pack(part));
                taken.Add(part);
                left -= n;
            }
            // The taken item objects go to escrow with no gold. The packed strings go to the
            // server.
            long escrowId = EscrowClient.Record(0, taken);
            Request("fill", new { Id = r.Id, EscrowItems = packed, EscrowId = escrowId });
            EscrowClient.After();
            Refresh();
            return null;
        }

        public static void Cancel(NoticeView r)
        {
            // Sends only the id and takes nothing into escrow, so the server decides whether the
            // request is this player's.
            Request("cancel", new { Id = r.Id });
            Refresh();
        }

        public static string TimeLeft(long seconds)
        {
            // Zero or negative seconds show as "ending". Under an hour rounds down to minutes but
            // never below 1, so 59 seconds shows "1 min". Under 48 hours shows whole hours, so
            // 47h59m shows "47 h". From 48 hours on it shows whole days, so 172800 seconds shows
            // "2 d".
            if (seconds <= 0) return "ending";
            if (seconds < 3600) return $"{Mathf.Max(1, (int)(seconds / 60))} min";
            if (seconds < 48 * 3600) return $"{seconds / 3600} h";
            return $"{seconds / 86400} d";
        }
    }
}
