/*
 * Runs a line-based JSON command server over TCP that lets a test runner drive this game process,
 * whether it is a headless dedicated server or a graphical client. Bind registers the config
 * entries and starts capturing log lines, and Start opens the listener. The listener's accept
 * thread starts one reader thread per connection. Each reader parses a line, queues it, and blocks
 * until Tick, called once per frame on the main thread, dequeues it, dispatches it through Handle
 * and replies with a JSON object carrying the request's id. Deferred work such as screenshots and
 * delayed clicks goes through WaitFrames into a frame-keyed list that Tick also drains, and a
 * Harmony postfix on the console feeds command output and chat lines back to callers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Npcs;
using ValheimMMO.Party;
using ValheimMMO.Server;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Automation
{
    /// <summary>
    /// Local automation bridge for development testing. Turned on with Automation.Enabled=true in
    /// the plugin config. Runs inside a dedicated server and inside a game client, handles its
    /// requests on the game's main thread, and does nothing at all unless enabled. It is not part
    /// of normal play: it exists so a test runner can open UI windows, run the game's own console
    /// commands, read the log and take screenshots without going through the keyboard.
    /// </summary>
    [HarmonyPatch]
    public static class TestBridge
    {
        /// <summary>
        /// These entries stay null until Bind runs. Start, Tick's helpers and Handle read their
        /// Value directly, so Bind must come first.
        /// </summary>
        private static ConfigEntry<bool> _enabled, _skipIntro;
        private static ConfigEntry<int> _clientPort, _serverPort;
        private static ConfigEntry<string> _bind, _token;

        /// <summary>
        /// A Null graphics device means the process renders nothing, which is how a dedicated
        /// server is told apart from a client here. It picks the port and turns off the client-only
        /// hooks and screenshots.
        /// </summary>
        public static bool IsServer => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
        /// <summary>
        /// Safe to read before Bind, because a missing entry counts as disabled.
        /// </summary>
        public static bool Enabled => _enabled != null && _enabled.Value;

        public static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("Automation", "Enabled", false, "Enable the local test bridge used by the ValheimMMO MCP server (automated testing). Leave off when not testing.");
            _clientPort = config.Bind("Automation", "ClientPort", 7781, "TCP port when running as a game client.");
            _serverPort = config.Bind("Automation", "ServerPort", 7782, "TCP port when running as a dedicated server.");
            _bind = config.Bind("Automation", "BindAddress", "127.0.0.1", "Address to listen on. Keep 127.0.0.1 unless the test runner is on another machine.");
            _skipIntro = config.Bind("Automation", "SkipIntro", true, "While the bridge is enabled, skip the first-spawn intro (Odin's text, intro cinematic and Valkyrie ride) so test characters land at once.");
            // An empty token turns the check in Handle off. Any non-empty value must match the
            // request's token field exactly.
            _token = config.Bind("Automation", "Token", "", "Optional shared secret; requests must include \"token\" when set.");
            // The log listener is installed even when the bridge is disabled, so the log command
            // can return lines written before Start. Install ignores repeat calls.
            LogBuffer.Install();
        }

        public static void Start()
        {
            // Does nothing when disabled or already listening, so calling Start twice still opens
            // only one listener.
            if (!_enabled.Value || _running) return;
            // Server and client use separate ports, so both can run on one machine at once.
            var port = IsServer ? _serverPort.Value : _clientPort.Value;
            // A bind failure, such as a port already in use or an address that cannot be parsed,
            // is logged and leaves _running false, so a later Start may try again.
            try
            {
                _listener = new TcpListener(IPAddress.Parse(_bind.Value), port);
                _listener.Start();
                _running = true;
                // Accepting blocks, so it runs on a background thread that does not keep the
                // process alive at exit.
                _thread = new Thread(AcceptLoop) { IsBackground = true, Name = "ValheimMMO TestBridge" };
                _thread.Start();
                Plugin.Log.LogInfo($"Test bridge listening on {_bind.Value}:{port} ({(IsServer ? "server" : "client")})");
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Test bridge could not start on port {port}: {ex.Message}"); }
        }

        public static void Stop()
        {
            // Clearing _running first lets AcceptLoop treat the exception that Stop causes in
            // AcceptTcpClient as a shutdown and exit. Open connections stop at their next check of
            // the flag in Serve.
            _running = false;
            try { _listener?.Stop(); } catch { }
        }

        // ---- worker plumbing ----------------------------------------------

        private class Request
        {
            /// <summary>
            /// One parsed line from a connection. Reply hands the serialized response back to the
            /// reader thread that is waiting for it.
            /// </summary>
            public JObject Body;
            public Action<string> Reply;
        }

        /// <summary>
        /// Filled by connection threads and drained by Tick on the main thread, hence the
        /// concurrent queue.
        /// </summary>
        private static readonly ConcurrentQueue<Request> Queue = new ConcurrentQueue<Request>();
        /// <summary>
        /// Each entry pairs the frame number at which to run with the action to run. WaitFrames
        /// adds entries and Tick runs and removes them.
        /// </summary>
        private static readonly List<KeyValuePair<int, Action>> Delayed = new List<KeyValuePair<int, Action>>();
        private static TcpListener _listener;
        private static Thread _thread;
        /// <summary>
        /// Marked volatile because Start and Stop write it while the accept and connection threads
        /// read it.
        /// </summary>
        private static volatile bool _running;

        // command-line auto-join
        private static int _cliJoinAttempts;
        /// <summary>
        /// Real time of the last join attempt, used to space retries 20 seconds apart.
        /// </summary>
        private static float _cliJoinAt;
        /// <summary>
        /// Set once a local player exists, which ends every further auto-join check.
        /// </summary>
        private static bool _cliJoinInGame;

        private static void AcceptLoop()
        {
            while (_running)
            {
                try
                {
                    var client = _listener.AcceptTcpClient();
                    // Each client gets its own background thread, so a slow or idle connection
                    // does not block accepting others.
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
                catch
                {
                    // While still running, any accept error is ignored and the loop accepts again.
                    // After Stop the listener throws and the loop exits.
                    if (!_running) break;
                }
            }
        }

        private static void Serve(TcpClient client)
        {
            // Disposes the writer, reader, stream and client when the connection closes or a write
            // fails.
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" })
            {
                string line;
                // The protocol is one JSON object per newline-terminated line in each direction.
                // ReadLine returns null when the peer closes, which ends the loop.
                while (_running && (line = reader.ReadLine()) != null)
                {
                    // Blank lines get no reply.
                    if (line.Trim().Length == 0) continue;
                    JObject body;
                    // A line that is not a JSON object gets an error reply without an id, and the
                    // connection stays open.
                    try { body = JObject.Parse(line); }
                    catch (Exception ex) { writer.WriteLine(JsonConvert.SerializeObject(new { ok = false, error = "bad json: " + ex.Message })); continue; }

                    // every request is handled on the main thread
                    var done = new ManualResetEvent(false);
                    string response = null;
                    // The Reply callback runs on the main thread inside Handle; it stores the text
                    // and wakes this thread.
                    Queue.Enqueue(new Request
                    {
                        Body = body,
                        Reply = r => { response = r; done.Set(); }
                    });
                    // Waits up to 30 s for Tick to handle the request; on timeout a failure
                    // carrying the request's id is sent instead. The request stays queued, and a
                    // late Reply only sets the local response, which is no longer read.
                    if (!done.WaitOne(30_000))
                        response = JsonConvert.SerializeObject(new { id = body["id"], ok = false, error = "timeout (is the game paused or loading?)" });
                    // An IOException on write means the peer went away, so the connection is
                    // dropped.
                    try { writer.WriteLine(response); } catch (IOException) { return; }
                }
            }
        }

        /// <summary>Runs delayed actions, queued requests and the per-frame test hooks.
        /// Must be called once per frame on the main thread.</summary>
        public static void Tick()
        {
            // Runs backwards so RemoveAt does not shift entries not yet visited. An action that
            // calls WaitFrames appends past the current index, so the new entry runs on a later
            // frame at the earliest.
            for (int i = Delayed.Count - 1; i >= 0; i--)
                if (Time.frameCount >= Delayed[i].Key) { var a = Delayed[i].Value; Delayed.RemoveAt(i); a(); }
            // Handles at most 8 requests per frame, so a burst is spread over frames; with 20
            // queued, 8 run now, 8 next frame and the last 4 on the third frame.
            for (int n = 8; n-- > 0 && Queue.TryDequeue(out var req);) Handle(req);
            TryCommandLineJoin();
            TestPeace.Tick();
            // The simulation, boss, arena and photo hooks run only on a client; the peace hook and
            // the intro skip run on both roles.
            if (!IsServer)
            {
                TestCommands.TickSim();
                TestCommands.TickBossChecks();
                BalanceArena.Tick();
                TestCommands.TickPhoto();
            }
            SkipIntro();
        }

        /// <summary>Valheim's first-spawn intro (Odin's speech, the intro cinematic, the Valkyrie
        /// ride) runs on a fresh character. Test bridges want the character on the ground without
        /// watching it, so while testing skip it as soon as the player exists. Valheim itself uses
        /// <c>Game.SkipIntro()</c> for this, so the effect is the game's own fade-out and start.</summary>
        private static void SkipIntro()
        {
            // Requires both Automation.Enabled and SkipIntro, and a Game object to ask.
            if (!_enabled.Value || !_skipIntro.Value || Game.instance == null) return;
            if (!Game.instance.InIntro(true)) return;
            // only once a world is loaded; connecting to spawn may still read ZNetScene
            if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) return;
            Game.instance.SkipIntro();
            Plugin.Log.LogInfo("Skipped the first-spawn intro (Automation.SkipIntro)");
        }

        /// <summary>
        /// Tests need a character on the ground. Launched with
        /// <c>-mmojoin &lt;address&gt; &lt;character&gt; [password]</c>, the client joins that
        /// server from the main menu, retrying a few times.
        /// </summary>
        private static void TryCommandLineJoin()
        {
            // Stops for good once in game, after 10 attempts, or while the bridge is disabled.
            if (_cliJoinInGame || _cliJoinAttempts >= 10 || !_enabled.Value) return;
            if (Player.m_localPlayer != null) { _cliJoinInGame = true; return; }
            // Acts only from the main menu; once a ZNet instance exists, a connection or world is
            // already under way.
            if (FejdStartup.instance == null || ZNet.instance != null) return;
            if (Time.realtimeSinceStartup < 5) return;          // let profiles load and the menu settle
            // Retries wait 20 s after the previous attempt, so with the 5 s startup wait attempts
            // fall at about 5 s, 25 s, 45 s of real time and so on.
            if (_cliJoinAttempts > 0 && Time.realtimeSinceStartup - _cliJoinAt < 20f) return;
            var argv = Environment.GetCommandLineArgs();
            int idx = Array.IndexOf(argv, "-mmojoin");
            // For example, "-mmojoin <address> Tester pw" yields the address, character and
            // password at idx+1 to idx+3. Without both an address and a character, the attempt
            // count becomes int.MaxValue, so the check above ends auto-join for the session.
            if (idx < 0 || idx + 2 >= argv.Length) { _cliJoinAttempts = int.MaxValue; return; }
            _cliJoinAttempts++;
            _cliJoinAt = Time.realtimeSinceStartup;
            try
            {
                // A fourth argument counts as the password only if it does not start with "-", so
                // with "-mmojoin <address> Tester -windowed" the password is null.
                Join(argv[idx + 1], argv[idx + 2], idx + 3 < argv.Length && !argv[idx + 3].StartsWith("-") ? argv[idx + 3] : null);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Auto-join attempt {_cliJoinAttempts} failed: {ex.Message}"); }
        }

        /// <summary>
        /// Drives the main menu through private members using Harmony's Traverse. It shows
        /// character selection, picks the profile, sets the password and the queued server, then
        /// starts the character. The CLI auto-join and the join command both use it, and it returns
        /// the address and the profile's display name.
        /// </summary>
        private static object Join(string address, string character, string password)
        {
            var menu = FejdStartup.instance;
            if (menu == null) throw new InvalidOperationException("not in the main menu");
            var startup = Traverse.Create(menu);
            startup.Method("ShowCharacterSelection").GetValue();
            var profiles = startup.Field("m_profiles").GetValue<List<PlayerProfile>>();
            // Matches either the display name or the save file name, ignoring case. A null list
            // counts as no match, and the error then lists the names that do exist.
            int index = profiles?.FindIndex(p =>
                string.Equals(p.GetName(), character, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p.GetFilename(), character, StringComparison.OrdinalIgnoreCase)) ?? -1;
            if (index < 0)
                throw new ArgumentException("no character '" + character + "'. Have: " +
                    string.Join(", ", (profiles ?? new List<PlayerProfile>()).Select(p => p.GetName()).ToArray()));
            startup.Field("m_profileIndex").SetValue(index);
            // A null password leaves ServerPassword as it was.
            if (password != null)
                Traverse.Create(typeof(FejdStartup)).Property("ServerPassword").SetValue(password);
            startup.Field("m_queuedJoinServer").SetValue(new ServerJoinData(new ServerJoinDataDedicated(address)));
            Plugin.Log.LogInfo("Joining " + address + " as " + profiles[index].GetName());
            menu.OnCharacterStart();
            return new { address, character = profiles[index].GetName() };
        }

        // ---- commands ------------------------------------------------------

        private static string Ok(JToken id, object result) =>
            JsonConvert.SerializeObject(new { id, ok = true, result });

        /// <summary>
        /// Every reply echoes the request's id token, which is null when the request had none, so a
        /// caller can pair responses with requests; ok tells success from failure.
        /// </summary>
        private static string Fail(JToken id, string error) =>
            JsonConvert.SerializeObject(new { id, ok = false, error });

        private static void Handle(Request req)
        {
            var id = req.Body["id"];
            // With a token configured, a missing or different token is refused before any command
            // runs.
            if (_token.Value.Length > 0 && (string)req.Body["token"] != _token.Value)
            { req.Reply(Fail(id, "bad token")); return; }
            // A missing cmd becomes empty and falls through to the unknown-command reply. Missing
            // or non-object args become an empty object, so handlers read absent fields as null.
            var cmd = (string)req.Body["cmd"] ?? "";
            var args = (req.Body["args"] as JObject) ?? new JObject();
            // Exceptions become failure replies with the type name and message. Argument errors
            // and the two named InvalidOperationException states are expected refusals logged at
            // info level; anything else is logged as a warning with its stack trace.
            try
            {
                switch (cmd)
                {
                    case "ping":
                        req.Reply(Ok(id, new { version = "0.39.9", role = Role(), frame = Time.frameCount }));
                        break;
                    case "status":
                        req.Reply(Ok(id, Status()));
                        break;
                    case "console":
                        req.Reply(Ok(id, RunConsole((string)args["command"] ?? "")));
                        break;
                    case "log":
                        // Defaults to the last 50 lines; Tail clamps the count to 1..500.
                        req.Reply(Ok(id, LogBuffer.Tail((int?)args["lines"] ?? 50, (string)args["filter"])));
                        break;
                    case "screenshot":
                        // Replies through callbacks because the capture finishes on a later frame,
                        // so this case returns before any reply is sent.
                        Screenshot(data => req.Reply(Ok(id, data)), msg => req.Reply(Fail(id, msg)), (bool?)args["inline"] ?? false);
                        break;
                    case "open":
                        req.Reply(Ok(id, OpenPanel((string)args["panel"] ?? "")));
                        break;
                    case "close":
                        req.Reply(Ok(id, CloseAll()));
                        break;
                    case "join":
                        req.Reply(Ok(id, Join((string)args["address"], (string)args["character"], (string)args["password"])));
                        break;
                    default:
                        // Any other name is offered to TestCommands; only if it declines is the
                        // command reported as unknown.
                        if (TestCommands.TryHandle(cmd, args, out var data)) req.Reply(Ok(id, data));
                        else req.Reply(Fail(id, $"unknown command '{cmd}'" ));
                        break;
                }
            }
            catch (ArgumentException ax) { Plugin.Log.LogInfo($"Test bridge: command '{cmd}' refused: {ax.Message}"); req.Reply(Fail(id, ax.GetType().Name + ": " + ax.Message)); }
            catch (InvalidOperationException ix) when (ix.Message == "not in game" || ix.Message == "not in the main menu")
            { Plugin.Log.LogInfo($"Test bridge: command '{cmd}' refused: {ix.Message}"); req.Reply(Fail(id, ix.GetType().Name + ": " + ix.Message)); }
            catch (Exception e) { Plugin.Log.LogWarning($"Test bridge: command '{cmd}' failed: {e}"); req.Reply(Fail(id, e.GetType().Name + ": " + e.Message)); }
        }

        private static string Role()
        {
            if (IsServer) return "dedicated-server";
            if (ZNet.instance == null) return "menu";
            // With a network session running, this process is either the host or a client; with no
            // session yet it is still at the menu.
            return ZNet.instance.IsServer() ? "host" : "client";
        }

        // ---- status ---------------------------------------------------------

        private static object Status()
        {
            // The local player is null on a dedicated server and in the menu, and then self stays
            // null.
            var p = Player.m_localPlayer;
            var peers = ZNet.instance != null
                ? ZNet.instance.GetPlayerList().Select(i => new { name = i.m_name, peer = i.m_characterID.UserID }).ToArray()
                : Array.Empty<object>();
            object self = null;
            if (p != null)
            {
                var prog = ProgressionData.Get(p);
                var pos = p.transform.position;
                self = new
                {
                    name = p.GetPlayerName(),
                    level = prog.Level,
                    xp = prog.Xp,
                    classId = prog.ClassId,
                    health = Mathf.Round(p.GetHealth()),
                    maxHealth = Mathf.Round(p.GetMaxHealth()),
                    resource = Mathf.Round(ClassResource.Current),
                    resourceType = ClassResource.Type.ToString(),
                    gold = Currency.Gold.Get(p),
                    dead = p.IsDead(),
                    pos = new[] { Mathf.Round(pos.x), Mathf.Round(pos.y), Mathf.Round(pos.z) },
                    biome = p.GetCurrentBiome().ToString(),
                    spellbook = Spellbook.Ranks(p),
                    spirit = DeathSystem.IsSpirit(p),
                    encumbered = p.IsEncumbered(),
                    corpseAway = DeathSystem.Corpse(p) is Vector3 c ? Mathf.Round(Vector3.Distance(c, p.transform.position)) : -1f
                };
            }
            // fps is 1 / smoothDeltaTime with the divisor floored at 0.0001, so a zero delta gives
            // 10000 instead of a division by zero, and a 0.02 s delta reports 50. Group numbers
            // are reported one above the stored value, so a stored 0 shows as 1.
            return new
            {
                role = Role(),
                bridgeVersion = "0.39.9",
                patchFailures = ValheimMMO.Server.ServerFootprint.PatchFailures.ToArray(),
                world = ZNet.instance != null ? ZNet.instance.GetWorldName() : null,
                seedName = ZNet.World?.m_seedName,
                worldSeed = WorldGenerator.instance == null ? (int?)null : WorldGenerator.instance.GetSeed(),
                fps = Mathf.RoundToInt(1f / Mathf.Max(0.0001f, Time.smoothDeltaTime)),
                players = peers,
                self,
                party = new
                {
                    inParty = PartyManager.InParty,
                    leaderPeer = PartyManager.LeaderPeer,
                    mode = PartyManager.Mode.ToString(),
                    raid = PartyManager.IsRaid,
                    myGroup = PartyManager.MyGroup + 1,
                    members = PartyManager.Members.Select(m => new {
                        name = m.Name, peerId = m.PeerId, classId = m.ClassId, simulated = m.Simulated,
                        group = m.Group + 1,
                        // null when unknown, so an agent can tell "full health" from "no data yet".
                        health = PartyManager.Status.TryGetValue(m.PeerId, out var st) ? (float?)Mathf.Round(st.Health) : null,
                        fresh = PartyManager.Status.TryGetValue(m.PeerId, out var st2) && st2.Fresh
                    }).ToArray(),
                    pendingInvite = PartyManager.HasInvite ? PartyManager.PendingInviteName : null
                },
                // panels currently open, so an agent knows what a screenshot is showing
                open = OpenPanels()
            };
        }

        /// <summary>
        /// Names that also appear in OpenPanel use the same spelling, so a caller can reopen a
        /// panel it sees listed here.
        /// </summary>
        private static string[] OpenPanels()
        {
            var list = new List<string>();
            if (SpellbookPanel.IsOpen) list.Add("spellbook");
            if (PartyPanel.IsOpen) list.Add("party");
            if (CharacterMenu.IsOpen) list.Add("character");
            if (MasteryPanel.IsOpen) list.Add("mastery");
            if (InvitePopup.IsOpen) list.Add("invite");
            if (TradePanel.IsOpen) list.Add("trade");
            if (TrainerDialog.IsOpen) list.Add("trainer");
            if (ClassTrainerDialog.IsOpen) list.Add("classtrainer");
            if (VendorDialog.IsOpen) list.Add("vendor");
            if (QuestDialog.IsOpen) list.Add("quest");
            if (InventoryGui.IsVisible()) list.Add("inventory");
            return list.ToArray();
        }

        // ---- console capture -------------------------------------------------
        // A Postfix on Terminal.AddString sees every line the console prints, so a command run
        // through the bridge can return its output lines as text.

        private static List<string> _capture;
        /// <summary>
        /// Keeps the last 300 chat lines, which ChatLines reads.
        /// </summary>
        private static readonly List<string> ChatLog = new List<string>();

        /// <summary>
        /// Harmony postfix that runs after the original AddString, with the same instance and text.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.AddString), new[] { typeof(string) })]
        [HarmonyPostfix]
        private static void Terminal_AddString(Terminal __instance, string text)
        {
            // _capture is non-null only while RunConsole is running a command, so output printed
            // at other times is not collected.
            _capture?.Add(text);
            // Chat derives from Terminal, so chat lines pass through here too and are also kept in
            // their own list.
            if (__instance is Chat)
            {
                ChatLog.Add(text);
                // Dropping the oldest line keeps the list at 300 entries.
                if (ChatLog.Count > 300) ChatLog.RemoveAt(0);
            }
        }

        /// <summary>
        /// Returns the newest count lines in their original order; with 300 stored and count 50,
        /// the first 250 are skipped. A count above the stored total returns all of them.
        /// </summary>
        public static string[] ChatLines(int count) => ChatLog.Skip(Math.Max(0, ChatLog.Count - count)).ToArray();

        private static object RunConsole(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) throw new ArgumentException("command is empty");
            // Prefers the developer console and falls back to the chat window, which is also a
            // Terminal.
            var term = Console.instance ?? (Terminal)Chat.instance;
            if (term == null) throw new InvalidOperationException("no console here (dedicated servers have no console; use status/log)");
            // Everything printed from here until the finally block is collected by the AddString
            // postfix.
            _capture = new List<string>();
            // Run the command action directly rather than TryRunCommand: TryRunCommand
            // swallows exceptions and only prints "Error:" unless devDebugMode is on.
            var commands = Traverse.Create(typeof(Terminal)).Field("commands").GetValue<Dictionary<string, Terminal.ConsoleCommand>>();
            // Only the first word picks the command, lowercased. The whole line is still passed on
            // as the arguments, so "Spawn Troll 2" runs "spawn" with all three words.
            var name = command.Split(' ')[0].ToLowerInvariant();
            // Kept in a local because the finally block clears the field; the returned list still
            // holds what was captured.
            var lines = _capture;
            try
            {
                // An exception thrown by the command reaches Handle and becomes a failure reply,
                // while the finally block still ends the capture.
                if (commands != null && commands.TryGetValue(name, out var cmd))
                    cmd.RunAction(new Terminal.ConsoleEventArgs(command, term, cmd));
                else
                    term.TryRunCommand(command, false, true);
            }
            finally { _capture = null; }
            return new { command, lines };
        }

        // ---- screenshots -------------------------------------------------------

        private static void Screenshot(Action<object> ok, Action<string> fail, bool inline)
        {
            // A dedicated server has no rendered screen, so it fails at once.
            if (IsServer) { fail("dedicated servers can't take screenshots"); return; }
            if (inline)
            {
                // Capture on the next frame, scale down to at most 1280 px wide and return a JPEG.
                WaitFrames(1, () =>
                {
                    var shot = ScreenCapture.CaptureScreenshotAsTexture();
                    // A 1920x1080 capture, for example, becomes 1280 wide and round(1080 * 1280 /
                    // 1920) = 720 high. A capture narrower than 1280 keeps its size.
                    int width = Mathf.Min(1280, shot.width);
                    int height = Mathf.RoundToInt(shot.height * ((float)width / shot.width));
                    var scaledTarget = RenderTexture.GetTemporary(width, height);
                    // Blit scales the capture into the temporary render texture, and ReadPixels
                    // then reads it while it is the active target.
                    Graphics.Blit(shot, scaledTarget);
                    var previous = RenderTexture.active;
                    RenderTexture.active = scaledTarget;
                    var photo = new Texture2D(width, height, TextureFormat.RGB24, false);
                    photo.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                    photo.Apply();
                    // The earlier active target is restored and the temporary texture released
                    // before encoding.
                    RenderTexture.active = previous;
                    RenderTexture.ReleaseTemporary(scaledTarget);
                    // Uses JPEG quality 80. Both textures are destroyed afterwards, so repeated
                    // shots do not pile up textures.
                    var jpg = ImageConversion.EncodeToJPG(photo, 80);
                    UnityEngine.Object.Destroy(shot);
                    UnityEngine.Object.Destroy(photo);
                    // The JPEG goes back base64-encoded inside the JSON reply.
                    ok(new { width, height, jpeg = Convert.ToBase64String(jpg) });
                });
                return;
            }
            // Otherwise the shot is written as a PNG under the BepInEx cache folder, named with a
            // millisecond timestamp, and the reply carries only its path.
            var dir = Path.Combine(BepInEx.Paths.CachePath, "ValheimMMO");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"shot_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png");
            ScreenCapture.CaptureScreenshot(path);
            // Polls every 2 frames for a non-empty file, for up to 8 s of real time, then waits 2
            // more frames before replying with the path.
            var deadline = Time.realtimeSinceStartup + 8f;
            void poll()
            {
                if (File.Exists(path) && new FileInfo(path).Length > 0)
                {
                    WaitFrames(2, () => ok(new { path }));
                    return;
                }
                if (Time.realtimeSinceStartup > deadline) { fail("screenshot was not written within 8s"); return; }
                WaitFrames(2, poll);
            }
            WaitFrames(2, poll); // the engine writes it after end-of-frame
        }

        /// <summary>
        /// Schedules the action for the first Tick whose frame count is at least the current frame
        /// plus frames. Called during Tick with frames = 1, it runs on the next frame.
        /// </summary>
        private static void WaitFrames(int frames, Action then) =>
            Delayed.Add(new KeyValuePair<int, Action>(Time.frameCount + frames, then));

        // ---- UI ---------------------------------------------------------------

        private static object OpenPanel(string panel)
        {
            // Every panel needs a local player; Handle treats this "not in game" message as an
            // expected refusal.
            if (Player.m_localPlayer == null) throw new InvalidOperationException("not in game");
            // Matched ignoring case; "stats" and "statistics" open the same page.
            switch ((panel ?? "").ToLowerInvariant())
            {
                case "spellbook": SpellbookPanel.Open(); break;
                case "party": PartyPanel.Open(); break;
                case "character": CharacterMenu.Open(); break;
                case "mastery": MasteryPanel.Open(); break;
                case "saga": SagaPanel.Open(); break;
                case "settings": SettingsPanel.Open(); break;
                case "keybinds": SettingsPanel.OpenKeybinds(); break;
                case "achievements": AchievementsPanel.Open(); break;
                case "collection": DiscoveryPanel.Open(); break;
                case "reputation": ReputationPanel.Open(); break;
                case "journal": JournalPanel.Open(); break;
                case "cosmetics": CosmeticsPanel.Open(); break;
                case "guide": AdventureGuidePanel.Open(-1); break;
                case "calendar": CalendarPanel.Open(-1, 0, 0); break;
                case "inventory": InventoryGui.instance?.Show(null, 1); break;
                case "guild": GuildPanel.Open(); break;
                case "chat": ChatWindow.OpenInput(); break;
                case "menu": Menu.instance?.Show(); break;
                case "stats":
                case "statistics":
                    StatisticsPage.Open();
                    break;
                case "skills": SkillsPanel.Open(); break;
                case "texts":
                    // Valheim's own compendium sidebar tab; the click is deferred a few frames
                    // until the inventory layout has been built.
                    InventoryGui.instance?.Show(null, 1);
                    WaitFrames(5, () => InventoryGui.instance?.OnOpenTexts());
                    break;
                case "trophies":
                    InventoryGui.instance?.Show(null, 1);
                    WaitFrames(5, () => InventoryGui.instance?.OnOpenTrophies());
                    break;
                // The map opens by switching the minimap to its large mode, and CloseAll switches
                // it back.
                case "map": Minimap.instance?.SetMapMode(Minimap.MapMode.Large); break;
                default:
                    // "npc:<id or role>" finds a loaded QuestNpc whose definition id or role
                    // matches, ignoring case. It then moves the player 2 units in front of that
                    // NPC and interacts with it.
                    if (panel.StartsWith("npc:"))
                    {
                        var id = panel.Substring(4);
                        var npc = UnityEngine.Object.FindObjectsOfType<QuestNpc>().FirstOrDefault(q => q.Def != null &&
                            (string.Equals(q.Def.id, id, StringComparison.OrdinalIgnoreCase) || string.Equals(q.Def.role, id, StringComparison.OrdinalIgnoreCase)))
                            ?? throw new ArgumentException("no NPC '" + id + "' nearby");
                        var dest = npc.transform.position + npc.transform.forward * 2f;
                        Player.m_localPlayer.transform.position = dest;
                        // Both the transform and the Rigidbody position are set, so the move also
                        // reaches the physics body.
                        Player.m_localPlayer.GetComponent<Rigidbody>().position = dest;
                        npc.Interact(Player.m_localPlayer, false, false);
                        break;
                    }
                    throw new ArgumentException("panel must be spellbook, party, character, mastery, guide, inventory, guild, menu, skills, texts, trophies, map or npc:<id|role>");
            }
            // Returns the panel string as it was sent, not lowercased.
            return new { opened = panel };
        }

        /// <summary>
        /// Puts the UI back into a neutral state between tests. Each Close call is made whether or
        /// not that window is open.
        /// </summary>
        private static object CloseAll()
        {
            // the confirm dialog too: a test that left one up would eat the next click
            ConfirmDialog.Close();
            SpellbookPanel.Close(); PartyPanel.Close(); MasteryPanel.Close(); SagaPanel.Close(); CharacterMenu.Close();
            GuildPanel.Close(); MailPanel.Close(); AuctionPanel.Close(); QuestDialog.Close(); VendorDialog.Close();
            TrainerDialog.Close(); RidingTrainerDialog.Close(); HarbourMasterDialog.Close(); MiniGamesPanel.Close();
            ShipUpgradeDialog.Close(); ClassTrainerDialog.Close(); FlightDialog.Close(); WelcomeWindow.Close(); BugReportWindow.Close();
            AdventureGuidePanel.Close(); CalendarPanel.Close(); BattlegroundPanel.Close();
            // pending group-loot prompts must not survive a test reset
            foreach (var prompt in Loot.LootRolls.Prompts.ToArray()) Loot.LootRolls.Choose(prompt, Loot.RollChoice.Pass);
            Loot.LootWindow.Entries.Clear();
            Loot.MasterLoot.Pending.Clear();
            // Both Version counters are bumped after clearing, so code that compares them sees
            // that the lists changed.
            Loot.LootWindow.Version++;
            Loot.MasterLoot.Version++;
            SettingsTabs.CloseAll();
            InventoryGui.instance?.Hide();
            // a Valheim menu that was open would eat keys and mouse on the next test
            if (Menu.IsVisible()) Menu.instance?.Hide();
            if (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large)
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            return new { closed = true };
        }

        // ---- log buffer --------------------------------------------------------

        private class LogBuffer : ILogListener
        {
            private static LogBuffer _instance;
            /// <summary>
            /// Written from whatever thread logs, so every access is made under lock(Lines).
            /// </summary>
            private static readonly LinkedList<string> Lines = new LinkedList<string>();

            public static void Install()
            {
                // Only one listener is ever added, however often Bind runs.
                if (_instance != null) return;
                _instance = new LogBuffer();
                BepInEx.Logging.Logger.Listeners.Add(_instance);
            }

            public void LogEvent(object sender, LogEventArgs e)
            {
                // Each line carries local wall-clock time, level and source name.
                var line = $"[{DateTime.Now:HH:mm:ss}] [{e.Level}] [{e.Source.SourceName}] {e.Data}";
                lock (Lines)
                {
                    // Keeps the newest 2000 lines by dropping the oldest.
                    Lines.AddLast(line);
                    while (Lines.Count > 2000) Lines.RemoveFirst();
                }
            }

            public void Dispose() { }

            public static object Tail(int count, string filter)
            {
                lock (Lines)
                {
                    // Lines containing "[telemetry-test]" are left out before the filter is
                    // applied.
                    IEnumerable<string> lines = Lines.Where(l => l.IndexOf("[telemetry-test]", StringComparison.Ordinal) < 0);
                    if (!string.IsNullOrEmpty(filter))
                        lines = lines.Where(l => l.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
                    // Takes the newest lines but keeps their order: with 2000 stored and count 50,
                    // the last 50 come back oldest first. The count is clamped, so 0 gives 1 and
                    // 900 gives 500, and the query is materialized inside the lock.
                    return lines.Reverse().Take(Mathf.Clamp(count, 1, 500)).Reverse().ToArray();
                }
            }
        }
    }
}
