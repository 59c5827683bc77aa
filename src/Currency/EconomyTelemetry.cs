using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValheimMMO.Core;
using ValheimMMO.Server;
using Newtonsoft.Json;

namespace ValheimMMO.Currency
{
    /// <summary>
    /// Daily tallies of the money that enters (faucets) and leaves (sinks) the economy,
    /// kept per world in one JSON file with one row per day. Clients batch their counts
    /// and send them to the server once a minute; the server samples the money supply
    /// every ten minutes and writes the file every five minutes and when the world closes.
    /// </summary>
    public static class EconomyTelemetry
    {
        public class Day
        {
            [JsonProperty("day")] public string DayText;
            [JsonProperty("faucets")] public Dictionary<string, long> FaucetSums = new Dictionary<string, long>();
            [JsonProperty("sinks")] public Dictionary<string, long> SinkSums = new Dictionary<string, long>();
            [JsonProperty("capSeconds")] public long CapSeconds;
            [JsonProperty("capEarned")] public long CapEarned;
            [JsonProperty("capPlayers")] public List<string> CapPlayers = new List<string>();
            /// <summary>The money supply, sampled - wallets, banks, auctions, mail and guild halls. -1 until the first sample that day.</summary>
            [JsonProperty("supply")] public long Supply = -1;
            /// <summary>The part of the supply held by non-GM characters who played within
            /// the last <see cref="ActiveDays"/> days. -1 until the first sample that day.</summary>
            [JsonProperty("activeSupply")] public long ActiveSupply = -1;
            [JsonProperty("refused")] public int Refused;
        }

        public class Store
        {
            [JsonProperty("days")] public List<Day> Days = new List<Day>();
        }

        /// <summary>How many day rows the file keeps.</summary>
        public const int KeepDays = 60;
        /// <summary>The window, in days, that decides which characters count as active.</summary>
        public const int ActiveDays = 30;
        public static readonly HashSet<string> Faucets = new HashSet<string> {
            "coin", "coinDrop", "beastTrash", "gearSale", "fishSale", "otherSale", "valuableSale",
            "quest", "xpGold", "dungeon", "raid", "worldEvent", "wreckage", "oceanFind", "sailRace", "bounty", "guildQuest", "gm", "other"
        };

        public static readonly HashSet<string> Sinks = new HashSet<string> {
            "repair", "trainer", "mount", "respec", "ahCut", "ahDeposit", "flight", "postage",
            "vendorBuy", "bag", "bank", "reforge", "enchant", "ward", "portal", "otherSink"
        };

        public const string TallyRpc = "ValheimMMO_EcoTally";
        private const float FlushEvery = 60f;
        private const float SaveEvery = 300f;
        private static string _world;
        private static Store _store = new Store();
        private static readonly Dictionary<string, long> Pending = new Dictionary<string, long>();
        private static float _nextFlush, _nextSave, _nextSupply;
        private static bool _dirty;
        private static ZRoutedRpc _registeredOn;

        private static string Today => DateTime.UtcNow.ToString("yyyy-MM-dd");
        private static string PathOf(string world) => Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO", "economy_" + world + ".json");
        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        // ---- the counters -----------------------------------------------------

        /// <summary>Count copper a category moved. On the server it goes straight into
        /// today's row; on a client it is held until the next batch is sent.</summary>
        public static void Count(string category, long copper, string character = null)
        {
            // Non-positive amounts, empty categories and counting while telemetry is off are
            // dropped here, so the tallies only ever grow. A name in neither set is booked as
            // "other".
            if (copper <= 0 || string.IsNullOrEmpty(category) || !EconomyLevers.Telemetry) return;
            if (!Faucets.Contains(category) && !Sinks.Contains(category)) category = Faucets.Contains(category) ? category : "other";
            if (IsServer) { Add(category, copper, character); return; }
            // The lock is needed because the client swaps this dictionary out in SendPending.
            // Repeat counts in one category add up into a single entry per batch.
            lock (Pending) Pending[category] = (Pending.TryGetValue(category, out var c) ? c : 0) + copper;
        }

        private static Day Current()
        {
            // Switches to the current world's file first, so a row is never added to another
            // world's store.
            Load();
            var day = Today;
            var row = _store.Days.LastOrDefault();
            if (row == null || row.DayText != day)
            {
                row = new Day { DayText = day };
                _store.Days.Add(row);
                // Drops the oldest rows so at most KeepDays remain, with today's row last.
                if (_store.Days.Count > KeepDays) _store.Days.RemoveRange(0, _store.Days.Count - KeepDays);
                _dirty = true;
            }
            return row;
        }

