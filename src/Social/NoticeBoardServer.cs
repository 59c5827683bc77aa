/*
 * Runs a server-side request board where a player posts a wanted quantity of a material with
 * copper held up front, and another player hands that material in to claim the copper. Bind
 * creates the settings. Tick registers the RPC on each new routed-RPC instance, loads the current
 * world's saved requests, and every 30 seconds returns the pay on requests past their expiry.
 * Incoming requests go through RPC_Request and EscrowRequests.Run into Handle, which dispatches to
 * Post, Fill or Cancel. Every change to the shared _store is saved at once, and the copper and
 * goods move only as mail.
 */
using BepInEx.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Progression;
using ValheimMMO.Server;

namespace ValheimMMO.Social
{
    /// <summary>
    /// Camp notice boards: "I need 60 stone, I'll pay 3 gold." The poster puts the pay and
    /// a posting fee in the open (those copper are a TRUE loss); the goods and the pay pass
    /// through the server and are never in the poster's hand while the goods change
    /// hands. The goods go to the poster's mailbox, the pay to the filler's.
    ///
    /// Off by default (PRIVATE TEST): boards are closed and nothing can be posted or
    /// filled.
    /// </summary>
    public static class NoticeBoardServer
    {
        /// <summary>
        /// Shown as the sender on every mail this board delivers.
        /// </summary>
        public const string Sender = "Notice Board";
        /// <summary>
        /// Upper bound of both the MaxStacks setting's range and its clamp.
        /// </summary>
        public const int MaxStacksCeiling = 10;
        /// <summary>
        /// Post rejects any pay above this. Even with the highest 50% fee, pay plus fee stays at or
        /// below 15,000,000.
        /// </summary>
        public const long MaxPay = 10000000L;

        /// <summary>
        /// These stay null until Bind runs, and the properties below then fall back to their
        /// defaults.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _days, _fee, _stacks, _open;
        private static ConfigEntry<long> _minUnit;

        // Server state: the world's open requests, saved per world.
        private static NoticeStore _store;
        /// <summary>
        /// Name of the world the store was loaded for. Save also uses it to build the file path.
        /// </summary>
        private static string _world;
        /// <summary>
        /// The RPC instance the handler was registered on. A different instance means a new session
        /// and a fresh registration.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Time.time value before which Tick skips the expiry sweep.
        /// </summary>
        private static float _nextSweep;

        /// <summary>
        /// A fill carrying more packed stacks than this is rejected before any stack is checked.
        /// </summary>
        private const int MaxFillStacks = 30;       // a drop can't carry a fortress
        /// <summary>
        /// Caps both the stored duplicate-post tokens and the MaxOpen setting.
        /// </summary>
        private const int MaxTokens = 200;

