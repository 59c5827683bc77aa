// Stand-in for the game's content assets: the prefabs that ObjectDB (items) and ZNetScene (everything
// networked) hold when the game loads. Only the prefabs the plug-in names (the ones it looks up, clones
// or takes as templates), each a blank placeholder: no art, just the components its kind carries.
// ObjectDB.Awake and ZNetScene.Awake fill themselves from here, as the game's scene data fills them.
using System.Collections.Generic;
using UnityEngine;

public static class VanillaPrefabs
{
    public enum Kind
    {
        Item, Player, Monster, Boss, Animal, Trader, Piece, Station, Extension, Ward, Portal, Sapling, Container, Destructible, Spawner,
        Projectile, Effect, Door, Smelter, ItemStand, RuneStone, Ship, Cart, GroundPiece, Ragdoll, Terrain
    }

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
        "Chain", "IronNails", "BronzeNails", "SurtlingCore", "Crystal", "Ruby", "Amber", "SilverNecklace", "Coins", "Thunderstone",
        "Thistle", "FishRaw", "Iron", "Bronze", "Silver", "Gold", "BlackMetal", "FlametalNew", "FineWood", "ElderBark",
        "Root", "Blackwood", "Frostwood", "YggdrasilWood", "WolfPelt", "LoxPelt", "AskHide", "GreydwarfEye",
        "FreezeGland", "AmberPearl", "LinenThread", "NornThread", "Needle", "CharredBone", "Guck", "Carapace",
        "Mandible", "Eitr", "Dandelion", "ScaleHide", "MooseHide", "SealHide", "JuteBlue", "RoundLog",
        "CopperOre", "Copper", "TinOre", "Tin", "IronScrap", "SilverOre", "BlackMetalScrap", "Coal",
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
        "StaffGreenRoots", "StaffShield", "StaffThunderBlood", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs",
        "ArmorCarapaceChest", "ArmorCarapaceLegs", "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs",
        "ArmorDeepNorthMageChest", "ArmorDeepNorthMagelegs", "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs",
        "ArmorDress1", "ArmorDress2", "ArmorDress3", "ArmorDress4", "ArmorDress5", "ArmorDress6", "ArmorDress7",
        "ArmorDress8", "ArmorDress9", "ArmorDress10", "ArmorFenringChest", "ArmorFenringLegs", "ArmorFlametalChest",
        "ArmorFlametalLegs", "ArmorLoxChest", "ArmorLoxLegs", "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands",
        "ArmorPaddedCuirass", "ArmorPaddedGreaves", "ArmorTunic1", "ArmorTunic2", "ArmorTunic3", "ArmorTunic4",
        "ArmorTunic5", "ArmorTunic6", "ArmorTunic7", "ArmorTunic8", "ArmorTunic9", "ArmorTunic10", "AtgeirBronze",
        "AtgeirBlackmetal", "CapeAsh", "CapeAsksvin", "CapeDeepNorth", "CapeDeepNorthMage", "CapeLox", "CapeWolf",
        "FishingRod", "HelmetAshlandsMediumHood", "HelmetCarapace", "HelmetDNHeavy", "HelmetDNMage", "HelmetDNMediumHood",
        "HelmetFenring", "HelmetFlametal", "HelmetLox", "HelmetMage_Ashlands", "HelmetPadded", "Lantern_DN", "MaceBronze",
        "MaceEldner", "MaceGold", "MaceNeedle", "MaceSilver", "SpearBronze", "SpearCarapace", "SpearGold", "SpearSplitner",
        "SpearWolfFang", "SwordBlackmetal", "SwordDyrnwyn", "SwordGold", "SwordMistwalker", "SwordNiedhogg", "ArrowFire",
        // the food and materials the human enemies drop
        "Barley", "Bread", "Ice", "MisthareSupreme", "OnionSoup", "QueensJam", "Sap", "Sausages",
        // fish
        "Fish1",
        // trophies, and the other offerings of the boss altars
        "TrophyDeer", "TrophySerpent", "AncientSeed", "WitheredBone", "DragonEgg", "GoblinTotem",
    };

    public static readonly (string name, Kind kind)[] Others =
    {
        ("Player", Kind.Player),
        ("Goblin", Kind.Monster), ("Draugr", Kind.Monster), ("Skeleton", Kind.Monster), ("Ooze", Kind.Monster),
        ("Greydwarf", Kind.Monster), ("Greyling", Kind.Monster), ("Neck", Kind.Monster), ("BonemawSerpent", Kind.Monster),
        ("Wolf", Kind.Monster), ("Lox", Kind.Monster), ("Greydwarf_Shaman", Kind.Monster), ("Greydwarf_Elite", Kind.Monster),
        ("Skeleton_Poison", Kind.Monster), ("Ghost", Kind.Monster), ("Draugr_Elite", Kind.Monster), ("Draugr_Ranged", Kind.Monster),
        ("Fenring_Cultist", Kind.Monster), ("Asksvin", Kind.Monster),
        ("Eikthyr", Kind.Boss), ("gd_king", Kind.Boss), ("Bjorn", Kind.Boss),
        ("Deer", Kind.Animal), ("Boar", Kind.Animal), ("Hen", Kind.Animal),
        ("Haldor", Kind.Trader), ("Hildir", Kind.Trader),
        ("stone_pillar", Kind.Piece), ("stone_wall_1x1", Kind.Piece), ("stone_wall_2x1", Kind.Piece),
        ("stone_floor", Kind.Piece), ("stone_floor_2x2", Kind.Piece), ("wood_floor", Kind.Piece), ("wood_pole", Kind.Piece),
        ("wood_pole2", Kind.Piece),
        ("wood_pole_log", Kind.Piece), ("wood_core_stack", Kind.Piece), ("woodwall", Kind.Piece), ("bed", Kind.Piece),
        ("darkwood_gate", Kind.Piece), ("flametal_gate", Kind.Piece), ("portal_wood", Kind.Portal), ("fire_pit", Kind.Piece),
        ("guard_stone", Kind.Ward), ("sapling_birch", Kind.Sapling),
        // the plug-in's buildings and raid camps
        ("piece_workbench", Kind.Station), ("piece_cauldron", Kind.Station), ("forge", Kind.Station),
        ("piece_stonecutter", Kind.Station), ("piece_artisanstation", Kind.Station), ("blackforge", Kind.Station),
        ("piece_magetable", Kind.Station),
        ("piece_workbench_ext1", Kind.Extension), ("piece_workbench_ext2", Kind.Extension),
        ("piece_workbench_ext3", Kind.Extension), ("piece_workbench_ext4", Kind.Extension),
        ("forge_ext1", Kind.Extension), ("forge_ext2", Kind.Extension), ("forge_ext3", Kind.Extension),
        ("forge_ext4", Kind.Extension), ("forge_ext5", Kind.Extension), ("forge_ext6", Kind.Extension),
        ("wood_stack", Kind.Piece), ("stone_wall_4x2", Kind.Piece), ("piece_sharpstakes", Kind.Piece),
        ("piece_TrainingDummy", Kind.Piece), ("piece_groundtorch", Kind.Piece), ("piece_chair", Kind.Piece),
        ("piece_ArcheryTarget", Kind.Piece), ("stone_pile", Kind.Piece), ("stone_arch", Kind.Piece),
        ("piece_bench01", Kind.Piece), ("piece_spinningwheel", Kind.Piece), ("smelter", Kind.Smelter),
        ("blastfurnace", Kind.Smelter), ("charcoal_kiln", Kind.Smelter), ("fermenter", Kind.Piece),
        ("piece_chest", Kind.Container), ("piece_chest_wood", Kind.Container), ("Player_tombstone", Kind.Container),
        ("piece_brazierfloor01", Kind.Piece), ("Piece_grausten_wall_4x2", Kind.Piece),
        ("Piece_grausten_pillarbase_medium", Kind.Piece), ("Piece_grausten_floor_4x4", Kind.Piece),
        ("Spawner_GreydwarfNest", Kind.Spawner),
        // the pieces of the plug-in's wood sets, camp themes, festival decorations and battleground arenas
        ("piece_bed02", Kind.Piece), ("piece_chair02", Kind.Piece), ("piece_chair03", Kind.Piece), ("piece_logbench01", Kind.Piece),
        ("piece_table", Kind.Piece), ("piece_table_oak", Kind.Piece), ("piece_table_round", Kind.Piece), ("wood_beam", Kind.Piece),
        ("wood_beam_26", Kind.Piece), ("wood_beam_45", Kind.Piece), ("wood_fence", Kind.Piece), ("wood_floor_1x1", Kind.Piece),
        ("wood_ladder", Kind.Piece), ("wood_roof", Kind.Piece), ("wood_roof_45", Kind.Piece), ("wood_roof_icorner", Kind.Piece),
        ("wood_roof_icorner_45", Kind.Piece), ("wood_roof_ocorner", Kind.Piece), ("wood_roof_ocorner_45", Kind.Piece),
        ("wood_roof_top", Kind.Piece), ("wood_roof_top_45", Kind.Piece), ("wood_stair", Kind.Piece), ("wood_stepladder", Kind.Piece),
        ("wood_wall_half", Kind.Piece), ("wood_wall_quarter", Kind.Piece), ("wood_wall_roof", Kind.Piece),
        ("wood_wall_roof_45", Kind.Piece), ("wood_wall_roof_top", Kind.Piece), ("wood_wall_roof_top_45", Kind.Piece),
        ("wood_window", Kind.Piece), ("wood_pole_log_4", Kind.Piece), ("wood_dragon1", Kind.Piece), ("stake_wall", Kind.Piece),
        ("stone_stair", Kind.Piece), ("darkwood_beam", Kind.Piece), ("darkwood_pole", Kind.Piece), ("darkwood_pole4", Kind.Piece),
        ("darkwood_raven", Kind.Piece), ("darkwood_wolf", Kind.Piece), ("darkwood_roof", Kind.Piece), ("darkwood_roof_45", Kind.Piece),
        ("darkwood_roof_top", Kind.Piece), ("darkwood_roof_top_45", Kind.Piece), ("ashwood_beam_2m", Kind.Piece),
        ("ashwood_pole_2m", Kind.Piece), ("ashwood_quarterwall_1x1", Kind.Piece), ("ashwood_wall_roof_26", Kind.Piece),
        ("ashwood_wall_roof_45", Kind.Piece), ("piece_dvergr_stake_wall", Kind.Piece), ("piece_grausten_roof_45", Kind.Piece),
        ("piece_stakewall_blackwood", Kind.Piece), ("piece_groundtorch_wood", Kind.Piece), ("piece_groundtorch_green", Kind.Piece),
        ("piece_groundtorch_blue", Kind.Piece), ("piece_banner02", Kind.Piece),
        ("wood_door", Kind.Door), ("wood_gate", Kind.Door), ("wood_fence_gate", Kind.Door), ("ashwood_door", Kind.Door),
        ("piece_dvergr_wood_door", Kind.Door), ("piece_cloth_hanging_door", Kind.Door), ("piece_cloth_hanging_door_blue", Kind.Door),
        ("piece_cloth_hanging_door_blue2", Kind.Door),
        ("itemstand", Kind.ItemStand), ("RuneStone", Kind.RuneStone),
        // vehicles
        ("Raft", Kind.Ship), ("Karve", Kind.Ship), ("VikingShip", Kind.Ship), ("VikingShip_Ashlands", Kind.Ship), ("Cart", Kind.Cart),
        ("Greydwarf_throw_projectile", Kind.Projectile), ("bow_projectile", Kind.Projectile),
        ("sfx_gui_button", Kind.Effect), ("sfx_gui_select", Kind.Effect), ("sfx_skill_up", Kind.Effect),
        ("vfx_raven_feathers", Kind.Effect), ("vfx_spawn", Kind.Effect), ("vfx_spawn_small", Kind.Effect),
        // the effects src/Data/spellfx.json names
        ("vfx_BombBlob_explode_lava", Kind.Effect), ("sfx_blobLava_explosion", Kind.Effect), ("vfx_ColdBall_Hit", Kind.Effect),
        // a zone's store of terrain edits, which the ground pieces make or edit
        ("_TerrainCompiler", Kind.Terrain),
    };

    // The staffs' and bow's shots (Attack.m_attackProjectile).
    public static readonly (string item, string projectile)[] Shots =
    {
        ("StaffFireball", "StaffFireball_projectile"), ("StaffIceShards", "StaffIceShards_projectile"),
        ("StaffLightning", "StaffLightning_projectile"), ("Bow", "bow_projectile"), ("BowHuntsman", "bow_projectile"),
    };

    // The build tools' piece tables (SharedData.m_buildPieces): the hammer builds every piece above
    // (stations, walls, doors, chests, wards, ...); the hoe shapes the ground, the cultivator plants.
    public static readonly (string item, string table)[] PieceTables =
    {
        ("Hammer", "_HammerPieceTable"), ("Hoe", "_HoePieceTable"), ("Cultivator", "_CultivatorPieceTable"),
    };

    public static readonly (string name, string tool)[] GroundPieces =
    {
        ("path_v2", "Hoe"), ("raise_v2", "Hoe"), ("cultivate_v2", "Cultivator"), ("sapling_birch", "Cultivator"),
    };

    // The smelters' fuel and what they turn into what (Smelter.m_fuelItem, m_conversion).
    public static readonly (string smelter, string fuel, string[] conversion)[] Smelting =
    {
        ("smelter", "Coal", new[] { "CopperOre", "Copper", "TinOre", "Tin", "IronScrap", "Iron", "SilverOre", "Silver" }),
        ("blastfurnace", "Coal", new[] { "BlackMetalScrap", "BlackMetal" }),
        ("charcoal_kiln", null, new[] { "Wood", "Coal" }),
    };

    // What creatures drop (CharacterDrop.m_drops): one or two of their materials.
    public static readonly (string creature, string[] drops)[] CreatureDrops =
    {
        ("Greydwarf", new[] { "Resin", "GreydwarfEye" }), ("Greyling", new[] { "Resin" }), ("Boar", new[] { "LeatherScraps" }),
        ("Deer", new[] { "DeerHide" }), ("Wolf", new[] { "WolfPelt" }), ("Lox", new[] { "LoxPelt" }),
        ("Asksvin", new[] { "AskHide" }), ("Skeleton", new[] { "BoneFragments" }), ("Draugr", new[] { "Chain" }),
    };

    // The mounts: tameable, with a saddle that has an attach point for its rider.
    public static readonly string[] Mounts = { "Lox", "Asksvin" };

    // The pieces that give comfort (Piece.m_comfort) and the group it counts in.
    public static readonly (string piece, Piece.ComfortGroup group, int comfort)[] Comfort =
    {
        ("bed", Piece.ComfortGroup.Bed, 1), ("piece_bed02", Piece.ComfortGroup.Bed, 2), ("piece_chair", Piece.ComfortGroup.Chair, 1),
        ("piece_chair02", Piece.ComfortGroup.Chair, 2), ("piece_chair03", Piece.ComfortGroup.Chair, 2),
        ("piece_bench01", Piece.ComfortGroup.Chair, 1), ("piece_logbench01", Piece.ComfortGroup.Chair, 1),
        ("piece_table", Piece.ComfortGroup.Table, 1), ("piece_table_oak", Piece.ComfortGroup.Table, 2),
        ("piece_table_round", Piece.ComfortGroup.Table, 2), ("fire_pit", Piece.ComfortGroup.Fire, 1),
        ("piece_brazierfloor01", Piece.ComfortGroup.Fire, 1), ("piece_banner02", Piece.ComfortGroup.Banner, 1),
    };

    // The world's resources its refresh brings back (the plug-in's default pickable, gather, regrow and ore lists):
    // networked, each with the part that makes it a pickable, a tree, a log, a rock or a vein; nothing else.
    public static readonly (string name, System.Type part)[] Resources =
    {
        ("Pickable_Stone", typeof(Pickable)), ("Pickable_Flint", typeof(Pickable)), ("Pickable_Branch", typeof(Pickable)),
        ("Pickable_Branch_Snow", typeof(Pickable)), ("Pickable_StoneRock", typeof(Pickable)), ("Pickable_HardRockOffspring", typeof(Pickable)),
        ("Pickable_Tin", typeof(Pickable)), ("Pickable_BogIronOre", typeof(Pickable)), ("Pickable_Obsidian", typeof(Pickable)),
        ("Pickable_Meteorite", typeof(Pickable)), ("Pickable_SulfurRock", typeof(Pickable)), ("Pickable_Ashstone", typeof(Pickable)),
        ("Pickable_Charredskull", typeof(Pickable)), ("Pickable_Pot_Shard", typeof(Pickable)), ("Pickable_Snowball", typeof(Pickable)),
        ("Pickable_Mushroom_Magecap", typeof(Pickable)), ("Pickable_Mushroom_JotunPuffs", typeof(Pickable)),
        ("Pickable_Barley_Wild", typeof(Pickable)), ("Pickable_Flax_Wild", typeof(Pickable)), ("Pickable_SeedCarrot", typeof(Pickable)),
        ("Pickable_SeedTurnip", typeof(Pickable)), ("Pickable_SeedOnion", typeof(Pickable)), ("Pickable_SeedKale", typeof(Pickable)),
        ("Pickable_Thistle", typeof(Pickable)), ("Pickable_Mushroom", typeof(Pickable)), ("Pickable_Mushroom_yellow", typeof(Pickable)),
        ("Pickable_Mushroom_blue", typeof(Pickable)), ("Pickable_Dandelion", typeof(Pickable)), ("RaspberryBush", typeof(Pickable)),
        ("BlueberryBush", typeof(Pickable)), ("CloudberryBush", typeof(Pickable)), ("LingonberryBush", typeof(Pickable)),
        ("Pickable_SmokePuff", typeof(Pickable)), ("Pickable_Fiddlehead", typeof(Pickable)), ("VineGreen", typeof(Pickable)),
        ("VineAsh", typeof(Pickable)), ("Pickable_RoyalJelly", typeof(Pickable)), ("Pickable_GlowWorm", typeof(Pickable)),
        ("Beech1", typeof(TreeBase)), ("Beech_small1", typeof(TreeBase)), ("Beech_small2", typeof(TreeBase)), ("Birch1", typeof(TreeBase)),
        ("Birch2", typeof(TreeBase)), ("Birch1_aut", typeof(TreeBase)), ("Birch2_aut", typeof(TreeBase)), ("Oak1", typeof(TreeBase)),
        ("FirTree", typeof(TreeBase)), ("FirTree_small", typeof(TreeBase)), ("FirTree_small_dead", typeof(TreeBase)),
        ("Pinetree_01", typeof(TreeBase)), ("SwampTree1", typeof(TreeBase)), ("SwampTree2", typeof(TreeBase)),
        ("FirTree_oldLog", typeof(TreeLog)), ("Rock_3", typeof(Destructible)), ("Rock_4", typeof(Destructible)),
        ("rock4_forest", typeof(Destructible)), ("rock4_coast", typeof(Destructible)),
        ("rock4_copper", typeof(MineRock5)), ("MineRock_Copper", typeof(MineRock)), ("minerock_copper", typeof(MineRock)),
        ("MineRock_Tin", typeof(MineRock)), ("minerock_tin", typeof(MineRock)), ("MineRock_Iron", typeof(MineRock)),
        ("minerock_iron", typeof(MineRock)), ("silvervein", typeof(MineRock5)), ("MineRock_Obsidian", typeof(MineRock)),
        ("minerock_obsidian", typeof(MineRock)), ("mudpile", typeof(MineRock5)), ("mudpile2", typeof(MineRock5)),
        ("mudpile_old", typeof(MineRock5)),
    };

    // The pieces the Mistgate camp borrows its mist-clearing field from: a Demister with its force field.
    public static readonly string[] Demisters = { "dverger_demister_large", "dverger_demister", "piece_wisplure" };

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
        foreach (GameObject go in WorldLocations.Networked()) if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
    }

    private static void Build()
    {
        if (_root != null) return;
        // An inactive holder: the templates never wake or join the frame loop; their instances do.
        _root = new GameObject("_VanillaPrefabs");
        _root.SetActive(false);
        HostLoop.AssetHolder = _root;
        Object.DontDestroyOnLoad(_root);

        var byName = new Dictionary<string, GameObject>();
        // The skills' names ("$skill_elementalmagic" -> "Elemental magic"); their texts are blank.
        foreach (Skills.SkillType skill in System.Enum.GetValues(typeof(Skills.SkillType)))
        {
            Word("$skill_" + skill.ToString().ToLowerInvariant(), skill.ToString());
            Localization.instance.AddWord("skill_" + skill.ToString().ToLowerInvariant() + "_description", "");
        }
        foreach ((string name, Kind kind) in Others) byName[name] = Make(name, kind);
        foreach (string name in Items) byName[name] = Make(name, Kind.Item);
        foreach ((string name, System.Type part) in Resources)
        {
            GameObject go = Child(_root, name);
            go.AddComponent<ZNetView>().m_persistent = true;
            go.AddComponent(part);
            _prefabs.Add(go);
        }
        foreach (string name in Demisters)
        {
            GameObject go = Child(_root, name);
            go.AddComponent<Demister>().m_forceField = go.AddComponent<ParticleSystemForceField>();
            _prefabs.Add(go);
        }
        foreach ((string item, string projectile) in Shots)
        {
            if (!byName.TryGetValue(projectile, out GameObject shot)) byName[projectile] = shot = Make(projectile, Kind.Projectile);
            byName[item].GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile = shot;
        }
        foreach ((string name, string tool) in GroundPieces)
            if (!byName.ContainsKey(name)) byName[name] = Make(name, Kind.GroundPiece);
        var tables = new Dictionary<string, PieceTable>();
        foreach ((string item, string table) in PieceTables)
        {
            var holder = new GameObject(table);
            holder.transform.SetParent(_root.transform, false);
            byName[item].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = tables[item] = holder.AddComponent<PieceTable>();
        }
        PieceTable hammer = tables["Hammer"];
        hammer.m_skill = Skills.SkillType.None;
        foreach ((string name, Kind kind) in Others)
            if (kind >= Kind.Piece && kind <= Kind.Container && kind != Kind.Sapling && name != "Player_tombstone" || kind == Kind.Door
                || kind == Kind.Smelter || kind == Kind.ItemStand || kind == Kind.Cart || kind == Kind.Ship && name != "VikingShip_Ashlands")
                hammer.m_pieces.Add(byName[name]);
        foreach ((string name, string tool) in GroundPieces) tables[tool].m_pieces.Add(byName[name]);
        // The hammer's build costs: the bench takes wood; walls, floors and the rest of wood and stone
        // take their material and a workbench near.
        CraftingStation bench = byName["piece_workbench"].GetComponent<CraftingStation>();
        foreach (GameObject go in hammer.m_pieces)
        {
            Piece piece = go.GetComponent<Piece>();
            string material = go.name.StartsWith("stone") || go.name.StartsWith("Piece_grausten") ? "Stone" : go.name.Contains("wood") ? "Wood" : null;
            if (go.name == "piece_workbench")
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = byName["Wood"].GetComponent<ItemDrop>(), m_amount = 10 } };
            else if (material != null)
            {
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = byName[material].GetComponent<ItemDrop>(), m_amount = 2 } };
                piece.m_craftingStation = bench;
            }
        }
        foreach ((string name, string fuel, string[] conversion) in Smelting)
        {
            Smelter smelter = byName[name].GetComponent<Smelter>();
            // Its switches: one takes ore, one (where it burns fuel) takes fuel.
            smelter.m_addOreSwitch = Child(smelter.gameObject, "add_ore").AddComponent<Switch>();
            if (fuel != null) smelter.m_addWoodSwitch = Child(smelter.gameObject, "add_fuel").AddComponent<Switch>();
            if (fuel != null) smelter.m_fuelItem = byName[fuel].GetComponent<ItemDrop>();
            for (int i = 0; i + 1 < conversion.Length; i += 2)
                smelter.m_conversion.Add(new Smelter.ItemConversion
                    { m_from = byName[conversion[i]].GetComponent<ItemDrop>(), m_to = byName[conversion[i + 1]].GetComponent<ItemDrop>() });
        }
        foreach ((string creature, string[] drops) in CreatureDrops)
            foreach (string item in drops)
                byName[creature].GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = byName[item] });
        foreach ((string name, Piece.ComfortGroup group, int comfort) in Comfort)
        {
            Piece piece = byName[name].GetComponent<Piece>();
            piece.m_comfort = comfort;
            piece.m_comfortGroup = group;
        }
        foreach (string name in Mounts)
        {
            GameObject saddle = Child(byName[name], "Saddle");
            Tameable tame = byName[name].AddComponent<Tameable>();
            tame.m_saddle = saddle.AddComponent<Sadle>();
            tame.m_saddle.m_attachPoint = Child(saddle, "attach").transform;
            tame.m_saddle.m_attachPoint.localPosition = new Vector3(0f, 1.5f, 0f);
        }
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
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
                Values(shared, name);
                drop.m_itemData.m_durability = drop.m_itemData.GetMaxDurability();
                drop.m_itemData.m_dropPrefab = go;
                if (shared.m_itemType == ItemDrop.ItemData.ItemType.Fish) go.AddComponent<Fish>();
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
            case Kind.Boss:
                go.AddComponent<ZNetView>();
                Humanoid monster = go.AddComponent<Humanoid>();
                monster.m_name = Word("$enemy_" + name.ToLowerInvariant(), name);
                monster.m_boss = kind == Kind.Boss;
                monster.m_faction = kind == Kind.Boss ? Character.Faction.Boss : Character.Faction.ForestMonsters;
                monster.m_health = kind == Kind.Boss ? 500f : 50f;
                monster.m_deathEffects = RagdollOf(name);
                // It hears what moves within 20 m (a player only as far as its noise carries).
                go.AddComponent<MonsterAI>().m_hearRange = 20f;
                go.AddComponent<CharacterDrop>();
                break;
            case Kind.Animal:
                go.AddComponent<ZNetView>();
                go.AddComponent<Character>().m_deathEffects = RagdollOf(name);
                go.AddComponent<AnimalAI>();
                go.AddComponent<CharacterDrop>();
                break;
            case Kind.Ragdoll:
                go.AddComponent<ZNetView>();
                go.AddComponent<Ragdoll>().m_ttl = 8f;
                break;
            case Kind.Trader:
                go.AddComponent<ZNetView>();
                go.AddComponent<Trader>();
                break;
            case Kind.Piece:
                go.AddComponent<ZNetView>();
                AddPiece(go, name);
                go.AddComponent<WearNTear>();
                break;
            case Kind.Door:
                go.AddComponent<ZNetView>();
                AddPiece(go, name);
                go.AddComponent<WearNTear>();
                go.AddComponent<Door>().m_name = PieceToken(name);
                break;
            case Kind.Smelter:
                go.AddComponent<ZNetView>();
                AddPiece(go, name);
                go.AddComponent<WearNTear>();
                go.AddComponent<Smelter>().m_name = PieceToken(name);
                break;
            case Kind.ItemStand:
                go.AddComponent<ZNetView>();
                AddPiece(go, name);
                go.AddComponent<WearNTear>();
                go.AddComponent<ItemStand>().m_name = Word("$piece_itemstand", "Item stand");
                break;
            case Kind.GroundPiece:
                AddPiece(go, name);
                // The hoe's path smooths the ground and its raise lifts it a metre, both leaving dirt; the cultivator tills it.
                TerrainOp.Settings ground = go.AddComponent<TerrainOp>().m_settings;
                ground.m_smooth = name == "path_v2";
                ground.m_raise = name == "raise_v2";
                ground.m_raiseDelta = 1f;
                ground.m_paintType = name == "cultivate_v2" ? TerrainModifier.PaintType.Cultivate : TerrainModifier.PaintType.Dirt;
                break;
            case Kind.Terrain:
                go.AddComponent<ZNetView>();
                go.AddComponent<TerrainComp>();
                break;
            case Kind.RuneStone:
                go.AddComponent<ZNetView>();
                go.AddComponent<RuneStone>();
                break;
            case Kind.Ship:
                go.AddComponent<ZNetView>();
                go.AddComponent<Rigidbody>();
                AddPiece(go, name);
                go.AddComponent<WearNTear>();
                go.AddComponent<Ship>();
                var helm = new GameObject("ShipControlls");
                helm.transform.SetParent(go.transform, false);
                go.GetComponent<Ship>().m_shipControlls = helm.AddComponent<ShipControlls>();
                break;
            case Kind.Cart:
                go.AddComponent<ZNetView>();
                go.AddComponent<Rigidbody>();
                AddPiece(go, name);
                go.AddComponent<WearNTear>();
                go.AddComponent<Container>();
                Vagon cart = go.AddComponent<Vagon>();
                cart.m_name = Word("$tool_cart", "Cart");
                cart.m_container = go.GetComponent<Container>();
                break;
            case Kind.Station:
                go.AddComponent<ZNetView>();
                AddPiece(go, name);
                go.AddComponent<CraftingStation>().m_name = PieceToken(name);
                break;
            case Kind.Extension:
                go.AddComponent<ZNetView>();
                AddPiece(go, name);
                go.AddComponent<StationExtension>();
                break;
            case Kind.Ward:
                go.AddComponent<ZNetView>();
                AddPiece(go, name);
                go.AddComponent<PrivateArea>();
                break;
            case Kind.Portal:
                go.AddComponent<ZNetView>();
                AddPiece(go, name);
                go.AddComponent<TeleportWorld>();
                break;
            case Kind.Sapling:
                go.AddComponent<ZNetView>();
                go.AddComponent<Plant>();
                break;
            case Kind.Container:
                go.AddComponent<ZNetView>();
                AddPiece(go, name);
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
        // The world keeps its objects (saved, and handed between owners near players); shots and
        // effects come and go, and a player's body is its own.
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && kind != Kind.Player && kind != Kind.Projectile && kind != Kind.Effect) view.m_persistent = true;
        _prefabs.Add(go);
        return go;
    }

    // A creature's death effect: its body, a ragdoll.
    private static EffectList RagdollOf(string name) =>
        new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Make(name + "_ragdoll", Kind.Ragdoll) } } };

    // ---- names: the game's $tokens, and the plain English words the stand-in Localization gives them

    private static string PieceToken(string name) =>
        "$piece_" + (name.StartsWith("piece_", System.StringComparison.OrdinalIgnoreCase) ? name.Substring(6) : name).ToLowerInvariant();

    private static void AddPiece(GameObject go, string name)
    {
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = Word(PieceToken(name), name.StartsWith("piece_") ? name.Substring(6) : name);
        piece.m_category = go.GetComponent<CraftingStation>() != null || name.StartsWith("piece_workbench") || name.StartsWith("forge")
            ? Piece.PieceCategory.Crafting : Piece.PieceCategory.BuildingWorkbench;
        // A floor or a wall has a body, standing on its pivot: a box of its size, seen (its mesh's bounds) and
        // solid (a box collider). The other pieces stay blank.
        Vector3 size = name.Contains("floor") ? new Vector3(2f, 0.2f, 2f) : name.Contains("wall") ? new Vector3(2f, 2f, 0.2f) : Vector3.zero;
        if (size == Vector3.zero) return;
        var middle = new Vector3(0f, size.y * 0.5f, 0f);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(middle, size) };
        go.AddComponent<MeshRenderer>();
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = middle;
        box.size = size;
    }

    // Adds the token's English word ("SwordBronze" -> "Sword bronze", "wood_wall_half" -> "Wood wall half").
    private static string Word(string token, string name)
    {
        var text = new System.Text.StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (c == '_') { if (text.Length > 0 && text[text.Length - 1] != ' ') text.Append(' '); continue; }
            bool upper = char.IsUpper(c) && i > 0 && !char.IsUpper(name[i - 1]) && name[i - 1] != '_';
            bool digit = char.IsDigit(c) && i > 0 && !char.IsDigit(name[i - 1]) && name[i - 1] != '_';
            if (upper || digit) text.Append(' ');
            text.Append(text.Length == 0 ? char.ToUpperInvariant(c) : upper ? char.ToLowerInvariant(c) : c);
        }
        Localization.instance.AddWord(token.Substring(1), text.ToString());
        return token;
    }

    // ---- values: what weapons, gear and valuables carry (plain, by the item's material tier)

    private static readonly string[][] Tiers =
    {
        new[] { "Wood", "Flint", "Club", "Torch", "Rags", "Leather", "DeerHide", "Antler", "Hammer", "Hoe" },
        new[] { "Bronze", "Copper", "Troll", "Elderbark", "Root", "Cultivator", "Fine" },
        new[] { "Iron", "Banded", "Chitin", "Huntsman", "Fishing" },
        new[] { "Silver", "Wolf", "Drake", "Fenring", "Draugr", "Frost" },
        new[] { "Black", "Needle", "Lox", "Padded", "Serpent", "Gold" },
        new[] { "Carapace", "Mage", "Eldner", "Mistwalker", "Splitner", "Spine", "Crystal", "Lightning", "Fireball", "Ice", "Greenroots", "Clusterbomb", "Shield" },
        new[] { "Flametal", "Ashlands", "Ash", "Ask", "Berzerkr", "Niedhogg", "Dyrnwyn", "Charred", "Thunder", "Blood", "Jotun" },
        new[] { "DeepNorth", "DN" },
    };

    private static int TierOf(string name)
    {
        for (int t = Tiers.Length - 1; t >= 0; t--)
            foreach (string word in Tiers[t])
                if (name.IndexOf(word, System.StringComparison.OrdinalIgnoreCase) >= 0) return t + 1;
        return 1;
    }

    private static void Values(ItemDrop.ItemData.SharedData s, string name)
    {
        s.m_name = Word(s.m_name, name);
        int tier = TierOf(name);
        switch (s.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                float damage = 10f + 15f * (tier - 1) * (s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ? 1.5f : 1f);
                s.m_damages = Damage(name, damage);
                s.m_damagesPerLevel = Damage(name, 6f);
                if (s.m_itemType != ItemDrop.ItemData.ItemType.Ammo) Wear(s, 100f + 50f * tier, 50f);
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                s.m_blockPower = 10f * tier;
                s.m_blockPowerPerLevel = 5f;
                Wear(s, 200f + 50f * tier, 50f);
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder:
                s.m_armor = s.m_itemType == ItemDrop.ItemData.ItemType.Shoulder ? tier : 2f + 4f * (tier - 1);
                s.m_armorPerLevel = 2f;
                Wear(s, 400f + 200f * tier, 200f);
                break;
        }
        switch (name)
        {
            case "Amber": s.m_value = 5; break;
            case "AmberPearl": s.m_value = 10; break;
            case "Ruby": s.m_value = 20; break;
            case "SilverNecklace": s.m_value = 30; break;
            case "Coins": s.m_value = 1; break;
        }
    }

    private static void Wear(ItemDrop.ItemData.SharedData s, float max, float perLevel)
    {
        s.m_useDurability = true;
        s.m_maxDurability = max;
        s.m_durabilityPerLevel = perLevel;
        s.m_canBeReparied = true;
        s.m_maxQuality = 4;
    }

    private static HitData.DamageTypes Damage(string name, float amount)
    {
        var d = new HitData.DamageTypes();
        if (name.StartsWith("Staff"))
        {
            if (name.Contains("Ice") || name.Contains("Frost")) d.m_frost = amount;
            else if (name.Contains("Lightning") || name.Contains("Thunder")) d.m_lightning = amount;
            else if (name.Contains("Fire")) d.m_fire = amount;
            else d.m_blunt = amount;
        }
        else if (name.StartsWith("Club") || name.StartsWith("Mace") || name.StartsWith("Sledge") || name == "Hammer" || name == "Torch")
            d.m_blunt = amount;
        else if (name.StartsWith("Spear") || name.StartsWith("Bow") || name.StartsWith("Arrow") || name.StartsWith("Bolt")
                 || name.StartsWith("Knife") || name.StartsWith("Atgeir") || name.StartsWith("Pickaxe"))
            d.m_pierce = amount;
        else d.m_slash = amount;
        if (name == "ArrowFire" || name == "Torch") d.m_fire = amount / 2f;
        return d;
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
