/*
 * Plain data for one city: tier, name, biome and string fields; Aplicar reads its tier, name and
 * NPC prefab names.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Cities
{
    internal sealed class CityDef
    {
        public int Tier;
        public string Name;
        public Heightmap.Biome Biome;
        public string MerchantPrefab;
        public string QuestPrefab;
        public string Station;
        public string Fire;
        public string Banner;
    }
}
