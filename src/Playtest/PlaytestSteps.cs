/*
 * Builds fixed, hard-coded checklists of playtest steps. There are five level-banded stages for
 * each of five character classes, and two tours that have no level bands. For maps an id to one
 * private builder. Each builder composes StageDef objects from small step factories: M, Rating,
 * Use and Do, plus the Kills, Reach and Spend shorthands. For then stores the result in a static
 * dictionary, so later calls for that id get the stored array instead of a new one. Stage takes
 * its level window from StageStartLevel and StageEndLevel, while TourStage sets none. IsTour and
 * TourName let callers tell tours from classes and label them.
 */
using System;
using System.Collections.Generic;

namespace ValheimMMO.Playtest
{
    /// <summary>
    /// Per-class playtest stages from level 1 to 15: stage n covers levels 3n-2..3n.
    /// Two tours follow: the pet collection and the Saga and account achievements.
    /// </summary>
    public static class PlaytestSteps
    {
        /// <summary>
        /// Number of level stages in each class list. Each of the five class builders below makes
        /// stages 1 to 5, and StageEndLevel(5) = 15 matches the Reach(15) step that closes every
        /// class's fifth stage.
        /// </summary>
        public const int Stages = 5;

        /// <summary>Stages cover 3-level windows: stage n spans levels 3n-2 to 3n.</summary>
        public static int StageStartLevel(int stage) => stage * 3 - 2;

        /// <summary>The last level of a stage's window.</summary>
        public static int StageEndLevel(int stage) => stage * 3;

        /// <summary>
        /// True only for an exact, case-sensitive match against an entry of Tours. "pets" and
        /// "saga" pass, while "Pets" or a class id such as "warrior" do not. A null id gives false
        /// at once without searching. Tours is read when the method runs, so that field being
        /// declared further down does not matter.
        /// </summary>
        public static bool IsTour(string id) => id != null && Array.IndexOf(Tours, id) >= 0;

        /// <summary>
        /// Display label for a tour id. Any other string, including a class id or null, is handed
        /// back as it is, so callers can pass any id without first asking IsTour.
        /// </summary>
        public static string TourName(string id) => id == "pets" ? "Pets" : id == "saga" ? "Saga and account" : id;

        /// <summary>
        /// Holds each built array by id, using the default ordinal, case-sensitive string comparer.
        /// Only For fills it, and nothing clears it. For that id, every later call returns the same
        /// StageDef array and the same Step objects, so a change one caller makes to them is seen
        /// by all later callers.
        /// </summary>
        static readonly Dictionary<string, StageDef[]> Cache = new Dictionary<string, StageDef[]>();
        /// <summary>
        /// Ids that count as tours rather than classes. IsTour searches this array, and For has a
        /// matching switch case for each entry.
        /// </summary>
        public static readonly string[] Tours = { "pets", "saga" };

        /// <summary>
        /// Looks up or builds the stage list for a class id or a tour id. Example: the first
        /// For("warrior") misses the cache, runs Warrior(), stores the five-stage array under
        /// "warrior" and returns it. A second For("warrior") returns that same array from the cache
        /// without calling Warrior() again.
        /// </summary>
        public static StageDef[] For(string classId)
        {
            // Dictionary lookups throw on a null key, so null has to be turned away here, before
            // TryGetValue is reached.
            if (classId == null) return null;
            // A hit returns the stored array at once: no builder runs and nothing is copied.
            if (Cache.TryGetValue(classId, out var cached)) return cached;
            StageDef[] result;
            // Each id maps to exactly one builder, and the tour ids are handled in the same
            // switch, so class lists and tour lists are both reached through this one method.
            switch (classId)
            {
                // Tour cases here and the entries of Tours name the same ids; a new tour needs a
                // case here and an entry there, or IsTour and For will disagree about it.
                case "pets": result = PetsTour(); break;
                case "saga": result = SagaTour(); break;
                // Each class builder returns a new array of five stages numbered 1 to 5, built
                // with Stage so each one carries its level window.
                case "warrior": result = Warrior(); break;
                case "ranger": result = Ranger(); break;
                case "runeguard": result = Runeguard(); break;
                case "volva": result = Volva(); break;
                case "stormcaller": result = Stormcaller(); break;
                // An unknown id returns before the store below, so unknown ids never enter Cache;
                // each such call misses the lookup and runs the switch again, returning null every
                // time.
                default: return null;
            }
            // The store happens only after a builder has returned, so a builder that throws leaves
            // no entry behind and the next call for that id tries again.
            Cache[classId] = result;
            return result;
        }

        /// <summary>
        /// Plain step ticked by hand: only Title and Look are set, so Kind, N, Key and Rate keep
        /// whatever default values Step gives them.
        /// </summary>
        static Step M(string title, string look) => new Step { Title = title, Look = look };

        /// <summary>
        /// Same as M but with Rate set. Every stage in the five class lists ends with one of these,
        /// and their Look text says a note ticks the step.
        /// </summary>
        static Step Rating(string title, string look) => new Step { Title = title, Look = look, Rate = true };

