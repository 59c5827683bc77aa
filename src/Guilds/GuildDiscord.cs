/*
 * Lets a Discord bot read and manage guilds on behalf of characters linked to a Discord account.
 * Bind reads two config switches, and both count as on until it runs. Characters and PortalView
 * build read-only views. Act checks the character and the requested action, applies a
 * per-character rate limit, and answers read actions directly. It sends approve and deny to
 * Decide, and every other action through GuildServer.Handle with GuildServer.ViaDiscord set. Apply
 * stores applications; Pending expires and prunes them, and Decide resolves them. The Recent
 * dictionary holds the shared rate-limit state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Server;
using ValheimMMO.Social;

namespace ValheimMMO.Guilds
{
    /// <summary>
    /// The guild system exposed to Discord: the roster (who is in what guild, who is online), guild
    /// management without the game (the Discord bot performs the same guild commands the in-game guild
    /// screen does, through the same GuildServer.Handle, so the rank rules are enforced in one place),
    /// the guild-recruiting listing and applications.
    ///
    /// Management lets Discord request: message of the day, recruiting text, invite, promote, demote, kick,
    /// deciding applications, plus reading the roster and the treasury log. It does not move gold in or out
    /// or touch the vault's items - those stay in the game. Requests are marked with GuildServer.ViaDiscord,
    /// logged as "X (from Discord)", and rate limited per character.
    /// </summary>
    public static class GuildDiscord
    {
        /// <summary>
        /// Both entries stay null until Bind runs.
        /// </summary>
        static ConfigEntry<bool> _manage, _recruiting;

        /// <summary>
        /// A switch that has not been bound reads as on, so both features default to enabled before
        /// Bind.
        /// </summary>
        public static bool ManageOn => _manage == null || _manage.Value;
        public static bool RecruitingOn => _recruiting == null || _recruiting.Value;

        public static void Bind(ConfigFile config)
        {
            // Both entries sit in the "Discord" config section and default to true.
            _manage = global::ValheimMMO.Core.ServerConfig.Bind(config, "Discord", "GuildManage", true,
                "Guild Masters and officers may manage their guild from the Discord guild hall (the in-game rank rules apply; no vault items or money)");
            _recruiting = global::ValheimMMO.Core.ServerConfig.Bind(config, "Discord", "GuildRecruiting", true,
                "Recruiting guilds are listed to the Discord bot, and applications from Discord are mailed to the guild's leaders");
        }

        /// <summary>What a rank is allowed to do, in the words the guild hall shows.</summary>
        public static object RightsOf(Guild g, int rank)
        {
            // Rank 0 is treated as the Guild Master, and only it may disband or rename. setMotd
            // and recruiting both map to ManageGuild, and positions and ranks both map to Promote.
            return new
            {
                disband = rank == 0,
                rename = rank == 0,
                setMotd = GuildServer.Can(g, rank, GuildPerm.ManageGuild),
                editMotd = GuildServer.Can(g, rank, GuildPerm.EditMotd),
                recruiting = GuildServer.Can(g, rank, GuildPerm.ManageGuild),
                invite = GuildServer.Can(g, rank, GuildPerm.Invite),
                positions = GuildServer.Can(g, rank, GuildPerm.Promote),
                ranks = GuildServer.Can(g, rank, GuildPerm.Promote),
                kick = GuildServer.Can(g, rank, GuildPerm.Kick)
            };
        }

        /// <summary>
        /// Clamps the rank into the range of g.Ranks. For example, with 5 rank names a stored rank
        /// of 9 reads index 4 and a rank of -1 reads index 0. Ranks must hold at least one name.
        /// </summary>
        static string RankName(Guild g, int rank) => g.Ranks[Math.Min(Math.Max(0, rank), g.Ranks.Count - 1)];

        /* ---------------- telling a Discord member apart ---------------- */

        /// <summary>The characters a Discord-linked account owns, each with its guild membership (if any).</summary>
        public static object Characters(string account)
        {
            // If the account is empty or guilds are not running, the list stays empty, but the
            // enabled flag is still reported.
            var chars = new List<object>();
            if (!string.IsNullOrEmpty(account) && GuildServer.Active)
            {
                // GM characters are left out, and the most recently played character comes first.
                foreach (var r in CharacterServer.All
                    .Where(x => x.Account == account && !x.Gm)
                    .OrderByDescending(x => x.LastPlayed))
                {
                    var g = GuildServer.GuildOf(r.Name);
                    // A character without a guild gets rank -1, an empty rank name and null
                    // rights.
                    var m = g?.Find(r.Name);
                    chars.Add(new
                    {
                        name = r.Name,
                        classId = r.ClassId,
                        className = ClassRegistry.Get(r.ClassId)?.Name ?? "",
                        level = r.Level,
                        ts = r.LastPlayed,
                        guild = g?.Name ?? "",
                        rank = m != null ? m.Rank : -1,
                        rankName = m != null ? RankName(g, m.Rank) : "",
                        rights = m != null ? RightsOf(g, m.Rank) : null
                    });
                }
            }
            // enabled needs both the GuildManage switch and the guild feature switch, whether or
            // not any characters were found.
            return new { enabled = ManageOn && FeatureSwitches.Guilds, chars = chars.ToArray() };
        }

        /// <summary>The guild hall's first page for one character: the roster, the rank, the rights, the message.</summary>
        public static object PortalView(string account, string character)
        {
            // The name is matched case-insensitively, but the account below must match exactly.
            var rec = CharacterServer.All.FirstOrDefault(r => string.Equals(r.Name, character, StringComparison.OrdinalIgnoreCase));
            // A missing character, a GM character and a character on another account all raise the
            // same error, so the caller cannot tell these cases apart.
            if (rec == null || rec.Gm || string.IsNullOrEmpty(account) || rec.Account != account)
                throw new ArgumentException("no such character on that account");
            if (!GuildServer.Active) throw new InvalidOperationException("guilds are not running (no world loaded)");
            var g = GuildServer.GuildOf(rec.Name);
            var me = g?.Find(rec.Name);
            // Not being in a guild is a normal answer, not an error.
            if (g == null || me == null) return new { inGuild = false, guild = (object)null };
            var online = GuildServer.OnlineNames();
            // Officer notes appear only for viewers whose rank can read officer chat; everyone
            // else sees empty strings.
            var officer = GuildServer.Can(g, me, GuildPerm.OfficerChatRead);
            var rights = new List<string>();
            // Lists each single permission the viewer holds by its enum name, skipping None and
            // All.
            foreach (GuildPerm p in Enum.GetValues(typeof(GuildPerm)))
                if (p != GuildPerm.None && p != GuildPerm.All && GuildServer.Can(g, me, p)) rights.Add(p.ToString());
            return new
            {
                inGuild = true,
                guild = new
                {
                    name = g.Name,
                    level = GuildAchievements.LevelOf(g),
                    motd = g.Motd,
                    motdBy = g.MotdBy ?? "",
                    motdChanged = g.MotdChanged,
                    recruiting = g.Recruiting,
                    rank = me.Rank,
                    rankName = RankName(g, me.Rank),
                    rights = rights.ToArray(),
                    ranks = g.Ranks.ToArray(),
                    members = g.Members.OrderBy(m => m.Rank).ThenBy(m => m.Name).Select(m => new
                    {
                        name = m.Name,
                        classId = m.ClassId ?? "",
                        className = ClassRegistry.Get(m.ClassId)?.Name ?? "",
                        level = m.Level,
                        rank = m.Rank,
                        rankName = RankName(g, m.Rank),
                        online = online.Contains(m.Name),
                        where = online.Contains(m.Name) ? GuildServer.WhereIs(m.Name) : "",
                        zone = m.LastZone ?? "",
                        lastSeen = m.LastSeen,
                        publicNote = m.PublicNote ?? "",
                        officerNote = officer ? (m.OfficerNote ?? "") : ""
                    }).ToArray()
                }
            };
        }

        /* ---------------- management ---------------- */

        static readonly Dictionary<string, List<float>> Recent = new Dictionary<string, List<float>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Recent maps a character name to the times of its recent actions. PerMinute caps how many
        /// actions fit in any sliding 60-second window.
        /// </summary>
        const int PerMinute = 10;

        /// <summary>
        /// Works as a sliding window. Ten actions at 0 to 9 seconds fill the budget, so an eleventh
        /// at 30 seconds is refused. At 61 seconds the first timestamp drops out and one more
        /// action is allowed. A refused call adds no timestamp, so it does not extend the wait.
        /// Keys compare case-insensitively.
        /// </summary>
        static bool Limited(string who)
        {
            List<float> ts;
            if (!Recent.TryGetValue(who, out ts)) Recent[who] = ts = new List<float>();
            // realtimeSinceStartup counts seconds of real time, so game time scaling does not
            // stretch the window.
            ts.RemoveAll(t => Time.realtimeSinceStartup - t > 60f);
            if (ts.Count >= PerMinute) return true;
            ts.Add(Time.realtimeSinceStartup);
            return false;
        }

        /// <summary>
        /// Every refusal has the same shape: ok false plus a reason the bot can show.
        /// </summary>
        static object Refuse(string why) => new { ok = false, reason = why };

        /// <summary>The words the Discord bot may send as `op` to Act.</summary>
        public static readonly string[] Ops = { "info", "roster", "log", "applications",
                                                "approve", "deny", "motd", "recruit", "invite",
                                                "promote", "demote", "kick" };

        /// <summary>
        /// The checks run in a fixed order: realm availability, the character, the action word,
        /// guild membership, and then the rate limit. Refusals before the limit cost nothing. Every
        /// request that reaches the limit counts against it, read-only ones included.
        /// </summary>
        public static object Act(string character, string op, string arg, string discordName)
        {
            if (!GuildServer.Active) return Refuse("Guilds are not running on this realm right now.");
            if (!ManageOn || !FeatureSwitches.Guilds) return Refuse("Guild management from Discord is switched off on this realm.");

            var rec = CharacterServer.All.FirstOrDefault(r => string.Equals(r.Name, character, StringComparison.OrdinalIgnoreCase));
            // This reply carries notFound as false, unlike the plain Refuse shape.
            if (rec == null || rec.Gm) return new { ok = false, notFound = false, reason = "That character does not live on this realm." };
            // The action word is trimmed and lower-cased, so "KICK " matches "kick".
            op = (op ?? "").Trim().ToLowerInvariant();
            var known = false;
            foreach (var o in Ops) if (o == op) { known = true; break; }
            if (!known) return Refuse("That action is not available from Discord.");
            arg = (arg ?? "").Trim();

            var g = GuildServer.GuildOf(rec.Name);
            var me = g?.Find(rec.Name);
            if (g == null || me == null) return Refuse("You are not in a guild.");

            // The limit is keyed on the character name, so several Discord users acting for one
            // character share one budget.
            if (Limited(rec.Name)) return Refuse("Slow down: at most " + PerMinute + " guild actions a minute.");

            if (op == "info")
                return new { ok = true, info = Info(g, me) };

            if (op == "roster")
                return new { ok = true, info = Info(g, me), members = Roster(g) };

            if (op == "log")
            {
                // Only the last 20 treasury log entries are sent; Key becomes the time and Value
                // the text.
                var tail = GuildBankServer.LogTail(g, 20);
                return new { ok = true, log = tail.Select(l => new { at = l.Key, text = l.Value }).ToArray() };
            }

            if (op == "applications")
            {
                if (!GuildServer.Can(g, me, GuildPerm.ManageGuild))
                    return Refuse("Your rank can't see applications.");
                return new { ok = true, applications = Pending(g).Select(a => new
                {
                    name = a.Character, level = a.Level, className = ClassRegistry.Get(a.ClassId)?.Name ?? "",
                    message = a.Message, at = a.At, discord = a.DiscordName
                }).ToArray() };
            }

            if (op == "approve" || op == "deny")
            {
                // The argument has the form "Name|note" and is split into at most two parts. For
                // example, "Bob|welcome | aboard" gives the name "Bob" and the note "welcome |
                // aboard". Without a '|', the note is empty.
                var parts = arg.Split(new[] { '|' }, 2);
                GuildApplication app;
                bool done;
                // Decide is called directly rather than through Handle, and ViaDiscord is not set
                // on this path; ManageOn was already checked above.
                var msg = Decide(rec.Name, g, me, parts[0].Trim(), op == "approve",
                                 parts.Length > 1 ? parts[parts.Length - 1] : "", out done, out app);
                // The applicant's Discord id is returned only when the decision went through.
                // welcome is set only on acceptance, so the bot can greet the new member.
                return new { ok = done, reason = msg, character = app != null ? app.Character : "",
                             discordId = done ? (app?.DiscordId ?? "") : "", welcome = done && op == "approve", guild = g.Name };
            }

            // promote and demote fall through to the last branch and need Promote.
            GuildPerm need;
            if (op == "motd") need = GuildPerm.EditMotd;
            else if (op == "recruit") need = GuildPerm.ManageGuild;
            else if (op == "invite") need = GuildPerm.Invite;
            else if (op == "kick") need = GuildPerm.Kick;
            else need = GuildPerm.Promote;
            if (!GuildServer.Can(g, me, need))
                return Refuse(op == "recruit" ? "Your rank can't change the guild's recruiting." : "Your rank can't " + OpVerb(op) + ".");
            // An empty recruit argument is allowed through and passed unchanged to Handle.
            if (arg.Length == 0 && op != "recruit")
                return Refuse("Say who or what: the text or the member's name is missing.");

            // Who will be targeted, for the reply and for the guild log.
            var target = op == "promote" || op == "demote" || op == "kick" ? g.Find(arg) : null;
            // The target's rank and the old message are captured before Handle runs, so the change
            // can be detected afterwards.
            var rank0 = target != null ? target.Rank : -1;
            var oldMotd = g.Motd;

            string r;
            // ViaDiscord is set only while Handle runs. The finally block clears it even when
            // Handle throws, so later in-game commands are not tagged as coming from Discord.
            GuildServer.ViaDiscord = true;
            try { r = GuildServer.Handle(rec.Name, op, arg); }
            catch (Exception ex) { Plugin.Log.LogError(ex); return Refuse("The guild could not do that right now."); }
            finally { GuildServer.ViaDiscord = false; }

            // Tell from the guild's state whether the command worked, and note it in the guild log.
            var by = rec.Name + " (from Discord)";
            // Except for invite, success is judged from the guild's state after Handle returns
            // rather than from its reply text.
            bool ok;
            string msgOut;
            switch (op)
            {
                case "motd":
                    // Counts as success if the message changed, or if it already equals the
                    // argument cut to 200 characters. A 250-character argument is compared by its
                    // first 200 characters, so setting the same text twice still succeeds.
                    ok = g.Motd != oldMotd || (arg.Length <= 200 ? arg : arg.Substring(0, 200)) == g.Motd;
                    msgOut = "set the message of the day";
                    break;
                case "recruit":
                    // "off" succeeds once recruiting is off. Any other text succeeds when
                    // recruiting is on and the stored pitch equals the cleaned argument.
                    ok = arg.Equals("off", StringComparison.OrdinalIgnoreCase) ? !g.Recruiting : g.Recruiting && g.Pitch == GuildServer.CleanPitch(arg);
                    msgOut = arg.Equals("off", StringComparison.OrdinalIgnoreCase) ? "stopped recruiting" : "set the recruiting text";
                    break;
                case "invite":
                    // Invite success can only be read from Handle's reply, which must begin with
                    // "Invited ".
                    ok = r != null && r.StartsWith("Invited ", StringComparison.Ordinal);
                    msgOut = "invited " + arg;
                    break;
                case "promote":
                case "demote":
                    // msgOut stays null here, so a rank change writes nothing to the guild log
                    // from this method.
                    ok = target != null && target.Rank != rank0;
                    msgOut = null;
                    break;
                default: // kick
                    // A kick counts as done when the target can no longer be found in the guild.
                    ok = target != null && g.Find(target.Name) == null;
                    msgOut = target != null ? "removed " + target.Name : null;
                    break;
            }
            // Successful actions are logged under the character's name followed by "(from
            // Discord)".
            if (ok && msgOut != null) GuildBankServer.NoteRank(g, by, msgOut);
            var reason = ok
                ? SuccessText(op, arg, g, target)
                : (r ?? "That did not work.");
            return new { ok, reason };
        }

        /// <summary>
        /// Applications still waiting after this many days expire. Decided or expired applications leave
        /// the list two weeks later.
        /// </summary>
        public const int ExpireDays = 7;

        /// <summary>A guild never has more waiting applications than this.</summary>
        public const int MaxPending = 50;

        /// <summary>
        /// Changes data before it reads. Pending applications older than 7 days (604800 seconds)
        /// become expired. Decided or expired entries are removed 14 days after the later of At and
        /// Decided. For example, an application filed on day 0 and expired on day 8 leaves the list
        /// after day 22. The guild is saved only if something changed. The result is a new list of
        /// pending applications, oldest first.
        /// </summary>
        public static List<GuildApplication> Pending(Guild g)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            bool touched = false;
            foreach (var a in g.Applications)
                if (a.Status == "pending" && now - a.At > ExpireDays * 86400L) { a.Status = "expired"; a.Decided = now; touched = true; }
            // Entries expired just above have Decided set to now, so this same pass does not
            // remove them.
            if (g.Applications.RemoveAll(a => a.Status != "pending" && now - Math.Max(a.At, a.Decided) > 14 * 86400L) > 0) touched = true;
            if (touched) GuildServer.Save();
            return g.Applications.Where(a => a.Status == "pending").OrderBy(a => a.At).ToList();
        }

        static void Mail(string to, string subject, string body)
        {
            // When the mail server is not active, the letter is dropped without a message.
            if (MailServer.Active) MailServer.Deliver(to, "Postmaster", subject, body, 0, null, 0, true, null);
        }

        /// <summary>
        /// Accept or decline a pending application, through the same rank rules the in-game guild screen uses.
        /// Accepting puts the character in the guild; declining is final until they apply again.
        /// </summary>
        public static string Decide(string me, Guild g, GuildMember self, string name, bool accept, string note,
                                    out bool done, out GuildApplication app)
        {
            // done becomes true only when a decline or an acceptance actually completes; app is
            // set whenever a pending application was found.
            done = false; app = null;
            if (self == null || !GuildServer.Can(g, self, GuildPerm.ManageGuild))
                return "Your rank can't accept or decline applications.";
            // This check applies only while ViaDiscord is set; in-game decisions ignore the
            // GuildManage switch.
            if (!ManageOn && GuildServer.ViaDiscord)
                return "Guild management from Discord is switched off on this realm.";
            // Only pending applications are searched, matched case-insensitively. Calling Pending
            // here also expires and prunes old entries first.
            var a = Pending(g).FirstOrDefault(x => string.Equals(x.Character, name, StringComparison.OrdinalIgnoreCase));
            app = a;
            if (a == null) return "There is no waiting application from " + name + ".";
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            note = GuildServer.CleanPitch(note);
            // The note is cleaned and capped at 80 characters, and it is stored on declined
            // applications.
            if (note.Length > 80) note = note.Substring(0, 80);

            if (!accept)
            {
                a.Status = "declined"; a.Decided = now; a.DecidedBy = me; a.Note = note;
                GuildServer.Save();
                // The decline letter names the guild but not the officer who declined.
                Mail(a.Character, g.Name + ": your application", g.Name + " can't take new members right now. Thank you for applying."
                                       + (note.Length > 0 ? " " + note : ""));
                done = true;
                return "Declined " + a.Character + "'s application.";
            }

            // Accepting: they must still exist, on the same account, and must not already be in a guild.
            var rec = CharacterServer.All.FirstOrDefault(r => string.Equals(r.Name, a.Character, StringComparison.OrdinalIgnoreCase));
            // The character must still exist, must not be a GM, and must belong to the same
            // account recorded when they applied; otherwise the application is marked expired.
            if (rec == null || rec.Gm || !string.Equals(rec.Account ?? "", a.Account ?? "", StringComparison.Ordinal))
            {
                a.Status = "expired"; a.Decided = now; GuildServer.Save();
                return a.Character + " no longer exists on this realm.";
            }
            // A guild holds at most 100 members. Here the application stays pending, so it can be
            // accepted later.
            if (g.Members.Count >= 100) return "Your guild is full.";
            var other = GuildServer.GuildOf(rec.Name);
            if (other != null)
            {
                // A character already in a guild cannot be accepted, so the application is closed
                // as expired, whichever guild they joined.
                a.Status = "expired"; a.Decided = now; GuildServer.Save();
                return other == g ? rec.Name + " is already in your guild." : rec.Name + " joined another guild meanwhile.";
            }
            // A banned account is refused, but the application stays pending.
            if (!string.IsNullOrEmpty(rec.Account) && ZNet.instance != null && ZNet.instance.Banned.Contains(rec.Account))
                return rec.Name + " can't join a guild right now.";

            a.Status = "accepted"; a.Decided = now; a.DecidedBy = me;
            // Clears the character from the guild's kicked list, so an earlier kick does not stand
            // against an accepted member.
            g.Kicked?.RemoveAll(k => string.Equals(k, rec.Name, StringComparison.OrdinalIgnoreCase));
            // New members enter at the lowest rank, Ranks.Count - 1; with 5 rank names that is
            // rank 4.
            g.Members.Add(new GuildMember { Name = rec.Name, Rank = g.Ranks.Count - 1, Level = rec.Level,
                                            ClassId = rec.ClassId ?? "", Joined = now, LastSeen = rec.LastPlayed });
            // The guild is saved before the log entry, the broadcast, the whisper, the push and
            // the mail go out.
            GuildServer.Save();
            GuildBankServer.NoteRank(g, GuildServer.By(me), "accepted " + rec.Name + " into the guild");
            GuildServer.Broadcast(g, rec.Name + " has joined the guild (accepted by " + GuildServer.By(me) + ").", rec.Name);
            GuildServer.Tell(rec.Name, "You joined <" + g.Name + ">.");
            GuildServer.PushAll(g);
            Mail(rec.Name, "Welcome to " + g.Name, GuildServer.By(me) + " accepted your application. You are now a member of <" + g.Name + ">. Open the guild window (the guild key) to meet your new guild.");
            done = true;
            return rec.Name + " joined <" + g.Name + ">.";
        }

        /// <summary>
        /// Gives the verb for the refusal sentence in Act. recruit has its own sentence there and
        /// never reaches this method.
        /// </summary>
        private static string OpVerb(string op)
        {
            switch (op)
            {
                case "motd": return "set the message of the day";
                case "invite": return "invite";
                case "promote": return "promote";
                case "demote": return "demote";
                case "kick": return "kick";
                default: return "do that";
            }
        }

        /// <summary>
        /// promote and demote read the target's rank after the change, so the reply names the new
        /// rank. Act calls this method only on success, where those cases already have a target.
        /// </summary>
        static string SuccessText(string op, string arg, Guild g, GuildMember target)
        {
            switch (op)
            {
                case "motd": return "The message of the day is set.";
                case "recruit": return arg.Equals("off", StringComparison.OrdinalIgnoreCase) ? "Recruiting is off." : "Recruiting is on.";
                case "invite": return "Invited " + arg + " to <" + g.Name + ">. They accept in the game.";
                case "promote": return target.Name + " is now " + RankName(g, target.Rank) + ".";
                case "demote": return target.Name + " is now " + RankName(g, target.Rank) + ".";
                default: return "Removed " + (target != null ? target.Name : arg) + " from the guild.";
            }
        }

        /// <summary>
        /// The Guild Master is the first member with rank 0. The rights are the Discord-side words
        /// from RightsOf, not the permission names PortalView lists.
        /// </summary>
        static object Info(Guild g, GuildMember self)
        {
            var online = GuildServer.OnlineNames();
            var master = g.Members.FirstOrDefault(m => m.Rank == 0);
            return new
            {
                guild = g.Name, level = GuildAchievements.LevelOf(g), members = g.Members.Count,
                online = g.Members.Count(m => online.Contains(m.Name)),
                motd = g.Motd, recruiting = g.Recruiting, pitch = g.Pitch,
                rank = self.Rank, rankName = RankName(g, self.Rank), rights = RightsOf(g, self.Rank),
                // The Guild Master's name is left out when Highlights may not name them.
                master = (master != null && Highlights.MayName(master.Name)) ? master.Name : ""
            };
        }

        /// <summary>
        /// Sorted by rank and then by name, like the PortalView roster, but without notes, location
        /// or zone.
        /// </summary>
        static object[] Roster(Guild g)
        {
            var online = GuildServer.OnlineNames();
            return g.Members.OrderBy(m => m.Rank).ThenBy(m => m.Name).Select(m => new
            {
                name = m.Name, rank = m.Rank, rankName = RankName(g, m.Rank),
                level = m.Level, className = ClassRegistry.Get(m.ClassId)?.Name ?? "",
                online = online.Contains(m.Name), lastSeen = m.LastSeen
            }).ToArray();
        }

        /// <summary>Guilds looking for members.</summary>
        public static object Recruiting()
        {
            // Only guilds that are recruiting and have a non-empty pitch are listed.
            var guilds = new List<object>();
            if (GuildServer.Active && RecruitingOn && FeatureSwitches.Guilds)
            {
                var online = GuildServer.OnlineNames();
                // Every entry carries the world name as its realm, or an empty string when no
                // network instance exists.
                var world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
                foreach (var g in GuildServer.All.Where(x => x.Recruiting && !string.IsNullOrEmpty(x.Pitch)))
                    guilds.Add(new
                    {
                        name = g.Name, created = g.Created, level = GuildAchievements.LevelOf(g), realm = world,
                        members = g.Members.Count, online = g.Members.Count(m => online.Contains(m.Name)),
                        master = g.Members.Where(m => m.Rank == 0 && Highlights.MayName(m.Name)).Select(m => m.Name).FirstOrDefault() ?? "",
                        // Officers who may accept members, named only where Highlights allows it.
                        leaders = g.Members.Where(m => m.Rank > 0 && GuildServer.Can(g, m, GuildPerm.ManageGuild)
                                                       && Highlights.MayName(m.Name)).Select(m => m.Name).ToArray(),
                        pitch = g.Pitch, pitchChanged = g.PitchChanged,
                        full = g.Members.Count >= 100
                    });
            }
            // enabled and active are reported even when the list is empty, so the bot can tell a
            // switched-off realm from one with no recruiting guilds.
            return new { enabled = RecruitingOn, active = GuildServer.Active, guilds = guilds.ToArray() };
        }

        /// <summary>
        /// A character asks to join a guild that is recruiting, from Discord. The request is stored and
        /// mailed to the guild's leaders, who accept or decline it from Discord or in the game.
        /// </summary>
        public static object Apply(string character, string guild, string message, string discordName, string discordId = null)
        {
            // Mail must also be running, because applications reach the leaders only by mail.
            if (!GuildServer.Active || !RecruitingOn || !FeatureSwitches.Guilds || !MailServer.Active)
                return Refuse("Applications are not available on this realm right now.");
            var rec = CharacterServer.All.FirstOrDefault(r => string.Equals(r.Name, character, StringComparison.OrdinalIgnoreCase));
            if (rec == null || rec.Gm) return new { ok = false, notFound = false, reason = "That character does not live on this realm." };
            // Only characters without a guild may apply.
            if (GuildServer.GuildOf(rec.Name) != null) return Refuse("Leave your guild in game first.");
            var g = GuildServer.All.FirstOrDefault(x => string.Equals(x.Name, guild, StringComparison.OrdinalIgnoreCase));
            if (g == null || !g.Recruiting) return Refuse("That guild is not recruiting any more.");
            if (g.Members.Count >= 100) return Refuse("That guild is full.");
            // The "apply:" prefix gives applications their own budget, apart from the same
            // character's Act budget.
            if (Limited("apply:" + rec.Name)) return Refuse("Slow down: try again in a minute.");

            message = GuildServer.CleanPitch(message);
            // The message is cleaned and capped at 300 characters before it is stored or mailed.
            if (message.Length > 300) message = message.Substring(0, 300);

            // Only pending applications count here. A character whose earlier application was
            // declined or expired may apply again.
            var pending = Pending(g);
            if (pending.Any(a => string.Equals(a.Character, rec.Name, StringComparison.OrdinalIgnoreCase)))
                return Refuse(rec.Name + " has already applied to <" + g.Name + ">. Wait for an answer.");
            // No new application is stored once 50 applications are already waiting.
            if (pending.Count >= MaxPending)
                return Refuse("That guild has a lot of applications waiting. Try again later.");
            g.Applications.Add(new GuildApplication
            {
                Character = rec.Name, Account = rec.Account, DiscordName = Short(discordName), DiscordId = discordId ?? "",
                Message = message, Level = rec.Level, ClassId = rec.ClassId ?? "",
                At = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
            GuildServer.Save();

            var cls = ClassRegistry.Get(rec.ClassId)?.Name;
            // The letter lists the in-game commands the leaders can use to answer.
            var body = "Application from " + rec.Name + " (Discord " + Short(discordName) + "): " + (message.Length > 0 ? message : "no message")
                + "\n\n" + rec.Name + " is level " + rec.Level + (cls != null ? " " + cls : "")
                + ". Accept or decline in the Discord guild hall or in the game (gapps, gapprove " + rec.Name + ", gdeny " + rec.Name + ").";
            // The people who can answer an application: anyone who can accept members.
            var leaders = g.Members.Where(m => GuildServer.Can(g, m, GuildPerm.ManageGuild) && !CharacterServer.IsGmName(m.Name))
                                   .OrderBy(m => m.Rank).Take(6).ToList();
            // At most six leaders are mailed: members whose rank can accept applicants, with the
            // lowest rank numbers first and GM names left out. The count may be zero, and the
            // application is stored either way.
            foreach (var m in leaders)
                MailServer.Deliver(m.Name, "Postmaster", "Guild application: " + rec.Name, body, 0, null, 0, true, null);
            Plugin.Log.LogInfo("Guild application: " + rec.Name + " -> <" + g.Name + "> (" + leaders.Count + " mails)");
            return new { ok = true, leaders = leaders.Count, reason = "Your application was sent to the leaders of <" + g.Name + ">. They will answer in the game." };
        }

        /// <summary>
        /// Cleans the text and caps it at 32 characters; null becomes an empty string.
        /// </summary>
        static string Short(string s) { s = GuildServer.CleanPitch(s ?? ""); return s.Length <= 32 ? s : s.Substring(0, 32); }
    }
}
