/*
 * Test-automation handlers for professions, profession ranks, gathering, recipe checks, enchanting
 * and crafted consumables, all acting on the local character `Me`. `TryHandleProfessions` switches
 * on a command string, reads its arguments from a JSON object, calls into the game systems and
 * puts an anonymous reply object in `result`. It returns false when the command is none of its
 * cases. `RankState` and `ProfState` are snapshots that several cases read after changing
 * something, so one reply shows the effect. Helpers that plant made-up custom data
 * (`MigrateCheck`, `EnchantCheck`) restore the keys they touched in finally blocks. The consumable
 * tests give the item, use it through the player's own `ConsumeItem`, and report the messages
 * counted from a `MessagesTotal` snapshot taken just before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Professions;
using ValheimMMO.Progression;
using ValheimMMO.Server;
using ValheimMMO.Stats;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Each case either computes its reply and returns true, or the method falls through the
        /// switch and returns false with `result` still null.
        /// </summary>
        static bool TryHandleProfessions(string cmd, JObject args, out object result)
        {
            // Builds a `SaveSummary` from a JSON description. The level defaults to 1, and
            // `scaled` defaults to true, which writes ProfScale "300". Skills are stored as
            // Prof.<name> and ranks as Rank.<name>. Every read uses `?.`, so a null token gives a
            // level-1, scaled summary with no skills. Example:
            // {"level":30,"skills":{"Mining":75.5},"ranks":{"Mining":2}} gives Level 30, ProfScale
            // "300", Prof.Mining "75.5" and Rank.Mining "2".
            static SaveSummary Sum(JToken s)
            {
                var t = new SaveSummary
                {
                    Level = (int?)s?["level"] ?? 1,
                };
                if ((bool?)s?["scaled"] ?? true)
                    t.Custom["ValheimMMO.ProfScale"] = "300";
                // Invariant culture keeps the decimal point a dot, so 75.5 is written as "75.5"
                // and never "75,5" on a comma-decimal locale.
                if (s?["skills"] is JObject sk)
                    foreach (var p in sk)
                        t.Custom["ValheimMMO.Prof." + p.Key] =
                            ((float)p.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (s?["ranks"] is JObject rk)
                    foreach (var p in rk)
                        t.Custom["ValheimMMO.Rank." + p.Key] = ((int)p.Value).ToString();
                return t;
            }

            // An out parameter must be assigned on every path; null is what an unknown command
            // leaves behind.
            result = null;
            switch (cmd)
            {
                case "prof_grant": // test setup: a character that already knows it
                {
                    // Every case that takes a profession name passes it through
                    // `Crafting.Canonical` first, and the returned string is what the later calls
                    // and the "Fishing" comparisons receive.
                    string p = Crafting.Canonical((string)args["profession"]);
                    // The skill is read as a nullable float, so a missing `skill` argument is
                    // passed on as null rather than as 0.
                    Crafting.GrantForTests(Me, p, (float?)args["skill"]);
                    result = ProfState(p);
                    return true;
                }
                case "prof_set_skill":
                {
                    string p = Crafting.Canonical((string)args["profession"]);
                    // Here the skill is required: Newtonsoft throws when a missing token is cast
                    // to a non-nullable float.
                    Crafting.SetSkill(Me, p, (float)args["skill"]);
                    result = ProfState(p);
                    return true;
                }
                case "prof_state":
                    // `max` is a literal 2, reported alongside the learned crafts; `MigrateCheck`
                    // uses the same number for its `overCap` test. `names` lists every name of
                    // both profession enums.
                    result = new
                    {
                        crafts = Crafting.LearnedCrafts(Me),
                        max = 2,
                        names = new
                        {
                            crafts = Enum.GetNames(typeof(CraftProfession)),
                            secondary = Enum.GetNames(typeof(SecondaryProfession)),
                        },
                    };
                    return true;
                case "prof_migrate_check":
                    result = MigrateCheck();
                    return true;
                case "prof_rank_state":
                {
                    string p = Crafting.Canonical((string)args["profession"]);
                    result = RankState(p);
                    return true;
                }
                case "prof_rank_train":
                {
                    string p = Crafting.Canonical((string)args["profession"]);
                    // `pay` defaults to true and tops up exactly the next rank's price.
                    // `goldBefore` is read after that top-up, so `goldBefore` minus `goldAfter` is
                    // what `Train` actually charged.
                    if ((bool?)args["pay"] ?? true)
                        Gold.Add(Me, ProfessionRanks.NextPrice(Me, p), false);
                    long before = Gold.Get(Me);
                    // On a refusal `Train` returns false and puts its reason in `why`, which the
                    // reply carries unchanged.
                    bool ok = ProfessionRanks.Train(Me, p, out string why);
                    result = new { ok, why, goldBefore = before, goldAfter = Gold.Get(Me), state = RankState(p) };
                    return true;
                }
                case "prof_rank_legacy":
                {
                    // An artisan grown before this existed: high skill, no rank.
                    string p = Crafting.Canonical((string)args["profession"]);
                    // `GrantAny` teaches the profession and sets the skill; `ClearRank` then
                    // removes any stored rank. This produces the high-skill, unranked state that
                    // `prof_rank_migrate` works on.
                    GrantAny(p, (float)args["skill"]);
                    ProfessionRanks.ClearRank(Me, p);
                    result = RankState(p);
                    return true;
                }
                case "prof_rank_forget":
                {
                    string p = Crafting.Canonical((string)args["profession"]);
                    // The unlearn call is chosen by kind: Fishing by exact name, then a
                    // `GatherProfession` name, then a `CraftProfession` name. These `TryParse`
                    // calls are case-sensitive. A name that matches none of them skips unlearning,
                    // but still has its rank cleared and its skill key removed.
                    if (p == "Fishing")
                        Fishing.Forget(Me);
                    else if (Enum.TryParse(p, out GatherProfession g))
                        Gathering.Unlearn(Me, g);
                    else if (Enum.TryParse(p, out CraftProfession c))
                        Crafting.Unlearn(Me, c);
                    ProfessionRanks.ClearRank(Me, p);
                    // The reply reports only whether `Crafting.Knows` still sees the profession
                    // after all three removals.
                    Me.m_customData.Remove("ValheimMMO.Prof." + p);
                    result = new { knows = Crafting.Knows(Me, p) };
                    return true;
                }
                case "prof_rank_migrate":
                    result = new { ranked = ProfessionRanks.Migrate(Me) };
                    return true;
                case "gather_item":
                {
                    // The learned list is captured first, so both the unlearn branch and the
                    // not-gatherable reply can show the state before anything changed.
                    string[] before = Gathering.Learned(Me).Select(x => x.ToString()).ToArray();

                    if (args["unlearn"] != null)
                    {
                        // `Enum.Parse` here ignores case and throws on an unknown name. This
                        // branch returns without gathering anything.
                        Gathering.Unlearn(Me, (GatherProfession)Enum.Parse(
                            typeof(GatherProfession), (string)args["unlearn"], true));
                        result = new
                        {
                            learnedBefore = before,
                            learnedAfter = Gathering.Learned(Me).Select(x => x.ToString()).ToArray(),
                        };
                        return true;
                    }

                    string item = (string)args["item"]
                        ?? throw new ArgumentException("item");

                    // For an item that no gathering profession covers, the reply is only
                    // `gatherable` false and the unchanged learned list.
                    if (!Gathering.IsGatherable(item, out GatherProfession prof))
                    {
                        result = new { item, gatherable = false, learnedNow = before };
                        return true;
                    }

                    bool learned = false;
                    string learnWhy = null;

                    // Unlearning is free, so learning is what the test pays for.
                    if ((bool?)args["learn"] == true && !Gathering.Knows(Me, prof))
                    {
                        Gold.Add(Me, 500, false);
                        learned = Gathering.Learn(Me, prof, out learnWhy);
                    }

                    float before0 = Gathering.Skill(Me, prof);
                    int msgBefore = MessagesTotal;
                    // `count` defaults to 1, and each iteration is one `OnGathered` call with
                    // amount 1. A count of 3 makes three calls; 0 or a negative count gathers
                    // nothing and reports equal before and after skills.
                    for (int i = 0; i < ((int?)args["count"] ?? 1); i++)
                        Gathering.OnGathered(Me, item, 1);

                    result = new
                    {
                        item,
                        gatherable = true,
                        prof = prof.ToString(),
                        knows = Gathering.Knows(Me, prof),
                        learned,
                        learnWhy,
                        learnedNow = Gathering.Learned(Me).Select(x => x.ToString()).ToArray(),
                        skillBefore = before0,
                        skillAfter = Gathering.Skill(Me, prof),
                        messages = MessagesSince(msgBefore),
                    };
                    return true;
                }
                case "recipe_info":
                {
                    var db = ObjectDB.instance;
                    result = ((JArray)args["prefabs"]).Select(p =>
                    {
                        string pf = (string)p;
                        // The log length is taken before resolving. `Skip(total)` then returns
                        // only the entries added while this prefab was checked, so each prefab's
                        // `why` holds just its own reasons.
                        int total = ResolverLog.Count;
                        var item = DoCraft.resolveItem(pf, null, 0, 0);
                        // Three separate gates are reported side by side: rank, guild and the
                        // reputation recipe gate. Rank and guild both receive
                        // `Recipe_Patch.Halt()` as their third argument.
                        bool craftable = ProfessionSkill.CraftableByRank(
                            pf, Player.m_localPlayer, Recipe_Patch.Halt());
                        bool guild = ProfessionGuilds.Craftable(pf, Player.m_localPlayer, Recipe_Patch.Halt());
                        bool gate = Reputation.RecipeGate.Allowed(pf, Player.m_localPlayer);
                        return new
                        {
                            prefab = pf,
                            item,
                            craftable,
                            guild,
                            gate,
                            profs = ItemMap.ItemProfession(pf)
                                .Select(x => x.Key.ToString() + ":" + x.Value).ToArray(),
                            level = ItemMap.RecipeLevel(pf, db),
                            wants = ItemMap.SkillRequirements(pf, db)
                                .Select(x => x.Key.ToString() + ":" + x.Value).ToArray(),
                            why = ResolverLog.Skip(total).ToArray(),
                        };
                    }).ToArray();
                    return true;
                }
                case "prof_gain":
                {
                    string p = Crafting.Canonical((string)args["profession"]);
                    // `times` defaults to 1. `before` and the message counter are taken once, so
                    // the reply covers every tick together.
                    int times = (int?)args["times"] ?? 1;
                    float before = Crafting.Skill(Me, p);
                    int msgBefore = MessagesTotal;
                    for (int i = 0; i < times; i++)
                    {
                        // A gather tick is what raises a gatherer; a craft tick is
                        // what raises a crafter. The recipe skill is forced for it.
                        ProfessionSkill.ForceRecipeSkill = (float?)args["recipeSkill"] ?? Crafting.Skill(Me, p);
                        // Gathering professions get a prefab matching their activity: Herbalism
                        // gets Raspberry, Logging gets Wood, Mining gets Stone, and any other
                        // gathering profession gets DeerHide. Fishing gets a Fish1 catch at the
                        // character's position. Every remaining profession is a direct `SkillUp`,
                        // with `amount` defaulting to 1.
                        if (Enum.TryParse(p, out GatherProfession g))
                            // A prefab each activity actually yields.
                            Gathering.OnGathered(Me, g switch
                            {
                                GatherProfession.Herbalism => "Raspberry",
                                GatherProfession.Logging => "Wood",
                                GatherProfession.Mining => "Stone",
                                _ => "DeerHide",
                            }, 1);
                        else if (p == "Fishing")
                            Fishing.OnCatch(Me, "Fish1", 1, Me.transform.position,
                                ZDOID.None, null, "none", false);
                        else
                            ProfessionSkill.SkillUp(Me, p, (float?)args["recipeSkill"] ?? Crafting.Skill(Me, p),
                                (float?)args["amount"] ?? 1f);
                        ProfessionSkill.ForceRecipeSkill = null;
                    }

                    // `before` and `after` both go through `Crafting.Skill`, whichever branch
                    // produced the gain.
                    result = new
                    {
                        before,
                        after = Crafting.Skill(Me, p),
                        messages = MessagesSince(msgBefore),
                        rank = RankState(p),
                    };
                    return true;
                }
                case "prof_rank_savecheck":
                    // Both save states are built by `Sum` from the `before` and `now` arguments;
                    // the reply is whatever `CheckSave` returns for that pair.
                    result = new
                    {
                        regressed = ProfessionRanks.CheckSave(Sum(args["before"]), Sum(args["now"])),
                    };
                    return true;
                case "prof_costs":
                    // The first four values are literals returned as written; the 500 matches the
                    // gold added before learning in `gather_item` and `GrantAny`. The arrays come
                    // straight from `ProfessionRanks`.
                    result = new
                    {
                        gold = 500,
                        npc = 750,
                        perRank = 500,
                        crafting = 500,
                        caps = ProfessionRanks.Caps,
                        levels = ProfessionRanks.Levels,
                        prices = ProfessionRanks.Prices,
                        names = ProfessionRanks.Names,
                    };
                    return true;
                case "enchant_apply":
                    result = EnchantApply(args);
                    return true;
                case "enchant_check":
                    result = EnchantCheck(args);
                    return true;
                case "bandage_test":
                    result = BandageTest(args);
                    return true;
                case "bandage_state":
                    result = new
                    {
                        channeling = FirstAid.Channeling,
                        left = FirstAid.ChannelLeft,
                        healed = FirstAid.LastHealed,
                        stopped = FirstAid.LastStop,
                        bandaged = Buffs.IsActive("bandaged"),
                        bandagedLeft = Buffs.Remaining("bandaged"),
                        hp = Me.GetHealth(),
                        maxHp = Me.GetMaxHealth(),
                    };
                    return true;
                case "bandage_interrupt":
                    // Takes 1 HP but never goes below 1, so this can't kill the character. At 50
                    // HP it leaves 49; at 1.5 HP it leaves 1.
                    Me.SetHealth(Mathf.Max(1f, Me.GetHealth() - 1f));
                    result = new { hp = Me.GetHealth() };
                    return true;
                case "salve_test":
                    result = SalveTest(args);
                    return true;
                case "bomb_test":
                    result = BombTest(args);
                    return true;
                case "bomb_state":
                    result = new
                    {
                        coolingDown = Buffs.IsActive("bombcd"),
                        cooldown = Buffs.Remaining("bombcd"),
                        hits = Engineering.LastThrowHits,
                        damage = Engineering.LastThrowDamage,
                    };
                    return true;
                case "scholar_test":
                    result = ScholarTest(args);
                    return true;
            }
            return false;
        }

        /// <summary>Teaches the profession if needed and sets its skill.</summary>
        static void GrantAny(string prof, float skill)
        {
            // Fishing is learned with 500 gold added first. Its failure reason is discarded, and
            // its skill is set whether or not learning succeeded.
            if (prof == "Fishing")
            {
                if (!Fishing.Knows(Me))
                {
                    Gold.Add(Me, 500, false);
                    Fishing.Learn(Me, out _);
                }
                Fishing.SetSkill(Me, skill);
                return;
            }

            // A gathering profession that cannot be learned throws with the refusal reason, so the
            // skill is set only once the profession is known.
            if (Enum.TryParse(prof, out GatherProfession g))
            {
                if (!Gathering.Knows(Me, g))
                {
                    Gold.Add(Me, 500, false);
                    if (!Gathering.Learn(Me, g, out string why))
                        throw new InvalidOperationException(why);
                }
                Gathering.SetSkill(Me, g, skill);
                return;
            }

            // Any name that is neither Fishing nor a gathering profession is handed to the craft
            // grant as is.
            Crafting.GrantForTests(Me, prof, skill);
        }

        static object RankState(string prof)
        {
            // `Caps` is indexed with rank - 1, so this relies on `Rank` returning at least 1; rank
            // 1 reads `Caps[0]`.
            int rank = ProfessionRanks.Rank(Me, prof);
            return new
            {
                profession = prof,
                knows = Crafting.Knows(Me, prof),
                skill = Crafting.Skill(Me, prof),
                rank,
                label = ProfessionRanks.Label(rank),
                cap = ProfessionRanks.Caps[rank - 1],
                stored = ProfessionRanks.Stored(Me.m_customData, prof),
                nextPrice = ProfessionRanks.NextPrice(Me, prof),
                nextLevel = ProfessionRanks.NextLevel(Me, prof),
                nextLine = ProfessionRanks.NextLine(Me, prof),
                level = ProgressionGuard.LevelOf(Me),
                gold = Gold.Get(Me),
            };
        }

        static object ProfState(string prof) => new
        {
            profession = prof,
            knows = Crafting.Knows(Me, prof),
            skill = Crafting.Skill(Me, prof),
            crafts = Crafting.LearnedCrafts(Me),
        };

        /// <summary>
        /// Runs the old-save migration on a made-up character state, twice, and
        /// restores the real data afterwards.
        /// </summary>
        static object MigrateCheck()
        {
            // Each of the three keys is saved, with null recorded for a key that was absent. This
            // lets the restore remove keys that did not exist, rather than writing them back as
            // empty.
            Dictionary<string, string> saved = new[] { "ValheimMMO.Crafts", "ValheimMMO.Secondary", "ValheimMMO.Prof.Alchemy" }
                .ToDictionary(k => k, k => Me.m_customData.TryGetValue(k, out string v) ? v : null);
            try
            {
                // The fixture is two crafts already taken, plus Alchemy listed among the
                // secondaries with a stored skill of 42.
                Me.m_customData["ValheimMMO.Crafts"] = "Blacksmithing,Leatherworking";
                Me.m_customData["ValheimMMO.Secondary"] = "Cooking,Alchemy";
                Me.m_customData["ValheimMMO.Prof.Alchemy"] = "42";

                int first = Crafting.Migrate(Me);
                string crafts = Me.m_customData["ValheimMMO.Crafts"];
                string secondary = Me.m_customData["ValheimMMO.Secondary"];
                // `Migrate` runs a second time on its own output. `idempotent` holds only when
                // both strings are unchanged and that second run reports 0.
                int second = Crafting.Migrate(Me);
                bool unchanged = Me.m_customData["ValheimMMO.Crafts"] == crafts
                    && Me.m_customData["ValheimMMO.Secondary"] == secondary;
                float alchemy = Crafting.Skill(Me, "Alchemy");

                // With the migrated list in place, learning Tailoring is expected to fail.
                // `refusedThird` is true when `Learn` returns false. Alchemy is then unlearned and
                // the crafts that remain are counted.
                bool refused = !Crafting.Learn(Me, CraftProfession.Tailoring, out string refusal);
                Crafting.Unlearn(Me, CraftProfession.Alchemy);
                int left = Crafting.LearnedCrafts(Me).Count;

                return new
                {
                    migrated = first,
                    migratedAgain = second,
                    idempotent = unchanged && second == 0,
                    crafts,
                    secondary,
                    alchemySkill = alchemy,
                    overCap = crafts.Split(',').Length > 2,
                    refusedThird = refused,
                    refusal,
                    craftsLeft = left,
                };
            }
            finally
            {
                // The restore runs even when migration or `Learn` throws, so the character's real
                // values for these three keys survive the check.
                foreach (var kv in saved)
                {
                    if (kv.Value == null)
                        Me.m_customData.Remove(kv.Key);
                    else
                        Me.m_customData[kv.Key] = kv.Value;
                }
            }
        }

        /// <summary>Some gear the character can actually carry, not one on the bench.</summary>
        static ItemDrop.ItemData GearToEnchant(JObject args)
        {
            if ((bool?)args["give"] == true)
            {
                ItemDrop.ItemData made = null;

                // Rolls up to 40 times until the gear is enchantable and, when a `weapon` argument
                // is present, is also a weapon. Rarity is parsed ignoring case, with the enum
                // value 1 as fallback, and the role is always Melee. The check after the loop
                // rejects only a null roll or a failed `AddItem`, so the 40th roll is returned as
                // it is.
                for (int i = 0; i < 40 && (made == null || !Enchants.IsEnchantable(made)
                    || ((string)args["weapon"] != null && !made.IsWeapon())); i++)
                    made = LootRoller.CreateGear((int?)args["tier"] ?? 1,
                        (Rarity)(Enum.TryParse((string)args["rarity"], true, out Rarity r) ? (int)r : 1),
                        ItemRole.Melee);

                if (made == null || !Player.m_localPlayer.GetInventory().AddItem(made))
                    throw new InvalidOperationException("could not make gear");
                return made;
            }

            string prefab = (string)args["prefab"];

            // Without `give`, the first enchantable item in the inventory is used, filtered by
            // drop-prefab name when `prefab` is given. No match throws.
            return Player.m_localPlayer.GetInventory().GetAllItems()
                .FirstOrDefault(i => Enchants.IsEnchantable(i)
                    && (prefab == null || i.m_dropPrefab != null && i.m_dropPrefab.name == prefab))
                ?? throw new ArgumentException("no enchantable item in the bags (use give:true)");
        }

        /// <summary>
        /// Enchant one piece and say what happened, with its real tooltip so the
        /// displayed budget can be checked against the rolled one.
        /// </summary>
        static object EnchantApply(JObject args)
        {
            ItemDrop.ItemData item = GearToEnchant(args);

            var legalOptions = Enchants.Options(item);

            // `stat` is parsed ignoring case; otherwise the first legal option is used, so an item
            // with no options throws at `legalOptions[0]`.
            StatType stat = Enum.TryParse((string)args["stat"], true, out StatType parsed)
                ? parsed : legalOptions[0];

            // With `mats`, the exact cost items and gold are given first, so a refusal cannot be
            // caused by missing materials.
            if ((bool?)args["mats"] == true)
            {
                ReforgeCost c = Enchants.Cost(Player.m_localPlayer, item);
                foreach (var kv in c.Items)
                    Give(kv.Key, kv.Value);
                Gold.Add(Player.m_localPlayer, c.Gold, true);
            }

            // The stat total is computed before enchanting and returned as `bareTooltipStat`.
            float before = StatCalculator.Compute(Player.m_localPlayer)[stat];
            bool wasEquipped = item.m_equipped;
            // `DoEnchant` returns null on success and a reason otherwise; that is how `ok` is
            // derived.
            string why = Enchants.DoEnchant(Player.m_localPlayer, item, stat, out int points,
                (bool?)args["station"] == true);

            // The tooltip is rendered after the enchant, and the reply only checks it for the text
            // "Enchanted:".
            string tip = ItemDrop.ItemData.GetTooltip(item, item.m_quality, false,
                Game.m_worldLevel, 0, false);

            return new
            {
                ok = why == null,
                why,
                name = ItemCodec.DisplayName(item),
                level = LootRoller.ItemLevel(item),
                stat = stat.ToString(),
                value = points,
                options = legalOptions.Select(o => o.ToString() + ":" + Enchants.ValueFor(item, o)).ToArray(),
                budget = Enchants.Points(item),
                skill = Enchants.RequiredSkill(item),
                enough = Reforge.BudgetProblem(item, false),
                tooltipSaysEnchanted = tip.Contains("Enchanted:"),
                marker = item.m_customData.TryGetValue("ValheimMMO.Enchant", out string m) ? m : null,
                equipped = wasEquipped,
                bareTooltipStat = before,
            };
        }

        /// <summary>
        /// Is a budget over the pool recognised as bad BEFORE anyone pays for
        /// a roll? Checked without applying it; the marker is put back afterwards.
        /// </summary>
        static object EnchantCheck(JObject args)
        {
            ItemDrop.ItemData i = GearToEnchant(args);

            string before = i.m_customData.TryGetValue("ValheimMMO.Enchant", out string m) ? m : null;
            try
            {
                string stat = (string)args["stat"] ?? "Crit";
                // The planted marker is "<stat>|<value>", defaulting to "Crit|1"; stat Haste with
                // value 12 gives "Haste|12". `points` is 0 when the stat name is not a `StatType`.
                i.m_customData["ValheimMMO.Enchant"] = stat + "|" + ((int?)args["value"] ?? 1);

                return new
                {
                    why = Reforge.BudgetProblem(i, false),
                    points = Enum.TryParse(stat, true, out StatType t)
                        ? Enchants.ValueFor(i, t) : 0,
                };
            }
            finally
            {
                // The previous marker is put back, or removed when there was none, even if the
                // budget check throws.
                if (before == null)
                    i.m_customData.Remove("ValheimMMO.Enchant");
                else
                    i.m_customData["ValheimMMO.Enchant"] = before;
            }
        }

        /// <summary>
        /// An unknown prefab throws, and the message includes the name that was asked for.
        /// </summary>
        static Consumables.Def DefOf(JObject args) =>
            Consumables.Find((string)args["prefab"])
            ?? throw new ArgumentException($"no consumable '{args["prefab"]}'");

        /// <summary>
        /// Use a bandage and report the channel it started and the item use.
        /// </summary>
        static object BandageTest(JObject args)
        {
            Consumables.Def d = DefOf(args);
            Give(d.prefab, 1);

            // Both flags default to on, and only an explicit false skips them. Hurting sets health
            // to 40% of maximum, e.g. 80 of 200. Reset sets the "bandaged" buff with a duration of
            // 0.
            if ((bool?)args["hurt"] != false)
                Me.SetHealth(Me.GetMaxHealth() * 0.4f);

            if ((bool?)args["reset"] != false)
                Buffs.Add("bandaged", 0f);

            int msgBefore = MessagesTotal;
            var item = Find(d.prefab);
            // The bandage goes through the player's normal consume path; the reply pairs the
            // messages it produced with the channel state right afterwards.
            bool consumed = Player.m_localPlayer.ConsumeItem(Player.m_localPlayer.GetInventory(), item, false);

            return new
            {
                consumed,
                messages = MessagesSince(msgBefore),
                channeling = FirstAid.Channeling,
                wouldHeal = FirstAid.HealTotal(Me, d),
                hp = Me.GetHealth(),
            };
        }

        static object SalveTest(JObject args)
        {
            Consumables.Def d = DefOf(args);
            Give(d.prefab, 1);

            // Poison first, drink, then check what the drink did.
            bool hadIt;
            if ((bool?)args["poison"] != false)
                Me.GetSEMan().AddStatusEffect(SEMan.s_statusEffectPoison, true);
            // Poisoning defaults to on. `hadIt` is read whether or not poison was applied, so with
            // `poison` false it reports whatever state was already there.
            hadIt = Me.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison);

            int msgBefore = MessagesTotal;
            bool consumed = Player.m_localPlayer.ConsumeItem(
                Player.m_localPlayer.GetInventory(), Find(d.prefab), false);

            return new
            {
                consumed,
                hadPoison = hadIt,
                stillPoisoned = Me.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison),
                messages = MessagesSince(msgBefore),
            };
        }

        static object BombTest(JObject args)
        {
            Consumables.Def d = DefOf(args);

            // Detonation on its own, where it lands.
            if ((bool?)args["direct"] == true)
            {
                // Direct mode detonates 6 units in front of the character without using an item.
                // `byLevel` is the def's power times `AbilityKit.DmgAt` at levels 1, 20, 40 and
                // 60.
                Vector3 p = Me.transform.position + Me.transform.forward * 6f;
                float dmg = Engineering.BombDamage(Me, d);
                int hit = Engineering.Detonate(Me, p, d, dmg);
                return new
                {
                    damage = dmg,
                    hit,
                    byLevel = new[] { 1, 20, 40, 60 }
                        .Select(l => d.power * AbilityKit.DmgAt(l)).ToArray(),
                };
            }

            Give(d.prefab, 1);
            // The "bombcd" buff is set with a duration of 0 before the throw; the reply then reads
            // `Remaining("bombcd")`.
            Buffs.Add("bombcd", 0f);

            int msgBefore = MessagesTotal;
            bool consumed = Player.m_localPlayer.ConsumeItem(
                Player.m_localPlayer.GetInventory(), Find(d.prefab), false);

            return new
            {
                consumed,
                messages = MessagesSince(msgBefore),
                cooldown = Buffs.Remaining("bombcd"),
            };
        }

        static object ScholarTest(JObject args)
        {
            // Use it, so the bonus is measured as CONSUMING one boosts, not merely
            // as holding one.
            Consumables.Def d = DefOf(args);
            Give(d.prefab, 1);

            // `active` maps each active slot to the prefab of the def stored in its value's `Key`.
            bool used = Player.m_localPlayer.ConsumeItem(
                Player.m_localPlayer.GetInventory(), Find(d.prefab), false);

            return new
            {
                consumed = used,
                bonus = Consumables.XpBonus(),
                slot = d.Slot,
                active = Consumables.ActiveSlots().ToDictionary(
                    kv => kv.Key, kv => kv.Value.Key.prefab),
            };
        }
    }
}
