using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ValheimMMO.Core;
using ValheimMMO.Quests;
using ValheimMMO.Server;

namespace ValheimMMO.Guilds
{
    /// <summary>
    /// Credited keys have the form "level10", and Done entries "quests5". Day is the UTC date as
    /// yyyyMMdd.
    /// </summary>
    public class GuildProgress
    {
        /// <summary>Points from guild achievements earned already.</summary>
        public long Points;
        public int QuestsDone;
        public long DungeonClears;

        /// <summary>Per level threshold, the accounts that already counted towards it,
        /// so one player cannot be counted twice or by logging in and out.</summary>
        public Dictionary<string, List<string>> Credited = new Dictionary<string, List<string>>();

        /// <summary>Quest goals that are done, so one never counts twice.</summary>
        public List<string> Done = new List<string>();

        /// <summary>Clears counted today, so a group that farms one dungeon cannot
        /// swallow the whole completion time line. Resets with the server's date.</summary>
        public string Day = "";
        public int ClearsToday;
    }

    /// <summary>
    /// Achievements belong to the guild, not to the characters in it: they keep
    /// progressing when the people who helped are offline.
    ///
    /// Only ever cosmetic. An achievement has to be counted by the server, which
    /// already knows every quest finished, every dungeon cleared and every level
    /// gained, so none of it relies on whoever happens to be looking. A guild that
    /// powers past PvP and group play would make the game pay-to-win.
    /// </summary>
    public static class GuildAchievements
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<int> MinMemberHours;
        public static ConfigEntry<int> ClearsPerDay;
        public static ConfigEntry<int> MaxAccountsPerGoal;

        /// <summary>The goals and what each one is worth.</summary>
        public static readonly int[] LevelGoals  = { 10, 20, 30, 45, 60 };
        /// <summary>
        /// Must stay the same length as LevelGoals, index for index. The same applies to QuestGoals
        /// and QuestPoints. One account can give at most 160 level points per guild.
        /// </summary>
        public static readonly int[] LevelPoints = { 10, 20, 30, 40, 60 };
        public static readonly int[] QuestGoals  = { 5, 25, 100 };
        public static readonly int[] QuestPoints = { 50, 150, 400 };
        public const int ClearPoints = 15;

