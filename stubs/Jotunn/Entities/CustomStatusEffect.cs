// Stand-in for Jotunn's CustomStatusEffect (a plug-in's status effect, added to ObjectDB).
namespace Jotunn.Entities
{
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; set; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }

        public bool IsValid() => StatusEffect != null;

        public override string ToString() => StatusEffect != null ? StatusEffect.name : base.ToString();
    }
}
