using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Bank;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Dungeons;
using ValheimMMO.Loot;
using ValheimMMO.Quests;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.World;

namespace ValheimMMO.Guilds
{
    // The guild vault: tabbed storage shared by a guild, run by the host. A request comes from a
    // peer; the host resolves the member, its guild and account, checks the rank's rights per tab,
    // the daily caps and the waiting time of new members, and logs every change with who and when.
    // A deposit from a client is held on its escrow and committed once that confirms it.
    // Copper taken out comes from the guild treasury and arrives by mail.
    // Tabs 2-6 are bought by the Guild Master from the treasury; tabs 7 and 8 open with guild
    // levels. A disband mails the whole vault to the Guild Master (OnDisband).
    public static class GuildBankServer
    {
        public const string ReqRpc = "ValheimMMO_GuildVaultReq";
        public const string ResultRpc = "ValheimMMO_GuildVaultResult";
        public const string StateRpc = "ValheimMMO_GuildVaultState";
        public const string LogRpc = "ValheimMMO_GuildVaultLog";
        public const string RepairReqRpc = "ValheimMMO_GuildRepairReq";
        public const string RepairResultRpc = "ValheimMMO_GuildRepairResult";
        public const string RepairInfoRpc = "ValheimMMO_GuildRepairInfo";

        public const string MailFrom = "Guild vault";
        private const int MaxRequestLength = 262144;
        private const int LogPageSize = 12;
        // The most copper one transfer may move (1,000 gold).
        private const long MaxCopper = 10000000L;
        /// <summary>
        /// Replace makes Newtonsoft create collections anew, so defaults built by a constructor are
        /// not kept and appended to.
        /// </summary>
        private static readonly JsonSerializerSettings ReadSettings =
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };

        // Settings (guild vaults) — only the host's values count.
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _probationHours;
        private static ConfigEntry<string> _tabPrices, _stacksPerDay, _copperPerDay, _repairPerDay;
        // The milestone tabs 7 and 8 open at these guild levels.
        private static ConfigEntry<int> _tab7Level, _tab8Level;
        private static ConfigEntry<bool> _needSteward;
        private static ConfigEntry<float> _stewardRange;
        private static ConfigEntry<int> _logDays, _logMax;
        private static ConfigEntry<float> _requestsPerSecond;

        public static bool Enabled => _enabled != null && _enabled.Value;
        // New members wait this long before taking things out.
        public static double ProbationHours => _probationHours == null ? 72 : Math.Max(0f, _probationHours.Value);
        /// <summary>
        /// Values are clamped to 1-365 days and 50-20000 lines. Before Bind, the defaults apply.
        /// </summary>
        private static int LogDays => _logDays == null ? 90 : Mathf.Clamp(_logDays.Value, 1, 365);
        private static int LogMax => _logMax == null ? 2000 : Mathf.Clamp(_logMax.Value, 50, 20000);
        /// <summary>
        /// These lists are parsed on every read, so a config change reaches the next new or
        /// reshaped vault. An unreadable value falls back to the stock defaults.
        /// </summary>
        private static long[] TabPrices => GuildBankRules.ParseList(_tabPrices?.Value, GuildBankRules.DefaultTabPrices);
        private static long[] DefaultStacks => GuildBankRules.ParseList(_stacksPerDay?.Value, GuildBankRules.DefaultStacks);
        private static long[] DefaultCopper => GuildBankRules.ParseList(_copperPerDay?.Value, GuildBankRules.DefaultCopper);
        // Copper of guild repairs a rank may use a day.
        private static long[] DefaultRepair => GuildBankRules.ParseList(_repairPerDay?.Value, GuildBankRules.DefaultRepair);
        /// <summary>
        /// Levels are clamped to 1 through GuildPerks.MaxLevel.
        /// </summary>
        public static int Tab7Level => _tab7Level == null ? 6 : Mathf.Clamp(_tab7Level.Value, 1, GuildPerks.MaxLevel);
        public static int Tab8Level => _tab8Level == null ? 9 : Mathf.Clamp(_tab8Level.Value, 1, GuildPerks.MaxLevel);

        // The quest role of the Guild Steward who keeps the vault.
        public const string StewardRole = "guildsteward";
        private const int MaxRepairItems = 60;

