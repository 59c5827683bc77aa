/*
 * Defines the root of a raid data file, which holds raid definitions, world-buff rules and
 * attunements. Each RaidDef inherits the full building layout from VaultLayout and adds entry
 * requirements, trash packs, bosses and item sets. Lists start empty, so sections that are absent
 * from the data read as empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValheimMMO.Raids
{
    public class RaidFile
    {
        public string note;
        public List<RaidDef> raids = new List<RaidDef>();
        public WorldBuffRules worldBuffs = new WorldBuffRules();
        public List<AttunementDef> attunements = new List<AttunementDef>();
    }

    public class WorldBuffRules
    {
        public List<string> statusEffects = new List<string>();
        public List<string> buffs = new List<string>();
    }

    public class RaidDef : VaultLayout
    {
        public static readonly int[] Sizes = { 10, 20, 30 };

        public string note;
        public bool enabled = true;
        public int minLevel = 55;
        public int minRaidSize;
        public int size = 20;
        public int tier = 7;
        public string requiresKey;
        public string requiresKeyName = "";
        public string attunementItem = "";
        public string attunementItemName = "";
        public string attunementQuest = "";
        public bool stripWorldBuffs = true;
        public List<PackDef> trash = new List<PackDef>();
        public List<BossDef> bosses = new List<BossDef>();
        public List<SetDef> sets = new List<SetDef>();

        /// <summary>
        /// Kept out of JSON because it only mirrors size.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int maxPlayers { get { return size; } }

        /// <summary>
        /// Returns the first boss whose id matches, or null when none matches.
        /// </summary>
        public BossDef Boss(string bossId)
        {
            return bosses.FirstOrDefault(b => b.id == bossId);
        }
    }
}
