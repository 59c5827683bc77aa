/*
 * Runs self-bandaging as a timed channel, plus salves that cure at once. UseBandage fills one set
 * of static channel fields (player, end time, start position, health mark, total heal). A Harmony
 * postfix on Player.Update then calls TickChannel every frame for the local player. Each tick
 * heals a slice of the total, and End is called on a hit, an attack, a step, or when time runs
 * out. UseBandage and UseSalve do no checks of their own; BandageBlock and SalveBlock return the
 * refusal text, or null.
 */
using System; using System.Collections.Generic; using System.Linq; using HarmonyLib; using UnityEngine;
using LevelSync = ValheimMMO.Progression.LevelSync;
using Combat = ValheimMMO.Classes.Combat;
using Buffs = ValheimMMO.Classes.Buffs;

namespace ValheimMMO.Professions
{
    // ---- First Aid ---------------------------------------------------------
    // Bandages you use on yourself, and salves that cure poison and fire.
    // A bandage is a channel: stand still for its bar (a hit, a step, or
    // starting another action breaks it), while the health comes back.
    [HarmonyPatch] public static class FirstAid
    {
        public const string Name = "FirstAid";
        // How long the just-bandaged mark lasts.
        public static float BandageCooldownSeconds = 60f;
        public const string Recently = "bandaged";
        // The skill adds to a bandage's heal.
        public const float SkillHealBonus = 0.25f;
        // A channel breaks if you move further than this from where it started.
        public const float StepLimit = 1.5f;

        /// <summary>
        /// A non-null _def is the running flag: Channeling and ChannelLeft read it, and End clears
        /// it. Only one channel can exist at a time.
        /// </summary>
        private static Consumables.Def _def;
        private static Player _player;
        private static float _start, _end, _healed;
        /// <summary>
        /// A health snapshot, retaken after each tick's heal, so Hurt sees only damage since the
        /// last frame and not the bandage's own healing.
        /// </summary>
        private static Core.HealthMark _health;
        private static Vector3 _pos;
        private static float _total;

        public static bool Channeling => _def != null;
        public static float ChannelLeft
        {
            get { return _def == null ? 0f : Mathf.Max(0f, _end - Time.time); }
        }
        public static float LastHealed { get; private set; }
        public static string LastStop { get; private set; }

        /// <summary>
        /// The heal is max health × d.heal × (1 + 0.25 × Unit(skill)). For example, with 200 max
        /// health, heal 0.3 and Unit giving 0.4, the total is 200 × 0.3 × 1.1 = 66.
        /// </summary>
        public static float HealTotal(Player p, Consumables.Def d)
        {
            float skill = Crafting.Knows(p, Name) ? Crafting.Skill(p, Name) : 0f;
            return p.GetMaxHealth() * d.heal
                * (1f + SkillHealBonus * ProfessionData.Unit(skill));
        }

        // Bandaging problems, in words (null if you can).
        public static string BandageBlock(Player p)
        {
            if (!ProfessionSwitches.FirstAidOn) return "Bandages are switched off on this realm";
            if (p.IsDead() || World.DeathSystem.IsSpirit(p)) return "You can't bandage yourself now";
            if (Buffs.IsActive(Recently)) return string.Format("Recently bandaged ({0:0} s)", Buffs.Remaining(Recently));
            if (Channeling) return "You are already bandaging";
            // The 0.5 margin treats a near-full health bar as full.
            if (p.GetHealth() >= p.GetMaxHealth() - 0.5f) return "You are at full health";
            if (p.IsSwimming() || p.IsRiding() || p.IsAttached() || !p.IsOnGround() || p.InAttack())
                return "You can't bandage here";
            if (Classes.AbilityRunner.Casting != null) return "You can't bandage while casting";
            return null;
        }

        public static string SalveBlock(Player p)
        {
            if (!ProfessionSwitches.FirstAidOn) return "Salves are switched off on this realm";
            if (p.IsDead() || World.DeathSystem.IsSpirit(p)) return "You can't use that now";
            SEMan se = p.GetSEMan();
            if (!se.HaveStatusEffect(SEMan.s_statusEffectPoison)
                && !se.HaveStatusEffect(SEMan.s_statusEffectBurning))
                return "You are not poisoned or burning";
            return null;
        }

        public static void UseBandage(Player p, Consumables.Def d)
        {
            _def = d;
            _player = p;
            _start = Time.time;
            // The channel lasts at least 1 s. TickChannel divides by the same floor, so the slices
            // add up to the whole total.
            _end = Time.time + Mathf.Max(1f, d.channel);
            _health = Core.HealthMark.Of(p);
            _pos = p.transform.position;
            _total = HealTotal(p, d);
            _healed = 0f;
            LastHealed = 0f;
            LastStop = null;
            // The cooldown mark and the channel bar.
            Consumables.StartCooldown(p, Recently, "Recently bandaged",
                "You can't use another bandage until this runs out", d.prefab, BandageCooldownSeconds);
            Consumables.StartCooldown(p, "bandaging", "Bandaging",
                string.Format("Heals {0:0}% of your health. Stand still: a hit, a step or an attack interrupts it", d.heal * 100f),
                d.prefab, d.channel);
            ProfessionSkill.SkillUp(p, Name, d.skill, 1f);
        }

        public static void UseSalve(Player p, Consumables.Def d)
        {
            SEMan se = p.GetSEMan();
            se.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
            se.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            if (d.heal > 0f) p.Heal(p.GetMaxHealth() * d.heal, true);
            p.Message(MessageHud.MessageType.TopLeft, "<color=#7fe0a0>Poison and burning cured</color>");
            ProfessionSkill.SkillUp(p, Name, d.skill, 1f);
        }

        public static void End(Player p, string why)
        {
            if (_def == null) return;
            _def = null;
            LastStop = why;
            Buffs.Add("bandaging", 0f);
            p?.GetSEMan().RemoveStatusEffect(("ValheimMMO_bandaging").GetStableHashCode(), true);
            if (p == null) return;
            // A null reason means the channel finished or was dropped silently, so no interruption
            // message is shown.
            if (why != null)
                p.Message(MessageHud.MessageType.TopLeft,
                    "Your bandage is interrupted: " + why + " (" + _healed.ToString("0") + " health restored)");
        }

        // Per frame while a channel runs: heal over the time, break on a hit,
        // a step, or being asked for another action.
        public static void TickChannel(Player p, float dt)
        {
            if (_def == null) return;
            // If the ticking player is not the one who started the channel, or has died, the state
            // is cleared without any message.
            if (p != _player || p.IsDead()) { End(null, null); return; }
            string stop = null;
            // The 0.01 tolerance ignores tiny health drops that don't count as a hit.
            if (_health.Hurt(p, 0.01f)) stop = "you were hit";
            else if (Classes.AbilityRunner.Casting != null || p.InAttack()) stop = "you attacked";
            else if (!p.IsOnGround() || (p.transform.position - _pos).sqrMagnitude > StepLimit * StepLimit)
                stop = "you moved";
            if (stop != null) { End(p, stop); return; }
            // The share of this frame that falls before _end, divided by the channel length. For
            // example, with a 5 s channel and dt 0.02 in mid-channel, frac is 0.004. A frame that
            // crosses _end gets only the part left before it, and frames after _end get zero.
            float frac = Mathf.Min(dt, Mathf.Max(0f, _end - (Time.time - dt))) / Mathf.Max(1f, _def.channel);
            float add = _total * frac;
            if (add > 0f)
            {
                p.Heal(add, false);
                _healed += add;
                LastHealed = _healed;
            }
            // The mark is retaken after the heal so that next frame's Hurt check compares against
            // the healed value.
            _health = Core.HealthMark.Of(p);
            // The finish check comes after the heal, so the last slice is applied before End
            // clears _def.
            if (Time.time >= _end)
            {
                p.Message(MessageHud.MessageType.TopLeft,
                    "<color=#7fe0a0>Bandaged: " + _healed.ToString("0") + " health</color>");
                End(p, null);
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        private static void Player_Update(Player __instance)
        {
            // Only the local player is ticked, and only while a channel runs.
            if (_def != null && __instance == Player.m_localPlayer)
                TickChannel(__instance, Time.deltaTime);
        }
    }
}
