/*
 * Dispatches test commands, chosen by name, for cross-realm visits, parties, the group finder,
 * battlegrounds, mail, friends, world events and some client-side state, reading arguments from a
 * JSON object and returning an anonymous reply object. Most commands either set test overrides on
 * static hubs and then read back their state, or call one server or client operation and report
 * its outcome as a field rather than throwing. Asynchronous commands share the VisitReplies
 * dictionary: they store a fresh ticket mapped to null, their callbacks later replace that null,
 * and visit_reply polls by ticket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValheimMMO.Loot;
using ValheimMMO.Party;
using ValheimMMO.Server;
using ValheimMMO.Server.Transfer;
using ValheimMMO.Server.Visit;
using ValheimMMO.Social;
using ValheimMMO.UI;
using UnityEngine;

namespace ValheimMMO.Automation
{
    /// <summary>Test commands for the visit, party, mail and world-event systems.</summary>
    public static partial class TestCommands
    {
        /// <summary>
        /// Returns true with result set for every command name in the switch, and false with result
        /// null for any other name. A missing or mistyped argument can throw from the explicit
        /// JToken casts, since arguments are only checked where the code shows it.
        /// </summary>
        private static bool TryHandleVisit(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                // The optional "limit" defaults to 30 and goes to both VisitHome.State and
                // VisitHost.State. The log keeps only its last 40 entries: with 100 entries
                // Skip(60) leaves 40, and with 25 entries Math.Max clamps the skip to 0, so all 25
                // are kept.
                case "visit_state":
                    result = new
                    {
                        realm = VisitHome.State((int?)args["limit"] ?? 30),
                        host = VisitHost.State((int?)args["limit"] ?? 30),
                        commit = VisitCommit.State(),
                        uses = VisitUses.State(),
                        finder = Finder.FinderHub.State(),
                        battlegrounds = Battlegrounds.BgHub.State(),
                        party = PartyHub.State(),
                        guestParty = EventParty.State(),
                        log = Visits.Log.Skip(Math.Max(0, Visits.Log.Count - 40)).ToArray(),
                        seed = Visits.Seed,
                        realmName = Visits.RealmName,
                        link = Server.Hub.HubClient.Status(),
                    };
                    return true;
                // Each override is applied only when its key is present, so a call with no keys
                // changes nothing and just reads values back.
                case "visit_set":
                    if (args["lease"] != null) Visits.TestLease = (int)args["lease"];
                    if (args["checkpoint"] != null) Visits.TestCheckpoint = (int)args["checkpoint"];
                    if (args["townLeave"] != null) Visits.TestTownLeave = (int)args["townLeave"];
                    if (args["runReturn"] != null) Visits.TestRunReturn = (int)args["runReturn"];
                    if (args["arrive"] != null) Visits.TestArrive = (int)args["arrive"];
                    if (args["alone"] != null) Visits.TestAlone = (int)args["alone"];
                    if (args["cooldown"] != null) VisitUses.TestCooldown = (int)args["cooldown"];
                    // One crossAfter value is applied to both the finder hub and the battleground
                    // hub.
                    if (args["crossAfter"] != null) { Finder.FinderHub.CrossAfterSeconds = (int)args["crossAfter"]; Battlegrounds.BgHub.CrossAfterSeconds = (int)args["crossAfter"]; }
                    if (args["reset"] != null) VisitUses.TestReset();
                    if (args["full"] != null) VisitUses.TestFull = (bool)args["full"];
                    // Only five Visits values are echoed. Cooldown, crossAfter, reset and full are
                    // applied above but do not appear in the reply.
                    result = new
                    {
                        lease = Visits.Lease,
                        checkpoint = Visits.CheckpointEvery,
                        townLeave = Visits.TownLeave,
                        runReturn = Visits.RunReturn,
                        arrive = Visits.Arrive,
                    };
                    return true;
                // The reply shows both fault markers after any change, so calling with no
                // arguments only reads them.
                case "visit_fault":
                    if (args["home"] != null) VisitHome.FaultAt = (string)args["home"];
                    if (args["host"] != null) VisitHost.FaultAt = (string)args["host"];
                    result = new { home = VisitHome.FaultAt, host = VisitHost.FaultAt };
                    return true;
                case "visit_reclaim":
                    // "name" is used when present. "id" is used only when "name" is absent. The
                    // reply's error field holds whatever ForceReturn returns.
                    result = new { error = VisitHome.ForceReturn((string)args["name"] ?? (string)args["id"], "test") };
                    return true;
                case "visit_expire":
                    result = new { error = VisitHome.ExpireLease((string)args["name"] ?? (string)args["id"]) };
                    return true;
                case "visit_send_home":
                    result = new { error = VisitHost.ForceHome((string)args["name"], "test") };
                    return true;
                // The reply reads VisitHost.FaultAt after the simulated crash, which shows what
                // marker the crash left set.
                case "visit_crash":
                    VisitHost.SimulateCrash((string)args["name"]);
                    result = new { fault = VisitHost.FaultAt };
                    return true;
                case "visit_restart":
                {
                    // Any side other than "host" restarts the home side, and any side other than
                    // "home" restarts the host side. The default "both", or any unrecognised value
                    // such as "x", restarts both sides.
                    var side = (string)args["side"] ?? "both";
                    if (side != "host") VisitHome.TestRestart();
                    if (side != "home") VisitHost.TestRestart();
                    result = new { side };
                    return true;
                }
                case "visit_checkpoint":
                {
                    var v = VisitHost.Of((string)args["name"]);
                    if (v == null) { result = new { error = "no such visitor" }; return true; }
                    // InFlight is cleared before the send, so the checkpoint goes out whatever
                    // flag an earlier send left on the visitor. The reply carries v.Seq as read
                    // after SendCheckpoint.
                    v.InFlight = false;
                    VisitHost.SendCheckpoint(v, false);
                    result = new { seq = v.Seq };
                    return true;
                }
                // Builds a checkpoint by hand, unlike the normal send path. It alters the stored
                // character's gold and sends the checkpoint to the visitor's home realm through
                // HubNotes.Ask, which lets tests see how the home side answers an altered
                // checkpoint.
                case "visit_forge":
                {
                    var v = VisitHost.Of((string)args["name"]);
                    if (v == null) { result = new { error = "no such visitor" }; return true; }
                    var rec = CharacterServer.StoredData(v.Name);
                    // A missing "gold" adds 0, and a negative value subtracts.
                    long add = (long?)args["gold"] ?? 0L;
                    rec.PlayerData = SaveSummary.EditCustom(rec.PlayerData, fields =>
                    {
                        long gold = 0;
                        // A missing or unparsable "cash" field counts as 0, because TryParse
                        // leaves gold at 0 on failure. For example, cash "250" with gold 100
                        // becomes "350", and cash "abc" with gold 100 becomes "100".
                        if (fields.ContainsKey("cash")) long.TryParse(fields["cash"], out gold);
                        fields["cash"] = (gold + add).ToString();
                    });
                    // MapData is cleared before the record is serialized into the checkpoint
                    // content.
                    rec.MapData = null;
                    var ch = new VisitCheckpoint.Content { Character = Convert.ToBase64String(rec.ToBytes()), Parts = VisitParts.Export(v.Name) };
                    // Seq is raised before MakeRaw, so the checkpoint carries the next number: a
                    // visitor at Seq 7 sends 8, and the reply reports 8.
                    v.Seq++;
                    // With "badSig" true, a fixed 256-byte value encoded as Base64 is passed as
                    // the signature. Otherwise the signature argument is null.
                    string raw = VisitCheckpoint.MakeRaw(v.Id, v.Home, Server.Hub.HubClient.RealmId, v.Account, v.Name, v.Epoch, v.Seq, false, ch, ((bool?)args["badSig"] ?? false) ? Convert.ToBase64String(new byte[256]) : null);
                    string t = Guid.NewGuid().ToString("N");
                    // The ticket is stored as null before Ask, so visit_reply sees a known,
                    // still-empty ticket until a callback replaces the entry.
                    lock (VisitReplies) VisitReplies[t] = null;
                    // The success callback stores the reply as received. The decline callback
                    // stores an object with state "declined", the reason, and a null ack, so for a
                    // decline visit_reply returns null state and why while raw still holds the
                    // decline.
                    Server.Hub.HubNotes.Ask("visit_cp", v.Home, new JObject { ["cp"] = raw },
                        r => { lock (VisitReplies) VisitReplies[t] = r; },
                        why => { lock (VisitReplies) VisitReplies[t] = new JObject { ["state"] = "declined", ["why"] = why, ["ack"] = null }; },
                        8);
                    result = new { ticket = t, seq = v.Seq };
                    return true;
                }
                case "visit_reply":
                {
                    JObject r;
                    // A pending ticket (stored as null) and an unknown ticket both leave r null,
                    // so both report found false. A missing ticket argument is looked up as "".
                    lock (VisitReplies) VisitReplies.TryGetValue((string)args["ticket"] ?? "", out r);
                    VisitAck ack = null;
                    // The ack is a JSON string nested inside the reply. If it fails to parse, the
                    // exception is swallowed and state and why stay null, while raw still shows
                    // the whole reply.
                    if (r?["ack"] != null) { try { ack = JsonConvert.DeserializeObject<VisitAck>((string)r["ack"]); } catch (Exception) { } }
                    result = new { found = r != null, raw = r?.ToString(Formatting.None), state = ack?.State, why = ack?.Why };
                    return true;
                }
                case "visit_begin":
                {
                    var peer = CharacterServer.PeerOfCharacter((string)args["name"]);
                    // PeerOfCharacter returns 0 for a character that is not in the world, and that
                    // case is reported as an error.
                    if (peer == 0) { result = new { error = "not in the world" }; return true; }
                    // Without a ZNet peer object the visit starts from Vector3.zero instead of the
                    // peer's reference position.
                    var ren = ZNet.instance.GetPeer(peer);
                    string ticket = Guid.NewGuid().ToString("N");
                    // The only callback given to Begin is the decline callback, so on the success
                    // path this ticket keeps its null entry and visit_reply reports found false
                    // for it.
                    lock (VisitReplies) VisitReplies[ticket] = null;
                    var camp = (string)args["camp"] ?? "";
                    // An unknown or missing camp id yields an empty campName. The purpose defaults
                    // to "town".
                    var campObj = new JObject { ["camp"] = camp, ["campName"] = World.Camps.Get(camp)?.Name ?? "" };
                    VisitHome.Begin(peer, (string)args["purpose"] ?? "town", (string)args["host"], campObj,
                        ren == null ? Vector3.zero : ren.m_refPos,
                        why => { lock (VisitReplies) VisitReplies[ticket] = new JObject { ["state"] = "declined", ["why"] = why }; });
                    result = new { ticket };
                    return true;
                }
                case "visit_peer_problem":
                {
                    var v = CharacterServer.PeerOfCharacter((string)args["name"]);
                    if (v == 0) { result = new { error = "not in the world" }; return true; }
                    // A positive "flight" registers an expected flight from the peer's position
                    // (Vector3.zero without a ZNet peer object) to 100 units along +x. Zero or a
                    // negative value ends any flight. Without the key, flight state is untouched.
                    if (args["flight"] != null && (float)args["flight"] > 0)
                    {
                        var ren = ZNet.instance.GetPeer(v);
                        var from = ren == null ? Vector3.zero : ren.m_refPos;
                        AntiCheat.ExpectFlight(v, new List<Vector3> { from, from + Vector3.right * 100f }, (float)args["flight"], false);
                    }
                    else if (args["flight"] != null)
                        AntiCheat.EndFlight(v);
                    // The reply holds VisitHome.PeerProblem for the peer after any flight change
                    // above.
                    result = new { problem = VisitHome.PeerProblem(v) };
                }
                    return true;
                case "visit_camp_fake":
                {
                    // "clear" wipes fake counts for every realm. Otherwise the per-realm
                    // dictionary is created on first use, and the camp's count is overwritten
                    // rather than added to.
                    if ((bool?)args["clear"] ?? false) { VisitUses.FakeCamps.Clear(); }
                    else { var per = (string)args["realm"]; Dictionary<string, int> c; if (!VisitUses.FakeCamps.TryGetValue(per, out c)) VisitUses.FakeCamps[per] = c = new Dictionary<string, int>(); c[(string)args["camp"]] = (int)args["n"]; }
                    // The reply holds the live FakeCamps dictionary itself, not a copy.
                    result = new { fake = VisitUses.FakeCamps };
                }
                    return true;
                case "visit_camps":
                {
                    // An unknown or missing camp id makes home null in the reply, while the full
                    // camp list is always returned. Positions are written as three-element x, y, z
                    // arrays.
                    var home = World.Camps.Get((string)args["camp"] ?? "");
                    var counts = VisitUses.CampCounts();
                    result = new
                    {
                        counts,
                        home = home == null ? null : new { camp = home.Id, name = home.Name, position = new[] { home.Position.x, home.Position.y, home.Position.z }, radius = World.Camps.WardRadiusOf(home) },
                        camps = World.Camps.All.Select(c => new { camp = c.Id, name = c.Name, position = new[] { c.Position.x, c.Position.y, c.Position.z }, radius = World.Camps.WardRadiusOf(c) }).ToArray(),
                    };
                }
                    return true;
                case "visit_party_note":
                    // A missing or non-object "note" is replaced by an empty JObject before it
                    // reaches PartyHub.TestNote.
                    PartyHub.TestNote((string)args["type"], (string)args["from"], args["note"] as JObject ?? new JObject());
                    result = PartyHub.State();
                    return true;
                case "visit_party_request":
                {
                    var name = (string)args["name"];
                    // The peer is not checked here: for a character that is not in the world
                    // PeerOfCharacter gives 0, and that value is passed on to Request.
                    var peer = CharacterServer.PeerOfCharacter(name);
                    VisitUses.Request(peer, name, (string)args["op"], args["args"] as JObject ?? new JObject());
                    result = PartyHub.State();
                }
                    return true;
                case "visit_finder_fake":
                {
                    // "clear" empties both fake lists. Otherwise kind "bg" adds a battleground
                    // queue entry and any other kind adds a finder group. Each id is its prefix
                    // plus the list count before the add, so entries go fq0, fq1, and so on, and
                    // the numbering restarts after a clear. Defaults are bracket 30 and one
                    // player, with waited set to 999.
                    if ((bool?)args["clear"] ?? false) { Finder.FinderHub.FakeRemote.Clear(); Battlegrounds.BgHub.FakeRemote.Clear(); }
                    else if ((string)args["kind"] == "bg") Battlegrounds.BgHub.FakeRemote.Add(new JObject { ["realm"] = args["realm"], ["id"] = "fq" + Battlegrounds.BgHub.FakeRemote.Count, ["bracket"] = (int?)args["bracket"] ?? 30, ["map"] = "any", ["players"] = (int?)args["players"] ?? 1, ["waited"] = 999 });
                    else Finder.FinderHub.FakeRemote.Add(new JObject
                    {
                        ["realm"] = args["realm"],
                        ["id"] = "ff" + Finder.FinderHub.FakeRemote.Count,
                        ["leader"] = args["name"],
                        ["content"] = args["content"],
                        ["size"] = (int?)args["size"] ?? 5,
                        ["tier"] = 0,
                        ["waited"] = 999,
                        ["members"] = new JArray(new JObject { ["name"] = args["name"], ["cls"] = args["cls"], ["level"] = (int?)args["level"] ?? 10, ["roles"] = (int?)args["roles"] ?? 4, ["fake"] = true }),
                    });
                    result = new { finder = Finder.FinderHub.FakeRemote.Count, battlegrounds = Battlegrounds.BgHub.FakeRemote.Count };
                }
                    return true;
                case "visit_mail_seed":
                    // Seeds one mail from "Tester" with no items. The subject defaults to "Test
                    // gold" and the gold defaults to 100.
                    MailServer.Deliver((string)args["to"], "Tester", (string)args["subject"] ?? "Test gold", "", (long?)args["gold"] ?? 100L, new List<StoredItem>(), 0L, true, null);
                    result = new { ok = true };
                    return true;
                case "visit_mailbox":
                {
                    var name = (string)args["name"];
                    result = new
                    {
                        mails = MailServer.Store?.Mails.Where(m => string.Equals(m.To, name, StringComparison.OrdinalIgnoreCase)).Select(m => new { m.Id, Recipient = m.To, m.Subject, m.Gold, items = m.Items.Count }).ToArray(),
                        outbox = MailServer.Outbox?.Select(m => new { m.Id, Origin = m.FromRealm, Addressee = m.Realm, Recipient = m.To, m.Gold }).ToArray(),
                    };
                }
                    return true;
                case "visit_can_enter":
                {
                    var rec = CharacterServer.ByName((string)args["name"]);
                    string refused;
                    // Visit refusal is checked first, and the transfer check runs only when the
                    // visit side returns null. A null refused means neither side objected.
                    if (rec != null) refused = VisitHome.RefuseEntry(rec.Name, rec.Account) ?? TransferServer.RefuseEntry(rec.Name, rec.Account);
                    else refused = "no such character";
                    result = new { refused };
                }
                    return true;
                case "visit_give":
                {
                    var names = new List<string>();
                    // An item is packed only when "prefab" is given and NewItem returns one, so
                    // the reply's items count is 0 or 1.
                    if (args["prefab"] != null)
                    {
                        var one = ItemCodec.NewItem((string)args["prefab"], (int?)args["count"] ?? 1, 1);
                        if (one != null) names.Add(StoredItem.Pack(one));
                    }
                    MailServer.Give((string)args["name"], (long?)args["gold"] ?? 0L, names, "Test delivery", null, "mail");
                    result = new { items = names.Count };
                }
                    return true;
                case "visit_mail_op":
                {
                    // The escrow is built already marked Verified, holding "escrowGold" (default
                    // 0), for the named owner.
                    var esc = new Escrow { Owner = (string)args["name"], Gold = (long?)args["escrowGold"] ?? 0L, Verified = true };
                    var delivered = MailServer.Handle((string)args["name"], (string)args["op"], args["args"] as JObject ?? new JObject(), esc);
                    result = new { result = delivered };
                }
                    return true;
                case "visit_restricted":
                {
                    var n = (string)args["name"];
                    var v = CharacterServer.PeerOfCharacter(n);
                    // The build refusal is checked for the character's peer, which is 0 when the
                    // character is not in the world.
                    var refused = VisitHost.Refuse(v, "build");
                    // Guild creation is attempted only for visitor names. For anyone else guild is
                    // null.
                    var guild = CharacterServer.IsVisitorName(n) ? Guilds.GuildServer.Handle(n, "create", "Visitorguild") : null;
                    var rec = CharacterServer.ByName(n);
                    result = new
                    {
                        visit = refused,
                        guild,
                        transfer = rec == null ? null : string.Join(" | ", TransferServer.Blockers(rec.Account, rec).ToArray()),
                        peerIsVisitor = CharacterServer.IsVisitorPeer(v),
                    };
                }
                    return true;
                case "visit_summary":
                {
                    var rec = CharacterServer.StoredData((string)args["name"]);
                    var summary = rec?.PlayerData == null ? null : SaveSummary.Inspect(rec.PlayerData);
                    var prefab = (string)args["prefab"];
                    // The result is null when there is no stored record or no PlayerData. "held"
                    // sums the stack counts whose key equals "prefab", and is 0 when no prefab is
                    // given. logout is null unless the record has one.
                    result = summary == null ? null : new
                    {
                        level = summary.Level,
                        gold = summary.Gold,
                        items = summary.Items,
                        held = prefab == null ? 0 : summary.Stacks.Where(kv => kv.Key == prefab).Sum(kv => kv.Value),
                        logout = rec.HaveLogout ? new[] { rec.Logout.x, rec.Logout.y, rec.Logout.z } : null,
                    };
                }
                    return true;
                case "visit_auto":
                    // The setting is written only if it exists, defaulting to on. The reply reads
                    // AutoTowns, not the setting.
                    if (VisitClient.AutoTownsSetting != null) VisitClient.AutoTownsSetting.Value = (bool?)args["on"] ?? true;
                    result = new { on = VisitClient.AutoTowns };
                    return true;
                case "wev_sync":
                    if (args["testHost"] != null) WorldEvents.WorldEventSync.TestHost = (string)args["testHost"];
                    // The slot override is cast to long, so it must be an integer token.
                    if (args["slot"] != null) WorldEvents.WorldEventSync.TestSlot = (long)args["slot"];
                    result = WorldEvents.WorldEventSync.State();
                    return true;
                case "wev_delegate":
                    // Missing arguments default to kind "boss" and a 60-second warning. wev_force
                    // below uses a 30-second default instead.
                    result = new { accepted = WorldEvents.WorldEventSync.Delegate((string)args["kind"] ?? "boss", (string)args["id"], (float?)args["warn"] ?? 60f) };
                    return true;
                case "wev_force":
                    result = new { error = WorldEvents.WorldEventSync.Force((string)args["kind"] ?? "boss", (string)args["id"], (string)args["host"], (float?)args["warn"] ?? 30f) };
                    return true;
                case "visit_pause":
                {
                    var rec = CharacterServer.ByName((string)args["name"]);
                    // minutes sets VisitHome.TestChoseHome. An unknown name gives a null account,
                    // which is passed on as is to EndPause and AutoPausedFor.
                    if (args["minutes"] != null) VisitHome.TestChoseHome = (int)args["minutes"];
                    if ((bool?)args["end"] ?? false) VisitHome.EndPause(rec?.Account);
                    result = new { remaining = VisitHome.AutoPausedFor(rec?.Account) };
                }
                    return true;
                case "visit_budget":
                {
                    var rec = CharacterServer.ByName((string)args["name"]);
                    // Each budget override applies only when its key is present. The reset runs
                    // after the overrides, and the reply then reports usage, budget, wait and
                    // block for that account.
                    if (args["max"] != null) VisitHome.TestMaxSwitches = (int)args["max"];
                    if (args["cooldown"] != null) VisitHome.TestSwitchCooldown = (int)args["cooldown"];
                    if (args["minStay"] != null) VisitHome.TestMinStay = (int)args["minStay"];
                    if ((bool?)args["reset"] ?? false) VisitHome.ResetBudget(rec?.Account);
                    result = new
                    {
                        used = VisitHome.SwitchesThisHour(rec?.Account),
                        budget = VisitHome.SwitchBudget,
                        wait = VisitHome.BudgetWait(rec?.Account),
                        blocked = VisitHome.BudgetProblem(rec?.Account),
                    };
                }
                    return true;
                case "visit_se":
                {
                    var me = Player.m_localPlayer;
                    // Unlike most commands, this one throws when there is no local player instead
                    // of returning an error field.
                    if (me == null) throw new InvalidOperationException("not in game");
                    // The effect is looked up by the stable hash of the given name.
                    if (args["add"] != null) me.GetSEMan().AddStatusEffect(((string)args["add"]).GetStableHashCode(), true);
                    // m_time is read through a Harmony field accessor rather than a public member,
                    // because the reply includes each effect's elapsed time.
                    var timeField = AccessTools.FieldRefAccess<StatusEffect, float>("m_time");
                    result = new
                    {
                        se = me.GetSEMan().GetStatusEffects().Where(s => s != null).Select(s => new { name = s.name, time = timeField(s), ttl = s.m_ttl, hash = s.NameHash() }).ToArray(),
                        hp = me.GetHealth(), maxhp = me.GetMaxHealth(), sta = me.GetStamina(),
                        has = ObjectDB.instance.m_StatusEffects.Where(s => s != null).Select(s => s.name).Take(40).ToArray(),
                        cov = Classes.Buffs.All.Where(b => b.Value > 0f).Select(b => new { id = b.Key, remaining = b.Value }).ToArray(),
                    };
                }
                    return true;
                case "visit_buff":
                    // The buff lasts 120 seconds by default. The reply reads the remaining time
                    // back right after adding it.
                    Classes.Buffs.Add((string)args["id"], (float?)args["seconds"] ?? 120f);
                    result = new { remaining = Classes.Buffs.Remaining((string)args["id"]) };
                    return true;
                case "visit_hover":
                    result = new { on = VisitClient.TestHover((bool?)args["on"] ?? true), state = VisitClient.State() };
                    return true;
                case "visit_carry":
                {
                    // Forgetting runs before the export, so after "forget" the export shows the
                    // state with that entry removed.
                    if ((bool?)args["forget"] ?? false) VisitCarry.Forget((string)args["name"]);
                    var text = VisitCarry.Export((string)args["name"]);
                    result = new { export = text == null ? null : text.ToString(Formatting.None), state = VisitCarry.State() };
                }
                    return true;
                case "visit_cooldown":
                    // A cooldown is set only when "ability" is given, for 60 seconds by default.
                    // The reply always lists all test cooldowns.
                    if (args["ability"] != null) Classes.AbilityRunner.TestSetCooldown((string)args["ability"], (float?)args["seconds"] ?? 60f);
                    result = new { cooldowns = Classes.AbilityRunner.TestCooldowns() };
                    return true;
                case "visit_partied":
                    // "on" defaults to false, so a call without it removes the name from the
                    // partied test set.
                    if ((bool?)args["on"] ?? false) PartyHub.TestPartied.Add((string)args["name"]); else PartyHub.TestPartied.Remove((string)args["name"]);
                    result = new { partied = PartyHub.TestPartied.ToArray() };
                    return true;
                case "visit_friends":
                    if (args["make"] != null) FriendsServer.TestMake((string)args["owner"], (string)args["make"]);
                    result = new { friends = FriendsServer.View((string)args["owner"]) };
                    return true;
                case "visit_pet_species":
                    // First() throws when the catalog has no available species.
                    result = new { id = Pets.PetCatalog.Available.First().Id };
                    return true;
                case "wev_restart":
                    // The boss is marked due before the scheduler restarts, so the restarted
                    // scheduler starts from that state. The sync restarts last.
                    if ((bool?)args["bossDue"] ?? false) WorldEvents.WorldEventServer.TestBossDue();
                    WorldEvents.WorldEventServer.TestRestartScheduler();
                    WorldEvents.WorldEventSync.TestRestart();
                    result = WorldEvents.WorldEventSync.State();
                    return true;
                case "visit_name_create":
                {
                    string made = Guid.NewGuid().ToString("N");
                    // The callback replaces the null ticket entry with who and why, which
                    // visit_reply then reports in raw.
                    lock (VisitReplies) VisitReplies[made] = null;
                    // The test character gets class "warrior" by default, with fixed hair and
                    // beard and white skin and hair colours.
                    var cd = new CharacterData { Name = (string)args["name"], ClassId = (string)args["class"] ?? "warrior", Hair = "Hair1", Beard = "Beard1", SkinColor = Vector3.one, HairColor = Vector3.one };
                    CharacterServer.CreateThroughHub((string)args["account"], cd, false,
                        (who, why) => { lock (VisitReplies) VisitReplies[made] = new JObject { ["who"] = who, ["why"] = why }; });
                    result = new { ticket = made };
                }
                    return true;
                case "visit_name_offline":
                    Server.Hub.HubNames.TestOffline = (bool?)args["on"] ?? false;
                    result = new { offline = Server.Hub.HubNames.TestOffline };
                    return true;
                case "wev_quiet":
                    // "redraw" defaults to false. The reply always reports quiet as true.
                    WorldEvents.WorldEventServer.TestQuiet((bool?)args["redraw"] ?? false);
                    result = new { quiet = true };
                    return true;
                case "wev_result":
                    // The result key defaults to "boss:test".
                    WorldEvents.WorldEventServer.TestResult((string)args["key"] ?? "boss:test", (string)args["text"]);
                    result = new { ok = true };
                    return true;
                case "visit_carry_god":
                    VisitClient.Carry.TestGod = (bool?)args["on"] ?? false;
                    result = new { on = VisitClient.Carry.TestGod };
                    return true;
                case "visit_alive":
                    { bool spirit = World.DeathSystem.IsSpirit(Me); World.DeathSystem.ClearSpirit(Me); result = new { spirit }; }
                    return true;
                case "visit_stay":
                    VisitClient.StayHere();
                    result = new { ok = true };
                    return true;
                case "visit_client":
                    result = VisitClient.State();
                    return true;
                case "visit_go_home":
                    VisitClient.GoHome();
                    result = new { ok = true };
                    return true;
                case "visit_block":
                    VisitClient.TestBlock = (string)args["why"];
                    // The block reason is always overwritten, so a call without "why" clears it.
                    // ignoreReal changes only when given.
                    if (args["ignoreReal"] != null) VisitClient.TestNoBlock = (bool)args["ignoreReal"];
                    result = new { block = VisitClient.TestBlock };
                    return true;
                case "visit_answer":
                    // "alone" takes precedence over "yes". With neither set, the answer is
                    // StayHere, the same call visit_stay makes.
                    if ((bool?)args["alone"] ?? false) VisitClient.AnswerAlone();
                    else if ((bool?)args["yes"] ?? false) VisitClient.AnswerYes();
                    else VisitClient.StayHere();
                    result = new { answered = true };
                    return true;
                case "xparty_make":
                {
                    var online = args["online"] as JArray ?? new JArray();
                    // Names listed as online are added before TestMake, so the new party sees them
                    // as online.
                    foreach (string o in online) PartyHub.TestOnline.Add(o);
                    string made = PartyHub.TestMake((string)args["leader"], args["members"] as JArray ?? new JArray());
                    result = new { room = made, state = PartyHub.State() };
                }
                    return true;
                case "xparty_set":
                {
                    // The reset runs first, then online names are added, then offline names are
                    // removed, so a name in both lists ends up offline.
                    if ((bool?)args["reset"] ?? false) PartyHub.TestReset();
                    foreach (string o in args["online"] as JArray ?? new JArray()) PartyHub.TestOnline.Add(o);
                    foreach (string o in args["offline"] as JArray ?? new JArray()) PartyHub.TestOnline.Remove(o);
                    if (args["offlineGrace"] != null) PartyHub.TestOfflineGrace = (long)args["offlineGrace"];
                    if (args["leaderGrace"] != null) PartyHub.TestLeaderGrace = (long)args["leaderGrace"];
                    // Each voice entry is stored under its key, and a null value is stored as "".
                    if (args["voice"] is JObject) foreach (var kv in (JObject)args["voice"]) PartyHub.TestVoice[kv.Key] = (string)kv.Value ?? "";
                    result = PartyHub.State();
                }
                    return true;
                case "visit_frames":
                    result = new
                    {
                        frame = PartyFrame.Shown(),
                        marks = PartyFrame.Marks(),
                        unit = WowHud.UnitFrames.PlayerMarks(),
                        away = VisitClient.XElsewhere().Select(m => new { m.Name, s = m.Short, full = m.Full, why = m.Why }).ToArray(),
                        leader = VisitClient.XLeader,
                        built = VisitClient.CrossPartyActive,
                        idle = VisitClient.ILead,
                    };
                    return true;
                case "camp_press":
                    // "ask" takes precedence and sends a camp_realms request for that camp.
                    // Otherwise a press is simulated for the given camp and realm.
                    if (args["ask"] != null) VisitClient.Request("camp_realms", new JObject { ["camp"] = (string)args["ask"] });
                    else CampTravelClient.TestPress((string)args["camp"], (string)args["realm"]);
                    result = new { ok = true, state = CampTravelClient.State() };
                    return true;
                case "visit_party_test":
                {
                    // Either "reset" or "clear" resets the event party test state before any new
                    // fake party is added.
                    if (((bool?)args["reset"] ?? false) || ((bool?)args["clear"] ?? false)) EventParty.TestReset();
                    if (args["leader"] != null)
                    {
                        var fake = new EventParty.TestParty { Leader = (string)args["leader"] };
                        foreach (var o in (args["members"] as JArray ?? new JArray()).OfType<JObject>())
                        {
                            // Missing member coordinates default to x 0, y 30, z 0. A member with
                            // no "why" carries a null reason.
                            fake.Others.Add(new EventParty.Snap { Name = (string)o["name"], Pos = new Vector3((float?)o["x"] ?? 0, (float?)o["y"] ?? 30, (float?)o["z"] ?? 0), Interior = (bool?)o["interior"] ?? false, Why = (string)o["why"] });
                        }
                        // Fake parties are keyed by leader, so a later call with the same leader
                        // replaces the earlier party.
                        EventParty.TestParties[fake.Leader] = fake;
                    }
                    result = EventParty.State();
                }
                    return true;
                case "visit_party_eval":
                {
                    var space = EventParty.PartyOf((string)args["leader"], out var away0);
                    // When the leader has no party space, the reply is just pool false.
                    if (space == null) { result = new { pool = false }; return true; }

                    // Any purpose other than exactly "town", including a missing one, is evaluated
                    // as "event". The radius defaults to 60.
                    var purpose = (string)args["purpose"] == "town" ? "town" : "event";
                    var what = new JObject { ["camp"] = (string)args["camp"], ["radius"] = (float?)args["radius"] ?? 60f };
                    // "spot" is added to the evaluation input only when it is given.
                    if (args["spot"] != null) what["spot"] = args["spot"];

                    // The other realm name is chosen from the current one: "vanaheim" when this
                    // realm id is "live", and "live" for any other id.
                    var wheres = EventParty.Members(space, away0, Server.Hub.HubClient.RealmId == "live" ? "vanaheim" : "live", Dungeons.DungeonServer.OnlinePlayers());
                    var verdict = EventParty.Evaluate(wheres, purpose, what);

                    result = new
                    {
                        pool = true, space, away = away0,
                        members = wheres.Select(m => new { name = m.Name, ok = m.Why == null, why = m.Why }).ToArray(),
                        ok = verdict.Ok, away1 = verdict.Away, blocked = verdict.Blocked,
                    };
                }
                    return true;
                case "visit_request":
                    // "args" is passed through as given, so it may be null or not a JSON object.
                    VisitClient.Request((string)args["op"], args["args"] as JObject);
                    result = new { ok = true };
                    return true;
            }
            // Unmatched command names leave result null and return false.
            return false;
        }
    }
}
