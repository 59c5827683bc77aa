using System;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Stats;

namespace ValheimMMO.Classes
{
    /// <summary>Deepens the spec a character commits to: each Mastery point adds a per-point
    /// bonus to that spec's own effect, so a character who specialises and invests is the
    /// strongest at their chosen role.</summary>
    public static class SpecMastery
    {
        /// <summary>
        /// Each per-point value is a percent per Mastery point, and the tooltip text below prints
        /// the same constants. Changing one changes both the effect and its description.
        /// </summary>
        public const float BerserkerRage = 0.6f;
        public const float ShieldbearerBlock = 0.8f;
        public const float SkaldCryDuration = 0.6f;
        public const float SkaldCryStrength = 0.4f;
        public const float TrapperTrap = 0.6f;
        public const float TrapperMarkBonus = 0.25f;
        public const float TrapperMarkDuration = 0.8f;
        public const float WayfarerSpeed = 0.4f;
        public const float WayfarerSpeedMax = 12f;
        public const float WayfarerSeconds = 4f;
        public const float BulwarkAbsorb = 0.8f;
        public const float MenderHeal = 0.4f;
        public const float ThunderguardRune = 0.5f;
        public const float SeerShield = 0.5f;
        public const float SeerShieldMaxHealth = 10f;
        public const float SeerShieldSeconds = 8f;
        public const float HexerDot = 0.5f;
        public const float WardweaverAbsorb = 0.8f;
        public const float PyroBurn = 0.6f;
        public const float PyroFirebolt = 0.4f;
        public const float FrostSlow = 1f;
        public const float FrostShell = 0.8f;
        public const float StormLightning = 0.4f;
        public const float StormCooldown = 0.4f;
        public const float StormCooldownMax = 25f;
        public const float HallsingerVerse = 0.4f;
        public const float MeadbearerHeal = 0.4f;
        public const float NidskaldShame = 0.5f;

        /// <summary>The buff key for the Wayfarer's swiftness after Dash or Disengage.</summary>
        public const string WayfarerBuff = "wayfarer";

        /// <summary>The active mastery branch's name, or null before one is taken.</summary>
        public static string Spec(Player p) { return MasteryTrees.ActiveBranch(p)?.Name; }
        /// <summary>
        /// A null player counts as zero points, so every bonus built on it is zero.
        /// </summary>
        public static float Points(Player p) { return p == null ? 0f : StatCalculator.Mastery(StatCalculator.Get(p)); }

        /// <summary>The fraction the committed spec adds to something, at the current points.</summary>
        private static float Of(Player p, string spec, float perPoint)
        {
            // A character with no branch yet, or another spec, gets nothing. Spec names must match
            // the branch names exactly, including "Níðskáld".
            if (Spec(p) != spec) return 0f;
            // For example, 50 points at 0.8 per point gives 50 × 0.8 / 100 = 0.4, a 40% bonus.
            return Points(p) * perPoint / 100f;
        }

        /// <summary>
        /// RageGain and BlockPower return a bare fraction, 0 when off-spec. The 1f + ... methods
        /// return a multiplier that is 1 when off-spec.
        /// </summary>
        public static float RageGain(Player p) { return Of(p, "Berserker", BerserkerRage); }
        public static float BlockPower(Player p) { return Of(p, "Shieldbearer", ShieldbearerBlock); }
        public static float BattleCryDuration(Player p) { return 1f + Of(p, "Skald", SkaldCryDuration); }
        public static float BattleCryStrength(Player p) { return 1f + Of(p, "Skald", SkaldCryStrength); }
        public static float TrapDamage(Player p) { return 1f + Of(p, "Trapper", TrapperTrap); }

        /// <summary>Added to a Hunter's Mark's taken multiplier.</summary>
        public static float MarkTaken(Player p, float taken) { return taken + Of(p, "Trapper", TrapperMarkBonus); }
        public static float MarkDuration(Player p) { return 1f + Of(p, "Trapper", TrapperMarkDuration); }

