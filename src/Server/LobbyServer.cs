using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Steamworks;
using UnityEngine;

namespace ValheimMMO.Server
{
    // The character lobby server, over TCP.
    //
    // Steam keeps identity (the main menu proves who it is with a Steam ticket),
    // but after that this is just a client speaking to a server:
    // - the accept thread and one reader per connection touch the wire, bounded
    //   first (connection and per-address caps, requests a minute, frame sizes);
    // - everything that reads or writes a character runs on the Unity thread,
    //   picked up in Tick.
    public static class LobbyServer
    {
        public static ConfigEntry<int> Port;        // TCP
        const int MaxConnections = 64;
        const int MaxPerAddress = 4;                // sockets at once per address
        const int RequestsPerMinute = 30;           // per address, per minute
        // A queue poll only reads the queue, so it charges its own allowance.
        // Anything else rides the ordinary budget.
        const int QueuePollsPerMinute = 40;
        const float AuthTimeout = 15f;              // Steam must answer
        const float SessionSeconds = 1200f;         // per short operation

        static TcpListener _listener;
        static Thread _thread;
        static volatile bool _running;
        static int _failedPort;
        static int _connections;
        static Callback<ValidateAuthTicketResponse_t> _validated;

        // Bookkeeping, worker threads only.
        static readonly ConcurrentDictionary<string, int> PerAddress = new ConcurrentDictionary<string, int>();
        static readonly ConcurrentDictionary<string, Queue<DateTime>> RecentRequests = new ConcurrentDictionary<string, Queue<DateTime>>();
        static readonly ConcurrentDictionary<string, Queue<DateTime>> RecentPolls = new ConcurrentDictionary<string, Queue<DateTime>>();
        static DateTime _nextPrune = DateTime.UtcNow;

        // Worker → Unity handoff: the worker waits on Done, the Unity thread
        // fills in Reply.
        class Job { public JObject Request; public string Address; public JObject Reply; public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false); }
        static readonly ConcurrentQueue<Job> Jobs = new ConcurrentQueue<Job>();

        class PendingAuth { public Job Job; public float Deadline; }
        static readonly Dictionary<ulong, PendingAuth> Pending = new Dictionary<ulong, PendingAuth>();

        class LobbySession
        {
            public string Account;
            public float Expires;
            public bool ConsentOk;
            public JObject Consent;
        }
        static readonly Dictionary<string, LobbySession> Sessions = new Dictionary<string, LobbySession>();

        public static void Bind(ConfigFile config)
        {
            Port = config.Bind("Server", "LobbyPort", LobbyProtocol.DefaultPort, new ConfigDescription(
                "TCP port of the character lobby (the main menu lists, creates and deletes characters here before joining). 0 = off. Open it in the firewall",
                new AcceptableValueRange<int>(0, 65535)));
            LoginQueue.Bind(config);
            ConsentGate.Bind(config);
        }

        // --- Unity-thread tick ---

        public static void Tick()
        {
            var wanted = ZNet.instance != null && ZNet.instance.IsDedicated() && Port.Value > 0 && CharacterServer.Active && Port.Value != _failedPort;
            if (wanted && _running && (_thread == null || !_thread.IsAlive))
            {
                // The accept thread died on its own; restart the lobby.
                Plugin.Log.LogWarning("Lobby: the accept thread stopped; restarting the lobby");
                // Stop clears _running, so the Start check on the next line brings the lobby back
                // up in this same tick.
                Stop();
            }
            if (wanted && !_running) Start();
            else if (!wanted && _running) Stop();
            LoginQueue.Tick();
            if (!_running) return;

            // The callback is registered once Steam is up. Until then Auth refuses every sign-in.
            if (_validated == null && SteamManager.Initialized)
                _validated = Callback<ValidateAuthTicketResponse_t>.CreateGameServer(OnValidated);

            // Requests one at a time, a slice per tick: a pile-up can't stall
            // the frame.
            int guard = 0;
            // At most 20 jobs per tick. The rest wait in the queue for later frames, and their
            // workers keep waiting up to their 20-second limit.
            while (guard++ < 20 && Jobs.TryDequeue(out var job))
            {
                try { Handle(job); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Lobby: request failed: " + e.Message);
                    // Every job that throws still gets a reply, so its worker does not sit out the
                    // full 20 seconds.
                    Finish(job, Error("The server could not do that."));
                }
            }

            // A Steam answer that never comes must not hold the request forever.
            foreach (var kv in Pending.Where(kv => Time.time > kv.Value.Deadline).ToList())
            {
                Pending.Remove(kv.Key);
                // The Steam auth session is closed here too, so a later BeginAuthSession for the
                // same id starts fresh.
                SteamGameServer.EndAuthSession(new CSteamID(kv.Key));
                Finish(kv.Value.Job, Error("Steam didn't answer in time. Try again."));
            }
            foreach (var id in Sessions.Where(kv => Time.time > kv.Value.Expires).Select(kv => kv.Key).ToList())
                Sessions.Remove(id);
        }

