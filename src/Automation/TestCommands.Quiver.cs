/*
 * Answers test-automation commands about a smelter window and about quivers, and returns anonymous
 * objects that describe game state. TryHandleQuiver matches a command string and acts through the
 * same entry points gameplay uses: inventory adds, equip calls, pocket clicks and loot rolls. It
 * returns true with a result, or false when the string is not one of its commands. Most actions
 * end by rebuilding QuiverState, which gathers the worn quiver through QuiverItem, the count for
 * each load, the active ammo, the networked value found through ZdoOf, and the rendered model
 * through QuiverVisual. Most of this acts on the player held in Me.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Cosmetics;
using ValheimMMO.Dungeons;
using ValheimMMO.Loot;
using ValheimMMO.Professions;
using ValheimMMO.QuickWins;
using ValheimMMO.Stats;
using ValheimMMO.UI;
using ValheimMMO.WowHud;
using ValheimMMO.World;

namespace ValheimMMO.Automation
{
    /// <summary>
    /// Test automation commands for the furnace window and quivers: they report
    /// state and drive the same calls the game makes.
    /// </summary>
    public static partial class TestCommands
    {
        /// <summary>
        /// Reports the smelter the furnace window works on: its queue, fuel, output and progress,
        /// plus one entry per recipe input showing whether the window allows it and how many of it
        /// the player carries.
        /// </summary>
        private static object FurnaceState(JObject args)
        {
            // The open window's station wins; otherwise the nearest smelter within "range" is
            // used, 6 by default.
            Smelter s = FurnaceWindow.Station ?? NearestSmelter(args["range"]?.Value<float?>() ?? 6f);
            // With no smelter found, only the window's open and on flags come back, and ok is
            // false.
            if (s == null) return new
            {
                ok = false,
                open = FurnaceWindow.IsOpen,
                on = FurnaceWindow.On
            };
            var allowed = new List<object>();
            // Each conversion becomes one entry, and "have" counts by the item's shared name, so
            // every stack of that input in the bags adds up.
            foreach (Smelter.ItemConversion c in s.m_conversion)
            {
                // A conversion with no input item has nothing to report, and reading its
                // gameObject would fail.
                if (c.m_from == null) continue;
                string p = c.m_from.gameObject.name;
                allowed.Add(new
                {
                    prefab = p,
                    allowed = FurnaceWindow.Allowed(s, p),
                    have = Me.GetInventory().CountItems(c.m_from.m_itemData.m_shared.m_name)
                });
            }
            // fuelOk passes the "@fuel" key to the same Allowed check the recipe entries use.
            // canFuel is true only when the smelter names a fuel item.
            return new
            {
                ok = true,
                open = FurnaceWindow.IsOpen,
                on = FurnaceWindow.On,
                name = s.m_name,
                queue = FurnaceWindow.Queue(s),
                maxOre = s.m_maxOre,
                fuel = FurnaceWindow.Fuel(s),
                maxFuel = s.m_maxFuel,
                canFuel = s.m_fuelItem != null,
                fuelOk = FurnaceWindow.Allowed(s, "@fuel"),
                output = FurnaceWindow.Output(s),
                progress = FurnaceWindow.Progress(s),
                recipes = allowed,
                lastAdd = FurnaceWindow.LastAdd,
                block = FurnaceWindow.Block(s, Me),

            };
        }

        /// <summary>
        /// Sets result and returns true when cmd names a quiver command; otherwise returns false
        /// with result left null. Missing items raise ArgumentException rather than returning a
        /// failure object.
        /// </summary>
        private static bool TryHandleQuiver(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "quiver_state":
                    result = QuiverState();
                    return true;
                case "quiver_enable":
                {
                    // First throws if no entry with section "Quiver" and key "Enabled" exists.
                    ConfigEntryBase e = ServerConfig.Entries.First(x =>
                        x.Definition.Section == "Quiver" && x.Definition.Key == "Enabled");
                    // Writing through BoxedValue changes the config entry itself; without "on" the
                    // command only reports, and the reply reads Quivers.Enabled after any write.
                    if (args["on"] != null) e.BoxedValue = (bool)args["on"];
                    result = new { on = Quivers.Enabled };
                    return true;
                }
                case "quiver_give":
                {
                    // With no "prefab" the leather quiver is made, and an unknown prefab name
                    // stops the command.
                    ItemDrop.ItemData it = ItemCodec.NewItem((string)args["prefab"] ?? "MMO_QuiverLeather");
                    if (it == null) throw new ArgumentException("no such item");
                    // Rarity comes as an integer cast to the enum. Tier comes from "tier", or else
                    // from the quiver definition found by the item's prefab name.
                    if (args["rarity"] != null)
                        LootRoller.ApplyRarity(it, (Rarity)(int)args["rarity"],
                            args["tier"]?.Value<int>() ?? Quivers.Get(it.m_dropPrefab.name).Tier, ItemRole.Ranged, null);
                    // AddItem returns false when the bags cannot take the item, but the item is
                    // still described in the reply.
                    bool added = Me.GetInventory().AddItem(it);
                    result = new { added, item = QuiverItem(it) };
                    return true;
                }
                case "quiver_equip":
                {
                    string prefab = (string)args["prefab"];
                    // Picks the first stack in the bags whose prefab name matches exactly.
                    ItemDrop.ItemData it = Me.GetInventory().GetAllItems()
                        .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
                    if (it == null) throw new ArgumentException("no such quiver in the bags");
                    // "via": "use" goes through the player's normal item use; any other value puts
                    // it straight into the quiver gear slot.
                    if ((string)args["via"] == "use") Me.UseItem(Me.GetInventory(), it, true);
                    else CharacterMenu.Equip(Me, GearSlot.Quiver, it);
                    result = QuiverState();
                    return true;
                }
                case "quiver_unequip":
                    CharacterMenu.Unequip(Me, GearSlot.Quiver);
                    result = QuiverState();
                    return true;
                case "quiver_load":
                {
                    // Pocket indexes default to 0.
                    int pocket = args["pocket"]?.Value<int>() ?? 0;

                    // The arrows must exist in the bags before they can move in.
                    ItemDrop.ItemData src = Quivers.StackOf(Me, (string)args["prefab"])
                        ?? throw new ArgumentException("no such arrows in the bags");
                    // Counted before and after by shared name, so the difference shows how many
                    // arrows left the bags.
                    int before = Me.GetInventory().CountItems(src.m_shared.m_name);
                    string outcome;
                    // With the inventory window open, the whole stack is picked up and the pocket
                    // is clicked, as a player would do. Otherwise Quivers.Load moves the stack
                    // directly.
                    if (InventoryGui.instance != null && InventoryGui.IsVisible())
                    {
                        // With the bags open, go through a real pick-up and pocket click.
                        InventoryDrag.TestPickUp(src, Me.GetInventory(), src.m_stack);
                        outcome = QuiverPockets.Click(Me, pocket, false);
                    }
                    else
                    {
                        outcome = Quivers.Load(Me, pocket, src);
                    }
                    result = new { outcome, before, after = Me.GetInventory().CountItems(src.m_shared.m_name), state = QuiverState() };
                    return true;
                }
                case "quiver_click":
                    // "right" defaults to false, which makes this a left click.
                    QuiverPockets.Click(Me, args["pocket"]?.Value<int>() ?? 0, args["right"]?.Value<bool>() ?? false);
                    result = QuiverState();
                    return true;
                case "quiver_select":
                {
                    bool ok = Quivers.Select(Me, args["pocket"]?.Value<int>() ?? 0, true);
                    result = new { ok, state = QuiverState() };
                    return true;
                }
                case "quiver_findammo":
                {
                    // What a weapon will pull from the current quiver, and whether
                    // any is there at all.
                    ItemDrop.ItemData w = Me.GetCurrentWeapon();
                    if (args["bow"] != null || w == null || w.m_shared.m_ammoType != "$ammo_arrows")
                        w = ItemCodec.NewItem((string)args["bow"] ?? "Bow");
                    // FindAmmoM and HaveAmmoM are called through reflection as static methods,
                    // with the player and the weapon as their arguments.
                    ItemDrop.ItemData got = (ItemDrop.ItemData)FindAmmoM.Invoke(null, new object[] { Me, w });
                    bool have = (bool)HaveAmmoM.Invoke(null, new object[] { Me, w });
                    result = new
                    {
                        weapon = w.m_dropPrefab?.name,
                        ammo = got != null ? got.m_dropPrefab?.name : null,
                        stack = got != null ? got.m_stack : 0,
                        have,
                        active = Quivers.ActivePrefab(Me)
                    };
                    return true;
                }
                case "quiver_bar":
                {
                    // Put the arrows on the action bar and use them, as a bar press would.
                    string prefab = (string)args["prefab"];
                    // The arrows must already be in the bags before they can be placed on the bar.
                    ItemDrop.ItemData ammo = Quivers.StackOf(Me, prefab)
                        ?? throw new ArgumentException("no such arrows in the bags");
                    // The action bar slot defaults to 19.
                    bool ok = WowHud.ActionBar.PutAndUse(Me, ammo, args["slot"]?.Value<int>() ?? 19);
                    result = new { ok, state = QuiverState() };
                    return true;
                }
                case "quiver_roll":
                {
                    // What a quiver drop looks like, per type: the budget it is held
                    // to, the biggest any one stat gets, and the highest point cost
                    // across rolls.
                    int tier = args["tier"]?.Value<int>() ?? 1;
                    // Each quiver type of the tier is rolled n/9+1 times per rarity, over rarities
                    // 1 to 3. With n = 200 that is 23 rolls per rarity and 69 per type.
                    int n = args["n"]?.Value<int>() ?? 200;
                    var maxStat = new Dictionary<string, float>();
                    var seenStat = new HashSet<string>();
                    int over = 0;
                    string firstOver = null;
                    float maxCost = 0f, maxBudget = 0f;
                    // Only definitions whose Tier matches are rolled, so a tier with no quivers
                    // yields zero counts and empty stats.
                    foreach (Quivers.QuiverDef qd in Quivers.Defs.Where(x => x.Tier == tier))
                    for (int rarity = 1; rarity <= 3; rarity++)
                    {
                        for (int i = 0; i < n / 9 + 1; i++)
                        {
                            // A "rarity" argument overrides the loop value, so all three passes
                            // then roll the same rarity.
                            Rarity r = args["rarity"] != null ? (Rarity)(int)args["rarity"] : (Rarity)rarity;
                            ItemDrop.ItemData it = LootRoller.MakeGear(qd.Prefab, tier, r, ItemRole.Ranged);
                            // A non-null string means the roll broke its budget. Only the first
                            // such message is kept, while "over" counts them all.
                            string p = Reforge.BudgetProblem(it);
                            if (p != null) { over++; firstOver = firstOver ?? p; }
                            float cost = 0f;
                            // Walks every stat type by index and reads each from custom data under
                            // the "ValheimMMO.Stat." prefix. Zero or negative values are skipped.
                            for (int s = 0; s < StatSheet.Count; s++)
                            {
                                StatType st = (StatType)s;
                                float v = LootRoller.GetStat(it, "ValheimMMO.Stat." + st);
                                if (v <= 0f) continue;
                                string key = st.ToString();
                                seenStat.Add(key);
                                // Keeps a running maximum per stat name. Point cost sums value
                                // times per-stat cost, so 10 Agility at cost 2 adds 20.
                                maxStat[key] = Mathf.Max(maxStat.TryGetValue(key, out float m) ? m : 0f, v);
                                cost += v * LootRoller.StatCost(st);
                            }
                            maxCost = Mathf.Max(maxCost, cost);
                            // The budget is taken at each roll's own item level, and the largest
                            // seen is reported next to maxCost.
                            maxBudget = Mathf.Max(maxBudget, LootRoller.Budget(LootRoller.ItemLevel(it), it));
                        }
                    }
                    // Three hand-set quivers: Strength, Agility and a full load list,
                    // each checked against the budget.
                    ItemDrop.ItemData low = LootRoller.MakeGear("MMO_QuiverLeather", 0, Rarity.Uncommon, ItemRole.Ranged);
                    // Stats are stored as strings, the same form GetStat reads back.
                    low.m_customData["ValheimMMO.Stat." + StatType.Strength] = "2";
                    ItemDrop.ItemData low2 = LootRoller.MakeGear("MMO_QuiverLeather", 0, Rarity.Uncommon, ItemRole.Ranged);
                    low2.m_customData["ValheimMMO.Stat." + StatType.Agility] = "40";
                    ItemDrop.ItemData waste = LootRoller.MakeGear("MMO_QuiverLeather", 0, Rarity.Uncommon, ItemRole.Ranged);
                    // The load list is a pipe-separated set of four arrow prefabs.
                    waste.m_customData["ValheimMMO.QuiverLoad"] = "ArrowWood|ArrowFlint|ArrowFire|ArrowPoison";
                    // The slot weight and the resist, armor-percent and guard flags are all read
                    // from the Strength quiver, as samples of how a quiver is treated.
                    result = new
                    {
                        weight = LootRoller.SlotWeight(low),
                        over,
                        firstOver,
                        maxStat,
                        stats = seenStat.OrderBy(x => x).ToArray(),
                        maxCost,
                        maxBudget,
                        lowOvershootOver = Reforge.BudgetProblem(low),
                        lowOver20Over = Reforge.BudgetProblem(low2),
                        weasteOver = Reforge.BudgetProblem(waste),
                        role = ItemRoles.RoleOf(low).ToString(),
                        canResist = LootRoller.CanRollResist(low),
                        canPct = LootRoller.CanRollArmorPct(low),
                        canGuard = LootRoller.CanRollGuard(low)
                    };
                    return true;
                }
                case "quiver_drops":
                {
                    // Rolls gear of a tier and role and counts how many of the
                    // drops are quivers.
                    int tier = args["tier"]?.Value<int>() ?? 1;
                    // "role" is parsed by enum name, so a name that is not an ItemRole throws. It
                    // defaults to Ranged.
                    int n = args["n"]?.Value<int>() ?? 400;
                    ItemRole slot = (ItemRole)System.Enum.Parse(typeof(ItemRole), (string)args["role"] ?? "Ranged");
                    int rolled = 0;
                    int any = 0;
                    var seen = new HashSet<string>();
                    for (int i = 0; i < n; i++)
                    {
                        // Rolls that produce nothing do not count toward "rolled", so quivers are
                        // counted only among real drops.
                        ItemDrop.ItemData it = LootRoller.CreateGear(tier, Rarity.Uncommon, slot);
                        if (it == null) continue;
                        rolled++;
                        if (Quivers.IsQuiver(it)) { any++; seen.Add(it.m_dropPrefab.name); }
                    }
                    // "directory" lists the quiver prefabs the tier's table holds, to set beside
                    // those actually seen.
                    result = new
                    {
                        tier,
                        role = slot.ToString(),
                        rolled,
                        any,
                        seen = seen.ToArray(),
                        directory = LootRoller.TierPrefabs(tier).Where(Quivers.IsQuiverPrefab).ToArray(),
                        reachedTier = LootRoller.MaxOpenTier
                    };
                    return true;
                }
                case "quiver_place":
                {
                    // "mouth" and "up" are optional three-number arrays; a missing one keeps its
                    // current value.
                    JArray m = args["mouth"] as JArray;
                    if (m != null) QuiverVisuals.Mouth = new Vector3((float)m[0], (float)m[1], (float)m[2]);
                    JArray u = args["up"] as JArray;
                    if (u != null) QuiverVisuals.Up = new Vector3((float)u[0], (float)u[1], (float)u[2]);
                    // Existing models are rebuilt so the new offsets show at once.
                    QuiverVisuals.RebuildAll();
                    result = new
                    {
                        mouth = V3(QuiverVisuals.Mouth),
                        up = V3(QuiverVisuals.Up),
                        visual = QuiverVisual()
                    };
                    return true;
                }
                case "quiver_visual":
                    result = QuiverVisual();
                    return true;
                case "quiver_clear":
                {
                    // Removes every quiver from the inventory.
                    Inventory inv = Me.GetInventory();
                    // The list is copied first so removal does not change the collection being
                    // walked.
                    List<ItemDrop.ItemData> drop = inv.GetAllItems().Where(Quivers.IsQuiver).ToList();
                    foreach (ItemDrop.ItemData it in drop) inv.RemoveItem(it);
                    // Cached stats are invalidated so values read afterward reflect the removal.
                    StatCalculator.Invalidate();
                    result = new { dropped = drop.Count };
                    return true;
                }
                case "quiver_take":
                {
                    string prefab = (string)args["prefab"];
                    int before = Quivers.Count(Me, prefab);
                    // Without "count", every arrow of that prefab is taken.
                    int count = args["count"]?.Value<int>() ?? before;
                    // Stacks are snapshotted before removal. The loop takes from each until the
                    // count is met; for example, 30 from stacks of 20 and 20 takes 20, then 10.
                    foreach (ItemDrop.ItemData it in Me.GetInventory().GetAllItems()
                        .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).ToList())
                    {
                        if (count <= 0) break;
                        int n = Mathf.Min(count, it.m_stack);
                        Me.GetInventory().RemoveItem(it, n);
                        count -= n;
                    }
                    result = new { before, after = Quivers.Count(Me, prefab) };
                    return true;
                }
                case "quiver_savecheck":
                {
                    // The worn quiver and its budget check, to compare across a reload.
                    ItemDrop.ItemData worn = Quivers.Worn(Me);
                    result = new
                    {
                        worn = worn != null ? worn.m_dropPrefab.name : null,
                        over = worn != null ? Reforge.BudgetProblem(worn) : null
                    };
                    return true;
                }
            }
            return false;
        }

        // ------------------------------------------------------------------ helpers

        private static object QuiverItem(ItemDrop.ItemData i)
        {
            // A null item gives null, so callers can pass an empty slot straight in.
            if (i == null) return null;
            // "slot" is read from the "ValheimMMO.JewelrySlot" custom data key and is null when
            // that key is absent.
            return new
            {
                prefab = i.m_dropPrefab != null ? i.m_dropPrefab.name : null,
                rarity = LootRoller.HasRarity(i) ? LootRoller.GetRarity(i).ToString() : null,
                level = LootRoller.ItemLevel(i),
                stats = StatSheetOf(i),
                budget = LootRoller.Budget(LootRoller.ItemLevel(i), i),
                over = Reforge.BudgetProblem(i),
                loads = Quivers.Loads(i),
                active = Quivers.Active(i),
                slot = i.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out string s) ? s : null,
                tooltip = i.GetTooltip()
            };
        }

        private static object QuiverState()
        {
            Player p = Me;
            // The raw ammo item is reported beside the player's own GetAmmoItem, so the two can be
            // compared.
            ItemDrop.ItemData q = Quivers.Worn(p);
            ItemDrop.ItemData a = Quivers.GetAmmoItemRaw(p);
            // With no quiver worn there are no loads, and "counts" is empty. Otherwise counts line
            // up one to one with the worn quiver's loads.
            string[] loads = q != null ? Quivers.Loads(q) : new string[0];
            return new
            {
                enabled = Quivers.Enabled,
                classId = ClassRegistry.Of(p)?.Id,
                canUse = Quivers.CanUse(ClassRegistry.Of(p)),
                worn = QuiverItem(q),
                counts = loads.Select(l => Quivers.Count(p, l)).ToArray(),
                active = Quivers.ActivePrefab(p),
                ammoItem = a != null ? a.m_dropPrefab?.name : null,
                heldItem = p.GetAmmoItem()?.m_dropPrefab?.name,
                switches = Quivers.Switches,
                lastSwitch = Quivers.LastSwitch,
                pockets = Enumerable.Range(0, 3).Select(Quivers.KeyText).ToArray(),
                pocketsUpdatedAt = WowHud.QuiverHud.Showing,
                published = Quivers.PublishedOf(ZdoOf(p)),
                render = QuiverVisual(),
                stats = new
                {
                    agility = StatCalculator.Get(p)[StatType.Agility],
                    crit = StatCalculator.Get(p)[StatType.Crit]
                },
                inBags = p.GetInventory().GetAllItems().Count(Quivers.IsQuiver)
            };
        }

        /// <summary>
        /// Gives the player's network object only when the view exists and is valid, and null
        /// otherwise.
        /// </summary>
        private static ZDO ZdoOf(Player p)
        {
            ZNetView v = p.GetComponent<ZNetView>();
            return v != null && v.IsValid() ? v.GetZDO() : null;
        }

        /// <summary>Where the visual ended up, against where the class says it belongs.</summary>
        private static object QuiverVisual()
        {
            // The model is looked up from the player's visual equipment.
            VisEquipment ve = Me.GetComponent<VisEquipment>();
            GameObject g = QuiverVisuals.ModelOf(ve);
            // With no model present, the reply explains why through the note and gives where the
            // model should go.
            if (g == null) return new
            {
                found = false,
                note = QuiverVisuals.NoteOf(ve),
                desired = QuiverVisuals.DesiredOf(ve)
            };
            // Positions are measured against the player's root transform, in the player's local
            // space.
            Transform bone = Me.transform;
            // The model's world position and its up direction are both turned into that local
            // frame, so they match the Mouth and Up values set by "quiver_place".
            Vector3 local = bone.InverseTransformPoint(g.transform.position);
            // "rigged" is the model's child count. "synced" reads the desired placement for the
            // mannequin's visuals, to compare with the player's.
            return new
            {
                found = true,
                desired = QuiverVisuals.DesiredOf(ve),
                parent = g.transform.parent != null ? g.transform.parent.name : null,
                at = V3(local),
                up = V3(bone.InverseTransformDirection(g.transform.up)),
                rigged = g.transform.childCount,
                synced = QuiverVisuals.DesiredOf(Mannequin.Vis)
            };
        }
    }
}
