using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using ValheimMMO.Humans;

// Traders and their escorts.
//
//   TraderUnit    sits on every trader and escort prefab: picks a look, arms
//                 the weapon and shield and regenerates between fights. Its
//                 patches keep other AI from fighting a trader unless the
//                 trader is being threatened, and keep merchants at their stall.
namespace ValheimMMO.Npcs.Traders
{
    [HarmonyPatch]
    public class TraderUnit : MonoBehaviour
    {
        public const string KeySeed = "ValheimMMO.TraderSeed";
        public const string KeyTag = "ValheimMMO.Trader";
        private const float RegenDelay = 8f, RegenOut = 0.02f, RegenIn = 0.003f;

        // How far from its post a trader or an escort treats a creature as a threat.
        public const float TraderReach = 12f, EscortReach = 28f;

        // How close to its stall a merchant counts as arrived.
        public const float MarketApproach = 1f;
        static readonly Dictionary<Character, TraderUnit> Units = new Dictionary<Character, TraderUnit>();
        public string Trader;
        public bool Escort;
        public TraderDef Def;
        public HumanLook Look;
        public Humanoid Body;
        public MonsterAI Ai;
        public float LastHurt = -10000f;
        public Character LastAttacker;

        static readonly MethodInfo SetupVis =
            AccessTools.Method(typeof(Humanoid), "SetupVisEquipment");

        public static int Count { get { return Units.Count; } }

        public static IEnumerable<TraderUnit> All { get { return Units.Values; } }

        public static TraderUnit Of(Character c)
        {
            TraderUnit u; return c != null && Units.Count > 0 && Units.TryGetValue(c, out u) ? u : null;
        }

        public static bool IsUnit(Character c) { return Of(c) != null; }

        ZNetView _nv;
        bool _armed;
        float _nextRegen;

        void Awake()
        {
            Body = GetComponent<Humanoid>();
            Ai = GetComponent<MonsterAI>();
            _nv = GetComponent<ZNetView>();
            TraderPrefabs.TryParse(gameObject.name, out Trader, out Escort);
            Def = TraderData.Get(Trader);

            // A dedicated server has no chat to open, so it drops the component.
            var npc = GetComponent<QuestNpc>();
            if (npc != null && ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                Destroy(npc);
                npc = null;
            }
            if (npc != null) npc.Def = TraderData.DefOf(Trader);

            // Units is keyed by body, and OnDestroy removes the entry again.
            if (Body != null) Units[Body] = this;
        }

        void OnDestroy()
        {
            if (Body != null) Units.Remove(Body);
            // Drops the stall spot with the body, so the patch never looks up a destroyed AI.
            if (Ai != null) MarketSpots.Remove(Ai);
        }

        // Where a merchant stands while its market is open.
        static readonly Dictionary<BaseAI, Vector3> MarketSpots = new Dictionary<BaseAI, Vector3>();

        // Reference to BaseAI.MoveTo(float, Vector3, float, bool)
        static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo"));

        public static void SetMarketSpot(BaseAI ai, Vector3? spot)
        {
            if (ai == null) return;
            // Passing null closes the market for this AI, so it goes back to wandering freely.
            if (spot.HasValue) MarketSpots[ai] = spot.Value; else MarketSpots.Remove(ai);
        }

