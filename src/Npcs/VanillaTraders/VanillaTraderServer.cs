using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Npcs.VanillaTraders
{
    // Haldor, Hildir and the Bog Witch move between their home camp and road camps of their own,
    // and stroll within the camp they are at. State: one record per trader per world, saved
    // beside the config.
    [HarmonyPatch]
    public static class VanillaTraderServer
    {
        public const string SitesRpc = "ValheimMMO_VtSites";
        public const string SitesReqRpc = "ValheimMMO_VtSitesReq";
        public const string KeySnap = "ValheimMMO.VT.snap";
        public const string KeyHidden = "ValheimMMO.VT.hidden";
        public const string KeyMoved = "ValheimMMO.VT.moved";
        public const string KeyMark = "ValheimMMO.VT.mark";   // the object's own id, stamped at first sight

        public const int RoadCamps = 3;                 // camps a trader gets of its own, besides home
        public const float ObserveRange = 50f;          // a player this close holds a stroll
        public const float MoveClearRange = 150f;       // a move never happens this close to a player, arriving either
        public const float DiscoverRange = 80f;         // a player this close "finds" the trader (icon)
        public const float MinFromHome = 400f;
        public const float MaxFromHome = 1400f;
        public const float Apart = 350f;
        public const int WanderMinSeconds = 120;        // time between strolls
        public const int WanderMaxSeconds = 420;
        public const int RetrySeconds = 60;
        public const double SearchBudgetMs = 3d;        // road camp search work per tick

        public static ConfigEntry<bool> Roam;
        public static ConfigEntry<bool> Wander;
        public static ConfigEntry<float> RelocateHoursMin;
        public static ConfigEntry<float> RelocateHoursMax;

        private static ZRoutedRpc _registeredOn;
        private static float _next;
        private static float _nextSave;
        private static bool _dirty;
        private static bool _iconsDirty;
        private static float _nextIcons = -1f;
        private static readonly Dictionary<string, float> NextLookFor = new Dictionary<string, float>();
        private static readonly List<ZDO> Found = new List<ZDO>();
        public static readonly List<string> Log = new List<string>();

        // road camps are searched a little per tick: see VtSiteSearch.
        private static readonly Dictionary<string, VtSiteSearch> Searches = new Dictionary<string, VtSiteSearch>();
        private static readonly string[] TierNames = { "near", "wide", "loose", "far" };

        // ----- config -----

        public static void Bind(ConfigFile config)
        {
            Roam = ServerConfig.Bind(config, "VanillaTraders", "Roam", true,
                "Haldor, Hildir and the Bog Witch move between their own camp and road camps every "
                + "few hours (off: they go home and stay)");
            Wander = ServerConfig.Bind(config, "VanillaTraders", "Wander", true,
                "Haldor, Hildir and the Bog Witch step to another spot of their camp now and then "
                + "(never while a player is near; up close they turn to face you)");
            RelocateHoursMin = ServerConfig.Bind(config, "VanillaTraders", "RelocateHoursMin",
                3f, "Shortest stay (real hours) of a vanilla trader at one spot before it moves on");
            RelocateHoursMax = ServerConfig.Bind(config, "VanillaTraders", "RelocateHoursMax",
                6f, "Longest stay (real hours) of a vanilla trader at one spot before it moves on "
                + "(each stay is rolled between the two)");
            // Changes not yet saved are written when the server saves the world or stops.
            StoreFlush.Register("Vanilla traders", () => { if (_dirty) Save(); });
        }

        /// <summary>Test clock offset in seconds, added to the wall clock. Zero normally.</summary>
        public static long ClockOffset = 0;
        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ClockOffset;

        // ----- state -----

        // An unreadable state file is set aside as .bad and a fresh one is started.
        private static string FilePath => System.IO.Path.Combine(
            System.IO.Path.Combine(Paths.ConfigPath, "ValheimMMO"), "vanilla_traders_state.json");
        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        private static void Note(string line)
        {
            // The log keeps the last 80 lines, oldest dropped first.
            Log.Add(string.Format("{0:0.0} {1}", Time.time, line));
            if (Log.Count > 80) Log.RemoveAt(0);
            Plugin.Log.LogInfo("Vanilla traders: " + line);
        }

        // one set of trader state per world, keyed by name plus world generator seed
        private static Store _store;
        private static string _worldKey;

        private class WorldStore
        {
            public Dictionary<string, VtState> Traders = new Dictionary<string, VtState>();
        }
        private class Store { public Dictionary<string, WorldStore> Worlds = new Dictionary<string, WorldStore>(); }

        private static void Load()
        {
            try
            {
                // A null result, such as an empty file, starts a fresh store.
                _store = AtomicFile.Load(FilePath, "VanillaTraderServer",
                    json => JsonConvert.DeserializeObject<Store>(json)) ?? new Store();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Vanilla traders: could not read " + FilePath + ": " + e.Message);
                // Copying over an older .bad can fail without effect. The fresh store is written
                // over the unreadable file at the next save.
                try { System.IO.File.Copy(FilePath, FilePath + ".bad", true); }
                catch (Exception) { }
                _store = new Store();
            }
        }
        private static void Save()
        {
            // Nothing is saved before a load has happened.
            if (_store == null) return;
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
                AtomicFile.WriteAllText(FilePath, JsonConvert.SerializeObject(_store, Formatting.Indented));
                _dirty = false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Vanilla traders: could not save: " + e.Message); }
        }

        private static WorldStore World
        {
            get
            {
                // The store is loaded on first use. The key joins the world name and generator
                // seed, so a world remade under the same name gets its own state.
                if (_store == null) Load();
                string name = ZNet.instance?.GetWorldName() ?? "?";
                int seed = WorldGenerator.instance?.GetSeed() ?? 0;
                string key = name + ":" + seed;
                WorldStore w;
                if (!_store.Worlds.TryGetValue(key, out w)) _store.Worlds[key] = w = new WorldStore();
                // The site list is sent again whenever the world key changes.
                if (_worldKey != key) { _worldKey = key; PublishSites(w); }
                return w;
            }
        }

        public static VtState StateOf(VanillaTraderKind k)
        {
            var w = World;
            VtState s;
            if (!w.Traders.TryGetValue(k.Id, out s))
            {
                // A new record marks the store for saving at once.
                w.Traders[k.Id] = s = new VtState { Id = k.Id };
                _dirty = true;
            }
            return s;
        }

        // A stable number for "random but the same every restart": an FNV-1a hash of the text.
        // Nothing here is random at run time.
        private static int Seed(string text)
        {
            // The FNV-1a offset basis and prime. The uint arithmetic wraps on overflow, and the
            // cast back to int may give a negative seed.
            uint h = 2166136261u;
            foreach (char c in text) { h ^= c; h *= 16777619u; }
            return (int)h;
        }

        // ----- timing -----

        public static void ServerTick()
        {
            if (!IsServer || ZNetScene.instance == null || ZoneSystem.instance == null
                || ZDOMan.instance == null || ZRoutedRpc.instance == null || WorldGenerator.instance == null)
            {
                // ZNet gone means the world was left. Per-world caches are dropped so the next
                // world reloads state and registers again.
                if (ZNet.instance == null) { if (_dirty) Save(); _store = null; _worldKey = null; _registeredOn = null;
                    NextLookFor.Clear(); Searches.Clear(); }
                return;
            }
            // each world brings a fresh router: register once per router
            if (!object.ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register(SitesReqRpc, (System.Action<long>)RPC_SitesRequest);
            }
            // Searches run on every call, ahead of the once-a-second throttle below.
            if (Searches.Count > 0 && ZoneSystem.instance.m_locationInstances.Count > 0
                && ZoneSystem.instance.LocationsGenerated)
                AdvanceSearch();           // searches in progress run every tick
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            if (ZoneSystem.instance.m_locationInstances.Count == 0 || !ZoneSystem.instance.LocationsGenerated) return;

            long now = Now;
            var players = PlayerPositions();
            foreach (var k in VanillaTraderKinds.All)
            {
                // One trader's failure is logged and does not stop the others.
                try { Step(k, StateOf(k), now, players); }
                catch (Exception e) { Plugin.Log.LogWarning(string.Format("Vanilla traders: {0}: {1}", k.Id, e)); }
            }
            // Icons are sent at most every 2 s, however many changes come in.
            if (_iconsDirty && Time.time >= _nextIcons)
            {
                _iconsDirty = false;
                _nextIcons = Time.time + 2f;
                SendIcons();
            }
            // Saves are at most every 30 s. A failed save leaves _dirty set, so it is tried again
            // 30 s later.
            if (_dirty && Time.time >= _nextSave)
            {
                _nextSave = Time.time + 30f;
                Save();
            }
        }

        private static List<Vector3> PlayerPositions()
        {
            var list = new List<Vector3>();
            foreach (var p in ZNet.instance.GetPeers()) if (p.IsReady()) list.Add(p.GetRefPos());
            // The local player is added as well, for a server that is also played on.
            if (Player.m_localPlayer != null) list.Add(Player.m_localPlayer.transform.position);
            return list;
        }

        private static float Nearest(List<Vector3> players, Vector3 p)
        {
            // With no players the distance is float.MaxValue, so every range check passes.
            float best = float.MaxValue;
            foreach (var a in players) best = Mathf.Min(best, Utils.DistanceXZ(p, a));
            return best;
        }

        // ----- per-trader tick -----

        private static void Step(VanillaTraderKind k, VtState s, long now, List<Vector3> players)
        {
            if (s.Spots.Count == 0 && !FindHomes(k, s)) return;
            // road camps: chosen once
            if (s.Spots.Count(sp => !sp.Home) < RoadCamps)
            {
                float next;
                if (!NextLookFor.TryGetValue("camps:" + k.Id, out next) || Time.time >= next)
                    PickRoadCamps(k, s);
            }
            var zdo = Zdo(k, s);
            if (zdo == null) return;

            // Unbound config (null) counts as on, here and at the Wander and Managed checks.
            bool roam = Roam == null || Roam.Value;
            // the state can arrive from an older save or a forced step with a spot out of range:
            // clamp first so no caller can index past the list
            s.Current = Mathf.Clamp(s.Current, 0, s.Spots.Count - 1);
            var here = s.Spots[s.Current];
            var at = zdo.GetPosition();
            SetHidden(k, s, roam);

            // Discovery is measured from the spot's position, not from where the object stands.
            if (!s.Discovered && Nearest(players, new Vector3(here.X, 0f, here.Z)) < DiscoverRange)
            {
                s.Discovered = true;
                _dirty = _iconsDirty = true;
                Note(string.Format("{0} found at spot {1} ({2})", k.Name, s.Current,
                    here.Home ? "home" : here.Site));
            }
            // A NextMove of 0 means the entry has never had a stay.
            if (s.NextMove == 0L)
            {
                // a fresh entry: the first stay starts now
                s.NextMove = now + StaySeconds(k, s);
                _dirty = true;
            }
            // the move: on the rotation when roaming, straight home when it is off
            int target = -1;
            // PickNext needs a second spot. With one spot it would return -1, and the check below
            // skips the move.
            if (roam && now >= s.NextMove && s.Spots.Count > 1) target = PickNext(k, s);
            else if (!roam && !here.Home)
            {
                // roaming turned off: back home and stay
                target = s.Spots.FindIndex(sp => sp.Home);
            }
            if (target >= 0 && target != s.Current)
            {
                // where it would be put down: neither leaving nor arriving may happen near a player
                float keel;
                bool keelSnap;
                var into = Post(k, s, target, 0, out keel, out keelSnap);
                if (Nearest(players, at) < MoveClearRange || Nearest(players, into) < MoveClearRange)
                {
                    // Max keeps a later NextMove that was already set. Otherwise a blocked move is
                    // retried no sooner than 60 s on.
                    s.NextMove = System.Math.Max(s.NextMove, now + RetrySeconds);   // let them get clear
                    return;
                }
                Relocate(k, s, zdo, target, now, "roam");
                return;
            }
            if (!roam && here.Home)
            {
                // home with roaming off: keep the next move a stay ahead, so switching roaming
                // back on does not move it at once
                if (s.NextMove < now) s.NextMove = now + StaySeconds(k, s);
            }

            // wandering around the spot
            bool stroll = Wander == null || Wander.Value;
            if (s.NextWander == 0L) s.NextWander = now + WanderSeconds(k, s);
            if (now < s.NextWander) return;

            int count = StrollCount(k, s, s.Current);
            int choice = (!stroll || count <= 1) ? 0 : PickStroll(k, s, count);
            // With strolling off, or a single point, the choice is 0. A trader off centre then
            // walks back to the centre, but one already there only waits.
            if (choice == s.Wander)
            {
                // the roll reached the same spot: that is a wait, not a move
                s.NextWander = now + WanderSeconds(k, s);
                return;
            }
            // The player check comes after the same-spot check, so a wait is never held up. A real
            // stroll is tried again after 20 s.
            if (Nearest(players, at) < ObserveRange)
            {
                s.NextWander = now + 20;
                return;
            }
            MoveTo(k, s, zdo, s.Current, choice);
            s.Wanders++;
            s.NextWander = now + WanderSeconds(k, s);
            _dirty = true;
        }

        private static long StaySeconds(VanillaTraderKind k, VtState s)
        {
            // The floor is 0.05 h, which is 180 s. With the defaults 3 and 6 and a roll of 0.5,
            // the stay is 4.5 h, or 16200 s.
            float lo = Mathf.Max(0.05f, RelocateHoursMin?.Value ?? 3f);
            float hi = Mathf.Max(lo, RelocateHoursMax?.Value ?? 6f);
            // each stay is a roll between the two
            var r = new System.Random(Seed(_worldKey + "|stay|" + k.Id + "|" + s.Moves));
            return (long)((lo + (hi - lo) * r.NextDouble()) * 3600.0);
        }
        private static long WanderSeconds(VanillaTraderKind k, VtState s)
        {
            // Random.Next's upper bound is exclusive, so the +1 makes the range 120 to 420 s
            // inclusive.
            return new System.Random(Seed(_worldKey + "|wander|" + k.Id + "|" + s.Wanders + "|" + s.Moves))
                .Next(WanderMinSeconds, WanderMaxSeconds + 1);
        }

        // ----- choosing -----

        private static int PickNext(VanillaTraderKind k, VtState s)
        {
            var candidates = Enumerable.Range(0, s.Spots.Count)
                .Where(i => i != s.Current && (s.Spots.Count <= 2 || i != s.Previous))
                .ToList();
            if (candidates.Count == 0) return -1;
            return candidates[new System.Random(Seed(_worldKey + "|next|" + k.Id + "|" + s.Moves))
                .Next(candidates.Count)];
        }

        // a stroll point of the current spot
        private static int PickStroll(VanillaTraderKind k, VtState s, int count)
        {
            int i = new System.Random(Seed(_worldKey + "|stroll|" + k.Id + "|" + s.Wanders + "|" + s.Moves))
                .Next(count - 1);
            // Maps a roll over count-1 values onto every point but the current one. With count 4
            // and Wander 1, rolls 0, 1 and 2 give points 0, 2 and 3.
            return i < s.Wander ? i : i + 1;   // never the point it is already on
        }

        private static bool FindHomes(VanillaTraderKind k, VtState s)
        {
            float next;
            // Home lookups are throttled to one try every 20 s per trader.
            if (NextLookFor.TryGetValue(k.Id, out next) && Time.time < next) return false;
            NextLookFor[k.Id] = Time.time + 20f;
            var cands = ZoneSystem.instance.m_locationInstances.Values
                .Where(li => li.m_placed && li.m_location.m_prefabName == k.Location)
                .OrderBy(li => li.m_position.x).ThenBy(li => li.m_position.z)   // same list, every machine
                .ToList();
            if (cands.Count == 0) return false;

            ZDO mine = null;
            var spots = new List<VtSpot>();
            foreach (var li in cands)
            {
                // The trader object is looked for within 40 m of each location.
                var z = Nearby(k, li.m_position, 40f);
                if (z == null) continue;
                var p = z.GetPosition();
                spots.Add(new VtSpot
                {
                    Index = spots.Count, Home = true, Site = "home", X = p.x, Y = p.y, Z = p.z,
                    Yaw = z.GetRotation().eulerAngles.y,
                    IconX = li.m_position.x, IconY = li.m_position.y, IconZ = li.m_position.z
                });
                // The first home with an object becomes the trader, and objects at later homes go
                // to Hidden by mark.
                if (mine == null) mine = z;
                else s.Hidden.Add("m:" + Stamp(z));   // a second home object is hidden
            }
            // No object at any home: Spots stays empty and the lookup is tried again after the 20
            // s throttle.
            if (mine == null) return false;           // none of the spots has its object: try again
            s.Spots = spots;
            s.ZdoUser = mine.m_uid.UserID;
            s.ZdoId = mine.m_uid.ID;
            s.Mark = Stamp(mine);
            s.Current = 0;
            s.Discovered = true;                      // the home camp counts as found
            _dirty = true;
            Note(string.Format("{0}: {1} camp(s) of its own, the trader is {2} at ({3:0}, {4:0})",
                k.Name, spots.Count, Key(mine.m_uid), spots[0].X, spots[0].Z));
            return true;
        }

        private static string Key(ZDOID id) => id.UserID + ":" + id.ID;

        /// <summary>Stamps one of its own once. The stamp stays with the object when its recorded
        /// id no longer points at it.</summary>
        private static string Stamp(ZDO z)
        {
            // An existing mark is returned as is, so stamping twice is harmless. A new mark is the
            // first 16 hex digits of a GUID.
            var m = z.GetString(KeyMark, "");
            if (m.Length > 0) return m;
            m = Guid.NewGuid().ToString("N").Substring(0, 16);
            // Ownership is taken before the write, as MoveTo does.
            z.SetOwner(ZDOMan.GetSessionID());
            z.Set(KeyMark, m);
            _dirty = true;
            return m;
        }

        /// <summary>Same prefab within the given distance of any of its spots: covers its home camp
        /// and its road camps.</summary>
        private static List<ZDO> NearbyAll(VanillaTraderKind k, VtState s, float within)
        {
            var list = new List<ZDO>();
            foreach (var sp in s.Spots)
            {
                // Found is one shared buffer. Each caller finishes reading it before the next
                // search clears it.
                Found.Clear();
                var at = new Vector3(sp.X, 0f, sp.Z);
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(1), Found, null);
                foreach (var z in Found)
                    if (z.GetPrefab() == k.PrefabHash && Utils.DistanceXZ(z.GetPosition(), at) < within
                        && !list.Contains(z)) list.Add(z);
            }
            return list;
        }

        private static bool NearAnySpot(VtState s, ZDO z, float within)
        {
            var p = z.GetPosition();
            return s.Spots.Any(sp => Utils.DistanceXZ(p, new Vector3(sp.X, 0f, sp.Z)) < within);
        }

        private static bool IsHiddenCopy(VtState s, ZDO z)
        {
            var mark = z.GetString(KeyMark, "");
            // Either form of entry hides it: a "m:" mark, or an old "user:id" key.
            return (mark.Length > 0 && s.Hidden.Contains("m:" + mark)) || s.Hidden.Contains(Key(z.m_uid));
        }

        // everything recorded hidden: marks (m:) and ids. An id entry that matches an object of the
        // kind at one of its spots is upgraded to that object's mark; an id that matches nothing is
        // dropped. After that, extra objects at the home camps are hidden too.
        private static List<ZDO> HiddenZdos(VanillaTraderKind k, VtState s)
        {
            var list = new List<ZDO>();
            List<ZDO> around = null;
            bool orphans = false;
            var cur = Zdo(k, s);
            var kept = new List<string>();
            foreach (var e in s.Hidden)
            {
                if (e.StartsWith("m:"))
                {
                    around = around ?? NearbyAll(k, s, 30f);
                    var z = around.FirstOrDefault(x => x.GetString(KeyMark, "") == e.Substring(2));
                    if (z != null && z != cur) list.Add(z);
                    // A mark entry survives ticks where its object is out of reach, so it is
                    // hidden again when it comes back.
                    kept.Add(e);              // a mark is kept even when its object is absent this tick
                }
                else
                {
                    var z = ByKey(e);
                    // An id entry is turned into a mark only for an object of this kind within 30
                    // m of one of its spots and not the trader itself.
                    if (z != null && z != cur && z.GetPrefab() == k.PrefabHash && NearAnySpot(s, z, 30f))
                    {
                        var m = "m:" + Stamp(z);
                        if (!kept.Contains(m)) { kept.Add(m); list.Add(z); }
                        // Both branches set orphans, so any id entry leads to Hidden being
                        // rewritten with marks only.
                        orphans = true;
                        Note(k.Name + ": hidden copy " + e + " migrated to mark " + m);
                    }
                    else { orphans = true;
                        Note(k.Name + ": old hidden entry " + e + " matches no trader of the kind at its"
                            + " spots; dropped (copies at the home camps are adopted again by position)"); }
                }
            }
            // The position sweep runs only in a pass that dropped or migrated id entries. It hides
            // every other object of the kind within 30 m of a home.
            if (orphans && cur != null)
            {
                // any other object of the kind at a home camp is a copy
                around = around ?? NearbyAll(k, s, 30f);
                foreach (var z in around)
                    if (z != cur && !list.Contains(z) && s.Spots.Any(sp => sp.Home
                        && Utils.DistanceXZ(z.GetPosition(), new Vector3(sp.X, 0f, sp.Z)) < 30f))
                    {
                        var m = "m:" + Stamp(z);
                        if (!kept.Contains(m)) kept.Add(m);
                        list.Add(z);
                    }
            }
            if (orphans) { s.Hidden = kept; _dirty = true; }
            return list;
        }

        private static ZDO ByKey(string key)
        {
            // The key must be "user:id" with both parts numeric. Anything else gives null, and the
            // entry is dropped.
            var p = key?.Split(':');
            long u; uint i;
            return (p != null && p.Length == 2 && long.TryParse(p[0], out u) && uint.TryParse(p[1], out i))
                ? ZDOMan.instance.GetZDO(new ZDOID(u, i)) : null;
        }

        private static ZDO Nearby(VanillaTraderKind k, Vector3 at, float within)
        {
            Found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(1), Found, null);
            ZDO best = null;
            float bd = within;
            foreach (var z in Found)
            {
                if (z.GetPrefab() != k.PrefabHash) continue;
                float d = Utils.DistanceXZ(z.GetPosition(), at);
                if (d < bd) { bd = d; best = z; }
            }
            return best;
        }

        public static ZDO Zdo(VanillaTraderKind k, VtState s)
        {
            // A recorded id of 0:0 means none was recorded, so no lookup is made.
            ZDO z = s.ZdoUser != 0 || s.ZdoId != 0 ? ZDOMan.instance.GetZDO(new ZDOID(s.ZdoUser, s.ZdoId)) : null;
            if (z != null && z.GetPrefab() == k.PrefabHash)
            {
                // Our own instance by its mark, or one recorded before stamping existed and still
                // within its own camp: adopt it and stamp it.
                var mark = z.GetString(KeyMark, "");
                // When a mark is recorded, the object at the id must carry that same mark to be
                // accepted.
                if (s.Mark.Length > 0 && mark == s.Mark) return z;
                // Hidden copies are never adopted, even when they stand within the camp.
                if (s.Mark.Length == 0 && NearAnySpot(s, z, 30f) && !IsHiddenCopy(s, z))
                {
                    s.Mark = Stamp(z);
                    _dirty = true;
                    Note(k.Name + ": trader migrated to mark " + s.Mark);
                    return z;
                }
            }
            if (s.Mark.Length > 0)
            {
                // gone: look for the one that carries our mark
                float m;
                // The mark search runs at most every 10 s, and position adoption below at most
                // every 30 s. Each returns null while throttled.
                if (NextLookFor.TryGetValue("mark:" + k.Id, out m) && Time.time < m) return null;
                NextLookFor["mark:" + k.Id] = Time.time + 10f;
                foreach (var z2 in NearbyAll(k, s, 60f))
                    if (z2.GetString(KeyMark, "") == s.Mark)
                    {
                        s.ZdoUser = z2.m_uid.UserID;
                        s.ZdoId = z2.m_uid.ID;
                        _dirty = true;
                        return z2;
                    }
            }
            // no mark yet or nothing by our mark:
            // adopt the object of our prefab at the current spot, else any of its spots.
            float nxt;
            if (NextLookFor.TryGetValue("zdo:" + k.Id, out nxt) && Time.time < nxt) return null;
            NextLookFor["zdo:" + k.Id] = Time.time + 30f;
            // The current spot is tried first. OrderBy is stable, so the rest keep list order.
            foreach (var sp in s.Spots.OrderBy(sp => sp.Index == s.Current ? 0 : 1))
            {
                z = Nearby(k, new Vector3(sp.X, 0f, sp.Z), 30f);
                if (z != null && !IsHiddenCopy(s, z))
                {
                    s.ZdoUser = z.m_uid.UserID;
                    s.ZdoId = z.m_uid.ID;
                    s.Mark = Stamp(z);
                    s.Current = sp.Index;
                    _dirty = true;
                    Note(string.Format("{0}: trader found again at spot {1}", k.Name, sp.Index));
                    return z;
                }
            }
            // This note repeats on each 30 s attempt while the object is missing.
            Note(k.Name + ": the trader's object is not in the world (nothing moves until it is)");
            return null;
        }

        // ----- where it stands -----

        /// <summary>How many stroll points the spot has (centre included).</summary>
        public static int StrollCount(VanillaTraderKind k, VtState s, int spot)
        {
            var sp = s.Spots[spot];
            // Point 0 is the centre, and HomeWander supplies points 1 and up.
            if (sp.Home) return 1 + k.HomeWander.Length;
            var planned = Planned(sp);
            // A road camp whose build has no planned points still counts one point, its own
            // centre, so strolls stay off there.
            return Mathf.Max(1, planned.Count);
        }

        private static List<ValheimMMO.World.Builds.NpcSpot> Planned(VtSpot sp)
        {
            var camp = VanillaTraderSites.Camps.FirstOrDefault(c => c.Id == sp.Site);
            var b = camp != null ? ValheimMMO.World.Builds.CampBuilder.Get(camp) : null;
            return b?.Build == null ? new List<ValheimMMO.World.Builds.NpcSpot>()
                : b.Build.Spots.Where(x => x.Role == "vtrader").OrderBy(x => x.Index).ToList();
        }

        /// <summary>Where a spot's own stroll point is, and which way it should face.</summary>
        public static Vector3 Post(VanillaTraderKind k, VtState s, int spot, int stroll, out float yaw, out bool snap)
        {
            var sp = s.Spots[spot];
            if (sp.Home)
            {
                // Home posts snap unless the kind stands on the floor there. Road camp posts
                // always snap.
                snap = !k.HomeOnFloor;
                var home = new Vector3(sp.X, sp.Y, sp.Z);
                yaw = sp.Yaw;
                // Stroll 0, or an index past HomeWander, stands on the home point itself. Index i
                // uses HomeWander[i - 1].
                if (stroll <= 0 || stroll > k.HomeWander.Length) return home;
                // offsets are written for the camp at the kind's own yaw: turn them by how far this
                // camp is turned from that
                float delta = sp.Yaw - k.LocalYaw;
                var o = k.HomeWander[stroll - 1];
                // facing: the home yaw turned 15-44 degrees left or right, fixed per stroll point
                yaw = sp.Yaw + (Seed(k.Id + "|face|" + stroll) % 2 == 0 ? 1f : -1f)
                    * (15f + (uint)Seed(k.Id + "|turn|" + stroll) % 30u);
                return home + Quaternion.Euler(0f, delta, 0f) * new Vector3(o.x, 0f, o.y);
            }
            snap = true;
            var planned = Planned(sp);
            if (planned.Count == 0) { yaw = sp.Yaw; return new Vector3(sp.X, sp.Y, sp.Z); }
            // A stroll index beyond the planned list is clamped onto the last planned point.
            var p = planned[Mathf.Clamp(stroll, 0, planned.Count - 1)];
            yaw = p.Facing;
            return p.Pos;
        }

        /// <summary>Set the object where it belongs: owner first, then position, rotation and the
        /// marks the clients read (snap, moved), and send it at once.</summary>
        private static void MoveTo(VanillaTraderKind k, VtState s, ZDO z, int spot, int stroll)
        {
            float yaw; bool snap; var pos = Post(k, s, spot, stroll, out yaw, out snap);
            z.SetOwner(ZDOMan.GetSessionID());
            z.SetPosition(pos);
            z.SetRotation(Quaternion.Euler(0f, yaw, 0f));
            z.Set(KeySnap, snap ? 1 : 0);
            // The masked time fits a non-negative int and changes each second, so every move
            // writes a new value.
            z.Set(KeyMoved, (int)(Now & 0x7fffffff));
            ZDOMan.instance.ForceSendZDO(z.m_uid);
            // Wander is updated even for a relocation, which always lands on point 0.
            s.Wander = stroll;
        }

        /// <summary>Put it down at a spot and mark the state: it counts as not found again until a
        /// player gets near, and the icons are sent again.</summary>
        private static void Relocate(VanillaTraderKind k, VtState s, ZDO z, int spot, long now, string why)
        {
            // Previous must take the old Current before Current is overwritten.
            int was = s.Current;
            MoveTo(k, s, z, spot, 0);
            s.Previous = was;
            s.Current = spot;
            // Moves goes up before the new stay and wander delay are rolled. Both seeds include
            // Moves, so each stay gets a fresh roll and not a repeat of the last one.
            s.Moves++;
            s.LastMove = now;
            s.Discovered = false;                    // back to "not yet found" until a player gets near
            s.NextMove = now + StaySeconds(k, s);
            s.NextWander = now + WanderSeconds(k, s);
            _dirty = _iconsDirty = true;
            var here = s.Spots[spot];
            Note(string.Format("{0} moved ({1}) from spot {2} to {3} ({4}) at ({5:0}, {6:0}); next move in {7:0.0} h",
                k.Name, why, was, spot, here.Home ? "home" : here.Site, here.X, here.Z,
                (s.NextMove - now) / 3600f));
        }

        /// <summary>Marks the extra copies of the trader hidden while roaming is on, shown when it
        /// is off.</summary>
        private static void SetHidden(VanillaTraderKind k, VtState s, bool hide)
        {
            foreach (var z in HiddenZdos(k, s))
            {
                if (z.GetInt(KeyHidden, 0) != (hide ? 1 : 0))
                {
                    z.SetOwner(ZDOMan.GetSessionID());
                    z.Set(KeyHidden, hide ? 1 : 0);
                    ZDOMan.instance.ForceSendZDO(z.m_uid);
                }
            }
        }

        // ----- road camps -----

        /// <summary>Picks a trader's road camps: clear of the camps and of bandit camps without a
        /// patrol, and apart from the other traders' spots. The search runs a little per tick;
        /// until it is done nothing is chosen, unless the caller waits for it.</summary>
        private static void PickRoadCamps(VanillaTraderKind k, VtState s, bool wait = false)
        {
            var home = s.Spots.FirstOrDefault(sp => sp.Home);
            if (home == null) return;
            VtSiteSearch search;
            if (!Searches.TryGetValue(k.Id, out search))
            {
                // Keep-out circles: a camp's ward radius plus 120 m, and 120 m around a bandit
                // camp without a patrol.
                var others = new List<System.Collections.Generic.KeyValuePair<Vector3, float>>();
                foreach (var c in ValheimMMO.World.Camps.All)
                    others.Add(new System.Collections.Generic.KeyValuePair<Vector3, float>(
                        c.Position, ValheimMMO.World.Camps.WardRadiusOf(c) + 120f));
                foreach (var c in ValheimMMO.Humans.BanditCamps.All)
                    if (!c.Patrol) others.Add(new System.Collections.Generic.KeyValuePair<Vector3, float>(
                        c.Center, 120f));
                Searches[k.Id] = search = new VtSiteSearch(k, new Vector3(home.X, home.Y, home.Z),
                    others, AllSpots());
                Note(string.Format("{0}: looking for road camps within {1:0} m of its home ({2})",
                    k.Name, 3200f, k.Biome));
            }
            if (!search.Done)
            {
                // Without wait, nothing is chosen until AdvanceSearch finishes the search over
                // later ticks.
                if (!wait) return;             // the tick carries the search on
                // A budget of 0 is how the waiting caller runs the search to the end in one call.
                search.Advance(0d);            // the caller waits for the whole search
            }
            Choose(k, s, search);
        }

        /// <summary>Advances the first search still running, within SearchBudgetMs.</summary>
        private static void AdvanceSearch()
        {
            // Only the first unfinished search advances, so all traders share one SearchBudgetMs
            // per tick.
            foreach (var s in Searches.Values)
                if (!s.Done)
                {
                    s.Advance(SearchBudgetMs);
                    return;
                }
        }

        private static List<Vector3> AllSpots()
        {
            var all = new List<Vector3>();
            foreach (var w in World.Traders.Values)
                foreach (var sp in w.Spots) all.Add(new Vector3(sp.X, 0f, sp.Z));
            return all;
        }

        private static void Choose(VanillaTraderKind k, VtState s, VtSiteSearch search)
        {
            // float.MaxValue stops Step from calling PickRoadCamps again for this trader in this
            // world. ServerTick clears it when the world is left.
            NextLookFor["camps:" + k.Id] = float.MaxValue;   // once per world
            var need = RoadCamps - s.Spots.Count(sp => !sp.Home);
            var all = AllSpots();

            // tier by tier, and within a tier a seeded shuffle: the same world picks the same camps
            var rnd = new System.Random(Seed(_worldKey + "|camps|" + k.Id));
            int added = 0, apart = 0, claimed = 0;
            // Lower tiers are used up before higher ones. TierNames must hold an entry for every
            // tier below TierMax.Length.
            for (int tier = 0; tier < VtSiteSearch.TierMax.Length && added < need; tier++)
            {
                var atTier = search.Good.Where(c => c.Tier == tier).ToList();
                // A Fisher-Yates shuffle driven by the seeded rnd. The tier lists must come out in
                // the same order each run for the same world to pick the same camps.
                for (int i = atTier.Count - 1; i > 0; i--)
                {
                    int j = rnd.Next(i + 1);
                    var t = atTier[i]; atTier[i] = atTier[j]; atTier[j] = t;
                }
                // on-foot candidates first within a tier
                atTier = atTier.Where(c => c.OnFoot).Concat(atTier.Where(c => !c.OnFoot)).ToList();
                foreach (var c in atTier)
                {
                    if (added >= need) break;
                    var at = new Vector3(c.X, 0f, c.Z);
                    // all covers every trader's spots plus camps added in this loop, so no two
                    // spots of any trader are closer than Apart, 350 m.
                    if (all.Any(p => Utils.DistanceXZ(p, at) < Apart)) { apart++; continue; }
                    if (PlayerBuildNear(at)) { claimed++; continue; }
                    // Numbered from the road camps already held, so site ids stay unique when
                    // camps are added in a later round.
                    int visit = s.Spots.Count(sp => !sp.Home) + 1;
                    var site = "vtrader/" + k.Id + "/" + visit;
                    s.Spots.Add(new VtSpot
                    {
                        Index = s.Spots.Count, Home = false, Site = site,
                        X = c.X, Y = c.Y, Z = c.Z, Yaw = (rnd.Next(0, 16)) * 22.5f,
                        IconX = c.X, IconY = c.Y, IconZ = c.Z
                    });
                    all.Add(at);
                    added++;
                    Note(string.Format("{0}: road camp {1} at ({2:0}, {3:0}), {4:0} m from home ({5}{6})",
                        k.Name, site, c.X, c.Z, c.D, TierNames[tier], c.OnFoot ? ", on foot" : ", across water"));
                }
            }
            search.Rejected[13] = apart;
            search.Rejected[12] = claimed;
            Note(k.Name + ": road camp search: " + search.Summary());
            var roadCount = s.Spots.Count(sp => !sp.Home);
            if (roadCount == 0)
                Note(string.Format("{0}: no road camp fits within {1:0} m of its home in this world: it stays at home",
                    k.Name, 3200f));
            else if (added < need)
                Note(string.Format(
                    "{0}: only {1} road camp(s) fit within {2:0} m of its home", k.Name, roadCount,
                    3200f));
            if (added == 0) return;
            // Index must equal list position. Zdo sets Current from Index, and Describe passes
            // Index to StrollCount.
            for (int i = 0; i < s.Spots.Count; i++) s.Spots[i].Index = i;
            _dirty = true;
            // The clients' site list is rebuilt only when camps were added.
            PublishSites(World);
            Note(k.Name + ": road camps " + string.Join(", ", s.Spots.Where(sp => !sp.Home)
                .Select(sp => string.Format("{0} ({1:0}, {2:0})", sp.Site, sp.X, sp.Z)).ToArray()));
        }

        /// <summary>A player's own build object within the observation radius of a spot. The
        /// creator ZDO var is how piece placement records who built it.</summary>
        private static bool PlayerBuildNear(Vector3 at)
        {
            Found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(1), Found, null);
            foreach (var z in Found)
                if (z.GetLong(ZDOVars.s_creator, 0L) != 0L && Utils.DistanceXZ(z.GetPosition(), at) < ObserveRange)
                    return true;
            return false;
        }

        // ----- the road camps, where everyone can see them -----

        /// <summary>Rebuilds the road-camp list from the world's traders and sends it to all
        /// peers.</summary>
        private static void PublishSites(WorldStore w)
        {
            var all = new List<VanillaTraderSites.Site>();
            foreach (var k in VanillaTraderKinds.All)
            {
                VtState s;
                if (!w.Traders.TryGetValue(k.Id, out s)) continue;
                foreach (var sp in s.Spots)
                    if (!sp.Home) all.Add(new VanillaTraderSites.Site
                    {
                        Id = sp.Site, Kind = k.Id, X = sp.X, Z = sp.Z, Yaw = sp.Yaw
                    });
            }
            VanillaTraderSites.Set(all);
            if (ZRoutedRpc.instance != null && IsServer)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, SitesRpc,
                    new object[] { JsonConvert.SerializeObject(all) });
        }

        private static void RPC_SitesRequest(long sender)
        {
            // Only the server answers, and only to the peer that asked.
            if (!IsServer) return;   // the request is answered by the server only
            var json = JsonConvert.SerializeObject(VanillaTraderSites.List);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, SitesRpc, new object[] { json });
        }

        /// <summary>Re-sends the zone's location icons. SendLocationIcons is private, so it is
        /// reached by reflection.</summary>
        private static MethodInfo _sendIcons;
        private static void SendIcons()
        {
            if (ZoneSystem.instance == null || ZRoutedRpc.instance == null) return;
            // The lookup runs once, and a missing method makes the send a no-op.
            if (_sendIcons == null)
                _sendIcons = AccessTools.Method(typeof(ZoneSystem), "SendLocationIcons");
            try { _sendIcons?.Invoke(ZoneSystem.instance, new object[] { 0L }); }
            catch (Exception e) { Plugin.Log.LogWarning("Vanilla traders: could not send the map icons: " + e.Message); }
        }

        /// <summary>
        /// Off only for a trader at home with roaming off that has been found. Then the vanilla
        /// icons are left alone.
        /// </summary>
        private static bool Managed(VtState s)
            => s.Spots.Count > 0 && (Roam == null || Roam.Value
               || !s.Spots[Mathf.Clamp(s.Current, 0, s.Spots.Count - 1)].Home || !s.Discovered);

        /// <summary>The traders' icons at THEIR current spot: the vanilla icon of the kind is
        /// removed, and put back at the current spot once the trader has been found there.</summary>
        [HarmonyPatch(typeof(ZoneSystem), "GetLocationIcons")]
        [HarmonyPostfix]
        private static void ZoneSystem_GetLocationIcons(Dictionary<Vector3, string> icons)
        {
            try
            {
                // The postfix never loads state itself. Before the first tick it leaves the icons
                // untouched.
                if (!IsServer || _store == null || _worldKey == null || icons == null) return;
                WorldStore w;
                if (!_store.Worlds.TryGetValue(_worldKey, out w)) return;
                foreach (var k in VanillaTraderKinds.All)
                {
                    VtState s;
                    if (w.Traders.TryGetValue(k.Id, out s) && Managed(s))
                    {
                        // Keys are copied first, since a dictionary cannot be changed while it is
                        // being enumerated.
                        foreach (var pos in icons.Where(kv => kv.Value == k.Location).Select(kv => kv.Key).ToList())
                            icons.Remove(pos);
                        // a not-yet-found trader has no icon at all
                        if (!s.Discovered) continue;
                        var sp = s.Spots[Mathf.Clamp(s.Current, 0, s.Spots.Count - 1)];
                        // The icon goes at the location's point, or the road camp centre, not at
                        // the object.
                        icons[new Vector3(sp.IconX, sp.IconY, sp.IconZ)] = k.Location;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Vanilla traders: icons: " + e.Message); }
        }

        /// <summary>What the server holds in one read: every state, where the object is, where its
        /// post is, and the last log lines.</summary>
        public static object Describe(string id)
        {
            if (!IsServer) throw new InvalidOperationException("server only");
            long now = Now;
            var reply = new
            {
                Roam = Roam?.Value ?? true, Wander = Wander?.Value ?? true,
                RelocateHoursMin = RelocateHoursMin?.Value, RelocateHoursMax = RelocateHoursMax?.Value,
                World = _worldKey, ExtraSites = VanillaTraderSites.List.Count,
                Log = Log.Skip(Math.Max(0, Log.Count - 20)).ToArray(),
                Traders = VanillaTraderKinds.All.Where(k => id == null || k.Id == id).Select(k =>
            {
                var s = StateOf(k);
                var zdo = s.Spots.Count > 0 ? Zdo(k, s) : null;   // looks for the object like any tick
                var at = zdo?.GetPosition() ?? Vector3.zero;
                var traders = new Dictionary<Vector3, string>();
                // This calls the patched method, so the result already has this postfix applied.
                ZoneSystem.instance.GetLocationIcons(traders);    // as the server lists them, after the postfix
                var sp = s.Spots.Count > 0 ? s.Spots[Mathf.Clamp(s.Current, 0, s.Spots.Count - 1)] : null;
                float keel; bool keelSnap;
                var post = sp != null ? Post(k, s, s.Current, s.Wander, out keel, out keelSnap) : Vector3.zero;
                VtSiteSearch search;
                return new
                {
                    Id = k.Id, Name = k.Name, Prefab = k.Prefab, Location = k.Location,
                    Placed = s.Spots.Count > 0,
                    ActiveKey = zdo == null ? null : Key(zdo.m_uid),
                    X = Math.Round(at.x, 2), Y = Math.Round(at.y, 2), Z = Math.Round(at.z, 2),
                    Yaw = zdo == null ? 0.0 : Math.Round(zdo.GetRotation().eulerAngles.y, 1),
                    Owner = zdo?.GetOwner() ?? 0L, Snap = zdo?.GetInt(KeySnap, 0) ?? 0,
                    Current = s.Current, Previous = s.Previous, Wander = s.Wander,
                    StrollCount = sp != null ? StrollCount(k, s, s.Current) : 0,
                    PostX = Math.Round(post.x, 2), PostZ = Math.Round(post.z, 2),
                    DistHome = Math.Round(Utils.DistanceXZ(at, post), 2),
                    DistFromSpot = sp == null ? -1 : Math.Round(Utils.DistanceXZ(at,
                        new Vector3(sp.X, 0f, sp.Z)), 2),
                    PlayerNear = zdo == null ? -1 : Math.Round(Mathf.Min(Nearest(PlayerPositions(), at), 99999f), 1),
                    Discovered = s.Discovered, Moves = s.Moves, Wanders = s.Wanders,
                    NextMoveIn = s.NextMove - now, NextWanderIn = s.NextWander - now,
                    Hidden = s.Hidden.ToArray(), Mark = s.Mark,
                    RoadCamps = s.Spots.Count(x => !x.Home),
                    Search = Searches.TryGetValue(k.Id, out search) ? search.Describe() : null,
                    SitesList = s.Spots.Select(spot => new
                    {
                        Index = spot.Index, Home = spot.Home, Site = spot.Site,
                        X = Math.Round(spot.X, 1), Y = Math.Round(spot.Y, 2), Z = Math.Round(spot.Z, 1),
                        Yaw = Math.Round(spot.Yaw), IconX = Math.Round(spot.IconX, 1),
                        IconZ = Math.Round(spot.IconZ, 1), Strolls = StrollCount(k, s, spot.Index),
                        Biome = WorldGenerator.instance.GetBiome(spot.X, spot.Z).ToString()
                    }).ToArray(),
                    IconsRegistered = traders.Where(kv => kv.Value == k.Location).Select(kv =>
                        new[] { Math.Round(kv.Key.x, 1), Math.Round(kv.Key.z, 1) }).ToArray(),
                    Locations = ZoneSystem.instance.m_locationInstances.Values.Where(li =>
                        li.m_placed).Select(li => new
                        {
                            x = Math.Round(li.m_position.x, 1), z = Math.Round(li.m_position.z, 1),
                            placed = li.m_placed
                        }).ToArray(),
                };
            }).ToArray() };
            return reply;
        }

        /// <summary>Admin: move it NOW. spot is the spot to go to; polite makes it refuse while a
        /// player is near either end.</summary>
        public static string ForceRelocate(string id, int? spot, bool polite)
        {
            var k = VanillaTraderKinds.Get(id ?? "") ?? throw new ArgumentException("id: haldor, hildir or bogwitch");
            var s = StateOf(k);
            if (s.Spots.Count == 0 && !ForceFind(k, s))
                return "its camp is not placed in this world yet";
            // road camps not chosen yet: finish the search now
            if (s.Spots.Count(sp => !sp.Home) < RoadCamps && !NextLookFor.ContainsKey("camps:" + k.Id))
                PickRoadCamps(k, s, wait: true);
            // look for the object again now, not after the throttle
            NextLookFor.Remove("zdo:" + k.Id);
            var zdo = Zdo(k, s);
            if (zdo == null) return "the trader's object is not in the world";
            int target = spot ?? PickNext(k, s);
            // Also catches the -1 that PickNext returns when there is no other spot.
            if (target < 0 || target >= s.Spots.Count) return string.Format("no spot {0} (it has {1})", target, s.Spots.Count);
            if (target == s.Current) return "it is there already";
            if (polite)
            {
                var players = PlayerPositions();
                float keel; bool keelSnap;
                if (Nearest(players, zdo.GetPosition()) < MoveClearRange
                    || Nearest(players, Post(k, s, target, 0, out keel, out keelSnap)) < MoveClearRange)
                    return "a player is near";
            }
            Relocate(k, s, zdo, target, Now, "forced");
            // The icons were just sent, so the pending flag is cleared to skip a second send.
            SendIcons();   // sent now: the tick need not send them again
            _iconsDirty = false;
            return null;
        }

        /// <summary>A stroll, not a spot change.</summary>
        public static string ForceWander(string id, int? stroll)
        {
            var k = VanillaTraderKinds.Get(id ?? "") ?? throw new ArgumentException("id");
            var s = StateOf(k);
            var zdo = s.Spots.Count > 0 ? Zdo(k, s) : null;
            if (zdo == null) return "not placed";
            int count = StrollCount(k, s, s.Current);
            if (count <= 1) return "this spot has no stroll points";
            int target = stroll ?? PickStroll(k, s, count);
            if (target < 0 || target >= count) return string.Format("no stroll point {0} (it has {1})", target, count);
            MoveTo(k, s, zdo, s.Current, target);
            s.Wanders++;
            s.NextWander = Now + WanderSeconds(k, s);
            _dirty = true;
            return null;
        }

        /// <summary>Admin/selftest: spoils the recorded object id, or writes the old state format.
        /// The next tick must find it again.</summary>
        public static string TestStaleIds(string id, bool oldFormat)
        {
            var k = VanillaTraderKinds.Get(id ?? "") ?? throw new ArgumentException("id");
            var s = StateOf(k);
            if (s.Spots.Count == 0) return "not placed";
            var zdo = Zdo(k, s);                       // by mark first: the id is the last resort
            if (zdo == null) return "no trader object";
            // Both parts are spoiled, so the next lookup has to find the object by its mark.
            s.ZdoUser = 1;                              // no such peer: a stale id
            s.ZdoId = 4000000000;                       // and not one that exists: a garbage ZDOID
            NextLookFor.Remove("mark:" + k.Id);
            NextLookFor.Remove("zdo:" + k.Id);
            if (oldFormat)
            {
                // the old format: id-style hidden entries and no mark, so the object is adopted
                // again by position
                s.Hidden = s.Hidden.Count > 0 ? s.Hidden.Select(h => "2:3999999999").ToList() : new List<string>();
                // The real id comes back with no mark, which takes Zdo down the path that adopts
                // and stamps by position.
                s.ZdoUser = zdo.m_uid.UserID;
                s.ZdoId = zdo.m_uid.ID;
                s.Mark = "";
            }
            _dirty = true;
            return null;
        }

        /// <summary>Admin/selftest: marks the trader found or not found now and sends the icons
        /// again, instead of waiting for a player to walk up to it.</summary>
        public static string SetDiscovered(string id, bool found)
        {
            var k = VanillaTraderKinds.Get(id ?? "") ?? throw new ArgumentException("id");
            var s = StateOf(k);
            if (s.Spots.Count == 0) return "not placed";
            s.Discovered = found;
            _dirty = true;
            SendIcons();
            return null;
        }

        /// <summary>Looks for the home camps NOW: the lookup throttle is cleared and one attempt
        /// is made.</summary>
        private static bool ForceFind(VanillaTraderKind k, VtState s)
        {
            // Clearing the throttle makes FindHomes try at once.
            NextLookFor.Remove(k.Id);
            return FindHomes(k, s);
        }
    }
}