        /// <summary>
        /// Step counted by uses of one ability. Kind is StepKind.Use, Key holds the ability name
        /// exactly as written in the call (such as "Cleave"), and N is the number of uses asked
        /// for. For example, N is 5 in Warrior's first Cleave step and 10 in its stage 5 one.
        /// </summary>
        static Step Use(string ability, int n, string title, string look) => new Step
        {
            Title = title, Look = look, Kind = StepKind.Use, Key = ability, N = n
        };

        /// <summary>
        /// General counted step: kind picks what is counted and n is the target. key is an optional
        /// qualifier whose form varies by kind. Equip steps use "bow", "shield", "mace", "wand" or
        /// "offhand", and the pet kinds use strings such as "Boar", "mini_me" or
        /// "crypt:hollow_barrow". It stays null when left out, as in the Kills, Level and repair
        /// steps.
        /// </summary>
        static Step Do(StepKind kind, int n, string title, string look, string key = null) => new Step
        {
            Title = title, Look = look, Kind = kind, N = n, Key = key
        };

        /// <summary>
        /// Builds a class stage whose level window comes only from its number. Levels written
        /// inside step titles, such as "(level 8)", are never read here. Steps are appended in the
        /// order passed, which is the order they are written in the builders below.
        /// </summary>
        static StageDef Stage(int n, string title, params Step[] steps)
        {
            // The window for stage n is 3n-2 to 3n, with no range check. n = 2 gives levels 4 to 6
            // and n = 5 gives 13 to 15, while n = 0 would give -2 to 0.
            var st = new StageDef { Number = n, MinLevel = StageStartLevel(n), MaxLevel = StageEndLevel(n), Title = title };
            // AddRange relies on Steps already holding a list once the object is built; nothing in
            // this method creates it.
            st.Steps.AddRange(steps);
            return st;
        }

        /// <summary>A tour stage: no level window of its own.</summary>
        static StageDef TourStage(int n, string title, params Step[] steps)
        {
            // MinLevel and MaxLevel are left unset, which is what sets a tour stage apart from a
            // class stage. Number restarts at 1 in each tour, the same as in each class list.
            var st = new StageDef { Number = n, Title = title };
            // Steps keep the order in which they are written in the tour builder, because params
            // passes them in call order and AddRange appends them in that order.
            st.Steps.AddRange(steps);
            return st;
        }

        /// <summary>The pet collection tour.</summary>
        static StageDef[] PetsTour() => new[]
        {
            TourStage(1, "Taming",
                Do(StepKind.PetOwned, 1, "Feed one Boar until it is tamed", "Hearts and a progress line while it eats; at 100% it joins your collection and vanishes. The hover text shows the chance it breaks free.", "Boar"),
                Do(StepKind.PetSummoned, 1, "Summon your Boar", "Collection window, Pets tab: click it (or /pet Boar). It follows you and shows its bonus.", "Boar"),
                M("Feed the second Boar", "It should refuse: Already in your collection."),
                M("Feed the Neck", "It breaks free at once (set up for the test): a message, and it attacks you."),
                M("Try to tame a creature inside a dungeon", "Enter any dungeon or crypt with food: Creatures here can't be tamed."),
                Rating("How does taming feel?", "Speed, feedback, the break-free risk. Note it: mmo_playtest note <#> <text>")),
            TourStage(2, "One collection per account",
                M("Log in another character of this account", "Its Pets tab shows the Boar as collected, and it can summon it. Come back here and tick this step."),
                M("Look at the Achievements tab on both", "Pet achievements (1 pet, zone sets) show on both characters with who earned them.")),
            TourStage(3, "Rare drops (all at 100%)",
                Do(StepKind.PetOwned, 1, "Take Eikthyr's daily bounty or the weekly quest, then kill Eikthyr", "Mini Eikthyr should drop (and Mini-Me: every rare roll is 100% now). Two Deer Trophies are in your bags for the altar.", "boss_eikthyr"),
                M("Kill a boss without its quest", "No boss pet this time: boss pets need the boss's daily or weekly quest."),
                Do(StepKind.PetOwned, 1, "Clear the Hollow Barrow", "Its last boss drops one of its pets (poison skeleton or ghost).", "crypt:hollow_barrow"),
                Do(StepKind.PetOwned, 1, "Get a Mini-Me", "From any boss kill above. It looks like you, in your gear.", "mini_me")),
            TourStage(4, "The rare collection",
                Do(StepKind.PetOwned, 1, "Every rare pet is in your collection", "Given at the start of this stage: boss pets, Odin, Haldor, Hildir, Bog Witch, Hugin, Munin, the Dvergr and Mini-Me.", "specials"),
                Do(StepKind.PetSummoned, 1, "Summon Mini Odin", "Check the model moves (walk, idle) and the +5% XP on its card.", "end_odin"),
                Do(StepKind.PetSummoned, 1, "Summon Mini Munin", "It flies beside you (Hugin too). Look for odd animation.", "end_munin"),
                Do(StepKind.PetSummoned, 1, "Summon Mini Moder", "A flying boss pet; also try a walking one (Mini Bonemass).", "boss_moder"),
                Do(StepKind.PetSummoned, 1, "Summon a Dvergr pet", "Five Mistlands variants, one each for the Ashlands and the Deep North.", "dv_"),
                Do(StepKind.PetSummoned, 1, "Summon Mini-Me and change your chest armor", "It copies your look; after the change it should update within a few seconds.", "mini_me"),
                M("Achievements: the new pet sets", "Hall of Trophies, Odin's Household, The Wandering Traders and Dvergr Kin should be earned."),
                Rating("Pets overall", "Models, sizes, bonuses, the Pets tab. Note anything that looks wrong.")),
        };

