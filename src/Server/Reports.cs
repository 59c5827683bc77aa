/*
 * Takes player reports from chat and keeps them for moderators. On the client, the report console
 * command sends the target name and reason to the server over a routed RPC. Tick registers the
 * handlers. On the server, RPC_Report checks the on/off switch, the per-account rate limit, the
 * reason length and the target. It then appends a Report and replies to the sender through the ack
 * RPC. AddExternal, List, OpenCount, Resolve and PruneOlderThan all work on the same lazily loaded
 * list, and each change is written back through Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Party;

namespace ValheimMMO.Server
{
    // Player reports: "/report <player> <reason>". A report names the reporter's character, the named
    // player's character and where the reporter was standing. Reports are kept in memory and written
    // out whole to reports.json under the BepInEx config dir.
    public static class Reports
    {
        /// <summary>
        /// The server handler for this RPC runs only when ZNet reports it is the server, so a
        /// client receiving it does nothing.
        /// </summary>
        public const string ReportRpc = "ValheimMMO_Report";   // client -> server: "name", "reason"
        public const string AckRpc = "ValheimMMO_ReportAck";   // server -> reporter: text

        /// <summary>
        /// Cap on the stored list; when exceeded, the oldest entries at the front of the list are
        /// dropped.
        /// </summary>
        private const int MaxStored = 2000;
        private const int MaxReason = 200;
        private const int PerWindow = 3;                    // reports one account may send...
        private const float Window = 600f;                  // ...per 10 minutes

        public class Report
        {
            public int Id;
            /// <summary>
            /// Unix seconds (UTC) when the report was filed; PruneOlderThan compares its cutoff
            /// against this.
            /// </summary>
            public long Time;
            public string Reporter = "", ReporterAccount = "", Target = "", TargetAccount = "";
            public string Reason = "";
            public float X, Y, Z;        // where the reporter was standing when they filed it
            public bool Resolved;
            public string ResolvedBy = "", Note = "";
            public long ResolvedAt;
        }

        // Times of recent reports per account, for the rate limit.
        private static readonly Dictionary<string, List<float>> Recent = new Dictionary<string, List<float>>();

        /// <summary>
        /// Null until the first Load; every public method calls Load before touching it.
        /// </summary>
        private static List<Report> _reports;
        private static ZRoutedRpc _registeredOn;
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Set when reading the file failed, and from then on it blocks every Save for the rest of
        /// the run.
        /// </summary>
        private static bool _readFailed;

        // Off: /report answers that reports are closed and nothing is stored.
        public static bool On => _enabled == null || _enabled.Value;

        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "Reports", "Enabled", true,
                "Player reports (/report <name> <reason>) that moderators read in the admin web UI. Off: "
                + "/report answers that reports are closed and the server stores nothing; stored reports "
                + "stay readable");
        }

        private static string FilePath => Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"),
            "reports.json");

        // Registers once per (re)created routed-RPC node.
        public static void Tick()
        {
            // Clearing the marker here lets a routed-RPC node created later (for example after
            // reconnecting) get its handlers registered again.
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                _registeredOn = null;
                return;
            }
            // Reference comparison, so handlers are added once per node instance even though Tick
            // is called repeatedly.
            if (_registeredOn == ZRoutedRpc.instance) return;
            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<string, string>(ReportRpc, (sender, target, reason) =>
            {
                if (ZNet.instance != null && ZNet.instance.IsServer())
                    RPC_Report(sender, target, reason);
            });
            _registeredOn.Register<string>(AckRpc, (sender, text) =>
            {
                // The ack is only shown when a local player exists, so a host without a character
                // ignores it.
                if (Player.m_localPlayer != null)
                    PartyChat.Show(null, text, "#e8b45a", "Report");
            });
        }

        public static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("report", "<player> <reason> - report a player to the moderators",
                args =>
                {
                    // args[0] is the command itself, so three entries means at least a player name
                    // and one word of reason.
                    if (args.Length < 3) { PartyChat.Show(null, "Usage: /report <player> <what happened>", "#e8b45a", "Report"); return; }
                    if (ZRoutedRpc.instance == null || Player.m_localPlayer == null) return;
                    if (!On)
                    {
                        PartyChat.Show(null, "Player reports are closed on this realm.", "#e8b45a", "Report");
                        return;
                    }
                    string target = args[1];
                    // The reason is rebuilt from every word after the player name and cut to
                    // MaxReason before sending; the server trims and cuts it again.
                    string reason = string.Join(" ", args.Args.Skip(2).ToArray());
                    ZRoutedRpc.instance.InvokeRoutedRPC(ReportRpc, new object[]
                        { target, reason.Length > MaxReason ? reason.Substring(0, MaxReason) : reason });
                });
        }

        private static void RPC_Report(long sender, string target, string reason)
        {
            void Reply(string text) =>
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, AckRpc, text);

            string reporter = CharacterServer.CharacterOf(sender);
            string account = CharacterServer.AccountOf(sender);
            // Senders with no character or account get no reply at all.
            if (reporter == null || account == null) return;
            if (!On) { Reply("Player reports are closed on this realm."); return; }

            if (!Recent.TryGetValue(account, out var recent))
                Recent[account] = recent = new List<float>();
            // Drops timestamps older than Window. Example: stored reports at 100, 200 and 300 s;
            // at 650 s all three are inside the window and the report is refused; at 701 s the one
            // at 100 is 601 s old, so it is removed and the report is allowed.
            recent.RemoveAll(t => Time.realtimeSinceStartup - t > Window);
            if (recent.Count >= PerWindow)
            {
                Reply("You've sent several reports just now. Please wait a few minutes.");
                return;
            }

            // Null becomes empty, so a missing reason falls into the too-short reply below.
            reason = (reason ?? "").Trim();
            if (reason.Length < 3)
            {
                Reply("Say what happened: /report <player> <what happened>");
                return;
            }

            CharacterServer.Record offender = CharacterServer.ByName(target);
            if (offender == null) { Reply($"There is no character named {target}."); return; }
            // Compared case-insensitively against the offender's stored name, so a differently
            // cased version of one's own name is still refused.
            if (string.Equals(offender.Name, reporter, StringComparison.OrdinalIgnoreCase))
            { Reply("You can't report yourself."); return; }

            Load();
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // Falls back to the origin when the sender's peer can no longer be found.
            Vector3 pos = peer != null ? peer.GetRefPos() : Vector3.zero;
            var report = new Report
            {
                Id = _reports.Count > 0 ? _reports.Max(x => x.Id) + 1 : 1,
                Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Reporter = reporter, ReporterAccount = account,
                Target = offender.Name, TargetAccount = offender.Account ?? "",
                Reason = reason.Length > MaxReason ? reason.Substring(0, MaxReason) : reason,
                X = pos.x, Y = pos.y, Z = pos.z,
            };
            _reports.Add(report);
            if (_reports.Count > MaxStored)
                _reports.RemoveRange(0, _reports.Count - MaxStored);
            Save();
            // The timestamp is recorded only after a report is stored, so refused attempts do not
            // count against the limit.
            recent.Add(Time.realtimeSinceStartup);

            Plugin.Log.LogInfo($"Report #{report.Id}: {reporter} reports {offender.Name}: {report.Reason}");
            Reply($"Thank you. Your report about {offender.Name} was sent to the moderators.");
        }

        // Adds a report filed outside the console command; no rate limit applies here.
        public static void AddExternal(string reporter, string reporterAccount, string target,
            string targetAccount, string reason, long peerUid)
        {
            Load();
            // Without a ZNet instance or a matching peer, the stored position is the origin.
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(peerUid) : null;
            Vector3 pos = peer != null ? peer.GetRefPos() : Vector3.zero;
            reason = (reason ?? "").Trim();
            _reports.Add(new Report
            {
                Id = _reports.Count > 0 ? _reports.Max(x => x.Id) + 1 : 1,
                Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Reporter = reporter ?? "", ReporterAccount = reporterAccount ?? "",
                Target = target ?? "", TargetAccount = targetAccount ?? "",
                Reason = reason.Length > MaxReason ? reason.Substring(0, MaxReason) : reason,
                X = pos.x, Y = pos.y, Z = pos.z,
            });
            if (_reports.Count > MaxStored)
                _reports.RemoveRange(0, _reports.Count - MaxStored);
            Save();
        }

        public static IEnumerable<Report> List(bool openOnly, int limit)
        {
            Load();
            // Reports are appended in filing order, so reversing gives newest first.
            IEnumerable<Report> q = _reports.AsEnumerable().Reverse();   // newest first
            if (openOnly) q = q.Where(x => !x.Resolved);
            // The limit is clamped to 1..500: a limit of 0 returns one report and 1000 returns
            // 500.
            return q.Take(Mathf.Clamp(limit, 1, 500));
        }

        public static int OpenCount
        {
            get { Load(); return _reports.Count(x => !x.Resolved); }
        }

        public static Report Resolve(int id, string by, string note)
        {
            Load();
            Report report = _reports.FirstOrDefault(x => x.Id == id);
            // Unknown ids throw instead of returning null, so callers must handle
            // ArgumentException.
            if (report == null) throw new ArgumentException($"no report #{id}");
            report.Resolved = true;
            report.ResolvedBy = by ?? ""; report.Note = note ?? "";
            report.ResolvedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Save();
            return report;
        }

        public static int PruneOlderThan(long cutoff)
        {
            Load();
            // Removes reports filed before the cutoff in Unix seconds; the value returned is the
            // number removed, and the file is rewritten only when that number is above zero.
            int before = _reports.RemoveAll(r => r.Time < cutoff);
            if (before > 0) Save();
            return before;
        }

        private static void Load()
        {
            // The file is read once per run. After a read failure the empty list stays in use for
            // the rest of the run, and the file on disk is left as it was.
            if (_reports != null) return;
            try
            {
                // A true read-failure flag from AtomicFile.Load is kept, and a null result becomes
                // an empty list.
                _reports = AtomicFile.Load(FilePath, "Reports",
                    s => JsonConvert.DeserializeObject<List<Report>>(s), out _readFailed) ?? new List<Report>();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Reports: could not read {FilePath}: {e.Message}");
                _reports = new List<Report>();
                _readFailed = true;
            }
        }

        private static void Save()
        {
            // Keeps a file that could not be read from being overwritten by the empty list;
            // changes made during this run then stay in memory only.
            if (_readFailed)
            {
                Plugin.Log.LogWarning($"Reports: not writing {FilePath} because it could not be read");
                return;
            }
            // Creates the ValheimMMO folder under the config path if needed before the write.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            AtomicFile.WriteAllText(FilePath, JsonConvert.SerializeObject(_reports, Formatting.Indented));
        }
    }
}
