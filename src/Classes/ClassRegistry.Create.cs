using System.Collections.Generic;
using ValheimMMO.Loot;
using ValheimMMO.Stats;

namespace ValheimMMO.Classes
{
public static partial class ClassRegistry
{
    // ---- the classes --------------------------------------------------
    //
    // Each creator builds one class and hands it back; the static constructor registers it.
    // Roles name what the class may play ("Tank", "Healer", "DPS": PartyRoles.Can and the finder
    // read them), the same roles its mastery branches carry. Base stats are level 1; growth is
    // added once per level after the first. The primary stat starts at 10 and grows 1 a level, a
    // second stat the class leans on starts at 8 and grows 0.5, the rest start at 5 (as without a
    // class), and Stamina grows 1 a level for everyone (as without a class).

    private static ClassDef CreateWarrior()
    {
        var def = new ClassDef
        {
            Id = "warrior", Name = "Warrior",
            Description = "A fighter of the front line. Blows dealt and taken fill Rage, spent on cleaves, crushing blows and shouts. Holds enemies with Provoke and a shield, or fights with a weapon in each hand.",
            Roles = "Tank, DPS",
            Drawback = "No Mana and no healing for others. Rage starts every fight empty and fades out of combat.",
            IconItem = "AxeBronze", ColorHex = "#c79c6e",
            Resource = ResourceType.Rage,
            Weapons = new HashSet<Skills.SkillType> { Skills.SkillType.Axes, Skills.SkillType.Swords, Skills.SkillType.Clubs, Skills.SkillType.Knives },
            Shields = true,
            Armor = ArmorKinds.Leather | ArmorKinds.Mail | ArmorKinds.Plate,
            BonusSkills = new HashSet<Skills.SkillType> { Skills.SkillType.Axes },
            BonusSkillDamage = 0.1f,
            BaseStats = StatSheet.Of(10f, 5f, 5f, 5f),
            GrowthStats = StatSheet.Of(1f, 0f, 0f, 1f),
        };
        AddWarriorAbilities(def);
        return def;
    }

    private static ClassDef CreateRanger()
    {
        var def = new ClassDef
        {
            Id = "ranger", Name = "Ranger",
            Description = "A hunter who fights from range with bow or crossbow. Energy comes back in steady ticks; Dash, traps and marks keep the prey where the arrows want it.",
            Roles = "DPS",
            Drawback = "Leather armor only and no shield: weak once enemies reach it.",
            IconItem = "BowFineWood", ColorHex = "#abd473",
            Resource = ResourceType.Energy,
            Weapons = new HashSet<Skills.SkillType> { Skills.SkillType.Bows, Skills.SkillType.Crossbows, Skills.SkillType.Spears, Skills.SkillType.Knives },
            Shields = false,
            Armor = ArmorKinds.Leather,
            BonusSkills = new HashSet<Skills.SkillType> { Skills.SkillType.Bows, Skills.SkillType.Crossbows },
            BonusSkillDamage = 0.1f,
            BaseStats = StatSheet.Of(5f, 10f, 5f, 5f),
            GrowthStats = StatSheet.Of(0f, 1f, 0f, 1f),
        };
        AddRangerAbilities(def);
        return def;
    }

    private static ClassDef CreateRuneguard()
    {
        var def = new ClassDef
        {
            Id = "runeguard", Name = "Runeguard",
            Description = "A rune-carver with mace or sword and shield. Runes strike, ward and mend: hold the line, heal the group, or bring the storm down on one foe.",
            Roles = "Tank, Healer, DPS",
            Drawback = "Every rune costs Mana, and it runs dry in a long fight; Odin's Gift takes all of it.",
            IconItem = "MaceBronze", ColorHex = "#f58cba",
            Resource = ResourceType.Mana,
            Weapons = new HashSet<Skills.SkillType> { Skills.SkillType.Clubs, Skills.SkillType.Swords },
            Shields = true,
            Armor = ArmorKinds.Leather | ArmorKinds.Mail | ArmorKinds.Plate,
            BonusSkills = new HashSet<Skills.SkillType> { Skills.SkillType.Clubs },
            BonusSkillDamage = 0.1f,
            BaseStats = StatSheet.Of(10f, 5f, 8f, 5f),
            GrowthStats = StatSheet.Of(1f, 0f, 0.5f, 1f),
        };
        AddRuneguardAbilities(def);
        return def;
    }

