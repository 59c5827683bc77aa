using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Automation;

namespace ValheimMMO.Server
{
    /// <summary>Account-based realm rules, server side, everything about it uses the steam
        /// ID the Valheim server has for the player (m_socket.GetHostName()):
        /// - AFK: players report whether they've touched mouse or keyboard, the server kicks
        ///   the idle ones after a configurable number of minutes
        /// Staff are the ZNet admin list (console "adminlist add <id>").</summary>
    public static class RealmRules
    {
        static ConfigEntry<float> _afkMinutes;
        static ConfigEntry<int> _afkMinPlayers;

        public static void Bind(ConfigFile config)
        {
            // 0 turns the AFK kick off. ServerTick reads the value at every check, so a changed
            // entry applies from the next one.
            _afkMinutes = global::ValheimMMO.Core.ServerConfig.Bind(config, "Server", "AfkKickMinutes", 45f, "Log out players who haven't touched mouse or keyboard for this many minutes (0 = never)");
            _afkMinPlayers = global::ValheimMMO.Core.ServerConfig.Bind(config, "Server", "AfkKickMinPlayers", 0, "Only log out idle players while at least this many are online (0 = always)");
        }

        const string ActiveRpc = "ValheimMMO_Active";
        const string NoticeRpc = "ValheimMMO_RealmNotice";
        const float ReportEvery = 60f;

        /// <summary>
        /// Keyed by peer uid. The value is the server's realtime clock at the player's last
        /// activity, rebuilt from the idle seconds the client reports.
        /// </summary>
        static readonly Dictionary<long, float> IdleSince = new Dictionary<long, float>();
        /// <summary>
        /// Peers that have had the five-minute warning in their current idle spell, so it goes out
        /// only once per spell.
        /// </summary>
        static readonly HashSet<long> Warned = new HashSet<long>();
        static readonly FieldInfo AdminListField = AccessTools.Field(typeof(ZNet), "m_adminList");
        static ZRoutedRpc _registeredOn;
        static float _lastInput;
        static float _nextReport;
        static Vector3 _lastPos;
        static Vector3 _lastLook;
        static Vector2 _lastPointer;
        static System.DateTime _lastPad;
        static float _nextCheck;
        public static void Tick()
        {
            // the instance goes away and comes back with every scene load (menu,
            // world, quit to menu), re-register whenever it's a new one
            if (global::ZRoutedRpc.instance == null || global::ZNet.instance == null) { _registeredOn = null; return; }
            if (!ReferenceEquals(_registeredOn, global::ZRoutedRpc.instance))
            {
                _registeredOn = global::ZRoutedRpc.instance;
                // Every client registers this handler too, but only the server acts on the report.
                _registeredOn.Register<int>(ActiveRpc, (sender, idle) =>
                {
                    if (global::ZNet.instance != null && global::ZNet.instance.IsServer()) RPC_Active(sender, idle);
                });
                KickNotice.Register(_registeredOn);
                _registeredOn.Register<string>(NoticeRpc, (sender, text) => {
                    if (global::Player.m_localPlayer != null)
                        global::Player.m_localPlayer.Message(global::MessageHud.MessageType.Center, text);
                    // a copy in the Party tab, so it can be read back
                    global::ValheimMMO.Party.PartyChat.Show(null, text, "#e8b45a", "Realm");
                });
                // the server picks up the saved maintenance state with every new world
                if (global::ZNet.instance.IsServer()) LoadMaintenance();
            }

            if (global::ZNet.instance.IsServer()) ServerTick();
            else ClientTick();
        }

        // --- activity reporting ----------------------------------------------
        // Watch the things a player actually does.

