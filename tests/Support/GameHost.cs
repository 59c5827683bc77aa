using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A running host program with the plug-in (started as the README's start commands do), its
    /// automation bridge on (`[Automation] Enabled = true`) on a free port of 127.0.0.1. Jobs are
    /// driven through standard input (the game's console) and the bridge's JSON lines.
    /// </summary>
    public sealed class GameHost : IDisposable
    {
        public const string ConfigName = "com.dalromex.valheimmmo.cfg";

        private readonly Process _process;
        private readonly StringBuilder _log = new StringBuilder();
        private readonly bool _ownFolder;
        private TcpClient _bridge;
        private StreamReader _reader;
        private StreamWriter _writer;
        private int _nextId;

        public string GameFolder { get; }
        public int BridgePort { get; }

        /// <summary>
        /// Starts the host program. <paramref name="settings"/> is more of the plug-in's .cfg text
        /// (sections and keys); <paramref name="args"/> are the host's options (for example
        /// "-nographics", "-batchmode"). Returns once the bridge answers.
        /// </summary>
        public static GameHost Start(string settings = "", string gameFolder = null, params string[] args) =>
            new GameHost(settings, gameFolder, args, null);

        /// <summary>As <see cref="Start"/>, with more environment variables for the host program's process.</summary>
        public static GameHost StartWithEnvironment(System.Collections.Generic.IDictionary<string, string> environment,
            string settings, string gameFolder, params string[] args) =>
            new GameHost(settings, gameFolder, args, environment);

        private GameHost(string settings, string gameFolder, string[] args, System.Collections.Generic.IDictionary<string, string> environment)
        {
            _ownFolder = gameFolder == null;
            GameFolder = gameFolder ?? Path.Combine(Path.GetTempPath(), "vmmo-test-" + Guid.NewGuid().ToString("N"));
            BridgePort = FreePort();
            string config = Path.Combine(GameFolder, "BepInEx", "config", ConfigName);
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            // A world plans its road network in slices of [Roads] PlanBudgetMs a frame (6 by default) until it is
            // planned, many minutes on a busy machine: the tests' worlds spend the least on it (1), unless a test sets it.
            string roads = settings.Contains("[Roads]") ? "" : "[Roads]\n\nPlanBudgetMs = 1\n\n";
            File.WriteAllText(config,
                $"[Automation]\n\nEnabled = true\nClientPort = {BridgePort}\nServerPort = {BridgePort}\n\n" +
                $"[Logging]\n\nVerbose = true\n\n{roads}{settings}\n");

            string bin = AppContext.BaseDirectory;
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = GameFolder,
            };
            start.ArgumentList.Add(Path.Combine(bin, "Host.dll"));
            start.ArgumentList.Add("--plugin");
            start.ArgumentList.Add(Path.Combine(bin, "ValheimMMO.dll"));
            start.ArgumentList.Add("--game-folder");
            start.ArgumentList.Add(GameFolder);
            foreach (string a in args) start.ArgumentList.Add(a);
            if (environment != null) foreach (var pair in environment) start.Environment[pair.Key] = pair.Value;
            _process = Process.Start(start);
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_log) _log.Append(e.Data).Append('\n'); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_log) _log.Append(e.Data).Append('\n'); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            try { Connect(); }
            catch { Dispose(); throw; }
        }

        /// <summary>All that the host has logged so far (standard output and error).</summary>
        public string Log { get { lock (_log) return _log.ToString(); } }

        /// <summary>Types one line on the game's console (standard input).</summary>
        public void Type(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>Waits until the log holds <paramref name="text"/>; false when it does not in time.</summary>
        public bool WaitForLog(string text, int milliseconds = 60_000)
        {
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < milliseconds)
            {
                if (Log.Contains(text)) return true;
                if (_process.HasExited) break;
                Thread.Sleep(50);
            }
            if (Log.Contains(text)) return true;
            string log = Log;
            _lastSeen = "no \"" + text + "\" in the log, which ends:\n" + log.Substring(Math.Max(0, log.Length - 4000));
            return false;
        }

        /// <summary>One bridge request; returns the whole reply ({id, ok, result} or {id, ok, error}).</summary>
        public JObject Request(string cmd, object args = null)
        {
            var body = new JObject { ["id"] = ++_nextId, ["cmd"] = cmd, ["args"] = args == null ? new JObject() : JObject.FromObject(args) };
            _writer.WriteLine(body.ToString(Formatting.None));
            string line = _reader.ReadLine();
            Assert.True(line != null, "the bridge closed\n" + Log);
            _lastSeen = cmd + ": " + (line.Length > 4000 ? line.Substring(0, 4000) + "..." : line);
            return JObject.Parse(line);
        }

        /// <summary>One bridge request that must succeed; returns its result.</summary>
        public JToken Send(string cmd, object args = null)
        {
            JObject reply = Request(cmd, args);
            Assert.True((bool)reply["ok"], $"{cmd}: {reply["error"]}");
            return reply["result"];
        }

        /// <summary>A request whose answer a wait polls: its result, or null while the game can't answer (the bridge's "timeout" as a scene loads).</summary>
        public JToken Poll(string cmd, object args = null) => Request(cmd, args) is JObject r && (bool)r["ok"] ? r["result"] : null;

        /// <summary>A console line run through the bridge; returns what it printed.</summary>
        public string Console(string command) => Send("console", new { command }).ToString();

        /// <summary>
        /// Waits until the world has its local player (on a busy machine the first frames take long and the
        /// bridge answers "timeout" meanwhile); ends the program when it does not come.
        /// </summary>
        /// <summary>Where the local player spawned (x, y, z), set by WaitForPlayer.</summary>
        public float[] SpawnPoint { get; private set; }

        public GameHost WaitForPlayer()
        {
            if (!Until(() => Request("status") is JObject r && (bool)r["ok"] && r["result"]["self"]?.Type == JTokenType.Object, 180_000))
            {
                string log = Log;
                Dispose();
                Assert.Fail("no local player\n" + log);
            }
            // A fresh character is asked to choose a class (the spellbook opens); the tests' player closes it.
            Send("close");
            // It spawned at the start temple, in the starter camp; the tests' player walks out to the
            // world's middle (200 m away, no camp near), where the tests place what they need.
            SpawnPoint = Send("status")["self"]["pos"].ToObject<float[]>();
            Send("teleport", new { x = 0f, z = 0f });
            // The world's active area follows the player once a frame; until a later frame has run, an
            // object placed at the middle may still lie outside it and be taken away again.
            int frame = (int)Send("ping")["frame"];
            Until(() => (int)Send("ping")["frame"] >= frame + 2);
            return this;
        }

        [ThreadStatic] private static string _lastSeen;

        /// <summary>What this test's thread last read from a game: its last bridge reply, or the log a wait ran out on.</summary>
        public static string LastSeen => "last seen: " + _lastSeen;

        /// <summary>
        /// Waits up to the given time until <paramref name="check"/> holds, polling every 100 ms. The default
        /// leaves room for a busy machine (the game's frames, and so its clocks, run slower there).
        /// </summary>
        public static bool Until(Func<bool> check, int milliseconds = 60_000)
        {
            var clock = Stopwatch.StartNew();
            do
            {
                if (check()) return true;
                Thread.Sleep(100);
            } while (clock.ElapsedMilliseconds < milliseconds);
            return check();
        }

        private void Connect()
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                Assert.False(_process.HasExited, "the host program ended before its bridge answered\n" + Log);
                try
                {
                    _bridge = new TcpClient();
                    _bridge.Connect(IPAddress.Loopback, BridgePort);
                    break;
                }
                catch (SocketException)
                {
                    _bridge.Dispose();
                    Assert.True(clock.ElapsedMilliseconds < 180_000, "the bridge did not answer\n" + Log);
                    Thread.Sleep(200);
                }
            }
            NetworkStream stream = _bridge.GetStream();
            _reader = new StreamReader(stream, new UTF8Encoding(false));
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        }

        private static readonly System.Collections.Generic.HashSet<int> Given = new System.Collections.Generic.HashSet<int>();

        /// <summary>Takes a port for this run; false when it was handed out before.</summary>
        internal static bool Claim(int port) { lock (Given) return Given.Add(port); }

        /// <summary>
        /// A free port of 127.0.0.1 that no other host of this run was given: its program binds it seconds later, and the
        /// system may hand the same free port out again meanwhile (a realm's bridge and its game port were once the same).
        /// </summary>
        internal static int FreePort()
        {
            while (true)
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                if (Claim(port)) return port;
            }
        }

        /// <summary>Ends the program (end of standard input), then removes its game folder.</summary>
        public void Dispose()
        {
            try { _bridge?.Dispose(); } catch (IOException) { }
            try { _process.StandardInput.Close(); } catch (IOException) { }
            if (!_process.WaitForExit(30_000)) _process.Kill(true);
            _process.Dispose();
            if (_ownFolder) try { Directory.Delete(GameFolder, true); } catch (IOException) { }
        }
    }

    /// <summary>One client-hosted world, shared by the tests of a class (xunit's IClassFixture).</summary>
    public sealed class ClientWorld : IDisposable
    {
        public GameHost Game { get; } = GameHost.Start().WaitForPlayer();

        public void Dispose() => Game.Dispose();
    }
}
