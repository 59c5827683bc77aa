using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Loot;
using ValheimMMO.Stats;
using ValheimMMO.World;

namespace ValheimMMO.Classes
{
    // ─────────────────────────────────────────────────────────────────────
    //  DAMAGE CAPTURE
    //
    //  Runs an ability or trigger against a dummy and measures what it
    //  actually put out, so the balance pass compares numbers nobody
    //  invented for the occasion.
    // ─────────────────────────────────────────────────────────────────────
    public static class DamageCapture
    {
        public static bool Active;
        public static float DeltaTime;
        public static Character Target;
        public static string Source = "?";

        /// Per-source breakdown of what the window dealt. Populated in
        /// Record, once per recorded hit or tick.
        public readonly static Dictionary<string, Line> Lines = new Dictionary<string, Line>();

        /// Total damage recorded while the window was open.
        public static float Unclaimed;
        /// Summons blocked while the window was open.
        public static int SkippedSummons;
        /// Whether the dummy is in BONUS-DAMAGE phase.
        public static bool TargetStaggering;
        /// Set when the dummy would have staggered during the window —
        /// Stagger was called on it, or its stagger damage reached the
        /// threshold.
        public static bool StaggerTriggered;
        /// Running total toward the stagger threshold.
        public static float StaggerDamage;

        public static void Begin(Character target)
        {
            Active = true; Target = target; Source = "?";
            // Clearing Acc makes every run replay the same chance sequence, so two runs of one
            // ability compare like for like.
            Lines.Clear(); Acc.Clear();
            Unclaimed = 0;
            SkippedSummons = 0;
            ResetStagger();
        }

        /// The dummy starts every call fresh — never already staggering,
        /// never with credit carried over from the previous run.
        public static void ResetStagger()
        {
            TargetStaggering = false; StaggerTriggered = false; StaggerDamage = 0f;
        }

        /// Max health of the victim × its stagger factor.
        public static float StaggerThreshold(Character c)
        {
            // A null victim or a factor of 0 or less gives 0, which turns banking and decay off.
            // For example, 1000 max health × 0.5 gives 500.
            return c != null && c.m_staggerDamageFactor > 0f ? c.GetMaxHealth() * c.m_staggerDamageFactor : 0f;
        }

        /// Real poise leaks away between swings and a bonus-damage window
        /// has to be earned again. 5s to empty.
        public static void DecayStagger(Character c, float dt)
        {
            float max = StaggerThreshold(c);
            // A full bar drains in 5s, so with a threshold of 500 it drains 100 per second, and a
            // dt of 0.5 removes 50.
            if (max > 0f) StaggerDamage = Mathf.Max(0f, StaggerDamage - max / 5f * dt);
        }

        /// Banks stagger damage for a hit: ModifyStagger, then the cap at
        /// the threshold.
        private static void AddStagger(Character victim, float damage)
        {
            float max = StaggerThreshold(victim);
            if (max <= 0f) return;
            // ModifyStagger may change the amount through the ref, and the changed amount is what
            // gets banked.
            victim.GetSEMan().ModifyStagger(damage, ref damage);
            StaggerDamage += damage;
            // The total is capped at the threshold, so decay always starts from at most a full
            // bar.
            if (StaggerDamage >= max) { StaggerDamage = max; StaggerTriggered = true; }
        }

        public static void End()
        {
            // Lines, Unclaimed and the stagger state are kept, so results stay readable after the
            // window closes.
            Active = false; Target = null; Source = "?";
        }

        private static Line LineOf(string source)
        {
            // A null source is filed under "?".
            string key = source ?? "?";
            Line line;
            if (!Lines.TryGetValue(key, out line)) Lines[key] = line = new Line();
            return line;
        }

        /// Deterministic chance. An accumulator keeps the mean and removes
        /// the draw: every call adds pct/100 and fires at 1.
        private readonly static Dictionary<string, float> Acc =
            new Dictionary<string, float>();

