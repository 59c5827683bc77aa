/*
 * Exposes raid state and raid admin controls to automated test commands as anonymous objects whose
 * shape an assertion reads. TryHandleRaidSystems maps a command name to a handler and returns
 * false for names it doesn't own, so another dispatcher can try them. RaidState and RaidMobs
 * gather snapshots from the raid client, geometry and server, and keep only the recent tail of
 * each growing log. RaidAdmin changes server-side size, idle, time and lock settings, then returns
 * RaidServer.Describe, so one call both applies a change and shows its effect. RaidSystemsInfo
 * reports the loaded defs and the current policy settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        // ---- Raid instances (the dev/admin board) -----------------------------

        /// <summary>The raid half of the dev board: every raid this machine knows about.</summary>
        static object RaidState()
        {
            // The player's position is read once and used both to find the raid copy they stand in
            // and for each def's distance.
            var pos = Me.transform.position;
            // Find reports whether pos lies inside some raid copy and gives that raid and copy
            // through the out parameters; mine is null when it returns false.
            var home = Raids.RaidDefs.Find(pos, out Raids.RaidDef hd, out int hc);
            // Notices and fx keep their last 12 entries and loot its last 6; Math.Max(0, ...)
            // keeps Skip from going negative, so a log of 5 notices gives Skip(0) and all five are
            // shown.
            return new
            {
                here = V(pos),
                mine = home ? new { raid = hd.id, copy = hc, room = Raids.RaidDefs.RoomAt(hd, hc, pos, 1f)?.id } : null,
                reply = Raids.RaidClient.LastReply,
                replyKind = Raids.RaidClient.LastReplyKind,
                confirm = Raids.RaidClient.PendingConfirm,
                stripped = Raids.RaidEntryRules.LastStripped.ToArray(),
                notices = Raids.RaidClient.Notices.Skip(Math.Max(0, Raids.RaidClient.Notices.Count - 12)).ToArray(),
                fx = Raids.RaidClient.FxLog.Skip(Math.Max(0, Raids.RaidClient.FxLog.Count - 12)).ToArray(),
                loot = Raids.RaidLoot.Log.Skip(Math.Max(0, Raids.RaidLoot.Log.Count - 6)).ToArray(),
                // The chat, too, so an assertion can pin an announcement it only saw
                // prefixed onto another message.
                messages = MessagesSince(Math.Max(0, MessagesTotal - 15)),
                defs = Raids.RaidDefs.All.Select(r => new
                {
                    id = r.id,
                    entrance = V(Raids.RaidDefs.Entrance(r)),
                    copyBuilt = Raids.RaidGeometry.EntranceBuilt(r.id),
                    dist = Math.Round(Utils.DistanceXZ(pos, Raids.RaidDefs.Entrance(r))),
                    copies = Enumerable.Range(0, r.copies).Select(c =>
                    {
                        // States maps a raid id to a per-copy array; a missing id or a copy past
                        // the array's end gives null, and every have?. field below is then null
                        // rather than throwing.
                        var have = Raids.RaidClient.States.TryGetValue(r.id, out var a) && c < a.Length ? a[c] : null;
                        return new
                        {
                            copy = c,
                            at = V(Raids.RaidDefs.Origin(r, c)),
                            built = Raids.RaidGeometry.HasCopy(r.id, c),
                            pieces = Raids.RaidGeometry.PieceCount(r.id, c),
                            stats = Raids.RaidGeometry.Stats(r.id, c),
                            // Whether each gate is closed right now.
                            gatesClosed = r.gates.ToDictionary(g => g.id,
                                g => Raids.RaidGeometry.GateIsClosed(r.id, c, g.id)),
                            held = have?.Held,
                            leader = have?.Leader,
                            killed = have?.Killed.ToArray(),
                            engaged = have?.Engaged,
                            engagedFor = have?.EngagedFor,
                            members = have?.Members.ToArray(),
                        };
                    }).ToArray(),
                }).ToArray(),
            };
        }

        /// <summary>
        /// Reset/seed raid lockouts, size and idle timing, and hold, release or
        /// repopulate a copy, for tests (<see cref="Raids.RaidServer"/>).
        /// </summary>
        static object RaidAdmin(JObject args)
        {
            // A missing op becomes the empty string, which only describes; casts such as
            // (int)args["size"] fail on a missing key instead of defaulting.
            switch ((string)args["op"] ?? "")
            {
                case "min_size":
                    // Override the def's standing-group floor, so a single-player test
                    // can exercise thresholds it could never stand up naturally.
                    Raids.RaidServer.SetMinRaidSize((int)args["size"]);
                    break;
                case "idle":
                    Raids.RaidServer.SetIdleMinutes((int)args["minutes"]);
                    break;
                case "advance_days":
                    // The offset adds up across calls: advancing 3 days and then 4 leaves it at 7,
                    // and only reset_time puts it back to 0.
                    Raids.RaidServer.TimeOffsetDays += (double)args["days"];
                    break;
                case "reset_time":
                    Raids.RaidServer.TimeOffsetDays = 0;
                    break;
                case "clear_lockouts":
                    Raids.RaidServer.ClearSaves((string)args["name"]);
                    break;
                case "clear_queue":
                    Raids.RaidServer.ClearQueue();
                    break;
                case "hold":
                    // The copy defaults to 0 and the leader name to "Ghost" when the test gives
                    // none.
                    Raids.RaidServer.Hold(RaidArg(args).id, (int?)args["copy"] ?? 0,
                        (string)args["leader"] ?? "Ghost");
                    break;
                case "release":
                    var rr = RaidArg(args);
                    // The matching locks are collected with ToList before any Release runs, so
                    // enumeration of Locks is finished first; with no copy given, every copy of
                    // the raid is released.
                    foreach (var l in Raids.RaidServer.Locks.Where(x => x.Raid == rr.id
                                                                        && (args["copy"] == null || x.Copy == (int)args["copy"])).ToList())
                        Raids.RaidServer.Release(l, "released by an admin");
                    break;
                case "release_all":
                    foreach (var l in Raids.RaidServer.Locks.ToList())
                        Raids.RaidServer.Release(l, "released by an admin");
                    break;
                case "repopulate":
                {
                    var def = RaidArg(args);
                    // LockOf yields null for a copy nobody holds, and that becomes an
                    // ArgumentException rather than a Repopulate call on null.
                    Raids.RaidServer.Repopulate(Raids.RaidServer.LockOf(def.id, (int?)args["copy"] ?? 0)
                        ?? throw new ArgumentException("that copy isn't held"));
                    break;
                }
                case "remigrate":
                    Raids.RaidServer.TestRemigrate();
                    break;
                // An empty op changes nothing, so a test can read the state without side effects.
                case "": // describe: tests seed state and read it, not for its effect.
                    break;
                default:
                    // Any other op is refused, and the message lists the accepted ones.
                    throw new ArgumentException(
                        "op: min_size | idle | advance_days | reset_time | clear_lockouts | clear_queue | hold | release | release_all | repopulate | remigrate");
            }
            // Every op that didn't throw ends here, so the caller always gets the server
            // description after the change.
            return Raids.RaidServer.Describe();
        }

        /// <summary>The copy's bosses: kind, booleans and scalars only.</summary>
        static object RaidMobs(Raids.RaidDef r, int copy) =>
            Raids.RaidServer.Mobs(r, copy).Select(z =>
            {
                // The tag is read by position: entries 2, 3 and 4 give def, kind and slot, and a
                // shorter tag leaves those fields as empty strings.
                var tag = Raids.RaidServer.TagOf(z);
                // With no instance loaded, ch and m stay null, and the fields below fall back to
                // the values stored on the ZDO.
                var inst = ZNetScene.instance.FindInstance(z);
                var ch = inst != null ? inst.GetComponent<Character>() : null;
                var m = ch != null ? ch.GetComponent<Raids.RaidMob>() : null;
                // No live instance to ask, so the stored values decide it.
                float max = ch != null ? ch.GetMaxHealth() : z.GetFloat(ZDOVars.s_maxHealth);
                // Stored health defaults to the stored max, so a boss with no stored health reads
                // as full; fraction then divides, for example 750 of 1000 gives 0.75, and is 0
                // when max is 0, which avoids dividing by zero.
                float hp = ch != null ? ch.GetHealth() : z.GetFloat(ZDOVars.s_health, max);
                // A boss with no loaded instance counts as alive but not spawned, and stacks is
                // filled only for a RaidMob whose Kind is "boss".
                return new
                {
                    id = z.m_uid.ToString(),
                    prefab = ZNetScene.instance.GetPrefab(z.GetPrefab())?.name,
                    def = tag.Length > 2 ? tag[2] : "",
                    kind = tag.Length > 3 ? tag[3] : "",
                    slot = tag.Length > 4 ? tag[4] : "",
                    name = ch != null ? ch.m_name : null,
                    // Whole-number HP, not Unity's fractional float.
                    health = Mathf.Round(hp),
                    maxHealth = Mathf.Round(max),
                    fraction = max > 0 ? Math.Round(hp / max, 3) : 0,
                    alive = ch == null || !ch.IsDead(),
                    spawned = ch != null,
                    at = V(z.GetPosition()),
                    scale = z.GetInt("ValheimMMO.ZoneLevel"),
                    engaged = z.GetLong("ValheimMMO.RaidEngaged", 0) > 0,
                    phase = z.GetInt("ValheimMMO.RaidPhase"),
                    enraged = z.GetBool("ValheimMMO.RaidEnraged"),
                    boss = ch != null && ch.IsBoss(),
                    faction = ch != null ? ch.m_faction.ToString() : null,
                    owner = z.GetOwner(),
                    stacks = m != null && m.Kind == "boss" ? m.Stacks() : null,
                };
            }).ToArray();

        /// <summary>
        /// Returns true with result set when cmd belongs to this group, and false with result null
        /// so the caller can try other handlers.
        /// </summary>
        static bool TryHandleRaidSystems(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "raid_systems_info":
                    result = RaidSystemsInfo();
                    return true;
                case "raid_lockout_selftest":
                    result = new { checks = Raids.RaidServer.SelfTest() };
                    return true;
                case "raid_confirm":
                {
                    // Answer the card: "yes" enters (and, like every enter_confirm, may
                    // lock you in), anything else closes it untouched.
                    var raid = Raids.RaidClient.PendingConfirm;
                    // Omitting yes counts as yes, so a bare raid_confirm enters.
                    bool yes = (bool?)args["yes"] ?? true;
                    // A raid named in args stands in when no card is pending, so a test can send
                    // enter_confirm without the card having been shown.
                    if (raid == null && (string)args["raid"] == null)
                        throw new InvalidOperationException("no question is open");
                    // The pending card is cleared and the dialog closed before any request, so a
                    // no answer leaves nothing open.
                    Raids.RaidClient.PendingConfirm = null;
                    UI.ConfirmDialog.Close();
                    if (yes)
                    {
                        // Both reply fields are blanked first, so a test waiting for a reply can
                        // tell the answer to this request from an older one.
                        Raids.RaidClient.LastReply = Raids.RaidClient.LastReplyKind = "";
                        Raids.RaidClient.Request("enter_confirm", raid ?? (string)args["raid"]);
                    }
                    // answered is the pending card's raid, and is null when the raid came only
                    // from args.
                    result = new { answered = raid, yes };
                    return true;
                }
                case "raid_scope":
                    result = new
                    {
                        me = Party.PartyManager.IsRaid, myGroup = Party.PartyManager.MyGroup + 1,
                        canArrange = Party.PartyManager.CanArrange,
                        isAssistant = Party.PartyManager.IsAssistant,
                        // The reach itself, so an assertion can watch the widening.
                        raidReach = Party.BuffReach.Members(Party.BuffScope.Raid).Select(m => m.Name).ToArray(),
                        partyReach = Party.BuffReach.Members(Party.BuffScope.Party).Select(m => m.Name).ToArray(),
                        subgroupReach = Party.BuffReach.Members(Party.BuffScope.Subgroup).Select(m => m.Name).ToArray(),
                        lastReach = Classes.SharedBuffs.LastReach,
                        members = Party.PartyManager.Members.Select(m =>
                            new { name = m.Name, group = m.Group + 1, assist = m.Assistant,
                                  leader = m.PeerId == Party.PartyManager.LeaderPeer && !m.Simulated }).ToArray(),
                    };
                    // A member is shown as leader only when its peer matches the leader peer and
                    // it isn't simulated.
                    return true;
                case "raid_assist":
                    result = new { accepted = Party.PartyManager.SetAssistant(
                        (string)args["name"], (bool?)args["on"] ?? true) };
                    return true;
                case "raid_strip_test":
                {
                    var p = Me;
                    var r = RaidArg(args);
                    var se = p.GetSEMan();
                    var added = new List<string>();
                    // The power defaults to GP_Eikthyr and is always paired with Rested as the
                    // second name.
                    string[] want = { (string)args["power"] ?? "GP_Eikthyr", "Rested" };
                    for (int i = 0; i < want.Length; i++)
                    {
                        string name = want[i];
                        // Names that ObjectDB can't resolve are skipped, so added lists only the
                        // effects actually applied.
                        if (ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode(name)) == null) continue;
                        se.AddStatusEffect(StringExtensionMethods.GetStableHashCode(name), true);
                        added.Add(name);
                    }
                    // A made-up status effect carrying the ValheimMMO_cpb_ prefix and a 600-second
                    // ttl is added next to the real ones, so the strip's handling of that prefix
                    // can be checked.
                    var se2 = ScriptableObject.CreateInstance<StatusEffect>();
                    se2.name = "ValheimMMO_cpb_" + ((string)args["project"] ?? "test_project");
                    se2.m_name = "Test favour";
                    se2.m_ttl = 600;
                    se.AddStatusEffect(se2, true);
                    added.Add(se2.name);
                    // A banked buff is offered before the strip, so bankBlessingStillActive shows
                    // whether StripWorldBuffs reached it too.
                    Classes.Buffs.Offer("nornsblessing", 600, 1f);
                    var stripped = Raids.RaidEntryRules.StripWorldBuffs(p, r);
                    result = new
                    {
                        added,
                        stripped,
                        remaining = se.GetStatusEffects().Select(x => x.name).ToArray(),
                        bankBlessingStillActive = Classes.Buffs.IsActive("nornsblessing"),
                        // The classifier on its own, so a def edit is checkable hermetically.
                        names = new
                        {
                            eikthyr = Raids.RaidEntryRules.IsWorldEffect("GP_Eikthyr"),
                            rested = Raids.RaidEntryRules.IsWorldEffect("Rested"),
                            banked = Raids.RaidEntryRules.IsWorldEffect(se2.name),
                            bankId = Raids.RaidEntryRules.IsWorldBuffId("nornsblessing"),
                        },
                    };
                    // names calls the classifier directly on the same inputs, apart from the strip
                    // itself.
                    return true;
                }
                case "raid_attunement":
                {
                    // Arm/disarm the attunement gate, with the def as read and the
                    // gate's verdict on a named member.
                    if (args["on"] != null) Raids.RaidServer.TestSetAttunement((bool)args["on"]);
                    var r = RaidArg(args);
                    // With no name, no member is checked and refusal stays null.
                    string who = (string)args["name"];
                    result = new
                    {
                        on = Raids.RaidServer.AttunementOn,
                        raid = r.id,
                        item = r.attunementItem,
                        itemName = Raids.RaidEntryRules.ItemName(r),
                        registered = Raids.RaidEntryRules.Registered.ToArray(),
                        resolves = ObjectDB.instance != null && !string.IsNullOrEmpty(r.attunementItem)
                                   && ObjectDB.instance.GetItemPrefab(r.attunementItem) != null,
                        refusal = who != null ? Raids.RaidEntryRules.AttunementRefusal(who, r) : null,
                    };
                    return true;
                }
                case "raid_lockout_mode":
                    // Switch the lockout policy on the spot.
                    if (args["mode"] != null)
                        Raids.RaidServer.TestSetLockoutMode((string)args["mode"]);
                    // InstanceLockouts true reads as "instance", and false reads as "boss".
                    result = new { mode = Raids.RaidServer.InstanceLockouts ? "instance" : "boss" };
                    return true;
                case "raid_template_selftest":
                    result = new { checks = TemplateSelfTest() };
                    return true;
                case "raid_boss_frame":
                {
                    // What the frame is showing right now: each live boss's frame
                    // text, the recent log, and the debuff feed. A hermetic run has no
                    // eyes on the screen, so this is the only way to pin the render.
                    result = new
                    {
                        frames = UnityEngine.Object.FindObjectsByType<Raids.RaidMob>(FindObjectsSortMode.None)
                            .Where(m => m.Boss != null)
                            .ToDictionary(m => m.Id + "@" + m.Copy, m => Raids.Telegraphs.FrameLine(m.GetComponent<Character>()) ?? ""),
                        log = Raids.Telegraphs.Log.Skip(Math.Max(0, Raids.Telegraphs.Log.Count - 20)).ToArray(),
                        phaseLog = Raids.RaidMob.PhaseLog.ToArray(),
                        debuff = Raids.RaidClient.LastDebuff,
                    };
                    return true;
                }
                default:
                    return false;
            }
        }

        static object RaidSystemsInfo()
        {
            // gridSizes takes the finder sizes of the first entry that refers to this raid, and is
            // null when no entry does.
            var defs = Raids.RaidDefs.All.Select(r => new
            {
                id = r.id,
                size = r.size,
                minRaidSize = r.minRaidSize,
                enabled = r.enabled,
                attunementItem = r.attunementItem,
                attunementQuest = r.attunementQuest,
                stripWorldBuffs = r.stripWorldBuffs,
                lootTables = r.bosses.ToDictionary(b => b.id, b => Raids.RaidLoot.Count(r, b)),
                gridSizes = Finder.FinderServer.Contents()
                    .Where(c => c.IsRaid && c.Raid == r)
                    .Select(Finder.FinderServer.Sizes).FirstOrDefault(),
            }).ToArray();
            // Hidden defs are reported apart from the main list, with only their room and boss
            // counts.
            var hidden = Raids.RaidDefs.Hidden.Select(r => new
            {
                id = r.id,
                size = r.size,
                enabled = r.enabled,
                rooms = r.rooms.Count,
                bosses = r.bosses.Count,
            }).ToArray();
            int minRaidSize = Raids.RaidServer.MinRaidSize;
            int idleMinutes = Raids.RaidServer.IdleMinutes;
            string mode = Raids.RaidServer.InstanceLockouts ? "instance" : "boss";
            bool attunementOn = Raids.RaidServer.AttunementOn;
            string reset = Raids.RaidServer.ResetDayOfWeek.ToString();
            int resetHour = Raids.RaidServer.ResetHourOfDay;
            var cleared = new
            {
                statusEffects = Raids.RaidDefs.WorldBuffs.statusEffects,
                buffs = Raids.RaidDefs.WorldBuffs.buffs,
            };
            var sharedBuffs = Classes.SharedBuffs.Describe();
            string allyReach = Party.BuffReach.Label(Classes.AllyBuffs.Table["rallyingcry"].Scope);
            var entryRules = Raids.RaidEntryRules.Attunements.Select(a => new
            {
                item = a.item,
                baseItem = a.baseItem,
                raid = a.raid,
                quest = a.quest,
                steps = a.steps,
                registered = Raids.RaidEntryRules.Registered.Contains(a.item),
            }).ToArray();
            // emberBoss is null when the ember_vault def is missing or when it has no jarl boss.
            var eb = Raids.RaidDefs.Get("ember_vault")?.Boss("jarl");
            // sunderSwap takes the first sunder ability's swapAt, or the default when there is
            // none; waves sums the mob counts of each phase, so waves of 3 and 2 mobs give 5 for
            // that phase.
            return new
            {
                defaults = defs,
                hidden,
                minRaidSize,
                idleMinutes,
                lockoutMode = mode,
                attunementOn,
                resetDayOfWeek = reset,
                resetHourOfDay = resetHour,
                worldBuffs = cleared,
                sharedBuffs,
                allyBuffReach = allyReach,
                entryRules,
                emberBoss = eb == null ? null : new {
                    id = eb.id,
                    name = eb.name,
                    phaseAt = eb.phases.Select(p => p.at).ToArray(),
                    enrageSeconds = eb.enrageSeconds,
                    enrageWarn = eb.enrageWarn,
                    sunderSwap = eb.abilities.Where(a => a.type == "sunder").Select(a => a.swapAt).FirstOrDefault(),
                    telegraphed = eb.abilities.Where(a => a.telegraph > 0).Select(a => a.id).ToArray(),
                    waves = eb.phases.Select(p => p.waves.Sum(m => m.count)).ToArray(),
                },
            };
        }
    }
}