        /// <summary>
        /// Two stages, each ending with a Rating. The only counted steps are a Saga step and a
        /// PetOwned step keyed "saga_wolf"; the rest are ticked by hand. Its Look text describes a
        /// level-20 character with 55 Saga points, which is outside the 1 to 15 range of the class
        /// windows, so TourStage fits here where Stage would not.
        /// </summary>
        static StageDef[] SagaTour() => new[]
        {
            TourStage(1, "The Saga",
                Do(StepKind.Saga, 1, "Open the hero window (K), Saga tab", "Your character is level 20 now and the account has 55 Saga points: the plaque shows the Saga level and points, the perk tree what you can take, Deeds and Rewards the rest."),
                M("Spend points in each tree", "Up to 16 per character; click a lit perk to take a rank, hover it for its text. A perk lower down needs a rank in the one above it (the line lights up). Check an effect (e.g. faster gathering)."),
                Do(StepKind.PetOwned, 1, "The Saga rewards", "At 15, 25, 40 and 55 points: the trail, the Saga Wolf pet, the Saga Mantle and the Saga Lox mount.", "saga_wolf"),
                M("Reset the perks in a camp", "Free in a camp, refused outside one."),
                Rating("The Saga overall", "Is it clear which deeds give points and what the perks do?")),
            TourStage(2, "Account achievements",
                M("Log in another character of this account", "Seasonal, beta, pet and collection achievements and the Saga points show there too, with who earned them; level and quest achievements don't."),
                Rating("Account-wide vs per character", "Does the split feel right?")),
        };

        /// <summary>
        /// Shorthand for the usual fight step: 3 kills by default, with no key. The fifth stage of
        /// each class writes Do(StepKind.Kills, 5, ...) directly instead, so its title and Look can
        /// name the Black Forest.
        /// </summary>
        static Step Kills(int n = 3) => Do(StepKind.Kills, n, $"Fight {n} creatures of your level", "Boars, necks, greylings in the Meadows; Greydwarfs in the Black Forest. Nameplate and target frame should show them as your level.");
        /// <summary>
        /// Level step: N holds the level to reach, not a count. So Reach(6) makes a Level step with
        /// N = 6 and the title "Reach level 6".
        /// </summary>
        static Step Reach(int level) => Do(StepKind.Level, level, $"Reach level {level}", "Kill, quest or use mmo_givexp. The level-up shows a banner and the trainer hint.");
        /// <summary>
        /// Fixed one-point mastery step. Each class calls it once, in stage 4, right after the step
        /// that opens the mastery window. This fits the Look text's "mastery points start at level
        /// 10" and stage 4's window of levels 10 to 12.
        /// </summary>
        static Step Spend() => Do(StepKind.MasterySpent, 1, "Spend a mastery point", "Pick a node in the open spec. Look for the node's text and a changed stat on the sheet (C).");

