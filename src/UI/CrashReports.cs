/*
 * Looks for Unity crash folders and, at most once per session, offers to send one as a bug report.
 * Tick runs on a client with a local player. After AskAfter seconds in a world, and while no menu
 * or inventory is open, it sets _asked and calls Ask. Ask picks the newest Crash_* folder from the
 * last three days that is not listed in the seen file, records it there, and shows a dialog whose
 * accept button calls Send. Send trims, scrubs and posts the logs through BugReports. TestAsk
 * resets this state so the question can be triggered again.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using ValheimMMO.Server;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Opt-in crash reports. A crash can leave a Crash_&lt;date&gt; folder in
    /// Unity's crash cache. On the next start, once the player has been in a
    /// world for a while, we look there, and if a recent crash folder was not
    /// asked about yet, we ask the player (never silently upload). The logs
    /// are trimmed to their last part and scrubbed before they are sent.
    /// </summary>
    public static class CrashReports
    {
        const float AskAfter = 20f; // seconds in a world, so the log save finished

        /// <summary>
        /// Set before Ask runs and never cleared except by TestAsk, so the check happens once per
        /// session even if it finds nothing.
        /// </summary>
        static bool _asked;
        /// <summary>
        /// Time.time when the current stay in a world began; -1 means not yet started.
        /// </summary>
        static float _inWorldSince = -1f;
        static string CrashDir
            => Path.Combine(Application.temporaryCachePath, "Crashes");
        /// <summary>
        /// Plain-text list of crash folder names already asked about, one per line.
        /// </summary>
        static string SeenFile => Path.Combine(
            Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), "crashes_asked.txt");

        public static void Tick()
        {
            if (_asked) return;
            // Leaving the world, or running as server, resets the timer, so the delay starts again
            // on the next arrival.
            if (Player.m_localPlayer == null || ZNet.instance == null
                || ZNet.instance.IsServer())
            {
                _inWorldSince = -1f;
                return;
            }
            // The first tick in a world only starts the clock.
            if (_inWorldSince < 0f) { _inWorldSince = Time.time; return; }
            if (Time.time - _inWorldSince < AskAfter
                || Menu.IsVisible() || InventoryGui.IsVisible())
                return;
            // _asked is set before Ask, so an exception still ends the check for this session.
            _asked = true;
            try { Ask(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Crash reports: " + e.Message);
            }
        }

        static void Ask()
        {
            if (!Directory.Exists(CrashDir)) return;
            var seen = File.Exists(SeenFile)
                ? File.ReadAllLines(SeenFile).ToList()
                : new System.Collections.Generic.List<string>();
            // Takes only folders created in the last three days and not yet asked about, and keeps
            // the newest.
            var crash = new DirectoryInfo(CrashDir)
                .GetDirectories("Crash_*")
                .Where(d => d.CreationTimeUtc > DateTime.UtcNow.AddDays(-3) && !seen.Contains(d.Name))
                .OrderByDescending(d => d.CreationTimeUtc)
                .FirstOrDefault();
            if (crash == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(SeenFile));
            // The name is saved before the dialog shows, so this folder is never asked about
            // again, whichever button is pressed.
            File.AppendAllText(SeenFile, crash.Name + Environment.NewLine);
            Plugin.Log.LogInfo("Crash reports: found " + crash.Name + ", asking the player");
            // Local time is used for the message, so the player sees the crash in their own clock.
            var when = crash.CreationTime;
            ConfirmDialog.Show("The game closed unexpectedly",
                $"Valheim crashed on {when:ddd d MMM, HH:mm}. Send the crash report to the developers? It holds the game's " +
                "logs from that moment (no Windows user name, no Steam id) and helps us fix it.",
                "Send report", () => Send(crash, when),
                cancelLabel: "No thanks");
        }

        static void Send(DirectoryInfo crash, DateTime when)
        {
            var logs = new StringBuilder();
            foreach (var f in new[] { "error.log", "Player.log" })
            {
                var path = Path.Combine(crash.FullName, f);
                if (!File.Exists(path)) continue;
                var text = File.ReadAllText(path);
                // Keeps only the tail of each log, counted in characters. Example: a
                // 120,000-character Player.log is cut to its last 51,200 characters.
                int cap = f == "error.log" ? 40 * 1024 : 50 * 1024;
                if (text.Length > cap) text = text.Substring(text.Length - cap);
                logs.Append("===== ").Append(f).Append('\n').Append(text).Append("\n\n");
            }
            var version = Version.GetVersionString(false);
            // The joined logs go through Scrub as one string before they are sent.
            var err = Server.BugReports.Send(new Server.BugReports.Header
            {
                Category = "Bug",
                Title = $"Crash to desktop {when:yyyy-MM-dd HH:mm}",
                Text = "Sent from the crash folder Unity left behind, on the next start (the player said yes).",
                Biome = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentBiome().ToString() : "",
                Version = $"ValheimMMO 0.39.9, Valheim {version}",
                System = $"{SystemInfo.operatingSystem}; {SystemInfo.graphicsDeviceName}; {SystemInfo.systemMemorySize} MB RAM",
            }, BugReportWindow.Scrub(logs.ToString()));
            // A null result counts as success. Otherwise the returned text is shown as a warning.
            Toast.Show(err ?? "Sending the crash report... thank you!",
                err == null ? Theme.Good : Theme.Warn, 5f);
            Plugin.Log.LogInfo("Crash reports: " + (err ?? "sent " + crash.Name));
        }

        /// Clears the "already asked" memory and lets the watcher ask on its
        /// next tick.
        public static object TestAsk()
        {
            if (File.Exists(SeenFile)) File.Delete(SeenFile);
            _asked = false;
            // The start time is set back past AskAfter, so the next Tick asks at once.
            _inWorldSince = Time.time - AskAfter - 1f;
            // Returns the crash path and the number of Crash_* folders found, or 0 when the folder
            // does not exist.
            int n = new DirectoryInfo(CrashDir).Exists
                ? new DirectoryInfo(CrashDir).GetDirectories("Crash_*").Length : 0;
            return new { crashDir = CrashDir, dirs = n };
        }
    }
}
