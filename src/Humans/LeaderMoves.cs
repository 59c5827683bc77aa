using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Raids;

namespace ValheimMMO.Humans
{
    /// <summary>
    /// The enemies are the tribal people, so their leader swings the way a person
    /// does: the same held-back wind-up the companions show, a cone of that exact
    /// size for everyone to read, and then the real hit.
    ///
    /// Nothing here invents the damage. The foe's own weapon number is taken, raised
    /// by the same multiplier a player's charged blow uses, then passed through the
    /// character's own damage pipeline so whatever the target wears still counts.
    /// </summary>
    [HarmonyPatch]
    public class LeaderMoves : MonoBehaviour
    {
        public const string KeyCalled = "ValheimMMO.LeaderCalled";
        /// <summary>
        /// endsAt is in server seconds, so every client can work out how much of the wind-up is
        /// left.
        /// </summary>
        public const string KeyWind = "ValheimMMO.LeaderWind";   // "x|y|z|yaw|endsAt" once wound
        /// <summary>
        /// The time is part of the value so that two lines of the same kind still differ as
        /// strings. Show only reacts when the string changes.
        /// </summary>
        public const string KeySay = "ValheimMMO.LeaderSay";     // replicated line: "kind|timeSeconds"

        public const float HeavyMin = 12f, HeavyMax = 15f;
        public const float FirstMin = 5f, FirstMax = 8f;
        public const float Windup = 1.8f;
        public const float Reach = 6.5f;
        public const float HalfAngle = 55f;
        public const float HeavyMult = 2.5f;
        public const float EngageRange = 14f;
        public const float CallBelow = 0.5f;   // half health

        private Humanoid _h;
        private ZNetView _nv;
        private BaseAI _ai;
        private HumanEnemy _he;

        // Everything that starts fresh on every client lives on the owner: when the
        // next blow lands, whether help has been called, whether one is winding up.
        // Clients only ever read the object, which is what keeps them pinned.
        private float _nextHeavy;
        private float _lastFight;
        private float _windEnd;
        private bool _force;
        private Vector3 _origin, _dir;
        public int Strikes;

        /// <summary>
        /// This set is shared by every leader in the process, and the two Harmony prefixes below
        /// read it on every character's move and attack. The Count checks there let the common
        /// case, with nobody winding, return at once.
        /// </summary>
        private static readonly HashSet<Character> Winding = new HashSet<Character>();

        private const string BlowLine = "Hold this!";

        private void Awake()
        {
            _h = GetComponent<Humanoid>();
            _nv = GetComponent<ZNetView>();
            _ai = GetComponent<BaseAI>();
            _he = GetComponent<HumanEnemy>();
        }

        private void OnDestroy()
        {
            if (_h != null) Winding.Remove(_h);
            if (_cone != null) UnityEngine.Object.Destroy(_cone);
        }

        private string _seenSay, _seenWind;
        private GameObject _cone;
        private LineRenderer _fill;
        private float _coneStart, _coneEnd;
        private float _fillYaw;
        private Vector3 _fillOrigin;

