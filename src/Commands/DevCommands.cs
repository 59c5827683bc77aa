/*
 * Adds the mod's console commands by running after the game's terminal initialisation, as a
 * Harmony postfix on Terminal.InitTerminal. Each command is a lambda that parses its own arguments
 * from args. It prints usage or returns quietly when the local player is missing or parsing fails,
 * and otherwise calls into the progression, class, loot, quest, world, party, stats, profession
 * and camp code. Most commands read Player.m_localPlayer when they run, not when they are
 * registered, so registering them before a character exists is fine. After its own commands,
 * Register calls other classes' RegisterCommands methods in a fixed order and logs one line.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Commands
{
    /// <summary>
    /// Console commands (type in the in-game console).
    /// </summary>
    [HarmonyPatch]
    internal static class DevCommands
    {
        /// <summary>
        /// Harmony runs this after every call to Terminal.InitTerminal, so the whole body,
        /// including the RegisterCommands calls at the end, runs again on each such call. The new
        /// ConsoleCommand objects are not stored here, and nothing else in this method refers to
        /// them.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        [HarmonyPostfix]
        private static void Register()
        {
            new Terminal.ConsoleCommand("mmo_givexp", "<amount> - grant XP to yourself", (args) =>
            {
                // The checks short-circuit left to right, so args[1] is read only when it exists
                // (args[0] is the command word). A non-numeric amount such as "abc" prints usage.
                // A negative amount such as "-50" parses and is passed on unchanged.
                if (Player.m_localPlayer == null || args.Length < 2 ||
                    !long.TryParse(args[1], out long amount))
                {
                    args.Context.AddString("Usage: mmo_givexp <amount>");
                    return;
                }
                // No reply is printed on success; any feedback has to come from AddXp itself.
                Progression.XpSystem.AddXp(Player.m_localPlayer, amount, Progression.XpSource.Admin);
            }, true);

            // With no argument this only prints the current mode. With an argument Enum.TryParse
            // accepts (case is ignored, so "TARGET" works), the mode is stored and the code falls
            // through to print it. Any other argument prints usage and returns before the status
            // line.
            new Terminal.ConsoleCommand("mmo_castfacing", "[camera|target|free] - where you face while a spell casts", (args) =>
            {
                if (args.Length >= 2 &&
                    Enum.TryParse(args[1], true, out Classes.AbilityRunner.CastFacingMode mode))
                {
                    // CastFacing is a static member of AbilityRunner, so the choice is held in
                    // static state and not on a player object.
                    Classes.AbilityRunner.CastFacing = mode;
                }
                else if (args.Length >= 2)
                {
                    args.Context.AddString("Usage: mmo_castfacing camera|target|free");
                    return;
                }
                args.Context.AddString("Facing while casting: " + Classes.AbilityRunner.CastFacing);
            });

            // The 1-60 range in the help text is not checked here, so any int such as 0 or 99
            // reaches SetLevel.
            new Terminal.ConsoleCommand("mmo_setlevel", "<1-60> - set your level", (args) =>
            {
                if (Player.m_localPlayer == null || args.Length < 2 ||
                    !int.TryParse(args[1], out int lvl))
                {
                    args.Context.AddString("Usage: mmo_setlevel <1-60>");
                    return;
                }
                Progression.XpSystem.SetLevel(Player.m_localPlayer, lvl);
                // The reply reads the level back from ProgressionData instead of echoing lvl, so
                // it shows what SetLevel actually stored.
                args.Context.AddString("Level set to " + Core.ProgressionData.Get(Player.m_localPlayer).Level);
            }, true);

            // Prints nothing when there is no local player.
            new Terminal.ConsoleCommand("mmo_info", "- show your MMO progression", (args) =>
            {
                if (Player.m_localPlayer == null)
                {
                    return;
                }
                var data = Core.ProgressionData.Get(Player.m_localPlayer);
                // XpToNext is called with the current level, so "mmo_info" at level 3 prints
                // "Level 3, XP <current>/<XpToNext(3)>". Max HP uses the :0 format, so it is
                // rounded to a whole number.
                args.Context.AddString(
                    $"Level {data.Level}, XP {data.Xp}/{Progression.XpSystem.XpToNext(data.Level)}, " +
                    $"class '{data.ClassId}', max HP {Player.m_localPlayer.GetMaxHealth():0}");
            });

            new Terminal.ConsoleCommand("mmo_setclass", "<warrior|ranger|runeguard|volva|stormcaller|thul|none> - set your class (testing)", (args) =>
            {
                // The id is lowercased before the lookup, so "Warrior" and "warrior" select the
                // same entry. With no argument, id is the empty string, which is not "none", so
                // that case depends on what ClassRegistry.Get("") returns.
                string id = args.Length >= 2 ? args[1].ToLower() : "";
                if (Player.m_localPlayer == null)
                {
                    args.Context.AddString("Not in the world: no character to change");
                    return;
                }
                if (id != "none" && Classes.ClassRegistry.Get(id) == null)
                {
                    // The usage list is built from ClassRegistry.Classes keys, so it shows
                    // whatever classes are registered rather than the fixed list in the help text.
                    args.Context.AddString("Usage: mmo_setclass <"
                        + string.Join("|", Classes.ClassRegistry.Classes.Keys) + "|none>");
                    return;
                }
                // "none" is turned into an empty class id before ChooseClass; any other accepted
                // id is passed lowercased.
                Classes.Spellbook.ChooseClass(Player.m_localPlayer, id == "none" ? "" : id);
            }, true);

            new Terminal.ConsoleCommand("mmo_learnall", "- learn every ability rank up to your level (testing; normally trained at the class trainer)", (args) =>
            {
                if (Player.m_localPlayer == null)
                {
                    return;
                }
                // The reply is printed unconditionally after LearnAllForLevel returns.
                Classes.Spellbook.LearnAllForLevel(Player.m_localPlayer);
                args.Context.AddString("Learned every ability rank for your level");
            }, true);

            new Terminal.ConsoleCommand("mmo_resetcd", "- reset ability cooldowns", (args) =>
            {
                // Has no player check and prints nothing, so it runs even before a character
                // exists.
                Classes.AbilityRunner.ResetCooldowns();
            }, true);

            new Terminal.ConsoleCommand("mmo_loot", "<common|uncommon|rare|epic> [tier 0-2] [melee|ranged|caster] - roll gear as if from a kill (loot window / party roll)", (args) =>
            {
                var p = Player.m_localPlayer;
                // Rarity is parsed with case ignored, so "EPIC" and "epic" both work. A missing or
                // unknown rarity prints usage.
                if (p == null || args.Length < 2 ||
                    !Enum.TryParse(args[1], true, out Loot.Rarity rarity))
                {
                    args.Context.AddString("Usage: mmo_loot <common|uncommon|rare|epic> [tier 0-2] [melee|ranged|caster]");
                    return;
                }
                // Trace: "mmo_loot rare 2 caster" gives tier 2 and role from "caster". "mmo_loot
                // rare" falls back to TierForLevel of the player's level and to BiasedRole.
                // "mmo_loot rare melee" fails the int parse on "melee", so the tier comes from the
                // level, and because the role is read only from args[3], "melee" is ignored. An
                // explicit tier is not checked against 0-2.
                int tier = args.Length >= 3 && int.TryParse(args[2], out int t)
                    ? t
                    : Loot.LootRoller.TierForLevel(Core.ProgressionData.Get(p).Level);
                Loot.ItemRole role = args.Length >= 4 && Enum.TryParse(args[3], true, out Loot.ItemRole r)
                    ? r
                    : Loot.LootRoller.BiasedRole();
                var item = Loot.LootRoller.CreateGear(tier, rarity, role);
                // A null item ends the command silently, with no message.
                if (item == null)
                {
                    return;
                }
                // Distribute takes a list, so the single item is wrapped in one. The drop point is
                // one unit above the player's position.
                System.Collections.Generic.List<ItemDrop.ItemData> items = new System.Collections.Generic.List<ItemDrop.ItemData>();
                items.Add(item);
                Loot.LootDistributor.Distribute(p, items, p.transform.position + Vector3.up);
            }, true);

            new Terminal.ConsoleCommand("mmo_quests", "- list quests and their status", (args) =>
            {
                var p = Player.m_localPlayer;
                if (p == null)
                {
                    return;
                }
                // Lists every entry in Db.quests in stored order, with its status for this player,
                // minimum level and the display name of its NPC.
                foreach (var q in Quests.QuestManager.Db.quests)
                {
                    args.Context.AddString($"{q.id} [{Quests.QuestManager.StatusOf(p, q)}] {q.title} (L{q.minLevel}, {Quests.QuestManager.NpcName(q.npc)})");
                }
            });

            new Terminal.ConsoleCommand("mmo_questdone", "<questId> - finish an active quest's kill/explore objectives", (args) =>
            {
                var p = Player.m_localPlayer;
                // The id is passed as typed, without ToLower, so the match depends on
                // QuestManager.Get. A missing argument or an unknown id both print usage.
                string id = args.Length >= 2 ? args[1] : null;
                var q = id != null ? Quests.QuestManager.Get(id) : null;
                if (p == null || q == null)
                {
                    args.Context.AddString("Usage: mmo_questdone <questId> (see mmo_quests)");
                    return;
                }
                Quests.QuestManager.ForceProgress(p, q);
                args.Context.AddString(q.id + ": objectives set to complete (collect objectives still need the items)");
            }, true);

            new Terminal.ConsoleCommand("mmo_questreset", "- clear all quest progress", (args) =>
            {
                if (Player.m_localPlayer != null)
                {
                    // The confirmation below is printed whether or not a local player exists.
                    Quests.QuestState.Get(Player.m_localPlayer).Clear(Player.m_localPlayer);
                }
                args.Context.AddString("Quest progress cleared");
            }, true);

            new Terminal.ConsoleCommand("mmo_camp", "- teleport to the quest camp", (args) =>
            {
                var p = Player.m_localPlayer;
                if (p == null)
                {
                    return;
                }
                // TryGetStartTemple supplies the temple position through its out parameter; when
                // it fails, the command stops here.
                if (!World.WorldUtil.TryGetStartTemple(out var temple))
                {
                    args.Context.AddString("Start temple not found");
                    return;
                }
                // Lands 12 m along world x from the temple and 1 m above it, keeping the player's
                // current facing.
                Vector3 dest = temple + new Vector3(12f, 1f, 0f);
                bool ok = p.TeleportTo(dest, p.transform.rotation, true);
                // TeleportTo returns false when the teleport does not start, and the reply reports
                // which way it went.
                args.Context.AddString(ok ? $"Teleporting to camp at {dest}" : "Teleport refused (already teleporting or on cooldown, try again)");
            }, true);

            new Terminal.ConsoleCommand("mmo_reloadquests", "- reload quests.json", (args) =>
            {
                // quests.json is looked for in the same directory as the plugin assembly. The
                // count printed is read after Load returns.
                string dir = System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                Quests.QuestManager.Load(System.IO.Path.Combine(dir, "quests.json"));
                args.Context.AddString($"Loaded {Quests.QuestManager.Db.quests.Count} quests");
            }, true);

            new Terminal.ConsoleCommand("mmo_rank", "<elite|champion> - promote the nearest creature within 15m", (args) =>
            {
                var p = Player.m_localPlayer;
                // The rank is parsed with case ignored into World.MobRank.
                if (p == null || args.Length < 2 || !Enum.TryParse(args[1], true, out World.MobRank rank))
                {
                    args.Context.AddString("Usage: mmo_rank <elite|champion>");
                    return;
                }
                var hits = new System.Collections.Generic.List<Character>();
                Character.GetCharactersInRange(p.transform.position, 15f, hits);
                // Players, bosses, dead characters and null entries are dropped. The nearest
                // survivor is chosen by full 3D distance. OrderBy is stable, so on a tie the
                // earlier entry in hits wins. FirstOrDefault yields null when nothing is left.
                var target = hits.FindAll(c => c != null && !c.IsPlayer() && !c.IsBoss() && !c.IsDead())
                    .OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position))
                    .FirstOrDefault();
                if (target == null)
                {
                    args.Context.AddString("No creature within 15m");
                    return;
                }
                World.MobLevels.SetRank(target, rank);
                // The reply uses the GameObject name of the creature.
                args.Context.AddString($"{target.name} is now {rank}");
            }, true);

            new Terminal.ConsoleCommand("mmo_dungeonreset", "- allow Champions to spawn again in dungeons you visited", (args) =>
            {
                if (Player.m_localPlayer != null)
                {
                    // The confirmation below is printed whether or not a local player exists.
                    World.DungeonDirector.Reset(Player.m_localPlayer);
                }
                args.Context.AddString("Dungeon champion history cleared");
            }, true);

            new Terminal.ConsoleCommand("mmo_gold", "<amount> - add gold to your wallet", (args) =>
            {
                // The amount is not checked for sign, so "-100" parses and is passed to Gold.Add
                // as it is.
                if (Player.m_localPlayer == null || args.Length < 2 ||
                    !long.TryParse(args[1], out long amount))
                {
                    args.Context.AddString("Usage: mmo_gold <amount>");
                    return;
                }
                Currency.Gold.Add(Player.m_localPlayer, amount, true);
            }, true);

            new Terminal.ConsoleCommand("mmo_stats", "- print your full stat sheet", (args) =>
            {
                var p = Player.m_localPlayer;
                if (p == null)
                {
                    return;
                }
                var sheet = Stats.StatCalculator.Compute(p);
                // The loop casts each index to StatType, so it assumes StatType values run 0 to
                // StatSheet.Count - 1 in the same order as sheet.Values. The :0.# format shows at
                // most one decimal, e.g. 12.34 prints as 12.3.
                for (int i = 0; i < Stats.StatSheet.Count; i++)
                {
                    args.Context.AddString($"{(Stats.StatType)i}: {sheet.Values[i]:0.#}");
                }
                args.Context.AddString(
                    $"Crit chance {Stats.StatCalculator.CritChance(sheet):0.#}%, " +
                    $"max HP {p.GetMaxHealth():0}, max stamina {p.GetMaxStamina():0}, " +
                    $"armor {p.GetBodyArmor():0}, carry {p.GetMaxCarryWeight():0}");
            });

            new Terminal.ConsoleCommand("mmo_invite", "<player name> - invite a player to your party", (args) =>
            {
                // Passes args.ArgsAll rather than only args[1]. The text shown is whatever
                // PartyManager.Invite returns.
                args.Context.AddString(args.Length >= 2 ? Party.PartyManager.Invite(args.ArgsAll) : "Usage: mmo_invite <player name>");
            });

            new Terminal.ConsoleCommand("mmo_accept", "- accept a party invite", (args) =>
            {
                // The reply is the string returned by PartyManager.Accept.
                args.Context.AddString(Party.PartyManager.Accept());
            });

            new Terminal.ConsoleCommand("mmo_leave", "- leave (or disband, as leader) your party", (args) =>
            {
                // The reply is the string returned by PartyManager.Leave.
                args.Context.AddString(Party.PartyManager.Leave());
            });

            new Terminal.ConsoleCommand("mmo_party", "- list party members", (args) =>
            {
                // Returns after one line when not in a party, so the loot mode is printed only for
                // an active party.
                if (!Party.PartyManager.InParty)
                {
                    args.Context.AddString("You are not in a party");
                    return;
                }
                args.Context.AddString($"Loot mode: {Party.PartyManager.Mode}");
                foreach (var m in Party.PartyManager.Members)
                {
                    // Simulated members, added by mmo_fakeparty, are tagged so they can be told
                    // apart from real players.
                    args.Context.AddString(m.Name + " (" + m.ClassId + ")" + (m.Simulated ? " [simulated]" : ""));
                }
            });

            new Terminal.ConsoleCommand("mmo_fakeparty", "[count|clear] - add simulated party members for testing loot rolls, or remove them", (args) =>
            {
                // "clear" is compared case-sensitively. Trace: "mmo_fakeparty 4" calls
                // AddSimulated(4). "mmo_fakeparty" calls AddSimulated(2). "mmo_fakeparty Clear" is
                // not equal to "clear" and fails the int parse, so it also calls AddSimulated(2).
                args.Context.AddString(args.Length >= 2 && args[1] == "clear"
                    ? Party.PartyManager.RemoveSimulated()
                    : Party.PartyManager.AddSimulated(args.Length >= 2 && int.TryParse(args[1], out int n) ? n : 2));
            }, true);

            new Terminal.ConsoleCommand("mmo_lootmode", "<needgreed|freeforall|roundrobin|masterlooter> - party loot rules (leader)", (args) =>
            {
                // The mode is parsed with case ignored. Whether the caller may change it is left
                // to SetMode, whose returned text is shown.
                if (args.Length < 2 || !Enum.TryParse(args[1], true, out Party.LootMode m))
                {
                    args.Context.AddString("Usage: mmo_lootmode <needgreed|freeforall|roundrobin|masterlooter>");
                    return;
                }
                args.Context.AddString(Party.PartyManager.SetMode(m));
            });

            new Terminal.ConsoleCommand("mmo_rage", "<amount> - set your Rage/Energy", (args) =>
            {
                // Invalid or missing input is ignored without a message, and nothing is printed on
                // success either.
                if (args.Length >= 2 && float.TryParse(args[1], out float v))
                {
                    // The value is clamped into 0..Max. If Max were 100, "150" would store 100 and
                    // "-5" would store 0.
                    Classes.ClassResource.Current = Mathf.Clamp(v, 0f, Classes.ClassResource.Max);
                }
            }, true);

            new Terminal.ConsoleCommand("mmo_jewelry", "<neck|ring|trinket> [uncommon|rare|epic] - roll a jewelry piece into your loot window", (args) =>
            {
                var p = Player.m_localPlayer;
                string kind = args.Length >= 2 ? args[1].ToLower() : "";
                // The kind is lowercased, then mapped to one of three prefab names. Any other word
                // leaves prefab null, which prints usage.
                string prefab = kind == "neck" ? "MMO_Necklace"
                    : kind == "ring" ? "MMO_Ring"
                    : kind == "trinket" ? "MMO_Trinket" : null;
                if (p == null || prefab == null)
                {
                    args.Context.AddString("Usage: mmo_jewelry <neck|ring|trinket> [uncommon|rare|epic]");
                    return;
                }
                // Rarity defaults to Rare when it is missing or unparsable.
                Loot.Rarity rarity = args.Length >= 3 && Enum.TryParse(args[2], true, out Loot.Rarity r)
                    ? r : Loot.Rarity.Rare;
                var item = Loot.ItemCodec.NewItem(prefab, 1, 1);
                if (item == null)
                {
                    args.Context.AddString(prefab + " is not registered (Jotunn item registration failed? check the log)");
                    return;
                }
                // A requested Common is raised to Uncommon, so "mmo_jewelry ring common" yields an
                // Uncommon ring. The tier comes from the player's level and the role from
                // BiasedRole.
                Loot.LootRoller.ApplyRarity(item, rarity == Loot.Rarity.Common ? Loot.Rarity.Uncommon : rarity,
                    Loot.LootRoller.TierForLevel(Core.ProgressionData.Get(p).Level), Loot.LootRoller.BiasedRole(), null, true, true);
                // The item goes straight into the loot window at the player's position plus one
                // unit up, not through LootDistributor.
                Loot.LootWindow.Add(item, p.transform.position + Vector3.up);
            }, true);

            new Terminal.ConsoleCommand("mmo_addstat", "<stat> <amount> - temporary stat bonus for testing (e.g. mmo_addstat haste 20), 'mmo_addstat clear' resets", (args) =>
            {
                // "clear" is matched after ToLower, so "CLEAR" also works. It zeroes every
                // TestBonus entry up to StatSheet.Count.
                if (args.Length >= 2 && args[1].ToLower() == "clear")
                {
                    for (int i = 0; i < Stats.StatSheet.Count; i++)
                    {
                        Stats.StatCalculator.TestBonus.Values[i] = 0f;
                    }
                    Stats.StatCalculator.Invalidate();
                    args.Context.AddString("Test stat bonuses cleared");
                    return;
                }
                if (args.Length < 3 || !Enum.TryParse(args[1], true, out Stats.StatType stat) ||
                    !float.TryParse(args[2], out float amount))
                {
                    args.Context.AddString("Usage: mmo_addstat <" + string.Join("|", Enum.GetNames(typeof(Stats.StatType))) + "> <amount>");
                    return;
                }
                // Bonuses add up: "mmo_addstat haste 20" twice gives 40, and a negative amount
                // subtracts. Both this branch and the clear branch call Invalidate after changing
                // TestBonus.
                Stats.StatCalculator.TestBonus[stat] += amount;
                Stats.StatCalculator.Invalidate();
                args.Context.AddString($"Test bonus {stat}: {Stats.StatCalculator.TestBonus[stat]:0.#}");
            }, true);

            new Terminal.ConsoleCommand("mmo_resetbar", "- reset the action bar layout (abilities + old hotbar items)", (args) =>
            {
                if (Player.m_localPlayer == null)
                {
                    return;
                }
                // Returns silently when no character exists; otherwise it resets the layout and
                // confirms.
                WowHud.ActionBar.ResetLayout(Player.m_localPlayer);
                args.Context.AddString("Action bar reset");
            });

            new Terminal.ConsoleCommand("mmo_special", "<proc|trinket|unique|set> - roll an item with that special into your loot window", (args) =>
            {
                var p = Player.m_localPlayer;
                string kind = args.Length >= 2 ? args[1].ToLower() : "";
                if (p == null || !new[] { "proc", "trinket", "unique", "set" }.Contains(kind))
                {
                    args.Context.AddString("Usage: mmo_special <proc|trinket|unique|set>");
                    return;
                }
                // The role follows the player's class. With no class, ItemRole.None is replaced by
                // Melee so CreateGear gets a concrete role.
                var role = Loot.ItemRoles.RoleOfClass(Core.ProgressionData.Get(p).ClassId);
                if (role == Loot.ItemRole.None) role = Loot.ItemRole.Melee;
                ItemDrop.ItemData item = null;
                // Up to 200 tries, stopping at the first hit. A null result still uses up a try,
                // because continue moves on to the next attempt.
                for (int attempt = 0; attempt < 200 && item == null; attempt++)
                {
                    // Trinkets are made from the MMO_Trinket prefab and given Epic rarity at tier
                    // 1. The other kinds come from CreateGear at tier 1, Epic.
                    var made = kind == "trinket" ? Loot.ItemCodec.NewItem("MMO_Trinket", 1, 1)
                        : Loot.LootRoller.CreateGear(1, Loot.Rarity.Epic, role);
                    if (made == null)
                    {
                        continue;
                    }
                    if (kind == "trinket")
                    {
                        Loot.LootRoller.ApplyRarity(made, Loot.Rarity.Epic, 1, role, null, true, true);
                    }
                    // A roll counts as a hit when its custom data holds the matching key (Proc,
                    // OnUse or Unique). For "set", the test is the return value of
                    // TryMakeSetPiece(made, 1) itself.
                    bool hit = kind == "proc" ? made.m_customData.ContainsKey("ValheimMMO.Proc") :
                               kind == "trinket" ? made.m_customData.ContainsKey("ValheimMMO.OnUse") :
                               kind == "unique" ? made.m_customData.ContainsKey("ValheimMMO.Unique") :
                               Loot.Specials.TryMakeSetPiece(made, 1);
                    if (hit)
                    {
                        item = made;
                    }
                }
                if (item == null)
                {
                    // Reached only after all 200 attempts miss.
                    args.Context.AddString("Couldn't roll one, try again");
                    return;
                }
                Loot.LootWindow.Add(item, p.transform.position + Vector3.up);
            }, true);

            new Terminal.ConsoleCommand("mmo_respec", "- refund all mastery points for free (testing)", (args) =>
            {
                if (Player.m_localPlayer == null)
                {
                    return;
                }
                // The refund costs nothing here; the reply is printed after Reset returns.
                Classes.MasteryTrees.Reset(Player.m_localPlayer);
                args.Context.AddString("Mastery points refunded");
            }, true);

            new Terminal.ConsoleCommand("mmo_prof", "[profession] [skill] - list professions, or set a learned profession's skill (testing)", (args) =>
            {
                var p = Player.m_localPlayer;
                if (p == null)
                {
                    return;
                }
                // Names are gathered from the three profession enums plus the literal "Fishing",
                // and they are printed in that order.
                var names = new System.Collections.Generic.List<string>();
                names.AddRange(Enum.GetNames(typeof(Professions.GatherProfession)));
                names.AddRange(Enum.GetNames(typeof(Professions.CraftProfession)));
                names.AddRange(Enum.GetNames(typeof(Professions.SecondaryProfession)));
                names.Add("Fishing");
                // Skill is parsed with the invariant culture, so "1.5" reads the same whatever the
                // system locale. If the third argument is missing or not a number, args[1] is
                // ignored and the command only lists.
                if (args.Length >= 3 && float.TryParse(args[2], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float skill))
                {
                    // The match ignores case: "mmo_prof fishing 50" picks "Fishing". The skill
                    // value is not range-checked before SetSkill.
                    string pick = names.Find(n => string.Equals(n, args[1], StringComparison.OrdinalIgnoreCase));
                    if (pick == null)
                    {
                        args.Context.AddString("Unknown profession '" + args[1] + "'");
                        return;
                    }
                    if (!Professions.Crafting.Knows(p, pick))
                    {
                        args.Context.AddString("Learn " + pick + " at Hilda first");
                        return;
                    }
                    Professions.Crafting.SetSkill(p, pick, skill);
                }
                // The list is printed every time, including after a skill is set, so the new value
                // shows right away.
                foreach (var n in names)
                {
                    args.Context.AddString(n + ": " + (Professions.Crafting.Knows(p, n)
                        ? $"skill {Professions.Crafting.Skill(p, n):0.#}" : "not learned"));
                }
            }, true);

            new Terminal.ConsoleCommand("mmo_camps", "- list camps, their positions and whether you discovered them", (args) =>
            {
                var p = Player.m_localPlayer;
                if (p == null)
                {
                    return;
                }
                // found is consulted with Contains(c.Id), so discovery is keyed by camp id.
                var found = World.Camps.Discovered(p);
                foreach (var c in World.Camps.All)
                {
                    // The distance uses only x and z, ignoring height, and is rounded to whole
                    // metres. The position uses the F0 format.
                    args.Context.AddString($"{c.Id}: {c.Name} at {c.Position:F0} ({Mathf.RoundToInt(Utils.DistanceXZ(c.Position, p.transform.position))} m) {(found.Contains(c.Id) ? "discovered" : "undiscovered")}");
                }
            });

            new Terminal.ConsoleCommand("mmo_gotocamp", "<id> - teleport to a camp (testing; walking in discovers it)", (args) =>
            {
                var p = Player.m_localPlayer;
                // The id is lowercased before the lookup. A missing argument or an unknown id
                // prints usage.
                var c = args.Length >= 2 ? World.Camps.Get(args[1].ToLower()) : null;
                if (p == null || c == null)
                {
                    args.Context.AddString("Usage: mmo_gotocamp <starter|forest|swamp> (see mmo_camps)");
                    return;
                }
                // Lands 3 m east, 2 m up and 3 m south of the camp position, keeping the player's
                // facing. The TeleportTo result is not reported.
                p.TeleportTo(c.Position + new Vector3(3f, 2f, -3f), p.transform.rotation, true);
            }, true);

            // These run inside the same postfix, after the commands above, so each class's
            // commands are registered every time this postfix runs.
            Playtest.GuidedPlaytest.RegisterCommands();
            Party.PartyChat.RegisterCommands();
            Party.PartyManager.RegisterCommands();
            Server.Visit.VisitClient.RegisterCommands();
            Loot.SoftReserve.RegisterCommands();
            Server.Reports.RegisterCommands();
            UI.BugReportWindow.RegisterCommands();
            Playtest.PlaytestGuide.RegisterCommands();
            UI.AdventureGuidePanel.RegisterCommands();
            UI.CalendarPanel.RegisterCommands();
            UI.SagaPanel.RegisterCommands();
            Social.Who.RegisterCommands();
            Social.Inspect.RegisterCommands();
            Social.TradeClient.RegisterCommands();
            Pvp.DuelClient.RegisterCommands();
            Social.MmoHelp.RegisterCommands();
            Map.DeathPins.RegisterCommands();
            World.Stuck.RegisterCommands();
            QuickWins.QuickWinsHub.RegisterCommands();
            Social.KofiLink.RegisterCommands();
            Social.DonatePage.RegisterCommands();
            UI.WelcomeWindow.RegisterCommands();
            Onboarding.FirstSteps.RegisterCommands();
            Guilds.GuildClient.RegisterCommands();
            Social.FriendsClient.RegisterCommands();
            Guilds.GuildHallClient.RegisterCommands();
            Social.LfgChannel.RegisterCommands();
            Social.ChatClient.RegisterCommands();

            // Logged once per run of Register, after all registration calls have returned.
            Plugin.Log.LogInfo("Registered ValheimMMO console commands (type help for the mmo_ list)");
        }
    }
}
