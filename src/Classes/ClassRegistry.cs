/*
 * Builds the table of player classes and the abilities each one can cast, and holds the shared
 * helpers those abilities call. The static constructor makes six Register calls into the Classes
 * dictionary. AddDungeonAbilities then looks classes up through Get and appends interrupt and
 * cleanse abilities to their lists. Each AbilityDef carries Execute and sometimes ChannelTick
 * lambdas that run at cast time and work through Combat, AbilityKit, SpellFx and the mastery
 * systems; Amp, HealAmp, Buff, ShareBuff and SpellDot scale and apply their effects. Thul
 * abilities keep static state here: a verse counter, one memorial stone's place and end time, and
 * a per-enemy shame table.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Stats;
using ValheimMMO.World;

namespace ValheimMMO.Classes
{
public static partial class ClassRegistry
{
    /// <summary>
    /// Keyed by each ClassDef's Id. Register writes by index, so a later definition with the same
    /// Id replaces the earlier one. AddDungeonAbilities changes the ability lists of the objects
    /// stored here after registration, so those extra abilities exist only on these instances.
    /// </summary>
    public static readonly Dictionary<string, ClassDef> Classes = new Dictionary<string, ClassDef>();

    /// <summary>
    /// The RankLevels literals in AddDungeonAbilities agree with these values: 6 for the warrior,
    /// ranger and stormcaller interrupts, 7 for runeguard and volva, and 8 (DispelLevel) for both
    /// cleanses. Those arrays hold literals and don't read these constants, so editing a value here
    /// does not move the ability's level.
    /// </summary>
    public const int InterruptLevelWarrior = 6;
    public const int InterruptLevelRanger = 6;
    public const int InterruptLevelStormcaller = 6;
    public const int InterruptLevelRuneguard = 7;
    public const int InterruptLevelVolva = 7;
    public const int DispelLevel = 8;
    public const float SelfMend = 0.5f;

    /// <summary>
    /// Bloodstaunch and the Cleanse mastery of Speak the Verse use this as the key into
    /// DungeonAfflictions.DispelsOf, so that table needs an entry under this id.
    /// </summary>
    public const string ThulId = "thul";
    /// <summary>
    /// The level literals in AddThulAbilities line up with these: Speak the Verse starts at 5,
    /// Níð-Word 6, Bloodstaunch 8, Whale-Road 10, Thing-Peace 14, Fame Never Dies 20, Whetting 26.
    /// Like the interrupt levels above, they are written out in the ability definitions and are not
    /// read from here.
    /// </summary>
    public const int ThulLevelVerse = 5;
    public const int ThulLevelInterrupt = 6;
    public const int ThulLevelDispel = 8;
    public const int ThulLevelWhaleRoad = 10;
    public const int ThulLevelThingPeace = 14;
    public const int ThulLevelResurrect = 20;
    public const int ThulLevelWhetting = 26;
    public const int ThulTestedTo = 28;
    /// <summary>
    /// Refrain sets this buff id, and Speak the Verse checks it to schedule a second, half-strength
    /// speaking once the first verse's time runs out. The same string is passed to the buff
    /// display, so the icon and the check match.
    /// </summary>
    public const string ThulRefrainBuff = "thul_refrain";
    /// <summary>
    /// Song of the Einherjar sets this buff. While it is active, Speak the Verse reads the line
    /// with StaveLine.Shape instead of StaveLine.Spend, so the staves stay in place for the next
    /// verse.
    /// </summary>
    public const string ThulEinherjarBuff = "thul_einherjar";

    /// <summary>
    /// Counts verses spoken while the Drapa mastery is held; each time the count reaches a multiple
    /// of three, an echo is scheduled. It is static, so every caster in the process shares one
    /// count, and nothing here resets it.
    /// </summary>
    private static int _thulVersesSpoken;
    /// <summary>
    /// There is one memorial stone for the whole process. Raise the Stone overwrites this position
    /// and _thulStoneUntil, so a new stone replaces the old one at once.
    /// </summary>
    private static Vector3 _thulStoneAt;
    /// <summary>
    /// Compared with Time.time in SpeakVerse. Its default of 0 means no stone counts until the
    /// first Raise the Stone, because Time.time is never below 0.
    /// </summary>
    private static float _thulStoneUntil;
    /// <summary>
    /// Shame stacks per enemy, keyed by Unity instance id. HeapShame caps each entry at 3 and
    /// empties the whole table once it holds more than 256 entries, so after that every enemy
    /// starts again from one stack.
    /// </summary>
    private static readonly Dictionary<int, int> ThulShame = new Dictionary<int, int>();
    /// <summary>
    /// The skill type passed with Runeguard damage: Rune Strike, Hallowed Ground, Verdict, Rune
    /// Storm and Hammer of Runes. Rune of Silence also passes it, but deals no damage. It is the
    /// sword skill, so every one of those hits is tagged with Swords whatever weapon is held.
    /// </summary>
    private static readonly Skills.SkillType MeleeRune = Skills.SkillType.Swords;

    /// <summary>
    /// Runs once, before ClassRegistry is first used. The six classes are registered first because
    /// AddDungeonAbilities finds them through Get; a class that isn't in Classes yet is skipped by
    /// that method's null checks and does not fail.
    /// </summary>
    static ClassRegistry()
    {
        Register(CreateWarrior());
        Register(CreateRanger());
        Register(CreateRuneguard());
        Register(CreateVolva());
        Register(CreateStormcaller());
        Register(CreateThul());
        // Must come after every Register call. It appends to the lists the Create calls filled, so
        // each dungeon ability sits after that class's own abilities.
        AddDungeonAbilities();
    }

    /// <summary>Abilities from Troll Hold. The player still chooses which eight keys they fill.</summary>
    private static void AddDungeonAbilities()
    {
        // Each lookup is guarded, so a missing class id leaves that class without the ability.
        // Pommel Strike passes range 4 to Interrupt, which then gives FrontTarget the wider 60
        // argument. The strike deals 30% of weapon damage as blunt, tagged with Clubs, and locks
        // the school for 4s.
        var warrior = Get("warrior");
        if (warrior != null)
            warrior.Abilities.Add(new AbilityDef
            {
                Name = "Pommel Strike", Needs = AbilityDef.Gear.Melee, IconItem = "KnifeFlint", RankLevels = new[] { 6 },
                Description = "Crack the enemy in front of you with your weapon's pommel: 30% weapon damage, and it stops the spell it is casting. It can't cast spells of that school for 4s.",
                Cooldown = 15f, ResourceCost = 10f, OffGlobalCooldown = true,
                Execute = (p, rank) => Interrupt(p, 4f, AbilityKit.WeaponDamage(p) * 0.3f, Combat.Dmg.Blunt, 4f, Skills.SkillType.Clubs),
            });

        // Sharp Shot's damage is the same AbilityKit.Dmg(8, {6}, rank) call in Describe and
        // Execute, so the tooltip matches the hit. Range 30 is above 6, so Interrupt gives
        // FrontTarget the narrower 30 argument.
        var ranger = Get("ranger");
        if (ranger != null)
            ranger.Abilities.Add(new AbilityDef
            {
                Name = "Sharp Shot", Needs = AbilityDef.Gear.Ranged, IconItem = "ArrowObsidian", RankLevels = new[] { 6 },
                Describe = r => $"A quick, sharp shot at an enemy up to 30 m away: {AbilityKit.Dmg(8f, new[] { 6 }, r):0} damage, and it stops the spell it is casting. It can't cast spells of that school for 4s.",
                Cooldown = 18f, ResourceCost = 18f, OffGlobalCooldown = true, Range = 30f,
                Execute = (p, rank) => Interrupt(p, 30f, AbilityKit.Dmg(8f, new[] { 6 }, rank), Combat.Dmg.Pierce, 4f, Skills.SkillType.Bows),
            });

        // Damage 0 makes Interrupt skip Combat.Direct, so the Lightning kind and the MeleeRune
        // skill passed here have no effect. The rune only locks the school, for 5s.
        var runeguard = Get("runeguard");
        if (runeguard != null)
            runeguard.Abilities.Add(new AbilityDef
            {
                Name = "Rune of Silence", IconItem = "Ruby", RankLevels = new[] { 7 },
                Description = "Brand an enemy up to 20 m away with a rune of silence: it stops the spell it is casting and can't cast spells of that school for 5s.",
                Cooldown = 15f, ResourceCost = 10f, OffGlobalCooldown = true, Range = 20f,
                Execute = (p, rank) => Interrupt(p, 20f, 0f, Combat.Dmg.Lightning, 5f, MeleeRune),
            });

        // Counterspell has the longest lockout here, 6s, and the longest cooldown, 24s. Like the
        // other spell interrupts it deals no damage.
        var storm = Get("stormcaller");
        if (storm != null)
            storm.Abilities.Add(new AbilityDef
            {
                Name = "Counterspell", IconItem = "Wisp", RankLevels = new[] { 6 },
                Description = "Unravel the spell an enemy up to 30 m away is casting: it stops, and the enemy can't cast spells of that school for 6s.",
                Cooldown = 24f, ResourceCost = 10f, OffGlobalCooldown = true, Range = 30f,
                Execute = (p, rank) => Interrupt(p, 30f, 0f, Combat.Dmg.Lightning, 6f, Skills.SkillType.ElementalMagic),
            });

        // Spirit kind and BloodMagic are passed, but with damage 0 only the 5s lockout and the
        // cast message matter.
        var volva = Get("volva");
        if (volva != null)
            volva.Abilities.Add(new AbilityDef
            {
                Name = "Hex of Silence", IconItem = "Ooze", RankLevels = new[] { 7 },
                Description = "Hex an enemy up to 30 m away into silence: it stops the spell it is casting and can't cast spells of that school for 5s.",
                Cooldown = 20f, ResourceCost = 10f, OffGlobalCooldown = true, Range = 30f,
                Execute = (p, rank) => Interrupt(p, 30f, 0f, Combat.Dmg.Spirit, 5f, Skills.SkillType.BloodMagic),
            });

        // Volva is looked up a second time. Get returns the same registered object, so Hex of
        // Silence and Cleansing Galdr end up on one list, in that order. DispelsOf["volva"] is
        // read inside the Execute lambda, so the lookup runs at each cast, not when the class is
        // built.
        var volvaDispel = Get("volva");
        if (volvaDispel != null)
            volvaDispel.Abilities.Add(new AbilityDef
            {
                Name = "Cleansing Galdr", IconItem = "Thistle", RankLevels = new[] { 8 },
                Description = "Sing away curses and magic: removes every curse and magic effect from your friendly target within 40 m (else from you).",
                Cooldown = 8f, ResourceCost = 12f, Range = 40f, RangeOnAllies = true,
                Execute = (p, rank) => Cleanse(p, DungeonAfflictions.DispelsOf["volva"]),
            });

        // The Range of 40 matches the 40 m that Cleanse itself uses when it picks the friendly
        // target, so the range shown and the target picked agree. Only the kinds under "runeguard"
        // in DispelsOf are removed; Purge is a separate self-only ability.
        var runeguardDispel = Get("runeguard");
        if (runeguardDispel != null)
            runeguardDispel.Abilities.Add(new AbilityDef
            {
                Name = "Rune of Cleansing", IconItem = "MeadPoisonResist", RankLevels = new[] { 8 },
                Description = "A cleansing rune: removes every poison and disease from your friendly target within 40 m (else from you). Purge still cleanses your own burning, frost and the like.",
                Cooldown = 8f, ResourceCost = 12f, Range = 40f, RangeOnAllies = true,
                Execute = (p, rank) => Cleanse(p, DungeonAfflictions.DispelsOf["runeguard"]),
            });
    }

    /// <summary>Interrupt: an instant lockout of a spell school on the enemy in front of you.</summary>
    private static bool Interrupt(Player p, float range, float damage, Combat.Dmg kind, float lockout, Skills.SkillType skill)
    {
        // A range above 6 counts as ranged and passes 30 as FrontTarget's third argument; melee
        // reach gets 60. For example, Pommel Strike (4) gets 60, while Sharp Shot (30) and
        // Níð-Word (20) get 30.
        var t = Combat.FrontTarget(p, range, range > 6f ? 30f : 60f);
        // This is the only path in Interrupt that returns false.
        if (t == null) { NeedTarget(p); return false; }

        // Only the school name and the interruptible flag are kept; the other out values are
        // discarded.
        var casting = DungeonCasts.ShownCast(t, out var school, out _, out var _, out var interruptible);
        // Damage is dealt whether or not the enemy is casting. A damage of zero skips the hit
        // entirely, as the spell-based interrupts pass.
        if (damage > 0f) Combat.Direct(p, t, damage, 5f, false, false, kind, skill);
        // The hit effect plays on every found target, casting or not.
        AbilityFx.CleaveHit(t.GetCenterPoint());

        // Only an interruptible cast gets the lockout. An uninterruptible cast, or no cast at all,
        // just sends a message naming the reason. All three branches fall through to true, so a
        // found target counts as success even when nothing was stopped.
        if (casting && interruptible) DungeonCasts.AskInterrupt(t, lockout);
        else if (casting) p.Message(MessageHud.MessageType.TopLeft, $"{school} can't be interrupted");
        else p.Message(MessageHud.MessageType.TopLeft, "It isn't casting anything");
        return true;
    }

    /// <summary>Cleanse: strip every harmful effect of the given kinds from yourself or an ally.</summary>
    private static bool Cleanse(Player p, string[] kinds)
    {
        // Falls back to the caster when Combat.FriendlyTarget gives null, so there is always
        // someone to check.
        var target = Combat.FriendlyTarget(p, 40f) ?? p;
        // Afflictions are tracked by player name, so the name is what the lookup and the dispel
        // request use.
        var name = target.GetPlayerName();
        // Only afflictions whose Kind appears in kinds count. With none, the message says "you"
        // when the caster is the target and names the target otherwise, and false comes back
        // without any dispel being asked.
        if (!DungeonAfflictions.OnPlayer(name).Any(a => kinds.Contains(a.Kind)))
        {
            p.Message(MessageHud.MessageType.TopLeft, target == p ? "Nothing on you to cleanse" : "Nothing on " + name + " to cleanse");
            return false;
        }
        // The dispel is a request by name and kind list. The shimmer and the true result follow
        // straight away, whatever the request does afterwards.
        DungeonAfflictions.AskDispel(name, kinds);
        AbilityFx.Shimmer(target);
        return true;
    }

    /// <summary>
    /// Appends the Runeguard's abilities to def.Abilities in the order written. Each array built by
    /// AbilityKit.Ranks(firstLevel, 8) serves both an ability's Describe and its Execute, so
    /// tooltip numbers and cast numbers come from the same Dmg or Heal call with the same rank.
    /// Abilities with a single level use one-element arrays instead. Damage goes through Amp and
    /// heals and wards through HealAmp, each with the ability's name as the mastery key.
    /// </summary>
    private static void AddRuneguardAbilities(ClassDef def)
    {
        var strike = AbilityKit.Ranks(1, 8);
        var mend = AbilityKit.Ranks(2, 8);
        var ground = AbilityKit.Ranks(6, 8);
        var verdict = AbilityKit.Ranks(14, 8);
        var aegis = AbilityKit.Ranks(16, 8);
        var storm = AbilityKit.Ranks(24, 8);
        var light = AbilityKit.Ranks(36, 8);
        var hammer = AbilityKit.Ranks(48, 8);

        def.Abilities.Add(new AbilityDef
        {
            Name = "Rune Strike", Needs = AbilityDef.Gear.Melee, IconItem = "MaceBronze", RankLevels = strike,
            Describe = r => $"Strike the enemy in front of you with a charged rune: 70% weapon damage + {AbilityKit.Dmg(10f, strike, r):0} lightning. The rune stays on it for 8s: it deals 5% less damage.",
            Cooldown = 5f, ResourceCost = 12f,
            Execute = (p, rank) => {
                // 3.5 m with 60 as the second argument is the melee reach that Gash, Deathblow,
                // Shield Bash, Twin Strike and Sunder also use.
                var target = Combat.FrontTarget(p, 3.5f, 60f);
                if (target == null) { NeedTarget(p); return false; }
                // The weapon part and the rune part are added before Amp, so mastery bonuses scale
                // both. For example, weapon damage 40 and a rune part of 12 give 40*0.7+12 = 40,
                // and an Amp of 1.1 makes that 44.
                var damage = (AbilityKit.WeaponDamage(p) * 0.7f + AbilityKit.Dmg(10f, strike, rank)) * Amp(p, "Rune Strike");
                Combat.Direct(p, target, damage, 15f, false, false, Combat.Dmg.Lightning, MeleeRune);
                // The factors 1 and 0.95 for 8s give the "5% less damage" in the description.
                // Across this file the descriptions pair the first factor with damage the target
                // takes and the second with damage it deals (Sunder 1.15/1, Hex of Weakness
                // 1/0.75).
                AbilityKit.ApplyDebuff(target, "runecharge", 1f, 0.95f, 8f);
                SpellFx.HitOn(p, target);
                // Drain heals 15% of the computed damage, not of what the hit finally did: 44
                // gives a heal of 6.6.
                if (MasteryTrees.Has(p, "Rune Strike.Drain")) p.Heal(damage * 0.15f, true);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Mending Rune", IconItem = "MeadHealthMinor", RankLevels = mend,
            Describe = r => $"Heal your friendly target within 30 m (else the most injured ally, or yourself) for {AbilityKit.Heal(25f, mend, r):0}. On yourself it heals half as much.",
            Cooldown = 2.5f, ResourceCost = 25f, CastTime = 1f, Range = 30f, RangeOnAllies = true,
            Execute = (p, rank) => {
                // A null target returns false here without a NeedTarget call, unlike the damage
                // abilities.
                var target = Combat.HealTargetOrSay(p, 30f);
                if (target == null) return false;
                var amount = AbilityKit.Heal(25f, mend, rank) * HealAmp(p, "Mending Rune");
                // The self heal is halved after HealAmp, and the Hot and Chain masteries below
                // work from this halved amount too.
                if (target == p) amount *= 0.5f;
                Combat.Heal(p, target, amount);
                // Hot adds 40% of the heal over 3 ticks, 2s apart. Chain then heals the two most
                // injured players within 20 m, other than the target, for half. For example, a 100
                // heal adds a 40 HoT and two 50 heals.
                if (MasteryTrees.Has(p, "Mending Rune.Hot")) Combat.HotOn(p, target, amount * 0.4f, 3, 2f);
                if (MasteryTrees.Has(p, "Mending Rune.Chain"))
                    foreach (var ally in AbilityKit.MostInjured(p, 20f, target, 2)) Combat.Heal(p, ally, amount * 0.5f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Warding Rune", IconItem = "ArmorBronzeChest", RankLevels = new[] { 4 },
            Description = "+10 Armor for 30 minutes, on you, your party within 40 m and your friendly target.",
            Cooldown = 5f, ResourceCost = 20f,
            Execute = (p, rank) => {
                // Buff handles the caster, then ShareBuff hands the same id and duration to the
                // party. The +10 Armor itself comes from AddBuffStats, scaled by the buff's
                // strength.
                Buff(p, "warding", "Warding Rune", "+10 Armor", "ArmorBronzeChest", 1800f);
                ShareBuff(p, "warding", "Warding Rune", 1800f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Challenge", IconItem = "TrophyGoblinBrute", RankLevels = new[] { 5 },
            Description = "Force enemies within 10 m to attack you.",
            Cooldown = 8f, ResourceCost = 10f,
            Execute = (p, rank) => {
                // Taunt returns how many enemies it took; zero is treated as having no target.
                var taunted = Combat.Taunt(p, 10f);
                if (taunted == 0) { NeedTarget(p); return false; }
                // Picks "enemy" or "enemies" from the count.
                p.Message(MessageHud.MessageType.TopLeft, $"{taunted} enem{(taunted == 1 ? "y" : "ies")} challenged");
                if (MasteryTrees.Has(p, "Challenge.Shield"))
                {
                    // The absorb is 5% of max health per taunted enemy, counting at most 5. With
                    // 500 max health and 3 taunted it is 75 for 10s, and 8 taunted still give 125.
                    Combat.AddAbsorb(p.GetMaxHealth() * 0.05f * Mathf.Min(taunted, 5), 10f);
                    AbilityFx.Shimmer(p);
                }
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Hallowed Ground", IconItem = "SurtlingCore", RankLevels = ground,
            Describe = r => $"Carve a rune where you stand: enemies within 5 m take {AbilityKit.Dmg(6f, ground, r):0} lightning damage every second for 8s.",
            Cooldown = 16f, ResourceCost = 35f,
            Execute = (p, rank) => {
                // The spot is captured once, so the pulses stay where the rune was carved even if
                // the caster moves.
                var at = p.transform.position;
                SpellFx.Ground(p, at, 5f, 8f);
                // 8 pulses 1s apart make the 8s in the description, and the damage per pulse is
                // fixed at cast.
                AbilityKit.RepeatArea(p, at, 5f, AbilityKit.Dmg(6f, ground, rank) * Amp(p, "Hallowed Ground"), 8, 1f, Combat.Dmg.Lightning, MeleeRune, true);
                // Weaken schedules one call per second for 8 seconds. Each call gives a 1.5s
                // debuff, so the applications overlap and an enemy that stays in the rune stays
                // weakened. The loop index is only the delay, so the lambdas don't capture it.
                if (MasteryTrees.Has(p, "Hallowed Ground.Weaken"))
                    for (var t = 0; t < 8; t++)
                        Combat.After(t, () => {
                            // The caster can be destroyed before a delayed call runs; this ends
                            // that pulse without touching a dead object.
                            if (p == null) return;
                            foreach (var e in AbilityKit.EnemiesNear(p, at, 5f))
                                AbilityKit.ApplyDebuff(e, "hallowedground", 1f, 0.9f, 1.5f);
                        });
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Rune Armor", IconItem = "ShieldBronzeBuckler", RankLevels = new[] { 8, 28 },
            Describe = r => $"Take 30% less damage for {(r >= 2 ? 14 : 10)}s.",
            Cooldown = 60f, ResourceCost = 20f,
            Execute = (p, rank) => {
                // Rank 2 arrives at level 28 from RankLevels {8, 28} and gives 14s instead of 10s,
                // plus any BuffDuration mastery seconds. For example, 3 mastery seconds at rank 2
                // make 17s.
                var duration = (rank >= 2 ? 14f : 10f) + MasteryTrees.Sum(p, Fx.BuffDuration, "Rune Armor");
                Buff(p, "runearmor", "Rune Armor", "30% less damage taken", "ShieldBronzeBuckler", duration);
                // The shout effect plays only when the taunt actually took an enemy; && skips
                // Taunt entirely when the mastery isn't held.
                if (MasteryTrees.Has(p, "Rune Armor.Taunt") && Combat.Taunt(p, 10f) > 0) AbilityFx.Shout(p);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Thirsting Rune", IconItem = "MeadEitrLingering", RankLevels = new[] { 8 },
            Description = "Carve a rune that drinks the fight: for 12s every weapon swing of yours that lands gives 28 Mana (half against players), and blows you take from creatures give Mana too.",
            Cooldown = 40f, OffGlobalCooldown = true,
            Execute = (p, rank) => {
                // Execute only sets and shows the "thirstingrune" buff for 12s plus mastery
                // seconds. No Mana is given here, and the ability has no ResourceCost.
                var duration = 12f + MasteryTrees.Sum(p, Fx.BuffDuration, "Thirsting Rune");
                Buff(p, "thirstingrune", "Thirsting Rune", "Landed weapon swings and blows taken become Mana", "MeadEitrLingering", duration);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Bifrost Shield", IconItem = "Crystal", RankLevels = new[] { 10 },
            Description = "Become immune to damage for 6s, but deal 50% less damage while it lasts.",
            Cooldown = 300f, ResourceCost = 30f,
            Execute = (p, rank) => { Buff(p, "bifrost", "Bifrost Shield", "Immune to damage, 50% less damage dealt", "Crystal", 6f); return true; }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Odin's Gift", IconItem = "TrophyEikthyr", RankLevels = new[] { 12 },
            Description = "Fully heal your friendly target within 30 m (else the most injured ally, or yourself). Uses all your Mana.",
            Cooldown = 600f, CastTime = 2f,
            Execute = (p, rank) => {
                var target = Combat.HealTargetOrSay(p, 30f);
                if (target == null) return false;
                // Heals by the full max health, whatever is missing, and NoteHeal records max
                // health rather than the amount actually restored.
                target.Heal(target.GetMaxHealth(), true);
                Combat.NoteHeal(target, target.GetMaxHealth());
                SpellFx.HitOn(p, target);
                // There is no ResourceCost. Instead all current Mana is spent after the heal,
                // unless the Free mastery is held.
                if (!MasteryTrees.Has(p, "Odin's Gift.Free")) ClassResource.Spend(ClassResource.Current);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Verdict", IconItem = "SpearBronze", RankLevels = verdict,
            Describe = r => $"Call down a bolt on an enemy up to 25 m away for {AbilityKit.Dmg(22f, verdict, r):0} lightning damage.",
            Cooldown = 8f, ResourceCost = 30f, CastTime = 1.5f, Range = 20f,
            Execute = (p, rank) => {
                // 30 is the narrower second argument used for ranged picks throughout this file.
                var target = Combat.FrontTarget(p, 25f, 30f);
                if (target == null) { NeedTarget(p); return false; }
                var dmg = AbilityKit.Dmg(22f, verdict, rank) * Amp(p, "Verdict");
                Combat.Direct(p, target, dmg, 20f, false, false, Combat.Dmg.Lightning, MeleeRune);
                SpellFx.HitOn(p, target);
                // The chained enemy and the start point of the effect are fixed at cast. The
                // half-damage jump lands 0.2s later, and only if that enemy exists and is alive
                // then.
                if (MasteryTrees.Has(p, "Verdict.Chain"))
                {
                    var next = AbilityKit.NearestOther(p, target.transform.position, 8f, target);
                    var from = target.GetCenterPoint();
                    if (next != null)
                        Combat.After(0.2f, () => {
                            if (next != null && !next.IsDead())
                            {
                                Combat.Direct(p, next, dmg * 0.5f, 10f, false, false, Combat.Dmg.Lightning, MeleeRune);
                                SpellFx.HitOn(p, next, from);
                            }
                        });
                }
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Aegis Rune", IconItem = "ShieldBanded", RankLevels = aegis,
            Describe = r => $"A rune shield absorbs the next {AbilityKit.Heal(40f, aegis, r):0} damage you take (scales with Intellect). Lasts 15s." + AllyBuffs.Tip,
            Cooldown = 30f, ResourceCost = 25f,
            Execute = (p, rank) => {
                // HealAmount scales the base for the caster, which the description ties to
                // Intellect, then HealAmp adds mastery and spec. If GiveToTarget reports success,
                // the ward went to the ally and the caster gets no absorb or buff display.
                var amount = Combat.HealAmount(p, AbilityKit.Heal(40f, aegis, rank)) * HealAmp(p, "Aegis Rune");
                if (AllyBuffs.GiveToTarget(p, "aegisrune", amount, 15f)) return true;
                Combat.AddAbsorb(amount, 15f);
                AbilityFx.ShowBuffPublic(p, "aegisrune", "Aegis Rune", "Absorbs damage", "ShieldBanded", 15f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Purge", IconItem = "Dandelion", RankLevels = new[] { 20 },
            Description = "Cleanse poison, fire, frost and other harmful effects from yourself.",
            Cooldown = 15f, ResourceCost = 15f,
            Execute = (p, rank) => {
                // The count only drives the message. Purge returns true even when nothing was
                // removed, and its Heal mastery heals 15% of max health either way.
                var count = AbilityKit.Purge(p);
                if (MasteryTrees.Has(p, "Purge.Heal")) p.Heal(p.GetMaxHealth() * 0.15f, true);
                p.Message(MessageHud.MessageType.TopLeft, count > 0 ? $"Cleansed {count} effect{(count == 1 ? "" : "s")}" : "Nothing to cleanse");
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Rune Storm", IconItem = "Thunderstone", RankLevels = storm,
            Describe = r => $"Lightning lashes enemies within 6 m of you: {AbilityKit.Dmg(10f, storm, r):0} damage each second for 3s.",
            Cooldown = 18f, ResourceCost = 35f,
            Execute = (p, rank) => {
                // Fails when no enemy is within 6 m. RepeatArea gets null as its center, where
                // Hallowed Ground passes a fixed point.
                if (AbilityKit.EnemiesNear(p, p.transform.position, 6f).Count == 0) { NeedTarget(p); return false; }
                SpellFx.Ground(p, p.transform.position, 6f, 3f, p);
                // 3 pulses 1s apart give the 3s of the description.
                AbilityKit.RepeatArea(p, null, 6f, AbilityKit.Dmg(10f, storm, rank) * Amp(p, "Rune Storm"), 3, 1f, Combat.Dmg.Lightning, MeleeRune, true);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Rune of Might", IconItem = "MaceIron", RankLevels = new[] { 30 },
            Description = "+12 Strength and +8 Stamina for 30 minutes, on you, your party within 40 m and your friendly target.",
            Cooldown = 5f, ResourceCost = 25f,
            Execute = (p, rank) => {
                // The stats (+12 Strength, +8 Stamina) are added in AddBuffStats, scaled by the
                // strength of "runeofmight".
                Buff(p, "runeofmight", "Rune of Might", "+12 Strength, +8 Stamina", "MaceIron", 1800f);
                ShareBuff(p, "runeofmight", "Rune of Might", 1800f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Hallowed Light", IconItem = "MeadHealthMajor", RankLevels = light,
            Describe = r => $"Light washes over you and allies within 15 m: heals {AbilityKit.Heal(40f, light, r):0} over 10s.",
            Cooldown = 15f, ResourceCost = 40f, CastTime = 1.5f,
            Execute = (p, rank) => {
                // Every player that PlayersNear returns within 15 m gets the full amount over 5
                // ticks, 2s apart, which makes the 10s.
                var amount = AbilityKit.Heal(40f, light, rank) * HealAmp(p, "Hallowed Light");
                foreach (var ally in Combat.PlayersNear(p, 15f)) Combat.HotOn(p, ally, amount, 5, 2f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Valhalla's Call", IconItem = "TrophyFallenValkyrie", RankLevels = new[] { 40 },
            Description = "Bring a fallen party member back to life (their body within 30 m), at 40% health.",
            Cooldown = 60f, ResourceCost = 50f, CastTime = 3f, CastEmote = "kneel",
            CanCast = p => AbilityKit.AnyFallenNearby(p, 30f),
            Execute = (p, rank) => {
                // Checks the result of ResurrectNearby as well as the CanCast condition; null
                // means nobody was raised and the cast fails.
                var resurrected = AbilityKit.ResurrectNearby(p, 30f);
                if (resurrected == null) { p.Message(MessageHud.MessageType.TopLeft, "No fallen party member nearby"); return false; }
                p.Message(MessageHud.MessageType.TopLeft, "Calling " + resurrected + " back from Valhalla");
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Hammer of Runes", IconItem = "SledgeIron", RankLevels = hammer,
            Describe = r => $"Hurl a rune hammer at an enemy up to 25 m away: {AbilityKit.Dmg(16f, hammer, r):0} lightning damage and a stagger.",
            Cooldown = 15f, ResourceCost = 25f, Range = 20f,
            Execute = (p, rank) => {
                var target = Combat.FrontTarget(p, 25f, 30f);
                if (target == null) { NeedTarget(p); return false; }
                var dmg = AbilityKit.Dmg(16f, hammer, rank) * Amp(p, "Hammer of Runes");
                // A stagger away from the caster follows the direct hit.
                Combat.Direct(p, target, dmg, 40f, false, false, Combat.Dmg.Lightning, MeleeRune);
                target.Stagger((target.transform.position - p.transform.position).normalized);
                SpellFx.HitOn(p, target);
                if (MasteryTrees.Has(p, "Hammer of Runes.Chain"))
                {
                    // The loop skips entry 0 of Chain's list, which was already hit directly. Each
                    // later hop is struck from the previous entry's center at half damage, 0.2s
                    // per step; 3 entries give two extra hits, at 0.2s and 0.4s.
                    var jumps = AbilityKit.Chain(p, target, 3, 8f);
                    for (var i = 1; i < jumps.Count; i++)
                    {
                        var hop = jumps[i];
                        var from = jumps[i - 1].GetCenterPoint();
                        // hop and from are fresh locals on each pass, so every delayed call keeps
                        // its own enemy and origin.
                        Combat.After(0.2f * i, () => {
                            if (hop != null && !hop.IsDead())
                            {
                                Combat.Direct(p, hop, dmg * 0.5f, 20f, false, false, Combat.Dmg.Lightning, MeleeRune);
                                SpellFx.HitOn(p, hop, from);
                            }
                        });
                    }
                }
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Ascendance", IconItem = "TrophyModer", RankLevels = new[] { 56 },
            Description = "For 15s your abilities cost half as much Mana and heal 20% more.",
            Cooldown = 180f,
            Execute = (p, rank) => { Buff(p, "ascendance", "Ascendance", "Half Mana costs, +20% healing", "TrophyModer", 15f); return true; }
        });
    }

    /// <summary>
    /// Appends the Volva's abilities. As with the Runeguard, each rank array serves both Describe
    /// and Execute. DoTs go through SpellDot, so spell power and class damage scale them once more.
    /// Soul Harvest's Execute and ChannelTick share the local harvestTarget declared in this
    /// method.
    /// </summary>
    private static void AddVolvaAbilities(ClassDef def)
    {
        var hex = AbilityKit.Ranks(1, 8);
        var mend = AbilityKit.Ranks(2, 8);
        var thread = AbilityKit.Ranks(4, 8);
        var wither = AbilityKit.Ranks(6, 8);
        var circle = AbilityKit.Ranks(12, 8);
        var doom = AbilityKit.Ranks(14, 8);
        var weakness = AbilityKit.Ranks(16, 8);
        var chain = AbilityKit.Ranks(24, 8);
        var plague = AbilityKit.Ranks(36, 8);
        var harvest = AbilityKit.Ranks(48, 8);

        def.Abilities.Add(new AbilityDef
        {
            Name = "Hex Bolt", IconItem = "StaffIceShards", RankLevels = hex,
            Describe = r => $"Hurl a bolt of seiðr at your target for {AbilityKit.Dmg(16f, hex, r) * (r <= 1 ? 0.75f : 1f):0} frost damage, slowing it by {25f:0}% for {2f:0}s (then not again for {4f:0}s).",
            Cooldown = 0f, ResourceCost = 10f, CastTime = 1.5f, Range = 30f,
            Execute = (p, rank) => {
                // Rank 1 deals 75% of the base; from rank 2 on, the full Dmg value. Describe uses
                // the same factor.
                var dmg = AbilityKit.Dmg(16f, hex, rank) * (rank <= 1 ? 0.75f : 1f) * Amp(p, "Hex Bolt");
                System.Action<Character> onHit = null;
                // Jump: on a hit, the nearest other enemy within 8 m of the struck one takes half
                // as a one-tick SpellDot with a 0.15s interval. onHit stays null without the
                // mastery.
                if (MasteryTrees.Has(p, "Hex Bolt.Jump"))
                    onHit = hit =>
                    {
                        var b = AbilityKit.NearestOther(p, hit.transform.position, 8f, hit);
                        if (b != null) { SpellDot(p, b, dmg * 0.5f, 1, 0.15f); SpellFx.HitOn(p, b, hit.GetCenterPoint()); }
                    };
                // Execute returns the bolt's own result, so a bolt that doesn't fire fails the
                // ability.
                return Combat.Bolt(p, "StaffIceShards", dmg, Combat.Dmg.Frost, 40f, 40f, onHit, -1f, 0.0237f);   // 25% slow for 2s, non-stacking for 4s
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Mend", IconItem = "MeadHealthMinor", RankLevels = mend,
            Describe = r => $"Heal your friendly target within 30 m (else the most injured ally, or yourself) for {AbilityKit.Heal(30f, mend, r):0}.",
            Cooldown = 2f, ResourceCost = 22f, CastTime = 1.5f, Range = 30f, RangeOnAllies = true,
            Execute = (p, rank) => {
                // A null target returns false without a NeedTarget call.
                var heal = Combat.HealTargetOrSay(p, 30f);
                if (heal == null) return false;
                var amount = AbilityKit.Heal(30f, mend, rank) * HealAmp(p, "Mend");
                Combat.Heal(p, heal, amount);
                // Hot adds 30% of the heal over 3 ticks, 2s apart.
                if (MasteryTrees.Has(p, "Mend.Hot")) Combat.HotOn(p, heal, amount * 0.3f, 3, 2f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Life Thread", IconItem = "LinenThread", RankLevels = thread,
            Describe = r => $"Bind a thread of life to your friendly target (else the most injured ally): heals {AbilityKit.Heal(45f, thread, r):0} over 10s.",
            Cooldown = 4f, ResourceCost = 18f, Range = 30f, RangeOnAllies = true,
            Execute = (p, rank) => {
                var target = Combat.HealTargetOrSay(p, 30f);
                if (target == null) return false;
                var total = AbilityKit.Heal(45f, thread, rank) * HealAmp(p, "Life Thread");
                // 5 ticks 2s apart make the 10s in the text. The buff icon is only shown when the
                // Volva heals herself.
                Combat.HotOn(p, target, total, 5, 2f);
                if (target == p) AbilityFx.ShowBuffPublic(p, "lifethread", "Life Thread", "Healing over time", "LinenThread", 10f);
                // Jump: 10s later, if the caster still lives, the single most injured player
                // within 20 m gets 30% of the total as an instant heal. Passing null excludes
                // nobody, so the first target can be picked again.
                if (MasteryTrees.Has(p, "Life Thread.Jump"))
                    Combat.After(10f, () => {
                        if (p == null || p.IsDead()) return;
                        foreach (var ally in AbilityKit.MostInjured(p, 20f, null, 1)) Combat.Heal(p, ally, total * 0.3f);
                    });
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Wither", IconItem = "Ooze", RankLevels = wither,
            Describe = r => $"Curse an enemy up to 30 m away: {AbilityKit.Dmg(36f, wither, r):0} damage over 12s.",
            Cooldown = 5f, ResourceCost = 18f, Range = 30f,
            Execute = (p, rank) => {
                // Wither picks the target the same way as Doom, Plague and Soul Harvest: 30 m
                // ahead with the narrower 30 argument.
                var target = Combat.FrontTarget(p, 30f, 30f);
                if (target == null) { NeedTarget(p); return false; }
                var total = AbilityKit.Dmg(36f, wither, rank) * Amp(p, "Wither");
                // 6 ticks 2s apart make the 12s, and SpellDot scales the total before splitting it
                // per tick.
                SpellDot(p, target, total, 6, 2f);
                SpellFx.HitOn(p, target);
                if (MasteryTrees.Has(p, "Wither.Spread"))
                {
                    // Spread gives the nearest other enemy within 6 m the full total, not a share.
                    var other = AbilityKit.NearestOther(p, target.transform.position, 6f, target);
                    if (other != null) { SpellDot(p, other, total, 6, 2f); SpellFx.HitOn(p, other, target.GetCenterPoint()); }
                }
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Spirit Ward", IconItem = "StaffShield", RankLevels = new[] { 8 },
            Describe = r => "A ward of spirits absorbs the next 35 damage (more with level and Intellect) for 15s. Meanwhile hits can't stagger or push you back." + AllyBuffs.Tip,
            Cooldown = 25f, ResourceCost = 25f,
            Execute = (p, rank) => {
                // The absorb grows with level through HealAt and then through HealAmount, so it is
                // 35*HealAt(level) before HealAmp.
                var level = ProgressionData.Get(p).Level;
                var amount = Combat.HealAmount(p, 35f * AbilityKit.HealAt(level)) * HealAmp(p, "Spirit Ward");
                // The absorb and Steady (no stagger or push back) go only to the caster when the
                // ward wasn't given to an ally. The Heal and Daunt masteries below act in both
                // cases.
                var gave = AllyBuffs.GiveToTarget(p, "spiritward", amount, 15f);
                if (!gave) { Combat.AddAbsorb(amount, 15f); Combat.Steady(15f); AbilityFx.ShowBuffPublic(p, "spiritward", "Spirit Ward", "Absorbs damage", "StaffShield", 15f); }
                // Heal mastery: a self HoT of 0.02 over 5 ticks, 2s apart.
                if (MasteryTrees.Has(p, "Spirit Ward.Heal")) Combat.Hot(p, 0.02f, 5, 2f);
                // Daunt: enemies within 8 m get 0.9 in the second factor for 8s.
                if (MasteryTrees.Has(p, "Spirit Ward.Daunt"))
                    foreach (var e in AbilityKit.EnemiesNear(p, p.transform.position, 8f))
                        AbilityKit.ApplyDebuff(e, "spiritdread", 1f, 0.9f, 8f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Norn's Blessing", IconItem = "Feathers", RankLevels = new[] { 10 },
            Description = "+8 Intellect and +8 Stamina for 30 minutes, on you, your party within 40 m and your friendly target.",
            Cooldown = 5f, ResourceCost = 25f,
            Execute = (p, rank) => {
                // The stats (+8 Intellect, +8 Stamina) are added in AddBuffStats from the strength
                // of "nornsblessing".
                Buff(p, "nornsblessing", "Norn's Blessing", "+8 Intellect, +8 Stamina", "Feathers", 1800f);
                ShareBuff(p, "nornsblessing", "Norn's Blessing", 1800f);
                return true;
            }
        });

        // One amount for everyone within 15 m, computed once.
        def.Abilities.Add(new AbilityDef
        {
            Name = "Circle of Mending", IconItem = "MeadHealthMedium", RankLevels = circle,
            Describe = r => $"Heal yourself and every ally within 15 m for {AbilityKit.Heal(40f, circle, r):0}.",
            Cooldown = 10f, ResourceCost = 45f, CastTime = 2f,
            Execute = (p, rank) => { Combat.GroupHeal(p, 15f, AbilityKit.Heal(40f, circle, rank) * HealAmp(p, "Circle of Mending")); return true; }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Doom", IconItem = "TrophyDraugrElite", RankLevels = doom,
            Describe = r => $"Seal an enemy's fate: after 10s it takes {AbilityKit.Dmg(100f, doom, r):0} damage.",
            Cooldown = 30f, ResourceCost = 35f, CastTime = 1.5f,
            Execute = (p, rank) => {
                var target = Combat.FrontTarget(p, 30f, 30f);
                if (target == null) { NeedTarget(p); return false; }
                var total = AbilityKit.Dmg(100f, doom, rank) * Amp(p, "Doom");
                // A single tick after a 10s interval delivers the whole total at once, which is
                // what makes this a delayed hit.
                SpellDot(p, target, total, 1, 10f);
                SpellFx.HitOn(p, target);
                // Burst: 10s later, every other enemy within 5 m of the target's position at that
                // moment takes half the total as one quick tick. Only null is checked, so a dead
                // but existing target still anchors the burst.
                if (MasteryTrees.Has(p, "Doom.Burst"))
                    Combat.After(10f, () => {
                        if (target == null || p == null) return;
                        foreach (var near in AbilityKit.EnemiesNear(p, target.transform.position, 5f))
                            if (near != target) { SpellDot(p, near, total * 0.5f, 1, 0.05f); SpellFx.HitOn(p, near, target.GetCenterPoint()); }
                    });
                p.Message(MessageHud.MessageType.TopLeft, "Doom in 10 seconds");
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Hex of Weakness", IconItem = "TrophyGreydwarfShaman", RankLevels = weakness,
            Describe = r => $"Curse an enemy up to 30 m away: {AbilityKit.Dmg(10f, weakness, r):0} spirit damage, and it deals 25% less damage for 15s.",
            Cooldown = 12f, ResourceCost = 15f, Range = 30f,
            Execute = (p, rank) => {
                var target = Combat.FrontTarget(p, 30f, 30f);
                if (target == null) { NeedTarget(p); return false; }
                // Spirit damage tagged ElementalMagic, followed by the 0.75 factor for 15s that
                // gives "25% less damage".
                Combat.Direct(p, target, AbilityKit.Dmg(10f, weakness, rank) * Amp(p, "Hex of Weakness"), 0f, false, false, Combat.Dmg.Spirit, Skills.SkillType.ElementalMagic);
                AbilityKit.ApplyDebuff(target, "weakness", 1f, 0.75f, 15f);
                if (MasteryTrees.Has(p, "Hex of Weakness.Stagger"))
                {
                    // Stagger mastery: a stagger away from the caster, plus a 2s fear only when
                    // CrowdControl.AbilityCc is on.
                    target.Stagger((target.transform.position - p.transform.position).normalized);
                    if (CrowdControl.AbilityCc) CrowdControl.Apply(p, target, CcCategory.Fear, 2f);
                }
                SpellFx.HitOn(p, target);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Call the Soul", IconItem = "TrophyGhost", RankLevels = new[] { 20 },
            Description = "Call a fallen party member's soul back to their body (within 30 m), at 40% health.",
            Cooldown = 60f, ResourceCost = 50f, CastTime = 3f, CastEmote = "kneel",
            CanCast = p => AbilityKit.AnyFallenNearby(p, 30f),
            Execute = (p, rank) => {
                // Same flow as Valhalla's Call; only the message text differs.
                var resurrected = AbilityKit.ResurrectNearby(p, 30f);
                if (resurrected == null) { p.Message(MessageHud.MessageType.TopLeft, "No fallen party member nearby"); return false; }
                p.Message(MessageHud.MessageType.TopLeft, "Calling " + resurrected + "'s soul back");
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Chain Mend", IconItem = "MeadHealthMajor", RankLevels = chain,
            Describe = r => $"Heal up to 3 allies within 30 m, your friendly target first, then the most injured, for {AbilityKit.Heal(40f, chain, r):0}, 75% and 50% of that.",
            Cooldown = 6f, ResourceCost = 35f, CastTime = 1.5f,
            Execute = (p, rank) => {
                var amount = AbilityKit.Heal(40f, chain, rank) * HealAmp(p, "Chain Mend");
                // Players within 30 m, sorted by health fraction, lowest first.
                var people = Combat.PlayersNear(p, 30f).OrderBy(x => x.GetHealthPercentage()).ToList();
                var chosen = Combat.FriendlyTarget(p, 30f);
                // Without a friendly target, the cast fails only when Combat.NotFacingNow is set.
                // Otherwise it goes on with the sorted list alone.
                if (chosen == null && Combat.NotFacingNow) { Combat.NeedTarget(p); return false; }
                // Remove then Insert puts the chosen ally first, and also adds them if they
                // weren't in the nearby list.
                if (chosen != null) { people.Remove(chosen); people.Insert(0, chosen); }
                // Keeps 3, or 4 with Extra. multiplier has four entries, so every kept index is in
                // range. For example, 100 heals 100, 75 and 50, and 40 for a fourth with Extra.
                people = people.Take(MasteryTrees.Has(p, "Chain Mend.Extra") ? 4 : 3).ToList();
                var multiplier = new[] { 1f, 0.75f, 0.5f, 0.4f };
                for (var i = 0; i < people.Count; i++) Combat.Heal(p, people[i], amount * multiplier[i]);
                return true;
            }
        });

        // Execute does nothing but succeed; all Mana comes from the ticks, 8 per second over 8s
        // for 64 in all.
        def.Abilities.Add(new AbilityDef
        {
            Name = "Mana Tide", IconItem = "Eitr", RankLevels = new[] { 30 },
            Description = "Channel: restore 8 Mana every second for 8s.",
            Cooldown = 90f, ChannelTime = 8f, TickInterval = 1f,
            Execute = (p, rank) => true,
            ChannelTick = (p, rank) => {
                ClassResource.Gain(8f);
                SpellFx.TickAt(p, p.GetCenterPoint(), p);
                return true;
            }
        });

        // Like Mana Tide but smaller: 6 per tick over 6s, 36 Mana in all.
        def.Abilities.Add(new AbilityDef
        {
            Name = "Seiðr Trance", IconItem = "MeadEitrMinor", RankLevels = new[] { 10 },
            Description = "Channel: sink into a trance and restore 6 Mana every second for 6s.",
            Cooldown = 60f, ChannelTime = 6f, TickInterval = 1f,
            Execute = (p, rank) => true,
            ChannelTick = (p, rank) => {
                ClassResource.Gain(6f);
                SpellFx.TickAt(p, p.GetCenterPoint(), p);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Plague", IconItem = "Guck", RankLevels = plague,
            Describe = r => $"Spread a plague around your target: every enemy within 6 m takes {AbilityKit.Dmg(28f, plague, r):0} over 10s.",
            Cooldown = 15f, ResourceCost = 40f,
            Execute = (p, rank) => {
                var target = Combat.FrontTarget(p, 30f, 30f);
                if (target == null) { NeedTarget(p); return false; }
                // Every enemy within 6 m of the target, the target included, gets the full total
                // over 5 ticks, 2s apart.
                foreach (var e in AbilityKit.EnemiesNear(p, target.transform.position, 6f))
                    SpellDot(p, e, AbilityKit.Dmg(28f, plague, rank) * Amp(p, "Plague"), 5, 2f);
                SpellFx.HitOn(p, target);
                SpellFx.Ground(p, target.transform.position, 6f, 2.5f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Guardian Spirit", IconItem = "TrophyGhost", RankLevels = new[] { 40 },
            Describe = r => "For 10s, a killing blow leaves you alive and heals you for 30% instead." + AllyBuffs.Tip,
            Cooldown = 180f, ResourceCost = 30f,
            Execute = (p, rank) => {
                // Gives the ally the buff with amount 0. Only when that fails does the caster take
                // it through Buff.
                if (AllyBuffs.GiveToTarget(p, "guardianspirit", 0f, 10f)) return true;
                Buff(p, "guardianspirit", "Guardian Spirit", "Saves you from death once", "TrophyGhost", 10f);
                return true;
            }
        });

        // One variable for the whole Volva definition. Every Soul Harvest cast overwrites it in
        // Execute and every tick reads it, so the ticks follow the latest cast's target.
        Character harvestTarget = null;
        def.Abilities.Add(new AbilityDef
        {
            Name = "Soul Harvest", IconItem = "Bloodbag", RankLevels = harvest,
            Describe = r => $"Channel: drain an enemy's soul for 3s, {AbilityKit.Dmg(32f, harvest, r):0} spirit damage in all, healing yourself for 60% of it.",
            Cooldown = 12f, ResourceCost = 25f, ChannelTime = 3f, TickInterval = 1f,
            Execute = (p, rank) => { harvestTarget = Combat.FrontTarget(p, 30f, 30f); if (harvestTarget == null) { NeedTarget(p); return false; } return true; },
            ChannelTick = (p, rank) => {
                var t = harvestTarget;
                // A tick returns false when the target is gone, dead, or more than 35 m away,
                // which is 5 m beyond the 30 m pick range.
                if (t == null || t.IsDead() || Vector3.Distance(t.transform.position, p.transform.position) > 35f) return false;
                // The total is split in three, one part per tick of the 3s channel at 1s
                // intervals. For example, a total of 90 gives 30 per tick and a heal of
                // HealAmount(p, 18).
                var damage = AbilityKit.Dmg(32f, harvest, rank) * Amp(p, "Soul Harvest") / 3f;
                Combat.Direct(p, t, damage, 0f, false, false, Combat.Dmg.Spirit, Skills.SkillType.ElementalMagic);
                p.Heal(Combat.HealAmount(p, damage * 0.6f), true);
                SpellFx.HitOn(p, t);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Norns' Embrace", IconItem = "TrophyModer", RankLevels = new[] { 56 },
            Description = "You and allies within 20 m heal 40% of max health over 12s.",
            Cooldown = 180f, ResourceCost = 60f, CastTime = 2f,
            Execute = (p, rank) => {
                foreach (var a in Combat.PlayersNear(p, 20f))
                    Combat.HotOn(p, a, a.GetMaxHealth() * 0.4f / Combat.HealAmount(p, 1f), 6, 2f);
                return true;
            }
        });
    }

    /// <summary>
    /// Appends the Stormcaller's abilities. blizzardAt and ragnarokAt are locals captured by their
    /// ability's Execute and ChannelTick: Execute picks the ground point once and every tick pulses
    /// there. Delayed strikes (Flamestrike, Meteor, Living Bomb) compute their damage at cast and
    /// apply it later through Combat.After.
    /// </summary>
    private static void AddStormcallerAbilities(ClassDef def)
    {
        var fire = AbilityKit.Ranks(1, 8);
        var frost = AbilityKit.Ranks(2, 8);
        var clap = AbilityKit.Ranks(5, 8);
        var flame = AbilityKit.Ranks(10, 8);
        var ignite = AbilityKit.Ranks(14, 8);
        var chain = AbilityKit.Ranks(16, 8);
        var nova = AbilityKit.Ranks(20, 8);
        var blizzard = AbilityKit.Ranks(30, 8);
        var meteor = AbilityKit.Ranks(36, 8);
        var bomb = AbilityKit.Ranks(48, 8);
        Vector3 blizzardAt = Vector3.zero;
        Vector3 ragnarokAt = Vector3.zero;

        def.Abilities.Add(new AbilityDef
        {
            Name = "Firebolt", IconItem = "StaffFireball", RankLevels = fire,
            Describe = r => $"Launch a bolt of fire at your target for {AbilityKit.Dmg(18f, fire, r) * (r <= 1 ? 1.1f : 1f):0} fire damage.",
            Cooldown = 0f, ResourceCost = 10f, CastTime = 1.5f, Range = 30f,
            Execute = (p, rank) => {
                // Rank 1 deals 110% of the base and later ranks the plain Dmg value; Describe uses
                // the same factor.
                var dmg = AbilityKit.Dmg(18f, fire, rank) * (rank <= 1 ? 1.1f : 1f) * Amp(p, "Firebolt");
                System.Action<Character> burn = null;
                // Burn: each hit starts a SpellDot of 20% over 2 ticks, 2s apart.
                if (MasteryTrees.Has(p, "Firebolt.Burn")) burn = hit => SpellDot(p, hit, dmg * 0.2f, 2, 2f);
                return Combat.Bolt(p, "StaffFireball", dmg, Combat.Dmg.Fire, 40f, 40f, burn, 1.2f);
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Frost Lance", IconItem = "StaffIceShards", RankLevels = frost,
            Describe = r => $"A lance of ice for {AbilityKit.Dmg(14f, frost, r) * 0.85f:0} frost damage. Frost slows the target for 3s.",
            Cooldown = 0f, ResourceCost = 10f, CastTime = 1.5f, Range = 30f,
            Execute = (p, rank) => {
                // The 0.85 factor applies at every rank, and Describe uses it too.
                var dmg = AbilityKit.Dmg(14f, frost, rank) * 0.85f * Amp(p, "Frost Lance");
                System.Action<Character> burst = null;
                // Shatter only adds half damage, as one quick tick, if the enemy is staggering at
                // the moment of impact.
                if (MasteryTrees.Has(p, "Frost Lance.Shatter"))
                    burst = hit => { if (hit.IsStaggering()) { SpellDot(p, hit, dmg * 0.5f, 1, 0.05f); SpellFx.HitOn(p, hit); } };
                return Combat.Bolt(p, "StaffIceShards", dmg, Combat.Dmg.Frost, 50f, 40f, burst);
            }
        });

        // ResourceGain gives the 35 Mana; Execute only succeeds.
        def.Abilities.Add(new AbilityDef
        {
            Name = "Mana Siphon", IconItem = "Eitr", RankLevels = new[] { 4 },
            Description = "Draw power from the air: restore 35 Mana.",
            Cooldown = 45f, ResourceGain = 35f,
            Execute = (p, rank) => true
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Thunderclap", IconItem = "Thunderstone", RankLevels = clap,
            Describe = r => $"Lightning bursts from you: {AbilityKit.Dmg(22f, clap, r):0} damage to enemies within 5 m, knocking them back.",
            Cooldown = 10f, ResourceCost = 25f,
            Execute = (p, rank) => {
                // Area returns the number of enemies hit. Zero means nobody was within 5 m and the
                // cast fails.
                if (Combat.Area(p, p.transform.position, 5f, AbilityKit.Dmg(22f, clap, rank) * Amp(p, "Thunderclap"), 60f, false, Combat.Dmg.Lightning, Skills.SkillType.ElementalMagic) == 0) { NeedTarget(p); return false; }
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Blink", IconItem = "Feathers", RankLevels = new[] { 6 },
            Description = "Vanish and reappear a short distance ahead. Can't be used while swimming.",
            NotWhileSwimming = true, Cooldown = 15f, ResourceCost = 10f,
            Execute = (p, rank) => {
                // Clap uses Thunderclap's 22 base at the player's level through DmgAt,
                // Thunderclap's Amp, half strength, radius 4. It fires at the starting spot,
                // because the push comes after.
                if (MasteryTrees.Has(p, "Blink.Clap"))
                {
                    var dmg = 22f * AbilityKit.DmgAt(ProgressionData.Get(p).Level) * Amp(p, "Thunderclap") * 0.5f;
                    if (Combat.Area(p, p.transform.position, 4f, dmg, 40f, false, Combat.Dmg.Lightning, Skills.SkillType.ElementalMagic) > 0)
                        AbilityFx.Cleave(p);
                }
                // Pushes forward with 1.6 times the configured DashForce.
                p.ApplyPushback(p.transform.forward, Plugin.DashForce.Value * 1.6f);
                // The tick effect plays 0.3s later, at wherever the caster is by then.
                Combat.After(0.3f, () => { if (p != null) SpellFx.TickAt(p, p.transform.position); });
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Rime Shell", IconItem = "FreezeGland", RankLevels = new[] { 8 },
            Describe = r => "A shell of ice absorbs the next 42 damage (more with level and Intellect) for 20s. Meanwhile hits can't stagger or push you back." + AllyBuffs.Tip,
            Cooldown = 35f, ResourceCost = 30f,
            Execute = (p, rank) => {
                var level = ProgressionData.Get(p).Level;
                // Same pattern as Spirit Ward, with a 42 base and 20s.
                var amount = Combat.HealAmount(p, 42f * AbilityKit.HealAt(level)) * HealAmp(p, "Rime Shell");
                var gave = AllyBuffs.GiveToTarget(p, "rimeshell", amount, 20f);
                if (!gave) { Combat.AddAbsorb(amount, 20f); Combat.Steady(20f); }
                // Nova staggers enemies within 5 m even when the shell went to an ally.
                if (MasteryTrees.Has(p, "Rime Shell.Nova"))
                    foreach (var e in AbilityKit.EnemiesNear(p, p.transform.position, 5f))
                        e.Stagger((e.transform.position - p.transform.position).normalized);
                // The buff display shows only when the caster kept the shell.
                if (!gave) AbilityFx.ShowBuffPublic(p, "rimeshell", "Rime Shell", "Absorbs damage", "FreezeGland", 20f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Flamestrike", IconItem = "SurtlingCore", RankLevels = flame,
            Describe = r => $"Fire falls on your target (or where you aim, up to 30 m) after 1s: {AbilityKit.Dmg(32f, flame, r):0} fire damage to enemies within 5 m.",
            Cooldown = 14f, ResourceCost = 40f,
            Execute = (p, rank) => {
                var point = Combat.GroundTarget(p, 30f);
                // Damage is fixed at cast, so changes to Amp during the 1s wait don't apply.
                var dmg = AbilityKit.Dmg(32f, flame, rank) * Amp(p, "Flamestrike");
                SpellFx.Ground(p, point, 5f, 1.1f);   // mark it now: the damage lands a second from now
                Combat.After(1f, () => {
                    SpellFx.BurstAt(p, point, 5f);
                    // An empty area only produces a message; the cast has already succeeded.
                    if (Combat.Area(p, point, 5f, dmg, 20f, false, Combat.Dmg.Fire, Skills.SkillType.ElementalMagic) == 0) p.Message(MessageHud.MessageType.TopLeft, "Flamestrike hit nothing");
                });
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Storm Lance", IconItem = "StaffLightning", RankLevels = new[] { 12 },
            Description = "A lance of pure lightning for 80 damage (grows with level).",
            Cooldown = 18f, ResourceCost = 45f, CastTime = 1.5f, Range = 30f,
            Execute = (p, rank) => {
                var level = ProgressionData.Get(p).Level;
                // The damage is 50 times DmgAt(level) times Amp, from the player's level, not a
                // rank array. If Bolt fails, false comes back before the Reset mastery can fire.
                if (!Combat.Bolt(p, "StaffLightning", 50f * AbilityKit.DmgAt(level) * Amp(p, "Storm Lance"), Combat.Dmg.Lightning, 60f, 40f)) return false;
                // Reset: a successful lance clears Thunderclap's cooldown.
                if (MasteryTrees.Has(p, "Storm Lance.Reset")) AbilityRunner.ResetCooldown("Thunderclap");
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Ignite", IconItem = "Torch", RankLevels = ignite,
            Describe = r => $"Set an enemy up to 30 m away ablaze: {AbilityKit.Dmg(30f, ignite, r):0} fire damage over 8s.",
            Cooldown = 8f, ResourceCost = 15f, Range = 30f,
            Execute = (p, rank) => {
                var target = Combat.FrontTarget(p, 30f, 30f);
                if (target == null) { NeedTarget(p); return false; }
                var total = AbilityKit.Dmg(30f, ignite, rank) * Amp(p, "Ignite");
                // 4 ticks 2s apart make the 8s.
                SpellDot(p, target, total, 4, 2f);
                SpellFx.HitOn(p, target);
                // Ignite.Spread
                if (MasteryTrees.Has(p, "Ignite.Spread"))
                    foreach (var e in AbilityKit.EnemiesNear(p, target.transform.position, 4f))
                        if (e != target) { SpellDot(p, e, total, 4, 2f); SpellFx.HitOn(p, e, target.GetCenterPoint()); }
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Chain Lightning", IconItem = "Thunderstone", RankLevels = chain,
            Describe = r => $"Lightning jumps between up to 3 enemies: {AbilityKit.Dmg(20f, chain, r):0}, then 80% and 60% of that.",
            Cooldown = 6f, ResourceCost = 25f, CastTime = 2f, Range = 30f,
            Execute = (p, rank) => {
                var target = Combat.FrontTarget(p, 30f, 30f);
                if (target == null) { NeedTarget(p); return false; }
                var dmg = AbilityKit.Dmg(20f, chain, rank) * Amp(p, "Chain Lightning");
                // Fork allows 4 entries, otherwise 3, and fall has four entries to cover both. For
                // example, 100 deals 100, 80, 60 and, with Fork, 40.
                var jumps = AbilityKit.Chain(p, target, MasteryTrees.Has(p, "Chain Lightning.Fork") ? 4 : 3, 8f);
                var fall = new[] { 1f, 0.8f, 0.6f, 0.4f };
                for (var i = 0; i < jumps.Count; i++)
                {
                    var hop = jumps[i];
                    var amount = dmg * fall[i];
                    // No origin is passed for the first hop; each later hop starts from the
                    // previous one's center, read at cast.
                    var prev = i > 0 ? (Vector3?)jumps[i - 1].GetCenterPoint() : null;
                    // The delay is 0.15s per step, so hop 0 is also scheduled, with delay 0. A hop
                    // that died or is gone before its turn is skipped.
                    Combat.After(0.15f * i, () => { if (hop != null && !hop.IsDead()) { Combat.Direct(p, hop, amount, 10f, false, false, Combat.Dmg.Lightning, Skills.SkillType.ElementalMagic); SpellFx.HitOn(p, hop, prev); } });
                }
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Frost Nova", IconItem = "FreezeGland", RankLevels = nova,
            Describe = r => $"A burst of frost hits enemies within 6 m for {AbilityKit.Dmg(14f, nova, r):0} and staggers them" + (CrowdControl.AbilityCc ? ", rooting them for 2s." : "."),
            Cooldown = 20f, ResourceCost = 25f,
            Execute = (p, rank) => {
                // The enemy list is taken once and reused for the stagger, the root and Chill;
                // Area picks its own targets for the damage.
                var cold = AbilityKit.EnemiesNear(p, p.transform.position, 6f);
                if (cold.Count == 0) { NeedTarget(p); return false; }
                foreach (var e in cold) e.Stagger((e.transform.position - p.transform.position).normalized);
                // The root only applies when CrowdControl.AbilityCc is on, as the description also
                // says.
                if (CrowdControl.AbilityCc) foreach (var e in cold) CrowdControl.Apply(p, e, CcCategory.Root, 2f);
                Combat.Area(p, p.transform.position, 6f, AbilityKit.Dmg(14f, nova, rank) * Amp(p, "Frost Nova"), 20f, false, Combat.Dmg.Frost, Skills.SkillType.ElementalMagic);
                if (MasteryTrees.Has(p, "Frost Nova.Chill"))
                    foreach (var e in cold) AbilityKit.ApplyDebuff(e, "numbingcold", 1f, 0.85f, 6f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Galdr Focus", IconItem = "Feathers", RankLevels = new[] { 24 },
            Description = "+12 Intellect for 30 minutes.",
            Cooldown = 5f, ResourceCost = 20f,
            Execute = (p, rank) => {
                // Not a shareable strength buff in AddBuffStats: "galdrfocus" adds a flat +12
                // Intellect while it is active.
                Buff(p, "galdrfocus", "Galdr Focus", "+12 Intellect", "Feathers", 1800f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Blizzard", IconItem = "TrophyCultist", RankLevels = blizzard,
            Describe = r => $"Channel: ice storms over your target (or where you aim) for 6s: {AbilityKit.Dmg(9f, blizzard, r):0} frost damage each second within 6 m.",
            Cooldown = 25f, ResourceCost = 50f, ChannelTime = 6f, TickInterval = 1f,
            Execute = (p, rank) => { blizzardAt = Combat.GroundTarget(p, 30f); SpellFx.Ground(p, blizzardAt, 6f, AbilityRunner.HastedLength(6f)); return true; },
            ChannelTick = (p, rank) => {
                AbilityKit.AreaPulse(p, blizzardAt, 6f, AbilityKit.Dmg(9f, blizzard, rank) * Amp(p, "Blizzard"), Combat.Dmg.Frost, Skills.SkillType.ElementalMagic, true);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Meteor", IconItem = "Obsidian", RankLevels = meteor,
            Describe = r => $"A meteor strikes your target (or where you aim) after 2s: {AbilityKit.Dmg(70f, meteor, r):0} fire damage within 6 m.",
            Cooldown = 30f, ResourceCost = 60f, CastTime = 1.5f,
            Execute = (p, rank) => {
                var point = Combat.GroundTarget(p, 35f);
                // Damage is fixed at cast. The main strike and the Burn mastery's 4 pulses at 15%
                // are both scheduled for 2s later at the same point.
                var dmg = AbilityKit.Dmg(70f, meteor, rank) * Amp(p, "Meteor");
                SpellFx.Ground(p, point, 6f, 2.1f);   // mark it now, like Flamestrike: the strike lands in 2s
                Combat.After(2f, () => { SpellFx.BurstAt(p, point, 6f); Combat.Area(p, point, 6f, dmg, 50f, false, Combat.Dmg.Fire, Skills.SkillType.ElementalMagic); });
                if (MasteryTrees.Has(p, "Meteor.Burn"))
                    Combat.After(2f, () => AbilityKit.RepeatArea(p, point, 6f, dmg * 0.15f, 4, 1f, Combat.Dmg.Fire, Skills.SkillType.ElementalMagic, true));
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Arcane Ward", IconItem = "Crystal", RankLevels = new[] { 40 },
            Description = "Become immune to all damage for 4s.",
            Cooldown = 120f, ResourceCost = 20f,
            Execute = (p, rank) => { Buff(p, "arcaneward", "Arcane Ward", "Immune to damage", "Crystal", 4f); return true; }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Living Bomb", IconItem = "SurtlingCore", RankLevels = bomb,
            Describe = r => $"An enemy burns for {AbilityKit.Dmg(20f, bomb, r):0} over 6s, then explodes for {AbilityKit.Dmg(36f, bomb, r):0} to enemies within 5 m.",
            Cooldown = 12f, ResourceCost = 30f,
            Execute = (p, rank) => {
                var target = Combat.FrontTarget(p, 30f, 30f);
                if (target == null) { NeedTarget(p); return false; }
                // Amp is read once and scales both the burn and the later blast.
                var burn = Amp(p, "Living Bomb");
                // 3 ticks 2s apart make the 6s burn.
                SpellDot(p, target, AbilityKit.Dmg(20f, bomb, rank) * burn, 3, 2f);
                var blast = AbilityKit.Dmg(36f, bomb, rank) * burn;
                // The blast fires at 6.2s, just after the last burn tick, centered on the target's
                // position at that moment. Only null is checked, so a target that died but still
                // exists still explodes.
                Combat.After(6.2f, () => {
                    if (target == null) return;
                    SpellFx.BurstAt(p, target.transform.position, 5f);
                    Combat.Area(p, target.transform.position, 5f, blast, 30f, false, Combat.Dmg.Fire, Skills.SkillType.ElementalMagic);
                });
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Ragnarök", IconItem = "TrophyFader", RankLevels = new[] { 56 },
            Description = "Channel: call down the end of the world on your target, 8 lightning strikes over 4s, each hitting within 5 m.",
            Cooldown = 180f, ResourceCost = 80f, ChannelTime = 4f, TickInterval = 0.5f,
            Execute = (p, rank) => { ragnarokAt = Combat.GroundTarget(p, 35f); SpellFx.Ground(p, ragnarokAt, 5f, AbilityRunner.HastedLength(4f)); return true; },
            ChannelTick = (p, rank) => {
                // The strike damage uses DmgAt(56), a fixed level, not the caster's. 0.5s ticks
                // over a 4s channel give the 8 strikes.
                AbilityKit.AreaPulse(p, ragnarokAt, 5f, 35f * AbilityKit.DmgAt(56) * Amp(p, "Ragnarök"), Combat.Dmg.Lightning, Skills.SkillType.ElementalMagic, true);
                return true;
            }
        });
    }

    /// <summary>
    /// Appends the Warrior's abilities. Rage is gained through ResourceGain on Provoke, Battle Cry,
    /// Rush and Berserker Rage. Second Wind and Deathblow read ClassResource.Current to spend
    /// everything above their base cost.
    /// </summary>
    private static void AddWarriorAbilities(ClassDef def)
    {
        var cleave = AbilityKit.Ranks(1, 8);
        var crush = AbilityKit.Ranks(2, 8);
        var gash = AbilityKit.Ranks(8, 8);
        var deathblow = AbilityKit.Ranks(14, 8);
        var bash = AbilityKit.Ranks(16, 8);
        var twin = AbilityKit.Ranks(18, 8);
        var whirl = AbilityKit.Ranks(20, 8);
        var sunder = AbilityKit.Ranks(36, 8);
        var leap = AbilityKit.Ranks(48, 8);

        def.Abilities.Add(new AbilityDef
        {
            Name = "Cleave", Needs = AbilityDef.Gear.Melee, IconItem = "Battleaxe", RankLevels = cleave,
            Describe = r => $"Strike all enemies around you for 60% weapon damage + {AbilityKit.Dmg(12f, cleave, r):0}.",
            Cooldown = 8f, ResourceCost = 25f, HasteCharges = true,
            Execute = (p, rank) => {
                // The Mastery stat is read as a percentage: 20 gives 1.2.
                var scale = 1f + StatCalculator.Mastery(StatCalculator.Get(p)) / 100f;
                // A bonecrusher set count of 2 or more gives 15% more damage; 4 or more also gives
                // 4 Rage per enemy hit.
                var crusher = Specials.SetCount(p, "bonecrusher");
                // The Cleave mastery bonus is percent points: 10 gives 1.1.
                var bonus = (crusher >= 2 ? 1.15f : 1f) * (1f + MasteryTrees.Sum(p, Fx.AbilityDamage, "Cleave") / 100f);
                var radius = MasteryTrees.Has(p, "Cleave.Wide") ? 5f : 3.5f;
                // For example, weapon 50 and a Dmg part of 12 give 50*0.6+12 = 42; a scale of 1.2
                // and a bonus of 1.15 make 42*1.2*1.15 = 57.96.
                var damage = (AbilityKit.WeaponDamage(p) * 0.6f + AbilityKit.Dmg(12f, cleave, rank)) * scale * bonus;
                // The enemy list is taken before the hit, so Bleed later covers the enemies that
                // were in range at cast.
                var inRange = AbilityKit.EnemiesNear(p, p.transform.position, radius);
                var hits = Combat.Area(p, p.transform.position, radius, damage, 40f, false, Combat.Dmg.Slash, Skills.SkillType.None);
                // With no hits the cast fails, before any mastery effect runs.
                if (hits == 0) { NeedTarget(p); return false; }
                // Cleave.Bleed: every enemy in range keeps bleeding
                if (MasteryTrees.Has(p, "Cleave.Bleed"))
                    foreach (var e in inRange) Combat.Dot(e, damage * 0.30f / 6f, 6, 1f);
                // Cleave.Echo: a moment after, the blow comes again, at half
                if (MasteryTrees.Has(p, "Cleave.Echo"))
                    Combat.After(0.5f, () => { if (p != null && !p.IsDead() && Combat.Area(p, p.transform.position, radius, damage * 0.5f, 20f, false, Combat.Dmg.Slash, Skills.SkillType.None) > 0) SpellFx.Replay(p); });
                // Cleave.Twin: the other hand swings too, at 60% of the off hand and its off-hand share, once
                if (MasteryTrees.Has(p, "Cleave.Twin") && DualWield.Active(p))
                {
                    // The off hand uses its own item damage at 60%, adds the same Dmg part, then
                    // the same scale and bonus, then 0.6 and OffhandFactor. For example, offhand
                    // 30 gives (18+12)*1.2*1.15*0.6 = 24.84 before OffhandFactor.
                    var twinDamage = (AbilityKit.ItemDamage(DualWield.Offhand(p)) * 0.6f + AbilityKit.Dmg(12f, cleave, rank)) * scale * bonus * 0.6f * DualWield.OffhandFactor(p);
                    Combat.After(0.25f, () => {
                        if (p == null || p.IsDead()) return;
                        var other = Combat.Area(p, p.transform.position, radius, twinDamage, 20f, false, Combat.Dmg.Slash, Skills.SkillType.None);
                        // OnOffhandHit runs once per enemy the delayed sweep hit.
                        for (var i = 0; i < other; i++) DualWield.OnOffhandHit(p);
                    });
                }
                // 4 Rage per enemy hit by the first sweep only: 3 hits give 12.
                if (crusher >= 4) ClassResource.Gain(4f * hits);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Crushing Blow", Needs = AbilityDef.Gear.Melee, IconItem = "SledgeStagbreaker", RankLevels = crush,
            Describe = r => $"Your next melee hit within 8s deals +{40 + 10 * (r - 1)}% damage.",
            Cooldown = 5f, ResourceCost = 15f,
            Execute = (p, rank) => {
                // The bonus is 0.4 at rank 1 and 0.1 more per rank, so rank 5 gives 0.8; Describe
                // uses the same formula.
                Combat.AddEmpower(new Combat.Empower { Id = "crushingblow", Kind = Combat.NextHit.Melee, DamageBonus = 0.4f + 0.1f * (rank - 1) }, 8f);
                AbilityFx.ShowBuffPublic(p, "crushingblow", "Crushing Blow", "Your next melee hit deals extra damage", "SledgeStagbreaker", 8f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Provoke", IconItem = "TrophyGoblinBrute", RankLevels = new[] { 3 },
            Description = "Force enemies within 10 m to attack you. Generates 10 Rage.",
            Cooldown = 8f, ResourceGain = 10f,
            Execute = (p, rank) => {
                // Same as Challenge; Rage comes from ResourceGain, not from here.
                var taunted = Combat.Taunt(p, 10f);
                if (taunted == 0) { NeedTarget(p); return false; }
                p.Message(MessageHud.MessageType.TopLeft, $"{taunted} enem{(taunted == 1 ? "y" : "ies")} provoked");
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Battle Cry", IconItem = "TrophyEikthyr", RankLevels = new[] { 4 },
            Description = "+25% damage for 15s. Generates 30 Rage.",
            Cooldown = 45f, ResourceGain = 30f,
            Execute = (p, rank) => {
                // The duration is 15s plus "BattleCry" mastery seconds, scaled by SpecMastery.
                // Buffs.Add is called directly instead of Buff, so there is no shareable offer and
                // no StatCalculator.Invalidate here.
                var duration = (15f + MasteryTrees.Sum(p, Fx.BuffDuration, "BattleCry")) * SpecMastery.BattleCryDuration(p);
                Buffs.Add("battlecry", duration);
                AbilityFx.ShowBuffPublic(p, "battlecry", "Battle Cry", "+25% damage", "TrophyEikthyr", duration);
                // Battle Cry masteries: a heal on the cry, a daunting cry, a rallying cry for the group
                var heals = MasteryTrees.Sum(p, Fx.AbilityHeal, "BattleCry");
                // The heal is a percentage of max health: a mastery sum of 10 heals 10%.
                if (heals > 0f) p.Heal(p.GetMaxHealth() * heals / 100f, true);
                if (MasteryTrees.Has(p, "Battle Cry.Daunt"))
                    foreach (var e in AbilityKit.EnemiesNear(p, p.transform.position, 8f))
                        AbilityKit.ApplyDebuff(e, "dauntingcry", 1f, 0.9f, 10f);
                if (MasteryTrees.Has(p, "Battle Cry.Group"))
                {
                    // Group: players within 15 m heal 8% of their own max health, then Rally's
                    // names are listed if there are any.
                    foreach (var a in Combat.PlayersNear(p, 15f)) a.Heal(a.GetMaxHealth() * 0.08f, true);
                    var helped = AllyBuffs.Rally(p, 15f);
                    if (helped.Count > 0) p.Message(MessageHud.MessageType.TopLeft, "Rallying Cry on " + string.Join(", ", helped.ToArray()));
                }
                // Rage from the mastery sum, which can be 0.
                ClassResource.Gain(MasteryTrees.Sum(p, Fx.AbilityResource, "BattleCry"));
                // Echoing Cry: the unique resets Cleave
                if (Specials.HasUnique(p, "echoingcry"))
                    AbilityRunner.ResetCooldown("Cleave");
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Deep Breath", IconItem = "MeadStaminaMinor", RankLevels = new[] { 5 },
            Description = "Spend 30 Rage to catch your breath: restore 40% of your stamina.",
            Cooldown = 40f, ResourceCost = 30f, OffGlobalCooldown = true,
            Execute = (p, rank) => {
                // Stamina within 0.5 of max counts as full, and the cast fails.
                if (p.GetStamina() >= p.GetMaxStamina() - 0.5f) { p.Message(MessageHud.MessageType.TopLeft, "Your stamina is already full"); return false; }
                p.AddStamina(p.GetMaxStamina() * 0.4f); return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Rush", Needs = AbilityDef.Gear.Melee, IconItem = "TrophyBoar", RankLevels = new[] { 6 },
            Description = "Rush at an enemy up to 15 m in front of you and stagger it. Generates 20 Rage.",
            Cooldown = 20f, ResourceGain = 20f,
            Execute = (p, rank) => {
                var target = Combat.FrontTarget(p, 15f, 40f);
                if (target == null) { NeedTarget(p); return false; }
                // The height difference is dropped, so the rush runs flat.
                var away = target.transform.position - p.transform.position; away.y = 0f;
                // The force scales with distance / 6, clamped to 0.6–2.2. For example, 15 m gives
                // 2.5, clamped to 2.2, and 3 m gives 0.5, raised to 0.6.
                p.ApplyPushback(away.normalized, Plugin.DashForce.Value * Mathf.Clamp(away.magnitude / 6f, 0.6f, 2.2f));
                Combat.After(0.4f, () => {
                    // After 0.4s the hit lands only if the target still lives and is within 5 m.
                    // The stagger uses the direction from cast time.
                    if (target == null || target.IsDead() || Vector3.Distance(target.transform.position, p.transform.position) > 5f) return;
                    target.Stagger(away.normalized);
                    Combat.Direct(p, target, AbilityKit.WeaponDamage(p) * 0.3f, 20f, false, false, Combat.Dmg.Slash, Skills.SkillType.None);
                    SpellFx.HitOn(p, target);
                });
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Gash", Needs = AbilityDef.Gear.Melee, IconItem = "KnifeFlint", RankLevels = gash,
            Describe = r => $"Wound the enemy in front of you: 30% weapon damage and a bleed for {AbilityKit.Dmg(30f, gash, r):0} over 6s.",
            Cooldown = 10f, ResourceCost = 15f,
            Execute = (p, rank) => {
                var target = Combat.FrontTarget(p, 3.5f, 60f);
                if (target == null) { NeedTarget(p); return false; }
                Combat.Direct(p, target, AbilityKit.WeaponDamage(p) * 0.3f, 5f, false, false, Combat.Dmg.Slash, Skills.SkillType.None);
                // Combat.Dot is used here, not SpellDot, so no spell power is applied: the total
                // is split over 6 ticks, 1s apart. For example, a total of 30 is 5 per tick.
                Combat.Dot(target, AbilityKit.Dmg(30f, gash, rank) * Amp(p, "Gash") / 6f, 6, 1f);
                SpellFx.HitOn(p, target);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Second Wind", IconItem = "MeadHealthMinor", RankLevels = new[] { 10 },
            Description = "Spend all your rage (at least 20) to heal: 10% of max health at 20 rage, rising to 60% at a full bar.",
            Cooldown = 90f, ResourceCost = 20f,
            Execute = (p, rank) => {
                // Rage is read before anything is spent here.
                var rage = ClassResource.Current;
                // Max is at least 21, so the divisor max - 20 is at least 1.
                var max = Mathf.Max(21f, ClassResource.Max);
                // For example, 60 Rage out of 100 gives (60-20)/80 = 0.5, so the heal is 10% + 25%
                // = 35% of max health, plus the SecondWind mastery percent.
                var fraction = Mathf.Clamp01((rage - 20f) / (max - 20f));
                // The base cost of 20 lowered by any CostReduction, never below 0.
                var cost = Mathf.Max(0f, 20f - MasteryTrees.CostReduction(p, "Second Wind"));
                // Spends everything above that cost: 60 Rage with cost 20 spends 40.
                ClassResource.Spend(Mathf.Max(0f, rage - cost));
                p.Heal(p.GetMaxHealth() * (0.1f + 0.5f * fraction + MasteryTrees.Sum(p, Fx.AbilityHeal, "SecondWind") / 100f), true);
                SpellFx.HitOn(p, p);
                // Second Wind.Group: nearby allies heal too
                if (MasteryTrees.Has(p, "Second Wind.Group"))
                    foreach (var ally in Combat.PlayersNear(p, 10f))
                        if (ally != p) { ally.Heal(ally.GetMaxHealth() * 0.15f, true); SpellFx.HitOn(p, ally); }
                // secondbreath gives 50 Rage after the spend above.
                if (Specials.HasUnique(p, "secondbreath")) ClassResource.Gain(50f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Stand Firm", IconItem = "ShieldBronzeBuckler", RankLevels = new[] { 12 },
            Description = "Take 40% less damage for 8s.",
            Cooldown = 120f,
            Execute = (p, rank) => { Buff(p, "standfirm", "Stand Firm", "40% less damage taken", "ShieldBronzeBuckler", 8f); return true; }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Deathblow", Needs = AbilityDef.Gear.Melee, IconItem = "AxeBlackMetal", RankLevels = deathblow,
            Describe = r => $"Strike an enemy below 25% health for 100% weapon damage + {AbilityKit.Dmg(30f, deathblow, r):0}, +2% per extra Rage. Uses all your Rage.",
            Cooldown = 6f, ResourceCost = 30f,
            Execute = (p, rank) => {
                var target = Combat.FrontTarget(p, 3.5f, 60f);
                if (target == null) { NeedTarget(p); return false; }
                if (target.GetHealthPercentage() > 0.25f) { p.Message(MessageHud.MessageType.TopLeft, "Target must be below 25% health"); return false; }
                // Only Rage above the 30 base cost counts as extra, never below 0.
                var extra = Mathf.Max(0f, ClassResource.Current - 30f);
                ClassResource.Spend(extra);
                // Each extra point adds 2%: 70 Rage gives 40 extra and a factor of 1.8. The target
                // has to be at 25% health or below.
                Combat.Direct(p, target, (AbilityKit.WeaponDamage(p) + AbilityKit.Dmg(30f, deathblow, rank)) * (1f + 0.02f * extra) * Amp(p, "Deathblow"), 30f, false, false, Combat.Dmg.Slash, Skills.SkillType.None);
                SpellFx.HitOn(p, target);
                // Deathblow.Refund: a kill gives the rage back and resets the cooldown
                if (MasteryTrees.Has(p, "Deathblow.Refund"))
                    Combat.After(0.5f, () => { if (target == null || target.IsDead() || target.GetHealth() <= 0f) { ClassResource.Gain(30f + extra); AbilityRunner.ResetCooldown("Deathblow"); } });
                // Refund, scheduled above for 0.5s later, gives back 30 plus the extra and resets
                // the cooldown when the target is gone, dead or at 0 health.
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Shield Bash", Needs = AbilityDef.Gear.Shield, IconItem = "ShieldBanded", RankLevels = bash,
            Describe = r => $"Bash the enemy in front of you with your shield: 50% weapon damage + {AbilityKit.Dmg(10f, bash, r):0} and a stagger" + (CrowdControl.AbilityCc ? ", stunning it for 1.5s" : "") + ". Needs a shield.",
            Cooldown = 12f, ResourceCost = 10f,
            Execute = (p, rank) => {
                var target = Combat.FrontTarget(p, 3.5f, 60f);
                if (target == null) { NeedTarget(p); return false; }
                // 50% of weapon damage plus the bash part, blunt, then a stagger away from the
                // caster.
                Combat.Direct(p, target, (AbilityKit.WeaponDamage(p) * 0.5f + AbilityKit.Dmg(10f, bash, rank)) * Amp(p, "Shield Bash"), 40f, false, false, Combat.Dmg.Blunt, Skills.SkillType.None);
                target.Stagger((target.transform.position - p.transform.position).normalized);
                // The stun applies only when CrowdControl.AbilityCc is on; Describe adds the stun
                // text under the same condition.
                if (CrowdControl.AbilityCc) CrowdControl.Apply(p, target, CcCategory.Stun, 1.5f);
                if (MasteryTrees.Has(p, "Shield Bash.Weaken")) AbilityKit.ApplyDebuff(target, "shieldslam", 1f, 0.8f, 8f);
                SpellFx.HitOn(p, target);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Twin Strike", Needs = AbilityDef.Gear.DualWeapon, IconItem = "AxeIron", RankLevels = twin,
            Describe = r => $"Strike the enemy in front of you with both weapons: 65% main-hand damage + {AbilityKit.Dmg(8f, twin, r):0}, then the off hand for 65% of its damage + {AbilityKit.Dmg(8f, twin, r):0} at your off-hand share. Needs two weapons of one type.",
            Cooldown = 6f, ResourceCost = 20f,
            Execute = (p, rank) => {
                var target = Combat.FrontTarget(p, 3.5f, 60f);
                if (target == null) { NeedTarget(p); return false; }
                // One Amp value scales both hands.
                var boost = Amp(p, "Twin Strike");
                Combat.Direct(p, target, (AbilityKit.WeaponDamage(p) * 0.65f + AbilityKit.Dmg(8f, twin, rank)) * boost, 10f, false, false, Combat.Dmg.Slash, Skills.SkillType.None);
                SpellFx.HitOn(p, target);
                // The off-hand damage is computed now and dealt 0.25s later, only if the caster
                // and the target both still live.
                var offhand = (AbilityKit.ItemDamage(DualWield.Offhand(p)) * 0.65f + AbilityKit.Dmg(8f, twin, rank)) * DualWield.OffhandFactor(p) * boost;
                Combat.After(0.25f, () => {
                    if (p == null || p.IsDead() || target == null || target.IsDead()) return;
                    Combat.Direct(p, target, offhand, 10f, false, false, Combat.Dmg.Slash, Skills.SkillType.None);
                    SpellFx.Replay(p);
                    SpellFx.HitOn(p, target);
                    DualWield.OnOffhandHit(p);
                });
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Whirlwind", Needs = AbilityDef.Gear.Melee, IconItem = "BattleaxeCrystal", RankLevels = whirl,
            Describe = r => $"Spin three times over 1.5s: each hits enemies within 4 m for 45% weapon damage + {AbilityKit.Dmg(6f, whirl, r):0}.",
            Cooldown = 10f, ResourceCost = 30f,
            Execute = (p, rank) => {
                if (AbilityKit.EnemiesNear(p, p.transform.position, 4f).Count == 0) { NeedTarget(p); return false; }
                // 3 pulses 0.5s apart give the 1.5s in the text, tagged with the Axes skill.
                AbilityKit.RepeatArea(p, null, 4f, (AbilityKit.WeaponDamage(p) * 0.45f + AbilityKit.Dmg(6f, whirl, rank)) * Amp(p, "Whirlwind"), 3, 0.5f, Combat.Dmg.Slash, Skills.SkillType.Axes, true);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Intimidating Shout", IconItem = "TrophyGoblinShaman", RankLevels = new[] { 24 },
            Description = "Enemies within 8 m deal 20% less damage for 12s.",
            Cooldown = 30f, ResourceCost = 15f,
            Execute = (p, rank) => {
                var near = AbilityKit.EnemiesNear(p, p.transform.position, 8f);
                if (near.Count == 0) { NeedTarget(p); return false; }
                // 0.8 in the second factor gives "20% less damage" for 12s.
                foreach (var e in near) AbilityKit.ApplyDebuff(e, "shout", 1f, 0.8f, 12f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Last Stand", IconItem = "MeadHealthMedium", RankLevels = new[] { 30 },
            Description = "Heal 30% of max health and take 25% less damage for 10s.",
            Cooldown = 180f,
            Execute = (p, rank) => {
                // The heal comes first, then Buff; the Shield mastery adds 20% of max health as an
                // absorb for 10s.
                p.Heal(p.GetMaxHealth() * 0.3f, true);
                Buff(p, "laststand", "Last Stand", "25% less damage taken", "MeadHealthMedium", 10f);
                // Last Stand.Shield: a shield for the same 10s
                if (MasteryTrees.Has(p, "Last Stand.Shield")) Combat.AddAbsorb(p.GetMaxHealth() * 0.2f, 10f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Sunder", Needs = AbilityDef.Gear.Melee, IconItem = "AxeIron", RankLevels = sunder,
            Describe = r => $"Strike for 40% weapon damage + {AbilityKit.Dmg(8f, sunder, r):0}; the target takes 15% more damage from you for 20s.",
            Cooldown = 6f, ResourceCost = 15f,
            Execute = (p, rank) => {
                var target = Combat.FrontTarget(p, 3.5f, 60f);
                if (target == null) { NeedTarget(p); return false; }
                Combat.Direct(p, target, (AbilityKit.WeaponDamage(p) * 0.4f + AbilityKit.Dmg(8f, sunder, rank)) * Amp(p, "Sunder"), 10f, false, false, Combat.Dmg.Slash, Skills.SkillType.None);
                // 1.15 in the first factor for 20s gives "15% more damage".
                AbilityKit.ApplyDebuff(target, "sunder", 1.15f, 1f, 20f);
                SpellFx.HitOn(p, target);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Berserker Rage", IconItem = "TrophyBjorn", RankLevels = new[] { 40 },
            Description = "For 12s: +25% damage and +20% Haste, but take 10% more damage. Generates 20 Rage.",
            Cooldown = 90f, ResourceGain = 20f,
            Execute = (p, rank) => {
                // The +20 Haste comes from AddBuffStats while "berserkerrage" is active.
                Buff(p, "berserkerrage", "Berserker Rage", "+25% damage, +20% Haste, +10% damage taken", "TrophyBjorn", 12f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Leap", Needs = AbilityDef.Gear.Melee, IconItem = "TrophyFenring", RankLevels = leap,
            Describe = r => $"Leap at an enemy up to 20 m away: on landing, enemies within 4 m take 80% weapon damage + {AbilityKit.Dmg(16f, leap, r):0} and stagger.",
            Cooldown = 25f, ResourceCost = 20f,
            Execute = (p, rank) => {
                var target = Combat.FrontTarget(p, 20f, 35f);
                if (target == null) { NeedTarget(p); return false; }
                // The height difference is dropped, then half a unit of up is added and the result
                // normalized, so the leap arcs.
                var away = target.transform.position - p.transform.position; away.y = 0f;
                // The force scales with distance / 5, clamped to 0.8–2.8. For example, 20 m gives
                // 4, clamped to 2.8.
                p.ApplyPushback((away.normalized + Vector3.up * 0.5f).normalized, Plugin.DashForce.Value * Mathf.Clamp(away.magnitude / 5f, 0.8f, 2.8f));
                // Damage is fixed at takeoff.
                var dmg = (AbilityKit.WeaponDamage(p) * 0.8f + AbilityKit.Dmg(16f, leap, rank)) * Amp(p, "Leap");
                Combat.After(0.6f, () => {
                    // At 0.6s the landing hits around wherever the caster is then, not around the
                    // target.
                    SpellFx.BurstAt(p, p.transform.position, 4f);
                    foreach (var e in AbilityKit.EnemiesNear(p, p.transform.position, 4f)) e.Stagger((e.transform.position - p.transform.position).normalized);
                    Combat.Area(p, p.transform.position, 4f, dmg, 30f, false, Combat.Dmg.Blunt, Skills.SkillType.None);
                    // Leap.Cry: landing keeps Battle Cry up for at least 8s
                    if (MasteryTrees.Has(p, "Leap.Cry"))
                    {
                        // Keeps whichever is longer: 3s left becomes 8s, and 12s stays 12s.
                        var left = Mathf.Max(8f, Buffs.Remaining("battlecry"));
                        Buffs.Add("battlecry", left);
                        AbilityFx.BattleCry(p, left);
                    }
                });
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Avatar of Tyr", IconItem = "TrophyDragonQueen", RankLevels = new[] { 56 },
            Description = "For 20s: +30% damage and take 20% less damage.",
            Cooldown = 180f,
            Execute = (p, rank) => { Buff(p, "avatar", "Avatar of Tyr", "+30% damage, 20% less damage taken", "TrophyDragonQueen", 20f); return true; }
        });
    }

    /// <summary>
    /// Appends the Ranger's abilities. Most shots are "next arrow" empowers added through
    /// Combat.AddEmpower with an id, a NextHit kind and a time limit, each shown as a public buff
    /// with the same id.
    /// </summary>
    private static void AddRangerAbilities(ClassDef def)
    {
        var aimed = AbilityKit.Ranks(2, 8);
        var venom = AbilityKit.Ranks(6, 8);
        var volley = AbilityKit.Ranks(12, 8);
        var mark = AbilityKit.Ranks(16, 8);
        var multi = AbilityKit.Ranks(24, 8);
        var trap = AbilityKit.Ranks(30, 8);
        var killing = AbilityKit.Ranks(48, 8);

        def.Abilities.Add(new AbilityDef
        {
            Name = "Dash", IconItem = "TrophyDeer", RankLevels = new[] { 1 },
            Description = "Leap forward a short distance.",
            Cooldown = 6f, ResourceCost = 24f, HasteCharges = true,
            Execute = (p, rank) => {
                var forward = p.transform.forward;
                // fleetfoot gives 2s of evasion on every dash.
                if (Specials.HasUnique(p, "fleetfoot")) Buffs.Add("evasion", 2f);
                // Uses the Fx overload of Has with an empty ability key.
                if (MasteryTrees.Has(p, Fx.DashBuffDamage, "")) Buffs.Add("hitandrun", 4f);
                // Evade adds 2s only when less than 2s remain, so a longer Evasion already running
                // is left alone.
                if (MasteryTrees.Has(p, "Dash.Evade") && Buffs.Remaining("evasion") < 2f) Buffs.Add("evasion", 2f);
                // The push is scaled by the DashDistance mastery sum as a percentage: 20 gives 1.2
                // times DashForce.
                p.ApplyPushback(forward, Plugin.DashForce.Value * (1f + MasteryTrees.Sum(p, Fx.DashDistance, "") / 100f));
                SpecMastery.OnMobilityAbility(p);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Aimed Shot", Needs = AbilityDef.Gear.Ranged, IconItem = "ArrowIron", RankLevels = aimed,
            Describe = r => $"Your next arrow within 10s deals +{60 + 12 * (r - 1)}% damage.",
            Cooldown = 6f, ResourceCost = 30f,
            Execute = (p, rank) => {
                // Splash mastery: half of weapon damage as splash, otherwise 0.
                var splash = MasteryTrees.Has(p, "Aimed Shot.Splash") ? AbilityKit.WeaponDamage(p) * 0.5f : 0f;
                // The bonus is 0.6 at rank 1 and 0.12 more per rank, so rank 3 gives 0.84;
                // Describe shows the same numbers as percentages.
                Combat.AddEmpower(new Combat.Empower { Id = "aimedshot", Kind = Combat.NextHit.Ranged, DamageBonus = 0.6f + 0.12f * (rank - 1), Splash = splash }, 10f);
                AbilityFx.ShowBuffPublic(p, "aimedshot", "Aimed Shot", "Your next arrow deals extra damage", "ArrowIron", 10f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Hunter's Focus", IconItem = "ArrowFire", RankLevels = new[] { 4 },
            Description = "+40% bow damage for 12s.",
            Cooldown = 40f, ResourceCost = 47f,
            Execute = (p, rank) => {
                // The same duration is used for the buff, hawkeye and the Volley empower.
                var duration = 12f + MasteryTrees.Sum(p, Fx.BuffDuration, "HuntersFocus");
                Buffs.Add("huntersfocus", duration);
                AbilityFx.ShowBuffPublic(p, "huntersfocus", "Hunter's Focus", "+40% bow damage", "BowFineWood", duration);
                if (Specials.HasUnique(p, "hawkeye")) Buffs.Add("hawkeye", duration);
                // Volley mastery: 3 charges of +30% on ranged hits within the same duration.
                if (MasteryTrees.Has(p, "Hunter's Focus.Volley"))
                    Combat.AddEmpower(new Combat.Empower { Id = "lethalfocus", Kind = Combat.NextHit.Ranged, DamageBonus = 0.3f, Charges = 3 }, duration);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Venom Arrow", Needs = AbilityDef.Gear.Ranged, IconItem = "ArrowPoison", RankLevels = venom,
            Describe = r => $"Your next arrow within 10s poisons the target for {AbilityKit.Dmg(25f, venom, r):0} damage over time.",
            Cooldown = 10f, ResourceCost = 24f,
            Execute = (p, rank) => {
                // Only the poison total is set; Amp is not applied to it.
                Combat.AddEmpower(new Combat.Empower { Id = "venomarrow", Kind = Combat.NextHit.Ranged, Poison = AbilityKit.Dmg(25f, venom, rank) }, 10f);
                AbilityFx.ShowBuffPublic(p, "venomarrow", "Venom Arrow", "Your next arrow poisons", "ArrowPoison", 10f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Concussive Shot", Needs = AbilityDef.Gear.Ranged, IconItem = "ArrowObsidian", RankLevels = new[] { 8 },
            Description = "Your next arrow within 10s staggers the target and knocks it back.",
            Cooldown = 15f, ResourceCost = 24f,
            Execute = (p, rank) => {
                Combat.AddEmpower(new Combat.Empower { Id = "concussive", Kind = Combat.NextHit.Ranged, Stagger = true }, 10f);
                AbilityFx.ShowBuffPublic(p, "concussive", "Concussive Shot", "Your next arrow staggers", "ArrowObsidian", 10f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Evasion", IconItem = "CapeTrollHide", RankLevels = new[] { 10 },
            Description = "Take 50% less damage for 6s.",
            Cooldown = 60f, ResourceCost = 35f,
            Execute = (p, rank) => {
                // 6s plus any BuffDuration mastery seconds.
                var duration = 6f + MasteryTrees.Sum(p, Fx.BuffDuration, "Evasion");
                Buffs.Add("evasion", duration);
                AbilityFx.ShowBuffPublic(p, "evasion", "Evasion", "50% less damage taken", "CapeDeerHide", duration);
                // Trap mastery: a 2.5 m fire trap at the caster's feet, using an 18 base at the
                // player's level and Explosive Trap's Amp, with no burn callback.
                if (MasteryTrees.Has(p, "Evasion.Trap"))
                    AbilityKit.Trap(p, p.transform.position, 2.5f, 18f * AbilityKit.DmgAt(ProgressionData.Get(p).Level) * Amp(p, "Explosive Trap"), Combat.Dmg.Fire, 1f, 30f, null);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Volley", Needs = AbilityDef.Gear.Ranged, IconItem = "ArrowNeedle", RankLevels = volley,
            Describe = r => $"Rain arrows on your target (or where you aim, up to 35 m): {AbilityKit.Dmg(18f, volley, r):0} damage to every enemy within 4 m.",
            Cooldown = 18f, ResourceCost = 53f,
            Execute = (p, rank) => {
                var point = Combat.GroundTarget(p, 35f);
                // Agility adds 0.5% per point: 40 Agility gives 1.2.
                var dmg = AbilityKit.Dmg(18f, volley, rank) * (1f + StatCalculator.Get(p)[StatType.Agility] * 0.5f / 100f) * Amp(p, "Volley");
                SpellFx.Ground(p, point, 4f, 0.6f);
                // The damage lands 0.5s after the ground mark, at the point chosen at cast.
                Combat.After(0.5f, () => {
                    SpellFx.BurstAt(p, point, 4f);
                    if (Combat.Area(p, point, 4f, dmg, 10f, true, Combat.Dmg.Slash, Skills.SkillType.None) == 0) p.Message(MessageHud.MessageType.TopLeft, "Volley hit nothing");
                });
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Field Dressing", IconItem = "LinenThread", RankLevels = new[] { 14 },
            Description = "Channel: bind your wounds, healing 6% of max health every second for 6s. You can walk slowly meanwhile.",
            Cooldown = 90f, ResourceCost = 35f, ChannelTime = 6f, TickInterval = 1f, CastWhileMoving = true,
            Execute = (p, rank) => true,
            ChannelTick = (p, rank) => {
                // 6% per tick over 6 ticks heals 36% of max health in all.
                p.Heal(p.GetMaxHealth() * 0.06f, true);
                SpellFx.TickAt(p, p.GetCenterPoint(), p);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Hunter's Mark", IconItem = "TrophyWolf", RankLevels = mark,
            Describe = r => $"Mark an enemy up to 40 m away: it takes {10 + 2 * (r - 1)}% more damage from you for 20s.",
            Cooldown = 10f, ResourceCost = 12f,
            Execute = (p, rank) => {
                var target = Combat.FrontTarget(p, 40f, 25f);
                if (target == null) { NeedTarget(p); return false; }
                // The taken factor is 1.1 at rank 1 and 0.02 more per rank, passed through
                // SpecMastery.MarkTaken. The 20s are scaled by MarkDuration.
                AbilityKit.ApplyDebuff(target, "huntersmark", SpecMastery.MarkTaken(p, 1.1f + 0.02f * (rank - 1)), 1f, 20f * SpecMastery.MarkDuration(p));
                // Venom: Combat.Dot of 30% weapon damage over 6 ticks, 1s apart.
                if (MasteryTrees.Has(p, "Hunter's Mark.Venom")) Combat.Dot(target, AbilityKit.WeaponDamage(p) * 0.3f / 6f, 6, 1f);
                SpellFx.HitOn(p, target);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Disengage", IconItem = "Feathers", RankLevels = new[] { 20 },
            Description = "Leap backwards, away from danger.",
            Cooldown = 15f, ResourceCost = 18f,
            Execute = (p, rank) => {
                // The trap is set at the spot being left, before the leap.
                if (MasteryTrees.Has(p, "Disengage.Trap"))
                    AbilityKit.Trap(p, p.transform.position, 2.5f, AbilityKit.WeaponDamage(p), Combat.Dmg.Pierce, 0.5f, 20f, null);
                // Backwards with a little lift, normalized, at 1.3 times DashForce.
                p.ApplyPushback((-p.transform.forward + Vector3.up * 0.4f).normalized, Plugin.DashForce.Value * 1.3f);
                SpecMastery.OnMobilityAbility(p);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Multi-Shot", Needs = AbilityDef.Gear.Ranged, IconItem = "ArrowFlint", RankLevels = multi,
            Describe = r => $"Your next arrow within 10s also hits enemies within 5 m of the target for {AbilityKit.Dmg(14f, multi, r):0}.",
            Cooldown = 10f, ResourceCost = 30f,
            Execute = (p, rank) => {
                // Splash is the Dmg value times Multi-Shot's Amp.
                Combat.AddEmpower(new Combat.Empower { Id = "multishot", Kind = Combat.NextHit.Ranged, Splash = AbilityKit.Dmg(14f, multi, rank) * Amp(p, "Multi-Shot") }, 10f);
                AbilityFx.ShowBuffPublic(p, "multishot", "Multi-Shot", "Your next arrow splits", "ArrowFlint", 10f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Explosive Trap", IconItem = "Tar", RankLevels = trap,
            Describe = r => $"Set a trap at your feet. The first enemy to step on it (within 30s) explodes it for {AbilityKit.Dmg(36f, trap, r):0} fire damage around it.",
            Cooldown = 20f, ResourceCost = 30f,
            Execute = (p, rank) => {
                var dmg = AbilityKit.Dmg(36f, trap, rank) * Amp(p, "Explosive Trap");
                System.Action<Vector3> burn = null;
                if (MasteryTrees.Has(p, "Explosive Trap.Burn"))
                    burn = at => AbilityKit.RepeatArea(p, at, 3f, dmg * 0.2f, 4, 1f, Combat.Dmg.Fire, Skills.SkillType.ElementalMagic, true);
                AbilityKit.Trap(p, p.transform.position, 2.5f, dmg, Combat.Dmg.Fire, 1f, 30f, burn);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Storm of Arrows", Needs = AbilityDef.Gear.Ranged, IconItem = "BowHuntsman", RankLevels = new[] { 36 },
            Description = "Your next 3 arrows within 15s deal +30% damage.",
            Cooldown = 30f, ResourceCost = 35f,
            Execute = (p, rank) => {
                // 3 charges of +30% within 15s.
                Combat.AddEmpower(new Combat.Empower { Id = "stormofarrows", Kind = Combat.NextHit.Ranged, DamageBonus = 0.3f, Charges = 3 }, 15f);
                AbilityFx.ShowBuffPublic(p, "stormofarrows", "Storm of Arrows", "Your next 3 arrows deal extra damage", "BowHuntsman", 15f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Camouflage", IconItem = "CapeLinen", RankLevels = new[] { 40 },
            Description = "Blend in: creatures lose track of you for 6s.",
            Cooldown = 60f, ResourceCost = 24f,
            Execute = (p, rank) => {
                // Ghost mode, the lawful-ghost mark and dropped threat start together, and the 6s
                // timer below undoes the first two.
                p.SetGhostMode(true);
                DeathSystem.MarkLawfulGhost(p, true);
                CreatureAI.DropThreat(p, 0f);
                AbilityFx.ShowBuffPublic(p, "camouflage", "Camouflage", "Creatures can't see you", "CapeLinen", 6f);
                if (MasteryTrees.Has(p, "Camouflage.Ambush"))
                    Combat.AddEmpower(new Combat.Empower { Id = "camoambush", Kind = Combat.NextHit.Any, DamageBonus = 0.5f }, 10f);
                Combat.After(6f, () => {
                    // Restores only when the caster is no longer a spirit, so death during
                    // camouflage keeps the ghost state that DeathSystem set.
                    if (p != null && !DeathSystem.IsSpirit(p))
                    {
                        p.SetGhostMode(false);
                        DeathSystem.MarkLawfulGhost(p, false);
                    }
                });
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Killing Shot", IconItem = "ArrowSilver", RankLevels = killing,
            Describe = r => $"Your next arrow within 10s deals +40% damage, or +{200 + 20 * (r - 1)}% against targets below 35% health.",
            Cooldown = 10f, ResourceCost = 35f,
            Execute = (p, rank) => {
                var below = MasteryTrees.Has(p, "Killing Shot.Wide") ? 0.5f : 0.35f;
                // ExecuteBonus is 1.6 at rank 1 and 0.2 more per rank. The +200% in the
                // description at rank 1 is DamageBonus 0.4 plus ExecuteBonus 1.6. The Wide mastery
                // raises the threshold from 35% to 50% health.
                Combat.AddEmpower(new Combat.Empower { Id = "killingshot", Kind = Combat.NextHit.Ranged, DamageBonus = 0.4f, ExecuteBonus = 1.6f + 0.2f * (rank - 1), ExecuteBelow = below }, 10f);
                AbilityFx.ShowBuffPublic(p, "killingshot", "Killing Shot", "Your next arrow finishes the wounded", "ArrowSilver", 10f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Wild Hunt", IconItem = "TrophyWolf", RankLevels = new[] { 56 },
            Description = "Call a wolf to fight at your side for 45s.",
            Cooldown = 180f, ResourceCost = 47f,
            Execute = (p, rank) => {
                // A wolf for 45s; the third argument is 3. A failed summon fails the cast with a
                // message.
                if (!AbilityKit.Summon(p, "Wolf", 45f, 3)) { p.Message(MessageHud.MessageType.TopLeft, "No wolf answers"); return false; }
                return true;
            }
        });
    }

    /// <summary>Thul: deeds and spells set staves, spoken as verses for the party.</summary>
    private static void AddThulAbilities(ClassDef def)
    {
        // Appends the Thul's abilities. Deeds (StaveLine.Deed) and spells (StaveLine.AbilityStave)
        // add staves to the line. Speak the Verse turns a full line of three into buffs through
        // SpeakVerse and SpeakKind, and Refrain, Raise the Stone and Song of the Einherjar change
        // how that speaking behaves through the static fields and buff ids above.
        var raven = AbilityKit.Ranks(1, 8);
        var iron = AbilityKit.Ranks(2, 8);
        var mead = AbilityKit.Ranks(4, 8);
        var shout = AbilityKit.Ranks(5, 8);
        var staunch = AbilityKit.Ranks(8, 8);
        var stone = AbilityKit.Ranks(12, 8);

        def.Abilities.Add(new AbilityDef
        {
            Name = "Raven-Feeder", IconItem = "SpearFlint", Needs = AbilityDef.Gear.Melee, RankLevels = raven,
            Describe = r => $"Strike the enemy in front of you: 90% weapon damage + {AbilityKit.Dmg(6f, raven, r):0}. A deed worth telling: it gives Renown and sets a Blood stave.",
            Cooldown = 6f,
            Execute = (p, rank) => {
                // 4 m with the wide 60 argument: melee reach.
                var target = Combat.FrontTarget(p, 4f, 60f);
                if (target == null) { NeedTarget(p); return false; }
                var damage = (AbilityKit.WeaponDamage(p) * 0.9f + AbilityKit.Dmg(6f, raven, rank)) * Amp(p, "Raven-Feeder");
                Combat.Direct(p, target, damage, 10f, false, false, Combat.Dmg.Pierce, Skills.SkillType.Spears);
                SpellFx.HitOn(p, target);
                // Sets a Blood stave with the target attached, for 6f.
                StaveLine.Deed(Stave.Blood, 6f, null, target);
                // Shame mastery: a stack of HeapShame using a separate Dmg(4) per stack.
                if (MasteryTrees.Has(p, "Raven-Feeder.Shame")) HeapShame(p, target, AbilityKit.Dmg(4f, raven, rank));
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Iron Words", IconItem = "ShieldBronzeBuckler", RankLevels = iron, Spell = true,
            Describe = r => $"Words of iron absorb the next {AbilityKit.Heal(30f, iron, r):0} damage (scales with Intellect) for 8s. Sets an Iron stave." + AllyBuffs.Tip,
            Cooldown = 10f, ResourceCost = 15f, Range = 25f, RangeOnAllies = true,
            Execute = (p, rank) => {
                // The same ward pattern as Aegis Rune: given to the ally, or else kept as an
                // absorb on the caster.
                var amount = Combat.HealAmount(p, AbilityKit.Heal(30f, iron, rank)) * HealAmp(p, "Iron Words");
                if (!AllyBuffs.GiveToTarget(p, "ironwords", amount, 8f))
                { Combat.AddAbsorb(amount, 8f); AbilityFx.ShowBuffPublic(p, "ironwords", "Iron Words", "Absorbs damage", "ShieldBronzeBuckler", 8f); }
                // The Iron stave is set either way.
                StaveLine.AbilityStave(Stave.Iron);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Mead-Word", IconItem = "MeadHealthMinor", RankLevels = mead, Spell = true,
            Describe = r => $"A word of the mead of poetry heals your friendly target within 30 m (else the most injured ally, or yourself) for {AbilityKit.Heal(28f, mead, r):0}. Sets a Mead stave.",
            Cooldown = 0f, ResourceCost = 20f, CastTime = 1.5f, Range = 30f, RangeOnAllies = true,
            Execute = (p, rank) => {
                // A null target fails without a stave; only a heal sets the Mead stave.
                var target = Combat.HealTargetOrSay(p, 30f);
                if (target == null) return false;
                Combat.Heal(p, target, AbilityKit.Heal(28f, mead, rank) * HealAmp(p, "Mead-Word"));
                StaveLine.AbilityStave(Stave.Mead);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Speak the Verse", IconItem = "MeadTasty", RankLevels = shout, Spell = true,
            Description = "Speak your stave line as a verse for you and your party within 40 m. The first stave decides its kind; each stave that matches it makes the verse stronger (plain, half, full). Iron: less damage taken. Blood: more damage. Mead: healing over time. Night: enemies before you deal less damage, and a full Night verse fears them. Needs a full line of three staves. Each rank makes your verses 10% stronger.",
            Cooldown = 3f,
            Execute = (p, rank) => {
                // The line has to hold three staves; the message shows the current count.
                if (!StaveLine.Full) { p.Message(MessageHud.MessageType.TopLeft,
                    $"Your stave line needs three staves ({StaveLine.Current.Count}/3)"); return false; }
                // Einherjar reads the shape without spending the line; otherwise Spend uses it up
                // and returns its shape.
                var shape = Buffs.IsActive(ThulEinherjarBuff)
                    ? StaveLine.Shape(StaveLine.Current)
                    : StaveLine.Spend();
                // The first speaking is at full share; the same shape is reused for the echoes
                // below.
                SpeakVerse(p, rank, shape, 1f);
                // Refrain or the Stef mastery schedules a second speaking at half share for when
                // the first verse's duration ends, if the caster still lives.
                if (Buffs.IsActive(ThulRefrainBuff) || MasteryTrees.Has(p, "Speak the Verse.Stef"))
                    Combat.After(ThulVerseSeconds(p), () =>
                    { if (p != null && !p.IsDead()) SpeakVerse(p, rank, shape, 0.5f); });
                // Speak the Verse.Drapa: every third verse echoes once
                if (MasteryTrees.Has(p, "Speak the Verse.Drapa"))
                    if ((++_thulVersesSpoken) % 3 == 0)
                        Combat.After(3f, () => { if (p != null && !p.IsDead()) SpeakVerse(p, rank, shape, 1f); });
                // The tier name is written in lower case before the head kind, for example "a full
                // Iron verse".
                p.Message(MessageHud.MessageType.TopLeft, $"A {shape.Tier.ToString().ToLowerInvariant()} {shape.Head} verse");
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Níð-Word", IconItem = "TrophyGreydwarfShaman", RankLevels = new[] { 6 }, Spell = true,
            Description = "Shout a shaming word at an enemy up to 20 m away: it stops the spell it is casting and can't cast spells of that school for 5s. Stopping a spell sets a Night stave.",
            Cooldown = 15f, ResourceCost = 10f, OffGlobalCooldown = true, Range = 20f,
            Execute = (p, rank) => {
                var target = Combat.FrontTarget(p, 20f, 30f);
                if (target == null) { NeedTarget(p); return false; }
                // The cast state is read before Interrupt, because Interrupt may stop it; only an
                // interruptible cast counts.
                var casting = DungeonCasts.ShownCast(target, out _, out _, out _, out var interruptible) && interruptible;
                // Interrupt picks its own target with the same 20 m range, so it normally finds
                // the same enemy. Its false comes only from finding none.
                if (!Interrupt(p, 20f, 0f, Combat.Dmg.Spirit, 5f, Skills.SkillType.ElementalMagic)) return false;
                // The Night stave is set only when an interruptible cast was under way.
                if (casting) StaveLine.Deed(Stave.Night, 8f, null, target);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Bloodstaunch", IconItem = "Bloodbag", RankLevels = staunch, Spell = true,
            Describe = r => $"The old blood-staunching charm: removes bleeds and wounds (Physical effects) from your friendly target within 30 m (else from you), and heals {AbilityKit.Heal(12f, staunch, r):0} over 6s. Sets a Mead stave.",
            Cooldown = 8f, ResourceCost = 15f, Range = 30f, RangeOnAllies = true,
            Execute = (p, rank) => {
                // Falls back to the caster, as Cleanse does.
                var target = Combat.FriendlyTarget(p, 30f) ?? p;
                var name = target.GetPlayerName();
                var kinds = DungeonAfflictions.DispelsOf[ThulId];
                // Fails only when there is nothing to cure and the target is at full health; a
                // wounded target still gets the HoT.
                var cure = DungeonAfflictions.OnPlayer(name).Any(a => kinds.Contains(a.Kind));
                if (!cure && target.GetHealth() >= target.GetMaxHealth())
                { p.Message(MessageHud.MessageType.TopLeft, target == p ? "Nothing on you to staunch" : "Nothing on " + name + " to staunch"); return false; }
                if (cure) DungeonAfflictions.AskDispel(name, kinds);
                // The HoT runs over 3 ticks, 2s apart, making the 6s.
                Combat.HotOn(p, target, AbilityKit.Heal(12f, staunch, rank) * HealAmp(p, "Bloodstaunch"), 3, 2f);
                AbilityFx.Shimmer(target);
                StaveLine.AbilityStave(Stave.Mead);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Whale-Road", IconItem = "Feathers", RankLevels = new[] { 10 }, Spell = true,
            Description = "Call the sea-road: you and your party within 40 m run and swim 25% faster for 6s.",
            Cooldown = 60f, ResourceCost = 30f,
            Execute = (p, rank) => {
                var duration = 6f + MasteryTrees.Sum(p, Fx.BuffDuration, "Whale-Road");
                // Gives the "thul_whaleroad" verse buff to the caster's party with tier 0 and
                // strength 1 for the duration. The message lists non-empty names only.
                var gave = ThulVerses.Give(p, "thul_whaleroad", 0, 1f, duration);
                AbilityFx.Shout(p);
                if (gave.Count > 0) p.Message(MessageHud.MessageType.TopLeft, "Whale-Road on " + string.Join(", ", gave.Where(n => n.Length > 0).ToArray()));
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Nithing-Pole", IconItem = "Wood", RankLevels = stone, Spell = true,
            Describe = r => "Raise a carved shaming pole up to 20 m away for 15s: enemies within 10 m of it deal 10% less damage and take 5% more, from you and your party. Raising it fears the enemies there for 1.5s (bosses are immune). Sets a Night stave.",
            Cooldown = 45f, ResourceCost = 35f, Range = 20f,
            Execute = (p, rank) => {
                // The pole stands at the aimed ground point within 20 m.
                var at = Combat.GroundTarget(p, 20f);
                var duration = 15f + MasteryTrees.Sum(p, Fx.BuffDuration, "Nithing-Pole");
                SpellFx.Ground(p, at, 10f, duration);
                SpellFx.BurstAt(p, at, 10f);
                // The raising fear hits every enemy within 10 m once, for 1.5s.
                foreach (var e in AbilityKit.EnemiesNear(p, at, 10f)) CrowdControl.Apply(p, e, CcCategory.Fear, 1.5f);
                var dread = MasteryTrees.Has(p, "Nithing-Pole.Dread");
                // One call per whole second of the duration, rounded up, starting at 0. Each call
                // gives a 1.5s debuff, so they overlap.
                for (var t = 0; t < Mathf.CeilToInt(duration); t++)
                {
                    // A for-loop variable is shared by every lambda made in the loop, so this copy
                    // is what lets each call see its own second.
                    var tick = t;
                    Combat.After(t, () => {
                        if (p == null) return;
                        foreach (var e in AbilityKit.EnemiesNear(p, at, 10f))
                        {
                            AbilityKit.ApplyDebuff(e, "thul_pole", 1.05f, 0.9f, 1.5f);
                            // Dread fears again on every fifth second after the first: with 15s,
                            // the calls at 5 and 10.
                            if (dread && tick > 0 && tick % 5 == 0) CrowdControl.Apply(p, e, CcCategory.Fear, 1.5f);
                        }
                    });
                }
                // The Night stave is set without a target, unlike Thing-Peace's.
                StaveLine.Deed(Stave.Night, 8f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Thing-Peace", IconItem = "TrophyDeer", RankLevels = new[] { 14 }, Spell = true,
            Description = "Declare the peace of the Thing on an enemy up to 30 m away: it is incapacitated for 8s (4s against players). Any damage breaks it, it wears off faster when used on the same enemy again soon, and bosses are immune. Sets a Night stave.",
            Cooldown = 30f, ResourceCost = 25f, CastTime = 1.5f, Range = 30f,
            Execute = (p, rank) => {
                var target = Combat.FrontTarget(p, 30f, 30f);
                if (target == null) { NeedTarget(p); return false; }
                // 4s against players, 8s against anything else.
                CrowdControl.Apply(p, target, CcCategory.Incapacitate, target is Player ? 4f : 8f);
                SpellFx.HitOn(p, target);
                // Thing-Peace.Twin: the peace also holds the enemy nearest to it
                if (MasteryTrees.Has(p, "Thing-Peace.Twin"))
                {
                    // Twin: the nearest other enemy within 8 m of the target gets the same hold.
                    var twin = AbilityKit.NearestOther(p, target.transform.position, 8f, target);
                    if (twin != null) { CrowdControl.Apply(p, twin, CcCategory.Incapacitate, twin is Player ? 4f : 8f); SpellFx.HitOn(p, twin, target.GetCenterPoint()); }
                }
                StaveLine.Deed(Stave.Night, 8f, null, target);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Outlawry", IconItem = "TrophyNeck", RankLevels = new[] { 16 }, Spell = true,
            Description = "Declare an enemy up to 40 m away an outlaw for 20s: you and your party deal 4% more damage to it, and your deeds against it give twice the Renown. The mark shows on it, to a player too.",
            Cooldown = 20f, ResourceCost = 20f, Range = 40f,
            Execute = (p, rank) => {
                var target = Combat.FrontTarget(p, 40f, 30f);
                if (target == null) { NeedTarget(p); return false; }
                // 1.04 in the first factor gives the 4% more damage; SetOutlaw shows the mark for
                // the same 20s.
                AbilityKit.ApplyDebuff(target, "thul_outlawry", 1.04f, 1f, 20f);
                ThulMarks.SetOutlaw(target, 20f);
                SpellFx.HitOn(p, target);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Fame Never Dies", IconItem = "TrophyFallenValkyrie", RankLevels = new[] { 20 }, Spell = true,
            Description = "Cattle die, kinsmen die, but fame never dies: tell a fallen party member's deeds over their body (within 30 m) and bring them back to life at 40% health. Uses 100 Renown.",
            Cooldown = 600f, ResourceCost = 100f, CastTime = 3f, CastEmote = "kneel",
            CanCast = p => AbilityKit.AnyFallenNearby(p, 30f),
            Execute = (p, rank) => {
                // Same flow as the other resurrections; the 100 Renown is the ResourceCost.
                var resurrected = AbilityKit.ResurrectNearby(p, 30f);
                if (resurrected == null) { p.Message(MessageHud.MessageType.TopLeft, "No fallen party member nearby"); return false; }
                p.Message(MessageHud.MessageType.TopLeft, "Telling " + resurrected + "'s deeds: they rise");
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Flyting", IconItem = "TrophyGoblinShaman", RankLevels = new[] { 24 },
            Description = "Trade insults with an enemy up to 25 m away: it turns on you and attacks you for at least 3s. Sets an Iron stave.",
            Cooldown = 45f, ResourceCost = 20f, Range = 25f, OffGlobalCooldown = true,
            Execute = (p, rank) => {
                var target = Combat.FrontTarget(p, 25f, 30f);
                // No target, or a taunt that doesn't take, fails through NeedTarget without a
                // stave.
                if (target == null || !Combat.TauntTarget(p, target)) { NeedTarget(p); return false; }
                AbilityFx.Shout(p);
                StaveLine.Deed(Stave.Iron, 8f, null, target);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Whetting", IconItem = "Obsidian", RankLevels = new[] { 26 }, Spell = true,
            Description = "The egging poem: you and your raid within 40 m gain 15% Haste for 12s. Afterwards everyone it reached is Whetted for 5 minutes (10 in PvP) and can't be whetted again.",
            Cooldown = 300f,
            Execute = (p, rank) => {
                // A caster who is still whetted can't whet again.
                if (Buffs.IsActive("thul_whetted"))
                { p.Message(MessageHud.MessageType.TopLeft, "You are still whetted"); return false; }
                var duration = 12f + MasteryTrees.Sum(p, Fx.BuffDuration, "Whetting");
                var gave = ThulVerses.Give(p, "thul_whetting", 0, 1f, duration);
                AbilityFx.Shout(p);
                // The count is how many others it reached; with none the message is just
                // "Whetting".
                p.Message(MessageHud.MessageType.TopLeft, gave.Count > 0 ? "Whetting on " + (gave.Count) + " more" : "Whetting");
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Refrain", IconItem = "MeadTasty", RankLevels = new[] { 36 },
            Description = "For 20s each verse you speak comes back once at half strength as it ends (the stef, the refrain).",
            Cooldown = 120f, ResourceCost = 40f,
            Execute = (p, rank) => {
                // Only sets the buff that Speak the Verse checks.
                Buffs.Add(ThulRefrainBuff, 20f);
                AbilityFx.ShowBuffPublic(p, ThulRefrainBuff, "Refrain", "Verses come back at half strength", "MeadTasty", 20f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Raise the Stone", IconItem = "Stone", RankLevels = new[] { 48 }, Spell = true,
            Description = "Raise a memorial stone where you stand for 15s: verses you speak within 15 m of it count as full.",
            Cooldown = 180f, ResourceCost = 50f,
            Execute = (p, rank) => {
                // Overwrites the single stone for everyone; see SpeakVerse for how it is read.
                _thulStoneAt = p.transform.position;
                _thulStoneUntil = Time.time + 15f;
                SpellFx.Ground(p, _thulStoneAt, 15f, 15f);
                return true;
            }
        });

        def.Abilities.Add(new AbilityDef
        {
            Name = "Song of the Einherjar", IconItem = "TrophyDragonQueen", RankLevels = new[] { 56 }, Spell = true,
            Description = "For 12s your verses don't spend the line (Speak the Verse as often as its cooldown allows). Uses all your Renown.",
            Cooldown = 240f,
            Execute = (p, rank) => {
                // Requires 50 Renown, then spends all of it, so 120 Renown spends 120.
                if (ClassResource.Current < 50f)
                { p.Message(MessageHud.MessageType.TopLeft, "Not enough Renown"); return false; }
                ClassResource.Spend(ClassResource.Current);
                Buffs.Add(ThulEinherjarBuff, 12f);
                AbilityFx.ShowBuffPublic(p, ThulEinherjarBuff, "Song of the Einherjar", "Verses don't spend the line", "TrophyDragonQueen", 12f);
                return true;
            }
        });
    }

    /// <summary>
    /// How long every verse buff lasts: 6s plus BuffDuration mastery seconds. It is also the delay
    /// before the Refrain speaking.
    /// </summary>
    private static float ThulVerseSeconds(Player p)
        => 6f + MasteryTrees.Sum(p, Fx.BuffDuration, "Speak the Verse");

    /// <summary>Speak the verse: the head kind and the other kinds of the line answer, at the shape's strength.<param name="share">0.5f for the second speaking (the stef).</param></summary>
    private static void SpeakVerse(Player p, int rank, VerseShape v, float share)
    {
        // An empty shape speaks nothing.
        if (v.Empty) return;
        // Rank adds 10% per rank above 1, with rank 0 counted as 1, and is then scaled by mastery,
        // spec and share. For example, rank 3, no mastery, spec 1 and share 0.5 give 1.2*0.5 =
        // 0.6.
        var mul = (1f + 0.1f * (Mathf.Max(1, rank) - 1)) * (1f + MasteryTrees.Sum(p, Fx.AbilityDamage, "Speak the Verse") / 100f) * SpecMastery.VerseStrength(p) * share;
        var secs = ThulVerseSeconds(p);
        // raising the stone near does not ask the line to fill: a full verse for as long as it stands
        var tier = Time.time < _thulStoneUntil
                   && Vector3.Distance(p.transform.position, _thulStoneAt) <= 15f
            ? VerseTier.Full : v.Tier;
        // While the stone stands and the caster is within 15 m of it, the head kind speaks at Full
        // whatever the line's tier.
        SpeakKind(p, rank, v.Head, tier, mul, secs);
        // The other staves answer as plain verses, at 40% for each stave of a kind
        foreach (var kind in v.OffKind.GroupBy(k => k))
            SpeakKind(p, rank, kind.Key, VerseTier.Plain, mul * 0.4f * kind.Count(), secs);
        // Each other kind in the line speaks Plain at 40% per stave of that kind, so two Blood
        // off-staves give 0.8 of mul.
        AbilityFx.Shout(p);
    }

    private static void SpeakKind(Player p, int rank, Stave kind, VerseTier tier, float mul, float secs)
    {
        // The tier's byte value indexes the percent tables in ThulVerses.
        var t = (byte)tier;
        switch (kind)
        {
            case Stave.Iron:
                // The table value is divided by 10 and scaled by mul before it is handed to Give.
                ThulVerses.Give(p, "thul_iron", t, ThulVerses.IronPct[t] / 10f * mul, secs);
                break;
            case Stave.Blood:
                ThulVerses.Give(p, "thul_blood", t, ThulVerses.BloodPct[t] / 10f * mul, secs);
                break;
            case Stave.Mead:
                // Meadwave doubles this value and also heals everyone within 15 m once, using
                // Speak the Verse's own rank array starting at 5.
                var heal = ThulVerses.MeadPct[t] / 10f * mul;
                // Speak the Verse.Meadwave: doubled mead, and a group heal
                if (MasteryTrees.Has(p, "Speak the Verse.Meadwave"))
                { heal *= 2f; Combat.GroupHeal(p, 15f, AbilityKit.Heal(10f, AbilityKit.Ranks(5, 8), rank) * mul); }
                // Speak the Verse.Cleanse: a full Mead verse cleanses everyone it reached
                var cured = ThulVerses.Give(p, "thul_mead", t, heal, secs);
                // Cleanse: a Full Mead verse asks for a dispel on every non-empty name Give
                // reached plus the caster, and only where an affliction of the listed kinds is
                // present.
                if (tier == VerseTier.Full && MasteryTrees.Has(p, "Speak the Verse.Cleanse"))
                {
                    var kinds = DungeonAfflictions.DispelsOf[ThulId];
                    foreach (var n in cured.Where(n => n.Length > 0).Concat(new[] { p.GetPlayerName() }))
                        if (DungeonAfflictions.OnPlayer(n).Any(a => kinds.Contains(a.Kind)))
                            DungeonAfflictions.AskDispel(n, kinds);
                }
                break;
            case Stave.Night:
                // The damage cut is capped at 30%: a table value of 20 with mul 1.2 gives 0.24 and
                // a factor of 0.76, while 40 with mul 1 stops at 0.7.
                var less = 1f - Mathf.Min(0.30f, ThulVerses.NightPct[t] / 100f * mul);
                // Only enemies within 12 m that Combat.Facing accepts for the caster are affected.
                foreach (var e in AbilityKit.EnemiesNear(p, p.transform.position, 12f).Where(c => Combat.Facing(p, c)))
                {
                    AbilityKit.ApplyDebuff(e, "thul_night", 1f, less, secs);
                    // A Full tier also fears each of them for 2s, and with the Silence mastery
                    // silences them for 3s.
                    if (tier == VerseTier.Full) CrowdControl.Apply(p, e, CcCategory.Fear, 2f);
                    // Speak the Verse.Silence: only a full Night verse silences, and only for a moment
                    if (tier == VerseTier.Full && MasteryTrees.Has(p, "Speak the Verse.Silence"))
                        CrowdControl.Apply(p, e, CcCategory.Silence, 3f);
                }
                break;
        }
    }

    /// <summary>A remembered shame, heaped up to three times: each stack weakens the target and burns more.</summary>
    private static void HeapShame(Player p, Character t, float perStack)
    {
        // Keyed by Unity instance id, so each enemy object keeps its own stack count.
        var key = t.GetInstanceID();
        // Adds one stack, never above 3.
        var stacks = Mathf.Min(3, (ThulShame.TryGetValue(key, out var s) ? s : 0) + 1);
        ThulShame[key] = stacks;
        // Past 256 entries the whole table is emptied, including the entry just written.
        if (ThulShame.Count > 256) ThulShame.Clear();
        // Each stack takes 3% off the second factor: 3 stacks give 0.91 for 12s.
        AbilityKit.ApplyDebuff(t, "thul_shame", 1f, 1f - 0.03f * stacks, 12f);
        // The DoT grows with stacks: a per-stack value of 10 at 3 stacks and a ShameDamage of 1
        // gives 30 over 4 ticks, 3s apart, before SpellDot's scaling.
        SpellDot(p, t, perStack * stacks * SpecMastery.ShameDamage(p), 4, 3f);
    }

    // ---- lookup -------------------------------------------------------

    private static void Register(ClassDef def)
    {
        // Overwrites any class already stored under the same Id.
        Classes[def.Id] = def;
    }

    public static ClassDef Get(string id)
    {
        // A null id, or one that isn't registered, gives null, which every caller in this file
        // checks.
        return id != null && Classes.TryGetValue(id, out var def) ? def : null;
    }

    public static ClassDef Of(Player player)
    {
        // Uses the class id saved in the player's progression data.
        return Get(ProgressionData.Get(player).ClassId);
    }

    // ---- targeting ----------------------------------------------------

    private static void NeedTarget(Player p)
    {
        // A single place for the no-target response that every ability here uses.
        Combat.NeedTarget(p);
    }

    // ---- buffs and spells ---------------------------------------------

    /// <summary>Buffs that also raise stats other than haste and damage.</summary>
    public static void AddBuffStats(StatSheet total)
    {
        // Each strength comes from Buffs.StrengthOf, so a shared buff gives its bonus times that
        // strength: a strength of 1 on warding adds exactly 10 Armor.
        var warding = Buffs.StrengthOf("warding");
        var blessing = Buffs.StrengthOf("nornsblessing");
        var might = Buffs.StrengthOf("runeofmight");
        total[StatType.Armor] += 10f * warding;
        total[StatType.Intellect] += 8f * blessing;
        total[StatType.Stamina] += 8f * blessing;
        total[StatType.Strength] += 12f * might;
        total[StatType.Stamina] += 8f * might;
        // Galdr Focus and Berserker Rage are all-or-nothing, checked with IsActive instead of
        // strength.
        if (Buffs.IsActive("galdrfocus")) total[StatType.Intellect] += 12f;
        if (Buffs.IsActive("berserkerrage")) total[StatType.Haste] += 20f;
        // Verse buffs add their stats last.
        ThulVerses.AddStats(total);
    }

    /// <summary>How much an ability does for this player: the skill tree's bonus, then the specialization's.</summary>
    private static float Amp(Player p, string ability)
        => (1f + MasteryTrees.Sum(p, Fx.AbilityDamage, ability) / 100f) * SpecMastery.AbilityDamage(p, ability);

    /// <summary>How much a heal or a ward this player casts holds.</summary>
    private static float HealAmp(Player p, string ability)
        => (1f + MasteryTrees.Sum(p, Fx.AbilityHeal, ability) / 100f) * SpecMastery.AbsorbMultiplier(p, ability);

    /// <summary>
    /// Shareable ids are offered with the caster's strength, and an equal or stronger existing buff
    /// keeps its place with a message. Other ids are simply added for the duration.
    /// </summary>
    private static void Buff(Player p, string id, string name, string text, string icon, float duration)
    {
        if (SharedBuffs.IsShareable(id))
        {
            if (Buffs.Offer(id, duration, SharedBuffs.StrengthFor(p, id)) == Buffs.Result.AlreadyStronger)
                p.Message(MessageHud.MessageType.TopLeft, "You already have an equal or stronger " + name);
        }
        else Buffs.Add(id, duration);
        // The display uses the remaining time read back from Buffs, so it shows the buff that is
        // actually active, even when that is an older, stronger one.
        AbilityFx.ShowBuffPublic(p, id, name, text, icon, Buffs.Remaining(id));
        // The buff may change what AddBuffStats adds, so StatCalculator is invalidated after every
        // Buff call.
        StatCalculator.Invalidate();
    }

    /// <summary>Passes a buff on to the caster's party and says who got it.</summary>
    private static void ShareBuff(Player p, string id, string name, float duration)
    {
        // Share returns the names it reached; empty names are left out of the message, and nothing
        // is said when the list is empty.
        var gave = SharedBuffs.Share(p, id, duration, SharedBuffs.StrengthFor(p, id));
        if (gave.Count > 0) p.Message(MessageHud.MessageType.TopLeft, name + " on " + string.Join(", ", gave.Where(n => n.Length > 0).ToArray()));
    }

    /// <summary>A spell damage over time, scaled by the caster's spell power and class damage at their combat level.</summary>
    private static void SpellDot(Player p, Character target, float total, int ticks, float interval)
    {
        // Spell power is the ElementalMagic damage multiplier times the class's damage at the
        // player's combat level; with no class, the class part is 1.
        var power = StatCalculator.DamageMultiplier(StatCalculator.Get(p), Skills.SkillType.ElementalMagic) * (Of(p)?.DamageAt(LevelSync.CombatLevel(p)) ?? 1f);
        // The scaled total is split evenly over the ticks: a total of 60, a power of 1.5 and 4
        // ticks give 22.5 per tick.
        Combat.Dot(target, total * power / ticks, ticks, interval);
    }
}
}
