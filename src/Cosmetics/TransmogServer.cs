using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using AtomicFile = ValheimMMO.Core.AtomicFile;
using ValheimMMO.Server;

namespace ValheimMMO.Cosmetics
{
    /// <summary>
    /// What each character has seen, so the transmogrifier knows what it can give
    /// back. A character's looks come from gear it carries or wore, or gave up.
    ///
    /// The server keeps the record (config/ValheimMMO/wardrobes.json), adds looks
    /// when a save comes in, and sends the set to the character's peer; the
    /// client's copy only paints the window.
    /// </summary>
    public static class TransmogServer
    {
        /// <summary>
        /// Both RPC names must match the ones the client registers and invokes, or requests and
        /// replies go nowhere.
        /// </summary>
        public const string ReqRpc = "ValheimMMO_Transmog";
        public const string ReplyRpc = "ValheimMMO_TransmogReply";

        /// <summary>The ways an item may be given up and still teach its look.</summary>
        public static readonly string[] LeaveReasons = { "sold", "salvaged", "destroyed" };

        /// <summary>
        /// Recent wardrobe events for display, newest last; Note caps it at 50 lines.
        /// </summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// Null means not loaded yet. Tick sets it back to null when the world closes, so the next
        /// world loads its own file.
        /// </summary>
        static Dictionary<string, HashSet<string>> _wardrobes;
        /// <summary>
        /// Until this is true, WardrobeOf hands out throwaway sets, so nothing is learned or
        /// checked against a stored wardrobe.
        /// </summary>
        static bool _migrated;
        /// <summary>
        /// A new ZRoutedRpc (a new world) needs the handler registered again. Comparing the
        /// instance registers it exactly once per instance.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        static bool _dirty;
        /// <summary>
        /// In Time.time seconds. Each Save pushes it 5 s ahead: after a save at t=100, changes
        /// marked dirty are written at the first Tick from t=105.
        /// </summary>
        static float _nextSave;

        static string Dir => Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO");
        static string FilePath => Path.Combine(Dir, "wardrobes.json");

        /// <summary>wardrobe.json (the old per-account file) — kept as a backup and
        /// read for the migration.</summary>
        static string LegacyPath => Path.Combine(Dir, "wardrobe.json");

        /// <summary>
        /// Wardrobes by character. The key is the account and the character's name
        /// (lower case) together.
        /// </summary>
        public static string KeyOf(string account, string character) => $"{account}|{(character ?? "").ToLowerInvariant()}";

        public static bool Active => _wardrobes != null;
        public static bool Enabled => EnabledCfg == null || EnabledCfg.Value;

        internal static ConfigEntry<bool> EnabledCfg;

        /// <summary>
        /// On the server: registers the request handler, loads the wardrobes and
        /// saves them a while after they changed.
        /// </summary>
        public static void Tick()
        {
            var z = ZNet.instance;
            // Clients and half-started servers do nothing. State is only dropped once ZNet itself
            // is gone.
            if (z == null || !z.IsServer() || ZRoutedRpc.instance == null)
            {
                // No world up: forget everything, the next one is somebody else's
                if (ZNet.instance == null)
                {
                    FlushIfDirty();
                    _wardrobes = null;
                    _registeredOn = null;
                    _migrated = false;
                }
                return;
            }

            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(ReqRpc, RPC_Request);
                // Written with the other stores when the world is saved, the server stops or the
                // process quits, so a change younger than the 5 s throttle is not lost.
                StoreFlush.Register("Transmog wardrobes", FlushIfDirty);
            }
            // Load already calls TryMigrate, so the else only retries on later ticks.
            if (_wardrobes == null)
                Load();
            // The migration waits until the character server is up
            else if (!_migrated)
                TryMigrate();

            if (_dirty && Time.time >= _nextSave)
                Save();
        }

