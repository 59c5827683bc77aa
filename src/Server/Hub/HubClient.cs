using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace ValheimMMO.Server.Hub
{
    // THE REALM HUB: the website's endpoint that realms talk to each other through.
    // Not a game server and not the account server: one request in, one answer out.
    // Every call is a plain HTTP(S) POST with a deadline, signed with the realm's identity
    // key; the inbox is a call held open that the hub answers when something is waiting.
    public static class HubClient
    {
        public static BepInEx.Configuration.ConfigEntry<string> Url;
        public static BepInEx.Configuration.ConfigEntry<string> RealmIdSetting;

        // The realm's credential with the hub is its identity key (see HubKey): every request is
        // signed with the realm's private key.

        // Every call runs on a pool thread and the game goes on; answers come back through
        // MainThread and are handed out in Tick.
        private static readonly ConcurrentQueue<Action> MainThread = new ConcurrentQueue<Action>();
        /// <summary>
        /// Read and written only on the main thread: On registers, and Deliver looks up from
        /// actions that Tick runs.
        /// </summary>
        private static readonly Dictionary<string, Action<JObject>> Handlers = new Dictionary<string, Action<JObject>>();
        // A snapshot, not the live dictionary: the inbox thread reads `_types` while the main
        // thread adds to `Handlers`.
        private static volatile string[] _types = new string[0];
        /// <summary>
        /// Maps "from/id" to the Time.time of its last delivery. It is pruned only once it passes
        /// 500 entries.
        /// </summary>
        private static readonly Dictionary<string, float> Delivered = new Dictionary<string, float>();
        /// <summary>
        /// The first report waits until Time.time reaches 30 seconds; later reports are 300 seconds
        /// apart.
        /// </summary>
        private static float _nextStats = 30f;

        private static Thread _inbox;
        private static volatile bool _running;
        /// <summary>
        /// Only the inbox thread sets this, so StopInbox can abort the held-open wait from another
        /// thread.
        /// </summary>
        private static volatile System.Net.HttpWebRequest _inboxRequest;
        private static bool _quitHooked;
        /// <summary>
        /// A call counts until its posted answer has run in Tick, not just until the request
        /// returns.
        /// </summary>
        private static int _inFlight;
        public static long Calls;
        public static long Failures;

        public static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            HubKey.Bind(config);
            Url = config.Bind("Hub", "Url", "", "Dedicated server: the realm hub (the website) that realms use to talk to each other, e.g. https://valheim.hub.example or, on the website's own machine, http://127.0.0.1:8090. Empty: off (no character transfers)");
            RealmIdSetting = config.Bind("Hub", "RealmId", "", "Dedicated server: this realm's id at the hub (live, vanaheim, test...). Empty: the realm id in the server licence");
        }

        public static bool Configured =>
            (ZNet.instance != null && ZNet.instance.IsDedicated()) &&
            !string.IsNullOrWhiteSpace(Url?.Value) &&
            RealmId.Length > 0;

        public static string RealmId
        {
            get
            {
                var c = RealmIdSetting?.Value?.Trim() ?? "";
                // Lowercased, as the licence id is, so "Live" and "live" are the same realm.
                if (c.Length > 0) { return c.ToLowerInvariant(); }

                // The realm id lives in the licence. Cached a little because the licence file is
                // re-read on a call and the id won't change.
                if (_licenceRealm != null && (DateTime.UtcNow - _licenceRealmAt).TotalMinutes < 10.0)
                {
                    return _licenceRealm;
                }

                // A licence that can't be evaluated gives "", which makes Configured false.
                // Because the time stamp is still set, it is tried again only after ten minutes.
                try
                {
                    _licenceRealm = (Server.Identity.ServerLicense.Evaluate(-1).License?.Realm ?? "").Trim().ToLowerInvariant();
                }
                catch (Exception)
                {
                    _licenceRealm = "";
                }
                _licenceRealmAt = DateTime.UtcNow;
                return _licenceRealm;
            }
        }
        /// <summary>
        /// Volatile because pool threads and the inbox read it through CallBlocking.
        /// </summary>
        private static volatile string _licenceRealm;
        private static DateTime _licenceRealmAt;

        // ---------- the realm's end: the main thread ----------

        // Anything a call's answer asks of the realm goes through here; Tick hands it back on the
        // main thread, because this plugin's main thread is the only thing that may touch the
        // game.
        public static void Post(Action a) => MainThread.Enqueue(a);

        // A handler runs on the main thread (deliveries are handed back through Post).
        public static void On(string type, Action<JObject> handler)
        {
            Handlers[type] = handler;
            // A fresh array on each registration, so the inbox thread never sees one half-built. A
            // type added while the inbox runs is asked for from the next poll on.
            _types = Handlers.Keys.ToArray();
        }

        public static void Tick()
        {
            // Hand it back, in small bites (a hub that has been down for a while can have piled up
            // plenty by the time it's answering again; the rest waits its turn).
            for (var i = 0; i < 50 && MainThread.TryDequeue(out var a); i++)
            {
                // A failing action is logged and the rest of the batch still runs.
                try { a(); } catch (Exception e) { Plugin.Log.LogWarning("Realm hub: " + e); }
            }

            // The inbox runs while the realm is configured, active and has handlers; stats go
            // out every five minutes.
            var wantsInbox = Configured && CharacterServer.Active && Handlers.Count > 0;
            // Turning off only clears the flag; the loop leaves once its current wait or backoff
            // sleep returns.
            if (wantsInbox && !_running && (_inbox == null || !_inbox.IsAlive)) { StartInbox(); }
            else if (!wantsInbox && _running) { _running = false; }

            if (!Configured || !CharacterServer.Active || Time.time < _nextStats) { return; }
            // Set before sending, so a slow or failing call isn't resent on every frame.
            _nextStats = Time.time + 300f;
            SendStats();
        }

        // Asks off the main thread and answers on the main thread (ok with the result object,
        // fail with the reason — refused meaning the hub answered with one, or not). This call
        // returns at once.
        public static void Call(string op, JObject body, Action<JObject> ok, Action<string, bool> fail, int timeoutMs = 20000)
        {
            Interlocked.Increment(ref _inFlight);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // The result is carried back through Post, so ok and fail run on the main thread
                // in a later Tick, at most 50 per frame.
                var result = CallBlocking(op, body, out var error, out var refused, timeoutMs);
                Post(() =>
                {
                    Interlocked.Decrement(ref _inFlight);
                    if (result != null) { ok?.Invoke(result); }
                    else { fail?.Invoke(error, refused); }
                });
            });
        }

        // Signed: a random nonce and the time go in, sealed under the realm's identity key,
        // and so does the body's hash. The hub sees no shared secret, because there isn't one
        // to see.
        public static JObject CallBlocking(string op, JObject body, out string error, out bool refused, int timeoutMs = 20000)
        {
            refused = false;
            Interlocked.Increment(ref Calls);

            var url = (Url?.Value ?? "").Trim().TrimEnd('/');
            var realm = RealmId;
            if (url.Length == 0 || realm.Length == 0)
            {
                error = "The realm hub isn't set up on this realm.";
                return null;
            }
            if (HubKey.Signer == null)
            {
                error = "This realm can't sign hub requests (" + HubKey.Problem + ").";
                return null;
            }

            // Serialised once: this exact string is both hashed into the signed text and sent as
            // "body", as a string rather than a nested object, so the hash covers the text sent.
            var json = (body ?? new JObject()).ToString(Newtonsoft.Json.Formatting.None);
            // Whole seconds: the hub wants a number, not text.
            var time = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();
            var nonce = Server.Identity.RealmCrypto.RandomHex(16);
            // Every wrapper field except sig is in here. Changing any line, its order, the header
            // or the "\n" separator changes every signature.
            var text = string.Join("\n",
                "ValheimMMO hub request v1",
                "realm=" + realm,
                "op=" + op,
                "time=" + HubKey.Unix(time),
                "nonce=" + nonce,
                "key=" + HubKey.KeyId,
                "body=" + HubKey.Sha256Hex(json));
            var wrapper = new JObject
            {
                ["realm"] = realm,
                ["key"] = HubKey.KeyId,
                ["time"] = time,
                ["nonce"] = nonce,
                ["op"] = op,
                ["body"] = json,
                ["sig"] = HubKey.Sign(text)
            };

            string reply;
            try
            {
                // The three-argument Post, the HTTP one, not the main-thread queue.
                reply = Post(url + "/hub/v1", wrapper.ToString(Newtonsoft.Json.Formatting.None), timeoutMs);
            }
            catch (Exception e) when (e is System.Net.WebException || e is System.IO.IOException || e is NotSupportedException || e is InvalidOperationException || e is UriFormatException)
            {
                // Only these exception types mean "unreachable"; any other passes out of
                // CallBlocking.
                Interlocked.Increment(ref Failures);
                error = "The realm hub can't be reached.";
                LastError = DateTime.UtcNow.ToString("HH:mm:ss") + " " + op + ": " + e.GetType().Name + ": " + e.Message;
                return null;
            }

            JObject answer;
            try
            {
                answer = JObject.Parse(reply);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                Interlocked.Increment(ref Failures);
                error = "The realm hub answered strangely.";
                LastError = DateTime.UtcNow.ToString("HH:mm:ss") + " " + op + ": not JSON";
                return null;
            }
            // A missing, null or false "ok" is a refusal.
            if ((bool?)answer["ok"] == true)
            {
                error = null;
                // An ok answer with no result object still gives an empty object, so ok callbacks
                // never get null.
                return answer["result"] as JObject ?? new JObject();
            }
            Interlocked.Increment(ref Failures);
            // Refused is set only here: the hub did answer, including a 4xx body handed back by
            // Post.
            refused = true;
            error = (string)answer["error"] ?? "The realm hub refused.";
            LastError = DateTime.UtcNow.ToString("HH:mm:ss") + " " + op + ": refused: " + error;
            return null;
        }

        private static bool _tls;
        private static string Post(string url, string json, int timeoutMs)
        {
            if (!_tls)
            {
                _tls = true;
                // OR'd in so the protocols already enabled stay. Where this throws
                // NotSupportedException it is not tried again, because _tls is already set.
                try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; }
                catch (NotSupportedException) { }
            }
            var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.UserAgent = "ValheimMMO-realm/0.39.9";
            // Timeout bounds getting the stream and the response; ReadWriteTimeout bounds each
            // read and write on the streams.
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.KeepAlive = false;
            // Only the inbox thread's request is recorded, so StopInbox aborts the held-open wait
            // and no other call.
            if (Thread.CurrentThread == _inbox) { _inboxRequest = req; }
            var buf = System.Text.Encoding.UTF8.GetBytes(json);
            req.ContentLength = buf.Length;
            using (var s = req.GetRequestStream()) { s.Write(buf, 0, buf.Length); }
            try
            {
                using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                using (var r = new System.IO.StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    return r.ReadToEnd();
                }
            }
            catch (System.Net.WebException e) when (e.Response is System.Net.HttpWebResponse hr && (int)hr.StatusCode >= 400 && (int)hr.StatusCode < 500 && hr.StatusCode != System.Net.HttpStatusCode.NotFound)
            {
                // The hub's own "no" (a signature it refused, an unknown op): its answer body,
                // not a crash. A 404 and errors with no answer stay failures.
                using (hr)
                using (var r = new System.IO.StreamReader(hr.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    return r.ReadToEnd();
                }
            }
            catch (System.Net.WebException e) when (e.Response != null)
            {
                e.Response.Close();
                throw;
            }
        }

        // ---------- inbox ----------

        private static void StartInbox()
        {
            // Hooked once, so repeated starts don't stack quit handlers.
            if (!_quitHooked)
            {
                _quitHooked = true;
                Application.quitting += StopInbox;
            }
            _running = true;
            // A background thread, so it doesn't keep the process alive at exit.
            _inbox = new Thread(InboxLoop) { IsBackground = true, Name = "ValheimMMO realm hub" };
            _inbox.Start();
            Plugin.Log.LogInfo("Realm hub: " + RealmId + " listening at " + Url.Value + " for " + string.Join(", ", _types));
        }

        // Quit: the wait is aborted (that is what the request's own deadline would do anyway).
        private static void StopInbox()
        {
            _running = false;
            // Abort makes the pending request throw WebException, so CallBlocking returns a
            // failure. Interrupt wakes a backoff Sleep with ThreadInterruptedException, which
            // InboxLoop swallows.
            try { _inboxRequest?.Abort(); } catch (Exception) { }
            try { _inbox?.Interrupt(); } catch (Exception) { }
        }

        private static void InboxLoop() { try { InboxPoll(); } catch (ThreadInterruptedException) { } }

        private static void InboxPoll()
        {
            var failures = 0;
            while (_running)
            {
                // The hub is asked to hold up to 20 s; the 35 s deadline leaves 15 s for the held
                // answer to arrive.
                var r = CallBlocking("inbox", new JObject
                {
                    ["types"] = new JArray(_types.Cast<object>().ToArray()),
                    ["wait"] = 20
                }, out var error, out var refused, 35000);
                if (r == null)
                {
                    failures++;
                    // Back off, up to a minute.
                    Thread.Sleep(Math.Min(60000, 2000 * failures));
                    continue;
                }
                failures = 0;
                var items = r["items"] as JArray ?? new JArray();
                foreach (var m in items.OfType<JObject>())
                {
                    // Handlers run on the main thread, in order.
                    var m2 = m;
                    Post(() => Deliver(m2));
                }
                // An empty answer polls again at once, since the hub already held it up to 20 s.
                if (items.Count > 0) { Thread.Sleep(2000); }
            }
        }

        private static void Deliver(JObject m)
        {
            var type = (string)m["type"] ?? "";
            // A missing from or id just leaves that half empty, e.g. "/7".
            var key = (string)m["from"] + "/" + (string)m["id"];
            // Unknown types are dropped before they are recorded, so they never fill Delivered.
            if (!Handlers.TryGetValue(type, out var handler)) { return; }

            // The hub may resend what hasn't been handed over yet; a second copy within a
            // second and a half is dropped.
            if (Delivered.TryGetValue(key, out var at) && Time.time - at < 1.5f) { return; }
            Delivered[key] = Time.time;
            // Only entries older than 60 s are removed; if all are recent the map stays above 500.
            if (Delivered.Count > 500)
            {
                foreach (var k in Delivered.Where(kv => Time.time - kv.Value > 60f).Select(kv => kv.Key).ToList()) { Delivered.Remove(k); }
            }

            try { handler(m); }
            catch (Exception e) { Plugin.Log.LogWarning("Realm hub: handling " + type + " " + key + " failed: " + e); }
        }

        // ---------- how_many_of_me ----------

        // Accounts on this realm that played in the last week, GMs excepted.
        public static int ActiveAccounts()
        {
            // 7 × 24 × 3600 = 604800 seconds, compared against LastPlayed as Unix seconds.
            var since = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 7L * 24 * 3600;
            return CharacterServer.All.Where(r => !r.Gm && r.LastPlayed >= since).Select(r => r.Account).Distinct().Count();
        }

        // A test build can report itself as another version.
        public static string TestVersion;
        public static string Version => TestVersion ?? "0.39.9";

        public static JObject Stats() => new JObject
        {
            ["online"] = ZNet.instance != null ? ZNet.instance.GetNrOfPlayers() : 0,
            ["active"] = ActiveAccounts(),
            ["characters"] = CharacterServer.All.Count(r => !r.Gm),
            ["accepting"] = Accepting(),
            ["version"] = Version
        };

        /// <summary>
        /// Reports not accepting until something replaces this delegate.
        /// </summary>
        public static Func<bool> Accepting = () => false;

        private static void SendStats()
        {
            var body = Stats();
            // LastStats records exactly the body sent, and only on success. A failure shows only
            // in Failures and LastError.
            Call("stats", body, r => LastStats = DateTime.UtcNow.ToString("HH:mm:ss") + " " + body.ToString(Newtonsoft.Json.Formatting.None), (e, refused) => { });
        }

        // The telemetry API's view of this client: what it is configured with and what is
        // holding.
        public static object Status() => new
        {
            configured = Configured,
            url = Url?.Value ?? "",
            realmId = RealmId,
            keyId = HubKey.KeyId,
            signingProblem = HubKey.Problem,
            inbox = _running,
            types = _types,
            inFlight = _inFlight,
            calls = Interlocked.Read(ref Calls),
            failures = Interlocked.Read(ref Failures),
            lastError = LastError,
            lastStats = LastStats
        };

        public static string LastError = "";
        public static string LastStats = "";

        /// <summary>
        /// The next Tick sends, if the realm is configured and active, and the five-minute cycle
        /// restarts from then.
        /// </summary>
        public static void StatsNow() => _nextStats = 0f;
    }
}
