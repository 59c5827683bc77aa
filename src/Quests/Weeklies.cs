using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using ValheimMMO.Core;
using ValheimMMO.WorldEvents;
using ValheimMMO.World;
using ValheimMMO.Dungeons;
using ValheimMMO.Raids;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using UnityEngine;
using Zone = ValheimMMO.World.Zones.Zone;

namespace ValheimMMO.Quests
{
    // Weekly camp quests: three a camp, next to the daily bounties, running Monday to Monday.
    // They reuse the bounty pools. Quests are regenerated from the week number and are never
    // stored: accepted weeklies persist in QuestState under ids that carry their week, so
    // last week's unfinished ones are pruned on their own.
    public static class Weeklies
    {
        // The day that starts the week holding the given day, or 0 for an invalid day.
        public static int WeekOf(int day)
        {
            if (!Bounties.ValidDay(day)) return 0;
            // Monday-based so the week shown and the reset time agree (DayOfWeek is Sunday-based).
            int dow = ((int)Bounties.DateOf(day).DayOfWeek + 6) % 7;
            // Example: a Wednesday gives dow (3 + 6) % 7 = 2, so two days back to Monday. A Sunday
            // gives (0 + 6) % 7 = 6, so six days back.
            return Bounties.AddDays(day, -dow);
        }
        public static int ThisWeek { get { return WeekOf(Bounties.Today); } }
        public static int LastWeek { get { return Bounties.AddDays(ThisWeek, -7); } }

        // Resets at Bounties.ResetHour UTC on the next Monday.
        public static TimeSpan UntilReset
        {
            get
            {
                // The reset falls seven days after this week's Monday, at ResetHour UTC.
                var left = Bounties.DateOf(ThisWeek).AddDays(7).AddHours(Bounties.ResetHour) - DateTime.UtcNow;
                // Floored at zero for when the clock has passed the reset but Today has not moved
                // to the new week yet.
                return left < TimeSpan.Zero ? TimeSpan.Zero : left;
            }
        }
        public static string ResetText()
        {
            var left = UntilReset;
            if (left.Days > 0) return string.Format("Resets in {0} d {1} h", left.Days, left.Hours);
            if (left.Hours > 0) return string.Format("Resets in {0} h {1} min", left.Hours, left.Minutes);
            // Under a minute still reads "1 min" rather than "0 min".
            return string.Format("Resets in {0} min", Math.Max(1, left.Minutes));
        }

        public const string Prefix = "weekly_";
        public const int PerCamp = 3;
        public const string CreditRpc = "ValheimMMO_WeeklyCredit";
        public const float CollectionChance = 0.2f;
        public const float GoldQuests = 4f;
        public const float XpLevels = 0.8f;
        public const int Reputation = 250;

        public static int Credited;

        // weekly_{camp}_{week}_{slot}
        public static string Id(string camp, int week, int slot)
        {
            return Prefix + camp + "_" + week.ToString(CultureInfo.InvariantCulture) + "_"
                 + slot.ToString(CultureInfo.InvariantCulture);
        }
        public static bool IsWeekly(string id) { return id != null && id.StartsWith(Prefix, StringComparison.Ordinal); }

        // The camp key may itself carry underscores, so the week and slot are split off the end.
        public static bool Parse(string id, out string camp, out int week, out int slot)
        {
            camp = null; week = slot = 0;
            if (!IsWeekly(id)) return false;
            int cut = id.LastIndexOf('_');
            // The search for the second underscore stays right of the prefix. If the id has only
            // one underscore after the prefix, gut is -1 and the id is rejected.
            int gut = cut > Prefix.Length ? id.LastIndexOf('_', cut - 1) : -1;
            // gut must be at least Prefix.Length + 1, so the camp key has at least one character.
            // Example: "weekly_a_b_20000_1" gives camp "a_b", week "20000" and slot "1".
            if (gut < Prefix.Length + 1) return false;
            camp = id.Substring(Prefix.Length, gut - Prefix.Length);
            // NumberStyles.None rejects signs, spaces and separators. The week must also be a week
            // start, so an id naming a mid-week day does not parse.
            if (!int.TryParse(id.Substring(gut + 1, cut - gut - 1), NumberStyles.None, CultureInfo.InvariantCulture, out week)
                || WeekOf(week) != week
                || id.Substring(gut + 1, cut - gut - 1) != week.ToString(CultureInfo.InvariantCulture)) return false;
            // Canonical digits only, so a forged id cannot wear several names per quest.
            return int.TryParse(id.Substring(cut + 1), NumberStyles.None, CultureInfo.InvariantCulture, out slot)
                && slot >= 0 && slot < PerCamp
                && id.Substring(cut + 1) == slot.ToString(CultureInfo.InvariantCulture);
        }

