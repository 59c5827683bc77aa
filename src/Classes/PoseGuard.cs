/*
 * Watches the local player for animation and pose state our moves leave behind and puts it back.
 * Tick runs at most every quarter second: it times and aborts attack states the game has no attack
 * for, drops long-stale looping attacks, and clears leftover bools, drawpercent and animator
 * speed. Touched and Released fill a table of visual roots with where each belongs, which
 * CheckVisuals and VisualOff use to restore position and scale. Reset does the same work at once,
 * with a hard form that also ends our holds, loops, clips, moves and carry, and a jump or dodge
 * triggers the soft form. State builds a report of all of it, and Correct counts each fix and
 * limits logging.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Classes
{
    /// <summary>
    /// Frees the local player from state one of our moves left behind: an attack
    /// state running with nothing to end it, animator bools or drawpercent still
    /// set, an animator speed other than one, or a visual root still moved or
    /// scaled. What the player's own action drives is left alone.
    /// </summary>
    [HarmonyPatch]
    public static class PoseGuard
    {
        /// <summary>
        /// Minimum game time between two Tick passes; _next holds the earliest time the next pass
        /// may run.
        /// </summary>
        private const float Every = 0.25f;

        /// <summary>How long an attack state with no attack is left before it is
        /// aborted the first time.</summary>
        public const float StuckSeconds = 3f;

        private static float _next;
        /// <summary>
        /// -1 means no orphaned attack is being timed; otherwise the time the state named by
        /// _stuckHash was first seen.
        /// </summary>
        private static float _stuckSince = -1f;
        private static int _stuckHash;
        /// <summary>
        /// Aborts already sent for the current stuck state; a new state hash sets it back to zero.
        /// </summary>
        private static int _stuckTries;
        /// <summary>
        /// -1 until the first correction, which State reports as secondsAgo -1.
        /// </summary>
        private static float _lastCorrectionAt = -1f;
        /// <summary>
        /// Time of the last warning logged for each correction kind, used by Correct to log at most
        /// once a minute per kind.
        /// </summary>
        private static readonly Dictionary<string, float> LoggedAt = new Dictionary<string, float>();

        /// <summary>
        /// Running totals shown by State: Tick passes, single fixes, and Reset calls that freed
        /// something.
        /// </summary>
        public static int Checks, Corrections, Recoveries;
        public static string LastCorrection;

        /// <summary>
        /// Records where a visual root belongs while one of our moves is moving it.
        /// </summary>
        internal static void Touched(Transform v, Vector3 pos, Vector3 scale)
        {
            if (v == null)
                return;
            // The first touch creates the entry; later touches overwrite it, so the latest
            // recorded base wins.
            if (!Bases.TryGetValue(v, out var b))
                Bases[v] = b = new Base();
            b.Pos = pos;
            b.Scale = scale;
            // Moving with an Until of MaxValue keeps CheckVisuals from both expiring and
            // correcting the root while a move drives it.
            b.Moving = true;
            b.Until = float.MaxValue;
        }

        /// <summary>
        /// Starts the watch window: the root is checked against its base for GuardSeconds more,
        /// e.g. released at 100 s it is dropped after 105 s. A root never touched is ignored.
        /// </summary>
        internal static void Released(Transform v)
        {
            if (v != null && Bases.TryGetValue(v, out var b))
            {
                b.Moving = false;
                b.Until = Time.time + GuardSeconds;
            }
        }

        internal static void ClearBases()
        {
            Bases.Clear();
        }

        /// <summary>
        /// Fallback pose used until ReadDefault finds the Player prefab; State compares against it
        /// and a hard Reset uses _defRot.
        /// </summary>
        private static Vector3 _defPos = Vector3.zero, _defScale = Vector3.one;
        private static Quaternion _defRot = Quaternion.identity;
        private static bool _defaultRead;

        /// <summary>
        /// Reads the prefab's Visual pose once. If the scene or prefab is not there yet the flag
        /// stays false so a later call tries again; a missing Visual child still sets the flag and
        /// keeps the fallbacks.
        /// </summary>
        private static void ReadDefault()
        {
            if (_defaultRead)
                return;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            if (prefab == null)
                return;
            var v = prefab.transform.Find("Visual");
            if (v != null)
            {
                _defPos = v.localPosition;
                _defRot = v.localRotation;
                _defScale = v.localScale;
            }
            _defaultRead = true;
        }

        /// <summary>Ten seconds with the same looping attack state playing is far
        /// longer than an attack takes, so it is freed.</summary>
        public const float StaleSeconds = 10f;
        /// <summary>
        /// How many stale looping attacks CheckLocal has dropped, reported by State.
        /// </summary>
        private static int _staleFreed;

        internal static void Tick(Player p)
        {
            // Gated by game time, so checks run at most four times a second however often Tick is
            // called.
            if (Headless.Is || Time.time < _next)
                return;
            _next = Time.time + Every;
            Checks++;

            if (p != null && !p.IsDead())
                CheckLocal(p, false, true);
            else
                _stuckSince = -1f;
            // Runs even without a player, since it walks every tracked root.
            CheckVisuals();
        }

        /// <summary>A move, a clip or our animation state.</summary>
        private static bool Ours(Player p)
        {
            // True while any custom clip or spawner move is on this player, or, for the local
            // player, while our hold or loop runs.
            return CustomAnims.On(p) > 0 || SpellFxSpawner.MovingOn(p)
                || (p == Player.m_localPlayer && (SpellFx.Anims.Holding || SpellFx.Anims.LoopRunning));
        }

        /// <summary>An attack state the game is running with no attack to end it,
        /// outside our own window and hold.</summary>
        private static bool OrphanAttack(Player p, Animator a)
        {
            // Raw attack state with no game attack, outside our own window and hold; a null
            // animator is never orphaned.
            return a != null && SpellFx.Anims.RawInAttack(p)
                && SpellFx.Anims.GameAttack(p) == null
                && !SpellFx.Anims.InOwnWindow(p) && !SpellFx.Anims.Holding;
        }

        /// <summary>A looping attack state under a game attack that does not loop,
        /// played for StaleSeconds or longer with nothing of ours over it.</summary>
        private static bool StaleAttack(Player p, Animator a, out string what)
        {
            what = null;
            var atk = SpellFx.Anims.GameAttack(p);
            // Only a game attack that does not loop can leave a looping attack state stale.
            if (a == null || atk == null || atk.m_loopingAttack || SpellFx.Anims.InOwnWindow(p)
                || SpellFx.Anims.Holding)
                return false;
            // Scans every layer, skipping ones in transition, and reports the first looping
            // attack-tagged state whose played time reaches StaleSeconds; e.g. a 1.2 s clip at
            // normalizedTime 9 has played 10.8 s and qualifies.
            for (int l = 0; l < a.layerCount; l++)
            {
                if (a.IsInTransition(l))
                    continue;
                var info = a.GetCurrentAnimatorStateInfo(l);
                if (info.tagHash != AttackTag || !info.loop || info.normalizedTime * info.length < StaleSeconds)
                    continue;
                what = string.Format("{0} under {1}, {2:0} s", atk.m_attackAnimation, ClipNames(a, l),
                    info.normalizedTime * info.length);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks the player's animator and puts back what is left set. An orphaned
        /// attack state is aborted after a wait that grows with each try, and staggered
        /// out of from the third try on; forced, it is aborted at once.
        /// </summary>
        private static void CheckLocal(Player p, bool force, bool attack = true)
        {
            var anim = SpellFx.Anims.AnimatorFor(p);
            // Without an active animator there is nothing to read or reset.
            if (anim == null || !anim.isActiveAndEnabled)
                return;

            bool ours = Ours(p);
            // An orphan is handled only when forced or when nothing of ours is playing.
            if (attack && OrphanAttack(p, anim) && (force || !ours))
            {
                // The layer 0 state hash identifies the stuck state; a different hash restarts the
                // timer and the try count.
                int hash = anim.GetCurrentAnimatorStateInfo(0).fullPathHash;
                if (hash != _stuckHash || _stuckSince < 0f)
                {
                    _stuckHash = hash;
                    _stuckSince = Time.time;
                    _stuckTries = 0;
                }
                // The wait grows by 1.5 s per try but is measured from the first sighting, so
                // aborts fall at 3, 4.5, 6 s and so on of the same state.
                if (force || Time.time - _stuckSince >= StuckSeconds + _stuckTries * 1.5f)
                {
                    // Clip names are read before the abort so the log names what was stuck.
                    string clips = ClipNames(anim, 0);
                    SpellFx.Anims.SendAbort(p);
                    // Tries counts from zero, so the stagger is added from the third unforced
                    // abort on.
                    if (_stuckTries >= 2 && !force)
                        SpellFx.Anims.ZanimFor(p)?.SetTrigger("stagger");
                    _stuckTries++;
                    Correct("animator", string.Format("attack state with no attack for {0:0.0} s ({1}), try {2}",
                        Time.time - _stuckSince, clips, _stuckTries));
                }
            }
            else if (attack)
                _stuckSince = -1f;

            // Unlike the orphan case, a stale attack is not handled under force while ours plays.
            if (attack && !ours && StaleAttack(p, anim, out var stale))
            {
                SpellFx.Anims.SendAbort(p);
                SpellFx.Anims.DropGameAttack(p);
                _staleFreed++;
                Correct("animator", "game attack that can't end dropped (" + stale + ")");
            }

            // While our moves play, their bools, draw and speed are theirs, so only a forced check
            // goes on.
            if (ours && !force)
                return;

            // A hold sets these parameters itself, so they are left during it.
            if (!SpellFx.Anims.Holding)
            {
                var pars = SpellFx.Anims.Params(p);
                bool drawing = p.IsDrawingBow();
                string drawState = p.GetCurrentWeapon()?.m_shared.m_attack?.m_drawAnimationState;
                // Clears only names in BoolsSet that the controller has as bool parameters and
                // that are on; the weapon's draw state stays while the bow is drawn.
                foreach (var k in SpellFx.Anims.BoolsSet)
                    if (pars.TryGetValue(k, out var ty) && ty == AnimatorControllerParameterType.Bool && anim.GetBool(k)
                        && !(drawing && k == drawState))
                    {
                        SpellFx.Anims.ZanimFor(p)?.SetBool(k, false);
                        Correct("bool", k + " left set");
                    }
                // drawpercent is zeroed only when our code has set it and no bow is drawing, above
                // a 0.001 tolerance.
                if (SpellFx.Anims.DrawPercentSet && !drawing && pars.ContainsKey("drawpercent")
                    && anim.GetFloat("drawpercent") > 0.001f)
                {
                    SpellFx.Anims.ZanimFor(p)?.SetFloat("drawpercent", 0f);
                    Correct("drawpercent", "left above 0");
                }
            }

            // Speed off by more than 0.01, e.g. 0.5, is set to 1 only when no attack, minor action
            // or emote runs and the player can move.
            if (Mathf.Abs(anim.speed - 1f) > 0.01f && !SpellFx.Anims.RawInAttack(p) && !p.InMinorAction()
                && !p.InEmote() && p.CanMove())
            {
                float was = anim.speed;
                anim.speed = 1f;
                Correct("speed", string.Format("animator speed {0:0.00}", was));
            }
        }

        /// <summary>
        /// Returns what was freed, empty for no player or headless. The hard form first ends all of
        /// our own animation work.
        /// </summary>
        public static List<string> Reset(Player p, string why, bool hard)
        {
            var todo = new List<string>();
            if (p == null || Headless.Is)
                return todo;

            // Snapshot so the end can tell whether any correction happened during this call.
            int count = Corrections;
            if (hard)
            {
                if (SpellFx.Anims.Holding) { SpellFx.Anims.EndHold(p); todo.Add("held pose"); }
                if (SpellFx.Anims.LoopRunning) { SpellFx.Anims.EndLoop(p); todo.Add("looping motion"); }
                int k = CustomAnims.Kill(p);
                if (k > 0) todo.Add($"{k} clip(s)");
                int m = SpellFxSpawner.EndMovesOn(p);
                if (m > 0) todo.Add($"{m} move(s)");
                if (SpellFxCarry.Active) { SpellFxCarry.Stop(); todo.Add("carry"); }
            }

            var anim = SpellFx.Anims.AnimatorFor(p);
            // Hard ends any raw attack state with no game attack, even inside our own window or
            // hold; soft needs a true orphan.
            if (anim != null && SpellFx.Anims.RawInAttack(p) && SpellFx.Anims.GameAttack(p) == null
                && (hard || OrphanAttack(p, anim)))
            {
                SpellFx.Anims.SendAbort(p);
                _stuckSince = -1f;
                Correct("animator", "attack state with no attack ended (" + why + ", " + ClipNames(anim, 0) + ")");
            }

            // Forced so bools, draw and speed are checked even while ours plays; attack false
            // because the abort is handled above and the stale check is skipped.
            CheckLocal(p, true, false);

            // Only a tracked root no move holds can be off; position and scale go back to the
            // recorded base.
            if (VisualOff(p, out var v, out var what))
            {
                PutBack(v);
                Correct("visual", "visual root " + what);
            }

            // A tracked root that was turned is turned back.
            if (hard)
            {
                // Rotation is put back only on a tracked root turned more than 0.5 degrees from
                // the default.
                var vis = VisualOf(p);
                if (vis != null && Bases.ContainsKey(vis.transform)
                    && Quaternion.Angle(vis.transform.localRotation, _defRot) > 0.5f)
                    vis.transform.localRotation = _defRot;
            }

            // Only the text of the last correction is added, even when this call made more than
            // one.
            if (Corrections > count)
                todo.Add(LastCorrection);
            if (todo.Count > 0)
            {
                Recoveries++;
                Plugin.Log.LogInfo("PoseGuard: " + why + ": freed " + string.Join(", ", todo));
            }
            return todo;
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        [HarmonyPostfix]
        private static void Player_SetControls(Player __instance, bool jump, bool dodge)
        {
            // Runs only for the local player's jump or dodge, at most every half second.
            if (!(jump || dodge) || __instance != Player.m_localPlayer
                || Time.time - _lastInput < 0.5f)
                return;
            // The throttle time is set whether or not a reset follows.
            _lastInput = Time.time;
            var anim = SpellFx.Anims.AnimatorFor(__instance);
            // AnimatorFor may give null, which OrphanAttack treats as no orphan.
            if (OrphanAttack(__instance, anim) || VisualOff(__instance, out var v, out _))
                Reset(__instance, dodge ? "dodge" : "jump", false);
        }

        private static float _lastInput;

        /// <summary>
        /// Joins the playing clip names with "+", or gives "-" when none has a clip.
        /// </summary>
        private static string ClipNames(Animator a, int layer)
        {
            var names = new List<string>();
            foreach (var clip in a.GetCurrentAnimatorClipInfo(layer))
                if (clip.clip != null)
                    names.Add(clip.clip.name);
            return names.Count > 0 ? string.Join("+", names) : "-";
        }

        private static float[] V(Vector3 v)
        {
            // Rounds each axis to four decimals for the report.
            return new[] { (float)Math.Round(v.x, 4), (float)Math.Round(v.y, 4), (float)Math.Round(v.z, 4) };
        }

        /// <summary>
        /// Reports the player's visual root, animator and moves, and what of it is
        /// wrong.
        /// </summary>
        public static object State(Player p)
        {
            if (p == null)
                return new { ok = false };
            // Defaults must be read before they are compared below.
            ReadDefault();

            var problems = new List<string>();

            object visualObj = null;
            var vis = VisualOf(p);
            if (vis != null)
            {
                var t = vis.transform;
                float[] lp = V(t.localPosition), ls = V(t.localScale);
                float[] dp = V(_defPos), ds = V(_defScale);
                // An untracked root subtracts its own values, so moved and scaled read zero;
                // turned is always against the default rotation.
                bool tr = Bases.TryGetValue(t, out var b);
                float[] bp = b != null ? V(b.Pos) : null, bs = b != null ? V(b.Scale) : null;
                visualObj = new
                {
                    localPosition = lp,
                    localEuler = V(t.localRotation.eulerAngles),
                    localScale = ls,
                    @default = dp,
                    defaultScale = ds,
                    tracked = tr,
                    basePosition = bp,
                    baseScale = bs,
                    moved = Math.Round((t.localPosition - (b != null ? b.Pos : t.localPosition)).magnitude, 4),
                    scaled = Math.Round((t.localScale - (b != null ? b.Scale : t.localScale)).magnitude, 4),
                    turned = Math.Round(Quaternion.Angle(t.localRotation, _defRot), 2)
                };
                if (VisualOff(p, out _, out var what))
                    problems.Add("visual root " + what);
            }

            var anim = SpellFx.Anims.AnimatorFor(p);
            object animObj = null;
            bool ours = Ours(p);

            if (anim != null)
            {
                var layers = new List<object>();
                for (int i = 0; i < anim.layerCount; i++)
                {
                    var s = anim.GetCurrentAnimatorStateInfo(i);
                    layers.Add(new
                    {
                        name = anim.GetLayerName(i),
                        weight = Math.Round(anim.GetLayerWeight(i), 2),
                        playing = ClipNames(anim, i),
                        attack = s.tagHash == AttackTag,
                        at = Math.Round(s.normalizedTime, 2),
                        loop = s.loop,
                        transition = anim.IsInTransition(i),
                        hash = s.fullPathHash
                    });
                }

                var pars = SpellFx.Anims.Params(p);
                var bools = new Dictionary<string, object>();
                foreach (var k in SpellFx.Anims.BoolsSet)
                    if (pars.TryGetValue(k, out var ty) && ty == AnimatorControllerParameterType.Bool)
                        bools[k] = anim.GetBool(k);
                var triggers = new Dictionary<string, bool>();
                // Each trigger name is read once even when the loop trigger and last played name
                // are the same.
                foreach (var k in new[] { "attack_abort", SpellFx.Anims.LoopTrigger, SpellFx.Anims.LastPlayed })
                    if (!string.IsNullOrEmpty(k) && !triggers.ContainsKey(k)
                        && pars.TryGetValue(k, out var ty) && ty == AnimatorControllerParameterType.Trigger)
                        triggers[k] = anim.GetBool(k);
                float drawPercent = pars.ContainsKey("drawpercent") ? anim.GetFloat("drawpercent") : 0f;

                var atk = SpellFx.Anims.GameAttack(p);
                animObj = new
                {
                    layers,
                    speed = Math.Round(anim.speed, 3),
                    rawInAttack = SpellFx.Anims.RawInAttack(p),
                    inAttack = p.InAttack(),
                    inDodge = p.InDodge(),
                    gameAttack = atk != null ? atk.m_attackAnimation : null,
                    ownWindow = SpellFx.Anims.InOwnWindow(p),
                    bools,
                    triggers,
                    drawPercent = Math.Round(drawPercent, 3),
                    loopState = new
                    {
                        holding = SpellFx.Anims.LoopRunning,
                        trigger = SpellFx.Anims.LoopTrigger,
                        endsIn = Math.Round(SpellFx.Anims.LoopEndsIn, 2),
                        ended = SpellFx.Anims.LoopsEnded,
                        aborts = SpellFx.Anims.AbortsSent
                    },
                    lastPlayed = SpellFx.Anims.LastPlayed,
                    frozen = SpellFx.Anims.Holding
                };

                // The problem checks follow CheckLocal's conditions but only report; this method
                // changes nothing.
                if (OrphanAttack(p, anim))
                    problems.Add("attack state with no attack (" + ClipNames(anim, 0) + ")" + (ours ? " while ours plays" : ""));

                if (!SpellFx.Anims.Holding)
                    foreach (var kv in bools)
                        if ((bool)kv.Value)
                        {
                            // A bow player is allowed to hold the draw poses.
                            if (p.IsDrawingBow() && kv.Key == p.GetCurrentWeapon()?.m_shared.m_attack?.m_drawAnimationState)
                                continue;
                            problems.Add("bool " + kv.Key + " left set");
                        }
                if (!SpellFx.Anims.Holding && SpellFx.Anims.DrawPercentSet && drawPercent > 0.001f && !p.IsDrawingBow())
                    problems.Add("drawpercent left above 0");
                // Unlike CheckLocal, this check leaves out CanMove, so a speed off while the
                // player cannot move is still listed.
                if (Mathf.Abs(anim.speed - 1f) > 0.01f && !SpellFx.Anims.RawInAttack(p) && !p.InMinorAction() && !p.InEmote())
                    problems.Add(string.Format("animator speed {0:0.00}", anim.speed));
            }

            object hipsObj = CustomAnims.HipsState(p);
            // A hips offset with no custom clip on the player is reported as left over.
            if (hipsObj != null && CustomAnims.On(p) == 0)
                problems.Add("hips offset with no clip running");

            return new
            {
                local = p.GetPlayerName(),
                ok = problems.Count == 0,
                problems,
                ours,
                blocked = CustomAnims.BlockedReason(p),
                rolling = CustomAnims.InOwnRoll(p),
                backToDefault = visualObj,
                hips = hipsObj,
                hipsRestored = CustomAnims.HipsRestored,
                animator = animObj,
                clips = CustomAnims.State(),
                moves = SpellFxSpawner.MovesOn(p),
                carrying = SpellFxCarry.Active,
                ability = AbilityRunner.Casting?.Ability?.Name,
                guard = new
                {
                    checks = Checks,
                    corrections = Corrections,
                    recoveries = Recoveries,
                    staleFreed = _staleFreed,
                    last = LastCorrection,
                    secondsAgo = _lastCorrectionAt < 0 ? -1 : Math.Round(Time.time - _lastCorrectionAt, 1),
                    stuckFor = _stuckSince < 0 ? 0 : Math.Round(Time.time - _stuckSince, 1)
                }
            };
        }

        /// <summary>The visual roots our moves have moved or scaled, with where each
        /// one belongs.</summary>
        private static readonly Dictionary<Transform, Base> Bases = new Dictionary<Transform, Base>();
        /// <summary>
        /// Reused buffer: roots to drop are gathered first because a Dictionary cannot be changed
        /// while it is enumerated.
        /// </summary>
        private static readonly List<Transform> Expired = new List<Transform>();

        private class Base
        {
            public Vector3 Pos, Scale;
            public float Until;
            public bool Moving;
        }

        /// <summary>
        /// Reads the private m_visual field of any Character.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, GameObject> VisualOf =
            AccessTools.FieldRefAccess<Character, GameObject>("m_visual");
        /// <summary>
        /// Compared with a state's tagHash to tell attack-tagged states.
        /// </summary>
        private static readonly int AttackTag = ZSyncAnimation.GetHash("attack");

        /// <summary>How long a released visual root is still watched.</summary>
        public const float GuardSeconds = 5f;

        /// <summary>Whether the player's visual root is away from where it was
        /// recorded. Only a tracked root that no move is holding counts.</summary>
        private static bool VisualOff(Player pl, out Transform v, out string what)
        {
            what = null;
            var vg = pl != null ? VisualOf(pl) : null;
            v = vg != null ? vg.transform : null;
            // A root still held by a move is never off, so only released roots within their watch
            // window are judged.
            return v != null && Bases.TryGetValue(v, out var b) && !b.Moving && Off(v, b, out what);
        }

        private static void PutBack(Transform v)
        {
            // Puts back position and scale only; rotation is handled by a hard Reset.
            if (v != null && Bases.TryGetValue(v, out var b))
            {
                v.localPosition = b.Pos;
                v.localScale = b.Scale;
            }
        }

        /// <summary>Only a transform something we did has put somewhere else is watched,
        /// so every other root is left alone.</summary>
        private static void CheckVisuals()
        {
            if (Bases.Count == 0)
                return;
            Expired.Clear();
            foreach (var kv in Bases)
            {
                var v = kv.Key;
                var b = kv.Value;
                // A destroyed transform compares equal to null and is dropped, as is a released
                // root past Until.
                if (v == null || (!b.Moving && Time.time > b.Until))
                    Expired.Add(v);
                else if (!b.Moving && Off(v, b, out var what))
                {
                    // A released root drifting from its base is put back on every pass until its
                    // window ends.
                    v.localPosition = b.Pos;
                    v.localScale = b.Scale;
                    Correct("visual", v.root.name + ": visual root " + what + " after a move");
                }
            }
            foreach (var v in Expired)
                Bases.Remove(v);
        }

        private static bool Off(Transform v, Base b, out string what)
        {
            what = null;
            float dp = (v.localPosition - b.Pos).magnitude;
            float ds = (v.localScale - b.Scale).magnitude;
            // Position is checked first with a 2 mm tolerance; scale is reported only when
            // position is within it, e.g. a 0.005 m shift reads "moved 0.005 m".
            if (dp > 0.002f)
                what = string.Format("moved {0:0.000} m", dp);
            else if (ds > 0.002f)
                what = string.Format("scaled {0}", v.localScale);
            return what != null;
        }

        private static void Correct(string kind, string detail)
        {
            // Counters and LastCorrection update on every call; only logging is limited.
            Corrections++;
            LastCorrection = kind + ": " + detail;
            _lastCorrectionAt = Time.time;

            // One line a minute per kind.
            if (!LoggedAt.TryGetValue(kind, out var t) || Time.time - t > 60f)
            {
                // The first warning of a kind logs at once; later ones log only after more than 60
                // s since the last logged one.
                LoggedAt[kind] = Time.time;
                Plugin.Log.LogWarning("PoseGuard: put back " + LastCorrection);
            }
        }
    }
}
