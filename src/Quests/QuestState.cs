using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ValheimMMO.Quests
{
    /// <summary>
    /// Persists quest progress as plain custom data on the player profile.
    ///   ValheimMMO.QuestsActive = questId=a,b,c;questId=d     (active quests + per-objective progress)
    ///   ValheimMMO.QuestsDone   = questId,questId             (completed)
    /// Progress an objective credited beyond its displayed value is kept in a second, hidden list:
    ///   ValheimMMO.QuestsCounted= questId=78
    /// "used" entries (one-time resources a quest already paid out) are a comma separated list of keys:
    ///   ValheimMMO.QuestsUsed   = questId/0/1,questId/1/0
    /// </summary>
    public class QuestState
    {
        private const string KeyActive = "ValheimMMO.QuestsActive";
        private const string KeyDone = "ValheimMMO.QuestsDone";
        private const string KeyUsed = "ValheimMMO.QuestsUsed";
        private const string KeyCounted = "ValheimMMO.QuestsCounted";

        /// <summary>
        /// Weak keys tie each state to its Player object, and every Get for the same player returns
        /// the same instance. Changes stay in memory until Save writes them to custom data.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, QuestState> Cache = new ConditionalWeakTable<Player, QuestState>();

        /// <summary>
        /// Which quest schema this character plays. Persisted as ValheimMMO.QuestFlow=old|new,
        /// written the moment the flag is known so every later load agrees.
        /// </summary>
        public bool Legacy;
        private const string KeyFlow = "ValheimMMO.QuestFlow";

        public static QuestState Get(Player player)
        {
            // Load runs only on the first Get for a player. Later edits to custom data are not
            // seen until the entry is removed, as the Load finalizer does.
            return Cache.GetValue(player, Load);
        }

        /// <summary>
        /// True only while Player.Load is reading this character's custom data. While true, a state
        /// without flow data decides the flag but does not write it; the finalizer after Load drops
        /// the cached state, and the next Get rebuilds it with the whole profile read.
        /// </summary>
        public static bool Loading { get; private set; }

        /// <summary>Brackets Player.Load so the cache of a player is rebuilt after the profile is read.</summary>
        [HarmonyLib.HarmonyPatch(typeof(Player), "Load")]
        internal static class ReloadOnLoad
        {
            [HarmonyLib.HarmonyPrefix]
            private static void Prefix() { Loading = true; }
            [HarmonyLib.HarmonyFinalizer]
            private static void Finalizer(Player __instance) { Loading = false; Cache.Remove(__instance); }
        }

        public readonly Dictionary<string, int[]> Active = new Dictionary<string, int[]>();
        public readonly HashSet<string> Done = new HashSet<string>();
        /// <summary>
        /// Progress that an objective credited beyond its displayed value, kept hidden. Only entries
        /// of active quests are saved.
        /// </summary>
        public readonly Dictionary<string, int[]> Counted = new Dictionary<string, int[]>();
        /// <summary>"used" keys: questId/objective/spot of a one-time resource already spent,
        /// so the value cannot be claimed twice.</summary>
        public readonly HashSet<string> Used = new HashSet<string>();

        public bool IsUsed(string questId, int objective, int spot)
        {
            return Used.Contains(UsedKey(questId, objective, spot));
        }

        public static string UsedKey(string questId, int objective, int spot)
        {
            return questId + "/" + objective + "/" + spot;
        }

        /// <summary>Forget every use of a quest so it can pay out again.</summary>
        public void ForgetUsed(string questId)
        {
            // The trailing slash keeps "q1" from also clearing "q10/0/0".
            Used.RemoveWhere(k => k.StartsWith(questId + "/", StringComparison.Ordinal));
        }

        /// <summary>Forget the uses of one objective and its spots.</summary>
        public void ForgetUsed(string questId, int objective)
        {
            Used.RemoveWhere(k => k.StartsWith(questId + "/" + objective + "/", StringComparison.Ordinal));
        }

        private static QuestState Load(Player player)
        {
            var s = new QuestState();

            string active;
            if (player.m_customData.TryGetValue(KeyActive, out active))
            {
                foreach (var entry in active.Split(';'))
                {
                    int eq = entry.IndexOf('=');
                    // This skips entries without '=' or with an empty id, including the single
                    // empty entry produced by splitting an empty value.
                    if (eq <= 0) continue;
                    // Unparseable numbers read as 0 instead of dropping the entry, so each
                    // objective keeps its index.
                    int[] prog = entry.Substring(eq + 1).Split(',').Select(v => int.TryParse(v, out var n) ? n : 0).ToArray();
                    s.Active[entry.Substring(0, eq)] = prog;
                }
            }

            string counted;
            if (player.m_customData.TryGetValue(KeyCounted, out counted))
                foreach (var entry in counted.Split(';'))
                {
                    int eq = entry.IndexOf('=');
                    if (eq <= 0) continue;
                    s.Counted[entry.Substring(0, eq)] = entry.Substring(eq + 1).Split(',')
                        .Select(v => int.TryParse(v, out var n) ? n : 0).ToArray();
                }

            string done;
            if (player.m_customData.TryGetValue(KeyDone, out done))
                foreach (var q in done.Split(',')) if (q.Length > 0) s.Done.Add(q);

            string used;
            if (player.m_customData.TryGetValue(KeyUsed, out used))
                foreach (var u in used.Split(',')) if (u.Length > 0) s.Used.Add(u);

            // The flow flag. Once written, every later load agrees with it.
            string flow;
            if (player.m_customData.TryGetValue(KeyFlow, out flow))
            {
                // Any stored value other than "old" reads as the new flow.
                s.Legacy = flow == "old";
            }
            else
            {
                // Backfill: any quest progress, or a level above 1, marks a character that
                // already played the legacy flow.
                string legacyLvl;
                s.Legacy = s.Done.Count > 0 || s.Active.Count > 0
                    || (player.m_customData.TryGetValue("ValheimMMO.Level", out legacyLvl)
                        && int.TryParse(legacyLvl, out var lv) && lv > 1);
                // During Player.Load the profile may not be fully read yet, so nothing is written.
                // The state is rebuilt and the flag written on the first Get after Load.
                if (!Loading) player.m_customData[KeyFlow] = s.Legacy ? "old" : "new";
            }

            return s;
        }

        public void Save(Player player)
        {
            // Quest ids and keys must not contain ';', '=', ',' or '/', or Load will split them
            // differently.
            player.m_customData[KeyActive] = string.Join(";", Active.Select(kv =>
                kv.Key + "=" + string.Join(",", kv.Value.Select(v => v.ToString()).ToArray())).ToArray());
            // Hidden progress of completed or abandoned quests is dropped here.
            player.m_customData[KeyCounted] = string.Join(";", Counted.Where(kv => Active.ContainsKey(kv.Key)).Select(kv =>
                kv.Key + "=" + string.Join(",", kv.Value.Select(v => v.ToString()).ToArray())).ToArray());
            player.m_customData[KeyDone] = string.Join(",", Done.ToArray());
            player.m_customData[KeyUsed] = string.Join(",", Used.ToArray());
            // Saving always writes the flag, which fixes the flow for every later load.
            player.m_customData[KeyFlow] = Legacy ? "old" : "new";
        }

        public void Clear(Player player)
        {
            Active.Clear();
            Counted.Clear();
            Done.Clear();
            Used.Clear();
            // Legacy is left as it was; only progress is wiped, and it is persisted at once.
            Save(player);
        }
    }
}