    private static ClassDef CreateVolva()
    {
        var def = new ClassDef
        {
            Id = "volva", Name = "Völva",
            Description = "A seeress of seiðr. Mends and life threads keep the group standing, spirit wards turn blows aside, and hexes, withering and doom rot the foe from within.",
            Roles = "Healer, DPS",
            Drawback = "Cloth armor only and no shield: fragile once enemies reach her.",
            IconItem = "StaffShield", ColorHex = "#b48cff",
            Resource = ResourceType.Mana,
            Weapons = new HashSet<Skills.SkillType> { QuarterstaffSkill.Type, Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic, Skills.SkillType.Clubs, Skills.SkillType.Knives },
            Shields = false,
            Armor = ArmorKinds.Cloth,
            BonusSkills = new HashSet<Skills.SkillType> { QuarterstaffSkill.Type, Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic },
            BonusSkillDamage = 0.1f,
            BaseStats = StatSheet.Of(5f, 5f, 10f, 5f),
            GrowthStats = StatSheet.Of(0f, 0f, 1f, 1f),
        };
        AddVolvaAbilities(def);
        return def;
    }

    private static ClassDef CreateStormcaller()
    {
        var def = new ClassDef
        {
            Id = "stormcaller", Name = "Stormcaller",
            Description = "A galdr-caster of fire, frost and lightning: bolts for one foe, and storms, blizzards and meteors for the whole pack.",
            Roles = "DPS",
            Drawback = "Cloth armor only and no shield, and most spells need a cast and cost Mana.",
            IconItem = "StaffLightning", ColorHex = "#69ccf0",
            Resource = ResourceType.Mana,
            Weapons = new HashSet<Skills.SkillType> { QuarterstaffSkill.Type, Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic, Skills.SkillType.Clubs, Skills.SkillType.Knives, Skills.SkillType.Swords },
            Shields = false,
            Armor = ArmorKinds.Cloth,
            BonusSkills = new HashSet<Skills.SkillType> { QuarterstaffSkill.Type, Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic },
            BonusSkillDamage = 0.1f,
            BaseStats = StatSheet.Of(5f, 5f, 10f, 5f),
            GrowthStats = StatSheet.Of(0f, 0f, 1f, 1f),
        };
        AddStormcallerAbilities(def);
        return def;
    }

    private static ClassDef CreateThul()
    {
        var def = new ClassDef
        {
            Id = ThulId, Name = "Thul",
            Description = "The hall's speaker, with spear and shield. Deeds fill Renown and set staves; a full line of staves is spoken as a verse for the whole party: iron, blood, mead or night.",
            Roles = "Healer, DPS",
            Drawback = "Every fight starts with no Renown, and it fades when nothing happens for a while.",
            IconItem = "SpearBronze", ColorHex = "#e8a33d",
            Resource = ResourceType.Renown,
            Weapons = new HashSet<Skills.SkillType> { Skills.SkillType.Spears },
            Shields = true,
            Armor = ArmorKinds.Leather | ArmorKinds.Mail,
            BonusSkills = new HashSet<Skills.SkillType> { Skills.SkillType.Spears },
            BonusSkillDamage = 0.1f,
            BaseStats = StatSheet.Of(8f, 5f, 10f, 5f),
            GrowthStats = StatSheet.Of(0.5f, 0f, 1f, 1f),
        };
        AddThulAbilities(def);
        return def;
    }
}
}
