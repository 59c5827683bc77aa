/*
 * Lets the local player hold two one-handed weapons of the same skill type, one in each hand, when
 * class, spec and a learned passive allow it. Equipping goes through a Humanoid.EquipItem prefix
 * that steers a second matching weapon into the left hand. Attack.Start is then rewritten to
 * borrow a dual-weapon template's animation and to hand alternate plain swings to the left weapon.
 * DoMeleeAttack raises OffhandSwing for the length of each hit, and animator speed, blocker, body
 * armor, animation state and tooltips change only while Active holds. Tick runs at most twice a
 * second: it drops pairs the class no longer allows, prunes weapon sets and, for a short window
 * after a player appears, rebuilds the active set's pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.InventoryExt;
using ValheimMMO.Stats;

namespace ValheimMMO.Classes
{
    // Dual wielding — warriors (and Wayfarer rangers, knives only) hold two
    // one-handed weapons of one type. Plain swings alternate between the hands,
    // off-hand hits deal a share of the damage, only a share of the off-hand
    // weapon's stats counts, and armor drops while both hands are armed.
    [HarmonyPatch]
    public static class DualWield
    {
        /// <summary>
        /// Filled by Bind; the properties below fall back to the same defaults while these are
        /// still null, so reads before Bind are harmless.
        /// </summary>
        public static ConfigEntry<bool> Enabled, AnimationsCfg;
        public static ConfigEntry<float> OffhandDamageCfg, OffhandStatsCfg, SwingSpeedCfg, StaminaCfg, ArmorCfg;
        /// <summary>
        /// Compared against SpecMastery.Spec in ClassBlocked: a ranger needs exactly this spec to
        /// pair knives.
        /// </summary>
        public const string RangerSpec = "Wayfarer";
        public const string WarriorSpec = "Berserker";
        /// <summary>
        /// The passive is looked up by this name in Spellbook.HasPassive, and the same name appears
        /// in the "train it" message.
        /// </summary>
        public const string PassiveName = "Dual Wield";
        /// <summary>
        /// Used both for the trainer level shown to the player and as the input to PassiveCost.
        /// </summary>
        public const int PassiveLevel = 10;

        /// <summary>
        /// Registers every option under the "Combat" section through ServerConfig.Bind; the default
        /// values passed here match the fallbacks in the properties below.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Combat", "DualWield", true,
                "Warriors (and Rangers in the Wayfarer spec, knives only) may hold two one-handed weapons of the same type");
            OffhandDamageCfg = ServerConfig.Bind(config, "Combat", "DualWieldOffhandDamage", 0.5f,
                "Damage of an off-hand swing as a share of the off-hand weapon's hit (mastery adds to it)");
            OffhandStatsCfg = ServerConfig.Bind(config, "Combat", "DualWieldOffhandStats", 0.3f,
                "Share of the off-hand weapon's rolled stats that counts (one-hander 1.0 + off hand 0.3 = a two-hander's 1.3)");
            SwingSpeedCfg = ServerConfig.Bind(config, "Combat", "DualWieldSwingSpeed", 1.2f,
                "Animation speed of dual-wield swings (1 = the animation's own speed; mastery adds to it)");
            StaminaCfg = ServerConfig.Bind(config, "Combat", "DualWieldStamina", 0.85f,
                "Stamina of each dual-wield swing as a share of that weapon's own swing cost (faster swings cost about the same per second)");
            ArmorCfg = ServerConfig.Bind(config, "Combat", "DualWieldArmor", 0.9f,
                "Armor multiplier while wielding two weapons");
            AnimationsCfg = ServerConfig.Bind(config, "Combat", "DualWieldAnimations", true,
                "Use Valheim's dual-weapon animations (Skoll and Hati, Berserkir axes) for dual-wield swings; off: the main weapon's own swing chain, alternating the damage only");
        }

        /// <summary>
        /// An unbound entry counts as enabled, as does a bound entry set to true.
        /// </summary>
        public static bool On => Enabled == null || Enabled.Value;
        public static float BaseOffhandDamage => OffhandDamageCfg?.Value ?? 0.5f;
        /// <summary>
        /// Clamped to 0..1, so a configured 1.5 reads as 1 and a negative share reads as 0.
        /// </summary>
        public static float OffhandStatShare => Mathf.Clamp01(OffhandStatsCfg?.Value ?? 0.3f);
        /// <summary>
        /// Clamped to 0.5..2 before mastery is added; a configured 3 becomes 2.
        /// </summary>
        public static float BaseSwingSpeed => Mathf.Clamp(SwingSpeedCfg?.Value ?? 1.2f, 0.5f, 2f);
        public static float StaminaFactor => Mathf.Clamp(StaminaCfg?.Value ?? 0.85f, 0.1f, 2f);
        /// <summary>
        /// Clamped to 0.1..1, so dual wielding can lower armor but never raise it or remove it
        /// entirely.
        /// </summary>
        public static float ArmorFactor => Mathf.Clamp(ArmorCfg?.Value ?? 0.9f, 0.1f, 1f);
        public static bool UseAnimations => AnimationsCfg == null || AnimationsCfg.Value;

        // ---- equipment slots ---------------------------------------------

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightRef = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        /// <summary>
        /// Like RightRef, this reaches a private Humanoid field: the live left-hand slot that
        /// Active, PutLeft and the patches below read and write directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftRef = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        /// <summary>
        /// The hidden slots hold weapons the game has put away. PutLeft and PutRight clear them,
        /// and ShowHandItems turns a hidden matching pair back into a live pair.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRightRef = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeftRef = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
        private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> VisRef = AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZanimRef = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        /// <summary>
        /// The reflected methods are invoked null-conditionally or behind a null check, so a lookup
        /// that finds nothing skips the call instead of throwing.
        /// </summary>
        private static readonly MethodInfo SetupEquipmentM = AccessTools.Method(typeof(Humanoid), "SetupEquipment");
        private static readonly MethodInfo TriggerEquipEffectM = AccessTools.Method(typeof(Humanoid), "TriggerEquipEffect");
        private static readonly MethodInfo SetAnimationStateM = AccessTools.Method(typeof(Humanoid), "SetAnimationState");
        /// <summary>
        /// Read in Attack_Start to learn which chain level the previous swing would continue to.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, int> NextChainRef = AccessTools.FieldRefAccess<Attack, int>("m_nextAttackChainLevel");

        /// <summary>
        /// Null-safe readers for the two live hand slots; a null Humanoid yields null.
        /// </summary>
        public static ItemDrop.ItemData Right(Humanoid h) => h == null ? null : RightRef(h);
        public static ItemDrop.ItemData Left(Humanoid h) => h == null ? null : LeftRef(h);

        /// <summary>
        /// Skill types that IsCandidate accepts; any other one-handed weapon, such as a spear, is
        /// never a candidate.
        /// </summary>
        private static readonly HashSet<Skills.SkillType> PairSkills = new()
        {
            Skills.SkillType.Axes, Skills.SkillType.Swords, Skills.SkillType.Clubs, Skills.SkillType.Knives,
        };

        // A weapon that can be dual wielded: a one-handed axe, sword, club or
        // knife that is neither a caster offhand, a wand nor a slingshot.
        public static bool IsCandidate(ItemDrop.ItemData item) =>
            item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon &&
            PairSkills.Contains(item.m_shared.m_skillType) &&
            !Loot.CasterOffhands.Is(item) && !Loot.Wands.IsWand(item) && !Loot.Slingshot.Is(item);

        /// <summary>
        /// Example: two axes give true, while an axe and a sword give false; a null or
        /// non-candidate item on either side also gives false.
        /// </summary>
        public static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
            IsCandidate(a) && IsCandidate(b) && a.m_shared.m_skillType == b.m_shared.m_skillType;

        /// <summary>
        /// Only called with candidates, so the default arm covers Knives; clubs are shown to the
        /// player as maces.
        /// </summary>
        private static string KindName(Skills.SkillType s) => s switch
        {
            Skills.SkillType.Axes => "axes",
            Skills.SkillType.Swords => "swords",
            Skills.SkillType.Clubs => "maces",
            _ => "knives",
        };

        // Taught by warriors and rangers.
        public static bool Teaches(string classId) => classId is "warrior" or "ranger";

        /// <summary>
        /// Half of Economy.Hour at level 10, truncated to an int.
        /// </summary>
        public static int PassiveCost => (int)(Economy.Hour(PassiveLevel) / 2);

        public static bool Learned(Player p) => Spellbook.HasPassive(p, PassiveName);
        /// <summary>
        /// The Wayfarer note is appended only when the class id is "ranger"; a null class gets the
        /// plain text.
        /// </summary>
        public static string PassiveText(ClassDef cls)
        {
            string spec = cls?.Id == "ranger" ? " Needs the Wayfarer spec." : "";
            return "Hold two one-handed weapons of one type (axes, swords, maces or knives; Rangers: knives). Off-hand hits deal half damage; the Berserker and Wayfarer specs improve it." + spec;
        }

        // The reason dual wielding is refused right now, or null when it works.
        public static string ClassBlocked(Player p, ItemDrop.ItemData off)
        {
            // The order of these checks decides which single reason the player sees: a disabled
            // realm first, then a missing class, then an unfit weapon, then the class's own rules.
            if (!On) return "Dual wielding is turned off on this realm";
            ClassDef cls = ClassRegistry.Of(p);
            if (cls == null) return "Choose a class first";
            if (!IsCandidate(off)) return "Only a one-handed axe, sword, mace or knife fits the off hand";
            // learn is null once the passive is learned, so a warrior who has it gets null,
            // meaning allowed.
            string learn = Learned(p) ? null :
                $"Train {PassiveName} at your class trainer (level {PassiveLevel})";
            switch (cls.Id)
            {
                case "warrior":
                    return learn;
                case "ranger":
                    // Rangers are checked for knives first, then the Wayfarer spec, and only then
                    // for the learned passive.
                    if (off.m_shared.m_skillType != Skills.SkillType.Knives) return "Rangers can only pair two knives";
                    return SpecMastery.Spec(p) == RangerSpec ? learn : "Two knives need the Wayfarer spec";
                default:
                    // Any other class gets its own display name with an "s" appended in the
                    // refusal.
                    return cls.Name + "s can't wield two weapons";
            }
        }

        // Whether the class would ever allow this weapon in the off hand.
        public static bool MayTry(Player p, ItemDrop.ItemData item)
        {
            // Ignores the On switch, the learned passive and the spec; it only answers whether the
            // class could ever hold this weapon in the off hand.
            if (p == null || !IsCandidate(item)) return false;
            string cls = ClassRegistry.Of(p)?.Id;
            return cls == "warrior" || (cls == "ranger" && item.m_shared.m_skillType == Skills.SkillType.Knives);
        }

        // Whether a specific main + off pair is legal to hold together: one class
        // candidate each, same weapon TYPE.
        public static string PairBlocked(Player p, ItemDrop.ItemData main, ItemDrop.ItemData off)
        {
            // Class reasons come first, so a class refusal is reported even when the main hand is
            // empty.
            string blocked = ClassBlocked(p, off);
            if (blocked != null) return blocked;
            if (main == null) return "Put a weapon in the main hand first";
            // Holding the same instance in both hands would not be a pair; Active rejects it the
            // same way.
            if (main == off) return "That weapon is already in your main hand";
            return SameKind(main, off)
                ? null
                : "Two weapons must be of one type: axe and axe, sword and sword, mace and mace or knife and knife";
        }

        /// <summary>
        /// Checks only the hands, not class, spec or learning; Tick is what removes pairs that have
        /// become illegal.
        /// </summary>
        public static bool Active(Humanoid h)
        {
            if (h == null) return false;
            ItemDrop.ItemData right = RightRef(h);
            ItemDrop.ItemData left = LeftRef(h);
            return left != null && right != null && !ReferenceEquals(left, right) && SameKind(right, left);
        }

        /// <summary>
        /// The left item only while the pair is active, otherwise null.
        /// </summary>
        public static ItemDrop.ItemData Offhand(Humanoid h) => Active(h) ? LeftRef(h) : null;
        /// <summary>
        /// Checks only that the item sits in the left slot and is a candidate; callers that need a
        /// real pair also test Active.
        /// </summary>
        public static bool InOffhand(Humanoid h, ItemDrop.ItemData item) =>
            item != null && h != null && ReferenceEquals(LeftRef(h), item) && IsCandidate(item);

        // share of the main hit an off-hand swing deals (0.5 + offhand mastery %)
        public static float OffhandFactor(Player p) =>
            Mathf.Clamp(BaseOffhandDamage + MasteryTrees.Sum(p, Fx.OffhandDamage) / 100f, 0f, 1.5f);

        // animation speed multiplier of a dual-wield swing (mastery adds to it)
        public static float SwingSpeed(Player p) =>
            Mathf.Clamp(BaseSwingSpeed + MasteryTrees.Sum(p, Fx.DualSwingSpeed) / 100f, 0.5f, 2.5f);

        // share of the weapon's stats that counts: OffhandStatShare for the
        // equipped off-hand weapon of an active pair, the full stats otherwise
        public static float StatShare(Player p, ItemDrop.ItemData item) =>
            item != null && item.m_equipped && InOffhand(p, item) && Active(p) ? OffhandStatShare : 1f;

        // swing speed times the mean damage share of both hands
        public static float DpsVsShield(Player p) => SwingSpeed(p) * (1f + OffhandFactor(p)) / 2f;

        // ---- attack flow ---------------------------------------------------

        public static bool OffhandSwing { get; private set; }
        /// <summary>
        /// Alternation for single-level swing chains: flipped on every such swing and reset to the
        /// main hand after a pause longer than 1 s.
        /// </summary>
        private static bool _nextOff;
        /// <summary>
        /// Non-null only inside EquipOffhand's try block; the EquipItem prefix compares it with the
        /// item being equipped to force the left hand.
        /// </summary>
        private static ItemDrop.ItemData _forceOff;
        /// <summary>
        /// Time before which Say stays silent, which spaces center messages at least 1.5 s apart.
        /// </summary>
        private static float _nextMessage;
        /// <summary>
        /// Next time Tick may do work; CheckNow zeroes it to force an immediate pass.
        /// </summary>
        private static float _nextCheck;
        /// <summary>
        /// Player whose restore window is open, compared by reference so a new Player object
        /// restarts the window.
        /// </summary>
        private static Player _restoredFor;
        /// <summary>
        /// End of the restore window; set to 0 once the pair is back, which closes the window
        /// early.
        /// </summary>
        private static float _restoreUntil;

        // diagnostics: the last swings and hits
        public class Swing
        {
            /// <summary>
            /// "main" or "off" for plain swings; secondary attacks are always logged as "main".
            /// </summary>
            public string Hand;       // main / off
            public string Weapon;     // prefab the swing used
            public string Animation;
            /// <summary>
            /// Chain level of the swing; secondary swings record 0.
            /// </summary>
            public int Chain;
            public float At;
            /// <summary>
            /// Stamina cost after StaminaFactor has been applied.
            /// </summary>
            public float Stamina;
        }
        /// <summary>
        /// One entry per melee hit recorded while the pair is active; Hand is "ability", "off" or
        /// "main".
        /// </summary>
        public class HitNote
        {
            public string Hand;
            public string Weapon;
            public float Damage;
            public float At;
            /// <summary>
            /// True when an ability was running or the hit carried no skill.
            /// </summary>
            public bool Ability;
        }
        /// <summary>
        /// Ring logs read by Log and cleared by ClearLog; Note keeps each to at most 40 entries.
        /// </summary>
        public static readonly List<Swing> Swings = new();
        public static readonly List<HitNote> Hits = new();
        /// <summary>
        /// Per-skill template cache. A stored null is retried on the next call because Template
        /// only returns cached entries that are non-null.
        /// </summary>
        private static readonly Dictionary<Skills.SkillType, ItemDrop.ItemData> Templates = new();
        /// <summary>
        /// Appends and then drops the oldest entry: the 41st add removes index 0, leaving 40.
        /// </summary>
        private static void Note<T>(List<T> list, T item)
        {
            list.Add(item);
            if (list.Count > 40) list.RemoveAt(0);
        }

        /// <summary>
        /// Called for each hit; it ignores hits taken while not dual wielding.
        /// </summary>
        public static void NoteHit(Player p, HitData hit)
        {
            if (!Active(p)) return;
            // A running ability, or a hit without a skill, counts as an ability hit regardless of
            // the hand.
            bool ability = AbilityRunner.Executing != null || hit.m_skill == Skills.SkillType.None;
            Note(Hits, new HitNote
            {
                Hand = ability ? "ability" : OffhandSwing ? "off" : "main",
                Weapon = (OffhandSwing ? Left(p) : Right(p))?.m_dropPrefab?.name,
                Damage = hit.GetTotalDamage(),
                At = Time.time,
                Ability = ability,
            });
        }

        // an off-hand hit grants the Offhand Rage mastery's flat rage
        public static void OnOffhandHit(Player p)
        {
            // The flat amount comes from mastery and is granted only when the class resource is
            // Rage and the amount is positive.
            float flat = MasteryTrees.Sum(p, Fx.OffhandRage);
            if (flat > 0 && ClassResource.Type == ResourceType.Rage)
                ClassResource.Gain(flat);
        }

        // The dual-weapon item whose animations the main weapon borrows: Skoll
        // and Hati for knives, the Berserkr axes for everything else; null when
        // animations are off or the item has no attack animation.
        public static ItemDrop.ItemData Template(Skills.SkillType skill)
        {
            // Returns null without caching while animations are off or ObjectDB is not yet loaded,
            // so a later call can still succeed.
            if (!UseAnimations || ObjectDB.instance == null) return null;
            if (Templates.TryGetValue(skill, out ItemDrop.ItemData t) && t != null) return t;
            // Knives borrow one dual-weapon prefab; axes, swords and clubs all borrow the other.
            string prefab = skill == Skills.SkillType.Knives ? "KnifeSkollAndHati" : "AxeBerzerkr";
            t = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData;
            // A template without an attack animation is treated as none, so the main weapon keeps
            // its own swing chain.
            if (t != null && (t.m_shared.m_attack == null || string.IsNullOrEmpty(t.m_shared.m_attack.m_attackAnimation)))
                t = null;
            Templates[skill] = t;
            return t;
        }

        // The main weapon's plain swings take the template's animation and
        // alternate between the hands (by chain level, or every other swing for
        // a single-level chain); secondary attacks take the template's secondary
        // animation and stay with the main weapon. Stamina scales by StaminaFactor.
        [HarmonyPatch(typeof(Attack), nameof(Attack.Start)), HarmonyPrefix]
        private static void Attack_Start(Attack __instance, Humanoid character, ref ItemDrop.ItemData weapon,
            Attack previousAttack, float timeSinceLastAttack)
        {
            // Only the local player's swings while a pair is active and the swing uses the
            // right-hand weapon; anything else runs unchanged.
            if (character == null || character != Player.m_localPlayer || !Active(character)) return;
            ItemDrop.ItemData right = RightRef(character), left = LeftRef(character);
            if (!ReferenceEquals(weapon, right)) return;

            ItemDrop.ItemData template = Template(right.m_shared.m_skillType);
            // A swing is classed as normal or secondary by comparing its animation with the right
            // weapon's own attack definitions; an attack matching neither is left alone.
            bool normal = __instance.m_attackAnimation == right.m_shared.m_attack.m_attackAnimation;
            bool secondary = !normal && right.m_shared.m_secondaryAttack != null &&
                __instance.m_attackAnimation == right.m_shared.m_secondaryAttack.m_attackAnimation;
            if (!normal && !secondary) return;

            if (secondary)
            {
                // The template's secondary animation is copied when it has one; either way the
                // swing keeps the right weapon, and only its stamina is scaled.
                Attack sec = template?.m_shared.m_secondaryAttack;
                if (sec != null && !string.IsNullOrEmpty(sec.m_attackAnimation))
                {
                    __instance.m_attackAnimation = sec.m_attackAnimation;
                    __instance.m_attackChainLevels = sec.m_attackChainLevels;
                    __instance.m_attackRandomAnimations = sec.m_attackRandomAnimations;
                }
                __instance.m_attackStamina *= StaminaFactor;
                Note(Swings, new Swing { Hand = "main", Weapon = right.m_dropPrefab?.name,
                    Animation = __instance.m_attackAnimation, Chain = 0, At = Time.time,
                    Stamina = __instance.m_attackStamina });
                return;
            }

            if (template != null)
            {
                // Chain levels are copied along with the animation because the hand alternation
                // below counts them.
                __instance.m_attackAnimation = template.m_shared.m_attack.m_attackAnimation;
                __instance.m_attackChainLevels = template.m_shared.m_attack.m_attackChainLevels;
                __instance.m_attackRandomAnimations = template.m_shared.m_attack.m_attackRandomAnimations;
            }
            // With a multi-level chain the hand follows the chain level; with a single level,
            // _nextOff toggles on each swing.
            int levels = __instance.m_attackChainLevels;
            int chain = 0;
            bool useOff;
            if (levels > 1)
            {
                // The chain continues only from a previous swing with the same animation. A level
                // past the end, or a gap over 0.2 s, restarts at 0, and odd levels go to the off
                // hand: with three levels, 0 is main, 1 is off and 2 is main.
                if (previousAttack != null && previousAttack.m_attackAnimation == __instance.m_attackAnimation)
                    chain = NextChainRef(previousAttack);
                if (chain >= levels || timeSinceLastAttack > 0.2f) chain = 0;
                useOff = chain % 2 == 1;
            }
            else
            {
                // Example: swings at 0, 0.5 and 0.9 s go main, off, main; a swing after a 2 s
                // pause starts again with main.
                if (timeSinceLastAttack > 1f) _nextOff = false;
                useOff = _nextOff;
                _nextOff = !_nextOff;
            }
            if (useOff)
            {
                // weapon is a ref parameter, so the attack now uses the left item. Its stamina is
                // reset to the left weapon's own primary cost before scaling, so a cost of 10 with
                // factor 0.85 becomes 8.5.
                weapon = left;
                __instance.m_attackStamina = left.m_shared.m_attack.m_attackStamina;
            }
            // Applies to both hands, once per swing.
            __instance.m_attackStamina *= StaminaFactor;
            Note(Swings, new Swing { Hand = useOff ? "off" : "main", Weapon = weapon.m_dropPrefab?.name,
                Animation = __instance.m_attackAnimation, Chain = chain, At = Time.time,
                Stamina = __instance.m_attackStamina });
        }

        // flags the melee hit as an off-hand swing while the attack's weapon is
        // the left-hand one
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack"), HarmonyPrefix]
        private static void Attack_DoMeleeAttack(Attack __instance)
        {
            // Set just before the melee hit is resolved so hit handlers such as NoteHit can tell
            // which hand struck; the finalizer clears it afterwards.
            Player p = Player.m_localPlayer;
            OffhandSwing = p != null && Active(p) && ReferenceEquals(__instance.GetWeapon(), LeftRef(p));
        }

        [HarmonyPatch(typeof(Attack), "DoMeleeAttack"), HarmonyFinalizer]
        private static void Attack_DoMeleeAttack_Finalizer() => OffhandSwing = false;

        // while the animator runs at its normal speed, dual-wield swings are
        // sped up to SwingSpeed
        [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomFixedUpdate)), HarmonyPostfix]
        private static void CharacterAnimEvent_CustomFixedUpdate(Character ___m_character, Animator ___m_animator)
        {
            // Postfix to the animator's fixed update for the local player only, and only during an
            // attack with an active pair.
            if (___m_character == null || ___m_animator == null || ___m_character != Player.m_localPlayer) return;
            if (!___m_character.InAttack() || !Active((Humanoid)___m_character)) return;
            // Only a speed within 0.01 of 1 is replaced, so speeds that other code has already
            // changed are left as they are.
            if (Mathf.Abs(___m_animator.speed - 1f) < 0.01f)
                ___m_animator.speed = SwingSpeed((Player)___m_character);
        }

        // while dual wielding, the animation state follows the main weapon's
        // template (or the main weapon itself)
        [HarmonyPatch(typeof(Humanoid), "SetupAnimationState"), HarmonyPostfix]
        private static void Humanoid_SetupAnimationState(Humanoid __instance)
        {
            // After the game sets up the animation state, the pair's state is reapplied from the
            // template, or from the right weapon when there is no template.
            if (__instance != Player.m_localPlayer || !Active(__instance) || SetAnimationStateM == null) return;
            ItemDrop.ItemData template = Template(RightRef(__instance).m_shared.m_skillType);
            ItemDrop.ItemData.AnimationState state = template != null
                ? template.m_shared.m_animationState : RightRef(__instance).m_shared.m_animationState;
            SetAnimationStateM.Invoke(__instance, new object[] { state });
        }

        // a dual wielder blocks with the main weapon
        [HarmonyPatch(typeof(Humanoid), "GetCurrentBlocker"), HarmonyPostfix]
        private static void Humanoid_GetCurrentBlocker(Humanoid __instance, ref ItemDrop.ItemData __result)
        {
            // The left weapon is never returned as the blocker, which matches the tooltip's "no
            // shield block".
            if (__instance == Player.m_localPlayer && Active(__instance)) __result = RightRef(__instance);
        }

        // armor drops while both hands hold a pair
        [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor)), HarmonyPostfix]
        [HarmonyPriority(Priority.Last)] // runs last, so the penalty scales the final armor
        private static void Player_GetBodyArmor(Player __instance, ref float __result)
        {
            // Multiplies the final armor: with ArmorFactor 0.9, 50 armor becomes 45.
            if (__instance == Player.m_localPlayer && Active(__instance)) __result *= ArmorFactor;
        }

        // Puts an off-hand weapon into the left hand — the EquipItem prefix
        // below sees _forceOff and fills the left hand directly.
        public static bool EquipOffhand(Player p, ItemDrop.ItemData item)
        {
            // Returns true without equipping when the item is already in the left hand.
            if (p == null || item == null) return false;
            if (ReferenceEquals(LeftRef(p), item)) return true;
            _forceOff = item;
            // Succeeds only if the left slot really ends up holding the item; the finally block
            // clears _forceOff even when EquipItem throws.
            try { return p.EquipItem(item) && ReferenceEquals(LeftRef(p), item); }
            finally { _forceOff = null; }
        }

        private static void Say(Player p, string text)
        {
            // Drops the message entirely, without queueing it, while the throttle is running.
            if (Time.time < _nextMessage) return;
            _nextMessage = Time.time + 1.5f;
            p.Message(MessageHud.MessageType.Center, text);
        }

        // the one choke point every equipment path passes through (buttons,
        // hotkeys, weapon sets): a second same-type weapon lands in the left
        // hand, and a same-type weapon pressed while a pair is held replaces
        // the main hand
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem)), HarmonyPrefix, HarmonyPriority(Priority.Last)]
        private static bool Humanoid_EquipItem(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects,
            ref bool __result, bool __runOriginal)
        {
            // An earlier prefix has already skipped the original, so this one keeps it skipped and
            // leaves __result untouched.
            if (!__runOriginal) return false;   // another earlier prefix already took the call
            Player p = __instance as Player;
            // Other characters, other players and items that aren't candidates go through the
            // game's own equip.
            if (p == null || p != Player.m_localPlayer || !IsCandidate(item)) return true;
            ItemDrop.ItemData main = RightRef(p), off = LeftRef(p);
            // Forced path from EquipOffhand: an illegal pair is refused with a throttled message;
            // otherwise the item goes straight into the left hand.
            if (ReferenceEquals(_forceOff, item))
            {
                string blocked = PairBlocked(p, main, item);
                if (blocked != null) { Say(p, blocked); __result = false; return false; }
                __result = PutLeft(p, item, triggerEquipEffects);
                return false;
            }
            // The game equips normally when there is no main weapon, the item is the main weapon,
            // its kind differs, or it is already equipped.
            if (main == null || ReferenceEquals(main, item) || !SameKind(main, item) || p.IsItemEquiped(item)) return true;
            // A free left hand takes a legal same-kind weapon; an illegal one falls through to the
            // game's own equip.
            if (off == null) { if (PairBlocked(p, main, item) != null) return true; __result = PutLeft(p, item, triggerEquipEffects); return false; }
            // With an active pair, a third same-kind weapon replaces the main hand and the off
            // hand is kept.
            if (InOffhand(p, off) && Active(p)) { __result = PutRight(p, item, triggerEquipEffects); return false; }
            return true;
        }

        /// <summary>
        /// Refuses items that are already equipped or not in the inventory, anything during an
        /// attack or dodge, while swimming off the ground unless dead, and items whose durability
        /// has run out.
        /// </summary>
        private static bool CanEquipNow(Player p, ItemDrop.ItemData item)
        {
            if (p.IsItemEquiped(item) || !p.GetInventory().ContainsItem(item)) return false;
            if (p.InAttack() || p.InDodge()) return false;
            if (!p.IsDead() && p.IsSwimming() && !p.IsOnGround()) return false;
            return !item.m_shared.m_useDurability || item.m_durability > 0;
        }

        // puts a weapon straight into a hand, replacing what it held, with the
        // equip effect at that hand
        private static bool PutLeft(Player p, ItemDrop.ItemData item, bool effects)
        {
            // Replaces the left weapon: the old one is unequipped first, the slot is written
            // directly, and both hidden slots are cleared so a later ShowHandItems cannot bring
            // back stale items.
            if (!CanEquipNow(p, item)) return false;
            ItemDrop.ItemData old = LeftRef(p);
            if (old != null) p.UnequipItem(old, effects);
            LeftRef(p) = item;
            HiddenLeftRef(p) = null;
            HiddenRightRef(p) = null;
            item.m_equipped = true;
            VisEquipment vis = VisRef(p);
            // The equip effect spawns at the left hand only for a player's visual rig and only
            // when no FejdStartup instance exists.
            if (vis != null && vis.m_isPlayer && FejdStartup.instance == null && vis.m_leftHand != null)
                item.m_shared.m_equipEffect.Create(vis.m_leftHand.position, vis.m_leftHand.rotation, null, 1f, -1, p.GetZDOID());
            Finish(p, item, effects);
            return true;
        }

        /// <summary>
        /// Mirror of PutLeft for the right hand, used when a same-kind weapon replaces the main
        /// weapon of an active pair.
        /// </summary>
        private static bool PutRight(Player p, ItemDrop.ItemData item, bool effects)
        {
            if (!CanEquipNow(p, item)) return false;
            ItemDrop.ItemData old = RightRef(p);
            if (old != null) p.UnequipItem(old, effects);
            RightRef(p) = item;
            HiddenLeftRef(p) = null;
            HiddenRightRef(p) = null;
            item.m_equipped = true;
            VisEquipment vis = VisRef(p);
            if (vis != null && vis.m_isPlayer && FejdStartup.instance == null && vis.m_rightHand != null)
                item.m_shared.m_equipEffect.Create(vis.m_rightHand.position, vis.m_rightHand.rotation, null, 1f, -1, p.GetZDOID());
            Finish(p, item, effects);
            return true;
        }

        /// <summary>
        /// Rebuilds the equipment through the game's SetupEquipment, plays the equip effect when
        /// asked, and marks cached stats stale so the off-hand stat share is recomputed.
        /// </summary>
        private static void Finish(Player p, ItemDrop.ItemData item, bool effects)
        {
            SetupEquipmentM?.Invoke(p, null);
            if (effects) TriggerEquipEffectM?.Invoke(p, new object[] { item });
            StatCalculator.Invalidate();
        }

        // hidden hands holding a pair come back as a pair: the main weapon
        // through the normal equip, the other one into the off hand
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.ShowHandItems)), HarmonyPrefix]
        private static bool Humanoid_ShowHandItems(Humanoid __instance, bool onlyRightHand, bool animation)
        {
            // Only a full show on the local player, with a hidden pair of one kind, is handled
            // here; everything else runs the game's own method.
            if (__instance != Player.m_localPlayer || onlyRightHand) return true;
            ItemDrop.ItemData hl = HiddenLeftRef(__instance), hr = HiddenRightRef(__instance);
            if (hl == null || hr == null || !SameKind(hr, hl)) return true;
            Player p = (Player)__instance;
            // The hidden slots are cleared before equipping, and the original is skipped, so the
            // pair is not shown a second time.
            HiddenLeftRef(p) = null;
            HiddenRightRef(p) = null;
            p.EquipItem(hr);
            EquipOffhand(p, hl);
            // Plays the equip trigger only when the caller asked for an animation.
            if (animation) ZanimRef(p)?.SetTrigger("equip_hip");
            return false;
        }

        // ---- runtime policing --------------------------------------------

        public static void CheckNow()
        {
            // Bypasses the 0.5 s throttle for an immediate check.
            _nextCheck = 0f;
            Tick();
        }

        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            // Runs at most every 0.5 s and does nothing for a dead player.
            if (p == null || Time.time < _nextCheck) return;
            _nextCheck = Time.time + 0.5f;
            if (p.IsDead()) return;
            ItemDrop.ItemData main = RightRef(p), off = LeftRef(p);
            // A candidate in the left hand is checked only outside attacks.
            if (off != null && IsCandidate(off) && !p.InAttack())
            {
                string blocked = main == null ? null : PairBlocked(p, main, off);
                if (main == null)
                {
                    // a bare left hand is equipped again as a plain weapon, and
                    // its weapon-set tag moves to the set's empty main slot
                    p.UnequipItem(off, false);
                    p.EquipItem(off, false);
                    if (off.m_customData.TryGetValue("ValheimMMO.WeaponSet", out string wk)
                        && wk.EndsWith("O") && WeaponSets.Get(p, wk[0] - '0', true) == null)
                        off.m_customData["ValheimMMO.WeaponSet"] = wk[0] + "M";
                }
                else if (blocked != null)
                {
                    // An illegal pair loses its off-hand weapon, which also leaves its weapon set;
                    // the reason goes both to the center and to the top-left log.
                    p.UnequipItem(off, true);
                    WeaponSets.Remove(p, off);
                    p.Message(MessageHud.MessageType.Center, blocked);
                    p.Message(MessageHud.MessageType.TopLeft, blocked + ": unequipped " + Localization.instance.Localize(off.m_shared.m_name));
                }
                // Runs whenever a candidate sits in the left hand outside an attack, even when the
                // pair is legal.
                StatCalculator.Invalidate();
            }
            // an unequipped off-hand weapon leaves its weapon set once the class
            // or the set's main weapon no longer allows the pair
            for (int set = 1; set <= 2; set++)
            {
                // Checks the off slot of sets 1 and 2; equipped weapons are skipped because the
                // left-hand check above already covers them.
                ItemDrop.ItemData setOff = WeaponSets.Get(p, set, false);
                if (setOff == null || !IsCandidate(setOff) || setOff.m_equipped) continue;
                ItemDrop.ItemData setMain = WeaponSets.Get(p, set, true);
                // A class reason wins; otherwise a mismatch with the set's main weapon gives the
                // short type message.
                string why = ClassBlocked(p, setOff) ??
                    (setMain != null && !SameKind(setMain, setOff) ? "Two weapons must be of one type" : null);
                if (why == null) continue;
                WeaponSets.Remove(p, setOff);
                p.Message(MessageHud.MessageType.TopLeft,
                    why + ": " + Localization.instance.Localize(setOff.m_shared.m_name) + " left weapon set " + set);
            }
            // Runs on every Tick that gets past the throttle; the window check inside keeps it
            // brief.
            RestoreAfterLoad(p);
        }

        // For 15 seconds after a player appears, the active weapon set's pair is
        // put back together once the hands are idle and hold nothing but the
        // set's own weapons.
        private static void RestoreAfterLoad(Player p)
        {
            // A new Player reference, for example after a load, opens a fresh 15 s window.
            if (!ReferenceEquals(_restoredFor, p)) { _restoredFor = p; _restoreUntil = Time.time + 15f; }
            // Waits while the player is attacking or dodging, or while hands are hidden, because
            // ShowHandItems restores those itself.
            if (Time.time > _restoreUntil || p.InAttack() || p.InDodge()
                || HiddenRightRef(p) != null || HiddenLeftRef(p) != null) return;
            int set = WeaponSets.Active(p);
            ItemDrop.ItemData main = WeaponSets.Get(p, set, true), off = WeaponSets.Get(p, set, false);
            if (main == null || off == null || !IsCandidate(off) || PairBlocked(p, main, off) != null) return;
            ItemDrop.ItemData right = RightRef(p), left = LeftRef(p);
            // The pair is already in place, so the window closes.
            if (ReferenceEquals(right, main) && ReferenceEquals(left, off)) { _restoreUntil = 0; return; }
            // A hand holding anything other than the set's own weapons is left alone.
            if ((right != null && !ReferenceEquals(right, main) && !ReferenceEquals(right, off))
                || (left != null && !ReferenceEquals(left, main) && !ReferenceEquals(left, off))) return;
            // Both hands are emptied quietly, the main weapon is equipped first and then the off
            // hand; a failure is retried on later Ticks until the window ends.
            if (right != null) p.UnequipItem(right, false);
            if (left != null) p.UnequipItem(left, false);
            p.EquipItem(main, false);
            if (EquipOffhand(p, off)) _restoreUntil = 0;
        }

        /// <summary>
        /// Postfix on the GetTooltip overload with exactly this parameter list.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }), HarmonyPostfix]
        private static void ItemData_GetTooltip(ItemDrop.ItemData item, ref string __result)
        {
            Player p = Player.m_localPlayer;
            // Nothing is added while the feature is off or for items that can't be paired.
            if (p == null || !IsCandidate(item) || !On) return;
            ClassDef cls = ClassRegistry.Of(p);
            // only warriors, and rangers for knives, see the dual-wield line
            if (cls == null ||
                (cls.Id != "warrior" && !(cls.Id == "ranger" && item.m_shared.m_skillType == Skills.SkillType.Knives)))
                return;
            // A refusal reason is shown in grey in place of the pairing line.
            string blocked = ClassBlocked(p, item);
            if (blocked != null) { __result += $"\n<color=#9d9d9d>{blocked}</color>"; return; }
            string where = InOffhand(p, item) && Active(p)
                ? "In your off hand"
                : "Pairs with another of your " + KindName(item.m_shared.m_skillType);
            // Example: OffhandFactor 0.7 with a stat share of 0.3 shows "off-hand hits deal 70%,
            // 30% of its stats count".
            __result += $"\n<color=#9fd0ff>{where}: off-hand hits deal {OffhandFactor(p) * 100f:0}%, " +
                $"{OffhandStatShare * 100f:0}% of its stats count, no shield block</color>";
        }

        // what the debug commands show
        public static object State(Player p)
        {
            // Snapshot of one hand for the debug output; a null item gives null.
            object Hand(ItemDrop.ItemData i) => i == null ? null : new
            {
                prefab = i.m_dropPrefab?.name,
                name = Localization.instance.Localize(i.m_shared.m_name),
                type = i.m_shared.m_itemType.ToString(),
                skill = i.m_shared.m_skillType.ToString(),
                damage = AbilityKit.ItemDamage(i),
                stamina = i.m_shared.m_attack?.m_attackStamina ?? 0,
                block = i.GetBlockPower(1f),
                set = i.m_customData.TryGetValue("ValheimMMO.WeaponSet", out string key) ? key : null,
                stats = StatShare(p, i),
            };
            ItemDrop.ItemData main = Right(p), off = Left(p);
            // the template whose animations the main weapon swings with
            ItemDrop.ItemData template = main != null && IsCandidate(main) ? Template(main.m_shared.m_skillType) : null;
            // The blocker is fetched through reflection, so the GetCurrentBlocker postfix above
            // shapes the result. pairWhy is null for a main weapon with an empty off hand; with a
            // candidate off hand it is PairBlocked's reason.
            return new
            {
                enabled = On, active = Active(p), learned = Learned(p),
                classId = ClassRegistry.Of(p)?.Id,
                spec = SpecMastery.Spec(p),
                main = Hand(main), off = Hand(off),
                blocker = HarmonyLib.AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker")?.Invoke(p, null) is ItemDrop.ItemData blocker ? blocker.m_dropPrefab?.name : null,
                offhandFactor = OffhandFactor(p), swingSpeed = SwingSpeed(p),
                staminaFactor = StaminaFactor, armorFactor = ArmorFactor,
                offhandStatShare = OffhandStatShare, dpsVsShield = DpsVsShield(p),
                scriptItem = template?.m_dropPrefab?.name ?? template?.m_shared.m_name,
                attackAnimation = template?.m_shared.m_attack.m_attackAnimation,
                attackChainLevels = template?.m_shared.m_attack.m_attackChainLevels ?? 0,
                animationState = template?.m_shared.m_animationState.ToString(),
                bodyArmor = p.GetBodyArmor(),
                pairWhy = main != null && off == null ? null :
                    (off != null && IsCandidate(off) ? PairBlocked(p, main, off) : null),
            };
        }
        /// <summary>
        /// The last count entries of each log, with times rounded to 0.01 s and damage to 0.1; a
        /// count of 0 or less gives empty arrays.
        /// </summary>
        public static object Log(int count) => new
        {
            swings = Swings.Skip(Math.Max(0, Swings.Count - count)).Select(s => new
            {
                hand = s.Hand, weapon = s.Weapon, animation = s.Animation, chain = s.Chain,
                at = Mathf.Round(s.At * 100f) / 100f, stamina = s.Stamina,
            }).ToArray(),
            hits = Hits.Skip(Math.Max(0, Hits.Count - count)).Select(h => new
            {
                hand = h.Hand, weapon = h.Weapon, damage = Mathf.Round(h.Damage * 10f) / 10f,
                at = Mathf.Round(h.At * 100f) / 100f, ability = h.Ability,
            }).ToArray(),
        };
        /// <summary>
        /// Empties both ring logs; the cached templates are kept.
        /// </summary>
        public static void ClearLog()
        {
            Swings.Clear();
            Hits.Clear();
        }
    }
}