        // BaseAI.IdleMovement is what an unarmed merchant does all day: walk a
        // few steps round a point. While a market is open that point is the
        // stall, so a merchant away from it walks back instead.
        // Prefix and return true, or the merchants stop wandering.
        [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
        [HarmonyPrefix]
        static bool BaseAI_IdleMovement(BaseAI __instance, float dt)
        {
            if (MarketSpots.Count == 0 || __instance == null) return true;
            Vector3 spot;
            if (!MarketSpots.TryGetValue(__instance, out spot)) return true;

            float d = Utils.DistanceXZ(__instance.transform.position, spot);
            // Within 1 m of the stall, or when MoveTo could not be bound, the vanilla idle
            // wandering runs.
            if (d <= MarketApproach || MoveTo == null) return true;
            // The last argument makes the merchant run when it is more than 6 m from the stall,
            // and walk when it is closer.
            MoveTo(__instance, dt, spot, 0.3f, d > 6f);
            return false;
        }

        void Start()
        {
            Init();
        }

        void Init()
        {
            if (Look != null || Def == null || Body == null || _nv == null || !_nv.IsValid()) return;

            // A seed per body, so escorts of the same camp do not all look alike.
            var zdo = _nv.GetZDO();
            int seed = zdo.GetInt(KeySeed, 0);
            // GetInt returns 0 when no seed is stored, so a derived seed has its low bit set and
            // can never be 0.
            if (seed == 0) seed = zdo.m_uid.GetHashCode() | 1;

            Look = Escort
                ? World.CampGuard.Resolve(TraderPrefabs.StrongCamp(Def), seed)
                : Resolve(Def);

            Arm();

            // Re-dress the body now that the look is known.
            var vis = GetComponent<VisEquipment>();
            // Only the owner re-runs SetupVisEquipment. Other clients dress the body through the
            // postfix below.
            if (_nv.IsOwner() && vis != null)
                SetupVis.Invoke(Body, new object[] { vis, false });
        }

        // The look a trader is given from its definition.
        public static HumanLook Resolve(TraderDef t)
        {
            var look = t.look ?? new TraderLook();
            // Any model name other than "female" gives model 0.
            var h = new HumanLook { Model = look.model == "female" ? 1 : 0 };
            // When no gear entry matches, a non-empty name is used as it stands. An empty name
            // means none.
            h.Hair = HumanGear.First(look.hair) ?? (string.IsNullOrEmpty(look.hair) ? null : look.hair);
            h.Beard = HumanGear.First(look.beard) ?? (string.IsNullOrEmpty(look.beard) ? null : look.beard);

            Vector3 c;
            if (NpcOutfits.TryColour(look.hairColor, out c)) h.HairColor = c;
            if (NpcOutfits.TryColour(look.skinColor, out c)) h.Skin = c;

            h.Helmet = HumanGear.First(look.helmet);
            h.Chest = HumanGear.First(look.chest);
            h.Legs = HumanGear.First(look.legs);
            h.Cape = HumanGear.First(look.cape);
            h.Weapon = HumanGear.First(look.weapon);
            h.Shield = HumanGear.First(look.shield);
            return h;
        }

        void Arm()
        {
            // _armed is set before anything is built, so a weapon that fails to build is not
            // retried and items are never added twice.
            if (_armed || Look == null) return;
            _armed = true;

            var guard = HumanRoster.GuardBand(TraderPrefabs.StrongCamp(Def)) ?? HumanRoster.All[0];
            var inv = Body.GetInventory();

            // Escorts and traders get their own weapon damage.
            if (Look.Weapon != null)
            {
                var data = HumanGear.Weapon(guard, Look.Weapon, "melee", TraderPrefabs.DamageOf(Def, Escort), (Escort ? "trader_escort_" : "trader_") + Trader);
                var item = data == null ? null : HumanGear.Make(Look.Weapon, data);
                if (item != null) inv.AddItem(item);
            }

            var shield = Look.Shield == null ? null : HumanGear.Make(Look.Shield, null);
            // The shield is equipped only if the inventory accepted it.
            if (shield != null && inv.AddItem(shield)) Body.EquipItem(shield, false);
        }

        public bool IsOwner { get { return _nv != null && _nv.IsValid() && _nv.IsOwner(); } }
        public ZNetView View { get { return _nv; } }

        // True while it was hurt recently or its AI has a target.
        public bool Fighting { get { return Body != null && !Body.IsDead() && (Time.time - LastHurt < 8f || (Ai != null && World.CampGuard.AiTarget(Ai) != null)); } }

        void Update()
        {
            // Init returns early until the ZDO is valid, so it is retried every frame until a look
            // exists.
            if (Look == null) Init();
            // Regen ticks at most once a second, and only on the owner.
            if (Time.time < _nextRegen || !IsOwner || Body == null || Body.IsDead()) return;
            _nextRegen = Time.time + 1f;

            float max = Body.GetMaxHealth();
            if (Body.GetHealth() >= max) return;
            // Slow regen in a fight, faster out of it.
            Body.Heal(max * (Fighting ? RegenIn : RegenOut), false);
        }

        // True when `other` should be treated as a fight by this trader.
        static bool Fights(TraderUnit u, Character other)
        {
            if (other is Player || IsUnit(other) || World.GuardServer.IsHostileCreature(other) == false) return false;

            // Measured from the body's known position on the server, else from here.
            Vector3 watch = TraderServer.BodyPosition(u.Trader) ?? u.transform.position;
            // Escorts watch 28 m and traders 12 m. A creature that hurt the unit in the last 20 s
            // counts at any distance.
            return Utils.DistanceXZ(other.transform.position, watch) < (u.Escort ? EscortReach : TraderReach)
                // or whatever hurt it recently
                || (u.LastAttacker == other && Time.time - u.LastHurt < 20f);
        }

        // Runs for every enemy check BaseAI makes.
        [HarmonyPatch(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) })]
        [HarmonyPostfix]
        static void BaseAI_IsEnemy(Character a, Character b, ref bool __result)
        {
            if (Units.Count == 0 || a == null || b == null) return;
            var ua = Of(a);
            var ub = Of(b);
            if (ua == null && ub == null) return;

            // Two traders or escorts are never enemies of each other.
            if (ua != null && ub != null) { __result = false; return; }
            var u = ua ?? ub;
            var other = ua != null ? b : a;

            if (other is Player) { __result = false; return; }

            // A trader only fights what threatens it.
            if (ua != null)
            {
                // On the trader's side the vanilla result is replaced outright, so it attacks only
                // what Fights accepts.
                __result = Fights(u, other);
                return;
            }

            // Event creatures leave traders alone.
            if (__result && ValheimMMO.WorldEvents.WorldEventPatches.IsEventCreature(other))
                __result = false;
        }

