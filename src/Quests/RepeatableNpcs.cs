using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.World;

namespace ValheimMMO.Quests
{
    /// <summary>
    /// Repeatable quests move to quest givers. A Bounty Keeper in every camp posts that
    /// camp's dailies, the Quartermaster in the capital the weekly, guild and realm quests.
    ///
    /// Off, these NPCs are hidden and the lookups return null, so the callers fall back
    /// to the old way.
    /// </summary>
    public static class RepeatableNpcs
    {
        public const string DailiesRole = "dailies";
        public const string RepeatablesRole = "repeatables";

        private static ConfigEntry<bool> _cfg;

        /// <summary>One switch for the whole slice.</summary>
        public static void Bind(ConfigFile config)
        {
            _cfg = ServerConfig.Bind(config, "Quests", "RepeatableNpcs", true,
                "Daily bounties come from a Bounty Keeper in each camp; weekly, guild and realm quests from the Quartermaster in Jarlsheim, after the character has reached it. Off: the camps' quest givers give the dailies and weeklies, and guild and realm quests need no visit (the old way; the new NPCs go after a restart)");
        }

        /// <summary>
        /// Before Bind runs, for example offline, the slice counts as on.
        /// </summary>
        public static bool Enabled { get { return _cfg == null || _cfg.Value; } }

        /// <summary>Offline tests flip it without a config file.</summary>
        public static void SetForTest(bool on)
        {
            // Before Bind this does nothing, and Enabled stays true.
            if (_cfg != null) _cfg.Value = on;
        }

        /// <summary>Whether the character may use the Quartermaster's board: after discovering
        /// the capital, or always while the switch is off.</summary>
        public static bool Unlocked(Player p)
        {
            // With the switch on, a null player is never unlocked.
            return !Enabled || (p != null && Camps.Discovered(p).Contains("capital"));
        }

        /// <summary>Whether a quest NPC is switched off: when the slice is off these
        /// roles stay out of the world; the guild steward also while the guild bank is off.</summary>
        public static bool Hidden(NpcDef def)
        {
            // Nothing is hidden while the slice is on. The guild steward is hidden only when the
            // slice and the guild bank are both off.
            return !Enabled && def != null && (def.role == DailiesRole || def.role == RepeatablesRole || (def.role == "guildsteward" && !ValheimMMO.Guilds.GuildBankServer.Enabled));
        }

        /// <summary>The camp's bounty keeper among the registry's own NPCs, or null where
        /// nobody answers: off, or a pack without one.</summary>
        public static NpcDef DailiesNpc(string camp)
        {
            if (!Enabled) return null;
            // An empty camp on either side counts as "starter", so a bounty keeper without a camp
            // serves the starter camp.
            string c = string.IsNullOrEmpty(camp) ? "starter" : camp;
            return QuestManager.Db.npcs.FirstOrDefault(n => n.role == DailiesRole
                && (string.IsNullOrEmpty(n.camp) ? "starter" : n.camp) == c);
        }

        /// <summary>The shared scope behind a group NPC, or null for anyone else: the
        /// Quartermaster carries realm quests, the guild steward guild quests.</summary>
        public static string GroupScopeOf(NpcDef def)
        {
            if (def?.role == RepeatablesRole) return "realm";
            if (def?.role == "guildsteward") return "guild";
            return null;
        }

        /// <summary>The board for the weekly, guild and realm line, always in the capital.</summary>
        public static NpcDef RepeatablesNpc()
        {
            if (!Enabled) return null;
            // Only an exact "capital" camp matches, with no starter fallback. The first match wins
            // if there are several.
            return QuestManager.Db.npcs.FirstOrDefault(n => n.role == RepeatablesRole && n.camp == "capital");
        }
    }
}