        static void ClientTick()
        {
            var lp = global::Player.m_localPlayer;
            // With no character (menus, loading) the idle clock keeps restarting, so time outside
            // the world never counts toward a kick.
            if (lp == null) { _lastInput = Time.realtimeSinceStartup; return; }

            var look = lp.GetLookDir();
            var pointer = (Vector2)global::ZInput.pointerPosition;
            // Per frame, these count as activity: moving more than 0.1 units, turning more than 1
            // degree, or the pointer moving more than 2 pixels. A focused chat box also counts, so
            // someone typing isn't idle.
            bool inputSeen = (lp.transform.position - _lastPos).sqrMagnitude > 0.01f
                             || Vector3.Angle(look, _lastLook) > 1f
                             || (pointer - _lastPointer).sqrMagnitude > 4f
                             || global::ZInput.GetMouseDelta().sqrMagnitude > 0f
                             || (global::Chat.instance != null && global::Chat.instance.HasFocus());

            // sticks and dpads move without touching the mouse/pointer above; a change of
            // GetLastInputTimerGamepad is the engine itself saying a controller moved or
            // was pressed, so no need to read triggers, sticks or buttons separately
            var pad = global::ZInput.instance != null ? global::ZInput.instance.GetLastInputTimerGamepad() : default;
            if (pad != _lastPad)
            {
                // A default value means there has been no reading yet. The first reading only sets
                // the baseline, so a session doesn't start with an input that never happened.
                if (_lastPad != default) inputSeen = true;
                _lastPad = pad;
            }

            // The baselines move every frame, so each test above compares this frame with the
            // previous one.
            _lastPos = lp.transform.position;
            _lastLook = look;
            _lastPointer = pointer;

            if (inputSeen) _lastInput = Time.realtimeSinceStartup;
            // A report goes out once every ReportEvery (60) seconds with the rounded idle time, so
            // the server's view can be up to a minute old.
            if (Time.realtimeSinceStartup < _nextReport) return;
            _nextReport = Time.realtimeSinceStartup + ReportEvery;
            global::ZRoutedRpc.instance.InvokeRoutedRPC(ActiveRpc, Mathf.RoundToInt(Time.realtimeSinceStartup - _lastInput));
        }

        public static float IdleSeconds => Time.realtimeSinceStartup - _lastInput;

        /// <summary>Tests make the player look idle without waiting out whatever threshold
        /// is configured: the signal the AFK warning and kick are based on, not a second
        /// number that has to agree with it.</summary>
        public static void SetIdleForTests(float seconds)
        {
            // The baselines are set to the current state so the next ClientTick sees no change and
            // keeps the idle time. Setting _nextReport to 0 sends the report on the very next
            // tick.
            _lastInput = Time.realtimeSinceStartup - seconds;
            _lastPos = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : _lastPos;
            _lastLook = Player.m_localPlayer != null ? Player.m_localPlayer.GetLookDir() : _lastLook;
            _lastPointer = (Vector2)global::ZInput.pointerPosition;
            _nextReport = 0f;
        }

        static void RPC_Active(long sender, int idleSeconds)
        {
            // Clamped to one day, so a negative or huge report can't put IdleSince ahead of the
            // clock or far behind it.
            idleSeconds = Mathf.Clamp(idleSeconds, 0, 86400);
            IdleSince[sender] = Time.realtimeSinceStartup - idleSeconds;
            // Under a minute idle means the player came back, so a later idle spell gets its own
            // warning.
            if (idleSeconds < 60) Warned.Remove(sender); // back from the edge, can be warned again
        }

        // --- staff: the ZNet admin list ---------------------------------------
        // No ZNet.instance until a world is loaded.

        /// <summary>Staff of the current world, by steam ID. With the test bridge up,
        /// an account added there counts too, so the staff paths can be exercised
        /// without the suite editing the world's admin list file.</summary>
        public static bool IsAdmin(string account)
        {
            // Runs before the null/empty test, but a test account still only matches when it isn't
            // null.
            if (TestBridge.Enabled && account != null && TestAdmins.Contains(account)) return true;
            if (string.IsNullOrEmpty(account) || global::ZNet.instance == null) return false;
            var list = AdminListField?.GetValue(global::ZNet.instance) as SyncedList;
            if (list == null) return false;
            // Read the admin file directly instead of SyncedList.Contains: that one writes a
            // missing-files line to the console on every call.
            var local = AdminFile(list);
            // A list that isn't backed by a local file falls back to SyncedList.Contains.
            return local != null ? local.Contains(account) : list.Contains(account);
        }

        static HashSet<string> _adminFile;
        static float _adminFileCheck = -1f;
        static string _adminFilePath;
        static System.DateTime _adminFileStamp;
        static readonly FieldInfo FileLocationField = AccessTools.Field(typeof(SyncedList), "m_fileLocation");