        private void Update()
        {
            if (_h == null || _nv == null || !_nv.IsValid()) return;
            ZDO zdo = _nv.GetZDO();

            // Show runs before the owner check, so the owner draws the cone and speaks the line
            // too.
            Show(zdo);
            if (_fill != null && _cone != null) GrowCone();
            // The freeze and the wind-up exist only where this client owns a living leader.
            // Everywhere else they are cleared every frame, so a client that loses ownership stops
            // holding the leader still.
            if (!_nv.IsOwner() || _h.IsDead())
            {
                Winding.Remove(_h);
                _windEnd = 0f;
                return;
            }

            float now = Time.time;
            Character target = _ai != null ? _ai.GetTargetCreature() : null;
            bool fighting = target != null && !target.IsDead();
            if (fighting) _lastFight = now;

            // There are two timers. _nextHeavy schedules the blow, and _lastFight times the 8 s
            // grace period before that schedule is dropped.
            if (fighting)
            {
                // The clock that decides the next blow only starts once there is a
                // target, and the first wait is the shorter one.
                if (_nextHeavy <= 0f)
                    _nextHeavy = now + UnityEngine.Random.Range(FirstMin, FirstMax);
            }
            else if (now - _lastFight > 8f)
            {
                // Out of the fighting for a while it is forgotten, so it does not land
                // straight after someone comes back for the second one.
                _nextHeavy = 0f;
            }

            // The flag lives on the object rather than in a field, so help is called at most once
            // per leader, even across owner changes. Below 0.5 means under half health.
            if (zdo.GetInt(KeyCalled, 0) == 0 && fighting && _h.GetHealthPercentage() < CallBelow)
                Call(zdo);

            if (_windEnd > 0f)
            {
                // Re-added each frame so the freeze holds even after the set was cleared on the
                // non-owner path.
                Winding.Add(_h);  // set every frame, like the player's held wind-up
                if (_h.IsStaggering())
                {
                    // Broken the one counter. No blow, and the clock starts again.
                    _windEnd = 0f;
                    Winding.Remove(_h);
                    // Clearing the key is what clients see. An empty value draws no new cone.
                    zdo.Set(KeyWind, "");
                    LastStrike = "broken by a stagger";
                    _nextHeavy = now + UnityEngine.Random.Range(HeavyMin, HeavyMax);
                    return;
                }
                // This side times the blow on local Time.time. Clients time the cone from the
                // server time in KeyWind. Both spans are Windup long.
                if (now >= _windEnd) Strike(zdo);
                return;
            }

            if (_force)
            {
                _force = false;
                // A forced blow faces the nearest player within 60 m, or straight ahead when there
                // is none.
                Player p = Player.GetClosestPlayer(transform.position, 60f);
                BeginWind(zdo, p != null ? p.transform.position - transform.position : transform.forward);
            }
            else if (fighting && !_h.InAttack() && now >= _nextHeavy &&
                     Utils.DistanceXZ(target.transform.position, transform.position) <= EngageRange)
            {
                // Only between swings, so this never competes with a melee swing.
                BeginWind(zdo, target.transform.position - transform.position);
            }
        }

        private void BeginWind(ZDO zdo, Vector3 toward)
        {
            // Flattened so the blow never aims up or down. Below 0.1 m of horizontal offset, the
            // facing is used, because normalising a near-zero vector gives no usable direction.
            toward.y = 0f;
            _dir = toward.sqrMagnitude < 0.01f ? transform.forward : toward.normalized;
            _origin = transform.position;
            _windEnd = Time.time + Windup;

            // One server clock for both ends.
            transform.rotation = Quaternion.LookRotation(_dir);
            // Without ZNet this falls back to local time, so both ends still use one clock.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : (double)Time.time;
            // Invariant culture keeps '.' as the decimal mark, so the '|' split and the parse work
            // in any locale. F keeps two decimals, for example 12.3456 becomes "12.35".
            zdo.Set(KeyWind, F(_origin.x) + "|" + F(_origin.y) + "|" + F(_origin.z) + "|" +
                             F(transform.rotation.eulerAngles.y) + "|" +
                             (now + Windup).ToString("0.00", CultureInfo.InvariantCulture));
            Say(zdo, 1);
        }