        public static bool Chance(string key, float pct)
        {
            if (pct <= 0f) return false;
            // Every key starts at 0.5, so a 30% roll gives 0.8, then 1.1 (fires, keeps 0.1), then
            // 0.4, 0.7, 1.0 (fires). That is 3 fires in 10 calls, and the first fire comes on call
            // 2.
            float a; if (!Acc.TryGetValue(key, out a)) a = 0.5f; // start half-way in — no dead first call
            a += pct / 100f;
            bool fire = a >= 1f;
            // Subtracting 1 instead of resetting to 0 carries the remainder, which keeps the
            // long-run rate exact.
            if (fire) a -= 1f;
            Acc[key] = a;
            return fire;
        }

        /// The trigger's chance roll under the same bookkeeping Chance gives
        /// the ability rolls. The key namespaces it, so a proc named after
        /// an ability the kit also rolls does not share the roll's
        /// accumulator.
        public static bool ProcRoll(string id, float chance01)
        {
            // chance01 is a 0–1 fraction, so 0.25 becomes 25 percent.
            return Chance("proc:" + id, chance01 * 100f);
        }

        public static void NoteMiss() { LineOf(Source).Misses++; }
        public static void NoteSpent(float amount) { LineOf(Source).Spent += amount; }
        public static void NoteHeal(float amount) { LineOf(Source).Heals += amount; }

        /// Above 0 while a Combat.After effect runs: what it deals counts as indirect.
        public static int Deferred;

        /// Measures what a hit on the dummy amounts to after resistances,
        /// world-level armor and damage scaling, and files it under the
        /// current source.
        public static void Record(Character victim, HitData hit, bool crit, bool tick)
        {
            if (victim == null || victim != Target || hit == null) return;
            // The clone takes all the modifiers, so the hit that actually lands is left as it was.
            HitData copy = hit.Clone();
            // A multiplier of 100 or more counts as a stagger on its own, whatever the threshold.
            if (hit.m_staggerMultiplier >= 100f) StaggerTriggered = true;
            // While in bonus phase, a non-player victim takes double.
            if (TargetStaggering && !victim.IsPlayer()) copy.ApplyModifier(2f);
            HitData.DamageModifier mod;
            copy.ApplyResistance(victim.GetDamageModifiers(null), out mod);
            if (Game.m_worldLevel > 0 && Game.instance != null)
                copy.ApplyArmor(Game.m_worldLevel * Game.instance.m_worldLevelEnemyBaseAC);
            float scale = (Game.instance != null ? GroupScaling.TakenHook(Game.instance, victim.transform.position, victim) : 1f) * Game.m_playerDamageRate;
            HitData.DamageTypes d = copy.m_damage;
            float total = (d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit) * scale;
            // Totals of 0.1 or less count as 0 and bank no stagger, but the hit is still counted.
            if (total <= 0.1f) total = 0f;
            else AddStagger(victim, (d.m_blunt + d.m_slash + d.m_pierce + d.m_lightning) * scale * hit.m_staggerMultiplier);
            Line line = LineOf(Source);
            line.Damage += total;
            if (tick) line.Ticks++; else line.Hits++;
            if (tick) line.DotMax = Mathf.Max(line.DotMax, total);
            if (Deferred > 0) line.Indirect += total;
            if (crit) line.Crits++;
            Unclaimed += total;
        }

        // ── TIMERS ──────────────────────────────────────────────────────
        // Stored times are moved along with the clock, so every delta a
        // cooldown measures stays game time.

        /// Cached lookup of a member field by type and name.
        static FieldInfo InnerField(Type t, string name)
        {
            var k = new KeyValuePair<Type, string>(t, name);
            // A failed lookup stores null too, so a missing member is not searched for again.
            FieldInfo f; if (!InnerFields.TryGetValue(k, out f)) InnerFields[k] = f = AccessTools.Field(t, name);
            return f;
        }

        readonly static Dictionary<KeyValuePair<Type, string>, FieldInfo> InnerFields =
            new Dictionary<KeyValuePair<Type, string>, FieldInfo>();

        // `inner` names every FLOAT member a value carries, on top of the
        // float VALUES themselves.
        private static Store S(Type t, string field, params string[] inner)
        {
            return new Store { Type = t, Field = field,
                Inner = inner.Length > 0 ? new HashSet<string>(inner) : null };
        }

