/*
 * Replaces the per-frame MonsterAI update for characters that CampGuard maps to a guard, but only
 * on the peer that owns the guard's network view. Each frame the prefix first loads the post once
 * (InitPost) and re-applies turning settings (Steady). Then Run keeps or drops the current target,
 * scans for a new one, and either fights, holds briefly, or heads home. At the post, a seeded
 * patrol cycles through standing, walking out to a few nearby stop points, glancing around and
 * walking back. Per-guard state lives on the CampGuard object and its PatrolState; the only
 * statics are an error throttle and two lazily built layer masks.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.World.Builds;

namespace ValheimMMO.World
{
    [HarmonyPatch]
    public static class GuardAI
    {
        /// <summary>
        /// Combat is set on every frame a target is held, Holding for ReturnDelay seconds after the
        /// last such frame, Returning while walking to the post, and Idle at the post, where
        /// patrolling happens.
        /// </summary>
        public enum State { Idle, Combat, Holding, Returning }
        /// <summary>
        /// The accessors and delegates below bind non-public BaseAI members by name once, at type
        /// initialisation, so the per-frame code calls them without further reflection lookups.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Character> AiCharacter =
            AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo"));
        private static readonly Action<BaseAI, Vector3> LookAt =
            AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(
                AccessTools.Method(typeof(BaseAI), "LookAt"));
        private static readonly Action<BaseAI, bool> SetAlerted =
            AccessTools.MethodDelegate<Action<BaseAI, bool>>(
                AccessTools.Method(typeof(BaseAI), "SetAlerted"));
        private static readonly Action<BaseAI, ZDOID> SetTargetInfo =
            AccessTools.MethodDelegate<Action<BaseAI, ZDOID>>(
                AccessTools.Method(typeof(BaseAI), "SetTargetInfo"));
        /// <summary>
        /// Seconds a guard stands still after its last combat frame before starting for home.
        /// </summary>
        public const float ReturnDelay = 3f;
        /// <summary>
        /// Interval between Keep checks on a held target; a death is still noticed every frame.
        /// </summary>
        public const float CheckEvery = 0.25f;
        public const float AcquireEvery = 0.5f;
        /// <summary>
        /// A target that is not seen, heard or inside the fence for longer than this is dropped as
        /// "lost".
        /// </summary>
        public const float LostSeconds = 6f;
        /// <summary>
        /// A target is dropped as "unreachable" when the guard makes no measurable progress towards
        /// it for this long.
        /// </summary>
        public const float StuckSeconds = 10f;
        public const float IgnoreSeconds = 8f;
        /// <summary>
        /// Extra metres the guard itself may stray past the leash ring (Edge + 10) before the
        /// target is dropped.
        /// </summary>
        public const float LeashSlack = 0.4f;
        public const float RunHomeBeyond = 8f;
        /// <summary>
        /// AtPost and OffPost form a hysteresis: a guard that is not Idle must get within 0.6 m to
        /// count as home, while an Idle guard only leaves for home beyond 1.2 m, so small drift
        /// does not flip the state.
        /// </summary>
        public const float AtPost = 0.6f;
        public const float OffPost = 1.2f;
        /// <summary>
        /// Melee and ranged slack widen the distance at which InReach is cleared, so a target
        /// hovering at the edge of reach does not toggle approach and attack every frame.
        /// </summary>
        public const float MeleeSlack = 0.8f;
        /// <summary>
        /// Ranged weapons close to 90% of their AI attack range before counting as in reach.
        /// </summary>
        public const float RangedShare = 0.9f;
        public const float RangedSlack = 3f;
        /// <summary>
        /// Applied to the AI's m_moveMinAngle; also used as the 30-degree step of the fallback
        /// patrol sweep.
        /// </summary>
        public const float TurnFirstAngle = 30f;
        /// <summary>
        /// Lower bound for the walk and run turn speeds set in Steady; values above it are left
        /// alone.
        /// </summary>
        public const float TurnSpeed = 360f;
        /// <summary>
        /// A ranged guard that has not seen its target for this long gives up InReach and moves.
        /// </summary>
        public const float BlindSeconds = 1.5f;
        /// <summary>
        /// Shared by all guards, so at most one warning is logged per 30 seconds however many
        /// guards throw.
        /// </summary>
        private static float _nextError;
        /// <summary>
        /// Zero means the mask has not been built yet; it is filled on first use in Sees.
        /// </summary>
        private static int _viewBlock;

        /// <summary>
        /// Returning true lets the original UpdateAI run; returning false with __result set to true
        /// skips it. High priority puts this ahead of normal-priority prefixes.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool MonsterAI_UpdateAI(MonsterAI __instance, float dt, ref bool __result)
        {
            // Cheap exit for every monster while no guards exist.
            if (CampGuard.Count == 0)
                return true;
            var g = CampGuard.Of(AiCharacter(__instance));
            // The guard's stored AI must be this very instance, so another AI on the same
            // character is left to the game.
            if (g == null || g.Body == null || g.Body.IsDead() || g.Ai != __instance)
                return true;
            var nv = g.Net;
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || !g.Place())
                return true;           // another peer drives this one
            // The post is read once per guard; after that HasPost keeps InitPost from overwriting
            // it.
            if (!g.HasPost) InitPost(g, nv);
            Steady(g);
            g.Body.SetWalk(false);    // returns, approaches and leashes run
            // Run's exceptions are swallowed and the original update is still skipped, so a
            // failing guard stands rather than falling back to game behaviour.
            try { Run(g, dt); }
            catch (Exception e)
            {
                if (Time.time > _nextError)
                {
                    // Example: a throw at time 100 logs and silences further warnings until 130.
                    _nextError = Time.time + 30f;
                    Plugin.Log.LogWarning("Camp guard AI: " + e);
                }
            }
            __result = true;
            return false;
        }

        private static void InitPost(CampGuard g, ZNetView nv)
        {
            // The post comes from the ZDO patrol point; when none is stored, the guard's current
            // position becomes its post.
            g.Post = nv.GetZDO().GetVec3(ZDOVars.s_patrolPoint, g.transform.position);
            g.Facing = Outward(g.Center, g.Post);
            g.HasPost = true;
        }

        private static void Steady(CampGuard g)
        {
            var ai = g.Ai;
            // Written only when different, so the per-frame call is normally just a comparison.
            if (ai.m_smoothMovement || ai.m_moveMinAngle != TurnFirstAngle)
            {
                ai.m_smoothMovement = false;   // no flight on small turns
                ai.m_moveMinAngle = TurnFirstAngle;
            }
            var h = g.Body;
            // Only raises turn speeds; a character that already turns faster keeps its own value.
            if (h.m_turnSpeed < TurnSpeed) h.m_turnSpeed = TurnSpeed;
            if (h.m_runTurnSpeed < TurnSpeed) h.m_runTurnSpeed = TurnSpeed;
        }

        /// <summary>Watch direction: centre towards the post, flat. A post
        /// dead at the centre falls back to +z.</summary>
        public static Vector3 Outward(Vector3 centre, Vector3 post)
        {
            // Example: centre (0,0,0), post (3,5,4) gives d = (3,0,4) and the result (0.6,0,0.8).
            // The 0.01 squared threshold means a post within 0.1 m of the centre falls back to
            // forward.
            var d = post - centre; d.y = 0f;
            return d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward;
        }

        // ---------------------------------------------------------------- state

        private static void Run(CampGuard g, float dt)
        {
            float now = Time.time;
            var ai = g.Ai;

            var cur = CampGuard.AiTarget(ai);
            // A destroyed Unity object compares equal to null while its reference is still set;
            // this clears such a stale target from the AI.
            if ((object)cur != null && cur == null) { CampGuard.AiTarget(ai) = null; cur = null; }
            // A reference comparison catches any target change made outside this code since the
            // last frame, including one to a destroyed object.
            if ((object)cur != (object)g.Current)
            {
                if (cur == null && (object)g.Current != null && g.Current == null) g.DropReason = "gone";
                OnNewTarget(g, cur, now);
            }
            if (cur != null)
            {
                // The dead check runs every frame; Keep runs only once NextCheck has passed, and
                // it sets DropReason whenever it returns false.
                if (cur.IsDead() || (now >= g.NextCheck && !Keep(g, cur, now)))
                {
                    if (cur.IsDead()) g.DropReason = "dead";
                    else if (g.DropReason == "leash" || g.DropReason == "unreachable" || g.DropReason == "lost")
                    {
                        g.Ignore = cur; g.IgnoreUntil = now + IgnoreSeconds;
                        g.Leashes++;
                    }
                    CampGuard.AiTarget(ai) = null; cur = null;
                    OnNewTarget(g, null, now);
                }
            }

            // Scans at most every AcquireEvery seconds while no target is held, even when a scan
            // finds nothing.
            if (cur == null && now >= g.NextAcquire)
            {
                g.NextAcquire = now + AcquireEvery;
                cur = Nearest(g);
                if (cur != null) { CampGuard.AiTarget(ai) = cur; OnNewTarget(g, cur, now); }
            }

            if (cur != null)
            {
                g.State = State.Combat;
                // Stamping LastCombat every combat frame makes the Holding pause count from the
                // moment the target was lost. Example: dropped at 10.0, the guard holds until
                // 13.0.
                g.LastCombat = now;
                Fight(g, cur, dt, now);
                return;
            }
            if (now - g.LastCombat < ReturnDelay)
            {
                g.State = State.Holding;
                ai.StopMoving();   // last known spot holds, never sprint home
                return;
            }
            Home(g, dt, now);
        }

        private static void OnNewTarget(CampGuard g, Character t, float now)
        {
            // Resets all per-target tracking. NextCheck = 0 makes Keep run on the next frame, and
            // BestDistance = MaxValue makes that first check count as progress.
            g.Current = t;
            g.NextCheck = 0f;
            g.InReach = false;
            g.CanSee = true;
            g.SeenAt = now;
            g.LastSensed = now;
            g.ProgressAt = now;
            g.BestDistance = float.MaxValue;
            // Also called with null, which clears the AI's target info with ZDOID.None; DropReason
            // is cleared only for a real target, so after a drop it still says why.
            SetTargetInfo(g.Ai, t != null ? t.GetZDOID() : ZDOID.None);
            if (t != null)
            {
                g.DropReason = null;
                g.Engagements++;
                if (!g.Ai.IsAlerted()) SetAlerted(g.Ai, true);
            }
        }

        /// <summary>
        /// Checks run in order and the first failure names the drop reason. A passing call also
        /// refreshes sight, sensing and progress timestamps used by Fight and later checks.
        /// </summary>
        private static bool Keep(CampGuard g, Character t, float now)
        {
            g.NextCheck = now + CheckEvery;
            var me = g.transform.position;
            var tpos = t.transform.position;

            if (g.Ignore == t && now < g.IgnoreUntil)
            { g.DropReason = "ignored"; return false; }

            // Example: Edge 20 gives a leash ring of 30 m; the target is dropped beyond 30 m from
            // the centre, or when the guard is beyond 30.4 m.
            float edge = g.Edge + 10f;
            if (Utils.DistanceXZ(tpos, g.Center) > edge || Utils.DistanceXZ(me, g.Center) > edge + LeashSlack)
            { g.DropReason = "leash"; return false; }
            if (!BaseAI.IsEnemy(g.Body, t))
            { g.DropReason = "left the watch"; return false; }

            // Inside the fence means within Edge itself, not the wider leash ring.
            bool inside = Utils.DistanceXZ(tpos, g.Center) < g.Edge;
            float dist = Vector3.Distance(tpos, me);
            // Within 3 m the target counts as seen without any raycast.
            g.CanSee = dist < 3f || Sees(g, t, dist);
            if (g.CanSee) g.SeenAt = now;

            // Inside the fence a prowler stays tracked even unseen and
            // unheard; outside, hearing alone still counts.
            if (g.CanSee || inside || g.Ai.CanHearTarget(t)) g.LastSensed = now;
            if (now - g.LastSensed > LostSeconds) { g.DropReason = "lost"; return false; }

            // Progress is an improvement of more than 0.5 m on the best distance, or simply being
            // in reach. Example: best 12, distance 11.4 counts; 11.6 does not.
            if (g.InReach || dist < g.BestDistance - 0.5f)
            {
                g.BestDistance = Mathf.Min(g.BestDistance, dist);
                g.ProgressAt = now;
            }
            if (now - g.ProgressAt > StuckSeconds)
            { g.DropReason = "unreachable"; return false; }

            // Players are told they are targeted each check, with whether the guard can currently
            // see them.
            if (t is Player pl) pl.OnTargeted(g.CanSee, true);
            return true;
        }

        /// <summary>Ray to the eyes, then the centre, then the top, so
        /// half-concealed prowlers are still read.</summary>
        private static bool Sees(CampGuard g, Character t, float dist)
        {
            // Out of view range fails before any raycast is spent.
            if (dist > g.Ai.m_viewRange) return false;
            if (_viewBlock == 0)
                _viewBlock = LayerMask.GetMask("Default", "static_solid", "Default_small",
                                               "piece", "terrain", "viewblock", "vehicle");
            // A guard body without an eye transform looks from 1.6 m above its position.
            var eye = g.Body.m_eye != null ? g.Body.m_eye.position : g.transform.position + Vector3.up * 1.6f;
            // The first ray aims at the target's eye, or its top point when it has none; any clear
            // ray is enough.
            return Clear(eye, t.m_eye != null ? t.m_eye.position : t.GetTopPoint())
                || Clear(eye, t.GetCenterPoint())
                || Clear(eye, t.GetTopPoint());
        }
        private static bool Clear(Vector3 from, Vector3 to)
        {
            var d = to - from;
            // Visibility is blocked by any collider on the view mask between the two points.
            return !Physics.Raycast(from, d.normalized, d.magnitude, _viewBlock);
        }

        /// <summary>
        /// Picks the closest hostile, awake character within Edge + 5 m of the camp centre. Range
        /// is measured flat from the centre, but closeness is measured in 3D from the guard.
        /// </summary>
        private static Character Nearest(CampGuard g)
        {
            Character best = null;
            float bestDist = float.MaxValue;
            var me = g.transform.position;
            float range = g.Edge + 5f;
            foreach (var t in Character.GetAllCharacters())
            {
                // Cheap filters run first; the hostility test runs only for characters that would
                // beat the current best.
                if (t == null || t == g.Body || t.IsDead() || t.m_aiSkipTarget) continue;
                if (g.Ignore == t && Time.time < g.IgnoreUntil) continue;
                // Characters reserved by another guard are skipped, so guards are spread over
                // intruders.
                if (GuardServer.TestReservedForOther(t, g)) continue;
                if (Utils.DistanceXZ(t.transform.position, g.Center) > range) continue;
                float d = Vector3.Distance(t.transform.position, me);
                // A tie in distance keeps the earlier character.
                if (d >= bestDist || !BaseAI.IsEnemy(g.Body, t)) continue;
                var ai = t.GetBaseAI();
                if (ai != null && ai.IsSleeping()) continue;
                best = t; bestDist = d;
            }
            return best;
        }

        // ---------------------------------------------------------------- fight

        private static void Fight(CampGuard g, Character t, float dt, float now)
        {
            var h = g.Body; var ai = g.Ai;
            // Re-arming is tried at most once a second.
            if (now >= g.NextArm) { g.NextArm = now + 1f; Armed(h); }
            var w = h.GetCurrentWeapon();
            // Without a weapon a 2 m reach is assumed; any weapon whose AI attack range exceeds 6
            // m is treated as ranged.
            float reach = w != null ? w.m_shared.m_aiAttackRange : 2f;
            bool ranged = reach > 6f;

            var tpos = t.transform.position; var mypos = g.transform.position;
            // Distance to the target's surface, not its centre.
            float dist = Vector3.Distance(tpos, mypos) - t.GetRadius();
            float needed = ranged ? reach * RangedShare : reach;
            bool fix = ranged && !g.CanSee && now - g.SeenAt > BlindSeconds;
            // Example: melee reach 2 enters reach at 2 m or less and leaves beyond 2.8 m. Ranged
            // reach 20 enters at 18 m, only while the target is seen, and leaves beyond 21 m or
            // after BlindSeconds unseen.
            if (g.InReach)
            {
                if (dist > needed + (ranged ? RangedSlack : MeleeSlack) || fix) g.InReach = false;
            }
            else if (dist <= needed) { if (g.CanSee || !ranged) { g.InReach = true; g.Reaches++; } }

            if (!g.InReach)
            {
                // One step can overshoot and nothing turns right at the wall:
                // stop the step rather than drift past and come back.
                float wall = g.Edge + 10f;
                // Stops only when the guard is within 0.3 m of the wall ring and the target is
                // farther out than the guard; approaches towards the centre still go ahead.
                if (Utils.DistanceXZ(mypos, g.Center) > wall - 0.3f && Utils.DistanceXZ(tpos, g.Center) > Utils.DistanceXZ(mypos, g.Center))
                { ai.StopMoving(); return; }
                Go(g, tpos, dt, true);
                return;
            }

            // Once in reach the guard plants, faces the target's top point and attacks only when
            // every gate passes. Swings counts only attacks that actually start.
            ai.StopMoving();
            LookAt(ai, t.GetTopPoint());
            if (w == null || h.InAttack()) return;
            if (now - w.m_lastAttackTime > w.m_shared.m_aiAttackInterval
                && h.GetTimeSinceLastAttack() >= ai.m_minAttackInterval
                && ai.CanUseAttack(w)
                && ai.IsLookingAt(tpos, w.m_shared.m_aiAttackMaxAngle, w.m_shared.m_aiInvertAngleCheck)
                && h.StartAttack(t, false))
                g.Swings++;
        }

        /// <summary>Any weapon beats barehanded; a weapon in the right hand
        /// or a bow in the left counts as armed.</summary>
        private static void Armed(Humanoid h)
        {
            // Equipment is not swapped mid-swing.
            if (h.InAttack()) return;
            var r = h.RightItem; var l = h.LeftItem;
            if ((r != null && r.IsWeapon()) || (l != null && l.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)) return;
            foreach (var it in h.GetInventory().GetAllItems())
                if (it.IsWeapon() && !it.m_equipped) { h.EquipItem(it, false); return; }
        }

        // ----------------------------------------------------------------- move

        /// <summary>One MoveTo step. Speed is the caller's.</summary>
        private static bool Go(CampGuard g, Vector3 point, float dt, bool run)
        {
            // Walk or run is set per call because Home and Patrol walk while Fight and long
            // returns run.
            g.Body.SetWalk(!run);
            if (MoveTo(g.Ai, dt, point, 0f, run))
            {
                var d = point - g.transform.position; d.y = 0f;
                // Arrival tolerance is flat: 1 m when running, 0.5 m when walking. Only an arrival
                // returns true.
                if (d.magnitude <= (run ? 1f : 0.5f)) return true;   // arrived
                // Never step through the camp's own walls: GetPath routes
                // around them, the direct step behind it would not.
                if (CampSolids.Blocks(g.Camp, g.transform.position, point, 0.1f)) return false;
                // Adds a direct nudge towards the point on top of the pathed MoveTo step.
                g.Ai.MoveTowards(d, run);
            }
            return false;
        }

        /// <summary>Far off runs the stretch; close up walks the last few
        /// paces. A patrol walk under way carries on first; at the post the
        /// guard patrols or faces its watch bearing.</summary>
        private static void Home(CampGuard g, float dt, float now)
        {
            var ai = g.Ai;
            float dist = Utils.DistanceXZ(g.transform.position, g.Post);
            // A patrol outing already under way while Idle is finished before any distance check,
            // so walking out to a stop point does not count as being off post.
            bool away = g.State == State.Idle && g.Pat != null && g.Pat.Phase != PatrolPhase.Stand;
            if (away && Patrol(g, dt, now)) { g.HomeProgressAt = now; return; }
            // Idle guards use the looser OffPost bound, others the tighter AtPost bound; see the
            // constants for the hysteresis.
            if (!(g.State == State.Idle ? dist <= OffPost : dist <= AtPost))
            {
                // On entering Returning, the starting distance and time become the baseline for
                // HomeBest.
                if (g.State != State.Returning)
                {
                    g.State = State.Returning;
                    g.HomeBest = dist;
                    g.HomeProgressAt = now;
                    if (ai.IsAlerted()) SetAlerted(ai, false);
                }
                if (dist < g.HomeBest - 0.5f) { g.HomeBest = dist; g.HomeProgressAt = now; }
                // Example: 12 m from the post the guard runs; at 8 m or less it walks the rest.
                Go(g, g.Post, dt, dist > RunHomeBeyond);
                return;
            }
            // Arriving at the post restarts the patrol with a fresh standing period.
            if (g.State != State.Idle)
            {
                g.State = State.Idle;
                g.BackAt = now;
                PatrolReset(g, now);
                if (ai.IsAlerted()) SetAlerted(ai, false);
            }
            g.HomeProgressAt = now;
            if (Patrol(g, dt, now)) return;
            ai.StopMoving();
            var fwd = g.transform.forward; fwd.y = 0f;
            // Turns to the watch bearing only when more than 2 degrees off, avoiding endless small
            // corrections.
            if (Vector3.Angle(fwd, g.Facing) > 2f) ai.LookTowards(g.Facing);
        }

        private static void PatrolReset(CampGuard g, float now)
        {
            // The PatrolState and its seeded Random are created once per guard. Later resets keep
            // the same random sequence going and reuse the stop points already found.
            var p = g.Pat ?? (g.Pat = new PatrolState { Rng = new System.Random(PatrolSeed(g)) });
            p.Phase = PatrolPhase.Stand;
            p.PhaseEnd = now + StandFor(p);
        }

        public const float PatrolMin = 2.5f;
        public const float PatrolMax = 4f;
        public const float PatrolStandMin = 8f;
        public const float PatrolStandMax = 20f;
        public const float PatrolLookMin = 4f;
        public const float PatrolLookMax = 10f;
        public const float PatrolWalkLimit = 14f;
        public const float GateClear = 1.5f;
        public const float PatrolRetry = 90f;
        private static int _patrolBlock;

        /// <summary>
        /// Per-guard patrol progress: the current phase and its end time, up to three stop points,
        /// the chosen index, and the glance schedule for the Look phase.
        /// </summary>
        public sealed class PatrolState
        {
            public System.Random Rng;
            public PatrolPhase Phase;
            public float PhaseEnd;
            public float NextCompute;
            public float WalkEnd;
            public float LookStep;
            public bool Computed;
            public int Index;
            public int Look;
            public int Looks;
            public Vector3 Heading;
            /// <summary>Round trips completed this watch; diagnostics.</summary>
            public int Trips;
            public readonly List<Vector3> Points = new List<Vector3>();
        }

        /// <summary>
        /// Phases cycle Stand, Out, Look, Back, then Stand again; timeouts can jump Out straight to
        /// Back and Back straight to Stand.
        /// </summary>
        public enum PatrolPhase { Stand, Out, Look, Back }

        /// <summary>Drives the current phase; false while holding the post.</summary>
        private static bool Patrol(CampGuard g, float dt, float now)
        {
            var p = g.Pat;
            if (p == null) { PatrolReset(g, now); p = g.Pat; }
            var ai = g.Ai;
            switch (p.Phase)
            {
                case PatrolPhase.Stand:
                {
                    // While standing, false tells Home to hold the post and face the watch.
                    if (now < p.PhaseEnd) return false;
                    // Points are computed only when none remain and the retry time has passed;
                    // otherwise the guard stands another full period.
                    if (p.Points.Count == 0 && now >= p.NextCompute) ComputePatrol(g, p, now);
                    if (p.Points.Count == 0) { p.PhaseEnd = now + StandFor(p); return false; }
                    // Moves ahead by 1 to Count places around the list. Example: three points and
                    // Index 0 give 1, 2 or 0, so the same point can repeat.
                    p.Index = (p.Index + 1 + p.Rng.Next(p.Points.Count)) % p.Points.Count;
                    // A point found blocked is dropped for good, with a 2-second retry. Once all
                    // are dropped, recomputation waits for NextCompute.
                    if (!PointFree(p.Points[p.Index])) { p.Points.RemoveAt(p.Index); p.PhaseEnd = now + 2f; return false; }
                    p.Phase = PatrolPhase.Out;
                    p.WalkEnd = now + PatrolWalkLimit;
                    return true;
                }
                case PatrolPhase.Out:
                {
                    if (Go(g, p.Points[p.Index], dt, false)) { BeginLook(g, p, now); return true; }
                    // An outing that has not arrived within PatrolWalkLimit seconds turns back
                    // with a fresh limit.
                    if (now > p.WalkEnd) { p.Phase = PatrolPhase.Back; p.WalkEnd = now + PatrolWalkLimit; }
                    return true;
                }
                case PatrolPhase.Look:
                {
                    ai.StopMoving();
                    if (now >= p.PhaseEnd)
                    {
                        p.Phase = PatrolPhase.Back;
                        p.WalkEnd = now + PatrolWalkLimit;
                        return true;
                    }
                    if (now >= p.LookStep)
                    {
                        // The last glance settles on the watch facing, so the
                        // member walks back into place with head and body
                        // agreeing - otherwise the first steps drift sideways.
                        p.Look++;
                        // Splits the remaining look time evenly over the remaining glances.
                        // Example: 6 s left, 3 glances, Look now 1 gives a 2-second gap; Look 2
                        // then divides what is left by 2.
                        p.LookStep = now + (p.PhaseEnd - now) / Mathf.Max(1, p.Looks - p.Look + 1);
                        p.Heading = p.Look >= p.Looks ? g.Facing : LookHeading(g, p);
                    }
                    ai.LookTowards(p.Heading);
                    return true;
                }
                default: // Back
                {
                    // Reaching the post counts either by Go's arrival or by being within AtPost,
                    // whichever comes first.
                    if (Go(g, g.Post, dt, false) || Utils.DistanceXZ(g.transform.position, g.Post) <= AtPost)
                    {
                        p.Phase = PatrolPhase.Stand;
                        p.PhaseEnd = now + StandFor(p);
                        p.Trips++;
                        return false;
                    }
                    // On timeout, PhaseEnd is left in the past, so the next Stand call can start a
                    // new outing at once.
                    if (now > p.WalkEnd) p.Phase = PatrolPhase.Stand;  // blocked; try again
                    return true;
                }
            }
        }

        /// <summary>Interruptible, so a member turns back at once the moment
        /// trouble reaches the fence: uniform 8-20s.</summary>
        private static float StandFor(PatrolState p)
        {
            // Example: NextDouble 0.5 gives 8 + 0.5 * 12 = 14 seconds.
            return PatrolStandMin + (float)p.Rng.NextDouble() * (PatrolStandMax - PatrolStandMin);
        }

        private static void BeginLook(CampGuard g, PatrolState p, float now)
        {
            p.Phase = PatrolPhase.Look;
            // The look phase lasts 4 to 10 seconds, with 2 or 3 glances spread evenly across it.
            p.PhaseEnd = now + PatrolLookMin + (float)p.Rng.NextDouble() * (PatrolLookMax - PatrolLookMin);
            p.Looks = 2 + p.Rng.Next(2);
            p.Look = 0;
            p.LookStep = now + (p.PhaseEnd - now) / p.Looks;
            p.Heading = LookHeading(g, p);
        }

        /// <summary>Mostly the watch arc; occasionally a glance back over
        /// either shoulder, which is what real watchmen do.</summary>
        private static Vector3 LookHeading(CampGuard g, PatrolState p)
        {
            // With probability 0.65 the yaw is within plus or minus 50 degrees of the watch
            // facing; otherwise it is 60 to 120 degrees to a random side.
            float yaw = p.Rng.NextDouble() < 0.65
                ? (float)(p.Rng.NextDouble() * 100.0 - 50.0)
                : (float)(p.Rng.NextDouble() * 60.0 + 60.0) * (p.Rng.Next(2) == 0 ? 1f : -1f);
            return Quaternion.Euler(0f, yaw, 0f) * g.Facing;
        }

        /// <summary>Deterministic per watch stop: quitting and rejoining
        /// changes nothing, and no two stops share a rhythm.</summary>
        private static int PatrolSeed(CampGuard g)
        {
            // Post coordinates rounded to 0.1 m and the facing angle are hashed with XOR, so the
            // same post and facing always give the same seed.
            return Mathf.RoundToInt(g.Post.x * 10f) * 73856093
                ^ Mathf.RoundToInt(g.Post.z * 10f) * 19349663
                ^ Mathf.RoundToInt(Mathf.Atan2(g.Facing.x, g.Facing.z) * 573f) * 83492791;
        }

        private static bool PointFree(Vector3 at)
        {
            if (_patrolBlock == 0)
                _patrolBlock = LayerMask.GetMask("Default", "static_solid", "piece", "vehicle");
            // Body-height sampling: a ground probe lifts over kerbs and fence
            // feet and reads exactly the blocker it should have refused.
            return !Physics.CheckSphere(at + Vector3.up * 1f, 0.5f, _patrolBlock);
        }

        private static void ComputePatrol(CampGuard g, PatrolState p, float now)
        {
            // NextCompute is set before any early return, so a failed computation waits
            // PatrolRetry seconds before the next try.
            p.Computed = true;
            p.NextCompute = now + PatrolRetry;
            p.Points.Clear();
            if (Pathfinding.instance == null || ZoneSystem.instance == null) return;
            var plan = CampBuilder.Plan(g.Camp);
            var gates = plan?.palisade?.gates;
            // The wall ring comes from the palisade radius when the camp plan has one, and from
            // Edge otherwise.
            float edge = plan?.palisade != null ? plan.palisade.radius : g.Edge;
            var post = g.Post;
            // Candidate heights are compared against the post snapped to the ground.
            if (ZoneSystem.instance.GetGroundHeight(post, out float baseY)) post.y = baseY;
            var fwd = g.Facing; fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Outward(g.Center, post);
            fwd.Normalize();
            // Right is the flat perpendicular of the facing. Example: fwd (0,0,1) gives right
            // (1,0,0).
            var right = new Vector3(fwd.z, 0f, -fwd.x);
            var roster = new List<Vector3>();
            int side = p.Rng.Next(2) == 0 ? 1 : -1;
            float[] steps = { 0f, PatrolStandMax, 40f, 60f };
            foreach (float step in steps)
                for (int s = 0; s < 2; s++)
                {
                    float sign = s == 0 ? side : -side;
                    float b = step * Mathf.Deg2Rad;
                    // Each roster direction points sideways, tilted backward away from the facing
                    // by the step angle. Example: step 60 gives 0.5 sideways and 0.866 behind. The
                    // two flanks alternate, starting on a random side.
                    roster.Add(right * (sign * Mathf.Cos(b)) - fwd * Mathf.Sin(b));
                }
            var trials = new List<Vector3>();
            foreach (var dir in roster)
            {
                // At most three points are kept; two are enough to skip the sweep.
                if (p.Points.Count >= 3) break;
                TryPatrolPoint(g, p, post, dir, plan, gates, edge, trials);
            }
            if (p.Points.Count >= 2) return;
            // Roster exhausted (a boxed-in camp): sweep every thirty degrees.
            float offset = (float)p.Rng.NextDouble() * TurnFirstAngle;
            // The sweep tries twelve directions 30 degrees apart around the full circle, rotated
            // by a random offset.
            for (int i = 0; i < 12 && p.Points.Count < 3; i++)
            {
                var dir = Quaternion.Euler(0f, offset + i * TurnFirstAngle, 0f) * Vector3.forward;
                // A dot product above 0.2 means the direction leads out along the watch facing.
                if (Vector3.Dot(dir, fwd) > 0.2f) continue; // never out along the watch facing
                TryPatrolPoint(g, p, post, dir, plan, gates, edge, trials);
            }
        }

        /// <summary>Walks outward until a stop qualifies: never beyond the
        /// wall ring, in the gate gaps, the street band, on water or an
        /// impassable step, wholly on foot (its own path cost is a small
        /// multiple of the straight line), and nothing stands under a body.</summary>
        private static bool TryPatrolPoint(CampGuard g, PatrolState p, Vector3 post, Vector3 dir,
                                           TownPlan plan, List<float> gates, float edge, List<Vector3> path)
        {
            // Starts at PatrolMin plus up to 0.75 m and steps outward by 0.75 m while within
            // PatrolMax. Example: a start of 2.8 tries 2.8 and 3.55, then stops at 4.3. Only the
            // first qualifying distance along a direction is kept.
            for (float d = PatrolMin + (float)p.Rng.NextDouble() * 1.5f * 0.5f; d <= PatrolMax + 0.01f; d += 0.75f)
            {
                var pt = post + dir * d;
                // Stop points stay at least OffPost inside the wall ring.
                if (Utils.DistanceXZ(pt, g.Center) > edge - OffPost) continue;
                if (Gated(g.Center, pt, gates, edge)) continue;
                if (OnStreet(g.Center, pt, plan)) continue;
                bool clash = false;
                foreach (var q in p.Points)
                    if (Utils.DistanceXZ(q, pt) < 1.8f) { clash = true; break; }
                if (clash) continue;
                if (!ZoneSystem.instance.GetGroundHeight(pt, out float gy)) continue;
                // The ground must be within 0.8 m of the post's height and 0.3 m above the water
                // level.
                if (Mathf.Abs(gy - post.y) > 0.8f) continue;
                if (gy < ZoneSystem.instance.m_waterLevel + 0.3f) continue;
                pt.y = gy;
                if (!PointFree(pt)) continue;
                // The path list is a buffer shared by every trial and cleared before each query.
                path.Clear();
                if (!Pathfinding.instance.GetPath(post, pt, path, Pathfinding.AgentType.Humanoid, true, true, false)
                    || path.Count < 2) continue;
                float total = 0f;
                for (int i = 1; i < path.Count; i++) total += Utils.DistanceXZ(path[i - 1], path[i]);
                // Rejects detours. Example: a 3 m straight line allows at most 5.5 m of path.
                if (total > Utils.DistanceXZ(post, pt) * 1.5f + 1f) continue;
                p.Points.Add(pt);
                return true;
            }
            return false;
        }

        /// <summary>Top-down street band: stop points never sit on the
        /// roads.</summary>
        private static bool OnStreet(Vector3 centre, Vector3 pt, TownPlan plan)
        {
            if (plan?.streets == null) return false;
            // Street points are read as offsets from the camp centre, so the candidate is
            // converted to the same frame.
            float x = pt.x - centre.x, z = pt.z - centre.z;
            foreach (var st in plan.streets)
            {
                if (st?.points == null) continue;
                for (int i = 0; i + 1 < st.points.Count; i++)
                {
                    float ax = st.points[i][0], az = st.points[i][1];
                    float dx = st.points[i + 1][0] - ax, dz = st.points[i + 1][1] - az;
                    float len2 = dx * dx + dz * dz;
                    // t is the candidate's projection onto the segment, clamped to its ends; a
                    // zero-length segment measures from its start.
                    float t = len2 < 1e-6f ? 0f : Mathf.Clamp01(((x - ax) * dx + (z - az) * dz) / len2);
                    float ex = x - ax - t * dx, ez = z - az - t * dz;
                    // Example: segment (0,0) to (10,0), width 4, point (5,2.2) gives t = 0.5 and
                    // distance 2.2, below 2.3, so the point is on the street.
                    if (Mathf.Sqrt(ex * ex + ez * ez) < st.width * 0.5f + 0.3f) return true;
                }
            }
            return false;
        }

        /// <summary>A point in line with a gate, or close to its gap, is
        /// off-limits.</summary>
        private static bool Gated(Vector3 centre, Vector3 pt, List<float> gates, float edge)
        {
            if (gates == null) return false;
            var v = pt - centre; v.y = 0f;
            foreach (float g in gates)
            {
                float a = g * Mathf.Deg2Rad;
                // Gate angles are degrees measured from +z towards +x: 0 points along +z, 90 along
                // +x.
                var n = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                if (Vector3.Dot(v, n) < 0f) continue;  // the other side
                // Perpendicular distance from the gate's centre line. Example: gate 90 and offset
                // (5,0,1) gives 1, below GateClear, so the point is gated.
                if (Mathf.Abs(v.x * n.z - v.z * n.x) < GateClear) return true;
                // Also blocks points within PatrolMin of the gate gap on the wall ring.
                if ((v - n * edge).magnitude < PatrolMin) return true;
            }
            return false;
        }

        /// <summary>Degrees off the watch bearing, flat both sides; -1 while
        /// no facing is set.</summary>
        public static float FacingError(CampGuard g)
        {
            var fwd = g.transform.forward; fwd.y = 0f;
            // Returns -1 when no facing is set; otherwise the flat angle in degrees, which
            // Vector3.Angle keeps between 0 and 180.
            return g.Facing.sqrMagnitude > 0.01f ? Vector3.Angle(fwd, g.Facing) : -1f;
        }

    }
}