        /// <summary>
        /// Rage-based melee list. Stage 1 covers Cleave and Crushing Blow, stage 2 taunts, shouts,
        /// Rush and the shield, stage 3 Gash, repairs and quests, stage 4 mastery, and stage 5
        /// Deathblow and a longer rotation. Only stages 1, 2 and 5 contain a Reach step, so stages
        /// 3 and 4 close on kills and a rating.
        /// </summary>
        static StageDef[] Warrior() => new[]
        {
            Stage(1, "Rage and Cleave",
                Use("Cleave", 5, "Use Cleave 5 times", "Needs a melee weapon. Costs 25 Rage; swings hit all in front. Rage fills from your hits."),
                Use("Crushing Blow", 2, "Use Crushing Blow 2 times (level 2)", "A heavy hit for 15 Rage, 5 s cooldown. Compare the damage numbers to a plain swing."),
                M("Watch your Rage bar", "Rage rises as you hit and decays out of combat. Cleave should be greyed out below 25."),
                M("Check the target frame and nameplate", "Name, level and health on the target frame; the nameplate over the creature. Both should agree and not overlap."),
                Kills(),
                Reach(3),
                Rating("Rate 1-5: how fast creatures die; how often you have no Rage", "Note e.g. 'die 4, rage 3'. A note ticks this step.")),
            Stage(2, "Taunts, shouts and Rush",
                Use("Provoke", 2, "Use Provoke on 2 creatures (level 3)", "Creatures within 10 m turn on you; it also gives 10 Rage."),
                Use("Battle Cry", 1, "Use Battle Cry (level 4)", "+25% damage for 15 s and 30 Rage: buff icon on the buff bar, bigger hits."),
                Use("Deep Breath", 1, "Use Deep Breath when winded (level 5)", "30 Rage for 40% of your stamina at once, 40 s cooldown; it goes off even during the global cooldown."),
                Use("Rush", 2, "Use Rush on 2 creatures (level 6)", "Charges up to 15 m at an enemy, staggers it, gives 20 Rage. Look for the stagger."),
                Do(StepKind.Equip, 1, "Wear a shield or a one-hand weapon + shield", "Shield in the off-hand slot: block works, the stat sheet shows its armor.", "shield"),
                Kills(),
                M("Check cast bar stays hidden for Warrior abilities", "Warrior abilities are instant: no cast bar, only the global cooldown sweep on the bar."),
                Reach(6),
                Rating("Rate 1-5: how fast creatures die; how often you have no Rage", "A note ticks this step.")),
            Stage(3, "Gash and gear repair",
                Use("Gash", 3, "Use Gash 3 times (level 8)", "15 Rage, 10 s: a bleed on the target. Look for the debuff icon on the target frame."),
                M("Look at the nameplate and target frame debuffs", "The bleed shows on both; it should expire cleanly and not stick after death."),
                Do(StepKind.RepairTool, 1, "Repair the Hammer without Blacksmithing", "Stand at a workbench, open Repair: a tool costs materials only, no Repair Kit."),
                Do(StepKind.RepairKit, 1, "Repair a piece of armor with a Repair Kit", "Armor needs 1 Repair Kit for a non-Blacksmith; the list shows the cost and the reason when you lack it."),
                Do(StepKind.QuestLog, 1, "Open the quest log (U)", "Quests, tracked toggle, zone grouping. Tracked ones show in the right-hand tracker."),
                Do(StepKind.QuestChoice, 1, "Hand in a quest that offers a reward choice", "A quest with several rewards: you must pick one before it completes; compare the item tooltips first."),
                Kills(),
                Rating("Rate 1-5: how fast creatures die; how often you have no Rage", "A note ticks this step.")),
            Stage(4, "Second Wind, Stand Firm and mastery",
                Use("Second Wind", 1, "Use Second Wind when hurt (level 10)", "Heals 35% of max health, 50 Rage, 90 s cooldown."),
                Use("Stand Firm", 1, "Use Stand Firm in a fight (level 12)", "Take 40% less damage for 8 s: compare incoming hits with and without it."),
                Do(StepKind.Mastery, 1, "Open the mastery window (N)", "Mastery points start at level 10; spec tabs, node tree and the spec's stat weights."),
                Spend(),
                M("Read the spec's stat weights", "In the mastery window each spec lists the stats it favors: do they match the class (Strength, Stamina)?"),
                Kills(),
                Rating("Rate 1-5: how fast creatures die; how survivable fights feel", "A note ticks this step.")),
            Stage(5, "Deathblow and the finish",
                Use("Deathblow", 3, "Use Deathblow 3 times (level 14)", "Big finisher: 30 Rage, 6 s. Best on weakened targets; look for the reset on a kill."),
                Use("Cleave", 10, "Use Cleave 10 more times", "A longer rotation: Cleave, Gash, Deathblow. Do you run out of Rage?"),
                Do(StepKind.Kills, 5, "Fight 5 creatures of your level (Black Forest)", "Greydwarfs, trolls at range 2+ levels up. Note how often you die."),
                M("Check food and drink: eat before a fight", "Warrior has no Mana, so drinks do nothing; food and potions should still work."),
                Reach(15),
                Rating("Rate 1-5: how fast creatures die; how often you have no Rage", "A note ticks this step.")),
        };

