/*
 * Runs a batch of named test commands and returns an anonymous object describing game state for
 * each one. TryHandlePatch0355 switches on the command string; a match fills result and returns
 * true. Parameters come from the JObject, with defaults where a key is absent. Many cases act on
 * Me and on objects found by nearest-distance searches over loaded components. Several reach
 * non-public game members through Harmony's Traverse and AccessTools reflection, and several throw
 * when a required prefab, item or object is missing.
 */
using System; using System.Collections.Generic;
using System.Linq; using HarmonyLib; using Newtonsoft.Json.Linq; using UnityEngine;
using Object = UnityEngine.Object;
using StatusEffect = global::StatusEffect;

namespace ValheimMMO.Automation;

public static partial class TestCommands
{
    /// <summary>
    /// Returns true with result set for a recognised command. For any other string it returns false
    /// and result stays null.
    /// </summary>
    private static bool TryHandlePatch0355(string cmd, JObject args, out object result)
    {
        result = null;
        switch (cmd)
        {
            case "camps_revealed":
            {
                // The discovered set is fetched once so each camp only needs a Contains check
                // while the array is built.
                var visited = ValheimMMO.World.Camps.Discovered(Me);
                result = ValheimMMO.World.Camps.All
                    .Select(c => new { name = c.Name, visited = visited.Contains(c.Id), pinned = c.Pinned })
                    .ToArray();
                return true;
            }
            case "air_pretend":
            {
                // A missing or null "on" argument counts as true. The reply reads InAir back
                // rather than echoing the argument.
                ValheimMMO.Classes.AbilityRunner.TestInAir = (bool?)args["on"] ?? true;
                result = new { inAir = ValheimMMO.Classes.AbilityRunner.InAir };
                return true;
            }
            case "facing":
            {
                result = new { facing = ValheimMMO.Classes.Combat.Facing(Me, FindCreature(args, out _)) };
                return true;
            }
            case "look_at":
            {
                Character target = FindCreature(args, out _);
                // The vertical part is zeroed so the facing stays level. For example, a target 4
                // units east and 3 units higher gives dir (4, 0, 0).
                Vector3 dir = target.transform.position - Me.transform.position;
                dir.y = 0f;
                // With "away" the flattened direction is reversed, so Me ends up with its back to
                // the target.
                if ((bool?)args["away"] ?? false)
                    dir = -dir;
                // The same direction goes into the private yaw field, into SetLookDir and into the
                // transform rotation, so all three agree as soon as the command returns.
                Traverse.Create(Me).Field("m_lookYaw").SetValue(Quaternion.LookRotation(dir.normalized));
                Me.SetLookDir(dir.normalized, 0f);
                Me.transform.rotation = Quaternion.LookRotation(dir.normalized);
                // Pitch is only aimed when facing the target; with "away" set, the aim flag is
                // ignored.
                if (((bool?)args["aim"] ?? false) && !((bool?)args["away"] ?? false))
                {
                    // The camera position is used as the eye when a camera exists, otherwise Me's
                    // eye point.
                    Vector3 eye = GameCamera.instance != null ? GameCamera.instance.transform.position : Me.GetEyePoint();
                    Vector3 toTarget = target.GetCenterPoint() - eye;
                    // The pitch is the elevation angle to the target's centre with its sign
                    // flipped. A target 3 units up and 4 units away horizontally gives atan2(3, 4)
                    // ≈ 36.87°, stored as -36.87.
                    float pitch = -Mathf.Atan2(toTarget.y, new Vector2(toTarget.x, toTarget.z).magnitude) * Mathf.Rad2Deg;
                    Traverse.Create(Me).Field("m_lookPitch").SetValue(pitch);
                }
                result = new { ok = true };
                return true;
            }
            case "target_select":
            {
                Character picked = FindCreature(args, out _);
                ValheimMMO.WowHud.TargetTracker.Select(picked);
                result = new { name = picked.m_name };
                return true;
            }
            case "caster_weapon_info":
            {
                // Defaults to MMO_WandBirch when no prefab is given, and throws if ObjectDB has no
                // such item.
                GameObject prefab = ObjectDB.instance.GetItemPrefab((string)args["prefab"] ?? "MMO_WandBirch") ?? throw new ArgumentException("no such item");
                ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                string itemType = shared.m_itemType.ToString();
                string skill = shared.m_skillType.ToString();
                string attackType = shared.m_attack.m_attackType.ToString();
                string animation = shared.m_attack.m_attackAnimation;
                string projectile = shared.m_attack.m_attackProjectile != null ? shared.m_attack.m_attackProjectile.name : null;
                // Stays null when the attack has no projectile or the projectile has no Projectile
                // component.
                float? aoe = shared.m_attack.m_attackProjectile != null ? shared.m_attack.m_attackProjectile.GetComponent<Projectile>()?.m_aoe : null;
                float eitr = shared.m_attack.m_attackEitr;
                // Damage is computed from the prefab's own item data with the arguments 1 and 0.
                // The reported total is rounded to one decimal place.
                HitData.DamageTypes damage = prefab.GetComponent<ItemDrop>().m_itemData.GetDamage(1, 0f);
                result = new
                {
                    itemType,
                    skill,
                    attackType,
                    animation,
                    projectile,
                    aoe,
                    eitr,
                    damage = Math.Round((double)damage.GetTotalDamage(), 1),
                    children = prefab.transform.Cast<Transform>()
                        .Select(t => t.name + ":" + Math.Round((double)t.localScale.x, 2))
                        .ToArray()
                };
                return true;
            }
            case "cook_check":
            {
                // y is left at 0, so the nearest-station search below also counts height
                // difference in its distance.
                Vector3 at = new Vector3((float)args["x"], 0f, (float)args["z"]);
                CookingStation station = Object.FindObjectsByType<CookingStation>(FindObjectsSortMode.None)
                    .OrderBy(c => Vector3.Distance(c.transform.position, at))
                    .FirstOrDefault();
                // FirstOrDefault yields null when no CookingStation is loaded.
                if (station is null)
                    throw new InvalidOperationException("no cooking station loaded");
                ZNetView nview = station.GetComponent<ZNetView>();
                // The optional item is added through the station's RPC before the slots are read,
                // so the reply includes the effect of the request.
                if (args["add"] != null)
                    nview.InvokeRPC("RPC_AddItem", (string)args["add"], false);
                // IsFireLit is non-public, so it is called through reflection and its boxed result
                // is unboxed.
                bool lit = (bool)AccessTools.Method(typeof(CookingStation), "IsFireLit").Invoke(station, null);
                var slots = new List<string>();
                for (int i = 0; i < station.m_slots.Length; i++)
                {
                    // Reflection writes the method's out values back into this array. After
                    // Invoke, entries 1 to 3 hold the values formatted below, and entry 0 is the
                    // slot index passed in.
                    object[] slot = { i, null, 0f, null, false };
                    AccessTools.Method(typeof(CookingStation), "GetSlot").Invoke(station, slot);
                    // Each slot that passes this check is listed as its item text, its time
                    // rounded to 0.1 s with an "s" suffix, and its status.
                    if ((string)slot[1] != "")
                        slots.Add($"{slot[1]} {Math.Round((double)(float)slot[2], 1)}s {slot[3]}");
                }
                // The fireplace is looked up relative to the station, not to the requested point.
                // It can be null, which the fire, burning and flames fields each guard against.
                Fireplace fire = Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None)
                    .OrderBy(f => Vector3.Distance(f.transform.position, station.transform.position))
                    .FirstOrDefault();
                result = new
                {
                    station = Utils.GetPrefabName(station.gameObject),
                    owner = nview.IsOwner(),
                    lit,
                    slots,
                    fire = fire != null ? Utils.GetPrefabName(fire.gameObject) : null,
                    burning = fire != null && fire.IsBurning(),
                    flames = fire != null && fire.m_enabledObject != null && fire.m_enabledObject.activeInHierarchy,
                    heatAreas = Object.FindObjectsByType<EffectArea>(FindObjectsSortMode.None)
                        .Count(a => (a.m_type & EffectArea.Type.Heat) != 0 && Vector3.Distance(a.transform.position, at) < 10f)
                };
                return true;
            }
            case "plant_check":
            {
                Vector3 at = new Vector3((float)args["x"], 0f, (float)args["z"]);
                // The point is raised to ground height so the heightmap lookups and the 2-unit
                // plant search work at the surface.
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                Heightmap heightmap = Heightmap.FindHeightmap(at);
                Plant plant = Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
                    .Where(p => Vector3.Distance(p.transform.position, at) < 2f)
                    .OrderBy(p => Vector3.Distance(p.transform.position, at))
                    .FirstOrDefault();
                string status = null;
                if (plant != null)
                {
                    // UpdateHealth runs before the private m_status field is read, so the reported
                    // status is whatever that call leaves behind.
                    plant.UpdateHealth(100000d);
                    status = Traverse.Create(plant).Field("m_status").GetValue()?.ToString();
                }
                ZNetView nview = plant != null ? plant.GetComponent<ZNetView>() : null;
                result = new
                {
                    heightmap = heightmap != null,
                    cultivated = heightmap != null && heightmap.IsCultivated(at),
                    biome = heightmap != null ? heightmap.GetBiome(at, 0.02f, false).ToString() : null,
                    plant = plant != null ? Utils.GetPrefabName(plant.gameObject) : null,
                    status,
                    owner = nview != null && nview.IsValid() ? nview.IsOwner() : (bool?)null,
                    destroyIfCantGrow = plant != null ? plant.m_destroyIfCantGrow : (bool?)null,
                    terrainComp = heightmap != null && TerrainComp.FindTerrainCompiler(heightmap.transform.position) != null,
                    terrainZdos = TerrainZdos(at),
                    recorded = ValheimMMO.World.CultivatedGround.RecordedCultivation(heightmap, at),
                    cultivatorPieces = ObjectDB.instance.GetItemPrefab("Cultivator")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces?.m_pieces
                        .Select(x => x.name)
                        .ToArray()
                };
                return true;
            }
            case "quest_track":
            {
                // Toggles a quest only when an id is given; the current tracked list is returned
                // either way.
                string toggled = args["id"] != null ? ValheimMMO.UI.QuestTracker.ToggleTracked(Me, (string)args["id"]) : null;
                result = new { toggled, tracked = ValheimMMO.UI.QuestTracker.Tracked(Me) };
                return true;
            }
            case "gp":
            {
                // The power is set first so that a "use" in the same call starts the newly set
                // power.
                if (args["power"] != null)
                    Me.SetGuardianPower((string)args["power"]);
                // The && short-circuits, so StartGuardianPower is only called when "use" is true.
                bool used = ((bool?)args["use"] ?? false) && Me.StartGuardianPower();
                Me.GetGuardianPowerHUD(out global::StatusEffect power, out float cooldown);
                result = new
                {
                    power = power != null ? power.name : null,
                    used,
                    cooldown = Math.Round((double)cooldown, 1),
                    key = ValheimMMO.UI.VanillaKeys.KeyText("GP")
                };
                return true;
            }
            case "bar_tool":
            {
                // Takes the first bag item whose drop prefab name matches "prefab", and throws
                // when none does.
                ItemDrop.ItemData item = Me.GetInventory().GetAllItems()
                    .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == (string)args["prefab"])
                    ?? throw new ArgumentException("not in the bags");
                // The slot defaults to 10 when "slot" is absent.
                bool used = ValheimMMO.WowHud.ActionBar.PutAndUse(Me, item, (int?)args["slot"] ?? 10);
                result = new { used, equipped = item.m_equipped, weapon = Me.GetCurrentWeapon()?.m_dropPrefab?.name };
                return true;
            }
            case "angry_deer":
            {
                // Given a zdo, nothing is spawned: the known creature's distance to Me is reported
                // along with Me's own health and max health.
                if (args["zdo"] != null)
                {
                    Character known = FindCreature(args, out _);
                    result = new
                    {
                        name = known.m_name,
                        distance = Math.Round((double)Vector3.Distance(known.transform.position, Me.transform.position), 1),
                        health = Math.Round((double)Me.GetHealth(), 1),
                        maxHealth = Math.Round((double)Me.GetMaxHealth(), 1)
                    };
                    return true;
                }
                // Spawns 8 units ahead of Me with identity rotation.
                Character deer = ValheimMMO.World.AngryDeer.Spawn(Me.transform.position + Me.transform.forward * 8f, Quaternion.identity, 1);
                ZNetView nview = deer is null ? null : deer.GetComponent<ZNetView>();
                result = new
                {
                    spawned = deer != null,
                    name = deer is null ? null : deer.m_name,
                    zdo = nview != null && nview.IsValid() ? $"{nview.GetZDO().m_uid.UserID}:{nview.GetZDO().m_uid.ID}" : null
                };
                return true;
            }
            case "spear_claim":
            {
                GameObject spearPrefab = ObjectDB.instance.GetItemPrefab("SpearFlint");
                // A copy of the prefab's item data is dropped, with its drop prefab pointed back
                // at SpearFlint.
                ItemDrop.ItemData spear = spearPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                spear.m_dropPrefab = spearPrefab;
                ItemDrop dropped = ItemDrop.DropItem(spear, 1, Me.transform.position + Me.transform.forward * 1.2f, Quaternion.identity);
                // Owner defaults to "other". "none" leaves the dropped spear unmarked; "me" writes
                // Me's player ID, and any other value writes the fixed constant.
                string owner = (string)args["owner"] ?? "other";
                if (owner != "none")
                {
                    ZDO zdo = dropped.GetComponent<ZNetView>().GetZDO();
                    zdo.Set("ValheimMMO.Thrower", owner == "me" ? Me.GetPlayerID() : 12345L);
                    // The throw time is stored as the network time's tick count.
                    zdo.Set("ValheimMMO.ThrownAt", ZNet.instance.GetTime().Ticks);
                }
                // The message total is captured before Pickup so that only messages raised by this
                // pickup attempt are returned.
                int before = MessagesTotal;
                bool picked = Me.Pickup(dropped.gameObject, false, false);
                result = new { owner, picked, messages = MessagesSince(before) };
                // A spear that was not picked up is destroyed through ZNetScene, so repeated runs
                // leave nothing lying on the ground.
                if (!picked && dropped != null)
                    ZNetScene.instance.Destroy(dropped.gameObject);
                return true;
            }
            case "terrain_op":
            {
                string pieceName = (string)args["piece"] ?? "cultivate_v2";
                // Cultivator's pieces are searched before Hoe's, so a name present in both
                // resolves to the Cultivator piece. Tools without a build piece table are skipped.
                GameObject piece = new[] { "Cultivator", "Hoe" }
                    .Select(t => ObjectDB.instance.GetItemPrefab(t)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces)
                    .Where(t => t != null)
                    .SelectMany(t => t.m_pieces)
                    .FirstOrDefault(g => g.name == pieceName);
                if (piece is null)
                    throw new ArgumentException("no piece " + pieceName);
                Vector3 at = new Vector3((float)args["x"], 0f, (float)args["z"]);
                // The piece is placed on the ground at the given x and z.
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                Object.Instantiate(piece, at, Quaternion.identity);
                result = new { piece = pieceName, at = new[] { at.x, at.y, at.z } };
                return true;
            }
            case "slingshot_test":
            {
                Player shooter = Me;
                GameObject slingPrefab = ObjectDB.instance.GetItemPrefab("MMO_Slingshot");
                if (slingPrefab is null)
                    throw new InvalidOperationException("no slingshot prefab");
                ItemDrop.ItemData sling = slingPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                sling.m_dropPrefab = slingPrefab;
                Inventory inventory = shooter.GetInventory();
                // Stones are counted before and after UseAmmo, so the reply shows whether ammo
                // actually left the inventory.
                int stonesBefore = inventory.CountItems("$item_stone", -1, true);
                ItemDrop.ItemData ammo = inventory.GetAmmoItem(sling.m_shared.m_ammoType, null);
                // A copy of the attack is given the shooter and the weapon through their private
                // fields, so UseAmmo can run without starting a real attack.
                Attack attack = sling.m_shared.m_attack.Clone();
                Traverse attackFields = Traverse.Create(attack);
                attackFields.Field("m_character").SetValue(shooter);
                attackFields.Field("m_weapon").SetValue(sling);
                // The one-element array receives UseAmmo's out argument, which is not read.
                bool usedAmmo = (bool)AccessTools.Method(typeof(Attack), "UseAmmo").Invoke(attack, new object[1]);
                int stonesAfter = inventory.CountItems("$item_stone", -1, true);
                object hit = null;
                GameObject target = null;
                // The target comes from a zdo first, then from the nearest loaded bird with a
                // valid ZNetView, then from a spawned bird prefab. With none of these set, no shot
                // is made and hit stays null.
                if (args["zdo"] != null)
                {
                    target = ZNetScene.instance.FindInstance(ParseZdo((string)args["zdo"])) ?? throw new ArgumentException("not loaded here");
                }
                else if ((bool?)args["nearestBird"] ?? false)
                {
                    target = Object.FindObjectsByType<RandomFlyingBird>(FindObjectsSortMode.None)
                        .Where(b => b.GetComponent<ZNetView>()?.IsValid() ?? false)
                        .OrderBy(b => Vector3.Distance(b.transform.position, shooter.transform.position))
                        .FirstOrDefault()?.gameObject
                        ?? throw new InvalidOperationException("no bird loaded near");
                }
                else if (args["bird"] != null)
                {
                    GameObject birdPrefab = ZNetScene.instance.GetPrefab((string)args["bird"]) ?? throw new ArgumentException("no bird prefab " + args["bird"]);
                    target = Object.Instantiate(birdPrefab, shooter.transform.position + shooter.transform.forward * 4f + Vector3.up * 2f, Quaternion.identity);
                }
                if (target != null)
                {
                    IDestructible destructible = target.GetComponentInChildren<IDestructible>();
                    Character creature = target.GetComponent<Character>();
                    // A non-trigger collider is preferred; any child collider is the fallback.
                    Collider body = target.GetComponentsInChildren<Collider>().FirstOrDefault(x => !x.isTrigger) ?? target.GetComponentInChildren<Collider>();
                    // Health reads -1 for targets that are not a Character.
                    float healthBefore = creature != null ? creature.GetHealth() : -1f;
                    // The stone is spawned half a unit behind the collider centre along the
                    // shooter's forward, and OnHit is then called directly, so the hit does not
                    // depend on flight.
                    GameObject stone = Object.Instantiate(
                        ZNetScene.instance.GetPrefab("MMO_SlingStone") ?? throw new InvalidOperationException("no stone projectile"),
                        body.bounds.center - shooter.transform.forward * 0.5f,
                        Quaternion.identity);
                    var hitData = new HitData { m_skill = sling.m_shared.m_skillType };
                    hitData.m_damage = sling.GetDamage();
                    // The projectile is set up with the sling's skill and damage and a velocity of
                    // 30 units along the shooter's forward.
                    stone.GetComponent<Projectile>().Setup(shooter, shooter.transform.forward * 30f, -1f, hitData, sling, ammo);
                    stone.GetComponent<Projectile>().OnHit(body, body.bounds.center, false, Vector3.up);
                    string name = target.name;
                    string destructibleType = destructible?.GetType().Name;
                    bool bird = target.GetComponentInChildren<RandomFlyingBird>() != null;
                    double before = Math.Round((double)healthBefore, 1);
                    double after = creature != null ? Math.Round((double)creature.GetHealth(), 1) : -1d;
                    float? zdoHealth = target.GetComponent<ZNetView>()?.GetZDO()?.GetFloat(ZDOVars.s_health, -1f);
                    // Unity's overloaded == makes a destroyed target compare equal to null, so
                    // destroyed, inactive and network-invalid targets all count as gone.
                    bool gone = target == null || !target.activeInHierarchy || (target.GetComponent<ZNetView>() is ZNetView targetView && !targetView.IsValid());
                    // Null when the target has no Character or no BaseAI; otherwise the name of
                    // the creature the AI is targeting.
                    string aggro = creature != null && creature.GetBaseAI() != null ? creature.GetBaseAI().GetTargetCreature()?.m_name ?? "" : null;
                    hit = new { name, destructible = destructibleType, bird, healthBefore = before, healthAfter = after, zdoHealth, gone, aggro };
                }
                result = new
                {
                    ammoType = sling.m_shared.m_ammoType,
                    ammo = ammo?.m_shared.m_name,
                    usedAmmo,
                    stonesBefore,
                    stonesAfter,
                    proficiency = ValheimMMO.Classes.Proficiency.Check(shooter, sling).ToString(),
                    projectile = sling.m_shared.m_attack.m_attackProjectile?.name,
                    hit
                };
                return true;
            }
            // An unknown command returns false and leaves result null.
            default:
                return false;
        }
    }
}
