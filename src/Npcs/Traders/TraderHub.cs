using System.Collections.Generic;

namespace ValheimMMO.Npcs.Traders
{
    // Drives the traders each frame: the server's side, and the client's wherever this is not a dedicated server.
    public static class TraderHub
    {
        public static void Tick()
        {
            // ServerTick is called on every instance, clients included.
            TraderServer.ServerTick();
            // With no ZNet yet, or on a host that also plays, the client side still runs. Only a
            // dedicated server skips it.
            if (ZNet.instance == null || !ZNet.instance.IsDedicated())
                TraderClient.Tick();
        }
    }

    // One row of a trader's roster table.
    public class TraderRow
    {
        public string prefab;
        public string label;
        public int max;
        public string profession;
        public string tag = "";
        public int count = 1;
        public int weight = 1;
        public int qtyMin = 2;
        public int qtyMax = 5;
        public int minLevel = 1;
        public float hoursMin = 0.1f;
        public float hoursMax = 0.2f;
        public List<string> zones = new List<string>();
    }

    // One good a trader can carry, between two tiers.
    public class TraderGood
    {
        public string prefab;
        public string label;
        public int minTier;
        public string kind = "item";
        public int count = 1;
        public int maxTier = 7;
        public int qtyMin = 1;
        public int qtyMax = 3;
        public float hoursMin = 0.3f;
        public float hoursMax = 0.4f;
    }
}
