using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Bank;
using ValheimMMO.Core;
using ValheimMMO.Guilds;
using ValheimMMO.Server;
using ValheimMMO.Server.Hub;
using ValheimMMO.Server.Identity;
using ValheimMMO.Server.Visit;
using ValheimMMO.Social;
using ValheimMMO.Territory;

namespace ValheimMMO.Server.Transfer
{
    /// <summary>
    /// Moving a character between realms: back to the realm it left, or to
    /// another one that is less busy.
    /// </summary>
    public static class TransferServer
    {
        public const string Type = "transfer";
        public const string CheckType = "transfer_check";

        // The states. An account has ONE active move (locked/sent/finishing)
        // while it has any: same rule as a visit.
        public const string Locked = "locked"; // here, and not in the world
        public const string Sent = "sent"; // on the hub: the target hasn't claimed it yet
        public const string Finishing = "finishing"; // the target has it; ours is being deleted
        public const string Done = "done";
        public const string RolledBack = "rolledback";
        public const string Importing = "importing";
        public const string Imported = "imported";
        public const string Acked = "acked";
        public const string Refused = "refused";

        public static ConfigEntry<bool> Enabled;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Transfers", "Enabled", true,
                "Dedicated server: players may move characters between live realms through the realm "
                + "hub ([Hub] Url): away from this realm to a less populated one, and here from a busier "
                + "one. The cooldown and the daily cap are the hub's (the website's "
                + "HUB_TRANSFER_COOLDOWN_DAYS, HUB_TRANSFER_DAILY_CAP)");
        }

        private static string Dir =>
            Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "characters");

        private static string FilePath => Path.Combine(Dir, "transfers.json");
        private static string PackageDir => Path.Combine(Dir, "transfers");

        // [A-Za-z0-9_-] only: the character's name flows into this path (and
        // into the hub's JSON store), so it can't reach outside the folder.
        private static string PackagePath(string kind, string from, string id)
        {
            return Path.Combine(PackageDir, kind + "-" + Safe(from) + "-" + Safe(id) + ".json");
        }

        private static string Safe(string s)
        {
            // Null becomes empty, and any other character becomes "_".
            return Regex.Replace(s ?? "", @"[^A-Za-z0-9_\-]", "_");
        }

        /// <summary>Can this realm take a character in? Needs everything a
        /// character is made of, and a hub to talk to.</summary>
        public static bool Ready => !_broken && CharacterServer.Active
                                    && BankServer.Active && MailServer.Active && GuildServer.Active
                                    && ReputationServer.Active && TerritoryServer.Ready;

        /// <summary>May this realm send a character away? Turning it off is for
        /// a deploy.</summary>
        public static bool Accepting => Enabled != null && Enabled.Value
                                        && HubClient.Configured && Ready
                                        && !RealmRules.Maintenance.On;

        public static IEnumerable<OutEntry> Outgoing
        {
            get
            {
                IEnumerable<OutEntry> list = _store?.Out;
                return list ?? Enumerable.Empty<OutEntry>();
            }
        }

        public static IEnumerable<InEntry> Incoming
        {
            get
            {
                IEnumerable<InEntry> list = _store?.In;
                return list ?? Enumerable.Empty<InEntry>();
            }
        }

        private static Store _store;
        private static bool _registered;
        private static bool _broken;

        // Moves in progress right now: a claim, a send or a finish being
        // written to disk.
        private static readonly HashSet<string> BusyIn = new HashSet<string>();
        public static readonly List<string> Log = new List<string>();
        private static float _nextStep;

        // ---------------------------------------------------------------
        // Tests: the server bugs only show up next to a real hub.

        /// <summary>Tests only: where a move stops, simulating this realm
        /// crashing there. Empty in production.</summary>
        public static string FaultAt = "";
        private static readonly HashSet<string> MidFinished = new HashSet<string>();

        internal static int BusyCount => BusyIn.Count;

        // ---------------------------------------------------------------
        // State (a move has several steps and must survive a restart)

        private class Store
        {
            public List<OutEntry> Out = new List<OutEntry>();
            public List<InEntry> In = new List<InEntry>();
        }

        /// <summary>A character that left this realm.</summary>
        public class OutEntry
        {
            public string Id = "";
            public string Account = "";
            public string Name = "";
            public string NewName = "";
            public string Target = "";
            public string TargetName = "";
            public string State = Locked;
            public string Error = "";
            public string Receipt = "";
            public string ClassId = "";
            public long Created;
            public long Updated;
            public int Level;
            public bool Legacy;
            public TransferHandover.Plan Plan; // what's left across the network, read at once
            public List<string> Handovers = new List<string>(); // what really happened here

            [JsonIgnore]
            public string FinalName { get { return string.IsNullOrEmpty(NewName) ? Name : NewName; } }

            [JsonIgnore] public bool Busy;
            [JsonIgnore] public float NextTry;
            [JsonIgnore] public int Failures;
        }

        /// <summary>A character that came in.</summary>
        public class InEntry
        {
            public string Id = "";
            public string From = "";
            public string Account = "";
            public string OldName = "";
            public string Name = "";
            public string State = Importing;
            public string Error = "";
            public string Receipt = "";
            public long Created;
            public long Updated;

            [JsonIgnore] public float NextTry;
        }

        /// <summary>Tests only: re-reads the record from disk, as a restart
        /// would.</summary>
        public static void TestRestart()
        {
            _store = null;
            BusyIn.Clear();
            MidFinished.Clear();
            FaultAt = "";
            if (CharacterServer.Active) Load();
        }

        private static Store Read(string path)
        {
            try
            {
                return File.Exists(path)
                    ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(path)) ?? new Store()
                    : null;
            }
            catch (Exception e) when (e is IOException || e is JsonException)
            {
                Plugin.Log.LogError("Transfers: could not read " + path + ": " + e.Message);
                return null;
            }
        }

        private static void Load()
        {
            var existed = File.Exists(FilePath);
            _store = Read(FilePath);
            if (_store != null)
            {
                // The .bak is refreshed only after the main record read cleanly, so it never holds
                // a broken copy.
                try { File.Copy(FilePath, FilePath + ".bak", true); } catch (IOException) { }
            }
            else if (existed)
            {
                // The backups are tried in BackupSuffixes order, and the first one that reads is
                // used.
                _store = AtomicFile.BackupSuffixes.Select(x => Read(FilePath + x)).FirstOrDefault(x => x != null);
                if (_store == null)
                {
                    // Ready turns false, so Tick stops stepping moves, Accepting turns false, and
                    // no new move starts or is taken in.
                    _broken = true;
                    _store = new Store();
                    Plugin.Log.LogError(
                        "Transfers: the record can't be read and has no good copy: character moves are OFF "
                        + "until an admin repairs characters/transfers.json");
                }
                else
                {
                    Plugin.Log.LogError(
                        "Transfers: the record couldn't be read: using the copy from the last start (transfers.json.bak)");
                }
            }
            else _store = new Store();
            // A record written with null lists would otherwise break every query below.
            if (_store.Out == null) _store.Out = new List<OutEntry>();
            if (_store.In == null) _store.In = new List<InEntry>();

            // Out moves count as unfinished while locked, sent or finishing. In moves count as
            // unfinished while importing or imported.
            var busy = _store.Out.Count(IsActive) + _store.In.Count(e => e.State == Importing || e.State == Imported);
            Plugin.Log.LogInfo(
                $"Transfers: {_store.Out.Count} moves out, {_store.In.Count} in on record ({busy} unfinished)");
        }

        private static void Save()
        {
            try { JsonStore.Save(FilePath, _store); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Transfers: could not save " + FilePath + ": " + e.Message);
                // Rethrown so the caller sees the failure; Begin relies on it to undo the package
                // and the entry.
                throw;
            }
        }

        private static void Note(string line)
        {
            Log.Add($"{DateTime.UtcNow:HH:mm:ss} {line}");
            // Only the newest 100 lines are kept.
            if (Log.Count > 100) Log.RemoveAt(0);
            Plugin.Log.LogInfo("Transfers: " + line);
        }

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private static bool IsActive(OutEntry e) { return e.State == Locked || e.State == Sent || e.State == Finishing; }

        private static OutEntry ActiveFor(string name)
        {
            return _store?.Out.FirstOrDefault(
                e => IsActive(e) && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static OutEntry ActiveForAccount(string account)
        {
            return _store?.Out.FirstOrDefault(e => IsActive(e) && e.Account == account);
        }

        /// <summary>Why this account can't get into the world ON THIS realm
        /// right now, or null. A character that left is locked here until the
        /// move is decided; one that came in is unlocked here while an ack or a
        /// fresh claim is still on the way: either way, logging in now could
        /// copy the character or hand out the same settlement twice.</summary>
        public static string RefuseEntry(string name, string account)
        {
            var away = ActiveForAccount(account);
            if (away != null)
                return away.Name + " is moving to " + away.TargetName + ". This account can't enter the world here until the move is done (usually within a minute).";

            // Only a move still importing keeps the account out. Imported and acked ones don't.
            var arriving = _store?.In.FirstOrDefault(e => e.Account == account && e.State == Importing);
            if (arriving != null)
                return "A character of yours is arriving from another realm. Try again in a minute.";
            return null;
        }

        /// <summary>A character that is moving to another realm is not yours
        /// to delete or to take: the other realm has book rights to it already.</summary>
        public static string RefuseDelete(string name)
        {
            return ActiveFor(name) != null ? "That character is moving to another realm." : null;
        }

        /// <summary>Wiping an account would leave a move with nobody to receive it.</summary>
        public static string RefuseErase(string account)
        {
            return ActiveForAccount(account) != null
                ? "That account is moving a character to another realm: wait until it is done, or cancel it."
                : null;
        }

        /// <summary>An account that is gone needs no records kept about it.</summary>
        public static void ForgetAccount(string account)
        {
            if (_store == null) return;
            // Active moves are kept whatever happens to the account. Only finished ones and their
            // packages go.
            foreach (var e in _store.Out.Where(e => e.Account == account && !IsActive(e)).ToList())
            {
                TryDelete(PackagePath("out", e.Target, e.Id));
                _store.Out.Remove(e);
            }
            foreach (var e in _store.In.Where(e => e.Account == account && (e.State == Acked || e.State == Refused)).ToList())
            {
                TryDelete(PackagePath("in", e.From, e.Id));
                _store.In.Remove(e);
            }
            Save();
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
        }

        /// <summary>Once a tick, from ServerHost.Update.</summary>
        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsDedicated())
            {
                if (ZNet.instance == null)
                {
                    // Leaving a world drops the in-memory record, so the next world reloads it
                    // from disk. _registered stays set so the hub handlers aren't added twice.
                    _store = null;
                    BusyIn.Clear();
                }
                return;
            }
            if (!CharacterServer.Active) return;
            if (_store == null) Load();

            if (!_registered)
            {
                _registered = true;
                HubClient.On(Type, OnTransfer);
                HubClient.On(CheckType, OnCheck);
                HubClient.Accepting = () => Accepting;
            }

            // Moves are stepped at most once a second, and not at all while any part of a
            // character is unavailable.
            if (Time.time < _nextStep || !Ready) return;
            _nextStep = Time.time + 1f;

            // The lists are copied because Step can change states and save while they are walked.
            // Busy entries are skipped so no move has two hub calls out at once.
            foreach (var e in _store.Out.Where(e => IsActive(e) && !e.Busy && Time.time >= e.NextTry).ToList()) Step(e);
            foreach (var e in _store.In.Where(e => (e.State == Importing || e.State == Imported) && Time.time >= e.NextTry).ToList())
            {
                // NextTry is pushed back before the busy check. A move whose claim or ack is still
                // out is looked at again 10 seconds later rather than on every step.
                e.NextTry = Time.time + 10f;
                if (BusyIn.Contains(e.From + "/" + e.Id)) continue;
                if (e.State == Importing && FaultAt != "after_claim") ContinueImport(e);
                else if (e.State == Imported && FaultAt != "before_ack" && HubClient.Configured) Ack(e, Done, e.Receipt);
            }
        }

        /// <summary>Next attempt: unbounded and never consuming the package
        /// (a move must eventually be the target's or ours, never neither).</summary>
        private static void Retry(OutEntry e, string why)
        {
            e.Failures++;
            // Backoff doubles per failure from 5 seconds and stops growing at the seventh failure.
            // Failures 1 gives 5s, 2 gives 10s, 4 gives 40s, and 7 or more gives 5*64 = 320s,
            // capped to 300s. Nothing here ever gives up, so a move keeps retrying until the hub
            // answers.
            e.NextTry = Time.time + Mathf.Min(300f, 5f * Mathf.Pow(2f, Mathf.Min(6, e.Failures - 1)));
            if (why != null) e.Error = why; // a crash keeps its cause: it is what an admin needs to see
        }

        // ---------------------------------------------------------------
        // Moving out

        private static void Step(OutEntry e)
        {
            // Finishing needs no hub: the receipt is already kept, and Finish only changes this
            // realm.
            if (e.State == Finishing) { if (FaultAt != "before_finish") Finish(e); return; }
            if (!HubClient.Configured) { Retry(e, "the realm hub isn't set up"); return; }

            if (e.State == Locked)
            {
                if (FaultAt == "before_send") return;
                string package;
                try { package = File.ReadAllText(PackagePath("out", e.Target, e.Id)); }
                catch (IOException x) { Retry(e, "the package can't be read: " + x.Message); return; }

                // Set before the call and cleared in both callbacks. Until one of them runs, Tick
                // leaves this move alone.
                e.Busy = true;
                HubClient.Call("send", SendBody(e, package), r =>
                {
                    e.Busy = false;
                    // Any answer from the hub resets the backoff, even one that finds the entry
                    // cancelled.
                    e.Failures = 0;
                    if (e.State != Locked) return; // cancelled while the hub answered
                    e.State = Sent;
                    e.Updated = Now;
                    e.Error = "";
                    // The first check on the hub comes 2 seconds after sending.
                    e.NextTry = Time.time + 2f;
                    Save();
                    Note(e.Id + ": " + e.Name + " sent to the hub for " + e.Target + ((bool?)r["again"] == true ? " (again)" : ""));
                }, (error, refused) =>
                {
                    e.Busy = false;
                    // Only a refusal while still Locked rolls back. Any other failure keeps the
                    // package and retries, so the move ends as the target's or ours.
                    if (refused && e.State == Locked) RollBack(e, error);
                    else Retry(e, error);
                }, 20000);
            }
            else if (e.State == Sent)
            {
                e.Busy = true;
                HubClient.Call("get", new JObject { ["id"] = e.Id }, r =>
                {
                    e.Busy = false;
                    e.Failures = 0;
                    if (e.State != Sent) return;
                    var hubState = (string)r["state"] ?? "";
                    // While the target hasn't claimed the move, the hub is polled every 5 seconds.
                    e.NextTry = Time.time + 5f;
                    if (hubState == Done)
                    {
                        // Never delete the character on a receipt that wasn't
                        // made for THIS move, not for this realm, not for this
                        // character and not for this account.
                        var receiptProblem = TransferReceipt.Check((string)r["result"], e.Id,
                            HubClient.RealmId, e.Target, e.Account, out TransferReceipt receipt);
                        // A bad receipt only retries and never rolls back. The target may already
                        // hold the character, so unlocking it here could leave it on both realms.
                        if (receiptProblem != null)
                        {
                            Retry(e, "the target's receipt is not good: " + receiptProblem);
                            Note(e.Id + ": REFUSED a receipt for " + e.Name + ": " + receiptProblem);
                            return;
                        }
                        e.Receipt = (string)r["result"];
                        // The target may have renamed the character to fit its
                        // own names, and that wins here too.
                        e.NewName = receipt.Name != e.Name ? receipt.Name : e.NewName;
                        // Finishing is saved before Finish runs. If the realm stops partway, Step
                        // on the next start sees Finishing and runs Finish again from the top,
                        // without going back to the hub.
                        e.State = Finishing;
                        e.Updated = Now;
                        Save();
                        Note(e.Id + ": " + e.Target + " has " + receipt.Name + ": finishing here");
                        if (FaultAt != "before_finish") Finish(e);
                    }
                    else if (hubState == Refused) RollBack(e, (string)r["result"]);
                    else if (hubState == "cancelled") RollBack(e, "The move was cancelled.");
                    else if (hubState == "unknown")
                    {
                        // Reaped or wiped by an operator: the character still
                        // exists here, so send it again.
                        e.State = Locked;
                        Save();
                        Note(e.Id + ": the hub doesn't know it any more: sending it again");
                    } // else: still waiting on the other realm
                }, (error, refused) => { e.Busy = false; Retry(e, error); }, 20000);
            }
        }

        private static JObject SendBody(OutEntry e, string package)
        {
            return new JObject
            {
                ["id"] = e.Id,
                ["type"] = Type,
                ["to"] = e.Target,
                ["payload"] = package,
                ["meta"] = new JObject
                {
                    ["account"] = e.Account,
                    ["character"] = e.Name,
                    ["newName"] = e.NewName ?? "",
                    ["level"] = e.Level,
                    ["legacy"] = e.Legacy,
                },
            };
        }

        /// <summary>The character stays where it is, unlocked and free.</summary>
        private static void RollBack(OutEntry e, string why)
        {
            e.State = RolledBack;
            e.Error = string.IsNullOrEmpty(why) ? "The move didn't happen." : why;
            e.Updated = Now;
            Save();
            Note(e.Id + ": " + e.Name + " stays here (unlocked): " + e.Error);
        }

        /// <summary>The target has the character. Delete the account's record
        /// here; if this is a move back, the character they built while they were
        /// away goes with it.</summary>
        private static void Finish(OutEntry e)
        {
            // Tests: this realm "crashes" HERE, after the target already has
            // the character. The handover is applied once per move.
            if (FaultAt == "mid_finish")
            {
                // The test hook applies the handover at most once per move per run, then stops as
                // a crash would. TestRestart clears the set.
                if (MidFinished.Add(e.Id))
                    TransferHandover.Apply(e.Id, e.Account, e.Name, e.TargetName, e.Plan);
                return;
            }
            // The deal is made: what actually happens sticks to the move and
            // shows in !list and the admin board.
            var events = TransferHandover.Apply(e.Id, e.Account, e.Name, e.TargetName, e.Plan);
            e.Handovers.AddRange(events);
            // Mail delivered to the old name while the character was in transit
            // went back to its sender, rather than waiting here for a name
            // that no longer leads anywhere.
            var returned = MailServer.ReturnAllTo(e.Name,
                e.Name + " moved to another realm, so your mail came back: ");
            if (returned > 0) TransferHandover.Log(e.Id, returned + " mail(s) that arrived during the move went back to their senders");
            TransferParts.Forget(e.Name);
            CharacterServer.RemoveTransferred(e.Name, e.Account);
            e.State = Done;
            e.Updated = Now;
            e.Error = "";
            Save();
            Note(e.Id + ": " + e.Name + " moved to " + e.TargetName + " as " + e.FinalName + ": done");
        }

        // ---------------------------------------------------------------
        // Moving in

        private static InEntry InOf(string from, string id)
        {
            return _store?.In.FirstOrDefault(e => e.From == from && e.Id == id);
        }

        private static void OnTransfer(JObject m)
        {
            var id = (string)m["id"] ?? "";
            var from = (string)m["from"] ?? "";
            var account = (string)m["meta"]?["account"] ?? "";
            var key = from + "/" + id;
            // The message is dropped with nothing recorded when it has no id or sender, a call for
            // this move is already out, or this realm isn't ready.
            if (id.Length == 0 || from.Length == 0 || BusyIn.Contains(key) || !Ready) return;

            var e = InOf(from, id);
            if (e != null)
            {
                // A repeated message for a decided move gets the same answer as the first time.
                if (e.State == Acked) { Ack(e, Done, e.Receipt); return; } // confirmed before
                if (e.State == Refused) { Ack(e, Refused, e.Error); return; }
                if (FaultAt != "after_claim") ContinueImport(e);
                return;
            }

            // A move we don't know about yet. Only a character that is NOT
            // logged in may be handed over: someone playing with it right now
            // must finish settling first.
            if (FaultAt == "before_claim") return;
            // Nothing is claimed while the account is in the world here. The move stays on the hub
            // for a later message.
            if (CharacterServer.InWorld(account)) return;

            BusyIn.Add(key);
            HubClient.Call("claim", new JObject { ["id"] = id, ["from"] = from }, r =>
            {
                BusyIn.Remove(key);
                if (InOf(from, id) != null) return; // the check beat it here
                var package = (string)r["payload"] ?? "";
                try
                {
                    Directory.CreateDirectory(PackageDir);
                    // The package is on disk before the record names the move. An Importing entry
                    // whose package then can't be read is dropped, so the next message from the
                    // hub claims it as new.
                    AtomicFile.WriteAllBytes(PackagePath("in", from, id), Encoding.UTF8.GetBytes(package ?? ""), false, true);
                }
                catch (IOException x)
                {
                    Note(id + ": could not keep the package: " + x.Message);
                    return;
                }
                // The account comes from the hub's meta and may be empty. ContinueImport replaces
                // it with the one from the signed package.
                e = new InEntry { Id = id, From = from, Account = account, State = Importing, Created = Now, Updated = Now };
                _store.In.Add(e);
                Save();
                Note(id + ": claimed a move from " + from + ((bool?)r["again"] == true ? " (claimed again after a restart)" : ""));
                if (FaultAt != "after_claim") ContinueImport(e);
            }, (error, refused) =>
            {
                BusyIn.Remove(key);
                if (refused) Note(id + ": the hub refused the claim: " + error);
            }, 20000);
        }

        private static void ContinueImport(InEntry e)
        {
            if (e.State == Imported)
            {
                if (FaultAt != "before_ack") Ack(e, Done, e.Receipt);
                return;
            }
            if (HubKey.Signer == null)
            {
                Note(e.Id + ": waiting: this realm can't sign a receipt (" + HubKey.Problem + ")");
                return;
            }

            string text;
            try { text = File.ReadAllText(PackagePath("in", e.From, e.Id)); }
            catch (IOException x)
            {
                Note(e.Id + ": the package is missing (" + x.Message + "): claiming it again");
                // Without the entry, the next hub message for this move goes down the "move we
                // don't know about yet" path and claims it again.
                _store.In.Remove(e);
                Save();
                return;
            }

            // Opening checks that the package is this move's, that it is for
            // this realm and that it came from the one that claimed it.
            var package = TransferPackage.Open(text, e.Id, e.From, HubClient.RealmId, out TransferPackage.Content content, out var problem);
            // The account check is skipped when the hub's meta carried no account. In that case
            // the account is taken from the signed package below.
            if (package != null && package.Account != e.Account && e.Account.Length > 0) problem = "the package names another account";
            // The package's own time must fall between 14 days (1,209,600 s) before the claim and
            // one hour after it. With Created = 2,000,000, a package time below 790,400 or above
            // 2,003,600 is refused.
            if (package != null && problem == null && (e.Created - package.Time > TransferPackage.MaxAgeDays * 86400L || package.Time - e.Created > 3600L)) problem = "the package is too old";
            if (package == null || problem != null)
            {
                RefuseIn(e, "This realm couldn't read the character (" + problem + ").");
                return;
            }
            // From here on the signed package is what decides the account and the old name.
            e.Account = package.Account;
            e.OldName = package.Name;

            // A character from a realm on another version isn't taken in.
            var mismatch = RealmVersion.Problem(Visits.RealmName, content.Version, HubClient.Version);
            if (mismatch != null) { RefuseIn(e, mismatch); return; }

            // The name is the rename if there is one, otherwise the old name, in this realm's
            // form.
            var chosen = CharacterServer.Proper(package.FinalName);
            CharacterData character;
            try { character = CharacterData.FromBytes(Convert.FromBase64String(content.Character)); }
            catch (Exception x) when (x is FormatException || x is EndOfStreamException || x is IndexOutOfRangeException)
            {
                RefuseIn(e, "The character's data couldn't be read.");
                return;
            }
            // A character renamed before the move keeps working items: their
            // custom names and any craft's author name register under the new
            // name (see TransferParts).
            if (!string.Equals(chosen, package.Name, StringComparison.OrdinalIgnoreCase) && character.PlayerData != null)
            {
                var playerData = TransferParts.Rebind(character.PlayerData, package.Name, chosen, out var rebound);
                if (playerData == null)
                {
                    RefuseIn(e, "The character's items couldn't be checked for its new name.");
                    return;
                }
                character.PlayerData = playerData;
            }

            var refusal = CharacterServer.ImportFromTransfer(package.Account, chosen, content.Record, character,
                out var imported, out var slot);
            // Returns without touching the state or saving. The entry stays Importing, and Tick
            // tries again once its 10-second NextTry has passed.
            if (refusal == "starting") return; // the server is still loading: try again next tick
            if (refusal != null) { RefuseIn(e, refusal); return; } // a name is a valid transfer problem

            TransferParts.Import(imported, package.Account, slot, package.Name, content.Parts);

            HubNames.Moved(imported, package.Name, package.Account);

            e.Name = imported;
            e.Receipt = TransferReceipt.Make(e.Id, e.From, HubClient.RealmId, package.Account, imported);
            e.State = Imported;
            e.Updated = Now;
            // Imported and the receipt are on disk before the hub is told. A restart then re-sends
            // the same receipt instead of importing the character twice.
            Save();
            Note(e.Id + ": " + package.Name + " from " + e.From + " is here now as " + imported);
            // With the fault hook set, the entry stays Imported and Tick sends the ack later.
            if (FaultAt != "before_ack") Ack(e, Done, e.Receipt);
        }

        private static void RefuseIn(InEntry e, string why)
        {
            e.State = Refused;
            e.Error = why;
            e.Updated = Now;
            Save();
            Note(e.Id + ": refused the move from " + e.From + ": " + why);
            Ack(e, Refused, why);
        }

        // ---------------------------------------------------------------
        // Acknowledging, and checking on one from the other side

        private static void Ack(InEntry e, string state, string result)
        {
            var key = e.From + "/" + e.Id;
            // One ack per move at a time. The same from/id key also makes OnTransfer and Tick skip
            // this move while the ack is in flight.
            if (BusyIn.Contains(key)) return;
            BusyIn.Add(key);
            HubClient.Call("ack", new JObject { ["id"] = e.Id, ["from"] = e.From, ["state"] = state, ["result"] = result ?? "" },
                r =>
                {
                    BusyIn.Remove(key);
                    // Only a Done ack moves Imported to Acked. A failed ack leaves the entry
                    // Imported, and Tick re-sends it every 10 seconds. A Refused entry stays
                    // Refused whatever the hub answers.
                    if (state == Done && e.State == Imported)
                    {
                        e.State = Acked;
                        e.Updated = Now;
                        Save();
                        Note(e.Id + ": confirmed to the hub");
                    }
                },
                (error, refused) =>
                {
                    BusyIn.Remove(key);
                    if (refused) Note(e.Id + ": the hub refused the ack: " + error);
                }, 20000);
        }

        private static void OnCheck(JObject m)
        {
            var id = (string)m["id"] ?? "";
            var from = (string)m["from"] ?? "";
            JObject q;
            try { q = JObject.Parse((string)m["payload"] ?? "{}"); }
            catch (JsonException) { q = new JObject(); }
            // The answer to a check goes back through "ack", with the Check result as its text.
            // Failures are ignored.
            HubClient.Call("ack", new JObject { ["id"] = id, ["from"] = from, ["state"] = Done, ["result"] = Check(q).ToString(Formatting.None) },
                r => { }, (e, refused) => { }, 20000);
        }

        /// <summary>Could this realm take this character right now? Asked
        /// before the character is on its way.</summary>
        public static JObject Check(JObject q)
        {
            var account = (string)q["account"] ?? "";
            var name = (string)q["name"] ?? "";
            var legacy = (bool?)q["legacy"] == true;
            var problem = CharacterServer.NameProblem(name);
            if (problem == null && CharacterServer.ByName(name) != null) problem = "That name is taken on this realm.";
            // Five characters per account. A Legacy character never counts against the limit.
            var slotsOk = legacy || CharacterServer.SlotsUsed(account) < 5;
            var problems = new JArray();
            var versionProblem = RealmVersion.Problem(Visits.RealmName, (string)q["version"], HubClient.Version);
            if (versionProblem != null) problems.Add(versionProblem);
            // Accepting also covers the config switch, the hub setup, Ready and maintenance.
            if (!Accepting) problems.Add("This realm isn't taking characters right now.");
            if (CharacterServer.InWorld(account)) problems.Add("You are in the world on this realm: log out there first.");
            // The same five as the slot limit above.
            if (!slotsOk) problems.Add($"You already have {5} characters on this realm (Legacy characters don't count).");
            return new JObject
            {
                ["accepting"] = Accepting,
                ["nameFree"] = problem == null,
                ["nameProblem"] = problem,
                ["slotsOk"] = slotsOk,
                ["inWorld"] = CharacterServer.InWorld(account),
                ["problems"] = problems,
            };
        }

        /// <summary>Why this realm won't move this character, or null.
        /// Features carried by a record (not by this realm's startup rules)
        /// are checked here too: Char.Gm and Char.Visitor both belong to the
        /// realm that made them.</summary>
        public static List<string> Blockers(string account, CharacterServer.Record r)
        {
            var blockers = new List<string>();
            if (r.Gm) blockers.Add("GM characters can't move to another realm.");
            if (r.Visitor) blockers.Add("A character visiting this realm can't move here: it belongs to its home realm.");
            var mine = VisitHome.ActiveForAccount(account);
            if (mine != null) blockers.Add(mine.Name + " is visiting " + mine.HostName + ": wait until it is home.");
            if (CharacterServer.InWorld(account)) blockers.Add("You are in the world on this realm: log out first.");
            var active = ActiveForAccount(account);
            if (active != null) blockers.Add(active.Name + " is already moving to " + active.TargetName + ".");
            var mails = MailServer.Store;
            if (mails != null)
            {
                // Only mail that still holds gold or items blocks the move.
                var boxed = mails.Mails.Count(m => string.Equals(m.To, r.Name, StringComparison.OrdinalIgnoreCase) && !m.Empty);
                if (boxed > 0) blockers.Add($"Take everything out of your mailbox first: {boxed} mail{(boxed == 1 ? " still has" : "s still have")} gold or items.");
                // Sent mail that still holds gold or items could come back to
                // the sender.
                var sentBoxed = mails.Mails.Count(m => string.Equals(m.From, r.Name, StringComparison.OrdinalIgnoreCase)
                                                       && !m.Empty && !m.System && !m.Returned);
                if (sentBoxed > 0)
                    blockers.Add(sentBoxed + " mail" + (sentBoxed == 1 ? "" : "s") + " you sent with gold or items "
                                 + (sentBoxed == 1 ? "hasn't" : "haven't") + " been taken yet (it could come back to you): wait for it or ask for it back.");
            }
            var auctions = AuctionServer.Store;
            // While an auction house is configured it is the shared one, and
            // the local book below stays empty (see SharedAuction).
            if (SharedAuction.On) blockers.AddRange(SharedAuction.LocalBlockers(r.Name));
            if (auctions != null)
            {
                var running = auctions.Auctions.Count(a => string.Equals(a.Seller, r.Name, StringComparison.OrdinalIgnoreCase));
                if (running > 0) blockers.Add($"You have {running} auction{(running == 1 ? "" : "s")} at the auction house: cancel {(running == 1 ? "it" : "them")} or wait until {(running == 1 ? "it ends" : "they end")}.");
                var leading = auctions.Auctions.Count(a => string.Equals(a.Bidder, r.Name, StringComparison.OrdinalIgnoreCase));
                if (leading > 0) blockers.Add($"You are the highest bidder on {leading} auction{(leading == 1 ? "" : "s")}: wait until {(leading == 1 ? "it ends" : "they end")}.");
            }
            if (TradeServer.HeldFor(r.Name) > 0) blockers.Add("A trade of yours isn't finished yet: log in once to receive it.");
            return blockers;
        }

        /// <summary>Where this character is going, if it is moving.</summary>
        public static JObject MovingInfo(string name)
        {
            var e = ActiveFor(name);
            return e == null ? null : new JObject
            {
                ["to"] = e.TargetName,
                ["state"] = e.State,
                ["since"] = e.Created,
                ["canCancel"] = e.State == Locked || e.State == Sent,
            };
        }

        /// <summary>Recent moves for an account (the /transfer page).</summary>
        public static JArray RecentFor(string account)
        {
            var list = new JArray();
            if (_store == null) return list;
            // The window is 14 days, with up to 5 moves each way. Outgoing moves are listed before
            // incoming ones, each newest first, so the list holds at most 10.
            var since = Now - 14 * 86400L;
            foreach (var e in _store.Out.Where(e => e.Account == account && e.Updated >= since)
                .OrderByDescending(e => e.Updated).Take(5))
                list.Add(new JObject
                {
                    ["dir"] = "out",
                    ["name"] = e.Name,
                    ["as"] = e.FinalName,
                    ["realm"] = e.TargetName,
                    ["state"] = e.State,
                    ["error"] = e.Error,
                    ["at"] = e.Updated,
                });
            foreach (var e in _store.In.Where(e => e.Account == account && e.Updated >= since)
                .OrderByDescending(e => e.Updated).Take(5))
                list.Add(new JObject
                {
                    ["dir"] = "in",
                    ["name"] = e.OldName,
                    ["as"] = e.Name,
                    ["realm"] = e.From,
                    ["state"] = e.State,
                    ["error"] = e.Error,
                    ["at"] = e.Updated,
                });
            return list;
        }

        // ---------------------------------------------------------------
        // A word from the website's admin board

        public static string Begin(string account, string name, string target, string targetName, string newName, out string id)
        {
            id = null;
            if (!Ready) return "The realm is starting. Try again in a minute.";
            var r = CharacterServer.ByName(name);
            if (r == null || r.Account != account) return "No such character.";
            var blockers = Blockers(account, r);
            if (blockers.Count > 0) return blockers[0];

            // Pending deliveries go to the mail first, then the character is
            // taken out.
            DeliveryJournal.ToMail(r.Name);
            var character = CharacterServer.ExportForTransfer(r.Name, out var record);
            if (character == null) return "That character's data is missing. Ask an admin.";
            // A new name that only matches the old one ignoring case counts as no rename.
            if (!string.IsNullOrEmpty(newName) && string.Equals(newName, r.Name, StringComparison.OrdinalIgnoreCase))
                newName = "";

            // The id is also part of the package's file name and the hub's key for this move.
            id = "t-" + RealmCrypto.RandomHex(12);
            // What this character brings that lives ON THIS realm rather than
            // in its raw data. The package is signed with THIS realm's key
            // before it leaves, so the other realm can tell it really came
            // from here.
            var content = new TransferPackage.Content
            {
                Record = record,
                Character = Convert.ToBase64String(character.ToBytes()),
                Parts = TransferParts.Export(r.Name, account),
                Version = HubClient.Version,
            };
            var payload = TransferPackage.Make(id, HubClient.RealmId, target, account, r.Name,
                string.IsNullOrEmpty(newName) ? "" : CharacterServer.Proper(newName), content);
            // A null payload means the package couldn't be signed. Nothing has been written or
            // locked yet.
            if (payload == null) return "This realm can't sign the move (" + (HubKey.Problem ?? "no key") + ").";

            var entry = new OutEntry
            {
                Id = id,
                Account = account,
                Name = r.Name,
                NewName = string.IsNullOrEmpty(newName) ? "" : CharacterServer.Proper(newName),
                Target = target,
                TargetName = targetName,
                State = Locked,
                Created = Now,
                Updated = Now,
                Level = r.Level,
                ClassId = r.ClassId,
                Legacy = r.Legacy,
                // The full handover, read from the books while this realm still
                // has hold of them.
                Plan = TransferHandover.Make(account, r.Name),
            };
            try
            {
                Directory.CreateDirectory(PackageDir);
                // Package first, then the record. On any failure both are undone, so a Locked
                // entry never exists without its package.
                AtomicFile.WriteAllBytes(PackagePath("out", target, id), Encoding.UTF8.GetBytes(payload ?? ""), false, true);
                _store.Out.Add(entry);
                Save();
            }
            catch (Exception x)
            {
                _store.Out.Remove(entry);
                TryDelete(PackagePath("out", target, id));
                Plugin.Log.LogError("Transfers: could not start moving " + r.Name + ": " + x.Message);
                return "The realm could not start the move. Try again later.";
            }
            Note($"{id}: {account} moves {r.Name} (level {r.Level}) to {target}{(entry.NewName.Length > 0 ? " as " + entry.NewName : "")}: locked here");
            foreach (var line in TransferHandover.Describe(entry.Plan, r.Name)) TransferHandover.Log(id, "planned: " + line);
            // The first shot goes now instead of waiting up to a second for the
            // next tick.
            if (FaultAt != "before_send") Step(entry);
            return null;
        }

        public static OutEntry FindOut(string id)
        {
            return _store?.Out.FirstOrDefault(e => e.Id == id);
        }

        public static OutEntry ActiveOut(string name) { return ActiveFor(name); }

        /// <summary>Cancels a move that hasn't arrived yet.</summary>
        public static void Cancel(OutEntry e, string by, Action<string> done)
        {
            if (e == null || !IsActive(e)) { done("That character isn't moving."); return; }
            // Once Finishing, the target holds the character, so only finishing here remains.
            if (e.State == Finishing) { done("Too late: the character is already on the other realm."); return; }
            if (!HubClient.Configured) { done("The realm hub isn't set up, so the move can't be checked."); return; }

            e.Busy = true;
            HubClient.Call("cancel", new JObject { ["id"] = e.Id }, r =>
            {
                e.Busy = false;
                var hubState = (string)r["state"];
                // "unknown" means the hub no longer holds the move, so the character is still only
                // here. A refused cancel means the target already claimed it.
                if (hubState == "cancelled" || hubState == "unknown")
                {
                    // The state is checked again. Another hub answer that arrived while the cancel
                    // was out may have moved the entry on, and a Finishing move must not be rolled
                    // back.
                    if (IsActive(e) && e.State != Finishing) RollBack(e, "Cancelled by " + by + ".");
                    done(null);
                }
                else done("The move can't be cancelled now.");
            }, (error, refused) =>
            {
                e.Busy = false;
                done(refused ? "Too late: the other realm is already bringing the character over." : error);
            }, 20000);
        }

        /// <summary>The move list for the admin board, most recent first.</summary>
        public static object State(int limit = 50)
        {
            return new
            {
                enabled = Enabled?.Value ?? false,
                accepting = Accepting,
                ready = Ready,
                realmId = HubClient.RealmId,
                hub = HubClient.Status(),
                fault = FaultAt,
                outgoing = Outgoing.OrderByDescending(e => e.Updated).Take(limit).Select(e => new
                {
                    e.Id, e.Account, e.Name, e.NewName, e.Target, e.TargetName, e.State, e.Error, e.Created, e.Updated,
                    e.Handovers, e.Level, e.Legacy, e.Plan, e.Busy, next = Mathf.Max(0f, e.NextTry - Time.time),
                }).ToArray(),
                incoming = Incoming.OrderByDescending(e => e.Updated).Take(limit).ToArray(),
                log = Log.Skip(Math.Max(0, Log.Count - 30)).ToArray(),
            };
        }

        /// <summary>Tries a stuck move again right away.</summary>
        public static string RetryNow(string id)
        {
            var e = FindOut(id);
            if (e == null) return "No such move.";
            if (!IsActive(e)) return "That move is " + e.State + ".";
            e.NextTry = 0;
            e.Failures = 0;
            // Clearing Busy lets the next tick call the hub even if an earlier call for this move
            // hasn't answered yet.
            e.Busy = false;
            Note(id + ": retried by an admin (" + e.State + ")");
            return null;
        }
    }
}
