/*
 * Test commands for the gem and socketing system, plus helpers that turn JSON arguments into a
 * ghost piece or a world position. TryHandleGems matches a command name, reads its options from
 * the JObject (filling in defaults for missing keys), calls into Loot.Gems and related systems,
 * and hands back an anonymous object to report. It returns false for any name it does not know.
 * The commands that roll gear or drops switch Loot.Gems.ForceOn on for the duration and put the
 * old value back in a finally block, so the flag is restored even when a roll throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Utils;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// The socketing test surface.
        /// </summary>
        private static bool TryHandleGems(string cmd, JObject args, out object result)
        {
            // Cleared first so the default branch also leaves result null when it returns false.
            result = null;
            switch (cmd)
            {
                case "gems_state":
                    // The craft field checks the CraftProfession enum for a member named
                    // "Gemcutting" by name, not by value. The special field lists the ids that
                    // SpecsOf returns for that same name.
                    result = new
                    {
                        enabled  = Loot.Gems.Enabled,
                        forceOn  = Loot.Gems.ForceOn,
                        active   = Loot.Gems.Active,
                        problems = Loot.Gems.Problems().ToArray(),
                        families = Loot.Gems.Families.Count,
                        gems     = Loot.Gems.All.Count,
                        stat     = Loot.Gems.All.Count(g => g.IsStat),
                        meta     = Loot.Gems.All.Count(g => g.IsMeta),
                        spec     = Loot.Gems.All.Count(g => g.IsSpec),
                        recipes  = Loot.Gems.Recipes.Count,
                        tiers    = Loot.Gems.Tiers.Count,
                        // -1 until ObjectDB is populated
                        resolved = ObjectDB.instance == null ? -1
                                 : Loot.Gems.All.Count(g => ObjectDB.instance.GetItemPrefab(g.Id) != null),
                        craft   = Enum.IsDefined(typeof(Professions.CraftProfession), "Gemcutting"),
                        special = Professions.ProfessionData.SpecsOf("Gemcutting").Select(s => s.Id).ToArray() };
                    return true;

                case "gems_balance":
                    result = Loot.Gems.BalanceTable();
                    return true;

                case "gems_service":
                {
                    // whether the gem could be socketed into a test item, and what
                    // extracting the given slot of the gem does
                    ItemDrop.ItemData gem = GemItem(args);
                    // The slot defaults to 0 when the key is absent.
                    int            slot   = (int?)args["slot"] ?? 0;
                    // The sockets are read before anything changes, so the report can set them
                    // beside slotAfter, which is read after the extract.
                    Loot.Gems.TryRead(gem, out string[] sockets);
                    // A fresh item made from this fixed id is the other item passed to CanSocket.
                    // The socket check only reports an answer and a reason and applies nothing.
                    var target = Loot.ItemCodec.NewItem("MMO_Gem_Strength_0_0");
                    bool sk = Loot.Gems.CanSocket(Me, gem, target, out string sw, slot);
                    // The preview is taken before the extract runs, so it describes the item in
                    // its unchanged state.
                    string prev = Loot.Gems.Preview(gem, new Loot.Gems.GemOp {
                        Kind = Loot.Gems.GemOpKind.Extract, Slot = slot });
                    bool ex = Loot.Gems.CanExtract(Me, gem, slot, out string ew);
                    // This is a real extract, not a dry run: the gem item is changed whenever
                    // CanExtract allows it. If it does not, removed stays null.
                    ItemDrop.ItemData removed = ex
                        ? Loot.Gems.ApplyExtract(gem, slot, Me.GetPlayerName()) : null;
                    string[] after;
                    // slotAfter is null when the slot index falls past the end of the re-read
                    // array.
                    Loot.Gems.TryRead(gem, out after);
                    result = new
                    {
                        canSocket  = sk, socketWhy = sw,
                        canExtract = ex, extractWhy = ew,
                        preview    = prev,
                        removed    = (removed != null)
                                   ? (removed.m_dropPrefab != null ? removed.m_dropPrefab.name : null)
                                   : null,
                        slotAfter  = after.Length > slot ? after[slot] : null,
                        sockets    = sockets,
                    };
                    return true;
                }

                case "gems_force":
                    // set the force flag; returns the resulting state.
                    Loot.Gems.ForceOn = (bool?)args["on"] ?? true;
                    Loot.ItemEffects.Invalidate();
                    Stats.StatCalculator.Invalidate();
                    result = new { forced = Loot.Gems.ForceOn, active = Loot.Gems.Active };
                    return true;

                case "gems_give":
                {   // a gem into the bags
                    // An unknown id stops the command with an ArgumentException before anything is
                    // given.
                    var def = Loot.Gems.Find((string)args["id"])
                              ?? throw new ArgumentException("no such gem");
                    // The count defaults to 1, and ok only reports whether Give returned a
                    // non-null value.
                    var ok  = Loot.Gems.Give(Me, def, (int?)args["n"] ?? 1);
                    result = new { ok = ok != null, name = def.Name, stat = def.IsStat ? def.Stat.ToString() : null, value = def.Value };
                    return true;
                }

                case "gems_item":
                {   // puts a gear piece of a given tier, rarity and role in the bags.
                    // Rolled by force so sockets show where the powers are off
                    bool forced = Loot.Gems.ForceOn;
                    Loot.Gems.ForceOn = true;
                    try {
                        // The parse result is ignored. An unrecognised role leaves role at the
                        // enum's default value, which is not necessarily Any.
                        Enum.TryParse((string)args["role"] ?? "Any", out Loot.ItemRole role);
                        ItemDrop.ItemData item = Loot.LootRoller.CreateGear(
                            (int?)args["tier"] ?? 1,
                            (Loot.Rarity)((int?)args["rarity"] ?? 3), role);
                        if (item == null) throw new InvalidOperationException("could not roll an item");
                        // If the bags refuse the item the command throws, and the rolled item is
                        // simply dropped.
                        if (!Me.GetInventory().AddItem(item))
                            throw new InvalidOperationException(
                                "the bags are full (a spirit's bags are empty and closed, too): make room first");
                        Loot.Gems.TryRead(item, out string[] sockets);
                        result = new {
                            index     = Me.GetInventory().GetAllItems().IndexOf(item),
                            name      = Loot.ItemCodec.DisplayName(item),
                            sockets   = sockets.Length,
                            canTake   = Loot.Gems.IsSocketable(item),
                            budget    = Loot.Reforge.BudgetProblem(item),
                            role      = Loot.ItemRoles.RoleOf(item).ToString(),
                        };
                    } finally {
                        Loot.Gems.ForceOn = forced;
                    }
                    return true;
                }

                case "gems_discard":
                {   // throws the gem away entirely
                    var g = GemItem(args);
                    result = new { removed = Me.GetInventory().RemoveItem(g) };
                    return true;
                }

                case "gems_roll":
                {   // a distributional check: roll `n` items of a tier/rarity and count
                    // how many come out unsocketable against the budget rule
                    bool forced = Loot.Gems.ForceOn;
                    Loot.Gems.ForceOn = true;
                    try {
                        // The count is held between 1 and 20000. For example 0 becomes 1 and 50000
                        // becomes 20000.
                        int n = Mathf.Clamp((int?)args["n"] ?? 500, 1, 20000);
                        // There are four buckets for socket counts 0 to 3. Counts above 3 go into
                        // the last bucket and negative counts into the first.
                        var sockets = new int[4];
                        int bad = 0;
                        var samples = new List<object>();
                        for (int i = 0; i < n; i++) {
                            ItemDrop.ItemData it = Loot.LootRoller.CreateGear(
                                (int?)args["tier"] ?? 1, (Loot.Rarity)((int?)args["rarity"] ?? 3), Loot.ItemRole.Any);
                            // Rolls that return null are skipped but still count towards n, so the
                            // buckets can add up to less than n.
                            if (it == null) continue;
                            sockets[Mathf.Clamp(Loot.Gems.SocketCount(it), 0, 3)]++;
                            string why = Loot.Reforge.BudgetProblem(it);
                            // Every item failing the budget rule adds to bad, but only the first
                            // five are kept as samples.
                            if (why != null) { bad++; if (samples.Count < 5) samples.Add(new {
                                why, name = it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name,
                                role = Loot.ItemRoles.RoleOf(it).ToString(),
                                cd = it.m_customData.ToDictionary(kv => kv.Key, kv => kv.Value) }); }
                        }
                        result = new { n, sockets, bad, samples };
                    } finally {
                        Loot.Gems.ForceOn = forced;
                    }
                    return true;
                }

                case "gems_socket":
                    // The slot defaults to 0, and the id is passed through as given, which is null
                    // when the key is absent.
                    result = new { gem = Loot.Gems.DoSocket(Me, GemItem(args), (int?)args["slot"] ?? 0,
                                                            (string)args["id"]) };
                    return true;

                case "gems_extract":
                    result = new { gem = Loot.Gems.DoExtract(Me, GemItem(args), (int?)args["slot"] ?? 0) };
                    return true;

                case "gems_item_state":
                {   // the sockets state of a gear piece in the bags
                    var item = GemItem(args);
                    Loot.Gems.TryRead(item, out string[] sockets);
                    result = new {
                        sockets,
                        binding  = Loot.Binding.Get(item).ToString(),
                        boundTo  = Loot.Binding.BoundTo(item),
                        reforge  = Loot.Reforge.BudgetProblem(item),
                        limit    = Loot.Gems.MaxFor(item),
                        options  = Loot.Gems.StatOptions(item).Select(s => s.ToString()).ToArray(),
                        tooltip  = Loot.Gems.Tooltip(item),
                        gemStats = Loot.Gems.GemsOn(item).SelectMany(g => Loot.Gems.StatsOf(g, item))
                                            .GroupBy(k => k.Key)
                                            .ToDictionary(g => g.Key.ToString(), g => g.Sum(k => k.Value)),
                        // the gems in the bags that fit this item
                        targets  = Loot.Gems.FittingInBags(Me, item)
                                            .Select(kv => kv.Key.Id).ToArray() };
                    return true;
                }

                case "gems_forge":
                {   // put a socketed value straight on to an item's customData
                    // and report what the checks make of it
                    var item = GemItem(args);
                    // The raw string is written under the sockets key with no checks, and the item
                    // keeps it afterwards. A missing "sockets" argument stores null. Both checks
                    // below then read that value back.
                    item.m_customData["ValheimMMO.Sockets"] = (string)args["sockets"];
                    result = new {
                        refused = Loot.Reforge.BudgetProblem(item),
                        held    = Loot.Gems.Problem(item),
                    };
                    return true;
                }

                case "gems_craft":
                {   // one run of a gem-making recipe
                    // The first recipe whose result id matches is used. An unmatched id throws
                    // before any crafting happens.
                    var r = Loot.Gems.Recipes.FirstOrDefault(x => x.Result.Id == (string)args["id"])
                            ?? throw new ArgumentException("no such recipe");
                    // The counts before and after DoCraft show its effect. why is DoCraft's
                    // returned string, and can repeats the check after the craft has run.
                    int before = Loot.Gems.Have(Me, r.Result.Id);
                    string why = Loot.Gems.DoCraft(Me, r, false);
                    result = new { why, before, after = Loot.Gems.Have(Me, r.Result.Id),
                                   skill = r.Skill, can = Loot.Gems.CanCraft(Me, r, false) };
                    return true;
                }

                case "gems_stats":
                {   // every stat of the local player, by token, and the colours
                    // of the gems worn
                    Stats.StatCalculator.Invalidate();
                    var s = Stats.StatCalculator.Get(Me);
                    var tint = Loot.Gems.WornColours(Me, out int clean);
                    result = new {
                        stats   = Enum.GetValues(typeof(Stats.StatType)).Cast<Stats.StatType>()
                                      .ToDictionary(t => t.ToString(), t => s[t]),
                        tint, clean, status = Loot.Gems.WornSummary(Me) };
                    return true;
                }

                case "gems_drops":
                {   // how many gems a number of a source's kills yield, and how
                    // they grade: the kill-drop, run many times
                    bool forced = Loot.Gems.ForceOn;
                    Loot.Gems.ForceOn = true;
                    try {
                        // The number of runs is held between 1 and 100000.
                        int n = Mathf.Clamp((int?)args["n"] ?? 2000, 1, 100000);
                        int gems = 0, meta = 0;
                        // There are three grade slots, so this count relies on every non-meta gem
                        // having Grade 0, 1 or 2.
                        var byGrade = new int[3];
                        for (int i = 0; i < n; i++)
                            foreach (var it in Loot.Gems.KillDrops(
                                         (string)args["source"], (int?)args["tier"] ?? 1,
                                         (bool?)args["last"] ?? false)) {
                                // A drop without a prefab passes null to Find, and drops that
                                // match no gem are skipped. Meta gems are counted apart and left
                                // out of gems and byGrade.
                                var d = Loot.Gems.Find(it.m_dropPrefab != null ? it.m_dropPrefab.name : null);
                                if (d == null) continue;
                                if (d.IsMeta) { meta++; continue; }
                                gems++; byGrade[d.Grade]++;
                            }
                        result = new { n, gems, meta, byGrade };
                    } finally {
                        Loot.Gems.ForceOn = forced;
                    }
                    return true;
                }

                default:
                    // Returning false signals that the name is not a gem command.
                    return false;
            }
        }

        /// A ghost of the local player's: the one with the given zdo, else the
        /// nearest one.
        private static Building.GhostPiece GhostArg(JObject args)
        {
            // With a zdo given, only an exact id match counts, and otherwise it throws. Without
            // one, the nearest ghost wins. Both paths skip null ghosts and ghosts whose Zdo is
            // null.
            if (args["zdo"] != null)
            {
                ZDOID id = ParseZdo((string)args["zdo"]);
                return Building.GhostPiece.Mine
                           .FirstOrDefault(g => g != null && g.Zdo != null && g.Zdo.m_uid == id)
                       ?? throw new ArgumentException("not one of your ghosts here");
            }
            Vector3 me = Me.transform.position;
            return Building.GhostPiece.Mine
                       .Where(g => g != null && g.Zdo != null)
                       .OrderBy(g => Vector3.Distance(g.transform.position, me))
                       .FirstOrDefault()
                   ?? throw new ArgumentException("no ghost of yours here");
        }

        /// <summary>
        /// The text takes the form "UserID:ID".
        /// </summary>
        private static string IdText(ZDOID id) => $"{id.UserID}:{id.ID}";

        /// <summary>
        /// A point `distance` metres in front of the player (or at x / z when
        /// given), at ground level plus `height` (or at y when given), with a
        /// rotation facing back towards the player.
        /// </summary>
        private static Vector3 InFront(JObject args, out Quaternion rot)
        {
            var  me  = Me;
            Vector3 fwd = me.transform.forward;
            // Flattening the forward vector keeps the offset along the ground when the view points
            // up or down. A straight-vertical forward normalises to zero, which puts the point at
            // the player's own x and z.
            fwd.y = 0f;
            fwd.Normalize();

            Vector3 p = me.transform.position + fwd * ((float?)args["distance"] ?? 3f);
            // x and z are read together, so an x given without a z fails when z is cast.
            if (args["x"] != null) { p.x = (float)args["x"]; p.z = (float)args["z"]; }
            // An explicit y replaces both the ground height and the height offset. Otherwise the
            // ground height is sampled at the final x and z.
            p.y = args["y"] != null
                ? (float)args["y"]
                : ZoneSystem.instance.GetGroundHeight(p) + ((float?)args["height"] ?? 0f);

            // The rotation always faces against the player's flattened forward, even when x and z
            // override the position.
            rot = Quaternion.LookRotation(-fwd);
            return p;
        }
    }
}
