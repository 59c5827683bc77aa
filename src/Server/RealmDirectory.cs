using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using ValheimMMO.Core;

namespace ValheimMMO.Server
{
    // Realms can be chosen the moment you enter the game, before anyone has
    // logged in: one HTTP read, the list cached until the next one lands,
    // built-in list if there never is one.
    //
    // The whole file is untrusted: every row is checked and clamped, and
    // the directory decides what you see, never who you are - a realm must
    // still prove who it is before you can enter.
    public static class RealmDirectory
    {
        // Where the list lives. Override in config; empty turns the
        // directory off entirely.
        public const string DefaultUrl = "https://realms.example/realms.json";

        /// <summary>
        /// The same 16 also caps the parser's nesting depth.
        /// </summary>
        public const int MaxRealms = 16; // a directory lists a handful of realms
        /// <summary>
        /// Caps both the downloaded body and the cache file read at start.
        /// </summary>
        public const int MaxBytes = 64 * 1024;
        public const int TimeoutSeconds = 5;
        /// <summary>
        /// Measured in realtimeSinceStartup seconds.
        /// </summary>
        private const float RefetchAfter = 30f;

        // Plain http (or file:) is accepted only with CustomRealms on. The
        // public URL is always https.
        public static ConfigEntry<string> Url;
        /// <summary>
        /// When not null, it wins over the configured URL.
        /// </summary>
        public static string TestUrl; // in-memory override, tests only

        /// <summary>
        /// 1 to 32 characters, lower-case letters, digits, '_' and '-', not starting with '_' or
        /// '-'.
        /// </summary>
        private static readonly Regex IdRule = new Regex("^[a-z0-9][a-z0-9_-]{0,31}$");
        /// <summary>
        /// 1 to 253 characters, starting and ending with a letter or digit; a host containing ':'
        /// never matches.
        /// </summary>
        private static readonly Regex HostRule = new Regex("^[A-Za-z0-9]([A-Za-z0-9.-]{0,251}[A-Za-z0-9])?$");

        public static string LastResult { get; private set; } = "";
        public static string Source { get; private set; } = "built-in";
        public static int Fetches { get; private set; }

