/*
 * Answers test-bridge commands for flight nodes, flights, dual specs, class trainers and a
 * scripted free-camera path. Each handler switches on the command name and returns true with an
 * anonymous result object for the caller, or false so another handler can try the name. Most
 * commands read JSON arguments, call the flight, camp, currency and mastery code, and echo back
 * state so a harness can check the effect. The freecam_path command turns its points into camera
 * keys and stores them, with timing, easing, loop and stall settings, in static fields shared with
 * the per-frame flight code. FlyEnd and FlyAbort clear that state again, and a new path ends a
 * running one before resetting anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Dungeons;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Automation
{
    // Flight path, carried cutscene, and zone readiness for TestBridge level commands.
    public static partial class TestCommands
    {
        /// <summary>
        /// One camera key of a scripted path. It is a struct kept in a List, so editing a key means
        /// copying it out, changing the copy and writing it back, as the yaw unwrap below does.
        /// </summary>
        private struct FlyKey { public Vector3 Pos; public float Yaw, Pitch, Fov; }

        /// <summary>
        /// Returns false for any name it does not know, so the caller can offer the command to
        /// another handler; every known name sets result and returns true.
        /// </summary>
        private static bool TryHandleFlightNodes(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "flightnode_switch":
                    // Without "on" this only reports the current switch, so the same command
                    // serves as both a read and a write.
                    if (args["on"] != null)
                    {
                        FlightNodes.Enabled.Value = (bool)args["on"];
                    }

                    result = new { on = FlightNodes.On };
                    return true;
                case "flightnode_state":
                    // A process with a local player that is not the server reports the client's
                    // view; a server, or a client still without a player, reports the server's
                    // view.
                    result = Player.m_localPlayer != null && !TestBridge.IsServer
                        ? (object)FlightNodeClient.State()
                        : FlightNodeServer.State();
                    return true;
                case "flightnode_set":
                    // Without "radius" this only reports the current touch radius.
                    if (args["radius"] != null)
                    {
                        FlightNodes.TouchRadius.Value = (float)args["radius"];
                    }

                    result = new { radius = FlightNodes.TouchRadius.Value };
                    return true;
                case "flightnode_resolve":
                    // Forget runs first so ResolveAll starts from an empty set rather than from
                    // nodes resolved earlier.
                    FlightNodes.Forget();
                    FlightNodes.ResolveAll();
                    result = FlightNodeServer.State();
                    return true;
                case "flightnode_admin":
                {
                    var name = (string)args["name"] ?? throw new ArgumentException("name");
                    // "found" is optional; when it is missing or not an array, null is passed on
                    // instead of an empty array.
                    var found = (args["found"] as JArray)?.Select(x => (string)x).ToArray();
                    result = FlightNodeServer.Admin(name, found);
                    return true;
                }
                case "flightnode_check":
                {
                    var name = (string)args["name"] ?? throw new ArgumentException("name");
                    // The player is looked up by exact, case-sensitive name among online players,
                    // so a name that is not online fails here, before the route is checked.
                    var online = DungeonServer.OnlinePlayers().FirstOrDefault(o => o.Name == name);
                    if (online == null)
                    {
                        throw new ArgumentException("not online: " + name);
                    }

                    var ids = (args["ids"] as JArray)?.Select(t => (string)t).ToList()
                              ?? throw new ArgumentException("ids");
                    // pace defaults to 1, hall is an optional [x, z] pair (y 0). The price and
                    // length come from the network alone, whatever the verdict.
                    Vector3? hallAt = (args["hall"] as JArray) is { } ha
                        ? (Vector3?)new Vector3((float)ha[0], 0, (float)ha[1]) : null;
                    // The verdict, the point count and the flight time come from the check for
                    // this player's connection, with pace 1 when "pace" is missing.
                    var verdict = FlightServer.Check(online.Peer, ids, hallAt, (float?)args["pace"] ?? 1f,
                        out var path, out var seconds);
                    var price = FlightNetwork.PriceOf(ids, out var length);
                    result = new
                    {
                        verdict,
                        points = path.Count,
                        seconds = Math.Round(seconds),
                        price,
                        length = Math.Round(length)
                    };
                    return true;
                }
                case "flightnode_net":
                {
                    // Walk the network from the starter stop to see which offered nodes are reachable.
                    var net = FlightNetwork.Network;
                    // seen stops cycles in the link map from looping forever, and it also decides
                    // the reachable flag below.
                    var seen = new HashSet<string>();
                    var stack = new Stack<string>();
                    stack.Push("starter");
                    while (stack.Count > 0)
                    {
                        var id = stack.Pop();
                        // An id with no entry in the network is still marked as seen, so it counts
                        // as reachable, but it has no links to follow.
                        if (seen.Add(id) && net.TryGetValue(id, out var next))
                        {
                            foreach (var s in next)
                            {
                                stack.Push(s);
                            }
                        }
                    }

                    result = new
                    {
                        nodes = FlightNodes.Offered.Select(n => new
                        {
                            id = n.Id,
                            zone = n.Zone,
                            links = net.TryGetValue(n.Id, out var links) ? links.ToArray() : new string[0],
                            reachable = seen.Contains(n.Id)
                        }).ToArray(),
                        stops = net.Count,
                        edges = FlightNetwork.Edges().Count,
                        graph = FlightNetwork.Graph.Count
                    };
                    return true;
                }
                case "flightnode_go":
                {
                    // Only reports where a traveller arrives and where the node stands; nothing
                    // here moves the player.
                    var node = FlightNodes.Find((string)args["id"]) ?? throw new ArgumentException("no such perch");
                    var at = node.Arrival;
                    result = new { x = at.x, y = at.y, z = at.z, nodeX = node.Pos.x, nodeZ = node.Pos.z };
                    return true;
                }
                case "flightnode_touch":
                    // An unknown id throws before Touch runs. The reply then reads the dialog
                    // state so a caller can see whether the touch opened it and at which node.
                    FlightNodeClient.Touch(FlightNodes.Find((string)args["id"])
                                           ?? throw new ArgumentException("no such perch"));
                    result = new { touched = true, open = FlightDialog.IsOpen, atNode = FlightDialog.AtNodeId };
                    return true;
                case "flightnode_refusal":
                    // Reports the refusal for the local player at this moment; nothing here blocks
                    // or starts a departure.
                    result = new { refusal = FlightNodeClient.DepartureRefusal(Me) };
                    return true;
                case "flightnode_ground":
                    result = FlightNodeClient.Grounding();
                    return true;
                case "flightnode_dialog":
                    result = new { open = FlightDialog.IsOpen, atNode = FlightDialog.AtNodeId };
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Turns a route into a plain object for replies, or null when no route was found. legs
        /// holds one leg price for each pair of neighbouring nodes, so three nodes give two prices,
        /// while direct prices one straight leg from the first node to the last for comparison.
        /// </summary>
        private static object RouteView(FlightNetwork.Route r)
        {
            if (r == null)
            {
                return null;
            }

            return new
            {
                nodes = r.Nodes.Select(c => c.Id).ToArray(),
                over = r.Over.Select(c => c.Id).ToArray(),
                price = r.Price,
                length = Math.Round(r.Length, 1),
                legs = Enumerable.Range(1, r.Nodes.Count - 1)
                    .Select(i => FlightNetwork.LegPrice(Utils.DistanceXZ(r.Nodes[i - 1].Position, r.Nodes[i].Position)))
                    .ToArray(),
                direct = r.Nodes.Count > 1
                    ? FlightNetwork.LegPrice(Utils.DistanceXZ(r.Nodes[0].Position, r.Nodes[r.Nodes.Count - 1].Position))
                    : 0
            };
        }

        /// <summary>
        /// Like the flight-node handler, returns false for unknown names so they fall through to
        /// other handlers.
        /// </summary>
        private static bool TryHandleFlights(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                // Pass "known":"all" for the full network, an array of ids for one character's chart,
                // or nothing for the local player's own.
                case "flight_net":
                {
                    // null means no filter. An array filters to exactly those ids, and a missing
                    // "known" uses the local player's chart when a player exists. "all", or a
                    // missing "known" with no local player, leaves it null.
                    ICollection<string> known = null;
                    var list = args["known"] as JArray;
                    if (list != null)
                    {
                        known = new HashSet<string>(list.Select(t => (string)t));
                    }
                    else if ((string)args["known"] != "all" && Player.m_localPlayer != null)
                    {
                        known = FlightDialog.Known(Player.m_localPlayer);
                    }
                    // route, blocker and cost are only computed when both ends are given;
                    // otherwise each is null in the reply.
                    string from = (string)args["from"], to = (string)args["to"];
                    result = new
                    {
                        graph = FlightNetwork.Edges(),
                        legBase = FlightNetwork.LegBase,
                        legRate = FlightNetwork.LegPerMetre,
                        perches = Camps.All.Select(c => new { id = c.Id, name = c.Name, x = c.Position.x, z = c.Position.z }),
                        offered = FlightNodes.Offered.Select(n => new
                        {
                            id = n.Id, name = n.Name, zone = n.Zone, x = n.Pos.x, z = n.Pos.z
                        }),
                        known = known == null ? null : known.ToArray(),
                        route = from != null && to != null ? RouteView(FlightNetwork.Find(from, to, known)) : null,
                        blocker = from != null && to != null ? FlightNetwork.Blocker(from, to, known) : null,
                        cost = from != null && to != null && Player.m_localPlayer != null
                            && FlightNetwork.Find(from, to, known) is { } fareRoute
                            ? (int?)FlightDialog.Cost(fareRoute.Price)
                            : null
                    };
                    return true;
                }
                case "flight_discover":
                {
                    var arr = args["camps"] as JArray;
                    // Replaces the stored list instead of adding to it, so a missing or empty
                    // "camps" clears every discovery.
                    Me.m_customData["ValheimMMO.Flights"]
                        = string.Join(",", arr?.Select(t => (string)t) ?? new string[0]);
                    result = new {
                        discovered = Camps.Discovered(Me).ToArray() };
                    return true;
                }
                case "flight_fly":
                {
                    // With "from" given, that camp is used; without it, the nearest camp within
                    // 200 metres of the player. If neither gives a network stop, the id is tried
                    // as a stop itself.
                    var from = FlightNetwork.Of((string)args["from"] != null
                                   ? Camps.Get((string)args["from"])
                                   : Camps.NearestCamp(Me.transform.position, 200f))
                               ?? FlightNetwork.StopOf((string)args["from"]);
                    var to = FlightNetwork.StopOf((string)args["to"])
                        ?? throw new ArgumentException("to: a camp or perch id");
                    // Checked after "to", so a bad destination is reported before a missing start.
                    if (from == null)
                    {
                        throw new ArgumentException("not at a camp");
                    }
                    string blocked;
                    var route = FlightDialog.RouteTo(Me, from, to, out blocked);
                    // Gold is read before Fly, so goldBefore minus goldAfter shows what the flight
                    // took.
                    long goldBefore = Currency.Gold.Get(Me);
                    // The fare is 0 when no route was found, and in that case Fly is skipped and
                    // blocked carries the reason.
                    var fare = route == null ? 0 : FlightDialog.Cost(route.Price);
                    if (route != null)
                    {
                        FlightDialog.Fly(Me, route, fare);
                    }

                    result = new
                    {
                        blocked,
                        route = RouteView(route),
                        cost = fare,
                        goldBefore,
                        goldAfter = Currency.Gold.Get(Me),
                        riding = FlightRide.Active != null
                    };
                    return true;
                }
                case "flight_raw":
                    // A missing "camps" announces an empty list instead of throwing, and the pace
                    // is fixed at 1.
                    var names = (args["camps"] as JArray)?.Select(t => (string)t).ToList() ?? new List<string>();
                    Vector3? hall = (args["hall"] as JArray) is { } h
                        ? (Vector3?)new Vector3((float)h[0], 0, (float)h[1]) : null;
                    FlightServer.Announce(names, hall, 1f);
                    result = new { done = names };
                    return true;
                case "flight_land":
                    FlightServer.Landed();
                    result = new { done = true };
                    return true;
                case "flight_state":
                    // Live ride state when the client holds the ride; the server's view otherwise.
                    result = Player.m_localPlayer != null && !TestBridge.IsServer
                        ? new
                        {
                            active = FlightRide.State(),
                            passed = FlightRide.PassedLog.ToArray(),
                            gold = Currency.Gold.Get(Player.m_localPlayer),
                            pos = new float[]
                                { Me.transform.position.x, Me.transform.position.y, Me.transform.position.z }
                        }
                        : FlightServer.State();
                    return true;
                case "dualspec_unlock":
                {
                    var npc = (string)args["npc"];
                    // A null "npc" passes a null NPC on to the unlock, while an id that matches no
                    // NPC throws.
                    var d = npc == null ? null : Quests.QuestManager.Db.npcs.FirstOrDefault(n => n.id == npc)
                            ?? throw new ArgumentException($"no NPC {npc}");
                    // Gold is read before and after so the reply shows what the unlock cost next
                    // to its stated price.
                    long goldBefore = Currency.Gold.Get(Me);
                    string result0;
                    var unlocked = MasteryTrees.UnlockSpec2(Me, d, out result0);
                    result = new
                    {
                        unlocked, tc = result0, known = MasteryTrees.Spec2Unlocked(Me),
                        goldBefore, goldAfter = Currency.Gold.Get(Me), cost = MasteryTrees.Spec2Cost
                    };
                    return true;
                }
                case "dualspec_forget":
                {
                    MasteryTrees.TestForgetSpec2(Me);
                    // Returns the first NPC with the dual-spec role, or null when none exists, so
                    // a harness knows whom to visit next.
                    var rig = Quests.QuestManager.Db.npcs
                        .Where(n => n.role == "dualspec")
                        .Select(n => new { id = n.id, name = n.name, camp = n.camp })
                        .FirstOrDefault();
                    result = new { known = MasteryTrees.Spec2Unlocked(Me), Npc = (object)rig };
                    return true;
                }
                // set:{ability,rank} puts one ability at an exact rank; the reply reports every ability's rank,
                // the level and the gold.
                case "class_rank_probe":
                {
                    var def = ClassRegistry.Of(Me) ?? throw new InvalidOperationException("no class");
                    var set = args["set"] as JObject;
                    if (set != null)
                    {
                        // The ability name is matched case-insensitively against the class's own
                        // abilities; a name from another class throws.
                        var ab = def.Abilities.FirstOrDefault(a => string.Equals(a.Name, (string)set["ability"], System.StringComparison.OrdinalIgnoreCase))
                                 ?? throw new ArgumentException("ability");
                        Spellbook.TestSetRank(Me, ab, (int)set["rank"]);
                    }

                    result = new
                    {
                        classId = def.Id, level = Core.ProgressionData.Get(Me).Level, gold = Currency.Gold.Get(Me),
                        abilities = def.Abilities.Select(a => new
                        {
                            id = a.Name, rank = Spellbook.Rank(Me, a), max = a.MaxRank, gateL = a.RankLevels
                        }).ToArray()
                    };
                    return true;
                }
                case "dualspec_set":
                {
                    // A missing "unlocked" counts as false and forgets the spec, so the bare
                    // command clears it.
                    if ((args["unlocked"] ?? false).Value<bool>())
                    {
                        MasteryTrees.TestSetSpec2(Me);
                    }
                    else
                    {
                        MasteryTrees.TestForgetSpec2(Me);
                    }

                    result = new { known = MasteryTrees.Spec2Unlocked(Me) };
                    return true;
                }
                // Every class trainer with its quests; -1 means the trainer teaches without a level cap.
                case "class_trainers":
                    result = new
                    {
                        cap = Spellbook.TrainerCap,
                        trainers = Quests.QuestManager.Db.npcs
                            .Where(n => n.role == "classtrainer")
                            .Select(n => (object)new
                            {
                                // A trainer without a camp is reported at "starter", and quests
                                // are matched to the trainer by NPC id.
                                id = n.id,
                                name = n.name,
                                title = n.title,
                                classId = n.classId,
                                camp = n.camp ?? "starter",
                                teachesUpTo = Spellbook.TeachesUpTo(n) == int.MaxValue ? -1 : Spellbook.TeachesUpTo(n),
                                quests = Quests.QuestManager.Db.quests
                                    .Where(q => q.npc == n.id)
                                    .Select(q => new { id = q.id, minLevel = q.minLevel })
                                    .ToArray()
                            })
                            .ToArray()
                    };
                    return true;
                default:
                    return false;
            }
        }

        private static bool TryHandleFlyby(string cmd, JObject args, out object result)
        {
            result = null;
            // Every other name goes to TryHandleFlybyExtra, so this handler returns whatever that
            // one returns.
            if (cmd != "freecam_path")
            {
                return TryHandleFlybyExtra(cmd, args, out result);
            }

            // status and stop are checked before the in-game test, so both work when no local
            // player exists.
            if ((args["status"] ?? false).Value<bool>())
            {
                result = FlyStatus();
                return true;
            }

            if ((args["stop"] ?? false).Value<bool>())
            {
                var was = _flyActive;
                // Stopping lands a carried player unless "land" is false, and turns the free
                // camera off unless "keepCamera" is true.
                var land = (args["land"] ?? true).Value<bool>();
                var keep = (args["keepCamera"] ?? false).Value<bool>();
                FlyEnd(land, keep);
                result = new { wasFlying = was, status = FlyStatus() };
                return true;
            }

            if (Player.m_localPlayer == null)
            {
                throw new InvalidOperationException("not in game");
            }

            var points = args["points"] as JArray;
            if (points == null)
            {
                throw new ArgumentException("points: [{x,y,z,yaw,pitch,fov?}, ...] needed");
            }

            if (points.Count < 1)
            {
                throw new ArgumentException("points is empty");
            }

            // A missing "seconds" gives 10. Any value up to 0.05 is refused, not only zero or
            // negative ones.
            var seconds = (float)(args["seconds"] ?? 10f);
            if (seconds <= 0.05f)
            {
                throw new ArgumentException("seconds must be > 0");
            }

            if (_flyActive)
            {
                // Landing is skipped and the camera kept because the new path takes over at once;
                // carry is set again below to match the new request.
                FlyEnd(false, true); // a new path replaces one in flight, without touching the player
            }

            _flyKeys.Clear();
            // A key that does not give a fov inherits the previous key's, so the zoom holds
            // instead of jumping back to the default.
            var fov0 = _freeCamFov > 1f ? _freeCamFov : 60f;
            foreach (var p in points)
            {
                // Example: fovs of 40, none and 90 give keys of 40, 40 and 90. Each fov is then
                // clamped to 10 through 120, and pitch to plus or minus 89 so the view never flips
                // over the pole.
                var fov = (float?)p["fov"] ?? (_flyKeys.Count > 0 ? _flyKeys[_flyKeys.Count - 1].Fov : fov0);
                _flyKeys.Add(new FlyKey
                {
                    Pos = new Vector3((float)p["x"], (float)p["y"], (float)p["z"]),
                    Yaw = (float?)p["yaw"] ?? 0f,
                    Pitch = Mathf.Clamp((float?)p["pitch"] ?? 0f, -89f, 89f),
                    Fov = Mathf.Clamp(fov, 10f, 120f)
                });
            }

            // Unwrap yaw so a target of 350 degrees reads as -10, not 350 - otherwise the
            // camera whips the long way round.
            for (var i = 1; i < _flyKeys.Count; i++)
            {
                var k = _flyKeys[i];
                // DeltaAngle gives the shortest signed turn. Example: keys at yaw 10 then 350 give
                // DeltaAngle(10, 350) = -20, so the second key is stored as -10.
                k.Yaw = _flyKeys[i - 1].Yaw + Mathf.DeltaAngle(_flyKeys[i - 1].Yaw, k.Yaw);
                _flyKeys[i] = k;
            }

            var lk = args["lookAt"];
            // lookAt is used only when it is a JSON object; anything else clears it, so an old
            // target never carries over into a new path.
            _flyLookAt = lk != null && lk.Type == JTokenType.Object
                ? new Vector3((float)lk["x"], (float)lk["y"], (float)lk["z"])
                : (Vector3?)null;
            _flySeconds = seconds;
            _flyEase = ((string)args["ease"] ?? "smooth").ToLowerInvariant();
            // ramp defaults to 0.2 and is held between 0.01 and 0.5. The ease name is lowercased
            // so matching it ignores case.
            _flyRamp = Mathf.Clamp((float?)args["ramp"] ?? 0.2f, 0.01f, 0.5f);
            _flyLoop = (args["loop"] ?? false).Value<bool>();
            // A closed shot is a ring: the last key meets the first and the camera keeps going
            // round.
            _flyClosed = _flyLoop && _flyKeys.Count > 2;
            if (_flyClosed && Vector3.Distance(_flyKeys[0].Pos, _flyKeys[_flyKeys.Count - 1].Pos) < 0.01f)
            {
                // Example: a loop of four keys whose last equals its first becomes a ring of three
                // keys.
                _flyKeys.RemoveAt(_flyKeys.Count - 1); // first == last just doubles the segment
            }

            // Hold-for-load is on by default. maxStall defaults to 8 and is never below 0; the
            // stall counters and the area check are reset so a new path never inherits the last
            // one's stalls.
            _flyHoldForLoad = (args["holdForLoad"] ?? true).Value<bool>();
            _flyMaxStall = Mathf.Max(0f, (float?)args["maxStall"] ?? 8f);
            _flyElapsed = 0f;
            _flyStalls = 0;
            _flyStalledTotal = _flyStallNow = 0f;
            _flyAreaReady = true;
            _flyNextCheck = 0;
            // Runs after the keys are final, including the ring trim, so the arc lengths match the
            // keys the camera will follow.
            FlyBuildArc();
            // Carry is on by default and is only begun or ended when the current state differs
            // from the request.
            var carryIn = (args["carry"] ?? true).Value<bool>();
            if (carryIn && !_flyCarry)
            {
                FlyCarryBegin();
            }
            else if (!carryIn && _flyCarry)
            {
                FlyCarryEnd(false);
            }

            _flyActive = _flyPlaying = true;
            _freeCam = true; // keeps suppressing player input/movement for the run
            // The camera is placed at the pose for time 0 right away, so the first frame starts on
            // the first key and not at the old camera spot.
            FlyPose(0f, out var p0, out var e0, out var f0);
            _freeCamPos = p0;
            _freeCamEuler = e0;
            _freeCamFov = f0;
            if (_flyCarry)
            {
                // A carried player is moved to the start pose too, so player and camera begin
                // together.
                FlyCarryMove(p0);
            }

            ProbeStart(args["probe"]);
            // Optional recording rides along with the path; freecam_path stop stops it too, so
            // the file is never left running.
            if (args["record"] != null && args["record"].Type == JTokenType.String)
            {
                // Passing true ties the recording to the path, which is why FlyEnd stops it.
                RecStart(args, true, seconds);
            }

            // length is the last entry of the arc lengths, rounded to one decimal, or 0 when none
            // were built.
            result = new
            {
                started = true,
                keys = _flyKeys.Count,
                seconds,
                length = Math.Round(_flyArcLen.Count > 0 ? _flyArcLen[_flyArcLen.Count - 1] : 0f, 1),
                ease = _flyEase,
                loop = _flyLoop,
                carry = _flyCarry
            };
            return true;
        }

        // Everything a harness needs to tell a finished shot from a stuck one without
        // parsing JSONL.
        private static object FlyStatus() => new
        {
            active = _flyActive,
            playing = _flyPlaying,
            frozen = _flyActive && !_flyPlaying,
            progress = _flySeconds > 0f ? Math.Round(Mathf.Clamp01(_flyElapsed / _flySeconds), 4) : 0d,
            elapsed = Math.Round(_flyElapsed, 2),
            seconds = _flySeconds,
            length = Math.Round(_flyArcLen.Count > 0 ? _flyArcLen[_flyArcLen.Count - 1] : 0f, 1),
            loop = _flyLoop,
            carry = _flyCarry,
            areaReady = _flyAreaReady,
            stalls = _flyStalls,
            progressNow = ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(_freeCamPos),
            zoneLoaded = ZoneSystem.instance != null && ZoneSystem.instance.IsActiveAreaLoaded(),
            pid = System.Diagnostics.Process.GetCurrentProcess().Id,
            resolution = new[] { Screen.width, Screen.height },
            fullscreen = Screen.fullScreen,
            stalledTotal = Math.Round(_flyStalledTotal, 2),
            pos = new[] { Math.Round(_freeCamPos.x, 2), Math.Round(_freeCamPos.y, 2), Math.Round(_freeCamPos.z, 2) },
            yaw = Math.Round(_freeCamEuler.y, 1),
            pitch = Math.Round(_freeCamEuler.x, 1),
            fov = Math.Round(_freeCamFov, 1),
            inputSuppressed = _freeCam,
            fps = Time.unscaledDeltaTime > 0f ? Math.Round(1f / Time.unscaledDeltaTime) : 0d,
            recording = RecStatus(),
            probe = ProbeStatus()
        };

        /// <summary>
        /// Ends a path or a carry, whichever is running, landing the player and keeping the free
        /// camera; with neither running it does nothing.
        /// </summary>
        private static void FlyAbort()
        {
            if (_flyActive || _flyCarry)
            {
                FlyEnd(true, true);
            }
        }

        /// <summary>
        /// The flags are cleared first, then a recording started with the path is stopped, then a
        /// carried player is put down, landing only when land is true. The free camera, and so the
        /// input lock, is kept only when keepCamera is true.
        /// </summary>
        private static void FlyEnd(bool land, bool keepCamera)
        {
            _flyActive = _flyPlaying = false;
            if (_recWithPath)
            {
                RecStop("path stopped");
            }

            if (_flyCarry)
            {
                FlyCarryEnd(land);
            }

            if (!keepCamera)
            {
                _freeCam = false;
            }
        }
    }
}
