using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Professions;
using ValheimMMO.UI;
using Newtonsoft.Json;
using System;
using System.Linq;
using UnityEngine;
namespace ValheimMMO.Quests
{
    /// <summary>
    /// A quest can carry a class or profession prerequisite, but it is a filter at offer time
    /// only: an accepted quest stays in the log after the player loses the class or
    /// profession. The sweep cancels such a quest, with a message, so the player knows why it
    /// left the log.
    /// </summary>
    public static class QuestPrerequisites
    {
        /// <summary>
        /// Enabled is null before Bind, and Check treats that as enabled.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;

        public static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            Enabled = Core.ServerConfig.Bind(config, "Quests", "CancelLostPrerequisites", true,
                "A quest whose class or profession you no longer have is cancelled with a message instead of staying in your log");
        }

        /// <summary>Why the quest's prerequisite no longer holds, or null while it does.</summary>
        public static string Lost(Player p, QuestDef q)
        {
            if (p == null || q == null) return null;
            if (!string.IsNullOrEmpty(q.classId))
            {
                string klass = ProgressionData.Get(p).ClassId;
                // An empty current class is not a loss. Only a different class is, compared
                // case-insensitively.
                if (!string.IsNullOrEmpty(klass) &&
                    !string.Equals(klass, q.classId, StringComparison.OrdinalIgnoreCase))
                    return "You are no longer a " +
                           (ClassRegistry.Classes.TryGetValue(q.classId, out ClassDef d) ? d.Name : q.classId);
            }
            // Comparing to false means an unknown name, which returns null, never cancels.
            if (!string.IsNullOrEmpty(q.profession) && Known(p, q.profession) == false)
                return "You no longer know " + q.profession;
            return null;
        }

        /// <summary>
        /// Whether this player knows a named profession or craft (the names QuestDef.profession
        /// accepts: gather profession names, CraftProfession names, "Fishing"); null for a name this
        /// build does not know - unknown never cancels a quest.
        /// </summary>
        public static bool? Known(Player p, string profession)
        {
            // Gather names are tried first, so a name in both enums counts as gathering.
            // Enum.TryParse also accepts numeric strings.
            if (Enum.TryParse(profession, true, out GatherProfession g)) return Gathering.Knows(p, g);
            if (Enum.TryParse(profession, true, out CraftProfession c)) return Crafting.Knows(p, c.ToString());
            if (string.Equals(profession, "Fishing", StringComparison.OrdinalIgnoreCase)) return Fishing.Knows(p);
            return null;
        }

        /// <summary>Sweeps the active quests; returns how many were cancelled.</summary>
        public static int Check(Player p)
        {
            // Nothing is cancelled while state is loading, so a half-loaded class or profession
            // cannot look lost.
            if (p == null || !(Enabled?.Value ?? true) || QuestState.Loading) return 0;
            int cancelled = 0;
            // ToList copies the keys, because Cancel abandons quests during the loop.
            foreach (string id in QuestState.Get(p).Active.Keys.ToList())
            {
                // A null q gives a null reason, so an unknown quest id is skipped, not cancelled.
                QuestDef q = QuestManager.Get(id);
                string why = Lost(p, q);
                if (why == null) continue;
                Cancel(p, q, why);
                cancelled++;
            }
            return cancelled;
        }

        public static void Cancel(Player p, QuestDef q, string why)
        {
            // p and q are dereferenced below, so both must be non-null.
            QuestManager.Abandon(p, q);
            p.Message(MessageHud.MessageType.Center, "Quest cancelled: " + q.title);
            p.Message(MessageHud.MessageType.TopLeft, why + ". The quest can be taken again once that is true.");
            UI.QuestDialog.Refresh();   // show it as no longer taken
        }
    }
}
