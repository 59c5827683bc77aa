/*
 * Keeps a server-side record, per character name, of the gear prefabs that character has
 * discovered, and uses it to refuse saves that add world drops it never discovered. The record
 * lives in a JSON file and is loaded lazily into a case-insensitive dictionary. Tick must be
 * called regularly on the server: it registers the request RPC on each new routed-RPC instance,
 * loads the store and writes pending changes at most once every five seconds. Learn grows a record
 * from save summaries and pushes it to the player's peer. CheckSave compares two summaries against
 * it, and AdminChange and TransferImport edit it directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimMMO.Loot
{
    public static class DiscoveryServer
    {
        /// <summary>
        /// One character's record: Id is the player id it was seeded for (0 when unknown) and Items
        /// the discovered prefab names. Learn and AdminChange keep Items sorted.
        /// </summary>
        public class Entry
        {
            public long Id;
            public List<string> Items = new List<string>();
        }

        public class Store
        {
            /// <summary>
            /// Load rebuilds this dictionary with the case-insensitive comparer, so "Ragnar" and
            /// "ragnar" reach the same entry whatever comparer the loader produced.
            /// </summary>
            public Dictionary<string, Entry> Characters = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recomputed on each access: a ValheimMMO folder under the BepInEx config path, holding
        /// discovery.json.
        /// </summary>
        static string FilePath { get { return System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), "discovery.json"); } }

        /// <summary>
        /// Null means not loaded. Active reports this, and Tick resets it to null once ZNet is gone
        /// so the next world loads afresh.
        /// </summary>
        static Store _store;
        /// <summary>
        /// Compared by reference in Tick, so a new ZRoutedRpc instance for a new session gets the
        /// request handler registered on it once.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Set by every change that waits for Tick's timed save. TransferImport calls Save directly
        /// instead.
        /// </summary>
        static bool _dirty;
        /// <summary>
        /// Time.time before which Tick holds off saving. Save pushes it five seconds ahead, so a
        /// burst of changes becomes one write.
        /// </summary>
        static float _nextSave;

        public static bool Active { get { return _store != null; } }

        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                // Between worlds the table outlives the ZNet. Checking once on
                // entering the menu would not do: the dedicated server tears its
                // world down around the same time and never comes back to ask.
                if (ZNet.instance == null) { if (_dirty) Save(); _store = null; _registeredOn = null; }
                // Clients and a server without a routed RPC stop here. Only a missing ZNet also
                // flushes and clears the store.
                return;
            }

            // Registering only when the instance changes keeps the handler from being added twice
            // to the same instance.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>("ValheimMMO_DiscoveryReq", RPC_Request);
            }
            // Loading after registration means RPC_Request, which ignores a null store, starts
            // answering from this tick on.
            if (_store == null) Load();
            // Example: a save at Time.time 100 sets the next allowed save to 105. A change at 101
            // is written on the first tick at or after 105.
            if (_dirty && Time.time >= _nextSave) Save();
        }

        static void Load()
        {
            // Social.JsonStore.Load gives the Store from the file. The label is what its log lines
            // name.
            _store = Social.JsonStore.Load<Store>(FilePath, "Gear discovery");
            _store.Characters = _store.Characters == null
                ? new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, Entry>(_store.Characters, StringComparer.OrdinalIgnoreCase);
            Plugin.Log.LogInfo("Gear discovery: " + _store.Characters.Count + " characters");
        }

        static void Save()
        {
            // The flag is cleared before writing. A write that throws is logged below and not
            // retried until another change sets _dirty again.
            _dirty = false;
            _nextSave = Time.time + 5f;
            try
            {
                if (_store != null) Social.JsonStore.Save(FilePath, _store);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Gear discovery: could not save: " + e.Message);
            }
        }

        /// <summary>
        /// Rolling in-memory log of the last 50 discovery events, each stamped with UTC time.
        /// </summary>
        public static readonly List<string> Log = new List<string>();
        static void Note(string line)
        {
            DiscoveryServer.Log.Add(DateTime.UtcNow.ToString("HH:mm:ss") + " " + line);
            // Adding the 51st line drops the oldest, so the list stays at 50.
            if (DiscoveryServer.Log.Count > 50) DiscoveryServer.Log.RemoveAt(0);
        }

        /// <summary>
        /// Returns a new set, so callers can change it without touching the store. A null or
        /// unknown name gives an empty set.
        /// </summary>
        public static HashSet<string> SetOf(string name)
        {
            if (_store == null) Load();
            Entry e;
            return name != null && _store.Characters.TryGetValue(name, out e)
                ? new HashSet<string>(e.Items)
                : new HashSet<string>();
        }

        // Null items drop the character's entry.
        public static void TransferImport(string name, long playerId, IEnumerable<string> items)
        {
            // Loads before the name check, so the store is ready even when the call does nothing.
            if (_store == null) Load();
            if (string.IsNullOrEmpty(name)) return;
            // Non-null items replace the whole entry with duplicates removed and the given id,
            // rather than merging with what was there.
            if (items == null) { _store.Characters.Remove(name); }
            else _store.Characters[name] = new Entry
            {
                Id = playerId,
                Items = items.Distinct().ToList()
            };
            // Writes at once instead of waiting for Tick's five-second window.
            Save();
        }

        /// <summary>
        /// True once a character has an entry, even an empty one.
        /// </summary>
        public static bool Seen(string name)
        {
            if (_store == null) Load();
            return name != null && _store.Characters.ContainsKey(name);
        }

        /// <summary>
        /// 0 when CharacterServer knows no character by that name. Learn and CheckSave treat 0 as
        /// "id unknown".
        /// </summary>
        static long PlayerIdOf(string name)
        {
            return Server.CharacterServer.ByName(name)?.PlayerId ?? 0;
        }

        // First sight of a character seeds its book with the gear it already
        // carries, so the save-file check below cannot read later additions of
        // the same drop as undiscovered.
        public static void Learn(long peer, string name, Server.SaveSummary save, bool login = false)
        {
            if (save == null || string.IsNullOrEmpty(name)) return;
            if (_store == null) Load();

            // The character's current player id, compared with the one stored in its entry.
            long now = PlayerIdOf(name);
            bool changed = false;
            Entry e;
            // A new entry is made when none exists, or when both ids are known and differ.
            // Example: stored Id 42 and current 77 discard the old book and start Entry{Id=77}.
            if (!_store.Characters.TryGetValue(name, out e) || (now != 0 && e.Id != 0 && e.Id != now))
            {
                e = _store.Characters[name] = new Entry { Id = now };
                changed = true;
            }
            // An entry stored without an id adopts the current one once it becomes known.
            if (e.Id == 0 && now != 0) { e.Id = now; _dirty = true; }

            // Set of what the entry already holds, used to tell which seeded prefabs are new.
            var have = new HashSet<string>(e.Items);
            // Only a new entry also takes in the carried gear. Later calls add only the summary's
            // Taught list.
            IEnumerable<string> seed = changed
                ? save.Gear.Taught(name, now).Concat(save.Gear.Carried)
                : save.Gear.Taught(name, now);
            var fresh = new List<string>();
            foreach (var p in seed)
                if (Discovery.IsGear(p) && have.Add(p)) fresh.Add(p);

            if (changed || fresh.Count > 0)
            {
                // Sorted so the saved file and the list sent to the client stay in a stable order.
                e.Items = have.OrderBy(x => x).ToList();
                _dirty = true;
                Note(changed
                    ? name + ": first seen, seeded " + have.Count + " from what it carries"
                    : name + ": discovered " + string.Join(", ", fresh) + " (" + have.Count + " total)");
            }
            // On a new entry the fresh list sent is empty, so the client gets the whole seeded set
            // without it being announced as new finds.
            if (fresh.Count > 0 || login || changed) Send(peer, e, changed ? new List<string>() : fresh);
        }

        // Every world drop that is new in the saved copy has to have been
        // discovered. What the character crafted is admissible and never added.
        public static string CheckSave(string name, Server.SaveSummary before, Server.SaveSummary now)
        {
            // Returning null accepts the save. Gems of a disabled feature, a summary without gear,
            // or no name all pass.
            if (!Discovery.On || now?.Gear == null || string.IsNullOrEmpty(name)) return null;
            if (_store == null) Load();
            Entry e;
            // A character with no entry yet passes, since there is no book to check against.
            if (!_store.Characters.TryGetValue(name, out e)) return null;

            long id = PlayerIdOf(name);
            // A copy, so the crafted and equipped pieces admitted below are not written into the
            // store.
            var known = new HashSet<string>(e.Items);

            // A piece counts as known if the character crafted it, or if it is equipped and not a
            // world drop for this character.
            foreach (var p in now.Gear.Pieces)
                if (Discovery.CraftedBy(p, name, id) || (p.Equipped && !Discovery.WorldDropOf(p, name)))
                    known.Add(p.Prefab);

            // Per prefab, a save is refused only when its world-drop count rises. Example: 1
            // unknown Axe before and 2 after refuses; 1 and 1 passes.
            var was = Count(before, name);
            foreach (var kv in Count(now, name))
                if (kv.Value > (was.TryGetValue(kv.Key, out var n) ? n : 0) && !known.Contains(kv.Key))
                {
                    Note(name + ": refused a save with a world drop of undiscovered " + kv.Key);
                    // The returned text is the reason for the refusal. The loop stops at the first
                    // offending prefab.
                    return "a world drop of " + kv.Key + ", which the character hasn't discovered";
                }
            return null;
        }

        /// <summary>
        /// Counts world-drop pieces per prefab. A null summary gives an empty map, so with no
        /// "before" every world drop in "now" counts as new.
        /// </summary>
        static Dictionary<string, int> Count(Server.SaveSummary s, string name)
        {
            var n = new Dictionary<string, int>();
            if (s?.Gear == null) return n;
            foreach (var p in s.Gear.Pieces)
                if (Discovery.WorldDropOf(p, name))
                    n[p.Prefab] = (n.TryGetValue(p.Prefab, out var c) ? c : 0) + 1;
            return n;
        }

        /// <summary>
        /// Answers only the "list" request, only for the sender's own character, and only when that
        /// character has an entry and the store is loaded.
        /// </summary>
        static void RPC_Request(long sender, string op)
        {
            string name = Server.CharacterServer.CharacterOf(sender);
            if (string.IsNullOrEmpty(name) || _store == null) return;
            Entry e;
            if (op == "list" && _store.Characters.TryGetValue(name, out e))
                Send(sender, e, new List<string>());
        }

        /// <summary>
        /// Package layout: the item count, the item names, the fresh count, then the fresh names.
        /// It goes as a routed RPC to one peer. Peer 0 sends nothing.
        /// </summary>
        static void Send(long peer, Entry e, List<string> fresh)
        {
            if (ZRoutedRpc.instance == null || peer == 0 || e == null) return;
            var pkg = new ZPackage();
            pkg.Write(e.Items.Count);
            foreach (var p in e.Items) pkg.Write(p);
            pkg.Write(fresh.Count);
            foreach (var p in fresh) pkg.Write(p);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "ValheimMMO_Discovery", pkg);
        }

        /// <summary>
        /// Returns how many prefabs were actually added or removed, or 1 or 0 for a reset depending
        /// on whether an entry existed.
        /// </summary>
        public static int AdminChange(string name, IEnumerable<string> add, IEnumerable<string> remove, bool reset = false)
        {
            if (_store == null) Load();
            if (string.IsNullOrEmpty(name)) return 0;
            // 0 when the character is not online. Then the change is stored but nothing is sent.
            long peer = Social.ServerPlayers.PeerOf(name);
            if (reset)
            {
                // A reset drops the entry and marks the store dirty only if one existed. The
                // online player is sent an empty list so its client clears its copy.
                bool had = _store.Characters.Remove(name);
                _dirty |= had;
                Note(name + ": admin reset");
                if (peer != 0) Send(peer, new Entry(), new List<string>());
                return had ? 1 : 0;
            }
            // With nothing to add or remove, nothing is stored or sent.
            if (!(add != null && add.Any()) && !(remove != null && remove.Any())) return 0;

            Entry e;
            // An unknown character gets a new entry, held back from the store until a change
            // leaves it non-empty.
            if (!_store.Characters.TryGetValue(name, out e)) e = new Entry { Id = PlayerIdOf(name) };
            var set = new HashSet<string>(e.Items);
            int n = 0;
            // n counts only real changes. Example: adding X that is new and then removing X counts
            // 2 and leaves the set without X.
            foreach (var p in add ?? Enumerable.Empty<string>()) if (set.Add(p)) n++;
            foreach (var p in remove ?? Enumerable.Empty<string>()) if (set.Remove(p)) n++;
            if (n > 0)
            {
                e.Items = set.OrderBy(x => x).ToList();
                // A new entry is stored only when non-empty. An existing entry emptied by removals
                // stays in the dictionary with no items, because e is the stored object.
                if (set.Count > 0) _store.Characters[name] = e;
                _dirty = true;
                Note(string.Format("{0}: admin changed {1}", name, n));
            }
            // The current set is sent to an online player even when n is 0.
            if (peer != 0) Send(peer, e, new List<string>());
            return n;
        }

        /// <summary>
        /// Writes pending changes now, without waiting for Tick's timer.
        /// </summary>
        public static void Flush() { if (_dirty) Save(); }
    }
}
