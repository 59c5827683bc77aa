/*
 * Runs the fishing automation commands. Each command name maps to one case, which reads its
 * optional JSON arguments (with defaults), acts on the local player, the fishing tables, the
 * minigame simulator or the server's session and contest stores, and stores an anonymous object in
 * result for the caller to serialise. Unknown zone, item, species or op names throw
 * ArgumentException, and the two server-side commands throw InvalidOperationException off the
 * server. Inside those two commands, every op except the default jumps to the "state" case, so
 * each one ends with the same snapshot. Any other command name returns false with result left
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Utils;
using UnityEngine;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Professions;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        static bool TryHandleFishing(string cmd, JObject args, out object result) {
            // The out parameter has to be assigned on every path, including the final return false
            // for an unmatched command.
            result = null;
            switch (cmd) {
                // The inGame and catchable flags look up ObjectDB when the command runs, so they
                // come out false while ObjectDB.instance is null. A zone with no rare fish reports
                // rareSkill 0 and no junk as an empty array. Consumables are kept only if a recipe
                // line starts with a rare fish prefab followed by a colon.
                case "fishing_data":
                    // Everything the UI and the rod need from the tables: species, zones, trophies, recipes.
                    result = new {
                        loaded = Fishing.LoadedFrom,
                        zones = Fishing.Zones.Select(z => new { z.zone, z.biome, z.level, z.tier, rare = z.rare?.prefab, rareSkill = z.rare?.minSkill ?? 0, rareInGame = z.rare != null && ObjectDB.instance?.GetItemPrefab(z.rare.prefab) != null, junk = z.junk?.items.ToArray() ?? new string[0] }).ToArray(),
                        species = Fishing.Species.Select(s => new { s.prefab, s.name, s.zone, s.weight, inGame = ObjectDB.instance?.GetItemPrefab(s.prefab) != null }).ToArray(),
                        rare = Fishing.RareFish.Select(r => new { r.prefab, r.name, r.zone, inGame = ObjectDB.instance?.GetItemPrefab(r.prefab) != null, catchable = ObjectDB.instance?.GetItemPrefab(r.prefab)?.GetComponent<Fish>() != null }).ToArray(),
                        trophies = Fishing.Trophies.Select(t => new { prefab = t, inGame = ObjectDB.instance?.GetItemPrefab(t) != null }).ToArray(),
                        consumables = Consumables.All.Where(d => d.recipe.Any(r => Fishing.RareFish.Any(f => r.StartsWith(f.prefab + ":")))).Select(d => new { prefab = d.prefab, name = d.name, kind = d.kind, tier = d.tier, skill = d.skill, stats = d.stats, recipe = d.recipe, registered = d.Registered, missing = d.Missing.ToArray() }).ToArray(),
                        contest = new { rotation = Professions.Fishing.Contest.rotation, prizes = Professions.Fishing.Contest.prizes, trophies = Professions.Fishing.Contest.trophies } };
                    return true;
                case "fishing_learn": {
                    // The reset and pay flags differ on purpose: reset runs only on an explicit
                    // true, while pay runs unless it is an explicit false, so a bare call grants
                    // 500 gold first.
                    var p = Me;
                    if ((bool?)args["reset"] == true) { Fishing.Forget(p); }
                    if ((bool?)args["pay"] != false) { Gold.Add(p, 500L, false); }
                    // Gathering slot count and gold are read before Learn and again after it, so
                    // the reply shows what Learn changed. The variable named spent holds the gold
                    // before Learn.
                    var was = Gathering.Learned(p).Count;
                    var spent = Gold.Get(p);
                    var got = Fishing.Learn(p, out var why);
                    // cost and slotsMax are literals written into the reply, not values read from
                    // Learn.
                    result = new { ok = got, why, known = Fishing.Knows(p), skill = Fishing.Skill(p), cost = 500, goldBefore = spent, goldAfter = Gold.Get(p), slotsBefore = was, slotsAfter = Gathering.Learned(p).Count, slotsMax = 2, fromCrafting = Crafting.Knows(p, "Fishing") };
                    return true; }
                case "fishing_forget": {
                    Fishing.Forget(Me);
                    result = new { known = Fishing.Knows(Me) };
                    return true; }
                case "fishing_skill": {
                    // Without a skill argument this only reads the current state.
                    if (args["skill"] != null) { Fishing.SetSkill(Me, (float)args["skill"]); }
                    result = new { known = Fishing.Knows(Me), skill = Fishing.Skill(Me) };
                    return true; }
                case "fishing_odds": {
                    // The bite table as data: what each zone + skill roll, and the skill curves.
                    var z = Fishing.ZoneNamed((string)args["zone"] ?? "Meadows") ?? throw new ArgumentException($"no zone '{args["zone"]}'");
                    var skill = (float?)args["skill"] ?? 1f;
                    var odds = Fishing.OddsAt(z, skill);
                    // gain, bite, window and reel are the skill curves evaluated at the same skill
                    // as the odds, which defaults to 1.
                    result = new { zone = z.zone, skill, rare = odds.Rare, treasure = odds.Treasure, junk = odds.Junk, rarePrefab = z.rare?.prefab, gain = Fishing.GainAt(skill), bite = Fishing.BiteBonus(skill), window = Fishing.HookWindow(skill), reel = Fishing.ReelFactor(skill) };
                    return true; }
                case "fishing_catch": {
                    var p = Me;
                    var prefab = (string)args["prefab"] ?? "Fish1";
                    var quality = (int?)args["quality"] ?? 1;
                    // The skill is set before OnCatch runs, so the catch is handled at that skill.
                    if (args["skill"] != null) { Fishing.SetSkill(p, (float)args["skill"]); }
                    // The zone is optional: it is null when absent, but a zone that is named and
                    // not found throws.
                    var z = args["zone"] != null ? Fishing.ZoneNamed((string)args["zone"]) ?? throw new ArgumentException($"no zone '{args["zone"]}'") : null;
                    // The catch goes through the same entry point the game uses.
                    var item = ItemCodec.NewItem(prefab, 1, quality) ?? throw new ArgumentException($"no item '{prefab}'");
                    // The item goes into the inventory unless give is explicitly false. Otherwise
                    // it is built only to confirm that the prefab exists.
                    if ((bool?)args["give"] != false) { p.GetInventory().AddItem(item); }
                    // Gold and the weights-received counter are captured before OnCatch, so the
                    // reply can show the change. A null return from OnCatch is reported as counted
                    // = false.
                    var gold = Gold.Get(p);
                    var weights = Fishing.WeightsReceived;
                    var caught = Fishing.OnCatch(p, prefab, quality, p.transform.position, ZDOID.None, z, (string)args["outcome"], true);
                    result = new { counted = caught != null, catched = caught, goldBefore = gold, goldAfter = Gold.Get(p), weightsBefore = weights };
                    return true; }
                case "fishing_state": {
                    // The profile the player sees: catches with their weights, trophies, and the contest
                    // the server is running now.
                    var p = Me;
                    // State is requested only on an explicit refresh. The snapshot below is built
                    // right away from whatever is already held.
                    if ((bool?)args["refresh"] == true) { Fishing.RequestState(); }
                    // Catches are inventory items whose drop prefab names a species or a rare
                    // fish. Trophies read their owner from custom data, or an empty string when
                    // that is not set. contestAge is -1 when no contest state is held.
                    result = new {
                        player = p.GetPlayerName(), known = Fishing.Knows(p), skill = Fishing.Skill(p), gold = Gold.Get(p),
                        profile = Gathering.Learned(p).Select(g => g.ToString()).ToArray(),
                        catches = p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && (Fishing.SpeciesOf(i.m_dropPrefab.name) != null || Fishing.RareOf(i.m_dropPrefab.name) != null)).Select(i => new { prefab = i.m_dropPrefab.name, quality = i.m_quality, stack = i.m_stack, weight = Fishing.WeightOf(i), price = LootRoller.SellPrice(i) }).ToArray(),
                        trophies = p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && Fishing.Trophies.Contains(i.m_dropPrefab.name)).Select(i => new { prefab = i.m_dropPrefab.name, who = i.m_customData.TryGetValue("ValheimMMO.FishTrophy", out var who) ? who : "" }).ToArray(),
                        last = Fishing.LastCatch, lastWeight = new { prefab = Fishing.LastWeightPrefab, weight = Fishing.LastWeight, note = Fishing.LastWeightNote, weightsReceived = Fishing.WeightsReceived },
                        contest = Fishing.ContestState, contestAge = Fishing.ContestState != null ? Time.time - Fishing.ContestStateAt : -1f, contestLine = Fishing.ContestLine(), text = Fishing.Description() };
                    return true; }
                case "fishing_sell": {
                    // A prefab not found in the inventory throws instead of reporting a zero
                    // price.
                    var item = Find((string)args["prefab"]) ?? throw new ArgumentException($"'{args["prefab"]}' is not in the inventory");
                    result = new { prefab = (string)args["prefab"], price = LootRoller.SellPrice(item), stack = item.m_stack, quality = item.m_quality };
                    return true; }
                case "fishing_weights": {
                    // The weight roll over many resamples: is the distribution what the rates say it is?
                    var s = Fishing.SpeciesOf((string)args["prefab"] ?? "Fish1") ?? throw new ArgumentException($"no species '{args["prefab"]}'");
                    var quality = (int?)args["quality"] ?? 1;
                    // The sample count is clamped to 1..5000, so 0 becomes 1 and 10000 becomes
                    // 5000. Because at least one roll is taken, Min, Max and Average never see an
                    // empty array.
                    var n = Mathf.Clamp((int?)args["n"] ?? 200, 1, 5000);
                    var got = Enumerable.Range(0, n).Select(_ => Professions.FishingContest.RollWeight(s, quality)).ToArray();
                    // The spread is reported next to the species' base weight so the two can be
                    // compared.
                    result = new { prefab = s.prefab, quality, min = got.Min(), max = got.Max(), avg = got.Average(), @base = s.weight };
                    return true; }
                case "fishgame_params": {
                    // What one catch attempt is built from - the whole struct, so the test and the tuning talk
                    // about the same numbers instead of each keeping a copy.
                    var prefab = (string)args["prefab"] ?? "Fish1";
                    // The zone comes from the argument, else the species' home zone, else Meadows.
                    // An unknown name leaves z null and zone null in the reply rather than
                    // throwing.
                    var z = Fishing.ZoneNamed((string)args["zone"] ?? Professions.Fishing.SpeciesOf(prefab)?.zone ?? "Meadows");
                    var diff = FishingGameServer.DifficultyOf(prefab, z, (bool?)args["rare"] == true);
                    var seed = (uint?)args["seed"] ?? 12345;
                    // The profession and lunker flags count only when explicitly true. A fixed
                    // seed gives the same parameters on each call.
                    var p = FishingGameSim.Make(seed, diff, (float?)args["skill"] ?? 1f, (bool?)args["profession"] == true, (bool?)args["lunker"] == true);
                    // Ticks convert at 0.02 s each, so 150 MinCatchTicks reports 3 seconds.
                    result = new { prefab, zone = z?.zone, p.Difficulty, p.FishSpeed, p.DartChance, p.DartSize, p.Drift, p.Retarget, p.BarSize, p.FillSeconds, p.DrainSeconds, p.MaxTicks, p.Lunker, p.MinCatchTicks, minCatchSeconds = p.MinCatchTicks * 0.02f };
                    return true; }
                case "fishgame_sim": {
                    // Many attempts with a policy, each replayed from its recorded toggles to check it gives
                    // the same ending.
                    var diff = (float?)args["difficulty"] ?? 0.3f;
                    var skill = (float?)args["skill"] ?? 1f;
                    var mistakes = (float?)args["mistakes"] ?? 0f;
                    var profession = (bool?)args["profession"] == true;
                    var lunker = (bool?)args["lunker"] == true;
                    var mode = (string)args["mode"] ?? "bot";
                    // The number of runs is clamped to 1..400.
                    var runs = Mathf.Clamp((int?)args["runs"] ?? 1, 1, 400);
                    var seed = (uint?)args["seed"] ?? 1;
                    int won = 0, perfect = 0, lost = 0, avgTicks = 0, toggles = 0;
                    for (var i = 0; i < runs; i++) {
                        // Each run gets its own seed, spaced by 7919: seed 1 gives 1, 7920, 15839
                        // and so on. The uint arithmetic wraps instead of overflowing.
                        var p = FishingGameSim.Make(seed + (uint)i * 7919, diff, skill, profession, lunker);
                        var bites = new List<int>();
                        FishingGameSim.State got;
                        // In bot mode, PlayBot records its toggles into bites. "hold" puts one
                        // toggle at tick 1 and replays to MaxTicks. Any other mode replays an
                        // empty toggle list.
                        if (mode == "bot") { got = FishingGameSim.PlayBot(p, bites, mistakes); }
                        else if (mode == "hold") { bites.Add(1); got = FishingGameSim.Replay(p, bites, p.MaxTicks); }
                        else { got = FishingGameSim.Replay(p, bites, p.MaxTicks); }
                        // Perfect is counted only among caught runs.
                        if (got.Result == FishingGameSim.Outcome.Caught) { won++; if (got.Perfect) { perfect++; } }
                        else { lost++; }
                        // avgTicks is a running sum that is divided at the end. toggles is
                        // overwritten on each run, so it reports the last run's count.
                        avgTicks += got.Tick; toggles = bites.Count;
                        // The same toggle list has to give the same ending.
                        var again = FishingGameSim.Replay(p, bites, got.Tick);
                        if (again.Result != got.Result || again.Tick != got.Tick) { throw new InvalidOperationException($"replay differs at run {i}: {again.Result}/{again.Tick} vs {got.Result}/{got.Tick}"); }
                    }
                    // For example, two runs of 500 and 700 ticks give 1200 × 0.02 / 2 = 12
                    // seconds.
                    result = new { mode, runs, won, perfect, lost, avgSeconds = avgTicks * 0.02f / runs, toggles };
                    return true; }
                case "fishgame_client": {
                    // The wire as a client sees it.
                    if (args["use"] != null && FishingGame.UseConfig != null) { FishingGame.UseConfig.Value = (bool)args["use"]; }
                    result = FishingGame.State();
                    return true; }
                case "fishgame_server": {
                    // The server half: start a session for a fake player and end it, which is what the wire does.
                    if (ZNet.instance == null || !ZNet.instance.IsServer()) { throw new InvalidOperationException("server only"); }
                    var op = (string)args["op"] ?? "state";
                    // The fake sender id and name default, so that ops run without arguments share
                    // the same session and hourly counters.
                    var sender = (long?)args["sender"] ?? 90001;
                    var name = (string)args["name"] ?? "FishTester";
                    // started holds the outcome of start or end for the state case to report. It
                    // stays null for the other ops.
                    object started = null;
                    switch (op) {
                        case "reset":
                            // Reset also empties the test name and skill maps, so that earlier
                            // mappings do not carry over.
                            FishingGameServer.Reset();
                            FishingGameServer.TestNames.Clear();
                            FishingGameServer.TestSkill.Clear();
                            goto case "state";
                        case "skill":
                            // A test has no character list, so this points a name at a skill.
                            FishingGameServer.TestNames[sender] = name;
                            FishingGameServer.TestSkill[name] = (float?)args["skill"] ?? 1f;
                            goto case "state";
                        case "pace":
                            FishingGameServer.ForgetPace(sender);
                            goto case "state";
                        case "hourly":
                            // Set the hourly counters directly, without playing a session per check.
                            FishingGameServer.SetHourly(name, (int?)args["sessions"] ?? 0, (int?)args["perfects"] ?? 0, (int?)args["treasures"] ?? 0, (int?)args["lunkers"] ?? 0, (int?)args["rares"] ?? 0);
                            goto case "state";
                        case "age":
                            // Move an open attempt into the past, so the too-fast check can be exercised
                            // without sleeping.
                            FishingGameServer.AgeSession(sender, (float?)args["seconds"] ?? 0);
                            goto case "state";
                        case "start":
                            // Same entry point the wire uses, without needing a character that actually casts the rod.
                            FishingGameServer.TestNames[sender] = name;
                            var s = FishingGameServer.Start(sender, (string)args["prefab"] ?? "Fish1", (int?)args["quality"] ?? 1, ZDOID.None, (bool?)args["classic"] == true, out _, out var refusal);
                            started = s != null ? new { s.Id, s.P.Seed, s.P.Difficulty, s.P.BarSize, s.P.FillSeconds, s.P.DrainSeconds, s.P.Lunker, s.P.MinCatchTicks, s.Knows, s.Skill, s.Zone } : (object)new { refusal };
                            goto case "state";
                        case "end":
                            var open = FishingGameServer.OpenOf(sender);
                            // Without an explicit id, the open session's id is used, or 0 when
                            // there is none.
                            var id = (long?)args["id"] ?? (open != null ? open.Id : 0L);
                            var toggles = new List<int>();
                            var ticks = (int?)args["ticks"] ?? 0;
                            // The bot plays only when a session is open, using that session's
                            // parameters, and its tick count replaces the ticks argument.
                            if ((bool?)args["bot"] == true && open != null) {
                                var played = FishingGameSim.PlayBot(open.P, toggles, (float?)args["mistakes"] ?? 0);
                                ticks = played.Tick;
                                // A real bot had to play the whole catch, and the server knows how long it took.
                                if ((bool?)args["aged"] ?? true) { FishingGameServer.AgeSession(sender, ticks * 0.02f); }
                            } else if (args["toggles"] is JArray arr) {
                                toggles = arr.Select(x => (int)x).ToList();
                            }
                            var r = FishingGameServer.End(sender, id, ticks, toggles);
                            started = new { r.Id, outcome = r.Outcome.ToString(), r.Perfect, r.Lunker, r.Quality, r.Weight, r.SkillBonus, r.Note, r.Extra, ticks, toggleCount = toggles.Count };
                            goto case "state";
                        case "state":
                            // The hourly counters shown belong to name, which defaults to
                            // FishTester, not to sender.
                            result = new { op, current = started, text = FishingGameServer.State(), hour = FishingGameServer.HourState(name) };
                            return true;
                        default:
                            throw new ArgumentException($"no op '{op}'");
                    }
                }
                case "fishing_contest": {
                    // The announcement, the entries, the close and the payout - without a character
                    // or a running minute.
                    if (ZNet.instance == null || !ZNet.instance.IsServer()) { throw new InvalidOperationException("server only"); }
                    var op = (string)args["op"] ?? "state";
                    string notice = null;
                    object settled = null;
                    switch (op) {
                        case "force":
                            // The duration defaults to 10 minutes. The species may be null.
                            notice = FishingContest.Force((int?)args["minutes"] ?? 10, (string)args["species"]);
                            goto case "state";
                        case "entry":
                            // An entry added directly by name and weight, without a catch.
                            var entryName = (string)args["name"];
                            // Both name and weight come straight from the arguments, with weight
                            // defaulting to 1. The name is not checked here and may be null.
                            notice = FishingContest.AddEntry(entryName, (float?)args["weight"] ?? 1f);
                            goto case "state";
                        case "settle":
                            settled = FishingContest.SettleNow();
                            // SettleNow returning null is reported as a notice rather than an
                            // error.
                            if (settled == null) { notice = "no contest running"; }
                            goto case "state";
                        case "clear":
                            FishingContest.Clear();
                            goto case "state";
                        case "state":
                            // The board is read for the name argument, which may be null.
                            result = new { op, notice, settled, board = FishingContest.State((string)args["name"]) };
                            return true;
                        default:
                            throw new ArgumentException($"no op '{op}'");
                    }
                }
            }
            // Reached only when no case matched. result is still null from the top of the method.
            return false;
        }
    }
}