        static void Start()
        {
            try
            {
                _listener = new TcpListener(IPAddress.Any, Port.Value);
                _listener.Start();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Lobby: could not listen on TCP {Port.Value}: {e.Message}");
                _listener = null;
                // With the failed port noted, wanted stays false until the port changes, so Tick
                // stops retrying Start every frame.
                _failedPort = Port.Value;           // one warning, not one a second
                return;
            }
            _running = true;
            _thread = new Thread(Accept) { IsBackground = true, Name = "ValheimMMO lobby" };
            _thread.Start();
            Plugin.Log.LogInfo($"Lobby: listening on TCP {Port.Value}");
        }

        static void Stop()
        {
            _running = false;
            try { _listener?.Stop(); } catch (Exception) { }
            _listener = null;
            // Jobs still in Pending get no reply here. Their workers fall back to the "busy"
            // answer after 20 seconds.
            Pending.Clear();
            Sessions.Clear();
        }

        // --- Accept thread ---

        static void Accept()
        {
            while (_running)
            {
                TcpClient client = null;
                try
                {
                    client = _listener.AcceptTcpClient();
                    // The test hook's probe connection only serves to wake this blocking accept,
                    // so it is closed at once.
                    if (_endForTest) { _endForTest = false; client.Close(); break; }
                    var address = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "?";
                    // Both counts rise before the comparison, so a refused client is released
                    // too. Release keeps the per-address count from going below zero.
                    if (Interlocked.Increment(ref _connections) > MaxConnections
                        | PerAddress.AddOrUpdate(address, 1, (_, n) => n + 1) > MaxPerAddress)
                    {
                        Release(address);
                        client.Close();
                        continue;
                    }
                    var accepted = client;
                    ThreadPool.QueueUserWorkItem(_ => Serve(accepted, address));
                }
                catch (Exception e)
                {
                    // Stop closes the listener, which makes the blocking accept throw. With
                    // _running false, that ends the thread quietly.
                    if (!_running) break;
                    try { client?.Close(); } catch (Exception) { }
                    if (!(e is SocketException) && !(e is ObjectDisposedException))
                        Plugin.Log.LogWarning("Lobby: accept failed: " + e.Message);
                    // This pause keeps a persistent accept error from spinning the thread.
                    Thread.Sleep(50);
                }
            }
        }

        static void Release(string address)
        {
            Interlocked.Decrement(ref _connections);
            PerAddress.AddOrUpdate(address, 0, (_, n) => Math.Max(0, n - 1));
        }

