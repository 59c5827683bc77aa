/*
 * Applies legendary item effects when the local player casts abilities, lands hits, makes kills or
 * takes damage, and adds the stat bonuses of the buffs those effects start. Each handler checks
 * through Has that the player carries the unique and reads its numbers through V, where the
 * literal at each call site is the fallback. Fired records each trigger in the bounded Log and can
 * show a top-left message. Static fields carry state between events: Raven's Feast stacks,
 * per-victim chill expiry, the Heimdall's Watch cooldown, the last spell hit time that OnKill
 * reads, and a flag that blocks nested fire splashes. Code that changes stacks or buffs read by
 * AddBuffStats calls StatCalculator.Invalidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Stats;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// What the legendaries actually do, by effect id. Each effect is guarded on the player
    /// actually carrying the unique.
    /// </summary>
    public static class LegendaryEffects
    {
        public const string RavensFeast = "ravensfeast";
        public const string Ironhide = "ironhide";
        public const string SkadisBite = "skadisbite";
        public const string HuginnSight = "huginnsight";
        public const string Thundercall = "thundercall";
        public const string SunShield = "sunshield";
        public const string HeimdallsWatch = "heimdallswatch";
        public const string UrdsThread = "urdsthread";
        public const string SkuldsDebt = "skuldsdebt";
        public const string SkuldsDue = "skuldsdue";
        public const string SurtrsFire = "surtrsfire";
        public const string RimeMane = "rimemane";
        public const string Overcharge = "overcharge";

        /// <summary>
        /// Returns the fallback when Legendaries.Effect gives null; otherwise the effect's own V
        /// decides, and it is given the same fallback.
        /// </summary>
        static float V(string effect, string key, float fallback) => Legendaries.Effect(effect)?.V(key, fallback) ?? fallback;

        static bool Has(Player p, string effect) => p != null && Specials.HasUnique(p, effect);

        static void Fired(Player p, string effect, string text = null)
        {
            // Log keeps only the newest 100 entries, because index 0 (the oldest) is dropped once
            // the count passes 100.
            Log.Add(effect);
            if (Log.Count > 100)
                Log.RemoveAt(0);
            if (text != null)
                p.Message(MessageHud.MessageType.TopLeft, "<color=#ff8000>" + text + "</color>");
        }

        static string Icon(string effect)
        {
            // Matches the first legendary whose passive or on-use effect has this id, then uses
            // its first-tier prefab name as the icon, or "Feathers" when none matches.
            Legendaries.Def def = Legendaries.All.FirstOrDefault(x => x.Effect?.Id == effect || x.OnUse?.Id == effect);
            return def != null ? Legendaries.PrefabName(def, Legendaries.Tiers[0]) : "Feathers";
        }

        /// <summary>Raven's Feast stacks (zero once it has lapsed).</summary>
        public static int Feasts => Buffs.IsActive(RavensFeast) ? feasts : 0;

        /// <summary>
        /// Raw stack count that is not cleared when the buff lapses, so readers go through Feasts,
        /// which reports zero once the buff is no longer active.
        /// </summary>
        static int feasts;

        public static void OnAbilityUsed(Player p, AbilityDef a)
        {
            // Only the local player's casts count, since the stacks, cooldowns and Log here are
            // static and held on this client alone.
            if (p == null || p != Player.m_localPlayer || a == null)
                return;

            switch (a.Name)
            {
                case "Cleave":
                case "Whirlwind":
                    if (Has(p, RavensFeast))
                    {
                        // Counts enemies within 3.5 units for Cleave and 4 for Whirlwind. A swing
                        // that hits nothing adds no stacks and does not refresh the buff.
                        int hit = AbilityKit.EnemiesNear(p, p.transform.position, a.Name == "Cleave" ? 3.5f : 4f).Count;
                        if (hit > 0)
                        {
                            // Builds on Feasts rather than feasts, so lapsed stacks start again
                            // from zero. Example: 3 live stacks plus 4 enemies hit, with a cap of
                            // 5, gives min(5, 7) = 5.
                            feasts = Mathf.Min((int)V(RavensFeast, "maxStacks", 5), Feasts + hit);
                            float dur = V(RavensFeast, "duration", 12f);
                            Buffs.Add(RavensFeast, dur);
                            AbilityFx.ShowBuffPublic(p, RavensFeast, "Raven's Feast", $"{feasts} Feast: +{feasts * V(RavensFeast, "damagePerStack", 3f):0}% damage", Icon(RavensFeast), dur);
                            StatCalculator.Invalidate();
                            Fired(p, RavensFeast);
                        }
                    }
                    break;

                case "Deathblow":
                    if (Has(p, RavensFeast) && Feasts > 0)
                    {
                        // Example: 4 stacks at 8 Rage each pays 32 Rage.
                        float rage = Feasts * V(RavensFeast, "ragePerStack", 8f);
                        ClassResource.Gain(rage);
                        Fired(p, RavensFeast, $"The ravens feast: +{rage:0} Rage");
                        // Clearing feasts makes Feasts read zero from here on, whatever Buffs does
                        // with the zero duration on the next line.
                        feasts = 0;
                        Buffs.Add(RavensFeast, 0f);
                        StatCalculator.Invalidate();
                    }
                    break;

                case "Rune Strike":
                case "Verdict":
                    if (Has(p, Thundercall) && Combat.FrontTarget(p, 6f) is { } target)
                    {
                        // Damage is taken from the weapon at cast time. Example: 50 weapon damage
                        // at 40% gives 20.
                        float dmg = AbilityKit.WeaponDamage(p) * V(Thundercall, "weaponPct", 40f) / 100f;
                        // The position is captured now, so the strike 0.15 s later lands where the
                        // target stood at cast time, even if it moves.
                        Vector3 at = target.transform.position;
                        Combat.After(0.15f, () =>
                        {
                            Combat.Area(p, at, V(Thundercall, "radius", 4f), dmg, 5f, false, Combat.Dmg.Lightning);
                        });
                        ClassResource.Gain(V(Thundercall, "mana", 4f));
                        Fired(p, Thundercall);
                    }
                    break;

                case "Challenge":
                case "Aegis Rune":
                    if (Has(p, SunShield))
                    {
                        // Passes the remaining absorb plus the new amount. Example: 200 max health
                        // at 15% adds 30 to whatever is left.
                        Combat.AddAbsorb(Combat.AbsorbLeft + p.GetMaxHealth() * V(SunShield, "absorbPct", 15f) / 100f, V(SunShield, "duration", 8f));
                        // Mana scales with enemies within 10 units: 3 enemies at 2 each gives 6.
                        // It gives nothing when no enemy is near.
                        ClassResource.Gain(AbilityKit.EnemiesNear(p, p.transform.position, 10f).Count * V(SunShield, "manaPerEnemy", 2f));
                        AbilityFx.Shimmer(p);
                        Fired(p, SunShield, "Svalinn rises");
                    }
                    break;

                case "Mending Rune":
                case "Hallowed Light":
                    // watchReadyAt starts at zero, so the first qualifying cast always passes the
                    // internal cooldown.
                    if (Has(p, HeimdallsWatch) && Time.time >= watchReadyAt)
                    {
                        watchReadyAt = Time.time + V(HeimdallsWatch, "icd", 6f);
                        float range = V(HeimdallsWatch, "range", 25f);
                        // Picks the lowest health percentage first and takes up to the configured
                        // number of targets (2 by default). Each heal is sized from that friend's
                        // own max health.
                        foreach (Player friend in Combat.PlayersNear(p, range).OrderBy(x => x.GetHealthPercentage()).Take((int)V(HeimdallsWatch, "targets", 2)))
                            Combat.HotOn(p, friend, friend.GetMaxHealth() * V(HeimdallsWatch, "healPct", 4f) / 100f, 6, 1f);
                        Fired(p, HeimdallsWatch);
                    }
                    break;

                case "Storm Lance":
                case "Chain Lightning":
                    // Random.value lies in [0, 1], so scaling by 100 compares it against a
                    // percent: a chance of 30 fires about 30% of the time.
                    if (Has(p, Overcharge) && UnityEngine.Random.value * 100f < V(Overcharge, "chance", 30f))
                    {
                        // Chain Lightning is reset even when the cast that triggered it was Storm
                        // Lance.
                        AbilityRunner.ResetCooldown("Chain Lightning");
                        Fired(p, Overcharge, "Overcharge! Chain Lightning is ready");
                    }
                    break;
            }

            // Runs after the switch and apart from it, because none of the heal spell names appear
            // among its cases.
            if (IsHealSpell(a.Name) && Has(p, UrdsThread))
                UrdsThreadOnHeal(p, a);
        }

        static bool IsHealSpell(string name) =>
            name == "Mend" || name == "Life Thread" || name == "Circle of Mending" || name == "Chain Mend" || name == "Norns' Embrace";

        static void UrdsThreadOnHeal(Player p, AbilityDef a)
        {
            // While the proc buff is up, this cast is the free one. That branch never rolls a new
            // proc, so a refunded cast cannot grant the next free cast.
            if (Buffs.IsActive(UrdsThread))
            {
                // the free cast: refund the spell
                ClassResource.Gain(AbilityRunner.EffectiveCost(p, a));
                // Re-adding the buff with zero duration consumes the proc, so the next heal goes
                // back to rolling the chance.
                Buffs.Add(UrdsThread, 0f);
                Fired(p, UrdsThread, "Urd's Thread: no Mana spent");
            }
            else if (UnityEngine.Random.value * 100f < V(UrdsThread, "chance", 25f))
            {
                float dur = V(UrdsThread, "duration", 10f);
                Buffs.Add(UrdsThread, dur);
                AbilityFx.ShowBuffPublic(p, UrdsThread, "Urd's Thread", "Your next healing spell costs no Mana", Icon(UrdsThread), dur);
                // The extra heal over time goes to Combat.HealTarget within 25 units. It is
                // skipped when that returns null, and the free-cast buff is granted either way.
                Player friend = Combat.HealTarget(p, 25f);
                if (friend != null)
                    Combat.HotOn(p, friend, friend.GetMaxHealth() * V(UrdsThread, "healPct", 3f) / 100f, 5, 1f);
                Fired(p, UrdsThread);
            }
        }

        /// <summary>
        /// Maps each victim chilled by Rime Mane to the Time.time when the chill ends.
        /// </summary>
        static readonly Dictionary<Character, float> Chilled = new Dictionary<Character, float>();
        static float watchReadyAt;
        static bool splashing;
        /// <summary>
        /// Starts at -100 so that OnKill's window test fails before any spell hit: at time 0, 0 -
        /// (-100) = 100 exceeds the default 8 s window.
        /// </summary>
        static float lastSpellHit = -100f;

        /// <summary>Your own hits: bow crits, spell crits and the stacking damage.</summary>
        public static void OnHit(Player p, Character victim, HitData hit, bool crit)
        {
            if (p == null || victim == null || hit == null)
                return;
            // Elemental and blood magic hits count as spells here. Bow and crossbow hits count as
            // arrows, so the two flags never hold together.
            bool alchemy = hit.m_skill == Skills.SkillType.ElementalMagic || hit.m_skill == Skills.SkillType.BloodMagic;
            bool arrow = hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows;

            // Feasts buys damage while you keep swinging
            if (Feasts > 0)
                hit.m_damage.Modify(1f + Feasts * V(RavensFeast, "damagePerStack", 3f) / 100f);

            if (crit && arrow && Has(p, SkadisBite))
            {
                // Frost is added from the total after any Feasts multiplier. Example: 80 total at
                // 25% adds 20 frost.
                hit.m_damage.m_frost += hit.GetTotalDamage() * V(SkadisBite, "frostPct", 25f) / 100f;
                AbilityRunner.ReduceCooldown("Aimed Shot", V(SkadisBite, "cooldownCut", 2f));
                Fired(p, SkadisBite);
            }
            // Every spell hit is recorded, whichever uniques are carried, and OnKill checks it
            // against the Skuld's Debt window.
            if (alchemy)
                lastSpellHit = Time.time;

            if (alchemy && Has(p, RimeMane))
            {
                // The bonus is checked before the chill is set, so only an earlier chilling hit
                // raises damage and the hit that applies the chill gets no bonus.
                if (Chilled.TryGetValue(victim, out float until) && Time.time < until)
                    hit.m_damage.Modify(1f + V(RimeMane, "bonusPct", 12f) / 100f);
                // Only hits carrying frost damage apply or refresh the chill.
                if (hit.m_damage.m_frost > 0f)
                {
                    Chilled[victim] = Time.time + V(RimeMane, "duration", 6f);
                    Fired(p, RimeMane);
                }
                // Prunes only above 64 entries, removing expired entries and keys that compare
                // null (destroyed Unity objects). The ToList copy avoids changing the dictionary
                // while enumerating it.
                if (Chilled.Count > 64)
                    foreach (Character dead in Chilled.Where(kv => kv.Key == null || Time.time > kv.Value).Select(kv => kv.Key).ToList())
                        Chilled.Remove(dead);
            }

            // The splash needs a critical spell hit with fire damage, and none may be under way
            // already.
            if (crit && alchemy && hit.m_damage.m_fire > 0f && !splashing && Has(p, SurtrsFire))
            {
                // Splash size comes from this hit's total now. Example: 100 at 35% deals 35 to
                // each other enemy within 5 units.
                float splash = hit.GetTotalDamage() * V(SurtrsFire, "splashPct", 35f) / 100f;
                float radius = V(SurtrsFire, "radius", 5f);
                Vector3 at = victim.transform.position;
                Combat.After(0f, () =>
                {
                    // The flag is raised while splash hits are dealt, so an OnHit reached from
                    // them cannot start another splash. The finally block clears it even if a hit
                    // throws.
                    splashing = true;
                    try
                    {
                        foreach (Character other in AbilityKit.EnemiesNear(p, at, radius))
                        {
                            // The enemy that took the critical hit is excluded from its own
                            // splash.
                            if (other == victim)
                                continue;
                            Combat.Direct(p, other, splash, 2f, true, false, Combat.Dmg.Fire);
                            AbilityFx.CleaveHit(other.GetCenterPoint());
                        }
                    }
                    finally
                    {
                        splashing = false;
                    }
                });
                Fired(p, SurtrsFire);
            }
        }

        /// <summary>You killed something: a spell hit in the last few seconds pays off.</summary>
        public static void OnKill(Player p)
        {
            // Fires only when the kill comes within the window after the last spell hit. Example:
            // a hit at 100 s and a kill at 107 s give 7 ≤ 8, so it passes.
            if (p == null || !Has(p, SkuldsDebt) || Time.time - lastSpellHit > V(SkuldsDebt, "window", 8f))
                return;
            ClassResource.Gain(V(SkuldsDebt, "mana", 8f));
            AbilityRunner.ResetCooldown("Wither");
            float haste = V(SkuldsDebt, "hasteDuration", 6f);
            // The haste buff uses its own id, SkuldsDue, while its duration, amount and icon are
            // read from the SkuldsDebt definition.
            Buffs.Add(SkuldsDue, haste);
            AbilityFx.ShowBuffPublic(p, SkuldsDue, "Skuld's Due", $"+{V(SkuldsDebt, "haste", 10f):0}% Haste", Icon(SkuldsDebt), haste);
            StatCalculator.Invalidate();
            Fired(p, SkuldsDebt, "Skuld collects the debt");
        }

        /// <summary>Taking a hit while standing your ground.</summary>
        public static void OnDamageTaken(Player p, HitData hit)
        {
            if (p == null || hit == null || !Has(p, Ironhide))
                return;
            // Reflection only works while the standfirm or laststand buff is active.
            if (!Buffs.IsActive("standfirm") && !Buffs.IsActive("laststand"))
                return;
            Character attacker = hit.GetAttacker();
            // Skips missing, self-inflicted, player and dead attackers, so only living non-player
            // attackers are hit back.
            if (attacker == null || attacker == p || attacker.IsPlayer() || attacker.IsDead())
                return;
            // Example: a 100% reflect returns a 40-damage hit as 40. Rage is still gained when the
            // hit totals zero.
            float back = hit.GetTotalDamage() * V(Ironhide, "reflectPct", 100f) / 100f;
            ClassResource.Gain(V(Ironhide, "ragePerHit", 5f));
            if (back > 0f)
                Combat.After(0f, () =>
                {
                    // The attacker is checked again because it may have died or been destroyed
                    // before the deferred callback runs.
                    if (attacker != null && !attacker.IsDead())
                        Combat.Direct(p, attacker, back, 0f, true, false, Combat.Dmg.Pierce);
                });
            Fired(p, Ironhide);
        }

        /// <summary>What the legendary buffs add while they are up.</summary>
        public static void AddBuffStats(StatSheet total)
        {
            // Feasts is read once, so its buff check is not repeated for the test and the sum.
            int stacks = Feasts;
            if (stacks > 0)
                total[StatType.Haste] += stacks * V(RavensFeast, "hastePerStack", 2f);
            if (Buffs.IsActive(HuginnSight))
            {
                total[StatType.Hit] += V(HuginnSight, "hit", 17f);
                total[StatType.Crit] += V(HuginnSight, "crit", 15f);
            }
            // Uses the same key and fallback as the text shown in OnKill, so the haste shown
            // matches the haste added.
            if (Buffs.IsActive(SkuldsDue))
                total[StatType.Haste] += V(SkuldsDebt, "haste", 10f);
        }

        /// <summary>
        /// Shared trigger history filled by Fired and capped there at 100 entries.
        /// </summary>
        public static readonly List<string> Log = new List<string>();
    }
}
