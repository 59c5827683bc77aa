/*
 * A timed channel built on ChannelRun. Tick starts a cast when Due allows and completes it once
 * Until passes. Frame pins the boss and paces the chant sound. The base's stagger handling calls
 * Broken when the bar fills or the boss is staggered. Broken and Complete both clear Active, so
 * whichever comes first ends the cast and the other no longer runs for it.
 */
using System;
using UnityEngine;
using ValheimMMO.Dungeons;

namespace ValheimMMO.World
{
    /// <summary>
    /// The howe's storm song. Every so often the boss chants in place inside
    /// its ring. Fighters keep hitting to fill the break bar: breaking it
    /// before the song completes staggers the boss. If the song completes
    /// instead, the roots lash out at every fighter inside the ring.
    /// </summary>
    public sealed class GaldrRun : ChannelRun
    {
        private float _nextChant;
        public int Completes, LastPulseHits;

        public override void Tick(float now, float hp)
        {
            // Due is not consulted while a cast runs, so no second cast can start until this one
            // ends.
            if (Active) { if (now >= Until) Complete(now); return; }
            if (Due(now, hp)) Start(now);
        }

        private void Start(float now)
        {
            Active = true;
            // The cast lasts at least one second, whatever castSeconds says.
            Until = now + Mathf.Max(1f, Def.castSeconds);
            StartBar();
            // The first chant sound comes 1.5 s into the cast.
            _nextChant = now + 1.5f;
            BossMechanics.Banner(S, Text(null), Def.Col, Def.startSfx);
            BossMechanics.Effect(S, "ring", BossPos, Def.radius, Def.castSeconds, Def.Col);
            BossMechanics.SetCast(S, Def.name, Def.castSeconds, 0f);
        }

        public override void Frame(float now)
        {
            if (!Active) return;
            Pin();
            // the chant sounds more often as completion nears
            if (now < _nextChant) return;
            float left = Until - now;
            // With 10 s left the chant repeats every 2 s; once 3 s or less remain it repeats every
            // 0.8 s.
            _nextChant = now + (left > 3f ? 2f : 0.8f);
            BossMechanics.Effect(S, "fx", BossPos, 0, 0, Def.Col, "", Def.chantSfx);
        }

        protected override void Broken()
        {
            Active = false; Breaks++;
            BossMechanics.ClearCast(S);
            BossMechanics.Banner(S, $"The Galdr-Song is broken! {S.BossName} reels.", new Color(1f, 0.9f, 0.5f), Def.breakSfx);
            // The stagger is pushed along the boss's backward direction.
            if (Boss != null) BossMechanics.StaggerBoss(Boss, -Boss.transform.forward);
        }

        private void Complete(float now)
        {
            Active = false; Completes++;
            BossMechanics.ClearCast(S);
            int hits = 0;
            // Only fighters within Def.radius of the boss at completion are hit, and damage scales
            // with the ring count through Def.Scale(N).
            foreach (var u in AliveUnits)
                if (Vector3.Distance(u.Pos, BossPos) <= Def.radius)
                { BossMechanics.Hit(S, u, "galdr", Def.damage * Def.Scale(N), Def.element, Def.push, BossPos); hits++; }
            LastPulseHits = hits;
            BossMechanics.Banner(S, "The Galdr-Song is complete! The howe's roots lash out.", Def.Col, Def.sfx);
            BossMechanics.Effect(S, "fx", BossPos, Def.radius, 0, Def.Col, Def.fx, Def.sfx);
        }

        /// <summary>
        /// Ending the encounter just drops the flag, so a pending Complete never fires.
        /// </summary>
        public override void End() { Active = false; }

        /// <summary>
        /// Starts a cast only if none is running; either way it reports the current bar threshold.
        /// </summary>
        public override string Force(float now) { if (!Active) Start(now); return $"chanting, break bar {Threshold:0}"; }
        public override object Counts(int n) =>
            new { type = Def.type, name = Def.name, n, cast = Def.castSeconds, breakAt = Def.breakAt?.At(n) ?? 0f,
                  damage = Def.damage * Def.Scale(n), radius = Def.radius };
        public override object Describe(float now) => new { type = Def.type, name = Def.name, casting = Active,
            left = Active ? Math.Round(Until - now, 1) : 0, bar = Math.Round(Bar, 1),
            threshold = Math.Round(Threshold, 1), breaks = Breaks, completes = Completes,
            lastHits = LastPulseHits, nextIn = Armed ? Math.Round(NextAt - now, 1) : -1 };
    }
}