        static void Serve(TcpClient client, string address)
        {
            try
            {
                // A client that stays silent for 30 seconds is dropped, which frees its connection
                // and per-address slots.
                client.ReceiveTimeout = 30000;
                client.SendTimeout = 10000;
                client.NoDelay = true;
                var stream = client.GetStream();
                // One request at a time per connection.
                while (_running)
                {
                    var request = LobbyProtocol.Read(stream);
                    if (request == null) break;                 // clean close

                    JObject reply;
                    // "enter" is counted in RecentPolls at 40 a minute. Every other op, including
                    // a missing one, uses RecentRequests at 30.
                    var perMinute = (string)request["op"] == "enter" ? QueuePollsPerMinute : RequestsPerMinute;
                    if (!Allow(address, (string)request["op"] == "enter" ? RecentPolls : RecentRequests, perMinute))
                        reply = Error("Too many requests. Wait a minute.");
                    else
                    {
                        var job = new Job { Request = request, Address = address };
                        Jobs.Enqueue(job);
                        // Waits up to 20 seconds for the Unity thread's answer.
                        reply = job.Done.Wait(TimeSpan.FromSeconds(20)) ? job.Reply : Error("The server is busy. Try again.");
                    }
                    LobbyProtocol.Write(stream, reply);
                }
            }
            catch (Exception) { /* timeouts, garbage, a client that hung up mid-frame */ }
            finally { client.Close(); Release(address); }
        }

        // Requests a minute per address. Queue polls ("enter") get their own
        // allowance so they don't compete with the requests that do work.
        static bool Allow(string address, ConcurrentDictionary<string, Queue<DateTime>> budget, int perMinute)
        {
            // Sweep stale entries once a minute: an address whose window is
            // empty or older than a minute, and one with no connections left,
            // can be forgotten.
            if (DateTime.UtcNow > _nextPrune)
            {
                // The next sweep time is moved forward before sweeping, so the other workers skip
                // it meanwhile.
                _nextPrune = DateTime.UtcNow.AddMinutes(1);
                foreach (var window in new[] { RecentRequests, RecentPolls })
                {
                    // Under the queue's own lock: a worker mutates the same
                    // queue the sweep reads.
                    foreach (var kv in window.ToArray())
                    {
                        // Last() is the newest timestamp. A window whose newest entry is over 60
                        // seconds old holds nothing still counting toward the limit.
                        lock (kv.Value) { if (kv.Value.Count == 0 || (DateTime.UtcNow - kv.Value.Last()).TotalSeconds > 60) window.TryRemove(kv.Key, out _); }
                    }
                }
                // Addresses with no open sockets left are dropped so the dictionary does not grow
                // with every address ever seen.
                foreach (var kv in PerAddress.ToArray()) if (kv.Value <= 0) PerAddress.TryRemove(kv.Key, out _);
            }
            var q = budget.GetOrAdd(address, _ => new Queue<DateTime>());
            lock (q)
            {
                var now = DateTime.UtcNow;
                while (q.Count > 0 && (now - q.Peek()).TotalSeconds > 60) q.Dequeue();
                // This is a sliding 60-second window. With 30 allowed, the 31st request within a
                // minute of the first is refused, and refused requests are not recorded.
                if (q.Count >= perMinute) return false;
                q.Enqueue(now);
                return true;
            }
        }

        static JObject Error(string message) => new JObject { ["ok"] = false, ["error"] = message };

        static void Finish(Job job, JObject reply) { job.Reply = reply; job.Done.Set(); }

        // --- Unity thread: request handling ---

