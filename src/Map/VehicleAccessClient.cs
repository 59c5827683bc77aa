using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;
using ValheimMMO.WowHud;
using static ValheimMMO.WowHud.ActionBar;
using ValheimMMO.UI;
using ValheimMMO.Classes;
using ValheimMMO.Server;
using ValheimMMO.Territory;

namespace ValheimMMO.Map
{
    // What a player can do with a ship or a cart they own, and what stops anyone else with it, on the client's
    // side: the key that opens the access panel, the line on the name plate, and an early refusal with its reason
    // on screen. Everything reaching the world - the helm, opening the hold, tying a cart on - is checked again by
    // the server (VehicleAccessServer).
    [HarmonyPatch]
    public static class VehicleAccessClient
    {
        /// <summary>
        /// The text of the last reply from the server.
        /// </summary>
        public static string LastMessage = "";
        static ConfigEntry<string> _key;

        /// <summary>
        /// The key is parsed on every read, so a changed setting applies at once. Before Bind runs,
        /// it falls back to Alt+G.
        /// </summary>
        public static KeyBind Key => KeyBind.Parse(_key?.Value ?? "Alt+G");

        public static void Bind(ConfigFile config)
        {
            _key = config.Bind("Keys", "VehicleAccess", "Alt+G",
                "Ship and cart access panel for the owner: look at your ship (the helm or the hold) or your cart, "
                + "or stand next to it, and press this (a key combination such as Alt+G; empty = none)");
        }

        /// <summary>
        /// An unbound server setting counts as enabled.
        /// </summary>
        public static bool Active => (VehicleAccessServer.Enabled == null || VehicleAccessServer.Enabled.Value)
                                     && CharacterClient.Active && CharacterClient.Chosen;
        static ZRoutedRpc _registeredOn;
        public static void Tick()
        {
            // The server runs none of this. Clearing the registration makes the next session's
            // ZRoutedRpc get the handler again.
            if (ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.IsServer()) { _registeredOn = null; return; }
            // Register once per ZRoutedRpc instance, because a new session brings a new instance.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(VehicleAccessServer.ReplyRpc, RPC_Reply);
            }
            Player p = Player.m_localPlayer;
            if (p == null || !Active) return;
            // The key is ignored while the player types, while settings capture a binding, and
            // while abilities refuse input.
            if (Key.Down() && !UiKit.Typing && !SettingsPanel.Capturing && AbilityRunner.CanTakeInput())
                OpenPanel(p);
        }

