/*
 * Runs an in-game damage test for the player's class and routes the capital commands. CalcDps
 * reads its options from a JObject, picks a target through CalcTarget, and resets cooldowns, the
 * class resource and the capture state. It then advances a simulated clock by a fixed step. On
 * each tick it calls the local KeepCasting for the player's actions and ticks ClassResource,
 * AbilityRunner, Combat and DamageCapture. Damage read from DamageCapture each tick is charged
 * against a virtual dummy health pool, and the real target's health is scaled to match. A finally
 * block restores the captured snapshot and the target's health, and the result is an anonymous
 * object with per-source lines and warnings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Loot;
using ValheimMMO.Quests;
using ValheimMMO.Stats;
using ValheimMMO.World;
using ValheimMMO.WowHud;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// CalcDps: damage per second of a class's own entries, measured in the game against a scratch target, while the player takes
        /// damage back at 'takenPerSecond'. Heal rows are refused (sim_fight measures those).
        /// </summary>
        private static object CalcDps(JObject args)
        {
            // Measures real compute time, which is reported as "compute" in milliseconds.
            Stopwatch sw = Stopwatch.StartNew();
            Player p = Me;
            ClassDef cls = ClassRegistry.Of(p) ?? throw new InvalidOperationException("no class");
            // A sim_fight whose Result is still null counts as running, and the test refuses to
            // start alongside it.
            if (_sim != null && _sim.Result == null) throw new InvalidOperationException("a sim_fight is running (sim_stop first)");
            if ((bool?)args["heal"] ?? false) throw new ArgumentException("calc_dps measures damage only (heal rows: sim_fight)");
            // "creature" takes precedence over "prefab", and the default is Boar.
            string prefab = (string)args["creature"] ?? (string)args["prefab"] ?? "Boar";
            int level = (int?)args["level"] ?? 0;
            // Rank parsing ignores case, and an unknown rank falls back to Normal.
            MobRank rank = Enum.TryParse<MobRank>((string)args["rank"] ?? "Normal", true, out MobRank r) ? r : MobRank.Normal;
            // Duration is clamped to 1–1800 s and step to 0.005–0.5 s, so 60 s at the default 0.02
            // s runs 3000 ticks.
            float duration = Mathf.Clamp((float?)args["duration"] ?? 60f, 1f, 1800f);
            float step = Mathf.Clamp((float?)args["step"] ?? 0.02f, 0.005f, 0.5f), t = 0f;
            bool chain = (bool?)args["chain"] ?? true;
            // Seconds between a kill and the next dummy in chain mode; a negative value clamps to
            // 0.
            float gap = Mathf.Max(0f, (float?)args["gap"] ?? 5f);
            bool useTrinkets = (bool?)args["trinkets"] ?? true;
            bool useAbilities = (bool?)args["abilities"] ?? true;
            bool useWeapon = (bool?)args["weapon"] ?? true;
            string power = (string)args["power"];
            float takenPerSecond = Mathf.Max(0f, (float?)args["takenPerSecond"] ?? 0f);
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            Skills.SkillType? wepSkill = weapon?.m_shared.m_skillType;
            // The wand is used unless "wand" is explicitly false, and SimWand may still yield
            // null.
            ItemDrop.ItemData wandItem = (bool?)args["wand"] != false ? SimWand(p, cls) : null;
            bool isStaff = CasterWeapons.IsStaff(weapon);
            // Bows, crossbows, and elemental or blood magic that is not a staff count as cast
            // weapons.
            bool castWeapon = wepSkill == Skills.SkillType.Bows || wepSkill == Skills.SkillType.Crossbows
                || (!isStaff && (wepSkill == Skills.SkillType.ElementalMagic || wepSkill == Skills.SkillType.BloodMagic));
            // An explicit "melee" wins. Otherwise a wand means ranged. A real non-fist weapon is
            // melee unless it is a cast weapon. Fists or no weapon are melee unless the class can
            // use bows or elemental magic.
            bool melee = (bool?)args["melee"] ?? (wandItem == null && (wepSkill.HasValue && wepSkill != Skills.SkillType.Unarmed
                ? !castWeapon : !cls.Weapons.Contains(Skills.SkillType.Bows) && !cls.Weapons.Contains(Skills.SkillType.ElementalMagic)));
            // The weapon swings only if weapons are allowed and there is either no wand or melee
            // is in force.
            bool swingWeapon = useWeapon && (wandItem == null || melee);
            // The skip set starts from SimSkip, matches case-insensitively, and adds any names
            // from the "skip" array.
            HashSet<string> skip = new HashSet<string>(SimSkip, StringComparer.OrdinalIgnoreCase);
            if (args["skip"] is JArray skipped) foreach (JToken name in skipped) skip.Add((string)name);
            // By default (damageOnly true), every ability that Offensive rejects is skipped.
            if ((bool?)args["damageOnly"] ?? true)
                foreach (AbilityDef a in cls.Abilities.Where(a => !Offensive(a))) skip.Add(a.Name);
            // The rotation tries the highest unlock level first, and the first usable entry each
            // step wins.
            List<AbilityDef> rotation = cls.Abilities.OrderByDescending(a => a.UnlockLevel).Where(a => !skip.Contains(a.Name)).ToList();
            // The last argument is 2.2 for melee and 9 otherwise.
            Character c = CalcTarget(p, prefab, level, rank, (int?)args["stars"] ?? 1, melee ? 2.2f : 9f);
            // dummy is the virtual health pool that kills are counted against; it defaults to the
            // target's real max health.
            float max = c.GetMaxHealth(), dummy = (float?)args["dummyHealth"] ?? max;
            Attack atk = weapon?.m_shared.m_attack;
            bool bow = atk != null && atk.m_bowDraw;
            float swingSeconds = weapon != null ? CalcSwingSeconds(weapon, args["swingSeconds"] as JObject) : 1f;
            float bowCycle = 0f, bowRelease = Mathf.Max(0f, (float?)args["bowRelease"] ?? 0.5f);
            // Draw time lerps from the minimum draw down to 20% of it by skill factor, and the
            // cycle adds 0.35 s. Example: draw min 2 s at factor 0.5 gives 1.2 s, a cycle of 1.55
            // s, and a release of min(0.5, 1.55) = 0.5.
            if (bow) { float colDur = Mathf.Lerp(atk.m_drawDurationMin, atk.m_drawDurationMin * 0.2f, p.GetSkillFactor(weapon.m_shared.m_skillType)); bowCycle = colDur + 0.35f; bowRelease = Mathf.Min(bowRelease, bowCycle); }
            float manaCost = atk != null ? StaffMana.ManaCost(weapon, atk.GetAttackEitr(p, weapon)) : 0f;
            bool stamina = (bool?)args["stamina"] ?? true;
            // The cost is scaled by the game's stamina rate, and it is zero when "stamina" is
            // false or there is no attack.
            float staminaCost = stamina && atk != null ? CalcAttackStamina(p, weapon) * Game.m_staminaRate : 0f;
            float maxStamina = p.GetMaxStamina(), stam = maxStamina, staminaTimer = 0f, staminaStarvedSeconds = 0f;
            // The default comes from DamageCapture with a 1.5 s fallback (at least 0.1). An
            // explicit argument then overrides it, may be 0, and sets the source to "arg".
            float stagger = DamageCapture.StaggerSeconds(c, Mathf.Max(0.1f, (float?)args["staggerSeconds"] ?? 1.5f), out string staggerSource);
            if (args["staggerSeconds"] != null) { stagger = Mathf.Max(0f, (float)args["staggerSeconds"]); staggerSource = "arg"; }
            bool relock = (bool?)args["stagger"] ?? true;
            // The time until which the target counts as staggered; -1 means no stagger window.
            float underStagger = -1f;
            int staggers = 0;
            // Capture state is saved here and restored in finally, and Shifted accumulates the
            // simulated time.
            DamageCapture.Snapshot snapshot = DamageCapture.Take();
            float resourceLeft = 0f;
            Dictionary<string, int> uses = new Dictionary<string, int>();
            List<float> killTimes = new List<float>();
            int swings = 0, trinketUses = 0, kills = 0, chainIndex = 0, noAmmo = 0, wandShots = 0;
            // lastAttackEnd starts at -10 so the first swing always resets the combo chain to 0.
            float accounted = 0f, fightStart = 0f, nextAbility = 0, nextSwing = 0, attackUntil = 0, lastAttackEnd = -10f, nextWandShot = 0;
            float attackingSeconds = 0f, busySeconds = 0f, staminaWaitSeconds = 0f, idleSeconds = 0f, starvedSeconds = 0f, unaffordableSeconds = 0f, manaStarvedSeconds = 0f;
            float lastHp = dummy, damageDone = 0f, firstStarved = -1f;
            bool inBreak = false, didKill = false, powerStarted = false;
            float breakEnds = 0f, lastSetHealth = -1f;
            string pendingCast = null, lastFrame = null;
            int ticksRun = 0;
            // One step of the player's side at time t: trinkets and the wand fire even during a
            // cast; abilities (the rotation, at most one a step) and weapon swings wait for it.
            void KeepCasting()
            {
                if (useTrinkets)
                {
                    foreach (ItemDrop.ItemData d in p.GetInventory().GetAllItems())
                    {
                        // Only items tagged as Trinket1 or Trinket2 are considered.
                        if (!d.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out string cd) || (cd != "Trinket1" && cd != "Trinket2")) continue;
                        // A trinket fires when its on-use id resolves and its cooldown is ready.
                        // Stats are invalidated afterwards so any buff it grants shows on the next
                        // hit.
                        if (d.m_customData.TryGetValue("ValheimMMO.OnUse", out string id) && Specials.FindOnUse(id) != null && Specials.OnUseCooldown(id) <= 0f)
                        {
                            DamageCapture.Source = "trinket:" + id;
                            Specials.UseOnUse(p, d);
                            trinketUses++;
                            StatCalculator.Invalidate();
                        }
                    }
                }
                if (wandItem != null && useWeapon)
                {
                    // A cast in progress holds the wand back.
                    if (AbilityRunner.Busy) nextWandShot = Mathf.Max(nextWandShot, t + 0.25f);
                    else if (t >= nextWandShot - 1e-4f)
                    {
                        // The next shot is scheduled a full wand interval later, independent of
                        // swings.
                        nextWandShot = t + Wands.Interval(p);
                        DamageCapture.Source = "Wand";
                        CalcWandShot(p, c, wandItem);
                        wandShots++;
                    }
                }
                // The cast owns the attack state; a swing now would cancel it.
                if (AbilityRunner.Busy) return;
                // The target is reselected every step that no cast is running.
                TargetTracker.Select(c);
                // A cast-time ability counts once it has landed.
                if (pendingCast != null)
                {
                    // A pending cast counts only if the last cast was this ability and it
                    // completed; otherwise it is dropped uncounted.
                    if (AbilityRunner.LastCast?.Ability?.Name == pendingCast && AbilityRunner.LastEnd == AbilityRunner.CastEnd.Completed)
                        uses[pendingCast] = uses.TryGetValue(pendingCast, out int n) ? n + 1 : 1;
                    pendingCast = null;
                }
                // True while the previous swing or bow release is still in progress.
                bool swinging = t < attackUntil - 1e-4f;
                if (useAbilities && t >= nextAbility - 1e-4f && !swinging)
                {
                    bool starved = false;
                    foreach (AbilityDef a in rotation)
                    {
                        // Abilities without charges are passed over.
                        if (AbilityRunner.Charges(a) <= 0) continue;
                        float cost = AbilityRunner.EffectiveCost(p, a);
                        // An unaffordable ability marks the step as starved, but cheaper abilities
                        // later in the rotation are still tried.
                        if (cost > 0f && !ClassResource.Has(cost)) { starved = true; continue; }
                        // Mana classes also pass over abilities that CalcWorthTheMana rejects.
                        if (cls.Resource == ResourceType.Mana && !CalcWorthTheMana(cls, a, cost, skip)) continue;
                        int before = AbilityRunner.Charges(a);
                        DamageCapture.Source = a.Name;
                        AbilityRunner.TryUse(p, a);
                        StatCalculator.Invalidate();
                        // A cast-time, non-channel ability that started casting is recorded as
                        // pending and counted once it lands. The rotation is retried after 0.1 s.
                        if (AbilityRunner.Casting?.Ability == a && !a.IsChannel)
                        {
                            pendingCast = a.Name;
                            nextAbility = t + 0.1f;
                            return;
                        }
                        // An instant use shows as a lost charge. The next ability waits for the
                        // global cooldown, but at least 0.1 s.
                        if (AbilityRunner.Charges(a) < before)
                        {
                            uses[a.Name] = uses.TryGetValue(a.Name, out int n) ? n + 1 : 1;
                            nextAbility = t + Mathf.Max(0.1f, AbilityRunner.GlobalCooldownRemaining);
                            return;
                        }
                    }
                    // Starved time accrues only on steps where no ability fired, since every
                    // success returns earlier.
                    if (starved)
                    {
                        unaffordableSeconds += step;
                        if (cls.Resource == ResourceType.Mana)
                        {
                            starvedSeconds += step;
                            if (firstStarved < 0f) firstStarved = t;
                        }
                    }
                }
                if (!swingWeapon || weapon == null || swinging || t < nextSwing - 1e-4f) return;
                // A swing needs more than the cost plus 0.1; with a cost of 10, stamina must
                // exceed 10.1.
                if (staminaCost > 0f && stam <= staminaCost + 0.1f) { staminaStarvedSeconds += step; return; }
                if (manaCost > 0f)
                {
                    // The weapon's eitr cost can only be paid by Mana classes; any other class
                    // counts each such step as mana-starved.
                    if (cls.Resource != ResourceType.Mana || !ClassResource.Has(manaCost)) { manaStarvedSeconds += step; return; }
                    ClassResource.Spend(manaCost);
                }
                // The combo chain restarts after a gap of more than 0.2 s.
                if (t - lastAttackEnd > 0.2f) chainIndex = 0;
                // A null hit is counted as missing ammunition, and extra is the number of hits to
                // apply.
                HitData h = CalcWeaponHit(p, weapon, c, chainIndex, out int extra);
                if (h == null) { noAmmo++; return; }
                if (staminaCost > 0f)
                {
                    stam -= staminaCost;
                    staminaTimer = p.m_staminaRegenDelay;
                }
                // The chain index advances modulo the chain length; with 3 levels it runs 0, 1, 2,
                // 0.
                chainIndex = atk.m_attackChainLevels > 1 ? (chainIndex + 1) % atk.m_attackChainLevels : 0;
                DamageCapture.Source = "Swing";
                // Every hit but the last gets a clone, so each Damage call receives its own
                // HitData instance.
                for (int i = 0; i < extra; i++) c.Damage(i == extra - 1 ? h : h.Clone());
                swings++;
                // A bow is busy only for its release; its next shot waits for the whole cycle.
                attackUntil = t + (bow ? bowRelease : swingSeconds);
                lastAttackEnd = attackUntil;
                // Example with release 0.5 and cycle 1.55 at t = 3: attackUntil is 3.5 and the
                // next shot is at 4.55.
                nextSwing = bow ? t + bowCycle : attackUntil;
            }
            try
            {
                // Before the loop, the fight, casts, cooldowns and trinket cooldowns are all reset
                // so earlier play cannot leak into the result.
                DamageCapture.Begin(c);
                DamageCapture.FreshFight(c, true);
                AbilityRunner.Interrupt();
                AbilityRunner.ResetCooldowns();
                Specials.ResetOnUseCooldowns();
                DamageCapture.DeltaTime = 0f;
                ClassResource.Tick();
                // Rage starts empty; every other resource starts full.
                ClassResource.Current = cls.Resource == ResourceType.Rage ? 0f : ClassResource.Max;
                ClassResource.ResetTimers(2f);
                TargetTracker.Select(c);
                StatCalculator.Invalidate();
                if (!string.IsNullOrEmpty(power))
                {
                    p.SetGuardianPower(power);
                    // The guardian power cooldown field is zeroed through Harmony's Traverse so
                    // the power can start at once, and powerStarted records whether it did.
                    Traverse.Create(p).Field("m_guardianPowerCooldown").SetValue(0f);
                    powerStarted = p.StartGuardianPower();
                }
                while (t < duration - 1e-4f)
                {
                    ticksRun++;
                    // Damage that landed since the last tick is read and cleared every tick, even
                    // during a break.
                    float unclaimed = DamageCapture.Unclaimed;
                    DamageCapture.Unclaimed = 0f;
                    if (!inBreak)
                    {
                        // Only damage up to the remaining dummy health counts, so overkill is
                        // dropped; with 30 left, a 50 hit adds 30.
                        damageDone += Mathf.Min(unclaimed, Mathf.Max(0f, lastHp));
                        lastHp -= unclaimed;
                        if (lastHp <= 0f)
                        {
                            kills++;
                            // Kill time uses accounted time since the fight started, so breaks are
                            // excluded.
                            killTimes.Add(accounted - fightStart);
                            didKill = true;
                            // Without chain, the first kill ends the run.
                            if (!chain) break;
                            DamageCapture.DropScheduled();
                            inBreak = true;
                            breakEnds = t + gap;
                        }
                    }
                    // When the break ends, the dummy is back at full health with stagger, the wand
                    // timer and the fight start all reset.
                    if (inBreak && t >= breakEnds - 1e-4f)
                    {
                        inBreak = false;
                        DamageCapture.FreshFight(c, false);
                        DamageCapture.ResetStagger();
                        underStagger = -1f;
                        nextWandShot = t;
                        lastHp = dummy;
                        fightStart = accounted;
                        didKill = false;
                    }
                    if (DamageCapture.StaggerTriggered)
                    {
                        DamageCapture.StaggerTriggered = false;
                        // A stagger trigger opens a new window only when none is active, and each
                        // window is counted once.
                        if (relock && !inBreak && t >= underStagger) { underStagger = t + stagger; staggers++; }
                    }
                    DamageCapture.TargetStaggering = relock && t < underStagger;
                    if (!inBreak)
                    {
                        // Real health mirrors the dummy's fraction, clamped to 1..max so the
                        // target never dies. Example: max 200, dummy 1000, 250 left gives 50. It
                        // is only written when it changes by more than 0.01.
                        float frac = Mathf.Clamp(max * lastHp / dummy, 1f, max);
                        if (Mathf.Abs(frac - lastSetHealth) > 0.01f)
                        {
                            c.SetHealth(frac);
                            lastSetHealth = frac;
                        }
                        KeepCasting();
                        // Each fight step lands in exactly one bucket, checked in the order
                        // attacking, busy casting, waiting for stamina, idle.
                        if (t < attackUntil - 1e-4f) { attackingSeconds += step; }
                        else if (AbilityRunner.Busy) { busySeconds += step; }
                        else if (staminaCost > 0f && stam <= staminaCost + 0.1f) { staminaWaitSeconds += step; }
                        else { idleSeconds += step; }
                    }
                    t += step;
                    // Break time is left out of accounted, which later divides the damage.
                    if (!inBreak) accounted += step;
                    snapshot.Shifted += step;
                    DamageCapture.Shift(step);
                    DamageCapture.DeltaTime = step;
                    // A change in the active buff key forces a stat recompute.
                    string frame = DamageCapture.ActiveBuffKey();
                    if (frame != lastFrame) { lastFrame = frame; StatCalculator.Invalidate(); }
                    ClassResource.Tick();
                    // Simulated incoming damage feeds the class resource only while fighting.
                    if (takenPerSecond > 0f && !inBreak) ClassResource.OnDamageTaken(takenPerSecond * step, false);
                    // Damage from the ability tick is attributed to the casting ability, and the
                    // source is reset to "?" afterwards.
                    DamageCapture.Source = AbilityRunner.Casting?.Ability.Name ?? "?";
                    AbilityRunner.Tick();
                    DamageCapture.Source = "?";
                    Combat.Tick();
                    DamageCapture.DecayStagger(c, step);
                    staminaTimer -= step;
                    // Stamina regenerates only after the regen delay and outside an attack. The
                    // rate is base regen plus a bonus scaled by the missing fraction: regen 6,
                    // multiplier 1, at 50/100 gives 6 + 0.5 × 6 = 9 per second before regenMod and
                    // the game's regen rate.
                    if (stam < maxStamina && staminaTimer <= 0f && t >= attackUntil)
                    {
                        float regenMod = 1f;
                        p.GetSEMan().ModifyStaminaRegen(ref regenMod);
                        float amount = (p.m_staminaRegen + (1f - stam / Mathf.Max(1f, maxStamina)) * p.m_staminaRegen * p.m_staminaRegenTimeMultiplier) * regenMod;
                        stam = Mathf.Min(maxStamina, stam + amount * step * Game.m_staminaRegenRate);
                    }
                }
                // Settles damage from the final tick, counting a kill only if this damage crosses
                // zero.
                if (!inBreak)
                {
                    float unclaimed = DamageCapture.Unclaimed;
                    damageDone += Mathf.Min(unclaimed, Mathf.Max(0f, lastHp));
                    if (lastHp - unclaimed <= 0f && lastHp > 0f) { kills++; killTimes.Add(accounted - fightStart); didKill = true; }
                    lastHp -= unclaimed;
                }
                // The leftover resource is read before finally resets the capture state.
                resourceLeft = ClassResource.Current;
            }
            finally
            {
                // Capture is ended, the snapshot restored, the target cleared, and the target
                // healed to full even when the loop throws.
                DamageCapture.End();
                DamageCapture.FreshFight(c, false);
                DamageCapture.Restore(snapshot);
                TargetTracker.Clear();
                if (c != null) c.SetHealth(c.GetMaxHealth());
            }
            // At least 0.1 s, so dps never divides by zero.
            float seconds = Mathf.Max(0.1f, accounted);
            float dps = damageDone / seconds;
            float total = DamageCapture.Lines.Values.Sum(l => l.Damage);
            Dictionary<string, object> lines = new Dictionary<string, object>();
            // Lines are sorted by damage, and each line's dps uses the same seconds. Zero DoT or
            // indirect values become null, and ability data is attached when the key matches an
            // ability name.
            foreach (KeyValuePair<string, DamageCapture.Line> kv in DamageCapture.Lines.OrderByDescending(kv => kv.Value.Damage))
                lines[kv.Key] = new { kv.Value.Damage, kv.Value.Hits, dps = Math.Round(kv.Value.Damage / Math.Max(0.1f, seconds), 1),
                    spent = Math.Round(kv.Value.Spent, 1), dotMax = kv.Value.DotMax == 0 ? (float?)null : kv.Value.DotMax, heal = kv.Value.Heals, indirect = kv.Value.Indirect == 0 ? (float?)null : kv.Value.Indirect,
                    ability = cls.Abilities.FirstOrDefault(a => a.Name == kv.Key) is AbilityDef d ? new { d.Spell, d.CastTime, d.ChannelTime, d.TickInterval, d.Range } : null };
            // The zone is chosen by level, treating level 0 as 1.
            Zones.Zone zone = Zones.ForLevel(Mathf.Max(1, level));
            List<string> warnings = new List<string>();
            if (DamageCapture.SkippedSummons > 0) warnings.Add($"{DamageCapture.SkippedSummons} summons skipped (their damage is not counted)");
            if (noAmmo > 0) warnings.Add("no ammunition for the bow");
            if (weapon == null || (wepSkill == Skills.SkillType.Unarmed && !cls.Weapons.Contains(Skills.SkillType.Unarmed))) warnings.Add("no weapon in hand (fists): the gear is not equipped, the numbers are not the class's");
            // Stamina never exceeds its max, so this cost can never pass the swing check.
            if (staminaCost > 0f && staminaCost + 0.1f >= maxStamina) warnings.Add($"one swing costs {staminaCost:0.#} stamina and the pool is {maxStamina:0.#}: the weapon can never swing");
            if (swingWeapon && weapon != null && swings == 0)
            {
                bool bowDry = bow && noAmmo > 0;
                // Suppressed when the bow ran out of ammunition, since that warning already covers
                // it.
                if (!bowDry) warnings.Add("the weapon never swung (stamina, Mana or the abilities took every step)");
            }
            // Example: 20 s of waiting in a 60 s fight is 33%, above the 25% limit.
            if (staminaStarvedSeconds > 0.25f * Mathf.Max(1f, accounted)) warnings.Add($"waiting for stamina {staminaStarvedSeconds / Mathf.Max(1f, accounted):P0} of the fight");
            List<string> stalled = DamageCapture.MissingStores();
            if (stalled.Count > 0) warnings.Add("timestamps not moved (frozen): " + string.Join(", ", stalled));
            // ttkRepresentative is dummy health over dps; for example 1000 / 250 gives 4 s.
            return new {
                done = true, capturing = true, killed = didKill,
                kills,
                seconds = Math.Round(seconds, 1), damage = Math.Round(damageDone), dps = Math.Round(dps, 1), ttkRepresentative = Math.Round(dummy / Mathf.Max(0.1f, dps), 2), killTimes = killTimes.Select(x => Math.Round(x, 1)).ToArray(), dummyHealth = Math.Round(dummy), realHealth = Math.Round(max), mob = prefab, targetKind = c.IsBoss() ? "Boss" : MobLevels.GetRank(c).ToString(), targetLevel = MobLevels.EffectiveLevel(c),
                uses, swings, shots = wandShots, wand = wandItem?.m_dropPrefab?.name, trinketUses, lines, melee, weapon = weapon?.m_dropPrefab?.name, skill = wepSkill?.ToString(), weaponDamage = weapon != null ? Math.Round(weapon.GetDamage().GetTotalDamage(), 1) : 0d, ammo = castWeapon ? p.GetAmmoItem()?.m_dropPrefab?.name : null, swingSeconds = bow ? Math.Round(bowCycle, 2) : Math.Round(swingSeconds, 2), starvedSeconds = Math.Round(starvedSeconds, 1), firstStarved = Math.Round(firstStarved, 1), unaffordableSeconds = Math.Round(unaffordableSeconds, 1), manaStarvedSeconds = Math.Round(manaStarvedSeconds, 1), staminaStarvedSeconds = Math.Round(staminaStarvedSeconds, 1), staminaCost = Math.Round(staminaCost, 2), staminaMax = Math.Round(maxStamina, 1), locked = new { attacking = Math.Round(attackingSeconds, 1), busy = Math.Round(busySeconds, 1), casting = 0.0, staminaStarved = Math.Round(staminaWaitSeconds, 1), idle = Math.Round(idleSeconds, 1) }, staggers, staggerSeconds = Math.Round(stagger, 2), staggerFrom = staggerSource, threshold = Math.Round(DamageCapture.StaggerThreshold(c), 1), taken = takenPerSecond, resource = Math.Round(resourceLeft), power, powerStarted,
                powers = new { worldCreatureHealth = Math.Round(Plugin.WorldCreatureHealth?.Value ?? 1f, 3), worldCreatureDamage = Math.Round(Plugin.WorldCreatureDamage?.Value ?? 1f, 3), zoneMobHealth = zone.MobHealth, zoneMobDamage = zone.MobDamage, mobHealth = Math.Round(MobLevels.HealthMultiplier(c), 3), mobDamage = Math.Round(MobLevels.DamageMultiplier(c), 3) }, ticks = ticksRun, compute = sw.ElapsedMilliseconds, warnings
            };
        }
        /// <summary>
        /// The expansion handler is tried first. Only capital_info is handled here, with level
        /// defaulting to 12, and false means the command is not a capital one.
        /// </summary>
        private static bool TryHandleCapital(string cmd, JObject args, out object result)
        {
            result = null;
            if (TryHandleCapitalExpansion(cmd, args, out result)) return true;
            if (cmd != "capital_info") return false;

            result = CapitalInfo((int?)args["level"] ?? 12);
            return true;
        }

        /// <summary>An NPC's camp id, or "starter" when it has none.</summary>
        private static string CampIdOf(NpcDef n) => string.IsNullOrEmpty(n.camp) ? "starter" : n.camp;
    }
}
