// Stand-in for the game's content assets: the prefabs that ObjectDB (items) and ZNetScene (everything
// networked) hold when the game loads. Only the prefabs the plug-in names (the ones it looks up, clones
// or takes as templates), each a blank placeholder: no art, just the components its kind carries.
// ObjectDB.Awake and ZNetScene.Awake fill themselves from here, as the game's scene data fills them.
using System.Collections.Generic;
using UnityEngine;

public static class VanillaPrefabs
{
    public enum Kind { Item, Player, Monster, Animal, Trader, Piece, Station, Extension, Ward, Sapling, Container, Destructible, Spawner, Projectile, Effect }

    // ---- the table: names and kinds

    public static readonly string[] Items =
    {
        // weapons, tools, shields
        "SwordBronze", "SwordIron", "SwordSilver", "Club", "MaceIron", "Battleaxe", "BattleaxeCrystal", "AxeBronze", "KnifeChitin",
        "SpearFlint", "SpearElderbark", "FistBjornClaw", "Bow", "BowHuntsman", "StaffFireball", "StaffIceShards", "StaffLightning",
        "StaffOrbofAhri", "ArrowWood", "ArrowIron", "BoltBloodGold", "Hammer", "Hoe", "Cultivator", "Torch", "Lantern",
        "ShieldWood", "ShieldBanded", "ShieldBronzeBuckler", "ShieldIronTower", "ShieldSilver",
        // armour
        "HelmetBronze", "HelmetDrake", "HelmetIron", "HelmetLeather", "HelmetMage", "HelmetRoot",
        "ArmorBronzeChest", "ArmorBronzeLegs", "ArmorIronChest", "ArmorIronLegs", "ArmorLeatherChest", "ArmorLeatherLegs",
        "ArmorMageChest", "ArmorMageLegs", "ArmorRagsChest", "ArmorRagsLegs", "ArmorRootChest", "ArmorRootLegs",
        "ArmorWolfChest", "ArmorWolfLegs", "CapeDeerHide", "CapeTrollHide", "BeltStrength", "Wishbone",
        // materials and valuables
        "Wood", "Stone", "Flint", "Resin", "DeerHide", "TrollHide", "LeatherScraps", "Feathers", "BoneFragments",
        "Chain", "IronNails", "SurtlingCore", "Crystal", "Ruby", "Amber", "SilverNecklace", "Coins", "Thunderstone",
        "Thistle", "FishRaw", "Iron", "Bronze", "Silver", "Gold", "BlackMetal", "FlametalNew", "FineWood", "ElderBark",
        "Root", "Blackwood", "Frostwood", "YggdrasilWood", "WolfPelt", "LoxPelt", "AskHide", "GreydwarfEye",
        "FreezeGland", "AmberPearl", "LinenThread", "NornThread", "Needle", "CharredBone", "Guck", "Carapace",
        "Mandible", "Eitr", "Dandelion", "ScaleHide", "MooseHide", "SealHide", "JuteBlue", "RoundLog",
        // food and meads
        "CookedMeat", "Salad", "ChickenEgg", "Blueberries", "Raspberry", "Honey", "MeadHealthMinor", "MeadFrostResist",
        "MeadTasty",
        // the gear of the plug-in's NPC outfits and human enemies
        "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "ArrowBloodGold", "ArrowBronze", "ArrowCarapace",
        "ArrowCharred", "ArrowFlint", "ArrowNeedle", "ArrowObsidian", "AxeBerzerkr", "AxeBlackMetal", "AxeFlint",
        "AxeGold", "AxeIron", "AxeJotunBane", "BowAshlands", "BowDraugrFang", "BowFineWood", "BowGold",
        "BowSpineSnap", "CapeFeather", "CapeLinen", "HelmetTrollLeather", "KnifeBlackMetal", "KnifeCopper",
        "KnifeFlint", "KnifeGold", "KnifeSilver", "PickaxeAntler", "PickaxeBlackMetal", "PickaxeBronze",
        "PickaxeIron", "Scythe", "ShieldBlackmetal", "ShieldCarapace", "ShieldCarapaceBuckler", "ShieldFlametal",
        "ShieldGold", "ShieldIronBuckler", "ShieldSerpentscale", "StaffClusterbomb", "StaffFrostOrbs",
        "StaffGreenRoots", "StaffShield", "StaffThunderBlood",
        // trophies
        "TrophyDeer", "TrophySerpent",
    };