        static void Handle(Job job)
        {
            var request = job.Request;
            // A request without an op becomes "", which needs a valid token and then ends as
            // "Unknown request."
            var op = (string)request["op"] ?? "";

            // Only info, auth and identity are answered without a session token.
            if (op == "info") { Finish(job, Info()); return; }
            if (op == "auth") { Auth(job); return; }
            if (op == "identity")
            {
                // No token exists yet; the identity server finishes the job
                // through the callback.
                Identity.RealmIdentityServer.HandleLobby(request, reply => Finish(job, reply));
                return;
            }

            var token = (string)request["token"] ?? "";
            // Expiry is checked here as well, because Tick prunes sessions only once per frame.
            if (!Sessions.TryGetValue(token, out var session) || Time.time > session.Expires)
            { Finish(job, Error("Please sign in again.")); return; }
            // An account that lost its access mid-session loses the lobby too.
            var refusal = RealmAccess.Refuse(session.Account);
            if (refusal != null) { Sessions.Remove(token); Finish(job, Error(refusal)); return; }
            // Each accepted request extends the session by another 1200 seconds from now.
            session.Expires = Time.time + SessionSeconds;

            // The consent check and the accept are the only things the lobby
            // answers to an account that hasn't agreed yet.
            if (op == "consent" || op == "accept")
            {
                Consent(job, session, op == "accept" ? request : null);
                return;
            }

            if (!session.ConsentOk)
            { Finish(job, op == "list" ? ConsentReply(session) : Error("Please accept the updated terms and privacy notice in the main menu first.")); return; }

            switch (op)
            {
                case "list":
                    Finish(job, List(session.Account));
                    return;

                case "enter":
                    Finish(job, LoginQueue.Enter(session.Account));
                    return;

                case "leave":
                    Finish(job, LoginQueue.Leave(session.Account));
                    return;

                case "friends":
                    Finish(job, RealmFriends.Lookup(session.Account,
                        request["ids"], (bool?)request["visible"], (bool?)request["showName"]));
                    return;

                case "create":
                {
                    var data = new CharacterData
                    {
                        Name = Clip((string)request["name"], 32),
                        ClassId = Clip((string)request["cls"], 32),
                        Model = (int?)request["model"] ?? 0,
                        Hair = Clip((string)request["hair"], 64),
                        Beard = Clip((string)request["beard"], 64),
                        SkinColor = Color3(request["skin"], Vector3.one),
                        HairColor = Color3(request["hairColor"], new Vector3(0.6f, 0.45f, 0.3f)),
                    };
                    CharacterServer.CreateThroughHub(session.Account, data, (bool?)request["gm"] ?? false, (error, created) =>
                        Finish(job, error != null ? Error(error) : List(session.Account, created)));
                    return;
                }

                case "delete":
                {
                    var name = Clip((string)request["name"], 32);
                    // The name is cut to 32 characters before the comparison, so a confirm longer
                    // than 32 never matches. Case is ignored.
                    if (!string.Equals(name, (string)request["confirm"], StringComparison.OrdinalIgnoreCase))
                    { Finish(job, Error("Type the character's name to delete it.")); return; }
                    var error = CharacterServer.TryDelete(session.Account, name, out _);
                    Finish(job, error != null ? Error(error) : List(session.Account, null));
                    return;
                }
            }

            // Ops not handled above go to the transfer lobby. False from it means no handler knew
            // the op.
            if (!Transfer.TransferLobby.Handle(op, session.Account, request, reply => Finish(job, reply)))
                Finish(job, Error("Unknown request."));
        }

        static JObject Info() => new JObject
        {
            ["ok"] = true,
            ["name"] = ServerName(),
            ["version"] = "0.39.9",
            ["players"] = ZNet.instance.GetNrOfPlayers(),
            ["max"] = LoginQueue.Cap,
            ["queue"] = LoginQueue.Length,
            ["slots"] = 5,
            // Non-null when the realm is closed for maintenance.
            ["maintenance"] = RealmRules.Maintenance.On ? RealmRules.Maintenance.Message ?? "" : null,
            // Answered before auth: whether the realm runs an allowlist.
            ["access"] = RealmAccess.Restricted ? "allowlist" : "open",
        };

        static string ServerName()
        {
            // The server name is read from a private static field by reflection. If that fails, a
            // fixed name is used.
            try { return (string)AccessTools.Field(typeof(ZNet), "m_ServerName").GetValue(null); }
            catch (Exception) { return "ValheimMMO"; }
        }

