using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Two dedicated realms behind the realm hub's stand-in (stubs/Hub), and a player on each, as the README's
    /// "Tests and tries" starts them. The tests make a key pair; every process gets the tests' startup hook
    /// (tests/LicenceHook) with it, so the realms pass the licence check as realms "a" (Asgard) and "b" (Vanaheim)
    /// and sign with that key, which the realms and players trust in these processes alone. Realm b serves realm
    /// a's map (its world's seed file is a's). Alice joins a as the warrior Astrid, Bob joins b as the runeguard
    /// Bjorn; both read the realms from their realm directory (a file). Realm a sends dungeon parties to instance servers;
    /// a test may start one as realm "c" (Hollow) on <see cref="PortC"/>.
    /// </summary>
    public sealed class TwoRealms : IDisposable
    {
        public const string RealmA = "a", RealmB = "b", RealmC = "c", NameA = "Asgard", NameB = "Vanaheim", NameC = "Hollow";
        /// <summary>The account the hub knows as registered on its website, with terms not yet accepted.</summary>
        public const string RegisteredAccount = "76561190000000077";

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "vmmo-realms-" + Guid.NewGuid().ToString("N"));
        private readonly Process _hub;
        private readonly StringBuilder _hubLog = new StringBuilder();
        private readonly List<GameHost> _hosts = new List<GameHost>();

        public string KeyFile { get; }
        public string HubUrl { get; }
        public int PortA { get; }
        public int PortB { get; }
        /// <summary>Where an instance server of realm a's map (realm c, Hollow) listens when a test starts one.</summary>
        public int PortC { get; }
        public GameHost A { get; }
        public GameHost B { get; }
        public GameHost Astrid { get; }
        public GameHost Bjorn { get; }

        public TwoRealms()
        {
            Directory.CreateDirectory(_dir);
            KeyFile = Path.Combine(_dir, "realm-key.pem");
            using (RSA rsa = RSA.Create(2048)) File.WriteAllText(KeyFile, rsa.ExportPkcs8PrivateKeyPem());
            int hubPort = RealmServer.FreePort();
            HubUrl = "http://127.0.0.1:" + hubPort;
            _hub = Process.Start(new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Hub.dll"), "--port", hubPort.ToString(), "--realm", RealmA + "=" + NameA,
                                 "--realm", RealmB + "=" + NameB, "--realm", RealmC + "=" + NameC, "--terms", "terms.2", "--privacy", "privacy.2", "--registered", RegisteredAccount },
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            });
            _hub.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_hubLog) _hubLog.Append(e.Data).Append('\n'); };
            _hub.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_hubLog) _hubLog.Append(e.Data).Append('\n'); };
            _hub.BeginOutputReadLine();
            _hub.BeginErrorReadLine();
            try
            {
                Assert.True(GameHost.Until(() => HubLog.Contains("listening"), 180_000), "the hub did not start\n" + HubLog);
                PortA = FreePortWithLobby();
                // Realm a sends dungeon parties to instance servers when one is up.
                A = Realm(RealmA, PortA, null, "[Instances]\n\nEnabled = true\n");
                _hosts.Add(A);
                PortB = FreePortWithLobby();
                _hosts.Add(B = Realm(RealmB, PortB, A.GameFolder));
                PortC = FreePortWithLobby();
                _hosts.Add(Astrid = Player("alice", PortA, "Alice", "Astrid:warrior"));
                _hosts.Add(Bjorn = Player("bob", PortB, "Bob", "Bjorn:runeguard"));
                foreach (GameHost p in new[] { Astrid, Bjorn })
                    Assert.True(GameHost.Until(() => p.Request("status") is JObject s && (bool)s["ok"] && s["result"]["self"]?.Type == JTokenType.Object, 240_000),
                        "a player did not enter the world\n" + p.Log + "\n---- a\n" + A.Log + "\n---- b\n" + B.Log);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public string HubLog { get { lock (_hubLog) return _hubLog.ToString(); } }

        /// <summary>The tests' hook with the tests' key, and the realm id of the licence it gives.</summary>
        public Dictionary<string, string> Hook(string realm) => new Dictionary<string, string>
        {
            ["DOTNET_STARTUP_HOOKS"] = Path.Combine(AppContext.BaseDirectory, "LicenceHook.dll"),
            ["LICENCEHOOK_REALM_KEY"] = KeyFile,
            ["LICENCEHOOK_REALM"] = realm ?? "",
        };

        /// <summary>A dedicated realm server with the hub, the tests' key and an anti-cheat that lets test bridges in,
        /// on the map of the realm in <paramref name="sameMapAs"/> (a game folder) if given; the caller ends it unless it is one of the fixture's own.</summary>
        public GameHost Realm(string id, int port, string sameMapAs, string settings = "")
        {
            string folder = Path.Combine(_dir, "realm-" + id);
            string antiCheat = Path.Combine(folder, "BepInEx", "config", "ValheimMMO", "anticheat_whitelist.json");
            Directory.CreateDirectory(Path.GetDirectoryName(antiCheat));
            File.WriteAllText(antiCheat, "{\"AllowTestBridge\": true}");
            if (sameMapAs != null)
            {
                string worlds = Path.Combine(folder, "persistent", "worlds_local");
                Directory.CreateDirectory(worlds);
                File.Copy(Path.Combine(sameMapAs, "persistent", "worlds_local", "Dedicated.fwl"), Path.Combine(worlds, "Dedicated.fwl"));
            }
            GameHost realm = GameHost.StartWithEnvironment(Hook(id),
                $"[Server]\n\nLobbyPort = {port + 3}\n\n[Hub]\n\nUrl = {HubUrl}\n\n[Realm]\n\nIdentityKeyFile = {KeyFile}\n\n{settings}",
                folder, "-nographics", "-batchmode", "-port", port.ToString());
            try
            {
                Assert.True(realm.WaitForLog("Listening for players on port " + port, 180_000), "the realm does not listen\n" + realm.Log);
                Assert.True(realm.WaitForLog("Realm hub: " + id + " listening at", 180_000), "the realm does not listen to the hub\n" + realm.Log + "\n---- hub\n" + HubLog);
            }
            catch
            {
                realm.Dispose();
                throw;
            }
            return realm;
        }

        /// <summary>A player who joins the realm on <paramref name="port"/> from the main menu and plays (or makes) <paramref name="character"/>
        /// (null: it waits at the realm's character selection);
        /// the caller ends it unless it is one of the fixture's own.</summary>
        public GameHost Player(string folderName, int port, string profile, string character, params string[] more)
        {
            string folder = Path.Combine(_dir, folderName), directory = Path.Combine(_dir, "realms.json");
            File.WriteAllText(directory, "{\"realms\":[{\"id\":\"" + RealmA + "\",\"name\":\"" + NameA + "\",\"address\":\"127.0.0.1:" + PortA + "\"},"
                                         + "{\"id\":\"" + RealmB + "\",\"name\":\"" + NameB + "\",\"address\":\"127.0.0.1:" + PortB + "\"},"
                                         + "{\"id\":\"" + RealmC + "\",\"name\":\"" + NameC + "\",\"address\":\"127.0.0.1:" + PortC + "\"}]}");
            var args = new List<string> { "-mmojoin", "127.0.0.1:" + port, profile };
            if (character != null) args.AddRange(new[] { "-mmochar", character });
            args.AddRange(more);
            return GameHost.StartWithEnvironment(Hook(null), "[Realms]\n\nDirectoryUrl = file://" + directory + "\n", folder, args.ToArray());
        }

        /// <summary>Every log, for a failed wait's message.</summary>
        public string Logs => "---- Astrid\n" + Astrid?.Log + "\n---- Bjorn\n" + Bjorn?.Log + "\n---- a\n" + A?.Log + "\n---- b\n" + B?.Log + "\n---- hub\n" + HubLog;

        private static int FreePortWithLobby()
        {
            while (true)
            {
                int port = RealmServer.FreePort();
                if (port > 65532 || !GameHost.Claim(port + 3)) continue;
                try
                {
                    var lobby = new TcpListener(IPAddress.Any, port + 3);
                    lobby.Start();
                    lobby.Stop();
                    return port;
                }
                catch (SocketException) { }
            }
        }

        public void Dispose()
        {
            for (int i = _hosts.Count - 1; i >= 0; i--) _hosts[i].Dispose();
            try { _hub.StandardInput.Close(); } catch (IOException) { }
            if (!_hub.WaitForExit(10_000)) _hub.Kill(true);
            _hub.Dispose();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }
}
