using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Pets;
using ValheimMMO.Server;
using ValheimMMO.World;

namespace ValheimMMO.Building
{
    /// <summary>
    /// The server's part of basements: keeping the list of every door in the world,
    /// judging what is placed in or near them, answering requests to go down, come
    /// up or fill one in, and sending out anyone who is underground without leave.
    /// Replies go to the asking peer only.
    /// </summary>
    [HarmonyPatch]
    public static class BasementServer
    {
        /// <summary>Client → server, to a character's peer: a token.</summary>
        public const string ReqRpc = "ValheimMMO_Basement";
        /// <summary>Server → client, to a peer: an answer sent to nobody else.</summary>
        public const string ReplyRpc = "ValheimMMO_BasementReply";

        // A creature within this distance that is targeting a character keeps them
        // from going down.
        private const float HuntRadius = 40f;

        // How long after being let down or sent up a character is left unchecked.
        private const float GraceSeconds = 8f;

        // Seconds between underground checks.
        private const float WatchEvery = 1f;

        /// <summary>Set once the world's doors have been counted.</summary>
        internal static bool Scanned;
        private static ZRoutedRpc _registeredOn;
        private static float _nextWatch;
        private static ValheimMMO.Server.ZdoSet _doors;

        /// <summary>
        /// Everything here is server-only. Without ZDOMan there are no objects to look up, so every
        /// entry point returns early while this is false.
        /// </summary>
        private static bool Active =>
            ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null;

        private static void Note(string line)
        {
            Log.Add($"{DateTime.UtcNow:HH:mm:ss} {line}");
            // Keeps at most forty notes. On the forty-first the oldest is dropped, so the panel's
            // log stays oldest-first.
            if (Log.Count > 40)
            {
                Log.RemoveAt(0);
            }

            Plugin.Log.LogInfo("Basements: " + line);
        }

        public static void Tick()
        {
            if (!Active || ZRoutedRpc.instance == null)
            {
                // Once the world is gone, the next one must count its doors afresh.
                if (ZNet.instance == null)
                {
                    // Clearing this makes the next ZRoutedRpc instance get the request handler
                    // registered again.
                    _registeredOn = null;
                    Scanned       = false;
                    Basements.Registry.Clear();
                    Checked.Clear();
                    Granted.Clear();
                }

                // A client, or a server still starting up, does nothing further here.
                return;
            }

            // The handler is registered only once per ZRoutedRpc instance. The reference check
            // stops a second registration on the same instance and catches a new instance after a
            // reconnect.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(ReqRpc, RPC_Request);
            }

            // Make sure the door index is being tracked.
            var _ = Doors;
            // A dedicated host waits for CharacterServer before counting doors. Until Scanned is
            // set, RegisterPlaced and Piece_Awake ignore everything.
            if (!Scanned && (CharacterServer.Active || !ZNet.instance.IsDedicated()))
            {
                Scan();
            }

            // Watch runs at most once per WatchEvery second, however often Tick is called.
            if (Time.time < _nextWatch)
            {
                return;
            }

            _nextWatch = Time.time + WatchEvery;
            Watch();
        }

        // The world's basement doors, kept up to date as they come and go.
        private static ValheimMMO.Server.ZdoSet Doors
        {
            get
            {
                if (_doors != null)
                {
                    return _doors;
                }

                _doors = ValheimMMO.Server.WorldIndex.Track("basementDoors", Basements.PrefabHash);
                // The handler is attached once, when the index is first created. A door that
                // leaves the world drops out of the registry and out of Checked.
                _doors.Removed += z =>
                {
                    Basements.Registry.Remove(z.m_uid);
                    Checked.Remove(z.m_uid);
                };
                return _doors;
            }
        }

        private static void Scan()
        {
            // Scanned stays false while the index is not ready, so Tick tries again on each later
            // call.
            if (!Doors.Ready)
            {
                return;
            }

            Scanned = true;

            foreach (var z in Doors.LiveNow())
            {
                Basements.Registry[z.m_uid] = Basements.FromZdo(z);
                // Doors counted here are marked checked, so Piece_Awake records them as they load
                // instead of judging them again.
                Checked.Add(z.m_uid);
            }

            Plugin.Log.LogInfo($"Basements: {Basements.Registry.Count} in the world");
        }

