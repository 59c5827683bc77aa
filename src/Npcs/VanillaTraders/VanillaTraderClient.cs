using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimMMO.Npcs.VanillaTraders
{
    // The old traders, client side: the server's list of trader sites, and a
    // body riding on each placed vanilla trader. The one patch runs after the
    // vanilla Start and adds that body to the same GameObject; the trade and
    // its stock stay the game's.
    [HarmonyPatch]
    public static class VanillaTraderClient
    {
        private static ZRoutedRpc _registeredOn;
        private static float _nextRequest;
        private static bool _received;

        public static int SiteMessages;

        public static void Tick()
        {
            // The server does not ask for the sites: it has them itself.
            if (ZRoutedRpc.instance == null)
            {
                // Only a client that was connected clears its list; a host keeps the sites it
                // holds itself.
                if (_registeredOn != null)
                    // Sites received from a server go with the connection.
                    if (ZNet.instance == null || !ZNet.instance.IsServer())
                        VanillaTraderSites.Clear();
                _registeredOn = null;
                _received = false;
                return;
            }
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>("ValheimMMO_VtSites", RPC_Sites);
                // Each new router delays the first request by 5 seconds.
                _nextRequest = Time.time + 5f; // the world may still be settling
            }

            // Only a client with a local player asks.
            if (Player.m_localPlayer == null || ZNet.instance == null || ZNet.instance.IsServer()) return;
            if (Time.time >= _nextRequest)
            {
                // Requests repeat every 15 seconds until a list arrives, then every 600 seconds.
                _nextRequest = Time.time + (_received ? 600f : 15f);
                _registeredOn.InvokeRoutedRPC("ValheimMMO_VtSitesReq");
            }
        }

        /// <summary>
        /// This is the same rule as the vendor client: a host accepts its own UID, and a client
        /// accepts the server peer's UID.
        /// </summary>
        private static bool FromServer(long sender)
        {
            if (ZNet.instance == null) return false;
            if (ZNet.instance.IsServer()) return sender == ZNet.GetUID();
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            return peer != null && sender == peer.m_uid;
        }

        [HarmonyPatch(typeof(Trader), "Start")]
        [HarmonyPostfix]
        private static void Trader_Start(Trader __instance)
        {
            try
            {
                ZNetView nv = __instance.GetComponent<ZNetView>();
                // Without a valid ZNetView there is no ZDO to read the prefab from.
                if (nv == null || !nv.IsValid()) return;
                // Only the kinds in VanillaTraderKinds get a body.
                if (VanillaTraderKinds.ByPrefab(nv.GetZDO().GetPrefab()) == null) return;
                // This keeps a second Start from adding a second body.
                if (__instance.GetComponent<VanillaTraderBody>() == null)
                    __instance.gameObject.AddComponent<VanillaTraderBody>();
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Vanilla traders: " + ex.Message); }
        }

        private static void RPC_Sites(long sender, string json)
        {
            // Only the server's list counts, and a server keeps its own.
            if (!FromServer(sender) || ZNet.instance.IsServer()) return;
            List<VanillaTraderSites.Site> sites;
            try { sites = JsonConvert.DeserializeObject<List<VanillaTraderSites.Site>>(json); }
            catch { return; }
            // Once a list arrives, requests slow to the long interval.
            _received = true;
            SiteMessages++;
            VanillaTraderSites.Set(sites);
        }

        // The trader locations among the world's location icons, name plus
        // world position.
        public static List<object> Icons()
        {
            var all = new Dictionary<Vector3, string>();
            ZoneSystem.instance?.GetLocationIcons(all);
            return all.Where(kv => VanillaTraderKinds.LocationNames.Contains(kv.Value))
                .Select(kv => (object)new { Name = kv.Value, X = Math.Round(kv.Key.x, 1), Z = Math.Round(kv.Key.z, 1) })
                .ToList();
        }

        // The minimap's location pins at trader locations, and those without
        // a location name. The pin table is private, read through its field.
        public static List<object> MapPins()
        {
            var list = new List<object>();
            if (Minimap.instance == null) return list;
            // This is null when the private field is not found, and then the list is empty.
            var pins = Traverse.Create(Minimap.instance).Field("m_locationPins").GetValue<System.Collections.Generic.Dictionary<Vector3, Minimap.PinData>>();
            if (pins == null) return list;
            var icons = new System.Collections.Generic.Dictionary<Vector3, string>();
            ZoneSystem.instance?.GetLocationIcons(icons);
            foreach (var kv in pins)
            {
                // Pins with no location name are kept, with Name left null.
                string name = icons.TryGetValue(kv.Key, out string n) ? n : null;
                if (name != null && !VanillaTraderKinds.LocationNames.Contains(name)) continue;
                list.Add(new
                {
                    Name = name,
                    X = Math.Round(kv.Key.x, 1),
                    Z = Math.Round(kv.Key.z, 1),
                    // The drawn icon, to compare against the icons path.
                    Icon = kv.Value.m_icon != null ? kv.Value.m_icon.name : null,
                });
            }
            return list;
        }
    }
}
