// Stand-in for the game's location assets (the ZoneSystem's list of locations, the dungeons' room
// prefabs and the networked prefabs that go with them): the locations the plug-in looks up by name,
// each a blank placeholder prefab with its Location component (a dungeon's with its entrance door and
// its interior generator high above the entrance, a boss altar's with its OfferingBowl and offering, a
// trader's camp with its trader), with the biome and the number of copies the world places; the rooms
// of each dungeon's theme, with the creatures they hold; and the LocationProxy and generator prefabs.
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

    /// <summary>What each altar's bowl takes to call its boss, and how many.</summary>
    public static readonly (string altar, string item, int count)[] Offerings =
    {
        ("Eikthyrnir", "TrophyDeer", 2), ("GDKing", "AncientSeed", 3), ("Bonemass", "WitheredBone", 10),
        ("Dragonqueen", "DragonEgg", 3), ("GoblinKing", "GoblinTotem", 5),
    };

    /// <summary>The traders who keep a camp of their own.</summary>
    public static readonly (string location, string trader)[] Residents =
    {
        ("Vendor_BlackForest", "Haldor"), ("Hildir_camp", "Hildir"),
    };

    /// <summary>Each dungeon interior: the theme of its rooms and the creature its chambers hold.</summary>
    public static readonly (string generator, Room.Theme theme, string creature)[] Interiors =
    {
        ("DG_ForestCrypt", Room.Theme.ForestCrypt, "Skeleton"), ("DG_SunkenCrypt", Room.Theme.SunkenCrypt, "Draugr"),
        ("DG_Cave", Room.Theme.Cave, "Fenring_Cultist"), ("DG_TrollCave", Room.Theme.Cave, "Fenring_Cultist"),
        ("DG_DvergrTown", Room.Theme.DvergerTown, "Ghost"),
    };

    /// <summary>A theme's rooms: the entrance, then the chambers the generator draws from (name, size, end cap, creatures).</summary>
    private static readonly (string name, Vector3Int size, bool entrance, bool endCap, int creatures)[] RoomKinds =
    {
        ("entrance", new Vector3Int(8, 4, 8), true, false, 0), ("hall", new Vector3Int(12, 6, 12), false, false, 2),
        ("chamber", new Vector3Int(10, 4, 10), false, false, 1), ("endcap", new Vector3Int(6, 4, 6), false, true, 0),
    };

    private static GameObject _root;
    private static readonly List<GameObject> _networked = new List<GameObject>();
    private static readonly List<DungeonDB.RoomData> _rooms = new List<DungeonDB.RoomData>();

    /// <summary>An inactive holder: the templates (and copies being laid out) never wake there.</summary>
    private static Transform Holder()
    {
        if (_root == null)
        {
            _root = new GameObject("_WorldLocations");
            _root.SetActive(false);
            Object.DontDestroyOnLoad(_root);
        }
        return _root.transform;
    }

    /// <summary>The networked prefabs of the locations (ZNetScene's): the location proxy and the interior generators.</summary>
    public static List<GameObject> Networked()
    {
        if (_networked.Count > 0) return _networked;
        var proxy = new GameObject("LocationProxy");
        proxy.transform.SetParent(Holder(), false);
        proxy.AddComponent<ZNetView>().m_persistent = true;
        proxy.AddComponent<LocationProxy>();
        _networked.Add(proxy);
        foreach (var interior in Interiors)
        {
            var go = new GameObject(interior.generator);
            go.transform.SetParent(Holder(), false);
            go.AddComponent<ZNetView>().m_persistent = true;
            go.AddComponent<DungeonGenerator>().m_themes = interior.theme;
            _networked.Add(go);
        }
        return _networked;
    }

    /// <summary>The dungeons' rooms (DungeonDB's), each theme's made once: the chambers hold their creatures.</summary>
    public static List<DungeonDB.RoomData> Rooms()
    {
        if (_rooms.Count > 0) return _rooms;
        var themes = new Dictionary<Room.Theme, string>();
        foreach (var interior in Interiors) themes[interior.theme] = interior.creature;
        foreach (var theme in themes)
            foreach (var kind in RoomKinds)
            {
                var go = new GameObject(theme.Key + "_" + kind.name);
                go.transform.SetParent(Holder(), false);
                Room room = go.AddComponent<Room>();
                room.m_theme = theme.Key;
                room.m_size = kind.size;
                room.m_entrance = kind.entrance;
                room.m_endCap = kind.endCap;
                GameObject creature = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(theme.Value) : null;
                for (int i = 0; creature != null && i < kind.creatures; i++)
                    Child(creature, go.transform, new Vector3(i * 3f - 1.5f, 0f, 2f));
                _rooms.Add(new DungeonDB.RoomData
                {
                    m_prefab = new SoftReference<GameObject>(go), m_theme = theme.Key, m_entrance = kind.entrance,
                    m_endCap = kind.endCap, Hash = go.name.GetStableHashCode(),
                });
            }
        return _rooms;
    }

    /// <summary>The location list, with a prefab for each (made once).</summary>
    public static List<ZoneSystem.ZoneLocation> Build()
    {
        var list = new List<ZoneSystem.ZoneLocation>();
        foreach (var entry in Table)
        {
            Transform existing = Holder().Find(entry.name);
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

    /// <summary>
    /// Lays out a copy of a template at a spot, under a parent. Its networked parts go apart: in full
    /// mode each becomes an object of its own (new to the world, with its ZDO); otherwise they are left
    /// out, as the world has them already. The rest wakes under the parent.
    /// </summary>
    public static GameObject Place(GameObject template, Vector3 pos, Quaternion rot, Transform parent, ZoneSystem.SpawnMode mode)
    {
        GameObject copy = Object.Instantiate(template, Holder(), false);
        copy.name = template.name;
        copy.transform.SetPositionAndRotation(pos, rot);
        foreach (ZNetView view in copy.GetComponentsInChildren<ZNetView>(true))
        {
            if (view == null || view.gameObject == copy) continue;
            if (mode == ZoneSystem.SpawnMode.Full) view.transform.SetParent(null, true);
            else Object.DestroyImmediate(view.gameObject);
        }
        copy.transform.SetParent(parent, true);
        return copy;
    }

    /// <summary>A networked prefab placed in a template, under its prefab's name.</summary>
    private static GameObject Child(GameObject prefab, Transform parent, Vector3 local)
    {
        GameObject go = Object.Instantiate(prefab, parent, false);
        go.name = prefab.name;
        go.transform.localPosition = local;
        return go;
    }

    private static GameObject Make(string name, Kind kind, string inside, string key)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Holder(), false);
        Location location = go.AddComponent<Location>();
        location.m_exteriorRadius = kind == Kind.Plain ? 20f : 25f;
        switch (kind)
        {
            case Kind.Dungeon:
                // The interior: its generator (a networked object) high above the entrance, and the
                // doors between them (the way in before the entrance, the way out in the first room).
                GameObject generator = Networked().Find(g => g.name == inside);
                GameObject interior = Child(generator, go.transform, new Vector3(0f, c_InteriorHeight, 0f));
                location.m_generator = interior.GetComponent<DungeonGenerator>();
                location.m_hasInterior = true;
                location.m_interiorTransform = interior.transform;
                location.m_interiorRadius = 64f;
                Teleport entrance = Door("Entrance", go.transform, new Vector3(0f, 0f, 4f));
                Teleport exit = Door("Exit", go.transform, new Vector3(0f, c_InteriorHeight, -2f));
                entrance.m_targetPoint = exit;
                exit.m_targetPoint = entrance;
                break;
            case Kind.Altar:
                // The altar where the boss is called, with the boss it calls, its offering and the key its death sets.
                var altar = new GameObject("offeraltar");
                altar.transform.SetParent(go.transform, false);
                altar.transform.localPosition = new Vector3(0f, 0f, 5f);
                OfferingBowl bowl = altar.AddComponent<OfferingBowl>();
                bowl.m_bossPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(inside) : null;
                bowl.m_setGlobalKey = key;
                foreach (var offering in Offerings)
                {
                    if (offering.altar != name || ObjectDB.instance == null) continue;
                    GameObject item = ObjectDB.instance.GetItemPrefab(offering.item);
                    bowl.m_bossItem = item != null ? item.GetComponent<ItemDrop>() : null;
                    bowl.m_bossItems = offering.count;
                }
                break;
        }
        foreach (var resident in Residents)
        {
            GameObject trader = resident.location == name && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(resident.trader) : null;
            if (trader != null) Child(trader, go.transform, new Vector3(0f, 0f, 3f));
        }
        return go;
    }

    private static Teleport Door(string name, Transform parent, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        return go.AddComponent<Teleport>();
    }
}
