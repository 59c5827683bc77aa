/*
 * Manages this home realm's side of visits, in which a character travels to another realm (the
 * host) and comes back, and keeps those visits and each account's travel budget in
 * characters/visits.json. Begin asks the host over HubNotes whether it will take the character,
 * then adds an AwayEntry in the leaving state. Tick steps each active entry about once a second:
 * once the player has logged out and a fresh save exists, Package writes a signed package and the
 * entry becomes sent; Post hands it to the hub, and Poll watches until the host's receipt makes it
 * hosted. While hosted, the host's checkpoints arrive through OnCheckpoint, which checks and
 * stores the character and renews the lease. A final checkpoint brings the character home, and a
 * lapsed lease reclaims it. Tick loads the store on first use; until then most queries return
 * empty or neutral answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server.Hub;
using ValheimMMO.Server.Transfer;
using ValheimMMO.Social;

namespace ValheimMMO.Server.Visit
{
    public static class VisitHome
    {
        /// <summary>
        /// Hub and HubNotes message types: Type labels the package sent by Post, CheckType is the
        /// question Begin and Check ask the host, CheckpointType is the handler Register installs,
        /// and DropType is the note Reclaim sends to the host.
        /// </summary>
        public const string Type = "visit";
        public const string CheckType = "visit_check";
        public const string CheckpointType = "visit_cp";
        public const string DropType = "visit_drop";

        /// <summary>
        /// Entry states. IsActive treats leaving, sent and hosted as a visit in progress. Returned,
        /// reclaimed and cancelled are ended, and Tick prunes them once they have not been updated
        /// for 14 days. Poll and TryCancel also compare Cancelled against the hub's own state
        /// strings.
        /// </summary>
        public const string Leaving = "leaving";
        public const string Sent = "sent";
        public const string Hosted = "hosted";
        public const string Returned = "returned";
        public const string Reclaimed = "reclaimed";
        public const string Cancelled = "cancelled";

        /// <summary>
        /// _store stays null until Load runs. _broken is set when the record and every backup are
        /// unreadable, and it keeps Ready false. _next is the Time.time at which Tick may run
        /// again.
        /// </summary>
        private static Store _store;
        private static bool _broken;
        private static float _next;

        /// <summary>
        /// Test overrides, where a negative value means use the config. TestMaxSwitches is a count,
        /// TestSwitchCooldown and TestChoseHome are minutes, and TestMinStay is already in seconds.
        /// FaultAt "hold_package" stops leaving entries from being packed, and "ignore_checkpoints"
        /// makes OnCheckpoint answer with an error.
        /// </summary>
        public static int TestMaxSwitches = -1;
        public static int TestSwitchCooldown = -1;
        public static int TestMinStay = -1;
        public static int TestChoseHome = -1;
        public static string FaultAt = "";

        /// <summary>
        /// Trips allowed per rolling hour; this falls back to 6 when the config entry is absent.
        /// </summary>
        private static int MaxSwitches =>
            TestMaxSwitches < 0 ? Visits.MaxSwitchesPerHour?.Value ?? 6 : TestMaxSwitches;

        /// <summary>
        /// Block length in seconds once the hourly limit is hit, for example the default 30 minutes
        /// gives 1800.
        /// </summary>
        private static long SwitchCooldown =>
            (TestSwitchCooldown < 0 ? Visits.SwitchCooldownMinutes?.Value ?? 30 : TestSwitchCooldown) * 60L;

        /// <summary>
        /// Seconds a character must stay home after a visit before leaving again; the default of 3
        /// minutes gives 180. The test value is used as seconds without conversion.
        /// </summary>
        private static long MinStay =>
            TestMinStay < 0 ? (Visits.MinStayMinutes?.Value ?? 3) * 60L : TestMinStay;

        public static int SwitchBudget => MaxSwitches;

        /// <summary>
        /// Records a trip in the account's one-hour sliding window, then drops stamps older than an
        /// hour. Non-run visits call this twice, once when the package is sent and once in Arrived,
        /// so a full round trip uses two slots. _store must be loaded before this is called.
        /// </summary>
        private static void CountSwitch(string account)
        {
            if (string.IsNullOrEmpty(account))
                return;
            if (!_store.Switches.TryGetValue(account, out List<long> times))
                _store.Switches[account] = times = new List<long>();
            times.Add(Visits.Now);
            times.RemoveAll(t => t < Visits.Now - 3600L);
        }

        /// <summary>
        /// Counts only stamps inside the last hour, so old stamps that have not been pruned yet do
        /// not count.
        /// </summary>
        public static int SwitchesThisHour(string account)
        {
            if (_store == null || account == null || !_store.Switches.TryGetValue(account, out List<long> times))
                return 0;
            return times.Count(t => t >= Visits.Now - 3600L);
        }

        /// <summary>
        /// Checks, in order, an active block, the hourly limit and the minimum stay after coming
        /// home. Hitting the limit is not only reported: it stores a block until now plus the
        /// cooldown and saves, so later calls show the remaining time. Minutes are rounded up, for
        /// example 61 s left gives (61 + 59) / 60 = 2 min. The minimum-stay wait is given in
        /// seconds.
        /// </summary>
        public static string BudgetProblem(string account)
        {
            if (_store == null || string.IsNullOrEmpty(account))
                return null;
            long now = Visits.Now;
            if (_store.SwitchBlocked.TryGetValue(account, out long blockedUntil) && blockedUntil > now)
                return $"Travel limit reached: you can travel to another realm again in {(blockedUntil - now + 59L) / 60L} min.";
            if (SwitchesThisHour(account) >= MaxSwitches)
            {
                _store.SwitchBlocked[account] = now + SwitchCooldown;
                Save();
                return $"Travel limit reached ({MaxSwitches} realm trips an hour): you can travel to another realm again in {SwitchCooldown / 60L} min.";
            }
            if (_store.CameHome.TryGetValue(account, out long cameHome) && now - cameHome < MinStay)
                return $"You just came home: you can travel to another realm again in {MinStay - (now - cameHome)} s.";
            return null;
        }

        /// <summary>
        /// Gives the same answer as BudgetProblem but has no side effects: it neither stores a
        /// block nor saves.
        /// </summary>
        public static bool BudgetBlocks(string account)
        {
            if (_store == null || string.IsNullOrEmpty(account))
                return false;
            return BudgetWait(account) > 0L || SwitchesThisHour(account) >= MaxSwitches;
        }

        /// <summary>
        /// Returns a lazy query over the live list, so it reflects later changes until it is
        /// enumerated.
        /// </summary>
        public static IEnumerable<string> AwayNames()
        {
            if (_store == null)
                return Enumerable.Empty<string>();
            return _store.Away.Where(IsActive).Select(e => e.Name);
        }

        /// <summary>
        /// Matches any active state, including a visit that has not reached the host yet. Returns
        /// the host's display name.
        /// </summary>
        public static string AwayRealmName(string name)
        {
            return _store?.Away.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase) && IsActive(e))?.HostName;
        }

        /// <summary>
        /// Unlike AwayRealmName, this matches only hosted visits and returns the host's realm id.
        /// </summary>
        public static string AwayHost(string name)
        {
            return _store?.Away.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase) && e.State == Hosted)?.Host;
        }

        /// <summary>
        /// Returns the longer of two waits, clamped at zero: what is left of a stored block, and
        /// what is left of the minimum stay. For example, coming home 60 s ago with a 180 s stay
        /// gives 120.
        /// </summary>
        public static long BudgetWait(string account)
        {
            if (_store == null || string.IsNullOrEmpty(account))
                return 0L;
            long now = Visits.Now;
            long wait = 0L;
            if (_store.SwitchBlocked.TryGetValue(account, out long blockedUntil))
                wait = Math.Max(wait, blockedUntil - now);
            if (_store.CameHome.TryGetValue(account, out long cameHome))
                wait = Math.Max(wait, MinStay - (now - cameHome));
            return Math.Max(0L, wait);
        }

        /// <summary>
        /// Clears the trip window, the block and the came-home stamp. It leaves the ChoseHome pause
        /// in place.
        /// </summary>
        public static void ResetBudget(string account)
        {
            if (_store == null || account == null)
                return;
            _store.Switches.Remove(account);
            _store.SwitchBlocked.Remove(account);
            _store.CameHome.Remove(account);
            Save();
        }

        /// <summary>
        /// Pauses the account until now plus the configured minutes, then drops other pauses that
        /// have already run out. OnCheckpoint calls this when a final checkpoint says the player
        /// chose to come home.
        /// </summary>
        public static void ChoseHome(string account)
        {
            if (_store == null || string.IsNullOrEmpty(account))
                return;
            int minutes = TestChoseHome < 0 ? Visits.ChoseHomeCooldownMinutes?.Value ?? 30 : TestChoseHome;
            _store.ChoseHome[account] = Visits.Now + minutes * 60L;
            foreach (string expired in _store.ChoseHome.Where(kv => kv.Value < Visits.Now).Select(kv => kv.Key).ToList())
                _store.ChoseHome.Remove(expired);
            Save();
        }

        /// <summary>
        /// Returns the seconds left on the pause, or 0 when there is no pause or it has already
        /// ended.
        /// </summary>
        public static long AutoPausedFor(string account)
        {
            if (_store == null || account == null || !_store.ChoseHome.TryGetValue(account, out long until))
                return 0L;
            return Math.Max(0L, until - Visits.Now);
        }

        /// <summary>
        /// Saves only when a pause was actually removed.
        /// </summary>
        public static void EndPause(string account)
        {
            if (_store != null && account != null && _store.ChoseHome.Remove(account))
                Save();
        }

        /// <summary>
        /// Everything lives under the BepInEx config path in ValheimMMO/characters. Packages go in
        /// a visits subfolder next to visits.json.
        /// </summary>
        private static string Dir => Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "characters");

        private static string FilePath => Path.Combine(Dir, "visits.json");

        private static string PackageDir => Path.Combine(Dir, "visits");

        /// <summary>
        /// Replaces any character outside letters, digits, underscore and hyphen with an
        /// underscore, so "v-ab/c" becomes "out-v-ab_c.json".
        /// </summary>
        private static string PackagePath(string id)
        {
            return Path.Combine(PackageDir, "out-" + Regex.Replace(id, "[^A-Za-z0-9_\\-]", "_") + ".json");
        }

        /// <summary>
        /// Returns an empty sequence while the store is not loaded.
        /// </summary>
        public static IEnumerable<AwayEntry> Entries => _store?.Away ?? Enumerable.Empty<AwayEntry>();

        /// <summary>
        /// A stored lease of zero or less means use the realm-wide Visits.Lease. In Begin, only run
        /// visits set their own lease.
        /// </summary>
        private static long LeaseOf(AwayEntry e)
        {
            return e.Lease <= 0L ? Visits.Lease : e.Lease;
        }

        private static bool IsActive(AwayEntry e)
        {
            return e.State == Leaving || e.State == Sent || e.State == Hosted;
        }

        /// <summary>
        /// ActiveFor matches names without regard to case, while ActiveForAccount needs an exact
        /// account match. Either returns null while the store is unloaded.
        /// </summary>
        public static AwayEntry ActiveFor(string name)
        {
            return _store?.Away.FirstOrDefault(e => IsActive(e) && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static AwayEntry ActiveForAccount(string account)
        {
            return _store?.Away.FirstOrDefault(e => IsActive(e) && e.Account == account);
        }

        public static AwayEntry Find(string id)
        {
            return _store?.Away.FirstOrDefault(e => e.Id == id);
        }

        /// <summary>
        /// Drops the store in memory only; the next Tick loads it again from disk.
        /// </summary>
        internal static void Unload()
        {
            _store = null;
        }

        /// <summary>
        /// Recovery ladder. A readable record is copied to .bak for the next start. If the record
        /// exists but cannot be read, the backup suffixes are tried in order. If none can be read,
        /// visits are marked broken and start from an empty store, so Ready stays false. A missing
        /// file simply means a fresh start. The null checks at the end cover JSON that sets a
        /// collection to null.
        /// </summary>
        private static void Load()
        {
            bool existed = File.Exists(FilePath);
            _store = Read(FilePath);
            if (_store != null)
            {
                try
                {
                    File.Copy(FilePath, FilePath + ".bak", true);
                }
                catch (IOException)
                {
                }
            }
            else if (existed)
            {
                _store = AtomicFile.BackupSuffixes.Select(suffix => Read(FilePath + suffix)).FirstOrDefault(s => s != null);
                if (_store == null)
                {
                    _broken = true;
                    _store = new Store();
                    Plugin.Log.LogError("Visits: the record can't be read and has no good copy: visits are OFF until an admin repairs characters/visits.json");
                }
                else
                {
                    Plugin.Log.LogError("Visits: the record couldn't be read: using the copy from the last start (visits.json.bak)");
                }
            }
            else
            {
                _store = new Store();
            }

            if (_store.Away == null)
                _store.Away = new List<AwayEntry>();
            if (_store.ChoseHome == null)
                _store.ChoseHome = new Dictionary<string, long>();
            if (_store.Switches == null)
                _store.Switches = new Dictionary<string, List<long>>();
            if (_store.SwitchBlocked == null)
                _store.SwitchBlocked = new Dictionary<string, long>();
            if (_store.CameHome == null)
                _store.CameHome = new Dictionary<string, long>();

            Plugin.Log.LogInfo($"Visits: {_store.Away.Count(IsActive)} characters away on other realms");
        }

        /// <summary>
        /// Returns null only when the file is missing or fails with an IO or JSON error; any other
        /// exception passes through. JSON that deserializes to null gives an empty Store.
        /// </summary>
        private static Store Read(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return null;
                return JsonConvert.DeserializeObject<Store>(File.ReadAllText(path)) ?? new Store();
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException)
            {
                Plugin.Log.LogError("Visits: could not read " + path + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Logs the failure and rethrows it, so the caller stops. Callers such as Cancel and
        /// Package change the entry in memory before saving, so that change stays in memory even
        /// though it was not written. Inside Tick, the exception is caught per entry and the entry
        /// is retried 10 s later.
        /// </summary>
        private static void Save()
        {
            try
            {
                JsonStore.Save(FilePath, _store);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Visits: could not save " + FilePath + ": " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Keeps the last 40 notes per entry, each stamped with the UTC time of day, and also
        /// forwards the line to the realm-wide visit log with the entry's id, name and host.
        /// </summary>
        private static void Note(AwayEntry e, string line)
        {
            e.Notes.Add($"{DateTime.UtcNow:HH:mm:ss} {line}");
            if (e.Notes.Count > 40)
                e.Notes.RemoveAt(0);
            Visits.Note(e.Id + " (" + e.Name + " -> " + e.Host + "): " + line);
        }

        /// <summary>
        /// New visits need readable records, an active character server and a ready transfer
        /// server.
        /// </summary>
        public static bool Ready => !_broken && _store != null && CharacterServer.Active && TransferServer.Ready;

        /// <summary>
        /// Returns null when the account has no active visit, or when the visit is still leaving
        /// and the account is still in the world, because the player has not left yet. Otherwise it
        /// refuses: another character gets the one-at-a-time message, and the same character gets
        /// the lease in minutes, rounded up to at least 1. For example, a 600 s lease gives 10.
        /// </summary>
        public static string RefuseEntry(string name, string account)
        {
            AwayEntry away = ActiveForAccount(account);
            if (away == null || away.State == Leaving && CharacterServer.InWorld(account))
                return null;
            if (!string.Equals(away.Name, name, StringComparison.OrdinalIgnoreCase))
                return away.Name + " of this account is visiting " + away.HostName + ": one character at a time.";
            return string.Format("{0} is visiting {1}. Its visit has to end there first (it comes home by itself within {2} minutes if {3} can't be reached).",
                away.Name, away.HostName, Math.Max(1L, (LeaseOf(away) + 59L) / 60L), away.HostName);
        }

        public static string RefuseDelete(string name)
        {
            return ActiveFor(name) == null ? null : "That character is visiting another realm.";
        }

        public static string RefuseErase(string account)
        {
            return ActiveForAccount(account) == null ? null : "A character of that account is visiting another realm: wait until it is home.";
        }

        /// <summary>
        /// This payload lets the host judge the visit. Seed and version allow a comparison between
        /// realms, and detail defaults to an empty object.
        /// </summary>
        private static JObject CheckRequest(string account, CharacterServer.Record record, string purpose, JObject detail)
        {
            return new JObject
            {
                ["account"] = account,
                ["name"] = record.Name,
                ["purpose"] = purpose,
                ["seed"] = Visits.Seed,
                ["version"] = HubClient.Version,
                ["level"] = record.Level,
                ["detail"] = detail ?? new JObject()
            };
        }

        /// <summary>
        /// Checks the player both before asking the host and again in the callback, because the
        /// player may die, fly or switch characters while the question is pending. The callback
        /// also requires that the peer still plays the same record. The return point is the peer's
        /// reference position, or the arrival point when the peer is gone. The player has
        /// LeaveSeconds (default 60) to log out. Run visits take their lease and display name from
        /// the detail. done(null) means success; otherwise done receives the reason.
        /// </summary>
        public static void Begin(long peer, string purpose, string host, JObject detail, Vector3 arrive, Action<string> done)
        {
            string name = CharacterServer.CharacterOf(peer);
            string account = CharacterServer.AccountOf(peer);
            string problem = PeerProblem(peer) ?? WhyNot(name, account, purpose, host);
            if (problem != null)
            {
                done(problem);
                return;
            }
            CharacterServer.Record record = CharacterServer.ByName(name);
            JObject request = CheckRequest(account, record, purpose, detail);
            HubNotes.Ask(CheckType, host, request, answer =>
            {
                if (!((bool?)answer["ok"] ?? false))
                {
                    done((string)answer["why"] ?? "That realm can't take visitors right now.");
                    return;
                }
                string versionProblem = RealmVersion.Problem((string)answer["name"] ?? host, (string)answer["version"], HubClient.Version);
                if (versionProblem != null)
                {
                    done(versionProblem);
                    return;
                }
                string again = PeerProblem(peer) ?? WhyNot(CharacterServer.CharacterOf(peer), account, purpose, host);
                if (again != null || CharacterServer.CharacterOf(peer) != record.Name)
                {
                    done(again ?? "You are no longer in the world.");
                    return;
                }
                ZNetPeer znetPeer = ZNet.instance.GetPeer(peer);
                Vector3 returnAt = znetPeer != null ? znetPeer.m_refPos : arrive;
                AwayEntry entry = new AwayEntry
                {
                    Id = "v-" + ValheimMMO.Server.Identity.RealmCrypto.RandomHex(12),
                    Account = account,
                    Name = record.Name,
                    Host = host,
                    HostName = (string)answer["name"] ?? host,
                    Purpose = purpose,
                    State = Leaving,
                    Created = Visits.Now,
                    Updated = Visits.Now,
                    LeaveBy = Visits.Now + (Visits.LeaveSeconds?.Value ?? 60),
                    Return = Visits.Vec(returnAt),
                    Arrive = Visits.Vec(arrive),
                    Detail = detail ?? new JObject()
                };
                // A run uses a lease chosen for its purpose and takes its display name from the
                // detail's "place", falling back to the host's name.
                if (purpose == "run")
                {
                    entry.Lease = Visits.LeaseFor(purpose);
                    entry.HostName = (string)entry.Detail["place"] ?? entry.HostName;
                }
                ValheimMMO.Party.PartyHub.Departing(record.Name, host, entry.Detail);
                _store.Away.Add(entry);
                Save();
                Note(entry, account + " travels to " + entry.HostName + " (" + purpose + ")");
                // Trips are counted only later, in Package, so the client is shown the coming trip
                // as +1 now. Run visits do not use the budget.
                Visits.Send(peer, "budget", new JObject
                {
                    ["trips"] = SwitchesThisHour(account) + (purpose != "run" ? 1 : 0),
                    ["budget"] = SwitchBudget
                });
                Visits.Send(peer, "travel", JObject.Parse(TravelOrder.Make(entry.Id, HubClient.RealmId, host, entry.HostName, record.Name, purpose, false, "Travelling to " + entry.HostName + "...")));
                done(null);
            }, error => done("That realm can't be reached right now."), 8d);
        }

        /// <summary>
        /// Runs the same checks and asks the host the same question as Begin, but creates no entry.
        /// done receives null when the host accepts and the versions fit.
        /// </summary>
        public static void Check(long peer, string purpose, string host, JObject detail, Action<string> done)
        {
            string name = CharacterServer.CharacterOf(peer);
            string account = CharacterServer.AccountOf(peer);
            string problem = PeerProblem(peer) ?? WhyNot(name, account, purpose, host);
            if (problem != null)
            {
                done(problem);
                return;
            }
            CharacterServer.Record record = CharacterServer.ByName(name);
            JObject request = CheckRequest(account, record, purpose, detail);
            HubNotes.Ask(CheckType, host, request, answer =>
            {
                if (!((bool?)answer["ok"] ?? false))
                {
                    done((string)answer["why"] ?? "That realm can't take visitors right now.");
                    return;
                }
                done(RealmVersion.Problem((string)answer["name"] ?? host, (string)answer["version"], HubClient.Version));
            }, error => done("That realm can't be reached right now."), 8d);
        }

        /// <summary>
        /// A missing health value reads as 1, so a body without that field does not count as dead.
        /// </summary>
        public static string PeerProblem(long peer)
        {
            if (AntiCheat.OnFlight(peer))
                return "You can't travel to another realm while you are on a flight.";
            ZDO body = ValheimMMO.QuickWins.Hearthstone.BodyOf(peer);
            if (body != null && body.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                return "You can't travel to another realm while you are dead.";
            if (ValheimMMO.World.DeathSystem.GhostOn(body))
                return "You can't travel to another realm as a spirit: return to your body first.";
            return null;
        }

        /// <summary>
        /// Checks run from cheapest to most specific: realm switches, readiness, identity, the host
        /// being this realm, the character's own flags, visits already in progress, the budget
        /// (skipped for runs), pending transfers and battles. Only battleground visits may start
        /// during a match.
        /// </summary>
        public static string WhyNot(string name, string account, string purpose, string host)
        {
            if (!Visits.On)
                return "Visits to other realms are off on this realm.";
            if (!Visits.UseOn(purpose))
                return "That kind of visit is off on this realm.";
            if (!Ready)
                return "The realm is starting. Try again in a minute.";
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(account))
                return "You are not in the world.";
            if (host == HubClient.RealmId)
                return "You are already on that realm.";
            CharacterServer.Record record = CharacterServer.ByName(name);
            if (record == null)
                return "You are not in the world.";
            if (record.Visitor)
                return "You are visiting this realm: go home first.";
            if (record.Gm)
                return "GM characters don't visit other realms.";
            if (ActiveForAccount(account) != null)
                return "A character of yours is already visiting another realm.";
            if (purpose != "run")
            {
                string budget = BudgetProblem(account);
                if (budget != null)
                    return budget;
            }
            if (TransferServer.ActiveOut(record.Name) != null
                || TransferServer.Outgoing.Any(t => t.Account == account && (t.State == "locked" || t.State == Sent || t.State == "finishing")))
                return "A character of yours is moving to another realm.";
            if (ValheimMMO.Battlegrounds.BgServer.MatchOf(record.Name) != null && purpose != "battleground")
                return "Finish or leave your battle first.";
            return null;
        }

        /// <summary>
        /// Checkpoints from hosts come in as HubNotes questions, and OnCheckpoint's return value is
        /// the answer.
        /// </summary>
        internal static void Register()
        {
            HubNotes.OnAsk(CheckpointType, OnCheckpoint);
        }

        /// <summary>
        /// Steps only entries that are active, not waiting on a hub call and past their NextTry.
        /// The list is copied first because Step changes entries. An exception in one entry delays
        /// only that entry by 10 s. Ended entries are removed after 1209600 s (14 days) without an
        /// update.
        /// </summary>
        public static void Tick()
        {
            if (_store == null)
                Load();
            if (Time.time < _next)
                return;
            _next = Time.time + 1f;

            foreach (AwayEntry entry in _store.Away.Where(x => IsActive(x) && !x.Busy && Time.time >= x.NextTry).ToList())
            {
                try
                {
                    Step(entry);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"Visits: {entry.Id} failed: {ex}");
                    entry.NextTry = Time.time + 10f;
                }
            }

            long old = Visits.Now - 1209600L;
            if (_store.Away.RemoveAll(x => !IsActive(x) && x.Updated < old) > 0)
                Save();
        }

        /// <summary>
        /// Leaving: the package waits while the player is still online, and also until a good save
        /// newer than the entry exists, so it holds the state from after the travel order; either
        /// wait ends in a cancel once LeaveBy passes. Sent: waits for the hub to be configured,
        /// posts once, then polls. Hosted: accepted checkpoints keep pushing LeaseUntil forward, so
        /// reaching it means the host went silent.
        /// </summary>
        private static void Step(AwayEntry e)
        {
            switch (e.State)
            {
                case Leaving:
                    if (CharacterServer.InWorld(e.Account) || CharacterServer.PeerOfCharacter(e.Name) != 0L)
                    {
                        if (Visits.Now > e.LeaveBy)
                            Cancel(e, "The player didn't leave in time.");
                        return;
                    }
                    if (FaultAt == "hold_package")
                        return;
                    if (CharacterServer.GoodSaveAt(e.Name) < e.Created)
                    {
                        if (Visits.Now > e.LeaveBy)
                            Cancel(e, "No save of the character arrived after the travel order, so it stays home.");
                        return;
                    }
                    Package(e);
                    return;
                case Sent:
                    if (!HubClient.Configured)
                    {
                        e.NextTry = Time.time + 10f;
                        return;
                    }
                    if (!e.Posted)
                    {
                        Post(e);
                        return;
                    }
                    Poll(e);
                    return;
                case Hosted:
                    if (Visits.Now > e.LeaseUntil)
                        Reclaim(e, $"{e.HostName} sent nothing for {LeaseOf(e) / 60L} minutes.");
                    return;
            }
        }

        /// <summary>
        /// Sets the logout point to the arrival point so the character spawns there on the host.
        /// Detail is deep-copied, so the additions for the host do not change the entry's own
        /// Detail. The package file is written before the state becomes sent, so Post can read it
        /// again later. A null package means this realm could not sign it, and the visit is
        /// cancelled.
        /// </summary>
        private static void Package(AwayEntry e)
        {
            CharacterData data = CharacterServer.ExportForTransfer(e.Name, out CharacterServer.TransferRecord record);
            if (data == null)
            {
                Cancel(e, "The character's data is missing.");
                return;
            }
            data.HaveLogout = true;
            data.Logout = Visits.Vec(e.Arrive);
            data.FirstSpawn = false;

            VisitPackage.Content content = new VisitPackage.Content
            {
                Record = record,
                Character = Convert.ToBase64String(data.ToBytes()),
                Parts = VisitParts.Export(e.Name),
                Detail = (JObject)e.Detail.DeepClone()
            };
            content.Detail["arrive"] = new JArray(e.Arrive.Cast<object>().ToArray());
            content.Detail["seed"] = Visits.Seed;
            content.Detail["version"] = HubClient.Version;
            content.Detail["homeName"] = Visits.RealmName;
            VisitAccount.Export(content.Parts, e.Name, e.Account);
            VisitCarry.Forget(e.Name);

            string package = VisitPackage.Make(e.Id, HubClient.RealmId, e.Host, e.Account, e.Name, e.Purpose, e.Epoch, LeaseOf(e), content);
            if (package == null)
            {
                Cancel(e, "This realm can't sign the visit (" + (HubKey.Problem ?? "no key") + ").");
                return;
            }
            Directory.CreateDirectory(PackageDir);
            AtomicFile.WriteAllBytes(PackagePath(e.Id), Encoding.UTF8.GetBytes(package), false, true);

            e.State = Sent;
            e.SentAt = Visits.Now;
            e.Updated = Visits.Now;
            if (e.Purpose != "run")
                CountSwitch(e.Account);
            Save();
            Note(e, "packed (level " + record.Level + ")");
            Post(e);
        }

        /// <summary>
        /// Rereads the package from disk on every attempt. Busy keeps Tick away until the call
        /// ends. Both callbacks first check that the entry is still sent, since a checkpoint or a
        /// forced return may have changed it meanwhile. A refusal cancels the visit, while other
        /// errors retry after 5 s. Posted is not saved to disk, so after a restart the package is
        /// posted again.
        /// </summary>
        private static void Post(AwayEntry e)
        {
            string package;
            try
            {
                package = File.ReadAllText(PackagePath(e.Id));
            }
            catch (IOException ex)
            {
                Cancel(e, "The package can't be read: " + ex.Message);
                return;
            }
            e.Busy = true;
            JObject message = new JObject
            {
                ["id"] = e.Id,
                ["type"] = Type,
                ["to"] = e.Host,
                ["payload"] = package,
                ["meta"] = new JObject
                {
                    ["account"] = e.Account,
                    ["character"] = e.Name,
                    ["purpose"] = e.Purpose,
                    ["epoch"] = e.Epoch
                }
            };
            HubClient.Call("send", message, r =>
            {
                e.Busy = false;
                if (e.State != Sent)
                    return;
                e.Posted = true;
                e.NextTry = Time.time + 1f;
            }, (error, refused) =>
            {
                e.Busy = false;
                if (refused && e.State == Sent)
                {
                    Cancel(e, error);
                    return;
                }
                e.NextTry = Time.time + 5f;
            }, 20000);
        }

        /// <summary>
        /// Reacts to the hub's view of the message. done: the host's receipt must verify and read
        /// accepted, otherwise polling retries after 10 s. refused or cancelled: the visit is
        /// cancelled. unknown: the package is posted again. new: if the host has not claimed it by
        /// SentAt + ClaimSeconds (default 90) + 30, for example 1000 + 90 + 30 = 1120, the hub is
        /// asked to cancel. claimed: past SentAt + claim + lease + 300 (1990 with a 600 s lease),
        /// the visit is reclaimed.
        /// </summary>
        private static void Poll(AwayEntry e)
        {
            e.Busy = true;
            HubClient.Call("get", new JObject { ["id"] = e.Id }, r =>
            {
                e.Busy = false;
                if (e.State != Sent)
                    return;
                e.NextTry = Time.time + 2f;
                switch ((string)r["state"] ?? "")
                {
                    case "done":
                        string problem = VisitAck.Check((string)r["result"], e.Id, e.Host, 0L, out VisitAck ack);
                        if (problem != null || ack.State != "accepted")
                        {
                            Note(e, "REFUSED a receipt: " + (problem ?? ack.State));
                            e.NextTry = Time.time + 10f;
                            return;
                        }
                        Hosting(e);
                        break;
                    case "refused":
                        Cancel(e, (string)r["result"]);
                        break;
                    case Cancelled:
                        Cancel(e, "The visit was called off.");
                        break;
                    case "unknown":
                        e.Posted = false;
                        break;
                    case "new":
                        if (Visits.Now > e.SentAt + (Visits.ClaimSeconds?.Value ?? 90) + 30L)
                            TryCancel(e, e.HostName + " didn't take the visit.");
                        break;
                    case "claimed":
                        if (Visits.Now > e.SentAt + (Visits.ClaimSeconds?.Value ?? 90) + LeaseOf(e) + 300L)
                            Reclaim(e, e.HostName + " never confirmed the visit.");
                        break;
                }
            }, (error, refused) =>
            {
                e.Busy = false;
                e.NextTry = Time.time + 5f;
            }, 20000);
        }

        /// <summary>
        /// Starts the first lease and sets LastCpAt, so the first checkpoint's elapsed time is
        /// measured from here.
        /// </summary>
        private static void Hosting(AwayEntry e)
        {
            e.State = Hosted;
            e.LeaseUntil = Visits.Now + LeaseOf(e);
            e.LastCpAt = Visits.Now;
            e.Updated = Visits.Now;
            Save();
            Note(e, Hosted);
        }

        /// <summary>
        /// Cancels locally only when the hub confirms the message is cancelled or unknown. If the
        /// host claimed it meanwhile, the entry stays sent and polling continues.
        /// </summary>
        private static void TryCancel(AwayEntry e, string why)
        {
            e.Busy = true;
            HubClient.Call("cancel", new JObject { ["id"] = e.Id }, r =>
            {
                e.Busy = false;
                string state = (string)r["state"];
                if (e.State == Sent && (state == Cancelled || state == "unknown"))
                    Cancel(e, why);
            }, (error, refused) =>
            {
                e.Busy = false;
                e.NextTry = Time.time + 10f;
            }, 20000);
        }

        /// <summary>
        /// Ends a visit that never started at the host. Unlike Reclaim, it does not bump the epoch,
        /// set a logout point, record a came-home time or notify the host. The player is told if
        /// still online.
        /// </summary>
        private static void Cancel(AwayEntry e, string why)
        {
            e.State = Cancelled;
            e.Error = string.IsNullOrEmpty(why) ? "The visit didn't happen." : why;
            e.Updated = Visits.Now;
            Save();
            Note(e, "cancelled: " + e.Error);
            long peer = CharacterServer.PeerOfCharacter(e.Name);
            if (peer != 0L)
                Visits.Tell(peer, "Your visit was called off: " + e.Error, true);
        }

        /// <summary>
        /// Bumping the epoch fences the host: any later checkpoint carrying the old epoch is
        /// answered "fenced". Pending mail goes back to the home mailbox, and the logout point
        /// becomes the return point. The host is sent the new epoch in a drop note. Entries that
        /// have already ended are left alone.
        /// </summary>
        public static void Reclaim(AwayEntry e, string why)
        {
            if (!IsActive(e))
                return;
            e.Epoch++;
            e.State = Reclaimed;
            e.Error = why;
            e.Updated = Visits.Now;
            RestoreMail(e);
            Save();
            Arrived(e, null);
            Note(e, "reclaimed at checkpoint " + e.Seq + ": " + why);
            HubNotes.Send(DropType, e.Host, new JObject
            {
                ["id"] = e.Id,
                ["epoch"] = e.Epoch,
                ["why"] = why
            }, null, null);
        }

        /// <summary>
        /// Chooses where the character logs in at home. By default this is the saved return point.
        /// A town visit uses the host's final position when it is not zero. A travel visit does the
        /// same, but only when y is below 1000. A run uses the instance's arrival point when one is
        /// given. Non-run visits also count a trip and start the minimum stay. This method does not
        /// save, so callers must.
        /// </summary>
        private static void Arrived(AwayEntry e, Vector3? final)
        {
            Vector3 at = Visits.Vec(e.Return);
            if (final.HasValue && e.Purpose == "town" && final.Value != Vector3.zero)
                at = final.Value;
            if (final.HasValue && e.Purpose == "travel" && final.Value != Vector3.zero && final.Value.y < 1000f)
                at = final.Value;
            if (e.Purpose == "run")
            {
                Vector3? runArrival = ValheimMMO.Server.Instances.InstanceRuns.ArrivalOf(e.Detail);
                if (runArrival.HasValue)
                    at = runArrival.Value;
            }
            CharacterServer.SetLogoutPoint(e.Name, at);
            if (e.Purpose != "run")
            {
                CountSwitch(e.Account);
                _store.CameHome[e.Account] = Visits.Now;
            }
            RestedServer.Entry rested = RestedServer.Get(e.Name, true);
            if (rested != null)
            {
                rested.LogoutUnix = Visits.Now;
                RestedServer.SaveLedger();
            }
        }

        /// <summary>
        /// Mail taken from home is carried with the visit until a checkpoint lists its claim. If
        /// none does, RestoreMail puts it back.
        /// </summary>
        internal static void AddMailClaim(AwayEntry e, MailClaim claim)
        {
            e.PendingMail.Add(claim);
            e.Updated = Visits.Now;
            Save();
            Note(e, "home mail " + claim.Claim + " handed to the visit");
        }

        /// <summary>
        /// Works on a copy of the list because every claim left over is restored and the list is
        /// then cleared.
        /// </summary>
        private static void RestoreMail(AwayEntry e)
        {
            foreach (MailClaim claim in e.PendingMail.ToList())
            {
                VisitMail.Restore(e.Name, claim);
                Note(e, "mail " + claim.Claim + " back in the mailbox (no checkpoint has it)");
            }
            e.PendingMail.Clear();
        }

        /// <summary>
        /// Every answer carries a signed ack with the lease time left, which is 0 for an unknown
        /// visit. Only outcomes other than accepted are noted.
        /// </summary>
        private static JObject Answer(AwayEntry e, string id, long epoch, long seq, string state, string why)
        {
            if (state != "accepted" && e != null)
                Note(e, $"checkpoint {seq}: {state}{(string.IsNullOrEmpty(why) ? "" : ": " + why)}");
            long leaseLeft = e != null ? Math.Max(0L, e.LeaseUntil - Visits.Now) : 0L;
            return new JObject { ["ack"] = VisitAck.Make(id, HubClient.RealmId, epoch, seq, state, leaseLeft, why) };
        }

        /// <summary>
        /// Checks run in order. The checkpoint must open, the visit must be known, and it must
        /// match this home, the sender, the account and the name. An exact repeat (same epoch, seq
        /// and hash) is answered "accepted, again", so a resent final checkpoint still succeeds
        /// after the visit is returned. A checkpoint that arrives while the entry is still sent
        /// counts as the receipt. Then the entry must be hosted, the epoch must match and seq must
        /// increase.
        /// </summary>
        private static JObject OnCheckpoint(string from, JObject q)
        {
            VisitCheckpoint cp = VisitCheckpoint.Open((string)q["cp"], out VisitCheckpoint.Content content, out string problem);
            if (cp == null)
                return new JObject { ["error"] = "The checkpoint is not good: " + problem };

            AwayEntry e = Find(cp.Id);
            if (e == null)
                return Answer(null, cp.Id, cp.Epoch, cp.Seq, "fenced", "This realm doesn't know that visit.");
            if (cp.Home != HubClient.RealmId || cp.Host != from || e.Host != from || cp.Account != e.Account
                || !string.Equals(cp.Name, e.Name, StringComparison.OrdinalIgnoreCase))
                return Answer(e, cp.Id, cp.Epoch, cp.Seq, "refused", "the checkpoint is for another visit");
            if (cp.Epoch == e.Epoch && cp.Seq == e.Seq && cp.DataHash == e.LastHash)
                return Answer(e, cp.Id, cp.Epoch, cp.Seq, "accepted", "again");
            if (e.State == Sent && cp.Epoch == e.Epoch)
                Hosting(e);
            if (e.State != Hosted || cp.Epoch != e.Epoch)
                return Answer(e, cp.Id, cp.Epoch, cp.Seq, "fenced", "The visit is over here.");
            if (cp.Seq <= e.Seq)
                return Answer(e, cp.Id, cp.Epoch, cp.Seq, "refused", "an older checkpoint");
            if (FaultAt == "ignore_checkpoints")
                return new JObject { ["error"] = "not now" };

            // Only decoding failures are turned into a refusal; any other exception passes up to
            // HubNotes.
            CharacterData incoming;
            try
            {
                incoming = CharacterData.FromBytes(Convert.FromBase64String(content.Character));
            }
            catch (Exception ex) when (ex is FormatException || ex is EndOfStreamException || ex is IndexOutOfRangeException)
            {
                return Final(e, cp, "refused", "the character data is not readable");
            }

            CharacterData stored = CharacterServer.StoredData(e.Name);
            CharacterServer.Record record = CharacterServer.ByName(e.Name);
            if (stored == null || record == null)
                return Final(e, cp, "refused", "the character is missing here");

            // Compares the stored save with the incoming one. A missing stored save compares as an
            // empty summary, but an incoming checkpoint without a save is refused.
            SaveSummary before = stored.PlayerData != null ? SaveSummary.Inspect(stored.PlayerData) : new SaveSummary();
            SaveSummary after;
            try
            {
                after = incoming.PlayerData != null ? SaveSummary.Inspect(incoming.PlayerData) : null;
            }
            catch (Exception ex)
            {
                return Final(e, cp, "refused", "unreadable save: " + ex.Message);
            }
            if (after == null)
                return Final(e, cp, "refused", "the checkpoint has no save");

            // Mail that this checkpoint takes in adds to what the save may gain. Its gold is
            // added, and items are counted as rare (rarity 2) or epic (rarity 3), along with the
            // host's credits clamped at zero.
            long mailGold = 0L;
            int mailRare = 0;
            int mailEpic = 0;
            foreach (MailClaim claim in e.PendingMail.Where(c => content.Mail.Contains(c.Claim)))
            {
                mailGold += claim.Gold;
                List<StoredItem> items = claim.Items
                    .Select(d => StoredItem.Describe(d, out _, false))
                    .Where(i => i != null)
                    .ToList();
                mailRare += items.Count(i => i.Rarity == 2);
                mailEpic += items.Count(i => i.Rarity == 3);
            }

            // Seconds since the last accepted checkpoint, at least 1, given to the save check as
            // the elapsed play time.
            float seconds = Mathf.Max(1f, Visits.Now - e.LastCpAt);
            string why = CharacterServer.CheckSave(e.Account, e.Name, record.ClassId, before, after, seconds,
                Math.Max(0L, content.CreditGold) + mailGold,
                Math.Max(0, content.CreditRare) + mailRare,
                Math.Max(0, content.CreditEpic) + mailEpic,
                null);
            // Even when CheckSave passes, a lower level or a lost class is refused, because that
            // looks like a save that didn't load its progress.
            if (why == null && (after.Level < before.Level || before.ClassId.Length > 0 && after.ClassId.Length == 0))
                why = $"level {before.Level} -> {after.Level} (progress didn't load)";
            // A refusal keeps the last good state: counters rise and the character gets a strike.
            // Final still brings the character home if this was the final checkpoint.
            if (why != null)
            {
                e.Refused++;
                CharacterServer.Strike(e.Name);
                AntiCheat.Report(e.Account, e.Name, "visit checkpoint from " + from + " refused: " + why, false);
                AntiCheatTimeline.Note("refused", e.Account, e.Name, $"visit checkpoint {cp.Seq} from {from} refused: {why}", after, before);
                return Final(e, cp, "refused", why);
            }

            CharacterServer.StoreVisitCheckpoint(e.Name, incoming, after, content.Played, !content.HasMap);
            VisitParts.Import(e.Name, e.Account, record.PlayerId, content.Parts, true);
            VisitAccount.TakeHome(e.Name, e.Account, content.Parts);
            ValheimMMO.Progression.AccountProgress.OnSelect(e.Account, e.Name);
            long restedBefore = RestedServer.Allowance(e.Name);
            RestedServer.OnGoodSave(e.Name, before, after);
            ReputationServer.OnGoodSave(e.Name, before, after);
            ValheimMMO.Loot.LootGrants.OnGoodSave(e.Name, before, after);
            AntiCheatTimeline.OnGoodSave(e.Account, e.Name, before, after, seconds,
                content.CreditGold + mailGold, content.CreditRare + mailRare, content.CreditEpic + mailEpic,
                restedBefore - RestedServer.Allowance(e.Name), false,
                $"visit checkpoint {cp.Seq} from {e.HostName}{(cp.Final ? " (home again)" : "")}");

            // Only after storing does the entry advance. Claimed mail leaves the pending list, seq
            // and hash move forward for repeat detection, and the lease is renewed from now.
            int mailTaken = e.PendingMail.RemoveAll(c => content.Mail.Contains(c.Claim));
            e.Seq = cp.Seq;
            e.LastHash = cp.DataHash;
            e.LastCpAt = Visits.Now;
            e.LeaseUntil = Visits.Now + LeaseOf(e);
            e.Accepted++;
            e.Updated = Visits.Now;

            if (cp.Final && content.Chosen)
                ChoseHome(e.Account);
            // A final checkpoint ends the visit at the logout position the character carries, if
            // it has one.
            if (cp.Final)
                return Final(e, cp, "accepted", null, incoming.HaveLogout ? incoming.Logout : (Vector3?)null);

            Save();
            if (mailTaken > 0)
                Note(e, $"checkpoint {cp.Seq}: {mailTaken} home mail(s) now part of the character");
            return Answer(e, cp.Id, cp.Epoch, cp.Seq, "accepted", null);
        }

        /// <summary>
        /// For a final checkpoint on an active visit, the character comes home whether it was
        /// accepted or refused. When refused, its data stays at the last good checkpoint and the
        /// reason is kept in Error. Unclaimed mail goes back and the logout point is set before
        /// saving. In every other case this only saves, for example the refusal counters, and
        /// answers.
        /// </summary>
        private static JObject Final(AwayEntry e, VisitCheckpoint cp, string state, string why, Vector3? at = null)
        {
            if (cp.Final && IsActive(e))
            {
                e.State = Returned;
                e.Error = state == "accepted"
                    ? ""
                    : "The last state from " + e.HostName + " was refused (" + why + "): home at the last good checkpoint.";
                e.Updated = Visits.Now;
                RestoreMail(e);
                Arrived(e, at);
                Save();
                Note(e, $"home again (checkpoint {e.Seq})");
            }
            else
            {
                Save();
            }
            return Answer(e, cp.Id, cp.Epoch, cp.Seq, state, why);
        }

        /// <summary>
        /// Admin snapshot of the most recently updated entries, up to limit. leaseLeft is given
        /// only for hosted visits and goes negative once the lease has lapsed but the entry has not
        /// been reclaimed yet.
        /// </summary>
        public static object State(int limit = 50)
        {
            return new
            {
                enabled = Visits.Enabled?.Value ?? false,
                on = Visits.On,
                realm = HubClient.RealmId,
                fault = FaultAt,
                visits = Entries
                    .OrderByDescending(e => e.Updated)
                    .Take(limit)
                    .Select(e => new
                    {
                        id = e.Id,
                        account = e.Account,
                        name = e.Name,
                        host = e.Host,
                        hostName = e.HostName,
                        purpose = e.Purpose,
                        state = e.State,
                        error = e.Error,
                        epoch = e.Epoch,
                        seq = e.Seq,
                        accepted = e.Accepted,
                        refused = e.Refused,
                        created = e.Created,
                        updated = e.Updated,
                        leaseLeft = IsActive(e) && e.State == Hosted ? e.LeaseUntil - Visits.Now : 0L,
                        mail = e.PendingMail.Select(c => c.Claim).ToArray(),
                        detail = e.Detail,
                        notes = e.Notes.ToArray()
                    })
                    .ToArray()
            };
        }

        /// <summary>
        /// Looks the visit up by id first, then by the name of an active visit. While the package
        /// has not reached the hub, the visit is simply cancelled. After that it is reclaimed, so
        /// the host's later checkpoints are fenced.
        /// </summary>
        public static string ForceReturn(string idOrName, string by)
        {
            AwayEntry entry = Find(idOrName) ?? ActiveFor(idOrName);
            if (entry == null || !IsActive(entry))
                return "No such visit in progress.";
            if (entry.State == Leaving || entry.State == Sent && !entry.Posted)
            {
                Cancel(entry, "Called off by " + by + ".");
                return null;
            }
            Reclaim(entry, "Taken back by " + by + ".");
            return null;
        }

        /// <summary>
        /// Makes the lease lapse now and moves SentAt back by 100000 s, so the next Tick or Poll
        /// treats every wait as overrun. Nothing is saved.
        /// </summary>
        public static string ExpireLease(string idOrName)
        {
            AwayEntry entry = Find(idOrName) ?? ActiveFor(idOrName);
            if (entry == null)
                return "No such visit.";
            entry.LeaseUntil = Visits.Now - 1L;
            entry.SentAt = Math.Min(entry.SentAt, Visits.Now - 100000L);
            return null;
        }

        /// <summary>
        /// Simulates a restart. It drops the in-memory state, including the unsaved Posted, Busy
        /// and NextTry flags, clears FaultAt and reloads from disk.
        /// </summary>
        public static void TestRestart()
        {
            _store = null;
            FaultAt = "";
            if (CharacterServer.Active)
                Load();
        }

        /// <summary>
        /// One home mail handed to a visit. Claim is the key matched against a checkpoint's mail
        /// list. Items are descriptions read by StoredItem.Describe to count rarities.
        /// </summary>
        public class MailClaim
        {
            public Mail Mail;
            public long Gold;
            public long At;
            public string Claim = "";
            public List<string> Items = new List<string>();
        }

        /// <summary>
        /// The saved record of one visit. Times are Visits.Now seconds. Seq and LastHash belong to
        /// the last accepted checkpoint, and Epoch starts at 1 and rises with each reclaim. Return
        /// and Arrive are positions stored through Visits.Vec.
        /// </summary>
        public class AwayEntry
        {
            public long Seq;
            public long Created;
            public long Updated;
            public long LeaveBy;
            public long SentAt;
            public long LeaseUntil;
            public long LastCpAt;
            public long Accepted;
            public long Refused;
            public long Lease;
            public float[] Return;
            public float[] Arrive;

            /// <summary>
            /// These three are not saved. After a reload, Posted is false, so a sent entry posts
            /// again, and NextTry is 0, so it is stepped at once.
            /// </summary>
            [JsonIgnore]
            public bool Posted;

            [JsonIgnore]
            public bool Busy;

            [JsonIgnore]
            public float NextTry;

            public string Id = "";
            public string Account = "";
            public string Name = "";
            public string Host = "";
            public string HostName = "";
            public string Purpose = "";
            /// <summary>
            /// Same value as Leaving.
            /// </summary>
            public string State = "leaving";
            public string Error = "";
            public string LastHash = "";
            public long Epoch = 1L;
            public JObject Detail = new JObject();
            public List<MailClaim> PendingMail = new List<MailClaim>();
            public List<string> Notes = new List<string>();
        }

        /// <summary>
        /// Root of visits.json. All the dictionaries are keyed by account: ChoseHome holds pause
        /// ends, Switches holds trip times, SwitchBlocked holds block ends and CameHome holds
        /// return times.
        /// </summary>
        private class Store
        {
            public List<AwayEntry> Away = new List<AwayEntry>();
            public Dictionary<string, long> ChoseHome = new Dictionary<string, long>();
            public Dictionary<string, List<long>> Switches = new Dictionary<string, List<long>>();
            public Dictionary<string, long> SwitchBlocked = new Dictionary<string, long>();
            public Dictionary<string, long> CameHome = new Dictionary<string, long>();
        }
    }
}
