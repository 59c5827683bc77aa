/*
 * Runs server-side pet taming and keeps each account's pet collection in a JSON store under the
 * config folder. Tick is driven from outside. It registers the request RPC once per routed-RPC
 * instance, loads and migrates the store, steps active taming jobs once a second and sweeps
 * vanilla-tamed creatures every five seconds. Clients send hello, feed and summon requests through
 * RPC_Request. Feed opens or refreshes a Job in the shared Jobs map, and TickJobs advances it
 * until Complete, Cancel or BreakFree ends it. Replies go out on ReplyRpc as an op string followed
 * by op-specific fields, and each collection change is saved at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Battlegrounds;
using ValheimMMO.Core;
using ValheimMMO.Progression;
using ValheimMMO.Server;
using ValheimMMO.World;

namespace ValheimMMO.Pets
{
    // Taming earns pets. A creature is never made tamed: you feed it its species' food, it stays calm
    // for a while after each meal, and while it is calm and you stay close the taming progresses. When
    // the progress is full the creature vanishes and its pet joins your account's collection.
    public static class PetServer
    {
        /// <summary>
        /// Clients send requests on ReqRpc. Every answer comes back on ReplyRpc with a leading op
        /// string, including the broadcasts sent to peer 0.
        /// </summary>
        public const string ReqRpc = "ValheimMMO_Pets";
        public const string ReplyRpc = "ValheimMMO_PetsReply";

        // Feeding progress rides the creature's ZDO so every watcher sees the same value.
        public static readonly int ProgressKey = "ValheimMMO.TameProgress".GetStableHashCode();
        /// <summary>
        /// Holds the tamer's character name on the creature's ZDO while a job runs; Cancel resets
        /// it to an empty string.
        /// </summary>
        public static readonly int TamerKey = "ValheimMMO.TameBy".GetStableHashCode();
        /// <summary>
        /// Holds the network time, in ticks, until which the creature counts as soothed. Feed sets
        /// it to now plus FedSeconds, and Cancel resets it to 0.
        /// </summary>
        public static readonly int SoothedKey = "ValheimMMO.Soothed".GetStableHashCode();

        /// <summary>
        /// These config entries stay null until Bind runs. Active checks Enabled for null, so Tick
        /// does nothing before binding.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> ConvertTamed;
        public static ConfigEntry<float> TameTimeScale;
        /// <summary>
        /// Each feeding moves CalmUntil to now plus this value. With the default 20, a creature fed
        /// at time 100 stays calm until 120, and it is dropped as hungry after 150 if it gets no
        /// other meal.
        /// </summary>
        public static ConfigEntry<float> FedSeconds;

        /// <summary>
        /// Registers the four Pets entries through ServerConfig.Bind. It must run before any feed
        /// or sweep, because those paths read ConvertTamed and FedSeconds without a null check.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Pets", "Enabled", true,
                "Taming earns a miniature pet for your collection (creatures never become tamed fighters, mounts or breeders)");
            ConvertTamed = ServerConfig.Bind(config, "Pets", "ConvertTamed", true,
                "Creatures tamed the vanilla way (older worlds) vanish and become a pet of the player they followed");
            TameTimeScale = ServerConfig.Bind(config, "Pets", "TameTimeScale", 1f,
                "Multiplies how long calm feeding takes (20 s in the Meadows, +8 s per zone further north)");
            FedSeconds = ServerConfig.Bind(config, "Pets", "FedSeconds", 20f,
                "How long one feeding keeps a creature calm (taming only progresses while it is calm)");
        }

        /// <summary>Runs only on the server (dedicated or listen host).</summary>
        public static bool Active =>
            Enabled != null && Enabled.Value && ZNet.instance != null && ZNet.instance.IsServer();

        // ---------------------------------------------------------------- persistence
        //
        // A collection belongs to the account, so every character of an account sees the same pets.
        // Which pet is summoned is kept per character.

        private static string FilePath =>
            Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "pets.json");

        /// <summary>
        /// Per-character record. Only Active is current: it holds the summoned species id, or an
        /// empty string for none. Pets and TamedAt are read only by Migrate.
        /// </summary>
        public class Record
        {
            public List<string> Pets = new List<string>();
            public string Active = "";
            public Dictionary<string, long> TamedAt = new Dictionary<string, long>();
        }

        /// <summary>
        /// An account's collection: species ids in the order they were granted, and for each one
        /// the Unix time in seconds when it was added.
        /// </summary>
        public class AccountRecord
        {
            public List<string> Pets = new List<string>();
            public Dictionary<string, long> TamedAt = new Dictionary<string, long>();
        }

        /// <summary>
        /// The whole contents of pets.json. It is loaded lazily into _store, and Save rewrites it
        /// in full after each change.
        /// </summary>
        public class Store
        {
            /// <summary>
            /// Set once Migrate has run, so the merge from characters to accounts is not repeated
            /// on later loads.
            /// </summary>
            public bool Migrated;
            /// <summary>
            /// Keyed by lower-cased character name, the same key that RecordOf, ForgetCharacter and
            /// ForgetAccount build.
            /// </summary>
            public Dictionary<string, Record> Characters = new Dictionary<string, Record>();

            /// <summary>Keyed by <see cref="PetServer.AccountKeyOf"/>: the character's account, or a
            /// "~" plus the lower-cased character name when it has none.</summary>
            public Dictionary<string, AccountRecord> Accounts = new Dictionary<string, AccountRecord>();

            /// <summary>"character|achievement" keys of milestone payments already made.</summary>
            public List<string> Steps = new List<string>();
        }

        /// <summary>
        /// One taming in progress, keyed in Jobs by the creature's ZDOID. Its times are Unity
        /// Time.time seconds and mean something only within the running session. Progress runs from
        /// 0 to 1.
        /// </summary>
        public class Job
        {
            public ZDOID Creature;
            public PetDef Def;
            public string Tamer;
            /// <summary>
            /// The tamer's peer uid. Feed refreshes it on every meal, so later replies and position
            /// checks follow the latest sender.
            /// </summary>
            public long Peer;
            public float Progress;
            /// <summary>
            /// Taming advances only while Time.time is below this value. TickJobs cancels the job
            /// once Time.time is more than 30 seconds past it.
            /// </summary>
            public float CalmUntil;
            /// <summary>
            /// Health seen at the last feed or tick. A drop of more than 0.1 below it cancels the
            /// job.
            /// </summary>
            public float LastHealth;
            public float NextFx;
            public float Started;
            /// <summary>
            /// Starts at 0, so the first calm tick rolls at once. Each roll pushes it
            /// BreakFreeEvery seconds ahead.
            /// </summary>
            public float NextBreakRoll;
        }

        /// <summary>
        /// Null until first use. Load fills it, and each accessor calls Load while it is null. Tick
        /// sets it back to null when ZNet is gone, so a later session reads the file again.
        /// </summary>
        private static Store _store;

        // ---------------------------------------------------------------- lifecycle

        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Next Time.time at which TickJobs may run. _lastJobs keeps the time of the previous run,
        /// from which dt is computed.
        /// </summary>
        private static float _nextJobs;
        /// <summary>
        /// Next time the vanilla-tamed sweep may run, five seconds after the last check.
        /// </summary>
        private static float _nextSweep;
        private static float _lastJobs;

        /// <summary>
        /// Called repeatedly from outside. When this is not the active server, or no routed RPC
        /// exists, it does no work.
        /// </summary>
        public static void Tick()
        {
            if (!Active || ZRoutedRpc.instance == null)
            {
                // Only a missing ZNet counts as the end of a session. A disabled config or a
                // missing RPC instance keeps jobs and the store for when they return.
                if (ZNet.instance == null) { _registeredOn = null; Jobs.Clear(); TestBreakNext.Clear(); _store = null; }
                return;
            }

            // A new ZRoutedRpc instance means a new session, so the request handler is registered
            // once per instance.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(ReqRpc, RPC_Request);
                Jobs.Clear();   // jobs die with the session; a stale entry can't complete later.
            }

            if (_store == null) Load();
            // Checked on every tick because Migrate can return without setting the flag.
            if (!_store.Migrated) Migrate();

            if (Time.time >= _nextJobs)
            {
                // dt is the real gap since the last run, capped at 3 seconds: a 10-second stall
                // advances taming by only 3 seconds. The first run uses 1.
                var dt = _lastJobs > 0 ? Mathf.Min(3f, Time.time - _lastJobs) : 1f;
                _lastJobs = Time.time;
                _nextJobs = Time.time + 1f;
                TickJobs(dt);
            }

            if (Time.time >= _nextSweep)
            {
                // The timer moves ahead before the player check, so a skipped sweep still waits
                // the full five seconds.
                _nextSweep = Time.time + 5f;
                // A dedicated server with nobody logged in skips the sweep.
                if (ConvertTamed.Value && (ZNet.instance == null || ZNet.instance.GetNrOfPlayers() > 0 ||
                                           !ZNet.instance.IsDedicated()))
                    SweepTamed();
            }
        }

        /// <summary>
        /// Reads pets.json through AtomicFile, and a null result becomes an empty Store. On an
        /// error it logs, copies the file beside itself with a .bad suffix and starts empty, so the
        /// next Save replaces the unreadable file.
        /// </summary>
        private static void Load()
        {
            try
            {
                _store = AtomicFile.Load(FilePath, "PetServer",
                             s => JsonConvert.DeserializeObject<Store>(s))
                         ?? new Store();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Pets: could not read {FilePath}: {e.Message}");
                File.Copy(FilePath, FilePath + ".bad", true);
                _store = new Store();
            }
        }

        /// <summary>
        /// Creates the ValheimMMO config folder if needed, then writes the whole store as indented
        /// JSON through AtomicFile.
        /// </summary>
        private static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            AtomicFile.WriteAllText(FilePath, JsonConvert.SerializeObject(_store, Formatting.Indented));
        }

        /// <summary>Older saves kept the collection on the character. Merge them onto accounts, once.</summary>
        private static void Migrate()
        {
            // A dedicated server without CharacterServer has no accounts to attribute these to.
            if (_store.Migrated) return;
            // Returning here leaves Migrated false, so Tick calls Migrate again until
            // CharacterServer is up. On a listen host the accounts come from AccountKeyOf, which
            // falls back to a "~" name key.
            if (ZNet.instance != null && ZNet.instance.IsDedicated() && !CharacterServer.Active) return;

            var merged = 0;
            // ToList snapshots the character records. AccountOf with create set adds each account
            // it meets, even when none of that character's species turn out valid.
            foreach (var kv in _store.Characters.ToList())
            {
                if (kv.Value.Pets.Count == 0) continue;
                var account = AccountOf(AccountKeyOf(kv.Key), true);
                foreach (var species in kv.Value.Pets)
                {
                    // Old ids are resolved through PetCatalog.Get: unknown species are dropped,
                    // and the catalog's id is stored. A species the account already has keeps its
                    // earlier TamedAt.
                    var def = PetCatalog.Get(species);
                    if (def == null || account.Pets.Contains(def.Id)) continue;
                    account.Pets.Add(def.Id);
                    // The character's recorded time is carried over; a species without one gets
                    // the migration time.
                    account.TamedAt[def.Id] = kv.Value.TamedAt.TryGetValue(species, out var at)
                        ? at
                        : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    merged++;
                }
            }
            // Set and saved even when nothing merged, so the merge runs once per store.
            _store.Migrated = true;
            Save();
            Plugin.Log.LogInfo(
                $"Pets: collections are per account now ({merged} species merged from {_store.Characters.Count} characters into {_store.Accounts.Count} accounts)");
        }

        /// <summary>An account's collection key. GMs and characters without an account get a
        /// "~" key of their own name.</summary>
        public static string AccountKeyOf(string character)
        {
            // Example: character "Tester" on account "a1" keys to "a1". The same name as a GM, or
            // with no CharacterServer record, keys to "~tester". A null name keys to "~".
            var rec = CharacterServer.ByName(character);
            return rec == null || rec.Gm || string.IsNullOrEmpty(rec.Account)
                ? "~" + (character ?? "").ToLowerInvariant()
                : rec.Account;
        }

        /// <summary>
        /// Returns the stored record for a key. With create false, an unknown key yields a fresh
        /// detached record, so reads never add entries and changes made to it are not kept. An
        /// empty key always yields a detached record.
        /// </summary>
        private static AccountRecord AccountOf(string key, bool create = false)
        {
            if (_store == null) Load();
            if (string.IsNullOrEmpty(key)) return new AccountRecord();
            if (_store.Accounts.TryGetValue(key, out var account)) return account;
            account = new AccountRecord();
            if (create) _store.Accounts[key] = account;
            return account;
        }

        private static AccountRecord CollectionOf(string character, bool create = false)
        {
            return AccountOf(AccountKeyOf(character), create);
        }

        /// <summary>Summon state only.</summary>
        private static Record RecordOf(string character, bool create = false)
        {
            if (_store == null) Load();
            // Names are lower-cased so lookups ignore case. An empty name never gets a stored
            // record, even with create set.
            var key = (character ?? "").ToLowerInvariant();
            if (_store.Characters.TryGetValue(key, out var rec)) return rec;
            rec = new Record();
            if (create && key.Length > 0) _store.Characters[key] = rec;
            return rec;
        }

        public static bool Owns(string character, string species)
        {
            // Ownership is per account, so every character on the same account owns the same
            // species. The match against the catalog id is exact and case-sensitive.
            return CollectionOf(character).Pets.Contains(species);
        }

        private static string ActiveOf(string character)
        {
            var rec = RecordOf(character);
            // Returns the summoned species only while the account still owns it. A revoked pet
            // reads as none, and the stale record is left as it is.
            return rec.Active.Length > 0 && CollectionOf(character).Pets.Contains(rec.Active) ? rec.Active : "";
        }

        /// <summary>The account's permanent (non-reward) pet species.</summary>
        public static HashSet<string> AccountSpecies(string account)
        {
            // Ids are resolved again through PetCatalog.Get, reward pets are left out, and the set
            // ignores case. A null or empty account yields an empty set.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(account)) return set;
            foreach (var id in AccountOf(account).Pets)
            {
                var def = PetCatalog.Get(id);
                if (def != null && !def.Reward) set.Add(def.Id);
            }
            return set;
        }

        /// <summary>Grants a reward pet and tells its owner when online.</summary>
        public static bool GrantReward(string character, string petId)
        {
            var def = PetCatalog.Get(petId);
            // Only catalog entries marked Reward pass this check. Earned pets go through
            // GrantEarned, and tamed pets through Complete.
            if (def == null || !def.Reward || string.IsNullOrEmpty(character)) return false;
            if (!Grant(character, def)) return false;
            var peer = PeerOf(character);
            if (Online(peer))
                SendMine(peer, character,
                    $"A Saga keepsake joins your pet collection: the {PetCatalog.Name(def)}.");
            return true;
        }

        /// <summary>Adds a pet to the character's account collection. False when already owned, or for
        /// a legacy character unless it is an admin grant.</summary>
        private static bool Grant(string character, PetDef def, bool admin = false)
        {
            // The legacy check is skipped for admin grants, so GrantAll and AdminGrant can add
            // pets to legacy characters.
            if (!admin && CharacterServer.IsLegacyName(character))
            {
                Note(character, "legacy: no new pet " + def.Id);
                return false;
            }
            var rec = CollectionOf(character, true);
            // A duplicate returns false without saving. Callers use this to tell a new pet from
            // one already held.
            if (rec.Pets.Contains(def.Id)) return false;
            rec.Pets.Add(def.Id);
            // TamedAt stores Unix seconds in UTC.
            rec.TamedAt[def.Id] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Save();
            return true;
        }

        public static bool AccountHas(string character, string species)
        {
            return Owns(character, species);
        }

        /// <summary>Grants an earned pet and tells its owner with the given message. False when the
        /// collection already has it.</summary>
        public static bool GrantEarned(string character, PetDef def, string message)
        {
            // Unlike GrantReward, it accepts any catalog kind, logs the grant and notifies
            // AccountProgress.
            if (def == null || string.IsNullOrEmpty(character)) return false;
            if (!Grant(character, def)) return false;
            var peer = PeerOf(character);
            if (Online(peer)) SendMine(peer, character, message ?? "");
            Note(character, "earned " + def.Id);
            Plugin.Log.LogInfo($"Pets: {character} earned {def.Id}");
            // Progress hooks run only when the grant added a species the account did not have.
            AccountProgress.OnPetsChanged(character);
            return true;
        }

        public static string PetSourceNote(PetDef def)
        {
            return PetCatalog.SourceText(def);
        }

        private static string NameOf(long sender)
        {
            // On a dedicated server with CharacterServer active, the peer's logged-in character
            // name is used. Otherwise the name comes from PvpServer.
            if (CharacterServer.Active && ZNet.instance.IsDedicated())
                return CharacterServer.CharacterOf(sender);
            return ValheimMMO.Pvp.PvpServer.NameOf(sender);
        }

        /// <summary>The online peer carrying this character name, or 0.</summary>
        public static long PeerOfCharacter(string name)
        {
            return PeerOf(name);
        }

        private static long PeerOf(string name)
        {
            // On a listen host, the local player is matched first and gets this host's uid. Other
            // peers are matched by name, ignoring case; the first match wins, and 0 means not
            // found.
            if (string.IsNullOrEmpty(name)) return 0;
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null &&
                string.Equals(Player.m_localPlayer.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase))
                return ZNet.GetUID();
            foreach (var p in ZNet.instance.GetPeers())
                if (string.Equals(NameOf(p.m_uid), name, StringComparison.OrdinalIgnoreCase)) return p.m_uid;
            return 0;
        }

        public static bool IsOnline(string character)
        {
            return Online(PeerOf(character));
        }

        private static bool Online(long peer)
        {
            // This host's own uid counts as online only when the server is not dedicated. Any
            // other uid must still be a connected peer.
            return peer != 0 && ((peer == ZNet.GetUID() && !ZNet.instance.IsDedicated()) ||
                                 ZNet.instance.GetPeer(peer) != null);
        }

        public static Vector3? PositionOf(long peer)
        {
            // For the local uid the live player transform is used. For other peers it is the
            // position of the peer's character ZDO, or null when the peer or its character is
            // unknown.
            if (peer == ZNet.GetUID() && Player.m_localPlayer != null)
                return Player.m_localPlayer.transform.position;
            var p = ZNet.instance.GetPeer(peer);
            if (p == null || p.m_characterID.IsNone()) return null;
            var zdo = ZDOMan.instance.GetZDO(p.m_characterID);
            return zdo?.GetPosition();
        }

        private static void RPC_Request(long sender, ZPackage pkg)
        {
            if (_store == null) Load();
            // Every request starts with an op string, and unknown ops are ignored. A sender with
            // no resolvable name gets no reply.
            var op = pkg.ReadString();
            var name = NameOf(sender);
            if (string.IsNullOrEmpty(name)) return;

            switch (op)
            {
                // hello sends the caller its collection and summoned pet, then the summoned pet of
                // every player who has one.
                case "hello":
                    SendMine(sender, name, "");
                    SendAll(sender);
                    break;
                case "feed":
                {
                    var id = pkg.ReadZDOID();
                    var food = pkg.ReadString();
                    // Feeds are limited to one per 0.4 seconds per peer. A request that is limited
                    // gets no reply at all.
                    if (!Allowed(sender, 0.4f)) break;
                    var why = Feed(sender, name, id, food, out var ate);
                    if (why != null) Note(name, "refused feed: " + why);
                    // The eat reply always goes out. On success it carries the food eaten and an
                    // empty reason; on refusal, an empty food and the reason.
                    Reply(sender, "eat", p => { p.Write(ate ?? ""); p.Write(why ?? ""); });
                    break;
                }
                case "summon":
                {
                    var species = pkg.ReadString();
                    // An empty species or "off" dismisses the pet. The reply carries Summon's
                    // refusal, or an empty message on success or when nothing changed.
                    if (Allowed(sender, 0.5f)) SendMine(sender, name, Summon(name, species) ?? "");
                    break;
                }
            }
        }

        /// <summary>Rate-limits one peer's pet RPCs: per-peer next-allowed time.</summary>
        private static readonly Dictionary<long, float> NextRequest = new Dictionary<long, float>();

        /// <summary>
        /// The first request from a peer always passes. After that, a request inside the gap is
        /// refused without moving the window. With a gap of 0.4, requests at 10.0, 10.3 and 10.5
        /// pass, fail and pass.
        /// </summary>
        private static bool Allowed(long sender, float gap)
        {
            if (NextRequest.TryGetValue(sender, out var next) && Time.time < next) return false;
            NextRequest[sender] = Time.time + gap;
            return true;
        }

        public static bool InInstance(Vector3 pos)
        {
            // A position counts as inside an instance when it is above 1000 m, indoors, or within
            // 20 m of a BgDefs entry on the XZ plane.
            return pos.y > 1000f || Character.InInterior(pos) || BgDefs.FindXZ(pos, out _, out _, 20f);
        }

        /// <summary>Whether this creature can be tamed at all: a loaded, living, ordinary, untamed creature
        /// outside instances and closed zones. Returns the refusal, or null.</summary>
        public static string Untamable(Character c, out PetDef def)
        {
            // The catalog lookup runs first, so def is set before any refusal. The checks run from
            // general to specific: a dead or missing creature gets "nothing to feed" before any
            // zone or species message.
            def = PetCatalog.ForCharacter(c);
            if (c == null || c.IsDead()) return "There is nothing to feed.";
            if (InInstance(c.transform.position)) return "Creatures here can't be tamed.";
            if (ClosedZoneCreatures.IsLocked(c)) return "Creatures of a closed zone can't be tamed until it opens.";
            if (def == null || c.IsBoss() || c.IsTamed() || MobLevels.IsSummoned(c) ||
                DamageLedger.IsCheated(c))
                return "That creature can't be tamed.";
            if (def.Earned)
                return "A " + PetCatalog.Name(def) + " can't be tamed: " + PetCatalog.HintText(def) + ".";
            // Only rank 0 creatures qualify. Any other rank is refused even when the species can
            // be tamed.
            if ((int)MobLevels.GetRank(c) != 0)
                return "This " + PetCatalog.Name(def) + " is too fierce to tame. Look for an ordinary one.";
            return null;
        }

        /// <summary>Feeds a creature its species' food. Returns an error to show the player, or null when
        /// the feed landed; on success <paramref name="ate"/> names the food.</summary>
        public static string Feed(long peer, string name, ZDOID id, string food, out string ate)
        {
            ate = null;
            // A creature loaded here is used directly. Otherwise TakeFromPlayer may create it from
            // its ZDO when it lies near the feeder.
            var obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            if (obj == null)
                obj = TakeFromPlayer(id, PositionOf(peer));

            var c = obj != null ? obj.GetComponent<Character>() : null;
            var why = Untamable(c, out var def);
            if (why != null) return why;
            var label = PetCatalog.Name(def);
            // Ownership is checked before distance and food, so a player who already has the
            // species gets that answer first.
            if (Owns(name, def.Id))
                return "Already in your collection";
            if (CharacterServer.IsLegacyName(name))
                return "Legacy characters can't add new pets to the collection.";
            var pos = PositionOf(peer);
            // Reach is 5 m plus the creature's radius, so a creature of radius 1 can be fed from
            // up to 6 m away.
            if (!pos.HasValue || Vector3.Distance(pos.Value, c.transform.position) > 5f + c.GetRadius())
                return $"Get closer to the {label} to feed it.";
            if (!PetCatalog.Foods(def).Contains(food))
                return $"The {label} won't eat that.";

            // A job held by another tamer blocks this feed. The tamer's own job is refreshed and
            // skips the alert and health checks, which apply only to the first meal.
            Jobs.TryGetValue(id, out var job);
            if (job != null && job.Tamer != name)
                return $"{job.Tamer} is already taming this {label}.";

            if (job == null)
            {
                var ai = c.GetBaseAI();
                if (ai != null && ai.IsAlerted())
                    return $"The {label} is too wary to eat from your hand. Approach it calmly, unseen.";
                // A first meal needs at least 95% health: with 200 max health, anything below 190
                // refuses.
                if (c.GetHealth() < c.GetMaxHealth() * 0.95f)
                    return $"The {label} is hurt and won't trust you. Let it heal first.";

                // Cancelling with an empty message ends this tamer's other jobs silently, with no
                // reply sent.
                foreach (var other in Jobs.Values.Where(j => j.Tamer == name).ToList())
                    Cancel(other, "");   // one creature at a time

                job = new Job
                {
                    Creature = id, Def = def, Tamer = name, Peer = peer,
                    Started = Time.time, LastHealth = c.GetHealth()
                };
                Jobs[id] = job;
            }

            var zn = c.GetComponent<ZNetView>();
            // Ownership lets this server write the taming keys below. TickJobs and Cancel skip
            // their ZDO writes when the server is not the owner.
            if (!zn.IsOwner()) zn.ClaimOwnership();

            job.Peer = peer;
            // Each meal resets the calm window rather than adding to it.
            job.CalmUntil = Time.time + FedSeconds.Value;
            job.LastHealth = c.GetHealth();

            ZDO zdo = zn.GetZDO();
            // The soothed time uses ZNet network time in ticks, while CalmUntil uses local
            // Time.time.
            zdo.Set(SoothedKey, ZNet.instance.GetTime().AddSeconds(FedSeconds.Value).Ticks);
            zdo.Set(TamerKey, name);
            zdo.Set(ProgressKey, job.Progress);
            Fx("soothe", c.GetCenterPoint());
            // The effect timer moves 3 seconds ahead, so the next tick does not repeat the effect
            // at once.
            job.NextFx = Time.time + 3f;
            ate = food;
            // The note shows progress as a whole percent, for example 0.456 as 46%.
            Note(name, $"fed {def.Id} ({Mathf.RoundToInt(job.Progress * 100)}%)");

            // A test may ask for the next meal of this account|pet to break free.
            if (TestBreakNext.Remove(name + "|" + def.Id) || UnityEngine.Random.value < BreakFreeChance(c, def))
                BreakFree(job, c);
            // Null is returned even when the meal set off a break-free. The client still gets its
            // eat reply, and the break-free message arrives on its own.
            return null;
        }

        /// <summary>Test-only: keys are account|pet; the flag is consumed by the next successful feeding.</summary>
        public static readonly HashSet<string> TestBreakNext = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Rolling log of the last 50 taming events, filled by Note and shown by State.
        /// </summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// Reflection handle to ZNetScene.CreateObject(ZDO). When it is null, TakeFromPlayer
        /// returns null.
        /// </summary>
        private static readonly MethodInfo CreateObject =
            AccessTools.Method(typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) });

        /// <summary>
        /// Writable reference to MonsterAI's target creature, used to point a freed creature at its
        /// tamer.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> MonsterTargetRef =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

        /// <summary>
        /// Delegate over BaseAI.SetAlerted. BreakFree calls it through a null-conditional invoke.
        /// </summary>
        private static readonly Action<BaseAI, bool> SetAlertedOf =
            AccessTools.MethodDelegate<Action<BaseAI, bool>>(AccessTools.Method(typeof(BaseAI), "SetAlerted"));

        /// <summary>Instantiates a creature that is known by ZDO but not loaded here, when it lies within
        /// 12 m of the feeder.</summary>
        private static GameObject TakeFromPlayer(ZDOID id, Vector3? feeder)
        {
            // Only a ZDO within 12 m of the feeder's position qualifies. The feeder position comes
            // from PositionOf and may be null, in which case nothing is created.
            var zdo = id.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
            if (zdo == null || !feeder.HasValue || CreateObject == null ||
                Vector3.Distance(zdo.GetPosition(), feeder.Value) > 12f)
                return null;
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            // Players, and prefabs without a Character, are never instantiated here.
            if (prefab == null || prefab.GetComponent<Character>() == null ||
                prefab.GetComponent<Player>() != null)
                return null;

            // The ZDO is handed to this session before it is created through reflection.
            // Exceptions from the invoked method arrive wrapped, so the inner message is logged
            // when there is one.
            zdo.SetOwner(ZDOMan.GetSessionID());
            try { return CreateObject.Invoke(ZNetScene.instance, new object[] { zdo }) as GameObject; }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Pets: couldn't take {prefab.name} back to feed it: {e.InnerException?.Message ?? e.Message}");
                return null;
            }
        }

        public static string Summon(string name, string species)
        {
            // The character record is created on demand because the summoned species is stored per
            // character. Ownership, by contrast, is checked on the account.
            var rec = RecordOf(name, true);
            var coll = CollectionOf(name);
            var pick = "";
            if (!string.IsNullOrEmpty(species) && species != "off")
            {
                // PetCatalog.Find resolves what the player typed; the stored value is always the
                // catalog id.
                var def = PetCatalog.Find(species);
                if (def == null) return "There is no such pet.";
                if (!coll.Pets.Contains(def.Id)) return "You don't have a " + PetCatalog.Name(def) + " yet.";
                pick = def.Id;
            }

            // Picking the current pet again neither saves nor broadcasts.
            if (rec.Active == pick) return null;
            rec.Active = pick;
            Save();
            // Every client learns of the change through a set broadcast to peer 0.
            Broadcast(name, pick);
            return null;
        }

        // ---------------------------------------------------------------- jobs

        public static readonly Dictionary<ZDOID, Job> Jobs = new Dictionary<ZDOID, Job>();

        /// <summary>
        /// Bounds of the break-free chance: no chance exceeds 25% or falls below 0.3%.
        /// </summary>
        public const float BreakFreeCap = 0.25f;
        public const float BreakFreeFloor = 0.003f;
        /// <summary>
        /// A calm job rolls every 5 seconds at 35% of the full chance. This is on top of the roll
        /// at the full chance that follows each meal.
        /// </summary>
        public const float BreakFreeEvery = 5f;
        public const float BreakFreeTickShare = 0.35f;
        /// <summary>
        /// Each zone tier adds 1%, and each level above 1 adds 0.4%.
        /// </summary>
        public const float BreakFreeZoneStep = 0.01f;
        /// <summary>
        /// Toughness adds up to 12%, scaling linearly from 50 to 1500 base health.
        /// </summary>
        public const float BreakFreeHealthMax = 0.12f;
        public const float BreakFreeHealthFrom = 50f;
        public const float BreakFreeHealthTo = 1500f;
        public const float BreakFreeLevelStep = 0.004f;

        /// <summary>Runs once a second while someone is taming: progress, distance, hunger and the
        /// break-free roll.</summary>
        private static void TickJobs(float dt)
        {
            if (Jobs.Count == 0) return;

            // ToList copies the jobs because Cancel, BreakFree and Complete remove entries during
            // the loop. The checks run in order (creature gone, hurt, offline, distance, hunger),
            // and each one that fails ends the job.
            foreach (var job in Jobs.Values.ToList())
            {
                var obj = ZNetScene.instance.FindInstance(job.Creature);
                var c = obj != null ? obj.GetComponent<Character>() : null;
                var label = PetCatalog.Name(job.Def);

                if (c == null || c.IsDead())
                {
                    Cancel(job, $"The {label} is gone.");
                    continue;
                }

                // A loss of more than 0.1 since the last check ends the job. Healing raises
                // LastHealth, so a later drop is measured from the higher value.
                if (c.GetHealth() < job.LastHealth - 0.1f)
                {
                    Cancel(job, $"The {label} was hurt and lost its trust in you.");
                    continue;
                }
                job.LastHealth = c.GetHealth();

                // A tamer who has gone offline is dropped without a message.
                if (!Online(job.Peer)) { Cancel(job, ""); continue; }
                var peerPos = PositionOf(job.Peer);

                // An unknown position counts as 999 m, so the distance check below cancels the
                // job.
                var dist = peerPos.HasValue
                    ? Vector3.Distance(peerPos.Value, c.transform.position)
                    : 999f;
                // Beyond 20 m the job ends. Between 10 and 20 m it stays open but makes no
                // progress.
                if (dist > 20f) { Cancel(job, $"You went too far from the {label}."); continue; }

                var calm = Time.time < job.CalmUntil;
                if (!calm && Time.time - job.CalmUntil > 30f)
                {
                    Cancel(job, $"The {label} got hungry and lost interest. " +
                                $"Feed it more often.");
                    continue;
                }

                // Each tick adds dt divided by the species' tame time. With 20 seconds and dt of
                // 1, each calm tick adds 0.05, so twenty calm ticks in range complete the job.
                if (calm && dist <= 10f)
                    job.Progress = Mathf.Min(1f, job.Progress + dt / PetCatalog.TameSeconds(job.Def));

                // While calm, a break-free roll happens once every BreakFreeEvery seconds at a share of
                // the full chance.
                if (calm && Time.time >= job.NextBreakRoll)
                {
                    job.NextBreakRoll = Time.time + BreakFreeEvery;
                    if (UnityEngine.Random.value < BreakFreeChance(c, job.Def) * BreakFreeTickShare)
                    {
                        BreakFree(job, c);
                        // A break-free has already ended the job, so the ZDO write and the
                        // completion check below are skipped.
                        continue;
                    }
                }

                var zn = c.GetComponent<ZNetView>();
                // Progress is copied to the ZDO only when this server owns the creature.
                if (zn != null && zn.IsValid() && zn.IsOwner())
                    zn.GetZDO().Set(ProgressKey, job.Progress);

                if (calm && Time.time >= job.NextFx)
                {
                    job.NextFx = Time.time + 3f;
                    Fx("soothe", c.GetCenterPoint());
                }

                // Completion is checked after the break-free roll, so a job that reaches 1 can
                // still break free on that same tick.
                if (job.Progress >= 1f) Complete(job, c);
            }
        }

        /// <summary>Called when a creature takes damage: a creature being tamed that lost health
        /// cancels its taming.</summary>
        public static void OnHurt(Character c)
        {
            // Does nothing for players or when no jobs exist. The same 0.1 threshold as in
            // TickJobs applies, so a hit that did not lower health keeps the job.
            if (Jobs.Count == 0 || c == null || c.IsPlayer() || !Active) return;
            var zn = c.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid() || !Jobs.TryGetValue(zn.GetZDO().m_uid, out var job)) return;
            if (c.GetHealth() >= job.LastHealth - 0.1f) return;
            Cancel(job, $"The {PetCatalog.Name(job.Def)} was hurt and lost its trust in you.");
        }

        /// <summary>Break-free chance: grows with zone tier, creature toughness and level, clamped
        /// between <see cref="BreakFreeFloor"/> and <see cref="BreakFreeCap"/>.</summary>
        public static float BreakFreeChance(Character c, PetDef def)
        {
            // Uses the live creature's effective level, at least 1, and its current max health as
            // the fallback for the prefab lookup.
            return c == null ? 0f : BreakFreeChance(def, Mathf.Max(1, MobLevels.EffectiveLevel(c)), c.GetMaxHealth());
        }

        public static float BreakFreeChance(PetDef def, int level, float fallbackHealth = 100f)
        {
            if (def == null) return 0f;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(def.Creature) : null;
            var cc = prefab != null ? prefab.GetComponent<Character>() : null;
            // Toughness comes from the species prefab's base health when ZNetScene has the prefab,
            // and from fallbackHealth otherwise.
            var health = cc != null ? cc.m_health : fallbackHealth;
            // Example: tier 2, base health 500 and level 3 give anger (450/1450)*0.12 ≈ 0.037.
            // Adding 0.02 for the zone and 0.008 for level makes about 0.065, and a calm tick then
            // rolls at about 0.023.
            var anger = Mathf.Clamp01((health - BreakFreeHealthFrom) / (BreakFreeHealthTo - BreakFreeHealthFrom)) * BreakFreeHealthMax;
            // A negative tier counts as 0, and the sum is clamped between the floor and the cap.
            return Mathf.Clamp(BreakFreeZoneStep * Mathf.Max(0, def.Tier) + anger +
                               BreakFreeLevelStep * (level - 1), BreakFreeFloor, BreakFreeCap);
        }

        private static void BreakFree(Job job, Character c)
        {
            // Cancels the job first, which clears the creature's taming keys and tells the tamer,
            // then turns the creature hostile.
            var label = PetCatalog.Name(job.Def);
            Cancel(job, $"The {label} breaks free!");
            var ai = c != null ? c.GetBaseAI() : null;
            if (ai == null) return;

            // A freed creature turns on its tamer.
            SetAlertedOf?.Invoke(ai, true);
            // The tamer's character may not be found. In that case the monster hunts players with
            // no target set.
            var tamer = TamerCharacter(job);
            if (ai is MonsterAI monster)
            {
                monster.SetHuntPlayer(true);
                if (tamer != null) MonsterTargetRef(monster) = tamer;
            }

            Note(job.Tamer, $"{job.Def.Id} broke free");
        }

        private static Character TamerCharacter(Job job)
        {
            // Looks up the peer's character object when it is loaded here. A tamer who is the
            // listen host falls back to the local player.
            var peer = ZNet.instance.GetPeer(job.Peer);
            if (peer != null && !peer.m_characterID.IsNone())
            {
                var obj = ZNetScene.instance.FindInstance(peer.m_characterID);
                if (obj != null) return obj.GetComponent<Character>();
            }
            return job.Peer == ZNet.GetUID() ? Player.m_localPlayer : null;
        }

        /// <summary>Test support: makes the named creature break free now.</summary>
        public static bool TestBreakFree(ZDOID id)
        {
            // Returns false when there is no job or the creature is not loaded here.
            if (!Jobs.TryGetValue(id, out var job)) return false;
            var obj = ZNetScene.instance.FindInstance(id);
            var c = obj != null ? obj.GetComponent<Character>() : null;
            if (c == null) return false;
            BreakFree(job, c);
            return true;
        }

        private static void Complete(Job job, Character c)
        {
            // The job is removed first. The creature vanishes even when the grant fails, whether
            // because the species is already owned or because the tamer is a legacy character.
            Jobs.Remove(job.Creature);
            var label = PetCatalog.Name(job.Def);
            var grant = Grant(job.Tamer, job.Def);
            Fx("tamed", c.GetCenterPoint());
            Vanish(c);
            Note(job.Tamer, "tamed " + job.Def.Id);
            Plugin.Log.LogInfo($"Pets: {job.Tamer} tamed a {job.Def.Id} ({(grant ? "new" : "already had it")})");
            // An empty message still sends the collection, so a refused grant just refreshes the
            // client's list.
            if (Online(job.Peer))
                SendMine(job.Peer, job.Tamer, grant
                    ? $"The {label} is yours! It joins your pet collection (Collection tab, Pets). Summon it with /pet {label}."
                    : "");
        }

        private static void Cancel(Job job, string message)
        {
            // When this server owns the creature, the three taming keys on its ZDO are reset. An
            // empty message ends the job silently: no reply is sent, and the log records that the
            // tamer left.
            Jobs.Remove(job.Creature);
            var obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(job.Creature) : null;
            var zn = obj != null ? obj.GetComponent<ZNetView>() : null;
            if (zn != null && zn.IsValid() && zn.IsOwner()) { zn.GetZDO().Set(SoothedKey, 0L); zn.GetZDO().Set(ProgressKey, 0f); zn.GetZDO().Set(TamerKey, ""); }

            if (message.Length > 0 && Online(job.Peer))
                Reply(job.Peer, "msg", p => p.Write(message));
            Note(job.Tamer, "taming ended: " + (message.Length > 0 ? message : "tamer left"));
        }

        /// <summary>Claims the creature's ownership if needed and destroys it.</summary>
        private static void Vanish(Character c)
        {
            var zn = c.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return;
            if (!zn.IsOwner()) zn.ClaimOwnership();
            // The destroy goes through ZNetScene, which removes the networked object and not only
            // the local GameObject.
            ZNetScene.instance.Destroy(c.gameObject);
        }

        // ---------------------------------------------------------------- vanilla-tamed conversion

        private static readonly List<Character> TamedBuffer = new List<Character>();

        /// <summary>Every vanilla-tamed creature in loaded range vanishes; when it followed a known
        /// player and is a pet species, that player's account gains the pet.</summary>
        private static void SweepTamed()
        {
            // Tamed creatures are copied into a reused buffer before any of them is destroyed.
            TamedBuffer.Clear();
            foreach (var c in Character.GetAllCharacters())
                if (c != null && c.IsTamed()) TamedBuffer.Add(c);

            foreach (var c in TamedBuffer)
            {
                // Each creature is checked again. IsVanillaTamed leaves summoned, starting-tamed,
                // temporary and instance-capped creatures alone.
                if (c == null || c.IsPlayer() || c.IsDead() || !c.IsTamed() || !IsVanillaTamed(c)) continue;
                var zdo = c.GetComponent<ZNetView>().GetZDO();
                var def = PetCatalog.ForCharacter(c);
                var follow = zdo.GetString(ZDOVars.s_follow, "");
                string owner = null;
                // A follow name earns the pet only for a catalog species and, when CharacterServer
                // is active, only for a known character. The stored character's own name casing is
                // used when known.
                if (def != null && follow.Length > 0 &&
                    (!CharacterServer.Active || CharacterServer.ByName(follow) != null))
                {
                    owner = CharacterServer.ByName(follow)?.Name ?? follow;
                    if (Grant(owner, def))
                    {
                        var peer = PeerOf(owner);
                        if (Online(peer))
                            SendMine(peer, owner,
                                $"Taming now only earns pets: your tamed {PetCatalog.Name(def)} has joined your account's pet collection.");
                    }
                }

                // Every creature that reaches this point vanishes, whether or not an owner was
                // found.
                var prefabName = Utils.GetPrefabName(c.gameObject);
                Fx("tamed", c.GetCenterPoint());
                Plugin.Log.LogInfo($"Pets: released a vanilla-tamed {prefabName} at {c.transform.position}" +
                                   (owner != null ? " into " + owner + "'s collection" : " (its tamer is unknown)"));
                // A creature with no known owner is logged under "?".
                Note(owner ?? "?", "converted tamed " + prefabName);
                Vanish(c);
            }
        }

        /// <summary>A creature tamed the vanilla way: not summoned, not starting tamed, not a temporary
        /// summon and not instance-capped.</summary>
        public static bool IsVanillaTamed(Character c)
        {
            if (c == null || !c.IsTamed() || MobLevels.IsSummoned(c)) return false;
            var zn = c.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return false;
            var tameable = c.GetComponent<Tameable>();
            // Tameables that unsummon at a distance or after their owner logs out count as
            // temporary summons.
            if (tameable == null || tameable.m_startsTamed || tameable.m_unsummonDistance > 0f ||
                tameable.m_unsummonOnOwnerLogoutSeconds > 0f)
                return false;
            // A ZDO with a positive max-instances value counts as capped and is kept.
            return zn.GetZDO().GetInt(ZDOVars.s_maxInstances, 0) <= 0;
        }

        // ---------------------------------------------------------------- messaging

        private static void Reply(long peer, string op, Action<ZPackage> body)
        {
            // Peer 0 addresses every peer, which is how Broadcast and Fx send to all clients.
            var pkg = new ZPackage();
            pkg.Write(op);
            body?.Invoke(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, pkg);
        }

        private static void SendMine(long peer, string name, string message)
        {
            // A mine reply carries the cleaned id list, the summoned species and a message that
            // may be empty.
            var rec = CollectionOf(name);
            Reply(peer, "mine", p =>
            {
                p.Write(PetCatalog.Clean(rec.Pets));
                p.Write(ActiveOf(name));
                p.Write(message ?? "");
            });
        }

        private static void SendAll(long peer)
        {
            // Lists name and summoned species for each connected peer that has one, plus the
            // host's local player on a listen server. These are sent as a count followed by pairs.
            var rows = new List<KeyValuePair<string, string>>();
            foreach (var p in ZNet.instance.GetPeers())
            {
                var name = NameOf(p.m_uid);
                if (name != null && ActiveOf(name).Length > 0)
                    rows.Add(new KeyValuePair<string, string>(name, ActiveOf(name)));
            }
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
            {
                var local = Player.m_localPlayer.GetPlayerName();
                if (ActiveOf(local).Length > 0)
                    rows.Add(new KeyValuePair<string, string>(local, ActiveOf(local)));
            }
            Reply(peer, "all", p =>
            {
                p.Write(rows.Count);
                foreach (var row in rows)
                {
                    p.Write(row.Key);
                    p.Write(row.Value);
                }
            });
        }

        private static void Broadcast(string name, string species)
        {
            Reply(0L, "set", p => { p.Write(name); p.Write(species ?? ""); });
        }

        private static void Fx(string kind, Vector3 pos)
        {
            Reply(0L, "fx", p => { p.Write(kind); p.Write(pos); });
        }

        private static void Note(string who, string what)
        {
            // Each entry is stamped with UTC time. Past 50 entries, the oldest is dropped.
            Log.Add($"{DateTime.UtcNow:HH:mm:ss} {who}: {what}");
            if (Log.Count > 50) Log.RemoveAt(0);
        }

        /// <summary>Drops everything this server knows about a character (admin character delete).</summary>
        public static void ForgetCharacter(string name)
        {
            if (_store == null) Load();
            // Only the character's summon record goes; the account collection stays for the
            // account's other characters.
            if (_store.Characters.Remove((name ?? "").ToLowerInvariant())) Save();
        }

        /// <summary>The account was deleted: its collection, payment steps and character records go with it.</summary>
        public static void ForgetAccount(string account, IEnumerable<string> characters)
        {
            if (_store == null) Load();
            var changed = !string.IsNullOrEmpty(account) && _store.Accounts.Remove(account);
            // Step keys match on the lower-cased character name plus "|", so "tester" does not
            // match "testers|boss".
            foreach (var key in _store.Steps.Where(x => characters.Any(c =>
                x.StartsWith(c.ToLowerInvariant() + "|", StringComparison.Ordinal))).ToList())
                changed |= _store.Steps.Remove(key);
            foreach (var name in characters) changed |= _store.Characters.Remove(name.ToLowerInvariant());
            if (changed) Save();
        }

        // ---------------------------------------------------------------- admin inspection

        /// <summary>A character's pet state, for the editor.</summary>
        public static object AdminInfo(string name)
        {
            // Read-only: CollectionOf is called without create, so an unknown name adds nothing to
            // the store.
            var coll = CollectionOf(name);
            return new
            {
                name, account = AccountKeyOf(name), pets = coll.Pets.ToArray(),
                active = ActiveOf(name), catalog = PetCatalog.Available.Count
            };
        }

        /// <summary>The pet catalog, for the editor's grant dialog.</summary>
        public static object AdminCatalog()
        {
            return new
            {
                pets = PetCatalog.Available.Select(d => new
                {
                    id = d.Id, name = PetCatalog.Name(d), kind = d.Source.ToString(),
                    tier = d.Tier, zone = PetCatalog.ZoneName(d.Tier), reward = d.Reward
                }).ToArray()
            };
        }

        /// <summary>Grants every catalog pet to the character.</summary>
        public static int GrantAll(string name)
        {
            // Count runs Grant with the admin flag on every catalog entry, saving after each new
            // pet. The result is the number of pets that were new.
            var granted = PetCatalog.Available.Count(d => Grant(name, d, true));
            var peer = PeerOf(name);
            if (granted > 0 && Online(peer)) SendMine(peer, name, "");
            return granted;
        }

        /// <summary>Admin grant/revoke of a pet species, pushed to the holder's client if online.</summary>
        public static object AdminGrant(string name, string species, bool revoke)
        {
            // An unknown species throws, and the message names the text that was asked for.
            var def = PetCatalog.Find(species) ?? throw new ArgumentException($"no pet '{species}'");
            // The character record is created even when the call only grants.
            var rec = RecordOf(name, true);

            if (revoke)
            {
                var coll = CollectionOf(name);
                // Revoking removes the species from the whole account but clears only this
                // character's summon. Other characters that had it summoned then read as none
                // through ActiveOf.
                coll.Pets.Remove(def.Id);
                coll.TamedAt.Remove(def.Id);
                if (rec.Active == def.Id) { rec.Active = ""; Broadcast(name, ""); }
                Save();
            }
            else Grant(name, def, true);

            var peer = PeerOf(name);
            if (Online(peer)) SendMine(peer, name, "");
            return AdminInfo(name);
        }

        /// <summary>Everything an admin needs to see why someone's tame isn't working.</summary>
        public static object State()
        {
            // Built for display. When no store is loaded, roster and accounts come back empty and
            // the store is not loaded.
            return new
            {
                enabled = Active,
                roster = _store?.Characters.ToDictionary(kv => kv.Key, kv => (object)new
                {
                    // Roster pets come from the account collection, not from the character record.
                    pets = CollectionOf(kv.Key).Pets.ToArray(), active = kv.Value.Active, account = AccountKeyOf(kv.Key)
                }) ?? new Dictionary<string, object>(),
                accounts = _store?.Accounts.ToDictionary(kv => kv.Key, kv => kv.Value.Pets.ToArray())
                           ?? new Dictionary<string, string[]>(),
                migrated = _store != null && _store.Migrated,
                jobs = Jobs.Values.Select(j => (object)new
                {
                    creature = j.Creature.ToString(), pet = j.Def.Id, tamer = j.Tamer,
                    progress = Math.Round((double)j.Progress, 3), calm = Time.time < j.CalmUntil
                }).ToArray(),
                log = Log.ToArray(),
                catalog = PetCatalog.Available.Count
            };
        }

        /// <summary>Test support: the next successful feed for this account|pet breaks free.
        /// Capped at 100 entries.</summary>
        public static void MarkBreakNext(string key)
        {
            // Adds are ignored once 100 keys are waiting. Each successful feed removes its own
            // key.
            if (TestBreakNext.Count < 100) TestBreakNext.Add(key);
        }

        /// <summary>Test support: brings the job almost to completion and runs one tick.</summary>
        public static void TestFinish(ZDOID id)
        {
            // Sets progress just below 1, so one tick of calm progress completes the job. A job
            // that is not calm, or is more than 10 m from its tamer, stays at 0.9999.
            if (Jobs.TryGetValue(id, out var job)) job.Progress = 0.9999f;
            TickJobs(1f);
        }

        /// <summary>Account editor tab: the account's collection and the characters on it.</summary>
        public static object AccountView(string account)
        {
            // Characters are listed by exact Account match. This includes GMs, whose own
            // collections are kept under their "~" name key.
            var rec = AccountOf(account);
            return new
            {
                account, pets = rec.Pets.ToArray(), count = rec.Pets.Count,
                catalog = PetCatalog.Available.Count,
                tamedAt = rec.TamedAt,
                characters = CharacterServer.All.Where(c => c.Account == account)
                                       .Select(c => new { name = c.Name, active = ActiveOf(c.Name), gm = c.Gm }).ToArray()
            };
        }

        public static object AccountInfo(string name)
        {
            return AdminInfo(name);
        }

        /// <summary>One-time payout tracking for milestone-earned pets. Returns true when the
        /// "character|achievement" step was already paid; otherwise marks it when asked to.</summary>
        public static bool StepPaid(string character, string achievement, bool mark)
        {
            if (_store == null) Load();
            // Example: "Tester" and achievement "boss1" give the key "tester|boss1". The first
            // call with mark set returns false and records the key; every later call returns true.
            var key = (character ?? "").ToLowerInvariant() + "|" + achievement;
            if (_store.Steps.Contains(key)) return true;
            if (mark)
            {
                _store.Steps.Add(key);
                Save();
            }
            return false;
        }

        /// <summary>
        /// Public wrappers over the private lookups between peer uid and character name.
        /// </summary>
        public static string NameOfPeer(long peer) { return NameOf(peer); }
        public static long PeerOfName(string name) { return PeerOf(name); }
    }
}
