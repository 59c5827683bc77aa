using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A dedicated realm server (<c>-nographics -batchmode</c>) started behind the licence check: its
    /// process gets the tests' startup hook (tests/LicenceHook, DOTNET_STARTUP_HOOKS), which makes the
    /// licence verdict of that one process valid. The product itself, started without the hook,
    /// refuses (exit 78). Its bridge, Admin API and lobby listen on free ports of 127.0.0.1.
    /// </summary>
    public sealed class RealmServer : IDisposable
    {
        /// <summary>The Admin API's shared secret ([Admin] Token, at least 24 characters).</summary>
        public const string AdminToken = "realm-tests-admin-token-0123456789";

        public GameHost Server { get; }
        public int AdminPort { get; }
        public int LobbyPort { get; }

        public RealmServer()
        {
            AdminPort = FreePort();
            LobbyPort = FreePort();
            string hook = Path.Combine(AppContext.BaseDirectory, "LicenceHook.dll");
            Server = GameHost.StartWithEnvironment(new Dictionary<string, string> { ["DOTNET_STARTUP_HOOKS"] = hook },
                $"[Admin]\n\nPort = {AdminPort}\nToken = {AdminToken}\n\n[Server]\n\nLobbyPort = {LobbyPort}\n",
                null, "-nographics", "-batchmode");
            Assert.True(Server.WaitForLog("Licence: valid", 60_000), "the server did not pass the licence check\n" + Server.Log);
            Assert.True(GameHost.Until(() => (string)Server.Send("status")["world"] != null, 60_000), "no server world\n" + Server.Log);
        }

        /// <summary>One request to the Admin API on its own socket (a JSON line with the token); returns the whole reply.</summary>
        public JObject Admin(string cmd, object args = null, string token = AdminToken)
        {
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, AdminPort);
                client.ReceiveTimeout = 40_000;
                NetworkStream stream = client.GetStream();
                var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                var reader = new StreamReader(stream, new UTF8Encoding(false));
                var body = new JObject { ["id"] = 1, ["token"] = token, ["cmd"] = cmd, ["args"] = args == null ? new JObject() : JObject.FromObject(args) };
                writer.WriteLine(body.ToString(Formatting.None));
                string line = reader.ReadLine();
                Assert.True(line != null, "the Admin API closed\n" + Server.Log);
                return JObject.Parse(line);
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose() => Server.Dispose();
    }
}
