// Stand-in for the game's location assets (the ZoneSystem's list of locations): the locations the
// plug-in looks up by name, each a blank placeholder prefab with its Location component (a
// dungeon's with its interior generator high above the entrance, a boss altar's with its
// OfferingBowl), with the biome and the number of copies the world places.
using System.Collections.Generic;
using UnityEngine;

public static class WorldLocations
{
    public enum Kind { Plain, Dungeon, Altar }

    /// <summary>How high above its entrance a dungeon's interior lies.</summary>
    public const float c_InteriorHeight = 5000f;

    public static readonly (string name, Heightmap.Biome biome, int copies, Kind kind, string inside, string key)[] Table =
    {
        ("StartTemple", Heightmap.Biome.Meadows, 1, Kind.Plain, null, null),
        ("Eikthyrnir", Heightmap.Biome.Meadows, 1, Kind.Altar, "Eikthyr", "defeated_eikthyr"),
        ("Hildir_camp", Heightmap.Biome.Meadows, 1, Kind.Plain, null, null),
        ("Crypt2", Heightmap.Biome.BlackForest, 2, Kind.Dungeon, "DG_ForestCrypt", null),
        ("Crypt3", Heightmap.Biome.BlackForest, 2, Kind.Dungeon, "DG_ForestCrypt", null),
        ("TrollCave02", Heightmap.Biome.BlackForest, 2, Kind.Dungeon, "DG_TrollCave", null),
        ("GDKing", Heightmap.Biome.BlackForest, 1, Kind.Altar, "gd_king", "defeated_gdking"),
        ("Vendor_BlackForest", Heightmap.Biome.BlackForest, 1, Kind.Plain, null, null),
        ("SunkenCrypt4", Heightmap.Biome.Swamp, 2, Kind.Dungeon, "DG_SunkenCrypt", null),
        ("Bonemass", Heightmap.Biome.Swamp, 1, Kind.Altar, "Bonemass", "defeated_bonemass"),
        ("BogWitch_Camp", Heightmap.Biome.Swamp, 1, Kind.Plain, null, null),
        ("MountainCave02", Heightmap.Biome.Mountain, 2, Kind.Dungeon, "DG_Cave", null),
        ("Dragonqueen", Heightmap.Biome.Mountain, 1, Kind.Altar, "Dragon", "defeated_dragon"),
        ("GoblinCamp2", Heightmap.Biome.Plains, 2, Kind.Plain, null, null),
        ("GoblinKing", Heightmap.Biome.Plains, 1, Kind.Altar, "GoblinKing", "defeated_goblinking"),
        ("Mistlands_DvergrTownEntrance1", Heightmap.Biome.Mistlands, 2, Kind.Dungeon, "DG_DvergrTown", null),
        ("Mistlands_DvergrBossEntrance1", Heightmap.Biome.Mistlands, 1, Kind.Altar, "SeekerQueen", "defeated_queen"),
        ("CharredFortress", Heightmap.Biome.AshLands, 1, Kind.Plain, null, null),
        ("FaderLocation", Heightmap.Biome.AshLands, 1, Kind.Altar, "Fader", "defeated_fader"),
    };

    private static GameObject _root;

    /// <summary>The location list, with a prefab for each (made once).</summary>
    public static List<ZoneSystem.ZoneLocation> Build()
    {
        var list = new List<ZoneSystem.ZoneLocation>();
        if (_root == null)
        {
            // An inactive holder: the templates never wake; the placed copies do.
            _root = new GameObject("_WorldLocations");
            _root.SetActive(false);
            Object.DontDestroyOnLoad(_root);
        }
        foreach (var entry in Table)
        {
            Transform existing = _root.transform.Find(entry.name);
            GameObject prefab = existing != null ? existing.gameObject : Make(entry.name, entry.kind, entry.inside, entry.key);
            list.Add(new ZoneSystem.ZoneLocation
            {
                m_prefabName = entry.name,
                m_prefab = new SoftReference<GameObject>(prefab),
                m_biome = entry.biome,
                m_quantity = entry.copies,
                m_unique = entry.copies == 1,
                m_iconAlways = entry.name == "StartTemple",
                m_iconPlaced = entry.kind == Kind.Altar,
                m_exteriorRadius = prefab.GetComponent<Location>().m_exteriorRadius,
                m_interiorRadius = prefab.GetComponent<Location>().m_interiorRadius,
                m_hash = entry.name.GetStableHashCode(),
            });
        }
        return list;
    }

    private static GameObject Make(string name, Kind kind, string inside, string key)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root.transform, false);
        Location location = go.AddComponent<Location>();
        location.m_exteriorRadius = kind == Kind.Plain ? 20f : 25f;
        switch (kind)
        {
            case Kind.Dungeon:
                // The interior: its generator (a networked object) high above the entrance.
                var interior = new GameObject(inside);
                interior.transform.SetParent(go.transform, false);
                interior.transform.localPosition = new Vector3(0f, c_InteriorHeight, 0f);
                interior.AddComponent<ZNetView>();
                location.m_generator = interior.AddComponent<DungeonGenerator>();
                location.m_hasInterior = true;
                location.m_interiorTransform = interior.transform;
                location.m_interiorRadius = 64f;
                break;
            case Kind.Altar:
                // The altar where the boss is called, with the boss it calls and the key its death sets.
                var altar = new GameObject("offeraltar");
                altar.transform.SetParent(go.transform, false);
                altar.transform.localPosition = new Vector3(0f, 0f, 5f);
                OfferingBowl bowl = altar.AddComponent<OfferingBowl>();
                bowl.m_bossPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(inside) : null;
                bowl.m_setGlobalKey = key;
                break;
        }
        return go;
    }
}
