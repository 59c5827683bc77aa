/*
 * Hooks Valheim's MonsterAI and Character damage handling with Harmony so that open-world
 * creatures take their target from a threat table kept by Threat, and adds leashing, evading,
 * calls for help, a single flee and out-of-reach reactions. The damage postfix feeds the tables.
 * The UpdateTarget prefix writes each table's top into MonsterAI's private target fields, and the
 * postfix strips Valheim's own player picks in protected, calm or arena cases. Tick does RPC
 * registration, aggro rules and client heal batching on every call, but runs upkeep only every
 * half second, and only for tables of creatures this peer owns. An evade moves a creature into
 * Returning, where the UpdateAI prefix walks it home at full health and its owner skips incoming
 * damage until EndReturn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Party;

namespace ValheimMMO.World
{
    /// <summary>
    /// Threat-based enemy targeting for the open world: a creature fights whoever has built the
    /// most threat (damage, healing, taunts), re-decided as threat shifts, with a party Tank
    /// holding it more easily. Engaged creatures also leash, evade, call their kin and react to
    /// targets out of their reach. Valheim's own target logic stays for creatures with no threat
    /// entry and for those that keep their own rules.
    ///
    /// Healing reports go from the client that performed the heal; the threat modifier is
    /// mirrored on the player's ZDO, so whoever owns the creature can read both.
    /// </summary>
    [HarmonyPatch]
    public static class CreatureAI
    {
        /// <summary>
        /// ZDO int set to 1 by Evade and back to 0 by EndReturn or Tick's cleanup. IsEvading falls
        /// back to it, so a peer without the creature's Returning entry can still see that it is
        /// evading.
        /// </summary>
        public const string EvadeKey = "ValheimMMO.Evading";

        /// <summary>
        /// Settings bound in Bind. Those read in this class go through ?. with a fallback equal to
        /// the bound default, so the code behaves as if on defaults before Bind has run.
        /// </summary>
        internal static ConfigEntry<float> TankSpecThreat;
        internal static ConfigEntry<float> TankRoleThreat;
        internal static ConfigEntry<float> HealThreat;
        internal static ConfigEntry<float> TauntSeconds;
        internal static ConfigEntry<float> MeleeSwitch;
        internal static ConfigEntry<float> RangedSwitch;
        internal static ConfigEntry<float> MeleeRange;
        internal static ConfigEntry<float> TauntExtra;
        internal static ConfigEntry<float> ThreatDecayAfter;
        internal static ConfigEntry<float> ThreatDecayPerSecond;
        internal static ConfigEntry<bool> Tactics;
        internal static ConfigEntry<float> LeashDistance;
        internal static ConfigEntry<float> OutOfRangeSeconds;
        internal static ConfigEntry<float> CombatTimeout;
        internal static ConfigEntry<float> SocialRadius;
        internal static ConfigEntry<float> UnreachableSeconds;
        internal static ConfigEntry<float> PerchHeight;
        internal static ConfigEntry<float> FleeSeconds;
        internal static ConfigEntry<float> ReturnSeconds;
        internal static ConfigEntry<float> EvadeMinSeconds;
        internal static ConfigEntry<float> EvadeCalmSeconds;
        internal static ConfigEntry<float> UnreachableGraceSeconds;
        internal static ConfigEntry<int> SocialMax;
        internal static ConfigEntry<int> GreydwarfSocialMax;
        internal static ConfigEntry<float> GreydwarfSight;

        /// <summary>
        /// _nextTick throttles Tick's upkeep to one pass per TickEvery. _lastTick gives the elapsed
        /// time handed to Upkeep as dt.
        /// </summary>
        static float _nextTick;
        static float _lastTick;
        const float TickEvery = 0.5f;
        /// <summary>
        /// Edge-to-edge gap under which a creature at about its target's height counts as able to
        /// reach it. EndReturn also uses it as the distance from home it tolerates without
        /// teleporting.
        /// </summary>
        public const float CloseReach = 6f;
        /// <summary>
        /// MoveTo's arrival distance while returning home. It is also the XZ distance a creature
        /// must cover between two reach checks, one second apart, to count as still chasing.
        /// </summary>
        public const float ChaseStepMeters = 1.5f;
        /// <summary>
        /// When true, OutOfReach skips HavePath and treats every target that is not close and level
        /// as unreachable.
        /// </summary>
        public static bool NoPathForTest;

        /// <summary>
        /// WorldSwitches is bound first and AggroRules last, around this class's own threat and
        /// creature AI entries.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            WorldSwitches.Bind(config);
            TankSpecThreat = ServerConfig.Bind(config, "Threat", "TankSpecThreat", 2.5f, "Threat multiplier of a character with all their mastery points in a tank branch (Shieldbearer, Bulwark); in between by share of points");
            TankRoleThreat = ServerConfig.Bind(config, "Threat", "TankRoleThreat", 2f, "Threat multiplier at least, for a player who took the Tank role in their party");
            HealThreat = ServerConfig.Bind(config, "Threat", "HealThreat", 0.5f, "Threat per point healed, split across the creatures fighting the healed player");
            TauntSeconds = ServerConfig.Bind(config, "Threat", "TauntSeconds", 3f, "A taunt holds the creature on the taunter this long");
            TauntExtra = ServerConfig.Bind(config, "Threat", "TauntExtra", 0f, "A taunt copies the top threat onto the taunter plus this much (0: an exact copy; 10 before 0.39)");
            MeleeSwitch = ServerConfig.Bind(config, "Threat", "MeleeSwitch", 1.1f, "A player in melee range takes the creature from its target with this much of the target's threat");
            RangedSwitch = ServerConfig.Bind(config, "Threat", "RangedSwitch", 1.3f, "... and from further away with this much");
            MeleeRange = ServerConfig.Bind(config, "Threat", "MeleeRange", 4f, "Metres between the edges of creature and player that count as melee range for the switch rule");
            ThreatDecayAfter = ServerConfig.Bind(config, "Threat", "DecayAfter", 10f, "A player's threat starts fading after this many seconds without damage, healing or a taunt");
            ThreatDecayPerSecond = ServerConfig.Bind(config, "Threat", "DecayPerSecond", 0.05f, "Share of idle threat lost per second");
            Tactics = ServerConfig.Bind(config, "CreatureAI", "Tactics", true, "Leash, evade, social aggro, out-of-reach reactions and no flee loops for engaged open-world creatures (threat targeting stays on regardless)");
            LeashDistance = ServerConfig.Bind(config, "CreatureAI", "LeashDistance", 70f, "A creature pulled this far (m) from where its fight began evades and goes home");
            OutOfRangeSeconds = ServerConfig.Bind(config, "CreatureAI", "OutOfRangeSeconds", 6f, "Nobody on its threat table alive within 60 m for this long: it evades");
            CombatTimeout = ServerConfig.Bind(config, "CreatureAI", "CombatTimeout", 20f, "No damage, healing or blows either way for this long: the fight is over and it evades");
            SocialRadius = ServerConfig.Bind(config, "CreatureAI", "SocialRadius", 10f, "A creature pulled by a player calls its kind (same faction) within this many metres (0 = off)");
            SocialMax = ServerConfig.Bind(config, "CreatureAI", "SocialMax", 4, "At most this many creatures answer a call");
            UnreachableSeconds = ServerConfig.Bind(config, "CreatureAI", "UnreachableSeconds", 10f, "A creature that lands no blow this long while its target stands out of its reach (a rock, no path) leaps (Elites, Champions) or evades (0 = off)");
            UnreachableGraceSeconds = ServerConfig.Bind(config, "CreatureAI", "UnreachableGraceSeconds", 3f, "Its target must stay out of reach this long without a break before it gives up; the player is warned when this starts");
            PerchHeight = ServerConfig.Bind(config, "CreatureAI", "PerchHeight", 2.2f, "A target this many metres above a creature close below it counts as out of its reach");
            FleeSeconds = ServerConfig.Bind(config, "CreatureAI", "FleeSeconds", 5f, "A creature that flees at low health does so once a fight, this long");
            ReturnSeconds = ServerConfig.Bind(config, "CreatureAI", "ReturnSeconds", 15f, "An evading creature walks home for at most this long, then it is put there");
            EvadeMinSeconds = ServerConfig.Bind(config, "CreatureAI", "EvadeMinSeconds", 4f, "An evade (immune, healing to full) lasts at least this long, even when home is a step away");
            EvadeCalmSeconds = ServerConfig.Bind(config, "CreatureAI", "EvadeCalmSeconds", 15f, "After evading because it couldn't reach anyone, a creature starts no fight for this long (it still fights back when hit)");
            GreydwarfSight = ServerConfig.Bind(config, "CreatureAI", "GreydwarfSight", 0.75f, "Greydwarves see, hear and stay alerted this share as far as Valheim's own (1 = vanilla): fewer packs pulled at once in the Black Forest");
            GreydwarfSocialMax = ServerConfig.Bind(config, "CreatureAI", "GreydwarfSocialMax", 2, "A greydwarf pulled by a player calls at most this many of its kind (SocialMax for everything else)");
            AggroRules.Bind(config);
        }

        static bool IsGreydwarf(Component c)
        {
            // An ordinal prefix match, so every prefab whose name begins with "Greydwarf" counts,
            // variants included.
            return c != null && Utils.GetPrefabName(c.gameObject).StartsWith("Greydwarf", StringComparison.Ordinal);
        }

        /// <summary>
        /// Runs once per creature as it wakes, so a changed GreydwarfSight only affects greydwarves
        /// created afterwards.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "Awake")]
        [HarmonyPostfix]
        static void MonsterAI_Awake(MonsterAI __instance)
        {
            if (!IsGreydwarf(__instance)) return;
            // The share is clamped to 0.2–1, and 0.999 or more leaves vanilla ranges alone.
            // Example: 0.75 on a 30 m view range gives 22.5 m.
            float f = Mathf.Clamp(GreydwarfSight?.Value ?? 0.75f, 0.2f, 1f);
            if (f >= 0.999f) return;
            __instance.m_viewRange *= f;
            // Hearing and alert ranges of 1000 m or more are left untouched, not scaled.
            if (__instance.m_hearRange < 1000f) __instance.m_hearRange *= f;
            if (__instance.m_alertRange < 1000f) __instance.m_alertRange *= f;
        }

        /// <summary>
        /// Field references into Valheim's private AI state. Writing AiTarget and AiTargetStatic
        /// replaces whatever MonsterAI chose. The other three make the creature act as if it had
        /// just sensed its target.
        /// </summary>
        static readonly AccessTools.FieldRef<BaseAI, Character> AiCharacter = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        static readonly AccessTools.FieldRef<MonsterAI, Character> AiTarget = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> AiTargetStatic = AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
        static readonly AccessTools.FieldRef<MonsterAI, float> AiUpdateTimer = AccessTools.FieldRefAccess<MonsterAI, float>("m_updateTargetTimer");
        static readonly AccessTools.FieldRef<MonsterAI, Vector3> AiLastKnown = AccessTools.FieldRefAccess<MonsterAI, Vector3>("m_lastKnownTargetPos");
        static readonly AccessTools.FieldRef<MonsterAI, bool> AiBeenAtLast = AccessTools.FieldRefAccess<MonsterAI, bool>("m_beenAtLastPos");
        static readonly AccessTools.FieldRef<MonsterAI, float> AiSinceSensed = AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceSensedTargetCreature");
        /// <summary>
        /// Delegates to non-public BaseAI methods: SetAlerted clears the alert in Evade, HavePath
        /// feeds OutOfReach, MoveTo walks returning creatures home.
        /// </summary>
        static readonly Action<BaseAI, bool> SetAlerted = AccessTools.MethodDelegate<Action<BaseAI, bool>>(AccessTools.Method(typeof(BaseAI), "SetAlerted"));
        static readonly Func<BaseAI, Vector3, bool> HavePath = AccessTools.MethodDelegate<Func<BaseAI, Vector3, bool>>(AccessTools.Method(typeof(BaseAI), "HavePath"));
        static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo = AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(AccessTools.Method(typeof(BaseAI), "MoveTo"));

        /// <summary>The creature's current target, or null.</summary>
        public static Character TargetOf(Character c)
        {
            var m = c != null ? c.GetComponent<MonsterAI>() : null;
            return m != null ? AiTarget(m) : null;
        }

        /// <summary>Creatures that keep Valheim's own targeting: bosses, pets, things that are
        /// supposed to hunt players by themselves.</summary>
        public static bool OwnRules(Character c)
        {
            // Null also counts as own rules, so callers that skip own-rules creatures skip null
            // too.
            if (c == null || c is Player || c.IsBoss() || c.IsTamed()) return true;
            if (CampGuard.IsGuard(c) || Dungeons.DungeonMobs.IsDungeonMob(c) || Raids.RaidMob.IsTagged(c))
                return true;
            // World events hold on to their creatures; Valheim's targeting keeps them there.
            var z = Dungeons.DungeonMobs.Zdo(c);
            // World events mark their creatures on the ZDO. Marks starting with "boss|" or "add|"
            // keep Valheim's targeting.
            string mark = z != null ? z.GetString("ValheimMMO.WorldEvent", "") : "";
            if (mark.StartsWith("boss|") || mark.StartsWith("add|"))
                return true;
            var m = c.GetComponent<MonsterAI>();
            // A creature without a MonsterAI cannot be steered through the field references, so it
            // stays on Valheim's logic.
            return m == null || m.HuntPlayer() || m.IsEventCreature() || m.m_avoidLand;
        }

        /// <summary>
        /// Turning Tactics off only stops leash, evade, flee and reach handling. The UpdateTarget
        /// prefix still applies threat targeting, because it never checks this.
        /// </summary>
        static bool TacticsOn(Character c)
        {
            return (Tactics?.Value ?? true) && !OwnRules(c);
        }

        /// <summary>
        /// Appends time, event, prefab name and ZDO uid to Log, keeping only the newest 80 lines.
        /// </summary>
        static void Note(Character c, string what)
        {
            var z = Dungeons.DungeonMobs.Zdo(c);
            Log.Add($"{Time.time:0.0} {what} {(c != null ? Utils.GetPrefabName(c.gameObject) : "?")} {(z != null ? z.m_uid.ToString() : "")}");
            if (Log.Count > 80) Log.RemoveAt(0);
        }

        public static readonly List<string> Log = new List<string>();
        /// <summary>
        /// Creature to the time until which it starts no fight of its own. Only an "unreachable"
        /// evade sets it. Tick drops expired entries and OnDeath drops dead creatures.
        /// </summary>
        static readonly Dictionary<Character, float> CalmUntil = new Dictionary<Character, float>();

        /// <summary>
        /// Runs before Valheim's own target update and does not skip it. Creatures with no table,
        /// or a table with no top, fall through to vanilla targeting unchanged.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        [HarmonyPrefix]
        static void MonsterAI_UpdateTarget(MonsterAI __instance)
        {
            if (Threat.Count == 0) return;
            var c = AiCharacter(__instance);
            var t = Threat.Of(c);
            if (t == null) return;
            var top = Threat.Top(c);
            if (top == null) return;
            var before = AiTarget(__instance);
            AiTarget(__instance) = top;
            // Clearing the static target keeps the creature on the character rather than on a
            // building piece.
            AiTargetStatic(__instance) = null;
            // Decide slowly while fighting.
            if (AiUpdateTimer(__instance) < 0.5f) AiUpdateTimer(__instance) = 0.5f;
            float now = Time.time;
            float last;
            // A new target, or one that was active lately, counts as freshly sensed.
            if (before != top || (t.LastActive.TryGetValue(top, out last) && now - last < 6f))
            {
                AiLastKnown(__instance) = top.transform.position;
                AiBeenAtLast(__instance) = false;
                AiSinceSensed(__instance) = 0f;
            }
            // Alerting keeps the creature in combat behaviour while it holds a threat target.
            if (!__instance.IsAlerted()) __instance.Alert();
        }

        /// <summary>Valheim's own picks, thrown out afterwards: a player not on the threat table is
        /// dropped as a target when protected, or when the creature is calm or a bystander of a
        /// boss arena.</summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        [HarmonyPostfix]
        static void MonsterAI_UpdateTarget_Post(MonsterAI __instance)
        {
            // In the common case, with no protected player, no calm creature and no boss arena,
            // this returns at once and costs nothing.
            if (!AggroRules.AnyProtected && CalmUntil.Count == 0 && !BossArena.Any) return;
            if (!(AiTarget(__instance) is Player player)) return;
            var c = AiCharacter(__instance);
            var t = Threat.Of(c);
            // Non-player targets, and players already on the creature's threat table, are always
            // kept.
            if (t != null && t.Values.ContainsKey(player)) return;
            // AggroRules.Protected is asked about the player, and any value above zero counts.
            bool creatureProtected = AggroRules.Protected(player) > 0f;
            if (creatureProtected || Calm(c) || BossArena.Bystander(c))
                AiTarget(__instance) = null;
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        static bool Character_RPC_Damage_Prefix(Character __instance, HitData hit, out float __state)
        {
            // __state stays -1 for players and null hits, which tells the postfix to do nothing.
            __state = -1f;
            if (__instance is Player || hit == null) return true;
            // A returning creature that this peer owns skips Valheim's damage handling altogether.
            if (Returning.Count > 0 && __instance.IsOwner() && Returning.ContainsKey(__instance))
                return false; // nothing can touch it until it is home
            // Health before the hit, so the postfix can measure what was dealt.
            __state = __instance.GetHealth();
            return true;
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPostfix]
        static void Character_RPC_Damage_Postfix(Character __instance, HitData hit, float __state)
        {
            // Only the creature's owner records threat, so one peer keeps each table. Tamed
            // victims are never tracked.
            if (__state < 0f || hit == null || !__instance.IsOwner() || __instance.IsTamed()) return;
            var t = Threat.Of(__instance);
            // Any real health loss, from any attacker, counts as activity and holds off the combat
            // timeout.
            if (t != null && __state - __instance.GetHealth() > 0f) t.LastActivity = Time.time;
            var attacker = hit.GetAttacker();
            // Only players and tamed creatures add threat. Hits from other creatures are ignored.
            if (attacker == null || !(attacker is Player) && !attacker.IsTamed()) return;
            // A tamed attacker only adds to a fight that is already going on.
            if (!(attacker is Player) && Threat.Of(__instance) == null) return;
            // A player's hit ends that player's aggro protection with the reason "attacked".
            if (attacker is Player hitter) AggroRules.End(hitter.GetZDOID(), "attacked");
            // Damage dealt is never negative. Example: 100 health before and 85 after gives 15. If
            // health rose, it counts as 0.
            float dealt = Mathf.Max(0f, __state - __instance.GetHealth());
            // Only a player pull goes on to OnEngaged, so a tamed attacker never sets off a call
            // for help.
            if (Threat.OnDamage(__instance, attacker, dealt)) // newly engaged
            {
                var player = attacker as Player;
                if (player != null) OnEngaged(__instance, player, Threat.Of(__instance));
            }
        }

        /// <summary>A blow a creature lands on a player counts as activity in its fight.</summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        static void Character_Damage(Character __instance, HitData hit)
        {
            // The balance hook sees every Damage call, players or not, before the threat checks
            // below.
            Server.Balance.OnPlayerHit(__instance, hit);
            if (!(__instance is Player) || hit == null || Threat.Count == 0) return;
            var attacker = hit.GetAttacker();
            // A creature's blow on a player is noted on the attacker's table. Upkeep reads that as
            // a landed blow for both the combat timeout and the reach rule.
            if (attacker != null && !(attacker is Player)) Threat.NoteLanded(attacker);
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPrefix]
        static void Character_OnDeath(Character __instance)
        {
            // A dying non-player creature drops its table, its return and its calm entry.
            if (__instance is Player) return;
            Threat.Forget(__instance);
            Returning.Remove(__instance);
            CalmUntil.Remove(__instance);
        }

        /// <summary>While evading, Valheim's own AI is bypassed: no attack states, no wind-up
        /// loop. The creature just walks home.</summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        [HarmonyPrefix]
        static bool MonsterAI_UpdateAI(MonsterAI __instance, float dt, ref bool __result)
        {
            // While returning, this fully replaces Valheim's UpdateAI, and only on the owner.
            // Setting __result and returning false skips the original.
            if (Returning.Count == 0) return true;
            var c = AiCharacter(__instance);
            Return r;
            if (c == null || !Returning.TryGetValue(c, out r)) return true;
            var view = c.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return true;
            AiTarget(__instance) = null;
            AiTargetStatic(__instance) = null;
            // The point of the evade: shake off anything that chipped it on the way home.
            if (c.GetHealth() < c.GetMaxHealth()) c.SetHealth(c.GetMaxHealth());
            // Home is within 2.5 m in XZ, or MoveTo reports arrival and the creature is within 4
            // m.
            bool home = Utils.DistanceXZ(c.transform.position, r.Home) < 2.5f ||
                        (MoveTo(__instance, dt, r.Home, ChaseStepMeters, true) && Utils.DistanceXZ(c.transform.position, r.Home) < 4f);
            // && binds before ||. The return ends once the creature is home and MinUntil has
            // passed, or when Until passes wherever it is. Example: home after 1 s with a 4 s
            // minimum keeps it here until 4 s. At 15 s it ends anyway, and EndReturn puts it home.
            if (home && Time.time >= r.MinUntil || Time.time > r.Until)
                EndReturn(c, r, home ? "home" : "put home");
            __result = true;
            return false;
        }

        /// <summary>A creature calls for help: kin of its own faction close by, with no fight of
        /// their own, join the one that pulled it.</summary>
        static void OnEngaged(Character c, Player attacker, Threat.Table t)
        {
            // Tune runs first, so the creature stops fleeing when its target can't be reached. A
            // creature that joined by a call (Social) does not call in turn.
            if (t == null || !TacticsOn(c)) return;
            Tune(c, t);
            if (t.Social) return;
            CallForHelp(c, attacker, SocialRadius?.Value ?? 10f, "social");
        }

        /// <returns>How many answered.</returns>
        public static int CallForHelp(Character c, Character attacker, float radius, string why)
        {
            // A radius of zero or less turns calls off, matching "SocialRadius 0 = off".
            if (radius <= 0f || attacker == null) return 0;
            int max = Mathf.Max(0, SocialMax?.Value ?? 4);
            int called = 0;
            // A greydwarf pulled by a player calls only a couple of its kind.
            if (IsGreydwarf(c)) max = Mathf.Min(max, Mathf.Max(0, GreydwarfSocialMax?.Value ?? 2));
            if (max == 0) return 0;
            var list = new List<Character>();
            Character.GetCharactersInRange(c.transform.position, radius, list);
            int wall = LayerMask.GetMask("terrain", "static_solid", "piece");
            // Candidates are ordered nearest first, so the cap keeps the closest kin.
            foreach (var o in list.OrderBy(o => Vector3.Distance(o.transform.position, c.transform.position)))
            {
                if (called >= max) break;
                if (o == c || o is Player || o.IsDead() || o.IsTamed() || o.IsBoss()) continue;
                // Only creatures this peer owns can be given threat and targets here. Other
                // factions never answer.
                if (o.m_faction != c.m_faction || !o.IsOwner()) continue;
                if (Threat.Of(o) != null || Returning.ContainsKey(o)) continue; // someone's there already
                if (OwnRules(o)) continue;
                var am = o.GetComponent<MonsterAI>();
                if (am == null || am.IsSleeping()) continue;
                // Aggravatable creatures that are not yet aggravated do not join.
                if (am.m_aggravatable && !am.IsAggravated()) continue;
                // A rock between them is no call at all.
                if (Physics.Linecast(c.GetCenterPoint(), o.GetCenterPoint(), wall)) continue;
                // The answerer gets 1 threat on the attacker, and the attacker is made its target
                // at once.
                Threat.Add(o, attacker, 1f);
                var t = Threat.Of(o);
                // The Social flag stops OnEngaged from starting another call from this creature.
                t.Social = true;
                Tune(o, t);
                AiTarget(am) = attacker;
                AiTargetStatic(am) = null;
                am.Alert();
                called++;
                Note(o, why);
            }
            return called;
        }

        /// <summary>
        /// Runs once per table, guarded by Tuned. It saves both flee settings for Restore and for
        /// the low-health flee check in Upkeep, then turns off fleeing when the target can't be
        /// reached.
        /// </summary>
        static void Tune(Character c, Threat.Table t)
        {
            var m = c.GetComponent<MonsterAI>();
            if (m == null || t.Tuned) return;
            t.Tuned = true;
            t.OrigFleeUnreachable = m.m_fleeIfHurtWhenTargetCantBeReached;
            t.OrigFleeLow = m.m_fleeIfLowHealth;
            m.m_fleeIfHurtWhenTargetCantBeReached = false;
        }

        /// <summary>
        /// Puts back what Tune saved. Upkeep may have zeroed m_fleeIfLowHealth after a flee, and
        /// this restores it unless the saved value is negative.
        /// </summary>
        internal static void Restore(Character c, Threat.Table t)
        {
            if (t == null || !t.Tuned || c == null) return;
            var m = c.GetComponent<MonsterAI>();
            if (m == null) return;
            m.m_fleeIfHurtWhenTargetCantBeReached = t.OrigFleeUnreachable;
            if (t.OrigFleeLow >= 0f) m.m_fleeIfLowHealth = t.OrigFleeLow;
            t.Tuned = false;
        }

        public static bool IsReturning(Character c)
        {
            return c != null && Returning.ContainsKey(c);
        }
        /// <summary>
        /// Creature to its walk home. Entries exist only on the owning peer; Tick drops them when
        /// ownership moves.
        /// </summary>
        static readonly Dictionary<Character, Return> Returning = new Dictionary<Character, Return>();

        /// <summary>
        /// Home is where the creature goes, Until is the hard deadline, MinUntil is the shortest
        /// evade, and Reason is shown by Describe.
        /// </summary>
        class Return
        {
            public Vector3 Home;
            public float Until;
            public string Reason;
            public float MinUntil;
        }

        public static void Tick()
        {
            // With no network instance, all threat and return state is cleared. The RPC
            // registration is also forgotten, so the next session registers its handlers again.
            if (ZNet.instance == null)
            {
                Threat.Clear();
                Returning.Clear();
                _registeredOn = null;
                return;
            }
            // These three run on every call. Only the upkeep below is throttled.
            RegisterRpcs();
            AggroRules.Tick();
            ClientTick();
            float now = Time.time;
            if (now < _nextTick) return;
            // dt is 0.5 on the first pass and capped at 2 s. Example: after a 5 s stall, decay and
            // pruning see 2 s, not 5.
            float dt = _lastTick > 0f ? Mathf.Min(2f, now - _lastTick) : TickEvery;
            _nextTick = now + TickEvery;
            _lastTick = now;

            if (Returning.Count > 0)
            {
                // Returns of destroyed, dead or no longer owned creatures are dropped, and their
                // ZDO evade flag is cleared where the creature still exists.
                foreach (var gone in Returning.Keys.Where(k => k == null || k.IsDead() || !k.IsOwner()).ToList())
                {
                    Returning.Remove(gone);
                    if (gone != null) Dungeons.DungeonMobs.Zdo(gone)?.Set(EvadeKey, 0);
                }
            }
            if (CalmUntil.Count > 0)
            {
                foreach (var done in CalmUntil.Where(kv => kv.Key == null || kv.Value < now).Select(kv => kv.Key).ToList())
                    CalmUntil.Remove(done);
            }
            if (Threat.Count == 0) return;

            foreach (var kv in Threat.All())
            {
                var c = kv.Key;
                var t = kv.Value;
                // Tables of dead creatures, or of creatures this peer no longer owns, are dropped.
                if (c == null || c.IsDead())
                {
                    Threat.Forget(c);
                    continue;
                }
                var view = c.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    Threat.Forget(c);
                    continue;
                }
                // An exception in one creature's upkeep drops only that creature's table and is
                // logged. The loop carries on with the rest.
                try
                {
                    Upkeep(c, t, now, dt);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Creature AI: " + c.m_name + ": " + e.Message);
                    Threat.Forget(c);
                }
            }
        }

        /// <summary>
        /// Order matters: prune, track whether anyone valid is left, end a stale fight, publish,
        /// check both leashes, handle the flee, then judge reach. Each step that evades returns
        /// before the later ones.
        /// </summary>
        static void Upkeep(Character c, Threat.Table t, float now, float dt)
        {
            // Prune returns how many players remain on the table.
            int left = Threat.Prune(c, t, dt);
            bool tactics = TacticsOn(c);
            bool anyValid = left > 0 && t.Values.Keys.Any(p => Threat.Valid(c, p));
            // InvalidSince is -1 while someone on the table is valid. Otherwise it holds the time
            // when nobody valid was first seen.
            if (anyValid) t.InvalidSince = -1f;
            else if (t.InvalidSince < 0f) t.InvalidSince = now;

            // Example: nobody valid for 6 s gives out of range. No damage, healing or landed blow
            // for 20 s ends the fight.
            bool outOfRange = !anyValid && now - t.InvalidSince >= (OutOfRangeSeconds?.Value ?? 6f);
            bool over = now - Mathf.Max(t.LastActivity, t.LastLanded) >= (CombatTimeout?.Value ?? 20f);
            if (outOfRange || over)
            {
                // Without tactics the table is simply forgotten, and the creature goes back to
                // Valheim's own behaviour.
                if (tactics) Evade(c, t, outOfRange ? "out of range" : "fight over");
                else Threat.Forget(c);
                return;
            }
            Threat.Publish(c, t);
            if (!tactics) return;

            // The leash is measured in XZ from the table's Home, where the fight began.
            if (Utils.DistanceXZ(c.transform.position, t.Home) > (LeashDistance?.Value ?? 70f))
            {
                Evade(c, t, "leash");
                return;
            }
            // A bandit camp leader past its camp leash is sent to the camp's home, not the fight's
            // start.
            if (Humans.BanditCamps.LeaderPastLeash(c, out Vector3 campHome))
            {
                t.Home = campHome;
                Evade(c, t, "leash");
                return;
            }
            var m = c.GetComponent<MonsterAI>();
            if (m == null) return;

            // Flees at low health once a fight, for a while, calling its kin as it goes.
            if (t.OrigFleeLow > 0f && m.m_fleeIfLowHealth > 0f && c.GetHealthPercentage() < m.m_fleeIfLowHealth)
            {
                if (t.FleeStart < 0f)
                {
                    t.FleeStart = now;
                    Note(c, "flees");
                    if (t.Current != null)
                        CallForHelp(c, t.Current, (SocialRadius?.Value ?? 10f) * 1.5f, "called by a fleeing kin");
                }
                else if (now - t.FleeStart >= (FleeSeconds?.Value ?? 5f))
                {
                    // Zeroing the threshold ends the flee and stops another this fight. Restore
                    // puts the value back.
                    m.m_fleeIfLowHealth = 0f;
                    Note(c, "stops fleeing");
                }
            }

            float limit = UnreachableSeconds?.Value ?? 10f;
            var target = t.Current;
            // The reach timer resets when the rule is off, when the target is not a player, or
            // when a blow landed within half the limit (5 s by default).
            if (limit <= 0f || !(target is Player) || now - t.LastLanded < limit * 0.5f)
            {
                t.UnreachableSince = -1f;
                return;
            }
            // Reach is judged at most once a second. A target in mid-air is skipped without
            // resetting the timer.
            if (now < t.NextReachCheck) return;
            t.NextReachCheck = now + 1f;
            if (Airborne(target)) return;
            // ReachPos is sampled on every check. A zero last position means there is no earlier
            // sample yet.
            Vector3 lastPos = t.ReachPos;
            t.ReachPos = c.transform.position;
            if (!OutOfReach(c, m, target))
            {
                t.UnreachableSince = -1f;
                return;
            }
            // Not perched above it and still moving: it is on its way.
            if (target.transform.position.y - c.transform.position.y <= (PerchHeight?.Value ?? 2.2f) + c.GetHeight() * 0.25f
                && lastPos != Vector3.zero && Utils.DistanceXZ(lastPos, t.ReachPos) > ChaseStepMeters)
            {
                t.UnreachableSince = -1f;
                return;
            }
            // The player is warned when a streak starts, but at most every 10 s.
            if (t.UnreachableSince < 0f)
            {
                t.UnreachableSince = now;
                if (now >= t.NextReachWarn)
                {
                    t.NextReachWarn = now + 10f;
                    Tell(target, Localization.instance.Localize(c.m_name) + " can't reach you! Come down or it goes home.");
                }
            }
            // The target must stay out of reach through the whole grace period before anything
            // happens.
            if (now - t.UnreachableSince < Mathf.Max(0f, UnreachableGraceSeconds?.Value ?? 3f)) return;
            bool hurt = now - t.LastHurt < 8f;
            // Example with a 10 s limit: a creature hurt within the last 8 s gives up 10 s after
            // its last landed blow, and one not hurt waits 20 s.
            if (now - t.LastLanded < limit || !hurt && now - t.LastLanded < limit * 2f) return;
            // Creatures above Normal rank try up to two leaps, 8 s apart. If a leap finds no
            // landing, Leaps is set to 2 and the creature evades at once.
            if (MobLevels.GetRank(c) != MobRank.Normal && t.Leaps < 2)
            {
                if (now < t.NextLeap) return;
                if (Leap(c, t, target)) return;
                t.Leaps = 2;
            }
            Evade(c, t, "unreachable");
        }

        /// <summary>A target in mid-air (jumping, falling) is not judged for reach.</summary>
        public static bool Airborne(Character target)
        {
            // Swimming or attached targets never count as airborne.
            if (target.IsSwimming() || target.IsAttached()) return false;
            int ground = LayerMask.GetMask("terrain", "static_solid", "piece", "Default", "Default_small", "vehicle");
            // The ray starts 0.3 m above the feet and reaches 1.3 m down, so ground within 1 m
            // below the feet means the target is standing.
            return !Physics.Raycast(target.transform.position + Vector3.up * 0.3f, Vector3.down, 1.3f, ground);
        }

        /// <summary>
        /// The gap is measured edge to edge in XZ. Example: creature height 2 m, perch 2.7 m: a
        /// target 3 m up with a 5 m gap is out of reach. Creatures that fly or swim are otherwise
        /// always able to reach. A close, level target is reachable. Anything else depends on
        /// whether a path exists.
        /// </summary>
        public static bool OutOfReach(Character c, BaseAI ai, Character target)
        {
            Vector3 delta = target.transform.position - c.transform.position;
            float up = delta.y;
            delta.y = 0f;
            float gap = delta.magnitude - c.GetRadius() - target.GetRadius();
            float perch = (PerchHeight?.Value ?? 2.2f) + c.GetHeight() * 0.25f;
            if (up > perch && gap < 8f) return true;
            if (c.IsFlying() || c.IsSwimming()) return false;
            if (gap < CloseReach && up <= perch) return false;
            return NoPathForTest || !HavePath(ai, target.transform.position);
        }

        /// <summary>Puts the creature on the ledge next to its target, facing it.</summary>
        public static bool Leap(Character c, Threat.Table t, Character target)
        {
            Vector3 at = target.transform.position;
            Vector3 away = c.transform.position - at;
            away.y = 0f;
            // When the creature stands almost exactly under the target, it lands behind the
            // target's facing.
            away = away.sqrMagnitude > 0.01f ? away.normalized : -target.transform.forward;
            int ground = LayerMask.GetMask("terrain", "static_solid", "piece", "Default", "Default_small");
            Vector3 landing = at;
            foreach (float back in new[] { 1.2f, 0.7f, 0f })
            {
                if (Physics.Raycast(at + away * back + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 4f, ground) && hit.point.y > at.y - 1f)
                {
                    landing = hit.point + Vector3.up * 0.1f;
                    break;
                }
                if (back == 0f) return false;
            }
            // A successful leap counts toward the two allowed, starts an 8 s cooldown and resets
            // both LastLanded and the streak, so the reach rule starts over.
            t.Leaps++;
            t.NextLeap = Time.time + 8f;
            t.LastLanded = Time.time;
            t.UnreachableSince = -1f;
            // Both transform and rigidbody are moved, and a non-kinematic body's velocity is
            // zeroed.
            c.transform.position = landing;
            var body = c.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = landing;
                if (!body.isKinematic) body.linearVelocity = Vector3.zero;
            }
            c.transform.rotation = Quaternion.LookRotation(-away);
            Tell(target, Localization.instance.Localize(c.m_name) + " leaps up at you!");
            Note(c, "leaps");
            return true;
        }

        public static bool Calm(Character c)
        {
            float until;
            return CalmUntil.Count > 0 && c != null && CalmUntil.TryGetValue(c, out until) && Time.time < until;
        }

        /// <summary>
        /// The local Returning entry is checked first. The ZDO flag covers peers that do not own
        /// the creature.
        /// </summary>
        public static bool IsEvading(Character c)
        {
            if (c == null) return false;
            if (Returning.ContainsKey(c)) return true;
            var z = Dungeons.DungeonMobs.Zdo(c);
            return z != null && z.GetInt(EvadeKey, 0) == 1;
        }

        /// <summary>Ends the creature's fight: it drops its target, heals to full and walks home.</summary>
        public static void Evade(Character c, Threat.Table t, string reason)
        {
            // Without a table the creature's current position becomes home, so the walk ends at
            // once.
            Vector3 home = t != null ? t.Home : c.transform.position;
            if (reason != "fight over" && t != null)
            {
                var nearest = t.Values.Keys.OfType<Player>()
                    .Where(k => k != null)
                    .OrderBy(k => Vector3.Distance(k.transform.position, c.transform.position))
                    .FirstOrDefault();
                if (nearest != null)
                {
                    var pos = c.transform.position;
                    Plugin.Log.LogInfo($"Creature AI: {Utils.GetPrefabName(c.gameObject)} at {pos.x:0},{pos.z:0} evades ({reason}): "
                        + $"{nearest.GetPlayerName()} {Vector3.Distance(nearest.transform.position, pos):0} m away as this game sees it, health was {c.GetHealthPercentage() * 100f:0}%");
                }
            }
            // Every player on the table is told why the creature left.
            if (reason == "unreachable" && t != null)
            {
                foreach (var p in t.Values.Keys.Where(k => k is Player).ToList())
                    Tell(p, Localization.instance.Localize(c.m_name) + " can't reach you and goes home. Fight it where it can fight back.");
            }
            // The table goes first. The UpdateTarget prefix needs a table, so it cannot hand the
            // target back.
            Threat.Forget(c);
            var m = c.GetComponent<MonsterAI>();
            if (m != null)
            {
                AiTarget(m) = null;
                AiTargetStatic(m) = null;
                SetAlerted(m, false);
            }
            c.SetHealth(c.GetMaxHealth());
            float now = Time.time;
            // The hard deadline is at least 3 s and the minimum evade is never negative.
            Returning[c] = new Return
            {
                Home = home,
                Until = now + Mathf.Max(3f, ReturnSeconds?.Value ?? 15f),
                Reason = reason,
                MinUntil = now + Mathf.Max(0f, EvadeMinSeconds?.Value ?? 4f)
            };
            // Only "unreachable" evades make the creature calm afterwards.
            if (reason == "unreachable")
                CalmUntil[c] = now + Mathf.Max(0f, EvadeCalmSeconds?.Value ?? 15f);
            Dungeons.DungeonMobs.Zdo(c)?.Set(EvadeKey, 1);
            Note(c, "evades (" + reason + ")");
        }

        /// <summary>
        /// A creature more than CloseReach from home is teleported there, moving transform and
        /// rigidbody. It is healed again and its ZDO flag is cleared.
        /// </summary>
        static void EndReturn(Character c, Return r, string how)
        {
            Returning.Remove(c);
            if (Utils.DistanceXZ(c.transform.position, r.Home) > CloseReach)
            {
                c.transform.position = r.Home;
                var body = c.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.position = r.Home;
                    if (!body.isKinematic) body.linearVelocity = Vector3.zero;
                }
            }
            c.SetHealth(c.GetMaxHealth());
            Dungeons.DungeonMobs.Zdo(c)?.Set(EvadeKey, 0);
            Note(c, "back " + how);
        }

        /// <summary>
        /// The message goes to the ZDO owner of the player's character, that player's own client,
        /// through DamageLedger.Tell.
        /// </summary>
        static void Tell(Character p, string text)
        {
            var view = p != null ? p.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return;
            Progression.DamageLedger.Tell(view.GetZDO().GetOwner(), text);
        }

        /// <summary>`/mmoai`: one enemy's threat table and tactics state.</summary>
        public static object Describe(Character c)
        {
            var t = Threat.Of(c);
            var m = c.GetComponent<MonsterAI>();
            Return r; Returning.TryGetValue(c, out r);
            float now = Time.time;
            var target = m != null ? AiTarget(m) : null;
            return new
            {
                tracked = t != null,
                social = t != null && t.Social,
                protectedByRules = OwnRules(c),
                tacticsOn = TacticsOn(c),
                target = (target is Player tp) ? tp.GetPlayerName() : target != null ? target.name : null,
                targetZdo = target != null ? target.GetZDOID().ToString() : null,
                current = (t?.Current is Player cp) ? cp.GetPlayerName() : (t?.Current != null ? t.Current.name : null),
                forcedFor = t != null && t.Forced != null ? Math.Max(0d, Math.Round(t.ForcedUntil - now, 1)) : 0d,
                lastSwitch = t?.LastSwitch,
                threat = Threat.Describe(c),
                home = t != null ? new double[] { Math.Round(t.Home.x, 1), Math.Round(t.Home.y, 1), Math.Round(t.Home.z, 1) } : null,
                sinceLanded = t != null ? Math.Round(now - t.LastLanded, 1) : -1.0,
                sinceHurt = t != null ? Math.Round(now - t.LastHurt, 1) : -1.0,
                leaps = t != null ? t.Leaps : 0,
                fleeing = t != null && t.FleeStart >= 0f,
                evading = r != null,
                evadeReason = r?.Reason,
                returnHome = r != null ? new double[] { Math.Round(r.Home.x, 1), Math.Round(r.Home.y, 1), Math.Round(r.Home.z, 1) } : null,
                alerted = m != null && m.IsAlerted(),
                fleeLow = m != null ? Math.Round(m.m_fleeIfLowHealth, 2) : 0.0,
                fleeUnreachable = m != null && m.m_fleeIfHurtWhenTargetCantBeReached,
                health = Math.Round(c.GetHealth(), 1),
                maxHealth = Math.Round(c.GetMaxHealth(), 1),
                pos = new double[] { Math.Round(c.transform.position.x, 1), Math.Round(c.transform.position.y, 1), Math.Round(c.transform.position.z, 1) },
                targetOutOfReach = t != null && t.Current != null && m != null && OutOfReach(c, m, t.Current)
            };
        }

        public const string HealRpc = "ValheimMMO_HealThreat";
        /// <summary>
        /// The routed RPC instance the handlers were registered on. A different instance triggers
        /// registration again.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        public const string DropRpc = "ValheimMMO_ThreatDrop";
        /// <summary>
        /// Client throttles: _nextFlush for heal batches, every 0.5 s, and _nextMod for the threat
        /// modifier, every 2 s.
        /// </summary>
        static float _nextFlush;
        static float _nextMod;

        /// <summary>Asks the server to drop this player's threat, keeping the given share.</summary>
        public static void DropThreat(Player me, float keep)
        {
            if (me == null) return;
            RegisterRpcs();
            // With no routed RPC the drop happens locally. Otherwise the player's ZDOID and the
            // kept share are sent.
            if (ZRoutedRpc.instance == null) { Threat.Drop(me, keep); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, DropRpc, me.GetZDOID(), keep);
        }

        static void RPC_DropThreat(long sender, ZDOID playerId, float keep)
        {
            var pgo = ZNetScene.instance?.FindInstance(playerId);
            var player = pgo != null ? pgo.GetComponent<Character>() : null;
            var view = player != null ? player.GetComponent<ZNetView>() : null;
            // The request counts only if the sender owns the player's ZDO.
            if (player == null || view == null || !view.IsValid() || view.GetZDO().GetOwner() != sender) return;
            Threat.Drop(player, keep);
        }

        static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null || _registeredOn == ZRoutedRpc.instance) return;
            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<ZDOID, ZDOID, float>(HealRpc, RPC_HealThreat);
            _registeredOn.Register<ZDOID, float>(DropRpc, RPC_DropThreat);
        }

        static void RPC_HealThreat(long sender, ZDOID healerId, ZDOID healedId, float amount)
        {
            // Amounts of zero or less, or above 100000, are ignored.
            if (amount <= 0f || amount > 100000f || ZNetScene.instance == null) return;
            var hgo = ZNetScene.instance.FindInstance(healerId);
            var pgo = ZNetScene.instance.FindInstance(healedId);
            var healer = hgo != null ? hgo.GetComponent<Character>() : null;
            var healed = pgo != null ? pgo.GetComponent<Character>() : null;
            var view = healer != null ? healer.GetComponent<ZNetView>() : null;
            // Only the healer's owner may report their heals.
            if (healer == null || healed == null || view == null || !view.IsValid() || view.GetZDO().GetOwner() != sender) return;
            Threat.OnHeal(healer, healed, amount);
        }

        /// <summary>Called on the healing client right after a heal lands; the heals are sent on
        /// in batches.</summary>
        public static void ReportHeal(Player healer, Player healed, float amount)
        {
            // Only the local player's own heals are queued, keyed by the healed player's ZDOID.
            if (healer == null || healed == null || healer != Player.m_localPlayer || amount <= 0f) return;
            var id = healed.GetZDOID();
            if (id.IsNone()) return;
            PendingHeals.TryGetValue(id, out float prev);
            // Heals add up until the next flush. Example: 30 and 20 in one half-second window go
            // out as one report of 50.
            PendingHeals[id] = prev + amount;
        }

        static readonly Dictionary<ZDOID, float> PendingHeals = new Dictionary<ZDOID, float>();
        public static float LastMod = 1f;
        public static float ModOverride; // test override (<= 0: computed modifier)

        static void ClientTick()
        {
            var me = Player.m_localPlayer;
            if (me == null) { PendingHeals.Clear(); return; }
            float now = Time.time;

            if (PendingHeals.Count > 0 && now >= _nextFlush)
            {
                _nextFlush = now + 0.5f;
                var myId = me.GetZDOID();
                foreach (var kv in PendingHeals)
                {
                    // On the server heals go straight to Threat. A client sends each total to the
                    // server peer.
                    if (ZNet.instance.IsServer())
                    {
                        var pgo = ZNetScene.instance?.FindInstance(kv.Key);
                        var p = pgo != null ? pgo.GetComponent<Character>() : null;
                        if (p != null) Threat.OnHeal(me, p, kv.Value);
                    }
                    else
                    {
                        var peer = ZNet.instance.GetServerPeer();
                        if (peer != null) ZRoutedRpc.instance?.InvokeRoutedRPC(peer.m_uid, HealRpc, myId, kv.Key, kv.Value);
                    }
                }
                // The batch is cleared even when no server peer was found.
                PendingHeals.Clear();
            }

            // The modifier lands on the player's own ZDO, so it is refreshed every two seconds.
            if (now < _nextMod) return;
            _nextMod = now + 2f;
            // ModOverride above zero replaces the computed modifier.
            LastMod = ModOverride > 0f ? ModOverride : ComputeModifier(me);
            var view = me.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            // The ZDO is written only when the value moved by more than 0.005, and only by its
            // owner.
            if (Mathf.Abs(view.GetZDO().GetFloat("ValheimMMO.ThreatMod", 1f) - LastMod) > 0.005f)
                view.GetZDO().Set("ValheimMMO.ThreatMod", LastMod);
        }

        /// <summary>
        /// Example: 10 of 20 spec points in tank with TankSpecThreat 2.5 gives 1 + 1.5 × 0.5 =
        /// 1.75. The party Tank role raises this to at least 2, then the item factor applies, and
        /// the result is rounded to two decimals.
        /// </summary>
        public static float ComputeModifier(Player p)
        {
            float f = 1f;
            int tank = MasteryTrees.SpecPoints(p, MasteryTrees.SpecRole.Tank);
            int total = tank
                + MasteryTrees.SpecPoints(p, MasteryTrees.SpecRole.Damage)
                + MasteryTrees.SpecPoints(p, MasteryTrees.SpecRole.Healer);
            if (tank > 0 && total > 0)
                f = 1f + (Mathf.Max(1f, TankSpecThreat?.Value ?? 2.5f) - 1f) * tank / total;
            var me = PartyManager.InParty ? PartyManager.Members.FirstOrDefault(m => PartyManager.Self(m)) : null;
            if (me != null && me.Role == PartyRole.Tank)
                f = Mathf.Max(f, TankRoleThreat?.Value ?? 2f);
            f *= ItemEffects.ThreatFactor(p);
            return Mathf.Round(f * 100f) / 100f;
        }
    }
}