        /// <summary>
        /// Energy-based bow list with the same five-stage shape as Warrior, and Reach steps again
        /// only in stages 1, 2 and 5. The bow Equip step comes first in stage 1, ahead of Aimed
        /// Shot, whose Look text says it needs a bow in hand.
        /// </summary>
        static StageDef[] Ranger() => new[]
        {
            Stage(1, "The bow and Dash",
                Do(StepKind.Equip, 1, "Wield the bow", "Ranger shots need a bow or crossbow; arrows are in the bags.", "bow"),
                Use("Dash", 3, "Use Dash 3 times", "24 Energy, short leap, 6 s with charges. Look for the Energy drop and the burst of speed."),
                Use("Aimed Shot", 5, "Use Aimed Shot 5 times (level 2)", "Needs a bow in hand. 30 Energy; look for the arrow and the hit text."),
                M("Try an Aimed Shot with a knife in hand", "It should refuse with 'You need a bow or crossbow' and not spend any Energy."),
                Kills(),
                Reach(3),
                Rating("Rate 1-5: how fast creatures die; how often you run out of Energy", "Note e.g. 'die 3, energy 4'. A note ticks this step.")),
            Stage(2, "Hunter's Focus and Venom",
                Use("Hunter's Focus", 1, "Use Hunter's Focus (level 4)", "+40% bow damage for 12 s, 47 Energy: buff icon, bigger hits."),
                Use("Venom Arrow", 3, "Use Venom Arrow 3 times (level 6)", "24 Energy, 10 s: a poison over time. Look for the debuff icon on the target frame."),
                M("Check nameplate and target frame debuffs", "The poison should show on both and clear when it expires or the target dies."),
                M("Run backwards and shoot", "Kite a creature: does Dash or movement keep you out of reach while Energy lasts?"),
                Kills(),
                Reach(6),
                Rating("Rate 1-5: how fast creatures die; how often you run out of Energy", "A note ticks this step.")),
            Stage(3, "Concussive Shot and repairs",
                Use("Concussive Shot", 2, "Use Concussive Shot 2 times (level 8)", "Your next arrow staggers and knocks the target back; look for the stagger."),
                Do(StepKind.RepairTool, 1, "Repair the Hammer without Blacksmithing", "Stand at a workbench, open Repair: a tool costs materials only, no Repair Kit."),
                Do(StepKind.RepairKit, 1, "Repair a piece of armor with a Repair Kit", "Armor needs 1 Repair Kit for a non-Blacksmith; the list shows the cost and the reason when you lack it."),
                Do(StepKind.QuestLog, 1, "Open the quest log (U)", "Quests, tracked toggle, zone grouping. Tracked ones show in the right-hand tracker."),
                Do(StepKind.QuestChoice, 1, "Hand in a quest that offers a reward choice", "A quest with several rewards: you must pick one before it completes."),
                Kills(),
                Rating("Rate 1-5: how fast creatures die; how often you run out of Energy", "A note ticks this step.")),
            Stage(4, "Evasion and mastery",
                Use("Evasion", 1, "Use Evasion when a creature hits you (level 10)", "Take 50% less damage for 6 s, 35 Energy, 60 s cooldown."),
                Use("Volley", 2, "Use Volley 2 times (level 12)", "53 Energy: several arrows at once. Do you have the Energy to follow it with Aimed Shot?"),
                Do(StepKind.Mastery, 1, "Open the mastery window (N)", "Mastery points start at level 10; spec tabs, node tree and the spec's stat weights."),
                Spend(),
                M("Read the spec's stat weights", "Each spec lists the stats it favors: do they match the class (Agility, Crit)?"),
                Kills(),
                Rating("Rate 1-5: how fast creatures die; how often you run out of Energy", "A note ticks this step.")),
            Stage(5, "Field Dressing and the rotation",
                Use("Field Dressing", 1, "Use Field Dressing out of combat (level 14)", "A channel: heals 6% of max health a second for 6 s; you can walk slowly meanwhile."),
                Use("Aimed Shot", 10, "Use Aimed Shot 10 more times", "A longer rotation: Venom Arrow, Aimed Shot, Volley."),
                Do(StepKind.Kills, 5, "Fight 5 creatures of your level (Black Forest)", "Greydwarfs and brutes: do you survive at range?"),
                M("Look ahead at Hunter's Mark (level 16)", "Open the spellbook (P): the next ranks and abilities are listed with their unlock levels."),
                Reach(15),
                Rating("Rate 1-5: how fast creatures die; how often you run out of Energy", "A note ticks this step.")),
        };

