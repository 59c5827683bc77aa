/*
 * Two command dispatchers for a test automation channel. Each takes a command name and JSON
 * arguments, sets `result` and returns true when it owns the name, and returns false otherwise so
 * the caller can try another handler. The economy dispatcher mostly evaluates economy levers and
 * formulas for given inputs and returns anonymous objects. Several of its cases change live state:
 * the player's purse, bag or XP, the dungeon reset budget, telemetry counters and wreck
 * encounters. The enchant dispatcher edits custom data on the local player's held items,
 * republishes the visual state, and reports back through EnchantFxState, which shares
 * EnchantFxLook with EnchantFxResolve.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Cosmetics;
using ValheimMMO.Currency;
using ValheimMMO.Dungeons;
using ValheimMMO.Loot;
using ValheimMMO.Mounts;
using ValheimMMO.Progression;
using ValheimMMO.Sailing;
using ValheimMMO.Stats;
using ValheimMMO.World;
using UnityEngine;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Missing keys make the nullable casts yield null, so each `??` supplies the default.
        /// Invalid JSON types throw from the cast, and the exception goes to the caller. `result`
        /// is cleared first so the out parameter is assigned on the fall-through path that returns
        /// false.
        /// </summary>
        private static bool TryHandleEconomyBalance(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "ecob_levers":
                    result = EconomyLevers.Snapshot();
                    return true;

                case "ecob_coin":
                {
                    // Defaults are level 60, a non-boss kill and the "Draugr" prefab. The rank
                    // comes from RankArg.
                    int lv = (int?)args["level"] ?? 60;
                    MobRank rank = RankArg(args);
                    bool boss = (bool?)args["boss"] ?? false;
                    string pre = (string)args["prefab"] ?? "Draugr";
                    // `beast` is only reported here. Nothing in this case passes it into the coin
                    // formula.
                    bool beast = EconomyLevers.IsBeast(pre, (string)args["faction"]);
                    // The value the sim uses is the MIDDLE of the flat band.
                    float coin = EconomyLevers.Coin(lv, rank, boss,
                        (EconomyLevers.CoinMin + EconomyLevers.CoinMax) / 2f);
                    // TrashFor can yield null for a level, so the prefab field goes through `?.`.
                    // TrashPrice is handed the same possibly-null entry.
                    var trashAt = EconomyLevers.TrashFor(lv);
                    // `raw`, `sim` and `rawMax` run the same formula with the band's low end,
                    // midpoint and high end. `trashVsCoin` scales the midpoint coin by
                    // TrashValueMult.
                    result = new
                    {
                        level = lv,
                        rank = rank.ToString(),
                        boss,
                        prefab = pre,
                        beast,
                        curve   = EconomyLevers.CurveAt(lv),
                        rankMult = EconomyLevers.RankMult(rank, boss),
                        raw     = EconomyLevers.Coin(lv, rank, boss, EconomyLevers.CoinMin),
                        sim     = coin,
                        rawMax  = EconomyLevers.Coin(lv, rank, boss, EconomyLevers.CoinMax),
                        trash   = trashAt?.Prefab,
                        trashValue = EconomyLevers.TrashPrice(trashAt),
                        trashVsCoin = EconomyLevers.TrashValueMult * coin
                    };
                    return true;
                }

                case "ecob_kill_reward":
                {
                    // Mean/min/max of the reward over many kills.
                    var info = FakeKill(args);
                    // Defaults to 200 samples and is clamped to 1..5000. The lower bound keeps the
                    // list non-empty, because Min, Max and Average throw on an empty sequence.
                    // Each element is a separate KillReward call for the same fake kill.
                    int n = Mathf.Clamp((int?)args["n"] ?? 200, 1, 5000);
                    var rewards = Enumerable.Range(0, n)
                        .Select(_ => Gold.KillReward(info)).ToList();
                    result = new
                    {
                        n,
                        min     = rewards.Min(),
                        max     = rewards.Max(),
                        mean    = rewards.Average(),
                        typeGated = EconomyLevers.IsBeast(info.Prefab, info.Faction),
                        types   = EconomyLevers.CreatureTypes
                    };
                    return true;
                }

                case "ecob_trash":
                {
                    var trash = EconomyLevers.TrashFor((int?)args["level"] ?? 60);
                    // An item is only built when a trash entry exists. The stack is at least 1 and
                    // defaults to 3. `sellPrice` of -1 and `stack` of 0 mark the no-item case.
                    var item  = trash == null ? null :
                        ItemCodec.NewItem(trash.Prefab, Mathf.Max(1, (int?)args["count"] ?? 3), 1);
                    result = new
                    {
                        prefab     = trash?.Prefab,
                        name       = trash?.Name,
                        itemLevel  = trash?.ItemLevel ?? 0,
                        coinValue  = EconomyLevers.TrashPrice(trash),
                        hasItem    = item != null,
                        sellPrice  = item == null ? -1 : LootRoller.SellPrice(item),
                        stack      = item?.m_stack ?? 0
                    };
                    return true;
                }

                case "ecob_trash_look":
                    // Lists every trash entry with its prefab, name and item level. No arguments
                    // are read.
                    result = EconomyLevers.TrashItems.Select(t => new
                    {
                        prefab = t.Prefab,
                        name = t.Name,
                        itemLevel = t.ItemLevel
                    }).ToArray();
                    return true;

                case "ecob_beast_kill":
                {
                    // Drive the real handler the way a kill would, and
                    // read back what it minted.
                    var me2 = Player.m_localPlayer ?? throw new InvalidOperationException("no player");
                    var info = FakeKill(args);
                    // Both markers are cleared before the kill, so values left by an earlier kill
                    // are never reported. If OnKill mints nothing, they stay null and 0.
                    BeastTrash.LastPrefab = null;
                    BeastTrash.LastCount = 0;
                    long before = Gold.Get(me2);
                    // `goldAwarded` comes from a separate KillReward call, not from what OnKill
                    // paid. `goldDelta` is the measured change in the purse across the handler.
                    long expect = Gold.KillReward(info);
                    BeastTrash.OnKill(me2, info, 1f);
                    // Counts items in the bag by the shared name of the minted prefab. This is the
                    // whole bag's count, so stacks held before the kill are included. An unknown
                    // prefab is counted under an empty name.
                    var minted = BeastTrash.LastPrefab == null ? 0
                        : me2.GetInventory().CountItems(
                            ObjectDB.instance.GetItemPrefab(BeastTrash.LastPrefab)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? "");
                    result = new
                    {
                        beast       = EconomyLevers.IsBeast(info.Prefab, info.Faction),
                        goldAwarded = expect,
                        minted      = BeastTrash.LastPrefab,
                        mintedCount = BeastTrash.LastCount,
                        inBag       = minted,
                        goldDelta   = Gold.Get(me2) - before
                    };
                    return true;
                }

                case "ecob_xpgold":
                {
                    // Read-only preview: XP defaults to 0 and level to 60. Nothing is awarded.
                    long q = (long?)args["xp"] ?? 0;
                    int lv = (int?)args["level"] ?? 60;
                    result = new
                    {
                        xp = q,
                        level = lv,
                        gold = EconomyLevers.QuestXpGold(q, lv),
                        copperPer100Xp = EconomyLevers.CopperPer100Xp,
                        minLevel = EconomyLevers.XpGoldMinLevel,
                        enabled = EconomyLevers.XpGold
                    };
                    return true;
                }

                case "ecob_xpgold_apply":
                {
                    // Mints progression into the local test character:
                    // it changes their level and their purse.
                    var tm = Player.m_localPlayer ?? throw new InvalidOperationException("no player");
                    // Gold and XP are snapshotted before AddXp so the reported gains are deltas.
                    // Only the source "kill" maps to XpSource.Kill; anything else, including a
                    // missing source, counts as a quest.
                    long golderBefore = Gold.Get(tm);
                    long xpBefore = ProgressionData.Get(tm).Xp;
                    XpSystem.AddXp(tm, (long?)args["xp"] ?? 1000,
                        (string)args["source"] == "kill" ? XpSource.Kill : XpSource.Quest);
                    result = new
                    {
                        level     = ProgressionData.Get(tm).Level,
                        levelCap  = OpenZones.LevelCap,
                        goldGained = Gold.Get(tm) - golderBefore,
                        xpGained   = ProgressionData.Get(tm).Xp - xpBefore
                    };
                    return true;
                }

                case "ecob_repair_formula":
                {
                    // Rarity is clamped to 0..4 because it indexes Durability.GoldRarity.
                    // `missing` is the clamped 0..1 fraction of durability to restore.
                    int il = (int?)args["itemLevel"] ?? 60;
                    int rarity = Mathf.Clamp((int?)args["rarity"] ?? 2, 0, 4);
                    bool endgame = (bool?)args["endgame"] ?? false;
                    float missing = Mathf.Clamp01((float?)args["missing"] ?? 1f);
                    // The endgame multiplier applies only when requested; otherwise the factor is
                    // 1.
                    float full = EconomyLevers.RepairFull(il, Durability.GoldRarity[rarity],
                        endgame ? Durability.EndgameRepair : 1f);
                    // `due` rounds up and never drops below 1. With full 37.2 and missing 0.5 it
                    // is ceil(18.6) = 19. With missing 0 it is still 1.
                    result = new
                    {
                        itemLevel = il,
                        rarity,
                        endgame,
                        missing,
                        full,
                        due = Mathf.Max(1, Mathf.CeilToInt(full * missing)),
                        deathLoss = EconomyLevers.DeathLoss,
                        deathWear = DeathSystem.DeathWear,
                        curve = EconomyLevers.RepairCurve
                    };
                    return true;
                }

                case "ecob_respec":
                {
                    int rlv = (int?)args["level"] ?? 60;
                    // `points` holds RespecFee for counts 0 through 13 at the given level. The
                    // three probes call RespecCounted with 5 and spans of one decay period, two
                    // decay periods and 24 hours.
                    result = new
                    {
                        level = rlv,
                        points = Enumerable.Range(0, 14).Select(i => EconomyRules.RespecFee(rlv, i)).ToArray(),
                        decayHours = EconomyRules.RespecDecayHours,
                        scaleByLevel = EconomyRules.RespecScaleByLevel,
                        within1h  = EconomyRules.RespecCounted(5, EconomyRules.RespecDecayHours),
                        withinFew = EconomyRules.RespecCounted(5, 2 * EconomyRules.RespecDecayHours),
                        day       = EconomyRules.RespecCounted(5, 24.0)
                    };
                    return true;
                }

                case "ecob_trainer":
                    result = new
                    {
                        levelUp   = Enumerable.Range(1, 60).ToDictionary(l => "to" + l.ToString(), Leveling.TrainCost),
                        share = Leveling.CostShare,
                        tilt  = Leveling.CostTilt
                    };
                    return true;

                // A mount's `Level` is null when its MinTier has no matching tier entry.
                case "ecob_mounts":
                    result = new
                    {
                        tiers = MountCatalog.Tiers.Select(t => new
                        {
                            tier = t.Tier,
                            name = t.Name,
                            level = t.Level,
                            cost = t.Price
                        }).ToArray(),
                        mounts = MountCatalog.All.Select(m => new
                        {
                            m.Id,
                            Level = MountCatalog.Tier(m.MinTier)?.Level,
                            price = m.Price,
                            free  = m.Reward
                        }).ToArray(),
                        rule = EconomyLevers.MountPrices
                    };
                    return true;

                case "ecob_flight":
                    // The metres argument is read twice with the same 1000 default, so `metres`
                    // and `price` always agree.
                    result = new
                    {
                        metres = (float?)args["metres"] ?? 1000f,
                        price  = FlightNetwork.LegPrice((float?)args["metres"] ?? 1000f),
                        enabled = EconomyLevers.FlightFees
                    };
                    return true;

                case "ecob_resets":
                {
                    // Exercise the stored reset budget the real flow uses.
                    // `clear` wipes the account first. `start` makes that
                    // many uses in quick succession.
                    string rn = (string)args["name"] ?? "TestResetter";
                    // The account is derived from the character name. `clear` wipes it before any
                    // uses are simulated.
                    string racct = DungeonResets.AccountOf(rn);
                    if ((bool?)args["clear"] ?? false) DungeonResets.Clear(racct);
                    DungeonResets.TestNow = (long?)args["testNow"];
                    var rlog = new List<object>();
                    // At most 20 simulated uses. Only allowed uses are recorded, and each attempt
                    // logs its 1-based index, outcome and the reason from Allowed.
                    int n = Mathf.Clamp((int?)args["start"] ?? 0, 0, 20);
                    for (int i = 0; i < n; i++)
                    {
                        bool ok = DungeonResets.Allowed(racct, rn, out string why);
                        if (ok) DungeonResets.Record(new[] { rn });
                        rlog.Add(new { use = i + 1, ok, why });
                    }
                    // The result is built before TestNow is reset, so Used and MinutesUntilFree
                    // are evaluated under the injected clock. Resetting afterwards keeps later
                    // calls on the normal clock.
                    var rr = new
                    {
                        account = racct,
                        used = DungeonResets.Used(racct),
                        per  = EconomyLevers.ResetsPerWindow,
                        minutesUntilFree = DungeonResets.MinutesUntilFree(racct),
                        log = rlog,
                        enabled = EconomyLevers.ResetLimit
                    };
                    DungeonResets.TestNow = null;
                    result = rr;
                    return true;
                }

                // -- Sailing: the wreckage encounter -------------------------
                case "ecob_wreck_spawn":
                {
                    // Each wreck command calls OceanServerOnly before touching OceanFindServer.
                    // The spawn uses y = 0 and the given x and z.
                    OceanServerOnly();
                    result = OceanFindServer.TestWreckage(
                        new Vector3((float?)args["x"] ?? 0f, 0f, (float?)args["z"] ?? 0f),
                        (bool?)args["force"] ?? false);
                    return true;
                }
                case "ecob_wreck_state":
                    OceanServerOnly();
                    result = OceanFindServer.WreckState((string)args["name"]);
                    return true;
                case "ecob_wreck_reset":
                    OceanServerOnly();
                    OceanFindServer.TestWreckReset((string)args["name"]);
                    result = new { ok = true };
                    return true;

                case "ecob_stats":
                    // Reports telemetry over a window that defaults to 30 days.
                    result = EconomyTelemetry.Stats((int?)args["days"] ?? 30);
                    return true;
                // Category defaults to "other" and amount to 1 copper. `received` is -1 on any
                // peer that is not the server.
                case "ecob_count":
                {
                    // Bump a sink or source counter. Nothing touches a
                    // character.
                    EconomyTelemetry.Count(
                        (string)args["category"] ?? "other",
                        (long?)args["copper"] ?? 1,
                        (string)args["name"]);
                    // The local pending buckets are what the client sends; on
                    // the server the received total is reported too.
                    result = new
                    {
                        received = (ZNet.instance != null && ZNet.instance.IsServer())
                            ? EconomyTelemetry.TodayOf((string)args["category"] ?? "other") : -1L,
                        pending  = EconomyTelemetry.PendingSums()
                    };
                    return true;
                }
                case "ecob_tally_flush":
                    // Pushes the pending buckets now instead of waiting, then returns a fixed ok.
                    EconomyTelemetry.SendPending();
                    result = new { ok = true };
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Unknown names reach `default` and return false so another handler can claim them.
        /// </summary>
        private static bool TryHandleEnchantFx(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "enchantfx_resolve":
                    result = EnchantFxResolve(args);
                    return true;
                case "enchantfx_state":
                    result = EnchantFxState();
                    return true;
                case "enchantfx_enchant":
                {
                    var op = Me;
                    // `??` binds tighter than `?:`, so only a non-left request falls back from the
                    // right hand to the left. Asking for "left" with nothing there yields null and
                    // throws.
                    var hand = (string)args["hand"] == "left"
                        ? FxLeft(op) : FxRight(op) ?? FxLeft(op);
                    if (hand == null) throw new ArgumentException("nothing in that hand");
                    // Only the key's presence matters, so `"clear": false` also clears the
                    // enchant.
                    if (args["clear"] != null)
                        hand.m_customData.Remove("ValheimMMO.Enchant");
                    else
                    {
                        // The stat name is parsed case-insensitively and defaults to FrostDmg; an
                        // unknown name throws. The stored form is "Stat|value" with invariant
                        // culture, so the decimal separator is always a dot.
                        var t = (StatType)Enum.Parse(typeof(StatType),
                            (string)args["stat"] ?? "FrostDmg", true);
                        hand.m_customData["ValheimMMO.Enchant"] =
                            t + "|" + Enchants.ValueFor(hand, t).ToString(CultureInfo.InvariantCulture);
                    }
                    // The stat cache is invalidated and the effect is republished before the state
                    // is read back, so the report reflects the new enchant.
                    StatCalculator.Invalidate();
                    EnchantFx.PublishNow(op);
                    result = EnchantFxState();
                    return true;
                }
                case "enchantfx_mode":
                {
                    // An empty or unknown mode fails the parse and throws with the accepted names.
                    if (!Enum.TryParse((string)args["mode"] ?? "",
                        true, out EnchantFx.Mode md))
                        throw new ArgumentException("mode: All, Own or Off");
                    EnchantFx.SetMode(md);
                    result = EnchantFxState();
                    return true;
                }
                case "enchantfx_preview":
                {
                    // Previewing sets a local visual override and writes nothing to the item.
                    var vis = Me.GetComponent<VisEquipment>();
                    if (args["clear"] != null)
                        EnchantFx.SetOverride(vis, null);
                    else
                    {
                        var el = ((string)args["element"] ?? "frost").ToLowerInvariant();
                        int lvl = (int?)args["level"] ?? 2;
                        // The same code fills both halves of the override. Element "Frost", level
                        // 3 with caster set gives "frost:3c;frost:3c"; without caster it is
                        // "frost:3;frost:3".
                        string code = el + ":" + lvl + ((args["caster"] != null && (bool)args["caster"]) ? "c" : "");
                        EnchantFx.SetOverride(vis, code + ";" + code);
                    }
                    result = new { applied = EnchantFx.State(vis) };
                    return true;
                }
                case "enchantfx_seen":
                {
                    // The lookup matches a player name case-insensitively among the players
                    // currently known to this client. Published data is read from the ZDO only
                    // when the view is valid; otherwise PublishedOf gets null.
                    var name = (string)args["name"]
                        ?? throw new ArgumentException("name missing");
                    var p = Player.GetAllPlayers().FirstOrDefault(x =>
                        string.Equals(x.GetPlayerName(), name,
                            StringComparison.OrdinalIgnoreCase))
                        ?? throw new ArgumentException("no such player in view");
                    var view = p.GetComponent<ZNetView>();
                    result = new
                    {
                        published = EnchantFx.PublishedOf(
                            view != null && view.IsValid() ? view.GetZDO() : null),
                        applied = EnchantFx.State(p.GetComponent<VisEquipment>())
                    };
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Describes one item's effect. A null item gives a null name and is passed on unchanged to
        /// the other calls. When TryResolve fails, `element` is null, but `level` and `tint` still
        /// report whatever the out values hold.
        /// </summary>
        private static object EnchantFxLook(ItemDrop.ItemData item)
        {
            bool has = EnchantFx.TryResolve(item,
                out var el, out var lvl, out var cast);
            return new
            {
                item = item == null ? null : ItemCodec.DisplayName(item),
                has,
                element = has ? el.ToString() : null,
                level = lvl,
                tint = cast,
                code = EnchantFx.Code(item),
                caster = EnchantFx.IsCaster(item),
                tooltip = EnchantFx.Tooltip(item)?.Trim()
            };
        }

        /// <summary>
        /// Builds a fresh single item of the given prefab. It throws when the prefab argument is
        /// missing or NewItem returns null, and optionally applies a rarity roll at the given tier,
        /// which defaults to 1.
        /// </summary>
        private static object EnchantFxResolve(JObject args)
        {
            var pre = (string)args["prefab"]
                ?? throw new ArgumentException("prefab missing");
            var item = ItemCodec.NewItem(pre, 1, 1)
                ?? throw new ArgumentException("no item '" + pre + "'");
            if (args["rarity"] != null)
                LootRoller.ApplyRarity(item,
                    (Rarity)Enum.Parse(typeof(Rarity), (string)args["rarity"], true),
                    (int?)args["tier"] ?? 1, ItemRole.Any, null, true, true);
            // Rarity is random, so a stat (and optionally an explicit enchant)
            // can be set after clearing the rolled elemental stats.
            if (args["stat"] != null || args["enchant"] != null)
            {
                // Removes each key of the form "ValheimMMO.Stat." plus one of these element names,
                // along with the Elem and Proc keys. Only the injected stat or enchant then
                // decides the result. Keys are copied with ToList first, because removing from the
                // dictionary while enumerating Keys would throw.
                string[] elements = { "Fire", "Frost", "Lightning", "Poison", "Spirit" };
                foreach (var k in item.m_customData.Keys
                    .Where(key => elements.Any(e => key.StartsWith("ValheimMMO.Stat." + e))).ToList())
                    item.m_customData.Remove(k);
                item.m_customData.Remove("ValheimMMO.Elem");
                item.m_customData.Remove("ValheimMMO.Proc");
            }
            // The value defaults to 5 and is stored with invariant culture.
            if (args["stat"] != null)
                item.m_customData["ValheimMMO.Stat." + (string)args["stat"]] =
                    ((float?)args["value"] ?? 5f).ToString(CultureInfo.InvariantCulture);
            if (args["enchant"] != null)
            {
                var en = (StatType)Enum.Parse(typeof(StatType), (string)args["enchant"], true);
                item.m_customData["ValheimMMO.Enchant"] =
                    en + "|" + Enchants.ValueFor(item, en).ToString(CultureInfo.InvariantCulture);
            }
            // The proc is written after the clearing step, so an explicit proc survives it.
            if (args["proc"] != null)
                item.m_customData["ValheimMMO.Proc"] = (string)args["proc"];
            return new
            {
                result = EnchantFxLook(item),
                budget = LootRoller.Budget(LootRoller.ItemLevel(item), item),
                itemLevel = LootRoller.ItemLevel(item)
            };
        }

        /// <summary>
        /// Snapshots the local player's mode, both hands, the published effect and its ZDO copy.
        /// `zdoMatches` is false whenever the view is missing or invalid, because `zdo` is then
        /// null.
        /// </summary>
        private static object EnchantFxState()
        {
            var op = Me;
            var right = FxRight(op);
            var left = FxLeft(op);
            var view = op.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return new
            {
                mode = EnchantFx.Current.ToString(),
                right = EnchantFxLook(right),
                left = EnchantFxLook(left),
                published = EnchantFx.Published(op),
                onZdo = EnchantFx.PublishedOf(zdo),
                zdoMatches = zdo != null
                    && EnchantFx.PublishedOf(zdo)
                    == EnchantFx.Published(op),
                applied = EnchantFx.State(
                    op.GetComponent<VisEquipment>()),
                ephemeralMarks = EnchantFx.MarkCount
            };
        }
    }
}
