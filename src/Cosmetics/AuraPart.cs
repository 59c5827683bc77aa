/*
 * Builds a looping particle ring that follows the player: particles spawn on a flat circle, drift
 * upward and orbit the vertical axis, and the staff aura gets a wider, denser ring. LateTick hides
 * the ring when the player is not near and pauses new particles while crouching.
 */
using UnityEngine;

namespace ValheimMMO.Cosmetics
{
    /// A ring of sparkles around the player: vanilla sparkle material, drifting upward and circling.
    public class AuraPart : CosmeticPart
    {
        private ParticleSystem _ps;

        public override bool Build(CosmeticRig rig)
        {
            var mat = CosmeticAssets.Sparkle;
            if (mat == null) { Error = "no vanilla particle material found"; return false; }

            Root = CosmeticAssets.NewChild(rig, Def.Id, new Vector3(0f, 0.08f, 0f));
            _ps = Root.AddComponent<ParticleSystem>();
            var main = _ps.main;
            main.loop = true;
            main.duration = 5f;
            // Only the staff aura takes the larger values below; every entry in the catalog's list
            // uses the normal ones.
            bool gm = Def.Id == CosmeticCatalog.GmAura.Id;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.2f, 3.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
            main.startSize = gm ? new ParticleSystem.MinMaxCurve(0.12f, 0.24f) : new ParticleSystem.MinMaxCurve(0.08f, 0.18f);
            main.startColor = new ParticleSystem.MinMaxGradient(Def.ColorA, Def.ColorB);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;   // follow the player
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.gravityModifier = 0f;
            // The caps sit above the steady-state count: 26 per second for at most 3.2 s gives
            // about 83 live particles under 90, and 50 for 3.2 s gives 160 under 170.
            main.maxParticles = gm ? 170 : 90;

            var emission = _ps.emission;
            emission.rateOverTime = gm ? 50f : 26f;

            var shape = _ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = gm ? 0.9f : 0.62f;
            shape.radiusThickness = 0.2f;
            // A Circle emits in its local XY plane, and turning it 90 degrees about X lays the
            // ring flat; a thickness of 0.2 keeps spawns in the outer fifth of the radius.
            shape.rotation = new Vector3(90f, 0f, 0f);

            var vel = _ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.y = new ParticleSystem.MinMaxCurve(0.22f, 0.4f);    // drift upward
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalY = new ParticleSystem.MinMaxCurve(0.7f, 1.1f);
            vel.orbitalZ = new ParticleSystem.MinMaxCurve(0f, 0f);

            CosmeticAssets.FadeInOut(_ps);
            CosmeticAssets.Render(Root, mat, 0.2f);
            Root.SetActive(true);
            return true;
        }

        public override void LateTick(CosmeticRig rig, bool near)
        {
            if (!Show(near)) return;
            var emission = _ps.emission;
            // Crouching only stops new particles, so ones already alive finish their lifetime; the
            // comparison avoids rewriting the flag every frame.
            bool active = !rig.Player.IsCrouching();
            if (emission.enabled != active) emission.enabled = active;
        }
    }
}