        /// <summary>
        /// Mana-based melee healer. Its steps test the cast rules with the MoveCast, JumpInt,
        /// Pushback, Stagger, Drink and Potion kinds spread over the stages. Its second MoveCast
        /// step, in stage 5, asks for 2 casts instead of 1. Only stages 1 and 5 contain a Reach
        /// step.
        /// </summary>
        static StageDef[] Runeguard() => new[]
        {
            Stage(1, "Rune Strike and Mending",
                Use("Rune Strike", 5, "Use Rune Strike 5 times", "Melee weapon needed. 12 Mana, 5 s. Look for the rune on the target and its debuff on the target frame (it deals 5% less damage)."),
                Do(StepKind.Equip, 1, "Wield the mace", "Runeguard fights with a mace (one-hand) and shield.", "mace"),
                Use("Mending Rune", 2, "Cast Mending Rune 2 times (level 2)", "A 1 s cast: heals your target, else the most hurt ally, else you."),
                Do(StepKind.MoveCast, 1, "Cast Mending Rune while walking", "The cast keeps going while you walk at half speed."),
                Do(StepKind.JumpInt, 1, "Start Mending Rune, then jump", "Jumping must interrupt the cast; Mana is refunded."),
                Kills(),
                Reach(3),
                Rating("Rate 1-5: how fast creatures die; how often you run dry of Mana", "A note ticks this step.")),
            Stage(2, "Wards, Challenge and the wand",
                Use("Warding Rune", 1, "Cast Warding Rune on yourself (level 4)", "+10 Armor for 30 minutes: buff icon, armor changed on the sheet."),
                Use("Challenge", 2, "Use Challenge on a pack 2 times (level 5)", "Enemies within 10 m turn to you."),
                Use("Hallowed Ground", 2, "Use Hallowed Ground 2 times (level 6)", "A rune where you stand: lightning damage each second to enemies within 5 m."),
                Do(StepKind.Drink, 1, "Buy and drink Spring Water after a fight", "Buy at the camp vendor (30 copper). Drinking sits you down; moving or a hit stops it. Mana refills."),
                Kills(),
                Rating("Rate 1-5: how fast creatures die; how often you run dry of Mana", "A note ticks this step.")),
            Stage(3, "Rune Armor and repairs",
                Use("Rune Armor", 1, "Use Rune Armor in a fight (level 8)", "Take 30% less damage for 10 s; 20 Mana, 60 s cooldown."),
                Do(StepKind.Pushback, 1, "Get hit while casting Mending Rune", "The cast bar is pushed back a little instead of cancelled; a ward stops the push-back."),
                Do(StepKind.RepairTool, 1, "Repair the Hammer without Blacksmithing", "Stand at a workbench, open Repair: a tool costs materials only."),
                Do(StepKind.RepairKit, 1, "Repair armor with a Repair Kit", "Armor needs 1 Repair Kit for a non-Blacksmith."),
                Do(StepKind.QuestLog, 1, "Open the quest log (U)", "Quests, tracked toggle, zone grouping."),
                Do(StepKind.QuestChoice, 1, "Hand in a quest that offers a reward choice", "Pick one of the rewards; compare the tooltips first."),
                Kills(),
                Rating("Rate 1-5: how fast creatures die; how often you run dry of Mana", "A note ticks this step.")),
            Stage(4, "Bifrost, Odin's Gift and mastery",
                Use("Bifrost Shield", 1, "Use Bifrost Shield (level 10)", "Immune for 6 s but 50% less damage dealt. 300 s cooldown; look for the buff and the damage text."),
                Use("Odin's Gift", 1, "Cast Odin's Gift (level 12)", "A 2 s cast: fully heals the target but uses ALL your Mana. Hurt yourself first."),
                Do(StepKind.Potion, 1, "Drink a Minor Mana Draught after Odin's Gift", "25% of Mana over 10 s, works in combat; shared potion cooldown shows on the buff bar."),
                Do(StepKind.Mastery, 1, "Open the mastery window (N)", "Mastery points start at level 10: spec tabs, node tree and the spec's stat weights."),
                Spend(),
                Do(StepKind.Shots, 5, "As a Mender, take the wand from your trainer and shoot 5 times", "A Runeguard wears a wand only in the Mender spec (most points there); leave Mender and it comes off."),
                Kills(),
                Rating("Rate 1-5: how fast creatures die; how often you run dry of Mana", "A note ticks this step.")),
            Stage(5, "Verdict and the cast on the move",
                Use("Verdict", 5, "Cast Verdict 5 times (level 14)", "A 1.5 s cast bolt, 25 Mana, only the global cooldown. Chain it on the global cooldown."),
                Do(StepKind.MoveCast, 2, "Complete 2 casts while walking", "Verdict or Mending Rune: casting on the move is slowed but works."),
                Do(StepKind.Stagger, 1, "Get staggered mid-cast (optional)", "A stagger interrupts; note if the shove feels fair. Skip with 'tick' if it does not happen."),
                M("Check Rune Strike's rune stays on after Verdict", "The rune debuff should run 8 s and show on the nameplate and target frame."),
                Do(StepKind.Kills, 5, "Fight 5 creatures of your level (Black Forest)", "Greydwarfs and brutes: can you tank and heal?"),
                Reach(15),
                Rating("Rate 1-5: how fast creatures die; how often you run dry of Mana", "A note ticks this step.")),
        };

