/*
 * Builds a guide plan for one class from level 1 up to a cap. It keeps the eligible solo quests
 * and prunes any whose prerequisites can't be met inside the plan. It then walks each level,
 * adding a level notice, training, utility steps and every quest that has just become available.
 * Group content (dungeons, group quests, world events and bosses, raids, battlegrounds) goes into
 * a separate notice list sorted by starting level. Each step is then checked, and faults are
 * collected in the plan's Problems list instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Classes;
using ValheimMMO.Dungeons;
using ValheimMMO.Npcs.Traders;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.World;

namespace ValheimMMO.Playtest
{
    /// <summary>Builds the guide: the steps a class follows from level 1 up to a cap, and the
    /// group content it meets along the way.</summary>
    public static class PlaytestGuideSteps
    {
        public const string Intro = "q_arrival";

        /// <summary>A util step's rough cost; every other step costs nothing.</summary>
        public static int CostOf(GuideStep s)
        {
            // A null step or a non-util step costs 0, and so do util kinds without a case here,
            // such as flight, hearth and bounty.
            if (s == null || s.Kind != GuideKind.Util) return 0;
            switch (s.Util)
            {
                case "gather": return 500;
                case "craft": return 750;
                case "fish": return 500;
                default: return 0;
            }
        }

        public static string CampOf(NpcDef n)
        {
            // A missing NPC or an empty camp counts as the starter camp, so quests from an unknown
            // giver group with the starter quests when camps are ordered in Build.
            return n != null && !string.IsNullOrEmpty(n.camp) ? n.camp : "starter";
        }

        /// <summary>The reputation tier of a camp's faction. The starter camp and the capital
        /// have none.</summary>
        private static int ZoneTier(string campId)
        {
            // These two camps, and any camp with no faction, get tier 0, so CampOpen treats them
            // as open whenever at least one zone is open.
            if (campId == "starter" || campId == "capital") return 0;
            Progression.Reputation.Faction f = Progression.Reputation.Get(campId);
            return f != null ? f.Tier : 0;
        }

        /// <summary>Open while the camp's tier is below the number of open zones.</summary>
        public static bool CampOpen(string campId) { return ZoneTier(campId) < Progression.OpenZones.Count; }

        /// <summary>A quest with any dungeon objective is group content.</summary>
        public static bool IsGroupQuest(QuestDef q) { return q != null && q.objectives.Any(IsDungeonObjective); }

        /// <summary>
        /// Only these two exact, case-sensitive type strings mark a dungeon objective.
        /// </summary>
        public static bool IsDungeonObjective(ObjectiveDef o) { return o != null && (o.type == "dungeon" || o.type == "dungeonboss"); }

        public static NpcDef Trainer(string classId, int level)
        {
            // Above Spellbook.TrainerCap only a capital trainer matches; at or below it, a trainer
            // with no camp or the starter camp matches. The first match in database order wins,
            // and the result is null if none exists; Check then reports the missing NPC.
            bool capital = level > Spellbook.TrainerCap;
            return QuestManager.Db.npcs.FirstOrDefault(n => n.role == "classtrainer" && n.classId == classId &&
                (capital ? n.camp == "capital" : string.IsNullOrEmpty(n.camp) || n.camp == "starter"));
        }

        /// <summary>Takes part in this class's guide up to the cap: not an errand, not in or
        /// leading to a closed zone, not another class's quest and not a profession quest.</summary>
        public static bool Eligible(QuestDef q, string classId, int cap)
        {
            if (q == null) return false;
            if (TraderData.IsErrand(q.id)) return false;
            // A quest whose minimum level equals the cap is still allowed. The closed-zone tests
            // cover the quest's level, where it leads and where it is given.
            if (q.minLevel > cap || OpenZones.Closed(q.minLevel) || QuestManager.LeadsToClosedZone(q) || QuestManager.GivenInClosedZone(q)) return false;
            // The class match ignores case, and a quest with no class fits every class.
            if (!string.IsNullOrEmpty(q.classId) && !string.Equals(q.classId, classId, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.IsNullOrEmpty(q.profession)) return false;
            return true;
        }

        public static GuidePlan Build(string classId, int cap)
        {
            // With an unknown class the plan holds only that problem and has no steps or notices.
            GuidePlan plan = new GuidePlan { ClassId = classId ?? "", Cap = cap };
            ClassDef cls = ClassRegistry.Get(classId);
            if (cls == null) { plan.Problems.Add("Unknown class " + classId); return plan; }

            Dictionary<string, QuestDef> solo = new Dictionary<string, QuestDef>();
            HashSet<string> group = new HashSet<string>();
            foreach (QuestDef q in QuestManager.Db.quests)
            {
                if (!Eligible(q, classId, cap)) continue;
                // Group quests stay out of the solo set but are remembered, so solo quests that
                // require them can be pruned below.
                if (IsGroupQuest(q)) { group.Add(q.id); continue; }
                solo[q.id] = q;
            }
            // A solo quest that needs a group quest, or a quest this class never gets, leaves the
            // plan too, and so does everything that needs it in turn.
            bool dropped = true;
            HashSet<string> blocked = new HashSet<string>(group);
            // Fixed-point loop that repeats until a pass removes nothing. For example, if A
            // requires B and B requires group quest G, the first pass drops B and the second drops
            // A, since B is then blocked.
            while (dropped)
            {
                dropped = false;
                // The ToList snapshot lets quests be removed from solo while it is iterated.
                foreach (QuestDef q in solo.Values.ToList())
                    if (q.requires.Any(r => !solo.ContainsKey(r) && (blocked.Contains(r) || QuestManager.Get(r) == null || !Eligible(QuestManager.Get(r), classId, cap))))
                    { solo.Remove(q.id); blocked.Add(q.id); if (!group.Contains(q.id)) plan.Blocked.Add(q.id); dropped = true; }
            }

            HashSet<string> placed = new HashSet<string>();
            string lastCamp = null;
            for (int level = 1; level <= cap; level++)
            {
                // Unplaced quests from earlier levels stay in the row, so a quest whose
                // prerequisites were placed late is picked up at a later level.
                List<QuestDef> row = solo.Values.Where(q => !placed.Contains(q.id) && q.minLevel <= level).ToList();

                // Level start: a notice when the level changes, and this level's training.
                List<GuideStep> view = new List<GuideStep>();
                // Level 1 has no "reach level" notice. Each level's notice, training and util
                // steps come before that level's quests.
                if (level > 1) view.Add(new GuideStep { Id = "lvl:" + level, Kind = GuideKind.Level, Level = level,
                    Title = "Reach level " + level });
                AddTraining(plan, view, cls, level);
                AddUtils(view, level);
                plan.Steps.AddRange(view);

                // Every quest that opens at this level, staying in the last camp while it can.
                QuestDef pick;
                // The query runs again after each pick, so a quest placed here can unlock its
                // dependents at the same level. Ordering puts quests in the same camp as the last
                // placed quest first, then lower minimum level, then database position. CampOf
                // never returns null, so no quest matches the null lastCamp on the first pick. The
                // loop ends when no row quest has all its requirements placed.
                while ((pick = row.Where(q => q.requires.All(placed.Contains) && !placed.Contains(q.id))
                    .OrderByDescending(q => CampOf(QuestManager.Npc(q.npc)) == lastCamp ? 1 : 0)
                    .ThenBy(q => q.minLevel).ThenBy(q => IndexOf(q)).FirstOrDefault()) != null)
                {
                    placed.Add(pick.id);
                    lastCamp = CampOf(QuestManager.Npc(pick.npc));
                    plan.Steps.Add(new GuideStep { Id = "quest:" + pick.id, Kind = GuideKind.Quest,
                        Level = Math.Max(1, level), QuestId = pick.id, NpcId = pick.npc, Title = pick.title });
                }
            }

            // Nothing on the list may lose its chain to a missing prerequisite.
            foreach (QuestDef q in solo.Values)
                if (!placed.Contains(q.id)) plan.Problems.Add("Quest " + q.id + " never opens (needs " + string.Join(", ", q.requires.Where(r => !placed.Contains(r))) + ")");

            // Notices are built after all steps, and every step is checked so that problems
            // accumulate rather than stopping the build.
            AddNotices(plan, classId, cap);
            foreach (GuideStep s in plan.Steps) Check(plan, s);
            return plan;
        }

        /// <summary>
        /// Database position breaks ties between quests that are otherwise equal.
        /// </summary>
        private static int IndexOf(QuestDef q) { return QuestManager.Db.quests.IndexOf(q); }

        /// <summary>
        /// Collects each non-utility ability rank trained at this level, treating rank levels below
        /// 1 as level 1. Ranks are 1-based, so index 1 becomes rank 2. In the title, the rank
        /// number is dropped for rank 1 and for passives, so a second rank reads "Name 2". No step
        /// is added when nothing is trained. The trainer may be null.
        /// </summary>
        private static void AddTraining(GuidePlan plan, List<GuideStep> steps, ClassDef cls, int level)
        {
            List<GuideTrain> ranks = new List<GuideTrain>();
            foreach (AbilityDef a in cls.Abilities)
            {
                if (a.Utility) continue;
                for (int i = 0; i < a.RankLevels.Length; i++)
                    if (Math.Max(1, a.RankLevels[i]) == level) ranks.Add(new GuideTrain { Ability = a.Name, Rank = i + 1 });
            }
            // Classes for which DualWield.Teaches is true learn the Dual Wield passive at level 10
            // only.
            if (DualWield.Teaches(cls.Id) && level == 10) ranks.Add(new GuideTrain { Ability = "Dual Wield", Passive = true });
            if (ranks.Count == 0) return;
            NpcDef t = Trainer(cls.Id, level);
            steps.Add(new GuideStep { Id = "train:" + level, Kind = GuideKind.Train, Level = level,
                NpcId = t != null ? t.id : null, Train = ranks,
                Title = "Train " + string.Join(", ", ranks.Select(i => (i.Passive || i.Rank == 1) ? i.Ability : i.Ability + " " + i.Rank).ToArray()) });
        }

        private static void AddUtils(List<GuideStep> steps, int level)
        {
            // Only rows for this level whose camp is open produce a step.
            foreach (string[] spot in UtilSteps)
            {
                int at = int.Parse(spot[0]);
                if (at != level || !CampOpen(spot[2])) continue;
                string sworn = spot[3];
                // For a bounty row with an empty NPC column, the NPC comes from the camp's bounty
                // pool. Flight and hearth rows keep a null NPC, so Check skips their NPC test.
                if (sworn.Length == 0) sworn = spot[1] == "bounty" ? Bounties.NpcOf(Bounties.Pool(spot[2])) : null;
                // A bounty step needs bounties to be enabled and the camp's pool to exist and be
                // open.
                if (spot[1] == "bounty" && !(Bounties.Enabled && Bounties.Pool(spot[2]) != null && Bounties.IsOpen(spot[2]))) continue;
                // Falls back to the camp id when the camp has no entry.
                string name = Camps.Get(spot[2])?.Name ?? spot[2];
                string title = spot[1] == "gather" ? "Learn a gathering profession (Hilda)"
                    : spot[1] == "craft" ? "Learn a crafting profession (Hilda)"
                    : spot[1] == "fish" ? "Learn Fishing (Hilda)"
                    : spot[1] == "flight" ? "Discover the " + name + " flight path"
                    : spot[1] == "hearth" ? "Bind your Hearthstone at " + name
                    : "Hand in a daily bounty at " + name;
                // Kind plus camp makes the id, and no two table rows repeat that pair.
                steps.Add(new GuideStep { Id = "util:" + spot[1] + ":" + spot[2], Kind = GuideKind.Util, Level = level,
                    Util = spot[1], CampId = spot[2], NpcId = sworn, Title = title });
            }
        }

        /// <summary>Group content the class meets, listed with its level range. Not steps.</summary>
        private static void AddNotices(GuidePlan plan, string classId, int cap)
        {
            foreach (DungeonDef d in DungeonData.Enabled)
            {
                // Only dungeons for more than one player in an open zone are listed.
                if (d.maxPlayers <= 1 || !OpenZones.IsOpen(d.Zone)) continue;
                AddNotice(plan, d.id, "dungeon", d.name, d.minLevel, d.maxLevel, cap);
            }
            foreach (QuestDef q in QuestManager.Db.quests)
            {
                if (!Eligible(q, classId, cap) || !IsGroupQuest(q)) continue;
                // First cannot fail here, because IsGroupQuest already found a dungeon objective.
                ObjectiveDef o = q.objectives.First(IsDungeonObjective);
                // The part of the target before '/' is tried as a dungeon id. Otherwise the full
                // target is matched against dungeon names, ignoring case.
                string target = (o.target ?? "").Split('/')[0];
                DungeonDef d = DungeonData.Get(target) ?? DungeonData.Enabled.FirstOrDefault(x => string.Equals(x.name, o.target, StringComparison.OrdinalIgnoreCase));
                // Without a matching dungeon the range is the quest's minimum level plus four, for
                // example 12 to 16.
                AddNotice(plan, q.id, "groupquest", q.title + (d != null ? " in " + d.name : ""), q.minLevel, d != null ? d.maxLevel : q.minLevel + 4, cap);
            }

            foreach (WorldEvents.EventDef e in WorldEvents.WorldEventDefs.Data.events)
            {
                World.Zones.Zone z = WorldEvents.WorldEventDefs.ZoneOf(e.zone);
                if (z == null || !OpenZones.IsOpen(z)) continue;
                AddNotice(plan, e.id, "worldevent", e.name, z.Min, z.Max, cap);
            }
            foreach (WorldEvents.WorldBossDef b in WorldEvents.WorldEventDefs.Data.bosses)
            {
                World.Zones.Zone z = WorldEvents.WorldEventDefs.ZoneOf(b.zone);
                // A boss spans its level plus or minus three, for example 30 gives 27 to 33.
                // AddNotice raises a start below 1 to 1.
                if (z != null && OpenZones.IsOpen(z)) AddNotice(plan, b.id, "worldboss", b.name, b.level - 3, b.level + 3, cap);
            }

            // Raids and battlegrounds run to level 60 and get no zone check here. They are
            // filtered only by their starting level in AddNotice.
            foreach (Raids.RaidDef r in Raids.RaidDefs.All)
                AddNotice(plan, r.id, "raid", r.name, r.minLevel, 60, cap);
            if (Battlegrounds.BgDefs.Db != null)
                foreach (Battlegrounds.BgMapDef b in Battlegrounds.BgDefs.Maps)
                    AddNotice(plan, b.id, "battleground", b.name, Battlegrounds.BgDefs.Db.minLevel, 60, cap);

            // Sorted by starting level, then by name in ordinal order.
            plan.Notices.Sort((a, b) => a.Min != b.Min ? a.Min.CompareTo(b.Min) : string.CompareOrdinal(a.Name, b.Name));
        }

        /// <summary>
        /// Quest steps must name a known quest, giver and hand-in NPC, and must not be group
        /// quests. Train steps, and util steps with an NPC, must name a known NPC.
        /// </summary>
        private static void Check(GuidePlan plan, GuideStep s)
        {
            if (s.Kind == GuideKind.Quest)
            {
                QuestDef q = QuestManager.Get(s.QuestId);
                if (q == null) { plan.Problems.Add("Step " + s.Id + ": no such quest"); return; }
                if (QuestManager.Npc(q.npc) == null) plan.Problems.Add("Step " + s.Id + ": quest giver " + q.npc + " is not in quests.json");
                if (!string.IsNullOrEmpty(q.turnIn) && QuestManager.Npc(q.turnIn) == null) plan.Problems.Add("Step " + s.Id + ": hand-in NPC " + q.turnIn + " is not in quests.json");
                if (IsGroupQuest(q)) plan.Problems.Add("Step " + s.Id + ": a group quest is a step");
            }
            else if (s.Kind == GuideKind.Train || (s.Kind == GuideKind.Util && !string.IsNullOrEmpty(s.NpcId)))
            {
                if (QuestManager.Npc(s.NpcId) == null) plan.Problems.Add("Step " + s.Id + ": NPC " + (s.NpcId ?? "(none)") + " is not in quests.json");
            }
            // Camps are checked only when the camp registry has entries.
            if (s.Kind == GuideKind.Util && Camps.Get(s.CampId) == null && Camps.All.Count > 0)
                plan.Problems.Add("Step " + s.Id + ": camp " + s.CampId + " has no place in this world");
        }

        /// <summary>
        /// Columns are level, kind, camp id and NPC id; an empty NPC id leaves the NPC to AddUtils.
        /// The level text is parsed with int.Parse on every call.
        /// </summary>
        private static readonly string[][] UtilSteps = {
            new[] { "5", "gather", "starter", "hilda" },
            new[] { "7", "fish", "starter", "hilda" },
            new[] { "9", "craft", "starter", "hilda" },
            new[] { "5", "bounty", "starter", "" },
            new[] { "6", "flight", "capital", "" },
            new[] { "6", "hearth", "capital", "" },
            new[] { "10", "flight", "forest", "" },
            new[] { "10", "hearth", "forest", "" },
            new[] { "12", "bounty", "forest", "" },
        };

        private static void AddNotice(GuidePlan plan, string id, string kind, string name, int min, int max, int cap)
        {
            // A notice starting above the cap or in a closed zone is dropped. Only the end is
            // clamped to 60, not to the cap, so with cap 20 a range of 18 to 24 stays 18 to 24.
            min = Math.Max(1, min); if (min > cap || OpenZones.Closed(min)) return;
            plan.Notices.Add(new GuideNotice { Id = kind + ":" + id, Kind = kind, Name = name,
                Min = min, Max = Math.Min(max, 60) });
        }
    }
}