    public static readonly (string name, Kind kind)[] Others =
    {
        ("Player", Kind.Player),
        ("Goblin", Kind.Monster), ("Draugr", Kind.Monster), ("Skeleton", Kind.Monster), ("Ooze", Kind.Monster),
        ("Greydwarf", Kind.Monster), ("Greyling", Kind.Monster), ("Neck", Kind.Monster), ("BonemawSerpent", Kind.Monster),
        ("Wolf", Kind.Monster), ("Lox", Kind.Monster),
        ("Deer", Kind.Animal), ("Boar", Kind.Animal), ("Hen", Kind.Animal),
        ("Haldor", Kind.Trader),
        ("stone_pillar", Kind.Piece), ("stone_wall_1x1", Kind.Piece), ("stone_wall_2x1", Kind.Piece),
        ("stone_floor", Kind.Piece), ("stone_floor_2x2", Kind.Piece), ("wood_floor", Kind.Piece), ("wood_pole", Kind.Piece),
        ("wood_pole2", Kind.Piece),
        ("wood_pole_log", Kind.Piece), ("wood_core_stack", Kind.Piece), ("woodwall", Kind.Piece), ("bed", Kind.Piece),
        ("darkwood_gate", Kind.Piece), ("flametal_gate", Kind.Piece), ("portal_wood", Kind.Piece), ("fire_pit", Kind.Piece),
        ("guard_stone", Kind.Ward), ("sapling_birch", Kind.Sapling),
        // the plug-in's buildings and raid camps
        ("piece_workbench", Kind.Station), ("piece_cauldron", Kind.Station), ("forge", Kind.Station),
        ("piece_stonecutter", Kind.Station), ("piece_artisanstation", Kind.Station),
        ("piece_workbench_ext1", Kind.Extension), ("piece_workbench_ext2", Kind.Extension),
        ("piece_workbench_ext3", Kind.Extension), ("piece_workbench_ext4", Kind.Extension),
        ("forge_ext1", Kind.Extension), ("forge_ext2", Kind.Extension), ("forge_ext3", Kind.Extension),
        ("forge_ext4", Kind.Extension), ("forge_ext5", Kind.Extension), ("forge_ext6", Kind.Extension),
        ("wood_stack", Kind.Piece), ("stone_wall_4x2", Kind.Piece), ("piece_sharpstakes", Kind.Piece),
        ("piece_TrainingDummy", Kind.Piece), ("piece_groundtorch", Kind.Piece), ("piece_chair", Kind.Piece),
        ("piece_ArcheryTarget", Kind.Piece), ("stone_pile", Kind.Piece), ("stone_arch", Kind.Piece),
        ("piece_bench01", Kind.Piece), ("piece_spinningwheel", Kind.Piece), ("smelter", Kind.Piece),
        ("blastfurnace", Kind.Piece), ("charcoal_kiln", Kind.Piece), ("fermenter", Kind.Piece),
        ("piece_chest", Kind.Container), ("piece_chest_wood", Kind.Container), ("Player_tombstone", Kind.Container),
        ("piece_brazierfloor01", Kind.Piece), ("Piece_grausten_wall_4x2", Kind.Piece),
        ("Piece_grausten_pillarbase_medium", Kind.Piece), ("Piece_grausten_floor_4x4", Kind.Piece),
        ("Spawner_GreydwarfNest", Kind.Spawner),
        ("Greydwarf_throw_projectile", Kind.Projectile), ("bow_projectile", Kind.Projectile),
        ("sfx_gui_button", Kind.Effect), ("sfx_gui_select", Kind.Effect), ("sfx_skill_up", Kind.Effect),
        ("vfx_raven_feathers", Kind.Effect), ("vfx_spawn", Kind.Effect), ("vfx_spawn_small", Kind.Effect),
    };

    // The staffs' and bow's shots (Attack.m_attackProjectile).
    public static readonly (string item, string projectile)[] Shots =
    {
        ("StaffFireball", "StaffFireball_projectile"), ("StaffIceShards", "StaffIceShards_projectile"),
        ("StaffLightning", "StaffLightning_projectile"), ("Bow", "bow_projectile"), ("BowHuntsman", "bow_projectile"),
    };

