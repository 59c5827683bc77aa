/*
 * Decides how long each crowd control lands and enforces it while it lasts. A caster calls Apply,
 * which either applies the effect on the target's owner at once or sends an ApplyRpc packet to
 * that owner. On the owner, ApplyOnOwner runs Diminish against a shared per-character,
 * per-category counter, logs the attempt, and attaches an SE_Cc status effect. The owner then
 * sends a ResultRpc back to the caster's owner for the floating text. While the status effect is
 * present, the Harmony patches freeze or steer creature AI, cut the local player's inputs, and let
 * damage break Incapacitate. RegisterRpcs must run before any routed call can arrive.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Classes
{
    // Every hard control effect in the game funnels through here. Stun, Root,
    // Fear, Incapacitate and Silence each keep their own count: the second
    // application within the window lasts half, the third a quarter, the
    // fourth fails and the target stays immune until the window after the last
    // one runs out. Bosses are immune outright. The categories are independent,
    // so a root still leaves a creature able to turn around and fight.
    //
    // The effect rides the target as a SE_Cc status. Fear steers BaseAI
    // directly; the player cannot be moved by a status effect, so the local
    // client reads Fear here instead and walks away.
    [HarmonyPatch]
    public static class CrowdControl
    {
        // Caster -> owner of its victim.
        public const string ApplyRpc = "ValheimMMO_CcApply";

        // Owner -> caster, for the floating text.
        public const string ResultRpc = "ValheimMMO_CcResult";

        /// <summary>
        /// Status effect names are this prefix plus the category name. Has, Remaining and the
        /// patches look effects up by the stable hash of that same string, so the format must stay
        /// identical everywhere.
        /// </summary>
        public const string SePrefix = "ValheimMMO_cc_";

        /// <summary>
        /// Largest distance, passed to RpcGuard.OwnerRouted, allowed between the caster and the
        /// target of a routed apply.
        /// </summary>
        public const float MaxRange = 80f;

        /// <summary>
        /// These entries stay null until Bind runs, so every property below treats an unbound entry
        /// as its default.
        /// </summary>
        private static ConfigEntry<bool> _dr;
        private static ConfigEntry<bool> _playerDr;
        private static ConfigEntry<bool> _mobDr;
        private static ConfigEntry<bool> _bossImmune;
        private static ConfigEntry<bool> _abilityCc;
        private static ConfigEntry<bool> _interruptSilence;
        private static ConfigEntry<float> _window;

        // Whether a dungeon interrupt also silences the creature.
        public static bool InterruptSilence { get { return _interruptSilence == null || _interruptSilence.Value; } }

        /// <summary>
        /// With no config bound, every switch reads as on.
        /// </summary>
        public static bool DrOn { get { return _dr == null || _dr.Value; } }
        /// <summary>
        /// PlayerDr and MobDr also depend on DrOn, so turning off DiminishingReturns disables both,
        /// whatever their own values are.
        /// </summary>
        public static bool PlayerDr { get { return DrOn && (_playerDr == null || _playerDr.Value); } }
        public static bool MobDr { get { return DrOn && (_mobDr == null || _mobDr.Value); } }
        public static bool BossImmune { get { return _bossImmune == null || _bossImmune.Value; } }
        public static bool AbilityCc { get { return _abilityCc == null || _abilityCc.Value; } }
        /// <summary>
        /// An unbound entry gives 15. Any configured value is forced into the range 5 to 60, so 120
        /// becomes 60.
        /// </summary>
        public static float Window { get { return Mathf.Clamp(_window?.Value ?? 15f, 5f, 60f); } }

        /// <summary>
        /// Registers every entry under the CrowdControl section. Until this is called, all the
        /// properties above return their built-in defaults.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _dr = ValheimMMO.Core.ServerConfig.Bind(config, "CrowdControl", "DiminishingReturns", true,
                "Stun, root, fear, incapacitate and silence wear off faster when used again within Window seconds: 100%, 50%, 25%, then immune until Window seconds after the last one");
            _window = ValheimMMO.Core.ServerConfig.Bind(config, "CrowdControl", "Window", 15f,
                "Seconds after the last crowd control of a category before the count starts over (5 to 60)");
            _playerDr = ValheimMMO.Core.ServerConfig.Bind(config, "CrowdControl", "PlayerDr", true,
                "Diminishing returns on players (PvP and creatures' crowd control)");
            _mobDr = ValheimMMO.Core.ServerConfig.Bind(config, "CrowdControl", "MobDr", true,
                "Diminishing returns on creatures, per category");
            _bossImmune = ValheimMMO.Core.ServerConfig.Bind(config, "CrowdControl", "BossImmune", true,
                "Bosses are immune to stun, root, fear, incapacitate and silence");
            _interruptSilence = ValheimMMO.Core.ServerConfig.Bind(config, "CrowdControl", "InterruptSilence", true,
                "A dungeon interrupt (Pommel Strike, Counterspell...) also silences the creature, every school, for half its school lockout, with diminishing returns (the school lockout is unchanged)");
            _abilityCc = ValheimMMO.Core.ServerConfig.Bind(config, "CrowdControl", "AbilityCc", true,
                "Frost Nova roots for 2 s, Shield Bash stuns for 1.5 s, the Hex of Fear talent fears for 2 s (on top of their staggers). Off: staggers only, as before 0.39");
        }

        // --- diminishing returns -------------------------------------------

        public sealed class DrState { public int Count; public float ResetAt; }
        /// <summary>
        /// Holds diminishing-returns state for every category of every character. Entries are
        /// removed lazily, when StateOf reads an expired one or when Prune runs.
        /// </summary>
        private static readonly Dictionary<long, DrState> States = new Dictionary<long, DrState>();

        /// <summary>
        /// Packs the Unity instance id into the upper bits and the category into the low byte. The
        /// same character therefore gets a separate counter for each category.
        /// </summary>
        private static long Key(Character c, CcCategory cat)
        {
            return ((long)c.GetInstanceID() << 8) | (byte)cat;
        }

        /// <summary>
        /// Count is the number of applications already landed in the current window. With a 4 s
        /// request, the first lands for 4 s, the second 2 s, the third 1 s, and a fourth returns
        /// factor 0.
        /// </summary>
        public static float Factor(int count)
        {
            if (count <= 0) return 1f;
            if (count == 1) return 0.5f;
            if (count == 2) return 0.25f;
            return 0f;
        }

        /// <summary>
        /// Returns null when the character has no live entry. An entry whose window has passed is
        /// deleted here, so the next application counts as a first one again.
        /// </summary>
        public static DrState StateOf(Character c, CcCategory cat)
        {
            DrState st;
            if (c == null || !States.TryGetValue(Key(c, cat), out st)) return null;
            if (Time.time >= st.ResetAt) { States.Remove(Key(c, cat)); return null; }
            return st;
        }

        /// <summary>
        /// Order matters: a boss is refused before any counting, and an immune result returns
        /// before ResetAt is refreshed. Immunity therefore ends Window seconds after the last
        /// application that actually landed.
        /// </summary>
        public static CcResult Diminish(Character target, CcCategory cat, float duration, out float applied)
        {
            applied = 0f;
            if (target == null || cat == CcCategory.None || duration <= 0f) return CcResult.Off;
            if (BossImmune && target.IsBoss()) return CcResult.BossImmune;

            bool player = target is Player;
            // When diminishing returns are off for this kind of target, the full duration lands
            // and no state is recorded.
            if (!(player ? PlayerDr : MobDr)) { applied = duration; return CcResult.Applied; }

            DrState st = StateOf(target, cat);
            int count = st != null ? st.Count : 0;
            float factor = Factor(count);
            if (factor <= 0f) return CcResult.Immune;

            applied = duration * factor;
            if (st == null) States[Key(target, cat)] = st = new DrState();
            st.Count = count + 1;
            // Every application that lands pushes the reset time forward. For example, with Window
            // 15, casts at t=0 and t=10 keep the count alive until t=25.
            st.ResetAt = Time.time + Window;

            // Pruning only starts once the table grows past 2048 entries, and it removes only
            // expired ones.
            if (States.Count > 2048) Prune();
            return count == 0 ? CcResult.Applied : CcResult.Diminished;
        }

        /// <summary>
        /// Collects keys first because entries cannot be removed from the dictionary while it is
        /// being enumerated.
        /// </summary>
        private static void Prune()
        {
            List<long> gone = new List<long>();
            foreach (KeyValuePair<long, DrState> kv in States)
                if (Time.time >= kv.Value.ResetAt) gone.Add(kv.Key);
            foreach (long k in gone) States.Remove(k);
        }

        /// <summary>
        /// With no argument, forgets every counter. With a character, removes only that character's
        /// entries, one per enum value, including None.
        /// </summary>
        public static void ResetDr(Character c = null)
        {
            if (c == null) { States.Clear(); return; }
            foreach (CcCategory cat in System.Enum.GetValues(typeof(CcCategory)))
                States.Remove(Key(c, cat));
        }

        // --- applying -------------------------------------------------------

        // From the caster: an owned target takes it at once, any other goes to
        // the peer that owns it.
        public static CcResult Apply(Character caster, Character target, CcCategory cat, float duration)
        {
            // Dead targets, missing categories and unnetworked objects give Off, and nothing is
            // sent.
            if (target == null || target.IsDead() || cat == CcCategory.None) return CcResult.Off;
            ZNetView nv = target.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return CcResult.Off;

            // With no caster, the source point is the target's own position. Fear then has no real
            // direction to flee from.
            Vector3 from = caster != null ? caster.transform.position : target.transform.position;
            ZDOID casterId = caster != null ? caster.GetZDOID() : ZDOID.None;

            if (nv.IsOwner())
            {
                float applied;
                CcResult r = ApplyOnOwner(target, cat, duration, from, casterId, out applied);
                ShowResult(target, cat, r, applied);
                return r;
            }

            // Field order here must match the reads in the ApplyRpc handler: target id, category
            // byte, duration, source point, caster id.
            ZPackage pkg = new ZPackage();
            pkg.Write(nv.GetZDO().m_uid);
            pkg.Write((byte)cat);
            pkg.Write(duration);
            pkg.Write(from);
            pkg.Write(casterId);
            ZRoutedRpc.instance?.InvokeRoutedRPC(nv.GetZDO().GetOwner(), ApplyRpc, pkg);
            // Sent only means the request left this peer; the outcome comes back later through
            // ResultRpc.
            return CcResult.Sent;
        }

        // On the receiving owner: what actually lands on this peer's copy of the
        // target, after diminishing returns.
        public static CcResult ApplyOnOwner(Character target, CcCategory cat, float duration,
            Vector3 from, ZDOID caster, out float applied)
        {
            // The requested duration is capped at 30 s before diminishing returns, so a 45 s
            // request is treated as 30 s.
            CcResult r = Diminish(target, cat, Mathf.Clamp(duration, 0f, 30f), out applied);
            // Read after Diminish, so this is the count including the application just made.
            int count = StateOf(target, cat)?.Count ?? 0;

            Log.Add(new Attempt
            {
                Target = target is Player ? ((Player)target).GetPlayerName() : target.GetZDOID().ToString(),
                Category = cat.ToString(), Result = r.ToString(),
                Asked = duration, Applied = applied, Count = count, At = Time.time
            });
            // The log keeps only the 40 most recent attempts, dropping the oldest first.
            if (Log.Count > 40) Log.RemoveAt(0);

            // Refused or zero-length results are logged but attach no effect.
            if (applied <= 0f) return r;

            SEMan sem = target.GetSEMan();
            if (sem == null) return r;

            SE_Cc effect = ScriptableObject.CreateInstance<SE_Cc>();
            effect.name = SePrefix + cat.ToString();
            effect.Category = cat;
            effect.From = from;
            effect.m_ttl = applied;
            effect.m_name = Name(cat);
            effect.m_tooltip = Tooltip(cat);
            // Removing the old effect first makes a repeat application replace the running timer
            // instead of stacking with it.
            sem.RemoveStatusEffect(effect.name.GetStableHashCode(), true);
            sem.AddStatusEffect(effect, true);

            // Auras have no meaning on a player; everywhere else they mirror the
            // timer next to the mob's health bar.
            if (!(target is Player))
            {
                Auras.Entry entry;
                // The aura id is "cc:" plus the lowercased category, for example
                // "cc:incapacitate", which the damage patch removes by the same name.
                Auras.ApplyOnOwner(target, "cc:" + cat.ToString().ToLowerInvariant(), caster, 1, applied, out entry);
            }

            // Stun, Fear, Incapacitate and any other category halt the creature's current movement
            // at once. Root and Silence leave it moving until the speed override or nothing
            // applies.
            switch (cat)
            {
                case CcCategory.Root:
                case CcCategory.Silence:
                    break;
                default:
                    MonsterAI ai = target.GetComponent<MonsterAI>();
                    if (ai != null) ai.StopMoving();
                    break;
            }

            // Any category except Root cancels the local player's current ability, so Silence also
            // cuts a cast short.
            if (target == Player.m_localPlayer && cat != CcCategory.Root)
                ValheimMMO.Classes.AbilityRunner.Interrupt();

            return r;
        }

        // --- queries and the floating text -----------------------------------

        public static bool Has(Character c, CcCategory cat)
        {
            SEMan sem = (c != null) ? c.GetSEMan() : null;
            return sem != null && sem.HaveStatusEffect((SePrefix + cat.ToString()).GetStableHashCode());
        }

        /// <summary>
        /// Root and Silence are not counted, so a rooted or silenced target can still act in other
        /// ways.
        /// </summary>
        public static bool Disabled(Character c)
        {
            return Has(c, CcCategory.Stun) || Has(c, CcCategory.Fear)
                || Has(c, CcCategory.Incapacitate);
        }

        public static float Remaining(Character c, CcCategory cat)
        {
            // Gives 0 when the character or effect is missing.
            StatusEffect se = (c != null ? c.GetSEMan()?.GetStatusEffect((SePrefix + cat.ToString()).GetStableHashCode()) : null);
            return (se != null) ? se.GetRemaningTime() : 0f;
        }

        public static string Name(CcCategory c)
        {
            switch (c)
            {
                case CcCategory.Silence: return "Silenced";
                case CcCategory.Incapacitate: return "Incapacitated";
                case CcCategory.Fear: return "Feared";
                case CcCategory.Root: return "Rooted";
                case CcCategory.Stun: return "Stunned";
            }
            // None and any unnamed value give an empty name.
            return "";
        }

        /// <summary>
        /// One record per apply attempt on this peer. Asked is the request before capping, Applied
        /// what actually landed, and Count the counter afterwards.
        /// </summary>
        public sealed class Attempt
        {
            public string Target;
            public string Category;
            public string Result;
            public float Asked;
            public float Applied;
            public int Count;
            public float At;
        }

        public static readonly List<Attempt> Log = new List<Attempt>();

        // The client got back what its own cast earned (on the owner's timer).
        public static Attempt LastResult;

        /// <summary>
        /// Also used for attempts that arrive from other peers, so LastResult reflects whichever
        /// result was reported most recently. The floating tag appears only for the two immune
        /// results and is suppressed while DamageCapture is active.
        /// </summary>
        private static void ShowResult(Character target, CcCategory cat, CcResult r, float applied)
        {
            LastResult = new Attempt
            {
                Target = target != null ? target.GetZDOID().ToString() : "",
                Category = cat.ToString(), Result = r.ToString(), Applied = applied, At = Time.time
            };

            if ((r == CcResult.Immune || r == CcResult.BossImmune) && target != null
                && !DamageCapture.Active)
                ValheimMMO.WowHud.CombatText.Tag(target.GetCenterPoint() + Vector3.up * 0.8f,
                    "Immune", ValheimMMO.UI.Theme.TextDim);
        }

        private static string Tooltip(CcCategory c)
        {
            switch (c)
            {
                case CcCategory.Incapacitate: return "Can't act; damage breaks it";
                case CcCategory.Fear: return "Runs in fear";
                case CcCategory.Root: return "Can't move";
                // The default branch covers Stun, Silence and None. Only Stun gets the stronger
                // text.
                default: return c == CcCategory.Stun ? "Can't move, attack or use abilities" : "Can't use abilities";
            }
        }

        // --- RPC -----------------------------------------------------------

        // A player may only be controlled by another player it can fight.
        private static bool PvpSource(ZDOID caster, Player victim)
        {
            // The caster counts only if its id resolves to a loaded Player other than the victim,
            // and Combat.CanPvP allows the pair.
            GameObject go = caster.IsNone() ? null : ZNetScene.instance?.FindInstance(caster);
            Player source = go != null ? go.GetComponent<Player>() : null;
            return source != null && source != victim && Combat.CanPvP(source, victim);
        }

        public static void RegisterRpcs(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(ApplyRpc, (long sender, ZPackage pkg) =>
            {
                ZDOID targetId = pkg.ReadZDOID();
                CcCategory cat = (CcCategory)pkg.ReadByte();
                float duration = pkg.ReadSingle();
                Vector3 from = pkg.ReadVector3();
                ZDOID caster = pkg.ReadZDOID();

                // Rejects bytes outside the enum, None and NaN durations before any guard or
                // lookup. Infinite values are still capped later in ApplyOnOwner.
                if (!System.Enum.IsDefined(typeof(CcCategory), cat) || cat == CcCategory.None || float.IsNaN(duration)) return;
                if (!ValheimMMO.Server.RpcGuard.OwnerRouted(ApplyRpc, sender, caster, targetId, MaxRange, true, true)) return;

                Character target;
                // If Route does not hand back a target, the handler stops. The callback rebuilds
                // the same packet and re-sends it to the peer that Route supplies.
                if (!Auras.Route(sender, targetId, out target, (long next) =>
                {
                    ZPackage p = new ZPackage();
                    p.Write(targetId); p.Write((byte)cat); p.Write(duration); p.Write(from); p.Write(caster);
                    ZRoutedRpc.instance.InvokeRoutedRPC(next, ApplyRpc, p);
                })) return;
                // Applying to a player needs a server sender or a PvP-eligible caster. Even then,
                // the handler stops only if Refuse also returns true.
                if (target is Player patsy && !ValheimMMO.Server.RpcGuard.FromServer(sender)
                    && !PvpSource(caster, patsy) && ValheimMMO.Server.RpcGuard.Refuse(ApplyRpc, sender, "crowd control on a player outside PvP")) return;

                float applied;
                CcResult r = ApplyOnOwner(target, cat, duration, from, caster, out applied);

                // The reply goes to whoever owns the caster's object, or to the sender when the
                // caster is unknown. When that is this peer, the result is shown directly.
                ZDO z = caster.IsNone() ? null : ZDOMan.instance?.GetZDO(caster);
                long owner = z != null ? z.GetOwner() : sender;
                if (owner != 0 && owner != ZDOMan.GetSessionID())
                    ZRoutedRpc.instance.InvokeRoutedRPC(owner, ResultRpc,
                        targetId, (int)cat, (int)r, applied);
                else ShowResult(target, cat, r, applied);
            });

            rpc.Register<ZDOID, int, int, float>(ResultRpc, (sender, targetId, cat, result, applied) =>
            {
                // Only the peer that owns the target may report a result for it. A target that is
                // not loaded here still records LastResult, with an empty Target.
                if (!ValheimMMO.Server.RpcGuard.OwnerOf(ResultRpc, sender, targetId)) return;
                GameObject go = ZNetScene.instance?.FindInstance(targetId);
                ShowResult(go != null ? go.GetComponent<Character>() : null, (CcCategory)cat, (CcResult)result, applied);
            });
        }

        /// <summary>
        /// Returning false skips the game's own UpdateAI for every frame the creature is disabled,
        /// and __result is set to true in that case.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        [HarmonyPrefix]
        static bool MonsterAI_UpdateAI(MonsterAI __instance, float dt, ref bool __result)
        {
            Character c = __instance.GetComponent<Character>();
            if (c == null || !Disabled(c)) return true;

            __result = true;
            // Fear calls BaseAI.Flee away from the stored source point. If the method was not
            // found, or the effect is not an SE_Cc, the creature simply stands still like a
            // stunned one.
            if (Has(c, CcCategory.Fear) && FleeMethod != null)
            {
                SE_Cc se = c.GetSEMan()
                    ?.GetStatusEffect((SePrefix + CcCategory.Fear).GetStableHashCode()) as SE_Cc;
                if (se != null)
                {
                    try { FleeMethod.Invoke(__instance, new object[] { dt, se.From }); }
                    catch (System.Exception) { __instance.StopMoving(); }
                    return false;
                }
            }
            __instance.StopMoving();
            return false;
        }

        /// <summary>
        /// Runs after the damage is processed. Any hit with positive total damage ends Incapacitate
        /// early, and for creatures its aura is removed too.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPostfix]
        static void Character_RPC_Damage(Character __instance, HitData hit)
        {
            if (hit == null || hit.GetTotalDamage() <= 0f) return;
            if (!Has(__instance, CcCategory.Incapacitate)) return;
            __instance.GetSEMan().RemoveStatusEffect((SePrefix + CcCategory.Incapacitate).GetStableHashCode(), true);
            if (!(__instance is Player)) Auras.RemoveOnOwner(__instance, "cc:incapacitate");
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        [HarmonyPrefix]
        static void Player_SetControls(Player __instance,
            ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool jump, ref bool run,
            ref bool autoRun, ref bool dodge)
        {
            // Only the local player's own inputs are rewritten; other players handle this on their
            // own clients.
            if (__instance != Player.m_localPlayer) return;

            bool root = Has(__instance, CcCategory.Root);
            bool disabled = Disabled(__instance);
            if (!root && !disabled) return;

            // Every crowd control blocks jumping, dodging and autorun, even Root, which still
            // allows attacks.
            jump = dodge = autoRun = false;

            if (root || Has(__instance, CcCategory.Stun) || Has(__instance, CcCategory.Incapacitate))
                movedir = Vector3.zero;

            // From here on only Stun, Fear and Incapacitate apply: all attack and block inputs are
            // cleared.
            if (!disabled) return;

            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;

            if (Has(__instance, CcCategory.Fear))
            {
                SE_Cc se = __instance.GetSEMan()
                    ?.GetStatusEffect((SePrefix + CcCategory.Fear).GetStableHashCode()) as SE_Cc;
                if (se != null)
                {
                    // Movement is the horizontal direction away from the source, converted into
                    // the player's local frame. For example, a player facing +z with the source 5
                    // m ahead gets local (0,0,-1) and runs backwards.
                    Vector3 away = __instance.transform.position - se.From;
                    away.y = 0f;
                    Vector3 local = __instance.transform.InverseTransformDirection(
                        away.sqrMagnitude > 0.01f ? away.normalized : -__instance.transform.forward);
                    movedir = new Vector3(local.x, 0f, local.z).normalized;
                    run = true;
                }
            }
        }

        // The message instead of the cast, while you cannot act.
        public static string Blocks(Player p)
        {
            // The checks run in a fixed order, so a stunned and silenced player sees the stun
            // message. A player who is only rooted gets null and may cast.
            if (p == null) return null;
            if (Has(p, CcCategory.Stun)) return "You are stunned";
            if (Has(p, CcCategory.Fear)) return "You are feared";
            if (Has(p, CcCategory.Incapacitate)) return "You are incapacitated";
            if (Has(p, CcCategory.Silence)) return "You are silenced";
            return null;
        }

        // A custom effect for duration and nothing else: costs, cooldowns and
        // stagger are the caller's business, and the numbers are whatever was
        // cast.
        public class SE_Cc : StatusEffect
        {
            public CcCategory Category;
            public Vector3 From;

            /// <summary>
            /// Fear keeps normal speed so the flight can move the character. Silence does not touch
            /// speed either.
            /// </summary>
            public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
            {
                if (Category == CcCategory.Stun || Category == CcCategory.Root || Category == CcCategory.Incapacitate)
                    speed = 0f;
            }
        }

        /// <summary>
        /// Resolved once by reflection; it stays null if BaseAI has no Flee(float, Vector3), and
        /// the AI prefix checks for that.
        /// </summary>
        private static readonly MethodInfo FleeMethod =
            AccessTools.Method(typeof(BaseAI), "Flee", new[] { typeof(float), typeof(Vector3) });
    }
}
