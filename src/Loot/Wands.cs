using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Cosmetics;
using ValheimMMO.InventoryExt;
using ValheimMMO.Stats;
using ValheimMMO.UI;
using ValheimMMO.WowHud;
using ValheimMMO.World;

namespace ValheimMMO.Loot
{
    // WANDS: the first caster weapon you can CARRY. When you switch one on, it shoots spell bolts
    // at your target on its own cast timer. You don't need a rotation, a spellbook or the attack
    // button. Wand shots train elemental magic, each wand shoots one element, and more Haste
    // means more shots a minute.
    [HarmonyPatch]
    public static class Wands
    {
        // Jewelry slot value, following the trinket/weapon-set convention.
        public const string Slot = "Wand";
        public const string KeyElement = "ValheimMMO.WandElement";

        // The old wand swing: 1.4 s.
        public const float OldWandSwing = 1.4f;
        // Shot timer of an unmodded wand. The wearer's Haste divides this down to the
        // MinShotInterval floor.
        public const float ShotInterval = 0.95f;
        public const float MinShotInterval = 0.55f;
        // A wand shot's base share of the wand's own damage (before your stats).
        public const float ShotDamageFactor = 0.6785714f;
        public const float ShotRange = 30f;
        public const float ShotSpeed = 45f;
        public const float ShotScale = 0.35f;
        public const float ShotEitr = 0f;      // bottomless no-cost weapon
        public const float ShotStamina = 0f;   // no stamina - the point of a caster weapon
        public const float AfterCastDelay = 0.25f; // lag after a real cast before the next shot
        // Wand handling training weight per wand use.
        public const float StatWeight = 0.4f;
        // Marks a hit as a wand shot (carried in HitData.m_skillRaiseAmount).
        public const float HitMark = 0.0231f;

        public class ElementDef
        {
            public WandElement Id;
            public string Label;
            public string Color;
            public Combat.Dmg Kind;
            public string[] Sources;
            public string Tint;   // recolor tint (bolt VISUAL only - the GEAR stays magic)
        }

        // The tints only apply when an element has no source staff of its own and borrows the
        // fireball: lightning pale yellow, Venom green, Spirit pale. Embers and Frost shoot
        // their own staff's bolt and need no tint.
        public static readonly ElementDef[] Elements =
        {
            new ElementDef { Id = WandElement.Fire, Label = "Embers", Color = "#ff8a3c", Kind = Combat.Dmg.Fire,
                Sources = new[] { "StaffFireball" } },
            new ElementDef { Id = WandElement.Frost, Label = "Frost", Color = "#7fd4ff", Kind = Combat.Dmg.Frost,
                Sources = new[] { "StaffIceShards" } },
            new ElementDef { Id = WandElement.Lightning, Label = "Lightning", Color = "#e6e86a", Kind = Combat.Dmg.Lightning,
                Sources = new[] { "StaffLightning" }, Tint = "#f6f2a0" },
            new ElementDef { Id = WandElement.Spirit, Label = "Spirit", Color = "#c9f3ff", Kind = Combat.Dmg.Spirit,
                Sources = new string[0], Tint = "#c9f3ff" },
            new ElementDef { Id = WandElement.Poison, Label = "Venom", Color = "#8ed23c", Kind = Combat.Dmg.Poison,
                Sources = new string[0], Tint = "#8ed23c" }
        };

        /// <summary>
        /// The index is the enum's numeric value, so Elements must list the elements in WandElement
        /// order. RollElement also turns an index back into an element.
        /// </summary>
        public static ElementDef Of(WandElement e) { return Elements[(int)e]; }

        // ---- Selection -----------------------------------------------------------------
        public static bool IsWandPrefab(string prefab) { return CasterWeapons.IsWandPrefab(prefab); }

        public static bool IsWand(ItemDrop.ItemData item)
        {
            return item != null && IsWandPrefab(item.m_dropPrefab != null ? item.m_dropPrefab.name : null);
        }

        // The equipped wand - this system's own slot, not the hands.
        public static ItemDrop.ItemData Worn(Player p)
        {
            if (p == null) return null;
            Inventory inv = p.GetInventory();
            if (inv == null) return null;
            return inv.GetAllItems().FirstOrDefault(i =>
                i.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out string s) && s == Slot && IsWand(i));
        }