        public static void RegisterPlaced(ZDO zdo)
        {
            // Before the first scan this is ignored; Scan picks the door up itself.
            if (!Active || !Scanned || zdo == null || zdo.GetPrefab() != Basements.PrefabHash)
            {
                return;
            }

            Basements.Registry[zdo.m_uid] = Basements.FromZdo(zdo);
            Checked.Add(zdo.m_uid);
        }

        #region Around the dedicated host

        /// <summary>
        /// On a dedicated host, where each peer's character is and where its
        /// reference point is.
        /// </summary>
        public static void AddViewers(List<Vector3> viewers)
        {
            if (!Active || !ZNet.instance.IsDedicated())
            {
                return;
            }

            // Each peer adds up to two points: its character, when it has one, and always its
            // reference point.
            foreach (var peer in ZNet.instance.GetPeers())
            {
                var body = peer.m_characterID.IsNone()
                    ? null
                    : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (body != null)
                {
                    viewers.Add(body.GetPosition());
                }

                viewers.Add(peer.GetRefPos());
            }
        }

        private static string NameOf(long peer)
        {
            // The listen-server host has no peer record of its own, so its own id resolves to the
            // local player's name.
            return peer == ZNet.GetUID() && Player.m_localPlayer != null
                ? Player.m_localPlayer.GetPlayerName()
                : CharacterServer.CharacterOf(peer);
        }

        private static string AccountOf(long creator)
        {
            return CharacterServer.ByPlayerId(creator)?.Account;
        }

        /// <summary>How many doors an account owns.</summary>
        public static int Owned(string account)
        {
            // A null or empty account owns nothing. A door counts only when its creator's account
            // can be found and matches exactly.
            return string.IsNullOrEmpty(account)
                ? 0
                : Basements.Registry.Values.Count(d => AccountOf(d.Creator) == account);
        }
        /// <summary>
        /// With no setting the limit is 3. A negative setting clamps to 0, which refuses every door
        /// for any account that is known.
        /// </summary>
        public static int Limit => Basements.MaxPerAccount == null
            ? 3
            : Mathf.Max(0, Basements.MaxPerAccount.Value);

        #endregion
        #region Who may go down

        private static bool IsOwner(string name, BasementDoor d)
        {
            var owner = CharacterServer.ByPlayerId(d.Creator);
            // Names match case-insensitively, or when both names belong to the same account.
            return owner != null && name != null &&
                   (string.Equals(owner.Name, name, StringComparison.OrdinalIgnoreCase) ||
                    Territory.TerritoryServer.SameAccountNames(owner.Name, name));
        }

        /// <summary>
        /// Whoever may go down this dive: the one who built the door; where a ward
        /// stands over it, anyone that ward lets through its doors; otherwise the
        /// builder's party.
        /// </summary>
        public static bool MayEnter(long peer, string name, BasementRoom room, out string why)
        {
            why = null;
            // With no character system running, everyone may go down.
            if (!CharacterServer.Active || IsOwner(name, room.Door))
            {
                return true;
            }

            var owner = CharacterServer.ByPlayerId(room.Door.Creator)?.Name ?? "someone";
            // Where a ward stands, only the ward decides: party membership no longer counts.
            if (Basements.Warded(room.RootPos))
            {
                if (Territory.TerritoryServer.AllowedFor(peer, room.RootPos, Territory.WardPerm.Doors))
                {
                    return true;
                }

                why = $"The ward over {owner}'s basement doesn't let you in.";
                return false;
            }

            // The party check runs only when the owner's name is known.
            if (owner != "someone" && Territory.PartyRegistry.SameParty(owner, name))
            {
                return true;
            }

            why = $"This is {owner}'s basement: only they, their party and those a ward over it lets through may go down.";
            return false;
        }

