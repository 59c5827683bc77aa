/*
 * Gives a quest objective's character its identity, behaviour and props, and lets static Harmony
 * patches find that character's companion. Awake registers the body's Character in a static map
 * and OnDestroy removes it, so the patches can look up a companion with Of. Start and a
 * half-second Update call Resolve until the ZDO holds a "questId#index" key, which then fixes the
 * objective, name and look. On the owner, the MonsterAI update either walks toward the ZDO goal or
 * stands still facing a player. Carts and props are local objects with their physics removed, and
 * the cart is repositioned every LateUpdate.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Humans;
using ValheimMMO.Npcs;
using ValheimMMO.World;

namespace ValheimMMO.Quests
{
    // The body behind a quest objective's character: it learns from its ZDO which
    // objective it stands for, wears that objective's look, is held or walked by its
    // owner, and may carry a prop or pull a cart.
    [HarmonyPatch]
    public class QuestCompanion : MonoBehaviour
    {
        // ZDO keys shared with the quest run code.
        public const string KeyRun = "ValheimMMO.QuestRun";
        /// <summary>
        /// Holds "questId#index", for example "q1#2" for objective 2 of quest "q1"; Resolve parses
        /// it.
        /// </summary>
        public const string KeyObjective = "ValheimMMO.QuestNpc";
        /// <summary>
        /// When true, the companion takes no damage, is skipped as an AI target, does not walk,
        /// drops its cart, and its hover text offers freeing.
        /// </summary>
        public const string KeyBound = "ValheimMMO.QuestBound";
        /// <summary>
        /// Walk target; when missing, MoveTo is given the body's own position.
        /// </summary>
        public const string KeyGoal = "ValheimMMO.QuestGoal";
        public const string KeyWalk = "ValheimMMO.QuestWalk";
        /// <summary>
        /// Max health override, used only when greater than zero.
        /// </summary>
        public const string KeyHealth = "ValheimMMO.QuestHealth";

        /// <summary>
        /// Keyed by the body; filled in Awake and emptied in OnDestroy. The patches test Count == 0
        /// first so they cost almost nothing when no companion exists.
        /// </summary>
        static readonly Dictionary<Character, QuestCompanion> Companions = new Dictionary<Character, QuestCompanion>();
        public static int Count { get { return Companions.Count; } }
        public static IEnumerable<QuestCompanion> All { get { return Companions.Values; } }

        // The companion on a character, or null.
        public static QuestCompanion Of(Character c)
        {
            QuestCompanion qc;
            return c != null && Companions.Count > 0 && Companions.TryGetValue(c, out qc)
                ? qc : null;
        }

        /// <summary>
        /// The full objective key, stored only once Resolve succeeds.
        /// </summary>
        public string Key;
        public QuestDef Quest;
        /// <summary>
        /// Stays -1 until Resolve finds a valid objective.
        /// </summary>
        public int Index = -1;
        public ObjectiveDef Def;
        public Humanoid Body;
        public MonsterAI Ai;
        /// <summary>
        /// Null when LookOf fails, and then the SetupVisEquipment postfix leaves the equipment
        /// alone.
        /// </summary>
        public HumanLook Look;

        ZNetView _nv;
        GameObject _prop;
        GameObject _cart;
        float _cartLift; // from the cart's first-frame bounds: ground its mesh, not its pivot
        Vector3 _hitch;  // the attach point, cart-local
        /// <summary>
        /// Set only by a successful Resolve; after that, Resolve returns true at once.
        /// </summary>
        bool _started;
        /// <summary>
        /// The Time.time before which Update does nothing.
        /// </summary>
        float _nextLook;

        /// <summary>
        /// Null without a valid net view, so every ZDO read below falls back to its default.
        /// </summary>
        public ZDO Zdo { get { return _nv != null && _nv.IsValid() ? _nv.GetZDO() : null; } }
        public bool Bound { get { return Zdo?.GetBool(KeyBound, false) ?? false; } }
        public string Name { get { return Def?.npcName ?? "Traveller"; } }

        /// <summary>
        /// Private BaseAI methods are bound once as open-instance delegates, so the first argument
        /// is the AI the call acts on.
        /// </summary>
        static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo"));
        static readonly Action<BaseAI, Vector3> LookAt =
            AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(
                AccessTools.Method(typeof(BaseAI), "LookAt"));
        static readonly MethodInfo SetupVis = AccessTools.Method(typeof(Humanoid), "SetupVisEquipment");

        void Awake()
        {
            Body = GetComponent<Humanoid>();
            Ai = GetComponent<MonsterAI>();
            _nv = GetComponent<ZNetView>();
            // The MonsterAI patch finds the companion through GetComponent, but Of only works for
            // bodies registered here.
            if (Body != null) Companions[Body] = this;
        }

        void OnDestroy()
        {
            if (Body != null) Companions.Remove(Body);
            // The cart is never parented to the body, so it must be destroyed here explicitly.
            DropCart();
        }

        void DropCart() { if (_cart != null) Destroy(_cart); _cart = null; }

        void Start() { Resolve(); }

        // First call that finds the objective key in the ZDO: say who this body stands
        // for and wear the objective's look. Later calls return at once.
        bool Resolve()
        {
            if (_started) return true;
            // With no ZDO or no key, this returns false and the next Update pass tries again.
            string key = Zdo?.GetString(KeyObjective, "");
            if (string.IsNullOrEmpty(key)) return false;
            // LastIndexOf splits at the final '#', so "a#b#3" gives quest "a#b" and index 3.
            int cut = key.LastIndexOf('#');
            int iv;
            if (cut < 0 || !int.TryParse(key.Substring(cut + 1), out iv)) return false;
            QuestDef q = QuestManager.Get(key.Substring(0, cut));
            // An unknown quest or an out-of-range index leaves _started false, so the next Update
            // pass retries.
            if (q == null || iv < 0 || iv >= q.objectives.Count) return false;
            _started = true; Key = key; Quest = q; Index = iv; Def = q.objectives[iv];
            Body.m_name = Name;
            // A body that carries a prop gets an empty death effect list.
            if (!string.IsNullOrEmpty(Def.prop))
                Body.m_deathEffects = new EffectList();
            Look = LookOf(q, Def, transform.position);
            VisEquipment vis = GetComponent<VisEquipment>();
            // Only the owner reruns SetupVisEquipment, and the postfix below lays Look over it.
            if (_nv.IsOwner() && vis != null && Look != null)
                SetupVis.Invoke(Body, new object[] { vis, false });
            return true;
        }

        // The look a quest character wears, resolved as a quest NPC of the giver's camp.
        // Null when no look resolves; the body then keeps its own.
        public static HumanLook LookOf(QuestDef q, ObjectiveDef obj, Vector3 pos)
        {
            // The giver NPC, looked up only to borrow its camp.
            NpcDef flag = QuestManager.Npc(q.npc);
            // A throwaway NpcDef with role "quest", so the outfit is resolved as it would be for a
            // quest NPC of that camp.
            NpcDef borrowed = new NpcDef
            {
                id = "companion:" + q.id, name = obj.npcName ?? "Traveller",
                title = obj.npcTitle ?? "",
                role = "quest", camp = flag != null ? flag.camp : null,
                look = obj.npcLook,
            };
            NpcAppearance look;
            // Any exception from resolving is logged as a warning and yields null.
            try { look = NpcOutfits.Resolve(borrowed, pos); }
            catch (Exception e) { Plugin.Log.LogWarning("Quest companion " + q.id + ": no look (" + e.Message + ")"); return null; }
            return new HumanLook { Model = look.Model, Hair = look.Hair, Beard = look.Beard,
                                  Skin = look.SkinColor, HairColor = look.HairColor,
                                  Helmet = look.HideHelmet ? null : look.Helmet, Chest = look.Chest,
                                  Legs = look.Legs, Cape = look.Cape };
        }

        // Throttled to twice a second.
        void Update()
        {
            // Runs at most every 0.5 s, and not at all without a body.
            if (Time.time < _nextLook || Body == null) return;
            _nextLook = Time.time + 0.5f;
            // Def is non-null past this point.
            if (!Resolve()) return;
            Body.m_aiSkipTarget = Bound; // a bound companion is not targeted
            // Runs on every pass, so renderers that get turned back on are hidden again.
            if (!string.IsNullOrEmpty(Def.prop)) ShowProp();
            if (!string.IsNullOrEmpty(Def.pullCart)) EnsureCart();
        }

        // Replaces the companion's AI: only the owner drives it, walking it to its goal
        // or holding it still and turning it toward the nearest player.
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool MonsterAI_UpdateAI(MonsterAI __instance, float dt, ref bool __result)
        {
            if (Companions.Count == 0) return true;
            QuestCompanion qc = __instance.GetComponent<QuestCompanion>();
            if (qc == null) return true;
            // A non-owner gets false, and the prefix returns false, so the original AI never runs
            // on that client.
            __result = false;
            ZDO z = qc.Zdo;
            if (z == null || !qc._nv.IsOwner()) return false;
            __result = true;
            // A companion walks only while the walk flag is set and it is not bound. One with a
            // prop never walks and never turns.
            if (z.GetBool(KeyWalk, false) && !z.GetBool(KeyBound, false))
            {
                if (string.IsNullOrEmpty(qc.Def?.prop))
                {
                    MoveTo(__instance, dt, z.GetVec3(KeyGoal, qc.transform.position), 1f, false);
                    return false;
                }
            }
            __instance.StopMoving();
            // Looks for the closest player within 12 units.
            Player q = Player.GetClosestPlayer(qc.transform.position, 12f);
            if (q != null && string.IsNullOrEmpty(qc.Def?.prop))
                LookAt(__instance, q.transform.position);
            return false;
        }

        // A bound companion takes no damage; otherwise only hits without an attacker,
        // or from attackers that are not players, tamed, guards or companions, land.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Character_RPC_Damage(Character __instance, HitData hit)
        {
            // Players are never affected by this patch.
            if (Companions.Count == 0 || __instance is Player) return true;
            QuestCompanion qc = Of(__instance);
            if (qc == null) return true;
            // Returning false skips the original, so the hit is dropped.
            if (qc.Bound) return false;
            Character atk = hit?.GetAttacker();
            // For example, a hit from an untamed wolf lands, while a hit from a player or a camp
            // guard is dropped.
            return atk == null
                || (!atk.IsPlayer() && !atk.IsTamed() && !CampGuard.IsGuard(atk) && Of(atk) == null);
        }

        // A health stored in the ZDO overrides the body's max health.
        [HarmonyPatch(typeof(Character), "GetMaxHealthBase")]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void Character_GetMaxHealthBase(Character __instance, ref float __result)
        {
            if (Companions.Count == 0 || __instance is Player) return;
            // An absent or zero value keeps the base max health.
            float hp = Of(__instance)?.Zdo?.GetFloat(KeyHealth, 0f) ?? 0f;
            if (hp > 0f) __result = hp;
        }

        // Lays the companion's look over its visible equipment.
        [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
        [HarmonyPostfix]
        static void Humanoid_SetupVisEquipment(Humanoid __instance, VisEquipment visEq)
        {
            if (visEq == null || __instance is Player || Companions.Count == 0) return;
            QuestCompanion qc = Of(__instance);
            // The look is applied on top of whatever the original method set up.
            if (qc?.Look != null) HumanEnemy.Apply(qc.Look, visEq);
        }

        /// <summary>
        /// Non-companions may get a capture hint. Companions show their name and title, and when
        /// bound, either a hold-to-use prompt with the objective's verb or a plain bound line.
        /// </summary>
        [HarmonyPatch(typeof(Character), "GetHoverText")]
        [HarmonyPostfix]
        static void Character_GetHoverText(Character __instance, ref string __result)
        {
            if (__instance is Player) return;
            QuestCompanion qc = Of(__instance);
            if (qc == null)
            {
                string src = QuestRunClient.CaptureHint(__instance);
                if (src != null) __result = Localization.instance != null ? Localization.instance.Localize(src) : src;
                return;
            }
            if (qc.Def == null) return;
            string text = qc.Name + "\n<color=#c8c8c8>" + qc.Def.npcTitle + "</color>";
            if (qc.Bound)
                text += QuestRunClient.CanFree(Player.m_localPlayer, qc)
                    ? "\n[<color=yellow><b>Hold $KEY_Use</b></color>] " + (qc.Def.action ?? "Cut the ropes")
                    : "\n<color=#9d9d9d>Bound and gagged</color>";
            // Localize expands $-tokens such as $KEY_Use. Without a Localization instance the raw
            // text is shown.
            __result = Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        /// <summary>
        /// Handles only a local player's tap, not a hold. When TryFree or TryCapture reports
        /// success, returning false skips the normal interaction.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Interact", new Type[] { typeof(GameObject), typeof(bool), typeof(bool) })]
        [HarmonyPrefix]
        static bool Player_Interact(Player __instance, GameObject go, bool hold)
        {
            if (hold || go == null || __instance != Player.m_localPlayer) return true;
            Character ch = go.GetComponentInParent<Character>();
            if (ch == null || ch is Player) return true;
            QuestCompanion qc = Of(ch);
            return qc != null
                ? !QuestRunClient.TryFree(__instance, qc)
                : !QuestRunClient.TryCapture(__instance, ch);
        }

        // The pulled cart is a local copy without physics, set behind the body every frame.
        public bool PullingCart { get { return _cart != null; } }
        public GameObject CartObject { get { return _cart; } }
        /// <summary>
        /// Filled by the spawn callback, before the joints that identify the wheels are destroyed.
        /// </summary>
        readonly List<Wheel> _wheels = new List<Wheel>();
        sealed class Wheel { public Transform T; public Vector3 Axis; public float Radius; }
        void EnsureCart()
        {
            // There is no cart for a dead or bound body, and LateUpdate drops an existing cart in
            // those cases.
            if (_cart != null || Body == null || Body.IsDead() || Bound) return;
            if (!LocalPrefab.CanFind) return;
            GameObject go = LocalPrefab.Find(Def.pullCart);
            if (go == null) return;
            // Tow point: the cart's attach point, flattened.
            Vagon vagon = go.GetComponent<Vagon>();
            // Used when the cart has no Vagon attach point: 2.2 units along local forward.
            Vector3 hitch = new Vector3(0f, 0f, 2.2f);
            if (vagon != null && vagon.m_attachPoint != null)
                hitch = go.transform.InverseTransformPoint(vagon.m_attachPoint.position);
            hitch.y = 0f;
            // A hitch shorter than 1 unit, including the zero vector, falls back to the default.
            if (hitch.sqrMagnitude < 1f) hitch = new Vector3(0f, 0f, 2.2f); // no usable attach point
            _hitch = hitch;
            // Spawns the cart behind the body at the hitch distance, so the first PlaceCart moves
            // it very little.
            Vector3 seat = transform.position - transform.forward * hitch.magnitude;
            _cart = LocalPrefab.Spawn(Def.pullCart, seat,
                Quaternion.LookRotation(transform.forward),
                delegate (GameObject c)
                {
                    // Wheels are found by their joints before the physics is stripped.
                    _wheels.Clear();
                    // Each child Joint counts as a wheel. Its radius is the largest renderer
                    // extent beneath it, clamped to 0.2–1.5.
                    foreach (Joint wj in c.GetComponentsInChildren<Joint>(true))
                    {
                        if (wj.transform == c.transform) continue;
                        float rad = 0f;
                        foreach (Renderer r in wj.GetComponentsInChildren<Renderer>(true))
                            rad = Mathf.Max(rad, Mathf.Max(r.bounds.extents.x,
                                  Mathf.Max(r.bounds.extents.y, r.bounds.extents.z)));
                        // A near-zero joint axis falls back to local right.
                        Vector3 axis = wj.axis.sqrMagnitude > 0.001f ? wj.axis.normalized : Vector3.right;
                        if (!_wheels.Exists(w => w.T == wj.transform))
                            _wheels.Add(new Wheel { T = wj.transform, Axis = axis,
                                                    Radius = Mathf.Clamp(rad, 0.2f, 1.5f) });
                    }
                    // With joints, rigidbodies and colliders removed, the cart is purely visual
                    // and is moved only by PlaceCart.
                    foreach (Joint joint in c.GetComponentsInChildren<Joint>(true))
                        DestroyImmediate(joint);
                    foreach (Rigidbody rb in c.GetComponentsInChildren<Rigidbody>(true))
                        DestroyImmediate(rb);
                    foreach (Collider col in c.GetComponentsInChildren<Collider>(true))
                        DestroyImmediate(col);
                });
            // If the spawn failed, stale wheels are cleared and a later Update pass tries again.
            if (_cart == null) { _wheels.Clear(); return; }
            _cartLift = 0f;
            Renderer[] rs = _cart.GetComponentsInChildren<Renderer>(true);
            if (rs.Length > 0)
            {
                Bounds b = rs[0].bounds;
                foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                // The pivot's height above the lowest renderer point, clamped to 0–3. For example,
                // a pivot at y 10.4 with bounds min 10.0 gives a lift of 0.4.
                _cartLift = Mathf.Clamp(_cart.transform.position.y - b.min.y, 0f, 3f);
            }
            PlaceCart(true);
        }

        // Follows the body after it has moved this frame.
        void LateUpdate()
        {
            if (_cart == null) return;
            // The cart is removed once the body is gone, dead or bound.
            if (Body == null || Body.IsDead() || Bound) { DropCart(); return; }
            PlaceCart(false);
        }

        // Turns the cart so its attach point faces the body (at once on the first
        // placement, smoothly after), keeps the attach point at the body and sets
        // the cart on the ground.
        void PlaceCart(bool snap)
        {
            Transform cart = _cart.transform;
            Vector3 to = transform.position;
            Vector3 fwd = to - cart.position; fwd.y = 0f;
            // Keeps the previous direction usable when the cart sits almost on the body.
            if (fwd.sqrMagnitude < 0.01f) fwd = transform.forward;
            // Faces the body, then undoes the hitch's local direction, so the cart-local hitch
            // points at the body. With hitch (0,0,2.2) the inverse is the identity and the cart's
            // forward faces the body.
            Quaternion heading = Quaternion.LookRotation(fwd.normalized, Vector3.up)
                               * Quaternion.Inverse(Quaternion.LookRotation(_hitch.normalized, Vector3.up));
            cart.rotation = snap ? heading
                : Quaternion.Slerp(cart.rotation, heading, 1f - Mathf.Exp(-6f * Time.deltaTime));
            // Places the cart so that its rotated hitch lands on the body.
            Vector3 travel = to - cart.rotation * _hitch;
            float ground = travel.y;
            float g;
            // Without a ground height, the height derived from the body is kept.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(travel, out g))
                ground = g;
            Vector3 pos = cart.position;
            cart.position = new Vector3(travel.x, ground + _cartLift, travel.z);
            // The wheels turn only on smooth follow updates, not on the first snap.
            if (!snap) TurnWheels(cart.position - pos, fwd.normalized);
        }

        // Spins the wheels by the horizontal distance travelled along the heading.
        void TurnWheels(Vector3 moved, Vector3 heading)
        {
            if (_wheels.Count == 0) return;
            moved.y = 0f;
            // The signed distance along the heading, negative when rolling backward.
            float rev = Vector3.Dot(moved, heading);
            if (Mathf.Abs(rev) < 0.0005f) return;
            Vector3 right = Vector3.Cross(Vector3.up, heading);
            foreach (Wheel w in _wheels)
            {
                if (w.T == null) continue;
                // Flips the spin for wheels whose axis points left, so every wheel rolls the same
                // way.
                float s = Vector3.Dot(w.T.TransformDirection(w.Axis), right) >= 0f ? 1f : -1f;
                // The angle is distance divided by radius, in degrees. For example, 0.5 units
                // moved on a 0.5 radius wheel gives 1 rad, about 57.3°.
                w.T.localRotation *= Quaternion.AngleAxis(s * rev / w.Radius * Mathf.Rad2Deg, w.Axis);
            }
        }

        // Spawns the first prop candidate that exists, without physics, on the body,
        // and hides every other renderer of the body.
        void ShowProp()
        {
            if (_prop == null)
            {
                // Tries candidates in order, for example "A|B" tries "A" first and uses "B" only
                // if "A" gives nothing.
                foreach (string candidate in Def.prop.Split('|'))
                {
                    _prop = LocalPrefab.Spawn(candidate.Trim(), transform.position, transform.rotation,
                        delegate (GameObject p)
                        {
                            foreach (Joint j in p.GetComponentsInChildren<Joint>(true)) DestroyImmediate(j);
                            foreach (Rigidbody rb in p.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(rb);
                            foreach (Collider col in p.GetComponentsInChildren<Collider>(true)) DestroyImmediate(col);
                        });
                    if (_prop != null) break;
                }
                // If no candidate spawned, the next Update pass tries again.
                if (_prop == null) return;
                _prop.transform.SetParent(transform, true);
                _prop.transform.localPosition = Vector3.zero;
            }
            // Hides every enabled renderer of the body outside the prop's hierarchy, so only the
            // prop stays visible.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                if (r.enabled && !r.transform.IsChildOf(_prop.transform))
                    r.enabled = false;
        }
    }
}
