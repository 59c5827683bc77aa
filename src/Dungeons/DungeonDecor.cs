using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimMMO.Dungeons
{
    public class DungeonChestDef
    {
        public string id, name, room, note;
        public float x, z, yaw;
        // The prefab you see, and the loot table rolled from it.
        public string prefab;
        /// <summary>
        /// A chest with no loot block still rolls these defaults.
        /// </summary>
        public ChestLootDef loot = new ChestLootDef();
        public string guard, boss;
        /// <summary>
        /// Any non-empty value counts as locked.
        /// </summary>
        public string locked;   // "" open · "inside"/"outside" which side's rule — plus the key itself below
        public string key;      // the inventory item that opens it
    }
    // A chest's loot table: coin and item pulls, rarity odds, the dungeon's signature share and any consumables.
    public class ChestLootDef
    {
        public string signatureFrom;  // the kit the signature pulls come from
        public float coins = 0.05f;   // × kit coinWeight, per pull
        public int items = 1;         // non-coin, non-consumable pulls per pull
        public float uncommon = 0.6f, rare = 0.2f;
        public float signature = 0.25f;  // per pull, the room's own
        /// <summary>
        /// Empty by default, so no consumables drop unless they are listed.
        /// </summary>
        public List<ConsumableDropDef> consumables = new List<ConsumableDropDef>();
    }
    public class ConsumableDropDef
    {
        public string prefab;
        public int min = 1, max = 1;
        /// <summary>
        /// The chance is per chest; 0.5 means about half of these chests drop it.
        /// </summary>
        public float chance = 1f; // THIS chest's roll
    }
    public class DungeonDoorDef
    {
        public string id, name, room, side;
        public string opens;  // open "inside" | "outside"
        public string note;
        /// <summary>
        /// Doors with no look given are drawn as a grate.
        /// </summary>
        public string look = "grate";
    }

    public class DungeonKeyDef { public string id, name, text; /* a key's inscription */ }
}