        static void RPC_Reply(long sender, ZPackage pkg)
        {
            LastMessage = pkg.ReadString();
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, LastMessage);
        }

        // What a vehicle's panel works on: the one the player is looking at, or the one they are standing beside.
        // Looking first, because walking a few metres off to open a control would be a fiddly interaction for
        // something that needs no movement; standing second, because it is what you do walking up to your boat
        // to sail it, and the server checks ownership again on the mode and the list either way.
        public static ZDO Target(Player p)
        {
            // The hovered object wins only if it resolves to a ship or cart. Otherwise the nearest
            // one within 6 m is used, with race boats skipped.
            GameObject h = ((Humanoid)p).GetHoverObject();
            ZDO seen = h != null ? VehicleAccess.ZdoOf(h.transform) : null;
            if (seen != null && VehicleAccess.KindOf(seen) != VehicleKind.None) return seen;
            ZDO near = null; float nd = 6f;
            foreach (Ship s in UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))
                Closer(s.transform.position, s, ref near, ref nd, p);
            foreach (Vagon c in UnityEngine.Object.FindObjectsByType<Vagon>(FindObjectsSortMode.None))
                Closer(c.transform.position, c, ref near, ref nd, p);
            return near;
        }

        static void Closer(Vector3 at, Component c, ref ZDO best, ref float bd, Player p)
        {
            float d = Vector3.Distance(at, p.transform.position);
            ZDO z = VehicleAccess.ZdoOf(c);
            // This is a strict comparison, so of two at equal distance the first found is kept.
            if (d < bd && z != null && !VehicleAccess.IsRaceBoat(z)) { bd = d; best = z; }
        }

        static void OpenPanel(Player p)
        {
            ZDO z = Target(p);
            if (z == null) return;
            string owner = VehicleAccess.OwnerName(z);
            // && binds before ||, so a GM qualifies whatever the owner. This only picks the
            // message to show; the server checks again on save.
            bool mine = owner != null && string.Equals(owner, p.GetPlayerName(), StringComparison.OrdinalIgnoreCase)
                        || GmClient.IsGmPlayer(p);
            if (!mine) { p.Message(MessageHud.MessageType.Center,
                owner == null ? "Nobody owns this." : "Only " + owner + " can change who uses this."); return; }
            VehiclePanel.Open(z);
        }

        // ---- sending it, and refusing a use early ------------------------------------------------------

        public static void Save(ZDOID id, VehicleMode mode, IEnumerable<string> names)
        {
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            // This layout must match the read order in VehicleAccessServer.RPC_Request: "set", the
            // ZDOID, the mode as int, then the names as CSV. The RPC name must equal ReqRpc.
            pkg.Write("set"); pkg.Write(id); pkg.Write((int)mode);
            pkg.Write(VehicleAccess.Encode(names));
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_VehicleReq", pkg);
        }

        // Whether the server would refuse this local man his use of a vehicle. The server is authoritative; this
        // only stops the open-and-see-nothing case earlier, and it is the same rules from the same place.
        public static string Refusal(ZDO zdo, VehicleUse use)
        {
            // Null means allowed or not applicable. It uses the same Allowed as the server, but
            // with this client's copy of the ZDO keys the server writes and the client's own
            // membership view.
            Player p = Player.m_localPlayer;
            if (!Active || p == null || zdo == null || VehicleAccess.KindOf(zdo) == VehicleKind.None) return null;
            if (VehicleAccess.IsRaceBoat(zdo)) return null;
            string owner = VehicleAccess.OwnerName(zdo);
            VehicleMode mode = VehicleAccess.ModeOf(zdo);
            if (VehicleAccess.Allowed(mode, VehicleAccess.NamesOf(zdo), owner,
                    p.GetPlayerName(), GmClient.IsGmPlayer(p), TerritoryClient.Members)) return null;
            return VehicleAccess.Refusal(VehicleAccess.NameOf(zdo), owner, mode, use);
        }

        // Refuse the local player's use before it is asked for, with the reason on screen.
        static bool Gate(Humanoid character, Component part, VehicleUse use, ref bool result)
        {
            // Only the local player's own interactions are gated. Returning true lets the game's
            // method run.
            if (character == null || character != Player.m_localPlayer) return true;
            string why = Refusal(VehicleAccess.ZdoOf(part), use);
            if (why == null) return true;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, why);
            // Setting the result to false and returning false skips the original and reports the
            // interaction as not done.
            result = false;
            return false;
        }

        [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.Interact))]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool ShipControlls_Interact(ShipControlls __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
            => repeat || alt || Gate(character, __instance, VehicleUse.Helm, ref __result);

        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Container_Interact(Container __instance, Humanoid character, bool hold, ref bool __result)
            => hold || Gate(character, __instance, VehicleUse.Container, ref __result);

        [HarmonyPatch(typeof(Vagon), nameof(Vagon.Interact))]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Vagon_Interact(Vagon __instance, Humanoid character, bool hold, ref bool __result)
            => hold || Gate(character, __instance, VehicleUse.Attach, ref __result);

        // Who may use it, said so on the name plate, with the panel's key for its owner.
        static string Line(Component part)
        {
            // An empty string leaves the hover text unchanged.
            if (!Active) return "";
            ZDO zdo = VehicleAccess.ZdoOf(part);
            if (zdo == null || VehicleAccess.IsRaceBoat(zdo)) return "";
            string owner = VehicleAccess.OwnerName(zdo);
            string extra = "\n<color=#a89a82>" + VehicleAccess.Summary(VehicleAccess.NameOf(zdo), owner,
                VehicleAccess.ModeOf(zdo), VehicleAccess.NamesOf(zdo).Count) + "</color>";
            Player p = Player.m_localPlayer;
            if (p != null && owner != null && string.Equals(owner, p.GetPlayerName(), StringComparison.OrdinalIgnoreCase))
            {
                // Only the owner sees the key hint, and only when a key is bound.
                if (Key.IsSet) extra += "\n[<color=yellow><b>" + Key.Long + "</b></color>] Who may use this";
            }
            return extra;
        }

        [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.GetHoverText))]
        [HarmonyPostfix]
        static void ShipControlls_GetHoverText(ShipControlls __instance, ref string __result)
            => __result += Line(__instance);

        [HarmonyPatch(typeof(Vagon), nameof(Vagon.GetHoverText))]
        [HarmonyPostfix]
        static void Vagon_GetHoverText(Vagon __instance, ref string __result)
            => __result += Line(__instance);

        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        [HarmonyPostfix]
        static void Container_GetHoverText(Container __instance, ref string __result)
        {
            // A cart's cargo is a Container; only one that belongs to a vehicle gets the line.
            if (VehicleAccess.ZdoOf(__instance) != null) __result += Line(__instance);
        }
    }
}