        /// <summary>A creature that is targeting this character, near enough to matter.</summary>
        private static string HuntedBy(long peer, Vector3 at)
        {
            var record = ZNet.instance.GetPeer(peer);
            // A peer record's character id is used. The host itself falls back to the local
            // player, and anyone else without a record gets None, so nobody counts as hunted.
            var me     = record?.m_characterID ?? (peer == ZNet.GetUID() && Player.m_localPlayer != null
                             ? Player.m_localPlayer.GetZDOID()
                             : ZDOID.None);
            if (me.IsNone())
            {
                return null;
            }

            foreach (var ai in BaseAI.BaseAIInstances)
            {
                // The distance is measured from the character's feet, in three dimensions.
                if (ai == null || Vector3.Distance(ai.transform.position, at) > HuntRadius)
                {
                    continue;
                }

                var target = ai.GetTargetCreature();
                if (target != null && target.GetZDOID() == me)
                {
                    return ai.GetComponent<Character>()?.GetHoverName() ?? "a creature";
                }
            }

            return null;
        }

        #endregion
        #region Building

        /// <summary>
        /// What is wrong with placing this piece here, or null: what a basement
        /// refuses inside it, where a door may not be set on the ground, and how many
        /// doors an account may own.
        /// </summary>
        public static string Problem(GameObject piece, Vector3 at, bool door, long creator)
        {
            // Switching basements off blocks only doors. Pieces already inside are still judged
            // below.
            if (door && !Basements.On)
            {
                return "Basements are switched off on this realm.";
            }

            if (Basements.IsBasement(at))
            {
                var refusal = Basements.InsideRefusal(piece, at, door);
                if (refusal != null)
                {
                    return refusal;
                }
            }
            else if (door)
            {
                var near = Basements.GroundRefusal(at, NearWorldPlace);
                if (near != null)
                {
                    return near;
                }

                // The door must stand on the ground itself, not on a floor or wall.
                if (ZoneSystem.instance != null &&
                    ZoneSystem.instance.GetGroundHeight(at, out var ground) &&
                    Mathf.Abs(at.y - ground) > 1.5f)
                {
                    return "Set the basement on the ground, not on a floor or a wall.";
                }
            }

            if (door)
            {
                var account = AccountOf(creator);
                // A creator with no known account skips the limit. A new door is not yet in the
                // registry when judged, so with the limit at 3, owning 3 refuses a fourth.
                if (account != null && Owned(account) >= Limit)
                {
                    return $"You already have {Limit} basements (the most an account may own).";
                }
            }

            return null;
        }

        /// <summary>
        /// Why a basement may not be dug here because a location of the world stands
        /// near: each location in this zone and the ones around it keeps a clearance
        /// beyond its own radius.
        /// </summary>
        private static string NearWorldPlace(Vector3 at)
        {
            if (ZoneSystem.instance == null)
            {
                return null; // no terrain generator, no locations to keep clear of
            }

            var zone = ZoneSystem.GetZone(at);
            // The check covers the 3×3 zones around the spot, at most one location per zone.
            for (var dx = -1; dx <= 1; dx++)
            for (var dz = -1; dz <= 1; dz++)
            {
                if (!ZoneSystem.instance
                        .m_locationInstances
                        .TryGetValue(new Vector2s((short)(zone.x + dx), (short)(zone.y + dz)),
                            out var location) ||
                    location.m_location == null)
                {
                    continue;
                }

                // The clearance is the larger radius plus 20 m, measured in XZ only. With an
                // exterior radius of 12 and an interior one of 8, nothing may be dug within 32 m.
                var reach = Mathf.Max(location.m_location.m_exteriorRadius,
                                location.m_location.m_interiorRadius) +
                            10f + 10f;
                if (Utils.DistanceXZ(location.m_position, at) < reach)
                {
                    return "No basements this close to a place of the world (a dungeon, a village, an altar).";
                }
            }

            return null;
        }

        /// <summary>Pieces placed in or as a basement are judged once; what is refused is taken down.</summary>
        [HarmonyPatch(typeof(Piece), nameof(Piece.Awake))]
        [HarmonyPostfix]
        private static void Piece_Awake(Piece __instance)
        {
            // Nothing is judged before the first scan, so doors already in the world are not
            // mistaken for new ones.
            if (!Active || !Scanned)
            {
                return;
            }

            var nv = __instance.GetComponent<ZNetView>();
            var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null)
            {
                return;
            }