        /// <summary>Dash and Disengage start or extend the Wayfarer's swiftness.</summary>
        public static void OnMobilityAbility(Player p)
        {
            // With zero points the swiftness would add no speed, so the buff is not started at
            // all.
            if (Spec(p) == "Wayfarer" && Points(p) > 0f)
                Buffs.Add(WayfarerBuff, WayfarerSeconds);
        }

        /// <summary>The movement speed the Wayfarer's swiftness adds while it lasts, up to a cap.</summary>
        public static float MoveSpeed(Player p)
        {
            // This checks the buff alone. Of still returns 0 if the buff outlives a change of
            // spec.
            if (!Buffs.IsActive(WayfarerBuff)) return 0f;
            // The 12% cap is reached at 30 points (30 × 0.4 / 100 = 0.12). Further points add
            // nothing.
            return Mathf.Min(WayfarerSpeedMax / 100f, Of(p, "Wayfarer", WayfarerSpeed));
        }

        public static float AbsorbMultiplier(Player p, string ability)
        {
            // Ability names are matched exactly. Any other name, including null, keeps its absorb
            // unchanged.
            switch (ability)
            {
                case "Aegis Rune": return 1f + Of(p, "Bulwark", BulwarkAbsorb);
                case "Spirit Ward": return 1f + Of(p, "Wardweaver", WardweaverAbsorb);
                case "Rime Shell": return 1f + Of(p, "Frostweaver", FrostShell);
                default: return 1f;
            }
        }

        /// <summary>Mender and Meadbearer both make your heals count for more.</summary>
        public static float HealBonus(Player p) { return Of(p, "Mender", MenderHeal) + Of(p, "Meadbearer", MeadbearerHeal); }

        public static float VerseStrength(Player p) { return 1f + Of(p, "Hallsinger", HallsingerVerse); }
        public static float ShameDamage(Player p) { return 1f + Of(p, "Níðskáld", NidskaldShame); }

        /// <summary>The Seer's heals leave an absorb shield for a share of the heal, up to a
        /// share of maximum health.</summary>
        public static void OnHeal(Player p, float amount)
        {
            // frac is 0 for any other spec and at zero points, which covers both in one check.
            float frac = Of(p, "Seer", SeerShield);
            if (frac <= 0f || amount <= 0f) return;
            // For example, 200 maximum health caps the shield at 20. A 100 heal at 40 points (frac
            // 0.2) also gives 20.
            float cap = p.GetMaxHealth() * SeerShieldMaxHealth / 100f;
            float shield = Mathf.Min(amount * frac, cap);
            if (shield <= Combat.AbsorbLeft) return; // a bigger shield already stands in the way
            Combat.AddAbsorb(shield, SeerShieldSeconds);
        }

        public static float AbilityDamage(Player p, string ability)
        {
            switch (ability)
            {
                case "Rune Strike":
                case "Verdict":
                case "Rune Storm":
                    return 1f + Of(p, "Thunderguard", ThunderguardRune);
                case "Firebolt":
                    return 1f + Of(p, "Pyromancer", PyroFirebolt);
                default:
                    return 1f;
            }
        }

        /// <summary>The Hexer's damage over time, plus the Pyromancer's bonus on fire damage
        /// over time.</summary>
        public static float DotMultiplier(Player p, string ability)
        {
            // Only one spec is active, so at most one of the Hexer and Pyromancer terms is
            // non-zero.
            float m = 1f + Of(p, "Hexer", HexerDot);
            if (ability != null && Array.IndexOf(FireDots, ability) >= 0)
                m += Of(p, "Pyromancer", PyroBurn);
            return m;
        }

        public static float LightningSpells(Player p) { return 1f + Of(p, "Stormborn", StormLightning); }

        /// <summary>Chain Lightning and Storm Lance cooldowns are shorter for the Stormborn, up
        /// to a cap.</summary>
        public static float CooldownMultiplier(Player p, string ability)
        {
            // Every other ability, including null, keeps its full cooldown.
            if (ability != "Chain Lightning" && ability != "Storm Lance") return 1f;
            // The reduction is capped at 25%, reached at 62.5 points, so the multiplier never
            // drops below 0.75.
            return 1f - Mathf.Min(StormCooldownMax / 100f, Of(p, "Stormborn", StormCooldown));
        }

