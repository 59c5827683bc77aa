using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Dungeons;

namespace ValheimMMO.World
{
    /// <summary>
    /// Every so often the boss turns toward the fighter who dealt it the most
    /// damage. While the hide is up, hits from its front arc are scaled down;
    /// after each turn the hide may drop for a while and let every hit through.
    /// </summary>
    public sealed class BristleRun : MechRun
    {
        private float _wheelUntil;       // while turning toward _target
        private float _dropUntil;        // ward-down window end
        private BossMechanics.Unit _target;

        public int FrontHits;            // hits the ward wore off
        public int BackHits;             // hits that landed
        public int Wheels, Drops;

        public override void Begin(float now) { base.Begin(now); _wheelUntil = _dropUntil = 0; _target = null; }

        public override void Tick(float now, float hp) { if (Due(now, hp)) Wheel(now); }

        private void Wheel(float now)
        {
            var alive = AliveUnits;
            // With nobody alive no target is picked, though Due has already counted the cast.
            if (alive.Count == 0) return;
            // Units missing from DamageBy count as zero. Ties, including everyone at zero, are
            // broken at random.
            var pick = alive.OrderByDescending(u => S.DamageBy.TryGetValue(u.Peer, out var d) ? d : 0f)
                            .ThenBy(u => UnityEngine.Random.value).First();
            _target = pick;
            // A new turn cancels a drop that is still running, so the hide is back up at once.
            _dropUntil = 0;                                    // a new turn re-hides the hide
            // The turn window is floored at half a second.
            _wheelUntil = now + Mathf.Max(0.5f, Def.wheelSeconds);
            Wheels++;
            DungeonMobs.SetTarget(Boss, pick.Body);
            BossMechanics.Banner(S, Text(pick.Name), Def.Col, Def.sfx);
            BossMechanics.Send(new BossMechanics.FxMsg
            { Kind = "line", At = BossPos, To = pick.Pos, Seconds = Def.wheelSeconds,
              Color = Def.Col, Fx = Def.fx ?? "", Target = ZdoOf(pick) }, BossPos, 0);
        }

        private static ZDOID ZdoOf(BossMechanics.Unit u) { var z = DungeonMobs.Zdo(u.Body); return z != null ? z.m_uid : ZDOID.None; }

        /// <summary>The turn itself: while wheeling, face the chosen target
        /// at the declared rate (a bearing, not an instant snap). When the
        /// turn ends, the hide may drop for a while.</summary>
        public override void Frame(float now)
        {
            if (Boss == null) return;
            // Turning returns early, so the drop below can begin only after the window closes.
            if (_target != null && now < _wheelUntil)
            {
                // Keeping _target means the drop still follows once the window ends.
                if (_target.Body == null) return;              // target left mid-turn: hold facing
                var dir = Flat(_target.Pos - Boss.transform.position);
                // Targets within 0.1 m horizontally are skipped because LookRotation needs a
                // nonzero direction. At wheelTurn 90 and 60 frames a second the boss turns 1.5°
                // per frame.
                if (dir.sqrMagnitude > 0.01f)
                    Boss.transform.rotation = Quaternion.RotateTowards(Boss.transform.rotation,
                        Quaternion.LookRotation(dir.normalized), Def.wheelTurn * Time.deltaTime);
                return;
            }
            if (_target == null) return;
            // Cleared here so each turn yields at most one drop.
            _target = null;
            float drop = Def.wardDrop != null ? Def.wardDrop.At(N) : 0f;
            // Drops of 0.05 s or less are skipped, with no banner.
            if (drop <= 0.05f) return;                         // no drop
            _dropUntil = now + drop;
            Drops++;
            BossMechanics.Banner(S, $"{S.BossName}'s Bristle-Hide flattens for {drop:0} s: strike it anywhere!", new Color(1f, 0.85f, 0.4f), Def.dropSfx);
            BossMechanics.Effect(S, "glow", BossPos, 6f, drop, new Color(1f, 0.85f, 0.4f));
        }

        /// <summary>
        /// Also true before any drop, while _dropUntil is 0.
        /// </summary>
        public bool WardUp(float now) => now >= _dropUntil;

        /// <summary>A hit from the front arc while the hide is up is scaled
        /// by frontTaken; every other hit passes through.</summary>
        public override float TakenFactor(HitData hit, float now)
        {
            if (Boss == null || !WardUp(now)) { BackHits++; return 1f; }
            // -m_dir points back toward where the blow came from.
            var dir = Flat(-hit.m_dir);
            if (dir.sqrMagnitude < 0.01f && hit.GetAttacker() != null)
                dir = Flat(hit.GetAttacker().transform.position - Boss.transform.position);
            // A hit with no measurable direction takes full damage and counts as neither front nor
            // back.
            if (dir.sqrMagnitude < 0.01f) return 1f;           // no direction: let it through
            // frontArc is the full width, split around the facing: 120 means within 60° on either
            // side. frontTaken is clamped to 0..1.
            if (Vector3.Angle(Flat(Boss.transform.forward), dir) <= Def.frontArc * 0.5f)
            { FrontHits++; return Mathf.Clamp01(Def.frontTaken); }
            BackHits++;
            return 1f;
        }

        public override string Force(float now)
        {
            // Bypasses Due, so neither Casts nor the cast clock moves.
            int before = Wheels;
            Wheel(now);
            return Wheels == before ? "no one to wheel on" : $"wheels on {_target.Name}";
        }
        public override object Counts(int n) =>
            new { type = Def.type, name = Def.name, n, frontArc = Def.frontArc,
                  frontTaken = Def.frontTaken, every = Def.every, wheel = Def.wheelSeconds,
                  dropDown = Def.wardDrop != null ? Def.wardDrop.At(n) : 0f };
        public override object Describe(float now) => new { type = Def.type, name = Def.name, casts = Casts,
            wheeling = _target != null && now < _wheelUntil, target = _target?.Name,
            wardUp = WardUp(now), dropLeft = Mathf.Max(0, _dropUntil - now),
            nextIn = Armed ? NextAt - now : -1f, frontHits = FrontHits, backHits = BackHits,
            wheels = Wheels, drops = Drops, facing = Boss != null ? Math.Round(Boss.transform.eulerAngles.y, 1) : 0 };
    }
}