    // The build tools' piece tables (SharedData.m_buildPieces).
    public static readonly (string item, string table)[] PieceTables =
    {
        ("Hammer", "_HammerPieceTable"), ("Hoe", "_HoePieceTable"),
    };

    // ---- building

    private static GameObject _root;
    private static readonly List<GameObject> _items = new List<GameObject>();
    private static readonly List<GameObject> _prefabs = new List<GameObject>();

    public static void Fill(ObjectDB db)
    {
        Build();
        foreach (GameObject go in _items) if (!db.m_items.Contains(go)) db.m_items.Add(go);
    }

    public static void Fill(ZNetScene scene)
    {
        Build();
        foreach (GameObject go in _prefabs) if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
    }

    private static void Build()
    {
        if (_root != null) return;
        // An inactive holder: the templates never wake or join the frame loop; their instances do.
        _root = new GameObject("_VanillaPrefabs");
        _root.SetActive(false);
        Object.DontDestroyOnLoad(_root);

        var byName = new Dictionary<string, GameObject>();
        foreach ((string name, Kind kind) in Others) byName[name] = Make(name, kind);
        foreach (string name in Items) byName[name] = Make(name, Kind.Item);
        foreach ((string item, string projectile) in Shots)
        {
            if (!byName.TryGetValue(projectile, out GameObject shot)) byName[projectile] = shot = Make(projectile, Kind.Projectile);
            byName[item].GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile = shot;
        }
        foreach ((string item, string table) in PieceTables)
        {
            var holder = new GameObject(table);
            holder.transform.SetParent(_root.transform, false);
            byName[item].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = holder.AddComponent<PieceTable>();
        }
    }