        /// <summary>
        /// Caster list built around Hex Bolt. Stage 1 uses the same eight step kinds, in the same
        /// order, as Stormcaller's stage 1. Stage 3 pairs a Steady step with Spirit Ward, as
        /// Stormcaller pairs one with Rime Shell. Stage 3 has no Kills step, and only stage 5
        /// contains a Reach step.
        /// </summary>
        static StageDef[] Volva() => new[]
        {
            Stage(1, "Hex Bolt on the move",
                Use("Hex Bolt", 10, "Chain Hex Bolt 10 times", "1.5 s casts back to back on the global cooldown: no dead time between casts; 10 Mana each."),
                Do(StepKind.MoveCast, 1, "Cast Hex Bolt while walking", "The cast goes on while you walk at half speed."),
                Do(StepKind.JumpInt, 1, "Start Hex Bolt, then jump", "Jumping must interrupt the cast (no Mana spent)."),
                Do(StepKind.DodgeInt, 1, "Start Hex Bolt, then dodge-roll", "Dodging must interrupt the cast."),
                M("Swing the staff in melee at a creature", "Your starting Hazel Staff is a slow two-hand melee swing (hits harder than a mace)."),
                Do(StepKind.Equip, 1, "At level 3, take your free Birch Wand from your class trainer and wear it", "Below level 3 the Wand slot is locked; the trainer's wand row says Take (free) at 3.", "wand"),
                Kills(),
                Rating("Rate 1-5: how fast creatures die; how often you run dry of Mana", "A note ticks this step.")),
            Stage(2, "Mend, threads and the mace",
                Do(StepKind.Equip, 1, "Wear the mace with the Runebook in the off-hand", "A one-hand mace plus a spell book: the book only adds caster stats.", "offhand"),
                Use("Mend", 3, "Cast Mend 3 times (level 2)", "A 1.5 s heal on your target, else the most hurt ally, else you."),
                Do(StepKind.Pushback, 1, "Get hit while casting", "The cast bar is pushed back a little instead of cancelled."),
                Use("Life Thread", 2, "Use Life Thread 2 times (level 4)", "Heals over 10 s: look for the buff icon on the target frame."),
                Use("Wither", 2, "Use Wither 2 times (level 6)", "A curse for damage over 12 s: debuff on the target frame and the nameplate."),
                Do(StepKind.Drink, 1, "Buy and drink Spring Water after a fight", "Buy at the camp vendor (30 copper). Drinking sits you down; moving or a hit stops it. Mana refills."),
                Kills(),
                Rating("Rate 1-5: how fast creatures die; how often you run dry of Mana", "A note ticks this step.")),
            Stage(3, "Spirit Ward and repairs",
                Use("Spirit Ward", 1, "Cast Spirit Ward (level 8)", "Absorbs 35 damage for 15 s; hits don't knock you back or stagger you."),
                Do(StepKind.Steady, 1, "Get hit mid-cast under Spirit Ward", "Steady casting: no push-back, no stagger. Compare with a hit without the ward."),
                Do(StepKind.Equip, 1, "Wear the orb off-hand", "A Seeing-Stone in the off-hand with the mace.", "offhand"),
                Do(StepKind.RepairTool, 1, "Repair the Hammer without Blacksmithing", "Stand at a workbench, open Repair: a tool costs materials only."),
                Do(StepKind.RepairKit, 1, "Repair armor with a Repair Kit", "Armor needs 1 Repair Kit for a non-Blacksmith."),
                Do(StepKind.QuestLog, 1, "Open the quest log (U)", "Quests, tracked toggle, zone grouping."),
                Do(StepKind.QuestChoice, 1, "Hand in a quest that offers a reward choice", "Pick one of the rewards; compare the tooltips first."),
                Rating("Rate 1-5: how fast creatures die; how often you run dry of Mana", "A note ticks this step.")),
            Stage(4, "Seiðr Trance and mastery",
                Use("Seiðr Trance", 1, "Use Seiðr Trance when low on Mana (level 10)", "A 6 s channel restoring 6 Mana a second; standing still only: moving or a hit ends it."),
                Do(StepKind.Potion, 1, "Drink a Minor Mana Draught", "25% of Mana over 10 s, works in combat; potion cooldown on the buff bar."),
                Use("Circle of Mending", 1, "Cast Circle of Mending (level 12)", "A 2 s cast: heals you and allies within 15 m."),
                Use("Norn's Blessing", 1, "Cast Norn's Blessing (level 10)", "+8 Intellect and Stamina for 30 minutes: buff icon, stat sheet changes."),
                Do(StepKind.Mastery, 1, "Open the mastery window (N)", "Mastery points start at level 10: spec tabs, node tree and the spec's stat weights."),
                Spend(),
                Kills(),
                Rating("Rate 1-5: how fast creatures die; how often you run dry of Mana", "A note ticks this step.")),
            Stage(5, "Doom and the rotation",
                Use("Doom", 2, "Cast Doom 2 times (level 14)", "A 1.5 s cast: after 10 s the target takes 100 damage. Look for the debuff timer."),
                Use("Hex Bolt", 15, "Chain Hex Bolt 15 more times", "A longer rotation: Hex Bolt, Wither, Doom with the wand in between. Do you run dry?"),
                Do(StepKind.Shots, 10, "Shoot the wand 10 more times", "Watch the shots pause during a cast."),
                Do(StepKind.Kills, 5, "Fight 5 creatures of your level (Black Forest)", "Greydwarfs and brutes: do you survive without a tank?"),
                Reach(15),
                Rating("Rate 1-5: how fast creatures die; how often you run dry of Mana", "A note ticks this step.")),
        };

