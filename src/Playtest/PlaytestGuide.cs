using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.Server;
using ValheimMMO.UI;
using ValheimMMO.World;
using Object = UnityEngine.Object;
using Toast = ValheimMMO.UI.Toast;

namespace ValheimMMO.Playtest
{
    /// <summary>
    /// Per character, low level to level cap: one ordered list of steps, taken
    /// from that character's class, level cap and quest data.  The step is
    /// shown with what to do and a marker on the map.
    ///
    /// Admin accounts only.  The list is never blocked by requirements; it
    /// only shows what the character is still missing and marks the map.
    /// The state is kept in the character's own save.
    ///
    ///     /playtestguide      open or close.
    ///
    /// The [Gm] PlaytestGuide key (config) is the off switch for everyone.
    /// </summary>
    public static class PlaytestGuide
    {
        public const string SaveKey = "ValheimMMO.PlaytestGuide";
        public const string Op      = "playtest_guide";

        static Save           _save = new Save();   // whole player save
        static ClassSave      _cs = new ClassSave();  // the open class part
        static Player         _loadedFor;             // whose save _save is
        static string         _planKey = "";          // class|cap the plan was built for
        static bool           _pinned;                // Back went behind what is done
        static float          _next;                  // next progress check
        static float          _nextPin;               // next map pin update
        static JToken         _lastReply;             // last reply seen, compared by reference
        static float          _asked;                 // when the last Ask was sent
        static Player         _okFor;                 // whose Ask was granted
        static Minimap.PinData _pin;                  // step pin on the map, or null
        static Minimap        _pinOn;                 // the minimap _pin was placed on

        /// <summary>Steps taken out because the character cannot pay for them yet.</summary>
        static readonly HashSet<string> Waiting = new HashSet<string>();
        /// <summary>Ready to show: the guide is on and the server allows it.</summary>
        public static bool Active { get; private set; }
        /// <summary>The current character's list.  Null before the class plan
        /// is built.</summary>
        public static GuidePlan Plan { get; private set; }
        /// <summary>Index of the step shown.  Everything before it is done.</summary>
        public static int Cur { get; private set; }
        /// <summary>
        /// A value of 0 or less means no server cap, and Cap uses OpenZones.LevelCap.
        /// </summary>
        public static int ServerCap = -1;       // -1 until the server says

        /// <summary>Steps already taken out of view this visit (seen and left).</summary>
        static readonly List<int> Shown = new List<int>();

        /// <summary>What the guide did this session (done, skipped, waiting,
        /// notices).  Resets on game restart.</summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>Ready to show AND the server is sure we are allowed to (its
        /// last answer).  No local Gm list is trusted: the server answers, and
        /// until it has, GmClient.Mine covers the opening moment.</summary>
        public static bool Allowed => GmClient.Mine ||
            _okFor != null && _okFor == Player.m_localPlayer;

        public static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("playtestguide", "- open or close the admin playtest guide (admin accounts)", delegate (Terminal.ConsoleEventArgs args)
            {
                Toggle();
            });
        }

        public static GuideStep Step =>
            Plan != null && Cur >= 0 && Cur < Plan.Steps.Count ? Plan.Steps[Cur] : null;

        public static bool Collapsed
        {
            get => _save.Collapsed;
            // Written to the character save at once, like the panel position.
            set { _save.Collapsed = value; Persist(Player.m_localPlayer); }
        }
        public static Vector2 SavedPos => new Vector2(_save.X, _save.Y);
        public static void SavePos(Vector2 pos)
        {
            _save.X = pos.x;
            _save.Y = pos.y;
            Persist(Player.m_localPlayer);
        }

        /// <summary>The character's own level (1 without a character).</summary>
        public static int Level =>
            Player.m_localPlayer != null ? ProgressionData.Get(Player.m_localPlayer).Level : 1;

        /// <summary>The character's level or, above the cap, the current step's
        /// level held within the cap.  Notices are shown by this level.</summary>
        public static int GuideLevel
        {
            get
            {
                int lvl = Level;
                GuideStep st = Step;
                // Up to the cap this is the character's own level. Above it, the step's level
                // counts, held to 1..Cap. For example cap 30, level 35 and a step at 40 give 30. A
                // step at 0 gives 1.
                if (lvl <= Cap || st == null) return lvl;
                return Math.Max(1, Math.Min(Cap, st.Level));
            }
        }

        /// <summary>The level the plan is built under: the server's admin cap,
        /// capped by its own (a stale client must not out-run the game).</summary>
        public static int Cap => ServerCap <= 0 ? OpenZones.LevelCap : Math.Min(ServerCap, OpenZones.LevelCap);

        /// <summary>Switches the guide off, or asks the server whether this
        /// account may use it.</summary>
        public static void Toggle()
        {
            if (Active) Stop();
            else Ask();
        }

        /// <summary>Asks the server and waits for it in CheckReply.  The
        /// answer is never trusted from the local Gm keys.</summary>
        static void Ask()
        {
            // The reply already sitting in GmClient.Data is remembered so that CheckReply accepts
            // only a different object. An answer that arrived before this Ask cannot grant access.
            _lastReply = GmClient.Data.TryGetValue(Op, out JToken old) ? old : null;
            _asked = Time.time;
            GmClient.Request(Op);
        }

        /// <summary>Starts without asking the server.  Used right after a
        /// character reset, which only a granted admin can do: the reset
        /// itself proves the permission.</summary>
        public static void StartForTest()
        {
            // _okFor is not set here. If GmClient.Mine is also false, the next Tick finds Allowed
            // false and turns the guide off.
            Active = true;
            Prepare(Player.m_localPlayer, force: true);
            _save.Active = true;
            Persist(Player.m_localPlayer);
        }

        /// <summary>Switches off for this character too (and the map pin goes).</summary>
        public static void Stop()
        {
            Active = false;
            _save.Active = false;
            Persist(Player.m_localPlayer);
            DropPin();
        }

