// Stand-in for the Discord desktop program, as far as Rich Presence reaches it: its local RPC pipe
// discord-ipc-N, a Unix socket in the first folder the game looks in (XDG_RUNTIME_DIR, TMPDIR, TMP,
// TEMP, else /tmp). It takes the first free discord-ipc-0..9 (a socket file nobody answers on is left
// over from an earlier run, and taken), answers a client's handshake with
// READY and a PING with a PONG, and prints each frame it is sent (an activity as its details and
// state, then the whole frame) on standard output. It runs until it is stopped (Ctrl+C).
// Frames: opcode and body length as little-endian 32-bit numbers, then the JSON body.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Discord
{
    public static class Program
    {
        private const int Handshake = 0, Frame = 1, Close = 2, Ping = 3, Pong = 4;

        public static int Main()
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            string folder = Folder();
            for (int n = 0; n < 10; n++)
            {
                string path = Path.Combine(folder, "discord-ipc-" + n);
                if (InUse(path)) continue;
                File.Delete(path);
                var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                listener.Bind(new UnixDomainSocketEndPoint(path));
                listener.Listen(8);
                Console.WriteLine("Discord stand-in listening on " + path);
                while (true)
                {
                    Socket client = listener.Accept();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            Console.Error.WriteLine("discord-ipc-0..9 are all in use in " + folder);
            return 1;
        }

        private static string Folder()
        {
            foreach (string name in new[] { "XDG_RUNTIME_DIR", "TMPDIR", "TMP", "TEMP" })
            {
                string value = Environment.GetEnvironmentVariable(name);
                if (!string.IsNullOrEmpty(value)) return value;
            }
            return "/tmp";
        }

        /// <summary>Whether another program answers on that socket (a socket file nobody answers on is left over).</summary>
        private static bool InUse(string path)
        {
            if (!File.Exists(path)) return false;
            using var probe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try { probe.Connect(new UnixDomainSocketEndPoint(path)); return true; }
            catch (SocketException) { return false; }
        }

        private static void Serve(Socket client)
        {
            using (client)
            using (var stream = new NetworkStream(client))
            {
                try
                {
                    bool shookHands = false;
                    while (Read(stream, out int op, out string body))
                    {
                        JObject message = JObject.Parse(body.Length == 0 ? "{}" : body);
                        if (!shookHands)
                        {
                            if (op != Handshake) { Write(stream, Close, new JObject { ["code"] = 1003, ["message"] = "Handshake first" }); return; }
                            shookHands = true;
                            Console.WriteLine("Handshake: client_id " + message["client_id"] + ", v " + message["v"]);
                            Write(stream, Frame, new JObject
                            {
                                ["cmd"] = "DISPATCH", ["evt"] = "READY", ["nonce"] = null,
                                ["data"] = new JObject { ["v"] = 1, ["user"] = new JObject { ["id"] = "0", ["username"] = "stand-in" } }
                            });
                            continue;
                        }
                        switch (op)
                        {
                            case Ping: Write(stream, Pong, message); break;
                            case Close: Console.WriteLine("Closed by the client: " + body); return;
                            case Frame:
                                Console.WriteLine(Describe(message));
                                Console.WriteLine(body);
                                Write(stream, Frame, new JObject
                                {
                                    ["cmd"] = message["cmd"], ["evt"] = null, ["nonce"] = message["nonce"],
                                    ["data"] = message["args"]?["activity"] ?? new JObject()
                                });
                                break;
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is JsonException) { Console.WriteLine("Connection ended: " + e.Message); }
            }
        }

        private static string Describe(JObject message)
        {
            if ((string)message["cmd"] != "SET_ACTIVITY") return "Frame: " + message["cmd"];
            JToken activity = message["args"]?["activity"];
            if (activity == null || activity.Type == JTokenType.Null) return "Activity cleared";
            return "Activity: " + activity["details"] + (activity["state"] != null ? " | " + activity["state"] : "");
        }

        private static bool Read(Stream stream, out int op, out string body)
        {
            op = 0;
            body = null;
            var header = new byte[8];
            if (!Fill(stream, header)) return false;
            op = BitConverter.ToInt32(header, 0);
            int length = BitConverter.ToInt32(header, 4);
            if (length < 0 || length > 64 * 1024) throw new IOException("bad frame length " + length);
            var data = new byte[length];
            if (!Fill(stream, data)) return false;
            body = Encoding.UTF8.GetString(data);
            return true;
        }

        private static bool Fill(Stream stream, byte[] buffer)
        {
            for (int got = 0; got < buffer.Length;)
            {
                int n = stream.Read(buffer, got, buffer.Length - got);
                if (n <= 0) return false;
                got += n;
            }
            return true;
        }

        private static void Write(Stream stream, int op, JObject body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            var frame = new byte[8 + data.Length];
            BitConverter.GetBytes(op).CopyTo(frame, 0);
            BitConverter.GetBytes(data.Length).CopyTo(frame, 4);
            data.CopyTo(frame, 8);
            stream.Write(frame, 0, frame.Length);
        }
    }
}
