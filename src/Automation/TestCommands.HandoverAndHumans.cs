/*
 * Test commands that turn a command name and JSON arguments into calls on the delivery journal,
 * master-loot, reforge, bandit camp, leader and reputation code, and hand back an anonymous object
 * as the result. Each TryHandle method sets the result and returns true for a name it knows, and
 * returns false with a null result otherwise. Bad input and wrong-machine calls are reported by
 * throwing ArgumentException or InvalidOperationException, not by returning false. Several
 * commands read the local player through Me, and the three leader commands share NearestLeader for
 * picking a target.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Humans;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.Stats;
using ValheimMMO.World;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Handles delivery, master-loot, reforge and loot window commands; any other name falls to
        /// the default branch and returns false.
        /// </summary>
        static bool TryHandleHandover(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "delivery_state": result = DeliveryJournal.Describe((string)args["name"]); return true;
                case "delivery_give":
                {
                    // The name is required, so a missing key throws here before any item is built
                    // or any journal is touched.
                    string name = (string)args["name"] ?? throw new ArgumentException("name missing");
                    var items = new List<string>();
                    string prefab = (string)args["prefab"];
                    if (!string.IsNullOrEmpty(prefab))
                    {
                        // Count defaults to 1; a null from NewItem means the prefab is unknown and
                        // is turned into an ArgumentException.
                        var it = ItemCodec.NewItem(prefab, (int?)args["count"] ?? 1, 1)
                                 ?? throw new ArgumentException("no item '" + prefab + "'");
                        // Items travel in the journal as packed strings, not as live item objects.
                        items.Add(StoredItem.Pack(it));
                    }
                    // With send (the default) the delivery goes through Give; with send false only
                    // TestJournalOnly is called, with the same gold, items, once and kind.
                    bool send = (bool?)args["send"] ?? true;
                    string kind = (string)args["kind"] ?? "bags";
                    // Checked before either branch, so a name that cannot hold a journal never
                    // reaches Give or TestJournalOnly.
                    if (!DeliveryJournal.CanHold(name))
                        throw new InvalidOperationException("no journal for " + name + " (dedicated server, own character)");
                    // Gold defaults to 0 and "once" is passed as given, null when absent.
                    string id = send
                        ? DeliveryJournal.Give(name, (long?)args["gold"] ?? 0, items, "Test delivery", "test", (string)args["once"], kind, default(Vector3), false)
                        : DeliveryJournal.TestJournalOnly(name, (long?)args["gold"] ?? 0, items, "Test delivery", (string)args["once"], kind);
                    // The new id is returned together with the journal state read after the
                    // change.
                    result = new { id, state = DeliveryJournal.Describe(name) };
                    return true;
                }
                case "delivery_login":
                {
                    string name = (string)args["name"];
                    // A peer of 0 is treated as offline.
                    long peer = CharacterServer.PeerOf(name);
                    if (peer == 0) throw new InvalidOperationException(name + " is not online");
                    // Uses the name as stored by CharacterServer when it finds the character, and
                    // falls back to the name as typed otherwise.
                    DeliveryJournal.OnSpawn(peer, CharacterServer.ByName(name)?.Name ?? name);
                    result = DeliveryJournal.Describe(name);
                    return true;
                }
                case "delivery_unpark":
                    result = new { ok = DeliveryJournal.Unpark((string)args["name"], (string)args["id"]) };
                    return true;
                case "ml_hold":
                {
                    // A roll that differs by seed would make the claim tests
                    // unreproducible, so the rarity is chosen, not rolled.
                    string prefab = (string)args["prefab"] ?? "SwordIron";
                    // SwordIron is the default prefab and an unknown prefab throws.
                    var item = ItemCodec.NewItem(prefab, 1, 1) ?? throw new ArgumentException("no item '" + prefab + "'");
                    // The rarity name is parsed ignoring case, Rare by default; a name that is not
                    // a Rarity makes Enum.Parse throw.
                    var rarity = (Rarity)Enum.Parse(typeof(Rarity), (string)args["rarity"] ?? "Rare", true);
                    // Tier defaults to 1, while role and focus are fixed to Melee and Damage so
                    // every held item comes out the same.
                    LootRoller.ApplyRarity(item, rarity, (int?)args["tier"] ?? 1, ItemRole.Melee, StatFocus.Damage, true, true);
                    // A missing "others" array becomes an empty list rather than null.
                    var others = (args["others"] as JArray)?.Select(x => (string)x).ToList() ?? new List<string>();
                    result = new { key = ServerLoot.TestHold(
                        (string)args["leader"], item, others), state = ServerLoot.HeldState() };
                    return true;
                }
                case "ml_held":
                    // The tail keeps at most the last 20 log entries: with 35 entries Skip(15)
                    // leaves 20, with 7 entries Skip(0) leaves all 7.
                    result = new
                    {
                        state = ServerLoot.HeldState(),
                        tail = ServerLoot.Log.Skip(Math.Max(0, ServerLoot.Log.Count - 20)).ToArray(),
                    };
                    return true;
                case "ml_give":
                    // A missing member is sent as an empty string, not null.
                    result = new { reply = ServerLoot.TestGive((string)args["as"], (string)args["id"], (string)args["member"] ?? ""),
                        state = ServerLoot.HeldState() };
                    return true;
                case "ml_leader_gone":
                    // After LeaderGone the held state and the last 20 log lines are returned, so
                    // the hand-off can be checked in one call.
                    ServerLoot.LeaderGone((string)args["name"]);
                    result = new { state = ServerLoot.HeldState(),
                        tail = ServerLoot.Log.Skip(Math.Max(0, ServerLoot.Log.Count - 20)).ToArray() };
                    return true;
                case "reforge_server":
                    // The flag changes only when "nostation" is given; without it the command just
                    // reports the current value and the log.
                    if (args["nostation"] != null) ReforgeServer.TestNoStation = (bool)args["nostation"];
                    result = new { nostation = ReforgeServer.TestNoStation, log = ReforgeServer.Log.ToArray() };
                    return true;
                case "delivery_client":
                    result = new { delivery = DeliveryClient.Describe(), last = CharacterClient.LastSaveResult };
                    return true;
                // Test-only, client side: removes an id from the local list
                // and saves it without taking anything, so the next login asks
                // for it again — the way a lost or manual delivery looks.
                case "delivery_forget":
                {
                    string id = (string)args["id"];
                    // When the key is absent, TryGetValue leaves d null and ParseIds receives
                    // null.
                    Me.m_customData.TryGetValue("ValheimMMO.Delivered", out string d);
                    // Rebuilds the comma-separated list without the id; an id that is not in the
                    // list leaves the list as ParseIds read it.
                    Me.m_customData["ValheimMMO.Delivered"] = string.Join(",",
                        DeliveryBook.ParseIds(d).Where(x => x != id).ToArray());
                    CharacterClient.MarkChanged();
                    CharacterClient.QuickSave();
                    result = DeliveryClient.Describe();
                    return true;
                }
                case "delivery_claim":
                {
                    Me.m_customData.TryGetValue("ValheimMMO.Delivered", out string d);
                    // The reverse of delivery_forget: the id is added to the delivered list
                    // although no item arrives.
                    Me.m_customData["ValheimMMO.Delivered"] = DeliveryBook.WithId(d, (string)args["id"]);
                    CharacterClient.MarkChanged();
                    CharacterClient.QuickSave();
                    result = DeliveryClient.Describe();
                    return true;
                }
                case "loot_window":
                    // Take defaults to false; with take set, TakeAll runs first, so the list shows
                    // only what remains.
                    if ((bool?)args["take"] ?? false) LootWindow.TakeAll();
                    // An item without a drop prefab is listed as "?".
                    result = LootWindow.Entries.Select(e => new
                        { prefab = e.Item.m_dropPrefab != null ? e.Item.m_dropPrefab.name : "?", id = e.DeliveryId }).ToArray();
                    return true;
                case "reforge_ask":
                {
                    var item = GearAt(args, true);
                    // A missing or unknown stat falls back to Attack; this TryParse overload
                    // matches names with case.
                    if (!Enum.TryParse((string)args["stat"] ?? "", out StatType stat)) stat = StatType.Attack;
                    ReforgeServer.Done answer = null;
                    // Op defaults to salvage and station to false; the reply comes later through
                    // the callback into _lastReforge, which reforge_answer reads, and a null error
                    // counts as sent.
                    string error = ReforgeServer.Ask(Me, (string)args["op"] ?? "salvage", item, stat,
                        d => _lastReforge = d, (bool?)args["station"] ?? false);
                    result = new { error, sent = error == null, answer };
                    return true;
                }
                case "reforge_answer":
                    // Holds whatever the callback last stored; it stays null until a reply has
                    // arrived.
                    result = new { answer = _lastReforge, client = ReforgeServer.ClientState() };
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Handles bandit camp, spawned human, leader and reputation commands with the same
        /// true/false contract.
        /// </summary>
        static bool TryHandleHumans(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "bandit_camps":
                    result = new
                    {
                        ready = HumanPrefabs.Registered.ToArray(),
                        notReady = HumanPrefabs.Problems.ToArray(),
                        leftovers = HumanPrefabs.LeftoverComponents,
                        planted = BanditCamps.DecorCount,
                        spawned = BanditCamps.Spawned,
                        removed = BanditCamps.Removed,
                        report = BanditCamps.Report(Player.m_localPlayer ? (Vector3?)Player.m_localPlayer.transform.position : null),
                    };
                    return true;
                case "bandits_respawn":
                    BanditCamps.TestRespawnNow();
                    result = new { ok = true };
                    return true;
                case "human_spawn":
                    result = SpawnHuman(args);
                    return true;
                case "humans_near":
                {
                    // The radius defaults to 40.
                    float r = (float?)args["r"] ?? 40f;
                    result = HumansNear(r);
                    return true;
                }
                case "humans_clear":
                {
                    // The radius defaults to 80; distance is measured from Me, so this needs a
                    // local player.
                    float r = (float?)args["r"] ?? 80f;
                    int n = 0;
                    // ToArray takes a copy, so the loop walks a fixed set even if destroying a
                    // character alters the live list.
                    foreach (var c in Character.GetAllCharacters().ToArray())
                    {
                        if (c == null) continue;
                        // Only prefabs the roster counts as human are touched.
                        if (!HumanRoster.IsHuman(Utils.GetPrefabName(c.gameObject))) continue;
                        // Only characters strictly inside r count; one at exactly r is kept.
                        if (Utils.DistanceXZ(c.transform.position, Me.transform.position) >= r) continue;
                        var nview = c.GetComponent<ZNetView>();
                        if (nview == null || !nview.IsValid()) continue;
                        // Humans tagged with a camp are left alone, so only stray humans are
                        // cleared.
                        if (nview.GetZDO().GetString("ValheimMMO.BanditCamp", "") != "") continue;
                        // Ownership is claimed first, so this machine owns the object it removes.
                        nview.ClaimOwnership();
                        ZNetScene.instance.Destroy(c.gameObject);
                        n++;
                    }
                    result = new { cleared = n };
                    return true;
                }
                case "leader_state":
                {
                    // With no leader near, found is false and state and camp are null.
                    var l = NearestLeader(args);
                    result = new
                    {
                        found = l != null,
                        state = l?.Describe(),
                        camp = l?.GetComponent<ZNetView>().GetZDO().GetString("ValheimMMO.BanditCamp", ""),
                    };
                    return true;
                }
                case "leader_heavy":
                {
                    var l = NearestLeader(args);
                    if (l == null) throw new InvalidOperationException("no leader near");
                    // Only the owning machine may force the move; on any other machine the command
                    // throws instead.
                    if (!l.IsOwner) throw new InvalidOperationException("the leader is run by another machine");
                    l.ForceHeavy();
                    result = new { ok = true };
                    return true;
                }
                case "leader_call":
                {
                    var l = NearestLeader(args) ?? throw new InvalidOperationException("no leader near");
                    if (!l.IsOwner) throw new InvalidOperationException("the leader is run by another machine");
                    // Fired carries whatever ForceCall returns.
                    result = new { fired = l.ForceCall() };
                    return true;
                }
                case "humans_check":
                    result = HumansCheck();
                    return true;
                case "human_quests":
                    result = HumanQuests();
                    return true;
                // Works on the client too: without a name it reports what that
                // client knows. With a name it is the operator's lookup and is
                // server-only.
                case "reputation_state":
                    // A name, or the absence of a local player, selects the server report;
                    // otherwise the client's own view is returned.
                    if (!Player.m_localPlayer || args["name"] != null)
                    {
                        if (!ReputationServer.Active)
                            throw new InvalidOperationException("the reputation server is not running here");
                        // The server branch returns the last 30 log entries; Report receives null
                        // when no name was given.
                        result = new { report = ReputationServer.Report((string)args["name"]),
                            log = ReputationServer.Log.Skip(Math.Max(0, ReputationServer.Log.Count - 30)).ToArray() };
                    }
                    else result = new { version = ReputationClient.Version, view = ReputationClient.State,
                        factions = Reputation.Factions.Select(f => new { id = f.Id,
                            points = ReputationClient.Points(f.Id), standing = ReputationClient.StandingWith(f.Id).ToString(),
                            pct = Reputation.DiscountPct(ReputationClient.StandingWith(f.Id)),
                            refuses = ReputationClient.Refuses(f.Id) }).ToArray(),
                        log = ReputationClient.Log.Skip(Math.Max(0, ReputationClient.Log.Count - ((int?)args["count"] ?? 15))).ToArray() };
                    return true;
                // Forces a pull right now.
                case "reputation_refresh":
                    // Sends the "state" request with an empty argument.
                    ReputationClient.Request("state", "");
                    result = new { sent = true };
                    return true;
                // The raw message, so a test can send a malformed one.
                case "reputation_raw":
                    // A missing op or arg is sent as an empty string, while the result echoes op
                    // as given, null when absent.
                    ReputationClient.Request((string)args["op"] ?? "", (string)args["arg"] ?? "");
                    result = new { sent = (string)args["op"] };
                    return true;
                case "reputation_add":
                {
                    // Needs a running server with the reputation server active; a client or an
                    // inactive server throws.
                    if (!ZNet.instance || !ZNet.instance.IsServer() || !ReputationServer.Active) throw new InvalidOperationException("server only");
                    string who = (string)args["name"] ?? throw new ArgumentException("name");
                    // Rewards listed in forgetRewards are forgotten before points are added, and
                    // forgetQuests is applied after the addition.
                    if (args["forgetRewards"] is JArray fa)
                        ReputationServer.ForgetRewards(who, fa.Select(x => (string)x));
                    // Faction defaults to starter, amount to 100 and rivals to false; the reason
                    // "test" and the fifth argument are fixed.
                    int n = ReputationServer.Add(who, (string)args["faction"] ?? "starter",
                        (int?)args["amount"] ?? 100, "test", true, (bool?)args["rivals"] ?? false);
                    // Zero quests are reported forgotten when no forgetQuests array is given.
                    int fq = args["forgetQuests"] is JArray qa ? ReputationServer.ForgetQuests(who, qa.Select(x => (string)x)) : 0;
                    result = new { added = n, forgotQuests = fq, report = ReputationServer.Report(who) };
                    return true;
                }
                case "reputation_set":
                {
                    if (!ReputationServer.Active) throw new InvalidOperationException("server only");
                    string who = (string)args["name"] ?? throw new ArgumentException("name");
                    // Points has no default, so a missing value makes the int cast throw.
                    result = new { points = ReputationServer.SetPoints(who,
                        (string)args["faction"] ?? "starter", (int)args["points"]),
                        report = ReputationServer.Report(who) };
                    return true;
                }
                case "reputation_data":
                    // Dumps the loaded tables and sample conversions; standings walks values 0 to
                    // 7 of Standing as integers.
                    result = new { file = Reputation.LoadError,           // a bad file says why
                        floor = Reputation.Min, cap = Reputation.Max,
                        gain = Reputation.GainScale, rival = Reputation.RivalFloor,
                        refuseAt = Reputation.RefuseAt.ToString(),
                        standings = Enumerable.Range(0, 8).Select(i => new { name = ((Reputation.Standing)i).ToString(),
                            floor = Reputation.Floor((Reputation.Standing)i),
                            pct = Reputation.DiscountPct((Reputation.Standing)i) }).ToArray(),
                        factions = Reputation.Factions.Select(f => new { id = f.Id, name = f.Name, tier = f.Tier,
                            rivals = f.Rivals.Select(r => new { id = r.Id, pct = r.Pct }).ToArray() }).ToArray(),
                        gates = Reputation.Gates.Select(g => new { faction = g.Faction,
                            needs = g.MinStanding.ToString(), prefab = g.Prefab, price = g.Price,
                            minLevel = g.MinLevel }).ToArray(),
                        points = (args["points"] as JArray)?.Select(x => new {
                            points = (int)x, standing = Reputation.StandingOf((int)x).ToString() }).ToArray(),
                        old = (args["old"] as JArray)?.Select(x => new {
                            levels = (int)x, points = Reputation.MigrateOld((int)x),
                            before = OldStanding((int)x),
                            after = Reputation.StandingOf(Reputation.MigrateOld((int)x)).ToString() }).ToArray(),
                        kill = new { normal = Reputation.KillValue(false, MobRank.Normal, 5, 5),
                                     elite = Reputation.KillValue(false, MobRank.Elite, 5, 5),
                                     unique = Reputation.KillValue(true, MobRank.Normal, 5, 5) } };
                    return true;
                // Whether reaching a ware would be refused — on the client, from
                // what it holds, and on the server, from its own record.
                //
                // The name decides which: a character to the server, none to
                // the client.
                case "reputation_gate":
                {
                    // Faction defaults to starter; without a prefab the ware answer is null.
                    string fc = (string)args["faction"] ?? "starter", pr = (string)args["prefab"];
                    string who = (string)args["name"];
                    if (who != null)
                    {
                        if (!ReputationServer.Active) throw new InvalidOperationException("server only");
                        // The npc answer is null unless "npc" is given.
                        result = new { ware = pr != null ? ReputationServer.WareRefusal(who, fc, pr) : null,
                            vendor = ReputationServer.RefusalOf(who, fc),
                            npc = args["npc"] != null ? ReputationServer.RefusalAtNpc(who, (string)args["npc"]) : null,
                            standing = ReputationServer.StandingOf(who, fc).ToString() };
                    }
                    else result = new { ware = pr != null ? ReputationClient.WareClosed(fc, pr) : null,
                        vendor = ReputationClient.Refuses(fc), standing = ReputationClient.StandingWith(fc).ToString() };
                    return true;
                }
                // A hand-in, in place of the NPC dialog — see ReputationServer.
                case "reputation_quest":
                {
                    if (!ReputationServer.Active) throw new InvalidOperationException("server only");
                    string who = (string)args["name"] ?? throw new ArgumentException("name");
                    // A given x builds a point at height 0; z has no default, so x without z
                    // throws.
                    Vector3? at = args["x"] != null ? (Vector3?)new Vector3((float)args["x"], 0, (float)args["z"]) : null;
                    // A hand-in at the quest's own giver.
                    if (at == null && (bool?)args["atGiver"] == true)
                        at = ValheimMMO.Quests.QuestManager.NpcPosition(ValheimMMO.Quests.QuestManager.Npc(ValheimMMO.Quests.QuestManager.Get((string)args["quest"])?.npc));
                    // Granted holds what QuestHandedIn returns for this hand-in.
                    string granted = ReputationServer.QuestHandedIn(who, at, (string)args["quest"]);
                    result = new { granted, report = ReputationServer.Report(who) };
                    return true;
                }
                case "reputation_kill":
                {
                    if (!ReputationServer.Active) throw new InvalidOperationException("server only");
                    string who = (string)args["name"] ?? throw new ArgumentException("name");
                    long peer = ValheimMMO.Social.ServerPlayers.PeerOf(who);
                    // A peer of 0 is treated as offline, because the kill needs a live peer.
                    if (peer == 0) throw new ArgumentException(who + " is not online");
                    // Defaults are a meadows warrior prefab, level 5 and rank 0; the position
                    // falls back to the origin when PositionOf gives none.
                    var info = new KillInfo { Prefab = (string)args["prefab"] ?? "MMO_Human_Meadows_Warrior",
                        Level = (int?)args["level"] ?? 5, Rank = (int?)args["rank"] ?? 0,
                        Position = ReputationServer.PositionOf(peer) ?? Vector3.zero };
                    // ZDOID.None stands for the victim's id, as the killed object is not built
                    // here.
                    ReputationServer.HumanKilled(info, peer, ZDOID.None, true);
                    result = new { report = ReputationServer.Report(who) };
                    return true;
                }
                default:
                    return false;
            }
        }

        // The leader nearest the caller, within r.
        static LeaderMoves NearestLeader(JObject args)
        {
            // The search radius defaults to 60.
            float r = (float?)args["r"] ?? 60f;
            // Without a local player the centre comes from x and z, defaulting to the origin.
            Vector3 me = Player.m_localPlayer ? Player.m_localPlayer.transform.position
                                              : new Vector3((float?)args["x"] ?? 0f, 0, (float?)args["z"] ?? 0f);
            // Scans all LeaderMoves in the scene; `l &&` skips destroyed objects, the distance
            // must be strictly below r, and the closest match wins, or null when none qualifies.
            return UnityEngine.Object.FindObjectsOfType<LeaderMoves>()
                .Where(l => l && Utils.DistanceXZ(l.transform.position, me) < r)
                .OrderBy(l => Utils.DistanceXZ(l.transform.position, me))
                .FirstOrDefault();
        }
    }
}
