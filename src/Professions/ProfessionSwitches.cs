/*
 * Binds the profession switches through ServerConfig.Bind and exposes them as properties. Before
 * Bind runs, each entry is null: the on/off properties then read as on, and PrimaryLimit falls
 * back to the loaded profession data.
 */
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Professions
{
    public static class ProfessionSwitches
    {
        public static BepInEx.Configuration.ConfigEntry<bool> FirstAid, Bombs, ManaDrinks, DisenchantGate;
        public static BepInEx.Configuration.ConfigEntry<int> PrimaryLimitCfg;
        /// <summary>
        /// Must run before the properties below reflect configuration.
        /// </summary>
        public static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            FirstAid = ServerConfig.Bind(config, "Professions", "FirstAidEnabled", true, "Bandages and salves can be used");
            Bombs = ServerConfig.Bind(config, "Professions", "BombsEnabled", true, "Engineering bombs can be thrown");
            ManaDrinks = ServerConfig.Bind(config, "Professions", "ManaDrinksEnabled", true, "Mana drinks (sit and drink to restore mana) can be used");
            PrimaryLimitCfg = ServerConfig.Bind(config, "Professions", "PrimaryLimit", 2,
                "How many primary professions (gathering and crafting together) a character can know. Characters that already know more keep them; set 4 for the old two gathering plus two crafting");
            DisenchantGate = ServerConfig.Bind(config, "Professions", "DisenchantNeedsSkill", true,
                "Disenchanting gear into Enchanting Dust needs the Enchanting skill of the item's zone (Meadows 0, Black Forest 75, Swamp 150, Mountains 225, plus its rarity). Off: any enchanter disenchants anything");
        }
        /// <summary>
        /// A null entry, meaning Bind has not run, counts as on.
        /// </summary>
        public static bool FirstAidOn { get { return FirstAid == null || FirstAid.Value; } }
        public static bool BombsOn { get { return Bombs == null || Bombs.Value; } }
        public static bool ManaDrinksOn { get { return ManaDrinks == null || ManaDrinks.Value; } }
        /// <summary>
        /// Uses the JSON primaryLimit, loaded on demand, when the entry is unbound, and never
        /// returns less than 1, so a configured 0 or negative value reads as 1.
        /// </summary>
        public static int PrimaryLimit { get { return Mathf.Max(1, PrimaryLimitCfg != null ? PrimaryLimitCfg.Value : ProfessionData.Ensure2() ? ProfessionData.PrimaryLimit : 2); } }
        /// <summary>
        /// Both the config switch and the file's disenchant gate must be on; turning either off
        /// disables the gate.
        /// </summary>
        public static bool DisenchantGateOn { get { return (DisenchantGate == null || DisenchantGate.Value) && ProfessionData.DisenchantGate; } }
    }
}
