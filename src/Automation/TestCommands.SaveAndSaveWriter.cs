/*
 * Test-automation commands for items, the spread world save and the character store. GearAt,
 * Counts and DescribeGear read Me's inventory and turn an item's loot, reforge, binding and
 * durability state into a plain object for the caller. TryHandleSave and TryHandleSaveWriter each
 * take a command name and return false for names they don't know, so the caller can try another
 * handler. Save probes are persistent ZDOs carrying a tag, an index and a value. The usual order
 * is save_probe create, mutate or churn, then expect to write a JSON snapshot, then a save or kill
 * and restart, then verify to compare the live probes against that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Loot;
using ValheimMMO.Server;
using ValheimMMO.Stats;
using ValheimMMO.World;
using Object = UnityEngine.Object;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>The gear at an inventory position ("x,y"); refuses junk and
        /// stackables unless <paramref name="gearOnly"/> is off.</summary>
        private static ItemDrop.ItemData GearAt(JObject args, bool gearOnly = true)
        {
            // The position is matched as a string against Pos(i), so "x,y" must use exactly the
            // same format; a missing pos throws at once.
            var pos = (string)args["pos"] ?? throw new ArgumentException("pos missing (\"x,y\")");
            // The first item at that position is returned, and an empty slot throws.
            var at = Me.GetInventory().GetAllItems().FirstOrDefault(i => Pos(i) == pos)
                     ?? throw new ArgumentException($"nothing at {pos}");
            // With gearOnly false, any item at the position is returned, including stackables.
            if (gearOnly && !Reforge.IsGear(at)) throw new ArgumentException($"{at.m_dropPrefab?.name} at {pos} has no rarity");
            return at;
        }

        /// <summary>
        /// Only stackable items that have a drop prefab are counted, summed by prefab name across
        /// stacks. For example, Wood stacks of 50 and 20 give Wood = 70. Gear with a max stack of 1
        /// never appears.
        /// </summary>
        private static Dictionary<string, int> Counts() =>
            Me.GetInventory().GetAllItems()
                .Where(i => i.m_dropPrefab != null && i.m_shared.m_maxStackSize > 1)
                .GroupBy(i => i.m_dropPrefab.name)
                .ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack));

        private static object DescribeGear(ItemDrop.ItemData i)
        {
            var stats = Reforge.StatsOn(i);

            // what the stats on the item cost in total, against the budget
            var power = stats.Sum(s => LootRoller.GetItemStat(i, s) * LootRoller.StatCost(s));
            // The budget is computed from Reforge.StatLevel, not from the item level reported
            // beside it; both values are rounded to two places only for display.
            return new
            {
                pos = Pos(i),
                prefab = i.m_dropPrefab != null ? i.m_dropPrefab.name : "",
                rarity = LootRoller.GetRarity(i).ToString(),
                quality = i.m_quality,
                tier = Reforge.Tier(i),
                level = LootRoller.ItemLevel(i),
                statLevel = Reforge.StatLevel(i),
                budget = Math.Round(LootRoller.Budget(Reforge.StatLevel(i), i), 2),
                power = Math.Round(power, 2),
                stats = stats.ToDictionary(s => s.ToString(), s => LootRoller.GetItemStat(i, s)),
                locked = Reforge.LockedStat(i)?.ToString(),
                role = ItemRoles.RoleOf(i).ToString(),
                profession = Reforge.ProfessionOf(i).ToString(),
                worn = Reforge.IsWorn(i),

                // bindings, so a probe can see them
                boundTo = Binding.BoundTo(i),
                boundKind = Binding.Get(i).ToString(),
                playerMade = i.m_crafterID != 0,

                // the endgame flag and the wear multiplier it implies
                endgame = Durability.IsEndgame(i),
                wear = Durability.WearMultiplier(i),

                // the server's own verdict on this item's stats against its
                // grade, so a test can read the same verdict
                budgetProblem = Reforge.BudgetProblem(i),

                // the reforge state — how many times it has been re-rolled, what
                // the next roll and a raise cost, and what each roll could still
                // turn a stat into
                rerollCount = (int)LootRoller.GetStat(i, "ValheimMMO.Rerolls"),
                rerollCost = new { gold = Reforge.RerollCost(i).Gold, items = Reforge.RerollCost(i).Items.ToDictionary(kv => kv.Key, kv => kv.Value) },
                raiseCost = new { gold = Reforge.RaiseCost(i).Gold, items = Reforge.RaiseCost(i).Items.ToDictionary(kv => kv.Key, kv => kv.Value) },
                rerollOutcomes = stats.ToDictionary(s => s.ToString(),
                    s => Reforge.RerollOutcomes(i, s).ToDictionary(o => o.Key.ToString(), o => o.Value)),

                // what this item breaks down into, and the gates the client's
                // menu reads
                salvageYield = Reforge.SalvageYield(i, null).ToDictionary(kv => kv.Key, kv => kv.Value),
                canSalvage = Reforge.CanSalvage(Me, i),
                canRaise = Reforge.CanRaise(Me, i),

                durability = Durability.Describe(i),
            };
        }

        /// <summary>
        /// Save-subsystem commands (control / measure the spread save).
        /// Returns true when handled; sets <paramref name="result"/> when the
        /// command wants to answer.
        /// </summary>
        private static bool TryHandleSave(string cmd, JObject args, out object result)
        {
            // An out parameter must be set on every path, including the unhandled one that returns
            // false.
            result = null;
            switch (cmd)
            {
                case "save_status":
                    result = SpreadSave.Status();
                    return true;

                case "save_set":
                    // Each knob changes only when its key is present, and a present value of the
                    // wrong type throws from the cast. The answer is the status after the changes.
                    if (args["spread"] != null) SpreadSave.Enabled.Value = (bool)args["spread"];
                    if (args["perFrame"] != null) SpreadSave.PerFrame.Value = (int)args["perFrame"];
                    if (args["receivedFix"] != null) SaveReceivedChanges.Enabled.Value = (bool)args["receivedFix"];
                    result = SpreadSave.Status();
                    return true;

                case "save_now":
                    // a save of the shared world; sync blocks until the file is
                    // written; verify flags the next save for checking.
                    if (ZNet.instance == null || !ZNet.instance.IsServer())
                        throw new InvalidOperationException("server only");
                    // A missing or false verify leaves SpreadSave.VerifyNext as it was; only true
                    // sets it.
                    if ((bool?)args["verify"] == true) SpreadSave.VerifyNext = true;
                    // The first argument is the sync flag taken from args, and a missing sync
                    // counts as false.
                    ZNet.instance.Save((bool?)args["sync"] == true, false, false);
                    result = SpreadSave.Status();
                    return true;

                case "save_probe":
                    result = SaveProbe(args);
                    return true;
            }

            // False tells the caller this handler didn't recognise cmd.
            return false;
        }

        private static object SaveProbe(JObject args)
        {
            // Without an op the probe command only counts. The tag defaults to "t" and keeps
            // separate sets of probes apart.
            var op = (string)args["op"] ?? "count";
            var tag = (string)args["tag"] ?? "t";
            var zm = ZDOMan.instance ?? throw new InvalidOperationException("no world");
            switch (op)
            {
                case "create":
                    // The count defaults to 50 and is clamped to 1..100000, so n=0 makes one probe
                    // and n=200000 makes 100000.
                    var n = Mathf.Clamp((int?)args["n"] ?? 50, 1, 100000);
                    // The centre is Player.m_localPlayer's position, or the origin when there is
                    // none; x and z in args override it.
                    var center = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
                    var cx = (float?)args["x"] ?? center.x;
                    var cz = (float?)args["z"] ?? center.z;
                    var radius = (float?)args["radius"] ?? 200f;
                    var hash = StringExtensionMethods.GetStableHashCode((string)args["prefab"] ?? "BlueberryBush");
                    for (var i = 0; i < n; i++)
                    {
                        // a scattered field around the point
                        var x = cx + (float)(SaveRng.NextDouble() * 2 - 1) * radius;
                        // Each axis is drawn uniformly in [c−r, c+r), so the field is a square,
                        // not a circle. For example, radius 200 around x=1000 spans 800 to 1200.
                        var z = cz + (float)(SaveRng.NextDouble() * 2 - 1) * radius;
                        // Indexes run from 0 to n−1 on every create, so a second create under the
                        // same tag repeats indexes that verify will report as duplicates.
                        MakeProbe(zm, hash, tag, i, new Vector3(x, ProbeGround(x, z), z));
                    }
                    // The total covers every probe with this tag, including ones from earlier
                    // calls.
                    return new { probes = n, total = Probes(tag).Count };

                case "mutate":
                    {
                        int changed = 0, moved = 0, destroyed = 0, added = 0;
                        // change, move and destroy are probabilities that share one draw per
                        // probe. By default every owned probe is changed and none is moved or
                        // destroyed.
                        var change = (double?)args["change"] ?? 1.0;
                        var move = (double?)args["move"] ?? 0.0;
                        var destroy = (double?)args["destroy"] ?? 0.0;
                        var moveBy = (float?)args["moveBy"] ?? 70f;
                        foreach (var z in Probes(tag))
                        {
                            // Probes this peer doesn't own are skipped entirely and appear in no
                            // counter.
                            if (!z.IsOwner()) continue;
                            // One draw splits [0,1) in order: destroy, then move, then change.
                            // With destroy 0.1, move 0.2 and change 0.5: p<0.1 destroys, 0.1–0.3
                            // moves, 0.3–0.8 changes and the rest is left alone.
                            var p = SaveRng.NextDouble();
                            if (p < destroy)
                            {
                                zm.DestroyZDO(z);
                                destroyed++;
                            }
                            else if (p < destroy + move)
                            {
                                MoveProbe(z, moveBy);
                                moved++;
                            }
                            else if (p < destroy + move + change)
                            {
                                // A missing value reads as 0, so the first change stores 1.
                                z.Set(ValueKey, z.GetInt(ValueKey, 0) + 1);
                                changed++;
                            }
                        }
                        var add = (int?)args["add"] ?? 0;
                        // The probes are re-read after the destroys, so the prefab and anchor come
                        // from a surviving probe, or fall back to BlueberryBush at the player or
                        // the origin.
                        var live = Probes(tag);
                        var addHash = live.Count > 0 ? live[0].GetPrefab() : StringExtensionMethods.GetStableHashCode("BlueberryBush");
                        var anchor = live.Count > 0 ? live[0].GetPosition()
                                  : Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
                        // The grid is 20 wide: i=25 lands at offset (5, 0, 1). Indexes come from
                        // _nextProbeIndex rather than restarting at 0.
                        for (var i = 0; i < add; i++)
                        {
                            // a small grid, 1 m apart
                            MakeProbe(zm, addHash, tag, _nextProbeIndex++, anchor + new Vector3(i % 20, 0, i / 20));
                            added++;
                        }
                        return new { changed, moved, destroyed, added };
                    }

                case "churn":
                    {
                        // while a spread save runs: some changes, moves, creations,
                        // destructions per frame, on random probes; the hook runs
                        // only inside a spread save (SpreadSave.ChurnHook)
                        if ((bool?)args["on"] == false) { SpreadSave.ChurnHook = null; return new { active = false }; }
                        // on:false clears the hook and returns before this point. Otherwise
                        // perFrame defaults to 20 and is clamped to 1..5000.
                        var perFrame = Mathf.Clamp((int?)args["perFrame"] ?? 20, 1, 5000);
                        // The id list is captured once and lives in the closure: it shrinks as
                        // probes vanish and grows as the hook creates them.
                        var ids = Probes(tag).Select(z => z.m_uid).ToList();
                        var frames = 0;
                        var ops = 0;
                        // Assigning the hook replaces any earlier churn, so only the latest setup
                        // runs.
                        SpreadSave.ChurnHook = () =>
                        {
                            frames++;
                            // The loop ends early once the list empties, so a frame may do fewer
                            // than perFrame operations.
                            for (var k = 0; k < perFrame && ids.Count > 0; k++)
                            {
                                var idx = SaveRng.Next(ids.Count);
                                var z = zm.GetZDO(ids[idx]);
                                // Ids that no longer resolve, or that this peer doesn't own, are
                                // dropped so they aren't drawn again; they don't count as ops.
                                if (z == null || !z.IsOwner()) { ids.RemoveAt(idx); continue; }
                                ops++;
                                // Next(10) yields 0–9, which gives 1 in 10 destroy, 2 in 10 move,
                                // 1 in 10 create, 1 in 10 rename and 5 in 10 mutate.
                                switch (SaveRng.Next(10))
                                {
                                    case 0: // destroy
                                    {
                                        // The uid is copied before DestroyZDO so it can still be
                                        // passed on afterwards.
                                        var uid = z.m_uid;
                                        zm.DestroyZDO(z);
                                        HandleDestroyedZdo.Invoke(zm, new object[] { uid });
                                        ids.RemoveAt(idx);
                                        break;
                                    }
                                    case 1: case 2: // move, 2 of 10
                                        // The distance ranges from 70 to 669 m.
                                        MoveProbe(z, 70f + SaveRng.Next(600));
                                        break;
                                    case 3: // create
                                        // The new probe shares the source's prefab, sits 3 m off
                                        // on x and z, and takes a fresh index. Its id joins the
                                        // list, so it can be churned in later frames.
                                        ids.Add(MakeProbe(zm, z.GetPrefab(), tag, _nextProbeIndex++,
                                            z.GetPosition() + new Vector3(3f, 0, 3f)).m_uid);
                                        break;
                                    case 4: // attach new data under a new name
                                        // With ValueKey removed, Row reports HasV false for this
                                        // probe, which verify counts as a wrong value unless the
                                        // expectation matches.
                                        z.RemoveInt(ValueKey);
                                        z.Set("mmo_savetest_r", SaveRng.Next());
                                        break;
                                    default: // mutate
                                        z.Set(ValueKey, z.GetInt(ValueKey, 0) + 1);
                                        break;
                                }
                            }
                        };
                        // probes is the size of the id list at the moment the hook is installed.
                        return new { active = true, probes = ids.Count,
                            note = "runs only while a spread copy runs (save_now)", frames, ops };
                    }

                case "expect":
                    {
                        // Rows are sorted by index and overwrite any earlier file for this tag.
                        var rows = Probes(tag).Select(Row).OrderBy(r => r.I).ToList();
                        File.WriteAllText(ProbeFile(tag), JsonConvert.SerializeObject(rows));
                        return new { written = rows.Count, file = ProbeFile(tag) };
                    }

                case "verify":
                    {
                        // verify needs a file from expect for the same tag.
                        if (!File.Exists(ProbeFile(tag))) throw new InvalidOperationException("no expectation written for " + tag);
                        var expect = JsonConvert.DeserializeObject<List<ProbeRow>>(File.ReadAllText(ProbeFile(tag)));
                        var live = Probes(tag).Select(Row).ToList();
                        // want keeps one row per index, while have keeps every live copy so
                        // duplicates show up.
                        var want = expect.GroupBy(r => r.I).ToDictionary(g => g.Key, g => g.First());
                        var have = live.GroupBy(r => r.I).ToDictionary(g => g.Key, g => g.ToList());
                        int missing = 0, extra = 0, dupes = 0, wrongValue = 0, wrongPos = 0;
                        var problems = new List<string>();
                        foreach (var kv in want)
                        {
                            // A missing index skips the remaining checks. Problem texts stop at 10
                            // in total, but every counter keeps counting.
                            if (!have.TryGetValue(kv.Key, out var copies)) { missing++; if (problems.Count < 10) problems.Add($"#{kv.Key} missing"); continue; }
                            if (copies.Count > 1) { dupes++; if (problems.Count < 10) problems.Add($"#{kv.Key} x{copies.Count}"); }
                            // The value check uses the first copy and compares both the value and
                            // whether it exists.
                            if (copies[0].V != kv.Value.V || copies[0].HasV != kv.Value.HasV) { wrongValue++; if (problems.Count < 10) problems.Add($"#{kv.Key} value {copies[0].V} want {kv.Value.V}"); }
                            // x and z may differ by up to 0.05; y is not compared, since probes
                            // are re-grounded.
                            if (Math.Abs(copies[0].X - kv.Value.X) > 0.05f || Math.Abs(copies[0].Z - kv.Value.Z) > 0.05f) { wrongPos++; if (problems.Count < 10) problems.Add($"#{kv.Key} at {copies[0].X:0.0},{copies[0].Z:0.0} want {kv.Value.X:0.0},{kv.Value.Z:0.0}"); }
                        }
                        // Live indexes absent from the expectation are counted as extra.
                        foreach (var kv in have)
                            if (!want.ContainsKey(kv.Key)) { extra++; if (problems.Count < 10) problems.Add($"#{kv.Key} extra"); }
                        // ok is true only when all five counters are zero.
                        return new
                        {
                            ok = missing + extra + dupes + wrongValue + wrongPos == 0,
                            expected = expect.Count, found = live.Count,
                            missing, extra, duplicates = dupes, wrongValue, wrongPos, problems
                        };
                    }

                case "dirty":
                    {
                        // which probes sit in save-dirty chunks right now — a direct
                        // read of the private ZDOMan.m_dirtyChunks array
                        var chunks = HarmonyLib.AccessTools.FieldRefAccess<ZDOMan, HashSet<ZoneSystem.ChunkIndex>[]>("m_dirtyChunks")(zm);
                        // Both sets in m_dirtyChunks are checked, and a probe counts as dirty if
                        // its chunk is in either one.
                        int withZdos = 0, dirty = 0;
                        foreach (var z in Probes(tag))
                        {
                            withZdos++;
                            // The chunk is derived from the probe's sector index, the same key the
                            // dirty sets are checked against.
                            var chunk = ZoneSystem.GetZonesChunk(z.GetSectorIndex());
                            if (chunks[0].Contains(chunk) || chunks[1].Contains(chunk)) dirty++;
                        }
                        return new { probes = withZdos, inDirtyChunks = dirty,
                            fix = SaveReceivedChanges.Enabled.Value, marked = SaveReceivedChanges.Marked };
                    }

                case "count":
                    return new { total = Probes(tag).Count };

                case "kill":
                    {
                        // without a save (a test crash): terminate the process at
                        // once. Dedicated servers only.
                        if (ZNet.instance == null || !ZNet.instance.IsDedicated())
                            throw new InvalidOperationException("dedicated server only");
                        // The warning is logged before Kill so the log shows why the process
                        // ended.
                        Plugin.Log.LogWarning("save_probe kill: ending the process without a save (test)");
                        System.Diagnostics.Process.GetCurrentProcess().Kill();
                        return new { killed = true };
                    }
            }
            // An unrecognised op throws with the list of valid ones.
            throw new ArgumentException("op: create, mutate, churn, expect, verify, dirty, count, kill");
        }

        private static ProbeRow Row(ZDO z)
        {
            var p = z.GetPosition();
            // The value is read through ZDOExtraData by the hash of ValueKey, so a removed value
            // shows up as HasV false rather than as a default.
            bool has = ZDOExtraData.GetInt(z.m_uid, StringExtensionMethods.GetStableHashCode(ValueKey), out var v);
            // A probe without an index reads as index 0.
            return new ProbeRow { I = z.GetInt(IndexKey, 0), V = v, HasV = has, X = p.x, Y = p.y, Z = p.z, P = z.GetPrefab() };
        }

        /// <summary>
        /// The tag becomes part of the file name under the BepInEx config folder.
        /// </summary>
        private static string ProbeFile(string tag) => Path.Combine(Paths.ConfigPath, "ValheimMMO", "savetest_" + tag + ".json");

        /// <summary>
        /// With no WorldGenerator instance, probes sit at a fixed height of 30.
        /// </summary>
        private static float ProbeGround(float x, float z) => WorldGenerator.instance == null ? 30f : WorldGenerator.instance.GetHeight(x, z);

        private static ZDO MakeProbe(ZDOMan zm, int hash, string tag, int index, Vector3 at)
        {
            var z = zm.CreateNewZDO(at, hash);
            // Persistent marks the probe so that saves include it, which the expect/verify cycle
            // depends on.
            z.Persistent = true;
            z.SetPrefab(hash);
            z.Set(TagKey, tag);
            z.Set(IndexKey, index);
            // Every probe starts with a value of 0, which mutate and churn then increment.
            z.Set(ValueKey, 0);
            return z;
        }

        // move a probe by a random heading
        private static void MoveProbe(ZDO z, float by)
        {
            var p = z.GetPosition();
            // The heading is uniform over 0–2π and the distance is always exactly by. For example,
            // by=70 at π/2 moves z by +70 and x by about 0.
            var a = (float)(SaveRng.NextDouble() * Math.PI * 2);
            var x = p.x + Mathf.Cos(a) * by;
            var zz = p.z + Mathf.Sin(a) * by;
            // The height is re-read from the ground at the new spot.
            z.SetPosition(new Vector3(x, ProbeGround(x, zz), zz));
        }

        private static List<ZDO> Probes(string tag)
        {
            // Each call scans every object in ZDOMan's private m_objectsByID through reflection,
            // so its cost grows with the world. Most ops call this more than once.
            var byId = (Dictionary<ZDOID, ZDO>)AccessTools.Field(typeof(ZDOMan), "m_objectsByID").GetValue(ZDOMan.instance);
            var key = StringExtensionMethods.GetStableHashCode(TagKey);
            var probes = new List<ZDO>();
            // A probe is any object whose TagKey string equals the tag; objects without that
            // string are skipped.
            foreach (var z in byId.Values)
                if (ZDOExtraData.GetString(z.m_uid, key, out var t) && t == tag)
                    probes.Add(z);
            return probes;
        }

        /// <summary>
        /// The save-writer commands: the store's test knobs (a held write slot,
        /// a forced-failing store, the async switch), the flushes, a by-name
        /// read of what the store holds, a transfer read, and a client quick save.
        /// </summary>
        private static bool TryHandleSaveWriter(string cmd, JObject args, out object result)
        {
            // result stays null for commands this handler doesn't know.
            result = null;
            switch (cmd)
            {
                // async changes only when the key is present and CharacterServer.AsyncSaves
                // exists.
                case "char_store":
                    if (args["async"] != null && CharacterServer.AsyncSaves != null)
                        CharacterServer.AsyncSaves.Value = (bool)args["async"];
                    // Absent knobs are passed as nulls, and they are applied before flush is
                    // checked, so a bad flush value still leaves them changed.
                    CharacterServer.StoreTest((bool?)args["hold"], (int?)args["delayMs"], (int?)args["failNext"]);
                    var flush = (string)args["flush"];
                    bool? flushed = null;
                    // flushed is set only for "all" and "shutdown"; "world" and no flush leave it
                    // null in the answer.
                    if (flush == "all") flushed = CharacterServer.FlushAllSaves();
                    else if (flush == "shutdown") flushed = CharacterServer.FlushSaves("a test (as at a shutdown)", false);
                    else if (flush == "world") CharacterServer.HurrySaves();
                    else if (!string.IsNullOrEmpty(flush))
                        throw new ArgumentException("flush: all, shutdown or world");
                    result = new { state = CharacterServer.StoreState(), flushed };
                    return true;

                case "char_store_peek":
                    // The name is passed as given, including null when it is absent.
                    result = CharacterServer.PeekStored((string)args["name"]);
                    return true;

                case "char_store_export":
                    {
                        // a transfer read: the record taken for transfer, its
                        // gold, level and map size, and what the store still holds
                        var name = (string)args["name"];
                        // taken is null when nothing was exported, and the later fields fall back
                        // accordingly.
                        var taken = CharacterServer.ExportForTransfer(name, out var record);
                        var playerBytes = taken?.PlayerData;
                        // Without player data there is no summary, so gold reads −1 and level
                        // reads 0.
                        var summary = playerBytes != null ? SaveSummary.Inspect(taken.PlayerData) : null;
                        // stored is read after the export, so it shows what the store holds once
                        // the record has been taken.
                        result = new
                        {
                            taken = taken != null,
                            gold = summary != null ? summary.Gold : -1,
                            level = summary != null ? summary.Level : 0,
                            mapBytes = taken?.MapData?.Length ?? 0,
                            stored = CharacterServer.PeekStored(name)
                        };
                        return true;
                    }

                case "char_quicksave":
                    // MarkChanged runs before QuickSave, and the answer reports saved true
                    // whatever the save did.
                    CharacterClient.MarkChanged();
                    CharacterClient.QuickSave();
                    result = new { saved = true };
                    return true;
            }

            // False lets the caller try other handlers for cmd.
            return false;
        }
    }
}
