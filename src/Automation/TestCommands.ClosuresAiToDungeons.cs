/*
 * Small helper classes that the TestCommands automation methods use as row builders, filters, sort
 * keys and captured state. The Projections methods turn players, items, effects, mail, camps,
 * portals and zone objects into flat anonymous rows. Most other classes hold one or two fields
 * that a caller fills in before passing one of their methods on as a predicate or selector.
 * DummyFight is the exception: it holds the whole state of a simulated fight. Each Tick call uses
 * trinkets, fires the wand, runs the ability rotation and swings the weapon against target c at
 * simulated time t. BreakdownRow then turns the per-source damage totals into report rows.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using ValheimMMO.Classes;
using ValheimMMO.Dungeons;
using ValheimMMO.InventoryExt;
using ValheimMMO.Loot;
using ValheimMMO.Party;
using ValheimMMO.Quests;
using ValheimMMO.Raids;
using ValheimMMO.World;
using ValheimMMO.Professions;
using ValheimMMO.Progression;
using ValheimMMO.Server.Visit;
using ValheimMMO.Social;
using ValheimMMO.Stats;
using ValheimMMO.Territory;
using ValheimMMO.WowHud;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        private sealed partial class Projections
        {
            /// <summary>
            /// Row for one profession tool: how many of its prefab the player in TestCommands.Me
            /// carries (per Reforge.CountOf), whether ProfessionTools counts it as granted, and
            /// whether Crafting says that player knows the tool's profession.
            /// </summary>
            internal object ToolRow(ValheimMMO.Professions.ProfessionTools.Tool t)
            {
                return new
                {
                    prefab = t.Prefab,
                    name = t.Name,
                    profession = t.Profession,
                    count = ValheimMMO.Loot.Reforge.CountOf(TestCommands.Me, t.Prefab),
                    granted = ValheimMMO.Professions.ProfessionTools.Granted(TestCommands.Me, t),
                    known = ValheimMMO.Professions.Crafting.Knows(TestCommands.Me, t.Profession)
                };
            }
            /// <summary>
            /// The ZDO id and the visibility enum are turned into strings, so the row holds only
            /// strings and plain values.
            /// </summary>
            internal object DestinationRow(ValheimMMO.Territory.TerritoryClient.Destination d)
            {
                return new
                {
                    zdo = d.Zdo.ToString(),
                    name = d.Name,
                    owner = d.Owner,
                    visibility = d.Visibility.ToString(),
                    mine = d.Mine
                };
            }
            internal string CampId(ValheimMMO.World.Camps.Camp c)
            {
                return c.Id;
            }
            /// <summary>
            /// Full 3D distance from the ward to TestCommands.Me, height included.
            /// </summary>
            internal float WardDistance(PrivateArea w)
            {
                return Vector3.Distance(w.transform.position, Me.transform.position);
            }
            /// <summary>
            /// Exact, case-sensitive comparison against the whole label text, so any extra
            /// whitespace or different casing fails to match.
            /// </summary>
            internal bool IsPermittedLabel(UnityEngine.UI.Text t)
            {
                return t.text == "Permitted players";
            }
            internal object RepairRow(ItemDrop.ItemData i)
            {
                // The prefab is reported as an empty string when the item has no drop prefab, so
                // this field is never null in the row.
                return new
                {
                    prefab = i.m_dropPrefab == null ? "" : i.m_dropPrefab.name,
                    cost = ValheimMMO.World.DeathSystem.RepairCost(i)
                };
            }
            internal float ViewDistance(ZNetView v)
            {
                return Vector3.Distance(v.transform.position, Me.transform.position);
            }
            /// <summary>
            /// Unity overloads == for UnityEngine.Object, so a view whose object was destroyed also
            /// counts as missing, not only a null reference.
            /// </summary>
            internal bool IsMissing(ZNetView v)
            {
                return v == null;
            }
            internal object CampRow(ValheimMMO.World.Camps.Camp x)
            {
                return new
                {
                    id = x.Id,
                    name = x.Name,
                    pos = new[] { x.Position.x, x.Position.z },
                    ward = ValheimMMO.World.Camps.WardRadiusOf(x)
                };
            }
            internal object MailRow(ValheimMMO.Social.Mail m)
            {
                return new
                {
                    id = m.Id,
                    from = m.From,
                    subject = m.Subject,
                    gold = m.Gold,
                    items = m.Items.Count
                };
            }
            internal object CrossMailRow(ValheimMMO.Social.CrossMail m)
            {
                return new
                {
                    id = m.Id,
                    realm = m.Realm,
                    to = m.To,
                    from = m.From,
                    gold = m.Gold
                };
            }
            internal int CountValue(KeyValuePair<string, int> kv)
            {
                return kv.Value;
            }
            /// <summary>
            /// Effects with a ttl of 0 or less are filtered out.
            /// </summary>
            internal bool HasTtl(StatusEffect se)
            {
                return se.m_ttl > 0f;
            }
            internal bool IsLongForeignEffect(StatusEffect se)
            {
                // Null-safe. A foreign effect needs a ttl strictly above 60 seconds (60 itself
                // fails) and a name without the case-sensitive "ValheimMMO_" prefix.
                return se != null && se.m_ttl > 60f && !se.name.StartsWith("ValheimMMO_");
            }
            internal string EffectName(StatusEffect se)
            {
                return se.name;
            }
            internal bool BuffActive(KeyValuePair<string, float> kv)
            {
                // The float in the pair is ignored; activity is asked of Buffs by key at call
                // time.
                return Buffs.IsActive(kv.Key);
            }
            internal object BuffRow(KeyValuePair<string, float> kv)
            {
                // Buffs.Remaining is asked again rather than using the pair's value. Mathf.Round
                // sends halves to the even neighbour, e.g. 2.5 becomes 2 and 3.5 becomes 4.
                return new
                {
                    name = kv.Key,
                    remaining = Mathf.Round(Buffs.Remaining(kv.Key))
                };
            }
            internal object MemberRow(VisitClient.XMember x)
            {
                return new
                {
                    name = x.Name,
                    where = x.Where,
                    state = x.State,
                    cls = x.Cls
                };
            }
            internal object SnapRow(EventParty.Snap s)
            {
                return new
                {
                    name = s.Name,
                    fake = s.Fake,
                    why = s.Why
                };
            }
        }
        /// <summary>
        /// Shared water reference for ShoreCheck: water is compared against sampled ground heights,
        /// and depth is the reference depth whose 60% marks "deep".
        /// </summary>
        private sealed class WaterLevel
        {
            public float water;
            public float depth;
        }
        private sealed class ShoreCheck
        {
            public Vector3 p;
            public TestCommands.WaterLevel level;
            /// <summary>
            /// Samples the ground 12 m from p along heading i*45 degrees, so i from 0 to 7 covers
            /// eight compass directions. The sample is deep when water minus ground reaches 60% of
            /// depth. Example: water 30, depth 10, ground 23 gives 7 &gt;= 6, so it passes.
            /// </summary>
            internal bool IsDeepAround(int i)
            {
                return level.water - ZoneSystem.instance.GetGroundHeight(p + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 12f) >= level.depth * 0.6f;
            }
        }
        private sealed class LocationFilter
        {
            public string name;
            public bool dungeons;
            public Vector3 from;
            /// <summary>
            /// Prefix match on the location prefab name, ignoring case. Unless dungeons is set,
            /// locations whose position key already has a DungeonServer host are excluded.
            /// </summary>
            internal bool Matches(ZoneSystem.LocationInstance l)
            {
                return l.m_location.m_prefabName.StartsWith(name, StringComparison.OrdinalIgnoreCase) && (dungeons || DungeonServer.HostByKey(LocationReset.Key(l.m_position)) == null);
            }
            /// <summary>
            /// Horizontal distance only, so height differences do not affect ordering.
            /// </summary>
            internal float DistanceFrom(ZoneSystem.LocationInstance l)
            {
                return Utils.DistanceXZ(l.m_position, from);
            }
        }
        private sealed class PortalSort
        {
            public Player p;
            internal float DistanceTo(Teleport t)
            {
                return Vector3.Distance(t.transform.position, p.transform.position);
            }
        }
        private sealed class NearbyMobs
        {
            public Vector3 at;
            public float radius;
            /// <summary>
            /// Players are never counted. The radius is inclusive and the distance is full 3D, so a
            /// mob far above or below falls out even when it is close on the map.
            /// </summary>
            internal bool InRange(Character c)
            {
                return !(c is Player) && Vector3.Distance(c.transform.position, at) <= radius;
            }
        }
        private sealed class MobsInRadius
        {
            public Vector3 at;
            public float radius;
            /// <summary>
            /// Same rule as NearbyMobs.InRange: non-players within an inclusive 3D radius.
            /// </summary>
            internal bool InRange(Character c)
            {
                return !(c is Player) && Vector3.Distance(c.transform.position, at) <= radius;
            }
        }
        /// <summary>
        /// State of one simulated fight between player p and target c. Tick reads t and step but
        /// never changes them, so the caller must advance t by step between calls. The counters and
        /// starved-second totals only grow across ticks and feed BreakdownRow and the caller's
        /// report.
        /// </summary>
        private sealed class DummyFight
        {
            public HashSet<string> skip;
            public Player p;
            /// <summary>
            /// An ability counts as known when it is not in the skip set and Spellbook gives it a
            /// rank above 0.
            /// </summary>
            internal bool IsKnown(Classes.AbilityDef a)
            {
                return !skip.Contains(a.Name) && Spellbook.Rank(p, a) > 0;
            }
            public bool useTrinkets;
            public int trinketUses;
            public ItemDrop.ItemData wandItem;
            public bool useWeapon;
            public float nextWandShot;
            public float t;
            public Character c;
            public int wandShots;
            public Classes.AbilityDef pendingCast;
            public Dictionary<string, int> uses;
            public float attackUntil;
            public bool useAbilities;
            public float nextAbility;
            public List<Classes.AbilityDef> rotation;
            public ClassDef cls;
            public float unaffordableSeconds;
            public float step;
            public float starvedSeconds;
            public float firstStarved;
            public bool swingWeapon;
            public ItemDrop.ItemData weapon;
            public float nextSwing;
            public float staminaCost;
            public float stamina;
            public float staminaStarvedSeconds;
            public float manaCost;
            public float manaStarvedSeconds;
            public float lastAttackEnd;
            public int chainIndex;
            public int noAmmo;
            public float staminaTimer;
            public Attack atk;
            public int swings;
            public bool bow;
            public float bowRelease;
            public float swingSeconds;
            public float bowCycle;
            /// <summary>
            /// One simulation step, in this order: trinkets, wand, a stop while a cast is busy,
            /// target selection, settling a pending cast, one ability from the rotation, then at
            /// most one weapon swing. Every damage source sets DamageCapture.Source just before it
            /// deals damage so the capture can credit it.
            /// </summary>
            internal void Tick()
            {
                // Only items tagged for the Trinket1 or Trinket2 jewelry slot qualify. Each also
                // needs an OnUse id that Specials can resolve and whose cooldown has run out.
                // Stats are invalidated after each use so the on-use effect counts toward later
                // hits.
                if (useTrinkets)
                {
                    foreach (ItemDrop.ItemData d in p.GetInventory().GetAllItems())
                    {
                        string cd;
                        if (!d.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out cd) || (cd != "Trinket1" && cd != "Trinket2"))
                        {
                            continue;
                        }
                        string id;
                        if (d.m_customData.TryGetValue("ValheimMMO.OnUse", out id) && Specials.FindOnUse(id) != null && Specials.OnUseCooldown(id) <= 0f)
                        {
                            DamageCapture.Source = "trinket:" + id;
                            Specials.UseOnUse(p, d);
                            ++trinketUses;
                            StatCalculator.Invalidate();
                        }
                    }
                }
                // The wand runs on its own timer, separate from abilities and swings. The 1e-4
                // tolerance keeps float drift from adding up step after step and delaying a shot
                // by a whole tick.
                if (wandItem != null && useWeapon)
                {
                    if (AbilityRunner.Busy)
                    {
                        // channel mid-cast – wand won't shoot until it finishes
                        nextWandShot = Mathf.Max(nextWandShot, t + 0.25f);
                    }
                    else if (t >= nextWandShot - 1e-4f)
                    {
                        // The next shot is scheduled from Wands.Interval before firing, so the
                        // interval is read with the player's current stats.
                        nextWandShot = t + Wands.Interval(p);
                        DamageCapture.Source = "Wand";
                        CalcWandShot(p, c, wandItem);
                        ++wandShots;
                    }
                }
                if (AbilityRunner.Busy)
                {
                    // the cast path owns Character.m_attacking; starting a swing here would clobber it and the
                    // server's CancelCastOnAttack would eat the cast
                    return;
                }
                // The target is selected every tick, but only once the busy check has passed, so
                // it never changes while a cast is running.
                WowHud.TargetTracker.Select(c);
                // A deferred cast is counted only if the runner's last cast was this ability and
                // it ended Completed. Interrupted casts are dropped without counting, and
                // pendingCast is cleared either way.
                if (pendingCast != null)
                {
                    if (AbilityRunner.LastCast?.Ability == pendingCast && AbilityRunner.LastEnd == AbilityRunner.CastEnd.Completed)
                    {
                        int n;
                        uses[pendingCast.Name] = uses.TryGetValue(pendingCast.Name, out n) ? n + 1 : 1;
                    }
                    pendingCast = null;
                }
                // While the current attack animation window is still open, neither a new ability
                // nor a new swing may start.
                bool swinging = t < attackUntil - 1e-4f;
                // The rotation is walked in list order and the first ability that actually fires
                // ends the tick, so list order is the priority.
                if (useAbilities && t >= nextAbility - 1e-4f && !swinging)
                {
                    bool starved = false;
                    foreach (Classes.AbilityDef a in rotation)
                    {
                        if (AbilityRunner.Charges(a) <= 0)
                        {
                            continue;
                        }
                        float cost = AbilityRunner.EffectiveCost(p, a);
                        // An unaffordable ability marks the tick as starved, but later, cheaper
                        // abilities in the rotation are still tried.
                        if (cost > 0f && !ClassResource.Has(cost))
                        {
                            starved = true;
                            continue;
                        }
                        // For mana classes, CalcWorthTheMana can veto an affordable ability; that
                        // skip does not count as starved.
                        if (cls.Resource == ResourceType.Mana && !CalcWorthTheMana(cls, a, cost, skip))
                        {
                            continue;
                        }
                        // Charges are read before TryUse so an instant use can be detected by the
                        // charge count dropping.
                        int before = AbilityRunner.Charges(a);
                        DamageCapture.Source = a.Name;
                        AbilityRunner.TryUse(p, a);
                        StatCalculator.Invalidate();
                        if (AbilityRunner.Casting?.Ability == a && !a.IsChannel)
                        {
                            // cast-time ability (Frostbolt, Fireball...): the attack animation plays out before the
                            // hit lands – recording the use now would let a 2s-cast ability fire twice inside the
                            // swing that started it. Settle it once the cast lands.
                            pendingCast = a;
                            nextAbility = t + 0.1f;
                            return;
                        }
                        // An instant use is counted and the next ability waits for the global
                        // cooldown, with a 0.1 s floor. Example: 1.5 s of GCD left gives t + 1.5;
                        // none left gives t + 0.1.
                        if (AbilityRunner.Charges(a) < before)
                        {
                            int n;
                            uses[a.Name] = uses.TryGetValue(a.Name, out n) ? n + 1 : 1;
                            nextAbility = t + Mathf.Max(0.1f, AbilityRunner.GlobalCooldownRemaining);
                            return;
                        }
                    }
                    // Reached only when no ability fired this tick. unaffordableSeconds grows for
                    // any resource type, but starvedSeconds and firstStarved only for mana
                    // classes.
                    if (starved)
                    {
                        unaffordableSeconds += step;
                        if (cls.Resource == ResourceType.Mana)
                        {
                            // a starved gate: the caster sits out simulated time while the pool sits below the next
                            // cost. Counted separately so "DPS" is visibly idle-inflated, plus how soon it chokes.
                            starvedSeconds += step;
                            // Assumes the caller starts firstStarved below zero; it then records
                            // the time of the first starved tick only.
                            if (firstStarved < 0f)
                            {
                                firstStarved = t;
                            }
                        }
                    }
                }
                // A swing needs swinging enabled, a weapon, a closed animation window and
                // nextSwing reached, with the same 1e-4 tolerance as the other timers.
                if (!swingWeapon || weapon == null || swinging || t < nextSwing - 1e-4f)
                {
                    return;
                }
                // Stamina must exceed the cost by more than 0.1. Example: cost 20 and stamina
                // 20.05 is counted as a starved step.
                if (staminaCost > 0f && stamina <= staminaCost + 0.1f)
                {
                    staminaStarvedSeconds += step;
                    return;
                }
                // A weapon with a mana cost always starves a non-mana class. The mana is spent
                // here, before the hit is built.
                if (manaCost > 0f)
                {
                    if (cls.Resource != ResourceType.Mana || !ClassResource.Has(manaCost))
                    {
                        manaStarvedSeconds += step;
                        return;
                    }
                    ClassResource.Spend(manaCost);
                }
                // A gap of more than 0.2 s since the last attack ended resets the combo chain to
                // its first hit.
                if (t - lastAttackEnd > 0.2f)
                {
                    chainIndex = 0;
                }
                // A null hit is counted as no ammo; no stamina is spent and none of the swing
                // timers change.
                HitData h = CalcWeaponHit(p, weapon, c, chainIndex, out int extra);
                if (h == null)
                {
                    ++noAmmo;
                    return;
                }
                if (staminaCost > 0f)
                {
                    stamina -= staminaCost;
                    // staminaTimer is set to the player's regen delay, so any stamina regen
                    // handled outside Tick waits that long after each swing.
                    staminaTimer = p.m_staminaRegenDelay;
                }
                // The chain index wraps modulo the attack's chain levels, e.g. with 3 levels it
                // goes 0, 1, 2, 0; single-level attacks stay at 0.
                chainIndex = atk.m_attackChainLevels > 1 ? (chainIndex + 1) % atk.m_attackChainLevels : 0;
                DamageCapture.Source = "Swing";
                // extra is the number of hits for this swing. Every hit but the last gets a clone
                // and the last gets the original, so each Damage call receives its own HitData;
                // with extra 0 nothing is dealt but the swing still counts.
                for (int i = 0; i < extra; ++i)
                {
                    c.Damage(i == extra - 1 ? h : h.Clone());
                }
                ++swings;
                // A bow locks the attack window only for bowRelease but waits bowCycle for the
                // next shot. A melee weapon can swing again as soon as its animation ends.
                float cycle = bow ? bowRelease : swingSeconds;
                attackUntil = t + cycle;
                lastAttackEnd = attackUntil;
                nextSwing = bow ? t + bowCycle : attackUntil;
            }
            public float total;
            public float seconds;
            /// <summary>
            /// Share divides by at least 1, so a zero total gives 0 rather than a division error.
            /// Example: 500 damage of a 2000 total gives share 0.25. Casts come from uses first,
            /// then the Swing and Wand counters, else 0.
            /// </summary>
            internal object BreakdownRow(KeyValuePair<string, DamageCapture.Line> kv)
            {
                return new
                {
                    damage = Math.Round(kv.Value.Damage),
                    share = Math.Round(kv.Value.Damage / Mathf.Max(1f, total), 3),
                    dps = Math.Round(kv.Value.Damage / seconds, 1),
                    hits = kv.Value.Hits,
                    ticks = kv.Value.Ticks,
                    crits = kv.Value.Crits,
                    misses = kv.Value.Misses,
                    casts = uses.TryGetValue(kv.Key, out int n) ? n : kv.Key == "Swing" ? swings : kv.Key == "Wand" ? wandShots : 0
                };
            }
        }
        private sealed class CapitalFilter
        {
            public string only;
            public Player p;
            public CapitalView v;
            internal bool IsProjectPiece(ValheimMMO.World.Builds.PieceSpec pc)
            {
                // With only null, every capital project key matches. Otherwise the key must
                // contain ":only:" or be exactly "cpsite:" followed by only.
                return CapitalProjectClient.IsKey(pc.Key) && (only == null || pc.Key.Contains(":" + only + ":") || pc.Key == "cpsite:" + only);
            }
            internal int HaveCount(string w)
            {
                return CapitalProjectClient.Have(p, w);
            }
            internal bool IsWanted(ItemDrop.ItemData i)
            {
                // Items without a drop prefab never match; the others must be in the wanted list
                // of the viewed capital quest.
                return i.m_dropPrefab != null && v.Quest.Wanted.Contains(i.m_dropPrefab.name);
            }
            /// <summary>
            /// Reads m_dropPrefab.name without a null check, so it needs items that have a drop
            /// prefab. The cell comes from InventoryLayout at the item's grid position.
            /// </summary>
            internal object CellRow(ItemDrop.ItemData i)
            {
                return new
                {
                    prefab = i.m_dropPrefab.name,
                    stack = i.m_stack,
                    max = i.m_shared.m_maxStackSize,
                    x = i.m_gridPos.x,
                    y = i.m_gridPos.y,
                    cell = InventoryLayout.CellAt(p.GetInventory(), i.m_gridPos.x, i.m_gridPos.y).ToString()
                };
            }
        }
        private sealed class SameItem
        {
            public ItemDrop.ItemData item;
            internal bool Matches(ItemDrop.ItemData i)
            {
                // Same prefab name and same quality count as the same item; item itself must have
                // a drop prefab.
                return i.m_dropPrefab != null && i.m_dropPrefab.name == item.m_dropPrefab.name && i.m_quality == item.m_quality;
            }
        }
        private sealed class ItemInfo
        {
            public ClassDef cls;
            internal object Row(ItemDrop.ItemData i)
            {
                // proficient is null when no class is set, so a row can tell "no class" apart from
                // "not proficient".
                return new
                {
                    prefab = i.m_dropPrefab?.name,
                    equipped = i.m_equipped,
                    proficient = cls == null ? (bool?)null : Proficiency.Check(cls, i, true) == Proficiency.Use.Yes,
                    roll = RollInfo(i)
                };
            }
        }
        private sealed class SkillMatch
        {
            public Skills.SkillType id;
            internal bool Matches(Skills.Skill s)
            {
                // Skills whose info is missing never match.
                return s.m_info != null && s.m_info.m_skill == id;
            }
        }
        private sealed class ActiveMutes
        {
            public long now;
            internal bool IsActive(ChatMute m)
            {
                // Strictly later than now, so a mute that ends exactly at now is already inactive.
                return m.Until > now;
            }
        }
        private sealed class PlayerByName
        {
            public string who;
            internal bool Matches(Player pl)
            {
                // Exact, case-sensitive name match, unlike PlayerNamed, which ignores case.
                return pl.GetPlayerName() == who;
            }
        }
        private sealed class FatigueCurve
        {
            public int free;
            internal float At(int i)
            {
                return SpawnerFatigue.Curve(i, free);
            }
        }
        private sealed class CcState
        {
            public Character c;
            /// <summary>
            /// count falls back to 0 when CrowdControl has no state for the category; remaining is
            /// rounded to two decimals.
            /// </summary>
            internal object Row(CcCategory k)
            {
                return new
                {
                    has = CrowdControl.Has(c, k),
                    remaining = Math.Round(CrowdControl.Remaining(c, k), 2),
                    count = CrowdControl.StateOf(c, k)?.Count ?? 0
                };
            }
        }
        private sealed class CritRoll
        {
            public CombatTable.Table full;
            /// <summary>
            /// Rolls at r + 0.5, the middle of bucket r, so running r over a range samples each
            /// unit of the table once. Example: r = 0 rolls 0.5.
            /// </summary>
            internal bool IsCrit(int r)
            {
                return CombatTable.Roll(full, r + 0.5f) == AttackOutcome.Crit;
            }
        }
        private sealed class AverageByKey
        {
            public Dictionary<string, int> cnt;
            internal double Average(KeyValuePair<string, double> kv)
            {
                // Sum divided by the matching count, to two decimals; cnt must hold every key of
                // the summed dictionary.
                return Math.Round(kv.Value / cnt[kv.Key], 2);
            }
        }
        private sealed class AveragePerCount
        {
            public Dictionary<string, int> cnt;
            internal double Average(KeyValuePair<string, double> kv)
            {
                // Same averaging as AverageByKey: the sum over the count for the same key, rounded
                // to two decimals.
                return Math.Round(kv.Value / cnt[kv.Key], 2);
            }
        }
        private sealed class ConsumableFilter
        {
            public string kind;
            public int? tier;
            internal bool Matches(Consumables.Def d)
            {
                // A null kind accepts any kind, and a null tier accepts any tier.
                if (kind != null && d.kind != kind)
                {
                    return false;
                }
                if (tier.HasValue)
                {
                    int a = d.tier;
                    int? v = tier;
                    // Equivalent to d.tier == tier for a nullable tier that is known to have a
                    // value here.
                    return a == v.GetValueOrDefault() && v.HasValue;
                }
                else
                {
                    return true;
                }
            }
        }
        private sealed class RecipeScale
        {
            public int times;
            internal string Format(KeyValuePair<string, int> r)
            {
                // Scales the amount and formats it as key:amount; e.g. Wood with 5 and times 3
                // gives "Wood:15".
                return r.Key + ":" + (r.Value * times);
            }
        }
        private sealed class FactionScan
        {
            public Player p;
            public List<Character> front;
            /// <summary>
            /// Reference comparison: only the scanning player itself is excluded.
            /// </summary>
            internal bool IsOther(Character c)
            {
                return c != p;
            }
            internal object Row(Character c)
            {
                // Non-players fall back to m_name. huntPlayer is null when the AI is not a
                // MonsterAI, alerted is false without an AI, and distance is rounded to 0.1 m.
                Player pl = c as Player;
                return new
                {
                    name = pl != null ? pl.GetPlayerName() : c.m_name,
                    prefab = Utils.GetPrefabName(c.gameObject),
                    faction = c.GetFaction().ToString(),
                    hostile = Combat.Hostile(p, c),
                    friendlyNpc = Combat.FriendlyNpc(c),
                    tamed = c.IsTamed(),
                    front = front.Contains(c),
                    ai = c.GetBaseAI()?.GetType().Name,
                    huntPlayer = (c.GetBaseAI() as MonsterAI)?.m_enableHuntPlayer,
                    alerted = c.GetBaseAI() != null && c.GetBaseAI().IsAlerted(),
                    distance = Math.Round(Vector3.Distance(c.transform.position, p.transform.position), 1)
                };
            }
        }
        private sealed class PlayerNamed
        {
            public string name;
            internal bool Matches(Player x)
            {
                return x != null && string.Equals(x.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase);
            }
        }
        private sealed class RemotePlayerNamed
        {
            public string name;
            internal bool Matches(Player x)
            {
                // Like PlayerNamed, ignoring case, but the local player never matches.
                return x != null && x != Player.m_localPlayer && string.Equals(x.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase);
            }
        }
        private sealed class CommandArgs
        {
            public JObject args;
            public Func<KeyValuePair<string, string>, bool> revokeFilter;
            internal bool IsNamed(Player x)
            {
                // Every matcher reads its key from args again on each call, so changing args
                // between calls changes the result.
                return x.GetPlayerName() == (string)args["name"];
            }
            internal bool IsAssigned(MasterLoot.Entry e)
            {
                return e.Id == (int)args["assign"];
            }
            internal bool IsRolled(MasterLoot.Entry e)
            {
                return e.Id == (int)args["roll"];
            }
            internal bool MatchesRevoke(KeyValuePair<string, string> f)
            {
                // Case-insensitive substring search of the revoke text inside the pair's value.
                return f.Value.IndexOf((string)args["revoke"], StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
        private sealed class PrefabMatch
        {
            public string prefab;
            internal bool Matches(ItemDrop.ItemData i)
            {
                return i.m_dropPrefab != null && i.m_dropPrefab.name == prefab;
            }
        }
        private sealed class PeerNamed
        {
            public string who;
            public Func<ZNetPeer, bool> peerFilter;
            internal bool Matches(ZNetPeer p)
            {
                // Peer names are compared ignoring case.
                return string.Equals(p.m_playerName, who, StringComparison.OrdinalIgnoreCase);
            }
        }
        private sealed class SellFilter
        {
            public bool jewelry;
            internal bool Sellable(ItemDrop.ItemData i)
            {
                // Equipped items, bags, coins, and jewelry unless the jewelry flag is set are kept
                // back. Items with no drop prefab pass the coin check.
                return !i.m_equipped && !Bags.IsBag(i) && (jewelry || !Jewelry.IsJewelry(i)) && (i.m_dropPrefab == null || i.m_dropPrefab.name != "Coins");
            }
        }
        private sealed class ChildNamed
        {
            public string name;
            internal bool Matches(Transform t)
            {
                return t.name == name;
            }
        }
        private sealed class StepSize
        {
            public float step;
        }
        private sealed class NearSample
        {
            public float[] s2;
            public TestCommands.StepSize stepSize;
            internal bool IsNear(float[] q)
            {
                // Sums the distances along indexes 0 and 2 and compares the result against four
                // steps; e.g. a step of 0.5 accepts a combined offset under 2.
                return Mathf.Abs(q[0] - s2[0]) + Mathf.Abs(q[2] - s2[2]) < stepSize.step * 4f;
            }
        }
        private sealed class ZdoInRadius
        {
            public Vector3 at;
            public float r;
            internal bool Within(ZDO z)
            {
                // Horizontal distance, radius exclusive.
                return Utils.DistanceXZ(z.GetPosition(), at) < r;
            }
        }
        private sealed class ImageFilter
        {
            public bool active;
            internal bool Passes(UnityEngine.UI.Image i)
            {
                // With active false every image passes; otherwise it must be active in the
                // hierarchy.
                return !active || i.gameObject.activeInHierarchy;
            }
        }
        private sealed class BossSearch
        {
            public Vector3 at;
            public float radius;
            public string boss;
            internal bool Matches(Character c)
            {
                // Exact prefab name match within an inclusive horizontal radius; null characters
                // never match.
                return c != null && Utils.GetPrefabName(c.gameObject) == boss && Utils.DistanceXZ(c.transform.position, at) <= radius;
            }
        }
        private sealed class BossZdoSearch
        {
            public int hash;
            public TestCommands.BossSearch search;
            internal bool Matches(ZDO z)
            {
                // The ZDO counterpart to BossSearch. It reuses BossSearch's centre and radius, and
                // hash must be the boss prefab's hash.
                return z.GetPrefab() == hash && z.IsValid() && Utils.DistanceXZ(z.GetPosition(), search.at) <= search.radius;
            }
        }
        private sealed class FileContains
        {
            public string file;
            internal bool Quoted(string x)
            {
                // The quotes make the match whole-token; e.g. Troll does not match a file that
                // only contains "TrollArmor".
                return file.Contains("\"" + x + "\"");
            }
        }
        private sealed class BodyDistance
        {
            public ZDO body;
            internal float DistanceTo(Character c)
            {
                return Vector3.Distance(c.transform.position, body.GetPosition());
            }
        }
        private sealed class ContainerSearch
        {
            public string prefab;
            public Player p;
            internal bool IsStorage(Container x)
            {
                // Carts and ships are excluded. A null prefab accepts any other container.
                return x != null && x.GetComponent<Vagon>() == null && x.GetComponent<Ship>() == null && (prefab == null || Utils.GetPrefabName(x.gameObject) == prefab);
            }
            internal float DistanceTo(Container x)
            {
                return Vector3.Distance(x.transform.position, p.transform.position);
            }
        }
        private sealed class StatLookup
        {
            public StatSheet total;
            internal float ValueAt(int i)
            {
                // The index is cast to StatType, so callers walk the enum by its integer values.
                return total[(StatType)i];
            }
        }
        private sealed class BranchNamed
        {
            public string name;
            internal bool Matches(MasteryTrees.Branch b)
            {
                // Branch names are compared ignoring case.
                return string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class DistanceFromMe
        {
            public Player me;
            internal float DistanceTo(Character c)
            {
                return Vector3.Distance(c.transform.position, me.transform.position);
            }
        }
        private sealed class BossArgs
        {
            public JObject args;
            /// <summary>
            /// Each of these three matchers compares the boss definition id with args["boss"] in
            /// the same way.
            /// </summary>
            internal bool MatchesBoss(DungeonEncounters.BossState x)
            {
                return x.Def.id == (string)args["boss"];
            }
            internal bool MatchesBossState(DungeonEncounters.BossState x)
            {
                return x.Def.id == (string)args["boss"];
            }
            internal bool MatchesBossDef(DungeonEncounters.BossState x)
            {
                return x.Def.id == (string)args["boss"];
            }
            internal bool IsKiller(DungeonServer.Online p)
            {
                // Matching the killer goes through DungeonServer.Same rather than plain string
                // equality.
                return DungeonServer.Same(p.Name, (string)args["by"]);
            }
        }
        private sealed class OutsideHost
        {
            public DungeonServer.Host h;
            internal bool IsOutside(ZDO z)
            {
                // Null ZDOs are never reported as outside.
                return z != null && !h.Inside(z.GetPosition());
            }
        }
        private sealed class BossKiller
        {
            public DungeonServer.Run run;
            public TestCommands.BossArgs bossArgs;
            internal string Kill(DungeonEncounters.BossState b)
            {
                // Returns the boss id when KillBoss reports success and null otherwise, so callers
                // can drop the nulls to list what died.
                return TestCommands.KillBoss(run, b, (string)bossArgs.args["by"]) ? b.Def.id : null;
            }
        }
        private sealed class DungeonMobRow
        {
            public DungeonDef d;
            public int copy;
            internal object Row(ZDO z)
            {
                // Row for one dungeon mob ZDO. Unloaded mobs have no view, so loaded is false and
                // alive is true. height is measured from the layout height, and room is the
                // RaidDefs room at the position for this copy with a 0.5 tolerance, or null. boss
                // and pack fall back to "" and 0.
                Vector3 p = z.GetPosition();
                ZNetView nv = ZNetScene.instance.FindInstance(z);
                Character h = nv != null ? nv.GetComponent<Character>() : null;
                float ty = d.layout.height;
                string r = RaidDefs.RoomAt(d.layout, copy, p, 0.5f)?.id;
                return new
                {
                    uid = z.m_uid.ToString(),
                    prefab = ZNetScene.instance.GetPrefab(z.GetPrefab())?.name,
                    boss = z.GetString("ValheimMMO.D5.Boss", ""),
                    pack = z.GetInt("ValheimMMO.D5.Pack", 0),
                    room = r,
                    pos = TestCommands.V(p),
                    height = Math.Round(p.y - ty, 2),
                    loaded = h != null,
                    alive = h == null || !h.IsDead()
                };
            }
        }
        private sealed partial class IdHolder
        {
            public string id;
        }
    }
}
