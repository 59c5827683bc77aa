/*
 * Runs one camp guard on a Humanoid that also has a MonsterAI. Awake registers the body in a
 * static map, so any Character can be looked up as a guard. Start places the guard at its camp,
 * builds a look from a seed taken from the guard's ZDO, and arms it. A Harmony postfix on
 * Humanoid.SetupVisEquipment paints that look each time the game rebuilds the visuals. Update
 * records an optional debug trail and, on the owning peer, heals the body once a second while it
 * has no AI target and has not been hurt recently. Placement and arming each run once behind
 * flags, and TestArm clears the arming flag to force a new loadout.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Humans;
using ValheimMMO.Npcs;

namespace ValheimMMO.World
{
    /// <summary>
    /// One patrolling camp guard: weapon and shield from the band's loadout, one look per
    /// spawn seed, and regeneration outside combat. Tuning of the cloned Fuling AI lives in
    /// CampGuardPrefabs.
    /// </summary>
    [HarmonyPatch]
    public class CampGuard : MonoBehaviour
    {
        /// <summary>ZDO key of the look's seed.</summary>
        public const string KeySeed = "ValheimMMO.GuardSeed";

        /// <summary>
        /// Hair tints picked by seed in Resolve. The pick is taken modulo the array length, so
        /// adding or reordering entries changes the hair of existing guards.
        /// </summary>
        static readonly Vector3[] HairColours =
        {
            new Vector3(0.92f, 0.78f, 0.52f),
            new Vector3(0.80f, 0.55f, 0.30f),
            new Vector3(0.58f, 0.26f, 0.12f),
            new Vector3(0.40f, 0.26f, 0.15f),
            new Vector3(0.22f, 0.15f, 0.10f),
            new Vector3(0.09f, 0.08f, 0.07f),
        };

        const float RegenDelay = 10f;            // seconds since the last blow
        const float RegenShare = 0.05f;          // of max health per second, owner only
        /// <summary>
        /// These two apply when State is Idle: a 3 second wait and a quarter of max health per
        /// tick. An idle guard refills from near zero in four ticks, against twenty ticks at 5%
        /// elsewhere.
        /// </summary>
        const float PostRegenDelay = 3f;         // when idle at the post
        const float PostRegenShare = 0.25f;

        public string Camp;
        public Vector3 Center;
        public Vector3 Post;
        public Vector3 Facing;
        public bool HasPost;
        public GuardAI.PatrolState Pat;
        public GuardAI.State State;
        public Character Current;       // the enemy being answered, null when patrolling
        public Character Ignore;        // lost-sight target kept for hold or return
        public string DropReason;       // last reason the chaser gave for letting go
        public bool InReach;            // loose melee combat is in reach right now
        public bool CanSee;             // line of sight right now
        public bool TrailOn;            // debug: records the walked path
        public float NextCheck;         // scheduling
        public float NextAcquire;
        public float NextArm;
        public float NextTrail;
        public float LastSensed;
        public float SeenAt;
        public float ProgressAt;
        public float BestDistance;
        public float IgnoreUntil;
        public float HomeBest;
        public float BackAt;
        public float HomeProgressAt;
        public int Engagements;
        public int Swings;
        public int Leashes;
        public int Reaches;
        /// <summary>
        /// Place fills Area and Edge from GuardServer and sets Center to the registered camp
        /// position.
        /// </summary>
        public float Area;
        public float Edge;
        public HumanLook Look;

        /// <summary>
        /// Both start far in the past, so a newly spawned guard counts as long unhurt for any delay
        /// measured against them.
        /// </summary>
        public float LastCombat = -10000f;
        public readonly List<Vector3> Trail = new List<Vector3>();
        public float LastHurt = -10000f;
        public Humanoid Body;
        public MonsterAI Ai;
        ZNetView _nv;
        /// <summary>
        /// _armed and _placed make Arm and Place one-shot. _nextRegen limits the regen check to
        /// once per second.
        /// </summary>
        bool _armed;
        bool _placed;
        float _nextRegen;

        public static int Count { get { return Guards.Count; } }
        public static IEnumerable<CampGuard> All { get { return Guards.Values; } }

        public static bool IsGuard(Character c)
        {
            // The empty-map check skips hashing entirely when no guards exist.
            return c != null && Guards.Count > 0 && Guards.ContainsKey(c);
        }

        public static CampGuard Of(Character c)
        {
            CampGuard guard;
            // Returns null for null or non-guard characters, so callers can chain ?. on the
            // result.
            return c != null && Guards.TryGetValue(c, out guard) ? guard : null;
        }

        public ZNetView Net { get { return _nv; } }

        void Awake()
        {
            // The body is registered here, before Start, so lookups work as soon as the object
            // exists. The result of TryParse is ignored: Camp is filled whenever the name carries
            // the guard prefix, even when no guard band exists, and stays null otherwise, which
            // makes Start do nothing.
            Body = GetComponent<Humanoid>();
            Ai = GetComponent<MonsterAI>();
            _nv = GetComponent<ZNetView>();
            CampGuardPrefabs.TryParse(gameObject.name, out Camp);
            if (Body != null)
                Guards[Body] = this;
        }

        void OnDestroy()
        {
            // Unregistering here keeps destroyed bodies out of the static map.
            if (Body != null)
                Guards.Remove(Body);
        }

        void Start()
        {
            // Without a parsed camp, a body and a valid network view, the guard gets no look, no
            // gear and no visual setup.
            if (Camp == null || Body == null || _nv == null || !_nv.IsValid()) return;
            Place();
            ZDO zdo = _nv.GetZDO();
            // A stored seed wins. A value of 0 means none is stored, so the fallback hash of the
            // ZDO id is forced odd with | 1 and can never be 0 itself.
            int seed = zdo.GetInt(KeySeed, 0);
            if (seed == 0)
                seed = zdo.m_uid.GetHashCode() | 1;
            Look = Resolve(Camp, seed);
            Arm();
            VisEquipment visEq = GetComponent<VisEquipment>();
            // Only the owner re-runs the game's visual setup through reflection, which fires the
            // postfix below. It comes after Resolve and Arm, so the look and the shield are both
            // in place by then.
            if (_nv.IsOwner() && visEq != null)
                SetupVis.Invoke(Body, new object[] { visEq, false });
        }

        /// <summary>Camp position and leash sizes from the registry, taken once.</summary>
        public bool Place()
        {
            // Returns true at once after the first success. A camp missing from the registry
            // leaves _placed false, so a later call retries.
            if (_placed) return true;
            Camps.Camp registeredCamp = Camps.Get(Camp);
            if (registeredCamp == null) return false;
            Center = registeredCamp.Position;
            Area = GuardServer.AreaOf(registeredCamp);
            Edge = GuardServer.EdgeOf(registeredCamp);
            _placed = true;
            return true;
        }

        /// <summary>Weapon and shield from the band and the look; only the shield is equipped here.</summary>
        void Arm()
        {
            if (_armed || Look == null) return;
            // The flag is set before any gear is built, so a partial result (no band, no weapon
            // data) is not retried unless TestArm clears it.
            _armed = true;
            HumanRoster.Band band = HumanRoster.GuardBand(Camp);
            Inventory inv = Body.GetInventory();
            if (band != null && Look.Weapon != null)
            {
                // The weapon is built from the band with the camp's DamageOf value. It is only
                // added to the inventory here, not equipped.
                ItemDrop.ItemData.SharedData shared = HumanGear.Weapon(band, Look.Weapon, "melee", CampGuardPrefabs.DamageOf(Camp), "guard");
                ItemDrop.ItemData weapon = shared == null ? null : HumanGear.Make(Look.Weapon, shared);
                if (weapon != null)
                    inv.AddItem(weapon);
            }
            ItemDrop.ItemData shield = Look.Shield == null ? null : HumanGear.Make(Look.Shield, null);
            // The shield is equipped only if the inventory accepted it.
            if (shield != null && inv.AddItem(shield))
                Body.EquipItem(shield, false);
        }

        void Update()
        {
            if (TrailOn && Time.time >= NextTrail)
            {
                // The trail takes a sample every 0.2 seconds and stops at 600 points, about two
                // minutes of movement.
                NextTrail = Time.time + 0.2f;
                if (Trail.Count < 600)
                    Trail.Add(transform.position);
            }
            if (Time.time < _nextRegen || _nv == null || !_nv.IsValid() || !_nv.IsOwner() || Body == null || Body.IsDead())
                return;
            // The next tick is scheduled before the health and target checks, so those checks also
            // run at most once a second.
            _nextRegen = Time.time + 1f;
            // A guard whose AI has a target does not regenerate, however long ago it was hit.
            if (Body.GetHealth() >= Body.GetMaxHealth() || (Ai != null && AiTarget(Ai) != null))
                return;
            // Idle state counts as resting at the post. Example with 450 max health: at the post
            // it heals 112.5 per tick after 3 seconds unhurt, and elsewhere 22.5 per tick after 10
            // seconds.
            bool atPost = State == GuardAI.State.Idle;
            if (Time.time - LastHurt < (atPost ? PostRegenDelay : RegenDelay))
                return;
            Body.Heal(Body.GetMaxHealth() * (atPost ? PostRegenShare : RegenShare), false);
        }

        /// <summary>Test hook: strips weapons and shields, then grants the band's bow or
        /// re-arms the melee loadout.</summary>
        public bool TestArm(string kind)
        {
            HumanRoster.Band band = HumanRoster.GuardBand(Camp);
            if (band == null || Body == null)
                return false;
            Inventory inv = Body.GetInventory();
            Body.UnequipAllItems();
            // The matches are copied with ToList before removal, so the inventory is not changed
            // while it is being enumerated.
            foreach (ItemDrop.ItemData item in inv.GetAllItems().Where(i => i.IsWeapon() || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield).ToList())
                inv.RemoveItem(item);
            if (kind == "bow")
            {
                // This path returns false, with the guard left stripped, when the band lists no
                // bow or the inventory rejects the bow.
                string prefab = HumanGear.First(band.Bow);
                ItemDrop.ItemData.SharedData bow = prefab == null ? null : HumanGear.Weapon(band, prefab, "bow", CampGuardPrefabs.DamageOf(Camp), "guard");
                ItemDrop.ItemData granted = bow == null ? null : HumanGear.Make(prefab, bow);
                if (granted == null || !inv.AddItem(granted))
                    return false;
                Body.EquipItem(granted, false);
                return true;
            }
            _armed = false;   // forced re-wield
            Arm();
            return true;
        }

        /// <summary>Paints the guard's look onto its VisEquipment after the game's own setup.</summary>
        [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
        [HarmonyPostfix]
        static void Humanoid_SetupVisEquipment(Humanoid __instance, VisEquipment visEq)
        {
            // Players and non-guards are skipped, and the empty-map check makes the postfix nearly
            // free when no guards exist.
            if (visEq == null || __instance is Player || Guards.Count == 0)
                return;
            CampGuard guard = Of(__instance);
            if (guard?.Look != null)
                HumanEnemy.Apply(guard.Look, visEq);
        }

        static uint Hash(int seed, int salt)
        {
            // Each salt hashes a different string built from the seed, which gives each trait its
            // own value. Invariant culture formats the digits the same way on every machine.
            return NpcOutfits.Hash("guard:" + seed.ToString(CultureInfo.InvariantCulture) + ":" + salt);
        }

        static int Pick(int seed, int salt, int count)
        {
            // An empty or negative count gives 0. Otherwise the result is the hash modulo count:
            // for example, a hash of 1234 with a count of 100 gives 34.
            return count <= 0 ? 0 : (int)(Hash(seed, salt) % (uint)count);
        }

        /// <summary>The look for a spawn seed: model, hair, beard and colours from the seed,
        /// gear from the camp's guard kit, falling back to the band's melee weapon and shield.</summary>
        public static HumanLook Resolve(string campId, int seed)
        {
            // Model 1 is chosen when the first pick is below 33 of 100, so about a third of guards
            // get it.
            HumanLook look = new HumanLook { Model = Pick(seed, 1, 100) < 33 ? 1 : 0 };
            List<string> hairs = NpcOutfits.Styles("Hair");
            List<string> beards = NpcOutfits.Styles("Beard");
            // Model 1 always gets hair when any styles exist. Model 0 goes without hair when the
            // pick is below 10.
            look.Hair = hairs.Count > 0 && (look.Model == 1 || Pick(seed, 2, 100) >= 10) ? hairs[Pick(seed, 3, hairs.Count)] : null;
            // Beards appear only on model 0, when the pick is below 85 of 100.
            look.Beard = look.Model == 0 && beards.Count > 0 && Pick(seed, 4, 100) < 85 ? beards[Pick(seed, 5, beards.Count)] : null;
            look.HairColor = HairColours[Pick(seed, 6, HairColours.Length)];
            // The low 16 bits give tan in 0 to 1. Squaring it and scaling by 0.75 keeps most skins
            // pale: tan 0.5 moves only 18.75% of the way from white toward the dark tone.
            float tan = (Hash(seed, 7) & 65535u) / 65535f;
            look.Skin = Vector3.Lerp(Vector3.one, new Vector3(0.45f, 0.33f, 0.25f), tan * tan * 0.75f);
            NpcOutfits.GuardKit(campId, out string helmet, out string chest, out string legs, out string cape, out string weapon, out string shield);
            look.Helmet = HumanGear.First(helmet);
            look.Chest = HumanGear.First(chest);
            look.Legs = HumanGear.First(legs);
            look.Cape = HumanGear.First(cape);
            // The camp's kit slots win. Otherwise the weapon and shield fall back to the band's
            // first melee entry and its shield.
            look.Weapon = HumanGear.First(weapon) ?? HumanGear.First(HumanRoster.GuardBand(campId)?.Melee[0]);
            look.Shield = HumanGear.First(shield) ?? HumanGear.First(HumanRoster.GuardBand(campId)?.Shield);
            return look;
        }

        /// <summary>
        /// Reads MonsterAI's m_targetCreature field through Harmony. Update uses it to tell whether
        /// the AI currently has a target.
        /// </summary>
        public static readonly AccessTools.FieldRef<MonsterAI, Character> AiTarget =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        /// <summary>
        /// Keyed by the Humanoid body; Awake fills it and OnDestroy empties it.
        /// </summary>
        static readonly Dictionary<Character, CampGuard> Guards = new Dictionary<Character, CampGuard>();
        /// <summary>
        /// Reflected handle to Humanoid.SetupVisEquipment, invoked from Start.
        /// </summary>
        static readonly MethodInfo SetupVis = AccessTools.Method(typeof(Humanoid), "SetupVisEquipment");
    }
}
