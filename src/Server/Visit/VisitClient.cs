using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Automation;
using ValheimMMO.Onboarding;
using ValheimMMO.Party;
using ValheimMMO.UI;
using static ValheimMMO.UI.UiKit;

namespace ValheimMMO.Server.Visit
{
    // Client half of the realm visiting system: the travel order, the trip,
    // the blue visit bar, the return button.
    [HarmonyPatch]
    public static class VisitClient
    {
        /// <summary>
        /// Reset to this same not-visiting object whenever the network goes away, so Visiting never
        /// reads a stale status from an earlier connection.
        /// </summary>
        private static JObject _status = new JObject { ["visiting"] = false };
        // Test-run setting for the realm-trip hints and questions.
        public static BepInEx.Configuration.ConfigEntry<bool> AutoTownsSetting;
        // member name -> its realm, the server's spelling (cross-party)
        private static JObject _voice = new JObject();
        /// <summary>
        /// The server's standing travel question. Only one stands at a time, and a new "auto"
        /// message replaces it.
        /// </summary>
        private static JObject _auto;
        /// <summary>
        /// Measured in Time.time, AskSeconds after the question arrived.
        /// </summary>
        private static float _autoEnds;
        // accept the cross-realm party's invite until then, from that leader
        private static float _acceptInvitesUntil;
        private static string _acceptFrom;
        // Cross-realm party as the server last sent it.
        private static JObject _xparty;
        // last sent tick value: sent on the first one and on every change
        private static bool? _sentAuto;
        /// <summary>
        /// Trip count and hourly budget from the server. A budget of 0 or less hides the tooltip.
        /// </summary>
        private static int _trips;
        private static int _tripBudget;
        private static string _tripFailed;
        /// <summary>
        /// A trip failure stays on the party line of the visit bar for 60 s.
        /// </summary>
        private static float _tripFailedUntil;
        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// True unless a test run has turned the setting off. Outside test runs the setting is
        /// ignored and players always get the hints.
        /// </summary>
        public static bool AutoTowns =>
            AutoTownsSetting == null || AutoTownsSetting.Value || !TestBridge.Enabled;

        public static void Bind(ConfigFile config)
        {
            AutoTownsSetting = config.Bind("Visits", "TravelToBusierTowns", true,
                "Test runs only (players always get the hints): walking into a camp that is much busier on another realm shows a short hint, " +
                "and walking up to a world event on another realm asks whether you want to go");
        }

        public static void ToggleAutoTowns()
        {
            if (AutoTownsSetting != null) AutoTownsSetting.Value = !AutoTownsSetting.Value;
            // Null never equals a bool, so the next Tick sends the new preference to the server.
            _sentAuto = null;          // the watch picks up the new setting
        }

        /// <summary>
        /// One trip in progress. Deadline, LogoutAt, NextTry and SaveAsked are realtimeSinceStartup
        /// values. SaveAsked 0 means no save asked yet, and Tries counts both list refreshes and
        /// join attempts.
        /// </summary>
        private class Trip
        {
            public bool Home;
            public string To = "", ToName = "", From = "", Character = "", Text = "";
            public string Visit = "";
            public float Deadline, LogoutAt, NextTry, SaveAsked;
            public int AcceptedBefore, Tries;
            public bool LoggedOut, Joining;
        }
        private static Trip _trip;
        /// <summary>
        /// The routed RPC instance the handler was registered on. A new connection brings a new
        /// instance, which needs its own registration.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Set from a "run" status while visiting. It is used once, when the connection drops.
        /// </summary>
        private static JObject _runHome;

        /// <summary>
        /// The server's flag alone is not enough: the character must also be active on this client.
        /// </summary>
        public static bool Visiting => (bool?)_status?["visiting"] == true && CharacterClient.Active;
        public static bool Travelling => _trip != null;

        // ---------------------------------------------------- cross-realm party

        // True while the party reaches across realms.
        public static bool CrossPartyActive =>
            _xparty != null && ((JContainer)(_xparty["members"] as JArray))?.Count > 1;

