using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Dungeons;
using ValheimMMO.World;

namespace ValheimMMO.World
{
    /// <summary>
    /// One running mechanic inside a boss fight. Subclasses hold their own
    /// phase state; the base keeps the cast clock and the shared helpers.
    /// </summary>
    public abstract class MechRun
    {
        public MechDef Def;
        public BossMechanics.State S;

        protected float NextAt;        // when the next cast may begin
        protected bool Armed;          // the first cast waits for its own clock
        public int Casts;

        /// <summary>
        /// Falls back to a ring count of 1 when the mechanic has no encounter state.
        /// </summary>
        protected int N => S == null ? 1 : S.N;
        protected Character Boss => S?.Boss;
        /// <summary>
        /// With the boss gone this reads S.Home, so S must be set even then.
        /// </summary>
        protected Vector3 BossPos => Boss != null ? Boss.transform.position : S.Home;

        /// <summary>Factory over MechDef.type; unknown types yield null.</summary>
        public static MechRun Create(MechDef d) => (d?.type ?? "").ToLowerInvariant() switch
        {
            "bristlehide" => new BristleRun(),
            "haugbui"     => new HaugbuiRun(),
            "galdr"       => new GaldrRun(),
            "grip"        => new GripRun(),
            "eclipse"     => new EclipseRun(),
            "weave"       => new WeaveRun(),
            "ire"         => new IreRun(),
            _             => null
        };
        /// <summary>
        /// Returns this so it can be chained onto the object Create makes.
        /// </summary>
        public MechRun WithDef(MechDef d) { Def = d; return this; }

        /// <summary>Re-arms the cast clock.</summary>
        public virtual void Begin(float now) { Armed = false; NextAt = 0; Casts = 0; }

        /// <summary>Advances the mechanic: arm, and cast if due and under the threshold.</summary>
        public abstract void Tick(float now, float hp);

        /// <summary>Forces a cast right away and describes what happened.</summary>
        public abstract string Force(float now);

        /// <summary>The mechanic's numbers for the given ring count.</summary>
        public abstract object Counts(int n);

        /// <summary>The mechanic's current state.</summary>
        public abstract object Describe(float now);

        /// <summary>Runs every frame while the encounter lives.</summary>
        public virtual void Frame(float now) { }

        /// <summary>The encounter is ending (wipe, kill, dungeon reset): undo any
        /// world effects this mechanic left behind.</summary>
        public virtual void End() { }

        /// <summary>Incoming-damage scale while this mechanic is up: 1 passes
        /// the number through, smaller values turn the hit away.</summary>
        public virtual float TakenFactor(HitData hit, float now) => 1f;

        /// <summary>True while the mechanic channels a cast.</summary>
        public virtual bool Channeling => false;

        /// <summary>Stagger fed into the mechanic's break bar.</summary>
        public virtual void AddStagger(float amount) { }

        /// <summary>The boss was staggered.</summary>
        public virtual void OnStaggered() { }

        /// <summary>True when this run owns the use prop with that id.</summary>
        public virtual bool Owns(ZDOID prop) => false;

        /// <summary>A player used this run's prop: the mechanic replies
        /// (phase 0 begin, 1 complete). Null = accepted.</summary>
        public virtual string OnPropUse(BossMechanics.Unit user, ZDO prop, int phase, float now) => "nothing to do";

        // ---- shared plumbing --------------------------------------------

        /// <summary>First arming waits the full <c>first</c> before any cast.
        /// Gated below the threshold and never while paused.</summary>
        protected bool Due(float now, float hp)
        {
            // Above the threshold or while paused nothing arms, so the wait for the first cast
            // starts only once health has dropped to Def.below.
            if (hp > Def.below || BossMechanics.Paused) return false;
            // Arming uses up this call. With first = 10 and every = 20, arming at t = 100 gives
            // casts at 110, 130 and 150.
            if (!Armed) { Armed = true; NextAt = now + Def.first; return false; }
            if (now < NextAt) return false;
            // The interval is floored at 1 s and counted from the tick that cast, so a late tick
            // pushes every later cast back.
            NextAt = now + Mathf.Max(1f, Def.every);
            Casts++;
            return true;
        }

        /// <summary>Announcement template filled for the target.</summary>
        protected string Text(string target) => BossMechanics.Fill(Def.text, S, target);

        protected List<BossMechanics.Unit> AliveUnits => S.Units.Where(u => u.Alive).ToList();

        /// <summary>
        /// Needs at least three entries. Entries past the third are ignored, and alpha is 1.
        /// </summary>
        protected static Color C(float[] rgb, Color fallback) => rgb != null && rgb.Length >= 3 ? new Color(rgb[0], rgb[1], rgb[2]) : fallback;
        /// <summary>
        /// Drops the height so angles and facing are compared in the ground plane.
        /// </summary>
        protected static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);
    }
}