        /// <summary>Takes the server's answer to the last Ask.  Matched by
        /// reference so an older answer cannot grant; gives up after six
        /// seconds without one.</summary>
        static void CheckReply(Player p)
        {
            // _asked is 0 when no Ask is pending. It is reset on an answer and after six seconds
            // with none.
            if (_asked <= 0f) return;
            if (GmClient.Data.TryGetValue(Op, out JToken reply) && !ReferenceEquals(reply, _lastReply))
            {
                _asked = 0f;
                _lastReply = reply;
                // Only an explicit false refuses. A reply with no "enabled" field casts to null
                // and is treated as a grant.
                if ((bool?)reply["enabled"] == false)
                {
                    Toast.Show("The playtest guide is switched off on this server ([Gm] PlaytestGuide).", Theme.Warn, 3f);
                    return;
                }
                _okFor = p;
                // A reply without "cap" leaves -1, and Cap then falls back to OpenZones.LevelCap.
                ServerCap = (int?)reply["cap"] ?? -1;
                Active = true;
                Prepare(p, force: true);
                _save.Active = true;
                Persist(p);
            }
            else if (Time.time - _asked > 6f) _asked = 0f; // never came
        }

        /// <summary>Builds (or rebuilds) the plan for the character at the
        /// level and class in force.  A rebuild keeps the done list.</summary>
        static void Prepare(Player p, bool force = false)
        {
            if (p == null) return;
            if (_loadedFor != p)
            {
                Load(p);
                _loadedFor = p;
                force = true;
            }

            string cls = ProgressionData.Get(p).ClassId;
            // The key also holds whether any camps are known. A plan built before the camps arrive
            // is rebuilt once they do. For example "warrior|30|False" becomes "warrior|30|True".
            string key = $"{cls}|{Cap}|{Camps.All.Count > 0}";
            if (!force && key == _planKey && Plan != null) return;
            _planKey = key;

            GuidePlan plan;
            if (ClassRegistry.Get(cls) == null)
            {
                // An unknown class gets an empty plan, so Step is null and no pin is placed.
                plan = new GuidePlan { ClassId = cls ?? "", Cap = Cap };
            }
            else plan = PlaytestGuideSteps.Build(cls, Cap);
            Plan = plan;

            // A null class id is filed under "", so every class, even an unknown one, has its own
            // ClassSave.
            if (!_save.Classes.TryGetValue(cls ?? "", out _cs)) _save.Classes[cls ?? ""] = _cs = new ClassSave();

            // FindIndex returns -1 when the saved id is no longer in the plan (changed data or
            // another cap). Max turns that into the first step.
            Cur = Math.Max(0, Plan.Steps.FindIndex(s => s.Id == _cs.Cur));
            // Only a class with no saved step is advanced here. A saved position is moved on by
            // Tick, unless Back or GoTo pinned it.
            if (_cs.Cur.Length == 0) AdvanceFrom(p, 0); // first step, unless it is done
            _pinned = false;                      // a fresh open shows what is done
            Shown.Clear();
            // Cleared on every rebuild, so AdvanceFrom files the unaffordable steps again and
            // shows their warning once more.
            Waiting.Clear();                      // looked again each visit
        }

        static void Load(Player p)
        {
            _save = new Save();
            if (p.m_customData.TryGetValue(SaveKey, out string json) && !string.IsNullOrEmpty(json))
                try { _save = JsonConvert.DeserializeObject<Save>(json) ?? new Save(); }
                catch (Exception e) { Plugin.Log.LogWarning($"Playtest guide: save unreadable: {e.Message}"); }
            // A save written with "Classes": null would leave the dictionary null, and Prepare
            // indexes into it.
            if (_save.Classes == null) _save.Classes = new Dictionary<string, ClassSave>();
            // The saved on-flag counts only if access is confirmed right now. Otherwise the server
            // is asked and CheckReply turns the guide back on.
            Active = _save.Active && Allowed;
            if (_save.Active && !Active) Ask();   // on when this character last left
        }

        static void Persist(Player p)
        {
            if (p == null) return;
            // The save keeps the step id, not the index, so the position survives a plan rebuilt
            // in another order.
            if (_cs != null && Plan != null && Step != null) _cs.Cur = Step.Id;
            p.m_customData[SaveKey] = JsonConvert.SerializeObject(_save);
        }

        /// <summary>Forget every taken-out step on this class and start at the
        /// bottom again.  The character and its progression are not touched.</summary>
        public static void Reset()
        {
            if (Plan == null) return;
            _cs.Done.Clear();
            _cs.Skipped.Clear();
            _cs.Seen.Clear();
            // The stored id is reset before advancing, so Persist writes the first open step.
            _cs.Cur = Plan.Steps.Count > 0 ? Plan.Steps[0].Id : "";
            Cur = 0;
            _pinned = false;
            Shown.Clear();
            Waiting.Clear();
            AdvanceFrom(Player.m_localPlayer, 0);
            Persist(Player.m_localPlayer);
            Log.Add("reset");
        }

        // ---- progress ------------------------------------------------------

        public static bool IsDone(GuideStep s) => s != null && _cs != null && _cs.Done.Contains(s.Id);
        public static bool IsSkipped(GuideStep s) => s != null && _cs != null && _cs.Skipped.Contains(s.Id);