        /// <summary>
        /// Far in the past, so the first Refresh is never held back by RefetchAfter.
        /// </summary>
        private static float _fetchedAt = -1000f;
        private static UnityWebRequest _request;
        // Fetched once per game start, not on every visit to the log-in
        // screen.
        private static bool _fetchedOnce;
        private static string CachePath
        {
            get { return System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), "realms_directory.json"); }
        }

        public static void Bind(ConfigFile config)
        {
            Url = config.Bind("Realms", "DirectoryUrl", DefaultUrl,
                "Where the game reads the list of realms (it is checked: a realm must still prove who it is before you can enter). Empty = only the realms built into this version");
        }

        // ------------ Parsing: the whole file is untrusted ------------ //

        // null on anything short of a usable list; the caller keeps what it
        // had. One bad row never kills the rest (a feed is edited by hand).
        public static List<LobbyClient.Realm> Parse(string json, out string error)
        {
            error = null;
            JObject o = null;
            try
            {
                // DateParseHandling.None keeps date-like values as strings for Str. Nesting deeper
                // than MaxDepth throws and ends up as "not JSON".
                var r = new JsonTextReader(new System.IO.StringReader(json ?? ""))
                { DateParseHandling = DateParseHandling.None, MaxDepth = MaxRealms };
                using (r) o = JObject.Load(r);
            }
            catch (Exception e) when (e is JsonException || e is InvalidCastException)
            { error = "not JSON"; return null; }
            var arr = o["realms"] as JArray;
            if (arr == null) { error = "no realms list"; return null; }
            var list = new List<LobbyClient.Realm>();
            var order = new Dictionary<LobbyClient.Realm, int>();
            foreach (var tok in arr)
            {
                // Only accepted rows use up the 16 places; rejected rows do not.
                if (list.Count >= MaxRealms) break;
                var item = tok as JObject;
                if (item == null) continue;
                var r = Entry(item);
                if (r == null) continue;
                // The first row with a given id or address wins; addresses are already lower-cased
                // in Entry.
                if (list.Any(delegate (LobbyClient.Realm x) { return x.RealmId == r.RealmId || string.Equals(x.Address, r.Address, StringComparison.OrdinalIgnoreCase); })) continue;
                list.Add(r);
                // Keyed by the realm object itself, so two realms never share an order slot.
                order[r] = Int(item["order"], 0, -1000, 1000);
            }
            if (list.Count == 0) { error = "no usable realms"; return null; }
            // Stable sort by the feed's "order"; ties keep the file's order.
            return list.OrderBy(delegate (LobbyClient.Realm r) { return order[r]; }).ToList();
        }

        private static LobbyClient.Realm Entry(JObject o)
        {
            // Cut to 32 characters before the check, so a longer id is kept as its first 32
            // characters.
            string id = Str(o["id"], 32).ToLowerInvariant();
            string address = Str(o["address"], 260);
            if (!IdRule.IsMatch(id) || !GoodAddress(address)) return null;
            string name = Clean(Str(o["name"], 64), 32);
            // A name that cleans down to nothing falls back to the id.
            if (name.Length == 0) name = id;
            var r = new LobbyClient.Realm
            {
                Name = name,
                Address = address.ToLowerInvariant(),
                Official = true, // a directory realm is chosen in the official list...
                Listed = true,   // ...and shown there like any listed realm
                RealmId = id,
                Kind = Str(o["kind"], 8).ToLowerInvariant() == "test" ? "test" : "live",
                Note = Clean(Str(o["note"], 400), 200),
                Region = RegionTag(Str(o["region"], 8)),
                // Hints only, never a promise: every absent number/string is
                // "hide it".
                ListedOnline = (o["online"] as JValue)?.Type == JTokenType.Boolean
                    ? (bool?)(bool)(JToken)o["online"] : null,
                Players = Int(o["players"], 0, 0, 10000),
                Max = Int(o["max"], 0, 0, 10000),
                Queue = Int(o["queue"], 0, 0, 100000),
                Version = Clean(Str(o["version"], 32), 32)
            };
            return r;
        }

        private static string RegionTag(string s)
        {
            s = (s ?? "").Trim().ToUpperInvariant();
            // Two to four ASCII letters after upper-casing, otherwise "".
            return s.Length >= 2 && s.Length <= 4 && s.All(c => c >= 'A' && c <= 'Z') ? s : "";
        }

        private static bool GoodAddress(string address)
        {
            int colon = address.LastIndexOf(':');
            // No colon, or nothing before it, is rejected.
            if (colon <= 0) return false;
            int port;
            return HostRule.IsMatch(address.Substring(0, colon)) &&
                int.TryParse(address.Substring(colon + 1), out port) && port > 0 && port < 65533;
        }

        private static string Str(JToken t, int max)
        {
            var v = t as JValue;
            // Numbers and other non-string values read as "".
            string s = v != null && v.Type == JTokenType.String ? (string)(JToken)v : "";
            return s.Length <= max ? s : s.Substring(0, max);
        }

        private static int Int(JToken t, int fallback, int min, int max)
        {
            var v = t as JValue;
            if (v == null || (v.Type != JTokenType.Integer && v.Type != JTokenType.Float)) return fallback;
            // Fractions are rounded (1.6 becomes 2), then clamped to min..max.
            try { return Mathf.Clamp((int)Math.Round(Convert.ToDouble(v.Value)), min, max); }
            catch (OverflowException) { return fallback; }
        }

        private static string Clean(string s, int max)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in s ?? "")
                if (!char.IsControl(c) && c != '<' && c != '>') sb.Append(c);
            var t = sb.ToString().Trim();
            return t.Length <= max ? t : t.Substring(0, max);
        }

        // ------------ Cache + fetch ------------ //

        public static List<LobbyClient.Realm> FromCache()
        {
            // Reset first, so every failure path leaves "built-in".
            Source = "built-in";
            try
            {
                // An oversized cache is ignored, just like an oversized download.
                if (!System.IO.File.Exists(CachePath) ||
                    new System.IO.FileInfo(CachePath).Length > MaxBytes) return null;
                string why;
                var got = Parse(System.IO.File.ReadAllText(CachePath), out why);
                if (got == null) { Plugin.Log.LogWarning("Realm directory: the saved list is unusable (" + why + ")"); return null; }
                Source = "cache";
                return got;
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
            { Plugin.Log.LogWarning("Realm directory: could not read the saved list: " + e.Message); return null; }
        }

        private static void SaveCache(string json)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(CachePath));
                AtomicFile.WriteAllText(CachePath, json);
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
            { Plugin.Log.LogWarning("Realm directory: could not save the list: " + e.Message); }
        }

        public static void ClearCache()
        {
            try { if (System.IO.File.Exists(CachePath)) System.IO.File.Delete(CachePath); }
            catch (System.IO.IOException) { }
        }

        // One read per 30 s at most, unless forced.
        public static void Refresh(bool force = false)
        {
            // One read at a time; force does not cut in ahead of a read already running.
            if (_request != null) return;
            if (!force && Time.realtimeSinceStartup - _fetchedAt < RefetchAfter) return;
            string url = (TestUrl ?? Url?.Value ?? "").Trim();
            // With an empty URL, Tick calls this again every frame on the start screen, and each
            // call returns here.
            if (url.Length == 0) { LastResult = "off"; return; }
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                !(LobbyClient.CustomRealms && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))))
            { LastResult = "the directory address must start with https://"; return; }
            // The 30 s throttle counts from the start of the attempt.
            _fetchedAt = Time.realtimeSinceStartup;
            _fetchedOnce = true;
            LastResult = "fetching";
            _request = UnityWebRequest.Get(url);
            _request.timeout = TimeoutSeconds;
            _request.SendWebRequest();
        }

        public static void Tick()
        {
            // First Tick on the log-in screen = once per game start.
            if (!_fetchedOnce && FejdStartup.instance != null) Refresh();
            if (_request == null || !_request.isDone) return;
            var req = _request;
            // Cleared before handling, so the next Refresh can start a new read.
            _request = null;
            Fetches++;
            using (req)
            {
                if (req.result != UnityWebRequest.Result.Success)
                { Failed(req.error ?? "no answer"); return; }
                var body = req.downloadHandler?.data;
                // Rejected before decoding, so an oversized body is never parsed.
                if (body == null || body.Length == 0 || body.Length > MaxBytes)
                { Failed("empty or too large"); return; }
                string json = Encoding.UTF8.GetString(body), why;
                var list = Parse(json, out why);
                if (list == null) { Failed(why); return; }
                // Only text that parsed is cached, so a bad download never replaces a good cache.
                SaveCache(json);
                Source = "directory";
                LastResult = "ok";
                LobbyClient.ApplyDirectory(list);
            }
        }

        private static void Failed(string why)
        {
            // On failure, the list and Source already in place are kept.
            LastResult = why;
            Plugin.Log.LogInfo("Realm directory: " + Url?.Value + " could not be read (" + why + "); keeping the " + Source + " list");
        }

        // Tests: same parse/cache/apply, no network.
        public static string ApplyForTest(string json)
        {
            string why;
            var list = Parse(json, out why);
            // Returns null on success and the parse error otherwise.
            if (list == null) return why;
            SaveCache(json);
            Source = "directory";
            LastResult = "ok";
            LobbyClient.ApplyDirectory(list);
            return null;
        }

        public static object State()
        {
            return new
            {
                url = Url?.Value,
                lastResult = LastResult,
                source = Source,
                fetching = _request != null,
                fetches = Fetches,
                cached = System.IO.File.Exists(CachePath)
            };
        }
    }
}