        /// <summary>The world's local admin file, lines starting // are comments. Null when
        /// the list isn't backed by a local file.</summary>
        static HashSet<string> AdminFile(SyncedList list)
        {
            var now = Time.realtimeSinceStartup;
            // The file is looked at no more than once every 2 seconds. In between, the cached set
            // (or null) is returned as is.
            if (_adminFileCheck >= 0 && now - _adminFileCheck < 2f) return _adminFile;
            _adminFileCheck = now;
            try
            {
                // The path is resolved once and then kept. Until a local location turns up, every
                // check tries again.
                if (_adminFilePath == null)
                {
                    var loc = FileLocationField?.GetValue(list);
                    if (!(loc is global::FileHelpers.FileLocation fl) || fl.m_fileSource != global::FileHelpers.FileSource.Local)
                    { _adminFile = null; return null; }
                    _adminFilePath = fl.m_path;
                }
                if (!File.Exists(_adminFilePath)) { _adminFile = null; return null; }
                var stamp = File.GetLastWriteTimeUtc(_adminFilePath);
                // The file is only parsed again when its write time changes.
                if (_adminFile != null && stamp == _adminFileStamp) return _adminFile;
                var set = new HashSet<string>(StringComparer.Ordinal);
                foreach (var raw in File.ReadAllLines(_adminFilePath))
                    if (raw.Length > 0 && !raw.StartsWith("//", StringComparison.Ordinal)) set.Add(raw);
                _adminFile = set;
                _adminFileStamp = stamp;
            }
                catch (Exception) { }
            // After a read error, the last set that was read stays in use.
            return _adminFile;
        }

        /// <summary>Shows a message on a client's screen.</summary>
        internal static void Notice(long peer, string text)
        {
            global::ZRoutedRpc.instance.InvokeRoutedRPC(peer, NoticeRpc, text);
        }

        // --- maintenance ------------------------------------------------------
        // Stops new sessions until it's off again, staff can still get a character in to
        // watch over the people still playing. On kicks everyone else off after the
        // warning. The state is saved next to the server, so a restart doesn't count as
        // the all clear.

        const string StateFile = "maintenance.json";
        public static MaintenanceState Maintenance { get; private set; } = new MaintenanceState();

        /// <summary>Accounts the test bridge counts as staff, by steam ID.</summary>
        public static readonly HashSet<string> TestAdmins = new HashSet<string>();

        /// <summary>The running build, version plus file hash, so a maintenance picked up
        /// at startup can tell whether an install happened in between.</summary>
        public static string BuildId
        {
            get
            {
                // If hashing fails, or gives fewer than 12 characters, the ID is the version
                // followed by an empty hash.
                var hash = "";
                try { hash = AntiCheat.Hash(typeof(global::ValheimMMO.Plugin).Assembly.Location).Substring(0, 12); }
                catch (Exception) { }
                return "0.39.9/" + hash;
            }
        }

        /// <summary>
        /// Peers that have heard about the current plan. It is cleared whenever the plan or the
        /// maintenance state changes, so everyone hears the new one.
        /// </summary>
        static readonly HashSet<long> ToldPlan = new HashSet<long>();

        static long Now => System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>When something is a given time away, for the messages: "in 15 min", "in 4 h".</summary>
        public static string Until(long at)
        {
            // Rounds up to whole minutes, at least 1. For example, 61 s gives "in 2 min", 3720 s
            // gives "in 1 h 2 min", 14400 s gives "in 4 h", and a time already past gives "in 1
            // min".
            var m = (Math.Max(0L, at - Now) + 59) / 60;
            if (m < 60) return $"in {Math.Max(1L, m)} min";
            if (m % 60 != 0) return $"in {m / 60} h {m % 60} min";
            return $"in {m / 60} h";
        }

        static string PlanText(long at, bool soon)
        {
            var what = string.IsNullOrEmpty(Maintenance.PlannedMessage) ? "an update" : Maintenance.PlannedMessage;
            if (!soon) return "Maintenance is planned " + Until(at) + " (" + what + "). The realm closes for a short while then.";
            return "Maintenance (" + what + ") starts " + Until(at) + ". Please finish up and log out: anyone still in the world is logged out then.";
        }

        /// <summary>
        /// The peer must be ready and have a character spawned, so someone still at character
        /// select gets no notice.
        /// </summary>
        static bool InWorld(ZNetPeer peer) => peer.IsReady() && peer.m_characterID != ZDOID.None;