        // Tests turn the distance check off here and back on when they end.
        public static bool NeedSteward = true;
        public static void TestNeedSteward(bool on) => NeedSteward = on;

        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "GuildVault", "Enabled", true,
                "The guild vault: a shared bank tab at every banker for each guild, with rank rights, " +
                "daily caps and a log. Off: what is stored stays safe and the vault is closed");
            _probationHours = ServerConfig.Bind(config, "GuildVault", "ProbationHours", 72f,
                "Hours a new member must be in the guild before taking items or copper out of the vault " +
                "(putting in is always allowed)");
            _tabPrices = ServerConfig.Bind(config, "GuildVault", "TabPrices", "10000,30000,80000,200000,500000",
                "Treasury copper for vault tabs 2 to 6, bought by the Guild Master only (100 copper = " +
                "1 silver; tab 1 is free, tabs 7 and 8 open at guild levels, see Tab7GuildLevel and " +
                "Tab8GuildLevel)");
            _stacksPerDay = ServerConfig.Bind(config, "GuildVault", "DefaultStacksPerDay", "-1,-1,10,3,0",
                "Stacks a rank may take from a tab a day in a new vault, Guild Master to Initiate " +
                "(-1 no cap, 0 none; a stack is one slot's worth, whatever its size). Officers change it per guild");
            _copperPerDay = ServerConfig.Bind(config, "GuildVault", "DefaultCopperPerDay", "-1,-1,50,0,0",
                "Copper a rank may take a day in a new vault, Guild Master to Initiate (-1 no cap, 0 none)");
            _repairPerDay = ServerConfig.Bind(config, "GuildVault", "DefaultRepairPerDay", "-1,5000,2000,500,0",
                "Copper of guild repairs a rank may use a day in a new vault, Guild Master to Initiate " +
                "(-1 no cap, 0 none). The Guild Master changes it per guild; the Guild Master himself " +
                "has no cap");
            _tab7Level = ServerConfig.Bind(config, "GuildVault", "Tab7GuildLevel", 6,
                "The guild level (1-10, from renown and guild achievements) at which vault tab 7 opens");
            _tab8Level = ServerConfig.Bind(config, "GuildVault", "Tab8GuildLevel", 9,
                "The guild level (1-10) at which vault tab 8 opens");
            _needSteward = ServerConfig.Bind(config, "GuildVault", "NeedSteward", true,
                "The vault opens only for a player in the capital, at the Guild Steward (off: anywhere, for testing)");
            _stewardRange = ServerConfig.Bind(config, "GuildVault", "StewardRange", 30f,
                "Meters from the Guild Steward in the capital inside which the vault may be opened");
            _logDays = ServerConfig.Bind(config, "GuildVault", "LogDays", 90,
                "Days the vault log keeps a line");
            _logMax = ServerConfig.Bind(config, "GuildVault", "LogLines", 2000,
                "Lines the vault log keeps per guild at most");
            _requestsPerSecond = ServerConfig.Bind(config, "GuildVault", "RequestsPerSecond", 4f,
                "Vault requests a player may send a second (a short burst of twice that is allowed)");
        }

        // One vault per guild, kept with the world.
        private static List<GuildVault> _vaults;
        private static string _world;

        // The vault file could not be read: the vault stays closed and nothing is saved over the file
        // until it loads again.
        private static bool _broken;

        private static ZRoutedRpc _registeredOn;

        /// <summary>
        /// Active only on the server and once vaults are loaded. A broken file still counts as
        /// loaded.
        /// </summary>
        public static bool Active => ZNet.instance != null && ZNet.instance.IsServer() && _vaults != null;
        public static IEnumerable<GuildVault> All => _vaults ?? Enumerable.Empty<GuildVault>();

        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                // State is dropped only once there is no ZNet at all, so the next world starts
                // fresh. A running client keeps it.
                if (ZNet.instance == null) { _vaults = null; _world = null; _registeredOn = null; Waiting.Clear(); Watching.Clear(); Buckets.Clear(); }
                return;
            }
            // A new ZRoutedRpc instance, such as after a new session, needs the handlers
            // registered again, once per instance.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string>(ReqRpc, RPC_Request);
                _registeredOn.Register<string>(RepairReqRpc, RPC_RepairRequest);
            }
            // The offset is set again on every tick, so a changed reset hour applies at once. Hour
            // 6 gives 21600 seconds.
            GuildBankRules.ResetOffset = DungeonServer.ResetHour * 3600L;
            // The guild vault refuses any item that is, or could still become, soulbound.
            GuildBankRules.DepositBlock = item => item.BoundTo != null || Binding.IsBoundData(item.Data)
                ? "Soulbound items can't go into the guild vault."
                : null;
            string world = ZNet.instance.GetWorldName();
            // The vaults load on the first tick with a world name, and again whenever that name
            // changes.
            if (!string.IsNullOrEmpty(world) && _world != world) Load(world);
        }

        private static string PathFor(string world)
        {
            // Characters other than letters, digits, '_' and '-' become '_', so "My World!"
            // becomes "guildbank_My_World_.json" inside the folder.
            string safe = Regex.Replace(world, "[^A-Za-z0-9_\\-]", "_");
            return Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), $"guildbank_{safe}.json");
        }

        private static void Load(string world)
        {
            _world = world;
            Waiting.Clear();
            Watching.Clear();
            string path = PathFor(world);
            _vaults = AtomicFile.Load(
                path, nameof(GuildBankServer),
                s => JsonConvert.DeserializeObject<List<GuildVault>>(s, ReadSettings), out bool fileBroken);
            // An unreadable file and its copies stay on disk for an admin, and the vault stays closed.
            _broken = fileBroken && _vaults == null;
            if (_broken) Plugin.Log.LogError(
                $"Guild vault: {path} and its copies could not be read; the vault stays " +
                $"closed until an admin restores it");
            // A null list becomes empty. Null entries and vaults without a guild name are dropped.
            _vaults = (_vaults ?? new List<GuildVault>()).Where(v => v != null && !string.IsNullOrEmpty(v.Guild)).ToList();
            foreach (GuildVault v in _vaults)
            {
                // Deserialized vaults may lack any collection. Each one gets an empty list so
                // later code can iterate without null checks.
                if (v.Tabs == null) v.Tabs = new List<VaultTab>();
                foreach (VaultTab t in v.Tabs) if (t.Items == null) t.Items = new List<BankItem>();
                if (v.Rights == null) v.Rights = new List<RankRights>();
                if (v.Use == null) v.Use = new Dictionary<string, VaultUse>();
                if (v.Log == null) v.Log = new List<VaultLogLine>();
                if (v.Money == null) v.Money = new List<VaultLogLine>();
                // Every tab has seven rows.
                foreach (VaultTab t in v.Tabs) t.Rows = 7;
            }
            Plugin.Log.LogInfo(
                $"Guild vault: {_vaults.Count} vaults loaded for world {world}");
        }

        private static void Save()
        {
            // A failed read holds a list that is not the world's vaults; writing it would erase the file.
            if (_vaults == null || _world == null || _broken) return;
            string path = PathFor(_world);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            AtomicFile.WriteAllText(path, JsonConvert.SerializeObject(_vaults, Formatting.Indented));
        }

        // Loads the world's vaults again once a read has failed, so a restored file can be served. Returns
        // false while it is still unreadable, which is what keeps the vault closed.
        public static bool Reload()
        {
            if (_world == null) return false;
            Load(_world);
            return !_broken;
        }

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // The guild's vault, created with the stock defaults for its rank count on the first visit.
        // Shape fits it to the guild's ranks, and the milestone tabs open the moment the guild can have them.
        public static GuildVault VaultOf(Guild g, bool create)
        {
            if (_vaults == null || g == null) return null;
            // Only a live vault matches, by creation stamp and a case-insensitive name. A new
            // guild that reuses a disbanded guild's name gets a fresh vault.
            GuildVault v = _vaults.FirstOrDefault(x => x.Disbanded == 0 && x.GuildCreated == g.Created &&
                                                       string.Equals(x.Guild, g.Name, StringComparison.OrdinalIgnoreCase));
            // Nothing is created while the file is broken, because a save would be refused anyway.
            if (v == null && create && !_broken)
            {
                v = GuildBankRules.NewVault(g.Name, g.Created, g.Ranks.Count, DefaultStacks, DefaultCopper, DefaultRepair, Now);
                _vaults.Add(v);
                Save();
            }
            if (v != null)
            {
                // Shape runs on every lookup, so a changed rank count or changed defaults reach
                // existing vaults.
                GuildBankRules.Shape(v, g.Ranks.Count, DefaultStacks, DefaultCopper, DefaultRepair);
                OpenMilestones(v, g);
            }
            return v;
        }

        // The account behind a character name: the character's own account, else the peer's socket
        // host name, else the character name itself.
        private static string AccountOf(long peer, string name)
        {
            string account = CharacterServer.ByName(name)?.Account;
            // The host's own peer is never looked up by socket. A throwing GetHostName counts as
            // no account.
            if (string.IsNullOrEmpty(account) && peer != ZNet.GetUID())
                try { account = ZNet.instance.GetPeer(peer)?.m_socket?.GetHostName(); } catch (Exception) { }
            // Fallback key, lower-cased: "Bjorn" becomes "char:bjorn". Characters without a known
            // account then keep separate daily caps.
            return !string.IsNullOrEmpty(account) ? account : "char:" + name.ToLowerInvariant();
        }

        // Who asks, as the host resolved it.
        private class Who
        {
            public long Peer;
            public string Name;
            public string Account;
            public Guild Guild;
            public GuildMember Member;
            public GuildVault Vault;
            public bool Trusted;
            public int Rank => Member.Rank;
        }

        private static Who Resolve(long peer, string name, out string why)
        {
            why = null;
            if (!Enabled) { why = FeatureSwitches.Off("The guild vault"); return null; }
            if (_vaults == null || _broken) { why = "The guild vault is closed for upkeep. Try again later."; return null; }
            // Guilds is this one's switch too.
            if (!FeatureSwitches.Guilds) { why = FeatureSwitches.Off("Guilds"); return null; }
            if (CharacterServer.IsGmName(name)) { GmServer.Refused("guild vault", name, "use"); why = "GM characters can't use the guild vault."; return null; }
            if (CharacterServer.IsVisitorName(name)) { why = "The guild vault is kept in your home realm."; return null; }
            // The host's own requests are trusted; everyone else needs a character baseline first.
            bool trusted = EscrowLedger.IsHost(peer);
            if (!trusted && CharacterServer.BaselineOf(peer) == null)
            { why = "Your character isn't ready yet. Try again in a moment."; return null; }
            Guild g = GuildServer.GuildOf(name);
            GuildMember m = g?.Find(name);
            if (m == null) { why = "You are not in a guild."; return null; }
            GuildVault v = VaultOf(g, true);
            if (v == null) { why = "The guild vault is closed for upkeep. Try again later."; return null; }
            return new Who { Peer = peer, Name = m.Name, Account = AccountOf(peer, m.Name), Guild = g, Member = m, Vault = v, Trusted = trusted };
        }

        // When the account joined the guild: the earliest join of any of its characters in the guild.
        private static long JoinedOf(Who w)
        {
            // The Guild Master does not wait.
            if (w.Member.Rank == 0 || w.Guild.Members.Any(m => m.Rank == 0 && AccountOf(0, m.Name) == w.Account))
                return 0;
            // The earliest positive join among the account's characters wins. Joined values of 0
            // or less are ignored. If an alt joined at 100 and the member at 500, the result is
            // 100.
            long first = w.Member.Joined;
            foreach (GuildMember m in w.Guild.Members)
                if (m.Joined > 0 && (first <= 0 || m.Joined < first) && AccountOf(0, m.Name) == w.Account)
                    first = m.Joined;
            return first;
        }

        // A token bucket per peer: ample for play, finite for flooding.
        private class Bucket { public float Tokens; public float Last; }
        private static readonly Dictionary<long, Bucket> Buckets = new Dictionary<long, Bucket>();
        /// <summary>
        /// A per-peer token bucket. The rate is at least 0.5 a second and the bucket holds twice
        /// the rate. A new peer starts full. At 4 a second, 8 quick requests pass, then one more
        /// each 0.25 s.
        /// </summary>
        private static bool Allow(long peer)
        {
            float rate = _requestsPerSecond != null ? Mathf.Max(0.5f, _requestsPerSecond.Value) : 4f;
            if (!Buckets.TryGetValue(peer, out Bucket b))
                Buckets[peer] = b = new Bucket { Tokens = rate * 2f, Last = Time.realtimeSinceStartup };
            float now = Time.realtimeSinceStartup;
            // realtimeSinceStartup ignores Unity's time scale, so pausing does not stall the
            // refill.
            b.Tokens = Mathf.Min(rate * 2f, b.Tokens + (now - b.Last) * rate);
            b.Last = now;
            if (b.Tokens < 1f) return false;
            b.Tokens--;
            return true;
        }

        // The tab each peer has open, by peer.
        private static readonly Dictionary<long, int> Watching = new Dictionary<long, int>();

        // Deposit batches that wait for their escrow to confirm, per vault. A later batch on the same
        // tab is checked counting every batch still waiting there.
        private class WaitingBatch { public GuildVaultBatch Batch; public long Peer; public string Name; public string Account; }
        private static readonly Dictionary<GuildVault, List<WaitingBatch>> Waiting = new Dictionary<GuildVault, List<WaitingBatch>>();
        private static List<WaitingBatch> WaitingFor(GuildVault v)
            => Waiting.TryGetValue(v, out List<WaitingBatch> l) ? l : (Waiting[v] = new List<WaitingBatch>());
        public static int WaitingCount(GuildVault v) => v != null && Waiting.TryGetValue(v, out List<WaitingBatch> l) ? l.Count : 0;
        // The batch id of an apply request (0 for anything else).
        private static int IdOf(string op, string arg)
        {
            if (op != "apply") return 0;
            // A malformed apply gives id 0, so the failure reply still goes out.
            try { return JsonConvert.DeserializeObject<GuildVaultBatch>(arg)?.Id ?? 0; } catch (Exception) { return 0; }
        }
        // The escrow id inside a request, if it carries one (copper_in does).
        private static long EscrowIdOf(string arg)
        {
            // "500|17" gives 17. Without a '|' or a number the id is 0.
            string[] p = (arg ?? "").Split('|');
            return p.Length > 1 && long.TryParse(p[1], out long e) ? e : 0L;
        }

        // The name is resolved from the peer, never from the message itself.
        private static void RPC_Request(long sender, string op, string arg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string name = GuildServer.NameOf(sender);
            // A sender with no known character gets no reply at all.
            if (string.IsNullOrEmpty(name)) return;
            op ??= ""; arg ??= "";

            // "close" is handled before the size check, Resolve and the rate limit, so a player
            // can always stop watching.
            if (op == "close") { Watching.Remove(sender); return; }

            Who who = null;
            // The size is checked before anything is parsed or resolved.
            string why = arg.Length > MaxRequestLength ? "That request is too large." : null;
            if (why == null) who = Resolve(sender, name, out why);
            // The rate limit runs after Resolve, so only requests from resolved members use
            // tokens.
            if (why == null && !Allow(sender)) why = "Slow down a little.";
            // Only these four ops work without an open vault. Everything else needs an entry in
            // Watching, and "open" is the one op that checks the distance to the Guild Steward.
            if (why == null && op != "open" && op != "log" && op != "copper_in" && op != "repairinfo"
                && !Watching.ContainsKey(sender))
                why = "Open the guild vault first.";

            BankResult result;
            if (why != null)
            {
                // A refused copper_in still ends its escrow with 'true', as every failure path in
                // CopperIn does. Otherwise the hold would stay open.
                if (op == "copper_in") EscrowLedger.End(sender, EscrowIdOf(arg), true, why);
                // Clearing 'who' makes a failed request get only the result, with no vault state.
                result = new BankResult { Op = op, Id = IdOf(op, arg), Ok = false, Message = why }; who = null;
            }
            else
            {
                try { result = Handle(who, op, arg); }
                catch (Exception e) { Plugin.Log.LogError(e); if (op == "copper_in") EscrowLedger.End(sender, EscrowIdOf(arg), true, null); result = Fail(op, "Guild vault error: " + e.Message, IdOf(op, arg)); }
            }

            // A null result means the reply is sent elsewhere. That is a deposit waiting on
            // escrow, or the log and repair info, which send their own message.
            if (result != null) Reply(sender, result, who);
        }

        private static void Reply(long peer, BankResult result, Who who)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ResultRpc, JsonConvert.SerializeObject(result));
            if (who != null) SendState(who);
        }

        // A reply that comes later (a confirmed or refused escrow); re-resolved because the name may
        // have left the guild meanwhile.
        private static void ReplyLater(long peer, string name, BankResult result)
        {
            if (ZRoutedRpc.instance == null) return;
            Who who = Resolve(peer, name, out _);
            Reply(peer, result, who);
        }

        private static void SendState(Who w)
        {
            int tab = Watching.TryGetValue(w.Peer, out int t) ? t : 0;
            ZRoutedRpc.instance.InvokeRoutedRPC(w.Peer, StateRpc, JsonConvert.SerializeObject(View(w, tab)));
        }

        // Every watcher of a vault, save the actor: that client updates on the reply.
        private static void Notify(GuildVault v, long except)
        {
            // The copy is needed because watchers that no longer resolve are removed inside the
            // loop.
            foreach (long peer in Watching.Keys.ToList())
            {
                if (peer == except) continue;
                string n = GuildServer.NameOf(peer);
                Who w = string.IsNullOrEmpty(n) ? null : Resolve(peer, n, out _);
                if (w == null) { Watching.Remove(peer); continue; }
                // Watchers are matched by vault reference, not by guild name.
                if (w.Vault == v) SendState(w);
            }
        }

        private static BankResult Ok(string op, int id = 0, string message = null)
            => new BankResult { Op = op, Id = id, Ok = true, Message = message };
        private static BankResult Fail(string op, string message, int id = 0)
            => new BankResult { Op = op, Id = id, Ok = false, Message = message };

        // What one member may see and do with one vault right now.
        private static GuildVaultView View(Who w, int tab)
        {
            GuildVault v = w.Vault;
            // An unviewable or out-of-range tab falls back to the first viewable one. If none is
            // viewable, it falls back to tab 0.
            if (tab < 0 || tab >= v.Tabs.Count || !GuildBankRules.RightsOf(v, w.Rank, tab).View)
                tab = Enumerable.Range(0, v.Tabs.Count).FirstOrDefault(i => GuildBankRules.RightsOf(v, w.Rank, i).View);
            TabRights tr = GuildBankRules.RightsOf(v, w.Rank, tab);
            long now = Now;
            bool officer = GuildServer.Can(w.Guild, w.Member, GuildPerm.ManageBank);
            int next = GuildBankRules.NextTabIndex(v);
            return new GuildVaultView
            {
                Guild = w.Guild.Name,
                Tab = tab,
                Rows = v.Tabs[tab].Rows, Width = 14, Seq = v.Seq,
                MyRank = w.Rank,
                Tabs = v.Tabs.Select((t, i) => new GuildVaultView.TabInfo
                {
                    Index = i, Name = t.Name, Rows = t.Rows, Open = t.Open,
                    View = GuildBankRules.RightsOf(v, w.Rank, i).View,
                    Price = !t.Open && i == next ? GuildBankRules.NextTabPrice(v, TabPrices) : 0,
                    Hint = t.Open ? "" : TabHint(w.Guild, i, next),
                }).ToList(),
                Items = tr.View ? v.Tabs[tab].Items.OrderBy(i => i.Y).ThenBy(i => i.X).ToList() : new List<BankItem>(),
                Gold = w.Guild.Hall?.Gold ?? 0,
                CanView = tr.View, CanDeposit = tr.View && tr.Deposit, CanTake = tr.View && tr.StacksPerDay != 0,
                CanManage = officer,
                StacksLeft = GuildBankRules.StacksLeft(v, w.Account, w.Rank, tab, now, 0),
                CopperLeft = GuildBankRules.CopperLeft(v, w.Account, w.Rank, now),
                RepairLeft = GuildBankRules.RepairLeft(v, w.Account, w.Rank, now),
                ProbationLeft = GuildBankRules.ProbationLeft(JoinedOf(w), now, ProbationHours),
                NextTabPrice = GuildBankRules.NextTabPrice(v, TabPrices),
                Ranks = w.Guild.Ranks.ToArray(),
                Rights = officer ? v.Rights.Select(x => x.Copy()).ToList() : null,
            };
        }

        private static BankResult Handle(Who w, string op, string arg)
        {
            switch (op)
            {
                case "open":
                {
                    string far = TooFar(w);
                    if (far != null) return Fail(op, far);
                    int tab = int.TryParse(arg, out int t) ? t : 0;
                    // A rank that may view no tab at all can't open the vault.
                    Watching[w.Peer] = Mathf.Clamp(tab, 0, Math.Max(0, w.Vault.Tabs.Count - 1));
                    if (!Enumerable.Range(0, w.Vault.Tabs.Count).Any(i => GuildBankRules.RightsOf(w.Vault, w.Rank, i).View))
                    { Watching.Remove(w.Peer); return Fail(op, "Your rank can't open the guild vault."); }
                    return Ok(op);
                }
                case "apply": return Apply(w, arg);
                case "copper_in": return CopperIn(w, arg);
                case "copper_out": return CopperOut(w, arg);
                case "buytab": return BuyTab(w, arg);
                case "tabname": return RenameTab(w, arg);
                case "rights": return SetRights(w, arg);
                case "log": SendLog(w, arg); return null;
                case "repairinfo": SendRepairInfo(w); return null;
                default: return Fail(op, $"Unknown guild vault request '{op}'.");
            }
        }

        // Slot keys never come in from a client.
        private static void Normalize(BankBatch batch)
        {
            // Slot keys are stripped before the Empty check, Classify, ClaimOf and KindKey, so no
            // later comparison sees them. A null Data becomes an empty dictionary.
            foreach (BankItem item in batch.Withdraw.Concat(batch.Store))
            {
                if (item == null) continue;
                item.Data ??= new Dictionary<string, string>();
                foreach (string key in item.Data.Keys.Where(EscrowItems.IsSlotKey).ToList())
                    item.Data.Remove(key);
            }
        }

        // Checks one applied batch against the stored vault and commits what holds. The rights are
        // checked per tab; Classify tells a deposit, a withdrawal and a rearrangement apart, and
        // GuildBankRules.Apply checks the batch against what is in the tab.
        private static BankResult Apply(Who w, string arg)
        {
            GuildVaultBatch batch = JsonConvert.DeserializeObject<GuildVaultBatch>(arg, ReadSettings);
            // Null lists or null entries are refused outright.
            if (batch == null || batch.Withdraw == null || batch.Store == null
                || batch.Withdraw.Contains(null) || batch.Store.Contains(null))
                return Fail("apply", "Bad vault request.", batch?.Id ?? 0);
            int id = batch.Id;
            GuildVault v = w.Vault;
            // The tab range is checked before any per-tab rights or items are indexed.
            if (batch.Tab < 0 || batch.Tab >= v.Tabs.Count) return Fail("apply", "That tab doesn't exist.", id);
            Normalize(batch);
            // Emptiness is judged after Normalize, so a batch that held only slot data counts as
            // empty.
            if (batch.Empty) return Ok("apply", id); // nothing was moved: leave the view alone

            TabRights rights = GuildBankRules.RightsOf(v, w.Rank, batch.Tab);
            if (!rights.View) return Fail("apply", "Your rank can't open that tab.", id);
            VaultMove move = GuildBankRules.Classify(batch);
            long now = Now;

            switch (move.Kind)
            {
                case VaultMoveKind.Mixed:
                    return Fail("apply", "Put items in and take items out one at a time.", id);
                case VaultMoveKind.Rearrange:
                case VaultMoveKind.Give:
                    if (!rights.Deposit) return Fail("apply", "Your rank can't put items in this tab.", id);
                    break;
                case VaultMoveKind.Take:
                    if (rights.StacksPerDay == 0) return Fail("apply", "Your rank can't take items from this tab.", id);
                    long left = GuildBankRules.ProbationLeft(JoinedOf(w), now, ProbationHours);
                    if (left > 0) return Fail("apply", $"New members can take things out of the vault after {ProbationHours:0} hours in the guild ({Hours(left)} to go).", id);
                    int stacksLeft = GuildBankRules.StacksLeft(v, w.Account, w.Rank, batch.Tab, now, 0);
                    // A negative stacksLeft means no cap. With 2 left, a batch taking 3 stacks is
                    // refused whole.
                    if (stacksLeft >= 0 && move.TakenStacks > stacksLeft)
                        return Fail("apply", stacksLeft == 0
                            ? "You have taken all the stacks you may from this tab today."
                            : $"You may take {stacksLeft} more {(stacksLeft == 1 ? "stack" : "stacks")} from this tab today.", id);
                    break;
            }

            // Overlay every waiting batch for this tab, so the check below counts items that are
            // still on their way in.
            VaultTab tab = v.Tabs[batch.Tab];
            // Earlier batches are applied only to a copy. The stored tab changes only in Commit,
            // once an escrow has confirmed.
            var waiting = WaitingFor(v);
            List<BankItem> overlaid = GuildBankRules.CopyItems(tab.Items);
            foreach (var earlier in waiting.Where(x => x.Batch.Tab == batch.Tab))
                GuildBankRules.Apply(overlaid, tab.Rows, earlier.Batch, MaxStack);

            string refuse = GuildBankRules.Apply(overlaid, tab.Rows, batch, MaxStack);
            if (refuse != null) { Plugin.Log.LogWarning($"Guild vault: refused a change by {w.Name} in <{w.Guild.Name}>: {refuse}"); return Fail("apply", refuse, id); }

            EscrowClaim claim = ClaimOf(batch);
            // Everything but an untrusted Give commits at once. A take by a client is committed
            // first and then put on its escrow as a hold with no callbacks, so a failed hold
            // leaves the take in place.
            if (move.Kind != VaultMoveKind.Give || w.Trusted)
            {
                if (!Commit(w, batch, move)) return Fail("apply", "The vault changed meanwhile; try again.", id);
                if (!w.Trusted && move.Kind == VaultMoveKind.Take && !claim.Empty)
                    EscrowLedger.Hold(w.Peer, "guild vault take", claim, null, null);
                return Ok("apply", id);
            }
            // The entry joins the waiting list before the hold is asked for, so a batch on the
            // same tab that arrives meanwhile is checked on top of it. Both escrow callbacks
            // remove it before anything else.
            var entry = new WaitingBatch { Batch = batch, Peer = w.Peer, Name = w.Name, Account = w.Account };
            waiting.Add(entry);
            string why = EscrowLedger.Hold(w.Peer, "guild vault give", claim,
                () => { waiting.Remove(entry); Confirmed(v, entry); },
                why2 => { waiting.Remove(entry); if (why2 != null) ReplyLater(entry.Peer, entry.Name, Fail("apply", why2, entry.Batch.Id)); });
            if (why == null) return null; // the answer comes when the escrow confirms or refuses
            // The escrow refused at once: nothing waits, and the refusal is the reply.
            waiting.Remove(entry);
            return Fail("apply", why, id);
        }

        // The escrow confirmed a deposit: commit it and reply. When the member has left the guild,
        // lost deposit rights or the vault changed meanwhile, the deposit is refused and the rare
        // items in it are credited back.
        private static void Confirmed(GuildVault v, WaitingBatch e)
        {
            GuildVaultBatch batch = e.Batch;
            Who w = Resolve(e.Peer, e.Name, out string why);
            // A different vault object means the name now belongs to another guild or to a new
            // guild under the same name.
            if (w != null && w.Vault != v) { w = null; why = "You are no longer in that guild."; }
            if (w != null)
            {
                // The tab count and deposit right are checked again because ranks or rights may
                // have changed while the escrow was pending.
                if (batch.Tab >= v.Tabs.Count || !GuildBankRules.RightsOf(v, w.Rank, batch.Tab).Deposit) { w = null; why = "Your rank can't put items in this tab."; }
            }
            if (w != null && !Commit(w, batch, GuildBankRules.Classify(batch))) { w = null; why = "The vault changed meanwhile; try again."; }
            if (w != null) { ReplyLater(e.Peer, e.Name, Ok("apply", batch.Id)); return; }
            // A refused deposit credits back the number of rarity 2 and rarity 3 entries in the
            // stored list.
            CharacterServer.Credit(e.Name, 0, batch.Store.Count(s => Rarity(s) == 2), batch.Store.Count(s => Rarity(s) == 3));
            ReplyLater(e.Peer, e.Name, Fail("apply", why ?? "The guild vault is closed.", batch.Id));
        }

        // Commits one applied batch to the guild's vault, on top of what is stored now. 'false' when
        // the batch no longer fits what is stored.
        private static bool Commit(Who w, GuildVaultBatch batch, VaultMove move)
        {
            GuildVault v = w.Vault;
            VaultTab tab = v.Tabs[batch.Tab];
            List<BankItem> merged = GuildBankRules.CopyItems(tab.Items);
            // The batch is applied again to a fresh copy of what is stored now. The tab is
            // replaced only when that succeeds, so 'false' leaves it untouched.
            if (GuildBankRules.Apply(merged, tab.Rows, batch, MaxStack) != null) return false;
            long now = Now;
            tab.Items = merged;
            // Seq rises with every committed change and goes to clients in the view.
            v.Seq++; v.Updated = now;

            if (move.Kind == VaultMoveKind.Take)
            {
                GuildBankRules.CountStacks(v, w.Account, batch.Tab, move.TakenStacks, now);
                // The net is withdrawn minus stored, per item kind. Taking 20 wood and storing 5
                // back logs and credits 15 wood.
                List<BankItem> net = NetItems(batch.Withdraw, batch.Store);
                GuildBankRules.AddLog(v, new VaultLogLine { T = now, Name = w.Name, Tab = batch.Tab, Kind = "take", Text = $"took {GuildBankRules.Describe(net)} from {tab.Name}" }, now, LogDays, LogMax);
                // Rare and epic items taken out are credited to the member.
                CharacterServer.Credit(w.Name, 0, net.Where(i => Rarity(i) == 2).Sum(i => i.Stack), net.Where(i => Rarity(i) == 3).Sum(i => i.Stack));
            }
            else if (move.Kind == VaultMoveKind.Give)
            {
                List<BankItem> net = NetItems(batch.Store, batch.Withdraw);
                GuildBankRules.AddLog(v, new VaultLogLine { T = now, Name = w.Name, Tab = batch.Tab, Kind = "give", Text = $"put {GuildBankRules.Describe(net)} into {tab.Name}" }, now, LogDays, LogMax);
            }
            Save();
            Notify(v, w.Peer);
            return true;
        }

        // What 'a' holds beyond 'b', per item kind.
        private static List<BankItem> NetItems(List<BankItem> a, List<BankItem> b)
        {
            Dictionary<string, int> net = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, BankItem> sample = new Dictionary<string, BankItem>(StringComparer.Ordinal);
            // 'sample' keeps the last item of each kind in 'a' as the template. Only positive
            // totals are kept: 'a' 10 + 5 resin against 'b' 12 gives 3 resin.
            foreach (BankItem i in a) { string k = i.KindKey(); net[k] = (net.TryGetValue(k, out int c) ? c : 0) + i.Stack; sample[k] = i; }
            foreach (BankItem i in b) { string k = i.KindKey(); net[k] = (net.TryGetValue(k, out int c) ? c : 0) - i.Stack; }
            return net.Where(kv => kv.Value > 0 && sample.ContainsKey(kv.Key)).Select(kv => sample[kv.Key].Copy(kv.Value)).ToList();
        }

        // The rarity stored on an item (0 when none).
        private static int Rarity(BankItem i)
            => i.Data != null && i.Data.TryGetValue("ValheimMMO.Rarity", out string r) && int.TryParse(r, out int n) ? n : 0;

        // The claim a batch puts on the member's escrow: what was put in minus what came out.
        private static EscrowClaim ClaimOf(BankBatch batch)
        {
            EscrowClaim claim = new EscrowClaim();
            // Stored stacks add to the claim and withdrawn stacks subtract from it, keyed the same
            // way as escrow items.
            foreach (BankItem s in batch.Store) claim.Add(EscrowItems.Key(s.Prefab, s.Quality, s.Data), s.Stack);
            foreach (BankItem s in batch.Withdraw) claim.Add(EscrowItems.Key(s.Prefab, s.Quality, s.Data), -s.Stack);
            return claim;
        }

        // The item's own MaxStackSize.
        private static int MaxStack(string prefab)
        {
            // Without an ObjectDB no size limit applies. An unknown prefab gives 0, and a known
            // one gives at least 1.
            if (ObjectDB.instance == null) return int.MaxValue;
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            return d == null ? 0 : Mathf.Max(1, d.m_itemData.m_shared.m_maxStackSize);
        }

        private static string Hours(long seconds)
            => seconds < 3600 ? $"{Math.Max(1, seconds / 60)} min" : $"{seconds / 3600} h {seconds % 3600 / 60} min";

        // One line about who did what, stored with the vault and kept a while.
        private static void Log(Who w, string kind, int tab, string text)
        {
            long now = Now;
            GuildBankRules.AddLog(w.Vault, new VaultLogLine { T = now, Name = w.Name, Tab = tab, Kind = kind, Text = text }, now, LogDays, LogMax);
        }

        private static void Money(Who w, string kind, long copper, string text)
        {
            long now = Now;
            GuildBankRules.AddMoney(w.Vault, new VaultLogLine { T = now, Name = w.Name, Kind = kind, Copper = copper, Text = text }, now, LogDays, LogMax);
        }

        private static BankResult CopperIn(Who w, string arg)
        {
            // '<copper>|<escrow id>'.
            string[] p = arg.Split('|');
            long id = EscrowIdOf(arg);
            // The copper must be 1 to 10,000,000. An invalid amount still ends the escrow as
            // refused.
            if (!long.TryParse(p[0], out long copper) || copper <= 0 || copper > MaxCopper) { EscrowLedger.End(w.Peer, id, true); return Fail("copper_in", "Give between 1c and 1,000g."); }
            // A trusted request credits the treasury directly.
            if (w.Trusted)
            { AddCopper(w, copper); EscrowLedger.End(w.Peer, id, false); return Ok("copper_in", message: "You put " + Economy.Format(copper) + " into the guild vault."); }

            // The copper is held on the escrow until it confirms; a member who left the guild
            // meanwhile gets it back.
            long peer = w.Peer; string name = w.Name; Guild guild = w.Guild;
            string why = EscrowLedger.Hold(peer, "guild vault copper", new EscrowClaim { Gold = copper },
                () =>
                {
                    Who x = Resolve(peer, name, out string resolved);
                    // A member now resolved to a different guild, or not at all, gets the copper
                    // credited back to the character and the escrow ends as refused.
                    if (x == null || x.Guild != guild) { CharacterServer.Credit(name, copper, 0, 0); EscrowLedger.End(peer, id, true, resolved ?? "You are no longer in that guild."); ReplyLater(peer, name, Fail("copper_in", (resolved ?? "You are no longer in that guild.") + " Your money was put back.")); return; }
                    AddCopper(x, copper);
                    EscrowLedger.End(peer, id, false);
                    ReplyLater(peer, name, Ok("copper_in", message: "You put " + Economy.Format(copper) + " into the guild vault."));
                },
                why2 => { if (why2 == null) return; EscrowLedger.End(peer, id, true, why2); ReplyLater(peer, name, Fail("copper_in", why2)); });
            if (why == null) return null; // the answer comes when the escrow confirms or refuses
            EscrowLedger.End(peer, id, true, why);
            return Fail("copper_in", why);
        }

        private static void AddCopper(Who w, long copper)
        {
            // The hall is created on first deposit. Contributions are summed per character name.
            if (w.Guild.Hall == null) w.Guild.Hall = new GuildHallData();
            w.Guild.Hall.Gold += copper;
            w.Guild.Hall.Contributed[w.Name] = (w.Guild.Hall.Contributed.TryGetValue(w.Name, out long get) ? get : 0) + copper;
            // The treasury is saved with the guilds and the money log with the vaults, so both
            // files are written.
            GuildServer.Save();
            Money(w, "in", copper, "put " + Economy.Format(copper) + " into the treasury");
            Save();
            Notify(w.Vault, w.Peer);
        }

        private static BankResult CopperOut(Who w, string arg)
        {
            // The value is trimmed and parsed as copper, from 1 to 10,000,000.
            if (!long.TryParse(arg.Trim(), out long copper) || copper <= 0 || copper > MaxCopper)
                return Fail("copper_out", "Take between 1c and 1,000g.");
            // Copper goes out by mail.
            if (!MailServer.Active || !FeatureSwitches.Mail) return Fail("copper_out", "Copper from the vault comes by mail, and the mail is closed right now.");
            if (GuildBankRules.CopperRightOf(w.Vault, w.Rank) == 0) return Fail("copper_out", "Your rank can't take copper from the vault.");
            long now = Now; long left = GuildBankRules.ProbationLeft(JoinedOf(w), now, ProbationHours);
            if (left > 0) return Fail("copper_out", $"New members can take things out of the vault after {ProbationHours:0} hours in the guild ({Hours(left)} to go).");
            // This holds what is left today, not what was used. A negative value means no cap.
            long used = GuildBankRules.CopperLeft(w.Vault, w.Account, w.Rank, now);
            if (used >= 0 && copper > used) return Fail("copper_out", used == 0 ? "You have taken all the copper you may today." : "You may take " + Economy.Format(used) + " more today.");
            if (w.Guild.Hall == null || w.Guild.Hall.Gold < copper) return Fail("copper_out", "The guild treasury doesn't have that much.");
            // The treasury is charged, saved and counted before the mail goes out.
            w.Guild.Hall.Gold -= copper;
            GuildServer.Save();
            GuildBankRules.CountCopper(w.Vault, w.Account, copper, now);
            Money(w, "out", copper, "took " + Economy.Format(copper) + " from the treasury");
            Save();
            MailServer.Deliver(w.Name, MailFrom, "Copper from <" + w.Guild.Name + ">", Economy.Format(copper) + " you took from the guild vault.", copper, null, 0L, true);
            Notify(w.Vault, w.Peer);
            return Ok("copper_out", message: Economy.Format(copper) + " is on its way to your mailbox.");
        }

        // Only the Guild Master pays for tabs; they are bought one at a time, in order.
        private static BankResult BuyTab(Who w, string arg)
        {
            if (w.Rank != 0) return Fail("buytab", "Only the Guild Master can buy vault tabs.");
            GuildVault v = w.Vault;
            int index = GuildBankRules.NextTabIndex(v);
            long price = GuildBankRules.NextTabPrice(v, TabPrices);
            // An index below 0 or a non-positive price means nothing is left to buy.
            if (index < 0 || price <= 0) return Fail("buytab", "Every tab that can be bought is bought. The last two open by guild milestones.");
            // The confirmed price is part of the request: a changed settings file reads as a refusal
            // rather than a charge the player never saw stated.
            string[] p = arg.Split('|');
            // The arg is '<index>|<price>' as the client last saw them. Both must match exactly.
            if (p.Length < 2 || !int.TryParse(p[0], out int ask) || !long.TryParse(p[1], out long asked) || ask != index || asked != price)
                return Fail("buytab", "The price has changed; try again.");
            if (w.Guild.Hall == null || w.Guild.Hall.Gold < price) return Fail("buytab", "The guild treasury needs " + Economy.Format(price) + ".");
            w.Guild.Hall.Gold -= price;
            GuildServer.Save();
            v.Tabs[index].Open = true;
            v.Seq++;
            Log(w, "tab", index, $"bought vault tab {index + 1} for {Economy.Format(price)}");
            Money(w, "tab", price, $"bought vault tab {index + 1}");
            Save();
            Notify(v, w.Peer);
            return Ok("buytab", message: $"Vault tab {index + 1} bought for {Economy.Format(price)}.");
        }

        // '<index>|<name>'.
        private static BankResult RenameTab(Who w, string arg)
        {
            if (!GuildServer.Can(w.Guild, w.Member, GuildPerm.ManageBank))
                return Fail("tabname", "Your rank can't name vault tabs.");
            int sep = arg.IndexOf('|');
            // Only open tabs can be named.
            if (sep < 0 || !int.TryParse(arg.Substring(0, sep), out int index) || index < 0 || !GuildBankRules.IsOpen(w.Vault, index))
                return Fail("tabname", "That tab doesn't exist.");
            string name = GuildBankRules.CleanTabName(arg.Substring(sep + 1));
            if (name == null) return Fail("tabname", $"Tab names are 1-{20} letters, digits, spaces, ' or -.");
            string old = w.Vault.Tabs[index].Name;
            // An unchanged name succeeds without a log line or a Seq bump.
            if (old == name) return Ok("tabname");
            w.Vault.Tabs[index].Name = name;
            w.Vault.Seq++;
            Log(w, "tab", index, $"renamed {old} to {name}");
            Save();
            Notify(w.Vault, w.Peer);
            return Ok("tabname");
        }

        // The whole rights table, saved only when it changes something; the log names the ranks
        // that changed.
        private static BankResult SetRights(Who w, string arg)
        {
            if (!GuildServer.Can(w.Guild, w.Member, GuildPerm.ManageBank))
                return Fail("rights", "Your rank can't change vault rights.");
            List<RankRights> asked;
            try { asked = JsonConvert.DeserializeObject<List<RankRights>>(arg, ReadSettings); }
            catch (Exception) { return Fail("rights", "Bad vault request."); }
            List<RankRights> before = w.Vault.Rights.Select(r => r.Copy()).ToList();
            // The third argument sets no upper rank bound. A return of 0 means nothing changed, so
            // nothing is saved or logged.
            if (GuildBankRules.MergeRights(w.Vault, w.Rank, int.MaxValue, asked) == 0) return Ok("rights", message: "No rights changed.");
            var changed = new List<string>();
            // Changed ranks are found by comparing each rank's JSON before and after. An index
            // past the guild's rank names shows as "rank N".
            for (int i = 0; i < before.Count && i < w.Vault.Rights.Count; i++)
                if (JsonConvert.SerializeObject(before[i]) != JsonConvert.SerializeObject(w.Vault.Rights[i]))
                    changed.Add(i < w.Guild.Ranks.Count ? w.Guild.Ranks[i] : $"rank {i}");
            w.Vault.Seq++;
            Log(w, "rights", -1, "changed the vault rights of " + string.Join(", ", changed.ToArray()));
            Save();
            Notify(w.Vault, w.Peer);
            return Ok("rights", message: "Vault rights saved.");
        }

        // One page of the vault log, with the member list for the filter.
        private static void SendLog(Who w, string arg)
        {
            GuildVaultLogRequest req;
            try { req = JsonConvert.DeserializeObject<GuildVaultLogRequest>(arg) ?? new GuildVaultLogRequest(); }
            catch (Exception) { req = new GuildVaultLogRequest(); }
            // A closed or out-of-range tab turns into -1, which means every tab.
            int tab = req.Tab >= 0 && GuildBankRules.IsOpen(w.Vault, req.Tab) ? req.Tab : -1;
            string member = string.IsNullOrEmpty(req.Member) ? null : req.Member;
            var view = new GuildVaultLogView
            {
                Money = req.Money, Page = Math.Max(0, req.Page), PageSize = LogPageSize, Tab = tab, Member = member,
                Members = w.Guild.Members.Select(m => m.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray(),
                TabNames = w.Vault.Tabs.Where(t => t.Open).Select(t => t.Name).ToArray(),
                TabIndexes = w.Vault.Tabs.Select((t, i) => i).Where(i => w.Vault.Tabs[i].Open).ToArray(),
            };
            view.Lines = req.Money
                ? GuildBankRules.MoneyPage(w.Vault, member, view.Page, LogPageSize, out view.Total)
                : GuildBankRules.Page(w.Vault, member, tab, view.Page, LogPageSize, out view.Total);
            if (req.Money)
                GuildBankRules.MoneySums(w.Vault, member, out view.SumIn, out view.SumOut, out view.SumRepair);
            ZRoutedRpc.instance.InvokeRoutedRPC(w.Peer, LogRpc, JsonConvert.SerializeObject(view));
        }

        // Where the Guild Steward stands in the capital, or the capital's banker while no steward is
        // known; none when the capital camp is unknown.
        private static Vector3? StewardSpot()
        {
            Camps.Camp capital = Camps.Get("capital");
            if (capital == null) return null;
            NpcDef npc = null;
            // The steward is preferred, then the capital banker. A failed lookup falls back to the
            // capital's own position.
            try { npc = QuestManager.Db.npcs.FirstOrDefault(n => n.role == StewardRole && n.camp == "capital") ?? QuestManager.Db.npcs.FirstOrDefault(n => n.role == "banker" && n.camp == "capital"); }
            catch (Exception) { npc = null; }
            return capital.Position + (npc != null ? new Vector3(npc.offsetX, 0, npc.offsetZ) : Vector3.zero);
        }

        // The member must stand near the Guild Steward, unless 'NeedSteward' is off; without a known
        // spot or position the vault stays shut.
        private static string TooFar(Who w)
        {
            // Either the test flag or the config switch turns the distance check off.
            if (!NeedSteward || (_needSteward != null && !_needSteward.Value)) return null;
            const string why = "The guild vault is kept by the Guild Steward in Jarlsheim.";
            Vector3? spot = StewardSpot();
            ZNetPeer peer = ZNet.instance?.GetPeer(w.Peer);
            // The host has no peer entry for itself, so its local player position is used.
            Vector3? pos = peer != null ? peer.GetRefPos()
                : w.Trusted && Player.m_localPlayer != null ? (Vector3?)Player.m_localPlayer.transform.position
                : null;
            if (!spot.HasValue || !pos.HasValue) return why;
            float near = _stewardRange != null ? _stewardRange.Value : 30f;
            // The distance ignores height. A member 20 m away and 50 m up counts as 20 m away.
            return Utils.DistanceXZ(pos.Value, spot.Value) <= near ? null : why;
        }

        // The guild level that opens a milestone tab.
        public static int LevelFor(int index) => index == 6 ? Tab7Level : Tab8Level;

        // The line a member reads on a locked tab.
        private static string TabHint(Guild g, int index, int nextBuy)
            => GuildBankRules.IsMilestoneTab(index)
                ? $"Unlocks at guild level {LevelFor(index)}. Your guild is level {GuildAchievements.LevelOf(g)}."
                : index == nextBuy ? "The Guild Master can buy this tab from the treasury."
                : "The Guild Master buys the tabs before this one first.";

        // Opens the milestone tabs the guild has reached, logging each one (Tab7Level, Tab8Level).
        private static void OpenMilestones(GuildVault v, Guild g)
        {
            bool any = false;
            int level = GuildAchievements.LevelOf(g);
            // Indexes 6 and 7 are read directly, so the vault must hold at least eight tabs here.
            for (int tab = 6; tab <= 7; tab++)
                if (!v.Tabs[tab].Open && level >= LevelFor(tab)) { OpenMilestone(v, tab, $"the guild reached level {LevelFor(tab)}"); any = true; }
            // Watcher 0 is excluded, which means every watcher is told.
            if (any) { Save(); Notify(v, 0); }
        }
        private static void OpenMilestone(GuildVault v, int index, string why)
        {
            v.Tabs[index].Open = true;
            v.Seq++;
            long now = Now;
            GuildBankRules.AddLog(v, new VaultLogLine { T = now, Name = "", Tab = index, Kind = "tab", Text = $"vault tab {index + 1} opened: {why}" }, now, LogDays, LogMax);
        }

        // Called when a guild's level may have changed.
        public static void CheckMilestones(Guild g)
        {
            if (!Enabled || _vaults == null || _broken || g == null) return;
            GuildVault v = VaultOf(g, false);
            if (v != null) OpenMilestones(v, g);
        }

        // What a member may repair with, and what the treasury holds.
        private static GuildRepairInfo RepairInfoFor(Who w)
        {
            long now = Now;
            long left = GuildBankRules.RepairLeft(w.Vault, w.Account, w.Rank, now);
            long treasury = w.Guild.Hall?.Gold ?? 0;
            var info = new GuildRepairInfo { Left = left, Treasury = treasury, Allowed = true };
            long probation = GuildBankRules.ProbationLeft(JoinedOf(w), now, ProbationHours);
            // Reasons are checked in order: no allowance first, then probation, then an empty
            // treasury. A Left of -1 means no cap.
            if (left == 0) { info.Allowed = false; info.Why = GuildBankRules.RepairRightOf(w.Vault, w.Rank) == 0 ? "Your rank can't repair with guild funds." : "You have used all your guild repairs for today."; }
            else if (probation > 0) { info.Allowed = false; info.Why = $"New members can use guild repairs after {ProbationHours:0} hours in the guild ({Hours(probation)} to go)."; }
            else if (treasury <= 0) { info.Allowed = false; info.Why = "The guild treasury is empty."; }
            return info;
        }

        private static void SendRepairInfo(Who w) => ZRoutedRpc.instance.InvokeRoutedRPC(w.Peer, RepairInfoRpc, JsonConvert.SerializeObject(RepairInfoFor(w)));

        // A repair paid from the guild treasury, for as many of the listed items, in order, as the
        // day's allowance and the treasury cover.
        private static void RPC_RepairRequest(long sender, string json)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string name = GuildServer.NameOf(sender);
            if (string.IsNullOrEmpty(name)) return;
            GuildRepairRequest req;
            // A malformed request becomes an empty one and is answered "Nothing to repair."
            try { req = JsonConvert.DeserializeObject<GuildRepairRequest>(json ?? "", ReadSettings) ?? new GuildRepairRequest(); }
            catch (Exception) { req = new GuildRepairRequest(); }

            GuildRepairResult result;
            try { result = Repair(sender, name, req); }
            catch (Exception e) { Plugin.Log.LogError(e); result = new GuildRepairResult { Id = req.Id, Message = "Guild repair error: " + e.Message }; }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RepairResultRpc, JsonConvert.SerializeObject(result));

            // A watcher's totals changed too.
            Who w = Resolve(sender, name, out _);
            if (w != null && Watching.ContainsKey(sender)) SendState(w);
        }

        private static GuildRepairResult Repair(long peer, string name, GuildRepairRequest req)
        {
            // The item count is checked before the rate limit and Resolve, so an empty or
            // oversized list costs no token.
            string why = (req.Items?.Count ?? 0) == 0 ? "Nothing to repair." : req.Items.Count > MaxRepairItems ? "Too many items at once." : null;
            Who w = null;
            if (why == null && !Allow(peer)) why = "Slow down a little.";
            if (why == null) w = Resolve(peer, name, out why);
            if (why != null) return new GuildRepairResult { Id = req.Id, Message = why };
            GuildRepairInfo info = RepairInfoFor(w);
            if (!info.Allowed) return new GuildRepairResult { Id = req.Id, Message = info.Why };
            if (!FeatureSwitches.Guilds) return new GuildRepairResult { Id = req.Id, Message = FeatureSwitches.Off("Guilds") };

            // Only items the member's saved stacks hold are priced, each at the full durability cost.
            Dictionary<string, int> stacks = CharacterServer.BaselineOf(peer) is SaveSummary baseline
                ? new Dictionary<string, int>(baseline.Stacks, StringComparer.Ordinal) : null;
            List<long> prices = new List<long>();
            foreach (BankItem i in req.Items)
            {
                ItemDrop.ItemData held = i?.ToItem();
                if (held != null && stacks != null)
                {
                    string key = EscrowItems.Key(held);
                    if (key == null || !stacks.TryGetValue(key, out int left) || left <= 0) held = null;
                    else stacks[key] = left - 1;
                }
                prices.Add(held == null ? 0 : Math.Max(0, Durability.GoldCostWith(held, 1f)));
            }
            if (prices.All(p => p <= 0)) return new GuildRepairResult { Id = req.Id, Message = "Nothing needs repairing." };
            // fits counts the listed items that are paid for, from the start of the list; 'total'
            // is their cost.
            int fits = GuildBankRules.RepairsThatFit(prices.ToArray(), info.Left, info.Treasury, out long total);
            if (fits == 0 || total <= 0)
            {
                // With no cap, or when the first priced item fits the allowance, the treasury is
                // what fell short.
                string message = info.Left < 0 || prices.First(p => p > 0) <= info.Left
                    ? "The guild treasury doesn't have enough for that repair."
                    : "Your guild repairs allow " + Economy.Format(info.Left) + " more today.";
                return new GuildRepairResult { Id = req.Id, Message = message };
            }

            long now = Now;
            // The hall exists here because info.Allowed needed a positive treasury.
            w.Guild.Hall.Gold -= total;
            GuildServer.Save();
            GuildBankRules.CountRepair(w.Vault, w.Account, total, now);
            // Only items with a price among the paid ones are counted as repaired.
            int repaired = prices.Take(fits).Count(p => p > 0);
            Money(w, "repair", total, $"repaired {repaired} {(repaired == 1 ? "item" : "items")} with guild funds for {Economy.Format(total)}");
            Save();
            Notify(w.Vault, w.Peer);
            string dropped = fits < req.Items.Count ? " The rest didn't fit today's allowance or the treasury." : "";
            return new GuildRepairResult { Id = req.Id, Ok = true, Count = fits, Cost = total, Message = $"Repaired {repaired} {(repaired == 1 ? "item" : "items")} for {Economy.Format(total)} from the guild treasury." + dropped };
        }

        // The guild's ranks changed (GuildServer): carry the rights to their new ranks.
        public static void RemapRanks(Guild g, int[] map, int newCount, int skip = -1)
        {
            if (_vaults == null) return;
            GuildVault v = VaultOf(g, false);
            if (v == null) return;
            // The rights follow the rank map, then Shape fits them to the new rank count.
            v.Rights = GuildRanks.Remap(v.Rights, map, newCount, _ => null, skip);
            GuildBankRules.Shape(v, newCount, DefaultStacks, DefaultCopper, DefaultRepair);
            v.Seq++;
            Save();
        }
        public static void NoteRank(Guild g, string by, string text)
        {
            if (!Enabled || _vaults == null) return;
            GuildVault v = VaultOf(g, false);
            if (v == null) return;
            long now = Now;
            GuildBankRules.AddLog(v, new VaultLogLine { T = now, Name = by ?? "", Kind = "rank", Text = text }, now, LogDays, LogMax);
            Save();
        }

        // A guild may not disband while deposits are still on their way into its vault.
        public static string BeforeDisband(Guild g)
        {
            GuildVault v = VaultOf(g, false);
            return v != null && WaitingCount(v) > 0 ? "Items are still on their way into the guild vault. Try again in a moment." : null;
        }

        public static void OnDisband(Guild g, string by)
        {
            GuildVault v = VaultOf(g, false);
            // Without mail the disband leaves the vault live and untouched.
            if (v == null || !MailServer.Active) return;
            // The Guild Master, falling back to whoever disbanded.
            string to = g.Members.FirstOrDefault(m => m.Rank == 0)?.Name ?? by;
            // The treasury goes out only while the vault is enabled. Otherwise Hall.Gold is left
            // as it is.
            long treasury = Enabled && g.Hall != null ? Math.Max(0, g.Hall.Gold) : 0;
            long now = Now;
            // A nonzero Disbanded hides the vault from VaultOf, so the same guild can never reach
            // it again.
            v.Disbanded = now; v.DisbandedTo = to ?? "";
            if (treasury > 0) g.Hall.Gold = 0; // the vault leaves with the copper
            GuildBankRules.AddLog(v, new VaultLogLine { T = now, Name = by ?? "", Kind = "tab", Text = $"disbanded the guild; the vault went to {to} by mail" }, now, LogDays, LogMax);
            // The disband is saved before any mail is sent.
            Save();

            // Everything stored, one mail per MaxItems stacks; the treasury rides the first one.
            List<StoredItem> items = new List<StoredItem>();
            foreach (VaultTab tab in v.Tabs)
                foreach (BankItem s in tab.Items)
                {
                    ItemDrop.ItemData it = s.ToItem();
                    // Items that can't be packed stay in the saved vault record and are logged.
                    StoredItem hoard = it != null ? StoredItem.Describe(StoredItem.Pack(it), out _) : null;
                    if (hoard != null) items.Add(hoard);
                    else Plugin.Log.LogWarning(
                        $"Guild vault: {s.Prefab} x{s.Stack} of <{g.Name}> could not be mailed; it stays in the vault record");
                }
            int cap = Math.Max(1, MailServer.MaxItems);
            // With a cap of 10, 23 stacks make 3 mails. No stacks but some copper make 1 mail, and
            // nothing at all sends no mail.
            int count = Math.Max(treasury > 0 ? 1 : 0, (items.Count + cap - 1) / cap);
            for (int page = 0; page < count; page++)
                MailServer.Deliver(to, MailFrom, $"The vault of <{g.Name}> ({page + 1}/{count})",
                    "Your guild was disbanded; this is what its vault held.",
                    page == 0 ? treasury : 0, items.Skip(page * cap).Take(cap).ToList(), 0L, true,
                    $"guildvault:{g.Name}:{g.Created}:{page}");
            Plugin.Log.LogInfo(
                $"Guild vault: <{g.Name}> disbanded; {items.Count} stacks and {treasury}c mailed to {to} in {count} mails");
        }

        // The vault of a guild name: a live one ahead of disbanded ones, the most recently updated first.
        private static GuildVault Find(string guild)
            => _vaults == null ? null
            : _vaults.Where(v => string.Equals(v.Guild, guild, StringComparison.OrdinalIgnoreCase))
                     .OrderBy(v => v.Disbanded != 0).ThenByDescending(v => v.Updated).FirstOrDefault();

        public static object AdminView(string guild)
        {
            GuildVault v = Find(guild ?? "");
            if (v == null) return new { found = false, switchedOn = Enabled };
            Guild current = _vaults?.Count >= 0 ? GuildServer.All.FirstOrDefault(x => x.Created == v.GuildCreated
                && string.Equals(x.Name, v.Guild, StringComparison.OrdinalIgnoreCase)) : null;
            // Every tab, its contents described.
            return new
            {
                found = true, switchedOn = Enabled, guild = v.Guild, guildCreated = v.GuildCreated,
                disbanded = v.Disbanded, disbandedTo = v.DisbandedTo, seq = v.Seq, updated = v.Updated,
                treasury = current?.Hall?.Gold ?? 0, waiting = WaitingCount(v),
                tabs = v.Tabs.Select((t, i) => new { index = i, name = t.Name, rows = t.Rows, open = t.Open,
                    items = t.Items.Select(BankClient.Describe).ToArray() }).ToArray(),
                rights = v.Rights, use = v.Use,
            };
        }

        // The newest lines of a guild's item and money logs.
        public static List<KeyValuePair<long, string>> LogTail(Guild g, int count)
        {
            GuildVault v = _vaults == null ? null : VaultOf(g, false);
            var lines = new List<KeyValuePair<long, string>>();
            if (v == null) return lines;
            foreach (VaultLogLine l in v.Log) lines.Add(new KeyValuePair<long, string>(l.T, (l.Name + " " + l.Text).Trim()));
            foreach (VaultLogLine l in v.Money)
            {
                string t = l.Kind == "in" ? "put in" : l.Kind == "out" ? "took out" : l.Kind == "repair" ? "repaired for" : l.Text;
                lines.Add(new KeyValuePair<long, string>(l.T, (l.Name + " " + t + " " + Economy.Format(l.Copper)).Trim()));
            }
            // Both logs are merged, newest first, and at least one line is returned.
            return lines.OrderByDescending(r => r.Key).Take(Math.Max(1, count)).ToList();
        }

        public static object AdminLog(string guild, int limit)
        {
            GuildVault v = Find(guild ?? "");
            if (v == null) return new { found = false };
            // The lists are reversed to put the latest-added lines first.
            return new { found = true, guild = v.Guild,
                items = v.Log.AsEnumerable().Reverse().Take(Math.Max(1, limit)).ToArray(),
                money = v.Money.AsEnumerable().Reverse().Take(Math.Max(1, limit)).ToArray() };
        }

        public static bool TestReset(string guild)
        {
            if (_vaults == null) return false;
            // Live and disbanded vaults of the name are removed together with their waiting
            // batches.
            int removed = _vaults.RemoveAll(v => string.Equals(v.Guild, guild, StringComparison.OrdinalIgnoreCase));
            foreach (GuildVault v in Waiting.Keys.Where(v => string.Equals(v.Guild, guild, StringComparison.OrdinalIgnoreCase)).ToList()) Waiting.Remove(v);
            if (removed > 0) Save();
            return removed > 0;
        }

        public static bool TestGuildPoints(string guild, long points)
        {
            Guild g = GuildServer.All.FirstOrDefault(x => string.Equals(x.Name, guild, StringComparison.OrdinalIgnoreCase));
            if (g == null) return false;
            g.Prog.Points = points;
            GuildServer.Save();
            CheckMilestones(g);
            return true;
        }

        // Test hook: backdates a member's join time so the age gate can be exercised.
        public static bool TestAgeMember(string name, double hours)
        {
            GuildMember m = GuildServer.GuildOf(name)?.Find(name);
            if (m == null) return false;
            // 24 hours moves the join 86400 seconds back.
            m.Joined -= (long)(hours * 3600);
            GuildServer.Save();
            return true;
        }

        // Test hook: clears a guild vault's daily use.
        public static bool TestClearUse(string guild)
        {
            GuildVault v = Find(guild ?? "");
            if (v == null) return false;
            v.Use.Clear();
            Save();
            return true;
        }

        // Test hook: breaks the host's vault file and reloads it: the vault stays closed and the
        // unreadable file is kept for an admin.
        public static object TestBreakFile()
        {
            if (_world == null) return new { ok = false };
            string path = PathFor(_world);
            // Two saves first, so the broken file has copies behind it.
            Save(); Save();
            File.WriteAllText(path, "{ broken");
            bool loaded = Reload();
            return new { ok = loaded, vaults = _vaults?.Count ?? 0, kept = File.Exists(path + ".bad") };
        }
    }
}
