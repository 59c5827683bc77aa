using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Server.Identity;

namespace ValheimMMO.Server.Hub
{
    // THE REALM'S IDENTITY KEY: a private key (PEM) that signs the requests this realm sends
    // to the hub. It must match one of the realm keys this build trusts.
    public static class HubKey
    {
        private static ConfigFile _config;
        private static RealmSigner _signer;
        /// <summary>
        /// Set at the start of Load, so a failed load isn't retried on every call; only Reset
        /// clears it.
        /// </summary>
        private static bool _tried;

        public static void Bind(ConfigFile config) => _config = config;

        // The signer over this realm's own key, or null with Problem saying why. Loaded the
        // first time it's asked.
        public static RealmSigner Signer
        {
            get
            {
                if (!_tried) { Load(); }
                return _signer;
            }
        }

        /// <summary>
        /// Reading Problem triggers the first load if none has been tried.
        /// </summary>
        public static string Problem => Signer == null ? _problem : null;
        private static string _problem = "not loaded";

        // The calls to the website speak this key's id.
        public static string KeyId => Signer?.Public.Id ?? "";

        // Tests reload the signing key file between cases.
        public static void Reset()
        {
            // The old signer is disposed and _tried cleared, so the next Signer read loads the
            // file again.
            _signer?.Dispose();
            _signer = null;
            _tried = false;
        }

        // Where this realm's identity key is: the [Realm] IdentityKeyFile setting, then the
        // VALHEIM_MMO_IDENTITY_KEY environment variable, then a systemd credential. None: null.
        private static string KeyPath()
        {
            // The first non-blank source wins. The setting is found by TryGetEntry, so it counts
            // only if some code has bound it on this config.
            if (_config != null && _config.TryGetEntry("Realm", "IdentityKeyFile", out ConfigEntry<string> entry) && !string.IsNullOrWhiteSpace(entry.Value)) { return entry.Value.Trim(); }
            var fromEnv = Environment.GetEnvironmentVariable("VALHEIM_MMO_IDENTITY_KEY");
            if (!string.IsNullOrWhiteSpace(fromEnv)) { return fromEnv.Trim(); }
            // CredentialStore contract: auto-discover the normal systemd credential under CREDENTIALS_DIRECTORY.
            var credentialsDir = Environment.GetEnvironmentVariable("CREDENTIALS_DIRECTORY");
            // The credential is taken only if the file exists; paths from the setting and the
            // environment are returned unchecked.
            if (!string.IsNullOrEmpty(credentialsDir) && File.Exists(Path.Combine(credentialsDir, "realm_identity.pem"))) { return Path.Combine(credentialsDir, "realm_identity.pem"); }
            return null;
        }

        private static void Load()
        {
            _tried = true;
            var path = KeyPath();
            if (path == null) { _problem = "no realm identity key configured"; return; }
            try
            {
                var parameters = RealmCrypto.ParsePrivateKeyPem(File.ReadAllText(path));
                // The key must match one of RealmKeys.Realm; the matched id becomes KeyId.
                var match = RealmCrypto.Match(parameters, RealmKeys.Realm);
                if (match == null) { _problem = "the realm identity key is not one this build trusts"; return; }
                _signer = new RealmSigner(parameters, match.Id);
                _problem = null;
                Plugin.Log.LogInfo("Realm hub: signing with realm key '" + match.Id + "'");
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is CryptographicException || e is FormatException)
            {
                // Other exception types are not caught here.
                _problem = "the realm identity key could not be read";
                Plugin.Log.LogError("Realm hub: could not read the realm identity key: " + e.Message);
            }
        }

        // A signature under this realm's key, or null when there is no key to sign with.
        public static string Sign(string text)
        {
            var signer = Signer;
            // With no key the signature is null; CallBlocking already stops before signing in that
            // case.
            return signer == null ? null : Convert.ToBase64String(signer.Sign(Encoding.UTF8.GetBytes(text)));
        }

        // A signature check against the accepted realm keys; a dev-only key counts only while
        // the test bridge is on.
        public static bool Verify(string keyId, string text, string sigB64)
        {
            var key = RealmKeys.Realm.FirstOrDefault(k => k.Id == keyId);
            // An unknown key id, or a dev-only key with the test bridge off, fails before the
            // signature is even decoded.
            if (key == null || (key.DevOnly && !Automation.TestBridge.Enabled)) { return false; }
            byte[] sig;
            try { sig = Convert.FromBase64String(sigB64 ?? ""); } catch (FormatException) { return false; }
            var bytes = Encoding.UTF8.GetBytes(text);
            return RealmCrypto.Verify(key, bytes, sig);
        }

        public static string Sha256Hex(string text) => RealmCrypto.Hex(RealmCrypto.Sha256(Encoding.UTF8.GetBytes(text ?? "")));

        /// <summary>
        /// Invariant culture keeps the digits plain ASCII in any locale, matching the number sent
        /// as "time".
        /// </summary>
        public static string Unix(long t) => t.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
