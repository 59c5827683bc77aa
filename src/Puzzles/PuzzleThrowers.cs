using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.World;

namespace ValheimMMO.Puzzles
{
    // The throwers' course: Greydwarves lobbing rocks at whoever is on a puzzle's
    // elements. Each thrower is a local, collider-free, silent body beside a planted
    // boulder. It turns yaw-only toward the player and flings a rock that this class
    // flies itself.
    public static class PuzzleThrowers
    {
        private static readonly string[] BoulderPrefabs = { "rock4_forest", "Rock_4", "Rock_3", "rock3_mountain", "Rock_7" };
        private static readonly string[] RockPrefabs = { "Stone", "Pickable_Stone" };
        private static readonly string[] AttackTriggers = { "attack", "attack1", "swing", "attack_rock", "throw" };

        private class Thrower
        {
            public GameObject Body;
            public GameObject Boulder;
            public Animator Anim;
            public string Trigger;
            public Vector3 Base;   // ground spot
            public Vector3 Hand;   // world point the rock leaves from (head height)
            public float NextThrow;
            public float ReleaseAt; // the pre-computed release time, 0 once spent
            public int Throws;
            public int Hits;
        }

        private class Rock
        {
            public GameObject Go;
            public Vector3 Vel;
            public float Dies;
            public bool Spent;
            public Thrower By;
        }

        private static readonly List<Thrower> Set = new List<Thrower>();

        private static Placed _course;
        private static float _startedAt;
        // Since when the player has stood on the ground off every element and outside the start yard.
        private static float _offPlatformSince;
        private static bool _climbed;
        // Self-report of why the reset did or did not fire (see Describe).
        private static bool _lastOnPlatform;
        private static bool _lastAtFoot;
        // Reseeded from Environment.TickCount on each Begin.
        private static System.Random _rng = new System.Random(1);
        public static readonly List<string> Events = new List<string>();
        private const int EventCap = 200;
        private const float StartYard = 9f;

        public static bool Active { get { return _course != null; } }
        public static string CourseId { get { return _course != null ? _course.Def.id : null; } }
        // Test hook: holds the throwers back from starting throws of their own.
        public static bool TestQuiet;

        // === Choreography ===================================================

        public static int CountFor(PuzzleDef d)
        {
            // With the throwers setting absent or switched off, no course gets throwers at all.
            if (PuzzleCatalog.Throwers == null || !PuzzleCatalog.Throwers.Value) return 0;
            // A non-negative count is taken as given but capped at 4, since Spots never picks more
            // than four spots; 0 means none. A negative count falls through to difficulty.
            if (d.throwers >= 0) return Mathf.Min(4, d.throwers);
            // Integer division: difficulty 1 or 2 gives 1 thrower, 3 or 4 gives 2, 5 or 6 gives 3,
            // 7 and up gives 4.
            return Mathf.Clamp(1 + (d.difficulty - 1) / 2, 1, 4);
        }

        // Beginning the course already running only restarts its clock and climb state.
        public static void Begin(Placed p)
        {
            if (p == null || !p.Ok || !PuzzleCatalog.On) return;
            // Same instance only; a different Placed of the same puzzle id tears down and
            // rebuilds.
            if (ReferenceEquals(_course, p))
            {
                _startedAt = Time.time; _climbed = false; _offPlatformSince = 0f;
                Note("begin " + p.Def.id + " again");
                return;
            }
            // The old course is ended before the count is checked, so a course with zero throwers
            // still clears the previous one and leaves Active false.
            End("restart");
            int n = CountFor(p.Def);
            if (n <= 0) return;
            var spots = Spots(p, n);
            _rng = new System.Random(Environment.TickCount);
            _course = p; _startedAt = Time.time; _offPlatformSince = 0f; _climbed = false;
            foreach (var s in spots) Set.Add(Make(s));
            Note(string.Format("begin {0} throwers={1}", p.Def.id, Set.Count));
        }

        private static readonly List<Rock> Rocks = new List<Rock>();