        private void Strike(ZDO zdo)
        {
            // All wind-up state is reset before any damage is dealt, so nothing in the hit loop
            // can leave the leader frozen.
            Winding.Remove(_h);
            _windEnd = 0f;
            _lastFight = Time.time;
            _nextHeavy = Time.time + UnityEngine.Random.Range(HeavyMin, HeavyMax);
            zdo.Set(KeyWind, "");
            Strikes++;

            int hit = 0; float dmg = 0f;
            // Every living player is tested, not only the target. The blow hits all players inside
            // the cone.
            foreach (Player target in Player.GetAllPlayers())
            {
                if (target == null || target.IsDead()) continue;
                Vector3 off = target.transform.position - _origin;
                float height = Mathf.Abs(off.y);
                off.y = 0f;
                float dist = off.magnitude;
                // A player counts as inside when within 7 m across (Reach + 0.5) and 3.5 m up or
                // down.
                if (dist > Reach + 0.5f || height > 2f + 1.5f) continue;   // generous on height
                // Within 0.8 m the angle is not checked, since direction means little at the
                // origin. Past that, a player must be within 55° either side, a 110° wedge.
                if (dist > 0.8f && Vector3.Angle(_dir, off) > HalfAngle) continue;
                var heavy = HeavyDamage();
                // dmg holds the last target's figure. When nobody is hit it stays 0, giving "0
                // hit, 0 base each".
                dmg = heavy.GetTotalDamage();
                // Blockable and dodgeable, so parries and dodge rolls work against it as against
                // any enemy hit.
                HitData hit_data = new HitData { m_damage = heavy, m_point = target.GetCenterPoint(), m_dir = off.sqrMagnitude > 0.01f ? off.normalized : _dir, m_pushForce = 40f, m_hitType = HitData.HitType.EnemyHit, m_blockable = true, m_dodgeable = true };
                // Setting the attacker sends the hit through the target's normal handling with the
                // leader as its source.
                hit_data.SetAttacker(_h);
                target.Damage(hit_data);
                hit++;
            }
            // What landed, and how big the hit was.
            LastStrike = hit + " hit, " + dmg.ToString("0.#") + " base each";
        }

        /// <summary>How hard the heavy blow hits: the weapon this foe already swings
        /// with, the same type conversion a player's blow uses, raised by the stated
        /// multiplier. Nothing is invented: it is a real weapon's number times a real
        /// named constant, then left to the target's own defence to reduce.</summary>
        public HitData.DamageTypes HeavyDamage()
        {
            var weapon = Weapon();
            // With no weapon the damage is an empty set, so the heavy blow does 0. For example, a
            // 20-damage weapon times 2.5 gives 50.
            var dmg = weapon != null ? weapon.GetDamage() : new HitData.DamageTypes();
            dmg.Modify(HeavyMult);
            return dmg;
        }

        public float NormalBase()
        {
            var weapon = Weapon();
            return weapon != null ? weapon.GetDamage().GetTotalDamage() : 0f;
        }

        private ItemDrop.ItemData Weapon()
        {
            // Takes the first inventory item that has an attack, is not a shield and deals damage.
            // Inventory order decides which, and the item need not be the one in hand.
            foreach (var item in _h.GetInventory().GetAllItems())
                if (item.m_shared.m_attack != null &&
                    item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield &&
                    item.GetDamage().GetTotalDamage() > 0f)
                    return item;
            return null;
        }

        private void Call(ZDO zdo)
        {
            zdo.Set(KeyCalled, 1);
            Say(zdo, 2);
        }

        // kind: 1 = a blow is wound, 2 = help has been called. The time rides along so
        // a line is shown once and late joiners still see one already up.
        private static void Say(ZDO zdo, int kind)
        {
            // Each call overwrites the key. If two lines are written before clients read, only the
            // last is shown.
            zdo.Set(KeySay, kind + "|" + (ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time)
                                .ToString("0.00", CultureInfo.InvariantCulture));
        }

        private static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        /// <summary>Whether this object belongs to the local client. Readable
        /// cross-assembly, so the rcon inspection does not reach into ZDO directly.</summary>
        public bool IsOwner { get { return _nv != null && _nv.IsValid() && _nv.IsOwner(); } }

        /// <summary>Winds the heavy blow at once, for the step that proves the numbers
        /// are real. Owner only: the blow, and the cone every client sees, start here.</summary>
        public void ForceHeavy() { _force = true; }

        /// <summary>Calls civilians in, without the foe having to get half-beaten first.
        /// Returns false off the owner or when help is already out.</summary>
        public bool ForceCall()
        {
            ZDO zdo = _nv.GetZDO();
            if (!IsOwner || zdo.GetInt(KeyCalled, 0) != 0) return false;
            Call(zdo);
            return true;
        }

        /// <summary>The numbers the check reads: what the heavy blow does against what
        /// the light one does, taken from the weapon itself rather than typed in.</summary>
        public object Describe()
        {
            ZDO zdo = _nv.GetZDO();
            return new {
                owner = IsOwner,
                called = zdo.GetInt(KeyCalled, 0) == 1,
                winding = _windEnd > 0f,
                strikes = Strikes,
                last = LastStrike,
                until = _nextHeavy > 0f ? Mathf.Round((_nextHeavy - Time.time) * 10f) / 10f : -1f,
                normal = Mathf.Round(NormalBase() * 10f) / 10f,
                heavy = Mathf.Round(HeavyDamage().GetTotalDamage() * 10f) / 10f,
                mult = HeavyMult, reach = Reach, windup = Windup,
                healthPct = Mathf.Round(_h.GetHealthPercentage() * 100f)
            };
        }

