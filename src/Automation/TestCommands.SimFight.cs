/*
 * Test-automation commands that outfit a class character with rolled gear and run measured fights
 * against spawned or adopted creatures. GearSetRolled strips earlier setup from the inventory,
 * picks the strongest usable weapon and armor at or below the tier, rolls their rarity, equips
 * them and reports the resulting stats. SimFight replaces the shared _sim state, and SpawnWave
 * then fills _sim.Pack and _sim.PackStart in matching index order. WaveDamage reads those two
 * lists pairwise, and SimResult reports either the stored result or in-progress numbers. SpawnWave
 * and WaveDamage dereference _sim, so a SimFight call has to come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Loot;
using ValheimMMO.Stats;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Automation;

public static partial class TestCommands
{
    /// <summary>
    /// Returns an anonymous summary of what was equipped, worn and missing, plus the stats it
    /// produces. rarityName falls back to Rare when it is null or unparseable. extra carries
    /// optional keys: jewelry, shield, wand, offhand, weapon, proc, onUse, pieces and element.
    /// </summary>
    private static object GearSetRolled(Player p, int tier, string rarityName, string focusName,
        bool average, JObject extra)
    {
        var wantJewelry = (bool?)extra["jewelry"] ?? false;
        // wantShield stays null when the key is absent, so that absence and an explicit false
        // differ; only false suppresses the shield slot below.
        var wantShield  = (bool?)extra["shield"];
        var wandArg     = extra["wand"];
        var offhandArg  = extra["offhand"];
        string name     = (string)extra["weapon"];
        string proc     = (string)extra["proc"];
        string onUse    = (string)extra["onUse"];

        // Returns the prefab's own item data, not a new item, so it is only used to inspect and
        // score candidates. It gives null for an unknown prefab or one without ItemDrop.
        ItemDrop.ItemData Make(string prefab) => ObjectDB.instance.GetItemPrefab(prefab)
            ?.GetComponent<ItemDrop>()?.m_itemData;

        // Weapons score by total damage, everything else by armor.
        static float Power(ItemDrop.ItemData db)
        {
            // Both scores are taken at quality 1, so candidates from different prefabs compare on
            // their base values.
            if (!db.IsWeapon()) return db.GetArmor(1, 0f);
            return db.GetDamage(1, 0f).GetTotalDamage();
        }

        var g = ClassRegistry.Of(p) ?? throw new InvalidOperationException("no class");
        var rarity = Enum.TryParse<Rarity>(rarityName ?? "Rare", true, out var r) ? r : Rarity.Rare;

        // Strip what an earlier setup left behind: jewelry, equipable gear and armor pieces.
        var inv = p.GetInventory();
        // Jewelry is removed only when the jewelry key is present (even as false) or onUse is
        // given, so a plain call keeps the worn jewelry.
        if (extra["jewelry"] != null || onUse != null)
            foreach (var item in inv.GetAllItems().Where(i => Jewelry.IsJewelry(i) || i.m_customData.ContainsKey("ValheimMMO.JewelrySlot")).ToList())
                inv.RemoveItem(item);
        // Each query is snapshotted with ToList because items are removed while the inventory is
        // being walked. Equipped items are unequipped before removal.
        foreach (var item in inv.GetAllItems().Where(i => i.IsEquipable() && !Jewelry.IsJewelry(i)
                 && i.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility
                 && i.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool).ToList())
        {
            if (item.m_equipped) p.UnequipItem(item, false);
            inv.RemoveItem(item);
        }
        foreach (var item in inv.GetAllItems().Where(ArmorPieces.IsPiece).ToList())
            inv.RemoveItem(item);

        var equipped = new List<string>();
        var made = new List<KeyValuePair<string, ItemDrop.ItemData>>();
        var missing = new List<string>();
        // role is passed to every rarity roll in Rolled and in the armor-piece loop.
        var role = ItemRoles.RoleOfClass(g.Id);
        // The weapon skills the class's starter pick prefers.
        var wantWeapon = g.Weapons.Contains(Skills.SkillType.Bows) ? new[] { Skills.SkillType.Bows }
            : g.Weapons.Contains(Skills.SkillType.ElementalMagic)
                ? new[] { Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic, QuarterstaffSkill.Type }
            : new Skills.SkillType[0];
        // weapon holds the prefab's data used for scoring, not the rolled copy in the bag; the dmg
        // figure in the result is read from it.
        ItemDrop.ItemData weapon = null;
        string weaponPrefab = null;
        // Makes one item of the prefab with the asked rarity roll and puts it in the bag; made keeps
        // it for the equip pass below.
        ItemDrop.ItemData Rolled(string prefab)
        {
            var item = ItemCodec.NewItem(prefab, 1, 1);
            // A failure is recorded in missing rather than thrown, so one absent prefab doesn't
            // abort the whole set.
            if (item == null) { missing.Add(prefab); return null; }
            // An empty or unknown focus name rolls with Defense focus.
            var focus = Enum.TryParse<StatFocus>(focusName ?? "", true, out var f) ? f : StatFocus.Defense;
            if (average) AverageRarity(item, rarity, tier, role, focus);
            else LootRoller.ApplyRarity(item, rarity, tier, role, focus, true, true);
            // "(bags)" marks an item that was made but didn't fit in the inventory.
            if (!inv.AddItem(item)) { missing.Add(prefab + " (bags)"); return null; }
            return item;
        }
        void AddRolled(string prefab)
        {
            var item = Rolled(prefab);
            if (item != null) { made.Add(new KeyValuePair<string, ItemDrop.ItemData>(prefab, item)); equipped.Add(prefab); }
        }
        if (!string.IsNullOrEmpty(name))
        {
            // An explicit `weapon` that fails proficiency still throws — that probe is meant to loud-fail
            weapon = Make(name) ?? throw new ArgumentException("no weapon " + name);
            if (Proficiency.Check(g, weapon, true) != Proficiency.Use.Yes)
                throw new ArgumentException(g.Name + " can't use " + name);
            weaponPrefab = name;
        }
        // There are two passes. named=true accepts only the class's preferred skills; named=false
        // accepts any usable weapon. For example, a bow class gets a bow from the first pass, and
        // only when no bow exists at or below the tier does the second pass take whatever scores
        // best.
        foreach (bool named in new[] { true, false })
        {
            if (weaponPrefab != null) break;                               // explicit pick has spoken
            if (named && wantWeapon.Length == 0) continue;                 // no branch named → the starter is a fallback
            // The tier loop stops at the first tier that yields any pick, so a higher-tier weapon
            // wins even if a lower tier holds a stronger one. Inside a tier, every prefab is
            // compared by Power.
            for (int t = tier; t >= 0 && weaponPrefab == null; t--)
                foreach (var pfb in LootRoller.TierPrefabs(t))
                {
                    var w = Make(pfb);
                    // Shields count as weapons here and are skipped, as are non-weapons and
                    // unknown prefabs.
                    if (w == null || !w.IsWeapon() || w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) continue;
                    if (Proficiency.Check(g, w, true) != Proficiency.Use.Yes) continue;
                    if (w.m_shared.m_skillType is Skills.SkillType.Pickaxes or Skills.SkillType.Unarmed) continue;
                    if (named && !wantWeapon.Contains(w.m_shared.m_skillType)) continue;
                    // The comparison is strictly greater, so on equal power the first prefab
                    // listed for the tier is kept.
                    if (weapon == null || Power(w) > Power(weapon)) { weapon = w; weaponPrefab = pfb; }
                }
        }
        // This runs before any other AddRolled, so when a weapon exists it is made[0]. That is
        // what the proc line relies on.
        if (weaponPrefab != null)
            AddRolled(weaponPrefab);
        // The proc is stored only when its name matches an entry in Specials.Procs; an unknown
        // name is dropped without a missing entry.
        if (proc != null && made.Count > 0 && Specials.Procs.Any(e => e.Name == proc))
            made[0].Value.m_customData["ValheimMMO.Proc"] = proc;

        // Bows and crossbows get a stack of the tier's ammo, equipped.
        if (weapon != null && weapon.m_shared.m_skillType is Skills.SkillType.Bows or Skills.SkillType.Crossbows)
        {
            // Both tables have eight entries indexed by the clamped tier, so any tier above 7 uses
            // the last entry. For example, tier 9 clamps to index 7.
            var arrows = new[] { "ArrowFlint", "ArrowBronze", "ArrowIron", "ArrowObsidian", "ArrowNeedle",
                "ArrowCarapace", "ArrowCharred", "ArrowCharred" };
            var bolts = new[] { "BoltBone", "BoltBone", "BoltIron", "BoltIron", "BoltBlackmetal",
                "BoltCarapace", "BoltCharred", "BoltCharred" };
            var ammo = ItemCodec.NewItem((weapon.m_shared.m_skillType == Skills.SkillType.Bows
                ? arrows : bolts)[Mathf.Clamp(tier, 0, 7)], 100, 1);
            // Ammo is equipped at once instead of in the equip pass; a missing drop prefab is
            // reported as "ammo".
            if (ammo != null && inv.AddItem(ammo)) { p.EquipItem(ammo); equipped.Add(ammo.m_dropPrefab?.name ?? "ammo"); }
        }

        // oneHanded gates both the shield slot and the caster offhand.
        bool oneHanded = weapon != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;

        var pieceSlots = new List<ItemDrop.ItemData.ItemType>
        {
            ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Shoulder
        };
        // A shield is added only for classes allowed shields and holding a one-handed weapon, and
        // only when extra.shield isn't false.
        if (g.Shields && oneHanded && wantShield != false) pieceSlots.Add(ItemDrop.ItemData.ItemType.Shield);

        foreach (var slot in pieceSlots)
        {
            string pick = null;
            float bestScore = -1f;
            for (int t = tier; t >= 0 && pick == null; t--)
                foreach (var pfb in LootRoller.TierPrefabs(t))
                {
                    var d = Make(pfb);
                    // Caster offhands share the Shield type, so they are excluded to keep books
                    // and orbs out of the shield pick. Pieces the class's armor weight blocks are
                    // skipped too.
                    if (d == null || d.m_shared.m_itemType != slot
                        || CasterOffhands.Is(d)
                        || ArmorWeights.Blocks(g, d, false)) continue;
                    float score = slot == ItemDrop.ItemData.ItemType.Shield
                        ? d.m_shared.m_blockPower
                        : Power(d);
                    // bestScore starts at -1, so the first candidate with a non-negative score is
                    // taken. A slot with no candidate stays empty and adds no missing entry.
                    if (score > bestScore) { pick = pfb; bestScore = score; }
                }
            if (pick != null)
                AddRolled(pick);
        }

        // pieces defaults to true. Each ArmorPieces slot gets the class's starter definition for
        // the tier, rolled like the rest and equipped directly through the character menu rather
        // than in the equip pass.
        if ((bool?)extra["pieces"] ?? true)
            foreach (var slot in ArmorPieces.AllSlots)
            {
                var def = ArmorPieces.StarterDef(g, slot, tier);
                var item = def != null
                    ? ItemCodec.NewItem(def.Prefab, 1, 1)
                    : null;
                // A slot without a definition, or whose prefab can't be made, is reported as
                // "piece <slot>".
                if (item == null) { missing.Add("piece " + slot); continue; }

                var focus = Enum.TryParse<StatFocus>(focusName ?? "", true, out var f) ? f : StatFocus.Defense;
                if (average) AverageRarity(item, rarity, tier, role, focus);
                else LootRoller.ApplyRarity(item, rarity, tier, role, focus, true, true);

                if (!inv.AddItem(item)) { missing.Add(def.Prefab + " (bags)"); continue; }
                CharacterMenu.Equip(p, ArmorPieces.GearSlotOf(slot), item);
                equipped.Add(def.Prefab);
            }

        // Caster offhand from the catalog: a book by default, "orb" or a named prefab on request.
        string offhand = null;
        // Mana classes with a one-handed weapon get an offhand only when extra.offhand is present
        // and not false. true means a book, "orb" means a non-book, and any other string is looked
        // up by name, falling back to the highest-ranked entry.
        if (g.Resource == ResourceType.Mana && oneHanded && offhandArg != null
            && (offhandArg.Type != JTokenType.Boolean || (bool)offhandArg))
        {
            var want = offhandArg.Type == JTokenType.String ? (string)offhandArg : "book";
            var ranked = CasterOffhands.All.Where(o => o.Tier <= tier)
                .OrderByDescending(o => o.Tier).ToList();
            // ranked is sorted by descending tier, so FirstOrDefault yields the highest tier the
            // set allows.
            var d = want == "book" ? ranked.FirstOrDefault(o => o.Book)
                : want == "orb" ? ranked.FirstOrDefault(o => !o.Book)
                : CasterOffhands.Get(want) ?? ranked.FirstOrDefault();
            if (d != null) { offhand = d.Prefab; AddRolled(d.Prefab); }
        }
        // This equip pass covers the weapon, shield, armor slots and offhand collected in made.
        // Already equipped items are skipped, and a refused equip is recorded under the item's
        // prefab.
        foreach (var pair in made)
        {
            if (pair.Value.m_equipped) continue;
            if (!p.EquipItem(pair.Value)) missing.Add(pair.Key);
        }

        var worn = new List<string>();
        // Puts the prefab in a gear slot of the character menu: rolled, or plain carrying the asked
        // on-use effect.
        void Wear(string prefab, string slot, bool rolled)
        {
            // Rolled items already went into the bag inside Rolled and logged their own failures,
            // so only plain items are added and logged here.
            var item = rolled ? Rolled(prefab) : ItemCodec.NewItem(prefab, 1, 1);
            if (item == null) { if (!rolled) missing.Add(prefab); return; }
            // The on-use tag goes only on plain items; with jewelry requested the trinket is
            // rolled and carries no onUse.
            if (!rolled && onUse != null) item.m_customData[Specials.KeyOnUse] = onUse;
            if (!rolled && !inv.AddItem(item)) { missing.Add(prefab + " (bags)"); return; }
            // slot must be a GearSlot member name, or Enum.Parse throws.
            CharacterMenu.Equip(p, (GearSlot)Enum.Parse(typeof(GearSlot), slot), item);
            worn.Add(slot + ":" + prefab);
        }
        // Jewelry fills the neck, both rings and the first trinket. Otherwise an onUse request
        // alone puts a plain trinket in Trinket1.
        if (wantJewelry)
        {
            Wear("MMO_Necklace", "Neck", true);
            Wear("MMO_Ring", "Ring1", true);
            Wear("MMO_Ring", "Ring2", true);
            Wear("MMO_Trinket", "Trinket1", true);
        }
        else if (onUse != null)
            // any on-use item rides a trinket — the slot onUse reads
            Wear("MMO_Trinket", "Trinket1", false);

        string wand2 = null;
        // A wand is worn by mana classes unless CasterWeapons.WandBlocked returns non-null, and
        // only when extra.wand is absent, a string, or true.
        if (g.Resource == ResourceType.Mana && CasterWeapons.WandBlocked(p) == null
            && (wandArg == null || wandArg.Type != JTokenType.Boolean || (bool)wandArg))
        {
            foreach (var w in inv.GetAllItems().Where(Wands.IsWand).ToList())
                inv.RemoveItem(w);                              // no stray 2nd wand from earlier setup
            // a named wand, else the best one the tier allows
            var pick = wandArg != null && wandArg.Type == JTokenType.String
                ? (string)wandArg
                : CasterWeapons.All.Where(w => w.Tier <= tier).OrderByDescending(w => w.Tier)
                    .Select(w => w.Prefab).FirstOrDefault();
            if (pick != null)
            {
                Wear(pick, "Wand", true);
                // Earlier wands were removed above, so the first wand found is the one just worn
                // when it fit. The element name parses case-insensitively and throws on an unknown
                // value.
                var wandItem = inv.GetAllItems().FirstOrDefault(Wands.IsWand);
                if (wandItem != null && (string)extra["element"] != null)
                    wandItem.m_customData["ValheimMMO.WandElement"] =
                        ((WandElement)Enum.Parse(typeof(WandElement), (string)extra["element"], true)).ToString();
                wand2 = pick;
            }
        }

        // The on-use item must resolve — a wrong prefab would silently measure an absent buff
        if (onUse != null && Specials.FindOnUse(onUse) == null)
            missing.Add("onUse " + onUse);

        // The cache is invalidated first so the reported stats reflect the gear just equipped.
        StatCalculator.Invalidate();
        var s = StatCalculator.Get(p);
        // guard reports whether the player is mid-attack. dmg is the chosen weapon's base total
        // damage at quality 1, and stats are rounded to one decimal.
        return new
        {
            equipped, worn, weapon = weaponPrefab, offhand, wand2, proc, onUse, missing, guard = p.InAttack(),
            average, dmg = weapon != null ? Math.Round((double)weapon.GetDamage(1, 0).GetTotalDamage()) : 0,
            stats = Enum.GetValues(typeof(StatType)).Cast<StatType>()
                .ToDictionary(t => t.ToString(), t => Math.Round(s[t], 1)),
            maxhp = Math.Round(p.GetMaxHealth()), armor = Math.Round(p.GetBodyArmor())
        };
    }

    /// <summary>
    /// Start a measured fight: spawn the pack ahead of the player and start the clock.
    /// </summary>
    private static object SimFight(JObject args)
    {
        var p = Me;
        // Leftover creatures are destroyed only while the previous fight has no Result and adopted
        // no ZDO creature; a finished or adopted fight leaves its creatures alive.
        var g = ClassRegistry.Of(p) ?? throw new InvalidOperationException("no class");
        // Clear the last fight's surviving creatures first
        if (_sim?.Pack is { } lastPack)
            foreach (var c in lastPack)
                if (c != null && !c.IsDead() &&
                    (_sim?.Result == null) &&
                    _sim?.AdoptZdo == null)
                    ZNetScene.instance.Destroy(c.gameObject);
        // With no prefab given, the fight is against a Boar.
        var prefab = (string)args["prefab"] ?? "Boar";
        var skill = p.GetCurrentWeapon()?.m_shared.m_skillType;
        bool wand = SimWand(p, g) != null;
        var staff = CasterWeapons.IsStaff(p.GetCurrentWeapon());
        // Bows, crossbows and non-staff magic open at range.
        bool ranged = skill is Skills.SkillType.Bows or Skills.SkillType.Crossbows
            || !staff && skill is Skills.SkillType.ElementalMagic or Skills.SkillType.BloodMagic;
        // An explicit melee argument wins. Otherwise a wand means ranged, and a held weapon other
        // than Unarmed is melee unless it counts as ranged. Without such a weapon, the class is
        // melee only when it lists neither bows nor elemental magic. For example, a staff with
        // ElementalMagic and no wand fights in melee.
        bool melee = (bool?)args["melee"] ?? !wand
            && (skill.HasValue && skill != Skills.SkillType.Unarmed
                ? !ranged
                : !g.Weapons.Contains(Skills.SkillType.Bows) && !g.Weapons.Contains(Skills.SkillType.ElementalMagic));
        var rank = Enum.TryParse<MobRank>((string)args["rank"] ?? "Normal", true, out var r) ? r : MobRank.Normal;
        // heal mode skips the offensive abilities; otherwise the utility ones are skipped by default
        var healMode = (bool?)args["heal"] ?? false;
        // The skip set starts from SimSkip plus any names in args.skip, matched
        // case-insensitively.
        var skip = new HashSet<string>(SimSkip, StringComparer.OrdinalIgnoreCase);
        if (args["skip"] is JArray jskip)
            foreach (var jt in jskip) skip.Add((string)jt);
        // Heal mode skips offensive abilities. Otherwise damageOnly, which defaults to true, skips
        // the non-offensive ones; with damageOnly false and no heal mode, every ability stays
        // usable.
        if (healMode)
            foreach (var a in g.Abilities.Where(Offensive))
                skip.Add(a.Name);
        else if ((bool?)args["damageOnly"] ?? true)
            foreach (var a in g.Abilities.Where(a => !Offensive(a)))
                skip.Add(a.Name);
        // _sim is replaced wholesale. Melee fights open at 2.2 and ranged at 9, the fight lasts
        // duration seconds (90 by default), and the pack size is clamped to 1..6. A DamageFactor
        // of 0 leaves the creature's damage untouched.
        _sim = new Sim
        {
            Prefab = prefab,
            Level = (int?)args["level"] ?? 0,
            Distance = melee ? 2.2f : 9f,
            Chain = (bool?)args["chain"] ?? true,
            Gap = (float?)args["gap"] ?? 0f,
            Start = Time.time,
            Until = Time.time + ((float?)args["duration"] ?? 90f),
            Melee = melee,
            Skip = skip,
            PlayerStartHealth = p.GetHealth(),
            LastPlayerHealth = p.GetHealth(),
            Anchor = p.transform.position,
            KeepGear = (bool?)args["keepGear"] ?? true,   // false to measure a gear build
            Rank = rank,
            HealMode = healMode,
            LastAbsorb = Combat.AbsorbLeft,
            AffixIds = (args["affixes"] as JArray)?.Select(x => (string)x).ToArray(),
            DamageFactor = (float?)args["damageFactor"] ?? 0f,
            PackSize = Mathf.Clamp((int?)args["pack"] ?? 1, 1, 6),
            UseTrinkets = (bool?)args["trinkets"] ?? true,
            Power = (string)args["power"],
            AdoptZdo = (string)args["zdo"],                // next fight against a roster creature
            NoRefill = (bool?)args["realHealth"] ?? false,
        };
        // Per fight, not per session: a fresh dummy must not inherit the last fight's cooldowns.
        Specials.ResetOnUseCooldowns();
        // Any running wand sequence is stopped, and the shot count is baselined so the fight's
        // shots are the difference from WaveShotsStart.
        Wands.Stop(p, "new fight", false);
        _sim.Wand = wand;
        _sim.WandShotsStart = Wands.Shots;

        // SpawnWave fills Pack, PackStart and Target; stars defaults to 1.
        var result = SpawnWave((int?)args["stars"] ?? 1);

        // `dummyHealth` pins the target's pool; `healthPct` starts it at a fraction of its max.
        var target = _sim.Target;
        // maxHp is read before the overrides, so the reported maxhp is the spawned value even when
        // dummyHealth changes it.
        var maxHp = target.GetMaxHealth();
        // Each override rewrites PackStart[0] so WaveDamage baselines from the adjusted pool.
        // healthPct applies after dummyHealth, clamped to 0..1: with dummyHealth 1000 and
        // healthPct 0.5, the target starts at 500.
        if ((float?)args["dummyHealth"] is float hp)
        {
            target.SetMaxHealth(hp); target.SetHealth(hp);
            _sim.PackStart[0] = hp;
        }
        if ((float?)args["healthPct"] is float hpt)
        {
            target.SetHealth(target.GetMaxHealth() * Mathf.Clamp01(hpt));
            _sim.PackStart[0] = target.GetHealth();
        }
        _sim.StartHealth = _sim.PackStart[0];

        // Rage classes begin the fight empty and all others full.
        ClassResource.Current = g.Resource == ResourceType.Rage ? 0f : ClassResource.Max;
        PauseAutoPickup(true);

        // Start the guardian power the way the hotkey does
        AbilityRunner.ResetCooldowns();
        // The private cooldown field is zeroed through Harmony's Traverse before starting, and
        // whether the power actually started is recorded for the report.
        if (!string.IsNullOrEmpty(_sim.Power))
        {
            p.SetGuardianPower(_sim.Power);
            Traverse.Create(p).Field("m_guardianPowerCooldown").SetValue(0f);
            _sim.PowerStarted = p.StartGuardianPower();
        }

        // The zone is looked up for at least level 1, so a level of 0 still reports level-1 zone
        // multipliers.
        var zone = Zones.ForLevel(Mathf.Max(1, _sim.Level));
        return new
        {
            started = true,
            melee,            // what the sim actually did — the shell keys its reach off this
            maxhp = Math.Round(maxHp), pack = result,
            size = _sim.Pack.Count, power = _sim.Power, powerStarted = _sim.PowerStarted,
            rank = target.IsBoss() ? "Boss" : MobLevels.GetRank(target).ToString(),
            affixes = Affixes.Of(target).Select(a => a.id).ToArray(),
            level = MobLevels.EffectiveLevel(target),
            scale = new
            {
                singleStep = Math.Round(Plugin.WorldCreatureHealth?.Value ?? 1f, 3),
                damageStep = Math.Round(Plugin.WorldCreatureDamage?.Value ?? 1f, 3),
                zoneHealth = zone.MobHealth, zoneDamage = zone.MobDamage,
                multHealth = Math.Round(MobLevels.HealthMultiplier(target), 3),
                multDamage = Math.Round(MobLevels.DamageMultiplier(target), 3),
            },
        };
    }

    /// <summary>
    /// Spawn one fight's pack and baseline it, or adopt a live creature when a ZDO is given.
    /// Returns the first spawn's result, or the adopted creature's description.
    /// </summary>
    private static object SpawnWave(int stars)
    {
        var p = Me;
        object first = null;
        // Pack is cleared on both paths, but PackStart only on the spawn path below.
        _sim.Pack.Clear();
        if (_sim.AdoptZdo != null)
        {
            // Adopt a live roster creature instead of spawning one
            var c = FindCreature(new JObject { ["zdo"] = _sim.AdoptZdo }, out _);
            // Only the owner alerts the adopted creature; it still becomes the target either way.
            if (c.IsOwner())
                c.GetBaseAI()?.Alert();
            _sim.Pack.Add(c);
            _sim.PackStart.Add(c.GetHealth());
            _sim.Target = c;
            _sim.StartHealth = c.GetHealth();
            // WaveStart marks, in fight seconds, when this wave's measuring begins.
            _sim.WaveStart = _sim.FightSeconds;
            return Describe(c.GetInstanceID(), c);
        }
        _sim.PackStart.Clear();
        // The first creature spawns at the sim distance and each later one 2.5 further out.
        for (int i = 0; i < _sim.PackSize; i++)
        {
            var spawned = Spawn(_sim.Prefab, _sim.Distance + (i > 0 ? 2.5f : 0f), stars);
            first ??= spawned;
            // The last value in Spawned is treated as the creature this call just made.
            var c = Spawned.Values.Last();
            c.GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_user, ZDOMan.GetSessionID());
            // alert the creature so it engages right away
            var bai = c.GetBaseAI();
            if (bai != null && !bai.IsAlerted()) bai.Alert();
            // m_backstabTime is set an hour ahead through Traverse.
            Traverse.Create(c).Field("m_backstabTime").SetValue(Time.time + 3600f);
            if (i > 0)   // fan the rest out to the sides instead of one pile
            {
                // The sideways offset alternates sides and grows every two spawns: i=1 gives +2,
                // i=2 gives -2, i=3 gives +4, i=4 gives -4 and i=5 gives +6 along the player's
                // right-hand axis.
                var rim = Vector3.Cross(Vector3.up, p.transform.forward).normalized
                    * (i % 2 == 1 ? 2f : -2f) * ((i + 1) / 2);
                var placed = c.transform.position + rim;
                // Height is reset to the arena ground plus 0.2 so the shifted creature isn't left
                // floating or buried.
                placed.y = BalanceArena.Ground(placed) + 0.2f;
                c.transform.position = placed;
            }
            // Bosses keep their own rank and affixes. Other creatures are claimed first, then get
            // the sim rank, and get affixes whenever the rank isn't Normal or ids were given.
            if (!c.IsBoss())
            {   // own the dummy before the rank/affix replay
                var view = c.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
                MobLevels.SetRank(c, _sim.Rank);
                if (_sim.Rank != MobRank.Normal || _sim.AffixIds != null)
                    Affixes.Set(c, _sim.AffixIds ?? new string[0], null);
            }
            // A zone level is forced only for levels above 0, and the damage factor only when it
            // is positive.
            if (_sim.Level > 0) MobLevels.SetZoneLevel(c, _sim.Level);
            if (_sim.DamageFactor > 0f)
                c.GetComponent<ZNetView>()?.GetZDO()?.Set("ValheimMMO.D5.Damage", _sim.DamageFactor);
            _sim.Pack.Add(c);
            _sim.PackStart.Add(c.GetHealth());
        }
        // The first spawn is the target whose health the overrides in SimFight adjust.
        _sim.Target = _sim.Pack[0];
        _sim.StartHealth = _sim.PackStart[0];
        _sim.WaveStart = _sim.FightSeconds;
        return first;
    }

    /// <summary>Summed damage the current wave's target(s) have taken — what feeds the DPS score.</summary>
    private static float WaveDamage()
    {
        float dealt = 0f;
        for (int i = 0; i < _sim.Pack.Count; i++)
        {
            var t = _sim.Pack[i];
            // A dead or destroyed target counts its whole starting pool.
            dealt += t == null || t.IsDead() ? _sim.PackStart[i] : Mathf.Max(0f, _sim.PackStart[i] - t.GetHealth());
        }
        return dealt;
    }

    private static object SimResult()
    {
        // Once a result is stored it is returned unchanged; with no fight, null is returned.
        if (_sim?.Result is { } r) return r;
        // In progress, the response gives elapsed seconds to one decimal and the target's health,
        // or 0 once the target object is gone.
        return _sim == null ? null
            : new { done = false, elapsed = Math.Round(Time.time - _sim.Start, 1), hp = _sim.Target ? Math.Round(_sim.Target.GetHealth()) : 0 };
    }
}
