/*
 * Runs combat test commands: TryHandleCombatCore matches a command name, reads optional settings
 * from the JSON arguments, drives the class resource, crowd control, buffs, auras, threat, debuffs
 * or the combat table, and hands back a snapshot object in result. Most commands change shared
 * static state first (ClassResource, Buffs, StatCalculator.TestBonus, CombatTable toggles) and
 * then read it back, so the order of steps inside each case matters. The swing and incoming cases
 * call damage patch methods through reflection in a loop, move or turn the local player for the
 * run and put it back in a finally block. They then compare CombatTable.Counts before and after
 * the loop to report what the real damage path recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Progression;
using ValheimMMO.Stats;
using ValheimMMO.World;

namespace ValheimMMO.Automation
{
    /// <summary>
    /// Test/automation commands.
    /// </summary>
    public static partial class TestCommands
    {
        /// <summary>
        /// Returns true once a case has filled result and false for unknown commands, so the caller
        /// can try another handler. Bad arguments are not caught: a failed Enum.Parse, a JToken
        /// cast to the wrong type, or the ArgumentException thrown by some cases goes straight to
        /// the caller.
        /// </summary>
        static bool TryHandleCombatCore(string cmd, JObject args, out object result)
        {
            // The out parameter must be set on every path, so an unmatched command comes back with
            // a null result.
            result = null;
            switch (cmd)
            {
                #region Resource
                
                // The optional steps always run in this order: leave combat, reset energy timers,
                // set the value, spend, then the rage and mana generation calls. dGen keeps only
                // the change from the last generation step that ran, because each later block
                // overwrites it. For example, if both rageHit and rageTaken are given, lastGain
                // shows only the rageTaken delta.
                case "core_resource":
                {
                    var p = Me;
                    float dGen = 0f;
                    if (args["leaveCombat"] != null && (bool)args["leaveCombat"]) ClassResource.LeaveCombat();
                    if (args["energyTickIn"] != null) ClassResource.ResetTimers((float)args["energyTickIn"]);
                    // The value is held between 0 and the current Max, so with Max 100 an argument
                    // of 150 becomes 100 and -5 becomes 0.
                    if (args["current"] != null) ClassResource.Current = Mathf.Clamp((float)args["current"], 0f, ClassResource.Max);
                    if (args["spend"] != null) ClassResource.Spend((float)args["spend"]);
                    if (args["rageHit"] != null)
                    {
                        float before = ClassResource.Current;
                        ClassResource.OnMeleeHitDealt((float)args["rageHit"]);
                        dGen = ClassResource.Current - before;
                    }
                    if (args["rageTaken"] != null)
                    {
                        float before = ClassResource.Current;
                        ClassResource.OnDamageTaken((float)args["rageTaken"]);
                        dGen = ClassResource.Current - before;
                    }
                    // Adding the buff with zero seconds is the same call core_buff_clear uses to
                    // clear a buff, so thirst=false takes the thirstingrune buff away before the
                    // mana steps run.
                    if (args["thirst"] != null && !(bool)args["thirst"]) Buffs.Add("thirstingrune", 0f);
                    // vp goes only to the manaSwing call and fp only to the manaTaken call.
                    bool vp = args["vsPlayer"] != null && (bool)args["vsPlayer"], fp = args["fromPlayer"] != null && (bool)args["fromPlayer"];
                    // Same before/after pattern as the rage steps: the gain is the change in
                    // Current across this single call.
                    if (args["manaSwing"] != null && (bool)args["manaSwing"]) { float b = ClassResource.Current; ClassResource.OnMeleeHitDealt(-1f, true, vp); dGen = ClassResource.Current - b; }
                    if (args["manaTaken"] != null)
                    {
                        float before = ClassResource.Current;
                        ClassResource.OnDamageTaken((float)args["manaTaken"], fp);
                        dGen = ClassResource.Current - before;
                    }
                    // The combat level is read once and used for expectedHit and
                    // rageTakenPerPoint, so both figures match the reported playerLevel.
                    int cl = LevelSync.CombatLevel(p);
                    // Every value is read after all the steps above, so the snapshot shows the
                    // state they left behind.
                    result = new
                    {
                        type = ClassResource.Name(ClassResource.Type),
                        current = Math.Round((double)ClassResource.Current, 2),
                        max = Math.Round((double)ClassResource.Max, 1),
                        lastGain = Math.Round((double)dGen, 3),
                        casting = ClassResource.Casting,
                        castingLeft = Math.Round((double)ClassResource.CastingLeft, 2),
                        oosRegen = ClassResource.OutOfCombat,
                        regenRate = Math.Round((double)(ClassResource.Type == ResourceType.Mana ? ClassResource.ManaRegenRate(p) : 0f), 3),
                        mp5 = Math.Round((double)ClassResource.Mp5(p), 2),
                        spirit = StatCalculator.Get(p)[StatType.Spirit],
                        castingShare = Math.Round((double)ClassResource.CastingShare(StatCalculator.Get(p)[StatType.Spirit]), 3),
                        energyTickIn = Math.Round((double)ClassResource.EnergyTickIn, 2),
                        energyTickCount = ClassResource.EnergyTickCount,
                        lastEnergyTick = Math.Round((double)ClassResource.LastEnergyTickAmount, 2),
                        stripFill = Math.Round((double)ValheimMMO.WowHud.UnitFrames.EnergyStripFill, 2),
                        model = new
                        {
                            regen = ClassResource.SpiritFiveSecondRule ? "Spirit" : "Flat",
                            rage = ClassResource.DamageRage ? "Damage" : "Hit",
                            eightEnergyTicksPer5 = ClassResource.EnergyTicks,
                        },
                        playerLevel = cl,
                        expectedHit = Math.Round((double)ClassResource.ExpectedHit(cl), 1),
                        rageTakenPerPoint = Math.Round((double)ClassResource.RageTakenPerPoint(cl), 3),
                        thirsting = ClassResource.Thirsting,
                        thirstLeft = Math.Round((double)Buffs.Remaining("thirstingrune"), 2),
                        thirstGained = Math.Round((double)ClassResource.ThirstGained, 2),
                        fightGained = Math.Round((double)ClassResource.PassiveFightGained, 2),
                        manaPerSwingNow = ClassResource.ManaPerSwingNow(p),
                        manaPerDamageNow = ClassResource.ManaPerDamageNow(p),
                    };
                    return true;
                }
                // The target is a player when a "player" argument is given, otherwise a creature
                // found from the arguments. If nothing is found, the case stops with an
                // ArgumentException before any effect is applied.
                case "core_cc_apply":
                {
                    var t = args["player"] != null ? Actor(args, "player", "playerZdo") : FindCreature(args, out _);
                    if (t == null) throw new ArgumentException("no such target here");
                    // The category name is matched case-insensitively and defaults to Stun. An
                    // unknown name throws from Enum.Parse. The duration defaults to 4 seconds.
                    var cat = (CcCategory)Enum.Parse(typeof(CcCategory), (string)args["category"] ?? "Stun", true);
                    float seconds = (float?)args["seconds"] ?? 4f;
                    // via=caster goes through CrowdControl.Apply with the local player as caster
                    // and returns early with only that result and LastResult. The
                    // diminishing-return fields below are not reported on this path.
                    if ((string)args["via"] == "caster")
                    {
                        var ccResult = CrowdControl.Apply(Player.m_localPlayer, t, cat, seconds);
                        result = new { applied = ccResult.ToString(), attempt = CrowdControl.LastResult };
                        return true;
                    }
                    // The owner path passes a point 3 units in front of the target and ZDOID.None,
                    // and reports the duration handed back through the out parameter.
                    var ownerResult = CrowdControl.ApplyOnOwner(t, cat, seconds, t.transform.position + t.transform.forward * 3f, ZDOID.None, out float duration);
                    // StateOf can return null when no state exists for this target and category.
                    // The count and reset fields then fall back to 0.
                    var s = CrowdControl.StateOf(t, cat);
                    result = new
                    {
                        applied = ownerResult.ToString(),
                        duration = Math.Round((double)duration, 2),
                        drCount = s != null ? s.Count : 0,
                        drResetsIn = s != null ? Math.Round((double)(s.ResetAt - Time.time), 1) : 0d,
                        active = CrowdControl.Has(t, cat),
                        timeLeft = Math.Round((double)CrowdControl.Remaining(t, cat), 2),
                        boss = t.IsBoss(),
                    };
                    return true;
                }
                // The target is a player if "player" is given, a creature if "zdo" is given, and
                // otherwise null. With a null target, states is reported as null but the log and
                // settings are still returned.
                case "core_cc_state":
                {
                    var t = args["player"] != null ? Actor(args, "player", "playerZdo")
                        : args["zdo"] != null ? FindCreature(args, out _) : null;
                    // ResetDr is called even when the target is null. Status effects are removed
                    // only for a real target, using the stable hash of "ValheimMMO_cc_" plus each
                    // category name, for example "ValheimMMO_cc_Stun".
                    if (args["reset"] != null && (bool)args["reset"])
                    {
                        CrowdControl.ResetDr(t);
                        if (t != null) foreach (CcCategory k in Enum.GetValues(typeof(CcCategory)))
                            t.GetSEMan()?.RemoveStatusEffect(("ValheimMMO_cc_" + k).GetStableHashCode(), true);
                    }
                    // The state dictionary leaves out the None category. attempts keeps the last
                    // ten log entries: with 25 entries it skips 15, and with 4 it skips none.
                    result = new
                    {
                        states = t == null ? null : Enum.GetValues(typeof(CcCategory)).Cast<CcCategory>()
                            .Where(k => k != CcCategory.None)
                            .ToDictionary(k => k.ToString(), k =>
                            {
                                var s = CrowdControl.StateOf(t, k);
                                return (object)new
                                {
                                    active = CrowdControl.Has(t, k),
                                    timeLeft = Math.Round((double)CrowdControl.Remaining(t, k), 2),
                                    drCount = s == null ? 0 : s.Count,
                                };
                            }),
                        attempts = CrowdControl.Log.Skip(Math.Max(0, CrowdControl.Log.Count - 10)).ToArray(),
                        last = CrowdControl.LastResult,
                        on = new { dr = CrowdControl.DrOn, window = CrowdControl.Window, bossImmune = CrowdControl.BossImmune, abilityCc = CrowdControl.AbilityCc },
                    };
                    return true;
                }
                #endregion
                
                #region Buff
                
                // The id defaults to core_test_buff, with 30 seconds, strength 1 and rank 1. Rank,
                // remaining time and strength are read after Offer, so they show what the offer
                // left in place, not the arguments.
                case "core_buff_offer":
                {
                    string id = (string)args["id"] ?? "core_test_buff";
                    var r = Buffs.Offer(id, (float?)args["seconds"] ?? 30f,
                        (float?)args["strength"] ?? 1f, (int?)args["rank"] ?? 1);
                    result = new { result = r.ToString(), rank = Buffs.RankOf(id), remaining = Math.Round((double)Buffs.Remaining(id), 1), strength = Buffs.StrengthOf(id) };
                    return true;
                }
                // Clearing re-adds the buff with a zero duration, and the id defaults to the same
                // core_test_buff as the offer command.
                case "core_buff_clear":
                    {
                        Buffs.Add((string)args["id"] ?? "core_test_buff", 0f);
                        result = new { cleared = true };
                        return true;
                    }
                #endregion
                #region Aura
                // Defaults are the id test:debuff, rank 1 and 30 seconds.
                case "core_aura_apply":
                {
                    var t = FindCreature(args, out _);
                    string id = (string)args["id"] ?? "test:debuff";
                    // Only when a priority is given is the id registered first, as a Curse debuff
                    // with scope Both and either global or per-caster uniqueness. Without a
                    // priority the apply depends on an earlier registration of the id.
                    if (args["priority"] != null)
                        Auras.Register(id, id, true, DebuffType.Curse, AuraScope.Both,
                            args["global"] != null && (bool)args["global"] ? AuraUnique.Global : AuraUnique.PerCaster,
                            (AuraPriority)Enum.Parse(typeof(AuraPriority), (string)args["priority"], true), CcCategory.None);
                    var caster = CasterOf(args);
                    // entry can come back null, in which case id is null in the result. The count
                    // and list are read after the apply.
                    var r = Auras.ApplyOnOwner(t, id, caster, (int?)args["rank"] ?? 1, (float?)args["seconds"] ?? 30f, out var entry);
                    result = new { result = r.ToString(), id = entry?.Id, count = Auras.Of(t).Count, max = Auras.MaxDebuffs, list = AuraList(t, false) };
                    return true;
                }
                case "core_aura_clear":
                {
                    var t = FindCreature(args, out _);
                    // The call passes DebuffType.None with a count of 999. The remaining count is
                    // returned so the caller can see what is left.
                    Auras.RemoveOnOwner(t, DebuffType.None, 999);
                    result = new { count = Auras.Of(t).Count };
                    return true;
                }
                case "core_aura_list":
                {
                    var t = FindCreature(args, out _);
                    // published defaults to true and is passed to AuraList. legacyDebuffs is 0 for
                    // players and otherwise counts the AbilityKit debuffs on the creature.
                    bool pub = (bool?)args["published"] ?? true;
                    result = new { auras = AuraList(t, pub), evicted = Auras.EvictedCount,
                        refused = Auras.RefusedCount, lastEvicted = Auras.LastEvicted,
                        legacyDebuffs = t is Player ? 0 : AbilityKit.DebuffsOn(t).Count };
                    return true;
                }
                case "core_aura_dispel":
                {
                    var t = FindCreature(args, out _);
                    // The type defaults to None and the count to 1. The type is parsed
                    // case-insensitively, and an unknown name throws.
                    var type = (DebuffType)Enum.Parse(typeof(DebuffType), (string)args["type"] ?? "None", true);
                    var gone = Auras.RemoveOnOwner(t, type, (int?)args["count"] ?? 1);
                    result = new { removed = gone, remaining = Auras.Of(t).Count };
                    return true;
                }
                case "core_threat_drop":
                {
                    // The "by" actor is required: if it is missing, the case throws before any
                    // threat is dropped. keep defaults to 0.
                    var by = Actor(args, "by", "byZdo") ?? throw new ArgumentException("by");
                    int d = Threat.Drop(by, (float?)args["keep"] ?? 0f);
                    // The creature's AI description is included only when a zdo argument names
                    // one. Otherwise remaining is null.
                    var tgt = args["zdo"] != null ? FindCreature(args, out _) : null;
                    result = new { dropped = d, remaining = tgt != null ? CreatureAI.Describe(tgt) : (object)null };
                    return true;
                }
                #endregion
                #region Debuff
                case "core_debuff_offer":
                {
                    var t = FindCreature(args, out _);
                    // The id defaults to sunder and the duration to 20 seconds, with both numeric
                    // factors fixed at 1. LastDropped is reported so the caller can see what the
                    // apply displaced.
                    AbilityKit.ApplyDebuff(t, (string)args["id"] ?? "sunder", 1f, 1f, (float?)args["seconds"] ?? 20f);
                    result = new { offered = true, dropped = AbilityKit.LastDropped };
                    return true;
                }
                #endregion
                
                #region Table
                case "core_table":
                {
                    // The toggle runs before the snapshot, so enabled shows the new setting.
                    if (args["enabled"] != null) CombatTable.TestSet((bool)args["enabled"]);
                    result = new
                    {
                        enabled = CombatTable.Enabled,
                        incomingOn = CombatTable.IncomingOn,
                        armorByLevel = CombatTable.ArmorByLevel,
                        spellPower = CombatTable.SpellPowerOn,
                        partialResists = CombatTable.PartialResists,
                        counts = CombatTable.Counts,
                        lastOutgoing = CombatTable.LastOutgoing.ToString(),
                        lastIncoming = CombatTable.LastIncoming.ToString(),
                        lastMitigation = Math.Round((double)CombatTable.LastMitigation, 2),
                    };
                    return true;
                }
                case "core_table_sample":
                {
                    var p = Me;
                    var t = FindCreature(args, out _);
                    // The sample count defaults to 2000 and is held between 100 and 20000, so 50
                    // becomes 100 and 50000 becomes 20000.
                    int n = Mathf.Clamp((int?)args["n"] ?? 2000, 100, 20000);
                    var sheet = StatCalculator.Get(p);
                    // The sample hit is blockable and takes its attacker from the creature. Only
                    // the ranged flag can be overridden.
                    var h = new HitData { m_blockable = true };
                    if (args["ranged"] != null) h.m_ranged = (bool)args["ranged"];
                    h.SetAttacker(t);
                    bool incomingSide = (string)args["side"] == "in";
                    bool spell = args["spell"] != null && (bool)args["spell"];
                    // side=in builds the table for hits coming at the player. Anything else builds
                    // the outgoing table, counted as melee only when it is neither a spell nor
                    // ranged, and uses the spell or physical crit chance to match.
                    var table = incomingSide ? CombatTable.Incoming(p, t, sheet, h)
                        : CombatTable.Outgoing(p, t, sheet, h, spell, !spell && !h.m_ranged, spell ? StatCalculator.SpellCritChance(sheet) : StatCalculator.CritChance(sheet));
                    var tally = new Dictionary<string, double>();
                    // The same table is rolled n times, and the tally counts each outcome by its
                    // enum name.
                    for (int i = 0; i < n; i++)
                    {
                        var outcome = CombatTable.Roll(table, null, null);
                        string k = outcome.ToString();
                        tally.TryGetValue(k, out double c);
                        tally[k] = c + 1;
                    }
                    // Counts become percentages of n: 300 crits out of 2000 gives 15.0. The keys
                    // are copied first so the loop can overwrite the values while it iterates.
                    foreach (var k in tally.Keys.ToList()) tally[k] = Math.Round(tally[k] / n * 100.0, 2);
                    result = new
                    {
                        table = new
                        {
                            miss = table.Miss,
                            dodge = table.Dodge,
                            parry = table.Parry,
                            glancing = table.Glancing,
                            block = table.Block,
                            crit = table.Crit,
                            glanceDamage = table.GlanceDamage,
                        },
                        observed = tally,
                        attackerLevel = LevelSync.CombatLevel(p),
                        defenderLevel = CombatTable.LevelOf(t),
                        defenderBoss = t.IsBoss(),
                        defenseSkill = CombatTable.DefenseSkill(p, sheet),
                        defenseBonus = CombatTable.DefenseBonus(p, sheet),
                        weaponSkill = CombatTable.WeaponSkill(p, p.GetCurrentWeapon()),
                        shieldBlock = Math.Round((double)CombatTable.ShieldBlockValue(p), 1),
                        spellPower = Math.Round((double)CombatTable.SpellPower(p, sheet), 1),
                        attackPower = CombatTable.AttackPower(p, sheet, false),
                    };
                    return true;
                }
                // Computes combat math from arguments only, without a live target. level defaults
                // to 20, and the attacker level defaults to that same level.
                case "core_table_math":
                {
                    int L     = (int?)args["level"] ?? 20;
                    int oL    = (int?)args["attackerLevel"] ?? L;
                    bool boss = args["boss"] != null && (bool)args["boss"];
                    // skA is the defender-side skill: SkillPerLevel times the level plus an
                    // optional defense bonus. skD is SkillPerLevel times the attacker level, with
                    // 3 extra levels added for a boss.
                    float skA = CombatTable.SkillPerLevel * L + ((float?)args["defenseBonus"] ?? 0f);
                    float skD = CombatTable.SkillPerLevel * (oL + (boss ? 3 : 0));
                    float resist = (float?)args["resistMean"] ?? 30f;
                    // The fixed seed 7 makes the partial-resist histogram repeat from run to run
                    // for the same resist mean.
                    var hist = new Dictionary<string, int>(); float resSum = 0; var rr = new System.Random(7);
                    // Each of the 4000 samples is summed for the mean and counted in the histogram
                    // under its value rounded to a whole number.
                    for (int i = 0; i < 4000; i++) { float x = CombatTable.PartialResist(resist, (float)rr.NextDouble()); resSum += x; hist.TryGetValue(x.ToString("0"), out int c); hist[x.ToString("0")] = c + 1; }
                    // Default table: 5 miss, 5 dodge, 5 parry, 10 glancing, 5 block, 20 crit, each
                    // overridable from the arguments.
                    var t = new CombatTable.Table
                    {
                        Miss = (float?)args["miss"] ?? 5f, Dodge = (float?)args["dodge"] ?? 5f, Parry = (float?)args["parry"] ?? 5f,
                        Glancing = (float?)args["glancing"] ?? 10f, Block = (float?)args["block"] ?? 5f, Crit = (float?)args["crit"] ?? 20f,
                    };
                    var outcomes = new Dictionary<string, int>();
                    // Instead of the null used elsewhere, each call gets a fixed input from 0.5 to
                    // 99.5 in steps of 1. The 100 calls give one entry per slot, and the tally
                    // shows how many slots each outcome takes.
                    for (int i = 0; i < 100; i++) { var o = CombatTable.Roll(t, i + 0.5f, null); string k = o.ToString(); outcomes.TryGetValue(k, out int c); outcomes[k] = c + 1; }
                    // In this table miss, dodge and parry alone sum to 90 and crit asks for 50, so
                    // the total passes 100. fullTableCrits counts how many of the 100 slots still
                    // come out as Crit.
                    var full = new CombatTable.Table { Miss = 40f, Dodge = 30f, Parry = 20f, Glancing = 0f, Block = 0f, Crit = 50f };
                    int fullTableCrits = Enumerable.Range(0, 100).Count(s => CombatTable.Roll(full, s + 0.5f, null) == AttackOutcome.Crit);
                    // Armor mitigation is reported at the given armor (default 37) and at 100000
                    // against the attacker level. templeRunCap is a fixed 75.
                    result = new
                    {
                        armorVanilla = Math.Round((double)CombatTable.ArmorMitigation((float?)args["armor"] ?? 37f, oL), 2),
                        armorExtreme = Math.Round((double)CombatTable.ArmorMitigation(100000f, oL), 2),
                        templeRunCap = 75f,
                        gapMissDelta = Math.Round((double)Mathf.Max(0f, 5f + (skD - skA) * 0.2f), 3),
                        coefficients = new
                        {
                            dpsDirect = Math.Round((double)CombatTable.Coefficient(new AbilityDef { CastTime = 0f }, false, false), 4),
                            dpsInstant = Math.Round((double)CombatTable.Coefficient(new AbilityDef { CastTime = 2.5f }, false, false), 4),
                            dpsSlow = Math.Round((double)CombatTable.Coefficient(new AbilityDef { CastTime = 3.5f }, false, false), 4),
                            dpsInstantSpell = Math.Round((double)CombatTable.Coefficient(new AbilityDef { CastTime = 2.5f, Spell = true }, false, false), 4),
                            dotFast = Math.Round((double)CombatTable.DotCoefficient(12f, false), 4),
                            dotSlow = Math.Round((double)CombatTable.DotCoefficient(15f, false), 4),
                        },
                        partialResist = new { mean = resist, observedMean = Math.Round(resSum / 4000f, 2), histogram = hist },
                        outcomeSplit = outcomes,
                        fullTableCrits,
                    };
                    return true;
                }
                case "table_stat":
                {
                    // reset zeroes every test bonus slot up to StatSheet.Count before any new
                    // value is written.
                    if (args["reset"] != null && (bool)args["reset"]) for (int i = 0; i < StatSheet.Count; i++) StatCalculator.TestBonus.Values[i] = 0f;
                    // A named stat is parsed case-insensitively, and its test bonus is set to
                    // value, or 0 when value is missing.
                    if (args["stat"] != null) StatCalculator.TestBonus[(StatType)Enum.Parse(typeof(StatType), (string)args["stat"], true)] = (float?)args["value"] ?? 0f;
                    if (args["fillSkill"] != null && (bool)args["fillSkill"]) WeaponSkill.FillToCap(Me);
                    // Sets weapon skill AT the cap, or that many raised points BELOW it.
                    if (args["skillShort"] != null) WeaponSkill.Set(Me, Skills.SkillType.Clubs, Mathf.Max(0, WeaponSkill.Cap(Me) - (int)args["skillShort"]));
                    // Invalidate runs after all the writes above and before Get, so the sheet read
                    // next is built after the new bonuses and skill.
                    StatCalculator.Invalidate();
                    var sheet = StatCalculator.Get(Me);
                    result = new
                    {
                        effectiveAxes = WeaponSkill.Effective(Me, Skills.SkillType.Clubs),
                        rawAxes = WeaponSkill.Cap(Me),
                        hit = sheet[StatType.Hit],
                        guard = sheet[StatType.Guard],
                        agility = sheet[StatType.Agility],
                        fireRes = sheet[StatType.FireRes],
                        critChance = StatCalculator.CritChance(sheet),
                    };
                    return true;
                }
                case "table_texts":
                {
                    // The optional clear runs first. The result holds an array copy of the recent
                    // combat texts, not the live collection.
                    if (args["clear"] != null && (bool)args["clear"]) ValheimMMO.WowHud.CombatText.Recent.Clear();
                    result = new { texts = ValheimMMO.WowHud.CombatText.Recent.ToArray() };
                    return true;
                }
                case "table_swing":
                {
                    var p = Me;
                    var target = FindCreature(args, out _);
                    // The swing count defaults to 400 and is held between 20 and 500. kind picks
                    // the skill: spell uses ElementalMagic, ranged uses Bows, anything else uses
                    // Clubs.
                    int n = Mathf.Clamp((int?)args["n"] ?? 400, 20, 500);
                    string kind = (string)args["kind"] ?? "melee";
                    string side = (string)args["side"] ?? "current";
                    var skill = kind == "spell" ? Skills.SkillType.ElementalMagic
                        : kind == "ranged" ? Skills.SkillType.Bows : Skills.SkillType.Clubs;
                    // The patch method is looked up by name and called with a null instance,
                    // taking the target and the hit and returning whether the hit landed.
                    var dmg = AccessTools.Method(typeof(StatPatches), "Character_Damage");
                    var before = p.transform.position;
                    // side=front puts the player 2.5 units along the target's flattened forward
                    // direction, and back puts it 2.5 units behind. The original position is
                    // restored in the finally block below.
                    if (side != "current")
                    {
                        // Zeroing y before normalizing keeps the offset horizontal, so the player
                        // ends up at the target's height.
                        var fwd = target.transform.forward; fwd.y = 0;
                        p.transform.position = target.transform.position + fwd.normalized * (side == "front" ? 2.5f : -2.5f);
                    }
                    StatCalculator.Invalidate();
                    var sheet = StatCalculator.Get(p);
                    bool tablesOn = CombatTable.Enabled;
                    bool spellSwing = kind == "spell";
                    int lvl = LevelSync.CombatLevel(p);
                    int dlvl = CombatTable.LevelOf(target);
                    object rolled = null;
                    // The miss chance is computed whether or not tables are on, using
                    // MobLevels.EffectiveLevel. The reported defenderLevel comes from
                    // CombatTable.LevelOf instead.
                    float targetMiss = CombatTable.MissChance(sheet, lvl, MobLevels.EffectiveLevel(target), 0f, spellSwing);
                    // The peek table is only reported for comparison. The swings below go through
                    // the real damage path, which does its own rolling.
                    if (tablesOn)
                    {
                        var peek = new HitData { m_skill = skill };
                        peek.SetAttacker(p);
                        var peekTable = CombatTable.Outgoing(p, target, sheet, peek, spellSwing, kind == "melee",
                            spellSwing ? StatCalculator.SpellCritChance(sheet) : StatCalculator.CritChance(sheet));
                        rolled = new
                        {
                            miss = peekTable.Miss, dodge = peekTable.Dodge, parry = peekTable.Parry,
                            glancing = peekTable.Glancing, block = peekTable.Block, crit = peekTable.Crit,
                            glanceDamage = peekTable.GlanceDamage,
                        };
                    }
                    // Counts are copied before the loop so the per-key increase can be worked out
                    // afterwards.
                    var beforeCounts = new Dictionary<string, int>(CombatTable.Counts);
                    var damage = new Dictionary<string, double>();
                    var cnt = new Dictionary<string, int>();
                    int swung = 0, vanished = 0;
                    var errors = new List<string>();
                    try
                    {
                        for (int i = 0; i < n; i++)
                        {
                            // Each swing uses a fresh hit of 100 slash at the target's center.
                            // Everything but melee, spells included, is marked ranged.
                            var hit = new HitData
                            {
                                m_skill = skill,
                                m_ranged = kind != "melee",
                                m_point = target.GetCenterPoint(),
                            };
                            hit.m_damage.m_slash = 100f;
                            hit.SetAttacker(p);
                            // LastOutgoing is reset to Hit before each call. If the damage path
                            // leaves it alone, that swing is reported as Hit, not as the outcome
                            // of the swing before.
                            CombatTable.LastOutgoing = AttackOutcome.Hit;
                            bool landed = (bool)dmg.Invoke(null, new object[] { target, hit });
                            // With tables off there is no table outcome, so swings are split only
                            // into Landed and Miss.
                            string outcome = tablesOn ? CombatTable.LastOutgoing.ToString()
                                : (landed ? "Landed" : "Miss");
                            // Damage is read from the hit after the call, so it includes any
                            // changes the damage path made to that hit object. The sums and counts
                            // are kept per outcome.
                            if (landed)
                            {
                                swung++;
                                damage.TryGetValue(outcome, out double sum);
                                damage[outcome] = sum + hit.GetTotalDamage();
                                cnt.TryGetValue(outcome, out int c);
                                cnt[outcome] = c + 1;
                            }
                            else vanished++;
                        }
                    }
                    catch (Exception ex) { errors.Add(ex.ToString()); }
                    finally { p.transform.position = before; }
                    // Only keys starting with "out:" that grew during the run are kept, with the
                    // prefix cut off, so "out:Crit" rising from 10 to 40 is reported as Crit = 30.
                    var reality = new Dictionary<string, int>();
                    foreach (var kv in CombatTable.Counts)
                        if (kv.Key.StartsWith("out:"))
                        {
                            beforeCounts.TryGetValue(kv.Key, out int b);
                            if (kv.Value - b > 0) reality[kv.Key.Substring(4)] = kv.Value - b;
                        }
                    result = new
                    {
                        requested = n,
                        tablesOn,
                        attackerLevel = lvl,
                        defenderLevel = dlvl,
                        defenderBoss = target.IsBoss(),
                        rolled,
                        missChance = Math.Round((double)targetMiss, 2),
                        landed = swung,
                        vanished,
                        reality,
                        damage = damage.ToDictionary(kv => kv.Key, kv => Math.Round(kv.Value, 1)),
                        counts = cnt,
                        errors,
                        texts = ValheimMMO.WowHud.CombatText.Recent.Distinct().ToArray(),
                    };
                    return true;
                }
                case "table_incoming":
                {
                    var p = Me;
                    var attacker = FindCreature(args, out _);
                    // The count is held between 20 and 500. facing=front turns the player toward
                    // the attacker, and any other value turns it away. The case comes before armor
                    // and ranged settings.
                    int n = Mathf.Clamp((int?)args["n"] ?? 400, 20, 500);
                    string facing = (string)args["facing"] ?? "front";
                    string element = (string)args["element"]; // null = a melee swing (blockable, armored)
                    float armor = (float?)args["armor"] ?? 0f;
                    bool ranged = args["ranged"] != null && (bool)args["ranged"];
                    // The RPC damage patch is called the same way as in table_swing, with the
                    // player as the target.
                    var dmg = AccessTools.Method(typeof(StatPatches), "Character_RPC_Damage");
                    var rot = p.transform.rotation;
                    var toward = attacker.transform.position - p.transform.position; toward.y = 0;
                    // Turning is skipped when the horizontal distance is 0.1 units or less,
                    // because a near-zero direction gives no usable rotation. The old rotation is
                    // restored in the finally block.
                    if (toward.sqrMagnitude > 0.01f)
                        p.transform.rotation = Quaternion.LookRotation(facing == "front" ? toward : -toward);
                    StatCalculator.Invalidate();
                    var sheet = StatCalculator.Get(p);
                    int lvl = LevelSync.CombatLevel(p), alvl = CombatTable.LevelOf(attacker);
                    object rolled = null;
                    // As in table_swing, the peek table is only reported. The rolls come from the
                    // real damage path.
                    if (CombatTable.Enabled)
                    {
                        var peekHit = new HitData { m_blockable = true, m_ranged = ranged };
                        peekHit.SetAttacker(attacker);
                        var peek = CombatTable.Incoming(p, attacker, sheet, peekHit);
                        rolled = new { miss = peek.Miss, dodge = peek.Dodge, parry = peek.Parry, glancing = peek.Glancing, block = peek.Block, crit = peek.Crit };
                    }
                    var beforeCounts = new Dictionary<string, int>(CombatTable.Counts);
                    var damage = new Dictionary<string, double>();
                    var cnt = new Dictionary<string, int>();
                    var damageBySchool = new Dictionary<string, int>();
                    int taken = 0, avoided = 0;
                    float armorCut = 0, magicResist = 0;
                    int resistHits = 0;
                    var errors = new List<string>();

                    try
                    {
                        for (int i = 0; i < n; i++)
                        {
                            var hit = new HitData { m_blockable = true, m_ranged = ranged, m_point = p.GetCenterPoint() };
                            if (element != null)
                            {
                                // Fire, frost, poison and spirit map to their own damage type. Any
                                // other non-null element string becomes 100 lightning.
                                if (element == "fire") hit.m_damage.m_fire = 100f;
                                else if (element == "frost") hit.m_damage.m_frost = 100f;
                                else if (element == "poison") hit.m_damage.m_poison = 100f;
                                else if (element == "spirit") hit.m_damage.m_spirit = 100f;
                                else hit.m_damage.m_lightning = 100f;
                            }
                            else hit.m_damage.m_slash = 100f;
                            hit.SetAttacker(attacker);
                            // LastIncoming is reset before each call for the same reason as
                            // LastOutgoing in table_swing.
                            CombatTable.LastIncoming = AttackOutcome.Hit;
                            bool landed = (bool)dmg.Invoke(null, new object[] { p, hit });
                            // The table outcome is used only when both the table and its incoming
                            // side are on. Otherwise swings count only as Landed or Miss.
                            string outcome = CombatTable.Enabled && CombatTable.IncomingOn ? CombatTable.LastIncoming.ToString()
                                : (landed ? "Landed" : "Miss");
                            // Avoided swings skip all the damage and resist bookkeeping below.
                            if (!landed) { avoided++; continue; }
                            taken++;
                            // Extra armor is applied to physical hits only, after the damage call.
                            // armorCut is overwritten each time, so it holds the mitigation from
                            // the last landed swing, not an average.
                            if (element == null && armor > 0f)
                            {
                                hit.ApplyArmor(armor);
                                armorCut = CombatTable.LastMitigation;
                            }
                            float after = hit.GetTotalDamage();
                            damage.TryGetValue(outcome, out double d); damage[outcome] = d + after;
                            cnt.TryGetValue(outcome, out int c); cnt[outcome] = c + 1;
                            if (element != null)
                            {
                                // Only Hit, Block and Landed outcomes feed the resist sample, so
                                // crits and glancing hits do not affect the partial-resist
                                // figures.
                                if (outcome == "Hit" || outcome == "Block" || outcome == "Landed")
                                {
                                    // The shave is the percent of the 100 base damage removed: 70
                                    // left gives (1 - 0.7) × 100 = 30, counted under the key "30".
                                    float shave = Mathf.Round((1f - after / 100f) * 100f);
                                    damageBySchool.TryGetValue(shave.ToString("0"), out int ds);
                                    damageBySchool[shave.ToString("0")] = ds + 1;
                                    magicResist += shave;
                                    resistHits++;
                                }
                            }
                        }
                    }
                    catch (Exception ex) { errors.Add(ex.ToString()); }
                    finally { p.transform.rotation = rot; }

                    // Same before/after comparison as table_swing, over keys starting with "in:"
                    // with the three-character prefix removed.
                    var reality = new Dictionary<string, int>();
                    foreach (var kv in CombatTable.Counts)
                        if (kv.Key.StartsWith("in:"))
                        {
                            beforeCounts.TryGetValue(kv.Key, out int b);
                            if (kv.Value - b > 0) reality[kv.Key.Substring(3)] = kv.Value - b;
                        }
                    // The reported mean partial resist is the sum of shaves divided by the resist
                    // hits, or 0 when there were none. The stat-based resist mean is worked out
                    // only for fire and is 0 for other elements.
                    result = new
                    {
                        requested = n,
                        tablesOn = CombatTable.Enabled,
                        incomingOn = CombatTable.IncomingOn,
                        defenderLevel = lvl,
                        attackerLevel = alvl,
                        attackerBoss = attacker.IsBoss(),
                        rolled,
                        hit = taken,
                        avoided,
                        reality,
                        damage = damage.ToDictionary(kv => kv.Key, kv => Math.Round(kv.Value, 1)),
                        counts = cnt,
                        meanCoeffAfterArmor = Math.Round((double)armorCut, 2),
                        predicted = Math.Round((double)CombatTable.ArmorMitigation(armor, alvl), 2),
                        damageBySchool,
                        meanPartialResist = resistHits > 0 ? Math.Round((double)(magicResist / resistHits), 2) : 0.0,
                        magicResist = element == "fire" ? Math.Round((double)CombatTable.ResistMean(sheet, StatType.FireRes, lvl, alvl), 2) : 0.0,
                        shieldBlockValue = Math.Round((double)CombatTable.ShieldBlockValue(p), 1),
                        hasShield = CombatTable.Shield(p) != null,
                        canParry = CombatTable.CanParry(p, ClassRegistry.Of(p)),
                        errors,
                        texts = ValheimMMO.WowHud.CombatText.Recent.Distinct().ToArray(),
                    };
                    return true;
                }
                #endregion
                // Unmatched commands return false and leave result null for the next handler.
                default: return false;
            }
        }
    }
}
