using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.World
{
    // Being carried across the water on a ferry.
    //
    //   - a Karve (Jotunn LocalPrefab) is spawned, stripped of its joints, rigidbodies and colliders,
    //     and given seat transforms taken from its own Chairs, its benches or a fixed fallback;
    //   - the boat is carried along its line at a fixed speed, and it slows if the ground ahead of it
    //     has not streamed in yet;
    //   - the rider is locked out of movement, swinging and blocking while aboard (SetControls
    //     prefix).
    [HarmonyPatch]
    public class FerryRide : MonoBehaviour
    {
        public const string SeatAnimation = "attach_chair";
        private const string SeatName = "MmoSeat";
        public const string RidingKey = "mmo_ferry_ride";

        /// <summary>One boat seat: its attach point, pose and animation, expressed in the boat's
        /// local space.</summary>
        public class SeatInfo
        {
            public string Name;
            public Vector3 Pos;          // attachPoint relative to the boat root
            public Quaternion Rot;       // attachPoint rotation relative to the boat root
            public string Anim;
            public Vector3 Detach;
            public bool InShip;
            public bool Real;            // a vanilla Chair on the placed boat, not an invented one
        }

        /// <summary>The seats found on the last spawned boat, bow first.</summary>
        public static List<SeatInfo> Seats = new List<SeatInfo>();
        public static List<string> ChairDump = new List<string>();
        public static string LastAnim = "attach_chair";

        public static FerryRide Active { get; private set; }

        // Chair names that mark the helm rather than a passenger seat.
        private static readonly Regex HelmName = new Regex("back|control|helm|rudder|steer", RegexOptions.IgnoreCase);
        public static float SeatLift = 0f;

        /// <summary>Where the seats came from (chair, bench or fallback), for the debug dump.</summary>
        public static string SeatSource = "";

        /// <summary>Renderer names that look like a bench, and those that are never one.</summary>
        private static readonly Regex BenchName = new Regex("bench|thwart|seat|bank|sit", RegexOptions.IgnoreCase);
        private static readonly Regex NotBench = new Regex("mast|sail|rudder|rope|oar|shield|floor|deck|hull|keel|dragon|head|tail|rail|wake|water", RegexOptions.IgnoreCase);

        // Used when the boat has neither a Chair nor a recognisable bench.
        private static readonly Vector3 FallbackSeat = new Vector3(0f, 0.7f, -0.6f);

        private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitude = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        /// <summary>Every part of a boat prefab with its size and position, in the boat's own space.
        /// It is taken first, because the seat-spawning pass strips colliders and joints off the
        /// same boat.</summary>
        public static object BoatDump;

        private const string BoatPrefab = "Karve";
        private const float TurnRate = 1.3f; // rad/s the hull can turn
        private const float ReachRadius = 14f; // metres: a point counts once the boat is this close

        public Crossing Crossing;
        public int End;             // the end the boat sets out FROM

        private List<Vector3> _route;
        private int _next;          // the point being sailed towards
        private Vector3 _heading = Vector3.forward;
        private float _endAt;       // latest the ride may be called over by the boat
        private float _endMax;      // hard ceiling for _endAt
        private float _bob;         // seconds, for a small sway on the water
        private float _slow = 1f;   // 0..1 multiplier on the boat's speed (far-end streaming)

        // How far ahead along the heading to ask whether the area is ready.
        private const float LookAhead = 45f;

        private bool _arrived;      // the crossing is over: holding still, about to be destroyed
        private float _leaveAt;

        // The seat transform the rider is attached to.
        private Transform _seat;
        private string _poseNote = "";           // what the pose fallback did (F9 dump)
        // The seat chosen for this rider, with its animation and detach offset.
        private FerryRide.SeatInfo _info;

        // Whether the attach actually took; if not, the rider is held in the intro pose instead.
        private bool _seated;
        private bool _intro;

        /// <summary>Is this player on a ferry right now? For the local player that is whether a ride
        /// is active; for anyone else it is the flag carried in their ZDO, which only their own
        /// client writes.</summary>
        public static bool Riding(Player p)
        {
            if (p == null) return false;
            // The local player's own answer comes from Active, not its ZDO flag.
            if (p == Player.m_localPlayer) return Active != null;
            ZNetView n = p.GetComponent<ZNetView>();
            return n != null && n.IsValid() && n.GetZDO().GetBool(RidingKey);
        }

        private static void Flag(Player p, bool on)
        {
            ZNetView n = p != null ? p.GetComponent<ZNetView>() : null;
            // Only the owning client writes the flag. Others calling this change nothing.
            if (n != null && n.IsValid() && n.IsOwner()) n.GetZDO().Set(RidingKey, on);
        }

        // While aboard, movement, swinging, blocking, jumping, crouching, running, auto-run and
        // dodging are taken out of the local player's input before Player acts on it.
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        [HarmonyPrefix, HarmonyPriority(Priority.Last)]
        private static void Player_SetControls(Player __instance,
            ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool jump, ref bool crouch,
            ref bool run, ref bool autoRun, ref bool dodge)
        {
            // Priority.Last makes this prefix run after other prefixes on SetControls, so its
            // cleared input is what Player receives. Remote players are left alone.
            if (Active == null || __instance != Player.m_localPlayer) return;
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = crouch = run = autoRun = dodge = false;
        }

        /// <summary>Spawn the boat and return it, or null if it could not be made.</summary>
        public static GameObject SpawnBoat(Vector3 pos, Quaternion rot)
        {
            return LocalPrefab.Spawn(BoatPrefab, pos, rot, delegate (GameObject go)
            {
                // The measurement happens HERE, before anything is destroyed.
                BoatDump = Describe(go);

                // Use the boat's own Chairs, skipping any that is the helm.
                List<SeatInfo> real = new List<SeatInfo>();
                List<string> foundChairs = new List<string>();
                foreach (Chair ch in go.GetComponentsInChildren<Chair>(true))
                {
                    // A chair without an attach point cannot give a position or rotation, so it is
                    // skipped.
                    if (ch == null || ch.m_attachPoint == null) continue;
                    bool helm = IsHelm(go, ch);
                    foundChairs.Add(Path(go.transform, ch.transform) +
                        (helm ? " (helm)" : "") +
                        " anim=" + ch.m_attachAnimation + " inShip=" + ch.m_inShip + " detach=" + ch.m_detachOffset);
                    if (helm) continue;
                    real.Add(new SeatInfo
                    {
                        Name = ch.name,
                        Pos = go.transform.InverseTransformPoint(ch.m_attachPoint.position),
                        Rot = Quaternion.Inverse(go.transform.rotation) * ch.m_attachPoint.rotation,
                        Anim = string.IsNullOrEmpty(ch.m_attachAnimation) ? SeatAnimation : ch.m_attachAnimation,
                        Detach = ch.m_detachOffset,
                        InShip = ch.m_inShip,
                        Real = true
                    });
                }
                ChairDump = foundChairs;
                // Bow first.
                real.Sort(delegate (SeatInfo a, SeatInfo b) { return SeatRank(a).CompareTo(SeatRank(b)); });

                string source = real.Count > 0 ? "chair" : null;

                if (real.Count == 0)
                {
                    // No chairs: look for a bench, else use the fixed fallback seat.
                    List<Vector3> found = new List<Vector3>();
                    string fname;
                    if (FindBenches(go, found, out fname)) source = "bench " + fname;
                    else { found.Add(FallbackSeat); source = "fallback"; }
                    foreach (Vector3 f in found)
                        real.Add(new SeatInfo { Name = "bench", Pos = f, Rot = Quaternion.identity, Anim = SeatAnimation, Detach = new Vector3(0f, 0.5f, 0f) });
                }

                SeatSource = source;
                Seats = real;
                for (int i = 0; i < real.Count; i++)
                {
                    // Seat objects are named MmoSeat0, MmoSeat1 and so on, matching their index in
                    // Seats. Sit parses that index back out of the name.
                    Transform t = new GameObject(SeatName + i).transform;
                    t.SetParent(go.transform, false);
                    // SeatLift is applied only to the transform. Seats keeps the unlifted
                    // position.
                    t.localPosition = real[i].Pos + new Vector3(0f, SeatLift, 0f);
                    t.localRotation = real[i].Rot;
                }
                // Logged once per process, since _seatLogged is static and never reset.
                if (!_seatLogged)
                {
                    _seatLogged = true;
                    Plugin.Log.LogInfo("Ferry: boat seats from " + source + ": " +
                        string.Join("; ", real.ConvertAll(x => string.Format("{0} {1:0.00}, {2:0.00}, {3:0.00} anim {4} inShip {5}",
                            x.Name, x.Pos.x, x.Pos.y, x.Pos.z, x.Anim, x.InShip)).ToArray()) +
                        string.Format(" (lift {0:0.00}); chairs: ", SeatLift) + string.Join(" | ", foundChairs.ToArray()));
                }

                // The boat is moved by hand, so its joints, rigidbodies and colliders all go.
                foreach (Joint j in go.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(j);
                foreach (Rigidbody r in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(r);
                foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            }, false, null);
        }

        private static bool _seatLogged;

        /// <summary>Is this chair the boat's helm, and so not something to ride in? By name first,
        /// then by sharing its attach point with a ShipControlls.</summary>
        private static bool IsHelm(GameObject boat, Chair ch)
        {
            if (HelmName.IsMatch(ch.name)) return true;
            foreach (ShipControlls sc in boat.GetComponentsInChildren<ShipControlls>(true))
            {
                if (sc == null) continue;
                // The same attach transform, or one within 0.1 m of the helm's, marks the chair as
                // the helm.
                if (sc.m_attachPoint == ch.m_attachPoint ||
                    (sc.m_attachPoint != null && Vector3.Distance(sc.m_attachPoint.position, ch.m_attachPoint.position) < 0.1f))
                    return true;
            }
            return false;
        }

        /// <summary>Bow-to-stern order for seats: names ending "_fl", then "_fr", then any "mast"
        /// seat, then the rest by z.</summary>
        private static float SeatRank(SeatInfo s)
        {
            string n = s.Name.ToLowerInvariant();
            if (n.EndsWith("_fl")) return 0;
            if (n.EndsWith("_fr")) return 1;
            if (n.Contains("mast")) return 2;
            return 10f - s.Pos.z; // bigger root z = further forward
        }

        /// <summary>A renderer's mesh box, in the boat's own space. Returns false for a renderer with
        /// no mesh at all.</summary>
        private static bool LocalBounds(GameObject boat, Renderer r, out Bounds b)
        {
            b = new Bounds();
            Mesh m;
            SkinnedMeshRenderer sm = r as SkinnedMeshRenderer;
            m = sm != null ? sm.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            if (m == null) return false;

            // Mesh space to boat space in one matrix: renderer local-to-world, then world-to-boat.
            Matrix4x4 toBoat = boat.transform.worldToLocalMatrix * r.transform.localToWorldMatrix;
            Bounds meshBounds = m.bounds;
            bool first = true;
            // All eight corners are transformed so a rotated part still gets a box that encloses
            // it. The bits of i pick the sign per axis: i = 5 gives (+1, -1, +1).
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = meshBounds.center + Vector3.Scale(meshBounds.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 p = toBoat.MultiplyPoint3x4(corner);
                // The first corner seeds the box; growing a default Bounds would also take in the
                // boat's origin.
                if (first) { b = new Bounds(p, Vector3.zero); first = false; }
                else b.Encapsulate(p);
            }
            return true;
        }

        /// <summary>The boat's benches, if the model has any: seat points on the centreline at each
        /// bench's top, nearest the middle first.</summary>
        private static bool FindBenches(GameObject boat, List<Vector3> seats, out string name)
        {
            name = "";
            // Two ways a model says "this is a bench", in order of confidence: by NAME, or by being a
            // thin member of bench-like size and height that is not named as anything else.
            List<KeyValuePair<Vector3, string>> by = new List<KeyValuePair<Vector3, string>>();
            List<KeyValuePair<Vector3, string>> none = new List<KeyValuePair<Vector3, string>>();
            foreach (Renderer r in boat.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers have no mesh box of their own.
                if (r is ParticleSystemRenderer) continue;
                Bounds b;
                if (!LocalBounds(boat, r, out b)) continue;

                // Seats sit on the centreline (x = 0) at the top of the member.
                Vector3 seat = new Vector3(0f, b.max.y, b.center.z);
                string n = r.name;
                // A bench-like name still needs a width over 0.5 m and a height under 0.6 m.
                if (BenchName.IsMatch(n) && !NotBench.IsMatch(n) && b.size.x > 0.5f && b.size.y < 0.6f)
                    by.Add(new KeyValuePair<Vector3, string>(seat, n));
                // thin, has thickness, sits near hip height, close to the middle fore-and-aft
                else if (!NotBench.IsMatch(n) && b.size.x >= 1.2f && b.size.x <= 4.5f && b.size.y <= 0.35f && b.size.z <= 0.7f && b.size.z >= 0.1f && b.center.y > 0f && b.center.y < 1.6f && Mathf.Abs(b.center.z) < 3.5f)
                    none.Add(new KeyValuePair<Vector3, string>(seat, n));
            }

            // Any named bench wins outright. Unnamed candidates are used only when no named one
            // exists.
            List<KeyValuePair<Vector3, string>> pick = by.Count > 0 ? by : none;
            if (pick.Count == 0) return false;

            // Nearest the middle of the boat first.
            pick.Sort(delegate(KeyValuePair<Vector3, string> a, KeyValuePair<Vector3, string> c)
            {
                return Mathf.Abs(a.Key.z).CompareTo(Mathf.Abs(c.Key.z));
            });
            foreach (var s in pick) seats.Add(s.Key);
            // The name reported is that of the bench nearest the middle.
            name = pick[0].Value;
            return true;
        }

        // ------------------------------------------------------------- MEASUREMENT

        /// <summary>Snapshot a GameObject tree: every transform's path, components, colliders and
        /// renderer box, in the boat's own space.</summary>
        private static object Describe(GameObject boat)
        {
            List<object> list = new List<object>();
            foreach (Transform tr in boat.GetComponentsInChildren<Transform>(true))
            {
                Renderer r = tr.GetComponent<Renderer>();
                Bounds b = new Bounds();
                bool has = r != null && LocalBounds(boat, r, out b);
                List<object> colliders = new List<object>();
                foreach (Collider c in tr.GetComponents<Collider>())
                    colliders.Add(new { type = c.GetType().Name,
                        center = c is BoxCollider bo ? V(bo.center) : null,
                        size = c is BoxCollider bo2 ? V(bo2.size) : null });
                List<string> comps = new List<string>();
                foreach (Component c in tr.GetComponents<Component>())
                    if (c != null && !(c is Transform)) comps.Add(c.GetType().Name);
                list.Add(new
                {
                    path = Path(boat.transform, tr),
                    pos = V(boat.transform.InverseTransformPoint(tr.position)),
                    active = tr.gameObject.activeSelf,
                    bounds = has ? new { center = V(b.center), size = V(b.size), top = Mathf.Round(b.max.y * 100f) / 100f } : null,
                    colliders,
                    comp = comps
                });
            }
            return list;
        }

        private static string Path(Transform root, Transform t)
        {
            string p = t.name;
            for (Transform q = t.parent; q != null && q != root; q = q.parent)
                p = q.name + "/" + p;
            // The root itself is reported as "(root)", not by its name.
            return t == root ? "(root)" : p;
        }

        private static float[] V(Vector3 v)
        {
            // Rounds to two decimals: 1.23456 becomes 1.23.
            return new[] { Mathf.Round(v.x * 100f) / 100f, Mathf.Round(v.y * 100f) / 100f, Mathf.Round(v.z * 100f) / 100f };
        }

        /// <summary>The boat measurement and seats for the debug dump. If no boat has been measured
        /// yet, spawns one 200 m under the player to fill it in, then throws it away again.</summary>
        public static object BoatDumpNow(Player at)
        {
            if (BoatDump == null && at != null)
            {
                // This spawn also overwrites Seats, ChairDump and SeatSource. Destroy removes the
                // boat only at the end of the frame.
                GameObject boat = SpawnBoat(at.transform.position + Vector3.down * 200f, Quaternion.identity);
                if (boat != null) UnityEngine.Object.Destroy(boat);
            }
            return new {
                hasDump = BoatDump != null, source = SeatSource, chairs = ChairDump, seats = Seats.ConvertAll(delegate(SeatInfo x) { return new { x.Name, x.Anim, x.InShip, pos = V(x.Pos) }; }),
                lift = SeatLift, fallback = FallbackSeat.ToString(),
                boat = BoatDump
            };
        }

        /// <summary>Start a ride over water. False if a ride is already on, the crossing is not
        /// ready or the boat could not be made. `seconds` is the server's ending.</summary>
        public static bool Begin(Player p, Crossing c, int end, float seconds)
        {
            if (Active != null || c == null || !c.Ready) return false;

            List<Vector3> route = c.RouteFrom(end);
            // RouteFrom must return at least one point.
            Vector3 first = route[0];
            // A one-point route is aimed at the far end's water instead.
            Vector3 toward = route.Count > 1 ? route[1] : c.Water(1 - end);
            // A horizontal offset under 0.1 m (squared 0.01) gives no usable direction, so the
            // boat faces world forward.
            Quaternion rot = Quaternion.LookRotation(
                (Flat(toward - first).sqrMagnitude > 0.01f ? Flat(toward - first).normalized : Vector3.forward),
                Vector3.up);

            GameObject go = SpawnBoat(new Vector3(first.x, ZoneSystem.instance.m_waterLevel, first.z), rot);
            if (go == null)
            {
                Plugin.Log.LogWarning("Ferry: boat prefab not found; no crossing");
                return false;
            }

            FerryRide r = go.AddComponent<FerryRide>();
            r.Crossing = c;
            r.End = end;
            r._route = route;
            r._next = 1; // the first point IS the boat's own starting place, so it is already passed
            r._heading = rot * Vector3.forward;
            // The ride may end on the boat's own clock 20 s before the server's ending, but never
            // sooner than 30 s. With seconds = 120, _endAt is now + 100 and _endMax is now + 118.
            // With seconds = 10, both are now + 30.
            r._endAt = Time.time + Mathf.Max(30f, seconds - 20f);
            r._endMax = Time.time + Mathf.Max(30f, seconds - 2f);
            // Active is set before Sit, so input is blocked from the first frame of the attach.
            Active = r;
            r.Sit(p);
            Flag(p, true);
            p.Message(MessageHud.MessageType.Center, "Sailing to " + (Camps.Get(c.CampId(1 - end))?.Name ?? "the far landing"));
            // Carrying at once puts the rider on the seat in this same frame, not one frame late.
            r.Carry(p);
            return true;
        }

        /// <summary>What the ride is doing, for the F9 dump.</summary>
        public static object StateOf()
        {
            if (Active == null) return null;
            return new {
                pose = Pose(Player.m_localPlayer), interact = Active._poseNote,
                seat = Active._info?.Name, anim = Active._info?.Anim,
                crossing = Active.Crossing.Def.id, end = Active.End,
                next = Active._next, total = Active._route.Count, arrived = Active._arrived,
                boat = new float[] { Active.transform.position.x, Active.transform.position.y, Active.transform.position.z }
            };
        }

        /// <summary>Put the rider in the boat's first seat with that seat's own animation; if the
        /// attach is refused, hold the rider in the intro pose instead.</summary>
        private void Sit(Player p)
        {
            List<Transform> seats = new List<Transform>();
            foreach (Transform t in transform)
                if (t.name.StartsWith(SeatName)) seats.Add(t);
            // Name order, so nothing downstream has to trust that a Unity child list stays sorted
            seats.Sort(delegate (Transform x, Transform y) { return string.CompareOrdinal(x.name, y.name); });
            _seat = seats.Count > 0 ? seats[0] : transform;

            // The seat's OWN animation and detach, chosen with the seat.
            int idx;
            // The suffix after SeatName indexes the static Seats list filled by the SpawnBoat call
            // just made. If there is no seat or no valid index, a plain default seat is used.
            _info = seats.Count > 0 && int.TryParse(_seat.name.Substring(SeatName.Length), out idx) && idx < Seats.Count
                ? Seats[idx]
                : new SeatInfo { Name = "boat", Anim = FerryRide.SeatAnimation, Detach = new Vector3(0f, 0.5f, 0f) };
            FerryRide.LastAnim = _info.Anim;

            // StopEmote is reached by reflection. If the method is not found, ?. skips the call.
            if (p.InEmote()) AccessTools.Method(typeof(Player), "StopEmote", (System.Type[])null, (System.Type[])null)?.Invoke(p, null);
            // An existing attach is ended first so AttachStart begins from a clean state.
            if (p.IsAttached()) p.AttachStop();
            p.AttachStart(_seat, null, false, false, _info.InShip, _info.Anim, _info.Detach, null);
            // Read back, since AttachStart does not report whether the attach took.
            _seated = p.IsAttached();
            Plugin.Log.LogInfo("Ferry: seat " + _info.Name + " anim " + _info.Anim + " (inShip " + _info.InShip + ", attached " + _seated + ")");

            if (!_seated)
            {
                p.SetIntro(true);
                _intro = true;
                _poseNote = "attach refused: intro fallback";
                Plugin.Log.LogWarning("Ferry: the seat was refused; the rider is held in the intro pose");
            }
        }

        private void Stand(Player p)
        {
            if (p == null) return;
            if (p.IsAttached())
            {
                // The rider is detached only if this ride attached them, or the attach is to
                // nothing or to this seat. An attach to something else is left alone.
                if (_seated || p.GetAttachPoint() == null || (_seat != null && p.GetAttachPoint() == _seat))
                    p.AttachStop();
            }
            // An intro pose this ride did not set is cleared only when no FlightRide is active,
            // since that one may own it.
            if (_intro || (p.InIntro() && FlightRide.Active == null)) p.SetIntro(false);
            _seated = _intro = false;
        }

        /// <summary>End the ride outside its own Update (debug command, logout) and report whether
        /// there was one and how the player is held now.</summary>
        public static object EndNow(Player p)
        {
            bool had = Active != null;
            if (Active != null) Active.Finish(false);
            // The player is released and unflagged even when no ride was active.
            if (p != null) { if (p.IsAttached()) p.AttachStop(); if (p.InIntro() && FlightRide.Active == null) p.SetIntro(false); Flag(p, false); }
            return new { had, free = Free(p), pose = Pose(p) };
        }

        /// <summary>Is nothing holding this player: no ride, no attach, no intro, no cutscene and no
        /// teleport?</summary>
        public static bool Free(Player p)
        {
            return p != null && Active == null && !p.IsAttached() && !p.InIntro()
                && !p.InCutscene() && !p.IsTeleporting();
        }

        /// <summary>What is holding the player, for the debug dump. Read-only.</summary>
        public static object Pose(Player p)
        {
            if (p == null) return null;
            bool sit = p.IsSitting(), att = p.IsAttached(), intro = p.InIntro(), emote = p.InEmote();
            bool ride = Riding(p);
            Animator an = p.GetComponentInChildren<Animator>();
            return new {
                sitting = sit, attached = att, intro, emote, ride,
                // whether the animator carries the seat's animation or the default one
                posed = an != null && an.isActiveAndEnabled && (an.GetBool(LastAnim) || an.GetBool(FerryRide.SeatAnimation))
            };
        }

        // ------------------------------------------------------------------- per frame

        /// <summary>Horizontal part of a vector.</summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || p.IsTeleporting())
            {
                // A respawn or a portal ended this.
                Finish(false);
                return;
            }

            float dt = Time.deltaTime;
            Vector3 pos = transform.position;

            if (_arrived)
            {
                // The boat lingers a few seconds after landing, then is destroyed.
                if (Time.time > _leaveAt) Destroy(gameObject);
                return;
            }

            // Steer towards the next point. The turn is rate-limited, so the boat cannot whip round
            // inside one frame.
            if (_next < _route.Count)
            {
                Vector3 target = _route[_next];
                Vector3 want = Flat(target - pos).normalized;
                // The heading turns at most 1.3 rad per second. At 60 fps that is about 0.022 rad
                // per frame, so a quarter turn takes about 1.2 s.
                _heading = Flat(Vector3.RotateTowards(_heading, want, TurnRate * dt, 0f)).normalized;

                // Is the area AHEAD ready yet? If not, slow down until it is.
                bool ahead = ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(pos + _heading * LookAhead);
                // _slow changes by at most 0.5 per second, so dropping from 1 to 0.2 takes 1.6 s
                // rather than a sudden stop.
                _slow = Mathf.MoveTowards(_slow, ahead ? 1f : 0.20f, dt * 0.5f);
                // Slow sailing pushes the end back by the lost fraction of each second, capped at
                // _endMax. At _slow 0.2, each second adds 0.8 s.
                if (_slow < 1f) _endAt = Mathf.Min(_endMax, _endAt + dt * (1f - _slow)); // a crawl costs a rider nothing

                // Speed is never under 1 m/s, and is 7.5 when Ferries.Speed is null. At 7.5 and
                // _slow 0.2 the boat makes 1.5 m/s.
                pos += _heading * Mathf.Max(1f, Ferries.Speed?.Value ?? 7.5f) * _slow * dt;
                // Only one route point can be passed per frame, and only when it is within 14 m
                // horizontally.
                if (Utils.DistanceXZ(pos, target) < ReachRadius) _next++;
            }

            // A small sway on the swell.
            _bob += dt;
            // Height follows the water level, with a 0.06 m sway lasting about 3.9 s per cycle.
            pos.y = ZoneSystem.instance.m_waterLevel + Mathf.Sin(_bob * 1.6f) * 0.06f;
            transform.position = pos;
            // The hull eases toward its heading with up to 0.8° pitch and 1.2° roll. Slerp by 3·dt
            // trails the target rather than snapping.
            transform.rotation = Quaternion.Slerp(transform.rotation,
                Quaternion.LookRotation(_heading, Vector3.up) *
                Quaternion.Euler(Mathf.Sin(_bob * 1.1f) * 0.8f, 0f, Mathf.Sin(_bob * 0.9f) * 1.2f), 3f * dt);

            Carry(p);

            // Ended on the boat's clock OR reached the far end of the water, whichever is first.
            bool overdue = Time.time > _endAt;
            // Land returns without changing anything while the far ground is unknown. Update then
            // keeps calling it each frame while the boat, its route done, only sways in place.
            if ((_next >= _route.Count || overdue)) Land(p);
        }

        // Carry again after every Update has run, so the rider is not left behind the moving boat.
        private void LateUpdate()
        {
            if (!_arrived && Player.m_localPlayer != null && Active == this)
            {
                Carry(Player.m_localPlayer);
            }
        }

        /// <summary>Put the rider on the boat's seat, and aim the reference position ahead towards
        /// the far end so the terrain there streams in. Called every frame.</summary>
        private void Carry(Player p)
        {
            Vector3 lift = _seat != null ? _seat.position : transform.position;
            // The rider's own rotation input is overridden every frame.
            p.transform.rotation = transform.rotation; // same world rotation as the boat
            p.transform.position = lift;

            // Snap the body to the seat as well, with its velocity dropped, so it cannot drift off.
            Rigidbody body = p.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = lift;
                // Only a non-kinematic body has its velocity cleared; velocity is not set on a
                // kinematic one.
                if (!body.isKinematic) body.linearVelocity = Vector3.zero;
            }

            // Reset the fall tracking to the current height, so being carried is not a fall.
            FerryRide.MaxAirAltitude(p) = p.transform.position.y;

            // Aim the reference position ahead, towards the far end of the line.
            Vector3 c = p.transform.position;
            // Look-ahead is capped by the distance left to the landing. At 20 m out, the reference
            // point is 20 m ahead, not 45.
            Vector3 face = Flat(_heading) * Mathf.Min(LookAhead, Utils.DistanceXZ(c, this.Crossing.Land(1 - End)));
            ZNet.instance?.SetReferencePosition(c + face);
        }

        /// <summary>Stand the rider on the far end's landing point, once the ground there is
        /// known.</summary>
        private void Land(Player p)
        {
            Vector3 land = this.Crossing.Land(1 - End);
            float g;
            // Nothing is set before this return, so the next frame simply tries again.
            if (!ZoneSystem.instance.GetGroundHeight(land, out g)) return; // wait: the terrain has not streamed in yet
            Stand(p);
            // The rider is placed 0.5 m above the higher of ground and water, so a landing below
            // water level does not bury them.
            p.transform.position = new Vector3(land.x, Mathf.Max(g, ZoneSystem.instance.m_waterLevel) + 0.5f, land.z);
            FerryRide.MaxAirAltitude(p) = p.transform.position.y;

            Rigidbody body = p.GetComponent<Rigidbody>();
            if (body != null) { body.position = p.transform.position; if (!body.isKinematic) body.linearVelocity = Vector3.zero; }
            Flag(p, false);

            FerryClient.Landed();

            p.Message(MessageHud.MessageType.Center, "Welcome to " + (Camps.Get(this.Crossing.CampId(1 - End))?.Name ?? "the far shore"));
            ValheimMMO.World.AggroRules.RequestArrival();
            _arrived = true;
            // The boat lingers 3 s before Update destroys it.
            _leaveAt = Time.time + 3f;
            // From here the SetControls prefix stops blocking input, and Riding reports false for
            // the local player.
            Active = null; // movement is allowed again the moment the boat stops carrying them
        }

        /// <summary>End the ride any other way (dead, teleporting, destroyed). `landed` false
        /// leaves the rider where they are rather than moving them to a landing that may not exist.</summary>
        private void Finish(bool landed)
        {
            // Finish without a landing stands the rider up where they are and clears their flag.
            if (!landed)
            {
                Stand(Player.m_localPlayer);
                Flag(Player.m_localPlayer, false);
            }
            if (!landed) FerryClient.Landed();
            // After Land, Active is already null, so this leaves any later ride untouched.
            if (Active == this) Active = null;
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // After Finish or Land, Active is no longer this, so nothing here runs a second time.
            if (Active == this)
            {
                // Destroyed without going through Finish (a scene being torn down with the ride
                // still on). Stand the rider up before the attach point goes with the component.
                Active = null;
                FerryClient.Landed();
                Stand(Player.m_localPlayer);
                Flag(Player.m_localPlayer, false);
            }
        }
    }
}
