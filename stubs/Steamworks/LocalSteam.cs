// Stand-in for what Steam keeps outside the game's process: its servers, which know the auth session
// tickets handed out, and its relay, which carries messages between players. The host processes of
// this machine share them through a folder (steam-standin in the temp folder): tickets/<ticket in hex>
// for each ticket handed out and not cancelled, and relay/<Steam id> with the UDP port of 127.0.0.1
// where that player's Steam takes messages. Callbacks wait here until SteamAPI.RunCallbacks.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Steamworks
{
    internal static class LocalSteam
    {
        public const int TicketLength = 24;
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "steam-standin");
        private static readonly ConcurrentQueue<Action> Due = new ConcurrentQueue<Action>();

        public static void Post(Action callback) => Due.Enqueue(callback);

        public static void RunCallbacks()
        {
            while (Due.TryDequeue(out Action callback)) callback();
        }

        // ---- Steam's servers: the tickets handed out ----

        private static string TicketFile(byte[] ticket) => Path.Combine(Folder, "tickets", Convert.ToHexString(ticket, 0, TicketLength));

        public static void IssueTicket(byte[] ticket)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "tickets"));
            File.WriteAllBytes(TicketFile(ticket), Array.Empty<byte>());
        }

        public static void CancelTicket(byte[] ticket) => File.Delete(TicketFile(ticket));

        public static bool TicketIssued(byte[] ticket) => File.Exists(TicketFile(ticket));

        // ---- the relay: a datagram is the sender's and the receiver's Steam ids, the channel, then the message ----

        private static Socket _relay;
        private static string _relayFile;
        private static readonly Dictionary<ulong, (int Port, DateTime At)> Ports = new Dictionary<ulong, (int, DateTime)>();
        private static readonly List<(ulong From, int Channel, byte[] Data)> Held = new List<(ulong, int, byte[])>();
        private static readonly byte[] Datagram = new byte[65536];

        public static void OpenRelay()
        {
            if (_relay != null) return;
            _relay = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { Blocking = false };
            _relay.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            Directory.CreateDirectory(Path.Combine(Folder, "relay"));
            _relayFile = Path.Combine(Folder, "relay", SteamUser.HostSteamID.ToString());
            File.WriteAllText(_relayFile, ((IPEndPoint)_relay.LocalEndPoint).Port.ToString());
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { File.Delete(_relayFile); } catch (IOException) { } };
        }

        /// <summary>The relay port of that player's Steam, 0 when it isn't running (read again every two seconds).</summary>
        private static int PortOf(ulong id)
        {
            if (Ports.TryGetValue(id, out var known) && DateTime.UtcNow - known.At < TimeSpan.FromSeconds(2)) return known.Port;
            int port;
            try { port = int.TryParse(File.ReadAllText(Path.Combine(Folder, "relay", id.ToString())), out int p) ? p : 0; }
            catch (IOException) { port = 0; }
            Ports[id] = (port, DateTime.UtcNow);
            return port;
        }

        public static bool Running(ulong id) => PortOf(id) != 0;

        public static bool Send(ulong to, int channel, byte[] data, int length)
        {
            OpenRelay();
            int port = PortOf(to);
            if (port == 0 || length < 0 || length > Datagram.Length - 20) return false;
            var datagram = new byte[20 + length];
            BitConverter.GetBytes(SteamUser.HostSteamID).CopyTo(datagram, 0);
            BitConverter.GetBytes(to).CopyTo(datagram, 8);
            BitConverter.GetBytes(channel).CopyTo(datagram, 16);
            Buffer.BlockCopy(data, 0, datagram, 20, length);
            try { _relay.SendTo(datagram, new IPEndPoint(IPAddress.Loopback, port)); return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>The next message for this player on that channel, if one came.</summary>
        public static bool Receive(int channel, out ulong from, out byte[] data)
        {
            OpenRelay();
            while (_relay.Available > 0)
            {
                int n;
                try { n = _relay.Receive(Datagram); }
                catch (SocketException) { break; }
                if (n < 20 || BitConverter.ToUInt64(Datagram, 8) != SteamUser.HostSteamID) continue;
                if (Held.Count >= 256) Held.RemoveAt(0);
                Held.Add((BitConverter.ToUInt64(Datagram, 0), BitConverter.ToInt32(Datagram, 16), Datagram.AsSpan(20, n - 20).ToArray()));
            }
            int at = Held.FindIndex(m => m.Channel == channel);
            from = at < 0 ? 0 : Held[at].From;
            data = at < 0 ? null : Held[at].Data;
            if (at >= 0) Held.RemoveAt(at);
            return at >= 0;
        }
    }
}
