/*
 * Runs the profession-scale commands for test automation. A switch on the command name picks a
 * case, the case builds an anonymous result object and returns true, and unknown names fall
 * through to false. Some cases only read profession, specialization, disenchant or recipe state.
 * Others change the skill, rank, gold, inventory or custom data of the player returned by Me. Only
 * prof_skillup_sim and prof_scale_check put the values they change back afterward. The local Sum
 * function turns JSON input into save summaries for spec_savecheck.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Professions;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Returns true and sets result when cmd names one of the cases below, and returns false
        /// with result still null otherwise.
        /// </summary>
        static bool TryHandleProfessionScale(string cmd, JObject args, out object result)
        {
            // Sets the out parameter first, so the fall-through path at the end returns with
            // result null.
            result = null;
            switch (cmd)
            {
                case "prof_data":
                    // Loads the profession data before any of its properties are read. The
                    // consumables figure adds the consumables that carry a non-empty spec to the
                    // gems flagged IsSpec.
                    ProfessionData.Ensure();
                    result = new
                    {
                        path = ProfessionData.LoadedFrom,
                        maxSkill = ProfessionData.MaxSkill,
                        primaryLimit = ProfessionSwitches.PrimaryLimit,
                        tierBase = ProfessionData.TierBase,
                        bands = ProfessionData.Bands,
                        chances = ProfessionData.Chances,
                        gainPerUp = ProfessionData.GainPerUp,
                        specSkill = ProfessionData.SpecSkill,
                        specPrice = ProfessionData.SpecPrice,
                        respecPrice = ProfessionData.RespecPrice,
                        nodes = ProfessionData.Nodes.Count,
                        specs = ProfessionData.Specs.Count,
                        consumables = Consumables.All.Count(c => !string.IsNullOrEmpty(c.spec))
                                    + Loot.Gems.All.Count(g => g.IsSpec),
                        caps = ProfessionRanks.Caps,
                        levels = ProfessionRanks.Levels,
                        prices = ProfessionRanks.Prices
                    };
                    return true;

                case "node_info":
                    // Expects args["items"] to be an array of item names and returns one entry per
                    // name, in the same order.
                    result = ((JArray)args["items"]).Select(t =>
                    {
                        string item = (string)t;
                        GatherProfession p;
                        bool gatherable = Gathering.IsGatherable(item, out p);
                        float s = ProfessionData.NodeSkill(item);
                        // The color is filled in only when the item is gatherable, a local player
                        // exists and the player knows the profession; otherwise it stays null.
                        System.Nullable<SkillColor> col = (gatherable && Player.m_localPlayer != null
                                                           && Gathering.Knows(Me, p))
                            ? (System.Nullable<SkillColor>)ProfessionData.ColorOf(Gathering.Skill(Me, p), s)
                            : null;
                        // The hover line needs only a gatherable item and a local player, so it
                        // can be present even when the color is null because the profession is not
                        // learned.
                        string hover = (gatherable && Player.m_localPlayer != null) ? GatherHover.LineFor(Me, item) : null;
                        return new
                        {
                            item,
                            gatherable,
                            profession = gatherable ? p.ToString() : null,
                            level = s,
                            color = col.HasValue ? col.Value.ToString() : null,
                            hover
                        };
                    }).ToArray();
                    return true;

                case "prof_colors":
                    result = ((JArray)args["pairs"]).Select(t =>
                    {
                        // Each pair is a two-element array [skill, recipeSkill]; for example, [50,
                        // 40] reports ColorOf(50, 40) and the chance ChanceOf gives for that
                        // color.
                        float skill = (float)t[0], rec = (float)t[1];
                        SkillColor col = ProfessionData.ColorOf(skill, rec);
                        return new
                        {
                            skill,
                            recipeSkill = rec,
                            color = col.ToString(),
                            chance = ProfessionData.ChanceOf(col)
                        };
                    }).ToArray();
                    return true;

                case "prof_skillup_sim":
                {
                    // Defaults to Blacksmithing when no profession is given, and puts the name
                    // into its canonical form before any lookup.
                    string prof = Crafting.Canonical((string)args["profession"] ?? "Blacksmithing");
                    float  skill = (float)args["skill"], rec = (float)args["recipeSkill"];
                    // The roll count defaults to 400. A roll count of 0 skips the loop and makes
                    // rate 0 divided by 0, which is NaN as a float.
                    int   rolls = (int?)args["rolls"] ?? 400, ups = 0;
                    // Grants the profession through GrantAny when the player does not know it yet,
                    // so the SkillUp calls below have a profession to work on.
                    if (!Crafting.Knows(Me, prof)) GrantAny(prof, skill);
                    // Saves the current skill and stored rank so they can be put back after the
                    // simulation.
                    float skillWas = Crafting.Skill(Me, prof);
                    int levelWas = ProfessionRanks.Stored(Me.m_customData, prof);
                    ProfessionRanks.SetRank(Me, prof, 4);
                    // The color, and from it the predicted chance, comes from the requested
                    // numbers, not from the player's current skill.
                    SkillColor col = ProfessionData.ColorOf(skill, rec);
                    for (int i = 0; i < rolls; i++)
                    {
                        // Resets the skill before every roll, so each roll starts from the same
                        // value and ups counts independent successes that can be compared with the
                        // predicted chance.
                        Crafting.SetSkill(Me, prof, skill);
                        if (ProfessionSkill.SkillUp(Me, prof, rec, 1f)) ups++;
                    }
                    // Puts the saved skill back. The rank is restored only when a positive level
                    // was stored, so a profession with no stored level keeps rank 4.
                    Crafting.SetSkill(Me, prof, skillWas);
                    if (levelWas > 0) ProfessionRanks.SetRank(Me, prof, levelWas);
                    result = new { profession = prof, skill, recipeSkill = rec, color = col.ToString(),
                                   predicted = ProfessionData.ChanceOf(col), rolls, ups, rate = (float)ups / rolls };
                    return true;
                }

                case "prof_scale_check":
                {
                    // These keys are cleared for the check. Each value is recorded first, with
                    // null marking a key that was absent.
                    var keys = new List<string> { "ValheimMMO.Prof.Mining", "ValheimMMO.Prof.Blacksmithing",
                                                  "ValheimMMO.ProfScale" };
                    // Also includes any existing specialization keys that mention Whetstone, so
                    // they are removed and later restored together with the profession keys.
                    keys.AddRange(Me.m_customData.Keys.Where(k => k != null && k.Contains(".Spec.") && k.Contains("Whetstone")).ToList());
                    var before = keys.ToDictionary(k => k, k => Me.m_customData.TryGetValue(k, out var s) ? s : null);
                    try
                    {
                        // Clears every tracked key, including the scale marker, and then writes a
                        // Mining value of "40" and a Blacksmithing value of "10" as the starting
                        // state.
                        foreach (var k in keys) Me.m_customData.Remove(k);
                        Me.m_customData["ValheimMMO.Prof.Mining"] = "40";
                        Me.m_customData["ValheimMMO.Prof.Blacksmithing"] = "10";

                        float miningBefore = Crafting.Skill(Me, "Mining");
                        // Runs MigrateScale twice on the same data. The caller can then compare
                        // the first return value, the skills between the two passes and the second
                        // return value to see what a repeated pass does.
                        int firstPass = ProfessionRanks.MigrateScale(Me);
                        var skillsBefore = new Dictionary<string, float> {
                            { "Mining",        Crafting.Skill(Me, "Mining") },
                            { "Blacksmithing", Crafting.Skill(Me, "Blacksmithing") } };
                        int secondPass = ProfessionRanks.MigrateScale(Me);

                        // Reports the scale-marker key as it stands after both passes, or null if
                        // absent, together with the raw stored Mining string.
                        result = new
                        {
                            miningBefore,
                            placeholder = firstPass,
                            skillsBefore,
                            afterOneOff = secondPass,
                            envelopeKey = Me.m_customData.TryGetValue("ValheimMMO.ProfScale", out var s) ? s : null,
                            levelPreserved = Me.m_customData["ValheimMMO.Prof.Mining"]
                        };
                    }
                    finally
                    {
                        // Runs even if the migration throws. Keys that were absent before are
                        // removed, and every other key gets its saved value back.
                        foreach (var kv in before)
                        {
                            if (kv.Value == null) Me.m_customData.Remove(kv.Key);
                            else Me.m_customData[kv.Key] = kv.Value;
                        }
                    }
                    return true;
                }

                case "spec_state":
                {
                    // Only reads state: the profession entry, the current and purchasable
                    // specialization, the price, gold, and each spec's block reason and recipe
                    // prefabs.
                    string prof = Crafting.Canonical((string)args["profession"]);
                    result = new
                    {
                        profession   = prof,
                        unlocked     = Crafting.Knows(Me, prof),
                        skill        = Crafting.Skill(Me, prof),
                        current      = Specializations.Current(Me, prof),
                        price        = Specializations.PriceFor(Me, prof),
                        gold         = Currency.Gold.Get(Me),
                        specs        = ProfessionData.SpecsOf(prof).Select(s => new
                        {
                            id       = s.Id,
                            name     = s.Name,
                            blocked  = Specializations.Block(Me, s),
                            recipes  = Specializations.RecipesOf(s.Id).Select(r => r.prefab).ToArray()
                        }).ToArray()
                    };
                    return true;
                }

                case "spec_choose":
                {
                    string id = (string)args["spec"];
                    var s = ProfessionData.SpecById(id);
                    if (s == null) throw new ArgumentException("no specialization " + id);
                    // When pay is omitted or true, gold equal to the spec price is added first.
                    // Before is read after that grant, so before minus after shows only what
                    // Choose charged.
                    if ((bool?)args["pay"] ?? true)
                        Currency.Gold.Add(Me, Specializations.PriceFor(Me, s.Profession), false);
                    long before = Currency.Gold.Get(Me);
                    bool ok = Specializations.Choose(Me, id, out string why);
                    result = new { ok, why, before, after = Currency.Gold.Get(Me),
                                   current = Specializations.Current(Me, s.Profession) };
                    return true;
                }

                case "spec_craft":
                {
                    // Throws for an unknown prefab, so callers get an error rather than a result
                    // with ok set to false.
                    var def = Consumables.Find((string)args["prefab"]);
                    if (def == null) throw new ArgumentException("no consumable " + args["prefab"]);
                    var notGiven = new List<string>();
                    // When mats is omitted or true, each requirement is created with its required
                    // amount. A requirement that does not fit in the inventory is recorded instead
                    // of added.
                    if ((bool?)args["mats"] ?? true)
                    {
                        foreach (var req in def.Requirements)
                        {
                            var mat = Loot.ItemCodec.NewItem(req.Key, req.Value, 1)
                                      ?? throw new ArgumentException("no item " + req.Key);
                            if (!Me.GetInventory().AddItem(mat))
                                notGiven.Add(req.Value.ToString() + " " + req.Key);
                        }
                    }
                    // Comparing the count of this prefab before and after the craft gives how many
                    // were made.
                    int countBefore = Count(def.prefab);
                    // A non-null reason means failure. If any material could not be given, the
                    // craft is skipped and a setup message is returned instead.
                    string why = notGiven.Count > 0
                        ? "test setup: the bags are full, not given: " + string.Join(", ", notGiven.ToArray())
                        : Consumables.TryCraft(Me, def, true);
                    // Among the items of this prefab, one bound to the player is picked first,
                    // because true sorts ahead of false in a descending order. The binding fields
                    // below then describe that item.
                    var made = Me.GetInventory().GetAllItems()
                        .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == def.prefab)
                        .OrderByDescending(i => Loot.Binding.IsBoundTo(i, Me.GetPlayerName()))
                        .FirstOrDefault();
                    result = new
                    {
                        ok          = why == null,
                        why,
                        made        = Count(def.prefab) - countBefore,
                        spec        = def.spec,
                        bind        = def.bind,
                        bindPickup  = made != null && Loot.Binding.Get(made) == Loot.BindType.Pickup,
                        boundToMe   = made != null && Loot.Binding.IsBoundTo(made, Me.GetPlayerName()),
                        tradable    = made != null && Loot.Binding.CanTrade(made)
                    };
                    return true;
                }

                case "spec_set":
                    // Overwrites the specialization directly through SetForTests and then reads it
                    // back, putting the profession name into canonical form for both calls.
                    Specializations.SetForTests(Me, Crafting.Canonical((string)args["profession"]),
                                                  (string)args["spec"]);
                    result = new { spec = Specializations.Current(Me,
                                   Crafting.Canonical((string)args["profession"])) };
                    return true;

                case "spec_savecheck":
                    // Both summaries are built by Sum from the before and now JSON objects.
                    result = new { problem = Specializations.CheckSave(Sum(args["before"]), Sum(args["now"])) };
                    return true;

                case "disenchant_need":
                {
                    // The tier defaults to 0 and the rarity to Uncommon. Rarity parsing ignores
                    // case, and an unknown rarity name makes Enum.Parse throw.
                    var tier = (int?)args["tier"] ?? 0;
                    var rar  = (Loot.Rarity)Enum.Parse(typeof(Loot.Rarity),
                                 (string)args["rarity"] ?? Loot.Rarity.Uncommon.ToString(), true);
                    result = new { tier, rarity = rar.ToString(),
                                   skill      = ProfessionData.DisenchantSkill(tier, rar),
                                   gateOn     = ProfessionSwitches.DisenchantGateOn };
                    return true;
                }

                case "disenchant_dust":
                {
                    // Makes a fresh item and applies the requested rarity and tier to it, so dust
                    // is computed for a controlled item rather than one from the inventory.
                    string prefab = (string)args["prefab"] ?? "ArmorLeatherChest";
                    var rar  = (Loot.Rarity)Enum.Parse(typeof(Loot.Rarity),
                                 (string)args["rarity"] ?? Loot.Rarity.Uncommon.ToString(), true);
                    int tier = (int?)args["tier"] ?? 0;
                    var it   = Loot.ItemCodec.NewItem(prefab, 1, 1)
                               ?? throw new ArgumentException("no item " + prefab);
                    Loot.LootRoller.ApplyRarity(it, rar, tier,
                        Loot.ItemRole.Any, null, true, true);

                    // Enchanting is granted at skill 1 when unknown. A given skill then overrides
                    // it, and without one the current skill is used.
                    if (!Crafting.Knows(Me, "Enchanting")) GrantAny("Enchanting", 1f);
                    if (args["skill"] != null) Crafting.SetSkill(Me, "Enchanting", (float)args["skill"]);

                    int dust = Loot.Enchants.DustFrom(Me, it);

                    result = new
                    {
                        dust,
                        block       = Loot.Enchants.DisenchantBlock(Me, it),
                        skill       = Crafting.Skill(Me, "Enchanting"),
                        rank        = Loot.Reforge.Tier(it),
                        rarity      = Loot.LootRoller.GetRarity(it).ToString()
                    };
                    return true;
                }

                case "recipe_color":
                {
                    // When there is no ObjectDB instance, every prefab gets a null recipe and
                    // reports found as false.
                    var db = ObjectDB.instance;
                    result = ((JArray)args["prefabs"]).Select(t =>
                    {
                        string prefab = (string)t;
                        var r = db?.m_recipes.FirstOrDefault(x => x.m_item != null
                                                                  && x.m_item.gameObject.name == prefab);
                        // The needed skill comes back through the out parameter. A null profession
                        // leaves learned false and the skill line null.
                        string pid = Crafting.RecipeProfession(r, out float needed);
                        var col = Crafting.ColorOfRecipe(Me, r);
                        return new
                        {
                            prefab,
                            found        = r != null,
                            profession   = pid,
                            neededSkill  = needed,
                            learned      = pid != null && Crafting.Knows(Me, pid),
                            color        = col?.ToString(),
                            chance       = col.HasValue ? ProfessionData.ChanceOf(col.Value) : -1f,
                            spec         = Crafting.SpecOf(prefab),
                            skillLine    = pid == null ? null :
                                           ProfessionData.SkillUpLine(Me, pid, needed)
                        };
                    }).ToArray();
                }
                return true;

                case "primary_check":
                {
                    var results = new List<object>();
                    foreach (JToken t in (JArray)args["professions"])
                    {
                        string name = (string)t;
                        // In forget mode each listed profession is unlearned and the loop
                        // continues, so no result entries are added and only the final primary
                        // count shows the effect.
                        if ((bool?)args["forget"] ?? false)
                        {
                            string keyName = Crafting.Canonical(name);
                            if (Enum.TryParse<GatherProfession>(keyName, out var g)) Gathering.Unlearn(Me, g);
                            else if (Enum.TryParse<CraftProfession>(keyName, out var c)) Crafting.Unlearn(Me, c);
                            continue;
                        }
                        // Adds Max(500, 750) gold, which is 750, before every learn attempt.
                        Currency.Gold.Add(Me, System.Math.Max(500, 750), false);
                        string canon = Crafting.Canonical(name);
                        bool ok;
                        string why;
                        // Tries the gathering professions first, then the crafting ones, and
                        // throws for a name that is neither. Each result entry records the primary
                        // count just after that attempt.
                        if (Enum.TryParse<GatherProfession>(canon, out var gp)) ok = Gathering.Learn(Me, gp, out why);
                        else if (Enum.TryParse<CraftProfession>(canon, out var cp)) ok = Crafting.Learn(Me, cp, out why);
                        else throw new ArgumentException(name);
                        results.Add(new { profession = name, acceptedLearn = ok, detail = why,
                                          primaries = Crafting.PrimaryCount(Me) });
                    }
                    result = new { results, primaryLimit = ProfessionSwitches.PrimaryLimit,
                                   primaries = Crafting.PrimaryCount(Me) };
                    return true;
                }
            }

            // Every summary starts at Level 40 with the scale marker set to "300". Skills become
            // Prof keys written in the invariant culture, and specs become Spec keys. For example,
            // {"skills":{"Mining":12.5}} sets "ValheimMMO.Prof.Mining" to "12.5". A null token
            // yields only the base entries.
            Server.SaveSummary Sum(JToken t)
            {
                var summary = new Server.SaveSummary { Level = 40 };
                summary.Custom["ValheimMMO.ProfScale"] = "300";
                if (t?["skills"] is JObject skillsDoc)
                {
                    foreach (var entry in skillsDoc)
                        summary.Custom["ValheimMMO.Prof." + entry.Key] =
                            ((float)entry.Value).ToString(CultureInfo.InvariantCulture);
                }
                if (t?["specs"] is JObject specsDoc)
                {
                    foreach (var entry in specsDoc)
                        summary.Custom["ValheimMMO.Spec." + entry.Key] = (string)entry.Value;
                }
                return summary;
            }

            // Reached only when no case matched the command name.
            return false;
        }
    }
}
