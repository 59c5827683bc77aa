/*
 * Lets a player who is wedged in terrain or buildings ask to be moved, and separately rescues
 * teleports and logins whose area never finishes loading. On the client, Start checks the
 * preconditions and Tick runs a countdown that breaks on movement, damage or combat. Propose then
 * picks a candidate spot, FindSpot on the ground or FindExit up in a dungeon, and sends it over
 * RequestRpc. On the server, RPC_Request rate-limits and parses the request, Decide chooses the
 * real destination (fixed exits of dungeons, raids and basements win over the client's spot), and
 * Grant enforces per-name cooldowns that are saved per world. The reply goes back to RPC_Reply,
 * which hands the destination to TravelTick for repeated teleport attempts, while
 * TeleportGuard.Tick and TickLogin are separate per-frame watchdogs with a 30-second limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using ValheimMMO.Building;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Raids;
using ValheimMMO.Server;
using UnityEngine;

namespace ValheimMMO.World
{
    /// <summary>Getting unstuck. Small spaces and cave corners are easy to fit into
    /// and hard to stand up in. This is the escape hatch: stand still on the ground
    /// for ten seconds and you are moved to a dry, walkable spot a few metres away,
    /// the way out of the dungeon, raid or basement you are in, or a camp.
    ///
    /// The client suggests a spot and the server checks it. There is a cooldown,
    /// so it is not a way to skip walking.</summary>
    public static class Stuck
    {
        /// <summary>
        /// Both RPC names must be the same on client and server; Tick registers the handlers under
        /// exactly these strings.
        /// </summary>
        public const string RequestRpc = "ValheimMMO_StuckRequest";
        public const string ReplyRpc = "ValheimMMO_StuckReply";
        /// <summary>
        /// Also bounds how long TravelTick keeps retrying the teleport after a reply.
        /// </summary>
        public const float ChannelSeconds = 10f;
        /// <summary>
        /// Server-side horizontal limit for a Local proposal, with one metre of slack in Decide;
        /// FindSpot's rings stop at 36 m, so its proposals fit inside it.
        /// </summary>
        public const float LocalRadius = 40f;
        /// <summary>
        /// Horizontal limit from the player to an Exit proposal, checked only when the player is in
        /// the sky layer.
        /// </summary>
        public const float ExitRadius = 90f;
        /// <summary>
        /// Cooldowns are in seconds and compared with Unix time from Now; 300 s is five minutes.
        /// </summary>
        public const long LocalCooldown = 300;          // close by, nearly free
        /// <summary>
        /// One hour, kept in its own dictionary, so using the camp and using a local spot never
        /// reset each other's cooldown.
        /// </summary>
        public const long CampCooldown = 3600;          // the camp fallback, rare
        /// <summary>
        /// Radius around the server-side body position in which HuntedBy looks for creatures
        /// targeting the player.
        /// </summary>
        private const float HuntRadius = 40f;

        /// <summary>
        /// Saved cooldown state: each map goes from a lowercased player name to the Unix second of
        /// that player's last granted move of that kind.
        /// </summary>
        private class Store
        {
            public Dictionary<string, long> Local = new Dictionary<string, long>();
            public Dictionary<string, long> Camp = new Dictionary<string, long>();
        }

        /// <summary>
        /// The router the handlers were registered on; when ZRoutedRpc.instance changes, as in a
        /// new session, Tick registers them again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        private static bool _channeling;
        /// <summary>
        /// Time.time at which the channel completes; Start sets it and Tick compares against it.
        /// </summary>
        private static float _end;
        /// <summary>
        /// Time.time of the next countdown message; Start sets it to zero so the first Tick shows
        /// one at once.
        /// </summary>
        private static float _nextNote;
        /// <summary>
        /// Position at Start; drifting more than 1 m horizontally from it interrupts the channel.
        /// </summary>
        private static Vector3 _from;
        /// <summary>
        /// Health snapshot taken at Start, which Tick asks whether the player has been hurt since.
        /// </summary>
        private static HealthMark _health;
        /// <summary>
        /// Layers that count as solid for the body-fit capsule and the ground ray in FindSpot;
        /// terrain is added only for the ray.
        /// </summary>
        private static readonly int BlockMask =
            LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");

        // The client side: wait for the answer, then travel.
        private static Vector3 _travelPos;
        private static Quaternion _travelRot;
        private static bool _travel;
        /// <summary>
        /// Passed to TeleportTo as its distant-teleport flag; the server sets it only on the camp
        /// fallback.
        /// </summary>
        private static bool _travelFar;
        private static float _travelUntil;
        /// <summary>
        /// The most recent text passed to Tell, readable from outside this class.
        /// </summary>
        public static string LastMessage;

        /// <summary>True while standing still to get unstuck.</summary>
        public static bool Channeling => _channeling;

        public static void RegisterCommands()
        {
            // The handler only calls Start; any arguments typed after the command are ignored.
            new Terminal.ConsoleCommand("stuck",
                "- stuck somewhere? 10 s standing still moves you to a safe spot close by",
                args => Start());
        }

        /// <summary>
        /// Returns null when the channel started and the refusal text otherwise. With instant set,
        /// the end time is now, so the next Tick finishes the channel at once.
        /// </summary>
        public static string Start(bool instant = false)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return "not in game";
            // Runs before any check, so it happens even when the request is then refused.
            PoseGuard.Reset(me, "stuck", true);
            string blocked = null;
            // Checks run in this order and only the first failing one is reported; the combat
            // check supplies its own reason in why.
            if (!WorldSwitches.StuckOn) blocked = "Unsticking is switched off on this realm.";
            else if (_channeling) blocked = "You are already getting unstuck.";
            else if (me.IsDead() || DeathSystem.IsSpirit(me)) blocked = "Not while you are dead.";
            else if (me.IsTeleporting()) blocked = "You are already travelling.";
            else { if (LogoutGuard.InCombat(me, out string why)) blocked = "Not in combat (" + why + ")."; }
            if (blocked != null) return Tell(blocked);
            // From here the channel is armed; position and health are captured so Tick can detect
            // movement and damage.
            _channeling = true;
            _from = me.transform.position;
            _health = HealthMark.Of(me);
            _end = Time.time + (instant ? 0f : ChannelSeconds);
            _nextNote = 0f;
            // The message always says ten seconds, also for an instant start.
            Tell(string.Format("Getting unstuck... stand still for {0:0} s", ChannelSeconds));
            return null;
        }

        /// <summary>
        /// Called every frame. The first part handles RPC registration on every peer; the rest is
        /// client-only channel and travel handling.
        /// </summary>
        public static void Tick()
        {
            // No router means no session, so a half-finished channel or pending travel is dropped
            // rather than carried into the next game.
            if (ZRoutedRpc.instance == null) { _registeredOn = null; _channeling = _travel = false; return; }
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                // A listen-server host is both server and client and registers both handlers; a
                // dedicated server registers only the request, a pure client only the reply.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                    _registeredOn.Register<ZPackage>(RequestRpc, RPC_Request);
                if (ZNet.instance == null || !ZNet.instance.IsDedicated())
                    _registeredOn.Register<ZPackage>(ReplyRpc, RPC_Reply);
            }
            // A dedicated server has no local player, so it stops after registering.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            Player me = Player.m_localPlayer;
            if (me == null) { _channeling = _travel = false; return; }
            // While a granted move is pending, the channel logic is skipped.
            if (_travel) { TravelTick(me); return; }
            if (!_channeling) return;
            // Any of these cancels the channel: death, more than 1 m of horizontal drift from the
            // start, the hurt check against the mark from Start, or combat.
            if (me.IsDead() || Utils.DistanceXZ(me.transform.position, _from) > 1f
                || _health.Hurt(me, 0.5f) || LogoutGuard.InCombat(me, out _))
            {
                _channeling = false;
                Tell("Getting unstuck was interrupted.");
                return;
            }
            if (Time.time < _end)
            {
                // The countdown shows every two seconds, rounded up: with 7.3 s left it reads 8 s.
                if (Time.time >= _nextNote)
                {
                    _nextNote = Time.time + 2f;
                    me.Message(MessageHud.MessageType.TopLeft,
                        "Getting unstuck: " + Mathf.CeilToInt(_end - Time.time) + " s");
                }
                return;
            }
            // The channel is cleared before Propose, so a refused or failed proposal needs a new
            // Start.
            _channeling = false;
            Propose(me);
        }

        /// <summary>The client suggests a spot: a free spot close by if we are on
        /// the ground, or the way out if we are up in a dungeon. The server checks
        /// it itself, never the other way round.</summary>
        private static void Propose(Player p)
        {
            Kind kind;
            Vector3 spot;
            // A sky height means a dungeon layer above the world: there only an exit is tried, and
            // on the ground only a nearby free spot, never the other one.
            bool sky = HeightLayers.Sky(p.transform.position.y);
            if (sky && FindExit(p, out spot)) kind = Kind.Exit;
            else if (!sky && FindSpot(p, out spot)) kind = Kind.Local;
            else
            {
                // Kind None with a zero spot asks the server for the camp fallback, whose path
                // does not use the spot. It is sent only if the player could teleport or stands in
                // a basement, which the server handles by its own exit.
                kind = Kind.None;
                spot = Vector3.zero;
                // Nothing free nearby and no exit in reach: the camp fallback, but
                // only for what can be carried. Ore and stone stay where they are.
                if (!p.IsTeleportable() && !Basements.IsBasement(p.transform.position))
                {
                    Tell("No safe spot close by, and the camp is too far for what you carry " +
                        "(ore and the like). Drop it, or report it with F8.");
                    return;
                }
            }
            // Packet layout is the kind as an int, then the vector; RPC_Request reads them in that
            // order.
            ZPackage pkg = new ZPackage();
            pkg.Write((int)kind);
            pkg.Write(spot);
            // Sent with no target peer; only the server registers a handler for RequestRpc.
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, pkg);
        }

        /// <summary>The nearest way out of the one you are in: the nearest teleport
        /// within reach whose target is not up in the sky, a little way past its
        /// target.</summary>
        private static bool FindExit(Player p, out Vector3 spot)
        {
            spot = Vector3.zero;
            Teleport best = null;
            // Teleports further than 300 m from the player are ignored; distance is measured to
            // the teleport itself, not to its target.
            float bestDist = 300f;
            foreach (Teleport t in UnityEngine.Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None))
            {
                if (t.m_targetPoint == null) continue;
                // A target that is still in the sky would lead to another dungeon layer rather
                // than out.
                if (HeightLayers.Sky(t.m_targetPoint.transform.position.y)) continue;
                float d = Vector3.Distance(t.transform.position, p.transform.position);
                if (d < bestDist) { best = t; bestDist = d; }
            }
            if (best == null) return false;
            Transform to = best.m_targetPoint.transform;
            // The spot lies 1.5 m along the direction the target point faces.
            spot = to.position + to.forward * 1.5f;
            return true;
        }

        private static bool FindSpot(Player p, out Vector3 spot)
        {
            Vector3 from = p.transform.position;
            // 30 is used as the water level only when no ZoneSystem exists.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Tries rings of radius 3, 6 up to 36 m, nearest first, and returns the first point
            // that passes every test, so the result comes from the closest ring that has any
            // acceptable point.
            for (float r = 3f; r <= 38f; r += 3f)
            {
                // Points per ring grow with the radius but never drop below 8: r = 3 gives
                // round(3.6) = 4, raised to 8; r = 36 gives round(43.2) = 43, about 5.3 m apart.
                int steps = Mathf.Max(8, Mathf.RoundToInt(r * 1.2f));
                for (int i = 0; i < steps; i++)
                {
                    float a = i / (float)steps * Mathf.PI * 2f;
                    Vector3 c = from + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                    if (!ZoneSystem.instance.GetSolidHeight(c, out float h, out Vector3 n, out _)) continue;
                    if (h < water + 0.3f) continue;          // dry ground only
                    // n.y is the up component of the surface normal; 0.75 allows slopes up to
                    // about 41 degrees.
                    if (n.y < 0.75f) continue;               // not a wall or a cliff face
                    // Stays within 30 m of the player's height, so a ledge far above or below is
                    // skipped.
                    if (Mathf.Abs(h - from.y) > 30f) continue;
                    // Lifted 0.1 m so the capsule and the ray start above the surface.
                    Vector3 site = new Vector3(c.x, h + 0.1f, c.z);
                    // Must fit a player body: cave corners are never that.
                    if (Physics.CheckCapsule(site + Vector3.up * 0.5f, site + Vector3.up * 1.7f,
                        0.45f, BlockMask, QueryTriggerInteraction.Ignore)) continue;
                    // Ground underfoot: not a platform over a hole.
                    if (!Physics.Raycast(site + Vector3.up * 1.2f, Vector3.down, 2f,
                        BlockMask | LayerMask.GetMask("terrain"))) continue;
                    spot = site;
                    return true;
                }
            }
            spot = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Reads the reply in the layout RPC_Request writes: success flag and text always, then
        /// position, rotation and far flag only on success.
        /// </summary>
        private static void RPC_Reply(long sender, ZPackage pkg)
        {
            bool ok = pkg.ReadBool();
            string msg = pkg.ReadString();
            Player me = Player.m_localPlayer;
            // On refusal the text is the reason; without a local player there is nobody to move.
            if (!ok || me == null) { Tell(msg); return; }
            _travelPos = pkg.ReadVector3();
            _travelRot = pkg.ReadQuaternion();
            _travelFar = pkg.ReadBool();
            _travel = true;
            // From here Tick keeps calling TravelTick for up to ten seconds.
            _travelUntil = Time.time + ChannelSeconds;
            Tell(msg);
            // One attempt right away; if TeleportTo returns false, Tick keeps trying.
            TravelTick(me);
        }

        // Keeps trying to teleport until it starts or the time runs out.
        private static void TravelTick(Player p)
        {
            // Gives up without a message once _travelUntil has passed; a true result from
            // TeleportTo ends the retries.
            if (Time.time > _travelUntil) { _travel = false; return; }
            if (p.TeleportTo(_travelPos, _travelRot, _travelFar)) _travel = false;
        }

        /// <summary>
        /// Shows the text in the centre of the screen when a player exists and returns it, so
        /// callers can return Tell(...) directly.
        /// </summary>
        private static string Tell(string text)
        {
            LastMessage = text;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
            return text;
        }

        /// <summary>
        /// Travels as an int in this order; on the ground Decide treats any kind other than Local
        /// as the camp fallback.
        /// </summary>
        public enum Kind
        {
            Local,   // a dry, walkable spot close by
            Exit,    // the way out of the dungeon we are in
            None     // nothing nearby and no exit in reach: the camp fallback
        }

        /// <summary>
        /// Wall-clock Unix seconds, so the saved cooldowns keep counting across restarts.
        /// </summary>
        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private static string _path, _world;
        private static Store _store;

        /// <summary>
        /// Loads the cooldown file for the current world once and caches it; a different world name
        /// reloads, and a null load result gives an empty store.
        /// </summary>
        private static Store Data()
        {
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            if (world != _world || _store == null)
            {
                _world = world;
                _path = ValheimMMO.Social.JsonStore.PathFor("stuck", world);
                _store = ValheimMMO.Social.JsonStore.Load<Store>(_path, "Stuck") ?? new Store();
            }
            return _store;
        }

        /// <summary>
        /// Writes the cached store to the path set by Data, so Data must have run first; a failed
        /// write is logged and the in-memory cooldown still applies.
        /// </summary>
        private static void Save()
        {
            try { ValheimMMO.Social.JsonStore.Save(_path, _store); }
            catch (Exception e) { Plugin.Log.LogWarning("Stuck: could not save cooldowns: " + e.Message); }
        }

        /// <summary>
        /// Per-peer Time.time of the last request, used for the five-second rate limit.
        /// </summary>
        private static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();

        private static void RPC_Request(long sender, ZPackage pkg)
        {
            if (!WorldSwitches.StuckOn) return;
            // Requests from the same peer within 5 s of the previous one get no reply at all; the
            // time is stored before parsing, so a malformed packet also counts.
            if (LastAsk.TryGetValue(sender, out float asked) && Time.time - asked < 5f) return;
            LastAsk[sender] = Time.time;
            Kind kind;
            Vector3 proposed;
            try
            {
                kind = (Kind)pkg.ReadInt();
                proposed = pkg.ReadVector3();
            }
            catch (Exception) { return; }
            string msg = Decide(sender, kind, proposed,
                out Vector3 to, out Quaternion rot, out bool far, out string done);
            ZPackage r = new ZPackage();
            // A null result from Decide means granted: the flag is true and the text is the done
            // message, followed by destination, rotation and far flag.
            r.Write(msg == null);
            r.Write(msg ?? done);
            if (msg == null) { r.Write(to); r.Write(rot); r.Write(far); }
            // Sent back to the requesting peer only.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, r);
        }

        /// <summary>What the server does about a request; null means granted.
        /// <paramref name="done"/> tells the player where they were moved.</summary>
        public static string Decide(long sender, Kind kind, Vector3 proposed,
            out Vector3 to, out Quaternion rot, out bool far, out string done)
        {
            // Out values get defaults first so every early return leaves them set; rot is
            // overwritten later with the body's rotation.
            to = Vector3.zero; rot = Quaternion.identity; far = false; done = "";
            if (!WorldSwitches.StuckOn) return "Unsticking is switched off on this realm.";
            // The player must be known by name and in the online list, and their character object
            // must exist; the position used below is the server's copy, not anything the client
            // sent.
            string name = ValheimMMO.Dungeons.DungeonServer.NameOf(sender);
            var online = ValheimMMO.Dungeons.DungeonServer.OnlinePlayers()
                .FirstOrDefault(o => o.Peer == sender);
            if (name == null || online == null) return "You are not in the world.";
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            ZDO body = peer != null && !peer.m_characterID.IsNone()
                ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            if (body == null) return "You are not in the world.";
            if (DeathSystem.GhostOn(body)) return "Not while you are dead.";
            // A battleground has its own way out.
            if (ValheimMMO.Battlegrounds.BgServer.MatchOf(name) != null)
                return "Not in a battleground: leave the match instead.";
            // The checks below run in order: dungeon, raid, basement, sky layer, local spot, camp.
            // The first match decides, and the first three ignore the client's proposal entirely.
            Vector3 at = body.GetPosition();
            string hound = HuntedBy(at, online.Body);
            if (hound != null) return "Not in combat (" + hound + " is hunting you).";
            // Cooldowns are keyed by the lowercased name, so case variants share one entry.
            string key = name.ToLowerInvariant();
            Store s = Data();
            long now = Now;
            rot = body.GetRotation();
            // Only a dungeon whose Built is set counts; dungeon, raid and basement exits all use
            // the local cooldown.
            var dungeon = DungeonServer.HostAt(at);
            if (dungeon != null && dungeon.Built != null)
                return Grant(name, key, s.Local, now, LocalCooldown,
                    Ground(DungeonBuilt.EntranceOf(dungeon.Def)), out to, ref done,
                    "the entrance of " + dungeon.Def.name);
            // A raid's way out is its entrance.
            if (RaidDefs.Find(at, out RaidDef raid, out _))
                return Grant(name, key, s.Local, now, LocalCooldown,
                    Ground(RaidDefs.Entrance(raid)), out to, ref done,
                    "the entrance of " + raid.name);
            // Basements lead out through their door, or else to the ground below.
            if (Basements.IsBasement(at))
            {
                // A room within 3 m gives its exit point; otherwise the player goes to the ground
                // below.
                var room = Basements.RoomAt(at, 3f);
                return Grant(name, key, s.Local, now, LocalCooldown,
                    room != null ? Basements.ExitPoint(room) : Basements.GroundBelow(at),
                    out to, ref done, "the basement's door");
            }
            if (HeightLayers.Sky(at.y))
            {
                // In the sky an Exit proposal is accepted only if its height is outside the sky
                // layer and it lies within 90 m horizontally; any other kind is refused.
                if (kind != Kind.Exit || HeightLayers.Sky(proposed.y) ||
                    Utils.DistanceXZ(proposed, at) > ExitRadius)
                    return Refuse(name, at, kind, proposed,
                        "No way out was found here. Report it with F8 and a game master will help.");
                return Grant(name, key, s.Local, now, LocalCooldown, proposed,
                    out to, ref done, "the dungeon's exit");
            }
            if (kind == Kind.Local)
            {
                // Accepted if within 41 m horizontally and 35 m vertically of the server's
                // position and not in the sky. Example: a player at y 50 proposing y 90 is
                // refused, since 40 is more than 35.
                if (Utils.DistanceXZ(proposed, at) > LocalRadius + 1f
                    || Mathf.Abs(proposed.y - at.y) > 35f || HeightLayers.Sky(proposed.y))
                    return Refuse(name, at, kind, proposed, "That spot is too far away.");
                // Refused only when the target lies where this player may not enter while their
                // current spot is one they may; a player already standing where they may not enter
                // is not held to that rule.
                if (!MayEnter(sender, proposed) && MayEnter(sender, at))
                    return Refuse(name, at, kind, proposed,
                        "That spot is inside someone else's ward.");
                return Grant(name, key, s.Local, now, LocalCooldown, proposed,
                    out to, ref done, "a safe spot close by");
            }
            // Camp fallback.
            var camp = Camps.NearestCamp(at, float.MaxValue);
            if (camp == null) return "No camp to go to.";
            // Set before Grant, so it is true even when the camp cooldown refuses; RPC_Request
            // sends it only on success.
            far = true;
            string msg = Grant(name, key, s.Camp, now, CampCooldown,
                Ground(camp.Position + new Vector3(4f, 0f, 4f)), out to, ref done, camp.Name);
            // Only a granted camp move calls ExpectJump for this sender.
            if (msg == null) AntiCheat.ExpectJump(sender);
            return msg;
        }

        /// <summary>Applies the cooldown and writes the result; null is granted.</summary>
        private static string Grant(string name, string key, Dictionary<string, long> cooldowns,
            long now, long cooldown, Vector3 dest, out Vector3 to, ref string done, string where)
        {
            // to is set even when the cooldown refuses, as an out parameter must be.
            to = dest;
            if (cooldowns.TryGetValue(key, out long last) && now - last < cooldown)
            {
                // Remaining time shows in minutes rounded up from 60 s on: 61 s left gives (61 +
                // 59) / 60 = 2 min, while 59 s left shows as 59 s.
                long left = cooldown - (now - last);
                return "You can do that again in " +
                    (left >= 60 ? ((left + 59) / 60) + " min" : left + " s") + ".";
            }
            // Recorded and saved only on success, so a refusal does not restart the cooldown.
            cooldowns[key] = now;
            Save();
            done = "Moved to " + where + ".";
            Plugin.Log.LogInfo(string.Format("Stuck: {0} moved to {1} at {2:0}, {3:0}, {4:0}",
                name, where, dest.x, dest.y, dest.z));
            return null;
        }

        /// <summary>
        /// Logs the full request for refusals by distance, ward or missing exit, and returns the
        /// reason unchanged for the reply.
        /// </summary>
        private static string Refuse(string name, Vector3 at, Kind kind, Vector3 proposed, string why)
        {
            Plugin.Log.LogWarning(string.Format(
                "Stuck: refused {0} at {1:0}, {2:0}, {3:0} ({4} to {5:0}, {6:0}, {7:0}): {8}",
                name, at.x, at.y, at.z, kind, proposed.x, proposed.y, proposed.z, why));
            return why;
        }

        /// <summary>
        /// Raises a point to the generated terrain height, or to the water level if that is higher.
        /// A point in the sky layer drops to that height; elsewhere it is only raised. Example:
        /// terrain 30, water 28, p.y 35 gives 35.5; p.y 20 gives 30.5.
        /// </summary>
        private static Vector3 Ground(Vector3 p)
        {
            float h = WorldGenerator.instance != null
                ? WorldGenerator.instance.GetHeight(p.x, p.z) : p.y;
            if (ZoneSystem.instance != null)
                h = Mathf.Max(h, ZoneSystem.instance.m_waterLevel);
            return new Vector3(p.x,
                Mathf.Max(h, HeightLayers.Sky(p.y) ? h : p.y) + 0.5f, p.z);
        }

        /// <summary>
        /// Returns the display name of the first creature within 40 m of the server position whose
        /// target is the player's body, or null. With no body there is no combat check.
        /// </summary>
        private static string HuntedBy(Vector3 at, Player body)
        {
            if (body == null) return null;
            foreach (BaseAI ai in BaseAI.BaseAIInstances)
            {
                if (ai == null || Vector3.Distance(ai.transform.position, at) > HuntRadius) continue;
                if (ai.GetTargetCreature() == body)
                    return ai.GetComponent<Character>()?.GetHoverName() ?? "a creature";
            }
            return null;
        }

        /// <summary>
        /// The server's ward rule; Decide calls it for both the proposal and the current position.
        /// </summary>
        private static bool MayEnter(long sender, Vector3 point)
        {
            return ValheimMMO.Territory.TerritoryServer.MayEnter(sender, point);
        }

        /// <summary>Console helper: forget both cooldowns.</summary>
        public static void ResetCooldowns(string name)
        {
            // Data runs first so Save writes the current world's file; removing a name that has no
            // entry does nothing.
            var s = Data();
            s.Local.Remove(name.ToLowerInvariant());
            s.Camp.Remove(name.ToLowerInvariant());
            Save();
        }
    }

    /// <summary>Teleports and logins that wait forever for an area that never
    /// loads: after <see cref="MaxSeconds"/> the player is landed anyway, and the
    /// log says what was still loading there.</summary>
    public static class TeleportGuard
    {
        /// <summary>
        /// Used both for a stuck teleport in Tick and for a waiting login in TickLogin.
        /// </summary>
        public const float MaxSeconds = 30f;

        /// <summary>
        /// Harmony field references to private Player fields, read and written directly; Tick
        /// writes Teleporting and Timer to end the teleport.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> Teleporting =
            AccessTools.FieldRefAccess<Player, bool>("m_teleporting");
        private static readonly AccessTools.FieldRef<Player, Vector3> Target =
            AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");
        private static readonly AccessTools.FieldRef<Player, float> Timer =
            AccessTools.FieldRefAccess<Player, float>("m_teleportTimer");
        /// <summary>
        /// Time.time when the current teleport was first seen, or -1 while none is in progress.
        /// </summary>
        private static float _since = -1f;

        /// <summary>Every client tick: times the teleport's loading screen and
        /// lands the player when the wait runs out.</summary>
        public static void Tick()
        {
            Player me = Player.m_localPlayer;
            if (me == null || !Teleporting(me)) { _since = -1f; return; }
            // The first frame only starts the clock, so the 30 s count begins at the first Tick
            // that sees the teleport.
            if (_since < 0f) { _since = Time.time; return; }
            if (Time.time - _since < MaxSeconds) return;
            Vector3 target = Target(me);
            Plugin.Log.LogWarning(string.Format(
                "Teleport to {0} still loading after {1:0} s; landing anyway. {2}",
                target, MaxSeconds, Blocking(target)));
            // Land on the highest of solid ground, terrain and water, not just
            // unfreeze where the trip began.
            float ground = Mathf.Max(ZoneSystem.instance != null
                ? ZoneSystem.instance.GetSolidHeight(target) : target.y,
                WorldGenerator.instance != null
                    ? WorldGenerator.instance.GetHeight(target.x, target.z) : target.y);
            // Example: solid height 12, terrain 10, water level 30 gives max(12, 10) = 12, then
            // max(12, 30) + 1 = 31.
            Vector3 land = new Vector3(target.x,
                Mathf.Max(ground, ZoneSystem.instance != null
                    ? ZoneSystem.instance.m_waterLevel : ground) + 1f, target.z);
            // Both the transform and the rigidbody are moved so they agree; velocity is cleared
            // only on a non-kinematic body.
            me.transform.position = land;
            Rigidbody body = me.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = land;
                if (!body.isKinematic) body.linearVelocity = Vector3.zero;
            }
            // Clearing the timer and the teleporting flag ends the loading wait; _since is reset
            // for the next teleport.
            Timer(me) = 0f;
            Teleporting(me) = false;
            _since = -1f;
        }

        /// <summary>What is keeping a spot from loading: the zone's state, objects
        /// still loading in zones, and objects without an instance here.</summary>
        public static string Blocking(Vector3 point)
        {
            // Any exception while building the report is caught and returned as its message, so
            // the warning still gets logged.
            try
            {
                Vector2s zone = ZoneSystem.GetZone(point);
                Dictionary<Vector2s, List<ZDO>> loading = LoadingInZones(ZoneSystem.instance);
                // Lists each zone with still-loading objects by prefab name, or the raw prefab
                // hash when no prefab is found, plus the location value; empty when the field is
                // null.
                string streaming = loading == null ? "" : string.Join("; ",
                    loading.Select(kv => string.Format("zone {0},{1}: ", kv.Key.x, kv.Key.y)
                        + string.Join(", ", kv.Value.Select(z =>
                            (ZNetScene.instance.GetPrefab(z.GetPrefab())?.name ?? z.GetPrefab().ToString())
                            + " loc " + z.GetInt(ZDOVars.s_location)))).ToArray());
                // Reports the target zone's coordinates and load flags, the streaming list and the
                // objects not yet created.
                return string.Format("Zone {0},{1} known: {2}, active area loaded: {3}; ",
                    zone.x, zone.y, ZoneSystem.instance.IsZoneLoaded(zone),
                    ZoneSystem.instance.IsActiveAreaLoaded())
                    + "still loading: [" + streaming + "]; not created: " + Missing(point);
            }
            catch (Exception e) { return "(" + e.Message + ")"; }
        }

        /// <summary>The objects the zone knows about that have no instance here,
        /// grouped by prefab, at most ten kinds.</summary>
        private static string Missing(Vector3 point)
        {
            try
            {
                List<ZDO> found = new List<ZDO>();
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point),
                    new SimulationDistance(1), found, null);
                // Keeps only objects with no instance in the scene, names them and counts them per
                // name, as in "Rock x3"; at most the first ten groups are kept.
                string[] nodes = found.Where(z => ZNetScene.instance.FindInstance(z) == null)
                    .Select(z => ZNetScene.instance.GetPrefab(z.GetPrefab())?.name
                        ?? z.GetPrefab().ToString())
                    .GroupBy(n => n).Select(g => g.Key + " x" + g.Count()).Take(10).ToArray();
                // An empty result is reported as the zone itself not being loaded.
                return nodes.Length > 0 ? string.Join(", ", nodes)
                    : "(nothing; the zone itself wasn't loaded)";
            }
            catch (Exception e) { return "(" + e.Message + ")"; }
        }

        /// <summary>
        /// Private Game field read as the time spent waiting to respawn, and set to zero by
        /// TickLogin.
        /// </summary>
        private static readonly AccessTools.FieldRef<Game, float> RespawnWait =
            AccessTools.FieldRefAccess<Game, float>("m_respawnWait");
        /// <summary>
        /// The ZoneSystem's private map of objects still loading per zone, used only for the
        /// Blocking report.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZoneSystem, Dictionary<Vector2s, List<ZDO>>> LoadingInZones =
            AccessTools.FieldRefAccess<ZoneSystem, Dictionary<Vector2s, List<ZDO>>>("m_loadingObjectsInZones");

        /// <summary>While waiting to spawn at a logout point whose area does not
        /// load, the point is given up after <see cref="MaxSeconds"/> so the game
        /// spawns you at the bed or start instead.</summary>
        public static void TickLogin()
        {
            Game game = Game.instance;
            // Acts only while the game waits to respawn with no player yet, a scene exists and the
            // profile has a logout point.
            if (game == null || Player.m_localPlayer != null || !game.WaitingForRespawn()) return;
            if (ZNetScene.instance == null) return;
            PlayerProfile profile = game.GetPlayerProfile();
            if (profile == null || !profile.HaveLogoutPoint()) return;
            // Acts only once the wait has reached 30 s and the logout area is still not ready.
            if (RespawnWait(game) < MaxSeconds) return;
            Vector3 at = profile.GetLogoutPoint();
            if (ZNetScene.instance.IsAreaReady(at)) return;
            Plugin.Log.LogWarning(string.Format(
                "Login at {0} still loading after {1:0} s; spawning at the bed or start instead. {2}",
                at, MaxSeconds, Blocking(at)));
            // The warning is logged once, because with the logout point cleared the next call
            // returns at the HaveLogoutPoint check.
            profile.ClearLoguoutPoint();
            RespawnWait(game) = 0f;
        }
    }
}
