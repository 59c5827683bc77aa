/*
 * Keeps the client's copy of its own honor and kill count and of other players' ranks, filled from
 * server replies. Tick sends "hello" whenever the local player object changes, and again every ten
 * seconds until a "state" reply marks the client synced. Replies come through RPC_Reply as a
 * package whose first string picks the case, and each case must read fields in the order the
 * server wrote them. Version rises on state and rank changes, so readers can compare it to notice
 * updates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMMO.Pvp
{
    /// <summary>Client-side mirror of honor, rank, zones and chat.</summary>
    public static class PvpClient
    {
        public const string Color = "#e06c5a";

        public static long Balance;
        public static long LifetimeHonor;
        public static int Kills;
        public static bool Synced;
        public static int Version;
        public static readonly List<string> Log = new List<string>();
        static readonly Dictionary<string, int> Ranks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static void Reset()
        {
            // Clearing _helloFor makes the next Tick send hello at once; Version, Log and LastBuy
            // are kept.
            Balance = LifetimeHonor = 0;
            Kills = 0;
            Synced = false;
            Ranks.Clear();
            _helloFor = null;
        }

        /// <summary>
        /// The local player's rank is derived from LifetimeHonor once synced. Other names come from
        /// the last rank list, and null or unknown names give 0.
        /// </summary>
        public static int RankOfPlayer(string name)
        {
            if (name == null) return 0;
            if (Player.m_localPlayer != null && string.Equals(name, Player.m_localPlayer.GetPlayerName(), StringComparison.OrdinalIgnoreCase)
                && Synced)
                return Honor.RankOf(LifetimeHonor);
            return Ranks.TryGetValue(name, out var r) ? r : 0;
        }

        static Player _helloFor;
        static float _nextHello;

        public static void Tick()
        {
            var local = Player.m_localPlayer;
            if (local == null || ZRoutedRpc.instance == null) return;
            // Fires on a new or changed local player, and otherwise retries every ten seconds
            // while no state has arrived.
            if (!ReferenceEquals(_helloFor, local) || (!Synced && Time.time >= _nextHello))
            {
                _helloFor = local;
                _nextHello = Time.time + 10f;
                Request("hello", null);
            }
            PvpZones.ClientTick(local);
        }

        /// <summary>
        /// The package is the op string followed by whatever body writes, sent through the routed
        /// RPC "ValheimMMO_Pvp".
        /// </summary>
        public static void Request(string op, Action<ZPackage> body)
        {
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(op);
            body?.Invoke(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_Pvp", pkg);
        }

        internal static void RPC_Reply(ZPackage pkg)
        {
            string op = pkg.ReadString();
            switch (op)
            {
                case "state":
                {
                    Balance = pkg.ReadLong();
                    LifetimeHonor = pkg.ReadLong();
                    // The old count is compared before it is overwritten, and only once synced, so
                    // the first state after a reset never triggers the stave line.
                    int newKills = pkg.ReadInt();
                    // A new honorable kill refreshes the stave line.
                    if (Synced && newKills > Kills) Classes.StaveLine.OnPvpKill();
                    Kills = newKills;
                    Synced = true;
                    Version++;
                    break;
                }
                case "titles":
                {
                    // A full list replaces every rank, while "title" below changes a single entry.
                    Ranks.Clear();
                    int n = pkg.ReadInt();
                    for (int i = 0; i < n; i++) Ranks[pkg.ReadString()] = pkg.ReadInt();
                    Version++;
                    break;
                }
                case "title":
                    Ranks[pkg.ReadString()] = pkg.ReadInt();
                    Version++;
                    break;
                case "zones":
                    PvpZones.ReadZones(pkg);
                    break;
                case "objective":
                    ZoneObjectives.ReadState(pkg);
                    break;
                case "msg":
                {
                    string line = pkg.ReadString();
                    // Every message goes to the log; loud ones also show in the screen's center.
                    bool loud = pkg.ReadBool();
                    Show(line);
                    if (loud) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"<color={Color}>{line}</color>");
                    break;
                }
                case "announce":
                {
                    string line = pkg.ReadString();
                    Show("[PvP] " + line);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, $"<color={Color}>{line}</color>");
                    break;
                }
                case "bought":
                    PvpGear.ClientBought(pkg);
                    break;
            }
        }

        /// <summary>
        /// Lines are handed to the shared chat display together with this log and color.
        /// </summary>
        public static void Show(string line) => Social.ClientChat.Show(Log, Color, line);

        public static string LastBuy = "";
    }
}
