/*
 * Test automation commands for consumables, drinking, elemental wards, boss reagent drops, the XP
 * bar and rested XP, on both the client and the server side. TryHandleConsumables matches a
 * command string and runs the matching game call against the local character (Me) with arguments
 * read from a JSON object. It then fills an anonymous result object to be serialized back, and
 * returns true; it returns false for any command it does not know, so the caller can offer that
 * command to other handlers. Shared snapshot helpers (DescribeDef, DrinkState, ConsumableState)
 * let several commands report the same state shape after they act.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Professions;
using ValheimMMO.Progression;
using ValheimMMO.Stats;
using ValheimMMO.UI;
using ValheimMMO.Quests;
using ValheimMMO.Server;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Turns the optional "caster" argument into a ZDOID. A missing value or "none" gives
        /// ZDOID.None, and "me" gives the local player's id, or None when no local player exists.
        /// Any other value must be "user:id", for example "12:34" becomes ZDOID(12, 34); a
        /// malformed value throws from Split indexing or parsing.
        /// </summary>
        private static ZDOID CasterOf(JObject args)
        {
            var s = (string)args["caster"];
            if (s == null || s == "none") return ZDOID.None;
            if (s == "me") return Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
            var parts = s.Split(':');
            return new ZDOID(long.Parse(parts[0]), uint.Parse(parts[1]));
        }

        /// <summary>
        /// Lists a character's auras, oldest applied first. When published is true it reads the
        /// decoded networked copy (Auras.Decode); otherwise it reads the local list (Auras.Of).
        /// </summary>
        private static object[] AuraList(Character c, bool published)
        {
            // Network time is used when ZNet exists so that Ends, stored on that clock, can be
            // compared; Unity time is the fallback, e.g. Ends 105.37 and now 100 reports 5.4
            // seconds left.
            var now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : (double)Time.time;
            return (published ? Auras.Decode(c) : Auras.Of(c)).OrderBy(e => e.Applied)
                .Select(e => (object)new { e.Id, e.Rank, Priority = e.Priority.ToString(), Source = e.Type.ToString(), Ends = Math.Round(e.Ends - now, 1), Caster = e.Caster.ToString() }).ToArray();
        }

        /// <summary>
        /// Each case either sets result and returns true, or throws ArgumentException on bad input;
        /// result stays null only when the command is not handled.
        /// </summary>
        private static bool TryHandleConsumables(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "consumables_list":
                {
                    // With no kind, only registered defs are listed; with a kind, unregistered
                    // defs of that kind appear too, matched after lowercasing the argument.
                    string kind = (string)args["kind"];
                    int? tier = (int?)args["tier"];
                    result = new
                    {
                        from = Consumables.LoadedFrom,
                        potionCooldown = Consumables.PotionCooldownSeconds,
                        bombCooldown = Consumables.BombCooldownSeconds,
                        bandageCooldown = FirstAid.BandageCooldownSeconds,
                        partyRange = Consumables.PartyFeastRange,
                        reagents = Consumables.Reagents.Select(r => new
                        {
                            prefab = r.prefab, name = r.name, sources = r.sources,
                            perBoss = r.perBoss, lastBoss = r.lastBoss,
                            valid = ObjectDB.instance?.GetItemPrefab(r.prefab) != null
                        }).ToArray(),
                        items = Consumables.All.Where(d => kind == null ? d.Registered : d.kind == kind.ToLowerInvariant())
                            .Where(d => tier == null || d.tier == tier.Value)
                            .Select(DescribeDef).ToArray()
                    };
                    return true;
                }
                case "consumable_skill":
                {
                    // The profession defaults to Alchemy and is canonicalized before use, so the
                    // reported name is the canonical one; a missing skill value passes null to
                    // GrantForTests.
                    var profession = Crafting.Canonical((string)args["profession"] ?? "Alchemy");
                    Crafting.GrantForTests(Me, profession, (float?)args["skill"]);
                    result = new { profession, known = Crafting.Knows(Me, profession), skill = Crafting.Skill(Me, profession) };
                    return true;
                }
                case "consumable_mats":
                {
                    var d = Def(args);
                    // Each requirement is multiplied by times (default 1), e.g. a requirement of 3
                    // with times 2 gives 6 and is listed as "prefab:6".
                    var times = (int?)args["times"] ?? 1;
                    foreach (var kv in d.Requirements) Give(kv.Key, kv.Value * times);
                    result = new { needed = d.Requirements.Select(kv => kv.Key + ":" + kv.Value * times).ToArray() };
                    return true;
                }
                case "consumable_craft":
                {
                    var d = Def(args);
                    // With mats set, exactly one set of requirements is granted before crafting.
                    if ((bool?)args["mats"] == true) foreach (var kv in d.Requirements) Give(kv.Key, kv.Value);
                    // The count before crafting lets made report the number of items actually
                    // added, and the skill read before and after shows any skill gain from the
                    // craft.
                    var before = Count(d.prefab);
                    var skill = Crafting.Skill(Me, d.ProfessionName);
                    var failure = Consumables.TryCraft(Me, d, (bool?)args["ignoreStation"] == true);
                    result = new { ok = failure == null, failure, made = Count(d.prefab) - before, skill, skillAfter = Crafting.Skill(Me, d.ProfessionName) };
                    return true;
                }
                case "consumable_check":
                {
                    var d = Def(args);
                    // StationNear can return null, so the Unity object check yields a null name
                    // and level 0 when no station is found.
                    var station = Consumables.StationNear(Me, d);
                    result = new
                    {
                        problem = Consumables.CraftProblem(Me, d, (bool?)args["ignoreStation"] == true),
                        station = station ? station.m_name : null,
                        stationLevel = station ? station.GetLevel(true) : 0
                    };
                    return true;
                }
                case "consumable_use":
                {
                    var d = Def(args);
                    // An item is granted only when none is held, so repeated calls do not pile up
                    // stock.
                    if ((bool?)args["give"] == true && Count(d.prefab) == 0) Give(d.prefab, 1);
                    var item = Find(d.prefab) ?? throw new ArgumentException($"'{d.prefab}' is not in the bags");
                    // The message counter is marked before consuming so MessagesSince returns only
                    // the messages produced by this use.
                    var markBefore = MessagesTotal;
                    var hpBefore = Me.GetHealth();
                    var consumed = Me.ConsumeItem(Me.GetInventory(), item, false);
                    result = new { consumed, messages = MessagesSince(markBefore), healthBefore = hpBefore,
                        healthAfter = Me.GetHealth(), feastShared = Consumables.LastFeastShared,
                        state = ConsumableState() };
                    return true;
                }
                case "drink_use":
                {
                    var d = Def(args);
                    if ((bool?)args["give"] == true && Count(d.prefab) == 0) Give(d.prefab, 1);
                    var item = Find(d.prefab) ?? throw new ArgumentException($"'{d.prefab}' is not in the bags");
                    var markBefore = MessagesTotal;
                    // bottlesLeft is the drop in held count across the consume call, e.g. 3 before
                    // and 2 after gives 1.
                    var beforeItems = Count(d.prefab);
                    var consumed = Me.ConsumeItem(Me.GetInventory(), item, false);
                    result = new { consumed, bottlesLeft = beforeItems - Count(d.prefab),
                        messages = MessagesSince(markBefore), state = DrinkState() };
                    return true;
                }
                case "drink_state":
                    result = DrinkState();
                    return true;
                case "drink_stop":
                    Consumables.EndDrinking(Me, (string)args["reason"] ?? "test");
                    result = DrinkState();
                    return true;
                case "drink_list":
                    // Includes every def of kind "drink" plus any def with a positive over value,
                    // registered or not.
                    result = Consumables.All.Where(d => d.kind == "drink" || d.over > 0f).Select(d => (object)new
                    {
                        d.prefab, d.name, d.kind, d.tier, d.duration, d.over,
                        resource = d.resource, stamina = d.stamina, skill = d.skill, stationLevel = d.stationLevel,
                        registered = d.Registered,
                        sellPrice = QuestManager.Db.vendorStock.Where(v => v.prefab == d.prefab)
                            .Select(v => (int?)v.price).FirstOrDefault(),
                        vendorLevel = QuestManager.Db.vendorStock.Where(v => v.prefab == d.prefab)
                            .Select(v => (int?)v.minLevel).FirstOrDefault(),
                        requirements = d.Requirements.Select(r => r.Key + ":" + r.Value).ToArray(),
                        valid = ObjectDB.instance?.GetItemPrefab(d.prefab) != null
                    }).ToArray();
                    return true;
                case "consumable_state":
                    result = ConsumableState();
                    return true;
                case "consumable_clear":
                {
                    // Foods are cleared only on request; consumable slots are always expired.
                    if ((bool?)args["foods"] == true) Me.ClearFood();
                    // The keys are copied with ToList before the loop because Expire can change
                    // the active slot collection during iteration.
                    foreach (var slot in Consumables.ActiveSlots().Keys.ToList()) Consumables.Expire(Me, slot);
                    // Re-adds the potion cooldown buff with a zero duration so later uses are not
                    // blocked by a leftover cooldown.
                    Buffs.Add("potioncd", 0f);
                    result = ConsumableState();
                    return true;
                }
                case "consumable_death":
                    Consumables.OnPlayerDeath(Me);
                    result = ConsumableState();
                    return true;
                case "consumable_hit":
                {
                    // Element defaults to fire; an unknown element also lands as fire damage, but
                    // the reported element keeps the given text.
                    var element = ((string)args["element"] ?? "fire").ToLowerInvariant();
                    var amount = (float?)args["amount"] ?? 100f;
                    var hit = new HitData();
                    switch (element)
                    {
                        case "frost": hit.m_damage.m_frost = amount; break;
                        case "poison": hit.m_damage.m_poison = amount; break;
                        case "spirit": hit.m_damage.m_spirit = amount; break;
                        case "lightning": hit.m_damage.m_lightning = amount; break;
                        case "blunt": hit.m_damage.m_blunt = amount; break;
                        default: hit.m_damage.m_fire = amount; break;
                    }
                    // ApplyWards changes the hit in place, so the total read afterwards is the
                    // damage left after active wards, rounded to two decimals.
                    Consumables.ApplyWards(hit);
                    result = new { element, amount, damage = Math.Round(hit.GetTotalDamage(), 2), resist = Consumables.ResistPct(element) };
                    return true;
                }
                case "consumable_reagents":
                {
                    var source = (string)args["source"];
                    // Rolls defaults to 1; zero or negative rolls skip the loop and return empty
                    // totals.
                    var rolls = (int?)args["rolls"] ?? 1;
                    var totals = new Dictionary<string, int>();
                    for (var i = 0; i < rolls; i++)
                        foreach (var item in Consumables.BossReagents(source, (bool?)args["last"] == true))
                        {
                            // Items are keyed by drop prefab name, or by the shared item name when
                            // no drop prefab is set, and their stacks are summed over all rolls,
                            // e.g. two rolls each dropping 3 of one item total 6.
                            var name = item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
                            totals[name] = (totals.TryGetValue(name, out var t) ? t : 0) + item.m_stack;
                        }
                    result = new { source, rolls, totals };
                    return true;
                }
                case "rested_state":
                    result = RestedState();
                    return true;
                case "xpbar_state":
                    result = XpBarState();
                    return true;
                case "xpbar_track":
                {
                    // A JSON null in forceMax clears the override, true or false sets it, and an
                    // absent key leaves it as it was.
                    if (args["forceMax"] != null) XpTrack.TestMax = args["forceMax"].Type == JTokenType.Null ? null : (bool?)args["forceMax"];
                    if (args["forceMax"] != null && args["forceMax"].Type == JTokenType.Null) XpTrack.TestMax = null;
                    if (args["id"] != null) XpTrack.Choose(Me, (string)args["id"]);
                    // open true shows the track menu and false closes it; the menu is untouched
                    // when the key is absent.
                    if (args["open"] != null) { if ((bool)args["open"]) XpTrackMenu.Show(); else XpTrackMenu.Close(); }
                    result = XpBarState();
                    return true;
                }
                case "rested_set":
                    // A missing bank sets the rested bank to 0.
                    RestedXp.SetBank(Me, (long?)args["bank"] ?? 0);
                    result = RestedState();
                    return true;
                case "rested_xp":
                {
                    var d = ProgressionData.Get(Me);
                    // Total XP is derived from level and in-level XP, so the delta still counts
                    // correctly when the award causes a level-up.
                    var beforeTotal = RestedServer.TotalXp(d.Level, d.Xp);
                    var beforeBank = RestedXp.Bank(Me);
                    var amount = (long?)args["amount"] ?? 100;
                    // Only "quest", ignoring case, selects quest XP; any other or missing source
                    // counts as kill XP.
                    var src = string.Equals((string)args["source"], "quest", StringComparison.OrdinalIgnoreCase) ? XpSource.Quest : XpSource.Kill;
                    XpSystem.AddXp(Me, amount, src);
                    // Progression data is read again after AddXp so level and xp reflect the
                    // award.
                    d = ProgressionData.Get(Me);
                    result = new
                    {
                        gained = amount, source = src.ToString(),
                        totalDelta = RestedServer.TotalXp(d.Level, d.Xp) - beforeTotal,
                        banked = beforeBank, bankAfter = RestedXp.Bank(Me),
                        level = d.Level, xp = d.Xp
                    };
                    return true;
                }
                case "rested_report":
                    // Null rested, comfort or shelter arguments are passed through to Report as
                    // nulls.
                    RestedXp.Report(RestedXp.Here(Me), (bool?)args["rested"], (int?)args["comfort"], (bool?)args["shelter"]);
                    result = new { active = CharacterClient.Active, sample = Spot(RestedXp.Here(Me)) };
                    return true;
                case "rested_ledger":
                {
                    var name = (string)args["name"];
                    // local is the last sample held for that name and may be null; its age is
                    // measured on Unity time.
                    var local = RestedServer.LastSample(name);
                    result = new
                    {
                        active = RestedServer.Active,
                        entry = RestedServer.Get(name),
                        local = local == null ? null : new
                        {
                            ageSeconds = Math.Round(Time.time - local.Time, 1),
                            comfort = local.Comfort,
                            claimed = local.Claimed,
                            serverComfort = local.ServerComfort,
                            rested = local.Rested,
                            shelter = local.Shelter,
                            bed = local.Bed,
                            camp = local.Camp,
                            where = local.Where
                        },
                        allowance = RestedServer.Allowance(name)
                    };
                    return true;
                }
                case "rested_shift":
                    // Shifts the named ledger entry by hours, defaulting to 8, and returns the
                    // entry after the shift.
                    result = new { ok = RestedServer.TestShift((string)args["name"], (double?)args["hours"] ?? 8), entry = RestedServer.Get((string)args["name"]) };
                    return true;
                case "rested_server_set":
                    RestedServer.TestSet((string)args["name"], (long?)args["bank"], (int?)args["comfort"], (double?)args["hoursAgo"], (string)args["where"]);
                    result = new { entry = RestedServer.Get((string)args["name"]) };
                    return true;
                case "rested_check":
                {
                    // Defaults simulate a rested, sheltered player with comfort 10 at the world
                    // origin.
                    var sample = RestedServer.Check((string)args["name"], (bool?)args["rested"] ?? true, (int?)args["comfort"] ?? 10,
                        (bool?)args["shelter"] ?? true, new Vector3((float?)args["x"] ?? 0f, (float?)args["y"] ?? 0f, (float?)args["z"] ?? 0f));
                    result = new { comfort = sample.Comfort, claimed = sample.Claimed, serverComfort = sample.ServerComfort, bed = sample.Bed, camp = sample.Camp, where = sample.Where };
                    return true;
                }
                case "rested_claim_bed":
                {
                    // Unknown objects or characters throw, so nothing is written unless both are
                    // found.
                    var zdo = ZDOMan.instance.GetZDO(ParseZdo((string)args["zdo"])) ?? throw new ArgumentException("no such object here");
                    var rec = CharacterServer.ByName((string)args["name"]) ?? throw new ArgumentException("no such character");
                    // Ownership is taken first when this peer does not own the object, so the
                    // owner fields below are written from this session.
                    if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                    zdo.Set(ZDOVars.s_owner, rec.PlayerId);
                    zdo.Set(ZDOVars.s_ownerName, rec.Name);
                    // Returning owner alongside expected lets the caller confirm the bed now
                    // records that character's player id.
                    result = new { owner = zdo.GetLong(ZDOVars.s_owner), expected = rec.PlayerId };
                    return true;
                }
                case "rested_savecheck":
                {
                    // Missing fields default to level 1, xp 0, an empty class id and rested 0.
                    SaveSummary sum(JToken j) => new SaveSummary { Level = (int?)j["level"] ?? 1, Xp = (long?)j["xp"] ?? 0, ClassId = (string)j["class"] ?? "", RestedXp = (long?)j["rested"] ?? 0 };
                    var before = sum(args["before"]);
                    var now = sum(args["now"]);
                    var creditXp = (long?)args["creditXp"] ?? 0;
                    result = new
                    {
                        rejected = AntiCheat.CheckSave(before, now, (float?)args["seconds"] ?? 60, before.ClassId, 0, 0, 0, creditXp),
                        unbacked = AntiCheat.CheckSave(before, now, (float?)args["seconds"] ?? 60, before.ClassId)
                    };
                    return true;
                }
            }
            // An unknown command leaves result null and reports it unhandled.
            return false;
        }

        /// <summary>
        /// Throws with the raw prefab argument in the message when no consumable matches.
        /// </summary>
        private static Consumables.Def Def(JObject args) =>
            Consumables.Find((string)args["prefab"]) ?? throw new ArgumentException($"no consumable '{args["prefab"]}'");

        /// <summary>
        /// Sums stack sizes of bag items whose drop prefab name matches; items without a drop
        /// prefab are ignored, e.g. stacks of 5 and 3 give 8.
        /// </summary>
        private static int Count(string prefab) =>
            Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>
        /// Food value is reported only for food defs and is 0 otherwise; valid is false when the
        /// prefab is missing or ObjectDB is not loaded.
        /// </summary>
        private static object DescribeDef(Consumables.Def d) => new
        {
            d.prefab, d.name, d.kind, d.tier, d.Slot, profession = d.ProfessionName, d.skill, d.station, d.stationLevel,
            d.duration, d.stats, d.element, d.resist, d.heal, d.resource, d.over,
            d.stamina, d.amount, d.epic, d.xp, d.power, d.radius, d.gadget,
            d.strength, d.channel, d.cures, food = d.IsFood ? d.food : 0f, d.Registered, Missing = d.Missing.ToArray(),
            valid = ObjectDB.instance?.GetItemPrefab(d.prefab) != null,
            requirements = d.Requirements.Select(r => r.Key + ":" + r.Value).ToArray()
        };

        /// <summary>
        /// A drinking snapshot with all numbers rounded to one decimal, including the potion
        /// cooldown and mana regen buffs still running.
        /// </summary>
        private static object DrinkState() => new
        {
            drinking = Consumables.Drinking,
            left = Math.Round(Consumables.DrinkLeft, 1),
            mana = Math.Round(Consumables.DrinkMana, 1),
            resource = Math.Round(ClassResource.Current, 1),
            max = Math.Round(ClassResource.Max, 1),
            resourceType = ClassResource.Type.ToString(),
            stamina = Math.Round(Me.GetStamina(), 1),
            emoting = Me.InEmote(),
            potionCooldown = Math.Round(Buffs.Remaining("potioncd"), 1),
            manaRegen = Math.Round(Buffs.Remaining("manaregen"), 1)
        };

        /// <summary>
        /// Builds the full consumable state: active slots with time left, this mod's status
        /// effects, the potion cooldown, resistances per element, the primary stat, the whole stat
        /// sheet, max health and current foods.
        /// </summary>
        private static object ConsumableState()
        {
            // The cache is invalidated first so the sheet reflects slot changes made by the
            // command just run.
            StatCalculator.Invalidate();
            var sheet = StatCalculator.Get(Me);
            var stats = new Dictionary<string, float>();
            // Each stat index from 0 up to StatSheet.Count minus 1 is cast to StatType and keyed
            // by its enum name.
            for (var i = 0; i < StatSheet.Count; i++) stats[((StatType)i).ToString()] = sheet[(StatType)i];
            return new
            {
                slots = Consumables.ActiveSlots().ToDictionary(kv => kv.Key, kv => (object)new
                { kv.Value.Key.prefab, kv.Value.Key.name, kv.Value.Key.kind, left = Math.Round(kv.Value.Value, 1) }),
                effects = Me.GetSEMan().GetStatusEffects().Where(se => se.name.StartsWith("ValheimMMO_"))
                    .Select(se => new { id = se.name, name = se.m_name, tooltip = se.m_tooltip, icon = se.m_icon != null }).ToArray(),
                potionCooldown = Math.Round(Buffs.Remaining("potioncd"), 1),
                resistances = Consumables.Elements.ToDictionary(e => e, e => Consumables.ResistPct(e)),
                primaryStat = Consumables.PrimaryStat(Me).ToString(),
                stats, maxHealth = Me.GetMaxHealth(),
                foods = Me.GetFoods().Select(f => f.m_item?.m_dropPrefab ? f.m_item.m_dropPrefab.name : "?").ToArray()
            };
        }
    }
}