        // The bodies go with the course, because a placed puzzle must leave nothing behind.
        public static void End(string why)
        {
            // Repeated calls with nothing live return here, so they log nothing.
            if (_course == null && Set.Count == 0 && Rocks.Count == 0) return;
            foreach (var t in Set)
            {
                if (t.Body != null) UnityEngine.Object.Destroy(t.Body);
                if (t.Boulder != null) UnityEngine.Object.Destroy(t.Boulder);
            }
            foreach (var k in Rocks) if (k.Go != null) UnityEngine.Object.Destroy(k.Go);
            // Logged before the clear, because the sums read Set.
            if (_course != null) Note(string.Format("end {0}: {1} (throws {2}, hits {3})",
                _course.Def.id, why, Set.Sum(t => t.Throws), Set.Sum(t => t.Hits)));
            Set.Clear();
            Rocks.Clear();
            _course = null;
            _climbed = false;
        }

        private static void Note(string e)
        {
            Events.Add(e);
            // Trimmed in batches: at 201 entries, 101 of the oldest go and 100 remain, so most
            // Notes shift nothing.
            if (Events.Count > EventCap) Events.RemoveRange(0, Events.Count - EventCap + 100);
        }

        // === Placement =======================================================

        private static float GroundAt(float x, float z)
        {
            // -1000 is read as "no answer", and world generation height stands in.
            float g = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)) : -1000f;
            return g > -1000f ? g : WorldGenerator.instance.GetHeight(x, z);
        }

        private static float DistToPath(Placed p, float x, float z)
        {
            // With no elements this stays float.MaxValue, so every point counts as off the path.
            float best = float.MaxValue;
            foreach (var e in p.Elements)
            {
                // Distance from the point to the element's footprint rectangle, 0 inside it:
                // footprint x 0..4, point x 6 gives dx 2.
                float dx = Mathf.Max(e.MinX - x, x - e.MaxX, 0f);
                float dz = Mathf.Max(e.MinZ - z, z - e.MaxZ, 0f);
                best = Mathf.Min(best, Mathf.Sqrt(dx * dx + dz * dz));
            }
            return best;
        }

        // Dry, level, clear ground off the path. Chosen once per puzzle and kept,
        // because a thrower that moves about is a different trial each lap and not debuggable.
        private static readonly Dictionary<string, List<Vector3>> SpotCache = new Dictionary<string, List<Vector3>>();
        private static List<Vector3> Spots(Placed p, int n)
        {
            List<Vector3> cached;
            // Reused only if the cached list holds at least n spots; otherwise the scan runs again
            // and overwrites it.
            if (SpotCache.TryGetValue(p.Def.id, out cached) && cached.Count >= n) return cached.Take(n).ToList();
            var cands = new List<Vector3>();
            int mask = LayerMask.GetMask("static_solid", "piece", "Default");
            // 24 bearings, 15 degrees apart, on rings from 5 m out in 2.5 m steps: Radius 12 gives
            // rings 5 to 20 m, 7 rings, 168 probes.
            for (int deg = 0; deg < 360; deg += 15)
                for (float r = 5f; r <= p.Radius + 8f; r += 2.5f)
                {
                    float x = p.Anchor.x + Mathf.Cos(deg * Mathf.Deg2Rad) * r;
                    float z = p.Anchor.z + Mathf.Sin(deg * Mathf.Deg2Rad) * r;
                    if (DistToPath(p, x, z) < 4.0f) continue;                  // off the path
                    float g = GroundAt(x, z);
                    if (g < 30.8f) continue;                                   // never wade
                    // Each neighbour 2 m away on both axes must lie within 1.1 m of the centre
                    // height.
                    if (Mathf.Abs(GroundAt(x + 2, z) - g) > 1.1f
                        || Mathf.Abs(GroundAt(x - 2, z) - g) > 1.1f
                        || Mathf.Abs(GroundAt(x, z + 2) - g) > 1.1f
                        || Mathf.Abs(GroundAt(x, z - 2) - g) > 1.1f) continue; // not on a slope
                    // Room for a standing body: a capsule from 0.5 to 2.2 m above ground, 1.1 m
                    // wide each way.
                    if (Physics.CheckCapsule(new Vector3(x, g + 0.5f, z), new Vector3(x, g + 2.2f, z), 1.1f, mask)) continue;
                    cands.Add(new Vector3(x, g, z));
                }
            // Spread along the elements: each spot about 9 m from one of them, 10 m from the others, higher ground preferred.
            var sel = new List<Vector3>();
            // Always four slots whatever n is, so the cached list can serve a later, larger count.
            for (int i = 0; i < 4; i++)
            {
                // Targets spread along the element list: with 9 elements the slots aim at elements
                // 1, 3, 5 and 7.
                var stand = p.Elements[Mathf.Clamp(Mathf.RoundToInt((i + 0.5f) / 4f * (p.Elements.Count - 1)), 0, p.Elements.Count - 1)].Stand;
                Vector3 best = Vector3.zero; float bd = float.MaxValue;
                foreach (var c in cands)
                {
                    // A candidate within 10 m of a spot already taken is passed over.
                    if (sel.Any(o => Utils.DistanceXZ(o, c) < 10f)) continue;
                    // Lower is better: 11 m from the element and 2 m above the anchor scores |11 -
                    // 9| - 1 = 1.
                    float d = Mathf.Abs(Utils.DistanceXZ(c, stand) - 9f) - Mathf.Max(0f, c.y - p.Anchor.y) * 0.5f;
                    if (d < bd) { bd = d; best = c; }
                }
                // A slot with no candidate left is skipped, so the list can hold fewer than four.
                if (bd < float.MaxValue) sel.Add(best);
            }
            SpotCache[p.Def.id] = sel;
            return sel.Take(n).ToList();
        }

        private static GameObject First(string[] names, Vector3 pos, Quaternion rot, Action<GameObject> prep = null)
        {
            foreach (var n in names)
            {
                // Names are tried in order; the first that spawns wins, and null means none did.
                var g = LocalPrefab.Spawn(n, pos, rot, prep);
                if (g != null) return g;
            }
            return null;
        }

        private static Thrower Make(Vector3 ground)
        {
            var t = new Thrower { Base = ground };
            // Boulder and body share this yaw.
            float face = (float)_rng.NextDouble() * 360f;
            var b = First(BoulderPrefabs, new Vector3(ground.x, ground.y - 0.6f, ground.z),
                Quaternion.Euler(0f, face, 0f), g => g.transform.localScale = Vector3.one * 0.55f);
            if (b != null)
            {
                b.name = "ValheimMMO_ThrowerRock";
                t.Boulder = b;
                // Plant it: down from above, so a sloped spot sets it to ground contact instead of floating or sinking. A boulder that will not find its ground is
                // not shown at all -- a floater is worse than none.
                RaycastHit hit;
                // The ray starts 6 m up and reaches 6 m below the spot. It must strike the boulder
                // itself, with its top less than 1.6 m above the ground; Base then moves to that
                // top, so the body stands on the boulder.
                if (Physics.Raycast(new Vector3(ground.x, ground.y + 6f, ground.z), Vector3.down, out hit, 12f, -1, QueryTriggerInteraction.Ignore)
                    && hit.collider != null && hit.collider.transform.IsChildOf(b.transform) && hit.point.y - ground.y < 1.6f)
                    t.Base = new Vector3(ground.x, hit.point.y - 0.05f, ground.z);
                else { UnityEngine.Object.Destroy(b); t.Boulder = null; }
            }
            // Colliders go off only after the planting ray, which needs them to find the boulder.
            if (t.Boulder != null)
                // Once planted, the boulder neither blocks nor shoves anything.
                foreach (var c in t.Boulder.GetComponentsInChildren<Collider>()) c.enabled = false;
            GameObject body = LocalPrefab.Spawn("Greydwarf", t.Base, Quaternion.Euler(0f, face, 0f), null);
            if (body == null)
            {
                body = LocalPrefab.Spawn("Greydwarf_Elite", t.Base, Quaternion.Euler(0f, face, 0f));
            }
            if (body != null)
            {
                body.name = "ValheimMMO_Thrower";
                // A prop, not a creature: no colliders, and silent.
                foreach (var col in body.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(col);
                foreach (var src in body.GetComponentsInChildren<AudioSource>(true)) src.enabled = false;
                t.Body = body;
                t.Anim = body.GetComponentInChildren<Animator>();
                if (t.Anim != null)
                {
                    var triggers = new HashSet<string>(
                        t.Anim.parameters.Where(pr => pr.type == AnimatorControllerParameterType.Trigger).Select(pr => pr.name));
                    // The preferred names in list order, then any trigger with "attack" in it.
                    // Null means no animation, and a 0.10 s release.
                    t.Trigger = AttackTriggers.FirstOrDefault(triggers.Contains)
                             ?? triggers.FirstOrDefault(n => n.IndexOf("attack", StringComparison.OrdinalIgnoreCase) >= 0);
                    // Born standing on the ground.
                    foreach (var pr in t.Anim.parameters)
                        if (pr.type == AnimatorControllerParameterType.Bool && pr.name == "onGround")
                            t.Anim.SetBool("onGround", true);
                }
            }
            // Taken from Base after planting, so on a boulder it is 2.1 m above the boulder's top.
            t.Hand = t.Base + Vector3.up * 2.1f;   // head height
            // First throw 3 s plus up to one interval away: with 4.5 s, between 3 and 7.5 s after
            // Make.
            t.NextThrow = Time.time + 3f + (float)_rng.NextDouble() * Interval;
            return t;
        }

        /// <summary>
        /// Never under 1.5 s; 4.5 s when the setting is absent.
        /// </summary>
        private static float Interval { get { return Mathf.Max(1.5f, PuzzleCatalog.ThrowInterval != null ? PuzzleCatalog.ThrowInterval.Value : 4.5f); } }

        // === The loop ========================================================

        public static void Tick()
        {
            if (_course == null && Rocks.Count == 0) return;
            var me = Player.m_localPlayer;
            // Any of these ends the course and clears rocks in flight.
            if (me == null || ZoneSystem.instance == null || !PuzzleCatalog.On
                || PuzzleCatalog.Throwers == null || !PuzzleCatalog.Throwers.Value
                || me.IsDead() || DeathSystem.IsSpirit(me)) { End("gone"); return; }

            // Leaving the course's surroundings, or standing on the ground off it for
            // more than 1.2 s, ends it.
            if (_course != null)
            {
                var at = me.transform.position;
                if (!_course.Near(at, 10f)) { End("left"); return; }
                // Standing on any element other than the start counts as having climbed;
                // the 9 m yard around the start only counts before that.
                bool onPath = false;
                // No break: every element is checked, so standing where one overlaps another still
                // marks the climb.
                foreach (var e in _course.Elements)
                    if (e.Holds(at, 0.3f))
                    {
                        onPath = true;
                        if (!ReferenceEquals(e, _course.Start)) _climbed = true;
                    }
                bool atFoot = !_climbed && Utils.DistanceXZ(at, _course.Start.Stand) <= StartYard;
                _lastOnPlatform = onPath; _lastAtFoot = atFoot;
                // Airborne time never counts, so jumps between elements do not start the clock.
                // Only unbroken grounded time off the path does, and any other frame resets it.
                if (me.IsOnGround() && !onPath && !atFoot)
                {
                    if (_offPlatformSince <= 0f) _offPlatformSince = Time.time;
                    else if (Time.time - _offPlatformSince > 1.2f) { End("fell"); return; }
                }
                else _offPlatformSince = 0f;

                // Aimed at chest height, 1 m above the feet.
                var aim = at + Vector3.up * 1f;
                foreach (var t in Set)
                {
                    if (t.Body == null) continue;
                    // YAW-ONLY: eased and flattened, so the body stands on its own feet upright.
                    var d = aim - t.Base; d.y = 0f;
                    // Skipped within 0.1 m horizontally, where LookRotation would get a zero
                    // vector.
                    if (d.sqrMagnitude > 0.01f)
                        t.Body.transform.rotation = Quaternion.Slerp(t.Body.transform.rotation, Quaternion.LookRotation(d), 6f * Time.deltaTime);
                    // A pending release is checked first, so a wound-up throw still fires under
                    // TestQuiet or with the player out of range.
                    if (t.ReleaseAt > 0f && Time.time >= t.ReleaseAt)
                    {
                        t.ReleaseAt = 0f;
                        Release(t, me);
                    }
                    else if (!TestQuiet && t.ReleaseAt <= 0f && Time.time >= t.NextThrow && Time.time - _startedAt > 2.5f && d.magnitude < 44f)
                    {
                        // The trigger winds the arm up; the rock leaves the hand at the release moment.
                        if (t.Anim != null && t.Trigger != null) t.Anim.SetTrigger(t.Trigger);
                        t.ReleaseAt = Time.time + (t.Trigger != null ? 0.55f : 0.10f);
                        // The next throw starts 0.7 to 1.4 intervals after this one: with 4.5 s,
                        // 3.15 to 6.3 s.
                        t.NextThrow = Time.time + Interval * (0.7f + (float)_rng.NextDouble() * 0.7f);
                    }
                }
            }
            FlyRocks(me);
        }

        // The rock is not pointed at the player -- it is FLUNG: roughly where the player is and roughly where they are going, with a miss
        // distribution that leaves lanes open. A thrower that hits on demand is a hazard; a thrower that punishes momentum is a puzzle.
        private static Vector3 AimPoint(Vector3 from, Player me, out float flight)
        {
            var there = me.transform.position + Vector3.up * 1f;
            var v = me.GetComponent<Rigidbody>();
            Vector3 vel = v != null ? v.linearVelocity : Vector3.zero;
            // Flight time from range, not a fixed one: a long throw flies longer and must be led by more of the player's own travel.
            float dist = Vector3.Distance(from, there);
            // dist / 15 clamped: 18 m gives 1.2 s, 6 m is raised to 0.6 s, 30 m cut to 1.7 s.
            flight = Mathf.Clamp(dist / 15f, 0.6f, 1.7f);
            // Leads by 60 to 100 percent of the player's travel over the flight: at 6 m/s and 1.2
            // s, 4.3 to 7.2 m ahead.
            var aim = there + vel * flight * (0.6f + (float)_rng.NextDouble() * 0.4f);
            // About one shot in three goes off to the player's side.
            if (_rng.NextDouble() < 0.34)
            {
                var side = Vector3.Cross(aim - from, Vector3.up).normalized;
                // 1.2 to 3.0 m to either side; the vertical offset runs from -0.36 to +0.84 m.
                float off = (1.2f + (float)_rng.NextDouble() * 1.8f) * (_rng.NextDouble() < 0.5 ? -1f : 1f);
                aim += side * off + Vector3.up * ((float)_rng.NextDouble() - 0.3f) * 1.2f;
            }
            else
            {
                // Otherwise a small jitter around the led point.
                aim += new Vector3((float)_rng.NextDouble() - 0.5f, (float)_rng.NextDouble() - 0.5f, (float)_rng.NextDouble() - 0.5f) * 0.5f;
            }
            return aim;
        }

        // The rock leaves the HAND, with a velocity that carries it there. Plain ballistics: v = (p1 - p0 - 0.5 g t^2) / t.
        private static void Release(Thrower t, Player me)
        {
            float flight;
            var aim = AimPoint(t.Hand, me, out flight);
            Launch(t, aim, flight);
        }

        private static Rock Launch(Thrower t, Vector3 aim, float flight)
        {
            var go = First(RockPrefabs, t.Hand, UnityEngine.Random.rotation, g => g.transform.localScale = Vector3.one * 2.2f);
            if (go == null)
            {
                // No rock prefab to be had: a plain grey sphere stands in.
                go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                go.transform.position = t.Hand;
                go.transform.localScale = Vector3.one * 0.35f;
                var rend = go.GetComponent<Renderer>();
                if (rend != null) rend.material.color = new Color(0.38f, 0.36f, 0.33f);
            }
            go.name = "ValheimMMO_ThrownRock";
            // No collider fights the world: the rock is flown by direct integration.
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            var g = Physics.gravity;
            // The launch speed that reaches aim after exactly flight seconds: for a level 12 m
            // throw in 1 s, 12 m/s across and 4.9 m/s up. The rock lives 1.5 flights plus 1 s, 2.8
            // s for a 1.2 s throw.
            var r = new Rock { Go = go, Vel = (aim - t.Hand - 0.5f * g * flight * flight) / flight,
                               Dies = Time.time + flight * 1.5f + 1f, By = t };
            Rocks.Add(r);
            t.Throws++;
            Note(string.Format("throw {0}", t.Throws));
            return r;
        }

        private static void FlyRocks(Player me)
        {
            // Runs backwards so RemoveAt does not skip the next rock.
            for (int i = Rocks.Count - 1; i >= 0; i--)
            {
                var r = Rocks[i];
                if (r.Go == null || Time.time > r.Dies) { if (r.Go != null) UnityEngine.Object.Destroy(r.Go); Rocks.RemoveAt(i); continue; }
                float dt = Time.deltaTime;
                // Velocity is stepped before position, so the rock falls a little more than the
                // exact arc, about 0.08 m after 1 s at 60 fps.
                r.Vel += Physics.gravity * dt;
                var p = r.Go.transform.position + r.Vel * dt;
                r.Go.transform.position = p;
                r.Go.transform.Rotate(300f * dt, 200f * dt, 0f);
                // A hit is within 0.85 m of the chest point, tested at the rock's new position
                // each frame.
                if (!r.Spent && me != null && Vector3.Distance(p, me.transform.position + Vector3.up * 1f) < 0.85f)
                {
                    r.Spent = true;
                    Hit(me, r.Vel);
                    UnityEngine.Object.Destroy(r.Go);
                    Rocks.RemoveAt(i);
                    // The rock keeps the thrower that flung it, and that thrower gets the hit.
                    if (r.By != null) r.By.Hits++;
                }
                else if (p.y < GroundAt(p.x, p.z)) { UnityEngine.Object.Destroy(r.Go); Rocks.RemoveAt(i); }
            }
        }

        // The hit: the player is pushed away along the rock's flight, shows the hit
        // effect and the "hurt" animation where the animator has it, and the camera shakes.
        public static void Hit(Player me, Vector3 along)
        {
            var away = new Vector3(along.x, 0f, along.z);
            // A rock falling almost straight down still knocks the player along their facing.
            if (away.sqrMagnitude < 0.01f) away = me.transform.forward;   // dead ahead, still a blow
            away.Normalize();
            float push = PuzzleCatalog.ThrowPush != null ? PuzzleCatalog.ThrowPush.Value : 90f;
            me.ApplyPushback(away, push);
            // Each effect has its own try, so one failing skips neither the others nor the note.
            try { me.m_hitEffects?.Create(me.transform.position + Vector3.up, Quaternion.identity, null, 1f, -1, ZDOID.None); }
            catch (Exception) { }
            try
            {
                var zanim = Zanim?.GetValue(me) as ZSyncAnimation;
                var anim = me.GetComponentInChildren<Animator>();
                if (zanim != null && anim != null)
                {
                    // Only animators that declare a "hurt" parameter get the trigger.
                    var trig = anim.parameters.Any(pr => pr.name == "hurt");
                    if (trig) zanim.SetTrigger("hurt");
                }
            }
            catch (Exception) { }
            // The aftermath: a camera shake from where the stone struck.
            try { if (GameCamera.instance != null) GameCamera.instance.AddShake(me.transform.position, 10f, 0.5f, false); }
            catch (Exception) { }
            Note(string.Format("hit push={0:0}", push));
        }

        // Test hook: the first thrower flings a rock straight at the player.
        public static bool ThrowNow(Player me)
        {
            if (_course == null || Set.Count == 0) return false;
            var t = Set[0];
            var aim = me.transform.position + Vector3.up;
            // No lead and no miss, but the same range-based flight time as a real throw.
            Launch(t, aim, Mathf.Clamp(Vector3.Distance(t.Hand, aim) / 15f, 0.6f, 1.7f));
            return true;
        }

        // === Test hooks =======================================================

        // Level, clear ground 3 to 8 m from the start, off every element and still near this course:
        // a spot for a test to drop the player on.
        public static Vector3? FallSpot(Placed p)
        {
            if (p == null || !p.Ok) return null;
            int mask = LayerMask.GetMask("static_solid", "piece", "Default");
            var c = p.Start.Stand;
            // Nearest rings first, 3 to 8 m in 0.5 m steps; the first spot that passes is
            // returned.
            for (float r = 3f; r <= 8f; r += 0.5f)
                for (int deg = 0; deg < 360; deg += 15)
                {
                    float x = c.x + Mathf.Cos(deg * Mathf.Deg2Rad) * r, z = c.z + Mathf.Sin(deg * Mathf.Deg2Rad) * r;
                    if (DistToPath(p, x, z) < 2f) continue;
                    float g = GroundAt(x, z);
                    if (g < 30.8f) continue;
                    // Looser than thrower spots: 2 m off the path, and only the +x and +z
                    // neighbours 1 m away, within 0.8 m.
                    if (Mathf.Abs(GroundAt(x + 1, z) - g) > 0.8f || Mathf.Abs(GroundAt(x, z + 1) - g) > 0.8f) continue;
                    if (Physics.CheckCapsule(new Vector3(x, g + 0.6f, z), new Vector3(x, g + 2.2f, z), 0.6f, mask)) continue;
                    var pos = new Vector3(x, g, z);
                    if (p.Near(pos, 0f)) return pos;   // this course's own ground
                }
            return null;
        }

        public static object Describe()
        {
            return new
            {
                active = Active,
                course = CourseId,
                climbed = _climbed,
                onPlatform = _lastOnPlatform,
                atStart = _lastAtFoot,
                throwers = Set.Select(t => new
                {
                    at = new[] { t.Base.x, t.Base.y, t.Base.z },
                    hasBoulder = t.Boulder != null,
                    ground = GroundAt(t.Base.x, t.Base.z),
                    hasAnim = t.Anim != null,
                    trigger = t.Trigger,
                    triggers = t.Anim != null ? t.Anim.parameters.Select(pr => pr.name + ":" + pr.type).ToArray() : new string[0],
                    offPath = _course != null ? DistToPath(_course, t.Base.x, t.Base.z) : 0f,
                    throws = t.Throws,
                    hits = t.Hits,
                    colliders = t.Body != null ? t.Body.GetComponentsInChildren<Collider>(true).Length : -1,
                    sharedMeshGraph = t.Body != null
                        ? t.Body.GetComponentsInChildren<MonoBehaviour>(true)
                            .Count(m => m != null && m.GetType().Assembly == typeof(ZNetView).Assembly)
                        : -1
                }).ToArray(),
                flying = Rocks.Count,
                expected = _course != null ? CountFor(_course.Def) : 0,
                events = Events.Skip(Math.Max(0, Events.Count - 25)).ToArray()
            };
        }

        /// <summary>
        /// Looked up once; if the field is absent this is null and no hurt trigger fires.
        /// </summary>
        private static readonly FieldInfo Zanim = AccessTools.Field(typeof(Character), "m_zanim");
    }
}
