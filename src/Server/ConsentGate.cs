using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server.Hub;

namespace ValheimMMO.Server
{
    // The terms are accepted separately on the website. A character here is a character of a payed
    // realm, so a player who has a website registration can't enter with an outdated acceptance:
    // the main menu shows the new text, consent_accept records the version they read, and the next
    // character list carries the reason. Players without a registration come in as before.
    public static class ConsentGate
    {
        public static ConfigEntry<bool> RequireCurrent;

        // Tests fake the portal. "stale" is one refused acceptance that carries the new language.
        public static string TestMode;

        public const string TestTerms = "test-terms.1";
        public const string TestPrivacy = "test-privacy.1";

        public const string RefuseText =
            "Please accept the updated terms and privacy notice in the main menu first.";
        public const string StaleText = "The terms changed while you read them. Please read them again.";

        // Accounts whose answer hasn't come back yet. While one is pending, the picker stays closed,
        // so a click on "Play" can't slip through the check.
        static readonly HashSet<string> Pending = new HashSet<string>();
        /// <summary>
        /// Starts far in the past so the first check never falls inside the 60-second grace window.
        /// realtimeSinceStartup begins near 0, and 0 - (-1000) = 1000 is well over 60.
        /// </summary>
        static float _downSince = -1000f;
        static int _unreachable;
        static readonly Dictionary<string, float> Checked = new Dictionary<string, float>();

        // A character list is served again (changing realms, edit menu) a lot sooner.
        public static bool CheckedRecently(string account)
        {
            // A pending account counts as checked because the picker stays closed for it until
            // Accept clears it. Otherwise an answer stays fresh for 600 seconds.
            return !Active || RealmRules.IsAdmin(account) || Pending.Contains(account) ||
                   (Checked.TryGetValue(account, out var t) &&
                    Time.realtimeSinceStartup - t < 600);
        }

        public static void Bind(ConfigFile config)
        {
            RequireCurrent = ServerConfig.Bind(config, "Consent", "RequireCurrent", true,
                "Players who have a registration on the website must accept the current terms and " +
                "privacy notice in the game before they can pick a character. Needs the realm hub " +
                "([Hub] Url): without it nobody is asked");
        }

        public static bool Active =>
            RequireCurrent != null && RequireCurrent.Value &&
            (TestMode != null || HubClient.Configured);

        // Picker state for the main menu: null when this player may play.
        public static string RefuseEntry(string account)
        {
            return Active && Pending.Contains(account) ? RefuseText : null;
        }

        public static IEnumerable<string> PendingAccounts => Pending;

        // done(null) = may pick, done(info) = must accept first. A portal that doesn't answer
        // (e.g. wrong keys) must not lock anyone out of their characters, so that is let through.
        public static void Check(string account, Action<JObject> done)
        {
            if (!Active || RealmRules.IsAdmin(account))
            {
                Pending.Remove(account);
                done(null);
                return;
            }
            if (TestMode != null)
            {
                // Test mode holds every non-admin account pending until it accepts the test
                // versions.
                Pending.Add(account);
                done(TestInfo());
                return;
            }
            // For 60 seconds after a failed call, nobody is asked and everyone is let in. The
            // account is stamped as checked, so CheckedRecently also holds for the next 600
            // seconds.
            if (Time.realtimeSinceStartup - _downSince < 60)
            {
                Checked[account] = Time.realtimeSinceStartup;
                Pending.Remove(account);
                done(null);
                return;
            }
            HubClient.Call("consent_check", new JObject { ["account"] = account }, r =>
            {
                _unreachable = 0;
                Checked[account] = Time.realtimeSinceStartup;
                // Only an explicit true holds the player back. A missing or null "required" lets
                // them pick.
                if ((bool?)r["required"] != true)
                {
                    Pending.Remove(account);
                    done(null);
                    return;
                }
                Pending.Add(account);
                // The caller always gets a documents array and a url string, even when the portal
                // omits them.
                done(new JObject { ["documents"] = r["documents"] ?? new JArray(), ["url"] = (string)r["url"] ?? "" });
            }, (e, refused) =>
            {
                if (refused)
                    Plugin.Log.LogError($"Consent: the portal refused the check ({e}); {account} is " +
                                        "let in. Check the realm hub keys");
                else if (_unreachable++ % 20 == 0)
                    Plugin.Log.LogWarning($"Consent: the portal didn't answer ({e}); {account} is let in");
                // A refusal opens the grace window just like a timeout does.
                _downSince = Time.realtimeSinceStartup;
                Checked[account] = Time.realtimeSinceStartup;
                Pending.Remove(account);
                done(null);
            }, timeoutMs: 8000);
        }

        // done(ok, message, info) for the picker. refused = the portal said no (for example
        // because the version is stale): then the caller carries info along to show the new text.
        public static void Accept(string account, string terms, string privacy,
            Action<bool, string, JObject> done)
        {
            if (TestMode != null)
            {
                // "stale" fires once. This accept is forced to an old version, and the mode
                // becomes "require" so the next accept with the test versions passes.
                if (TestMode == "stale") { TestMode = "require"; terms = "old"; }
                if (terms != TestTerms || privacy != TestPrivacy) { done(false, null, TestInfo()); return; }
                Pending.Remove(account);
                Checked[account] = Time.realtimeSinceStartup;
                done(true, null, null);
                return;
            }
            HubClient.Call("consent_accept", new JObject
            {
                ["account"] = account, ["terms"] = terms, ["privacy"] = privacy
            }, r =>
            {
                Pending.Remove(account);
                Checked[account] = Time.realtimeSinceStartup;
                Plugin.Log.LogInfo($"Consent: {account} accepted terms {terms} and privacy {privacy}");
                done(true, null, null);
            }, (e, refused) =>
            {
                // A stale version is recognised only by this substring in the portal's error text.
                // Other refusals hand that text to the caller as the message.
                if (refused && (e ?? "").Contains("no longer current"))
                {
                    // The visitor kept reading an old text: give them the current one.
                    Check(account, info => done(info == null, null, info));
                    return;
                }
                done(false, refused ? e : "The website can't be reached right now. Try again in a moment.", null);
            }, timeoutMs: 10000);
        }

        static JObject TestInfo()
        {
            return new JObject
            {
                ["url"] = "https://portal.test",
                ["documents"] = new JArray
                {
                    new JObject { ["document"] = "terms", ["version"] = TestTerms, ["changes"] = "The terms are unchanged." },
                    new JObject { ["document"] = "privacy", ["version"] = TestPrivacy, ["changes"] = "Proximity voice chat is off until you turn it on." }
                }
            };
        }

        public static object State() => new
        {
            active = Active,
            requireCurrent = RequireCurrent?.Value,
            mode = TestMode,
            pending = new List<string>(Pending)
        };
    }
}