        /// Every store holding a time that must move with the clock.
        private readonly static Store[] Stores = {
            S(typeof(Buffs), "Expiry"),
            S(typeof(Combat), "Empowers", "Expires"),
            S(typeof(Combat), "Scheduled", "At"),
            S(typeof(Combat), "PendingBolts", "Expires"),
            S(typeof(Combat), "_absorbUntil"),
            S(typeof(AbilityKit), "Debuffs", "Until"),
            S(typeof(AbilityRunner), "States", "NextChargeAt"),
            S(typeof(AbilityRunner), "_gcdUntil"),
            S(typeof(AbilityRunner), "_cast", "Start", "End", "NextTick"),
            S(typeof(ClassResource), "_lastCombat"),
            S(typeof(ClassResource), "_lastManaSpent"),
            S(typeof(Specials), "ProcReadyAt"),
            S(typeof(Specials), "OnUseReadyAt"),
            S(typeof(MasteryTrees), "Marks"),
            S(typeof(MasteryTrees), "_cheatDeathReady"),
            S(typeof(LegendaryEffects), "_watchReadyAt"),
            S(typeof(LegendaryEffects), "_lastSpellHit"),
            S(typeof(LegendaryEffects), "Chilled"),
        };

        private class Store { public Type Type; public string Field; public HashSet<string> Inner; public FieldInfo Info; }

        /// Names of every store whose field can no longer be found.
        public static List<string> MissingStores()
        {
            var gone = new List<string>();
            // This looks each field up afresh instead of using the cached Info.
            foreach (var s in Stores)
                if (AccessTools.Field(s.Type, s.Field) == null) gone.Add(s.Type.Name + "." + s.Field);
            return gone;
        }

        // An unset time (zero or less) stays as it is; a set time is moved
        // but never reaches zero, so it still reads as set.
        private static float Moved(float at, float dt)
        {
            // For example, at 10 with dt 4 gives 6. At 3 with dt 5 gives 0.001, not 0 or less.
            return at <= 0f ? at : Mathf.Max(0.001f, at - dt);
        }

        /// Pulls every stored time back by dt, so a delta stays game time.
        public static void Shift(float dt)
        {
            // A zero shift would change nothing, so the walk over every store is skipped.
            if (dt == 0f) return;
            foreach (var s in Stores)
            {
                // Info is resolved on first use and reused. A field that cannot be found is
                // skipped on every shift.
                FieldInfo f = s.Info ?? (s.Info = AccessTools.Field(s.Type, s.Field));
                if (f == null) continue;
                object raw = f.GetValue(null); if (raw == null) continue;
                if (raw is float) { var at = (float)raw; f.SetValue(null, Move(at, dt)); continue; }
                ShiftIn(raw, s.Inner, dt);
            }
        }

        static float Move(float at, float dt)
        {
            // A zero or positive dt moves times forward and clamps them. A negative dt puts set
            // times back by adding, and unset ones stay as they are.
            if (!(dt < 0)) return Moved(at, dt);
            return at > 0 ? at - dt : at;
        }

