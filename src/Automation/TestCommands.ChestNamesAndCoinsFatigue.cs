/*
 * Routes test automation commands by name to handlers for chest naming, creature coin tables, the
 * economy governor, spawner fatigue and movement checks. Each handler takes a command string and a
 * JSON argument object. For a name it does not own, it returns false with a null result, so a
 * caller can try the next handler; otherwise it returns true with an anonymous result object built
 * from the calls it made. Missing arguments mostly fall back to fixed defaults through nullable
 * casts with ??, while a few required fields use non-nullable casts that fail when absent. Some
 * commands change static state in SpawnerFatigue, EconomyGovernor, AntiCheat or the scene, while
 * others only read or compute values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.InventoryExt;
using ValheimMMO.Progression;
using ValheimMMO.Server;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Handles the chest-name commands: status, settings, name cleaning, placing a chest,
        /// renaming by RPC, reading a chest back and writing a name directly. Any other name leaves
        /// result null and returns false.
        /// </summary>
        static bool TryHandleChestNames(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "chestname_status":
                    result = new
                    {
                        on = ChestNames.On,
                        renamed = ChestNames.Renamed,
                        refused = ChestNames.Refused,
                        reverted = ChestNames.Reverted
                    };
                    return true;

                // The cast to bool is non-nullable, so a missing or null "on" fails instead of
                // defaulting. The result reads ChestNames.On after the write rather than echoing
                // the argument.
                case "chestname_set":
                    ChestNames.ServerOn.Value = (bool)args["on"];
                    result = new { on = ChestNames.On };
                    return true;

                case "chestname_clean":
                {
                    // A missing raw is treated as an empty string and max defaults to 24. The
                    // cleaned name, not the raw input, is then checked against the list (empty
                    // when absent), so blocked reflects the text Clean kept.
                    var name = ChestNames.Clean((string)args["raw"] ?? "", (int?)args["max"] ?? 24);
                    result = new
                    {
                        name,
                        blocked = ChestNames.Blocked(name, (string)args["list"] ?? "")
                    };
                    return true;
                }
                case "chestname_place":
                {
                    // Placement only runs on the server instance; a client or a missing network
                    // instance gets an exception before anything is spawned.
                    if (ZNet.instance == null || !ZNet.instance.IsServer())
                    {
                        throw new InvalidOperationException("server only");
                    }

                    // The prefab defaults to the wooden chest, and an unknown name throws before
                    // instantiation.
                    var prefab = (string)args["prefab"] ?? "piece_chest_wood";
                    var template = ZNetScene.instance.GetPrefab(prefab) ?? throw new ArgumentException("no such chest prefab");
                    // x and z use non-nullable float casts, so both are required. y starts at 0
                    // and is replaced by the ground height at that x,z before the chest is
                    // created.
                    var pos = new Vector3((float)args["x"], 0f, (float)args["z"]);
                    pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                    var obj = UnityEngine.Object.Instantiate(template, pos, Quaternion.identity);
                    var nview = obj.GetComponent<ZNetView>();
                    var zdo = nview.GetZDO();
                    // A creator of 0 or a missing creator skips SetCreator. The result reads
                    // s_creator back from the ZDO, defaulting to 0, so the caller sees the stored
                    // value rather than the argument.
                    var creator = (long?)args["creator"] ?? 0L;
                    if (creator != 0L)
                    {
                        obj.GetComponent<Piece>()?.SetCreator(creator, Splatform.PlatformUserID.None);
                    }

                    // The position is rounded to whole units so results compare easily; the uid
                    // string identifies the chest for the later rename, get and forge commands.
                    result = new
                    {
                        uid = zdo.m_uid.ToString(),
                        at = new[] { Mathf.Round(pos.x), Mathf.Round(pos.y), Mathf.Round(pos.z) },
                        creator = zdo.GetLong(ZDOVars.s_creator, 0L)
                    };
                    return true;
                }
                case "chestname_rename":
                {
                    // ChestZdoId runs before the connection check, so a bad id argument fails
                    // first.
                    var id = ChestZdoId(args);
                    if (ZRoutedRpc.instance == null)
                    {
                        throw new InvalidOperationException("not connected");
                    }

                    // The rename goes out as a routed RPC carrying the id and the name, which is
                    // empty when missing. Nothing is awaited, so sent only means the call was
                    // issued; its effect has to be read later, for example with chestname_get.
                    ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_ChestRename", new object[] { id, (string)args["name"] ?? "" });
                    result = new { sent = true };
                    return true;
                }
                case "chestname_get":
                {
                    var id = ChestZdoId(args);
                    // The ZDO may be absent locally. The instance lookup is skipped then and when
                    // no scene exists, and the Container is searched among children of the found
                    // instance.
                    var zdo = ZDOMan.instance.GetZDO(id);
                    var nview = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                    var con = nview != null ? nview.GetComponentInChildren<Container>() : null;
                    // Each field falls back to null, false or 0 when its source is missing, except
                    // name, which passes the possibly null zdo straight to NameOf.
                    result = new
                    {
                        found = zdo != null,
                        name = ChestNames.NameOf(zdo),
                        owner = zdo != null ? zdo.GetOwner() : 0L,
                        hoverText = con != null ? con.GetHoverText() : null,
                        hoverName = con != null ? con.GetHoverName() : null
                    };
                    return true;
                }
                case "chestname_forge":
                {
                    // Writes a name directly into the ZDO under ChestNames.KeyHash, without the
                    // rename RPC, after taking ownership for this session. The name and owner are
                    // then read back from the ZDO. An id with no local ZDO throws.
                    var id = ChestZdoId(args);
                    var zdo = ZDOMan.instance.GetZDO(id) ?? throw new ArgumentException("no such object here");
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    zdo.Set(ChestNames.KeyHash, (string)args["name"] ?? "");
                    result = new
                    {
                        name = ChestNames.NameOf(zdo),
                        owner = zdo.GetOwner()
                    };
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Puts the table entry for a prefab beside the kill factor, the kill drop chance and the
        /// governor's three current effective multipliers, so one call shows both the raw entry and
        /// the values derived from it.
        /// </summary>
        static object EffectiveView(string prefab)
        {
            var e = CreatureCoins.Lookup(prefab);
            return new
            {
                prefab,
                factor = e.Factor,
                chance = e.Chance,
                value = e.Value,
                copper = e.Copper,
                killFactor = CreatureCoins.KillFactor(prefab),
                killChance = CreatureCoins.DropChance(prefab),
                repairMult = EconomyGovernor.EffectiveRepairMult,
                cutPercent = EconomyGovernor.EffectiveCutPercent,
                dropMult = EconomyGovernor.EffectiveDropMult
            };
        }

        /// <summary>
        /// Handles coin, governor, fatigue and movement commands: true with a result for a known
        /// name, false with a null result otherwise.
        /// </summary>
        static bool TryHandleCoinsFatigue(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                // Cases without braces share one scope for their locals, which is why each case
                // below uses distinct variable names. Here the caller's JSON is parsed with the
                // default flag passed through, notes collects Parse's messages, and only the
                // creature keys are returned.
                case "coins_parse":
                    var notes = new List<string>();
                    var db = CreatureCoins.Parse((string)args["json"], (bool?)args["default"] ?? false, notes);
                    result = new
                    {
                        notes,
                        keys = db.Creatures.Keys.ToArray()
                    };
                    return true;

                case "coins_base":
                    var baseNotes = new List<string>();
                    // Reads creature_coins.json from the folder holding the plugin assembly and
                    // parses it with the default flag set. It reports the wildcard entry, the
                    // parsed creature count and the count in the CreatureCoins.Base table, so a
                    // test can compare the file on disk with the table already in memory.
                    var baseDb = CreatureCoins.Parse(DataFiles.Text(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "creature_coins.json")), true, baseNotes);
                    result = new
                    {
                        notes = baseNotes,
                        wildcard = EffectiveOf(baseDb, "*"),
                        creatures = baseDb.Creatures.Count,
                        embedded = CreatureCoins.Base.Creatures.Count
                    };
                    return true;

                case "coins_lookup":
                    // An absent prefab looks up the wildcard key "*".
                    result = EffectiveView((string)args["prefab"] ?? "*");
                    return true;

                case "coins_kill_stats":
                    // Builds a synthetic kill that is neither summoned nor a boss and sums
                    // Gold.KillReward over n trials. Defaults are Greydwarf, level 20, 4000 trials
                    // and rank 0.
                    var kcPrefab = (string)args["prefab"] ?? "Greydwarf";
                    var kcLevel = (int?)args["level"] ?? 20;
                    var kcN = (int?)args["n"] ?? 4000;
                    var kc = new KillInfo
                    {
                        Prefab = kcPrefab,
                        Name = kcPrefab,
                        Level = kcLevel,
                        Rank = (int?)args["rank"] ?? 0,
                        Summoned = false,
                        Boss = false
                    };
                    // The total is a double, so the division below is done in double: 4000 trials
                    // summing to 120000 gives avg 30. An n of 0 gives NaN rather than an
                    // exception, and a negative n skips the loop.
                    double kcTotal = 0d;
                    for (var i = 0; i < kcN; i++)
                    {
                        kcTotal += Gold.KillReward(kc);
                    }

                    // avg is reported beside Economy.KillAverage for the same level and the
                    // prefab's kill factor, so the sampled mean can be checked against the
                    // expected pool.
                    result = new
                    {
                        avg = kcTotal / kcN,
                        pool = Economy.KillAverage(kcLevel),
                        n = kcN,
                        factor = CreatureCoins.KillFactor(kcPrefab)
                    };
                    return true;

                case "coins_worth":
                    // The material defaults to Wood. If ObjectDB is missing or the item is
                    // unknown, WorthOf is still called with null and found reports false.
                    var worthMat = ObjectDB.instance?.GetItemPrefab((string)args["material"] ?? "Wood");
                    var worthEf = CreatureCoins.Lookup((string)args["prefab"] ?? "*");
                    var worth = CreatureCoins.WorthOf(worthMat, (int?)args["amount"] ?? 1, worthEf);
                    result = new
                    {
                        copper = worth,
                        found = worthMat != null
                    };
                    return true;

                case "coins_admin":
                    var adminCmd = (string)args["cmd"];
                    // A value for args that is not a JSON object is replaced by an empty object
                    // through the as cast, so RunForTest always receives an object.
                    var adminArgs = args["args"] as JObject ?? new JObject();
                    result = AdminApi.RunForTest(adminCmd, adminArgs);
                    return true;

                case "coins_payload":
                    result = new
                    {
                        json = CreatureCoins.PayloadJson(),
                        repairMult = EconomyGovernor.EffectiveRepairMult,
                        cutPercent = EconomyGovernor.EffectiveCutPercent
                    };
                    return true;

                case "coins_note":
                    // peer defaults to -9 and copper to 1. Anonymous object members are evaluated
                    // in order, so ceiling and note are read after NoteGold has run.
                    var noter = (long?)args["peer"] ?? -9L;
                    var noteAmt = (long?)args["copper"] ?? 1L;
                    var notePrefab = (string)args["prefab"] ?? "";
                    result = new
                    {
                        changed = CreatureCoins.NoteGold(noter, noteAmt, notePrefab),
                        ceiling = CreatureCoins.NoteCeiling(notePrefab),
                        note = CreatureCoins.LastCoinNote
                    };
                    return true;

                case "coins_pay":
                {
                    // The balance is read before and after Pay, so the difference shows what Pay
                    // changed. LastFactor is read afterwards as well.
                    var before = Gold.Get(Me);
                    var payAmt = (long?)args["copper"] ?? 10L;
                    CreatureCoins.Pay(payAmt, (string)args["prefab"] ?? "Greydwarf", false);
                    result = new
                    {
                        before,
                        after = Gold.Get(Me),
                        factor = SpawnerFatigue.LastFactor
                    };
                    return true;
                }
                case "gov_assess":
                    // A missing samples array becomes empty. Each sample's missing fields default
                    // to name x, level 10, wallet, earned and spent of 0, and 3600 seconds, while
                    // inflation stays nullable and is passed on unchanged.
                    var assess = EconomyGovernor.Assess(((JArray)args["samples"] ?? new JArray()).Select(t => new EconomyGovernor.Sample
                    {
                        Name = (string)t["name"] ?? "x",
                        Level = (int?)t["level"] ?? 10,
                        Wallet = (long?)t["wallet"] ?? 0L,
                        Earned = (long?)t["earned"] ?? 0L,
                        Spent = (long?)t["spent"] ?? 0L,
                        Seconds = (long?)t["seconds"] ?? 3600L
                    }).ToList(), (double?)args["inflation"]);
                    result = new
                    {
                        active = assess.Active,
                        held = assess.Held,
                        inflation = assess.Inflation,
                        walletRatio = assess.WalletRatio,
                        sinkRatio = assess.SinkRatio,
                        walletPressure = assess.WalletPressure,
                        sinkPressure = assess.SinkPressure,
                        score = assess.Score,
                        bands = assess.Bands
                    };
                    return true;

                case "gov_step":
                    // Current and base levers both default to repair 1 and cut 5, and Next is
                    // asked for one step with no wallet value.
                    var govCurrent = new EconomyGovernor.Levers
                    {
                        Repair = (float?)args["repair"] ?? 1f,
                        Cut = (int?)args["cut"] ?? 5
                    };
                    var govBase = new EconomyGovernor.Levers
                    {
                        Repair = (float?)args["baseRepair"] ?? 1f,
                        Cut = (int?)args["baseCut"] ?? 5
                    };
                    var govInflation = (double?)args["inflation"];
                    // active defaults to 100, so the later cast to int cannot meet a null.
                    int? govActive = (int?)args["active"] ?? 100;
                    var govNext = EconomyGovernor.Next(govCurrent, govBase, govInflation, (int)govActive, null);
                    result = new
                    {
                        repair = govNext.Repair,
                        cut = govNext.Cut
                    };
                    return true;

                case "gov_drop_step":
                    // Only the drop lever varies: repair and cut are fixed at 1 and 5 in both the
                    // current and base levers, the current drop and direction come from args, and
                    // the base drop is 1.
                    var dropCurrent = new EconomyGovernor.Levers
                    {
                        Repair = 1f,
                        Cut = 5,
                        Drop = (float?)args["drop"] ?? 1f,
                        DropDir = (int?)args["dir"] ?? 0
                    };
                    var dropBase = new EconomyGovernor.Levers
                    {
                        Repair = 1f,
                        Cut = 5,
                        Drop = 1f
                    };
                    var dropInflation = (double?)args["inflation"];
                    int? dropActive = (int?)args["active"] ?? 100;
                    // Unlike gov_step, the wallet argument is passed to Next. The band minimum,
                    // maximum and step are returned with the result so a test can check the new
                    // drop against them.
                    var dropStep = EconomyGovernor.Next(dropCurrent, dropBase, dropInflation, (int)dropActive, (double?)args["wallet"]);
                    result = new
                    {
                        drop = dropStep.Drop,
                        dir = dropStep.DropDir,
                        repair = dropStep.Repair,
                        cut = dropStep.Cut,
                        bandMin = EconomyGovernor.DropMin,
                        bandMax = EconomyGovernor.DropMax,
                        bandStep = EconomyGovernor.DropStep
                    };
                    return true;

                case "gov_note":
                    // The multiplier defaults to 1. The effective drop multiplier and the last
                    // coin note are read after CoinNoteText has run.
                    var noteMult = (float?)args["mult"] ?? 1f;
                    result = new
                    {
                        text = EconomyGovernor.CoinNoteText(noteMult),
                        effective = EconomyGovernor.EffectiveDropMult,
                        lastLine = EconomyGovernor.LastCoinNote
                    };
                    return true;

                case "gov_applied":
                    // The mode defaults to Advise. State fields stay null when absent, so Applied
                    // can tell which values were given, and the base levers are fixed at repair 1
                    // and cut 5.
                    var applied = EconomyGovernor.Applied((string)args["mode"] ?? "Advise", new EconomyGovernor.State
                    {
                        Repair = (float?)args["repair"],
                        Cut = (int?)args["cut"],
                        Manual = (float?)args["manual"],
                        ManualCut = (int?)args["manualCut"]
                    }, new EconomyGovernor.Levers
                    {
                        Repair = 1f,
                        Cut = 5
                    });
                    result = new
                    {
                        repair = applied.Repair,
                        cut = applied.Cut
                    };
                    return true;

                case "gov_run":
                    // With reset set, the governor data is replaced by a fresh state stamped with
                    // today's UTC date, PushApplied is called, and the health report is returned
                    // without running a day.
                    if ((bool?)args["reset"] == true)
                    {
                        EconomyGovernor.Data = new EconomyGovernor.State
                        {
                            LastDay = DateTime.UtcNow.ToString("yyyy-MM-dd")
                        };
                        EconomyGovernor.PushApplied();
                        result = EconomyGovernor.Health();
                        return true;
                    }

                    var samples = ((JArray)args["samples"] ?? new JArray()).Select(t => new EconomyGovernor.Sample
                    {
                        Name = (string)t["name"] ?? "x",
                        Level = (int?)t["level"] ?? 10,
                        Wallet = (long?)t["wallet"] ?? 0L,
                        Earned = (long?)t["earned"] ?? 0L,
                        Spent = (long?)t["spent"] ?? 0L,
                        Seconds = (long?)t["seconds"] ?? 3600L
                    }).ToList();
                    // The stored LastDay is blanked before RunDay gets the requested day, which
                    // defaults to today in UTC in the same yyyy-MM-dd format used by reset.
                    // Samples get the same defaults as in gov_assess.
                    EconomyGovernor.Data.LastDay = "";
                    var day = (string)args["day"] ?? DateTime.UtcNow.ToString("yyyy-MM-dd");
                    EconomyGovernor.RunDay(day, samples, (double?)args["inflation"], true);
                    result = EconomyGovernor.Health();
                    return true;

                case "fatigue_curve":
                    // Samples Curve for indices 0 through max-1 with the given free count; the
                    // defaults free 8 and max 16 give 16 values. A max of 0 gives an empty array,
                    // and a negative max makes Enumerable.Range throw.
                    var free = (int?)args["free"] ?? 8;
                    var max = (int?)args["max"] ?? 16;
                    result = new
                    {
                        curve = Enumerable.Range(0, max).Select(j => SpawnerFatigue.Curve(j, free)).ToArray()
                    };
                    return true;

                case "fatigue_sim":
                    // Fatigue is reset before the run and again after it, so the simulated kills
                    // start from empty state and leave none behind.
                    SpawnerFatigue.Reset();
                    var simFree = (int?)args["free"] ?? 8;
                    var simWindow = (float?)args["window"] ?? 600f;
                    var simWho = (string)args["who"] ?? "SimChar";
                    var simResults = new List<float>();
                    // Each kill supplies x, z and a time t, with 0 for any missing value, and the
                    // values from Apply are returned in input order. window defaults to 600 and
                    // who to SimChar.
                    foreach (var kill in (JArray)args["kills"] ?? new JArray())
                    {
                        simResults.Add(SpawnerFatigue.Apply(simWho, new Vector3((float?)kill["x"] ?? 0f, 0f, (float?)kill["z"] ?? 0f), (float?)kill["t"] ?? 0f, simFree, simWindow));
                    }

                    SpawnerFatigue.Reset();
                    result = new
                    {
                        results = simResults
                    };
                    return true;

                case "fatigue_exempt":
                    // Only prefab, name, boss, dungeon and height are set; height defaults to 30
                    // and x and z stay 0. The result is Exempt's answer for Me.
                    var exReq = new KillInfo
                    {
                        Prefab = (string)args["prefab"] ?? "Greydwarf",
                        Name = (string)args["name"] ?? "Greydwarf",
                        Boss = (bool?)args["boss"] ?? false,
                        Dungeon = (bool?)args["dungeon"] ?? false,
                        Position = new Vector3(0f, (float?)args["y"] ?? 30f, 0f)
                    };
                    result = new
                    {
                        exempt = SpawnerFatigue.Exempt(Me, exReq)
                    };
                    return true;

                case "fatigue_kill":
                    // Registers the same level-5 kill at (x, 30, z) n times (default 1) and
                    // collects each returned value. Unlike fatigue_sim, nothing is reset, so
                    // earlier kills stay on record.
                    var fkReq = new KillInfo
                    {
                        Prefab = (string)args["prefab"] ?? "Greydwarf",
                        Name = (string)args["name"] ?? "Greydwarf",
                        Level = 5,
                        Position = new Vector3((float?)args["x"] ?? 0f, 30f, (float?)args["z"] ?? 0f)
                    };
                    var fkResults = new List<float>();
                    for (var i = 0; i < ((int?)args["n"] ?? 1); i++)
                    {
                        fkResults.Add(SpawnerFatigue.Register(Me, fkReq));
                    }

                    result = new
                    {
                        results = fkResults,
                        note = SpawnerFatigue.LastNote,
                        hinted = SpawnerFatigue.Hinted
                    };
                    return true;

                case "fatigue_reset":
                    SpawnerFatigue.Reset();
                    result = new
                    {
                        cleared = true
                    };
                    return true;

                case "move_test":
                {
                    // Drives the movement check for any uid (default -42) without a real player.
                    // An optional reset forgets the mover first, expect calls ExpectJump, and
                    // announce registers a teleport target; all of these run before StepIsJump
                    // judges the step.
                    var mtUid = (long?)args["uid"] ?? -42L;
                    if ((bool?)args["reset"] == true)
                    {
                        AntiCheat.ForgetMover(mtUid);
                    }
                    if ((bool?)args["expect"] == true)
                    {
                        AntiCheat.ExpectJump(mtUid);
                    }
                    // announced stays true when no announce object is given, so only a real
                    // announce call can report false.
                    var mtAnnounced = true;
                    if (args["announce"] != null)
                    {
                        mtAnnounced = AntiCheat.TeleportAnnounce(mtUid, new Vector3((float?)args["announce"]["x"] ?? 0f, 0f, (float?)args["announce"]["z"] ?? 0f), "MoveTest", "test");
                    }
                    // dist defaults to 100 and elapsed to 1 second. granted counts as true when
                    // either granted or expect is set, newBody and ghost default to false, and the
                    // last argument is always false here.
                    var mtJump = AntiCheat.StepIsJump(mtUid, (float?)args["dist"] ?? 100f, new Vector3((float?)args["x"] ?? 0f, 0f, (float?)args["z"] ?? 0f), (float?)args["elapsed"] ?? 1f, (bool?)args["granted"] == true || (bool?)args["expect"] == true, (bool?)args["newBody"] == true, (bool?)args["ghost"] == true, false);
                    result = new
                    {
                        jump = mtJump,
                        announced = mtAnnounced,
                        limit = AntiCheat.MoveLimit,
                        jumps = AntiCheat.AnnouncedJumps,
                        refused = AntiCheat.AnnounceRefused
                    };
                    return true;
                }
                case "move_tp":
                {
                    var mtPlayer = Me;
                    // These assignments go through ref-returning accessors: the player's test
                    // teleport flag is cleared and its cooldown set to 10 before TeleportTo runs.
                    TestTeleporting(mtPlayer) = false;
                    TestTeleportCooldown(mtPlayer) = 10f;
                    var mtCur = mtPlayer.transform.position;
                    // The offset is dx, dz from the current position, 100 along x by default, and
                    // the target is placed 0.5 above the ground height there. tookHold is
                    // TeleportTo's return value.
                    var mtTarget = mtCur + new Vector3((float?)args["dx"] ?? 100f, 0f, (float?)args["dz"] ?? 0f);
                    mtTarget.y = BalanceArena.Ground(mtTarget) + 0.5f;
                    var mtTookHold = mtPlayer.TeleportTo(mtTarget, mtPlayer.transform.rotation, false);
                    result = new
                    {
                        tookHold = mtTookHold,
                        x = mtTarget.x,
                        z = mtTarget.z
                    };
                    return true;
                }
                case "move_forget":
                    // Forgets the same default uid, -42, that move_test uses, so the two commands
                    // agree when no uid is passed.
                    AntiCheat.ForgetMover((long?)args["uid"] ?? -42L);
                    result = new
                    {
                        cleared = true
                    };
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Looks up one entry in a parsed table and maps its coin factor, drop chance, drop value
        /// and drop copper. A missing key or a null entry gives null, which coins_base then reports
        /// as wildcard.
        /// </summary>
        static object EffectiveOf(CreatureCoins.Db db, string key) => db.Creatures.TryGetValue(key, out var e) && e != null ? new
        {
            factor = e.CoinFactor,
            chance = e.CoinDropChance,
            value = e.CoinDropValue,
            copper = e.CoinDropCopper
        } : null;
    }
}
