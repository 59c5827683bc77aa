/*
 * Answers a group of test-automation commands about caster weapons, wand shooting, off-hands and
 * the Quarterstaff skill, each turning JSON arguments into an anonymous result object.
 * TryHandleCasterWeapons switches on the command name and either sets result and returns true, or
 * returns false so another handler of the partial TestCommands class can try. Most cases act on
 * the player held in Me, but quarterstaff_skill_info reads Player.m_localPlayer instead. They
 * share the helpers RollInfo, WandState, FindCreature, OffhandInfo and CasterInfo with the rest of
 * the class. Several cases change live game state (inventory, equipment, skill levels, creature
 * health); quarterstaff_skill_balance puts back the two levels it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Stats;

namespace ValheimMMO.Automation;

public static partial class TestCommands
{
    // caster-weapon rolling, Spellbound drop checks, the wand-shot bridge and the quarterstaff skill probes;
    // returns false for any other command
    static bool TryHandleCasterWeapons(string cmd, JObject args, out object result)
    {
        // The out parameter must be set before any return, and the default branch relies on this
        // null so unhandled commands leave no result behind.
        result = null;
        switch (cmd)
        {
            // The numeric fields here are fixed literals in this command, while
            // quarterstaffDamage, staffDamageScale, manaCostTable, weapons and the two lists are
            // read from CasterWeapons and CasterOffhands when called. Only those read fields
            // follow changes to the tables.
            case "caster_info":
                result = new
                {
                    level = 0.7f,
                    fiveStar = 1.15f,
                    spellbound = new { order = 0.4f, chaos = 0.3f, primalist = 1f, wander = 1.3f, structure = 1.4f },
                    quarterstaffDamage = ValheimMMO.Loot.CasterWeapons.QuarterstaffDamage,
                    staffFloor = 0.8f,
                    staffSpan = 0.6f,
                    staffDamageScale = ValheimMMO.Loot.CasterWeapons.StaffDamageScale,
                    manaCostTable = ValheimMMO.Loot.CasterWeapons.ManaCostTable,
                    shoot = new
                    {
                        cap = 0.95f,
                        floor = 0.55f,
                        perSkill = 0.6785714f,
                        cost = 1.4f,
                        speed = 30f,
                        range = 45f,
                        speedBase = 0f
                    },
                    casterOffhands = ValheimMMO.Loot.CasterOffhands.All.Select(OffhandInfo).ToArray(),
                    weapons = ValheimMMO.Loot.CasterWeapons.Chance,
                    maxTier = 4,
                    starter = "MMO_WandBirch",
                    price = 60,
                    // every Caster weapon the mod can roll, read from its metadata table rather than hardcoded
                    list = ValheimMMO.Loot.CasterWeapons.All.Select(CasterInfo).ToArray()
                };
                return true;
            // Items without a drop prefab are filtered out first, so the later m_dropPrefab.name
            // reads cannot hit null. The tooltip is localized, split on newlines and cut to its
            // first 8 lines to keep the result short.
            case "caster_items":
            {
                // inventory items that are caster weapons or Spellbound, with the role, roll and tooltip behind each
                result = Me.GetInventory().GetAllItems()
                    .Where(i => i.m_dropPrefab != null && (ValheimMMO.Loot.CasterWeapons.IsCasterWeapon(i.m_dropPrefab.name)
                        || ValheimMMO.Loot.CasterWeapons.IsSpellbound(i))).Select(i => new
                    {
                        prefab = i.m_dropPrefab.name,
                        equipped = i.m_equipped,
                        role = ItemRoles.RoleOf(i).ToString(),
                        roll = RollInfo(i),
                        tooltip = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(i, i.m_quality, false, Game.m_worldLevel)).Split('\n').Take(8).ToArray()
                    }).ToArray();
                return true;
            }
            case "caster_roll":
            {
                // rolls a Caster weapon N times at a tier and rarity, the role left at Any
                string prefab = (string)args["prefab"] ?? throw new ArgumentException("prefab missing");
                // Missing tier, rarity and count fall back to 0, "Rare" and 50. Rarity is parsed
                // case-insensitively, and an unknown name makes Enum.Parse throw.
                int tier = (int?)args["tier"] ?? 0;
                Rarity rarity = (Rarity)Enum.Parse(typeof(Rarity), (string)args["rarity"] ?? "Rare", true);
                int n = (int?)args["n"] ?? 50;
                var rolls = new List<object>();
                // With n of zero or less the loop never runs and an empty array comes back, even
                // for a prefab that does not exist.
                for (int i = 0; i < n; i++)
                {
                    // An unknown prefab throws on the first pass, so the caller gets an error
                    // instead of a partial list of rolls.
                    ItemDrop.ItemData it = LootRoller.MakeGear(prefab, tier, rarity, ItemRole.Any)
                        ?? throw new ArgumentException("no item '" + prefab + "'");
                    rolls.Add(RollInfo(it));
                }

                result = rolls.ToArray();
                return true;
            }
            case "caster_drops":
            {
                // how often rolled drops come up Spellbound, and which of those break the Caster/intellect rule
                int tier = (int?)args["tier"] ?? 0;
                // The defaults are tier 0, 400 attempts, role Caster and rarity Rare; both enums
                // are parsed ignoring case.
                int n = (int?)args["n"] ?? 400;
                ItemRole role = (ItemRole)Enum.Parse(typeof(ItemRole), (string)args["role"] ?? "Caster", true);
                Rarity rarity = (Rarity)Enum.Parse(typeof(Rarity), (string)args["rarity"] ?? "Rare", true);
                int rolled = 0, spellboundCount = 0;
                var byStaff = new Dictionary<string, int>();
                var seenOff = new List<string>();
                for (int i = 0; i < n; i++)
                {
                    // Unlike MakeGear, CreateGear picks the prefab itself from the role and tier,
                    // so the result shows what a normal drop would be.
                    ItemDrop.ItemData it = LootRoller.CreateGear(tier, rarity, role);
                    // A null roll is skipped without counting, so rolls can be lower than n and
                    // the Spellbound rate is spellbound divided by rolls, not by n.
                    if (it == null)
                    {
                        continue;
                    }

                    rolled++;
                    // An item with no drop prefab is counted under the empty key in byStaff.
                    string prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
                    if (CasterWeapons.IsSpellbound(it))
                    {
                        spellboundCount++;
                        // Each Spellbound prefab's count is incremented, starting at 1 the first
                        // time it is seen; for example three Spellbound rolls of one staff give
                        // that prefab a count of 3.
                        byStaff[prefab] = byStaff.TryGetValue(prefab, out int c) ? c + 1 : 1;
                    }
                    // a Spellbound piece that isn't Caster, lacks intellect or carries strength - should stay empty
                    if (CasterWeapons.IsSpellbound(it) && (ItemRoles.RoleOf(it) != ItemRole.Caster
                        || LootRoller.GetItemStat(it, StatType.Intellect) <= 0f || LootRoller.GetItemStat(it, StatType.Strength) > 0f))
                    {
                        // seenOff is a list, so the same prefab is added once per offending roll
                        // and can appear more than once.
                        seenOff.Add(prefab);
                    }
                }

                // one Spellbound piece straight from the pool, capped at tier 4, and the role it lands on
                ItemDrop.ItemData magic = LootRoller.MakeGear(
                    CasterWeapons.SpellboundPool(Mathf.Min(tier, 4)).FirstOrDefault() ?? "Club",
                    Mathf.Min(tier, 4), rarity, ItemRole.Caster, true);
                // magicRole stays null when MakeGear gives no item, which a caller can tell apart
                // from a role label.
                string magicRole = magic != null ? ItemRoles.Label(ItemRoles.RoleOf(magic)) : null;
                result = new
                {
                    tier,
                    rolls = rolled,
                    spellbound = spellboundCount,
                    byStaff,
                    offRole = seenOff,
                    magicRole,
                    // the Spellbound pool at the requested tier
                    pool = CasterWeapons.SpellboundPool(tier)
                };
                return true;
            }
            case "caster_elements":
                // every weapon's element, name and tier, keyed by prefab
                result = CasterWeapons.All.ToDictionary(d => d.Prefab, d => new { element = d.Element.ToString(), name = d.Name, tier = d.Tier });
                return true;
            case "creature_mods":
                // every creature prefab's fire, frost, lightning, poison and spirit damage modifiers
                var mods = new System.Collections.Generic.SortedDictionary<string, string[]>();
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    Character ch = prefab != null ? prefab.GetComponent<Character>() : null;
                    // Null prefabs, prefabs without a Character component and the player prefab
                    // are skipped, so only creatures are listed.
                    if (ch == null || ch is Player)
                    {
                        continue;
                    }

                    HitData.DamageModifiers m = ch.m_damageModifiers;
                    // The array order is fixed as fire, frost, lightning, poison, spirit, so
                    // callers read the five values by position.
                    mods[prefab.name] = new[] { m.m_fire.ToString(), m.m_frost.ToString(), m.m_lightning.ToString(), m.m_poison.ToString(), m.m_spirit.ToString() };
                }

                result = mods;
                return true;
            case "wand_hit":
            {
                // reads the target's health, optionally lands one elemental hit on it, and reports its modifier for that element
                Character tgt = FindCreature(args, out _);
                // Unlike the other enum parses in this handler, this one is case-sensitive, so the
                // element name must match the Combat.Dmg member exactly.
                Combat.Dmg element = (Combat.Dmg)Enum.Parse(typeof(Combat.Dmg), (string)args["element"] ?? "Spirit");
                // Health is read before any hit is applied, so the reported health is the value
                // before the hit. A caller must call again to see the loss.
                float start = tgt.GetHealth();
                // Without a damage argument no hit is made, and the command only reports health
                // and the modifier.
                if (args["damage"] != null)
                {
                    var hit = new HitData
                    {
                        m_skill = Skills.SkillType.ElementalMagic,
                        m_point = tgt.GetCenterPoint(),
                        m_dir = Vector3.forward,
                        // raised per shot so a test burst trains the skill, like a real cast
                        m_skillRaiseAmount = (bool?)args["shot"] ?? true ? 0.0231f : 0f
                    };
                    // The damage lands only on the chosen element's channel of the hit's damage.
                    Combat.SetDamage(ref hit.m_damage, element, (float)args["damage"]);
                    tgt.Damage(hit);
                }

                HitData.DamageModifiers mod = tgt.m_damageModifiers;
                result = new
                {
                    health = start,
                    maxHealth = tgt.GetMaxHealth(),
                    mod = (element == Combat.Dmg.Poison ? mod.m_poison : element == Combat.Dmg.Lightning ? mod.m_lightning
                        : element == Combat.Dmg.Frost ? mod.m_frost : element == Combat.Dmg.Fire ? mod.m_fire : mod.m_spirit).ToString()
                };
                return true;
            }
            case "wand_shoot":
            {
                // start or stop shooting; with no 'on' given it toggles
                bool on = (bool?)args["on"] ?? !ValheimMMO.Loot.Wands.Shooting;
                // The && short-circuits, so Start is only tried when turning on, and held is false
                // whenever the request is off.
                bool held = on && ValheimMMO.Loot.Wands.Start(Me);
                if (!on)
                {
                    ValheimMMO.Loot.Wands.Stop(Me, "bridge", false);
                }

                result = new { requested = on, held, state = WandState() };
                return true;
            }
            case "wand_state":
                result = WandState();
                return true;
            case "wand_equip":
            {
                // rolls a Caster weapon at a tier and rarity, optionally forces its element, and equips it in the wand slot
                string prefab = (string)args["prefab"] ?? "MMO_WandBirch";
                // The tier comes from the argument, then from the weapon's metadata entry, then 0.
                // For the default birch wand with no tier given, the tier is read from its
                // CasterWeapons entry.
                int tier = (int?)args["tier"] ?? CasterWeapons.Get(prefab)?.Tier ?? 0;
                Rarity rarity = (Rarity)Enum.Parse(typeof(Rarity), (string)args["rarity"] ?? "Rare", true);
                ItemDrop.ItemData wand = LootRoller.MakeGear(prefab, tier, rarity, ItemRole.Caster)
                    ?? throw new ArgumentException("no item '" + prefab + "'");
                // The element is parsed ignoring case and then stored as the enum member's own
                // name, so the custom-data value always uses the enum's spelling.
                if ((string)args["element"] != null)
                {
                    wand.m_customData["ValheimMMO.WandElement"] =
                        ((WandElement)Enum.Parse(typeof(WandElement), (string)args["element"], true)).ToString();
                }

                // The wand must be in the inventory before it is equipped. A full inventory throws
                // here, so nothing is equipped and the rolled item is dropped.
                if (!Me.GetInventory().AddItem(wand))
                {
                    throw new InvalidOperationException("bags full");
                }

                // The wand is equipped through the character menu's Wand slot rather than the
                // game's normal equip call.
                ValheimMMO.UI.CharacterMenu.Equip(Me, ValheimMMO.UI.GearSlot.Wand, wand);
                result = WandState();
                return true;
            }
            case "caster_trainer_buy":
            {
                // buys a starter weapon from a class's trainer
                string pick = CasterWeapons.BuyStarter(Me, (string)args["class"] ?? "", out string why);
                // the stocked flag tells an empty shelf from a failed buy
                result = new { bought = pick != null, pick, reason = why, stocked = CasterWeapons.TrainerSells((string)args["class"] ?? ""), price = 60 };
                return true;
            }
            case "offhand_info":
            {
                // the class's shield and resource flags, the equipped off-hand and weapon, the shield gear check,
                // and every caster off-hand in the bags
                ClassDef cls = ClassRegistry.Of(Me);
                // Only the first equipped shield-type item is taken as the off-hand; with none
                // equipped, the offhand fields come out null or false.
                ItemDrop.ItemData held = Me.GetInventory().GetAllItems()
                    .FirstOrDefault(i => i.m_equipped && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
                ItemDrop.ItemData weapon = Me.GetCurrentWeapon();
                // When the player has no class, ClassRegistry.Of gives null and the three cls
                // fields are null through the ?. operator.
                result = new
                {
                    cls = cls?.Id,
                    cls_shields = cls?.Shields,
                    cls_resource = cls?.Resource == ResourceType.Mana,
                    offhand = held?.m_shared.m_name,
                    offhand_is_caster = held != null && CasterOffhands.Is(held),
                    weapon = weapon?.m_shared.m_name, weapon_type = weapon?.m_shared.m_itemType.ToString(),
                    fails = AbilityRunner.MissingGear(Me, new AbilityDef { Needs = AbilityDef.Gear.Shield }),
                    offhands = Me.GetInventory().GetAllItems()
                        .Where(CasterOffhands.Is).Select(i => new { name = i.m_shared.m_name, shield = i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield }).ToArray()
                };
                return true;
            }
            case "quarterstaff_skill_info":
            {
                // the Quarterstaff skill's registration, its paired role and primary stat, and the local player's levels
                Skills.SkillType type = QuarterstaffSkill.Type;
                // registered is false when the skill manager has no definition for this type.
                // description and hasIcon then come out null.
                Skills.SkillDef custom = SkillManager.Instance.GetSkill(type);
                // This case reads Player.m_localPlayer rather than Me, so with no local player the
                // level, elementalLevel and migrated fields are null instead of the command
                // failing.
                Skills skillsInfo = Player.m_localPlayer != null ? Player.m_localPlayer.GetSkills() : null;
                result = new
                {
                    guid = "valheimmmo.quarterstaff", type = (int)type, hash = Math.Abs("valheimmmo.quarterstaff".GetStableHashCode()),
                    registered = custom != null, description = custom?.m_description, hasIcon = custom?.m_icon != null,
                    pairedRole = ItemRoles.RoleOfSkill(type).ToString(), primary = LootRoller.PrimaryFor(type).ToString(),
                    level = skillsInfo != null ? (float?)QuarterstaffSkill.Level(skillsInfo, type) : null,
                    elementalLevel = skillsInfo != null ? (float?)QuarterstaffSkill.Level(skillsInfo, Skills.SkillType.ElementalMagic) : null,
                    migrated = Player.m_localPlayer != null ? (bool?)QuarterstaffSkill.Migrated(Player.m_localPlayer) : null,
                    badge = skillsInfo != null && skillsInfo.GetSkillList().Any(s => s.m_info != null && s.m_info.m_skill == type),
                    category = ValheimMMO.UI.SkillsPanel.CategoryOf(type)
                };
                return true;
            }
            case "quarterstaff_skill_set":
            {
                // set either record's level, optionally clearing the migration mark
                Skills skillsInfo = Me.GetSkills();
                if (args["quarterstaff"] != null)
                {
                    // The quarterstaff level goes through QuarterstaffSkill.SetLevel, while the
                    // elemental record is written directly below.
                    QuarterstaffSkill.SetLevel(skillsInfo, (float)args["quarterstaff"], 0f);
                }

                if (args["elemental"] != null)
                {
                    Skills.Skill elemental = QuarterstaffSkill.Record(skillsInfo, Skills.SkillType.ElementalMagic);
                    elemental.m_level = (float)args["elemental"];
                    // The accumulator is cleared along with the level, so the record starts its
                    // new level with no leftover progress.
                    elemental.m_accumulator = 0f;
                }

                if ((bool?)args["clearMark"] == true)
                {
                    // Removing this custom-data key makes Migrated report false, so a later
                    // quarterstaff_skill_migrate can be tried again.
                    Me.m_customData.Remove("ValheimMMO.QuarterstaffSkill");
                }

                result = new
                {
                    quarterstaff = QuarterstaffSkill.Level(skillsInfo, QuarterstaffSkill.Type),
                    elemental = QuarterstaffSkill.Level(skillsInfo, Skills.SkillType.ElementalMagic),
                    migrated = QuarterstaffSkill.Migrated(Me)
                };
                return true;
            }
            case "quarterstaff_skill_raise":
            {
                // raise the quarterstaff skill, reporting both records so a test can see the raise land on its side only
                Skills skillsInfo = Me.GetSkills();
                float before = QuarterstaffSkill.Level(skillsInfo, QuarterstaffSkill.Type);
                float beforeEle = QuarterstaffSkill.Level(skillsInfo, Skills.SkillType.ElementalMagic);
                float amount = (float?)args["amount"] ?? 1f;
                Skills.Skill main = QuarterstaffSkill.Record(skillsInfo, QuarterstaffSkill.Type);
                Skills.Skill elemental = QuarterstaffSkill.Record(skillsInfo, Skills.SkillType.ElementalMagic);
                // Accumulators are saved as well as levels, because a small raise usually moves
                // only the accumulator and leaves the level the same.
                float accMain = main.m_accumulator, accEle = elemental.m_accumulator;
                skillsInfo.RaiseSkill(QuarterstaffSkill.Type, amount);
                // Despite its name, beforeRaise is read after RaiseSkill and holds the level after
                // the raise.
                float beforeRaise = QuarterstaffSkill.Level(skillsInfo, QuarterstaffSkill.Type);
                // mainMoved counts either a level gain or accumulator growth. eleMoved counts any
                // change to the elemental accumulator, so true means the raise also reached the
                // elemental record.
                result = new
                {
                    quarterstaff = before, quarterstaffAfter = beforeRaise,
                    elemental = beforeEle, elementalAfter = QuarterstaffSkill.Level(skillsInfo, Skills.SkillType.ElementalMagic),
                    mainMoved = beforeRaise > before || main.m_accumulator > accMain,
                    eleMoved = elemental.m_accumulator != accEle
                };
                return true;
            }
            case "quarterstaff_skill_migrate":
            {
                // re-run the one-time migration and report both levels before and after
                Skills skillsInfo = Me.GetSkills();
                float quarterstaffBefore = QuarterstaffSkill.Level(skillsInfo, QuarterstaffSkill.Type);
                float elementalBefore = QuarterstaffSkill.Level(skillsInfo, Skills.SkillType.ElementalMagic);
                // ran is whatever Migrate returns; the levels before and after show what it moved
                // whether or not it ran.
                bool ran = QuarterstaffSkill.Migrate(Me);
                result = new
                {
                    ran, quarterstaffBefore, elementalBefore,
                    quarterstaffAfter = QuarterstaffSkill.Level(skillsInfo, QuarterstaffSkill.Type),
                    elementalAfter = QuarterstaffSkill.Level(skillsInfo, Skills.SkillType.ElementalMagic),
                    migratedAfter = QuarterstaffSkill.Migrated(Me)
                };
                return true;
            }
            case "quarterstaff_skill_balance":
            {
                // the record's balance numbers at one skill level (50 unless given): skill factors, random ranges,
                // damage multipliers, reference weapons and each class's staff proficiency
                float level = (float?)args["level"] ?? 50f;
                Skills skillsInfo = Me.GetSkills();
                Skills.Skill main = QuarterstaffSkill.Record(skillsInfo, QuarterstaffSkill.Type);
                Skills.Skill elemental = QuarterstaffSkill.Record(skillsInfo, Skills.SkillType.ElementalMagic);
                // Only the two levels are saved and put back; accumulators and every other record
                // are left as they are.
                float mainBefore = main.m_level, eleBefore = elemental.m_level;
                main.m_level = level;
                elemental.m_level = level;
                // The stat sheet is taken after both levels are overwritten, so the damage
                // multipliers below use the requested level.
                StatSheet sheet = StatCalculator.Get(Me);
                skillsInfo.GetRandomSkillRange(out float mainMin, out float mainMax, QuarterstaffSkill.Type);
                skillsInfo.GetRandomSkillRange(out float eleMin, out float eleMax, Skills.SkillType.ElementalMagic);
                // per class: its proficiency with the hazel staff and how it lists the quarterstaff and elemental skills
                var map = ClassRegistry.Classes.Values.Select(c =>
                {
                    // If the hazel staff prefab or its ItemDrop is missing, the ?. chain passes
                    // null item data to Proficiency.Check.
                    ItemDrop.ItemData staffData = ObjectDB.instance.GetItemPrefab("MMO_StaffHazel")?.GetComponent<ItemDrop>()?.m_itemData;
                    return new
                    {
                        cls = c.Id,
                        knowledge = Proficiency.Check(c, staffData, true).ToString(),
                        mainKnown = c.Weapons.Contains(QuarterstaffSkill.Type),
                        bonusKnown = c.BonusSkills.Contains(QuarterstaffSkill.Type),
                        bonusMatches = c.BonusSkills.Contains(QuarterstaffSkill.Type) == c.BonusSkills.Contains(Skills.SkillType.ElementalMagic),
                        weaponMatches = c.Weapons.Contains(QuarterstaffSkill.Type) == c.Weapons.Contains(Skills.SkillType.ElementalMagic)
                    };
                }).ToArray();
                // Every field here is evaluated while the temporary levels are in place, before
                // the records are restored below.
                result = new
                {
                    level, mainFactor = skillsInfo.GetSkillFactor(QuarterstaffSkill.Type), elementalFactor = skillsInfo.GetSkillFactor(Skills.SkillType.ElementalMagic),
                    physicalRange = new[] { mainMin, mainMax }, elementalRange = new[] { eleMin, eleMax },
                    damageMultiplier = StatCalculator.DamageMultiplier(sheet, QuarterstaffSkill.Type),
                    globalDamageMultiplier = StatCalculator.DamageMultiplier(sheet, Skills.SkillType.ElementalMagic),
                    refWeapon = LevelSync.RefWeapon(0, QuarterstaffSkill.Type), globalRefWeapon = LevelSync.RefWeapon(0, Skills.SkillType.ElementalMagic),
                    classes = map,
                    staffQualifies = ObjectDB.instance.GetItemPrefab("MMO_StaffHazel")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_skillType == QuarterstaffSkill.Type,
                    birchSkill = ObjectDB.instance.GetItemPrefab("MMO_WandBirch")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_skillType.ToString(),
                    emberwickSkill = ObjectDB.instance.GetItemPrefab("MMO_StaffEmberwick")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_skillType.ToString(),
                    elemental = Skills.SkillType.ElementalMagic.ToString()
                };
                // restore the records so a balance read leaves the character's levels untouched
                main.m_level = mainBefore;
                // Both records get their saved levels back, so after this command the levels are
                // what they were before it.
                elemental.m_level = eleBefore;

                return true;
            }
            default:
                // Unhandled commands return false with result still null, so the caller can pass
                // the command to another handler.
                return false;
        }
    }
}
