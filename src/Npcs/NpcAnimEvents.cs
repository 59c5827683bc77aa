using UnityEngine;

namespace ValheimMMO.Npcs
{
    /// <summary>
    /// Animation-event and IK sink for the dressed Viking (Npcs/PlayerModelNpc).
    /// The functions do nothing, on purpose: a Valheim player clip sends dozens of functions á la
    /// <c>Hit</c>, <c>TrailOn</c>, <c>Jump</c>, <c>FootStep</c>, and a missing receiver is reported for every
    /// one, so a playing NPC left without this object would drown the log in lines about footsteps.
    /// <see cref="LookWeight"/> and <see cref="LookAt"/> are applied in OnAnimatorIK.
    /// </summary>
    public class NpcAnimEvents : MonoBehaviour
    {
        /// <summary>
        /// Below 0.01 the head IK is skipped entirely. LookAt is a world-space position.
        /// </summary>
        public float LookWeight;
        public Vector3 LookAt;

        /// <summary>
        /// These are empty receivers. They exist only so the clips' events find a method by name.
        /// </summary>
        public void FootStep(AnimationEvent e) { }
        public void Speed(float speedScale) { }
        public void Chain() { }
        public void ResetChain() { }
        public void Hit() { }
        public void OnAttackTrigger() { }
        public void Jump() { }
        public void Land() { }
        public void TakeOff() { }
        public void Stop(AnimationEvent e) { }
        public void DodgeMortal() { }
        public void TrailOn() { }
        public void TrailOff() { }
        public void GPower() { }
        public void Die() { }
        public void OnFoot() { }

        private void OnAnimatorIK(int layer)
        {
            if (LookWeight < 0.01f)
            {
                return;
            }
            Animator anim = GetComponent<Animator>();
            if (anim == null)
            {
                return;
            }
            // The head turns most (0.8), the body barely (0.15), and the eyes fully. The 0.5 clamp
            // limits how far the look can swing.
            anim.SetLookAtWeight(LookWeight, 0.15f, 0.8f, 1f, 0.5f);
            anim.SetLookAtPosition(LookAt);
        }
    }
}