        static void TellAll(string text)
        {
            foreach (var peer in global::ZNet.instance.GetPeers())
                if (InWorld(peer) && !IsAdmin(peer.m_socket?.GetHostName())) Notice(peer.m_uid, text);
        }

        /// <summary>
        /// Minutes-before thresholds for the plan announcements, in falling order. Each is sent at
        /// most once per plan.
        /// </summary>
        static readonly int[] WarnMinutes = { 60, 30, 15, 10, 5, 2, 1 };

        /// <summary>Advances a planned maintenance: the announcements, and when the time
        /// comes it turns into a maintenance with the grace period in the message, so a
        /// plan and a direct kick behave the same afterwards.</summary>
        static void PlannedTick(List<ZNetPeer> peers)
        {
            // Peers that left are forgotten, so they hear about the plan again when they come
            // back.
            ToldPlan.RemoveWhere(id => peers.All(p => p.m_uid != id)); // peers that went
            var at = Maintenance.PlannedAt;
            // 0 or less means there is no plan.
            if (at <= 0) return;
            var now = Now;
            if (now >= at)
            {
                var what = Maintenance.PlannedMessage;
                // The announcements were the warning, so the kick time is now. SetMaintenance
                // replaces the whole state, which ends the plan too. The kick check later in this
                // same ServerTick then carries it out.
                SetMaintenance(true, string.IsNullOrEmpty(what) ? "Updating the realm" : what, 0, Maintenance.ReopenOnUpdate);
                return;
            }
            // Minutes left, rounded up: 14 min 1 s gives 15.
            var left = (int)((at - now + 59) / 60);
            // For example, 12 minutes left picks 15, and more than 60 minutes left picks nothing
            // (0).
            int due = WarnMinutes.Where(w => left <= w).DefaultIfEmpty(0).Min(); // the smallest warning that's due
            // Thresholds fire once each, in falling order. LastWarnMinutes is saved first, so a
            // restart doesn't repeat the last announcement.
            if (due > 0 && (Maintenance.LastWarnMinutes == 0 || due < Maintenance.LastWarnMinutes))
            {
                Maintenance.LastWarnMinutes = due;
                SaveMaintenance();
                TellAll(PlanText(at, true));
                // Everyone in the world counts as told, staff included, so the per-peer loop below
                // doesn't send it again.
                foreach (var peer in peers) if (InWorld(peer)) ToldPlan.Add(peer.m_uid); // the live notice said it
                return;
            }
            foreach (var peer in peers)
            {
                // Add fails for a peer that was already told. Staff get marked here too, so each
                // is looked up only once.
                if (!InWorld(peer) || !ToldPlan.Add(peer.m_uid)) continue;
                if (IsAdmin(peer.m_socket?.GetHostName())) continue;
                // A peer who arrives between announcements gets a copy of their own, worded as
                // urgent once an hour or less is left.
                Notice(peer.m_uid, PlanText(at, left <= 60));
            }
        }

        /// <summary>Announce a window in advance, so people can be in a town to log out in.
        /// The kick still comes at the time, with the usual grace period warning.</summary>
        public static object PlanMaintenance(long at, string message, bool reopenOnUpdate)
        {
            var now = Now;
            // A value of 0 or less cancels the plan and passes both range checks.
            if (at > 0 && at < now + 60) throw new ArgumentException("pick a time at least a minute from now");
            if (at > now + 14L * 24 * 3600) throw new ArgumentException("pick a time within two weeks");
            bool had = Maintenance.PlannedAt > 0;
            Maintenance.PlannedAt = at;
            Maintenance.PlannedMessage = at > 0 ? (message ?? "").Trim() : "";
            // a new plan gets a number of its own, so a message left over from the previous
            // one isn't shown to whoever hasn't heard it; 0 means no plan
            Maintenance.PlannedId = at > 0 ? now : 0;
            // an update window carries its preference over to the new plan, anything else
            // makes up its own mind
            Maintenance.ReopenOnUpdate = at > 0 ? reopenOnUpdate : Maintenance.On && Maintenance.ReopenOnUpdate;
            // LoadMaintenance compares this with the build it starts on, to tell whether the
            // update is already in.
            Maintenance.PlannedVersion = at > 0 ? BuildId : null;
            // The new plan's announcements start again from the largest threshold.
            Maintenance.LastWarnMinutes = 0;
            SaveMaintenance();
            ToldPlan.Clear();
            if (at > 0) Plugin.Log.LogWarning("Maintenance planned " + Until(at) + ": " + Maintenance.PlannedMessage);
            else if (had) { TellAll("The planned maintenance is called off."); Plugin.Log.LogWarning("Maintenance: the plan is called off"); }
            return Maintenance;
        }

