using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Stats;
using ValheimMMO.UI;

namespace ValheimMMO.Classes {
    /// Ties weapon proficiencies to class identity: an off-class combat weapon refuses to equip and cannot
    /// stay equipped. Off-class gathering tools stay usable at reduced damage.
    [HarmonyPatch]
    public static class Proficiency {
        public enum Use { Yes, ToolOnly, No }

        // Mining and woodcutting gear is the only exception: it remains usable at 25% damage for everyone.
        // Every other off-class combat weapon is locked.
        public const float ToolOnlyDamage = 0.25f;
        static readonly HashSet<Skills.SkillType> CombatSkills = new HashSet<Skills.SkillType> {
            Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs, Skills.SkillType.Polearms, Skills.SkillType.Spears,
            Skills.SkillType.Axes, Skills.SkillType.Bows, Skills.SkillType.Crossbows, Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic,
            Skills.SkillType.Unarmed, Skills.SkillType.Pickaxes };
        static readonly HashSet<Skills.SkillType> GatheringTools = new HashSet<Skills.SkillType> { Skills.SkillType.Axes, Skills.SkillType.Pickaxes };
        static float _nextCheck, _nextMessage;

        public static Use Check(ClassDef cls, ItemDrop.ItemData item, bool armorRule = true) {
            if (cls == null || item == null) return Use.Yes;
            // Items that belong to a specific class are refused to every other class.
            string owner = ClassWeapons.ClassOf(item);
            if (owner != null && owner != cls.Id) return Use.No;
            if (StaffMigration.IsRetired(item)) return Use.No;
            // Armour the class is too light to wear is refused here as well.
            if (armorRule && ArmorWeights.Blocks(cls, item)) return Use.No;
            var type = item.m_shared.m_itemType;
            // Caster off-hands and wands are for Mana classes only.
            if (CasterOffhands.Is(item) || Wands.IsWand(item)) { return cls.Resource == ResourceType.Mana ? Use.Yes : Use.No; }
            // Quivers go only to the classes that can use them.
            if (Quivers.IsQuiver(item)) return Quivers.CanUse(cls) ? Use.Yes : Use.No;
            if (type == ItemDrop.ItemData.ItemType.Shield) return cls.Shields ? Use.Yes : Use.No;
            // Slingshots are usable by every class.
            if (Slingshot.Is(item)) return Use.Yes;
            // Torches and tools are never class-locked.
            if (type == ItemDrop.ItemData.ItemType.Torch || type == ItemDrop.ItemData.ItemType.Tool || !item.IsWeapon())
                return Use.Yes; // trinkets, capes, helmets, armour, arrows, food, other utility gear
            var skill = item.m_shared.m_skillType;
            if (!CombatSkills.Contains(skill) && !QuarterstaffSkill.Is(skill)) return Use.Yes; // fishing rods, instruments and non-combat tools pass
            if (cls.Weapons.Contains(skill)) return Use.Yes;
            // Gathering tools of a non-native class still work at reduced damage. Everything else is locked.
            return GatheringTools.Contains(skill) ? Use.ToolOnly : Use.No;
        }

        public static Use Check(Player p, ItemDrop.ItemData item) { return Check(ClassRegistry.Of(p), item); }
        // A reward fits a class when the class is proficient with it and, for weapons and caster gear,
        // magic items only go to caster classes.
        public static bool RewardFit(string classId, ItemDrop.ItemData item) {
            if (!Proficient(classId, item)) return false;
            var claims = ItemRoles.RoleOfClass(classId);
            if (claims == ItemRole.Caster || claims == ItemRole.Novice) return true;
            if (!item.IsWeapon() && !CasterWeapons.IsCasterGear(item)) return true; // armour/trinket: shape is the gate, not stat type
            return ItemRoles.RoleOf(item) != ItemRole.Caster; // magic gear never goes to a physical class
        }

        /// Whether the class may use the item at all.
        public static bool Proficient(string classId, ItemDrop.ItemData item) {
            return Check(ClassRegistry.Get(classId), item) == Use.Yes;
        }

        public static string TypeName(Skills.SkillType skill) {
            switch (skill) {
                case Skills.SkillType.Swords:        return "swords";
                case Skills.SkillType.Knives:        return "knives";
                case Skills.SkillType.Clubs:         return "maces";
                case Skills.SkillType.Polearms:      return "polearms";
                case Skills.SkillType.Spears:        return "spears";
                case Skills.SkillType.Axes:          return "axes";
                case Skills.SkillType.Bows:          return "bows";
                case Skills.SkillType.Crossbows:     return "crossbows";
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:    return "staffs";
                case Skills.SkillType.Unarmed:       return "fists";
                case Skills.SkillType.Pickaxes:      return "pickaxes";
                default:
                    return QuarterstaffSkill.Is(skill) ? "staffs" : skill.ToString().ToLowerInvariant();
            }
        }