        private static void Add(string category, long copper, string character)
        {
            var day = Current();
            // Anything not in Sinks goes to the faucet side.
            var sums = Sinks.Contains(category) ? day.SinkSums : day.FaucetSums;
            sums[category] = (sums.TryGetValue(category, out var s) ? s : 0) + copper;
            if (character != null && Faucets.Contains(category))
            {
                var record = CharacterServer.ByName(character);
                // A missing character record counts as level 0 and adds nothing to the cap totals.
                if ((record?.Level ?? 0) >= KeepDays)
                {
                    day.CapEarned += copper;
                    if (!day.CapPlayers.Contains(character)) day.CapPlayers.Add(character);
                }
            }
            _dirty = true;
        }

        /// <summary>Called when a character is saved: a character at the level cap adds its
        /// played seconds to today's row and its name to the cap players.</summary>
        public static void OnGoodSave(string character, int level, long playedSeconds)
        {
            if (!IsServer || !EconomyLevers.Telemetry || level < KeepDays || playedSeconds <= 0) return;
            var day = Current();
            day.CapSeconds += playedSeconds;
            if (!day.CapPlayers.Contains(character)) day.CapPlayers.Add(character);
            _dirty = true;
        }

        /// <summary>The largest single amount a client may report: eight hours of earnings at the cap.</summary>
        public static long Ceiling => Economy.Hour(KeepDays) * 8;

        private static void RPC_Tally(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            var name = CharacterServer.CharacterOf(sender);
            if (string.IsNullOrEmpty(name)) return;
            // Reads at most 64 entries from one packet. A zero or negative count reads none.
            var n = Math.Min(64, pkg.ReadInt());
            for (var i = 0; i < n; i++)
            {
                var category = pkg.ReadString();
                var copper = pkg.ReadLong();
                // Each entry is checked on its own, so one bad entry does not cost the valid ones
                // beside it.
                if ((!Faucets.Contains(category) && !Sinks.Contains(category)) || copper <= 0 || copper > Ceiling)
                {
                    Current().Refused++;        // a bad client corrupts nothing and unbalances nothing
                    _dirty = true;
                    continue;
                }
                Add(category, copper, name);
            }
        }

