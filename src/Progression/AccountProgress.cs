/*
 * Keeps account-wide achievements and Saga progress on the host and mirrors them to each player's
 * client. On the server, ServerTick registers the request RPC, loads a JSON store, runs two
 * migrations and re-evaluates one connected character per beat. Evaluate folds a character's save
 * summary and the account's derived counters into a Rec, then EvaluateSaga turns best values into
 * deeds, points, unlocks and rewards. Changes mark the store dirty and the tick writes it no
 * sooner than five seconds after the previous save, while spends, resets, merges and the Saga
 * migration save at once. Clients send "hello", "saga_spend" or "saga_reset" on ReqRpc and get
 * "state" or "saga_result" packages back on ReplyRpc, which RPC_Reply unpacks into the static
 * client fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Events;
using ValheimMMO.Server;
using ValheimMMO.Pvp;
using ValheimMMO.Quests;

namespace ValheimMMO.Progression
{
    // Account-wide achievements and the Saga. Achievements marked as
    // account-wide, and deeds counted across all of an account's
    // characters, go to the account itself, so they apply to every
    // character. The host keeps them in one small file and sends each
    // character online its account's state.
    public static class AccountProgress
    {
        /// <summary>
        /// Server-side list of recent notes, appended by Note and capped at 60 entries with the
        /// oldest dropped first; Describe hands a copy of it out.
        /// </summary>
        public static readonly List<string> Log = new List<string>();
        /// <summary>
        /// Both RPC names must match on host and client: requests travel on ReqRpc, and every
        /// answer, whether state or a result, comes back on ReplyRpc.
        /// </summary>
        public const string ReqRpc = "ValheimMMO_Account";
        public const string ReplyRpc = "ValheimMMO_AccountReply";

        /// <summary>
        /// Null means the server side is not running: ServerActive reads it, the On* hooks return
        /// early on it, and ServerTick clears it once ZNet is gone.
        /// </summary>
        private static Store _store;
        /// <summary>
        /// The ZRoutedRpc instance the request handler was registered on; a different instance, as
        /// in a new session, gets the handler registered again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Set by changes that wait for the tick to save; Save clears it before writing.
        /// </summary>
        private static bool _dirty;
        private static float _nextSave;
        private static float _nextEval;   // server: who to re-check — see ServerTick
        private static int _evalAt;       //         where in the rotation the next one is
        /// <summary>
        /// Index into the character list that MigrateStep walks; it restarts at 0 whenever the
        /// store is loaded afresh.
        /// </summary>
        private static int _migrateAt;
        /// <summary>
        /// Cache for TierGear, filled on first use and never cleared.
        /// </summary>
        private static HashSet<string> _tierGear;
        /// <summary>
        /// Lives in a ValheimMMO folder under the BepInEx config path; Save creates that folder if
        /// it is missing.
        /// </summary>
        private static string FilePath
        {
            get { return Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "account_achievements.json"); }
        }
        /// <summary>
        /// Unix seconds in UTC, the unit of every Earn.At and of PerksResetAt.
        /// </summary>
        private static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        /// <summary>
        /// A first-earned stamp: Unix seconds and the character name; Raise and EvaluateSaga store
        /// an empty string rather than null for a missing name.
        /// </summary>
        public class Earn { public long At; public string By = ""; }

        // One account's own ledger: its achievements and its Saga.
        // `Best` is the best value each account-wide counter ever
        // reached; it only rises. `Deeds` keeps when each deed was
        // first done, and the points are those deeds plus any bonus.
        public class Rec
        {
            // The achievements this account holds, and when.
            public Dictionary<string, Earn> Earned = new Dictionary<string, Earn>();
            // The Saga: deeds done, the best each account-wide counter
            // ever reached, the allocation and the unlocked rewards.
            public Dictionary<string, Earn> Deeds = new Dictionary<string, Earn>();
            /// <summary>
            /// Added on top of Deeds.Count; in this file only TestGrant changes it, and it keeps
            /// the sum non-negative.
            /// </summary>
            public int BonusPoints;
            public Dictionary<string, long> Best = new Dictionary<string, long>();
            /// <summary>
            /// Becomes true once any of the account's characters reaches level 20, or through
            /// TestGrant or a merge; nothing here ever sets it back to false.
            /// </summary>
            public bool Unlocked;
            /// <summary>
            /// Ids of Saga rewards already granted to the account; a cosmetic or mount reward is
            /// handed out only at the moment its id is first added.
            /// </summary>
            public List<string> Rewards = new List<string>();
            /// <summary>
            /// Rank per perk key; SagaSpend and SagaReset replace the whole dictionary instead of
            /// editing it.
            /// </summary>
            public Dictionary<string, int> Perks = new Dictionary<string, int>();
            /// <summary>
            /// Unix seconds of the last weekly reset; 0 means never, which ResetInSeconds treats as
            /// a reset being available.
            /// </summary>
            public long PerksResetAt;
            // Characters still to be told that perks are shared now.
            public List<string> PerkNotice = new List<string>();
            /// <summary>
            /// Derived, not stored on its own: with 3 deeds and 2 bonus points an account has 5
            /// points to spend.
            /// </summary>
            public int Points { get { return Deeds.Count + BonusPoints; } }
        }

        /// <summary>
        /// Root object of the JSON file, serialized and deserialized whole.
        /// </summary>
        private class Store
        {
            /// <summary>
            /// Set once MigrateStep has walked every character; until then the tick keeps calling
            /// it.
            /// </summary>
            public bool Migrated;
            // Which kind of allocation `Rec.Perks` holds: absent on an
            // older file, so 0; SagaModelNow is the current one.
            public int SagaModel;
            /// <summary>
            /// Keyed by account id; RecOf adds entries on demand when asked to create.
            /// </summary>
            public Dictionary<string, Rec> Accounts = new Dictionary<string, Rec>();
        }

        /// <summary>
        /// True only on a host whose store is loaded, that is after ServerTick or something calling
        /// RecOf has run Load.
        /// </summary>
        public static bool ServerActive { get { return _store != null; } }

        // Told once to each character when perks became account-wide.
        public const string SharedNotice =
            "Saga perks are now shared by all your characters: choose them again in K > Saga. " +
            "Your points are back.";

        /// <summary>
        /// With 4 peers one is checked every 2 s, so each comes round every 8 s; with 400 peers the
        /// 0.05 s floor in ServerTick stretches a full round to 20 s.
        /// </summary>
        private const float EvalEvery = 8f;
        /// <summary>
        /// Set while Pets.PetRewards.CryptSteps runs: Evaluate skips the crypt steps and
        /// OnPetsChanged returns early while it is set, so a pet change made during those steps
        /// starts no nested evaluation.
        /// </summary>
        private static bool _inEval;

        /// <summary>
        /// Client flag: false until the first state reply for the current character arrives, and
        /// cleared again when the character changes.
        /// </summary>
        public static bool Ready;

        // SERVER. Registers the request RPC, runs the migrations a step
        // at a time, and re-checks one connected character per beat, so
        // every online character comes round once every EvalEvery seconds.
        public static void ServerTick()
        {
            // Only a running server with the character server active does any work here.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null || !CharacterServer.Active)
            {
                // Loaded state is dropped only when ZNet is gone entirely, so a pause of the
                // character server keeps the store in memory.
                if (ZNet.instance == null) { _store = null; _registeredOn = null; }
                return;
            }
            // A new ZRoutedRpc instance has no handlers yet, so the request RPC is registered on
            // it once.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(ReqRpc, RPC_Request);
            }
            // Lazy load on the first active tick; the migration cursor restarts with every fresh
            // load.
            if (_store == null) { Load(); _migrateAt = 0; }
            // The per-account migration is spread over ticks, PerStep characters per call.
            if (!_store.Migrated) MigrateStep();
            // The Saga migration, unlike the one above, runs whole in one tick and saves at once.
            if (_store.SagaModel < SagaModelNow) MigrateSaga();
            if (Time.time >= _nextEval)
            {
                var peers = ZNet.instance.GetPeers();
                // Spreads the peers across EvalEvery: with no peers it simply looks again in one
                // second.
                _nextEval = Time.time + (peers.Count == 0 ? 1f : Mathf.Max(0.05f, EvalEvery / peers.Count));
                if (peers.Count > 0)
                {
                    // Round-robin by index; if peers join or leave between beats, one may be
                    // skipped or visited twice in that round.
                    var peer = peers[_evalAt++ % peers.Count];
                    var account = CharacterServer.AccountOf(peer.m_uid);
                    var name = CharacterServer.CharacterOf(peer.m_uid);
                    // GM peers are skipped, the check uses the last good save summary, and state
                    // is sent only when the evaluation changed something.
                    if (account != null && name != null && !CharacterServer.IsGmPeer(peer.m_uid)
                        && Evaluate(account, name, CharacterServer.LastGoodOf(peer.m_uid)))
                        Send(peer.m_uid, account, name);
                }
            }
            // Throttled write: Save pushes _nextSave five seconds ahead.
            if (_dirty && Time.time >= _nextSave) Save();
        }

        private static void Load()
        {
            try
            {
                // A null result from the loader falls back to an empty store, as does a read error
                // below.
                _store = AtomicFile.Load(FilePath, "AccountProgress",
                    s => JsonConvert.DeserializeObject<Store>(s)) ?? new Store();
            }
            catch (Exception e)
            {
                // Kept aside for inspection: the next save would
                // overwrite it whole.
                Plugin.Log.LogError("Account achievements: could not read " + FilePath
                    + ": " + e.Message);
                // The unreadable file is copied aside; a copy failure is ignored and the empty
                // store is used anyway.
                try { File.Copy(FilePath, FilePath + ".bad", true); } catch (IOException) { }
                _store = new Store();
            }
        }

        // Client side: the last state the host sent.
        public static bool Unlocked;
        /// <summary>
        /// Client copy of the account's Saga points, as sent by the host.
        /// </summary>
        public static int Points;
        /// <summary>
        /// Bumped on every change to client-side state so UI code can tell when to redraw.
        /// </summary>
        public static int Version;
        /// <summary>
        /// Realtime-since-startup moment at which a weekly reset becomes available, set from the
        /// seconds the host reports.
        /// </summary>
        private static float _resetDue;
        /// <summary>
        /// Last saga_result text; empty means the host accepted the request.
        /// </summary>
        public static string LastResult;
        /// <summary>
        /// Counts results, so a repeat of the same message still shows as new.
        /// </summary>
        public static int ResultCount;

        /// <summary>
        /// Writes straight away if anything is pending, without waiting for the five-second
        /// throttle.
        /// </summary>
        internal static void FlushIfDirty() { if (_dirty) Save(); }

        private static void Save()
        {
            // Cleared before the write, so a failed write is not retried until another change sets
            // the flag again.
            _dirty = false;
            _nextSave = Time.time + 5f;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The whole store is rewritten, indented, through AtomicFile.
                AtomicFile.WriteAllText(FilePath, JsonConvert.SerializeObject(_store, Formatting.Indented));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Account achievements: could not save: " + e.Message);
            }
        }

        // A remote account's record as it was handed to us — never
        // written into the file here, only looked at. Removing the
        // entry takes the account's own record back in its place.
        private static readonly Dictionary<string, Rec> Visiting = new Dictionary<string, Rec>();

        /// <summary>
        /// A null record removes the overlay; a record that fails to parse is logged and leaves any
        /// earlier overlay in place.
        /// </summary>
        public static void VisitOverlay(string account, Newtonsoft.Json.Linq.JObject home)
        {
            if (string.IsNullOrEmpty(account)) return;
            if (home == null) { Visiting.Remove(account); return; }
            try { Visiting[account] = home.ToObject<Rec>() ?? new Rec(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Account progress: a visitor's record couldn't be read: " + e.Message);
            }
        }

        // What this realm holds for an account, whole, for the realm
        // it visits.
        public static Newtonsoft.Json.Linq.JObject VisitExport(string account)
        {
            // RecOf looks in the overlay first, so an account being visited exports the record it
            // was handed, not its stored one.
            var r = RecOf(account);
            return r == null ? null : Newtonsoft.Json.Linq.JObject.FromObject(r);
        }

        // A remote realm's record arriving here: folded into the local
        // one. Only ever adds — nothing is evaluated or taken away.
        public static void VisitMerge(string account, Newtonsoft.Json.Linq.JObject earned)
        {
            // Silently ignores an empty account, a missing record or one that does not parse.
            if (string.IsNullOrEmpty(account) || earned == null) return;
            Rec incoming;
            try { incoming = earned.ToObject<Rec>(); }
            catch (System.Exception) { return; }
            if (incoming == null) return;
            // RecOf prefers an overlay, so while one is held for this account the merge lands in
            // it rather than in the stored record.
            var r = RecOf(account, true);
            // Ids already held keep their own stamp whatever the incoming time is; only missing
            // ids are copied.
            foreach (var kv in incoming.Earned)
                if (!r.Earned.ContainsKey(kv.Key)) r.Earned[kv.Key] = kv.Value;
            foreach (var kv in incoming.Deeds)
                if (!r.Deeds.ContainsKey(kv.Key)) r.Deeds[kv.Key] = kv.Value;
            foreach (var kv in incoming.Best)
            {
                // Best values take the maximum: held 3 and incoming 5 gives 5, held 7 and incoming
                // 5 keeps 7. Perks, bonus points and notices are not merged.
                long have; r.Best[kv.Key] = Math.Max(r.Best.TryGetValue(kv.Key, out have) ? have : 0L, kv.Value);
            }
            foreach (var id in incoming.Rewards) if (!r.Rewards.Contains(id)) r.Rewards.Add(id);
            // Unlocked can only turn on here, never off.
            r.Unlocked |= incoming.Unlocked;
            Save();
        }

        /// <summary>
        /// Order of lookup: visiting overlay, then stored record, then a new stored record only
        /// when create is true.
        /// </summary>
        private static Rec RecOf(string account, bool create = false)
        {
            if (_store == null) Load();
            // An empty account yields null even with create, so callers that create must already
            // have rejected empty ids.
            if (string.IsNullOrEmpty(account)) return null;
            Rec visiting;
            if (Visiting.TryGetValue(account, out visiting)) return visiting;
            Rec r;
            if (_store.Accounts.TryGetValue(account, out r)) return r;
            if (!create) return null;
            _store.Accounts[account] = r = new Rec();
            return r;
        }

        // Drops one account's record from the file.
        public static void ForgetAccount(string account)
        {
            if (_store == null) Load();
            // Null is treated as the empty key; the file is written only when something was
            // actually removed, and any overlay is left alone.
            if (_store.Accounts.Remove(account ?? "")) Save();
        }

        // ------------------------------------------------------------------
        // Migration from a world that recorded nothing per account: every
        // character's summary is evaluated once, a few per tick.
        public const int SagaModelNow = 2;

        /// <summary>
        /// At most 15 characters are evaluated per tick during the first migration.
        /// </summary>
        private const int PerStep = 15;
        private static void MigrateStep()
        {
            // The list is rebuilt on every call, so the cursor indexes a fresh snapshot each tick.
            var all = CharacterServer.All.ToList();
            for (int n = 0; n < PerStep; n++)
            {
                // Once the cursor passes the end the migration is marked done and left for the
                // tick to save.
                if (_migrateAt >= all.Count)
                {
                    _store.Migrated = true;
                    _dirty = true;
                    Plugin.Log.LogInfo("Account achievements: migrated " + all.Count + " characters into "
                        + _store.Accounts.Count + " accounts");
                    return;
                }
                var character = all[_migrateAt++];
                // GM characters still advance the cursor, and count toward the 15, but are not
                // evaluated.
                if (character.Gm) continue;
                try
                {
                    var now = CharacterServer.SummaryOf(character.Name);
                    // A character without a readable summary is skipped.
                    if (now != null) Evaluate(character.Account, character.Name, now);
                }
                catch (Exception e)
                {
                    // One unreadable character must not stop the migration.
                    Plugin.Log.LogWarning("Account achievements: could not read " + character.Name + ": " + e.Message);
                }
            }
        }

        // Records when an id was first earned: true when it is new or
        // earlier than what was held.
        private static bool Raise(Dictionary<string, Earn> dict, string id, long at, string by)
        {
            // The earlier time wins: held At=200 and at=150 replaces the stamp and returns true;
            // at=250 or at=200 returns false.
            Earn existing;
            if (dict.TryGetValue(id, out existing))
            {
                if (existing.At <= at) return false;
                existing.At = at;
                existing.By = by ?? "";
                return true;
            }
            dict[id] = new Earn { At = at, By = by ?? "" };
            return true;
        }

        // One account's own best, kept in the file: only ever rises.
        // True when this value is a new one.
        private static bool Best(Rec r, string key, long value)
        {
            long had;
            // Zero or negative values are never stored; with 5 held, offering 5 returns false and
            // offering 7 stores 7 and returns true.
            if (value <= 0 || (r.Best.TryGetValue(key, out had) && had >= value)) return false;
            r.Best[key] = value;
            return true;
        }
        // Every tiered-gear prefab the loot tiers can grant, built once.
        private static HashSet<string> TierGear()
        {
            // Built once per process, since nothing clears the cache.
            if (_tierGear != null) return _tierGear;
            var set = new HashSet<string>();
            for (int tier = 0; tier < Loot.LootRoller.TierCount; tier++)
                foreach (var prefab in Loot.LootRoller.TierPrefabs(tier)) set.Add(prefab);
            return _tierGear = set;
        }

        // What an account's characters have collectively proven, by key.
        private static Dictionary<string, long> Derived(string account)
        {
            var d = new Dictionary<string, long>();

            // The species the account holds; "pets" is their count.
            var species = Pets.PetServer.AccountSpecies(account);
            d["pets"] = species.Count;
            // Per-tier completion: one entry per tier, 1 once the account
            // has every pet of that tier.
            var all = Pets.PetCatalog.Available;
            // One entry per catalog tier: 1 only when every species of that tier is held.
            foreach (var zone in all.GroupBy(x => x.Tier))
                d["petzone:" + zone.Key] = zone.All(x => species.Contains(x.Id)) ? 1 : 0;
            // An empty catalog gives 0 here.
            d["petsall"] = all.Count > 0 && all.All(x => species.Contains(x.Id)) ? 1 : 0;
            d["petboss"] = Pets.PetCatalog.BossPets.All(x => species.Contains(x.Id)) ? 1 : 0;
            d["petodin"] = Pets.PetCatalog.OdinsHousehold.All(species.Contains) ? 1 : 0;
            d["pettraders"] = Pets.PetCatalog.WanderingTraders.All(species.Contains) ? 1 : 0;
            d["petdvergr"] = Pets.PetCatalog.DvergrPets.All(x => species.Contains(x.Id)) ? 1 : 0;
            // Cosmetic unlocks counted for the whole account.
            d["cosmetics"] = Cosmetics.CosmeticsServer.UnlockCountOf(account);

            // Every tiered-gear piece found by any of the account's
            // characters, each counted once.
            try
            {
                // A union across the account's non-GM, non-legacy characters: A found x and y, B
                // found y and z, and if only x and z are tiered gear the count is 2.
                var discovered = new HashSet<string>();
                foreach (var record in CharacterServer.All
                    .Where(c => c.Account == account && !c.Gm && !c.Legacy))
                    foreach (var prefab in Loot.DiscoveryServer.SetOf(record.Name)) discovered.Add(prefab);
                var tierGear = TierGear();
                d["discovered"] = discovered.Count(tierGear.Contains);
            }
            catch (Exception)
            {
                // A record that can't be read this pass leaves the
                // other figures standing.
            }

            return d;
        }

        /// <summary>
        /// Returns true when anything in the account's record changed; callers use that to decide
        /// whether to send state.
        /// </summary>
        private static bool Evaluate(string account, string name, SaveSummary now)
        {
            // GM characters bring the account nothing.
            if (string.IsNullOrEmpty(account) || (name != null && CharacterServer.IsGmName(name))) return false;
            // Nor do legacy characters.
            if (name != null && CharacterServer.IsLegacyName(name)) return false;
            // Creates the record on first sight of the account.
            var r = RecOf(account, true);
            bool changed = false;
            // One timestamp shared by every achievement this pass awards from derived values or
            // requirement lists.
            var now100 = Now;
            // Pet crypt steps, never run from inside themselves.
            if (!_inEval && now != null && name != null)
            {
                _inEval = true;
                // A failure in the crypt steps is logged and does not stop the evaluation.
                try { Pets.PetRewards.CryptSteps(name, now); }
                catch (Exception e) { Plugin.Log.LogWarning("Pets: crypt steps failed: " + e.Message); }
                finally { _inEval = false; }
            }
            // Character-earned account achievements are copied with their own time, and Raise
            // keeps the earliest across characters.
            if (now != null)
                foreach (var a in Achievements.All)
                    if (a.account && a.key != "meta")
                    {
                        long at;
                        if (now.AchEarned.TryGetValue(a.id, out at)) changed |= Raise(r.Earned, a.id, at, name);
                    }
            // Derived figures are recomputed on every pass rather than stored.
            var def = Derived(account);
            foreach (var a in Achievements.All)
            {
                long value;
                // meta achievements have no value of their own, only a
                // requires list — handled below.
                if (!a.account || a.key == "meta" || !def.TryGetValue(a.key, out value)) continue;
                // The ContainsKey check keeps the first award time; only ids not yet held are
                // stamped.
                if (value >= a.count && !r.Earned.ContainsKey(a.id))
                    changed |= Raise(r.Earned, a.id, now100, name);
            }
            // Titles awarded FOR earning other titles resolve in the
            // same pass the requirement set could complete in.
            bool grew;
            // Repeats until a sweep adds nothing: if A requires B and B requires C and D, and C
            // and D are held, B comes in one sweep and A in the same or the next. It ends because
            // each growing sweep adds an id from a finite list.
            do
            {
                grew = false;
                foreach (var a in Achievements.All)
                {
                    if (!a.account || a.key != "meta" || a.requires == null || a.requires.Count == 0) continue;
                    if (r.Earned.ContainsKey(a.id)) continue;
                    if (!a.requires.All(r.Earned.ContainsKey)) continue;
                    changed |= Raise(r.Earned, a.id, now100, name);
                    grew = true;
                }
            } while (grew);
            // The Saga is raised on every pass, even when no achievement changed.
            changed |= EvaluateSaga(account, name, now, r);
            if (changed)
            {
                // Only marked dirty here; the tick does the write.
                _dirty = true;
                Note(account + " " + name + ": updated");
            }
            return changed;
        }

        // Every account's own Saga state, raised here from its own
        // characters: the best values, the deeds done and the unlocked
        // rewards. Returns true on any change.
        private static bool EvaluateSaga(string account, string name, SaveSummary now, Rec r)
        {
            // Deeds done in this pass get this time.
            bool changed = false;
            var t = Now;
            // Highest level among the account's characters, starting from 1; it decides the
            // level-20 unlock.
            int level = 1;
            foreach (var c in CharacterServer.All.Where(c => c.Account == account && !c.Gm && !c.Legacy))
            {
                level = Math.Max(level, c.Level);
                // Best level per class line across all the account's characters.
                if (!string.IsNullOrEmpty(c.ClassId)) changed |= Best(r, "classlevel:" + c.ClassId, c.Level);
                if (Pvp.PvpServer.Data != null)
                    changed |= Best(r, "honorrank", Honor.RankOf(Pvp.PvpServer.Rec(c.Name, false)?.Lifetime ?? 0L));
            }
            // What rides on the character being saved right now: its own
            // class line, its level, its professions and its counters.
            if (now != null)
            {
                // The fresh summary may be newer than the stored character record, so its level
                // and class are counted too.
                level = Math.Max(level, now.Level);
                if (!string.IsNullOrEmpty(now.ClassId)) changed |= Best(r, "classlevel:" + now.ClassId, now.Level);
                foreach (var d in Saga.Deeds)
                {
                    if (d.key.StartsWith("prof:", StringComparison.Ordinal))
                    {
                        // The key after the five-character "prof:" prefix names the profession; it
                        // is read only when the character's custom data holds that profession, and
                        // the skill is floored to a whole number.
                        if (now.Custom.ContainsKey("ValheimMMO.Prof." + d.key.Substring(5)))
                            changed |= Best(r, d.key, (long)Math.Floor(Professions.ProfessionRanks.SkillOf(now.Custom, d.key.Substring(5))));
                    }
                    else if (d.key.StartsWith("ach:", StringComparison.Ordinal))
                    {
                        long v;
                        // Counter name is the key after the four-character "ach:" prefix.
                        if (now.AchCounters.TryGetValue(d.key.Substring(4), out v)) changed |= Best(r, d.key, v);
                    }
                }
                // How many of the puzzle achievements this character has
                // cleared, each against its own threshold.
                long clears = 0;
                foreach (var a in Achievements.All.Where(a => a.key.StartsWith("puzzles_", StringComparison.Ordinal)))
                {
                    long v;
                    if (now.AchCounters.TryGetValue(a.key, out v) && v >= a.count) clears++;
                }
                // A character that cleared none leaves the best untouched, since Best ignores 0.
                changed |= Best(r, "puzzlezone", clears);
            }
            foreach (var d in Saga.Deeds)
            {
                // A deed, once done, is never taken back or restamped.
                if (r.Deeds.ContainsKey(d.id)) continue;
                long v;
                // Done the first time the account's best for the deed's key reaches its count:
                // best 12 against count 10 records it.
                if (!r.Best.TryGetValue(d.key, out v) || v < d.count) continue;
                r.Deeds[d.id] = new Earn { At = t, By = name ?? "" };
                changed = true;
                Note(account + ": Saga deed " + d.id + " by " + name);
            }
            // Sticky: once unlocked it stays unlocked even if levels were to drop.
            if (!r.Unlocked && level >= 20) { r.Unlocked = true; changed = true; }
            foreach (var w in Saga.Rewards)
            {
                // Every reward whose point threshold the account meets is looked at on each pass.
                if (r.Points < w.Points) continue;
                if (!r.Rewards.Contains(w.Id))
                {
                    // Granted once, to the account.
                    if (w.Kind == "cosmetic") Cosmetics.CosmeticsServer.Grant(account, w.Ref, "Saga: " + w.Name);
                    else if (w.Kind == "mount") Mounts.MountServer.GrantReward(account, w.Ref);
                    // The id is recorded after the grant call, so each cosmetic or mount reward is
                    // requested once per account.
                    r.Rewards.Add(w.Id);
                    changed = true;
                    Plugin.Log.LogInfo("Saga: " + account + " unlocked the reward " + w.Id + " at " + r.Points + " points");
                }
                // Pet rewards go to a character by name and are requested on every pass for the
                // character being evaluated, apart from the once-per-account id list.
                if (w.Kind == "pet" && name != null) Pets.PetServer.GrantReward(name, w.Ref);
            }
            return changed;
        }

        private static void Note(string line)
        {
            // Stamped with the UTC time of day only; older lines past 60 are dropped from the
            // front.
            Log.Add(string.Format("{0:HH:mm:ss} {1}", DateTime.UtcNow, line));
            if (Log.Count > 60) Log.RemoveAt(0);
        }

        // The points of the account-wide achievements an account holds.
        public static int AccountPointsOf(string account)
        {
            // Sums points over account-wide achievements held; ids in Earned that match no
            // account-wide achievement add nothing, and a missing record gives 0.
            var r = RecOf(account);
            if (r == null) return 0;
            int pts = 0;
            foreach (var a in Achievements.All)
                if (a.account && r.Earned.ContainsKey(a.id)) pts += a.points;
            return pts;
        }

        // The Saga's own point tally.
        public static int SagaPointsOf(string account)
        {
            // Deeds plus bonus points, or 0 for an unknown account.
            var r = RecOf(account);
            return r != null ? r.Points : 0;
        }

        // Perks became account-wide: every account starts with an empty
        // allocation and a free reset, and each of its characters is
        // told once.
        private static void MigrateSaga()
        {
            // Only accounts with at least one non-GM character are touched; a stored account with
            // no such character keeps its perks.
            int accounts = 0;
            int notices = 0;
            foreach (var group in CharacterServer.All.Where(c => !c.Gm).GroupBy(c => c.Account))
            {
                // Characters without an account are skipped.
                if (string.IsNullOrEmpty(group.Key)) continue;
                Rec r;
                if (!_store.Accounts.TryGetValue(group.Key, out r)) _store.Accounts[group.Key] = r = new Rec();
                // Clearing perks returns all spent points, and a zero stamp makes the weekly reset
                // available right away.
                r.Perks.Clear();
                r.PerksResetAt = 0;
                foreach (var character in group)
                {
                    // Each character name is queued once; Send removes it when that character next
                    // receives state.
                    if (string.IsNullOrEmpty(character.Name) || r.PerkNotice.Contains(character.Name)) continue;
                    r.PerkNotice.Add(character.Name);
                    notices++;
                }
                accounts++;
            }
            // Stamped as current and saved at once, so this runs only once per store.
            _store.SagaModel = SagaModelNow;
            Save();
            Plugin.Log.LogInfo("Saga: perks are account-wide now: " + accounts
                + " accounts start with an empty allocation and a free reset, " + notices + " characters get a notice");
        }

        /// <summary>
        /// One shared empty instance returned whenever there is nothing, so a change made to it
        /// would show for every account.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> NoRanks =
            new System.Collections.Generic.Dictionary<string, int>();

        // The perks an account has spent, as the host holds them.
        public static System.Collections.Generic.Dictionary<string, int> ServerRanks(string account)
        {
            // Without a loaded store, as on a client, always the empty ranks; otherwise the
            // record's own dictionary is returned, not a copy.
            if (_store != null)
            {
                var stored = RecOf(account)?.Perks;
                return stored ?? NoRanks;
            }
            return NoRanks;
        }

        // The next weekly reset: Mondays, at the bounty reset hour.
        public static DateTime NextWeek(DateTime utcNow) =>
            DateTime.SpecifyKind(GameCalendar.NextWeekly(utcNow, DayOfWeek.Monday, Bounties.ResetHour), DateTimeKind.Utc);

        /// <summary>
        /// Seven days before the next reset, that is, the start of the current weekly window, in
        /// Unix seconds.
        /// </summary>
        public static long WeekStartUnix(DateTime utcNow)
        {
            var end = NextWeek(utcNow);
            return new DateTimeOffset(end.AddDays(-7)).ToUnixTimeSeconds();
        }

        // Seconds until this account may reset its perks again; 0 when
        // it may now.
        private static long ResetInSeconds(Rec r)
        {
            // A null record or a stamp before the window start means a reset is available now.
            var now = DateTime.UtcNow;
            bool available = r == null || r.PerksResetAt < WeekStartUnix(now);
            if (available) return 0;
            // Otherwise the wait runs to the next reset, at least 1 s so a pending wait never
            // reads as 0.
            return Math.Max(1L, (long)Math.Ceiling((NextWeek(now) - now).TotalSeconds));
        }

        // SERVER. Spends Saga points on the account's shared perks; null
        // on success, otherwise the reason it was refused.
        private static string SagaSpend(string account, Dictionary<string, int> adds, string by)
        {
            // Checks run in order: Saga enabled, account present, not a visitor.
            if (!Saga.Enabled) return "The Saga is switched off on this server.";
            if (string.IsNullOrEmpty(account)) return "No account.";
            if (Visiting.ContainsKey(account)) return "Saga perks are changed on your home realm.";
            var r = RecOf(account, true);
            string error;
            // ApplyBatch returns a new allocation checked against the points, the unlock and the
            // cap, or null with the reason.
            var perks = Saga.ApplyBatch(r.Perks, adds, r.Points, r.Unlocked, Saga.Cap, out error);
            if (perks == null) return error;
            // Saved at once rather than left to the tick.
            r.Perks = perks;
            Save();
            Note(account + " " + by + ": Saga perks " + string.Join(",", perks.Select(kv => kv.Key + "=" + kv.Value).ToArray()));
            return null;
        }

        // SERVER. Clears the account's perks; a weekly reset only once a
        // week, a forced one always.
        private static string SagaReset(string account, bool weekly, string by)
        {
            // A visitor's perks cannot be reset here either.
            if (string.IsNullOrEmpty(account)) return "No account.";
            if (Visiting.ContainsKey(account)) return "Saga perks are changed on your home realm.";
            var r = RecOf(account, true);
            if (weekly)
            {
                // A weekly reset needs something spent and a free weekly window, and it uses that
                // window up by stamping PerksResetAt.
                if (r.Perks.Count == 0) return "No Saga points are spent.";
                long wait = ResetInSeconds(r);
                if (wait > 0) return "Your Saga perks can be reset once a week. Next reset in " + Span(wait) + ".";
                r.PerksResetAt = Now;
            }
            // A forced reset skips both checks and leaves PerksResetAt as it was, so it does not
            // use up the weekly reset.
            r.Perks = new Dictionary<string, int>();
            Save();
            Note(account + " " + by + ": Saga perks reset" + (weekly ? "" : " (forced)"));
            return null;
        }

        /// <summary>
        /// 90000 s gives "1 d 1 h", 3700 s gives "1 h 1 min", and 30 s, 0 or a negative value gives
        /// "1 min".
        /// </summary>
        public static string Span(double seconds)
        {
            var span = TimeSpan.FromSeconds(Math.Max(0d, seconds));
            if (span.TotalDays >= 1) return (int)span.TotalDays + " d " + span.Hours + " h";
            if (span.TotalHours >= 1) return span.Hours + " h " + span.Minutes + " min";
            return Math.Max(1, (int)Math.Ceiling(span.TotalMinutes)) + " min";
        }

        // Sends the state to every character of the account that is online.
        private static void SendAccount(string account)
        {
            // Every online non-GM peer playing a character of this account gets fresh state.
            if (ZNet.instance == null || string.IsNullOrEmpty(account)) return;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                var name = CharacterServer.CharacterOf(peer.m_uid);
                if (name != null && CharacterServer.AccountOf(peer.m_uid) == account && !CharacterServer.IsGmPeer(peer.m_uid))
                    Send(peer.m_uid, account, name);
            }
        }

        /// <summary>
        /// An empty string is sent for success; peer 0 or no RPC means nothing is sent.
        /// </summary>
        private static void SendResult(long peer, string error)
        {
            if (ZRoutedRpc.instance == null || peer == 0) return;
            var pkg = new ZPackage();
            pkg.Write("saga_result");
            pkg.Write(error ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, new object[] { pkg });
        }

        /// <summary>
        /// Character selection triggers an evaluation from the stored summary, only while the
        /// server store is loaded.
        /// </summary>
        public static void OnSelect(string account, string name)
        {
            if (_store != null) Evaluate(account, name, CharacterServer.SummaryOf(name));
        }

        /// <summary>
        /// State is sent back only when the save changed the account's record.
        /// </summary>
        public static void OnGoodSave(long peer, string account, string name, SaveSummary now)
        {
            if (_store == null) return;
            if (Evaluate(account, name, now)) Send(peer, account, name);
        }

        /// <summary>
        /// Ignored while an evaluation is running; GM characters are refused here and legacy ones
        /// by Evaluate.
        /// </summary>
        public static void OnPetsChanged(string character)
        {
            if (_store == null || _inEval) return;
            var rec = CharacterServer.ByName(character);
            if (rec == null || rec.Gm) return;
            if (Evaluate(rec.Account, rec.Name, CharacterServer.SummaryOf(rec.Name)))
            {
                long peer = PeerOf(rec.Name);
                if (peer != 0) Send(peer, rec.Account, rec.Name);
            }
        }

        /// <summary>
        /// Recorded under a "dungeon:" key with best value 1.
        /// </summary>
        public static void OnDungeonClear(string character, string dungeonId)
        {
            Cleared(character, "dungeon:" + dungeonId);
        }

        /// <summary>
        /// Recorded under a "raid:" key with best value 1.
        /// </summary>
        public static void OnRaidClear(string character, string raidId)
        {
            Cleared(character, "raid:" + raidId);
        }

        /// <summary>
        /// The first clear raises the best from nothing to 1 and marks the store dirty; the
        /// evaluation that follows can then turn it into a deed.
        /// </summary>
        private static void Cleared(string character, string key)
        {
            if (_store == null) return;
            var rec = CharacterServer.ByName(character);
            if (rec == null || rec.Gm || rec.Legacy) return;
            if (Best(RecOf(rec.Account, true), key, 1)) _dirty = true;
            if (Evaluate(rec.Account, rec.Name, CharacterServer.SummaryOf(rec.Name)))
            {
                long peer = PeerOf(rec.Name);
                if (peer != 0) Send(peer, rec.Account, rec.Name);
            }
        }

        /// <summary>
        /// Matches the online character name case-insensitively; the first match wins and 0 means
        /// not online.
        /// </summary>
        private static long PeerOf(string character)
        {
            if (ZNet.instance == null || string.IsNullOrEmpty(character)) return 0;
            foreach (var peer in ZNet.instance.GetPeers())
                if (string.Equals(CharacterServer.CharacterOf(peer.m_uid), character, StringComparison.OrdinalIgnoreCase))
                    return peer.m_uid;
            return 0;
        }

        /// <summary>
        /// The first string names the request; the sender's account and character come from the
        /// server's own mapping, not from the package.
        /// </summary>
        private static void RPC_Request(long sender, ZPackage pkg)
        {
            var kind = pkg.ReadString();
            var account = CharacterServer.AccountOf(sender);
            var name = CharacterServer.CharacterOf(sender);
            // Requests from unknown peers or GM peers are dropped without a reply.
            if (account == null || name == null || CharacterServer.IsGmPeer(sender)) return;
            if (kind == "hello")
            {
                // A hello always gets state back, changed or not.
                Evaluate(account, name, CharacterServer.LastGoodOf(sender));
                Send(sender, account, name);
                return;
            }
            // Any other kind is ignored silently.
            if (kind != "saga_spend" && kind != "saga_reset") return;
            string error;
            try
            {
                if (kind == "saga_reset") error = SagaReset(account, true, name);
                else
                {
                    // Counts outside 1 to 64 are dropped without a reply.
                    int count = pkg.ReadInt();
                    if (count <= 0 || count > 64) return;
                    var adds = new Dictionary<string, int>();
                    for (int i = 0; i < count; i++)
                    {
                        var key = pkg.ReadString();
                        int add = pkg.ReadInt();
                        int had;
                        // Repeated keys are summed: ("a", 1) and ("a", 2) become a = 3.
                        adds[key] = (adds.TryGetValue(key, out had) ? had : 0) + add;
                    }
                    error = SagaSpend(account, adds, name);
                }
            }
            catch (Exception e)
            {
                // A package that runs short or cannot be read turns into an error reply instead of
                // an exception.
                error = "The request couldn't be read.";
                Plugin.Log.LogWarning("Saga: a bad request from " + name + ": " + e.Message);
            }
            // The result always goes back; on success every online character of the account is
            // refreshed, and on failure only the sender gets state so its view returns to the
            // host's.
            SendResult(sender, error);
            if (error == null) SendAccount(account);
            else Send(sender, account, name);
        }

        /// <summary>
        /// The field order written here must match the order RPC_Reply reads.
        /// </summary>
        private static void Send(long peer, string account, string name)
        {
            if (ZRoutedRpc.instance == null || peer == 0) return;
            // Creates the record if the account has none, so a newcomer gets an empty state
            // instead of nothing.
            var r = RecOf(account, true);
            var pkg = new ZPackage();
            pkg.Write("state");
            pkg.Write(r.Earned.Count);
            foreach (var kv in r.Earned) { pkg.Write(kv.Key); pkg.Write(kv.Value.At); pkg.Write(kv.Value.By ?? ""); }
            // Only derived figures above zero are sent.
            var derived = Derived(account).Where(kv => kv.Value > 0).ToList();
            pkg.Write(derived.Count);
            foreach (var kv in derived) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            pkg.Write(r.Unlocked);
            pkg.Write(r.Points);
            pkg.Write(Saga.Cap);
            pkg.Write(r.Deeds.Count);
            foreach (var kv in r.Deeds) { pkg.Write(kv.Key); pkg.Write(kv.Value.At); pkg.Write(kv.Value.By ?? ""); }
            pkg.Write(r.Best.Count);
            foreach (var kv in r.Best) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            pkg.Write(r.Rewards.Count);
            foreach (var id in r.Rewards) pkg.Write(id);
            pkg.Write(r.Perks.Count);
            foreach (var kv in r.Perks) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            // Seconds until the next weekly reset, 0 when one is available now.
            pkg.Write(ResetInSeconds(r));
            // The shared-perks notice is consumed by being sent, and the removal is marked for
            // saving.
            bool notice = name != null && r.PerkNotice.Remove(name);
            if (notice) _dirty = true;
            pkg.Write(notice ? SharedNotice : "");
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, new object[] { pkg });
        }

        /// <summary>
        /// Adds bonus points, clamping the total at 0, unlocks the Saga and re-evaluates using an
        /// online character of the account if there is one, or with no name and no summary
        /// otherwise.
        /// </summary>
        public static object TestGrant(string account, int points)
        {
            var r = RecOf(account, true);
            r.BonusPoints = Math.Max(0, r.BonusPoints + points);
            r.Unlocked = true;
            _dirty = true;
            var name = CharacterServer.All
                .Where(c => c.Account == account && PeerOf(c.Name) != 0)
                .Select(c => c.Name)
                .FirstOrDefault();
            Evaluate(account, name, name != null ? CharacterServer.SummaryOf(name) : null);
            long peer = name != null ? PeerOf(name) : 0;
            if (peer != 0) Send(peer, account, name);
            return Describe(account);
        }

        /// <summary>
        /// With clearTimer only the weekly stamp is zeroed and saved, leaving perks as they are;
        /// otherwise a reset runs and records "bridge" as who did it.
        /// </summary>
        public static object TestReset(string account, bool weekly, bool clearTimer)
        {
            string error = null;
            if (clearTimer)
            {
                RecOf(account, true).PerksResetAt = 0;
                Save();
            }
            else error = SagaReset(account, weekly, "bridge");
            SendAccount(account);
            return new { error = error, state = Describe(account) };
        }

        /// <summary>
        /// Spends for the account outside the RPC path; on success every online character of it is
        /// refreshed.
        /// </summary>
        public static object TestSpend(string account, Dictionary<string, int> adds)
        {
            var error = SagaSpend(account, adds, "bridge");
            if (error == null) SendAccount(account);
            return new { error = error, state = Describe(account) };
        }

        /// <summary>
        /// Forces the stored model back to 0 and reruns the Saga migration, which empties every
        /// account's allocation.
        /// </summary>
        public static object TestMigrate()
        {
            if (_store == null) Load();
            _store.SagaModel = 0;
            MigrateSaga();
            return new { sagaModel = _store.SagaModel };
        }

        /// <summary>
        /// Without a record most fields come out null or 0, and resetIn is 0.
        /// </summary>
        public static object Describe(string account)
        {
            var r = RecOf(account);
            return new
            {
                perks = r != null ? r.Perks : null,
                spent = r != null ? r.Perks.Values.Sum() : 0,
                cap = Saga.Cap,
                perksResetAt = r != null ? r.PerksResetAt : 0L,
                resetIn = ResetInSeconds(r),
                perkNotice = r != null ? r.PerkNotice : null,
                sagaModel = _store?.SagaModel ?? 0,
                account = account,
                migrated = _store?.Migrated ?? false,
                accountPoints = AccountPointsOf(account),
                sagaPoints = r?.Points ?? 0,
                unlocked = r != null && r.Unlocked,
                earned = r != null ? r.Earned.ToDictionary(kv => kv.Key, kv => new { at = kv.Value.At, by = kv.Value.By }) : null,
                deeds = r != null ? r.Deeds.ToDictionary(kv => kv.Key, kv => new { at = kv.Value.At, by = kv.Value.By }) : null,
                best = r != null ? r.Best : null,
                rewards = r != null ? r.Rewards : null,
                bonusPoints = r != null ? r.BonusPoints : 0,
                log = Log.ToArray(),
                names = NamesFor(r)
            };
        }

        /// <summary>
        /// A later loop overwrites an earlier label for the same id; ids with no label are left
        /// out.
        /// </summary>
        private static Dictionary<string, string> NamesFor(Rec r)
        {
            var names = new Dictionary<string, string>();
            if (r == null) return names;
            foreach (var id in r.Earned.Keys)
            {
                var label = Achievements.Get(id)?.name ?? Saga.Get(id)?.Name;
                if (label != null) names[id] = label;
            }
            foreach (var id in r.Deeds.Keys)
            {
                var label = Saga.Deeds.FirstOrDefault(d => d.id == id)?.name;
                if (label != null) names[id] = label;
            }
            foreach (var id in r.Rewards)
            {
                var label = Saga.Rewards.FirstOrDefault(w => w.Id == id)?.Name;
                if (label != null) names[id] = label;
            }
            return names;
        }

        // ------------------------------------------------------------------
        // CLIENT. The account's state as the host last sent it.
        public static int Cap = 16;
        /// <summary>
        /// Deeds the host reports as done, with when and by whom; replaced whole on each state.
        /// </summary>
        public static readonly Dictionary<string, Done> DeedsDone = new Dictionary<string, Done>();
        public static readonly Dictionary<string, long> BestValues = new Dictionary<string, long>();
        public static readonly HashSet<string> RewardsGot = new HashSet<string>();
        public static readonly Dictionary<string, int> Ranks = new Dictionary<string, int>();

        /// <summary>
        /// Client twin of Earn, filled from the state package.
        /// </summary>
        public class Done { public long At; public string By = ""; }

        /// <summary>
        /// False until the first state arrives, then uses the realtime clock so game-time pauses do
        /// not shift it.
        /// </summary>
        public static bool ResetAvailable
        {
            get { return Ready && Time.realtimeSinceStartup >= _resetDue; }
        }

        /// <summary>
        /// Seconds left before a reset, never negative.
        /// </summary>
        public static float ResetWait
        {
            get { return Mathf.Max(0f, _resetDue - Time.realtimeSinceStartup); }
        }

        /// <summary>
        /// Text for the Saga panel: unknown before the first state, then available or the wait
        /// formatted by Span.
        /// </summary>
        public static string ResetText
        {
            get
            {
                if (!Ready) return "Reset unknown";
                return ResetAvailable ? "Reset available" : "Next reset in " + Span(ResetWait);
            }
        }

        /// <summary>
        /// Ranks of zero or less are left out; Version is bumped so the panel redraws.
        /// </summary>
        public static void ShowRanks(Dictionary<string, int> ranks)
        {
            Ranks.Clear();
            foreach (var kv in ranks)
                if (kv.Value > 0) Ranks[kv.Key] = kv.Value;
            Version++;
        }

        /// <summary>
        /// Returns false on the host itself or without a network; the pair count written here must
        /// be 1 to 64 or the host drops the request without a reply.
        /// </summary>
        public static bool RequestSpend(Dictionary<string, int> adds)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.IsServer()) return false;
            var pkg = new ZPackage();
            pkg.Write("saga_spend");
            pkg.Write(adds.Count);
            foreach (var kv in adds) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            ZRoutedRpc.instance.InvokeRoutedRPC(ReqRpc, new object[] { pkg });
            return true;
        }

        /// <summary>
        /// Asks the host for a weekly reset; the answer comes back as a saga_result and, on
        /// success, fresh state.
        /// </summary>
        public static bool RequestReset()
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.IsServer()) return false;
            var pkg = new ZPackage();
            pkg.Write("saga_reset");
            ZRoutedRpc.instance.InvokeRoutedRPC(ReqRpc, new object[] { pkg });
            return true;
        }

        /// <summary>
        /// Best value the host reported for the deed's key, 0 when none.
        /// </summary>
        public static long Progress(Saga.Deed d)
        {
            long v;
            return BestValues.TryGetValue(d.key, out v) ? v : 0L;
        }

        /// <summary>
        /// The ZRoutedRpc instance the reply handler is registered on.
        /// </summary>
        private static ZRoutedRpc _clientOn;
        /// <summary>
        /// The character the last hello was sent for; a change clears all client state.
        /// </summary>
        private static string _helloFor;
        /// <summary>
        /// Time.time of the next hello.
        /// </summary>
        private static float _nextHello;
        /// <summary>
        /// False until the first state for this character has been applied; the announcements in
        /// RPC_Reply wait on it.
        /// </summary>
        private static bool _synced;

        /// <summary>
        /// Runs on clients only; a host without a client side returns early.
        /// </summary>
        public static void ClientTick()
        {
            // Without a network, registration and the hello target are forgotten so the next
            // session starts afresh.
            if (ZNet.instance == null || ZRoutedRpc.instance == null) { _clientOn = null; _helloFor = null; return; }
            if (ZNet.instance.IsServer()) return;
            // A new RPC instance gets the reply handler, and the hello target is cleared so a
            // hello goes out.
            if (_clientOn != ZRoutedRpc.instance) { _clientOn = ZRoutedRpc.instance; _clientOn.Register<ZPackage>(ReplyRpc, RPC_Reply); _helloFor = null; }
            var player = Player.m_localPlayer;
            // Nothing happens until the character client is active and a character is chosen.
            if (player == null || !CharacterClient.Active || !CharacterClient.Chosen) return;
            // A Saga record in the character's own data is dropped: the
            // allocation belongs to the account now.
            if (player.m_customData.ContainsKey("ValheimMMO.Saga")) player.m_customData.Remove("ValheimMMO.Saga");
            var name = player.GetPlayerName();
            if (_helloFor != name)
            {
                // A different character means starting from nothing: state is emptied and a hello
                // is due at once.
                _helloFor = name; _synced = false; Ready = false; DeedsDone.Clear(); BestValues.Clear(); RewardsGot.Clear();
                Ranks.Clear(); Points = 0; Unlocked = false; _resetDue = 0; Version++; _nextHello = 0;
            }
            if (Time.time >= _nextHello)
            {
                // Hellos repeat every 5 s until state arrives, then every 300 s as a refresh.
                _nextHello = Time.time + (Ready ? 300f : 5f);
                var h = new ZPackage(); h.Write("hello");
                ZRoutedRpc.instance.InvokeRoutedRPC(ReqRpc, new object[] { h });
            }
        }

        private static void RPC_Reply(long sender, ZPackage pkg)
        {
            var kind = pkg.ReadString();
            // Non-empty results show a warning toast; an empty one means success and only bumps
            // the counters.
            if (kind == "saga_result") { LastResult = pkg.ReadString(); ResultCount++; if (LastResult.Length > 0) UI.Toast.Show(LastResult, UI.Theme.Warn, 3f); Saga.Version++; return; }
            if (kind != "state") return;
            var earned = new Dictionary<string, long>();
            var by = new Dictionary<string, string>();
            // Read in exactly the order Send writes.
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++) { var id = pkg.ReadString(); earned[id] = pkg.ReadLong(); by[id] = pkg.ReadString(); }
            var derived = new Dictionary<string, long>();
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++) derived[pkg.ReadString()] = pkg.ReadLong();
            bool unlocked = pkg.ReadBool();
            int points = pkg.ReadInt();
            int cap = pkg.ReadInt();
            var deeds = new Dictionary<string, Done>();
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++) { var id = pkg.ReadString(); deeds[id] = new Done { At = pkg.ReadLong(), By = pkg.ReadString() }; }
            var best = new Dictionary<string, long>();
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++) best[pkg.ReadString()] = pkg.ReadLong();
            var rewards = new List<string>();
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++) rewards.Add(pkg.ReadString());
            var ranks = new Dictionary<string, int>();
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++) { var cls = pkg.ReadString(); ranks[cls] = pkg.ReadInt(); }
            long resetIn = pkg.ReadLong();
            string newReward = pkg.ReadString();

            // Announce what just became available, after the first state of a
            // session (the first state is not news).
            var who = Player.m_localPlayer;
            // Toasts compare the new state with the previous one, so they are skipped for the
            // first state after a hello target change.
            if (_synced && who != null)
            {
                foreach (var kv in deeds)
                    if (!DeedsDone.ContainsKey(kv.Key))
                    {
                        string n2 = (Saga.Deeds.FirstOrDefault(d => d.id == kv.Key)?.name) ?? kv.Key;
                        UI.Toast.Show("Saga deed done: " + n2 + "  (+1 Saga point)", UI.Theme.GoldBright, 5f);
                    }
                foreach (var id in rewards)
                    if (!RewardsGot.Contains(id))
                        UI.Toast.Show("Saga reward unlocked: " + (Saga.Rewards.FirstOrDefault(w => w.Id == id)?.Name ?? id), UI.Theme.GoldBright, 6f);
            }

            Unlocked = unlocked; Points = points; Cap = cap;
            DeedsDone.Clear(); foreach (var kv in deeds) DeedsDone[kv.Key] = kv.Value;
            BestValues.Clear(); foreach (var kv in best) BestValues[kv.Key] = kv.Value;
            RewardsGot.Clear(); foreach (var id in rewards) RewardsGot.Add(id);
            ShowRanks(ranks);
            // The host's remaining seconds become a local realtime deadline.
            _resetDue = Time.realtimeSinceStartup + resetIn;
            Saga.Version++;

            if (newReward.Length > 0)
            {
                if (Chat.instance != null) Chat.instance.AddString("<color=#ffd27a>Saga</color>: " + newReward);
                UI.Toast.Show(newReward, UI.Theme.GoldBright, 8f);
            }

            Ready = true; Version++;
            // The account's achievements are passed on with whether this is a repeat state;
            // _synced still holds its value from before this reply.
            Achievements.ApplyAccount(who, earned, by, derived, _synced);
            _synced = true;
        }

        // What the Saga panel shows, on any client.
        public static object ClientState(Player p)
        {
            // A snapshot for the panel: ranks are copied, the reset wait is rounded to whole
            // seconds, and player-based figures fall back to empty or 0 without a player.
            return new
            {
                ready = Ready,
                unlocked = Unlocked,
                points = Points,
                cap = Cap,
                spent = Saga.Spent(Ranks),
                ranks = new Dictionary<string, int>(Ranks),
                resetAvailable = ResetAvailable,
                resetWait = Mathf.RoundToInt(ResetWait),
                resetText = ResetText,
                lastResult = LastResult,
                resultCount = ResultCount,
                deedsDone = DeedsDone.Count,
                deedsTotal = Saga.Deeds.Count,
                rewards = RewardsGot.ToArray(),
                accountAchievements = Achievements.All
                    .Where(a => a.account && p != null && Achievements.IsEarned(p, a.id))
                    .Select(a => new { id = a.id, by = Achievements.EarnedBy(p, a.id) })
                    .ToArray(),
                accountPoints = p != null ? Achievements.AccountPoints(p) : 0,
                characterPoints = p != null ? Achievements.CharacterPoints(p) : 0
            };
        }
    }
}