            var door = zdo.GetPrefab() == Basements.PrefabHash;
            var at   = __instance.transform.position;
            if (!door && !Basements.IsBasement(at))
            {
                return;
            }
            // Only doors and pieces inside a basement reach this line, so surface pieces never
            // enter Checked. Once added, a piece is skipped on every later load.
            if (!Checked.Add(zdo.m_uid))
            {
                return; // judge each piece once
            }

            // Pieces with no owner, or owned by the server, are only recorded; a
            // piece a client placed is judged after the fact and its maker told.
            var creator = zdo.GetLong(ZDOVars.s_creator, 0);
            // An owner of 0 or of the server's session means the piece was loaded or made
            // server-side, not placed by a client just now.
            if (zdo.GetOwner() == 0 || zdo.GetOwner() == ZDOMan.GetSessionID())
            {
                if (door && !Basements.Registry.ContainsKey(zdo.m_uid))
                {
                    Basements.Registry[zdo.m_uid] = Basements.FromZdo(zdo);
                }

                return;
            }

            var problem = Problem(__instance.gameObject, at, door, creator);
            if (problem != null)
            {
                Note($"took down {Utils.GetPrefabName(__instance.gameObject)} by {CharacterServer.ByPlayerId(creator)?.Name ?? creator.ToString()} at {at.x:0},{at.y:0},{at.z:0}: {problem}");
                // The maker is told before the piece goes, while its owner id is still the
                // client's.
                Tell(zdo.GetOwner(), problem);
                if (Basements.IsBasement(at))
                {
                    // Move it somewhere reachable first, so what it drops can be
                    // picked up.
                    var room = Basements.RoomAt(at, 6f);
                    var home = room == null
                        ? PetServer.PositionOf(zdo.GetOwner()) ?? Basements.GroundBelow(at)
                        : room.Clamp(at);
                    __instance.transform.position = home;
                }

                // The refund drops here, after the move, so it lands where it can be reached.
                __instance.DropResources(null);
                // The server takes ownership before destroying, so the destroy acts from the
                // owning side.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZNetScene.instance.Destroy(__instance.gameObject);
            }
            else if (door)
            {
                Basements.Registry[zdo.m_uid] = Basements.FromZdo(zdo);
                Note($"{CharacterServer.ByPlayerId(creator)?.Name ?? creator.ToString()} built a {(Basements.IsBasement(at) ? "cellar" : "basement")} at {at.x:0},{at.y:0},{at.z:0}");
                // The "built" reply carries no body beyond its kind.
                Reply(zdo.GetOwner(), "built", _ => { });
            }
        }

        #endregion
        #region Client ↔ server

        /// <summary>
        /// Wire format: the kind string first, then whatever the body writes. The client must read
        /// in that same order.
        /// </summary>
        private static void Reply(long peer, string kind, Action<ZPackage> body)
        {
            var pkg = new ZPackage();
            pkg.Write(kind);
            body(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, pkg);
        }

        private static void Tell(long peer, string text) =>
            Reply(peer, "msg", p => p.Write(text));

        private static void Go(long peer, Vector3 to, Quaternion rot, string text) =>
            Reply(peer, "go", p =>
            {
                p.Write(to);
                p.Write(rot);
                // Null text is written as an empty string, so the client always has a string to
                // read.
                p.Write(text ?? "");
            });

        /// <summary>
        /// Unknown kinds fall through the switch silently. Reading the door id inside the try turns
        /// a short package into a message rather than a thrown handler.
        /// </summary>
        private static void RPC_Request(long sender, ZPackage pkg)
        {
            if (!Active)
            {
                return;
            }

            var kind = pkg.ReadString();
            var who  = NameOf(sender);
            // A peer with no character chosen can do nothing here.
            if (who == null)
            {
                Tell(sender, "Pick a character first.");
                return;
            }

            try
            {
                switch (kind)
                {
                    case "enter":
                        Enter(sender, who, pkg.ReadZDOID());
                        break;
                    case "leave":
                        Leave(sender, who);
                        break;
                    case "fill":
                        Fill(sender, who, pkg.ReadZDOID());
                        break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Basements: {kind} from {who} failed: {ex.Message}");
                Tell(sender, "The server could not do that.");
            }
        }

        /// <summary>What would stop a character going down this door, or null — with the room itself.</summary>
        public static string EnterProblem(long peer, string name, ZDOID id, out BasementRoom room)
        {
            // Checks run cheapest first. The room is set only from the RoomOf step on, so after a
            // MayEnter refusal it is non-null even though a problem is returned.
            room = null;
            if (!Basements.On)
            {
                return "Basements are switched off on this realm.";
            }

            var door = Basements.FromZdo(ZDOMan.instance.GetZDO(id));
            if (door == null)
            {
                return "That basement is gone.";
            }

            var feet = PetServer.PositionOf(peer);
            // The character must be within 6 m of the door, measured in three dimensions.
            if (!feet.HasValue || Vector3.Distance(feet.Value, door.Pos) > 6f)
            {
                return "Stand at the basement's door to go down.";
            }

            if (Battlegrounds.BgServer.MatchOf(name) != null)
            {
                return "Not during a battleground.";
            }

            var hunter = HuntedBy(peer, feet.Value);
            if (hunter != null)
            {
                return $"You can't go down in combat ({hunter} is hunting you).";
            }

            room = Basements.RoomOf(door);
            if (room == null)
            {
                return "This cellar has no basement above it.";
            }

            if (!MayEnter(peer, name, room, out var no))
            {
                return no;
            }
            return null;
        }

        private static void Enter(long peer, string name, ZDOID id)
        {
            var problem = EnterProblem(peer, name, id, out var room);
            if (problem != null)
            {
                Tell(peer, problem);
                return;
            }

            // The shell is ensured and grace is granted before the move is sent, so Watch does not
            // send the arriving character back up.
            BasementShell.Ensure(room);
            Granted[peer] = Time.time;
            Note($"{name} went down into {CharacterServer.ByPlayerId(room.Door.Creator)?.Name ?? "someone"}'s {(room.Depth == 2 ? "cellar" : "basement")} {room.Id}");
            Go(peer, room.Arrival, room.ArrivalRot, room.Depth == 2 ? "The cellar" : "The basement");
        }

        private static void Leave(long peer, string name)
        {
            var at = PetServer.PositionOf(peer);
            if (!at.HasValue || !Basements.IsBasement(at.Value))
            {
                Tell(peer, "You are not in a basement.");
                return;
            }

            // Out at the room's exit, facing the way the door does; without a room,
            // onto the ground above.
            var room = Basements.RoomAt(at.Value, 3f);
            var to   = room != null ? Basements.ExitPoint(room) : Basements.GroundBelow(at.Value);
            var rot  = room != null ? room.Door.Rot : Quaternion.identity;
            // The climb out gets grace too, so the last seconds underground are not judged.
            Granted[peer] = Time.time;
            Go(peer, to, rot, "");
        }

        /// <summary>
        /// Everything that would have to be carried out before this basement could go:
        /// the count is what the client shows while someone waits to fill it in.
        /// </summary>
        public static void Contents(BasementRoom room, out int things, out int players)
        {
            things = players = 0;
            var found = new List<ZDO>();
            // Objects are gathered from the zone of the room's centre and around it, then kept
            // only if within 2 m of the room.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(room.Center),
                new SimulationDistance(1, 0, false), found, null);
            var seen = new HashSet<ZDOID>();
            foreach (var z in found)
            {
                // The seen set makes an object listed twice count once.
                if (z == null || !seen.Add(z.m_uid) || !room.Contains(z.GetPosition(), 2f))
                {
                    continue;
                }

                if (z.GetPrefab() == PlayerPrefab)
                {
                    players++;
                }
                else
                {
                    things++;
                }
            }
        }

        /// <summary>What would stop a character filling this basement in, or null — with the door.</summary>
        public static string FillProblem(long peer, string name, ZDOID id, out BasementDoor door)
        {
            door = Basements.FromZdo(ZDOMan.instance.GetZDO(id));
            if (door == null)
            {
                return "That basement is gone.";
            }

            var feet = PetServer.PositionOf(peer);
            if (!feet.HasValue || Vector3.Distance(feet.Value, door.Pos) > 6f)
            {
                return "Stand at the basement's door to fill it in.";
            }

            var room = Basements.RoomOf(door);
            // The ward is looked up at the room's root when there is a room, otherwise at the
            // door.
            var at   = room != null ? room.RootPos : door.Pos;
            // Filling in needs ownership or the ward's Destroy permission. Unlike going down, the
            // builder's party is not enough.
            if (CharacterServer.Active && !IsOwner(name, door) &&
                !(Basements.Warded(at) &&
                  Territory.TerritoryServer.AllowedFor(peer, at, Territory.WardPerm.Destroy)))
            {
                return "Only the basement's owner can fill it in.";
            }

            // A door with no room has nothing to empty.
            if (room == null)
            {
                return null;
            }

            Contents(room, out var things, out var others);
            if (others > 0)
            {
                return "Someone is still down there.";
            }

            if (things > 0)
            {
                return $"Empty the {(room.Depth == 2 ? "cellar" : "basement")} first: {things} {(things == 1 ? "thing is" : "things are")} still down there.";
            }
            return null;
        }

        /// <summary>Take a basement down: destroy its door and give back the door's materials.</summary>
        private static void Fill(long peer, string name, ZDOID id)
        {
            var problem = FillProblem(peer, name, id, out var door);
            if (problem != null)
            {
                Tell(peer, problem);
                return;
            }

            var zdo = ZDOMan.instance.GetZDO(id);
            // The door leaves the registry at once. The index's Removed handler may remove it
            // again later, which changes nothing.
            Basements.Registry.Remove(id);
            var nv = ZNetScene.instance.FindInstance(zdo);
            // A loaded door is claimed and destroyed through the scene; an unloaded one is
            // destroyed as data after the server takes ownership.
            if (nv != null)
            {
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(nv.gameObject);
            }
            else
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
            }

            // The door's materials are dropped back at the spot.
            var refunded = Refund(door.Pos + Vector3.up * 0.6f);
            Note($"{name} filled in basement {id} at {door.Pos.x:0},{door.Pos.y:0},{door.Pos.z:0} ({refunded} stacks back)");
            Reply(peer, "built", _ => { });
            Tell(peer, "Filled in: its stone and wood lie at the spot.");
        }

        /// <summary>
        /// Scatter the door's recoverable materials where the basement was filled,
        /// a stack at a time; returns how many stacks were dropped.
        /// </summary>
        private static int Refund(Vector3 at)
        {
            var piles = 0;
            foreach (var req in Basements.Cost())
            {
                // Only materials marked recoverable come back, in the full amount the cost lists.
                if (req == null || req.m_resItem == null || !req.m_recover)
                {
                    continue;
                }

                var left = req.m_amount;
                // The stack size is floored at 1, so a zero size cannot loop forever. With 25
                // stone and a stack of 10, the drops are 10, 10 and 5.
                var max  = Mathf.Max(1, req.m_resItem.m_itemData.m_shared.m_maxStackSize);
                while (left > 0)
                {
                    var n     = Mathf.Min(left, max);
                    left -= n;
                    var scatter = UnityEngine.Random.insideUnitCircle * 0.6f;
                    // Each drop starts 0.2 m higher than the one before, within 0.6 m sideways.
                    // The third drop overall sits 0.4 m up.
                    var drop  = UnityEngine.Object.Instantiate(req.m_resItem.gameObject,
                        at + new Vector3(scatter.x, 0.2f * piles, scatter.y), Quaternion.identity)
                        .GetComponent<ItemDrop>();
                    if (drop != null)
                    {
                        drop.SetStack(n);
                        ItemDrop.OnCreateNew(drop);
                    }

                    piles++;
                }
            }

            return piles;
        }

        #endregion
        #region Cheating underground

        // Pieces and doors already judged, so each is judged only once.
        private static readonly HashSet<ZDOID> Checked = new HashSet<ZDOID>();
        /// <summary>Within this many seconds of an /enter, moving underground is expected.</summary>
        private static readonly Dictionary<long, float> Granted = new Dictionary<long, float>();
        /// <summary>When each peer was sent out in the last minute — a pattern, not a one-off, is the thing worth a report.</summary>
        private static readonly Dictionary<long, List<float>> Evictions = new Dictionary<long, List<float>>();

        /// <summary>The last forty notes, oldest first; the panel's log.</summary>
        public static readonly List<string> Log = new List<string>();
        private static readonly int PlayerPrefab = "Player".GetStableHashCode();

        /// <summary>
        /// On a dedicated host, every character found underground outside its grace
        /// time is checked: with no room there any more it goes back to the ground,
        /// and where it may not be it is sent out of the room.
        /// </summary>
        private static void Watch()
        {
            if (!ZNet.instance.IsDedicated())
            {
                return;
            }

            foreach (var peer in ZNet.instance.GetPeers())
            {
                var me = peer.m_characterID.IsNone()
                    ? null
                    : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (me == null)
                {
                    continue;
                }

                var at = me.GetPosition();
                if (!Basements.IsBasement(at))
                {
                    continue;
                }

                // After being let down, sent up or evicted, a character is not judged for 8
                // seconds.
                if (Granted.TryGetValue(peer.m_uid, out var when) &&
                    Time.time - when < GraceSeconds)
                {
                    continue; // they were just let down or sent up
                }

                var name = NameOf(peer.m_uid);
                if (name == null || DeathSystem.GhostOn(me))
                {
                    continue; // no character, or dead: left alone
                }

                var room = Basements.RoomAt(at, 3f);
                if (room == null)
                {
                    Evict(peer.m_uid, name, Basements.GroundBelow(at), Quaternion.identity, "There is no basement here any more: back to the ground.");
                    continue;
                }

                if (!MayEnter(peer.m_uid, name, room, out var no))
                {
                    Evict(peer.m_uid, name, Basements.ExitPoint(room), room.Door.Rot, no);
                }
            }
        }

        /// <summary>
        /// Send someone out of a basement they may not be in, telling only them why.
        /// The third time within a minute is reported.
        /// </summary>
        private static void Evict(long peer, string name, Vector3 to, Quaternion rot, string why)
        {
            // Eviction grants grace too. With Watch every second, one peer is sent out at most
            // about every 8 seconds, so three in a minute take about 16 seconds.
            Granted[peer] = Time.time;
            if (!Evictions.TryGetValue(peer, out var times))
            {
                Evictions[peer] = times = new List<float>();
            }

            // Only sends-out from the last 60 seconds count.
            times.RemoveAll(t => Time.time - t > 60f);
            times.Add(Time.time);
            Note($"sent {name} up from {to.x:0},{to.z:0}: {why}");
            Go(peer, to, rot, why);
            // The report fires when the count reaches exactly three. A fourth within the same
            // minute adds no second report.
            if (times.Count == 3)
            {
                ValheimMMO.Server.AntiCheat.Report(CharacterServer.ByName(name)?.Account ?? "?", name,
                    "stayed in a basement it may not be in (or outside any room) after being sent out three times",
                    true);
            }
        }

        /// <summary>For /state and the panel.</summary>
        public static object State()
        {
            return new
            {
                active   = Active,
                scanned  = Scanned,
                on       = Basements.On,
                limit    = Limit,
                doors    = Basements.Registry.Count,
                cellars  = BasementShell.Count,
                list     = Basements.Registry.Values.Take(50).Select(d => new
                {
                    id       = d.Id.ToString(),
                    depth    = d.Depth,
                    x        = d.Pos.x,
                    y        = d.Pos.y,
                    z        = d.Pos.z,
                    owner    = CharacterServer.ByPlayerId(d.Creator)?.Name,
                    owned    = AccountOf(d.Creator) != null
                }).ToArray(),
                recent = Log.ToArray()
            };
        }

        /// <summary>Drop a peer's grace time and check underground on the next tick.</summary>
        public static void ClearGrace(long peer)
        {
            Granted.Remove(peer);
            // Zero forces Watch on the very next Tick instead of waiting out the second.
            _nextWatch = 0f;
        }

        #endregion
    }
}
