using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.World
{
    /// <summary>
    /// The Valkyrie the player rides to another starting point. Vanilla's own mount is
    /// used: the character is held at the mount's attach point, and the mount is moved
    /// along the legs — up out of the player's start, over each point to fly over, and
    /// down to the destination.
    /// </summary>
    public class FlightRide : MonoBehaviour
    {
        public const float CruiseSpeed = 42f;
        private const float TurnRate = 1.1f;        // rad/s when banking
        private const float ClimbSpeed = 14f;       // m/s
        private const float CruiseHeight = 70f;     // above the ground or the sea
        private const float DescentDistance = 160f; // from the final aim: begin coming down

        // Character.m_maxAirAltitude drives the fall damage when flying ends; keep it
        // tracking the player or the drop from flight height kills them on landing.
        private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitude =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        // What the current ride is passing over, most recent last.
        public static readonly List<string> PassedLog = new List<string>();

        private readonly List<Vector3> _over = new List<Vector3>();
        private readonly List<string> _overNames = new List<string>();
        private Transform _attach;
        private Vector3 _attachOffset;
        private Animator _animator;
        private Vector3 _target;
        private string _destinationName;
        private int _next;          // index into _over of the next point to fly over
        private Vector3 _heading;
        private float _pace = 1f;
        private Phase _phase;
        private float _flyAwayUntil;

        private enum Phase { Ascend, Cruise, Descend, FlyAway }

        public static FlightRide Active { get; private set; }

        /// <summary>A ride with no points to fly over.</summary>
        public static bool Begin(Player p, Vector3 destination, string destinationName,
            float pace = 1f)
        {
            return Begin(p, null, null, destination, destinationName, pace);
        }

        // ---------------------------------------------------------------- start

        /// <param name="over">Points to fly over, in order, between the player and the destination.</param>
        public static bool Begin(Player p, IList<Vector3> over, IList<string> overNames,
            Vector3 destination, string destinationName, float pace = 1f)
        {
            if (Active != null)
            {
                return false;
            }

            GameObject ride = LocalPrefab.Spawn("Valkyrie", p.transform.position + Vector3.up * 2f,
                p.transform.rotation, copy =>
                {
                    Valkyrie v = copy.GetComponent<Valkyrie>();
                    FlightRide r = copy.AddComponent<FlightRide>();
                    r._attach = v != null ? v.m_attachPoint : copy.transform;
                    r._attachOffset = v != null ? v.m_attachOffset : new Vector3(0f, 0f, 1f);
                });
            if (ride == null)
            {
                Plugin.Log.LogWarning("Valkyrie prefab not found; teleporting instead");
                p.TeleportTo(destination + Vector3.up, p.transform.rotation, true);
                return true;
            }

            FlightRide flight = ride.GetComponent<FlightRide>();
            flight._animator = ride.GetComponentInChildren<Animator>();
            flight._target = destination;
            flight._destinationName = destinationName;
            if (over != null) flight._over.AddRange(over);
            if (overNames != null) flight._overNames.AddRange(overNames);
            while (flight._overNames.Count < flight._over.Count) flight._overNames.Add("a camp");
            flight._next = 0;
            flight._heading = Flat(flight.Aim - p.transform.position).normalized;
            flight._pace = Mathf.Clamp(pace, 0.2f, 1f);
            flight._phase = Phase.Ascend;

            Active = flight;
            PassedLog.Clear();
            p.SetIntro(true);
            p.Message(MessageHud.MessageType.Center, flight._over.Count > 0
                ? "Flying to " + destinationName + ", over " + string.Join(", ", flight._overNames.ToArray())
                : "Flying to " + destinationName, 0, null);
            return true;
        }

        /// <summary>Where the Valkyrie is heading right now: the next point to fly over, or the destination once there are none left.</summary>
        private Vector3 Aim
        {
            get { return _next < _over.Count ? _over[_next] : _target; }
        }

        /// <summary>What the supervisor sees of the ride in progress — null when not flying.</summary>
        public static object State()
        {
            if (Active == null)
            {
                return null;
            }
            return new
            {
                phase = Active._phase.ToString(),
                over = Active._overNames.ToArray(),
                next = Active._next,
                destination = Active._destinationName,
                destinationPos = new[] { Active._target.x, Active._target.z },
                aim = new[] { Active.Aim.x, Active.Aim.z },
            };
        }

        // ---------------------------------------------------------------- fly

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead())
            {
                End(false);
                return;
            }

            float dt = Time.deltaTime;
            Vector3 pos = transform.position;

            switch (_phase)
            {
                case Phase.Ascend:
                {
                    float top = CruiseAltitude(pos);
                    pos.y = Mathf.MoveTowards(pos.y, top, ClimbSpeed * dt);
                    _heading = Flat(Aim - pos).normalized;
                    pos += _heading * (CruiseSpeed * _pace * 0.3f * dt);
                    if (pos.y >= top - 1f)
                    {
                        _phase = Phase.Cruise;
                    }
                    break;
                }

                case Phase.Cruise:
                {
                    Vector3 aim = Aim;
                    Vector3 want = Flat(aim - pos).normalized;
                    float distance = _next < _over.Count ? 40f : DescentDistance;

                    if (_heading.sqrMagnitude < 0.01f || (Vector3.Dot(_heading, want) < 0f && Utils.DistanceXZ(pos, aim) < 2f * distance))
                    {
                        _heading = want;
                    }
                    else
                    {
                        _heading = Flat(Vector3.RotateTowards(_heading, want, TurnRate * dt, 0f)).normalized;
                    }
                    pos += _heading * CruiseSpeed * _pace * dt;
                    pos.y = Mathf.MoveTowards(pos.y, CruiseAltitude(pos), ClimbSpeed * dt);

                    if (_next < _over.Count)
                    {
                        // The player is told they have come over a place; the mount keeps going.
                        if (Utils.DistanceXZ(pos, aim) < 40f)
                        {
                            p.Message(MessageHud.MessageType.TopLeft,
                                "Passing over " + _overNames[_next], 0, null);
                            PassedLog.Add(_overNames[_next]);
                            if (PassedLog.Count > 20) PassedLog.RemoveAt(0);
                            _next++;
                        }
                    }
                    else if (Utils.DistanceXZ(pos, _target) < DescentDistance)
                    {
                        _phase = Phase.Descend;
                    }
                    break;
                }

                case Phase.Descend:
                {
                    // Come down to the destination.
                    float ground;
                    if (!ZoneSystem.instance.GetGroundHeight(_target, out ground))
                    {
                        pos += Flat(_target - pos).normalized * 5f * dt;
                        break;
                    }
                    Vector3 end = new Vector3(_target.x, ground + 2.5f, _target.z);
                    float remaining = Utils.DistanceXZ(pos, end);
                    pos += Flat(end - pos).normalized * Mathf.Min(remaining, 25.2f * dt);
                    pos.y = Mathf.MoveTowards(pos.y, end.y, 19.6f * dt);
                    if (remaining < 1f && Mathf.Abs(pos.y - end.y) < 0.5f)
                    {
                        Drop(p, ground);
                        transform.position = pos;
                        return;
                    }
                    break;
                }

                case Phase.FlyAway:
                {
                    // Fly off ahead and upward, then leave.
                    pos += transform.forward * CruiseSpeed * dt + Vector3.up * ClimbSpeed * dt;
                    transform.position = pos;
                    if (Time.time > _flyAwayUntil)
                    {
                        Destroy(gameObject);
                    }
                    return;
                }
            }

            Vector3 move = Flat(pos - transform.position);
            if (move.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(move.normalized), 2.5f * dt);
            }
            transform.position = pos;
            Carry(p);
        }

        private void LateUpdate()
        {
            if (_phase != Phase.FlyAway && Player.m_localPlayer != null)
            {
                Carry(Player.m_localPlayer);
            }
        }

        private float CruiseAltitude(Vector3 pos)
        {
            float ground;
            float g = ZoneSystem.instance.GetGroundHeight(pos, out ground) ? ground : 0f;
            return Mathf.Max(g, ZoneSystem.instance.m_waterLevel) + CruiseHeight;
        }

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        // ---------------------------------------------------------------- strapping

        /// <summary>Holds the character at the mount's attach point.</summary>
        private void Carry(Player p)
        {
            p.transform.rotation = _attach.rotation;
            p.transform.position = _attach.position - p.transform.TransformVector(_attachOffset);
            Rigidbody rb = p.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = p.transform.position;
                if (!rb.isKinematic)
                {
                    rb.linearVelocity = Vector3.zero;
                }
            }
            MaxAirAltitude(p) = p.transform.position.y;
            if (ZNet.instance != null)
            {
                ZNet.instance.SetReferencePosition(p.transform.position);
            }
        }

        private void Drop(Player p, float ground)
        {
            p.transform.position = new Vector3(_target.x, ground + 0.5f, _target.z);
            MaxAirAltitude(p) = p.transform.position.y;
            Rigidbody rb = p.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = p.transform.position;
                if (!rb.isKinematic)
                {
                    rb.linearVelocity = Vector3.zero;
                }
            }
            p.SetIntro(false);
            FlightServer.Landed();
            p.Message(MessageHud.MessageType.Center, "Welcome to " + _destinationName, 0, null);
            AggroRules.RequestArrival();

            // Let the mount fly off into the sky rather than vanishing where it landed.
            if (_animator != null)
            {
                _animator.SetBool("dropped", true);
            }
            _phase = Phase.FlyAway;
            _flyAwayUntil = Time.time + 6f;
            Active = null;
        }

        private void End(bool dropped)
        {
            if (!dropped && Player.m_localPlayer != null)
            {
                Player.m_localPlayer.SetIntro(false);
            }
            if (!dropped)
            {
                FlightServer.Landed();
            }
            Active = null;
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (Active == this)
            {
                Active = null;
                FlightServer.Landed();
                // The server's hold on the leg must not outlive the ride.
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.SetIntro(false);
                }
            }
        }
    }

    /// <summary>
    /// The server side of the rides: a start its checks don't allow is refused and
    /// noted; otherwise the path and the time the leg may take are handed on.
    /// </summary>
    public static class FlightServer
    {
        public const string StartRpc = "ValheimMMO_FlightStart";
        public const string EndRpc = "ValheimMMO_FlightEnd";
        public const float StartRadius = 120f;
        public const float SlackSeconds = 120f;

        // Read back by the in-game supervisor: what has been noted about rides, most recent last.
        public static readonly List<string> Log = new List<string>();
        private static ZRoutedRpc _registeredOn;

        /// <summary>Registers the server's handlers for the start and end of a ride,
        /// once for each RPC instance.</summary>
        public static void Tick()
        {
            if (ZRoutedRpc.instance == null)
            {
                _registeredOn = null;
                return;
            }
            if (ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                return;
            }
            _registeredOn = ZRoutedRpc.instance;
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                ZRoutedRpc.instance.Register<ZPackage>(StartRpc, RPC_Start);
                ZRoutedRpc.instance.Register<ZPackage>(EndRpc, RPC_End);
            }
        }

        public static void Announce(IList<string> campIds, Vector3? hall = null, float pace = 1f)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.IsServer())
            {
                return;
            }
            // The route goes as ids, not coordinates, so the server checks it against
            // its own table.
            ZPackage pkg = new ZPackage();
            pkg.Write(string.Join(",", campIds.ToArray()));
            pkg.Write(hall.HasValue);
            pkg.Write(hall ?? Vector3.zero);
            pkg.Write(pace);
            ZRoutedRpc.instance.InvokeRoutedRPC(StartRpc, pkg);
        }

        public static void Landed()
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.IsServer())
            {
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(EndRpc, new ZPackage());
        }

        private static void Note(string line)
        {
            Plugin.Log.LogInfo("Flights: " + line);
            Log.Add(line);
            if (Log.Count > 50) Log.RemoveAt(0);
        }

        private static void RPC_Start(long sender, ZPackage pkg)
        {
            // With flights switched off the server ignores every start.
            if (!WorldSwitches.FlightsOn)
            {
                return;
            }
            string ids = pkg.ReadString();
            bool hasHall = pkg.ReadBool();
            Vector3 hall = pkg.ReadVector3();
            float pace = Mathf.Clamp(pkg.ReadSingle(), 0.2f, 1f);

            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            string who = peer?.m_playerName ?? sender.ToString();
            string ip = peer?.m_socket?.GetHostName();
            List<string> route = ids.Split(new[] { ',' },
                System.StringSplitOptions.RemoveEmptyEntries).ToList();

            List<Vector3> path;
            float seconds;
            string refused = Check(sender, route, hasHall ? (Vector3?)hall : null, pace,
                out path, out seconds);
            if (refused != null)
            {
                Note(who + ": refused flight " + ids + (hasHall ? " + hall" : "") + ": " + refused);
                ValheimMMO.Server.AntiCheat.Report(ip, who, "flight not allowed: " + refused, true);
                return;
            }
            ValheimMMO.Server.AntiCheat.ExpectFlight(sender, path, seconds, false);
            Note(string.Format("{0}: flight {1}{2}, {3:0} s allowed", who, ids,
                hasHall ? " + hall" : "", seconds));
        }

        /// <summary>
        /// Whether a ride is permissible, and the path and time it is checked against.
        /// </summary>
        public static string Check(long sender, List<string> ids, Vector3? hall, float pace,
            out List<Vector3> path, out float seconds)
        {
            path = new List<Vector3>();
            seconds = 0f;
            if (ids.Count == 0 || (ids.Count == 1 && !hall.HasValue))
            {
                return "no route";
            }
            FlightNetwork.Stop start = FlightNetwork.StopOf(ids[0]);
            if (start == null)
            {
                return "unknown stop " + ids[0];
            }
            ZDO body = ValheimMMO.QuickWins.Hearthstone.BodyOf(sender);
            if (body != null && Utils.DistanceXZ(body.GetPosition(), start.Position) > start.StartRadius)
            {
                return string.Format("took off {0:0} m from {1}",
                    Utils.DistanceXZ(body.GetPosition(), start.Position), start.Name);
            }
            float price;
            if (FlightNetwork.PriceOf(ids, out price) < 0)
            {
                return "the route leaves the Valkyries' roads (" + string.Join(" > ", ids.ToArray()) + ")";
            }
            string dungeon = ValheimMMO.Dungeons.DungeonServer.NameOf(sender);
            foreach (string id in ids)
            {
                // A perch may be part of a route only once it has been found.
                if (FlightNodes.Find(id) != null && !FlightNodeServer.IsFound(dungeon, id))
                {
                    return "perch not found yet: " + id;
                }
            }
            if (start.IsNode)
            {
                string refused = FlightNodeServer.DepartureRefusal(sender, dungeon, body);
                if (refused != null)
                {
                    return refused;
                }
            }
            // The hall is the rider's guild's, where the server's own table of halls has it.
            string guild = ValheimMMO.Guilds.GuildServer.GuildOf(ValheimMMO.Guilds.GuildServer.NameOf(sender))?.Name;
            if (hall.HasValue && !ValheimMMO.Guilds.GuildHallServer.Halls.Any(h => h.Guild == guild
                && Utils.DistanceXZ(h.Position, hall.Value) < h.Radius))
            {
                return "no hall of the rider's guild there";
            }
            // The path: every stop in turn, then the hall when there is one.
            path.AddRange(ids.Select(id => FlightNetwork.StopOf(id).Position));
            if (hall.HasValue)
            {
                price += Utils.DistanceXZ(path[path.Count - 1], hall.Value);
                path.Add(hall.Value);
            }
            seconds = price / (FlightRide.CruiseSpeed * pace) + SlackSeconds;
            return null;
        }

        private static void RPC_End(long sender, ZPackage pkg)
        {
            ValheimMMO.Server.AntiCheat.EndFlight(sender);
        }

        /// <summary>What the supervisor sees: the flights in progress, the log and the roads.</summary>
        public static object State()
        {
            // The roads as they now are, for the supervisor to draw.
            return new
            {
                flight = ValheimMMO.Server.AntiCheat.FlightsState(),
                log = Log.ToArray(),
                edges = FlightNetwork.Edges(),
            };
        }
    }
}