        /// What the item itself is called in a refusal message.
        static string ItemTypeName(ItemDrop.ItemData item) {
            if (Wands.IsWand(item)) return "wands";
            if (Quivers.IsQuiver(item)) return "quivers";
            if (CasterOffhands.Is(item)) return "spell books and orbs";
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? "shields" : TypeName(item.m_shared.m_skillType);
        }

        /// "Swords and shields", "Bows", or "none" for a class that can use none.
        public static string WeaponList(ClassDef cls) {
            var names = cls.Weapons.Where(s => s != Skills.SkillType.Unarmed).Select(TypeName).Distinct().ToList();
            if (cls.Shields) names.Add("shields");
            if (names.Count == 0) return "none";
            var joined = names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1).ToArray()) + " and " + names.Last();
            return char.ToUpperInvariant(joined[0]) + joined.Substring(1);
        }

        /// "Only the Warrior can use axes." for weapons exclusive to a single class, else null.
        public static string ExclusiveNote(ClassDef cls) {
            var mine = cls.Weapons.Where(s => s != Skills.SkillType.Unarmed
                && !ClassRegistry.Classes.Values.Any(o => o != cls && o.Weapons.Contains(s))).Select(TypeName).Distinct().ToList();
            if (mine.Count == 0) return null;
            var joined = mine.Count == 1 ? mine[0] : string.Join(", ", mine.Take(mine.Count - 1).ToArray()) + " and " + mine.Last();
            return "Only the " + cls.Name + " can use " + joined + ".";
        }

        /// Off-class gathering tools deal reduced damage; everything else deals normal damage.
        public static float DamageFactor(Player p, Skills.SkillType skill) {
            var cls = ClassRegistry.Of(p);
            if (cls != null && GatheringTools.Contains(skill) && !cls.Weapons.Contains(skill)) return ToolOnlyDamage;
            return 1f;
        }

        /// Effective skill for a weapon family.
        public static int WeaponSkill(Player p, Skills.SkillType weaponType) {
            return Classes.WeaponSkill.Effective(p, weaponType);
        }

        public static int WeaponSkillCap(Player p) { return Classes.WeaponSkill.Cap(p); }
        public static int Defense(int creatureLevel) { return Classes.WeaponSkill.CapAt(creatureLevel); }

        public static string Why(ClassDef cls, ItemDrop.ItemData item) {
            if (StaffMigration.IsRetired(item)) return RetiredText;
            // Armour refusals explain the weight limit; everything else names the item type.
            return ArmorWeights.Blocks(cls, item) ? ArmorWeights.Why(cls, item) : cls.Name + "s can't use " + ItemTypeName(item);
        }

        public const string RetiredText = "Now a trinket's power";

        static void Refuse(Player p, ClassDef cls, ItemDrop.ItemData item) {
            if (Time.time < _nextMessage) return; _nextMessage = Time.time + 1.5f;
            p.Message(MessageHud.MessageType.Center, Why(cls, item));
        }

        public static bool AllowEquip(Player p, ItemDrop.ItemData item) {
            var cls = ClassRegistry.Of(p);
            if (Check(cls, item) != Use.No) return true;
            Refuse(p, cls, item);
            return false;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Humanoid_EquipItem(Humanoid __instance, ItemDrop.ItemData item, ref bool __result) {
            if (!(__instance is Player p) || p != Player.m_localPlayer || AllowEquip(p, item)) return true;
            __result = false; return false;
        }

        // Mark non-native weapons in the tooltip.
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        static void ItemData_GetTooltip(ItemDrop.ItemData item, ref string __result) {
            var p = Player.m_localPlayer; var cls = p != null ? ClassRegistry.Of(p) : null;
            if (cls == null || item == null) return;
            var use = Check(cls, item);
            if (use == Use.ToolOnly) __result += "\n<color=#ffb347>" + string.Format("Gathering tool for {0}s: {1:0}% damage against creatures", cls.Name, 100f * ToolOnlyDamage) + "</color>";
            else if (use == Use.No) __result += "\n<color=#ff6060>" + Why(cls, item) + "</color>";
        }

        /// Enforce after loot, trades, class switches, or levels: non-native combat weapons cannot remain equipped.
        public static void Tick() {
            var p = Player.m_localPlayer; if (p == null || Time.time < _nextCheck) return; _nextCheck = Time.time + 1f;
            var cls = ClassRegistry.Of(p);
            if (cls == null) return;
            // Armour the class can no longer wear is migrated on the same tick.
            ArmorMigration.ClientCheck(p, cls);
            foreach (var item in p.GetInventory().GetAllItems().Where(i => i.m_equipped || InventoryExt.WeaponSets.InSet(i)).ToList()) {
                if (Check(cls, item) != Use.No) continue;
                InventoryExt.WeaponSets.Remove(p, item);
                if (item.m_equipped) p.UnequipItem(item, false);
                p.Message(MessageHud.MessageType.TopLeft, Why(cls, item) + ": unequipped " + Localization.instance.Localize(item.m_shared.m_name));
            }
        }
    }
}
