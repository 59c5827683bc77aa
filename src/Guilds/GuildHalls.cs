/*
 * Defines guild halls as the area around a hearthstone and applies their effects through Jotunn
 * prefab registration and Harmony patches. Register loads the definitions, waits for vanilla
 * prefabs before cloning pieces and items, and installs Rights as the territory hall-rights
 * callback. Hall data comes from GuildHallServer on an active server; on clients it comes from a
 * scan of hearthstone ZDOs, read through the mmo_hall_* keys and repeated at most once per second.
 * HallAt and the membership checks built on it drive the workshop, forgeworks, storehouse and
 * recipe gates. The patches replace hover, interact and text handling on fireplaces, containers
 * and signs that carry the marker components added when the prefabs are made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;

// GUILD HALLS - a guild's hearthstone marks out its hall. The guild's members
// get ward rights across the hall, and the treasury chest and the notice board
// belong to the guild. Leveled hall upgrades give members better crafting and
// longer chest reach, and make smelters faster. Guild recipes (level gates on
// a normal upgrade ladder) need their upgrades inside the hall.

namespace ValheimMMO.Guilds
{
	/// <summary>
	/// Snapshot of one hall: owning guild, centre, radius, active flag, stone and ward ids, and
	/// upgrade levels keyed case-insensitively by upgrade id.
	/// </summary>
	public class HallInfo
	{
		public string Guild;
		public Vector3 Position;
		public float Radius;
		public bool Active;
		public ZDOID Stone;
		public ZDOID Ward;
		public Dictionary<string, int> Levels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Unknown ids read as level 0, so a missing upgrade fails any requirement of 1 or more.
		/// </summary>
		public int Level(string id) { int v; return Levels.TryGetValue(id, out v) ? v : 0; }

		/// <summary>Horizontal disc plus a fat vertical slab so a wide hall
		/// still covers a tall building.</summary>
		public bool Contains(Vector3 p)
		{
			// Both bounds are strict. Example: radius 20 and stone at y=30: a point 15 m away at
			// y=65 is inside (35 < 40), but the same point at y=75 is outside.
			return Utils.DistanceXZ(p, Position) < Radius && Mathf.Abs(p.y - Position.y) < 40f;
		}

		public static string EncodeLevels(Dictionary<string, int> levels)
		{
			// Levels of zero or less are dropped and keys are sorted, so equal levels always
			// encode alike. Example: {chest=1, bench=2, x=0} gives "bench=2,chest=1".
			return string.Join(",",
				levels.Where(kv => kv.Value > 0).OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + kv.Value).ToArray());
		}

		public static Dictionary<string, int> DecodeLevels(string s)
		{
			var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			// Null or empty input gives an empty dictionary. Parts without exactly one '=' or with
			// a non-integer value are skipped, and a later key overwrites an earlier one
			// regardless of case. Example: "bench=2,bad,chest=x,BENCH=3" gives {bench=3}.
			foreach (var part in (s ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				var e = part.Split('=');
				int v;
				if (e.Length == 2 && int.TryParse(e[1], out v)) { d[e[0]] = v; }
			}
			return d;
		}
	}

	/// <summary>Marker component on each hall piece.</summary>
	public class GuildHallMarker : MonoBehaviour
	{
		/// <summary>
		/// Shared registry of live markers: each adds itself in Awake and removes itself in
		/// OnDestroy, so scans and MarkerAt only see spawned pieces.
		/// </summary>
		public static readonly List<GuildHallMarker> All = new List<GuildHallMarker>();
		private ZNetView _view;
		private void Awake() { _view = GetComponent<ZNetView>(); All.Add(this); }
		private void OnDestroy() { All.Remove(this); }
		/// <summary>
		/// Null while the view is missing or invalid; callers skip such markers.
		/// </summary>
		public ZDO Zdo { get { return (_view != null && _view.IsValid()) ? _view.GetZDO() : null; } }
		public ZNetView View { get { return _view; } }
	}

	public class HallStoneMarker : GuildHallMarker { }  // hearthstone: the guild's lit hearth
	public class HallCofferMarker : GuildHallMarker { } // coffer: guild-owned treasury chest
	public class HallBoardMarker : GuildHallMarker { }  // notice board: MOTD

	[HarmonyPatch]
	public static class GuildHalls
	{
		public const string StonePrefab = "MMO_GuildHearthstone";
		public const string CofferPrefab = "MMO_GuildCoffer";
		public const string BoardPrefab = "MMO_GuildNoticeBoard";

		// ---------------------------------------------------------------
		// Data keys (ZDO)
		// ---------------------------------------------------------------

		public const string KeyGuild = "mmo_hall_guild";
		public const string KeyRadius = "mmo_hall_radius";
		public const string KeyActive = "mmo_hall_on";
		public const string KeyLevels = "mmo_hall_lv"; // "bench=2,chest=1"
		public const string KeyWard = "mmo_hall_ward";
		public const string HallMarkKey = "mmo_hall_mark";

		/// <summary>
		/// Read on every access, so callers see whatever GuildHallDefs.Current holds at that
		/// moment.
		/// </summary>
		public static GuildHallDefs Defs { get { return GuildHallDefs.Current; } }

		// ---------------------------------------------------------------
		// Prefab registration
		// ---------------------------------------------------------------

		public static void Register()
		{
			// Definitions must be loaded before AddPrefabs runs, because it iterates Defs.Pieces
			// and Defs.Items.
			GuildHallDefs.Load();
			PrefabManager.OnVanillaPrefabsAvailable += AddPrefabs;
			// From here on, Territory asks Rights for hall-based ward permissions.
			Territory.Access.HallRights = Rights;
		}

		private static string FirstPrefab(string bases)
		{
			// Base is a '|'-separated list of candidates, and the first existing prefab wins.
			// Example: "MissingA | piece_x" gives "piece_x" if it exists. Null is returned when
			// none exist or bases is null or empty.
			return (bases ?? "").Split('|').Select(b => b.Trim())
				.FirstOrDefault(b => b.Length > 0 && PrefabManager.Instance.GetPrefab(b) != null);
		}

		private static RequirementConfig[] Reqs(Dictionary<string, int> cost)
		{
			// Piece costs are marked recoverable, unlike the item recipe requirements built in
			// AddItem.
			return cost.Select(kv => new RequirementConfig { Item = kv.Key, Amount = kv.Value, Recover = true }).ToArray();
		}

		private static void AddPrefabs()
		{
			// Unsubscribes first, so the prefabs are added only once even if the event fires
			// again.
			PrefabManager.OnVanillaPrefabsAvailable -= AddPrefabs;

			foreach (var d in Defs.Pieces)
			{
				// Each definition is isolated so that one bad entry is logged and the rest still
				// register.
				try { AddPiece(d); }
				catch (Exception e) { Plugin.Log.LogError("Guild halls: piece " + d.Prefab + " failed: " + e.Message); }
			}
			foreach (var d in Defs.Items)
			{
				try { AddItem(d); }
				catch (Exception e) { Plugin.Log.LogError("Guild halls: item " + d.Prefab + " failed: " + e.Message); }
			}
		}

		private static void AddPiece(GuildHallDefs.PieceDef d)
		{
			var baseName = FirstPrefab(d.Base);
			if (baseName == null) { Plugin.Log.LogWarning("Guild halls: no base prefab for " + d.Prefab + " (" + d.Base + ")"); return; }
			var go = PrefabManager.Instance.CreateClonedPrefab(d.Prefab, baseName);
			if (go == null) { Plugin.Log.LogWarning("Guild halls: could not clone " + baseName + " for " + d.Prefab); return; }
			var piece = new CustomPiece(go, new PieceConfig
			{
				Name = d.Name,
				Description = d.Description,
				PieceTable = PieceTables.Hammer,
				Category = PieceCategories.Misc,
				CraftingStation = d.Station,
				Requirements = Reqs(d.Cost),
			});
			// Null when the base is not a fireplace; every branch that uses it checks first.
			var fire = go.GetComponent<Fireplace>();
			switch (d.Kind)
			{
				case "stone":
					// The hearthstone burns forever, cannot be refuelled or turned off, and gives
					// no comfort.
					piece.Piece.m_comfort = 0; // one guild piece, never someone's rest spot
					if (fire != null) { fire.m_infiniteFuel = true; fire.m_canRefill = false; fire.m_canTurnOff = false; }
					go.AddComponent<HallStoneMarker>();
					break;
				case "coffer":
					var chest = go.GetComponent<Container>();
					// The chest is named after the piece and set public; the coffer marker is what
					// the treasury hover text and Rights look for.
					if (chest != null) { chest.m_name = d.Name; chest.m_privacy = Container.PrivacySetting.Public; }
					go.AddComponent<HallCofferMarker>();
					break;
				case "board":
					var sign = go.GetComponent<Sign>();
					// The board's default text is its name; live text comes from BoardText through
					// the UpdateText patch.
					if (sign != null) { sign.m_name = d.Name; sign.m_defaultText = d.Name; }
					go.AddComponent<HallBoardMarker>();
					break;
				default:
					// Other fireplace pieces also burn without fuel, but unlike the stone they can
					// still be turned off.
					if (fire != null) { fire.m_infiniteFuel = true; fire.m_canRefill = false; }
					break;
			}
			// Registered only after the components on go are adjusted, so the piece carries them.
			PieceManager.Instance.AddPiece(piece);
		}

		private static void AddItem(GuildHallDefs.ItemDef d)
		{
			var baseName = FirstPrefab(d.Base);
			if (baseName == null) { Plugin.Log.LogWarning("Guild halls: no base prefab for " + d.Prefab + " (" + d.Base + ")"); return; }
			var item = new CustomItem(d.Prefab, baseName);
			var sh = item.ItemDrop.m_itemData.m_shared;
			sh.m_name = d.Name;
			// The appended line states the hall gate using RequiresText.
			sh.m_description = d.Description + "\n<color=#7fccff>Guild recipe: " + RequiresText(d.Requires) + ", made at your guild hall.</color>";
			// A stack size below 1 in the definition becomes 1.
			sh.m_maxStackSize = Mathf.Max(1, d.Stack);
			sh.m_consumeStatusEffect = null;
			// Only the exact, case-sensitive Kind "food" makes a consumable. FoodMinutes becomes
			// seconds, so 30 minutes gives 1800.
			if (d.Kind == "food")
			{
				sh.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
				sh.m_food = d.Food;
				sh.m_foodStamina = d.FoodStamina;
				sh.m_foodEitr = 0f;
				sh.m_foodRegen = d.FoodRegen;
				sh.m_foodBurnTime = d.FoodMinutes * 60f;
			}
			else { sh.m_itemType = ItemDrop.ItemData.ItemType.Material; }
			ItemManager.Instance.AddItem(item);

			// The recipe only needs station level 1; the hall gate is enforced separately by the
			// DoCrafting patch through GateFor.
			ItemManager.Instance.AddRecipe(new CustomRecipe(new RecipeConfig
			{
				Name = "Recipe_" + d.Prefab,
				Item = d.Prefab,
				Amount = Mathf.Max(1, d.Amount),
				CraftingStation = d.Station,
				MinStationLevel = 1,
				Requirements = d.Cost.Select(kv => new RequirementConfig { Item = kv.Key, Amount = kv.Value }).ToArray(),
			}));
		}

		public static string RequiresText(Dictionary<string, int> req)
		{
			// Example: {workshop=2} gives the upgrade's display name plus " 2", or "workshop 2" if
			// the id is unknown.
			if (req == null || req.Count == 0) { return "any guild hall"; }
			return string.Join(", ", req.Select(kv =>
			{
				var u = GuildHallDefs.UpgradeById(kv.Key);
				return (u != null ? u.Name : kv.Key) + " " + kv.Value;
			}).ToArray());
		}

		// ---------------------------------------------------------------
		// Hall lookup (server truth on hosts, synced data on clients)
		// ---------------------------------------------------------------

		private static bool IsServer { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }

		/// <summary>
		/// Game time before which the client cache is reused rather than rescanned.
		/// </summary>
		private static float _nextClientScan;
		/// <summary>
		/// Client-side hall list, cleared and refilled in place by ScanClientHalls.
		/// </summary>
		private static readonly List<HallInfo> ClientHalls = new List<HallInfo>();

		public static List<HallInfo> Halls
		{
			get
			{
				// On an active server the authoritative list is returned directly, with no cache.
				if (IsServer && GuildServer.Active) { return GuildHallServer.Halls; }
				if (Time.time >= _nextClientScan) { ScanClientHalls(); }
				return ClientHalls;
			}
		}

		private static void ScanClientHalls()
		{
			// The next scan time is set first, so reads during the next second reuse this result.
			_nextClientScan = Time.time + 1f;
			ClientHalls.Clear();
			foreach (var m in GuildHallMarker.All)
			{
				// Only hearthstones define halls. Stones without a guild string or a valid ZDO are
				// skipped.
				if (!(m is HallStoneMarker)) { continue; }
				var zdo = m.Zdo;
				var guild = zdo != null ? zdo.GetString(KeyGuild, "") : "";
				if (guild.Length == 0) { continue; }
				ClientHalls.Add(new HallInfo
				{
					Guild = guild,
					Position = m.transform.position,
					Radius = zdo.GetFloat(KeyRadius, Defs.Hall.Radius),
					Active = zdo.GetBool(KeyActive, false),
					Stone = zdo.m_uid,
					Ward = ParseZdo(zdo.GetString(KeyWard, "")),
					Levels = HallInfo.DecodeLevels(zdo.GetString(KeyLevels, "")),
				});
			}
		}

		/// <summary>Force a re-scan now (after (un)marking a hall).</summary>
		public static void Rescan() { _nextClientScan = 0f; }

		/// <summary>The hall a point is inside, if any. Server: the authority.
		/// Client: what the stone ZDOs say.</summary>
		public static HallInfo HallAt(Vector3 point, bool includeInactive = false)
		{
			// The first matching hall in list order wins where halls overlap.
			foreach (var h in Halls)
			{
				if ((h.Active || includeInactive) && h.Contains(point)) { return h; }
			}
			return null;
		}

		public static ZDOID ParseZdo(string s)
		{
			// Expects two ':'-separated numbers; example "123:45" gives ZDOID(123, 45). Anything
			// malformed gives ZDOID.None.
			if (string.IsNullOrEmpty(s)) { return ZDOID.None; }
			var p = s.Split(':');
			long u; uint v;
			if (p.Length != 2 || !long.TryParse(p[0], out u) || !uint.TryParse(p[1], out v)) { return ZDOID.None; }
			return new ZDOID(u, v);
		}

		// ---------------------------------------------------------------
		// Membership (server roster on hosts, mirrored view on clients)
		// ---------------------------------------------------------------

		/// <summary>The guild a character name belongs to, if any.</summary>
		public static string GuildNameOf(string name)
		{
			if (string.IsNullOrEmpty(name)) { return null; }
			// The server answers from the full roster. A client only knows its own guild's
			// members, so other players' names resolve to null there.
			if (IsServer && GuildServer.Active) { var g = GuildServer.GuildOf(name); return g != null ? g.Name : null; }
			var v = GuildClient.State;
			if (v == null || v.Members == null) { return null; }
			return v.Members.Any(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)) ? v.Name : null;
		}

		public static bool IsMember(string name, string guild)
		{
			// A null guild never matches, and a name with no guild gives null, which never equals
			// a non-null guild.
			return guild != null && string.Equals(GuildNameOf(name), guild, StringComparison.OrdinalIgnoreCase);
		}

		private static string NameOf(Player p) { return p != null ? p.GetPlayerName() : null; }

		// ---------------------------------------------------------------
		// Effects: workshop discounts and crafting odds at a leveled
		// bench for the guild's members, faster smelters at a forgeworks,
		// and extra chest reach for the guild's members.
		// ---------------------------------------------------------------

		public static bool IsInGuildHall(Player p)
		{
			if (p == null) { return false; }
			var hall = HallAt(p.transform.position);
			return hall != null && IsMember(NameOf(p), hall.Guild);
		}

		/// <summary>True if `name` belongs to the guild that owns the hall
		/// at `position`.</summary>
		public static bool IsInGuildHall(string name, Vector3 position)
		{
			var hall = HallAt(position);
			return hall != null && IsMember(name, hall.Guild);
		}

		public static void CraftOdds(Player p, out float uncommon, out float rare)
		{
			// Both outputs start at zero, so every early return means no bonus.
			uncommon = rare = 0f;
			var st = p != null ? p.GetCurrentCraftingStation() : null;
			// The hall is looked up at the crafting station's position, not the player's. With no
			// station there is no bonus.
			var hall = st != null ? HallAt(st.transform.position) : null;
			if (hall == null || !IsMember(NameOf(p), hall.Guild)) { return; }
			var lv = GuildHallDefs.At("workshop", hall.Level("workshop"));
			if (lv == null) { return; }
			// Caps apply: a defined 0.8 uncommon becomes 0.5, and a 0.4 rare becomes 0.3.
			uncommon = Mathf.Clamp(lv.Uncommon, 0f, 0.5f);
			rare = Mathf.Clamp(lv.Rare, 0f, 0.3f);
		}

		/// <summary>Workshop discount at the player's crafting station, if any.</summary>
		public static float WorkshopDiscount(Player p)
		{
			var st = p != null ? p.GetCurrentCraftingStation() : null;
			var hall = st != null ? HallAt(st.transform.position) : null;
			if (hall == null || !IsMember(NameOf(p), hall.Guild)) { return 0f; }
			var lv = GuildHallDefs.At("workshop", hall.Level("workshop"));
			return lv != null ? Mathf.Clamp(lv.Discount, 0f, 0.5f) : 0f;
		}

		/// <summary>
		/// Same rule as WorkshopDiscount, but for an explicit position and character name instead
		/// of a Player.
		/// </summary>
		public static float WorkshopDiscountAt(Vector3 at, string name)
		{
			var hall = HallAt(at);
			if (hall == null || !IsMember(name, hall.Guild)) { return 0f; }
			var lv = GuildHallDefs.At("workshop", hall.Level("workshop"));
			return lv != null ? Mathf.Clamp(lv.Discount, 0f, 0.5f) : 0f;
		}

		/// <summary>Extra smelter speed at a forgeworks inside a hall.</summary>
		public static float SmeltSpeed(Vector3 at)
		{
			// There is no membership check: any machine in a hall gets the speed. The result is
			// held between 1 and 4, so a defined 0.5 becomes 1.
			var hall = HallAt(at);
			var lv = hall != null ? GuildHallDefs.At("forgeworks", hall.Level("forgeworks")) : null;
			return lv == null ? 1f : Mathf.Clamp(lv.Speed, 1f, 4f);
		}

		/// <summary>Extra chest reach inside a hall, for that guild's members
		/// only.</summary>
		public static float ChestRangeBonus(Vector3 at, long playerId)
		{
			var hall = HallAt(at);
			if (hall == null) { return 0f; }
			var lv = GuildHallDefs.At("storehouse", hall.Level("storehouse"));
			if (lv == null || lv.ChestRange <= 0f) { return 0f; }
			string name = null;
			// The name is resolved for the local player, or on the server through CharacterServer.
			// Otherwise it stays null, IsMember fails, and there is no bonus.
			if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerId)
			{
				name = Player.m_localPlayer.GetPlayerName();
			}
			else if (IsServer) { var pc = ValheimMMO.Server.CharacterServer.ByPlayerId(playerId); if (pc != null) { name = pc.Name; } }
			if (!IsMember(name, hall.Guild)) { return 0f; }
			// The reach bonus is capped at 30.
			return Mathf.Clamp(lv.ChestRange, 0f, 30f);
		}

		/// <summary>True if the player may craft a guild recipe: standing at
		/// their own guild's hall with every upgrade ticked.</summary>
		public static bool GuildRecipeAllowed(Player p, Vector3 at, Dictionary<string, int> requires, out string why)
		{
			why = null;
			var hall = HallAt(at);
			// Being outside a hall or outside its guild is reported before any upgrade check.
			if (hall == null || !IsMember(NameOf(p), hall.Guild))
			{
				why = "Guild recipe: only inside your guild hall";
				return false;
			}
			// Null requirements count as none. Only the first unmet upgrade is reported; example:
			// workshop=2 needed with hall level 1 gives "needs <name> 2".
			foreach (var need in requires ?? new Dictionary<string, int>())
			{
				if (hall.Level(need.Key) < need.Value)
				{
					var u = GuildHallDefs.UpgradeById(need.Key);
					why = "Guild recipe: needs " + (u != null ? u.Name : need.Key) + " " + need.Value;
					return false;
				}
			}
			return true;
		}

		private static GuildHallMarker MarkerAt<T>(Vector3 point) where T : GuildHallMarker
		{
			foreach (var m in GuildHallMarker.All)
			{
				if (!(m is T) || m.Zdo == null) { continue; }
				// Matches a marker within 0.6 m of the point (0.36 is 0.6 squared).
				if ((m.transform.position - point).sqrMagnitude < 0.36f) { return m; }
			}
			return null;
		}

		public static bool CofferAt(Vector3 point) { return MarkerAt<HallCofferMarker>(point) != null; }
		public static bool StoneAt(Vector3 point) { return MarkerAt<HallStoneMarker>(point) != null; }
		public static bool BoardAt(Vector3 point) { return MarkerAt<HallBoardMarker>(point) != null; }

		// ---------------------------------------------------------------
		// Rights: the guild's ward rights extend across the whole hall
		// ---------------------------------------------------------------

		private static Territory.WardPerm Rights(ZDO ward, string owner, Vector3 point, string actor)
		{
			// Permissions are built up as flags, so the hall grants and the stone grant below can
			// combine.
			if (actor == null) { return Territory.WardPerm.None; }
			var r = Territory.WardPerm.None;

			var hall = HallAt(point);
			if (hall != null && IsMember(actor, hall.Guild))
			{
				// A ward counts as part of the hall if it is the hall's recorded ward or its owner
				// is a member of the hall's guild.
				var includes = (ward != null && hall.Ward == ward.m_uid) || (owner != null && IsMember(owner, hall.Guild));
				if (includes)
				{
					// Stations are always granted. Containers are granted only at a coffer, and
					// Interact only at a stone or board.
					r |= Territory.WardPerm.Stations;
					if (CofferAt(point)) { r |= Territory.WardPerm.Containers; }
					if (StoneAt(point) || BoardAt(point)) { r |= Territory.WardPerm.Interact; }
				}
			}
			// Separately, anyone in the stone owner's guild may interact with a stone, even one
			// outside an active hall.
			if (StoneAt(point))
			{
				var g = owner != null ? GuildNameOf(owner) : null;
				if (g != null && IsMember(actor, g)) { r |= Territory.WardPerm.Interact; }
			}
			return r;
		}

		// ---------------------------------------------------------------
		// Smelter upgrades: every smelter-type machine (smelter, blast,
		// windmill, charcoal kiln) runs faster inside a hall.
		// ---------------------------------------------------------------

		[HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
		[HarmonyPrefix]
		private static void Smelter_UpdateSmelter(Smelter __instance, ZNetView ___m_nview)
		{
			// Only the ZDO owner adds time, so the bonus is credited once per machine in
			// multiplayer.
			if (___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner() || ZNet.instance == null) { return; }
			// A smelter can't be in a hall unless some hall exists at all;
			// skip the search below for the common case.
			if (Halls.Count == 0) { return; }
			// Credit the time since the last update once more at the extra
			// speed, on the owner of the machine.
			float mult = SmeltSpeed(__instance.transform.position);
			// Small tolerance so a multiplier of 1 adds nothing.
			if (mult <= 1.001f) { return; }
			var zdo = ___m_nview.GetZDO();
			var start = zdo.GetLong(ZDOVars.s_startTime, 0L);
			if (start <= 0L) { return; }
			// The start time is read as DateTime ticks. Gaps that are not positive or longer than
			// an hour are ignored.
			var dt = (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
			if (dt <= 0 || dt > 3600) { return; }
			// Adds dt times (mult minus 1). Example: mult 2 and dt 1 s adds 1 s, so the machine
			// advances 2 s per real second.
			zdo.Set(ZDOVars.s_accTime, zdo.GetFloat(ZDOVars.s_accTime, 0f) + (float)(dt * (mult - 1f)));
		}

		// ---------------------------------------------------------------
		// Recipe gates: guild recipes and pieces need their hall upgrades
		// ---------------------------------------------------------------

		private static readonly Dictionary<string, Dictionary<string, int>> RecipeGates = new Dictionary<string, Dictionary<string, int>>();

		/// <summary>
		/// Built lazily on the first call and kept afterwards. Every guild item gets an entry,
		/// empty if it has no requirements, so it still needs some hall. Pieces are gated only when
		/// they list requirements.
		/// </summary>
		private static Dictionary<string, int> GateFor(string prefab)
		{
			if (RecipeGates.Count == 0)
			{
				foreach (var d in Defs.Items) { RecipeGates[d.Prefab] = d.Requires ?? new Dictionary<string, int>(); }
				foreach (var p in Defs.Pieces.Where(x => x.Requires != null && x.Requires.Count > 0))
				{
					RecipeGates[p.Prefab] = p.Requires;
				}
			}
			Dictionary<string, int> v;
			return RecipeGates.TryGetValue(prefab, out v) ? v : null;
		}

		[HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
		[HarmonyPrefix]
		private static bool InventoryGui_DoCrafting(Player player, Recipe ___m_craftRecipe)
		{
			if (player == null || ___m_craftRecipe == null || ___m_craftRecipe.m_item == null) { return true; }
			// Gates are keyed by the recipe item's game object name; ungated items fall through to
			// vanilla.
			var gate = GateFor(___m_craftRecipe.m_item.gameObject.name);
			if (gate == null) { return true; }
			var st = player.GetCurrentCraftingStation();
			string why;
			// Checks at the crafting station's position, or at the player's position when there is
			// no station.
			if (GuildRecipeAllowed(player, st != null ? st.transform.position : player.transform.position, gate, out why)) { return true; }
			player.Message(MessageHud.MessageType.Center, why);
			// Returning false skips vanilla crafting, so nothing is consumed or made.
			return false;
		}

		internal static string PlacementRefusal(ValheimMMO.Building.PlacementRules.Query q)
		{
			var gate = q.Piece != null ? GateFor(q.Piece.gameObject.name) : null;
			string why;
			if (gate == null || GuildRecipeAllowed(q.Player, q.At, gate, out why)) { return null; }
			// Same check as crafting, with the message relabelled for building.
			return why.Replace("Guild recipe", "Guild piece");
		}

		// ---------------------------------------------------------------
		// The hearthstone
		// ---------------------------------------------------------------

		public static readonly int StoneHash = "MMO_GuildHearthstone".GetStableHashCode();
		public static readonly int CofferHash = "MMO_GuildCoffer".GetStableHashCode();

		/// <summary>
		/// Stones are recognised by their marker component, not by prefab name.
		/// </summary>
		private static bool IsStone(Component c) { return c != null && c.GetComponent<HallStoneMarker>() != null; }

		[HarmonyPatch(typeof(Fireplace), "GetHoverText")]
		[HarmonyPrefix]
		private static bool Fireplace_GetHoverText(Fireplace __instance, ref string __result)
		{
			if (!IsStone(__instance)) { return true; }
			__result = GuildHallClient.StoneHover(__instance.GetComponent<HallStoneMarker>());
			return false;
		}

		[HarmonyPatch(typeof(Fireplace), "GetHoverName")]
		[HarmonyPrefix]
		private static bool Fireplace_GetHoverName(Fireplace __instance, ref string __result)
		{
			if (!IsStone(__instance)) { return true; }
			__result = "Guild Hearthstone";
			return false;
		}

		[HarmonyPatch(typeof(Fireplace), "Interact")]
		[HarmonyPrefix]
		private static bool Fireplace_Interact(Fireplace __instance, bool hold, bool alt, ref bool __result)
		{
			if (!IsStone(__instance)) { return true; }
			// Hold presses do nothing; a single press goes to the guild client's stone handler.
			__result = !hold && GuildHallClient.StoneInteract(__instance.GetComponent<HallStoneMarker>(), alt);
			return false;
		}

		[HarmonyPatch(typeof(Fireplace), "UseItem")]
		[HarmonyPrefix]
		private static bool Fireplace_UseItem(Fireplace __instance, ref bool __result)
		{
			// The hearthstone takes no items
			if (!IsStone(__instance)) { return true; }
			// Reports the item as not used and skips vanilla fuel handling.
			__result = false;
			return false;
		}

		// ---------------------------------------------------------------
		// The treasury: a guild-owned chest whose contents go to the guild
		// ---------------------------------------------------------------

		[HarmonyPatch(typeof(Container), "GetHoverText")]
		[HarmonyPostfix]
		private static void Container_GetHoverText(Container __instance, ref string __result)
		{
			// Postfix that appends to the vanilla text. includeInactive is passed so a coffer in
			// an inactive hall still names its guild.
			if (__instance.GetComponent<HallCofferMarker>() == null) { return; }
			var hall = HallAt(__instance.transform.position, true);
			__result += hall != null
				? "\n<color=#7fccff>Materials put here go to the treasury of <" + hall.Guild + "></color>"
				: "\n<color=#ff9e40>Not in a guild hall: nothing goes to a treasury</color>";
		}

		// ---------------------------------------------------------------
		// The notice board: guild MOTD
		// ---------------------------------------------------------------

		private static string BoardText(Component board)
		{
			// Inactive halls are included so the board still names its guild.
			var hall = HallAt(board.transform.position, true);
			if (hall == null) { return "Guild Notice Board"; }
			var my = GuildClient.State;
			// Only members of the hall's own guild see the MOTD; everyone else sees the hall's
			// name.
			if (my != null && string.Equals(my.Name, hall.Guild, StringComparison.OrdinalIgnoreCase))
			{
				// Your guild's own board: the MOTD
				return !string.IsNullOrEmpty(my.Motd) ? my.Motd : "<" + hall.Guild + ">";
			}
			return "Hall of <" + hall.Guild + ">";
		}

		[HarmonyPatch(typeof(Sign), "UpdateText")]
		[HarmonyPrefix]
		private static bool Sign_UpdateText(Sign __instance)
		{
			// Text is purely visual: update the label, skip edit UI/RPCs
			if (__instance.GetComponent<HallBoardMarker>() == null) { return true; }
			if (__instance.m_textWidget != null)
			{
				var t = BoardText(__instance);
				// Assigns only on change, avoiding needless text rebuilds.
				if (__instance.m_textWidget.text != t) { __instance.m_textWidget.text = t; }
			}
			// Skips vanilla UpdateText, which would otherwise overwrite the label.
			return false;
		}

		[HarmonyPatch(typeof(Sign), "GetHoverText")]
		[HarmonyPrefix]
		private static bool Sign_GetHoverText(Sign __instance, ref string __result)
		{
			if (__instance.GetComponent<HallBoardMarker>() == null) { return true; }
			__result = "<b>Guild Notice Board</b>\n\"" + BoardText(__instance) + "\"" +
				"\n<color=#a89a82>Shows the message of the day (officers set it in the guild window)</color>";
			return false;
		}

		[HarmonyPatch(typeof(Sign), "Interact")]
		[HarmonyPrefix]
		private static bool Sign_Interact(Sign __instance, bool hold, ref bool __result)
		{
			if (__instance.GetComponent<HallBoardMarker>() == null) { return true; }
			if (!hold)
			{
				Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
					"The board shows the guild's message of the day. Officers set it in the guild window (G).");
			}
			// Reports no interaction and skips the vanilla edit dialog.
			__result = false;
			return false;
		}

		/// <summary>Snapshot for dev/log views.</summary>
		public static object Describe(HallInfo h)
		{
			// Anonymous snapshot with coordinates rounded to 0.1 and ids as strings.
			return h == null ? null : (object)new
			{
				Guild = h.Guild,
				X = Math.Round((double)h.Position.x, 1),
				Y = Math.Round((double)h.Position.y, 1),
				Z = Math.Round((double)h.Position.z, 1),
				Radius = h.Radius,
				Active = h.Active,
				Stone = h.Stone.ToString(),
				Ward = h.Ward.ToString(),
				Levels = h.Levels,
			};
		}

		// F: a float to at most two decimals, invariant culture, for stat display.
		internal static string F(float v) { return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }
	}
}