        /// <summary>
        /// The next time, on the caller's clock, at which the level goals are checked again.
        /// </summary>
        static float _next;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Guilds", "AchievementsEnabled", true,
                "Guild achievements and guild levels (cosmetic perks only)");
            MinMemberHours = ServerConfig.Bind(config, "Guilds", "AchievementMemberHours", 24,
                "A member counts for guild achievements after this many hours in the guild");
            ClearsPerDay = ServerConfig.Bind(config, "Guilds", "AchievementClearsPerDay", 6,
                "Dungeon clears that give a guild achievement points per guild and day (UTC)");
            MaxAccountsPerGoal = ServerConfig.Bind(config, "Guilds", "AchievementAccountsPerGoal", ClearPoints,
                "Accounts that can be counted for each 'members reaching level N' goal of a guild");
        }

        static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        /// <summary>The account behind a name, or null when the character has not been
        /// recorded. Only loaded characters appear in the server's records.</summary>
        static string AccountOf(string name)
        {
            var r = CharacterServer.ByName(name);
            return r != null ? r.Account : null;
        }

        static bool Counts(GuildMember m)
        {
            // Only members who have been in the guild long enough count. Joined is in Unix
            // seconds, so the default of 24 hours is 86400. A negative setting is treated as 0.
            return Enabled != null && Enabled.Value &&
                   (Now - m.Joined) >= Math.Max(0, MinMemberHours.Value) * 3600L;
        }

        public static long TotalPoints(Guild g)
        {
            return GroupQuestServer.RenownOf(g.Name) + (g.Prog != null ? g.Prog.Points : 0);
        }

        public static int LevelOf(Guild g) { return GuildPerks.LevelOf(TotalPoints(g)); }

        /// <summary>
        /// Passing 0 with _next at 0 gets past the throttle at once.
        /// </summary>
        public static void RunNow() { _next = 0; Update(GuildServer.All, 0); }

        /// <summary>Checks the level goals. The quest and clear goals are event
        /// driven, so only the levels need to be looked for.</summary>
        public static void Update(IEnumerable<Guild> guilds, float now)
        {
            // This runs at most every 30 s of the caller's clock.
            if (Enabled == null || !Enabled.Value || now < _next || !CharacterServer.Active) return;
            _next = now + 30f;

            // Works over a copy, so the loop does not enumerate the live collection while guilds
            // are saved and pushed.
            foreach (var g in guilds.ToList())
            {
                int before = LevelOf(g);
                bool any = false;

                foreach (var m in g.Members)
                {
                    if (!Counts(m)) continue;
                    var rec = CharacterServer.ByName(m.Name);
                    // Members without a recorded account, and GM characters, are never credited.
                    if (rec == null || string.IsNullOrEmpty(rec.Account) || rec.Gm) continue;

                    // Every goal is checked: a character past 45 has also crossed the lower ones.
                    for (int i = 0; i < LevelGoals.Length; i++)
                        if (rec.Level >= LevelGoals[i] && Credit(g, "level" + LevelGoals[i], rec.Account, LevelPoints[i]))
                            any = true;
                }

                // Finish runs once per guild per pass, against the level read before any credits.
                if (any) Finish(g, before);
            }
        }

        /// <summary>The goal's points per new account, and no more than MaxAccountsPerGoal
        /// of them, so a single group of accounts cannot finish a whole tier alone.</summary>
        static bool Credit(Guild g, string key, string account, int points)
        {
            List<string> done;
            // Credit is tracked by account, not character, so alts on one account count once per
            // goal. The cap is never below 1.
            if (!g.Prog.Credited.TryGetValue(key, out done)) g.Prog.Credited[key] = done = new List<string>();
            if (done.Contains(account) || done.Count >= Math.Max(1, MaxAccountsPerGoal.Value)) return false;
            done.Add(account);
            g.Prog.Points += points;
            return true;
        }

        /// <summary>A dungeon cleared by at least two members of the same guild.
        /// The caller passes the party's member names.</summary>
        public static void OnDungeonCleared(IEnumerable<string> names)
        {
            if (Enabled == null || !Enabled.Value || !GuildServer.Active || names == null) return;

            var guilds = names.Select(n => new { Name = n, G = GuildServer.GuildOf(n) })
                              .Where(x => x.G != null)
                              .GroupBy(x => x.G);

            foreach (var grp in guilds)
            {
                var g = grp.Key;
                // Characters are reduced to accounts, so two characters of one account are not a
                // pair.
                var accounts = new HashSet<string>();
                foreach (var x in grp)
                {
                    var m = g.Find(x.Name);
                    string acc = AccountOf(x.Name);
                    if (m != null && !string.IsNullOrEmpty(acc) && Counts(m)) accounts.Add(acc);
                }
                if (accounts.Count < 2) continue;

                string today = DateTime.UtcNow.ToString("yyyyMMdd");
                // The count resets on the first clear of a new UTC date. A setting of 0 or less
                // pays nothing for clears.
                if (g.Prog.Day != today) { g.Prog.Day = today; g.Prog.ClearsToday = 0; }
                if (g.Prog.ClearsToday >= Math.Max(0, ClearsPerDay.Value)) continue;
                g.Prog.ClearsToday++;

                g.Prog.DungeonClears++;
                int before = LevelOf(g);
                g.Prog.Points += ClearPoints;
                Finish(g, before);
            }
        }

        /// <summary>Called when one of the guild's own quests is finished. The renown
        /// has already been added by then, so the level before is read without it.</summary>
        public static void OnGuildQuestDone(string guildName, long renownJustAdded)
        {
            if (Enabled == null || !Enabled.Value || !GuildServer.Active) return;
            var g = GuildServer.All.FirstOrDefault(x => string.Equals(x.Name, guildName, StringComparison.OrdinalIgnoreCase));
            if (g == null) return;

            int before = GuildPerks.LevelOf(TotalPoints(g) - renownJustAdded);
            // Every threshold is checked, and Done makes each pay only once.
            g.Prog.QuestsDone++;

            for (int i = 0; i < QuestGoals.Length; i++)
                if (g.Prog.QuestsDone >= QuestGoals[i] && !g.Prog.Done.Contains("quests" + QuestGoals[i]))
                {
                    g.Prog.Done.Add("quests" + QuestGoals[i]);
                    g.Prog.Points += QuestPoints[i];
                }

            Finish(g, before);
        }

        static void Finish(Guild g, int levelBefore)
        {
            GuildServer.Save();

            GuildBankServer.CheckMilestones(g);

            int now = LevelOf(g);
            // Only a rise is announced. After a jump of several levels, only the colour unlocked
            // at the final level is named.
            if (now > levelBefore)
            {
                GuildServer.Broadcast(g, string.Format("<{0}> reached guild level {1}!", g.Name, now) +
                    (NewColour(now) != null ? " New colour: " + NewColour(now) + "." : ""), null);
            }
            GuildServer.PushAll(g);
        }

        static string NewColour(int level)
        {
            // Only colours unlocked exactly at this level, and never at level 1.
            var s = GuildPerks.Palette.FirstOrDefault(x => x.MinLevel == level && x.MinLevel > 1);
            return s != null ? s.Name : null;
        }

        /// <summary>Everything towards the current level, for the guild page.</summary>
        public static List<Row> RowsOf(Guild g)
        {
            var rows = new List<Row>();
            for (int i = 0; i < LevelGoals.Length; i++)
            {
                int have;
                List<string> c;
                have = g.Prog.Credited.TryGetValue("level" + LevelGoals[i], out c) ? c.Count : 0;
                rows.Add(new Row
                {
                    Title = "Level " + LevelGoals[i] + " members",
                    Text = "Players of the guild who reached level " + LevelGoals[i] +
                           " (each player counts once, " + MaxAccountsPerGoal.Value + " at most)",
                    Have = have, Need = Math.Max(1, MaxAccountsPerGoal.Value),
                    Points = LevelPoints[i], Done = have >= Math.Max(1, MaxAccountsPerGoal.Value)
                });
            }
            // Open-ended: Need stays 0 and Done is never set.
            rows.Add(new Row
            {
                Title = "Dungeons together", Text = "Dungeons cleared by two or more of your players (" + ClearsPerDay.Value + " a day count)",
                Have = g.Prog.DungeonClears, Need = 0, Points = ClearPoints
            });
            // Have is capped at the goal, so 37 quests show as 25 of 25 and 37 of 100.
            for (int i = 0; i < QuestGoals.Length; i++)
                rows.Add(new Row
                {
                    Title = QuestGoals[i] + " guild quests", Text = "Guild quests finished",
                    Have = Math.Min(g.Prog.QuestsDone, QuestGoals[i]), Need = QuestGoals[i],
                    Points = QuestPoints[i], Done = g.Prog.QuestsDone >= QuestGoals[i]
                });
            return rows;
        }

        public class Row { public string Title, Text; public long Have, Need; public int Points; public bool Done; }
    }
}
