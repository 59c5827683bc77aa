using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    /// <summary>Unscaled-time alpha pulse between Min and Max. Works on any Graphic target.</summary>
    public sealed class Pulse : MonoBehaviour
    {
        public Graphic Target;
        public float Min = 0.35f;
        public float Max = 0.9f;
        public float Speed = 2.2f;

        private void Update()
        {
            if (Target == null) return;
            Color c = Target.color;
            // The sine is mapped from -1..1 to 0..1. At Speed 2.2 one cycle takes about 2.86 s of
            // unscaled time.
            c.a = Mathf.Lerp(Min, Max, (Mathf.Sin(Time.unscaledTime * Speed) + 1f) / 2f);
            Target.color = c;
        }
    }
}