        // The week a weekly id belongs to, or 0 for dailies and junk.
        public static int WeekOfId(string id)
        {
            int week, slot; string camp;
            return Parse(id, out camp, out week, out slot) ? week : 0;
        }

        // The week's three quests, generated deterministically from the camp and the week so
        // server and every client agree without storing them, cached per pair.
        private static readonly Dictionary<string, List<QuestDef>> Sets = new Dictionary<string, List<QuestDef>>();
        /// <summary>
        /// The returned list is the cached instance and is shared by every caller, so it must not
        /// be modified.
        /// </summary>
        public static List<QuestDef> Set(string camp, int week)
        {
            string key = camp + "/" + week;
            List<QuestDef> q;
            if (Sets.TryGetValue(key, out q)) return q;
            // Once more than 64 pairs are cached, the whole cache is dropped rather than trimmed.
            // Lists already handed out stay usable.
            if (Sets.Count > 64) Sets.Clear();
            var pool = Bounties.Pool(camp);
            // An unknown camp or a day that is not a week start is cached as an empty list too, so
            // repeated lookups stay cheap.
            q = pool != null && week != 0 && WeekOf(week) == week ? Generate(pool, week) : new List<QuestDef>();
            Sets[key] = q;
            return q;
        }

        // Config, bound through ServerConfig.
        private static ConfigEntry<bool> _enabledCfg;

        public static void Bind(ConfigFile config)
        {
            _enabledCfg = ServerConfig.Bind(config, "Bounties", "WeeklyEnabled", true,
                "Camps offer weekly quests next to the daily bounties; off: no weekly quests are offered or can be handed in (needs Bounties Enabled too)");
        }
        // Off while Bounties is off too.
        public static bool Enabled { get { return Bounties.Enabled && (_enabledCfg == null || _enabledCfg.Value); } }

        // This week's camp quests if weeklies are on and the camp is open; otherwise an empty list.
        public static List<QuestDef> ForCamp(string camp)
        {
            if (!Enabled || !Bounties.IsOpen(camp)) return new List<QuestDef>();
            return Set(camp, ThisWeek);
        }

        // The quest-giver a camp hands its board to: the repeatable NPC if there is one,
        // otherwise the pool's own NPC.
        public static string GiverOf(BountyPool pool)
        {
            if (pool != null)
            {
                // When a repeatable NPC exists, every camp hands its board to that one NPC. ForNpc
                // then returns the quests of all camps together.
                var repeatableId = RepeatableNpcs.RepeatablesNpc()?.id;
                if (repeatableId != null) return repeatableId;
                return Bounties.LegacyNpcOf(pool);
            }
            return null;
        }

        // The week's quests of every camp whose board the given NPC hands out.
        public static IEnumerable<QuestDef> ForNpc(string npcId)
        {
            foreach (var pool in Bounties.Data.pools)
            {
                // Pools whose giver is null never match a real npc id.
                if (GiverOf(pool) != npcId) continue;
                foreach (var q in ForCamp(pool.camp)) yield return q;
            }
        }

        // A weekly id back to its quest, or null for an older week's or a closed camp's, so
        // expired accepted quests lapse quietly.
        public static QuestDef Get(string id)
        {
            string camp;
            int week, slot;
            if (!Enabled || !Parse(id, out camp, out week, out slot)) return null;
            // Last week's ids still resolve across the reset.
            if (week != ThisWeek && week != LastWeek) return null;
            if (!Bounties.IsOpen(camp)) return null;
            var set = Set(camp, week);
            return slot < set.Count ? set[slot] : null;
        }

        // A candidate quest for a camp's weekly board.
        private class Option
        {
            public string Kind, Target, Label, Title, Text;
            public int Count, Level;
            public float Weight = 1f;
            public float Reward = 1f;
        }

