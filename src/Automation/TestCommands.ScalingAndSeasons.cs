/*
 * Test automation commands that each take a command name and JSON arguments. A handler returns
 * true with an anonymous result object when it knows the command, and false otherwise so the
 * caller can try another handler. Bad input and missing targets throw exceptions with short
 * messages. The scaling handler reads and forces the group scaling settings, measures a real hit
 * on an owned creature, tags creatures into scaling kinds, evaluates the group reward share on
 * synthetic or booked damage, and probes world event and boss scaling, casts, pacing, plans,
 * weights, gaps and loot. The season handler probes, sets and rescans the season.
 */
namespace ValheimMMO.Automation;

using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using ValheimMMO.Cosmetics;
using ValheimMMO.Dungeons;
using ValheimMMO.Party;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.Raids;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.World;
using ValheimMMO.Events;
using ValheimMMO.WorldEvents;

public static partial class TestCommands
{
    /// The scaling knobs as measured: the game's own scaling terms, the
    /// difficulty rates, where every player stands, and the group
    /// scaling settings.
    private static bool TryHandleScaling(string cmd, JObject args, out object result)
    {
        // The out parameter has to be assigned on every path, including the default branch that
        // returns false, so it starts as null.
        result = null;
        switch (cmd)
        {
            case "scaling_state":
            {
                // The header block reads instance fields from the running game, so the command
                // fails outright when no game is loaded.
                var g = Game.instance ?? throw new InvalidOperationException("no game");
                // One snapshot with five parts: the server role and simulation mode, the game's
                // own per-player scaling fields, its static difficulty rates, every non-null
                // player with a position rounded to 0.1 and its ZDO owner, and the group scaling
                // settings. The owner falls back to 0 when the player has no view or ZDO. Range
                // falls back to 40 when its config entry is null, and idle is a fixed 0.05 here.
                result = new
                {
                    server = ZNet.instance != null && ZNet.instance.IsServer(),
                    dedicated = ZNet.instance != null && ZNet.instance.IsDedicated(),
                    serverSimulation = ServerSimulation.Enabled, hybrid = ServerSimulation.HybridNow,
                    header = new
                    {
                        healthPerPlayer = g.m_healthScalePerPlayer,
                        damagePerPlayer = g.m_damageScalePerPlayer,
                        range = g.m_difficultyScaleRange,
                        maxPlayers = g.m_difficultyScaleMaxPlayers,
                        vanillaForced = GroupScaling.VanillaForced,
                    },
                    rates = new
                    {
                        playerDamage = Game.m_playerDamageRate,
                        enemyDamage = Game.m_enemyDamageRate,
                        enemySpeed = Game.m_enemySpeedSize,
                        enemyLevelUp = Game.m_enemyLevelUpRate,
                        localDamageTaken = Game.m_localDamgeTakenRate,
                    },
                    players = Player.GetAllPlayers()
                        .Where(p => p != null)
                        .Select(p => new
                        {
                            name = p.GetPlayerName(), me = p == Player.m_localPlayer,
                            x = Math.Round((double)p.transform.position.x, 1),
                            y = Math.Round((double)p.transform.position.y, 1),
                            z = Math.Round((double)p.transform.position.z, 1),
                            owner = p.GetComponent<ZNetView>()?.GetZDO()?.GetOwner() ?? 0,
                            dead = p.IsDead(),
                        })
                        .ToArray(),
                    step = new
                    {
                        enabled = GroupScaling.On,
                        open = GroupScaling.HealthPer(GroupScaling.Kind.Open),
                        zoneBoss = GroupScaling.HealthPer(GroupScaling.Kind.ZoneBoss),
                        eventShare = GroupScaling.HealthPer(GroupScaling.Kind.Event),
                        damage = GroupScaling.DamagePer(GroupScaling.Kind.Open),
                        max = GroupScaling.Max, range = GroupScaling.Range?.Value ?? 40f,
                        forcePlayers = GroupScaling.ForcePlayers, testVanilla = GroupScaling.TestVanilla,
                        fairShare = ProgressionGuard.MinShare, idle = 0.05f,
                        eventMax = WorldEventServer.ScaleMax,
                    },
                };
                return true;
            }
            case "scaling_at":
            {
                // A creature is looked up only when a zdo or id argument is present, and otherwise
                // the query is by position alone.
                var c = args["zdo"] != null || args["id"] != null ? LedgerTarget(args) : null;
                // A requested creature that cannot be found is an error rather than a silent
                // fallback to a position.
                if ((args["zdo"] != null || args["id"] != null) && c == null)
                    throw new ArgumentException("no such creature here");
                // The position comes from the creature if there is one, then from the local player
                // when no x is given, and otherwise from x, y and z. In that last case y defaults
                // to 0 and z must accompany x.
                var pos = c != null ? c.transform.position
                    : args["x"] == null ? Me.transform.position
                    : new Vector3((float)args["x"], (float?)args["y"] ?? 0, (float)args["z"]);
                // Both the vanilla and the scaled descriptions are computed for the same position.
                // Describe also receives the creature, which is null for a pure position query,
                // and the creature block is null in that case.
                result = new
                {
                    x = pos.x, y = pos.y, z = pos.z,
                    creature = c == null ? null : (object)new
                    {
                        name = c.m_name, owner = c.IsOwner(),
                        health = Math.Round((double)c.GetHealth(), 1),
                        max = Math.Round((double)c.GetMaxHealth(), 1),
                        xpMax = Math.Round((double)KillInfo.From(c).MaxHealth, 2),
                        boss = c.IsBoss(),
                        dungeon = DungeonMobs.IsDungeonMob(c), raid = RaidMob.IsTagged(c),
                        worldEvent = WorldEvents.WorldEventPatches.TagOf(c),
                    },
                    vanilla = GroupScaling.Vanilla(pos),
                    scaled = GroupScaling.Describe(c, pos),
                };
                return true;
            }
            case "scaling_force":
            {
                // Negative counts are clamped to zero, so -3 becomes 0. Omitted arguments leave
                // each setting as it was.
                if (args["players"] != null)
                    GroupScaling.ForcePlayers = Mathf.Max(0, (int)args["players"]);
                if (args["vanilla"] != null) GroupScaling.TestVanilla = (bool)args["vanilla"];
                // This forces the game's own player difficulty, separate from the mod's
                // ForcePlayers override.
                if (args["vanillaPlayers"] != null)
                    Game.instance.SetForcePlayerDifficulty(Mathf.Max(0, (int)args["vanillaPlayers"]));
                // The reply reports the settings after any changes, so an empty call just reads
                // them.
                result = new
                {
                    forcePlayers = GroupScaling.ForcePlayers, testVanilla = GroupScaling.TestVanilla,
                    vanillaForced = GroupScaling.VanillaForced,
                };
                return true;
            }
            /// The measured sample: a real hit on one creature, the damage and
            /// the health it cost with scaling at the asked settings. The
            /// creature is set back afterwards; nothing else is touched.
            case "scaling_measure":
            {
                // Only the owning machine can measure. On any other machine the command throws
                // instead of hitting a creature it doesn't run.
                var c = LedgerTarget(args) ?? throw new ArgumentException("no such creature here");
                if (!c.IsOwner()) throw new InvalidOperationException("this machine doesn't run that creature");
                // The hit size defaults to 100 slash damage.
                float hit = (float?)args["damage"] ?? 100f;
                // The current overrides are saved here so the finally block can restore them
                // whatever happens during the hit.
                int players = GroupScaling.ForcePlayers, vanilla = GroupScaling.VanillaForced;
                // Vanilla testing is off unless asked for, and prior keeps the current value for
                // restoring.
                bool test = (bool?)args["vanilla"] ?? false, prior = GroupScaling.TestVanilla;
                float before = c.GetHealth();
                try
                {
                    if (args["players"] != null)
                    {
                        // With vanilla testing the crowd goes to the game's forced difficulty, and
                        // otherwise to the mod's own override. Only one of the two is changed for
                        // the hit.
                        int n = (int)args["players"];
                        // The measured crowd has to hit the header too,
                        // or the enemy is "1 against many"
                        if (test) Game.instance.SetForcePlayerDifficulty(n);
                        else GroupScaling.ForcePlayers = n;
                    }
                    GroupScaling.TestVanilla = test;
                    // A test hit, not the bar's doing
                    if (c.GetHealth() < hit * 2f) c.SetHealth(c.GetMaxHealth());
                    // The health is re-read after any refill, so the cost counts only the test
                    // hit.
                    before = c.GetHealth();
                    // A pure slash hit at the creature's centre with a zero stagger multiplier.
                    var h = new HitData
                    {
                        m_point = c.GetCenterPoint(), m_dir = Vector3.forward,
                        m_staggerMultiplier = 0f,
                    };
                    h.m_damage.m_slash = hit;
                    c.Damage(h);
                }
                finally
                {
                    // The restore runs even if Damage throws. It rewrites all three settings,
                    // including the game's forced difficulty when that was never changed.
                    GroupScaling.ForcePlayers = players;
                    GroupScaling.TestVanilla = prior;
                    Game.instance.SetForcePlayerDifficulty(vanilla);
                }
                // The cost is read after the restore, and the health is then put back so the
                // creature ends as it started.
                float cost = before - c.GetHealth();
                c.SetHealth(before);
                // The fraction is the cost per unit of asked damage: a hit of 100 that costs 50
                // health gives 0.5.
                result = new
                {
                    asked = hit, cost = Math.Round((double)cost, 3),
                    fraction = Math.Round((double)(cost / hit), 4),
                    playerDamageRate = Game.m_playerDamageRate,
                    kind = GroupScaling.KindOf(c).ToString(),
                };
                return true;
            }
            case "scaling_tag":
            {
                // The tag is written straight onto the creature's ZDO, which requires a ZNetView
                // on it.
                var c = LedgerTarget(args) ?? throw new ArgumentException("no such creature here");
                var z = c.GetComponent<ZNetView>().GetZDO();
                // Any kind other than dungeon, raid, event, boss or add, including the default
                // none, clears all three tags.
                string kind = (string)args["kind"] ?? "none";
                // Each write sets one tag and clears the other two, so at most one kind is tagged
                // at a time.
                z.Set("ValheimMMO.D5.Run", kind == "dungeon" ? 999999 : 0);
                z.Set("ValheimMMO.RaidMob", kind == "raid" ? "scalingtest|0|test|trash|" : "");
                z.Set("ValheimMMO.WorldEvent",
                    kind == "event" ? "event|scalingtest" : kind == "boss" ? "boss|scalingtest"
                    : kind == "add" ? "add|scalingtest" : "");
                // The reply shows the kind as GroupScaling reads it back from the new tags.
                result = new
                {
                    kind = GroupScaling.KindOf(c).ToString(),
                    dungeon = DungeonMobs.IsDungeonMob(c), raid = RaidMob.IsTagged(c),
                    worldEvent = WorldEvents.WorldEventPatches.TagOf(c),
                };
                return true;
            }
            /// The group reward rule on synthetic numbers: damage by player,
            /// their groups, damage by others and the killer. The group's
            /// share, the share it needs, whether it qualifies and the
            /// denial reason. sum is the whole damage, killer included.
            case "crowd_rule":
            {
                var damage = new Dictionary<long, float>();
                // Damage keys are peer ids written as strings, and a non-numeric key makes
                // long.Parse throw.
                foreach (var kv in (JObject)args["damage"]) damage[long.Parse(kv.Key)] = (float)kv.Value;
                var groups = new Dictionary<long, string>();
                // Groups are optional, and without them no two peers count as grouped.
                var gr = args["groups"] as JObject;
                if (gr != null) foreach (var kv in gr) groups[long.Parse(kv.Key)] = (string)kv.Value;
                // Two peers share a group only when both ids are non-zero and both have group
                // names that match ordinally. A killer with no group entry therefore does not
                // count even its own damage toward its group.
                Func<long, long, bool> same = (a, b) =>
                    a != 0 && b != 0 && groups.TryGetValue(a, out var ga)
                    && groups.TryGetValue(b, out var gb) && string.Equals(ga, gb, StringComparison.Ordinal);
                // Other damage defaults to none, and the required share defaults to the guard's
                // minimum.
                float other = (float?)args["other"] ?? 0;
                float min = (float?)args["min"] ?? ProgressionGuard.MinShare;
                // The killer is required.
                long killer = (long)args["killer"];
                // With damage {1: 60, 2: 20}, groups {1: A, 2: A}, other 20 and killer 1, sum is
                // 100, mine is 80 and the share is 0.8.
                float sum = damage.Values.Sum() + other;
                float mine = damage.Where(kv => same(kv.Key, killer)).Sum(kv => kv.Value);
                // The group share is -1 when nobody did any damage, so a zero sum never divides.
                var info = new KillInfo
                {
                    GroupShare = sum > 0 ? mine / sum : -1f,
                    ShareNeeded = DamageLedger.ShareNeeded(damage, other, killer, same, min),
                };
                // The kind reported is what DenyRewards returns, and its out reason is discarded.
                result = new
                {
                    share = Math.Round((double)info.GroupShare, 4),
                    needed = Math.Round((double)info.ShareNeeded, 4),
                    qualifies = ProgressionGuard.GroupQualifies(info),
                    kind = ProgressionGuard.DenyRewards(info, out _),
                };
                return true;
            }
            /// A real booked record: a peer's damage and other damage booked
            /// on one creature. Answers the record and, given a killer, the
            /// group's share, the share it needs and whether it qualifies.
            case "crowd_book":
            {
                var c = LedgerTarget(args) ?? throw new ArgumentException("no such creature here");
                // Peer damage defaults to 10 when not given. Both bookings are optional, so a call
                // with neither only reads the record.
                if (args["peer"] != null)
                    DamageLedger.BookPeer(c, (long)args["peer"], (float?)args["damage"] ?? 10f, null);
                if (args["other"] != null)
                    DamageLedger.BookOther(c, (float)args["other"]);
                object view = null;
                // Without a killer only the record is returned, and the killer view stays null.
                if (args["killer"] != null)
                {
                    long killer = (long)args["killer"];
                    var info = new KillInfo
                    {
                        GroupShare = DamageLedger.GroupShare(c, killer),
                        ShareNeeded = DamageLedger.ShareNeeded(c, killer, ProgressionGuard.MinShare),
                    };
                    view = new
                    {
                        share = Math.Round((double)info.GroupShare, 4),
                        needed = Math.Round((double)info.ShareNeeded, 4),
                        qualifies = ProgressionGuard.GroupQualifies(info),
                    };
                }
                // The record is described after any bookings, so it reflects them.
                result = new { record = DamageLedger.Describe(c), killer = view };
                return true;
            }
            /// The running event's or awake boss's scale: its tally, optionally
            /// cleared, added to or aged, rescaled now, and the rift and boss
            /// health that follow. No id counts a given list of contributions
            /// against the window and the linger instead, with no live event.
            case "worldevent_scale":
            {
                // One time base serves both for turning "ago" into LastSeen and for reporting ages
                // back.
                float now = Time.time;
                // Without an id, the given entries are counted directly against a 30 second window
                // and a 10 second linger, touching no live event.
                if (args["id"] == null)
                {
                    // Each entry needs damage, presence and ago, where ago is seconds since the
                    // player was last seen.
                    var entries = ((JArray)args["entries"] ?? new JArray()).Select(p => new WorldEventServer.Contribution
                    {
                        Damage = (float)p["damage"], Presence = (float)p["presence"],
                        LastSeen = now - (float)p["ago"],
                    }).ToList();
                    // The cap defaults to the server's scale maximum.
                    int cap = (int?)args["cap"] ?? WorldEventServer.ScaleMax;
                    result = new
                    {
                        count = WorldEventServer.Tally.ScaleCount(entries, now, 30f, 10f, cap),
                        window = 30f, linger = 10f,
                    };
                    return true;
                }
                string id = (string)args["id"];
                var run = WorldEventServer.RunOf(id);
                // A running event takes precedence, and the awake bosses are searched only when no
                // run has this id.
                var boss = run == null && WorldEventServer.Bosses.TryGetValue(id, out var b) ? b : null;
                if (run == null && boss == null) throw new ArgumentException("no such event or awake boss");
                var tally = run != null ? run.Tally : boss.Tally;
                // The steps run in order: clear, add, age, then rescale. A cleared tally can be
                // rebuilt by the add list in the same call.
                if ((bool?)args["clear"] ?? false) tally.By.Clear();
                if (args["add"] is JArray add)
                    foreach (JToken e in add)
                    {
                        // Entries are fetched or created by name. Missing fields keep their
                        // previous values, and a missing ago means seen just now.
                        var c = tally.Of((string)e["name"]);
                        c.Damage = (float?)e["damage"] ?? c.Damage;
                        c.Presence = (float?)e["presence"] ?? c.Presence;
                        c.LastSeen = now - ((float?)e["ago"] ?? 0);
                    }
                if (args["age"] != null)
                    // one quiet moment passing: how the window and the
                    // linger both forget a player's damage
                    foreach (var c in tally.By.Values) c.LastSeen -= (float)args["age"];
                // RescaleNow applies the new count and returns it for the health figures below.
                int n = run != null ? WorldEventServer.RescaleNow(run) : WorldEventServer.RescaleNow(boss);
                // The boss's live creature may be absent, in which case its max health reports 0.
                var creature = boss != null ? WorldEventServer.BossInstance(boss) : null;
                // Expected health is recomputed from the definition and the count so it can be set
                // against the effective value. Run-only fields read 0 for a boss, and boss-only
                // fields read 0 for an event.
                result = new
                {
                    count = n, cap = WorldEventServer.ScaleMax,
                    riftEffective = run != null ? run.RiftMax : 0f,
                    riftBase = run != null ? run.Def.riftHealth : 0f,
                    riftPer = run != null ? run.Def.riftPerPlayer : 0f,
                    riftExpected = run != null ? WorldEventServer.RiftHealth(run.Def, n) : 0f,
                    bossMax = creature != null ? creature.GetMaxHealth() : 0f,
                    bossBase = boss != null ? boss.Def.health : 0f,
                    bossPer = boss != null ? boss.Def.perPlayer : 0f,
                    bossExpected = boss != null ? WorldEventServer.BossHealth(boss.Def, n) : 0f,
                    healthPer = WorldEventServer.BossHealthScale,
                    tally = tally.By.ToDictionary(kv => kv.Key,
                        kv => new
                        {
                            dmg = kv.Value.Damage, presence = kv.Value.Presence,
                            age = Math.Round(now - kv.Value.LastSeen, 1),
                        }),
                };
                return true;
            }
            /// A boss's casts for a crowd, read from the definition, the last
            /// cast decision, and the boss's health and per-player share.
            case "worldboss_mechanics":
            {
                // The crowd size defaults to one player.
                var d = WorldEventDefs.Boss((string)args["id"]) ?? throw new ArgumentException("no such boss");
                result = new
                {
                    casts = WorldEventServer.MechanicsFor(d, (int?)args["n"] ?? 1),
                    lastCast = WorldEventServer.LastCast,
                    perPlayer = d.perPlayer, health = d.health,
                };
                return true;
            }
            /// A boss's cast pace for a crowd, at an estimated dps and uptime.
            case "worldboss_pace":
            {
                // The defaults are one player, 30 dps and 0.8 uptime.
                var d = WorldEventDefs.Boss((string)args["id"]) ?? throw new ArgumentException("no such boss");
                result = WorldEventServer.Pace(d, (int?)args["n"] ?? 1, (float?)args["dps"] ?? 30f,
                    (float?)args["uptime"] ?? 0.8f);
                return true;
            }
            /// The planner against the running save: what the next cycle
            /// would announce.
            case "worldevent_plan":
                // The plan takes no arguments and reads the running save.
                result = WorldEventServer.Plan();
                return true;
            /// WeighFor over a declared roster of levels and zones, with or
            /// without bosses.
            case "worldevent_weights":
            {
                // A missing level counts as 0, and a missing zone stays null.
                var roster = ((JArray)args["players"] ?? new JArray()).Select(p =>
                    new KeyValuePair<int, string>((int?)p["level"] ?? 0, (string)p["zone"])).ToList();
                bool bosses = (bool?)args["bosses"] ?? false;
                result = new { weights = WorldEventServer.WeighFor(roster, bosses) };
                return true;
            }
            /// The gaps by sampling: the random event gap in minutes and the
            /// boss gap in hours, each with its minimum and maximum.
            case "worldevent_gaps":
            {
                // The count must be at least 1, because Min and Max throw on an empty list. Gaps
                // arrive in seconds and are shown as minutes for random events and hours for
                // bosses.
                int n = (int?)args["count"] ?? 200;
                var random = Enumerable.Range(0, n).Select(_ => WorldEventServer.RandomEventGap() / 60d).ToList();
                var bossMins = Enumerable.Range(0, n)
                    .Select(_ => WorldEventServer.RandomBossGap() / 3600d).ToList();
                result = new
                {
                    randomMin = random.Min(), randomMax = random.Max(),
                    bossMin = bossMins.Min(), bossMax = bossMins.Max(),
                };
                return true;
            }
            /// A boss's loot plan on a declared roster of player names, with
            /// no run to it and no kill needed, and its personal items.
            case "worldboss_loot_plan":
            {
                var d = WorldEventDefs.Boss((string)args["id"]) ?? throw new ArgumentException("no such boss");
                // Names are taken as given, duplicates included.
                var names = ((JArray)args["names"] ?? new JArray()).Select(x => (string)x).ToList();
                result = new
                {
                    items = WorldEventServer.PersonalItems(d),
                    plan = WorldEventServer.LootPlan(d, names),
                };
                return true;
            }
            default:
                return false;
        }
    }
    /// The season: probed, set by the server, and rescanned.
    private static bool TryHandleSeasons(string cmd, JObject args, out object result)
    {
        // Cleared first so the default branch can return false with the out parameter assigned.
        result = null;
        switch (cmd)
        {
            case "season":
                // Probing covers the fuller view only when all is true.
                result = Seasons.Probe((bool?)args["all"] ?? false);
                return true;
            case "season_set":
                // Only a connected client is refused, and with no network instance the mode is set
                // locally.
                if (ZNet.instance != null && !ZNet.instance.IsServer())
                    throw new InvalidOperationException("the server sets the season");
                result = new { applied = Seasons.SetMode((string)args["mode"]) };
                return true;
            case "season_rescan":
                result = Seasons.Rescan();
                return true;
            default:
                // An unknown command is declined so another handler can take it.
                return false;
        }
    }
}
