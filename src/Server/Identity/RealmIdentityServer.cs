/*
 * Signs realm identity proofs for two kinds of caller: a lobby request passed to HandleLobby, and
 * an in-game challenge that arrives over a routed rpc. Startup must run first. It finds the
 * private key (config setting, then environment variable, then systemd credential) and builds the
 * signer. Tick must then be called regularly on the main thread, where it registers the challenge
 * handler on the current ZRoutedRpc and drains queued replies. Both paths check the nonce and
 * host, then sign on a thread-pool worker in Prove, which consults ServerLicense and allows at
 * most two signings at once. Game replies are queued back to the main thread, because routed rpcs
 * are sent only from there.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValheimMMO.Server.Identity
{
    /// <summary>
    /// The server answers with a signed proof that it is allowed to run this realm:
    ///   - in game, a client asks through the routed rpc <c>ValheimMMO_RealmChallenge</c>
    ///     (nonce, host) and gets the proof's JSON back through <c>ValheimMMO_RealmProof</c>;
    ///   - the lobby asks through <see cref="HandleLobby"/> and, on a licensed server, gets
    ///     the licence text itself along with the proof.
    /// On an enforced build only a licensed server signs, and only for a host its licence allows.
    /// </summary>
    public static class RealmIdentityServer
    {
        /// <summary>
        /// Tick registers the challenge name as an incoming handler. The proof name is only used
        /// for the reply sent back to the peer that sent the challenge.
        /// </summary>
        public const string ChallengeRpc = "ValheimMMO_RealmChallenge";
        public const string ProofRpc = "ValheimMMO_RealmProof";

        // Challenges a single peer may send per minute.
        private const int ChallengesPerMinute = 6;

        /// <summary>
        /// _keySetting is bound in Bind and read by KeyPath. _signer stays null until Startup loads
        /// a readable key, and Prove refuses every request while it is null.
        /// </summary>
        private static ConfigEntry<string> _keySetting;
        private static RealmSigner _signer;
        private static string _keyFile;

        /// <summary>
        /// Reason that Status reports while there is no signer. Startup clears it on a successful
        /// load and overwrites it when no key path is found or the read fails.
        /// </summary>
        private static string _keyProblem = "not loaded";

        /// <summary>
        /// Caps concurrent signings at two. Prove waits up to five seconds for a slot, and
        /// otherwise answers that the realm is busy.
        /// </summary>
        private static readonly SemaphoreSlim Signing = new SemaphoreSlim(2);

        // - Proofs are signed on worker threads; only the main thread sends routed rpcs.
        private static readonly ConcurrentQueue<Action> MainThread = new ConcurrentQueue<Action>();

        /// <summary>
        /// The ZRoutedRpc instance the challenge handler is registered on. Tick compares it with
        /// ZRoutedRpc.instance and registers again whenever a different instance appears.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        /// <summary>
        /// Per-sender realtimeSinceStartup stamps of accepted challenges, which RPC_Challenge uses
        /// as a sliding one-minute rate limit.
        /// </summary>
        private static readonly Dictionary<long, Queue<float>> Recent = new Dictionary<long, Queue<float>>();

        public static void Bind(ConfigFile config)
        {
            _keySetting = config.Bind("Realm", "IdentityKeyFile", "",
                "Dedicated server: path of the realm identity PRIVATE key (PEM from "
                + "tools/license/keygen.py). Keep it outside the game folder, owned by root with mode 600, "
                + "and hand it over with systemd LoadCredential. Empty: VALHEIM_MMO_IDENTITY_KEY, then "
                + "$CREDENTIALS_DIRECTORY/realm_identity.pem");
        }

        /// <summary>- For the tests: is the loaded key one this build trusts.</summary>
        public static object Status()
        {
            // trusted compares the signer's id with the embedded realm ids. An untrusted key gets
            // an "untrusted-" id in Startup, so it does not match any embedded id.
            return new
            {
                loaded = _signer != null,
                id = _signer?.Public.Id,
                bits = _signer?.Public.Bits,
                trusted = _signer != null && RealmKeys.Realm.Any(k => k.Id == _signer.Public.Id),
                developer = _signer != null && RealmKeys.Realm.Any(k => k.Id == _signer.Public.Id && k.DevOnly),
                unkeyed = _signer == null ? _keyProblem : null,
                file = _keyFile,
                trustedKeys = RealmKeys.Realm.Select(k => k.Id + (k.DevOnly ? " (dev)" : "")).ToArray()
            };
        }

        /// <summary>
        /// Returns the first non-blank source: the config setting, then VALHEIM_MMO_IDENTITY_KEY,
        /// then realm_identity.pem in CREDENTIALS_DIRECTORY if that file exists. Only the
        /// credential path is checked for existence; a configured path to a missing file reaches
        /// Startup and fails there as an IOException. Null means no source at all.
        /// </summary>
        private static string KeyPath()
        {
            if (!string.IsNullOrWhiteSpace(_keySetting?.Value))
            {
                return _keySetting.Value.Trim();
            }
            var fromEnvironment = Environment.GetEnvironmentVariable("VALHEIM_MMO_IDENTITY_KEY");
            if (!string.IsNullOrWhiteSpace(fromEnvironment))
            {
                return fromEnvironment.Trim();
            }
            // - systemd LoadCredential= hands the key over in the credentials directory.
            var credentials = Environment.GetEnvironmentVariable("CREDENTIALS_DIRECTORY");
            if (!string.IsNullOrEmpty(credentials))
            {
                var fromCredential = Path.Combine(credentials, "realm_identity.pem");
                if (File.Exists(fromCredential))
                {
                    return fromCredential;
                }
            }
            return null;
        }

        /// <summary>
        /// A missing key is logged as an error only when the build embeds realm keys; with an empty
        /// RealmKeys.Realm it is just noted. A key that parses becomes the signer even when it
        /// matches no embedded key, so proofs are still produced under an untrusted id.
        /// </summary>
        public static void Startup()
        {
            _keyFile = KeyPath();
            if (_keyFile == null)
            {
                _keyProblem = "no identity key configured";
                if (RealmKeys.Realm.Length != 0)
                {
                    Plugin.Log.LogError("Realm identity: no identity key configured ([Realm] IdentityKeyFile / VALHEIM_MMO_IDENTITY_KEY / systemd credential realm_identity.pem): official clients will refuse this server");
                    return;
                }
                Plugin.Log.LogInfo("Realm identity: unkeyed build, clients don't check server identity (run tools/license/keygen.py to key a build)");
                return;
            }
            try
            {
                RSAParameters key = RealmCrypto.ParsePrivateKeyPem(File.ReadAllText(_keyFile));
                TrustedKey match = RealmCrypto.Match(key, RealmKeys.Realm);
                // An untrusted key is named from its modulus: the SHA-256 hex of the base64
                // modulus, cut to 8 characters. The same key file therefore always gets the same
                // "untrusted-xxxxxxxx" id.
                string id = match?.Id ?? "untrusted-" + RealmCrypto.Sha256Hex(Convert.ToBase64String(key.Modulus)).Substring(0, 8);
                _signer = new RealmSigner(key, id);
                _keyProblem = null;
                if (match == null)
                {
                    bool keyed = RealmKeys.Realm.Length != 0;
                    Plugin.Log.Log(keyed ? LogLevel.Error : LogLevel.Info,
                        keyed
                            ? string.Format("Realm identity: the key in {0} ({1} bits) is not one this build trusts: official clients will refuse this server (embed its public key with tools/license/keygen.py)", _keyFile, _signer.Public.Bits)
                            : "Realm identity: unkeyed build, the key in " + _keyFile + " signs but clients don't check it (embed its public key with tools/license/keygen.py)");
                }
                else
                {
                    Plugin.Log.LogInfo(string.Format("Realm identity: key '{0}'{1}, {2} bits, from {3}",
                        id, match.DevOnly ? " (DEVELOPER key: only clients in developer mode accept it)" : "", _signer.Public.Bits, _keyFile));
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is CryptographicException || e is FormatException)
            {
                _keyProblem = "the identity key could not be read: " + e.Message;
                Plugin.Log.LogError("Realm identity: could not read the key file " + _keyFile + ": " + e.Message);
            }
        }

        /// <summary>
        /// With no ZRoutedRpc instance, the registration and all rate-limit history are reset, so
        /// the next instance gets a fresh handler and clean windows.
        /// </summary>
        public static void Tick()
        {
            if (ZRoutedRpc.instance == null)
            {
                _registeredOn = null;
                Recent.Clear();
            }
            else if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(ChallengeRpc, RPC_Challenge);
            }
            // At most 20 queued replies run per call, and the rest wait for the next Tick. Each
            // action is caught on its own, so one failing send does not stop the others in the
            // batch.
            for (int handled = 0; handled < 20 && MainThread.TryDequeue(out var action); handled++)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Realm identity: " + e.Message);
                }
            }
        }

        private static JObject Error(string message)
        {
            return new JObject { ["ok"] = false, ["error"] = message };
        }

        /// <summary>
        /// A nonce must be exactly 64 hex digits, which is 32 bytes written in hex. Callers
        /// lower-case it first. Anything else is rejected before any signing work.
        /// </summary>
        private static bool GoodNonce(string nonce)
        {
            return nonce != null && nonce.Length == 64 && nonce.All(Uri.IsHexDigit);
        }

        /// <summary>
        /// Accepts 1 to 253 characters. Each must pass char.IsLetterOrDigit (so any Unicode letter)
        /// or be one of . - : _, which covers DNS names and IPv4 and IPv6 literals.
        /// </summary>
        private static bool GoodHost(string host)
        {
            return !string.IsNullOrEmpty(host) && host.Length <= 253
                && host.All(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == ':' || c == '_');
        }

        /// <summary>
        /// Normalises and checks the input on the caller's thread. On bad input, done runs
        /// synchronously with an ok:false object; otherwise it runs later on a thread-pool worker
        /// with Prove's result.
        /// </summary>
        public static void HandleLobby(JObject request, Action<JObject> done)
        {
            string nonce = ((string)request["nonce"] ?? "").ToLowerInvariant();
            string host = ((string)request["host"] ?? "").Trim().ToLowerInvariant();
            if (!GoodNonce(nonce) || !GoodHost(host))
            {
                done(Error("Bad identity request."));
                return;
            }
            // Lobby proofs carry an empty account. The "lobby" context is what lets Prove attach
            // the licence text.
            int port = ServerLicense.GamePort;
            ThreadPool.QueueUserWorkItem(_ => done(Prove("lobby", host, nonce, "", port)));
        }

        /// <summary>
        /// Runs on worker threads. The signer is read once into a local, so the null check and the
        /// signing use the same instance. Licence checks come before the semaphore, so refused
        /// requests never take a signing slot. Every outcome is a JObject with ok, plus either
        /// proof or error.
        /// </summary>
        private static JObject Prove(string context, string host, string nonce, string account, int port)
        {
            RealmSigner signer = _signer;
            if (signer == null)
            {
                return Error("This server can't prove it is a realm (no identity key).");
            }
            // Evaluated even on an unenforced build, where a failing verdict is ignored but any
            // licence it carries still supplies the realm name.
            LicenseVerdict verdict = ServerLicense.Evaluate(port);
            if (ServerLicense.Enforced)
            {
                if (!verdict.Ok)
                {
                    return Error("This server is not licensed as a ValheimMMO realm.");
                }
                if (!verdict.License.AllowsHost(host))
                {
                    return Error("This realm is not licensed for the address " + host + ".");
                }
            }
            // Blocks the worker for up to 5 s. On timeout it returns before the try block, so
            // Release in finally runs only after a successful Wait.
            if (!Signing.Wait(TimeSpan.FromSeconds(5)))
            {
                return Error("The realm is busy. Try again.");
            }
            try
            {
                // The proof binds the context, the realm name (empty without a licence), host,
                // port, nonce, account and the current Unix time in seconds.
                RealmProof proof = RealmProof.Make(signer, context, verdict.License?.Realm ?? "", host, port, nonce, account,
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                var answer = new JObject { ["ok"] = true, ["proof"] = proof.ToJson() };
                // Licence text goes only into lobby answers on an enforced build whose verdict
                // passed.
                if (context == "lobby" && ServerLicense.Enforced && verdict.Ok)
                {
                    answer["license"] = ServerLicense.TextForClients();
                }
                return answer;
            }
            catch (Exception e) when (e is CryptographicException || e is ArgumentException)
            {
                Plugin.Log.LogWarning("Realm identity: could not sign: " + e.Message);
                return Error("The realm could not prove who it is.");
            }
            finally
            {
                Signing.Release();
            }
        }

        /// <summary>
        /// Only a server answers, and never a challenge from its own uid. The rate limit is applied
        /// before the package is read, so malformed challenges still use up the sender's allowance.
        /// Throttled, malformed or invalid challenges get no reply at all.
        /// </summary>
        private static void RPC_Challenge(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || sender == ZNet.GetUID())
            {
                return;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null)
            {
                return;
            }
            if (!Recent.TryGetValue(sender, out var times))
            {
                Recent[sender] = times = new Queue<float>();
            }
            // Drops stamps older than 60 s. With six stamps at 0, 10, 20, 30, 40 and 50 s, a
            // challenge at 61 s removes the 0 s stamp, leaves five, and is accepted.
            while (times.Count > 0 && Time.realtimeSinceStartup - times.Peek() > 60f)
            {
                times.Dequeue();
            }
            if (times.Count >= ChallengesPerMinute)
            {
                return;
            }
            times.Enqueue(Time.realtimeSinceStartup);
            // Bounds memory: once more than 1000 senders are tracked, every window is reset,
            // including the stamp just recorded.
            if (Recent.Count > 1000)
            {
                Recent.Clear();
            }
            string nonce;
            string host;
            try
            {
                nonce = pkg.ReadString().ToLowerInvariant();
                host = pkg.ReadString().Trim().ToLowerInvariant();
            }
            catch (Exception)
            {
                return;
            }
            if (!GoodNonce(nonce) || !GoodHost(host))
            {
                return;
            }
            // The account placed in the proof is the peer socket's host name, or empty when the
            // peer has no socket.
            string account = peer.m_socket?.GetHostName() ?? "";
            int port = ServerLicense.GamePort;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Serialised compactly, because the reply travels as a single string argument.
                string reply = Prove("game", host, nonce, account, port).ToString(Formatting.None);
                // The send runs later in Tick. ZRoutedRpc.instance is read again at that point, so
                // the reply is dropped if the instance is gone by then.
                MainThread.Enqueue(() => ZRoutedRpc.instance?.InvokeRoutedRPC(sender, ProofRpc, reply));
            });
        }
    }
}