        /// <summary>A step the character already has is taken out of view.
        /// Levels come from the character's own data, quests from its journal,
        /// the rest from the state the mods keep.</summary>
        public static bool Satisfied(Player p, GuideStep s)
        {
            if (p == null || s == null) return false;
            switch (s.Kind)
            {
                case GuideKind.Level:
                    return ProgressionData.Get(p).Level >= s.Level;

                case GuideKind.Quest:
                    return QuestState.Get(p).Done.Contains(s.QuestId);

                case GuideKind.Train:
                {
                    ClassDef cls = ClassRegistry.Of(p);
                    if (cls == null) return false;
                    foreach (GuideTrain t in s.Train)
                    {
                        // Passives are checked by name only. Ranked abilities must be found in the
                        // class list and reach the rank.
                        if (t.Passive) { if (!Spellbook.HasPassive(p, t.Ability)) return false; continue; }
                        AbilityDef ab = cls.Abilities.FirstOrDefault(x => x.Name == t.Ability);
                        if (ab == null || Spellbook.Rank(p, ab) < t.Rank) return false;
                    }
                    return true;
                }

                case GuideKind.Util:
                    switch (s.Util)
                    {
                        case "gather": return Professions.Gathering.Learned(p).Count > 0;
                        case "craft":  return Professions.Crafting.LearnedCrafts(p).Count > 0;
                        case "fish":   return Professions.Fishing.Knows(p);
                        case "flight": return Camps.Discovered(p).Contains(s.CampId);
                        case "hearth":
                            // This compares the hearthstone's home with the step's camp. It does
                            // not look at the player passed in.
                            return QuickWins.Hearthstone.Home == s.CampId;
                        case "bounty":
                            // Any bounty handed in for this camp, today's count too.
                            return QuestState.Get(p).Done.Any(id =>
                                Bounties.IsBounty(id) && !Bounties.IsBonus(id)
                                && Bounties.CampOfId(id) == s.CampId && Bounties.DayOfId(id) == Bounties.Today);
                        default: return false;
                    }
            }
            return false;
        }

        /// <summary>Moves the current step forward until one is still open.
        /// Anything already taken out is filed as done.  A step the character
        /// cannot afford is taken out of the way too, and remembered in
        /// <c>Waiting</c>, so the list reaches the level's work instead of
        /// stopping at the first bill it cannot pay.</summary>
        static void AdvanceFrom(Player p, int from)
        {
            int i = Math.Max(0, from);
            while (Plan != null && i < Plan.Steps.Count)
            {
                GuideStep s = Plan.Steps[i];
                if (IsSkipped(s) || IsDone(s)) { i++; continue; }
                // Satisfied is tested before cost, so a step the character already has is filed as
                // done rather than put on the waiting list.
                if (Satisfied(p, s))
                {
                    Complete(s);
                    i++;
                    continue;
                }
                // A quest whose level ceiling the character has already passed,
                // and that is not in progress, is skipped.
                if (NewCharactersOnly(p, s))
                {
                    _cs.Skipped.Add(s.Id);
                    Log.Add($"skip (new characters only) {s.Id}");
                    i++;
                    continue;
                }
                // Work the character cannot pay for is taken out of the way and
                // remembered: it comes back once the money does.
                if (Affordable(p, s)) break;
                // HashSet.Add returns false for an id already waiting, so the money warning is
                // shown once per visit, not on every tick.
                if (Waiting.Add(s.Id))
                {
                    Log.Add($"wait (money) {s.Id}");
                    Toast.Show($"Playtest guide: {s.Title} costs {Economy.Format(PlaytestGuideSteps.CostOf(s))} and you have {Economy.Format(Gold.Get(p))}. It comes back when you can pay.", Theme.Warn, 3f);
                }
                i++;
            }
            // Running off the end leaves Cur on the last index, not past it. For example 40 steps,
            // all done, give Cur = 39. AtEnd is what tells the list is finished. An empty plan
            // gives 0.
            Cur = Plan == null ? 0 : Math.Min(i, Math.Max(0, Plan.Steps.Count - 1));
        }

        /// <summary>True when the character can pay the step's cost.</summary>
        static bool Affordable(Player p, GuideStep s) => p == null || Gold.Get(p) >= PlaytestGuideSteps.CostOf(s);

        /// <summary>A bill the character can now pay again: the lowest (nearest)
        /// step that was taken out because its cost was above the purse, once
        /// the purse reaches it.</summary>
        static int AffordableAgain(Player p)
        {
            if (Waiting.Count == 0 || Plan == null) return -1;
            for (int i = 0; i < Plan.Steps.Count; i++)
            {
                GuideStep s = Plan.Steps[i];
                if (!Waiting.Contains(s.Id)) continue;
                // A waiting step that was done, skipped or met in the meantime is dropped from
                // Waiting here.
                if (IsDone(s) || IsSkipped(s) || Satisfied(p, s)) { Waiting.Remove(s.Id); continue; }
                if (Affordable(p, s)) return i;
            }
            return -1;
        }

        /// <summary>A quest with a level ceiling the character is already
        /// above, and not in progress.</summary>
        static bool NewCharactersOnly(Player p, GuideStep s)
        {
            if (s.Kind != GuideKind.Quest) return false;
            QuestDef q = QuestManager.Get(s.QuestId);
            // A maxLevel of 0 means the quest has no ceiling. A quest in progress is never
            // skipped, even above the ceiling.
            return q != null && q.maxLevel > 0
                && ProgressionData.Get(p).Level > q.maxLevel
                && !QuestState.Get(p).Active.ContainsKey(q.id);
        }

        static void Complete(GuideStep s)
        {
            // Done is a list, so it is guarded against duplicates. A step is taken out of Skipped
            // so it is never in both.
            if (!_cs.Done.Contains(s.Id)) _cs.Done.Add(s.Id);
            _cs.Skipped.Remove(s.Id);
            Log.Add($"done {s.Id}");
        }

        /// <summary>Every step is done or taken out: the character has nothing
        /// left to do on this class, and the list says so.</summary>
        public static bool AtEnd =>
            Plan != null && Plan.Steps.Count > 0 && Plan.Steps.All(s => IsDone(s) || IsSkipped(s));

