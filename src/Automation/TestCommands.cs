/*
 * Handles the adventure-related automation commands: one dispatcher takes a command name and its
 * JSON arguments, then drives or inspects ships, portals, beds, dungeon doors, the world clock,
 * locations, creatures and network conditions. Each handled command leaves an anonymous object in
 * the out result. Unknown commands return false so the caller can try other handlers. Bad targets
 * or failed searches throw ArgumentException or InvalidOperationException instead of returning
 * false. Faked network conditions go through the SetNet overloads, which pin a boxed value and
 * hand its address to Utils_SetConfig. Utils_SetConfig picks the game-server or client Steam
 * networking utilities by whether ZNet runs dedicated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValheimMMO.Automation
{
    [HarmonyPatch]
    public static partial class TestCommands
    {
        private static string _kitHad = null;
        private static Character _watchedLeader = null;
        private static bool _leaderCalled = false;
        private const float CalcBowRelease = 0.5f;
        private static Character _calcDummy = null;
        private static string _calcDummyKey = null;
        private static int MessagesTotal = 0;
        private static Handler[] _handlers;
        private const int FlySamplesPerSegment = 48;
        private static float _flySeconds;
        private static float _flyElapsed;
        private static bool _flyActive;
        private static bool _flyPlaying;
        private static bool _flyLoop;
        private static bool _flyClosed;
        private static bool _flyCarry;
        private static bool _flyHoldForLoad;
        private static Vector3? _flyLookAt;
        private static int _flyStalls;
        private static int _flyNextCheck;
        private static float _flyStalledTotal;
        private static float _flyStallNow;
        private static bool _flySaved;
        private static bool _flyPrevGod;
        private static bool _flyPrevGhost;
        private static bool _flyPrevFly;
        private static bool _recording;
        private static bool _recWithPath;
        private static bool _recPng;
        private static bool _recSkipFrame;
        private static string _recDir;
        private static string _recError;
        private static int _recW;
        private static int _recH;
        private static int _recFrames;
        private static int _recMaxFrames;
        private static int _recTailFrames;
        private static int _recSkipped;
        private static int _recPending;
        private static int _recGen;
        private static float _recStartReal;
        private static float _recMaxReal;
        private static Texture2D _recTex;
        private static FlyRecHost _recHost;
        private static bool _probe;
        private static float _probeDist;
        private static int _probeChecked;
        private static int _probeUnloaded;
        private static float _flyLastDist;
        private static bool _probeView;
        private static int _guardTestTag;
        private const string GuardTestKey = "ValheimMMO.GuardTestSpawn";
        private static int _guardViewBlock;
        private static int _guardSolid;
        private static Loot.ReforgeServer.Done _lastReforge;
        private static int _savedVsync;
        private static PerfFrameSampler _perfSampler;
        private static bool _photoMode;
        private static bool _freeCam;
        private static Vector3 _freeCamPos;
        private static Vector3 _freeCamEuler;
        private static int _photoNext;
        private static int _photoSimNear;
        private static float _photoCamFar;
        private static float _photoLod;
        private static float _photoShadow;
        private const long StrangerId = 777000777L;
        private const string KeyTestId = "ValheimMMO.TestId";
        private static Dictionary<string, ItemDrop.ItemData> SavedSets;
        private const string TagKey = "mmo_savetest";
        private const string IndexKey = "mmo_savetest_i";
        private const string ValueKey = "mmo_savetest_v";
        private static Sim _sim;
        private static bool? _autoPickupBefore;
        private const string TestTag = "ValheimMMO.TestTag";
        private const string SvcTag = "ValheimMMO.TestTag";
        private static Dictionary<int, string> _itemByHash;

        /// <summary>
        /// Returns true with a filled result when cmd matches a case, and false with result left
        /// null otherwise. Most cases act on the class's Me player and resolve their target object
        /// through FindObject from the same args.
        /// </summary>
        private static bool TryHandleAdventure(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "world_find_water":
                {
                    // Searches outward in 20 m rings up to radius (default 2000 m), trying 24
                    // bearings 15° apart on each ring. Depth means water level minus ground
                    // height, and it must reach depth (default 4 m). With the defaults that is 100
                    // rings × 24 = 2400 candidates, and the first one that passes both checks is
                    // returned.
                    float radius = (float?)args["radius"] ?? 2000f; float depth = (float?)args["depth"] ?? 4f;
                    var here = Me.transform.position;
                    float water = ZoneSystem.instance.m_waterLevel;
                    for (float step = 20f; step <= radius; step += 20f)
                        for (float a = 0f; a < 360f; a += 15f)
                        {
                            var p = here + (Quaternion.Euler(0f, a, 0f) * Vector3.forward) * step;
                            // A negative or small difference means land or shallows, so the
                            // candidate is skipped before the costlier checks run.
                            if (water - ZoneSystem.instance.GetGroundHeight(p) < depth) continue;
                            // The candidate also needs all eight neighbours 10 m away (every 45°)
                            // to be at least as deep, so an isolated deep hole surrounded by
                            // shallows is rejected.
                            if (!Enumerable.Range(0, 8).All(k => water - ZoneSystem.instance.GetGroundHeight(
                                p + Quaternion.Euler(0f, k * 45f, 0f) * Vector3.forward * 10f) >= depth)) continue;
                            // Far-to-land direction + its depth — a test spot points at the
                            // open ocean, not at the beach 20 m away.
                            float bestFar = -1f, bestA = 0f;
                            // Marches along each of the 24 bearings in 4 m steps while depth stays
                            // at least 60% of the requested depth (2.4 m for the default 4 m). The
                            // bearing with the longest run wins; strict > keeps the first bearing
                            // on ties.
                            for (float da = 0f; da < 360f; da += 15f)
                            {
                                var dir = Quaternion.Euler(0f, da, 0f) * Vector3.forward;
                                float far = 0f;
                                // Each step probes far + 4 before adding it, so far counts only
                                // confirmed deep distance, capped at 160 m.
                                while (far < 160f && water - ZoneSystem.instance.GetGroundHeight(p + dir * (far + 4f)) >= depth * 0.6f)
                                    far += 4f;
                                if (far > bestFar) { bestFar = far; bestA = da; }
                            }
                            var away = Quaternion.Euler(0f, bestA, 0f) * Vector3.forward;
                            // ox/oz is the unit direction toward open water and openWater is its
                            // run length in metres (0–160). waterY is the global water level, not
                            // a sampled surface.
                            result = new { x = p.x, z = p.z, waterY = water,
                                                ox = away.x, oz = away.z, openWater = bestFar };
                            return true;
                        }
                    // Reached only when every ring fails. A radius below 20 m means the ring loop
                    // never runs, so the command throws straight away.
                    throw new InvalidOperationException("no open water nearby");
                    }
                case "ship":
                    {
                        var go = FindObject(args);
                        var ship = go.GetComponent<Ship>() ?? throw new ArgumentException("not a ship");
                        // op defaults to "state", which performs no action. Any unrecognised op
                        // also falls through to the state report below.
                        var op = (string)args["op"] ?? "state";
                        if (op == "take")
                            go.GetComponentInChildren<ShipControlls>().Interact(Me, false, false);
                        else if (op == "forward") ship.Forward();
                        else if (op == "stop") ship.Stop();
                        else if (op == "release") Me.AttachStop();
                        // The report is built after the action, so it shows ownership and speed as
                        // they stand right after the op. The field named all carries the view's
                        // ownership flag. m_speed is read by name through Harmony's Traverse and
                        // converted to a string.
                        var nv = go.GetComponent<ZNetView>();
                        result = new
                        {
                            all = nv.IsOwner(), owner = nv.GetZDO().GetOwner(),
                            speed = Traverse.Create(ship).Field("m_speed").GetValue<object>().ToString(),
                            pos = new[] { go.transform.position.x, go.transform.position.y, go.transform.position.z },
                            onboard = Player.m_localPlayer != null && Player.m_localPlayer.GetStandingOnShip() == ship,
                            attached = Player.m_localPlayer != null && Player.m_localPlayer.IsAttached()
                        };
                        return true;
                    }
                case "portal":
                    {
                        var go = FindObject(args);
                        var portal = go.GetComponent<TeleportWorld>() ?? throw new ArgumentException("not a portal");
                        // The portal's text is changed only when a tag argument is given. Without
                        // one the case just reads the current state.
                        if (args["tag"] != null) portal.SetText((string)args["tag"]);
                        var zdo = go.GetComponent<ZNetView>().GetZDO();
                        // A portal with no linked partner has a None connection, giving hasTarget
                        // false and a null target string.
                        var target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                        result = new
                        {
                            tag = zdo.GetString(ZDOVars.s_tag, ""),
                            hasTarget = !target.IsNone(),
                                target = target.IsNone() ? null : target.ToString()
                        };
                        return true;
                    }
                case "portal_enter":
                    // The result is sampled immediately after Teleport, so it reports whether a
                    // teleport is under way, not whether it finished.
                    FindObject(args).GetComponent<TeleportWorld>().Teleport(Me);
                    result = new { teleporting = Me.IsTeleporting() };
                    return true;
                case "bed_sleep":
                    {
                        var go = FindObject(args);
                        var bed = go.GetComponent<Bed>() ?? throw new ArgumentException("not a bed");
                        // Attaches Me directly to the bed's spawn point with the bed attach
                        // animation, offset 0.5 m up. This skips the bed's own Interact rules,
                        // unlike bed_interact below.
                        Me.AttachStart(bed.m_spawnPoint, go, true, true, false, "attach_bed",
                            new Vector3(0f, 0.5f, 0f), null);
                        result = new { inBed = Me.InBed() };
                        return true;
                    }
                case "bed_claim":
                    // Sends the SetOwner RPC with the local profile's player ID and name. claimed
                    // is always true and only confirms the RPC was invoked.
                    FindObject(args).GetComponent<ZNetView>().InvokeRPC("SetOwner",
                        Game.instance.GetPlayerProfile().GetPlayerID(), Me.GetPlayerName());
                    result = new { claimed = true };
                    return true;
                case "bedrest_state":
                    // Snapshot of the bed-rest progression alongside vanilla rest state. xpPerSec
                    // is computed from the player's current level, so it changes when the level
                    // does.
                    result = new
                    {
                        seated = Me.InBed(),
                        lying = Progression.BedRest.Lying,
                        active = Progression.BedRest.Active,
                        lyingSec = Progression.BedRest.LyingSeconds,
                        nightNow = Progression.BedRest.NightNow(),
                        last = Progression.BedRest.LastWhy,
                        comfort = Me.GetComfortLevel(),
                        comfortBonus = Progression.BedRest.ComfortBonus,
                        minSec = Progression.BedRest.MinSeconds,
                        pctPerMin = Progression.BedRest.PercentPerMinute,
                        resting = Me.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested),
                        bank = Progression.RestedXp.Bank(Me),
                        isSleeping = Me.IsSleeping(),
                        level = Core.ProgressionData.Get(Me).Level,
                        xpPerSec = Progression.BedRest.XpPerSecond(Core.ProgressionData.Get(Me).Level)
                    };
                    return true;
                case "bedrest_server":
                    // Delegates to the server-side snapshot keyed by player name; name is null
                    // when the argument is absent.
                    result = Server.BedRestServer.Snapshot((string)args["name"]);
                    return true;
                case "bed_interact":
                    {
                        var bed = FindObject(args).GetComponent<Bed>() ?? throw new ArgumentException("not a bed");
                        // Goes through Bed.Interact, so the game's normal bed checks decide
                        // whether inBed becomes true.
                        bed.Interact(Me, false, false);
                        result = new { inBed = Me.InBed() };
                        return true;
                    }
                case "bed_wake":
                    // AttachStop detaches from whatever Me is attached to, not only a bed.
                    Me.AttachStop();
                    result = new { inBed = Me.InBed() };
                    return true;
                case "sleep_state":
                    result = new
                    {
                        inBed = Me.InBed(), sleeping = Me.IsSleeping(),
                        resting = Me.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested),
                        dayf = Math.Round(EnvMan.instance.GetDayFraction(), 3),
                        night = EnvMan.IsNight(),
                        day = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds())
                    };
                    return true;
                case "server_time":
                    {
                        // Advance the world clock; night/day aim at the next night
                        // and day windows respectively.
                        var env = EnvMan.instance;
                        double now = ZNet.instance.GetTimeSeconds();
                        // Moves to 0.92 of the current day cycle. For example, with len 1800 s and
                        // now 2000 s: floor(2000/1800)·1800 + 1656 = 3456, which is later than
                        // now, so it is used. At now 3500 the same target 3456 is already past, so
                        // it becomes 5256. night is checked first and wins if both flags are set;
                        // with neither flag the clock is only reported.
                        if ((bool?)args["night"] == true)
                        {
                            double len = env.m_dayLengthSec;
                            double t = Math.Floor(now / len) * len + len * 0.92;
                            if (t <= now) t += len;
                            // The t <= now bump guarantees the clock only ever moves forward.
                            ZNet.instance.SetNetTime(t);
                        }
                        else if ((bool?)args["day"] == true)
                        {
                            double len = env.m_dayLengthSec;
                            // Same scheme as night, aiming at 0.35 of the cycle.
                            double t = Math.Floor(now / len) * len + len * 0.35;
                            if (t <= now) t += len;
                            ZNet.instance.SetNetTime(t);
                        }
                        // Re-read after any SetNetTime so the report reflects the new time.
                        now = ZNet.instance.GetTimeSeconds();
                        result = new { time = Math.Round(now, 1),
                            dayf = Math.Round(env.GetDayFraction(), 3),
                            night = EnvMan.IsNight(), day = env.GetDay(now) };
                        return true;
                    }
                case "net_fake":
                    // Netcode bench knob: fake path lag and packet loss on every connection
                    // through Steam's real conditioner. 0/0 clears it.
                    {
                        // Missing arguments default to 0, so calling with no arguments clears both
                        // fakes. The same lag and loss values go to the send and receive
                        // directions alike.
                        int lagMs = (int?)args["lagMs"] ?? 0; float lossPct = (float?)args["lossPct"] ?? 0f;
                        SetNet(Steamworks.ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_FakePacketLag_Send, lagMs);
                        SetNet(Steamworks.ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_FakePacketLag_Recv, lagMs);
                        SetNet(Steamworks.ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_FakePacketLoss_Send, lossPct);
                        SetNet(Steamworks.ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_FakePacketLoss_Recv, lossPct);
                        result = new { lagMs, lossPct };
                        return true;
                    }
                case "find_location":
                    {
                        // Searches from the local player when one exists; otherwise, as on a
                        // server, from the x/z arguments with y fixed at 0.
                        var from = Player.m_localPlayer ? Player.m_localPlayer.transform.position
                            : new Vector3((float?)args["x"] ?? 0f, 0f, (float?)args["z"] ?? 0f);
                        string name = (string)args["name"];
                        bool dungeons = (bool?)args["dungeons"] == true;
                        // With dungeons set, name is ignored and any location with an interior
                        // radius qualifies. Otherwise the prefab name must contain name
                        // case-insensitively. Only the single nearest match by XZ distance is
                        // kept.
                        var hits = ZoneSystem.instance.GetLocationList()
                            .Where(l => dungeons ? l.m_location.m_interiorRadius > 0
                                : l.m_location.m_prefabName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                            .OrderBy(l => Utils.DistanceXZ(l.m_position, from)).Take(1).ToList();
                        if (hits.Count == 0) throw new ArgumentException("no location '" + name + "'");
                        var h = hits[0];
                        result = new { name = h.m_location.m_prefabName, x = h.m_position.x, y = h.m_position.y,
                            z = h.m_position.z, dist = Math.Round(Utils.DistanceXZ(h.m_position, from)) };
                        return true;
                    }
                case "dungeon_door":
                    {
                        var p = Me;
                        // The nearest teleport with a target is the door.
                        var door = UnityEngine.Object.FindObjectsOfType<Teleport>()
                            .Where(t => t.m_targetPoint != null)
                            .OrderBy(t => Vector3.Distance(t.transform.position, p.transform.position)).FirstOrDefault();
                        // A planned dungeon entrance wins when it is nearer than any door.
                        var planned = Dungeons.DungeonBuiltClient.EntranceNear(p.transform.position, 40f);
                        // A planned entrance within 40 m is requested when there is no door, or
                        // when its XZ distance is less than the door's 3D distance.
                        if (planned != null && (door == null || Utils.DistanceXZ(
                                Dungeons.DungeonBuilt.EntranceOf(planned), p.transform.position)
                                < Vector3.Distance(door.transform.position, p.transform.position)))
                        {
                            // Requests the planned dungeon and reports its id.
                            Dungeons.DungeonBuiltClient.Request(planned);
                            result = new { went = true, id = planned.id };
                            return true;
                        }
                        // Without a planned entrance, only a door within 40 m is accepted.
                        if (door == null || Vector3.Distance(door.transform.position, p.transform.position) > 40f)
                            throw new InvalidOperationException("no dungeon door within 40 m");
                        // went is the door Interact's own return value, and pos is the door's
                        // world position.
                        result = new { went = door.Interact(p, false, false),
                            pos = new[] { door.transform.position.x, door.transform.position.y, door.transform.position.z } };
                        return true;
                    }
                case "creatures_near":
                    {
                        // Centres on the local player if present, otherwise on the x/y/z arguments
                        // (each defaulting to 0).
                        Vector3 at = Player.m_localPlayer ? Player.m_localPlayer.transform.position
                            : new Vector3((float?)args["x"] ?? 0f, (float?)args["y"] ?? 0f, (float?)args["z"] ?? 0f);
                        float radius = (float?)args["radius"] ?? 40f;
                        // Distance is measured on XZ only, so creatures far above or below still
                        // count. Each creature is described through Describe(0, c).
                        result = Character.GetAllCharacters()
                            .Where(c => Utils.DistanceXZ(c.transform.position, at) <= radius)
                            .Select(c => (object)Describe(0, c))
                            .ToArray();
                        return true;
                    }
                case "creatures_tags":
                    // Loot-determinism probe: every nearby creature's ZNet UID plus its
                    // level and depth tags, so two servers' scarcity rolls can be diffed.
                    {
                        // Unlike creatures_near, the centre always comes from the arguments,
                        // defaulting to the world origin, even when a local player exists.
                        var at = new Vector3((float?)args["x"] ?? 0f, (float?)args["y"] ?? 0f, (float?)args["z"] ?? 0f);
                        float radius = (float?)args["radius"] ?? 40f;
                        result = Character.GetAllCharacters()
                            .Where(c => Utils.DistanceXZ(c.transform.position, at) <= radius)
                            .Select(c => {
                                // A creature without a ZNetView or ZDO still appears, with a null
                                // uid, owner 0 and run/pack tags 0.
                                var z = c.GetComponent<ZNetView>()?.GetZDO();
                                return new { uid = z?.m_uid.ToString(),
                                    name = Utils.GetPrefabName(c.gameObject),
                                    owner = z?.GetOwner() ?? 0L, level = c.GetLevel(),
                                    run = z?.GetInt("ValheimMMO.D5.Run", 0) ?? 0,
                                    pack = z?.GetInt("ValheimMMO.D5Pack", 0) ?? 0,
                                    dead = c.IsDead() };
                            }).ToArray();
                        return true;
                    }
            }
            // Unmatched command: result stays null and the caller keeps looking.
            return false;
        }

        /// <summary>
        /// Boxes the int and pins it so its address stays fixed during the native call. The finally
        /// block frees the pin even if the call throws.
        /// </summary>
        private static void SetNet(Steamworks.ESteamNetworkingConfigValue key, int value)
        {
            var ptr = System.Runtime.InteropServices.GCHandle.Alloc(
                value, System.Runtime.InteropServices.GCHandleType.Pinned);
            try { Utils_SetConfig(key, Steamworks.ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32,
                ptr.AddrOfPinnedObject()); }
            finally { ptr.Free(); }
        }

        /// <summary>
        /// Float twin of the int overload. The data-type tag passed along must match the boxed
        /// value's type, which is why the two overloads exist.
        /// </summary>
        private static void SetNet(Steamworks.ESteamNetworkingConfigValue key, float value)
        {
            var ptr = System.Runtime.InteropServices.GCHandle.Alloc(
                value, System.Runtime.InteropServices.GCHandleType.Pinned);
            try { Utils_SetConfig(key, Steamworks.ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Float,
                ptr.AddrOfPinnedObject()); }
            finally { ptr.Free(); }
        }

        /// <summary>
        /// Applies the value at global scope, so no connection handle is passed (IntPtr.Zero) and
        /// the value covers every connection. When ZNet.instance is null, the client utilities are
        /// used.
        /// </summary>
        private static void Utils_SetConfig(Steamworks.ESteamNetworkingConfigValue key,
            Steamworks.ESteamNetworkingConfigDataType type, IntPtr value)
        {
            // A dedicated server runs Steamworks with a GameServer interface instance;
            // the client-side utils class is a different singleton with no config.
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
                Steamworks.SteamGameServerNetworkingUtils.SetConfigValue(key,
                    Steamworks.ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global,
                    IntPtr.Zero, type, value);
            else
                Steamworks.SteamNetworkingUtils.SetConfigValue(key,
                    Steamworks.ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global,
                    IntPtr.Zero, type, value);
        }
    }
}