        /// <summary>
        /// Caster list built around Firebolt, matching Volva's stage 1 and the shape of its stage 5
        /// with Firebolt and Ignite in place of Hex Bolt and Doom. Stage 2 adds a Blink Use step.
        /// As in Volva's list, stage 3 has no Kills step and only stage 5 reaches a level.
        /// </summary>
        static StageDef[] Stormcaller() => new[]
        {
            Stage(1, "Firebolt on the move",
                Use("Firebolt", 10, "Chain Firebolt 10 times", "1.5 s casts back to back on the global cooldown: no dead time between casts; 10 Mana each."),
                Do(StepKind.MoveCast, 1, "Cast Firebolt while walking", "The cast goes on while you walk at half speed."),
                Do(StepKind.JumpInt, 1, "Start Firebolt, then jump", "Jumping must interrupt the cast (no Mana spent)."),
                Do(StepKind.DodgeInt, 1, "Start Firebolt, then dodge-roll", "Dodging must interrupt the cast."),
                M("Swing the staff in melee at a creature", "Your starting Hazel Staff is a slow two-hand melee swing (hits harder than a mace)."),
                Do(StepKind.Equip, 1, "At level 3, take your free Birch Wand from your class trainer and wear it", "Below level 3 the Wand slot is locked; the trainer's wand row says Take (free) at 3.", "wand"),
                Kills(),
                Rating("Rate 1-5: how fast creatures die; how often you run dry of Mana", "A note ticks this step.")),
            Stage(2, "Frost Lance, Siphon and the mace",
                Do(StepKind.Equip, 1, "Wear the mace with the Runebook in the off-hand", "A one-hand mace plus a spell book: the book only adds caster stats.", "offhand"),
                Use("Frost Lance", 3, "Cast Frost Lance 3 times (level 2)", "A 1.5 s cast that slows the target for 3 s: look for the slow on the target frame."),
                Do(StepKind.Pushback, 1, "Get hit while casting", "The cast bar is pushed back a little instead of cancelled."),
                Use("Mana Siphon", 1, "Use Mana Siphon when low (level 4)", "Restores 35 Mana, 45 s cooldown; no cast."),
                Use("Thunderclap", 2, "Use Thunderclap 2 times (level 5)", "Lightning bursts around you and knocks creatures back."),
                Do(StepKind.Drink, 1, "Buy and drink Spring Water after a fight", "Buy at the camp vendor (30 copper). Drinking sits you down; moving or a hit stops it. Mana refills."),
                Use("Blink", 1, "Blink once (level 6)", "A short teleport ahead; not while swimming."),
                Kills(),
                Rating("Rate 1-5: how fast creatures die; how often you run dry of Mana", "A note ticks this step.")),
            Stage(3, "Rime Shell and repairs",
                Use("Rime Shell", 1, "Cast Rime Shell (level 8)", "Absorbs 42 damage for 20 s; hits don't knock you back or stagger you."),
                Do(StepKind.Steady, 1, "Get hit mid-cast under Rime Shell", "Steady casting: no push-back, no stagger. Compare with a hit without the shell."),
                Do(StepKind.Equip, 1, "Wear the orb off-hand", "A Seeing-Stone in the off-hand with the mace.", "offhand"),
                Do(StepKind.RepairTool, 1, "Repair the Hammer without Blacksmithing", "Stand at a workbench, open Repair: a tool costs materials only."),
                Do(StepKind.RepairKit, 1, "Repair armor with a Repair Kit", "Armor needs 1 Repair Kit for a non-Blacksmith."),
                Do(StepKind.QuestLog, 1, "Open the quest log (U)", "Quests, tracked toggle, zone grouping."),
                Do(StepKind.QuestChoice, 1, "Hand in a quest that offers a reward choice", "Pick one of the rewards; compare the tooltips first."),
                Rating("Rate 1-5: how fast creatures die; how often you run dry of Mana", "A note ticks this step.")),
            Stage(4, "Flamestrike, Storm Lance and mastery",
                Use("Flamestrike", 2, "Cast Flamestrike 2 times (level 10)", "Fire falls on the target after 1 s in a 5 m area: groups take it all."),
                Use("Storm Lance", 2, "Cast Storm Lance 2 times (level 12)", "A 1.5 s cast of pure lightning for 80 damage, 45 Mana."),
                Do(StepKind.Potion, 1, "Drink a Minor Mana Draught", "25% of Mana over 10 s, works in combat; potion cooldown on the buff bar."),
                Do(StepKind.Mastery, 1, "Open the mastery window (N)", "Mastery points start at level 10: spec tabs, node tree and the spec's stat weights."),
                Spend(),
                Kills(),
                Rating("Rate 1-5: how fast creatures die; how often you run dry of Mana", "A note ticks this step.")),
            Stage(5, "Ignite and the rotation",
                Use("Ignite", 3, "Use Ignite 3 times (level 14)", "A burn for damage over 8 s: look for the debuff on the target frame and the nameplate."),
                Use("Firebolt", 15, "Chain Firebolt 15 more times", "A longer rotation: Firebolt, Frost Lance, Flamestrike, Ignite with the wand in between. Do you run dry?"),
                Do(StepKind.Shots, 10, "Shoot the wand 10 more times", "Watch the shots pause during a cast."),
                Do(StepKind.Kills, 5, "Fight 5 creatures of your level (Black Forest)", "Greydwarfs and brutes: do the casters die to them?"),
                Reach(15),
                Rating("Rate 1-5: how fast creatures die; how often you run dry of Mana", "A note ticks this step.")),
        };
    }
}