    private static GameObject Make(string name, Kind kind)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root.transform, false);
        switch (kind)
        {
            case Kind.Item:
                go.AddComponent<ZNetView>();
                ItemDrop drop = go.AddComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                shared.m_name = "$item_" + name.ToLowerInvariant();
                shared.m_itemType = TypeOf(name);
                shared.m_skillType = SkillOf(name);
                shared.m_maxStackSize = StackOf(shared.m_itemType, name);
                shared.m_weight = 1f;
                drop.m_itemData.m_dropPrefab = go;
                _items.Add(go);
                break;
            case Kind.Player:
                go.AddComponent<ZNetView>();
                go.AddComponent<Rigidbody>();
                go.AddComponent<ZSyncTransform>();
                // The body the player wears its gear on: an animated visual with a skinned body model.
                var visual = new GameObject("Visual");
                visual.transform.SetParent(go.transform, false);
                visual.AddComponent<Animator>();
                var body = new GameObject("body");
                body.transform.SetParent(visual.transform, false);
                go.AddComponent<VisEquipment>().m_bodyModel = body.AddComponent<SkinnedMeshRenderer>();
                go.AddComponent<Player>();
                go.AddComponent<PlayerController>();
                go.AddComponent<Skills>();
                go.AddComponent<Talker>();
                break;
            case Kind.Monster:
                go.AddComponent<ZNetView>();
                go.AddComponent<Humanoid>();
                go.AddComponent<MonsterAI>();
                break;
            case Kind.Animal:
                go.AddComponent<ZNetView>();
                go.AddComponent<Character>();
                go.AddComponent<AnimalAI>();
                break;
            case Kind.Trader:
                go.AddComponent<ZNetView>();
                go.AddComponent<Trader>();
                break;
            case Kind.Piece:
                go.AddComponent<ZNetView>();
                go.AddComponent<Piece>();
                go.AddComponent<WearNTear>();
                break;
            case Kind.Station:
                go.AddComponent<ZNetView>();
                go.AddComponent<Piece>();
                go.AddComponent<CraftingStation>();
                break;
            case Kind.Extension:
                go.AddComponent<ZNetView>();
                go.AddComponent<Piece>();
                go.AddComponent<StationExtension>();
                break;
            case Kind.Ward:
                go.AddComponent<ZNetView>();
                go.AddComponent<Piece>();
                go.AddComponent<PrivateArea>();
                break;
            case Kind.Sapling:
                go.AddComponent<ZNetView>();
                go.AddComponent<Plant>();
                break;
            case Kind.Container:
                go.AddComponent<ZNetView>();
                go.AddComponent<Piece>();
                go.AddComponent<Container>();
                break;
            case Kind.Destructible:
                go.AddComponent<ZNetView>();
                go.AddComponent<Destructible>();
                break;
            case Kind.Spawner:
                go.AddComponent<ZNetView>();
                go.AddComponent<Destructible>();
                go.AddComponent<SpawnArea>();
                break;
            case Kind.Projectile:
                go.AddComponent<ZNetView>();
                go.AddComponent<Projectile>();
                break;
            case Kind.Effect:
                break;
        }
        _prefabs.Add(go);
        return go;
    }

    private static ItemDrop.ItemData.ItemType TypeOf(string name)
    {
        if (name.StartsWith("Sword") || name.StartsWith("Knife") || name.StartsWith("Mace") || name.StartsWith("Spear")
            || name.StartsWith("Axe") || name == "Club" || name.StartsWith("Fist"))
            return ItemDrop.ItemData.ItemType.OneHandedWeapon;
        if (name.StartsWith("Battleaxe") || name.StartsWith("Atgeir") || name.StartsWith("Staff") || name.StartsWith("Sledge")
            || name.StartsWith("Pickaxe") || name == "Scythe")
            return ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        if (name.StartsWith("Bow")) return ItemDrop.ItemData.ItemType.Bow;
        if (name.StartsWith("Arrow") || name.StartsWith("Bolt")) return ItemDrop.ItemData.ItemType.Ammo;
        if (name.StartsWith("Shield")) return ItemDrop.ItemData.ItemType.Shield;
        if (name.StartsWith("Helmet")) return ItemDrop.ItemData.ItemType.Helmet;
        if (name.StartsWith("Armor") && name.EndsWith("Chest")) return ItemDrop.ItemData.ItemType.Chest;
        if (name.StartsWith("Armor") && name.EndsWith("Legs")) return ItemDrop.ItemData.ItemType.Legs;
        if (name.StartsWith("Cape")) return ItemDrop.ItemData.ItemType.Shoulder;
        if (name.StartsWith("Belt") || name == "Wishbone" || name == "Lantern") return ItemDrop.ItemData.ItemType.Utility;
        if (name == "Torch") return ItemDrop.ItemData.ItemType.Torch;
        if (name == "Cultivator" || name == "Hammer" || name == "Hoe") return ItemDrop.ItemData.ItemType.Tool;
        if (name.StartsWith("Trophy")) return ItemDrop.ItemData.ItemType.Trophy;
        if (name.StartsWith("Mead") || name.StartsWith("Cooked") || name == "Salad" || name == "ChickenEgg"
            || name == "Blueberries" || name == "Raspberry" || name == "Honey")
            return ItemDrop.ItemData.ItemType.Consumable;
        return ItemDrop.ItemData.ItemType.Material;
    }

    private static Skills.SkillType SkillOf(string name)
    {
        if (name.StartsWith("Sword")) return Skills.SkillType.Swords;
        if (name.StartsWith("Knife")) return Skills.SkillType.Knives;
        if (name.StartsWith("Mace") || name == "Club" || name.StartsWith("Sledge")) return Skills.SkillType.Clubs;
        if (name.StartsWith("Atgeir")) return Skills.SkillType.Polearms;
        if (name.StartsWith("Spear")) return Skills.SkillType.Spears;
        if (name.StartsWith("Battleaxe") || name.StartsWith("Axe")) return Skills.SkillType.Axes;
        if (name.StartsWith("Bow")) return Skills.SkillType.Bows;
        if (name.StartsWith("Staff")) return Skills.SkillType.ElementalMagic;
        if (name.StartsWith("Pickaxe")) return Skills.SkillType.Pickaxes;
        if (name.StartsWith("Fist")) return Skills.SkillType.Unarmed;
        if (name.StartsWith("Shield")) return Skills.SkillType.Blocking;
        return Skills.SkillType.None;
    }

    private static int StackOf(ItemDrop.ItemData.ItemType type, string name)
    {
        if (name == "Coins") return 999;
        if (type == ItemDrop.ItemData.ItemType.Material) return 50;
        if (type == ItemDrop.ItemData.ItemType.Ammo) return 100;
        if (type == ItemDrop.ItemData.ItemType.Consumable) return 10;
        if (type == ItemDrop.ItemData.ItemType.Trophy) return 20;
        return 1;
    }
}
