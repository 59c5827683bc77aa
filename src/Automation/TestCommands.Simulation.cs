/*
 * Runs a scripted fight for the local player against a pack of creatures, one frame at a time, and
 * turns the run into a result object. It also routes text commands that read or change server
 * simulation and lean settings. All fight code shares the _sim state: TickSim advances it each
 * frame, SimStop ends it early, and the Humanoid.GetAimDir postfix reads its target to steer
 * projectiles. Once _sim.Result is set, TickSim, SimStop and the aim postfix all stop acting, so a
 * non-null Result is the single "fight finished" flag. NewPicker builds a pre-sampled owner picker
 * with four fixed peers.
 */
using BepInEx;
using Jotunn;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using Newtonsoft.Json.Linq;
using System;
using BepInEx.Logging;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
            /// <summary>
            /// Ends a running fight early and leaves the same state that a natural finish in
            /// TickSim leaves.
            /// </summary>
            private static object SimStop()
            {
                // Returns ok false when no fight exists or it already has a result, so a second
                // stop does nothing.
                if (_sim == null || _sim.Result != null) return new { ok = false };
                // Living pack members are despawned only when _sim.AdoptZdo is null; otherwise
                // they stay in the world.
                foreach (Character c in _sim.Pack)
                    if (c != null && !c.IsDead() && _sim.AdoptZdo == null) ZNetScene.instance.Destroy(c.gameObject);
                // Setting Result is what halts TickSim and the aim postfix from the next frame on.
                _sim.Result = new { stopped = true, pluginChanged = false, logged = true };
                Loot.Wands.Stop(Player.m_localPlayer, "fight stopped", false);
                PauseAutoPickup(false);
                return new { ok = true };
            }

            /// <summary>
            /// Returns a unit aim direction that leads a moving target and lifts the aim to offset
            /// drop. Flight time is the straight distance divided by projectile speed. For example,
            /// 20 m at speed 40 gives 0.5 s, and with gravity 9.81 the aim point rises 0.5 × 9.81 ×
            /// 0.25 ≈ 1.23 m, besides moving by the target's velocity × 0.5 s.
            /// </summary>
            private static Vector3 BowAim(Player p, Character c, ItemDrop.ItemData bow, Vector3? from = null)
            {
                // The shot starts at the given point if one is passed, otherwise 0.3 m above the
                // player's centre.
                Vector3 shoot = from ?? p.GetCenterPoint() + Vector3.up * 0.3f, target = c.GetCenterPoint();
                Attack a = bow.m_shared.m_attack;
                // Random-velocity non-bow attacks use the mean of their max and min speed. The
                // floor of 10 keeps the flight time bounded for very slow or zero-speed attacks.
                float spd = Mathf.Max(10f, a.m_randomVelocity && !a.m_bowDraw ? (a.m_projectileVel + a.m_projectileVelMin) / 2f : a.m_projectileVel);
                float flight = Vector3.Distance(shoot, target) / spd;
                Projectile pr = a.m_attackProjectile != null ? a.m_attackProjectile.GetComponent<Projectile>() : null;
                // Bows, and attacks without a Projectile component, use 9.81; other projectiles
                // use their own gravity value.
                float grav = a.m_bowDraw || pr == null ? 9.81f : pr.m_gravity;
                target += c.GetVelocity() * flight; target += Vector3.up * (0.5f * grav * flight * flight);
                Vector3 dir = (target - shoot).normalized;
                // For non-bow attacks with a launch angle, the direction is turned by the negative
                // of that angle about the horizontal axis across it, offsetting the weapon's
                // launch angle.
                if (!a.m_bowDraw && a.m_launchAngle != 0f) dir = Quaternion.AngleAxis(-a.m_launchAngle, Vector3.Cross(Vector3.up, dir)) * dir;
                return dir;
            }

            /// <summary>
            /// True for bows and for any attack with a projectile prefab; a null weapon gives false
            /// through the null-conditional.
            /// </summary>
            private static bool Shoots(ItemDrop.ItemData w) => w?.m_shared.m_attack != null
                && (w.m_shared.m_attack.m_bowDraw || w.m_shared.m_attack.m_attackProjectile != null);

            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAimDir))]
            [HarmonyPostfix]
            private static void Humanoid_GetAimDir(Humanoid __instance, Vector3 fromPoint, ref Vector3 __result)
            {
                // During a fight, projectiles from the held weapon are aimed at the fight target.
                if (_sim == null || _sim.Result != null || __instance != Player.m_localPlayer
                    || _sim.Target == null || _sim.Target.IsDead()) return;
                // Only shooting weapons get their aim replaced; melee aim is left as the game
                // computed it.
                ItemDrop.ItemData w = __instance.GetCurrentWeapon();
                // fromPoint is passed on, so the lead is computed from the point the game fires
                // from.
                if (Shoots(w)) __result = BowAim((Player)__instance, _sim.Target, w, fromPoint);
            }

            // Keep mana in reserve: below 60% only abilities costing up to 25, below 30% only the cheapest ones.
            private static bool WorthTheMana(Classes.ClassDef cls, Classes.AbilityDef a, float cost)
            {
                // f is the current resource fraction. For example, 50 of 100 gives 0.5, which puts
                // the player in reserve mode.
                float f = Classes.ClassResource.Current / Classes.ClassResource.Max;
                // Free abilities and a resource fraction of at least 60% pass with no further
                // check.
                if (cost <= 0f || f >= 0.6f) return true;
                // openers is the lowest positive base cost among non-skipped abilities. When there
                // is none, DefaultIfEmpty yields 0, so below 30% only abilities with a base cost
                // of 0 or less pass.
                float openers = cls.Abilities.Where(x => !_sim.Skip.Contains(x.Name) && x.ResourceCost > 0f)
                    .Select(x => x.ResourceCost).DefaultIfEmpty(0f).Min();
                // Below 30%, this compares the base ResourceCost, not the effective cost passed
                // in. For example, at 20 of 100 with costs 15, 30 and 45, only the 15-cost ability
                // passes.
                if (f < 0.3f) return a.ResourceCost <= openers;   // nearly dry: cheapest only
                // Between 30% and 60%, the effective cost decides: 20 passes, 30 does not.
                return cost <= 25f;                               // reserve mode: cheap abilities only
            }

            /// <summary>
            /// Advances the fight by one frame. In order, it records kills, picks a target, chains
            /// waves, finishes and reports, and tracks health and absorb. It then sorts frame time
            /// into buckets, leashes the player and faces the target, and tries at most one ability
            /// before a wand, bow or weapon attack.
            /// </summary>
            public static void TickSim()
            {
                if (_sim == null || _sim.Result != null) return;
                Player p = Player.m_localPlayer;
                while (_sim.PackDead.Count < _sim.Pack.Count) _sim.PackDead.Add(false);
                // Each member is counted as a kill once, on the first frame it is dead or
                // destroyed. Its kill time is measured from the wave's start.
                for (int i = 0; i < _sim.Pack.Count; i++)
                    if (!_sim.PackDead[i] && (_sim.Pack[i] == null || _sim.Pack[i].IsDead()))
                    { _sim.PackDead[i] = true; _sim.Kills++; _sim.KillTimes.Add(_sim.FightSeconds - _sim.WaveStart); }
                // All on an empty list is true, so an empty pack counts as cleared and ends the
                // fight.
                bool allDead = _sim.PackDead.All(d => d);
                Character t = _sim.Target;
                // The new target's start health comes from PackStart at the same index, so Pack
                // and PackStart must stay aligned.
                if (t == null || t.IsDead())
                {
                    // The first living pack member becomes the next target.
                    if (!allDead) { int i = _sim.PackDead.IndexOf(false); t = _sim.Target = _sim.Pack[i]; _sim.StartHealth = _sim.PackStart[i]; }
                }
                // Chain waves: the pack is cleared, the next wave is fresh — HP, resource and cooldowns
                // carry over; only position resets. The timer keeps running.
                if (allDead && _sim.Chain && p != null && Time.time < _sim.Until)
                {
                    // On the first frame after a clear, the full start health of every pack member
                    // is banked as damage, and the gap timer opens.
                    if (!_sim.InGap)
                    {
                        // Banking happens only here. This is why the result adds WaveDamage only
                        // when not in a gap, so no wave is counted twice.
                        _sim.DamageDone += _sim.PackStart.Sum();
                        _sim.Target = null;
                        _sim.InGap = true; _sim.GapUntil = Time.time + _sim.Gap;
                    }
                    // This return during the gap comes before the FightSeconds increment, so gap
                    // time is not added to seconds or time buckets. The wall-clock deadline Until
                    // still runs.
                    if (Time.time < _sim.GapUntil) return;
                    _sim.InGap = false; _sim.GapUntil = 0f;
                    // Both the Rigidbody and the transform are moved, so physics does not carry
                    // the player back to the old position.
                    p.GetComponent<Rigidbody>().position = _sim.Anchor;
                    p.transform.position = _sim.Anchor;
                    // t is reread from _sim.Target after SpawnWave(1), and PackDead is rebuilt by
                    // the padding step on the next frame.
                    SpawnWave(1); _sim.PackDead.Clear();
                    t = _sim.Target; allDead = false;
                }
                // The fight ends with no player, with a cleared pack that did not chain, or at the
                // deadline. When chaining runs past the deadline with the pack dead, it ends with
                // cleared true.
                if (p == null || allDead || Time.time >= _sim.Until)
                {
                    float secs = _sim.FightSeconds;
                    // Total damage is the banked waves plus the live wave's damage.
                    float done = _sim.DamageDone + (_sim.InGap ? 0f : WaveDamage());
                    // Rates divide by at least 0.1 s, so a zero-length fight gives a finite
                    // result. For example, 1200 damage over 60 s gives a dps of 20.0. Swings
                    // include wand shots only in wand mode.
                    _sim.Result = new
                    {
                        ok = true, cleared = allDead, kills = _sim.Kills,
                        seconds = Math.Round(secs, 1), damageToTarget = Math.Round(done),
                        dps = Math.Round(done / Mathf.Max(0.1f, secs), 1),
                        targetStartHealth = Math.Round(_sim.StartHealth), uses = _sim.Uses,
                        swings = _sim.Swings + (_sim.Wand ? Loot.Wands.Shots - _sim.WandShotsStart : 0),
                        wandShots = Loot.Wands.Shots - _sim.WandShotsStart,
                        time = new { attack = Math.Round(_sim.TAttack, 1), cast = Math.Round(_sim.TCast, 1),
                            stagger = Math.Round(_sim.TStagger, 1), stamina = Math.Round(_sim.TStamina, 1), idle = Math.Round(_sim.TIdle, 1) },
                        starvedSeconds = Math.Round(_sim.StarvedSeconds, 1),
                        firstStarved = Math.Round(_sim.FirstStarved, 1),
                        resource = Math.Round(Classes.ClassResource.Current),
                        // damage taken counts health drops only; inDps = taken per fight second
                        playerDamageTaken = Math.Round(_sim.PlayerDamageTaken),
                        inDps = Math.Round(_sim.PlayerDamageTaken / Mathf.Max(0.1f, secs), 1),
                        playerMaxHealth = p != null ? Math.Round((double)p.GetMaxHealth()) : 0,
                        playerHealth = p != null ? Math.Round((double)p.GetHealth()) : 0,
                        killTimes = _sim.KillTimes.Select(k => Math.Round(k, 1)).ToArray(),
                        packSize = _sim.PackSize,
                        rank = _sim.Rank.ToString(),
                        healed = Math.Round(_sim.Healed),
                        hps = Math.Round(_sim.Healed / Mathf.Max(0.1f, secs), 1),
                        absorbGiven = Math.Round(_sim.AbsorbGiven),
                        deathAt = Math.Round(_sim.DeathAt, 1),
                        trinketUses = _sim.TrinketUses,
                        power = _sim.Power,
                        powerStarted = _sim.PowerStarted,
                        guardSaves = _sim.GuardSaves,
                        guardOverflow = Math.Round(_sim.GuardOverflow),
                        bossArena = BalanceArena.Active && p != null && BalanceArena.Inside(p.transform.position),
                        peakHit = Math.Round(_sim.PeakHit, 1),
                        bossEvades = BossEvades(_sim.Pack.FirstOrDefault()),
                        bossHealth = _sim.Pack.Count > 0 && _sim.Pack[0] != null ? Math.Round((double)_sim.Pack[0].GetHealth()) : 0d
                    };
                    // The same cleanup as SimStop runs here, so both ways of ending leave the
                    // world and wand in the same state.
                    foreach (Character c in _sim.Pack)
                        if (c != null && !c.IsDead() && _sim.AdoptZdo == null) ZNetScene.instance.Destroy(c.gameObject);
                    Loot.Wands.Stop(p, "fight over", false); PauseAutoPickup(false);
                    return;
                }
                // Uses the frame delta, so FightSeconds counts only frames that reach this line.
                _sim.FightSeconds += Time.deltaTime;
                // Health change is measured against last frame's stored value. Drops add to damage
                // taken and rises add to healing.
                float h = p.GetHealth();
                if (h < _sim.LastPlayerHealth) _sim.PlayerDamageTaken += _sim.LastPlayerHealth - h;
                else if (h > _sim.LastPlayerHealth) _sim.Healed += h - _sim.LastPlayerHealth;
                // DeathAt is set once, while still negative, when net loss reaches the starting
                // health. Refills keep the player alive, so this marks when an unaided player
                // would have died.
                if (_sim.DeathAt < 0f && _sim.PlayerDamageTaken - _sim.Healed >= _sim.PlayerStartHealth)
                    _sim.DeathAt = _sim.FightSeconds;
                // Only increases in the absorb pool count as absorb given; drops are consumption
                // and are ignored.
                float absorb = Classes.Combat.AbsorbLeft;
                if (absorb > _sim.LastAbsorb) _sim.AbsorbGiven += absorb - _sim.LastAbsorb;
                _sim.LastAbsorb = absorb;
                // In heal mode with max health 200, health above 80 or below 30 is set back to 80.
                if (_sim.HealMode)
                {
                    // Pin the player between 15% and 40%: pressure enough to drain resource, never a corpse run.
                    if (h > p.GetMaxHealth() * 0.4f || h < p.GetMaxHealth() * 0.15f) { p.SetHealth(p.GetMaxHealth() * 0.4f); h = p.GetHealth(); }
                }
                else if (!_sim.NoRefill && h < p.GetMaxHealth() * 0.5f) { p.SetHealth(p.GetMaxHealth()); h = p.GetHealth(); }
                // This is stored after any refill or pin, so the next frame does not count the
                // refill as healing.
                _sim.LastPlayerHealth = h;
                // dt is the real time since the previous tick, capped at 0.5 s; it is zero on the
                // first tick. Despite its name, NextTick holds the time of the last tick.
                float dt = _sim.NextTick > 0f ? Mathf.Min(0.5f, Time.time - _sim.NextTick) : 0f;
                _sim.NextTick = Time.time;
                // Each tick's dt goes into exactly one bucket, in this priority: attack, cast,
                // stagger, stamina, idle.
                if (!_sim.InGap)
                {
                    // The stamina bucket applies when the player cannot pay 67% of the weapon's
                    // attack stamina.
                    ItemDrop.ItemData w = p.GetCurrentWeapon();
                    if (p.InAttack()) _sim.TAttack += dt;
                    else if (Classes.AbilityRunner.Busy) _sim.TCast += dt;
                    else if (p.IsStaggering()) _sim.TStagger += dt;
                    else if (w != null && w.m_shared.m_attack.m_attackStamina > 0f && !p.HaveStamina(w.m_shared.m_attack.m_attackStamina * 0.67f)) _sim.TStamina += dt;
                    else _sim.TIdle += dt;
                }
                // Equipped items using durability are restored to full every frame, so wear never
                // affects the run.
                if (_sim.KeepGear)
                    foreach (ItemDrop.ItemData it in p.GetInventory().GetEquippedItems())
                        if (it.m_shared.m_useDurability) it.m_durability = it.GetMaxDurability();
                // All inventory items are checked, not only equipped ones. An item fires when it
                // is tagged Trinket1 or Trinket2, has a known on-use effect, and is off cooldown.
                if (_sim.UseTrinkets && !_sim.InGap)
                    foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                        if (it.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out string slot) && (slot == "Trinket1" || slot == "Trinket2")
                            && it.m_customData.TryGetValue("ValheimMMO.OnUse", out string onUse)
                            && Loot.Specials.FindOnUse(onUse) != null && Loot.Specials.OnUseCooldown(onUse) <= 0f)
                        { Loot.Specials.UseOnUse(p, it); _sim.TrinketUses++; }
                // A hold time stops every action that follows, but the statistics above still
                // update.
                if (Time.time < _sim.HoldUntil) return;
                if (Classes.AbilityRunner.Busy) return;    // mid-cast: never start another move, and never face a switching target
                // After an attack starts, the look direction stays fixed until the swing begins or
                // 0.25 s pass.
                if (_sim.SwingLock > 0f)
                {
                    if (p.InAttack() || Time.time >= _sim.SwingLock) _sim.SwingLock = 0f;
                    else return;                           // the swing has not started yet: keep the look direction it was aimed with
                }
                // Only the horizontal offset is used, so height differences do not trigger the
                // leash.
                Vector3 d = t.transform.position - p.transform.position; d.y = 0f;
                // The leash range is 2.4 m for melee and 18 m otherwise. The player is put back
                // 1.8 m or 9 m from the target along the same line. For example, a ranged target
                // 25 m away ends up 9 m in front.
                float lost = _sim.Melee ? 2.4f : 18f;
                // Re-leash: move the player back within reach when the target is too far away.
                if (d.magnitude > lost)
                {
                    Vector3 near = t.transform.position - d.normalized * (_sim.Melee ? 1.8f : 9f);
                    // The new height is the arena ground at that point plus 0.1 m.
                    near.y = BalanceArena.Ground(near) + 0.1f;
                    p.GetComponent<Rigidbody>().position = near; p.transform.position = near; d = t.transform.position - near; d.y = 0f;
                }
                // Turning is skipped within 0.1 m (squared 0.01), where the direction would be
                // unstable.
                if (d.sqrMagnitude > 0.01f) p.SetLookDir(d.normalized, 0f);
                WowHud.TargetTracker.OnLocalHit(t);
                // Only completed casts count as uses.
                if (_sim.PendingCast != null)
                {
                    // A pending cast counts only if the runner's last cast is that ability and it
                    // ended Completed. It is cleared either way, so interrupted casts are dropped.
                    if (Classes.AbilityRunner.LastCast?.Ability == _sim.PendingCast && Classes.AbilityRunner.LastEnd == Classes.AbilityRunner.CastEnd.Completed)
                        _sim.Uses[_sim.PendingCast.Name] = _sim.Uses.TryGetValue(_sim.PendingCast.Name, out int u) ? u + 1 : 1;
                    _sim.PendingCast = null;
                }
                // Low stamina: use Deep Breath if the class has it.
                if (!_sim.HealMode && p.GetStamina() < p.GetMaxStamina() * 0.25f && Classes.ClassResource.Current >= 30f)
                {
                    // Deep Breath is used only when stamina is under 25%, at least 30 resource is
                    // held, and it has rank and a charge. It is counted only if its charge count
                    // dropped.
                    Classes.ClassDef hero = Classes.ClassRegistry.Of(p);
                    Classes.AbilityDef breath = hero?.Abilities.FirstOrDefault(a => a.Name == "Deep Breath");
                    if (breath != null && Classes.Spellbook.Rank(p, breath) > 0 && Classes.AbilityRunner.Charges(breath) > 0)
                    {
                        int c0 = Classes.AbilityRunner.Charges(breath);
                        Classes.AbilityRunner.TryUse(p, breath);
                        if (Classes.AbilityRunner.Charges(breath) < c0) _sim.Uses["Deep Breath"] = _sim.Uses.TryGetValue("Deep Breath", out int u) ? u + 1 : 1;
                    }
                }
                // Rotation: the highest unlocked, affordable, charged ability that is not on cooldown.
                if (Time.time >= _sim.NextAbility && !p.InAttack())
                {
                    // Abilities are tried by unlock level, highest first. The first one that
                    // starts a cast or spends a charge returns, so at most one ability is used per
                    // tick.
                    Classes.ClassDef cls = Classes.ClassRegistry.Of(p);
                    bool starvedNow = false;
                    foreach (Classes.AbilityDef a in cls.Abilities.OrderByDescending(a => a.UnlockLevel))
                    {
                        // Skipped, unranked and uncharged abilities are passed over without
                        // marking starvation.
                        if (_sim.Skip.Contains(a.Name) || Classes.Spellbook.Rank(p, a) <= 0 || Classes.AbilityRunner.Charges(a) <= 0) continue;
                        // Pace by the effective cost.
                        float cost = Classes.AbilityRunner.EffectiveCost(p, a);
                        // An affordable-but-unpaid ability marks this tick as starved, and the
                        // loop moves on to cheaper ones.
                        if (cost > 0f && !Classes.ClassResource.Has(cost)) { starvedNow = true; continue; }
                        // Mana users keep a reserve.
                        if (cls.Resource == Classes.ResourceType.Mana && !WorthTheMana(cls, a, cost)) continue;
                        int c0 = Classes.AbilityRunner.Charges(a);
                        Classes.AbilityRunner.TryUse(p, a);
                        // A non-channel cast in progress becomes pending and is retried 0.1 s
                        // later. Channels fall through to the charge check and are counted at
                        // once.
                        if (Classes.AbilityRunner.Casting?.Ability == a && !a.IsChannel)
                        {
                            // A cast is counted once it completes.
                            _sim.PendingCast = a; _sim.NextAbility = Time.time + 0.1f;
                            return;
                        }
                        if (Classes.AbilityRunner.Charges(a) < c0)
                        {
                            _sim.Uses[a.Name] = _sim.Uses.TryGetValue(a.Name, out int u) ? u + 1 : 1;
                            // The next attempt waits for the global cooldown, with a minimum of
                            // 0.1 s.
                            _sim.NextAbility = Time.time + Mathf.Max(0.1f, Classes.AbilityRunner.GlobalCooldownRemaining);
                            return;
                        }
                    }
                    // Count the time a mana user could not afford an ability.
                    if (starvedNow && cls.Resource == Classes.ResourceType.Mana)
                    {
                        _sim.StarvedSeconds += dt;
                        if (_sim.FirstStarved < 0f) _sim.FirstStarved = Time.time - _sim.Start;
                    }
                }
                // In wand mode, wand shooting replaces weapon attacks, and the tick ends here.
                if (_sim.Wand && !_sim.Melee && Loot.Wands.Worn(p) != null)   // bare-handed is melee, never a shot
                {
                    WowHud.TargetTracker.Select(t);              // the wand needs a selected target
                    if (!Loot.Wands.Shooting) Loot.Wands.Start(p);
                    return;
                }
                ItemDrop.ItemData weapon = p.GetCurrentWeapon();
                // Never start a new attack mid-swing.
                if (weapon == null || p.InAttack()) return;
                // A bow is drawn for the computed duration and released in the same call, then the
                // next shot is scheduled.
                if (weapon.m_shared.m_attack.m_bowDraw)
                {
                    // Releasing before the draw completes swings the blunt bow.
                    if (Time.time < _sim.NextShot) return;
                    p.SetLookDir(BowAim(p, t, weapon), 0f);
                    // The draw time scales from the minimum down to 20% of it with skill. For
                    // example, a 2 s minimum at skill factor 0.5 gives 1.2 s.
                    float draw = Mathf.Lerp(weapon.m_shared.m_attack.m_drawDurationMin, weapon.m_shared.m_attack.m_drawDurationMin * 0.2f, p.GetSkillFactor(weapon.m_shared.m_skillType));
                    // Writing through the reference DrawTime returns makes the attack see a draw
                    // slightly past the required time. It is reset to 0 right after.
                    DrawTime.Invoke(p) = draw + 0.01f;
                    if (p.StartAttack(t, false)) { _sim.Swings++; _sim.SwingLock = Time.time + 0.25f; }
                    DrawTime.Invoke(p) = 0f;
                    // The next shot waits for the draw plus 0.35 s.
                    _sim.NextShot = Time.time + draw + 0.35f;
                    return;
                }
                // Other projectile weapons are aimed with lead; melee weapons attack along the
                // look direction set above.
                if (Shoots(weapon)) p.SetLookDir(BowAim(p, t, weapon), 0f);
                if (p.StartAttack(t, false)) { _sim.Swings++; _sim.SwingLock = Time.time + 0.25f; }
            }
            /// <summary>
            /// Returns true with a result for a known command and false for any other. Missing or
            /// malformed required arguments raise exceptions from the casts and parses.
            /// </summary>
            private static bool TryHandleSimulation(string cmd, JObject args, out object result) { result = null;
                switch (cmd)
                {
            case "sim_status":
                result = ValheimMMO.Server.ServerSimulation.Status();
                return true;
            case "sim_ping":
                // clear empties every ping override. Otherwise a uid with a missing or negative
                // ping removes that override, and any other value sets it.
                if (args["clear"] != null && (bool)args["clear"]) ValheimMMO.Server.ServerSimulation.PingOverride.Clear();
                else if (args["uid"] != null)
                {
                    long uid = (long)args["uid"];
                    if (args["ping"] == null || (int)args["ping"] < 0) ValheimMMO.Server.ServerSimulation.PingOverride.Remove(uid);
                    else ValheimMMO.Server.ServerSimulation.PingOverride[uid] = (int)args["ping"];
                }
                result = ValheimMMO.Server.ServerSimulation.Status();
                return true;
            case "sim_fps":
                // FPS overrides follow the same rules as ping, and the reply is also the
                // simulation status.
                if (args["clear"] != null && (bool)args["clear"]) ValheimMMO.Server.PingProbe.FpsOverride.Clear();
                else if (args["uid"] != null)
                {
                    long uid = (long)args["uid"];
                    if (args["fps"] == null || (int)args["fps"] < 0) ValheimMMO.Server.PingProbe.FpsOverride.Remove(uid);
                    else ValheimMMO.Server.PingProbe.FpsOverride[uid] = (int)args["fps"];
                }
                result = ValheimMMO.Server.ServerSimulation.Status();
                return true;
            case "sim_set":
                // Each key is optional and applied independently. The mode name is parsed
                // case-insensitively, and an unknown name makes Enum.Parse throw.
                if (args["mode"] != null) ValheimMMO.Server.ServerSimulation.SimMode.Value = (ValheimMMO.Server.ServerSimulation.Mode)Enum.Parse(typeof(ValheimMMO.Server.ServerSimulation.Mode), (string)args["mode"], true);
                if (args["minMinutes"] != null) ValheimMMO.Server.ServerSimulation.MinMinutes.Value = (float)args["minMinutes"];
                if (args["maxOwnerPing"] != null) ValheimMMO.Server.ServerSimulation.MaxOwnerPing.Value = (float)args["maxOwnerPing"];
                if (args["pingMargin"] != null) ValheimMMO.Server.ServerSimulation.PingMargin.Value = (float)args["pingMargin"];
                if (args["stableSeconds"] != null) ValheimMMO.Server.ServerSimulation.StableSeconds.Value = (float)args["stableSeconds"];
                if (args["handoverPerSecond"] != null) ValheimMMO.Server.ServerSimulation.HandoverPerSecond.Value = (int)args["handoverPerSecond"];
                if (args["slowMs"] != null) ValheimMMO.Server.ServerSimulation.SlowP95.Value = (float)args["slowMs"];
                if (args["areaCreatures"] != null) ValheimMMO.Server.ServerSimulation.SoloToPlayer.Value = (bool)args["areaCreatures"];
                if (args["sharedMaxPing"] != null) ValheimMMO.Server.ServerSimulation.SharedMaxPing.Value = (float)args["sharedMaxPing"];
                // The reply echoes every setting after the changes, not only the ones passed.
                result = new { mode = ValheimMMO.Server.ServerSimulation.SimMode.Value.ToString(), minMinutes = ValheimMMO.Server.ServerSimulation.MinMinutes.Value,
                    maxOwnerPing = ValheimMMO.Server.ServerSimulation.MaxOwnerPing.Value, pingMargin = ValheimMMO.Server.ServerSimulation.PingMargin.Value,
                    stableSeconds = ValheimMMO.Server.ServerSimulation.StableSeconds.Value, handoverPerSecond = ValheimMMO.Server.ServerSimulation.HandoverPerSecond.Value,
                    slowMs = ValheimMMO.Server.ServerSimulation.SlowP95.Value,
                    areaCreatures = ValheimMMO.Server.ServerSimulation.SoloToPlayer.Value,
                    sharedMaxPing = ValheimMMO.Server.ServerSimulation.SharedMaxPing.Value };
                return true;
            case "sim_probe":
                // what and on are required; a missing on fails the bool cast.
                result = new { what = (string)args["what"], on = (bool)args["on"], conflicts = ValheimMMO.Server.ServerSimulation.Probe((string)args["what"], (bool)args["on"]) };
                return true;
            case "sim_census":
                // The census size defaults to 40 when top is absent.
                result = ValheimMMO.Server.ServerSimulation.Census((int?)args["top"] ?? 40);
                return true;
            case "lean_ai":
                {
                    // The zdo argument is two parts split on a colon: a long first and a uint
                    // second.
                    string[] p = ((string)args["zdo"]).Split(':');
                    result = ValheimMMO.Server.ServerLean.AiInfo(new ZDOID(long.Parse(p[0]), uint.Parse(p[1])));
                    return true;
                }
            case "zdo_tag":
                {
                    string[] p = ((string)args["zdo"]).Split(':');
                    // A ZDO that cannot be found raises an ArgumentException, which stops the
                    // command.
                    ZDO z = ZDOMan.instance.GetZDO(new ZDOID(long.Parse(p[0]), uint.Parse(p[1]))) ?? throw new ArgumentException("no such ZDO");
                    // The value is stored as a string under the given key, and the reply reports
                    // the ZDO's current owner.
                    z.Set((string)args["key"], (string)args["value"]);
                    result = new { ok = true, owner = z.GetOwner() };
                    return true;
                }
            case "lean_status":
                result = ValheimMMO.Server.ServerLean.Status();
                return true;
            case "ai_frozen":
                {
                    string[] p = ((string)args["zdo"] ?? "").Split(':');
                    result = new { frozen = ValheimMMO.Server.ServerLean.IsFrozenZdo(new ZDOID(long.Parse(p[0]), uint.Parse(p[1]))) };
                    return true;
                }
            case "lean_set":
                if (args["aiThrottle"] != null) ValheimMMO.Server.ServerLean.AiThrottle.Value = (bool)args["aiThrottle"];
                if (args["aiRange"] != null) ValheimMMO.Server.ServerLean.AiRange.Value = (float)args["aiRange"];
                if (args["aiInterval"] != null) ValheimMMO.Server.ServerLean.AiInterval.Value = (float)args["aiInterval"];
                if (args["pathBudget"] != null) ValheimMMO.Server.ServerLean.PathBudget.Value = (int)args["pathBudget"];
                if (args["losSeconds"] != null) ValheimMMO.Server.ServerLean.LosSeconds.Value = (float)args["losSeconds"];
                if (args["wearCycle"] != null) ValheimMMO.Server.ServerLean.WearCycle.Value = (float)args["wearCycle"];
                if (args["maxPhysicsSteps"] != null) ValheimMMO.Server.ServerLean.MaxPhysicsSteps.Value = (int)args["maxPhysicsSteps"];
                if (args["highPingMs"] != null) ValheimMMO.Server.ServerLean.HighPingMs.Value = (float)args["highPingMs"];
                if (args["compressOffThread"] != null) ValheimMMO.Server.ServerLean.CompressOffThread.Value = (bool)args["compressOffThread"];
                // FramePressureMs is set directly, unlike the other settings, which go through
                // .Value.
                if (args["framePressure"] != null) ValheimMMO.Server.ServerLean.FramePressureMs = (float)args["framePressure"];
                if (args["shedLoad"] != null) ValheimMMO.Server.ServerLean.ShedLoad.Value = (bool)args["shedLoad"];
                if (args["priorityContent"] != null) ValheimMMO.Server.PriorityContent.Enabled.Value = (bool)args["priorityContent"];
                if (args["prewarm"] != null) ValheimMMO.Server.ServerLean.Prewarm.Value = (bool)args["prewarm"];
                result = ValheimMMO.Server.ServerLean.Status();
                return true;
            case "sim_selftest":
                result = SimSelfTest();
                return true;
                }
                // Unknown commands leave result null and report false.
                return false;
            }

            /// <summary>
            /// Builds an owner picker from four peers, ids 1 to 4, fed fixed values a to d in a
            /// round-robin pattern.
            /// </summary>
            private static Server.OwnerPicker NewPicker(float a, float b, float c, float d)
            {
                Server.OwnerPicker p = new Server.OwnerPicker();
                p.Sample(1, a); p.Sample(2, b); p.Sample(3, c); p.Sample(4, d);
                // Twelve more rounds follow the first (6 × 2), so each peer receives 13 identical
                // samples.
                for (int i = 0; i < 6 * 2; i++) { p.Sample(1, a); p.Sample(2, b); p.Sample(3, c); p.Sample(4, d); }
                return p;
            }
    }
}
