/*
 * Looks for honor farming in PvP results and reports each finding to the anti-cheat log. On the
 * server, Tick passes the last 24 hours of kills to CheckKills at most every ten minutes of real
 * time, and OnMatchEnd keeps a rolling 24 hour list of battleground matches and checks each new
 * one against it. Both send their findings through Flag, which holds back a repeat of the same key
 * for 12 hours and keeps the latest 50 texts in Findings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Server;

namespace ValheimMMO.Pvp
{
    /// <summary>
    /// Detects possible honor farming between players: kill trading, feeding and one-sided
    /// battleground win trading. Findings are only reported to the anti-cheat log.
    /// </summary>
    public static class WinTrading
    {
        public sealed class Entry { public string Name; public int Team, Kills, Objectives; }

        /// <summary>
        /// A finished match kept in Matches for up to 24 hours; At is in Unix seconds, like Now.
        /// </summary>
        private sealed class MatchRec
        {
            public long At;
            public string Map;
            public int Winner;
            public bool OneSided;
            public List<Entry> Players;
        }

        public const int TradeKills = 3;
        public const int FeedDeaths = 8;
        public const int ThrowLosses = 3;
        // Look back 24 h; the same finding is reported again at most every 12 h.
        private const long Window = 86400, Quiet = 43200;
        private static BepInEx.Configuration.ConfigEntry<bool> _enabled;
        public static void Bind(BepInEx.Configuration.ConfigFile config) => _enabled = ValheimMMO.Core.ServerConfig.Bind(config, "AntiCheat", "PvpTradingChecks", true, "Report possible honor farming between players (kill trading, feeding, one-sided battleground win trading) to the anti-cheat log");
        /// <summary>
        /// Checks stay on until Bind has run, since a null entry counts as enabled.
        /// </summary>
        private static bool Enabled => _enabled == null || _enabled.Value;
        public static readonly List<string> Findings = new List<string>();
        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        /// <summary>
        /// Maps a finding key to the Unix second it was last reported; keys compare ignoring case.
        /// </summary>
        private static readonly Dictionary<string, long> Reported = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<MatchRec> Matches = new List<MatchRec>();

        private static double _nextCheck;
        public static void Tick()
        {
            if (!Enabled || PvpServer.Data == null || ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            if (Time.realtimeSinceStartup < _nextCheck)
                return;
            // A finding that persists is still repeated only after the 12 hour quiet period in
            // Flag.
            _nextCheck = Time.realtimeSinceStartup + 10 * 60;
            // Only kills inside the last 24 hours are passed on, each as a killer (key) and victim
            // (value) pair.
            CheckKills(PvpServer.Data.Kills.Where(k => k.At >= Now - Window).Select(k => new KeyValuePair<string, string>(k.Killer, k.Victim)));
        }

        /// <summary>A then killed B at least <see cref="TradeKills"/> times, B then killed A at
        /// least that many times, both inside the window. Separate method so it can be checked
        /// against a test list without touching disk.</summary>
        public static void CheckKills(IEnumerable<KeyValuePair<string, string>> kills)
        {
            // Directed kill counts keyed as killer, U+0001, victim; feeding maps each victim to
            // the number of kills by each of their killers.
            var pair = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var feeding = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            // Everyone who killed at least once; a victim found in this set is never flagged for
            // feeding.
            var nonTarget = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in kills)
            {
                var key = k.Key + "\u0001" + k.Value;
                pair[key] = pair.TryGetValue(key, out var n) ? n + 1 : 1;
                if (!feeding.TryGetValue(k.Value, out var killers))
                    feeding[k.Value] = killers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                killers[k.Key] = killers.TryGetValue(k.Key, out var m) ? m + 1 : 1;
                nonTarget.Add(k.Key);
            }
            foreach (var kv in pair)
            {
                var parts = kv.Key.Split('\u0001'); // canonical order: each pair is checked once
                // Each pair is handled from the key whose killer sorts first ignoring case, and
                // the reverse key is skipped. If only the later-sorting player killed, that
                // skipped key has no reverse, so back would be 0 anyway. Example: a killed b 3
                // times and b killed a 4 times, giving key a→b with back 4, which is flagged as
                // trade:a|b.
                if (string.Compare(parts[0], parts[1], StringComparison.OrdinalIgnoreCase) > 0)
                    continue;
                int back = pair.TryGetValue(parts[1] + "\u0001" + parts[0], out var b) ? b : 0;
                if (kv.Value >= TradeKills && back >= TradeKills)
                    Flag("trade:" + parts[0] + "|" + parts[1], new[] { parts[0], parts[1] },
                        string.Format("possible PvP kill trading: {0} killed {1} {2} times and {3} killed {4} {5} times in 24 h",
                            parts[0], parts[1], kv.Value, parts[1], parts[0], back));
            }
            foreach (var kv in feeding)
            {
                int deaths = kv.Value.Values.Sum();
                // Example: a victim with 5 deaths to X and 4 to Y sums to 9 with two killers and,
                // having killed no one, is flagged; 9 deaths spread over four killers is not.
                if (deaths >= FeedDeaths && kv.Value.Count <= 3 && !nonTarget.Contains(kv.Key))
                {
                    var who = string.Join(", ", kv.Value.OrderByDescending(x => x.Value).Select(x => string.Format("{0} ({1})", x.Key, x.Value)).ToArray());
                    // The victim comes first, so the report is filed under their account.
                    Flag("feed:" + kv.Key, new[] { kv.Key }.Concat(kv.Value.Keys).ToArray(),
                        string.Format("possible honor feeding: {0} died {1} times in 24 h to only {2} and killed no one", kv.Key, deaths, who));
                }
            }
        }

        /// <summary>
        /// Records a finished match and runs the battleground checks against the last 24 hours; a
        /// negative winner team or an empty player list records nothing.
        /// </summary>
        public static void OnMatchEnd(string map, int winner, List<Entry> players, float share)
        {
            if (!Enabled || winner < 0 || players == null || players.Count == 0)
                return;
            var losers = players.Where(p => p.Team != winner).ToList();
            // One-sided: the losers got no kill and no objective, and the share stayed below half.
            bool oneSided = losers.Count > 0 && losers.Sum(p => p.Kills) == 0 && losers.Sum(p => p.Objectives) == 0 && share < 0.5f;
            long now = Now;
            // Old matches are pruned only here, so Matches shrinks only when another match ends.
            Matches.RemoveAll(m => m.At < now - Window);
            Matches.Add(new MatchRec { At = now, Map = map, Winner = winner, OneSided = oneSided, Players = players });
            if (!oneSided)
                return;

            // The same two players on opposite sides of several one-sided matches, each side winning.
            foreach (var w in players.Where(p => p.Team == winner).Select(p => p.Name).ToList())
                foreach (var l in losers)
                {
                    var both = Matches.Where(m => m.OneSided && Opposite(m, w, l.Name)).ToList();
                    // The current match is always in both, and w won it, so wAgain holds and the
                    // flag depends on l having won at least one other. Example: l's team beat w's
                    // team one-sided earlier, then w's team beats l's team one-sided now, giving
                    // two matches with both sides winning.
                    bool wAgain = both.Any(m => TeamOf(m, w) == m.Winner);
                    bool lAgain = both.Any(m => TeamOf(m, l.Name) == m.Winner);
                    if (both.Count >= 2 && wAgain && lAgain)
                        Flag("bgtrade:" + Pair(w, l.Name), new[] { w, l.Name },
                            string.Format("possible battleground win trading: {0} and {1} faced each other in {2} one-sided matches in 24 h, each side winning", w, l.Name, both.Count));
                }

            // Repeated one-sided losses by the same player.
            foreach (var l in losers)
            {
                // Counts the one-sided matches in the window, the current one included, where l
                // was on a losing team.
                int losses = Matches.Count(m => m.OneSided && m.Players.Any(p => p.Team != m.Winner && string.Equals(p.Name, l.Name, StringComparison.OrdinalIgnoreCase)));
                if (losses >= ThrowLosses)
                    Flag("bgthrow:" + l.Name, new[] { l.Name },
                        string.Format("possible battleground match throwing: {0} lost {1} one-sided matches in 24 h without a kill or an objective", l.Name, losses));
            }
        }

        private static int TeamOf(MatchRec m, string name) => m.Players.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Team ?? -1;
        /// <summary>
        /// TeamOf gives -1 for an absent name, so both players must be present and on different
        /// teams.
        /// </summary>
        private static bool Opposite(MatchRec m, string a, string b) => TeamOf(m, a) is int ta && TeamOf(m, b) is int tb && ta >= 0 && tb >= 0 && ta != tb;
        /// <summary>
        /// Orders the two names ignoring case, so the key is the same whichever player comes first.
        /// </summary>
        private static string Pair(string a, string b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase) > 0 ? b + "|" + a : a + "|" + b;

        /// <summary>
        /// Reports one finding unless the same key was reported less than 12 hours ago; the first
        /// of names is the player the report is filed under.
        /// </summary>
        private static void Flag(string key, string[] names, string what)
        {
            long now = Now;
            if (Reported.TryGetValue(key, out var last) && now - last < Quiet)
                return;
            Reported[key] = now;
            Findings.Add(what);
            if (Findings.Count > 50)
                Findings.RemoveAt(0);
            // Each name is shown with its account, or ? when ByName gives null.
            var who = string.Join(", ", names.Select(n => n + "=" + (CharacterServer.ByName(n)?.Account ?? "?")).ToArray());
            ValheimMMO.Server.AntiCheat.Report(CharacterServer.ByName(names[0])?.Account ?? "?", names[0], what + " [" + who + "]", true);
        }

        public static void Reset() { Reported.Clear(); Matches.Clear(); Findings.Clear(); }
    }

}
