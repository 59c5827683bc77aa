using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.WowHud;

namespace ValheimMMO.Classes
{
    /// <summary>Per-character learned abilities with ranks. Stored in custom data (name:rank
    /// pairs) keyed by class, so respeccing starts the new class's own list. The cache keys on
    /// the live string rather than on boolean flags, so an out-of-band change to the stored
    /// data is always noticed.</summary>
    public static class Spellbook
    {
        /// <summary>
        /// Lists are stored under this prefix plus the class id. Renaming it would leave every
        /// saved list behind.
        /// </summary>
        private const string KeyPrefix = "ValheimMMO.SpellsV2.";
        /// <summary>
        /// Keys with the old prefix are deleted when a class list is first created.
        /// </summary>
        private const string OldKeyPrefix = "ValheimMMO.Spells.";

        /// <summary>
        /// The cache holds one player's list at a time. Asking for another player re-parses.
        /// </summary>
        private static Player _cacheFor;
        private static string _cacheSaved;
        private static Dictionary<string, int> _cache;

        /// <summary>
        /// The key follows the current ClassId, so a class change makes the cache check miss.
        /// </summary>
        private static string Key(Player p) { return KeyPrefix + ProgressionData.Get(p).ClassId; }

        public static Dictionary<string, int> Ranks(Player p)
        {
            // The live string, not a boolean flag: a flag survives only if everything that
            // could change the data clears it.
            if (p == _cacheFor && _cache != null
                && p.m_customData.TryGetValue(Key(p), out var saved) && saved == _cacheSaved)
                return _cache;
            var ranks = new Dictionary<string, int>();
            var cls = ClassRegistry.Of(p);
            // With no class, an empty list is returned and nothing is saved or cached.
            if (cls == null) return ranks;
            if (!p.m_customData.TryGetValue(Key(p), out var data))
            {
                // No list for this class yet: start with the abilities unlocked at level 1,
                // and drop the retired v1 keys.
                foreach (var a in cls.Abilities)
                    if (a.UnlockLevel <= 1) ranks[a.Name] = 1;
                // The keys are copied first because removing from the dictionary while enumerating
                // its keys throws.
                foreach (var legacy in p.m_customData.Keys.Where(k => k.StartsWith(OldKeyPrefix)).ToList())
                    p.m_customData.Remove(legacy);
                // The new list is saved but not cached. The next call parses the saved string and
                // caches it then.
                Save(p, ranks);
                return ranks;
            }
            // Entries are "name:rank" pairs joined by commas, so a name containing a comma would
            // split wrongly.
            foreach (var entry in data.Split(','))
            {
                // The last colon is used, so a name containing a colon still parses. No colon, or
                // an empty name, skips the entry.
                int colon = entry.LastIndexOf(':');
                if (colon <= 0) continue;
                // Entries whose rank is not an integer are dropped. For a repeated name, the later
                // entry wins.
                if (int.TryParse(entry.Substring(colon + 1), out int rank))
                    ranks[entry.Substring(0, colon)] = rank;
            }
            // Level-1 abilities are always known, even when the saved string lacks them. This
            // fill-in is not written back.
            foreach (var a in cls.Abilities)
                if (a.UnlockLevel <= 1 && !ranks.ContainsKey(a.Name)) ranks[a.Name] = 1;
            _cacheFor = p;
            _cacheSaved = data;
            // The returned dictionary is the cached one, so callers that change it must Save. The
            // changed string then forces a re-parse.
            _cache = ranks;
            return ranks;
        }

        private static void Save(Player p, Dictionary<string, int> ranks)
        {
            // No cache write: the saved-string comparison above notices the change
            p.m_customData[Key(p)] = string.Join(",", ranks.Select(kv => kv.Key + ":" + kv.Value).ToArray());
        }

        /// <summary>Current rank of an ability (0 = unknown).</summary>
        public static int Rank(Player p, AbilityDef a)
        {
            if (p == null || !Ranks(p).TryGetValue(a.Name, out int r)) return 0;
            // Stored ranks above MaxRank read as MaxRank.
            return Math.Min(r, a.MaxRank);
        }

        public static bool Knows(Player p, AbilityDef a) => Rank(p, a) > 0;

        /// <summary>
        /// rank must be at least 1. Rank 0 would index before the first rank level.
        /// </summary>
        public static int TrainCost(AbilityDef a, int rank) => Progression.Leveling.TrainCost(a.RankLevels[Math.Min(rank, a.MaxRank) - 1]);

