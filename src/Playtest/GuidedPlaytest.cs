/*
 * Runs a staged playtest for the local character and keeps one run in the static SaveData _d. The
 * console command goes through Run, which starts a class run or a tour, moves between stages,
 * ticks steps, adds notes and writes the report. Game hooks such as OnAbilityUsed and OnKill,
 * together with the per-frame Tick, raise counters for the current stage. Evaluate then compares
 * each step's Progress with its required N and marks steps done on its own. Tick reloads the run
 * from JSON when the player's name changes, saves at most every two seconds, and drops the run
 * when no player exists or Allowed turns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Automation;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Pets;
using ValheimMMO.Stats;
using ValheimMMO.UI;
using ValheimMMO.Progression;
using ValheimMMO.Server;
using ValheimMMO.WowHud;

namespace ValheimMMO.Playtest
{
    /// <summary>
    /// mmo_playtest: a step list that walks a test character through one class (or a guided tour) stage by
    /// stage and counts on its own what it can see happen (abilities used, interrupts taken, casts that kept
    /// moving, drinks, potions, wand shots, repairs, quest turn-ins, kills, pets). The tester ticks off what
    /// they saw with their own eyes and leaves notes on the rest; `mmo_playtest report` writes the whole run,
    /// numbers and remarks, to BepInEx/config/ValheimMMO/playtest/&lt;Character&gt;_report.md.
    /// Test bridge builds and GM characters only.
    /// </summary>
    public static class GuidedPlaytest
    {
        //-------------------------------------------------------------------- state

        private static SaveData _d;          // current run, null when none
        /// <summary>
        /// Tick compares this with the local player's name; a different name, or null after
        /// leaving, reloads from disk. Start and StartTour set it, so the fresh run is not replaced
        /// by a reload.
        /// </summary>
        private static string _loadedFor;    // name the run was loaded from
        /// <summary>
        /// Set by Count, MarkDone, EnterStage and undo; Tick writes the file only while this is set
        /// and the throttle has passed.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Earliest Time.time at which Tick may save again; every Save moves it two seconds ahead.
        /// </summary>
        private static float _nextSave;
        /// <summary>
        /// Tick runs Evaluate at most every 0.25 s, so steps that read live game state are checked;
        /// Count also evaluates right after each event.
        /// </summary>
        private static float _nextEval;
        /// <summary>
        /// Open state of each panel seen on the previous tick, so a panel counts once each time it
        /// goes from closed to open, not once per frame.
        /// </summary>
        private static bool _questLogOpen;
        private static bool _masteryOpen;
        private static bool _sagaOpen;
        /// <summary>
        /// -1 means no baseline yet, so Tick counts nothing until it has seen one shot total.
        /// </summary>
        private static int _lastShots = -1;

        /// <summary>
        /// The coin floor GiveKit tops up to: a character holding 120 gets 180 added, one holding
        /// 300 or more gets nothing.
        /// </summary>
        public const int StartCopper = 300;

        /// <summary>
        /// Returned by Run, before anything else is done, whenever Allowed is false.
        /// </summary>
        private const string Denied = "mmo_playtest is a developer tool: it only works in test builds (test bridge) and for GM characters.";

        /// <summary>
        /// Read again at every use, so switching the test bridge and GM mode off mid run is noticed
        /// on the next Tick.
        /// </summary>
        public static bool Allowed => TestBridge.Enabled || GmClient.Mine;

        /// <summary>
        /// All hooks and Count go through this, so a stopped, missing or no longer allowed run
        /// counts nothing.
        /// </summary>
        public static bool IsActive => _d != null && _d.Active && Allowed;
        /// <summary>
        /// 0 when no run is loaded; stages themselves are numbered from 1.
        /// </summary>
        public static int Stage => _d?.Stage ?? 0;
        public static string ClassId => _d?.ClassId;

        /// <summary>
        /// Local time as fixed-width text, stored in saves, records and the report.
        /// </summary>
        private static string Now => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>
        /// Created on demand by Save and Report before writing.
        /// </summary>
        private static string Dir => Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "playtest");

        /// <summary>
        /// Swaps each character that is not a letter, digit, '-' or '_' for '_'; for example "Ann
        /// Lee!" becomes "Ann_Lee_", while a null or empty name becomes "character".
        /// </summary>
        private static string Safe(string name)
        {
            StringBuilder b = new StringBuilder();
            foreach (char c in name ?? "") b.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            return b.Length == 0 ? "character" : b.ToString();
        }

        // Class runs save under the character's name; a tour gets its own save next to it, so the two
        // never overwrite each other.
        private static string Base(string character, string script) =>
            Safe(character) + (PlaytestSteps.IsTour(script) ? "." + script : "");

        /// <summary>
        /// A tour id t gives "&lt;name&gt;.t.json", and a class id or null gives
        /// "&lt;name&gt;.json", so one character can have one class save plus one save per tour.
        /// </summary>
        public static string SavePath(string character, string script = null) =>
            Path.Combine(Dir, Base(character, script) + ".json");

        /// <summary>
        /// The report sits next to the save, with the same base name and a "_report.md" ending.
        /// </summary>
        public static string ReportPath(string character, string script = null) =>
            Path.Combine(Dir, Base(character, script) + "_report.md");

        /// <summary>
        /// Tours are tried first, in PlaytestSteps.Tours order, and the first active one wins.
        /// Otherwise the class save is returned even when it is inactive, or null when there is no
        /// file.
        /// </summary>
        private static SaveData Load(string character)
        {
            // A tour that is currently running owns the character over a class run with the same name.
            foreach (string tour in PlaytestSteps.Tours)
                if (Read(character, tour) is SaveData d && d.Active) return d;
            // May be an inactive run; Tick keeps it for status and report but returns before
            // counting anything.
            return Read(character, null);
        }

        /// <summary>
        /// A missing file gives null. A file that cannot be read or parsed is logged and also gives
        /// null, so it behaves like no save at all.
        /// </summary>
        private static SaveData Read(string character, string script = null)
        {
            try
            {
                string file = SavePath(character, script);
                return File.Exists(file) ? JsonConvert.DeserializeObject<SaveData>(File.ReadAllText(file)) : null;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Playtest: could not read the save for " + character + ": " + e.Message); return null; }
        }

        /// <summary>
        /// The dirty flag and the throttle are reset before the write. After a failed write nothing
        /// is retried until the next change marks the run dirty again.
        /// </summary>
        private static void Save()
        {
            _dirty = false;
            _nextSave = Time.time + 2f;
            if (_d == null) return;
            try
            {
                Directory.CreateDirectory(Dir);
                // The path comes from the run's own character and id, so a tour and a class run of
                // one character never share a file.
                File.WriteAllText(SavePath(_d.Character, _d.ClassId), JsonConvert.SerializeObject(_d, Formatting.Indented));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Playtest: could not save: " + e.Message); }
        }

        //---------------------------------------------------------------- the script

        private static StageDef[] Script => PlaytestSteps.For(_d?.ClassId);

        // Stage count of the current script, five when there is none.
        private static int StageCount => Script?.Length ?? 5;

        /// <summary>
        /// True when the loaded run's id is a tour id, which switches EnterStage, stop, ClassName
        /// and the panel title to tour handling.
        /// </summary>
        private static bool Tour => PlaytestSteps.IsTour(_d?.ClassId);

        // " (levels 1-5)" for a stage with a level range, "" for one without.
        private static string Levels(StageDef def, string open = " (", string close = ")") =>
            def.MinLevel > 0 ? $"{open}levels {def.MinLevel}-{def.MaxLevel}{close}" : "";

        /// <summary>The stage the tester is on right now (null when no run).</summary>
        public static StageDef CurrentStage
        {
            // Stage is 1-based, so stage 1 is s[0]; a stage outside 1..Length gives null, and
            // Evaluate, Status and the panel then do nothing.
            get
            {
                StageDef[] s = Script;
                return s != null && _d != null && _d.Stage >= 1 && _d.Stage <= s.Length ? s[_d.Stage - 1] : null;
            }
        }

        /// <summary>
        /// "stage.step", for example "2.3": the same form the tick and note commands accept and
        /// print.
        /// </summary>
        private static string Key(int stage, int step) => stage + "." + step;

        /// <summary>
        /// With create false this only looks up, leaving absent steps absent; with create true it
        /// inserts an empty record that can hold Done and Notes.
        /// </summary>
        private static StepRec Rec(int stage, int step, bool create)
        {
            if (_d == null) return null;
            string k = Key(stage, step);
            if (_d.Steps.TryGetValue(k, out StepRec r)) return r;
            // The assignment expression yields the newly stored record.
            return !create ? null : _d.Steps[k] = new StepRec();
        }

        /// <summary>
        /// A step without a record counts as open.
        /// </summary>
        public static bool IsDone(int stage, int step) => Rec(stage, step, false)?.Done == true;

        /// <summary>
        /// Counters are kept per stage under "stage|what". EnterStage does not clear them, so
        /// returning to a stage with "stage N" carries on from its old counts.
        /// </summary>
        private static int Counter(int stage, string what) =>
            _d != null && _d.Counters.TryGetValue(stage + "|" + what, out int v) ? v : 0;

        /// <summary>
        /// Events are credited to the stage being played: a kill during stage 2 adds one to
        /// "2|kills".
        /// </summary>
        private static void Count(string what, int n = 1)
        {
            if (!IsActive) return;
            string k = _d.Stage + "|" + what;
            _d.Counters.TryGetValue(k, out int v);
            _d.Counters[k] = v + n;
            _dirty = true;
            // Evaluating at once lets the event that reaches a step's N complete it immediately,
            // without waiting for the 0.25 s tick.
            Evaluate();
        }

        //--------------------------------------------------------------- detection
        // The client sees what happened; each call bumps a counter the step list checks off on its own.

        public static void OnAbilityUsed(AbilityDef ability, AbilityRunner.CastState cast)
        {
            // Counted under the ability's Name, which Use steps name in their Key.
            if (!IsActive || ability == null) return;
            Count("use:" + ability.Name);
            // A cast also counts as a moving cast when it is not a channel and the caster walked
            // at least one unit; channels never count.
            if (cast != null && !cast.Channel && cast.Walked >= 1f) Count("movecast");
        }

        /// <summary>A cast is over; only interruptions are counted, by their reason.</summary>
        public static void OnCastEnded(AbilityRunner.CastState cast, AbilityRunner.CastEnd how, string reason)
        {
            // Only interruptions with a reason count, and only the three reasons below, matched
            // exactly; any other reason is ignored.
            if (!IsActive || how != AbilityRunner.CastEnd.Interrupted || reason == null) return;
            if (reason == "in the air") Count("int:jump");
            else if (reason == "dodged") Count("int:dodge");
            else if (reason == "staggered") Count("int:stagger");
        }

        /// <summary>One hit taken while casting: steady and/or pushed back.</summary>
        public static void OnCastHit(bool steady, bool pushed)
        {
            // One hit can add to both counters.
            if (!IsActive) return;
            if (steady) Count("steady");
            if (pushed) Count("pushback");
        }

        /// <summary>
        /// The prefab is not used; kinds other than drink and potion count nothing.
        /// </summary>
        public static void OnConsumable(string kind, string prefab)
        {
            if (!IsActive) return;
            if (kind == "drink") Count("drink");
            else if (kind == "potion") Count("potion");
        }

        /// <summary>
        /// Every repair counts as a repair; using a kit or using the tool without a smith each adds
        /// to one more counter.
        /// </summary>
        public static void OnRepair(bool kitUsed, bool toolWithoutSmith)
        {
            if (!IsActive) return;
            Count("repair");
            if (kitUsed) Count("repair:kit");
            if (toolWithoutSmith) Count("repair:tool");
        }

        /// <summary>
        /// Every turn-in counts, and one with a reward choice also counts as a quest choice.
        /// </summary>
        public static void OnQuestTurnedIn(bool hadChoice)
        {
            if (!IsActive) return;
            Count("quest");
            if (hadChoice) Count("questchoice");
        }

        /// <summary>
        /// Count does the IsActive check for this hook.
        /// </summary>
        public static void OnKill() => Count("kills");

        //--------------------------------------------------------------- tick loop

        public static void Tick()
        {
            // No local player, for example in the menu: pending changes are saved and the run is
            // forgotten, so the next player loads from disk.
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                if (_d != null && _dirty) Save();
                _d = null; _loadedFor = null;
                return;
            }
            string name = p.GetPlayerName();
            // A reload happens only once per new name and only while allowed; when not allowed,
            // _loadedFor stays unset, so the load is tried again once Allowed turns true.
            if (_loadedFor != name && Allowed)
            {
                _loadedFor = name;
                _d = Allowed ? Load(name) : null;
                // These baselines stop panels already open at load time from counting as newly
                // opened.
                _lastShots = Wands.Shots; // a loaded count is not a new shot
                _questLogOpen = AdventureGuidePanel.IsOpen;
                _masteryOpen = MasteryPanel.IsOpen;
                _sagaOpen = SagaPanel.IsOpen;
            }
            // Nothing is counted or evaluated without an active run.
            if (_d == null || !_d.Active) return;
            // _loadedFor is cleared as well, so turning the bridge or GM mode back on reloads the
            // saved run.
            if (!Allowed) { if (_dirty) Save(); _d = null; _loadedFor = null; return; } // test bridge and GM mode were switched off mid run
            // New wand shots since the last tick count towards the Shots step.
            int shots = Wands.Shots;
            // The difference is counted in one call: 5 shots last tick and 8 now add 3. The shot
            // total dropping below the baseline adds nothing and just resets the baseline.
            if (_lastShots >= 0 && shots > _lastShots) Count("shots", shots - _lastShots);
            _lastShots = shots;
            // The quest log and mastery panel count on the closed-to-open edge only; the saga
            // panel below follows the same rule.
            bool ql = AdventureGuidePanel.IsOpen, mp = MasteryPanel.IsOpen;
            if (ql && !_questLogOpen) Count("questlog");
            if (mp && !_masteryOpen) Count("mastery");
            _questLogOpen = ql; _masteryOpen = mp;
            if (SagaPanel.IsOpen && !_sagaOpen) Count("saga");
            _sagaOpen = SagaPanel.IsOpen;
            // The periodic check covers steps measured from game state rather than events, such as
            // level, gear, mastery points and pets.
            if (Time.time >= _nextEval) { _nextEval = Time.time + 0.25f; Evaluate(); }
            // Throttled: all changes within two seconds share one write.
            if (_dirty && Time.time >= _nextSave) Save();
        }

        /// <summary>What the step has measured so far (the number of the step's N).</summary>
        public static int Progress(Step step, int stage)
        {
            // Counted kinds read the given stage's counter. Level, MasterySpent, Equip and the pet
            // kinds read the live player, whatever stage is asked. Equip and the pet kinds return
            // either 0 or exactly N, so they are done as soon as the condition holds.
            Player p = Player.m_localPlayer;
            switch (step.Kind)
            {
                // Manual steps have no measure; they close only through tick or a note.
                case StepKind.Manual: return 0;
                // A Level step with N 10 is met once the character is level 10 or higher.
                case StepKind.Level: return p != null ? ProgressionData.Get(p).Level : 0;
                case StepKind.Equip: return p != null && EquipOk(p, step.Key) ? step.N : 0;
                case StepKind.MasterySpent: return p != null ? MasteryTrees.Spent(p) : 0;
                // The step's Key is the ability name used by OnAbilityUsed.
                case StepKind.Use: return Counter(stage, "use:" + step.Key);
                case StepKind.MoveCast: return Counter(stage, "movecast");
                case StepKind.JumpInt: return Counter(stage, "int:jump");
                case StepKind.DodgeInt: return Counter(stage, "int:dodge");
                case StepKind.Stagger: return Counter(stage, "int:stagger");
                case StepKind.Pushback: return Counter(stage, "pushback");
                case StepKind.Steady: return Counter(stage, "steady");
                case StepKind.Drink: return Counter(stage, "drink");
                case StepKind.Potion: return Counter(stage, "potion");
                case StepKind.Shots: return Counter(stage, "shots");
                case StepKind.QuestLog: return Counter(stage, "questlog");
                case StepKind.Mastery: return Counter(stage, "mastery");
                case StepKind.Saga: return Counter(stage, "saga");
                case StepKind.Repair: return Counter(stage, "repair");
                case StepKind.RepairTool: return Counter(stage, "repair:tool");
                case StepKind.RepairKit: return Counter(stage, "repair:kit");
                case StepKind.QuestChoice: return Counter(stage, "questchoice");
                case StepKind.Kills: return Counter(stage, "kills");
                // The pet kinds use the same all-or-nothing N as Equip.
                case StepKind.PetOwned: return PetOwned(step.Key) ? step.N : 0;
                case StepKind.PetSummoned: return PetSummoned(step.Key) ? step.N : 0;
                default: return 0;
            }
        }

        // "specials" wants every available special at once; "crypt:<name>" wants any pet of that crypt.
        private static bool PetOwned(string key)
        {
            // A missing key never counts as owned.
            if (string.IsNullOrEmpty(key)) return false;
            // "specials" needs every entry of AvailableSpecials to be owned; with an empty list,
            // All returns true.
            if (key == "specials") return PetCatalog.AvailableSpecials.All(d => PetClient.Owns(d.Id));
            // The prefix "crypt:" is six characters long, so "crypt:x" asks CryptPets("x"), and
            // owning any one of those pets is enough.
            if (key.StartsWith("crypt:")) return PetCatalog.CryptPets(key.Substring(6)).Any(d => PetClient.Owns(d.Id));
            return PetClient.Owns(key);
        }

        // The active pet: an exact id, or a key ending in '_' that matches every id starting with it.
        private static bool PetSummoned(string key)
        {
            // No active pet, or no key, means not summoned.
            string a = PetClient.Active;
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(key)) return false;
            // Key "ab_" matches the active ids "ab_" and "ab_1"; a key without the trailing '_'
            // must match the id exactly.
            return a == key || (key.EndsWith("_") && a.StartsWith(key));
        }

        private static bool EquipOk(Player p, string key)
        {
            // Equipped items are collected once for the off-hand and shield checks.
            List<ItemDrop.ItemData> worn = ((Humanoid)p).GetInventory().GetAllItems().Where(i => i.m_equipped).ToList();
            ItemDrop.ItemData weapon = ((Humanoid)p).GetCurrentWeapon();
            // Null when no weapon is held, so the mace and bow checks then fail.
            Skills.SkillType? skill = weapon?.m_shared.m_skillType;
            switch (key)
            {
                // Unknown keys fall through to false, so such an Equip step never closes on its
                // own.
                case "wand": return Wands.Worn(p) != null;
                case "offhand": return worn.Any(CasterOffhands.Is);
                case "staff": return CasterWeapons.IsStaff(weapon);
                case "mace": return skill == Skills.SkillType.Clubs;
                case "bow": return skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows;
                // A caster off-hand with the shield item type is not taken as a shield.
                case "shield": return worn.Any(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && !CasterOffhands.Is(i));
                default: return false;
            }
        }

        /// <summary>
        /// Walks the current stage's steps with 1-based numbers, skips Manual and finished ones,
        /// and marks a step done automatically once its Progress reaches N.
        /// </summary>
        private static void Evaluate()
        {
            StageDef stage = CurrentStage;
            if (stage == null) return;
            for (int i = 0; i < stage.Steps.Count; i++)
            {
                Step s = stage.Steps[i];
                // A done step is never checked again, so a counter or level that drops later does
                // not reopen it.
                if (s.Kind == StepKind.Manual || IsDone(_d.Stage, i + 1)) continue;
                if (Progress(s, _d.Stage) >= s.N) MarkDone(_d.Stage, i + 1, auto: true);
            }
        }

        /// <summary>
        /// Does nothing when the step is already done, so the first completion time and auto flag
        /// are kept.
        /// </summary>
        private static void MarkDone(int stage, int step, bool auto)
        {
            StepRec r = Rec(stage, step, true);
            if (r.Done) return;
            r.Done = true;
            r.Auto = auto;
            r.DoneAt = Now;
            _dirty = true;
            // Callers pass a stage inside the script (Evaluate, or a reference checked by
            // ParseRef), so indexing stage - 1 stays in range.
            StageDef def = Script?[stage - 1];
            // On-screen messages go only to automatic completions on the current stage; manual
            // ticks report through TickStep's own line.
            if (auto && Player.m_localPlayer != null && def != null && stage == _d.Stage)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    $"<color=#5fd35f>Playtest step {step} done:</color> {def.Steps[step - 1].Title}");
                // Closing the last open step points to "next", or to "report" on the final stage.
                if (OpenSteps(def, stage) == 0) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    stage >= StageCount ? "Playtest: every step done. mmo_playtest report" : "Playtest stage done: mmo_playtest next");
            }
        }

        /// <summary>
        /// Counts every unfinished step, Manual steps included.
        /// </summary>
        private static int OpenSteps(StageDef def, int stage)
        {
            int open = 0;
            for (int i = 0; i < def.Steps.Count; i++) if (!IsDone(stage, i + 1)) open++;
            return open;
        }

        //------------------------------------------------------- starting a stage

        /// <summary>Class change, reset, empty spellbook, test gear for the stage. Confirmed once per character.</summary>
        private static string Start(Player p, string classId, bool confirm, Action<string> say, out bool needsConfirm)
        {
            // An unknown class id returns the list of registry keys as the error.
            needsConfirm = false;
            ClassDef c = ClassRegistry.Get(classId);
            if (c == null) return "Unknown class. Use: " + string.Join(", ", ClassRegistry.Classes.Keys.ToArray());
            string character = p.GetPlayerName();
            // The confirmation flag is taken from the class save only; tour saves keep their own.
            SaveData old = Read(character);
            // The prompt appears unless "confirm" was typed or an earlier class run of this
            // character was confirmed; needsConfirm tells the caller the prompt was shown.
            if (!confirm && (old == null || !old.Confirmed))
            {
                needsConfirm = true;
                say("<color=#ffa040>Playtest changes this character:</color> " + character + " becomes a level 1 " + c.Name +
                    " with no mastery points, no trained spells, a reset action bar and the stage's test gear.");
                say("Type  mmo_playtest " + classId + " confirm  to go on. (Asked once per character.)");
                return null;
            }
            // Class, level, mastery, spellbook and action bar go back to a fresh level 1 of the chosen class;
            // the run's file is written anew.
            Spellbook.ChooseClass(p, classId);
            // Every start resets to level 1 whatever the character was, and EnterStage later
            // raises it to the stage's start level.
            XpSystem.SetLevel(p, 1);
            MasteryTrees.Reset(p);
            Spellbook.ResetForClass(p);
            ActionBar.ResetLayout(p);
            // A new record replaces the old run in memory, with empty steps, counters and
            // snapshots, and the first Save in EnterStage overwrites the class file.
            _d = new SaveData { Character = character, ClassId = classId, Started = Now, Confirmed = true, Active = true };
            // Set before EnterStage, so Tick does not see a changed name and load the file over
            // the new run.
            _loadedFor = character;
            EnterStage(p, 1, say);
            return null;
        }

        /// <summary>A guided tour: its own save next to the class run of the same character.</summary>
        private static string StartTour(Player p, string tour, bool confirm, Action<string> say, out bool needsConfirm)
        {
            needsConfirm = false;
            string character = p.GetPlayerName();
            // Confirmation is read from this tour's own save, so confirming a class run does not
            // cover a tour, and the other way round.
            SaveData old = Read(character, tour);
            if (!confirm && (old == null || !old.Confirmed))
            {
                needsConfirm = true;
                say(tour == "saga"
                    ? "<color=#ffa040>Playtest changes this character and account:</color> " + character + " goes to level 20 (if lower) and the account gets 55 Saga points."
                    : "<color=#ffa040>Playtest changes this account:</color> Boar and Neck leave your pet collection, rare pet drops go to 100% for a while, and stage 4 gives every rare pet.");
                say("Type  mmo_playtest " + tour + " confirm  to go on. (Asked once per character.)");
                return null;
            }
            // Another tour that is still running stops first; a class run keeps its own save.
            if (_d != null && _d.Active && Tour && _d.ClassId != tour)
            {
                // Another running tour is marked inactive, cleaned up and saved before the new
                // tour takes over. Restarting the same tour, or starting a tour over a class run,
                // only replaces _d, and the class file stays as it was.
                _d.Active = false;
                PlaytestTours.Cleanup(_d.ClassId);
                Save();
            }
            // The tour id is stored as ClassId, and Base and Script use it to find the tour's file
            // and steps.
            _d = new SaveData { Character = character, ClassId = tour, Started = Now, Confirmed = true, Active = true };
            _loadedFor = character;
            EnterStage(p, 1, say);
            return null;
        }

        /// <summary>
        /// Stamps the entry time, sets the stage up, takes a snapshot and saves at once. Entering a
        /// stage again overwrites its entry time and snapshot but keeps its step records and
        /// counters.
        /// </summary>
        private static void EnterStage(Player p, int stage, Action<string> say)
        {
            _d.Stage = stage;
            // The report lists only stages that have an entry stamp.
            _d.StageEntered[stage.ToString()] = Now;
            // A tour brings its own world and character; the stage-by-stage class setup does not apply.
            if (Tour)
            {
                // The tour does its own setup; no gear is given, so the snapshot has no missing
                // list.
                PlaytestTours.Setup(p, _d.ClassId, stage, say);
                _d.Snapshots[stage.ToString()] = TakeSnapshot(p, null);
                _dirty = true;
                Save();
                StageDef td = CurrentStage;
                if (td != null)
                    say($"Playtest {PlaytestSteps.TourName(_d.ClassId)} {stage}/{StageCount}: {td.Title}, {td.Steps.Count} steps. Details: mmo_playtest");
                Evaluate();
                return;
            }
            // The level comes from the stage number; spells for that level are learned only after
            // the level is set.
            XpSystem.SetLevel(p, PlaytestSteps.StageStartLevel(stage));
            Spellbook.LearnAllForLevel(p);
            // Gear comes before the refills and the snapshot, so both see the stage's equipment.
            JObject gear = GiveKit(p, stage, say);
            // Casters start the stage with a full bar, everyone with full health.
            if (ClassResource.Type == ResourceType.Mana) ClassResource.Current = ClassResource.Max;
            ((Character)p).SetHealth(((Character)p).GetMaxHealth());
            // The snapshot is taken after gear, mana and health are set, and the report shows it
            // as the stage setup.
            _d.Snapshots[stage.ToString()] = TakeSnapshot(p, gear);
            // Shots fired while giving gear do not count towards the stage.
            _lastShots = Wands.Shots; // shots from the setup do not count
            _dirty = true;
            Save();
            StageDef def = CurrentStage;
            if (def != null)
                say($"Playtest stage {stage}/5: {def.Title} (levels {def.MinLevel}-{def.MaxLevel}), {def.Steps.Count} steps. Details: mmo_playtest");
            // Steps that are already met, such as a level step, close right after entering.
            Evaluate();
        }

        /// <summary>The stage's test gear, drinks, coin and (stage 3) repair supplies.</summary>
        private static JObject GiveKit(Player p, int stage, Action<string> say)
        {
            // Classes that use mana count as staff classes and get a chosen weapon and kit; the
            // others pass a null weapon, so PlaytestGear uses its default. Grade rises to 1 from
            // stage 4, and the metal is Common only in stage 1.
            ClassDef cd = ClassRegistry.Of(p);
            bool staffClass = cd != null && cd.Resource == ResourceType.Mana;
            int grade = stage >= 4 ? 1 : 0;
            string metal = stage == 1 ? "Common" : "Uncommon";
            string weaponPrefab = null;
            string kit = null;
            if (staffClass)
            {
                // The mace follows the grade: Club for stages 1-3, MaceBronze from stage 4.
                string mace = grade == 0 ? "Club" : "MaceBronze";
                if (cd.Id == "runeguard")
                {
                    // A runeguard gets the mace in every stage and no kit.
                    weaponPrefab = mace;
                }
                else switch (stage)
                {
                    // Other mana classes follow this table: stage 1 staff, 2 mace and book, 3 mace
                    // and orb, 4 staff, and any later stage mace and book.
                    case 1: weaponPrefab = "MMO_StaffHazel"; break;
                    case 2: weaponPrefab = mace; kit = "book"; break;
                    case 3: weaponPrefab = mace; kit = "orb"; break;
                    case 4: weaponPrefab = "MMO_StaffGaldr"; break;
                    default: weaponPrefab = mace; kit = "book"; break;
                }
            }
            JObject gear = null;
            // The tower shield comes with stage 2, for a runeguard with stage 4.
            bool wantTower = cd?.Id == "runeguard" ? stage >= 4 : stage > 1;
            // If gear with the chosen weapon throws, it is tried once more with the default weapon
            // and no kit; a second failure, or a failure without a chosen weapon, only goes to
            // chat, and gear stays null.
            try { gear = TestCommands.PlaytestGear(grade, metal, weaponPrefab, kit, wantTower); }
            catch (Exception e)
            {
                if (weaponPrefab != null)
                {
                    Plugin.Log.LogWarning("Playtest: gear with " + weaponPrefab + " failed (" + e.Message + "), trying the default weapon");
                    try { gear = TestCommands.PlaytestGear(grade, metal, null, null, wantTower); }
                    catch (Exception e2) { say("Playtest: could not give gear: " + e2.Message); }
                }
                else say("Playtest: could not give gear: " + e.Message);
            }
            // Items PlaytestGear could not equip come back in its "missing" array and are listed
            // in chat.
            if (gear != null && gear["missing"] is JArray missing && missing.Count > 0)
                say("Playtest: not equipped: " + string.Join(", ", missing.Select(x => (string)x).ToArray()));
            if (staffClass)
            {
                // Drinks for the caster's bar, and from stage 2 on draughts as well.
                TopUp(p, stage <= 3 ? "MMO_DrinkSpring" : "MMO_DrinkBirchSap", 4);
                // Three draughts are added from stage 2 on, beside the four drinks, whose kind
                // changes after stage 3.
                if (stage >= 2) TopUp(p, "MMO_ManaDraught", 3);
            }
            // Coin topped up to the starting amount.
            long cp = Gold.Get(p);
            // Only the shortfall is added, so coin a character already has above the floor is
            // kept.
            if (cp < StartCopper) Gold.Add(p, StartCopper - cp, false);
            // Only stage 3 gets the repair setup.
            if (stage == 3) PrepareRepairs(p);
            return gear;
        }

        // The stage 3 repair checks: a kit, a hammer and materials, with the hammer and the worn chest
        // piece damaged so there is something to repair.
        private static void PrepareRepairs(Player p)
        {
            // Every supply is topped up, not added, so entering stage 3 again does not pile up
            // stacks.
            TopUp(p, "MMO_RepairKit", 2);
            TopUp(p, "Hammer", 1);
            TopUp(p, "Wood", 20);
            TopUp(p, "Stone", 10);
            TopUp(p, "Flint", 10);
            TopUp(p, "LeatherScraps", 20);
            TopUp(p, "DeerHide", 6);
            Inventory inv = ((Humanoid)p).GetInventory();
            // The first stack whose drop prefab is named Hammer drops to 30% durability.
            ItemDrop.ItemData hammer = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Hammer");
            if (hammer != null) hammer.m_durability = hammer.GetMaxDurability() * 0.3f;
            // The first equipped chest piece drops to 40%; without one, only the hammer is
            // damaged.
            ItemDrop.ItemData gear = inv.GetAllItems().FirstOrDefault(i => i.m_equipped && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest);
            if (gear != null) gear.m_durability = gear.GetMaxDurability() * 0.4f;
        }

        /// <summary>Brings the character's stack of this prefab up to at least count (a bag the player cleared out between sessions).</summary>
        public static void TopUp(Player p, string prefab, int count)
        {
            // Adds up every stack whose drop prefab has this name.
            Inventory inv = ((Humanoid)p).GetInventory();
            int have = inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
            if (have >= count) return;
            // Only the difference is created: holding 1 of a wanted 4 adds 3.
            ItemDrop.ItemData item = ItemCodec.NewItem(prefab, count - have, 1);
            if (item == null) { Plugin.Log.LogWarning("Playtest: no item '" + prefab + "'"); return; }
            // When the bag refuses the item, the player is told and nothing else is tried.
            if (!inv.AddItem(item)) p.Message(MessageHud.MessageType.TopLeft, "Playtest: bags full, could not add " + prefab);
        }

        //--------------------------------------------------------------- report

        private static Snapshot TakeSnapshot(Player p, JObject gear)
        {
            // Takes the character's state as text and rounded numbers, for the report's per-stage
            // setup lines.
            StatSheet sheet = StatCalculator.Get(p);
            var snap = new Snapshot
            {
                At = Now,
                Level = ProgressionData.Get(p).Level,
                ClassId = ProgressionData.Get(p).ClassId,
                Spec = "spec " + MasteryTrees.ActiveSpec(p) + ", " + MasteryTrees.Spent(p) + " of " + MasteryTrees.TotalPoints(p) + " mastery points spent",
            };
            // Stats closer to zero than 0.05 are left out, and the rest are rounded to one
            // decimal: 12.345 is stored as 12.3.
            foreach (StatType t in Enum.GetValues(typeof(StatType)))
            {
                float v = sheet[t];
                if (Mathf.Abs(v) >= 0.05f) snap.Stats[t.ToString()] = Mathf.Round(v * 10f) / 10f;
            }
            // Health, armor and resource maximum are rounded to whole numbers.
            snap.MaxHealth = Mathf.Round(((Character)p).GetMaxHealth());
            snap.Armor = Mathf.Round(((Character)p).GetBodyArmor());
            snap.ResourceMax = Mathf.Round(ClassResource.Max);
            ItemDrop.ItemData w = ((Humanoid)p).GetCurrentWeapon();
            // Empty strings mark a missing weapon, wand or off-hand; the report prints them as
            // "none".
            snap.Weapon = w != null ? Localization.instance.Localize(w.m_shared.m_name) : "";
            ItemDrop.ItemData wand = Wands.Worn(p);
            snap.Wand = wand != null ? Localization.instance.Localize(wand.m_shared.m_name) : "";
            // The first equipped item that counts as a caster off-hand.
            ItemDrop.ItemData off = ((Humanoid)p).GetInventory().GetAllItems().FirstOrDefault(i => i.m_equipped && CasterOffhands.Is(i));
            snap.Offhand = off != null ? Localization.instance.Localize(off.m_shared.m_name) : "";
            // Filled only when a gear result with a non-empty missing list was passed in.
            if (gear?["missing"] is JArray m && m.Count > 0)
                snap.Missing = string.Join(", ", m.Select(x => (string)x).ToArray());
            return snap;
        }

        /// <summary>
        /// Builds a Markdown report from every stage entered, writes it next to the save, then
        /// posts a short summary to chat. It returns an error text, or null when done.
        /// </summary>
        private static string Report(Player p, Action<string> say)
        {
            if (_d == null) return "No playtest has been run on this character";
            StageDef[] script = Script;
            if (script == null) return "No script for the class";
            StringBuilder b = new StringBuilder();
            ProgressionData pd = ProgressionData.Get(p);
            b.Append("# Guided playtest: ").Append(_d.Character).Append(" (").Append(ClassName()).AppendLine(")");
            b.AppendLine();
            b.Append("- Started: ").AppendLine(_d.Started ?? "");
            b.Append("- Report written: ").AppendLine(Now);
            // The current spec line comes from a fresh snapshot, not the stored ones.
            b.Append("- Now: stage ").Append(_d.Stage).Append(", level ").Append(pd.Level).Append(", ").AppendLine(TakeSnapshot(p, null).Spec);
            b.AppendLine();
            int doneAll = 0, stepsAll = 0;
            for (int st = 1; st <= script.Length; st++)
            {
                // Stages that were never entered are left out of the report and out of the totals.
                if (!_d.StageEntered.TryGetValue(st.ToString(), out string entered)) continue;
                StageDef def = script[st - 1];
                int done = 0;
                for (int i = 1; i <= def.Steps.Count; i++) if (IsDone(st, i)) done++;
                doneAll += done;
                stepsAll += def.Steps.Count;
                b.Append("## Stage ").Append(st).Append(": ").Append(def.Title).AppendLine(Levels(def, " (", ")"));
                b.AppendLine();
                b.Append("Entered ").Append(entered).Append(". ").Append(done).Append('/').Append(def.Steps.Count).AppendLine(" steps done.");
                b.AppendLine();
                // The setup block appears only when the stage has a snapshot.
                if (_d.Snapshots.TryGetValue(st.ToString(), out Snapshot snap))
                {
                    b.Append("Setup: class ").Append(snap.ClassId).Append(", level ").Append(snap.Level).Append(", ").Append(snap.Spec).AppendLine(".  ");
                    b.Append("Weapon: ").Append(snap.Weapon).Append("; wand: ").Append(snap.Wand.Length > 0 ? snap.Wand : "none")
                        .Append("; off-hand: ").Append(snap.Offhand.Length > 0 ? snap.Offhand : "none").AppendLine(".  ");
                    b.Append("Health ").Append(snap.MaxHealth).Append(", armor ").Append(snap.Armor).Append(", resource ").Append(snap.ResourceMax).Append(". Stats: ")
                        .AppendLine(snap.Stats.Count == 0 ? "none" : string.Join(", ", snap.Stats.Select(kv => kv.Key + " " + kv.Value).ToArray()));
                    if (!string.IsNullOrEmpty(snap.Missing)) b.Append("Not equipped: ").AppendLine(snap.Missing);
                    b.AppendLine();
                }
                b.AppendLine("| # | Step | Status | Done at | Notes |");
                b.AppendLine("|---|------|--------|---------|-------|");
                for (int i = 1; i <= def.Steps.Count; i++)
                {
                    StepRec r = Rec(st, i, false);
                    // "done (auto)" marks steps Evaluate closed; manual ticks and rated notes show
                    // plain "done".
                    string status = r != null && r.Done ? (r.Auto ? "done (auto)" : "done") : "open";
                    // Notes are joined with " / " and any '|' becomes '/', so the text cannot
                    // split the table cells.
                    string notes = r != null && r.Notes.Count > 0
                        ? string.Join(" / ", r.Notes.Select(n => n.Text.Replace("|", "/") + " (" + n.At + ")").ToArray())
                        : "";
                    b.Append("| ").Append(i).Append(" | ").Append(def.Steps[i - 1].Title.Replace("|", "/")).Append(" | ").Append(status)
                        .Append(" | ").Append(r != null && r.Done ? r.DoneAt : "").Append(" | ").Append(notes).AppendLine(" |");
                }
                b.AppendLine();
            }
            // A failed write returns its error before anything is posted to chat.
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(ReportPath(_d.Character, _d.ClassId), b.ToString());
            }
            catch (Exception e) { return "Could not write the report: " + e.Message; }
            // doneAll and stepsAll cover entered stages only: with stage 1 at 4 of 5 and stage 2
            // at 1 of 6, this reads 5/11.
            say($"Playtest report: {ClassName()}, {doneAll}/{stepsAll} steps done, now stage {_d.Stage} at level {pd.Level}.");
            // The chat summary walks the same entered stages and also lists the open step numbers
            // and the note count of each.
            for (int st = 1; st <= script.Length; st++)
            {
                if (!_d.StageEntered.ContainsKey(st.ToString())) continue;
                StageDef def = script[st - 1];
                int done = 0;
                List<string> open = new List<string>();
                for (int i = 1; i <= def.Steps.Count; i++)
                {
                    if (IsDone(st, i)) done++;
                    else open.Add(i.ToString());
                }
                int notes = 0;
                for (int i = 1; i <= def.Steps.Count; i++) notes += Rec(st, i, false)?.Notes.Count ?? 0;
                say($"  Stage {st} {def.Title}: {done}/{def.Steps.Count} done" +
                    (open.Count > 0 ? ", open: " + string.Join(",", open.ToArray()) : "") +
                    (notes > 0 ? $", {notes} note(s)" : ""));
            }
            // The report path uses the run's id, so a tour report and a class report of one
            // character do not overwrite each other.
            say("Written to " + ReportPath(_d.Character, _d.ClassId));
            return null;
        }

        //--------------------------------------------------------------- commands

        public static string Run(string[] a, Action<string> say, out bool needsConfirm)
        {
            // Every command checks Allowed and needs a player in the world; no argument means
            // status.
            needsConfirm = false;
            if (!Allowed) return Denied;
            Player p = Player.m_localPlayer;
            if (p == null) return "Not in the game";
            // Sub-commands are lowercased, so "Next" and "NEXT" work too.
            string sub = a.Length > 0 ? a[0].ToLowerInvariant() : "status";
            switch (sub)
            {
                case "status": case "steps": case "list": return Status(say);
                case "stop":
                    // Stop only marks the run inactive and saves it. Its records remain, but
                    // starting again with Start replaces them with a new run.
                    if (_d == null || !_d.Active) return "No playtest is running";
                    _d.Active = false;
                    Save();
                    // A stopped tour is cleaned up, and an active class run saved for this
                    // character becomes the current run again.
                    if (Tour)
                    {
                        PlaytestTours.Cleanup(_d.ClassId);
                        say("Playtest " + PlaytestSteps.TourName(_d.ClassId) + " stopped (mmo_playtest " + _d.ClassId + " starts it again).");
                        // A class run of the same character, still unfinished, comes back on its own.
                        SaveData back = Read(p.GetPlayerName());
                        if (back != null && back.Active)
                        {
                            _d = back;
                            say("The class playtest goes on: mmo_playtest");
                        }
                        return null;
                    }
                    say("Playtest stopped (the saved progress stays: start the class again to continue a new run).");
                    return null;
                case "report": return Report(p, say);
                case "next":
                    if (_d == null || !_d.Active) return "No playtest is running: mmo_playtest <class>";
                    // The last stage cannot be left with next; the report is the way on.
                    if (_d.Stage >= StageCount) return "That was the last stage: mmo_playtest report";
                    StageDef dropped = CurrentStage;
                    // Open steps of the stage being left are counted only for the message; their
                    // records stay for the report.
                    int skipped = dropped != null ? OpenSteps(dropped, _d.Stage) : 0;
                    if (skipped > 0) say($"{skipped} step(s) of stage {_d.Stage} stay open (kept in the report).");
                    // The next stage is set up in full: level, spells, gear, refills and snapshot.
                    EnterStage(p, _d.Stage + 1, say);
                    return null;
                case "stage":
                    if (_d == null || !_d.Active) return "No playtest is running: mmo_playtest <class>";
                    // Any stage from 1 to the script length may be entered, earlier stages too.
                    if (!int.TryParse(a.Length >= 2 ? a[1] : "", out int to) || to < 1 || to > StageCount) return $"Usage: mmo_playtest stage <1-{StageCount}>";
                    EnterStage(p, to, say);
                    return null;
                case "tick": return TickStep(a, say);
                case "note": return NoteStep(a, say);
                case "professions": case "profs": return PlaytestProfessions.Run(p, a, say);
                default:
                    // Tour ids are checked before class ids, so a tour id also in the class
                    // registry starts the tour.
                    if (PlaytestSteps.IsTour(sub))
                        return StartTour(p, sub, a.Length >= 2 && a[1].ToLowerInvariant() == "confirm", say, out needsConfirm);
                    if (a.Length >= 1 && ClassRegistry.Get(sub) != null)
                        return Start(p, sub, a.Length >= 2 && a[1].ToLowerInvariant() == "confirm", say, out needsConfirm);
                    // Anything else shows the usage, with the registry's class ids.
                    return "Usage: mmo_playtest <" + string.Join("|", ClassRegistry.Classes.Keys.ToArray()) + "> [confirm] | next | stage N | tick <step#> [undo] | note <step#> <text> | report | stop";
            }
        }

        // Step refs accept the plain number of the current stage ("2") or the printed location ("2.3").
        private static bool ParseRef(string text, out int stage, out int step)
        {
            // "2" means step 2 of the current stage, and "2.3" stage 2 step 3. Text with more than
            // one dot, a non-number, or a stage or step outside the script fails.
            stage = _d?.Stage ?? 0;
            step = 0;
            if (string.IsNullOrEmpty(text) || _d == null) return false;
            string[] parts = text.Split('.');
            // When parsing fails half way, stage may already hold the parsed value, but the false
            // result makes callers ignore it.
            bool ok = parts.Length == 1 ? int.TryParse(parts[0], out step) : parts.Length == 2 && int.TryParse(parts[0], out stage) && int.TryParse(parts[1], out step);
            StageDef[] script = Script;
            return ok && script != null && stage >= 1 && stage <= script.Length && step >= 1 && step <= script[stage - 1].Steps.Count;
        }

        private static string TickStep(string[] a, Action<string> say)
        {
            if (_d == null || !_d.Active) return "No playtest is running: mmo_playtest <class>";
            // A bad or missing reference returns the usage line.
            if (a.Length < 2 || !ParseRef(a[1], out int stage, out int step)) return "Usage: mmo_playtest tick <step#> [undo]   (step# of this stage, or stage.step like 2.3)";
            if (a.Length >= 3 && a[2].ToLowerInvariant() == "undo")
            {
                StepRec r = Rec(stage, step, false);
                // Undo reopens the step but keeps its notes; with no record nothing changes, and
                // the same message is still shown.
                if (r != null) { r.Done = false; r.Auto = false; r.DoneAt = null; _dirty = true; Save(); }
                say($"Step {stage}.{step} is open again");
                return null;
            }
            // Marking done by hand never shows the on-screen step message. A step already done
            // keeps its first time and auto flag.
            MarkDone(stage, step, auto: false);
            Save();
            say($"Step {stage}.{step} done: {Script[stage - 1].Steps[step - 1].Title}");
            return null;
        }

        private static string NoteStep(string[] a, Action<string> say)
        {
            if (_d == null || !_d.Active) return "No playtest is running: mmo_playtest <class>";
            if (a.Length < 3 || !ParseRef(a[1], out int stage, out int step)) return "Usage: mmo_playtest note <step#> <text>";
            // Every word after the step reference becomes the note text, joined by single spaces.
            string text = string.Join(" ", a.Skip(2).ToArray()).Trim();
            if (text.Length == 0) return "Usage: mmo_playtest note <step#> <text>";
            StepRec r = Rec(stage, step, true);
            r.Notes.Add(new NoteRec { At = Now, Text = text });
            // On steps marked Rate, the first note also closes the step by hand.
            if (Script[stage - 1].Steps[step - 1].Rate && !r.Done) MarkDone(stage, step, auto: false);
            Save();
            say($"Note saved on step {stage}.{step}");
            return null;
        }

        private static string Status(Action<string> say)
        {
            // Without an active run, status lists the class ids that can start one.
            if (_d == null || !_d.Active) return "No playtest is running: mmo_playtest <class>   (" + string.Join(", ", ClassRegistry.Classes.Keys.ToArray()) + ")";
            StageDef stage = CurrentStage;
            if (stage == null) return "No stage";
            say($"{ClassName()}  stage {stage.Number}/{StageCount}: {stage.Title}{Levels(stage, "  (", ")")}");
            for (int i = 0; i < stage.Steps.Count; i++)
            {
                Step s = stage.Steps[i];
                // Each step prints as a checkbox line, with its progress, and then its Look hint
                // on an indented line.
                say($"  {(IsDone(stage.Number, i + 1) ? "[x]" : "[ ]")} {i + 1}. {s.Title}{ProgressText(s, stage.Number)}");
                say("        " + s.Look);
            }
            say("next stage: mmo_playtest next   tick: mmo_playtest tick <#>   note: mmo_playtest note <#> <text>   report: mmo_playtest report");
            return null;
        }

        private static string ClassName()
        {
            // A class run shows the registry name, or its raw id when the class is unknown; a tour
            // shows its tour name.
            if (!Tour) return ClassRegistry.Get(_d?.ClassId)?.Name ?? _d?.ClassId ?? "";
            return PlaytestSteps.TourName(_d.ClassId);
        }

        /// <summary>Progress text used by the chat status: 12/20 where it is a counted step.</summary>
        public static string ProgressText(Step s, int stage)
        {
            // Steps without a count (manual, equip, or N of 1 or less) and finished steps show
            // nothing. Level steps show "L3/10"; other counted steps show their count, capped at
            // N, for example " (12/20)".
            if (s.Kind == StepKind.Manual || s.N <= 1 || s.Kind == StepKind.Equip) return "";
            if (s.Kind == StepKind.Level) return IsDone(stage, StepIndex(stage, s) + 1) ? "" : $" (L{Progress(s, stage)}/{s.N})";
            return IsDone(stage, StepIndex(stage, s) + 1) ? "" : $" ({Mathf.Min(Progress(s, stage), s.N)}/{s.N})";
        }

        /// <summary>
        /// Finds the step's place by reference in that stage's list, and turns it into the 1-based
        /// step number used by IsDone.
        /// </summary>
        private static int StepIndex(int stage, Step s) => Script[stage - 1].Steps.IndexOf(s);

        //------------------------------------------------------ state for the panel

        /// <summary>The run and the current stage's steps as JSON.</summary>
        public static JObject StateJson()
        {
            // "allowed" and "active" are always present; run fields follow only when a run is
            // loaded, active or not.
            JObject o = new JObject { ["allowed"] = Allowed, ["active"] = IsActive };
            if (_d == null) return o;
            o["character"] = _d.Character;
            o["class"] = _d.ClassId;
            o["stage"] = _d.Stage;
            o["confirmed"] = _d.Confirmed;
            o["file"] = SavePath(_d.Character, _d.ClassId);
            Player p = Player.m_localPlayer;
            if (p != null) o["level"] = ProgressionData.Get(p).Level;
            StageDef stage = CurrentStage;
            if (stage != null)
            {
                o["title"] = stage.Title;
                JArray steps = new JArray();
                for (int i = 0; i < stage.Steps.Count; i++)
                {
                    Step s = stage.Steps[i];
                    StepRec r = Rec(stage.Number, i + 1, false);
                    JObject j = new JObject { ["n"] = i + 1, ["title"] = s.Title, ["kind"] = s.Kind.ToString(), ["key"] = s.Key, ["need"] = s.N };
                    // Manual steps report 0; all others report raw Progress, not capped at N.
                    j["progress"] = s.Kind == StepKind.Manual ? 0 : Progress(s, stage.Number);
                    j["done"] = r != null && r.Done;
                    j["auto"] = r != null && r.Auto;
                    j["rate"] = s.Rate;
                    // Only the note texts are sent, without their times.
                    j["notes"] = new JArray((r?.Notes ?? new List<NoteRec>()).Select(n => (object)n.Text).ToArray());
                    steps.Add(j);
                }
                o["steps"] = steps;
            }
            return o;
        }

        /// <summary>Title, step list and footer for the on-screen panel; false when no run is active.</summary>
        public static bool PanelContent(out string title, out string body, out string footer)
        {
            footer = null;
            title = body = null;
            // Returns false with null texts when no run is active or the stage is out of range.
            if (!IsActive) return false;
            StageDef stage = CurrentStage;
            if (stage == null) return false;
            Font font = Theme.Body;
            // Falls back to ASCII marks when the body font lacks the check or bullet glyph.
            string tick = font != null && font.HasCharacter('✓') ? "✓" : "+";
            string dot = font != null && font.HasCharacter('•') ? "•" : "-";
            title = $"Playtest: {ClassName()}  {stage.Number}/{StageCount}";
            StringBuilder b = new StringBuilder();
            b.Append("<color=#ffd47a><b>").Append(stage.Title).Append("</b></color>").Append(Levels(stage, "  <color=#ada18c>", "</color>")).Append('\n');
            int open = 0;
            string look = null;
            for (int i = 0; i < stage.Steps.Count; i++)
            {
                Step s = stage.Steps[i];
                bool done = IsDone(stage.Number, i + 1);
                // The hint shown under the list belongs to the first open step.
                if (!done && look == null) look = s.Look;
                if (!done) open++;
                b.Append("<color=").Append(done ? Theme.HexGood : Theme.HexText).Append('>').Append(done ? tick : dot).Append(' ')
                    .Append(i + 1).Append(". ").Append(s.Title).Append(ProgressText(s, stage.Number)).Append("</color>\n");
            }
            if (look != null) b.Append("<color=#ada18c><i>Look for: ").Append(look).Append("</i></color>");
            body = b.ToString().TrimEnd('\n');
            // The footer repeats MarkDone's advice: report on the last stage, next otherwise, or
            // the open count while steps remain.
            footer = open == 0
                ? (stage.Number >= StageCount ? "all done: mmo_playtest report" : "stage done: mmo_playtest next")
                : $"{open} open  ·  next: mmo_playtest next";
            return true;
        }

        /// <summary>Registers mmo_playtest. Test bridge builds and GM testers only, checked again at every use.</summary>
        public static void RegisterCommands()
        {
            // The command is registered as secret, and Run repeats the Allowed check on every
            // call.
            new Terminal.ConsoleCommand("mmo_playtest",
                "<class|next|stage N|tick #|note # text|report|stop> - guided playtest (developers and GMs)",
                args =>
                {
                    // args[0] is the command word itself; the rest becomes the argument array for
                    // Run.
                    string[] parts = new string[Math.Max(0, args.Length - 1)];
                    for (int i = 1; i < args.Length; i++) parts[i - 1] = args[i];
                    // Every line goes to the console and, when chat exists, to chat as well.
                    Action<string> say = s => { args.Context.AddString(s); if (Chat.instance != null) ((Terminal)Chat.instance).AddString(s); };
                    // The confirmation flag is not needed here, since the prompt was already
                    // printed through say.
                    string err = Run(parts, say, out bool _confirm);
                    if (err != null) args.Context.AddString(err);
                }, isSecret: true);
        }

        //--------------------------------------------------------------- saved data

        public sealed class NoteRec
        {
            /// <summary>
            /// Time and text of one tester note.
            /// </summary>
            public string At;
            public string Text;
        }

        public sealed class StepRec
        {
            /// <summary>
            /// Done can be cleared by undo while Notes keep growing; Auto tells Evaluate's closures
            /// apart from manual ones.
            /// </summary>
            public bool Done;
            public bool Auto;
            public string DoneAt;
            public List<NoteRec> Notes = new List<NoteRec>();
        }

        public sealed class Snapshot
        {
            /// <summary>
            /// One per entered stage, taken when the stage was set up and used only by the report.
            /// </summary>
            public string At;
            public string ClassId;
            public string Spec;
            public string Weapon;
            public string Wand;
            public string Offhand;
            public string Missing;
            public int Level;
            public float MaxHealth;
            public float Armor;
            public float ResourceMax;
            public Dictionary<string, float> Stats = new Dictionary<string, float>();
        }

        public sealed class SaveData
        {
            /// <summary>
            /// One run as written to disk. The string-keyed dictionaries hold stage and step
            /// numbers as text, so the JSON stays a plain object.
            /// </summary>
            public string Character;
            public string ClassId;
            public string Started;
            public bool Confirmed;
            public bool Active;
            public int Stage;
            /// <summary>
            /// New runs are written with version 1.
            /// </summary>
            public int Version = 1;
            /// <summary>
            /// Keyed "stage.step", as built by Key.
            /// </summary>
            public Dictionary<string, StepRec> Steps = new Dictionary<string, StepRec>();
            /// <summary>
            /// Keyed "stage|what", as built by Count.
            /// </summary>
            public Dictionary<string, int> Counters = new Dictionary<string, int>();
            /// <summary>
            /// Keyed by stage number as text; EnterStage overwrites the entry when a stage is
            /// entered again.
            /// </summary>
            public Dictionary<string, Snapshot> Snapshots = new Dictionary<string, Snapshot>();
            public Dictionary<string, string> StageEntered = new Dictionary<string, string>();
        }
    }
}
