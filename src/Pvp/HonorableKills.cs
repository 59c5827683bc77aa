/*
 * Decides whether a PvP death pays honor, and to whom. OnPvpDeath reads the killer's name, both
 * positions and both PvP flags from the game's synced objects, then calls Judge with apply set.
 * Judge runs a chain of refusals (no killer, not a PvP fight, range, same account, party or guild,
 * per-victim cooldown, level gap). It then splits the base honor between the killer and nearby
 * party members, each share scaled by how often that person killed this victim within the window.
 * Every outcome, awarded or refused, goes into a rolling list of the last fifty, while
 * LastHonorFrom and the persisted kill list carry state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.Pvp
{
    /// <summary>Judges PvP deaths: whether anyone earns honor for a kill, and how much.</summary>
    public static class HonorableKills
    {
        /// <summary>
        /// Result of one judgment: Reason stays null only when awards were handed out, and Awards
        /// and Notes get one entry per recipient in the same order.
        /// </summary>
        public class Outcome
        {
            public string Killer;
            public string Victim;
            /// <summary>null when awarded; otherwise why nothing was awarded.</summary>
            public string Reason;
            public string Where;
            public int Base;
            public readonly List<KeyValuePair<string, int>> Awards = new List<KeyValuePair<string, int>>();
            public readonly List<string> Notes = new List<string>();
        }

        /// <summary>When each victim last gave honor, for the victim cooldown.</summary>
        static readonly Dictionary<string, float> LastHonorFrom = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The last judged PvP deaths and their outcomes.</summary>
        public static readonly List<Outcome> Recent = new List<Outcome>();

        /// <summary>Judges a player death with a known attacker; returns " in " plus the zone's name, or "".</summary>
        public static string OnPvpDeath(long victimPeer, string victimName, ZDO attacker)
        {
            try
            {
                if (attacker == null || string.IsNullOrEmpty(victimName) || PvpServer.Data == null ||
                    !PvpSystem.HonorEnabled) return "";

                // The owner's roster name wins, with the name stored on the attacker's object as a
                // fallback; an empty result is refused by Judge as "no killer".
                string killer = PvpServer.NameOf(attacker.GetOwner()) ?? attacker.GetString(ZDOVars.s_playerName, "");
                PvpServer.Players.TryGetValue(victimName, out var vs);
                // If the victim is not in the roster, the attacker's position is used instead, so
                // the range check in Judge measures zero.
                Vector3 victim = vs != null ? vs.Pos : attacker.GetPosition();
                // The flag is read off the victim's character as the killer's is: the roster's copy
                // is up to a refresh old, so a victim who had just switched PvP on read as off.
                ZDO vz = ZDOMan.instance.GetZDO(victimPeer == ZNet.GetUID() && Player.m_localPlayer != null
                    ? Player.m_localPlayer.GetZDOID() : ZNet.instance.GetPeer(victimPeer)?.m_characterID ?? ZDOID.None);
                // Only when no character object is found does the roster's flag decide.
                bool victimFlag = vz != null ? vz.GetBool(ZDOVars.s_pvp) : vs != null && vs.PvpFlag;

                Vector3 killerPos = attacker.GetPosition();
                bool killerFlag = attacker.GetBool(ZDOVars.s_pvp);

                Judge(killer, victimName, killerPos, victim, killerFlag, victimFlag,
                      LevelOf(killer), LevelOf(victimName), apply: true);

                // Looked up at the victim's position, the same point Judge uses for Where.
                var zone = PvpZones.At(victim);
                return zone != null ? " in " + zone.Name : "";
            }
            catch (Exception e)
            {
                // A failure is logged and the death reported without a zone suffix, so the
                // caller's death handling carries on.
                Plugin.Log.LogError("PvP: judging a kill failed: " + e);
                return "";
            }
        }

        public static int LevelOf(string name)
        {
            return ValheimMMO.Server.CharacterServer.ByName(name)?.Level ?? 0;
        }

        static string AccountOf(string name)
        {
            return ValheimMMO.Server.CharacterServer.ByName(name)?.Account;
        }

        static bool SameGuild(string a, string b)
        {
            var ga = ValheimMMO.Guilds.GuildServer.GuildOf(a);
            return ga != null && ReferenceEquals(ga, ValheimMMO.Guilds.GuildServer.GuildOf(b));
        }

        /// <summary>Base honor for killing someone at the victim's level, by the killer's level.</summary>
        public static int BaseHonor(int killerLevel, int victimLevel)
        {
            var h = PvpData.Db.honor;
            // The level gap is clamped to -10..5, and is 0 when either level is unknown (0). With
            // the class defaults, killer 20 and victim 25 gives (10 + 0.4*25) * (1 + 0.05*5) = 25.
            float diff = killerLevel > 0 && victimLevel > 0
                ? Mathf.Clamp(victimLevel - killerLevel, -10, 5)
                : 0;
            float v = (h.killBase + h.killPerLevel * Mathf.Max(1, victimLevel)) * (1f + h.levelDiffBonus * diff);
            // Never below 1; killer 40 and victim 1 gives (10 + 0.4) * 0.5 = 5.2, rounded to 5.
            return Mathf.Max(1, Mathf.RoundToInt(v));
        }

        /// <summary>How many times has this killer killed this victim in the window (excluding the kill
        /// being judged, which isn't recorded yet)?</summary>
        public static int RecentKills(string killer, string victim)
        {
            if (PvpServer.Data == null) return 0;
            // Kill times and Now are compared in seconds. A window of zero or fewer hours is
            // raised to 0.01 h, which is 36 seconds.
            long cutoff = PvpServer.Now - (long)(Mathf.Max(0.01f, PvpData.Db.honor.windowHours) * 3600f);
            return PvpServer.Data.Kills.Count(k =>
                k.At >= cutoff &&
                string.Equals(k.Killer, killer, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(k.Victim, victim, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Multiplier for this being the killer's (earlierKills+1)-th kill of this victim.</summary>
        public static float Diminishing(int earlierKills)
        {
            var d = PvpData.Db.honor.diminishing;
            // Past the end of the list a kill pays nothing; with the default four entries the
            // fifth kill in the window pays 0. Entries are clamped to 0..1.
            if (earlierKills >= d.Count) return 0f;
            return Mathf.Clamp01(d[earlierKills]);
        }

        /// <param name="groupOverride">Names nearby that should count as the killer's group
        /// (null = searches the online registry; tests pass explicit lists).</param>
        public static Outcome Judge(string killer, string victim, Vector3 killerPos, Vector3 victimPos,
                                    bool killerFlag, bool victimFlag, int killerLevel, int victimLevel,
                                    bool apply, IEnumerable<string> groupOverride = null, bool cooldown = true)
        {
            var h = PvpData.Db.honor;
            // Where is filled before any check, so refused outcomes also carry the zone.
            var o = new Outcome { Killer = killer, Victim = victim, Where = PvpZones.At(victimPos)?.Name };

            // Single exit for every path: it records the outcome and logs refusals when applying.
            // The success path calls it with null so awarded outcomes are remembered too.
            Outcome Lost(string why)
            {
                o.Reason = why;
                Remember(o);
                if (apply && why != null) PvpServer.AddLog($"kill {killer} -> {victim}: no honor ({why})");
                return o;
            }

            if (string.IsNullOrEmpty(killer) || string.Equals(killer, victim, StringComparison.OrdinalIgnoreCase))
                return Lost("no killer");

            // Each side counts as fighting if it is flagged or stands in a forced PvP zone, and
            // both sides must.
            bool forced = PvpZones.ForcedAt(victimPos) || victimFlag;
            bool fought = PvpZones.ForcedAt(killerPos) || killerFlag;
            if (!forced || !fought) return Lost("not a PvP fight");

            if (Utils.DistanceXZ(killerPos, victimPos) > h.killRange)
                return Lost("the killer was too far away");

            string killerAcc = AccountOf(killer), victimAcc = AccountOf(victim);
            // An unknown killer account skips this check rather than matching.
            if (killerAcc != null && killerAcc == victimAcc) return Lost("the same account");
            if (Territory.PartyRegistry.SameParty(killer, victim)) return Lost("the same party");
            if (SameGuild(killer, victim)) return Lost("the same guild");

            // Keyed by victim whatever the killer. It applies only to real awards, and runs on
            // Time.time, so it does not survive a restart.
            if (apply && cooldown && LastHonorFrom.TryGetValue(victim, out float lastAt) &&
                Time.time - lastAt < h.victimCooldownSeconds)
                return Lost("killed again too soon");

            // With maxLevelsBelow 10, killer 30 refuses victim 19 (19 < 20) but pays for victim
            // 20; an unknown level skips the check.
            if (killerLevel > 0 && victimLevel > 0 && victimLevel < killerLevel - h.maxLevelsBelow)
            {
                if (apply) PvpServer.Tell(killer, victim + " is far below your level: no honor.");
                return Lost($"{killerLevel - victimLevel} levels below the killer");
            }

            o.Base = BaseHonor(killerLevel, victimLevel);

            // The base is split evenly between the killer and nearby party members.
            var recipients = new List<string> { killer };
            // An override list replaces the online search: same party, known position, within
            // groupRange of the victim. Either way the filters below still apply.
            foreach (string n in groupOverride ?? PvpServer.OnlineNames().Where(n =>
                Territory.PartyRegistry.SameParty(killer, n) &&
                PvpServer.PositionOf(n, out var p) && Utils.DistanceXZ(p, victimPos) <= h.groupRange))
            {
                // The killer is already in the list, so a repeat of the killer's name is dropped
                // here.
                if (recipients.Contains(n, StringComparer.OrdinalIgnoreCase)) continue;
                if (string.Equals(n, victim, StringComparison.OrdinalIgnoreCase)) continue;
                if (AccountOf(n) != null && AccountOf(n) == victimAcc) continue;
                if (SameGuild(n, victim) || Territory.PartyRegistry.SameParty(n, victim)) continue;
                recipients.Add(n);
            }

            // Base 25 over three recipients gives 8.33 each; a recipient on a second kill (0.75)
            // gets RoundToInt(6.25) = 6.
            float share = (float)o.Base / recipients.Count;
            foreach (string who in recipients)
            {
                int earlier = RecentKills(who, victim);
                float f = Diminishing(earlier);
                int gain = Mathf.RoundToInt(share * f);
                // A positive multiplier never rounds to nothing: share 1 times 0.25 rounds to 0
                // and is raised to 1.
                if (gain <= 0 && f > 0) gain = 1;
                o.Awards.Add(new KeyValuePair<string, int>(who, gain));

                o.Notes.Add(f <= 0
                    ? $"{who}: no honor ({earlier} kills of {victim} in the last {h.windowHours:0} h)"
                    : $"{who}: +{gain}");

                // Dry runs (apply false) stop here, with no kill records, messages or cooldown.
                if (!apply) continue;

                // Recorded after RecentKills was read, so the current kill is not counted against
                // itself. It is recorded even for zero gain, so further kills keep counting in the
                // window.
                PvpServer.Data.Kills.Add(new PvpServer.KillRec { Killer = who, Victim = victim, At = PvpServer.Now });
                PvpServer.MarkDirty();
                if (gain > 0)
                {
                    PvpServer.Rec(who, true).Kills++;
                    Honor.Award(who, gain, "honorable kill: " + victim);
                    PvpServer.Tell(who, earlier > 0
                        ? $"Honorable kill: {victim} (+{gain} honor, {earlier + 1}{Ordinal(earlier + 1)} kill today)"
                        : $"Honorable kill: {victim} (+{gain} honor)");
                }
                else
                    PvpServer.Tell(who, $"{victim}: no honor (you killed them {earlier} times in the last {h.windowHours:0} hours)");
            }

            // Only a completed award pass starts the victim cooldown; refused kills leave it
            // untouched.
            if (apply) LastHonorFrom[victim] = Time.time;
            return Lost(null);
        }

        static string Ordinal(int n)
        {
            // 11, 12 and 13 (and 111, 112, 113) take "th"; 21 takes "st", 22 "nd", 23 "rd".
            if (n % 10 == 1 && n % 100 != 11) return "st";
            if (n % 10 == 2 && n % 100 != 12) return "nd";
            if (n % 10 == 3 && n % 100 != 13) return "rd";
            return "th";
        }

        static void Remember(Outcome o)
        {
            // Keeps at most the newest 50 outcomes, dropping the oldest first; the same object is
            // not added twice.
            if (Recent.Contains(o)) return;
            Recent.Add(o);
            if (Recent.Count > 50) Recent.RemoveAt(0);
        }

        /// <summary>@honor clear (admin).</summary>
        public static void ClearLog()
        {
            // Empties the kill history and the victim cooldowns, so diminishing returns and
            // cooldowns start over; Recent is left as it was.
            PvpServer.Data?.Kills.Clear();
            LastHonorFrom.Clear();
            PvpServer.MarkDirty();
        }
    }
}