        // Boss progression keys and display names, indexed by zone tier.
        private static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
        private static readonly string[] BossNames = { "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "The Queen", "Fader" };

        /// <summary>
        /// The draw in Generate depends on both the content and the order of this list. Every
        /// machine must build the same list in the same order to get the same quests.
        /// </summary>
        private static List<Option> Options(BountyPool pool, Zone zone)
        {
            var opts = new List<Option>();
            // Integer midpoint: a zone of 10 to 15 gives 12.
            int mid = (zone.Min + zone.Max) / 2;

            // Each dungeon in the zone, cleared twice.
            foreach (var d in DungeonData.Enabled.Where(d => d.Zone == zone))
                opts.Add(new Option {
                    Kind = "dungeon", Target = d.id, Count = 2, Level = d.level,
                    Label = "Clear " + d.name,
                    Title = "The " + Short(d.name) + " Delve",
                    Text = "Clear " + d.name + " to its last boss twice this week, with any party. The camp pays well for every howe made safe.",
                });

            // The tier's boss.
            string key = BossKeyOf(zone.Tier);
            if (key != null)
                opts.Add(new Option {
                    Kind = "boss", Target = key, Count = 1, Level = Math.Min(zone.Max, mid + 2),
                    Label = "Defeat " + BossNameOf(zone.Tier),
                    Title = "Bring Down " + BossNameOf(zone.Tier),
                    Text = "Summon and defeat " + BossNameOf(zone.Tier) + " this week. Every hunter who fights it counts, even those who have beaten it before.",
                });

            // World events in the zone, targeted by the zone name.
            if (WorldEventDefs.Data.events.Any(e => WorldEventDefs.ZoneOf(e.zone) == zone))
                opts.Add(new Option {
                    Kind = "worldevent", Target = zone.Name, Count = 2, Level = mid,
                    Label = "World events in the " + zone.Name,
                    Title = "Hold the Line",
                    Text = "Take part in {n} world events in the " + zone.Name + " this week: assaults on the camps, rifts in the wilds.",
                });

            // The zone's world boss.
            var wb = WorldEventDefs.Data.bosses.FirstOrDefault(b => WorldEventDefs.ZoneOf(b.zone) == zone);
            if (wb != null)
                opts.Add(new Option {
                    Kind = "worldboss", Target = zone.Name, Count = 1, Level = Math.Max(mid, wb.level),
                    Label = "Defeat " + wb.name,
                    Title = "The Hunt for " + wb.name,
                    Text = wb.name + " wakes in the " + zone.Name + " now and then. Be there when it falls this week.",
                });

            // Raids of the zone's tier.
            foreach (var r in RaidDefs.All.Where(r => r.tier == zone.Tier))
                opts.Add(new Option {
                    Kind = "raid", Target = r.id, Count = 2,
                    Level = Math.Max(r.minLevel, mid),
                    Label = "Bosses of " + r.name,
                    Title = "Into " + r.name,
                    Text = "Defeat {n} bosses of " + r.name + " with your raid this week.",
                    Weight = 1.5f,
                });

            // Kill quests from the pool's entries, with large counts and a low weight.
            foreach (var e in Bounties.Usable(pool, "kill"))
                opts.Add(new Option {
                    Kind = "kill", Target = e.target,
                    Count = Math.Max(10, Math.Max(e.min, e.max) * 4), Level = e.level > 0 ? e.level : mid,
                    Label = e.label ?? e.target,
                    Title = "The Great Hunt",
                    Text = "A week-long hunt: {n} of them, and the camp pays for the lot.",
                    Weight = 0.35f, Reward = 0.7f,
                });

            return opts;
        }

        /// <summary>The labels of every line a camp's weekly board draws from (none without a zone).</summary>
        public static string[] Lines(BountyPool pool)
        {
            var zone = Zones.ForCamp(pool.camp);
            return zone == null ? new string[0] : Options(pool, zone).Select(o => o.Label).ToArray();
        }

        // Three picks per camp: a weighted draw per slot, preferring kinds not yet taken.
        private static List<QuestDef> Generate(BountyPool pool, int week)
        {
            var quests = new List<QuestDef>();
            var zone = Zones.ForCamp(pool.camp);
            string npc = GiverOf(pool);
            if (zone == null || npc == null) return quests;
            var opts = Options(pool, zone);
            // The seed uses only the camp and the week, formatted with the invariant culture, so
            // every machine hashes the same string.
            var rng = new Bounties.Rng(Bounties.Hash("weekly/" + pool.camp + "/" + week.ToString(CultureInfo.InvariantCulture)));
            var usedKinds = new HashSet<string>();
            for (int slot = 0; slot < PerCamp && opts.Count > 0; slot++)
            {
                // An unseen kind while any remains; once every kind is taken, all are eligible again.
                var unseen = opts.Where(o => !usedKinds.Contains(o.Kind)).ToList();
                // A zone can offer several dungeons or raids, so a kind can have many options.
                // This keeps one kind from filling the board while others are left.
                var pick = unseen.Count > 0 ? unseen : opts;
                float total = pick.Sum(o => o.Weight);
                // The roll scales to [0, total). Example: with weights 1, 1.5 and 0.35 (total
                // 2.85), a roll of 0.5 picks the first and 2.6 picks the third.
                float roll = rng.Range(0, 9999) / 10000f * total;
                // This default covers float rounding that leaves the roll non-negative after the
                // loop.
                Option chosen = pick[pick.Count - 1];
                foreach (var o in pick) { roll -= o.Weight; if (roll < 0) { chosen = o; break; } }
                opts.Remove(chosen); usedKinds.Add(chosen.Kind);

                // Each slot always takes exactly two draws from the rng, picked or not. Adding,
                // removing or reordering draws changes every later slot. A threshold of 2000 gives
                // about a 20% chance.
                bool collection = rng.Range(0, 9999) < (int)(CollectionChance * 10000);
                quests.Add(Build(pool, zone, npc, week, slot, chosen, collection));
            }
            return quests;
        }

        /// <summary>
        /// Turns a picked option into a quest definition. The level and minLevel are held within 1
        /// to 60.
        /// </summary>
        private static QuestDef Build(BountyPool pool, Zone zone, string npc, int week, int slot, Option o, bool collection)
        {
            int level = Mathf.Clamp(o.Level, 1, 60);
            // The entry level is four below the quest level, but not below the zone's minimum.
            // Example: zone minimum 10 and level 12 give 10.
            int min = Mathf.Clamp(level - 4, zone.Min, Math.Max(zone.Min, level));
            if (o.Kind == "dungeon") min = Math.Max(1, DungeonData.Get(o.Target)?.minLevel ?? min);
            if (o.Kind == "raid") min = RaidDefs.Get(o.Target)?.minLevel ?? min;
            // Raid minimum levels are not bounded before this point, so they are clamped here as
            // well.
            min = Mathf.Clamp(min, 1, 60);
            var q = new QuestDef {
                id = Id(pool.camp, week, slot), npc = npc,
                title = o.Title,
                text = o.Text.Replace("{n}", o.Count.ToString(CultureInfo.InvariantCulture)),
                completeText = "Good work this week. The camp won't forget it.",
                minLevel = min,
                level = level,
                rewardXp = Math.Max(1, (int)Math.Round(XpSystem.XpToNextRaw(Mathf.Clamp(level, 3, 59)) * XpLevels * o.Reward)),
                rewardGold = (int)Math.Round(Economy.QuestReward(level) * GoldQuests * o.Reward),
                reputation = (int)(Reputation * o.Reward),
                repFaction = pool.camp,
                requires = Bounties.Requires(pool),
                legacyRequires = Bounties.LegacyRequires(pool),
                objectives = new List<ObjectiveDef> { new ObjectiveDef { type = o.Kind, target = o.Target, count = o.Count, label = o.Label } },
            };
            if (collection)
                q.rewardGear.Add(new GearReward { tier = zone.Tier, rarity = LootRoller.BestForLevel(level).ToString(), uncollected = true });
            return q;
        }

        // "The Sleeping Howe" becomes "Sleeping Howe".
        private static string Short(string name)
        {
            return name.StartsWith("The ", StringComparison.Ordinal) ? name.Substring(4) : name;
        }

        // Tier to its boss key and display name.
        private static string BossKeyOf(int tier) { return tier >= 0 && tier < BossKeys.Length ? BossKeys[tier] : null; }
        private static string BossNameOf(int tier) { return tier >= 0 && tier < BossNames.Length ? BossNames[tier] : ""; }

        // ----- weekly credit -----

        // Credit a weekly objective to a peer: directly when it is this peer, else by routed rpc.
        public static void Credit(long peer, string kind, string target)
        {
            // Credited counts only calls that pass this guard, whether delivered directly or
            // routed.
            if (peer == 0 || ZRoutedRpc.instance == null || string.IsNullOrEmpty(kind) || string.IsNullOrEmpty(target)) return;
            Credited++;
            // The local peer is credited in-process instead of through the routed rpc.
            if (ZNet.instance != null && peer == ZDOMan.GetSessionID())
            {
                RPC_Credit(peer, kind, target);
            }
            else ZRoutedRpc.instance.InvokeRoutedRPC(peer, CreditRpc, kind, target);
        }
        private static void RPC_Credit(long sender, string kind, string target)
        {
            var server = ZNet.instance?.GetServerPeer();
            // On a client, credit is accepted only from the server peer, and on a server only from
            // itself. A game with no ZNet accepts it from any sender.
            if (ZNet.instance != null && !ZNet.instance.IsServer() && (server == null || sender != server.m_uid)) return;
            if (ZNet.instance != null && ZNet.instance.IsServer() && sender != ZDOMan.GetSessionID()) return;
            var local = Player.m_localPlayer;
            if (local != null) QuestManager.OnWeeklyCredit(local, kind, target);
        }

        // ----- reset notification -----

        private static ZRoutedRpc _registeredOn;
        private static int _seenWeek;
        private static float _nextPrune;

        // Every two seconds: register the client rpc, announce the new board when the week
        // turns, drop expired weeklies.
        public static void ClientTick()
        {
            // Leaving the world clears the seen week, so rejoining does not announce a board the
            // player already saw.
            if (ZNet.instance == null) _seenWeek = 0;
            // Each new ZRoutedRpc instance, one per session, needs the credit handler registered
            // again.
            if (ZRoutedRpc.instance != null && _registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string>(CreditRpc, RPC_Credit);
            }
            var local = Player.m_localPlayer;
            if (local == null || QuestState.Loading || Time.time < _nextPrune) return;
            // Runs at most once every two seconds.
            _nextPrune = Time.time + 2f;
            // A client of a server waits until the server's day is known, unless a test day is set.
            if (ZNet.instance != null && !ZNet.instance.IsServer()
                && Bounties.ServerDay == 0 && Bounties.TestDay == 0) return;
            int week = ThisWeek;
            // The first week seen after joining is only recorded. The announcement fires only when
            // the week changes while the player is in the game.
            if (_seenWeek != 0 && _seenWeek != week && Enabled)
                local.Message(MessageHud.MessageType.TopLeft, "New weekly quests are posted at the camps.");
            _seenWeek = week;
            Prune(local, week);
        }

        // Drops accepted weeklies of other weeks and completed ones older than last week;
        // returns how many were removed.
        public static int Prune(Player p, int week)
        {
            var st = QuestState.Get(p);
            int last = Bounties.AddDays(week, -7);
            // Accepted weeklies of any other week are dropped, including last week's, even though
            // Get still resolves them. Malformed weekly ids give week 0 and are dropped too.
            var actives = st.Active.Keys.Where(id => IsWeekly(id) && WeekOfId(id) != week).ToList();
            // Completions of this week and last week are kept. Anything older is removed.
            var dones = st.Done.Where(id => IsWeekly(id) && WeekOfId(id) != week && WeekOfId(id) != last).ToList();
            // Nothing is saved when nothing changed.
            if (actives.Count == 0 && dones.Count == 0) return 0;
            foreach (var id in actives) st.Active.Remove(id);
            foreach (var id in dones) st.Done.Remove(id);
            st.Save(p);
            if (actives.Count > 0)
                p.Message(MessageHud.MessageType.Center,
                    actives.Count == 1 ? "A weekly quest expired" : string.Format("{0} weekly quests expired", actives.Count));
            return actives.Count + dones.Count;
        }
    }
}
