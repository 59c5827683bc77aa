/*
 * Keeps, for each world, a record per character of the lore stones, Vegvisirs and jumping puzzles
 * that character has found, and grants a zone title when that zone's set is complete. Record is
 * the entry point for new finds: it checks the input, adds an entry, runs the completion check,
 * saves to disk and pushes a new summary to the player. Tick registers the request RPC once per
 * routed-RPC instance and loads the store again whenever the world name changes. Clients ask for
 * their summary over that RPC, at most once a second per name, and SummaryJson adds any older
 * puzzle completions before it builds one page per open zone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Puzzles;
using ValheimMMO.Social;
using ValheimMMO.World;
using Zone = ValheimMMO.World.Zones.Zone;

namespace ValheimMMO.Server
{
    // The explorer's journal: one record per character, one page per open zone (Vegvisirs count
    // as lore), and a title when a zone's lore and puzzle set is complete. The record is kept per world.
    public static class JournalServer
    {
        /// <summary>
        /// The request payload; RPC_Request serves only the op "state" and ignores any other.
        /// </summary>
        public const string ReqRpc = "ValheimMMO_JournalReq";   // client -> server: "state"
        public const string StateRpc = "ValheimMMO_JournalState"; // server -> client: the summary
        public const string MsgRpc = "ValheimMMO_JournalMsg";     // server -> client: a short text (title earned)

        /// <summary>
        /// Record refuses new finds once a character holds this many entries.
        /// </summary>
        public const int MaxEntries = 600;
        /// <summary>
        /// Longer titles are cut to this length, not refused.
        /// </summary>
        public const int MaxTitleLength = 60;

        /// <summary>
        /// Both stay null until Bind runs; On then reads false and IsSetComplete uses 8.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _loreNeeded;

        public static void Bind(ConfigFile config)
        {
            // Off stops Record and Push, but the stored file stays as it was.
            _enabled = ServerConfig.Bind(config, "Journal", "Enabled", false,
                "The explorer's journal (DESIGN.md 136): a hero window page listing the lore, Vegvisirs and jumping puzzles a character has found, one page per open zone, and a title when a zone's set is complete. Off: nothing is recorded and the page is hidden; what was recorded is kept");
            // The count includes every entry in the zone that is not a puzzle, so Vegvisirs count
            // as well as lore stones.
            _loreNeeded = ServerConfig.Bind(config, "Journal", "LoreFindsForTitle", 8,
                "Lore stones and Vegvisirs a character must find in a zone (besides every jumping puzzle of that zone) to earn the zone's journal title. The number is never shown to players",
                new AcceptableValueRange<int>(1, 100));
        }

        /// <summary>
        /// The null check means reading this before Bind gives false instead of throwing.
        /// </summary>
        public static bool On { get { return _enabled != null && _enabled.Value; } }

        /// <summary>
        /// Null becomes "", line breaks become spaces, then the ends are trimmed; for example "
        /// A\nB " gives "A B".
        /// </summary>
        public static string Normal(string s)
        {
            return (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        // --------------------------------------------------- server state and registration

        static ZRoutedRpc _registeredOn;
        static JournalStore _store;
        static string _world;
        /// <summary>
        /// Keyed by the name ServerPlayers.NameOf returns, without lower-casing; the value is the
        /// Time.time of the last request that was served.
        /// </summary>
        static readonly Dictionary<string, float> LastAsk = new Dictionary<string, float>();
        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// Leaving the session (ZNet gone) drops the cached store, world and throttle, so the next
        /// world loads fresh. Only the server goes past the IsServer check.
        /// </summary>
        public static void Tick()
        {
            if (ZNet.instance == null)
            {
                _registeredOn = null;
                _store = null;
                _world = null;
                LastAsk.Clear();
                return;
            }
            if (!ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            // Registers once per routed-RPC instance, so a new instance after a reconnect gets the
            // handler again.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>(ReqRpc, RPC_Request);
            }
            // Runs every tick so that a change of world name loads the matching store promptly.
            Data();
        }

        /// <summary>
        /// "world" stands in only when _world is null; Save never writes in that case anyway.
        /// </summary>
        static string PathNow { get { return JsonStore.PathFor("journal", _world ?? "world"); } }

        /// <summary>
        /// Loads again when the world name differs from the cached one or no store is held. A null
        /// or empty name gets an in-memory store that is never written.
        /// </summary>
        static JournalStore Data()
        {
            string id = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            if (id != _world || _store == null)
            {
                _world = id;
                _store = string.IsNullOrEmpty(id) ? new JournalStore() : JsonStore.Load<JournalStore>(PathNow, "Journal");
            }
            return _store;
        }

        static void Save()
        {
            // A store for a nameless world stays in memory only.
            if (string.IsNullOrEmpty(_world)) return;
            try { JsonStore.Save(PathNow, _store); }
            catch (Exception ex) { Plugin.Log.LogWarning("Journal: could not save: " + ex.Message); }
        }

        /// <summary>
        /// Lower-casing makes the lookup ignore case. With create false, an unknown name returns
        /// null and adds nothing.
        /// </summary>
        static JournalRecord RecordOf(string name, bool create)
        {
            JournalStore d = Data();
            string key = name.ToLowerInvariant();
            JournalRecord r;
            if (d.Characters.TryGetValue(key, out r)) return r;
            if (!create) return null;
            r = new JournalRecord();
            d.Characters[key] = r;
            return r;
        }

        /// <summary>
        /// Matches the biome enum name, or the zone name with its spaces removed, ignoring case;
        /// for example, a zone named "Black Forest" would match the key "blackforest". The first
        /// match in Zones.All wins.
        /// </summary>
        public static Zone ZoneOfKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            return Zones.All.FirstOrDefault(z => string.Equals(z.Biome.ToString(), key, StringComparison.OrdinalIgnoreCase)
                                              || string.Equals(z.Name.Replace(" ", ""), key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Any exception from the biome lookup gives null, and Record then refuses the find.
        /// </summary>
        static Zone ZoneAt(Vector3 at)
        {
            try { return WorldGenerator.instance != null ? Zones.ForBiome(WorldGenerator.instance.GetBiome(at)) : null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Uses the raw key when no zone matches it.
        /// </summary>
        public static string TitleText(string zoneBiome)
        {
            Zone z = ZoneOfKey(zoneBiome);
            return "Wanderer of the " + (z?.Name ?? zoneBiome);
        }

        // --------------------------------------------------- recording

        // One recorder for all three kinds.
        public static bool Record(string name, string kind, string id, string title, Vector3 at, string zoneKey = null)
        {
            // Returns true only when a new entry was stored. The order is: check the input,
            // resolve the zone, refuse duplicates and the cap, clean the title, add the entry,
            // check completion, save, then push.
            if (!On || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(id) || id.Length > 120) return false;
            if (kind != "lore" && kind != "vegvisir" && kind != "puzzle") return false;
            // An explicit zoneKey overrides the biome found at the position.
            Zone zone = zoneKey != null ? ZoneOfKey(zoneKey) : ZoneAt(at);
            if (zone == null) return false;
            JournalRecord r = RecordOf(name, true);
            // The duplicate test uses Id alone, across every kind and zone.
            if (r.Entries.Any(e => e.Id == id)) return false;            // first find recorded once
            if (r.Entries.Count >= MaxEntries) return false;
            string t = Normal(title);
            // For example, a title of 75 characters keeps its first 60.
            if (t.Length > MaxTitleLength) t = t.Substring(0, MaxTitleLength);
            // A title that is empty after cleaning gets the default label for its kind.
            if (t.Length == 0) t = kind == "vegvisir" ? "Vegvisir" : kind == "puzzle" ? "Jumping puzzle" : "Lore stone";
            // HasPos is false when the position is exactly zero; the summary passes this on as p.
            r.Entries.Add(new JournalEntry { Kind = kind, Id = id, Title = t, Zone = zone.Biome.ToString(),
                X = at.x, Z = at.z, HasPos = at != Vector3.zero, At = ServerPlayers.Now });
            Note(name + " found " + kind + " " + id + " in " + zone.Name);
            // Runs before Save, so a newly earned title is written in the same save.
            CheckComplete(name, r, zone);
            Save();
            Push(name);
            return true;
        }

        /// <summary>
        /// Needs at least LoreFindsForTitle non-puzzle entries in the zone, plus an entry for every
        /// catalogue puzzle whose zone resolves to this zone. With the default of 8, eight lore or
        /// Vegvisir finds complete a zone that has no puzzles.
        /// </summary>
        public static bool IsSetComplete(JournalRecord r, Zone zone)
        {
            string biome = zone.Biome.ToString();
            int lore = r.Entries.Count(e => e.Zone == biome && e.Kind != "puzzle");
            if (lore < (_loreNeeded != null ? _loreNeeded.Value : 8)) return false;
            foreach (PuzzleDef def in PuzzleCatalog.All)
                if (ZoneOfKey(def.zone) == zone && !r.Entries.Any(e => e.Kind == "puzzle" && e.Id == def.id)) return false;
            return true;
        }

        static void CheckComplete(string name, JournalRecord r, Zone zone)
        {
            // The key "wanderer:<Biome>" is stored in Titles; SummaryJson tests for the same
            // string.
            string title = "wanderer:" + zone.Biome.ToString();
            // A title already held is never announced a second time.
            if (r.Titles.Contains(title) || !IsSetComplete(r, zone)) return;
            r.Titles.Add(title);
            Note(name + " earned " + title);
            // Does not save; Record and SummaryJson do that after this returns.
            ServerPlayers.Send(name, MsgRpc, "Journal complete: " + TitleText(zone.Biome.ToString()));
        }

        // --------------------------------------------------- the client-facing summary

        static void RPC_Request(long sender, string op)
        {
            // When the feature is off, "state" gets {on:false} before the name is looked up, so
            // the client can hide the page.
            if (!On && op == "state") { SendOff(sender); return; }
            string name;
            // A sender whose name cannot be resolved is dropped without a reply.
            try { name = ServerPlayers.NameOf(sender); }
            catch (Exception) { return; }
            if (string.IsNullOrEmpty(name) || op != "state") return;
            float now;
            // Throttle: if requests come at 10.0 s and 10.6 s, the second is dropped; a request at
            // 11.0 s is served.
            if (LastAsk.TryGetValue(name, out now) && Time.time - now < 1f) return;
            LastAsk[name] = Time.time;
            Push(name);
        }

        /// <summary>
        /// Replies by peer id, because no name is resolved on this path.
        /// </summary>
        static void SendOff(long peer)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, StateRpc,
                JsonConvert.SerializeObject(new { on = false }));
        }

        // Puzzle completions recorded before this page existed are backfilled from the zone flags so the
        // first visit shows everything already achieved.
        static void Backfill(string name, JournalRecord r)
        {
            // If DoneOf throws, the backfill stops and the record is left unchanged.
            HashSet<string> done;
            try { done = PuzzleServer.DoneOf(name); } catch (Exception) { return; }
            foreach (PuzzleDef def in PuzzleCatalog.All)
            {
                // Skips puzzles that are not done and puzzles already recorded by Id.
                if (!done.Contains(def.id) || r.Entries.Any(e => e.Id == def.id)) continue;
                Zone z = ZoneOfKey(def.zone);
                if (z == null) continue;
                // Backfilled entries carry no position, so HasPos keeps its default of false.
                r.Entries.Add(new JournalEntry { Kind = "puzzle", Id = def.id, Title = Normal(def.name),
                    Zone = z.Biome.ToString(), At = ServerPlayers.Now });
                // A backfilled puzzle can complete a zone, and CheckComplete then sends the title
                // message.
                CheckComplete(name, r, z);
            }
        }

        /// <summary>
        /// Creates the record if it is missing and backfills it. It saves only when the backfill
        /// changed the entry count or the title count.
        /// </summary>
        public static string SummaryJson(string name)
        {
            if (!On) return JsonConvert.SerializeObject(new { on = false });
            JournalRecord rec = RecordOf(name, true);
            int before = rec.Entries.Count, titlesBefore = rec.Titles.Count;
            Backfill(name, rec);
            if (rec.Entries.Count != before || rec.Titles.Count != titlesBefore) Save();
            var zones = new List<object>();
            foreach (Zone z in Zones.All)
            {
                // Closed zones are left out of the summary, but their entries stay in the record.
                if (!Progression.OpenZones.IsOpen(z)) continue;
                string biome = z.Biome.ToString();
                // Coordinates are rounded to whole numbers. The short field names match the
                // client's Item fields.
                var entries = rec.Entries.Where(e => e.Zone == biome)
                    .Select(e => new { k = e.Kind, i = e.Id, t = e.Title, x = Mathf.RoundToInt(e.X), z = Mathf.RoundToInt(e.Z), p = e.HasPos })
                    .ToArray();
                // found is the number of entries in this zone. title stays null until the zone's
                // key is in Titles.
                zones.Add(new { id = biome, name = z.Name, found = entries.Length, title = rec.Titles.Contains("wanderer:" + biome) ? TitleText(biome) : null, entries });
            }
            return JsonConvert.SerializeObject(new { on = true, zones });
        }

        static void Push(string name)
        {
            // A PeerOf of 0 means the player is not connected, so nothing is sent.
            if (!On || ServerPlayers.PeerOf(name) == 0) return;
            ServerPlayers.Send(name, StateRpc, SummaryJson(name));
        }

        /// <summary>
        /// Logs the line and appends it to Log, removing the oldest line once there are more than
        /// 50.
        /// </summary>
        static void Note(string line)
        {
            Plugin.Log.LogInfo("Journal: " + line);
            Log.Add(line);
            if (Log.Count > 50) Log.RemoveAt(0);
        }

        // Operator view (admin drawer "Journal" page); never shown to players.
        public static object ServerState(string name)
        {
            // Never creates a record; with no store yet, the lists come back empty.
            JournalRecord r = !string.IsNullOrEmpty(name) && _store != null ? RecordOf(name, false) : null;
            return new { on = On, name = name, entries = r != null ? r.Entries.Select(e => e.Kind + ":" + e.Id + "@" + e.Zone).ToArray() : new string[0],
                titles = r != null ? r.Titles.ToArray() : new string[0], log = Log.ToArray() };
        }

        /// <summary>
        /// Removes the whole record, titles included, looking the name up the same case-insensitive
        /// way.
        /// </summary>
        public static void AdminReset(string name)
        {
            if (_store == null || string.IsNullOrEmpty(name)) return;
            _store.Characters.Remove(name.ToLowerInvariant());
            Save();
        }
    }
}
