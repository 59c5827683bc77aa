/*
 * Checks a signed licence file and returns a LicenseVerdict that holds the failure reason,
 * warnings, days left and the parsed licence. Evaluate and CheckForRealm share one private Check.
 * Evaluate also ties the licence to this machine's fingerprint. CheckForRealm skips the machine
 * but then requires the realm id and host to match. Check works in a fixed order: it parses the
 * JSON, picks the key, decodes base64 and verifies the signature over the raw payload bytes, then
 * parses the payload. Only after that does it apply the version, revocation, content, machine,
 * timing and port rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValheimMMO.Server.Identity
{
    /// <summary>
    /// A licence file:
    ///   {"format":"valheimmmo-license-1","key":"<licensing-key-id>",
    ///    "payload":b64(payload JSON),"sig":b64(signature)}
    /// The signature covers SignedPrefix followed by the payload bytes. A
    /// dedicated server's own licence must also match the machine's
    /// fingerprint, so only that box can use it.
    /// </summary>
    public static class LicenseDoc
    {
        /// <summary>
        /// The file's "format" value must equal this exactly, and any other value is rejected
        /// before a key is even looked up.
        /// </summary>
        public const string Format = "valheimmmo-license-1";

        /// <summary>Signed ahead of the payload bytes.</summary>
        public const string SignedPrefix = "ValheimMMO server license v1\n";

        /// <summary>
        /// When 14 or fewer days remain, a warning is added. For example, 3.2 days left is reported
        /// as "expires in 4 days" because the count is rounded up with Math.Ceiling.
        /// </summary>
        public const int WarnDays = 14;

        /// <summary>
        /// Check a licence as a dedicated server's own (its machine and game port).
        /// </summary>
        public static LicenseVerdict Evaluate(string fileText, IList<TrustedKey> licensingKeys,
            ICollection<string> revoked, MachineFingerprint machine, int gamePort, DateTime utcNow)
            => Check(fileText, licensingKeys, revoked, machine, checkMachine: true,
                gamePort, utcNow);

        /// <summary>
        /// Check a licence a realm showed to a client. Same signature, timing
        /// and revocation rules, plus the realm and host; the machine is not
        /// checked.
        /// </summary>
        public static LicenseVerdict CheckForRealm(string licenceText,
            IList<TrustedKey> licensingKeys, ICollection<string> revoked,
            string realmId, string host, int gamePort, DateTime utcNow)
        {
            // Check skips the port test when gamePort is zero or negative, so this guard makes a
            // realm's licence always face the port check.
            if (gamePort <= 0)
            {
                return LicenseVerdict.Fail("no game port to check");
            }
            var verdict = Check(licenceText, licensingKeys, revoked, null,
                checkMachine: false, gamePort, utcNow);
            if (!verdict.Ok)
            {
                return verdict;
            }
            // A null realmId is compared as an empty string. Check has already failed any licence
            // with an empty realm, so a null realmId never matches.
            if (!string.Equals(verdict.License.Realm, realmId ?? "", StringComparison.Ordinal))
            {
                return LicenseVerdict.Fail(
                    $"the licence is for realm '{verdict.License.Realm}', not '{realmId}'",
                    verdict.License, verdict.KeyId);
            }
            if (!verdict.License.AllowsHost(host ?? ""))
            {
                return LicenseVerdict.Fail($"the licence doesn't name {host}", verdict.License, verdict.KeyId);
            }
            return verdict;
        }

        private static LicenseVerdict Check(string fileText, IList<TrustedKey> licensingKeys,
            ICollection<string> revoked, MachineFingerprint machine, bool checkMachine,
            int gamePort, DateTime utcNow)
        {
            if (string.IsNullOrWhiteSpace(fileText))
            {
                return LicenseVerdict.Fail("no licence file");
            }
            JObject doc;
            try
            {
                doc = ParseJson(fileText);
            }
            catch (JsonException)
            {
                return LicenseVerdict.Fail("the licence file is not valid JSON");
            }
            if ((string)doc["format"] != Format)
            {
                return LicenseVerdict.Fail("not a ValheimMMO licence (format)");
            }
            var keyId = (string)doc["key"] ?? "";
            // Keys flagged DevOnly are never used for licences. A null key list fails the same way
            // as an unknown id, and with duplicate ids the first match wins.
            var key = licensingKeys == null ? null
                : licensingKeys.FirstOrDefault(k => k.Id == keyId && !k.DevOnly);
            if (key == null)
            {
                return LicenseVerdict.Fail($"signed with an unknown licensing key '{keyId}'", null, keyId);
            }
            byte[] payload;
            byte[] sig;
            try
            {
                // A missing "payload" or "sig" decodes to an empty array, so it reaches the
                // signature check instead of throwing.
                payload = Convert.FromBase64String((string)doc["payload"] ?? "");
                sig = Convert.FromBase64String((string)doc["sig"] ?? "");
            }
            catch (FormatException)
            {
                return LicenseVerdict.Fail("the licence is damaged (base64)", null, keyId);
            }

            // Only the exact bytes that were signed count: prefix, then the
            // payload bytes exactly as they are in the file (no reserialising).
            var prefix = System.Text.Encoding.UTF8.GetBytes(SignedPrefix);
            // The message is the UTF-8 prefix bytes followed directly by the payload bytes, with
            // no separator beyond the prefix's trailing newline.
            var message = prefix.Concat(payload).ToArray();
            if (!RealmCrypto.Verify(key, message, sig))
            {
                return LicenseVerdict.Fail(
                    "the licence's signature does not match (edited or forged)", null, keyId);
            }
            // The payload is parsed only after the signature passes. A "contents are damaged"
            // failure therefore means a trusted key signed content that doesn't parse.
            var license = ParsePayload(payload, out var problem);
            if (license == null)
            {
                return LicenseVerdict.Fail($"the licence's contents are damaged: {problem}", null, keyId);
            }

            // The result is built here so that the machine and expiry warnings collect on it. Each
            // later failure returns a new verdict that keeps the licence and key id but drops
            // these warnings.
            var result = new LicenseVerdict { License = license, KeyId = keyId };
            // ParsePayload sets V to 0 when "v" is absent, so a payload without a version fails
            // here.
            if (license.V != 1)
            {
                return LicenseVerdict.Fail($"unknown licence version {license.V}", license, keyId);
            }
            if (revoked != null && revoked.Contains(license.Id))
            {
                return LicenseVerdict.Fail($"licence {license.Id} has been revoked", license, keyId);
            }
            // ParsePayload has already dropped blank hostnames and ports outside 1 to 65535, so a
            // list holding only such entries counts as empty.
            if (string.IsNullOrEmpty(license.Realm) || license.Hostnames.Count == 0
                || license.Ports.Count == 0)
            {
                return LicenseVerdict.Fail("the licence names no realm, hostname or port", license, keyId);
            }
            if (checkMachine)
            {
                if (machine == null || license.Machine == null)
                {
                    return LicenseVerdict.Fail("no machine fingerprint", license, keyId);
                }
                // A machine id of "none" is refused even when the licence names "none" too.
                if (machine.Id == "none" || machine.Id != license.Machine.Id)
                {
                    return LicenseVerdict.Fail(
                        "the licence is for another machine (machine id differs)", license, keyId);
                }
                // Host and network cards drift under docker or a cloud VM: either
                // field still matching keeps the dedicated server running.
                var hostMatch = machine.Host == license.Machine.Host;
                var macMatch = machine.Mac == license.Machine.Mac;
                // Both fields differing fails. Exactly one differing passes, with the matching
                // warning added below.
                if (!hostMatch && !macMatch)
                {
                    return LicenseVerdict.Fail(
                        "the licence is for another machine (host name and network card differ)",
                        license, keyId);
                }
                if (!hostMatch)
                {
                    result.Warnings.Add("this machine's host name changed since the licence was made: "
                        + "issue a new licence soon");
                }
                if (!macMatch)
                {
                    result.Warnings.Add("this machine's network card changed since the licence was made: "
                        + "issue a new licence soon");
                }
            }
            // This allows one day of clock skew. A licence issued 20 hours ahead passes, while one
            // issued 30 hours ahead fails.
            if (utcNow < license.Issued.AddDays(-1))
            {
                return LicenseVerdict.Fail("the licence starts in the future (is the clock right?)", license, keyId);
            }
            // This is fractional days, and it goes negative once Expires has passed.
            result.DaysLeft = (license.Expires - utcNow).TotalDays;
            if (result.DaysLeft < 0)
            {
                // With GraceDays 7, DaysLeft -3 passes in grace with a warning, while -7.5 fails.
                // With GraceDays 0, any negative value fails.
                if (result.DaysLeft < -license.GraceDays)
                {
                    return LicenseVerdict.Fail(
                        $"the licence expired on {license.Expires:yyyy-MM-dd} (grace of "
                        + $"{license.GraceDays} days is over)", license, keyId);
                }
                result.InGrace = true;
                result.Warnings.Add(
                    $"THE LICENCE EXPIRED on {license.Expires:yyyy-MM-dd}: the server stops "
                    + $"after {license.Expires.AddDays(license.GraceDays):yyyy-MM-dd HH:mm} UTC. "
                    + "Renew it now");
            }
            else if (result.DaysLeft <= WarnDays)
            {
                result.Warnings.Add(
                    $"the licence expires in {Math.Ceiling(result.DaysLeft):0} days "
                    + $"({license.Expires:yyyy-MM-dd}): renew it");
            }
            // A gamePort of zero or less skips this test. Evaluate relies on the caller for that,
            // while CheckForRealm has already rejected it.
            if (gamePort > 0 && !license.Ports.Contains(gamePort))
            {
                return LicenseVerdict.Fail(
                    $"the licence doesn't cover game port {gamePort} (it allows "
                    + $"{string.Join(", ", license.Ports.Select(p => p.ToString()).ToArray())})",
                    license, keyId);
            }
            result.Ok = true;
            return result;
        }

        /// <summary>The licence payload's JSON, as found under "payload".</summary>
        public static LicensePayload ParsePayload(byte[] payload, out string error)
        {
            error = null;
            try
            {
                // The payload bytes are read as UTF-8 text and parsed without date conversion.
                var json = ParseJson(System.Text.Encoding.UTF8.GetString(payload));
                // String fields default to empty. Kind and hostnames are trimmed and lowercased,
                // and ports must be whole numbers (a non-integer value throws) within 1 to 65535.
                // GraceDays is clamped to 0 to 30, so 45 becomes 30 and -5 becomes 0. A missing or
                // badly formed "issued" or "expires" value throws a FormatException from Date.
                var license = new LicensePayload
                {
                    V = (int?)json["v"] ?? 0,
                    Id = (string)json["id"] ?? "",
                    Realm = (string)json["realm"] ?? "",
                    Name = (string)json["name"] ?? "",
                    Note = (string)json["note"] ?? "",
                    Kind = (((string)json["kind"]) ?? "").Trim().ToLowerInvariant(),
                    Hostnames = (json["hostnames"] as JArray)?
                        .Select(h => (((string)h) ?? "").Trim().ToLowerInvariant())
                        .Where(h => h.Length > 0).ToList() ?? new List<string>(),
                    Ports = (json["ports"] as JArray)?.Select(p => (int)p)
                        .Where(p => p > 0 && p < 65536).ToList() ?? new List<int>(),
                    Machine = MachineFingerprint.Parse((string)json["machine"]),
                    Issued = Date((string)json["issued"]),
                    Expires = Date((string)json["expires"]),
                    GraceDays = Math.Max(0, Math.Min(30, (int?)json["graceDays"] ?? 0)),
                    Features = (json["features"] as JArray)?.Select(f => (string)f ?? "").ToList()
                        ?? new List<string>(),
                };
                // Without a fingerprint the payload is refused, even for realm checks that never
                // compare the machine.
                if (license.Machine == null)
                {
                    error = "machine fingerprint";
                    return null;
                }
                return license;
            }
            catch (Exception ex) when (ex is JsonException || ex is FormatException
                || ex is InvalidCastException || ex is ArgumentException || ex is OverflowException)
            {
                // Newtonsoft throws JsonReaderException/JsonSerializationException
                // for bad text or the wrong shape; the rest cover numbers and
                // strings that parse but make no sense.
                error = ex.GetType().Name;
                // The caller gets only the exception type name, such as JsonReaderException, as
                // the reason.
                return null;
            }
        }

        /// <summary>
        /// JSON without date guessing, so a date stays text exactly as it was
        /// signed.
        /// </summary>
        private static JObject ParseJson(string text)
        {
            // With DateParseHandling.None, date-like strings stay strings, so Date parses them
            // with its own exact formats.
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                return JObject.Load(reader);
            }
        }

        /// <summary>
        /// A plain date parses to midnight UTC, so a licence expiring on a plain date ends at the
        /// start of that day. A null or empty value throws a FormatException, which ParsePayload
        /// catches.
        /// </summary>
        private static DateTime Date(string s)
        {
            // Either a UTC "...Z" timestamp or a plain date taken as UTC; both
            // parse to a UTC instant here.
            return DateTime.ParseExact(s ?? "",
                new[] { "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd" },
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }
    }
}
