using System;
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Stats;
using ValheimMMO.UI;
using ValheimMMO.WowHud;
using ValheimMMO.World;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimMMO.Classes
{
    /// <summary>
    /// Runs an ability's actions with timing and resource gating. The global cooldown
    /// (1.2s) is preserved for spammable actions; with Haste each action also has its own
    /// cooldown that Haste reduces, so high-Haste characters execute actions faster.
    /// </summary>
    public static class AbilityRunner
    {
        public const float GlobalCooldown = 1.2f;
        /// <summary>GCD for spells with a cast time. It stays Haste-scaled with the rest.</summary>
        public const float CastGlobalCooldown = 1.5f;
        public const float MinGlobalCooldown = 0.8f;
        private static float _gcdUntil;

        /// <summary>The length of the GCD the last use triggered, so the bar can cover it.</summary>
        private static float _gcdLength = GlobalCooldown;
        public static float LastGlobalCooldownLength => _gcdLength;

        /// <summary>True when this ability's use triggers the shared GCD: not abilities flagged
        /// off the GCD and not those with a cooldown of 60s or more.</summary>
        public static bool OnGlobalCooldown(AbilityDef ability) =>
            !ability.OffGlobalCooldown && ability.Cooldown < 60f;

        /// <summary>The GCD length for an ability right now: 1.5s for casts, else 1.2s,
        /// Haste-scaled down to the 0.8s floor.</summary>
        public static float GlobalCooldownLength(AbilityDef ability = null)
        {
            float haste = Player.m_localPlayer != null ? StatCalculator.Haste(StatCalculator.Get(Player.m_localPlayer)) : 0f;
            float baseGcd = ability != null && ability.HasCast ? CastGlobalCooldown : GlobalCooldown;
            // Haste divides the base rather than subtracting from it. For example, Haste 50 gives
            // 1.2 / 1.5 = 0.8s, and a cast GCD becomes 1.5 / 1.5 = 1.0s. Haste 100 would give
            // 0.6s, which the floor raises to 0.8s.
            return Mathf.Max(MinGlobalCooldown, baseGcd / (1f + haste / 100f));
        }
        public static float GlobalCooldownRemaining => Mathf.Max(0f, _gcdUntil - Time.time);
        public static void StartGlobalCooldown()
        {
            // No ability is passed, so this always uses the 1.2s base, never the cast GCD.
            _gcdLength = GlobalCooldownLength();
            _gcdUntil = Time.time + _gcdLength;
        }

        /// <summary>
        /// Each ability has charges (default 1). Casting consumes a charge; charges come
        /// back one at a time, each after the ability's cooldown (Haste-reduced). The GCD
        /// applies too, preventing spamming charges of many abilities at once.
        /// </summary>
        private class ChargeState { public float NextChargeAt; public int Charges = -1; }
        /// <summary>
        /// Keyed by ability name, so two definitions with the same name share one charge state.
        /// </summary>
        private static readonly Dictionary<string, ChargeState> States = new Dictionary<string, ChargeState>();

        /// <summary>
        /// A cast or channel in progress. It is interrupted by moving (unless allowed), dodging,
        /// staggering, death, an open window or using anything else; a cast spends its resource
        /// and charge only on completion.
        /// </summary>
        public sealed class CastState
        {
            public AbilityDef Ability;
            public Player Player;
            public int Rank;
            public bool Channel;
            public float Start, End, Interval, NextTick;
            public int TicksLeft;
            public Vector3 StartPos;
            public float Airborne;
            public bool Emoting;
            /// <summary>Seconds of cast time shed to hits (pushback refunds the time, not the resource).</summary>
            public float Pushed;
            /// <summary>How far (m) the caster walked during a movable cast.</summary>
            public float Walked;
            /// <summary>The creature the cast turns to face.</summary>
            public Character FaceAt;
            /// <summary>True once FaceAt has been resolved (even to a null target).</summary>
            public bool FaceAtFound;
            public float Length => End - Start;
            public float Remaining => Mathf.Max(0f, End - Time.time);
            /// <summary>
            /// A zero-length cast reports full progress rather than dividing by zero.
            /// </summary>
            public float Progress => Length > 0 ? Mathf.Clamp01((Time.time - Start) / Length) : 1f;
            /// <summary>When the caster was last hit; movement shortly after counts as a shove.</summary>
            public float HitAt = -10f;
        }
        private static CastState _cast;
        public static CastState Casting => _cast;

        /// <summary>
        /// How a cast ended, for the guided playtest tuner: Completed, Interrupted (moved,
        /// damaged, outside press, window opened), Cancelled (Esc), Failed (charges, range,
        /// sight or resource gate at the end, or the effect failed). LastEnd / LastEndAt
        /// survive the End() call.
        /// </summary>
        public enum CastEnd { Completed, Interrupted, Cancelled, Failed, None = Completed }
        public static CastState LastCast { get; private set; }
        public static CastEnd LastEnd { get; private set; }
        /// <summary>Progress 0-1 the cast reached when it ended (1 for a completed cast).</summary>
        public static float LastEndProgress { get; private set; }
        public static float LastEndAt { get; private set; } = -100f;

        public static bool Busy => _cast != null;

        /// <summary>
        /// Where your character faces during a cast (the CastFacing option): Free = cast
        /// wherever you walk, Camera = as when drawing a bow, Target = held on your selected
        /// target (also one behind you).
        /// </summary>
        public enum CastFacingMode { Camera, Target, Free }

        /// <summary>True when this cast may keep walking: the ability allows it, or it is not
        /// a channel and the option is on.</summary>
        public static bool MovesWhileCasting(CastState c) =>
            c.Ability.CastWhileMoving || !c.Channel && (_castWhileMoving?.Value ?? true);

        /// <summary>Cast time (or channel duration) after Haste: divided by 1 + Haste/100.</summary>
        public static float HastedLength(float seconds)
        {
            float haste = Player.m_localPlayer != null ? StatCalculator.Haste(StatCalculator.Get(Player.m_localPlayer)) : 0f;
            // Negative Haste is ignored, so this never lengthens a cast. For example, a 2s cast at
            // Haste 25 takes 1.6s.
            return seconds / (1f + Mathf.Max(0f, haste) / 100f);
        }

        /// <summary>Binds the casting options: walking while casting, its speed, and facing.</summary>
        public static void Bind(ConfigFile config)
        {
            _castWhileMoving = ServerConfig.Bind(config, "Combat", "CastWhileMoving", true,
                "Spells with a cast time can be cast while walking (slowed, like drawing a bow); off: moving cancels the cast");
            _castMoveSpeed = ServerConfig.Bind(config, "Combat", "CastMoveSpeed", 0.5f,
                "Walking speed while casting, 0.1 to 1 (1 = full speed)");
            _castFacing = config.Bind("Combat", "CastFacing", CastFacingMode.Target,
                "Where your character faces while a spell casts: Target (turned to the spell's target, also one behind you; walking away backpedals), Camera (as when drawing a bow; a target behind you is refused), Free (turns to where you walk)");
        }
        public static CastFacingMode CastFacing
        {
            get => _castFacing?.Value ?? CastFacingMode.Target;
            // Before Bind the setter does nothing and the getter returns Target.
            set { if (_castFacing != null) _castFacing.Value = value; }
        }
        /// <summary>
        /// Out-of-range settings are clamped to 0.1 to 1. Before Bind, the speed is 0.5.
        /// </summary>
        public static float CastMoveSpeed => _castMoveSpeed == null ? 0.5f : Mathf.Clamp(_castMoveSpeed.Value, 0.1f, 1f);

        private static ConfigEntry<bool> _castWhileMoving;
        private static ConfigEntry<float> _castMoveSpeed;
        private static ConfigEntry<CastFacingMode> _castFacing;
        private static readonly System.Reflection.MethodInfo StopEmote =
            HarmonyLib.AccessTools.Method(typeof(Player), "StopEmote");

        private static int _sightMask;

        /// <summary>
        /// Test hook: treat the local player as swimming.
        /// </summary>
        public static bool TestSwimming;

        /// <summary>True while your character is in the air for more than a beat: jumping, falling,
        /// or airborne off a slope or edge.</summary>
        public static bool InAir => TestInAir || _airTime > AirGrace;
        /// <summary>Test hook: forces InAir so the no-spellcast-while-airborne gate is validated
        /// from code; false in play.</summary>
        public static bool TestInAir;
        /// <summary>Grace before airborne counts, so brief gaps in ground contact don't.</summary>
        private const float AirGrace = 0.15f;
        private static float _airTime;

        /// <summary>
        /// Shared gate: spirits can't act, riding dismounts first, then not learned, airborne,
        /// exhaustion, target, range, facing, line of sight, crowd control, required gear,
        /// swimming, charges, GCD and resource. Then the ability runs, or its cast or channel begins.
        /// </summary>
        public static void TryUse(Player player, AbilityDef ability)
        {
            // Pressing the ability already being cast does nothing.
            if (_cast != null && _cast.Ability == ability)
                return;
            if (DeathSystem.IsSpirit(player))
            {
                player.Message(MessageHud.MessageType.Center, "Spirits can't use abilities");
                return;
            }
            // Using an ability dismounts first.
            if (Mounts.MountClient.Riding)
                Mounts.MountClient.Dismount();

            // The learned rank is capped by LevelSync before use. Rank 0 means not learned.
            int rank = LevelSync.CapRank(player, ability, Spellbook.Rank(player, ability));
            if (rank <= 0)
            {
                player.Message(MessageHud.MessageType.Center, "You haven't learned " + ability.Name + ". Visit your class trainer.");
                return;
            }
            // No spellcasting at all while airborne (jumping, falling, off a slope or edge).
            if (IsSpell(ability) && InAir)
            {
                player.Message(MessageHud.MessageType.Center, "You can't cast while in the air");
                return;
            }

            bool spell = IsSpell(ability);
            // Exhaustion gates casting only; other abilities keep working at zero stamina.
            if (spell && Combat.TooTiredToCast(player))
            {
                Combat.RefuseCast(player, "Too tired to cast.");
                return;
            }

            // Ranged spells want an enemy, unless the ability takes allies.
            if (NeedsEnemy(ability) && TargetTracker.Enemy(player) == null)
            {
                Combat.RefuseCast(player, "You have no target.");
                return;
            }
            if (OutOfRange(player, ability))
            {
                player.Message(MessageHud.MessageType.Center, "Out of range");
                return;
            }
            // A ranged spell at a target behind the caster is refused, unless facing mode
            // Target can turn the caster to it.
            if (spell && ability.Range > 0f && Combat.TargetBehind(player, ability.RangeOnAllies))
            {
                // This holds the friend target for ally abilities, otherwise the selected target,
                // matching OutOfRange and OutOfSight.
                Character ally = ability.RangeOnAllies ? TargetTracker.Friend(player) : TargetTracker.Selected;
                // In Target mode, the caster is turned to face the target. The use is refused only
                // if that turn fails.
                if (CastFacing != CastFacingMode.Target || !CastPatches.TurnTo(player, ally))
                {
                    Combat.RefuseCast(player, "You must face your target.");
                    return;
                }
            }
            if (OutOfSight(player, ability))
            {
                player.Message(MessageHud.MessageType.Center, "Target not in line of sight");
                return;
            }

            // Crowd control blocks everything when disabled, else mana users and spells.
            string cc = CrowdControl.Blocks(player);
            // Mana classes are blocked from every ability, other classes only from spells and
            // cast-time abilities.
            bool manaGated = ClassRegistry.Of(player)?.Resource == ResourceType.Mana || ability.Spell || ability.HasCast;
            if (cc != null && (CrowdControl.Disabled(player) || manaGated))
            {
                Combat.RefuseCast(player, cc);
                return;
            }

            // Required gear: an immediate readable reason.
            string missing = MissingGear(player, ability);
            if (missing != null)
            {
                player.Message(MessageHud.MessageType.Center, missing);
                return;
            }

            if (ability.NotWhileSwimming && Swimming(player))
            {
                player.Message(MessageHud.MessageType.Center, ability.Name + " can't be used while swimming.");
                return;
            }

            // Charges are checked before the GCD, so an empty ability reports its wait, rounded to
            // whole seconds.
            ChargeState s = Refresh(ability);
            if (s.Charges <= 0)
            {
                player.Message(MessageHud.MessageType.Center, string.Format("{0} ready in {1:0}s", ability.Name, Mathf.Max(0f, s.NextChargeAt - Time.time)));
                return;
            }
            // The GCD refusal gives no message, unlike the other gates.
            if (OnGlobalCooldown(ability) && GlobalCooldownRemaining > 0) return;

            float cost = EffectiveCost(player, ability);
            if (cost > 0 && !ClassResource.Has(cost))
            {
                player.Message(MessageHud.MessageType.Center, "Not enough " + ClassResource.Name(ClassResource.Type));
                return;
            }

            // Casts and channels: a channel runs its opening effect and spends now, then
            // ticks; a cast begins now and spends on completion.
            if (ability.HasCast || ability.IsChannel)
            {
                if (ability.CanCast != null && !ability.CanCast(player)) return;
                if (player.InAttack() || player.InDodge())
                {
                    player.Message(MessageHud.MessageType.Center, "You can't do that right now");
                    return;
                }
                // The channel's opening effect runs before the old cast is ended and before
                // anything is spent. If it fails, nothing is spent and any running cast continues.
                if (ability.IsChannel && !Run(ability, player, rank)) return;
                if (ability.IsChannel)
                {
                    if (_cast != null) End(CastEnd.Interrupted);
                    Spend(player, ability, s, cost);
                }
                else if (_cast != null) End(CastEnd.Interrupted);
                // For casts and channels the GCD starts when the cast begins, not when it
                // completes.
                if (OnGlobalCooldown(ability))
                {
                    _gcdLength = GlobalCooldownLength(ability);
                    _gcdUntil = Time.time + _gcdLength;
                }
                // Non-utility abilities stop wand firing.
                if (!ability.Utility) Wands.Stop(player, "spell");
                Begin(player, ability, rank);
                return;
            }

            // Instant abilities: a failed run spends nothing.
            if (!Run(ability, player, rank)) return;
            if (!ability.Utility) Wands.Stop(player, "spell");
            if (_cast != null) End(CastEnd.Interrupted);
            Spend(player, ability, s, cost);
            if (OnGlobalCooldown(ability))
            {
                _gcdLength = GlobalCooldownLength(ability);
                _gcdUntil = Time.time + _gcdLength;
            }
        }

        /// <summary>
        /// Begins a utility item's cast: pressing it again cancels it, it is refused while
        /// dead, attacking or dodging, and it replaces any other cast.
        /// </summary>
        public static bool BeginUtility(Player player, AbilityDef ability)
        {
            if (player == null || ability == null) return false;
            // Pressing the same utility again cancels its cast.
            if (_cast != null && _cast.Ability.Utility && _cast.Ability.Name == ability.Name)
            {
                End(CastEnd.Cancelled);
                return false;
            }
            if (player.IsDead() || DeathSystem.IsSpirit(player)) return false;
            if (ability.CanCast != null && !ability.CanCast(player)) return false;
            if (player.InAttack() || player.InDodge())
            {
                player.Message(MessageHud.MessageType.Center, "You can't do that right now");
                return false;
            }
            if (_cast != null) End(CastEnd.Interrupted);
            // Utilities always run at rank 1.
            Begin(player, ability, 1);
            return true;
        }

        /// <summary>
        /// Completion bookkeeping shared by instant casts, channels and completed casts.
        /// </summary>
        private static void Spend(Player player, AbilityDef ability, ChargeState s, float cost)
        {
            if (cost > 0) ClassResource.Spend(cost);
            if (ability.ResourceGain > 0) ClassResource.Gain(ability.ResourceGain);
            // Both callers check Charges > 0 first, so this does not go below zero.
            s.Charges--;
            // A recharge is only scheduled when none is pending. Spending a second charge does not
            // restart a timer that is already running.
            if (s.NextChargeAt <= 0) s.NextChargeAt = Time.time + EffectiveCooldown(ability);
            LegendaryEffects.OnAbilityUsed(player, ability);
            ItemEffects.OnAbilityUsed(player, ability);
            Playtest.GuidedPlaytest.OnAbilityUsed(ability, _cast);
        }

        /// <summary>
        /// Each hit pushes a cast's end back by 25% of its length, up to 50% in total.
        /// Channels are not pushed back.
        /// </summary>
        public const float PushbackPerHit = 0.25f, PushbackMax = 0.5f;

        /// <summary>
        /// After a hit, movement for this long is the hit's displacement rather than the
        /// caster choosing to move.
        /// </summary>
        public const float HitShoveGrace = 1f;
        internal static void OnHitTaken(Player p)
        {
            CastState c = _cast;
            if (c == null || c.Player != p) return;
            // HitAt is recorded before the channel and steady-casting exits, so every cast gets
            // the shove grace, even one that takes no pushback.
            c.HitAt = Time.time;
            if (c.Channel) return;
            if (Combat.SteadyCasting) { Playtest.GuidedPlaytest.OnCastHit(true, false); return; }
            float len = c.Length;
            // Length is unchanged by pushback because Start and End move together, so the cap is
            // always measured against the original cast time. For a 2s cast, the first hit adds
            // 0.5s and the second adds 0.5s. A third hit gets min(0.5, 1.0 - 1.0) = 0 and returns.
            float add = Mathf.Min(PushbackPerHit * len, PushbackMax * len - c.Pushed);
            if (add <= 0f) return;   // at the 50% cap: further hits don't stack
            // Start moves with End, so Progress drops back and the bar visibly loses the pushed
            // time.
            c.Start += add; c.End += add; c.Pushed += add;
            Playtest.GuidedPlaytest.OnCastHit(false, true);
        }

        /// <summary>True while a channel ability's ticks are being played (so its effect can
        /// report work done rather than fail).</summary>
        public static bool ChannelTicking { get; private set; }
        public static AbilityDef Executing { get; private set; }
        public static int ExecutingRank { get; private set; }
        private static bool Run(AbilityDef ability, Player p, int rank)
        {
            // Re-entrant: a spell can cast a spell, and the outer cast must not lose its
            // FX context.
            AbilityDef prev = Executing;
            int prevRank = ExecutingRank;
            string fxPrev = SpellFx.Context;
            Executing = ability;
            ExecutingRank = rank;
            SpellFx.Context = ability.Name;
            bool ok = false;
            // ok is assigned inside the return so the finally block sees the result. If Execute
            // throws, ok stays false and Released is skipped.
            try { return ok = ability.Execute(p, rank); }
            finally
            {
                Executing = prev;
                ExecutingRank = prevRank;
                SpellFx.Context = fxPrev;
                // This runs after Executing and the FX context are restored, so the release is
                // attributed outside the ability's own context.
                if (ok && !ability.Utility) SpellFx.Released(p, ability);   // the cast's effect goes off now
            }
        }

        private static bool RunTick(AbilityDef ability, Player p, int rank)
        {
            AbilityDef prev = Executing;
            int prevRank = ExecutingRank;
            Executing = ability;
            ExecutingRank = rank;
            ChannelTicking = true;
            try { return ability.ChannelTick(p, rank); }
            finally { Executing = prev; ExecutingRank = prevRank; ChannelTicking = false; }
        }

        private static void Begin(Player player, AbilityDef ability, int rank)
        {
            CastState cast = new CastState
            {
                Ability = ability,
                Player = player,
                Rank = rank,
                Channel = ability.IsChannel,
                Start = Time.time,
                StartPos = player.transform.position
            };
            if (cast.Channel)
            {
                cast.TicksLeft = ability.ChannelTicks;
                // Haste shortens the whole channel and the ticks share it evenly. For example, 3s
                // at Haste 50 is 2s, so 6 ticks are 0.333s apart.
                cast.Interval = HastedLength(ability.ChannelTime) / cast.TicksLeft;
                cast.End = cast.Start + cast.Interval * cast.TicksLeft;
                // The first tick comes one interval in, because the opening effect already ran in
                // TryUse.
                cast.NextTick = cast.Start + cast.Interval;
            }
            else
            {
                cast.End = cast.Start + HastedLength(ability.CastTime);
            }
            _cast = cast;

            // The caster strikes the spell's pose while it runs.
            if (!string.IsNullOrEmpty(ability.CastEmote))
            {
                player.StartEmote(ability.CastEmote, false);
                cast.Emoting = true;
            }
            // Cast visuals and sounds.
            SpellFx.CastBegin(player, ability, cast.End - cast.Start);
        }

        /// <summary>Interrupts the running cast, if any.</summary>
        public static void Interrupt()
        {
            if (_cast != null) End(CastEnd.Interrupted);
        }

        /// <summary>Ends the running cast: stops its pose and effects and records how it ended.</summary>
        private static void End(CastEnd how)
        {
            CastState c = _cast;
            if (c == null) return;
            _cast = null;
            // StopEmote is private and found by reflection. The call is skipped if the method was
            // not found.
            if (c.Emoting && c.Player != null) StopEmote?.Invoke(c.Player, null);
            SpellFx.CastEnd(c.Player, c.Ability, how == CastEnd.Completed);
            LastCast = c;
            LastEnd = how;
            LastEndAt = Time.time;
            // A completed cast always records progress 1, even if the timer overshot.
            LastEndProgress = how == CastEnd.Completed ? 1f : c.Progress;
            // The reason is passed only if it was set this frame, so an interrupt from another
            // path (an attack, a new ability) is not given a stale reason.
            Playtest.GuidedPlaytest.OnCastEnded(c, how, _reasonFrame == Time.frameCount ? LastInterruptReason : null);
        }

        /// <summary>A swung weapon breaks concentration.</summary>
        internal static void OnAttackStarted(Player p)
        {
            if (_cast != null && _cast.Player == p) End(CastEnd.Interrupted);
            SpellFx.Anims.OnGameAttack(p);
        }

        private static int _escFrame = -1;

        /// <summary>
        /// Esc cancels a running cast; true when Esc was used for that this frame, so the
        /// press doesn't also open or close a window.
        /// </summary>
        internal static bool EscUsedThisFrame()
        {
            // If Tick already cancelled the cast this frame, _escFrame still matches and this
            // returns true without ending anything.
            if (_cast != null && ZInput.GetKeyDown(UnityEngine.KeyCode.Escape, false) && !ConfirmDialog.IsOpen)
            { _escFrame = Time.frameCount; End(CastEnd.Cancelled); }
            return _escFrame == Time.frameCount;
        }

        /// <summary>
        /// True when the next key press should reach the abilities: not while typing in
        /// chat, capturing from the options field, in the console, or behind any window.
        /// </summary>
        public static bool CanTakeInput()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (SettingsPanel.Capturing) return false;
            if (Console.IsVisible()) return false;
            return !UiOpen();
        }

        /// <summary>The cast interrupts when its character moves beyond the tolerance.
        /// Small knockbacks don't count.</summary>
        public const float MoveTolerance = 0.35f;

        /// <summary>
        /// Why the running cast must stop right now, or null: death, dodge, stagger, an open
        /// window, moving, or being in the air. Movable casts add the distance walked.
        /// </summary>
        private static string InterruptReason(CastState c, Player p)
        {
            if (p.IsDead() || DeathSystem.IsSpirit(p)) return "dead";
            if (p.InDodge()) return "dodged";
            if (p.IsStaggering()) return "staggered";
            string window = OpenWindow();
            if (window != null) return "window open: " + window;
            // Right after a hit, displacement is the hit's, not the caster's.
            if (Time.time - c.HitAt < HitShoveGrace) { c.StartPos = p.transform.position; c.Airborne = 0f; return null; }
            // Only horizontal movement counts. Vertical movement is handled by the airborne check.
            Vector3 moved = p.transform.position - c.StartPos; moved.y = 0f;
            bool movable = MovesWhileCasting(c);
            if (!movable && moved.magnitude > MoveTolerance) return "moved";
            if (movable)
            {
                // The start point is rebased every frame, so Walked sums per-frame distances
                // rather than net displacement.
                c.Walked += moved.magnitude;
                c.StartPos = p.transform.position;
            }
            // "Airborne" = not standing on ground or in the water, for longer than AirGrace.
            c.Airborne = p.IsOnGround() || p.IsSwimming() ? 0f : c.Airborne + Time.deltaTime;
            return c.Airborne > AirGrace ? "in the air" : null;
        }

        /// <summary>Per-frame driver.</summary>
        public static void Tick()
        {
            Player player = Player.m_localPlayer;
            // The air timer runs every frame, even with no cast, so InAir is current when TryUse
            // checks it. Being attached (e.g. seated) counts as grounded.
            if (player != null) _airTime = player.IsOnGround() || Swimming(player) || player.IsAttached() ? 0f : _airTime + Time.deltaTime;
            CastState c = _cast;
            if (c == null) return;
            Player p = c.Player;
            // A cast not owned by the local player is dropped without End(), so LastCast and
            // LastEnd keep their earlier values.
            if (p == null || p != Player.m_localPlayer) { _cast = null; return; }

            // Esc cancels before the window-opens interrupt is checked.
            if (ZInput.GetKeyDown(KeyCode.Escape, false) && !ConfirmDialog.IsOpen)
            { _escFrame = Time.frameCount; End(CastEnd.Cancelled); return; }

            if (Interrupted(c, p))
            {
                End(CastEnd.Interrupted);
                return;
            }

            if (c.Channel)
            {
                // Several ticks can fire in one long frame. The _cast == c check stops the loop if
                // a tick ended or replaced the cast.
                while (_cast == c && c.TicksLeft > 0 && Time.time >= c.NextTick)
                {
                    c.TicksLeft--;
                    c.NextTick += c.Interval;
                    bool ok;
                    // RunTick does not set the FX context itself, so it is set and restored here
                    // around each tick.
                    string fxPrev = SpellFx.Context;
                    SpellFx.Context = c.Ability.Name;
                    try { ok = RunTick(c.Ability, p, c.Rank); }
                    catch (Exception e) { Plugin.Log.LogWarning($"{c.Ability.Name} tick: {e}"); ok = false; }
                    finally { SpellFx.Context = fxPrev; }
                    // A failing tick ends the channel early as Interrupted, but counts as
                    // Completed if it was the last tick.
                    if (!ok) { End(c.TicksLeft > 0 ? CastEnd.Interrupted : CastEnd.Completed); return; }
                }
                if (_cast == c && c.TicksLeft <= 0) End(CastEnd.Completed);
                return;
            }
            if (Time.time < c.End) return;
            Complete(c, p);
        }

        /// <summary>
        /// Why the last cast was interrupted (see InterruptReason), or null. Survives End().
        /// </summary>
        public static string LastInterruptReason { get; private set; }
        private static int _reasonFrame = -1;

        /// <summary>Also records which condition interrupted, and in which frame.</summary>
        private static bool Interrupted(CastState c, Player p)
        {
            // This is overwritten every frame, with null when nothing interrupts.
            LastInterruptReason = InterruptReason(c, p);
            if (LastInterruptReason != null) _reasonFrame = Time.frameCount;
            return LastInterruptReason != null;
        }

        /// <summary>
        /// A finished cast: a utility item just runs. Otherwise charges, range, line of sight
        /// and resource are checked again, then the ability runs; the charge and resource are
        /// spent only when it succeeds.
        /// </summary>
        private static void Complete(CastState c, Player p)
        {
            AbilityDef ability = c.Ability;
            // Utility items skip the charge and resource checks and spend nothing.
            if (ability.Utility)
            {
                // _cast is cleared while the effect runs, so anything the effect starts does not
                // see this cast as running. It is then put back so End() can record it.
                _cast = null;
                bool ok;
                try { ok = Run(ability, p, c.Rank); }
                catch (Exception e) { Plugin.Log.LogWarning($"{ability.Name}: {e}"); ok = false; }
                _cast = c;
                End(ok ? CastEnd.Completed : CastEnd.Failed);
                return;
            }
            ChargeState s = Refresh(ability);
            float cost = EffectiveCost(p, ability);
            // Charges, range, sight and resource are checked again because a cast spends nothing
            // until it completes, and any of them may have changed during the cast.
            if (s.Charges <= 0) { End(CastEnd.Failed); return; }
            if (OutOfRange(p, ability))
            {
                p.Message(MessageHud.MessageType.Center, "Out of range");
                End(CastEnd.Failed);
                return;
            }
            if (OutOfSight(p, ability))
            {
                p.Message(MessageHud.MessageType.Center, "Target not in line of sight");
                End(CastEnd.Failed);
                return;
            }
            if (cost > 0 && !ClassResource.Has(cost))
            {
                p.Message(MessageHud.MessageType.Center, "Not enough " + ClassResource.Name(ClassResource.Type));
                End(CastEnd.Failed);
                return;
            }
            // This uses the same null-and-restore pattern as the utility branch, so End() records
            // this CastState.
            _cast = null;
            bool ran;
            try { ran = Run(ability, p, c.Rank); }
            catch (Exception e) { Plugin.Log.LogWarning($"{ability.Name}: {e}"); ran = false; }
            _cast = c;
            if (!ran) { End(CastEnd.Failed); return; }
            Spend(p, ability, s, cost);
            End(CastEnd.Completed);
        }

        /// <summary>Max charges: 1 + mastery tree upgrades, plus Haste breakpoints reached for
        /// abilities that gain charges from Haste.</summary>
        public static int MaxCharges(AbilityDef ability)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return 1;
            // Mastery upgrades are summed as floats and rounded to a whole number of charges.
            int upgrades = Mathf.RoundToInt(MasteryTrees.Sum(p, Fx.MaxCharges, ability.Name));
            return 1 + upgrades + (ability.HasteCharges ? StatCalculator.HasteBreakpointsReached(StatCalculator.Get(p)) : 0);
        }

        /// <summary>
        /// The cooldown after mastery reduction (at least 1s), Haste (-1% per point) and the
        /// spec mastery multiplier.
        /// </summary>
        public static float EffectiveCooldown(AbilityDef ability)
        {
            float haste = Player.m_localPlayer != null ? StatCalculator.Haste(StatCalculator.Get(Player.m_localPlayer)) : 0f;
            float baseCd = ability.Cooldown - (Player.m_localPlayer != null ? MasteryTrees.CooldownReduction(Player.m_localPlayer, ability.Name) : 0f);
            if (ability.Cooldown <= 0f) return 0f;
            // Unlike the GCD, Haste here subtracts 1% per point. For example, cd 30, mastery
            // reduction 5, Haste 20 and multiplier 1 give 25 × 0.8 = 20s. An ability with no
            // cooldown returns 0 before the 1s floor applies.
            return Mathf.Max(1f, baseCd) * (1f - haste / 100f) * (Player.m_localPlayer != null ? SpecMastery.CooldownMultiplier(Player.m_localPlayer, ability.Name) : 1f);
        }

        private static ChargeState Refresh(AbilityDef ability)
        {
            if (!States.TryGetValue(ability.Name, out ChargeState s)) States[ability.Name] = s = new ChargeState();
            int max = MaxCharges(ability);
            // Charges of -1 marks a new state, which starts full. A count above a lowered maximum
            // is cut down to it.
            if (s.Charges < 0) s.Charges = max;
            if (s.Charges > max) s.Charges = max;
            // This catches up every recharge due since the last refresh. Each next one is timed
            // from the previous due time, not from now. For example, with cd 10, max 3, charges 1,
            // NextChargeAt 100 and now 115, there is one charge at 100 and one at 110, giving 3
            // charges with nothing pending.
            while (s.Charges < max && s.NextChargeAt > 0 && Time.time >= s.NextChargeAt)
            {
                s.Charges++;
                // NextChargeAt of 0 means no recharge is pending.
                s.NextChargeAt = s.Charges < max ? s.NextChargeAt + EffectiveCooldown(ability) : 0f;
            }
            // A slot with charges missing but none scheduled starts its rhythm now.
            if (s.Charges < max && s.NextChargeAt <= 0f) s.NextChargeAt = Time.time + EffectiveCooldown(ability);
            return s;
        }

        /// <summary>Current charges for the button UI (refreshed).</summary>
        public static int Charges(AbilityDef ability) => Refresh(ability).Charges;
        public static float CooldownRemaining(AbilityDef ability)
        {
            ChargeState s = Refresh(ability);
            return s.Charges > 0 ? 0f : Mathf.Max(0f, s.NextChargeAt - Time.time);
        }

        /// <summary>Test support: advance time by stepping cooldown timestamps back.</summary>
        public static void Elapse(float seconds)
        {
            if (seconds <= 0f) return;
            // Moving timestamps back simulates time passing. A NextChargeAt of 0 stays 0, so
            // states with nothing pending keep that marker.
            foreach (ChargeState s in States.Values) if (s.NextChargeAt > 0f) s.NextChargeAt -= seconds;
            if (_gcdUntil > 0f) _gcdUntil -= seconds;
        }
        /// <summary>
        /// Charges 0, not -1, so Refresh does not treat this as a new state and refill it.
        /// </summary>
        public static void TestSetCooldown(string abilityName, float seconds) => States[abilityName] = new ChargeState { Charges = 0, NextChargeAt = Time.time + seconds };
        /// <summary>Test snapshot of abilities still on cooldown: name to remaining seconds.</summary>
        public static Dictionary<string, float> TestCooldowns() => States.Where(kv => kv.Value.NextChargeAt > Time.time)
            .ToDictionary(kv => kv.Key, kv => Mathf.Round(kv.Value.NextChargeAt - Time.time));
        public static void ResetCooldowns()
        {
            States.Clear();
            _gcdUntil = 0f;
        }

        /// <summary>
        /// Reduce one ability's next recharge in place (no cast, no resource).
        /// </summary>
        public static void ReduceCooldown(string abilityName, float seconds)
        {
            // Only a pending recharge is shortened. Unknown abilities and states with nothing
            // pending are left alone.
            if (States.TryGetValue(abilityName, out ChargeState s) && s.NextChargeAt > 0)
                s.NextChargeAt -= seconds;
        }

        /// <summary>Clears an ability's charge state, so it is ready with full charges.</summary>
        public static void ResetCooldown(string abilityName) => States.Remove(abilityName);

        /// <summary>Resource cost after mastery discounts and ascendance.</summary>
        public static float EffectiveCost(Player p, AbilityDef ability)
        {
            // Dash is free while hunter's focus runs with 2+ Stalker pieces worn.
            if (ability.Name == "Dash" && Buffs.IsActive("huntersfocus") && Specials.SetCount(p, "stalker") >= 2)
                return 0f;
            // The cost is floored at 0 before ascendance halves it. For example, cost 30 with
            // reduction 10 under ascendance is 10.
            float cost = Mathf.Max(0f, ability.ResourceCost - MasteryTrees.CostReduction(p, ability.Name));
            return Buffs.IsActive("ascendance") ? cost * 0.5f : cost;
        }

        /// <summary>True when the player is swimming (or a test says so).</summary>
        private static bool Swimming(Player p) => TestSwimming || p.IsSwimming();

        /// <summary>Is this ability a spell: flagged as one, or any non-utility ability of a
        /// mana class.</summary>
        public static bool IsSpell(AbilityDef ability) =>
            ability != null && !ability.Utility && (ability.Spell || ClassResource.Type == ResourceType.Mana);

        /// <summary>Ranged spells on enemies must have an enemy selected.</summary>
        public static bool NeedsEnemy(AbilityDef ability) =>
            ability != null && !ability.RangeOnAllies && ability.Range > 6f && IsSpell(ability);

        /// <summary>The missing-gear message when the ability's required gear isn't equipped,
        /// else null.</summary>
        public static string MissingGear(Player p, AbilityDef ability)
        {
            if (ability.Needs == AbilityDef.Gear.None || p == null) return null;
            if (ability.Needs == AbilityDef.Gear.DualWeapon) return DualWield.Active(p) ? null : "You need two weapons of one type";
            if (ability.Needs == AbilityDef.Gear.Shield)
                return p.GetInventory().GetAllItems().Exists(i => i.m_equipped && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && !CasterOffhands.Is(i)) ? null : "You need a shield";
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            Skills.SkillType? skill = weapon?.m_shared.m_skillType;
            bool bow = skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows;
            if (ability.Needs == AbilityDef.Gear.Ranged) return bow ? null : "You need a bow or crossbow";
            // Bare fists don't count as a melee weapon.
            bool unarmed = skill == Skills.SkillType.Unarmed && (weapon.m_dropPrefab == null || weapon.m_dropPrefab.name == "PlayerUnarmed" || !weapon.m_equipped);
            // No weapon, a bow, bare fists, or a caster weapon skill all fail the melee check.
            return skill == null || bow || unarmed || QuarterstaffSkill.IsCasterWeaponSkill(skill.Value) ? "You need a melee weapon" : null;
        }

        /// <summary>
        /// The cast refuses when the target is behind terrain or buildings (one line from the
        /// caster's eye to the target's center).
        /// </summary>
        public static bool OutOfSight(Player p, AbilityDef ability)
        {
            if (ability == null || ability.Range <= 0f || p == null) return false;
            Character target = ability.RangeOnAllies ? TargetTracker.Friend(p) : TargetTracker.Selected;
            if (target == null || target == p || target.IsDead()) return false;
            if (!ability.RangeOnAllies && !Combat.Hostile(p, target)) return false;
            // The mask is built on first use and cached. 0 means it has not been built yet.
            if (_sightMask == 0)
                _sightMask = LayerMask.GetMask("Default", "Default_small", "static_solid", "terrain", "piece");
            Vector3 eye = p.GetEyePoint();
            Vector3 tgt = target.GetCenterPoint();
            // A hit on any creature's collider (the target or another creature) does not block
            // sight. Only world geometry on these layers does.
            return Physics.Linecast(eye, tgt, out RaycastHit hit, _sightMask, QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<Character>() == null;
        }

        /// <summary>True when a targeted ability's target is further than its range plus the
        /// target's radius. No valid target, or a non-hostile target for an enemy ability:
        /// not out of range.
        /// </summary>
        public static bool OutOfRange(Player p, AbilityDef ability)
        {
            if (ability == null || ability.Range <= 0f || p == null) return false;
            Character target = ability.RangeOnAllies ? TargetTracker.Friend(p) : TargetTracker.Selected;
            // With no valid target this gate passes, and the target requirement is left to
            // NeedsEnemy.
            if (target == null || target == p || target.IsDead()) return false;
            if (!ability.RangeOnAllies && !Combat.Hostile(p, target)) return false;
            // The target's radius extends the range, so large creatures can be reached from their
            // edge. For example, range 30 and radius 2 allow 32m centre to centre.
            return Vector3.Distance(target.transform.position, p.transform.position) > ability.Range + target.GetRadius();
        }

        /// <summary>A UI window is open over the game (panels, trainers, store, inventory,
        /// minimap, text input): those clicks belong to the UI.</summary>
        public static bool UiOpen()
        {
            return OpenWindow() != null;
        }

        /// <summary>
        /// What's open over the game right now, or null.
        /// </summary>
        public static string OpenWindow()
        {
            if (TextInput.IsVisible()) return "TextInput";
            // The pause/start menu, never Menu.InMenu, which also counts the inventory.
            if (Menu.IsVisible()) return "Menu";
            if (InventoryGui.IsVisible()) return "InventoryGui";
            if (Minimap.IsOpen()) return "Minimap";
            if (StoreGui.IsVisible()) return "StoreGui";
            if (SpellbookPanel.IsOpen) return "SpellbookPanel";
            if (ClassTrainerDialog.IsOpen) return "ClassTrainerDialog";
            if (PartyPanel.IsOpen) return "PartyPanel";
            if (GuildPanel.IsOpen) return "GuildPanel";
            if (InvitePopup.IsOpen) return "InvitePopup";
            if (TradePanel.IsOpen) return "TradePanel";
            if (QuestDialog.IsOpen) return "QuestDialog";
            if (VendorDialog.IsOpen) return "VendorDialog";
            if (LootPanel.IsFocused) return "LootPanel";
            if (CharacterMenu.IsOpen) return "CharacterMenu";
            if (MasteryPanel.IsOpen) return "MasteryPanel";
            if (TrainerDialog.IsOpen) return "TrainerDialog";
            if (FlightDialog.IsOpen) return "FlightDialog";
            if (RidingTrainerDialog.IsOpen) return "RidingTrainerDialog";
            if (HarbourMasterDialog.IsOpen) return "HarbourMasterDialog";
            if (ShipUpgradeDialog.IsOpen) return "ShipUpgradeDialog";
            if (MemberMenu.IsOpen) return "MemberMenu";
            // Travelling counts as open, so abilities are refused while it lasts.
            if (Travel.Riding) return "Travel:" + Travel.Kind;
            return null;
        }
    }
}
