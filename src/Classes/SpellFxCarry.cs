using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Classes
{
    /// <summary>
    /// Lets a movement ability GLIDE instead of rolling. While a carry window is open it owns the player's movement, going forward for as long as it
    /// lasts, and the engine does the rest.
    ///
    /// The distance is MEASURED, either off the dodge clip on the player's animator or off a real roll the player has made. A roll that reports no
    /// root motion carries nothing.
    ///
    /// `Source` reports which of those carried the distance.
    /// </summary>
    [HarmonyPatch]
    public static class SpellFxCarry
    {
        private static readonly AccessTools.FieldRef<Character, Animator> AnimatorOf = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<Character, Vector3> RootMotion = AccessTools.FieldRefAccess<Character, Vector3>("m_rootMotion");

        public static float Metres;
        public static float Seconds;
        /// <summary>Where that distance has come from: "clip" from the animator, "dodge" measured off the roll this user has made, "none".</summary>
        public static string Source = "none";
        public static string Clip;
        public static int Begun;
        public static int Fallbacks;
        public static int Measured;

        private static Player _who;
        private static float _until;
        private static float _speed;
        private static RuntimeAnimatorController _clipOf;

        // A roll measured off the game rather than from the animator, on this user's character.
        private static bool _rolling;
        private static float _rollMetres;
        private static float _rollFirst;
        private static float _rollLast;

        public static bool Active => _who != null && Time.time < _until;

        /// <summary>Turn every ordinary root motion glide into a translocation for a moment.</summary>
        /// <param name="p">The character; only the local player's movement glide is ours to give.</param>
        /// <returns>True when a carry was started or the previous cast's animation is still playing; false when no distance is known.</returns>
        public static bool Begin(Player p)
        {
            // Only the local player is carried, so remote characters never have their velocity
            // changed.
            if (p == null || p != Player.m_localPlayer) return false;
            // Already playing the translocation queued on the PREVIOUS cast, so let it carry its own motion.
            if (SpellFx.Anims.Busy(p)) return true;
            if (!Known(p))
            {
                // No dodge clip on this animator carries root motion and no roll has been measured yet.
                // Count it; the ability keeps its roll and its effect.
                Fallbacks++;
                // A failed start leaves any running carry as it was.
                return false;
            }
            _who = p;
            // Known only succeeds with Seconds of at least 0.2 (a measured roll) or 0.3 (a clip),
            // so this never divides by zero. For example, 3 m over 0.6 s gives 5 m/s.
            _speed = Metres / Seconds;
            _until = Time.time + Seconds;
            Begun++;
            return true;
        }

        public static void Stop()
        {
            _who = null;
            _until = 0f;
        }

        /// <summary>Find the dodge or roll clip on the player's own animator that carries farthest the first time a carry is asked for, and remember the distance it carries.</summary>
        private static bool Known(Player p)
        {
            // A roll has already been measured off the game. Nothing is guessed.
            if (Source == "dodge") return true;
            var anim = AnimatorOf(p);
            if (anim == null || anim.runtimeAnimatorController == null) return false;
            // The clips are scanned once per controller. A controller that yielded no clip keeps
            // returning false until the controller changes or a roll is measured.
            if (_clipOf == anim.runtimeAnimatorController) return Source == "clip";
            _clipOf = anim.runtimeAnimatorController;
            float best = 0f, seconds = 0f;
            string clip = null;
            foreach (var c in anim.runtimeAnimatorController.animationClips)
            {
                if (c == null) continue;
                string name = c.name.ToLowerInvariant();
                if (!name.Contains("dodge") && !name.Contains("roll")) continue;
                // averageSpeed * length is the root displacement in model units; the animator's own scale turns it into metres, and the player's
                // scale turns that into ours.
                var s = c.averageSpeed;
                // For example, an averageSpeed of (0, 0, 4) over a 0.75 s clip at scale 1 gives 3
                // m. The vertical part is ignored.
                float metres = new Vector2(s.x, s.z).magnitude * c.length * (anim.isHuman ? anim.humanScale : 1f) * p.transform.lossyScale.z;
                // Clips must last 0.3 to 1.6 s and carry 1 to 8 m. The strict comparison keeps the
                // first of two equally far clips.
                if (c.length < 0.3f || c.length > 1.6f || metres < 1f || metres > 8f || metres <= best) continue;
                best = metres;
                seconds = c.length;
                clip = c.name;
            }
            if (clip == null)
            {
                Plugin.Log.LogInfo("SpellFx: no dodge clip with root motion on the player animator; movement abilities keep the roll until you dodge once");
                return false;
            }
            Metres = best;
            Seconds = seconds;
            Source = "clip";
            Clip = clip;
            Plugin.Log.LogInfo($"SpellFx: the roll carries {Metres:0.00} m in {Seconds:0.00} s (clip {clip})");
            return true;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyRootMotion))]
        [HarmonyPrefix]
        private static void Character_ApplyRootMotion_Pre(Character __instance)
        {
            if (__instance is not Player p || p != Player.m_localPlayer) return;
            bool rolling = p.InDodge();
            // Measuring starts only once the dodge is invincible.
            if (rolling && !_rolling && p.IsDodgeInvincible()) { _rolling = true; _rollMetres = 0f; _rollFirst = _rollLast = -1f; }
            if (_rolling && rolling)
            {
                // The stored root motion is scaled by 55 before use. Frames whose horizontal part
                // is 0.2 or less add no distance and do not move the first or last timestamps.
                var m = RootMotion(__instance) * 55f;
                float horizontal = new Vector2(m.x, m.z).magnitude;
                // Distance is speed times frame time, summed. For example, 5 per second over 0.6 s
                // of moving frames gives 3 m, with Seconds measured from the first moving frame to
                // the last.
                if (horizontal > 0.2f) { _rollMetres += horizontal * Time.deltaTime; if (_rollFirst < 0f) _rollFirst = Time.time; _rollLast = Time.time; }
            }
            else if (_rolling)
            {
                // InDodge turning false closes the measurement.
                _rolling = false;
                // Only one to ten metres over 0.2 to 2 seconds counts as a dodge. Anything else is some
                // other glide through this method; a measurement that long would carry the ability too far.
                float seconds = _rollLast - _rollFirst;
                // A measurement outside these ranges is dropped and the previous Metres and
                // Seconds stay. Once Source is "dodge", Known never scans clips again, and each
                // later valid roll overwrites the distance.
                if (_rollMetres >= 1f && _rollMetres <= 10f && seconds >= 0.2f && seconds <= 2f) { Metres = _rollMetres; Seconds = seconds; Source = "dodge"; Measured++; }
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyRootMotion))]
        [HarmonyPostfix]
        private static void Character_ApplyRootMotion_Post(Character __instance, ref Vector3 vel)
        {
            if (_who == null || __instance != _who) return;
            // Dying, staggering, being attached, swimming or dodging ends the carry rather than pushing through them.
            if (Time.time >= _until || _who.IsDead() || _who.IsStaggering() || _who.IsAttached() || _who.IsSwimming() || _who.InDodge()) { Stop(); return; }
            var fwd = _who.transform.forward;
            fwd.y = 0f;
            // A forward vector that is nearly vertical skips this frame but leaves the carry open.
            if (fwd.sqrMagnitude < 0.01f) return;
            // The engine's own motion is kept when it is faster, since this is a glide and not a lock.
            var carried = fwd.normalized * _speed;
            // Magnitudes include the vertical part. Replacing vel leaves it with no vertical speed
            // for this frame.
            if (carried.magnitude > vel.magnitude) vel = carried;
        }

        /// <summary>
        /// An anonymous snapshot of the counters and current distance, for reporting.
        /// </summary>
        internal static object State() => new { Metres, Seconds, Source, Clip, Active, Begun, Fallbacks, Measured };
    }
}
