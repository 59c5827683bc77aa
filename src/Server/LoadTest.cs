using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace ValheimMMO.Server;

/// Bot/creature swarm for load testing (debug=loadtest). Bots join the server
/// FOR REAL: a null-socket ZNetPeer is registered in ZDOMan's peer list, so
/// every frame the server's own ZDOMan discovery/sync code runs for them and
/// their simulated position is what the distance processor uses. Walking bot
/// positions through the interest grid produces exactly the ZDO traffic N
/// real players would — no re-implementation of the server. Creatures only
/// exist server-side (server owns the ZDOs); spawned as local-authority.
public static class LoadTest
{
    private static readonly List<GameObject> Creatures = new();
    private static readonly string[] Prefabs = { "Greydwarf", "Boar", "Neck", "Deer", "Greyling", "Skeleton" };

    public static int VirtualPlayers => ServerSimulation.VirtualPlayers.Count;

    public static object Clear()
    {
        int n = 0;
        foreach (GameObject go in Creatures.Where(g => g != null))
        {
            ZNetView nview = go.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid()) { nview.ClaimOwnership(); ZNetScene.instance.Destroy(go); n++; }
        }
        Creatures.Clear();
        // Both lists are cleared together to keep the index pairing used by ConnectNet.
        ServerSimulation.VirtualPlayers.Clear();
        foreach (ZNetPeer p in NetPeers) ZDOMan.instance?.RemovePeer(p);
        // Read before clearing so the report holds the removed count. NetBytes is not reset here.
        int peerCount = NetPeers.Count; NetPeers.Clear();
        return new { cleared = true, creatures = n, netPeers = peerCount };
    }

    /// The null-socket ZNetPeers registered with the server's ZDOMan.
    public static System.Collections.Generic.IEnumerable<long> NetPeerUids() => NetPeers.Select(p => p.m_uid);
    private static readonly List<ZNetPeer> NetPeers = new();

    /// Socket whose Send accumulates bytes (measured server->client ZDO
    /// traffic) and discards them.
    private sealed class NullSocket : ISocket
    {
        public bool IsConnected() => true;
        public void Send(ZPackage pkg) => Interlocked.Add(ref NetBytes, pkg.Size());
        public ZPackage Recv() => null!;
        public int GetSendQueueSize() => 0;
        public int GetCurrentSendRate() => 0;
        public bool IsHost() => false;
        public void Dispose() { }
        public bool GotNewData() => false;
        public void Close() { }
        public string GetEndPointString() => "virtual";
        public void GetAndResetStats(out int totalSent, out int totalRecv) { totalSent = 0; totalRecv = 0; }
        public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping,
            out float outByteSec, out float inByteSec) { localQuality = remoteQuality = 1f; ping = 30; outByteSec = inByteSec = 0f; }
        public ISocket Accept() => null!;
        public int GetHostPort() => 0;
        public bool Flush() => true;
        public string GetHostName() => "virtual";
        public void VersionMatch() { }
    }

    public static long NetBytes;

    /// Real server connections: one null-socket ZNetPeer per bot that has none
    /// yet, registered in ZDOMan's peer list exactly like an accepted client.
    public static object ConnectNet()
    {
        // The uid carries a per-bot random prefix in its high bits so that it
        // cannot collide with a live client id.
        var rng = new System.Random(11);
        // Peers pair with bots by list index, so only bots past the current peer count get one; a
        // second call with no new bots connects nothing.
        foreach (Vector3 p in ServerSimulation.VirtualPlayers.Skip(NetPeers.Count).ToList())
        {
            var peer = new ZNetPeer(new NullSocket(), false)
            {
                m_uid = 0x7F000000L + NetPeers.Count + 1 + ((long)rng.Next() << 32),
                m_refPos = p, m_playerName = "virtual" + NetPeers.Count,
                m_simulationDistance = SimulationDistance.OriginalDistance,
            };
            ZDOMan.instance.AddPeer(peer);
            NetPeers.Add(peer);
        }
        return new { connected = NetPeers.Count, netBytes = NetBytes };
    }

    public static object Start(int count, float radius, int creatures, int seed)
    {
        count = Mathf.Clamp(count, 0, 300);
        creatures = Mathf.Clamp(creatures, 0, 30);
        var rnd = new System.Random(seed);
        float water = ZoneSystem.instance.m_waterLevel;

        int attempts = 0;
        // The count is a target total that includes bots from earlier calls. The attempt cap of
        // count * 200 stops the loop when little dry land is found.
        while (ServerSimulation.VirtualPlayers.Count < count && attempts++ < count * 200)
        {
            float a = (float)(rnd.NextDouble() * Mathf.PI * 2.0);
            // The distance lies between 200 and the radius: radius 1000 gives 200 to 1000. A
            // radius below 200 gives distances between the radius and 200.
            float d = 200f + (float)rnd.NextDouble() * (radius - 200f);
            Vector3 p = new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
            p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
            // Needs at least one unit above water level, so shorelines are rejected as well.
            if (p.y < water + 1f) continue;   // skip underwater/coast spots
            ServerSimulation.VirtualPlayers.Add(p);

            for (int i = 0; i < creatures; i++)
            {
                string prefab = Prefabs[rnd.Next(Prefabs.Length)];
                GameObject g = ZNetScene.instance.GetPrefab(prefab);
                // Creatures land within 15 units on each axis of the bot, with no water check.
                Vector3 c = p + new Vector3((float)rnd.NextDouble() * 30f - 15f, 0f, (float)rnd.NextDouble() * 30f - 15f);
                c.y = WorldGenerator.instance.GetHeight(c.x, c.z) + 0.5f;
                // The random draws happen even for an unknown prefab, so a given seed always
                // yields the same positions.
                if (g != null) Creatures.Add(UnityEngine.Object.Instantiate(g, c, Quaternion.identity));
            }
        }

        return new { virtualPlayers = ServerSimulation.VirtualPlayers.Count, creatures = Creatures.Count };
    }
}
