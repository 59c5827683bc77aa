/*
 * Gives gear four kinds of special effect: chance-based procs, on-use trinket effects, named armor
 * sets and class uniques. Each effect is stored on an item as an id under one of four custom-data
 * keys and resolved back through the Find lookups. Roll and TryMakeSetPiece write those ids when
 * items are made. The combat hooks scan the player's worn gear on every call and gate procs
 * through the shared ProcReadyAt table. Active buffs become stats through AddBuffStats, trinket
 * uses run on their own OnUseReadyAt timers, and Summary and Tooltip render the same data as rich
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Stats;

namespace ValheimMMO.Loot
{
    public static class Specials
    {
        /// <summary>
        /// The value under each key is an entry Id. A stored id that no longer matches any entry
        /// resolves to null and the effect silently disappears.
        /// </summary>
        public const string KeyProc = "ValheimMMO.Proc";
        public const string KeyOnUse = "ValheimMMO.OnUse";
        public const string KeySet = "ValheimMMO.Set";
        public const string KeyUnique = "ValheimMMO.Unique";

        // --- Procs: rolled onto gear ---
        public class Proc
        {
            public string Id, Name, Text;
            /// <summary>
            /// Chance is a 0..1 probability compared with Random.value. Icd is in seconds and is
            /// added to Time.time only after a successful roll.
            /// </summary>
            public float Chance, Icd;
            /// <summary>
            /// Only extra procs are dispatched by Trigger. OnHit fires "hit" on every hit and
            /// "crit" only on crits, OnDamageTaken fires "struck" and OnKill fires "kill". Tooltip
            /// prefixes the proc name whenever Trigger is non-null.
            /// </summary>
            public string Trigger; // null = on equip, "hit" = on hit, "crit" = on critical hit
            public string Effect; // stat | damage | absorb | heal | resource
            public ValheimMMO.Stats.StatType Stat; // stat target
            /// <summary>
            /// For "absorb" and "heal", Amount is a percent of max health, so 10 on a 500-health
            /// player gives 50.
            /// </summary>
            public float Amount, Duration; // stat amount / absorb percent + seconds / heal percent
            public ValheimMMO.Classes.Combat.Dmg Kind = ValheimMMO.Classes.Combat.Dmg.Fire; // damage type
            /// <summary>
            /// Damage is Base + PerLevel * combat level. For example, Base 10 and PerLevel 2 at
            /// level 5 gives 20, which is then multiplied by scale when written into a live hit.
            /// </summary>
            public float Base, PerLevel; // damage: scales with combat level
        }

        /// <summary>
        /// Built-in procs have no Trigger or Effect because their behaviour is hardcoded by Id in
        /// OnHit and OnKill. Thunder and vampiric are checked with HasProc alone, so their Chance
        /// and Icd are never read.
        /// </summary>
        public static readonly Proc[] Procs =
        {
            new Proc { Id = "frenzy",    Name = "Frenzy",    Chance = 0.10f, Icd = 30f, Text = "10% chance on hit: +15% Crit for 10s (30s cooldown)" },
            new Proc { Id = "thunder",   Name = "Thunder",   Chance = 1f,    Icd = 0f,  Text = "Your critical hits deal extra lightning damage" },
            new Proc { Id = "vampiric",  Name = "Vampiric",  Chance = 1f,    Icd = 0f,  Text = "On kill: restore 15 Rage/Energy and 5% health" },
            new Proc { Id = "swiftness", Name = "Swiftness", Chance = 0.08f, Icd = 20f, Text = "8% chance on hit: +20% movement speed for 6s (20s cooldown)" },
        };

        // --- On-use effects: usable trinket gear ---
        public class OnUse
        {
            public string Id, Name, Text;
            public string Icon;
            public float Duration, Cooldown;
            /// <summary>
            /// When Stat is set, AddBuffStats adds Amount while the buff named by this Id is
            /// active. Only ExtraOnUses are scanned for this field.
            /// </summary>
            public StatType? Stat;            // plain stat effects (buff icon + tooltip)
            public float Amount;
            /// <summary>
            /// A non-null Spell makes UseTrinket call SpellTrinkets.Cast instead of adding a buff.
            /// </summary>
            public string Spell;              // spell effects: the ability to cast (Gcd = use the shared timer)
            public float Mana;
            public bool Gcd;
        }

        /// <summary>
        /// Berserk and bloodlust reach their stat bonuses through hardcoded buff-id checks in
        /// AddBuffStats, not through the Stat field.
        /// </summary>
        public static readonly OnUse[] OnUses =
        {
            new OnUse { Id = "berserk",    Name = "Berserk",    Icon = "TrophyGoblinBrute", Duration = 15f, Cooldown = 120f, Text = "Use: +20% Haste for 15s (2 min cooldown)" },
            new OnUse { Id = "stoneskin",  Name = "Stoneskin",  Icon = "Stone",             Duration = 8f,  Cooldown = 90f,  Text = "Use: take 40% less damage for 8s (90s cooldown)" },
            new OnUse { Id = "bloodlust",  Name = "Bloodlust",  Icon = "TrophyWolf",        Duration = 12f, Cooldown = 120f, Text = "Use: +25% damage for 12s (2 min cooldown)" },
        };

        // --- Sets: tiered pieces sharing one name; bonuses at 2 and 4 worn ---
        public class GearSet
        {
            public string Id, Name;
            /// <summary>
            /// TryMakeSetPiece takes the first set whose Role matches the item, so each role can
            /// receive at most one set.
            /// </summary>
            public ItemRole Role;
            public string Bonus2, Bonus4;
        }

        /// <summary>
        /// SetCount counts worn pieces carrying a set's Id. The 2 and 4 thresholds are tested in
        /// Summary, Tooltip and OnHit, which handles the stalker 4-piece.
        /// </summary>
        public static readonly GearSet[] Sets =
        {
            new GearSet { Id = "bonecrusher", Name = "Bonecrusher's Battlegear", Role = ItemRole.Melee,
                Bonus2 = "Cleave deals 15% more damage", Bonus4 = "Each enemy hit by Cleave refunds 4 Rage" },
            new GearSet { Id = "stalker", Name = "Stalker's Garb", Role = ItemRole.Ranged,
                Bonus2 = "Dash costs no Energy while Hunter's Focus is active", Bonus4 = "Critical bow hits reduce Dash's cooldown by 1s" },
        };

        // --- Uniques: equippable effects tied to a class ---
        public class Unique
        {
            /// <summary>
            /// Roll uses ClassId only to match a unique's class role against the role of the item
            /// being rolled.
            /// </summary>
            public string Id, Name, Text, ClassId;
            public bool Legendary; // usable only where Legendaries.CanUse allows
        }

        /// <summary>
        /// Roll draws only from this array. ExtraUniques can still be found and worn, but are never
        /// rolled here.
        /// </summary>
        public static readonly Unique[] Uniques =
        {
            new Unique { Id = "echoingcry",  Name = "Echoing Cry",  ClassId = "warrior", Text = "Battle Cry also resets Cleave's cooldown" },
            new Unique { Id = "secondbreath", Name = "Second Breath", ClassId = "warrior", Text = "Second Wind also grants 50 Rage" },
            new Unique { Id = "fleetfoot",   Name = "Fleetfoot",   ClassId = "ranger",  Text = "Dash also grants Evasion for 2s" },
            new Unique { Id = "hawkeye",     Name = "Hawkeye",     ClassId = "ranger",  Text = "Hunter's Focus also grants +10% Crit" },
        };

        /// <summary>
        /// The built-in arrays are searched before these lists, so an extra entry whose Id repeats
        /// a built-in one is never returned by the Find methods.
        /// </summary>
        public static readonly List<Unique> ExtraUniques = new List<Unique>();
        public static readonly List<OnUse> ExtraOnUses = new List<OnUse>();
        public static readonly List<Proc> ExtraProcs = new List<Proc>();
        /// <summary>
        /// Only Fire appends to this log, so it records extra procs and never built-in ones.
        /// </summary>
        public static readonly List<string> ProcLog = new List<string>(); // recent proc names (capped), for the UI

        public static Unique FindUnique(string id)
        {
            // Returns null when neither source has the id. Callers guard the result with ?. or a
            // null check.
            return Uniques.FirstOrDefault(u => u.Id == id) ?? ExtraUniques.FirstOrDefault(u => u.Id == id);
        }

        public static OnUse FindOnUse(string id)
        {
            return OnUses.FirstOrDefault(u => u.Id == id) ?? ExtraOnUses.FirstOrDefault(u => u.Id == id);
        }

        public static Proc FindProc(string id)
        {
            return Procs.FirstOrDefault(x => x.Id == id) ?? ExtraProcs.FirstOrDefault(x => x.Id == id);
        }

        // Rolls procs, on-use effects and uniques onto a new item.
        public static void Roll(ItemDrop.ItemData item, Rarity rarity, ItemRole role)
        {
            // Common items get no specials at all.
            if (rarity == Rarity.Common) return;

            // Trinket gear rolls an on-use effect instead of a proc
            if (Jewelry.KindOf(item) == JewelryKind.Trinket)
            {
                // Trinkets get an on-use effect 60% of the time, and never a proc or unique.
                if (UnityEngine.Random.value < 0.6f)
                {
                    // When ItemEffects is active, half of these rolls ask RollUse for an effect at
                    // the item's reforge tier. A null result falls back to a uniform pick from the
                    // built-in OnUses.
                    string rc = ItemEffects.Active && UnityEngine.Random.value < 0.5f ? ItemEffects.RollUse(Reforge.Tier(item)) : null;
                    item.m_customData[KeyOnUse] = rc ?? OnUses[UnityEngine.Random.Range(0, OnUses.Length)].Id;
                }
                return;
            }

            // Epic items proc 40% of the time and Rare items 25%. Any other rarity gets 0, so it
            // never gains a proc.
            float procChance = rarity == Rarity.Epic ? 0.40f : rarity == Rarity.Rare ? 0.25f : 0f;
            if (UnityEngine.Random.value < procChance)
            {
                // Through short-circuiting, a built-in proc is written when ItemEffects is
                // inactive, when the 75% roll fails, or when TryRoll returns false.
                if (!ItemEffects.Active || !(UnityEngine.Random.value < 0.75f) || !ItemEffects.TryRoll(item, rarity, role))
                    item.m_customData[KeyProc] = Procs[UnityEngine.Random.Range(0, Procs.Length)].Id;
                // A secondary stat is dropped whichever source supplied the proc.
                DropOneSecondaryStat(item, role); // the proc replaces one secondary stat
            }

            // This is rolled independently of the proc, so an Epic item can carry both a proc and
            // a unique. If no class matches the role, the pool is empty and nothing is written.
            if (rarity == Rarity.Epic && UnityEngine.Random.value < 0.3f)
            {
                Unique[] pool = Uniques.Where(u => ItemRoles.RoleOfClass(u.ClassId) == role).ToArray();
                if (pool.Length > 0) item.m_customData[KeyUnique] = pool[UnityEngine.Random.Range(0, pool.Length)].Id;
            }
        }

        private static void DropOneSecondaryStat(ItemDrop.ItemData item, ItemRole role)
        {
            // The role's damage-focus main stat is never a candidate for removal.
            string main = "ValheimMMO.Stat." + ItemRoles.MainStat(role, StatFocus.Damage);
            // The keys are copied with ToList before any removal, because removing from a
            // dictionary while enumerating its keys would throw.
            List<string> secondary = item.m_customData.Keys.Where(k => k.StartsWith("ValheimMMO.Stat.") && k != main).ToList();
            // Never strip the affix's stats if anything else can go
            ItemEffects.Affix affix = ItemEffects.AffixOf(item);
            // Affix stats are protected only while some other secondary stat remains. Otherwise
            // the full list is used again, so an affix stat can still be removed.
            List<string> droppable = affix == null ? secondary : secondary
                .Where(k => k != "ValheimMMO.Stat." + affix.A && k != "ValheimMMO.Stat." + affix.B).ToList();
            if (droppable.Count > 0) secondary = droppable;
            // An item with no secondary stats loses nothing.
            if (secondary.Count > 0)
                item.m_customData.Remove(secondary[UnityEngine.Random.Range(0, secondary.Count)]);
        }

        /// <summary>
        /// Only these four armor slots can become set pieces.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData.ItemType> SetSlots = new HashSet<ItemDrop.ItemData.ItemType>
        {
            ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shoulder
        };

        // Armor of tier 1 or higher can join its role's set: makes it at least a Rare item
        public static bool TryMakeSetPiece(ItemDrop.ItemData item, int tier)
        {
            // A tier below 1 or any other slot returns false and leaves the item unchanged.
            if (tier < 1 || !SetSlots.Contains(item.m_shared.m_itemType)) return false;
            ItemRole role = ItemRoles.RoleOf(item);
            GearSet set = Sets.FirstOrDefault(s => s.Role == role);
            if (set == null) return false;
            item.m_customData[KeySet] = set.Id;
            // Rarity is raised by writing the enum's integer as a string. Items already Rare or
            // higher keep their rarity.
            if (LootRoller.GetRarity(item) < Rarity.Rare)
                item.m_customData["ValheimMMO.Rarity"] = ((int)Rarity.Rare).ToString();
            return true;
        }

        private static IEnumerable<ItemDrop.ItemData> Worn(Player p)
        {
            // The worn gear is re-enumerated on every call, so each query below makes a fresh
            // scan.
            return StatCalculator.EquippedGear(p, p.GetInventory());
        }

        // --- effect queries ---

        public static bool HasProc(Player p, string id)
        {
            // This is a presence test, so wearing the same proc twice does not stack.
            return Worn(p).Any(i => i.m_customData.TryGetValue(KeyProc, out string v) && v == id);
        }

        public static int SetCount(Player p, string setId)
        {
            return Worn(p).Count(i => i.m_customData.TryGetValue(KeySet, out string v) && v == setId);
        }

        public static bool HasUnique(Player p, string id)
        {
            // The EffectOff switch for an id wins before any gear is scanned.
            if (LevelSync.EffectOff(id)) return false;
            // Legendary uniques count from any worn piece that Legendaries.CanUse accepts for the
            // player's class, so several legendaries can be active at once.
            if (FindUnique(id)?.Legendary == true)
                return Worn(p).Any(i => i.m_customData.TryGetValue(KeyUnique, out string v) && v == id
                    && Legendaries.CanUse(ProgressionData.Get(p).ClassId, i));
            // Only the first non-legendary unique worn counts
            ItemDrop.ItemData first = Worn(p).FirstOrDefault(i => i.m_customData.TryGetValue(KeyUnique, out string sv)
                && FindUnique(sv)?.Legendary != true);
            return first != null && first.m_customData[KeyUnique] == id;
        }

        // --- proc hooks ---

        private static bool TryProc(Player p, Proc def)
        {
            // The cooldown starts only on a successful roll, so failed rolls may try again on the
            // next hit. The table is static and keyed only by proc id, not by player.
            if (!HasProc(p, def.Id)) return false;
            if (ProcReadyAt.TryGetValue(def.Id, out float readyAt) && Time.time < readyAt) return false;
            // While DamageCapture is active, its ProcRoll decides the outcome instead of
            // Random.value.
            bool hit = Classes.DamageCapture.Active ? Classes.DamageCapture.ProcRoll(def.Id, def.Chance)
                : UnityEngine.Random.value < def.Chance;
            if (!hit) return false;
            ProcReadyAt[def.Id] = Time.time + def.Icd;
            return true;
        }

        public static void OnHit(Player p, Character victim, HitData hit, bool crit, float scale = 1f)
        {
            if (TryProc(p, "frenzy"))
            {
                // AddBuffStats grants +15 Crit while this buff is active. Icd 30 limits frenzy to
                // one trigger per 30 seconds.
                Classes.Buffs.Add("frenzy", 10f);
                p.Message(MessageHud.MessageType.TopLeft, "Frenzy!");
            }
            if (TryProc(p, "swiftness"))
            {
                Classes.Buffs.Add("swiftness", 6f);
            }
            if (crit && HasProc(p, "thunder"))
            {
                int level = LevelSync.CombatLevel(p);
                // The damage is added into the hit before it resolves. At level 10 with scale 1
                // this adds 8 + 20 = 28 lightning, with no roll and no cooldown.
                hit.m_damage.m_lightning += (8f + 2f * level) * scale;
            }

            bool ranged = hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows;
            // This is the stalker 4-piece bonus: a bow or crossbow crit takes 1 second off Dash's
            // cooldown.
            if (crit && ranged && SetCount(p, "stalker") >= 4)
                Classes.AbilityRunner.ReduceCooldown("Dash", 1f);

            LegendaryEffects.OnHit(p, victim, hit, crit);
            ItemEffects.OnHit(p, victim, hit, crit, scale);
            // Fire receives the live hit here, so a "damage" effect changes this hit rather than
            // dealing a separate blow.
            if (ExtraProcs.Count > 0) foreach (Proc extra in ExtraProcs)
                if (extra.Trigger == "hit" || (crit && extra.Trigger == "crit"))
                    if (TryProc(p, extra)) Fire(p, extra, victim, hit, scale);
        }

        public static void OnDamageTaken(Player p, HitData hit)
        {
            // These two calls run before the null checks below, so they receive p and hit exactly
            // as passed.
            SpellTrinkets.OnDamageTaken(p, hit);
            ItemEffects.OnDamageTaken(p, hit);
            if (p == null || hit == null || ExtraProcs.Count == 0) return;
            // A hit whose total damage is zero or less triggers no "struck" procs.
            if (hit.GetTotalDamage() <= 0f) return; // absorbed attacks don't proc
            Character attacker = hit.GetAttacker();
            foreach (Proc extra in ExtraProcs)
            {
                if (extra.Trigger != "struck" || !TryProc(p, extra)) continue;
                // Only a non-player attacker other than p becomes the target. With no hit and no
                // target, a "damage" proc does nothing.
                Fire(p, extra, attacker != null && attacker != p && !attacker.IsPlayer() ? attacker : null, null, 1f);
            }
        }

        // applies an extra proc's effect and logs it
        private static void Fire(Player p, Proc def, Character target, HitData hit, float scale)
        {
            // An unrecognised Effect applies nothing, but it is still logged below.
            switch (def.Effect)
            {
                case "stat":
                    // AddBuffStats reads this buff by the proc's Id. Invalidate makes the next
                    // stat read pick up the change.
                    Classes.Buffs.Add(def.Id, def.Duration);
                    Classes.AbilityFx.ShowBuffPublic(p, def.Id, def.Name, def.Text, "Thunderstone", def.Duration);
                    StatCalculator.Invalidate();
                    break;
                case "damage":
                {
                    float amount = def.Base + def.PerLevel * LevelSync.CombatLevel(p);
                    // With a live hit, the scaled amount is written into it. Otherwise the
                    // unscaled amount is dealt later through Direct, and the victim is checked
                    // again because it may die before the callback runs.
                    if (hit != null) Classes.Combat.SetDamage(ref hit.m_damage, def.Kind, amount * scale);
                    else if (target != null && !target.IsDead())
                    {
                        Character victim = target;
                        Classes.Combat.After(0f, () =>
                        {
                            if (victim != null && !victim.IsDead()) Classes.Combat.Direct(p, victim, amount, 0f, true, false, def.Kind);
                        });
                    }
                    break;
                }
                case "absorb":
                    // Absorb stacks on whatever shield is left. For example, 20 remaining plus 10%
                    // of 500 max health gives 70 for Duration seconds.
                    Classes.Combat.AddAbsorb(Classes.Combat.AbsorbLeft + p.GetMaxHealth() * def.Amount / 100f, def.Duration);
                    Classes.AbilityFx.Shimmer(p);
                    break;
                case "heal":
                    p.Heal(p.GetMaxHealth() * def.Amount / 100f, true);
                    break;
                case "resource":
                    Classes.ClassResource.Gain(def.Amount);
                    break;
            }
            ProcLog.Add(def.Id);
            // Trimming from the front keeps only the 100 most recent entries.
            if (ProcLog.Count > 100) ProcLog.RemoveAt(0);
        }

        // built-in procs by id; shares the cooldown table with extra procs
        private static bool TryProc(Player p, string id)
        {
            // First throws when the id is not a built-in proc, so only Procs ids may be passed
            // here. An extra proc that reuses a built-in Id shares its cooldown entry.
            Proc def = Procs.First(x => x.Id == id);
            if (!HasProc(p, id)) return false;
            if (ProcReadyAt.TryGetValue(id, out float readyAt) && Time.time < readyAt) return false;
            bool hit = Classes.DamageCapture.Active ? Classes.DamageCapture.ProcRoll(id, def.Chance)
                : UnityEngine.Random.value < def.Chance;
            if (!hit) return false;
            ProcReadyAt[id] = Time.time + def.Icd;
            return true;
        }

        public static void OnKill(Player p)
        {
            LegendaryEffects.OnKill(p);
            ItemEffects.OnKill(p);
            if (ExtraProcs.Count > 0) foreach (Proc extra in ExtraProcs)
                if (extra.Trigger == "kill" && TryProc(p, extra)) Fire(p, extra, null, null, 1f);
            // Vampiric needs no roll: each kill gives 15 class resource and 5% of max health,
            // which is 20 at 400 health.
            if (!HasProc(p, "vampiric")) return;
            Classes.ClassResource.Gain(15f);
            p.Heal(p.GetMaxHealth() * 0.05f, true);
        }

        // effects from gear procs and on-use buffs, folded in by StatCalculator
        public static void AddBuffStats(StatSheet total)
        {
            // These hardcoded buff ids add flat points that match their Text strings. Hawkeye's
            // buff is added outside this class.
            if (Classes.Buffs.IsActive("frenzy")) total[StatType.Crit] += 15f;
            if (Classes.Buffs.IsActive("hawkeye")) total[StatType.Crit] += 10f;
            if (Classes.Buffs.IsActive("swiftness")) total[StatType.MoveSpeed] += 20f;
            if (Classes.Buffs.IsActive("berserk")) total[StatType.Haste] += 20f;
            if (Classes.Buffs.IsActive("bloodlust")) total[StatType.DamagePct] += 25f;
            // Extra procs contribute only when Effect is "stat", and extra on-uses only when Stat
            // is set.
            if (ExtraProcs.Count > 0) foreach (Proc extra in ExtraProcs)
                if (extra.Effect == "stat" && Classes.Buffs.IsActive(extra.Id)) total[extra.Stat] += extra.Amount;
            if (ExtraOnUses.Count > 0) foreach (OnUse extra in ExtraOnUses)
                if (extra.Stat.HasValue && Classes.Buffs.IsActive(extra.Id)) total[extra.Stat.Value] += extra.Amount;
            LegendaryEffects.AddBuffStats(total);
        }

        // --- on use (from trinket gear in the trinket slot) ---

        public static bool HasOnUse(ItemDrop.ItemData item)
        {
            // An id that no longer resolves counts as having no on-use.
            return item != null && item.m_customData.TryGetValue(KeyOnUse, out string v) && FindOnUse(v) != null;
        }

        public static void UseOnUse(Player p, ItemDrop.ItemData item)
        {
            if (p == null || p.IsDead() || item == null) return;
            // The item must carry a Trinket1 or Trinket2 jewelry slot tag. UseTrinket then uses
            // whatever item is found in that slot, not necessarily this one.
            if (!item.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out string slot) || (slot != "Trinket1" && slot != "Trinket2"))
            {
                p.Message(MessageHud.MessageType.TopLeft, "Wear " + Localization.instance.Localize(item.m_shared.m_name) + " in a trinket slot (K) to use it");
                return;
            }
            UseTrinket(p, slot);
        }

        // 0..1 for the item's on-use effect, so an action-bar slot can show the cooldown
        public static float OnUseCooldownFraction(ItemDrop.ItemData item)
        {
            if (item == null || !item.m_customData.TryGetValue(KeyOnUse, out string v)) return 0f;
            OnUse def = FindOnUse(v);
            if (def == null || def.Cooldown <= 0f) return 0f;
            // For example, 30 seconds left of a 120-second cooldown gives 0.25. The result is 0
            // when the effect is ready, unknown or has no cooldown.
            return Mathf.Clamp01(OnUseCooldown(def.Id) / def.Cooldown);
        }

        private static void UseTrinket(Player p, string slot)
        {
            Inventory inv = p.GetInventory();
            // Takes the first inventory item tagged with the slot.
            ItemDrop.ItemData item = inv.GetAllItems().FirstOrDefault(i =>
                i.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out string s) && s == slot);
            if (item == null || !item.m_customData.TryGetValue(KeyOnUse, out string id))
            {
                p.Message(MessageHud.MessageType.TopLeft, "No usable trinket in " + slot);
                return;
            }
            OnUse def = FindOnUse(id);
            if (def == null) return;
            // Cooldowns are keyed by effect id, not by item, so two trinkets with the same effect
            // share one timer.
            if (OnUseReadyAt.TryGetValue(id, out float readyAt) && Time.time < readyAt)
            {
                p.Message(MessageHud.MessageType.TopLeft, $"{def.Name} ready in {readyAt - Time.time:0}s");
                return;
            }
            if (def.Spell != null)
            {
                if (!SpellTrinkets.Cast(p, def)) return; // mana/resource missing or spell refused
                // The cooldown starts only after Cast succeeds, so a refused cast can be retried
                // at once.
                OnUseReadyAt[id] = Time.time + def.Cooldown;
                return;
            }
            // The buff uses the on-use id, which is what AddBuffStats checks. Invalidate forces a
            // stat recompute.
            OnUseReadyAt[id] = Time.time + def.Cooldown;
            Classes.Buffs.Add(id, def.Duration);
            Classes.AbilityFx.ShowBuffPublic(p, id, def.Name, def.Text, def.Icon, def.Duration);
            p.Message(MessageHud.MessageType.TopLeft, def.Name);
            ItemEffects.OnUsed(p, id);
            StatCalculator.Invalidate();
        }

        /// <summary>
        /// This table is static and shared by every caller. ResetOnUseCooldowns empties it
        /// entirely.
        /// </summary>
        private static readonly Dictionary<string, float> OnUseReadyAt = new Dictionary<string, float>();
        public static void ResetOnUseCooldowns() { OnUseReadyAt.Clear(); }

        public static float OnUseCooldown(string id)
        {
            // Remaining seconds never go below 0, and an effect that was never used reports 0.
            return OnUseReadyAt.TryGetValue(id, out float readyAt) ? Mathf.Max(0f, readyAt - Time.time) : 0f;
        }

        /// <summary>
        /// Maps a proc id to the Time.time at which it may fire again. It is shared by both TryProc
        /// overloads.
        /// </summary>
        private static readonly Dictionary<string, float> ProcReadyAt = new Dictionary<string, float>();

        // --- character panel + tooltip ---

        public static string Summary(Player p)
        {
            var sb = new StringBuilder();
            foreach (GearSet set in Sets)
            {
                int count = SetCount(p, set.Id);
                if (count > 0)
                    sb.Append($"<color=#ffd75e>{set.Name}</color> {count}/4{(count >= 4 ? " (2+4)" : count >= 2 ? " (2)" : "")}\n");
            }
            foreach (Proc def in Procs.Concat(ExtraProcs))
                if (HasProc(p, def.Id)) sb.Append($"<color=#5fd35f>Proc:</color> {def.Name}\n");
            // Only the first active built-in unique is listed. From the extras, only legendaries
            // get a line.
            Unique unique = Uniques.FirstOrDefault(u => HasUnique(p, u.Id));
            if (unique != null) sb.Append($"<color=#ff9933>Unique:</color> {unique.Name}\n");
            foreach (Unique legend in ExtraUniques)
                if (legend.Legendary && HasUnique(p, legend.Id))
                    sb.Append($"<color=#ff8000>Legendary:</color> {legend.Name}\n");
            // equipped trinket on-use effects
            foreach (string slot in new[] { "Trinket1", "Trinket2" })
            {
                // This uses the same slot lookup as UseTrinket, so the line shown matches what a
                // use would trigger.
                ItemDrop.ItemData item = p.GetInventory().GetAllItems()
                    .FirstOrDefault(i => i.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out string s) && s == slot);
                if (item != null && item.m_customData.TryGetValue(KeyOnUse, out string use) && FindOnUse(use) != null)
                {
                    OnUse onUse = FindOnUse(use);
                    float cd = OnUseCooldown(onUse.Id);
                    sb.Append($"<color=#7fd4ff>On use:</color> {onUse.Name}{(cd > 0 ? $" ({cd:0}s)" : " (ready: from your action bar)")}\n");
                }
            }
            return sb.ToString();
        }

        public static string Tooltip(ItemDrop.ItemData item)
        {
            var sb = new StringBuilder();
            if (item.m_customData.TryGetValue(KeyOnUse, out string useId))
            {
                OnUse def = FindOnUse(useId);
                if (def != null)
                {
                    float cd = OnUseCooldown(def.Id);
                    sb.Append($"<color=#5fd35f>{def.Text}</color>{(cd > 0 ? $" <color=#9d9d9d>({cd:0}s)</color>" : "")}\n");
                    sb.Append("<color=#9d9d9d>Wear it in a Trinket slot of the character menu (K), then drag it onto your action bar and use it from there (trinkets have no key of their own).</color>\n");
                }
            }
            if (item.m_customData.TryGetValue(KeyProc, out string procId))
            {
                Proc def = FindProc(procId);
                if (def != null)
                    sb.Append($"<color=#5fd35f>Equip: {(def.Trigger != null ? def.Name + " - " : "")}{def.Text}</color>\n");
            }
            if (item.m_customData.TryGetValue(KeyUnique, out string id))
            {
                Unique unique = FindUnique(id);
                if (unique != null && unique.Legendary)
                    sb.Append($"<color=#ff8000>Legendary: {unique.Name}</color>\n<color=#ffb060>{unique.Text}</color>\n");
                else if (unique != null)
                    sb.Append($"<color=#ff9933>Unique-Equipped: {unique.Text}</color>\n");
            }
            if (item.m_customData.TryGetValue(KeySet, out string setId))
            {
                GearSet set = Sets.FirstOrDefault(s => s.Id == setId);
                Player p = Player.m_localPlayer;
                // Set counts come from the local player. With no player the count is 0 and both
                // bonuses are shown greyed out.
                int count = p != null ? SetCount(p, setId) : 0;
                if (set != null)
                {
                    sb.Append($"<color=#ffd75e>{set.Name} ({count}/4)</color>\n");
                    sb.Append((count >= 2 ? "<color=#5fd35f>(2) Set: " : "<color=#9d9d9d>(2) Set: ") + set.Bonus2 + "</color>\n");
                    sb.Append((count >= 4 ? "<color=#5fd35f>(4) Set: " : "<color=#9d9d9d>(4) Set: ") + set.Bonus4 + "</color>\n");
                }
            }
            return sb.ToString();
        }
    }
}