        /// <summary>The reason a character can't start a session right now, null when the
        /// account is let in. Staff get in while the block is on, to watch over the people
        /// still playing.</summary>
        public static string RefuseEntry(string account)
        {
            // Null lets the account in.
            if (!Maintenance.On || IsAdmin(account)) return null;
            return "The realm is closed for maintenance" + (string.IsNullOrEmpty(Maintenance.Message) ? "." : ": " + Maintenance.Message);
        }

    /// <summary>
    /// Saved as JSON to maintenance.json, so the field names are the file format. Times are Unix
    /// seconds, with 0 meaning unset.
    /// </summary>
    public class MaintenanceState
        {
            public bool On;
            public string Message = "";
            public long Since;
            public long KickAt;
            public long PlannedAt;
            public long PlannedId;
            public string PlannedMessage = "";
            public bool ReopenOnUpdate;
            public string Version;
            public string PlannedVersion;
            public int LastWarnMinutes;
        }

        /// <summary>Turns the new-session block on or off. On kicks everyone who isn't
        /// staff, after the stated warning.</summary>
        public static object SetMaintenance(bool on, string message, int warnSeconds, bool reopenOnUpdate = false)
        {
            var now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A fresh state also drops any plan, whether maintenance is turning on or off.
            Maintenance = new MaintenanceState { On = on, Message = (message ?? "").Trim(), Since = on ? now : 0,
                KickAt = on ? now + Mathf.Clamp(warnSeconds, 0, 3600) : 0,
                ReopenOnUpdate = on && reopenOnUpdate,
                Version = on ? BuildId : null };
            ToldPlan.Clear();
            SaveMaintenance();
            if (on && warnSeconds > 0)
            {
                // Whole minutes from the seconds, at least 1: 300 s gives "5 min" and 30 s gives
                // "1 min".
                string text = $"The realm closes for maintenance in {Mathf.Max(1, Mathf.RoundToInt(warnSeconds / ReportEvery))} min"
                    + (string.IsNullOrEmpty(Maintenance.Message) ? "." : ": " + Maintenance.Message);
                // Unlike TellAll, this reaches every connected peer that isn't staff, whether or
                // not they are in the world.
                foreach (var peer in global::ZNet.instance.GetPeers())
                    if (!IsAdmin(peer.m_socket?.GetHostName())) Notice(peer.m_uid, text);
            }
            Plugin.Log.LogWarning("Maintenance " + (on ? "on" : "off") + (on ? ": " + Maintenance.Message : ""));
            return Maintenance;
        }

        /// <summary>The inactivity report: the kick threshold in minutes (0 = off), and
        /// every connected player's idle time in minutes, null for one that hasn't
        /// reported activity yet.</summary>
        public static object AfkState() =>
            new { kickMinutes = _afkMinutes?.Value ?? 0f,
                  souls = global::ZNet.instance == null ? Array.Empty<object>() :
                      global::ZNet.instance.GetPeers().Select(p => new
                      {
                          name = p.m_playerName,
                          idleMinutes = IdleSince.TryGetValue(p.m_uid, out var t)
                              ? Math.Round((Time.realtimeSinceStartup - t) / ReportEvery, 1) : (double?)null,
                          warned = Warned.Contains(p.m_uid)
                      }).ToArray() };

