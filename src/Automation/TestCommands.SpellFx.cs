/*
 * Runs the test harness's spell effect, animation, dodge and pose commands, each as one case of a
 * switch on the command name, and answers with an anonymous report object. A name no case matches
 * returns false so another handler can take it. Most cases read or drive static state held by
 * SpellFx.Anims, CustomAnims, SpellFxData and SpellFxSpawner, so a report shows what earlier
 * commands left behind. Holds and buffs are released later by callbacks scheduled with
 * Combat.After. spellfx_fire passes its stages to SpellFxPlay inside SpellFx.As, and SpellFxPlay
 * chooses a SpellFx call for each stage name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using HarmonyLib;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Spell effect, animation and pose commands the test harness calls: resolution reports,
        /// firing an ability's effects, playing or holding animations, dodging, resetting the
        /// pose and reloading the effect data. Returns false for any other command so the next
        /// handler keeps it.
        /// </summary>
        static bool TryHandleSpellFx(string cmd, JObject args, out object result)
        {
            // The out parameter must be set before any return, including the default case that
            // returns false.
            result = null;
            switch (cmd)
            {
                case "spellfx_check":
                {
                    var me = Player.m_localPlayer;
                    // Without a player or a held weapon the name falls back to "AxeBronze", so
                    // references still resolve against some weapon when no player exists.
                    var weapon = me?.GetCurrentWeapon()?.m_dropPrefab?.name ?? "AxeBronze";
                    var restored = new List<object>();
                    var unresolved = new List<string>();
                    // Each prefab reference is resolved against the weapon. An empty result goes
                    // into unresolved but still gets a row in restored with an empty names array.
                    // needsSync is true when any resolved prefab passes SpellFxSpawner.Networked.
                    foreach (var r in SpellFxData.AllRefs())
                    {
                        var found = SpellFxSpawner.Resolve(r.Reference, weapon);
                        if (found.Count == 0) unresolved.Add($"{r.Ability} {r.Stage}: {r.Reference}");
                        restored.Add(new { r.Ability, r.Stage, r.Reference,
                            names = found.Select(g => g.name).ToArray(),
                            needsSync = found.Any(SpellFxSpawner.Networked) });
                    }

                    // Holds too. A hold stage names an animation instead of prefabs, and
                    // whether it resolves depends on the loaded animation table, so the report
                    // reads the same mapping the cast does for the player and reports it for
                    // each class.
                    var animRestored = new List<object>();
                    var animUnresolved = new List<string>();
                    var animOrphans = new List<string>();
                    var animTotals = new Dictionary<string, int>();
                    // animTotals gets the class's ability count only when the class has a registry
                    // definition.
                    foreach (var cls in SpellFxClasses)
                    {
                        var def = ClassRegistry.Get(cls);
                        // A class with no definition is reported as an orphan, and none of its
                        // abilities are checked.
                        if (def == null) { animOrphans.Add("class " + cls); continue; }
                        animTotals[cls] = def.Abilities.Count;
                        foreach (var a in def.Abilities)
                        {
                            var entry = SpellFxData.For(a.Name);
                            // An ability with no effect entry is an orphan. An entry filed under
                            // another class is noted but still checked below.
                            if (entry == null) { animOrphans.Add(a.Name); continue; }
                            if (entry.Class != cls) animOrphans.Add($"{a.Name}: class {entry.Class} (is {cls})");
                            foreach (var key in new[] { "cast", "release" })
                            {
                                var anim = SpellFxData.StageOf(entry, key)?.Anim;
                                // With no player, or no animation on the stage, the stage is
                                // skipped and shows up in neither list.
                                if (string.IsNullOrEmpty(anim) || me == null) continue;
                                var resolved = SpellFx.Anims.Resolve(me, anim, weapon);
                                // Type.None marks a spec that maps to nothing. Every checked stage
                                // still goes into animRestored, so the list covers resolved and
                                // unresolved stages alike.
                                if (resolved.Type == SpellFx.Anims.Type.None) animUnresolved.Add($"{a.Name} {key}: {anim}");
                                animRestored.Add(new { a.Name, stage = key, spec = anim,
                                    type = resolved.Type.ToString(), name = resolved.Name, from = resolved.From });
                            }
                        }
                    }
                    // This is the reverse of animOrphans: effect entries whose key matches no
                    // ability that SpellFxAbility can find.
                    var fxOrphans = SpellFxData.Data.Abilities.Keys.Where(k => SpellFxAbility(k) == null).ToArray();

                    int spwTotal = SpellFxAbilities().Count();
                    object paramTypes = null;
                    // A missing "params" key casts to null, so the parameter list is built only
                    // for an explicit true and a present player.
                    if ((bool?)args["params"] == true && me != null)
                        paramTypes = SpellFx.Anims.Params(me).OrderBy(kv => kv.Key)
                            .Select(kv => kv.Key + ":" + kv.Value.ToString()).ToArray();
                    // restored and restoredFx are counts. refs and animsOut carry the matching row
                    // lists.
                    result = new { fxProblems = SpellFxData.Problems.ToArray(),
                        spwTotal, fxTotal = SpellFxData.Data.Abilities.Count, fxByClass = animTotals,
                        animOrphans, fxOrphans, restored = restored.Count, unresolved,
                        restoredFx = animRestored.Count, unresolvedFx = animUnresolved,
                        animsOut = animRestored, refs = restored,
                        weapon, animParams = paramTypes, carry = SpellFxCarry.State() };
                    return true;
                }

                case "spellfx_fire":
                {
                    var me = Player.m_localPlayer;
                    var name = (string)args["ability"];
                    var ability = SpellFxAbility(name);
                    var entry = SpellFxData.For(name);
                    // The command is recognised, so a missing player, ability or entry is raised
                    // as an exception rather than returned as false.
                    if (me == null || ability == null || entry == null)
                        throw new InvalidOperationException("no player, ability or entry: " + name);

                    // Aim at the selection first. Falling back to the target in front and then
                    // to a point ahead covers headless runs, which have no selection.
                    Character target = WowHud.TargetTracker.Selected;
                    // A missing, self or dead selection is replaced by the target in front,
                    // searched out to the ability's range, or to 30 when the range is zero or
                    // less.
                    if (target == null || target == me || target.IsDead())
                        target = Classes.Combat.FrontTarget(me, ability.Range > 0f ? ability.Range : 30f);
                    // With no target the point is 6 units ahead. For example, a player at (0,0,0)
                    // facing +z aims at (0,0,6).
                    var point = target != null
                        ? target.transform.position
                        : me.transform.position + me.transform.forward * 6f;

                    // Defaults to 3 and sets when the buff from a persist stage is ended.
                    var seconds = (float?)args["seconds"] ?? 3f;

                    // All stages of the entry by default, or the named subset.
                    var stages = (args["stages"] as JArray)?.Select(s => (string)s).ToList()
                        ?? SpellFxData.StageNames.ToList();
                    // SpellFx.Sent is read before and after the play, and the difference is
                    // reported as the number of sends this command caused.
                    var beforeSent = SpellFx.Sent;
                    var played = new List<string>();
                    SpellFx.As(name, () =>
                    {
                        // The element argument is null, so the element impact fallback in
                        // SpellFxPlay never runs from this command.
                        SpellFxPlay(entry, stages, me, null, point, played);
                        Classes.Combat.After(seconds, () => SpellFx.EndBuff(name));
                        return true;
                    });

                    // aim is null when the point ahead was used instead of a character.
                    result = new { name, played, sent = SpellFx.Sent - beforeSent,
                        aim = target != null ? target.m_name : null, at = new[] { point.x, point.y, point.z } };
                    return true;
                }

                case "spellfx_anim":
                {
                    // Play or hold an animation on the local player through the same paths a
                    // cast uses. hold releases it again after that many seconds.
                    var me = Player.m_localPlayer;
                    if (me == null) throw new InvalidOperationException("no player");
                    var spec = (string)args["spec"];
                    // Without "hold", or with zero or less, the animation plays once instead of
                    // being held.
                    var hold = (float?)args["hold"] ?? 0f;
                    // Resolved with the held weapon, the way a cast resolves it.
                    var weaponName = me.GetCurrentWeapon()?.m_dropPrefab?.name;
                    var resolved = SpellFx.Anims.Resolve(me, spec, weaponName);

                    // The stage is built here, not looked up. AnimTime stays null when the
                    // argument is absent.
                    var stage = new SpellFxData.Stage { Anim = spec, AnimTime = (float?)args["animTime"] };
                    if (hold > 0f)
                    {
                        // TestHolding is raised before Hold and cleared inside the callback before
                        // EndHold. The callback reads the local player again when it runs, instead
                        // of reusing me.
                        SpellFx.Anims.TestHolding = true;
                        SpellFx.Anims.Hold(me, stage, hold);
                        Classes.Combat.After(hold, () =>
                        {
                            SpellFx.Anims.TestHolding = false;
                            SpellFx.Anims.EndHold(Player.m_localPlayer);
                        });
                    }
                    else SpellFx.Anims.Play(me, stage);

                    // The resolution comes from before the play, while holding, played and skipped
                    // are read after it.
                    result = new { spec, type = resolved.Type.ToString(), name = resolved.Name, from = resolved.From,
                        holding = SpellFx.Anims.Holding,
                        played = SpellFx.Anims.LastPlayed, skipped = SpellFx.Anims.Skipped };
                    return true;
                }

                case "spellfx_state":
                {
                    var me = Player.m_localPlayer;
                    // meta comes from SpellFx.Anims.RawInAttack and engine from InAttack, so the
                    // two attack readings can be compared. Each is false when there is no player.
                    result = new { spawned = SpellFxSpawner.State(),
                        meta = me != null && SpellFx.Anims.RawInAttack(me),
                        engine = me != null && me.InAttack(),
                        rolling = me != null && me.InDodge(),
                        casting = AbilityRunner.Casting?.Ability.Name,
                        // Asks the Animator about the last hold, if that parameter is a bool.
                        heldParam = me != null && SpellFx.Anims.LastHeld != null
                            && SpellFx.Anims.Params(me).ContainsKey(SpellFx.Anims.LastHeld)
                            && SpellFx.Anims.Params(me)[SpellFx.Anims.LastHeld] == AnimatorControllerParameterType.Bool
                            && me.GetComponentInChildren<Animator>().GetBool(SpellFx.Anims.LastHeld) };
                    return true;
                }

                case "spellfx_set":
                {
                    // The reply is the settings as they stand after the write.
                    SpellFx.TestSet((string)args["level"], (float?)args["volume"],
                        (bool?)args["shake"], (bool?)args["flash"]);
                    // The values are read back after TestSet, so the reply shows what it kept.
                    result = new { level = SpellFx.Label, volume = SpellFx.Volume,
                        cameraShake = SpellFx.CameraShake, hitFlash = SpellFx.HitFlash };
                    return true;
                }

                case "anim_clips":
                {
                    // The loaded clip set, then every animation an ability asks for as a clip
                    // and whether it is loaded.
                    var me = Player.m_localPlayer;
                    // loop holds the start and end only for looping clips. hips only tells whether
                    // the clip has hip data.
                    var clips = CustomAnims.Names.Select(n => CustomAnims.Get(n)).Select(c => new {
                        name = c.Name, length = c.Length, frames = c.Frames, bones = c.Bones.Length,
                        loop = c.Loops ? new float[] { c.LoopStart, c.LoopEnd } : null,
                        legsWhenMoving = c.LegsWhenMoving, hips = c.Hips != null }).ToArray();
                    var asked = new List<object>();
                    var missing = new List<string>();
                    foreach (var kv in SpellFxData.Data.Abilities)
                        foreach (var key in new[] { "cast", "release" })
                        {
                            // The entry is looked up by key again, and abilities without an
                            // animation on the stage are skipped.
                            var anim = SpellFxData.StageOf(SpellFxData.For(kv.Key), key)?.Anim;
                            if (anim == null) continue;
                            // A spec can hold several '|' parts. Only trimmed parts starting with
                            // "clip:" are checked, and Substring(5) strips that five-character
                            // prefix, so "clip:Slash | swing" checks "Slash". played comes from
                            // ClipOf on the whole spec.
                            foreach (var spec in anim.Split('|').Select(x => x.Trim()).Where(x => x.StartsWith("clip:")))
                            {
                                bool have = CustomAnims.Has(spec.Substring(5));
                                if (!have) missing.Add(kv.Key + " " + key + ": " + spec);
                                asked.Add(new { ability = kv.Key, stage = key, clip = spec.Substring(5),
                                    loaded = have, played = CustomAnims.ClipOf(anim) });
                            }
                        }
                    result = new { problems = CustomAnims.Problems.ToArray(), clips, asked, missing,
                        missingBones = me != null ? CustomAnims.MissingBones(me) : null };
                    return true;
                }

                case "anim_play":
                {
                    var me = Player.m_localPlayer;
                    if (me == null) throw new InvalidOperationException("no player");
                    var clip = (string)args["clip"];
                    bool hold = (bool?)args["hold"] ?? false;
                    float seconds = (float?)args["seconds"] ?? 2f;
                    // Why a play did not run, read from the same checks Play runs.
                    var blocked = CustomAnims.BlockedReason(me);
                    bool ok = CustomAnims.Play(me, clip, hold, seconds);
                    // The release is scheduled only for a hold that actually started. It reads the
                    // local player again when it fires.
                    if (ok && hold) Classes.Combat.After(seconds, () => CustomAnims.Release(Player.m_localPlayer));
                    result = new { clip, played = ok, has = CustomAnims.Has(clip),
                        blockedBy = ok ? null : blocked, state = CustomAnims.State() };
                    return true;
                }

                case "anim_stop":
                    // Called with the local player as it stands, even when that is null.
                    CustomAnims.Stop(Player.m_localPlayer);
                    result = new { state = CustomAnims.State() };
                    return true;

                case "anim_state":
                {
                    // Counters too, not just what is running now.
                    result = new { running = CustomAnims.State(), count = CustomAnims.Count,
                        pooled = CustomAnims.Pooled, started = CustomAnims.Started,
                        finished = CustomAnims.Finished, interrupted = CustomAnims.Interrupted,
                        failed = CustomAnims.Failed, last = CustomAnims.LastStarted,
                        why = CustomAnims.LastInterruptReason,
                        holding = SpellFx.Anims.Holding, skipped = SpellFx.Anims.Skipped,
                        played = SpellFx.Anims.Played, recent = CustomAnims.Recent() };
                    return true;
                }

                case "player_dodge":
                {
                    // Dodges forward or back and reports whether the roll is seen as our own.
                    var me = Player.m_localPlayer;
                    if (me == null) throw new InvalidOperationException("no player");
                    // "back" set to true reverses the direction. A missing or false value dodges
                    // forward.
                    var dir = me.transform.forward * ((bool?)args["back"] == true ? -1f : 1f);
                    // Player.Dodge is found by name through Harmony's AccessTools and invoked with
                    // the direction vector.
                    AccessTools.Method(typeof(Player), "Dodge").Invoke(me, new object[] { dir });
                    // rolling and roll are read right after the call returns, from the same frame.
                    result = new { dodged = true, rolling = me.InDodge(), roll = CustomAnims.InOwnRoll(me) };
                    return true;
                }

                case "pose_state":
                    // Passes the local player as it stands, even when that is null.
                    result = PoseGuard.State(Player.m_localPlayer);
                    return true;

                case "pose_reset":
                {
                    var me = Player.m_localPlayer;
                    if (me == null) throw new InvalidOperationException("no player");
                    // A soft reset unless "hard" is true. The string passed with it is
                    // "pose_reset".
                    result = new { ran = PoseGuard.Reset(me, "pose_reset", (bool?)args["hard"] ?? false), state = PoseGuard.State(me) };
                    return true;
                }

                case "spellfx_reload":
                    // Custom clips load before the effect data, and the spawner is cleared after
                    // both. The reply counts entries from the newly loaded data.
                    CustomAnims.Load();
                    SpellFxData.Load();
                    SpellFxSpawner.Clear();
                    result = new { entries = SpellFxData.Data.Abilities.Count, problems = SpellFxData.Problems.ToArray() };
                    return true;

                default:
                    // An unknown command is left for the next handler.
                    return false;
            }
        }

        /// <summary>Plays the named stages of an effect entry for the local player aimed at a
        /// point, through the paths an ability's dispatch uses (call it inside SpellFx.As);
        /// the stages that went out are added to played. Travel needs a projectile and is
        /// skipped; an element's impact stands in when the entry has none.</summary>
        private static void SpellFxPlay(SpellFxData.Entry entry, List<string> stages, Player me,
            Combat.Dmg? element, Vector3 point, List<string> played)
        {
            // The character standing at the aim point, if any, takes the impact.
            Character at = Character.GetAllCharacters().Where(c => c != null && c != me && !c.IsDead()
                    && Vector3.Distance(c.transform.position, point) <= 1.5f)
                .OrderBy(c => Vector3.Distance(c.transform.position, point)).FirstOrDefault();
            // Stages play in the order given, and a name listed twice plays twice.
            foreach (string name in stages)
            {
                SpellFxData.Stage s = SpellFxData.StageOf(entry, name);
                if (s == null)
                {
                    // Without stage data only impact has a fallback, and only when an element is
                    // given, a character stands at the point, and SpellFx.Element succeeds. It is
                    // then recorded as "element:" plus the element's name in lower case.
                    if (name == "impact" && element.HasValue && at != null && SpellFx.Element(me, at, element.Value))
                        played.Add("element:" + element.Value.ToString().ToLowerInvariant());
                    continue;
                }
                // The length is the stage's Duration, else its Life, else 3 seconds. It is used
                // only by persist and ground.
                float seconds = s.Duration ?? s.Life ?? 3f;
                switch (name)
                {
                    case "cast": SpellFx.Anims.Play(me, s); break;
                    case "release": SpellFx.Replay(me); break;
                    // The impact lands on the character at the point, or on the bare point when
                    // none stands there.
                    case "impact": if (at != null) SpellFx.HitOn(me, at); else SpellFx.HitAt(me, point); break;
                    // burst defaults to a radius of 0, while ground defaults to 3.
                    case "burst": SpellFx.BurstAt(me, point, s.Radius ?? 0f); break;
                    case "tick": SpellFx.TickAt(me, point, at); break;
                    // A lasting effect on the caster: a buff, ended by SpellFx.EndBuff.
                    case "persist": SpellFx.Persist(me, me, seconds); break;
                    case "ground": SpellFx.Ground(me, point, s.Radius ?? 3f, seconds); break;
                    case "blink": case "lunge": case "leap": SpellFx.MoveFx(me, SpellFx.Context); break;
                    // Other names, travel among them, skip played.Add, so played lists only stages
                    // that went out.
                    default: continue;
                }
                played.Add(name);
            }
        }
    }
}