        public static string VoiceOf(string name)
        {
            if (name == null) return null;
            // Exact key first, then a case-insensitive scan, since names may differ in case from
            // the server's spelling.
            return (string)_voice[name]
                ?? (string)_voice.Properties().FirstOrDefault(pr => string.Equals(pr.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
        }

        // Who leads: the cross-realm party's leader while there is one, else
        // the local party leader.
        public static bool ILead
        {
            get
            {
                var me = Player.m_localPlayer;
                if (me == null) return false;
                // The cross-realm leader overrides the local party leader whenever the cross party
                // has two or more members.
                return CrossPartyActive ? XLeads(me.GetPlayerName())
                    : PartyManager.InParty && PartyManager.IsLeader;
            }
        }

        public static string XLeader => CrossPartyActive ? (string)_xparty["leader"] : null;

        public static bool XHas(string name) => CrossPartyActive && ((JArray)_xparty["members"])
            .OfType<JObject>().Any(m => string.Equals((string)m["name"], name, StringComparison.OrdinalIgnoreCase));

        // The leader's realm as the cross party sees it; null while I lead or
        // while the leader is on this realm.
        public static string LeaderRealmElsewhere()
        {
            var me = Player.m_localPlayer;
            if (me == null || !CrossPartyActive || XLeads(me.GetPlayerName())) return null;
            // Compares realm ids but returns the display name.
            return (string)_xparty["leaderRealm"] != (string)_xparty["here"]
                ? (string)_xparty["leaderRealmName"] : null;
        }

        public static bool XLeads(string name) =>
            XLeader != null && string.Equals(XLeader, name, StringComparison.OrdinalIgnoreCase);

        public class XMember
        {
            public string Name, Where, State, RealmName, Cls;
            // The party frame's short place label, its realm line, and why the member is not in this realm's party.
            public string Short => Where;
            public string Full => State == "travelling" ? "Travelling to " + RealmName : "On " + RealmName;
            public string Why => State == "here" ? "on this realm, not yet in the party" : State == "travelling" ? "travelling between realms"
                : State == "offline" ? "offline" : "on another realm";
        }

        // Party members the cross-realm list knows that this realm's party
        // doesn't hold.
        public static List<XMember> XElsewhere()
        {
            var list = new List<XMember>();
            var me = Player.m_localPlayer;
            if (!CrossPartyActive || me == null) return list;
            foreach (var m in ((JArray)_xparty["members"]).OfType<JObject>())
            {
                string name = (string)m["name"];
                if (string.Equals(name, me.GetPlayerName(), StringComparison.OrdinalIgnoreCase)) continue;
                if (PartyManager.Find(name) != null) continue;          // this realm has it
                string st = (string)m["state"];
                // "here" means on this realm but not yet in the local party, so it shows as
                // joining. Any other state shows the member's realm name.
                string where = st == "travelling" ? "travelling" : st == "offline" ? "offline"
                    : st == "here" ? "joining" : "on " + (string)m["realmName"];
                list.Add(new XMember { Name = name, Where = where, State = st,
                    RealmName = (string)m["realmName"], Cls = (string)m["cls"] ?? "" });
            }
            return list;
        }

        // A failed join of the travelling character may be retried until the
        // trip's deadline.
        public static bool Retry(string character) =>
            _trip != null && string.Equals(_trip.Character, character, StringComparison.OrdinalIgnoreCase)
            && Time.realtimeSinceStartup < _trip.Deadline;

        public static void Tick()
        {
            // Register the client's message handler once per routed RPC
            // instance (clients only).
            if (ZRoutedRpc.instance != null && _registeredOn != ZRoutedRpc.instance
                && ZNet.instance != null && !ZNet.instance.IsServer())
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string>("ValheimMMO_VisitMsg", RPC_Msg);
            }
            if (ZNet.instance == null)
            {
                // Must run before the state below is cleared. During an ordinary travel logout a
                // trip already stands, so RunDropped only drops the run-home record.
                RunDropped();
                _registeredOn = null;
                _status = new JObject { ["visiting"] = false };
                _auto = null;
                // Clearing this resends the preference after the next join.
                _sentAuto = null;
                _voice = new JObject();
                _xparty = null;
            }
            else if (Player.m_localPlayer != null && CharacterClient.Active && CharacterClient.Chosen
                && _sentAuto != AutoTowns)
            {
                _sentAuto = AutoTowns;
                Request("prefs", new JObject { ["autoTowns"] = AutoTowns });
            }
            // TickTrip runs before Carry.Tick, and the carry waits until the trip has been cleared
            // on arrival.
            TickTrip();
            TickAuto();
            TickPartyAdds();
            TickTravelState();
            VisitClient.Carry.Tick();
            // accept a cross-realm invite only when it is the one that was
            // asked for (the party would otherwise be replaced by any invite)
            if (_acceptInvitesUntil > Time.time && Player.m_localPlayer != null
                && !PartyManager.InParty && PartyManager.HasInvite
                && (_acceptFrom == null || string.Equals(PartyManager.PendingInviteName, _acceptFrom, StringComparison.OrdinalIgnoreCase)))
                PartyManager.Accept();
            // Drawn every tick: on while a trip stands, off as soon as it is cleared.
            Overlay.Show(_trip != null, _trip?.Text);
            VisitBar.Tick();
        }

        // The trip's steps: save and log out once, wait for the arrival, give
        // up at the deadline, and join the target realm from the start screen.
        private static void TickTrip()
        {
            var t = _trip;
            if (t == null) return;
            // Real time keeps counting while the game's timeScale changes, and the trip spans a
            // logout and a scene change.
            float now = Time.realtimeSinceStartup;

            if (!t.LoggedOut)
            {
                // LogoutAt is 1.5 s after the order, so messages still on their way from the
                // server arrive first.
                if (now < t.LogoutAt) return;
                if (Game.instance == null || ZNet.instance == null)
                {
                    // Already on the start screen: skip the save and go straight to the join
                    // steps.
                    t.LoggedOut = true;        // nothing to log out of
                    return;
                }
                // Travel saves first, and waits for the save to be confirmed
                // (at most 8 s) before logging out.
                if (t.SaveAsked == 0 && CharacterClient.Active && CharacterClient.Chosen
                    && Player.m_localPlayer != null)
                {
                    t.SaveAsked = now;
                    // Snapshot of the accepted-save count. A rise past it confirms this save.
                    t.AcceptedBefore = CharacterClient.SavesAccepted;
                    CharacterClient.SaveNow();
                    return;
                }
                // Waits until the count rises or 8 s pass, then logs out either way.
                if (t.SaveAsked > 0 && CharacterClient.SavesAccepted <= t.AcceptedBefore && now < t.SaveAsked + 8f)
                    return;
                t.LoggedOut = true;
                Note("logging out to travel to " + t.ToName);
                Game.instance.Logout();
                return;
            }
            // back in the world on the new realm
            if (Player.m_localPlayer != null && CharacterClient.Active && CharacterClient.Chosen)
            {
                Note("arrived on " + t.ToName);
                _trip = null;
                return;
            }
            // The deadline is enforced here only while connected without a chosen character.
            // Running out on the start screen is handled by the try limits below.
            if (ZNet.instance != null && now > t.Deadline && Game.instance != null && !CharacterClient.Chosen)
            {
                // The target didn't take the character in time: drop the
                // connection back to the start screen; the connect error popup
                // is suppressed while a trip stands.
                Fail(t, t.ToName + " didn't let " + t.Character + " in.");
                Game.instance.Logout(false, true);
                return;
            }
            // Join attempts: only on the start screen, at most every 25 s.
            // The realm may not be listed yet - keep refreshing the list.
            if (FejdStartup.instance == null || ZNet.instance != null || now < t.NextTry) return;
            var realm = LobbyClient.Realms.FirstOrDefault(r => string.Equals(r.RealmId, t.To, StringComparison.OrdinalIgnoreCase));
            if (realm == null)
            {
                // The realm may appear later. Refresh and look again in 5 s.
                RealmDirectory.Refresh(true);          // refreshes LobbyClient.Realms
                t.NextTry = now + 5f;
                // Tries is shared with joins. After three misses only one join runs before the
                // next count passes 4 and fails.
                if (++t.Tries > 6) Fail(t, t.ToName + " isn't in the realm list.");
                return;
            }
            // With no misses that allows four joins, 25 s apart, about 100 s in all.
            if (++t.Tries > 4) { Fail(t, t.ToName + " couldn't be reached."); return; }
            t.NextTry = now + 25f;
            Note("joining " + realm.Name + " (" + realm.ConnectAddress + "), try " + t.Tries);
            UI.RealmPanel.JoinForTravel(realm, t.Character);
        }

        // A dungeon run's connection to its realm closed: travel home instead
        // of stranding the player on the start screen.
        private static void RunDropped()
        {
            var hand = _runHome;
            // Taken once, so a second disconnect can't start a second trip home.
            _runHome = null;
            // Needs a home realm and a character name. An empty name from the status message means
            // no trip home.
            if (hand == null || _trip != null || string.IsNullOrEmpty((string)hand["home"])
                || string.IsNullOrEmpty((string)hand["character"])) return;
            string homeName = (string)hand["homeName"] ?? "home";
            Note("the dungeon run's connection dropped: travelling home to " + homeName);
            // LoggedOut is already true, so the trip starts at the join steps. The first try comes
            // after 3 s and the deadline is 420 s.
            _trip = new Trip
            {
                To = (string)hand["home"],
                ToName = homeName,
                Character = (string)hand["character"],
                Home = true,
                LoggedOut = true,      // the connection left with them already
                Text = "The dungeon was lost. Travelling home to " + homeName + "...",
                Deadline = Time.realtimeSinceStartup + 420f,
                NextTry = Time.realtimeSinceStartup + 3f
            };
        }

        // A trip that cannot complete: a trip away falls back to the home
        // trip, a home trip asks to try again or opens the realm list.
        private static void Fail(Trip t, string why)
        {
            Note("trip failed: " + why);
            // A trip away with a known origin turns into a home trip. Home is true there, so a
            // further failure reaches the popup instead of looping.
            if (!t.Home && !string.IsNullOrEmpty(t.From))
            {
                // A fresh Trip: Tries is back to 0 and NextTry is 0, so the first join can run on
                // the next start-screen tick.
                _trip = new Trip
                {
                    To = t.From, ToName = "home", Character = t.Character, Home = true,
                    Text = why + " Going home...",
                    Deadline = Time.realtimeSinceStartup + 300f,
                    LoggedOut = true        // the connection is gone already
                };
                return;
            }
            _trip = null;
            // Copied out for the Yes handler, which runs after _trip has been cleared.
            string to = t.To, toName = t.ToName, character = t.Character;
            UnifiedPopup.Push(new YesNoPopup("ValheimMMO", why + " Try again? (No: the realm list)",
                () => { UnifiedPopup.Pop();
                    // A retry is marked Home, so if it fails too, this same popup comes back.
                    _trip = new Trip { To = to, ToName = toName, Character = character, Home = true,
                        Text = "Travelling to " + toName + "...",
                        Deadline = Time.realtimeSinceStartup + 300f, LoggedOut = true }; },
                () => { UnifiedPopup.Pop(); UI.RealmPanel.Open(); }, false, false));
        }

        // Connect errors during a travel are handled by the trip's retries:
        // the error popup must not surface.
        [HarmonyPatch(typeof(FejdStartup), "ShowConnectError")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool FejdStartup_ShowConnectError()
        {
            // Returning false skips the game's popup only while a trip stands. Other connect
            // errors show as usual.
            if (_trip == null) return true;
            Note("a travel disconnect: the connection popup is not shown");
            return false;
        }

        // Visitors can't drop items on another realm.
        [HarmonyPatch(typeof(Humanoid), "DropItem")]
        [HarmonyPrefix]
        private static bool Humanoid_DropItem(Humanoid __instance, ref bool __result)
        {
            // Only the local player while visiting. Other humanoids drop as usual.
            if (!Visiting || __instance != Player.m_localPlayer) return true;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Visitors can't drop items on another realm.");
            // The original is skipped and the drop reports failure to its caller.
            __result = false;
            return false;
        }

        private static void RPC_Msg(long sender, string kind, string json)
        {
            // Only the server may send these messages.
            if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) return;
            JObject a;
            // A null payload counts as an empty object. Unparsable JSON drops the message.
            try { a = JObject.Parse(json ?? "{}"); } catch (JsonException) { return; }
            switch (kind)
            {
                case "travel":
                    Travel(a);
                    break;
                case "status":
                    _status = a;
                    // a dungeon run finds its way home when its connection
                    // closes
                    _runHome = (bool?)a["visiting"] == true && (string)a["purpose"] == "run"
                        ? new JObject { ["home"] = a["home"], ["homeName"] = a["homeName"],
                            ["character"] = Player.m_localPlayer?.GetPlayerName() ?? Game.instance?.GetPlayerProfile()?.GetName() ?? "" }
                        : null;
                    // Trip counts are updated only when the status carries them.
                    if (a["trips"] != null) { _trips = (int)a["trips"]; _tripBudget = (int?)a["budget"] ?? 0; }
                    break;
                case "budget":
                    _trips = (int?)a["trips"] ?? 0;
                    _tripBudget = (int?)a["budget"] ?? 0;
                    break;
                case "carry":        // the server's copy of what was carried
                    Carry.Answer(a);
                    break;
                case "trip_failed":
                    _tripFailed = (string)a["text"];
                    _tripFailedUntil = Time.time + 60f;
                    Note("trip_failed " + _tripFailed);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, _tripFailed);
                    Toast.Show(_tripFailed, duration: 6f);
                    ValheimMMO.Party.PartyChat.Show(null, _tripFailed, "#ff9a7a", "Realm");
                    break;
                case "notice":
                    if ((bool?)a["center"] != false)
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, (string)a["text"]);
                    ValheimMMO.Party.PartyChat.Show(null, (string)a["text"], "#9ad0ff", "Realm");
                    break;
                // the server announces the save
                case "saving":
                    ValheimMMO.UI.Toast.Show((string)a["text"] ?? "Saving...", duration: 2f);
                    break;
                // The server asks whether to travel and waits for the answer
                case "auto":
                    _auto = a;
                    // Each new question restarts the 45 s window.
                    _autoEnds = Time.time + AskSeconds;
                    // the chat window's transcript too, so the prompt can be
                    // read back later
                    ValheimMMO.Party.PartyChat.Show(null, (string)a["text"], "#9ad0ff", "Realm");
                    bool asked = (bool?)a["asked"] == true;
                    // event trips and town trips are different choices
                    string title = IsEventTrip(a) ? "World event" : asked ? "Travel" : "Busier realm";
                    // Unasked town hints are shown only with AutoTowns. Without a dialog, TickAuto
                    // skips the question on its next tick.
                    if ((AutoTowns || asked) && Player.m_localPlayer != null)
                    {
                        FirstSteps.Fire("realmtrip");
                        // With party members here the same yes takes them along.
                        if ((bool?)a["party"] == true)
                            ConfirmDialog.Show(title, (string)a["text"], "Take the party",
                                AnswerYes, false, "Stay here", StayHere, "Go alone", AnswerAlone);
                        else
                            ConfirmDialog.Show(title, (string)a["text"], "Yes, travel", AnswerYes, false,
                                "Stay here", StayHere);
                    }
                    break;
                case "hint":
                    if (!AutoTowns) break;
                    Note("hint " + (string)a["text"]);
                    ValheimMMO.UI.Toast.Show((string)a["text"], duration: 6f);
                    ValheimMMO.Party.PartyChat.Show(null, (string)a["text"], "#9ad0ff", "Realm");
                    break;
                case "camp_realms":
                    CampTravelClient.Answer(a);
                    break;
                case "invite":
                    string inviteId = (string)a["id"];
                    Note(kind + " " + inviteId + ": " + (string)a["text"]);
                    FirstSteps.Fire("realmtrip");
                    ConfirmDialog.Show("World event", (string)a["text"], "Join",
                        () => Request("event_join", new JObject { ["id"] = inviteId }), false, "Not now");
                    break;
                case "party_invite":
                    string pid = (string)a["id"];
                    Note(kind + " " + pid + ": " + (string)a["text"]);
                    ConfirmDialog.Show("Party invitation", (string)a["text"], "Join party",
                        () => Request("party_answer", new JObject { ["id"] = pid, ["accept"] = true }), false, "Decline");
                    break;
                case "xparty":
                    // An "ended" message drops the cross party, and CrossPartyActive goes false.
                    _xparty = (bool?)a["ended"] == true ? null : a;
                    Note("xparty " + ((bool?)a["ended"] == true ? "ended"
                        : (string)a["leader"] + ": " + string.Join(", ",
                            (a["members"] as JArray ?? new JArray()).OfType<JObject>()
                                .Select(m => (string)m["name"] + "/" + (string)m["state"]).ToArray())));
                    break;
                case "party_voice":  // member name -> realm, the server's spelling
                    _voice = a;
                    break;
                case "party_out":
                    _xparty = null;
                    if (PartyManager.InParty) PartyManager.LeaveQuiet();
                    Note("party_out");
                    break;
                case "party_lead":
                    string lead = (string)a["name"];
                    // Promotes only if this client leads locally and the new leader is in the
                    // local party.
                    if (PartyManager.InParty && PartyManager.IsLeader && PartyManager.Find(lead) != null)
                        PartyManager.Promote(lead);
                    Note("party_lead " + lead);
                    break;
                case "party_travel_ask":
                    Note("party_travel_ask " + (string)a["realmName"]);
                    FirstSteps.Fire("realmtrip");
                    ConfirmDialog.Show("Party", (string)a["text"], "Travel to " + (string)a["realmName"],
                        () => TravelRequest("party_travel"), false, "Stay here");
                    break;
                case "party_line":
                    ValheimMMO.Party.PartyChat.Show((string)a["from"] + " (" + (string)a["realmName"] + ")",
                        (string)a["text"], "#7fd4ff");
                    Note("party line from " + (string)a["from"] + ": " + (string)a["text"]);
                    break;
                case "party_add":
                    // Each add gets a 30 s window. A repeated add for the same name renews it.
                    _partyAdds[(string)a["name"]] = Time.time + 30f;
                    break;
                case "party_join":
                    _acceptInvitesUntil = Time.time + 30f;
                    _acceptFrom = (string)a["leader"];
                    // Leaves only a party whose members are all simulated, this player, or
                    // cross-party members, so nobody live here is cut off.
                    if ((bool?)a["regroup"] == true && PartyManager.InParty && PartyManager.Find(_acceptFrom) == null
                        && PartyManager.Members.All(m => m.Simulated || PartyManager.Self(m) || XHas(m.Name)))
                        // leave a party no live local member would be cut from,
                        // so the leader's invite can be taken
                        PartyManager.LeaveQuiet();
                    Note("party_join " + _acceptFrom);
                    break;
                case "join_here":
                    Note("join_here " + (string)a["text"]);
                    FirstSteps.Fire("realmtrip");
                    ConfirmDialog.Show("World event", (string)a["text"], "Join on " + (string)a["realmName"],
                        () => TravelRequest("event_here", fightBlocks: false), false, "Not now");
                    break;
            }
        }

