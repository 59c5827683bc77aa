/*
 * Answers automation commands about quests, vendors, quest areas, quest objects, guards and quest
 * rewards for the local player `Me`. TryHandleQuests returns true with an anonymous result object
 * for each command name it knows, and false with a null result for any other, so the caller can
 * try other handlers. Most commands only read state from QuestManager, QuestDialog, VendorDialog
 * and the other quest classes. Those that act first (a use, a hold, a turn-in) note MessagesTotal
 * beforehand and return MessagesSince, so only messages produced during the command come back. A
 * missing required argument or an unknown id throws ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Quests;
using ValheimMMO.UI;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        // -- quests --

        // what an NPC offers right now: its marker, the quests it offers and those ready to
        // turn in, plus what the quest dialog lists and whether it is open
        private static bool TryHandleQuests(string cmd, JObject args, out object result)
        {
            // Null by default, so the `default` branch hands back no result along with false.
            result = null;
            switch (cmd)
            {
                case "quest_npc_view":
                {
                    // A missing `npc` key casts to a null string, which throws at once with the
                    // argument's name instead of failing later inside the lookups.
                    var npc = (string)args["npc"] ?? throw new ArgumentException("npc");
                    // Materialised once because the list is walked twice below, once for offers
                    // and once for turn-ins.
                    var defs = QuestManager.ForNpc(npc).ToList();
                    result = new
                    {
                        marker = QuestManager.MarkerFor(Me, npc).ToString(),
                        offer = defs.Where(q => QuestManager.StatusOf(Me, q) == QuestStatus.Offer).Select(q => q.id).ToArray(),
                        turn_in = defs.Where(q => QuestManager.StatusOf(Me, q) == QuestStatus.Complete).Select(q => new { q = q.id, ready = true }).ToArray(),
                        shown = ValheimMMO.UI.QuestDialog.ListedIds(),
                        open = ValheimMMO.UI.QuestDialog.IsOpen,
                    };
                    return true;
                }
                case "repeatable_view":
                {
                    // the whole feature as the player meets it: the master switch, whether
                    // this character is past it, the group quests, the Adventure Guide
                    // offers, the bounty pools and the NPCs that host repeatables. `switch`
                    // flips the setting first, so a probe doesn't have to know the config path
                    if (args["switch"] != null) ValheimMMO.Quests.RepeatableNpcs.SetForTest((bool)args["switch"]);
                    // A null id gives a null view, so a pool without a giver, or a missing host or
                    // town, shows up as null in the result instead of throwing.
                    System.Func<string, object> npcView = id => id == null ? null : new
                    {
                        id,
                        marker = QuestManager.MarkerFor(Me, id).ToString(),
                        shown = ValheimMMO.UI.QuestDialog.ListedIds(),
                    };
                    // Takes the first NPC, in database order, that gives at least one quest; its
                    // record also fills `road_sign`.
                    var town = QuestManager.Db.npcs.FirstOrDefault(n => QuestManager.ForNpc(n.id).Any());
                    // prefer the repeatables host, else the first NPC that is both a quest
                    // giver and a bounty giver
                    var host = ValheimMMO.Quests.RepeatableNpcs.RepeatablesNpc()?.id
                        ?? QuestManager.Db.npcs.FirstOrDefault(n =>
                            QuestManager.ForNpc(n.id).Any() && ValheimMMO.Quests.Bounties.Data.pools.Any(p => ValheimMMO.Quests.Bounties.NpcOf(p) == n.id))?.id;
                    // `offers` drops ids starting with "bounty_" because bounties are reported
                    // separately, through `bounty_pools` and `bounty_givers`.
                    result = new
                    {
                        enabled = ValheimMMO.Quests.RepeatableNpcs.Enabled,
                        unlocked = ValheimMMO.Quests.RepeatableNpcs.Unlocked(Me),
                        open = ValheimMMO.Quests.GroupQuestClient.Open,
                        group_views = ValheimMMO.Quests.GroupQuestClient.All.Count(),
                        offers = ValheimMMO.UI.AdventureGuidePanel.Offers(Me).Select(q => q.id).Where(id => !id.StartsWith("bounty_")).ToArray(),
                        bounty_pools = ValheimMMO.Quests.Bounties.Data.pools
                            .Select(p => new { id = p.camp, giver = ValheimMMO.Quests.Bounties.NpcOf(p), name = ValheimMMO.World.Camps.Get(p.camp)?.Name, giver_view = npcView(ValheimMMO.Quests.Bounties.NpcOf(p)) }).ToArray(),
                        host_view = npcView(host),
                        town_view = npcView(town?.id),
                        road_sign = town == null ? null : new
                        {
                            id = town.id,
                            name = town.name,
                            title = town.title,
                            role = town.role,
                            camp = town.camp,
                        },
                        bounty_givers = ValheimMMO.Quests.Bounties.Data.pools.Select(ValheimMMO.Quests.Bounties.NpcOf).Distinct().ToArray(),
                        repeatables_hosts = QuestManager.Db.npcs
                            .Where(n => n.role == ValheimMMO.Quests.RepeatableNpcs.RepeatablesRole)
                            .Select(n => new { id = n.id, name = n.name, title = n.title, role = n.role, camp = n.camp, repeatables = n.role == ValheimMMO.Quests.RepeatableNpcs.RepeatablesRole }).ToArray(),
                    };
                    return true;
                }
                case "vendor_quests":
                {
                    // `do` defaults to "open"; any unrecognised value changes nothing and only
                    // reports the current dialog state.
                    var name = (string)args["do"] ?? "open";
                    if (name == "open")
                    {
                        var npcId = (string)args["npc"] ?? throw new ArgumentException("npc");
                        // FindObjectsOfType only sees objects loaded in the scene, so an NPC whose
                        // camp is far away isn't found and the command throws.
                        var vendor = UnityEngine.Object.FindObjectsOfType<ValheimMMO.Npcs.QuestNpc>().FirstOrDefault(v => v.Def?.id == npcId)
                            ?? throw new ArgumentException("that NPC isn't spawned here (go to its camp first)");
                        // put the player right in front of the vendor so the dialog's range
                        // check passes
                        if (Vector3.Distance(Me.transform.position, vendor.transform.position) > 4f)
                            Me.TeleportTo(vendor.transform.position + vendor.transform.forward * 1f + Vector3.up * 0.2f,
                                          Me.transform.rotation, true);
                        // `take` forces the quest into the active set before the dialog opens, so
                        // the dialog is built from that state.
                        if (args["take"] != null)
                        {
                            var quest = QuestManager.Get((string)args["take"]) ?? throw new ArgumentException("no such quest");
                            var state = ValheimMMO.Quests.QuestState.Get(Me);
                            // Removing it from Done lets an already finished quest be active
                            // again.
                            state.Done.Remove(quest.id);
                            // An existing progress array is kept; a new one holds one zeroed
                            // counter per objective, so a three-objective quest gets [0,0,0].
                            if (!state.Active.ContainsKey(quest.id))
                                state.Active[quest.id] = new int[quest.objectives.Count];
                            QuestManager.ForceProgress(Me, quest);   // e.g. a fetch's item is already in the bag
                        }
                        // Opening comes last, after the teleport and any forced quest, so the
                        // dialog sees the player in range and the quest's current state.
                        VendorDialog.Open(vendor);
                    }
                    else if (name == "quests") VendorDialog.TestOpenQuests();
                    else if (name == "close") { VendorDialog.Close(); ValheimMMO.UI.QuestDialog.Close(); }
                    result = new
                    {
                        vendor_open = VendorDialog.IsOpen,
                        tabs = VendorDialog.TestTabs(),
                        quests_open = ValheimMMO.UI.QuestDialog.IsOpen,
                        quests_shown = ValheimMMO.UI.QuestDialog.ListedIds(),
                    };
                    return true;
                }
                case "vendor_buy":
                {
                    // the dialog buys what the vendor lists (catalog or daily random)
                    if (args["npc"] != null)
                    {
                        var vid = (string)args["npc"];
                        var npc = UnityEngine.Object.FindObjectsOfType<ValheimMMO.Npcs.QuestNpc>().FirstOrDefault(v => v.Def?.id == vid)
                            ?? throw new ArgumentException("that NPC isn't spawned here (go to its camp first)");
                        // Points the dialog at this NPC without the range check that
                        // `vendor_quests` works around by teleporting; with no `npc`, the vendor
                        // already in use stays.
                        VendorDialog.TestUse(npc);
                    }
                    // The stock is read before buying, so `listed` reflects what was on offer when
                    // the purchase was tried.
                    var stock = VendorDialog.TestStock();
                    var prefab = (string)args["prefab"];
                    // Gold and item count are snapshots taken before the buy. With 3 of the prefab
                    // before and one bought, `delta` is 1; a refused buy leaves `delta` at 0 and
                    // `gold_after` equal to `gold_before`.
                    var before = Gold.Get(Me);
                    var beforeCount = prefab == null ? 0 : Count(prefab);
                    // With no `prefab`, nothing is bought and the command only reports the stock;
                    // `price` is then -1.
                    var shown = prefab == null ? null : VendorDialog.TestBuy(prefab);
                    var listed = prefab != null && Array.IndexOf(stock, prefab) >= 0;
                    result = new
                    {
                        vendor_open = VendorDialog.IsOpen,
                        stock,
                        listed,
                        bought = shown,
                        price = prefab == null ? -1 : VendorDialog.TestPrice(prefab),
                        gold_before = before,
                        gold_after = Gold.Get(Me),
                        delta = prefab == null ? 0 : Count(prefab) - beforeCount,
                    };
                    return true;
                }
                case "quest_dialog":
                {
                    // Same `do` pattern as the vendor dialog, with "open" as the default.
                    var name = (string)args["do"] ?? "open";
                    if (name == "open")
                    {
                        var npcId = (string)args["npc"] ?? throw new ArgumentException("npc");
                        var npc = UnityEngine.Object.FindObjectsOfType<ValheimMMO.Npcs.QuestNpc>().FirstOrDefault(v => v.Def?.id == npcId)
                            ?? throw new ArgumentException("that NPC isn't spawned here (go to its camp first)");
                        if (Vector3.Distance(Me.transform.position, npc.transform.position) > 4f)
                            Me.TeleportTo(npc.transform.position + npc.transform.forward * 1f + Vector3.up * 0.2f,
                                          Me.transform.rotation, true);
                        ValheimMMO.UI.QuestDialog.Open(npc);
                    }
                    else if (name == "scroll") ValheimMMO.UI.QuestDialog.TestScrollTo((float)args["y"]);
                    else if (name == "accept") ValheimMMO.UI.QuestDialog.TestAccept((string)args["quest"]);
                    else if (name == "close") ValheimMMO.UI.QuestDialog.Close();
                    // Scroll offset, content height and view height come back together, so a
                    // caller can check whether the list overflows the view and how far it has
                    // moved.
                    result = new
                    {
                        open = ValheimMMO.UI.QuestDialog.IsOpen,
                        scroll = ValheimMMO.UI.QuestDialog.TestScroll(),
                        content = ValheimMMO.UI.QuestDialog.TestContentHeight(),
                        view = ValheimMMO.UI.QuestDialog.TestViewHeight(),
                        shown = ValheimMMO.UI.QuestDialog.ListedIds(),
                    };
                    return true;
                }
                case "quest_areas":
                {
                    // what the client knows about a quest's areas — pins, radius, whether
                    // found, distance from the player
                    var id = (string)args["id"];
                    // A null `id` lists every area. Centres and pins are rounded to whole metres
                    // and distances to 0.1 m, with -1 when there is no player. PinAt is cast to
                    // Vector2, so its `y` is the world z. Each spot keeps its index and is marked
                    // taken when that index appears in SpotsTaken for the area's quest and
                    // objective.
                    result = ValheimMMO.Quests.QuestAreas.All()
                        .Where(a => id == null || a.QuestId == id)
                        .Select(a => new
                        {
                            quest = a.QuestId, objective = a.Objective, kind = a.Kind,
                            location = a.Location, destination = a.Destination, label = a.Label,
                            cx = Math.Round((double)a.Center.x), cz = Math.Round((double)a.Center.z),
                            radius = a.Radius, found = a.Found,
                            // map-pin xz and the player's distance
                            px = Math.Round((double)((Vector2)a.PinAt).x), pz = Math.Round((double)((Vector2)a.PinAt).y),
                            dist = Me == null ? -1.0 : Math.Round((double)a.Distance(Me.transform.position), 1),
                            pins = a.Pins().Select(p => (object)p.x).ToArray(),
                            spots = a.Spots.Select((s, n) => new
                            {
                                index = n, x = Math.Round((double)s.x), z = Math.Round((double)s.z),
                                distance = Me == null ? -1.0 : Math.Round((double)Vector3.Distance(Me.transform.position, s), 1),
                                taken = ValheimMMO.Quests.QuestAreas.SpotsTaken(a.QuestId, a.Objective).Contains(n),
                            }).ToArray(),
                        }).ToArray();
                    return true;
                }
                case "quest_calm":
                {
                    // the area's radius and whether its centre, a point just outside it and
                    // one well beyond are calm right now
                    var quest = QuestManager.Get((string)args["id"]) ?? throw new ArgumentException("no such quest");
                    // `objective` defaults to 0; a null area throws with a hint rather than
                    // returning an empty result.
                    var pin = ValheimMMO.Quests.QuestAreas.Get(quest, (int?)args["objective"] ?? 0)
                        ?? throw new ArgumentException("no area (camp not known yet?)");
                    // Both probe points lie on +x from the centre. `dir` sits 25 m past the radius
                    // and `far` 50 m past it: with a 40 m radius they are 65 m and 90 m from the
                    // centre.
                    var c = pin.Center;
                    var dir = new Vector3(pin.Radius + 30f - 5f, 0f, 0f);
                    var far = new Vector3(pin.Radius + 30f + 20f, 0f, 0f);
                    result = new
                    {
                        area_count = ValheimMMO.Quests.QuestAreaCalm.AreaCount,
                        blocked = ValheimMMO.Quests.QuestAreaCalm.Blocked,
                        center = new[] { Mathf.Round(c.x), Mathf.Round(c.z) },
                        radius = pin.Radius,
                        inside = ValheimMMO.Quests.QuestAreaCalm.Calm(c),
                        just_outside = ValheimMMO.Quests.QuestAreaCalm.Calm(c + dir),
                        away = ValheimMMO.Quests.QuestAreaCalm.Calm(c + far),
                    };
                    return true;
                }
                case "quest_goto":
                {
                    // teleport next to a named spot, or 15 m outside the area's radius; lands
                    // 2 m above the ground and answers with the position it used
                    var quest = QuestManager.Get((string)args["id"]) ?? throw new ArgumentException("no such quest");
                    // Defaults to the first objective, as in the other quest commands.
                    var objective = (int?)args["objective"] ?? 0;
                    var o = ValheimMMO.Quests.QuestAreas.Get(quest, objective)
                        ?? throw new ArgumentException("not an interact objective (or the world isn't ready)");
                    // With `spot`, the player lands 2 m east of that spot, and an index beyond
                    // Spots throws. Otherwise the player lands 15 m east of the area's edge: with
                    // a 40 m radius, 55 m from the centre.
                    var at = (object)args["spot"] != null ? o.Spots[(int)args["spot"]] + new Vector3(2f, 0f, 0f)
                                                          : o.Center + new Vector3(o.Radius + 15f, 0f, 0f);
                    // Only the horizontal position comes from the area; the height is replaced
                    // with the generated ground height plus 2 m.
                    at.y = WorldGenerator.instance.GetHeight(at.x, at.z) + 2f;
                    Me.TeleportTo(at, Me.transform.rotation, true);
                    result = new { x = Math.Round((double)at.x), z = Math.Round((double)at.z) };
                    return true;
                }
                // Read-only: lists the objects as they are now, with positions rounded to the
                // centimetre.
                case "quest_objects":
                    // the quest objects the client shows right now, and whether a channel is running
                    result = new
                    {
                        channeling = ValheimMMO.Quests.QuestObjects.Channeling,
                        objects = ValheimMMO.Quests.QuestObjects.Objects.Select(o => new
                        {
                            quest = o.QuestId, objective = o.Objective, kind = o.Kind,
                            x = Math.Round((double)o.Position.x, 2), y = Math.Round((double)o.Position.y, 2), z = Math.Round((double)o.Position.z, 2),
                            radius = o.Radius, height = o.Height, displayName = o.DisplayName, prefab = o.Prefab,
                            need = o.Count, jobCount = o.JobCount,
                            spot = o.Spot, used = o.Used, timeLeft = o.TimeLeft,
                        }).ToArray(),
                    };
                    return true;
                case "quest_use":
                {
                    var quest = QuestManager.Get((string)args["id"]) ?? throw new ArgumentException("no such quest");
                    // `spot` and `objective` both default to 0, so a one-spot, one-objective quest
                    // needs only `id`.
                    var spot = (int?)args["spot"] ?? 0;
                    var objective = (int?)args["objective"] ?? 0;
                    // `direct` completes the objective through the shared logic alone;
                    // otherwise the shown object for it is finished the way the player would.
                    // The messages are the ones sent since this command started
                    var seq0 = MessagesTotal;
                    bool ok;
                    if ((bool?)args["direct"] == true)
                        ok = QuestManager.CompleteInteract(Me, quest, objective, spot);
                    else
                    {
                        // For picks the shown object that belongs to this player, quest, objective
                        // and spot; with none, the command throws instead of falling back to
                        // `direct`.
                        var obj = ValheimMMO.Quests.QuestObjects.Objects.FirstOrDefault(o => o.For(Me, quest, objective, spot))
                            ?? throw new ArgumentException("that object isn't shown (too far, used, or the quest isn't active)");
                        ok = ValheimMMO.Quests.QuestObjects.TestFinish(obj);
                    }
                    // Progress and status are read after the completion, so they show its effect.
                    result = new
                    {
                        ok,
                        progress = QuestManager.Progress(Me, quest, objective),
                        status = QuestManager.StatusOf(Me, quest).ToString(),
                        messages = MessagesSince(seq0),
                    };
                    return true;
                }
                case "quest_hold":
                {
                    var quest = QuestManager.Get((string)args["id"]) ?? throw new ArgumentException("no such quest");
                    var objective = (int?)args["objective"] ?? 0;
                    var spot = (int?)args["spot"] ?? 0;
                    var obj = ValheimMMO.Quests.QuestObjects.Objects.FirstOrDefault(o => o.For(Me, quest, objective, spot))
                        ?? throw new ArgumentException("that object isn't shown");
                    var seq0 = MessagesTotal;
                    // Calls the object's own Interact directly, unlike `quest_hold_ward`, which
                    // goes through the player's interact.
                    obj.Interact(Me, false, false);
                    // answer now, while `channeling` is still set
                    result = new { channeling = ValheimMMO.Quests.QuestObjects.Channeling, messages = MessagesSince(seq0) };
                    return true;
                }
                case "quest_hold_ward":
                {
                    // an E press on a quest object covered by someone else's ward: reports
                    // whether the ward covers it, whether the territory check refuses, and
                    // what the press printed
                    var quest = QuestManager.Get((string)args["id"]) ?? throw new ArgumentException("no such quest");
                    var objective = (int?)args["objective"] ?? 0;
                    var spot = (int?)args["spot"] ?? 0;
                    var obj = ValheimMMO.Quests.QuestObjects.Objects.FirstOrDefault(o => o.For(Me, quest, objective, spot))
                        ?? throw new ArgumentException("that object isn't shown");
                    // a temporary ward on the object's position, owned by another player id
                    var prefab = ZNetScene.instance.GetPrefab(ValheimMMO.Territory.Access.WardPrefabs[0]);
                    var ward = UnityEngine.Object.Instantiate(prefab, obj.transform.position, Quaternion.identity);
                    // The finally destroys the ward even when a later step throws, so no extra
                    // ward stays in the world.
                    try
                    {
                        // The creator id is the player's own id plus one, so the ward counts as
                        // another player's.
                        ward.GetComponent<Piece>()?.SetCreator(Me.GetPlayerID() + 1, Splatform.PlatformUserID.None);
                        ward.GetComponent<PrivateArea>()?.Setup("Someone Else");
                        var z = ward.GetComponent<ZNetView>().GetZDO();
                        // The enabled flag makes the ward active; the extra ZDO key marks it as a
                        // test piece.
                        z.Set(ZDOVars.s_enabled, true);
                        z.Set("mmo_test_piece", true);
                        // Coverage and the territory check are read before the press, so they
                        // describe the ward's effect and not anything the press changes.
                        var covered = ValheimMMO.Territory.Access.WardAt(obj.transform.position);
                        string blame;
                        var allowed = ValheimMMO.Territory.TerritoryClient.AllowedHere(obj.transform.position,
                            ValheimMMO.Territory.WardPerm.Interact, out blame);
                        var seq0 = MessagesTotal;
                        // HarmonyLib's Traverse calls the player's non-public Interact by
                        // reflection, so the press takes the player's route rather than the
                        // object's Interact.
                        HarmonyLib.Traverse.Create(Me).Method("Interact", new object[] { obj.gameObject, false, false }).GetValue();
                        result = new { covered, refused = !allowed, blame,
                            channeling = ValheimMMO.Quests.QuestObjects.Channeling,
                            messages = MessagesSince(seq0) };
                    }
                    finally { ZNetScene.instance.Destroy(ward); }
                    return true;
                }
                case "quest_guards":
                    // the guard pass on demand (`respawn`), and its counters
                    {
                        // `respawn` runs the guard pass now; without it, only the counters and
                        // report are read.
                        if ((bool?)args["respawn"] == true)
                            ValheimMMO.Quests.QuestGuards.TestRespawnNow();
                        result = new
                        {
                            spawned = ValheimMMO.Quests.QuestGuards.Spawned,
                            removed = ValheimMMO.Quests.QuestGuards.Removed,
                            report = ValheimMMO.Quests.QuestGuards.Report(),
                        };
                    }
                    return true;
                case "quest_choose":
                {
                    // a complete quest's turn-in with the chosen reward
                    var quest = QuestManager.Get((string)args["id"]) ?? throw new ArgumentException("no such quest");
                    var seq0 = MessagesTotal;
                    // A missing `choice` passes null to TurnIn; `ok` is whatever TurnIn returns.
                    var ok = QuestManager.TurnIn(Me, quest, (string)args["choice"]);
                    result = new
                    {
                        ok,
                        status = QuestManager.StatusOf(Me, quest).ToString(),
                        entries = ValheimMMO.Loot.LootWindow.Entries.Count,
                        messages = MessagesSince(seq0),
                    };
                    return true;
                }
                case "quest_rewards":
                    // Null entries in All are skipped, so every listed reward has an id and name.
                    result = ValheimMMO.Loot.QuestRewards.All
                        .Where(r => r != null)
                        .Select(r => new
                        {
                            id = r.Id, name = r.Name, accent = r.Tint, tier = r.Tier,
                            fx = r.Fx, fx_kind = r.Kind, fx_key = r.Key, piece = r.Piece,
                            actions = r.Actions,
                        }).ToArray();
                    return true;
                case "quest_reward_give":
                {
                    // the real grant path — what "is it actually in the bag" wants, not just
                    // a built ItemData
                    var def = ValheimMMO.Loot.QuestRewards.Get((string)args["id"]) ?? throw new ArgumentException("no such reward");
                    // A null from Create throws InvalidOperationException, so a reward that exists
                    // but can't be built is told apart from an unknown id.
                    var made = ValheimMMO.Loot.QuestRewards.Create(def, 0) ?? throw new InvalidOperationException("could not make it");
                    // `ok` is the inventory's own AddItem result, which is false when the item
                    // couldn't be added, so it answers whether the item actually reached the bag.
                    result = new { ok = Me.GetInventory().AddItem(made), name = def.Name };
                    return true;
                }
                case "quest_fx":
                {
                    // the class and item bonus for one effect kind and key, read after the
                    // rewards' cache is dropped, plus the player's class
                    var fxKind = (ValheimMMO.Classes.Fx)Enum.Parse(typeof(ValheimMMO.Classes.Fx), (string)args["kind"], true);
                    // A missing key becomes an empty string rather than null.
                    var fxKey = (string)args["key"] ?? "";
                    // The cache is dropped first, so ItemFx works from the player's current items
                    // instead of a value cached before gear changed.
                    ValheimMMO.Loot.QuestRewards.Invalidate();
                    result = new
                    {
                        class_fx = ValheimMMO.Classes.MasteryTrees.Sum(Me, fxKind, fxKey),
                        item_fx = ValheimMMO.Loot.QuestRewards.ItemFx(Me, fxKind, fxKey),
                        class_id = ValheimMMO.Core.ProgressionData.Get(Me).ClassId,
                    };
                    return true;
                }
                // Unknown commands return false with `result` still null, leaving them to other
                // handlers.
                default:
                    return false;
            }
        }
    }
}
