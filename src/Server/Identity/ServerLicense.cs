/*
 * Enforces the server licence on a dedicated server when the build embeds licensing keys. Startup
 * records the game port and machine fingerprint. Each evaluation passes the cached licence text,
 * embedded keys, revocations, fingerprint, port and current UTC time to LicenseDoc.Evaluate. Tick
 * re-evaluates once a minute, throttles its warning logs and calls Refuse on failure; a Harmony
 * prefix on ZNet.RPC_PeerInfo also evaluates when a player's peer info arrives and turns that
 * player away. The licence text is cached under a lock, because RealmIdentityServer reaches it
 * from signing workers.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Server.Identity
{
    /// <summary>
    /// The realm side of the licensing model: the server checks this machine's signed licence
    /// against the licensing keys and revocations embedded in RealmKeys, turns players away
    /// and stops when it is not licensed.
    /// </summary>
    [HarmonyPatch]
    public static class ServerLicense
    {
        /// <summary>Process exit code when the server refuses to run unlicensed.</summary>
        public const int RefuseExitCode = 78;

        /// <summary>
        /// Tick evaluates at most once per CheckSeconds. Warnings repeat every 21600 s (six hours),
        /// or every 600 s while the verdict is in grace.
        /// </summary>
        private const float CheckSeconds = 60f;
        private const float WarnSeconds = 21600f;

        /// <summary>
        /// Lock guards _text, _readAt and _readFrom, which Text reaches from both the main thread
        /// and signing workers.
        /// </summary>
        private static readonly TimeSpan Reread = TimeSpan.FromMinutes(10);
        private static readonly object Lock = new object();

        private static ConfigEntry<string> _fileSetting;

        // - The licence text is cached and read again after Reread or when its path changes.
        private static string _text;
        private static DateTime _readAt = DateTime.MinValue;
        private static string _readFrom;

        // - This machine's fingerprint.
        private static MachineFingerprint _machine;

        // - From the command line (the server is started with -port N).
        private static volatile int _port;
        /// <summary>
        /// Both times use realtimeSinceStartup and start at zero, so the first Tick checks at once
        /// and may warn at once.
        /// </summary>
        private static float _nextCheck;
        private static float _nextWarn;
        /// <summary>
        /// Set by the first Refuse, so later calls from Tick or the peer-info patch neither log nor
        /// quit again.
        /// </summary>
        private static bool _quitting;

        /// <summary>
        /// True when a licensing key is embedded; an unkeyed build does not enforce the licence.
        /// </summary>
        public static bool Enforced { get { return RealmKeys.Licensing.Length > 0; } }

        /// <summary>
        /// The game port this server listens on, read from the command line (-port), falling back
        /// to the stock port.  Valid after Startup().
        /// </summary>
        public static int GamePort { get { return _port; } }

        /// <summary>
        /// This machine's fingerprint, which licences are bound to.
        /// </summary>
        public static MachineFingerprint Machine { get { return _machine ?? (_machine = MachineFingerprint.OfThisMachine()); } }

        public static void Bind(ConfigFile config)
        {
            _fileSetting = config.Bind("Realm", "LicenseFile", "",
                "Dedicated server: path of this machine's licence (server_license.json from tools/license/make_license.py). "
                + "Empty: VALHEIM_MMO_LICENSE, then $CREDENTIALS_DIRECTORY/server_license.json, then config/ValheimMMO/server_license.json");
        }

        /// <summary>
        /// Must run before Evaluate or GamePort is relied on, since _port is zero until then. A
        /// failing verdict here only logs its warnings; stopping is left to Tick and the peer-info
        /// patch.
        /// </summary>
        public static void Startup()
        {
            _port = PortArgument();
            _machine = MachineFingerprint.OfThisMachine();
            Plugin.Log.LogInfo(string.Format("Licence: this machine's fingerprint is {0}  (tools/license/make_license.py --fingerprint ...)", _machine));
            if (!Enforced)
            {
                Plugin.Log.LogWarning("Licence: UNKEYED BUILD - no licensing key is embedded (Server/Identity/RealmKeys.cs), so the server licence is NOT enforced. Run tools/license/keygen.py before a release.");
                return;
            }
            LicenseVerdict verdict = Evaluate();
            if (verdict.Ok)
            {
                Plugin.Log.LogInfo("Licence: valid - " + Describe(verdict));
            }
            foreach (string warning in verdict.Warnings)
            {
                Plugin.Log.LogWarning("Licence: " + warning);
            }
        }

        /// <summary>
        /// Does work at most once per CheckSeconds, however often it is called. A failed verdict at
        /// any check calls Refuse, which stops the server.
        /// </summary>
        public static void Tick()
        {
            if (Time.realtimeSinceStartup < _nextCheck)
            {
                return;
            }
            _nextCheck = Time.realtimeSinceStartup + CheckSeconds;
            if (!Enforced)
            {
                if (Time.realtimeSinceStartup >= _nextWarn)
                {
                    _nextWarn = Time.realtimeSinceStartup + WarnSeconds;
                    Plugin.Log.LogWarning("Licence: unkeyed build, licence not enforced.");
                }
                return;
            }
            LicenseVerdict verdict = Evaluate();
            if (!verdict.Ok)
            {
                Refuse(verdict.Problem);
                return;
            }
            if (verdict.Warnings.Count > 0 && Time.realtimeSinceStartup >= _nextWarn)
            {
                // With warnings present and the verdict in grace, they repeat every 600 s of real
                // time; otherwise they repeat every 21600 s.
                _nextWarn = Time.realtimeSinceStartup + (verdict.InGrace ? 600f : WarnSeconds);
                foreach (string warning in verdict.Warnings)
                {
                    Plugin.Log.LogWarning("Licence: " + warning);
                }
            }
        }

        /// <summary>
        /// A negative gamePort (the default) means the port taken from the command line. Prove
        /// passes the port it captured before queuing.
        /// </summary>
        public static LicenseVerdict Evaluate(int gamePort = -1)
        {
            return LicenseDoc.Evaluate(Text(), RealmKeys.Licensing, RealmKeys.RevokedLicenses, Machine,
                gamePort >= 0 ? gamePort : _port, DateTime.UtcNow);
        }

        /// <summary>
        /// Unlike the identity key lookup, this always yields a path: the config-folder fallback is
        /// returned whether or not that file exists.
        /// </summary>
        public static string FilePath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_fileSetting?.Value))
                {
                    return _fileSetting.Value.Trim();
                }
                var fromEnvironment = Environment.GetEnvironmentVariable("VALHEIM_MMO_LICENSE");
                if (!string.IsNullOrWhiteSpace(fromEnvironment))
                {
                    return fromEnvironment.Trim();
                }
                var credentials = Environment.GetEnvironmentVariable("CREDENTIALS_DIRECTORY");
                if (!string.IsNullOrEmpty(credentials))
                {
                    var fromCredential = Path.Combine(credentials, "server_license.json");
                    if (File.Exists(fromCredential))
                    {
                        return fromCredential;
                    }
                }
                return Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "server_license.json");
            }
        }

        /// <summary>
        /// Returns the same cached text that Evaluate uses. It is empty when the file is missing,
        /// 64 KiB or larger, or unreadable.
        /// </summary>
        public static string TextForClients()
        {
            return Text();
        }

        /// <summary>
        /// Rereads when nothing is cached, when the resolved path has changed, or when the last
        /// read is older than ten minutes. A missing, oversized or unreadable file caches an empty
        /// string, and that string is kept for the full interval just like real text.
        /// </summary>
        private static string Text()
        {
            lock (Lock)
            {
                string path = FilePath;
                if (_text == null || path != _readFrom || DateTime.UtcNow - _readAt > Reread)
                {
                    _readFrom = path;
                    _readAt = DateTime.UtcNow;
                    try
                    {
                        _text = File.Exists(path) && new FileInfo(path).Length < 65536L ? File.ReadAllText(path) : "";
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        _text = "";
                    }
                }
                return _text;
            }
        }

        /// <summary>
        /// Takes the first "-port" followed by a positive integer. For example, "-name X -port
        /// 2457" gives 2457; "-port 0", or "-port" as the last argument, falls back to 2456.
        /// </summary>
        private static int PortArgument()
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "-port" && int.TryParse(args[i + 1], out int port) && port > 0)
                {
                    return port;
                }
            }
            return 2456;
        }

        /// <summary>
        /// Builds the one-line summary that Startup logs. It is empty when the verdict carries no
        /// licence.
        /// </summary>
        private static string Describe(LicenseVerdict verdict)
        {
            LicensePayload license = verdict.License;
            if (license == null)
            {
                return "";
            }
            return "licence " + license.Id + " for realm '" + license.Realm + "' ("
                + string.Join(", ", license.Hostnames.ToArray()) + "; ports "
                + string.Join(", ", license.Ports.Select(p => p.ToString()).ToArray()) + "), "
                + string.Format("signed with '{0}', expires {1:yyyy-MM-dd}", verdict.KeyId, license.Expires);
        }

        /// <summary>
        /// Runs at most once per process because of _quitting. Connected peers are sent the Error
        /// rpc, then Application.Quit ends the process with RefuseExitCode as its exit code.
        /// </summary>
        private static void Refuse(string why)
        {
            if (_quitting)
            {
                return;
            }
            _quitting = true;
            string rule = new string('=', 100);
            Plugin.Log.LogError(rule);
            Plugin.Log.LogError("THIS SERVER IS NOT LICENSED TO RUN A VALHEIMMMO REALM: " + why);
            Plugin.Log.LogError(string.Format("Licence file: {0}   This machine: {1}", FilePath, Machine));
            Plugin.Log.LogError("The owner makes licences with tools/license/make_license.py (docs/HOSTING.md, 'Realm keys and licence'). Stopping.");
            Plugin.Log.LogError(rule);
            if (ZNet.instance != null)
            {
                foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToList())
                {
                    peer.m_rpc?.Invoke("Error", 5);
                }
            }
            Application.Quit(RefuseExitCode);
        }

        /// <summary>
        /// Runs first among prefixes on ZNet.RPC_PeerInfo. Returning false skips the game's
        /// handling of that peer info. Only dedicated servers on an enforced build check. A failure
        /// both turns the player away and stops the whole server through Refuse.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool ZNet_RPC_PeerInfo(ZNet __instance, ZRpc rpc)
        {
            if (!__instance.IsServer() || !__instance.IsDedicated() || !Enforced)
            {
                return true;
            }
            LicenseVerdict verdict = Evaluate();
            if (verdict.Ok)
            {
                return true;
            }
            Plugin.Log.LogError("Licence: a player was turned away: " + verdict.Problem);
            rpc.Invoke("Error", 5);
            Refuse(verdict.Problem);
            return false;
        }

        /// <summary>
        /// Evaluates afresh, so a call may reread the licence file. Dates use a literal Z suffix,
        /// and daysLeft is rounded to two decimals, or null when there is no licence.
        /// </summary>
        public static object Status()
        {
            LicenseVerdict verdict = Evaluate();
            LicensePayload license = verdict.License;
            return new
            {
                enforced = Enforced,
                file = FilePath,
                fileExists = File.Exists(FilePath),
                machine = Machine.ToString(),
                port = _port,
                ok = verdict.Ok,
                problem = verdict.Problem,
                warnings = verdict.Warnings.ToArray(),
                keyId = verdict.KeyId,
                license = license != null
                    ? new
                    {
                        id = license.Id,
                        realm = license.Realm,
                        name = license.Name,
                        kind = license.Kind,
                        hostnames = license.Hostnames.ToArray(),
                        ports = license.Ports.ToArray(),
                        machine = license.Machine?.ToString(),
                        issued = license.Issued.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                        expires = license.Expires.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                        graceDays = license.GraceDays,
                        features = license.Features.ToArray()
                    }
                    : null,
                daysLeft = license != null ? Math.Round(verdict.DaysLeft, 2) : (double?)null,
                inGrace = verdict.InGrace,
                licensingKeys = RealmKeys.Licensing.Select(k => k.Id).ToArray(),
                revoked = RealmKeys.RevokedLicenses.Length
            };
        }
    }
}