        static void Load()
        {
            try
            {
                // A missing file gives null data, so the world starts empty with Migrated false
                // and the migration runs. Failed means a file was there but no copy could be read.
                var data = AtomicFile.Load<FileData>(FilePath, "Transmog",
                    JsonConvert.DeserializeObject<FileData>, out var failed);
                // Thrown so the catch below keeps the unreadable file as .bad.
                if (failed)
                    throw new IOException("no copy of the wardrobe file could be read");

                _wardrobes = new Dictionary<string, HashSet<string>>();
                // Files without the flag count as not migrated.
                _migrated = data?.Migrated == true;
                if (data?.Characters != null)
                {
                    foreach (var kv in data.Characters)
                        _wardrobes[kv.Key] = new HashSet<string>(kv.Value ?? new List<string>());
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Transmog: could not read {FilePath}: {ex.Message}");
                // The copy is made before any Save can overwrite the file. Only IOException is
                // swallowed here.
                try { System.IO.File.Copy(FilePath, FilePath + ".bad", true); } catch (IOException) { }
                _wardrobes = new Dictionary<string, HashSet<string>>();
                _migrated = true; // a broken file is not a reason to redo it from a guess at how old this is
            }

            TryMigrate();
        }

        /// <summary>
        /// The old wardrobe.json held one set per account. Once the character server
        /// is up, every character that has no wardrobe yet gets a copy of its
        /// account's set (or an empty one); the old file stays as a backup.
        /// </summary>
        static void TryMigrate()
        {
            // The character list comes from CharacterServer, so nothing can be seeded before it is
            // up.
            if (_migrated || _wardrobes == null || !CharacterServer.Active)
                return;

            var byAccount = new Dictionary<string, HashSet<string>>();
            int n;
            try
            {
                // With no legacy file every character simply gets an empty wardrobe.
                var old = File.Exists(LegacyPath)
                    ? JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(File.ReadAllText(LegacyPath))
                    : null;
                if (old != null)
                    foreach (var kv in old)
                        byAccount[kv.Key] = new HashSet<string>(kv.Value ?? new List<string>());
            }
            catch (Exception ex)
            {
                // Nothing handed out until it can be read — the next Tick tries again
                Plugin.Log.LogError($"Transmog: could not read {LegacyPath} for the migration: {ex.Message} (nothing is collected until it is fixed)");
                // _migrated stays false, so wardrobes stay throwaway until the file reads.
                return;
            }

            n = Migrate(byAccount,
                        CharacterServer.All.Select(r => new KeyValuePair<string, string>(r.Account, r.Name)),
                        _wardrobes);
            // Saved at once so the flag is on disk and the migration never runs twice.
            _migrated = true;
            Save();
            Plugin.Log.LogInfo($"Transmog: collections are per character now: {n} characters got their account's looks ({byAccount.Count} accounts in wardrobe.json, kept as a backup)");
        }

        /// <summary>
        /// Every character without a wardrobe gets a copy of its account's old set, or
        /// an empty one when the account had none. Characters that already have a
        /// wardrobe are left alone. Returns how many got their account's looks.
        /// </summary>
        public static int Migrate(Dictionary<string, HashSet<string>> oldByAccount,
                                  IEnumerable<KeyValuePair<string, string>> characters,
                                  Dictionary<string, HashSet<string>> into)
        {
            int seeded = 0;
            foreach (var c in characters)
            {
                var key = KeyOf(c.Key, c.Value);
                // Names are lower-cased in the key, so "Bob" and "bob" share one wardrobe and the
                // first seen wins.
                if (!into.ContainsKey(key))
                {
                    // A null account is looked up as "". An account with an empty set gives an
                    // empty wardrobe and is not counted as seeded.
                    if (oldByAccount.TryGetValue(c.Key ?? "", out var mine) && mine.Count > 0)
                    {
                        into[key] = new HashSet<string>(mine);
                        seeded++;
                    }
                    else
                        into[key] = new HashSet<string>();
                }
            }
            return seeded;
        }

        /// <summary>A deleted character's wardrobe goes with them.</summary>
        public static void ForgetCharacter(string account, string character)
        {
            if (_wardrobes != null && _wardrobes.Remove(KeyOf(account, character)))
                Save();
        }

        /// <summary>
        /// A deleted account takes its characters' wardrobes along, and its entry in
        /// the old per-account file too.
        /// </summary>
        public static void ForgetAccount(string account)
        {
            if (string.IsNullOrEmpty(account))
                return;
            if (_wardrobes != null)
            {
                // The separator keeps account "ab" from matching the keys of "abc": "abc|x" does
                // not start with "ab|".
                var prefix = account + "|";
                var gone = _wardrobes.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList();
                foreach (var k in gone)
                    _wardrobes.Remove(k);
                if (gone.Count > 0)
                    Save();
            }

            try
            {
                if (!File.Exists(LegacyPath))
                    return;
                var old = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(File.ReadAllText(LegacyPath));
                // The legacy file is only rewritten when it held this account.
                if (old != null && old.Remove(account))
                    File.WriteAllText(LegacyPath, JsonConvert.SerializeObject(old, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Transmog: could not take the account out of wardrobe.json: {ex.Message}");
            }
        }

        static void FlushIfDirty()
        {
            if (_dirty && _wardrobes != null)
                Save();
        }

        static void Save()
        {
            // Cleared before writing: a failed write is logged and is not tried again until
            // something marks the set dirty.
            _dirty = false;
            // Immediate saves also push the throttle, so a dirty save follows no sooner than 5 s
            // later.
            _nextSave = Time.time + 5f;

            // Written whole from what is here: the file is small
            try
            {
                Directory.CreateDirectory(Dir);
                var data = new FileData
                {
                    Migrated = _migrated,
                    Characters = _wardrobes.ToDictionary(kv => kv.Key, kv => kv.Value.OrderBy(x => x).ToList())
                };
                AtomicFile.WriteAllText(FilePath, JsonConvert.SerializeObject(data, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Transmog: could not save the wardrobes: {ex.Message}");
            }
        }

        /// <summary>The character's wardrobe, made on first use.</summary>
        public static HashSet<string> WardrobeOf(string account, string character)
        {
            if (_wardrobes == null)
                Load();
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(character))
                return new HashSet<string>(); // no character: nothing to keep
            TryMigrate();
            // Additions to this set are not kept.
            if (!_migrated)
                return new HashSet<string>(); // ownership unproven: not a locked-forever empty set
            var key = KeyOf(account, character);
            if (!_wardrobes.TryGetValue(key, out var set))
                _wardrobes[key] = set = new HashSet<string>();
            return set;
        }

        static void Note(string line)
        {
            Log.Add($"{System.DateTime.UtcNow:HH:mm:ss} {line}");
            // Keeps only the last 50 lines.
            if (Log.Count > 50) Log.RemoveAt(0);
        }

        // ---- learning a look
        //
        // A save teaches every look its gear can give; an item given up teaches its
        // look once the escrow has it. Server-side, so an edited client has nothing
        // to learn with.

        /// <summary>Called when the character has just been saved (successfully). <paramref name="alwaysSend"/>
        /// sends the set back even when nothing changed.</summary>
        public static void Learn(long peer, string account, SaveSummary save, bool alwaysSend = false)
        {
            // The character comes from the peer's chosen character, not from the caller.
            var name = CharacterServer.CharacterOf(peer);
            if (save == null || string.IsNullOrEmpty(account) || string.IsNullOrEmpty(name))
                return;
            var set = WardrobeOf(account, name);

            // A legacy peer learns nothing, but still gets its set when asked
            if (CharacterServer.IsLegacyPeer(peer))
            {
                if (alwaysSend)
                    SendWardrobe(peer, set);
                return;
            }

            // Sets only grow here, so a count change means something new was learned.
            int before = set.Count;
            foreach (var a in save.Collectable)
                set.Add(a);

            if (set.Count != before) { _dirty = true; Note($"{name}: learned {set.Count - before} looks from worn gear ({set.Count} total)"); }
            // The set goes back when something was new, or when asked for
            if (set.Count != before || alwaysSend)
                SendWardrobe(peer, set);
        }

        /// <summary>One look learned from an item given up, once the escrow holds it.</summary>
        static void Unlock(long peer, string account, string name, string prefab, string how)
        {
            if (CharacterServer.IsLegacyPeer(peer))
                return;
            var set = WardrobeOf(account, name);
            // Already known: no save and no message.
            if (!set.Add(prefab))
                return;
            _dirty = true;
            Note($"{name}: learned {prefab} ({how}; {set.Count} total)");
            SendWardrobe(peer, set);
        }

        /// <summary>Only items with a transmog kind other than utility teach a look.</summary>
        public static bool CanLearnFrom(string prefab)
        {
            var kind = Transmog.Kind(Transmog.PrefabItem(prefab)?.m_shared);
            return kind != null && kind != "utility";
        }

        public static string Left(long sender, string account, string how, string prefab, string key, int count)
        {
            var name = CharacterServer.CharacterOf(sender);
            if (name == null)
                return "no character";
            // The reason must equal one of LeaveReasons exactly (case-sensitive).
            if (Array.IndexOf(LeaveReasons, how) < 0)
                return "unknown reason " + how;
            // Size limits come before any string work on the claim.
            if (count < 1 || count > 10000 || prefab.Length > 64 || key.Length > 4096)
                return "bad claim";
            // The stack key must name the same prefab: for prefab "A", key "A|..." passes and
            // "AB|..." does not.
            if (!key.StartsWith(prefab + "|", StringComparison.Ordinal))
                return "the item is not that prefab";
            if (!CanLearnFrom(prefab))
                return "that item teaches no look";
            if (CharacterServer.IsLegacyPeer(sender))
                return "legacy character";

            var set = WardrobeOf(account, name);
            // Null means accepted: the look is already owned, so no escrow is taken.
            if (set.Contains(prefab))
                return null;

            // Carried at the last save, or it cannot be what is being given up
            var baseline = CharacterServer.BaselineOf(sender);
            // The claim must fit the last save: held 3 and claimed 5 is refused.
            if (baseline == null || !baseline.Stacks.TryGetValue(key, out int held) || held < count)
                return "the last save doesn't have it (save, then take it out)";

            var claim = new EscrowClaim();
            claim.Add(key, count);
            // Unlock runs only if the escrow takes the items. Hold's result is returned as the
            // refusal, or null.
            return EscrowLedger.Hold(sender, "transmog " + how + " " + prefab, claim,
                () => Unlock(sender, account, name, prefab, how),
                why => Note(name + ": " + how + " " + prefab + " not taken: " + why));
        }

        /// <summary>
        /// Gear saved must carry appearances the character owns (seen, or still holds
        /// now). Returns a reason to refuse, or null.
        /// </summary>
        public static string CheckSave(string account, string character, SaveSummary before, SaveSummary now)
        {
            if (now == null || now.Appearances.Count == 0)
                return null;
            var set = WardrobeOf(account, character);
            foreach (var app in now.Appearances)
            {
                // Appearances already in the previous save are kept unchecked, even if the
                // wardrobe no longer has the look.
                if (before != null && before.Appearances.Contains(app))
                    continue;
                // The format is "item>look": "A>B" gives item "A" and look "B". A leading or
                // missing '>' is refused, and "A>" gives an empty look.
                int gt = app.IndexOf('>');
                if (gt <= 0)
                    return "unreadable transmog " + app;
                var item = app.Substring(0, gt);
                var look = app.Substring(gt + 1);
                var reason = Transmog.Rule(now.ClassId, item, look,
                    a => set.Contains(a) || now.Collectable.Contains(a));
                if (reason != null)
                    return "transmog " + item + " -> " + look + ": " + reason;
            }
            return null;
        }

        // ---- the glue

        static void RPC_Request(long sender, ZPackage pkg)
        {
            var account = CharacterServer.AccountOf(sender);
            // Peers with no account get no reply at all.
            if (string.IsNullOrEmpty(account))
                return;
            // The read order below must match the order the client writes.
            var request = pkg.ReadString();
            try
            {
                switch (request)
                {
                    case "list":
                        var chosen = CharacterServer.CharacterOf(sender);
                        if (chosen != null)
                            SendWardrobe(sender, WardrobeOf(account, chosen));
                        break;
                    case "left":
                        var how = pkg.ReadString(); var prefab = pkg.ReadString();
                        var key = pkg.ReadString(); var count = pkg.ReadInt();
                        var refuse = Left(sender, account, how, prefab, key, count);
                        if (refuse != null)
                            Note($"{CharacterServer.CharacterOf(sender)}: {how} {prefab} x{count} ignored: {refuse}");
                        break;
                    case "set":
                        var id = pkg.ReadInt();
                        var item = pkg.ReadString();
                        var look = pkg.ReadString();
                        var verdict = Decide(sender, account, item, look);
                        // An empty look means going back to the item's own look.
                        Note($"{CharacterServer.CharacterOf(sender)}: {item} -> {(look.Length > 0 ? look : "(own look)")}: {verdict ?? "ok"}");
                        {
                            var reply = new ZPackage();
                            reply.Write("set");
                            reply.Write(id);
                            // Reply layout: "set", the request id, ok, then the reason or "".
                            reply.Write(verdict == null);
                            reply.Write(verdict ?? "");
                            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, reply);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // A short or malformed package also ends here, and no reply is sent.
                Plugin.Log.LogWarning($"Transmog: {request} from {account} failed: {ex.Message}");
            }
        }

        static string Decide(long sender, string account, string item, string look)
        {
            if (!Enabled)
                return "The transmogrifier is closed on this realm.";
            var name = CharacterServer.CharacterOf(sender);
            if (name == null)
                return "Pick a character first.";
            if (look.Length > 64 || item.Length > 64)
                return "That is not an item.";

            var record = CharacterServer.ByName(name);
            var set = WardrobeOf(account, name);
            // Unlike CheckSave, only stored looks count here. A missing record passes a null class
            // id.
            return Transmog.Rule(record?.ClassId, item, look, set.Contains);
        }

        /// <summary>Back to a client, whenever its set is asked for or changed.</summary>
        static void SendWardrobe(long peer, HashSet<string> set)
        {
            // Peer 0 is no target.
            if (ZRoutedRpc.instance == null || peer == 0)
                return;
            var pkg = new ZPackage();
            pkg.Write("wardrobe");
            // Count first, then that many names in sorted order; the client reads it in that
            // order.
            pkg.Write(set.Count);
            foreach (var a in set.OrderBy(x => x))
                pkg.Write(a);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, pkg);
        }

        /// <summary>Adds or removes looks by hand, for an admin.</summary>
        public static int AdminChange(string account, string character, IEnumerable<string> prefabs, bool remove)
        {
            var set = WardrobeOf(account, character);
            int n = 0;
            foreach (var p in prefabs)
                if (remove ? set.Remove(p) : set.Add(p))
                    n++;
            if (n > 0)
            {
                _dirty = true;
                Note($"{character}: admin {(remove ? "removed" : "added")} {n}");
            }
            // Every connected peer playing this character gets the new set. Names compare
            // case-insensitively, like the lower-cased key.
            if (ZNet.instance != null)
                foreach (var peer in ZNet.instance.GetPeers())
                    if (CharacterServer.AccountOf(peer.m_uid) == account &&
                        string.Equals(CharacterServer.CharacterOf(peer.m_uid), character,
                                      StringComparison.OrdinalIgnoreCase))
                        SendWardrobe(peer.m_uid, set);
            return n;
        }

        public static string AccountOfCharacter(string name) => CharacterServer.ByName(name)?.Account;

        // wardrobes.json: the looks of each character, keyed by KeyOf
        class FileData
        {
            /// <summary>
            /// Absent in the JSON means false, so the migration runs.
            /// </summary>
            public bool Migrated;
            public Dictionary<string, List<string>> Characters = new Dictionary<string, List<string>>();
        }
    }
}
