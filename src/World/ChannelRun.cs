using UnityEngine;
using ValheimMMO.Dungeons;
using ValheimMMO.World;

namespace ValheimMMO.World
{
    /// <summary>
    /// The shared machinery of a channeled cast: the boss stands still and
    /// chants while it can be hit, and the hits fill a charging bar whose
    /// threshold is a share of the boss's max health, scaled by the ring
    /// count. Filling the bar or staggering the boss breaks the cast.
    /// Pinning holds the boss in place while it runs.
    /// </summary>
    public abstract class ChannelRun : MechRun
    {
        protected bool Active;
        protected float Bar, Threshold, Until;
        protected Vector3 PinAt;
        public int Breaks;

        protected abstract void Broken();

        public override bool Channeling => Active;

        protected void StartBar()
        {
            Bar = 0;
            // The bar size is max health × breakAt, floored at 1: 2000 × 0.05 needs 100 stagger.
            // Without breakAt, 0.05 is used; without a boss, 1000 health.
            Threshold = Mathf.Max(1,
                (Boss != null ? Boss.GetMaxHealth() : 1000f) * Mathf.Max(0.001f,
                Def.breakAt != null ? Def.breakAt.At(N) : 0.05f));
            // The chant spot is fixed when the bar starts.
            PinAt = BossPos;
        }

        public float BreakShare => Threshold > 0 ? Mathf.Clamp01(Bar / Threshold) : 0f;

        public override void AddStagger(float amount)
        {
            // Stagger that arrives outside a cast is ignored.
            if (!Active || amount <= 0) return;
            Bar += amount;
            BossMechanics.SetCast(S, Def.name, Mathf.Max(0f, Until - Time.time), BreakShare);
            if (Bar >= Threshold) Broken();
        }

        /// <summary>
        /// Any stagger breaks the cast, whatever the bar holds.
        /// </summary>
        public override void OnStaggered() { if (Active) Broken(); }

        /// <summary>Hold the boss still at its chant spot.</summary>
        protected void Pin()
        {
            if (Boss == null) return;
            Boss.transform.position = PinAt;
            var rb = Boss.GetComponent<Rigidbody>();
            // Zeroing velocity on a non-kinematic body stops physics carrying the boss off the
            // spot.
            if (rb != null) { rb.position = PinAt; if (!rb.isKinematic) rb.linearVelocity = Vector3.zero; }
        }
    }
}
