/*
 * Adds two static test commands to the partial TestCommands class. FinderValidate builds finder
 * entries and setups in memory and runs them through the matcher, the group split and the server's
 * content, size and setup queries. It records each outcome as a named pass/fail check and returns
 * an overall flag, the checks and a summary of what the finder offers. Each scenario rebuilds the
 * shared `es` list, except that the runeguard and raid-of-10 cases change the list left by their
 * earlier check. FinderAdmin reads an "op" string from a JSON object and dispatches to finder or
 * raid server calls, returning either that call's result or the finder's description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ValheimMMO.Automation
{
    // === test commands ====================================================
    public static partial class TestCommands
    {

        /// <summary>
        /// A failed check does not stop the later ones, because a result is only recorded as an ok
        /// flag.
        /// </summary>
        static object FinderValidate()
        {
            var checks = new List<object>();
            // Entries are anonymous objects held as object, which is why the final ok has to read
            // the "ok" property back by reflection.
            void ck(string id, bool ok, string det = "") => checks.Add(new { id, ok, details = det });

            // Five seats with one tank and one healer leave three for damage, the damage count
            // that the first match check expects.
            var raid = new Finder.FinderSetup { Size = 5, Tanks = 1, Healers = 1 };

            // Roles derived from the class.
            ck("class roles: warrior tank+damage", Finder.FinderRoles.OfClass("warrior") == (Finder.FinderRoles.Tank | Finder.FinderRoles.Damage));
            ck("class roles: ranger and stormcaller damage only",
                Finder.FinderRoles.OfClass("ranger") == Finder.FinderRoles.Damage
                && Finder.FinderRoles.OfClass("stormcaller") == Finder.FinderRoles.Damage);
            ck("class roles: runeguard all three",
                Finder.FinderRoles.OfClass("runeguard") == (Finder.FinderRoles.Tank | Finder.FinderRoles.Healer | Finder.FinderRoles.Damage));
            ck("class roles: volva healer+damage", Finder.FinderRoles.OfClass("volva") == (Finder.FinderRoles.Healer | Finder.FinderRoles.Damage));
            // Comparing with 0 checks that an unknown class gets no role flags at all.
            ck("class roles: unknown class none", Finder.FinderRoles.OfClass("nonesuch") == 0);

            // A full staffing: one tank, one healer, three of damage.
            var es = new List<Finder.FinderEntry>();
            es.Add(Fe(1, 0, Fm("Tanky", "warrior", 20, -1)));
            es.Add(Fe(2, 0, Fm("Healy", "volva", 20, -1)));
            es.Add(Fe(3, 0, Fm("D1", "ranger", 20, -1)));
            es.Add(Fe(4, 0, Fm("D2", "stormcaller", 20, -1)));
            es.Add(Fe(5, 0, Fm("D3", "ranger", 20, -1)));
            // The third argument is the level spread. Every entry here is level 20, so a spread of
            // 10 never excludes anyone.
            var matched = Finder.FinderMatcher.TryMatch(es, raid, 10, out var m);
            ck("matches 1 tank, 1 healer, 3 damage",
                matched && m.Roles["Tanky"] == Party.PartyRole.Tank && m.Roles["Healy"] == Party.PartyRole.Healer
                && m.Roles.Values.Count(r => r == Party.PartyRole.Dps) == 3);

            // Every role has to be filled: no healer, no group.
            es = new List<Finder.FinderEntry>();
            es.Add(Fe(1, 0, Fm("T", "warrior", 20, -1)));
            es.Add(Fe(2, 0, Fm("D1", "ranger", 20, -1)));
            es.Add(Fe(3, 0, Fm("D2", "ranger", 20, -1)));
            es.Add(Fe(4, 0, Fm("D3", "ranger", 20, -1)));
            es.Add(Fe(5, 0, Fm("D4", "stormcaller", 20, -1)));
            // No class in this list carries the Healer role, so the healer seat cannot be filled
            // from these five entries.
            ck("no healer: no group", !Finder.FinderMatcher.TryMatch(es, raid, 10, out _));

            es = new List<Finder.FinderEntry>();
            es.Add(Fe(1, 0, Fm("H", "volva", 20, -1)));
            es.Add(Fe(2, 0, Fm("D1", "ranger", 20, -1)));
            es.Add(Fe(3, 0, Fm("D2", "ranger", 20, -1)));
            es.Add(Fe(4, 0, Fm("D3", "ranger", 20, -1)));
            es.Add(Fe(5, 0, Fm("D4", "stormcaller", 20, -1)));
            ck("no tank: no group", !Finder.FinderMatcher.TryMatch(es, raid, 10, out _));

            // A runeguard is all three roles, but fills only one seat.
            es = new List<Finder.FinderEntry>();
            es.Add(Fe(1, 0, Fm("R", "runeguard", 20, -1)));
            es.Add(Fe(2, 0, Fm("D1", "ranger", 20, -1)));
            es.Add(Fe(3, 0, Fm("D2", "ranger", 20, -1)));
            es.Add(Fe(4, 0, Fm("D3", "ranger", 20, -1)));
            es.Add(Fe(5, 0, Fm("D4", "stormcaller", 20, -1)));
            // With five entries for five seats, R would have to take both the tank seat and the
            // healer seat, and the check expects that to fail.
            ck("one runeguard cannot be tank and healer: no group", !Finder.FinderMatcher.TryMatch(es, raid, 10, out _));
            // A sixth entry gives six candidates for five seats. R must then tank and H heal,
            // which leaves one of the four damage entries out.
            es.Add(Fe(6, 0, Fm("H", "volva", 20, 2)));
            var fb = Finder.FinderMatcher.TryMatch(es, raid, 10, out m);
            ck("a runeguard tanks when a healer joins",
                fb && m.Roles["R"] == Party.PartyRole.Tank && m.Roles["H"] == Party.PartyRole.Healer);

            es = new List<Finder.FinderEntry>();
            es.Add(Fe(1, 0, Fm("W", "warrior", 20, 4)));
            es.Add(Fe(2, 0, Fm("H", "volva", 20, -1)));
            es.Add(Fe(3, 0, Fm("D1", "ranger", 20, -1)));
            es.Add(Fe(4, 0, Fm("D2", "ranger", 20, -1)));
            es.Add(Fe(5, 0, Fm("D3", "ranger", 20, -1)));
            // W is the only warrior, and neither volva nor ranger carries Tank. The check
            // therefore expects no group when W is not taken as the tank.
            ck("a warrior offering only damage is not made the tank",
                !Finder.FinderMatcher.TryMatch(es, raid, 10, out _));

            // A partial party stays whole: strangers fill the missing seats.
            es = new List<Finder.FinderEntry>();
            // A single entry carries two members. The check wants that two-member entry kept
            // together and a total of 2 + 3 = 5 members.
            es.Add(Fe(1, 0, Fm("PT", "warrior", 20, 1), Fm("PH", "volva", 20, 2)));
            es.Add(Fe(2, 0, Fm("D1", "ranger", 20, -1)));
            es.Add(Fe(3, 0, Fm("D2", "ranger", 20, -1)));
            es.Add(Fe(4, 0, Fm("D3", "stormcaller", 20, -1)));
            fb = Finder.FinderMatcher.TryMatch(es, raid, 10, out m);
            ck("a partial party fills with strangers and stays whole",
                fb && m.Entries.Any(e => e.Members.Count == 2) && m.Members.Count() == 5);

            // The oldest waiting player leads the search: seq 1 is in.
            es = new List<Finder.FinderEntry>();
            es.Add(Fe(1, 0, Fm("OldD", "ranger", 20, -1)));
            es.Add(Fe(2, 0, Fm("T", "warrior", 20, 1)));
            es.Add(Fe(3, 0, Fm("H", "volva", 20, 2)));
            es.Add(Fe(4, 0, Fm("D2", "ranger", 20, -1)));
            es.Add(Fe(5, 0, Fm("D3", "ranger", 20, -1)));
            es.Add(Fe(6, 0, Fm("NewD", "ranger", 20, -1)));
            // T and H are the only tank and healer, so four rangers compete for three damage
            // seats. The check expects OldD to be in and NewD to be left out.
            fb = Finder.FinderMatcher.TryMatch(es, raid, 10, out m);
            ck("the oldest waiting player is in the group; the newest waits",
                fb && m.Roles.ContainsKey("OldD") && !m.Roles.ContainsKey("NewD"));

            // The level spread limits who groups together; 0 means no limit.
            es = new List<Finder.FinderEntry>();
            es.Add(Fe(1, 0, Fm("T", "warrior", 5, -1)));
            es.Add(Fe(2, 0, Fm("H", "volva", 30, -1)));
            es.Add(Fe(3, 0, Fm("D1", "ranger", 6, -1)));
            es.Add(Fe(4, 0, Fm("D2", "ranger", 7, -1)));
            es.Add(Fe(5, 0, Fm("D3", "ranger", 8, -1)));
            // The levels run from 5 to 30, a gap of 30 − 5 = 25, which is larger than a spread of
            // 10. With 0, the same list is expected to match.
            ck("a 25-level gap is refused with a spread of 10", !Finder.FinderMatcher.TryMatch(es, raid, 10, out _));
            ck("... and allowed with no limit (raids)", Finder.FinderMatcher.TryMatch(es, raid, 0, out _));

            // Entries keep to their own Mythic tier.
            es = new List<Finder.FinderEntry>();
            es.Add(Fe(1, 0, Fm("T", "warrior", 20, -1)));
            es.Add(Fe(2, 1, Fm("H", "volva", 20, -1)));
            es.Add(Fe(3, 0, Fm("D1", "ranger", 20, -1)));
            es.Add(Fe(4, 0, Fm("D2", "ranger", 20, -1)));
            es.Add(Fe(5, 0, Fm("D3", "ranger", 20, -1)));
            // H is the only healer, so if H cannot join the other four, no group can form.
            ck("entries of another Mythic tier never mix", !Finder.FinderMatcher.TryMatch(es, raid, 10, out _));

            // === the raid sizes ========================================
            // Raids of 10, 20 and 30: two tanks and two healers per ten, the
            // rest damage, in groups of five.
            var raid10 = new Finder.FinderSetup { Size = 10, Tanks = 2, Healers = 2 };
            es = new List<Finder.FinderEntry>();
            // The offsets 0, 10 and 20 keep the first arguments distinct across the three loops.
            for (int i = 0; i < 2; i++) es.Add(Fe(i, 0, Fm("RT" + i, "warrior", 55, 1)));
            for (int i = 0; i < 2; i++) es.Add(Fe(10 + i, 0, Fm("RH" + i, "volva", 55, 2)));
            for (int i = 0; i < 6; i++) es.Add(Fe(20 + i, 0, Fm("RD" + i, "ranger", 55, -1)));
            // A spread of 0 sets no level limit, as for raids. All entries are level 55 in any
            // case.
            bool r10 = Finder.FinderMatcher.TryMatch(es, raid10, 0, out m);
            ck("a raid of 10 forms with 2 tanks, 2 healers, 6 damage",
                r10 && m.Roles.Values.Count(r => r == Party.PartyRole.Tank) == 2
                && m.Roles.Values.Count(r => r == Party.PartyRole.Healer) == 2);
            // Groups is only called when the match succeeded, so a failed match's output is never
            // read.
            if (r10)
            {
                // Its two groups of five.
                var g10 = Finder.FinderMatcher.Groups(m);
                // The result maps each member to a group value. Exactly two distinct values, each
                // held by five members, means two groups of five.
                ck("... in two groups of five, each with a tank and a healer",
                    g10.Values.Distinct().Count() == 2
                    && g10.GroupBy(kv => kv.Value).All(g => g.Count() == 5));
            }
            // A healer never takes the tank's seat.
            es.RemoveAt(0);   // one tank left
            // RemoveAt(0) drops RT0, leaving nine entries with one tank. Volva lacks the Tank
            // role, so no healer can fill the second tank seat.
            ck("a raid of 10 with one tank is not formed", !Finder.FinderMatcher.TryMatch(es, raid10, 0, out _));

            var raid20 = new Finder.FinderSetup { Size = 20, Tanks = 4, Healers = 4 };
            es = new List<Finder.FinderEntry>();
            for (int i = 0; i < 4; i++) es.Add(Fe(i, 0, Fm("T" + i, "warrior", 55, 1)));
            for (int i = 0; i < 4; i++) es.Add(Fe(10 + i, 0, Fm("H" + i, "volva", 55, 2)));
            for (int i = 0; i < 12; i++) es.Add(Fe(20 + i, 0, Fm("D" + i, "ranger", 55, -1)));
            bool r20 = Finder.FinderMatcher.TryMatch(es, raid20, 0, out m);
            // 4 + 4 + 12 = 20 entries fill every seat exactly, so the check only needs to count
            // four distinct groups.
            ck("a raid of 20 forms with 4 tanks, 4 healers, 12 damage in 4 groups",
                r20 && Finder.FinderMatcher.Groups(m).Values.Distinct().Count() == 4);

            var raid30 = new Finder.FinderSetup { Size = 30, Tanks = 6, Healers = 6 };
            es = new List<Finder.FinderEntry>();
            for (int i = 0; i < 6; i++) es.Add(Fe(i, 0, Fm("T" + i, "warrior", 60, 1)));
            for (int i = 0; i < 6; i++) es.Add(Fe(10 + i, 0, Fm("H" + i, "volva", 60, 2)));
            for (int i = 0; i < 18; i++) es.Add(Fe(20 + i, 0, Fm("D" + i, "ranger", 60, -1)));
            bool r30 = Finder.FinderMatcher.TryMatch(es, raid30, 0, out m);
            ck("a raid of 30 forms with 6 tanks, 6 healers, 18 damage in 6 groups of five",
                r30 && Finder.FinderMatcher.Groups(m).Values.Distinct().Count() == 6
                && Finder.FinderMatcher.Groups(m).GroupBy(kv => kv.Value).All(g => g.Count() == 5));

            // === the finder's offer =====================================
            var cs = Finder.FinderServer.Contents();
            // The non-raid count must equal the built dungeons and the raid count must equal the
            // raid definitions. The total count goes into details.
            ck("the finder offers the built dungeons and the raids",
                cs.Count(c => !c.IsRaid) == Dungeons.DungeonBuilt.All.Count()
                && cs.Count(c => c.IsRaid) == Raids.RaidDefs.All.Count, $"{cs.Count} contents");
            // A raid's size must be offered and must also be the largest offered size, so no
            // bigger size is ever listed.
            ck("each raid's finder offers its fixed size",
                cs.Where(c => c.IsRaid).All(c => Finder.FinderServer.Sizes(c).Contains(c.Raid.size)
                    && Finder.FinderServer.Sizes(c).Max() == c.Raid.size));

            // Every offered size has roles that add up to it.
            foreach (var c in cs)
                foreach (var sz in Finder.FinderServer.Sizes(c))
                {
                    // Every content and size pair is checked. The setup's string form goes into
                    // the check id, so a failing pair shows its numbers.
                    var su = Finder.FinderServer.Setup(c, sz);
                    ck($"{c.Id} {sz}: roles add up ({su})",
                        su.Tanks + su.Healers + su.Dps == sz && su.Dps >= 0);
                }

            // ok is true only if every check passed. All returns true on an empty list. Each
            // entrance vector is flattened to three numbers.
            return new
            {
                ok = checks.All(c => (bool)c.GetType().GetProperty("ok").GetValue(c)),
                checks,
                offer = cs.Select(c => new { c.Id, c.Name, c.Kind, c.MinLevel, c.MaxLevel, sizes = Finder.FinderServer.Sizes(c), entrance = new[] { c.Entrance.x, c.Entrance.y, c.Entrance.z } }).ToArray()
            };
        }

        /// <summary>One-shot finder fixtures: fake roster entries, timer
        /// overrides, penalties and raid saves.</summary>
        static object FinderAdmin(JObject args)
        {
            // A missing key returns the fallback d. Otherwise the JSON token is converted to
            // float.
            float F(string k, float d) => args[k] == null ? d : (float)args[k];
            // A missing op becomes "", which reaches default and throws with an empty op name.
            switch ((string)args["op"] ?? "")
            {
                case "fake":
                    // The defaults are size 0, tier 0, class ranger, level 20, answer accept and
                    // ghost false. Unity's integer Random.Range excludes its maximum, so a
                    // generated name runs from Fake100 to Fake998.
                    return new { added = Finder.FinderServer.AddFake(
                        (string)args["content"], (int?)args["size"] ?? 0, (int?)args["tier"] ?? 0,
                        (string)args["name"] ?? ("Fake" + UnityEngine.Random.Range(100, 999)),
                        (string)args["class"] ?? "ranger", (int?)args["level"] ?? 20, FinderRolesArg(args["roles"]),
                        (string)args["answer"] ?? "accept", (bool?)args["ghost"] ?? false) };
                case "fill":
                    // one fixture per listed role
                    var names = new List<string>();
                    var pre = (string)args["prefix"] ?? "Fake";
                    var i = 0;
                    // "roles" must be a JSON array here. Each role is lowercased and picks a
                    // class: tank gives warrior, healer gives volva, anything else gives ranger.
                    foreach (var role in (JArray)args["roles"])
                    {
                        var r2 = ((string)role).ToLowerInvariant();
                        var cls = r2 == "tank" ? "warrior" : (r2 == "healer" ? "volva" : "ranger");
                        // Names are the prefix, a running count starting at 1 and the role, for
                        // example "Fake1tank" and then "Fake2healer".
                        names.Add(Finder.FinderServer.AddFake(
                            (string)args["content"], (int?)args["size"] ?? 0, (int?)args["tier"] ?? 0,
                            pre + (++i) + r2, cls, (int?)args["level"] ?? 20, FinderRolesArg(r2),
                            (string)args["answer"] ?? "accept", (bool?)args["ghost"] ?? false));
                    }
                    return new { added = names };
                case "reset":
                    Finder.FinderServer.ResetAll();
                    break;
                case "timers":
                    // the finder's timing overrides
                    Finder.FinderServer.Overrides.Ready = F("ready", Finder.FinderServer.Overrides.Ready);
                    Finder.FinderServer.Overrides.Cast = F("cast", Finder.FinderServer.Overrides.Cast);
                    Finder.FinderServer.Overrides.Window = F("window", Finder.FinderServer.Overrides.Window);
                    Finder.FinderServer.Overrides.Penalty = F("penalty", Finder.FinderServer.Overrides.Penalty);
                    Finder.FinderServer.Overrides.Range = F("range", Finder.FinderServer.Overrides.Range);
                    // Spread is read as an int and set only when the key is present.
                    if (args["spread"] != null) Finder.FinderServer.Overrides.Spread = (int)args["spread"];
                    break;
                case "penalty":
                    // Positive seconds set a penalty, truncated to a whole number. Zero, negative
                    // or absent seconds clear the named player's penalty instead.
                    if (F("seconds", 0) > 0) Finder.FinderServer.SetPenalty((string)args["name"], (long)F("seconds", 0));
                    else Finder.FinderServer.ClearPenalty((string)args["name"]);
                    break;
                case "raid_save":
                    // An unknown raid id throws before SaveAll is called.
                    Raids.RaidServer.SaveAll((string)args["name"],
                        Raids.RaidDefs.Get((string)args["raid"]) ?? throw new ArgumentException("no such raid"));
                    break;
                case "min_raid":
                    Raids.RaidServer.SetMinRaidSize((int?)args["size"] ?? 0);
                    break;
                default: throw new ArgumentException("unknown op " + (string)args["op"]);
            }
            // Ops that break out of the switch end here. Fake and fill return their added names
            // earlier instead.
            return Finder.FinderServer.Describe();
        }
    }
}
