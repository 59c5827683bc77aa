using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server;
using ValheimMMO.Territory;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace ValheimMMO.World
{
    /// <summary>
    /// Dungeons, crypts and the like finally get fresh: hours after a location
    /// was last renewed (12 h by default, configurable, 0 = never), once a
    /// player comes near, every object that belongs to the location is removed
    /// and the location spawns again, exactly as it was when the world was made.
    ///
    /// What belongs to a location is read off the location itself: the prefabs of
    /// its networked objects and of the creatures its spawners make, plus everything
    /// inside its dungeon or interior. The objects are collected by those prefabs within
    /// the location's exterior radius. Every dungeon resets; other locations reset when
    /// named in LocationResetExtra or, with LocationResetAuto, when they hold loot.</summary>

	public static class LocationReset
	{
		const float CheckEvery = 10f;          // seconds, server
		const float NearPlayers = 250f;        // a player this close makes a location due (zone scan)
		const float KeepAway = 80f;            // a dungeon with one still inside doesn't reset; above ground, nobody this close either
		const float InteriorHeight = 1000f;    // above this, things are in a dungeon or an interior
		const float KeepNearPieces = 8f;       // a part (not a creature) this close to a player's build stays
		const int ZoneReach = 4;               // zones around a player scanned for locations

		/// <summary>How far above its proxy an interior location's inside lies.</summary>
		public const float InteriorOffset = 5000f;
		/// <summary>How close to an entrance a player inside keeps its inside from being taken apart.</summary>
		public const float EntranceInsideReach = 96f;

		static ConfigEntry<float> _hours;
		static ConfigEntry<string> _extra, _never;
		static ConfigEntry<bool> _auto;
		/// <summary>The keep-away distance in metres, for places that reason about reset locations on their own.</summary>
		public static float KeepAwayMetres { get { return KeepAway; } }

		static float _next;
		static string _world;
		static bool _dirty;
		static float _nextSave;
		/// <summary>How many parts the last reset left beside players' buildings.</summary>
		public static int LastKept;

		public static void Bind(ConfigFile config)
		{
			_hours = ServerConfig.Bind(config, "World", "LocationResetHours", 12f,
				"Dungeons and loot locations are put back as new this many hours after their last reset, when a player comes near (0 = never)");
			_extra = ServerConfig.Bind(config, "World", "LocationResetExtra",
				"GoblinCamp,WoodHouse,StoneTower,Ruin,ShipWreck,DrakeNest,TrollCave,SwampHut,SwampRuin,Greydwarf_camp,MountainGrave,Mistlands_Excavation",
				"Locations without a dungeon that reset too (name prefixes, comma separated); every dungeon resets");
			_never = ServerConfig.Bind(config, "World", "LocationResetNever", NeverDefault,
				"Locations that never reset (name prefixes): boss altars, the start temple, traders, quest locations");
			// a value that still holds an older default is upgraded
			if (_never.Value == NeverOld || _never.Value == NeverV2) _never.Value = NeverDefault;
			_fast = ServerConfig.Bind(config, "World", "LocationResetFast", FastDefault,
				"Locations that reset after LocationResetFastHours instead (name prefixes): the sources of boss-summoning items (sunken crypts, drake nests, fuling villages, the Dvergr mines, the Ashlands fortress) and Hildir's three dungeons");
			_fastHours = ServerConfig.Bind(config, "World", "LocationResetFastHours", 6f,
				"Hours between resets of the LocationResetFast locations (0 = the normal LocationResetHours); never longer than LocationResetHours");
			_auto = ServerConfig.Bind(config, "World", "LocationResetAuto", true,
				"Every location with chests, creature spawners, ore veins or pickables resets too (not only the dungeons and the LocationResetExtra names), so no cave, crypt, camp or loot site in any biome is missed");
		}

		const string NeverOld = "StartTemple,Eikthyrnir,GDKing,Bonemass,Dragonqueen,GoblinKing,Mistlands_DvergrBossEntrance,FaderLocation,Vendor,Hildir,BogWitch";
		public const string NeverV2 = "StartTemple,Eikthyrnir,GDKing,Bonemass,Dragonqueen,GoblinKing,FaderLocation,Vendor,Hildir,BogWitch";
		public const string NeverDefault = "StartTemple,Eikthyrnir,GDKing,Bonemass,Dragonqueen,GoblinKing,FaderLocation,Vendor,Hildir_camp,BogWitch";
		public const string FastDefault = "SunkenCrypt,DrakeNest,GoblinCamp,StoneTower1," +
			"Mistlands_DvergrTownEntrance,CharredFortress,Hildir_crypt,Hildir_cave,Hildir_plainsfortress";
		static ConfigEntry<string> _fast;
		static ConfigEntry<float> _fastHours;

		/// <summary>Last reset per location, by its ground position.</summary>
		static Dictionary<string, double> _lastReset = new Dictionary<string, double>();

        // Why a location won't reset, as last logged (shown by Near).
        static readonly Dictionary<string, string> Blocked = new Dictionary<string, string>();

        static readonly int ProxyPrefab = "LocationProxy".GetStableHashCode();
        static readonly int TombstonePrefab = "Player_tombstone".GetStableHashCode();
        static readonly int PlayerPrefab = "Player".GetStableHashCode();
        /// <summary>
        /// These are looked up by name and parameter types. If the game's signature differs they
        /// are null, and every Invoke on them fails.
        /// </summary>
        static readonly MethodInfo GetLocationByHash = AccessTools.Method(typeof(ZoneSystem), "GetLocation", new[] { typeof(int) });
        static readonly MethodInfo SpawnLocationMethod = AccessTools.Method(typeof(ZoneSystem), "SpawnLocation",
            new[] { typeof(ZoneSystem.ZoneLocation), typeof(int), typeof(Vector3), typeof(Quaternion),
                typeof(ZoneSystem.SpawnMode), typeof(List<GameObject>), typeof(bool) });
		static readonly Dictionary<int, HashSet<int>> OwnPrefabs = new Dictionary<int, HashSet<int>>();
        // Decorative is per prefab and fixed, memoised; RuinFound recycles its list.
        static readonly Dictionary<int, bool> DecorativeMemo = new Dictionary<int, bool>();
        static readonly List<ZDO> RuinFound = new List<ZDO>();
        static readonly Dictionary<int, float> InteriorReachMemo = new Dictionary<int, float>();
        /// <summary>How far an interior location (an inside above InteriorHeight, no dungeon) reaches sideways: its interior
        /// radius or its farthest inside part, plus KeepNearPieces. 0 = not an interior location.</summary>
        public static float InteriorReach(ZoneSystem.ZoneLocation loc)
        {
            // The memo is per location name and includes 0, because the answer is fixed by the
            // prefab.
            int id = loc.m_prefab.name.GetStableHashCode();
            float cached;
            if (InteriorReachMemo.TryGetValue(id, out cached)) return cached;
            float reach = 0f;
            var l = Asset(loc);
            if (l != null && l.m_hasInterior && Dungeon(l) == null)
            {
                reach = l.m_interiorRadius;
                var up = l.transform.position;
                foreach (var nv in l.GetComponentsInChildren<ZNetView>(true))
                {
                    Vector3 step = nv.transform.position - up;
                    // Only parts above InteriorHeight count. For example, radius 20 and a part 35
                    // m off sideways gives 35 + 8 = 43.
                    if (step.y > InteriorHeight) reach = Mathf.Max(reach, new Vector2(step.x, step.z).magnitude);
                }
                reach += KeepNearPieces;               // the walls and their surroundings, past the inner sphere
            }
            InteriorReachMemo[id] = reach;             // 0 too: non-interior locations are common
            return reach;
        }
        /// <summary>The same, for an instantiated Location (crypts, raid places).</summary>
        public static float InteriorReachOf(Location l)
        {
            if (l == null || ZoneSystem.instance == null) return 0f;
            var loc = GetLocationByHash.Invoke(ZoneSystem.instance, new object[] { Utils.GetPrefabName(l.gameObject).GetStableHashCode() }) as ZoneSystem.ZoneLocation;
            return loc != null ? InteriorReach(loc) : 0f;
        }
        static readonly Dictionary<int, bool> InteriorProxyMemo = new Dictionary<int, bool>();
        /// <summary>Whether a proxy belongs to an interior location.</summary>
        public static bool IsInteriorProxy(ZDO z)
        {
            if (z == null || z.GetPrefab() != ProxyPrefab || ZoneSystem.instance == null) return false;
            int id = z.GetInt(ZDOVars.s_location, 0);
            if (id == 0) return false;
            bool cached;
            if (InteriorProxyMemo.TryGetValue(id, out cached)) return cached;
            var loc = GetLocationByHash.Invoke(ZoneSystem.instance, new object[] { id }) as ZoneSystem.ZoneLocation;
            cached = loc != null && InteriorReach(loc) > 0f;
            InteriorProxyMemo[id] = cached;
            return cached;
        }

        static readonly Dictionary<int, bool> GroundProxyMemo = new Dictionary<int, bool>();
        /// <summary>Whether a proxy's location levels or smooths the terrain itself.</summary>
        public static bool IsGroundProxy(ZDO z)
        {
            if (z == null || z.GetPrefab() != ProxyPrefab || ZoneSystem.instance == null) return false;
            int id = z.GetInt(ZDOVars.s_location, 0);
            if (id == 0) return false;
            bool cached;
            if (GroundProxyMemo.TryGetValue(id, out cached)) return cached;
            var loc = GetLocationByHash.Invoke(ZoneSystem.instance, new object[] { id }) as ZoneSystem.ZoneLocation;
            cached = loc != null && ShapesGround(Asset(loc));
            GroundProxyMemo[id] = cached;
            return cached;
        }
        /// <summary>Whether a location's terrain modifiers shape the ground (level/smooth ones of its own, not ones on its networked objects).</summary>
        public static bool ShapesGround(Location l)
        {
            if (l == null) return false;
            foreach (var tm in l.GetComponentsInChildren<TerrainModifier>(true))
            {
                if (!tm.m_level && !tm.m_smooth) continue;
                // ones on a networked object of the location don't count
                bool player = false;
                // This walks up from the modifier to the location root. A ZNetView on the way
                // means the modifier sits on a networked object.
                for (var t = tm.transform; t != null && t != l.transform; t = t.parent)
                    if (t.GetComponent<ZNetView>() != null) { player = true; break; }
                if (!player) return true;
            }
            return false;
        }

        static readonly List<ZDO> Found = new List<ZDO>();
		static readonly HashSet<string> Seen = new HashSet<string>();
		static readonly List<FinishJob> Jobs = new List<FinishJob>();
		static readonly Dictionary<int, bool> GeneratorPrefabs = new Dictionary<int, bool>();
		static readonly object SaveLock = new object();
		static string _sweepDryKey;
		static float _sweepDryAt = -1e9f;

		/// <summary>The location behind a proxy.</summary>
		public static ZoneSystem.ZoneLocation LocationOf(ZDO proxy)
		{
			if (ZoneSystem.instance == null) return null;
			return GetLocationByHash.Invoke(ZoneSystem.instance, new object[] { proxy.GetInt(ZDOVars.s_location, 0) }) as ZoneSystem.ZoneLocation;
		}

		static bool Matches(string name, string list)
		{
			// Entries are case-insensitive name prefixes, and blank entries are ignored. "Hildir"
			// would therefore match every Hildir location, including the dungeons in the fast
			// list.
			return list.Split(',').Select(s => s.Trim()).Any(p => p.Length > 0 && name.StartsWith(p, StringComparison.OrdinalIgnoreCase));
		}

		static Location Asset(ZoneSystem.ZoneLocation loc)
		{
			if (!loc.m_prefab.IsValid) return null;
			loc.m_prefab.Load();
			if (loc.m_prefab.Asset == null) return null;
			return loc.m_prefab.Asset.GetComponent<Location>();
		}

		static DungeonGenerator Dungeon(Location l)
		{
			if (l == null) return null;
			// Falls back to a generator among the children when the field is unset.
			return l.m_generator != null ? l.m_generator : l.GetComponentInChildren<DungeonGenerator>(true);
		}

		/// <summary>Whether a location resets at all; why not when it doesn't.</summary>
		public static bool Resettable(ZoneSystem.ZoneLocation loc, out string why)
		{
			return Resettable(loc, out why, true);
		}

		public static bool Resettable(ZoneSystem.ZoneLocation loc, out string why, bool auto)
		{
			string name = loc.m_prefab.name ?? loc.m_prefabName ?? "";
			// The never list comes first, so it overrides even a dungeon.
			if (Matches(name, _never?.Value ?? "")) { why = "never resets"; return false; }
			var l = Asset(loc);
			// Every dungeon resets. The extra list and the loot test are only for locations
			// without one.
			if (Dungeon(l) != null) { why = null; return true; }
			if (Matches(name, _extra?.Value ?? "")) { why = null; return true; }
			// The auto argument lets Decorative ask without the loot test.
			if (auto && (_auto == null || _auto.Value) && LootSite(l)) { why = null; return true; }
			why = "not a dungeon or loot location";
			return false;
		}

		/// <summary>Whether a location holds chests, spawners, ore or pickables.</summary>
		public static bool LootSite(Location l)
		{
			if (l == null) return false;
			foreach (var nv in l.GetComponentsInChildren<ZNetView>(true))
			{
				if (nv.GetComponent<Container>() != null || nv.GetComponent<CreatureSpawner>() != null || nv.GetComponent<MineRock5>() != null
					|| nv.GetComponent<MineRock>() != null || nv.GetComponent<Pickable>() != null || nv.GetComponent<PickableItem>() != null
					|| nv.GetComponent<SpawnArea>() != null)
					return true;
			}
			return false;
		}

		// ---------------- main loop ----------------
		public static void Tick()
		{
			if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null || ZDOMan.instance == null) return;

			string world = ZNet.instance.GetWorldName();
			if (string.IsNullOrEmpty(world)) return;
			if (_world != world) Load(world);
			if (_dirty && Time.time >= _nextSave) Save();
			if (Jobs.Count > 0) RunJobs();

			// Jobs and saves above run every frame; the scan runs every 10 s.
			if (Time.time < _next) return;
			_next = Time.time + CheckEvery;
			if (ServerLean.Defer("locationReset")) return;

			float hours = _hours?.Value ?? 0f;
			// At 0 hours nothing new resets, but pending finish jobs and saves still run.
			if (hours <= 0f) return;
			double now = ZNet.instance.GetTimeSeconds();
			var cost = System.Diagnostics.Stopwatch.StartNew();

			// Which dungeons are close to a player: the usual zone scan, far along the ground...
			Seen.Clear();
			foreach (var peer in ZNet.instance.GetPeers())
			{
				Vector3 pos = peer.GetRefPos();
				// A player inside a dungeon or interior does not make locations due.
				if (pos.y > InteriorHeight) continue;
				Vector2s center = ZoneSystem.GetZone(pos);
				for (int dx = -ZoneReach; dx <= ZoneReach; dx++)
				for (int dz = -ZoneReach; dz <= ZoneReach; dz++)
				{
					if (!ZoneSystem.instance.m_locationInstances.TryGetValue(new Vector2s(center.x + dx, center.y + dz), out var instance)) continue;
					if (!instance.m_placed || instance.m_location == null) continue;
					if (Utils.DistanceXZ(instance.m_position, pos) >= NearPlayers) continue;

					string key = Key(instance.m_position);
					// Seen keeps a location that is near several players from being checked twice
					// in one sweep.
					if (!Seen.Add(key) || !ResettableCached(instance.m_location)) continue;
					// On first sight a location only gets a timestamp, so it waits a full interval
					// from that moment and never resets the first time a player comes near.
					if (!_lastReset.TryGetValue(key, out double last)) { _lastReset[key] = now; _dirty = true; continue; }
					// A stored time later than the world clock (for example, an older save with
					// the same world name) is pulled back to now. Otherwise the location would
					// wait until the clock caught up.
					if (last > now) { _lastReset[key] = now; _dirty = true; continue; }
					// For example, 12 hours is 43200 s. A location in the fast group with 6 hours
					// is due after 21600 s.
					if (now - last < HoursFor(instance.m_location.m_prefab.name ?? "") * 3600.0) continue;

					// ...then the proxy of each of those locations.
					var proxy = ProxyAt(instance.m_position);
					if (proxy == null) continue;
					var r = Reset(proxy, force: false, out int removed);
					if (r == null) Plugin.Log.LogInfo($"Location reset: {instance.m_location.m_prefab.name} at {key} ({removed} objects renewed" + (LastKept > 0 ? $", {LastKept} left as they were beside players' buildings" : "") + ")");
					else if (!Blocked.TryGetValue(key, out var prev) || prev != r) { Blocked[key] = r; Plugin.Log.LogInfo($"Location reset: {instance.m_location.m_prefab.name} at {key} is due but waits: {r}"); }		// only on a change, not every sweep
				}
			}
			ServerPerf.Add("locationReset", cost);
		}
		// Resettable per location, memoised; cleared when the extra or never list changes.
        static readonly Dictionary<ZoneSystem.ZoneLocation, bool> ResettableMemo = new Dictionary<ZoneSystem.ZoneLocation, bool>();
        static bool ResettableCached(ZoneSystem.ZoneLocation loc)
        {
            // Keys both lists and the auto setting: a changed policy mustn't ride a stale answer.
            string policy = _extra?.Value + "|" + _never?.Value + "|" + _auto?.Value;
            if (policy != _memoFor) { _memoFor = policy; ResettableMemo.Clear(); }
            if (!ResettableMemo.TryGetValue(loc, out bool r)) ResettableMemo[loc] = r = Resettable(loc, out _);
            return r;
        }
        static string _memoFor;
		/// <summary>Hours for one location, by name: a fast-group name (boss-source locations, Hildir's dungeons) resets on its own
		/// shorter timer, everything else on LocationResetHours.</summary>
		public static float HoursFor(string locationName)
		{
			float hours = _hours?.Value ?? 0f;
			float fast = _fastHours?.Value ?? 0f;
			// The fast timer applies only when both timers are on and the fast one is shorter.
			// With 12 and 6 a fast location gets 6. With 12 and 20, or fast at 0, it gets 12.
			if (hours <= 0f || fast <= 0f || fast >= hours || string.IsNullOrEmpty(locationName)) return hours;
			return !Matches(locationName, _fast?.Value ?? "") ? hours : fast;
		}

		static ZDO ProxyAt(Vector3 position)
		{
			Found.Clear();
			// A proxy within 2 m sideways of the instance position counts as that location's.
			ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), new SimulationDistance(1, 0), Found);
			foreach (var z in Found)
				if (z.GetPrefab() == ProxyPrefab && Utils.DistanceXZ(z.GetPosition(), position) < 2f)
					return z;
			return null;
		}

		// ---------------- renewing ----------------
		/// <summary>Renews the location behind a proxy: removes its objects, spawns it again. Returns the reason when it won't,
		/// null when it did.</summary>
		public static string Reset(ZDO proxy, bool force, out int removed)
		{
			removed = 0;
			var scan = Collect(proxy);
			if (scan.Problem != null) return scan.Problem;
			// Order matters for which reason gets reported: wards, then players, then what the
			// scan found.
			if (WardTerrain.AnyProtectedCircle(scan.Position, scan.Radius))
				return "a player's ward covers part of it (terrain inside a ward is never reset)";
			foreach (var peer in ZNet.instance.GetPeers())
			{
				Vector3 pos = peer.GetRefPos();
				if (scan.Inside(pos)) return "a player is inside";
				// Players above ground block the reset out to the radius plus 80 m. Players inside
				// are judged by scan.Inside.
				if (pos.y < InteriorHeight && Utils.DistanceXZ(pos, scan.Position) < scan.Radius + KeepAway) return "a player is close by";
			}
			if (scan.Blocked != null) return scan.Blocked;

			// the creatures a spawner made go with it, unless they are parts of their own
			foreach (var part in scan.Parts)
			{
				ZDOID id = part.Zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
				var creature = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
				// Tamed creatures stay. A creature that is already a part is left for the parts
				// loop, so it is not destroyed twice.
				if (creature != null && !creature.GetBool(ZDOVars.s_tamed, false) && !scan.Parts.Any(p => p.Zdo == creature))
					Destroy(creature);
			}

			// what is there before the new location spawns, so the finish passes only look at the new objects
			var before = new HashSet<ZDOID>();
			Found.Clear();
			ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(scan.Position), new SimulationDistance(1, 0), Found);
			foreach (var z in Found) before.Add(z.m_uid);

			foreach (var part in scan.Parts) Destroy(part.Zdo);
			// The proxy's seed and rotation are read before it goes: a destroyed ZDO keeps no values.
			var respawn = new object[] { scan.Location, proxy.GetInt(ZDOVars.s_seed, 0), scan.Position,
				proxy.GetRotation(), ZoneSystem.SpawnMode.Full, null, false };
			Destroy(proxy);
			removed = scan.Parts.Count;
			LastKept = scan.Kept;
			SpawnLocationMethod.Invoke(ZoneSystem.instance, respawn);
			_lastReset[Key(scan.Position)] = ZNet.instance.GetTimeSeconds();
			Blocked.Remove(Key(scan.Position));
			_dirty = true;
			// Finish runs about 5 s, 35 s and 125 s after the reset (three passes, spaced 5, 30
			// and 90 s), so objects that arrive late are still caught.
			Jobs.Add(new FinishJob { Position = scan.Position, Radius = scan.Radius, Before = before, Pieces = scan.PlayerPieces,
				Name = scan.Location.m_prefab.name, Passes = 3, At = Time.time + 5f });
			return null;
		}

		static void RunJobs()
		{
			// The loop runs backwards so RemoveAt doesn't skip the next job.
			for (int i = Jobs.Count - 1; i >= 0; i--)
			{
				var job = Jobs[i];
				if (Time.time < job.At) continue;
				Finish(job);
				// After the first pass Passes is 2 (next pass in 30 s), after the second it is 1
				// (in 90 s), and after the third the job ends.
				if (--job.Passes <= 0)
				{
					Jobs.RemoveAt(i);
					if (job.Twins + job.Grounds > 0)
						Plugin.Log.LogInfo($"Location reset: {job.Name} at {Key(job.Position)}: {job.Twins} copies beside players' buildings removed, ground put back at {job.Grounds} ore nodes");
				}
				else job.At = Time.time + (job.Passes == 2 ? 30f : 90f);
			}
		}

		/// <summary>A pass after a reset: new copies beside players' buildings go, and the ground under new ore nodes is put back.</summary>
		static void Finish(FinishJob job)
		{
			if (ZDOMan.instance == null) return;
			var found = new List<ZDO>();
			ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(job.Position), new SimulationDistance(1, 0), found);
			var ore = ResourceRefresh.OreSet();
			// This caps terrain restores at 6 per pass, and at most 18 for one reset.
			int grounds = 6;	// ground restores per pass
			foreach (var z in found.ToList())
			{
				// Done keeps an object from being handled again in later passes. Objects in Before
				// were there before the spawn and are never touched.
				if (z == null || !z.IsValid() || job.Before.Contains(z.m_uid) || !job.Done.Add(z.m_uid)) continue;
				Vector3 p = z.GetPosition();
				int prefab = z.GetPrefab();
				if (z.GetLong(ZDOVars.s_creator, 0L) != 0L || prefab == ProxyPrefab) continue;
				var go = ZNetScene.instance.GetPrefab(prefab);
				// A new non-creature object within 8 m of a player's piece duplicates a part that
				// Collect kept beside that build, so the new copy goes.
				if (p.y < InteriorHeight && job.Pieces.Count > 0 && go != null && go.GetComponent<Character>() == null
					&& Utils.DistanceXZ(p, job.Position) < job.Radius && job.Pieces.Any(q => Utils.DistanceXZ(q, p) < KeepNearPieces))
				{
					Destroy(z);
					job.Twins++;
				}
				else if (ore.Contains(prefab) && grounds > 0)
				{
					// The scale is taken as at least 1, so a shrunken node still gets its full
					// footprint restored.
					float footprint = ResourceRefresh.FootprintOf(prefab, Mathf.Max(z.GetVec3(ZDOVars.s_scaleHash, Vector3.one).x, 1f));
					if (ResourceRefresh.GuardGround(p, footprint, found) == null)
					{
						var edits = TerrainRestore.Reset(p, footprint);
						grounds--;
						if (edits.Height + edits.Paint > 0)
						{
							job.Grounds++;
							Plugin.Log.LogInfo($"Location reset: {job.Name}: ground put back round {go?.name} at {p.x:0},{p.z:0} ({edits})");
						}
					}
					else job.Done.Remove(z.m_uid);	// try again on the next pass
				}
				else if (ore.Contains(prefab)) job.Done.Remove(z.m_uid);	// over this pass's cap: try again on the next pass
			}
		}

		/// <summary>What a reset of the location behind a proxy would remove, and what stands in its way.</summary>
		public static Scan Collect(ZDO proxy)
		{
			var scan = new Scan { Position = proxy.GetPosition() };
			var loc = scan.Location = LocationOf(proxy);
			if (loc == null) { scan.Problem = "unknown location"; return scan; }
			if (!Resettable(loc, out var why)) { scan.Problem = why; return scan; }
			var l = Asset(loc);
			Vector3 pos = scan.Position;
			if (!ZoneSystem.instance.IsZoneLoaded(pos)) { scan.Problem = "its zone isn't loaded"; return scan; }
			// The radius is never below 10 m, even when both exterior radii are 0.
			float radius = scan.Radius = Mathf.Max(loc.m_exteriorRadius, l != null ? l.m_exteriorRadius : 0f, 10f);
			Found.Clear();
			ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0), Found);

			var dungeon = Dungeon(l);
			if (dungeon != null)
			{
				// inside: nearer to this dungeon's generator than to any other one
				int gen = Utils.GetPrefabName(dungeon.gameObject).GetStableHashCode();
				// Several dungeons can lie in one search area. The one nearest this proxy sideways
				// is taken as this location's.
				var generator = Found.Where(z => z.GetPrefab() == gen && z.GetPosition().y > InteriorHeight)
					.OrderBy(z => Utils.DistanceXZ(z.GetPosition(), pos)).FirstOrDefault();
				if (generator == null) { scan.Problem = "its dungeon isn't loaded"; return scan; }
				Vector3 g = generator.GetPosition();
				// For example, a zone size of 64 gives 64 * 0.75 + 10 = 58 m.
				float interior = Mathf.Max(dungeon.m_zoneSize.x, dungeon.m_zoneSize.z) * 0.75f + 10f;
				var others = Found.Where(z => z != generator && z.GetPosition().y > InteriorHeight && IsGenerator(z))
					.Select(z => z.GetPosition()).ToList();
				// Inside means above InteriorHeight, within 300 m vertically of the generator,
				// within that reach, and nearer this generator than any other. Neighbouring
				// dungeons therefore split the space between them.
				scan.Inside = p => p.y > InteriorHeight && Mathf.Abs(p.y - g.y) < 300f && Utils.DistanceXZ(p, g) < interior
					&& others.All(o => Utils.DistanceXZ(p, o) > Utils.DistanceXZ(p, g));
			}

			var own = Own(loc);
			float reach = dungeon == null ? InteriorReach(loc) : 0f;
			bool cave = reach > 0f;
			if (cave)
			{
				// inside: above the proxy, nearer to it than to any other proxy or dungeon
				float iy = pos.y + InteriorOffset;
				var others = Found.Where(z => z != proxy && (z.GetPrefab() == ProxyPrefab || z.GetPosition().y > InteriorHeight && IsGenerator(z)))
					.Select(z => z.GetPosition()).ToList();
				scan.Inside = p => p.y > InteriorHeight && Mathf.Abs(p.y - iy) < 300f && Utils.DistanceXZ(p, pos) < reach
					&& others.All(o => Utils.DistanceXZ(p, o) > Utils.DistanceXZ(p, pos));
			}

			foreach (var z in Found)
			{
				if (z == proxy) continue;
				Vector3 p = z.GetPosition();
				bool inside = scan.Inside(p);
				// Outside the inside, only objects on the ground within the radius count.
				if (!inside && !(p.y < InteriorHeight && Utils.DistanceXZ(p, pos) < radius)) continue;
				int prefab = z.GetPrefab();
				if (prefab == PlayerPrefab) continue;
				// A tombstone blocks the reset, but the scan carries on so the parts and player
				// pieces are still collected.
				if (prefab == TombstonePrefab) { scan.Blocked = "a tombstone lies there"; continue; }
				// Anything with a creator was built by a player. Inside, it blocks the reset.
				// Outside, its position protects nearby parts.
				if (z.GetLong(ZDOVars.s_creator, 0L) != 0L)
				{
					if (inside) scan.Blocked = "players have built inside";
					else scan.PlayerPieces.Add(p);
					continue;
				}
				// Inside a cave interior only the location's own prefabs go. Inside a dungeon
				// everything unbuilt goes.
				if (inside && cave && !own.Contains(prefab)) continue;
				var go = ZNetScene.instance.GetPrefab(prefab);
				// Items stay when they were crafted or placed as pieces. On the ground, items that
				// are not the location's own prefabs also stay.
				if (go != null && go.GetComponent<ItemDrop>() != null
					&& (z.GetLong(ZDOVars.s_crafterID, 0L) != 0L || z.GetBool(ZDOVars.s_piece, false) || !inside && !own.Contains(prefab)))
					continue;
				if (z.GetBool(ZDOVars.s_tamed, false)) continue;
				bool creature = go != null && go.GetComponent<Character>() != null;
				// Outside, anything of the location's own prefabs goes, and so does any untamed
				// creature within the radius.
				if (inside || own.Contains(prefab) || creature)
					scan.Parts.Add(new Part { Zdo = z, Prefab = go != null ? go.name : prefab.ToString(), Inside = inside, Creature = creature,
						Ambient = go != null && go.GetComponent<RandomFlyingBird>() != null });
			}
			scan.HasInterior = dungeon != null || cave;

			if (scan.PlayerPieces.Count > 0)
			{
				int before = scan.Parts.Count;
				// Parts on the ground within 8 m of a player piece are kept. Creatures and inside
				// parts go regardless.
				scan.Parts.RemoveAll(part => !part.Inside && !part.Creature
					&& scan.PlayerPieces.Any(q => Utils.DistanceXZ(q, part.Zdo.GetPosition()) < KeepNearPieces));
				scan.Kept = before - scan.Parts.Count;
			}
			return scan;
		}

		static bool IsGenerator(ZDO z)
		{
			int prefab = z.GetPrefab();
			if (!GeneratorPrefabs.TryGetValue(prefab, out bool generator))
			{
				var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
				// The result is memoised per prefab, negatives included. Without a scene the
				// prefab counts as no generator.
				GeneratorPrefabs[prefab] = generator = go != null && go.GetComponent<DungeonGenerator>() != null;
			}
			return generator;
		}

		/// <summary>Removes up to count of a location's lasting parts (no creatures, birds or dungeon rooms), for trying out a reset.</summary>
		public static string[] Damage(ZDO proxy, int count)
		{
			var scan = Collect(proxy);
			// Unlike Reset, this ignores players nearby and scan.Blocked.
			if (scan.Problem != null) throw new InvalidOperationException(scan.Problem);
			// Dungeon rooms (DG_ prefabs), creatures and ambient birds are spared. Ordering by ID
			// makes repeated calls pick the same parts.
			var picked = scan.Parts.Where(p => !p.Creature && !p.Ambient && !p.Prefab.StartsWith("DG_"))
				.OrderBy(p => p.Zdo.m_uid.ID).Take(count).ToList();
			foreach (var part in picked) Destroy(part.Zdo);
			return picked.Select(p => p.Prefab).ToArray();
		}

		/// <summary>
		/// A loaded object is destroyed through its instance after taking ownership. An unloaded
		/// one is handed to this session first, so DestroyZDO acts on it.
		/// </summary>
		static void Destroy(ZDO z)
		{
			var nv = ZNetScene.instance.FindInstance(z);
			if (nv != null && nv.IsValid())
			{
				nv.ClaimOwnership();
				ZNetScene.instance.Destroy(nv.gameObject);
				return;
			}
			// Ownership goes to this session before the ZDO is destroyed.
			z.SetOwner(ZDOMan.GetSessionID());
			ZDOMan.instance.DestroyZDO(z);
		}

        /// <summary>Whether a location is only decoration: no landmark, nothing to reset, and nothing on it a player
		/// could use up or wake.</summary>
		public static bool Decorative(ZoneSystem.ZoneLocation loc)
		{
			if (loc == null) return false;
			int hash = (loc.m_prefab.name ?? loc.m_prefabName ?? "").GetStableHashCode();
			if (DecorativeMemo.TryGetValue(hash, out bool cached)) return cached;
			// decorative: not a landmark, and nothing on it that a world could use up or wake
			bool d = false;
			// This compares against the exact text Resettable returns. Rewording that message
			// changes which locations count as decorative.
			if (!loc.m_iconAlways && !loc.m_iconPlaced && !loc.m_unique && !Resettable(loc, out var why, auto: false) && why != "never resets")
			{
				var l = Asset(loc);
				d = l != null && !l.m_hasInterior && Dungeon(l) == null
					&& l.GetComponentInChildren<Container>(true) == null && l.GetComponentInChildren<Vegvisir>(true) == null && l.GetComponentInChildren<RuneStone>(true) == null
					&& l.GetComponentInChildren<OfferingBowl>(true) == null && l.GetComponentInChildren<BossStone>(true) == null && l.GetComponentInChildren<ItemStand>(true) == null
					&& l.GetComponentInChildren<Door>(true) == null && l.GetComponentInChildren<Teleport>(true) == null
					&& l.GetComponentInChildren<Trader>(true) == null && l.GetComponentInChildren<SpawnArea>(true) == null;
			}
			DecorativeMemo[hash] = d;
			return d;
		}

		/// <summary>A location's key: its ground position in whole metres.</summary>
		public static string Key(Vector3 p) { return $"{Mathf.RoundToInt(p.x)},{Mathf.RoundToInt(p.z)}"; }

		/// <summary>A location's own prefabs: its networked objects and the creatures of its spawners.</summary>
		public static HashSet<int> Own(ZoneSystem.ZoneLocation loc)
		{
			int id = loc.m_prefab.name.GetStableHashCode();
			if (OwnPrefabs.TryGetValue(id, out var cached)) return cached;
			var own = new HashSet<int>();
			var l = Asset(loc);
			if (l != null)
			{
				foreach (var nv in l.GetComponentsInChildren<ZNetView>(true))
					own.Add(Utils.GetPrefabName(nv.gameObject).GetStableHashCode());
				foreach (var spawner in l.GetComponentsInChildren<CreatureSpawner>(true))
					if (spawner.m_creaturePrefab != null) own.Add(Utils.GetPrefabName(spawner.m_creaturePrefab).GetStableHashCode());
			}
			// Cached per location name for the whole session, since the prefab's content is fixed.
			OwnPrefabs[id] = own;
			return own;
		}

		/// <summary>The parts of a location without a dungeon or interior: its own objects on the ground, none built or crafted
		/// by players and no creatures.</summary>
		public static List<ZDO> RuinParts(ZDO proxy) { return Parts(proxy, entrance: false); }
		/// <summary>The parts of a dungeon or interior location: its own objects on the ground and, unless a player is inside,
		/// what lies inside near the entrance.</summary>
		public static List<ZDO> EntranceParts(ZDO proxy) { return Parts(proxy, entrance: true); }
		static List<ZDO> Parts(ZDO proxy, bool entrance)
		{
			var loc = LocationOf(proxy);
			if (loc == null || Matches(loc.m_prefab.name ?? loc.m_prefabName ?? "", _never?.Value ?? "")) return null;
			var l = Asset(loc);
			if (l == null) return null;
			// A location is handled only by the matching call: entrance for dungeons and
			// interiors, the ruin call for everything else. A mismatch gives null.
			if ((Dungeon(l) != null || InteriorReach(loc) > 0f || l.m_hasInterior) != entrance) return null;
			// a player inside, near the entrance's column, keeps it whole
			Vector3 at = proxy.GetPosition();
			// Any player above InteriorHeight within 96 m sideways of the proxy makes the whole
			// call return null.
			if (entrance && ZNet.instance.GetPeers().Any(peer => peer.GetRefPos().y > InteriorHeight &&
				Utils.DistanceXZ(peer.GetRefPos(), at) < EntranceInsideReach)) return null;
			var own = Own(loc);
			Vector3 pos = proxy.GetPosition();
			float radius = Mathf.Max(loc.m_exteriorRadius, l.m_exteriorRadius, 10f);
			var parts = new List<ZDO>();
			RuinFound.Clear();
			ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0), RuinFound);
			foreach (var z in RuinFound)
			{
				Vector3 p = z.GetPosition();
				if (z == proxy || p.y > InteriorHeight || Utils.DistanceXZ(p, pos) >= radius) continue;
				if (!own.Contains(z.GetPrefab())) continue;
				if (z.GetLong(ZDOVars.s_creator, 0L) != 0L) continue;
				var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
				if (prefab == null || prefab.GetComponent<Character>() != null) continue;
				if (prefab.GetComponent<ItemDrop>() != null && z.GetLong(ZDOVars.s_crafterID, 0L) != 0L) continue;
				if (prefab.GetComponent<ItemDrop>() != null && z.GetBool(ZDOVars.s_piece, false)) continue;
				parts.Add(z);
			}
			if (entrance)
			{
				RuinFound.Clear();
				// The inside search uses a wider zone area. Zones are 64 m wide and 96 m from the
				// proxy can reach past the ring of neighbouring zones.
				ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(2, 0), RuinFound);
				foreach (var z in RuinFound)
				{
					Vector3 p = z.GetPosition();
					if (z == proxy || p.y <= InteriorHeight || Utils.DistanceXZ(p, pos) >= EntranceInsideReach) continue;
					if (z.GetLong(ZDOVars.s_creator, 0L) != 0L) continue;
					var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
					if (prefab == null || prefab.GetComponent<Player>() != null) continue;
					if (prefab.GetComponent<Tameable>() != null && z.GetBool(ZDOVars.s_tamed, false)) continue;
					if (prefab.GetComponent<ItemDrop>() != null && (z.GetLong(ZDOVars.s_crafterID, 0L) != 0L || z.GetBool(ZDOVars.s_piece, false))) continue;
					parts.Add(z);
				}
			}
			return parts;
		}

		// ---------------- state ----------------
		static string PathFor(string world)
		{
			// Characters outside letters, digits, '_' and '-' become '_'. For example, "My World!"
			// gives location_resets_My_World_.json.
			return Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "location_resets_" + Regex.Replace(world, "[^A-Za-z0-9_\\-]", "_") + ".json");
		}

		static void Load(string world)
		{
			_world = world;
			// The table and the blocked reasons are emptied before reading. A failed read leaves
			// every location seen as new, so each waits a full interval again.
			_lastReset = new Dictionary<string, double>();
			Blocked.Clear();
			try
			{
				_lastReset = AtomicFile.Load<Dictionary<string, double>>(PathFor(world), "LocationReset",
					s => JsonConvert.DeserializeObject<Dictionary<string, double>>(s)) ?? _lastReset;
			}
			catch (Exception e)
			{
				Plugin.Log.LogWarning("Location reset: could not read the state: " + e.Message);
			}
		}

		static void Save()
		{
			// _dirty is cleared before the write, so any change during it schedules another save.
			// Saves come at most every 30 s.
			_dirty = false;
			_nextSave = Time.time + 30f;
			try
			{
				string path = PathFor(_world);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				// The write runs on another thread, so it gets a copy. The lock keeps two writes
				// from overlapping on the file.
				var snapshot = new Dictionary<string, double>(_lastReset);
				Task.Run(() =>
				{
					try
					{
						lock (SaveLock) AtomicFile.WriteAllText(path, JsonConvert.SerializeObject(snapshot));
					}
					catch (Exception ex)
					{
						Plugin.Log.LogWarning("Location reset: could not save the state: " + ex.Message);
					}
				});
			}
			catch (Exception e)
			{
				Plugin.Log.LogWarning("Location reset: could not save the state: " + e.Message);
			}
		}

		// ---------------- reports and tools ----------------
		/// <summary>The location proxies within range, nearest first, with when each is due and why it waits.</summary>
		public static object Near(Vector3 at, float range)
		{
			Found.Clear();
			// The search area grows with range. For example, 120 m gives CeilToInt(1.875) + 1 = 3.
			ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(Mathf.CeilToInt(range / 64f) + 1, 0), Found);
			double now = ZNet.instance.GetTimeSeconds();
			return Found.Where(z => z.GetPrefab() == ProxyPrefab && Utils.DistanceXZ(z.GetPosition(), at) < range)
				.OrderBy(z => Utils.DistanceXZ(z.GetPosition(), at))
				.Select(z =>
				{
					var loc = LocationOf(z);
					string key = Key(z.GetPosition());
					bool resets = loc != null && Resettable(loc, out _);
					// A negative value means overdue. A stored time in the future counts as no
					// time passed, matching how Tick treats it.
					double? dueIn = resets && _lastReset.TryGetValue(key, out double last)
						? (double?)(HoursFor(loc.m_prefab.name ?? "") * 3600.0 - (now - Math.Min(last, now)))
						: null;
					string waits = Blocked.TryGetValue(key, out var reason) ? reason : null;
					return new
					{
						name = loc != null ? loc.m_prefab.name : null,
						key,
						x = z.GetPosition().x,
						z = z.GetPosition().z,
						distance = Utils.DistanceXZ(z.GetPosition(), at),
						resets,
						dueInHours = dueIn.HasValue ? (double?)Math.Round(dueIn.Value / 3600.0, 2) : null,
						waits
					};
				}).ToArray();
		}

		/// <summary>Every location of the world and whether (and why) it resets.</summary>
		public static object Audit(bool onlyUncovered)
		{
			var rows = new List<object>();
			int resetting = 0, never = 0, other = 0;
			foreach (var loc in ZoneSystem.instance.m_locations)
			{
				string name = loc.m_prefab.name ?? loc.m_prefabName ?? "";
				bool resets = Resettable(loc, out var why);
				var l = Asset(loc);
				string kind = !resets ? why
					: Dungeon(l) != null ? "dungeon"
					: InteriorReach(loc) > 0f ? "cave inside"
					: Matches(name, _extra?.Value ?? "") ? "extra list"
					: "loot site";
				if (resets) resetting++;
				else if (why == "never resets") never++;
				else other++;
				if (onlyUncovered && resets) continue;
				rows.Add(new
				{
					name,
					biome = loc.m_biome.ToString(),
					resets,
					kind,
					interior = l != null && l.m_hasInterior,
					radius = loc.m_exteriorRadius,
					ore = l != null && l.GetComponentsInChildren<ZNetView>(true).Any(nv => nv.GetComponent<MineRock5>() != null || nv.GetComponent<MineRock>() != null)
				});
			}
			return new
			{
				total = ZoneSystem.instance.m_locations.Count,
				resetting,
				never,
				other,
				locations = rows.OrderBy(r => r.GetType().GetProperty("name").GetValue(r).ToString()).ToArray()
			};
		}

		/// <summary>The nearest location proxy within range, or null.</summary>
		public static ZDO NearestProxy(Vector3 at, float range = 120f)
		{
			Found.Clear();
			ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(Mathf.CeilToInt(range / 64f) + 1, 0), Found);
			return Found.Where(z => z.GetPrefab() == ProxyPrefab && Utils.DistanceXZ(z.GetPosition(), at) < range)
				.OrderBy(z => Utils.DistanceXZ(z.GetPosition(), at)).FirstOrDefault();
		}

		/// <summary>Removes the wild creatures of every location whose name starts with prefix: the ones its spawners made and,
		/// with loose, its creatures standing within radius. markDue makes the locations due for a reset. With strict a real run
		/// needs a dry run with the same options from the last 24 hours, and locations with player builds near are skipped.</summary>
		public static object Sweep(string prefix, bool dryRun, bool loose, float radius, bool markDue, bool strict = false, bool force = false)
		{
			if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null || ZDOMan.instance == null)
				throw new InvalidOperationException("server only");
			string options = $"{prefix}|{loose}|{radius:0}|{markDue}";
			// The dry run must use the same options string and be under 86400 s old. The string
			// carries the radius before clamping, rounded to whole metres.
			if (strict && !dryRun && (_sweepDryKey != options || Time.realtimeSinceStartup - _sweepDryAt > 86400f))
			{
				SaveIntegrity.AuditTool("location_sweep", prefix, "refused", "no dry run with these options in the last 24 h", false);
				throw new InvalidOperationException("run {dryRun: true} first with the same prefix, loose, radius and markDue: a real sweep needs a dry run from the last 24 hours");
			}
			int builtNear = 0, blocks = 0;
			if (string.IsNullOrEmpty(prefix)) throw new ArgumentException("prefix");
			// The radius is clamped only after the options string is built, so 3 and 4 match
			// differently even though both clamp to 5.
			radius = Mathf.Clamp(radius, 5f, 100f);
			double now = ZNet.instance.GetTimeSeconds();
			float hours = _hours?.Value ?? 12f;
			int locations = 0, playersNear = 0, linked = 0, looseFound = 0, removed = 0, madeDue = 0;
			var rows = new List<SweepRow>();
			var doomed = new List<ZDO>();
			// taken spans all locations, so a creature near two matching locations is counted and
			// destroyed once.
			var taken = new HashSet<ZDOID>();
			foreach (var instance in ZoneSystem.instance.m_locationInstances.Values.ToList())
			{
				if (!instance.m_placed || instance.m_location == null) continue;
				string name = instance.m_location.m_prefab.name ?? "";
				if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
				var proxy = ProxyAt(instance.m_position);
				if (proxy == null) continue;
				locations++;
				Vector3 pos = proxy.GetPosition();
				// This distance is sideways only, so a player inside a dungeon above the location
				// also makes it skip.
				if (ZNet.instance.GetPeers().Any(peer => Utils.DistanceXZ(peer.GetRefPos(), pos) < radius + KeepAway)) { playersNear++; continue; }
				if (strict && !force)
				{
					var report = SaveIntegrity.InspectArea(pos, Mathf.Max(radius, instance.m_location.m_exteriorRadius) + 20f);
					if (report.Any)
					{
						builtNear++;
						Plugin.Log.LogWarning($"Location sweep: {name} at {pos.x:0},{pos.z:0} skipped: {report}");
						continue;
					}
				}
				var own = Own(instance.m_location);
				float reach = InteriorReach(instance.m_location);
				float outer = Mathf.Max(radius, instance.m_location.m_exteriorRadius);
				Found.Clear();
				ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0), Found);
				// a point is this location's when it lies nearer to its proxy than to any other proxy
				var others = Found.Where(z => z != proxy && z.GetPrefab() == ProxyPrefab).Select(z => z.GetPosition()).ToList();
				// The space is split by nearest proxy, so neighbouring locations don't take each
				// other's creatures.
				Func<Vector3, bool> ours = p => others.All(o => Utils.DistanceXZ(p, o) > Utils.DistanceXZ(p, pos));
				int fromSpawners = 0, loneOnes = 0;
				doomed.Clear();
				foreach (var zdo in Found)
				{
					int prefab = zdo.GetPrefab();
					if (!own.Contains(prefab)) continue;
					var go = ZNetScene.instance.GetPrefab(prefab);
					if (go == null) continue;
					Vector3 at = zdo.GetPosition();
					if (go.GetComponent<CreatureSpawner>() != null)
					{
						// Spawners above InteriorHeight count only for interior locations within
						// reach. InteriorReach is 0 for dungeon locations, so spawners up in a
						// dungeon are never counted here.
						bool within = at.y > InteriorHeight ? reach > 0f && Utils.DistanceXZ(at, pos) < reach : Utils.DistanceXZ(at, pos) < outer;
						if (!within || !ours(at)) continue;
						ZDOID id = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
						var creature = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
						if (creature != null && WildCreature(creature) && taken.Add(creature.m_uid))
						{
							doomed.Add(creature);
							fromSpawners++;
						}
					}
					else if (loose && go.GetComponent<Character>() != null && at.y < InteriorHeight && Utils.DistanceXZ(at, pos) < radius
						&& ours(at) && WildCreature(zdo) && taken.Add(zdo.m_uid))
					{
						doomed.Add(zdo);
						loneOnes++;
					}
				}
				linked += fromSpawners;
				looseFound += loneOnes;
				if (fromSpawners + loneOnes > 0) rows.Add(new SweepRow { name = name, key = Key(pos), linked = fromSpawners, loose = loneOnes });
				if (dryRun) continue;
				foreach (var zdo in doomed)
				{
					Destroy(zdo);
					removed++;
				}
				if (doomed.Count > 0) blocks += SaveIntegrity.MarkArea(pos, Mathf.Max(radius, instance.m_location.m_exteriorRadius));
				if (markDue && hours > 0f)
				{
					// One second past the interval makes the location due on the next check. For
					// example, with 12 hours the time is set 43201 s back.
					_lastReset[Key(pos)] = now - hours * 3600.0 - 1.0;
					_dirty = true;
					madeDue++;
				}
			}
			if (!dryRun)
				Plugin.Log.LogWarning($"Location sweep ({prefix}): removed {removed} creatures at {locations - playersNear - builtNear} locations ({linked} from their spawners, {looseFound} loose), {madeDue} made due, {playersNear} skipped (players near)");
			if (dryRun)
			{
				_sweepDryKey = options;
				_sweepDryAt = Time.realtimeSinceStartup;
			}
			bool saving = false;
			// A save is started only after a real run that removed something.
			if (!dryRun && removed > 0) saving = SaveIntegrity.SaveNow();
			// Every real run is audited; dry runs are audited only when strict.
			if (strict || !dryRun)
				SaveIntegrity.AuditTool("location_sweep", prefix, dryRun ? "dry run" : "run",
					$"{locations} locations, {linked + looseFound} creatures{(dryRun ? " found" : " removed " + removed)}, {builtNear} locations skipped (player builds near), {playersNear} skipped (players near), {blocks} blocks marked{(saving ? ", save started" : "")}",
					true);
			return new
			{
				prefix,
				dryRun,
				loose,
				radius,
				locations,
				playersNear,
				builtNear,
				blocks,
				linked,
				looseFound,
				removed,
				madeDue,
				rows = rows.OrderByDescending(r => r.linked + r.loose).Take(30).ToArray()
			};
		}

		/// <summary>Whether an object is loot: a container, a pickable or an item.</summary>
		public static bool IsLoot(ZDO z)
		{
			var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
			// Containers are looked for on children too; the other components only on the prefab
			// root.
			return go != null && (go.GetComponentInChildren<Container>() != null || go.GetComponent<Pickable>() != null
				|| go.GetComponent<PickableItem>() != null || go.GetComponent<ItemDrop>() != null);
		}

		static bool WildCreature(ZDO z)
		{
			int prefab = z.GetPrefab();
			if (prefab == PlayerPrefab || z.GetBool(ZDOVars.s_tamed, false)) return false;
			var go = ZNetScene.instance.GetPrefab(prefab);
			if (go == null || go.GetComponent<Character>() == null || go.GetComponent<Player>() != null) return false;
			// Above-ground creatures that PriorityContent.Is accepts are never counted as wild.
			if (z.GetPosition().y < InteriorHeight && PriorityContent.Is(z)) return false;
			return true;
		}

		class FinishJob
		{
			public Vector3 Position;
			public float Radius;
			public HashSet<ZDOID> Before;
			public List<Vector3> Pieces;
			public string Name;
			public int Passes;
			public int Twins;
			public int Grounds;
			public float At;
			public HashSet<ZDOID> Done = new HashSet<ZDOID>();
		}

		public class Part
		{
			public ZDO Zdo;
			public string Prefab;
			public bool Inside;
			public bool Creature;
			public bool Ambient;
		}

		public class Scan
		{
			public ZoneSystem.ZoneLocation Location;
			public Vector3 Position;
			public float Radius;
			public string Problem;
			public string Blocked;
			public int Kept;
			public bool HasInterior;
			public Func<Vector3, bool> Inside = _ => false;
			public readonly List<Part> Parts = new List<Part>();
			public readonly List<Vector3> PlayerPieces = new List<Vector3>();
		}

		public class SweepRow
		{
			public string name;
			public string key;
			public int linked;
			public int loose;
		}
	}
}