        static void Auth(Job job)
        {
            if (!SteamManager.Initialized || _validated == null)
            { Finish(job, Error("The server can't reach Steam right now.")); return; }
            if (!ulong.TryParse((string)job.Request["steamId"], out var steamId))
            { Finish(job, Error("Bad sign-in.")); return; }
            byte[] ticket;
            try { ticket = LobbyProtocol.FromHex((string)job.Request["ticket"]); }
            catch (FormatException) { Finish(job, Error("Bad sign-in.")); return; }
            // A ticket must be between 1 and 4096 bytes once decoded.
            if (ticket.Length == 0 || ticket.Length > 4096) { Finish(job, Error("Bad sign-in.")); return; }

            // A second auth for the same account before the first validated:
            // the older one loses.
            if (Pending.TryGetValue(steamId, out var earlier))
            {
                Pending.Remove(steamId);
                SteamGameServer.EndAuthSession(new CSteamID(steamId));
                Finish(earlier.Job, Error("Signed in from somewhere else."));
            }

            var result = SteamGameServer.BeginAuthSession(ticket, ticket.Length, new CSteamID(steamId));
            if (result != EBeginAuthSessionResult.k_EBeginAuthSessionResultOK)
            {
                Plugin.Log.LogInfo($"Lobby: Steam sign-in refused for {steamId} from {job.Address}: {result}");
                // The enum prefix is stripped from the result:
                // k_EBeginAuthSessionResultDuplicateRequest is shown as "DuplicateRequest".
                Finish(job, Error("Steam could not verify you (" + result.ToString().Replace("k_EBeginAuthSessionResult", "") + ")."));
                return;
            }
            Pending[steamId] = new PendingAuth { Job = job, Deadline = Time.time + AuthTimeout };
        }

        // --- Steam callback (Unity thread) ---

        static void OnValidated(ValidateAuthTicketResponse_t response)
        {
            var steamId = response.m_SteamID.m_SteamID;
            // Answers for ids no longer pending, because they timed out or were superseded, are
            // ignored.
            if (!Pending.TryGetValue(steamId, out var pending)) return;
            Pending.Remove(steamId);
            // The Steam session is only used to prove identity, so it is ended as soon as the
            // answer is in.
            SteamGameServer.EndAuthSession(response.m_SteamID);

            if (response.m_eAuthSessionResponse != EAuthSessionResponse.k_EAuthSessionResponseOK)
            {
                Plugin.Log.LogInfo($"Lobby: Steam refused {steamId}: {response.m_eAuthSessionResponse}");
                Finish(pending.Job, Error("Steam could not verify you."));
                return;
            }

            var account = steamId.ToString();
            var refusal = RealmAccess.Refuse(account);
            if (refusal != null)
            {
                // Steam says who they are, and that identity has no access
                // to this realm.
                Plugin.Log.LogInfo($"Lobby: {account} has no access to this realm");
                Finish(pending.Job, Error(refusal));
                return;
            }
            // The token is 32 random bytes from a cryptographic generator, sent as 64 hex
            // characters.
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var token = LobbyProtocol.ToHex(bytes, bytes.Length);
            var session = new LobbySession { Account = account, Expires = Time.time + SessionSeconds };
            // The session exists before the consent check answers. Until that check sets
            // ConsentOk, the token only reaches consent, accept and the prompt-only list.
            Sessions[token] = session;
            var signIn = pending.Job;
            ConsentGate.Check(account, info =>
            {
                session.Consent = info;
                // Consent counts as given only when the gate returns nothing to agree to.
                session.ConsentOk = info == null;
                var reply = ConsentReply(session) ?? List(account);
                reply["token"] = token;
                Finish(signIn, reply);
            });
        }

        static JObject ConsentReply(LobbySession session)
        {
            // Null means consent is given. Callers then fall back to the character list with ??.
            if (session.ConsentOk) return null;
            return new JObject
            {
                ["ok"] = true,
                ["characters"] = new JArray(),
                ["slots"] = 5,
                ["inWorld"] = false,
                ["consent"] = session.Consent,
            };
        }

        static void Consent(Job job, LobbySession session, JObject accept)
        {
            // An account that already agreed just gets its list, whether it sent consent or
            // accept.
            if (session.ConsentOk) { Finish(job, List(session.Account)); return; }
            if (accept == null)
            {
                // A client asking what to agree to.
                ConsentGate.Check(session.Account, info =>
                {
                    session.Consent = info;
                    session.ConsentOk = info == null;
                    Finish(job, ConsentReply(session) ?? List(session.Account));
                });
                return;
            }
            ConsentGate.Accept(session.Account,
                Clip((string)accept["terms"], 64) ?? "", Clip((string)accept["privacy"], 64) ?? "",
                (done, error, fresh) =>
                {
                    if (done)
                    {
                        session.Consent = null;
                        session.ConsentOk = true;
                        Finish(job, List(session.Account));
                    }
                    else if (error != null) Finish(job, Error(error));
                    else
                    {
                        // Notices updated between what was shown and the
                        // click: the client must show the new text.
                        session.Consent = fresh;
                        session.ConsentOk = fresh == null;
                        var reply = ConsentReply(session) ?? List(session.Account);
                        reply["stale"] = true;
                        Finish(job, reply);
                    }
                });
        }

