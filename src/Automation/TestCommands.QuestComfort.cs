/*
 * Routes the test runner's "qc_" commands to the quest-comfort systems: shared quest drops, quest
 * state, the loot window, lost quest items, prerequisites, spawn demand, the action bar and bags.
 * TryHandleQuestComfort switches on the command name, reads JSON arguments with fallback defaults,
 * calls the matching static helpers and places an anonymous object in result for the caller to
 * serialise. Some cases are pure and take every input from the arguments; others first change the
 * local player Me (inventory, quest state, bar slots) or the loot window and then read the state
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Classes;
using ValheimMMO.Quests;
using ValheimMMO.World;
using ValheimMMO.WowHud;
using ValheimMMO.InventoryExt;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Returns true when the command belongs here and false otherwise, so the caller can try
        /// another handler; result starts null to satisfy the out parameter and stays null for
        /// unknown commands.
        /// </summary>
        static bool TryHandleQuestComfort(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                // The audit of the drop tables: quest-likely drops per entry, up to `maxLevel`
                // (the creature level it can reach).
                case "qc_audit":
                    {
                        // A missing maxLevel casts to a null int? and falls back to 19.
                        int maxLevel = (int?)args["maxLevel"] ?? 19;
                        // Audit rows are string arrays whose columns 1 and 3 are parsed as
                        // integers, so a non-numeric cell throws here. Each Enabled?.Value gives
                        // null when that config entry is absent.
                        result = new
                        {
                            write = SharedQuestDrops.Audit(maxLevel)
                                .Select(r => new { name = r[0], always = int.Parse(r[1]),
                                    neverName = r[2], never = int.Parse(r[3]), holder = r[4] }).ToArray(),
                            // Collect-quest targets, sorted.
                            targets = SharedQuestDrops.CollectTargets().OrderBy(x => x).ToArray(),
                            collecting = SharedQuestDrops.Enabled?.Value,
                            ring = SpawnDemand.Enabled?.Value,
                            lead = QuestPrerequisites.Enabled?.Value
                        };
                    }
                    return true;
                // The party rule, pure: fold peer args into a Plan. Rosters are {name,[names]}.
                case "qc_plan":
                    {
                        JObject k = (JObject)args["killer"];
                        JArray ps = (JArray)args["peers"];
                        // Names are keys, matched case-insensitively, so two peers whose names
                        // differ only in case make ToDictionary throw. A peer with no "party"
                        // array gets an empty roster.
                        var rosters = ps.ToDictionary(p => (string)p["name"],
                            p => new HashSet<string>(((JArray)p["party"] ?? new JArray()).Select(x => (string)x), StringComparer.OrdinalIgnoreCase),
                            StringComparer.OrdinalIgnoreCase);
                        // The killer goes in through the indexer, so an entry from peers with the
                        // same name is overwritten rather than rejected.
                        rosters[(string)k["name"]] = new HashSet<string>(((JArray)k["party"] ?? new JArray()).Select(x => (string)x), StringComparer.OrdinalIgnoreCase);
                        // && binds tighter than ||, so two names count as the same party if they
                        // are equal and non-empty, or if either roster lists the other. Example:
                        // killer "Ann" with party ["bob"] and peer "Bob" with no party; Ann's set
                        // ignores case, so it contains "Bob" and the pair matches.
                        Func<string, string, bool> same = (a, b) =>
                            !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && a == b
                            || rosters.TryGetValue(a, out var ra) && rosters.TryGetValue(b, out var rb) && (ra.Contains(b) || rb.Contains(a));
                        // y is forced to 0 for every candidate, so only the x and z coordinates
                        // differ between positions; gm defaults to false.
                        var peers = ps.Select(p => new SharedQuestDrops.Candidate {
                            Peer = (long)p["peer"], Name = (string)p["name"],
                            Position = new Vector3((float)p["x"], 0f, (float)p["z"]), Gm = (bool?)p["gm"] ?? false }).ToList();
                        // The drop point also has y 0. The 60f radius passed here is the same
                        // value echoed as radius below.
                        var ids = SharedQuestDrops.Plan((long)k["peer"], (string)k["name"], peers,
                            new Vector3((float)args["x"], 0f, (float)args["z"]), 60f, same);
                        result = new
                        {
                            ids,
                            give = SharedQuestDrops.GiveCount((int?)args["stack"] ?? 3, (int?)args["count"] ?? 8,
                                (int?)args["progress"] ?? 0, (int?)args["waiting"] ?? 0),
                            radius = 60f
                        };
                        return true;
                    }
                // Quest state: inject a test def, take or abandon it, then read it back.
                case "qc_quest":
                    {
                        // inject: register a test-only def. def {npc, objectives[{type,count,item?,target?,label?}]}.
                        var did = (string)args["id"] ?? throw new ArgumentException("id");
                        // With no "do" the action is "state", which changes nothing and only reads
                        // the quest back.
                        var act = (string)args["do"] ?? "state";
                        if (act == "inject")
                        {
                            // "objectives" is required, since a null array would throw at Select;
                            // title defaults to the id, and each objective's label defaults to its
                            // type and its count to 1.
                            var d = (JObject)args["def"];
                            QuestManager.AddForTest(new QuestDef
                            {
                                id = did, npc = (string)d["npc"] ?? "sigrun", title = (string)d["title"] ?? did, text = "test",
                                classId = (string)d["classId"], profession = (string)d["profession"],
                                objectives = ((JArray)d["objectives"]).Select(v => new ObjectiveDef
                                    { type = (string)v["type"], target = (string)v["target"], count = (int?)v["count"] ?? 1,
                                      item = (string)v["item"], label = (string)v["label"] ?? (string)v["type"] }).ToList()
                            });
                        }
                        // Looked up after the optional inject, so a def registered just above is
                        // found.
                        var def = QuestManager.Get(did) ?? throw new ArgumentException("no such quest " + did);
                        var qs = QuestState.Get(Me);
                        if (act == "take" || act == "inject")
                        {
                            // One slot per objective: collect objectives record how many of the
                            // target item the player carries now, matched by the item's shared
                            // name, and the rest stay 0. Example: objectives [kill, collect] with
                            // 5 of the target carried gives [0, 5].
                            var l = new int[def.objectives.Count];
                            for (int i = 0; i < l.Length; i++)
                                if (def.objectives[i].type == "collect") l[i] = Me.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(def.objectives[i].target).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                            // The state is saved straight away, but only "take" calls OnAccepted;
                            // "inject" activates the quest without it.
                            qs.Active[did] = l; qs.Save(Me);
                            if (act == "take") QuestRunClient.OnAccepted(Me, def);
                        }
                        else if (act == "abandon") QuestManager.Abandon(Me, def);
                        // complete is checked only while the quest is active, and localCount asks
                        // Progress for every objective index.
                        result = new { active = qs.Active.ContainsKey(did), localCount = def.objectives.Select((_, i) => QuestManager.Progress(Me, def, i)).ToArray(), complete = qs.Active.ContainsKey(did) && QuestManager.IsComplete(Me, def), carried = QuestItems.Has(Me, did) };
                    }
                    return true;
                // Loot window: the parked drop list (name, stack), ordered as laid out —
                // cleared first when asked so one case's rows read alone.
                case "qc_loot":
                    {
                        // Version is bumped together with the clear.
                        if ((bool?)args["clear"] ?? false) { LootWindow.Entries.Clear(); LootWindow.Version++; }
                        result = new
                        {
                            rows = LootWindow.Entries.Select(e => new { prefab = e.Item.m_dropPrefab != null ? e.Item.m_dropPrefab.name : "", stack = e.Item.m_stack }).ToArray()
                        };
                    }
                    return true;
                // Quest drop-to-accept: hand a list of dropped items at a spot to Accept.
                case "qc_drop":
                    {
                        // Each item needs both "prefab" and "stack"; a missing stack makes the int
                        // cast throw.
                        var list = ((JArray)args["items"]).Select(i => new KeyValuePair<string, int>((string)i["prefab"], (int)i["stack"])).ToList();
                        // The height always comes from the player. Without "x" the player's own
                        // position is used and "z" is ignored.
                        Vector3 spot = args["x"] != null ? new Vector3((float)args["x"], Me.transform.position.y, (float)args["z"]) : Me.transform.position;
                        // "range" defaults to false.
                        var accepting = SharedQuestDrops.Accept(Me, spot, list, (bool?)args["range"] ?? false);
                        result = new { accepting = accepting };
                    }
                    return true;
                // Lost a goods-turn-in's items: take one stack (or all) as a death would, and
                // read back the loser report's inputs — data only, no UI driven.
                case "qc_lost":
                    {
                        var q = QuestManager.Get((string)args["id"]) ?? throw new ArgumentException("no such quest");
                        var did = (string)args["do"] ?? "state";
                        // Starts true so the read-only "state" action reports taken. "lose" takes
                        // the quest's item stack, and "again" only tries TakeAnother when
                        // MissingItem finds an index of 0 or more; otherwise taken is false.
                        var taken = true;
                        if (did == "lose") taken = QuestItems.Take(Me, q.id);
                        else if (did == "again") { var i = QuestRunClient.MissingItem(Me, q); taken = i >= 0 && QuestRunClient.TakeAnother(Me, q, i); }
                        result = new
                        {
                            taken = taken,
                            carried = QuestItems.Has(Me, q.id),
                            missing = QuestRunClient.MissingItem(Me, q),
                            footNote = q.objectives.Where(o => !string.IsNullOrEmpty(o.item)).Select(o => QuestItems.NameOf(o.item)).FirstOrDefault()
                        };
                    }
                    return true;
                // The lead quest's own numbers: the gate without a scene, Check's trace.
                case "qc_prereq":
                    {
                        var pq = QuestManager.Get((string)args["id"]) ?? throw new ArgumentException("no such quest");
                        // Only "check" runs Check; any other action reports 0 moved.
                        int moved = (string)args["do"] == "check" ? QuestPrerequisites.Check(Me) : 0;
                        result = new
                        {
                            lost = QuestPrerequisites.Lost(Me, pq),
                            moved,
                            active = QuestState.Get(Me).Active.ContainsKey(pq.id),
                            carried = QuestItems.Has(Me, pq.id),
                            classId = ProgressionData.Get(Me).ClassId
                        };
                    }
                    return true;
                // The ring's two reads, pure: holders and living both come in, so the demand and the
                // thinning are checkable without a scene.
                case "qc_spawn":
                    {
                        // Defaults: holders 0, alive 0, min 2; Speedup also gets max 3 and
                        // starterSpeed 1.6 unless given.
                        int holders = (int?)args["holders"] ?? 0, alive = (int?)args["alive"] ?? 0, min = (int?)args["min"] ?? 2;
                        result = new
                        {
                            speedup = SpawnDemand.Speedup(holders, alive, (bool?)args["starter"] ?? false, min,
                                (float?)args["max"] ?? 3f, (float?)args["starterSpeed"] ?? 1.6f),
                            extraMax = SpawnDemand.ExtraMax(holders, alive, min),
                            sped = SpawnDemand.Sped
                        };
                    }
                    return true;
                // Who this runner's quests are hunting — the player's KillDemand mirror — after
                // publishing it.
                case "qc_hunt":
                    {
                        // Publishing first means the KillDemand string read from the player's ZDO
                        // matches the targets just computed; a missing key reads as "".
                        SpawnDemand.Publish(Me);
                        result = new { targets = SpawnDemand.TargetsOf(Me), demand = Me.GetComponent<ZNetView>().GetZDO().GetString("ValheimMMO.KillDemand", "") };
                    }
                    return true;
                // The quick bar's placement: raw slots, the knob and its value, the class's
                // list; `arranged` flips the runner's own flag.
                case "qc_bar":
                    {
                        var act = (string)args["do"] ?? "state";
                        // "arranged", "set" and "place" change the bar and then fall through to
                        // the full read below, while "pure" returns only MayAutoPlace's answer.
                        if (act == "arranged") ActionBar.TestArranged(Me, (bool)args["value"]);
                        else if (act == "set") ActionBar.SetSlot(Me, (int)args["index"], (string)args["id"], true);
                        else if (act == "place") ActionBar.Place(Me, (string)args["ability"]);
                        else if (act == "pure") { result = new { place = ActionBar.MayAutoPlace(Me, (bool)args["setting"], (int)args["onBars"], (bool)args["arranged"]) }; return true; }
                        result = new
                        {
                            slots = Enumerable.Range(0, 10).Select(i => ActionBar.SlotRaw(Me, i)).ToArray(),
                            knob = ActionBar.AutoPlaceAbilities?.Value,
                            holding = 4,
                            classAbilities = ClassRegistry.Of(Me)?.Abilities.Select(a => a.Name).ToArray() ?? new string[0]
                        };
                    }
                    return true;
                // Bags: hand one over or clear them, then count those carried and equipped.
                case "qc_bag":
                    {
                        var inv = Me.GetInventory();
                        if ((string)args["do"] == "give") {
                            // "give" returns at once; given is false when the item could not be
                            // created or the inventory refused it.
                            var bag = Loot.ItemCodec.NewItem("MMO_BagPouch", 1, 1);
                            result = new { given = bag != null && inv.AddItem(bag) };
                            return true;
                        }
                        // The bags are copied to a list before removal, so the inventory is not
                        // changed while it is being enumerated.
                        if ((string)args["do"] == "clear")
                            foreach (var bg in inv.GetAllItems().Where(InventoryExt.Bags.IsBag).ToList())
                                inv.RemoveItem(bg);
                        // Counts carried bags and, separately, those that are also equipped.
                        result = new {
                            bags = inv.GetAllItems().Count(InventoryExt.Bags.IsBag),
                            equipped = inv.GetAllItems().Count(i => InventoryExt.Bags.IsBag(i) && InventoryExt.Bags.IsEquipped(i))
                        };
                    }
                    return true;
                default:
                    // Not a quest-comfort command, so result stays null.
                    return false;
            }
        }
    }
}
