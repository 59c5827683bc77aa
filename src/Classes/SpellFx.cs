#pragma warning disable IDE0001, IDE0039, IDE0044, IDE0051, IDE0060, IDE1006
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Classes
{
    // Local presentation of abilities: animations on the caster, and a small
    // ValheimMMO_SpellFx message that lets the other clients show the same effects.
    // Everything is driven by the ability's SpellFx entry.

    [HarmonyPatch]
    public static class SpellFx
    {
        // ---- configuration ----

        private static ConfigEntry<Level> _level;
        private static ConfigEntry<float> _volume;
        private static ConfigEntry<bool> _shake;
        private static ConfigEntry<bool> _flash;

        // the ability whose FX entry is being acted for right now
        public static string Context;

        /// <summary>
        /// The same name is used to register and to send, so every client must use this exact
        /// string.
        /// </summary>
        internal const string Rpc = "ValheimMMO_SpellFx";

        // messages sent this session
        public static int Sent;

        /// <summary>
        /// Before Bind these fall back to Full, full volume, shake on and flash on.
        /// </summary>
        public static Level Current => _level?.Value ?? Level.Full;
        /// <summary>
        /// Clamped on read, so an out-of-range value in the config file still gives 0 to 1.
        /// </summary>
        public static float Volume => _volume == null ? 1f : Mathf.Clamp01(_volume.Value);
        public static bool CameraShake => _shake?.Value ?? true;
        public static bool HitFlash => _flash?.Value ?? true;

        public static void Bind(ConfigFile config)
        {
            _level = config.Bind("Visuals", "SpellEffects", Level.Full, "Ability effects (yours and other players'): Full, Reduced " +
                "(no lingering effects on targets, fewer particles) or Off (sounds only). Only on this computer.");
            _volume = config.Bind("Visuals", "SpellSoundVolume", 1f, "Volume of ability sounds, 0 to 1. Only on this computer.");
            _shake = config.Bind("Visuals", "SpellCameraShake", true, "A small camera shake when one of your big abilities lands " +
                "(never for other players' abilities). Only on this computer.");
            _flash = config.Bind("Visuals", "SpellHitFlash", true, "Creatures flash for a moment when an ability hits them. Only on this computer.");
        }

        public static string Label => Current.ToString();
        /// <summary>
        /// The % 3 matches the three Level members: Full, then Reduced, then Off, then Full again.
        /// </summary>
        public static void Cycle() { if (_level != null) _level.Value = (Level)(((int)_level.Value + 1) % 3); }

        public static string VolumeLabel => $"{Mathf.RoundToInt(Volume * 100f)}%";
        public static void CycleVolume()
        {
            // 25% steps, wrapping at the quietest
            if (_volume != null) _volume.Value = Volume <= 0.01f ? 1f : Mathf.Round((Volume - 0.25f) * 4f) / 4f;
        }

        public static string ShakeLabel => CameraShake ? "On" : "Off";
        public static void ToggleShake() { if (_shake != null) _shake.Value = !_shake.Value; }

        // ---- the component ----

        // Everything the visuals can look like on THIS machine, as one string
        public static string Signature => $"{Current}|{Volume}|{CameraShake}|{HitFlash}";

        // tests only: settings, applied as the config would
        public static void TestSet(string level, float? volume, bool? shake, bool? flash)
        {
            // Level names are matched without case, and an unknown name leaves the level as it
            // was.
            if (level != null && _level != null && Enum.TryParse(level, true, out Level l)) _level.Value = l;
            if (volume != null && _volume != null) _volume.Value = Mathf.Clamp01(volume.Value);
            if (shake != null && _shake != null) _shake.Value = shake.Value;
            if (flash != null && _flash != null) _flash.Value = flash.Value;
        }

        // A closure created inside the dispatched ability, invoked later from the scheduler
        // or from an effect: remembers which ability's FX entry it acts for
        public static System.Action Wrap(System.Action run)
        {
            // Context is captured when the closure is made. With no context or no action, run is
            // returned unwrapped.
            string a = Context;
            return a == null || run == null ? run : () =>
            {
                string prev = Context;
                Context = a;
                // The previous Context is restored in finally, so nested or throwing runs do not
                // leak their ability.
                try { run(); } finally { Context = prev; }
            };
        }

        public static System.Action<T> Wrap<T>(System.Action<T> run)
        {
            string a = Context;
            return a == null || run == null ? run : t =>
            {
                string prev = Context;
                Context = a;
                try { run(t); } finally { Context = prev; }
            };
        }

        // runs something on behalf of the given ability
        public static T As<T>(string ability, Func<T> run)
        {
            // Same restore as Wrap, but for a named ability and a return value.
            string prev = Context;
            Context = ability;
            try { return run(); } finally { Context = prev; }
        }

        private static SpellFxData.Stage StageNow(string stage) => SpellFxData.StageOf(SpellFxData.For(Context), stage);

        // true if content can do anything for the ability being dispatched at all
        public static bool Covered => SpellFxData.For(Context) != null;
        public static bool Has(string stage) => StageNow(stage) != null;

        // The message: what to do, where, how far. The caster's held weapon rides along so
        // a receiver can pick the right @attack: row
        internal enum Kind { Cast, Stop, Release, Travel, Impact, Burst, Tick, Persist, Ground, StopGround, Move }

        /// <summary>
        /// Cycle depends on these values being 0, 1 and 2, in this order.
        /// </summary>
        public enum Level { Full, Reduced, Off }

        /// <summary>
        /// Only the local player sends, only once routed RPCs exist, never during DamageCapture,
        /// and only when the spawner allows it.
        /// </summary>
        private static bool Sending(Player p) =>
            p != null && p == Player.m_localPlayer && ZRoutedRpc.instance != null
            && !DamageCapture.Active && SpellFxSpawner.Allow();

        private static void Send(Kind kind, string ability, Player caster, ZDOID target,
            Vector3 point, Vector3 from, float seconds, float radius)
        {
            var p = new ZPackage();
            // The write order is the message layout; a reader of this package must read the same
            // fields in the same order and types.
            p.Write(1);
            p.Write(ability ?? "");
            p.Write((int)kind);
            p.Write(caster.GetZDOID());
            p.Write(target);
            p.Write(point);
            p.Write(from);
            p.Write(seconds);
            p.Write(radius);
            // An empty name goes out when no weapon is held or it has no drop prefab.
            p.Write(caster.GetCurrentWeapon()?.m_dropPrefab?.name ?? "");
            // Counted before the RPC call, so this counts attempted sends.
            Sent++;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, p);
        }

        public static void RegisterRpcs(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(Rpc, SpellFxSpawner.OnRpc);
        }

        private static ZDOID Id(Character c) => c != null ? c.GetZDOID() : ZDOID.None;

        // ---- the two stage fields, run by AbilityRunner where the ability starts ----

        public static void CastBegin(Player p, AbilityDef a, float seconds)
        {
            SpellFxData.Entry e = SpellFxData.For(a?.Name);
            // Cast effects are only for the local player and only for entries with a cast stage.
            if (e?.Cast == null || p == null || p != Player.m_localPlayer) return;
            // an ability's own animation wins; cast FX fill in only where it has none
            if (string.IsNullOrEmpty(a.CastEmote)) Anims.Hold(p, e.Cast, seconds);
            if (Sending(p)) Send(Kind.Cast, a.Name, p, ZDOID.None, p.transform.position, Vector3.zero, seconds, 0f);
        }

        public static void CastEnd(Player p, AbilityDef a, bool completed)
        {
            if (p == null || p != Player.m_localPlayer) return;
            // The hold ends even when the entry has no cast stage. Stop is sent only under
            // CastBegin's own condition.
            Anims.EndHold(p);
            if (SpellFxData.For(a?.Name)?.Cast != null && Sending(p))
                Send(Kind.Stop, a.Name, p, ZDOID.None, p.transform.position, Vector3.zero, 0f, 0f);
        }

        public static void Released(Player p, AbilityDef a)
        {
            SpellFxData.Entry e = SpellFxData.For(a?.Name);
            if (e == null || p == null || p != Player.m_localPlayer) return;
            // a move carried as a dodge: the carry, or else a plain dodge animation
            SpellFxData.Stage move = SpellFxData.MoveOf(e, out string _);
            // When the carry cannot start, a plain .6 s dodge plays instead.
            if (move?.Carry == "dodge" && !SpellFxCarry.Begin(p))
                Anims.Play(p, new SpellFxData.Stage { Anim = "dodge", AnimTime = .6f });
            if (e.Release != null)
            {
                Anims.Play(p, e.Release);
                if (Sending(p)) Send(Kind.Release, a.Name, p, ZDOID.None, p.transform.position, Vector3.zero, 0f, 0f);
            }
            // and the move's own message
            if (move != null) MoveFx(p, a.Name);
        }

        // tells the other clients that the caster moved, with where from and which way
        public static void MoveFx(Player p, string ability)
        {
            SpellFxData.Stage s = SpellFxData.MoveOf(SpellFxData.For(ability), out _);
            if (s == null || !Sending(p)) return;
            // The caster's facing goes in the from field, and the duration is .4 s when the stage
            // sets none.
            Send(Kind.Move, ability, p, ZDOID.None, p.transform.position, p.transform.forward, s.Duration ?? .4f, 0f);
        }

        // ---- from the ability handlers, where the ability commits ----

        // the current ability's release stage, played and sent now
        public static void Replay(Player p)
        {
            // Uses the current Context, not an AbilityDef, so it must run inside the ability's
            // dispatch.
            SpellFxData.Stage s = StageNow("release");
            if (s == null || p == null || p != Player.m_localPlayer) return;
            Anims.Play(p, s);
            if (Sending(p)) Send(Kind.Release, Context, p, ZDOID.None, p.transform.position, Vector3.zero, 0f, 0f);
        }

        public static void HitOn(Player p, Character target, Vector3? from = null)
        {
            if (target == null || !Has("impact") || !Sending(p)) return;
            Send(Kind.Impact, Context, p, Id(target), target.GetCenterPoint(), from ?? Vector3.zero, 0f, 0f);
        }

        public static void HitAt(Player p, Vector3 point)
        {
            if (!Has("impact") || !Sending(p)) return;
            Send(Kind.Impact, Context, p, ZDOID.None, point, Vector3.zero, 0f, 0f);
        }

        // an element landing on a target: the ability's own impact if it has one, else the
        // element's entry
        public static bool Element(Player p, Character target, Combat.Dmg kind)
        {
            if (target == null || p == null || p != Player.m_localPlayer) return false;
            // The ability's own impact wins over the element's entry.
            if (Has("impact")) { HitOn(p, target); return true; }
            string k = kind.ToString().ToLowerInvariant();
            // Returns true when an element entry exists, even if nothing could be sent.
            if (!SpellFxData.Data.Elements.ContainsKey(k)) return false;
            // The element goes out as "element:" plus the lowercase damage name in place of an
            // ability name.
            if (Sending(p)) Send(Kind.Impact, "element:" + k, p, Id(target), target.GetCenterPoint(), Vector3.zero, 0f, 0f);
            return true;
        }

        // a heal shown as the ability's impact on the healed player
        public static bool Healed(Player p, Player target)
        {
            // Returns true whenever an impact stage exists and p is local, even if HitOn sends
            // nothing.
            if (!Has("impact") || p != Player.m_localPlayer) return false;
            HitOn(p, target);
            return true;
        }

        public static void BurstAt(Player p, Vector3 point, float radius = 0f)
        {
            if (!Has("burst") || !Sending(p)) return;
            Send(Kind.Burst, Context, p, ZDOID.None, point, Vector3.zero, 0f, radius);
        }

        public static void TickAt(Player p, Vector3 point, Character target = null)
        {
            if (!Has("tick") || !Sending(p)) return;
            Send(Kind.Tick, Context, p, Id(target), point, Vector3.zero, 0f, 0f);
        }

        // ---- lingering effects on a target ----

        // Sent end time per ability and target. Re-casting only sends again when it extends
        // the effect noticeably; without the throttle a long aura would be a message a second
        private static readonly Dictionary<string, float> PersistSent = new Dictionary<string, float>();

        public static void Persist(Player p, Character target, float seconds)
        {
            // A zero or negative length sends nothing and is not recorded.
            if (target == null || seconds <= 0f || !Has("persist") || !Sending(p)) return;
            string key = $"{Context}|{target.GetInstanceID()}";
            float until = Time.time + seconds;
            // The key is ability plus target instance, and only a later end time counts. With a
            // sent end of 10.0, a new end of 10.4 is skipped and 10.6 is sent. A shorter re-cast
            // never sends.
            if (PersistSent.TryGetValue(key, out float prev) && until <= prev + .5f) return;
            PersistSent[key] = until;
            // Pruning only runs above 200 entries and drops only ended effects. If every entry is
            // still running, the dictionary stays above 200.
            if (PersistSent.Count > 200)
                foreach (string k in PersistSent.Where(kv => kv.Value < Time.time).Select(kv => kv.Key).ToList())
                    PersistSent.Remove(k);
            Send(Kind.Persist, Context, p, Id(target), target.GetCenterPoint(), Vector3.zero, seconds, 0f);
        }

        /// <summary>Ends the lasting effects of an ability now, wherever they show here.</summary>
        public static void EndBuff(string ability) => SpellFxSpawner.EndPersists(ability);

        public static void Ground(Player p, Vector3 point, float radius, float seconds, Character follow = null)
        {
            if (seconds <= 0f || !Has("ground") || !Sending(p)) return;
            Send(Kind.Ground, Context, p, Id(follow), point, Vector3.zero, seconds, radius);
        }

        public static void StopGround(Player p, Vector3 point)
        {
            if (!Has("ground") || !Sending(p)) return;
            Send(Kind.StopGround, Context, p, ZDOID.None, point, Vector3.zero, 0f, 0f);
        }

        // ---- the projectile, the one the handler already spawned ----

        // marks a projectile with the ability it was cast for, until it hits
        public class SpellFxBolt : MonoBehaviour { public string Ability; }

        public static void Travel(Player p, GameObject projectile)
        {
            if (projectile == null || p != Player.m_localPlayer) return;
            SpellFxData.Stage base_ = StageNow("travel");
            // A projectile with no travel stage is still marked when the ability has an impact, so
            // its hit is still shown.
            if (base_ == null && !Has("impact")) { return; }
            // The ability is stored now because Context will be another value, or none, when the
            // projectile hits.
            projectile.AddComponent<SpellFxBolt>().Ability = Context;
            // "replace": the projectile's own hit effects are dropped
            if (base_ != null && base_.Replace == true && projectile.GetComponent<Projectile>() is Projectile pr)
                pr.m_hitEffects = new EffectList();
            ZNetView nv = projectile.GetComponent<ZNetView>();
            // A Travel message needs a valid ZDO id so other clients can find the projectile.
            if (base_ != null && nv != null && nv.IsValid() && Sending(p))
                Send(Kind.Travel, Context, p, nv.GetZDO().m_uid, projectile.transform.position, Vector3.zero, 0f, 0f);
        }

        // every frame
        public static void Tick()
        {
            Anims.Tick();
            SpellFxSpawner.Tick();
        }

        // a marked projectile hitting something: the ability's impact there, once
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        [HarmonyPrefix]
        private static void Projectile_OnHit(Projectile __instance, Collider collider, Vector3 hitPoint, bool water)
        {
            SpellFxBolt bolt = __instance.GetComponent<SpellFxBolt>();
            // A hit on water sends nothing and leaves the marker in place.
            if (bolt == null || water) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Context is set to the marked ability for the impact and restored in finally, even if
            // sending throws.
            string prev = Context;
            Context = bolt.Ability;
            try
            {
                // GetComponentInParent finds the character when a child collider is hit.
                Character hit = collider != null ? collider.GetComponentInParent<Character>() : null;
                if (hit != null) HitOn(p, hit);
                else HitAt(p, hitPoint);
            }
            finally { Context = prev; }
            UnityEngine.Object.Destroy(bolt);
        }

        // ---- the animation channel ----
        //
        // Plays, holds and cleans up our animations on the local player's animator, next to
        // the game's own attacks.
        [HarmonyPatch]
        public static class Anims
        {
            private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Zanim =
                AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
            private static readonly AccessTools.FieldRef<Character, Animator> AnimatorOf =
                AccessTools.FieldRefAccess<Character, Animator>("m_animator");
            private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
                AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
            /// <summary>
            /// StopEmote can be null if the method is not found; EndHold checks before invoking it.
            /// </summary>
            private static readonly MethodInfo StopEmote =
                AccessTools.Method(typeof(Player), "StopEmote");

            private static float _playUntil;   // our triggers may still be settling in
            private static float _holdUntil;   // a hold is still owed its release
            private static string _holdBool;
            private static bool _holdEmote;
            private static bool _drawPercent;
            private static bool _holdClip;
            private static float _holdStart;
            private static float _holdLength;
            // set while RawInAttack asks the game itself, bypassing the veto below
            private static bool _raw;

            // a looping game attack we triggered keeps its signal until this time
            private static float _loopEndAt;
            private static float _abortSetAt; // our own attack_abort trigger is owed its reset
            // when to check that a play of ours has not been left as an attack state
            private static float _verifyAt;
            /// <summary>
            /// Extra time after a play's length before the check runs.
            /// </summary>
            private const float VerifyGrace = 0.8f;
            public static string LoopTrigger;  // last looping trigger played
            public static int LoopsEnded;     // times the looping signal was handed back
            public static int AbortsSent;     // times attack_abort was sent this session

            public static string LastPlayed;
            public static string LastHeld;
            public static int Played;
            public static int Skipped;

            // the looping attack animations: the known ones plus every looping attack of the
            // loaded items, built once per ObjectDB instance
            private static HashSet<string> _looping;
            private static ObjectDB _loopingOf;

            public static bool IsLooping(string anim)
            {
                if (string.IsNullOrEmpty(anim)) return false;
                ObjectDB db = ObjectDB.instance;
                // The set is rebuilt when ObjectDB.instance changes. Built while there is no
                // ObjectDB, it holds only the known names, and it is rebuilt once one exists.
                if (_looping == null || (db != null && _loopingOf != db))
                {
                    _looping = new HashSet<string>(KnownLooping);
                    _loopingOf = db;
                    if (db != null)
                        foreach (GameObject o in db.m_items)
                        {
                            if (!(o != null && o.GetComponent<ItemDrop>() is ItemDrop drop)) continue;
                            AddLooping(drop.m_itemData.m_shared.m_attack);
                            AddLooping(drop.m_itemData.m_shared.m_secondaryAttack);
                        }
                }
                return _looping.Contains(anim);
            }

            private static void AddLooping(Attack a)
            {
                if (a != null && a.m_loopingAttack && !string.IsNullOrEmpty(a.m_attackAnimation))
                    _looping.Add(a.m_attackAnimation);
            }

            private static readonly HashSet<string> KnownLooping = new HashSet<string>
            {
                "staff_rapidfire",
            };

            // bools we have written, so only these are ever reset
            internal static readonly HashSet<string> BoolsSet = new HashSet<string>();
            internal static bool DrawPercentSet;

            private static readonly HashSet<string> Missing = new HashSet<string>();

            // the player animator's parameters with their types, cached per controller
            private static Dictionary<string, AnimatorControllerParameterType> _params;
            private static RuntimeAnimatorController _paramsOf;
            public static Dictionary<string, AnimatorControllerParameterType> Params(Player p)
            {
                Animator a = p != null ? AnimatorOf(p) : null;
                if (a == null) return new Dictionary<string, AnimatorControllerParameterType>();
                // The cache is rebuilt when the controller changes. With no animator, a fresh
                // empty dictionary is returned and nothing is cached.
                if (_params == null || _paramsOf != a.runtimeAnimatorController)
                {
                    _paramsOf = a.runtimeAnimatorController;
                    _params = new Dictionary<string, AnimatorControllerParameterType>();
                    foreach (AnimatorControllerParameter par in a.parameters) _params[par.name] = par.type;
                }
                return _params;
            }

            public static bool RawInAttack(Player p)
            {
                // While _raw is set, Ours is false and the postfix leaves InAttack alone. The
                // finally clears it even if InAttack throws, so the veto is never left switched
                // off.
                _raw = true;
                try { return p.InAttack(); } finally { _raw = false; }
            }
            internal static bool Ours(Player p) => !_raw && OwnWindow(p);

            // our play or hold (with its grace) is still running and no game attack is
            private static bool OwnWindow(Player p) =>
                p == Player.m_localPlayer
                && Time.time < Mathf.Max(_playUntil + 2f, _holdUntil)
                && CurrentAttack(p) == null;

            internal static bool InOwnWindow(Player p) => p != null && OwnWindow(p);
            internal static Attack GameAttack(Player p) => p != null ? CurrentAttack(p) : null;

            // stops and forgets the game attack the player is in
            internal static void DropGameAttack(Player p)
            {
                if (p == null || CurrentAttack(p) == null) return;
                // A failing Stop is ignored so the field below is still cleared.
                try { CurrentAttack(p).Stop(); } catch (Exception) { }
                CurrentAttack(p) = null;
            }

            internal static Animator AnimatorFor(Player p) => p != null ? AnimatorOf(p) : null;
            internal static ZSyncAnimation ZanimFor(Player p) => p != null ? Zanim(p) : null;

            // true between one of OUR plays of a looping game attack and the moment its loop
            // is handed back
            public static bool LoopRunning => _loopEndAt > 0f;
            public static float LoopEndsIn => _loopEndAt > 0f ? Mathf.Max(0f, _loopEndAt - Time.time) : 0f;

            // sets a trigger; on the local player the play is checked afterwards, and a
            // looping attack keeps its signal for the given time
            public static void Trigger(Player p, string name, float seconds)
            {
                if (p == null || string.IsNullOrEmpty(name)) return;
                ZSyncAnimation z = Zanim(p);
                if (z == null) return;
                z.SetTrigger(name);
                // A dodge is not checked later; it is tracked as our own roll instead.
                if (p == Player.m_localPlayer && name != "dodge")
                    _verifyAt = Time.time + Mathf.Clamp(seconds, .2f, 30f) + VerifyGrace;
                // a dodge triggered here is the player's own roll
                if (name == "dodge") CustomAnims.OwnRoll(p, RollSeconds);
                if (p == Player.m_localPlayer && IsLooping(name))
                {
                    // Only looping attacks on the local player get a loop end. Tick ends the loop
                    // once this time passes.
                    _loopEndAt = Time.time + Mathf.Clamp(seconds, .2f, 30f);
                    LoopTrigger = name;
                }
            }

            // plays a held item's attack (an "@attack:" row) on the attack channel, without
            // generating a game attack
            public static bool Swing(Player p, string spec = "@attack:weapon", float seconds = .9f)
            {
                // Fails when the channel is busy or the spec does not resolve to a trigger. Bool,
                // emote and clip rows are refused.
                if (p == null || string.IsNullOrEmpty(spec) || Busy(p)) return false;
                Anims.Resolved r = Resolve(p, spec, p.GetCurrentWeapon()?.m_dropPrefab?.name);
                if (r.Type != Anims.Type.Trigger) return false;
                Trigger(p, r.Name, seconds);
                _playUntil = Mathf.Max(_playUntil, Time.time + seconds);
                return true;
            }

            // the game started an attack of its own: our play, hold, check and loop signal
            // let go of the channel
            internal static void OnGameAttack(Player p)
            {
                // The loop signal is cleared without SendAbort here, so the game's own attack
                // keeps the animator.
                if (p != Player.m_localPlayer) return;
                _playUntil = 0f;
                _holdUntil = 0f;
                _verifyAt = 0f;
                if (_loopEndAt > 0f) _loopEndAt = 0f;
            }

            // hands the looping signal back; with no game attack running, the animator is
            // told to abort the attack state
            public static void EndLoop(Player p)
            {
                // Ending twice does nothing. LoopsEnded counts each handed-back loop once.
                if (_loopEndAt <= 0f) return;
                _loopEndAt = 0f;
                LoopsEnded++;
                // An abort is sent only with no game attack running, so it never cuts a real
                // attack.
                if (p != null && CurrentAttack(p) == null) SendAbort(p);
            }

            // sets attack_abort; TidyAbort resets it later
            internal static void SendAbort(Player p)
            {
                ZSyncAnimation z = Zanim(p);
                if (z == null) return;
                z.SetTrigger("attack_abort");
                _abortSetAt = Time.time;
                AbortsSent++;
            }

            // resets attack_abort once the animator has left the attack state, a game attack
            // has started, or 3s have passed
            private static void TidyAbort(Player p)
            {
                Animator a = p != null ? AnimatorOf(p) : null;
                if (a == null) { _abortSetAt = 0f; return; }
                // The trigger is left set for at least .3 s so the animator can act on it.
                if (Time.time < _abortSetAt + .3f) return;
                // It stays set while the animator is still in an attack state with no game attack,
                // for up to 3 s. A trigger the animator never consumes stays set and would cut the
                // next attack short.
                if (RawInAttack(p) && CurrentAttack(p) == null && Time.time <= _abortSetAt + 3f) return;
                // This is the only reset of our attack_abort, so every SendAbort has to be
                // followed by TidyAbort.
                a.ResetTrigger("attack_abort");
                _abortSetAt = 0f;
            }

            // an item's primary or secondary attack; "weapon" names the held weapon
            private static Attack AttackOf(string item, bool secondary, string weapon)
            {
                if (item == "weapon") item = weapon;
                if (string.IsNullOrEmpty(item)) return null;
                ItemDrop d = ObjectDB.instance?.GetItemPrefab(item)?.GetComponent<ItemDrop>();
                return secondary ? d?.m_itemData.m_shared.m_secondaryAttack : d?.m_itemData.m_shared.m_attack;
            }

            // an animation spec, rows separated by '|', each one of:
            //   emote:<name>               an emote
            //   clip:<name>                a custom clip (CustomAnims), if it is loaded
            //   @<role>:<item>[#n]         an item's attack: role attack, secondary or draw
            //                              (the draw state, a bool); "weapon" is the held
            //                              weapon; n picks a chain level or random variant
            //   <name>                     a trigger of the player animator
            // returns the first row the animator actually holds, or nothing
            public struct Resolved { public Type Type; public string Name; public string From; }

            public enum Type { None, Trigger, Bool, Emote, Clip }

            public static Resolved Resolve(Player p, string spec, string weapon)
            {
                if (string.IsNullOrEmpty(spec) || p == null) return default;
                var pars = Params(p);
                foreach (string part in spec.Split('|'))
                {
                    string s = part.Trim();
                    if (s.Length == 0) continue;

                    if (s.StartsWith("emote:")) return new Resolved { Type = Type.Emote, Name = s.Substring(6), From = s };
                    if (s.StartsWith("clip:"))
                    {
                        if (CustomAnims.Has(s.Substring(5)))
                            return new Resolved { Type = Type.Clip, Name = s.Substring(5), From = s };
                        continue;
                    }

                    string name = s;
                    Type type = Type.Trigger;
                    if (s.StartsWith("@"))
                    {
                        int c = s.IndexOf(':');
                        // "@secondary:weapon#2" gives role secondary, item weapon, n = 2. "@draw"
                        // with no colon gives role draw on the held weapon.
                        string role = c > 0 ? s.Substring(1, c - 1) : s.Substring(1);
                        string item = c > 0 ? s.Substring(c + 1) : "weapon";
                        int at = -1;
                        int mark = item.IndexOf('#');
                        // mark > 0 keeps a leading '#' in the item name. int.TryParse writes 0
                        // when it fails, so "#x" picks level or variant 0, not a random one.
                        if (mark > 0) { int.TryParse(item.Substring(mark + 1), out at); item = item.Substring(0, mark); }
                        Attack w = AttackOf(item, role == "secondary", weapon);
                        if (w == null) continue;
                        if (role == "draw") { name = w.m_drawAnimationState; type = Type.Bool; }
                        else
                        {
                            name = w.m_attackAnimation;
                            // Chain levels are clamped. With 3 levels, "#5" gives name + "2", and
                            // no "#n" gives name + "0".
                            if (w.m_attackChainLevels > 1) name += Mathf.Clamp(at < 0 ? 0 : at, 0, w.m_attackChainLevels - 1);
                            else if (w.m_attackRandomAnimations >= 2) name += at >= 0 ? at : UnityEngine.Random.Range(0, w.m_attackRandomAnimations);
                        }
                    }
                    // Only a parameter the animator has, with the matching type, is accepted.
                    // Emote rows return earlier and are never checked against the animator.
                    if (!string.IsNullOrEmpty(name) && pars.TryGetValue(name, out AnimatorControllerParameterType paramType)
                        && (type != Type.Bool || paramType == AnimatorControllerParameterType.Bool)
                        && (type != Type.Trigger || paramType == AnimatorControllerParameterType.Trigger))
                        return new Resolved { Type = type, Name = name, From = s };
                }
                // Missing.Add is true only the first time, so each unresolved spec is logged once
                // per session.
                if (Missing.Add(spec)) Plugin.Log.LogInfo($"SpellFx: no animation of '{spec}' on the player animator");
                return default;
            }

            // the channel is taken: dead, in an attack that is not ours, in a game attack,
            // dodging (not our own roll), staggering, attached or swimming
            internal static bool Busy(Player p)
                => p.IsDead() || (RawInAttack(p) && !OwnWindow(p))
                   || (p == Player.m_localPlayer && CurrentAttack(p) != null)
                   || (p.InDodge() && !CustomAnims.InOwnRoll(p))
                   || p.IsStaggering() || p.IsAttached() || p.IsSwimming();

            // a roll's own length: the carry's time plus a margin, else 1.2s
            internal static float RollSeconds =>
                SpellFxCarry.Seconds > .2f ? SpellFxCarry.Seconds + .2f : 1.2f;

            // one play of one stage's anim, or nothing at all on an unknown name
            public static void Play(Player p, SpellFxData.Stage s)
            {
                if (s == null || string.IsNullOrEmpty(s.Anim)) return;
                Resolved r = Resolve(p, s.Anim, p.GetCurrentWeapon()?.m_dropPrefab?.name);
                if (r.Type == Type.None) { return; }
                // While a bool hold is on, only triggers and clips may play over it. Emotes would
                // fight the held state.
                if (Busy(p) || (_holdBool != null && r.Type != Type.Trigger && r.Type != Type.Clip)) { Skipped++; return; }
                if (r.Type == Type.Clip)
                {
                    if (!CustomAnims.Play(p, r.Name, false, 30f)) { Skipped++; return; }
                }
                else if (r.Type == Type.Emote)
                { if (!p.StartEmote(r.Name, true)) { Skipped++; return; } }
                else if (r.Type == Type.Trigger)
                    Trigger(p, r.Name, Mathf.Clamp(s.AnimTime ?? .9f, .2f, 2f));
                else return; // a bool with no hold has nothing to do on its own
                // Max keeps the window from being shortened by a shorter play.
                _playUntil = Mathf.Max(_playUntil, Time.time + Mathf.Clamp(s.AnimTime ?? .9f, .2f, 2f));
                LastPlayed = r.Name;
                Played++;
            }

            // holds a stage's anim until EndHold
            public static void Hold(Player p, SpellFxData.Stage s, float seconds)
            {
                // Any earlier hold is ended first, so a hold that fails below leaves no hold at
                // all.
                EndHold(p);
                if (s == null || string.IsNullOrEmpty(s.Anim) || Busy(p)) return;
                Resolved r = Resolve(p, s.Anim, p.GetCurrentWeapon()?.m_dropPrefab?.name);
                if (r.Type == Type.Bool)
                {
                    Zanim(p)?.SetBool(r.Name, true);
                    _holdBool = r.Name;
                    BoolsSet.Add(r.Name);
                    _drawPercent = Params(p).ContainsKey("drawpercent");
                    if (_drawPercent) DrawPercentSet = true;
                }
                else if (r.Type == Type.Emote)
                { if (!p.StartEmote(r.Name, false)) return; _holdEmote = true; }
                else if (r.Type == Type.Clip)
                { if (!CustomAnims.Play(p, r.Name, true, seconds + .5f)) return; _holdClip = CustomAnims.Get(r.Name)?.Loops == true; }
                else if (r.Type == Type.Trigger)
                    Trigger(p, r.Name, seconds + .3f);
                else return;
                _holdStart = Time.time;
                // The floor of .1 keeps the drawpercent division in Tick finite. With seconds 2,
                // drawpercent is 0.5 one second into the hold.
                _holdLength = Mathf.Max(.1f, seconds);
                // The .3 s past the hold's length keeps the InAttack veto alive while the
                // animation settles.
                _holdUntil = Time.time + seconds + .3f;
                LastHeld = r.Name;
            }

            public static void EndHold(Player p)
            {
                // With no player, the flags are cleared without touching any animator.
                if (p == null) { _holdBool = null; _holdEmote = false; _holdClip = false; return; }
                ZSyncAnimation z = Zanim(p);
                if (_holdBool != null && z != null)
                {
                    z.SetBool(_holdBool, false);
                    if (_drawPercent) z.SetFloat("drawpercent", 0f);
                }
                if (_holdEmote && StopEmote != null) StopEmote.Invoke(p, null);
                if (_holdClip) CustomAnims.Release(p);
                // a short grace after a hold ends
                if (_holdBool != null || _holdEmote || _holdClip) _holdUntil = Mathf.Min(_holdUntil, Time.time + .3f);
                // the loop signal ends with the hold
                if (_loopEndAt > 0f) _loopEndAt = Mathf.Min(_loopEndAt, Time.time);
                _holdBool = null;
                _holdEmote = false;
                _holdClip = false;
            }

            public static bool Holding => _holdBool != null || _holdEmote || _holdClip;

            // every frame, on this client's own player
            public static void Tick()
            {
                Player p = Player.m_localPlayer;
                // The loop also ends when the player is gone or dead. EndLoop with a null player
                // only clears the signal.
                if (_loopEndAt > 0f && (p == null || p.IsDead() || Time.time >= _loopEndAt)) EndLoop(p);
                if (_abortSetAt > 0f) TidyAbort(p);
                if (_verifyAt > 0f && Time.time >= _verifyAt && p != null)
                {
                    _verifyAt = 0f;
                    // An abort goes out only when no hold, loop, game attack, stagger or dodge
                    // explains the attack state.
                    if (!Holding && _loopEndAt <= 0f && CurrentAttack(p) == null
                        && RawInAttack(p) && !p.IsStaggering() && !p.InDodge())
                    {
                        // our trigger left an attack state the game never ran; end it
                        SendAbort(p);
                        Plugin.Log.LogInfo("SpellFx: a motion of ours was still an attack state when its time was up: ended");
                    }
                }
                PoseGuard.Tick(p);
                if (!Holding) return;
                // A hold lasts only while AbilityRunner is casting for this player; TestHolding
                // keeps it for tests.
                if (p == null || p.IsDead() || (!TestHolding && (AbilityRunner.Casting == null || AbilityRunner.Casting.Player != p)))
                { EndHold(p); return; }
                if (_holdBool != null && _drawPercent)
                    Zanim(p)?.SetFloat("drawpercent", Mathf.Clamp01((Time.time - _holdStart) / _holdLength));
            }

            // ---- the veto: our play may not be taken for an attack ----

            [HarmonyPatch(typeof(Player), "InAttack")]
            [HarmonyPostfix]
            private static void Player_InAttack(Player __instance, ref bool __result)
            {
                // Hides only our own play from the game's InAttack, so the game does not treat it
                // as an attack. RawInAttack clears this through _raw to see the game's real
                // answer.
                if (__result && Ours(__instance)) __result = false;
            }

            // tests only: keeps a hold alive without a cast
            public static bool TestHolding;
        }
    }
}