        // --- Test hook: what the server knows ---
        public static object StateForTest() => new { _running, aliveThread = _thread != null && _thread.IsAlive, _connections, Port = Port.Value };

        // Test-only: ends the accept thread without aborting it.
        static volatile bool _endForTest;
        public static void KillAcceptForTest()
        {
            var thread = _thread;
            if (thread == null || !_running) return;
            _endForTest = true;
            // Connecting wakes the blocking accept, so the accept thread sees the flag and exits
            // its loop.
            try { using (var probe = new TcpClient()) probe.Connect(IPAddress.Loopback, Port.Value); } catch (Exception) { }
            // This waits at most 2 seconds and returns even if the thread has not ended.
            thread.Join(2000);
        }

        // Test-only — the account's list as the lobby sees it.
        public static JObject ListForTest(string account) => List(account);

        /// <summary>The account's slots as the lobby sees them.</summary>
        static JObject List(string account, string created = null)
        {
            var chars = new JArray();
            foreach (var c in CharacterServer.ListFor(account, false))
            {
                // The full body too, so the picker can draw the model.
                var data = CharacterServer.DataFor(account, c.Name);
                var row = new JObject
                {
                    ["name"] = c.Name,
                    ["cls"] = c.ClassId,
                    ["level"] = c.Level,
                    ["lastPlayed"] = c.LastPlayed,
                    ["gm"] = c.Gm,
                    ["legacy"] = c.Legacy,
                    ["model"] = data != null ? data.Model : 0,
                    ["hair"] = data?.Hair ?? "",
                    ["beard"] = data?.Beard ?? "",
                    ["skin"] = new JArray(data != null ? data.SkinColor.x : 1f, data != null ? data.SkinColor.y : 1f, data != null ? data.SkinColor.z : 1f),
                    ["hairColor"] = new JArray(data != null ? data.HairColor.x : 1f, data != null ? data.HairColor.y : 1f, data != null ? data.HairColor.z : 1f),
                };
                // The saved player file, when small enough, so the picker can
                // draw what that character wears now.
                if (data != null && data.PlayerData != null && data.PlayerData.Length < 96 * 1024)
                    row["playerData"] = Convert.ToBase64String(data.PlayerData);
                // Whether a body transfer is in flight for this character.
                row["moving"] = Transfer.TransferServer.MovingInfo(c.Name);
                chars.Add(row);
            }
            return new JObject
            {
                ["ok"] = true,
                ["characters"] = chars,
                ["slots"] = 5,
                ["created"] = created,
                ["inWorld"] = CharacterServer.InWorld(account),
                ["admin"] = CharacterServer.GmAllowed(account),
                // Recent completed transfers.
                ["transfers"] = Transfer.TransferServer.RecentFor(account),
                ["canTransfer"] = (Transfer.TransferServer.Enabled?.Value ?? false)
                    && Hub.HubClient.Configured,
            };
        }

        /// <summary>
        /// Null stays null, so callers can tell a missing field from an empty one.
        /// </summary>
        static string Clip(string s, int max) => s == null ? null : (s.Length <= max ? s : s.Substring(0, max));

        static Vector3 Color3(Newtonsoft.Json.Linq.JToken t, Vector3 fallback)
        {
            var arr = t as JArray;
            if (arr == null || arr.Count != 3) return fallback;
            // A null component becomes 0 and every component is clamped to 0..1. Anything other
            // than a three-element array gets the fallback color.
            float C(int i) => Mathf.Clamp01((float?)arr[i] ?? 0f);
            return new Vector3(C(0), C(1), C(2));
        }
    }
}