        // The last time each sender asked for the list.
        private static readonly Dictionary<string, float> LastAsk = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Bind must run before the settings take effect. Until then every property returns its
        /// default, and On is false.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "NoticeBoards", "Enabled", false,
                "Camp notice boards: players post requests for materials with the pay held, others fill them. Off: the boards are closed and nothing can be posted or filled; open requests wait (and still run out and refund)");
            _days = ServerConfig.Bind(config, "NoticeBoards", "Days", 3,
                "How many days a request stays on the board before it runs out and the pay is mailed back", new AcceptableValueRange<int>(1, 14));
            _fee = ServerConfig.Bind(config, "NoticeBoards", "FeePercent", 5,
                "The posting fee, a percent of the pay on top of it, at least 1 copper (a gold sink; never returned)",
                new AcceptableValueRange<int>(0, 50));
            // This entry has no range. MinPayPerUnit floors it at 1.
            _minUnit = ServerConfig.Bind(config, "NoticeBoards", "MinPayPerUnit", 10L,
                "The lowest pay per piece of material in copper, so the board can't be used to hand gold over");
            _stacks = ServerConfig.Bind(config, "NoticeBoards", "MaxStacks", 5,
                "The most a request can ask for, in full stacks of the material", new AcceptableValueRange<int>(1, MaxStacksCeiling));
            _open = ServerConfig.Bind(config, "NoticeBoards", "MaxOpen", 60,
                "The most open requests on the whole board", new AcceptableValueRange<int>(1, MaxTokens));
        }

        public static bool On => _enabled != null && _enabled.Value;
        /// <summary>
        /// Clamped to the same ranges as the config entries, with the defaults used when Bind has
        /// not run.
        /// </summary>
        public static int Days => UnityEngine.Mathf.Clamp(_days?.Value ?? 3, 1, 14);
        public static int FeePercent => UnityEngine.Mathf.Clamp(_fee?.Value ?? 5, 0, 50);
        /// <summary>
        /// Zero or a negative setting becomes 1 copper per piece.
        /// </summary>
        public static long MinPayPerUnit => Math.Max(1L, _minUnit?.Value ?? 10L);
        public static int MaxStacks => UnityEngine.Mathf.Clamp(_stacks?.Value ?? 5, 1, MaxStacksCeiling);
        public static int MaxOpen => UnityEngine.Mathf.Clamp(_open?.Value ?? 60, 1, MaxTokens);

        /// <summary>
        /// Every RPC entry point and test helper checks this first. It needs a server, a loaded
        /// store and an active mail server.
        /// </summary>
        public static bool Active => ZNet.instance != null && ZNet.instance.IsServer() && _store != null && MailServer.Active;
        public static NoticeStore Store => _store;

        /// <summary>
        /// Expiries are set to Now plus Days*86400, so this clock is treated as seconds.
        /// </summary>
        private static long Now => ServerPlayers.Now;

        /// <summary>
        /// The fee uses integer division with a 1-copper floor. At 5%, a pay of 300 gives 15, and a
        /// pay of 10 gives 0, raised to 1. At 0% there is no fee.
        /// </summary>
        public static long FeeFor(long pay) => FeePercent > 0 ? Math.Max(1L, pay * FeePercent / 100L) : 0L;

        /// <summary>
        /// For example, a stack size of 50 with MaxStacks 5 allows 250. A stack size of 0 or less
        /// counts as 1.
        /// </summary>
        public static int MaxAmountFor(int stackSize) => Math.Max(1, stackSize) * MaxStacks;

        public static void Tick()
        {
            // Does nothing off the server. Once ZNet is gone, the state is dropped so the next
            // session loads and registers again.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                if (ZNet.instance == null) { _store = null; _world = null; _registeredOn = null; }
                return;
            }
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string>("ValheimMMO_NoticeReq", RPC_Request);
            }
            string world = ZNet.instance.GetWorldName();
            // Without a world name or active mail no store is loaded, and nothing below runs.
            if (string.IsNullOrEmpty(world) || !MailServer.Active)
            {
                return;
            }
            // A world change reloads the requests from that world's file.
            if (_world != world)
            {
                _world = world;
                _store = JsonStore.Load<NoticeStore>(JsonStore.PathFor("notices", world), "Notice boards");
                Plugin.Log.LogInfo($"Notice boards: {_store.Requests.Count} open request(s) loaded for world {world}");
            }
            // The sweep runs at most once per 30 seconds of game time.
            if (UnityEngine.Time.time < _nextSweep)
            {
                return;
            }
            _nextSweep = UnityEngine.Time.time + 30f;
            ExpireDue();
        }

        /// <summary>
        /// Writes the whole store, and does nothing when no world is loaded.
        /// </summary>
        private static void Save()
        {
            if (_store != null && _world != null)
            {
                JsonStore.Save(JsonStore.PathFor("notices", _world), _store);
            }
        }

        /// <summary>
        /// Sends a text to the named player on the board's message RPC.
        /// </summary>
        private static void Tell(string name, string text) => ServerPlayers.Send(name, "ValheimMMO_NoticeMsg", text);

        // ----- the item: a plain material, nothing special on it ---------------

        /// <summary>The item to ask for, or null with the reason: real materials only, no
        /// gear, nothing from past tiers (guardians and rares would be fillable for a
        /// lump of copper).</summary>
        internal static ItemDrop.ItemData Requestable(string prefab, out string error)
        {
            // Default reason for an empty, oversized or unknown prefab name.
            error = "Pick a material.";
            if (string.IsNullOrEmpty(prefab) || prefab.Length > 64 || ObjectDB.instance == null)
            {
                return null;
            }
            UnityEngine.GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return null;
            }
            ItemDrop.ItemData item = drop.m_itemData;
            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material)
            {
                error = "Only materials can be asked for here.";
                return null;
            }
            // Tiers at or above the count of open zones are refused. With 3 open zones, only tiers
            // 0 to 2 can be asked for.
            if (ProgressionGuard.TierOf(item) >= OpenZones.Count)
            {
                error = "Pick a material you know.";
                return null;
            }
            error = null;
            return item;
        }

        /// <summary>
        /// Falls back to the prefab name, or "Material", when localizing throws.
        /// </summary>
        private static string NameOf(ItemDrop.ItemData item)
        {
            try { return Localization.instance.Localize(item.m_shared.m_name); }
            catch { return item.m_dropPrefab != null ? item.m_dropPrefab.name : "Material"; }
        }

        /// <summary>
        /// Null when no character has this name. Fill then skips its same-account check.
        /// </summary>
        private static string AccountOf(string name)
        {
            return CharacterServer.ByName(name)?.Account;
        }

        /// <summary>
        /// SecondsLeft never goes below 0. Mine marks the viewer's own request.
        /// </summary>
        private static NoticeView View(NoticeRequest r, string viewer) => new NoticeView
        {
            Id = r.Id, Pay = r.Pay, SecondsLeft = Math.Max(0L, r.Expires - Now), Poster = r.Poster,
            Prefab = r.Prefab, Name = r.Name, Amount = r.Amount,
            Mine = ServerPlayers.Same(r.Poster, viewer),
        };

        /// <summary>
        /// Sent only to a name that has a peer. The list holds unexpired requests, soonest expiry
        /// first. When the board is off, the settings are still sent with an empty list.
        /// </summary>
        private static void Push(string name)
        {
            if (string.IsNullOrEmpty(name) || ServerPlayers.PeerOf(name) == 0L)
            {
                return;
            }
            NoticeList list = new NoticeList
            {
                On = On,
                FeePercent = FeePercent,
                MinPayPerUnit = MinPayPerUnit,
                MaxAmountStacks = MaxStacks,
                Requests = On
                    ? _store.Requests.Where(r => r.Expires > Now).OrderBy(r => r.Expires).Select(r => View(r, name)).ToArray()
                    : new NoticeView[0],
            };
            ServerPlayers.Send(name, "ValheimMMO_NoticeList", JsonConvert.SerializeObject(list));
        }

        // ----- the RPC (server) ------------------------------------------------

        private static void RPC_Request(long sender, string op, string arg)
        {
            // Requests are dropped silently while inactive or from an unknown sender.
            if (!Active)
            {
                return;
            }
            string me = ServerPlayers.NameOf(sender);
            if (string.IsNullOrEmpty(me))
            {
                return;
            }
            JObject args;
            // An argument over 20000 characters is treated as an empty object rather than parsed.
            // A parse failure is reported to the player.
            try { args = string.IsNullOrEmpty(arg) || arg.Length > 20000 ? new JObject() : JObject.Parse(arg); }
            catch (Exception e) { Tell(me, "Notice board error: " + e.Message); return; }

            // While off, any escrow named by EscrowId (0 when absent) is ended with the closed
            // message before the player is told.
            if (!On)
            {
                EscrowLedger.End(sender, (long?)args["EscrowId"] ?? 0L, true, FeatureSwitches.Off("The notice board"));
                Tell(me, FeatureSwitches.Off("The notice board"));
                return;
            }
            // Only "list" is throttled: at most once per 0.5 seconds per name, with names matched
            // case-insensitively.
            if (op == "list")
            {
                if (LastAsk.TryGetValue(me, out float t) && UnityEngine.Time.time - t < 0.5f)
                {
                    return; // asked again too soon
                }
                LastAsk[me] = UnityEngine.Time.time;
            }
            // Active is checked again when the handler actually runs, because the store or mail
            // can be gone by then.
            EscrowRequests.Run(sender, me, "Notice board", op, args,
                (who, o, a, escrow) => Active ? Handle(who, o, a, escrow) : "The notice board is closed.", Tell);
        }

        /// <summary>
        /// Returns the message for the player, or null when the reply is the pushed list. PostAs
        /// and FillAs also call it directly. GM characters are refused and the refusal is reported
        /// to GmServer.
        /// </summary>
        internal static string Handle(string me, string op, JObject a, Escrow escrow)
        {
            if (!On)
            {
                return FeatureSwitches.Off("The notice board");
            }
            if (CharacterServer.IsGmName(me)) { GmServer.Refused("noticeboard", me, op); return "GM characters can't use the notice board."; }
            switch (op)
            {
                case "list":
                    Push(me);
                    return null;
                case "post":
                    return Post(me, a, escrow);
                case "fill":
                    return Fill(me, a, escrow);
                case "cancel":
                    return Cancel(me, a);
                default:
                    return $"Unknown notice board command '{op}'.";
            }
        }

        private static string Post(string me, JObject a, Escrow escrow)
        {
            // A post carries copper only. Any escrowed item rejects it.
            if (escrow.Items.Count != 0)
            {
                return "Post a request with money only.";
            }
            string prefab = (string)a["Prefab"];
            ItemDrop.ItemData item = Requestable(prefab, out string why);
            if (item == null)
            {
                return why;
            }
            // Missing values become 0, which then fails the range checks below.
            int amount = (int?)a["Amount"] ?? 0;
            long pay = (long?)a["Pay"] ?? 0L;
            int max = MaxAmountFor(item.m_shared.m_maxStackSize);
            if (amount < 1 || amount > max)
            {
                return $"Ask for 1 to {max}.";
            }
            if (pay < 1L || pay > MaxPay)
            {
                return "Set the pay.";
            }
            // For example, asking for 60 pieces at 10 copper each needs a pay of at least 600.
            if (pay < MinPayPerUnit * amount)
            {
                return $"The pay is at least {Economy.Format(MinPayPerUnit)} for each piece.";
            }
            long fee = FeeFor(pay);
            // The held copper must match exactly. A pay of 600 at 5% needs 630.
            if (escrow.Gold != pay + fee)
            {
                return $"The pay and the posting fee come to {Economy.Format(pay + fee)}.";
            }
            // Name plus client id marks a post already accepted. A repeated send with the same id
            // is refused, and a client id of 0 skips this check.
            string token = me + "|" + escrow.ClientId;
            if (escrow.ClientId != 0L && _store.Tokens.Contains(token))
            {
                return "That request is already on the board.";
            }
            // Only unexpired requests count toward the cap. Expired ones wait for the sweep.
            if (_store.Requests.Count(r => r.Expires > Now) >= MaxOpen)
            {
                return "The board is full. Try again later.";
            }
            // This check counts expired-but-unswept requests too, so a poster waits for the sweep
            // before posting again.
            if (_store.Requests.Any(r => ServerPlayers.Same(r.Poster, me)))
            {
                return "You already have a request on the board.";
            }
            // Set only after every check has passed, so each earlier return leaves the escrow
            // unkept.
            escrow.Kept = true;
            // Ids come from the store's counter. A 3-day setting puts Expires 259200 seconds after
            // Now.
            NoticeRequest r2 = new NoticeRequest
            {
                Id = _store.NextId++, Poster = me, Account = AccountOf(me),
                Prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : prefab,
                Name = NameOf(item), Amount = amount, Pay = pay, Fee = fee,
                Created = Now, Expires = Now + Days * 86400L,
            };
            _store.Requests.Add(r2);
            // Tokens are trimmed oldest-first down to MaxTokens.
            if (escrow.ClientId != 0L)
            {
                _store.Tokens.Add(token);
                if (_store.Tokens.Count > MaxTokens)
                {
                    _store.Tokens.RemoveRange(0, _store.Tokens.Count - MaxTokens);
                }
            }
            Save();
            Plugin.Log.LogInfo($"Notice board: {me} asks {amount} x {r2.Prefab} for {pay}c (fee {fee}c), request {r2.Id}");
            Push(me);
            return $"Request posted: {amount} {r2.Name} for {Economy.Format(pay)}.";
        }

        private static string Fill(string me, JObject a, Escrow escrow)
        {
            long id = (long?)a["Id"] ?? 0L;
            // An expired request counts as gone here even before the sweep removes it.
            NoticeRequest r = _store.Requests.FirstOrDefault(x => x.Id == id && x.Expires > Now);
            if (r == null)
            {
                return "That request has been filled or has run out. Your items are mailed back.";
            }
            if (ServerPlayers.Same(r.Poster, me))
            {
                return "You can't fill your own request.";
            }
            string account = AccountOf(me);
            // Refused only when the filler has a known account that matches the one saved with the
            // request.
            if (!string.IsNullOrEmpty(account) && string.Equals(account, r.Account, StringComparison.Ordinal))
            {
                return "You can't fill a request from your own account.";
            }
            if (escrow.Gold != 0L)
            {
                return "Fill a request with the material only.";
            }
            if (escrow.Items.Count < 1 || escrow.Items.Count > MaxFillStacks)
            {
                return "Hand in the material.";
            }
            // Count and re-check every stack against the plain key.
            string key = EscrowItems.Key(r.Prefab, 1);
            List<StoredItem> goods = new List<StoredItem>();
            long total = 0L;
            foreach (string p in escrow.Items)
            {
                if (!EscrowItems.OfPacked(p, out string k, out int stack) || k != key)
                {
                    return "That is not the material asked for (plain, with nothing special on it).";
                }
                StoredItem s = StoredItem.Describe(p, out string reason);
                if (s == null)
                {
                    return reason ?? "That item can't be traded.";
                }
                if (s.Type != "Material")
                {
                    return "That is not a material.";
                }
                total += stack;
                goods.Add(s);
            }
            // The stack sizes must add up exactly. For a request of 60, stacks of 50 and 10 pass,
            // while 50 and 20 are refused.
            if (total != r.Amount)
            {
                return $"The request is for exactly {r.Amount}.";
            }
            // The request is removed and saved before any mail goes out, so a second fill of the
            // same id finds nothing.
            escrow.Kept = true;
            _store.Requests.Remove(r);
            Save();
            long pay = r.Pay;
            // The pay: the poster's copper, in the filler's own mail.
            MailServer.Deliver(me, Sender, $"Notice board: {r.Amount} {r.Name} for {r.Poster}",
                $"You filled {r.Poster}'s request for {r.Amount} {r.Name}. The pay is attached.",
                pay, null, 0L, true, $"nb-pay-{r.Id}");
            // The goods: a drop holds four stacks, so a bigger fill travels in several.
            int nth = 0;
            // Mail goes out in groups of four stacks. Ten stacks become three mails titled (1),
            // (2) and (3), and four or fewer become a single untitled-number mail.
            for (int at = 0; at < goods.Count; at += 4)
            {
                MailServer.Deliver(r.Poster, Sender,
                    $"Notice board: {r.Amount} {r.Name} from {me}" + (goods.Count > 4 ? $" ({++nth})" : ""),
                    $"{me} filled your request for {r.Amount} {r.Name}.",
                    0L, goods.Skip(at).Take(4).ToList(), 0L, true, $"nb-goods-{r.Id}-{at}");
            }
            Tell(r.Poster, $"{me} filled your request for {r.Amount} {r.Name}. It is in your mail.");
            // Both players get a refreshed list.
            Push(me);
            Push(r.Poster);
            Plugin.Log.LogInfo($"Notice board: {me} filled request {r.Id} ({r.Amount} x {r.Prefab}) for {r.Poster}, {pay}c");
            return $"You filled {r.Poster}'s request. {Economy.Format(pay)} is in your mail.";
        }

        private static string Cancel(string me, JObject a)
        {
            long id = (long?)a["Id"] ?? 0L;
            // There is no expiry check here, so a poster can take down an expired request before
            // the sweep does.
            NoticeRequest r = _store.Requests.FirstOrDefault(x => x.Id == id);
            if (r == null)
            {
                return "That request is gone.";
            }
            if (!ServerPlayers.Same(r.Poster, me))
            {
                return "That is not your request.";
            }
            Refund(r, "cancelled", "You took your request down. The pay is returned; the posting fee is kept.");
            Push(me);
            return "Request cancelled. The pay is in your mail.";
        }

        /// <summary>
        /// Removes and saves first, then mails back only the pay. The fee is never returned. Cancel
        /// and the sweep both use this.
        /// </summary>
        private static void Refund(NoticeRequest r, string how, string body)
        {
            _store.Requests.Remove(r);
            Save();
            MailServer.Deliver(r.Poster, Sender, "Notice board: request " + how,
                $"{r.Amount} {r.Name}. {body}",
                r.Pay, null, 0L, true, $"nb-refund-{r.Id}");
        }

        /// <summary>The 30-second sweep: due requests evaporate, the pay goes back.</summary>
        private static void ExpireDue()
        {
            if (_store == null)
            {
                return;
            }
            long now = Now;
            // The due requests are copied to a list, because Refund removes each one from Requests
            // during the loop.
            List<NoticeRequest> due = _store.Requests.Where(r => r.Expires <= now).ToList();
            foreach (NoticeRequest r in due)
            {
                Refund(r, "ran out", "Nobody filled it in time. The pay is returned; the posting fee is kept.");
                Tell(r.Poster, $"Your request for {r.Amount} {r.Name} ran out. The pay is in your mail.");
                Push(r.Poster);
            }
            if (due.Count > 0)
            {
                Plugin.Log.LogInfo($"Notice board: {due.Count} request(s) ran out");
            }
        }

        // ----- GM & QA helpers -------------------------------------------------

        /// <summary>QA: end a request's life now (0: every open one) and sweep.</summary>
        internal static int ForceExpire(long id)
        {
            // Id 0 targets every request. The targets' expiry is moved into the past and the sweep
            // then refunds them. Returns how many were hit.
            if (_store == null)
            {
                return 0;
            }
            List<NoticeRequest> hit = _store.Requests.Where(r => id == 0L || r.Id == id).ToList();
            foreach (NoticeRequest r in hit)
            {
                r.Expires = Now - 1L;
            }
            ExpireDue();
            return hit.Count;
        }

        internal static string PostAs(string name, string prefab, int amount, long pay, long clientId)
        {
            if (!Active)
            {
                return "Notice board not active.";
            }
            JObject a = new JObject { ["Prefab"] = prefab, ["Amount"] = amount, ["Pay"] = pay };
            // The escrow is built with exactly the pay plus fee, so only the other post checks can
            // refuse it.
            Escrow escrow = new Escrow { Owner = name, Gold = pay + FeeFor(pay), ClientId = clientId, Verified = true };
            string note = Handle(name, "post", a, escrow);
            // Whatever Handle decided, this helper's escrow ends up marked kept.
            if (!escrow.Kept)
            {
                escrow.Kept = true;
            }
            return note ?? "ok";
        }

        internal static string FillAs(string name, long id, List<string> packed)
        {
            if (!Active)
            {
                return "Notice board not active.";
            }
            // A client id of 0 means the fill's escrow has no duplicate-post token.
            Escrow escrow = new Escrow { Owner = name, ClientId = 0L, Verified = true };
            escrow.Items.AddRange(packed);
            string note = Handle(name, "fill", new JObject { ["Id"] = id }, escrow);
            if (!escrow.Kept)
            {
                escrow.Kept = true;
            }
            return note ?? "ok";
        }

        /// <summary>
        /// Only non-null arguments are written, and only once Bind has run. The written values
        /// still pass through the clamping properties.
        /// </summary>
        internal static void TestSet(bool? on, int? days, int? fee, long? minUnit, int? stacks, int? open)
        {
            if (on != null && _enabled != null)
            {
                _enabled.Value = on.Value;
            }
            if (days != null && _days != null)
            {
                _days.Value = days.Value;
            }
            if (fee != null && _fee != null)
            {
                _fee.Value = fee.Value;
            }
            if (minUnit != null && _minUnit != null)
            {
                _minUnit.Value = minUnit.Value;
            }
            if (stacks != null && _stacks != null)
            {
                _stacks.Value = stacks.Value;
            }
            if (open != null && _open != null)
            {
                _open.Value = open.Value;
            }
        }

        /// <summary>
        /// Snapshot of the settings and the open requests. Expires here is seconds remaining and
        /// goes negative for unswept requests. Requests is null when no store is loaded.
        /// </summary>
        public static object State() => new
        {
            On, Active, Days, FeePercent, MinPayPerUnit, MaxStacks, MaxOpen,
            Requests = _store?.Requests.Select(r => new
            {
                r.Id, r.Poster, r.Account, r.Prefab, r.Name, r.Amount, r.Pay, r.Fee,
                Expires = r.Expires - Now,
            }).ToArray(),
            Tokens = _store?.Tokens.Count ?? 0,
        };
    }
}
