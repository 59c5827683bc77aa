using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using HarmonyLib;
using ValheimMMO.Automation;
using global::Steamworks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValheimMMO.Server.Identity
{
    /// <summary>
    /// The client end of realm identity.
    ///
    /// Lobby: a raw TCP ask (op "identity") before the join; the realm must
    /// answer with a proof signed by a key compiled into the client, and with
    /// a valid licence.
    ///
    /// Game server: once signed in, a signed challenge over Valheim's own RPC:
    ///   ValheimMMO_RealmChallenge (nonce, realm host)  client->server
    ///   ValheimMMO_RealmProof     (json)               server->client
    /// A server that fails or doesn't answer in time is left.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    public static class RealmIdentityClient
    {
        // ---------------------------------------------------------------
        // Lobby.

        private class Expected
        {
            public string Host;
            public int Port;
            public string RealmId;
        }

        public const string NotARealm = "This server is not an official ValheimMMO realm";

        /// <summary>
        /// Checks run only when realm keys are compiled in. With an empty key list every realm is
        /// let through with a one-time log warning.
        /// </summary>
        public static bool Enforced => RealmKeys.Realm.Length > 0;

        /// <summary>
        /// Developer mode (the test bridge is on): a realm that can't prove
        /// itself is joined anyway, with a loud warning.
        /// </summary>
        public static bool DeveloperMode => TestBridge.Enabled;

        /// <summary>Why the last lobby check failed, for automation and the log.</summary>
        public static string LastLobbyResult { get; private set; } = "";

        /// <summary>
        /// Keyed by the expected host and game port, not the address actually dialled. Its lock
        /// also guards Licensed.
        /// </summary>
        private static readonly Dictionary<string, DateTime> Verified = new Dictionary<string, DateTime>();
        private static bool _warnedUnkeyed;

        /// <summary>
        /// Host "Host.A" with port 2456 gives "host.a:2456".
        /// </summary>
        private static string Key(string host, int port) => (host ?? "").ToLowerInvariant() + ":" + port;

        private static bool IsVerified(string host, int port)
        {
            lock (Verified)
            {
                // Expired entries stay in the dictionary but count as unverified; only Forget
                // removes them.
                return Verified.TryGetValue(Key(host, port), out var until) && DateTime.UtcNow < until;
            }
        }

        /// <summary>
        /// Lobby-check a realm. Returns null when the realm proved it, or the
        /// reason it did not. Safe to call off the main thread.
        /// </summary>
        public static string VerifyLobby(string connectHost, int lobbyPort, string expectedHost,
            int gamePort, string realmId)
        {
            // A fresh nonce per ask goes into the expectation, so only a proof made for this
            // request passes.
            var nonce = RealmCrypto.RandomHex(32);
            var request = new JObject
            {
                ["op"] = "identity",
                ["nonce"] = nonce,
                ["host"] = expectedHost.ToLowerInvariant(),
                ["port"] = gamePort,
            };
            var response = Exchange(connectHost, lobbyPort, request, out var problem);
            if (response != null)
            {
                // A missing "ok" counts as false.
                if (!(bool)(response["ok"] ?? false))
                {
                    problem = (string)response["error"] ?? "no proof";
                }
                else
                {
                    var proof = RealmProof.FromJson(response["proof"]);
                    var expect = new ProofExpectation
                    {
                        Context = "lobby",
                        RealmId = realmId ?? "",
                        Host = expectedHost,
                        Port = gamePort,
                        Nonce = nonce,
                        DevKeysAllowed = DeveloperMode,
                    };
                    problem = RealmProofCheck.Check(proof, expect, RealmKeys.Realm,
                        DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    if (problem == null)
                    {
                        // The licence is checked against the realm the proof named. A missing
                        // licence fails only when the registry supplied a realm id.
                        problem = CheckLicence(
                            (response["license"] as JValue)?.Value as string, proof.Realm,
                            expectedHost, gamePort, !string.IsNullOrEmpty(realmId));
                    }
                    if (problem == null)
                    {
                        Plugin.Log.LogInfo(
                            $"Realm identity: {expectedHost}:{gamePort} proved it is realm '{proof.Realm}' (key '{proof.Key}')");
                    }
                }
            }

            if (problem == null)
            {
                lock (Verified)
                {
                    // Only successes are cached, so a failed realm is asked again on the next
                    // call.
                    Verified[Key(expectedHost, gamePort)] = DateTime.UtcNow.AddSeconds(VerifiedFor);
                }
            }
            else
            {
                Plugin.Log.LogWarning(
                    $"Realm identity: {expectedHost}:{gamePort} (asked at {connectHost}:{lobbyPort}) did NOT prove it is an official realm: {problem}");
            }
            LastLobbyResult = problem ?? "ok";
            return problem;
        }

        /// <summary>Verdicts cached this long, so a screen redraw isn't a lobby hit.</summary>
        private const double VerifiedFor = 1800;

        /// <summary>Licences realms showed that checked out, by host:port.</summary>
        private static readonly Dictionary<string, LicensePayload> Licensed = new Dictionary<string, LicensePayload>();

        private static string CheckLicence(string text, string realmId, string host, int gamePort,
            bool required)
        {
            // With no licensing keys compiled in, licences are not checked at all.
            if (RealmKeys.Licensing.Length == 0)
            {
                return null; // keyless build: no licence check
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return required
                    ? "the realm showed no licence (does it run an older ValheimMMO?)"
                    : null; // no realm id expected: a missing licence is let through
            }
            var verdict = LicenseDoc.CheckForRealm(text, RealmKeys.Licensing,
                RealmKeys.RevokedLicenses, realmId, host, gamePort, DateTime.UtcNow);
            if (!verdict.Ok)
            {
                return "its licence: " + verdict.Problem;
            }
            lock (Verified)
            {
                // This entry outlives the Verified expiry and is removed only by Forget.
                Licensed[Key(host, gamePort)] = verdict.License;
            }
            return null;
        }

        /// <summary>The licensed name a realm's licence carries, if one is held.</summary>
        public static string LicensedName(string host, int port)
        {
            lock (Verified)
            {
                return Licensed.TryGetValue(Key(host, port), out var license)
                    && !string.IsNullOrWhiteSpace(license.Name)
                        ? license.Name.Trim() : null;
            }
        }

        /// <summary>The licence's kind ("live"/"test"), if the licence carries one.</summary>
        public static string LicensedKind(string host, int port)
        {
            lock (Verified)
            {
                // Any kind other than "live" or "test" reads as null.
                return Licensed.TryGetValue(Key(host, port), out var license)
                    && (license.Kind == "live" || license.Kind == "test")
                        ? license.Kind : null;
            }
        }

        /// <summary>
        /// Client-side gate before signing in to a realm. Null lets the
        /// sign-in proceed. Before any keys are embedded the checks are
        /// skipped with a warning in the log rather than locking every player
        /// out of every realm.
        /// </summary>
        public static string BeforeSignIn(LobbyClient.Realm realm)
        {
            if (!Enforced)
            {
                WarnUnkeyed();
                return null;
            }
            if (IsVerified(realm.Host, realm.GamePort))
            {
                return null;
            }
            var problem = VerifyLobby(realm.ConnectHost, realm.Lobby, realm.Host, realm.GamePort, realm.RealmId);
            if (problem == null)
            {
                return null;
            }
            // In developer mode a failed check only warns, and sign-in goes ahead.
            if (DeveloperMode)
            {
                DevWarning(realm.Address, problem);
                return null;
            }
            return "This server is not an official ValheimMMO realm (" + problem + ").";
        }

        private static void WarnUnkeyed()
        {
            if (_warnedUnkeyed)
            {
                return;
            }
            _warnedUnkeyed = true;
            Plugin.Log.LogWarning(
                "Realm identity: UNKEYED BUILD - no realm keys embedded (Server/Identity/RealmKeys.cs), so realms are NOT checked. Run tools/license/keygen.py before a release.");
        }

        private static void DevWarning(string address, string why)
        {
            var message = $"DEVELOPER MODE: {address} could not prove it is an official realm ({why}). Joining anyway.";
            Plugin.Log.LogWarning($"Realm identity: {new string('!', 20)} {message}");
            // DevWarning can run on a pool thread, so the HUD is touched only from the queue that
            // Tick drains.
            MainThread.Enqueue(() =>
            {
                MessageHud.instance?.ShowMessage(
                    MessageHud.MessageType.Center, "<color=#ff6060>" + message + "</color>", 0, null, false, true);
            });
        }

        /// <summary>One request/response with an official lobby. Null response on failure.</summary>
        private static JObject Exchange(string host, int port, JObject request, out string error)
        {
            error = null;
            try
            {
                using (var client = new TcpClient())
                {
                    var pending = client.BeginConnect(host, port, null, null);
                    // Five seconds to connect. A connect that completes early but fails leaves
                    // Connected false, which is caught here.
                    if (!pending.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5)) || !client.Connected)
                    {
                        error = "its lobby can't be reached";
                        return null;
                    }
                    client.EndConnect(pending);
                    client.ReceiveTimeout = 20000;
                    client.SendTimeout = 10000;
                    var stream = client.GetStream();
                    LobbyProtocol.Write(stream, request);
                    var response = LobbyProtocol.Read(stream, 65536);
                    if (response == null)
                    {
                        // A null read goes through the same catch, so every failure gives one
                        // message.
                        throw new EndOfStreamException();
                    }
                    return response;
                }
            }
            catch (Exception)
            {
                error = "its lobby didn't answer properly";
                return null;
            }
        }

        // ---------------------------------------------------------------
        // Gate the join itself.

        /// <summary>FejdStartup's private join target.</summary>
        private static readonly AccessTools.FieldRef<FejdStartup, ServerJoinData> JoinTarget =
            AccessTools.FieldRefAccess<FejdStartup, ServerJoinData>("m_joinServer");

        /// <summary>Work the background threads hand to the game's main thread.</summary>
        private static readonly System.Collections.Concurrent.ConcurrentQueue<Action> MainThread =
            new System.Collections.Concurrent.ConcurrentQueue<Action>();

        private static Expected _expected;
        private static ZRoutedRpc _registeredOn;

        /// <summary>
        /// Every join to a dedicated server goes through JoinServer: the
        /// realm is lobby-checked first, and a realm that can't prove itself
        /// stops the join and leaves the player on the main menu with a
        /// message.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.JoinServer))]
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPriority(Priority.High)]
        private static bool FejdStartup_JoinServer(FejdStartup __instance, bool __runOriginal)
        {
            // If a higher-priority prefix already cancelled the join, stay out of it.
            if (!__runOriginal)
            {
                return false;
            }
            var target = JoinTarget(__instance);
            // Per-join state is reset so results from a previous server don't carry over to this
            // one.
            _expected = null;
            _gameResult = null;
            _gameNonce = null;
            if (target.m_type != ServerJoinDataType.Dedicated)
            {
                return true;
            }
            var host = target.Dedicated.m_host;
            var port = target.Dedicated.m_port;
            // The registry entry supplies the lobby port; without one the game
            // port + 3 is tried.
            var found = FindRealm(host, port);
            _expected = new Expected
            {
                Host = found?.Host ?? host,
                Port = found?.GamePort ?? port,
                RealmId = found?.RealmId ?? "",
            };
            if (!Enforced)
            {
                WarnUnkeyed();
                return true;
            }
            // Without a registry entry, game port 2456 means lobby port 2459.
            var lobby = found?.Lobby ?? port + 3;
            // The pool thread keeps its own copy, because a later JoinServer replaces _expected.
            var expected = _expected;
            if (DeveloperMode)
            {
                // Joining with warnings, but still check in the background so
                // the log and test commands say whether the realm proved out.
                if (!IsVerified(expected.Host, expected.Port))
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                    {
                        var reason = VerifyLobby(host, lobby, expected.Host, expected.Port, expected.RealmId);
                        if (reason != null)
                        {
                            DevWarning(host + ":" + port, reason);
                        }
                    });
                }
                return true;
            }
            if (IsVerified(expected.Host, expected.Port))
            {
                return true;
            }
            // A second join while a check is running is dropped.
            if (_verifyingJoin)
            {
                return false;
            }
            _verifyingJoin = true;
            UnifiedPopup.Push(new TaskPopup("ValheimMMO", "Checking the realm's identity...", false));
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                string reason;
                try
                {
                    reason = VerifyLobby(host, lobby, expected.Host, expected.Port, expected.RealmId);
                }
                catch (Exception)
                {
                    reason = "its lobby didn't answer properly";
                }
                MainThread.Enqueue(() =>
                {
                    _verifyingJoin = false;
                    UnifiedPopup.Pop();
                    var fejd = FejdStartup.instance;
                    if (fejd == null)
                    {
                        return;
                    }
                    if (reason == null)
                    {
                        // The target is restored and the join is run again. The pass was cached
                        // under the same host and port, so this time the prefix lets it through.
                        JoinTarget(fejd) = target;
                        fejd.JoinServer();
                    }
                    else
                    {
                        JoinTarget(fejd) = ServerJoinData.None;
                        AccessTools.Method(typeof(FejdStartup), "HideAll").Invoke(fejd, null);
                        fejd.m_mainMenu.SetActive(true);
                        UnifiedPopup.Push(new WarningPopup("ValheimMMO",
                            "This server is not an official ValheimMMO realm.\n(" + reason + ")",
                            UnifiedPopup.Pop, false));
                    }
                });
            });
            // False stops the game's own join until the background check answers.
            return false;
        }

        private static bool _verifyingJoin;

        /// <summary>The registry entry whose game port or address matches the join target.</summary>
        private static LobbyClient.Realm FindRealm(string host, int port)
        {
            foreach (var realm in LobbyClient.Known())
            {
                if (realm.GamePort != port)
                {
                    continue;
                }
                if (string.Equals(realm.Host, host, StringComparison.OrdinalIgnoreCase))
                {
                    return realm;
                }
                if (string.Equals(realm.ConnectHost, host, StringComparison.OrdinalIgnoreCase))
                {
                    return realm;
                }
            }
            // Added by raw IP: compare against each registry host's resolved
            // addresses.
            foreach (var realm in LobbyClient.Known())
            {
                if (realm.GamePort != port)
                {
                    continue;
                }
                try
                {
                    // A lookup that throws just skips that entry.
                    if (System.Net.Dns.GetHostAddresses(realm.Host).Any(a => a.ToString() == host))
                    {
                        return realm;
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Result of the game-server part of the check: "ok", the reason it
        /// failed, "waiting" while a challenge is out, or empty.
        /// </summary>
        public static string GameResult => _gameResult ?? (_gameNonce == null ? "" : "waiting");
        private static string _gameResult;
        private static string _gameNonce;
        private static string _pendingPopup;
        private static float _gameDeadline;
        private const float GameAnswerSeconds = 30f;

        /// <summary>Per frame: runs queued main-thread work and the game-server challenge.</summary>
        public static void Tick()
        {
            // Apply handshake results, and anything else the background lobby
            // threads queued, here on the game's own frame.
            for (var i = 0; i < 10 && MainThread.TryDequeue(out var task); i++)
            {
                try
                {
                    task();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Realm identity: " + ex.Message);
                }
            }
            // The failure popup waits until the player is back on the main menu with no game
            // running.
            if (_pendingPopup != null && FejdStartup.instance != null && Game.instance == null
                && UnifiedPopup.IsAvailable())
            {
                UnifiedPopup.Push(new WarningPopup("ValheimMMO", _pendingPopup, UnifiedPopup.Pop, false));
                _pendingPopup = null;
            }
            // A server checks nothing. Losing the network clears the registration and any
            // outstanding challenge.
            if (ZNet.instance == null || ZRoutedRpc.instance == null || ZNet.instance.IsServer())
            {
                if (ZNet.instance == null)
                {
                    _registeredOn = null;
                    _gameNonce = null;
                }
                return;
            }
            if (!Enforced)
            {
                return; // keyless build: nothing to check with
            }
            // Each connection has its own routed RPC instance, so the handler is registered once
            // per instance and the previous results are dropped.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>("ValheimMMO_RealmProof", RPC_Proof);
                _gameResult = null;
                _gameNonce = null;
            }
            // Once there is a result, no further challenge goes out on this connection.
            if (_gameResult != null)
            {
                return;
            }
            var peer = ZNet.instance.GetServerPeer();
            if (peer == null || !peer.IsReady())
            {
                return; // sign-in still running: the challenge goes out once it's in
            }
            if (_gameNonce == null)
            {
                if (_expected == null)
                {
                    // With no expectation from the join, an empty host, port 0 and empty realm are
                    // sent and expected.
                    _expected = new Expected { Host = "", Port = 0, RealmId = "" };
                }
                _gameNonce = RealmCrypto.RandomHex(32);
                // Real time since startup keeps running through pauses; the server gets 30
                // seconds.
                _gameDeadline = Time.realtimeSinceStartup + GameAnswerSeconds;
                var pkg = new ZPackage();
                pkg.Write(_gameNonce);
                pkg.Write(_expected.Host.ToLowerInvariant());
                ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_RealmChallenge", pkg);
            }
            else if (Time.realtimeSinceStartup > _gameDeadline)
            {
                GameFailed("the server didn't prove who it is in time");
            }
        }

        private static void RPC_Proof(long sender, string json)
        {
            var peer = ZNet.instance?.GetServerPeer();
            // Only the server peer's answer to an outstanding challenge is taken; anything else is
            // ignored.
            if (peer == null || sender != peer.m_uid || _gameNonce == null || _expected == null)
            {
                return;
            }
            var nonce = _gameNonce;
            // The nonce is cleared first, so a second answer to the same challenge is ignored.
            _gameNonce = null;
            JObject response;
            bool ok;
            try
            {
                response = JObject.Parse(json ?? "");
                ok = (bool)(response["ok"] ?? false);
            }
            catch (Exception)
            {
                GameFailed("the server's answer is damaged");
                return;
            }
            if (!ok)
            {
                GameFailed((string)response["error"] ?? "no proof");
                return;
            }
            RealmProof proof;
            try
            {
                proof = RealmProof.FromJson(response["proof"]);
            }
            catch (Exception)
            {
                GameFailed("the server's answer is damaged");
                return;
            }
            var expect = new ProofExpectation
            {
                Context = "game",
                RealmId = _expected.RealmId,
                Host = _expected.Host,
                Port = _expected.Port,
                Nonce = nonce,
                Account = SteamManager.Initialized ? SteamUser.GetSteamID().m_SteamID.ToString() : "",
                DevKeysAllowed = DeveloperMode,
            };
            var problem = RealmProofCheck.Check(proof, expect, RealmKeys.Realm,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            if (problem != null)
            {
                GameFailed(problem);
                return;
            }
            _gameResult = "ok";
            Plugin.Log.LogInfo(
                $"Realm identity: the game server proved it is realm '{proof.Realm}' at {proof.Host}:{proof.Port} (key '{proof.Key}')");
        }

        /// <summary>
        /// The game server failed the check: log it and, outside developer
        /// mode, leave the game and tell the player on the main menu.
        /// </summary>
        private static void GameFailed(string why)
        {
            // Setting a result stops Tick from sending another challenge on this connection.
            _gameResult = why;
            _gameNonce = null;
            Plugin.Log.LogWarning(
                $"Realm identity: the game server at {_expected?.Host}:{_expected?.Port} did NOT prove it is an official realm: {why}");
            if (DeveloperMode)
            {
                DevWarning($"{_expected?.Host}:{_expected?.Port}", why);
                return;
            }
            // Tick shows this once the logout has reached the main menu.
            _pendingPopup = "This server is not an official ValheimMMO realm, so you were taken back to the main menu.\n(" + why + ")";
            Game.instance?.Logout(false, true);
        }

        /// <summary>Object for the realm.status test command.</summary>
        public static object Status() => new
        {
            enforced = Enforced,
            developerMode = DeveloperMode,
            lastLobby = LastLobbyResult,
            gameResult = GameResult,
            expected = _expected == null ? null : new
            {
                host = _expected.Host,
                port = _expected.Port,
                realmId = _expected.RealmId,
            },
            trusted = RealmKeys.Realm.Select(k => new { kid = k.Id, devOnly = k.DevOnly, bits = k.Bits })
                .ToArray(),
            verifiedNow = VerifiedNow(),
        };

        private static string[] VerifiedNow()
        {
            lock (Verified)
            {
                return Verified.Where(kv => kv.Value > DateTime.UtcNow).Select(kv => kv.Key).ToArray();
            }
        }

        /// <summary>The licences currently held, for test commands.</summary>
        public static object LicensedNow()
        {
            lock (Verified)
            {
                return Licensed.Select(kv => new
                {
                    host = kv.Key,
                    realm = kv.Value.Realm,
                    name = kv.Value.Name,
                    kind = kv.Value.Kind,
                    id = kv.Value.Id,
                }).ToArray();
            }
        }

        /// <summary>Drop cached proofs (dev key rotations).</summary>
        public static void Forget()
        {
            lock (Verified)
            {
                Verified.Clear();
                Licensed.Clear();
            }
            LastLobbyResult = "";
        }
    }
}
