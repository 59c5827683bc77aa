/*
 * Validates generated camp builds and works out combat figures for automation commands.
 * BuildValidate walks each camp that has a plan and collects its findings: missing pieces,
 * overlapping footprints, NPC spots inside other buildings, NPCs with no spot, and pieces blocking
 * a gate opening. It also reports how each theme's prefab chains resolve and checks the measured
 * shapes of stock pieces, folding every check except the theme report into one valid flag.
 * GateOpeningsBlocked, Overlap and Project supply the geometry. TryHandleCalc dispatches the
 * calc_* commands, and the calculator helpers share the static _calcDummy and _calcDummyKey
 * fields, which CalcTarget reuses and calc_clear destroys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Loot;
using ValheimMMO.Quests;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>Validates every planned camp's build, the prefab chains each theme
        /// resolves to, and the measured shapes of the stock pieces the builds rely on.</summary>
        static object BuildValidate()
        {
            // camps gets one entry per checked camp. ok starts true and is ANDed with every camp
            // and shape result, so any single failure makes the final valid false.
            var camps  = new List<object>();
            var ok     = true;

            // Camps without a plan are skipped and produce no entry.
            foreach (var camp in Camps.All.Where(c => CampBuilder.HasPlan(c.Id)))
            {
                var st = CampBuilder.Get(camp);
                var b  = st.Build;
                // A camp with no build fails the whole run and records only its error, skipping
                // every geometry check.
                if (b == null) { ok = false; camps.Add(new { id = camp.Id, error = st.Error }); continue; }

                // Gates are left out of the overlap and placement checks.
                var parts = b.Footprints.Where(f => f.Type != "gate").ToList();
                // The pair loop visits each unordered pair once, because j starts past i. With
                // three parts it tests (0,1), (0,2) and (1,2). Footprints sharing an Id are never
                // tested against each other.
                var overlaps = new List<string>();
                for (var i = 0; i < parts.Count; i++)
                for (var j = i + 1; j < parts.Count; j++)
                    if (parts[i].Id != parts[j].Id && Overlap(parts[i], parts[j]))
                        overlaps.Add(parts[i].Id + " / " + parts[j].Id);

                // NPC spots that stand inside a building other than their own.
                var inside = b.Spots
                    .SelectMany(s => parts
                        .Where(f => f.Id != s.Building && f.Type != "yard" && f.Contains(s.Pos, -0.2f))
                        .Select(f => (s.Id ?? s.Role + s.Index) + " in " + f.Id))
                    .ToList();

                // An NPC definition with an empty camp counts as belonging to the camp with Id
                // "starter". The camp's flight master, when set, must also find a spot.
                var defs = Quests.QuestManager.Db.npcs.Where(n => (string.IsNullOrEmpty(n.camp) ? "starter" : n.camp) == camp.Id).ToList();
                if (camp.FlightMaster != null) defs.Add(camp.FlightMaster);
                // An NPC is unplaced when TrySpot returns false; its out values are thrown away.
                var unplaced = defs
                    .Where(d => !CampBuilder.TrySpot(d, out _, out _))
                    .Select(d => d.id).ToList();
                // The plan is looked up by camp id only to hand its palisade data to the gate
                // check.
                var openings = GateOpeningsBlocked(b, CampBuilder.Plan(camp.Id));

                // A camp passes only when all five finding lists are empty.
                var pass = b.Missing.Count == 0 && overlaps.Count == 0
                        && inside.Count == 0 && unplaced.Count == 0 && openings.Count == 0;
                ok &= pass;
                // spread is the gap between the highest and lowest non-gate footprint Level,
                // rounded to hundredths. Levels 1.234 and 0.5 give round(73.4)/100 = 0.73. It is 0
                // when only gates exist.
                camps.Add(new
                {
                    id          = camp.Id,
                    plan        = b.PlanId,
                    theme       = b.Theme,
                    valid       = pass,
                    pieces      = b.Pieces.Count,
                    missing     = b.Missing,
                    overlaps,
                    inside,
                    unplaced,
                    openings,
                    spread      = parts.Count == 0 ? 0 : Mathf.Round((parts.Max(f => f.Level) - parts.Min(f => f.Level)) * 100) / 100f,
                });
            }

            // Each theme lists only the chains whose resolved prefab differs from the first
            // '|'-separated name, shown as "NONE" when nothing resolves. This report never changes
            // ok.
            var themes = Theme.All.ToDictionary(t => t.Name, t => t.Chains().Distinct()
                .Where(c => PieceShape.Resolve(c) != c.Split('|')[0])
                .Select(c => c + " -> " + (PieceShape.Resolve(c) ?? "NONE")).ToArray());

            var shapes = new List<object>();
            // The predicate runs only when the prefab was found, because of the short-circuit.
            // Each result is folded into ok and recorded with the shape's own description.
            void Expect(string prefab, string what, Func<PieceShape, bool> ok_)
            {
                var s   = PieceShape.Of(prefab);
                var pass = s.Found && ok_(s);
                ok &= pass;
                shapes.Add(new { prefab, what, ok = pass, got = s.Describe() });
            }
            // Walls, floors, poles and beams are compared with a tolerance of 0.15 passed to
            // Approx. Roof run and rise use 0.2.
            Expect("woodwall",        "2 m wide, 2 m tall",  s => s.Width.Approx(2, 0.15f) && s.Size.y.Approx(2, 0.15f));
            Expect("wood_wall_half",  "2 m wide, 1 m tall",  s => s.Width.Approx(2, 0.15f) && s.Size.y.Approx(1, 0.15f));
            Expect("wood_wall_quarter", "1 m wide",          s => s.Width.Approx(1, 0.15f));
            Expect("wood_floor",      "2 x 2 m",             s => s.Size.x.Approx(2, 0.15f) && s.Size.z.Approx(2, 0.15f));
            Expect("wood_pole2",      "2 m tall",            s => s.Size.y.Approx(2, 0.15f));
            Expect("wood_beam",       "2 m long",            s => s.Width.Approx(2, 0.15f));
            Expect("wood_roof_45",    "a slope: run 2, rise 2", s => s.Run.Approx(2, 0.2f) && s.Rise.Approx(2, 0.2f));
            Expect("wood_roof",       "a slope: run 2, rise 1", s => s.Run.Approx(2, 0.2f) && s.Rise.Approx(1, 0.2f));
            // A gable must have an Uphill vector whose squared length exceeds 0.5 (a length of
            // about 0.71) as well as the expected rise.
            Expect("wood_wall_roof_45", "a gable triangle rising 2 over 2",
                s => s.Uphill.sqrMagnitude > 0.5f && s.Rise.Approx(2, 0.2f));
            Expect("wood_wall_roof",    "a gable triangle rising 1 over 2",
                s => s.Uphill.sqrMagnitude > 0.5f && s.Rise.Approx(1, 0.2f));
            // The ridge cap, door, palisade and gate use loose bounds rather than Approx.
            Expect("wood_roof_top_45",  "a ridge cap about 2 m long",
                s => s.Width > 1.5f);
            Expect("wood_door",       "fits a 2 m doorway",  s => s.Width > 1 && s.Width < 2.3f);
            Expect("stake_wall",      "a palisade section",  s => s.Width > 0.8f);
            // Two names joined by '|' are passed to PieceShape.Of as one string.
            Expect("wood_gate|wood_fence_gate", "fits a 4 m gateway", s => s.Width > 1.5f && s.Width < 4.6f);

            return new { valid = ok, camps, themes, shapes };
        }

        /// <summary>Pieces within 12 m of a palisade gate whose mesh bounds, in the gate's own frame,
        /// reach into the gate's opening; each entry tells how far into the opening the piece reaches.</summary>
        static List<string> GateOpeningsBlocked(CampBuild b, TownPlan plan)
        {
            // With no plan or no palisade there is nothing to measure, so the openings check
            // passes.
            var blocked = new List<string>();
            if (plan?.palisade == null) return blocked;

            // span is the half-width of the clear opening: half the plan's gateWidth for stone
            // themes (a 4 m gate gives 2), otherwise ClearHalf from Gates.Measure. apex is the
            // clear height: the stone arch clearance, or Gates.MinClearHeight.
            var theme = Theme.Get(b.Theme);
            var span  = theme.Stone
                      ? plan.palisade.gateWidth * 0.5f
                      : Gates.Measure(theme, plan.palisade).ClearHalf;
            Gates.StoneArch(plan.palisade, out var stoneClear, out _, out _);
            var apex = theme.Stone ? stoneClear : Gates.MinClearHeight;

            // Rotating by the negative yaw puts offsets in the gate's frame. In that frame x runs
            // across the opening (compared with span), y is height, and z runs through the
            // gateway.
            foreach (var gate in b.Footprints.Where(f => f.Type == "gate"))
            {
                var inv = Quaternion.Euler(0, -gate.Yaw, 0);
                foreach (var p in b.Pieces)
                {
                    // Only pieces within 12 m horizontally are examined, and pieces with no
                    // measured shape are skipped.
                    if (Utils.DistanceXZ(p.Pos, gate.Center) > 12) continue;
                    var s = PieceShape.Of(p.Prefab);
                    if (!s.Found) continue;
                    // lo and hi start at the float extremes so the first corner sets both.
                    Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
                    // Bits 0, 1 and 2 of i pick min or max on x, y and z, covering all eight
                    // corners. For example, i = 5 (binary 101) gives (max.x, min.y, max.z).
                    for (var i = 0; i < 8; i++)
                    {
                        var v = new Vector3((i & 1) == 0 ? s.MeshMin.x : s.MeshMax.x,
                                            (i & 2) == 0 ? s.MeshMin.y : s.MeshMax.y,
                                            (i & 4) == 0 ? s.MeshMin.z : s.MeshMax.z);
                        // Each corner is rotated and moved into world space by the piece, offset
                        // from the gate center, then turned into the gate frame. lo and hi become
                        // a gate-local box around the rotated mesh box.
                        var q = inv * (p.Pos + p.Rot * v - gate.Center);
                        lo = Vector3.Min(lo, q); hi = Vector3.Max(hi, q);
                    }
                    // flat, wide pieces lying low (floors) are not in the way
                    if (s.Size.y < 0.05f && s.Size.x > 1.5f && s.Size.z > 1.5f && hi.y < 0.7f) continue;
                    // A piece is skipped when its box stays clear of the opening, with margins:
                    // 0.2 m in from each jamb, above 0.1 m, below apex minus 0.1, or beyond 2.5 m
                    // on either side along z. With span 2, a box ending at hi.x = -1.7 is past
                    // -1.8 and is kept.
                    if (hi.x <= -span + 0.2f || lo.x >= span - 0.2f || hi.y <= 0.1f || lo.y >= apex - 0.1f
                        || hi.z <= -2.5f || lo.z >= 2.5f) continue;
                    // The horizontal intrusion is the smaller distance from a jamb to the box's
                    // far side; the vertical intrusion is apex minus the box bottom, floored at 0;
                    // the smaller of the two is reported. With span 2, x from -3 to -1.5, apex 3
                    // and lo.y 0, that is min(min(0.5, 5), 3) = 0.5.
                    var into = Mathf.Min(Mathf.Min(hi.x + span, span - lo.x), Mathf.Max(0f, apex - lo.y));
                    blocked.Add($"{gate.Id}: {p.Prefab} ({p.Group}) at ({p.Pos.x:0.0}, {p.Pos.y:0.0}, {p.Pos.z:0.0}), "
                              + $"gate-local x {lo.x:0.00}..{hi.x:0.00} y {lo.y:0.00}..{hi.y:0.00} z {lo.z:0.00}..{hi.z:0.00}, "
                              + $"{into:0.00} m into the opening");
                }
            }
            // An empty list means no gate opening is obstructed.
            return blocked;
        }

        /// <summary>Whether two footprints' rectangles overlap by more than a small margin: a separating-axis
        /// test over the axes of both rectangles.</summary>
        static bool Overlap(Footprint a, Footprint b)
        {
            // As an early rejection, centers farther apart than the two Radius values combined are
            // treated as not overlapping, without running the axis tests.
            var reach = a.Radius + b.Radius;
            if (Utils.DistanceXZ(a.RectCenter, b.RectCenter) > reach) return false;
            // The test uses four axes: each rectangle's local x and z, turned by its own yaw.
            // Separation on any one of them means no overlap.
            foreach (var f in new[] { a, b })
                for (var axis = 0; axis < 2; axis++)
                {
                    var n = Quaternion.Euler(0, f.Yaw, 0) * (axis == 0 ? Vector3.right : Vector3.forward);
                    Project(a, n, out var amin, out var amax);
                    Project(b, n, out var bmin, out var bmax);
                    // Intervals overlapping by 0.05 or less count as separated. For example, a
                    // spanning 0..4 and b spanning 3.96..6 give 4 <= 4.01, so touching footprints
                    // pass.
                    if (amax <= bmin + 0.05f || bmax <= amin + 0.05f) return false;
                }
            return true;
        }

        /// <summary>
        /// Projects the rectangle's four corners onto n and returns the smallest and largest dot
        /// products as its interval on that axis.
        /// </summary>
        static void Project(Footprint f, Vector3 n, out float min, out float max)
        {
            min = float.MaxValue; max = float.MinValue;
            var q = Quaternion.Euler(0, f.Yaw, 0);
            // sx and sz each take -1 and +1, giving the four corners from the half extents turned
            // by the footprint's yaw.
            for (var sx = -1; sx <= 1; sx += 2)
                for (var sz = -1; sz <= 1; sz += 2)
                {
                    var p = Vector3.Dot(f.RectCenter + q * new Vector3(sx * f.HalfWidth, 0, sz * f.HalfDepth), n);
                    min = Mathf.Min(min, p); max = Mathf.Max(max, p);
                }
        }

        #region Combat calculator

        /// <summary>
        /// Any command other than the three calc_* cases returns false with a null result.
        /// </summary>
        static bool TryHandleCalc(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "calc_dps":
                    // In batch mode each targets element is merged over a copy of args with
                    // targets removed, so per-target keys override shared ones. Elements that are
                    // not objects run with the shared args alone, and results keep input order.
                    if (args["targets"] is JArray batch)
                    {
                        var results = new List<object>();
                        foreach (var el in batch)
                        {
                            // A fresh deep clone for each element keeps one element's keys from
                            // leaking into the next.
                            var merged = (JObject)args.DeepClone();
                            merged.Remove("targets");
                            if (el is JObject o) merged.Merge(o);
                            results.Add(CalcDps(merged));
                        }
                        result = new { batch = results };
                        break;
                    }
                    result = CalcDps(args);
                    break;
                // Reports the swing-time defaults table, a fixed 0.5 stand-still gap, and what
                // DamageCapture reports as missing.
                case "calc_info":
                    result = new
                    {
                        standin_seconds = CalcSwingDefaults,
                        stand_still_gap = 0.5f,
                        dmg_stores_missing = DamageCapture.MissingStores()
                    };
                    break;
                // The dummy is destroyed only when one exists and a scene is loaded, but the field
                // is always cleared, so the next CalcTarget builds a new one.
                case "calc_clear":
                    if (_calcDummy != null && ZNetScene.instance != null)
                        ZNetScene.instance.Destroy(_calcDummy.gameObject);
                    _calcDummy = null;
                    result = new { cleared = true };
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>The reusable dummy, rebuilt only when what it should be changes (a fresh kind of
        /// target) or when a real attack killed it.</summary>
        static Character CalcTarget(Player p, string prefab, int level, MobRank rank, int stars, float distance)
        {
            // distance is not part of the key, so a new distance only repositions the existing
            // dummy.
            var key = prefab + "|" + level + "|" + rank + "|" + stars;
            var fwd = p.transform.forward; fwd.y = 0;
            // A facing that is nearly vertical flattens to almost nothing and falls back to world
            // forward. The dummy stands distance metres ahead, lifted 0.1 above the ground when
            // ZoneSystem exists.
            fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
            var pos = p.transform.position + fwd * distance;
            if (ZoneSystem.instance != null) pos.y = BalanceArena.Ground(pos) + 0.1f;

            // The dummy is rebuilt when none exists, it has died, or any keyed setting changed.
            if (_calcDummy == null || _calcDummy.IsDead() || _calcDummyKey != key)
            {
                if (_calcDummy != null) ZNetScene.instance?.Destroy(_calcDummy.gameObject);
                _calcDummy = null;
                // A missing scene or an unknown prefab both leave null here and throw
                // ArgumentException.
                var prefabGo = ZNetScene.instance?.GetPrefab(prefab)
                    ?? throw new ArgumentException($"no prefab '{prefab}'");
                // LookRotation(-fwd) turns the dummy to face the player.
                var go = UnityEngine.Object.Instantiate(prefabGo, pos, Quaternion.LookRotation(-fwd));
                var ch = go.GetComponent<Character>();
                // A prefab without a Character is destroyed before throwing, so no stray object is
                // left behind.
                if (ch == null) { ZNetScene.instance.Destroy(go); throw new ArgumentException($"'{prefab}' is not a creature"); }
                if (stars > 1) ch.SetLevel(stars);
                go.GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_user, ZDOMan.GetSessionID());
                // Rank and affixes apply only to non-bosses; a non-normal rank gets an empty affix
                // list. The zone level is applied only when level is above 0.
                if (!ch.IsBoss())
                {
                    MobLevels.SetRank(ch, rank);
                    if (rank != MobRank.Normal) Affixes.Set(ch, new string[0], null);
                }
                if (level > 0) MobLevels.SetZoneLevel(ch, level);
                _calcDummy = ch;
                _calcDummyKey = key;
            }

            // On every call, even when the dummy is reused, its AI is disabled, its Rigidbody and
            // transform are moved to pos, and its health is reset to max. Each measurement
            // therefore starts from full health in the same spot.
            var dummy = _calcDummy;
            var ai = dummy.GetBaseAI();
            if (ai != null && ai.enabled) ai.enabled = false;
            var rb = dummy.GetComponent<Rigidbody>();
            if (rb != null) rb.position = pos;
            dummy.transform.position = pos;
            dummy.SetHealth(dummy.GetMaxHealth());
            p.SetLookDir(fwd, 0f);
            return dummy;
        }

        /// <summary>
        /// Lookup order is: an override keyed by prefab name, then by bucket, then by skill, each
        /// floored at 0.2 s; then the defaults by bucket, then by skill; otherwise 1.1 s. A
        /// two-handed Axes weapon looks up "Axes 2H".
        /// </summary>
        static float CalcSwingSeconds(ItemDrop.ItemData weapon, JObject overrides)
        {
            var prefab = weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : weapon.m_shared.m_name;
            var skill = weapon.m_shared.m_skillType;
            var it = weapon.m_shared.m_itemType;
            var two = it == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                   || it == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
            var bucket = skill + (two ? " 2H" : "");
            if (overrides?[prefab] != null) return Mathf.Max(0.2f, (float)overrides[prefab]);
            if (overrides?[bucket] != null) return Mathf.Max(0.2f, (float)overrides[bucket]);
            if (overrides?[skill.ToString()] != null) return Mathf.Max(0.2f, (float)overrides[skill.ToString()]);
            if (CalcSwingDefaults.TryGetValue(bucket, out var s)) return s;
            if (CalcSwingDefaults.TryGetValue(skill.ToString(), out s)) return s;
            return 1.1f;
        }

        static float CalcMeanSkillFactor(Player p, Skills.SkillType skill)
        {
            // Maps the 0..1 skill factor to 0.4..1, then averages the value clamped at -0.15 and
            // at +0.15. A factor of 0 gives (0.25 + 0.55)/2 = 0.4; full skill gives (0.85 + 1)/2 =
            // 0.925.
            var factor = Mathf.Lerp(0.4f, 1f, p.GetSkills().GetSkillFactor(skill));
            return (Mathf.Clamp01(factor - 0.15f) + Mathf.Clamp01(factor + 0.15f)) / 2f;
        }

        static void CalcWandShot(Player p, Character target, ItemDrop.ItemData wand)
        {
            // Builds one hit of the wand element's damage kind, equal to the wand's base shot
            // times the mean Elemental Magic factor, and applies it straight to the target.
            var el = Wands.Of(Wands.ElementOf(wand));
            var to = target.transform.position - p.transform.position; to.y = 0;
            var hr = new HitData
            {
                m_point = target.GetCenterPoint(), m_dir = to.normalized, m_pushForce = 2f,
                m_skill = Skills.SkillType.ElementalMagic, m_skillRaiseAmount = Wands.HitMark
            };
            Combat.SetDamage(ref hr.m_damage, el.Kind, Wands.ShotBase(wand) * CalcMeanSkillFactor(p, Skills.SkillType.ElementalMagic));
            hr.SetAttacker(p);
            target.Damage(hr);
        }

        /// <summary>The HitData one swing of this weapon would land now, or null when a ranged weapon has
        /// no matching ammo; <paramref name="count"/> is how many projectiles a ranged attack fires.</summary>
        static HitData CalcWeaponHit(Player p, ItemDrop.ItemData weapon, Character target, int chainIndex, out int count)
        {
            var a = weapon.m_shared.m_attack;
            var skill = weapon.m_shared.m_skillType;
            var ranged = a.m_attackType == Attack.AttackType.Projectile;
            // A ranged attack fires projectiles times bursts, each at least 1, so 3 projectiles in
            // 2 bursts give 6. Melee counts 1.
            count = ranged ? Mathf.Max(1, a.m_projectiles) * Mathf.Max(1, a.m_projectileBursts) : 1;
            var skillFactor = CalcMeanSkillFactor(p, skill);
            var to = target.transform.position - p.transform.position; to.y = 0;
            var hr = new HitData
            {
                m_skill = skill, m_point = target.GetCenterPoint(), m_dir = to.normalized,
                m_hitType = HitData.HitType.PlayerHit, m_backstabBonus = weapon.m_shared.m_backstabBonus,
                m_staggerMultiplier = a.m_staggerMultiplier, m_toolTier = (short)weapon.m_shared.m_toolTier,
                m_skillLevel = p.GetSkillLevel(skill), m_itemLevel = (short)weapon.m_quality
            };
            hr.m_damage = weapon.GetDamage();
            // Ranged weapons that use ammo add the equipped ammo's damage, and get null when that
            // ammo is absent or of another type.
            if (ranged && !string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
            {
                var ammo = p.GetAmmoItem();
                if (ammo == null || ammo.m_shared.m_ammoType != weapon.m_shared.m_ammoType) return null; // nothing legal to fire
                hr.m_damage.Add(ammo.GetDamage());
            }
            hr.SetAttacker(p);
            // Multipliers apply in this order: the attack multiplier, the mean skill factor, the
            // level bonus, the missing-health scalings, the final-chain bonus, and finally status
            // effects.
            if (a.m_damageMultiplier != 1f) hr.m_damage.Modify(a.m_damageMultiplier);
            hr.m_damage.Modify(skillFactor);
            // The level bonus adds 50% per player level above 1, so level 3 multiplies by 2.
            hr.m_damage.Modify(1f + Mathf.Max(0, p.GetLevel() - 1) * 0.5f);
            if (a.m_damageMultiplierPerMissingHP > 0f)
                hr.m_damage.Modify(1f + (p.GetMaxHealth() - p.GetHealth()) * a.m_damageMultiplierPerMissingHP);
            if (a.m_damageMultiplierByTotalHealthMissing > 0f)
                hr.m_damage.Modify(1f + (1f - p.GetHealthPercentage()) * a.m_damageMultiplierByTotalHealthMissing);
            // Only the last hit of a melee chain with more than one level gets a bonus; in a
            // three-level chain that is chainIndex 2. Non-area attacks double, and area attacks
            // use lastChainDamageMultiplier only when it exceeds 1.
            if (!ranged && a.m_attackChainLevels > 1 && chainIndex == a.m_attackChainLevels - 1)
            {
                if (a.m_attackType != Attack.AttackType.Area) hr.m_damage.Modify(2f);
                else if (a.m_lastChainDamageMultiplier > 1f) hr.m_damage.Modify(a.m_lastChainDamageMultiplier);
            }
            p.GetSEMan().ModifyAttack(skill, ref hr);
            return hr;
        }

        /// <summary>The stamina one attack of this weapon costs the player now.</summary>
        static float CalcAttackStamina(Player p, ItemDrop.ItemData weapon)
        {
            var a = weapon.m_shared.m_attack;
            // Attacks with no stamina cost return 0 before any modifier is applied.
            if (a.m_attackStamina <= 0f) return 0f;
            // The equipment modifier is the home-item one for home items, otherwise the
            // attack-stamina one. Status effects adjust the cost next, then skill removes up to
            // 33%. For example, 20 stamina, modifier 0 and skill factor 0.5 give 20 - 3.3 = 16.7
            // before the missing-health return, and the result never drops below 0.
            var cost = a.m_attackStamina * (1f + (a.m_isHomeItem
                ? p.GetEquipmentHomeItemModifier() : p.GetEquipmentAttackStaminaModifier()));
            p.GetSEMan().ModifyAttackStaminaUsage(cost, ref cost, true);
            cost -= cost * 0.33f * p.GetSkills().GetSkillFactor(weapon.m_shared.m_skillType);
            if (a.m_staminaReturnPerMissingHP > 0f)
                cost -= (p.GetMaxHealth() - p.GetHealth()) * a.m_staminaReturnPerMissingHP;
            return Mathf.Max(0f, cost);
        }

        /// <summary>Whether a cast is worth its mana: always when free or at 60% mana or more; below 30% only
        /// when it is no dearer than the cheapest costed ability in the kit; in between only when it costs 25 or less.</summary>
        static bool CalcWorthTheMana(ClassDef cls, AbilityDef a, float cost, HashSet<string> skip)
        {
            var frac = ClassResource.Current / ClassResource.Max;
            if (cost <= 0f || frac >= 0.6f) return true;
            // cheapest ignores skipped and free abilities and is 0 when none remain. Below 30% the
            // ability's own ResourceCost is compared, not cost. At 20% with cheapest 15, a 20-cost
            // ability is refused; at 45%, a cost of 20 passes.
            var cheapest = cls.Abilities.Where(x => !skip.Contains(x.Name) && x.ResourceCost > 0f)
                .Select(x => x.ResourceCost).DefaultIfEmpty(0f).Min();
            return frac < 0.3f ? a.ResourceCost <= cheapest : cost <= 25f;
        }

        #endregion
    }
}
