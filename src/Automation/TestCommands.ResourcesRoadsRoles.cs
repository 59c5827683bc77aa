/*
 * Three command handlers on the partial TestCommands class each take a command name and its JSON
 * arguments. Each returns true with a result object when it knows the name, and false otherwise.
 * The resource commands inspect and drive ResourceRefresh and TerrainRestore around a point. The
 * road and territory commands query the road network, ward pricing, portal and ward rules and
 * per-character permissions, and can place a portal under another owner. The role commands read
 * and set party roles, rosters and the dungeon role gate. Optional arguments are read through
 * nullable casts with defaults, and a missing required item throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Server;
using ValheimMMO.Loot;
using ValheimMMO.Currency;
using ValheimMMO.Party;
using ValheimMMO.World;
using ValheimMMO.World.Roads;
using ValheimMMO.Territory;
using ValheimMMO.Dungeons;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        // resources

        private static bool TryHandleResources(string cmd, JObject args, out object result)
        {
            // The out parameter has to be assigned on every path, including the false return for
            // an unknown command.
            result = null;
            switch (cmd)
            {
                case "resource_density":
                    NeedWorld();
                    // r defaults to 100, rin to 0 and all to false when the keys are absent.
                    result = ResourceRefresh.Density(
                        PointArg(args), (float?)args["r"] ?? 100f, (float?)args["rin"] ?? 0f,
                        (bool?)args["all"] ?? false);
                    return true;

                case "resource_status":
                    NeedWorld();
                    // Only the presence of "x" decides between a located status and a null point;
                    // with no "x" the status is asked for without a location.
                    result = ResourceRefresh.Status(
                        args["x"] == null ? (Vector3?)null : PointArg(args), (float?)args["r"] ?? 64f);
                    return true;

                case "resource_override":
                    NeedWorld();
                    // Reset clears all four overrides through one chained assignment before the
                    // individual keys are applied. So {"reset":true,"oreMinutes":5} ends with only
                    // OreMinutesOverride set, to 5.
                    if ((bool?)args["reset"] == true) ResourceRefresh.OreMinutesOverride =
                        ResourceRefresh.TargetScaleOverride = ResourceRefresh.RegrowMinutesOverride =
                        ResourceRefresh.PickMinutesOverride = null;
                    // Each given key overwrites only its own override and absent keys keep their
                    // previous value. A value that can't convert to float makes the cast throw.
                    if (args["pickMinutes"] != null)   ResourceRefresh.PickMinutesOverride   = (float)args["pickMinutes"];
                    if (args["oreMinutes"] != null)    ResourceRefresh.OreMinutesOverride    = (float)args["oreMinutes"];
                    if (args["regrowMinutes"] != null) ResourceRefresh.RegrowMinutesOverride = (float)args["regrowMinutes"];
                    if (args["targetScale"] != null)   ResourceRefresh.TargetScaleOverride   = (float)args["targetScale"];
                    // The reply is the global status (null point, radius 0) read after every
                    // change above.
                    result = ResourceRefresh.Status(null, 0f);
                    return true;

                case "resource_pick":
                {
                    NeedWorld();
                    // The node nearest the pick point is flipped to its picked form.
                    ZDO best = ResourceRefresh.Nearest(PointArg(args), (float?)args["r"] ?? 60f,
                                   (string)args["prefab"], (bool?)args["regrow"] == true)
                               ?? throw new InvalidOperationException("nothing to pick there");
                    // Position, prefab name and uid are read before PickNow runs, and PickNow's
                    // return goes out as "after". The prefab name is null when the scene has no
                    // prefab for the ZDO's hash.
                    Vector3 at = best.GetPosition();
                    string prefab = ZNetScene.instance.GetPrefab(best.GetPrefab())?.name;
                    string uid = best.m_uid.ToString();
                    string after = ResourceRefresh.PickNow(best);
                    result = new { prefab, uid, after, x = at.x, y = at.y, z = at.z };
                    return true;
                }

                case "resource_tick":
                    NeedWorld();
                    // topUp is passed as true only when the argument is exactly true.
                    result = ResourceRefresh.RunZone(PointArg(args),
                        (bool?)args["topUp"] == true);
                    return true;

                case "resource_requeue":
                {
                    NeedWorld();
                    // The radius defaults to 10, and the fourth argument is always true here.
                    // inSeconds defaults to 0.
                    ZDO zdo = ResourceRefresh.Nearest(PointArg(args), (float?)args["r"] ?? 10f,
                                  (string)args["prefab"], true)
                              ?? throw new InvalidOperationException("nothing there");
                    Vector3 at = zdo.GetPosition();
                    result = new { queued = ResourceRefresh.Requeue(zdo, (double?)args["inSeconds"] ?? 0),
                                   prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab())?.name,
                                   x = at.x, y = at.y, z = at.z };
                    return true;
                }

                case "resource_hurry":
                    NeedWorld();
                    result = new {
                        moved = ResourceRefresh.Hurry(PointArg(args), (float?)args["r"] ?? 32f,
                                                      (bool?)args["forget"] == true) };
                    return true;

                case "resource_at":
                {
                    NeedWorld();
                    Vector3 at = PointArg(args);
                    // The radius defaults to 1, so without "r" only objects within one unit of the
                    // point are listed.
                    float r = (float?)args["r"] ?? 1f;
                    string prefab = (string)args["prefab"];
                    var found = new List<ZDO>();
                    // Candidates come from the sector lookup around the zone holding the point.
                    // The Where then keeps those within r and, when a prefab is given, those whose
                    // prefab name matches it exactly.
                    ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at),
                        new SimulationDistance(1, 0, false), found, null);
                    // Each hit reports its creator and picked flags from the ZDO, with coordinates
                    // rounded to 2 decimals.
                    result = found.Where(z => Vector3.Distance(z.GetPosition(), at) <= r
                            && (prefab == null || ZNetScene.instance.GetPrefab(z.GetPrefab())?.name == prefab))
                        .Select(z => new { prefab = ZNetScene.instance.GetPrefab(z.GetPrefab())?.name,
                                           uid = z.m_uid.ToString(), creator = z.GetLong(ZDOVars.s_creator),
                                           picked = z.GetBool(ZDOVars.s_picked),
                                           x = Math.Round(z.GetPosition().x, 2), y = Math.Round(z.GetPosition().y, 2),
                                           z = Math.Round(z.GetPosition().z, 2) })
                        .ToArray();
                    return true;
                }

                case "resource_lists":
                    NeedWorld();
                    result = ResourceRefresh.ListInfo();
                    return true;

                case "resource_ground":
                {
                    NeedWorld();
                    Vector3 at = PointArg(args);
                    float r = (float?)args["r"] ?? 4f;
                    // "dig" takes precedence over "reset", and with neither the area is only
                    // measured. Both changing modes measure again afterwards, so
                    // {"dig":1.5,"reset":true} digs and reports the state after digging.
                    if (args["dig"] != null) result = new
                    {
                        restored = TerrainRestore.Dig(at, r, (float)args["dig"]).ToString(),
                        after    = TerrainRestore.Measure(at, r).ToString()
                    };
                    else if ((bool?)args["reset"] == true) result = new
                    {
                        restored = TerrainRestore.Reset(at, r).ToString(),
                        after = TerrainRestore.Measure(at, r).ToString()
                    };
                    else
                    {
                        TerrainRestore.Edits e = TerrainRestore.Measure(at, r);
                        // The measure-only mode returns the separate edit figures as well as the
                        // text description.
                        result = new { e.Height, e.Paint, e.Compilers, e.MaxDelta, desc = e.ToString() };
                    }
                    return true;
                }

                case "resource_guard":
                    NeedWorld();
                    result = new {
                        layers = ResourceRefresh.GuardAt(PointArg(args), (float?)args["r"] ?? 4f) };
                    return true;

                case "resource_vein":
                {
                    NeedWorld();
                    ZDO vein = ResourceRefresh.Nearest(PointArg(args), (float?)args["r"] ?? 30f,
                                    (string)args["prefab"], true)
                               ?? throw new InvalidOperationException("no vein there");
                    // Damage is applied only when given, and hp is 0 otherwise. VeinState is read
                    // after any damage, so it includes it.
                    int hp = args["damage"] != null ? ResourceRefresh.DamageVein(vein, (int)args["damage"]) : 0;
                    Vector3 at = vein.GetPosition();
                    result = new { prefab = ZNetScene.instance.GetPrefab(vein.GetPrefab())?.name,
                                   uid = vein.m_uid.ToString(), hp, x = at.x, y = at.y, z = at.z,
                                   state = ResourceRefresh.VeinState(vein) };
                    return true;
                }

                case "resource_remove":
                {
                    NeedWorld();
                    // Drop the given objects without the usual break effects.
                    var zdo = ((JArray)args["ids"] ?? new JArray())
                        .Select(t => ParseZdoId((string)t))
                        .Select(id => ZDOMan.instance.GetZDO(id))
                        .ToList();
                    result = new { removed = ResourceRefresh.RemoveQuietly(zdo) };
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Accepts exactly two colon-separated parts: a long, then an unsigned int. "-5:7" gives
        /// ZDOID(-5,7), while "5:-7", "5", "1:2:3" or null all give ZDOID.None.
        /// </summary>
        private static ZDOID ParseZdoId(string s)
        {
            var parts = (s ?? "").Split(':');
            return parts.Length == 2 && long.TryParse(parts[0], out long uuid) && uint.TryParse(parts[1], out uint id)
                ? new ZDOID(uuid, id) : ZDOID.None;
        }

        // Roads: the tailored path network.

        private static bool TryHandleRoads(string cmd, JObject args, out object result)
        {
            // The local function closes over args. With "x" it builds the point from x, z and an
            // optional y (default 0). Without "x" it uses the local player's position, or the
            // origin when there is no player.
            Vector3 At()
            {
                Vector3 point = args["x"] != null
                    ? new Vector3((float)args["x"], (float?)args["y"] ?? 0f, (float)args["z"])
                    : Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
                // With no "y" the height is replaced by ground height wherever ZoneSystem finds
                // one, even for the player's own position. So {"x":10,"z":20} becomes (10, ground,
                // 20).
                if (args["y"] == null && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float ground))
                    point.y = ground;
                return point;
            }

            result = null;
            switch (cmd)
            {
                case "roads_state":
                    result = RoadNet.State();
                    return true;

                case "roads_dump":
                {
                    // "path" is required and a missing one throws. cell defaults to 16 and extent
                    // to 0.
                    string path = (string)args["path"] ?? throw new ArgumentException("path: where to write the JSON");
                    result = RoadNet.Dump(path, (float?)args["cell"] ?? 16f, (float?)args["extent"] ?? 0f);
                    return true;
                }

                case "roads_checks":
                {
                    // "admin" returns the detailed dump instead of the counted run.
                    if ((bool?)args["admin"] == true) { result = RoadChecks.AdminDump(args); return true; }
                    RoadChecks.Result r = RoadChecks.Run();
                    // Up to 20 spots; the counts cover them all.
                    result = new { r.Error, r.Roads, r.Km, r.Total, r.ByCheck,
                        spots = r.Spots.Take(20).Select(RoadChecks.Row).ToArray() };
                    return true;
                }

                case "roads_check":
                    // The road index defaults to 0, from to 0 and to to 1e9, so an absent end
                    // bound does not shorten the range.
                    result = RoadTerrain.Check(
                        (int?)args["road"] ?? 0, (float?)args["from"] ?? 0f, (float?)args["to"] ?? 1e9f);
                    return true;

                case "roads_probe":
                    // Both x and z are required here, with no defaults.
                    result = RoadTerrain.Probe((float)args["x"], (float)args["z"]);
                    return true;

                case "roads_point":
                {
                    // A spot on a known road, and a point just beside it on its cross-section.
                    System.Collections.Generic.List<Road> rs = (RoadNet.Graph ?? throw new InvalidOperationException("no road network yet")).Roads;
                    Road r = rs[(int?)args["road"] ?? 0];
                    // along defaults to the road's midpoint and is clamped to [0, Length].
                    float along   = Mathf.Clamp((float?)args["along"]   ?? r.Length * 0.5f, 0f, r.Length);
                    Vector2 p     = r.PointAt(along);
                    // The heading comes from the point 2 further along, capped at the end. When
                    // along equals Length both points coincide, d is zero and edge lands on p
                    // itself.
                    Vector2 d     = (r.PointAt(Mathf.Min(r.Length, along + 2f)) - p).normalized;
                    // This rotates d a quarter turn in the plane, where the Vector2's y is world
                    // z, giving the road's left-hand normal.
                    Vector2 side  = new Vector2(-d.y, d.x);
                    // The offset is half the width plus 1 plus 2. A road of width 6 puts edge
                    // 3+1+2 = 6 from the centre line, 3 beyond its side.
                    Vector2 edge  = p + side * (r.Width * 0.5f + 1f + 2f);
                    // p.x and p.y come out as "x" and "y", and here "y" is the world z coordinate.
                    result = new { r.Id, r.Kind, r.Width, r.Length, p.x, p.y, edgeX = edge.x, edgeZ = edge.y };
                    return true;
                }

                case "roads_place_check":
                {
                    // The placement rule's decision at a point, without needing a build hammer.
                    string prefab = (string)args["prefab"] ?? "wood_wall_half";
                    // An unknown prefab is rejected before anything is spawned.
                    if (ZNetScene.instance.GetPrefab(prefab) == null) throw new ArgumentException("no such prefab");
                    Vector3 pos = At();
                    // A real instance with the requested yaw lets RoadUnder test the piece itself,
                    // and it is destroyed only after RoadUnder has answered. AreaAt uses the
                    // point, not the probe.
                    GameObject probe = LocalPrefab.Spawn(prefab, pos, Quaternion.Euler(0f, (float?)args["yaw"] ?? 0f, 0f));
                    Road road         = Territory.CampNoBuild.RoadUnder(probe);
                    UnityEngine.Object.Destroy(probe);
                    // road is -1 when no road lies under the probe, and area is null when no area
                    // covers the point.
                    result = new { blocked = road != null, road = road != null ? road.Id : -1, area = Territory.CampNoBuild.AreaAt(pos)?.Name };
                    return true;
                }

                case "roads_decor":
                    result = RoadDecor.State();
                    return true;

                case "roads_map":
                    result = Map.RoadMap.State();
                    return true;

                case "roads_player":
                    result = World.Roads.PlayerRoads.State();
                    return true;

                case "roads_replan":
                    // Keep entries are forgotten only when forgetKeep is explicitly true.
                    result = RoadNet.Replan((bool?)args["forgetKeep"] == true);
                    return true;

                case "roads_territory":
                    result = new {
                        territory = RoadNet.LastTerritory?.Select(k => new {
                            kind = k.Kind, x = k.X, z = k.Z, r = k.R,
                            square = k.Square, onRoad = k.OnRoad, pieces = k.Pieces }).ToArray(),
                        count     = RoadNet.Graph?.Keep?.Count ?? -1,
                        check     = RoadNet.LastCheck,
                        moved     = RoadNet.Graph?.Moved
                    };
                    return true;

                case "roads_near":
                {
                    Vector3 at = At();
                    // DistanceTo is limited to 400. Both a missing graph and a float.MaxValue
                    // result are reported as -1, and other distances are rounded to 2 decimals.
                    float d = RoadNet.Graph?.DistanceTo(at.x, at.z, 400f) ?? float.MaxValue;
                    result = new {
                        distance = d == float.MaxValue ? -1 : Math.Round(d, 2),
                        fade     = RoadTerrain.KeepFade(at.x, at.z),
                        inside   = RoadTerritory.LocalTerritoryAt(at, 0f)
                    };
                    return true;
                }

                case "roads_bridges":
                    result = RoadBridges.State();
                    return true;

                case "roads_deck_rays":
                    // The bridge defaults to 0, along to 9 and across to 5.
                    result = RoadBridges.DeckRays((int?)args["bridge"] ?? 0,
                        (int?)args["along"] ?? 9, (int?)args["across"] ?? 5);
                    return true;

                // Territory: the build ward's own protection, and who may enter a level's doors.

                case "ward_price":
                {
                    // "curve" returns the price curve alone and skips the point-based price.
                    if ((bool?)args["curve"] == true) { result = Territory.WardPrice.Curve(); return true; }
                    Vector3 at = At();
                    // level defaults to 10.
                    int level = (int?)args["level"] ?? 10;
                    long price = Territory.WardPrice.Price(level, at, out string room, out float delta);
                    // A delta of float.MaxValue is reported as -1, and others are rounded to 1
                    // decimal. Share's two out values are discarded and its result is rounded to 4
                    // decimals.
                    result = new { price, room,
                                   delta = delta < float.MaxValue ? Math.Round(delta, 1) : -1d,
                                   share = Math.Round(Territory.WardPrice.Share(at, out string _, out float _), 4),
                                   level,
                                   enabled = Territory.WardPrice.On };
                    return true;
                }

                case "ward_price_client":
                {
                    // The client's own read of the price.
                    string prefab = (bool?)args["ward"] != false ? Territory.Access.WardPrefabs[0] : "portal_wood";
                    GameObject go = ZNetScene.instance.GetPrefab(prefab);
                    // gold is -1 when there is no local player.
                    result = new { price = Territory.WardPrice.ClientPrice(go?.GetComponent<Piece>(), At(), out string room, out bool here),
                                    room, here,
                                    scroll  = Territory.LandmarkScroll.Find(Player.m_localPlayer) != null,
                                    extendsOwn = Territory.WardPrice.ExtendsOwn(At()),
                                    level = Territory.WardPrice.ClientLevel,
                                    gold = Player.m_localPlayer != null ? Gold.Get(Player.m_localPlayer) : -1L };
                    return true;
                }

                case "landmark_scroll":
                {
                    // The landmark scroll: optionally taken away or given, then reported.
                    Player me = Player.m_localPlayer ?? throw new InvalidOperationException("no local player");

                    // ToList takes a snapshot first, so items are removed without changing the
                    // list being enumerated. Every scroll held is removed, not just one.
                    if ((bool?)args["take"] == true)
                        foreach (var it in me.GetInventory().GetAllItems().Where(Territory.LandmarkScroll.Is).ToList())
                            me.GetInventory().RemoveItem(it);

                    // A scroll is given only when none is held, so "give" never adds a second one.
                    if ((bool?)args["give"] == true && Territory.LandmarkScroll.Find(me) == null)
                        Territory.LandmarkScroll.Give(me, me.transform.position + Vector3.up);

                    // The report is read after take and give, so it shows their combined effect.
                    // held counts every scroll, while the bound, tradeable and price fields
                    // describe the one Find returns (price 0 when none).
                    ItemDrop.ItemData ours = Territory.LandmarkScroll.Find(me);
                    result = new
                    {
                        held       = me.GetInventory().GetAllItems().Count(Territory.LandmarkScroll.Is),
                        bound      = ours != null && ValheimMMO.Loot.Binding.IsBound(ours),
                        tradeable  = ours != null && ValheimMMO.Loot.Binding.CanTrade(ours),
                        price      = ours != null ? ValheimMMO.Loot.LootRoller.SellPrice(ours) : 0,
                        text       = "Halves the price of placing your first ward. Extending that ward with more wards costs full price."
                    };
                    return true;
                }

                case "ward_price_server":
                    result = Territory.WardPrice.ServerState();
                    return true;

                case "portal_ward":
                {
                    // The ward and portal interaction: coverage, the nearby door, and both sides'
                    // placement problems, plus the portals around the point.
                    Vector3 at = At();
                    // Here "ward" defaults to false, unlike in ward_price_client.
                    bool mini = (bool?)args["ward"] ?? false;

                    result = new
                    {
                        covered   = Territory.PortalWard.CoveredByWard(at, ZDOID.None),
                        nearDoor  = Territory.PortalWard.DoorNearPortal(at),
                        radius    = Territory.PortalWard.Radius,
                        doorRadius = Territory.PortalWard.DoorRadius,
                        problem   = ZNet.instance != null && !ZNet.instance.IsDedicated()
                                    ? Territory.PortalWard.ClientProblem(at, mini) : null,
                        serverProblem = Territory.TerritoryServer.Registered
                                    ? Territory.PortalWard.PlacementProblem(at, mini, (string)args["account"], ZDOID.None) : null,
                        portals   = Territory.PortalWard.Portals()
                                    .Where(p => Vector3.Distance(p.GetPosition(), at) < Territory.PortalWard.Radius + 60)
                                    .Select(p => new { zdo = p.m_uid.ToString(),
                                                       x = p.GetPosition().x, z = p.GetPosition().z,
                                                       mini = p.GetBool("mmo_miniward"),
                                                       paid = p.GetLong("mmo_paid") })
                                    .ToArray()
                    };
                    return true;
                }

                case "allowed_as":
                {
                    // "name" is required, and a peer of 0 means the character is not online, which
                    // throws.
                    long peer = CharacterServer.PeerOf((string)args["name"]
                                ?? throw new ArgumentException("name"));
                    if (peer == 0) throw new ArgumentException("that character is not online");
                    // The action defaults to "Doors" and is matched against WardPerm names
                    // ignoring case. An unknown name makes Enum.Parse throw.
                    WardPerm perm = (WardPerm)Enum.Parse(typeof(WardPerm),
                                    (string)args["action"] ?? "Doors", ignoreCase: true);
                    result = new { allowed = TerritoryServer.AllowedFor(peer, At(), perm), perm = perm.ToString() };
                    return true;
                }

                case "portal_travel_as":
                {
                    long peer = CharacterServer.PeerOf((string)args["name"]
                                ?? throw new ArgumentException("name"));
                    // A zdo that resolves to no object throws instead of passing null on.
                    ZDO portal = ZDOMan.instance.GetZDO(ParseZdo((string)args["zdo"]))
                                 ?? throw new ArgumentException("no such portal");
                    result = new { ok = TerritoryServer.TestMayTravel(peer, portal) };
                    return true;
                }

                case "portal_place_stranger":
                {
                    // A portal placed under another owner's name and registered with the territory server.
                    Vector3 at = At();
                    // A wooden portal is spawned at the point. The same creator number goes to
                    // SetCreator and to RegisterPlaced, so the server records the piece under that
                    // creator rather than the local player. Owner defaults to "Stranger" and vis
                    // to 1.
                    GameObject go = UnityEngine.Object.Instantiate(
                        ZNetScene.instance.GetPrefab("portal_wood"), at, Quaternion.identity);
                    ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
                    // When the spawned object has no Piece, the null-conditional skips SetCreator.
                    go.GetComponent<Piece>()?.SetCreator(7770002, Splatform.PlatformUserID.None);
                    zdo.Set("mmo_owner", (string)args["owner"] ?? "Stranger");
                    zdo.Set("mmo_vis", (int?)args["vis"] ?? 1);
                    zdo.Set("mmo_test_piece", true);
                    TerritoryServer.RegisterPlaced(zdo, 7770002);
                    result = new { zdo = zdo.m_uid.ToString(), mini = Territory.PortalWard.IsMini(zdo) };
                    return true;
                }
            }

            return false;
        }

        // Party roles: what each of the three can do, who is in the party, and what the gate says.

        private static PartyRole RoleArg(JToken t)
        {
            // Matching ignores case, and both "dps" and "damage" give Dps. Null or any other text
            // gives PartyRole.None.
            switch (((string)t ?? "").ToLowerInvariant())
            {
                case "tank":                 return PartyRole.Tank;
                case "healer":               return PartyRole.Healer;
                case "dps": case "damage":   return PartyRole.Dps;
                default:                     return PartyRole.None;
            }
        }

        /// <summary>
        /// A fresh snapshot of party membership and roles is returned by several role commands
        /// after they make changes.
        /// </summary>
        private static object PartyRolesState() => new
        {
            inParty = PartyManager.InParty, leader = PartyManager.IsLeader,
            myRole = PartyManager.MyRole.ToString(),
            members = PartyManager.Members.Select(m => new
                { m.Name, m.ClassId, m.Simulated, m.Group, role = m.Role.ToString() }).ToArray()
        };

        private static bool TryHandleRoles(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "party_role_pick":
                    // "allowed" is Pick's answer, and the roster snapshot is taken after the pick.
                    result = new { allowed = PartyRoles.Pick(RoleArg(args["role"])), roles = PartyRolesState() };
                    return true;

                case "party_role_state":
                    result = PartyRolesState();
                    return true;

                case "party_role_member":
                {
                    // Sets one member's class and/or role straight onto the roster entry: no picking
                    // prompt, no round trip.
                    string who = (string)args["name"] ?? throw new ArgumentException("name");
                    // The name must match exactly, with case counted, and the first match is
                    // edited.
                    PartyMember m = PartyManager.Members.FirstOrDefault(x => x.Name == who)
                                    ?? throw new ArgumentException("no member '" + who + "'");
                    // Only the keys present are changed, so giving just "role" keeps the member's
                    // class.
                    if (args["class"] != null) m.ClassId = (string)args["class"];
                    if (args["role"]  != null) m.Role    = RoleArg(args["role"]);
                    result = PartyRolesState();
                    return true;
                }

                case "party_role_can":
                    result = new { ok = PartyRoles.Can((string)args["class"] ?? "", RoleArg(args["role"])) };
                    return true;

                case "party_role_report":
                {
                    // Feeds one member's report into the registry by name.
                    string who = (string)args["name"] ?? throw new ArgumentException("name");
                    // The role goes in as its integer value and class may be null. The reply pairs
                    // Report's return with the role then read back by name.
                    PartyRole r = PartyRegistry.Report(who, (int)RoleArg(args["role"]), (string)args["class"]);
                    result = new { role = r.ToString(), stored = PartyRegistry.RoleOf(who).ToString() };
                    return true;
                }

                case "party_role_roster":
                {
                    // Sets the named rosters straight into the registry.
                    var sets = args["rosters"] as JObject;
                    // Each key names a roster. A value that is not an array sets that roster to
                    // null, and a missing or non-object "rosters" changes nothing while still
                    // replying ok.
                    if (sets != null) foreach (var kv in sets)
                    {
                        JArray names = kv.Value as JArray;
                        PartyRegistry.SetRosterForTest(kv.Key,
                            names == null ? null : names.Select(x => (string)x));
                    }
                    result = new { ok = true };
                    return true;
                }

                case "party_role_rule":
                    // The role gate's two switches: the test skip, and the required-roles override.
                    if (args["skip"] != null) DungeonServer.SkipRoleCheck     = (bool)args["skip"];
                    if (args["require"] != null) DungeonServer.TestRequireRoles = args["require"].Type == JTokenType.Null ? (bool?)null : (bool)args["require"];
                    // What the rule resolves to.
                    result = new { require = DungeonServer.RequireRoles, skip = DungeonServer.SkipRoleCheck };
                    return true;
            }
            // Unknown names fall through here with result still null.
            return false;
        }
    }
}
