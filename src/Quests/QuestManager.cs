/*
 * Loads quest and NPC definitions from JSON, works out each quest's status for a player, tracks
 * objective progress and pays out rewards. Quest lookups fall through the loaded database to the
 * bounty, weekly, freight and seasonal-event sources, so most methods treat every quest kind alike
 * through Get and ForNpc. Per-player progress lives in QuestState. Active maps a quest id to an
 * int array that holds step counters for most objectives but inventory baselines for collect
 * objectives. Counted banks collect credit and Used records spent interact steps. Game events such
 * as kills, talks, dungeons, puzzles and the once-a-second Tick feed Advance or Credit, while
 * StatusOf decides Available, Active or ReadyToTurnIn before Accept and TurnIn act.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.UI;

namespace ValheimMMO.Quests
{
    /// <summary>
    /// Everything is static, so the database and caches are shared by every caller. ById stays
    /// empty until Load fills it, and until then Get only finds quests from the bounty, weekly,
    /// freight and event sources.
    /// </summary>
    public static class QuestManager
    {
        /// <summary>
        /// Time.time at which Tick may next do its work; it starts at zero, so the first Tick with
        /// a player runs at once.
        /// </summary>
        private static float _nextExploreCheck;
        /// <summary>
        /// Load replaces this whole, and AddForTest appends to its quest list; readers always see
        /// whichever instance the last Load produced.
        /// </summary>
        public static QuestDatabase Db = new QuestDatabase();
        /// <summary>
        /// Index of Db.quests by id, rebuilt by Load; when two loaded quests share an id the later
        /// one wins here while both stay in the list.
        /// </summary>
        private static readonly Dictionary<string, QuestDef> ById = new Dictionary<string, QuestDef>();

        // Marker colours: yellow = assignable, blue = repeatable,
        // red = challenge, grey = low level.
        public static readonly Color MarkerYellow = new Color(1f, 0.85f, 0.2f);
        public static readonly Color MarkerRed = new Color(1f, 0.13f, 0.13f);
        public static readonly Color MarkerBlue = new Color(0.25f, 0.66f, 1f);
        public static readonly Color MarkerGrey = new Color(0.6f, 0.6f, 0.6f);

        // What a quest-giver's speech-bubble means right now.
        public enum Marker { None, Offer, OfferLow, OfferRep, Pending, TurnIn, OfferHigh, OfferRepeat, TurnInRepeat }
        /// <summary>
        /// Number of gear options GearChoices tries to assemble for a gear-choice quest.
        /// </summary>
        public const int GearOptions = 3;
        /// <summary>
        /// A gear choice is sent as this prefix plus the option's index, so "gear:1" picks the
        /// second entry of GearChoices; ValidChoice and GiveRewards both parse that form.
        /// </summary>
        public const string GearChoicePrefix = "gear:";
        public const string HexReputationQuest = "#3fa9ff";
        /// <summary>
        /// Rolled gear options keyed by "playerId|questId", so the list a player saw while choosing
        /// is the one GiveRewards indexes at turn-in; ClearChoices drops the entry once the reward
        /// is given.
        /// </summary>
        private static readonly Dictionary<string, List<ItemDrop.ItemData>> GearChoiceCache = new Dictionary<string, List<ItemDrop.ItemData>>();

        // Constant colours by quest level.
        public const string HexLow = "#9d9d9d";
        /// <summary>
        /// LevelHex returns one of these strings and MarkerFor compares its result against them by
        /// value, so they double as level categories.
        /// </summary>
        public const string HexRegular = "#ffd100";
        public const string HexHigh = "#ff2020";
        public const string HexRepeatable = "#3fa9ff";

        /// <summary>
        /// Reads the quest database from a data file. Missing text falls back to an empty JSON
        /// object, and a parse failure is logged and replaced by an empty database, so Db is never
        /// left null.
        /// </summary>
        public static void Load(string path)
        {
            try
            {
                Db = JsonConvert.DeserializeObject<QuestDatabase>(ValheimMMO.Core.DataFiles.Text(path) ?? "{}")
                     ?? new QuestDatabase();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Failed to load {path}: {e.Message}");
                Db = new QuestDatabase();
            }

            // The index is rebuilt from scratch after the trader errands are appended, so Get
            // finds errands through ById just like authored quests.
            ById.Clear();
            Db.quests.AddRange(ValheimMMO.Npcs.Traders.TraderData.Errands());
            foreach (QuestDef q in Db.quests)
            {
                ById[q.id] = q;
            }
            // Named item data is attached to the full list, so the appended errands are included.
            ValheimMMO.Loot.NamedItems.AttachToQuests(Db.quests);

            Plugin.Log.LogInfo($"Loaded {Db.npcs.Count} NPCs and {Db.quests.Count} quests");
        }

        /// <summary>
        /// Resolves an id by trying the loaded quests first, then bounties, weeklies, freight and
        /// seasonal events in that order, returning the first non-null hit. A null id skips the
        /// dictionary, because Dictionary.TryGetValue throws on a null key, and is passed on to the
        /// other sources.
        /// </summary>
        public static QuestDef Get(string id)
        {
            if (id == null || !ById.TryGetValue(id, out QuestDef q))
            {
                q = Bounties.Get(id);
            }
            if (q == null)
            {
                q = Weeklies.Get(id);
            }
            if (q == null)
            {
                q = Freight.Get(id);
            }
            return q ?? ValheimMMO.Events.SeasonalEvents.Quest(id);
        }

        /// <summary>
        /// Inserts or replaces a quest by id in both the list and the index, so repeated calls with
        /// the same id leave one copy.
        /// </summary>
        public static void AddForTest(QuestDef q)
        {
            Db.quests.RemoveAll(x => x.id == q.id);
            Db.quests.Add(q);
            ById[q.id] = q;
        }

        /// <summary>
        /// Lazily concatenates every source's quests for the NPC; a loaded quest matches when the
        /// NPC either gives it or takes its hand-in. The query runs again on each enumeration, so
        /// it reflects the sources at that moment.
        /// </summary>
        public static IEnumerable<QuestDef> ForNpc(string npcId)
        {
            return Db.quests.Where(q => q.npc == npcId || q.turnIn == npcId)
                .Concat(Bounties.ForNpc(npcId))
                .Concat(Weeklies.ForNpc(npcId))
                .Concat(Freight.ForNpc(npcId))
                .Concat(ValheimMMO.Events.SeasonalEvents.ForNpc(npcId));
        }

        // The quests a bulletin board lists: offers, running ones, and ones waiting to hand in.
        public static bool IsListed(QuestStatus s)
        {
            return s == QuestStatus.Available || s == QuestStatus.Active || s == QuestStatus.ReadyToTurnIn;
        }

        /// <summary>
        /// OfferLow is left out, so grey low-level offers do not count as offers here.
        /// </summary>
        public static bool IsOffer(Marker m)
        {
            return m == Marker.Offer || m == Marker.OfferHigh || m == Marker.OfferRepeat || m == Marker.OfferRep;
        }

        public static bool IsTurnIn(Marker m)
        {
            return m == Marker.TurnIn || m == Marker.TurnInRepeat;
        }

        /// <summary>
        /// OfferRep shares grey with OfferLow and Pending, so a reputation-worth quest differs from
        /// a low-level one only by marker kind, not by colour. None, Offer and TurnIn fall to
        /// yellow.
        /// </summary>
        public static Color MarkerColor(Marker m)
        {
            switch (m)
            {
                case Marker.OfferHigh: return MarkerRed;
                case Marker.OfferRepeat: case Marker.TurnInRepeat: return MarkerBlue;
                case Marker.OfferLow: case Marker.OfferRep: case Marker.Pending: return MarkerGrey;
                default: return MarkerYellow;
            }
        }

        /// <summary>
        /// Scans every quest tied to the NPC as seen from that NPC, sets one flag per category,
        /// then picks a single marker by fixed priority. The order is hand-in, repeatable hand-in,
        /// regular offer, high-level, repeatable offer, reputation, pending, low-level, and finally
        /// None. Auto-accepted quests never produce an offer marker.
        /// </summary>
        public static Marker MarkerFor(Player player, string npcId)
        {
            bool turnIn = false, repeat = false, offer = false, red = false, blue = false;
            bool rep = false, low = false, pending = false;
            int level = ValheimMMO.Core.ProgressionData.Get(player).Level;
            bool trackRep = ValheimMMO.UI.QuestTracker.TrackReputationQuests;

            foreach (QuestDef q in ForNpc(npcId))
            {
                // StatusAt rather than StatusOf, so a quest finished for another NPC does not
                // light this one up as a hand-in.
                QuestStatus st = StatusAt(player, q, npcId);
                if (st == QuestStatus.ReadyToTurnIn)
                {
                    if (IsRepeatable(q)) { repeat = true; }
                    else { turnIn = true; }
                }
                else if (st == QuestStatus.Available && !q.auto)
                {
                    // LevelHex classifies the offer. At player level 20, a level-23 quest is high
                    // (red) and a level-13 quest is grey, while a bounty is repeatable at any
                    // level.
                    string hex = LevelHex(q, level);
                    if (hex == HexRepeatable) { blue = true; }
                    else if (hex == HexHigh) { red = true; }
                    else if (hex == HexRegular) { offer = true; }
                    else if (trackRep && IsReputationQuest(q, level)) { rep = true; }
                    else { low = true; }
                }
                else if (st == QuestStatus.Active)
                {
                    pending = true;
                }
            }
            return turnIn ? Marker.TurnIn : repeat ? Marker.TurnInRepeat : offer ? Marker.Offer
                : red ? Marker.OfferHigh : blue ? Marker.OfferRepeat : rep ? Marker.OfferRep
                : pending ? Marker.Pending : low ? Marker.OfferLow : Marker.None;
        }

        // The NPC a quest is handed in to.
        public static string HandInNpc(QuestDef q)
        {
            // A null or empty turnIn means the giver takes the quest back; a null quest yields
            // null.
            return string.IsNullOrEmpty(q?.turnIn) ? q?.npc : q.turnIn;
        }

        // A quest as seen at a particular NPC: a quest with a different hand-in
        // never counts as done here, and if you are carrying one home from another
        // NPC it waits here rather than being offered a second time.
        public static QuestStatus StatusAt(Player player, QuestDef q, string npcId)
        {
            QuestStatus st = StatusOf(player, q);
            // When the same NPC gives the quest and takes it back, the plain status applies
            // everywhere.
            if (HandInNpc(q) == q.npc)
            {
                return st;
            }
            // At the hand-in NPC only a finished quest shows. An offer or a running quest reads
            // Locked, so this NPC does not offer it.
            if (npcId == HandInNpc(q))
            {
                return st == QuestStatus.ReadyToTurnIn ? st : QuestStatus.Locked;
            }
            // At any other NPC, including the giver, a finished quest shows as still running, so
            // the marker does not point to a hand-in here.
            return st == QuestStatus.ReadyToTurnIn ? QuestStatus.Active : st;
        }

        /// <summary>
        /// True once any loaded quest that reveals the camp has been accepted or completed; only
        /// Db.quests is scanned, not the bounty or event sources.
        /// </summary>
        public static bool RevealsCamp(Player player, string campId)
        {
            QuestState s = QuestState.Get(player);
            foreach (QuestDef q in Db.quests)
            {
                if (q.revealCamp == campId && (s.Done.Contains(q.id) || s.Active.ContainsKey(q.id)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: done, then active (ready or not),
        /// then every gate that locks an unstarted quest, then the level window. Because done and
        /// active come first, a quest already taken keeps its status after its day, week, event or
        /// zone closes.
        /// </summary>
        public static QuestStatus StatusOf(Player player, QuestDef q)
        {
            QuestState s = QuestState.Get(player);
            if (s.Done.Contains(q.id))
            {
                return QuestStatus.Done;
            }
            if (s.Active.ContainsKey(q.id))
            {
                // An active quest becomes ReadyToTurnIn once every objective is met, with collect
                // items judged by what is currently held.
                return IsComplete(player, q) ? QuestStatus.ReadyToTurnIn : QuestStatus.Active;
            }
            if (!RequiresMet(s, q))
            {
                return QuestStatus.Locked;
            }
            // A bounty is specific to the day it was offered: once the day rolls
            // over, yesterday's unfinished contracts lapse.
            if (Bounties.IsBounty(q.id) && (Bounties.IsBonus(q.id) || Bounties.DayOfId(q.id) != Bounties.Today))
            {
                // Bonus bounties are never offered directly; they stay Locked unless they are
                // already active or done.
                return QuestStatus.Locked;
            }
            if (Weeklies.IsWeekly(q.id) && Weeklies.WeekOfId(q.id) != Weeklies.ThisWeek)
            {
                return QuestStatus.Locked;
            }
            // Freight uses the same day counter as bounties, and it also stops being offered once
            // the player reaches the daily cap.
            if (Freight.IsFreight(q.id) && (Freight.DayOfId(q.id) != Bounties.Today || Freight.DoneToday(player) >= Freight.DailyCap))
            {
                return QuestStatus.Locked;
            }
            // Weeklies additionally need the repeatable NPCs unlocked for this player.
            if (Weeklies.IsWeekly(q.id) && !RepeatableNpcs.Unlocked(player))
            {
                return QuestStatus.Locked;
            }
            // Seasonal event quests are only offered while their event runs.
            if (ValheimMMO.Events.SeasonalEvents.IsEventQuest(q.id) && !ValheimMMO.Events.SeasonalEvents.Offered(q.id))
            {
                return QuestStatus.Locked;
            }
            // An errand is posted by its trader only while it is offered.
            if (ValheimMMO.Npcs.Traders.TraderData.IsErrand(q.id)
                && !ValheimMMO.Npcs.Traders.TraderClient.ErrandOffered(q.id))
            {
                return QuestStatus.Locked;
            }
            // A quest can be written for one class.
            if (!ForClass(player, q))
            {
                return QuestStatus.Locked;
            }
            // OpenZones is asked about the quest's minimum level before the player's own level is
            // checked, so such a quest reads Locked rather than LevelTooLow.
            if (ValheimMMO.Progression.OpenZones.Closed(q.minLevel))
            {
                return QuestStatus.Locked;
            }
            // A quest that sends you to a zone nobody has opened is not offered.
            if (LeadsToClosedZone(q))
            {
                return QuestStatus.Locked;
            }
            // Nor is one given by someone inside a closed camp.
            if (GivenInClosedZone(q))
            {
                return QuestStatus.Locked;
            }
            int level = ValheimMMO.Core.ProgressionData.Get(player).Level;
            // Too low is its own status, so callers can tell it apart from Locked. A maxLevel of
            // zero or less means no upper limit, and a player above the limit gets Locked.
            if (level < q.minLevel)
            {
                return QuestStatus.LevelTooLow;
            }
            if (q.maxLevel > 0 && level > q.maxLevel)
            {
                return QuestStatus.Locked;
            }
            return QuestStatus.Available;
        }

        // Whether an explore objective points outside the open biome set.
        public static bool LeadsToClosedZone(QuestDef q)
        {
            // Only explore targets that parse as a biome enum name are judged, and this TryParse
            // overload is case-sensitive. Any other target is ignored, so a quest without such an
            // objective is never held back here.
            foreach (ObjectiveDef obj in q.objectives)
            {
                if (obj.type == "explore" && !string.IsNullOrEmpty(obj.target)
                    && Enum.TryParse<Heightmap.Biome>(obj.target, out Heightmap.Biome b)
                    && !ValheimMMO.Progression.OpenZones.IsOpen(b))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A quest whose giver is unknown or has no camp is never blocked here.
        /// </summary>
        public static bool GivenInClosedZone(QuestDef q)
        {
            NpcDef npc = Npc(q.npc);
            return npc != null && !string.IsNullOrEmpty(npc.camp) && !ValheimMMO.Progression.OpenZones.IsCampOpen(npc.camp);
        }

        /// <summary>
        /// All required quests must be done; legacy characters may instead
        /// satisfy the quest's legacy requirements.
        /// </summary>
        public static bool RequiresMet(QuestState state, QuestDef q)
        {
            // An empty requires list passes, since All on an empty sequence is true. The legacy
            // list is only consulted when the normal list fails and the state is marked legacy.
            bool met = q.requires.All(state.Done.Contains);
            return met || (q.legacyRequires != null && state.Legacy && q.legacyRequires.All(state.Done.Contains));
        }

        /// <summary>
        /// For a collect objective the stored int is the inventory count at accept time, not a
        /// counter. Progress is the amount held above it plus banked credit, clamped to 0..count:
        /// accepted holding 4, now holding 9 with 2 banked gives 9 - 4 + 2 = 7. Other types read
        /// the stored counter capped at count, and an unknown quest or index reads 0.
        /// </summary>
        public static int Progress(Player player, QuestDef q, int index)
        {
            ObjectiveDef obj = q.objectives[index];
            QuestState state = QuestState.Get(player);
            if (obj.type == "collect")
            {
                // The baseline only ever ratchets down to what the player
                // genuinely holds, so a stale baseline never credits them.
                string sharedName = SharedItemName(obj.target);
                // A target with no item prefab can never make progress.
                if (sharedName == null)
                {
                    return 0;
                }
                int current = player.GetInventory().CountItems(sharedName);
                // Without a stored baseline, as for a quest not yet accepted, everything held
                // counts, up to the required amount.
                if (!state.Active.TryGetValue(q.id, out int[] baseline) || index >= baseline.Length)
                {
                    return Mathf.Min(obj.count, current);
                }
                // With a baseline of 4 and 3 now held, the baseline drops to 3 and is saved, so
                // picking one up again counts as progress.
                if (current < baseline[index])
                {
                    baseline[index] = current;
                    state.Save(player);
                }
                // Items held above the baseline plus banked drops.
                int banked = Banked(state, q.id, index);
                return Mathf.Clamp(current - baseline[index] + banked, 0, obj.count);
            }
            return state.Active.TryGetValue(q.id, out int[] counts) && index < counts.Length ? Mathf.Min(obj.count, counts[index]) : 0;
        }

        // Collect credit banked outside the inventory.
        public static int Banked(QuestState state, string questId, int index)
        {
            return state.Counted.TryGetValue(questId, out int[] banked) && index < banked.Length ? banked[index] : 0;
        }

        // For each active quest, how many of each collect target the player
        // holds above its baseline.
        public static Dictionary<string, int[]> HeldAbove(Player player)
        {
            Dictionary<string, int[]> held = new Dictionary<string, int[]>();
            QuestState state = QuestState.Get(player);
            foreach (string qid in state.Active.Keys)
            {
                QuestDef q = Get(qid);
                if (q == null || !state.Active.TryGetValue(qid, out int[] baseline))
                {
                    continue;
                }
                int[] above = new int[q.objectives.Count];
                for (int i = 0; i < q.objectives.Count && i < baseline.Length; i++)
                {
                    string sharedName = q.objectives[i].type == "collect"
                        ? SharedItemName(q.objectives[i].target) : null;
                    if (sharedName != null)
                    {
                        // Floored at zero, so holding less than the baseline reads as nothing
                        // above it.
                        above[i] = Mathf.Max(0, player.GetInventory().CountItems(sharedName) - baseline[i]);
                    }
                }
                held[qid] = above;
            }
            return held;
        }

        // Banks the collect credit that was held above the baseline before but
        // is no longer in the inventory.
        public static void BankDrop(Player player, Dictionary<string, int[]> before)
        {
            if (player == null || before == null || QuestState.Loading)
            {
                return;
            }
            QuestState state = QuestState.Get(player);
            bool changed = false;
            foreach (KeyValuePair<string, int[]> pair in before)
            {
                if (Get(pair.Key) is QuestDef q && state.Active.TryGetValue(pair.Key, out int[] baseline))
                {
                    for (int i = 0; i < q.objectives.Count && i < baseline.Length && i < pair.Value.Length; i++)
                    {
                        string sharedName = q.objectives[i].type == "collect" ? SharedItemName(q.objectives[i].target) : null;
                        if (sharedName == null)
                        {
                            continue;
                        }
                        int nowHeld = player.GetInventory().CountItems(sharedName);
                        if (nowHeld < baseline[i])
                        {
                            baseline[i] = nowHeld;      // don't credit what we already had
                        }
                        // Kept is what was above the baseline before minus what is still above it;
                        // if holdings rose, it is negative and nothing is banked.
                        int kept = pair.Value[i] - Mathf.Max(0, nowHeld - baseline[i]);
                        if (kept > 0)
                        {
                            // The banked array is created, or widened to the objective count while
                            // keeping earlier values, so an older shorter array cannot be indexed
                            // out of range.
                            if (!state.Counted.TryGetValue(pair.Key, out int[] banked) || banked.Length < q.objectives.Count)
                            {
                                int[] widened = new int[q.objectives.Count];
                                if (banked != null)
                                {
                                    Array.Copy(banked, widened, banked.Length);
                                }
                                state.Counted[pair.Key] = banked = widened;
                            }
                            banked[i] += kept;
                            changed = true;
                        }
                    }
                }
            }
            if (changed)
            {
                state.Save(player);
            }
        }

        // Every collect target some running quest wants, by shared item name.
        public static HashSet<string> CollectItems(Player player)
        {
            HashSet<string> items = new HashSet<string>();
            if (player == null)
            {
                return items;
            }
            foreach (string qid in QuestState.Get(player).Active.Keys)
            {
                if (Get(qid) is QuestDef q)
                {
                    foreach (ObjectiveDef obj in q.objectives)
                    {
                        if (obj.type == "collect" && SharedItemName(obj.target) is string sharedName)
                        {
                            items.Add(sharedName);
                        }
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Collect objectives are judged live from the inventory through Progress, so a finished
        /// quest drops back to Active if the player sheds the items before handing in. A quest with
        /// no objectives is complete at once.
        /// </summary>
        public static bool IsComplete(Player player, QuestDef q)
        {
            for (int i = 0; i < q.objectives.Count; i++)
            {
                if (Progress(player, q, i) < q.objectives[i].count)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Spirits cannot accept, and any status other than Available is ignored, which also makes
        /// repeated calls harmless. The baseline array doubles as the counter array: collect slots
        /// hold the current inventory count so items already owned do not count, and other slots
        /// start at zero.
        /// </summary>
        public static void Accept(Player player, QuestDef q)
        {
            if (ValheimMMO.World.DeathSystem.IsSpirit(player))
            {
                return;
            }
            if (StatusOf(player, q) != QuestStatus.Available)
            {
                return;
            }
            QuestState state = QuestState.Get(player);
            int[] baseline = new int[q.objectives.Count];
            for (int i = 0; i < q.objectives.Count; i++)
            {
                if (q.objectives[i].type == "collect")
                {
                    string name = SharedItemName(q.objectives[i].target);
                    baseline[i] = name == null ? 0 : player.GetInventory().CountItems(name);
                }
            }
            state.Active[q.id] = baseline;
            state.Counted.Remove(q.id);     // banked credit starts from zero
            state.Save(player);
            player.Message(MessageHud.MessageType.Center, Bounties.IsBounty(q.id) ? "Bounty accepted: " + q.title
                : Weeklies.IsWeekly(q.id) ? "Weekly quest accepted: " + q.title : "Quest accepted: " + q.title);
            ValheimMMO.Quests.QuestRunClient.OnAccepted(player, q);
        }

        /// <summary>
        /// No class id means any class; otherwise the comparison ignores case.
        /// </summary>
        public static bool ForClass(Player player, QuestDef q)
        {
            return string.IsNullOrEmpty(q.classId)
                || string.Equals(q.classId, ValheimMMO.Core.ProgressionData.Get(player).ClassId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A named reward list takes precedence, because HasGearChoice is false whenever one
        /// exists, so a quest offers at most one kind of choice.
        /// </summary>
        public static bool HasChoice(QuestDef q)
        {
            return q.rewardChoice != null && q.rewardChoice.Count > 0;
        }

        /// <summary>
        /// Dropping the entry makes the next GearChoices call for this player and quest roll fresh
        /// options.
        /// </summary>
        public static void ClearChoices(Player p, QuestDef q)
        {
            GearChoiceCache.Remove(p.GetPlayerID() + "|" + q.id);
        }

        public static bool HasGearChoice(QuestDef q)
        {
            return !HasChoice(q) && q.rewardGear != null && q.rewardGear.Count > 0;
        }

        public static bool NeedsChoice(QuestDef q)
        {
            return HasChoice(q) || HasGearChoice(q);
        }

        // Collect targets of running quests that are not yet fulfilled.
        public static HashSet<string> ActiveCollectTargets(Player p)
        {
            HashSet<string> targets = new HashSet<string>();
            if (p == null)
            {
                return targets;
            }
            foreach (KeyValuePair<string, int[]> pair in QuestState.Get(p).Active)
            {
                if (Get(pair.Key) is QuestDef q)
                {
                    for (int i = 0; i < q.objectives.Count; i++)
                    {
                        if (q.objectives[i].type == "collect" && Progress(p, q, i) < q.objectives[i].count)
                        {
                            targets.Add(q.objectives[i].target);
                        }
                    }
                }
            }
            return targets;
        }

        /// <summary>
        /// A named choice must be on the quest's list, resolve to a known reward and be allowed for
        /// the player's class. A gear choice must be the prefix plus an index inside the rolled
        /// options. Calling GearChoices here rolls and caches them if needed, so the list validated
        /// is the same one GiveRewards later indexes.
        /// </summary>
        public static bool ValidChoice(Player p, QuestDef q, string choice)
        {
            if (choice == null)
            {
                return false;
            }
            if (HasChoice(q))
            {
                return q.rewardChoice.Contains(choice)
                    && ValheimMMO.Loot.QuestRewards.Get(choice) != null
                    && ValheimMMO.Loot.NamedItems.ChoiceFor(choice, ValheimMMO.Core.ProgressionData.Get(p).ClassId);
            }
            return HasGearChoice(q) && choice.StartsWith(GearChoicePrefix, StringComparison.Ordinal)
                && int.TryParse(choice.Substring(GearChoicePrefix.Length), out int i) && i >= 0 && i < GearChoices(p, q).Count;
        }

        /// <summary>
        /// Rolls up to GearOptions distinct items for the first gear reward and caches them per
        /// player and quest; an empty cached list is rolled again. A named signature piece comes
        /// first if it rolls. Each option needs a new drop prefab, must suit the class, and for the
        /// first 40 attempts must also be a new item type and skill pair. After 60 attempts the
        /// list may hold fewer than three.
        /// </summary>
        public static List<ItemDrop.ItemData> GearChoices(Player p, QuestDef q)
        {
            if (p == null || !HasGearChoice(q))
            {
                return new List<ItemDrop.ItemData>();
            }
            string key = p.GetPlayerID() + "|" + q.id;
            if (GearChoiceCache.TryGetValue(key, out List<ItemDrop.ItemData> cached) && cached.Count > 0)
            {
                return cached;
            }

            List<ItemDrop.ItemData> options = new List<ItemDrop.ItemData>();
            GearReward main = q.rewardGear[0];
            // An unknown or empty rarity name falls back to Common, and the parse ignores case.
            Loot.Rarity rarity = Enum.TryParse(main.rarity, true, out Loot.Rarity parsedRarity) ? parsedRarity : Loot.Rarity.Common;
            string cls = ValheimMMO.Classes.ClassRegistry.Of(p)?.Id;
            // Without a class, the rolls use the Pdps role.
            Loot.ItemRole role = cls == null ? Loot.ItemRole.Pdps : Loot.ItemRoles.RoleOfClass(cls);
            HashSet<string> seenShapes = new HashSet<string>();
            HashSet<string> seenPieces = new HashSet<string>();

            if (!string.IsNullOrEmpty(main.piece))
            {
                ItemDrop.ItemData signature = Loot.LootRoller.CreatePieceGear(main.tier, rarity, role, main.piece,
                    it => cls == null || OwnType(cls, it));
                string signaturePiece = signature?.m_dropPrefab != null ? signature.m_dropPrefab.name : null;
                if (signaturePiece != null)
                {
                    Loot.Binding.Set(signature, Loot.BindType.Pickup);
                    // Recording the signature's shape and piece keeps the random rolls below from
                    // duplicating it.
                    seenShapes.Add(signature.m_shared.m_itemType + "/" + signature.m_shared.m_skillType);
                    seenPieces.Add(signaturePiece);
                    options.Add(signature);
                }
            }
            for (int attempt = 0; options.Count < GearOptions && attempt < 60; attempt++)
            {
                ItemDrop.ItemData item = main.uncollected
                    ? Loot.LootRoller.CreateUncollectedGear(main.tier, rarity, role, pf => ValheimMMO.Loot.Discovery.IsDiscovered(p, pf))
                    : Loot.LootRoller.CreateGear(main.tier, rarity, role);
                string piece = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                if (piece == null || seenPieces.Contains(piece))
                {
                    continue;
                }
                if (cls != null && (!OwnType(cls, item) || !ValheimMMO.Classes.Proficiency.RewardFit(cls, item)))
                {
                    continue;
                }
                string shape = item.m_shared.m_itemType + "/" + item.m_shared.m_skillType;
                // With a sword already offered, another sword roll is skipped until attempt 40,
                // after which it is taken as long as its prefab differs.
                if (!seenShapes.Contains(shape) || attempt >= 40)
                {
                    seenShapes.Add(shape);
                    seenPieces.Add(piece);
                    Loot.Binding.Set(item, Loot.BindType.Pickup);
                    options.Add(item);
                }
            }
            // Every option is already bound on pickup, so in practice this pass only logs a
            // warning when nothing fits the class.
            EnforceOwnType(options, cls);
            GearChoiceCache[key] = options;
            return options;
        }

        // Whether the class is proficient with the item and its armor weight
        // does not block it.
        public static bool OwnType(string classId, ItemDrop.ItemData item)
        {
            ValheimMMO.Classes.ClassDef def = ValheimMMO.Classes.ClassRegistry.Get(classId);
            return item != null && (def == null
                || (ValheimMMO.Classes.Proficiency.Check(def, item) == ValheimMMO.Classes.Proficiency.Use.Yes
                    && !ValheimMMO.Classes.ArmorWeights.BlocksType(def, item)));
        }

        // Binds any option the class cannot use to pickup, and warns when the
        // list holds nothing the class can wear.
        public static bool EnforceOwnType(List<ItemDrop.ItemData> list, string classId)
        {
            foreach (ItemDrop.ItemData item in list)
            {
                if (!OwnType(classId, item) && Loot.Binding.Get(item) != Loot.BindType.Pickup)
                {
                    Loot.Binding.Set(item, Loot.BindType.Pickup);
                }
            }
            bool valid = list.Count == 0 || classId == null || list.Any(i => OwnType(classId, i));
            if (!valid)
            {
                Plugin.Log.LogWarning("Quest gear options for a " + classId + " hold nothing the class can wear");
            }
            return valid;
        }

        /// <summary>
        /// Rolls with a biased role up to 20 times and keeps the first item the class can use,
        /// stopping at once on a null roll or when there is no class. On the last attempt it tries
        /// the class's own role; if that also fails, the last unusable roll is returned.
        /// </summary>
        private static ItemDrop.ItemData UsableGear(Player p, GearReward g, Loot.Rarity rarity)
        {
            string cls = ValheimMMO.Classes.ClassRegistry.Of(p)?.Id;
            ItemDrop.ItemData item = null;
            for (int attempt = 0; attempt < 20; attempt++)
            {
                item = g.uncollected
                    ? Loot.LootRoller.CreateUncollectedGear(g.tier, rarity, Loot.LootRoller.BiasedRole(),
                        pf => Loot.Discovery.IsDiscovered(p, pf))
                    : Loot.LootRoller.CreateGear(g.tier, rarity, Loot.LootRoller.BiasedRole());
                if (item == null || cls == null || (OwnType(cls, item)
                    && ValheimMMO.Classes.Proficiency.RewardFit(cls, item)))
                {
                    break;
                }
                // Last attempt: the biased role may offer nothing this class
                // wears, so try the class's own role instead.
                if (attempt == 19)
                {
                    Loot.ItemRole role = Loot.ItemRoles.RoleOfClass(cls);
                    ItemDrop.ItemData fallback = g.uncollected
                        ? Loot.LootRoller.CreateUncollectedGear(g.tier, rarity, role,
                            pf => Loot.Discovery.IsDiscovered(p, pf))
                        : Loot.LootRoller.CreateGear(g.tier, rarity, role);
                    if (fallback != null && OwnType(cls, fallback)
                        && ValheimMMO.Classes.Proficiency.RewardFit(cls, fallback))
                    {
                        item = fallback;
                    }
                }
            }
            return item;
        }

        /// <summary>
        /// Refuses, returning false, unless the player is not a spirit, the status is
        /// ReadyToTurnIn, no raid is on, any needed choice is valid and the gold is there. Only
        /// then does it take collect items, move the quest from active to done and save, and after
        /// that pay rewards, run a bounty set bonus and count achievements.
        /// </summary>
        public static bool TurnIn(Player player, QuestDef q, string choice = null)
        {
            if (ValheimMMO.World.DeathSystem.IsSpirit(player))
            {
                return false;
            }
            if (StatusOf(player, q) != QuestStatus.ReadyToTurnIn)
            {
                return false;
            }
            if (ValheimMMO.Party.PartyManager.IsRaid)
            {
                player.Message(MessageHud.MessageType.Center, "You can't complete quests while in a raid");
                return false;
            }
            if (NeedsChoice(q) && !ValidChoice(player, q, choice))
            {
                player.Message(MessageHud.MessageType.Center, "Choose your reward first");
                return false;
            }
            // The cost is taken before anything changes and refused flat when
            // the purse is short.
            if (q.costGold > 0 && ValheimMMO.Currency.Gold.Get(player) < q.costGold)
            {
                player.Message(MessageHud.MessageType.Center, "The lessons cost " + ValheimMMO.Currency.Economy.Format(q.costGold));
                return false;
            }
            // TrySpend can still refuse after the balance check; the quest is then left untouched.
            if (q.costGold > 0 && !ValheimMMO.Currency.Gold.TrySpend(player, q.costGold))
            {
                return false;
            }

            // Takes up to the objective count of each collect item, never more than is held, since
            // with banked credit fewer than count may be in the inventory.
            foreach (ObjectiveDef obj in q.objectives.Where(o => o.type == "collect"))
            {
                string name = SharedItemName(obj.target);
                if (name != null)
                {
                    player.GetInventory().RemoveItem(name, Mathf.Min(obj.count, player.GetInventory().CountItems(name)));
                }
            }

            QuestState state = QuestState.Get(player);
            state.Active.Remove(q.id);
            // Done is recorded before rewards are paid, so StatusOf already reports Done and a
            // second TurnIn call stops at the status check.
            state.Done.Add(q.id);
            state.ForgetUsed(q.id);
            state.Save(player);
            ValheimMMO.Quests.QuestRunClient.OnRemoved(player, q);

            bool bounty = Bounties.IsBounty(q.id);
            player.Message(
                MessageHud.MessageType.Center,
                bounty ? "Bounty complete: " + q.title : Weeklies.IsWeekly(q.id) ? "Weekly quest complete: " + q.title : "Quest complete: " + q.title
            );
            GiveRewards(player, q, choice);
            ValheimMMO.Playtest.GuidedPlaytest.OnQuestTurnedIn(NeedsChoice(q));

            // Finishing a bounty may complete the day's set. The returned bonus quest pays through
            // the same GiveRewards with no choice, and the message shows its gold and XP at the
            // player's level as read now.
            QuestDef set = bounty ? Bounties.CompleteSet(player, q) : null;
            if (set != null)
            {
                GiveRewards(player, set, null);
                string bonus = ValheimMMO.Currency.Economy.Format(set.rewardGold) + ", "
                    + RewardXp(set, ValheimMMO.Core.ProgressionData.Get(player).Level) + " XP";
                player.Message(MessageHud.MessageType.TopLeft, "All of today's bounties done: bonus " + bonus);
                ValheimMMO.UI.Toast.Show("All of today's bounties done! Bonus: " + bonus, ValheimMMO.UI.Theme.GoldBright, 5f);
                ValheimMMO.Progression.ReputationClient.Request("quest", set.id);
            }
            ValheimMMO.Mentor.MentorClient.OnQuestTurnedIn(q);
            ValheimMMO.Progression.ReputationClient.OnQuestTurnedIn(q);
            if (bounty)
            {
                ValheimMMO.Progression.Achievements.Count(player, "bounties");
            }
            else if (Weeklies.IsWeekly(q.id))
            {
                ValheimMMO.Progression.Achievements.Count(player, "weeklies");
            }
            else
            {
                // "quests" counts the completed quests that are neither bounties
                // nor weeklies; "quest:<id>" marks this quest itself.
                ValheimMMO.Progression.Achievements.Reach(
                    player,
                    "quests",
                    state.Done.Count(id => !Bounties.IsBounty(id) && !Weeklies.IsWeekly(id)));
                ValheimMMO.Progression.Achievements.Reach(player, "quest:" + q.id, 1);
            }
            ValheimMMO.Events.SeasonalEvents.OnTurnedIn(player, q);
            return true;
        }

        /// <summary>
        /// Does nothing for a quest that is not active. Banked Counted credit is left in place, and
        /// Accept clears it on the next accept.
        /// </summary>
        public static void Abandon(Player player, QuestDef q)
        {
            QuestState state = QuestState.Get(player);
            if (state.Active.Remove(q.id))
            {
                state.ForgetUsed(q.id);
                state.Save(player);
                ValheimMMO.Quests.QuestRunClient.OnRemoved(player, q);
            }
        }

        /// <summary>
        /// Pays every reward kind a quest carries: the chosen named item, fixed items, gear, gold,
        /// a plate proficiency and XP, with drops placed one unit above the player. A gear choice
        /// is read from the choice string, so TurnIn's ValidChoice check has to come first.
        /// </summary>
        private static void GiveRewards(Player player, QuestDef q, string choice)
        {
            Vector3 pos = player.transform.position + Vector3.up;
            if (HasChoice(q))
            {
                ItemDrop.ItemData rewarded = Loot.QuestRewards.Create(Loot.QuestRewards.Get(choice), 0);
                if (rewarded != null)
                {
                    Loot.LootWindow.Add(rewarded, pos);
                }
                else
                {
                    Plugin.Log.LogWarning($"Quest {q.id}: reward choice '{choice}' could not be made");
                }
            }
            foreach (ItemReward r in q.rewardItems)
            {
                // The landmark scroll is made by its own giver instead of being spawned from an
                // item prefab.
                if (r.prefab == "MMO_LandmarkScroll")
                {
                    ValheimMMO.Territory.LandmarkScroll.Give(player, pos);
                    continue;
                }
                GameObject prefab = ObjectDB.instance.GetItemPrefab(r.prefab);
                if (prefab == null)
                {
                    Plugin.Log.LogWarning($"Quest {q.id}: reward item '{r.prefab}' not found");
                    continue;
                }
                // Each unit is a separate drop instantiated in the world, so a count of 5 spawns
                // five objects.
                for (int i = 0; i < r.count; i++)
                {
                    ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity));
                }
            }
            for (int gi = 0; gi < q.rewardGear.Count; gi++)
            {
                GearReward g = q.rewardGear[gi];
                Loot.Rarity rarity = Enum.TryParse(g.rarity, true, out Loot.Rarity parsedRarity) ? parsedRarity : Loot.Rarity.Common;
                ItemDrop.ItemData item;
                // Only the first gear reward is the player's pick: "gear:2" reads the third cached
                // option, then the cache is cleared. Any later gear rewards are rolled fresh.
                if (gi == 0 && HasGearChoice(q))
                {
                    item = GearChoices(player, q)[int.Parse(choice.Substring(GearChoicePrefix.Length))];
                    ClearChoices(player, q);
                }
                else
                {
                    item = UsableGear(player, g, rarity);
                }
                if (item != null)
                {
                    // Quest gear is bound on pickup.
                    Loot.Binding.Set(item, Loot.BindType.Pickup);
                    if (g.uncollected && !Loot.Discovery.IsDiscovered(player, item.m_dropPrefab != null ? item.m_dropPrefab.name : null))
                    {
                        ValheimMMO.UI.Toast.Show("New for your collection: " + Loot.ItemCodec.DisplayName(item) + ". Wear it to add it.", ValheimMMO.UI.Theme.GoldBright, 6f);
                    }

                    Loot.LootWindow.Add(item, pos);
                }
            }
            if (q.rewardGold > 0)
            {
                // Gold is scaled by the pet factor and rounded, so 250 with a factor of 1.1 pays
                // 275.
                long copper = (long)Math.Round(q.rewardGold * ValheimMMO.Pets.PetBonus.CopperFactor(player));
                ValheimMMO.Currency.Gold.Add(player, copper);
                ValheimMMO.Currency.EconomyTelemetry.Count(
                    Bounties.IsBounty(q.id) ? "bounty" : "quest", copper);
            }
            // Plate can be a quest reward: learning it is the whole point, so the
            // proficiency is granted here rather than relying on the item working.
            if (string.Equals(q.rewardProficiency, "plate", StringComparison.OrdinalIgnoreCase)
                && !ValheimMMO.Classes.ArmorWeights.PlateLearned(player))
            {
                // The proficiency is kept as a flag in the player's custom data, and the stat
                // cache is invalidated so stats are recomputed.
                player.m_customData["ValheimMMO.ProfPlate"] = "1";
                player.Message(MessageHud.MessageType.Center, "You have learned to wear plate armor");
                ValheimMMO.UI.Toast.Show("You have learned to wear plate armor. Plate pieces can now be worn.", ValheimMMO.UI.Theme.GoldBright, 6f);
                ValheimMMO.Stats.StatCalculator.Invalidate();
            }
            // XP is computed from the player's level as read here; a quest well below that level
            // pays less through XpFactor.
            long xp = RewardXp(q, ValheimMMO.Core.ProgressionData.Get(player).Level);
            if (xp > 0)
            {
                ValheimMMO.Progression.XpSystem.AddXp(player, xp, ValheimMMO.Progression.XpSource.Quest);
            }
        }

        // The quest's own XP value wins; otherwise it is derived from the level
        // formula and the quest's xpLevels.
        public static long RewardXp(QuestDef q)
        {
            if (q.rewardXp > 0)
            {
                return q.rewardXp;
            }
            if (q.xpLevels <= 0)
            {
                return 0;
            }
            int level = Math.Max(1, Math.Min(q.minLevel, 59));
            // Errands get no early-level XP scaling.
            float scale = ValheimMMO.Npcs.Traders.TraderData.IsErrand(q.id)
                ? 1f : ValheimMMO.Progression.Leveling.QuestXpScaleAt(level);
            return Math.Max(1L, (long)Math.Round(ValheimMMO.Progression.XpSystem.XpToNextRaw(Math.Max(3, level)) * q.xpLevels * scale));
        }

        /// <summary>
        /// Applies the level-gap factor to the base XP; a positive base never drops below 1 after
        /// rounding.
        /// </summary>
        public static long RewardXp(QuestDef q, int playerLevel)
        {
            long xp = RewardXp(q);
            return xp > 0 ? Math.Max(1L, (long)Math.Round(xp * XpFactor(QuestLevel(q), playerLevel))) : 0;
        }

        /// <summary>
        /// A level of zero or less falls back to the minimum level.
        /// </summary>
        public static int QuestLevel(QuestDef q) { return q.level <= 0 ? q.minLevel : q.level; }

        // 20% less XP per level for quests more than 5 levels below the player,
        // down to 10% at 10 or more below.
        public static float XpFactor(int questLevel, int playerLevel)
        {
            int below = playerLevel - questLevel;
            return below <= 5 ? 1f : below >= 10 ? 0.1f : 1f - 0.2f * (below - 5);
        }

        // Highest quest level that shows grey: none up to level 5, then
        // level - 5 - level / 10 up to 39, level - 1 - level / 5 up to 59,
        // and level - 9 above that.
        public static int GrayLevel(int playerLevel)
        {
            if (playerLevel <= 5)
            {
                return 0;
            }
            return playerLevel <= 39 ? playerLevel - 5 - playerLevel / 10 : playerLevel <= 59 ? playerLevel - 1 - playerLevel / 5 : playerLevel - 9;
        }

        public static bool IsGray(QuestDef q, int playerLevel) { return QuestLevel(q) <= GrayLevel(playerLevel); }

        /// <summary>
        /// A grey quest that is still worth reputation while the player's standing with its faction
        /// is below the maximum.
        /// </summary>
        public static bool IsReputationQuest(QuestDef q, int playerLevel)
        {
            return IsGray(q, playerLevel) && Progression.Reputation.QuestValue(q) > 0
                && Progression.ReputationClient.Points(Progression.Reputation.FactionOf(q)) < Progression.Reputation.Max;
        }

        /// <summary>
        /// Handles null; seasonal event quests are not counted as repeatable here.
        /// </summary>
        public static bool IsRepeatable(QuestDef q)
        {
            return q != null && (Bounties.IsBounty(q.id) || Weeklies.IsWeekly(q.id) || Freight.IsFreight(q.id));
        }

        /// <summary>
        /// Repeatables are blue at any level, and event quests always use the regular colour.
        /// Otherwise a quest three or more levels above the player is high and one at or under the
        /// grey level is low. At player 20, level 23 is high, 22 is regular and 13 is low.
        /// </summary>
        public static string LevelHex(QuestDef q, int playerLevel)
        {
            if (IsRepeatable(q))
            {
                return HexRepeatable;
            }
            if (ValheimMMO.Events.SeasonalEvents.IsEventQuest(q.id))
            {
                return HexRegular;
            }
            int cmp = QuestLevel(q) - playerLevel;
            return cmp >= 3 ? HexHigh : (QuestLevel(q) <= GrayLevel(playerLevel) ? HexLow : HexRegular);
        }

        // Kill objectives target either the enemy's prefab name or its display name.
        public static bool KillMatches(string target, string prefabName, string displayName)
        {
            // A target may list several names joined by '|'; any of them matches, ignoring case.
            foreach (string t in target.Split('|'))
            {
                if (string.Equals(t, prefabName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(t, displayName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // Any talk to this NPC; a "talk" objective whose target is a class id counts for that class's trainer.
        public static void OnTalk(Player player, NpcDef npc)
        {
            if (ValheimMMO.World.DeathSystem.IsSpirit(player))
            {
                return;
            }
            if (player == null || npc == null)
            {
                return;
            }
            // Every active talk objective that matches this NPC gains one step, and the quest
            // runner is told about the talk afterwards.
            Advance(player, obj => obj.type == "talk" && TalkMatches(player, obj.target, npc));
            QuestRunClient.OnTalk(player, npc);
        }

        // Records progress on one objective step; a negative amount resets it.
        public static bool Credit(Player player, QuestDef q, int index, int step, int amount)
        {
            if (player == null || q == null || index < 0 || index >= q.objectives.Count)
            {
                return false;
            }
            QuestState state = QuestState.Get(player);
            // Only an accepted quest whose counter array covers the index can be credited.
            if (!state.Active.TryGetValue(q.id, out int[] counts) || index >= counts.Length)
            {
                return false;
            }
            ObjectiveDef obj = q.objectives[index];
            if (amount < 0)
            {
                counts[index] = 0;
                // Let the step be walked again: an interact step stranded behind
                // its Used key could never be finished a second time.
                state.Used.RemoveWhere(k => k.StartsWith(q.id + "/" + index + "/", StringComparison.Ordinal));
                state.Save(player);
                return true;
            }
            // Spirits earn nothing, and a step already at its count is refused rather than stored
            // past it.
            if (ValheimMMO.World.DeathSystem.IsSpirit(player) || counts[index] >= obj.count)
            {
                return false;
            }
            // A hand-in consumes the quest item itself: no item, no credit.
            if (obj.type == "deliver" && !QuestItems.Take(player, q.id))
            {
                return false;
            }
            else if (obj.type == "track" && step != counts[index])
            {
                // Track steps must arrive in order: the step number has to equal the current
                // counter, so step 2 is only taken when the count reads 2.
                return false;
            }
            // Each interact step pays once, however often it is walked through;
            // a "use" objective with a capture time is exempt.
            else if ((obj.type == "use" || obj.type == "scout")
                && !(obj.type == "use" && obj.capture > 0f))
            {
                if (state.IsUsed(q.id, index, step))
                {
                    return false;
                }
                state.Used.Add(QuestState.UsedKey(q.id, index, step));
            }
            // Completion is sampled before and after the change, so the hand-in prompt appears
            // only on the step that finishes the quest.
            bool wasComplete = IsComplete(player, q);
            // Any non-negative amount adds at least one and is capped at the count, so an amount
            // of 5 on a 3/4 objective leaves 4/4.
            counts[index] = Mathf.Min(obj.count, counts[index] + Mathf.Max(1, amount));
            state.Save(player);
            player.Message(MessageHud.MessageType.TopLeft, $"{obj.label} {counts[index]}/{obj.count}");
            if (!wasComplete && IsComplete(player, q))
            {
                player.Message(MessageHud.MessageType.Center, q.title + ": " + (HandInNpc(q) == q.npc ? "return" : "go") + " to " + NpcName(HandInNpc(q)));
            }
            return true;
        }

        // Completes one interact spot of an objective when the player stands near it.
        public static bool CompleteInteract(Player player, QuestDef q, int index, int spot)
        {
            if (player == null || q == null || index < 0 || index >= q.objectives.Count)
            {
                return false;
            }
            ObjectiveDef obj = q.objectives[index];
            QuestState state = QuestState.Get(player);
            // Only interact objectives of an accepted quest qualify.
            if (!QuestAreas.IsInteract(obj) || !state.Active.TryGetValue(q.id, out int[] counts) || index >= counts.Length)
            {
                return false;
            }
            // Each spot can be used once per quest step, and nothing is added past the count.
            if (counts[index] >= obj.count || state.IsUsed(q.id, index, spot))
            {
                return false;
            }
            QuestAreas.Area area = QuestAreas.Get(q, index);
            if (area == null || spot < 0 || spot >= area.Spots.Count)
            {
                return false;
            }
            // The player must be within 8 units of the spot, measured on the ground plane only, so
            // height does not matter.
            if (Utils.DistanceXZ(player.transform.position, area.Spots[spot]) > 8f)
            {
                return false;
            }
            bool wasComplete = IsComplete(player, q);
            state.Used.Add(QuestState.UsedKey(q.id, index, spot));
            // Each spot adds exactly one, whatever the objective's count.
            counts[index]++;
            state.Save(player);
            player.Message(MessageHud.MessageType.TopLeft, $"{obj.label} {counts[index]}/{obj.count}");
            if (!wasComplete && IsComplete(player, q))
            {
                player.Message(MessageHud.MessageType.Center, q.title + ": " + (HandInNpc(q) == q.npc ? "return" : "go") + " to " + NpcName(HandInNpc(q)));
            }
            return true;
        }

        /// <summary>
        /// The placeholder target $classtrainer matches any class trainer whose class is the
        /// player's current class. Otherwise the NPC id must match, ignoring case.
        /// </summary>
        public static bool TalkMatches(Player player, string target, NpcDef npc)
        {
            return string.Equals(target, npc.id, StringComparison.OrdinalIgnoreCase)
                || (target == "$classtrainer" && npc.role == "classtrainer" && npc.classId == ValheimMMO.Core.ProgressionData.Get(player).ClassId);
        }

        /// <summary>
        /// Among matches, NPCs outside the capital come first, and OrderBy keeps the original order
        /// among equal keys. Returns null when none match.
        /// </summary>
        public static NpcDef TalkTarget(Player player, string target)
        {
            return Db.npcs.Where(n => TalkMatches(player, target, n)).OrderBy(n => n.camp == "capital" ? 1 : 0).FirstOrDefault();
        }

        /// <summary>
        /// Same ordering as TalkTarget: a trainer outside the capital is preferred, and null is
        /// returned when the class has none.
        /// </summary>
        public static NpcDef ClassTrainer(string classId)
        {
            return Db.npcs
                .Where(n => n.role == "classtrainer" && n.classId == classId)
                .OrderBy(n => n.camp == "capital" ? 1 : 0)
                .FirstOrDefault();
        }

        // Where an NPC stands, from its camp's position, or null when the camp
        // or world is not available.
        public static Vector3? NpcPosition(NpcDef npc)
        {
            if (npc == null || ZoneSystem.instance == null || WorldGenerator.instance == null)
            {
                return null;
            }
            Vector3 basePos;
            // NPCs with no camp or the starter camp are placed relative to the start temple.
            if (string.IsNullOrEmpty(npc.camp) || npc.camp == "starter")
            {
                if (!ValheimMMO.World.WorldUtil.TryGetStartTemple(out basePos))
                {
                    return null;
                }
            }
            else
            {
                ValheimMMO.World.Camps.Camp camp = ValheimMMO.World.Camps.Get(npc.camp);
                if (camp == null)
                {
                    return null;
                }
                basePos = camp.Position;
            }
            return ValheimMMO.Npcs.NpcSpawner.PositionOf(npc, basePos);
        }

        /// <summary>
        /// First NPC with this id, or null.
        /// </summary>
        public static NpcDef Npc(string id) { return Db.npcs.FirstOrDefault(n => n.id == id); }

        public static void OnDungeonCleared(Player player, string dungeonName)
        {
            if (player == null || string.IsNullOrEmpty(dungeonName))
            {
                return;
            }
            // DungeonMatches accepts the dungeon's display name or any id that resolves to it.
            Advance(player, obj => obj.type == "dungeon" && DungeonMatches(obj.target, dungeonName));
        }

        // A solved puzzle advances "puzzle" objectives that target it.
        public static void OnPuzzleDone(Player player, string puzzleId)
        {
            if (player == null || string.IsNullOrEmpty(puzzleId))
            {
                return;
            }
            Advance(player, obj => obj.type == "puzzle"
                && string.Equals(obj.target, puzzleId, StringComparison.OrdinalIgnoreCase));
        }

        // Weekly creature and skinning objectives accept pipe alternatives without
        // changing the general kill/skin objective semantics used by authored quests.
        public static void OnWeeklyCredit(Player player, string kind, string target)
        {
            if (player == null || string.IsNullOrEmpty(kind))
            {
                return;
            }
            // Any of the '|'-separated alternatives may match, ignoring case, while the objective
            // type must equal kind exactly.
            Advance(player, obj => obj.type == kind && (obj.target ?? "").Split('|').Any(t => string.Equals(t, target, StringComparison.OrdinalIgnoreCase)));
        }

        public static bool DungeonMatches(string target, string dungeonName)
        {
            // Each alternative is tried first as the display name itself, then as a dungeon id
            // looked up through DungeonData.
            foreach (string t in (target ?? "").Split('|'))
            {
                if (string.Equals(t, dungeonName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                // Quests may reference a dungeon by id; the running dungeon
                // reports its display name, so resolve both ways.
                if (string.Equals(ValheimMMO.Dungeons.DungeonData.Get(t)?.name, dungeonName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Every kill feeds ghosts, the playtest hooks and achievements, including a per-prefab
        /// kill count and a human count, before active kill objectives gain one step.
        /// </summary>
        public static void OnKill(Player player, string prefabName, string displayName)
        {
            QuestGhosts.OnKill(player, prefabName);
            ValheimMMO.Progression.Achievements.Count(player, "kills");
            ValheimMMO.Playtest.GuidedPlaytest.OnKill();
            ValheimMMO.Progression.Achievements.Count(player, "kill:" + prefabName);
            if (Humans.HumanRoster.IsHuman(prefabName))
            {
                ValheimMMO.Progression.Achievements.Count(player, "humans");
            }
            Advance(player, obj => obj.type == "kill" && KillMatches(obj.target, prefabName, displayName));
        }

        // Runs at most once a second: auto quests and biome exploration,
        // things no event fires for.
        public static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || Time.time < _nextExploreCheck)
            {
                return;
            }
            // The next run is scheduled before the work, keeping runs a second apart in game time.
            _nextExploreCheck = Time.time + 1f;
            QuestPrerequisites.Check(player);
            ValheimMMO.World.SpawnDemand.Publish(player);
            // Auto quests are accepted here as soon as StatusOf reports them Available.
            foreach (QuestDef q in Db.quests)
            {
                if (q.auto && StatusOf(player, q) == QuestStatus.Available)
                {
                    Accept(player, q);
                }
            }
            // The biome enum's name is the explore target, compared ignoring case.
            string biomeName = player.GetCurrentBiome().ToString();
            // Only open biomes count toward the biome achievements.
            if (player.GetCurrentBiome() != Heightmap.Biome.None
                && ValheimMMO.Progression.OpenZones.IsOpen(player.GetCurrentBiome()))
            {
                ValheimMMO.Progression.Achievements.Reach(player, "biome:" + biomeName, 1);
            }
            // Each tick spent in a matching biome adds one step, so an explore objective with
            // count 5 takes at least five seconds.
            Advance(player, obj => obj.type == "explore" && string.Equals(obj.target, biomeName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Adds one to every unfinished matching objective across all active quests, skipping
        /// quests Get cannot resolve and objective slots beyond the stored array. It saves once at
        /// the end, and only if anything moved.
        /// </summary>
        private static void Advance(Player player, Func<ObjectiveDef, bool> matches)
        {
            if (ValheimMMO.World.DeathSystem.IsSpirit(player))
            {
                return;
            }
            QuestState state = QuestState.Get(player);
            bool changed = false;
            foreach (KeyValuePair<string, int[]> pair in state.Active)
            {
                QuestDef q = Get(pair.Key);
                if (q == null)
                {
                    continue;
                }
                // Sampled before the loop, so the hand-in prompt appears only when this event
                // finishes the quest.
                bool wasComplete = IsComplete(player, q);
                for (int i = 0; i < q.objectives.Count && i < pair.Value.Length; i++)
                {
                    ObjectiveDef obj = q.objectives[i];
                    if (pair.Value[i] < obj.count && matches(obj))
                    {
                        pair.Value[i]++;
                        changed = true;
                        player.Message(MessageHud.MessageType.TopLeft, $"{obj.label} {pair.Value[i]}/{obj.count}");
                    }
                }
                if (!wasComplete && IsComplete(player, q))
                {
                    player.Message(MessageHud.MessageType.Center, q.title + ": " + (HandInNpc(q) == q.npc ? "return" : "go") + " to " + NpcName(HandInNpc(q)));
                }
            }
            if (changed)
            {
                state.Save(player);
            }
        }

        // Debug: brings a quest to complete without the player doing the work.
        public static void ForceProgress(Player player, QuestDef q)
        {
            QuestState state = QuestState.Get(player);
            if (!state.Active.TryGetValue(q.id, out int[] counts))
            {
                return;
            }
            for (int i = 0; i < counts.Length; i++)
            {
                counts[i] = q.objectives[i].count;
            }
            state.Save(player);
        }

        /// <summary>
        /// Falls back to trader names, then to the raw id, so a message always has a name to show.
        /// </summary>
        public static string NpcName(string npcId)
        {
            string name = Db.npcs.FirstOrDefault(n => n.id == npcId)?.name;
            if (name == null)
            {
                name = ValheimMMO.Npcs.Traders.TraderData.NameOf(npcId);
            }
            return name ?? npcId;
        }

        // A pickup that must not count toward collect objectives raises their
        // baselines by its stack.
        public static void DiscountPickup(Player player, string sharedName, int stack)
        {
            if (player == null || sharedName == null || stack <= 0 || QuestState.Loading)
            {
                return;
            }
            QuestState state = QuestState.Get(player);
            bool changed = false;
            foreach (string qid in state.Active.Keys.ToList())
            {
                QuestDef q = Get(qid);
                if (q == null || !state.Active.TryGetValue(qid, out int[] baseline))
                {
                    continue;
                }
                for (int i = 0; i < q.objectives.Count && i < baseline.Length; i++)
                {
                    if (q.objectives[i].type == "collect" && SharedItemName(q.objectives[i].target) == sharedName)
                    {
                        baseline[i] += stack;
                        changed = true;
                    }
                }
            }
            if (changed)
            {
                state.Save(player);
            }
        }

        /// <summary>
        /// Maps a prefab name to the item's shared name used for inventory counts; returns null
        /// when the object database is not ready or the prefab is unknown.
        /// </summary>
        private static string SharedItemName(string prefabName)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            return go == null ? null : go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        }

        /// <summary>
        /// Cuts the name at the "(Clone)" suffix that Unity adds to instances and trims it; a name
        /// without the suffix is returned as is.
        /// </summary>
        private static string PrefabName(GameObject go)
        {
            string n = go.name;
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return i < 0 ? n : n.Substring(0, i).Trim();
        }
    }
}
