using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValheimMMO.Core;
using ValheimMMO.Party;
using ValheimMMO.Server.Hub;
using ValheimMMO.Server.Instances;
using ValheimMMO.Server.Transfer;
using ValheimMMO.Social;
using UnityEngine;

namespace ValheimMMO.Server.Visit
{
    /// <summary>
    /// Where we are the visited realm: who is here from another realm, whether
    /// that is decided yet, and getting them home afterwards. Things are written
    /// before they are acted on, and re-checked on every running-world tick, so
    /// a restart just picks up where it was.
    /// </summary>
    public static class VisitHost
    {
        /// <summary>Watching you here; the character hears about it.</summary>
        public const string Here = "here";
        /// <summary>Going home, leaving a last state to commit.</summary>
        public const string Ending = "final";
        /// <summary>Finished.</summary>
        public const string Gone = "gone";

        /// <summary>Claims not yet answered: do not add a second one.</summary>
        private static readonly HashSet<string> Claiming = new HashSet<string>();

        private static readonly List<string> Fenced = new List<string>();

        /// <summary>Per visit id, the time up to which played time has been counted.</summary>
        private static readonly Dictionary<string, long> PlayedTo = new Dictionary<string, long>();

        /// <summary>
        /// A test hook: "before_claim" ignores new claims, and "hold_checkpoints" stops checkpoints
        /// and drop notes. SimulateCrash sets it and TestRestart clears it.
        /// </summary>
        public static string FaultAt = "";

        internal static int ClaimingCount => Claiming.Count;

        public class Visitor
        {
            public string Id = "";
            /// <summary>The realm the character is from.</summary>
            public string Home = "";
            public string HomeName = "";
            /// <summary>The visitor's account: two players with the same name are different people.</summary>
            public string Account = "";
            public string Name = "";
            public string Purpose = "";
            /// <summary>Fences the visit: a note from home with an epoch no newer than this one is ignored.</summary>
            public long Epoch;
            public string State = "here";
            public string Error = "";
            public string ReturnWhy = "";
            /// <summary>When the visit started (server clock).</summary>
            public long Claimed;
            /// <summary>Highest checkpoint sequence taken, and the one home accepted.</summary>
            public long Seq;
            public long AckSeq;
            /// <summary>Good saves of the character here, and the last one home accepted.</summary>
            public long GoodSeq;
            public long AckGoodSeq;
            public long LastAccepted;
            /// <summary>When the character actually took the spawn (0 while waiting).</summary>
            public long ArrivedAt;
            /// <summary>Last time they were seen here.</summary>
            public long LastPresent;
            /// <summary>0, or the time the bounded stay runs out.</summary>
            public long ReturnAt;
            public long Updated;
            public long LastSent;
            /// <summary>Credits used here and time played, not yet carried home by a checkpoint.</summary>
            public long CreditGold;
            public long Played;
            public int CreditRare;
            public int CreditEpic;
            /// <summary>Where the character arrives.</summary>
            public float[] Arrive;
            /// <summary>What the package said about the stay.</summary>
            public JObject Detail = new JObject();
            /// <summary>The lease time on this realm's clock, which both realms keep alive with checkpoints; 0 on old rows.</summary>
            public long Lease;
            /// <summary>Mail to carry home with the next checkpoint.</summary>
            public List<string> Mail = new List<string>();
            /// <summary>What their purpose needs while they are here, such as whether they chose to leave.</summary>
            public JObject Use = new JObject();
            /// <summary>
            /// These are not saved. After a restart nothing is in flight, home counts as reachable,
            /// the status is told again and retries may start at once.
            /// </summary>
            [JsonIgnore] public bool InFlight;
            [JsonIgnore] public bool HomeDown;
            [JsonIgnore] public bool Told;
            [JsonIgnore] public float NextTry;
        }

