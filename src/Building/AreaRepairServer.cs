/*
 * Repairs many damaged building pieces around the one a player aims at, with the server doing the
 * work and the client paying for it. Tick registers both RPCs on the current routed-RPC instance;
 * Ask either repairs locally on a listen host or sends the aimed piece's ZDOID to the server.
 * RPC_Ask checks distance, rate, crafting station and ward permission, repairs the nearest pieces
 * up to MaxPerSwing and replies with the count. RPC_Done then shows the count and charges stamina
 * and tool durability for each repaired piece. A Harmony prefix also makes vanilla single-piece
 * repairs on a dedicated server require ward destroy permission.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Extensions;
using ValheimMMO.World;
using ValheimMMO.Territory;
using UnityEngine;

namespace ValheimMMO.Building
{
    [HarmonyPatch]
    public static class AreaRepairServer
    {
        /// <summary>
        /// Upper bound on pieces repaired per request; RPC_Done also drops any reply count above
        /// it.
        /// </summary>
        public const int MaxPerSwing = 40;
        private const string AskRpc = "ValheimMMO_AreaRepair";
        private const string DoneRpc = "ValheimMMO_AreaRepaired";

        // --- Client -------------------------------------------------------

        private static ZRoutedRpc _registeredOn;

        /// <summary>
        /// Time of each sender's last accepted request, keyed by peer uid, read by the throttle in
        /// RPC_Ask.
        /// </summary>
        private static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();
        private static readonly AccessTools.FieldRef<Player, bool> NoPlacementCost = AccessTools.FieldRefAccess<Player, bool>("m_noPlacementCost");
        private static readonly System.Reflection.MethodInfo RightItem = AccessTools.Method(typeof(Humanoid), "GetRightItem");
        private static readonly System.Reflection.MethodInfo BuildStamina = AccessTools.Method(typeof(Player), "GetBuildStamina");

        public static void Tick()
        {
            // Forgetting the instance when networking is gone makes the next session register its
            // handlers again.
            if (ZRoutedRpc.instance == null || ZNet.instance == null) { _registeredOn = null; return; }
            // A reconnect creates a new ZRoutedRpc, which differs from the stored one, so
            // registration runs once per instance.
            if (_registeredOn == ZRoutedRpc.instance) { return; }
            _registeredOn = ZRoutedRpc.instance;
            // Only a server acts on the ask; a client that receives it does nothing.
            _registeredOn.Register<ZDOID>(AskRpc, (sender, id) => { if (ZNet.instance != null && ZNet.instance.IsServer()) { RPC_Ask(sender, id); } });
            _registeredOn.Register<int>(DoneRpc, RPC_Done);
        }

        public static void Ask(Player p, Piece target)
        {
            ZNetView root = target != null ? target.GetComponent<ZNetView>() : null;
            if (ZRoutedRpc.instance == null || ZNet.instance == null || root == null || !root.IsValid()) { return; }
            // A listen host has no remote server, so it repairs directly and reports the count
            // without going through DoneRpc.
            if (ZNet.instance.IsServer() && !ZNet.instance.IsDedicated())
            {
                // Listen host: no server to ask.
                int n = AreaRepair.RepairAround(p, target.transform.position, target);
                if (n > 0) { p.Message(MessageHud.MessageType.TopLeft, string.Format("Repaired {0} more piece{1} around it", n, n == 1 ? "" : "s")); }
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(AskRpc, root.GetZDO().m_uid);
        }

        private static void RPC_Done(long sender, int n)
        {
            Player p = Player.m_localPlayer;
            // Counts below 1 or above MaxPerSwing mean nothing to charge for, so they are ignored.
            if (p == null || n <= 0 || n > MaxPerSwing) { return; }
            // A server returns here, and a reply counts only when it comes from the connected
            // server peer.
            if (ZNet.instance == null || ZNet.instance.IsServer() || sender != (ZNet.instance.GetServerPeer()?.m_uid ?? 0L)) { return; }
            p.Message(MessageHud.MessageType.TopLeft, string.Format("Repaired {0} more piece{1} around it", n, n == 1 ? "" : "s"));
            ItemDrop.ItemData tool = RightItem.Invoke(p, null) as ItemDrop.ItemData;
            if (tool == null) { return; }
            float cost = BuildStamina != null ? (float)BuildStamina.Invoke(p, null) : 0f;
            // Costs scale with the count: build stamina 5 and n = 4 take 20 stamina.
            if (cost > 0f) { p.UseStamina(cost * n); }
            // Durability drops by drain × global rate × n and is clamped at zero.
            if (tool.m_shared.m_useDurability) { tool.m_durability = Mathf.Max(0f, tool.m_durability - tool.m_shared.m_useDurabilityDrain * Game.m_durabilityRate * n); }
        }

        // --- Server -------------------------------------------------------

        private static void RPC_Ask(long sender, ZDOID aimed)
        {
            float radius = AreaRepair.Radius;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            ZDO aimedZDO = ZDOMan.instance.GetZDO(aimed);
            if (radius <= 0f || peer == null || aimedZDO == null) { return; }

            // Throttle: one area per peer every 0.5 s.
            float now = Time.time;
            // Requests at 10.0 s and 10.3 s: the second is dropped; one at 10.6 s is accepted.
            if (LastAsk.TryGetValue(sender, out float prev) && now - prev < 0.5f) { return; }
            LastAsk[sender] = now;
            // Once over 300 entries, senders idle for more than 30 s are pruned.
            if (LastAsk.Count > 300) { foreach (long uid in LastAsk.Where(kv => Time.time - kv.Value > 30f).Select(kv => kv.Key).ToList()) { LastAsk.Remove(uid); } }

            Vector3 peerPos = peer.GetRefPos();
            Vector3 aimedPos = aimedZDO.GetPosition();

            // The peer's reach to the aimed piece: camera radius with a floor of 8, plus 3, so
            // radius 5 gives 11.
            float cap = Mathf.Max(BuildCamera.Radius, 8f) + 3f;
            if (Vector3.Distance(aimedPos, peerPos) > cap) { return; }
            bool noWorkbench = ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);
            List<KeyValuePair<float, WearNTear>> near = new List<KeyValuePair<float, WearNTear>>();
            foreach (WearNTear wear in WearNTear.GetAllInstances())
            {
                if (wear == null || wear.GetHealthPercentage() >= 1f) { continue; }
                Vector3 pos = wear.transform.position;
                float d = Vector3.Distance(pos, aimedPos);
                if (d > radius || Vector3.Distance(pos, peerPos) > cap + radius) { continue; }
                Piece piece = wear.GetComponent<Piece>();
                if (piece == null || !piece.IsPlacedByPlayer() || !piece.m_canBeRemoved) { continue; }
                // A piece tied to a crafting station needs that station in range of the peer,
                // unless the world's no-workbench key is set.
                if (piece.m_craftingStation != null && !noWorkbench && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, peerPos) == null) { continue; }
                if (!TerritoryServer.AllowedFor(sender, pos, WardPerm.Destroy)) { continue; }
                near.Add(new KeyValuePair<float, WearNTear>(d, wear));
            }

            int done = 0;
            // Sorting by distance keeps the cap on the nearest pieces; a Repair that returns false
            // does not use up the cap.
            foreach (KeyValuePair<float, WearNTear> item in near.OrderBy(k => k.Key))
            {
                if (done >= MaxPerSwing) { break; }
                if (item.Value.Repair()) { ++done; }
            }
            if (done > 0) { ZRoutedRpc.instance.InvokeRoutedRPC(sender, DoneRpc, done); }
        }

        // On a dedicated server, a repair needs the sender's destroy permission
        // where the piece stands.
        [HarmonyPatch(typeof(WearNTear), "RPC_Repair")]
        [HarmonyPrefix]
        private static bool WearNTear_RPC_Repair(WearNTear __instance, long sender)
        {
            // Returning true lets the vanilla repair run; false skips it.
            if (ZNet.instance == null || !ZNet.instance.IsDedicated()) { return true; }
            return TerritoryServer.AllowedFor(sender, __instance.transform.position, WardPerm.Destroy);
        }
    }
}