        public static void Tick()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                // the world closed: flush what was counted, and let the next world register its own RPC again
                if (ZNet.instance == null) { _registeredOn = null; Flush(); _world = null; }
                return;
            }
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;           // ZRoutedRpc is replaced on reconnect
                _registeredOn.Register<ZPackage>(TallyRpc, RPC_Tally);
            }
            // The next-time fields start at zero, so the first tick after start flushes, samples
            // and saves at once.
            var t = UnityEngine.Time.time;
            if (!IsServer)
            {
                if (t < _nextFlush) return;
                _nextFlush = t + FlushEvery;
                SendPending();
                return;
            }
            if (t >= _nextSupply)
            {
                // The money supply is sampled every ten minutes. Each sample overwrites today's
                // values, so the row keeps the last sample of the day.
                _nextSupply = t + 600f;
                try
                {
                    var s = MoneySupply();
                    Current().Supply = s.Total;
                    Current().ActiveSupply = s.ActiveTotal;
                    _dirty = true;
                }
                catch (Exception e) { Plugin.Log.LogWarning("Economy telemetry: " + e.Message); }
            }
            if (t >= _nextSave) { _nextSave = t + SaveEvery; Flush(); }
        }

        /// <summary>One packet with everything this client counted since the last one, then
        /// the pending dictionary is emptied. An empty dictionary sends nothing at all.</summary>
        public static void SendPending()
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null || IsServer) return;
            KeyValuePair<string, long>[] batch;
            // Copying and clearing under one lock means counts made while the packet is built go
            // into the next batch and are neither lost nor sent twice.
            lock (Pending) { batch = Pending.ToArray(); Pending.Clear(); }
            if (batch.Length == 0) return;
            var pkg = new ZPackage();
            pkg.Write(batch.Length);
            foreach (var kv in batch) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            // Sent to uid 0 when there is no server peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer()?.m_uid ?? 0, TallyRpc, pkg);
        }

        /// <summary>A copy of the counts this client has not sent yet.</summary>
        public static Dictionary<string, long> PendingSums()
        {
            lock (Pending) return new Dictionary<string, long>(Pending);
        }

        // ---- supply ------------------------------------------------------------

        public class Supply
        {
            /// <summary>Wallets + banks + auction + mail + guild halls.</summary>
            public long Wallets, Banks, Auction, Mail, Guilds, Total;
            public int Characters;
            public long MedianWallet;
            /// <summary>The same sweep limited to non-GM characters who played within the last
            /// <see cref="ActiveDays"/> days; auction, mail and guild money are added whole.</summary>
            public long ActiveWallets, ActiveBanks, ActiveTotal;
            public int ActiveCharacters;
        }

        /// <summary>Every non-GM character ever saved, plus banks, auctions, mail and guild halls.</summary>
        public static Supply MoneySupply()
        {
            var s = new Supply();
            // The active window is 30 * 86400 = 2,592,000 seconds before now.
            var since = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ActiveDays * 86400L;
            // A character counts as active when LastPlayed is at or after the cutoff.
            foreach (var r in CharacterServer.All.Where(r => !r.Gm && !(r.LastPlayed < since)))
            {
                s.ActiveCharacters++;
                // Negative wallets count as zero in every sum.
                s.ActiveWallets += Math.Max(0, r.Gold);
                s.ActiveBanks += Bank.BankServer.CopperOf(r.Name);
            }
            var wallets = CharacterServer.All.Where(r => !r.Gm).Select(r => Math.Max(0, r.Gold)).ToList();
            s.Characters = wallets.Count;
            s.Wallets = wallets.Sum();
            wallets.Sort();
            // With an even count this takes the upper middle value: [1, 5, 9, 20] gives 9.
            s.MedianWallet = wallets.Count == 0 ? 0 : wallets[wallets.Count / 2];
            s.Banks = Bank.BankServer.TotalCopper();
            var auction = Social.AuctionServer.Store;
            // A lot's bid counts only once someone has bid. The deposit always counts.
            if (auction != null) s.Auction = auction.Auctions.Sum(x => (string.IsNullOrEmpty(x.Bidder) ? 0 : x.Bid) + x.Deposit);
            var mail = Social.MailServer.Store;
            if (mail != null) s.Mail = mail.Mails.Sum(x => Math.Max(0, x.Gold));
            s.Guilds = Guilds.GuildServer.All.Sum(g => Math.Max(0, g.Hall?.Gold ?? 0));
            s.Total = s.Wallets + s.Banks + s.Auction + s.Mail + s.Guilds;
            // Auction, mail and guild money have no owner filter, so they go into the active total
            // in full.
            s.ActiveTotal = s.ActiveWallets + s.ActiveBanks + s.Auction + s.Mail + s.Guilds;
            return s;
        }

        public class Inflation
        {
            public double? PctPerWeek;
            public int Days;
            public string From = "none";
        }

        /// <summary>Weekly growth of the active supply. With two sampled rows at least a day
        /// apart it compares the first and last of the span; otherwise it falls back to the
        /// week's net flow over the active supply.</summary>
        public static Inflation ActiveInflation(Supply supply = null, long? weekNet = null, int weekDays = 0, int spanDays = 7)
        {
            // Rows with no sample (-1) or a zero supply are skipped, which also keeps the ratio
            // below from dividing by zero.
            var rows = _store.Days.Where(d => d.ActiveSupply > 0).ToList();
            if (rows.Count >= 2)
            {
                // Takes the row spanDays samples before the last one, or the oldest if there are
                // fewer.
                var first = rows[Math.Max(0, rows.Count - (spanDays + 1))];
                var last = rows[rows.Count - 1];
                if (DateTime.TryParse(first.DayText, out var f) && DateTime.TryParse(last.DayText, out var l))
                {
                    // The span comes from the dates, so days with no sample still widen it.
                    var span = (l - f).TotalDays;
                    if (span >= 1)
                    {
                        var days = (int)Math.Round(span);
                        return new Inflation
                        {
                            Days = days,
                            PctPerWeek = Math.Round((Math.Pow((double)last.ActiveSupply / first.ActiveSupply, 7d / days) - 1) * 100, 3),
                            From = "activeSupply",
                        };
                    }
                }
            }

            supply = supply ?? MoneySupply();
            if (weekNet == null)
            {
                // The last seven stored rows, whether or not they hold a sample.
                var week = _store.Days.Skip(Math.Max(0, _store.Days.Count - 7)).ToList();
                weekNet = week.Sum(d => Sum(d.FaucetSums) - Sum(d.SinkSums));
                weekDays = week.Count;
            }

            Inflation result = new Inflation();
            // With no active supply or no days, the result keeps PctPerWeek null and From "none".
            if (supply.ActiveTotal > 0 && weekDays > 0)
            {
                // For example, a net 50,000 over an active supply of 1,000,000 gives 5%.
                result.PctPerWeek = Math.Round(weekNet.Value * 100d / supply.ActiveTotal, 3);
                result.From = "netVelocity";
                result.Days = weekDays;
            }

            return result;
        }

        private static long Sum(Dictionary<string, long> d) => d.Values.Sum();

        // ---- the review read ---------------------------------------------------

        public static object Stats(int days = 30)
        {
            object DayView(Day d) => new
            {
                day = d.DayText, faucets = d.FaucetSums, sinks = d.SinkSums,
                totalFaucets = Sum(d.FaucetSums), totalSinks = Sum(d.SinkSums),
                net = Sum(d.FaucetSums) - Sum(d.SinkSums), supply = d.Supply, activeSupply = d.ActiveSupply,
                capHours = Math.Round(d.CapSeconds / 3600d, 2),
                capPace = d.CapSeconds > 0 ? Math.Round(d.CapEarned / 10000d / (d.CapSeconds / 3600d), 2) : 0,
                capPlayers = d.CapPlayers.Count,
                refused = d.Refused,
            };

            // Called first so the store is loaded and today's row exists before the window is
            // taken.
            var today = Current();
            var supply = MoneySupply();
            var window = _store.Days.Skip(Math.Max(0, _store.Days.Count - days)).ToList();
            var week = window.Skip(Math.Max(0, window.Count - 7)).ToList();
            var weekNet = week.Sum(d => Sum(d.FaucetSums) - Sum(d.SinkSums));
            var pctActive = supply.ActiveTotal > 0 ? weekNet * 100d / supply.ActiveTotal : 0;
            var pctTotal = supply.Total > 0 ? weekNet * 100d / supply.Total : 0;
            var infl = ActiveInflation(supply, weekNet, week.Count);
            // The sampled-supply figure is used only when it really came from two sampled rows.
            // Otherwise the net-flow percentage stands in.
            var activePct = infl.From == "activeSupply" ? infl.PctPerWeek : null;
            var weekCapSeconds = week.Sum(d => d.CapSeconds);
            var weekCapEarned = week.Sum(d => d.CapEarned);
            return new
            {
                ok = true,
                telemetry = EconomyLevers.Telemetry,
                generatedUtc = DateTime.UtcNow.ToString("o"),
                today = DayView(today),
                history = window.Select(DayView).ToArray(),
                velocity = new { basis = "active", pct = activePct ?? Math.Round(pctActive, 3), from = activePct.HasValue ? "activeSupply" : "netVelocity", basisDays = activePct.HasValue ? infl.Days : week.Count, pctBand = new[] { 0.0, 1.5 }, window = ActiveDays },
                netVelocity = new { net = weekNet, gold = weekNet / 10000d, pct = Math.Round(pctActive, 3), pctTotal = Math.Round(pctTotal, 3), band = "active", pctBand = new[] { 0.0, 1.5 }, days = week.Count },
                activeSupply = new { total = supply.ActiveTotal, gold = supply.ActiveTotal / 10000d, wallets = supply.ActiveWallets, banks = supply.ActiveBanks, auction = supply.Auction, mail = supply.Mail, guilds = supply.Guilds, players = supply.ActiveCharacters, window = ActiveDays },
                supply = new { total = supply.Total, gold = supply.Total / 10000d, wallets = supply.Wallets, banks = supply.Banks, auction = supply.Auction, mail = supply.Mail, guilds = supply.Guilds, players = supply.Characters },
                medianWallet = supply.MedianWallet,
                medianWalletGold = supply.MedianWallet / 10000d,
                capPace = weekCapSeconds > 0 ? Math.Round(weekCapEarned / 10000d / (weekCapSeconds / 3600d), 2) : 0d,
                capHoursBand = new[] { ActiveDays, 50 },
                keys = new { faucets = Faucets.OrderBy(x => x).ToArray(), sinks = Sinks.OrderBy(x => x).ToArray() },
                // the lever file as the server has it now, next to the numbers it moves
                levers = EconomyLevers.Snapshot(),
            };
        }

        /// <summary>Today's total so far for one category, faucet or sink.</summary>
        public static long TodayOf(string category)
        {
            var d = Current();
            return (d.FaucetSums.TryGetValue(category, out var f) ? f : 0) + (d.SinkSums.TryGetValue(category, out var s) ? s : 0);
        }

        // ---- persistence ---------------------------------------------------------

        private static string WorldName() => ZNet.instance != null ? ZNet.instance.GetWorldName() ?? "world" : "world";

        private static void Load()
        {
            var world = WorldName();
            // Reloads only when the world name changes.
            if (_world == world) return;
            // Writes the outgoing world's unsaved rows before the store is replaced.
            Flush();
            _world = world;
            _store = new Store();
            try
            {
                var path = PathOf(world);
                // A file that deserializes to null, or fails to read, starts the world with an
                // empty store.
                if (File.Exists(path)) _store = JsonConvert.DeserializeObject<Store>(File.ReadAllText(path)) ?? new Store();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Economy telemetry: " + e.Message); _store = new Store(); }
        }

        public static void Flush()
        {
            // Nothing is written until some change has marked the store dirty.
            if (!_dirty || _world == null) return;
            _dirty = false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PathOf(_world)));
                AtomicFile.WriteAllText(PathOf(_world), JsonConvert.SerializeObject(_store, Formatting.Indented));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Economy telemetry: " + e.Message); }
        }
    }
}
