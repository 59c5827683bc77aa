/*
 * Keeps each character's bank for the current world in memory, reads it from and writes it to one
 * JSON file per world, and answers the bank requests that clients send over a routed RPC. Tick
 * registers the request handler on each new RPC instance and loads the world's banks; RPC_Request
 * works out the character and account, refuses the request when the bank is switched off, the
 * character is a GM or the bank is bound to another account, moves the bank onto bag slots when it
 * can, and then passes the request to Handle. Handle checks each operation against a copy of the
 * items or against the current price. It then either commits at once (for the host, or when
 * nothing has to be collected) or holds the payment or items in escrow, and commits or refunds in
 * the escrow callbacks. Waiting and RowWaiting record what is pending per character, so later
 * requests are checked on top of it or refused, and each change bumps Seq and Updated and rewrites
 * the whole file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimMMO.Bank
{
    // Layout 0 is rows, 1 is bag slots; a bag sits in row 2 (Y) at its slot
    // (X), and there are 6 bag slots at most.
    public static class BankServer
    {
        /// <summary>
        /// Cells per row. View sends it, and TestSeedBags uses it to turn a fill spot's index into
        /// X and Y.
        /// </summary>
        public const int Width = 8;
        public const int StartRows = 3;
        /// <summary>
        /// buyrow asks for PriceOfRow(Rows + 1), so with 3 starting rows the first row bought is
        /// row 4 (10000) and the last is row 8 (1000000), both inside RowPrice.
        /// </summary>
        public const int MaxRows = 8;
        // The price of each row, by the row number: every new row costs more
        // than the last.
        static readonly long[] RowPrice = { 0, 0, 0, 0, 10000, 50000, 150000, 400000, 1000000 };

        // Biggest request accepted.
        const int MaxRequestLength = 1 << 18;
        /// <summary>
        /// Replace makes Json.NET build new collections instead of adding to ones a constructor
        /// already filled, so list defaults in the read types are not doubled.
        /// </summary>
        static readonly JsonSerializerSettings ReadSettings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
        // Banks keyed by character name. Two accounts using the same name
        // would share one: refused on the second account instead
        // (BankAccount.Owner).
        static Dictionary<string, BankAccount> _banks;
        /// <summary>
        /// Name of the world whose banks are in _banks. Tick reloads when the server's world name
        /// differs from it, and Save writes to its file.
        /// </summary>
        static string _world;
        /// <summary>
        /// The RPC instance the request handler is registered on. When a new instance appears, Tick
        /// registers again, once on that instance.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        // Characters with batches waiting on the escrow.
        static readonly Dictionary<string, List<BankBatch>> Waiting = new Dictionary<string, List<BankBatch>>(StringComparer.OrdinalIgnoreCase);
        // Characters with a payment waiting: one payment at a time.
        static readonly HashSet<string> RowWaiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // When each character last moved money (TooSoon): at most one
        // request per character per second. Restarting the server resets it.
        static readonly Dictionary<string, long> LastMoney = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        // Copper in all the banks. Zero before any bank has been read.
        public static long TotalCopper()
        {
            if (_banks == null) return 0;
            // Negative balances count as zero here, so they never lower the total.
            return _banks.Values.Sum(a => Math.Max(0L, a.Copper));
        }

        // One character's copper in the bank. Zero before any bank has been
        // read.
        public static long CopperOf(string name)
        {
            BankAccount a;
            if (_banks == null || name == null || !_banks.TryGetValue(name, out a)) return 0;
            return Math.Max(0L, a.Copper);
        }

        /// <summary>
        /// True only on a server that has loaded its banks. Clients and a server between sessions
        /// get false.
        /// </summary>
        public static bool Active => ZNet.instance != null && ZNet.instance.IsServer() && _banks != null;
        // Every bank on the server (while Active).
        public static IEnumerable<BankAccount> All => _banks == null ? Enumerable.Empty<BankAccount>() : _banks.Values;
        // What a row costs.
        public static long PriceOfRow(int row) => row >= 0 && row < RowPrice.Length ? RowPrice[row] : 0;

        /// <summary>
        /// Does nothing off the server. Once ZNet is gone it clears all three fields, so the next
        /// session registers again and reloads even a world with the same name.
        /// </summary>
        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                if (ZNet.instance == null) { _banks = null; _world = null; _registeredOn = null; }
                return;
            }
            // Compared by reference, so a routed RPC object that is replaced gets the handler
            // registered again.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string>("ValheimMMO_BankReq", RPC_Request);
            }
            string world = ZNet.instance.GetWorldName();
            // An empty world name waits for a later tick. A changed name drops the old world's
            // banks in memory and loads the new world's banks.
            if (!string.IsNullOrEmpty(world) && _world != world) Load(world);
        }

        static string PathFor(string world)
        {
            // Each character outside letters, digits, underscore and hyphen becomes an underscore,
            // e.g. "My World!" gives bank_My_World_.json.
            string safe = Regex.Replace(world, @"[^A-Za-z0-9_\-]", "_");
            return System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), "bank_" + safe + ".json");
        }

        // A bank file that won't read is copied aside and the banks start
        // over.
        static void Load(string world)
        {
            _world = world;
            string path = PathFor(world);
            List<BankAccount> read;
            // A null result from the loader becomes an empty list.
            try { read = Core.AtomicFile.Load(path, "BankServer", s => JsonConvert.DeserializeObject<List<BankAccount>>(s, ReadSettings)) ?? new List<BankAccount>(); }
            catch (Exception e) { Plugin.Log.LogError("Bank: could not read " + path + ": " + e.Message); System.IO.File.Copy(path, path + ".bad", true); read = new List<BankAccount>(); }
            _banks = new Dictionary<string, BankAccount>(StringComparer.OrdinalIgnoreCase);
            // Entries without a name are dropped. Names are compared without case, so of two
            // entries differing only in case the later one wins.
            foreach (BankAccount a in read.Where(a => !string.IsNullOrEmpty(a.Name))) _banks[a.Name] = a;
            Plugin.Log.LogInfo(string.Format("Bank: {0} accounts loaded for world {1}", _banks.Count, world));
        }

        static void Save()
        {
            if (_banks == null || _world == null) return;
            string path = PathFor(_world);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            // Accounts are written sorted by name, so the file keeps a stable order. Every change
            // rewrites all accounts of the world.
            Core.AtomicFile.WriteAllText(path, JsonConvert.SerializeObject(_banks.Values.OrderBy(a => a.Name).ToList(), Formatting.Indented));
        }

        /// <summary>
        /// Unix seconds. Used for Updated, for seeding Seq and for the one-per-second check in
        /// TooSoon.
        /// </summary>
        static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        static string NameOf(long sender)
        {
            // A request from the host's own game carries the local UID, so its name comes from the
            // local profile, not from a peer.
            if (sender == ZNet.GetUID()) return Game.instance?.GetPlayerProfile()?.GetName();
            // Null for an unknown peer. RPC_Request then drops the request without a reply.
            return ZNet.instance.GetPeer(sender)?.m_playerName;
        }

        // The account a peer is on, by its socket's host name; null for the
        // host's own game.
        static string AccountOf(long sender)
        {
            if (sender == ZNet.GetUID()) return null; // asked from the host's own game
            // Any failure reading the socket gives null, which RPC_Request treats like the host:
            // no owner check.
            try { return ZNet.instance.GetPeer(sender)?.m_socket?.GetHostName(); }
            catch { return null; }
        }

        public static BankAccount Account(string name)
        {
            if (_banks == null || string.IsNullOrEmpty(name)) return null;
            BankAccount a;
            // A missing account is created on first use. Its layout follows the BankBags switch at
            // that moment. Seq is seeded from the clock modulo 100,000,000, so it fits an int with
            // room to grow.
            if (!_banks.TryGetValue(name, out a)) _banks[name] = a = new BankAccount { Name = name, Updated = Now, Layout = Social.FeatureSwitches.BankBags ? (int)BankLayout.Bags : (int)BankLayout.Flat, Seq = (int)(Now % 100000000L) };
            return a;
        }

        // The bag slot prices, parsed from the setting (BankBags.ParsePrices)
        // again whenever its text changes.
        static string _pricesText;
        /// <summary>
        /// Re-parses only when the setting's text differs from the last text seen. A reason from
        /// the parser is logged, and _prices takes whatever ParsePrices returned.
        /// </summary>
        public static long[] SocketPrices
        {
            get
            {
                string text = Social.FeatureSwitches.BankSocketPrices;
                if (text != _pricesText) { _pricesText = text; _prices = BankBags.ParsePrices(text, out string why); if (why != null) Plugin.Log.LogWarning("Bank: [Bank] BagSlotPrices " + why + "; using the defaults"); }
                return _prices;
            }
        }
        /// <summary>
        /// Used until SocketPrices is first read.
        /// </summary>
        static long[] _prices = BankBags.DefaultPrices;

        /// <summary>
        /// What a client sees of an account. NextRowPrice is set only on the rows layout with rows
        /// still to buy (e.g. Rows 3 gives RowPrice[4] = 10000), NextSocketPrice only on the bags
        /// layout, and items come sorted by Y then X.
        /// </summary>
        public static BankView View(BankAccount a) => new BankView {
            Rows = a.Rows,
            MaxRows = MaxRows,
            Width = Width,
            Seq = a.Seq,
            NextRowPrice = a.Layout == (int)BankLayout.Flat && a.Rows < MaxRows ? PriceOfRow(a.Rows + 1) : 0,
            Layout = a.Layout,
            Sockets = a.Sockets,
            MaxSockets = 6,
            Copper = a.Copper,
            SocketPrices = SocketPrices,
            NextSocketPrice = a.Layout == (int)BankLayout.Bags ? BankBags.NextPrice(SocketPrices, a.Sockets) : 0,
            Items = a.Items.OrderBy(i => i.Y).ThenBy(i => i.X).ToList(),
        };

        // ---- Moving a character between worlds ---------------------------
        // Export only ever copies: the world keeps its own bank.
        public static BankAccount TransferExport(string name)
        {
            BankAccount a;
            if (_banks == null || name == null || !_banks.TryGetValue(name, out a)) return null;
            // A copy, not the account itself, so later changes here don't
            // change the export.
            return JsonConvert.DeserializeObject<BankAccount>(JsonConvert.SerializeObject(a), ReadSettings);
        }

        // Stores a transferred account under the given name, never the
        // export's own, with its fields clamped to states that exist.
        public static void TransferImport(string name, string account, BankAccount bank)
        {
            // Does nothing before the banks are loaded or without a name or an account.
            if (_banks == null || string.IsNullOrEmpty(name) || bank == null) return;
            bank.Name = name;
            bank.Owner = account ?? ""; // an empty owner becomes the first account that asks
            // Rows are clamped to 3..8, e.g. 12 becomes 8 and 1 becomes 3.
            bank.Rows = Math.Max(StartRows, Math.Min(MaxRows, bank.Rows));
            // Any layout value other than Bags becomes Flat.
            bank.Layout = bank.Layout == (int)BankLayout.Bags ? (int)BankLayout.Bags : (int)BankLayout.Flat;
            bank.Sockets = Math.Max(0, Math.Min(6, bank.Sockets));
            bank.Updated = Now;
            // Seq moves on, so the imported bank reads as a new state. The import replaces any
            // account already stored under this name.
            bank.Seq++;
            _banks[name] = bank;
            Save();
        }

        // The host's cleanup: takes items out of a bank and gives bag slots
        // back (down to `sockets`); a dry run only reports. Returns null, or
        // why it couldn't be done.
        public static string Correct(string name, int? sockets, Dictionary<string, int> remove, bool dry, out object report)
        {
            report = null;
            BankAccount a;
            // An unknown name is not an error: null comes back and report stays null.
            if (_banks == null || name == null || !_banks.TryGetValue(name, out a)) return null;
            // Refuses while an escrow batch or a payment of this character is pending, since the
            // callback would apply to items or slots changed under it.
            if ((Waiting.TryGetValue(a.Name, out List<BankBatch> pending) && pending.Count > 0) || RowWaiting.Contains(a.Name)) return "The bank has a move waiting: try again in a moment.";
            // what is there now
            var before = a.Items.GroupBy(i => i.Prefab).ToDictionary(g => g.Key, g => g.Sum(i => i.Stack));
            // keep can only give slots back, never add: with 4 slots, asking 6 keeps 4, and asking
            // 1 keeps 1, so slots 1 to 3 must be empty.
            int keep = sockets.HasValue ? Math.Max(0, Math.Min(a.Sockets, sockets.Value)) : a.Sockets;
            // a bag slot given back must be empty
            if (a.Items.Any(i => i.Y == 2 && i.X >= keep && i.X < a.Sockets)) return "A socket to take back holds a bag: take the bag out first.";
            // take stacks one by one, bags spared
            var taken = new SortedDictionary<string, int>();
            // The first pass only counts, so a dry run reports what the real run would take.
            // Asking for more than is stored counts only what is there.
            foreach (var kv in remove ?? new Dictionary<string, int>())
            {
                int left = kv.Value;
                // ToList snapshots the matching stacks. Y != 2 leaves bags in their slots
                // untouched.
                foreach (BankItem st in a.Items.Where(i => i.Prefab == kv.Key && i.Y != 2).ToList())
                {
                    if (left <= 0) break;
                    int gave = Math.Min(left, st.Stack);
                    left -= gave;
                    taken[kv.Key] = (taken.TryGetValue(kv.Key, out int t) ? t : 0) + gave;
                }
            }
            // The report is built from the state before any change, so in a real run it shows the
            // counts before removal.
            report = new { grant = before, sockets = a.Sockets, keep = keep, copper = a.Copper, taken = taken, dry = dry };
            if (dry) return null;
            // The second pass walks the same stacks in the same order, now lowering each stack and
            // removing stacks that reach zero.
            foreach (var kv in remove ?? new Dictionary<string, int>())
            {
                int left = kv.Value;
                foreach (BankItem st in a.Items.Where(i => i.Prefab == kv.Key && i.Y != 2).ToList())
                {
                    if (left <= 0) break;
                    int gave = Math.Min(left, st.Stack);
                    left -= gave;
                    st.Stack -= gave;
                    if (st.Stack <= 0) a.Items.Remove(st);
                }
            }
            // Seq and Updated move on and the file is saved only on a real run.
            a.Sockets = keep;
            a.Updated = Now;
            a.Seq++;
            Save();
            return null;
        }

        public static bool Reset(string name)
        {
            // False when the banks are not loaded or there was no such account. The next request
            // by that name creates a fresh account through Account.
            if (_banks == null || name == null || !_banks.Remove(name)) return false;
            Save();
            return true;
        }

        // The host-only smoke test's rows case: one character's bank put
        // on the rows layout with the given items.
        public static bool TestSeedRows(string name, int rows, List<BankItem> items)
        {
            if (_banks == null || string.IsNullOrEmpty(name)) return false;
            // Replaces any existing account outright. Rows are clamped to 3..8 like an import.
            _banks[name] = new BankAccount { Name = name, Updated = Now, Layout = (int)BankLayout.Flat, Seq = (int)(Now % 100000000L), Rows = Math.Max(StartRows, Math.Min(MaxRows, rows)), Items = items };
            Save();
            return true;
        }

        // The host-only smoke test's bags cases: a bag in each of the first
        // bag slots (bagSlots gives each one's size), then `fill` items
        // spread over the 16 home cells and the bags' cells in order.
        public static bool TestSeedBags(string name, int sockets, int[] bagSlots, int fill)
        {
            if (_banks == null || string.IsNullOrEmpty(name)) return false;
            var items = new List<BankItem>();
            // Bag prefab names come from each size as two digits. At most six bags are placed,
            // each at Y 2 in its slot.
            for (int s = 0; s < bagSlots.Length && s < 6; s++)
                items.Add(new BankItem { Prefab = "MMO_Bag" + bagSlots[s].ToString("00"), Stack = 1, Quality = 1, X = s, Y = 2 });
            // the fill's spots: the 16 home cells, then every bag's cells in
            // order
            var spots = new List<int>();
            // Home cells 0..15 are two rows of Width 8, i.e. Y 0 and Y 1.
            for (int k = 0; k < 16; k++) spots.Add(k);
            for (int s = 0; s < bagSlots.Length; s++)
                for (int k = 0; k < bagSlots[s]; k++) spots.Add(1000 * (s + 1) + k);
            for (int k = 0; k < fill && k < spots.Count; k++)
            {
                int p = spots[k];
                // Traced: 2010 gives X = 10 % 8 = 2 and Y = RegionY(1) + 10 / 8 = RegionY(1) + 1.
                // Home spot 11 gives X 3, Y 1.
                int x = p >= 1000 ? p % 1000 % Width : p % Width;
                int y = p >= 1000 ? BankBags.RegionY(p / 1000 - 1) + p % 1000 / Width : p / Width;
                // Prefabs cycle Wood, Stone, Flint, with stacks 1 to 20 repeating.
                items.Add(new BankItem { Prefab = k % 3 == 0 ? "Wood" : k % 3 == 1 ? "Stone" : "Flint", Stack = 1 + k % 20, Quality = 1, X = x, Y = y });
            }
            // Sockets is taken as given, whatever the number of bags placed.
            _banks[name] = new BankAccount { Name = name, Updated = Now, Layout = (int)BankLayout.Bags, Sockets = sockets, Items = items, Seq = (int)(Now % 100000000L) };
            Save();
            return true;
        }

        /// <summary>
        /// Sends the result, then the full view when an account is given. Refusals made before an
        /// account is known send only the result.
        /// </summary>
        static void Reply(long peer, BankResult result, BankAccount a)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "ValheimMMO_BankResult", new object[] { JsonConvert.SerializeObject(result) });
            if (a != null) ZRoutedRpc.instance.InvokeRoutedRPC(peer, "ValheimMMO_BankState", new object[] { JsonConvert.SerializeObject(View(a)) });
        }

        static void RPC_Request(long sender, string op, string arg)
        {
            // Before the banks are loaded a request gets no reply at all.
            if (_banks == null) return;
            string name = NameOf(sender);
            if (string.IsNullOrEmpty(name)) return;
            // With the bank switched off, the request's Id is still read where the op has one, so
            // the client can match the refusal. A parse failure leaves it 0.
            if (!Social.FeatureSwitches.Bank)
            {
                int id = 0;
                try { if (op == "apply") id = JsonConvert.DeserializeObject<BankBatch>(arg ?? "")?.Id ?? 0; else if (op == "buyrow") id = JsonConvert.DeserializeObject<BankRowRequest>(arg ?? "")?.Id ?? 0; else if (op == "buysocket") id = JsonConvert.DeserializeObject<BankSocketRequest>(arg ?? "")?.Id ?? 0; else if (op == "deposit" || op == "withdraw") id = JsonConvert.DeserializeObject<BankCopperRequest>(arg ?? "")?.Id ?? 0; } catch (Exception) { }
                Reply(sender, new BankResult { Op = op, Id = id, Ok = false, Message = Social.FeatureSwitches.Off("The bank") }, null);
                return;
            }
            if (Server.CharacterServer.IsGmName(name)) { Server.GmServer.Refused("bank", name, op); Reply(sender, new BankResult { Op = op, Ok = false, Message = "GM characters can't use the bank." }, null); return; }
            BankAccount a = Account(name);
            string acct = AccountOf(sender);
            // An empty acct (the host, or an unreadable socket) skips the owner check entirely.
            if (!string.IsNullOrEmpty(acct))
            {
                if (string.IsNullOrEmpty(a.Owner)) a.Owner = acct; // the first account through keeps it
                else if (a.Owner != acct) { Reply(sender, new BankResult { Op = op, Ok = false, Message = "This bank belongs to another account's character with your name." }, null); return; }
            }
            BankResult result;
            // The size check runs before Migrate and Handle. Any exception from either is logged
            // and returned as a failed result.
            try { if ((arg ?? "").Length > MaxRequestLength) result = new BankResult { Op = op, Ok = false, Message = "Bank request too large." }; else { Migrate(a); result = Handle(sender, a, op, arg ?? ""); } }
            catch (Exception e) { Plugin.Log.LogError(e); result = new BankResult { Op = op, Ok = false, Message = "Bank error: " + e.Message }; }
            // A null result means an escrow hold is pending and its callback sends the reply.
            if (result != null) Reply(sender, result, a);
        }

        static List<BankBatch> WaitingFor(string name)
        {
            List<BankBatch> list;
            // The list is kept in Waiting and shared with the escrow callbacks, which remove their
            // batch from it.
            if (!Waiting.TryGetValue(name, out list)) Waiting[name] = list = new List<BankBatch>();
            return list;
        }

        // Gives back a payment for something that couldn't be done: through
        // the delivery journal where it applies, otherwise credited to the
        // character. Returns whether the journal kept it.
        static bool Refund(string name, long copper, string key)
        {
            // The journal is tried only for a positive amount. A non-null from Give counts as
            // kept.
            if (copper > 0 && Server.DeliveryJournal.Applies(name))
            {
                if (Server.DeliveryJournal.Give(name, copper, null, "Refunded by the bank",
                        "refund:bank:" + key, null, "bags", default(UnityEngine.Vector3), false) != null)
                    return true;
            }
            // Otherwise the copper is credited straight to the character, also when the amount is
            // zero.
            Server.CharacterServer.Credit(name, copper, 0, 0);
            return false;
        }

        public static BankResult Handle(long peer, BankAccount a, string op, string arg)
        {
            // The host's own requests commit at once without the escrow.
            bool host = Server.EscrowLedger.IsHost(peer);
            switch (op)
            {
                case "open":
                    // An empty success. Reply still sends the account's view with it.
                    return new BankResult { Op = op, Ok = true };

                case "apply":
                {
                    BankBatch batch = JsonConvert.DeserializeObject<BankBatch>(arg, ReadSettings);
                    // A body that parses to null is refused. A body that fails to parse throws,
                    // and RPC_Request turns that into an error result.
                    if (batch == null) return new BankResult { Op = op, Ok = false, Message = "Bad bank request." };
                    List<BankBatch> waiting = WaitingFor(a.Name);
                    // a copy of the bank's items, with the waiting batches
                    // applied before this one
                    List<BankItem> basis = a.Items.Select(i => i.Copy(i.Stack)).ToList();
                    // Slot keys are stripped before PinOffsets and Apply see the batch.
                    Strip(batch);
                    BankBags.PinOffsets(batch, EscrowKeyOf);
                    // The results of the waiting batches are ignored here: they only move basis to
                    // the state this batch will meet.
                    foreach (BankBatch w in waiting) Apply(basis, a, w);
                    string problem = Apply(basis, a, batch);
                    if (problem != null) { Plugin.Log.LogWarning("Bank: refused a change for " + a.Name + ": " + problem); return new BankResult { Op = op, Id = batch.Id, Ok = false, Message = problem }; }
                    // Stored stacks count up and withdrawn stacks count down per escrow key, e.g.
                    // storing 5 Wood and withdrawing 2 of the same key gives +3.
                    var withdrawn = ClaimOf(batch);
                    // A positive count means items must first be collected from the player.
                    bool gaps = withdrawn.Items.Any(kv => kv.Value > 0);
                    // Commits now for the host, or when nothing must be collected and nothing
                    // waits. What leaves the bank is still passed to Hold, without callbacks.
                    if (host || (!gaps && waiting.Count == 0)) { Commit(a, batch); if (!host && !withdrawn.Empty) Server.EscrowLedger.Hold(peer, "bank withdraw", withdrawn, null, null); return new BankResult { Op = op, Id = batch.Id, Ok = true }; }
                    // Added before Hold, so later batches are checked on top of this one while it
                    // waits.
                    waiting.Add(batch);
                    // On success the batch is re-checked against the live items. If it no longer
                    // fits, the rarity counts of the reversed batch are credited back and a
                    // failure is sent; otherwise it commits. On failure it is removed from
                    // waiting, with a reply only when a reason is given.
                    string held = Server.EscrowLedger.Hold(peer, "bank store", withdrawn,
                        () => { waiting.Remove(batch); if (Apply(a.Items.Select(i => i.Copy(i.Stack)).ToList(), a, batch) != null) { var back = BankBags.NetWithdrawnByRarity(new BankBatch { Withdraw = batch.Store, Store = batch.Withdraw }, EscrowKeyOf, RarityOf); int n, f2; Server.CharacterServer.Credit(a.Name, 0, back.TryGetValue(2, out n) ? n : 0, back.TryGetValue(3, out f2) ? f2 : 0); Reply(peer, new BankResult { Op = op, Id = batch.Id, Ok = false, Message = "The bank changed meanwhile; try again." }, a); } else { Commit(a, batch); Reply(peer, new BankResult { Op = op, Id = batch.Id, Ok = true }, a); } },
                        why => { waiting.Remove(batch); if (why != null) Reply(peer, new BankResult { Op = op, Id = batch.Id, Ok = false, Message = why }, a); });
                    if (held == null) return null; // reply comes from the hold
                    // Hold refused at once, so the batch never waits.
                    waiting.Remove(batch);
                    return new BankResult { Op = op, Id = batch.Id, Ok = false, Message = held };
                }

                case "buyrow":
                {
                    var req = JsonConvert.DeserializeObject<BankRowRequest>(arg) ?? new BankRowRequest();
                    if (a.Layout != (int)BankLayout.Flat) return new BankResult { Op = op, Id = req.Id, Ok = false, Message = "Your bank has bag slots, not rows." };
                    if (a.Rows >= MaxRows) return new BankResult { Op = op, Id = req.Id, Ok = false, Message = "Your bank has all its rows." };
                    long price = PriceOfRow(a.Rows + 1);
                    // The client must quote the current row count and price, e.g. with 4 rows Rows
                    // 4 and Price 50000. Any pending payment also refuses.
                    if (req.Rows != a.Rows || req.Price != price || RowWaiting.Contains(a.Name)) return new BankResult { Op = op, Id = req.Id, Ok = false, Message = "The price has changed; try again." };
                    // The host, or a free row, is bought without the escrow.
                    if (host || price <= 0) return BuyRow(a, req, price);
                    // Marks a payment as pending until one of the callbacks clears it.
                    RowWaiting.Add(a.Name);
                    // The rows are checked again when the gold arrives. If none are left, the
                    // price is refunded under a key built from op and request Id.
                    string held = Server.EscrowLedger.Hold(peer, "bank row", new Server.EscrowClaim { Gold = price },
                        () => { RowWaiting.Remove(a.Name); var res = a.Rows < MaxRows ? BuyRow(a, req, price) : null; if (res == null) { res = new BankResult { Op = op, Id = req.Id, Ok = false, Message = "Your bank has all its rows." }; res.Refunded = Refund(a.Name, price, op + ":" + req.Id); } Reply(peer, res, a); },
                        why => { RowWaiting.Remove(a.Name); if (why != null) Reply(peer, new BankResult { Op = op, Id = req.Id, Ok = false, Message = why }, a); });
                    if (held == null) return null;
                    RowWaiting.Remove(a.Name);
                    return new BankResult { Op = op, Id = req.Id, Ok = false, Message = held };
                }

                case "deposit":
                {
                    var req = JsonConvert.DeserializeObject<BankCopperRequest>(arg) ?? new BankCopperRequest();
                    // CheckDeposit decides on the balance now and the amount asked.
                    string why = BankBags.CheckDeposit(a.Copper, req.Amount);
                    if (why == null && RowWaiting.Contains(a.Name)) why = "Wait for your last payment to finish.";
                    // at most one money request per second (LastMoney)
                    if (why == null && TooSoon(a.Name)) why = "Slow down a little.";
                    if (why != null) return new BankResult { Op = op, Id = req.Id, Ok = false, Message = why };
                    long amount = req.Amount;
                    // the host pays without the escrow
                    if (host) return Deposited(a, req.Id, amount);
                    RowWaiting.Add(a.Name);
                    // The balance may have changed while the gold was held, so CheckDeposit runs
                    // again. A refusal refunds the amount.
                    string held = Server.EscrowLedger.Hold(peer, "bank money", new Server.EscrowClaim { Gold = amount },
                        () => { RowWaiting.Remove(a.Name); var res = BankBags.CheckDeposit(a.Copper, amount) == null ? Deposited(a, req.Id, amount) : null; if (res == null) { res = new BankResult { Op = op, Id = req.Id, Ok = false, Message = "The bank can't keep that much money." }; res.Refunded = Refund(a.Name, amount, op + ":" + req.Id); } Reply(peer, res, a); },
                        why2 => { RowWaiting.Remove(a.Name); if (why2 != null) Reply(peer, new BankResult { Op = op, Id = req.Id, Ok = false, Message = why2 }, a); });
                    if (held == null) return null;
                    RowWaiting.Remove(a.Name);
                    return new BankResult { Op = op, Id = req.Id, Ok = false, Message = held };
                }

                case "withdraw":
                {
                    var req = JsonConvert.DeserializeObject<BankCopperRequest>(arg) ?? new BankCopperRequest();
                    string problem = BankBags.CheckWithdraw(a.Copper, req.Amount);
                    // Payouts go by mail, so a withdrawal is refused while the mailbox service is
                    // down.
                    if (problem == null && !Social.MailServer.Active) problem = "The bank can't pay out right now.";
                    if (problem == null && TooSoon(a.Name)) problem = "Slow down a little.";
                    if (problem != null) return new BankResult { Op = op, Id = req.Id, Ok = false, Message = problem };
                    // The copper goes to the character's mailbox, not into
                    // their inventory.
                    Social.MailServer.Give(a.Name, req.Amount, new List<string>(), "Money from your bank",
                        string.Format("bankout:{0}:{1}:{2}:{3}:{4}", a.Name, a.Seq, a.Updated, a.Copper, req.Amount), "bank");
                    // Subtracted after the mail has been given.
                    a.Copper -= req.Amount;
                    a.Seq++;
                    a.Updated = Now;
                    Save();
                    Plugin.Log.LogInfo("Bank: " + a.Name + " took " + Currency.Economy.Format(req.Amount) + " out; " + Currency.Economy.Format(a.Copper) + " left");
                    return new BankResult { Op = op, Id = req.Id, Ok = true, Price = req.Amount, Message = "You took " + Currency.Economy.Format(req.Amount) + " out of the bank." };
                }

                case "buysocket":
                {
                    var req = JsonConvert.DeserializeObject<BankSocketRequest>(arg) ?? new BankSocketRequest();
                    if (a.Layout != (int)BankLayout.Bags) return new BankResult { Op = op, Id = req.Id, Ok = false, Message = "Your bank has rows, not bag slots." };
                    // Six bag slots at most, matching MaxSockets in View.
                    if (a.Sockets >= 6) return new BankResult { Op = op, Id = req.Id, Ok = false, Message = "Your bank has all its bag slots." };
                    long price = BankBags.NextPrice(SocketPrices, a.Sockets);
                    // The client must quote the current slot count as Socket and its price, e.g.
                    // with 2 slots Socket 2 and NextPrice(SocketPrices, 2).
                    if (req.Socket != a.Sockets || req.Price != price || RowWaiting.Contains(a.Name)) return new BankResult { Op = op, Id = req.Id, Ok = false, Message = "The price has changed; try again." };
                    if (host || price <= 0) return BuySocket(a, req, price);
                    RowWaiting.Add(a.Name);
                    // On payment the slot count is checked again. Full slots refund the price.
                    string held = Server.EscrowLedger.Hold(peer, "bank bag slot", new Server.EscrowClaim { Gold = price },
                        () => { RowWaiting.Remove(a.Name); var res = a.Sockets < 6 ? BuySocket(a, req, price) : null; if (res == null) { res = new BankResult { Op = op, Id = req.Id, Ok = false, Message = "Your bank has all its bag slots." }; res.Refunded = Refund(a.Name, price, op + ":" + req.Id); } Reply(peer, res, a); },
                        why => { RowWaiting.Remove(a.Name); if (why != null) Reply(peer, new BankResult { Op = op, Id = req.Id, Ok = false, Message = why }, a); });
                    if (held == null) return null;
                    RowWaiting.Remove(a.Name);
                    return new BankResult { Op = op, Id = req.Id, Ok = false, Message = held };
                }

                default:
                    return new BankResult { Op = op, Ok = false, Message = "Unknown bank request '" + op + "'." };
            }
        }

        // Returns whether this request is too close to the last one and
        // records it as the last one when it isn't: a refused request
        // writes nothing.
        static bool TooSoon(string name)
        {
            long now = Now;
            long last;
            // Whole seconds: with the last request at 100, another at 100 is refused and one at
            // 101 is allowed.
            if (LastMoney.TryGetValue(name, out last) && now - last < 1) return true;
            LastMoney[name] = now;
            return false;
        }

        static BankResult Deposited(BankAccount a, int id, long amount)
        {
            // Seq and Updated move on and the file is saved with each deposit, the same as the
            // purchases below.
            a.Copper += amount;
            a.Seq++;
            a.Updated = Now;
            Save();
            Plugin.Log.LogInfo("Bank: " + a.Name + " put in " + Currency.Economy.Format(amount) + "; " + Currency.Economy.Format(a.Copper) + " in the bank");
            return new BankResult { Op = "deposit", Id = id, Ok = true, Price = amount, Message = "You put " + Currency.Economy.Format(amount) + " into the bank." };
        }

        static BankResult BuySocket(BankAccount a, BankSocketRequest req, long price)
        {
            a.Sockets++;
            a.Seq++;
            a.Updated = Now;
            Save();
            // The message shows the new count, e.g. going from 2 slots to 3 reports slot 3.
            return new BankResult { Op = "buysocket", Id = req.Id, Ok = true, Price = price, Message = string.Format("Bank bag slot {0} bought for {1}.", a.Sockets, Currency.Economy.Format(price)) };
        }

        static BankResult BuyRow(BankAccount a, BankRowRequest req, long price)
        {
            a.Rows++;
            a.Seq++;
            a.Updated = Now;
            Save();
            // The message shows the new count, e.g. going from 3 rows to 4 reports row 4.
            return new BankResult { Op = "buyrow", Id = req.Id, Ok = true, Price = price, Message = string.Format("Bank row {0} bought for {1}.", a.Rows, Currency.Economy.Format(price)) };
        }

        static string EscrowKeyOf(BankItem i) => Server.EscrowItems.Key(i.Prefab, i.Quality, i.Data);

        /// <summary>
        /// Reads the ValheimMMO.Rarity data entry as an int. Missing data or a non-number gives 0.
        /// </summary>
        static int RarityOf(BankItem i) => i.Data != null && i.Data.TryGetValue("ValheimMMO.Rarity", out string r) && int.TryParse(r, out int v) ? v : 0;

        static Server.EscrowClaim ClaimOf(BankBatch batch)
        {
            var claim = new Server.EscrowClaim();
            // Stored stacks count up and withdrawn stacks count down, under the same keys
            // EscrowKeyOf gives.
            foreach (BankItem i in batch.Store) claim.Add(Server.EscrowItems.Key(i.Prefab, i.Quality, i.Data), i.Stack);
            foreach (BankItem i in batch.Withdraw) claim.Add(Server.EscrowItems.Key(i.Prefab, i.Quality, i.Data), -i.Stack);
            return claim;
        }

        static void Commit(BankAccount a, BankBatch batch)
        {
            // An empty batch changes nothing: no Seq bump and no save.
            if (batch.Empty) return;
            var items = a.Items.Select(i => i.Copy(i.Stack)).ToList();
            // Applied to a copy and swapped in only on success. A failing apply leaves the bank as
            // it was and returns quietly.
            if (Apply(items, a, batch) != null) return;
            a.Items = items;
            // Credit what really left the bank, by rarity
            var left = BankBags.NetWithdrawnByRarity(batch, EscrowKeyOf, RarityOf);
            // Only rarity levels 2 and 3 are credited. Other levels are left out.
            int l2, l3; l2 = left.TryGetValue(2, out l2) ? l2 : 0; l3 = left.TryGetValue(3, out l3) ? l3 : 0;
            if (l2 > 0 || l3 > 0) Server.CharacterServer.Credit(a.Name, 0, l2, l3);
            a.Seq++;
            a.Updated = Now;
            Save();
        }

        // Caller-supplied holding-slot keys never reach a stored item.
        static void Strip(BankBatch batch)
        {
            // The keys are copied with ToList before removal, so the dictionary isn't changed
            // while it is being enumerated.
            foreach (BankItem i in batch.Store) if (i.Data != null) foreach (string k in i.Data.Keys.Where(Server.EscrowItems.IsSlotKey).ToList()) i.Data.Remove(k);
        }

        // ---- The move from rows to bag slots ----------------------------
        // The layouts live in BankBags; this binds them to the server's
        // stack limits, its files and the mailbox.

        static string Apply(List<BankItem> items, BankAccount a, BankBatch batch) => BankBags.Apply(items, a.Layout, a.Rows, a.Sockets, a.Name, batch, MaxStack);

        // Brings a bank onto the bag layout: what doesn't fit is mailed to
        // the character. True when something changed.
        public static bool Migrate(BankAccount a)
        {
            // Only flat banks move, and only while the BankBags switch is on.
            if (a == null || a.Layout == (int)BankLayout.Bags || !Social.FeatureSwitches.BankBags) return false;
            // not while anything of this character's is waiting
            if (WaitingFor(a.Name).Count > 0 || RowWaiting.Contains(a.Name)) return false;
            BankBags.MigrationPlan plan = PlanFor(a);
            // A null plan leaves the bank as it is.
            if (plan == null) return false;
            if (plan.Error != null) // the bank stays as it is: logged, and tried again on the next request
            {
                Plugin.Log.LogError("Bank: migration of " + a.Name + " refused, the bank stays as it is: " + plan.Error);
                return false;
            }
            // the mail first: without the mailbox the migration waits
            if (plan.Overflow.Count > 0 && !MailOverflow(a, plan)) return false;
            // Runs only after any overflow has been mailed, so items never vanish from both the
            // bank and the mail.
            BankBags.ApplyMigration(a, plan);
            a.Updated = Now;
            Save();
            Plugin.Log.LogInfo("Bank: migrated " + a.Name + ": " + plan.Summary());
            foreach (string why in plan.Notes) Plugin.Log.LogInfo("Bank: migration of " + a.Name + ": " + why);
            return true;
        }

        public static BankBags.MigrationPlan PlanFor(BankAccount a)
        {
            if (a == null || a.Layout == (int)BankLayout.Bags) return null;
            // A real MMO_Bag08 item describes the free bag. Without the item database there is
            // none, and the plan carries an error, so the migration is tried again later.
            var bag = ObjectDB.instance != null ? Loot.ItemCodec.NewItem("MMO_Bag08", 1, 1) : null;
            if (bag == null) return new BankBags.MigrationPlan { Rows = a.Rows, Error = "the item database isn't ready (no MMO_Bag08)" };
            // The bag item's position is zeroed before it goes to the planner.
            BankItem cell = BankItem.From(bag); cell.X = cell.Y = 0;
            BankBags.MigrationPlan plan = BankBags.PlanMigration(a, cell);
            // An overflow item that can't be turned back into a game item stops the whole
            // migration, since it could not be mailed.
            if (plan != null && plan.Error == null) foreach (BankItem o in plan.Overflow) if (o.ToItem() == null) { plan.Error = o.Prefab + " has no item here and can't be mailed"; break; }
            return plan;
        }

        // Mails the overflow to the character, split into mails of at most
        // MailServer.MaxItems items. Waits (returns false) while the mail
        // service isn't up.
        static bool MailOverflow(BankAccount a, BankBags.MigrationPlan plan)
        {
            if (!Social.MailServer.Active) { Plugin.Log.LogWarning("Bank: migration of " + a.Name + " waits: the mailbox isn't open yet"); return false; }
            var stored = plan.Overflow.Select(o =>
            {
                // Each overflow item is packed for the mail. When Describe can't read the package
                // back, a plain StoredItem with the prefab and stack is used instead.
                string packed = Social.StoredItem.Pack(o.ToItem());
                Social.StoredItem si = Social.StoredItem.Describe(packed, out _, false);
                if (si == null) si = new Social.StoredItem { Data = packed, Prefab = o.Prefab, Name = "Item", Stack = o.Stack, Quality = 1 };
                return si;
            }).ToList();
            string note = "Your bank now has bag slots: you got a free bag for each row you had. " +
                "These items had no place in it and come back to you here.";
            // identifies this migration's mails by owner, name, seq and time
            string photo = (string.IsNullOrEmpty(a.Owner) ? a.Name : a.Owner + ":" + a.Name) + ":" + a.Seq + ":" + a.Updated;
            // Traced with a MaxItems of 10 and 25 items: mails 0, 1 and 2 carry 10, 10 and 5. Each
            // mail's key ends in its index.
            for (int i = 0; i * Social.MailServer.MaxItems < stored.Count; i++)
                Social.MailServer.Deliver(a.Name, "Postmaster", "Your bank was remade", note, 0,
                    stored.Skip(i * Social.MailServer.MaxItems).Take(Social.MailServer.MaxItems).ToList(), 0, true,
                    string.Format("bankbags:{0}:{1}", photo, i));
            return true;
        }

        // int.MaxValue before the item database is up, 0 for an unknown
        // item.
        static int MaxStack(string prefab)
        {
            // Without the item database no limit is applied.
            if (ObjectDB.instance == null) return int.MaxValue;
            GameObject p = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop d = p != null ? p.GetComponent<ItemDrop>() : null;
            // A known item always allows at least 1 per stack.
            return d == null ? 0 : Mathf.Max(1, d.m_itemData.m_shared.m_maxStackSize);
        }
    }
}