        public string LastStrike = "";

        /// <summary>On every client, raises the cone of the right size the instant a
        /// blow is read off the object. Only the owner decides, so they cannot drift.</summary>
        private void Show(ZDO zdo)
        {
            string say = zdo.GetString(KeySay, "");
            // The first value read is only recorded. A line is spoken only when the value changes
            // after that.
            if (_seenSay == null) _seenSay = say;
            else if (say != _seenSay)
            {
                _seenSay = say;
                var band = _he != null ? _he.Band : null;
                // Only a "2|" prefix is the call for help. Any other value gives the blow line.
                string line = say.StartsWith("2|", StringComparison.Ordinal) ? CallLine(band) : BlowLine;

                // Spoken over the leader's head where everyone stood, so what he shouts
                // is heard as well as read. Chat is plain text, so the name goes in as text.
                if (Chat.instance != null && _he != null && band != null)
                    Chat.instance.SetNpcText(gameObject, Vector3.up * 2.6f, 40f, 4f, band.LeaderName, line, false);
            }

            string wind = zdo.GetString(KeyWind, "");
            // Each new wind carries a new end time, so repeated blows never compare equal here.
            if (wind == _seenWind) return;
            _seenWind = wind;
            if (wind.Length == 0)
            {
                if (_cone != null && Time.time < _coneEnd) UnityEngine.Object.Destroy(_cone);
                return;
            }

            string[] p = wind.Split('|');
            // A dedicated server draws nothing. Values with fewer than five fields are ignored.
            if (p.Length < 5 || ZNet.instance == null || ZNet.instance.IsDedicated()) return;
            float seconds = (float)(double.Parse(p[4], CultureInfo.InvariantCulture)
                                    - ZNet.instance.GetTimeSeconds());
            // Anything under 0.1 s left, or over Windup + 1 = 2.8 s, is dropped. That covers an
            // old wind read late and a badly skewed clock.
            if (seconds < 0.1f || seconds > Windup + 1.0f) return;
            BuildCone(new Vector3(G(p[0]), G(p[1]), G(p[2])), G(p[3]), seconds);
        }

        private static float G(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        /// <summary>What a band's leader shouts when he calls civilians in, named for
        /// the tribe so each place sounds like its own people.</summary>
        public static string CallLine(HumanRoster.Band b)
        {
            switch (b != null ? b.Id : null)
            {
                case "meadows":   return "To me, Greyfield!";
                case "forest":    return "Blackwood, to me! Cut them down!";
                case "swamp":     return "Reavers! Up out of the mire, to me!";
                case "mountain":  return "Marauders, to me! Break them!";
                case "plains":    return "Oathbreakers, to me! Hold the line!";
                case "mistlands": return "The mist is hungry. Brothers, to me!";
                case "ashlands":  return "Ash and ember, come to me!";
                case "deepnorth": return "Rimesworn! Frost take them, to me!";
                default:          return "To me!";
            }
        }

        // ---- the ground cone -----------------------------------------------

        private static readonly Color Red = new Color(1f, 0.25f, 0.12f);
        private static Material _mat;
        private static Material Mat
        {
            get
            {
                if (_mat != null) return _mat;
                // Created once and shared by every cone. If neither shader is found, no lines are
                // drawn, but the light and sound still play.
                Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended Premultiply");
                if (sh != null) _mat = new Material(sh);
                return _mat;
            }
        }

        /// <summary>The authored outline and the set fill run along the ground, so the
        /// shape has to be set down on it rather than floating in the air.</summary>
        private static Vector3 OnGround(Vector3 p)
        {
            // Lifted 0.15 above the ground height. Where there is no zone system or no height, the
            // point keeps its own y.
            return new Vector3(p.x, (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float g) ? g : p.y) + 0.15f, p.z);
        }