        static string MaintenancePath =>
            Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), StateFile);

        /// <summary>
        /// If the file can't be read, the current state stays and both update checks are skipped.
        /// The install flag is deleted when taken, so one reading serves both checks.
        /// </summary>
        static void LoadMaintenance()
        {
            try
            {
                if (File.Exists(MaintenancePath))
                    Maintenance = JsonConvert.DeserializeObject<MaintenanceState>(File.ReadAllText(MaintenancePath))
                        ?? new MaintenanceState();
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Maintenance: could not read the state: {ex.Message}"); return; }
            // A record of an install may be waiting from the last update.
            var installedNow = TakeInstalledFlag();
            // an update window that the new build has come back for: the realm opens on its
            // own. Only cleared by a build that isn't the one that set the window.
            if (Maintenance.On && Maintenance.ReopenOnUpdate && (installedNow
                || (!string.IsNullOrEmpty(Maintenance.Version) && Maintenance.Version != BuildId)))
            {
                Plugin.Log.LogWarning($"Maintenance: {(installedNow ? "the update was installed" : $"{Maintenance.Version} -> {BuildId}")}, the realm opens again");
                // Everything is reset, any plan included, and saved right away so the next load
                // doesn't find the old window.
                Maintenance = new MaintenanceState();
                SaveMaintenance();
                return;
            }
            // a plan that works with updates, and the realm didn't close for it after all: that
            // plan is over once the new build is in
            if (!Maintenance.On && Maintenance.PlannedAt > 0 && Maintenance.ReopenOnUpdate
                && (installedNow || (!string.IsNullOrEmpty(Maintenance.PlannedVersion)
                    && Maintenance.PlannedVersion != BuildId)))
            {
                // The realm never closed, but the build the plan was for is already running, so
                // the plan goes.
                Plugin.Log.LogWarning($"Maintenance: the plan for the update is called off, {BuildId} is already in");
                Maintenance = new MaintenanceState();
                SaveMaintenance();
            }
        }

        /// <summary>Reads and deletes the record of an install, if there is one.</summary>
        static bool TakeInstalledFlag()
        {
            var path = Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "update-installed.flag");
            try
            {
                if (!File.Exists(path)) return false;
                // If the delete fails, the result is whether the file still exists. In that case
                // the install counts now and again at the next load.
                File.Delete(path);
                return true;
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Maintenance: the install flag: {ex.Message}"); return File.Exists(path); }
        }

        static void SaveMaintenance()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(MaintenancePath));
                AtomicFile.WriteAllText(MaintenancePath, JsonConvert.SerializeObject(Maintenance));
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Maintenance: could not save the state: {ex.Message}"); }
        }

        static void ServerTick()
        {
            // The server checks every 5 seconds of realtime.
            if (Time.realtimeSinceStartup < _nextCheck) return;
            _nextCheck = Time.realtimeSinceStartup + 5f;
            var peers = global::ZNet.instance.GetPeers();

            // Peers that left are dropped. The keys are copied first because the dictionary
            // changes inside the loop.
            foreach (var id in IdleSince.Keys.Where(id => peers.All(p => p.m_uid != id)).ToList())
            { IdleSince.Remove(id); Warned.Remove(id); } // they went

            PlannedTick(peers);

            float minutes = _afkMinutes?.Value ?? 0f;
            // A minimum player count of 0 always passes.
            if (minutes > 0 && peers.Count >= (_afkMinPlayers?.Value ?? 0))
            {
                foreach (var peer in peers)
                {
                    // A peer that hasn't reported yet is never warned or kicked.
                    if (!IdleSince.TryGetValue(peer.m_uid, out float last)) continue;
                    // ReportEvery is 60, so this turns seconds into minutes.
                    float idle = (Time.realtimeSinceStartup - last) / ReportEvery;
                    // The warning comes once, five minutes before the limit: with a limit of 45,
                    // the warning comes at 40 and the kick at 45. With a limit of 5 or less, the
                    // first report already warns.
                    if (idle >= minutes)
                    {
                        Plugin.Log.LogInfo($"AFK: {peer.m_playerName} idle for {idle:0} min");
                        CharacterServer.Kick(peer.m_uid, $"idle for {idle:0} minutes", timeline: false);
                    }
                    else if (idle >= minutes - 5 && Warned.Add(peer.m_uid))
                        Notice(peer.m_uid, "You've been away a while. Move or you'll be logged out in 5 minutes.");
                }
            }

            // KickAt 0 means no kick is pending.
            if (Maintenance.On && Maintenance.KickAt > 0 && System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= Maintenance.KickAt)
            {
                // The loop runs over a copy, so it doesn't depend on whether Kick changes the peer
                // list.
                foreach (var peer in peers.ToList())
                    if (!IsAdmin(peer.m_socket?.GetHostName())) CharacterServer.Kick(peer.m_uid, "maintenance", timeline: false);
                Maintenance.KickAt = 0; // the kick happens once, staff stay on
                SaveMaintenance();
            }
        }
    }
}
