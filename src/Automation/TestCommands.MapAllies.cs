/*
 * Serves test-automation commands that report the map overlay's allies and owned markers, and that
 * inspect, change and exercise who may use a ship or cart. TryHandleMapAllies switches on the
 * command name and returns false for names it does not handle, leaving result null. Vehicle cases
 * find their target through VehicleZdo, either by an explicit ZDO id or as the cart or non-race
 * ship nearest the local player, and VehicleInfo turns that ZDO into a serializable snapshot. Most
 * cases read client-side state (MapOverlayClient, VehicleAccessClient, VehiclePanel); map_overlay
 * on a process with no local player that is the server, and vehicle_server_check, read the
 * server-side state instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using ValheimMMO.Map;
using ValheimMMO.Sailing;
using ValheimMMO.UI;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        // Objects are addressed by ZDO id or, pickless, as the nearest of a kind: a ship
        // or a cart.
        private static ZDO VehicleZdo(JObject args)
        {
            // An explicit zdo argument wins over nearest; an id that does not resolve to a known
            // ZDO throws instead of falling back to a search.
            if (args["zdo"] != null)
                return ZDOMan.instance.GetZDO(ParseZdo((string)args["zdo"]))
                    ?? throw new ArgumentException(string.Format("no object {0}", args["zdo"]));

            // With neither argument the call throws. Any kind other than "cart" searches ships, so
            // a misspelled kind behaves like "ship".
            string kind = (string)args["nearest"]
                ?? throw new ArgumentException("zdo or nearest (ship | cart) required");
            Vector3 from = Me.transform.position;
            Component nearest = null;
            float nearestDistance = float.MaxValue;
            // Race boats are filtered out of the ship search, so one moored nearby is never
            // picked; carts get no such filter.
            IEnumerable<Component> candidates = kind == "cart"
                ? UnityEngine.Object.FindObjectsByType<Vagon>(FindObjectsSortMode.None).Cast<Component>()
                : UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None)
                      .Where(s => !SailingCatalog.IsRaceBoat(s)).Cast<Component>();
            foreach (Component candidate in candidates)
            {
                float distance = Vector3.Distance(candidate.transform.position, from);
                // Strict less-than keeps the first of equally distant candidates, and
                // FindObjectsSortMode.None gives no defined order. Example: candidates 12 and 7
                // units away leave the 7-unit one.
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = candidate;
                }
            }
            // A null from ZdoOf becomes an ArgumentException that names the kind searched for.
            return VehicleAccess.ZdoOf(nearest)
                ?? throw new ArgumentException("no " + kind + " loaded here");
        }

        /// <summary>
        /// Mixes the vehicle's ZDO fields, its access settings, the network ownership of its
        /// container, the local player's refusals for each use, and the server's own description
        /// when the server arbiter is active in this process.
        /// </summary>
        private static object VehicleInfo(ZDO z)
        {
            GameObject instance = ZNetScene.instance.FindInstance(z.m_uid);
            // When the vehicle is not loaded here, instance is null. Prefab and every container
            // field then come out null, zero or false, while the ZDO-based fields still fill in.
            Container container = instance != null ? instance.GetComponentInChildren<Container>() : null;
            ZNetView containerView = container != null ? container.GetComponent<ZNetView>() : null;
            // Every container_* field checks this flag, so none of them is read from a missing or
            // invalid network view.
            bool containerValid = containerView != null && containerView.IsValid();
            Player player = Player.m_localPlayer;
            // configured is true only when mmo_vacc holds zero or more; an absent key reads as -1.
            // pos keeps rounded x and z only, so height is dropped.
            return new
            {
                zdo             = z.m_uid.ToString(),
                prefab          = instance != null ? Utils.GetPrefabName(instance) : null,
                kind            = VehicleAccess.KindOf(z).ToString(),
                owner           = VehicleAccess.OwnerName(z),
                mode            = VehicleAccess.ModeOf(z).ToString(),
                names           = VehicleAccess.NamesOf(z),
                configured      = z.GetInt("mmo_vacc", -1) >= 0,
                pos             = new[] { Math.Round((double)z.GetPosition().x),
                                          Math.Round((double)z.GetPosition().z) },
                user            = z.GetLong(ZDOVars.s_user, 0L),
                zdo_owner       = z.GetOwner(),
                attached        = z.GetBool(ZDOVars.s_attachJointHash, false),
                container_zdo   = containerValid ? containerView.GetZDO().m_uid.ToString() : null,
                container_owner = containerValid ? containerView.GetZDO().GetOwner() : 0L,
                container_mine  = containerValid && containerView.GetZDO().GetOwner() == ZNet.GetUID(),
                player          = player != null ? player.GetPlayerName() : null,
                player_id       = player != null ? player.GetPlayerID() : 0L,
                refusals        = player == null ? null : new
                                  {
                                      helm      = VehicleAccessClient.Refusal(z, VehicleUse.Helm),
                                      attach    = VehicleAccessClient.Refusal(z, VehicleUse.Attach),
                                      container = VehicleAccessClient.Refusal(z, VehicleUse.Container)
                                  },
                server          = VehicleAccessServer.Active ? VehicleAccessServer.Describe(z) : null
            };
        }

        // ---------- map allies channel --------------------------------------------------------
        // The map asks about its own client mirror, not the server's truth. Only a process that
        // can never ask its own mirror -- the dedicated server -- answers from the server's half.
        private static bool TryHandleMapAllies(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "map_overlay":
                    // A listen host has a local player and falls through to the client mirror.
                    // Only a process with no player that reports IsServer answers here.
                    if (Player.m_localPlayer == null && TestBridge.IsServer)
                    {
                        result = new
                        {
                            available   = MapOverlayServer.State(),
                            vehicle     = VehicleAccessServer.State()
                        };
                        return true;
                    }
                    // Flags bit 1 means public and bit 2 means friend, so Flags 3 sets both. Owned
                    // entries are split by Kind 0 to 3; an entry of any other Kind shows in none
                    // of the lists.
                    result = new
                    {
                        allies      = MapOverlayClient.Allies.Select(a => new
                                        { a.Name, public_ = (a.Flags & 1) != 0, friend = (a.Flags & 2) != 0,
                                          x = a.X, z = a.Z }).ToArray(),
                        owned       = MapOverlayClient.OwnedList.Where(o => o.Kind == 0)
                                        .Select(o => new { o.Label, o.X, o.Z }).ToArray(),
                        portals     = MapOverlayClient.OwnedList.Where(o => o.Kind == 1)
                                        .Select(o => new { o.Label, o.X, o.Z }).ToArray(),
                        vehicles    = MapOverlayClient.OwnedList.Where(o => o.Kind == 2)
                                        .Select(o => new { o.Label, o.X, o.Z }).ToArray(),
                        carts       = MapOverlayClient.OwnedList.Where(o => o.Kind == 3)
                                        .Select(o => new { o.Label, o.X, o.Z }).ToArray(),
                        pin_keys    = MapOverlayClient.PinKeys.ToArray(),
                        allies_version = MapOverlayClient.AlliesVersion,
                        owned_version = MapOverlayClient.OwnedVersion,
                        available   = MapOverlayServer.Active ? MapOverlayServer.State() : null
                    };
                    return true;

                // ---------- vehicle access ------------------------------------------------

                case "vehicle_access_get":
                {
                    ZDO z = VehicleZdo(args);
                    result = VehicleInfo(z);
                    return true;
                }

                case "vehicle_access_set":
                {
                    ZDO z = VehicleZdo(args);
                    // A missing mode defaults to Private. Parsing ignores case, and an unknown
                    // name throws from Enum.Parse.
                    var mode  = (VehicleMode)Enum.Parse(typeof(VehicleMode),
                                    (string)args["mode"] ?? "Private", true);
                    // Without a names array the vehicle's current names are sent again, so a
                    // change of mode alone keeps the list.
                    var names = args["names"] is JArray a
                                    ? a.Select(n => (string)n).ToList()
                                    : VehicleAccess.NamesOf(z);
                    VehicleAccessClient.Save(z.m_uid, mode, names);
                    // The reply echoes what was requested; it does not confirm what was saved.
                    result = new { ok = true, mode = mode.ToString(), names };
                    return true;
                }

                case "vehicle_try_use":
                {
                    ZDO z = VehicleZdo(args);
                    // Unlike vehicle_access_get, this case needs the object loaded, because the
                    // RPC goes through its network view.
                    GameObject instance = ZNetScene.instance.FindInstance(z.m_uid)
                        ?? throw new ArgumentException("not loaded here");
                    string what = (string)args["what"] ?? "helm";
                    // raw sends the RPC even when the client check refuses, so the rejection on
                    // the far side can be tested.
                    bool raw = ((bool?)args["raw"]) ?? false;
                    var use = what == "container" ? VehicleUse.Container
                            : what == "attach"    ? VehicleUse.Attach
                                                  : VehicleUse.Helm;

                    // The refusal is computed before LastMessage is cleared; anything the check
                    // writes there is discarded, and the reply carries only messages produced by
                    // the RPC or the shown refusal.
                    string refusal = VehicleAccessClient.Refusal(z, use);
                    VehicleAccessClient.LastMessage = "";
                    bool invoked = false;
                    if (raw || refusal == null)
                    {
                        // The network view is looked for on the object and its parents first, then
                        // on its children.
                        ZNetView nv = instance.GetComponentInParent<ZNetView>()
                                   ?? instance.GetComponentInChildren<ZNetView>();
                        if (nv == null) throw new InvalidOperationException("vehicle: no network view");
                        if (what == "helm")
                            nv.InvokeRPC("RequestControl", Me.GetPlayerID());
                        else if (what == "attach")
                            nv.InvokeRPC("RPC_RequestOwn");
                        else
                            nv.InvokeRPC("RPC_RequestOpen", Me.GetPlayerID());
                        invoked = true;
                    }
                    else
                    {
                        // Mirror what the vanilla rejection paths do, so the message the player
                        // would have seen is the thing being asserted, not a test-only rendering.
                        Me.Message(MessageHud.MessageType.Center, refusal);
                    }
                    result = new { what, refusal, invoked,
                                   message = VehicleAccessClient.LastMessage };
                    return true;
                }

                // The server's own arbiter:
                case "vehicle_server_check":
                {
                    // Takes only an explicit zdo; there is no nearest lookup in this case.
                    ZDO z = ZDOMan.instance.GetZDO(ParseZdo((string)args["zdo"]))
                         ?? throw new ArgumentException("no such object");
                    var use = (VehicleUse)Enum.Parse(typeof(VehicleUse),
                                (string)args["use"] ?? "Helm", true);
                    // name is the player being judged and may be null. allowed is true exactly
                    // when no refusal comes back.
                    string refusal = VehicleAccessServer.Refusal(
                        z, (string)args["name"], use);
                    result = new { allowed = refusal == null, refusal,
                                   state = VehicleAccessServer.Describe(z) };
                    return true;
                }

                // ---------- vehicle access panel -------------------------------------

                case "vehicle_panel":
                {
                    // close returns at once and skips opening and applying; open in the reply
                    // shows whether the panel is still up.
                    if (((bool?)args["close"]) ?? false)
                    {
                        VehiclePanel.Close();
                        result = new { open = VehiclePanel.IsOpen };
                        return true;
                    }
                    // Addressed pickless, as every other vehicle case is: the nearest Ship or
                    // Vagon here, or a ZDO id the caller already holds.
                    if (!VehiclePanel.IsOpen || args["zdo"] != null || args["nearest"] != null)
                        VehiclePanel.Open(VehicleZdo(args));
                    // An absent mode or names stays null and is passed to TestApply as such; save
                    // defaults to false.
                    var mode  = args["mode"] is null ? (VehicleMode?)null
                                : (VehicleMode)Enum.Parse(typeof(VehicleMode),
                                                          (string)args["mode"], true);
                    var names = args["names"] is JArray a
                                    ? a.Select(n => (string)n) : null;
                    VehiclePanel.TestApply(mode, names, ((bool?)args["save"]) ?? false);
                    // The reply reads mode and names back from the panel after the apply step, not
                    // from the arguments.
                    result = new { open = VehiclePanel.IsOpen,
                                   mode = VehiclePanel.Mode.ToString(),
                                   names = VehiclePanel.Names,
                                   key = VehicleAccessClient.Key.Long };
                    return true;
                }

                // ---------- vehicle access key --------------------------------------------

                case "vehicle_key":
                {
                    // Target may return null, and targeting is then null in the reply.
                    ZDO z = VehicleAccessClient.Target(Me);
                    result = new { key = VehicleAccessClient.Key.Long,
                                   active = VehicleAccessClient.Active,
                                   targeting = z?.m_uid.ToString(),
                                   message = VehicleAccessClient.LastMessage };
                    return true;
                }

                default:
                    // Returning false tells the caller that another handler must take this
                    // command.
                    return false;
            }
        }
    }
}
