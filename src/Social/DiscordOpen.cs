using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using UnityEngine;

namespace ValheimMMO.Social
{
    /// <summary>
    /// Opens a Discord link in the Discord app when the player has it, in the browser otherwise.
    /// Only channel links get the app's own discord:// form; every other address stays the
    /// https one.
    /// </summary>
    public static class DiscordOpen
    {
        // discord.com/channels/<guild>/<channel>: the link the app can open as
        // discord://-/channels/<guild>/<channel>.
        private static readonly Regex Channel = new Regex(@"^https://discord\.com/channels/(\d{5,25})/(\d{5,25})$");

        /// <summary>When set, used instead of checking whether the app is installed.</summary>
        public static bool? TestInstalled;

        /// <summary>The check's answer, worked out once: it can touch the disk, and it doesn't
        /// change while the game is open.</summary>
        private static bool? _installed;

        private static bool Windows => Application.platform == RuntimePlatform.WindowsPlayer
            || Application.platform == RuntimePlatform.WindowsEditor;

        /// <summary>The app's own scheme for a channel link ("discord://-/channels/guild/channel");
        /// null for everything else.</summary>
        public static string AppLink(string httpsUrl)
        {
            Match m = httpsUrl != null ? Channel.Match(httpsUrl) : null;
            return m == null || !m.Success ? null : "discord://-/channels/" + m.Groups[1].Value + "/" + m.Groups[2].Value;
        }

        /// <summary>True when this computer has the Discord desktop app registered for the
        /// discord:// scheme.</summary>
        public static bool Installed()
        {
            // Checked on every call and never cached, so it can change between calls.
            if (TestInstalled.HasValue) return TestInstalled.Value;
            if (!_installed.HasValue)
            {
                try
                {
                    // Platforms other than these three count as not installed.
                    _installed = Windows ? WindowsHandler() : Mac ? MacApp() : Linux && LinuxHandler();
                }
                catch (Exception)
                {
                    _installed = false;   // can't read the answers: the address itself is the safe bet
                }
            }
            return _installed.Value;
        }

        /// <summary>The app's link when it's a channel link and the app is installed, the https
        /// address otherwise.</summary>
        public static string Choose(string httpsUrl)
        {
            string app = AppLink(httpsUrl);
            // Links other than channel links never trigger the installed check.
            return app == null || !Installed() ? httpsUrl : app;
        }

        /// <summary>Opens the link per Choose and returns what was opened.</summary>
        public static string Open(string httpsUrl)
        {
            string target = Choose(httpsUrl);
            Application.OpenURL(target);
            return target;
        }

        // ---- the app's registration per platform ---------------------------

        private static bool Mac => Application.platform == RuntimePlatform.OSXPlayer
            || Application.platform == RuntimePlatform.OSXEditor;
        private static bool Linux => Application.platform == RuntimePlatform.LinuxPlayer
            || Application.platform == RuntimePlatform.LinuxEditor;

        /// <summary>The handler for the scheme in the registry
        /// (discord\shell\open\command under HKEY_CLASSES_ROOT).</summary>
        private static bool WindowsHandler()
        {
            using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(@"discord\shell\open\command"))
                return k?.GetValue(null) is string c && c.Length > 0;
        }

        /// <summary>Discord's bundles: the stable, the Public Test Build and Canary, each an
        /// .app under Applications or the user's own Applications folder.</summary>
        private static bool MacApp()
        {
            string home = Environment.GetEnvironmentVariable("HOME") ?? "";
            string[] bundles = { "Discord.app", "Discord PTB.app", "Discord Canary.app" };
            foreach (string b in bundles)
            {
                if (Directory.Exists(Path.Combine("/Applications", b))) return true;
                if (Directory.Exists(Path.Combine(home, "Applications", b))) return true;
            }
            return false;
        }

        /// <summary>A Discord desktop entry, under the user's or the system's XDG data, flatpak
        /// or snap, that handles the discord:// scheme.</summary>
        private static bool LinuxHandler()
        {
            string home = Environment.GetEnvironmentVariable("HOME") ?? "";
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // Without XDG_DATA_HOME, the XDG default under the home folder is used.
            string[] where =
            {
                string.IsNullOrEmpty(data) ? Path.Combine(home, ".local/share/applications") : Path.Combine(data, "applications"),
                "/usr/share/applications",
                "/usr/local/share/applications",
                Path.Combine(home, ".local/share/flatpak/exports/share/applications"),
                "/var/lib/flatpak/exports/share/applications",
                "/var/lib/snapd/desktop/applications",
            };
            foreach (string dir in where)
            {
                if (!Directory.Exists(dir)) continue;
                foreach (string entry in Directory.GetFiles(dir, "*.desktop"))
                {
                    // The file name must mention discord, in any case, before the file is read at
                    // all.
                    if (entry.IndexOf("discord", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (File.ReadAllText(entry).IndexOf("x-scheme-handler/discord", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            return false;
        }
    }
}
