/*
 * Two test-command handlers take a command name plus JSON arguments. Each returns false when the
 * name is not one it knows, and otherwise sets result to an anonymous object describing the
 * outcome. The caster handler rolls gear through LootRoller many times and tallies the stats it
 * gets, checking each roll with Reforge. The capital-project handler builds a snapshot for
 * cap_state from the client's project state, the capital camp build, the sites and the keyed NPCs.
 * The other cap_ commands go to CapitalProjectClient, CapitalProjectPanel or CapitalProjectServer.
 * Most arguments fall back to inline defaults when missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.InventoryExt;
using ValheimMMO.Loot;
using ValheimMMO.Npcs;
using ValheimMMO.Quests;
using ValheimMMO.Server;
using ValheimMMO.Stats;
using ValheimMMO.UI;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Automation;

public static partial class TestCommands
{
    // ---- Caster stat rolling ------------------------------------------------------

    /// <summary>Rolls fresh caster gear n times and reports how many stats each roll got, how often each stat came up,
    /// the first budget problems, a sample item and the caster stat pool.</summary>
    private static bool TryHandleCasterStats(string cmd, Newtonsoft.Json.Linq.JObject args, out object result)
    {
        result = null;

        // Leaving result null and returning false lets the caller offer the command to another
        // handler.
        if (cmd != "caster_stat_roll") return false;

        // Only prefab is required; tier defaults to 3, rarity to Rare and n to 100. Enum.Parse
        // ignores case, so "rare" works, but an unknown rarity name throws.
        var prefab = (string)args["prefab"] ?? throw new ArgumentException("prefab missing");
        var tier = (int?)args["tier"] ?? 3;
        var rarity = (Rarity)Enum.Parse(typeof(Rarity), (string)args["rarity"] ?? "Rare", true);
        var n = (int?)args["n"] ?? 100;

        // counts maps a stat count to how many rolls had that many stats; rolls with 3, 3 and 4
        // stats give {3: 2, 4: 1}.
        var counts = new Dictionary<int, int>();
        var perStat = new Dictionary<string, int>();
        var problems = new List<string>();
        object sample = null;

        // An n of zero or less skips the loop, leaving empty tallies and a null sample.
        for (var i = 0; i < n; i++)
        {
            // Every pass makes a fresh item, so rolls do not influence each other; a null item
            // throws and ends the whole command.
            var item = LootRoller.MakeGear(prefab, tier, rarity, ItemRole.Caster, false)
                       ?? throw new ArgumentException("no item '" + prefab + "'");
            var rolled = Reforge.StatsOn(item);

            counts[rolled.Count] = counts.TryGetValue(rolled.Count, out var c) ? c + 1 : 1;
            // perStat counts every occurrence across all rolls, so its totals exceed n whenever
            // items carry more than one stat.
            foreach (var s in rolled) perStat[s.ToString()] = perStat.TryGetValue(s.ToString(), out var v) ? v + 1 : 1;
            var p = Reforge.BudgetProblem(item, false);
            // Only the first five problem messages are kept; later ones are neither stored nor
            // counted.
            if (p != null && problems.Count < 5) problems.Add(p);

            // Only the first roll is detailed. spend is the sum of value times StatCost, so stats
            // of 4 and 2 at costs 1 and 3 give 4*1 + 2*3 = 10, set against the budget for the item
            // level. The tooltip is localized and cut to eight lines.
            if (i == 0)
            {
                sample = new
                {
                    stats = rolled.ToDictionary(s => s.ToString(), s => LootRoller.GetItemStat(item, s)),
                    spend = rolled.Sum(s => LootRoller.GetItemStat(item, s) * LootRoller.StatCost(s)),
                    budget = LootRoller.Budget(LootRoller.ItemLevel(item), item),
                    tooltip = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, (float)Game.m_worldLevel)).Split('\n').Take(8).ToArray()
                };
            }
        }

        // pool lists the full caster stat set with labels and costs, independent of what was
        // rolled.
        result = new
        {
            prefab, tier, rarity = rarity.ToString(), n,
            statsCountHisto = counts, perStat, problems, sample,
            pool = LootRoller.CasterStats.Select(s => new { stat = s.ToString(), label = StatSheet.Label(s), cost = LootRoller.StatCost(s) }).ToArray()
        };
        return true;
    }

    // ---- Capital projects -----------------

    /// <summary>Inspects and drives capital projects: the client's view of them, hand-ins, the panel, the granted buff
    /// and the server's project controls.</summary>
    private static bool TryHandleCapitalProjects(string cmd, Newtonsoft.Json.Linq.JObject args, out object result)
    {
        result = null;

        switch (cmd)
        {
            case "cap_state":
            {
                // The reply to this request is not read here; the fields below come from
                // CapitalProjectClient.State as it stands at this moment.
                if ((bool?)args["refresh"] == true) CapitalProjectClient.Request("state", "");

                // c is null when no camp has id "capital"; then budgets is null and both wanted
                // and sitingWanted are false.
                var c = CampBuilder.All.FirstOrDefault(s => s.Camp?.Id == "capital");
                var only = (string)args["project"];
                // Only owned pieces feed the budgets, grouped by their Key.
                var own = c?.Build == null ? null : c.Build.Pieces.Where(pc => pc.Owned).ToList();
                var p = Player.m_localPlayer;
                var v = CapitalProjectClient.State;

                result = new
                {
                    state = v,
                    capVersion = CapitalProjectClient.Version,
                    keys = CapitalProjectClient.ActiveKeys.OrderBy(k => k).ToArray(),
                    wanted = c?.Build != null,
                    sitingWanted = c != null && c.Wanted,
                    budgets = own == null ? null : own.GroupBy(pc => pc.Key).ToDictionary(g => g.Key, g => new
                    {
                        pieces = g.Count(),
                        visible = g.Count(CampBuilder.Visible),
                        live = g.Count(pc => pc.Go != null),
                        prefabs = g.Select(pc => pc.Prefab).Distinct().ToArray(),
                        maxDrift = g.Where(pc => pc.Go != null && pc.Grounded && ZoneSystem.instance != null
                                                 && ZoneSystem.instance.GetGroundHeight(pc.Pos, out _))
                            .Select(pc =>
                            {
                                // Only live, grounded pieces whose stored Pos has a ground height
                                // are measured; this second lookup's return value is ignored.
                                ZoneSystem.instance.GetGroundHeight(pc.Go.transform.position, out var ground);
                                // Drift is how far the piece sits off the ground plus its Lift; y
                                // 12.5, Lift 0.5 and ground 11.8 give 0.2. The largest absolute
                                // drift is reported, or 0 when no piece qualifies.
                                return pc.Go.transform.position.y - pc.Lift - ground;
                            })
                            .Select(d => Math.Abs(d)).DefaultIfEmpty(0f).Max()
                    }),
                    // Click siting: where the reachable points are, as positions.
                    sites = CapitalSite.Sites.Select(s =>
                        new { project = s.ProjectId, handIn = s.HandIn, x = s.transform.position.x,
                            y = s.transform.position.y, z = s.transform.position.z }).ToArray(),
                    // What this player has given, per wanted item.
                    myGiven = v?.Quest == null ? null : v.Quest.Wanted.ToDictionary(w => w, w => CapitalProjectClient.GivenToMe(v, w)),
                    log = CapitalProjectClient.Log.Skip(Math.Max(0, CapitalProjectClient.Log.Count - 20)).ToArray(),
                    escrowOpen = EscrowClient.OpenCount,
                    escrowMine = p == null || v?.Quest == null ? null : p.GetInventory().GetAllItems()
                        .Where(i => v.Quest.Wanted.Contains(i.m_dropPrefab?.name)).Select(i => new
                        {
                            prefab = i.m_dropPrefab.name, stack = i.m_stack, maxStack = i.m_shared.m_maxStackSize,
                            gridX = i.m_gridPos.x, gridY = i.m_gridPos.y,
                            cell = InventoryLayout.CellAt(p.GetInventory(), i.m_gridPos.x, i.m_gridPos.y).ToString()
                        }).ToArray(),
                    panel = CapitalProjectPanel.IsOpen,
                    // The keyed capital NPCs: where each stands, whether the world has it spawned, and its stock count.
                    npcs = QuestManager.Db.npcs.Where(n => n.camp == "capital" && !string.IsNullOrEmpty(n.key)).Select(n =>
                    {
                        // Each NPC definition scans all QuestNpc objects for one whose Def id
                        // matches. present comes from the definition and spawned from this scan.
                        // Coordinates read 0 when the NPC is not spawned.
                        var live = UnityEngine.Object.FindObjectsOfType<QuestNpc>().FirstOrDefault(o =>
                            o != null && o.Def != null && o.Def.id == n.id);
                        return new { id = n.id, key = n.key, present = n.Present, spawned = live != null,
                            stock = n.stock?.Count ?? 0,
                            x = live != null ? live.transform.position.x : 0f, z = live != null ? live.transform.position.z : 0f };
                    }).ToArray()
                };
                return true;
            }
        }

        switch (cmd)
        {
            case "cap_give":
                // Give's return value is reported as error; the defaults are Wood and a count of
                // 10.
                result = new { error = CapitalProjectClient.Give((string)args["prefab"] ?? "Wood", (int?)args["count"] ?? 10) };
                return true;

            // Lands a stack bigger than its max size, then reports where it sits.
            case "stack_oversized":
            {
                var prefab = (string)args["prefab"] ?? "Wood";
                var count = (int?)args["count"] ?? 200;
                // A single unit is added first and then grown to count, so with the default 200
                // the stack ends at 200 whatever its max size.
                var item = ItemCodec.NewItem(prefab, 1, 1) ?? throw new ArgumentException("no item '" + prefab + "'");
                var inv = Me.GetInventory();
                if (!inv.AddItem(item)) throw new InvalidOperationException("no room");
                // When the added item is not itself held, for instance after merging into another
                // stack, the last held stack of that prefab takes the extra count. Last throws if
                // there is none.
                if (!inv.ContainsItem(item)) item = inv.GetAllItems().Last(i => i.m_dropPrefab?.name == prefab);
                item.m_stack += count - 1;
                result = new
                {
                    prefab, stack = item.m_stack, maxStack = item.m_shared.m_maxStackSize,
                    gridX = item.m_gridPos.x, gridY = item.m_gridPos.y,
                    cell = InventoryLayout.CellAt(inv, item.m_gridPos.x, item.m_gridPos.y).ToString()
                };
                return true;
            }

            // The payload carries q, an items map from prefab to count, and escrow 0. sent only
            // means the request was issued; no reply is checked.
            case "cap_give_raw":
            {
                // Keyed by the client's own quest id unless one is given.
                var wire = new Newtonsoft.Json.Linq.JObject
                {
                    ["q"] = (string)args["quest"] ?? CapitalProjectClient.State?.Quest?.Id ?? "",
                    ["items"] = new Newtonsoft.Json.Linq.JObject { [(string)args["prefab"] ?? "Stone"] = (int?)args["count"] ?? 10 },
                    ["escrow"] = 0L
                };
                CapitalProjectClient.Request("give", wire.ToString(Newtonsoft.Json.Formatting.None));
                result = new { sent = true };
                return true;
            }
            case "cap_open":
            {
                // close returns before any site is looked up.
                if ((bool?)args["close"] == true) { CapitalProjectPanel.Close(); result = new { open = false }; return true; }

                // The panel opens through the first hand-in site, interacted with as the local
                // player. With no such site nothing happens and opened is false.
                var site = CapitalSite.Sites.FirstOrDefault(x => x.HandIn);
                if (site != null) site.Interact(Player.m_localPlayer, false, false);
                result = new { open = CapitalProjectPanel.IsOpen, opened = site != null };
                return true;
            }

            case "cap_buff":
            {
                var p = Me;
                var project = (string)args["project"];
                // TakeBuff's result is reported as statusLine. The status effect itself is found
                // by BuffHash(project).
                var mine = CapitalProjectClient.TakeBuff(project);
                var se = p.GetSEMan().GetStatusEffect(CapitalProjectClient.BuffHash(project)) as SE_Stats;
                // Without the effect, multipliers read 1 and additive fields read 0, so an absent
                // buff reports values that change nothing.
                result = new
                {
                    statusLine = mine, has = se != null, name = se?.m_name,
                    ttl = se != null ? se.m_ttl : 0f,
                    addMaxCarryWeight = se != null ? se.m_addMaxCarryWeight : 0f,
                    healthRegen = se != null ? se.m_healthRegenMultiplier : 1f,
                    staminaRegen = se != null ? se.m_staminaRegenMultiplier : 1f,
                    runStaminaDrain = se != null ? se.m_runStaminaDrainModifier : 0f,
                    maxCarryWeight = p.GetMaxCarryWeight()
                };

                return true;
            }

            case "cap_server":
                // A null Status is reported as "not running"; the cast to object lets ?? join two
                // different anonymous types.
                result = (object)CapitalProjectServer.Status((string)args["name"]) ?? new { error = "not running" };
                return true;

            case "cap_gm":
                // Exceptions from Gm come back as their message. action defaults to show and
                // stages to 0.
                try { result = new { output = CapitalProjectServer.Gm((string)args["action"] ?? "show", (string)args["id"], (int?)args["stages"] ?? 0) }; }
                catch (Exception e) { result = new { error = e.Message }; }
                return true;

            case "cap_snapshot":
                CapitalProjectServer.Snapshot();
                result = new { ok = true };
                return true;

            case "cap_restore":
                result = new { restored = CapitalProjectServer.Restore() };
                return true;

            case "cap_reload":
                // Status(null) is read after Reload, so it reflects the reloaded state.
                result = new { reloaded = CapitalProjectServer.Reload(), status = CapitalProjectServer.Status(null) };
                return true;

            case "cap_push":
                CapitalProjectServer.PushNow();
                result = new { ok = true };
                return true;
        }

        // Reached only when cmd matched no case in either switch.
        return false;
    }
}