        /// <summary>How much longer your frost slows last.</summary>
        public static float SlowDuration(Player p) { return 1f + Of(p, "Frostweaver", FrostSlow); }

        /// <summary>What each Mastery point buys in a spec, as the tooltip text, or null for
        /// an unknown spec.</summary>
        public static string PerPoint(string spec)
        {
            switch (spec)
            {
                // The constants are already percents per point, so they print as-is. The "0.#"
                // format shows one decimal place.
                case "Berserker": return string.Format("+{0:0.#}% Rage generated by hits taken and dealt", BerserkerRage);
                case "Shieldbearer": return string.Format("+{0:0.#}% shield block power", ShieldbearerBlock);
                case "Skald":
                    return string.Format("Battle Cry lasts +{0:0.#}% longer and hits +{1:0.#}% harder", SkaldCryDuration, SkaldCryStrength);
                // No per-point constant in this class feeds this line, so its text is fixed.
                case "Huntsman": return "+1% bow and crossbow critical damage (the Energy class effect, in full)";
                case "Trapper":
                    // The "0.##" format is needed here because 0.25 would print as 0.3 with one
                    // decimal place.
                    return string.Format("Traps +{0:0.#}% damage; Hunter's Mark +{1:0.##}% more damage taken and +{2:0.#}% longer",
                        TrapperTrap, TrapperMarkBonus, TrapperMarkDuration);
                case "Wayfarer":
                    return string.Format("+{0:0.#}% movement speed for {1:0}s after Dash or Disengage (up to {2:0}%)",
                        WayfarerSpeed, WayfarerSeconds, WayfarerSpeedMax);
                case "Bulwark": return string.Format("Aegis Rune's shield absorbs +{0:0.#}%", BulwarkAbsorb);
                case "Mender": return string.Format("Heals +{0:0.#}%", MenderHeal);
                case "Thunderguard":
                    return string.Format("Rune Strike, Verdict and Rune Storm +{0:0.#}% lightning damage", ThunderguardRune);
                case "Seer":
                    return string.Format("Your heals leave an absorb shield of {0:0.#}% of the heal for {1:0}s (up to {2:0}% of your health)",
                        SeerShield, SeerShieldSeconds, SeerShieldMaxHealth);
                case "Hexer": return string.Format("Damage over time +{0:0.#}%", HexerDot);
                case "Wardweaver": return string.Format("Spirit Ward absorbs +{0:0.#}%", WardweaverAbsorb);
                case "Pyromancer":
                    return string.Format("Burns (fire damage over time) +{0:0.#}%, Firebolt +{1:0.#}%", PyroBurn, PyroFirebolt);
                case "Frostweaver":
                    return string.Format("Frost slows last +{0:0.#}% longer; Rime Shell absorbs +{1:0.#}%", FrostSlow, FrostShell);
                case "Hallsinger": return string.Format("Verses +{0:0.#}% stronger", HallsingerVerse);
                case "Meadbearer": return string.Format("Heals +{0:0.#}%", MeadbearerHeal);
                case "Níðskáld": return string.Format("Shame +{0:0.#}% damage", NidskaldShame);
                case "Stormborn":
                    return string.Format("Lightning spells +{0:0.#}% damage; Chain Lightning and Storm Lance cooldowns -{1:0.#}% (up to {2:0}%)",
                        StormLightning, StormCooldown, StormCooldownMax);
                // A null spec also lands here, which is how Current reports no spec.
                default: return null;
            }
        }

        /// <summary>The fire abilities whose damage over time the Pyromancer deepens.</summary>
        private static readonly string[] FireDots =
            { "Firebolt", "Ignite", "Living Bomb", "Flamestrike", "Meteor" };

        /// <summary>The line the mastery panel shows, or null before a spec is chosen.</summary>
        public static string Current(Player p)
        {
            string spec = Spec(p);
            string per = PerPoint(spec);
            // Points are shown to one decimal place.
            return per == null ? null : spec + ": " + per + " per Mastery point (" + Points(p).ToString("0.#") + " now)";
        }
    }
}