        private static string Dir =>
            Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), "characters");

        private static string FilePath => Path.Combine(Dir, "visitors.json");

        private static string VisitorDir => Path.Combine(Dir, "visitors");

        private static string Safe(string s)
        {
            // Every character other than letters, digits, underscore and hyphen becomes an
            // underscore, so "a.b/c" is "a_b_c". No id can name a path outside the folder.
            return Regex.Replace(s ?? "", @"[^A-Za-z0-9_\-]", "_");
        }

        private class Store
        {
            public List<Visitor> Visitors = new List<Visitor>();
        }

        private static Store _store;

        private static float _next;

        /// <summary>The file for the character they left behind, which is what a host crash gets back from.</summary>
        public static string DataPathOf(string visitId)
        {
            return Path.Combine(VisitorDir, Safe(visitId) + ".bin");
        }

        /// <summary>Who you are, until they come back or leave.</summary>
        private static string PackagePath(string visitId)
        {
            return Path.Combine(VisitorDir, "in-" + Safe(visitId) + ".json");
        }

        public static IEnumerable<Visitor> All => _store?.Visitors ?? Enumerable.Empty<Visitor>();

        /// <summary>The visitor people here are talking to, by character name.</summary>
        public static Visitor Of(string name)
        {
            return _store?.Visitors.FirstOrDefault(v => v.State != Gone &&
                string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static Visitor ById(string id)
        {
            return _store?.Visitors.FirstOrDefault(v => v.Id == id);
        }

        internal static void Unload()
        {
            _store = null;
            Claiming.Clear();
        }

        /// <summary>Reads who is here from disk, falling back to the spare copy, and hands everyone still here back to the character server.</summary>
        private static void Load()
        {
            _store = null;
            try
            {
                // Only read and parse errors are caught. An absent file starts an empty store,
                // without using the spare.
                _store = File.Exists(FilePath) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(FilePath)) : new Store();
            }
            catch (Exception e) when (e is IOException || e is JsonException)
            {
                Plugin.Log.LogError("Visits: could not read visitors.json: " + e.Message);
            }
            // Records whether the main file itself was read, as opposed to the spare copy or an
            // empty store. Only then is the spare refreshed below.
            var good = _store != null;
            if (_store == null)
            {
                // the spare copy is far better than losing everyone who is here
                try { _store = JsonConvert.DeserializeObject<Store>(File.ReadAllText(FilePath + ".bak")); } catch (Exception) { }
            }
            // From here _store and its list are never null, whatever was on disk.
            if (_store == null) _store = new Store();
            if (_store.Visitors == null) _store.Visitors = new List<Visitor>();

            // Only a good file becomes the spare: one written in a failed
            // moment must never replace a working copy.
            try { if (good && File.Exists(FilePath)) File.Copy(FilePath, FilePath + ".bak", true); }
            catch (IOException) { }

            foreach (var v in _store.Visitors.Where(v => v.State != Gone))
            {
                // With no character file left, the visitor is not handed back. They are set to
                // ending so the usual ending steps close the visit.
                var data = File.Exists(DataPathOf(v.Id)) ? CharacterData.FromBytes(File.ReadAllBytes(DataPathOf(v.Id))) : null;
                if (data == null) { v.State = Ending; continue; }   // nothing left of them: give up
                var rec = new CharacterServer.TransferRecord
                {
                    ClassId = (string)v.Detail["cls"] ?? "",
                    Level = (int?)v.Detail["level"] ?? 1,
                };
                CharacterServer.AddVisitor(v.Account, v.Name, v.Id, rec, data.PlayerId);
            }
            Plugin.Log.LogInfo(string.Format("Visits: {0} visitors from other realms here", _store.Visitors.Count(v => v.State != Gone)));
        }

        private static void Save()
        {
            JsonStore.Save(FilePath, _store);
        }

        internal static void SaveNow()
        {
            Save();
        }

        private static void Note(Visitor v, string line)
        {
            Visits.Note(v.Id + " (visitor " + v.Name + " from " + v.Home + "): " + line);
        }

        // ------------------------------------------------------------------
        //  As the visited realm: what anyone deciding a character's path asks
        // ------------------------------------------------------------------

        /// <summary>Why someone's character must not be taken up to play as their own right now, or null.</summary>
        public static string RefuseSelect(CharacterServer.Record r)
        {
            // Sticky once known: a character a visit is being abandoned for
            // must not get back in on a retry while the hub is out of reach.
            if (r == null || r.VisitId == null) return null;
            var v = ById(r.VisitId);
            // Refused unless the visit row exists and is still Here. Any other state, or a missing
            // row, keeps the character out.
            return v != null && v.State == Here ? null : r.Name + "'s visit here is over: it is on its way home.";
        }

        /// <summary>Why a visiting character must not do this here, or null.</summary>
        public static string Refuse(long peer, string what)
        {
            if (!CharacterServer.IsVisitorPeer(peer)) return null;
            return "Visitors from other realms can't " + what + " here.";
        }

        public static string RefuseName(string name, string what)
        {
            if (!CharacterServer.IsVisitorName(name)) return null;
            return "Visitors from other realms can't " + what + " here.";
        }

        /// <summary>What the visitor's own realm is shown.</summary>
        public static JObject StatusFor(string name)
        {
            var v = Of(name);
            if (v == null) return new JObject { ["visiting"] = false };
            var s = new JObject
            {
                ["visiting"] = true,
                ["home"] = v.Home,
                ["homeName"] = v.HomeName,
                ["purpose"] = v.Purpose,
                ["since"] = v.ArrivedAt,
            };
            s["realm"] = v.Purpose == "run" ? (string)v.Detail["place"] ?? "a dungeon" : Visits.RealmName;
            s["detail"] = v.Detail;
            s["returning"] = v.ReturnAt > 0;
            return s;
        }

        /// <summary>Whether their home answered the last checkpoint sent to it.</summary>
        public static bool HomeReachable(string name)
        {
            var v = Of(name);
            return v != null && !v.HomeDown;
        }

        // ------------------------------------------------------------------
        //  Messages
        // ------------------------------------------------------------------

        internal static void Register()
        {
            HubClient.On("visit", OnVisit);
            HubNotes.OnAsk("visit_check", OnCheck);
            HubNotes.On("visit_drop", OnDrop);
        }

        /// <summary>Whether to accept someone: the same checks the claim repeats
        /// once it is accepted (player-visits.md).</summary>
        private static JObject OnCheck(string from, JObject q)
        {
            var why = WhyNot(from, (string)q["account"] ?? "", (string)q["name"] ?? "",
                (string)q["purpose"] ?? "", (string)q["seed"] ?? "", (string)q["version"] ?? "",
                q["detail"] as JObject);
            return new JObject
            {
                ["ok"] = why == null, ["why"] = why,
                ["name"] = Visits.RealmName, ["version"] = HubClient.Version,
                ["online"] = ZNet.instance.GetNrOfPlayers(), ["max"] = LoginQueue.Cap,
            };
        }

        /// <summary>Why we would not take this character, or null.</summary>
        private static string WhyNot(string from, string account, string name, string purpose, string seed, string version, JObject detail)
        {
            var me = Visits.RealmName;
            if (!Visits.On) return me + " doesn't take visitors right now.";
            // A character passing through stays the responsibility of whoever
            // it is on their way back to: there is nothing to book here.
            var pass = InstanceBookings.WhyNotVisitor(from, name, purpose, detail);
            if (pass != null) return pass;
            if (!Visits.UseOn(purpose)) return me + " doesn't take that kind of visit.";
            if (!Ready) return me + " is starting. Try again in a minute.";
            if (RealmRules.Maintenance.On) return me + " is closed for maintenance.";
            var vp = RealmVersion.Problem(me, version, HubClient.Version);
            if (vp != null) return vp;
            if (!string.Equals(seed, Visits.Seed, StringComparison.Ordinal)) return me + " has another map.";

            if (CharacterServer.NameProblem(name) != null) return "That name can't be used.";
            // Only a visitor is refused, and only the same one is let through:
            // a character of our own might have been deleted and remade while
            // their old home was down, and must not be lost for it.
            var r = CharacterServer.ByName(name);
            if (r != null && (r.VisitId == null || r.Account != account))
                return "A character named " + name + " lives on " + me + ", so " + name + " can't visit it.";
            if (CharacterServer.InWorld(account)) return "You are in the world on " + me + " already.";
            // Two realms bonded before either asked must not both end up here:
            // the one who gets here first stays, and the other hears why.
            if (TransferServer.Incoming.Any(t => t.Account == account && t.State == "importing")) return "A character of yours is arriving there.";
            if (LoginQueue.MayConnect(account, null) != null) return me + " is full right now.";
            return null;
        }

        private static bool Ready => _store != null && TransferServer.Ready;

        /// <summary>@here: someone asks to visit. Remembered before the answer is
        /// sent, so restarting mid-claim just asks again and gets the same answer.</summary>
        private static void OnVisit(JObject m)
        {
            var id = (string)m["id"] ?? "";
            var from = (string)m["from"] ?? "";
            // A request arriving while a claim for the same id is open, or before the realm is
            // ready, gets no reply at all.
            if (id.Length == 0 || from.Length == 0 || Claiming.Contains(id) || !Ready) return;

            // Already admitted: the same accepted answer, with the stored epoch and lease, is sent
            // again. A repeated claim therefore gets an identical reply and admits no one twice.
            var have = ById(id);
            if (have != null)
            {
                Ack(id, from, "done", VisitAck.Make(id, HubClient.RealmId, have.Epoch, 0, "accepted", LeaseOf(have), null));
                return;
            }
            // Returns before Claiming is touched, so the claim is never made.
            if (FaultAt == "before_claim") return;
            Claiming.Add(id);
            // Talk to the hub, not to the visiting realm: someone else changing
            // the latest state first turns ours away instead of double-admitting
            // (the hub is the authority).
            HubClient.Call("claim", new JObject { ["id"] = id, ["from"] = from }, r =>
            {
                Claiming.Remove(id);
                if (ById(id) != null) return;          // the hub sends them here twice: answer once
                var payload = (string)r["payload"] ?? "";
                // Kept as is before anything runs: the package says who they
                // are, and a crash after this must not lose the answer or the
                // character.
                try
                {
                    Directory.CreateDirectory(VisitorDir);
                    // The package is on disk before Admit runs. If it cannot be written, no answer
                    // is sent at all, rather than accepting someone who could not be kept.
                    AtomicFile.WriteAllBytes(PackagePath(id), Encoding.UTF8.GetBytes(payload ?? ""), false, true);
                }
                catch (IOException e) { Visits.Note(id + ": could not keep the package: " + e.Message); return; }
                Visitor visitor;
                var why = Admit(id, from, payload, out visitor);
                if (why != null) { Visits.Note(id + ": refused a visitor from " + from + ": " + why); Ack(id, from, "refused", why); return; }
                Ack(id, from, "done", VisitAck.Make(id, HubClient.RealmId, visitor.Epoch, 0, "accepted", LeaseOf(visitor), null));
            }, (error, refused) =>
            {
                // Claiming must be cleared on both the answer and the error path. Otherwise this
                // id would be ignored until Unload.
                Claiming.Remove(id);
                if (refused) Visits.Note(id + ": the hub refused the claim: " + error);
            }, 20000);
        }

        private static void Ack(string id, string from, string state, string result)
        {
            HubClient.Call("ack", new JObject { ["id"] = id, ["from"] = from, ["state"] = state, ["result"] = result ?? "" },
                _ => { }, (e, refused) => { }, 20000);
        }

        /// <summary>Checks a package and, if it is good, starts the spawn for them. Returns null when they were kept.</summary>
        private static string Admit(string id, string from, string payload, out Visitor v)
        {
            v = null;
            VisitPackage.Content c;
            string why;
            var pkg = VisitPackage.Open(payload, id, from, HubClient.RealmId, out c, out why);
            if (pkg == null) return "The visit package is not good (" + why + ").";

            // Too old: a fresh claim will ask again properly, and the
            // character stays on their home side meanwhile.
            var age = Visits.Now - pkg.Time;
            // The package must be recent: with the default claim window of 90 s, anything stamped
            // more than 210 s ago is refused. Up to 300 s in the future is tolerated for clock
            // differences. Refusing leaves the character at home, and a fresh claim asks again.
            if (age > (Visits.ClaimSeconds?.Value ?? 90) + 120 || age < -300) return "The visit package is too old.";

            var reason = WhyNot(from, pkg.Account, pkg.Name, pkg.Purpose,
                (string)c.Detail["seed"] ?? Visits.Seed, (string)c.Detail["version"] ?? "", c.Detail);
            if (reason != null) return reason;

            CharacterData data;
            try
            {
                // Level and list are already inside it: trusting a second copy
                // would let the two disagree.
                data = CharacterData.FromBytes(Convert.FromBase64String(c.Character));
            }
            catch (Exception e) when (e is FormatException || e is EndOfStreamException || e is IndexOutOfRangeException)
            {
                return "The character's data couldn't be read.";
            }

            var dest = VisitUses.ArrivalOnHost(pkg.Purpose, c.Detail, Visits.Vec(c.Detail["arrive"]));
            // They start where the purpose puts them, not where they logged out.
            data.HaveLogout = true;
            data.Logout = dest;
            data.FirstSpawn = false;
            data.Gm = false;
            // Kept for a restart: the class and level they wear
            c.Detail["cls"] = c.Record.ClassId;
            c.Detail["level"] = c.Record.Level;

            v = new Visitor
            {
                Id = id, Home = from, HomeName = (string)c.Detail["homeName"] ?? from,
                Account = pkg.Account, Name = pkg.Name, Purpose = pkg.Purpose, Epoch = pkg.Epoch,
                Claimed = Visits.Now,
                LastAccepted = Visits.Now,
                Updated = Visits.Now,
                Arrive = Visits.Vec(dest),
                Detail = c.Detail,
                Lease = pkg.Purpose == "run" ? Math.Max(LeaseMargin, pkg.Lease) : 0,
            };
            // The character server must take them before the row is stored. If it refuses, nothing
            // of the visit is kept, and "starting" is reworded for the visiting realm.
            var why2 = CharacterServer.AddVisitor(pkg.Account, pkg.Name, id, c.Record, data.PlayerId);
            if (why2 != null)
            {
                v = null;
                return why2 == "starting" ? "The realm is starting." : why2;
            }
            CharacterServer.WriteVisitorData(pkg.Name, data);
            VisitParts.Import(pkg.Name, pkg.Account, data.PlayerId, c.Parts, false);
            VisitAccount.Arrive(v, c.Parts);
            // The row is saved only after the character data is written, so a restart never finds
            // a visitor without data.
            _store.Visitors.Add(v);
            Save();
            if (pkg.Purpose == "run") InstanceBookings.Hosted(pkg.Name, c.Detail);
            LoginQueue.Keep(pkg.Account, Visits.Arrive);
            Note(v, "here (" + pkg.Purpose + ", level " + c.Record.Level + ")");
            return null;
        }

        /// <summary>Their home realm took the character back.</summary>
        private static void OnDrop(string from, JObject note)
        {
            var v = ById((string)note["id"] ?? "");
            if (v == null || v.Home != from || v.State == Gone) return;
            if (FaultAt == "hold_checkpoints") return;
            // An older home retrying its claim must not undo one it had since
            // sent us back from.
            var their = (long?)note["epoch"];
            // A note with no epoch is not fenced and always drops the visitor.
            if (their != null && their.Value <= v.Epoch) return;
            Drop(v, "Your home realm took your character back: " + (string)note["why"]);
        }

        // ------------------------------------------------------------------
        //  Running
        // ------------------------------------------------------------------

        /// <summary>Once a second: answer people who are here, decide who has
        /// gone home, persist, and upload what is owed.</summary>
        public static void Tick()
        {
            // The store is read on the first tick. After that, visitors are stepped at most once a
            // second of game time.
            if (_store == null) Load();
            if (Time.time < _next) return;
            _next = Time.time + 1f;

            // A copy is walked, so changes made while stepping do not disturb the loop. One
            // failing visitor is logged and does not stop the others.
            foreach (var v in _store.Visitors.Where(x => x.State != Gone).ToList())
            {
                try { Step(v); }
                catch (Exception e) { Plugin.Log.LogError("Visits: visitor " + v.Id + " failed: " + e); }
            }

            // A closed one is done with: keep a fortnight for looking back on, then forget
            var old = Visits.Now - 14L * 24 * 3600;
            if (_store.Visitors.RemoveAll(x => x.State == Gone && x.Updated < old) > 0) Save();
        }

        /// <summary>How long before the lease runs out a visitor is sent home, and the shortest lease a run gets.</summary>
        private const long LeaseMargin = 60;

        /// <summary>How long we keep this particular visit alive: the realm's own lease for a run, the old window for anything else.</summary>
        private static long LeaseOf(Visitor v)
        {
            return v.Lease > 0 ? v.Lease : Visits.Lease;
        }

        /// <summary>Nobody from here has been in touch for a fraction of the lease, so hear from them with a checkpoint.</summary>
        private static bool KeepAliveDue(Visitor v, long now)
        {
            // A visit with no lease of its own (Lease 0) never asks for a keep-alive. With a lease
            // of 90, one is due once 30 s have passed without an accepted checkpoint.
            return v.Lease > 0 && now - v.LastAccepted >= v.Lease / 3;
        }

        /// <summary>How often a live visit tells home where they are: the realm's own window, held under their lease so even a short one is heard from often enough.</summary>
        private static long CheckpointEvery(Visitor v)
        {
            // Example: with a lease of 120, checkpoints go at most every 30 s. With a lease of 40,
            // every 15 s, which is the floor. Neither is ever longer than the realm's own window.
            return v.Lease <= 0 ? Visits.CheckpointEvery : Math.Min(Visits.CheckpointEvery, Math.Max(15L, v.Lease / 4));
        }

        private static void Step(Visitor v)
        {
            var now = Visits.Now;
            var peer = CharacterServer.PeerOfCharacter(v.Name);

            if (v.State == Ending)
            {
                // While an ending visitor is still connected, the only step is to kick them. The
                // final checkpoint waits until they are gone.
                if (peer != 0) { CharacterServer.Kick(peer, "visit over"); return; }
                // A quiet moment, not "right as they left": everything they got is
                // already home in the checkpoints.
                if (!v.InFlight && Time.time >= v.NextTry && FinalReady(v, now)) SendCheckpoint(v, true);
                // Home has been silent for the whole lease plus ten more minutes, so the visit is
                // closed without a final checkpoint.
                if (now > v.LastAccepted + LeaseOf(v) + 600) Finish(v, "home never answered");
                return;
            }

            if (peer != 0)
            {
                if (v.ArrivedAt == 0) { v.ArrivedAt = now; Save(); Note(v, "arrived"); }
                v.LastPresent = now;
                if (!v.Told) { v.Told = true; Visits.Send(peer, "status", StatusFor(v.Name)); VisitUses.Arrived(v, peer); }

                // Their home has stopped answering for this whole window: bring
                // them back rather than keeping them somewhere nobody is keeping
                // the manifest. What they earned so far is already at home.
                if (now > v.LastAccepted + LeaseOf(v) - LeaseMargin && v.ReturnAt == 0)
                    GoHome(v.Name, "Your home realm can't be reached, so you are going home.", false);

                // ReturnAt is set 30 s after GoHome, giving them time to travel before the kick.
                if (v.ReturnAt > 0 && now > v.ReturnAt) CharacterServer.Kick(peer, "visit over: going home");
                // Once asked to leave, stop asking why on every later tick.
                else if (v.ReturnAt == 0)
                {
                    var reason = VisitUses.ShouldReturn(v, peer);
                    if (reason != null) GoHome(v.Name, reason, false);
                }

                // A save of theirs came through while they are here, or just
                // long enough has passed.
                if (!v.InFlight && (v.GoodSeq > v.AckGoodSeq || KeepAliveDue(v, now)) &&
                    now - v.LastSent >= CheckpointEvery(v) && Time.time >= v.NextTry) SendCheckpoint(v, false);
                return;
            }

            if (v.ArrivedAt == 0)
            {
                // They never took the spawn within the arrival window after the claim.
                if (now > v.Claimed + Visits.Arrive) { End(v, "didn't arrive"); return; }
                // A character on the way in who has not reached their spawn yet:
                // their home must not be left thinking they are not in this world.
                if (!v.InFlight && KeepAliveDue(v, now) && now - v.LastSent >= CheckpointEvery(v) &&
                    Time.time >= v.NextTry) SendCheckpoint(v, false);
                return;
            }
            // Three seconds unseen ends the visit. The reason is the one given when sent home, if
            // any.
            if (now - v.LastPresent >= 3) End(v, v.ReturnAt > 0 ? v.ReturnWhy : "left");
        }

        /// <summary>They have gone home (disconnected, or the timer ran out).</summary>
        private static void End(Visitor v, string why)
        {
            // Only a visit that is still Here can end, so calling this again does nothing.
            if (v.State != Here) return;
            v.State = Ending;
            v.ReturnWhy = why;
            v.Updated = Visits.Now;
            Save();
            Note(v, "ending: " + why);
            VisitCommit.VisitEnding(v, false);

            // Once their last save is in there is nothing to wait for: send the
            // final checkpoint right away.
            if (FinalReady(v, Visits.Now)) SendCheckpoint(v, true);
        }

        /// <summary>Enough time has passed since they left that a final upload has the best chance of catching what they did this session.</summary>
        private static bool FinalReady(Visitor v, long now)
        {
            // After GoHome, ReturnAt is the call time plus 30, so the save must come at or after
            // the call. For example, GoHome at 1000 gives ReturnAt 1030 and needs a save at 1000
            // or later. Otherwise the save must be no more than 2 s before they were last seen.
            // Either way, 20 s after the visit was last updated is enough.
            var needs = v.ReturnAt > 0 ? v.ReturnAt - 30 : v.LastPresent - 2;
            return CharacterServer.GoodSaveAt(v.Name) >= needs || now >= v.Updated + FinalWait;
        }

        private const long FinalWait = 20;

        /// <summary>On our side: mark them as leaving first, then ask for a last
        /// save and move them.</summary>
        public static void GoHome(string name, string why, bool chosen = false)
        {
            var a = Of(name);
            if (a == null || a.State != Here) return;
            // Whether the player chose to leave travels with the final checkpoint.
            if (chosen) a.Use["chosen"] = true;
            var peer = CharacterServer.PeerOfCharacter(name);
            // Leaving 30 s for the save and the travel before they are kicked.
            a.ReturnAt = Visits.Now + 30;
            a.ReturnWhy = why;
            Save();
            Note(a, "going home: " + why);
            // Someone not connected has nothing to save or move, so the visit ends at once.
            if (peer == 0) { End(a, why); return; }
            PartyHub.Departing(a.Name, a.Home, null);
            // The fresh save asked for here is what FinalReady waits for.
            CharacterServer.RequestSaveFrom(peer);
            Visits.Send(peer, "travel", JObject.Parse(TravelOrder.Make(a.Id, HubClient.RealmId, a.Home, a.HomeName, a.Name, a.Purpose, true, why + " Travelling home to " + a.HomeName + "...")));
        }

        /// <summary>Stop them here. What they earned so far is already with their
        /// home, so this loses nothing.</summary>
        private static void Drop(Visitor v, string why)
        {
            var peer = CharacterServer.PeerOfCharacter(v.Name);
            Note(v, "dropped: " + why);
            if (peer != 0)
            {
                PartyHub.Departing(v.Name, v.Home, null);
                Visits.Send(peer, "travel", JObject.Parse(TravelOrder.Make(v.Id, HubClient.RealmId, v.Home, v.HomeName, v.Name, v.Purpose, true, why)));
                CharacterServer.Kick(peer, "visit fenced");
            }
            VisitCommit.VisitEnding(v, true);
            Finish(v, why);
        }

        private static void Finish(Visitor v, string why)
        {
            if (v.State == Gone) return;
            VisitCommit.VisitEnding(v, true);
            VisitAccount.Leave(v);
            VisitParts.Forget(v.Name);
            PlayedTo.Remove(v.Id);
            // Mail that came in too late for the final checkpoint still reaches
            // them, just at home.
            MailServer.ForwardAllTo(v.Name, v.Home, v.Name + " went home to " + v.HomeName + ": ");
            CharacterServer.RemoveVisitor(v.Name, v.Id);
            // The file is settled before it is copied to done and then deleted, so the kept copy
            // is complete.
            CharacterServer.SettleFile(DataPathOf(v.Id));
            try
            {
                var done = Path.Combine(VisitorDir, "done");
                Directory.CreateDirectory(done);
                if (File.Exists(DataPathOf(v.Id))) File.Copy(DataPathOf(v.Id), Path.Combine(done, Safe(v.Id) + ".bin"), true);
                if (File.Exists(DataPathOf(v.Id))) File.Delete(DataPathOf(v.Id));
            }
            catch (IOException e) { Plugin.Log.LogWarning("Visits: " + e.Message); }
            // The state becomes Gone only after cleanup, and it is saved, so a failed step above
            // leaves it for the next tick.
            v.State = Gone;
            v.Error = why ?? "";
            v.Updated = Visits.Now;
            Save();
            Note(v, "gone: " + why);
        }

        // ------------------------------------------------------------------
        //  Checkpoints out
        // ------------------------------------------------------------------

        /// <summary>A good save of a visitor's character: count it, and send a
        /// checkpoint when something waits on it or credits were used.</summary>
        internal static void OnGoodSave(long peer, CharacterServer.Record r, CharacterData data, SaveSummary now, long usedGold, int usedRare, int usedEpic)
        {
            var v = ById(r.VisitId);
            if (v == null || v.State != Here) return;
            v.GoodSeq++;
            // What they used here goes home with the next checkpoint.
            v.CreditGold += usedGold;
            v.CreditRare += usedRare;
            v.CreditEpic += usedEpic;
            // How long this particular visit has been played, for the report home.
            long counted;
            if (!PlayedTo.TryGetValue(v.Id, out counted)) counted = 0;
            v.Played += Math.Min(600L, Math.Max(0L, Visits.Now - Math.Max(counted, v.ArrivedAt)));
            PlayedTo[v.Id] = Visits.Now;
            // && binds tighter than ||: a checkpoint goes out when something waits on it, or when
            // credits were used and at least 10 s have passed since the last one.
            if (VisitCommit.Waiting(v) || (usedGold > 0 || usedRare > 0 || usedEpic > 0) && Visits.Now - v.LastSent >= 10)
                if (!v.InFlight) SendCheckpoint(v, false);
        }

        /// <summary>Checkpoints in order, one at a time, never overlapping (the
        /// home knows the latest sequence). What the player has
        /// done so far travels with every one.</summary>
        internal static void SendCheckpoint(Visitor v, bool final)
        {
            if (v.InFlight || FaultAt == "hold_checkpoints") return;

            var data = CharacterServer.StoredData(v.Name);
            if (data == null) { Finish(v, "the visitor's data is missing"); return; }
            // Only the final one carries the map.
            if (!final) data.MapData = null;

            // ... and whatever has happened here since the last one, each time:
            // a checkpoint that does not make the hop must not lose it.
            var goodSeq = v.GoodSeq;
            var gold = v.CreditGold;
            var played = v.Played;
            var rare = v.CreditRare;
            var epic = v.CreditEpic;
            var mail = v.Mail.ToList();
            var content = new VisitCheckpoint.Content
            {
                Character = Convert.ToBase64String(data.ToBytes()),
                HasMap = final,
                CreditGold = gold, CreditRare = rare, CreditEpic = epic,
                Played = played,
                Parts = VisitParts.Export(v.Name),
                Mail = mail,
            };
            content.Reason = final ? v.ReturnWhy : "";
            content.Chosen = final && (bool?)v.Use["chosen"] == true;
            VisitAccount.AddEarned(v, content.Parts);

            // The sequence is raised and saved before the send, so a restart never reuses a number
            // home may already have seen. If Make fails, that number is simply skipped.
            v.Seq++;
            var seq = v.Seq;
            var sentAt = Visits.Now;
            v.LastSent = sentAt;
            v.Updated = sentAt;
            Save();

            var sent = VisitCheckpoint.Make(v.Id, v.Home, HubClient.RealmId, v.Account, v.Name,
                v.Epoch, seq, final, content, out var made);
            // InFlight stays false here, so the next try comes once the 30 s have passed.
            if (sent == null) { v.NextTry = Time.time + 30; return; }
            v.InFlight = true;
            HubNotes.Ask("visit_cp", v.Home, new JObject { ["cp"] = sent }, answer =>
            {
                v.InFlight = false;
                string why;
                VisitAck ack;
                if (answer["ack"] != null) why = VisitAck.Check((string)answer["ack"], v.Id, v.Home, seq, out ack);
                else why = (string)answer["error"] ?? "no answer";

                if (why != null) { Failed(v, final, why); return; }

                // Parsed again only to get the ack; reaching this line means the first check
                // passed.
                VisitAck a; VisitAck.Check((string)answer["ack"], v.Id, v.Home, seq, out a);
                v.HomeDown = false;
                if (a.State == "accepted")
                {
                    v.AckSeq = seq;
                    v.AckGoodSeq = Math.Max(v.AckGoodSeq, goodSeq);
                    // The lease is counted from when this checkpoint left, not when the answer
                    // came back, so a slow answer never stretches it.
                    v.LastAccepted = sentAt;
                    // Only what this checkpoint carried is off the books: more
                    // may have arrived while it was on its way.
                    v.CreditGold = Math.Max(0, v.CreditGold - gold);
                    v.CreditRare = Math.Max(0, v.CreditRare - rare);
                    v.CreditEpic = Math.Max(0, v.CreditEpic - epic);
                    v.Played = Math.Max(0, v.Played - played);
                    // Only the mail this checkpoint carried is removed. Mail that came in since
                    // stays for the next one.
                    v.Mail.RemoveAll(mail.Contains);
                    Save();
                    // What was waiting on this home is safe with it now.
                    VisitCommit.Accepted(v, goodSeq);
                    if (final) Finish(v, "home");
                }
                else
                {
                    Note(v, "checkpoint " + seq + ": " + a.State + ": " + a.Why);
                    // Home has moved on to a newer visit, so this one is stopped here rather than
                    // sent home.
                    if (a.State == "fenced") { Drop(v, "Your home realm ended the visit."); return; }
                    VisitCommit.Refused(v, a.Why);
                    if (final) Finish(v, "home (final refused: " + a.Why + ")");
                    else GoHome(v.Name, "Your home realm didn't accept your last state, so you are going home.", false);
                }
            }, error => { v.InFlight = false; Failed(v, final, error); }, 8);
        }

        private static void Failed(Visitor v, bool final, string why)
        {
            // Not Drop: a home that does not answer may still have it, and
            // the visit goes on until the lease says otherwise.
            v.HomeDown = true;
            // Retry delays are in game seconds: shorter for the final checkpoint, which is all
            // that still holds the visit open.
            v.NextTry = Time.time + (final ? 10 : 15);
            Note(v, "checkpoint not answered: " + why);
            VisitCommit.Unanswered(v);
        }

        // ------------------------------------------------------------------
        //  Repair and tests
        // ------------------------------------------------------------------

        /// <summary>What <c>/realm visitors</c> shows: state, and why it ended or is stuck.</summary>
        public static object State(int limit = 50)
        {
            return new
            {
                on = Visits.On,
                realm = HubClient.RealmId,
                name = Visits.RealmName,
                fault = FaultAt,
                visitors = All.OrderByDescending(v => v.Updated).Take(limit).Select(v => new
                {
                    id = v.Id, home = v.Home, account = v.Account, name = v.Name, purpose = v.Purpose,
                    state = v.State, error = v.Error,
                    epoch = v.Epoch, seq = v.Seq, ackSeq = v.AckSeq, goodSeq = v.GoodSeq, ackGoodSeq = v.AckGoodSeq,
                    arrivedAt = v.ArrivedAt, returnAt = v.ReturnAt, returnWhy = v.ReturnWhy,
                    away = CharacterServer.PeerOfCharacter(v.Name) != 0,
                    homeDown = v.HomeDown, inFlight = v.InFlight,
                    mail = v.Mail.ToArray(),
                    detail = v.Detail, use = v.Use,
                    leaseLeft = v.LastAccepted + LeaseOf(v) - LeaseMargin - Visits.Now,
                }).ToArray(),
            };
        }

        /// <summary>Send a visitor home now (dashboard, realm tell-off).</summary>
        public static string ForceHome(string name, string by)
        {
            // Accepts a character name or a visit id. Only a visit still Here is sent home, but
            // the answer is success either way.
            var v = Of(name) ?? ById(name);
            if (v == null) return "No such visitor here.";
            if (v.State == Here) GoHome(v.Name, "Sent home by " + by + ".", false);
            return null;
        }

        /// <summary>A host crash, for tests: checkpoints
        /// stop going out and the visitor is kicked.</summary>
        public static void SimulateCrash(string name)
        {
            var v = Of(name);
            // Set even when no visitor is found, so checkpoints stop for everyone.
            FaultAt = "hold_checkpoints";
            if (v == null) return;
            var peer = CharacterServer.PeerOfCharacter(v.Name);
            if (peer != 0) CharacterServer.Kick(peer, "test: host crash");
        }

        /// <summary>Test-only rehearsal: forgets the visitors and reads them back
        /// as a restart would, clearing <see cref="FaultAt"/>.</summary>
        public static void TestRestart()
        {
            // The character server lets go of live visitors first, so Load can hand them back as
            // after a real restart.
            foreach (var v in All.Where(x => x.State != Gone))
                CharacterServer.RemoveVisitor(v.Name, v.Id);
            _store = null;
            FaultAt = "";
            if (CharacterServer.Active) Load();
        }
    }
}
