/*
 * Plain data shapes for approach encounters. A database holds a note and a list of definitions.
 * Each definition names a dungeon and a biome, sets a respawn value and lists packs. Each pack has
 * an id, right and outward offsets, a radius and its members. A member gives a prefab, stars, a
 * count and a rank.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

using ValheimMMO.Core;
using ValheimMMO.Dungeons;

namespace ValheimMMO.World
{
    public class ApproachMember
    {
        public string prefab;
        public int stars;
        /// <summary>
        /// A member created without values is one creature of rank "elite".
        /// </summary>
        public int count = 1;
        public string rank = "elite";
    }
    public class ApproachPack
    {
        public string id;
        public float right;
        public float outward;
        public float radius = 5f;
        public List<ApproachMember> members = new List<ApproachMember>();
    }
    public class ApproachDef
    {
        public string dungeon;
        public string biome;
        public float respawn = 900f;
        public List<ApproachPack> packs = new List<ApproachPack>();
    }
    public class ApproachDb
    {
        public string note;
        public List<ApproachDef> approaches = new List<ApproachDef>();
    }
}