        public static ConfigEntry<int> MeadowsTrainerCap;

        /// <summary>Binds how far the Meadows Camp's trainers teach; higher abilities and ranks
        /// are trained in Jarlsheim, the capital.</summary>
        public static void Bind(ConfigFile config)
        {
            MeadowsTrainerCap = ServerConfig.Bind(config, "Classes", "MeadowsTrainerCap", 10,
                "The Meadows Camp's class trainers teach abilities and ranks up to this level; higher ones are trained in Jarlsheim, the capital "
                    + "(what a character already knows stays)");
        }

        /// <summary>
        /// Before Bind has run, the cap is 10, the same as the config default.
        /// </summary>
        public static int TrainerCap => MeadowsTrainerCap == null ? 10 : MeadowsTrainerCap.Value;

        /// <summary>What a trainer teaches: the Meadows Camp's, and one with no camp set, are
        /// capped; any other trainer, and a learn with no trainer, is not.</summary>
        public static int TeachesUpTo(Quests.NpcDef trainer) =>
            trainer == null || (!string.IsNullOrEmpty(trainer.camp) && trainer.camp != "starter")
                ? int.MaxValue
                : TrainerCap;

        /// <summary>The capital trainer of a class, for routing a character who asked a
        /// starter-camp trainer for an ability above the cap.</summary>
        public static Quests.NpcDef CapitalTrainer(string classId) =>
            Quests.QuestManager.Db?.npcs.FirstOrDefault(
                n => n.role == "classtrainer" && n.classId == classId && n.camp == "capital");

        /// <summary>Where a withheld ability is trained, by the class's own trainer's name.</summary>
        public static string CapitalHint(string classId)
        {
            var t = CapitalTrainer(classId);
            return t == null ? "Train this in Jarlsheim" : "Train this in Jarlsheim, with " + t.name;
        }

        /// <summary>Learns (or ranks up) an ability from a trainer; false on no funds, unmet
        /// level, or too high a cap — with the reason. The trainer is whoever is speaking and
        /// may be null for a learn with no speaker.</summary>
        public static bool Train(Player p, AbilityDef a, out string message, Quests.NpcDef trainer = null)
        {
            int rank = Rank(p, a) + 1;
            if (rank > a.MaxRank) { message = "You already know every rank of " + a.Name; return false; }
            int need = a.RankLevels[rank - 1];
            // TeachesUpTo returns int.MaxValue for a null trainer, so this branch only runs when
            // trainer is set.
            if (need > TeachesUpTo(trainer)) { message = CapitalHint(trainer.classId); return false; }
            // Gold is only spent after the rank, cap and level checks have passed.
            int level = ProgressionData.Get(p).Level;
            if (level < need) { message = $"Requires level {need}"; return false; }
            int cost = TrainCost(a, rank);
            if (cost > 0 && !Currency.Gold.TrySpend(p, cost))
            { message = "Training costs " + Currency.Economy.Format(cost, false); return false; }
            // Every trainer spend is counted for the economy telemetry.
            Currency.EconomyTelemetry.Count("trainer", cost);
            var ranks = Ranks(p);
            ranks[a.Name] = rank;
            Save(p, ranks);
            // A first rank puts the ability on the action bar.
            if (rank == 1) ActionBar.Place(p, a.Name);
            message = rank == 1 ? "You learned " + a.Name : $"You learned {a.Name} (Rank {rank})";
            return true;
        }

        /// <summary>Passives are not ranked abilities — they never take a slot and never grow —
        /// so they are known-or-not, in the same per-character, per-class list as everything
        /// else.</summary>
        public static bool HasPassive(Player p, string name) => p != null && Ranks(p).ContainsKey(name);

        /// <summary>A passive from a trainer, at its unlock level and for its cost; false with
        /// the reason. Same speaker rules as Train.</summary>
        public static bool TrainPassive(Player p, string name, int level, int cost, out string message,
            Quests.NpcDef trainer = null)
        {
            if (HasPassive(p, name)) { message = "You already know " + name; return false; }
            // As in Train, trainer is non-null whenever this branch is taken.
            if (level > TeachesUpTo(trainer)) { message = CapitalHint(trainer.classId); return false; }
            if (ProgressionData.Get(p).Level < level) { message = $"Requires level {level}"; return false; }
            if (cost > 0 && !Currency.Gold.TrySpend(p, cost))
            { message = "Training costs " + Currency.Economy.Format(cost, false); return false; }
            Currency.EconomyTelemetry.Count("trainer", cost);
            var ranks = Ranks(p);
            ranks[name] = 1;
            Save(p, ranks);
            message = "You learned " + name;
            return true;
        }