        // The server names the purpose on the question.
        private static bool IsEventTrip(JObject a) =>
            a != null && (string)a["purpose"] == "event";

        // Stay here: tell the server and drop the question.
        public static void StayHere()
        {
            if (_auto == null) return;
            _auto = null;                  // the answer cancels the timeout with it
            Request("auto_skip", new JObject { ["why"] = "declined" });
            Note("trip question: stays (Stay here)");
        }

        public static void AnswerAlone() => Answer(false);

        public static void AnswerYes() => Answer(true);

        private static void Answer(bool party)
        {
            var p = Player.m_localPlayer;
            // The question may already be gone through timeout or Stay here, and then the answer
            // is ignored.
            if (_auto == null || p == null) return;
            // the character may no longer be free to travel by the time of the
            // answer: the same rules apply as at decision time
            string block = p == null ? null : Blocked(p, fightBlocks: !IsEventTrip(_auto));
            if (block != null)
            {
                Request("auto_skip", new JObject { ["why"] = block });
                string note = "The trip to " + ((string)_auto["realmName"] ?? "the other realm") + " is called off: " + block + ".";
                p.Message(MessageHud.MessageType.Center, note);
                ValheimMMO.UI.Toast.Show(note, duration: 4f);
                Note("trip question: called off (" + block + ")");
                _auto = null;
                return;
            }
            // The camp from the question goes back so the server can match the answer.
            Request("auto_go", new JObject { ["camp"] = _auto["camp"], ["party"] = party });
            Note(party ? "trip question: Yes" : "trip question: Go alone");
            _auto = null;
        }