        // The element rolled onto the item; the prefab's caster definition is the fallback
        // for wands made before the key existed.
        public static WandElement ElementOf(ItemDrop.ItemData item)
        {
            // A stored name that doesn't parse falls back to the prefab's element. A null item
            // gives Fire.
            if (item != null && item.m_customData.TryGetValue(KeyElement, out string s) &&
                Enum.TryParse(s, out WandElement e)) return e;
            CasterWeapons.Def def = item?.m_dropPrefab != null ? CasterWeapons.Get(item.m_dropPrefab.name) : null;
            return def != null ? def.Element : WandElement.Fire; // every wand is caster-elemental
        }

        // Rolls a random element onto a wand.
        public static void RollElement(ItemDrop.ItemData item)
        {
            // Stored as the enum name, the form ElementOf parses back.
            if (IsWand(item))
                item.m_customData[KeyElement] = ((WandElement)UnityEngine.Random.Range(0, Elements.Length)).ToString();
        }

        // The wand's cast timer: ShotInterval divided by the wearer's Haste stat.
        public static float Interval(Player p)
        {
            float haste = p != null ? Math.Max(0f, StatCalculator.Haste(StatCalculator.Get(p))) : 0f;
            // Haste 50 gives 0.95 / 1.5 = 0.63 s. The 0.55 s floor is reached at about 72.7 Haste,
            // since 0.95 / 1.727 = 0.55. Haste below zero counts as zero, so the timer never runs
            // slower than 0.95 s.
            return Mathf.Max(MinShotInterval, ShotInterval / (1f + haste / 100f));
        }

        // The item-driven part of a shot's damage: the wand's own total damage times the factor.
        public static float ShotBase(ItemDrop.ItemData wand)
        {
            return wand != null
                ? wand.GetDamage(Mathf.Max(1, wand.m_quality), Game.m_worldLevel).GetTotalDamage() * ShotDamageFactor
                : 0f;
        }

        // The shot's damage with the wearer's elemental magic skill factor.
        public static float ShotDamage(Player p, ItemDrop.ItemData wand)
        {
            return ShotBase(wand) * p.GetRandomSkillFactor(Skills.SkillType.ElementalMagic);
        }

        // ---- Projectiles: the vanilla element bolt, borrowed ----------------------------
        // The wand's bolt is a staff's attack projectile with its area damage, spawns and
        // gravity stripped: code sets the damage, the flight + trail is the art. No bolt
        // cloned (or the setup threw) = instant hit, the other casters' path.
        private static readonly Dictionary<WandElement, GameObject> Bolts =
            new Dictionary<WandElement, GameObject>();

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

        public static void BuildProjectiles()
        {
            GameObject Source(string staff)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(staff);
                GameObject shot = prefab != null
                    ? prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack?.m_attackProjectile
                    : null;
                return shot != null && shot.GetComponent<Projectile>() != null ? shot : null;
            }