        /// <summary>Marks a passive as known or not, in the same per-character storage the
        /// class ranks use, no trainer and no fee.</summary>
        public static void SetPassive(Player p, string name, bool known)
        {
            var ranks = Ranks(p);
            if (known) ranks[name] = 1; else ranks.Remove(name);
            Save(p, ranks);
        }

        /// <summary>Testing only: sets a rank directly, cost-free; zero or less forgets the
        /// ability.</summary>
        public static void TestSetRank(Player p, AbilityDef a, int rank)
        {
            // Working on a copy leaves the cached dictionary untouched. Save's new string makes
            // the next read re-parse.
            var ranks = new Dictionary<string, int>(Ranks(p));
            if (rank <= 0) ranks.Remove(a.Name);
            else ranks[a.Name] = rank;
            Save(p, ranks);
        }

        /// <summary>Respec drops the old class's list; the new class learns its own each level.</summary>
        public static void ResetForClass(Player p) { p.m_customData.Remove(Key(p)); }

        /// <summary>Brings the current class's list up to every rank the level allows,
        /// bypassing cost.</summary>
        public static void LearnAllForLevel(Player p)
        {
            var cls = ClassRegistry.Of(p);
            if (cls == null) return;
            int level = ProgressionData.Get(p).Level;
            var ranks = Ranks(p);
            foreach (var a in cls.Abilities)
            {
                // For example, rank levels {1, 10, 20} at level 15 grant 2 ranks.
                int granted = a.RankLevels.Count(l => l <= level);
                if (granted == 0) continue;
                // A newly learned ability is placed on the action bar.
                bool first = !ranks.ContainsKey(a.Name);
                // This overwrites the stored rank, so a higher stored rank is brought down to what
                // the level grants.
                ranks[a.Name] = granted;
                if (first) ActionBar.Place(p, a.Name);
            }
            Save(p, ranks);
        }

        /// <summary>How many things a character's trainers could teach right now at the
        /// character's level: the class's abilities not yet at their earned rank, plus Dual
        /// Wield where the class teaches it. Zero when caught up.</summary>
        public static int Trainable(Player p)
        {
            var cls = ClassRegistry.Of(p);
            if (cls == null) return 0;
            int level = ProgressionData.Get(p).Level;
            int passives = DualWield.Teaches(cls.Id) && !HasPassive(p, "Dual Wield") && level >= 10
                ? 1 : 0;
            // Rank below MaxRank keeps the index in range, and that index is the level needed for
            // the next rank. For example, rank 1 of {1, 10} looks at 10.
            return passives + cls.Abilities.Count(a =>
                Rank(p, a) < a.MaxRank && a.RankLevels[Rank(p, a)] <= level);
        }

        /// <summary>The level the ability's next rank can be trained at (0 when it is at its
        /// last rank).</summary>
        public static int TrainableLevel(Player p, AbilityDef a)
        {
            int rank = Rank(p, a);
            return rank < a.MaxRank ? a.RankLevels[rank] : 0;
        }

        /// <summary>Sets a character's class and clears everything that belonged to the old one.</summary>
        public static void ChooseClass(Player player, string id)
        {
            if (player == null) return;
            var data = ProgressionData.Get(player);
            // A null id is stored as an empty class id.
            data.ClassId = id ?? "";
            // The class is saved first. The old class's list stays in custom data under its own
            // key.
            data.Save(player);
            AbilityRunner.ResetCooldowns();
            ClassResource.Reset();
            MasteryTrees.Invalidate();
            Buffs.Clear();
            // The matching effects are copied to a list before removal, so the collection is not
            // changed while it is being enumerated.
            foreach (var se in player.GetSEMan().GetStatusEffects().Where(se => se.name.StartsWith("ValheimMMO_")).ToList())
                player.GetSEMan().RemoveStatusEffect(se.NameHash(), true);
            var cls = ClassRegistry.Get(id);
            player.Message(MessageHud.MessageType.Center, cls != null ? "You are now a " + cls.Name : "Class cleared");
        }
    }
}
