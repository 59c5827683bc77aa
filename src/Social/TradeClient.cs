using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValheimMMO.Social
{
    /// <summary>
    /// One ask, an agreement in the open: items and copper both ways.
    ///
    /// The partner's list arrives as RPCs from the server, and every envelope is
    /// checked to come from it. The exchange happens when the server asks for the
    /// commit: every item handed over is recorded in escrow before the commit request
    /// goes out.
    /// </summary>
    [HarmonyPatch]
    public static class TradeClient
    {
        /// <summary>
        /// Text colour for every trade line in the chat log.
        /// </summary>
        public const string TradeColor = "#9fd6ff";

        /// The partner has to stay within this distance.
        public const float Range = 8f;

        /// Test hook: while above the current time, a commit RPC is dropped unhandled.
        public static float TestPauseCommit;

        public static TradeView View { get; private set; }

        /// Why the last trade ended, kept past the window for the receipt.
        public static string LastReason { get; private set; }
        public static bool LastDone { get; private set; }

        /// Bumped on every state change, so the window repaints only then.
        public static int Version { get; private set; }

        /// <summary>
        /// The local offer, at most six entries. It is rebuilt from scratch whenever a new trade id
        /// arrives.
        /// </summary>
        public static readonly List<Entry> Offered = new List<Entry>();
        public static long OfferGold { get; private set; }

        /// The item we show in the service slot, if any.
        public static ItemDrop.ItemData ServiceItem { get; private set; }

        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// The ZRoutedRpc the handlers were registered on, compared by reference, so a new instance
        /// gets its own registrations.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Raised on every SendOffer. Settled compares it with the MySeq the server echoes back.
        /// </summary>
        private static int _seq;
        /// <summary>
        /// A copper amount is set locally but not yet sent. Tick sends it once it has rested 0.35
        /// s.
        /// </summary>
        private static bool _goldDirty;
        private static float _goldAt;
        /// <summary>
        /// When the last state arrived. LockLeft counts View.Lock down from here.
        /// </summary>
        private static float _viewAt;
        /// <summary>
        /// Until this time, the distance check is skipped for a newly started trade.
        /// </summary>
        private static float _graceUntil;

        public static bool Active    => View != null;
        public static bool IsOpen    { get { return View != null && View.Phase == "open"; } }
        public static bool Committing{ get { return View != null && View.Phase == "committing"; } }
        public static bool Asked     { get { return View != null && View.Phase == "asked"; } }

        /// A trade is in the air whether the other party has been asked or has joined.
        public static bool Busy      { get { return View != null && View.Phase != "closed"; } }

        /// Our offer is the one the server has confirmed, with no copper change pending.
        public static bool Settled   { get { return View != null && View.MySeq == _seq && !_goldDirty; } }

        /// Seconds until Accept may be pressed after an offer change clears the other
        /// side's tick: the server refuses while the offer still differs from what they
        /// saw, this says so before the round trip.
        public static float LockLeft
        {
            // Example: Lock 2 s with the state received 0.5 s ago leaves 1.5 s. Past the lock it
            // stays at 0, never negative.
            get { return View != null ? Mathf.Max(0f, View.Lock - (Time.time - _viewAt)) : 0f; }
        }

        public static void Show(string line)
        {
            ClientChat.Show(Log, TradeColor, "[Trade] " + line);
        }

        /// An envelope that actually came from the server this player is on. The RPC is
        /// registered on every client, so a rival client faking the envelope's fields
        /// would otherwise pass.
        private static bool FromServer(long sender)
        {
            // Without a network there is no server, so nothing is accepted.
            if (ZNet.instance == null) return false;
            // On a hosting client the server is this process, so the sender must be our own UID.
            if (ZNet.instance.IsServer())
                return sender == ZNet.GetUID();
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            return peer != null && sender == peer.m_uid;
        }

        /// True for the item sitting in the service slot while a trade is in progress.
        public static bool IsServiceItem(ItemDrop.ItemData item)
        {
            return item != null && Busy && ServiceItem == item;
        }

        /// Non-null only while a service is staged on the shown item.
        public static PendingService Pending { get { return View?.Pending; } }
        public static bool IAmCrafter
        {
            get
            {
                return Pending != null && Player.m_localPlayer != null &&
                       string.Equals(Pending.Crafter, Player.m_localPlayer.GetPlayerName(), StringComparison.OrdinalIgnoreCase);
            }
        }
        public static bool IAmOwner
        {
            get
            {
                return Pending != null && Player.m_localPlayer != null &&
                       string.Equals(Pending.Owner, Player.m_localPlayer.GetPlayerName(), StringComparison.OrdinalIgnoreCase);
            }
        }

        // -------------------------------- loop -------------------------------

        public static void Tick()
        {
            // Runs before the early returns, so escrow keeps ticking with no trade and no RPC
            // instance.
            ValheimMMO.Server.EscrowClient.Tick();

            Player me = Player.m_localPlayer;

            // Registrations live on the current ZRoutedRpc: register again whenever it
            // changes, and drop the trade when it is gone.
            if (ZRoutedRpc.instance == null)
            {
                // Clearing this makes handlers register again on the next instance.
                _registeredOn = null;
                Reset();
                return;
            }
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                // Every handler drops envelopes that fail FromServer before touching any state.
                _registeredOn.Register<string>("ValheimMMO_TradeState",
                    (sender, json) => { if (FromServer(sender)) RPC_State(sender, json); });
                _registeredOn.Register<string>("ValheimMMO_TradeMsg",
                    (sender, text) => { if (FromServer(sender)) Show(text); });
                _registeredOn.Register<string>("ValheimMMO_TradeCommit",
                    (sender, json) => { if (FromServer(sender)) RPC_Commit(sender, json); });
                _registeredOn.Register<string>("ValheimMMO_TradeSvcDone",
                    (sender, json) => { if (FromServer(sender)) RPC_ServiceDone(json); });
            }

            if (View == null) return;
            // The local player is gone, so the trade is dropped locally with no request sent.
            if (me == null) { Reset(); return; }

            bool dead = me.IsDead();
            string why;
            // Combat is only checked for a living player. The reason text is not used here.
            bool curtain = !dead && World.LogoutGuard.InCombat(me, out why);
            if (dead || curtain)
            {
                // An incoming ask is declined. Anything further along is cancelled.
                if (View.Phase == "asked") Answer(false, dead ? "dead" : "in combat");
                else Cancel(dead ? "died" : "entered combat");
                return;
            }

            if (View.Phase == "open" || View.Phase == "committing")
            {
                Player pal = Body(View.Partner);
                // A missing partner body counts as out of range. This check also covers the
                // committing phase.
                if (Time.time > _graceUntil && (pal == null || Vector3.Distance(me.transform.position, pal.transform.position) > Range))
                {
                    Cancel("moved apart");
                    return;
                }

                // An offered item that left the bags is taken off, and the offer resent
                // while the trade is still open.
                bool serviceGone = ServiceItem != null && !me.GetInventory().ContainsItem(ServiceItem);
                if (serviceGone) ServiceItem = null;
                // Stacks at zero count as gone. While committing, no offer is resent; Check
                // catches the change at commit time.
                if ((Offered.RemoveAll(e => !me.GetInventory().ContainsItem(e.Item) || e.Item.m_stack < 1) > 0
                    | serviceGone) && View.Phase == "open")
                    SendOffer();

                // Debounce: a copper change is only sent after 0.35 s without another change.
                if (_goldDirty && Time.time - _goldAt > 0.35f) SendOffer();
            }
        }

        /// <summary>
        /// Local-only teardown. LastReason, LastDone and _seq are left as they are.
        /// </summary>
        private static void Reset()
        {
            // Version is bumped only when there was a view to clear, so an idle reset causes no
            // repaint.
            if (View != null) Version++;
            View = null;
            Offered.Clear();
            OfferGold = 0;
            ServiceItem = null;
            _goldDirty = false;
        }

        private static void Request(string op, object args = null)
        {
            if (ZRoutedRpc.instance == null) return;
            // A request without arguments sends an empty string instead of JSON.
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_TradeReq", op,
                args == null ? "" : JsonConvert.SerializeObject(args));
        }

        public static Player Body(string name)
        {
            // The local player is never matched. Names compare case-insensitively and the first
            // match wins.
            return Player.GetAllPlayers().FirstOrDefault(pl =>
                pl != Player.m_localPlayer &&
                string.Equals(pl.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase));
        }

        // -------------------------------- server → us ------------------------

        private static void RPC_State(long sender, string json)
        {
            TradeView view;
            // A state that fails to parse is logged and ignored, leaving the current view as it
            // was.
            try { view = JsonConvert.DeserializeObject<TradeView>(json); }
            catch (Exception e) { Plugin.Log.LogWarning("Trade: bad state: " + e.Message); return; }
            if (view == null) return;

            // A trade that began or restarted: the offer starts afresh, and the first
            // seconds are a grace period before the distance check.
            if (View == null || View.Id != view.Id)
            {
                Offered.Clear();
                OfferGold = 0;
                ServiceItem = null;
                _seq = 0;
                _goldDirty = false;
                _graceUntil = Time.time + 2f;
            }
            _viewAt = Time.time;
            Version++;

            // A closing state keeps its reason and outcome for the receipt, then clears everything
            // local.
            if (view.Phase == "closed")
            {
                LastReason = view.Reason;
                LastDone = view.Done;
                View = null;
                Offered.Clear();
                OfferGold = 0;
                ServiceItem = null;
                _goldDirty = false;
                Show(view.Reason ?? "The trade is over.");
                return;
            }

            // These messages show only on the first state of a trade, not on later updates.
            if (View == null && view.Phase == "asked")
                Show(view.Partner + " wants to trade with you.");
            if (View == null && view.Phase == "open")
                Show("Trading with " + view.Partner + ".");

            // The view is replaced whole, never merged.
            View = view;
        }

        // -------------------------------- API ------------------------------

        /// Null on success, otherwise why not.
        public static string Ask(string name)
        {
            Player me = Player.m_localPlayer;
            // A null name is treated as empty and falls through to the usage message.
            name = (name ?? "").Trim();
            if (me == null) return "Not in the world.";
            if (!FeatureSwitches.Trade) return FeatureSwitches.Off("Trading");
            if (name.Length == 0) return "Usage: /trade <name>";
            if (View != null) return "You are already trading.";
            if (Pvp.DuelClient.InDuel(me) || Pvp.DuelClient.Ask != null) return "You can't trade during a duel.";
            if (me.IsDead()) return "You can't trade while dead.";
            string why;
            if (World.LogoutGuard.InCombat(me, out why)) return "You can't trade in combat (" + why + ").";

            Player other = Body(name);
            if (other == null) return name + " is not nearby.";
            if (Vector3.Distance(me.transform.position, other.transform.position) > Range)
                return other.GetPlayerName() + " is too far away (trade within " + Range.ToString("0") + " m).";

            // The partner's name as the game reports it, not as typed.
            Request("request", new { To = other.GetPlayerName() });
            Show("Asking " + other.GetPlayerName() + " to trade...");
            return null;
        }

        /// "/trade <name>" asks; "/trade cancel" withdraws the trade in progress.
        public static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("trade",
                "<name> - trade items and copper with a player within 8 m (\"trade cancel\" withdraws)",
                args =>
                {
                    // A bare "/trade" gives an empty name, which Ask answers with the usage text.
                    string rest = args.Length >= 2 ? args.ArgsAll.Trim() : "";
                    string result;
                    if (rest.Equals("cancel", StringComparison.OrdinalIgnoreCase))
                    {
                        if (Active) Cancel("cancelled");
                        result = null;
                    }
                    else result = Ask(rest);
                    if (result != null) Show(result);
                });
        }

        /// <summary>
        /// An accepted ask waits for the server's open state. A declined one is cleared locally at
        /// once.
        /// </summary>
        public static void Answer(bool accept, string reason = null)
        {
            if (!Asked) return;
            Request("answer", new { Accept = accept, Reason = reason ?? "" });
            if (!accept)
            {
                Show("Trade declined.");
                View = null;
                Version++;
            }
        }

        public static void Cancel(string reason = null)
        {
            if (View == null) return;
            Request("cancel", new { Reason = reason ?? "" });
            // An unopened ask ends here at once; an open trade waits for the server's closing state.
            if (View.Phase == "asking" || View.Phase == "asked")
            {
                View = null;
                Offered.Clear();
                Version++;
            }
        }

        /// Offer <paramref name="amount"/> of an item. Returns null, or the reason
        /// there was none.
        public static string Offer(ItemDrop.ItemData item, int amount)
        {
            Player me = Player.m_localPlayer;
            if (me == null || !IsOpen) return "You are not trading.";
            if (item == null || !me.GetInventory().ContainsItem(item)) return "That item is not in your bags.";
            // Six items at most per side.
            if (Offered.Count >= 6)
                return "A trade holds at most 6 items.";
            if (Offered.Any(e => e.Item == item)) return "That item is already in the trade.";
            if (ServiceItem == item) return "That item is in the service slot: take it out first.";
            if (QuickWins.SlotLocks.IsLocked(item)) return "That item is locked (Shift+Alt+click it in your bags to unlock).";
            string why = TradeRules.WhyNot(item);
            if (why != null) return why;

            // The amount is clamped to 1..stack. Example: 10 of a stack of 4 offers 4, and 0
            // offers 1.
            Offered.Add(new Entry { Item = item, Amount = Mathf.Clamp(amount, 1, Mathf.Max(1, item.m_stack)) });
            SendOffer();
            return null;
        }

        /// Puts an item in the service slot. Only a single unequipped item fits there.
        public static string SetService(ItemDrop.ItemData item)
        {
            Player me = Player.m_localPlayer;
            if (me == null || !IsOpen) return "You are not trading.";
            if (Currency.EconomyRules.ServiceSlots < 1) return "This trade has no service slot.";
            if (item == null || !me.GetInventory().ContainsItem(item)) return "That item is not in your bags.";
            if (Offered.Any(e => e.Item == item)) return "That item is already in the trade: take it out first.";
            if (item.m_equipped || Loot.LootRoller.IsJewelryEquipped(item) || InventoryExt.Bags.IsEquipped(item) ||
                InventoryExt.WeaponSets.InSet(item)) return "Unequip it first.";
            // Only a stack of exactly one item may go in the service slot.
            if (item.m_stack > 1) return "Only a single item fits the service slot.";

            ServiceItem = item;
            SendOffer();
            return null;
        }

        /// Proposes a service on the item the partner shows in their service slot.
        public static string ProposeService(TradeServices.Request r)
        {
            if (!IsOpen) return "You are not trading.";
            if (View.Theirs.Service == null) return View.Partner + " shows no item in the Will not be traded slot.";
            PendingService local;
            string error = TradeServices.ClientPlan(r, out local);
            if (error != null) return error;
            // Paired with After in RPC_ServiceDone once the server reports the work finished.
            ValheimMMO.Server.EscrowClient.Before();
            // Carries the revision the proposal was made against.
            Request("service", new {
                r.Kind, r.Stat, Gem = r.GemId, Punch = r.PunchId, r.Slot,
                View.Rev
            });
            return null;
        }

        public static void ClearPending()
        {
            if (IsOpen && Pending != null) Request("service_clear", null);
        }

        private static void RPC_ServiceDone(string json)
        {
            Player me = Player.m_localPlayer;
            JObject env;
            // A malformed envelope is ignored, with no skill gain and no After.
            try { env = JObject.Parse(json); } catch { return; }
            if (me == null) return;
            // The crafter's profession grows from the finished work.
            string prof = (string)env["Profession"];
            if (!string.IsNullOrEmpty(prof))
                Professions.ProfessionSkill.SkillUp(me, prof, (int?)env["SkillFor"] ?? 1, 1f);
            Show("Your work on " + (string)env["Owner"] + "'s item is done.");
            ValheimMMO.Server.EscrowClient.After();
        }

        public static void ClearService()
        {
            if (!IsOpen || ServiceItem == null) return;
            ServiceItem = null;
            SendOffer();
        }

        public static void Remove(int index)
        {
            if (!IsOpen || index < 0 || index >= Offered.Count) return;
            Offered.RemoveAt(index);
            SendOffer();
        }

        /// Sets the offered copper; the offer goes out once the amount has rested a moment.
        public static void SetGold(long copper)
        {
            Player me = Player.m_localPlayer;
            if (me == null || !IsOpen) return;
            // Clamped to 0..copper held. Example: 500 asked with 300 held offers 300, and -5
            // offers 0.
            copper = Math.Max(0L, Math.Min(copper, Currency.Gold.Get(me)));
            // An unchanged amount sets no pending change, so nothing is resent.
            if (copper == OfferGold) return;
            OfferGold = copper;
            _goldDirty = true;
            _goldAt = Time.time;
        }

        private static string[] Packed()
        {
            return Offered.Select(e => StoredItem.Pack(Part(e))).ToArray();
        }

        /// A copy of the item at the offered amount, with its own custom data.
        private static ItemDrop.ItemData Part(Entry e)
        {
            // The custom data gets its own dictionary, so changing the copy leaves the bag item as
            // it was.
            var clone = e.Item.Clone();
            clone.m_customData = new Dictionary<string, string>(e.Item.m_customData);
            // The offered amount is capped by the current stack. Example: Amount 10 after the
            // stack shrank to 4 packs 4.
            clone.m_stack = Mathf.Min(e.Amount, e.Item.m_stack);
            return clone;
        }

        /// Sends the whole offer under a fresh sequence number.
        private static void SendOffer()
        {
            // Clearing the pending copper here means Settled now waits only for the server to echo
            // this sequence.
            _goldDirty = false;
            _seq++;
            Request("offer", new { Items = Packed(), Service = ServiceItem != null ? StoredItem.Pack(ServiceItem) : null, Gold = OfferGold, Seq = _seq });
            Version++;
        }

        /// Null on success, otherwise why not.
        public static string Accept()
        {
            if (!IsOpen) return "You are not trading.";
            if (!Settled) return "Wait a moment: your offer is still being sent.";
            if (LockLeft > 0f) return "Wait a moment: the offer just changed.";
            // Refused only when neither side offers anything and no service is staged.
            if (Offered.Count == 0 && OfferGold <= 0 && View.Theirs.Items.Count == 0 && View.Theirs.Gold <= 0 && View.Pending == null)
                return "Offer something first.";
            Request("accept", new { View.Id, View.Rev });
            return null;
        }

        public static void Unaccept()
        {
            if (IsOpen) Request("unaccept", null);
        }

        // --------------------------- the exchange ----------------------------

        private static void RPC_Commit(long sender, string json)
        {
            // While the test hook is set, the commit is dropped unhandled.
            if (Time.time < TestPauseCommit) return;
            Player me = Player.m_localPlayer;
            JObject env;
            try { env = JObject.Parse(json); } catch { return; }
            // Ignored unless it matches the current trade id while the view is committing.
            if (me == null || View == null || View.Phase != "committing" || (long?)env["Id"] != View.Id) return;

            // Checked once more, against the actual bags, before anything leaves them.
            string gone = Check(me);
            // Re-checked against the actual bags before anything leaves them.
            if (gone != null) { Cancel(gone); return; }

            var chain = View.Pending;
            // The crafter pays the service fee on top of the offered copper. Example: 200 offered
            // plus a 50 fee spends 250.
            long cost = chain != null && IAmCrafter ? chain.Gold : 0;
            // Before marks the start of the change, and After follows once the commit request is
            // out.
            ValheimMMO.Server.EscrowClient.Before();
            if (OfferGold + cost > 0 && !Currency.Gold.TrySpend(me, OfferGold + cost)) { Cancel("not enough copper"); return; }

            var packed = new List<string>();
            var taken = new List<ItemDrop.ItemData>();
            foreach (var entry in Offered)
            {
                var part = Part(entry);
                packed.Add(StoredItem.Pack(part));
                taken.Add(part);
                // A whole stack is removed as an item. A part stack is removed by amount.
                if (entry.Amount >= entry.Item.m_stack) me.GetInventory().RemoveItem(entry.Item);
                else me.GetInventory().RemoveItem(entry.Item, entry.Amount);
            }
            // The first goodsItems packed entries are the traded goods. Any service item or
            // reagents come after them.
            int goodsItems = packed.Count;
            // The owner hands over the service item. The crafter hands over the reagents instead.
            if (chain != null && IAmOwner && ServiceItem != null)
            {
                packed.Add(StoredItem.Pack(ServiceItem)); taken.Add(ServiceItem);
                me.GetInventory().RemoveItem(ServiceItem);
            }
            else if (chain != null && IAmCrafter)
                foreach (var r in chain.Reagents) TakeReagent(me, r, packed, taken);
            // Everything taken is recorded in escrow before the commit request goes out.
            var transaction = ValheimMMO.Server.EscrowClient.Record(OfferGold + cost, taken);
            // Slots is counted after the removals, so it includes the space just freed.
            Request("commit", new { View.Id, View.Rev, EscrowGold = OfferGold + cost, EscrowItems = packed, EscrowId = transaction, OfferCount = goodsItems, FreeSlots = me.GetInventory().GetEmptySlots() });
            ValheimMMO.Server.EscrowClient.After();
            Show("Completing the trade...");
            // Only the local offer is cleared. The view stays until the server's closing state.
            Offered.Clear();
            OfferGold = 0;
            _goldDirty = false;
        }

        /// Removes up to r.Count items of the reagent's prefab, skipping equipped and offered items.
        private static void TakeReagent(Player p, ServiceReagent r, List<string> packed, List<ItemDrop.ItemData> taken)
        {
            // Takes fewer than r.Count if not enough is left. Check verifies the count before the
            // commit.
            int left = r.Count;
            // Snapshotted with ToList, because items are removed while iterating.
            foreach (var it in p.GetInventory().GetAllItems()
                .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == r.Prefab && !i.m_equipped && !Offered.Any(e => e.Item == i)).ToList())
            {
                if (left <= 0) break;
                int take = Mathf.Min(left, it.m_stack);
                var part = it.Clone();
                part.m_customData = new Dictionary<string, string>(it.m_customData);
                part.m_stack = take;
                packed.Add(StoredItem.Pack(part));
                taken.Add(part);
                if (take >= it.m_stack) p.GetInventory().RemoveItem(it);
                else p.GetInventory().RemoveItem(it, take);
                left -= take;
            }
        }
        /// <summary>
        /// Compares prefab and quality only. False if either packed string cannot be read.
        /// </summary>
        private static bool SameKey(string first, string second)
        {
            string firstPrefab; int firstQuality; string secondPrefab; int secondQuality;
            return ValheimMMO.Server.EscrowItems.OfPacked(first, out firstPrefab, out firstQuality) &&
                   ValheimMMO.Server.EscrowItems.OfPacked(second, out secondPrefab, out secondQuality) &&
                   firstPrefab == secondPrefab && firstQuality == secondQuality;
        }
        /// <summary>
        /// Uses the same filter as TakeReagent, so Check counts exactly what would be taken.
        /// </summary>
        private static int ReagentCount(Player p, string prefab)
        {
            return p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null &&
                i.m_dropPrefab.name == prefab && !i.m_equipped && !Offered.Any(e => e.Item == i)).Sum(i => i.m_stack);
        }

        /// Why the exchange cannot happen right now: null when it can.
        private static string Check(Player p)
        {
            Inventory inv = p.GetInventory();

            // Every offered item must still be in the bags, in the offered amount, and tradeable.
            foreach (var e in Offered)
            {
                if (!inv.ContainsItem(e.Item) || e.Item.m_stack < e.Amount) return "an offered item left your bags";
                if (TradeRules.WhyNot(e.Item) != null) return "an offered item can't be traded";
            }

            var chain = View.Pending;
            long cost = chain != null && IAmCrafter ? chain.Gold : 0;
            if (OfferGold + cost > Currency.Gold.Get(p)) return "not enough copper";

            // The server's copy of our offer must match the local one in item count and copper.
            if (View.Mine.Items.Count != Offered.Count || View.Mine.Gold != OfferGold)
                return "the offers were out of step";
            // Each entry handed over whole frees its slot. Example: 2 empty slots plus one whole
            // stack offered leaves room for 3 incoming items.
            int iFree = Offered.Count(e => e.Amount >= e.Item.m_stack);
            if (View.Theirs.Items.Count > inv.GetEmptySlots() + iFree)
                return "bags full";

            if (chain != null && IAmOwner)
            {
                if (ServiceItem == null || !inv.ContainsItem(ServiceItem)) return "the item in the service slot left your bags";
                if (!SameKey(StoredItem.Pack(ServiceItem), chain.Target)) return "the item in the service slot changed";
                // An extracted gem needs one more free slot than the incoming items.
                if (chain.GemOut && View.Theirs.Items.Count + 1 > inv.GetEmptySlots() + iFree)
                    return "no free bag slot for the extracted gem";
            }
            if (chain != null && IAmCrafter)
                foreach (var r in chain.Reagents)
                    if (ReagentCount(p, r.Prefab) < r.Count)
                        return "missing " + (r.Count - ReagentCount(p, r.Prefab)) + " " + Loot.Reforge.ItemName(r.Prefab);
            return null;
        }

        // ---------------------------- gear lock ------------------------------

        /// While an item sits in the service slot, the local player can't equip, drop,
        /// use or move it.
        private static bool LockedHere(ItemDrop.ItemData item, Humanoid who)
        {
            // Only acts for the local player and only on the service item while a trade is busy.
            if (who == null || who != Player.m_localPlayer || !IsServiceItem(item)) return false;
            UI.Toast.Show("That item is in the trade's service slot: it stays put until the trade ends.", default(Color?), 3f);
            return true;
        }

        /// <summary>
        /// Runs ahead of normal-priority prefixes. Returning false skips the game's method, and
        /// __result reports failure.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.HigherThanNormal + 300)]
        static bool Humanoid_EquipItem(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!LockedHere(item, __instance)) return true;
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Humanoid), "DropItem")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.HigherThanNormal + 300)]
        static bool Humanoid_DropItem(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!LockedHere(item, __instance)) return true;
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.HigherThanNormal + 300)]
        static bool Humanoid_UseItem(Humanoid __instance, ItemDrop.ItemData item)
        {
            return !LockedHere(item, __instance);
        }

        /// <summary>
        /// Blocks picking up or moving the service item in the inventory window.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.HigherThanNormal + 300)]
        static bool InventoryGui_OnSelectedItem(ItemDrop.ItemData item) { return !LockedHere(item, Player.m_localPlayer); }

        /// While a trade is open, right-clicking an item in the bags offers all of it.
        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.HigherThanNormal + 300)]
        static bool InventoryGui_OnRightClickItem(ItemDrop.ItemData item)
        {
            Player me = Player.m_localPlayer;
            // Outside an open trade, right-click falls through to the game's own handling.
            if (!IsOpen || item == null || me == null || !me.GetInventory().ContainsItem(item)) return true;
            string why = Offer(item, item.m_stack);
            if (why != null) Show(why);
            // Always swallowed once handled, even when the offer was refused.
            return false;
        }

        /// <summary>
        /// Amount is at most the stack at offer time. The stack may shrink later, which Part and
        /// Check account for.
        /// </summary>
        public class Entry
        {
            public ItemDrop.ItemData Item;
            public int Amount;
        }
    }
}