        // A store may be a dictionary or a list, holding floats or values
        // that carry float members of their own.
        private static void ShiftIn(object v, HashSet<string> inner, float dt)
        {
            var dict = v as IDictionary;
            if (dict != null)
            {
                // The keys are copied to a list first, because assigning into a dictionary while
                // enumerating its Keys throws.
                foreach (object key in dict.Keys.Cast<object>().ToList())
                {
                    object one = dict[key];
                    // The float is unboxed as a copy, so it has to be written back into the slot.
                    if (one is float) { var at = (float)one; dict[key] = Move(at, dt); continue; }
                    // A struct value is boxed here. ShiftObject edits the box, and storing the box
                    // back is what makes the edit stick.
                    if (one != null) dict[key] = ShiftObject(one, inner, dt);
                }
                return;
            }
            var list = v as IList;
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    object one = list[i];
                    if (one is float) { var at = (float)one; list[i] = Move(at, dt); continue; }
                    if (one != null) list[i] = ShiftObject(one, inner, dt);
                }
                return;
            }
            ShiftObject(v, inner, dt);
        }

        static object ShiftObject(object o, HashSet<string> inner, float dt)
        {
            if (o is IDictionary || o is IList) { ShiftIn(o, inner, dt); return o; }
            if (inner == null) return o;
            foreach (string name in inner)
            {
                FieldInfo f = InnerField(o.GetType(), name);
                // Only members that are exactly float are moved. Missing or differently typed
                // names are skipped.
                if (f == null || f.FieldType != typeof(float)) continue;
                f.SetValue(o, Move((float)f.GetValue(o), dt));
            }
            return o;
        }

        private static IDictionary Dict(Type t, string f) { return AccessTools.Field(t, f)?.GetValue(null) as IDictionary; }
        private static IList List(Type t, string f) { return AccessTools.Field(t, f)?.GetValue(null) as IList; }

        public static Snapshot Take()
        {
            return new Snapshot
            {
                BuffExpiry = Copy(Dict(typeof(Buffs), "Expiry")),
                BuffStrength = Copy(Dict(typeof(Buffs), "Strength")),
                ProcReadyAt = Copy(Dict(typeof(Specials), "ProcReadyAt")),
                Scheduled = List(typeof(Combat), "Scheduled")?.Cast<object>().ToList(),
                Empowers = List(typeof(Combat), "Empowers")?.Cast<object>().ToList(),
                Bolts = List(typeof(Combat), "PendingBolts")?.Cast<object>().ToList(),
                Resource = ClassResource.Current,
                Absorb = (float)(AccessTools.Field(typeof(Combat), "_absorb")?.GetValue(null) ?? 0f),
                AbsorbUntil = (float)(AccessTools.Field(typeof(Combat), "_absorbUntil")?.GetValue(null) ?? 0f)
            };
        }

        private static Dictionary<string, float> Copy(IDictionary d)
        {
            var o = new Dictionary<string, float>();
            // Keys must be strings and values floats. Any other type throws InvalidCastException.
            if (d != null) foreach (DictionaryEntry e in d) o[(string)e.Key] = (float)e.Value;
            return o;
        }

        public static void Restore(Snapshot s)
        {
            // Stop any cast the run left going.
            AbilityRunner.Interrupt();
            // The shift is undone first, so stores the snapshot does not cover go back to
            // unshifted times. The stores it does cover are then overwritten.
            Shift(-s.Shifted);
            Refill(Dict(typeof(Buffs), "Expiry"), s.BuffExpiry);
            Refill(Dict(typeof(Buffs), "Strength"), s.BuffStrength);
            Refill(Dict(typeof(Specials), "ProcReadyAt"), s.ProcReadyAt);
            Refill(List(typeof(Combat), "Scheduled"), s.Scheduled);
            Refill(List(typeof(Combat), "Empowers"), s.Empowers);
            Refill(List(typeof(Combat), "PendingBolts"), s.Bolts);
            ClassResource.Current = s.Resource;
            AccessTools.Field(typeof(Combat), "_absorb")?.SetValue(null, s.Absorb);
            AccessTools.Field(typeof(Combat), "_absorbUntil")?.SetValue(null, s.AbsorbUntil);
            // Interrupt stays ahead of the cooldown reset.
            AbilityRunner.ResetCooldowns();
            Specials.ResetOnUseCooldowns();
            StatCalculator.Invalidate();
        }

        private static void Refill(IDictionary d, Dictionary<string, float> from)
        { if (d == null || from == null) return; d.Clear(); foreach (var kv in from) d[kv.Key] = kv.Value; }
        private static void Refill(IList l, List<object> from)
        { if (l == null || from == null) return; l.Clear(); foreach (var x in from) l.Add(x); }

        /// Forget everything the dummy accreted this fight: its debuffs,
        /// marks and chill. `clearProcs` also clears every proc cooldown.
        public static void FreshFight(Character target, bool clearProcs)
        {
            if (target != null)
            {
                // Debuffs and Marks are keyed by instance id, while Chilled is keyed by the
                // character itself.
                Dict(typeof(AbilityKit), "Debuffs")?.Remove(target.GetInstanceID());
                Dict(typeof(MasteryTrees), "Marks")?.Remove(target.GetInstanceID());
                Dict(typeof(LegendaryEffects), "Chilled")?.Remove(target);
            }
            // Without clearProcs, proc cooldowns carry over into the next fight.
            if (clearProcs) Dict(typeof(Specials), "ProcReadyAt")?.Clear();
        }

        /// Drops every scheduled hit, so none settles into the next
        /// ability's window.
        public static void DropScheduled() { List(typeof(Combat), "Scheduled")?.Clear(); }

        /// Keys of every buff still active right now, sorted.
        public static string ActiveBuffKey()
        {
            float now = Time.time;
            // The value is an expiry compared with Time.time. Sorting means the same set of buffs
            // always gives the same string.
            return string.Join(",", Buffs.All.Where(kv => kv.Value > now).Select(kv => kv.Key).OrderBy(k => k).ToArray());
        }

        // ── STAGGER ─────────────────────────────────────────────────────

        /// The actual length of the target's Stagger animation, found by
        /// NAME in the character's own animator. Falls back to the given
        /// number on any failure.
        public static float StaggerSeconds(Character c, float fallback, out string how)
        {
            how = "default";
            try
            {
                var anim = c != null ? c.GetComponentInChildren<Animator>() : null;
                var ctrl = anim != null ? anim.runtimeAnimatorController : null;
                if (ctrl == null) return fallback;
                AnimationClip best = null;
                // The longest clip whose name contains "stagger" in any case is chosen.
                foreach (var clip in ctrl.animationClips)
                    if (clip != null && clip.name.IndexOf("stagger", StringComparison.OrdinalIgnoreCase) >= 0)
                        if (best == null || clip.length > best.length) best = clip;
                // Clips of 0.05s or less are rejected. `how` names a clip only when the clip's
                // length is returned.
                if (best == null || best.length <= 0.05f) return fallback;
                how = "clip:" + best.name;
                return best.length;
            }
            catch (Exception) { return fallback; }
        }

        public class Line
        {
            public float Damage;
            public int Hits;
            public int Crits;
            public int Misses;
            public int Ticks;
            public float Spent;     // class resource spent while this source was current
            public float DotMax;    // the largest single tick
            public float Heals;     // healing done
            public float Indirect;  // damage that landed later, through Combat.After
        }

        public sealed class Snapshot
        {
            internal Dictionary<string, float> BuffExpiry, BuffStrength, ProcReadyAt;
            internal List<object> Scheduled, Empowers, Bolts;
            internal float Resource, Absorb, AbsorbUntil;
            // How far the stored times were shifted, so Restore puts them
            // back.
            public float Shifted;
        }

        [HarmonyPatch]
        private static class Hooks
        {
            /// While capturing, a summon is blocked and counted.
            [HarmonyPatch(typeof(AbilityKit), "Summon"), HarmonyPrefix]
            private static bool AbilityKit_Summon(ref bool __result)
            {
                if (!Active) return true;
                SkippedSummons++;
                // Returning false skips the original method, so __result is the only thing the
                // caller sees.
                __result = true; // "charges granted" is what the caller reports
                return false;
            }

            /// A stagger on the dummy is noted, not played out. Active
            /// dummy only.
            [HarmonyPatch(typeof(Character), "Stagger"), HarmonyPrefix]
            private static bool Character_Stagger(Character __instance)
            {
                // Other characters, and every character outside a capture, stagger normally.
                if (!Active || __instance != Target) return true;
                StaggerTriggered = true;
                return false;
            }
        }

        [HarmonyPatch]
        private static class NoFx
        {
            // Visual effects are skipped while capturing.
            static IEnumerable<MethodBase> TargetMethods()
            {
                return new[] { "Cleave", "CleaveHit", "Shout", "BattleCry",
                               "SecondWind", "DeepBreath", "Dash", "HuntersFocus",
                               "Shimmer", "Evasion", "ShowBuffPublic" }
                    .Select(n => AccessTools.Method(typeof(AbilityFx), n))
                    .Where(m => m != null);
            }

            /// <summary>
            /// Returning false skips the original for as long as a capture is active.
            /// </summary>
            private static bool Prefix() { return !Active; }
        }
    }
}