        /// <summary>Takes the step out of the way and remembers it.  Going back
        /// retraces the visited rows, so the list can be reviewed but the
        /// character is never handed a step that is already done.</summary>
        public static void Next()
        {
            if (Plan == null) return;
            _pinned = false;
            Shown.Add(Cur);
            // The history keeps at most 50 rows. The oldest is dropped, so Back cannot retrace
            // further than that.
            if (Shown.Count > 50) Shown.RemoveAt(0);
            // The Min stops at the last step. With an empty plan it gives -1, and AdvanceFrom
            // clamps that back to 0.
            Cur = Math.Min(Plan.Steps.Count - 1, Cur + 1);
            AdvanceFrom(Player.m_localPlayer, Cur);
            Persist(Player.m_localPlayer);
        }

        /// <summary>One step back, along the steps visited.  The step stays
        /// in view until Next is used again.</summary>
        public static void Back()
        {
            if (Plan == null || Cur <= 0) return;
            // Pinned stops Tick from advancing the cursor, so a done step stays in view until
            // Next.
            _pinned = true;
            // Go back to the last step shown, or the one before.
            int prev = Shown.Count > 0 ? Shown[Shown.Count - 1] : Cur - 1;
            if (Shown.Count > 0) Shown.RemoveAt(Shown.Count - 1);
            Cur = Math.Max(0, Math.Min(prev, Plan.Steps.Count - 1));
            Persist(Player.m_localPlayer);
        }

        public static void Skip()
        {
            GuideStep s = Step;
            if (s == null) return;
            _cs.Skipped.Add(s.Id);
            Log.Add($"skip {s.Id}");
            Next();
        }

        public static void MarkDone()
        {
            GuideStep s = Step;
            if (s == null) return;
            Complete(s);
            Next();
        }