            // Runs once per session as soon as at least one bolt exists. If none was built, a
            // later call tries every element again.
            if (Bolts.Count > 0) return;
            foreach (ElementDef el in Elements)
            {
                try
                {
                    GameObject src = el.Sources.Select(Source).FirstOrDefault(x => x != null);
                    // Decided before the fireball fallback. An element is tinted only when its own
                    // sources gave no bolt. Lightning's tint therefore shows only if its staff's
                    // projectile is missing.
                    bool tint = src == null && el.Tint != null;
                    if (src == null) src = Source("StaffFireball");
                    if (src == null)
                    {
                        Plugin.Log.LogWarning(string.Format("Wands: no bolt for {0}; shots will be instant hits", el.Id));
                        continue;
                    }
                    GameObject bolt = PrefabManager.Instance.CreateClonedPrefab("MMO_WandShot_" + el.Id, src);
                    Projectile proj = bolt.GetComponent<Projectile>();
                    // Area damage, spawns on hit and item respawn are removed, so the bolt only
                    // carries the single hit that Fire builds.
                    proj.m_aoe = 0f;
                    proj.m_spawnOnHit = null;
                    proj.m_randomSpawnOnHit.Clear();
                    proj.m_onlySpawnedProjectilesDealDamage = false;
                    proj.m_respawnItemOnHit = false;
                    proj.m_gravity = 0f;
                    // At ShotSpeed 45 this lifetime carries a bolt about 57 m, well past the 30 m
                    // ShotRange.
                    proj.m_ttl = 1.2666667f;
                    bolt.transform.localScale *= ShotScale;
                    // Frost takes the ice shards' impact. The others prefer the arrow's and fall
                    // back to the ice shards. When neither has effects, the staff's own impact
                    // stays.
                    EffectList hitFx = el.Id != WandElement.Frost
                        ? SmallHit("ArrowFlint") ?? SmallHit("StaffIceShards")
                        : SmallHit("StaffIceShards");
                    if (hitFx != null)
                    {
                        proj.m_hitEffects = hitFx;
                        proj.m_hitWaterEffects = hitFx;
                    }
                    // Headless processes skip the particle, light and trail edits. Only the prefab
                    // and its Projectile settings are changed there.
                    if (!Headless.Is) Shrink(bolt);
                    if (tint && !Headless.Is) Recolor(bolt, el.Tint);
                    PrefabManager.Instance.AddPrefab(new CustomPrefab(bolt, false));
                    Bolts[el.Id] = bolt;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(string.Format("Wands: bolt for {0} failed: {1}", el.Id, e.Message));
                }
            }
            Plugin.Log.LogInfo(string.Format("Wands: {0} shot projectiles ({1})", Bolts.Count,
                string.Join(", ", Bolts.Keys.Select(k => k.ToString()).ToArray())));
        }

        // The hit effects of a small vanilla projectile (an arrow, the ice shards), so the
        // bolt doesn't land with the heavy staff's own impact; null if it has none.
        private static EffectList SmallHit(string item)
        {
            GameObject staff = PrefabManager.Instance.GetPrefab(item);
            GameObject atk = staff != null
                ? staff.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack?.m_attackProjectile
                : null;
            Projectile p = atk != null ? atk.GetComponent<Projectile>() : null;
            return p != null && p.m_hitEffects != null && p.m_hitEffects.HasEffects()
                ? p.m_hitEffects
                : null;
        }

        // Scales the bolt's particles, lights and trails down to the small shot's size.
        private static void Shrink(GameObject go)
        {
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                // Particles follow the transform's scale, so the localScale cut above also shrinks
                // them.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                l.range *= ShotScale;
                l.intensity *= 0.6f;
            }
            foreach (TrailRenderer tr in go.GetComponentsInChildren<TrailRenderer>(true))
                tr.widthMultiplier *= ShotScale;
        }

        // The VISUAL (particles + trails + lights) takes the element's hue, the gear doesn't.
        private static void Recolor(GameObject go, string hex)
        {
            // A tint that doesn't parse leaves the bolt in its source colors.
            if (!ColorUtility.TryParseHtmlString(hex, out Color c)) return;
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.startColor = new ParticleSystem.MinMaxGradient(c);
                ParticleSystem.ColorOverLifetimeModule cl = ps.colorOverLifetime;
                cl.enabled = false; // a bolt that fades TO its own white/orange is never the tint
            }
            foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.color = c;
            foreach (TrailRenderer tr in go.GetComponentsInChildren<TrailRenderer>(true))
            {
                tr.startColor = c;
                tr.endColor = new Color(c.r, c.g, c.b, 0f);
            }
        }

        // ---- The switch: one button to start, the same button to stop --------------------
        public static bool Shooting { get; private set; }
        public static int Shots { get; private set; }       // diagnostic: volleys this session
        public static string LastStop { get; private set; } // diagnostic: why shooting ended

        public static void Toggle(Player p)
        {
            if (p == null || p.IsDead()) return;
            if (Worn(p) == null) { p.Message(MessageHud.MessageType.TopLeft, "Wear the wand in the Wand slot (K) to shoot with it"); return; }
            if (Shooting) { Stop(p, "off", say: true); return; }
            Start(p);
        }

        public static bool Start(Player p)
        {
            if (p == null || p.IsDead() || Worn(p) == null) return false;
            // A wand needs a target: selecting one is the commitment.
            Character t = TargetTracker.Enemy(p);
            if (t == null || !Combat.Hostile(p, t)) { p.Message(MessageHud.MessageType.TopLeft, "Select an enemy to shoot at"); return false; }
            if (TargetTracker.Selected != t) TargetTracker.Select(t);
            Shooting = true; LastStop = null;
            // Switching off and on again can't skip the remaining cooldown. After a long pause,
            // the first shot goes out at once.
            _nextShot = Mathf.Max(_nextShot, Time.time);
            TransmogVisuals.Refresh(p); // Humanoid_SetupVisEquipment now holds the wand out
            p.Message(MessageHud.MessageType.TopLeft, "Wand: shooting (press again to stop)");
            return true;
        }

        public static void Stop(Player p, string why, bool say = false)
        {
            // Only the first stop is recorded, so LastStop keeps the reason that actually ended
            // shooting.
            if (!Shooting) return;
            Shooting = false;
            LastStop = why;
            if (p != null) TransmogVisuals.Refresh(p); // the real weapon is back in your hand
            if (say && p != null) p.Message(MessageHud.MessageType.TopLeft, "Wand: stopped");
        }

        // ---- The shooting loop: shoots on the timer without pressing attack ------------
        private static float _nextShot;
        private static float _nextMigrate;
        private static int _sightMask;

        // Nobody shoots through stone: a wall between eye and target blocks the shot.
        private static bool Blocked(Player p, Character t)
        {
            // Zero means the mask isn't built yet. It is built once, on the first check.
            if (_sightMask == 0)
                _sightMask = LayerMask.GetMask("Default", "Default_small", "static_solid", "terrain", "piece");
            // A hit on any Character's collider, the target or a creature in between, doesn't
            // count as a wall.
            return Physics.Linecast(p.GetEyePoint(), t.GetCenterPoint(),
                out RaycastHit hit, _sightMask, QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<Character>() == null;
        }

        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            // No local player: shooting is cleared directly, and LastStop stays as it was.
            if (p == null) { Shooting = false; return; }

            // Runs every second whether or not the wand is shooting.
            if (Time.time >= _nextMigrate) { _nextMigrate = Time.time + 1f; Migrate(p); }
            if (!Shooting) return;

            ItemDrop.ItemData wand = Worn(p);
            Character t = TargetTracker.Selected;
            // Checked in this order, and the first failure is the stop reason. Range is measured
            // from the two transforms and allows for the target's radius.
            string cut = p.IsDead() ? "dead" : wand == null ? "no wand"
                : t == null ? "no target" : !Combat.Hostile(p, t) ? "target not hostile"
                : Vector3.Distance(t.transform.position, p.transform.position) > ShotRange + t.GetRadius() ? "out of range" : null;
            if (cut != null)
            {
                Stop(p, cut);
                // No message when dead. A removed wand was already reported by Migrate.
                if (!p.IsDead() && cut != "no wand")
                    p.Message(MessageHud.MessageType.TopLeft, "Wand: " + (cut == "out of range" ? "target out of range" : "stopped"));
                return;
            }
            // A real cast owns the arm: no shot while it runs, and a short delay after.
            if (AbilityRunner.Busy || p.InAttack())
            { _nextShot = Mathf.Max(_nextShot, Time.time + AfterCastDelay); return; }
            if (Time.time < _nextShot || AbilityRunner.UiOpen() || p.IsAttached() || p.InDodge())
                return;
            if (Combat.TooTiredToCast(p)) { Combat.RefuseCast(p, "Too tired to cast."); return; }
            if (!Combat.Facing(p, t)) { Combat.RefuseCast(p, "You must face your target."); return; }
            // Returns without touching the timer, so the shot goes out on the first frame the line
            // of sight is clear.
            if (Blocked(p, t)) return; // wall between: wait, don't burn the shot

            // The timer is set before Fire, so a shot that fails to spawn still uses its interval.
            _nextShot = Time.time + Interval(p);
            Fire(p, t, wand);
        }

        public static bool Fire(Player p, Character t, ItemDrop.ItemData wand)
        {
            ElementDef el = Of(ElementOf(wand));
            float dmg = ShotDamage(p, wand);
            // Counts every attempt, including one whose bolt fails to spawn.
            Shots++;

            if (!Bolts.TryGetValue(el.Id, out GameObject prefab) || DamageCapture.Active)
            {
                // No bolt (or the simulation needs an instant, reproducible hit): the other
                // casters' path.
                Combat.Direct(p, t, dmg, 2f, false, false, el.Kind, Skills.SkillType.ElementalMagic);
                return true;
            }

            Vector3 aim = t.GetCenterPoint();
            Vector3 from = aim - p.GetCenterPoint();
            from.y = 0f;
            // A target within 0.1 m horizontally gives no usable direction, so the player's facing
            // is used instead.
            from = from.sqrMagnitude > 0.01f ? from.normalized : p.transform.forward;
            // Starts half a metre beyond the player's radius and 0.3 m up, outside the player's
            // own body.
            Vector3 origin = p.GetCenterPoint() + from * (p.GetRadius() + 0.5f) + Vector3.up * 0.3f;
            // One-step lead: flight time is estimated from the current distance at ShotSpeed. A
            // target 18 m out is aimed 0.4 s ahead of where it is.
            aim += t.GetVelocity() * (Vector3.Distance(origin, aim) / ShotSpeed); // lead a mover
            Vector3 dir = (aim - origin).normalized;

            GameObject bolt = UnityEngine.Object.Instantiate(prefab, origin, Quaternion.LookRotation(dir));
            Projectile proj = bolt.GetComponent<Projectile>();
            if (proj == null)
            {
                UnityEngine.Object.Destroy(bolt);
                return false;
            }
            HitData hit = new HitData
            {
                m_skill = Skills.SkillType.ElementalMagic,
                m_pushForce = 2f,
                m_skillRaiseAmount = HitMark // the victim-side RPC reads the shot from this
            };
            Combat.SetDamage(ref hit.m_damage, el.Kind, dmg);
            proj.Setup(p, dir * ShotSpeed, -1f, hit, null, null);
            return true;
        }

        // ---- Victim side: a wand shot turns elemental immunity into resistance ----------
        public static bool IsShot(HitData hit)
        {
            // Any hit carrying this exact raise amount counts as a wand shot.
            return hit != null && Mathf.Approximately(hit.m_skillRaiseAmount, HitMark);
        }

        // Marks the damage being applied as a wand shot for the modifier patch below.
        [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyPrefix]
        private static void Character_RPC_Damage_Shot(HitData hit)
        {
            // RPC_Damage and the GetDamageModifiers call inside it share this flag. Nothing else
            // sets it.
            _shotLanding = IsShot(hit);
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyFinalizer]
        private static void Character_RPC_Damage_ShotDone()
        {
            // A finalizer runs even when RPC_Damage throws, so the flag can't stay set for later,
            // unrelated hits.
            _shotLanding = false;
        }

        [HarmonyPatch(typeof(Character), "GetDamageModifiers"), HarmonyPostfix]
        private static void Character_GetDamageModifiers(ref HitData.DamageModifiers __result)
        {
            // Only the five elements are touched. Physical modifiers always apply as they are.
            if (!_shotLanding) return;
            // Elemental immunities become resistances; other modifiers stay as they are.
            __result.m_fire = NotImmune(__result.m_fire);
            __result.m_frost = NotImmune(__result.m_frost);
            __result.m_lightning = NotImmune(__result.m_lightning);
            __result.m_spirit = NotImmune(__result.m_spirit);
            __result.m_poison = NotImmune(__result.m_poison);
        }
        private static bool _shotLanding;

        internal static HitData.DamageModifier NotImmune(HitData.DamageModifier m)
        {
            return m == HitData.DamageModifier.Immune ? HitData.DamageModifier.Resistant : m;
        }

        // ---- Gear admission: migrate stragglers, check requirements, equip --------------
        // Runs every second from Tick.
        public static void Migrate(Player p)
        {
            Inventory inv = p.GetInventory();
            if (inv == null) return;

            foreach (ItemDrop.ItemData item in inv.GetAllItems().Where(IsWand).ToList())
            {
                // Taken before the hands and the weapon set are cleared below. A wand that was
                // held or in a set is then moved into the empty Wand slot instead of simply
                // dropping off.
                bool worn = item.m_equipped || WeaponSets.InSet(item);

                // A wand is never held in the hands or kept in a weapon set.
                if (WeaponSets.InSet(item)) WeaponSets.Remove(p, item);
                if (item.m_equipped)
                {
                    if (p.IsItemEquiped(item)) p.UnequipItem(item, triggerEquipEffects: false);
                    item.m_equipped = false;
                }

                // Moved only into an empty slot, only if it isn't tagged already, and only when
                // proficiency doesn't forbid it.
                if (worn && Worn(p) == null && !item.m_customData.ContainsKey("ValheimMMO.JewelrySlot") &&
                    Proficiency.Check(p, item) != Proficiency.Use.No)
                {
                    item.m_customData["ValheimMMO.JewelrySlot"] = Slot;
                    StatCalculator.Invalidate();
                }
                if (FitBudget(item))
                    StatCalculator.Invalidate(); // a wand over budget lost stats it may have counted on
            }

            // Requirements (proficiency / wand ban), checked where combat runs.
            ItemDrop.ItemData weapon = Worn(p);
            // Stragglers are still moved above during a restore. Only the requirement check waits
            // for it.
            if (ProgressionData.Loading) return; // the restore is running: don't judge yet
            string banned = weapon != null ? CasterWeapons.WandBlocked(p) : null;
            if (weapon != null && (Proficiency.Check(p, weapon) == Proficiency.Use.No || banned != null))
            {
                // Only the slot tag is removed. The wand stays in the inventory.
                weapon.m_customData.Remove("ValheimMMO.JewelrySlot");
                if (p == Player.m_localPlayer) p.Message(MessageHud.MessageType.Center, banned ?? "This class can't use wands");
                Stop(p, "no wand");
                StatCalculator.Invalidate();
            }
        }

        // Scales a wand's rolled stats down (up to four passes) until they fit the stat budget
        // for its tier, rarity and item level, within a 3 % band. Returns whether anything was cut.
        public static bool FitBudget(ItemDrop.ItemData item)
        {
            if (!LootRoller.HasRarity(item)) return false;
            bool cut = false;
            for (int pass = 0; pass < 4; pass++)
            {
                float stat = 0f, ilSpend = 0f;
                List<string> keys = new List<string>();
                for (int i = 0; i < StatSheet.Count; i++)
                {
                    string k = "ValheimMMO.Stat." + ((StatType)i);
                    float v = LootRoller.GetStat(item, k);
                    if (v <= 0f) continue;
                    stat += v * LootRoller.StatCost((StatType)i);
                    ilSpend += 1.5f * LootRoller.StatCost((StatType)i);
                    keys.Add(k);
                }
                if (keys.Count == 0) break;
                float budget = LootRoller.Budget(Zones.ItemLevelForTier((int)LootRoller.GetStat(item, "ValheimMMO.Tier"))
                    + 2 * (int)LootRoller.GetRarity(item) + (int)LootRoller.GetStat(item, "ValheimMMO.ItemLevelBonus"),
                    item);
                // Limit example: budget 100 and two stats with cost 2 each (ilSpend 6) give 103 +
                // 6 + 0.5 = 109.5. Each stat present adds 1.5 times its cost to the allowance.
                if (stat <= budget * 1.03f + ilSpend + 0.5f) break; // the 3 % band + IL's own spend
                // The scale stays between 0.2 and 0.95, so each pass cuts at least 5 % and at most
                // 80 %. With a budget of 100 and a stat total of 150, the scale is 97 / 150 =
                // 0.647, and a stat of 40 becomes 25.
                float scale = Mathf.Clamp(budget * 0.97f / Mathf.Max(1f, stat), 0.2f, ShotInterval);
                bool any = false;
                foreach (string k in keys)
                {
                    float v = LootRoller.GetStat(item, k);
                    // Floored and kept at least 1, so a cut never removes a stat. When every stat
                    // is already at 1, nothing changes and the loop ends.
                    float nv = Mathf.Max(1f, Mathf.Floor(v * scale));
                    if (!Mathf.Approximately(v, nv))
                    { item.m_customData[k] = nv.ToString(System.Globalization.CultureInfo.InvariantCulture); any = true; }
                }
                if (!any) break;
                cut = true;
            }
            return cut;
        }

        // ---- The slot: equipping a wand puts it into the Wand slot, never into the hands
        // or a weapon set.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem)), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool Humanoid_EquipItem(Humanoid __instance, ItemDrop.ItemData item,
            bool triggerEquipEffects, ref bool __result)
        {
            // Other characters, other items and items outside the player's inventory go to the
            // normal equip.
            if (!(__instance is Player p) || !IsWand(item) || !p.GetInventory().ContainsItem(item))
                return true;
            __result = false;
            // Cleared before any check, so a refused wand never ends up equipped in the hands.
            item.m_equipped = false;

            if (p == Player.m_localPlayer && !Proficiency.AllowEquip(p, item))
                return false;
            // The class ban is checked for the local player only.
            string ban = p == Player.m_localPlayer ? CasterWeapons.WandBlocked(p) : null;
            if (ban != null) { p.Message(MessageHud.MessageType.Center, ban); return false; }
            WeaponSets.Remove(p, item); // a wand is never a set wearer

            if (item.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out string s) && s == Slot)
                return false; // already worn

            // Another wand is already worn: only a real equip action replaces it.
            if (Worn(p) != null && !triggerEquipEffects)
                return false;

            // Returning false skips the normal equip. __result tells the caller the wand was worn.
            CharacterMenu.Equip(p, GearSlot.Wand, item);
            __result = true;
            return false;
        }

        // ---- Visuals: the wand is HELD (casters hold their staffs out) while shooting ----
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment)), HarmonyPostfix]
        private static void Humanoid_SetupVisEquipment(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
        {
            // Shooting is this client's state, so only the local player's wand is drawn.
            if (isRagdoll || visEq == null || !Shooting || !(__instance is Player p) || p != Player.m_localPlayer)
                return;
            // A casting staff in hand keeps showing.
            if (CasterWeapons.IsCastingStaff(p.GetCurrentWeapon())) return;
            ItemDrop.ItemData wand = Worn(p);
            if (wand?.m_dropPrefab == null) return;
            // Visual only: the right hand shows the wand's prefab hash, while the real weapon
            // stays equipped.
            visEq.SetRightItem(wand.m_dropPrefab.name.GetStableHashCode(), wand.m_quality);
            // A bow or left-hand two-hander would show beside the wand - blank it.
            ItemDrop.ItemData lh = LeftItem(p);
            if (lh != null && (lh.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
                || lh.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft))
                visEq.SetLeftItem(0, 0, 0);
        }

        // ---- While shooting, your real weapon can't start an attack (a casting staff can).
        // The message says why the button is dead; it is throttled, since held hardware
        // fires StartAttack every frame the button's down.
        private static float _nextAttackHint;

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack)), HarmonyPrefix]
        private static bool Humanoid_StartAttack(Humanoid __instance, ref bool __result)
        {
            if (!Shooting || !(__instance is Player p) || p != Player.m_localPlayer)
                return true;
            if (CasterWeapons.IsCastingStaff(p.GetCurrentWeapon())) return true;
            __result = false;
            // Fires at most once every 2 s, however many frames the button is held.
            if (Time.time >= _nextAttackHint)
            { _nextAttackHint = Time.time + 2f;
              p.Message(MessageHud.MessageType.TopLeft, "Wand: stop shooting to use your weapon (press the wand again)"); }
            return false;
        }

        // ---- Tooltip: the wand's element, in the element's own color. ----
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }),
         HarmonyPostfix]
        private static void ItemData_GetTooltip(ItemDrop.ItemData item, ref string __result)
        {
            if (item == null) return;
            if (IsWand(item))
            {
                ElementDef e = Of(ElementOf(item));
                string calc = string.Format("<color={0}>{1} wand</color>: shoots {2:0} {3} damage every {4:0.##} s (before your stats)\n",
                    e.Color, e.Label, ShotBase(item), e.Id.ToString().ToLowerInvariant(), ShotInterval) +
                    "<color=#9d9d9d>Worn in the Wand slot (K). Put it on your action bar and press it to shoot your target; press again to stop. While it shoots it is in your hand: your weapon can't attack, and casting a spell stops it.</color>\n";
                // The wand's level requirement: red until the local player meets it.
                bool hitsLevel = Player.m_localPlayer == null
                    || ValheimMMO.Core.ProgressionData.Get(Player.m_localPlayer).Level >= 3;
                // With no local player, the requirement is always shown as met, in white.
                calc += string.Format("<color={0}>Requires level {1}</color>\n",
                    hitsLevel ? "#ffffff" : "#ff6060", 3);
                __result = calc + __result;
            }
        }
    }
}
