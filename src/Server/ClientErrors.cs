using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Server
{
    // Errors the game logs that involve this mod are sent to the realm, once the player has said
    // yes. The failure is almost always client side, and the game's log is per machine.
    //
    // Opt in, off till asked once. The exception type, the message, the stack, the versions, the
    // system type and the biome are the lot: no name, no account, no IP number, no position.
    // Everything sent is scrubbed first and again on the server.
    //
    // A reentrancy flag keeps the log handler from feeding on itself, and caps per session, per
    // minute and per sender keep one bad update from flooding the file.
    public static class ClientErrors
    {
        /// <summary>
        /// Every machine registers and invokes the report by this name, so client and server must
        /// agree on it.
        /// </summary>
        public const string ReportRpc = "ValheimMMO_ClientError";
        public const int MaxPerSession = 20;
        public const int BurstPerMinute = 5;
        public const int MaxMessage = 500;
        public const int MaxStack = 4000;
        public const int MaxEntries = 300;
        /// <summary>
        /// Compared with ApproxBytes, an estimate, not with the serialized length.
        /// </summary>
        public const int MaxFileBytes = 1_572_864; // 1.5 MB
        public const int MaxPayload = 12000;
        public const int PerSenderPerHour = 40;
        static ConfigEntry<bool> _send, _asked, _collect;

        private const float AskAfter = 20f;
        static bool _askedThisSession;
        static float _inWorldSince = -1f;

        public static void Bind(ConfigFile config)
        {
            _send    = config.Bind("Errors", "Send", false,
                "Send an automatic report to the realm when the game logs an error from this mod " +
                "(exception type, message, stack trace, versions, OS; no name, account, address or position). " +
                "Asked once at the first start; nothing is sent before the answer");
            // The question is asked once and the answer is remembered: set by the game itself when the
            // player answers.
            _asked   = config.Bind("Errors", "Asked", false,
                "The player has been asked about [Errors] Send (set by the game when the question has been answered; reports are never sent before)");
            // Unlike Send and Asked, this is bound through ServerConfig. Collecting counts an
            // unbound entry as on.
            _collect = ServerConfig.Bind(config, "Errors", "Collect", true,
                "Collect the error reports clients send (client_errors.json; the Errors tab of the admin web UI)");
        }

        /// <summary>
        /// FromServer is ignored by JSON, so a client's payload can never set it. Only DrainServer
        /// does.
        /// </summary>
        public class Report { public long At; public string Sid = "", Type = "", Message = "", Stack = "", Mod = "", Game = "", Os = "", Unity = "", Scene = ""; [JsonIgnore] public bool FromServer; }

        #region Client

        private sealed class Raw { public string Condition, Stack; public bool IsException; }

        /// <summary>
        /// Written from the log thread, hence concurrent. The other collections are used from Tick.
        /// </summary>
        static readonly ConcurrentQueue<Raw> Incoming = new ConcurrentQueue<Raw>();
        static readonly Queue<string> Outgoing = new Queue<string>();
        static readonly HashSet<string> Seen = new HashSet<string>();
        static readonly List<float> SentAt = new List<float>();
        /// <summary>
        /// Twelve hex digits per process. Accept keeps only hex digits and cuts to twelve.
        /// </summary>
        static readonly string SessionId = Guid.NewGuid().ToString("N").Substring(0, 12);
        /// <summary>
        /// Per thread, so a handler running on one thread does not silence logging on another.
        /// </summary>
        [ThreadStatic]
        static bool _inHandler;
        static bool _installed;
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// A namespace prefix counts only at a line start, with optional "at ". Mentions inside
        /// message text do not.
        /// </summary>
        static readonly Regex FrameMethod = new Regex(@"(^|\n)\s*(at\s+)?(ValheimMMO|Jotunn)\.", RegexOptions.CultureInvariant);
        /// <summary>
        /// Only the user folder is replaced, so "C:\Users\someone\AppData" becomes "~\AppData".
        /// </summary>
        static readonly Regex WinBack = new Regex(@"[A-Za-z]:\\+Users\\+[^\\\r\n""'<>|:*?]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Runs before MacUsers so the drive letter goes too. MacUsers alone would leave "C:~".
        /// </summary>
        static readonly Regex WinFwd = new Regex(@"[A-Za-z]:/+Users/+[^/\r\n""'<>|:*?]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex Home = new Regex(@"/home/[^/\r\n""'<>|:*?]+", RegexOptions.CultureInvariant);
        static readonly Regex MacUsers = new Regex(@"/Users/[^/\r\n""'<>|:*?]+", RegexOptions.CultureInvariant);
        /// <summary>
        /// Steam ids are 17 digits: this 7-digit prefix plus 10 more.
        /// </summary>
        static readonly Regex SteamId = new Regex(@"\b7656119\d{10}\b", RegexOptions.CultureInvariant);
        static readonly Regex EndPoint = new Regex(@"\b\d{1,3}(?:\.\d{1,3}){3}:\d{2,5}\b", RegexOptions.CultureInvariant);

        public static int Queued, Sent, Dropped, Duplicates, Foreign, Rejected;
        public static int MaxPerSessionOverride, BurstOverride;            // Test.ErrorCap, warning only
        public static bool Collecting { get { return _collect == null || _collect.Value; } }

        // The player's answer. ServerConfig is never used for consent: this is the client's own choice only.
        public static bool ConsentGiven() { return _send != null && _asked != null && _asked.Value && _send.Value; }

        public static bool SendOn { get { return _send != null && _asked != null && _asked.Value && _send.Value; } }

        // The menu writes these instead of the raw entries, so the question (whether reporting was
        // ever offered) is remembered even when the answer is "off".
        public static void SetSend(bool on)
        {
            // Nothing to set before the file's bindings exist (the standalone web UI has no Bind call).
            if (_send == null || _asked == null) return;
            // Asked is set with either answer, so the question is never repeated once answered.
            _send.Value = on; _asked.Value = true;
            // Turning consent off discards reports that were waiting for it: they must not be
            // sent later under consent given afterwards.
            if (!on) { Outgoing.Clear(); while (Incoming.TryDequeue(out _)) { } }
        }

        // Asked once, after some time in the world, while no menu or dialog is open; never under
        // test automation.
        private static void AskTick()
        {
            if (_askedThisSession || _asked == null || _asked.Value) return;
            if (ValheimMMO.Automation.TestBridge.Enabled) return;
            // Leaving the world resets the timer, so the twenty seconds must be continuous.
            if (Player.m_localPlayer == null) { _inWorldSince = -1f; return; }
            // The first frame in the world only starts the timer.
            if (_inWorldSince < 0f) { _inWorldSince = Time.time; return; }
            if (Time.time - _inWorldSince < AskAfter) return;
            if (Menu.IsVisible() || InventoryGui.IsVisible() || ValheimMMO.UI.ConfirmDialog.IsOpen) return;
            // Set before showing, so a dialog closed without an answer is not shown again this
            // session. Asked stays false, so the next session asks again.
            _askedThisSession = true;
            ValheimMMO.UI.ConfirmDialog.Show("Send error reports?",
                "When the game hits an error in ValheimMMO, it can send the error text, the game and mod " +
                "versions and your system type to the developers. No account, no names, no positions. You " +
                "can change this any time in Settings, ValheimMMO, Privacy.",
                "Yes, send", () => SetSend(true), false, "No thanks", () => SetSend(false));
        }

        // Log lines may arrive on any thread; here they are only queued, and Tick handles them.
        public static void Install()
        {
            // Subscribing twice would queue every line twice.
            if (_installed) return;
            _installed = true;
            Application.logMessageReceivedThreaded += OnLog;
        }

        private static void OnLog(string condition, string stackTrace, LogType type)
        {
            // Logging done while enqueuing would otherwise re-enter here.
            if (_inHandler) return;
            if (type != LogType.Exception)
            {
                // An Error counts only when its text mentions "Exception", as when a caught
                // exception is logged.
                if (type != LogType.Error || condition == null || condition.IndexOf("Exception", StringComparison.Ordinal) < 0) return;
            }
            if (!Involves(stackTrace))
            {
                // Interlocked because this runs on whatever thread logged.
                if (type == LogType.Exception) Interlocked.Increment(ref Foreign); // exceptions from other mods: a count, nothing sent
                return;
            }
            _inHandler = true;
            // The queue holds at most 50. Lines past that are dropped without a count. Each frame
            // takes ten.
            try { if (Incoming.Count < 50) Incoming.Enqueue(new Raw { Condition = condition ?? "", Stack = stackTrace ?? "", IsException = type == LogType.Exception }); }
            finally { _inHandler = false; }
        }

        // True when a frame of the stack, its source position cut off, lies in this mod's or
        // Jotunn's code. A throw from other code sends nothing.
        public static bool Involves(string stack)
        {
            if (string.IsNullOrEmpty(stack)) return false;
            foreach (var raw in stack.Split('\n'))
            {
                var line = raw;
                var at = line.IndexOf(" (at ", StringComparison.Ordinal);
                // A source path that contains "ValheimMMO" must not count as our frame.
                if (at >= 0) line = line.Substring(0, at);
                if (FrameMethod.IsMatch(line)) return true;
            }
            return false;
        }

        // User folders, Steam ids and endpoints are replaced by neutral markers.
        public static string Scrub(string s)
        {
            // Null comes back as "".
            if (string.IsNullOrEmpty(s)) return s ?? "";
            s = WinBack.Replace(s, "~"); s = WinFwd.Replace(s, "~"); s = Home.Replace(s, "~");
            s = MacUsers.Replace(s, "~");
            s = SteamId.Replace(s, "<id>");
            s = EndPoint.Replace(s, "<ip>");
            return s;
        }

        private static string Cut(string s, int max) { return s == null ? "" : (s.Length <= max ? s : s.Substring(0, max)); }

        // Stable across sessions: exception type plus the stack with line numbers, column numbers
        // and addresses removed, so a hook that failed the same way a day apart is one report.
        // What the client computes as the grouping key, and what the server recomputes: a limited
        // client must not be able to group its own reports under another entry's row.
        public static string HashOf(string type, string stack)
        {
            // " (at " is where a frame's source position is appended, " [0x" where a method's address,
            // " in <" where the compiled-method marker; all three vary between builds of the same code.
            var pick = new StringBuilder(type ?? "");
            // Only the first five non-empty frames count, so differences deeper in the stack keep
            // the same id.
            int taken = 0;
            foreach (var raw in (stack ?? "").Split('\n'))
            {
                var line = raw.Trim();
                var at = line.IndexOf(" (at ", StringComparison.Ordinal);
                if (at >= 0) line = line.Substring(0, at);
                var adr = line.IndexOf(" [0x", StringComparison.Ordinal);
                if (adr >= 0) line = line.Substring(0, adr);
                var m = line.IndexOf(" in <", StringComparison.Ordinal);
                if (m >= 0) line = line.Substring(0, m);
                if (line.Length == 0) continue;
                pick.Append('\n').Append(line);
                if (++taken >= 5) break;
            }
            // Six bytes give twelve hex characters. This is a grouping key only.
            using (var sha = SHA1.Create())
            return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(pick.ToString())).Take(6).Select(b => b.ToString("x2")));
        }

        static void SplitCondition(string condition, out string type, out string message)
        {
            // "NullReferenceException: Object reference..." gives that type and the rest as
            // message. Without a plausible type name before a colon, the type is "Exception" and
            // the whole condition is the message.
            var first = condition.Split('\n')[0];
            var colon = first.IndexOf(':');
            var t = colon > 0 ? first.Substring(0, colon).Trim() : "";
            if (t.Length == 0 || t.Length > 120 || !Regex.IsMatch(t, @"^[\w.`+<>\[\]]+$")) { type = "Exception"; message = condition; }
            else { type = t; message = condition.Substring(colon + 1).Trim(); }
        }

        // Where the player is, as a game enum name for the server's list. Never a position.
        static string Biome()
        {
            try
            {
                var p = Player.m_localPlayer;
                if (p != null) { return Heightmap.FindBiome(p.transform.position).ToString(); }
                return UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            }
            catch { return ""; }
        }

        // The player's own names are replaced by a neutral word.
        static string Own(string s)
        {
            try
            {
                // Names shorter than three characters are skipped, since replacing them would
                // mangle ordinary text.
                var names = new[] { Player.m_localPlayer?.GetPlayerName(), Game.instance?.GetPlayerProfile()?.GetName() };
                foreach (var n in names)
                    if (!string.IsNullOrEmpty(n) && n.Length >= 3)
                        s = Regex.Replace(s, Regex.Escape(n), "<player>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            catch { }
            return s;
        }

        static void Drain()
        {
            // At most ten per frame, so a burst of errors spreads over frames.
            for (int i = 0; i < 10 && Incoming.TryDequeue(out var raw); i++)
            {
                try { Submit(raw.Condition, raw.Stack); }
                catch (Exception e) { Plugin.Log.LogDebug("Client errors: " + e.Message); }
            }
        }

        public static bool Submit(string condition, string stack)
        {
            // Checked again because Submit is public and consent can change after queueing.
            if (!ConsentGiven() || !Involves(stack)) return false;
            SplitCondition(condition, out var type, out var message);
            // At most thirty non-empty lines, carriage returns removed. The id below is taken from
            // this cleaned text.
            var cleanStack = string.Join("\n", Scrub(Own(stack)).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).Take(30));
            var hash = HashOf(type, cleanStack);
            // Checked before the caps, so repeats of a known error never use up the burst.
            if (Seen.Contains(hash)) { Duplicates++; return false; }

            float now = Time.realtimeSinceStartup;
            SentAt.RemoveAll(t => now - t > 60f);
            // Three caps: sent plus waiting per session, reports in the last minute, and at most
            // five waiting. An override applies only when above zero. A dropped report is not
            // added to Seen, so the same error can get through later.
            if (Sent + Outgoing.Count >= (MaxPerSessionOverride > 0 ? MaxPerSessionOverride : MaxPerSession) || SentAt.Count >= (BurstOverride > 0 ? BurstOverride : BurstPerMinute) || Outgoing.Count >= BurstPerMinute) { Dropped++; return false; }

            Seen.Add(hash); SentAt.Add(now);
            var r = new Report
            {
                Sid = SessionId,
                Type = Cut(Scrub(Own(type)), 120),
                Message = Cut(Scrub(Own(message)), MaxMessage),
                Stack = Cut(cleanStack, MaxStack),
                Mod = "0.39.9",
                Game = Version.GetVersionString(false),
                Os = Cut(Scrub(SystemInfo.operatingSystem), 100),
                Unity = Application.unityVersion,
                Scene = Cut(Biome(), PerSenderPerHour),
                At = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };
            Outgoing.Enqueue(JsonConvert.SerializeObject(r));
            Queued++;
            return true;
        }

        public static void ResetClient()
        {
            Seen.Clear(); SentAt.Clear(); Outgoing.Clear();
            // Foreign and Rejected are kept.
            Duplicates = Sent = Dropped = Queued = 0;
            MaxPerSessionOverride = BurstOverride = 0;
            while (Incoming.TryDequeue(out _)) { }
        }

        public static object ClientState() { return new { Sid = SessionId, Queued, Sent, Dropped, Duplicates, Foreign, Pending = Outgoing.Count, Distinct = Seen.Count }; }

        #endregion

        #region Server

        public static void Tick()
        {
            // Cleared so the handler is registered again on the next instance after a reconnect.
            if (ZRoutedRpc.instance == null || ZNet.instance == null) { _registeredOn = null; return; }
            if (_registeredOn != ZRoutedRpc.instance)
            {
                // Registered on every machine, acted on by the server only.
                _registeredOn = ZRoutedRpc.instance;
                // IsServer is checked at call time, since a machine's role can differ per
                // connection.
                _registeredOn.Register<string>(ReportRpc, (sender, json) => { if (ZNet.instance != null && ZNet.instance.IsServer()) RPC_Report(sender, json); });
            }
            // A dedicated server has no player to ask. It files its own log's errors directly.
            if (ZNet.instance.IsDedicated()) DrainServer();
            else
            {
                AskTick();
                Drain();
                // One outgoing report per frame.
                if (Outgoing.Count > 0 && ConsentGiven()) { ZRoutedRpc.instance.InvokeRoutedRPC(ReportRpc, Outgoing.Dequeue()); Sent++; }
            }
            // Saved at most every thirty seconds.
            if (_dirty && Time.realtimeSinceStartup >= _nextSave) SaveAsync();
        }

        // What the game already has in its own log: drained like a client's reports, scrubbed, and
        // accepted only with our stack. Other mods' exceptions are where the game prints them.
        private static void DrainServer()
        {
            for (int i = 0; i < 10 && Incoming.TryDequeue(out var raw); i++)
            {
                try
                {
                    if (!Collecting || !Involves(raw.Stack)) continue;
                    SplitCondition(raw.Condition, out var type, out var message);
                    var stack = string.Join("\n", Scrub(raw.Stack).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).Take(30));
                    // No session id, so these raise Count and ServerCount but never Reporters.
                    Accept(new Report { Sid = "", Type = type, Message = message, Stack = stack,
                        Mod = "0.39.9", Game = Version.GetVersionString(false), Os = SystemInfo.operatingSystem,
                        Unity = Application.unityVersion, Scene = "server", At = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), FromServer = true });
                }
                catch (Exception e) { Plugin.Log.LogDebug("Server errors: " + e.Message); }
            }
        }

        public class Entry
        {
            public string Id = "", Type = "", Message = "", Stack = "", Scene = "", Game = "", Os = "", Unity = "";
            public long FirstSeen, LastSeen;
            /// <summary>
            /// Count is every report, Reporters distinct sessions, ServerCount those from the
            /// server's own log.
            /// </summary>
            public int Count, Reporters, ServerCount;
            public Dictionary<string, int> Versions = new Dictionary<string, int>();
            public List<string> Sessions = new List<string>();
        }

        static List<Entry> _entries;
        static readonly Dictionary<long, List<float>> PerSender = new Dictionary<long, List<float>>();
        static readonly object FileLock = new object();

        public static string FilePath
            { get { return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), "client_errors.json"); } }

        private static void Load()
        {
            if (_entries != null) return;
            // An unreadable file starts an empty list. The next save writes over it.
            try { _entries = AtomicFile.Load(FilePath, "ClientErrors", s => JsonConvert.DeserializeObject<List<Entry>>(s)) ?? new List<Entry>(); }
            catch (Exception e) { Plugin.Log.LogWarning("Client errors: could not read the file: " + e.Message); _entries = new List<Entry>(); }
        }

        private static void RPC_Report(long sender, string json)
        {
            // The size is checked before anything is deserialized.
            if (!Collecting || string.IsNullOrEmpty(json) || json.Length > MaxPayload) { Rejected++; return; }
            float now = Time.realtimeSinceStartup;
            if (!PerSender.TryGetValue(sender, out var times)) PerSender[sender] = times = new List<float>();
            times.RemoveAll(t => now - t > 3600f);
            // Forty accepted reports per sender per sliding hour. Rejected ones are not counted
            // against it.
            if (times.Count >= PerSenderPerHour) { Rejected++; return; }
            Report r;
            try { r = JsonConvert.DeserializeObject<Report>(json); } catch { Rejected++; return; }
            if (r == null || !Accept(r)) { Rejected++; return; }
            times.Add(now);
        }

        public static bool Accept(Report r)
        {
            // A client's report is held to the same rule as local ones, judged on its stack as
            // received.
            if (!Involves(r.Stack ?? "")) return false;
            Load();
            var type = Cut(Scrub(r.Type), 120);
            var message = Cut(Scrub(r.Message), MaxMessage);
            var stack = Cut(Scrub(r.Stack), MaxStack);
            // The id is recomputed from the server's own scrub, never taken from the sender.
            var id = HashOf(type, stack);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var e = _entries.FirstOrDefault(x => x.Id == id);
            // The first report's text is kept. Later ones only update counters and details.
            if (e == null) { e = new Entry { Id = id, Type = type, Message = message, Stack = stack, FirstSeen = now }; _entries.Add(e); }
            e.LastSeen = now; e.Count++;
            if (r.FromServer) e.ServerCount++;
            // A session id is twelve hex digits from the client; clamped here too, and one entry
            // keeps at most two hundred of them.
            var sid = Cut(Regex.Replace(r.Sid ?? "", "[^0-9a-f]", ""), 12);
            if (sid.Length > 0 && !e.Sessions.Contains(sid))
            {
                if (e.Sessions.Count < 200) e.Sessions.Add(sid); // The count below is the unlimited one; the rendered list is capped.
                e.Reporters++;
            }
            // These details come from the most recent report.
            e.Scene = Cut(Scrub(r.Scene), PerSenderPerHour); e.Game = Cut(Scrub(r.Game), PerSenderPerHour);
            e.Os = Cut(Scrub(r.Os), 100); e.Unity = Cut(Scrub(r.Unity), 30);
            var ver = Cut(Scrub(r.Mod), 20);
            // At most eight distinct versions per entry. Versions already listed keep counting.
            if (ver.Length > 0) { if (e.Versions.ContainsKey(ver) || e.Versions.Count < 8) { e.Versions.TryGetValue(ver, out var c); e.Versions[ver] = c + 1; } }
            Trim();
            _dirty = true;
            return true;
        }

        /// <summary>
        /// Eviction removes the lowest Count first, then the oldest LastSeen. The size loop removes
        /// at most fifty per call and always keeps one entry.
        /// </summary>
        private static void Trim()
        {
            while (_entries.Count > MaxEntries) _entries.Remove(_entries.OrderBy(x => x.Count).ThenBy(x => x.LastSeen).First());
            // The file is kept under MaxFileBytes even when every entry is a big one.
            for (int i = 0; i < 50 && _entries.Count > 1 && ApproxBytes() > MaxFileBytes; i++)
                _entries.Remove(_entries.OrderBy(x => x.Count).ThenBy(x => x.LastSeen).First());
        }

        /// <summary>
        /// An entry with a 4000-character stack, a 500-character message, a 50-character type and
        /// 200 sessions estimates 400+4000+500+50+3200 = 8150 bytes. Three hundred of those exceed
        /// MaxFileBytes, so the size loop trims.
        /// </summary>
        private static long ApproxBytes() { return _entries.Sum(x => 400L + x.Type.Length + x.Message.Length + x.Stack.Length + x.Sessions.Count * 16); }

        // Set when a report is accepted; Tick saves at most every thirty seconds.
        private static bool _dirty;
        private static float _nextSave;

        private static void SaveAsync()
        {
            if (_entries == null) return;
            // Cleared before writing, so a report accepted meanwhile marks the list dirty again.
            _dirty = false; _nextSave = Time.realtimeSinceStartup + 30f;
            // Serialized on the main thread so the list cannot change under the writer.
            var json = JsonConvert.SerializeObject(_entries);
            var path = FilePath;
            // Serialized on the main thread, written in the background.
            Task.Run(() =>
            {
                // FileLock keeps this write and FlushNow from overlapping.
                try { lock (FileLock) { Directory.CreateDirectory(Path.GetDirectoryName(path)); AtomicFile.WriteAllText(path, json); } }
                catch (Exception e) { Plugin.Log.LogWarning("Client errors: could not save: " + e.Message); }
            });
        }

        public static void FlushNow()
        {
            if (_entries == null) return;
            // Synchronous on the calling thread, waiting for any background write that holds the
            // lock.
            lock (FileLock) { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)); AtomicFile.WriteAllText(FilePath, JsonConvert.SerializeObject(_entries)); }
            _dirty = false;
        }

        public static object List(int limit, string sort)
        {
            Load();
            var ordered = sort == "recent" ? _entries.OrderByDescending(x => x.LastSeen) : _entries.OrderByDescending(x => x.Count).ThenByDescending(x => x.LastSeen);
            // The limit is clamped to 1..MaxEntries.
            return new { Collecting, Count = _entries.Count, Total = _entries.Sum(x => x.Count), Rejected,
                Entries = ordered.Take(Mathf.Clamp(limit, 1, MaxEntries)).Select(x => new { x.Id, x.Type, x.Message, x.Stack, x.FirstSeen, x.LastSeen, x.Count, x.Reporters, x.Versions, x.Scene, x.Game, x.Os, x.Unity, x.ServerCount, OwnFrame = OwnFrame(x.Stack) }).ToArray() };
        }

        // The first frame of our own code in a stack, shown on the row without opening it.
        public static string OwnFrame(string stack)
        {
            foreach (var raw in (stack ?? "").Split('\n'))
            {
                var line = raw.Trim();
                if (line.StartsWith("at ", StringComparison.Ordinal)) line = line.Substring(3);
                // Only ValheimMMO frames qualify here, not Jotunn ones, unlike Involves.
                if (line.StartsWith("ValheimMMO.", StringComparison.Ordinal))
                {
                    var adr = line.IndexOf(" [0x", StringComparison.Ordinal);
                    return Cut(adr > 0 ? line.Substring(0, adr) : line, 200);
                }
            }
            return "";
        }

        // For cleaning up after automated tests: the tests file their reports under their own prefix.
        public static int RemoveTestEntries(string prefix)
        {
            Load();
            var n = _entries.RemoveAll(x => x.Message.StartsWith(prefix, StringComparison.Ordinal));
            if (n > 0) _dirty = true;
            return n;
        }

        public static object ServerState() { Load(); return new { Collecting, _entries.Count, Rejected, File = FilePath, Bytes = ApproxBytes() }; }

        #endregion
    }
}
