using System.Collections.Generic;
using ValheimMMO.Quests;

namespace ValheimMMO.Professions
{
    /// <summary>
    /// A character's first primary profession is free once Sigrun's errand "Your First Trade"
    /// (quest q_tour_trade2) is done. The free learn is marked used in the character's custom
    /// data; the server refuses a save that takes the mark away again.
    /// </summary>
    public static class FreeTrade
    {
        /// <summary>The quest that earns the free trade.</summary>
        public const string QuestId = "q_tour_trade2";
        /// <summary>Set (to "used") once the free trade is spent.</summary>
        public const string KeyUsed = "ValheimMMO.FreeTrade";

        /// <summary>True when the next primary profession this character learns costs nothing.</summary>
        public static bool Available(Player p)
        {
            if (p == null || p.m_customData.ContainsKey(KeyUsed))
            {
                return false;
            }
            // An undefined quest earns nothing.
            var quest = QuestManager.Get(QuestId);
            return quest != null && QuestManager.StatusOf(p, quest) == QuestStatus.Done;
        }

        /// <summary>
        /// Called by a learn once its payment went through: when it was the free trade, mark it
        /// spent.
        /// </summary>
        public static void Settle(Player p, bool free)
        {
            if (p == null || !free)
            {
                return;
            }
            p.m_customData[KeyUsed] = "used";
            Plugin.Log.LogInfo("Professions: " + p.GetPlayerName() + " used the free trade");
        }

        /// <summary>
        /// A save check: once spent, the free trade stays spent. Null when the save is fine.
        /// </summary>
        public static string CheckSave(Dictionary<string, string> before, Dictionary<string, string> now)
        {
            if (before == null || now == null)
            {
                return null;
            }
            if (before.ContainsKey(KeyUsed) && !now.ContainsKey(KeyUsed))
            {
                return "the free trade was spent already (its mark is gone from the save)";
            }
            return null;
        }
    }
}