        /// <summary>Jump to a step by its id.  This may place the character
        /// out of order on purpose.</summary>
        public static void GoTo(string stepId)
        {
            int i = Plan == null ? -1 : Plan.Steps.FindIndex(s => s.Id == stepId);
            if (i < 0) return;
            Cur = i;
            // Pinned, so the next tick does not move the cursor away from the chosen step.
            _pinned = true;
            Persist(Player.m_localPlayer);
        }

        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null) { if (Active) DropPin(); return; }
            CheckReply(p);

            if (_loadedFor != p)
            {
                Load(p);
                _loadedFor = p;
                // _loadedFor is already set here, so Prepare's own load branch will not run.
                // Clearing the key is what forces the plan to be rebuilt for the new character.
                _planKey = "";
            }
            if (!Active) return;
            // Allowed is checked again on every tick. A new character, or a grant that belonged to
            // another Player object, switches the guide off.
            if (!Allowed) { Active = false; DropPin(); return; } // access taken
            if (Time.time < _next) return;
            // Progress is checked at most twice a second.
            _next = Time.time + 0.5f;

            Prepare(p);
            if (Plan == null) return;
            // Going back temporarily shows what is done; never re-open a step that
            // a level change or the order just completed under the cursor.
            if (!_pinned)
            {
                int was = Cur;
                bool wasDone = Step != null && IsDone(Step);
                // A bill taken out because the character could not pay comes
                // back (nearest to the top first) as soon as the purse reaches
                // it.
                int back = AffordableAgain(p);
                // Only a waiting step above the cursor pulls it back. One further down is reached
                // by the normal advance.
                if (back >= 0 && back < Cur)
                {
                    Waiting.Remove(Plan.Steps[back].Id);
                    Cur = back;
                    Toast.Show($"Playtest guide: you can pay for {Plan.Steps[back].Title} now.", Theme.Good, 3f);
                }
                AdvanceFrom(p, Cur);
                // A step newly done under the cursor also counts. At the end of the list Cur
                // stays on the last (done) step, and the end notice fires from here once.
                if (Cur != was || (Step != null && IsDone(Step) && !wasDone))
                {
                    Persist(p);
                    if (AtEnd)
                        Toast.Show("Playtest guide: every step of this class is done.", Theme.Good, 3f);
                }
            }
            UpdateNotices(p);
            UpdatePin(p);
        }

        // ---- notices -------------------------------------------------------

        /// <summary>Notices whose level range holds this level.  They are not
        /// steps: the character does the content when it gets there.</summary>
        static readonly List<GuideNotice> InRangeBuf = new List<GuideNotice>();
        public static List<GuideNotice> InRange(int level)
        {
            // The same list is cleared and refilled on every call. A caller must use the result
            // before the next call.
            InRangeBuf.Clear();
            if (Plan != null)
                foreach (GuideNotice n in Plan.Notices)
                    if (level >= n.Min && level <= n.Max) InRangeBuf.Add(n);
            return InRangeBuf;
        }

        /// <summary>Shows each new notice once, as the character passes it.</summary>
        static void UpdateNotices(Player p)
        {
            // GuideLevel, not Level, so above the cap the notices follow the step being worked on.
            int lvl = GuideLevel;
            bool changed = false;
            foreach (GuideNotice n in InRange(lvl))
            {
                // Seen is kept per class in the save, so each notice is shown once for each class.
                if (_cs.Seen.Contains(n.Id)) continue;
                _cs.Seen.Add(n.Id);
                changed = true;
                Toast.Show($"You are now in the level range to test: {n.Name} ({GroupText(n)}, levels {n.Min}-{n.Max})", Theme.Info, 6f);
                Log.Add($"notice {n.Id}");
            }
            if (changed) Persist(p);
        }

        public static string GroupText(GuideNotice n)
        {
            switch (n.Kind)
            {
                case "dungeon":    return "group content, 5-player dungeon";
                case "groupquest": return "group content, dungeon quest";
                case "worldevent": return "group content, world event";
                case "worldboss":  return "group content, world boss";
                case "raid":       return "group content, raid";
                default:           return "group content, " + n.Kind;
            }
        }

        /// <summary>
        /// "starter" is named directly rather than looked up. Other unknown ids show as the id
        /// itself.
        /// </summary>
        static string CampName(string id) => id == "starter" ? "Meadows Camp" : Camps.Get(id)?.Name ?? id;
        static Vector3? CampPos(string id) { var c = Camps.Get(id); return c == null ? (Vector3?)null : c.Position; }

        static string NpcWhere(NpcDef n) => n == null ? "" : $"{n.name} ({CampName(PlaytestGuideSteps.CampOf(n))})";

        static string CampOfBiome(string biome)
        {
            switch (biome)
            {
                case nameof(Heightmap.Biome.Meadows): return "starter";
                case nameof(Heightmap.Biome.BlackForest): return "forest";
                case nameof(Heightmap.Biome.Swamp): return "swamp";
                case nameof(Heightmap.Biome.Mountain): return "mountain";
                case nameof(Heightmap.Biome.Plains): return "plains";
                case nameof(Heightmap.Biome.Mistlands): return "mistlands";
                case nameof(Heightmap.Biome.AshLands): return "ashlands";
                case nameof(Heightmap.Biome.DeepNorth): return "deepnorth";
                default: return null;
            }
        }

        // ---- the step's screen ---------------------------------------------

        /// <summary>What the panel shows for one step: a short head line, one
        /// line per thing to do, and where it is.</summary>
        public static GuideView View(Player p, GuideStep s)
        {
            var v = new GuideView();
            if (s == null || p == null) return v;
            v.Done = IsDone(s);

            switch (s.Kind)
            {
                case GuideKind.Level:
                    ViewLevel(p, s, v);
                    break;
                case GuideKind.Train:
                    ViewTrain(p, s, v);
                    break;
                case GuideKind.Quest:
                    // The trip view is tried first. The single-quest screen is used when it
                    // declines.
                    if (!ViewTrip(p, s, v)) ViewQuest(p, s, v);
                    break;
                default:
                    ViewUtil(p, s, v);
                    break;
            }
            return v;
        }

        static void ViewLevel(Player p, GuideStep s, GuideView v)
        {
            int lvl = ProgressionData.Get(p).Level;
            v.Head = $"Reach level {s.Level}";
            v.Lines.Add($"You are level {lvl}. Nothing in this guide is open until you reach it.");
            // Level is held to at least 1 before the zone lookup.
            Zones.Zone z = Zones.ForLevel(Math.Max(1, lvl));
            v.Lines.Add($"Kill creatures in the {z.Name} or do repeatable content. The guide goes on by itself.");
        }

        /// <summary>The character's ranks against what this step wants for them:
        /// a check mark when they have it, what it needs otherwise.</summary>
        static void ViewTrain(Player p, GuideStep s, GuideView v)
        {
            NpcDef n = QuestManager.Npc(s.NpcId);
            int lvl = ProgressionData.Get(p).Level;
            ClassDef cls = ClassRegistry.Of(p);

            v.Head = s.Title;
            v.Where = NpcWhere(n);
            v.Pos = QuestManager.NpcPosition(n);
            foreach (GuideTrain t in s.Train)
            {
                AbilityDef ab = cls == null ? null : cls.Abilities.FirstOrDefault(x => x.Name == t.Ability);
                bool have = t.Passive ? Spellbook.HasPassive(p, t.Ability) : ab != null && Spellbook.Rank(p, ab) >= t.Rank;
                v.Lines.Add((have ? "[x] " : "[ ] ") + (t.Passive || t.Rank == 1 ? t.Ability : $"{t.Ability} rank {t.Rank}"));
            }
            if (lvl < s.Level) v.Lines.Add($"Needs level {s.Level}.");
        }

        /// <summary>Profession training, a cost screen and the like.</summary>
        static void ViewUtil(Player p, GuideStep s, GuideView v)
        {
            NpcDef n = QuestManager.Npc(s.NpcId);
            string camp = CampName(s.CampId);
            v.Head = s.Title;
            v.Pos = n != null ? QuestManager.NpcPosition(n) : CampPos(s.CampId);
            v.Where = n != null ? NpcWhere(n) : camp;
            int cost = PlaytestGuideSteps.CostOf(s);
            if (cost > 0) v.Lines.Add($"Costs {Economy.Format(cost)} (you have {Economy.Format(Gold.Get(p))}).");

            switch (s.Util)
            {
                case "gather":
                    v.Lines.Add("Talk to the profession trainer and learn one gathering profession.");
                    break;
                case "craft":
                    v.Lines.Add("Learn one crafting profession from the profession trainer.");
                    break;
                case "fish":
                    v.Lines.Add("Learn Fishing from the profession trainer, then catch a fish.");
                    break;
                case "flight":
                    v.Lines.Add($"Walk into {camp} to discover its flight path, then try the Flight Master.");
                    break;
                case "hearth":
                    v.Lines.Add($"Talk to a resident of {camp} and bind your Hearthstone there, then use it.");
                    break;
                case "bounty":
                    v.Lines.Add("Take a daily bounty and hand it in. Skip ones that ask for a dungeon (group content).");
                    break;
            }
        }

        /// <summary>The story quests of this level's line at one camp, in the
        /// order a character meets them.</summary>
        public static List<QuestDef> Trip(Player p, int from)
        {
            var trip = new List<QuestDef>();
            if (Plan == null || p == null) return trip;
            if (from < 0 || from >= Plan.Steps.Count) return trip;

            string where = null;
            for (int i = from; i < Plan.Steps.Count && trip.Count < TripMax; i++)
            {
                GuideStep s = Plan.Steps[i];
                // Level and Train steps do not end a trip. Any other kind that is not a quest
                // does.
                if (s.Kind == GuideKind.Level || s.Kind == GuideKind.Train) continue; // on the way, not part of it
                if (s.Kind != GuideKind.Quest) break;
                if (IsDone(s) || IsSkipped(s)) continue;
                QuestDef q = QuestManager.Get(s.QuestId);
                if (q == null) continue;
                string camp = PlaytestGuideSteps.CampOf(QuestManager.Npc(q.npc));
                if (where == null) where = camp;
                else if (camp != where) break; // the line crosses a camp: walked there on its own later
                QuestStatus st = QuestManager.StatusOf(p, q);
                if (st == QuestStatus.Available || st == QuestStatus.Active || st == QuestStatus.ReadyToTurnIn)
                    trip.Add(q);
                else if (trip.Count == 0) return trip; // not workable right now: the bare screen shows it
            }
            return trip;
        }

        const int TripMax = 6;

        static bool ViewTrip(Player p, GuideStep s, GuideView v)
        {
            List<QuestDef> trip = Trip(p, Cur);
            // The trip screen needs at least two quests, and the first one must be this step's.
            // Otherwise the single-quest screen is used.
            if (trip.Count < 2 || trip[0].id != s.QuestId) return false;
            Vector3 me = p.transform.position;
            List<QuestStatus> states = trip.Select(q => QuestManager.StatusOf(p, q)).ToList();
            string lineCamp = CampName(PlaytestGuideSteps.CampOf(QuestManager.Npc(trip[0].npc)));

            // The nearest thing still to do goes onto the compass.
            float best = float.MaxValue;
            void Near(Vector3? at, string where)
            {
                if (at == null) return;
                float d = Utils.DistanceXZ(me, at.Value);
                // Only a closer point replaces the marker, so the compass ends on the nearest open
                // task.
                if (d < best) { best = d; v.Pos = at; v.Where = where; }
            }

            // The pickup phase lasts while any quest that does not start by itself is still
            // Available. Auto quests need no pickup.
            if (trip.Where((q, i) => states[i] == QuestStatus.Available && !q.auto).Any())
            {
                // Everything not Available counts as picked up, including quests already ready to
                // hand in.
                int done = states.Count(x => x != QuestStatus.Available);
                v.Head = $"Pick up {trip.Count} quests at {lineCamp} ({done}/{trip.Count})";
                for (int i = 0; i < trip.Count; i++)
                {
                    NpcDef from = QuestManager.Npc(trip[i].npc);
                    bool todo = states[i] == QuestStatus.Available;
                    v.Lines.Add((todo ? "[ ]" : "[x]") + " " + trip[i].title + (todo && from != null ? $"  ({from.name})" : ""));
                    if (todo && !trip[i].auto) Near(QuestManager.NpcPosition(from), NpcWhere(from));
                }
                return true;
            }

            if (states.Any(x => x == QuestStatus.Active))
            {
                v.Head = $"Do {trip.Count} quests ({states.Count(x => x == QuestStatus.ReadyToTurnIn)}/{trip.Count} ready)";
                for (int i = 0; i < trip.Count; i++)
                {
                    QuestDef q = trip[i];
                    if (states[i] == QuestStatus.ReadyToTurnIn) v.Lines.Add("[x] " + q.title + ": ready to hand in");
                    else
                    {
                        v.Lines.Add("[ ] " + q.title);
                        for (int o = 0; o < q.objectives.Count; o++)
                        {
                            ObjectiveDef obj = q.objectives[o];
                            int now = QuestManager.Progress(p, q, o);
                            if (now >= obj.count) continue;
                            v.Lines.Add($"      {obj.label ?? obj.type}  {now}/{obj.count}");
                            Near(ObjectivePos(p, q, o, obj, out string where), where);
                        }
                    }
                }
                return true;
            }

            v.Head = $"Hand in {trip.Count} quests";
            for (int i = 0; i < trip.Count; i++)
            {
                NpcDef to = QuestManager.Npc(QuestManager.HandInNpc(trip[i]));
                v.Lines.Add("[ ] " + trip[i].title + (to != null ? $"  ({to.name})" : "") + (QuestManager.NeedsChoice(trip[i]) ? ": pick a reward" : ""));
                Near(QuestManager.NpcPosition(to), NpcWhere(to));
            }
            return true;
        }

        /// <summary>A story quest with its objectives, the hand-in point and
        /// the compass marker.</summary>
        static void ViewQuest(Player p, GuideStep s, GuideView v)
        {
            QuestDef q = QuestManager.Get(s.QuestId);
            if (q == null)
            {
                // A data problem.  Keep the step and show its title.
                v.Head = s.Title;
                return;
            }
            NpcDef from = QuestManager.Npc(q.npc);
            NpcDef to = QuestManager.Npc(QuestManager.HandInNpc(q));
            QuestStatus st = QuestManager.StatusOf(p, q);

            switch (st)
            {
                case QuestStatus.Done:
                    // Checked again at load, but a quest done above the step's
                    // place can land here for a moment.
                    v.Head = "Done: " + q.title;
                    break;

                case QuestStatus.ReadyToTurnIn:
                    v.Head = "Hand in: " + q.title;
                    v.Where = NpcWhere(to);
                    v.Pos = QuestManager.NpcPosition(to);
                    if (!string.IsNullOrEmpty(q.completeText)) v.Lines.Add(q.completeText);
                    if (QuestManager.NeedsChoice(q)) v.Lines.Add("Pick a reward when you hand it in.");
                    break;

                case QuestStatus.Active:
                    v.Head = "Do: " + q.title;
                    for (int i = 0; i < q.objectives.Count; i++)
                    {
                        ObjectiveDef o = q.objectives[i];
                        int now = QuestManager.Progress(p, q, i);
                        bool done = now >= o.count;
                        v.Lines.Add($"{(done ? "[x]" : "[ ]")} {o.label ?? o.type}  {now}/{o.count}");
                        // The marker goes to the first objective not yet finished. Later ones do
                        // not move it.
                        if (!done && v.Pos == null)
                        {
                            v.Pos = ObjectivePos(p, q, i, o, out string where);
                            v.Where = where;
                        }
                    }
                    break;

                default:
                    v.Head = "Accept: " + q.title;
                    v.Where = NpcWhere(from);
                    v.Pos = QuestManager.NpcPosition(from);
                    if (q.auto) v.Lines.Add("This quest starts by itself.");
                    else if (st == QuestStatus.LevelTooLow)
                        v.Lines.Add($"Needs level {q.minLevel} (you are {ProgressionData.Get(p).Level}).");
                    else if (st == QuestStatus.Locked)
                    {
                        // Show the first unmet prerequisite by name.
                        string need = q.requires.FirstOrDefault(r => !QuestState.Get(p).Done.Contains(r));
                        // The first prerequisite not done is named. With none found, the generic
                        // locked text is shown.
                        QuestDef rq = need != null ? QuestManager.Get(need) : null;
                        v.Lines.Add(rq != null
                            ? $"Locked: finish \"{rq.title}\" first."
                            : "Locked for this character (class, zone or a quest that is not done).");
                        if (rq != null && GmClient.Mine)
                            v.Lines.Add($"Or complete it with the GM panel (Players, Quests: {rq.id}).");
                        if (rq != null)
                        {
                            NpcDef rn = QuestManager.Npc(rq.npc);
                            v.Where = NpcWhere(rn);
                            v.Pos = QuestManager.NpcPosition(rn);
                        }
                    }
                    // At most three objectives are listed before the quest is accepted.
                    foreach (ObjectiveDef o in q.objectives.Take(3))
                        v.Lines.Add("- " + (o.label ?? o.type) + (o.count > 1 ? $" x{o.count}" : ""));
                    break;
            }
        }

        /// <summary>Where an objective is done, for the compass.  Kill counts at
        /// a standing camp of the target, talk at the one who has it now, the
        /// rest near the quest camp.</summary>
        static Vector3? ObjectivePos(Player p, QuestDef q, int i, ObjectiveDef o, out string where)
        {
            NpcDef near = QuestManager.Npc(q.npc);
            where = NpcWhere(near);
            Vector3 me = p.transform.position;

            // A talk target that cannot be resolved falls through to the quest camp at the end.
            if (o.type == "talk")
            {
                NpcDef t = QuestManager.TalkTarget(p, o.target);
                if (t != null) { where = NpcWhere(t); return QuestManager.NpcPosition(t); }
            }
            else
            {
                if (o.type == "deliver" && !string.IsNullOrEmpty(o.target))
                {
                    NpcDef t = QuestManager.Npc(o.target);
                    if (t != null) { where = NpcWhere(t); return QuestManager.NpcPosition(t); }
                }
                // Search areas are checked before the kill and explore cases. A deliver objective
                // whose NPC is not found also lands here.
                if (QuestAreas.HasObjects(o) || o.type == "rescue")
                {
                    QuestAreas.Area a = QuestAreas.Get(q, i);
                    if (a != null) { where = "search area near " + CampName(PlaytestGuideSteps.CampOf(near)); return a.Center; }
                }
                else if (o.type == "kill")
                {
                    var c = Humans.BanditCamps.NearestFor(o.target, me);
                    if (c != null) { where = c.Band.Name + " camp"; return c.Center; }
                }
                else if (o.type == "explore")
                {
                    string camp = CampOfBiome(o.target);
                    if (camp != null && CampPos(camp) != null) { where = "explore the " + o.target + " (near " + CampName(camp) + ")"; return CampPos(camp); }
                }
            }
            where = "around " + CampName(PlaytestGuideSteps.CampOf(near));
            // Fallback: the quest giver's position, described as around its camp.
            return QuestManager.NpcPosition(near);
        }

        /// <summary>Compass text for the screen: straight-line distance and an
        /// eight-point heading.</summary>
        public static string Direction(Vector3 from, Vector3 to)
        {
            float dx = to.x - from.x;
            float dz = to.z - from.z;
            float m = Mathf.Sqrt(dx * dx + dz * dz);
            string[] pts = {"N", "NE", "E", "SE", "S", "SW", "W", "NW"};
            // Atan2(dx, dz) measures the angle from north (+z) turning toward east (+x). Repeat
            // folds it into 0..360 and each of the eight points covers 45 degrees. For example
            // dx=10, dz=10 gives 45 degrees, index 1, "NE". 350 degrees gives 7.78, which rounds
            // to 8, and % 8 turns that back into 0, "N".
            int i = Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(dx, dz) * Mathf.Rad2Deg, 360f) / 45f) % 8;
            return $"{Mathf.RoundToInt(m)} m {pts[i]}";
        }

        // ---- the map pin ---------------------------------------------------

        static void DropPin()
        {
            if (_pin != null && Minimap.instance != null) Minimap.instance.RemovePin(_pin);
            _pin = null;
        }

        /// <summary>One pin for the current step, moved as the step changes and
        /// removed when the step has no place.</summary>
        static void UpdatePin(Player p)
        {
            if (Time.time < _nextPin) return;
            // The pin is refreshed once a second. This builds a full View, unlike the half-second
            // progress check.
            _nextPin = Time.time + 1f;
            Minimap mm = Minimap.instance;
            GuideStep s = Step;

            Vector3? at = null;
            string name = "";
            // No pin is placed without a minimap, on a finished step, or at the end of the list.
            if (mm != null && s != null && !IsDone(s))
            {
                GuideView v = View(p, s);
                at = v.Pos;
                name = "Playtest guide: " + v.Head + (v.Where.Length > 0 ? $" ({v.Where})" : "");
            }

            // A new minimap (returning from the main menu) keeps no pin.
            if (mm != _pinOn) { _pin = null; _pinOn = mm; }

            // A step with no position removes the pin instead of leaving it on the previous place.
            if (at == null) { DropPin(); return; }
            if (_pin == null)
            {
                // The pin is added once and then only moved and renamed, so the guide never owns
                // more than one.
                _pin = mm.AddPin(at.Value, Minimap.PinType.Icon3, name, false, false);
                _pin.m_icon = Map.MapIcons.Waypoint();
                Map.MapFilter.Tag(_pin, Map.MapCat.Quests);
            }
            else { _pin.m_pos = at.Value; _pin.m_name = name; }
        }

        /// <summary>The pin the guide owns (null when the current step has none
        /// or the guide is off).</summary>
        public static Vector3? PinPos => _pin == null ? (Vector3?)null : (Vector3?)_pin.m_pos;

        // ---- state out ------------------------------------------------------

        /// <summary>Everything the panel asks for, in one call.  The steps go
        /// out as their short kind names (a C# enum renders as a number in the
        /// client's JSON, and the panel reads these names).</summary>
        public static object StateJson()
        {
            Player p = Player.m_localPlayer;
            GuideStep s = Step;
            GuideView v = s != null && p != null ? View(p, s) : null;
            int lvl = p != null ? ProgressionData.Get(p).Level : 0;
            return new
            {
                enabled = Active,
                admin = Allowed,
                level = lvl,
                guideLevel = GuideLevel,
                cap = Cap,
                classId = Plan?.ClassId,
                total = Plan?.Steps.Count ?? 0,
                cur = Cur,
                done = Plan?.Steps.Count(IsDone) ?? 0,
                skipped = Plan?.Steps.Count(IsSkipped) ?? 0,
                pinned = _pinned,
                waiting = Waiting.ToArray(),
                trip = Trip(p, Cur).Select(q => q.id).ToArray(),
                step = s == null ? null : new { id = s.Id, kind = s.Kind.ToString(), level = s.Level, title = s.Title },
                view = v == null ? null : new
                {
                    head = v.Head,
                    where = v.Where,
                    lines = v.Lines,
                    pos = v.Pos == null ? null : new[] { v.Pos.Value.x, v.Pos.Value.z },
                    done = v.Done,
                },
                direction = v != null && v.Pos != null && p != null ? Direction(p.transform.position, v.Pos.Value) : null,
                pin = PinPos == null ? null : new[] { PinPos.Value.x, PinPos.Value.z },
                notices = InRange(GuideLevel).Select(n => n.Id).ToArray(),
                seen = _cs?.Seen.ToArray(),
                problems = Plan?.Problems.ToArray(),
                log = Log.ToArray(),
            };
        }

        /// <summary>The plan for a class at the full level cap, for the admin
        /// tools: one level of it, or every level when level is 0.</summary>
        public static object StepsJson(string classId, int level)
        {
            // The full game cap is used, not Cap, so the admin tools see every step whatever the
            // server's admin cap.
            int cap = OpenZones.LevelCap;
            GuidePlan plan = PlaytestGuideSteps.Build(classId, cap);
            var steps = new List<object>();
            for (int i = 0; i < plan.Steps.Count; i++)
            {
                GuideStep s = plan.Steps[i];
                // A level of 0 or less lists every level.
                if (level > 0 && s.Level != level) continue;
                QuestDef q = s.Kind == GuideKind.Quest ? QuestManager.Get(s.QuestId) : null;
                NpcDef from = QuestManager.Npc(q?.npc ?? s.NpcId);
                NpcDef to = q == null ? null : QuestManager.Npc(QuestManager.HandInNpc(q));
                string camp = s.Kind == GuideKind.Util ? s.CampId : PlaytestGuideSteps.CampOf(from);
                steps.Add(new
                {
                    i,
                    id = s.Id,
                    kind = s.Kind.ToString(),
                    level = s.Level,
                    title = s.Title,
                    questId = s.QuestId,
                    npc = from?.id,
                    camp,
                    cost = PlaytestGuideSteps.CostOf(s),
                    campOpen = s.Kind == GuideKind.Level || PlaytestGuideSteps.CampOpen(camp),
                    located = s.Kind == GuideKind.Level || (s.Kind == GuideKind.Util && from == null
                        ? Camps.Get(s.CampId) != null
                        : QuestManager.NpcPosition(from) != null),
                    handIn = to != null ? (bool?)(QuestManager.NpcPosition(to) != null) : null,
                    group = q != null && PlaytestGuideSteps.IsGroupQuest(q),
                    minLevel = q?.minLevel,
                    maxLevel = q?.maxLevel,
                    needs = q?.requires.ToArray(),
                    classGate = q?.classId,
                });
            }
            return new
            {
                classId,
                cap,
                total = plan.Steps.Count,
                steps,
                notices = plan.Notices.Where(n => level <= 0 || (level >= n.Min && level <= n.Max))
                    .Select(n => new { id = n.Id, kind = n.Kind, name = n.Name, min = n.Min, max = n.Max }).ToArray(),
                blocked = plan.Blocked.ToArray(),
                problems = plan.Problems.ToArray(),
            };
        }

        // ---- save ------------------------------------------------------------

        /// <summary>The guide's state for one class of the character.</summary>
        sealed class ClassSave
        {
            /// <summary>
            /// Holds a step id, not an index. "" means no step was ever saved for this class.
            /// </summary>
            public string Cur = "";
            public List<string> Done = new List<string>();
            public List<string> Skipped = new List<string>();
            public List<string> Seen = new List<string>();
        }

        /// <summary>The guide's whole state in the character's save.</summary>
        sealed class Save
        {
            public bool Active;
            public bool Collapsed;
            /// <summary>
            /// -1 until SavePos is first called.
            /// </summary>
            public float X = -1f;
            public float Y = -1f;
            public Dictionary<string, ClassSave> Classes = new Dictionary<string, ClassSave>();
        }
    }
}
