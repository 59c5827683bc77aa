/*
 * Dispatches automation commands about realms: the realm panel, the consent gate, the login queue,
 * friend lookups, the realm directory and realm identity checks. TryHandleRealm and
 * TryHandleRealms each match a command name, read their inputs from the JSON args, call into the
 * Server and UI classes, and put a reply object in result. Each returns true when it handled the
 * name, or false with a null result so the caller can try another handler. TemplateSelfTest checks
 * one raid boss definition and the health gating math, returning PASS/FAIL lines.
 * DirectoryVerdicts is written by a thread-pool worker and read by commands, so every access goes
 * through a lock on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValheimMMO.Automation {
    public static partial class TestCommands {
        /// <summary>
        /// Returns one line per check, each starting with PASS or FAIL. If the ember_vault/jarl
        /// definition is missing, it returns a single FAIL line and runs no other check.
        /// </summary>
        static List<string> TemplateSelfTest() {
            var lines = new List<string>();
            // The null-conditional gives null both when the raid is missing and when Boss finds no
            // "jarl", so one null test covers both cases.
            var patterns = Raids.RaidDefs.Get("ember_vault")?.Boss("jarl");
            if (patterns == null) {
                lines.Add("FAIL no ember_vault/jarl");
                return lines;
            }
            // A failing check appends its detail after two spaces. A passing check ignores the
            // detail.
            void check(string name, bool ok, string detail = "")
                => lines.Add((ok ? "PASS " : "FAIL ") + name + (ok ? "" : "  " + detail));
            // Thresholds are fractions of max health, listed from the first phase down.
            // SequenceEqual compares floats exactly and in order, so a reordered or rounded
            // threshold fails.
            check("phases at 100%, 65% and 35%",
                patterns.phases.Select(p => p.at).SequenceEqual(new[] { 1f, 0.65f, 0.35f }),
                string.Join(",", patterns.phases.Select(p => p.at.ToString()).ToArray()));
            // Phases gate on the way DOWN: crossing the threshold stops at it.
            check("a burst from 70% to 50% stops at 65% (phase 2's gate)",
                Mathf.Approximately(Raids.RaidMob.Gate(500000f, 700000f, 1000000f, 0.65f), 650000f), "");
            // With max 1,000,000 and gate 0.65, the gate is 650,000. Health already sitting at
            // 650,000 that takes a hit to 600,000 must come back as 650,000.
            check("held at the gate, the next hit stays there until the phase turns",
                Mathf.Approximately(Raids.RaidMob.Gate(600000f, 650000f, 1000000f, 0.65f), 650000f), "");
            // A hit taking health from 660,000 down to -5 must clamp to 650,000, so overkill
            // damage can't skip a phase.
            check("a killing blow in phase 1 stops at 65%",
                Mathf.Approximately(Raids.RaidMob.Gate(-5f, 660000f, 1000000f, 0.65f), 650000f), "");
            // A gate fraction of 0 marks the last phase. A result below zero must pass through so
            // the boss can die.
            check("no gate in the last phase: the boss can die",
                Raids.RaidMob.Gate(-5f, 100000f, 1000000f, 0f) < 0f, "");
            // When the new value (800,000) is above both the old health and the gate, it must be
            // returned unchanged.
            check("a heal above the gate is untouched",
                Mathf.Approximately(Raids.RaidMob.Gate(800000f, 700000f, 1000000f, 0.65f), 800000f), "");
            // These three checks pin the boundary: a phase starts when the health fraction is at
            // or below its threshold. So 0.651 is phase index 0, 0.65 is index 1, 0.35 is index 2
            // and 0.351 is still index 1.
            check("phase 1 above 65%", Raids.RaidMob.PhaseAt(patterns, 0.651f) == 0, "");
            check("phase 2 at exactly 65%", Raids.RaidMob.PhaseAt(patterns, 0.65f) == 1, "");
            check("phase 3 at exactly 35%",
                Raids.RaidMob.PhaseAt(patterns, 0.35f) == 2 && Raids.RaidMob.PhaseAt(patterns, 0.351f) == 1, "");

            // FirstOrDefault yields null when no ability has type "sunder". The null test comes
            // first in the next condition, so the member reads after it are skipped.
            var sunder = patterns.abilities.FirstOrDefault(a => a.type == "sunder");
            // Besides swapAt being exactly 3 with positive timings and stack value, the sunder id
            // must appear in every phase's ability list.
            check("the tank swap debuff stacks and calls a swap at 3",
                sunder != null && sunder.swapAt == 3 && sunder.perStack > 0
                && sunder.first > 0f && sunder.every > 0f && patterns.phases.All(p => p.abilities.Contains(sunder.id)), "");
            // Skip(1) leaves out the opening phase. All is true on an empty sequence, so a boss
            // with one phase passes this check.
            check("every phase after the first brings adds and waves",
                patterns.phases.Skip(1).All(p => p.adds.Count > 0 && p.waves.Count > 0 && p.waveEvery > 0f), "");
            check("an enrage timer with warnings",
                patterns.enrageSeconds > 0f && patterns.enrageWarn.Count > 0, "");
            check("telegraphed casts",
                patterns.abilities.Any(a => a.telegraph > 0f) && patterns.abilities.Any(a => a.type == "brand"), "");
            return lines;
        }


        /// <summary>
        /// Handles the realm panel and consent commands. Unknown names fall through the switch and
        /// return false with result still null.
        /// </summary>
        static bool TryHandleRealm(string cmd, JObject args, out object result) {
            result = null;
            switch (cmd) {
                case "realm_state":
                    result = UI.RealmPanel.State();
                    return true;

                case "consent_test":
                    // A missing or empty mode clears TestMode to null. Any other string is stored
                    // as given.
                    Server.ConsentGate.TestMode = string.IsNullOrEmpty((string)args["mode"])
                        ? null : (string)args["mode"];
                    result = Server.ConsentGate.State();
                    return true;

                case "consent_state":
                    result = Server.ConsentGate.State();
                    return true;

                case "realm_consent": {
                    // A missing realm argument picks index 0, the first listed realm.
                    var r = Server.LobbyClient.Realms[(int?)args["realm"] ?? 0];
                    switch ((string)args["action"]) {
                        case "accept": Server.LobbyClient.AcceptConsent(r); break;
                        case "decline": Server.LobbyClient.DeclineConsent(r); break;
                        // Any action other than accept or decline, a missing one included,
                        // rechecks consent.
                        default: Server.LobbyClient.RecheckConsent(r); break;
                    }
                    result = new { done = true };
                    return true;
                }

                case "realm_add":
                    result = new { result = Server.LobbyClient.AddRealm((string)args["name"], (string)args["address"]) };
                    return true;

                case "realm_remove_all":
                    Server.LobbyClient.ClearForTest();
                    result = new { cleared = true };
                    return true;

                case "realm_open":
                    // The panel is opened only once the main menu exists, so this throws instead.
                    if (FejdStartup.instance == null)
                        throw new InvalidOperationException("not in the main menu yet");
                    UI.RealmPanel.Open();
                    result = UI.RealmPanel.State();
                    return true;

                case "realm_menu_play":
                    // State is cast to object so the anonymous type has a plain field for it. ok
                    // carries ClickPlayForTest's own result.
                    result = new {
                        ok = UI.RealmPanel.ClickPlayForTest(),
                        state = (object)UI.RealmPanel.State()
                    };
                    return true;

                case "realm_close":
                    UI.RealmPanel.Close();
                    result = UI.RealmPanel.State();
                    return true;

                case "realm_select":
                    // A missing realm is passed as -1. A missing character is passed as null.
                    UI.RealmPanel.SelectForTest((int?)args["realm"] ?? -1, (string)args["character"]);
                    result = UI.RealmPanel.State();
                    return true;

                case "realm_signin": {
                    var r = Server.LobbyClient.Realms[(int?)args["realm"] ?? 0];
                    Server.LobbyClient.SignIn(r);
                    result = new { signingIn = true };
                    return true;
                }

                case "realm_create_ui":
                    UI.RealmPanel.StartCreate();
                    // StartCreate may leave the creator closed. Without this check, the name and
                    // button steps below would run against a closed creator.
                    if (!UI.RealmPanel.Creating)
                        throw new InvalidOperationException(
                            "the realm creator isn't open (not signed in?)");
                    // Through the LIVE input field, like a keyboard would.
                    UI.RealmPanel.SetCreatorName((string)args["name"]);
                    // And through the REAL button.
                    FejdStartup.instance.OnNewCharacterDone(false);
                    result = UI.RealmPanel.State();
                    return true;

                case "realm_create_cancel":
                    FejdStartup.instance.OnNewCharacterCancel();
                    result = UI.RealmPanel.State();
                    return true;

                case "realm_delete":
                    // The delete is armed by name first, then confirmed. A missing confirm text
                    // becomes an empty string, not null.
                    UI.RealmPanel.ArmDelete((string)args["name"]);
                    UI.RealmPanel.ConfirmDelete((string)args["confirm"] ?? "");
                    result = new { done = true };
                    return true;

                case "realm_enter":
                    if (FejdStartup.instance == null)
                        throw new InvalidOperationException("not in the main menu");
                    // The password is written through Harmony's Traverse to FejdStartup's static
                    // ServerPassword property before EnterWorld runs. Omitting it leaves the
                    // current value in place.
                    if (args["password"] != null)
                        Traverse.Create(typeof(FejdStartup))
                            .Property("ServerPassword").SetValue((string)args["password"]);
                    UI.RealmPanel.EnterWorld();
                    result = new { entering = true };
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Handles the login queue, friends and realm directory commands. Like TryHandleRealm, it
        /// returns false with a null result for names it doesn't know.
        /// </summary>
        static bool TryHandleRealms(string cmd, JObject args, out object result) {
            result = null;
            switch (cmd) {

                // ----- login queue -----

                case "queue_state":
                    result = Server.LoginQueue.Detail();
                    return true;

                case "queue_reset":
                    Server.LoginQueue.ResetForTest();
                    result = Server.LoginQueue.Detail();
                    return true;

                // Any subset: cap (clients), reserve (operator slots), grace,
                // pollTimeout.
                case "queue_set":
                    // Only keys present in args are changed. Each one is cast straight to a
                    // number, so a value that can't convert throws.
                    if (args["cap"] != null) Server.LoginQueue.TestCap = (int)args["cap"];
                    if (args["reserve"] != null) Server.LoginQueue.TestReserve = (int)args["reserve"];
                    if (args["grace"] != null) Server.LoginQueue.TestGrace = (int)args["grace"];
                    if (args["pollTimeout"] != null)
                        Server.LoginQueue.TestPollTimeout = (float)args["pollTimeout"];
                    result = Server.LoginQueue.Detail();
                    return true;

                case "queue_enter":
                    // QueueAccount throws ArgumentException when args has no account string.
                    result = Server.LoginQueue.Enter(QueueAccount(args));
                    return true;

                case "queue_leave":
                    result = Server.LoginQueue.Leave(QueueAccount(args));
                    return true;

                case "queue_reserve": {
                    var account = QueueAccount(args);
                    // The reservation lasts 600 seconds unless seconds is given.
                    Server.LoginQueue.ReserveForTest(account,
                        (float?)args["seconds"] ?? 600f);
                    result = Server.LoginQueue.Detail();
                    return true;
                }

                case "queue_silence": {
                    var account = QueueAccount(args);
                    result = new {
                        ok = Server.LoginQueue.SilenceForTest(account,
                            (float?)args["secondsAgo"] ?? 60f)
                    };
                    return true;
                }

                case "queue_may_connect":
                    result = new {
                        reason = Server.LoginQueue.MayConnect(QueueAccount(args), null)
                    };
                    return true;

                // ----- friends -----

                case "friends_lookup":
                    // ids is passed as the raw JSON token. visible and showName stay null when
                    // absent instead of taking defaults.
                    result = Server.RealmFriends.Lookup(QueueAccount(args),
                        args["ids"], (bool?)args["visible"], (bool?)args["showName"]);
                    return true;

                case "friends_privacy": {
                    var account = QueueAccount(args);
                    Server.RealmFriends.SetPrivacy(account,
                        (bool?)args["visible"] ?? true,
                        (bool?)args["showName"] ?? false);
                    result = Server.RealmFriends.PrivacyOf(account);
                    return true;
                }

                case "friends_privacy_state":
                    result = Server.RealmFriends.PrivacyOf(QueueAccount(args));
                    return true;

                case "realm_friends_reset_limits":
                    // all defaults to true.
                    Server.RealmFriends.ResetLimitsForTest((bool?)args["all"] ?? true);
                    result = new { reset = true };
                    return true;

                case "realm_friends_fake": {
                    // If friends is absent or not a JSON object, dict is null, null is passed on,
                    // and names reports -1. A null property value is stored as an empty string.
                    var friends = args["friends"] as JObject;
                    var dict = friends == null ? null : friends.Properties()
                        .ToDictionary(p => p.Name, p => ((string)p.Value) ?? "");
                    Server.RealmFriends.SetFriendsForTest(dict);
                    result = new { names = dict?.Count ?? -1 };
                    return true;
                }

                // ----- realm friends, for real -----

                // Ask one realm for your friends. The answer lands in the
                // realm's SteamOnline/GameFriends/GuildMates.
                case "realm_friends_request": {
                    // The realm is matched by exact address string. No match throws, so the
                    // request never runs on an unknown realm.
                    var r = Server.LobbyClient.Realms.FirstOrDefault(
                        x => x.Address == (string)args["address"])
                        ?? throw new ArgumentException("no such realm");
                    r.FriendsAskedAt = -1000f;       // no rate limit for the test
                    Server.LobbyClient.RequestFriends(r);
                    // started reports whether the realm holds a non-null Token after
                    // RequestFriends returns.
                    result = new { started = r.Token != null };
                    return true;
                }

                case "realm_friends_state":
                    // ToArray copies each list at this moment, so the reply doesn't hold the
                    // realm's live collections.
                    result = Server.LobbyClient.Realms.Select(r => new {
                        address = r.Address,
                        known = r.FriendsKnown,
                        steam = r.SteamOnline.ToArray(),
                        steamPlay = r.SteamPlay.ToArray(),
                        game = r.GameFriends.ToArray(),
                        guild = r.GuildMates.ToArray(),
                        visible = Server.RealmFriends.Visible,
                        showName = Server.RealmFriends.ShowName
                    }).ToArray();
                    return true;

                // ----- realm directory -----

                case "realm_directory_state":
                    // The lock covers this one assignment. The verdicts are copied with
                    // ToDictionary while it is held, so a worker writing a verdict can't change
                    // the map mid-copy.
                    lock (DirectoryVerdicts)
                    result = new {
                        cache = Server.RealmDirectory.State(),
                        version = Server.LobbyClient.ListVersion,
                        lists = Server.LobbyClient.Realms.Select(r => new {
                            id = r.RealmId, name = r.Name, display = r.DisplayName,
                            address = r.Address, kind = r.Kind, test = r.IsTest,
                            listed = r.Listed, official = r.Official,
                            listedOnline = r.ListedOnline as bool?,
                            players = r.Players, max = r.Max, queue = r.Queue,
                            status = r.Status
                        }).ToArray(),
                        licensedNow = Server.Identity.RealmIdentityClient.LicensedNow(),
                        verdicts = DirectoryVerdicts.ToDictionary(kv => kv.Key, kv => kv.Value)
                    };
                    return true;

                // Push directory JSON through the REAL merge, as a fetch would.
                case "realm_directory_apply":
                    // The JSON goes through ApplyForTest, and its return value is sent back as
                    // result.
                    result = new { result = Server.RealmDirectory.ApplyForTest((string)args["json"]) };
                    return true;

                // The parser alone, so the contract can be tested against
                // known input.
                case "realm_directory_parse": {
                    // Parse gives back the version through an out parameter. If it returns null,
                    // realms in the reply is null too.
                    var parsed = Server.RealmDirectory.Parse((string)args["json"], out var version);
                    result = new {
                        version = version,
                        realms = parsed?.Select(r => new { id = r.RealmId, name = r.Name,
                            address = r.Address, kind = r.Kind,
                            online = r.ListedOnline as bool?, players = r.Players, max = r.Max,
                            queue = r.Queue, note = r.Note, v = r.Version }).ToArray()
                    };
                    return true;
                }

                // Really fetch from a URL through the client's own download path.
                case "realm_directory_fetch":
                    // TestUrl is set before Refresh, and force: true asks for a fetch even if one
                    // happened recently.
                    Server.RealmDirectory.TestUrl = (string)args["url"];
                    Server.RealmDirectory.Refresh(force: true);
                    result = Server.RealmDirectory.State();
                    return true;

                // Reload the saved host list, merging the directory.
                case "realm_directory_reload":
                    Server.LobbyClient.ReloadForTest();
                    // Each realm is listed as "RealmId@Address", so duplicates and merge results
                    // are easy to compare.
                    result = new {
                        realms = Server.LobbyClient.Realms.Select(r =>
                            r.RealmId + "@" + r.Address).ToArray()
                    };
                    return true;

                case "realm_directory_clear_cache":
                    Server.RealmDirectory.ClearCache();
                    result = Server.RealmDirectory.State();
                    return true;

                case "realm_is_realm": {
                    var host = (string)args["host"];
                    // port defaults to 2456 when not given.
                    result = new { realm = Server.LobbyClient.IsRealm(host, (int?)args["port"] ?? 2456) };
                    return true;
                }

                // Run the identity verification in the background. The
                // verdict is read back with realm_directory_verdict.
                case "realm_directory_verify": {
                    // The realm must already be listed at this exact address, or the command
                    // throws before any verdict is written.
                    var address = (string)args["address"];
                    var r = Server.LobbyClient.Realms.FirstOrDefault(x => x.Address == address)
                        ?? throw new ArgumentException("no realm listed at " + address);
                    // "checking" is written before the work is queued, so a verdict query sent
                    // right after this reply never finds a missing entry.
                    lock (DirectoryVerdicts) DirectoryVerdicts[address] = "checking";
                    // The realm's fields are copied into locals here, so the worker uses values
                    // read on this thread and not the realm object itself.
                    var connectHost = r.ConnectHost;
                    var host = r.Host;
                    var id = r.RealmId;
                    var lobby = r.Lobby;
                    var port = r.GamePort;
                    // The command returns at once. The worker replaces "checking" later with
                    // either "proved" or "UNTRUSTED: " plus the reason VerifyLobby gave.
                    ThreadPool.QueueUserWorkItem(_ => {
                        // The realm's own lobby check: null when the realm proved itself, else why not.
                        string why = Server.Identity.RealmIdentityClient.VerifyLobby(connectHost, lobby, host, port, id);
                        bool trusted = why == null;
                        string status = why ?? "proved";
                        lock (DirectoryVerdicts)
                            DirectoryVerdicts[address] = trusted
                                ? status : "UNTRUSTED: " + status;
                    });
                    result = new { checking = address };
                    return true;
                }

                case "realm_directory_verdict": {
                    var address = (string)args["address"];
                    lock (DirectoryVerdicts) {
                        result = new {
                            verdict = DirectoryVerdicts.TryGetValue(address ?? "", out var v) ? v : null
                        };
                    }
                    return true;
                }

                // ----- leave the queue (player screen) -----

                // The player's own screen: step back and say so.
                case "realm_queue_leave":
                    // The reply is the panel state, so a test can see what the player's screen
                    // shows after leaving.
                    Server.LobbyClient.LeaveQueue();
                    result = RealmScreenState();
                    return true;

                // What a closed screen does to the queue.
                case "realm_queue_abandon":
                    // Runs the same queue teardown that closing the screen causes, then reports
                    // the panel state.
                    Server.LobbyClient.AbandonQueueForTest();
                    result = RealmScreenState();
                    return true;

                // Press Resume on the refusal screen.
                case "realm_queue_resume":
                    // Resume re-enters through the same EnterWorld path that realm_enter uses.
                    UI.RealmPanel.EnterWorld();
                    result = RealmScreenState();
                    return true;

                // What is on the vanilla connection-failed screen right now.
                case "realm_connect_error":
                    // The text is null when there is no menu or no error label. shown is true only
                    // when the failed panel exists and is active in the hierarchy.
                    result = new {
                        text = FejdStartup.instance?.m_connectionFailedError?.text,
                        shown = FejdStartup.instance != null
                                && FejdStartup.instance.m_connectionFailedPanel != null
                                && FejdStartup.instance.m_connectionFailedPanel.activeInHierarchy
                    };
                    return true;
            }
            return false;
        }

        // ----- login queue + realm directory test surface -----

        static string QueueAccount(JObject args) =>
            (string)args["account"] ?? throw new ArgumentException("account");


        /// <summary>
        /// Both queue screen commands reply with the realm panel's state.
        /// </summary>
        static object RealmScreenState() {
            return UI.RealmPanel.State();
        }

        /// <summary>
        /// y is always 0. A missing x or z defaults to 0.
        /// </summary>
        static Vector3 PointArg(JObject args) =>
            new Vector3((float?)args["x"] ?? 0f, 0f, (float?)args["z"] ?? 0f);

        /// <summary>
        /// Throws unless this process is a server and the ZDO manager and scene are both up.
        /// </summary>
        static void NeedWorld() {
            if (ZNet.instance == null || !ZNet.instance.IsServer()
                || ZDOMan.instance == null || ZNetScene.instance == null)
                throw new InvalidOperationException("server only (the world lives there)");
        }
    }
}
