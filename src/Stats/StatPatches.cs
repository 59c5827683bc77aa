/*
 * Folds the player's stats into Valheim's own numbers through Harmony postfixes and prefixes on
 * game methods. The food-total, carry-weight and body-armor postfixes change the result for any
 * player, while block power, stagger, movement speed and swim speed change only for the local
 * player. The Character.Damage prefix resolves hits the local player deals: a PvP factor first,
 * then raw mode, the attack table or a fallback miss roll, then an additive bonus bucket, a crit,
 * a multiplicative bucket and hit notifications. The RPC_Damage prefix chains damage-taken factors
 * on hits the local player receives. While DamageCapture.Active is set, outgoing hits are recorded
 * and the game's Damage call is skipped.
 */
using HarmonyLib;
using ValheimMMO.Classes;
using UnityEngine;

namespace ValheimMMO.Stats
{
    /// <summary>
    /// Primary stats into Valheim numbers: health, stamina, carry weight, armor,
    /// block power and speed, plus the outgoing and incoming damage resolution.
    /// </summary>
    [HarmonyPatch]
    internal static class StatPatches
    {
        [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
        [HarmonyPostfix]
        private static void Player_GetTotalFoodValue(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            // Each Stamina point adds 1.5 health and each Agility point adds 0.5 stamina, so 20
            // Stamina gives +30 health.
            var s = StatCalculator.Get(__instance);
            hp += s[StatType.Stamina] * 1.5f;
            stamina += s[StatType.Agility] * 0.5f;
            if (__instance == Player.m_localPlayer)
            {
                // For a Mana class, half of the food's eitr feeds the class mana pool, and any
                // other class gets 0; negative eitr is clamped to 0 first.
                ClassResource.FoodMana = ClassRegistry.Of(__instance)?.Resource == ResourceType.Mana
                    ? Mathf.Max(0f, eitr) * 0.5f
                    : 0f;
            }
            // Food eitr is cleared for every player, so the mana conversion above has to read eitr
            // before this line.
            eitr = 0f;
            // Legacy bonuses are added before the spec health multiplier, so that multiplier
            // scales them too; stamina is never multiplied.
            Loot.LootPatches.AddLegacyBonuses(__instance, ref hp, ref stamina);
            hp *= MasteryTrees.SpecHealth(__instance);
        }

        /// <summary>
        /// Targets the (int, float) overload, and Priority.Last makes this postfix scale whatever
        /// other postfixes already produced.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBlockPower), new[] { typeof(int), typeof(float) })]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void ItemData_GetBlockPower(ItemDrop.ItemData __instance, ref float __result)
        {
            var p = Player.m_localPlayer;
            // Only a shield that is equipped and in the local player's inventory is boosted; any
            // other item keeps the game's block power.
            if (p == null || __instance == null || !__instance.m_equipped
                || __instance.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield
                || !p.GetInventory().ContainsItem(__instance)) return;
            var s = StatCalculator.Get(p);
            // Strength adds 0.5% per point, added to the guard and spec fractions, so 40 Strength
            // with no other bonus gives a multiplier of 1.2.
            __result *= 1f + s[StatType.Strength] * 0.5f / 100f + StatCalculator.GuardBlockPower(s)
                        + SpecMastery.BlockPower(p);
        }

        [HarmonyPatch(typeof(Character), nameof(Character.AddStaggerDamage))]
        [HarmonyPrefix]
        private static void Character_AddStaggerDamage(Character __instance, ref float damage)
        {
            // Stagger is scaled before the game adds it, and only for the local player with
            // positive damage, so the cast below is never null.
            if (__instance != Player.m_localPlayer || damage <= 0f) return;
            damage *= StatCalculator.GuardStaggerTaken(StatCalculator.Get(__instance as Player));
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
        [HarmonyPostfix]
        private static void Player_GetMaxCarryWeight(Player __instance, ref float __result)
            => __result += StatCalculator.Get(__instance)[StatType.Strength] * 1f;

        [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
        [HarmonyPostfix]
        private static void Player_GetBodyArmor(Player __instance, ref float __result)
        {
            var s = StatCalculator.Get(__instance);
            // The flat Armor stat is added before the multiplier, so gear armor is scaled too: 50
            // gear plus 10 Armor at 1.2 gives 72.
            __result = (__result + s[StatType.Armor]) * StatCalculator.ArmorMultiplier(s);
        }

        /// <summary>
        /// Jog and run speed factors are private game methods, so they are patched by string name
        /// and share ApplySpeed.
        /// </summary>
        [HarmonyPatch(typeof(Character), "GetJogSpeedFactor")]
        [HarmonyPostfix]
        private static void Character_GetJogSpeedFactor(Character __instance, ref float __result) => ApplySpeed(__instance, ref __result);

        [HarmonyPatch(typeof(Character), "GetRunSpeedFactor")]
        [HarmonyPostfix]
        private static void Character_GetRunSpeedFactor(Character __instance, ref float __result) => ApplySpeed(__instance, ref __result);

        /// <summary>
        /// The MoveSpeed stat is a percent divided by 100, while the spec and verse bonuses are
        /// fractions added as they are. Spirit form then multiplies the sum, so 10% MoveSpeed gives
        /// 1.1, and 1.65 as a spirit.
        /// </summary>
        private static void ApplySpeed(Character c, ref float factor)
        {
            if (c is Player p && p == Player.m_localPlayer)
            {
                factor *= 1f + StatCalculator.MoveSpeed(StatCalculator.Get(p)) / 100f
                          + SpecMastery.MoveSpeed(p) + ThulVerses.SpeedBonus();
                if (World.DeathSystem.IsSpirit(p)) factor *= 1.5f;
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateSwimming")]
        [HarmonyPrefix]
        private static void Character_UpdateSwimming_Pre(Character __instance, out float __state)
        {
            // The prefix saves the base swim speed in __state for every character, and the postfix
            // puts it back. The boost therefore lasts only for this UpdateSwimming call and cannot
            // compound frame after frame.
            __state = __instance.m_swimSpeed;
            if (__instance is Player p && p == Player.m_localPlayer)
                __instance.m_swimSpeed = __state * (1f + ThulVerses.SpeedBonus());
        }

        [HarmonyPatch(typeof(Character), "UpdateSwimming")]
        [HarmonyPostfix]
        private static void Character_UpdateSwimming_Post(Character __instance, float __state)
            => __instance.m_swimSpeed = __state;

        // ----- Combat resolution -----
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        [HarmonyPrefix]
        private static bool Character_Damage(Character __instance, HitData hit)
        {
            // Returning false skips the game's Damage method; returning true lets it run with the
            // modified hit.
            var local = Player.m_localPlayer;
            if (local == null || hit == null) return true;

            // Only hits the local player deals to someone else are resolved here; hits the local
            // player takes go through Character_RPC_Damage.
            if (hit.GetAttacker() == local && __instance != local)
            {
                // The PvP factor is applied before the raw-mode branch, so it still holds in raw
                // mode.
                hit.m_damage.Modify(Pvp.PvpStats.DealtFactor(local, __instance));
                bool capture = DamageCapture.Active;
                // Raw mode skips all stat scaling; a captured raw hit is recorded with its raw
                // flag set, and the game's damage is skipped.
                if (Combat.RawDamage)
                {
                    if (capture)
                    {
                        DamageCapture.Record(__instance, hit, false, true);
                        return false;
                    }
                    WowHud.TargetTracker.OnLocalHit(__instance);
                    return true;
                }

                // Attack table: miss/dodge/parry/glancing/crit; the plain miss roll below is its fallback.
                var stats = StatCalculator.Get(local);
                float factor = 1f;
                // Only ElementalMagic counts as a spell, which picks spell crit chance here and
                // school damage scaling later.
                bool spell = hit.m_skill == Skills.SkillType.ElementalMagic;
                float critChance = spell ? StatCalculator.SpellCritChance(stats) : StatCalculator.CritChance(stats);
                bool? tableCrit = null;
                // The attack table runs only against non-players outside the arena. In that case
                // tableCrit carries the table's crit result, and when it stays null the crit is rolled
                // below.
                if (!__instance.IsPlayer() && !Battlegrounds.BgClient.InArena && CombatTable.Enabled)
                {
                    int level = Progression.LevelSync.CombatLevel(local);
                    // Outgoing also returns the glancing damage factor, and a capture key is
                    // passed only while capturing.
                    var o = CombatTable.Roll(CombatTable.Outgoing(local, __instance, stats, hit, spell,
                        IsMelee(hit.m_skill), critChance, out float glancing), captureKey: capture ? "table:" + DamageCapture.Source : null);
                    CombatTable.LastOutgoing = o;
                    // The outcome tally counts only live hits, not captured ones.
                    if (!capture) CombatTable.Count("out", o);
                    // Miss, dodge and parry cancel the hit entirely. A miss shows miss text at the
                    // target, and dodge or parry shows the outcome name above the target's center.
                    if (o == AttackOutcome.Miss || o == AttackOutcome.Dodge || o == AttackOutcome.Parry)
                    {
                        if (capture)
                        {
                            DamageCapture.NoteMiss();
                            return false;
                        }
                        if (o == AttackOutcome.Miss) WowHud.CombatText.Miss(__instance.transform.position);
                        else WowHud.CombatText.Tag(__instance.GetCenterPoint() + Vector3.up * 0.8f, o.ToString(), UI.Theme.TextDim);
                        WowHud.TargetTracker.OnLocalHit(__instance);
                        return false;
                    }
                    if (o == AttackOutcome.Glancing) factor *= glancing;
                    // Any non-avoid outcome sets tableCrit, so a table hit or glance is a definite
                    // non-crit and the chance roll below never runs.
                    tableCrit = o == AttackOutcome.Crit;
                    factor *= StatCalculator.LevelGapDamage(level, World.MobLevels.EffectiveLevel(__instance));
                }
                else if (!__instance.IsPlayer() && !Battlegrounds.BgClient.InArena)
                {
                    int level = Progression.LevelSync.CombatLevel(local);
                    int mobLevel = World.MobLevels.EffectiveLevel(__instance);
                    // When the table is off, only a miss is rolled: the chance is a percent, so a
                    // miss value of 5 misses when Random.value × 100 falls under 5.
                    float miss = CombatTable.MissChance(stats, level, mobLevel, 0f, spell);
                    if (capture ? DamageCapture.Chance("miss:" + DamageCapture.Source, miss) : UnityEngine.Random.value * 100f < miss)
                    {
                        if (capture) DamageCapture.NoteMiss();
                        else { WowHud.CombatText.Miss(__instance.transform.position); WowHud.TargetTracker.OnLocalHit(__instance); }
                        return false;
                    }
                    // Plain assignment is enough because factor is still 1 here. Against players
                    // or inside the arena, factor stays 1 and no miss is rolled.
                    factor = StatCalculator.LevelGapDamage(level, mobLevel);
                }
                // The total is read after the PvP factor and serves as the divisor that turns
                // spell power into a fraction.
                float dmg = hit.GetTotalDamage();
                // addMult is the additive bucket, and the bonuses below are summed into it as
                // fractions.
                float addMult = StatCalculator.DamageMultiplier(stats, hit.m_skill);
                // Spell power applies only to non-wand spells, and a negative coefficient leaves
                // the Intellect bonus in place.
                if (spell && CombatTable.SpellPowerOn && !Loot.Wands.IsShot(hit))
                {
                    float coeff = CombatTable.CoefficientNow(local);
                    if (coeff >= 0f)
                    {
                        // Spell power replaces the inherent Intellect bonus.
                        addMult -= stats[StatType.Intellect] * 0.5f / 100f;
                        // With dmg 40, spell power 100 and coefficient 0.4, addMult gains 1.0,
                        // which is +40 damage before the other factors. Max(1, dmg) keeps a
                        // zero-damage hit from dividing by zero.
                        addMult += CombatTable.SpellPower(local, stats) * coeff / Mathf.Max(1f, dmg);
                    }
                }
                var cls = ClassRegistry.Of(local);
                if (cls != null && cls.BonusSkills.Contains(hit.m_skill))
                {
                    addMult += cls.BonusSkillDamage;
                }
                if (cls != null && cls.Resource == ResourceType.Mana && hit.m_skill == Skills.SkillType.ElementalMagic)
                {
                    // Mana classes add their Mastery percent to elemental magic damage.
                    addMult += StatCalculator.Mastery(stats) / 100f;
                }
                if (Buffs.IsActive("battlecry"))
                {
                    // Battle cry adds a 25% base plus tree points, and the sum is scaled by spec
                    // strength.
                    addMult += (0.25f + MasteryTrees.Sum(local, Fx.AbilityDamage, "BattleCry") / 100f) * SpecMastery.BattleCryStrength(local);
                }
                if (Buffs.IsActive("rallyingcry"))
                {
                    addMult += AllyBuffs.RallyDamage;
                }
                addMult += ThulVerses.DamageBonus();
                // Mark, tree and item bonuses below are added only against non-player targets.
                if (!__instance.IsPlayer()) addMult += ThulMarks.PartyDamageBonus(__instance);
                if (Buffs.IsActive("huntersfocus"))
                {
                    if (hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows)
                    {
                        addMult += 0.4f + MasteryTrees.Sum(local, Fx.AbilityDamage, "HuntersFocus") / 100f;
                    }
                }
                if (!__instance.IsPlayer()) addMult += MasteryTrees.TargetDamageBonus(local, __instance, hit.m_skill);  // tree conditionals
                if (!__instance.IsPlayer()) addMult += Loot.ItemEffects.DamageBonus(local, __instance, hit);
                // The last argument to ConsumeEmpowers is true for bow and crossbow hits.
                bool pet = hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows;
                addMult += Combat.ConsumeEmpowers(__instance, hit, IsMelee(hit.m_skill), pet);
                bool crit = false;
                // A table result wins. The chance roll is used only when tableCrit is null.
                if (tableCrit ?? (capture ? DamageCapture.Chance("crit:" + DamageCapture.Source, critChance)
                    : UnityEngine.Random.value * 100f < critChance))
                {
                    // Energy classes using bows or crossbows add their Mastery percent to the crit
                    // multiplier.
                    bool deadeye = cls != null && cls.Resource == ResourceType.Energy
                                   && (hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows);
                    // A crit multiplies the whole additive bucket, so addMult 1.3 with no extras
                    // becomes 1.95.
                    addMult *= 1.5f + (deadeye ? StatCalculator.Mastery(stats) / 100f : 0f) + MasteryTrees.Sum(local, Fx.CritDamage) / 100f;
                    crit = true;
                }
                // classMult is the multiplicative bucket and starts at 1 when there is no class.
                float classMult = cls?.DamageAt(Progression.LevelSync.CombatLevel(local)) ?? 1f;
                classMult *= Proficiency.DamageFactor(local, hit.m_skill);
                classMult *= MasteryTrees.SpecDamage(local);
                classMult *= AbilityKit.TakenMultiplier(__instance);
                if (Buffs.IsActive("berserkerrage")) classMult *= 1.25f;
                if (Buffs.IsActive("avatar")) classMult *= 1.3f;
                if (Buffs.IsActive("bifrost")) classMult *= 0.5f;
                if (DualWield.OffhandSwing) classMult *= DualWield.OffhandFactor(local);
                // One combined scale goes to all damage types, for example 1.2 × 0.9 × 1.1 =
                // 1.188.
                hit.m_damage.Modify(addMult * factor * classMult);
                // School scaling comes after the general scale and only on spells, and the
                // lightning spec factor touches only the lightning part.
                if (spell) StatCalculator.ApplySchoolDamage(stats, ref hit.m_damage);
                if (spell && hit.m_damage.m_lightning > 0f) hit.m_damage.m_lightning *= SpecMastery.LightningSpells(local);
                Combat.OnSpellHit(__instance, hit);

                // Specials get the same combined multiplier that was applied to the hit.
                Loot.Specials.OnHit(local, __instance, hit, crit, addMult * factor * classMult);

                // Crit text shows the final scaled damage.
                if (crit && !capture) WowHud.CombatText.Crit(__instance.transform.position, hit.GetTotalDamage());
                if (crit && !capture) StaveLine.OnOwnCrit(__instance);
                if (!capture) HitTags.Note(__instance, hit, factor);
                WowHud.TargetTracker.OnLocalHit(__instance);
                if (IsMelee(hit.m_skill))
                    ClassResource.OnMeleeHitDealt(hit.GetTotalDamage(), !Combat.AbilityHit, __instance.IsPlayer());
                if (DualWield.OffhandSwing) DualWield.OnOffhandHit(local);
                DualWield.NoteHit(local, hit);
                if (capture)
                {
                    // A captured hit is recorded after full resolution and never reaches the
                    // game's damage.
                    DamageCapture.Record(__instance, hit, crit, false);
                    return false;
                }
            }
            return true;
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static bool Character_RPC_Damage(Character __instance, HitData hit)
        {
            var local = Player.m_localPlayer;
            // Only hits arriving on the local player from another attacker are adjusted, and
            // self-inflicted hits pass through unchanged.
            if (local == null || hit == null || __instance != local || hit.GetAttacker() == local) return true;

            // PvP class protection applies independently of raw mode.
            if (hit.GetAttacker() is Player attacker && !Combat.CanPvP(local, attacker)) return false;
            hit.m_damage.Modify(Pvp.PvpStats.TakenFactor(local, hit.GetAttacker()));

            // When ResolveIncoming returns false, none of the reductions below apply and the hit
            // goes on; a parry still notifies StaveLine.
            if (!CombatTable.ResolveIncoming(local, hit))
            {
                if (CombatTable.LastIncoming == AttackOutcome.Parry) StaveLine.OnBlockOrParry();
                return true;
            }
            // The block notification fires for a game block on a blockable hit or for a table
            // Block outcome.
            if ((local.IsBlocking() && hit.m_blockable) || CombatTable.LastIncoming == AttackOutcome.Block) StaveLine.OnBlockOrParry();
            if (local.IsBlocking())
            {
                var s = StatCalculator.Get(local);
                // The guard reduction while blocking is skipped while dual wielding.
                if (DualWield.Active(local)) { }  // dual wield cannot block
                else hit.m_damage.Modify(StatCalculator.GuardBlockingTaken(s));
            }
            Resistances.Apply(local, hit);
            Loot.ItemEffects.ModifyTaken(local, hit);
            // The factors multiply, so evasion plus stoneskin leaves 0.3 of the damage.
            if (Buffs.IsActive("evasion")) hit.m_damage.Modify(0.5f);
            if (Buffs.IsActive("standfirm")) hit.m_damage.Modify(0.6f);
            if (Combat.SteadyCasting)
            {
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
            }
            hit.m_damage.Modify(AbilityKit.DealtMultiplier(hit.GetAttacker()));
            hit.m_damage.Modify(ThulMarks.PartyDealtFactor(hit.GetAttacker()));
            hit.m_damage.Modify(ThulVerses.TakenMultiplier());
            if (Buffs.IsActive("berserkerrage")) hit.m_damage.Modify(1.1f);
            if (Buffs.IsActive("avatar")) hit.m_damage.Modify(0.8f);
            if (Buffs.IsActive("laststand")) hit.m_damage.Modify(0.75f);
            if (Buffs.IsActive("arcaneward")) hit.m_damage.Modify(0f);
            // The lethal check uses damage after every earlier reduction. With 50 health and an
            // 80-damage hit, the scale is 49/80 and 49 damage lands, then 30% of max health is
            // healed.
            if (Buffs.IsActive("guardianspirit") && hit.GetTotalDamage() >= local.GetHealth())
            {
                // Max(0, ...) keeps the scale from going negative when health is below 1.
                hit.m_damage.Modify(Mathf.Max(0f, (local.GetHealth() - 1f) / Mathf.Max(1f, hit.GetTotalDamage())));
                Buffs.Add("guardianspirit", 0f);
                local.Heal(local.GetMaxHealth() * 0.3f, true);
                local.Message(MessageHud.MessageType.Center, "<color=#9fe0d0>Guardian Spirit!</color>");
            }
            if (Buffs.IsActive("bifrost")) hit.m_damage.Modify(0f);
            if (Buffs.IsActive("runearmor")) hit.m_damage.Modify(0.7f);
            if (Buffs.IsActive("stoneskin")) hit.m_damage.Modify(0.6f);
            float taken = MasteryTrees.DamageTakenMultiplier(local);
            // Tree multipliers are applied only when below 1, so they can never raise damage
            // taken.
            if (taken < 1f) hit.m_damage.Modify(taken);
            float cheat = MasteryTrees.CheatDeathMultiplier(local, hit.GetTotalDamage());
            if (cheat < 1f) hit.m_damage.Modify(cheat);
            float absorb = Combat.Absorb(hit.GetTotalDamage());
            if (absorb < 1f) hit.m_damage.Modify(absorb);
            // The loot, resource and StaveLine hooks below see the fully reduced damage.
            Loot.LegendaryEffects.OnDamageTaken(local, hit);
            Loot.Specials.OnDamageTaken(local, hit);
            ClassResource.OnDamageTaken(hit.GetTotalDamage(), hit.GetAttacker() is Player);
            StaveLine.OnHitTaken(local, hit.GetTotalDamage());

            // Abilities react only to hits that still deal damage after every reduction.
            if (hit.GetTotalDamage() > 0f) Classes.AbilityRunner.OnHitTaken(local);

            return true;
        }

        // No stagger while steady casting.
        [HarmonyPatch(typeof(Character), "Stagger")]
        [HarmonyPrefix]
        private static bool Character_Stagger(Character __instance)
            => __instance != Player.m_localPlayer || !Combat.SteadyCasting;

        /// <summary>
        /// Bows, crossbows and magic are not melee; this choice decides the melee flag for the
        /// attack table, empowers and resource gain.
        /// </summary>
        private static bool IsMelee(Skills.SkillType skill) => skill == Skills.SkillType.Swords
            || skill == Skills.SkillType.Knives || skill == Skills.SkillType.Clubs || skill == Skills.SkillType.Axes
            || skill == Skills.SkillType.Polearms || skill == Skills.SkillType.Spears || skill == Skills.SkillType.Unarmed;
    }
}
