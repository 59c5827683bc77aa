using UnityEngine;

namespace ValheimMMO.Core
{
    /// <summary>
    /// A damage measurement across a hit: how much health a character lost, minus what its own
    /// maximum dropped out from under it, so nobody is credited with damage they did not deal.
    /// </summary>
    public struct HealthMark
    {
        public float Health;
        public float Max;

        public static HealthMark Of(Character c) { return new HealthMark { Health = c.GetHealth(), Max = c.GetMaxHealth() }; }

        /// <summary>True when the target lost more health than the drop in its maximum can explain.</summary>
        public bool Hurt(Character c, float tolerance = 0f) { return Health - c.GetHealth() > Mathf.Max(0f, Max - c.GetMaxHealth()) + tolerance; }

        /// <summary>This mark with the drop in the target's maximum written into it.</summary>
        public HealthMark Raised(Character c)
        {
            float max = c.GetMaxHealth();
            // For example, a mark of 100/200 checked against 90/180 lowers health by the 20 drop
            // to 80, but never below the current 90, giving 90/180.
            return new HealthMark { Health = Mathf.Max(Health - Mathf.Max(0f, Max - max), c.GetHealth()), Max = max };
        }
    }
}