        // The travel order: refuse one that doesn't check out, then start the
        // trip (the logout follows shortly).
        private static void Travel(JObject a)
        {
            string current = Game.instance?.GetPlayerProfile()?.GetName() ?? "";
            // Check returns a refusal reason or null. The vetted fields come back in clean.
            var order = TravelOrder.Check(a.ToString(Formatting.None), current, out var clean);
            if (order != null) { Note("refused a travel order: " + order); return; }
            // An order that arrives during a trip is dropped, leaving the first trip intact.
            if (_trip != null) return;
            _trip = new Trip
            {
                To = clean.To, ToName = clean.ToName, From = clean.From, Character = clean.Character,
                Home = clean.Home, Visit = clean.Visit,
                Deadline = Time.realtimeSinceStartup + (clean.Home ? 300f : 150f),
                LogoutAt = Time.realtimeSinceStartup + 1.5f,   // server messages land
                Text = string.IsNullOrEmpty(clean.Text) ? "Travelling to " + clean.ToName + "..." : clean.Text
            };
            _auto = null;                       // the question's answer travelled with the order
            // keep the effects and the vitals over the travel
            Carry.Capture(Player.m_localPlayer);
            Note("travel order: to " + clean.To + " (" + (clean.Home ? "home" : clean.Purpose) + ")");
        }

