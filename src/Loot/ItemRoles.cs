using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Stats;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// What an item is BUILT for: melee, ranged, caster or hall. Caster gear, quivers and shields
    /// answer first, then a stored role, then a weapon's skill type: bows and crossbows roll
    /// ranged, magic and quarterstaff skills caster, every other weapon melee.
    /// </summary>
    public static class ItemRoles
    {
        /// <summary>
        /// Custom-data key for a stored role. A value Enum.TryParse can't read is ignored, and the
        /// weapon skill decides instead.
        /// </summary>
        public const string KeyRole = "ValheimMMO.Role";

        /// <summary>
        /// Order is the rule: caster gear, quivers and shields beat any stored role, and a stored
        /// role beats the weapon skill. A non-weapon with no stored role is Any.
        /// </summary>
        public static ItemRole RoleOf(ItemDrop.ItemData item)
        {
            if (CasterWeapons.IsCasterGear(item)) return ItemRole.Caster;
            if (Quivers.IsQuiver(item)) return ItemRole.Ranged;   // a quiver is pure agility gear
            if (IsShield(item)) return ItemRole.Melee;             // a shield is pure tank - never roll it caster
            if (item.m_customData.TryGetValue(KeyRole, out var s) && System.Enum.TryParse(s, out ItemRole r)) return r;
            if (item.IsWeapon()) return RoleOfSkill(item.m_shared.m_skillType);
            return ItemRole.Any;
        }

        /// <summary>Whether an item rolls caster stats: caster-roled gear, except armor pieces,
        /// helmets, chests, legs and shoulders.</summary>
        public static bool HasCasterStats(ItemDrop.ItemData item)
        {
            if (item == null || RoleOf(item) != ItemRole.Caster) return false;
            if (ArmorPieces.IsPiece(item)) return false;
            if (item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest
                || item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder) return false;
            return true;
        }

        /// <summary>Whether an item gets the extra caster roll: caster gear does, jewelry and
        /// utility items don't.</summary>
        public static bool HasExtraCasterRoll(ItemDrop.ItemData item)
        {
            // Caster gear keeps the extra roll even when it is jewelry or utility. Other
            // caster-roled items lose it there.
            return HasCasterStats(item) && (CasterWeapons.IsCasterGear(item)
                || (!Jewelry.IsJewelry(item) && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility));
        }

        /// <summary>Whether an item is a shield that isn't caster gear.</summary>
        public static bool IsShield(ItemDrop.ItemData item) =>
            item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && !CasterWeapons.IsCasterGear(item);

        /// <summary>
        /// The listed skills decide first. Every other skill is melee unless QuarterstaffSkill.Is
        /// claims it.
        /// </summary>
        public static ItemRole RoleOfSkill(Skills.SkillType skill)
        {
            switch (skill)
            {
                case Skills.SkillType.Bows:
                case Skills.SkillType.Crossbows:
                    return ItemRole.Ranged;
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                    return ItemRole.Caster;
                default:
                    return QuarterstaffSkill.Is(skill) ? ItemRole.Caster : ItemRole.Melee;
            }
        }

        /// <summary>The role a class fights with - what its gear is built for. Warriors and
        /// Runeguards melee, Rangers ranged, Volva and Stormcallers caster, the Thul hall.</summary>
        public static ItemRole RoleOfClass(string classId)
        {
            // Ids match exactly and case-sensitively. An unknown class gets Any, so in
            // CanNeed(role, classId) only role-less items match it.
            switch (classId)
            {
                case "warrior": return ItemRole.Melee;
                case "ranger": return ItemRole.Ranged;
                case "runeguard": return ItemRole.Melee;
                case "volva":
                case "stormcaller": return ItemRole.Caster;
                case "thul": return ItemRole.Hall;
                default: return ItemRole.Any;
            }
        }

        /// <summary>The spec a player has put the most mastery points into: tank wins over damage
        /// only when ahead of it, healer only when ahead of both; everything else is damage.</summary>
        public static MasteryTrees.SpecRole SpecOfPlayer(Player p)
        {
            int dmg = MasteryTrees.SpecPoints(p, MasteryTrees.SpecRole.Damage);
            int tank = MasteryTrees.SpecPoints(p, MasteryTrees.SpecRole.Tank);
            int heal = MasteryTrees.SpecPoints(p, MasteryTrees.SpecRole.Healer);
            // Ties go to damage over tank and to tank over healer, and with no points spent it is
            // damage. For example, damage 3, tank 5, healer 5 gives tank.
            if (tank > dmg && tank >= heal) return MasteryTrees.SpecRole.Tank;
            if (heal > dmg && heal > tank) return MasteryTrees.SpecRole.Healer;
            return MasteryTrees.SpecRole.Damage;
        }

        /// <summary>What an item is rolled to serve: weapons, ranged and role-less gear always roll
        /// damage; other gear rolls damage 60% of the time, otherwise healing for caster and hall
        /// gear and defense for the rest.</summary>
        public static StatFocus RollFocus(ItemRole role, bool weapon)
        {
            if (weapon || role == ItemRole.Ranged || role == ItemRole.Any) return StatFocus.Damage;
            // Random.value runs from 0 to 1, so about 60% of the rolls that reach here land on
            // damage.
            if (Random.value >= 0.4f) return StatFocus.Damage;
            return role == ItemRole.Caster || role == ItemRole.Hall ? StatFocus.Healing : StatFocus.Defense;
        }

        /// <summary>The stat a role's gear is built for: rangers agility, casters and hall
        /// intellect, everyone else strength. A defensive roll uses stamina instead.</summary>
        public static StatType MainStat(ItemRole role, StatFocus focus = StatFocus.Damage)
        {
            // Defense overrides the role. A healing focus falls through and takes the role's stat,
            // as damage does.
            if (focus == StatFocus.Defense) return StatType.Stamina;
            return role switch
            {
                ItemRole.Ranged => StatType.Agility,
                ItemRole.Caster or ItemRole.Hall => StatType.Intellect,
                _ => StatType.Strength
            };
        }

        public static string Label(ItemRole role)
        {
            switch (role)
            {
                case ItemRole.Melee: return "Warrior item";
                case ItemRole.Ranged: return "Ranger item";
                case ItemRole.Caster: return "Caster item";
                case ItemRole.Hall: return "Thul item";
                default: return "Any class";
            }
        }

        /// <summary>A display label for a rolled item so players see what it's BUILT for: a class
        /// weapon by its wielder, role gear by its role, role-less gear by who can wear it.</summary>
        public static string Label(ItemDrop.ItemData item)
        {
            string wielder = ClassWeapons.RoleLabel(item);
            if (wielder != null) return wielder;
            var role = RoleOf(item);
            // Role-less gear shows who can wear it, or "Any class" when the weights give no label.
            return role != ItemRole.Any ? Label(role) : ArmorWeights.WearersLabel(item) ?? Label(role);
        }

        /// <summary>Whether a class can need this item. Legendary, class-weapon and named items
        /// belong to their class; armor the class's weights block is out; weapons and shields
        /// (not torches) follow proficiency; hall mail its needers; everything else the role.</summary>
        public static bool CanNeed(ItemDrop.ItemData item, string classId)
        {
            // Owner checks decide outright and run before the weight block, so a class's own item
            // is never refused for its armor weight.
            string legend = Legendaries.ClassOf(item);
            if (legend != null) return legend == classId;
            string wielder = ClassWeapons.ClassOf(item);
            if (wielder != null) return wielder == classId;
            string named = NamedItems.ClassOf(item);
            if (named != null) return named == classId;
            if (ArmorWeights.BlocksType(ClassRegistry.Get(classId), item)) return false;
            bool bespoke = item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            // Torches skip proficiency and fall through to the hall-mail and role checks.
            if (bespoke && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
                return Proficiency.Proficient(classId, item);
            if (HallMail.Is(item))
                return System.Array.IndexOf(HallMail.Needers, classId) >= 0;
            // Anything else matches on role, and role-less items suit every class.
            return CanNeed(RoleOf(item), classId);
        }

        /// <summary>Whether a combat role belongs to a class's gear. A role-less item belongs to
        /// any class.</summary>
        public static bool CanNeed(ItemRole itemRole, string classId) =>
            itemRole == ItemRole.Any || itemRole == RoleOfClass(classId);

        /// <summary>Can this prefab appear in a drop for the given role? Wands and caster offhands
        /// drop for casters, quivers for rangers, shields for melee and hall; hall mail with a forced
        /// role drops for that role and weighted armor for whoever can wear its weight. Hall drops
        /// take non-weapons and thul-proficient melee weapons; otherwise weapons must match the
        /// role's skill.</summary>
        public static bool PrefabFits(string prefabName, ItemRole role)
        {
            // With Any role, or no ObjectDB to look the prefab up in, every prefab fits. An
            // unknown prefab never fits.
            if (role == ItemRole.Any || ObjectDB.instance == null) return true;
            GameObject go = ObjectDB.instance.GetItemPrefab(prefabName);
            if (go == null) return false;
            ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData;
            // Name checks run before the shield test, so a caster offhand that is also a shield
            // drops only for casters.
            if (CasterWeapons.IsWandPrefab(prefabName) || CasterOffhands.IsPrefab(prefabName))
                return role == ItemRole.Caster;
            if (Quivers.IsQuiverPrefab(prefabName)) return role == ItemRole.Ranged;
            if (IsShield(item)) return role == ItemRole.Melee || role == ItemRole.Hall;
            ItemRole? forced = HallMail.ForcedRole(prefabName);
            // A forced role beats armor weight.
            if (forced.HasValue) return role == forced.Value;
            if (ValheimMMO.Classes.ArmorWeights.IsWeighted(item))
                return ValheimMMO.Classes.ArmorWeights.RoleCanWear(role, ValheimMMO.Classes.ArmorWeights.OfPrefab(prefabName, item.m_shared.m_itemType));
            if (role == ItemRole.Hall)
                return !item.IsWeapon() || (RoleOfSkill(item.m_shared.m_skillType) == ItemRole.Melee
                                            && Proficiency.Proficient("thul", item));
            // Outside hall drops, non-weapons always fit and weapons must match the role by skill.
            return !item.IsWeapon() || RoleOfSkill(item.m_shared.m_skillType) == role;
        }
    }
}