        private static Vector3 Point(Vector3 origin, float yaw, float offset, float r)
        {
            return origin + Quaternion.Euler(0f, yaw + offset, 0f) * Vector3.forward * r;
        }

        private void BuildCone(Vector3 origin, float yaw, float seconds)
        {
            // Only one cone per leader. A new wind replaces any cone still up.
            if (_cone != null) UnityEngine.Object.Destroy(_cone);
            _cone = new GameObject("MMO_LeaderBlow");
            _cone.transform.position = origin;
            _coneStart = Time.time;
            _coneEnd = Time.time + seconds;
            _fill = null;

            if (Mat != null)
            {
                const int Segs = 16;
                var outline = Line("outline", 0.14f);
                // 16 segments give 17 arc points from -55° to +55°, 6.875° apart. The origin is
                // added at both ends to close the outline, making 19 points in all.
                outline.positionCount = Segs + 3;
                outline.SetPosition(0, OnGround(origin));
                for (int i = 0; i <= Segs; i++)
                    outline.SetPosition(i + 1, OnGround(Point(origin, yaw, -HalfAngle + 2 * HalfAngle * i / Segs, Reach)));
                outline.SetPosition(Segs + 2, OnGround(origin));

                _fill = Line("fill", 0.3f);
                _fillOrigin = origin;
                _fillYaw = yaw;
                GrowCone();
            }

            // Lit from one place, so it brightens as one thing rather than each bit of
            // the cone lighting the patch of ground under it.
            var lightObj = new GameObject("light");
            lightObj.transform.SetParent(_cone.transform, false);
            lightObj.transform.localPosition = Vector3.up * 1.5f;
            var light = lightObj.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Red;
            light.range = Reach * 1.5f;
            light.intensity = 3f;

            ValheimMMO.Raids.RaidClient.PlayFx(null, "sfx_staff_elder_burst", origin);
            // The cone stays up a quarter second past the blow. Destroying it also destroys _fill,
            // which stops GrowCone through Unity's null check in Update.
            UnityEngine.Object.Destroy(_cone, seconds + 0.25f);
        }

        private LineRenderer Line(string name, float width)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_cone.transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.material = Mat;
            lr.useWorldSpace = true;
            lr.widthMultiplier = width;
            lr.startColor = lr.endColor = Red;
            return lr;
        }

        /// <summary>Sets the fill out to however far the strike has reached, so what is
        /// drawn is the hit and not only a picture of it.</summary>
        private void GrowCone()
        {
            // t runs from 0 to 1 over the wind-up. The 0.1 floor avoids dividing by zero. For
            // example, 0.9 s into 1.8 s gives an arc at radius 3.25.
            float t = Mathf.Clamp01((Time.time - _coneStart) / Mathf.Max(0.1f, _coneEnd - _coneStart));
            const int Segs = 16;
            _fill.positionCount = Segs + 1;
            for (int i = 0; i <= Segs; i++)
                _fill.SetPosition(i, OnGround(Point(_fillOrigin, _fillYaw, -HalfAngle + 2 * HalfAngle * i / Segs, Reach * t)));
        }

        // ---- freezing the wind-up ------------------------------------------

        /// <summary>While the blow is winding the leader stands still, like a person's
        /// held attack. Otherwise the brain sees nothing being swung and its own walk
        /// goes through regardless.</summary>
        [HarmonyPatch(typeof(Character), "SetMoveDir")]
        [HarmonyPrefix]
        private static void Character_SetMoveDir(Character __instance, ref Vector3 dir)
        {
            // Zeroing the direction before the original runs cancels the brain's walk for this
            // frame.
            if (Winding.Count > 0 && Winding.Contains(__instance)) dir = Vector3.zero;
        }

        /// <summary>And the starter swing is held off, so nothing else swings while the
        /// red cone is up.</summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        [HarmonyPrefix]
        private static bool Humanoid_StartAttack(Humanoid __instance, ref bool __result)
        {
            // Returning false skips the original StartAttack, and __result reports that no attack
            // started.
            if (Winding.Count == 0 || !Winding.Contains(__instance)) return true;
            __result = false;
            return false;
        }
    }
}
