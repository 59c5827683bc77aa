/*
 * Runs a newline-delimited JSON admin protocol over TCP for the local web UI on a dedicated
 * server. A listener thread accepts up to 16 clients and gives each one its own thread. That
 * thread reads frames, checks the shared token on every frame and calls Dispatch. Read commands
 * are answered on the client thread from snapshots and per-command caches. Every other command is
 * queued as a Request with Ok and Fail callbacks, and the client thread waits up to 30 seconds
 * while Tick, pumped each frame on the Unity thread, runs it through Handle. Tick also rebuilds
 * the status snapshot once a second and drives the two-phase shutdown countdown, and Bind must run
 * before any of this does anything.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Bank;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Dungeons;
using ValheimMMO.Events;
using ValheimMMO.Finder;
using ValheimMMO.Guilds;
using ValheimMMO.Loot;
using ValheimMMO.Pets;
using ValheimMMO.Cosmetics;
using ValheimMMO.Pvp;
using ValheimMMO.Professions;
using ValheimMMO.Progression;
using ValheimMMO.Social;
using ValheimMMO.Territory;
using ValheimMMO.World;
using ValheimMMO.World.Roads;
using ValheimMMO.WorldEvents;

namespace ValheimMMO.Server
{
    /// <summary>
    /// Admin API for the standalone web UI (tools/webui).
    ///
    /// Dedicated servers only. The simulation still runs on the Unity main thread: a reader thread
    /// queues each command and a Unity Update pump runs it, so the world is never touched off-thread.
    ///
    /// Transport is a TCP socket, by default on the loopback interface (127.0.0.1), so only the web
    /// app on the same machine can reach it.
    ///
    /// Frames are newline-terminated JSON objects, one request and one response each:
    ///   request : { "id": ..., "token": "...", "cmd": "status", "args": { ... } }
    ///   response: { "id": ..., "ok": true, "result": { ... } } or { "id": ..., "ok": false, "error": "..." }
    /// </summary>
    public static class AdminApi
    {
        /// <summary>
        /// Sent in both the ping reply and the status snapshot, so the web app can check which
        /// frame format the server speaks before using any other command.
        /// </summary>
        public const int ProtocolVersion = 1;

        /// Exit code that asks the supervising script for a restart; a plain shutdown exits with 0.
        public const int RestartExitCode = 75;
        /// <summary>
        /// 262,144 bytes per frame. ReadLine stops buffering at this count, and Serve then answers
        /// "request too large" and closes the connection.
        /// </summary>
        private const int MaxLineBytes = 256 * 1024;
        /// <summary>
        /// Limits concurrent client threads in AcceptLoop. The same number is also reused as Tick's
        /// per-frame queue budget and as the 16-character cap on short string arguments such as
        /// sort, level, source, op and mode.
        /// </summary>
        private const int MaxConnections = 16;

        /// <summary>
        /// Set only after Bind has passed the server check. Tick returns at once while it is null,
        /// so on a client neither metrics nor the shutdown countdown run. ReadMaxPlayers and
        /// EditableEntries also read it.
        /// </summary>
        private static ConfigFile _config;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _bind;
        private static ConfigEntry<int> _port;
        private static ConfigEntry<string> _token;
        private static ConfigEntry<string> _mailSender;

        /// <summary>
        /// UTF-8 bytes of the trimmed token. It stays null until Bind accepts a token, and while it
        /// is null TokenOk refuses every request.
        /// </summary>
        private static byte[] _tokenBytes;
        private static TcpListener _listener;
        private static Thread _thread;
        /// <summary>
        /// Read by the accept thread and by every client thread. Stop clears it, and each loop
        /// exits the next time it checks, which happens after its current blocking call returns or
        /// throws.
        /// </summary>
        private static volatile bool _running;
        /// <summary>
        /// Changed only with Interlocked, because the accept thread increments it while client
        /// threads decrement it in Serve's finally block.
        /// </summary>
        private static int _connections;

        /// <summary>Last status snapshot, built on the Unity thread once a second and served from
        /// here so polling costs nothing on the game loop.</summary>
        private static volatile object _status;
        /// <summary>
        /// Realtime second at which Tick next rebuilds the status snapshot. It starts at 0, so the
        /// first Tick after Bind builds one at once.
        /// </summary>
        private static float _nextStatus;
        /// <summary>
        /// The only hand-off from client threads to the game thread. Client threads enqueue here,
        /// and only Tick dequeues, on the Unity thread.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentQueue<Request> Queue =
            new System.Collections.Concurrent.ConcurrentQueue<Request>();

        // -- shutdown/restart: two-phase so players get a countdown, and so the exit happens
        //    only after the character saves were requested ------------------------------------------------------ --
        private static float _shutdownAt;
        /// <summary>
        /// Appended to every countdown announcement and to the cancel message. ScheduleShutdown
        /// replaces it, with an empty string when no reason is given.
        /// </summary>
        private static string _shutdownReason = "";
        /// <summary>
        /// Read again at quit time to choose the exit code and wording, so a later ScheduleShutdown
        /// can turn a restart into a plain shutdown or the reverse.
        /// </summary>
        private static bool _restart;
        /// <summary>
        /// Thresholds from WarnSeconds already announced, or deliberately skipped, for the current
        /// countdown. ScheduleShutdown clears it, and only main-thread code touches it.
        /// </summary>
        private static readonly HashSet<int> Warned = new HashSet<int>();
        /// <summary>
        /// Phase two of the shutdown. ShutdownTick sets it five seconds ahead once the countdown
        /// hits zero, and ScheduleShutdown resets it to 0.
        /// </summary>
        private static float _quitAt;   // > 0 once the countdown ended; fire Application.Quit at this time
        /// <summary>
        /// Must stay in descending order. ShutdownTick walks it from the front and announces the
        /// first threshold that is due and unmarked, so the largest due threshold wins.
        /// </summary>
        private static readonly int[] WarnSeconds = { 3600, 1800, 900, 600, 300, 120, 60, 30, 10 };

        // Config sections that are plain bound configs (Jotunn's synced table holds the rest).
        private static readonly string[] PlainSections = { "Server" };

        /// <summary>
        /// Three to sixteen ASCII letters, with no digits, spaces or accents. For example, "Ragnar"
        /// matches and "Ragnar2" does not. NameArg applies it to every character-name argument.
        /// </summary>
        private static readonly Regex CharacterName = new Regex("^[A-Za-z]{3,16}$");
        /// <summary>
        /// Three to eighty characters from letters, digits, underscore, colon, hyphen, dot and
        /// slash. ResolveAccount, GmCreate and AcTimeline check account ids against it before using
        /// them.
        /// </summary>
        private static readonly Regex AccountId = new Regex("^[A-Za-z0-9_:\\-./]{3,80}$");
        /// <summary>
        /// Used by Mail for attachment prefabs: one to sixty-four letters, digits or underscores.
        /// </summary>
        private static readonly Regex PrefabName = new Regex("^[A-Za-z0-9_]{1,64}$");

        /// <summary>
        /// Dispatch times read commands under this system, labelled with the command name. Handle
        /// times queued actions under HandleSys below.
        /// </summary>
        private static readonly Prof.Sys ReadSys = Prof.Get("api.readCommand");
        private static readonly Prof.Sys HandleSys = Prof.Get("api.handle");

        /// <summary>
        /// Entry point: binds the [Admin] entries, installs the log tap, makes sure a usable token
        /// exists and starts the listener. It also hooks Stop to application quit.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // On a client nothing is bound and _config stays null, so every later Tick returns at
            // once.
            if (!Automation.TestBridge.IsServer) return;

            _config = config;
            _enabled = config.Bind("Admin", "Enabled", true, "Admin API for the web UI (tools/webui). Dedicated server only.");
            _bind = config.Bind("Admin", "BindAddress", "127.0.0.1",
                "Address the admin API listens on. Keep 127.0.0.1: only the web app on this machine should reach it. "
                + "Never open this port to the internet.");
            _port = config.Bind("Admin", "Port", 7790, "TCP port of the admin API.");
            // The default is empty on purpose: the block below replaces an empty token with a
            // generated one on the first run.
            _token = config.Bind("Admin", "Token", "",
                "Shared secret the web app sends with every request (servers.json). Generated on first run; at least 24 characters.");
            _mailSender = config.Bind("Admin", "MailSender", "Game Master",
                "Sender name of mail sent from the web UI.");

            // The log tap is installed even when the API itself is disabled.
            Metrics.LogTap.Install();

            // When the API is disabled, the entries stay bound and _config is set, so Tick still
            // runs metrics, status and the shutdown countdown, but no socket is opened.
            if (!_enabled.Value) return;

            // An empty or whitespace-only token is replaced and written back to the .cfg file, so
            // the operator can copy it from there into the web UI.
            if (string.IsNullOrWhiteSpace(_token.Value))
            {
                _token.Value = NewToken();
                config.Save();
                Plugin.Log.LogInfo("Admin API: generated a new token in [Admin] Token (copy it into the web UI's servers.json)");
            }

            // A token typed by hand that is shorter than 24 characters after trimming keeps the
            // API off. NewToken always yields 43 characters, so a generated token passes.
            if (_token.Value.Trim().Length < 24)
            {
                Plugin.Log.LogError("Admin API not started: [Admin] Token must be at least 24 characters (clear it to generate one)");
                return;
            }

            // Trimmed the same way as the length check above, so stray whitespace in the .cfg file
            // does not become part of the secret.
            _tokenBytes = Encoding.UTF8.GetBytes(_token.Value.Trim());

            Start();
            // Stop closes the listener on quit, which unblocks AcceptTcpClient so the accept
            // thread can end.
            Application.quitting += Stop;
        }

        private static string NewToken()
        {
            // 32 random bytes from the cryptographic generator make 44 Base64 characters with one
            // '=' of padding. Dropping it leaves 43 characters, and swapping '+' and '/' for '-'
            // and '_' keeps the token free of characters that need escaping.
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Opens the listener and starts the accept thread. Any failure, such as a bad address or a
        /// port already in use, is logged and leaves the API off with _running still false.
        /// </summary>
        private static void Start()
        {
            try
            {
                // IPAddress.Parse accepts only a literal address, so a host name in BindAddress
                // throws and lands in the catch below.
                var address = IPAddress.Parse(_bind.Value.Trim());
                // A non-loopback address is allowed but logged as a warning, because the token is
                // then the only barrier in front of the API.
                if (!IPAddress.IsLoopback(address))
                {
                    Plugin.Log.LogWarning($"Admin API: listening on {address}, not loopback. Firewall this port: it must never be reachable from the internet.");
                }

                _listener = new TcpListener(address, _port.Value);
                _listener.Start();
                // Set before the thread starts, so AcceptLoop does not exit on its first check.
                _running = true;
                // A background thread, so it does not keep the process alive when Unity quits.
                _thread = new Thread(AcceptLoop) { IsBackground = true, Name = "ValheimMMO AdminApi" };
                _thread.Start();
                Plugin.Log.LogInfo($"Admin API listening on {address}:{_port.Value}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Admin API could not start on {_bind.Value}:{_port.Value}: {e.Message}");
            }
        }

        /// <summary>
        /// Clears the flag first and then stops the listener. A blocked AcceptTcpClient then
        /// throws, and AcceptLoop sees _running is false and breaks. Client threads stop at their
        /// next loop check or when their read fails.
        /// </summary>
        public static void Stop()
        {
            _running = false;
            // _listener is null when Start never succeeded. Errors from stopping are ignored,
            // because shutdown must go on.
            try { _listener?.Stop(); } catch { }
        }

        // -------------------------------------------------------------------- network --

        private static void AcceptLoop()
        {
            // One accepted socket per pass. Each accepted socket either gets its own thread or is
            // closed at once.
            while (_running)
            {
                try
                {
                    var client = _listener.AcceptTcpClient();
                    // The count is raised before the check so two racing accepts cannot both slip
                    // under the cap. For example, with 16 open, the 17th makes it 17, which is
                    // over 16, so the increment is undone and the socket is closed without a
                    // reply.
                    if (Interlocked.Increment(ref _connections) > MaxConnections)
                    {
                        Interlocked.Decrement(ref _connections);
                        client.Close();
                        continue;
                    }
                    // The new thread owns the client: Serve disposes it and decrements the counter
                    // in its finally block.
                    var worker = new Thread(() => Serve(client)) { IsBackground = true, Name = "ValheimMMO AdminApi client" };
                    worker.Start();
                }
                catch
                {
                    // While running, a failed accept is ignored and the loop goes on. After Stop,
                    // the exception from the closed listener ends the thread.
                    if (!_running) break;
                }
            }
        }

        /// <summary>
        /// Serves one connection: it reads frames in order and writes exactly one response for
        /// each. The connection ends on a bad token, an oversized frame, end of stream or an I/O
        /// error.
        /// </summary>
        private static void Serve(TcpClient client)
        {
            try
            {
                client.NoDelay = true;
                // An idle client that sends no frame for five minutes gets an IOException from the
                // read, which the catch below swallows, so the thread ends. Sends give up after 30
                // seconds.
                client.ReceiveTimeout = (int)TimeSpan.FromMinutes(5).TotalMilliseconds;
                client.SendTimeout = 30000;
                using (client)
                using (var stream = client.GetStream())
                {
                    // A single buffer reused for every frame on this connection. ReadLine clears
                    // it at the start of each call.
                    var buffer = new List<byte>(4096);
                    while (_running)
                    {
                        var line = ReadLine(stream, buffer, out var tooLong);
                        // The rest of the oversized line is still unread in the stream, so the
                        // connection is closed after the reply rather than resynchronised. The id
                        // is null because no request was parsed.
                        if (tooLong) { Write(stream, Json(null, false, null, "request too large")); return; }
                        if (line == null) return;   // client gone
                        // Blank lines, such as keep-alives or a CRLF's leftover, are skipped
                        // without a reply.
                        if (line.Trim().Length == 0) continue;

                        JObject request;
                        // Malformed JSON gets an error reply with a null id, but the connection
                        // stays open, unlike a bad token.
                        try { request = JObject.Parse(line); }
                        catch (Exception) { Write(stream, Json(null, false, null, "bad json")); continue; }

                        var id = request["id"];
                        // The token is checked on every frame, not once per connection, so each
                        // request stands on its own.
                        if (!TokenOk((string)request["token"]))
                        {
                            // The wait comes before the reply, and the connection is then closed.
                            // Each wrong guess therefore costs at least a second and a reconnect,
                            // and at most 16 connections can guess at once.
                            Thread.Sleep(1000);   // slow down token guessing
                            Write(stream, Json(id, false, null, "bad token"));
                            return;
                        }

                        // A missing cmd becomes an empty string. Dispatch sends it down the action
                        // path, where Handle answers "unknown command ''".
                        var cmd = (string)request["cmd"] ?? "";
                        // An args value that is missing or not an object becomes an empty object,
                        // so handlers can index it without null checks.
                        var args = request["args"] as JObject ?? new JObject();
                        // Dispatch can block this thread for up to 30 seconds on an action. One
                        // connection therefore handles one request at a time, and replies come
                        // back in request order.
                        Write(stream, Dispatch(id, cmd, args));
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (ThreadAbortException) { }
            catch (Exception e) { Plugin.Log.LogWarning("Admin API connection: " + e.Message); }
            finally { Interlocked.Decrement(ref _connections); }
        }

        /// Reads one newline-terminated frame, refusing anything past the size cap.
        private static string ReadLine(NetworkStream stream, List<byte> buffer, out bool tooLong)
        {
            // Reads one byte at a time from the stream. Clients send small frames, and reading
            // byte by byte means nothing past the newline is consumed, so the next frame stays in
            // the stream.
            tooLong = false;
            buffer.Clear();
            while (true)
            {
                var b = stream.ReadByte();
                // At end of stream, a partial last line with no newline is still returned as a
                // frame. The next call then returns null at once, and Serve treats that as the
                // client being gone.
                if (b < 0) return buffer.Count > 0 ? Encoding.UTF8.GetString(buffer.ToArray()) : null;
                // A trailing '\r' from a CRLF client is kept. JSON treats it as whitespace, so
                // parsing still succeeds.
                if (b == '\n') return Encoding.UTF8.GetString(buffer.ToArray());
                // The check comes before appending, so a frame of exactly MaxLineBytes bytes is
                // accepted, and the next byte that is not a newline sets tooLong.
                if (buffer.Count >= MaxLineBytes) { tooLong = true; return null; }
                buffer.Add((byte)b);
            }
        }

        private static void Write(NetworkStream stream, string json)
        {
            // Every response ends in exactly one newline, matching the request framing. Newlines
            // inside string values are escaped by the serializer, so a response never spans two
            // lines.
            var bytes = Encoding.UTF8.GetBytes(json + "\n");
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        private static bool TokenOk(string given)
        {
            // With no token configured, or with no "token" field in the request, access is refused
            // before any comparison.
            if (_tokenBytes == null || given == null) return false;
            // Compared as UTF-8 bytes, so a token with non-ASCII characters matches exactly the
            // bytes stored from the config.
            return FixedTimeEquals(Encoding.UTF8.GetBytes(given), _tokenBytes);
        }

        public static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            // Seeding with the XOR of the lengths makes any length difference fail on its own. For
            // example, lengths 2 and 3 give 2 ^ 3 = 1. The loop then runs over the longer length
            // whatever the contents, so the time taken does not depend on where the first mismatch
            // is.
            var diff = a.Length ^ b.Length;
            // Positions past the end of the shorter array compare as 0, so no index goes out of
            // range.
            for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
                diff |= (i < a.Length ? a[i] : 0) ^ (i < b.Length ? b[i] : 0);
            return diff == 0;
        }

        // -------------------------------------------------------------------- commands --

        private static string Json(JToken id, bool ok, object result, string error)
        {
            // Error frames carry "error" and no "result". Success frames carry "result", which is
            // present even when null, because null values are included.
            if (!ok)
                return JsonConvert.SerializeObject(new { id, ok, error }, JsonSettings);
            return JsonConvert.SerializeObject(new { id, ok, result }, JsonSettings);
        }

        /// <summary>
        /// Ignore drops a property that points back to an object already being serialized instead
        /// of throwing. Include keeps null fields in the output, so the web app sees them as null.
        /// </summary>
        private static JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            NullValueHandling = NullValueHandling.Include
        };

        // One cached result per read command. A poll of every status panel rebuilds the
        // full JSON once and serves it to all clients until the snapshot inputs change.
        private sealed class Cached
        {
            /// <summary>
            /// The input references the cached Result was built from. They are compared by
            /// identity, so only a new object counts as changed input.
            /// </summary>
            public object A, B, C;
            /// <summary>
            /// An extra string key. Only "players" sets it, with the exact args text, so each
            /// distinct query invalidates the slot.
            /// </summary>
            public string Key;
            public string Result;
        }

        /// <summary>
        /// One slot per read command. Each slot is also the lock that its pollers share.
        /// </summary>
        private static readonly Cached StatusCache = new Cached();
        private static readonly Cached MetricsCache = new Cached();
        private static readonly Cached PlayersCache = new Cached();

        /// <summary>
        /// Builds a success frame for a read command from a cached serialized result. Several web
        /// UI tabs polling the same panel then cost a single serialization until the inputs change.
        /// </summary>
        private static string Reply(JToken id, Cached cache, string key, object a, object b, object c,
                                    Func<object> make)
        {
            // With GarbageFixes off, every call builds and serializes afresh through Json, and the
            // cache is bypassed.
            if (!GarbageFixes.On) return Json(id, true, make(), null);
            string body;
            lock (cache)
            {
                // The slot is rebuilt when it is empty, when any of the three references is a
                // different object, or when the key differs. For "status", the key only changes
                // when Tick swaps in a new snapshot, so polling more often than once a second
                // reuses the JSON.
                if (cache.Result == null || !ReferenceEquals(cache.A, a) || !ReferenceEquals(cache.B, b)
                    || !ReferenceEquals(cache.C, c) || cache.Key != key)
                {
                    // make runs under the lock, so concurrent pollers of the same command wait for
                    // one build and then share it.
                    cache.Result = JsonConvert.SerializeObject(make(), JsonSettings);
                    cache.A = a; cache.B = b; cache.C = c; cache.Key = key;
                }
                body = cache.Result;
            }
            // The cached body is spliced into a hand-built envelope so each request's own id can
            // be echoed without reserializing. For example, id 7 gives
            // {"id":7,"ok":true,"result":...}. Writing the id with Formatting.None keeps the frame
            // on one line.
            return "{\"id\":" + (id == null ? "null" : id.ToString(Formatting.None)) + ",\"ok\":true,\"result\":" + body + "}";
        }

        /// <summary>
        /// Runs on the client thread. Read commands are answered here without touching the game.
        /// Anything else leaves the switch and goes through the queue to Handle on the Unity
        /// thread, and this thread waits for the answer.
        /// </summary>
        private static string Dispatch(JToken id, string cmd, JObject args)
        {
            // The read-command profiler scope is begun before the switch, and the finally below
            // ends it however the switch is left, including on a return or an exception.
            var scope = Prof.Begin(ReadSys, cmd);
            try
            {
                try
                {
                    switch (cmd)
                    {
                        // -------- read-only: answered from cached state, no game loop involved --------
                        case "ping":
                            // The command name is the only input used. It gives the protocol
                            // number and the current Unix time in UTC, so the web app can check
                            // the link and clock skew.
                            return Json(id, true, new
                            {
                                protocol = ProtocolVersion,
                                version = "0.39.9",
                                time = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                            }, null);

                        case "status":
                            // _status is read into a local once, so the cache identity and the
                            // payload are the same snapshot even if Tick replaces it meanwhile.
                            // Before the first Tick it is null, and the result is null.
                            var status = _status;
                            return Reply(id, StatusCache, null, status, null, null, () => status);

                        case "license":
                            return Json(id, true, new { server = Identity.ServerLicense.Status(), realm = Identity.RealmIdentityServer.Status() }, null);

                        case "metrics":
                            // Each of the three references is read once and used both as a cache
                            // key and as payload, so the JSON always matches the objects it was
                            // checked against.
                            var sample = Metrics.Current;
                            var perf = Metrics.PerfCounters;
                            var census = Metrics.Census;
                            return Reply(id, MetricsCache, null, sample, perf, census, () => new { metrics = sample, unity = perf, census });

                        case "history":
                            // seconds defaults to 300 and is clamped to 1..600. A non-integer
                            // value makes Int throw, and the catch below turns that into an error
                            // frame.
                            return Json(id, true, Metrics.HistoryFor(Clamp(Int(args, "seconds", 300), 1, 600)), null);

                        case "players":
                            // A single slot is keyed by the exact args text plus the current
                            // Players list. A repeated identical query against the same list
                            // reuses the JSON, while two clients asking different pages take turns
                            // rebuilding it.
                            var reply = Metrics.Players;
                            return Reply(id, PlayersCache, args.ToString(Formatting.None), reply, null, null, () =>
                                PlayerPage(args));

                        case "log":
                            // lines defaults to 200 and is clamped to 1..1000. level is capped at
                            // 16 characters and filter at 200. An over-long string is rejected by
                            // Str and answered as an error.
                            return Json(id, true, Metrics.LogTap.Tail(
                                Clamp(Int(args, "lines", 200), 1, 1000),
                                Str(args, "level", MaxConnections),
                                Str(args, "filter", 200)), null);

                        case "ac_log":
                            // Tail length defaults to 200 and is clamped to 1..2000.
                            return Json(id, true, AntiCheat.AdminLogTail(Clamp(Int(args, "lines", 200), 1, 2000)), null);

                        case "perf_profile":
                            // top defaults to 15 and is clamped to 1..200. prefix is capped at 40
                            // characters.
                            return Json(id, true, Prof.Snapshot(Clamp(Int(args, "top", 15), 1, 200), Str(args, "prefix", 40)), null);

                        // -------- actions: run on the game thread, wait for the reply --------
                        default:
                            // Actions are timed where they run, not as read commands.
                            scope = default(Prof.Scope);
                            // Leaving the switch without a return sends the command to the queue
                            // below. This includes unknown commands, which Handle then rejects.
                            break;
                    }
                }
                finally { scope.End(); }
            }
            catch (Exception e) { return Json(id, false, null, e.GetType().Name + ": " + e.Message); }

            // The client thread blocks on this event until Handle, or a deferred handler, calls Ok
            // or Fail on the game thread.
            var done = new ManualResetEvent(false);
            // Written by the callback on the game thread and read here only after WaitOne returns
            // true, so the reply is complete when it is read.
            string response = null;
            Queue.Enqueue(new Request
            {
                Cmd = cmd,
                Args = args,
                Ok = r => { response = Json(id, true, r, null); done.Set(); },
                Fail = e => { response = Json(id, false, null, e); done.Set(); }
            });
            // After 30 seconds the request is not withdrawn from the queue. Tick can still run it
            // later, but its reply is then never written to the socket.
            if (!done.WaitOne(30000))
                return Json(id, false, null, "timeout (is the server loading or stuck?)");
            return response;
        }

        // -------------------------------------------------------------------- on the game thread --

        /// <summary>Called every frame on the Unity main thread.</summary>
        public static void Tick()
        {
            // Before Bind has run, or on a client, _config is null and nothing here runs.
            if (_config == null) return;

            // Order each frame: metrics, the shutdown countdown, the once-a-second status rebuild,
            // then up to 16 queued commands.
            Metrics.Tick();
            ShutdownTick();

            if (Time.realtimeSinceStartup >= _nextStatus)
            {
                // The next time is set before building, so a build that throws is retried after a
                // second rather than on every frame.
                _nextStatus = Time.realtimeSinceStartup + 1f;
                // On failure the previous snapshot stays in _status, so "status" keeps serving the
                // last good one.
                try { _status = BuildStatus(); }
                catch (Exception e) { Plugin.Log.LogWarning("Admin API status: " + e.Message); }
            }

            // At most 16 queued commands per frame, which bounds the work a burst of requests can
            // add to a single frame. The rest wait for the next frame.
            var budget = MaxConnections;
            while (budget-- > 0 && Queue.TryDequeue(out var req))
                Handle(req);
        }

        /// <summary>
        /// One queued action: Cmd and Args come from the frame, and Ok or Fail wakes the client
        /// thread waiting in Dispatch. Commands that answer later hold on to these delegates and
        /// call one of them when done.
        /// </summary>
        private sealed class Request { public string Cmd; public JObject Args; public Action<object> Ok; public Action<string> Fail; }

        private static void Handle(Request req)
        {
            // Runs on the Unity thread. It maps the command to its handler, and every failure,
            // expected or not, is reported through Fail so the waiting client always gets an
            // answer.
            using (Prof.Begin(HandleSys, req.Cmd)) try
            {
                var args = req.Args;

                // An object of name -> count, or null when the key is absent.
                Dictionary<string, int> Counts(string key)
                {
                    // Returns null when the key is missing or is not an object. Each property
                    // value is cast to int, and a value that cannot convert throws and is reported
                    // by the catch below.
                    var counts = args[key] as JObject;
                    if (counts == null) return null;
                    return counts.Properties().ToDictionary(p => p.Name, p => (int)p.Value);
                }

                switch (req.Cmd)
                {
                    case "kick":
                        req.Ok(Kick(args));
                        break;
                    case "ban":
                        req.Ok(Ban(args));
                        break;
                    case "unban":
                        req.Ok(Unban(args));
                        break;
                    case "bans":
                        req.Ok(Bans());
                        break;
                    case "message":
                        req.Ok(Message(args));
                        break;
                    case "teleport":
                        req.Ok(Teleport(args));
                        break;
                    case "characters":
                        req.Ok(Characters(args));
                        break;
                    case "character":
                        req.Ok(Character(args));
                        break;
                    case "inspect":
                        req.Ok(Inspect(args));
                        break;
                    case "mail":
                        req.Ok(Mail(args));
                        break;
                    case "trust_save":
                        req.Ok(new { pending = CharacterServer.TrustNextSave(NameArg(args, "name")) });
                        break;
                    case "character_correct":
                    {
                        // A two-pass correction. Both the character store and the bank are first
                        // called with the flag set to true, so an error in either stops the
                        // command before anything is applied. Only when dry is not set are both
                        // called again with false.
                        var char_name = NameArg(args, "name");
                        // dry counts only as a JSON boolean true. A string "true" or a number
                        // leaves it false.
                        var dry = args["dry"]?.Type == JTokenType.Boolean && (bool)args["dry"];
                        // gold and earned are passed only when they are JSON integers. Any other
                        // type, including a numeric string, is passed as null.
                        var gold = args["gold"]?.Type == JTokenType.Integer ? (long?)args["gold"] : null;
                        var earned = args["earned"]?.Type == JTokenType.Integer ? (long?)args["earned"] : null;
                        // bank_sockets follows the same rule as gold and earned above: only an
                        // integer token is passed, and anything else becomes null.
                        var bankSockets = args["bank_sockets"]?.Type == JTokenType.Integer ? (int?)Int(args, "bank_sockets", 0) : null;
                        var charError = CharacterServer.Correct(char_name, gold, Counts("remove"), earned,
                            true, Str(args, "by", 64) ?? "admin", out var charResult);
                        if (charError != null) throw new ArgumentException(charError);
                        var bankError = Bank.BankServer.Correct(char_name, bankSockets, Counts("bank_remove"),
                            true, out var bankResult);
                        if (bankError != null) throw new ArgumentException(bankError);
                        if (!dry)
                        {
                            charError = CharacterServer.Correct(char_name, gold, Counts("remove"), earned,
                                false, Str(args, "by", 64) ?? "admin", out charResult);
                            if (charError != null) throw new ArgumentException(charError);
                            bankError = Bank.BankServer.Correct(char_name, bankSockets, Counts("bank_remove"),
                                false, out bankResult);
                            // By this point the character change has already been applied, so the
                            // message says the two stores now differ.
                            if (bankError != null) throw new ArgumentException("character corrected, bank not: " + bankError);
                        }
                        // The results come from the last pass that ran: the preview pass when dry
                        // is set, otherwise the applying pass.
                        req.Ok(new { character = charResult, bank = bankResult });
                        break;
                    }
                    case "progress_restore":
                        var restoreName = NameArg(args, "name");
                        var restoreLevel = Int(args, "level", 0);
                        // A missing xp becomes 0. level defaults to 0 and class may be null, and
                        // RestoreProgress decides what those mean.
                        var restoreXp = (long?)args["xp"] ?? 0L;
                        var restoreClass = Str(args, "class", 24);
                        var progressError = CharacterServer.RestoreProgress(restoreName, restoreLevel, restoreXp,
                            restoreClass, Str(args, "by", 64) ?? "admin");
                        if (progressError != null) throw new ArgumentException(progressError);
                        req.Ok(new { ok = true });
                        break;
                    case "guilds":
                        req.Ok(GuildList());
                        break;
                    case "guild_board":
                        req.Ok(GuildBoard());
                        break;
                    case "guild_bank":
                        req.Ok(GuildBankServer.AdminView(Str(args, "guild", 40)));
                        break;
                    case "guild_bank_log":
                        req.Ok(GuildBankServer.AdminLog(Str(args, "guild", 40), Clamp(Int(args, "limit", 200), 1, 2000)));
                        break;
                    case "gm_create":
                        req.Ok(GmCreate(args));
                        break;
                    case "gm_audit":
                        req.Ok(GmServer.AuditTail(Clamp(Int(args, "limit", 200), 1, 2000),
                            Str(args, "gm", 32), Str(args, "action", 32), Str(args, "target", 80)));
                        break;
                    case "gm_list":
                        req.Ok(GmList());
                        break;
                    case "coins_get":
                        req.Ok(new { drops = CreatureCoins.Table(), repairMult = EconomyGovernor.EffectiveRepairMult, cutPercent = EconomyGovernor.EffectiveCutPercent,
                                     dropMult = EconomyGovernor.EffectiveDropMult });
                        break;
                    case "coins_set":
                        req.Ok(CoinsSet(args));
                        break;
                    case "economy_health":
                        req.Ok(EconomyGovernor.Health());
                        break;
                    case "economy_stats":
                        // days defaults to 30 and is clamped to 1..60. Unlike Int, a non-integer
                        // token here fails in the cast itself.
                        req.Ok(EconomyTelemetry.Stats(Mathf.Clamp((int?)args["days"] ?? 30, 1, 60)));
                        break;
                    case "dungeon_resets":
                        req.Ok(new { perWindow = EconomyLevers.ResetsPerWindow, windowMinutes = EconomyLevers.ResetWindowMinutes,
                                     limit = EconomyLevers.ResetLimit, state = DungeonResets.State() });
                        break;
                    case "economy_governor":
                        // manual and manualCut each have three states. A missing key passes null
                        // with false, meaning no change requested. An explicit JSON null passes
                        // null with true, meaning clear it. A number passes the value with false,
                        // and manual must lie within 0..10.
                        req.Ok(EconomyGovernor.Set(Str(args, "mode", 12), (bool?)args["freeze"],
                            args["manual"] == null || args["manual"].Type == JTokenType.Null ? null : (float?)(Float(args, "manual", 0f, 10f)),
                            args["manual"] != null && args["manual"].Type == JTokenType.Null, (bool?)args["evaluate"] == true,
                            args["manualCut"] == null || args["manualCut"].Type == JTokenType.Null ? null : (int?)args["manualCut"],
                            args["manualCut"] != null && args["manualCut"].Type == JTokenType.Null, (bool?)args["resetDrop"] == true));
                        break;
                    case "ac_state":
                        req.Ok(AntiCheat.AdminState());
                        break;
                    case "ac_incidents":
                        req.Ok(AntiCheatIncidents.AdminList(Str(args, "name", 40), Str(args, "account", 80),
                            Str(args, "detector", 24), Int(args, "days", 7), Int(args, "limit", 200)));
                        break;
                    case "ac_scores":
                        req.Ok(AntiCheatIncidents.AdminScores(Int(args, "limit", 100)));
                        break;
                    case "ac_modes":
                        req.Ok(AntiCheatIncidents.AdminModes());
                        break;
                    case "ac_tempbans":
                        req.Ok(AntiCheatIncidents.AdminTempBans());
                        break;
                    case "ac_tempban_lift":
                        req.Ok(AntiCheatIncidents.AdminLift(ResolveAccount(args), Str(args, "by", 64) ?? "admin"));
                        break;
                    case "ac_tempban":
                    {
                        // The account comes from the account argument, an online name or a stored
                        // character. hours must be a number from 1 to 2160, that is up to 90 days.
                        var acct = ResolveAccount(args);
                        var hours = Float(args, "hours", 1f, 2160f);
                        AntiCheatIncidents.TempBan(acct, hours, Str(args, "reason", 300) ?? "staff", Str(args, "by", 64) ?? "admin");
                        // Every online session whose socket host equals the account is kicked. The
                        // peer list is copied first, so kicking does not change the sequence being
                        // enumerated.
                        foreach (var peer in ZNet.instance.GetPeers().Where(p => HostOf(p) == acct).ToList())
                            CharacterServer.Kick(peer.m_uid, $"temporarily banned for {hours:0} hours by staff", true);
                        // The reply echoes the resolved account and the hours as given, not
                        // rounded.
                        req.Ok(new { account = acct, hours });
                        break;
                    }
                    case "ac_set":
                        req.Ok(AntiCheat.AdminSetRules((bool?)args["learn"], (bool?)args["allowTestBridge"]));
                        break;
                    case "ac_approve":
                        req.Ok(AntiCheat.AdminApprove(Str(args, "hash", 200, required: true), Str(args, "what", 200)));
                        break;
                    case "ac_revoke":
                        req.Ok(AntiCheat.AdminRevoke(Str(args, "hash", 200, required: true)));
                        break;
                    case "ac_dismiss":
                        req.Ok(AntiCheat.AdminDismissPending(Str(args, "hash", 200, required: true)));
                        break;
                    case "ac_recheck":
                        AntiCheat.Recheck(0);
                        req.Ok(new { rechecked = true });
                        break;
                    case "ac_timeline":
                        req.Ok(AcTimeline(args));
                        break;
                    case "finder_board":
                        req.Ok(FinderServer.Board());
                        break;
                    case "item_audit":
                        req.Ok(ItemAudit.Admin(NameArg(args, "name"), Int(args, "limit", 500),
                            Clamp(Int(args, "days", 7), 1, 90), Str(args, "kind", 8)));
                        break;
                    case "ac_flags":
                        req.Ok(AntiCheatTimeline.AdminFlags(Clamp(Int(args, "days", 7), 1, 90),
                            Clamp(Int(args, "limit", 100), 1, 1000), (bool?)args["all"] == true));
                        break;
                    case "location_sweep":
                        // The prefix defaults to "TrollCave", and dryRun defaults to true, so a
                        // sweep changes nothing unless the request sends dryRun false. force
                        // applies only when it is explicitly true.
                        req.Ok(LocationReset.Sweep(Str(args, "prefix", 64) ?? "TrollCave",
                            (bool?)args["dryRun"] ?? true, (bool?)args["loose"] ?? true,
                            (float?)args["radius"] ?? 40f, (bool?)args["markDue"] ?? true,
                            true, (bool?)args["force"] == true));
                        break;
                    case "nobuild_restore":
                        // Defaults to a dry run, like the sweep above. force applies only when it
                        // is explicitly true.
                        req.Ok(NoBuildRestore.Restore((bool?)args["dryRun"] ?? true, true,
                            (bool?)args["force"] == true));
                        break;
                    case "ward_terrain_status":
                        req.Ok(WardJournal.Status());
                        break;
                    case "ward_terrain_restore":
                        // Also defaults to a dry run. The ward and account filters are each capped
                        // at 80 characters and may be null.
                        req.Ok(WardJournal.RestoreTerrain(Str(args, "ward", 80), Str(args, "account", 80),
                            (bool?)args["dryRun"] ?? true));
                        break;
                    case "ward_restore":
                        req.Ok(WardJournal.Restore(Str(args, "ward", 80), Str(args, "account", 80),
                            Str(args, "what", 12), (bool?)args["dryRun"] ?? true));
                        break;
                    case "pregen":
                        // With radius present a pregeneration starts; otherwise only its status is
                        // returned.
                        req.Ok(args["radius"] != null ? WorldPregen.Start((float)args["radius"]) : WorldPregen.Status());
                        break;
                    case "vip_list":
                        req.Ok(VipList());
                        break;
                    case "load_test":
                        // Three modes: clear removes virtual players, a missing count reports the
                        // current state, and a count starts a run.
                        if ((bool?)args["clear"] == true) { req.Ok(LoadTest.Clear()); break; }
                        if (args["count"] == null) { req.Ok(new { state = LoadTest.VirtualPlayers }); break; }
                        // Only peers that report ready count as load. With no ZNet the count is 0
                        // and the start is allowed.
                        var load = ZNet.instance != null ? ZNet.instance.GetPeers().Count(p => p.IsReady()) : 0;
                        if (load > 0) throw new ArgumentException(load + " player(s) online: run load tests before launch or in maintenance");
                        // count defaults to 50 within 1..300, radius to 3000 within 500..10000,
                        // and creatures to 3 within 0..30. seed defaults to 7.
                        req.Ok(LoadTest.Start(Clamp(Int(args, "count", 50), 1, 300),
                            args["radius"] != null ? Float(args, "radius", 500f, 10000f) : 3000f,
                            Clamp(Int(args, "creatures", 3), 0, 30),
                            Int(args, "seed", 7)));
                        break;
                    case "maintenance":
                        // at plans a future maintenance window. Without at, on switches
                        // maintenance at once, and with neither the current state is returned.
                        if (args["at"] != null)
                        {
                            req.Ok(RealmRules.PlanMaintenance((long)args["at"], Str(args, "message", 200),
                                (bool?)args["reopenOnUpdate"] == true));
                            break;
                        }
                        // warnSeconds defaults to 120 when switching on. reopenOnUpdate counts
                        // only when it is explicitly true.
                        req.Ok(args["on"] != null
                            ? RealmRules.SetMaintenance((bool)args["on"], Str(args, "message", 200), Int(args, "warnSeconds", 120),
                                (bool?)args["reopenOnUpdate"] == true)
                            : (object)RealmRules.Maintenance);
                        break;
                    case "afk":
                        req.Ok(RealmRules.AfkState());
                        break;

                    case "access_list":
                        // offset is clamped to 0..1,000,000 and limit to 1..20,000. source is
                        // capped at 16 characters.
                        req.Ok(RealmAccess.State(Str(args, "q", 64), Clamp(Int(args, "offset", 0), 0, 1000000),
                            Clamp(Int(args, "limit", 100), 1, 20000), Str(args, "source", MaxConnections)));
                        break;
                    case "access_add":
                        // by is required, so every access change names who made it.
                        req.Ok(RealmAccess.Add(RealmAccess.Accounts(args), Str(args, "note", 120),
                            Str(args, "source", MaxConnections), Str(args, "by", 64, required: true)));
                        break;
                    case "access_remove":
                        req.Ok(RealmAccess.Remove(RealmAccess.Accounts(args), Str(args, "source", MaxConnections), Str(args, "by", 64, required: true), Str(args, "message", 300)));
                        break;
                    case "access_mode":
                        req.Ok(RealmAccess.SetMode(Str(args, "mode", MaxConnections), Str(args, "message", 300), Str(args, "by", 64)));
                        break;
                    case "access_audit":
                        req.Ok(RealmAccess.AuditTail(Clamp(Int(args, "limit", 200), 1, 2000)));
                        break;
                    case "account_erase":
                        req.Ok(EraseAccount(args));
                        break;
                    case "discord_sync":
                        req.Ok(ValheimMMO.Social.DiscordLinkServer.AdminSync(args));
                        break;
                    case "digest":
                        req.Ok(RealmDigest.Report(args));
                        break;
                    case "deaths":
                        req.Ok(new { entries = ValheimMMO.Social.DeathFeed.Since(Int(args, "since", 0),
                            Int(args, "limit", 50)).ToArray() });
                        break;
                    case "highlights":
                        req.Ok(new { entries = ValheimMMO.Social.Highlights.After((long?)args["after"] ?? 0L,
                            Int(args, "limit", 50)).ToArray() });
                        break;
                    case "guild_recruiting":
                        req.Ok(GuildDiscord.Recruiting());
                        break;
                    case "guild_page":
                        req.Ok(GuildDiscord.PortalView(Str(args, "account", 80, required: true),
                            NameArg(args, "character")));
                        break;
                    case "guild_characters":
                        req.Ok(GuildDiscord.Characters(Str(args, "account", 80, required: true)));
                        break;
                    case "guild_act":
                        req.Ok(GuildDiscord.Act(NameArg(args, "character"), Str(args, "op", MaxConnections, required: true),
                            Str(args, "arg", 300, multiline: true), Str(args, "discord", 64)));
                        break;
                    case "guild_apply":
                        req.Ok(GuildDiscord.Apply(NameArg(args, "character"),
                            Str(args, "guild", 40, required: true),
                            Str(args, "message", 400, multiline: true),
                            Str(args, "discord", 64), Str(args, "discordId", 24)));
                        break;
                    case "festivals":
                        req.Ok(new { entries = ValheimMMO.Events.GameCalendar.Festivals(Clamp(Int(args, "days", 60), 1, 400)).ToArray() });
                        break;
                    case "chat_since":
                        // after defaults to -1 and boot to 0. limit defaults to 100 and is clamped
                        // to 1..200.
                        req.Ok(ChatServer.Since((long?)args["after"] ?? -1, (long?)args["boot"] ?? 0,
                            Clamp(Int(args, "limit", 100), 1, 200)));
                        break;
                    case "chat_discord":
                        // Relays a Discord message into game chat. The text may span lines and is
                        // capped at 4000 characters.
                        req.Ok(new { lines = ChatServer.FromDiscord(Str(args, "name", 100, required: true),
                            Str(args, "text", 4000, required: true, multiline: true),
                            Str(args, "account", 80)) });
                        break;
                    case "chat_bridge":
                        req.Ok(ChatServer.SetBridge((bool?)args["on"], Str(args, "by", 64) ?? "admin api"));
                        break;
                    case "chat_mute":
                        req.Ok(new { text = ChatServer.Mute(NameArg(args, "name"), Int(args, "minutes", 60),
                            Str(args, "reason", 200) ?? "", Str(args, "by", 64) ?? "admin api") });
                        break;
                    case "chat_mutes":
                        // Only mutes whose Until lies after the current Unix time are returned;
                        // expired ones are filtered out here.
                        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        req.Ok(new { entries = ChatServer.Mutes.Where(m => m.Until > now).ToArray() });
                        break;
                    case "reports":
                        // The first argument is true unless status is "all", so by default only
                        // open reports are listed.
                        req.Ok(new { open = Reports.OpenCount, reports = Reports.List(Str(args, "status", 8) != "all", Int(args, "limit", 100)).ToArray() });
                        break;
                    case "player_events":
                        // Here the flag is true only when status is "all", the reverse of the
                        // "reports" case above.
                        req.Ok(PlayerEvents.ListForAdmin(Str(args, "status", 8) == "all", Int(args, "limit", 100)));
                        break;
                    case "player_event_cancel":
                        // admin is read only when present; a missing key means false.
                        req.Ok(PlayerEvents.CancelFromWeb(Int(args, "id", 0), Str(args, "account", 80), args["admin"] != null && (bool)args["admin"]));
                        break;
                    case "player_event_hide":
                        // A missing hide key means hide. Only an explicit false unhides.
                        req.Ok(PlayerEvents.Hide(Int(args, "id", 0), args["hide"] == null || (bool)args["hide"], Str(args, "by", 32)));
                        break;
                    case "player_event_discord":
                        req.Ok(PlayerEvents.SetDiscordId(Int(args, "id", 0), Str(args, "discord", 40)));
                        break;
                    case "report_resolve":
                        req.Ok(Reports.Resolve(Int(args, "id", 0), Str(args, "by", 32), Str(args, "note", 200)));
                        break;
                    case "bugs":
                        req.Ok(new { open = BugReports.OpenCount, reports = BugReports.List(Str(args, "status", 8) != "all", Int(args, "limit", 100)).ToArray() });
                        break;
                    case "balance":
                        req.Ok(Balance.Query(Int(args, "days", 7), Str(args, "band", 8), Str(args, "class", 24), Str(args, "group", 8),
                            Int(args, "level", 0), Str(args, "detail", 8)));
                        break;
                    case "balance_raw":
                        req.Ok(Balance.QueryRaw(Int(args, "days", 7)));
                        break;
                    case "client_errors":
                        req.Ok(ClientErrors.List(Int(args, "limit", 100), Str(args, "sort", 8)));
                        break;
                    case "bug_get":
                        req.Ok(BugReports.Get(Int(args, "id", 0)));
                        break;
                    case "bug_resolve":
                        req.Ok(BugReports.Resolve(Int(args, "id", 0), Str(args, "by", 32), Str(args, "note", 200)));
                        break;
                    case "vip_set":
                        req.Ok(VipSet(args));
                        break;
                    case "vip_mode":
                        req.Ok(new { nonCommercial = ValheimMMO.Territory.VipList.IsNonCommercial });
                        break;
                    case "vip_remove":
                        req.Ok(new { removed = ValheimMMO.Territory.VipList.Remove(VipAccount(args)) });
                        break;
                    case "territory":
                        req.Ok(TerritoryOf(VipAccount(args)));
                        break;
                    case "cosmetics":
                        req.Ok(CosmeticsServer.AdminInfo(VipAccount(args)));
                        break;
                    case "cosmetic_catalog":
                        req.Ok(CosmeticsServer.AdminCatalog());
                        break;
                    case "vip_cosmetics_set":
                        // A missing ids array becomes an empty list, which is passed on as is.
                        req.Ok(CosmeticsServer.AdminSetVipCosmetics(
                            ((JArray)args["ids"] ?? new JArray()).Select(t => (string)t).ToList()));
                        break;
                    case "cosmetic_grant":
                        req.Ok(CosmeticsServer.AdminGrant(VipAccount(args),
                            Str(args, "id", 40, required: true),
                            (bool?)args["revoke"] == true));
                        break;
                    case "pets":
                        req.Ok(PetServer.AdminInfo(Str(args, "name", 64, required: true)));
                        break;
                    case "account_progress":
                        req.Ok(AccountProgress.Describe(VipAccount(args)));
                        break;
                    case "pet_catalog":
                        req.Ok(PetServer.AdminCatalog());
                        break;
                    case "pet_grant":
                        req.Ok(PetServer.AdminGrant(Str(args, "name", 64, required: true),
                            Str(args, "species", 40, required: true),
                            (bool?)args["revoke"] == true));
                        break;
                    case "armory":
                        req.Ok(PublicApi.Armory(NameArg(args, "name")));
                        break;
                    case "own_map":
                        req.Ok(PublicApi.OwnMap(Str(args, "account", 80, required: true),
                            NameArg(args, "character")));
                        break;
                    case "own_map_image":
                        req.Ok(PublicApi.OwnMapImage(Str(args, "account", 80, required: true),
                            NameArg(args, "character")));
                        break;
                    case "world_map_image":
                        req.Ok(WorldMapRender.Request());
                        break;
                    case "auction_listings":
                        req.Ok(PublicApi.AuctionListings());
                        break;
                    case "trade_log":
                        req.Ok(TradeServer.LogTail(Clamp(Int(args, "limit", 200), 1, 2000), Str(args, "character", 64)));
                        break;
                    case "mail_view":
                        req.Ok(PublicApi.MailView(Str(args, "account", 80, required: true),
                            NameArg(args, "character")));
                        break;
                    case "zdo_census":
                        // Answered later: the scan is the expensive part.
                        ZdoCensus.Request(args, req.Ok, req.Fail);
                        break;
                    case "roads_dump":
                        req.Ok(RoadChecks.AdminDump(args));
                        break;
                    case "roads_report":
                        req.Ok(RoadChecks.AdminReport(args));
                        break;
                    case "footprint":
                        req.Ok(ServerFootprint.Status());
                        break;
                    case "store_health":
                        req.Ok(AtomicFile.Health());
                        break;
                    case "gc":
                        req.Ok(GcPacer.Status());
                        break;
                    case "staff_census":
                        // Answered later: the scan is the expensive part.
                        StaffCensus.Request(args, req.Ok, req.Fail);
                        break;
                    // dryRun != false treats a missing or null value as a dry run. Only an
                    // explicit false cleans for real.
                    case "orphans":
                        // Report by default; cleaning happens only when asked for, and is a dry run
                        // unless dryRun is explicitly false.
                        if ((bool?)args["run"] == true)
                            OrphanCleanup.RequestRun((bool?)args["dryRun"] != false, req.Ok);
                        else
                            req.Ok(OrphanCleanup.Status());
                        break;
                    case "zone_needs":
                        // Also answered later through the callbacks, under the same 30-second wait
                        // in Dispatch.
                        ZoneReset.Request(args, req.Ok, req.Fail);
                        break;
                    case "zone_reset":
                        req.Ok(ZoneReset.Reset(args));
                        break;
                    case "heap_full":
                        req.Ok(ZoneReset.Heap());
                        break;
                    case "zones":
                        req.Ok(ZonesSet(args));
                        break;
                    case "worldevents_plan":
                        req.Ok(WorldEventServer.Plan());
                        break;
                    case "events":
                        req.Ok(SeasonalEvents.AdminList());
                        break;
                    case "event_force":
                        req.Ok(SeasonalEvents.AdminForce(Str(args, "id", 40)));
                        break;
                    case "config_list":
                        req.Ok(ConfigList());
                        break;
                    case "config_set":
                        req.Ok(ConfigSet(args));
                        break;
                    case "save":
                        req.Ok(SaveWorld());
                        break;
                    case "terrain_restore":
                        req.Ok(TerrainBackupRestore.Run(args));
                        break;
                    case "save_integrity":
                        req.Ok(SaveIntegrity.Status(args));
                        break;
                    case "shutdown":
                        req.Ok(ScheduleShutdown(args));
                        break;
                    case "shutdown_cancel":
                        req.Ok(CancelShutdown(Str(args, "reason", 200)));
                        break;
                    case "hub_status":
                    case "transfers":
                    case "transfer_retry":
                    case "transfer_log":
                    case "transfer_cancel":
                        // These five commands share one handler that gets the command name and
                        // both callbacks, and it decides itself when to answer.
                        ValheimMMO.Server.Transfer.TransferAdmin.Run(req.Cmd, args, req.Ok, req.Fail);
                        break;
                    case "wev_force":
                    case "visits":
                    case "visit_crash":
                    case "visit_hub_loss":
                    case "visit_return":
                        // Like the transfer group above: one handler for five commands, given the
                        // command name and both callbacks.
                        ValheimMMO.Server.Visit.VisitAdmin.Run(req.Cmd, args, req.Ok, req.Fail);
                        break;
                    default:
                        // Unknown names, including the empty string from a frame without cmd, end
                        // here.
                        req.Fail($"unknown command '{req.Cmd}'");
                        break;
                }
            }
            catch (ArgumentException e) { req.Fail(e.Message); }
            catch (InvalidOperationException e) { req.Fail(e.Message); }
            catch (Exception e)
            {
                // Unexpected exceptions are logged with their stack trace and answered with the
                // type name. ArgumentException and InvalidOperationException above carry input or
                // state errors, which are answered with the message only and not logged.
                Plugin.Log.LogError($"Admin API {req.Cmd} failed: {e}");
                req.Fail($"{e.GetType().Name}: {e.Message}");
            }
        }

        // -------------------------------------------------------------------- status --

        private static object BuildStatus()
        {
            // Runs once a second on the Unity thread. Fields are evaluated here, and the object is
            // serialized later on client threads through the "status" cache.
            var zn = ZNet.instance;
            var world = ZNet.World;
            // Realtime since startup drives both uptime and lastSaveAgo, so neither jumps when the
            // wall clock changes.
            var now = Time.realtimeSinceStartup;
            // Refreshes Metrics.MaxPlayers, at most every ten seconds, before slots is read below.
            ReadMaxPlayers();

            return new
            {
                protocol = ProtocolVersion,
                version = "0.39.9",
                serverStarted = Metrics.Started,
                uptime = Mathf.Round(now),
                server = zn != null && zn.IsServer(),
                world = world?.m_name,
                worldSeed = world?.m_seedName,
                worldDir = WorldDir(world),
                configDir = Path.Combine(Paths.ConfigPath, "ValheimMMO"),
                slots = Metrics.MaxPlayers,
                queue = LoginQueue.Length,
                reserved = LoginQueue.ReservedCount,
                saving = zn != null && zn.IsSaving(),
                lastSaveAgo = zn != null && zn.SaveDoneTime > 0 ? Mathf.Round(now - zn.SaveDoneTime) : -1f,
                nonCommercial = ValheimMMO.Territory.VipList.IsNonCommercial,
                patchFailures = ServerFootprint.PatchFailures.ToArray(),
                saveIntegrity = SaveIntegrity.Summary(),
                antiCheat = new
                {
                    loaded = AntiCheat.AdminLoaded,
                    flags = AntiCheatFlagsCached()
                },
                maintenanceMessage = RealmRules.Maintenance.On ? RealmRules.Maintenance.Message ?? "" : null,
                maintenancePlanned = RealmRules.Maintenance.PlannedAt > 0
                    ? new { at = RealmRules.Maintenance.PlannedAt, id = RealmRules.Maintenance.PlannedId, message = RealmRules.Maintenance.PlannedMessage }
                    : null,
                accessMode = RealmAccess.Mode?.Value.ToString(),
                characters = CharacterServer.All.Count(),
                openReports = Reports.OpenCount,
                openBugs = BugReports.OpenCount,
                shutdown = ShutdownState(),
                seasonalEvents = SeasonalEvents.PublicStatus()
            };
        }

        /// The flags summary is built from the full anti-cheat state; building it once every
        /// ten seconds is plenty fresh.
        private static object AntiCheatFlagsCached()
        {
            // With GarbageFixes off, the summary is rebuilt on every status build.
            if (!GarbageFixes.On) return AntiCheatFlags();
            // Within ten seconds of the last build the stored summary is returned. _acFlagsAt
            // starts at -100, so the first call always builds.
            if (Time.realtimeSinceStartup - _acFlagsAt < 10f) return _acFlags;
            _acFlagsAt = Time.realtimeSinceStartup;
            // The build time is recorded before the build, so a summary that throws is not retried
            // until ten seconds later.
            return _acFlags = AntiCheatFlags();
        }
        private static float _acFlagsAt = -100f;
        private static object _acFlags;

        private static object AntiCheatFlags()
        {
            if (!AntiCheat.AdminLoaded) return null;
            // The admin state is round-tripped through a JObject so its fields can be read by
            // name. A missing learn field gives null, and a missing array counts as 0.
            var state = JObject.FromObject(AntiCheat.AdminState());
            return new
            {
                learn = (bool?)state["learn"], allowTestBridge = (bool?)state["allowTestBridge"],
                files = (state["files"] as JArray)?.Count ?? 0,
                pending = (state["pending"] as JArray)?.Count ?? 0
            };
        }

        /// <summary>
        /// Target id 0 in routed RPCs. Broadcast and Message use it to reach every peer at once.
        /// </summary>
        private const long Everybody = 0L;

        private static void ReadMaxPlayers()
        {
            // Scans the config at most every ten seconds, so an edit made through config_set shows
            // in status within that time.
            if (Time.realtimeSinceStartup < _nextMaxPlayers) return;
            _nextMaxPlayers = Time.realtimeSinceStartup + 10f;
            foreach (var key in _config.Keys)
            {
                // nameof turns the property name into "MaxPlayers", the key looked up in [Server].
                if (key.Section != "Server" || key.Key != nameof(Metrics.MaxPlayers)) continue;
                // Only an int value is applied. If the entry is missing or has another type,
                // Metrics.MaxPlayers keeps its previous value.
                if (_config[key].BoxedValue is int slots) { Metrics.MaxPlayers = slots; return; }
            }
        }

        private static float _nextMaxPlayers;

        /// The world's save directory, or null when it can't be determined.
        internal static string WorldDir(global::World world)
        {
            // Returns the world's save directory through reflection, or null.
            if (world == null) return null;
            try
            {
                // Looks up a non-public field and a method that takes that field's type, then
                // calls the method with the field's value. If either is missing or the call
                // throws, the result is null.
                var sourceField = AccessTools.Field(typeof(global::World), "m_fileSource");
                var getDir = sourceField != null ? AccessTools.Method(typeof(global::World), "GetSaveDirectory", new[] { sourceField.FieldType }) : null;
                if (getDir != null && sourceField != null)
                    return getDir.Invoke(world, new[] { sourceField.GetValue(world) }) as string;
            }
            catch (Exception) { }
            return null;
        }

        // -------------------------------------------------------------------- players --

        private static object PlayerPage(JObject a)
        {
            // The player list is read once, so the connected count and the filtered rows come from
            // the same snapshot.
            var all = Metrics.Players;
            var q = Str(a, "q", 64);
            IEnumerable<Metrics.PlayerRow> rows = all;
            // Case-insensitive substring search across five fields. A row matches when any one of
            // them contains q.
            if (!string.IsNullOrEmpty(q))
                rows = rows.Where(r => Has(r.name, q) || Has(r.character, q) || Has(r.account, q) || Has(r.guild, q) || Has(r.zone, q));

            // Ascending unless desc is explicitly true, the reverse of the character list's
            // default.
            var desc = (bool?)a["desc"] == true;
            // An unknown or missing sort key orders by name, ignoring case.
            var sorted = (Str(a, "sort", MaxConnections) switch
            {
                "level" => desc ? rows.OrderByDescending(r => r.level) : rows.OrderBy(r => r.level),
                "ping" => desc ? rows.OrderByDescending(r => r.ping) : rows.OrderBy(r => r.ping),
                "connected" => desc ? rows.OrderByDescending(r => r.connectedSince) : rows.OrderBy(r => r.connectedSince),
                "zone" => desc ? rows.OrderByDescending(r => r.zone) : rows.OrderBy(r => r.zone),
                "bandwidth" => desc ? rows.OrderByDescending(r => r.outBps) : rows.OrderBy(r => r.outBps),
                _ => desc ? rows.OrderByDescending(r => r.name, StringComparer.OrdinalIgnoreCase) : rows.OrderBy(r => r.name, StringComparer.OrdinalIgnoreCase)
            }).ToList();

            // offset is clamped to 0..100,000 and limit to 1..1000. For example, offset 50 with
            // limit 25 over 60 matches returns the last 10.
            var offset = Clamp(Int(a, "offset", 0), 0, 100000);
            var limit = Clamp(Int(a, "limit", 1000), 1, 1000);
            return new
            {
                // Searching and sorting come before the cap, so the client gets
                // one page of the filtered list.
                matching = sorted.Count,
                connected = all.Count,
                offset,
                players = sorted.Skip(offset).Take(limit).ToArray()
            };
        }

        /// <summary>
        /// A null field never matches. The caller only searches when q is non-empty.
        /// </summary>
        private static bool Has(string s, string q) => s != null && s.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;

        // -------------------------------------------------------------------- moderation --

        private static ZNetPeer FindPeer(JObject a, string uidKey = "uid", string nameKey = "name")
        {
            // Finds an online peer. uid takes priority; otherwise the name is matched, ignoring
            // case, against the player name or the character name. Throws when nobody matches.
            if (ZNet.instance == null) throw new InvalidOperationException("no world running");

            // A missing uid or a uid of 0 falls through to the name lookup.
            var uid = (long?)a[uidKey] ?? 0;
            var name = Str(a, nameKey, 64);
            ZNetPeer peer = null;
            if (uid != 0) peer = ZNet.instance.GetPeer(uid);
            else if (!string.IsNullOrEmpty(name))
                peer = ZNet.instance.GetPeers().FirstOrDefault(p =>
                    string.Equals(p.m_playerName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(CharacterServer.CharacterOf(p.m_uid), name, StringComparison.OrdinalIgnoreCase));

            // A uid that matches no peer also ends here, even when a name was supplied as well.
            if (peer == null) throw new ArgumentException("player not online");
            return peer;
        }

        private static string HostOf(ZNetPeer peer)
        {
            // The socket's host name serves as the account id everywhere in this class. It is null
            // when the peer has no socket or the call throws.
            try { return peer.m_socket?.GetHostName(); } catch (Exception) { return null; }
        }

        private static object Kick(JObject a)
        {
            // Requires an online player, found through the uid or name arguments.
            var peer = FindPeer(a);
            var reason = Str(a, "reason", 200);
            var message = Str(a, "message", 200);
            // The optional message is sent before the kick is issued, so it goes out while the
            // peer is still connected.
            if (!string.IsNullOrEmpty(message)) SendMessage(peer.m_uid, message, MessageHud.MessageType.Center);
            // The reason is prefixed with "admin: ". Without a reason the text is "admin: kicked".
            CharacterServer.Kick(peer.m_uid, "admin: " + (string.IsNullOrEmpty(reason) ? "kicked" : reason), true);
            return new { name = peer.m_playerName, account = HostOf(peer) };
        }

        private static CharacterServer.Record FindRecord(string name)
        {
            // The first stored character whose name matches, ignoring case, or null.
            return CharacterServer.All.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// The account id, given directly or taken from an online player or a saved character's record.
        private static string ResolveAccount(JObject a)
        {
            // An explicit account wins, but only after it matches AccountId.
            var account = Str(a, "account", 80);
            if (!string.IsNullOrEmpty(account))
            {
                if (!AccountId.IsMatch(account)) throw new ArgumentException("bad account id");
                return account;
            }
            var name = Str(a, "name", 64);
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("give account or name");

            // With no world running, peer is null and the lookup falls through to the stored
            // records.
            var peer = ZNet.instance?.GetPeers().FirstOrDefault(p =>
                string.Equals(p.m_playerName, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(CharacterServer.CharacterOf(p.m_uid), name, StringComparison.OrdinalIgnoreCase));
            var online = peer != null ? HostOf(peer) : null;
            // An online session takes priority over the stored record, because it gives the
            // account the player is connected with right now.
            if (!string.IsNullOrEmpty(online)) return online;

            var record = FindRecord(name);
            if (record != null && !string.IsNullOrEmpty(record.Account)) return record.Account;

            throw new ArgumentException("no online player or stored character with that name");
        }

        /// <summary>
        /// Exact, case-sensitive account comparison, with the names in the order the store lists
        /// them.
        /// </summary>
        private static string[] CharactersOf(string account)
            => CharacterServer.All.Where(r => r.Account == account).Select(r => r.Name).ToArray();

        private static object Ban(JObject a)
        {
            // Banning needs a running world, because the ban list and the kicks both go through
            // ZNet.
            if (ZNet.instance == null) throw new InvalidOperationException("no world running");
            var account = ResolveAccount(a);

            // Banning an account that is already banned changes nothing and kicks no one; the
            // reply marks it with already.
            if (ZNet.instance.Banned.Contains(account))
                return new { account, already = true, characters = CharactersOf(account) };
            ZNet.instance.Ban(account);

            var kicked = new List<string>();
            // The ban is recorded before the kicks, so a kicked session cannot reconnect in
            // between. The peer list is copied before kicking.
            foreach (var peer in ZNet.instance.GetPeers().Where(p => HostOf(p) == account).ToList())
            {
                kicked.Add(peer.m_playerName);
                CharacterServer.Kick(peer.m_uid, "admin: banned", true);
            }
            // The reason is only logged; it is not stored with the ban.
            Plugin.Log.LogWarning($"Admin API: banned {account} ({Str(a, "reason", 200)})");
            return new { account, kicked, characters = CharactersOf(account) };
        }

        private static object Unban(JObject a)
        {
            if (ZNet.instance == null) throw new InvalidOperationException("no world running");
            var account = ResolveAccount(a);
            // was reports the state before the call. Unban runs either way, so repeating the
            // command is harmless.
            var was = ZNet.instance.Banned.Contains(account);
            ZNet.instance.Unban(account);
            Plugin.Log.LogInfo($"Admin API: unbanned {account}");
            return new { account, was };
        }

        private static object Bans()
        {
            if (ZNet.instance == null) throw new InvalidOperationException("no world running");
            // One row per banned account, with the stored characters of that account.
            return ZNet.instance.Banned.Select(b => new { account = b, characters = CharactersOf(b) }).ToArray();
        }

        private static void SendMessage(long target, string text, MessageHud.MessageType type)
        {
            // Routed "ShowMessage" RPC with the message type as int and the text. Target 0 reaches
            // every peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(target, "ShowMessage", (int)type, text);
        }

        private static void Broadcast(string text)
        {
            SendMessage(Everybody, text, MessageHud.MessageType.Center);
        }

        private static object Message(JObject a)
        {
            // Checks the RPC system rather than ZNet, since sending is all this needs.
            if (ZRoutedRpc.instance == null) throw new InvalidOperationException("no world running");
            var text = Str(a, "text", 500, required: true);
            // "topleft" selects the corner message. Any other or missing type shows it in the
            // centre.
            var type = Str(a, "type", MaxConnections) == "topleft" ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center;

            // Either key present means one recipient, who must be online, or FindPeer throws.
            if (a["uid"] != null || a["name"] != null)
            {
                var peer = FindPeer(a);
                SendMessage(peer.m_uid, text, type);
                return new { to = peer.m_playerName };
            }
            SendMessage(Everybody, text, type);
            // sent is the number of peers at the time of sending, not a count of deliveries.
            return new { to = "everyone", sent = ZNet.instance.GetPeers().Count };
        }

        private static object CoinsSet(JObject a)
        {
            // Each field is range-checked only when present and passed as null when absent:
            // coinFactor 0..100, coinDropChance 0..1, coinDropValue 0..100, coinDropCopper
            // 0..1,000,000. reset counts only when explicitly true.
            var err = CreatureCoins.Set(Str(a, "prefab", 64, required: true),
                a["coinFactor"] == null ? null : (float?)Float(a, "coinFactor", 0f, 100f),
                a["coinDropChance"] == null ? null : (float?)Float(a, "coinDropChance", 0f, 1f),
                a["coinDropValue"] == null ? null : (float?)Float(a, "coinDropValue", 0f, 100f),
                a["coinDropCopper"] == null ? null : (long?)Clamp(Int(a, "coinDropCopper", 0), 0, 1000000),
                (bool?)a["reset"] == true);
            if (err != null) throw new ArgumentException(err);
            return new { drops = CreatureCoins.Table() };
        }

        private static object Teleport(JObject a)
        {
            var peer = FindPeer(a);
            // A peer that has not spawned has no character object to move, so it is refused.
            if (peer.m_characterID.IsNone()) throw new ArgumentException("that player has no character in the world yet");

            Vector3 dest;
            if (a["toUid"] != null || a["toName"] != null)
            {
                // The destination player is looked up with its own keys, toUid and toName, through
                // the same rules as FindPeer.
                var target = FindPeer(a, "toUid", "toName");
                var zdo = target.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(target.m_characterID);
                // Uses the target's character position, or its reference position when its
                // character is unknown, shifted 2 m along x and 0.5 m up.
                dest = (zdo != null ? zdo.GetPosition() : target.m_refPos) + new Vector3(2f, 0.5f, 0f);
            }
            else
            {
                var x = Float(a, "x", -25000f, 25000f);
                var z = Float(a, "z", -25000f, 25000f);
                // Without y, the height is the terrain height plus 1, or 51 when no world
                // generator exists. For example, ground at 34.2 puts the player at 35.2.
                var y = a["y"] != null ? Float(a, "y", -1000f, 5000f)
                                       : (WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 50f) + 1f;
                dest = new Vector3(x, y, z);
            }

            // Expected-jump notice to AntiCheat for this peer, sent before the teleport RPC below.
            AntiCheat.ExpectJump(peer.m_uid);   // this detector must not fight staff
            // Sent to the peer that owns the character, addressed to its character object.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, peer.m_characterID, "RPC_TeleportTo", dest, Quaternion.identity, true);
            // The reply rounds each coordinate to whole metres.
            return new { name = peer.m_playerName, to = new[] { Mathf.Round(dest.x), Mathf.Round(dest.y), Mathf.Round(dest.z) } };
        }

        // -------------------------------------------------------------------- existing characters --

        private static ValheimMMO.Pvp.PvpServer.CharRec PvpOf(string name)
            => ValheimMMO.Pvp.PvpServer.Data == null ? null : ValheimMMO.Pvp.PvpServer.Rec(name);

        /// Test hook: the character listing against whatever server state a test has set up.
        public static object CharactersForTest(JObject a) => Characters(a);

        /// Test hook: run one admin command against whatever server state a test has set up.
        public static object RunForTest(string cmd, JObject a)
        {
            // Both callbacks run synchronously here, so a command that answers immediately is
            // returned. A command that answers later returns null.
            object ok = null;
            string error = null;
            Handle(new Request { Cmd = cmd, Args = a ?? new JObject(), Ok = r => ok = r, Fail = e => error = e });
            // A Fail turns into an ArgumentException, so a test sees errors as exceptions.
            if (error != null) throw new ArgumentException(error);
            return ok;
        }

        /// Each account's main character: its highest-level character, the oldest on a tie.
        private static HashSet<string> AccountMains() => new HashSet<string>(
            from r in CharacterServer.All where !r.Gm && r.Account != null
            group r by r.Account into g
            select g.OrderByDescending(r => r.Level).ThenBy(r => r.Created).First().Name, StringComparer.OrdinalIgnoreCase);

        private static object Characters(JObject a)
        {
            // Main characters are computed once per request. Only a main's sort key includes the
            // account-wide points.
            var mains = AccountMains();
            // For example, a main with 120 achievement points on an account worth 300 sorts as
            // 420, while an alt with 80 sorts as 80.
            Func<CharacterServer.Record, int> accountPoints =
                r => r.AchievementPoints + (mains.Contains(r.Name) ? AccountProgress.AccountPointsOf(r.Account) : 0);
            var q = Str(a, "q", 64);
            var account = Str(a, "account", 80);
            // Online is judged by character name from the metrics player list, ignoring case.
            var online = new HashSet<string>(Metrics.Players.Where(p => p.character != null).Select(p => p.character), StringComparer.OrdinalIgnoreCase);
            IEnumerable<CharacterServer.Record> rows = CharacterServer.All;
            // GM characters are hidden unless includeGm is explicitly true.
            if ((bool?)a["includeGm"] != true) rows = rows.Where(r => !r.Gm);
            // The account filter is an exact match, while q below is a substring search.
            if (!string.IsNullOrEmpty(account)) rows = rows.Where(r => r.Account == account);
            if (!string.IsNullOrEmpty(q)) rows = rows.Where(r => Has(r.Name, q) || Has(r.Account, q) || Has(r.ClassId, q));

            // Descending unless desc is explicitly false, so by default the most recently played
            // characters come first.
            var desc = (bool?)a["desc"] != false;
            // An unknown or missing sort key orders by last played.
            rows = Str(a, "sort", MaxConnections) switch
            {
                "name" => desc ? rows.OrderByDescending(r => r.Name) : rows.OrderBy(r => r.Name),
                "level" => desc ? rows.OrderByDescending(r => r.Level) : rows.OrderBy(r => r.Level),
                "created" => desc ? rows.OrderByDescending(r => r.Created) : rows.OrderBy(r => r.Created),
                "strikes" => desc ? rows.OrderByDescending(r => r.Strikes) : rows.OrderBy(r => r.Strikes),
                "achievements" => desc ? rows.OrderByDescending(accountPoints) : rows.OrderBy(accountPoints),
                "kills" => desc ? rows.OrderByDescending(r => r.Kills) : rows.OrderBy(r => r.Kills),
                "deaths" => desc ? rows.OrderByDescending(r => r.Deaths) : rows.OrderBy(r => r.Deaths),
                "bosses" => desc ? rows.OrderByDescending(r => r.BossKills + r.DungeonClears) : rows.OrderBy(r => r.BossKills + r.DungeonClears),
                "played" => desc ? rows.OrderByDescending(r => r.PlayedSeconds) : rows.OrderBy(r => r.PlayedSeconds),
                "pvpkills" => desc ? rows.OrderByDescending(r => PvpOf(r.Name)?.Kills ?? 0) : rows.OrderBy(r => PvpOf(r.Name)?.Kills ?? 0),
                "honor" => desc ? rows.OrderByDescending(r => PvpOf(r.Name)?.Lifetime ?? 0L) : rows.OrderBy(r => PvpOf(r.Name)?.Lifetime ?? 0L),
                _ => desc ? rows.OrderByDescending(r => r.LastPlayed) : rows.OrderBy(r => r.LastPlayed)
            };
            // Materialized once, so the total match count and the page come from the same
            // ordering.
            var all = rows.ToList();
            // offset is clamped to 0..1,000,000 and limit to 1..500, with a default of 50.
            var offset = Clamp(Int(a, "offset", 0), 0, 1000000);
            var limit = Clamp(Int(a, "limit", 50), 1, 500);
            // A set copy of the ban list, so each row's banned check is a lookup. Without a world
            // it is empty.
            var banned = ZNet.instance != null ? new HashSet<string>(ZNet.instance.Banned) : new HashSet<string>();
            return new
            {
                matching = all.Count,
                offset,
                characters = all.Skip(offset).Take(limit).Select(r => new
                {
                    name = r.Name, account = r.Account, @class = r.ClassId, level = r.Level,
                    created = r.Created, lastPlayed = r.LastPlayed, gm = r.Gm, legacy = r.Legacy, strikes = r.Strikes,
                    online = online.Contains(r.Name), streamerMode = StreamerMode.Is(r.Name),
                    banned = r.Account != null && banned.Contains(r.Account),
                    achievementPoints = r.AchievementPoints, accountPoints = AccountProgress.AccountPointsOf(r.Account),
                    isMain = mains.Contains(r.Name), sagaPoints = AccountProgress.SagaPointsOf(r.Account),
                    kills = r.Kills, deaths = r.Deaths, bossKills = r.BossKills, dungeonClears = r.DungeonClears, playedSeconds = r.PlayedSeconds,
                    pvpKills = PvpOf(r.Name)?.Kills ?? 0, honor = PvpOf(r.Name)?.Lifetime ?? 0L,
                    honorTitle = Honor.Title(Honor.RankOf(PvpOf(r.Name)?.Lifetime ?? 0L))
                }).ToArray()
            };
        }

        private static object GmCreate(JObject a)
        {
            // The account must match AccountId, and name and class are each required and capped at
            // 32 characters.
            var account = Str(a, "account", 80, required: true);
            if (!AccountId.IsMatch(account)) throw new ArgumentException("bad account id");
            // GM characters get a fixed look: model 0, the first hair and beard, white skin and a
            // brown hair colour.
            var data = new CharacterData
            {
                Name = Str(a, "name", 32, required: true),
                ClassId = Str(a, "class", 32, required: true),
                Model = 0, Hair = "Hair1", Beard = "Beard1",
                SkinColor = Vector3.one, HairColor = new Vector3(0.6f, 0.45f, 0.3f)
            };
            // TryCreate returns the final name through created, and that name, not the requested
            // one, is used from here on.
            var error = CharacterServer.TryCreate(account, data, out var created, true);
            if (error != null) throw new ArgumentException(error);
            // The name reservation answers through a callback that may run after this reply. A
            // failure is only logged and does not undo the character.
            Hub.HubNames.Reserve(created, account, why =>
            {
                if (why != null) Plugin.Log.LogWarning("GM character " + created + ": " + why);
            });
            return new { name = created, account };
        }

        /// <summary>
        /// Every GM character, with whether its account is an admin and whether that account is in
        /// the world.
        /// </summary>
        private static object GmList()
            => CharacterServer.All.Where(r => r.Gm).Select(r => new { name = r.Name, account = r.Account, @class = r.ClassId,
                level = r.Level, lastPlayed = r.LastPlayed, admin = RealmRules.IsAdmin(r.Account),
                online = CharacterServer.InWorld(r.Account) }).ToArray();

        /// The staff panel's input: the same name rule the game enforces, so a bad name is
        /// refused here rather than discovered when a server "doesn't know" a character.
        private static string NameArg(JObject a, string key)
        {
            // The 32-character cap applies first, then the stricter 3..16 letter rule, so both
            // error messages can appear.
            var name = Str(a, key, 32, required: true);
            if (!CharacterName.IsMatch(name)) throw new ArgumentException("character names are 3-16 letters");
            return name;
        }

        /// What a GM needs about an online character: position, health, the creatures
        /// and building around them, and the recent log lines that mention them.
        private static object Inspect(JObject a)
        {
            // Matches online peers by player name only, ignoring case. Unlike FindPeer, it does
            // not look at character names.
            var name = NameArg(a, "name");
            var peer = ZNet.instance?.GetPeers().FirstOrDefault(p =>
                string.Equals(p.m_playerName, name, StringComparison.OrdinalIgnoreCase));
            // An offline character, or no object manager, gives a short reply rather than an
            // error.
            if (peer == null || ZDOMan.instance == null)
                return new { online = false, name };

            // Before the character spawns, no object exists and the peer's reference position
            // stands in for it.
            var z = ZDOMan.instance.GetZDO(peer.m_characterID);
            var pos = z != null ? z.GetPosition() : peer.m_refPos;
            var near = new List<ZDO>();
            // Collects the objects the sector search finds around the zone that contains the
            // position.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, false), near, null);
            var names = ZNet.instance.GetPeers().ToDictionary(p => p.m_uid, p => p.m_playerName);
            // 0 means unowned, the server's own session id means the server, and any other id
            // resolves to a peer name, or to the bare id when that peer is gone.
            string OwnerName(ZDO d)
            {
                var owner = d.GetOwner();
                if (owner == 0) return "nobody";
                if (owner == ZDOMan.GetSessionID()) return "server";
                return names.TryGetValue(owner, out var n) ? n : owner.ToString();
            }

            var listed = new List<object>();
            var building = 0;
            // Sorted nearest first, so the 30-entry cap keeps the closest creatures.
            foreach (var d in near.OrderBy(o => Vector3.Distance(o.GetPosition(), pos)))
            {
                // The inspected player's own character object is skipped.
                if (d == z) continue;
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(d.GetPrefab()) : null;
                if (prefab == null) continue;
                var distance = Vector3.Distance(d.GetPosition(), pos);
                // Creatures are objects with a Character component but no Player, within 40 m, up
                // to 30 of them. Other objects with a Piece component within 30 m are only counted
                // as building pieces.
                if (distance <= 40f && listed.Count < 30 && prefab.GetComponent<global::Character>() != null
                    && prefab.GetComponent<Player>() == null)
                    listed.Add(new
                    {
                        prefab = prefab.name, distance = Mathf.Round(distance),
                        health = Mathf.Round(d.GetFloat(ZDOVars.s_health, -1f)),
                        level = Math.Max(0, d.GetInt(ZDOVars.s_level, 1) - 1),
                        owner = OwnerName(d)
                    });
                else if (distance <= 30f && prefab.GetComponent<Piece>() != null)
                    building++;
            }
            // creaturesNearby counts every object the sector search returned, not only the
            // creatures listed.
            return new
            {
                online = true, name = peer.m_playerName,
                position = new[] { Mathf.Round(pos.x), Mathf.Round(pos.y), Mathf.Round(pos.z) },
                zone = ZoneSystem.GetZone(pos).ToString(),
                biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos).ToString() : "",
                health = z != null ? Mathf.Round(z.GetFloat(ZDOVars.s_health, -1f)) : -1f,
                creaturesNearby = near.Count, buildingPiecesNearby = building,
                nearby = listed,
                recentLog = LogLinesAbout(peer.m_playerName, 25)
            };
        }

        /// The last lines of the server log that mention one character.
        private static string[] LogLinesAbout(string name, int max)
        {
            // Reads the last two megabytes of the BepInEx log. Every failure is returned as a
            // single explanatory line instead of an exception.
            try
            {
                var path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                if (!File.Exists(path)) return new string[0];
                // Opened with FileShare.ReadWrite, so the logger can keep writing while it is
                // read.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Only the last 2 MB of the log are searched.
                    stream.Seek(Math.Max(0L, stream.Length - 2 * 1024 * 1024), SeekOrigin.Begin);
                    using (var reader = new StreamReader(stream))
                    {
                        var lines = new List<string>();
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Case-insensitive substring match, so longer names that contain this
                            // one also match.
                            if (line.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0) continue;
                            // Each kept line is cut to 300 characters.
                            lines.Add(line.Length > 300 ? line.Substring(0, 300) : line);
                            // Keeps memory bounded: once more than four times max lines are kept,
                            // only the newest max stay. For example, with max 25 the list shrinks
                            // to 25 when it reaches 101.
                            if (lines.Count > max * 4) lines.RemoveRange(0, lines.Count - max);
                        }
                        // The newest max lines, oldest first.
                        return lines.Skip(Math.Max(0, lines.Count - max)).ToArray();
                    }
                }
            }
            catch (Exception e) { return new[] { "(could not read the log: " + e.Message + ")" }; }
        }

        private static object Character(JObject a)
        {
            // The name must be valid and belong to a stored character, or an ArgumentException
            // ends the request.
            var name = NameArg(a, "name");
            var record = FindRecord(name);
            if (record == null) throw new ArgumentException("no such character");

            // The save file is at config/ValheimMMO/characters/<name in lower case>.bin.
            var path = Path.Combine(Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "characters"), record.Name.ToLowerInvariant() + ".bin");
            // FlushFileOf runs before the file is read below.
            CharacterServer.FlushFileOf(record.Name);

            object summary = null;
            object position = null;
            string summaryError = null;
            // Read errors go into summaryError, and the rest of the reply is still built.
            try
            {
                if (File.Exists(path))
                {
                    var data = CharacterData.FromBytes(File.ReadAllBytes(path));
                    var s = SaveSummary.Inspect(data.PlayerData);
                    summary = new { level = s.Level, xp = s.Xp, gold = s.Gold, @class = s.ClassId,
                                    items = s.Items, rareItems = s.RareItems, epicItems = s.EpicItems,
                                    maxHealth = Mathf.Round(s.MaxHealth) };
                    position = new { logout = data.HaveLogout ? new[] { Mathf.Round(data.Logout.x), Mathf.Round(data.Logout.y), Mathf.Round(data.Logout.z) } : null,
                                     firstSpawn = data.FirstSpawn };
                }
                else summaryError = "data file missing";
            }
            catch (Exception e) { summaryError = "could not read the save: " + e.Message; }

            // The professions, so staff tooling can confirm a restore took.
            object professions = null;
            // Parsed again from the file, separately from the summary, and any failure silently
            // leaves professions null.
            try
            {
                if (File.Exists(path))
                    professions = ProfessionsOf(SaveSummary.Inspect(CharacterData.FromBytes(File.ReadAllBytes(path)).PlayerData).Custom);
            }
            catch (Exception) { }

            // A rank index outside the guild's rank list gives a null rank rather than an
            // exception.
            var guild = ValheimMMO.Guilds.GuildServer.GuildOf(record.Name);
            var membership = guild?.Find(record.Name);
            // With no mail store, letters is null and mail is reported as null.
            var letters = ValheimMMO.Social.MailServer.Store?.Mails
                .Where(m => string.Equals(m.To, record.Name, StringComparison.OrdinalIgnoreCase)).ToList();

            // The live metrics row for the character, or null when it is offline.
            var online = Metrics.Players.FirstOrDefault(p => string.Equals(p.character, record.Name, StringComparison.OrdinalIgnoreCase));
            return new
            {
                name = record.Name, account = record.Account, @class = record.ClassId, level = record.Level,
                created = record.Created, lastPlayed = record.LastPlayed, strikes = record.Strikes, legacy = record.Legacy,
                banned = ZNet.instance != null && record.Account != null && ZNet.instance.Banned.Contains(record.Account),
                online, summary, position, summaryError, professions,
                showNameTags = false,
                guild = guild == null ? null : new { name = guild.Name, rank = membership != null && membership.Rank >= 0 && membership.Rank < guild.Ranks.Count ? guild.Ranks[membership.Rank] : null },
                mail = letters == null ? null : new { count = letters.Count, unread = letters.Count(m => !m.Read), gold = letters.Sum(m => m.Gold), items = letters.Sum(m => m.Items.Count) },
                siblings = CharactersOf(record.Account).Where(n => n != record.Name).ToArray()
            };
        }

        /// The professions out of a character's custom player data: each listed skill
        /// with its label and rank.
        private static object ProfessionsOf(Dictionary<string, string> custom)
        {
            // Returns the three profession groups from the custom data, or null when there is no
            // custom data.
            if (custom == null) return null;

            List<string> Names(string key)
            {
                // The value is a comma-separated list. Empty items are dropped, and a missing key
                // gives an empty list.
                return custom.TryGetValue(key, out var s)
                    ? s.Split(',').Where(x => x.Length > 0).ToList() : new List<string>();
            }

            // "Fishing" is stored under its own key but is a profession all the same.
            var primary = Names("ValheimMMO.Professions");
            // Fishing is added to the primary group whenever its own key exists.
            if (custom.ContainsKey("ValheimMMO.Fishing")) primary.Add("Fishing");

            object Entries(IEnumerable<string> names) => names.Select(n => new
            {
                skill = n,
                label = Crafting.Label(n),
                level = ProfessionRanks.SkillOf(custom, n)
            }).ToArray();

            return new
            {
                crafts = Entries(Names("ValheimMMO.Crafts")),
                primary = Entries(primary),
                secondary = Entries(Names("ValheimMMO.Secondary"))
            };
        }

        private static object AcTimeline(JObject a)
        {
            // Either a character name or an account id selects the timeline.
            var name = Str(a, "name", 32);
            // A name takes precedence and must pass NameArg. Without a name, the account must
            // match AccountId, or the request is refused.
            var account = Str(a, "account", 80);
            if (!string.IsNullOrEmpty(name)) name = NameArg(a, "name");
            else if (string.IsNullOrEmpty(account) || !AccountId.IsMatch(account))
                throw new ArgumentException("name or account is required");
            // limit defaults to 300 within 1..2000, days to 90 within 1..90, and window to 7
            // within 1..90.
            return AntiCheatTimeline.AdminTimeline(name, account,
                Clamp(Int(a, "limit", 300), 1, 2000),
                Clamp(Int(a, "days", 90), 1, 90),
                Clamp(Int(a, "window", 7), 1, 90));
        }

        private static object Mail(JObject a)
        {
            // Mail needs a loaded world. The recipient must be a stored character, not necessarily
            // online.
            if (!MailServer.Active) throw new InvalidOperationException("the mail server is not running (no world loaded)");

            var record = FindRecord(NameArg(a, "to"));
            if (record == null) throw new ArgumentException("no such character");

            var subject = Str(a, "subject", 64);
            // An empty or missing subject becomes "A gift".
            if (string.IsNullOrEmpty(subject)) subject = "A gift";
            var body = Str(a, "body", 1000, multiline: true);
            var gold = (long?)a["gold"] ?? 0;
            // gold must lie within 0..10,000,000, and a missing value means 0.
            if (gold < 0 || gold > 10000000) throw new ArgumentException("gold must be 0-10000000");

            var attachments = new List<StoredItem>();
            var items = a["items"] as JArray;
            if (items != null)
            {
                // The item count is checked before any item is built, so an oversized list fails
                // without creating anything.
                if (items.Count > MailServer.MaxItems) throw new ArgumentException($"at most {MailServer.MaxItems} items per mail");
                foreach (var token in items)
                {
                    var spec = token as JObject;
                    if (spec == null) throw new ArgumentException("bad item");
                    var prefab = Str(spec, "prefab", 64, required: true);
                    if (!PrefabName.IsMatch(prefab)) throw new ArgumentException("bad prefab name");
                    // stack defaults to 1 within 1..1000, and quality to 1 within 1..4.
                    var stack = Clamp(Int(spec, "stack", 1), 1, 1000);
                    var quality = Clamp(Int(spec, "quality", 1), 1, 4);
                    // The item is created with a stack of 1 and set to the requested stack only
                    // after the max-stack check.
                    var item = ItemCodec.NewItem(prefab, 1, quality);
                    if (item == null) throw new ArgumentException($"unknown item '{prefab}'");
                    // The maximum stack is floored at 1, so an item listing 0 still allows 1. For
                    // example, 200 of an item that stacks to 100 is refused.
                    if (stack > Math.Max(1, item.m_shared.m_maxStackSize)) throw new ArgumentException($"{prefab} stacks to {item.m_shared.m_maxStackSize}");
                    item.m_stack = stack;
                    // Packing and describing the item checks that it survives storage, and the
                    // describe error is passed back with the prefab name.
                    var stored = StoredItem.Describe(StoredItem.Pack(item), out var error);
                    if (stored == null) throw new ArgumentException($"{prefab}: {error}");
                    attachments.Add(stored);
                }
            }
            // A mail with no gold, no items and no body is refused.
            if (gold == 0 && attachments.Count == 0 && string.IsNullOrEmpty(body))
                throw new ArgumentException("nothing to send");

            // Sent under the configured sender name. Every attachment passed its checks before
            // anything was delivered.
            var mail = MailServer.Deliver(record.Name, _mailSender.Value, subject, body, gold, attachments, 0L, true);
            Plugin.Log.LogInfo($"Admin API: mail {mail.Id} to {record.Name}: {Economy.Format(gold)}, {attachments.Count} items");
            return new { id = mail.Id, to = record.Name, gold, items = attachments.Select(i => new { i.Prefab, i.Name, i.Stack, i.Quality }).ToArray() };
        }

        // -------------------------------------------------------------------- guilds --

        private static object GuildList()
        {
            // One row per guild: online is counted from the metrics player list, the leader is the
            // member of rank 0, and rows are ordered by member count, largest first.
            return GuildServer.All.Select(g => new
            {
                name = g.Name, created = g.Created, members = g.Members.Count,
                online = g.Members.Count(m => Metrics.Players.Any(p => string.Equals(p.character, m.Name, StringComparison.OrdinalIgnoreCase))),
                leader = g.Members.FirstOrDefault(m => m.Rank == 0)?.Name
            }).OrderByDescending(g => g.members).ToArray();
        }

        /// The guild rankings: one row per guild with member totals. Heavier than
        /// <see cref="GuildList"/> (it walks every member's character record), so these
        /// fields are kept out of the frequent polls.
        private static object GuildBoard()
        {
            // Only members with a stored, non-GM character whose account is not banned are
            // counted, and guilds left with no counted members are dropped.
            var banned = ZNet.instance != null ? new HashSet<string>(ZNet.instance.Banned) : new HashSet<string>();
            return GuildServer.All.Select(g =>
            {
                // Members with no stored character are skipped rather than failing the whole
                // board.
                var records = g.Members.Select(m => CharacterServer.ByName(m.Name)).Where(r => r != null && !r.Gm && (r.Account == null || !banned.Contains(r.Account))).ToList();
                // online also leaves out characters in streamer mode.
                return new
                {
                    name = g.Name, created = g.Created,
                    members = records.Count,
                    online = records.Count(r => Metrics.Players.Any(p => string.Equals(p.character, r.Name, StringComparison.OrdinalIgnoreCase)) && !StreamerMode.Is(r.Name)),
                    topLevel = records.Count > 0 ? records.Max(r => r.Level) : 0,
                    topLevelAvg = records.Count > 0 ? Math.Round(records.Average(r => r.Level), 1) : 0d,
                    achievements = records.Sum(r => r.AchievementPoints),
                    bossKills = records.Sum(r => r.BossKills),
                    dungeonClears = records.Sum(r => r.DungeonClears),
                    kills = records.Sum(r => r.Kills),
                    honor = records.Sum(r => PvpOf(r.Name)?.Lifetime ?? 0L),
                    played = records.Sum(r => r.PlayedSeconds),
                    hall = g.Hall != null && g.Hall.Has,
                    roomsBuilt = g.Hall?.Levels == null ? 0 : g.Hall.Levels.Values.Sum()
                };
            }).Where(g => g.members > 0).ToArray();
        }

        /// The settable knobs. Keys come from the bound config itself, so an option the plugin
        /// adds later shows up here without touching the web app. Every Jotunn-synced entry is
        /// listed and flagged true; the plain sections add their entries that are not synced.
        private static System.Collections.Generic.IEnumerable<KeyValuePair<ConfigEntryBase, bool>> EditableEntries()
        {
            // A lazy sequence, rebuilt on every call. Synced entries come first and are flagged
            // true, then [Server] entries that are not synced, flagged false.
            var synced = new HashSet<ConfigEntryBase>(ServerConfig.Entries);
            foreach (var pair in ServerConfig.Entries)
                yield return new KeyValuePair<ConfigEntryBase, bool>(pair, true);
            // The key list is copied first, so reading entries cannot change the collection while
            // it is walked.
            foreach (var def in _config.Keys.ToList())
            {
                if (!PlainSections.Contains(def.Section)) continue;
                var entry = _config[def];
                if (!synced.Contains(entry)) yield return new KeyValuePair<ConfigEntryBase, bool>(entry, false);
            }
        }

        /// <summary>
        /// Values and defaults are written through the TOML converter, in the same text form as in
        /// the .cfg file, and enums also list their names.
        /// </summary>
        private static object Describe(ConfigEntryBase e, bool synced) => new
        {
            section = e.Definition.Section,
            key = e.Definition.Key,
            type = e.SettingType.Name,
            value = TomlTypeConverter.ConvertToString(e.BoxedValue, e.SettingType),
            defaultValue = TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType),
            description = e.Description?.Description,
            acceptable = e.Description?.AcceptableValues?.ToDescriptionString(),
            options = e.SettingType.IsEnum ? e.SettingType.GetEnumNames() : null,
            synced,
            note = synced ? "live: sent to every connected client" : "server only: most take effect after a restart"
        };

        /// <summary>
        /// The full list of editable entries, described in the order EditableEntries yields them.
        /// </summary>
        private static object ConfigList() => EditableEntries().Select(kv => Describe(kv.Key, kv.Value)).ToArray();

        /// Opens the next zone (or exactly the requested number), saves the config and
        /// resyncs it to the clients.
        internal static object ZonesSet(JObject a)
        {
            // next opens one more zone. open sets an exact count. With neither, the target equals
            // the current count.
            var current = OpenZones.Count;
            var target = (bool?)a["next"] == true ? current + 1
                : a["open"] != null ? Int(a, "open", current) : current;
            // An unchanged count returns the current state without saving or resyncing.
            if (target == current) return OpenZones.State();
            // The count must lie within 1 to the number of defined zones. For example, with five
            // zones, open 6 is refused.
            if (target < 1 || target > World.Zones.All.Length)
                throw new ArgumentException($"open must be 1 to {World.Zones.All.Length}");

            // The entry is needed only for its file, for saving and resyncing. OpenZones.Set makes
            // the change.
            var entry = EditableEntries().FirstOrDefault(kv => kv.Key.Definition.Section == "Progression"
                                                               && kv.Key.Definition.Key == "OpenZones").Key;
            if (entry == null) throw new InvalidOperationException("[Progression] OpenZones is not bound");

            OpenZones.Set(target);
            entry.ConfigFile.Save();
            var synced = Resync(entry.ConfigFile);
            Plugin.Log.LogWarning($"Admin API: open zones {current} -> {OpenZones.Count}, level cap {OpenZones.LevelCap} ({synced})");
            return OpenZones.State();
        }

        /// <summary>
        /// Parses the text with the entry's own type converter, rejects non-finite numbers and
        /// values outside the declared range, then stores, saves and resyncs when synced.
        /// </summary>
        private static object ConfigSet(JObject a)
        {
            var section = Str(a, "section", 64, required: true);
            var key = Str(a, "key", 64, required: true);
            // A missing value is treated as an empty string and parsed like any other text.
            var text = Str(a, "value", 1000, multiline: true) ?? "";

            // With no match, FirstOrDefault returns a default pair whose Key is null, which the
            // next check turns into an error.
            var found = EditableEntries().FirstOrDefault(kv =>
                kv.Key.Definition.Section == section && kv.Key.Definition.Key == key);
            var entry = found.Key;
            if (entry == null) throw new ArgumentException($"no editable setting [{section}] {key}");

            object value;
            try { value = TomlTypeConverter.ConvertToValue(text, entry.SettingType); }
            catch (Exception) { throw new ArgumentException($"'{text}' is not a valid {entry.SettingType.Name}"); }
            // NaN and infinity parse as valid floats and doubles but are refused here.
            if (value is float f && (float.IsNaN(f) || float.IsInfinity(f))) throw new ArgumentException("not a finite number");
            if (value is double d && (double.IsNaN(d) || double.IsInfinity(d))) throw new ArgumentException("not a finite number");

            // Entries that declare acceptable values reject out-of-range input with the range in
            // the message, before anything is stored.
            if (entry.Description?.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(value))
                throw new ArgumentException("out of range: " + entry.Description.AcceptableValues.ToDescriptionString());

            // The previous value is taken before the change, for the log line and the reply.
            var previous = TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType);
            entry.BoxedValue = value;                 // clamps against the acceptable values
            entry.ConfigFile.Save();                  // writes the .cfg file

            // Only synced entries are pushed to clients. Server-only entries are only saved to the
            // file.
            var synced = found.Value ? Resync(entry.ConfigFile) : "not synced (server only)";

            // Read back after the change, so the reply shows what was actually stored.
            var now = TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType);
            Plugin.Log.LogInfo($"Admin API: [{section}] {key} {previous} -> {now} ({synced})");
            return new { section, key, previous, value = now, synced = found.Value, resync = synced };
        }

        /// Ships changed synced values to the connected clients through Jotunn's
        /// synchronization manager, or reloads the config file when that is not available.
        internal static string Resync(ConfigFile file)
        {
            // Tries Jotunn's synchronization method, found by name. If it is missing or throws,
            // the config file is reloaded instead.
            try
            {
                // whatzit is null when the method does not exist, and the code falls back to the
                // reload.
                var whatzit = AccessTools.Method(typeof(SynchronizationManager), "SynchronizeChangedConfig");
                if (whatzit != null)
                {
                    whatzit.Invoke(SynchronizationManager.Instance, null);
                    return "sent to clients";
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Admin API: Jotunn resync failed, reloading the config instead: {e.Message}");
            }
            // Reached when whatzit is null or the call threw.
            file.Reload();
            return "sent to clients (config reload)";
        }

        private static object SaveWorld()
        {
            // Saving needs a running world on the server side.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) throw new InvalidOperationException("no world running");
            // A second save request during a running save, or while SpreadSave is busy, is
            // answered as busy instead of starting another one.
            if (ZNet.instance.IsSaving() || SpreadSave.Busy) return new { started = false, busy = true };

            // Starts the save and returns at once. The status snapshot's saving and lastSaveAgo
            // fields show when it finishes.
            ZNet.instance.Save(false, false, false);
            Plugin.Log.LogInfo("Admin API: world save started");
            return new { started = true };
        }

        /// Three-way: nothing scheduled, counting down, or down to the final save.
        private static object ShutdownState()
        {
            // null when idle. During the final save, seconds is 0 and saving is true.
            if (_shutdownAt <= 0f && _quitAt <= 0f) return null;
            // at is the current Unix time plus the remaining countdown, so the web app can show a
            // wall-clock time.
            return new
            {
                seconds = _shutdownAt > 0f ? Mathf.Max(0f, Mathf.Round(_shutdownAt - Time.realtimeSinceStartup)) : 0f,
                at = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (long)Mathf.Max(0f, _shutdownAt - Time.realtimeSinceStartup),
                reason = _shutdownReason,
                restart = _restart,
                saving = _quitAt > 0f
            };
        }

        private static object ScheduleShutdown(JObject a)
        {
            // delay defaults to 900 seconds and is clamped to 0..86,400.
            var delay = Clamp(Int(a, "delaySeconds", 900), 0, 86400);
            _shutdownReason = Str(a, "reason", 200) ?? "";
            _restart = (bool?)a["restart"] == true;
            // A delay of 0 still waits one second, so the final phase runs from ShutdownTick and
            // not inside this request.
            _shutdownAt = Time.realtimeSinceStartup + Mathf.Max(1, delay);
            // A new schedule replaces any countdown or final phase already under way, and the
            // warnings start over.
            _quitAt = 0f;
            Warned.Clear();
            // Marks every threshold longer than the delay as already given, and one equal to it
            // when the delay is announced below. With 900, the 3600, 1800 and 900 thresholds are
            // marked, and 600 and below stay due.
            foreach (var s in WarnSeconds) if (s > delay || (delay > 10 && s == delay)) Warned.Add(s);   // skip warnings already past

            // Delays of 10 seconds or less get no announcement. With 5, every threshold is above
            // the delay and already marked, so players see only the final message.
            if (delay > 10) Announce(delay);
            Plugin.Log.LogWarning($"Admin API: {(_restart ? "restart" : "shutdown")} in {delay} s ({_shutdownReason})");
            return ShutdownState();
        }

        private static object CancelShutdown(string reason)
        {
            // Only a countdown can be cancelled. Once the final save phase has begun, the reply
            // reports saving and nothing changes.
            var had = _shutdownAt > 0f && _quitAt <= 0f;
            if (had)
            {
                _shutdownAt = 0f;
                if (ZRoutedRpc.instance != null)
                    Broadcast("The server " + (_restart ? "restart" : "shutdown") + " was cancelled." + (string.IsNullOrEmpty(reason) ? "" : " " + reason));
                Plugin.Log.LogInfo("Admin API: shutdown cancelled");
            }
            return new { cancelled = had, saving = _quitAt > 0f };
        }

        private static void Announce(int seconds)
        {
            if (ZRoutedRpc.instance == null) return;
            // Two minutes or more are shown in whole minutes by integer division, for example 150
            // gives "2 minutes". 60 to 119 gives "1 minute", and anything less is given in
            // seconds.
            var span = seconds >= 120 ? $"{seconds / 60} minutes"
                     : seconds >= 60 ? "1 minute"
                     : $"{seconds} seconds";
            Broadcast($"Server {(_restart ? "restart" : "shutdown")} in {span}." + (string.IsNullOrEmpty(_shutdownReason) ? "" : " " + _shutdownReason));
        }

        private static void ShutdownTick()
        {
            var now = Time.realtimeSinceStartup;

            // The final phase runs first: wait until _quitAt, then quit with the exit code for
            // restart or shutdown.
            if (_quitAt > 0f)
            {
                if (now < _quitAt) return;
                // Cleared before quitting, so a later frame cannot call Quit a second time.
                _quitAt = 0f;
                Plugin.Log.LogWarning($"Admin API: quitting ({ShutdownReasonText()}); Valheim saves the world on quit");
                // Exit code 75 requests a restart; a plain shutdown exits with 0 and stays down.
                Application.Quit(_restart ? RestartExitCode : 0);
                return;
            }

            // No countdown is scheduled.
            if (_shutdownAt <= 0f) return;
            // Rounded up, so with 0.3 s left this is 1 and the final phase waits until the time
            // has fully passed.
            var left = Mathf.CeilToInt(_shutdownAt - now);
            foreach (var s in WarnSeconds)
            {
                // With a delay of 900, when left first reaches 600, 600 is announced and it and
                // every larger threshold are marked, so the next announcement is at 300.
                if (left <= s && !Warned.Contains(s))
                {
                    foreach (var w in WarnSeconds) if (w >= s) Warned.Add(w);   // one announcement, not one per frame
                    Announce(s);
                    break;
                }
            }
            if (left > 0) return;

            // The countdown ends: broadcast, request the character saves, and quit five seconds
            // later.
            _shutdownAt = 0f;
            if (ZRoutedRpc.instance != null)
                Broadcast("The server is " + (_restart ? "restarting" : "shutting down") + " now.");

            CharacterServer.RequestSaves();
            // Five seconds between the save requests and the quit.
            _quitAt = now + 5f;
        }

        private static string ShutdownReasonText() => _restart ? "restart, exit code " + RestartExitCode : "shutdown";

        // -------------------------------------------------------------------- VIP accounts --

        private static string VipAccount(JObject a)
        {
            // An account given directly is passed on as given. Otherwise the required character
            // name is resolved to its stored account.
            var account = Str(a, "account", 64);
            if (!string.IsNullOrEmpty(account)) return account;
            var name = Str(a, "name", 32, required: true);
            var record = CharacterServer.ByName(name);
            if (record?.Account == null) throw new ArgumentException($"no character '{name}'");
            return record.Account;
        }

        /// <summary>
        /// Serializes a VIP entry, or gives null when there is none.
        /// </summary>
        private static object VipEntry(ValheimMMO.Territory.VipList.Entry e) => e == null ? null : new
        {
            account = e.Account, note = e.Note, extraWards = e.ExtraWards, extraPortals = e.ExtraPortals,
            expires = e.Expires
        };

        /// <summary>
        /// An entry is active when Expires is 0, meaning no expiry, or lies after the current Unix
        /// time.
        /// </summary>
        private static object VipList() => ValheimMMO.Territory.VipList.All.Select(e => new
        {
            account = e.Account, note = e.Note, extraWards = e.ExtraWards, extraPortals = e.ExtraPortals,
            expires = e.Expires, active = e.Expires == 0 || e.Expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            characters = CharacterServer.All.Where(r => r.Account == e.Account).Select(r => r.Name).ToArray()
        }).ToArray();

        private static object VipSet(JObject a)
        {
            // The entry is built from scratch, so fields not sent fall back to their defaults and
            // replace the old values.
            var account = VipAccount(a);
            var entry = new ValheimMMO.Territory.VipList.Entry
            {
                Account = account,
                Note = Str(a, "note", 80) ?? "",
                ExtraWards = Clamp(Int(a, "extraWards", 0), 0, 100),
                ExtraPortals = Clamp(Int(a, "extraPortals", 0), 0, 100),
                Expires = a["expires"] != null && a["expires"].Type != JTokenType.Null ? Math.Max(0, (long)a["expires"]) : 0
            };
            // Cosmetics change only when an array is sent. Each id must exist in the catalog, is
            // stored as the catalog's Id, and duplicates are dropped. An unknown id throws before
            // Set, so nothing is saved.
            if (a["cosmetics"] is JArray cosmetics)
            {
                entry.Cosmetics = new List<string>();
                foreach (var token in cosmetics)
                {
                    var definition = CosmeticCatalog.Get((string)token)
                        ?? throw new ArgumentException($"no cosmetic '{(string)token}'");
                    if (!entry.Cosmetics.Contains(definition.Id)) entry.Cosmetics.Add(definition.Id);
                }
            }
            ValheimMMO.Territory.VipList.Set(entry);
            Plugin.Log.LogInfo($"Admin API: VIP {account} +{entry.ExtraWards} wards +{entry.ExtraPortals} portals ({entry.Note})");
            return TerritoryOf(account);
        }

        /// The coordinated erasure of one account across every store, inside one erasing scope.
        private static object EraseAccount(JObject a)
        {
            // The erasing scope is disposed even when the erase throws.
            using (AtomicFile.Erasing())
                return EraseAccountCore(a);
        }

        private static object EraseAccountCore(JObject a)
        {
            // Needs a running world. The account must be a SteamID64, and by is required for the
            // audit.
            if (ZNet.instance == null) throw new InvalidOperationException("no world running");
            var account = Str(a, "account", 80, required: true);
            if (!RealmAccess.SteamId.IsMatch(account)) throw new ArgumentException("account must be a SteamID64");
            var by = Str(a, "by", 64, required: true);

            // Refuse while the account is in the world: its sessions are kicked now and the
            // erase has to be asked for again once they are gone.
            var kicked = new List<string>();
            // Online sessions of the account are kicked, and the erase is refused for now. The
            // client asks again once they are gone.
            foreach (var peer in ZNet.instance.GetPeers().Where(p => HostOf(p) == account).ToList())
            {
                kicked.Add(peer.m_playerName);
                CharacterServer.Kick(peer.m_uid, "account deleted", false);
            }
            if (kicked.Count > 0)
                return new { account, refused = true, reason = "online: sent out, ask again in a moment" };

            // The character store goes first. If it refuses, no other store is touched.
            var error = CharacterServer.EraseAccount(account, out var removed);
            if (error != null) return new { account, refused = true, reason = error };

            // The other stores are then cleared, some by account and some by the removed character
            // names.
            var wasVip = ValheimMMO.Territory.VipList.Remove(account);
            CosmeticsServer.ForgetAccount(account, removed);
            AccountProgress.ForgetAccount(account);
            PetServer.ForgetAccount(account, removed);
            Mounts.MountServer.ForgetAccount(account, removed);
            Sailing.SailingServer.ForgetAccount(removed);
            Cosmetics.TransmogServer.ForgetAccount(account);
            WardOwners.ForgetAccount(account);
            var wasBanned = RealmAccess.Forget(account, by);
            var bugs = BugReports.EraseAccount(account);
            PlayerEvents.EraseAccount(account);
            // history adds up the records removed from the three audit and incident logs.
            var history = AntiCheatTimeline.EraseAccount(account);
            history += ItemAudit.EraseAccount(account);
            history += AntiCheatIncidents.EraseAccount(account);
            // The audit entry is written after every store has been cleared, with the totals.
            RealmAccess.Audit(by, "erase", new { account, characters = removed.Count, vip = wasVip, banned = wasBanned, bugs, history });
            Plugin.Log.LogWarning($"Admin API: {by} erased account {account} ({removed.Count} characters)");
            return new { account, refused = false, characters = removed.ToArray(), vip = wasVip, banned = wasBanned, history };
        }

        /// <summary>
        /// Wards and portals used and allowed for the account, plus its VIP entry, which is null
        /// when there is none.
        /// </summary>
        private static object TerritoryOf(string account) => new
        {
            account,
            usedWards = TerritoryServer.Owned(account, true), allowedWards = TerritoryServer.LimitFor(account, true),
            usedPortals = TerritoryServer.Owned(account, false), allowedPortals = TerritoryServer.LimitFor(account, false),
            vip = VipEntry(ValheimMMO.Territory.VipList.For(account))
        };

        // -------------------------------------------------------------------- JSON helpers --

        private static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;

        private static int Int(JObject a, string key, int fallback)
        {
            var token = a[key];
            // A missing or null key gives the fallback.
            if (token == null || token.Type == JTokenType.Null) return fallback;
            // Only JSON integers are accepted. For example, 3.0 or "3" throws.
            if (token.Type != JTokenType.Integer) throw new ArgumentException($"{key} must be a whole number");
            var n = (long)token;
            // Values outside the int range saturate. For example, 5,000,000,000 becomes
            // int.MaxValue, and the callers' Clamp then limits it.
            return n >= int.MinValue && n <= int.MaxValue ? (int)n : (n < 0 ? int.MinValue : int.MaxValue);
        }

        private static float Float(JObject a, string key, float min, float max)
        {
            var token = a[key];
            // Missing values are refused as well, so callers with optional numbers check for the
            // key first. An integer is accepted as a float.
            if (token == null || (token.Type != JTokenType.Integer && token.Type != JTokenType.Float)) throw new ArgumentException($"{key} must be a number");
            var v = (float)token;
            // NaN fails the check explicitly, since it compares false against both bounds.
            if (float.IsNaN(v) || v < min || v > max) throw new ArgumentException($"{key} must be {min}..{max}");
            return v;
        }

        /// Trimmed, length-capped, control characters removed.
        private static string Str(JObject a, string key, int max, bool required = false, bool multiline = false)
        {
            var token = a[key];
            // Missing or null gives null, unless the argument is required.
            if (token == null || token.Type == JTokenType.Null)
            {
                if (required) throw new ArgumentException($"{key} is required");
                return null;
            }
            if (token.Type != JTokenType.String) throw new ArgumentException($"{key} must be a string");

            var raw = (string)token;
            var sb = new StringBuilder(raw.Length);
            foreach (var c in raw)
                if (!char.IsControl(c) || (multiline && c == '\n')) sb.Append(c);
            // Trimming happens after cleaning, so leading and trailing newlines also go. For
            // example, "  Bob\t " becomes "Bob".
            raw = sb.ToString().Trim();

            // The cap applies to the cleaned, trimmed text, not to the raw input.
            if (raw.Length > max) throw new ArgumentException($"{key} is longer than {max} characters");
            // A required value that is empty after cleaning is refused the same way as a missing
            // one.
            if (required && raw.Length == 0) throw new ArgumentException($"{key} is required");
            return raw;
        }
    }
}
