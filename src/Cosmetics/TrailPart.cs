/*
 * Sheds feathers from chest height behind the player, using sparkles when no feather material
 * exists. Particles live in world space, so they stay where the player passed, and emission
 * follows distance travelled rather than time. LateTick hides the trail when the player is not
 * near and stops new feathers while crouching.
 */
using UnityEngine;

namespace ValheimMMO.Cosmetics
{
    /// Feathers shed behind the player and left floating in world space, so the trail stays
    /// where the player actually passed.
    public class TrailPart : CosmeticPart
    {
        private ParticleSystem _ps;

        public override bool Build(CosmeticRig rig)
        {
            var mat = CosmeticAssets.Feather ?? CosmeticAssets.Sparkle;
            if (mat == null) { Error = "no vanilla feather or particle material found"; return false; }

            Root = CosmeticAssets.NewChild(rig, Def.Id, new Vector3(0f, 1.05f, -0.25f));   // chest height, trailing back
            _ps = Root.AddComponent<ParticleSystem>();
            var main = _ps.main;
            main.loop = true;
            main.duration = 5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.6f, 3.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.16f, 0.28f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(Def.ColorA, Def.ColorB);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.gravityModifier = 0.035f;   // a slight fall
            main.maxParticles = 72;

            var emission = _ps.emission;
            // Standing still emits nothing, and walking 10 m emits about 26 feathers. With
            // lifetimes up to 3.6 s, the 72 cap starts to bind near 7.7 m/s (72 / 3.6 / 2.6).
            emission.rateOverTime = 0f;
            emission.rateOverDistance = 2.6f;   // emit by distance travelled

            var shape = _ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.25f;

            var rot = _ps.rotationOverLifetime;
            rot.enabled = true;
            // Each feather starts at a random angle within a full turn in radians, then spins at
            // up to 1.5 radians per second either way.
            rot.z = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);

            var size = _ps.sizeOverLifetime;
            size.enabled = true;   // shrink away at the end of each feather's life
            // Feathers keep full size until 80% of their lifetime, then shrink linearly to zero at
            // the end.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.8f, 1f), new Keyframe(1f, 0f)));

            CosmeticAssets.FadeInOut(_ps);
            CosmeticAssets.Render(Root, mat, 0.3f);
            Root.SetActive(true);
            return true;
        }

        public override void LateTick(CosmeticRig rig, bool near)
        {
            if (!Show(near)) return;
            var emission = _ps.emission;
            bool active = !rig.Player.IsCrouching();
            if (emission.enabled != active) emission.enabled = active;
        }
    }
}