        public static void Request(string op, JObject args = null)
        {
            // Without a routed RPC (not connected) the request is dropped silently.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_VisitReq",
                op, (args ?? new JObject()).ToString(Formatting.None));
        }

        public static void GoHome() => Request("home");

        // Asks the server for a trip unless something keeps the player here.
        public static void TravelRequest(string op, bool fightBlocks = true)
        {
            var p = Player.m_localPlayer;
            // No local player means no block, and the request is still sent.
            string block = p != null ? TravelBlock(p, fightBlocks) : null;
            if (block != null)
            {
                string who = "You can't travel to another realm now (" + block + ").";
                p.Message(MessageHud.MessageType.Center, who);
                Toast.Show(who, duration: 4f);
                Note("travel not started: " + block);
                return;
            }
            Request(op);
        }

        // What keeps a player from travelling: death, being a spirit, combat
        // (when fights block), riding a ferry or a flight.
        public static string TravelBlock(Player p, bool fightBlocks = true)
        {
            if (p.IsDead()) return "dead";
            if (ValheimMMO.World.DeathSystem.IsSpirit(p)) return "a spirit: return to your body first";
            if (fightBlocks && ValheimMMO.World.LogoutGuard.InCombat(p, out var why)) return why;
            if (ValheimMMO.World.Travel.Riding)
                return ValheimMMO.World.Travel.Kind == "ferry" ? "on a ferry" : "on a flight";
            return null;
        }

        public static string Blocked(Player p, bool fightBlocks = true)
        {
            string t = TravelBlock(p, fightBlocks);
            if (t != null) return t;
            // Stricter than TravelBlock: boats, seats and carts count here. It is used for the
            // question's answer and for the state sent to the party.
            if (p.GetStandingOnShip() != null || p.IsAttached()) return "on a boat or seat";
            if (UnityEngine.Object.FindObjectsByType<Vagon>(FindObjectsSortMode.None).Any(v => v.IsAttached(p))) return "pulling a cart";
            // A test run may set a block of its own.
            if (TestBlock != null) return TestBlock;
            return null;
        }

        public static string TestBlock;
        public static bool TestNoBlock;

        // The party speaks through the cross-realm server wherever its members
        // are.
        public static void PartySay(string text) => Request("party_say", new JObject { ["text"] = text });

        // The question stands for AskSeconds; unanswered (or turned off) it
        // is skipped.
        private static void TickAuto()
        {
            if (_auto == null) return;
            if (Player.m_localPlayer == null) { _auto = null; return; }
            // The question stands while hints are on or it was asked directly, until the 45 s run
            // out.
            if ((AutoTowns || (bool?)_auto["asked"] == true) && Time.time < _autoEnds) return;
            Request("auto_skip", new JObject { ["why"] = AutoTowns ? "no answer" : "turned off in the settings" });
            Note("trip question: no answer");
            // Closes the dialog so a late click can't answer a question already skipped.
            ValheimMMO.UI.ConfirmDialog.Close();   // the prompt no longer stands for an offer
            _auto = null;
        }

        // While in a party, the server learns every 3 s what would keep the
        // player from travelling.
        private static float _stateNext;
        private static void TickTravelState()
        {
            var p = Player.m_localPlayer;
            // Only in a party, every 3 s. Combat is left out of this report.
            if (p == null || Time.time < _stateNext || !PartyManager.InParty) return;
            _stateNext = Time.time + 3f;
            Request("travel_state", new JObject { ["why"] = Blocked(p, fightBlocks: false) });
        }

        // Members the server asks to add are invited once a second until the
        // invite goes out, they are already in the party, or half a minute
        // has passed.
        private static readonly Dictionary<string, float> _partyAdds = new Dictionary<string, float>();
        private static float _partyAddNext;
        private static void TickPartyAdds()
        {
            // One pass a second over all pending names, not one per name.
            if (_partyAdds.Count == 0 || Player.m_localPlayer == null || Time.time < _partyAddNext) return;
            _partyAddNext = Time.time + 1f;
            foreach (var name in _partyAdds.Keys.ToList())
            {
                // The result is read by its wording: it starts with "Invited" or ends with
                // "already in your party".
                string outcome = PartyManager.Invite(name, true);
                // "Invited" and "already in your party" are answers; anything
                // else is retried
                if (!outcome.StartsWith("Invited") && !outcome.EndsWith("already in your party") && Time.time < _partyAdds[name]) continue;
                _partyAdds.Remove(name);
                Note("party_add " + name + ": " + outcome);
            }
        }

        private const float AskSeconds = 45f;

        public static bool TestHover(bool on) => VisitBar.TestHover(on);

        // A test run hands the server a carry record of its own.
        public static void TestForgeCarry(JObject a) => Request("carry", a);

        public static object State()
        {
            return new
            {
                visiting = Visiting,
                status = _status,
                trip = _trip == null ? null : new { _trip.To, _trip.ToName, _trip.Home, _trip.Character, _trip.Tries, _trip.LoggedOut },
                ask = _auto,
                xparty = _xparty,          // cross-realm party, others' state
                xlist = XElsewhere()       // who it is, where and in what state
                    .Select(m => m.Name + ": " + m.Where).ToArray(),
                voice = _voice,            // realm per member (server's spelling)
                camp = CampTravelClient.State(),
                carry = Carry.State(), bar = VisitBar.Layout(),
                autoTowns = AutoTowns, log = Log.Skip(Math.Max(0, Log.Count - 30)).ToArray()
            };
        }

        // Console commands:
        //   gohome                  - end a visit, travel home
        //   xinvite Name@RealmId    - invite a player of another realm
        //   xleave  / xtravel       - leave the party / travel with it
        public static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("gohome", "- end a visit to another realm and travel home",
                (Terminal.ConsoleEventArgs args) => { GoHome(); });
            // Cross-realm party: the player names the other realm themselves.
            new Terminal.ConsoleCommand("xinvite", "Name@Realm - invite a player of another realm to your party",
                (Terminal.ConsoleEventArgs args) => Request("party_invite", new JObject { ["target"] = args.ArgsAll }));
            new Terminal.ConsoleCommand("xleave", "- leave the party with players of other realms",
                (Terminal.ConsoleEventArgs args) => Request("party_leave"));
            new Terminal.ConsoleCommand("xtravel", "- travel to the realm of your party's leader",
                (Terminal.ConsoleEventArgs args) => TravelRequest("party_travel"));
        }

        private static void Note(string line)
        {
            Log.Add(DateTime.UtcNow.ToString("HH:mm:ss") + " " + line);
            // Keeps the last 100 lines. State shows the last 30.
            if (Log.Count > 100) Log.RemoveAt(0);
            Plugin.Log.LogInfo("Visit: " + line);
        }

    /// <summary>Black screen with the trip's text while a trip stands.
    /// Hidden again when the trip ends.</summary>
    private static class Overlay
        {
            private static GameObject _root;
            private static UnityEngine.UI.Text _text;

            public static void Show(bool on, string text)
            {
                if (!on)
                {
                    if (_root != null) _root.SetActive(false);
                    return;
                }
                if (_root == null)
                {
                    _root = new GameObject("ValheimMMO_Travel");
                    // Survives the scene change from the world to the start screen, so the black
                    // screen stays up across logout and rejoin.
                    UnityEngine.Object.DontDestroyOnLoad(_root);
                    var canvas = _root.AddComponent<Canvas>();
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    // A high sorting order draws it over the other overlay canvases.
                    canvas.sortingOrder = 32000;
                    var bg = new GameObject("bg", typeof(RectTransform), typeof(UnityEngine.UI.Image));
                    bg.transform.SetParent(_root.transform, false);
                    var rt = (RectTransform)bg.transform;
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.offsetMin = rt.offsetMax = Vector2.zero;
                    bg.GetComponent<UnityEngine.UI.Image>().color = new Color(0.03f, 0.03f, 0.04f, 0.97f);
                    var go = new GameObject("text", typeof(RectTransform), typeof(UnityEngine.UI.Text));
                    go.transform.SetParent(_root.transform, false);
                    var trt = (RectTransform)go.transform;
                    trt.anchorMin = new Vector2(0.1f, 0.4f);
                    trt.anchorMax = new Vector2(0.9f, 0.6f);
                    trt.offsetMin = trt.offsetMax = Vector2.zero;
                    _text = go.GetComponent<UnityEngine.UI.Text>();
                    _text.font = Font.CreateDynamicFontFromOSFont("Arial", 32);
                    _text.fontSize = 32;
                    _text.alignment = TextAnchor.MiddleCenter;
                    _text.color = new Color(0.93f, 0.86f, 0.7f);
                }
                _root.SetActive(true);
                _text.text = text ?? "Travelling...";
            }
        }

    /// <summary>The blue visitor line under the compass: the visit or the
    /// cross-realm party, with a button home or to the leader's realm.</summary>
    private static class VisitBar
        {
            private static RectTransform _root;
            private static UnityEngine.UI.Text _label;
            private static UnityEngine.UI.Button _button;
            private static string _action;            // home | travel; null = no button
            private static string _buttonText;

            // Tooltip: the trips taken this hour against the budget.
            private static string Hover() => _tripBudget <= 0 ? null
                : $"Realm trips this hour: {_trips} of {_tripBudget}";

            public static void Tick()
            {
                var me = Player.m_localPlayer;
                string text = null;
                // Reset each tick. Only the branches below choose a button.
                _action = null;
                if (me != null && Visiting)
                {
                    text = "Visiting " + (string)_status["realm"] + " from " + (string)_status["homeName"];
                    _action = "home";
                }
                else if (me != null && CrossPartyActive && CharacterClient.Active)
                {
                    // the line shows the other members, not yourself
                    string[] others = (_xparty["members"] as JArray ?? new JArray()).OfType<JObject>()
                        .Where(m => !string.Equals((string)m["name"], me.GetPlayerName(), StringComparison.OrdinalIgnoreCase))
                        .Select(m => (string)m["name"] + " (" + (string)m["realmName"] + ")").ToArray();
                    if (others.Length > 0)
                    {
                        text = "Party: " + string.Join(", ", others);
                        if (_tripFailed != null && Time.time < _tripFailedUntil)
                            text += "  -  " + _tripFailed;
                        // The travel button shows only when the leader is on another realm and
                        // this player isn't the leader.
                        if ((string)_xparty["leaderRealm"] != (string)_xparty["here"] && !XLeads(me.GetPlayerName()))
                            _action = "travel";
                    }
                }
                // hidden with the HUD
                bool visible = text != null && UiKit.Canvas != null && Hud.instance != null && !Hud.IsUserHidden();
                if (!visible)
                {
                    if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
                    return;
                }
                if (_root == null) Build();
                if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
                if (_label.text != text) _label.text = text;

                string buttonWanted = _action == "home" ? "Go home"
                    : _action == "travel" ? "Travel to " + (string)_xparty?["leaderRealmName"]
                    : null;
                // The button is rebuilt only when its text changes, not every frame.
                if (buttonWanted != _buttonText)
                {
                    _buttonText = buttonWanted;
                    if (_button != null) UnityEngine.Object.Destroy(_button.gameObject);
                    _button = null;
                    if (buttonWanted != null)
                    {
                        _button = ValheimMMO.UI.UiKit.Button(_root, buttonWanted, ValheimMMO.UI.ButtonKind.Secondary,
                            () => { if (_action == "home") VisitClient.GoHome(); else if (_action == "travel") VisitClient.TravelRequest("party_travel"); });
                        var brt = (RectTransform)_button.transform;
                        brt.anchorMax = brt.anchorMin = new Vector2(1f, 0.5f);
                        brt.pivot = new Vector2(1f, 0.5f);
                        brt.anchoredPosition = Vector2.zero;
                    }
                }
                // size to the text (so the button keeps its end of the bar)
                float labelW = Mathf.Min(560f, _label.preferredWidth + 8f);
                float buttonW = _button != null ? ((RectTransform)_button.transform).sizeDelta.x + 8f : 0f;
                ((RectTransform)_label.transform).sizeDelta = new Vector2(labelW, VisitRowHeight);
                float width = labelW + buttonW;
                // The 0.5 px threshold avoids resizing on every frame.
                if (Mathf.Abs(_root.sizeDelta.x - width) > 0.5f)
                    _root.sizeDelta = new Vector2(width, RowHeight);
                // sits under whichever of the top rows are showing
                float top = 8f;
                // Goes below the lowest visible row above it. A row at y -8 that is 30 px high
                // gives top = 8 + 30 + 6 = 44, so the bar sits at -44.
                foreach (string cand in Above)
                {
                    var r = (RectTransform)UiKit.Canvas?.transform.Find(cand);
                    if (r != null && r.gameObject.activeInHierarchy)
                        top = Mathf.Max(top, -r.anchoredPosition.y + r.rect.height + RowGap);
                }
                if (Mathf.Abs(_root.anchoredPosition.y + top) > 0.5f)
                    _root.anchoredPosition = new Vector2(0f, -top);
            }

            // Bar height 26 px, label height 24 px, 6 px gap under the rows
            // above it.
            private const float RowHeight = 26f, VisitRowHeight = 24f, RowGap = 6f;

            private static readonly string[] Above = { "ValheimMMO_Compass",
                "ValheimMMO_BattlegroundHud", "ValheimMMO_FinderHud" };
            private static void Build()
            {
                _root = Rect("ValheimMMO_VisitLine", UiKit.Canvas, new Vector2(0.5f, 1f),
                    new Vector2(0f, -8f), new Vector2(300f, RowHeight), new Vector2(0.5f, 1f));
                _label = Label(_root, "", TextStyle.Hud, ValheimMMO.UI.Theme.Text, TextAnchor.MiddleLeft,
                    new Vector2(0f, 0.5f), Vector2.zero, new Vector2(300f, 24f));
                ((RectTransform)_label.transform).pivot = new Vector2(0f, 0.5f);
                _label.horizontalOverflow = HorizontalWrapMode.Overflow;
                // hovering the line shows the trips taken this hour
                ItemTooltip.AttachText(_root.gameObject, Hover);
                // A new root has no button, so the next check creates one.
                _buttonText = null;
                _button = null;
            }

            public static bool TestHover(bool on)
            {
                if (_root == null || UnityEngine.EventSystems.EventSystem.current == null) return false;
                var data = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current);
                if (on) UnityEngine.EventSystems.ExecuteEvents.Execute(_root.gameObject, data, UnityEngine.EventSystems.ExecuteEvents.pointerEnterHandler);
                else UnityEngine.EventSystems.ExecuteEvents.Execute(_root.gameObject, data, UnityEngine.EventSystems.ExecuteEvents.pointerExitHandler);
                return true;
            }

            public static object Layout() => _root == null ? null : VisitBar_Layout_Obj();

            private static object VisitBar_Layout_Obj()
            {
                return new
                {
                    active = _root.gameObject.activeInHierarchy,
                    y = _root.anchoredPosition.y, width = _root.sizeDelta.x, height = _root.sizeDelta.y,
                    text = _label?.text, button = _buttonText, tooltip = Hover(),
                    above = Above.Select(n => UiKit.Canvas?.transform.Find(n) as RectTransform)
                        .Where(r => r != null && r.gameObject.activeInHierarchy)
                        .Select(r => new { name = r.name, y = r.anchoredPosition.y, height = r.rect.height }).ToArray()
                };
            }
        }

    /// <summary>Timed status effects, health, stamina and the class
    /// resource carried over a trip: sent to the server before leaving,
    /// asked back after the arrival and applied.</summary>
    public static class Carry
        {
            private static bool _waiting;
            private static bool _asked;
            private static JObject _checked;
            private static float _capturedAt, _capturedGame, _askedAt;
            private static string _character;
            public static readonly List<string> Applied = new List<string>();
            private static readonly HarmonyLib.AccessTools.FieldRef<StatusEffect, float> SeTime
                = HarmonyLib.AccessTools.FieldRefAccess<StatusEffect, float>("m_time");
            private static readonly System.Reflection.FieldInfo FireLeft
                = HarmonyLib.AccessTools.Field(typeof(SE_Burning), "m_fireDamageLeft");
            private static readonly System.Reflection.FieldInfo PoisonLeft
                = HarmonyLib.AccessTools.Field(typeof(SE_Poison), "m_damageLeft");

            public static bool TestGod;           // test runs: godmode after the arrival

            // The player's timed effects and vitals travel with them.
            public static void Capture(Player p)
            {
                if (p == null) return;
                var effects = new JArray();
                foreach (var se in p.GetSEMan().GetStatusEffects())
                {
                    // Permanent effects (ttl 0 or less) and the mod's own effects stay behind.
                    if (se == null || se.m_ttl <= 0 || se.name.StartsWith("ValheimMMO_", StringComparison.Ordinal)) continue;
                    // Time left is ttl minus elapsed time: a 60 s effect 45 s in has 15 s left.
                    // Half a second or less isn't carried.
                    float left = se.m_ttl - SeTime(se);
                    if (left <= 0.5f) continue;
                    // Burning and Poison keep their remaining damage in a
                    // field of their own.
                    float damage = se is SE_Burning && FireLeft != null ? (float)FireLeft.GetValue(se)
                        : se is SE_Poison && PoisonLeft != null ? (float)PoisonLeft.GetValue(se) : 0f;
                    // The hash identifies the effect on the other side. The name only feeds the
                    // log.
                    effects.Add(new JObject { ["hash"] = se.NameHash(), ["name"] = se.name.Replace("(Clone)", "").Trim(), ["left"] = left, ["damage"] = damage });
                }
                // class resource and vitals ride along
                Request("carry", new JObject { ["effects"] = effects,
                    ["hp"] = p.GetHealth(), ["stamina"] = p.GetStamina(),
                    ["mana"] = ValheimMMO.Classes.ClassResource.Current });
                _capturedAt = Time.realtimeSinceStartup;
                _capturedGame = Time.time;
                _character = p.GetPlayerName();
                // -1 makes Tick stamp the spawn time when the player next appears.
                _spawnedAt = -1;           // wait for the arrival
                _waiting = true;
                _asked = false;
                _checked = null;
                Applied.Clear();
            }

            public static void Answer(JObject a)
            {
                if (_waiting) _checked = a;
            }

            private static float _spawnedAt = -1;

            public static void Tick()
            {
                var p = Player.m_localPlayer;
                // Waits for the trip to end and for a living, chosen character. Until then nothing
                // is asked.
                if (!_waiting || p == null || VisitClient._trip != null || !CharacterClient.Chosen || p.IsDead())
                {
                    // With the player gone, the 2 s spawn delay restarts on the next spawn.
                    if (p == null) _spawnedAt = -1;
                    return;
                }
                if (!string.Equals(p.GetPlayerName(), _character, StringComparison.OrdinalIgnoreCase))
                { _waiting = false; return; }       // another character arrived
                if (_spawnedAt < 0) { _spawnedAt = Time.realtimeSinceStartup; return; }
                // Wait 2 s after the spawn, and for the object database that
                // the status effects come from.
                if (Time.realtimeSinceStartup - _spawnedAt < 2f || ObjectDB.instance == null) return;
                if (!_asked)
                {
                    _asked = true;
                    _askedAt = Time.realtimeSinceStartup;
                    VisitClient.Request("carry_get");
                    return;
                }
                // No reply yet: wait up to 8 s for it.
                if (_checked == null && Time.realtimeSinceStartup - _askedAt < 8f) return;
                // Class timers catch up on the real time the trip took, less
                // the game time that ran meanwhile.
                float elapsed = (Time.realtimeSinceStartup - _capturedAt) - (Time.time - _capturedGame);
                if (elapsed > 0.5f)
                {
                    ValheimMMO.Classes.Buffs.Elapse(elapsed);
                    ValheimMMO.Classes.AbilityRunner.Elapse(elapsed);
                    Applied.Add($"timers +{elapsed:0}s");
                }
                if (_checked != null) Apply(p, _checked);
                VisitClient.Note("kept through the trip: " + string.Join(", ", Applied.ToArray()) + (Applied.Count == 0 ? "no timed effects" : ""));
                _waiting = false;
                _checked = null;
            }

            private static void Apply(Player p, JObject a)
            {
                if (TestGod) p.SetGodMode(true);
                foreach (var o in (a["effects"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    int hash = (int?)o["hash"] ?? 0;
                    float left = (float?)o["left"] ?? 0;
                    // Effects this realm's database doesn't know are skipped.
                    if (left <= 0.5f || ObjectDB.instance.GetStatusEffect(hash) == null) continue;
                    // An effect already running is reused instead of added twice.
                    var se = p.GetSEMan().GetStatusEffect(hash) ?? p.GetSEMan().AddStatusEffect(hash, true);
                    if (se == null) continue;
                    // a burn or poison gets its remaining damage back
                    float carried = (float?)o["damage"] ?? 0;
                    if (carried > 0 && se is SE_Burning sb) sb.AddFireDamage(carried);
                    if (carried > 0 && se is SE_Poison sp) sp.AddDamage(carried);
                    // Sets elapsed time so the remaining time matches: a ttl of 60 and 15 s left
                    // gives m_time 45. It is clamped to 0 if the left time exceeds the ttl.
                    SeTime(se) = Mathf.Max(0f, se.m_ttl - left);
                    Applied.Add($"{(string)o["name"]} {left:0}s");
                }
                // the vitals as they were when leaving: health up to the max,
                // stamina only lowered
                float hp = (float?)a["hp"] ?? -1, stamina = (float?)a["stamina"] ?? -1, mana = (float?)a["mana"] ?? -1;
                // Zero or less never kills. Health is capped at this character's current max.
                if (hp > 0) p.SetHealth(Mathf.Min(hp, p.GetMaxHealth()));
                // Stamina is only ever lowered, never refilled.
                if (stamina >= 0 && p.GetStamina() > stamina) p.UseStamina(p.GetStamina() - stamina);
                // The class resource is capped at its current max.
                if (mana >= 0) ValheimMMO.Classes.ClassResource.Current = Mathf.Min(mana, ValheimMMO.Classes.ClassResource.Max);
            }

            public static object State() => new { waiting = _waiting, kept = Applied.ToArray() };
        }

    }
}
