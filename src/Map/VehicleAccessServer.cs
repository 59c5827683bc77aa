/*
 * Enforces ship and cart access on a dedicated server. Tick registers the request RPC once per
 * ZRoutedRpc instance, starts the vehicle index, scans it once when it and CharacterServer are
 * ready, then polices every known vehicle once a second. Reg maps each vehicle's ZDOID to a Rec;
 * Know fills it from Scan, Piece.Awake and every check, and Police writes it back onto the ZDO and
 * takes the helm or ropes from anyone it refuses. Harmony prefixes on the hold, helm and cart RPCs
 * ask Refusal, which applies VehicleAccess.Allowed to the Rec. RPC_Request lets the owner or a GM
 * change the Rec.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;
using ValheimMMO.Core;
using ValheimMMO.Server;
using ValheimMMO.Territory;
using ValheimMMO.WowHud;
using ValheimMMO.Classes;

namespace ValheimMMO.Map
{
    // The server's half of ship and cart access. A vehicle record lives on the ZDO, so it is found again after a
    // restart and known for every boat in the world - including the one a player is not near, which is the case
    // a client list cannot answer at all.
    [HarmonyPatch]
    public static class VehicleAccessServer
    {
        /// <summary>
        /// The client's Save sends this same literal, and the client registers ReplyRpc, so both
        /// names must match on each side.
        /// </summary>
        public const string ReqRpc = "ValheimMMO_VehicleReq";
        public const string ReplyRpc = "ValheimMMO_VehicleReply";

        public static ConfigEntry<bool> Enabled;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Territory", "VehicleAccess", true,
                "Ships and carts have an owner-set access (private, public, party, guild, named players) that the "
                + "server enforces on the helm, attaching and the hold");
        }

        /// <summary>
        /// Only a dedicated server enforces; a null Enabled fails the pattern, so it counts as off.
        /// </summary>
        public static bool Active => Enabled is { Value: true } && ZNet.instance != null && ZNet.instance.IsDedicated();

        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Set once the index has been walked; reset only when ZNet goes away.
        /// </summary>
        static bool _scanned;
        static float _nextPolice;
        static ValheimMMO.Server.ZdoSet _vehicles;

        public static void Tick()
        {
            if (!Active || ZRoutedRpc.instance == null || ZDOMan.instance == null)
            {
                // A full reset happens only when the world is gone (ZNet null); merely being
                // inactive keeps Reg and the registration. Clearing _registeredOn makes the next
                // world's ZRoutedRpc get the handler.
                if (ZNet.instance == null) { _registeredOn = null; _scanned = false; Reg.Clear(); }
                return;
            }
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(ReqRpc, RPC_Request);
            }
            _ = Vehicles;           // start collecting these the moment they exist
            if (!_scanned && CharacterServer.Active) Scan();
            // Police runs at most once a second: at Time.time 10.3 the next pass waits until 11.3.
            if (Time.time < _nextPolice) return;
            _nextPolice = Time.time + 1f;
            Police();
        }

        // Every ship and cart in the world, kept as they come and go rather than found by walking the zone list.
        static ValheimMMO.Server.ZdoSet Vehicles
        {
            get
            {
                if (_vehicles != null) return _vehicles;
                _vehicles = WorldIndex.Track("vehicles", VehicleAccess.PrefabHashes);
                // Dropping destroyed vehicles from Reg keeps All and AnyVehicleNear from looking
                // up ids that are gone.
                _vehicles.Removed += z => Reg.Remove(z.m_uid);
                return _vehicles;
            }
        }

        static void Scan()
        {
            if (!Vehicles.Ready) return;            // the index has not met the world yet; come back next tick
            // Marked before the loop, so the walk happens once even if Know logs or throws
            // partway.
            _scanned = true;
            foreach (ZDO z in Vehicles.LiveNow())
                if (VehicleAccess.KindOf(z) != VehicleKind.None) Know(z);
            Plugin.Log.LogInfo($"Vehicles: {Reg.Count} ships and carts in the world");
        }

        // Every vehicle this server knows about that ZDOMan still returns.
        public static IEnumerable<ZDO> All()
        {
            // The keys are copied because Reg may change while a caller is still walking the
            // lazily yielded results.
            foreach (ZDOID id in Reg.Keys.ToList())
            {
                ZDO z = ZDOMan.instance?.GetZDO(id);
                if (z != null) yield return z;
            }
        }

        // Whether any known vehicle is within `radius` of `pos`, measured on the ground plane.
        public static bool AnyVehicleNear(Vector3 pos, float radius)
        {
            foreach (ZDOID id in Reg.Keys)
            {
                ZDO z = ZDOMan.instance?.GetZDO(id);
                // DistanceXZ ignores height, so a ship and a point above it on a cliff still count
                // as near.
                if (z != null && Utils.DistanceXZ(z.GetPosition(), pos) <= radius) return true;
            }
            return false;
        }

        /// <summary>
        /// The server's copy of a vehicle's access; it wins over the ZDO fields, which Police
        /// rewrites to match it.
        /// </summary>
        public class Rec
        {
            public VehicleMode Mode;
            public List<string> Names = new List<string>();
            public string Owner;       // character name; null while unknown
        }
        static readonly Dictionary<ZDOID, Rec> Reg = new Dictionary<ZDOID, Rec>();

        public static Rec Know(ZDO zdo)
        {
            // An unknown owner is asked for again on every call, so an owner TerritoryServer
            // learns later is picked up.
            if (Reg.TryGetValue(zdo.m_uid, out Rec r))
            {
                if (r.Owner == null) r.Owner = Territory.TerritoryServer.OwnerOf(zdo);
                return r;
            }
            // First sight seeds mode and names from the ZDO, which restores them after a restart;
            // the owner comes from TerritoryServer, not mmo_owner.
            r = new Rec { Mode = VehicleAccess.ModeOf(zdo), Names = VehicleAccess.NamesOf(zdo),
                          Owner = Territory.TerritoryServer.OwnerOf(zdo) };
            Reg[zdo.m_uid] = r;
            return r;
        }

        // A vehicle is known from the moment its piece wakes on the server.
        [HarmonyPatch(typeof(Piece), "Awake")]
        [HarmonyPostfix]
        static void Piece_Awake(Piece __instance)
        {
            if (!Active) return;
            var nv = __instance.GetComponent<ZNetView>();
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (z != null && VehicleAccess.KindOf(z) != VehicleKind.None && !Reg.ContainsKey(z.m_uid)) Know(z);
        }

        /// <summary>
        /// Null means allowed, otherwise the message to show. When inactive, for a non-vehicle or a
        /// race boat it is always null.
        /// </summary>
        public static string Refusal(ZDO zdo, string actor, VehicleUse use)
        {
            if (!Active || zdo == null || VehicleAccess.KindOf(zdo) == VehicleKind.None) return null;
            if (VehicleAccess.IsRaceBoat(zdo)) return null;
            Rec r = Know(zdo);
            // A null actor is not a GM, and Allowed then refuses unless the owner is unknown.
            bool gm = actor != null && CharacterServer.IsGmName(actor);
            if (VehicleAccess.Allowed(r.Mode, r.Names, r.Owner, actor, gm, TerritoryServer.Membership)) return null;
            return VehicleAccess.Refusal(VehicleAccess.NameOf(zdo), r.Owner, r.Mode, use);
        }

        // Opening, stacking into and taking all from a vehicle's hold, refused with the container's own reply.
        static bool GateContainer(long peer, Container c, string response, ZNetView nview)
        {
            // A request from the server's own session passes.
            if (!Active || c == null || peer == ZDOMan.GetSessionID()) return true;
            ZDO zdo = VehicleAccess.ZdoOf(c);
            if (zdo == null) return true;
            string why = Refusal(zdo, CharacterServer.CharacterOf(peer), VehicleUse.Container);
            if (why == null) return true;
            Note(CharacterServer.CharacterOf(peer) ?? peer.ToString(), $"refused the hold of {zdo.m_uid}");
            Tell(peer, why);
            // Each patch passes the name of the container's own reply RPC; false tells the client
            // the request failed, so its UI does not hang waiting.
            nview.InvokeRPC(peer, response, new object[] { false });
            return false;
        }

        /// <summary>
        /// The three hold patches differ only in the reply name they pass.
        /// </summary>
        [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Container_RequestOpen(Container __instance, long uid, ZNetView ___m_nview)
            => GateContainer(uid, __instance, "OpenRespons", ___m_nview);

        [HarmonyPatch(typeof(Container), "RPC_RequestStack")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Container_RequestStack(Container __instance, long uid, ZNetView ___m_nview)
            => GateContainer(uid, __instance, "RPC_StackResponse", ___m_nview);

        [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Container_RequestTakeAll(Container __instance, long uid, ZNetView ___m_nview)
            => GateContainer(uid, __instance, "TakeAllRespons", ___m_nview);

        // The rudder. The server decides who drives, so this is where a stranger is refused the helm.
        [HarmonyPatch(typeof(ShipControlls), "RPC_RequestControl")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool ShipControlls_RequestControl(ShipControlls __instance, long sender)
        {
            if (!Active || __instance.m_ship == null) return true;
            var nv = __instance.m_ship.GetComponent<ZNetView>();
            // Only the peer owning the ship's ZDO answers a control request; elsewhere the
            // original method runs unchanged.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return true;
            string why = Refusal(nv.GetZDO(), CharacterServer.CharacterOf(sender), VehicleUse.Helm);
            if (why == null) return true;
            Note(CharacterServer.CharacterOf(sender) ?? sender.ToString(), $"refused the helm of {nv.GetZDO().m_uid}");
            Tell(sender, why);
            nv.InvokeRPC(sender, "RequestRespons", new object[] { false });   // the client's own refusal reply
            return false;
        }

        // The cart. Refusing its ownership is what stops it being dragged by the wrong person.
        [HarmonyPatch(typeof(Vagon), "RPC_RequestOwn")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Vagon_RequestOwn(Vagon __instance, long sender)
        {
            if (!Active) return true;
            var nv = __instance.GetComponent<ZNetView>();
            // Same ownership test as the helm; returning false below skips the ownership handover,
            // so the cart stays with its current holder.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return true;
            string why = Refusal(nv.GetZDO(), CharacterServer.CharacterOf(sender), VehicleUse.Attach);
            if (why == null) return true;
            Note(CharacterServer.CharacterOf(sender) ?? sender.ToString(), $"refused the cart {nv.GetZDO().m_uid}");
            Tell(sender, why);
            return false;
        }

        // ---- keeping it so --------------------------------------------------------------------------

        static void Police()
        {
            foreach (ZDO z in All())
            {
                Rec r = Know(z);
                // The mode is only restored once an owner is known.
                if (VehicleAccess.ModeOf(z) != r.Mode && r.Owner != null)
                    z.Set(VehicleAccess.ModeKey, (int)r.Mode);
                string csv = VehicleAccess.Encode(r.Names);
                // The list is written only when it differs and not both are empty, so a ZDO with
                // no list is not stamped with an empty string every second.
                if (z.GetString(VehicleAccess.ListKey, "") != csv
                    && (r.Names.Count > 0 || z.GetString(VehicleAccess.ListKey, "").Length > 0))
                    z.Set(VehicleAccess.ListKey, csv);
                if (r.Owner != null && z.GetString("mmo_owner", "") != r.Owner) z.Set("mmo_owner", r.Owner);

                // Race boats keep their fields refreshed but are never taken back.
                if (VehicleAccess.IsRaceBoat(z)) continue;
                // The man holding it: the helm for a ship, the ropes for a cart. Refused, it goes back.
                long peer = 0;
                VehicleUse use = VehicleUse.Helm;
                if (VehicleAccess.KindOf(z) == VehicleKind.Ship)
                {
                    // s_user holds a player id, which SailingServer maps to a peer; zero means
                    // nobody is at the helm.
                    long user = z.GetLong(ZDOVars.s_user, 0);
                    if (user == 0) continue;
                    peer = Sailing.SailingServer.PeerOfPlayerId(user);
                }
                else if (z.GetBool(ZDOVars.s_attachJointHash, false))
                {
                    // An attached cart's ZDO owner is the peer dragging it; the server's own
                    // session is skipped.
                    long owner = z.GetOwner();
                    if (owner != 0 && owner != ZDOMan.GetSessionID()) peer = owner;
                    use = VehicleUse.Attach;
                }
                if (peer == 0) continue;
                string who = CharacterServer.CharacterOf(peer);
                // A peer with no known character is left alone rather than refused.
                if (string.IsNullOrEmpty(who)) continue;
                string why = Refusal(z, who, use);
                if (why == null) continue;
                // The server takes the ZDO before clearing its fields.
                if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
                // Clearing s_user frees the helm and zeroing s_forward drops the speed setting;
                // for a cart, clearing the joint flag lets go of the ropes.
                if (use == VehicleUse.Helm) { z.Set(ZDOVars.s_user, 0L); z.Set(ZDOVars.s_forward, 0, false); }
                else z.Set(ZDOVars.s_attachJointHash, false);
                Note(who, $"took back {z.m_uid} ({use})");
                Tell(peer, why);
            }
        }

        public static readonly List<string> Log = new List<string>();
        public static void Note(string who, string what)
        {
            // Times are UTC; the log keeps only the newest 50 lines, dropping the oldest.
            Log.Add($"{DateTime.UtcNow:HH:mm:ss} {who}: {what}");
            if (Log.Count > 50) Log.RemoveAt(0);
        }

        static void Tell(long peer, string text)
        {
            var pkg = new ZPackage(); pkg.Write(text ?? "");
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, ReplyRpc, pkg);
        }

        static void RPC_Request(long sender, ZPackage pkg)
        {
            if (!Active) return;
            string actor = CharacterServer.CharacterOf(sender);
            // A sender with no character gets no reply at all.
            if (actor == null) return;
            try
            {
                // "set" is the only verb; anything else is ignored silently.
                if (pkg.ReadString() != "set") return;
                ZDO z = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
                var mode = (VehicleMode)pkg.ReadInt();
                string csv = pkg.ReadString();
                if (z == null || VehicleAccess.KindOf(z) == VehicleKind.None || VehicleAccess.IsRaceBoat(z))
                { Tell(sender, "That isn't a ship or a cart you can change."); return; }
                Rec r = Know(z);
                // Only the owner or a GM, and nobody while the owner is unknown.
                if (r.Owner == null || (!string.Equals(r.Owner, actor, StringComparison.OrdinalIgnoreCase)
                                        && !CharacterServer.IsGmName(actor)))
                { Tell(sender, "Only the owner can change who uses this."); return; }

                var names = VehicleAccess.Decode(csv);
                // Names are checked only while CharacterServer is active; otherwise none are
                // unknown. Unknown names are dropped but the save still goes through.
                var unknown = names.Where(n => CharacterServer.Active && CharacterServer.ByName(n) == null).ToList();
                // The owner is taken off the list because Allowed admits the owner anyway.
                names.RemoveAll(n => unknown.Contains(n)
                                     || string.Equals(n, r.Owner, StringComparison.OrdinalIgnoreCase));

                // An out-of-range mode, for example 7, becomes Private, matching what ModeOf reads
                // back.
                r.Mode = mode >= VehicleMode.Private && mode <= VehicleMode.Guild ? mode : VehicleMode.Private;
                r.Names = names;
                z.Set(VehicleAccess.ModeKey, (int)r.Mode);
                z.Set(VehicleAccess.ListKey, VehicleAccess.Encode(names));
                // Stamping mmo_owner here means clients see the server's owner rather than the
                // creator fallback.
                z.Set("mmo_owner", r.Owner);
                Note(actor, $"set {z.m_uid} to {r.Mode} +{names.Count}");
                Tell(sender, (unknown.Count > 0
                        ? "Saved. No character here is called " + string.Join(", ", unknown.ToArray()) + "."
                        : VehicleAccess.NameOf(z) + " access saved: " + VehicleAccess.Label(r.Mode)
                          + (names.Count > 0 ? $" and {names.Count} player(s)" : "") + "."));
            }
            catch (Exception ex)
            {
                // A short or malformed package lands here when a read fails.
                Plugin.Log.LogWarning($"Vehicles: request from {actor} failed: {ex.Message}");
                Tell(sender, "The server could not do that.");
            }
        }

        // ---- the state exports ----------------------------------------------------------------------

        // One vehicle's access. Null when it is not a ship or a cart.
        public static object Describe(ZDO zdo)
        {
            if (zdo == null || VehicleAccess.KindOf(zdo) == VehicleKind.None) return null;
            Rec r = Know(zdo);
            return new
            {
                mode = r.Mode.ToString(),
                names = r.Names,
                owner = r.Owner,
            };
        }

        /// <summary>
        /// The count is of Reg, so it includes vehicles registered but not yet seen by Police.
        /// </summary>
        public static object State() => new { enabled = Active, vehicles = Reg.Count, log = Log.ToArray() };
    }
}
