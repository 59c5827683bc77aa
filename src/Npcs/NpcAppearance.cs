using System.Collections.Generic;
using UnityEngine;

namespace ValheimMMO.Npcs
{
    /// <summary>
    /// How a camp NPC looks: its kit, the model its body comes from, and what it
    /// wears in each slot.
    /// </summary>
    public class NpcAppearance
    {
        public string Kit;
        public string Biome;
        /// <summary>
        /// Only recorded here; nothing in this class reads it.
        /// </summary>
        public string ModelSource;  // where the body came from
        public int Model;
        // Item or style name per slot; a missing piece leaves its slot bare.
        public string Hair;
        public string Beard;
        public string Helmet;
        public string Chest;
        public string Legs;
        public string Cape;
        public string Utility;
        public string Right;
        public string Left;
        public string RightBack;
        public string LeftBack;
        public bool HideHelmet;
        /// <summary>
        /// The colour channels run from 0 to 1, so Vector3.one is full white.
        /// </summary>
        public Vector3 SkinColor = Vector3.one;  // skin RGB (0..1), white by default
        public Vector3 HairColor = Vector3.one;  // hair RGB (0..1), white by default
        /// <summary>
        /// Requests that resolved to nothing, "Slot: name".
        /// </summary>
        public readonly List<string> Missing = new List<string>();
    }
}