		/// <summary>
		/// Owner: something hits a trader or escort body. Players, other traders,
		/// guards, tamed creatures and event creatures do no damage; anything
		/// else is remembered as the attacker.
		/// </summary>
        // Priority First: the hit is refused before other mods' prefixes see it.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        static bool Character_RPC_Damage(Character __instance, HitData hit, out float __state)
        {
            // -1 tells the postfix that this hit was not counted. Any other value is the health
            // just before the hit.
            __state = -1f;
            if (hit == null || Units.Count == 0 || __instance == null || __instance is Player) return true;
            var u = Of(__instance);
            if (u == null || !u.IsOwner) return true;
            var attacker = hit.GetAttacker();
            if (attacker == null) return true;

            if (attacker is Player || IsUnit(attacker) || World.CampGuard.IsGuard(attacker) || attacker.IsTamed()
                || ValheimMMO.WorldEvents.WorldEventPatches.IsEventCreature(attacker))
            {
				// Returning false skips the original RPC_Damage, but lower-priority prefixes still
				// run, and they now see a hit with no attacker and no damage.
				hit.m_attacker = ZDOID.None;
				hit.m_damage = default(HitData.DamageTypes);
				return false;
			}
            u.LastHurt = Time.time;
            u.LastAttacker = attacker;
            __state = __instance.GetHealth();
            TraderServer.OnUnitHurt(u, attacker);
            return true;
		}

		[HarmonyPatch(typeof(Character), "RPC_Damage")]
		[HarmonyPostfix]
		static void Character_RPC_Damage_Post(Character __instance, float __state)
		{
			if (__state < 0f) return;
			// Max(1, …) keeps a zero max health from dividing by zero. For example, 150 of 300
			// health reports 0.5. Only traders report their health this way, not escorts.
			var u = Of(__instance); if (u != null && !u.Escort && !__instance.IsDead())
				TraderServer.OnTraderHealth(u, __instance.GetHealth() / Mathf.Max(1f, __instance.GetMaxHealth()));
		}

        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPrefix]
        static void Character_OnDeath(Character __instance, HitData ___m_lastHit)
        {
            if (Units.Count == 0 || __instance is Player) return;
            var u = Of(__instance);
            if (u == null || !u.IsOwner) return;
            // Clears the attacker on the last hit before the original OnDeath runs with it.
            if (___m_lastHit != null) ___m_lastHit.m_attacker = ZDOID.None;
            TraderServer.OnUnitDied(u);
        }

        // Re-dress a trader body whenever the game sets up its visible equipment.
        [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
        [HarmonyPostfix]
        static void Humanoid_SetupVisEquipment(Humanoid __instance, VisEquipment visEq)
        {
            if (visEq == null || __instance is Player || Units.Count == 0) return;
            var u = Of(__instance);
            if (u != null && u.Look != null) HumanEnemy.Apply(u.Look, visEq);
        }

        [HarmonyPatch(typeof(Character), "GetHoverText")]
        [HarmonyPostfix]
        static void Character_GetHoverText(Character __instance, ref string __result)
        {
            if (Units.Count == 0) return;
            var u = Of(__instance);
            // Escorts and dead traders keep the game's own hover text.
            if (u == null || u.Escort || __instance.IsDead()) return;

            var npc = u.GetComponent<QuestNpc>();
            if (npc != null && npc.Def != null) __result = npc.GetHoverText();
        }
    }
}
